using AlvarixHydraulic.Pressure;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.Small
{
    public class AssignTests
    {
        [Fact]
        public void The_selected_pipe_joins_the_system_of_the_picked_element()
        {
            var host = new Host();
            PipingSystemType vent = PipingSystemType.Create(host.Document, MEPSystemClassification.Vent, "Ventilacao");
            Pipe sewer = host.Pipe(0, 0, 0, 1, 0, 0);
            // The reference pipe is in a different system type, so a change on the sewer pipe is
            // visible.
            Pipe reference = Pipe.Create(host.Document, vent.Id, host.PipeType.Id, host.Level.Id, Host.Feet(0, 2, 0), Host.Feet(1, 2, 0));
            host.UIDocument.Selection.SetElementIds(new[] { sewer.Id });
            host.QueuePicks(reference);
            // Yes confirms the change when the command asks.
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Yes);

            Assert.Equal(Result.Succeeded, host.Run<PipeSystemAssignCommand>());

            Assert.Equal(vent.Id, sewer.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId());
        }
    }
}
