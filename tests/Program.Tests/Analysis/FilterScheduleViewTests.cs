using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Analysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;
using static Program.Tests.AnalysisTests.Tools;

namespace Program.Tests.AnalysisTests
{
    public class FilterScheduleViewTests
    {
        /// <summary>
        /// The category table names its host categories through the hidden string table, whose
        /// stand-in gives no category name; the first row gets the pipe category it stands for.
        /// </summary>
        private static string PipeCategory()
        {
            // CategoryDefinitions is a private static field found by name. Assigning through the
            // array index changes the stored tuple itself, because an array element is a variable,
            // and the change stays in the static field for any later test in the process.
            var definitions = (ValueTuple<string, BuiltInCategory, string, string[]>[])typeof(CommandDispatch).GetField("CategoryDefinitions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            definitions[0].Item2 = BuiltInCategory.OST_PipeCurves;
            TextUtils.CategoryTable[0].Item2 = BuiltInCategory.OST_PipeCurves.ToString();
            return definitions[0].Item1;
        }

        [Fact]
        public void Filters_are_listed_with_their_overrides_and_removed_from_the_view_after_a_yes()
        {
            var host = new Host();
            View view = host.Document.ActiveView;
            // The filter is named "Esgoto 100", while the removal below gives "esgoto 100"; the
            // different case must still match.
            var filter = ParameterFilterElement.Create(host.Document, "Esgoto 100", new List<ElementId> { new ElementId(BuiltInCategory.OST_PipeCurves) });
            view.AddFilter(filter.Id);
            var overrides = new OverrideGraphicSettings();
            overrides.SetProjectionLineColor(new Color(10, 20, 30));
            view.SetFilterOverrides(filter.Id, overrides);

            var listed = Reply(S.CzB());
            Assert.Equal(1, listed[S.aum()]);
            Assert.NotNull(((Dictionary<string, object>)((object[])listed[S.cCH()])[0])[S.crV()]);

            var remove = new Dictionary<string, object> { { S.cbh(), "esgoto 100" }, { S.cbi(), S.cbj() } };
            // Answering No throws and keeps the filter on the view.
            Assert.Throws<AssistantException>(() => Reply(S.Czb(), remove, TaskDialogResult.No));
            Reply(S.Czb(), remove, TaskDialogResult.Yes);
            Assert.Empty(view.GetFilters());
            // A filter no longer on the view cannot be removed again, and a new filter needs its categories.
            Assert.Throws<AssistantException>(() => Reply(S.Czb(), remove));
            Assert.Throws<AssistantException>(() => Reply(S.CZY(), new Dictionary<string, object> { { S.BgS(), "F" } }));
        }

        [Fact]
        public void A_schedule_gets_its_fields_filter_and_sorting_after_the_fields_are_listed()
        {
            var host = new Host();
            string category = PipeCategory();
            var trecho = new InternalDefinition("Trecho", StorageType.String);
            foreach (double x in new[] { 0.0, 3.0 })
                host.Pipe(x, 0, 3, x + 2, 0, 3).AddParameter(trecho, StorageType.String).Set("T" + x);
            var fields = (object[])Reply(S.Cza(), new Dictionary<string, object> { { S.cdG(), category } })[S.BMc()];
            Assert.Contains(fields.Cast<Dictionary<string, object>>(), f => (string)f[S.akK()] == "Trecho");

            var args = new Dictionary<string, object>
            {
                { S.cdG(), category }, { S.BgS(), "Tubos" }, { S.cEV(), new object[] { "trecho" } },
                { S.cEW(), new object[] { new Dictionary<string, object> { { S.cEw(), "Trecho" }, { S.cbc(), S.cbp() }, { S.CxJ(), "T3" } } } },
                { S.cEx(), new object[] { "Trecho" } }
            };
            // The copy swaps in an unknown field and leaves args as it was for the call that
            // follows.
            Assert.Throws<AssistantException>(() => Reply(S.CZy(), new Dictionary<string, object>(args) { [S.cEV()] = new object[] { "Inexistente" } }));
            var created = Reply(S.CZy(), args, TaskDialogResult.Yes);
            var schedule = (ViewSchedule)host.Document.GetElement(new ElementId((long)created[S.Bgr()]));
            Assert.Equal("Tubos", schedule.Name);
            Assert.Equal(1, schedule.Definition.GetFieldCount());
            Assert.Equal(ScheduleSortOrder.Ascending, schedule.Definition.GetSortGroupField(0).SortOrder);
            Assert.Equal(1, schedule.GetTableData().GetSectionData(SectionType.Body).NumberOfRows);
        }

        [Fact]
        public void Isometric_and_element_views_show_only_their_elements()
        {
            var host = new Host();
            // Pipes a, b and c form a chain from x = 0 to 6 at y = 0; other lies at y = 5 and is
            // connected to nothing.
            Pipe a = host.Pipe(0, 0, 3, 2, 0, 3), b = host.Pipe(2, 0, 3, 4, 0, 3), c = host.Pipe(4, 0, 3, 6, 0, 3), other = host.Pipe(0, 5, 3, 2, 5, 3);
            a.ConnectorManager.Lookup(1).ConnectTo(b.ConnectorManager.Lookup(0));
            b.ConnectorManager.Lookup(1).ConnectTo(c.ConnectorManager.Lookup(0));

            var path = Reply(S.CZz(), new Dictionary<string, object> { { S.cEN(), a.Id.Value }, { S.cEO(), c.Id.Value }, { S.cEP(), true } }, TaskDialogResult.Yes);
            // The path a–b–c holds 3 pipes of 2 m each, 6 m in all.
            Assert.Equal(3, path[S.CxN()]);
            Assert.Equal(6.0, (double)path[S.CvT()], 2);
            var visible = new FilteredElementCollector(host.Document, host.Document.ActiveView.Id).ToElementIds();
            Assert.IsType<View3D>(host.Document.ActiveView);
            Assert.Contains(b.Id, visible);
            Assert.DoesNotContain(other.Id, visible);
            // With no connection between a and other, there is no path and the call is refused.
            Assert.Throws<AssistantException>(() => Reply(S.CZz(), new Dictionary<string, object> { { S.cEN(), a.Id.Value }, { S.cEO(), other.Id.Value } }));

            var elements = Reply(S.CzA(), new Dictionary<string, object> { { S.Cxa(), new object[] { other.Id.Value } }, { S.BgS(), "Ramal" } }, TaskDialogResult.Yes);
            Assert.Equal("Ramal", elements[S.ts()]);
            // The new view shows only other, so a is no longer visible.
            Assert.DoesNotContain(a.Id, new FilteredElementCollector(host.Document, host.Document.ActiveView.Id).ToElementIds());
        }
    }
}
