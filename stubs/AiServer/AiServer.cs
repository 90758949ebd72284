// Stand-in for the local AI provider server (of the Ollama kind) that the assistant's local mode reaches
// through the endpoint setting. It listens on 127.0.0.1 at a free port and serves the models it was started
// with. Every answer is computed from the request, in the format that request uses:
//   GET  /api/tags                 the model list (any other GET path: the same list)
//   POST /api/show {model}         the capabilities of a model; 404 for a model it does not serve
//   POST /api/chat                 a chat turn in the Ollama format ({model, message, done, counts})
//   GET  /v1/models, POST /v1/chat/completions   the same in the OpenAI-compatible format
// A POST with messages is a chat turn wherever it is sent, and one with only a model name is a capability
// probe. The reply text is built from the last user message. When that message is a JSON object
// {"name": <tool>, "arguments": {...}} naming one of the tools offered in the request, the reply is that
// tool call instead; after a tool result the reply is text built from that result.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AiServer
{
    public sealed class LocalModelServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string[] models;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
        private int calls;

        private LocalModelServer(string[] models, int port)
        {
            this.models = models;
            BaseAddress = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseAddress + "/");
        }

        /// <summary>http://127.0.0.1:port, the value for the endpoint setting of the local mode.</summary>
        public string BaseAddress { get; }

        /// <summary>Starts serving the given model names on a free port of 127.0.0.1.</summary>
        public static LocalModelServer Start(params string[] models)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new LocalModelServer(models, port);
            server.listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                try { Answer(context); }
                catch (Exception ex) { Send(context.Response, 500, new Dictionary<string, object> { { "error", ex.Message } }); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            bool openAi = path.StartsWith("/v1", StringComparison.Ordinal);
            if (context.Request.HttpMethod == "GET")
            {
                Send(context.Response, 200, openAi
                    ? new Dictionary<string, object> { { "object", "list" }, { "data", models.Select(m => (object)new Dictionary<string, object> { { "id", m }, { "object", "model" }, { "owned_by", "library" } }).ToArray() } }
                    : new Dictionary<string, object> { { "models", models.Select(m => (object)new Dictionary<string, object> { { "name", m }, { "model", m }, { "details", new Dictionary<string, object> { { "format", "gguf" } } } }).ToArray() } });
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var request = json.DeserializeObject(body) as Dictionary<string, object>;
            if (request == null)
            {
                Send(context.Response, 400, new Dictionary<string, object> { { "error", "invalid JSON body" } });
                return;
            }
            string model = Text(request, "model") ?? Text(request, "name");
            if (!(request.TryGetValue("messages", out object list) && list is object[] messages))
            {
                // A body with a model and no messages asks what that model can do.
                if (model != null && models.Contains(model))
                    Send(context.Response, 200, new Dictionary<string, object> { { "capabilities", new object[] { "completion", "tools" } }, { "model_info", new Dictionary<string, object> { { "general.name", model } } } });
                else
                    Send(context.Response, 404, new Dictionary<string, object> { { "error", "model '" + model + "' not found" } });
                return;
            }
            if (model == null || !models.Contains(model))
            {
                Send(context.Response, 404, new Dictionary<string, object> { { "error", "model '" + model + "' not found, try pulling it first" } });
                return;
            }
            openAi |= path.EndsWith("/chat/completions", StringComparison.Ordinal) || !(request.ContainsKey("stream") || request.ContainsKey("options") || path.StartsWith("/api", StringComparison.Ordinal));
            Send(context.Response, 200, Chat(model, messages.OfType<Dictionary<string, object>>().ToList(), request.TryGetValue("tools", out object tools) ? tools as object[] : null, openAi));
        }

        private Dictionary<string, object> Chat(string model, List<Dictionary<string, object>> messages, object[] tools, bool openAi)
        {
            Dictionary<string, object> last = messages.LastOrDefault();
            Dictionary<string, object> user = messages.LastOrDefault(m => Text(m, "role") == "user");
            string question = user == null ? "" : Content(user);
            string text;
            Dictionary<string, object> call = null;
            if (last != null && Text(last, "role") == "tool")
            {
                string result = Content(last);
                text = "Resultado da ferramenta recebido (" + result.Length + " caracteres) para: " + question;
            }
            else if ((call = ToolCall(question, tools)) != null)
            {
                text = "";
            }
            else
            {
                int words = question.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
                text = question.Length == 0 ? "Nenhuma pergunta recebida." : "Você escreveu " + words + (words == 1 ? " palavra" : " palavras") + ": " + question;
            }
            int promptCount = messages.Sum(m => Content(m).Split(' ').Length);
            int replyCount = call == null ? text.Split(' ').Length : json.Serialize(call).Length / 4;
            int id = Interlocked.Increment(ref calls);
            if (openAi)
            {
                var message = new Dictionary<string, object> { { "role", "assistant" }, { "content", call == null ? text : null } };
                if (call != null)
                    message["tool_calls"] = new object[] { new Dictionary<string, object> { { "id", "call_" + id }, { "type", "function" }, { "function", new Dictionary<string, object> { { "name", call["name"] }, { "arguments", json.Serialize(call["arguments"]) } } } } };
                return new Dictionary<string, object>
                {
                    { "id", "chatcmpl-" + id }, { "object", "chat.completion" }, { "model", model },
                    { "choices", new object[] { new Dictionary<string, object> { { "index", 0 }, { "message", message }, { "finish_reason", call == null ? "stop" : "tool_calls" } } } },
                    { "usage", new Dictionary<string, object> { { "prompt_tokens", promptCount }, { "completion_tokens", replyCount }, { "total_tokens", promptCount + replyCount } } }
                };
            }
            var reply = new Dictionary<string, object> { { "role", "assistant" }, { "content", text } };
            if (call != null)
                reply["tool_calls"] = new object[] { new Dictionary<string, object> { { "function", new Dictionary<string, object> { { "name", call["name"] }, { "arguments", call["arguments"] } } } } };
            return new Dictionary<string, object>
            {
                { "model", model }, { "created_at", DateTime.UtcNow.ToString("o") }, { "message", reply },
                { "done", true }, { "done_reason", "stop" }, { "prompt_eval_count", promptCount }, { "eval_count", replyCount }
            };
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
            string name = asked == null ? null : Text(asked, "name");
            bool offered = tools.OfType<Dictionary<string, object>>().Any(tool =>
                (tool.TryGetValue("function", out object function) ? function as Dictionary<string, object> : tool) is Dictionary<string, object> f && Text(f, "name") == name);
            if (name == null || !offered)
                return null;
            object arguments = asked.TryGetValue("arguments", out object given) && given is Dictionary<string, object> ? given : new Dictionary<string, object>();
            return new Dictionary<string, object> { { "name", name }, { "arguments", arguments } };
        }

        private static string Text(Dictionary<string, object> source, string key) =>
            source != null && source.TryGetValue(key, out object value) ? value as string : null;

        /// <summary>Text content, or the text parts of a content array.</summary>
        private static string Content(Dictionary<string, object> message)
        {
            if (!message.TryGetValue("content", out object content) || content == null)
                return "";
            if (content is string text)
                return text;
            return string.Join("", ((IEnumerable)content).OfType<Dictionary<string, object>>().Select(part => Text(part, "text") ?? ""));
        }

        private void Send(HttpListenerResponse response, int status, object content)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(content));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
