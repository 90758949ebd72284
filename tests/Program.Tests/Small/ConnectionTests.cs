using System.Linq;
using AlvarixHydraulic.Pressure;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.Small
{
    public class ConnectionTests
    {
        /// <summary>A tee at the origin (connectors +X, -X, +Y) with a pipe joined at its -X end.</summary>
        private static (FamilyInstance tee, Pipe pipe) TeeWithOnePipe(Host host)
        {
            FamilyInstance tee = host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 100, XYZ.BasisX, XYZ.BasisX.Negate(), XYZ.BasisY);
            Pipe pipe = host.Pipe(0, 0, 0, -1, 0, 0);
            // The pipe takes the tee's -X connector, leaving +X and +Y open.
            pipe.ConnectorManager.Lookup(0).ConnectTo(tee.MEPModel.ConnectorManager.Lookup(1));
            return (tee, pipe);
        }

        [Fact]
        public void Pulling_pipes_adds_a_stub_at_each_open_end_and_selects_them()
        {
            var host = new Host();
            (FamilyInstance tee, Pipe pipe) = TeeWithOnePipe(host);
            host.QueuePicks(tee);

            Assert.Equal(Result.Succeeded, host.Run<ConnectPipesCommand>());

            var stubs = new FilteredElementCollector(host.Document).OfClass(typeof(Pipe)).Cast<Pipe>().Where(p => p.Id != pipe.Id).ToList();
            // Two open ends give exactly two stubs; the joined -X end gets none.
            Assert.Equal(2, stubs.Count);
            Assert.All(stubs, stub =>
            {
                Assert.True(stub.ConnectorManager.Lookup(0).IsConnected);
                // Lengths are in feet; × 0.3048 gives metres, so each stub is 0.3 m.
                Assert.Equal(0.3, ((LocationCurve)stub.Location).Curve.Length * 0.3048, 6);
                Assert.Equal(host.SystemType.Id, stub.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId());
            });
            // Selection order is not fixed, so both sides are sorted before they are compared.
            Assert.Equal(stubs.Select(s => s.Id).OrderBy(i => i.Value), host.UIDocument.Selection.GetElementIds().OrderBy(i => i.Value));
        }

        [Fact]
        public void Disconnecting_the_two_selected_elements_separates_them()
        {
            var host = new Host();
            (FamilyInstance tee, Pipe pipe) = TeeWithOnePipe(host);
            host.UIDocument.Selection.SetElementIds(new[] { tee.Id, pipe.Id });

            Assert.Equal(Result.Succeeded, host.Run<DisconnectPipesCommand>());

            Assert.False(pipe.ConnectorManager.Lookup(0).IsConnected);
        }

        [Fact]
        public void Nothing_is_made_or_undone_when_there_is_no_open_end_or_no_link()
        {
            var host = new Host();
            // A one-connector fitting that is joined below has no open end left.
            FamilyInstance cap = host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 100, XYZ.BasisX);
            Pipe pipe = host.Pipe(0, 0, 0, 1, 0, 0);
            pipe.ConnectorManager.Lookup(0).ConnectTo(cap.MEPModel.ConnectorManager.Lookup(0));
            Pipe apart = host.Pipe(5, 5, 0, 6, 5, 0);

            host.QueuePicks(cap);
            Assert.Equal(Result.Cancelled, host.Run<ConnectPipesCommand>());
            // The pipe picked second is not joined to the cap, so there is no link to undo.
            host.QueuePicks(cap, apart);
            Assert.Equal(Result.Cancelled, host.Run<DisconnectPipesCommand>());

            // Still two pipes: the cancelled connect made no stubs.
            Assert.Equal(2, new FilteredElementCollector(host.Document).OfClass(typeof(Pipe)).GetElementCount());
            Assert.True(pipe.ConnectorManager.Lookup(0).IsConnected);
        }
    }
}
