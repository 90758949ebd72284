/*
 * Builds a materials table from options the user sets in CategoryPickerForm, then shows a summary
 * of the run. The options are loaded from ExportSettings, saved as soon as the dialog closes with
 * OK, and copied onto a ParameterScheduler. BuildReport runs inside a dedicated Transaction that
 * is rolled back if it throws. Afterwards, the report text is written to a file on a best-effort
 * basis. A TaskDialog then lists the generator's counts and can open that file or switch to the
 * generated schedule. Any exception from generator setup onward is caught: its message goes into
 * result and is shown to the user.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using XYZ = Autodesk.Revit.DB.XYZ;
using Calculator;
using Catalog;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// Comando "Tabela Sem Marca": aplica as opções da janela, gera a tabela de materiais em
    /// transação manual dedicada e exibe o resumo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class MaterialsWithoutBrandCommand : IExternalCommand
    {
        private const string CommandTitle = "ALVARIX HIDRÁULICO — Tabela de Materiais Sem Marca";

        internal MaterialsWithoutBrandCommand()
        {
            // The license check runs when the command object is constructed, before Execute can be
            // reached.
            LicenseScope.RequireActiveScope();
        }

        public Result Execute(ExternalCommandData premise, ref string result, ElementSet elements)
        {
            UIDocument uiDoc = premise.Application.ActiveUIDocument;
            // With no active document there is nothing to schedule, so the command cancels after
            // showing a message.
            if (uiDoc == null || uiDoc.Document == null)
            {
                MessageDialog.ShowMessage(Resources.Strings.aAO(), Resources.Strings.CqF());
                return Result.Cancelled;
            }

            Document document = uiDoc.Document;

            // Family documents are rejected with their own message.
            if (document.IsFamilyDocument)
            {
                MessageDialog.ShowMessage(Resources.Strings.aAO(), Resources.Strings.CmH());
                return Result.Cancelled;
            }

            ExportSettings opcoes;
            using (CategoryPickerForm dialogo = new CategoryPickerForm(ExportSettings.Load()))
            {
                DialogResult dialogResult;
                // The dialog is first shown owned by the Revit main window. If that call throws,
                // it is shown again with no owner.
                try { dialogResult = dialogo.ShowDialog(new Win32WindowWrapper(premise.Application.MainWindowHandle)); }
                catch { dialogResult = dialogo.ShowDialog(); }
                // A null result from GetSettings also counts as a cancel, even after OK was
                // pressed.
                if (dialogResult != DialogResult.OK || dialogo.GetSettings() == null)
                {
                    return Result.Cancelled;
                }

                opcoes = dialogo.GetSettings();
            }

            // Grava as preferências de saída assim que clica em OK (persistência imediata).
            opcoes.Save();

            // Escrita em transação manual dedicada; falhas no meio revertem e exibem erro.
            try
            {
                // The options are paired with generator properties only here. For example,
                // UseCustomSuffix drives CreateSchedule and CustomSuffix becomes ScheduleName, and
                // the summary below also branches on UseCustomSuffix.
                ParameterScheduler gerador = new ParameterScheduler(document);
                gerador.CategoryKeys = opcoes.SelectedCategories;
                gerador.OverwriteExisting = opcoes.IncludeSystemFamilies;
                gerador.UseActiveViewOnly = opcoes.UseAlternateMode;
                gerador.NumberPadWidth = opcoes.LevelLimit;
                gerador.CreateSchedule = opcoes.UseCustomSuffix;
                gerador.ScheduleName = opcoes.CustomSuffix;
                gerador.IncludeExtraColumn = opcoes.IncludeLinked;
                gerador.ParameterNameInput = opcoes.FolderName;

                string reportText;
                using (Transaction trans = new Transaction(
                    document, Resources.Strings.Cqf()))
                {
                    trans.Start();
                    try
                    {
                        // BuildReport runs inside the open transaction, and Commit is reached only
                        // if it returns.
                        reportText = gerador.BuildReport();
                        trans.Commit();
                    }
                    catch
                    {
                        // The transaction is rolled back only while it is still open. The
                        // exception is then rethrown to the outer catch, which reports it and
                        // returns Failed.
                        if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                        throw;
                    }
                }

                // Relatório em arquivo: best-effort — falha de IO não derruba o comando.
                // Grava antes, para o botão do TaskDialog poder abrir o arquivo.
                string reportPath = null;
                string reportReference = null;
                try
                {
                    // The file name joins fixed strings around a DateTime.Now timestamp. If this
                    // throws, reportPath stays null, and both the footer reference and the
                    // open-file link are left out.
                    reportPath = ReportPaths.SaveReportFile(
                        Resources.Strings.CqG() + DateTime.Now.ToString(Resources.Strings.dC())
                        + Resources.Strings.oP(), reportText, out reportReference);
                }
                catch
                {
                    reportPath = null;
                }
                // ToList copies SummaryLines, so the lines added below do not change the
                // generator's collection.
                List<string> lines = gerador.SummaryLines.ToList();

                lines.Add(Resources.Strings.q());
                // With UseCustomSuffix set, the message depends on whether a schedule was actually
                // created (its Id is valid). Without it, the group counts are reported on their
                // own.
                if (opcoes.UseCustomSuffix)
                {
                    lines.Add(gerador.OutputScheduleId != ElementId.InvalidElementId
                        ? Resources.Strings.xV() + gerador.OutputScheduleName + Resources.Strings.qS()
                          + gerador.GroupCount + Resources.Strings.CqH() + gerador.NumberedGroupCount + Resources.Strings.Cqh()
                        : Resources.Strings.Cqg());
                }
                else
                {
                    lines.Add(Resources.Strings.CqI() + gerador.GroupCount + Resources.Strings.CqH() + gerador.NumberedGroupCount
                        + Resources.Strings.Cqi());
                }

                // Each optional count line is added only when its value is greater than zero.
                if (gerador.SpecialElementCount > 0)
                    lines.Add(gerador.SpecialElementCount + Resources.Strings.CqJ());
                if (gerador.UnnamedCount > 0)
                    lines.Add(gerador.UnnamedCount + Resources.Strings.Cqj());
                if (gerador.UnresolvedElementCount > 0)
                    lines.Add(gerador.UnresolvedElementCount + Resources.Strings.CqK());
                if (gerador.ReadOnlyCount > 0)
                    lines.Add(gerador.ReadOnlyCount + Resources.Strings.Cqk());

                lines.Add(Resources.Strings.q());
                lines.Add(Resources.Strings.Ck());

                MessageDialog resposta = new MessageDialog(Resources.Strings.aAO())
                {
                    MainInstruction = Resources.Strings.CqL() + gerador.TotalUpdatedCount + Resources.Strings.Xa() +
                        gerador.TotalProcessedCount + Resources.Strings.Cql(),
                    MainContent = string.Join(Resources.Strings.Lz(), lines),
                    FooterText = (reportPath != null ? ReportPaths.BuildReportReference(reportPath, reportReference) + Resources.Strings.Lz()
                        : Resources.Strings.q()) + ParameterScheduler.BuildFullTag,
                    CommonButtons = TaskDialogCommonButtons.Close
                };

                // CommandLink1 appears only when the report file was saved. CommandLink2 appears
                // only when a schedule Id was produced.
                if (reportPath != null)
                    resposta.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Resources.Strings.CqM());
                if (gerador.OutputScheduleId != ElementId.InvalidElementId)
                {
                    resposta.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                        Resources.Strings.Cqm() + gerador.OutputScheduleName + Resources.Strings.RB());
                }

                TaskDialogResult resp = resposta.Show();

                if (resp == TaskDialogResult.CommandLink1 && reportPath != null)
                {
                    try
                    {
                        // UseShellExecute opens the file with its associated application. Any
                        // failure is ignored, because the table has already been committed.
                        Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true });
                    }
                    catch
                    {
                    }
                }
                else if (resp == TaskDialogResult.CommandLink2)
                {
                    try
                    {
                        // The view is switched only if the Id resolves to a View. Otherwise the
                        // dialog simply closes.
                        if (document.GetElement(gerador.OutputScheduleId) is Autodesk.Revit.DB.View tabela)
                            uiDoc.ActiveView = tabela;
                    }
                    catch
                    {
                    }
                }

                return Result.Succeeded;
            }
            catch (System.Exception e)
            {
                // The message is returned through result as well as shown in the dialog, together
                // with BuildFullTag.
                result = e.Message;
                MessageDialog.ShowMessage(Resources.Strings.aAO(), Resources.Strings.CqN() + e.Message + Resources.Strings.Br() +
                    ParameterScheduler.BuildFullTag);
                return Result.Failed;
            }
        }
    }
}
