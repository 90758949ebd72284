using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiServer;
using ALVARIX.Norralin.Assistente;
using Analysis;
using Charting;
using Geometry;
using Program.Tests.Common;
using Xunit;
using S = Resources.Strings;

namespace Program.Tests.AnalysisTests
{
    public class AssistantTests
    {
        [Fact]
        public async Task A_chat_turn_is_answered_and_a_tool_call_runs_on_the_model()
        {
            var host = new Host();
            host.Pipe(0, 0, 3, 2, 0, 3);
            // The variable points at a new, empty folder for this run; the finally block puts the
            // old value back even when an assert fails, and a null old value removes the variable
            // again.
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N")));
            using (var server = LocalModelServer.Start("qwen3:8b"))
            {
                try
                {
                    // The local mode's address and model are settings, kept in the settings file.
                    var settings = ProviderSettings2.Load(null);
                    settings.Endpoint = server.BaseAddress;
                    // The spaces around the model name must not stop the reloaded settings from
                    // loading without an error.
                    settings.SetProviderValue(Provedor.Ollama, " qwen3:8b ");
                    settings.Save(null);
                    // Reading the file again makes the rest of the test use what was saved, not
                    // the object still in memory.
                    settings = ProviderSettings2.Load(null);
                    Assert.Null(settings.ErrorMessage);

                    // The server's model list and capabilities, read by the probe's own parsers.
                    var list = await RequestOptions.A(new HttpRequestMessage(HttpMethod.Get, settings.Endpoint + "/" + S.csS()), CancellationToken.None);
                    // Single throws unless the server lists exactly one model.
                    ModelDescriptor model = OllamaHelpers.ParseModels(list.Item2, out _).Single();
                    var show = await RequestOptions.A(new HttpRequestMessage(HttpMethod.Post, settings.Endpoint + "/" + S.csu()) { Content = new StringContent(ChatApi.CreateJsonSerializer().Serialize(new Dictionary<string, object> { { S.cgj(), model.Name } })) }, CancellationToken.None);
                    OllamaHelpers.ApplyCapabilities(show.Item2, model);
                    Assert.True(model.IsInstalled);

                    // The session as the assistant window builds it in the local mode, once its command passed the licence.
                    AssistantSession.Start(ModoIA.Gratis);
                    var chat = new RequestOptions { ofu = Provedor.Ollama, ofv = settings.GetProviderValue(Provedor.Ollama), ofy = settings.Endpoint + "/" + S.BoK(), ofx = S.cqT(), ofz = AssistantSession.GetOpenRequests(), ogh = AssistantSession.InvokeTool };
                    AssistantService.ConfigureRequestOptions(chat, false, null);
                    Assert.Contains("Quantos tubos há no modelo?", await chat.A("Quantos tubos há no modelo?", CancellationToken.None));

                    // A message naming an offered tool gets that call; the tool runs on the model and the answer is built from its result.
                    string answer = await chat.A("{\"" + S.BgS() + "\": \"" + S.CZG() + "\", \"" + S.cgU() + "\": {\"" + S.CXu() + "\": 10}}", CancellationToken.None);
                    // The entry checked is the second to last, not the last; with fewer than two
                    // entries the index is negative and the list throws.
                    Assert.Equal(S.cgh(), chat.oga[chat.oga.Count - 2].Name);
                    Assert.Contains("\"" + S.aum() + "\":1", answer);
                    Assert.True(chat.ogc > 0 && chat.ogd > 0);
                }
                finally
                {
                    // The session is started through a static call, so it is stopped here whatever
                    // the outcome, or it would stay running into later tests.
                    AssistantSession.Stop();
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                }
            }
        }

        [Fact]
        public void Replies_are_parsed_into_text_tool_calls_and_provider_errors()
        {
            var json = ChatApi.CreateJsonSerializer();
            // The values 12 and 3 differ, so the check on FormatVersion shows which of the two it
            // is read from.
            string reply = json.Serialize(new Dictionary<string, object>
            {
                { S.cgs(), new Dictionary<string, object> { { S.cgF(), "ok" }, { S.cgJ(), new object[] { new Dictionary<string, object> { { S.Bgr(), "call_1" }, { S.cgB(), new Dictionary<string, object> { { S.BgS(), S.CZC() }, { S.cgU(), new Dictionary<string, object>() } } } } } } } },
                { S.cgV(), 12 }, { S.cgv(), 3 }
            });
            ConfigDocument parsed = ChatApi.ParseOpenAiResponse(reply);
            // The one call in the list becomes the one item, titled by the name nested under
            // S.cgB().
            Assert.Equal(S.CZC(), parsed.Items.Single().Title);
            Assert.Equal(12, parsed.FormatVersion);
            // A reply with only S.cgS() and no S.cgs() part must raise ConfigException, and so
            // must text that is not JSON at all.
            Assert.Throws<ConfigException>(() => ChatApi.ParseOpenAiResponse(json.Serialize(new Dictionary<string, object> { { S.cgS(), "modelo ausente" } })));
            Assert.Throws<ConfigException>(() => ChatApi.ParseOpenAiResponse("não é json"));
        }

        [Fact]
        public void Tools_are_allowed_by_name_and_need_a_model_unless_excluded()
        {
            Assert.True(CommandDispatch.IsAllowedName(S.CZG()));
            Assert.False(CommandDispatch.IsAllowedName("apagar_tudo"));
            Assert.True(CommandDispatch.IsReadOnlyName(S.Cys()));
            Assert.True(CommandDispatch.IsKnownParameter(S.CXW()));
            Assert.False(CommandDispatch.IsKnownParameter(S.CZG()));
            // A dispatcher that has only been constructed refuses to send.
            Assert.Throws<InvalidOperationException>(() => new RevitDispatcher().SendWithTimeout("x", context => null, 1000));

            var host = new Host();
            host.UIApplication.ActiveUIDocument = null;
            Assert.Equal(S.CyU(), Assert.Throws<AssistantException>(() => Tools.Run(S.CZa())).Message);
            // The document is put back first, so the failure that follows comes from the unknown
            // name and not from a missing document.
            host.UIApplication.ActiveUIDocument = host.UIDocument;
            Assert.StartsWith(S.Cqx(), Assert.Throws<AssistantException>(() => Tools.Run("desconhecida")).Message);
        }

        [Fact]
        public void The_consent_dialog_keeps_the_choice_and_answers_by_mode()
        {
            using (var dialog = new ConsentDialog(false, false))
            {
                dialog.Controls.OfType<CheckBox>().Single().Checked = true;
                Assert.True(dialog.IsOptionChecked());
                Assert.Equal(DialogResult.Cancel, ((Button)dialog.CancelButton).DialogResult);
                Assert.Equal(DialogResult.OK, ((Button)dialog.AcceptButton).DialogResult);
            }
            // With both flags true the option starts checked and a single button is both accept
            // and cancel, so either way the dialog closes with the same result.
            using (var dialog = new ConsentDialog(true, true))
            {
                Assert.True(dialog.IsOptionChecked());
                Assert.Same(dialog.AcceptButton, dialog.CancelButton);
            }
        }
    }
}
