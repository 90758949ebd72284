using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Calculator;
using FittingConnect;
using Program.Tests.Common;
using Xunit;
using Result = Autodesk.Revit.UI.Result;

namespace Program.Tests.Small
{
    public class FittingRotationTests
    {
        [Fact]
        public void Turning_a_tee_about_its_run_keeps_the_run_joined_and_turns_the_branch()
        {
            var host = new Host();
            FamilyInstance tee = host.Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 100, XYZ.BasisX, XYZ.BasisX.Negate(), XYZ.BasisY);
            Pipe east = host.Pipe(0, 0, 0, 1, 0, 0);
            Pipe west = host.Pipe(0, 0, 0, -1, 0, 0);
            east.ConnectorManager.Lookup(0).ConnectTo(tee.MEPModel.ConnectorManager.Lookup(0));
            west.ConnectorManager.Lookup(0).ConnectTo(tee.MEPModel.ConnectorManager.Lookup(1));
            // The tee is picked first, then the pipe on its run.
            host.QueuePicks(tee, east);
            Host.WhenShown<RotationForm>(form =>
            {
                // Single() fails if the form gains a second text box.
                form.Controls.OfType<TextBox>().Single().Text = "90";
                form.AcceptButton.PerformClick();
            });

            Assert.Equal(Result.Succeeded, host.Run<FittingConnectCommand>());

            Assert.True(west.ConnectorManager.Lookup(0).IsConnectedTo(tee.MEPModel.ConnectorManager.Lookup(1)));
            Assert.True(east.ConnectorManager.Lookup(0).IsConnectedTo(tee.MEPModel.ConnectorManager.Lookup(0)));
            XYZ branch = tee.MEPModel.ConnectorManager.Lookup(2).CoordinateSystem.BasisZ;
            // Turning the +Y branch 90° about the X run points it straight up or down; the sign
            // depends on the turn direction, so only its size is checked.
            Assert.Equal(1, System.Math.Abs(branch.Z), 6);
            // The entered angle persists in the saved settings.
            Assert.Equal(90, Calculator.Settings.Load().ThresholdPercent);
        }
    }
}
