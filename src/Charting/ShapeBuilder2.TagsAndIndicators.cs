/*
 * Builds chart settings for a tank-and-pipe layout from an evaluation context's height variables,
 * and attaches indicator formulas, option selectors and tag rules to component types. BuildChart
 * reads figures and clearances, adds annotations, ranges, a round part and a spline, then two
 * mirrored pipe branches and a pump section. AddSections adds group components to a product
 * catalog and calls AddIndicatorsTo for each product. AddIndicatorsTo rewraps each existing item's
 * condition and routes the component's option providers and resolver through a CodeSelector, which
 * keeps the earlier delegates as alternates. The mode helpers IsModeSet, IsSpecialMode and
 * ReadLevelFlag drive ApplyRulesTo, which rewrites names and codes and adds entries and tags;
 * CreateMetrics and AddMetricRow compute label lengths and add three pipe segments per row.
 */
using Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Returns a new ChartSettings that every add call below appends to. Shapes are placed in
        /// two ways: by heights along the vertical, or by distances along an axis from an origin.
        /// </summary>
        private static ChartSettings BuildChart(EvaluationContext initData)
        {
            ChartSettings file = new ChartSettings();
            AddEntryPair(file, Resources.Strings.DefaultJson(), Resources.Strings.ImportExportAbi(), false);
            AddAnnotation(file, Resources.Strings.AguaPotavelB14(), Resources.Strings.Trecho(), Resources.Strings.TrechoDescricao(), 40);
            AddAnnotation(file, Resources.Strings.AguaFria(), Resources.Strings.TrechoHidrometro(), Resources.Strings.AguaCompletaB14(), 30);
            AddAnnotation(file, Resources.Strings.Succao(), Resources.Strings.TrechoBarrilete(), Resources.Strings.AguaFriaDescricao(), 30);

            // These three figures are read as Quantity values so they can join the Quantity
            // arithmetic below. The clearances and heights that follow are plain doubles taken
            // from GetVariable.
            Quantity lowerFigure = ReadValue(initData, Resources.Strings.FiguraAlturaReservatorioInferior());
            Quantity upperFigure = ReadValue(initData, Resources.Strings.FiguraAlturaReservatorioSuperior());
            Quantity referenceFigure = ReadValue(initData, Resources.Strings.FiguraAlturaReferencia1());
            double value = initData.Value;
            double lowerClearance = initData.GetVariable(Resources.Strings.AlturaClearReservatorioInferior());
            double upperClearance = initData.GetVariable(Resources.Strings.AlturaClearReservatorioSuperior());
            double supplyHeight = initData.GetVariable(Resources.Strings.AlturaCiaAgua());
            double mainHeight = initData.GetVariable(Resources.Strings.AlturaTubulacaoAdutora());
            double tankHeight = initData.GetVariable(Resources.Strings.AlturaReservatorioPotavel());
            // A second context is derived with PropagateSize from the component found by the
            // context's Name and from its Value. lowerSize and upperSize are read from this
            // derived context, not from initData.
            EvaluationContext data = PropagateSize(initData, CreateEvaluation(FindItemByName(initData.Name), value, null, null, null, 0.0));
            double lowerSize = data.GetVariable(Resources.Strings.FiguraAlturaReservatorioInferior());
            double upperSize = data.GetVariable(Resources.Strings.FiguraAlturaReservatorioSuperior());
            // The first range runs from 0 to mainHeight and uses supplyHeight as its size.
            AddRange(file, Resources.Strings.ReservatorioSuperior(), Resources.Strings.RESEA(), Resources.Strings.AguaPotavelB14(), (Quantity)0.0, (Quantity)mainHeight, Quantity.FromNumber(supplyHeight), 0.0, 0.0);
            // This range starts at mainHeight and goes 50% higher. For mainHeight 80 it ends at
            // 120. Its size is the rounded mean of supplyHeight and lowerSize, so 30 and 50 give
            // 40.
            AddRange(file, Resources.Strings.AlturaTuboAlimentacao(), Resources.Strings.TuboAlimentacao(), Resources.Strings.AguaPotavelB14(), (Quantity)mainHeight, (Quantity)RoundToTenth(mainHeight + 0.5 * mainHeight), Quantity.FromNumber(RoundToTenth(0.5 * (supplyHeight + lowerSize))), 0.0, 0.0);
            AddRange(file, Resources.Strings.NivelTuboAlimentacao(), Resources.Strings.NivelTuboAlimentacaoDescricao(), Resources.Strings.NivelTuboAlimentacao(), (Quantity)mainHeight, upperFigure, lowerFigure, 0.0, 0.0);
            // The cap covers the top 12% of lowerSize below upperFigure and widens lowerFigure by
            // 6%. For upperFigure 200 and lowerSize 50 it spans 194 to 200.
            AddRange(file, Resources.Strings.TampaSuperior(), Resources.Strings.TampaSuperiorDescricao(), Resources.Strings.NivelTuboAlimentacao(), upperFigure - (Quantity)RoundToTenth(0.12 * lowerSize), upperFigure, lowerFigure * (Quantity)1.06, 0.0, 0.0);
            // The tank bottom sits half as far below upperFigure as the cap start, so the same
            // numbers give 197. The tank top is upperClearance above upperFigure.
            Quantity tankBottom = upperFigure - (Quantity)RoundToTenth(0.06 * lowerSize);
            Quantity tankTop = upperFigure + (Quantity)upperClearance;
            // The round part fills the span from tankBottom to tankTop along ForwardVector.
            // lowerClearance is passed as its last argument.
            AddRoundPart(file, Resources.Strings.AguaPotavelB14(), Resources.Strings.AguaPotavel(), Resources.Strings.AguaPotavelB14(), ForwardVector, tankBottom, tankTop, lowerClearance);
            // Both shapes above the tank start at tankTop, and their heights grow with
            // upperClearance plus a constant. For upperClearance 10 the range ends 4.2 above
            // tankTop and the spline ends 9.0 above it.
            AddRange(file, Resources.Strings.NivelSuperior(), Resources.Strings.Basel(), Resources.Strings.AguaPotavelB14(), tankTop, tankTop + (Quantity)RoundToTenth(0.12 * upperClearance + 3.0), Quantity.FromNumber(RoundToTenth(0.62 * lowerClearance)), 0.0, 0.0);
            AddSpline(file, Resources.Strings.Base(), Resources.Strings.BaseNivelInferior(), Resources.Strings.AguaPotavelB14(), tankTop, tankTop + (Quantity)RoundToTenth(0.3 * upperClearance + 6.0), Quantity.FromNumber(RoundToTenth(0.55 * lowerClearance)), Quantity.FromNumber(RoundToTenth(0.1 * lowerClearance + 4.0)), 0.0, 0.0);
            // The three pipe sizes are linear in the context Value. For Value 20 they are 37
            // (inlet), 58 (body) and 35 (outlet).
            double inletSize = RoundToTenth(1.25 * value + 12.0);
            double bodySize = RoundToTenth(1.9 * value + 20.0);
            double outletSize = RoundToTenth(1.35 * value + 8.0);

            Vector3 pumpOrigin;
            // Each tuple holds a direction sign and then a label, title and name. The -1 and +1
            // entries mirror the same branch to opposite sides along UpAxis.
            foreach (var branch in new[] { (-1.0, Resources.Strings.AlturaTubulacaoSuperior(), Resources.Strings.TubulacaoAdutora(), Resources.Strings.BarrileteSuccao()), (1.0, Resources.Strings.AlturaTubulacaoInferior(), Resources.Strings.Piso(), Resources.Strings.BarrileteRecalque()) })
            {
                double direction = branch.Item1;
                string label = branch.Item2;
                string title = branch.Item3;
                string name = branch.Item4;
                Vector3 axis = UpAxis * direction;
                // Both branches start from the same origin at tankHeight, so only the axis sign
                // separates them.
                Vector3 origin = new Vector3(0.0, 0.0, tankHeight);
                // The name prefix is picked by the sign, so the two branches get distinct part
                // names.
                string prefix = ((direction < 0.0) ? Resources.Strings.DefaultBarreteSuccao() : Resources.Strings.DefaultBarreteRecalque());
                // Positions are distances along the axis from the origin. For lowerFigure 40 and
                // referenceFigure 100 they are start 18, bodyStart 50, bodyEnd 85 and end 120.
                Quantity start = (lowerFigure / (Quantity)2.0) - (Quantity)2.0;
                Quantity end = (lowerFigure / (Quantity)2.0) + referenceFigure;
                Quantity bodyStart = (lowerFigure / (Quantity)2.0) + (referenceFigure * (Quantity)0.3);
                Quantity bodyEnd = (lowerFigure / (Quantity)2.0) + (referenceFigure * (Quantity)0.65);
                // The inlet runs from start to bodyStart, the body from bodyStart to bodyEnd, and
                // the outlet from bodyEnd to end. Together they form one unbroken run.
                AddSegmentedPart(file, prefix + Resources.Strings.DefaultDTubo(), name + Resources.Strings.DefaultSTubo(), Resources.Strings.NivelTuboAlimentacao(), axis, origin, start, bodyStart, Quantity.FromNumber(inletSize));
                // The body is made by CreateSurface from the gear outline, not by
                // AddSegmentedPart. Its range values are therefore set here, and it is added to
                // Sectors by hand.
                SectorConfig body = CreateSurface(prefix + Resources.Strings.DefaultXTubo(), name + Resources.Strings.DefaultETubo(), Resources.Strings.AguaFria(), CreateGearPoints(bodySize), ToDoubleArray(origin), ToEulerAngles(axis), bodyStart.Value, bodyEnd.Value);
                ResultWriter.SetRangeValues(body, bodyStart, bodyEnd);
                file.Sectors.Add(body);
                AddSegmentedPart(file, prefix + Resources.Strings.DefaultEndTubo(), name + Resources.Strings.DefaultFimTubo(), Resources.Strings.AguaFria(), axis, origin, bodyEnd, end, Quantity.FromNumber(outletSize));
                // The marker sits at the far tip of the branch, at distance end along the axis
                // from the origin.
                file.Series.Add(CreateMarker(label, title, origin + (axis * end.Value), axis, end));
            }


            // The pump origin lies 45% of the way from mainHeight up to upperSize. For mainHeight
            // 80 and upperSize 180 it is at 125.
            pumpOrigin = new Vector3(0.0, 0.0, RoundToTenth(mainHeight + 0.45 * (upperSize - mainHeight)));
            // DownVector * -1 points the pump pipes opposite to DownVector. The two segments meet
            // at lowerFigure/2 + RoundToTenth(0.6 * Value + 20), which is 32 above lowerFigure/2
            // for Value 20. The second segment ends at 45 above it.
            AddSegmentedPart(file, Resources.Strings.RecalqueTubulacao(), Resources.Strings.TubuloRecalque(), Resources.Strings.Succao(), DownVector * -1.0, pumpOrigin, lowerFigure / (Quantity)2.0 - (Quantity)2.0, lowerFigure / (Quantity)2.0 + (Quantity)RoundToTenth(0.6 * value + 20.0), Quantity.FromNumber(RoundToTenth(0.45 * value + 10.0)));
            AddSegmentedPart(file, Resources.Strings.AlimentacaoTubulacao(), Resources.Strings.BALUL(), Resources.Strings.Succao(), DownVector * -1.0, pumpOrigin, lowerFigure / (Quantity)2.0 + (Quantity)RoundToTenth(0.6 * value + 20.0), lowerFigure / (Quantity)2.0 + (Quantity)RoundToTenth(0.85 * value + 28.0), Quantity.FromNumber(RoundToTenth(0.9 * value + 20.0)));
            // The notes tag is added last, after all geometry.
            file.Tags.Add(Resources.Strings.Notas());
            return file;
        }

        /// <summary>
        /// Returns 32 outline points spaced π/16 apart, with even steps on the outer radius and odd
        /// steps on 94% of it. This makes a 16-tooth star. For size 58 the outer radius is 29 and
        /// the inner RoundToTenth(27.26) = 27.3. Step 0 lands at (29, 0). Coordinates are rounded
        /// to two decimals.
        /// </summary>
        private static DataNode CreateGearPoints(double size)
        {
            double outerRadius = RoundToTenth(size / 2.0);
            double innerRadius = RoundToTenth(0.94 * size / 2.0);
            List<double[]> list = new List<double[]>();
            for (int step = 0; step < 32; step++)
            {
                double angle = (double)step * Math.PI / 16.0;
                double radius = ((step % 2 == 0) ? outerRadius : innerRadius);
                list.Add(new double[2]
                {
                    Math.Round(radius * Math.Cos(angle), 2),
                    Math.Round(radius * Math.Sin(angle), 2)
                });
            }

            return new DataNode
            {
                Samples = list
            };
        }

        /// <summary>
        /// Each component matches at most one rule, because the continue statements stop at the
        /// first hit. FlangeDnList is checked before the AguaFria and beU identifiers. Components
        /// that match none are left unchanged. Concat keeps duplicates, so running this twice
        /// appends the tags twice.
        /// </summary>
        private static void AddExtraTags(List<ComponentType> components)
        {
            foreach (ComponentType item in components)
            {
                if (FlangeDnList.Contains(item.Identifier))
                {
                    item.DefaultKeys = item.DefaultKeys.Concat(SharedTags).Concat(AllowedNames).ToArray();
                    continue;
                }

                if (item.Identifier == Resources.Strings.AguaFria())
                {
                    item.DefaultKeys = item.DefaultKeys.Concat(AllowedNames).ToArray();
                    continue;
                }

                if (item.Identifier == Resources.Strings.beU())
                {
                    // beU receives only the SharedTags that pass the NotEqualsLabelA predicate,
                    // and none of AllowedNames.
                    item.DefaultKeys = item.DefaultKeys.Concat(SharedTags.Where(new Func<string, bool>(CachedDelegates.Instance.NotEqualsLabelA))).ToArray();
                }
            }
        }

        /// <summary>
        /// The unit entry is added only when material is non-null and mandatory and no unit already
        /// passes the UnitPrefixIsBcYIgnoringCase check. Repeated calls therefore add it at most
        /// once. UpdateTitles runs in every case.
        /// </summary>
        private static void EnsureDefaultNote(ComponentType component, EvaluationContext context, ChartSettings settings, MaterialInfo material)
        {
            if (material != null && material.IsMandatory && !settings.Units.Any(new Func<UnitCatalog, bool>(CachedDelegates.Instance.UnitPrefixIsBcYIgnoringCase)))
            {
                settings.Units.Add(new UnitCatalog
                {
                    Prefix = Resources.Strings.ReservatorioB14(),
                    Symbol = Resources.Strings.ReservatorioSimbolo(),
                    Caption = Resources.Strings.DefaultText(),
                    IsDerived = false,
                    ShortName = Resources.Strings.ReservatorioCurto()
                });
            }

            UpdateTitles(context, settings);
        }

        /// <summary>
        /// The lookup text is context.Notes, or the default text when the context or its Notes is
        /// null. An empty text returns with nothing changed.
        /// </summary>
        internal static void UpdateTitles(EvaluationContext context, ChartSettings settings)
        {
            string text = context?.Notes ?? Resources.Strings.DefaultText();
            if (text.Length == 0)
            {
                return;
            }

            Record2 record = MaterialStore.FindByName(text);
            // When no record is found, a not-found tag naming the text is added and the context's
            // Notes is reset to the default text.
            if (record == null)
            {
                settings.Tags.Add(Resources.Strings.MaterialPrefix() + text + Resources.Strings.MaterialNotFoundSuffix());
                context.Notes = Resources.Strings.DefaultText();
                return;
            }

            // The color that passes ColorIsKindC is preferred, otherwise the first color is used.
            // When there are no colors, none of the name, code or option updates below happen.
            HexColor color = settings.Colors.FirstOrDefault(new Func<HexColor, bool>(CachedDelegates.Instance.ColorIsKindC)) ?? settings.Colors.FirstOrDefault();
            if (color != null)
            {
                color.DisplayName = record.DisplayText;
                color.HexValue = record.Code;
                color.LineWidth = record.Limit;
                color.Order = record.Score;
                // The record's display text is appended to both DefaultName and DefaultCode, each
                // with its own separator.
                settings.DefaultName = settings.DefaultName + Resources.Strings.NameSeparator() + record.DisplayText;
                settings.DefaultCode = settings.DefaultCode + Resources.Strings.CodeSeparator() + record.DisplayText;
                if (settings.Options != null)
                {
                    // The option is written only when an Options map exists.
                    settings.Options[Resources.Strings.ColorOptionKey()] = record.DisplayText;
                }
            }
        }

        /// <summary>
        /// Returns false for a null context, otherwise whether its Source is a known name.
        /// CreateFormula uses this as the default Condition for every formula.
        /// </summary>
        internal static bool HasOption(EvaluationContext context)
        {
            if (context != null)
            {
                return IsKnownName(context.Source);
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the context's Type equals StandardMode. A null context gives
        /// false.
        /// </summary>
        internal static bool IsModeSet(EvaluationContext context)
        {
            if (context != null)
            {
                return context.Type == Resources.Strings.StandardMode();
            }

            return false;
        }

        /// <summary>
        /// StandardMode always gives true. ReducedMode gives true unless the Name is
        /// BasicComponent. Any other Type, or a null context, gives false.
        /// </summary>
        internal static bool IsSpecialMode(EvaluationContext initData)
        {
            if (initData != null)
            {
                if (initData.Type != Resources.Strings.StandardMode())
                {
                    if (initData.Type == Resources.Strings.ReducedMode())
                    {
                        return initData.Name != Resources.Strings.BasicComponent();
                    }

                    return false;
                }


                return true;
            }

            return false;
        }

        /// <summary>
        /// The level flag is read from the variable named LevelFlagPrefix plus the level number.
        /// Any stored value above 0.5 counts as set, so 1.0 is true and 0.0 is false. A missing
        /// variable falls back to IsModeSet. initData must not be null.
        /// </summary>
        internal static bool ReadLevelFlag(EvaluationContext initData, int level)
        {
            if (!initData.Variables.TryGetValue(Resources.Strings.LevelFlagPrefix() + level, out var value))
            {
                return IsModeSet(initData);
            }

            return value > 0.5;
        }

        /// <summary>
        /// Kinds with the hidden prefix, and the exact hidden kind, are never shown. Names in
        /// ProtectedKinds show only VisibleKind. Every other kind is shown. kind must not be null.
        /// </summary>
        internal static bool ShouldShowKind(EvaluationContext initData, string kind)
        {
            if (kind.StartsWith(Resources.Strings.HiddenKindPrefix()) || kind == Resources.Strings.HiddenKind())
            {
                return false;
            }

            if (ProtectedKinds.Contains(initData.Name) && kind != Resources.Strings.VisibleKind())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Known names are handed to FilterByWidth. Otherwise the filter applies only for sizes
        /// strictly between 0 and 50 and names in CheckValveModes, so a size of exactly 50 keeps
        /// every tag.
        /// </summary>
        internal static string[] FilterTagsByScale(string name, double size, string[] tags)
        {
            if (IsKnownName2(name))
            {
                return FilterByWidth(name, size, tags);
            }

            if (tags != null && size > 0.0 && size < 50.0 && CheckValveModes.Contains(name))
            {
                // Keeps the tags that pass the NotEqualsLabelB predicate. When that leaves
                // nothing, the original array is returned, so a non-empty input never comes back
                // empty.
                string[] filtered = tags.Where(new Func<string, bool>(CachedDelegates.Instance.NotEqualsLabelB)).ToArray();
                if (filtered.Length != 0)
                {
                    return filtered;
                }

                return tags;
            }

            return tags;
        }

        /// <summary>
        /// A null tag, or a key that is not a known name, is returned unchanged. The checks then
        /// run in order and the first match wins.
        /// </summary>
        internal static string ResolveTagAlias(ComponentType component, string key, string tag)
        {
            if (tag == null || !IsKnownName(key))
            {
                return tag;
            }

            string[] options = component.GetOptions(key);
            // AliasA and AliasB map to StandardMode only when the component offers StandardMode
            // for this key.
            if ((tag == Resources.Strings.AliasA() || tag == Resources.Strings.AliasB()) && options.Contains(Resources.Strings.StandardMode()))
            {
                return Resources.Strings.StandardMode();
            }

            // ReducedMode falls back to StandardMode only when ReducedMode is not offered and
            // StandardMode is.
            if (tag == Resources.Strings.ReducedMode() && !options.Contains(Resources.Strings.ReducedMode()) && options.Contains(Resources.Strings.StandardMode()))
            {
                return Resources.Strings.StandardMode();
            }

            // AliasFirst resolves to the first offered option. With no options it stays as given.
            if (tag == Resources.Strings.AliasFirst() && options.Length != 0)
            {
                return options[0];
            }

            return tag;
        }

        /// <summary>
        /// Each formula gets its own Linear2 holding the slope, intercept, id and alternate flag.
        /// Its Transform and Evaluator are bound to that instance, so formulas never share
        /// coefficients. Condition defaults to HasOption.
        /// </summary>
        private static ColumnFormula CreateFormula(string id, string template, double slope, double intercept, string label = "", bool useAlternate = false)
        {
            Linear2 line = new Linear2();
            line.Slope = slope;
            line.Intercept = intercept;
            line.Label = id;
            line.UseAlternate = useAlternate;
            return new ColumnFormula
            {
                Id = line.Label,
                Template = template,
                Transform = new Func<double, double>(line.Apply),
                Evaluator = new Func<EvaluationContext, double>(line.Evaluate),
                Condition = new Func<EvaluationContext, bool>(HasOption),
                Label = label
            };
        }

        /// <summary>
        /// Builds seven metric formulas with fixed slope and intercept pairs, appending suffix to
        /// every id. When suffix is non-empty, IndicatorSuffix is added to each template. Metrics 1
        /// and 7 also get a closing template part. CreateMetrics uses the same pairs, so a change
        /// here must be matched there or the two will disagree.
        /// </summary>
        private static List<ColumnFormula> CreateIndicators(string suffix = "", bool useAlternate = false)
        {
            string templateSuffix = ((suffix.Length > 0) ? Resources.Strings.IndicatorSuffix() : Resources.Strings.DefaultText());
            return new List<ColumnFormula>
            {
                CreateFormula(Resources.Strings.Metric1Id() + suffix, Resources.Strings.Metric1Template() + templateSuffix + Resources.Strings.Metric1TemplateEnd(), 1.0, 0.0, Resources.Strings.Metric1Unit(), useAlternate),
                CreateFormula(Resources.Strings.Metric2Id() + suffix, Resources.Strings.Metric2Template() + templateSuffix, 1.06, 7.0, Resources.Strings.DefaultText(), useAlternate),
                CreateFormula(Resources.Strings.Metric3Id() + suffix, Resources.Strings.Metric3Template() + templateSuffix, 0.4, 26.0, Resources.Strings.Metric3Unit(), useAlternate),
                CreateFormula(Resources.Strings.Metric4Id() + suffix, Resources.Strings.Metric4Template() + templateSuffix, 1.12, 12.0, Resources.Strings.Metric4Unit(), useAlternate),
                CreateFormula(Resources.Strings.Metric5Id() + suffix, Resources.Strings.Metric5Template() + templateSuffix, 0.12, 12.0, Resources.Strings.DefaultText(), useAlternate),
                CreateFormula(Resources.Strings.Metric6Id() + suffix, Resources.Strings.Metric6Template() + templateSuffix, 1.04, 3.0, Resources.Strings.DefaultText(), useAlternate),
                CreateFormula(Resources.Strings.Metric7Id() + suffix, Resources.Strings.Metric7Template() + templateSuffix + Resources.Strings.Metric7TemplateEnd(), 0.94, -1.0, Resources.Strings.DefaultText(), useAlternate)
            };
        }

        /// <summary>
        /// Four groups are added to catalog.Products after it is set to components. The Custom
        /// group is enabled and given a hint.
        /// </summary>
        private static void AddSections(List<ComponentType> components)
        {
            ProductCatalog catalog = new ProductCatalog();
            catalog.Products = components;
            catalog.Products.Add(CreateGroup(Resources.Strings.Dimensionado(), Resources.Strings.DimensionadoTitulo(), Resources.Strings.AguaPotavelB17Resumo(), null));
            catalog.Products.Add(CreateGroup(Resources.Strings.DimensionadoHidraulicamente(), Resources.Strings.DimensionadoHidraulicamenteTitulo(), Resources.Strings.CHTratadaB17Resumo(), null));
            ComponentType item = CreateGroup(Resources.Strings.Custom(), Resources.Strings.CustomTitulo(), Resources.Strings.AguaReuso2B17Resumo(), null);
            item.Hint = Resources.Strings.CustomHint();
            item.IsEnabled = true;
            catalog.Products.Add(item);
            catalog.Products.Add(CreateGroup(Resources.Strings.BasicComponent(), Resources.Strings.BasicoTitulo(), Resources.Strings.BasicoResumo(), null));
            // Each of these five products gets the seven base indicators plus one ExtraMetric
            // formula with its own slope and intercept (0.5/4, 0.9/6, 1.0/10, 2.0/20, 2.4/20).
            // Each also gets its own tag-set and filter delegates.
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.bDR()), CreateIndicators(Resources.Strings.DefaultText(), false).Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.ExtraMetricId(), Resources.Strings.ExtraMetricTemplate(), 0.5, 4.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetAB), new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.GetFilterAResult), false);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.bDs()), CreateIndicators(Resources.Strings.DefaultText(), false).Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.ExtraMetricId(), Resources.Strings.ExtraMetricTemplate(), 0.9, 6.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetBB), new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.GetFilterBResult), false);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.Dimensionado()), CreateIndicators(Resources.Strings.DefaultText(), false).Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.ExtraMetricId(), Resources.Strings.ExtraMetricTemplate(), 1.0, 10.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetAC), new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.GetFilterCResult), false);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.bDT()), CreateIndicators(Resources.Strings.DefaultText(), false).Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.ExtraMetricId(), Resources.Strings.ExtraMetricTemplate(), 2.0, 20.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetAD), new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.GetFilterDResult), false);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.bDt()), CreateIndicators(Resources.Strings.DefaultText(), false).Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.ExtraMetricId(), Resources.Strings.ExtraMetricTemplate(), 2.4, 20.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetBD), new Func<EvaluationContext, ChartSettings>(CachedDelegates.Instance.GetFilterEResult), false);
            // BaseCodes lists the seven metric ids in the order 3, 2, 1, 4, 5, 6, 7. This differs
            // from the order CreateIndicators builds them in.
            catalog.BaseCodes = new string[7]
            {
                Resources.Strings.Metric3Id(),
                Resources.Strings.Metric2Id(),
                Resources.Strings.Metric1Id(),
                Resources.Strings.Metric4Id(),
                Resources.Strings.Metric5Id(),
                Resources.Strings.Metric6Id(),
                Resources.Strings.Metric7Id()
            };


            // Sd and DimensionadoHidraulicamente pass true for isPressure, so their named codes
            // become the single PressureOption.
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.Sd()), CreateIndicators(Resources.Strings.DefaultText(), false), new Func<EvaluationContext, string[]>(catalog.GetBaseCodes), new Func<EvaluationContext, ChartSettings>(BuildBasicProfile), true);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.DimensionadoHidraulicamente()), CreateIndicators(Resources.Strings.DefaultText(), false).Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.CoefficientMetricId(), Resources.Strings.CoefficientMetricTemplate(), 1.9, 30.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(catalog.GetCodesWithDefault), new Func<EvaluationContext, ChartSettings>(BuildSplitProfile), true);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.ZO()), CreateIndicators(Resources.Strings.DefaultText(), false), new Func<EvaluationContext, string[]>(catalog.GetBaseCodesAgain), new Func<EvaluationContext, ChartSettings>(BuildSimpleProfile), false);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.BasicComponent()), CreateIndicators(Resources.Strings.DefaultText(), false).Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.FactorMetricId(), Resources.Strings.FactorMetricTemplate(), 0.45, 20.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(catalog.GetCodesWithExtra), new Func<EvaluationContext, ChartSettings>(BuildEdgeProfile), false);
            // baseFormulas is invoked separately for Custom and for beU, so each product receives
            // its own sequence.
            Func<IEnumerable<ColumnFormula>> baseFormulas = new Func<IEnumerable<ColumnFormula>>(CachedDelegates.Instance.GetCombinedIndicators);
            // ExtraCodes begins with the FactorMetricId used by the Custom and beU factor
            // formulas.
            catalog.ExtraCodes = new string[5]
            {
                Resources.Strings.FactorMetricId(),
                Resources.Strings.ExtraCode1(),
                Resources.Strings.ExtraCode2(),
                Resources.Strings.ExtraCode3(),
                Resources.Strings.ExtraCode4()
            };
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.Custom()), baseFormulas().Concat(new ColumnFormula[1] { CreateFormula(Resources.Strings.FactorMetricId(), Resources.Strings.CustomFactorTemplate(), 0.45, 20.0, Resources.Strings.DefaultText(), false) }), new Func<EvaluationContext, string[]>(catalog.GetExtraCodes), new Func<EvaluationContext, ChartSettings>(BuildKerbProfile), false);
            // beU's factor formula has the same coefficients as Custom's, but its Evaluator is
            // replaced by ComputeAdjustedRange. Its Transform still comes from the Linear2 line.
            ColumnFormula x = CreateFormula(Resources.Strings.FactorMetricId(), Resources.Strings.CustomFactorTemplate(), 0.45, 20.0, Resources.Strings.DefaultText(), false);
            x.Evaluator = new Func<EvaluationContext, double>(CachedDelegates.Instance.ComputeAdjustedRange);
            AddIndicatorsTo(catalog.FindProduct(Resources.Strings.beU()), baseFormulas().Concat(new ColumnFormula[1] { x }), new Func<EvaluationContext, string[]>(catalog.GetExtraCodesAgain), new Func<EvaluationContext, ChartSettings>(BuildJunctionProfile), false);
        }

        /// <summary>
        /// Every group is placed in CisternaGroup with one default key, the group default value and
        /// no default options. The note argument is not read.
        /// </summary>
        private static ComponentType CreateGroup(string id, string title, string summary, string note)
        {
            return new ComponentType
            {
                Identifier = id,
                Title = title,
                Group = Resources.Strings.CisternaGroup(),
                Summary = summary,
                Unit = Resources.Strings.DefaultUnit(),
                DefaultKeys = new string[1] { Resources.Strings.DefaultKey() },
                DefaultValue = Resources.Strings.GroupDefaultValue(),
                DefaultOptions = new string[0]
            };
        }

        /// <summary>
        /// Existing items are rewrapped first. Items with a Condition get a GatedCondition that
        /// evaluates IsUngatedAndTrue, and items without one get HasNoOption. The new formulas are
        /// appended afterwards, so they keep their own conditions. The component's delegates are
        /// then routed through one CodeSelector.
        /// </summary>
        private static void AddIndicatorsTo(ComponentType component, IEnumerable<ColumnFormula> formulas, Func<EvaluationContext, string[]> codes, Func<EvaluationContext, ChartSettings> resolver, bool isPressure = false)
        {
            CodeSelector selector = new CodeSelector();
            selector.PrimaryCodes = codes;
            selector.PrimaryItem = resolver;
            // Only items present before AddRange are visited. A new GatedCondition is made for
            // each one so that each keeps its own predicate.
            for (int index = 0; index < component.Items.Count; index++)
            {
                GatedCondition gate = new GatedCondition();
                ColumnFormula current = component.Items[index];
                gate.Predicate = current.Condition;
                component.Items[index] = new ColumnFormula
                {
                    Id = current.Id,
                    Template = current.Template,
                    Label = current.Label,
                    Transform = current.Transform,
                    Evaluator = current.Evaluator,
                    IsVisible = current.IsVisible,
                    Unit = current.Unit,
                    Condition = ((gate.Predicate != null) ? new Func<EvaluationContext, bool>(gate.IsUngatedAndTrue) : new Func<EvaluationContext, bool>(CachedDelegates.Instance.HasNoOption))
                };
            }

            component.Items.AddRange(formulas);
            // Each old delegate is stored in the selector before it is replaced. Swapping these
            // steps would make the selector hold its own methods instead of the earlier providers.
            selector.AlternateCodes = component.DefaultOptionsProvider;
            component.DefaultOptionsProvider = new Func<EvaluationContext, string[]>(selector.SelectCodes);
            selector.AlternateItem = component.Resolver;
            component.Resolver = new Func<EvaluationContext, ChartSettings>(selector.SelectItem);
            selector.OptionalCodes = component.OptionsProvider;
            component.OptionsProvider = new Func<EvaluationContext, string[]>(selector.SelectOptionalCodes);
            // Named codes are chosen by isPressure first and then by identifier. ZO and any
            // unmatched component get HiddenKind with StandardMode. BasicComponent gets
            // ReducedMode with StandardMode. Custom and beU get CustomOption with StandardMode.
            selector.NamedCodes = (isPressure ? new[]
            {
                Resources.Strings.PressureOption()
            } : ((component.Identifier == Resources.Strings.ZO()) ? new[]
            {
                Resources.Strings.HiddenKind(),
                Resources.Strings.StandardMode()
            } : ((component.Identifier == Resources.Strings.BasicComponent()) ? new[]
            {
                Resources.Strings.ReducedMode(),
                Resources.Strings.StandardMode()
            } : ((component.Identifier == Resources.Strings.Custom() || component.Identifier == Resources.Strings.beU()) ? new[]
            {
                Resources.Strings.CustomOption(),
                Resources.Strings.StandardMode()
            } : new[]
            {
                Resources.Strings.HiddenKind(),
                Resources.Strings.StandardMode()
            }))));

            component.OptionsByName = new Func<string, string[]>(selector.CodesForName);
        }

        /// <summary>
        /// Runs only when HasOption holds and the identifier is in ConnectorKinds, EsgotoB14 or
        /// ExemptKinds, or equals TanqueDeEvapotranspiracaoB17. Otherwise the settings are left
        /// untouched.
        /// </summary>
        private static void ApplyRulesTo(ComponentType component, EvaluationContext context, ChartSettings settings)
        {
            if (!HasOption(context) || (!ConnectorKinds.Contains(component.Identifier) && !EsgotoB14.Contains(component.Identifier) && !ExemptKinds.Contains(component.Identifier) && component.Identifier != Resources.Strings.TanqueDeEvapotranspiracaoB17()))
            {
                return;
            }

            // LabelOverrides is checked before LabelAliases. The replacement swaps only a leading
            // Title, so for Title "Tank" a name "Tank 200" becomes the override followed by "
            // 200". Texts that do not start with Title keep their value.
            if (LabelOverrides.TryGetValue(component.Identifier, out var value) || LabelAliases.TryGetValue(component.Identifier, out value))
            {
                if (settings.DefaultName.StartsWith(component.Title))
                {
                    settings.DefaultName = value + settings.DefaultName.Substring(component.Title.Length);
                }

                if (settings.DefaultCode.StartsWith(component.Title))
                {
                    settings.DefaultCode = value + settings.DefaultCode.Substring(component.Title.Length);
                }

                UnitCatalog unit = settings.Units.FirstOrDefault(new Func<UnitCatalog, bool>(CachedDelegates.Instance.UnitPrefixIsCGi));
                // A null caption is treated as the default text for the check. Only the first unit
                // passing UnitPrefixIsCGi is renamed.
                if (unit != null && (unit.Caption ?? Resources.Strings.DefaultText()).StartsWith(component.Title))
                {
                    unit.Caption = value + unit.Caption.Substring(component.Title.Length);
                }
            }

            // DefaultCode is cut at the last DnMarker, found by ordinal comparison. When the
            // marker is absent, the code is kept whole.
            int markerIndex = settings.DefaultCode.LastIndexOf(Resources.Strings.DnMarker(), StringComparison.Ordinal);
            if (markerIndex >= 0)
            {
                settings.DefaultCode = settings.DefaultCode.Substring(0, markerIndex);
            }

            // Collects the lookup values of every sector label, keeps those passing
            // StartsWithPrefix, and removes duplicates. It then sorts them with the IdentityString
            // key, so the listed order is stable.
            List<string> list = settings.Sectors
                .Select(new Func<SectorConfig, string>(CachedDelegates.Instance.SectorLabelOrDefault))
                .SelectMany(new Func<string, IEnumerable<string>>(CachedDelegates.Instance.GetLookupValues))
                .Where(new Func<string, bool>(CachedDelegates.Instance.StartsWithPrefix))
                .Distinct()
                .OrderBy(new Func<string, string>(CachedDelegates.Instance.IdentityString))
                .ToList();
            if (IsSpecialMode(context))
            {
                settings.DefaultName += Resources.Strings.NameSuffix();
                ChartSettings obj = settings;
                // Uses the plural suffix only when more than one value is listed, then joins all
                // values with the list separator.
                obj.DefaultCode = obj.DefaultCode + Resources.Strings.CodeIntro() + ((list.Count > 1) ? Resources.Strings.PluralSuffix() : Resources.Strings.DefaultText()) + Resources.Strings.CodeListIntro() + string.Join(Resources.Strings.ListSeparator(), list) + Resources.Strings.ListEnd();
                foreach (string item in list)
                {
                    settings.Entries.Add(new DisplayOptions
                    {
                        Title = item,
                        Description = Resources.Strings.DefaultText(),
                        Footer = Resources.Strings.EntryFooter(),
                        IsEnabled = true,
                        Threshold = (ReadLevelFlag(context, int.Parse(item.Substring(Resources.Strings.LevelPrefix().Length))) ? 1 : 0)
                    });
                }
            }
            else
            {
                // The message is chosen in this order: BasicComponent, then beU or Custom, then
                // RainwaterComponent, then EsgotoB14 membership, then the default.
                settings.DefaultCode = settings.DefaultCode + Resources.Strings.ListSeparator() + ((component.Identifier == Resources.Strings.BasicComponent()) ? Resources.Strings.BasicMessage() : ((component.Identifier == Resources.Strings.beU() || component.Identifier == Resources.Strings.Custom()) ? Resources.Strings.CustomMessage() : ((component.Identifier == Resources.Strings.RainwaterComponent()) ? Resources.Strings.RainwaterMessage() : (EsgotoB14.Contains(component.Identifier) ? Resources.Strings.EsgotoB14Message() : Resources.Strings.DefaultMessage()))));
            }

            // The general note is always added. The mode note is added only in special mode.
            // ApplyPostProcess runs last, so it sees the final names, codes and tags.
            settings.Tags.Add(Resources.Strings.GeneralNote());
            if (IsSpecialMode(context))
            {
                settings.Tags.Add(Resources.Strings.ModeNote());
            }

            ApplyPostProcess(component, context, settings);
        }

        /// <summary>
        /// All seven curves share one CurveContext passed by ref. They use the same slope and
        /// intercept pairs as CreateIndicators. The context must not be null because its Name is
        /// read.
        /// </summary>
        private static LabelLayout CreateMetrics(EvaluationContext context, bool useTotals)
        {
            CurveContext curve = default(CurveContext);
            curve.Context = context;
            curve.UseTotals = useTotals;
            // Suffix is TotalSuffix when totals are used. IsFilled copies UseTotals, and
            // ComputeLength later reads it to choose the height-based scaling.
            curve.Suffix = (curve.UseTotals ? Resources.Strings.TotalSuffix() : Resources.Strings.DefaultText());
            curve.Component = FindItemByName(curve.Context.Name);
            return new LabelLayout
            {
                Left = ResolveCurve(Resources.Strings.Metric1Id(), 1.0, 0.0, ref curve),
                Right = ResolveCurve(Resources.Strings.Metric2Id(), 1.06, 7.0, ref curve),
                Top = ResolveCurve(Resources.Strings.Metric4Id(), 1.12, 12.0, ref curve),
                Bottom = ResolveCurve(Resources.Strings.Metric3Id(), 0.4, 26.0, ref curve),
                Width = ResolveCurve(Resources.Strings.Metric5Id(), 0.12, 12.0, ref curve),
                Height = ResolveCurve(Resources.Strings.Metric6Id(), 1.04, 3.0, ref curve),
                Spacing = ResolveCurve(Resources.Strings.Metric7Id(), 0.94, -1.0, ref curve),
                IsFilled = curve.UseTotals
            };
        }

        /// <summary>
        /// A filled layout scales from height through ScaledOffsetFromHeight. Any other layout uses
        /// ScaledOffset with the same factor and offset.
        /// </summary>
        private static Quantity ComputeLength(EvaluationContext context, LabelLayout layout, double factor, double offset)
        {
            if (layout.IsFilled)
            {
                return ScaledOffsetFromHeight(context, factor, offset);
            }

            return ScaledOffset(context, factor, offset);
        }

        /// <summary>
        /// Passes its arguments straight to AddSegmentedPart, so the shape is both added to the
        /// settings and returned.
        /// </summary>
        private static SectorConfig CreateShape(ChartSettings tuboBase, string name, string title, string group, Vector3 axis, Vector3 origin, Quantity start, Quantity end, Quantity size)
        {
            return AddSegmentedPart(tuboBase, name, title, group, axis, origin, start, end, size);
        }

        /// <summary>
        /// The figure is added like any segment, with an empty group, then marked void and its kind
        /// reset to the default text.
        /// </summary>
        private static SectorConfig CreateFigure(ChartSettings settings, string name, string title, Vector3 axis, Vector3 origin, Quantity start, Quantity end, Quantity size)
        {
            SectorConfig k2 = AddSegmentedPart(settings, name, title, Resources.Strings.DefaultText(), axis, origin, start, end, size);
            k2.IsVoid = true;
            k2.Kind = Resources.Strings.DefaultText();
            return k2;
        }

        private static void AddSheetLabels(ChartSettings settings, EvaluationContext context)
        {
            AddHeader(settings, context);
        }

        /// <summary>
        /// The marker is placed at length along the axis from the origin. The PlusBase caption is
        /// set only when the origin's magnitude exceeds 1e-9, so floating-point noise at the zero
        /// origin does not count as an offset.
        /// </summary>
        private static SeriesConfig CreateLabel(string name, Vector3 axis, Vector3 origin, Quantity length, bool isFilled)
        {
            SeriesConfig l = CreateMarker(name, Resources.Strings.DefaultText(), origin + (axis * length.Value), axis, length);
            l.IsFilled = isFilled;
            if (origin.Magnitude > 1E-09)
            {
                l.Caption = Resources.Strings.PlusBase();
            }

            return l;
        }

        /// <summary>
        /// Adds three segments along the axis that end at position. For position 100, Width 10 and
        /// an end length of 2, the middle segment spans 90 to 98 and the last spans 97.5 to 100.
        /// The first ends at 90.5, overlapping the middle by 0.5.
        /// </summary>
        private static void AddMetricRow(ChartSettings settings, EvaluationContext context, LabelLayout layout, string name, string title, Vector3 axis, Vector3 origin, Quantity position)
        {
            // The end length scales from the context with factor 0.015 and offset 1.0, in the same
            // way ComputeLength is used for the other two lengths.
            Quantity finalValores = ComputeLength(context, layout, 0.015, 1.0);
            // The first segment's size is the mean of the layout's Right and Top. Its start is
            // pushed back by a second computed length with factor 0.03 and offset 1.5.
            CreateShape(settings, name + Resources.Strings.RowPart1Suffix(), title + Resources.Strings.RowPart1TitleSuffix(), Resources.Strings.NivelTuboAlimentacao(), axis, origin, position - layout.Width - ComputeLength(context, layout, 0.03, 1.5), position - layout.Width + (Quantity)0.5, (layout.Right + layout.Top) / (Quantity)2.0);
            CreateShape(settings, name + Resources.Strings.RowPart2Suffix(), title + Resources.Strings.RowPart2TitleSuffix(), Resources.Strings.NivelTuboAlimentacao(), axis, origin, position - layout.Width, position - finalValores, layout.Top);
            // The last segment is widened from Left by a computed length with factor 0.06 and
            // offset 3.0. Its Extras entry is set on the part that was just added.
            CreateShape(settings, name + Resources.Strings.RowPart3Suffix(), title + Resources.Strings.RowPart3TitleSuffix(), Resources.Strings.AguaPotavelSaida(), axis, origin, position - finalValores - (Quantity)0.5, position, layout.Left + ComputeLength(context, layout, 0.06, 3.0)).Extras[Resources.Strings.VolumeTotal()] = Resources.Strings.RowPart3Extra();
        }
    }
}
