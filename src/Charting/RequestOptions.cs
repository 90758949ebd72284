using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Analysis;
using ALVARIX.Norralin.Assistente;

namespace Charting
{
    /// <summary>
    /// One conversation with an AI provider: the request settings and the history. A(prompt, …)
    /// sends a prompt, runs the tools the model calls through ogh, and returns the model's last
    /// text. Replies that are not a success throw ConfigException with the provider's message.
    /// </summary>
    internal sealed class RequestOptions
    {
        /// <summary>Provider, model, API key, system prompt and endpoint (a full chat URL).</summary>
        public Provedor ofu;
        public string ofv;
        public string ofw;
        public string ofx;
        public string ofy;
        /// <summary>Tool definitions offered to the model; null offers none.</summary>
        public object[] ofz;
        /// <summary>The history: user prompts, assistant turns and tool results.</summary>
        public List<ConfigGroup> oga = new List<ConfigGroup>();
        /// <summary>Input and output tokens used so far, as the provider reports them.</summary>
        public long ogc;
        public long ogd;
        public int oge;
        /// <summary>Runs a tool: name and arguments in, result out (IsSecret marks an error).</summary>
        public Func<string, Dictionary<string, object>, ConfigOption> ogh;
        /// <summary>Notices during a turn: a role (Crh text, CrF tool call, sr tool error) and a text.</summary>
        public Action<string, string> ogi;
        /// <summary>Sends a request and returns its status and body.</summary>
        public Func<HttpRequestMessage, CancellationToken, Task<Tuple<int, string>>> ogj = A;
        /// <summary>When set, the reply body is read as it arrives (through ogp), with progress.</summary>
        public bool ogk;
        /// <summary>Timeouts in ms: between two reads of a reply, until its headers, for the whole exchange.</summary>
        public int ogl;
        public int ogm;
        /// <summary>Characters of the reply received so far.</summary>
        public Action<int> ogo;
        /// <summary>Opens a request for reading: status in LineNumber, body in Reader.</summary>
        public Func<HttpRequestMessage, CancellationToken, Task<ResourceCloser>> ogp = OpenStream;
        public bool ogq;
        public int ogr;
        /// <summary>Progress of an exchange: a status key (BQE, BQe, RJ or BQF) and seconds.</summary>
        public Action<string, int> ogs;
        /// <summary>Model to use instead of ofv, when set.</summary>
        public string ogt;
        /// <summary>When set, a failed read through ogp is repeated once as a plain request.</summary>
        public bool ogu;
        /// <summary>Notes appended to the system prompt.</summary>
        public string ogz;

        private static readonly HttpClient Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private int turnStart;

        public Task<string> A(string prompt, CancellationToken cancellation) => A(prompt, null, null, cancellation);

        /// <summary>
        /// Sends a prompt, with an optional base64 image and its media type, and answers the
        /// model's tool calls until it replies with text only (at most 20 rounds).
        /// </summary>
        public async Task<string> A(string prompt, string image, string mediaType, CancellationToken cancellation)
        {
            turnStart = oga.Count;
            oga.Add(new ConfigGroup { Name = Resources.Strings.cgf(), Title = prompt, Hint = image, Unit = mediaType });
            ConfigDocument reply = null;
            for (int round = 0; round < 20; round++)
            {
                reply = await Exchange(cancellation).ConfigureAwait(false);
                ogc += reply.FormatVersion;
                ogd += reply.Revision;
                oga.Add(new ConfigGroup { Name = Resources.Strings.cgi(), Title = reply.Label, Entries = reply.Items, DefaultValue = ofu == Provedor.Anthropic ? reply.Data : null });
                if (reply.Items.Count == 0) break;
                if (!string.IsNullOrWhiteSpace(reply.Label)) ogi?.Invoke(Resources.Strings.Crh(), reply.Label);
                foreach (ConfigEntry call in reply.Items)
                {
                    cancellation.ThrowIfCancellationRequested();
                    ogi?.Invoke(Resources.Strings.CrF(), call.Title + " " + call.Description);
                    ConfigOption result = ogh == null
                        ? new ConfigOption { IsSecret = true, Key = Resources.Strings.Cqx() + call.Title }
                        : ogh(call.Title, ChatApi.TryParseJson(call.Description) ?? new Dictionary<string, object>());
                    if (result.IsSecret) ogi?.Invoke(Resources.Strings.sr(), result.Key);
                    oga.Add(new ConfigGroup { Name = Resources.Strings.cgh(), Category = call.Name, Title = result.Key, IsRequired = result.IsSecret });
                    // An image a tool returns is shown to the model as a user message.
                    if (result.Value != null)
                        oga.Add(new ConfigGroup { Name = Resources.Strings.cgf(), Title = call.Title, Hint = result.Value, Unit = result.Description });
                }
            }
            return reply.Label;
        }

        /// <summary>Drops the last turn: the prompt A added and everything after it.</summary>
        public void b()
        {
            if (turnStart < oga.Count) oga.RemoveRange(turnStart, oga.Count - turnStart);
        }

        /// <summary>The default sender; a timeout in seconds recorded on the request (key chk) limits it.</summary>
        public static async Task<Tuple<int, string>> A(HttpRequestMessage request, CancellationToken cancellation)
        {
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                if (request.Properties.TryGetValue(Resources.Strings.chk(), out object seconds) && seconds is int value && value > 0)
                    limit.CancelAfter(value * 1000);
                using (HttpResponseMessage response = await Client.SendAsync(request, limit.Token).ConfigureAwait(false))
                    return Tuple.Create((int)response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        private static async Task<ResourceCloser> OpenStream(HttpRequestMessage request, CancellationToken cancellation)
        {
            HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            return new ResourceCloser { LineNumber = (int)response.StatusCode, Reader = new StreamReader(await response.Content.ReadAsStreamAsync().ConfigureAwait(false), Encoding.UTF8), Resource = response };
        }

        private string Model => ogt ?? ofv;

        /// <summary>One request for the whole history and its parsed reply.</summary>
        private async Task<ConfigDocument> Exchange(CancellationToken cancellation)
        {
            string url = ofy ?? ProviderSettings.GetBaseUrl(ofu);
            if (string.IsNullOrEmpty(url))
                throw new ConfigException(ChatApi.ClassifyProviderError(ofu, 404, null, Model), 404) { IsFatal = true };
            string system = string.IsNullOrEmpty(ogz) ? ofx : ofx + "\n\n" + ogz;
            string body = ofu == Provedor.Anthropic ? ChatApi.BuildAnthropicRequest(Model, system, oga, ofz)
                : ofu == Provedor.Ollama ? ChatApi.BuildThinkingRequest(Model, system, oga, ofz, ChatApi.MaxResponseTokens)
                : ChatApi.BuildChatRequest(Model, system, oga, ofz, ChatApi.GetEndpointUrl(ofu, url), ofu == Provedor.Gemini);
            Tuple<int, string> reply;
            using (CancellationTokenSource whole = Limit(cancellation, ogr))
            {
                try
                {
                    if (!ogk)
                        reply = await SendPlain(CreateRequest(url, body), whole.Token).ConfigureAwait(false);
                    else
                    {
                        try
                        {
                            reply = await ReadStreamed(CreateRequest(url, body), whole.Token).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ogu && !(ex is OperationCanceledException) && !(ex is ConfigException))
                        {
                            ogs?.Invoke(Resources.Strings.BQF(), 0);
                            reply = await SendPlain(CreateRequest(url, body), whole.Token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    throw TimedOut();
                }
            }
            if (reply.Item1 < 200 || reply.Item1 > 299)
            {
                throw new ConfigException(ChatApi.ClassifyProviderError(ofu, reply.Item1, reply.Item2, Model), reply.Item1)
                {
                    IsFatal = reply.Item1 == 401 || reply.Item1 == 402 || reply.Item1 == 403,
                    IsRetryable = reply.Item1 == 408 || reply.Item1 == 429 || reply.Item1 >= 500
                };
            }
            return ofu == Provedor.Anthropic ? ChatApi.ParseOllamaResponse(reply.Item2)
                : ofu == Provedor.Ollama ? ChatApi.ParseOpenAiResponse(reply.Item2)
                : ChatApi.ParseAnthropicResponse(reply.Item2);
        }

        private HttpRequestMessage CreateRequest(string url, string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, new UTF8Encoding(false), "application/json") };
            if (string.IsNullOrEmpty(ofw)) return request;
            if (ofu == Provedor.Anthropic)
            {
                request.Headers.TryAddWithoutValidation("x-api-key", ofw);
                request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
            }
            else if (ofu == Provedor.Azure)
                request.Headers.TryAddWithoutValidation("api-key", ofw);
            else
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + ofw);
            return request;
        }

        /// <summary>Waits for the sender, reporting the seconds waited (BQe) once a second.</summary>
        private async Task<Tuple<int, string>> SendPlain(HttpRequestMessage request, CancellationToken cancellation)
        {
            using (request)
            {
                Stopwatch watch = Stopwatch.StartNew();
                Task<Tuple<int, string>> sending = ogj(request, cancellation);
                while (await Task.WhenAny(sending, Task.Delay(1000)).ConfigureAwait(false) != sending)
                    ogs?.Invoke(Resources.Strings.BQe(), (int)watch.Elapsed.TotalSeconds);
                return await sending.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Opens the request within the header timeout (BQE while waiting) and reads the body as it
        /// comes; a pause longer than the read timeout ends the exchange. Each read reports RJ with
        /// the seconds so far and ogo with the characters received.
        /// </summary>
        private async Task<Tuple<int, string>> ReadStreamed(HttpRequestMessage request, CancellationToken cancellation)
        {
            using (request)
            {
                ogs?.Invoke(Resources.Strings.BQE(), 0);
                ResourceCloser opened;
                using (CancellationTokenSource headers = Limit(cancellation, ogm))
                {
                    try { opened = await ogp(request, headers.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw TimedOut(); }
                }
                using (opened)
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    var text = new StringBuilder();
                    char[] buffer = new char[8192];
                    while (true)
                    {
                        Task<int> read = opened.Reader.ReadAsync(buffer, 0, buffer.Length);
                        Task pause = Task.Delay(ogl > 0 ? ogl : System.Threading.Timeout.Infinite, cancellation);
                        if (await Task.WhenAny(read, pause).ConfigureAwait(false) != read)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            throw TimedOut();
                        }
                        int count = await read.ConfigureAwait(false);
                        if (count == 0) break;
                        text.Append(buffer, 0, count);
                        ogo?.Invoke(text.Length);
                        ogs?.Invoke(Resources.Strings.RJ(), (int)watch.Elapsed.TotalSeconds);
                    }
                    return Tuple.Create(opened.LineNumber, text.ToString());
                }
            }
        }

        private ConfigException TimedOut() => new ConfigException(ChatApi.ClassifyProviderError(ofu, 408, null, Model), 408) { IsRetryable = true };

        private static CancellationTokenSource Limit(CancellationToken cancellation, int milliseconds)
        {
            CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            if (milliseconds > 0) source.CancelAfter(milliseconds);
            return source;
        }
    }
}
