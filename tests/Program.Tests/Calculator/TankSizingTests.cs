using System;
using System.Linq;
using System.Windows.Forms;
using Calculator;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.CalculatorTests
{
    public class TankSizingTests
    {
        [Fact]
        public void TankUnitIsSizedFromContributorsAndTables()
        {
            TankSizing.Unidade tank = TankSizing.BuildTankUnit(10, 130, 1, 20, 1, usefulHeight: 1.5);

            double expected = TankSizing.ComputeCapacity(10, 130, 1, TankSizing.LookupFirstThreshold(1300), TankSizing.LookupTupleValue(1, 20));
            Assert.Equal(expected, tank.VCalc.Value, 6);
            Assert.Equal(1.5, tank.HUtil.Value, 6);
            Assert.Empty(tank.Premissas);
        }

        [Fact]
        public void SplitTankSizesEachUnitForItsShareAndNotesIt()
        {
            TankSizing.Unidade single = TankSizing.BuildTankUnit(40, 130, 1, 20, 1, usefulHeight: 1.5);
            TankSizing.Unidade split = TankSizing.BuildTankUnit(40, 130, 1, 20, 1, usefulHeight: 1.5, unitCount: 2);

            Assert.Equal(2, split.NUnidades);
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
            Host.WhenShown<DiagramDialog>(dialog =>
            {
                // The plan and the profile are drawn when the dialog opens.
                drawings = dialog.Controls.OfType<SplitContainer>().Single().Controls.OfType<SplitterPanel>().Count(p => p.Controls.OfType<PictureBox>().Single().Image != null);
                dialog.EditButton.PerformClick();
            });
            Assert.True(DiagramDialog.Prompt(IntPtr.Zero, design, new TankSizing.DesignInput(), "Obra", "1.0"));
            Assert.Equal(2, drawings);
        }

        [Fact]
        public void PipeDiameterRejectsAZeroHeightAndInvertsCylinderVolume()
        {
            Assert.Throws<System.ArgumentException>(() => TankSizing.PipeDiameter(3000, 0));
            Assert.Equal(3000, TankSizing.CylinderVolume(TankSizing.PipeDiameter(3000, 1.5), 1.5), 6);
        }
    }
}
