using System.Collections.Generic;
using AlvarixHydraulic.Pressure;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Hydraulic.Base;
using Program.Tests.Common;
using Xunit;

namespace Program.Tests.Small
{
    public class SlopeTests
    {
        /// <summary>
        /// End heights are in feet; × 0.3048 gives metres.
        /// </summary>
        private static double EndZ(Pipe pipe, int end) => ((LocationCurve)pipe.Location).Curve.GetEndPoint(end).Z * 0.3048;

        [Fact]
        public void Sloping_the_selected_sewer_pipe_lowers_its_low_end_to_the_chosen_slope()
        {
            var host = new Host();
            Pipe pipe = host.Pipe(0, 0, 0, 2, 0, 0);
            host.UIDocument.Selection.SetElementIds(new[] { pipe.Id });
            // The third slope option is chosen, and Yes then confirms it.
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.CommandLink3);
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Yes);

            Assert.Equal(Result.Succeeded, host.Run<PipeSlopeCommand>());

            // The start end stays put; only the low end drops.
            Assert.Equal(0, EndZ(pipe, 0), 9);
            // 2 m of pipe dropping 0.04 m is a 2% slope.
            Assert.Equal(-0.04, EndZ(pipe, 1), 6);
            // The chosen slope persists in the saved settings.
            Assert.Equal(2, Calculator.Settings.Load().ScaleFactor);
        }

        [Fact]
        public void The_vent_slope_asks_nothing_and_a_cancelled_choice_changes_nothing()
        {
            var host = new Host();
            Pipe vent = host.Pipe(0, 0, 0, 1, 0, 0);
            host.UIDocument.Selection.SetElementIds(new[] { vent.Id });
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Yes);
            Assert.Equal(Result.Succeeded, host.Run<AlternateCommand>());
            // Only a Yes was queued and no choice was asked for: 1 m dropping 0.01 m is 1%.
            Assert.Equal(-0.01, EndZ(vent, 1), 6);

            Pipe picked = host.Pipe(0, 1, 0, 1, 1, 0);
            // This command takes its pipes from a pick, not from the selection.
            host.UIDocument.Selection.QueuedMultiPicks.Enqueue(new List<Reference> { new Reference(picked) });
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Cancel);
            Assert.Equal(Result.Cancelled, host.Run<DefaultCommand>());
            // The cancelled choice leaves the end at 0.
            Assert.Equal(0, EndZ(picked, 1), 9);
        }
    }
}
