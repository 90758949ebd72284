using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Hydraulics;
using Strings = Resources.Strings;

namespace Analysis
{
    internal static partial class CommandDispatch
    {
        /// <summary>
        /// Schemas of the ALVARIX routines (checklist, PV coordinates, equivalent length) and of
        /// the family library tools, which no other builder lists.
        /// </summary>
        private static object[] BuildSettingsTable()
        {
            // One schema dictionary serves both write routines, so its default of true and its
            // description apply to the PV and the equivalent length entries alike.
            Dictionary<string, object> simulate = ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), true, Strings.wN(), "true: só simula e relata, nada é gravado; false: grava no modelo, após confirmação." });
            return new object[]
            {
                BuildRequest(Strings.CZX(), ChecklistBuilder.Title, "Cria a tabela-chave do checklist hidráulico no projeto (pede confirmação). Se ela já existir, devolve a existente.", null, null, false),
                BuildRequest(Strings.CzC(), PvCoordinateExporter.SheetTitle, "Coordenadas dos PVs e caixas: grava os parâmetros de coordenadas e a tabela. Rode primeiro com simulate=true.", ToDictionary(new object[]
                {
                    "simulate", simulate,
                    "parametro", ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), "Parâmetro que identifica o PV/caixa." }),
                    "somente_vista_ativa", ToDictionary(new object[] { Strings.yy(), Strings.CtM(), Strings.yY(), false, Strings.wN(), "Só os elementos visíveis na vista ativa." })
                }), null, false),
                BuildRequest(Strings.CZx(), HeadLossSettings.HeadLossTitle, "Grava o comprimento equivalente tabelado nas conexões e acessórios. Rode primeiro com simulate=true.", ToDictionary(new object[] { "simulate", simulate }), null, false),
                BuildRequest(Strings.CyT(), Strings.CyT(), "Busca famílias no catálogo do ALVARIX (nome, categoria, fabricante) e diz se já estão no cache.", ToDictionary(new object[]
                {
                    Strings.cdF(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), "Texto a buscar." }),
                    Strings.cdG(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), "Categoria exata." }),
                    Strings.CXu(), ToDictionary(new object[] { Strings.yy(), Strings.BTj(), Strings.CXV(), 1, Strings.CXv(), 100, Strings.yY(), 30 })
                }), null, true),
                BuildRequest(Strings.Cyt(), Strings.Cyt(), "Carrega no projeto uma família do catálogo já baixada no cache (pede confirmação).", ToDictionary(new object[]
                {
                    Strings.Bgr(), ToDictionary(new object[] { Strings.yy(), Strings.CTX(), Strings.wN(), "Id da família no catálogo." })
                }), new[] { Strings.Bgr() }, false)
            };
        }

        /// <summary>
        /// Runs the checklist routine, which makes the checklist key schedule. An existing
        /// checklist schedule is returned as it is.
        /// </summary>
        private static object ExportScheduleReport(Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args);
            EnsureEditableDocument(document);
            // The lookup comes before the prompt, so when a schedule accepted by
            // IsNamedNonTemplateSchedule exists, the call returns it without asking and without
            // writing.
            ViewSchedule existing = new FilteredElementCollector(document).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(DelegateCache.Instance.IsNamedNonTemplateSchedule);
            if (existing != null)
                return ToDictionary(new object[] { Strings.CRd(), "A tabela " + existing.Name + " já existe no projeto.", Strings.Bgr(), existing.Id.Value, Strings.akK(), existing.Name });
            // The confirmation is shown before the transaction group starts, so nothing is written
            // before the user answers.
            ShowConfirmation("Criar a tabela " + FormatInlineValue(ChecklistBuilder.Title) + "?", ChecklistBuilder.VersionBanner, context);
            PipeLoader loader = new PipeLoader { document = document };
            RunInTransactionGroup(document, ChecklistBuilder.ToolLabel(), loader.Load);
            LogError(Strings.CZX(), loader.result.RowCount, loader.result.ScheduleName);
            return ToDictionary(new object[]
            {
                Strings.CRd(), Truncate(loader.result.Summary, 3000),
                Strings.Bgr(), loader.result.ScheduleId.Value,
                Strings.akK(), loader.result.ScheduleName,
                Strings.BMc(), loader.result.RowCount
            });
        }

        /// <summary>
        /// The PV coordinates routine. A simulation runs it and rolls everything back; otherwise
        /// it runs after the user's confirmation and is kept.
        /// </summary>
        private static object ExportActiveViewReport(Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args, "simulate", "parametro", "somente_vista_ativa");
            EnsureEditableDocument(document);
            // Without parametro the name falls back to Strings.VL(), and somente_vista_ativa
            // defaults to false.
            FilterBuilder builder = new FilterBuilder
            {
                document = document,
                filterName = ReadOptionalString2(args, "parametro") ?? Strings.VL(),
                includeHidden = ReadOptionalBool(args, "somente_vista_ativa", false),
                filterPairs = PvCoordinateExporter.DefaultColumnMappings()
            };
            // An absent simulate means a simulation, so a write needs an explicit false.
            bool simulate = ReadOptionalBool(args, "simulate", true);
            // Only a real write asks for confirmation, and the message lists the parameter and the
            // category keys of the column mappings.
            if (!simulate)
                ShowConfirmation("Gravar as coordenadas dos PVs e caixas?", "Parâmetro " + FormatInlineValue(builder.filterName) + "; categorias: " + string.Join(Strings.dr(), builder.filterPairs.Select(DelegateCache.Instance.KeyValueKey)), context);
            RunRoutine(document, PvCoordinateExporter.SheetTitle, builder.Build, simulate);
            // The count logged is 0 for a simulation and 1 for a kept run.
            LogError(Strings.CzC(), simulate ? 0 : 1, builder.filterName);
            // The routine output is cut to 6000 characters.
            return ToDictionary(new object[] { Strings.CRd(), simulate ? "Simulação: nada foi gravado." : "Coordenadas gravadas.", "simulate", simulate, Strings.azI(), Truncate(builder.Output, 6000) });
        }

        /// <summary>
        /// The equivalent length routine, simulated or kept in the same way as the PV routine.
        /// </summary>
        private static object ExportParameterReport(Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args, "simulate");
            EnsureEditableDocument(document);
            ExportRunner runner = new ExportRunner { document = document, options = HeadLossSettings.Load() };
            bool simulate = ReadOptionalBool(args, "simulate", true);
            if (!simulate)
                ShowConfirmation("Gravar o comprimento equivalente nas conexões e acessórios?", "Parâmetro " + FormatInlineValue(runner.options.ReferenceName) + ".", context);
            RunRoutine(document, HeadLossSettings.HeadLossTitle, runner.Run, simulate);
            LogError(Strings.CZx(), simulate ? 0 : 1, runner.options.ReferenceName);
            return ToDictionary(new object[] { Strings.CRd(), simulate ? "Simulação: nada foi gravado." : "Comprimentos gravados.", "simulate", simulate, Strings.azI(), Truncate(runner.output, 6000) });
        }

        /// <summary>A simulation runs the work in a group that is rolled back.</summary>
        private static void RunRoutine(Document document, string name, Action work, bool simulate)
        {
            if (!simulate)
            {
                RunInTransactionGroup(document, name, work);
                return;
            }
            // The simulated work runs in one transaction inside a group, and both are rolled back,
            // so even a run that succeeds leaves the model unchanged.
            using (TransactionGroup group = new TransactionGroup(document, Strings.CxT()))
            {
                group.Start();
                try
                {
                    using (Transaction transaction = new Transaction(document, Strings.Cxt() + name))
                    {
                        transaction.Start();
                        work();
                        // This rollback is reached only when work returns normally; on an
                        // exception the finally below still rolls back the group.
                        transaction.RollBack();
                    }
                }
                catch (AssistantException)
                {
                    // AssistantException passes through unchanged so its message reaches the
                    // caller as written; any other exception is wrapped with the Strings.Cxu()
                    // prefix.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new AssistantException(Strings.Cxu() + ex.Message);
                }
                finally
                {
                    // The state checks keep RollBack from being called on a group that is not
                    // open.
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                }
            }
        }

        /// <summary>
        /// Read-only review of the model: open ends, overlapping pipes and repeated instances,
        /// sewer slopes under NBR 8160, ALVARIX pressures below the minimum, different system
        /// types joined, and ALVARIX velocities above 3 m/s (NBR 5626). Each section lists at
        /// most limit rows; save_report also writes the text report.
        /// </summary>
        private static object GenerateSlopeReport(UIDocument uiDocument, Document document, Dictionary<string, object> args, RevitDispatcher.DispatchContext context)
        {
            ValidateKeys(args, Strings.CXu(), Strings.cDK());
            // limit defaults to 30 and is read within 1 to 200; the default is what makes Value
            // non-null.
            int limit = (int)ReadOptionalLong(args, Strings.CXu(), 30L, 1L, 200L).Value;
            bool save = ReadOptionalBool(args, Strings.cDK(), false);
            NameResolver resolver = new NameResolver { document = document, formatDouble = DelegateCache.Instance.FormatDoubleText };
            var sections = new List<(string, string[], List<string[]>, int)>();
            var result = new Dictionary<string, object>();
            List<Pipe> pipes = new FilteredElementCollector(document).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();

            List<ConnectorInfo> open = CollectOpenConnectors(document, PrimaryCategories.Concat(SecondaryCategories));
            List<string[]> openRows = open.Take(limit).Select(resolver.DescribePipeRecordRow).ToList();
            // Each section keeps its full count next to the rows cut to limit, so the count can
            // exceed the rows listed.
            sections.Add(("Pontas abertas", new[] { "Id", "Categoria", "Elemento", "Sistema", "DN (mm)" }, openRows, open.Count));
            result["pontas_abertas"] = openRows.Select(DelegateCache.Instance.DescribeStringRow).ToArray();

            // Reuses the overlap report, passing limit as a long; the casts require its result to
            // be a dictionary whose Strings.BgZ() entry is an object array, and throw otherwise.
            object[] groups = (object[])((Dictionary<string, object>)CollectPipeFittingReport(uiDocument, document, new Dictionary<string, object> { { Strings.CXu(), (long)limit } }, context))[Strings.BgZ()];
            List<string[]> groupRows = groups.Cast<Dictionary<string, object>>().Select(DelegateCache.Instance.SplitTakeTwelveIds).ToList();
            sections.Add(("Tubos sobrepostos e instâncias repetidas", new[] { "Tipo", "Ids" }, groupRows, groups.Length));
            result["sobrepostos"] = groups;

            var slopes = new List<(long, double, double, double, string)>();
            foreach (Pipe pipe in pipes)
            {
                if (GetSystemClassification(document, pipe) != MEPSystemClassification.Sanitary || !(pipe.Location is LocationCurve location) || !(location.Curve is Line line))
                    continue;
                XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
                double run = Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
                // Vertical and very short pipes have no meaningful slope.
                if (run * MillimetersPerFoot < 10.0)
                    continue;
                double diameter = GetPipeDiameterMm(pipe), slope = Helpers.PercentError(p1.Z - p0.Z, run), minimum = Helpers.ThresholdScore(diameter);
                // The 1e-9 margin keeps a slope equal to the minimum, give or take rounding, from
                // being listed.
                if (slope + 1e-9 < minimum)
                    slopes.Add((pipe.Id.Value, diameter, slope, minimum, GetSystemName(pipe)));
            }
            slopes = slopes.OrderBy(DelegateCache.Instance.DescribeBoolRow).ToList();
            sections.Add(("Declividade de esgoto abaixo da NBR 8160", new[] { "Id", "Sistema", "DN (mm)", "Declividade (%)", "Mínima (%)" }, slopes.Take(limit).Select(resolver.DescribeMeasuredRow).ToList(), slopes.Count));
            result["declividade"] = slopes.Take(limit).Select(DelegateCache.Instance.CategoryItemName).ToArray();

            var pressures = new List<(long, string, string, double?, string)>();
            // anyStatus records whether any element has a pressure status at all; with none,
            // pressao gets the metric header text instead of an empty list, so missing data reads
            // differently from no failures.
            bool anyStatus = false;
            foreach (Element element in new FilteredElementCollector(document).WherePasses(new ElementMulticategoryFilter(PrimaryCategories.Concat(SecondaryCategories).ToList())).WhereElementIsNotElementType())
            {
                string status = ReadParameterString(element, PipeToolSupport.PressureStatusGuid, PipeToolSupport.PressureStatusLabel);
                if (string.IsNullOrEmpty(status))
                    continue;
                anyStatus = true;
                // Only statuses accepted by ContainsFilterText are listed; MEP curves read the
                // tube pressure metric, everything else the component metric.
                if (DelegateCache.Instance.ContainsFilterText(status))
                    pressures.Add((element.Id.Value, GetCategoryName(element), ReadParameterString(element, PipeToolSupport.PressureNetworkGuid, PipeToolSupport.PressureNetworkLabel), ReadLengthParameter(element, element is MEPCurve ? PipeToolSupport.TubePressureMetric : PipeToolSupport.ComponentPressureMetric), status));
            }
            pressures = pressures.OrderBy(DelegateCache.Instance.DescribeBoolRow).ToList();
            sections.Add(("Pressão abaixo do mínimo (ALVARIX)", new[] { "Id", "Categoria", "Rede", "Pressão (mca)", "Status" }, pressures.Take(limit).Select(DelegateCache.Instance.CategoryItemName).ToList(), pressures.Count));
            result["pressao"] = anyStatus ? (object)pressures.Take(limit).Select(DelegateCache.Instance.DescribeOptionalRow).ToArray() : PipeToolSupport.ToMetricHeaderShort(PipeToolSupport.PressureMetric);

            var mixed = new List<(long, long, string, string)>();
            foreach (Element element in new FilteredElementCollector(document).WherePasses(new ElementMulticategoryFilter(PrimaryCategories.ToList())).WhereElementIsNotElementType())
            {
                long type = GetElementTypeId(element);
                // A negative type id means the element has no system type, so it is not compared.
                if (type < 0) continue;
                foreach (Connector connector in EnumerateConnectors(element))
                {
                    if (!connector.IsConnected) continue;
                    foreach (Connector other in connector.AllRefs)
                    {
                        Element owner = other.Owner;
                        long otherType = owner == null ? -1L : GetElementTypeId(owner);
                        // Owners without a type are ignored, and only the end with the smaller id
                        // records the pair, so a link seen from both sides is listed once.
                        if (otherType >= 0 && otherType != type && element.Id.Value < owner.Id.Value)
                            mixed.Add((element.Id.Value, owner.Id.Value, document.GetElement(new ElementId(type))?.Name, document.GetElement(new ElementId(otherType))?.Name));
                    }
                }
            }
            sections.Add(("Tipos de sistema diferentes ligados", new[] { "Id", "Sistema", "Id ligado", "Sistema ligado" }, mixed.Take(limit).Select(DelegateCache.Instance.DescribeBoolRow).ToList(), mixed.Count));
            result["sistemas_misturados"] = mixed.Take(limit).Select(DelegateCache.Instance.CategoryItemName).ToArray();

            PipeToolSupport.VelocitySummary velocities = PipeToolSupport.SummarizeVelocities(pipes.Select(pipe => (pipe.Id.Value, ReadLengthParameter(pipe, PipeToolSupport.VelocityMetric), GetSystemName(pipe))), 3.0);
            sections.Add(("Velocidade acima de 3 m/s (NBR 5626)", new[] { "Id", "Sistema", "Velocidade (m/s)", "Fonte" }, velocities.OverLimitItems.Take(limit).Select(DelegateCache.Instance.DescribeBoolRow).ToList(), velocities.OverLimitItems.Count));
            result["velocidade"] = velocities.OverLimitItems.Take(limit).Select(DelegateCache.Instance.CategoryItemName).ToArray();
            // A status message from the summary wins over the generic status text.
            result["velocidade_status"] = velocities.StatusMessage ?? PipeToolSupport.ResultStatusText(velocities);

            result["resumo"] = sections.Select(DelegateCache.Instance.DescribeBoolRow).ToArray();
            if (save)
            {
                // The file name carries the local time to the second; a warning from the save is
                // returned under the same key as routine output.
                string path = ReportPaths.SaveReportFile("RevisaoIA_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", InvariantCulture) + ".txt", TextUtils.BuildReportText(document.Title, DateTime.Now, sections), out string warning);
                result[Strings.caB()] = path;
                if (warning != null) result[Strings.azI()] = warning;
            }
            // Only the optional report file is written; the model is never modified here.
            result[Strings.CRd()] = "Revisão concluída; nada foi alterado no modelo.";
            return result;
        }

        private static string GetSystemName(Element element)
        {
            try
            {
                // Non-curve elements, curves without a system and any exception while reading it
                // all give the same placeholder.
                return (element as MEPCurve)?.MEPSystem?.Name ?? Strings.crE();
            }
            catch
            {
                return Strings.crE();
            }
        }
    }
}
