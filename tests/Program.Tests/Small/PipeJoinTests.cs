using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Hydraulic.Base;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.Small
{
    public class PipeJoinTests
    {
        [Fact]
        public void Move_align_and_connect_turns_the_pipe_onto_the_fitting_and_joins_them()
        {
            var host = new Host();
            FamilyInstance elbow = host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 100, XYZ.BasisX);
            // The pipe sits off the connector and runs along Y, so both a move and a turn are
            // needed.
            Pipe pipe = host.Pipe(2, 1, 0, 2, 2, 0);
            host.QueuePicks(elbow, pipe);

            Assert.Equal(Result.Succeeded, host.Run<MoveAndConnectCommand>());

            Connector fixedEnd = elbow.MEPModel.ConnectorManager.Lookup(0);
            Connector moved = pipe.ConnectorManager.Lookup(0);
            Assert.True(moved.IsConnectedTo(fixedEnd));
            // The tolerance is in feet, the document's internal unit.
            Assert.True(moved.Origin.IsAlmostEqualTo(fixedEnd.Origin, 1e-6));
            // Joined connectors face opposite ways.
            Assert.True(moved.CoordinateSystem.BasisZ.IsAlmostEqualTo(fixedEnd.CoordinateSystem.BasisZ.Negate(), 1e-6));
        }

        [Fact]
        public void Align_only_moves_a_smaller_pipe_onto_the_fitting_without_asking_or_joining()
        {
            var host = new Host();
            FamilyInstance elbow = host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 100, XYZ.BasisX);
            // At 50 against the fitting's 100 the pipe is smaller; this command moves it without
            // joining.
            Pipe narrow = host.Pipe(2, 1, 0, 2, 2, 0, 50);
            host.QueuePicks(elbow, narrow);

            Assert.Equal(Result.Succeeded, host.Run<MoveOnlyCommand>());

            Connector moved = narrow.ConnectorManager.Lookup(0);
            Assert.False(moved.IsConnected);
            Assert.True(moved.Origin.IsAlmostEqualTo(elbow.MEPModel.ConnectorManager.Lookup(0).Origin, 1e-6));
        }

        [Fact]
        public void A_pinned_element_or_a_declined_size_change_leaves_the_model_as_it_was()
        {
            var host = new Host();
            FamilyInstance elbow = host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 100, XYZ.BasisX);
            Pipe pinned = host.Pipe(2, 0, 0, 3, 0, 0);
            pinned.Pinned = true;
            Pipe narrow = host.Pipe(2, 1, 0, 3, 1, 0, 50);
            XYZ start = narrow.ConnectorManager.Lookup(0).Origin;

            host.QueuePicks(elbow, pinned);
            // A pinned element cancels the command before anything moves.
            Assert.Equal(Result.Cancelled, host.Run<ConnectOnlyCommand>());

            host.QueuePicks(elbow, narrow);
            // No declines the size change, so the command cancels.
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.No);
            Assert.Equal(Result.Cancelled, host.Run<ConnectOnlyCommand>());

            Assert.False(pinned.ConnectorManager.Lookup(0).IsConnected || narrow.ConnectorManager.Lookup(0).IsConnected);
            // The declined pipe stays where it started.
            Assert.True(narrow.ConnectorManager.Lookup(0).Origin.IsAlmostEqualTo(start));
        }
    }
}
