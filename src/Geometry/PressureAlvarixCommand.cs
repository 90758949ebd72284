using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Catalog;
using Hydraulics;
using RevitBridge;
using ALVARIX.Norralin.Pressao;

namespace Geometry
{
    /// <summary>
    /// External command behind the 'Pressão AF/AQ' button: cold and hot water pressure.
    ///
    /// Edits the calculation inputs in the pressure dialog, picking the origin, passage and boiler
    /// points in the model when the dialog asks for them, then runs the pressure routine on the
    /// model in one transaction group and writes its report file.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class PressureAlvarixCommand : ExternalCommandBase
    {
        internal const string Title = "ALVARIX - Pressão AF/AQ";

        protected override string GetCommandName() => Title;

        protected override Result ExecuteCore(UIDocument uiDocument, Document document)
        {
            SettingsStore settings = SettingsStore.Load();
            PointSelection selection = PointSelection.Load(ProjectKey(document));
            SelectionHelpers.RefreshSelections(document, selection);
            var owner = new Win32WindowWrapper(uiDocument.Application.MainWindowHandle);
            bool expanded = false;
            // The dialog closes with Retry when the user asks to pick a point; after the pick it
            // opens again with the values as they were.
            while (true)
            {
                using (var dialog = new Catalog.SelectionDialog(settings, selection, expanded))
                {
                    DialogResult answer = dialog.ShowDialog(owner);
                    expanded = dialog.IsExpanded();
                    CampoSelecao? field = dialog.GetSelectedField();
                    if (answer == DialogResult.Retry && field.HasValue)
                    {
                        settings = dialog.GetDefaultValues() ?? settings;
                        SelectionHelpers.PickElementForField(uiDocument, selection, field.Value);
                        continue;
                    }
                    if (answer != DialogResult.OK || dialog.GetValues() == null)
                        return Result.Cancelled;
                    settings = dialog.GetValues();
                }
                break;
            }
            settings.Save();
            selection.Save();
            return RunCalculation(uiDocument.Application, document, settings, text => MessageDialog.ShowMessage(Title, text))
                ? Result.Succeeded
                : Result.Failed;
        }

        /// <summary>The key under which the picks of a project are kept: its path, or its title when unsaved.</summary>
        internal static string ProjectKey(Document document)
        {
            return string.IsNullOrEmpty(document.PathName) ? document.Title : document.PathName;
        }

        /// <summary>
        /// Runs the pressure routine on the model with the saved picks of the project. The caller
        /// owns the transaction group; the routine writes its results through the provider.
        /// </summary>
        internal static Calculator.ReportBuilder RunSolver(Document document, SettingsStore settings, Action<string, int> progress)
        {
            PointSelection selection = PointSelection.Load(ProjectKey(document));
            if (SelectionHelpers.RefreshSelections(document, selection))
                selection.Save();
            var report = new Calculator.ReportBuilder(new RevitProvider(document, Title), settings.GetValues(),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), false);
            report.Progress = progress;
            SelectionHelpers.TransferSelections(report, selection);
            report.Run();
            return report;
        }

        /// <summary>Writes the report text (findings, notes and the summary table) to the reports folder; returns its path.</summary>
        internal static string WriteOutputFile(Calculator.ReportBuilder report, List<string> notes)
        {
            var lines = new List<string> { Title, report.Header(), DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), string.Empty };
            foreach (List<string> block in new[] { report.Names, report.Alerts, report.Warnings, report.Advisories, notes })
            {
                if (block == null || block.Count == 0) continue;
                lines.AddRange(block.Select(line => "- " + line));
                lines.Add(string.Empty);
            }
            Table table = report.BuildSummary2();
            foreach (var row in table.Rows)
                lines.Add(string.Join("\t", row.Item1, row.Item2, row.Item3, Format(row.Item4), Format(row.Item5), row.Item6, row.Item7.HasValue ? Format(row.Item7.Value) : string.Empty, row.Item8 ? "*" : string.Empty));
            string name = "ALVARIX_Pressao_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt";
            return ReportPaths.SaveReportFile(name, string.Join(Environment.NewLine, lines), out _);
        }

        private static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Solves inside one transaction group with a progress window, then writes the report file.
        /// Any failure rolls the group back. The outcome, or the error, goes to message; false on failure.
        /// </summary>
        internal static bool RunCalculation(UIApplication application, Document document, SettingsStore settings, Action<string> message)
        {
            Calculator.ReportBuilder report;
            using (var group = new TransactionGroup(document, Title))
            {
                group.Start();
                var progress = new ParameterCleanupHelper.ProgressDialog(Title);
                try
                {
                    try { progress.Show(new Win32WindowWrapper(application.MainWindowHandle)); } catch { }
                    report = RunSolver(document, settings, progress.UpdateProgress);
                    group.Assimilate();
                }
                catch (Exception ex)
                {
                    if (group.HasStarted() && !group.HasEnded()) group.RollBack();
                    message?.Invoke(FamilyCleaner.RemoveExcludedWords(ex.Message));
                    return false;
                }
                finally
                {
                    try { progress.Close(); progress.Dispose(); } catch { }
                }
            }
            string path = WriteOutputFile(report, new List<string>(report.Notes));
            message?.Invoke(string.Join(Resources.Strings.Lz(), report.Alerts.Concat(report.Warnings).Take(20)) + ReportPaths.BuildReportReference(path, null));
            return true;
        }
    }
}
