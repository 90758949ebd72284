/*
 * Runs a Revit command that collects calculation options and gathers origin and destination pipe
 * runs, either picked by the user or looked up by configured names. It can also take an optional
 * reference pipe, and it checks that each set is connected and continuous before running the
 * hydraulic analysis. Results are shown in a result form, coloured in the active view on the first
 * pass only, and written to a schedule inside a transaction when the user confirms. The settings,
 * the picked lists and the reference pipe are shared by a loop that can reopen the options and
 * recalculate without picking again. Settings are saved before picking and after each reopen, and
 * continuity checks walk pipe connectors breadth-first through fittings, accessories and flex
 * pipes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Calculator;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// Escolha da trajetória analítica. O usuário seleciona os tubos/conexões (e acessórios) de origem e de destino e,
    /// opcionalmente, um tubo de referência. Em seguida o cálculo hidráulico é feito, o resultado é exibido e pode ser
    /// gravado numa tabela.
    /// Regra: os tubos de cada seleção devem estar CONEXOS (ligados entre si) e pertencer a um sistema de tubulação.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    internal class PipeConnectCommand : IExternalCommand
    {
        private const string MENSAGEM_SELECAO =
            "Clique nos tubos/conexões (e acessórios). Ctrl para adicionar/remover. Depois clique em Concluir na barra de opções (canto superior esquerdo) ou tecle Enter.\n" +
            "ESC cancela sem alterar nada.";

        private const string INSTRUCAO_SELECAO = ": clique nos tubos/conexões, Ctrl para adicionar/remover, depois Concluir (barra de opções) ou Enter. ESC cancela";

        /// <summary>
        /// The scope check runs when the command object is built, so it comes before any Execute
        /// call on this instance.
        /// </summary>
        internal PipeConnectCommand()
        {
            LicenseScope.RequireActiveScope();
        }

        private string Titulo { get { return Resources.Strings.kc(); } }

        /// <summary>
        /// Returns Cancelled when there is no usable document, when the options dialog is
        /// dismissed, or when any pick is cancelled. Returns Failed, with the message set, when the
        /// analysis or view colouring throws. Returns Succeeded once results are shown, including
        /// when a reopened options dialog is dismissed or an incompatible change stops the loop.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            // Either being null ends the command before any dialog or transaction is opened.
            if (uidoc == null || uidoc.Document == null)
            {
                MessageDialog.ShowMessage(Titulo, Resources.Strings.Cmg() + Titulo.Substring(Resources.Strings.t().Length + 3) + Resources.Strings.F());
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;
            // Family documents are rejected; only project documents continue.
            if (doc.IsFamilyDocument)
            {
                MessageDialog.ShowMessage(Titulo, Resources.Strings.CmH());
                return Result.Cancelled;
            }

            // 1) Opções do cálculo
            PipeSettings selecao = null;
            // The last saved settings seed the dialog, so the user starts from the previous run's
            // choices.
            PipeSettings selecaoAnterior = PipeSettings.Load();
            var depositoNomes = new List<string>();
            // A failure while collecting schedule names is ignored and leaves the list empty, so
            // the dialog still opens.
            try { depositoNomes = ScheduleBuilder.CollectScheduleNames(doc); } catch { }
            // When the dialog reports an override, it is reopened seeded with fresh settings built
            // from the chosen loss method. Only OK with non-null settings ends the loop; any other
            // close cancels the command.
            while (selecao == null)
            {
                using (SettingsDialog dlgOp = new SettingsDialog(selecaoAnterior, depositoNomes))
                {
                    DialogResult dlgRes;
                    // If showing with the Revit main window as owner throws, the dialog is shown
                    // again without an owner.
                    try { dlgRes = dlgOp.ShowDialog(new Win32WindowWrapper(uiApp.MainWindowHandle)); }
                    catch { dlgRes = dlgOp.ShowDialog(); }
                    if (dlgOp.IsOverrideConfirmed) { selecaoAnterior = new PipeSettings(dlgOp.SelectedLossMethod); continue; }
                    if (dlgRes != DialogResult.OK || dlgOp.CurrentSettings == null) return Result.Cancelled;
                    selecao = dlgOp.CurrentSettings;
                }
            }

            // Saved before picking, so the chosen options persist even when the user cancels a
            // later step.
            selecao.Save();
            Pipe tuboReferencia = null;
            List<Element> origens;
            List<Element> destinos;
            string notaFornecimento;
            try
            {
                // Counts the picking steps shown to the user as "step i of N". When ShowFlowLabels
                // is set, picking adds one step if CheckVelocity is set and two if it is not.
                // ShowDiameterLabels adds one more. For example, true, false and true gives 3.
                int passoVoltarN = (selecao.ShowFlowLabels ? (selecao.CheckVelocity ? 1 : 2) : 0) + (selecao.ShowDiameterLabels ? 1 : 0);
                // Incremented just before each step builds its instruction, so the first step
                // shown is 1.
                int passoVoltarIdx = 0;
                // 2) Seleção manual da origem e do destino, ou busca pelos nomes configurados
                if (selecao.ShowFlowLabels)
                {
                    origens = new List<Element>();
                    // The origin step exists only when CheckVelocity is off; with it on, origins
                    // stay an empty list.
                    if (!selecao.CheckVelocity)
                    {
                        // With ShowPressureLabels set, elements found by the configured name are
                        // pre-selected in the pick; otherwise the pick starts empty.
                        List<Element> preOrigens = selecao.ShowPressureLabels ? HydraulicAnalysis.FindElementsByName(doc, selecao.FlowLabelFormat) : new List<Element>();
                        passoVoltarIdx++;
                        string instrucaoOrigem = Resources.Strings.Cmh() + passoVoltarIdx + Resources.Strings.hM() + passoVoltarN + Resources.Strings.CmI();
                        // ShowVelocityLabels adds a confirmation dialog before the pick, and
                        // Cancel there ends the command.
                        if (selecao.ShowVelocityLabels && !Confirmar(instrucaoOrigem, TextoPreSelecao(preOrigens.Count, selecao.FlowLabelFormat), Resources.Strings.Cmi()))
                            return Result.Cancelled;
                        // Repeats the pick until it validates. An empty pick cancels, and a failed
                        // check asks whether to retry. A retry drops the pre-selection, so the
                        // next pick starts with no pre-selected elements.
                        while (true)
                        {
                            origens = SelecionarElementos(uidoc, preOrigens, instrucaoOrigem + Resources.Strings.CmJ());
                            if (origens.Count == 0)
                            {
                                Aviso(Resources.Strings.Cmj());
                                return Result.Cancelled;
                            }
                            // The connection check runs first; continuity is checked only when
                            // every pipe is connected and in a system.
                            string erroOrigem = ValidarConexoes(origens, Resources.Strings.Ig());
                            if (erroOrigem == null) erroOrigem = ValidarContinuidade(uidoc, origens, Resources.Strings.Ig(), out _);
                            if (erroOrigem == null) break;
                            if (!Perguntar(Resources.Strings.CmK(), erroOrigem)) return Result.Cancelled;
                            preOrigens = new List<Element>();
                        }
                    }

                    // Destinations follow the same pattern as origins, with their own configured
                    // name for pre-selection.
                    List<Element> preDestinos = selecao.ShowPressureLabels ? HydraulicAnalysis.FindElementsByName(doc, selecao.PressureLabelFormat) : new List<Element>();
                    passoVoltarIdx++;
                    string instrucaoDestino = Resources.Strings.Cmh() + passoVoltarIdx + Resources.Strings.hM() + passoVoltarN + Resources.Strings.alm()
                        + (selecao.CheckVelocity ? Resources.Strings.CmL() : Resources.Strings.Cmk());
                    // The confirmation text summarises the origins already chosen before offering
                    // the destination pick.
                    if (selecao.ShowVelocityLabels && !Confirmar(instrucaoDestino, Resources.Strings.BCE() + ResumoSelecao(origens) + Resources.Strings.Cml() + TextoPreSelecao(preDestinos.Count, selecao.PressureLabelFormat), Resources.Strings.Cmi()))
                        return Result.Cancelled;
                    while (true)
                    {
                        destinos = SelecionarElementos(uidoc, preDestinos, instrucaoDestino + Resources.Strings.CmJ());
                        if (destinos.Count == 0)
                        {
                            Aviso(Resources.Strings.CmM());
                            return Result.Cancelled;
                        }
                        string erroDestino = ValidarConexoes(destinos, Resources.Strings.IH());
                        if (erroDestino == null)
                        {
                            // Ids are compared by their numeric value, so the same element matches
                            // across both lists.
                            var idsOrigem = new HashSet<long>(origens.Select(o => o.Id.Value));
                            // A destination set made up only of origin elements is rejected.
                            // Otherwise any pipe shared with the origins is rejected, and at most
                            // five of the shared ids are listed. Shared equipment or accessories
                            // alone do not trigger this second error.
                            if (destinos.All(d => idsOrigem.Contains(d.Id.Value)))
                            {
                                erroDestino = Resources.Strings.Cmm();
                            }
                            else if (destinos.OfType<Pipe>().Any(p => idsOrigem.Contains(p.Id.Value)))
                            {
                                erroDestino = Resources.Strings.CmN()
                                    + string.Join(Resources.Strings.dr(), destinos.OfType<Pipe>().Where(p => idsOrigem.Contains(p.Id.Value)).Select(p => p.Id.Value).Take(5))
                                    + Resources.Strings.Lt();
                            }
                        }
                        // Continuity is checked only after the overlap tests pass.
                        if (erroDestino == null) erroDestino = ValidarContinuidade(uidoc, destinos, Resources.Strings.IH(), out _);
                        if (erroDestino == null) break;
                        if (!Perguntar(Resources.Strings.Cmn(), erroDestino)) return Result.Cancelled;
                        preDestinos = new List<Element>();
                    }

                    // Records how many origin and destination elements were picked, and the
                    // configured names when pre-selection was used.
                    notaFornecimento = Resources.Strings.CmO() + origens.Count + Resources.Strings.Cmo() + destinos.Count + Resources.Strings.CmP()
                        + (selecao.ShowPressureLabels
                            ? Resources.Strings.Cmp() + selecao.FlowLabelFormat + Resources.Strings.CmQ() + selecao.PressureLabelFormat + Resources.Strings.RB()
                            : Resources.Strings.q());
                }
                else
                {
                    // With CheckVelocity set, no origin elements are looked up.
                    origens = selecao.CheckVelocity ? new List<Element>() : HydraulicAnalysis.FindElementsByName(doc, selecao.FlowLabelFormat);
                    // Destinations are always looked up by name in this branch; an empty result
                    // cancels below.
                    destinos = HydraulicAnalysis.FindElementsByName(doc, selecao.PressureLabelFormat);
                    // `&&` binds tighter than `||`, so this reads (no origins and CheckVelocity not set)
                    // or no destinations. With CheckVelocity set, an empty origin list is expected.
                    if (origens.Count == 0 && !selecao.CheckVelocity || destinos.Count == 0)
                    {
                        Aviso(Resources.Strings.Cmq() + origens.Count + Resources.Strings.CmR() + selecao.FlowLabelFormat + Resources.Strings.Cmr()
                            + destinos.Count + Resources.Strings.CmS() + selecao.PressureLabelFormat + Resources.Strings.Cms());
                        return Result.Cancelled;
                    }
                    notaFornecimento = Resources.Strings.CmT() + selecao.FlowLabelFormat + Resources.Strings.qS() + origens.Count + Resources.Strings.Cmt()
                        + selecao.PressureLabelFormat + Resources.Strings.qS() + destinos.Count + Resources.Strings.CmP();
                }

                // Tubo de referência (opcional): deve estar ligado aos tubos de destino
                if (selecao.ShowDiameterLabels)
                {
                    // The reference step is numbered after the origin and destination steps.
                    passoVoltarIdx++;
                    string instrucaoReferencia = Resources.Strings.Cmh() + passoVoltarIdx + Resources.Strings.hM() + passoVoltarN + Resources.Strings.CmU();
                    if (selecao.ShowVelocityLabels && !Confirmar(instrucaoReferencia, Resources.Strings.BCE() + ResumoSelecao(origens) + Resources.Strings.Cmu() + ResumoSelecao(destinos) + Resources.Strings.F(), Resources.Strings.CmV()))
                        return Result.Cancelled;
                    while (true)
                    {
                        // Single pick restricted to pipes; ESC throws the cancellation exception
                        // handled below.
                        Reference referencia = uidoc.Selection.PickObject(ObjectType.Element, new PipeSelectionFilter(true), instrucaoReferencia + Resources.Strings.Cmv());
                        tuboReferencia = doc.GetElement(referencia) as Pipe;
                        string erroReferencia = tuboReferencia == null
                            ? Resources.Strings.Cmw()
                            : ValidarConexoes(new List<Element> { tuboReferencia }, Resources.Strings.CmW());
                        // A reference pipe that is itself a destination skips the connectivity
                        // test. Otherwise it must share a group of more than one pipe with the
                        // destination pipes. For example, destinations A and B joined to reference
                        // C through a fitting form group {A,B,C} of size 3 and pass, while an
                        // isolated C forms {C} of size 1 and fails.
                        if (erroReferencia == null && !destinos.Any(d => d.Id == tuboReferencia.Id))
                        {
                            List<HashSet<long>> grupos = GruposConectados(destinos.OfType<Pipe>().Concat(new[] { tuboReferencia }).ToList(), out _);
                            if (!grupos.Any(g => g.Contains(tuboReferencia.Id.Value) && g.Count > 1))
                                erroReferencia = Resources.Strings.CmX() + tuboReferencia.Id.Value + Resources.Strings.Cmx();
                        }
                        if (erroReferencia == null) break;
                        if (!Perguntar(Resources.Strings.CmY(), erroReferencia)) return Result.Cancelled;
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // ESC during any pick or confirmation ends the command as Cancelled.
                return Result.Cancelled;
            }

            // 3) Cálculo, destaque na vista, relatório e gravação da tabela
            bool colorirVista = true;
            // Each pass builds a new analysis from the same origins, destinations and reference
            // pipe; only the settings change between passes.
            while (true)
            {
                bool abrirOpcoes = false;
                HydraulicAnalysis analise;
                try
                {
                    analise = new HydraulicAnalysis(doc, selecao) { SupplyNote = notaFornecimento };
                    analise.Calculate(origens, destinos, tuboReferencia);
                    // A reference pipe outside the destination set is still used, but this adds a
                    // warning to the report.
                    if (tuboReferencia != null && !destinos.Any(d => d.Id == tuboReferencia.Id))
                        analise.Warnings.Add(Resources.Strings.Cmy() + tuboReferencia.Id.Value + Resources.Strings.CmZ());

                    Autodesk.Revit.DB.View vista = uidoc.ActiveView;
                    // Colouring needs the ShowWarnings option and a view that is not a sheet or schedule
                    // and accepts graphic overrides. When ShowWarnings is set but the view fails this
                    // test, a warning is added instead.
                    bool podeColorir = selecao.ShowWarnings && vista != null && !(vista is ViewSheet) && !(vista is ViewSchedule) && vista.AreGraphicsOverridesAllowed();
                    if (selecao.ShowWarnings && !podeColorir)
                        analise.Warnings.Add(Resources.Strings.Cmz());
                    // colorirVista is true only on the first pass, so recalculations after
                    // reopening the options leave the view colours as they are.
                    if (podeColorir && colorirVista)
                    {
                        // Colouring gets its own transaction, so it is committed before the result
                        // form opens.
                        using (Transaction txCor = new Transaction(doc, Resources.Strings.CNA() + selecao.MethodName + Resources.Strings.QP() + selecao.DefaultSystemName))
                        {
                            txCor.Start();
                            try
                            {
                                analise.ColorViewElements(vista, origens, destinos);
                                txCor.Commit();
                            }
                            catch
                            {
                                // Rolls back only a transaction still open, then rethrows so the
                                // outer handler reports the error and returns Failed.
                                if (txCor.HasStarted() && !txCor.HasEnded()) txCor.RollBack();
                                throw;
                            }
                        }
                        analise.ExtraNotes.Add(Resources.Strings.CNa() + vista.Name + Resources.Strings.CNB());
                    }
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    MessageDialog.ShowMessage(Titulo, Resources.Strings.CNb() + ex.Message);
                    return Result.Failed;
                }

                // A flow of zero or less only shows a message; the result form still opens
                // afterwards.
                if (analise.FlowPerSecond <= 0d)
                {
                    MessageDialog.ShowMessage(Titulo, Resources.Strings.CNC());
                }
                else if (analise.TotalHeadLoss <= 0.05 || analise.LossPerLength < 0.005)
                {
                    // The low-loss case triggers when TotalHeadLoss is at most 0.05 or
                    // LossPerLength is below 0.005; for example, 0.04, or 0.06 with 0.004 per
                    // length.
                    string formato = Resources.Strings.aNX();
                    // Worked example: a secondary StaticHeight of 3 and a primary StaticHead of -1
                    // give a sum of 2. Branch head losses of 0.2 and 0.3 give an adjustment of
                    // 0.5, so the detail shows 3.5, then max(0, 1) = 1, then 2, then 0.5.
                    double somaRamos = analise.SecondaryBranch.StaticHeight + analise.PrimaryBranch.StaticHead;
                    double ajusteRamos = analise.PrimaryBranch.HeadLoss() + analise.SecondaryBranch.HeadLoss();
                    string detalhe = Resources.Strings.CNc() + (analise.SecondaryBranch.StaticHeight + ajusteRamos).ToString(formato)
                        + Resources.Strings.CND() + Math.Max(0d, -analise.PrimaryBranch.StaticHead).ToString(formato)
                        + Resources.Strings.CNd() + somaRamos.ToString(formato)
                        + Resources.Strings.nK() + ajusteRamos.ToString(formato)
                        + Resources.Strings.jf() + analise.TotalHeadLoss.ToString(formato)
                        + Resources.Strings.CNE() + analise.LossPerLength.ToString(formato)
                        + Resources.Strings.MS();
                    // Inserted at position 0 so this warning leads the warnings list.
                    analise.Warnings.Insert(0, Resources.Strings.CNe() + analise.TotalHeadLoss.ToString(formato) + Resources.Strings.CNF());
                    new MessageDialog(Titulo) { MainInstruction = Resources.Strings.CNf(), MainContent = detalhe }.Show();
                }

                try
                {
                    bool abrirTabela;
                    using (MainForm formResultado = new MainForm(analise))
                    {
                        // SetCanOpenResult(true) and SaveReport(false) are set on the form before
                        // it is shown.
                        formResultado.SetCanOpenResult(true);
                        formResultado.SaveReport(false);
                        try { formResultado.ShowDialog(new Win32WindowWrapper(uiApp.MainWindowHandle)); }
                        catch { formResultado.ShowDialog(); }
                        abrirTabela = formResultado.IsExportRequested();
                        abrirOpcoes = formResultado.IsOpenRequested();
                        // OK writes the schedule in its own transaction. GravarTabela catches its
                        // own errors, so SourceElementId tells whether the write succeeded, and
                        // that choice decides which message is shown.
                        if (formResultado.IsOkRequested())
                        {
                            using (Transaction txTabela = new Transaction(doc, Resources.Strings.CNA() + selecao.MethodName + Resources.Strings.CNG() + selecao.DefaultSystemName))
                            {
                                txTabela.Start();
                                GravarTabela(doc, analise, selecao);
                                txTabela.Commit();
                            }
                            if (analise.SourceElementId != null)
                            {
                                // A successful write always opens the new schedule, whether or not
                                // the user asked for it.
                                abrirTabela = true;
                                MessageDialog.ShowMessage(Titulo, analise.ExtraNotes.FirstOrDefault() ?? Resources.Strings.CNg());
                            }
                            else
                            {
                                MessageDialog.ShowMessage(Titulo, analise.Warnings.FirstOrDefault() ?? Resources.Strings.CNH());
                            }
                        }
                    }
                    // The schedule view opens only when a schedule id exists and resolves to a
                    // view.
                    if (abrirTabela && analise.SourceElementId != null)
                    {
                        Autodesk.Revit.DB.View vistaTabela = doc.GetElement(analise.SourceElementId) as Autodesk.Revit.DB.View;
                        if (vistaTabela != null)
                        {
                            // If setting the active view directly throws, a view change request is
                            // tried, and its failure is ignored.
                            try { uidoc.ActiveView = vistaTabela; }
                            catch
                            {
                                try { uidoc.RequestViewChange(vistaTabela); } catch { }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On a failure after the analysis, the report is still shown, cut to its first
                    // 1800 characters when longer.
                    string relatorio = analise.BuildReport();
                    MessageDialog.ShowMessage(Titulo, Resources.Strings.CNh() + ex.Message + Resources.Strings.CNI()
                        + (relatorio.Length > 1800 ? relatorio.Substring(0, 1800) + Resources.Strings.CMy() : relatorio));
                }

                // The loop continues only when the user asked the result form to reopen the
                // options.
                if (!abrirOpcoes) return Result.Succeeded;

                // Reabre as opções e recalcula com a mesma seleção
                PipeSettings novaSelecao = null;
                // Seeded from the current settings; an override replaces the seed and reopens the
                // dialog, as in the first options loop.
                PipeSettings selecaoBase = selecao;
                while (novaSelecao == null)
                {
                    using (SettingsDialog dlgNovo = new SettingsDialog(selecaoBase, depositoNomes))
                    {
                        DialogResult resNovo;
                        try { resNovo = dlgNovo.ShowDialog(new Win32WindowWrapper(uiApp.MainWindowHandle)); }
                        catch { resNovo = dlgNovo.ShowDialog(); }
                        if (dlgNovo.IsOverrideConfirmed) { selecaoBase = new PipeSettings(dlgNovo.SelectedLossMethod); continue; }
                        // Dismissing the reopened dialog still returns Succeeded, because results
                        // were already shown.
                        if (resNovo != DialogResult.OK || dlgNovo.CurrentSettings == null) return Result.Succeeded;
                        novaSelecao = dlgNovo.CurrentSettings;
                    }
                }
                // Saved before the compatibility check, so even an incompatible change persists
                // for the next run.
                novaSelecao.Save();
                // Changes that alter the picking steps or the name lookups stop here, because the
                // stored selection would not match them.
                string incompativel = MudancaIncompativel(selecao, novaSelecao);
                if (incompativel != null)
                {
                    MessageDialog.ShowMessage(Titulo, Resources.Strings.CNi() + incompativel + Resources.Strings.CNJ());
                    return Result.Succeeded;
                }
                selecao = novaSelecao;
                // Later passes skip colouring, so the view keeps the first pass's colours.
                colorirVista = false;
            }
        }

        /// <summary>Mudanças de opção que exigem refazer a seleção; null quando a seleção atual ainda serve.</summary>
        private static string MudancaIncompativel(PipeSettings anterior, PipeSettings nova)
        {
            // Changing CheckVelocity, ShowFlowLabels or ShowDiameterLabels changes which picking steps exist, so the stored
            // origins, destinations and reference pipe no longer match.
            if (anterior.CheckVelocity != nova.CheckVelocity) return Resources.Strings.CNj();
            if (anterior.ShowFlowLabels != nova.ShowFlowLabels) return Resources.Strings.CNK();
            if (anterior.ShowDiameterLabels != nova.ShowDiameterLabels) return Resources.Strings.CNk();
            // With ShowFlowLabels off, the elements came from the configured names. A different normalized
            // name means the stored lists are stale.
            if (!nova.ShowFlowLabels)
            {
                if (HydraulicAnalysis.NormalizeName(anterior.FlowLabelFormat) != HydraulicAnalysis.NormalizeName(nova.FlowLabelFormat)
                    || HydraulicAnalysis.NormalizeName(anterior.PressureLabelFormat) != HydraulicAnalysis.NormalizeName(nova.PressureLabelFormat))
                    return Resources.Strings.CNL();
            }
            // Any other option change keeps the current origins, destinations and reference pipe
            // valid for recalculation.
            return null;
        }

        /// <summary>
        /// Runs inside the caller's open transaction. A sub-transaction lets a failed schedule
        /// write be rolled back alone, while the caller still commits. Errors are caught here and
        /// turned into warnings and notes, never rethrown, so SourceElementId is only set when the
        /// write succeeds.
        /// </summary>
        private static void GravarTabela(Document doc, HydraulicAnalysis analise, PipeSettings selecao)
        {
            using (SubTransaction sub = new SubTransaction(doc))
            {
                sub.Start();
                ScheduleBuilder tabela = new ScheduleBuilder(doc);
                try
                {
                    tabela.WriteSchedule(analise, selecao.DefaultSystemName);
                    sub.Commit();
                    // Set only after the commit, so the caller can treat a non-null id as proof
                    // the schedule exists.
                    analise.SourceElementId = tabela.ScheduleId;
                    analise.ReportTitle = tabela.ScheduleName;
                    // The schedule note goes first in ExtraNotes, which the caller shows as the
                    // success message. It states whether an existing schedule was replaced or a
                    // new one was created, and how many rows were written.
                    analise.ExtraNotes.Insert(0, Resources.Strings.CNl() + tabela.ScheduleName
                        + (tabela.ReplacedExisting ? Resources.Strings.CNN() : tabela.CreatedNew ? Resources.Strings.CNm() : Resources.Strings.CNM())
                        + Resources.Strings.eF() + tabela.RowsWritten + Resources.Strings.CNn());
                    analise.Warnings.AddRange(tabela.Warnings.Select(w => Resources.Strings.QK() + w));
                    analise.ReferenceNotes.AddRange(tabela.Log);
                }
                catch (Exception ex)
                {
                    // Rolls back only if the sub-transaction is still open, so the caller's
                    // transaction remains usable.
                    if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                    analise.Warnings.Insert(0, Resources.Strings.CNl() + ScheduleBuilder.PrefixName(selecao.DefaultSystemName) + Resources.Strings.CNO() + ex.Message);
                    analise.ReferenceNotes.AddRange(tabela.Log);
                    analise.ReferenceNotes.Add(Resources.Strings.BLs() + ex.GetType().Name + Resources.Strings.eg() + ex.Message);
                    // Keeps just the first trimmed stack trace line as a reference note.
                    analise.ReferenceNotes.Add((ex.StackTrace ?? Resources.Strings.q()).Split('\n').FirstOrDefault()?.Trim() ?? Resources.Strings.q());
                }
            }
        }

        private void Aviso(string texto)
        {
            MessageDialog.ShowMessage(Titulo, texto);
        }

        /// <summary>Tubos soltos ou fora de um sistema de tubulação; null quando todos estão ligados.</summary>
        private static string ValidarConexoes(List<Element> elementos, string rotulo)
        {
            // Only pipes are checked, and other elements are ignored. A selection without pipes is
            // an error.
            List<Pipe> tubos = elementos.OfType<Pipe>().ToList();
            if (tubos.Count == 0) return rotulo + Resources.Strings.CNo();
            var soltos = new List<long>();
            var semSistema = new List<long>();
            foreach (Pipe tubo in tubos)
            {
                bool conectado = false;
                try
                {
                    // One connected connector is enough to count a pipe as connected; an exception
                    // while reading connectors leaves the pipe counted as loose.
                    foreach (Connector conector in tubo.ConnectorManager.Connectors)
                    {
                        if (conector.IsConnected)
                        {
                            conectado = true;
                            break;
                        }
                    }
                }
                catch { }
                // A loose pipe is not also tested for a system, so each pipe lands in at most one
                // list.
                if (!conectado) soltos.Add(tubo.Id.Value);
                else if (tubo.MEPSystem == null) semSistema.Add(tubo.Id.Value);
            }
            // Loose pipes are reported before pipes without a system, with at most five ids listed
            // plus a marker when there are more.
            if (soltos.Count > 0)
                return rotulo + Resources.Strings.CNP() + string.Join(Resources.Strings.dr(), soltos.Take(5))
                    + (soltos.Count > 5 ? Resources.Strings.WB() : Resources.Strings.q()) + Resources.Strings.Lt();
            if (semSistema.Count > 0)
                return rotulo + Resources.Strings.CNp() + string.Join(Resources.Strings.dr(), semSistema.Take(5))
                    + (semSistema.Count > 5 ? Resources.Strings.WB() : Resources.Strings.q()) + Resources.Strings.Lt();
            return null;
        }

        /// <summary>Agrupa os tubos em conjuntos ligados entre si (através de conexões, acessórios e tubos flexíveis).</summary>
        private static List<HashSet<long>> GruposConectados(List<Pipe> tubos, out bool encontrouPalavraChave)
        {
            // Breadth-first search over connectors. Only pipes in the input set become group
            // members, while fittings, accessories and flex pipes are crossed as bridges without
            // being added. The visited set is shared across starts, so each input pipe ends up in
            // exactly one group, and groups come out in input order.
            encontrouPalavraChave = false;
            var idsTubos = new HashSet<long>(tubos.Select(p => p.Id.Value));
            var visitados = new HashSet<long>();
            var grupos = new List<HashSet<long>>();
            foreach (Pipe tubo in tubos)
            {
                if (visitados.Contains(tubo.Id.Value)) continue;
                var grupo = new HashSet<long>();
                var fila = new Queue<Element>();
                fila.Enqueue(tubo);
                visitados.Add(tubo.Id.Value);
                int iteracoes = 0;
                // Stops after 20000 dequeues per group, bounding the walk on very large networks.
                while (fila.Count > 0 && iteracoes++ < 20000)
                {
                    Element atual = fila.Dequeue();
                    if (atual is Pipe) grupo.Add(atual.Id.Value);
                    ConnectorManager gerenciador = (atual as MEPCurve)?.ConnectorManager ?? (atual as FamilyInstance)?.MEPModel?.ConnectorManager;
                    if (gerenciador == null) continue;
                    foreach (Connector conector in gerenciador.Connectors)
                    {
                        if (!conector.IsConnected) continue;
                        foreach (Connector ligado in conector.AllRefs)
                        {
                            Element vizinho = ligado.Owner;
                            // Skips missing owners, the element itself and system elements, so the
                            // walk follows only physical connections.
                            if (vizinho == null || vizinho.Id == atual.Id || vizinho is MEPSystem) continue;
                            // An element whose names match a keyword sets the flag and is not
                            // crossed, so it splits the network.
                            if (ContemPalavraChave(vizinho))
                            {
                                encontrouPalavraChave = true;
                            }
                            else if (vizinho is Pipe)
                            {
                                // Pipes outside the input set are not followed; visitados.Add
                                // returns false for a pipe already seen, which prevents enqueuing
                                // it twice.
                                if (idsTubos.Contains(vizinho.Id.Value) && visitados.Add(vizinho.Id.Value))
                                    fila.Enqueue(vizinho);
                            }
                            else
                            {
                                // An element without a category gets 0, which matches neither
                                // fitting nor accessory, so only a flex pipe check can admit it.
                                long categoria = vizinho.Category?.Id.Value ?? 0L;
                                if (categoria == (long)BuiltInCategory.OST_PipeFitting || categoria == (long)BuiltInCategory.OST_PipeAccessory || vizinho is FlexPipe)
                                {
                                    if (visitados.Add(vizinho.Id.Value))
                                        fila.Enqueue(vizinho);
                                }
                            }
                        }
                    }
                }
                grupos.Add(grupo);
            }
            return grupos;
        }

        private static bool ContemPalavraChave(Element elemento)
        {
            // Pipes never count as keyword elements, so they are never blocked by this test.
            if (elemento == null || elemento is Pipe) return false;
            // Joins the family name (when the element is a family instance) with the element name
            // and upper-cases them invariantly, so the keyword match ignores case.
            string nome = ((elemento as FamilyInstance)?.Symbol?.FamilyName + Resources.Strings.es() + elemento.Name).ToUpperInvariant();
            return nome.Contains(Resources.Strings.Io()) || nome.Contains(Resources.Strings.IP())
                || nome.Contains(Resources.Strings.Ip()) || nome.Contains(Resources.Strings.IQ());
        }

        /// <summary>Quando a seleção forma mais de um conjunto desligado, seleciona os tubos fora do maior conjunto e descreve o problema.</summary>
        private static string ValidarContinuidade(UIDocument uidoc, List<Element> elementos, string rotulo, out bool encontrouPalavraChave)
        {
            // The keyword flag from the grouping is passed out unchanged.
            List<HashSet<long>> grupos = GruposConectados(elementos.OfType<Pipe>().ToList(), out encontrouPalavraChave);
            // Zero groups (no pipes) or one group counts as continuous.
            if (grupos.Count <= 1) return null;
            // The first largest group is kept; with ties, OrderByDescending is stable, so the
            // earliest group in input order wins.
            HashSet<long> maior = grupos.OrderByDescending(g => g.Count).First();
            List<long> desligados = grupos.Where(g => !ReferenceEquals(g, maior)).SelectMany(g => g).ToList();
            try
            {
                // Selects the pipes outside the largest group so they stay highlighted while the
                // retry question is shown; a selection failure is ignored.
                uidoc.Selection.SetElementIds(desligados.Select(id => new ElementId(id)).ToList());
            }
            catch { }
            // Lists at most ten disconnected ids, plus a marker when there are more.
            return rotulo + Resources.Strings.CNQ() + string.Join(Resources.Strings.dr(), desligados.Take(10))
                + (desligados.Count > 10 ? Resources.Strings.WB() : Resources.Strings.q()) + Resources.Strings.CNq();
        }

        /// <summary>
        /// Returns true only when the first command link is chosen; the second link or a cancel
        /// returns false.
        /// </summary>
        private bool Perguntar(string instrucao, string conteudo)
        {
            MessageDialog dialogo = new MessageDialog(Titulo) { MainInstruction = instrucao, MainContent = conteudo, AllowCancellation = true };
            dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Resources.Strings.CNR());
            dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Resources.Strings.CNr());
            return dialogo.Show() == TaskDialogResult.CommandLink1;
        }

        private static string ResumoSelecao(List<Element> elementos)
        {
            // Counts pipes, equipment and accessories separately; an element matching none of them
            // adds to the total only.
            return elementos.Count + Resources.Strings.CNS() + (elementos.Count == 1 ? Resources.Strings.q() : Resources.Strings.no())
                + Resources.Strings.eF() + elementos.Count(e => HydraulicAnalysis.IsPipe(e))
                + Resources.Strings.apr() + elementos.Count(e => HydraulicAnalysis.IsEquipmentInstance(e))
                + Resources.Strings.CNs() + elementos.Count(e => HydraulicAnalysis.IsAccessoryInstance(e))
                + Resources.Strings.CNT();
        }

        private static string TextoPreSelecao(int quantidade, string nome)
        {
            // Zero or a negative count gives no pre-selection text, which Confirmar then leaves
            // out of its content.
            if (quantidade <= 0) return Resources.Strings.q();
            return quantidade + Resources.Strings.CNt() + nome + Resources.Strings.CNU();
        }

        /// <summary>
        /// Returns true only for OK. A blank summary is left out, and otherwise the summary is
        /// trimmed and put before the question.
        /// </summary>
        private bool Confirmar(string instrucao, string resumo, string pergunta)
        {
            return new MessageDialog(Titulo)
            {
                MainInstruction = instrucao,
                MainContent = (string.IsNullOrWhiteSpace(resumo) ? Resources.Strings.q() : resumo.Trim() + Resources.Strings.Br()) + pergunta,
                CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Ok,
                FooterText = Resources.Strings.CNu()
            }.Show() == TaskDialogResult.Ok;
        }

        private static List<Element> SelecionarElementos(UIDocument uidoc, List<Element> preSelecionados, string instrucao)
        {
            Document doc = uidoc.Document;
            // Pre-selected elements become references, so the pick starts with them already
            // chosen.
            IList<Reference> referenciasPre = preSelecionados.Select(e => new Reference(e)).ToList();
            IList<Reference> escolhidas = referenciasPre.Count > 0
                ? uidoc.Selection.PickObjects(ObjectType.Element, new PipeSelectionFilter(false), instrucao, referenciasPre)
                : uidoc.Selection.PickObjects(ObjectType.Element, new PipeSelectionFilter(false), instrucao);
            // Drops elements that no longer resolve and repeated ids, keeping the first occurrence
            // in pick order.
            var vistos = new HashSet<long>();
            var resultado = new List<Element>();
            foreach (Reference referencia in escolhidas)
            {
                Element elemento = doc.GetElement(referencia);
                if (elemento != null && vistos.Add(elemento.Id.Value))
                    resultado.Add(elemento);
            }
            try
            {
                // Clears the selection afterwards; a failure to clear is ignored.
                uidoc.Selection.SetElementIds(new List<ElementId>());
            }
            catch { }
            return resultado;
        }

        /// <summary>
        /// Pipes-only mode is used for the reference pick; the mixed mode is used for origins and
        /// destinations.
        /// </summary>
        private sealed class PipeSelectionFilter : ISelectionFilter
        {
            private readonly bool somenteTubos;

            public PipeSelectionFilter(bool somenteTubos)
            {
                this.somenteTubos = somenteTubos;
            }

            public bool AllowElement(Element elem)
            {
                // && binds tighter than ||, so pipes are always allowed, while equipment and
                // accessories are allowed only when the filter is not pipes-only.
                return HydraulicAnalysis.IsPipe(elem)
                    || !somenteTubos && (HydraulicAnalysis.IsEquipmentInstance(elem) || HydraulicAnalysis.IsAccessoryInstance(elem));
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Returns false for every reference passed to this check.
                return false;
            }
        }
    }
}
