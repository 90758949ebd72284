// Stand-in for the AI provider server that the assistant talks to: in its local mode an Ollama-style server whose
// address is the endpoint setting. An HttpListener on 127.0.0.1 at a free port, started in-process by the tests,
// serving the models it was started with. Every answer is computed from the request:
//   GET  <base>/csS     the model list;
//   POST <base>/csu     the capabilities of the model the body names (404 for one it does not serve);
//   POST any other path a chat turn, answered in the format of the request: the local one (it carries cgq or cgR),
//                       the one with the system prompt in a top-level CXr field, or the chat-completions one.
// The reply text is built from the last user message. When that message is a JSON object {BgS: tool, cgU: {...}}
// naming one of the tools offered in the request, the reply is that tool call; after a tool result, the reply is
// text built from that result. The paths and JSON keys are the names under which the add-in builds its requests and
// reads the replies through its hidden string table, so they are written here as those names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AiServer
{
    public sealed class LocalModelServer : IDisposable
    {
        private readonly string[] models;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
        private readonly Stubs.Loopback loopback;
        private int calls;

        private LocalModelServer(string[] models)
        {
            this.models = models;
            loopback = new Stubs.Loopback(Answer);
        }

        /// <summary>http://127.0.0.1:port, the value for the endpoint setting of the local mode.</summary>
        public string BaseAddress => loopback.BaseUrl;

        /// <summary>Starts serving the given model names on a free port of 127.0.0.1.</summary>
        public static LocalModelServer Start(params string[] models) => new LocalModelServer(models);

        public void Dispose() => loopback.Dispose();

        private static Dictionary<string, object> Map(params object[] pairs)
        {
            var map = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                map[(string)pairs[i]] = pairs[i + 1];
            return map;
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "GET")
            {
                if (path.EndsWith("csS", StringComparison.Ordinal))
                    Send(context.Response, 200, Map("cKS", models.Select(m => (object)Map("BgS", m, "cgj", m)).ToArray()));
                else
                    Send(context.Response, 404, Map("cgS", "no such path: " + path));
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Dictionary<string, object> request;
            try { request = json.DeserializeObject(body) as Dictionary<string, object>; }
            catch (ArgumentException) { request = null; }
            if (request == null)
            {
                Send(context.Response, 400, Map("cgS", "invalid JSON body"));
                return;
            }
            string model = Value(request, "cgj") as string;
            bool local = request.ContainsKey("cgq") || request.ContainsKey("cgR");
            bool system = request.ContainsKey("CXr");
            if (model == null || !models.Contains(model))
            {
                string error = "model '" + model + "' not found";
                Send(context.Response, 404, local || path.EndsWith("csu", StringComparison.Ordinal) ? Map("cgS", error) : Map("cgS", Map("cgs", error)));
                return;
            }
            if (path.EndsWith("csu", StringComparison.Ordinal))
            {
                // It can answer tool calls, and reads no images.
                Send(context.Response, 200, Map("cKu", new object[] { "cgk" }));
                return;
            }
            var messages = (Value(request, "cgK") as object[] ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
            Send(context.Response, 200, Chat(messages, Value(request, "cgk") as object[], local, system));
        }

        private Dictionary<string, object> Chat(List<Dictionary<string, object>> messages, object[] tools, bool local, bool system)
        {
            string result = messages.Count == 0 ? null : ToolResult(messages[messages.Count - 1]);
            string question = messages.Where(m => (string)Value(m, "cge") == "cgf").Select(m => Text(Value(m, "cgF"))).LastOrDefault(t => t.Length > 0) ?? "";
            Dictionary<string, object> call = null;
            string text;
            if (result != null)
                text = "Resultado da ferramenta (" + result.Length + " caracteres): " + result;
            else if ((call = ToolCall(question, tools)) != null)
                text = "";
            else
            {
                int words = question.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
                text = question.Length == 0 ? "Nenhuma pergunta recebida." : "Você escreveu " + words + (words == 1 ? " palavra" : " palavras") + ": " + question;
            }
            int promptCount = messages.Sum(m => Text(Value(m, "cgF")).Split(' ').Length);
            int replyCount = call == null ? text.Split(' ').Length : json.Serialize(call).Length / 4;
            int id = Interlocked.Increment(ref calls);
            if (local)
            {
                var message = Map("cge", "cgi", "cgF", text);
                if (call != null)
                    message["cgJ"] = new object[] { Map("Bgr", "call_" + id, "cgB", call) };
                return Map("cgs", message, "cgV", promptCount, "cgv", replyCount);
            }
            if (system)
            {
                object block = call == null ? Map("yy", "Byg", "Byg", text) : Map("yy", "cgo", "Bgr", "toolu_" + id, "BgS", call["BgS"], "d", call["cgU"]);
                return Map("cge", "cgi", "cgF", new object[] { block }, "cHe", Map("cHH", promptCount, "cHh", replyCount));
            }
            var reply = Map("cge", "cgi", "cgF", call == null ? text : null);
            if (call != null)
                reply["cgJ"] = new object[] { Map("Bgr", "call_" + id, "yy", "cgB", "cgB", Map("BgS", call["BgS"], "cgU", json.Serialize(call["cgU"]))) };
            return Map("cHb", new object[] { Map("cgs", reply) }, "cHe", Map("cHF", promptCount, "cHf", replyCount));
        }

        /// <summary>The tool call the message asks for, when it names a tool offered in the request.</summary>
        private Dictionary<string, object> ToolCall(string message, object[] tools)
        {
            string trimmed = message.Trim();
            if (tools == null || !trimmed.StartsWith("{", StringComparison.Ordinal))
                return null;
            Dictionary<string, object> asked;
            try { asked = json.DeserializeObject(trimmed) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            string name = Value(asked, "BgS") as string;
            // Tools come as {yy, cgB: {BgS, wN, cgb}}, or flat as {BgS, wN, cga}.
            bool offered = tools.OfType<Dictionary<string, object>>().Any(tool => (string)Value(Value(tool, "cgB") as Dictionary<string, object> ?? tool, "BgS") == name);
            if (name == null || !offered)
                return null;
            return Map("BgS", name, "cgU", Value(asked, "cgU") as Dictionary<string, object> ?? new Dictionary<string, object>());
        }

        /// <summary>The text of a tool result: a cgh message, or the cgl blocks of a user message.</summary>
        private static string ToolResult(Dictionary<string, object> message)
        {
            if ((string)Value(message, "cge") == "cgh")
                return Text(Value(message, "cgF"));
            var results = Blocks(Value(message, "cgF")).Where(b => (string)Value(b, "yy") == "cgl").Select(b => Text(Value(b, "cgF"))).ToList();
            return results.Count == 0 ? null : string.Join("\n", results);
        }

        private static object Value(Dictionary<string, object> source, string key) =>
            source != null && source.TryGetValue(key, out object value) ? value : null;

        private static IEnumerable<Dictionary<string, object>> Blocks(object content) =>
            (content as object[] ?? new object[0]).OfType<Dictionary<string, object>>();

        /// <summary>Text content, or the text parts (Byg) of a content array.</summary>
        private static string Text(object content) =>
            content as string ?? string.Join("", Blocks(content).Select(part => Value(part, "Byg") as string ?? ""));

        private void Send(HttpListenerResponse response, int status, object content) =>
            Stubs.Loopback.Send(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.Serialize(content)));
    }
}
