using System.Linq;
using System.Windows.Forms;
using ALVARIX.Norralin.Pressao;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Catalog;
using Geometry;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.GeometryTests
{
    public class CommandTests
    {
        [Fact]
        public void The_pressure_dialog_reopens_after_a_refused_pick_and_its_solver_is_refused_without_a_licence()
        {
            var host = new Host();
            host.Pipe(0, 0, 0, 3, 0, 0);
            FamilyInstance tap = host.Fitting(BuiltInCategory.OST_PlumbingFixtures, 3, 0, 0, 25, -XYZ.BasisX);
            Form first = null;
            // The second handler is registered inside the first, and f != first keeps it from
            // answering the first dialog again.
            Ui.WhenShown(f => f is Catalog.SelectionDialog, dialog =>
            {
                first = dialog;
                // The tap is queued as the next pick before the button that starts picking is
                // clicked.
                host.QueuePicks(tap);
                Ui.WhenShown(f => f is Catalog.SelectionDialog && f != first, again =>
                {
                    // Every box reading "Não" gets "40"; the last assert expects that value in
                    // settings slot 6.
                    foreach (TextBox box in Ui.AllOf<TextBox>(again).Where(t => t.Text == "Não")) box.Text = "40";
                    Ui.Find<Button>(again, b => b.Text == S.FN()).PerformClick();
                });
                Ui.Find<Button>(dialog, b => b.Text == S.BAS()).PerformClick();
            });
            Assert.Equal(Result.Failed, host.Run<PressureAlvarixCommand>());
            // The refused run leaves no origin stored for this project.
            Assert.Null(PointSelection.Load(PressureAlvarixCommand.ProjectKey(host.Document))[CampoSelecao.Origem]);
            Assert.Equal("40", SettingsStore.Load().Values[6]);
        }

        [Fact]
        public void The_checklist_schedule_is_refused_without_a_licence_and_its_transaction_rolled_back()
        {
            var host = new Host();
            Assert.Equal(Result.Failed, host.Run<CreateScheduleCommand>());
            // The rollback means no schedule is left in the document.
            Assert.Empty(new FilteredElementCollector(host.Document).OfClass(typeof(ViewSchedule)));
        }

        [Fact]
        public void Commands_that_need_a_session_or_a_project_refuse_first()
        {
            var host = new Host();
            // Signed out first, so the commands that need a session cancel before doing any work.
            SessionManager.SignOut();
            Assert.Equal(Result.Cancelled, Ui.Execute<HydraulicFilterCommand>(host, out _));
            Assert.Equal(Result.Cancelled, Ui.Execute<AssistantLaunchCommand>(host, out _));
            // A family document is made active (third argument true), so the commands that need a
            // project cancel.
            host.UIApplication.ActiveUIDocument = new UIDocument(new Document(host.Application, "Peca.rfa", true)) { Application = host.UIApplication };
            Assert.Equal(Result.Cancelled, Ui.Execute<ExportPipingSystemsCommand>(host, out _));
            Assert.Equal(Result.Cancelled, Ui.Execute<EquivalentLengthCommand>(host, out _));
            // With the project active again, the family cleaner has no family to work on and
            // cancels.
            host.UIApplication.ActiveUIDocument = host.UIDocument;
            Assert.Equal(Result.Cancelled, Ui.Execute<ClearFamilyParametersCommand>(host, out _));
        }

    }
}
