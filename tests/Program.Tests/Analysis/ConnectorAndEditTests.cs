using System;
using System.Collections.Generic;
using System.Linq;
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
    public class ConnectorAndEditTests
    {
        private static Dictionary<string, object> Item(object list, int index) => (Dictionary<string, object>)((IList<object>)list)[index];

        [Fact]
        public void Open_ends_are_reported_joined_after_a_yes_and_duplicates_are_grouped()
        {
            var host = new Host();
            // Coordinates are in metres (the slope test divides by 0.3048 to get feet). Pipe a
            // ends at x = 2 and b starts at x = 2.01, so the gap is 10 mm.
            Pipe a = host.Pipe(0, 0, 3, 2, 0, 3), b = host.Pipe(2.01, 0, 3, 4, 0, 3);
            var open = Reply(S.CXQ());
            // Two unconnected pipes have 4 open ends in all.
            Assert.Equal(4, open[S.aum()]);
            // The 10 mm gap between a and b is within the report's 50 mm tolerance.
            Dictionary<string, object> partner = ((List<object>)open[S.CGR()]).Cast<Dictionary<string, object>>().First(i => (long)i[S.Bgr()] == a.Id.Value && i.ContainsKey(S.Cxw()))[S.Cxw()] as Dictionary<string, object>;
            Assert.Equal(b.Id.Value, partner[S.Bgr()]);
            Assert.Equal(10.0, (double)partner[S.CxX()], 1);

            // Connecting asks for a tolerance the 10 mm gap exceeds, so nothing is joined.
            var pair = new Dictionary<string, object> { { S.CXx(), new object[] { new object[] { a.Id.Value, b.Id.Value } } } };
            Assert.Throws<AssistantException>(() => Reply(S.CXW(), pair, TaskDialogResult.Yes));
            Pipe c = host.Pipe(4, 0, 3, 6, 0, 3);
            // Pipe c starts exactly where b ends (x = 4). With S.wA() set and no pair list, only b
            // and c are joined, because a and b stay 10 mm apart, so the count is 1.
            var joined = Reply(S.CXW(), new Dictionary<string, object> { { S.wA(), true } }, TaskDialogResult.Yes);
            Assert.Equal(1, joined[S.CYi()]);
            Assert.True(b.ConnectorManager.Lookup(1).IsConnectedTo(c.ConnectorManager.Lookup(0)));

            // A second pipe on exactly c's line forms a single duplicate group.
            host.Pipe(4, 0, 3, 6, 0, 3);
            Assert.Equal(1, Reply(S.Cxj())[S.CyP()]);
        }

        [Fact]
        public void Systems_and_parameter_values_are_written_only_after_a_yes()
        {
            var host = new Host();
            Pipe pipe = host.Pipe(0, 0, 3, 2, 0, 3);
            PipingSystemType cold = PipingSystemType.Create(host.Document, MEPSystemClassification.DomesticColdWater, "Agua Fria");
            var ids = new object[] { pipe.Id.Value };

            // The system type is named "Agua Fria", but the argument "agua fria" differs in case
            // and still finds it.
            Reply(S.CxC(), new Dictionary<string, object> { { S.Cxa(), ids }, { S.Cxd(), "agua fria" } }, TaskDialogResult.Yes);
            Assert.Equal(cold.Id, pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId());

            pipe.AddParameter("Observação", StorageType.String);
            var args = new Dictionary<string, object> { { S.Cxa(), ids }, { S.BgS(), "Observação" }, { S.CxJ(), 2.5 } };
            // Answering No throws and leaves the value untouched.
            Assert.Throws<AssistantException>(() => Reply(S.CxH(), args, TaskDialogResult.No));
            Assert.Null(pipe.LookupParameter("Observação").AsString());
            Assert.Equal(1, Reply(S.CxH(), args, TaskDialogResult.Yes)[S.CYO()]);
            // The number 2.5 given for a text parameter is stored as the text "2.5".
            Assert.Equal("2.5", pipe.LookupParameter("Observação").AsString());
        }

        [Fact]
        public void A_slope_moves_only_the_low_end_and_is_refused_above_the_limit()
        {
            var host = new Host();
            Pipe pipe = host.Pipe(0, 0, 3, 2, 0, 3);
            var ids = new object[] { pipe.Id.Value };
            // A negative slope is refused before any question is asked, so no dialog answer is
            // supplied.
            Assert.Throws<AssistantException>(() => Reply(S.Cxe(), new Dictionary<string, object> { { S.Cxa(), ids }, { S.CxG(), -1 } }));
            Reply(S.Cxe(), new Dictionary<string, object> { { S.Cxa(), ids }, { S.CxG(), 1 } }, TaskDialogResult.Yes);
            Line line = (Line)((LocationCurve)pipe.Location).Curve;
            // A 1 % slope on the 2 m pipe drops the low end by 0.02 m, from 3 m to 2.98 m, while
            // the start stays at 3 m. Both values are divided by 0.3048 to give feet.
            Assert.Equal(3 / 0.3048, line.GetEndPoint(0).Z, 6);
            Assert.Equal((3 - 0.02) / 0.3048, line.GetEndPoint(1).Z, 6);
        }
    }
}
