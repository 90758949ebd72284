using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Geometry;
using Hydraulics;
using Program.Tests.Common;
using Program.Tests.GeometryTests;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.HydraulicsTests
{
    /// <summary>
    /// The schedules that the materials, PV-coordinates and checklist commands leave, each followed from its command
    /// (refused at the licence check, as it must be here) through the work behind the check.
    /// </summary>
    public class ScheduleJobTests
    {
        /// <summary>
        /// A throw inside the work leaves the transaction uncommitted, and disposing it rolls the
        /// changes back.
        /// </summary>
        private static void InTransaction(Document document, Action work)
        {
            using (var transaction = new Transaction(document, "Tabela"))
            {
                transaction.Start();
                work();
                transaction.Commit();
            }
        }

        private static ViewSchedule Schedule(Document document, string name) =>
            new FilteredElementCollector(document).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Single(s => s.Name == name);

        /// <summary>
        /// Headings follow the schedule's field order, not the order the fields were added.
        /// </summary>
        private static IEnumerable<string> Headings(ViewSchedule schedule) =>
            schedule.Definition.GetFieldOrder().Select(id => schedule.Definition.GetField(id).ColumnHeading);

        private static List<string> Column(ViewSchedule schedule, string heading)
        {
            // The column is found by its heading, so reordering fields does not shift the lookups.
            int column = Headings(schedule).ToList().IndexOf(heading);
            TableSectionData body = schedule.GetTableData().GetSectionData(SectionType.Body);
            // Only the body section is read, so heading rows are not included.
            return Enumerable.Range(0, body.NumberOfRows).Select(row => body.GetCellText(row, column)).ToList();
        }

        [Fact]
        public void Materials_without_brand_marks_numbers_and_schedules_the_categories_typed_in_its_options()
        {
            var host = new Host();
            Pipe pipe = host.Pipe(0, 0, 3, 4, 0, 3, 50);
            // Two 50 mm elbows whose types carry the description "Joelho".
            foreach (double x in new[] { 4.0, 8.0 })
                host.Fitting(BuiltInCategory.OST_PipeFitting, x, 0, 3, 50, XYZ.BasisX, XYZ.BasisY).Symbol.AddParameter(S.wm(), StorageType.String).Set("Joelho");
            // The project already holds the scheduler's parameters: the shared-parameter file it would write to
            // create them is made of hidden text.
            CategorySet pipes = host.Application.Create.NewCategorySet();
            pipes.Insert(pipe.Category);
            // Only this one parameter is a number. The others hold text.
            foreach (string name in new[] { S.wM(), S.wF(), S.wP(), S.wp(), S.wq(), S.wR(), S.wr(), S.wZ() })
                host.Document.ParameterBindings.Insert(new InternalDefinition(name, name == S.wp() ? StorageType.Double : StorageType.String),
                    host.Application.Create.NewInstanceBinding(pipes));

            CategoryPickerForm picker = null;
            Ui.WhenShown(f => f is CategoryPickerForm, form =>
            {
                picker = (CategoryPickerForm)form;
                ((TextBox)PastLicence.Get(form, "extraCategoriesTextBox")).Text = "PipeCurves; PipeFitting";
                ((TextBox)PastLicence.Get(form, "suffixTextBox")).Text = "Materiais";
                ((Button)form.AcceptButton).PerformClick();
            });
            // The command stops at the licence check, and the refusal message starts with the
            // licence text.
            Assert.Equal(Result.Failed, Ui.Execute<MaterialsWithoutBrandCommand>(host, out string refusal));
            Assert.StartsWith(S.afI(), refusal);

            // The scheduler as the command sets it up from the options, run past BuildReport's licence check.
            ExportSettings options = picker.GetSettings();
            // The option names differ from the scheduler's properties. This mapping is the one the
            // command uses.
            var scheduler = new ParameterScheduler(host.Document)
            {
                CategoryKeys = options.SelectedCategories, OverwriteExisting = options.IncludeSystemFamilies, UseActiveViewOnly = options.UseAlternateMode,
                NumberPadWidth = options.LevelLimit, CreateSchedule = options.UseCustomSuffix, ScheduleName = options.CustomSuffix,
                IncludeExtraColumn = options.IncludeLinked, ParameterNameInput = options.FolderName
            };
            InTransaction(host.Document, () => PastLicence.Call(scheduler, "BuildReportCore"));

            // Three elements are updated: the pipe and two elbows. The elbows share one group and
            // the pipe forms another.
            Assert.Equal((3, 3, 2), (scheduler.TotalUpdatedCount, scheduler.TotalProcessedCount, scheduler.GroupCount));
            ViewSchedule schedule = Schedule(host.Document, "Materiais");
            Assert.Equal(schedule.Id, scheduler.OutputScheduleId);
            Assert.Equal(new[] { S.xw(), S.ql(), S.xX(), S.wM(), S.xx(), S.wF(), S.xz(), S.Nr() }, Headings(schedule));
            // The pipe's value is built from its size, while the elbows keep their description.
            Assert.Equal(new[] { S.xk() + S.es() + "50" + S.IG(), "Joelho", "Joelho" }, Column(schedule, S.wM()));
            // Elements in the same group share a number.
            Assert.Equal(new[] { "1", "2", "2" }, Column(schedule, S.wF()));
            Assert.Equal(new[] { "50" + S.IG(), "50" + S.IG(), "50" + S.IG() }, Column(schedule, S.xx()));
        }

        [Fact]
        public void The_pv_coordinates_table_records_the_boxes_of_the_prefix_typed_in_its_options_and_schedules_their_columns()
        {
            var host = new Host();
            // Two boxes carry the PV prefix and one the CX prefix. Only the prefix typed in the
            // options is recorded.
            var boxes = new[] { ("PV-02", 10.0), ("PV-01", 30.0), ("CX-01", 50.0) }.Select(box =>
            {
                FamilyInstance instance = host.Fitting(BuiltInCategory.OST_GenericModel, box.Item2, 20, 0, 600);
                instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set(box.Item1);
                return instance;
            }).ToList();

            PrefixSettingsForm options = null;
            Ui.WhenShown(f => f is PrefixSettingsForm, form =>
            {
                options = (PrefixSettingsForm)form;
                var grid = (DataGridView)PastLicence.Get(form, "grid");
                // Removal acts on the current row, so row 1 is selected before each click until
                // only row 0 is left.
                while (grid.Rows.Count > 1)
                {
                    grid.CurrentCell = grid.Rows[1].Cells[0];
                    Ui.Find<Button>(form, b => b.Text == S.Ro()).PerformClick();
                }
                grid.CurrentCell = grid.Rows[0].Cells[0];
                grid.BeginEdit(true);
                // Lowercase "pv" still finds the "PV-" boxes.
                grid.EditingControl.Text = "pv";
                ((Button)form.AcceptButton).PerformClick();
            });
            Assert.Equal(Result.Failed, Ui.Execute<PvCoordinatesTableCommand>(host, out _));

            // The exporter as the command sets it up from the options, past its constructor's licence check; the
            // category prefixes are matched as plain text, since the pattern around them is hidden text.
            PvCoordinateExporter exporter = PastLicence.Construct<PvCoordinateExporter>(new[] { typeof(Document) }, new object[] { host.Document }, e =>
            {
                PastLicence.Set(e, "_doc", host.Document);
                PastLicence.Set(e, "_app", host.Document.Application);
            });
            exporter.TargetParamName = options.GetPrefix();
            exporter.UseActiveViewOnly = options.IsTypeMode();
            exporter.ColumnMappings = options.GetEntries();
            // The prefix is matched as plain text, not as a pattern.
            exporter.UseRegexMatching = false;
            InTransaction(host.Document, () => exporter.BuildReport());

            // Only the two PV boxes are recorded.
            Assert.Equal(2, exporter.RecordCount);
            // The CX box gets no value.
            Assert.Equal(new[] { "PV-02", "PV-01", null }, boxes.Select(b => b.LookupParameter(S.Mw()).AsString()));
            // The boxes' x positions are written.
            Assert.Equal(new[] { 10.0, 30.0 }, boxes.Take(2).Select(b => b.LookupParameter(S.WN()).AsDouble()));
            Assert.Equal(20.0, boxes[0].LookupParameter(S.Wl()).AsDouble());
            Assert.Equal(new[] { S.Wk(), S.Mw(), S.Wj(), S.WR(), S.WO(), S.Wp(), S.Wl(), S.WN() }, Headings(Schedule(host.Document, S.VT())));
        }

        [Fact]
        public void The_checklist_keeps_its_rows_and_adds_the_missing_ones_on_a_second_run()
        {
            var host = new Host();
            // The builder as the command creates it, past its constructor's licence check.
            ChecklistBuilder Builder() => PastLicence.Construct<ChecklistBuilder>(new[] { typeof(Document), typeof(IEnumerable<(string, string)>) },
                new object[] { host.Document, null }, builder =>
                {
                    string Normalize(string text) => (string)PastLicence.Call(typeof(ChecklistBuilder), "Normalize", text);
                    // The items are normalized as the constructor normalizes them. The groups
                    // below keep first-appearance order.
                    List<(string, string)> items = DefaultItems.Pairs.Select(p => (Normalize(p.Grupo), Normalize(p.Item))).ToList();
                    PastLicence.Set(builder, "_document", host.Document);
                    PastLicence.Set(builder, "_application", host.Document.Application);
                    PastLicence.Set(builder, "_items", items);
                    PastLicence.Set(builder, "_groups", items.Select(i => i.Item1).Distinct().ToList());
                });
            InTransaction(host.Document, () => Builder().Build());
            ViewSchedule checklist = Schedule(host.Document, S.QF());
            List<Element> rows = new FilteredElementCollector(host.Document, checklist.Id).ToElements().ToList();
            // The user ticks one item and deletes another row.
            rows[3].LookupParameter(S.qm()).Set(1);
            // The deleted row must come back on the next run, and the ticked row must keep its
            // tick.
            host.Document.Delete(rows[5].Id);

            ChecklistBuilder.ChecklistResult second = null;
            InTransaction(host.Document, () => second = Builder().Build());

            Assert.True(checklist.Definition.IsKeySchedule);
            // One row created, none updated, 18 in all.
            Assert.Equal((1, 0, 18), (second.CreatedCount, second.UpdatedCount, second.RowCount));
            List<Element> after = new FilteredElementCollector(host.Document, checklist.Id).ToElements().ToList();
            // The re-added row is the only element missing from the first run's list.
            Element added = after.Single(row => !rows.Contains(row));
            // The 17 surviving rows are kept as they are, not recreated.
            Assert.Equal(17, after.Intersect(rows).Count());
            // The re-added row carries the deleted item's text under the name "19".
            Assert.Equal((DefaultItems.Pairs.ElementAt(5).Item, "19"), (added.LookupParameter(S.qM()).AsString(), added.get_Parameter(BuiltInParameter.REF_TABLE_ELEM_NAME).AsString()));
            Assert.Equal(DefaultItems.Pairs.Select(p => p.Item).OrderBy(t => t), Column(checklist, S.qM()).OrderBy(t => t));
            // Only the row ticked between runs is ticked afterwards.
            Assert.Equal(new[] { rows[3] }, after.Where(row => row.LookupParameter(S.qm()).AsInteger() == 1));
        }
    }
}
