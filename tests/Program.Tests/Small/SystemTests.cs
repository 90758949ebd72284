using System.Linq;
using AlvarixHydraulic.Pressure;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Calculator;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.Small
{
    public class SystemTests
    {
        [Fact]
        public void Deleting_the_chosen_system_leaves_its_elements_without_it()
        {
            var host = new Host();
            Pipe first = host.Pipe(0, 0, 0, 1, 0, 0);
            Pipe second = host.Pipe(1, 0, 0, 2, 0, 0);
            first.ConnectorManager.Lookup(1).ConnectTo(second.ConnectorManager.Lookup(0));
            ElementId systemId = first.MEPSystem.Id;
            host.QueuePicks(first);
            // Accepts the picker with the queued pick.
            Host.WhenShown<ItemPickerForm>(form => form.AcceptButton.PerformClick());
            // Answers the confirmation prompt with Yes so the command goes on to delete.
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Yes);

            Assert.Equal(Result.Succeeded, host.Run<PipeSystemTable>());

            Assert.Null(host.Document.GetElement(systemId));
            Assert.Null(first.MEPSystem);
            // Deleting the system must not disconnect the two pipes; only the system itself goes
            // away.
            Assert.True(first.ConnectorManager.Lookup(1).IsConnectedTo(second.ConnectorManager.Lookup(0)));
        }
    }
}
