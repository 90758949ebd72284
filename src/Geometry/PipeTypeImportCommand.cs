using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Catalog;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// External command behind the 'Importar sistemas' button.
    ///
    /// Reviews the project's piping system types against the standard catalogue, plans which
    /// catalogue systems to create and which existing types to standardise, asks for confirmation
    /// and applies the plan in one transaction. The review, the plan and what was done go to a
    /// log file in the reports folder.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal class PipeTypeImportCommand : ExternalCommandBase
    {
        internal const string Title = "ALVARIX - Importar sistemas";

        protected override string GetCommandName() => Title;

        protected override Result ExecuteCore(UIDocument uiDocument, Document document)
        {
            // Review and plan run on the model as read now; nothing changes before the answer.
            List<TextHelpers.ModelSystemType> existing = ExportPipingSystemsCommand.LoadPipingSystems(document);
            List<TextHelpers.ReviewRow> review = TextHelpers.BuildReview(TextHelpers.StandardCatalog, existing);
            List<TextHelpers.PlanItem> plan = TextHelpers.BuildPlan(review, existing);
            // Items with a Block are logged with "x" and never applied.
            List<TextHelpers.PlanItem> runnable = plan.Where(item => item.Block == null).ToList();

            // The first three log lines are the header, which log.Skip(3) leaves out of the
            // message when nothing can run.
            var log = new List<string> { Title + " - " + document.Title, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), string.Empty };
            foreach (TextHelpers.ReviewRow row in review)
            {
                // Note must not be null. An empty note adds nothing.
                log.Add(row.Entry.Abbreviation + " " + row.Entry.Name + ": " + row.Status + " - " + TextHelpers.DescribeAction(row.Action, row.Target, row.Entry)
                    + (row.Note.Length > 0 ? " (" + row.Note + ")" : string.Empty));
                log.AddRange(row.Conflicts.Select(conflict => "    ! " + conflict));
            }
            log.Add(string.Empty);
            foreach (TextHelpers.PlanItem item in plan)
            {
                log.Add((item.Block == null ? "+ " : "x ") + item.Entry.Name + " [" + item.CurrentCode + " > " + item.TargetCode + "]" + (item.Block != null ? ": " + item.Block : string.Empty));
                log.AddRange(item.Warnings.Select(warning => "    ! " + warning));
            }

            if (runnable.Count == 0)
            {
                MessageDialog.ShowMessage(Title, string.Join(Resources.Strings.Lz(), log.Skip(3)));
                return Result.Cancelled;
            }
            var confirm = new MessageDialog(Title)
            {
                MainInstruction = runnable.Count.ToString() + " / " + TextHelpers.StandardCatalog.Count.ToString(),
                MainContent = string.Join(Resources.Strings.Lz(), runnable.Take(25).Select(item => TextHelpers.DescribeAction(item.Action, item.Target, item.Entry) + ": " + item.Entry.Abbreviation + " " + item.Entry.Name)),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                // No is the default, so Enter does not change the model.
                DefaultButton = TaskDialogResult.No
            };
            if (confirm.Show() != TaskDialogResult.Yes)
                return Result.Cancelled;

            List<string> done = Apply(document, runnable, out List<string> failures);
            log.Add(string.Empty);
            log.AddRange(done);
            log.AddRange(failures.Select(failure => "x " + failure));
            // The log is named after the moment it is saved. A save warning is passed on to the
            // final message.
            string path = ReportPaths.SaveReportFile(TextHelpers.ComposeKey(DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture), false) + ".txt",
                string.Join(Environment.NewLine, log), out string warning);
            MessageDialog.ShowMessage(Title, done.Count.ToString() + " / " + runnable.Count.ToString() + Resources.Strings.Lz()
                + string.Join(Resources.Strings.Lz(), failures) + ReportPaths.BuildReportReference(path, warning));
            // Every runnable item ends either done or failed, so Failed is returned only when all
            // of them failed.
            return failures.Count == 0 || done.Count > 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// Creates or standardises each planned system in one transaction; warnings are dropped.
        /// A system that fails is listed and the others go on. Returns what was done.
        /// </summary>
        internal static List<string> Apply(Document document, IEnumerable<TextHelpers.PlanItem> items, out List<string> failures)
        {
            // The transaction is committed even when some items fail. An exception part-way
            // through an item keeps what that item had already changed, such as a rename.
            var done = new List<string>();
            failures = new List<string>();
            using (var transaction = new Transaction(document, Title))
            {
                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                // The preprocessor is installed before Start, so warnings raised inside the
                // transaction do not interrupt it.
                options.SetFailuresPreprocessor(new ParameterCleanupHelper.FailureWarningSuppressor());
                transaction.SetFailureHandlingOptions(options);
                transaction.Start();
                foreach (TextHelpers.PlanItem item in items)
                {
                    TextHelpers.CatalogEntry entry = item.Entry;
                    var warnings = new List<string>();
                    try
                    {
                        PipingSystemType type;
                        if (item.Row.IsCreate)
                        {
                            // An unknown classification fails the item before anything is created.
                            if (!Enum.TryParse(entry.Classification, out MEPSystemClassification classification))
                            {
                                failures.Add(entry.Name + ": " + TextHelpers.GetClassificationLabel(entry.Classification));
                                continue;
                            }
                            // The trimmed name is also what the rename test below compares
                            // against, so a padded catalogue name does not cause a rename every
                            // run.
                            type = PipingSystemType.Create(document, classification, entry.Name.Trim());
                        }
                        else
                        {
                            // The cast gives null both for a missing element and for an element of
                            // another type.
                            type = document.GetElement(new ElementId(item.Target.Id)) as PipingSystemType;
                            if (type == null)
                            {
                                failures.Add(entry.Name + ": " + item.Target.Name);
                                continue;
                            }
                            if (type.Name != entry.Name.Trim())
                                type.Name = entry.Name.Trim();
                        }
                        PipingSystemTools.AplicarDatosTipo(type, new ChangeReport.ChangeItem
                        {
                            Name = entry.Name,
                            Code = entry.Abbreviation,
                            Description = entry.Description,
                            Color = entry.Color,
                            Classification = entry.Classification
                        }, warnings, true);
                        // Warnings from applying the data are appended to the done line instead of
                        // failing the item.
                        done.Add(TextHelpers.DescribeAction(item.Action, item.Target, entry) + ": " + entry.Abbreviation + " " + type.Name + (warnings.Count > 0 ? " (" + string.Join("; ", warnings) + ")" : string.Empty));
                    }
                    catch (Exception ex)
                    {
                        failures.Add(entry.Name + ": " + ex.Message);
                    }
                }
                transaction.Commit();
            }
            return done;
        }
    }
}
