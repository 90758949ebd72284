/*
 * Tests the tank sizing helpers and the dialogs built on them. The calculation tests rebuild each
 * expected value from the same table lookups and capacity formula that BuildTankUnit uses. The UI
 * tests register a Host.WhenShown callback before opening a modal form or dialog, because
 * ShowDialog and Prompt block until that callback presses a button. The report test follows the
 * whole flow: editor form input, a design sized from the chosen catalogue item, the diagram
 * dialog, the save chooser, and the saved file read back as a zip.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Calculator;
using Program.Tests.Common;
using Program.Tests.GeometryTests;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.CalculatorTests
{
    public class TankSizingTests
    {
        [Fact]
        public void TankUnitIsSizedFromContributorsAndTables()
        {
            // The first two arguments multiply to the figure passed to the threshold lookup: 10 ×
            // 130 = 1300, as the expected value below shows.
            TankSizing.Unidade tank = TankSizing.BuildTankUnit(10, 130, 1, 20, 1, usefulHeight: 1.5);

            double expected = TankSizing.ComputeCapacity(10, 130, 1, TankSizing.LookupFirstThreshold(1300), TankSizing.LookupTupleValue(1, 20));
            // The test compares to six decimal places so that floating-point rounding in the
            // formula does not fail it.
            Assert.Equal(expected, tank.VCalc.Value, 6);
            Assert.Equal(1.5, tank.HUtil.Value, 6);
            // A single unit gets no Premissas; the split test below shows that one is added only
            // when unitCount is above 1.
            Assert.Empty(tank.Premissas);
        }

        [Fact]
        public void SplitTankSizesEachUnitForItsShareAndNotesIt()
        {
            TankSizing.Unidade single = TankSizing.BuildTankUnit(40, 130, 1, 20, 1, usefulHeight: 1.5);
            TankSizing.Unidade split = TankSizing.BuildTankUnit(40, 130, 1, 20, 1, usefulHeight: 1.5, unitCount: 2);

            Assert.Equal(2, split.NUnidades);
            // Splitting into two units adds exactly one entry to Premissas, and NUnidades records
            // the count.
            Assert.Single(split.Premissas);
            // Each unit keeps its own fixed part, so two halves hold more than one whole tank.
            Assert.True(split.VCalc.Value * 2 > single.VCalc.Value);
        }

        [Fact]
        public void TheDesignIsDrawnAndEditAsksForTheInputAgain()
        {
            var stage = new TankSizing.Stage { Name = "Fossa" };
            stage.Units["1"] = TankSizing.BuildTankUnit(10, 130, 1, 20, 1, usefulHeight: 1.5);
            var design = new TankSizing.Design2 { Stages = { stage } };
            int drawings = 0;
            // The callback has to be registered before Prompt, because Prompt shows the dialog
            // modally and returns only after a button in it is pressed.
            Host.WhenShown<DiagramDialog>(dialog =>
            {
                // The plan and the profile are drawn when the dialog opens.
                drawings = dialog.Controls.OfType<SplitContainer>().Single().Controls.OfType<SplitterPanel>().Count(p => p.Controls.OfType<PictureBox>().Single().Image != null);
                // The click happens only after the image count is taken, so the count reflects
                // what was drawn when the dialog opened.
                dialog.EditButton.PerformClick();
            });
            // Prompt returns true when the dialog was left through Edit; the report test below
            // gets false when it is closed instead.
            Assert.True(DiagramDialog.Prompt(IntPtr.Zero, design, new TankSizing.DesignInput(), "Obra", "1.0"));
            Assert.Equal(2, drawings);
        }

        [Fact]
        public void TheReportIsSavedFromTheDiagramAsADocumentWithBothDrawings()
        {
            // The septic-tank command past its session and licence checks: the input form, the design, the diagram.
            var host = new Host();
            // The ampersand is there so the saved document can be checked for XML escaping further
            // down.
            host.Document.Title = "Obra & Casa";
            Host.WhenShown<ProjectEditorForm>(form =>
            {
                ((NumericUpDown)PastLicence.Get(form, "phaseInput")).Value = 40;
                ((NumericUpDown)PastLicence.Get(form, "flowRateInput")).Value = 65.5m;
                ((Button)form.AcceptButton).PerformClick();
            });
            TankSizing.DesignInput input;
            using (var form = new ProjectEditorForm())
            {
                // ShowDialog returns OK only because the registered callback filled the inputs and
                // pressed the accept button.
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                input = form.CurrentSettings();
            }
            // Edit opens the form again on the last input, which keeps its capacity, also through a phase change.
            input.Capacity = 7;
            Host.WhenShown<ProjectEditorForm>(form =>
            {
                ((NumericUpDown)PastLicence.Get(form, "phaseInput")).Value = 50;
                ((Button)form.AcceptButton).PerformClick();
            });
            using (var form = new ProjectEditorForm(input))
            {
                form.ShowDialog();
                Assert.Equal(7, form.CurrentSettings().Capacity);
            }
            // TankSizing.Design refuses before it reads its input; past that check it sizes each line from the
            // catalogue item the form chose.
            Standards.CatalogItem item = Standards.CatalogItems.Single(i => i.Code == input.Name);
            var stage = new TankSizing.Stage { Name = "1" };
            stage.Units[S.aHx()] = TankSizing.BuildTankUnit(input.Phase, item.Price, item.Weight, input.Hours, input.Cycles, ringHeight: input.Efficiency, pipes: input.Pipes);
            // Primary is built from phase times item price; with the phase of 40 set above, that
            // is 40 × item.Price.
            var design = new TankSizing.Design2 { Pipe = item, Demand = input.Phase, Primary = TankSizing.BuildFlowResult(input.Phase * item.Price), Stages = { stage } };

            // A GUID file name keeps parallel or repeated runs from writing to the same document.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
            DiagramDialog shown = null;
            Host.WhenShown<DiagramDialog>(dialog =>
            {
                shown = dialog;
                // Mono's file chooser: its file-name box and its Save button; then the diagram is closed.
                Ui.WhenShown(f => !(f is DiagramDialog), chooser =>
                {
                    Ui.Find<ComboBox>(chooser, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                    ((Button)chooser.AcceptButton).PerformClick();
                    // After the save, a DiagramDialog is shown again, and this handler closes it
                    // so that Prompt can return.
                    Host.WhenShown<DiagramDialog>(again => again.CloseButton.PerformClick());
                });
                dialog.SaveButton.PerformClick();
            });
            // Closing rather than editing makes Prompt return false, and the title comes from the
            // host's active document set above.
            Assert.False(DiagramDialog.Prompt(IntPtr.Zero, design, input, host.UIApplication.ActiveUIDocument.Document.Title, "1.0"));
            Assert.Equal(path, shown.SavedPath);

            // A .docx file is a zip archive, so its main XML entry and its media images can be
            // read directly.
            using (var zip = new ZipArchive(File.OpenRead(path)))
            {
                string document = new StreamReader(zip.GetEntry(S.EntryDocument()).Open()).ReadToEnd();
                // The title's "&" has to appear escaped as "&amp;" in the XML.
                Assert.Contains("Obra &amp; Casa", document);
                Assert.Contains("65.5" + S.FlowRateUnit(), document);
                // The plan and the profile are stored as two images named 0 and 1, and each must
                // decode to a non-empty bitmap.
                foreach (string drawing in new[] { "0", "1" })
                    using (Image image = Image.FromStream(zip.GetEntry(S.MediaPathPrefix() + drawing + S.PngExtension()).Open()))
                        Assert.True(image.Width > 0 && image.Height > 0);
            }
            File.Delete(path);
        }

        [Fact]
        public void RectangularDisinfectionUnitFailsAContactTimeUnderThirtyMinutes()
        {
            // The test passes a 15-minute contact time, below the thirty minutes in its name.
            TankSizing.Check contact = TankSizing.BuildDosedSlabUnit(10, 130, contactMinutes: 15).Verificacoes.Single(c => c.Label == S.aJT());
            Assert.False(contact.Passed);
            Assert.Equal(S.aaA(), contact.Detail);
        }

        [Fact]
        public void PipeDiameterRejectsAZeroHeightAndInvertsCylinderVolume()
        {
            // A zero height has to throw rather than divide by zero.
            Assert.Throws<System.ArgumentException>(() => TankSizing.PipeDiameter(3000, 0));
            // With a height of 1.5, the diameter computed for 3000 must give 3000 back from
            // CylinderVolume, to six decimals.
            Assert.Equal(3000, TankSizing.CylinderVolume(TankSizing.PipeDiameter(3000, 1.5), 1.5), 6);
        }
    }
}
