using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Analysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Calculator;
using Charting;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;
using static Program.Tests.AnalysisTests.Tools;

namespace Program.Tests.AnalysisTests
{
    public class ReportNotesFamilyTests
    {
        /// <summary>
        /// Answers every save dialog with the path set here and every confirmation with yes, so the
        /// family save runs with no user.
        /// </summary>
        private sealed class SaveTo : Geometry.IFileDialogService
        {
            public string Path;
            public string ShowSaveDialog(string fileName) => Path;
            public bool AskConfirmation(string caption, string message) => true;
        }

        [Fact]
        public void The_review_finds_open_ends_and_flat_sewer_pipes_without_changing_the_model()
        {
            var host = new Host();
            // The first pipe keeps z at 3 along its run, so it has no fall. The second drops 0.1
            // over a run of 2. Only the first should come back under declividade.
            Pipe flat = host.Pipe(0, 0, 3, 2, 0, 3, 100), sloped = host.Pipe(0, 3, 3, 2, 3, 2.9, 100);
            var review = Reply(S.Cqu());
            // Neither pipe is connected to anything, so two pipes leave four free ends.
            Assert.Equal(4, ((object[])review["pontas_abertas"]).Length);
            var slope = (Dictionary<string, object>)((object[])review["declividade"]).Single();
            Assert.Equal(flat.Id.Value, slope[S.Bgr()]);
            Assert.Equal(1.0, slope[S.crQ()]);
            Assert.Equal(6, ((object[])review["resumo"]).Length);
            // The same tool is refused when S.CXu() is given 0.
            Assert.Throws<AssistantException>(() => Reply(S.Cqu(), new Dictionary<string, object> { { S.CXu(), 0 } }));
        }

        [Fact]
        public void The_routines_ask_first_and_stay_behind_the_licence()
        {
            var host = new Host();
            // No dialog answer is queued, so the routine never gets its yes and is refused.
            // S.CZx() and S.CZX() are different tools; only their case tells them apart.
            Assert.Throws<AssistantException>(() => Reply(S.CZx()));
            // An existing checklist schedule is handed back instead of a new one.
            ViewSchedule existing = ViewSchedule.CreateSchedule(host.Document, new ElementId(BuiltInCategory.OST_GenericModel));
            existing.Name = S.QF();
            Assert.Equal(existing.Id.Value, Reply(S.CZX())[S.Bgr()]);
        }

        [Fact]
        public void Project_notes_are_read_from_the_project_information_and_bad_writes_are_refused()
        {
            var host = new Host();
            // No entity is stored yet, so the reply is S.q().
            Assert.Equal(S.q(), Reply(S.Czc())[S.RJ()]);
            // Reads the private GUID so the entity is written under the same schema the command
            // reads.
            var guid = (Guid)typeof(CommandDispatch).GetField("ServerGuid", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var builder = new SchemaBuilder(guid);
            builder.AddSimpleField(S.vE(), typeof(string));
            builder.AddSimpleField(S.ccU(), typeof(string));
            // Reuses a schema already registered under that GUID, since another test in the same
            // run may have built it first.
            var entity = new Entity(Schema.Lookup(guid) ?? builder.Finish());
            entity.Set(S.vE(), "Ramal B aguarda revisão");
            entity.Set(S.ccU(), "2025-01-02");
            host.Document.ProjectInformation.SetEntity(entity);

            var notes = Reply(S.Czc());
            Assert.Equal("Ramal B aguarda revisão", notes[S.RJ()]);
            Assert.Equal("2025-01-02", notes[S.ccv()]);
            // 8193 characters is one past 8192, and that write is refused.
            Assert.Throws<AssistantException>(() => Reply(S.CZw(), new Dictionary<string, object> { { S.Byg(), new string('x', 8193) } }));
        }

        [Fact]
        public void The_view_image_needs_the_switch_a_model_that_takes_images_and_a_yes()
        {
            var host = new Host();
            // ChatState is static and shared by every test, so the switch is turned off again even
            // when an assertion fails.
            try
            {
                ChatState.olq = null;
                ChatState.A = false;
                Assert.Equal(S.cDa(), Assert.Throws<AssistantException>(() => Reply(S.CZZ())).Message);
                ChatState.A = true;
                // With olq set, the refusal carries exactly that text.
                ChatState.olq = "modelo sem visão";
                Assert.Equal("modelo sem visão", Assert.Throws<AssistantException>(() => Reply(S.CZZ())).Message);
                ChatState.olq = null;
                // The switch is on and olq is clear, but the answer is No, so the routine is still
                // refused.
                Assert.Equal(S.CxS(), Assert.Throws<AssistantException>(() => Reply(S.CZZ(), null, TaskDialogResult.No)).Message);
            }
            finally
            {
                ChatState.A = false;
            }
        }

        [Fact]
        public void A_cached_family_is_loaded_after_a_yes_and_a_project_family_is_edited_and_saved()
        {
            var host = new Host();
            // The GUID keeps runs from sharing a file. The family takes its name from the file
            // name without its extension.
            string file = Path.Combine(Path.GetTempPath(), "Registro " + Guid.NewGuid().ToString("N") + ".rfa");
            File.WriteAllText(file, "familia");
            var cached = new AuxiliaryOptions { Key = "7", Text = "Registro", Prefix = file, Suffix = "1.0" };
            TaskDialog.QueuedResults.Clear();
            // One yes for the load prompt.
            TaskDialog.QueuedResults.Enqueue(TaskDialogResult.Yes);
            var loaded = (Dictionary<string, object>)Run(S.Cyt(), null, cached);
            Assert.Equal(S.cEL(), loaded[S.CRd()]);
            Assert.Contains(new FilteredElementCollector(host.Document).OfClass(typeof(Family)).ToElements(), f => f.Name == Path.GetFileNameWithoutExtension(file));

            FamilyInstance valve = host.Fitting(BuiltInCategory.OST_PipeAccessory, 0, 0, 0, 25, XYZ.BasisX);
            using (FamilySession session = FamilySession.OpenSession(host.UIApplication, null, valve.Symbol.Family.Name, out string error))
            {
                Assert.Null(error);
                Assert.Single(session.Target().Tags);
                var add = new Options2 { Prefix = S.tt(), Suffix = "Altura", Culture = S.asr(), ApiKey = "150" };
                var remove = new Options2 { Prefix = S.BRX(), Suffix = "Inexistente" };
                // The second row removes a parameter the family does not have, so its state comes
                // back with ShowGrid false.
                List<ViewState> states = ImportService.ValidateRows(session.Target(), new List<Options2> { add, remove });
                Assert.False(states[1].ShowGrid);
                string saved = Path.ChangeExtension(file, ".editada.rfa");
                session.SaveAndReport(states, S.Bsm(), false, new SaveTo { Path = saved }, out string path);
                Assert.Equal(saved, path);
                Assert.True(states[0].IsLoaded);
                FamilyManager manager = session.FamilyDocument().FamilyManager;
                // Revit stores lengths in feet, so 150 mm is 150 / 304.8 ≈ 0.492 ft.
                Assert.Equal(150 / 304.8, manager.CurrentType.AsDouble(manager.get_Parameter("Altura")).Value, 6);
            }
            // A family name the project does not hold gives no session and sets the error text.
            Assert.Null(FamilySession.OpenSession(host.UIApplication, null, "Inexistente", out string missing));
            Assert.NotNull(missing);
            // The tools that run without a model stay behind the family editor's licence check.
            Assert.Throws<AssistantException>(() => Reply(S.Cqt(), new Dictionary<string, object> { { S.akK(), "Registro" } }));
        }
    }
}
