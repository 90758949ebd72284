using System.Collections.Generic;
using System.Linq;
using ALVARIX.Norralin.Assistente;
using Analysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Geometry;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;
using static Program.Tests.AnalysisTests.Tools;

namespace Program.Tests.AnalysisTests
{
    public class ModelInquiryTests
    {
        [Fact]
        public void The_inquiry_tools_describe_levels_pipes_an_element_and_the_selection()
        {
            var host = new Host();
            Pipe wide = host.Pipe(0, 0, 3, 2, 0, 3, 100), narrow = host.Pipe(2, 0, 3, 4, 0, 3, 50);
            host.UIDocument.Selection.SetElementIds(new List<ElementId> { narrow.Id });

            Assert.Equal(1, Reply(S.CZC())[S.aum()]);
            // The S.CZj() value of 80 lies between the two sizes, 100 and 50, so only wide is
            // listed.
            var pipes = Reply(S.CZG(), new Dictionary<string, object> { { S.CZj(), 80 } });
            Assert.Equal(1, pipes[S.aum()]);
            Assert.Equal(wide.Id.Value, ((Dictionary<string, object>)((List<object>)pipes[S.yS()])[0])[S.Bgr()]);
            Assert.Equal(wide.Id.Value, Reply(S.CZL(), new Dictionary<string, object> { { S.Bgr(), wide.Id.Value } })[S.Bgr()]);
            // Only narrow is selected, so the count is 1.
            Assert.Equal(1, Reply(S.CZN())[S.aum()]);
            // Pagination counts every match but returns only the page asked for.
            var page = Reply(S.CZG(), new Dictionary<string, object> { { S.CXu(), 1 }, { S.CZk(), 1 } });
            Assert.Equal(2, page[S.aum()]);
            Assert.Equal(1, page[S.CRC()]);
        }

        [Fact]
        public void An_element_clicked_in_the_chat_is_selected_and_a_type_is_refused()
        {
            var host = new Host();
            Pipe pipe = host.Pipe(0, 0, 3, 2, 0, 3);
            Host.BehindLicence(() => { AssistantSession.Start(ModoIA.Gratis); return 0; });
            try
            {
                Assert.StartsWith(S.Cyw(), AssistantSession.RunElementQuery(pipe.Id.Value));
                Assert.Equal(new[] { pipe.Id }, host.UIDocument.Selection.GetElementIds());
                // A type's id is refused with a reply starting S.aKW(), unlike an element
                // instance, which is selected.
                Assert.StartsWith(S.aKW(), AssistantSession.RunElementQuery(host.PipeType.Id.Value));
            }
            finally
            {
                AssistantSession.Stop();
            }
        }

        [Fact]
        public void Highlighting_colours_visible_elements_after_a_yes_and_clearing_restores_them()
        {
            var host = new Host();
            Pipe pipe = host.Pipe(0, 0, 3, 2, 0, 3);
            // The id 999999 is no element, so it is reported back under S.cAj() and only the pipe
            // is counted. The colour "00aaff" gives red 0, green 170 (0xaa) and blue 255 (0xff).
            var args = new Dictionary<string, object> { { S.Cxa(), new object[] { pipe.Id.Value, 999999L } }, { S.Cyr(), "00aaff" } };

            Assert.Equal(S.CxS(), Assert.Throws<AssistantException>(() => Reply(S.Cqv(), args, TaskDialogResult.No)).Message);
            var done = Reply(S.Cqv(), args, TaskDialogResult.Yes);
            Assert.Equal(1, done[S.CRc()]);
            Assert.Equal(new List<long> { 999999L }, done[S.cAj()]);
            Color colour = host.Document.ActiveView.GetElementOverrides(pipe.Id).ProjectionLineColor;
            Assert.Equal(new byte[] { 0, 170, 255 }, new[] { colour.Red, colour.Green, colour.Blue });

            Assert.Equal(1, Reply(S.CqW())[S.CRD()]);
            // A cleared override may have no colour at all, so a null counts as not valid.
            Assert.False(host.Document.ActiveView.GetElementOverrides(pipe.Id).ProjectionLineColor?.IsValid ?? false);
            // A second clear finds nothing left to restore.
            Assert.Equal(0, Reply(S.CqW())[S.CRD()]);
        }

        [Fact]
        public void The_pressure_run_asks_first_and_stays_behind_the_licence()
        {
            var host = new Host();
            host.Pipe(0, 0, 3, 2, 0, 3);
            Assert.Equal(S.CxS(), Assert.Throws<AssistantException>(() => Reply(S.CqU(), null, TaskDialogResult.No)).Message);
            // Accepted, the solver refuses without a licence and the model is left as it was.
            Assert.StartsWith(S.cAT(), Assert.Throws<AssistantException>(() => Reply(S.CqU(), null, TaskDialogResult.Yes)).Message);
            // An unknown argument is refused without asking.
            Assert.Throws<AssistantException>(() => Reply(S.CqU(), new Dictionary<string, object> { { "x", 1 } }));
        }
    }
}
