using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.GeometryTests
{
    public class FamilyTests
    {
        /// <summary>A family with: Livre (unused), Ligado (associated to an element parameter), Base (named only by Altura's formula) and Altura (unused).</summary>
        private static Host FamilyHost()
        {
            var host = new Host();
            // The third argument makes a family document; its name gives the "Valvula_ALV" seen in
            // the report.
            var family = new Document(host.Application, "Valvula_ALV.rfa", true);
            var ui = new UIDocument(family) { Application = host.UIApplication };
            host.UIApplication.ActiveUIDocument = ui;
            FamilyManager manager = family.FamilyManager;
            manager.AddParameter("Livre", GroupTypeId.Data, SpecTypeId.Length, false);
            FamilyParameter ligado = manager.AddParameter("Ligado", GroupTypeId.Data, SpecTypeId.Length, true);
            // This association keeps Ligado through every clean.
            manager.AssociateElementParameterToFamilyParameter(new Element(family).AddParameter("Diametro", StorageType.Double), ligado);
            manager.AddParameter("Base", GroupTypeId.Data, SpecTypeId.Length, false);
            // Base is used only in Altura's formula, so it becomes unused only once Altura is
            // gone.
            manager.SetFormula(manager.AddParameter("Altura", GroupTypeId.Data, SpecTypeId.Length, false), "Base * 2");
            return host;
        }

        [Fact]
        public void Cleaning_a_family_removes_the_unused_parameters_and_shows_the_report()
        {
            Host host = FamilyHost();
            Document family = host.UIApplication.ActiveUIDocument.Document;
            string report = null;
            // The options window is matched by its title plus a check box, because the progress
            // and report windows share that title.
            Ui.WhenShown(f => f.Text == S.BLJ() && Ui.Find<CheckBox>(f) != null, options =>
            {
                Ui.Find<TextBox>(options).Text = "ALV_";
                // The report window comes next; the progress window of the same title has no text box.
                Ui.WhenShown(f => f.Text == S.BLJ() && Ui.Find<TextBox>(f, t => t.Multiline) != null, window =>
                {
                    report = Ui.Find<TextBox>(window).Text;
                    window.Close();
                });
                // The report handler is registered before the click that leads to the report.
                Ui.Find<Button>(options, b => b.Text == S.CQC()).PerformClick();
            });
            Assert.Equal(Result.Succeeded, Ui.Execute<ClearFamilyParametersCommand>(host, out _));
            // Base goes too, so the default run makes more than one pass.
            Assert.Equal(new[] { "Ligado" }, family.FamilyManager.Parameters.Select(p => p.Definition.Name));
            // The report name is the entered prefix followed by the document name.
            Assert.Contains("ALV_Valvula_ALV", report);
            Assert.Contains("- Altura", report);
            // The prefix typed in the dialog is saved as the default.
            Assert.Equal("ALV_", SettingsDialogHelper.LoadDefaultValue());
        }

        [Fact]
        public void The_cleaner_keeps_named_parameters_stops_after_the_passes_asked_and_a_cancel_removes_nothing()
        {
            Document family = FamilyHost().UIApplication.ActiveUIDocument.Document;
            // A cancel callback that returns true stops the run before anything is removed, so all
            // four parameters remain.
            FamilyCleaner.CleanupReport cancelled = FamilyCleaner.CleanFamily(family, null, null, 0, () => true);
            Assert.True(cancelled.Cancelled);
            Assert.Equal(4, family.FamilyManager.Parameters.Size);

            // One pass removes Livre and Altura; Base is freed only in the next pass.
            FamilyCleaner.CleanupReport report = FamilyCleaner.CleanFamily(family, null, new[] { "livre" }, 1, null);
            Assert.Equal(new[] { "Altura" }, report.Removed);
            Assert.Equal(new[] { "Livre", "Ligado", "Base" }, family.FamilyManager.Parameters.Select(p => p.Definition.Name));
        }

        [Fact]
        public void Names_lose_the_excluded_words_and_extra_separators_and_a_prefix_is_added_once()
        {
            // Outer spaces and underscores are trimmed, and runs of separators are collapsed to
            // one.
            Assert.Equal("Valvula_Gaveta 50", FamilyCleaner.SimplifyName("  Valvula__" + S.auo() + "Gaveta   50_ ", null));
            Assert.Equal("Tee", FamilyCleaner.SimplifyName("Tee-PVC", new[] { "-pvc" }));
            Assert.Equal("ALV_Tee", SettingsDialogHelper.EnsurePrefix("ALV_", "Tee"));
            // The prefix is compared ignoring case, so "alv_" is not prefixed a second time.
            Assert.Equal("alv_Tee", SettingsDialogHelper.EnsurePrefix("ALV_", "alv_Tee"));
        }

        [Fact]
        public void The_family_editor_needs_an_account_and_opens_the_generator_behind_that_check()
        {
            var host = new Host();
            Assert.Equal(S.CmD() + FamilyEditorCommand.Title + S.Cmd(), FamilyEditorCommand.ValidateEnvironment());
            Assert.Equal(Result.Cancelled, Ui.Execute<FamilyEditorCommand>(host, out string message));
            Assert.StartsWith(S.CmD(), message);

            // The generator form is closed as soon as it is shown, so the editor returns Cancelled
            // and no text.
            Ui.WhenShown(f => f is global::Charting.MainForm, form => form.Close());
            Result result = FamilyEditorCommand.ShowEditorWithOptions(host.UIApplication, null, "Editor", null, null, "Valvula", new Layer { Name = "Valvula" }, out string text);
            Assert.Equal(Result.Cancelled, result);
            Assert.Null(text);
        }
    }
}
