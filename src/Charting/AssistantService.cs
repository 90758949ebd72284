/*
 * Prepares assistant calls and interprets their replies, with no UI involved. RunAssistantRequest
 * and ExtractCatalogFromImage follow the same path. CreateRequestOptions loads the timeout
 * settings and builds RequestOptions around a system prompt from BuildCatalogSummary or
 * DescribeFamily. ResizeImageToBase64 shrinks the image, options.A is awaited synchronously, and
 * ParseJsonObject turns the reply into a dictionary that is checked against the ShapeBuilder2
 * catalogue. Helpers classify model ids per Provedor with substring and regex rules, while the
 * static timeout fields and DataFolderOverride are shared state read when options are built. Two
 * log files under the data folder record calls and events, and GetMedianSeconds reads the call log
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using Analysis;
using ALVARIX.Norralin;
using ALVARIX.Norralin.Assistente;
using ALVARIX.Norralin.CriarFamilias;

namespace Charting
{
    /// <summary>
    /// Lógica PURA do chat (fase 10): sem UI. Padrão: montagem do system prompt
    /// com o catálogo, configuração do cliente (extração com schema + regras), chamada
    /// ao provedor e interpretação do retorno (parecer + bloco JSON das famílias).
    /// </summary>
    internal static class AssistantService
    {
        /// <summary>
        /// Copied into oge by CreateRequestOptions, and by ConfigureRequestOptions only while
        /// enabled; otherwise oge is 0.
        /// </summary>
        public const int DefaultTokenLimit = 300;
        /// <summary>
        /// Longest side, in pixels, that ResizeImageToBase64 lets an image keep; larger images are
        /// scaled down proportionally and smaller ones are never enlarged.
        /// </summary>
        public const int MaxImageDimension = 1568;
        /// <summary>
        /// Upper bound on the raw input to ResizeImageToBase64: 15,728,640 bytes is 15 × 1024 ×
        /// 1024, and anything larger is rejected before decoding.
        /// </summary>
        public const int MaxImageBytes = 15728640;
        /// <summary>
        /// Guards LoadTimeoutSettings so the settings file is read once per process unless a reload
        /// is forced.
        /// </summary>
        private static bool timeoutSettingsLoaded;
        public const string GrokNonReasoningModel = "grok-4.20-non-reasoning";
        public const string GrokLatestModel = "grok-4.7";
        public const string GrokStableModel = "grok-4.3";
        /// <summary>
        /// Nineteen column names; AppendEventLog writes its values in this same order and fills the
        /// columns it has no data for with q().
        /// </summary>
        public const string ResultColumnNames = "id;data;evento;provedor;modelo;imagem;segundos;tokens_entrada;tokens_saida;tentativas;json_ok;partes;partes_ignoradas;conectores;avisos;confianca;resultado;nota;arquivo";
        /// <summary>
        /// Six columns matching the fields AppendCallLog writes and GetMedianSeconds reads back by
        /// position (1 provider, 2 model, 3 detail, 4 seconds, 5 ok flag).
        /// </summary>
        public const string LogColumnNames = "data;provedor;modelo;detalhe;segundos;ok";

        /// <summary>
        /// Used for numbers and dates in the logs and JSON reads, so the output does not depend on
        /// the user's locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Process-wide timeouts that are copied into each RequestOptions when it is built; 300000
        /// ms is 5 minutes and 90000 ms is 90 seconds.
        /// </summary>
        public static int ReadTimeoutMs = 300000;
        public static int HeaderTimeoutMs = 90000;
        /// <summary>
        /// 480000 ms is 8 minutes. LoadTimeoutSettings may replace it with 1 to 30 minutes from the
        /// settings file, and BuildStatusMessage reports it in whole minutes.
        /// </summary>
        public static int RequestTimeoutMs = 480000;
        /// <summary>
        /// When set, replaces DefaultDataFolder as the location of the settings file and of both
        /// logs.
        /// </summary>
        public static string DataFolderOverride = null;

        /// <summary>
        /// Reads RequestTimeoutMs from a settings file in the data folder. Each line matching the
        /// resource pattern supplies minutes in group 1, and only values from 1 to 30 are applied.
        /// A line giving 5 sets 300000 ms, while 0 or 45 is ignored. A later valid line overrides
        /// an earlier one.
        /// </summary>
        public static void LoadTimeoutSettings(bool force = false)
        {
            if (timeoutSettingsLoaded && !force) return;
            // Set before the read, so a missing or throwing file is not retried on every call
            // until force is passed.
            timeoutSettingsLoaded = true;
            try
            {
                string settingsPath = Path.Combine(DataFolder, Resources.Strings.BXN());
                if (!File.Exists(settingsPath)) return;
                foreach (string line in File.ReadAllLines(settingsPath))
                {
                    Match match = Regex.Match(line, Resources.Strings.BXn());
                    if (!match.Success) continue;
                    // int.Parse throws on a group that is not an integer. The catch below then
                    // stops at that line and keeps whatever was already applied.
                    int minutes = int.Parse(match.Groups[1].Value, Invariant);
                    if (minutes >= 1 && minutes <= 30) RequestTimeoutMs = minutes * 60000;
                }
            }
            catch { /* best-effort: fica o padrão */ }
        }

        /// <summary>
        /// Returns a model id for ogt only for Provedor.XAI, and null for every other provider. The
        /// lowercased id is first tested against the BXO pattern, where effort chooses between
        /// aGH() and BXo(). Only after that are excluded ids and ids not matching BXP rejected, so
        /// the first pattern takes precedence over the exclusion check.
        /// </summary>
        public static string ResolveGrokModel(Provedor provider, string model, string effort)
        {
            if (provider != Provedor.XAI) return null;
            string id = (model ?? Resources.Strings.q()).Trim().ToLowerInvariant();
            if (Regex.IsMatch(id, Resources.Strings.BXO()))
                return effort == Resources.Strings.BNg() ? Resources.Strings.aGH() : Resources.Strings.BXo();
            if (IsExcludedModel(id)) return null;
            if (!Regex.IsMatch(id, Resources.Strings.BXP())) return null;
            return Resources.Strings.BXo();
        }

        /// <summary>
        /// Substring test on the lowercased id; IsKnownModel and ResolveGrokModel both use it to
        /// veto a model.
        /// </summary>
        public static bool IsExcludedModel(string model)
            => (model ?? Resources.Strings.q()).ToLowerInvariant().Contains(Resources.Strings.BXp());

        /// <summary>
        /// For xAI returns a fixed three-entry list whose first entry is also the fallback used by
        /// NormalizeModel; other providers defer to ProviderSettings.
        /// </summary>
        public static string[] DefaultModelList(Provedor provider)
            => provider == Provedor.XAI
                ? new string[] { Resources.Strings.BXQ(), Resources.Strings.BXq(), Resources.Strings.BXR() }
                : ProviderSettings.GetSupportedModels(provider);

        /// <summary>
        /// Non-xAI models pass through unchanged, except that null becomes q(). For xAI, a blank id
        /// or one matching the BXr pattern is replaced by BXQ(), the first default model. Any other
        /// id is returned trimmed but with its original casing.
        /// </summary>
        public static string NormalizeModel(Provedor provider, string model)
        {
            if (provider != Provedor.XAI) return model ?? Resources.Strings.q();
            string id = (model ?? Resources.Strings.q()).Trim();
            if (id.Length == 0
                || Regex.IsMatch(id.ToLowerInvariant(), Resources.Strings.BXr())) return Resources.Strings.BXQ();
            return id;
        }

        /// <summary>
        /// Ollama is ruled out before anything else, so even forced is ignored there. Otherwise
        /// forced, or a visionModel matching MatchesModelPattern, is enough. The model id's own
        /// classification is the last resort.
        /// </summary>
        public static bool SupportsImages(Provedor provider, string model, string visionModel, bool forced)
        {
            if (provider == Provedor.Ollama) return false;
            if (forced || MatchesModelPattern(visionModel)) return true;
            return IsKnownModel(provider, model);
        }

        /// <summary>
        /// Null or empty text never matches, and the pattern is applied ignoring case.
        /// </summary>
        public static bool MatchesModelPattern(string text)
            => !string.IsNullOrEmpty(text) && Regex.IsMatch(text, Resources.Strings.BXS(), RegexOptions.IgnoreCase);

        /// <summary>
        /// Decides from the id alone whether a model is known to accept images. Blank or excluded
        /// ids fail, and ids containing BXs() or BXT() pass for every provider. Otherwise each
        /// listed provider has its own rule, and providers not listed fail.
        /// </summary>
        public static bool IsKnownModel(Provedor provider, string model)
        {
            string id = (model ?? Resources.Strings.q()).Trim().ToLowerInvariant();
            if (id.Length == 0 || IsExcludedModel(id)) return false;
            if (id.Contains(Resources.Strings.BXs()) || id.Contains(Resources.Strings.BXT())) return true;
            switch (provider)
            {
                case Provedor.XAI:
                    // xAI ids qualify if ResolveGrokModel maps them with the BXt() effort, or if
                    // they contain BXU().
                    return ResolveGrokModel(provider, id, Resources.Strings.BXt()) != null || id.Contains(Resources.Strings.BXU());
                case Provedor.OpenAI:
                case Provedor.Azure:
                    return Regex.IsMatch(id, Resources.Strings.BXu());
                case Provedor.Gemini:
                    return id.Contains(Resources.Strings.BXV());
                case Provedor.Anthropic:
                    return id.Contains(Resources.Strings.BXv());
                default:
                    return false;
            }
        }

        /// <summary>
        /// Toggles an already built RequestOptions. Timeouts are copied either way. When disabled,
        /// oge drops to 0 and the progress callback and ogt are cleared. ogt is derived from ofu
        /// and ofv, so those must already hold the provider and model, as CreateRequestOptions sets
        /// them.
        /// </summary>
        public static void ConfigureRequestOptions(RequestOptions options, bool enabled, Action<string, int> onProgress)
        {
            options.ogk = enabled;
            options.ogq = enabled;
            options.oge = enabled ? DefaultTokenLimit : 0;
            options.ogl = ReadTimeoutMs;
            options.ogm = HeaderTimeoutMs;
            options.ogr = RequestTimeoutMs;
            options.ogs = enabled ? onProgress : null;
            options.ogt = enabled ? ResolveGrokModel(options.ofu, options.ofv, Resources.Strings.BXt()) : null;
        }

        /// <summary>
        /// Maps a status code to user text, and unmatched statuses fall through to BXz(). Only the
        /// BQe() branch mentions the time limit. It is computed as RequestTimeoutMs / 60000 with
        /// integer division, so 480000 shows as 8 and 90000 would show as 1.
        /// </summary>
        public static string BuildStatusMessage(string status, int seconds)
        {
            // Only the seconds use this culture; the minutes use the current culture's default
            // ToString.
            CultureInfo culture = new CultureInfo(Resources.Strings.CQ());
            if (status == Resources.Strings.BQE())
                return Resources.Strings.BXW();
            if (status == Resources.Strings.BQe())
                return Resources.Strings.BXw() + seconds.ToString(Resources.Strings.Ks(), culture) + Resources.Strings.BXX()
                       + (RequestTimeoutMs / 60000).ToString() + Resources.Strings.BXx();
            if (status == Resources.Strings.RJ())
                return Resources.Strings.BXY() + seconds.ToString(Resources.Strings.Ks(), culture) + Resources.Strings.BXy();
            if (status == Resources.Strings.BQF())
                return Resources.Strings.BXZ();
            return Resources.Strings.BXz();
        }

        /// <summary>
        /// O default declarado do campo visual.
        /// </summary>
        public static string ResolveEndpoint(Provedor provider)
            => provider != Provedor.XAI ? Resources.Strings.q() : Resources.Strings.BxA();

        /// <summary>
        /// Pasta do produto em <b>%AppData%</b>.
        /// </summary>
        public static string DefaultDataFolder
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.Ky(), Resources.Strings.Bxa());

        /// <summary>
        /// Evaluated on every access, so changing DataFolderOverride redirects later settings and
        /// log access at once.
        /// </summary>
        private static string DataFolder => DataFolderOverride ?? DefaultDataFolder;

        public static string EventLogFile => Path.Combine(DataFolder, Resources.Strings.BxB());

        /// <summary>
        /// Tri-state guess from the model id: true when a provider's prefix or substring rule
        /// recognises it, and null when the id is not recognised. Only Ollama can return false. Its
        /// true rules are checked first, so an id matching both of its lists counts as true. Azure
        /// always yields null.
        /// </summary>
        public static bool? DetectModelCapability(Provedor provider, string model)
        {
            string id = (model ?? Resources.Strings.q()).ToLowerInvariant();
            switch (provider)
            {
                case Provedor.Anthropic:
                    if (!id.StartsWith(Resources.Strings.Bxb())) return null;
                    return true;
                case Provedor.Gemini:
                    if (!id.StartsWith(Resources.Strings.BxC())) return null;
                    return true;
                case Provedor.XAI:
                    if (!id.Contains(Resources.Strings.Bxc()) && !id.StartsWith(Resources.Strings.BxD())
                        && !id.StartsWith(Resources.Strings.Bxd())) return null;
                    return true;
                case Provedor.OpenAI:
                    if (!id.StartsWith(Resources.Strings.BxE()) && !id.StartsWith(Resources.Strings.Bxe())
                        && !id.StartsWith(Resources.Strings.BxF()) && !id.StartsWith(Resources.Strings.Bxf())
                        && !id.StartsWith(Resources.Strings.BxG())) return null;
                    return true;
                case Provedor.Azure:
                    return null;
                case Provedor.Ollama:
                    if (id.Contains(Resources.Strings.Bxg()) || id.Contains(Resources.Strings.Bxc()) || id.Contains(Resources.Strings.BxH())
                        || id.StartsWith(Resources.Strings.Bxh()) || id.Contains(Resources.Strings.BxI())
                        || id.Contains(Resources.Strings.Bxi()) || id.Contains(Resources.Strings.BxJ())) return true;
                    if (id.StartsWith(Resources.Strings.Bxj()) || id.StartsWith(Resources.Strings.BxK()) || id.StartsWith(Resources.Strings.Bxk())
                        || id.StartsWith(Resources.Strings.BxL()) || id.StartsWith(Resources.Strings.Bxl())) return false;
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Joins the model and the provider's display name, adding extra pieces only for Azure and
        /// Ollama. AllModelNames is indexed by the enum's integer value, so its order must follow
        /// Provedor.
        /// </summary>
        public static string BuildRequestLabel(Provedor provider, string model)
            => Resources.Strings.BxM() + model + Resources.Strings.aMP() + ProviderSettings.AllModelNames[(int)provider] + Resources.Strings.Bxm()
               + (provider == Provedor.Azure ? Resources.Strings.BxN() : Resources.Strings.q()) + Resources.Strings.Bxn()
               + (provider == Provedor.Ollama ? Resources.Strings.BxO() : Resources.Strings.q()) + Resources.Strings.Bxo();

        /// <summary>
        /// True only when the id contains a substring from the first group and also one from the
        /// second group; a match in either group alone is not enough.
        /// </summary>
        public static bool IsReasoningModel(string model)
        {
            string id = (model ?? Resources.Strings.q()).ToLowerInvariant();
            return (id.Contains(Resources.Strings.BxP()) || id.Contains(Resources.Strings.Bxc()) || id.Contains(Resources.Strings.BJs()) || id.Contains(Resources.Strings.Bxp()))
                   && (id.Contains(Resources.Strings.BxQ()) || id.Contains(Resources.Strings.Bxq()) || id.Contains(Resources.Strings.BxR())
                       || id.Contains(Resources.Strings.Bxr()) || id.Contains(Resources.Strings.BxS()) || id.Contains(Resources.Strings.Bxs())
                       || id.Contains(Resources.Strings.BxT()));
        }

        /// <summary>
        /// Validates, scales and re-encodes an image for a request. Null or empty input, and input
        /// above MaxImageBytes, throw ArgumentException. The scale is min(1, 1568 / longest side),
        /// so a 3000 × 2000 image gets 0.5227 and becomes 1568 × 1045, while a 1000 × 800 image
        /// keeps its size.
        /// </summary>
        public static string ResizeImageToBase64(byte[] imageBytes, out string mimeType, out string sizeInfo)
        {
            if (imageBytes == null || imageBytes.Length == 0) throw new ArgumentException(Resources.Strings.Bxt());
            if (imageBytes.Length > MaxImageBytes) throw new ArgumentException(Resources.Strings.BxU());
            using (MemoryStream input = new MemoryStream(imageBytes))
            using (System.Drawing.Image source = System.Drawing.Image.FromStream(input))
            {
                int width = source.Width, height = source.Height;
                double scale = Math.Min(1.0, (double)MaxImageDimension / Math.Max(width, height));
                // Math.Max(1, …) keeps a very thin image from rounding one side down to zero
                // pixels.
                int newWidth = Math.Max(1, (int)Math.Round(width * scale));
                int newHeight = Math.Max(1, (int)Math.Round(height * scale));
                // A 24-bit RGB canvas has no alpha, so the white Clear below fills any transparent
                // areas before the image is drawn.
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(System.Drawing.Color.White);
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        graphics.DrawImage(source, 0, 0, newWidth, newHeight);
                    }
                    using (MemoryStream output = new MemoryStream())
                    {
                        // The encoder is looked up by the same MIME type that is returned in
                        // mimeType; quality 88 is passed as its only parameter.
                        ImageCodecInfo encoder = System.Linq.Enumerable.FirstOrDefault(ImageCodecInfo.GetImageEncoders(), (ImageCodecInfo codec) => codec.MimeType == Resources.Strings.Bxu());
                        System.Drawing.Imaging.EncoderParameters parameters = new System.Drawing.Imaging.EncoderParameters(1);
                        parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
                        bitmap.Save(output, encoder, parameters);
                        mimeType = Resources.Strings.Bxu();
                        // Reports the original size, the new size only when the image was scaled,
                        // and the encoded size in whole KB; the division is integer, so a
                        // 1500-byte result shows 1.
                        sizeInfo = width.ToString() + Resources.Strings.BAt() + height.ToString() + Resources.Strings.BxV()
                             + (scale < 1.0 ? Resources.Strings.cG() + newWidth.ToString() + Resources.Strings.BAt() + newHeight.ToString() : Resources.Strings.q())
                             + Resources.Strings.dr() + (output.Length / 1024L).ToString() + Resources.Strings.BHd();
                        return Convert.ToBase64String(output.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Pulls the JSON object out of a model reply and deserialises it. Returns null when no
        /// object is found, when the top level is not a dictionary, or when anything throws, so
        /// callers need only one null check.
        /// </summary>
        private static Dictionary<string, object> ParseJsonObject(string text)
        {
            try
            {
                string json = ResponseParser.ExtractJsonObject(ServiceUrls.ExtractModelFromText(text ?? Resources.Strings.q()));
                return json == null ? null : ChatApi.CreateJsonSerializer().Deserialize(json) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds RequestOptions for one call, loading the timeout settings first so the copied
        /// RequestTimeoutMs reflects the file. send and openStream are stored only when given. ogk
        /// is false only when send comes without openStream, and ogu is false only when openStream
        /// comes without send. Passing neither or both therefore leaves both true.
        /// </summary>
        internal static RequestOptions CreateRequestOptions(Provedor provider, string model, string credential, string baseUrl, string systemPrompt,
            Func<HttpRequestMessage, CancellationToken, Task<Tuple<int, string>>> send,
            Func<HttpRequestMessage, CancellationToken, Task<ResourceCloser>> openStream,
            Action<int> onTokens, Action<string, int> onProgress = null, string effort = "medio")
        {
            LoadTimeoutSettings(false);
            RequestOptions options = new RequestOptions
            {
                ofu = provider,
                ofv = model,
                ofw = credential,
                ofy = baseUrl,
                ofx = systemPrompt,
                ofz = null,
                oge = DefaultTokenLimit
            };
            if (send != null) options.ogj = send;
            options.ogk = send == null || openStream != null;
            if (openStream != null) options.ogp = openStream;
            options.ogl = ReadTimeoutMs;
            options.ogm = HeaderTimeoutMs;
            options.ogo = onTokens;
            options.ogr = RequestTimeoutMs;
            options.ogs = onProgress;
            options.ogt = ResolveGrokModel(provider, model, effort);
            options.ogu = send != null || openStream == null;
            return options;
        }

        /// <summary>
        /// Turns a reply into ChartSettings, or returns null with error set. A reply with no '{',
        /// or with no extractable object, fails early. A top-level object that carries sr() but not
        /// BtD() is treated as an error payload, and its sr() value, cut to 200 characters, becomes
        /// the message. Positioning warnings are added to Tags instead of failing.
        /// </summary>
        public static ChartSettings ParseModelResponse(string response, out string error)
        {
            error = null;
            string text = ServiceUrls.ExtractModelFromText(response ?? Resources.Strings.q());
            if (text.IndexOf('{') < 0)
            {
                error = Resources.Strings.Bxv();
                return null;
            }
            string json = ResponseParser.ExtractJsonObject(text);
            if (json == null)
            {
                error = Resources.Strings.BxW();
                return null;
            }
            try
            {
                Dictionary<string, object> values = ChatApi.CreateJsonSerializer().Deserialize(json) as Dictionary<string, object>;
                if (values != null && values.ContainsKey(Resources.Strings.sr()) && !values.ContainsKey(Resources.Strings.BtD()))
                {
                    error = Resources.Strings.Bxw() + ChatApi.TruncateText(Convert.ToString(values[Resources.Strings.sr()], Invariant), 200);
                    return null;
                }
            }
            catch { }
            ChartSettings settings = ResponseParser.ParseForecast(json, out error, false);
            // Any error reported by ParseForecast discards the result, even when settings came
            // back.
            if (settings == null || error != null) return null;
            try
            {
                foreach (string warning in Catalog.Codec.AutoPosicionar(settings))
                    settings.Tags.Add(Resources.Strings.BxX() + warning);
            }
            catch (Exception ex)
            {
                // An exception from AutoPosicionar is recorded as a tag, and the settings are
                // still returned.
                settings.Tags.Add(Resources.Strings.Bxx() + ex.Message);
            }
            return settings;
        }

        /// <summary>
        /// Sanitises a value for the Cn()-joined logs. Null becomes q(), two resource strings
        /// become es(), and the Cn() separator is replaced with LY() so a value cannot add columns.
        /// The result is cut to 200 characters.
        /// </summary>
        private static string CsvField(string value)
        {
            value = (value ?? Resources.Strings.q())
                .Replace(Resources.Strings.LZ(), Resources.Strings.es())
                .Replace(Resources.Strings.Lz(), Resources.Strings.es())
                .Replace(Resources.Strings.Cn(), Resources.Strings.LY());
            return value.Length <= 200 ? value : value.Substring(0, 200);
        }

        /// <summary>
        /// Creates the folder if needed and writes the BxY() header only when the file does not
        /// exist yet. UTF8Encoding(isNew) asks for a byte-order mark only on that first write.
        /// </summary>
        private static void AppendEventLine(string line)
        {
            Directory.CreateDirectory(DataFolder);
            bool isNew = !File.Exists(EventLogFile);
            File.AppendAllText(EventLogFile, (isNew ? Resources.Strings.BxY() : Resources.Strings.q()) + line + Resources.Strings.Kc(), new UTF8Encoding(isNew));
        }

        public static string CallLogFile => Path.Combine(DataFolder, Resources.Strings.Bxy());

        /// <summary>
        /// Appends one six-field row to the call log: local timestamp, provider name, model,
        /// detail, seconds and ok flag. Unlike AppendEventLog, it does not catch I/O errors, so
        /// callers see them.
        /// </summary>
        public static void AppendCallLog(Provedor provider, string model, string detail, double seconds, bool ok)
        {
            Directory.CreateDirectory(DataFolder);
            bool isNew = !File.Exists(CallLogFile);
            File.AppendAllText(CallLogFile, (isNew ? Resources.Strings.BxZ() : Resources.Strings.q()) + string.Join(Resources.Strings.Cn(), new string[]
            {
                DateTime.Now.ToString(Resources.Strings.Bxz(), Invariant),
                CsvField(ProviderSettings.AllModelNames[(int)provider]),
                CsvField(model),
                CsvField(detail),
                seconds.ToString(Resources.Strings.avT(), Invariant),
                ok ? Resources.Strings.akd() : Resources.Strings.BSi()
            }) + Resources.Strings.Kc(), new UTF8Encoding(isNew));
        }

        /// <summary>
        /// Median duration of recent successful calls for one provider, model and detail, with
        /// count set to the number of samples used. Only the last 10 matching rows in file order
        /// are kept and then sorted. For 3, 5, 4 and 10 seconds, the sorted list 3, 4, 5, 10 gives
        /// (4 + 5) / 2 = 4.5. A missing file, no match or any error returns null.
        /// </summary>
        public static double? GetMedianSeconds(Provedor provider, string model, string detail, out int count)
        {
            count = 0;
            try
            {
                if (!File.Exists(CallLogFile)) return null;
                // The keys pass through CsvField so they compare equal to the values AppendCallLog
                // stored; only the model comparison ignores case.
                string providerName = CsvField(ProviderSettings.AllModelNames[(int)provider]);
                string modelName = CsvField(model);
                string detailName = CsvField(detail);
                List<double> samples = new List<double>();
                foreach (string line in File.ReadAllLines(CallLogFile).Skip(1))
                {
                    string[] fields = line.Split(';');
                    double seconds;
                    // Skips short rows, failed calls, and durations that are unparseable or not
                    // positive.
                    if (fields.Length >= 6 && fields[5] == Resources.Strings.akd() && fields[1] == providerName
                        && string.Equals(fields[2], modelName, StringComparison.OrdinalIgnoreCase) && fields[3] == detailName
                        && double.TryParse(fields[4], NumberStyles.Float, Invariant, out seconds) && seconds > 0d)
                        samples.Add(seconds);
                }
                // Skip keeps the 10 most recent samples before OrderBy sorts them for the median.
                samples = samples.Skip(Math.Max(0, samples.Count - 10)).OrderBy(value => value).ToList();
                count = samples.Count;
                if (samples.Count == 0) return null;
                return samples.Count % 2 == 1
                    ? samples[samples.Count / 2]
                    : (samples[samples.Count / 2 - 1] + samples[samples.Count / 2]) / 2d;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a summary row to the event log without timing or token data. The 19 values follow
        /// ResultColumnNames, with unknown columns filled by q(), and note appears only when it is
        /// positive. An empty id skips logging, and any failure is swallowed.
        /// </summary>
        public static void AppendEventLog(string id, Provedor provider, string model, string result, int parts, int ignoredParts, int connectors, int note)
        {
            if (string.IsNullOrEmpty(id)) return;
            try
            {
                AppendEventLine(string.Join(Resources.Strings.Cn(), new string[]
                {
                    id,
                    DateTime.Now.ToString(Resources.Strings.Bxz(), Invariant),
                    Resources.Strings.BYA(),
                    CsvField(ProviderSettings.AllModelNames[(int)provider]),
                    CsvField(model),
                    Resources.Strings.q(),
                    Resources.Strings.q(),
                    Resources.Strings.q(),
                    Resources.Strings.q(),
                    Resources.Strings.q(),
                    Resources.Strings.q(),
                    parts.ToString(Invariant),
                    ignoredParts.ToString(Invariant),
                    connectors.ToString(Invariant),
                    Resources.Strings.q(),
                    Resources.Strings.q(),
                    CsvField(result),
                    note > 0 ? note.ToString(Invariant) : Resources.Strings.q(),
                    Resources.Strings.q()
                }));
            }
            catch { }
        }

        /// <summary>
        /// Builds the system prompt for RunAssistantRequest from fixed resource lines around one
        /// line per catalogue type. Each line gives the type's identifier and title. It adds
        /// EmptyOptions when there are any, DefaultKeys only when there is more than one, and Hint
        /// when it is not empty.
        /// </summary>
        internal static string BuildCatalogSummary()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(Resources.Strings.BYa());
            builder.AppendLine(Resources.Strings.BYB());
            builder.AppendLine(Resources.Strings.BYb());
            foreach (ComponentType type in ShapeBuilder2.Items)
            {
                builder.AppendLine(Resources.Strings.BYC() + type.Identifier + Resources.Strings.jo() + type.Title
                    + (type.EmptyOptions.Length != 0 ? Resources.Strings.BYc() + string.Join(Resources.Strings.RT(), type.EmptyOptions) + Resources.Strings.dt() : Resources.Strings.q())
                    + (type.DefaultKeys.Length > 1 ? Resources.Strings.BYD() + string.Join(Resources.Strings.RT(), type.DefaultKeys) + Resources.Strings.dt() : Resources.Strings.q())
                    + (type.Hint.Length > 0 ? Resources.Strings.BYd() + type.Hint + Resources.Strings.dt() : Resources.Strings.q()));
            }
            builder.AppendLine(Resources.Strings.BYE());
            builder.AppendLine(Resources.Strings.BYe());
            builder.AppendLine(Resources.Strings.BYF());
            return builder.ToString();
        }

        /// <summary>
        /// Sends the session text, plus its image when Buffer is set, with the catalogue prompt and
        /// the BNg() effort, blocking on the async call. The JSON reply is then validated into a
        /// FamilyRecord. Failures end up in Notes, and the raw reply stays in Revision. Weight
        /// always holds the elapsed seconds because it is set in finally, even on the early return.
        /// </summary>
        public static FamilyRecord RunAssistantRequest(SessionState session, Provedor provider, string model, string credential, string baseUrl, CancellationToken cancellation,
            Func<HttpRequestMessage, CancellationToken, Task<Tuple<int, string>>> send = null,
            Func<HttpRequestMessage, CancellationToken, Task<ResourceCloser>> openStream = null)
        {
            FamilyRecord record = new FamilyRecord();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                RequestOptions options = CreateRequestOptions(provider, model, credential, baseUrl, BuildCatalogSummary(), send, openStream, null, null, Resources.Strings.BNg());
                string imageData = null;
                string mimeType = null;
                if (session.Buffer != null)
                    imageData = ResizeImageToBase64(session.Buffer, out mimeType, out _);
                // The prompt wraps the trimmed Primary text between two resource strings, and uses
                // BYG() when Primary is blank.
                string response = options.A(Resources.Strings.BYf()
                    + (string.IsNullOrWhiteSpace(session.Primary) ? Resources.Strings.BYG() : session.Primary.Trim())
                    + Resources.Strings.BNh(), imageData, mimeType, cancellation).GetAwaiter().GetResult();
                // Stored before parsing, so the raw reply survives a parse failure.
                record.Revision = response ?? Resources.Strings.q();
                Dictionary<string, object> values = ParseJsonObject(response);
                if (values == null)
                {
                    record.Notes = Resources.Strings.BYg();
                    return record;
                }

                // Missing or null keys give null here, unlike the reader in ParseCatalogEntry, so
                // the ?? fallbacks below decide the defaults.
                string Read(string key)
                {
                    object value;
                    if (!values.TryGetValue(key, out value) || value == null) return null;
                    return Convert.ToString(value, Invariant);
                }

                record.LookupKey = Read(Resources.Strings.agB());
                // A key equal to G(), or one not found in ShapeBuilder2, is dropped. That leaves
                // type null and turns off the type-dependent checks below.
                if (record.LookupKey == Resources.Strings.G() || ShapeBuilder2.FindItemByName(record.LookupKey ?? Resources.Strings.q()) == null)
                    record.LookupKey = null;
                record.DisplayCode = Read(Resources.Strings.BYH()) ?? Resources.Strings.q();
                record.SearchCode = Read(Resources.Strings.BTW()) ?? Resources.Strings.q();
                object raw;
                record.MinDiameter = ResponseParser.ToNumber(values.TryGetValue(Resources.Strings.BtI(), out raw) ? raw : null);
                // Accepts only 0 < value ≤ 2000. Comparisons with a null double? are false, so a
                // missing number stays null.
                if (record.MinDiameter <= 0d || record.MinDiameter > 2000d)
                    record.MinDiameter = null;
                ComponentType type = record.LookupKey != null ? ShapeBuilder2.FindItemByName(record.LookupKey) : null;
                // The description is kept only if the type offers it among its EmptyOptions.
                record.Description = type == null || !type.EmptyOptions.Contains(Read(Resources.Strings.BNG()) ?? Resources.Strings.q())
                    ? null
                    : Read(Resources.Strings.BNG());
                // The category must be one of the type's DefaultKeys and must not be yx().
                record.Category = type == null || !type.DefaultKeys.Contains(Read(Resources.Strings.BFF()) ?? Resources.Strings.q())
                                  || Read(Resources.Strings.BFF()) == Resources.Strings.yx()
                    ? null
                    : Read(Resources.Strings.BFF());
                // Only the Bme() and Bmf() unit values are accepted from the reply.
                record.Unit = Read(Resources.Strings.BNf()) == Resources.Strings.Bme() || Read(Resources.Strings.BNf()) == Resources.Strings.Bmf()
                    ? Read(Resources.Strings.BNf())
                    : null;
                // A valid category replaces whatever unit was read with BYh().
                if (record.Category != null)
                    record.Unit = Resources.Strings.BYh();
                if (type != null && record.Unit != null)
                {
                    // The unit must be among the options for the chosen category, or for the
                    // type's first default key when there is no category; otherwise it is cleared.
                    if (!type.GetOptions(record.Category ?? type.DefaultKeys[0]).Contains(record.Unit))
                        record.Unit = null;
                }
                // The maximum is read only for types with a Hint, and is then held to the same 0
                // to 2000 range.
                record.MaxDiameter = type == null || type.Hint.Length <= 0
                    ? (double?)null
                    : ResponseParser.ToNumber(values.TryGetValue(Resources.Strings.BRC(), out raw) ? raw : null);
                if (record.MaxDiameter <= 0d || record.MaxDiameter > 2000d)
                    record.MaxDiameter = null;
                object components;
                // Components are parsed only when the value is a JSON array; ParseCatalogEntries
                // drops invalid entries and duplicate prefixes.
                if (values.TryGetValue(Resources.Strings.BYI(), out components) && components is object[] componentItems)
                    record.Components = ParseCatalogEntries(componentItems);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, configuration errors and other exceptions each give different
                // Notes text, and only the last includes the exception type name.
                record.Notes = Resources.Strings.BNI();
            }
            catch (ConfigException ex)
            {
                record.Notes = ex.Message;
            }
            catch (Exception ex)
            {
                record.Notes = ex.GetType().Name + Resources.Strings.eg() + ex.Message;
            }
            finally
            {
                record.Weight = watch.Elapsed.TotalSeconds;
            }
            return record;
        }

        /// <summary>
        /// Converts one JSON object into a UnitCatalog. Returns null when the item is not a
        /// dictionary, the akK() prefix or BPO() caption is blank, or the caption equals G(). It
        /// also returns null when the prefix is empty after every Bpm() character is removed. The
        /// prefix is cut to 60 characters, and ShortName takes BCs(), falling back to Blr().
        /// </summary>
        internal static UnitCatalog ParseCatalogEntry(object item)
        {
            Dictionary<string, object> values = item as Dictionary<string, object>;
            if (values == null) return null;

            string Read(string key)
            {
                object value;
                // Missing keys read as q(), so Trim and Length below run without null checks.
                if (!values.TryGetValue(key, out value) || value == null) return Resources.Strings.q();
                return Convert.ToString(value, Invariant);
            }

            string prefix = Read(Resources.Strings.akK()).Trim();
            string caption = Read(Resources.Strings.BPO()).Trim();
            if (prefix.Length == 0 || caption.Length == 0 || caption == Resources.Strings.G()) return null;
            prefix = new string(prefix.Where(ch => Resources.Strings.Bpm().IndexOf(ch) < 0).ToArray()).Trim();
            if (prefix.Length == 0) return null;
            return new UnitCatalog
            {
                Prefix = prefix.Length > 60 ? prefix.Substring(0, 60) : prefix,
                Symbol = UnitCatalog.ClassifyUnit(Read(Resources.Strings.SO())),
                Caption = caption,
                Tooltip = Read(Resources.Strings.akJ()),
                ShortName = Read(Resources.Strings.BCs()).Length > 0 ? Read(Resources.Strings.BCs()) : Read(Resources.Strings.Blr())
            };
        }

        /// <summary>
        /// Keeps the valid entries and, among those sharing a prefix regardless of case, only the
        /// first in input order. Entries with prefixes AB, ab and CD yield AB and CD.
        /// </summary>
        internal static List<UnitCatalog> ParseCatalogEntries(object[] items)
            => items.Select(ParseCatalogEntry)
                .Where(entry => entry != null)
                .GroupBy(entry => entry.Prefix, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

        /// <summary>
        /// Builds the system prompt for ExtractCatalogFromImage from fixed instruction lines. It
        /// then lists the chosen family's columns (id, template and optional label), or, when
        /// family is null, every catalogue type with its column ids.
        /// </summary>
        internal static string DescribeFamily(ComponentType family)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(Resources.Strings.BYi());
            builder.AppendLine(Resources.Strings.BYJ());
            builder.AppendLine(Resources.Strings.BYj());
            builder.AppendLine(Resources.Strings.BYK());
            builder.AppendLine(Resources.Strings.BYk());
            builder.AppendLine(Resources.Strings.BYL());
            builder.AppendLine(Resources.Strings.BYl());
            builder.AppendLine(Resources.Strings.BYM());
            builder.AppendLine(Resources.Strings.BYm());
            if (family != null)
            {
                builder.AppendLine(Resources.Strings.BYN() + family.Identifier + Resources.Strings.eF() + family.Title + Resources.Strings.BYn());
                foreach (ColumnFormula column in family.Items)
                {
                    builder.AppendLine(Resources.Strings.BYC() + column.Id + Resources.Strings.jo() + column.Template
                        + (string.IsNullOrEmpty(column.Label) ? Resources.Strings.q() : Resources.Strings.eF() + column.Label + Resources.Strings.dt()));
                }
            }
            else
            {
                builder.AppendLine(Resources.Strings.BYO());
                foreach (ComponentType type in ShapeBuilder2.Items)
                {
                    builder.AppendLine(Resources.Strings.BYC() + type.Identifier + Resources.Strings.jo() + type.Title + Resources.Strings.eg()
                        + string.Join(Resources.Strings.dr(), type.Items.Select(column => column.Id)));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads a dimension table for one family from an image. An empty familyId leaves the
        /// family open, so the prompt lists all types and ParseCatalogText takes the family from
        /// the reply. onStatus gets the provider, model and image size before the blocking request.
        /// On success the returned object is the one ParseCatalogText built, with Segundos and
        /// Bruto copied in.
        /// </summary>
        public static CatalogoLido ExtractCatalogFromImage(byte[] image, string familyId, Provedor provider, string model, string credential, string baseUrl,
            CancellationToken cancellation,
            Func<HttpRequestMessage, CancellationToken, Task<Tuple<int, string>>> send = null,
            Func<HttpRequestMessage, CancellationToken, Task<ResourceCloser>> openStream = null,
            Action<string> onStatus = null)
        {
            CatalogoLido result = new CatalogoLido();
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // An unknown familyId also gives null here and falls back to the all-types prompt;
                // ParseCatalogText later reports that id as an error.
                ComponentType family = string.IsNullOrEmpty(familyId) ? null : ShapeBuilder2.FindItemByName(familyId);
                RequestOptions options = CreateRequestOptions(provider, model, credential, baseUrl, DescribeFamily(family), send, openStream, null, null, Resources.Strings.BXt());
                string mimeType, sizeInfo;
                // Throws ArgumentException for a null, empty or oversized image, which ends up in
                // the generic catch with its type name in Erro.
                string imageData = ResizeImageToBase64(image, out mimeType, out sizeInfo);
                if (onStatus != null)
                    onStatus(Resources.Strings.BYo() + ProviderSettings.AllModelNames[(int)provider] + Resources.Strings.gL() + model
                             + Resources.Strings.eF() + sizeInfo + Resources.Strings.BhS());
                string response = options.A(Resources.Strings.BYP(), imageData, mimeType, cancellation).GetAwaiter().GetResult();
                // Stored on result first, so a failure inside ParseCatalogText still returns the
                // raw reply.
                result.Bruto = response ?? Resources.Strings.q();
                CatalogoLido parsed = ParseCatalogText(response, familyId);
                parsed.Segundos = watch.Elapsed.TotalSeconds;
                parsed.Bruto = result.Bruto;
                return parsed;
            }
            catch (OperationCanceledException)
            {
                result.Erro = Resources.Strings.BNI();
            }
            catch (ConfigException ex)
            {
                result.Erro = ex.Message;
            }
            catch (Exception ex)
            {
                result.Erro = ex.GetType().Name + Resources.Strings.eg() + ex.Message;
            }
            result.Segundos = watch.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>
        /// Validates a JSON reply into a Stackup table for one family. Warnings are collected in
        /// Avisos, and Erro is set on failure. A familyId passed by the caller wins over the family
        /// named in the reply, with a warning when they differ. Columns, rows, cells and items are
        /// checked as described below.
        /// </summary>
        public static CatalogoLido ParseCatalogText(string response, string familyId)
        {
            CatalogoLido result = new CatalogoLido();
            Dictionary<string, object> values = ParseJsonObject(response);
            if (values == null)
            {
                result.Erro = Resources.Strings.BYp();
                return result;
            }
            string id = !string.IsNullOrEmpty(familyId) ? familyId : ReadDictionaryString(values, Resources.Strings.agB());
            ComponentType family = ShapeBuilder2.FindItemByName(id);
            if (family == null)
            {
                result.Erro = Resources.Strings.BYQ() + id + Resources.Strings.BYq();
                return result;
            }
            // The reply's family is only compared here; the caller's family is the one actually
            // used.
            if (!string.IsNullOrEmpty(familyId) && ReadDictionaryString(values, Resources.Strings.agB()).Length > 0
                && ReadDictionaryString(values, Resources.Strings.agB()) != familyId)
            {
                result.Avisos.Add(Resources.Strings.BYR() + ReadDictionaryString(values, Resources.Strings.agB()) + Resources.Strings.BYr()
                                  + family.Title + Resources.Strings.Lt());
            }
            result.Modelo = family.Identifier;
            Geometry.Stackup table = new Geometry.Stackup
            {
                Name = family.Identifier,
                Code = Resources.Strings.BYS(),
                Title = ReadDictionaryString(values, Resources.Strings.BhG())
            };
            object sequences;
            // Sequence entries go through ParseCatalogEntry without the duplicate-prefix filtering
            // that ParseCatalogEntries applies.
            if (values.TryGetValue(Resources.Strings.BYs(), out sequences) && sequences is object[] sequenceItems)
                table.Sequences = sequenceItems.Select(ParseCatalogEntry).Where(entry => entry != null).ToList();
            string key = ReadDictionaryString(values, Resources.Strings.BFF());
            // Falls back to the first default key when the reply's key is missing or unknown, so
            // DefaultKeys must not be empty.
            string familyName = family.DefaultKeys.Contains(key) ? key : family.DefaultKeys[0];
            // A column is kept when it applies to at least one combination of alias and option.
            // Aliases come from EmptyOptions, or a single q() when there are none. Options come
            // from GetOptions(familyName), or q() when that is empty, and Source is q() when
            // familyName is yx(). Two aliases and three options test up to six contexts per
            // column.
            List<ColumnFormula> columns = family.Items.Where(column =>
                (family.EmptyOptions.Length != 0 ? family.EmptyOptions : new string[] { Resources.Strings.q() }).Any(alias =>
                    family.GetOptions(familyName).DefaultIfEmpty(Resources.Strings.q()).Any(option =>
                        column.IsApplicable(new EvaluationContext
                        {
                            Name = family.Identifier,
                            Code = alias,
                            Type = option,
                            Source = familyName == Resources.Strings.yx() ? Resources.Strings.q() : familyName
                        })))).ToList();
            object rows;
            if (values.TryGetValue(Resources.Strings.BYT(), out rows) && rows is object[] rowItems)
            {
                // Rows that are not JSON objects are skipped without a warning.
                foreach (Dictionary<string, object> row in rowItems.OfType<Dictionary<string, object>>())
                {
                    Sheet sheet = new Sheet();
                    object raw;
                    double? thickness = ResponseParser.ToNumber(row.TryGetValue(Resources.Strings.Zc(), out raw) ? raw : null);
                    // A thickness that is missing or outside 0 < t ≤ 2000 becomes 0, which
                    // triggers a warning further down.
                    sheet.Thickness = thickness > 0d && thickness <= 2000d ? thickness.Value : 0d;
                    Dictionary<string, object> dimensions = row.TryGetValue(Resources.Strings.BRD(), out raw) ? raw as Dictionary<string, object> : null;
                    foreach (ColumnFormula column in columns)
                    {
                        // Every kept column first gets a null value and a q() label, so absent or
                        // rejected cells still count as empty slots.
                        sheet.Overrides[column.Id] = null;
                        sheet.Labels[column.Id] = Resources.Strings.q();
                        object cell;
                        if (dimensions != null && dimensions.TryGetValue(column.Id, out cell) && cell != null)
                        {
                            double? measure;
                            string label;
                            // A cell is either an object with a BPO() number and a Blr() label, or
                            // a bare number, which has no label.
                            Dictionary<string, object> cellValues = cell as Dictionary<string, object>;
                            if (cellValues != null)
                            {
                                object inner;
                                measure = ResponseParser.ToNumber(cellValues.TryGetValue(Resources.Strings.BPO(), out inner) ? inner : null);
                                label = ReadDictionaryString(cellValues, Resources.Strings.Blr()).Trim();
                            }
                            else
                            {
                                measure = ResponseParser.ToNumber(cell);
                                label = Resources.Strings.q();
                            }
                            // Measures outside 0 < m ≤ 50000 are dropped without a warning. An
                            // in-range measure without a label only produces a warning, and its
                            // slot stays empty.
                            if (measure.HasValue && !(measure <= 0d || measure > 50000d))
                            {
                                if (label.Length == 0)
                                {
                                    result.Avisos.Add(Resources.Strings.BHe() + sheet.Thickness.ToString() + Resources.Strings.BiX()
                                                      + column.Template + Resources.Strings.BYt());
                                }
                                else
                                {
                                    // Stored rounded to two decimals, so 12.3456 becomes 12.35;
                                    // the label is cut to 40 characters.
                                    sheet.Overrides[column.Id] = Math.Round(measure.Value, 2);
                                    sheet.Labels[column.Id] = label.Length > 40 ? label.Substring(0, 40) : label;
                                }
                            }
                        }
                    }
                    if (dimensions != null)
                    {
                        // Keys the family does not know raise a warning for each row. Keys of
                        // known columns that were filtered out above are ignored without one.
                        foreach (string unknown in dimensions.Keys.Where(name => family.FindById(name) == null))
                            result.Avisos.Add(Resources.Strings.BYU() + unknown + Resources.Strings.BYu() + family.Title + Resources.Strings.BYV());
                    }
                    object items;
                    if (row.TryGetValue(Resources.Strings.BYI(), out items) && items is object[] itemList)
                        sheet.Items = itemList.Select(ParseCatalogEntry).Where(entry => entry != null).ToList();
                    // Counts the null slots across all rows, covering absent, out-of-range and
                    // unlabelled cells.
                    result.CotasVazias += sheet.Overrides.Count(pair => !pair.Value.HasValue);
                    // The row's BYv() label is kept outside the Sheet, keyed by the sheet object.
                    result.RotuloLinha[sheet] = ReadDictionaryString(row, Resources.Strings.BYv());
                    if (sheet.Thickness <= 0d)
                        result.Avisos.Add(Resources.Strings.BYW() + ReadDictionaryString(row, Resources.Strings.BYv()) + Resources.Strings.BYw());
                    table.Sheets.Add(sheet);
                }
            }
            object notes;
            if (values.TryGetValue(Resources.Strings.BHb(), out notes) && notes is object[] noteItems)
            {
                // Only the first 10 notes are copied into the warnings.
                foreach (object note in noteItems.Take(10))
                    result.Avisos.Add(Resources.Strings.BpU() + Convert.ToString(note, Invariant));
            }
            // Modelo and Avisos stay filled even when this error is returned.
            if (table.Sheets.Count == 0)
            {
                result.Erro = Resources.Strings.BYX();
                return result;
            }
            result.Tabela = table;
            return result;
        }

        /// <summary>
        /// A null dictionary, a missing key and a null value all give q(); other values are
        /// formatted with the invariant culture.
        /// </summary>
        internal static string ReadDictionaryString(Dictionary<string, object> values, string key)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null) return Resources.Strings.q();
            return Convert.ToString(value, Invariant);
        }
    }
}
