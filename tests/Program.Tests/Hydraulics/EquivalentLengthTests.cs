using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Geometry;
using Hydraulics;
using Program.Tests.Common;
using Program.Tests.GeometryTests;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.HydraulicsTests
{
    public class EquivalentLengthTests
    {
        [Fact]
        public void The_equivalent_length_is_written_on_the_fittings_its_rules_match_and_the_others_are_reported()
        {
            var host = new Host();
            FamilyInstance tee = Piece(host, BuiltInCategory.OST_PipeFitting, "Tê soldável", "PVC marrom");
            FamilyInstance valve = Piece(host, BuiltInCategory.OST_PipeAccessory, "Registro de gaveta", "Aço galvanizado");
            FamilyInstance flange = Piece(host, BuiltInCategory.OST_PipeFitting, "Flange", "PVC");
            HeadLossSettings settings = null;
            Ui.WhenShown(f => f is HeadLossSettingsDialog, dialog =>
            {
                ((TextBox)PastLicence.Get(dialog, "referenceNameBox")).Text = "Leq";
                ((TextBox)PastLicence.Get(dialog, "primaryCodesBox")).Text = "PVC";
                ((TextBox)PastLicence.Get(dialog, "secondaryCodesBox")).Text = "";
                ((TextBox)PastLicence.Get(dialog, "tertiaryCodesBox")).Text = "aço, ferro";
                ((TextBox)PastLicence.Get(dialog, "quaternaryCodesBox")).Text = "";
                // The base column's name differs from the label column's only in case here, and the grid finds a
                // cell by name whatever its case: the base goes where the dialog reads it.
                foreach (DataGridViewRow row in ((DataGridView)PastLicence.Get(dialog, "seriesGrid")).Rows) row.Cells[S.uc()].Value = row.Cells[1].Value;
                // A new grouping row, the registers, typed into its cell; the row offers the gate valve's table.
                var groupings = (DataGridView)PastLicence.Get(dialog, "groupingsGrid");
                ((TabControl)groupings.Parent.Parent).SelectedTab = (TabPage)groupings.Parent;
                Ui.Find<Button>(dialog, b => b.Text == S.RO()).PerformClick();
                groupings.EditingControl.Text = "Registro";
                Ui.Find<Button>(dialog, b => b.Text == S.FN()).PerformClick();
                settings = ((HeadLossSettingsDialog)dialog).CurrentSettings;
            });
            // The writer's own licence check refuses here; its work then runs past that check on the dialog's settings.
            Assert.Equal(Result.Failed, Ui.Execute<EquivalentLengthCommand>(host, out _));
            var writer = PastLicence.Construct<FittingParameterWriter>(new[] { typeof(Document), typeof(HeadLossSettings) }, new object[] { host.Document, settings }, w =>
            {
                PastLicence.Set(w, "_doc", host.Document);
                PastLicence.Set(w, "_app", host.Document.Application);
                PastLicence.Set(w, "_settings", settings);
            });
            string report;
            using (var transaction = new Transaction(host.Document, "Leq"))
            {
                transaction.Start();
                report = writer.AnalyzeFittings();
                transaction.Commit();
            }

            // 25 mm: the straight tee's PVC column and the gate valve's steel column.
            Assert.Equal(0.8, tee.LookupParameter("Leq").AsDouble());
            Assert.Equal(0.2, valve.LookupParameter("Leq").AsDouble());
            Assert.False(flange.LookupParameter("Leq").HasValue);
            Assert.Contains(S.sk() + flange.Id.Value + S.Jy() + "Flange" + S.Jy() + "25 mm" + S.sL(), report);
            Assert.Equal(S.TD() + 2 + S.TK() + 0 + S.Tk() + 0 + S.Te() + 1 + S.TF() + 0, writer.Summary);
        }

        [Fact]
        public void A_name_gives_a_tee_only_as_a_whole_word_and_an_elbow_angle_only_as_a_whole_number()
        {
            Assert.Equal(S.rY(), PastLicence.Call(typeof(FittingParameterWriter), "MatchTargetByText", "te 90 soldavel"));
            Assert.Null(PastLicence.Call(typeof(FittingParameterWriter), "MatchTargetByText", "valvula de retencao"));
            // An elbow without an angle parameter takes its angle from its name, else 90 with a warning.
            FamilyInstance elbow = new Host().Fitting(BuiltInCategory.OST_PipeFitting, 0, 0, 0, 25, XYZ.BasisX, XYZ.BasisY);
            var warnings = new List<string>();
            Assert.Equal(S.Se() + S.S() + 45, PastLicence.Call(typeof(FittingParameterWriter), "BuildElbowCode", elbow, "joelho 45 soldavel", warnings));
            Assert.Equal(S.Se() + S.S() + 90, PastLicence.Call(typeof(FittingParameterWriter), "BuildElbowCode", elbow, "joelho 90", warnings));
            Assert.Empty(warnings);
            Assert.Equal(S.Se() + S.S() + 90, PastLicence.Call(typeof(FittingParameterWriter), "BuildElbowCode", elbow, "joelho 145 mm", warnings));
            Assert.Equal(new[] { S.Sf() }, warnings);
        }

        // A fitting or accessory of 25 mm with its family name and its description.
        private static FamilyInstance Piece(Host host, BuiltInCategory category, string family, string description)
        {
            FamilyInstance piece = host.Fitting(category, 0, 0, 0, 25, XYZ.BasisX, -XYZ.BasisX);
            var type = (ElementType)host.Document.GetElement(piece.GetTypeId());
            type.FamilyName = family;
            type.Name = "25 mm";
            piece.AddParameter((BuiltInParameter)(-1010105), StorageType.String).Set(description);
            return piece;
        }
    }
}
