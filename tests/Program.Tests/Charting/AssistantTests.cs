using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ALVARIX.Norralin.Assistente;
using Analysis;
using Charting;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.Charting
{
    /// <summary>The assistant plumbing: the provider conversation, the replies read into records, the call log and the model rules.</summary>
    [Collection("Charting")]
    public class AssistantTests
    {
        internal static Dictionary<string, object> Map(params object[] pairs)
        {
            var map = new Dictionary<string, object>();
            // Arguments alternate key, value. The i + 1 bound drops an odd trailing item, and
            // every key must be a string or the cast throws.
            for (int i = 0; i + 1 < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
            return map;
        }

        /// <summary>A chat-completions reply with a text, optional tool calls and token counts.</summary>
        internal static string Reply(string text, object[] calls = null, int input = 0, int output = 0)
            => ChatApi.CreateJsonSerializer().Serialize(Map(
                S.cHb(), new object[] { Map(S.cgs(), Map(S.cgF(), text, S.cgJ(), calls ?? new object[0])) },
                S.cHe(), Map(S.cHF(), input, S.cHf(), output)));

        /// <summary>A sender that answers each request with the next reply and keeps the bodies it was sent.</summary>
        internal static Func<HttpRequestMessage, CancellationToken, Task<Tuple<int, string>>> Sender(List<string> bodies, params Tuple<int, string>[] replies)
        {
            // The captured counter moves on with each request. A request beyond the supplied
            // replies throws IndexOutOfRangeException.
            int next = 0;
            return async (request, token) =>
            {
                // The body is read before answering so a test can inspect exactly what was sent.
                bodies.Add(await request.Content.ReadAsStringAsync());
                return replies[next++];
            };
        }

        [Fact]
        public void A_conversation_runs_the_called_tool_and_returns_the_last_text()
        {
            var bodies = new List<string>();
            var call = Map(S.Bgr(), "c1", S.cgB(), Map(S.BgS(), "tool_x", S.cgU(), "{\"n\":2}"));
            RequestOptions chat = AssistantService.CreateRequestOptions(Provedor.OpenAI, "m", "key", "http://127.0.0.1:9/chat", "sys",
                Sender(bodies, Tuple.Create(200, Reply("", new object[] { call }, 10, 3)), Tuple.Create(200, Reply("feito", null, 20, 4))), null, null);
            var toolCalls = new List<string>();
            // The arguments JSON carries n = 2, so the handler records "tool_x2". Its result goes
            // back to the model as the tool output.
            chat.ogh = (name, args) => { toolCalls.Add(name + args["n"]); return new ConfigOption { Key = "{\"ok\":true}" }; };

            string answer = chat.A("pedido", CancellationToken.None).GetAwaiter().GetResult();

            Assert.Equal("feito", answer);
            Assert.Equal(new[] { "tool_x2" }, toolCalls);
            // Token counts add up across both replies: 10 + 20 = 30 in and 3 + 4 = 7 out.
            Assert.Equal(30, chat.ogc);
            Assert.Equal(7, chat.ogd);
            // The second request carries the tool result after the assistant's call.
            Assert.Contains("{\\\"ok\\\":true}", bodies[1]);
            // One tool round leaves four entries in the history.
            Assert.Equal(4, chat.oga.Count);
        }

        [Fact]
        public void A_refused_request_throws_the_provider_message_and_b_drops_the_turn()
        {
            RequestOptions chat = AssistantService.CreateRequestOptions(Provedor.Anthropic, "m", "key", "http://127.0.0.1:9/chat", "sys",
                Sender(new List<string>(), Tuple.Create(401, "{}")), null, null);

            // This overload also attaches an image, given as base64 data with its media type.
            var error = Assert.Throws<ConfigException>(() => chat.A("pedido", "aW1n", "image/png", CancellationToken.None).GetAwaiter().GetResult());

            // A 401 is treated as fatal, and its code and provider message are carried on the
            // exception.
            Assert.True(error.IsFatal);
            Assert.Equal(401, error.ErrorCode);
            Assert.Equal(ChatApi.ClassifyProviderError(Provedor.Anthropic, 401, "{}", "m"), error.Message);
            // The failed turn is still in the history until b removes it.
            Assert.Single(chat.oga);
            chat.b();
            Assert.Empty(chat.oga);
        }

        [Fact]
        public void A_generation_reply_becomes_a_family_record()
        {
            // The largest diameter is read only for a type with a hint.
            ComponentType type = ShapeBuilder2.Items.First(t => t.Hint.Length > 0);
            string json = ChatApi.CreateJsonSerializer().Serialize(Map(
                S.agB(), type.Identifier, S.BtI(), 150, S.BRC(), 80, S.BYH(), "cod",
                S.BYI(), new object[] { Map(S.akK(), "L1", S.BPO(), "12"), Map(S.akK(), "l1", S.BPO(), "9"), Map(S.akK(), "L2", S.BPO(), "") }));
            var bodies = new List<string>();

            FamilyRecord record = AssistantService.RunAssistantRequest(new SessionState { Primary = "valvula" }, Provedor.OpenAI, "m", "key", "http://127.0.0.1:9/chat",
                CancellationToken.None, Sender(bodies, Tuple.Create(200, Reply("aqui: " + json))));

            Assert.Null(record.Notes);
            Assert.Equal(type.Identifier, record.LookupKey);
            Assert.Equal(150, record.MinDiameter);
            // Duplicate and empty components are dropped.
            Assert.Equal(80, record.MaxDiameter);
            Assert.Equal(new[] { "L1" }, record.Components.Select(c => c.Prefix));
            // The session's primary text reaches the request body.
            Assert.Contains("valvula", bodies[0]);

            FamilyRecord unknown = AssistantService.RunAssistantRequest(new SessionState(), Provedor.OpenAI, "m", "key", "http://127.0.0.1:9/chat",
                CancellationToken.None, Sender(bodies, Tuple.Create(200, Reply("{\"" + S.agB() + "\":\"nada\",\"" + S.BtI() + "\":5000}"))));
            Assert.Null(unknown.LookupKey);
            Assert.Null(unknown.MinDiameter);
            Assert.False(unknown.HasValidCode());

            FamilyRecord failed = AssistantService.RunAssistantRequest(new SessionState(), Provedor.OpenAI, "m", "key", "http://127.0.0.1:9/chat",
                CancellationToken.None, Sender(bodies, Tuple.Create(500, "")));
            Assert.Equal(ChatApi.ClassifyProviderError(Provedor.OpenAI, 500, "", "m"), failed.Notes);
        }

        [Fact]
        public void A_catalogue_reply_becomes_a_table_and_its_gaps_become_warnings()
        {
            ComponentType type = ShapeBuilder2.FindItemByName("bqC");
            string json = ChatApi.CreateJsonSerializer().Serialize(Map(S.agB(), type.Identifier,
                S.BYT(), new object[]
                {
                    Map(S.Zc(), 100, S.BYv(), "DN100", S.BRD(), Map("desconhecida", 3)),
                    Map(S.Zc(), 0, S.BYv(), "sem DN")
                },
                S.BHb(), new object[] { "nota" }));

            CatalogoLidoView read = new CatalogoLidoView(AssistantService.ParseCatalogText(json, null));

            Assert.Null(read.Error);
            Assert.Equal(type.Identifier, read.Model);
            Assert.Equal(2, read.Rows);
            Assert.Contains(read.Warnings, w => w.Contains("desconhecida"));
            Assert.Contains(read.Warnings, w => w.Contains("sem DN"));
            // Notes from the reply become warnings under a fixed prefix.
            Assert.Contains(S.BpU() + "nota", read.Warnings);

            Assert.Equal(S.BYp(), AssistantService.ParseCatalogText("sem json", null).Erro);
            // A missing image produces an error result rather than an exception.
            Assert.NotNull(AssistantService.ExtractCatalogFromImage(null, type.Identifier, Provedor.OpenAI, "m", "k", "http://127.0.0.1:9/", CancellationToken.None,
                Sender(new List<string>())).Erro);
        }

        private sealed class CatalogoLidoView
        {
            public string Error, Model;
            public int Rows;
            public List<string> Warnings;
            public CatalogoLidoView(ALVARIX.Norralin.CriarFamilias.CatalogoLido read)
            {
                // Tabela can be null, and then Rows counts as 0.
                Error = read.Erro; Model = read.Modelo; Warnings = read.Avisos; Rows = read.Tabela?.Sheets.Count ?? 0;
            }
        }

        [Fact]
        public void The_expected_time_is_the_median_of_the_last_ten_good_calls()
        {
            // A fresh folder per run keeps the call log of other runs out of the median.
            string folder = Path.Combine(Path.GetTempPath(), "charting-log-" + Guid.NewGuid().ToString("N"));
            AssistantService.DataFolderOverride = folder;
            try
            {
                // With no log file there is no median, and the method returns null.
                Assert.Null(AssistantService.GetMedianSeconds(Provedor.OpenAI, "m", "d", out int none));
                string provider = ProviderSettings.AllModelNames[(int)Provedor.OpenAI];
                var lines = new List<string> { "header" };
                // Twelve good calls of 1..12 s, one failed call and one for another model.
                lines.AddRange(Enumerable.Range(1, 12).Select(s => $"t;{provider};M;d;{s};{S.akd()}"));
                lines.Add($"t;{provider};m;d;500;{S.BSi()}");
                lines.Add($"t;{provider};other;d;700;{S.akd()}");
                Directory.CreateDirectory(folder);
                File.WriteAllLines(AssistantService.CallLogFile, lines);

                // The model match ignores case, so the "M" lines count. The failed call and the
                // other model are left out. The last ten good calls are 3..12 s, so the median is
                // (7 + 8) / 2 = 7.5.
                Assert.Equal(7.5, AssistantService.GetMedianSeconds(Provedor.OpenAI, "m", "d", out int count));
                Assert.Equal(10, count);
            }
            finally
            {
                // The override is static and shared by the whole collection, so it must be cleared
                // even when an assertion fails.
                AssistantService.DataFolderOverride = null;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Model_rules_follow_the_provider()
        {
            // A blank model name falls back to the provider's default.
            Assert.Equal(S.BXQ(), AssistantService.NormalizeModel(Provedor.XAI, " "));
            Assert.Equal(S.q(), AssistantService.NormalizeModel(Provedor.OpenAI, null));
            Assert.Equal(3, AssistantService.DefaultModelList(Provedor.XAI).Length);
            // The Grok mapping applies only to XAI. Any other provider gets null.
            Assert.Null(AssistantService.ResolveGrokModel(Provedor.OpenAI, "grok", S.BNg()));
            // Ollama never gets images, even when forced; a forced request or a vision hint does elsewhere.
            Assert.False(AssistantService.SupportsImages(Provedor.Ollama, "m", null, true));
            Assert.True(AssistantService.SupportsImages(Provedor.OpenAI, "m", null, true));
            Assert.True(AssistantService.SupportsImages(Provedor.Gemini, "m", "x" + S.BXS().ToLowerInvariant(), false));
            Assert.False(AssistantService.IsKnownModel(Provedor.Anthropic, " "));
            // Both an empty image and one a byte over MaxImageBytes are refused before any
            // resizing.
            Assert.Throws<ArgumentException>(() => AssistantService.ResizeImageToBase64(new byte[0], out _, out _));
            Assert.Throws<ArgumentException>(() => AssistantService.ResizeImageToBase64(new byte[AssistantService.MaxImageBytes + 1], out _, out _));
        }

        [Fact]
        public void Configured_providers_are_offered_first()
        {
            var settings = new ProviderSettings2();
            settings.SetProviderOverride(Provedor.Anthropic, "chave");
            settings.SetProviderValue(Provedor.Anthropic, "modelo");
            // The static loader is saved so the finally block can restore it for the other tests
            // in the collection.
            Func<ProviderSettings2> loader = ProviderOption.LoaderFactory;
            ProviderOption.LoaderFactory = () => settings;
            // Turning off the saved file keeps the user's real settings out of the option list.
            ProviderOption.UseSavedFile = false;
            try
            {
                List<ProviderOption> options = ProviderOption.LoadOptions();

                Assert.Equal(Provedor.Anthropic, options[0].Provider);
                // The configured provider comes from the in-memory settings, so it has no file
                // location. The rest point at their own config path.
                Assert.Null(options[0].Location);
                Assert.Equal("modelo", options[0].ModelName);
                Assert.Equal("chave", options[0].ApiKey);
                Assert.All(options.Skip(1), o => Assert.Equal(ProviderOption.BuildConfigPath(o.Provider), o.Location));
                // Every provider in ProviderOrder appears exactly once.
                Assert.Equal(ProviderSettings.ProviderOrder.Length, options.Count);
            }
            finally
            {
                ProviderOption.LoaderFactory = loader;
                ProviderOption.UseSavedFile = true;
            }
        }
    }
}
