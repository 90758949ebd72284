/*
 * Builds JSON request bodies for chat services from a conversation history of ConfigGroup records,
 * and parses their JSON replies into ConfigDocument objects holding reply text, tool calls and two
 * usage integers. Every request and reply is handled as an untyped Dictionary<string, object> tree
 * that Map builds, the null-tolerant Get* helpers read, and a fresh serializer from
 * CreateJsonSerializer converts. The three builders walk the history in order and differ in
 * message shape, in how tool results are linked and in their top-level fields; all of them reshape
 * tools through ConvertTools. The parsers throw ConfigException when the root or a required
 * section is missing, and ClassifyProviderError, which ParseOpenAiResponse also uses, maps a
 * status and error body to a readable message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Hydraulics;
using ALVARIX.Norralin.Assistente;
using Strings = Resources.Strings;

namespace Analysis
{
    /// <summary>
    /// Multi-provider LLM request builder and response parser.
    /// Supports OpenAI, Azure OpenAI, Anthropic, Google Gemini and Ollama.
    /// </summary>
    internal static class ChatApi
    {
        /// <summary>
        /// Token cap written into requests: under the caller-chosen key in BuildChatRequest, and
        /// under the Strings.cgC() key in BuildAnthropicRequest.
        /// </summary>
        public const int MaxOutputTokens = 16384;
        public const string ApiVersion = "2024-09-01";
        public const string SkipThoughtSignatureValidator = "skip_thought_signature_validator";
        public const int MaxResponseTokens = 16384;

        /// <summary>
        /// A new serializer is made on each call, so calls share no serializer state; every build
        /// and parse in this class goes through one configured with a JSON length limit of 33554432
        /// (32 × 1024 × 1024) and a recursion depth limit of 100.
        /// </summary>
        internal static JsonSerializer CreateJsonSerializer()
        {
            var serializer = new JsonSerializer();
            serializer.SetMaxJsonLength(33554432);
            serializer.SetMaxRecursionDepth(100);
            return serializer;
        }

        /// <summary>
        /// Builds a dictionary from alternating key/value arguments. Keys must be strings or the
        /// cast throws. A trailing key with no value is dropped because the loop requires i + 1
        /// inside the array, and a repeated key keeps its last value. Example: Map("a", 1, "b")
        /// yields one entry, a = 1.
        /// </summary>
        private static Dictionary<string, object> Map(params object[] keyValues)
        {
            var result = new Dictionary<string, object>();
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                result[(string)keyValues[i]] = keyValues[i + 1];
            }
            return result;
        }

        /// <summary>
        /// Returns null when the source is null, the key is absent or the value is not a string, so
        /// callers can chain ?? fallbacks.
        /// </summary>
        private static string GetString(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
            {
                return null;
            }
            return source[key] as string;
        }

        /// <summary>
        /// Same null rules as GetString: a missing key or a value that is not a nested object gives
        /// null.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
            {
                return null;
            }
            return source[key] as Dictionary<string, object>;
        }

        /// <summary>
        /// Accepts either an object[] or an ArrayList under the key, because deserialized arrays
        /// may arrive as either; any other type, a missing key or a null source gives null.
        /// </summary>
        private static object[] GetArray(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
            {
                return null;
            }
            object[] array = source[key] as object[];
            if (array == null)
            {
                var list = source[key] as ArrayList;
                if (list == null)
                {
                    return null;
                }
                array = list.ToArray();
            }
            return array;
        }

        /// <summary>
        /// Returns 0 for a null source, a missing or null value, or any conversion failure such as
        /// a non-numeric string or a value outside Int32 range. Convert.ToInt32 rounds fractions to
        /// the nearest even integer, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static int GetInt(Dictionary<string, object> source, string key)
        {
            try
            {
                return source != null && source.ContainsKey(key) && source[key] != null ? Convert.ToInt32(source[key]) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reshapes caller tool definitions into the form the given provider expects. A null array
        /// yields an empty one and non-dictionary items are skipped. Each tool must carry the
        /// Strings.BgS() key, because it is read by indexer and a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        private static object[] ConvertTools(Provedor provider, object[] tools)
        {
            var result = new List<object>();
            foreach (object item in tools ?? new object[0])
            {
                var tool = item as Dictionary<string, object>;
                if (tool == null)
                {
                    continue;
                }
                // A tool with no schema under Strings.Cyx() gets a default schema map holding an
                // empty nested dictionary, so every converted tool has parameters.
                object parameters = tool.ContainsKey(Strings.Cyx())
                    ? tool[Strings.Cyx()]
                    : Map(Strings.yy(), Strings.DalriNor(), Strings.CTU(), new Dictionary<string, object>());
                // Anthropic takes a flat object with the schema under Strings.cga(). Every other
                // provider gets the definition nested under Strings.cgB() with a type tag, and the
                // schema under Strings.cgb().
                if (provider == Provedor.Anthropic)
                {
                    result.Add(Map(Strings.BgS(), tool[Strings.BgS()], Strings.wN(), GetString(tool, Strings.wN()) ?? Strings.q(), Strings.cga(), parameters));
                }
                else
                {
                    result.Add(Map(Strings.yy(), Strings.cgB(), Strings.cgB(), Map(Strings.BgS(), tool[Strings.BgS()], Strings.wN(), GetString(tool, Strings.wN()) ?? Strings.q(), Strings.cgb(), parameters)));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Picks a path string by provider, and Ollama and Gemini get null. The url argument is
        /// read only for Azure, where the value extracted from it chooses between the two paths.
        /// </summary>
        public static string GetEndpointUrl(Provedor provider, string url = null)
        {
            if (provider == Provedor.Anthropic)
            {
                return Strings.cgC();
            }
            if (provider == Provedor.Ollama)
            {
                return null;
            }
            if (provider == Provedor.Gemini)
            {
                return null;
            }
            // For Azure, a value from the url that sorts before the cutoff selects the same string
            // as Anthropic. An absent or malformed value makes IsOlderThanCutoff false, so control
            // falls through to Strings.cgc().
            if (provider == Provedor.Azure && IsOlderThanCutoff(ExtractUnescapedGroup(url)))
            {
                return Strings.cgC();
            }
            return Strings.cgc();
        }

        /// <summary>
        /// Returns the first capture group of the Strings.cgD() pattern, matched
        /// case-insensitively, with percent-escapes decoded (for example %20 becomes a space). Null
        /// text is matched as Strings.q(), and no match gives null.
        /// </summary>
        public static string ExtractUnescapedGroup(string text)
        {
            Match match = Regex.Match(text ?? Strings.q(), Strings.cgD(), RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return null;
            }
            return Uri.UnescapeDataString(match.Groups[1].Value);
        }

        /// <summary>
        /// Returns false for null, for text shorter than 10 characters after trimming, or when
        /// those first 10 characters fail the Strings.cgd() pattern. Otherwise only those 10
        /// characters are compared ordinally with Strings.cgE(), character by character, and
        /// anything after them is ignored.
        /// </summary>
        public static bool IsOlderThanCutoff(string value)
        {
            string trimmed = (value ?? Strings.q()).Trim();
            if (trimmed.Length < 10 || !Regex.IsMatch(trimmed.Substring(0, 10), Strings.cgd()))
            {
                return false;
            }
            return string.CompareOrdinal(trimmed.Substring(0, 10), Strings.cgE()) < 0;
        }

        /// <summary>
        /// Overload chain: the shorter forms pass null for tokenLimitKey and false for
        /// addSignatureOnFirst.
        /// </summary>
        public static string BuildChatRequest(string model, string systemPrompt, IList<ConfigGroup> history, object[] tools)
        {
            return BuildChatRequest(model, systemPrompt, history, tools, null);
        }

        public static string BuildChatRequest(string model, string systemPrompt, IList<ConfigGroup> history, object[] tools, string tokenLimitKey)
        {
            return BuildChatRequest(model, systemPrompt, history, tools, tokenLimitKey, false);
        }

        /// <summary>
        /// Puts a system message first, then adds one message per history entry in order. history
        /// must be non-null, and for entries that reach the last branch Entries must be non-null,
        /// because both are enumerated without a check.
        /// </summary>
        public static string BuildChatRequest(string model, string systemPrompt, IList<ConfigGroup> history, object[] tools, string tokenLimitKey, bool addSignatureOnFirst)
        {
            var messages = new List<object>();
            messages.Add(Map(Strings.cge(), Strings.CXr(), Strings.cgF(), systemPrompt));
            foreach (ConfigGroup message in history)
            {
                // An entry with a Hint becomes a two-part content array: the Title as a text part,
                // then a part whose value concatenates Strings.cgg(), Unit (or Strings.CSJ() when
                // null), Strings.cgH() and the Hint.
                if (message.Name == Strings.cgf() && !string.IsNullOrEmpty(message.Hint))
                {
                    messages.Add(Map(Strings.cge(), Strings.cgf(), Strings.cgF(), new object[]
                    {
                        Map(Strings.yy(), Strings.Byg(), Strings.Byg(), message.Title ?? Strings.q()),
                        Map(Strings.yy(), Strings.cgG(), Strings.cgG(), Map(Strings.BGs(), Strings.cgg() + (message.Unit ?? Strings.CSJ()) + Strings.cgH() + message.Hint))
                    }));
                }
                else if (message.Name == Strings.cgf())
                {
                    messages.Add(Map(Strings.cge(), Strings.cgf(), Strings.cgF(), message.Title ?? Strings.q()));
                }
                else if (message.Name == Strings.cgh())
                {
                    // Category is copied into the Strings.cgI() field and links this result to the
                    // id of an earlier call.
                    messages.Add(Map(Strings.cge(), Strings.cgh(), Strings.cgI(), message.Category, Strings.cgF(), message.Title ?? Strings.q()));
                }
                else
                {
                    // Every other Name is sent as the assistant side. An empty Title is sent as
                    // null, not as an empty string, and tool calls are attached only when Entries
                    // is non-empty.
                    Dictionary<string, object> assistant = Map(Strings.cge(), Strings.cgi(), Strings.cgF(), string.IsNullOrEmpty(message.Title) ? null : message.Title);
                    if (message.Entries.Count > 0)
                    {
                        // Passing the index lets addSignatureOnFirst mark only the first call of
                        // each such message.
                        assistant[Strings.cgJ()] = message.Entries.Select((entry, index) => ToContentBlock(entry, index, addSignatureOnFirst)).ToArray();
                    }
                    messages.Add(assistant);
                }
            }

            Dictionary<string, object> request = Map(Strings.cgj(), model, Strings.cgK(), messages.ToArray());
            // Tools always take the non-Anthropic shape here, and Strings.cgL() is set only
            // alongside a non-empty tool list.
            object[] convertedTools = ConvertTools(Provedor.OpenAI, tools);
            if (convertedTools.Length != 0)
            {
                request[Strings.cgk()] = convertedTools;
                request[Strings.cgL()] = Strings.wA();
            }
            // The caller chooses the key name for the token cap. With a null or empty key, no cap
            // is sent.
            if (!string.IsNullOrEmpty(tokenLimitKey))
            {
                request[tokenLimitKey] = MaxOutputTokens;
            }
            return CreateJsonSerializer().Serialize(request);
        }

        /// <summary>
        /// Unlike BuildChatRequest, this puts the system prompt in a top-level field instead of the
        /// message list, and folds consecutive user and tool entries into one Strings.cgf()
        /// message. Content is gathered as List&lt;object&gt; so later entries can append to it,
        /// then converted to arrays before serializing.
        /// </summary>
        public static string BuildAnthropicRequest(string model, string systemPrompt, IList<ConfigGroup> history, object[] tools)
        {
            var messages = new List<Dictionary<string, object>>();
            foreach (ConfigGroup message in history)
            {
                if (message.Name == Strings.cgf() || message.Name == Strings.cgh())
                {
                    // A tool result carries the call id from Category, the text from Title, and
                    // IsRequired as the Strings.cgm() flag.
                    object block = message.Name == Strings.cgf()
                        ? Map(Strings.yy(), Strings.Byg(), Strings.Byg(), message.Title ?? Strings.q())
                        : Map(Strings.yy(), Strings.cgl(), Strings.cgM(), message.Category, Strings.cgF(), message.Title ?? Strings.q(), Strings.cgm(), message.IsRequired);
                    var blocks = new List<object>();
                    // When a hint block is present, it is placed before the text block of the same
                    // entry.
                    if (message.Name == Strings.cgf() && !string.IsNullOrEmpty(message.Hint))
                    {
                        blocks.Add(Map(Strings.yy(), Strings.BxP(), Strings.cgN(), Map(Strings.yy(), Strings.cgn(), Strings.cgO(), message.Unit ?? Strings.CSJ(), Strings.Byf(), message.Hint)));
                    }
                    blocks.Add(block);
                    // Merging depends on the previous message: if it already has the Strings.cgf()
                    // role, its List<object> content is extended. Example: history user, tool,
                    // tool, assistant yields two messages, the first holding three blocks when the
                    // user entry has no hint. The cast holds because this method creates those
                    // messages, always with a List.
                    Dictionary<string, object> last = messages.Count > 0 ? messages[messages.Count - 1] : null;
                    if (last != null && (string)last[Strings.cge()] == Strings.cgf())
                    {
                        ((List<object>)last[Strings.cgF()]).AddRange(blocks);
                    }
                    else
                    {
                        messages.Add(Map(Strings.cge(), Strings.cgf(), Strings.cgF(), blocks));
                    }
                }
                else
                {
                    object content;
                    // A non-null DefaultValue is sent as the assistant content exactly as given,
                    // bypassing Title and Entries.
                    if (message.DefaultValue != null)
                    {
                        content = message.DefaultValue;
                    }
                    else
                    {
                        var parts = new List<object>();
                        if (!string.IsNullOrEmpty(message.Title))
                        {
                            parts.Add(Map(Strings.yy(), Strings.Byg(), Strings.Byg(), message.Title));
                        }
                        foreach (ConfigEntry entry in message.Entries)
                        {
                            // Arguments are parsed back into an object. Blank text gives an empty
                            // dictionary through TryParseJson, and unparseable text falls back to
                            // an empty dictionary through ??.
                            parts.Add(Map(Strings.yy(), Strings.cgo(), Strings.Bgr(), entry.Name, Strings.BgS(), entry.Title, Strings.d(), TryParseJson(entry.Description) ?? new Dictionary<string, object>()));
                        }
                        // A placeholder text block from Strings.cgP() keeps the assistant content
                        // non-empty when there is neither a Title nor any entry.
                        if (parts.Count == 0)
                        {
                            parts.Add(Map(Strings.yy(), Strings.Byg(), Strings.Byg(), Strings.cgP()));
                        }
                        content = parts.ToArray();
                    }
                    messages.Add(Map(Strings.cge(), Strings.cgi(), Strings.cgF(), content));
                }
            }

            // Converts the merged List<object> contents to arrays. Contents that are already
            // arrays, or other values, stay as they are.
            foreach (Dictionary<string, object> message in messages)
            {
                var blocks = message[Strings.cgF()] as List<object>;
                if (blocks != null)
                {
                    message[Strings.cgF()] = blocks.ToArray();
                }
            }

            Dictionary<string, object> request = Map(Strings.cgj(), model, Strings.cgC(), MaxOutputTokens, Strings.CXr(), systemPrompt, Strings.cgK(), messages.ToArray());
            object[] convertedTools = ConvertTools(Provedor.Anthropic, tools);
            if (convertedTools.Length != 0)
            {
                request[Strings.cgk()] = convertedTools;
            }
            return CreateJsonSerializer().Serialize(request);
        }

        /// <summary>
        /// Sends tool-call arguments as parsed objects instead of strings, and adds a Strings.cgq()
        /// flag of false plus a nested Strings.cgR() map carrying contextSize. Tool results are
        /// tagged with the function name of the call they answer.
        /// </summary>
        public static string BuildThinkingRequest(string model, string systemPrompt, IList<ConfigGroup> history, object[] tools, int contextSize)
        {
            var messages = new List<object>();
            messages.Add(Map(Strings.cge(), Strings.CXr(), Strings.cgF(), systemPrompt));
            // Maps a call id (entry.Name) to its function name (entry.Title) and fills as
            // assistant entries are seen. A tool result gets its name only if its call appears
            // earlier in the history.
            var toolNames = new Dictionary<string, string>();
            foreach (ConfigGroup message in history)
            {
                if (message.Name == Strings.cgf())
                {
                    Dictionary<string, object> user = Map(Strings.cge(), Strings.cgf(), Strings.cgF(), message.Title ?? Strings.q());
                    if (!string.IsNullOrEmpty(message.Hint))
                    {
                        // The hint is wrapped as a one-element array under Strings.cgp(), and Unit
                        // is not used in this shape.
                        user[Strings.cgp()] = new object[] { message.Hint };
                    }
                    messages.Add(user);
                }
                else if (message.Name == Strings.cgh())
                {
                    Dictionary<string, object> toolResult = Map(Strings.cge(), Strings.cgh(), Strings.cgF(), message.Title ?? Strings.q());
                    string toolName;
                    // A tool result whose Category is null, or is an id not seen yet, is sent
                    // without the Strings.cgQ() field.
                    if (message.Category != null && toolNames.TryGetValue(message.Category, out toolName))
                    {
                        toolResult[Strings.cgQ()] = toolName;
                    }
                    messages.Add(toolResult);
                }
                else
                {
                    Dictionary<string, object> assistant = Map(Strings.cge(), Strings.cgi(), Strings.cgF(), message.Title ?? Strings.q());
                    if (message.Entries.Count > 0)
                    {
                        foreach (ConfigEntry entry in message.Entries)
                        {
                            if (entry.Name != null)
                            {
                                // A repeated id overwrites the earlier name.
                                toolNames[entry.Name] = entry.Title;
                            }
                        }
                        assistant[Strings.cgJ()] = message.Entries.Select(entry => ToToolCallPayload(entry)).ToArray();
                    }
                    messages.Add(assistant);
                }
            }

            Dictionary<string, object> request = Map(Strings.cgj(), model, Strings.cgK(), messages.ToArray(), Strings.cgq(), false, Strings.cgR(), Map(Strings.cgr(), contextSize));
            object[] convertedTools = ConvertTools(Provedor.OpenAI, tools);
            if (convertedTools.Length != 0)
            {
                request[Strings.cgk()] = convertedTools;
            }
            return CreateJsonSerializer().Serialize(request);
        }

        /// <summary>
        /// Reads a reply whose root holds a message object under Strings.cgs(), turns its tool
        /// calls into ConfigEntry items, and copies two root integers into FormatVersion and
        /// Revision, which are 0 when absent.
        /// </summary>
        public static ConfigDocument ParseOpenAiResponse(string json)
        {
            Dictionary<string, object> root = ParseRoot(json);
            // Any non-null value under Strings.cgS() is treated as an error. Its text comes from
            // the Ollama branch of ClassifyProviderError with status 400 and an empty model name.
            if (root.ContainsKey(Strings.cgS()) && root[Strings.cgS()] != null)
            {
                throw new ConfigException(ClassifyProviderError(Provedor.Ollama, 400, json, Strings.q()), 0);
            }
            Dictionary<string, object> message = GetDictionary(root, Strings.cgs()) ?? throw new ConfigException(Strings.cgT(), 0);
            var result = new ConfigDocument
            {
                Source = GetString(root, Strings.cgt()),
                Label = ServiceUrls.ExtractModelFromText(GetString(message, Strings.cgF()) ?? Strings.q())
            };
            foreach (object item in GetArray(message, Strings.cgJ()) ?? new object[0])
            {
                var call = item as Dictionary<string, object>;
                if (call == null)
                {
                    continue;
                }
                Dictionary<string, object> function = GetDictionary(call, Strings.cgB());
                object arguments = function != null && function.ContainsKey(Strings.cgU()) ? function[Strings.cgU()] : null;
                string argumentsText = arguments as string;
                // A call without an id gets a generated one: Strings.cgu() plus the first 12
                // characters of a new GUID formatted with Strings.Cp(). String arguments are kept
                // as they are, other values are re-serialized, and missing arguments become
                // Strings.Css().
                result.Items.Add(new ConfigEntry
                {
                    Name = GetString(call, Strings.Bgr()) ?? Strings.cgu() + Guid.NewGuid().ToString(Strings.Cp()).Substring(0, 12),
                    Title = GetString(function, Strings.BgS()) ?? Strings.q(),
                    Description = argumentsText ?? (arguments == null ? Strings.Css() : CreateJsonSerializer().Serialize(arguments))
                });
            }
            result.FormatVersion = GetInt(root, Strings.cgV());
            result.Revision = GetInt(root, Strings.cgv());
            return result;
        }

        /// <summary>
        /// Chooses a message by testing the lowercased error text against substrings in a fixed
        /// order, and the first match wins. Example: text that passes both the first and the third
        /// test gets the first message.
        /// </summary>
        private static string DescribeOllamaError(int status, string message, string model)
        {
            string lower = (message ?? Strings.q()).ToLowerInvariant();
            string text;
            if (lower.Contains(Strings.cgW()))
            {
                text = OllamaHelpers.BuildUrl(model, Strings.CRG());
            }
            else if (lower.Contains(Strings.cgw()) && (lower.Contains(Strings.BxP()) || lower.Contains(Strings.Bxc())))
            {
                text = OllamaHelpers.BuildShowUrl(model);
            }
            else if (lower.Contains(Strings.cgX()))
            {
                text = Strings.cgx() + model + Strings.cgY();
            }
            else if (status == 404 || lower.Contains(Strings.cgj()) && lower.Contains(Strings.cgy()))
            {
                // Reached on status 404 alone, or when the text holds both Strings.cgj() and
                // Strings.cgy(), because && binds tighter than ||. An empty model is passed to
                // BuildApiUrl as null.
                text = Strings.BxM() + model + Strings.cgZ() + ServiceUrls.BuildApiUrl(string.IsNullOrEmpty(model) ? null : model);
            }
            else
            {
                text = Strings.cgz();
            }
            // A non-empty raw message is appended after the status, flattened and cut to 300
            // characters by TruncateText.
            if (!string.IsNullOrEmpty(message))
            {
                text = text + Strings.cHA() + status.ToString() + Strings.IM() + TruncateText(message, 300);
            }
            return text;
        }

        /// <summary>
        /// Callers rely on three outcomes. Null, empty or whitespace input gives an empty
        /// dictionary. Invalid JSON gives null. Valid JSON that is not an object, such as an array,
        /// also gives null because of the as cast.
        /// </summary>
        public static Dictionary<string, object> TryParseJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, object>();
            }
            try
            {
                return CreateJsonSerializer().Deserialize(json) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a non-null root object or throws ConfigException: one message when deserializing
        /// fails, another when the JSON parses but is not an object. The caught exception is not
        /// passed on.
        /// </summary>
        private static Dictionary<string, object> ParseRoot(string json)
        {
            Dictionary<string, object> root;
            try
            {
                root = CreateJsonSerializer().Deserialize(json) as Dictionary<string, object>;
            }
            catch
            {
                throw new ConfigException(Strings.cHa(), 0);
            }
            if (root == null)
            {
                throw new ConfigException(Strings.cHB(), 0);
            }
            return root;
        }

        /// <summary>
        /// Reads only the first element of the Strings.cHb() array, and an empty or missing array
        /// throws. A first element that is not an object leaves choice null, so the message lookup
        /// throws with Strings.cHc(). The raw message dictionary is kept in Data.
        /// </summary>
        public static ConfigDocument ParseAnthropicResponse(string json)
        {
            Dictionary<string, object> root = ParseRoot(json);
            object[] choices = GetArray(root, Strings.cHb());
            if (choices == null || choices.Length == 0)
            {
                throw new ConfigException(Strings.cHC(), 0);
            }
            var choice = choices[0] as Dictionary<string, object>;
            Dictionary<string, object> message = GetDictionary(choice, Strings.cgs()) ?? throw new ConfigException(Strings.cHc(), 0);
            var result = new ConfigDocument { Source = GetString(choice, Strings.cHD()), Data = message };
            // A string content is used as the Label directly. For an array, the text fields of its
            // object parts are joined with Strings.q(), and parts without text add nothing. Any
            // other shape leaves Label unset.
            object content = message.ContainsKey(Strings.cgF()) ? message[Strings.cgF()] : null;
            string contentText = content as string;
            if (contentText != null)
            {
                result.Label = contentText;
            }
            else
            {
                object[] contentParts = content as object[];
                if (contentParts != null)
                {
                    result.Label = string.Join(Strings.q(), contentParts.OfType<Dictionary<string, object>>().Select(part => GetTextOrEmpty(part)));
                }
            }
            foreach (object item in GetArray(message, Strings.cgJ()) ?? new object[0])
            {
                var call = item as Dictionary<string, object>;
                if (call == null)
                {
                    continue;
                }
                Dictionary<string, object> function = GetDictionary(call, Strings.cgB());
                object arguments = function != null && function.ContainsKey(Strings.cgU()) ? function[Strings.cgU()] : null;
                string argumentsText = arguments as string;
                // The Strings.cHE() value, if any, is kept in Payload so ToContentBlock can send
                // it back unchanged in the next request. Ids, names and arguments follow the same
                // rules as ParseOpenAiResponse, with Strings.cHd() as the id prefix.
                result.Items.Add(new ConfigEntry
                {
                    Name = GetString(call, Strings.Bgr()) ?? Strings.cHd() + Guid.NewGuid().ToString(Strings.Cp()).Substring(0, 12),
                    Title = GetString(function, Strings.BgS()) ?? Strings.q(),
                    Description = argumentsText ?? (arguments == null ? Strings.Css() : CreateJsonSerializer().Serialize(arguments)),
                    Payload = call.ContainsKey(Strings.cHE()) ? call[Strings.cHE()] : null
                });
            }
            // Token counts come from a nested usage object. When it is missing, GetInt receives
            // null and both fields become 0.
            Dictionary<string, object> usage = GetDictionary(root, Strings.cHe());
            result.FormatVersion = GetInt(usage, Strings.cHF());
            result.Revision = GetInt(usage, Strings.cHf());
            return result;
        }

        /// <summary>
        /// Expects a block array under Strings.cgF() at the root and throws when it is missing.
        /// Text blocks are concatenated in order into Label, tool blocks become entries, and other
        /// block types and non-object items are skipped.
        /// </summary>
        public static ConfigDocument ParseOllamaResponse(string json)
        {
            Dictionary<string, object> root = ParseRoot(json);
            object[] content = GetArray(root, Strings.cgF()) ?? throw new ConfigException(Strings.cHG(), 0);
            var result = new ConfigDocument { Source = GetString(root, Strings.cHg()), Data = content };
            var text = new StringBuilder();
            foreach (object item in content)
            {
                var block = item as Dictionary<string, object>;
                if (block == null)
                {
                    continue;
                }
                string type = GetString(block, Strings.yy());
                if (type == Strings.Byg())
                {
                    text.Append(GetString(block, Strings.Byg()));
                }
                else if (type == Strings.cgo())
                {
                    // Unlike the other parsers, Name stays null when the block has no id. The
                    // input object is re-serialized to a string, and Strings.Css() is used when it
                    // is absent or null.
                    result.Items.Add(new ConfigEntry
                    {
                        Name = GetString(block, Strings.Bgr()),
                        Title = GetString(block, Strings.BgS()) ?? Strings.q(),
                        Description = block.ContainsKey(Strings.d()) && block[Strings.d()] != null ? CreateJsonSerializer().Serialize(block[Strings.d()]) : Strings.Css()
                    });
                }
            }
            result.Label = text.ToString();
            Dictionary<string, object> usage = GetDictionary(root, Strings.cHe());
            result.FormatVersion = GetInt(usage, Strings.cHH());
            result.Revision = GetInt(usage, Strings.cHh());
            return result;
        }

        /// <summary>
        /// First extracts message, type and code from the body. For every provider but Ollama, it
        /// then picks a text from an ordered chain of checks where the first match wins. Finally it
        /// appends the status and any detail.
        /// </summary>
        public static string ClassifyProviderError(Provedor provider, int status, string body, string model)
        {
            string message = Strings.q();
            string type = Strings.q();
            string code = Strings.q();
            // The body may hold an error object, a bare error string under Strings.cgS(), or text
            // at root level under Strings.cgs() or Strings.cHi(). Any parse failure is swallowed,
            // and the fields stay empty.
            try
            {
                var root = CreateJsonSerializer().Deserialize(body ?? Strings.q()) as Dictionary<string, object>;
                if (root != null)
                {
                    var error = root.ContainsKey(Strings.cgS()) ? root[Strings.cgS()] as Dictionary<string, object> : null;
                    if (error != null)
                    {
                        message = GetString(error, Strings.cgs()) ?? Strings.q();
                        type = GetString(error, Strings.yy()) ?? Strings.q();
                        code = Convert.ToString(error.ContainsKey(Strings.cHI()) ? error[Strings.cHI()] : Strings.q());
                    }
                    else if (root.ContainsKey(Strings.cgS()))
                    {
                        string errorText = root[Strings.cgS()] as string;
                        if (errorText != null)
                        {
                            message = errorText;
                        }
                    }
                    if (message.Length == 0)
                    {
                        message = GetString(root, Strings.cgs()) ?? GetString(root, Strings.cHi()) ?? Strings.q();
                    }
                }
            }
            catch
            {
            }
            // When nothing was extracted, the raw body is used, unless it starts with
            // Strings.BTU() once leading whitespace is skipped.
            if (message.Length == 0 && !string.IsNullOrEmpty(body) && !body.TrimStart().StartsWith(Strings.BTU()))
            {
                message = body;
            }
            if (provider == Provedor.Ollama)
            {
                return DescribeOllamaError(status, message, model);
            }

            // Message, type and code are joined and lowercased once, so every substring test below
            // ignores case.
            string combined = (message + Strings.es() + type + Strings.es() + code).ToLowerInvariant();
            bool noCredit = combined.Contains(Strings.cHJ()) || combined.Contains(Strings.cHj()) || combined.Contains(Strings.cHK()) || combined.Contains(Strings.cHk()) || combined.Contains(Strings.cHL()) || combined.Contains(Strings.cHl()) || combined.Contains(Strings.cHM());
            bool modelMissing = combined.Contains(Strings.cgj()) && (combined.Contains(Strings.cgy()) || combined.Contains(Strings.cHm()) || combined.Contains(Strings.BxS()) || combined.Contains(Strings.cHN()) || combined.Contains(Strings.cHn()) || combined.Contains(Strings.cHO()));
            // Indexes AllModelNames by the enum's integer value, so that array needs an element
            // for each Provedor value passed here.
            string providerName = ProviderSettings.AllModelNames[(int)provider];
            bool deploymentMissing = combined.Contains(Strings.cHo()) || combined.Contains(Strings.cHP());

            string text;
            // The Azure and Gemini cases come first so they override the generic status checks;
            // for example, Azure with 401 never reaches the generic 401 branch. noCredit is tested
            // before 403, 404 and 5xx, so a 500 whose text matches a credit phrase gets the credit
            // message.
            if (provider == Provedor.Azure && (status == 401 || status == 403))
            {
                text = Strings.cHp();
            }
            else if (provider == Provedor.Azure && (status == 404 || deploymentMissing))
            {
                text = Strings.cHQ() + model + Strings.cHq();
            }
            else if (provider == Provedor.Azure && status == 429)
            {
                text = Strings.cHR();
            }
            else if (provider == Provedor.Gemini && (combined.Contains(Strings.cHr()) || combined.Contains(Strings.cHS()) || combined.Contains(Strings.cHs())))
            {
                text = Strings.cHT();
            }
            else if (provider == Provedor.Gemini && (status == 429 || combined.Contains(Strings.cHt())))
            {
                text = Strings.cHU();
            }
            else if (provider == Provedor.Azure && (combined.Contains(Strings.cHu()) || combined.Contains(Strings.cHV())))
            {
                text = Strings.cHv();
            }
            else if (status == 401 || type == Strings.cHW())
            {
                // type is compared in its original case here, unlike the lowercased combined text.
                text = Strings.cHw() + providerName + Strings.cHX();
            }
            else if (noCredit || status == 402)
            {
                text = Strings.cHx() + providerName + Strings.cHY() + ProviderSettings.GetDisplayName(provider) + Strings.Lt();
            }
            else if (status == 403 || type == Strings.cHy())
            {
                text = Strings.cHZ() + providerName + Strings.cHz() + model + Strings.chA();
            }
            else if (status == 404 || modelMissing)
            {
                text = Strings.cha() + model + Strings.chB() + providerName + Strings.chb();
            }
            else if (status == 429)
            {
                text = Strings.chC() + providerName + Strings.chc();
            }
            else if (status == 408 || status == 504)
            {
                text = Strings.chD() + providerName + Strings.chd();
            }
            else if (status == 529 || status >= 500)
            {
                // Any status of 500 or above ends here, except 504, which the timeout branch above
                // catches first.
                text = Strings.chE() + providerName + Strings.che();
            }
            else if (status == 413)
            {
                text = Strings.chF();
            }
            else
            {
                // Any status no branch matched, for example 400 with no matching text, gets this
                // generic message.
                text = Strings.chD() + providerName + Strings.chf();
            }

            // With a message, the status and the first 300 flattened characters are appended;
            // otherwise only the status is.
            if (message.Length > 0)
            {
                text = text + Strings.cHA() + status.ToString() + Strings.IM() + TruncateText(message, 300);
            }
            else
            {
                text = text + Strings.chG() + status.ToString() + Strings.dt();
            }
            return text;
        }

        /// <summary>
        /// Replaces Strings.LZ() and Strings.Lz() with Strings.es(), then cuts to maxLength and
        /// appends Strings.qv(), so the result can exceed maxLength by the length of that suffix.
        /// Example: 350 characters with maxLength 300 give the first 300 plus the suffix. Null
        /// gives an empty string.
        /// </summary>
        internal static string TruncateText(string text, int maxLength)
        {
            text = (text ?? Strings.q()).Replace(Strings.LZ(), Strings.es()).Replace(Strings.Lz(), Strings.es());
            if (text.Length > maxLength)
            {
                return text.Substring(0, maxLength) + Strings.qv();
            }
            return text;
        }

        /// <summary>
        /// Used by BuildThinkingRequest. Arguments are sent as a parsed object, and an empty
        /// dictionary replaces a Description that is not valid JSON.
        /// </summary>
        private static object ToToolCallPayload(ConfigEntry entry)
        {
            return Map(Strings.cgB(), Map(Strings.BgS(), entry.Title, Strings.cgU(), TryParseJson(entry.Description) ?? new Dictionary<string, object>()));
        }

        private static string GetTextOrEmpty(Dictionary<string, object> part)
        {
            return GetString(part, Strings.Byg()) ?? Strings.q();
        }

        /// <summary>
        /// Builds one tool-call block for BuildChatRequest, keeping the arguments as a string
        /// (Strings.Css() when empty). A Payload captured by ParseAnthropicResponse is echoed under
        /// Strings.cHE(). Without one, and only when addSignatureOnFirst is set, the first call of
        /// a message gets a fixed nested map built from Strings.cSs(), Strings.cST() and
        /// Strings.cSt().
        /// </summary>
        private static object ToContentBlock(ConfigEntry entry, int index, bool addSignatureOnFirst)
        {
            Dictionary<string, object> block = Map(Strings.Bgr(), entry.Name, Strings.yy(), Strings.cgB(), Strings.cgB(), Map(Strings.BgS(), entry.Title, Strings.cgU(), string.IsNullOrEmpty(entry.Description) ? Strings.Css() : entry.Description));
            if (entry.Payload != null)
            {
                block[Strings.cHE()] = entry.Payload;
            }
            else if (addSignatureOnFirst && index == 0)
            {
                block[Strings.cHE()] = Map(Strings.cSs(), Map(Strings.cST(), Strings.cSt()));
            }
            return block;
        }
    }
}
