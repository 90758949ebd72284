using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Catalog;
using Geometry;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.GeometryTests
{
    public class SystemsTests
    {
        private static List<ChangeReport.ChangeEntry> RenameEsgoto(Host host, string name)
        {
            List<ChangeReport.ChangeItem> items = ChangeReport.BuildChanges(ExportPipingSystemsCommand.LoadPipingSystems(host.Document));
            // Source is null on rows with no model type behind them, hence the ?. operator.
            items.Single(i => i.Source?.Name == "Esgoto").Name = name;
            return ChangeReport.BuildEntries(items, false);
        }

        [Fact]
        public void The_system_editor_refuses_a_model_its_name_check_flags_and_lists_the_types_with_their_pipes()
        {
            var host = new Host();
            host.Pipe(0, 0, 0, 3, 0, 0);
            // A model saved under the reserved name stops the editor at its name check.
            host.Document.Title = S.BdG();
            Assert.Equal(Result.Cancelled, Ui.Execute<ExportPipingSystemsCommand>(host, out _));
            TextHelpers.ModelSystemType esgoto = ExportPipingSystemsCommand.LoadPipingSystems(host.Document).Single();
            // UseCount is 1 because of the single pipe drawn above.
            Assert.Equal(("Esgoto", 1, MEPSystemClassification.Sanitary.ToString()), (esgoto.Name, esgoto.UseCount, esgoto.Classification));
        }

        [Fact]
        public void The_editor_dialog_returns_its_renamed_reclassified_and_added_rows_the_sync_renames_the_type_and_a_preview_reports_the_project_intact()
        {
            var host = new Host();
            PipingSystemType lodo = PipingSystemType.Create(host.Document, MEPSystemClassification.Storm, "Lodo");
            List<ChangeReport.ChangeItem> items = ChangeReport.BuildChanges(ExportPipingSystemsCommand.LoadPipingSystems(host.Document));
            Ui.WhenShown(f => f.Text == S.CMv(), form =>
            {
                DataGridView grid = Ui.Find<DataGridView>(form);
                // Rows are found through the item kept in Tag rather than by position; an added
                // row has no Source.
                DataGridViewRow Row(string source) => grid.Rows.Cast<DataGridViewRow>().Single(r => ((ChangeReport.ChangeItem)r.Tag).Source?.Name == source);
                Row("Esgoto").Cells[S.CoP()].Value = "Fluido";
                Row("Lodo").Cells[S.Coq()].Value = TextHelpers.SystemClassifications[0].Label;
                Ui.Find<Button>(form, b => b.Text == S.Coy()).PerformClick();
                // The add button appends its row at the end of the grid.
                DataGridViewRow added = grid.Rows[grid.Rows.Count - 1];
                added.Cells[S.CoP()].Value = "Pluvio";
                // The colour is written as "R,G,B".
                added.Cells[S.Cos()].Value = "0,0,255";
                Ui.Find<Button>(form, b => b.Text == S.CPa()).PerformClick();
            });
            // The handler above was registered before Show, because the dialog blocks until it is
            // answered.
            PipingSystemTools.SyncRequest request = ItemSelectionDialog.Show(null, host.Document.Title, items, items.Count);
            Assert.False(request.MostrarVistaPrevia);
            // One status for each row, in grid order.
            Assert.Equal(new[] { S.Bep(), S.BeP(), S.BDj() }, request.Rows.Select(r => r.Status));

            // The report counts one added, one edited and one reclassified row. Creating and reclassifying need a
            // classification key that the host's enumeration parses; in this string table a key is its own name, so both
            // rows are logged as refused and nothing fails.
            string report = PipingSystemTools.RunSync(host.UIApplication, host.Document, request, null);
            Assert.Contains(S.COw() + "1" + S.COX() + "1" + S.COx() + "1" + S.COY() + "0" + S.COy() + "1", report);
            Assert.Contains(S.COB() + S.aSu(), report);
            Assert.DoesNotContain(S.Cog(), report);
            Assert.DoesNotContain("PROYECTO INTACTO", report);
            // The rename is applied, while Lodo keeps Storm because its reclassification was
            // refused.
            Assert.Equal(("Fluido", MEPSystemClassification.Storm), (host.SystemType.Name, lodo.SystemClassification));

            // A preview runs the same steps in a group that it rolls back (this host keeps the changes).
            var other = new Host();
            // A fresh host is used, so the first run's rename is not already in place.
            var preview = new PipingSystemTools.SyncRequest { Rows = RenameEsgoto(other, "Fluido") };
            Assert.Contains("PROYECTO INTACTO", PipingSystemTools.RunSync(other.UIApplication, other.Document, preview, null));
        }

        [Fact]
        public void The_import_reviews_the_standard_catalogue_and_changes_nothing_unless_confirmed()
        {
            var host = new Host();
            // The queued No answers the review, so nothing is applied and only the host's own
            // Esgoto type remains.
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.No);
            Result result = host.Run<PipeTypeImportCommand>();
            Assert.Equal(Result.Cancelled, result);
            Assert.Single(new FilteredElementCollector(host.Document).OfClass(typeof(PipingSystemType)));
        }

        [Fact]
        public void A_planned_system_is_created_with_its_code_colour_and_description_and_a_same_name_type_is_standardised()
        {
            var host = new Host();
            var entries = new[]
            {
                new TextHelpers.CatalogEntry { Abbreviation = "AF", Name = "Agua Fria", Classification = "DomesticColdWater", Description = "PVC", Color = "0,0,255" },
                new TextHelpers.CatalogEntry { Abbreviation = "ES", Name = "Esgoto", Classification = "Sanitary", Description = "", Color = "120,60,0" }
            };
            List<TextHelpers.ModelSystemType> existing = ExportPipingSystemsCommand.LoadPipingSystems(host.Document);
            // The plan holds one new type, Agua Fria, and one update to the existing Esgoto.
            List<TextHelpers.PlanItem> plan = TextHelpers.BuildPlan(TextHelpers.BuildReview(entries, existing), existing);
            Assert.Equal(2, plan.Count);
            List<string> done = PipeTypeImportCommand.Apply(host.Document, plan, out List<string> failures);
            Assert.Empty(failures);
            Assert.Equal(2, done.Count);
            PipingSystemType created = new FilteredElementCollector(host.Document).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().Single(t => t.Name == "Agua Fria");
            // "0,0,255" gives a blue channel of 255.
            Assert.Equal(("AF", MEPSystemClassification.DomesticColdWater, (byte)255), (created.Abbreviation, created.SystemClassification, created.LineColor.Blue));
            // The existing type with the same name takes the entry's abbreviation and colour.
            Assert.Equal(("ES", (byte)120), (host.SystemType.Abbreviation, host.SystemType.LineColor.Red));
        }
    }
}
