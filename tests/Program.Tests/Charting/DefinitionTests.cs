/*
 * Tests the charting definition format from end to end. ResponseParser.ParseForecast turns JSON
 * text into ChartSettings, and RequestSerializer writes it back. ShapeBuilder turns those settings
 * into a model, a report and drawable paths. QueryHelpers checks parameter formulas and reference
 * cycles, and MaterialStore validates and stores presets. The Charting collection keeps these
 * tests from running in parallel with each other, which matters because the preset test swaps the
 * static MaterialStore.StorageFolder and restores it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Analysis;
using Charting;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.Charting
{
    /// <summary>The definition format, the geometry built from it, the presets and the batch edits checked against a document.</summary>
    [Collection("Charting")]
    public class DefinitionTests
    {
        /// <summary>A definition with one swept sector (theme alias rz) and one connector.</summary>
        internal static string DefinitionJson(double width = 80, double height = 20)
            => ChatApi.CreateJsonSerializer().Serialize(AssistantTests.Map(
                S.akK(), "Curva teste",
                S.BtD(), new object[]
                {
                    AssistantTests.Map(S.Bgr(), "corpo", S.SO(), "rz", S.BPe(), AssistantTests.Map(S.BUl(), width, S.BUM(), height)),
                    "not a sector"
                },
                S.BRu(), new object[] { AssistantTests.Map(S.akK(), "C1", S.BtJ(), new object[] { 0, 0, 0 }, S.Btj(), new object[] { 1, 0, 0 }) }));

        [Fact]
        public void A_definition_is_read_checked_and_written_back()
        {
            // The JSON is preceded by other text, so the parser has to find the object inside the
            // reply; the "sem objeto" case below shows what happens when there is none.
            ChartSettings settings = ResponseParser.ParseForecast("resposta: " + DefinitionJson(), out string error);

            Assert.Null(error);
            Assert.Equal("Curva teste", settings.DefaultName);
            // The second entry in the sector array is a plain string, and it is dropped, so only
            // one sector remains.
            SectorConfig sector = Assert.Single(settings.Sectors);
            Assert.Equal(S.BTT(), sector.Theme);
            Assert.True(sector.IsOpen);
            Assert.Contains(settings.Tags, t => t.StartsWith(S.Btd()));
            Assert.Contains("\"corpo\"", RequestSerializer.SerializeToString(settings));
            sector.IsOpen = false;
            // The edited flag is written back as false under its own key.
            Assert.Contains("\"" + S.Bti() + "\":false", RequestSerializer.SerializeToString(settings));

            // The inner circle must be smaller than the sweep circle, and there must be a JSON object at all.
            ChartSettings rejected = ResponseParser.ParseForecast(DefinitionJson(20, 80), out error);
            // The invalid sector is dropped, while the error and a tag still report it.
            Assert.Empty(rejected.Sectors);
            Assert.StartsWith(S.Btn(), error);
            Assert.Contains(rejected.Tags, t => t.Contains(S.BUN()));
            // With no JSON object the result is null, not an empty settings object.
            Assert.Null(ResponseParser.ParseForecast("sem objeto", out error));
            Assert.Equal(S.BTu(), error);
        }

        [Fact]
        public void The_geometry_of_a_definition_is_built_drawn_and_checked()
        {
            ChartSettings settings = ResponseParser.ParseForecast(DefinitionJson(), out _);

            Model model = ShapeBuilder.BuildModelCore(settings);

            Assert.Contains(model.Panels, p => p.Code == S.BnM());
            Assert.Empty(model.Warnings);
            Assert.Empty(ShapeBuilder.BuildReport(model));
            Assert.NotEmpty(ShapeBuilder.BuildPaths(model, settings));
            // A closed sector is left out of the model, and a broken one becomes a warning.
            settings.Sectors[0].IsOpen = false;
            Assert.DoesNotContain(ShapeBuilder.BuildModelCore(settings).Panels, p => p.Code == S.BnM());
            settings.Sectors[0].IsOpen = true;
            // Clearing the sector's values breaks it, and that gives exactly one warning instead
            // of an exception.
            settings.Sectors[0].Values.Clear();
            Assert.Single(ShapeBuilder.BuildModelCore(settings).Warnings);
        }

        [Fact]
        public void A_swept_panel_follows_its_path_through_each_bend()
        {
            // The two edges meet at the bend, where the swept profile has to change direction.
            var bend = new Vector3(10, 0, 0);
            var panel = new Panel2
            {
                Code = S.Bpb(),
                Origin = new Vector3(1, 0, 0),
                Target = new Vector3(0, 1, 0),
                Edges = new List<Segment2>
                {
                    new Segment2 { From = new Vector3(0, 0, 0), To = bend },
                    new Segment2 { From = bend, To = new Vector3(10, 10, 0) }
                },
                Polylines = new List<List<double[]>> { new List<double[]> { new double[] { 0, 0 }, new double[] { 1, 0 }, new double[] { 0, 1 } } }
            };

            List<Shape> faces = ShapeBuilder.BuildPaths(new Model { Panels = { panel } }, null);

            // Some face vertex must lie within 1e-9 of the bend, which shows the sweep turns there
            // rather than cutting the corner.
            Assert.Contains(faces.SelectMany(f => f.Points), p => (p - bend).Magnitude < 1e-9);
        }

        [Fact]
        public void Parameter_formulas_name_known_parameters_and_make_no_cycle()
        {
            var names = new[] { "DN", "DN externo" };
            // Surrounding spaces are trimmed, and a parameter name that contains a space is
            // matched whole.
            Assert.Null(QueryHelpers.ValidateExpression(" DN externo ", names, out List<string> references));
            Assert.Equal(new[] { "DN externo" }, references);
            Assert.Equal(S.Bys(), QueryHelpers.ValidateExpression(" ", names, out _));
            Assert.Equal(S.Byt(), QueryHelpers.ValidateExpression("[DN", names, out _));
            // An unknown bracketed name is reported with the name itself placed between the two
            // message parts.
            Assert.Equal(S.oD() + "Raio" + S.ByU(), QueryHelpers.ValidateExpression("[Raio]", names, out _));
            Assert.StartsWith(S.ByX(), QueryHelpers.ValidateExpression("DNx", names, out _));
            // A formula that names DN twice, once bare and once in brackets, gets its own error.
            Assert.Equal(S.BZa(), QueryHelpers.ValidateExpression("DN [DN]", names, out _));

            var graph = new Dictionary<string, List<string>> { ["A"] = new List<string> { "B" }, ["B"] = new List<string> { "C" }, ["C"] = new List<string> { "a" } };
            // C points to "a", which has no entry of its own, so this cycle is only found if "a"
            // matches "A" regardless of case; the path ends with "a".
            Assert.Equal(string.Join(S.cG(), "A", "B", "C", "a"), QueryHelpers.FindCycle("A", graph));
            // C has no entry in the graph, so the walk stops and no cycle is reported.
            Assert.Null(QueryHelpers.FindCycle("B", new Dictionary<string, List<string>> { ["B"] = new List<string> { "C" } }));
        }

        [Fact]
        public void Material_presets_are_checked_before_they_are_stored()
        {
            Assert.Equal(S.Cjz(), MaterialStore.Validate(new Record2 { DisplayText = " " }));
            // 61 characters is over MaxNameLength, and the message includes that limit.
            Assert.Equal(S.CKA() + MaterialStore.MaxNameLength + S.BQh(), MaterialStore.Validate(new Record2 { DisplayText = new string('x', 61) }));
            // A six-digit code after "#" is rejected, while "#12345a" passes the code check in the
            // cases below.
            Assert.Equal(S.CKB(), MaterialStore.Validate(new Record2 { DisplayText = "tubo", Code = "#12345" }));
            Assert.Equal(S.CKb(), MaterialStore.Validate(new Record2 { DisplayText = "tubo", Code = "#12345a", Limit = 101 }));
            Assert.Equal(S.CKC(), MaterialStore.Validate(new Record2 { DisplayText = "tubo", Code = "#12345a", Score = -1 }));
            // S.q() is the success result: the name passes once its surrounding spaces are
            // trimmed.
            Assert.Equal(S.q(), MaterialStore.Validate(new Record2 { DisplayText = " tubo ", Code = "#12345a" }));
            string folder = Path.Combine(Path.GetTempPath(), "charting-presets-" + Guid.NewGuid().ToString("N"));
            // The static folder is saved so the finally block can restore it for other tests.
            string saved = MaterialStore.StorageFolder;
            MaterialStore.StorageFolder = folder;
            try
            {
                Assert.Empty(MaterialStore.LoadAll());
                // Removing a preset that is not stored gives a message naming it rather than
                // throwing.
                Assert.Equal(S.CKc() + "tubo" + S.CKF(), MaterialStore.Remove("tubo"));
                // A stored file that cannot be parsed is kept: the save is refused.
                Directory.CreateDirectory(folder);
                File.WriteAllText(MaterialStore.StorageFilePath, "[{");
                Assert.NotEqual(S.q(), MaterialStore.Save(new Record2 { DisplayText = "tubo", Code = "#12345a" }));
                // The unreadable file is left byte-for-byte unchanged, not overwritten.
                Assert.Equal("[{", File.ReadAllText(MaterialStore.StorageFilePath));
            }
            finally
            {
                MaterialStore.StorageFolder = saved;
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
