/*
 * Asks a language model to plan edits to an existing Revit family and parses its reply into a
 * CatalogEntry. RequestFamilyEdit builds a prompt from the user's request and a serialized summary
 * of the document, then sends it through a RequestContext that wraps the configured client. It
 * extracts the JSON object from the reply and reads its fields into the entry. Errors inside the
 * request end up in Code rather than being thrown, and the elapsed time is recorded and logged.
 */
using Analysis;
using Charting;
using Hydraulics;
using ALVARIX.Norralin;
using ALVARIX.Norralin.Assistente;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CatalogEntry = Catalog.QuoteMatcher.CatalogEntry;

namespace Catalog;

internal static class FamilyEditService
{

    /// <summary>
    /// Tells the model to answer only with a JSON object holding a list of edit actions and a short
    /// explanation, using only names and numbers found in the family summary.
    /// </summary>
    public const string SystemPrompt = "Você ajuda a editar uma FAMÍLIA do Revit já existente (ALVARIX Hidráulico). Você recebe o retrato da família (parâmetros com valores do tipo atual,\nbloqueios para remover, tipos e conectores numerados) e um pedido do usuário. Responda SOMENTE com um objeto JSON:\n{\"acoes\":[...],\"explicacao\":\"frase curta em pt-BR\"}\nAções possíveis (as mesmas de editar_familia):\n- {\"acao\":\"remover_parametro\",\"nome\":\"...\"}\n- {\"acao\":\"renomear_parametro\",\"nome\":\"...\",\"novo\":\"...\"}\n- {\"acao\":\"renomear_tipo\",\"nome\":\"...\",\"novo\":\"...\"}\n- {\"acao\":\"definir_valor\",\"nome\":\"...\",\"valor\":\"...\",\"tipo\":\"(vazio = tipo atual, * = todos, ou o nome do tipo)\"}  (comprimento em mm)\n- {\"acao\":\"criar_parametro\",\"nome\":\"...\",\"tipo_dado\":\"comprimento|numero|texto|sim_nao\",\"instancia\":false,\"valor\":\"...\"}\n- {\"acao\":\"corrigir_conector\",\"conector\":N,\"sistema\":\"af|aq|esgoto|ventilacao|pluvial|reuso|incendio|gas|outro\",\"dn\":mm,\"descricao\":\"...\"}\n- {\"acao\":\"remover_conector\",\"conector\":N}\nRegras: use só nomes e números que existem no retrato; não remova o que tem bloqueio; DN só o que o usuário informou no pedido; não invente medidas.\nSe o pedido não for possível, devolva {\"acoes\":[],\"explicacao\":\"motivo\"}.";
    /// <summary>
    /// A new serializer is built for each call, with the length limit raised to 16 MiB and nesting
    /// depth set to 64.
    /// </summary>
    static JsonSerializer CreateSerializer()
    {
        JsonSerializer serializer = new JsonSerializer();
        serializer.SetMaxJsonLength(16777216);
        serializer.SetMaxRecursionDepth(64);
        return serializer;
    }
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Always returns an entry; a null document or blank request returns at once with only Code
    /// set.
    /// </summary>
    public static CatalogEntry RequestFamilyEdit(ProjectDocument document, string request, Provedor provider, string model, string apiKey,
        string baseUrl, CancellationToken cancellationToken, Func<HttpRequestMessage, CancellationToken,
        Task<Tuple<int, string>>> sendOverride = null, Func<HttpRequestMessage, CancellationToken,
        Task<ResourceCloser>> streamOverride = null, Action<int> progress = null)
    {
        RequestContext context = new RequestContext();
        context.CancellationToken = cancellationToken;
        CatalogEntry result = new CatalogEntry();
        Stopwatch stopwatch = Stopwatch.StartNew();
        if (document == null || string.IsNullOrWhiteSpace(request))
        {
            result.Code = Resources.Strings.BNr();
            return result;
        }
        // The client options are built before the try block, so an exception here reaches the
        // caller and skips the call log.
        context.Client = AssistantService.CreateRequestOptions(provider, model, apiKey, baseUrl, Resources.Strings.BNS(), sendOverride, streamOverride, progress, null, Resources.Strings.BNg());
        try
        {
            // The trimmed request and the serialized summary sit between fixed resource strings;
            // the summary is built with the argument 300.
            context.Prompt = Resources.Strings.BNs() + request.Trim() + Resources.Strings.BNT() + CreateSerializer().Serialize(document.BuildSummary(300)) + Resources.Strings.BNt();
            // Running the call on the thread pool before blocking keeps its continuations off the
            // caller's synchronization context, which could otherwise deadlock a UI thread.
            string response = Task.Run(() => context.SendPrompt()).GetAwaiter().GetResult();
            result.Description = response ?? Resources.Strings.q();
            // A null reply is treated like an empty one, and a reply with no JSON object leaves
            // data null.
            string json = ResponseParser.ExtractJsonObject(ServiceUrls.ExtractModelFromText(response ?? Resources.Strings.q()));
            Dictionary<string, object> data = json == null ? null : CreateSerializer().Deserialize(json) as Dictionary<string, object>;
            if (data == null)
            {
                result.Code = Resources.Strings.BNU();
            }
            else
            {
                result.Unit = data.ContainsKey(Resources.Strings.BNu())
                    ? Convert.ToString(data[Resources.Strings.BNu()], Invariant) ?? Resources.Strings.q() : Resources.Strings.q();
                // An absent key gives an empty list; ParseRows also receives result.Aliases.
                result.Prices = data.ContainsKey(Resources.Strings.BNV()) ? ImportService.ParseRows(data[Resources.Strings.BNV()], result.Aliases) : new List<Options2>();
                // With no rows, Code gets a message, and Unit is appended after a separator only
                // when it is non-empty.
                if (result.Prices.Count == 0)
                    result.Code = Resources.Strings.BNv()
                        + (result.Unit.Length > 0 ? Resources.Strings.eg() + result.Unit : Resources.Strings.F());
            }
        }
        catch (OperationCanceledException)
        {
            result.Code = Resources.Strings.BNI();
        }
        catch (ConfigException fatal) when (fatal.IsFatal) { result.IsActive = true; result.Code = fatal.Message + Resources.Strings.BNW(); }
        catch (ConfigException error) { result.Code = error.Message; }
        catch (Exception ex)
        {
            result.Code = Resources.Strings.BNw() + ex.GetType().Name + Resources.Strings.eg() + ex.Message;
        }
        finally
        {
            // The elapsed seconds are stored on every path through the try, including cancellation
            // and errors.
            result.BasePrice = stopwatch.Elapsed.TotalSeconds;
        }

        try
        {
            // The log records whether Code is still null, and any logging exception is swallowed
            // so the result is still returned.
            AssistantService.AppendCallLog(provider, model, Resources.Strings.BNX(), result.BasePrice, result.Code == null);
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Holds the client, prompt and token so that SendPrompt can be passed to Task.Run as a
    /// parameterless call.
    /// </summary>
    sealed class RequestContext
    {
        public RequestOptions Client;
        public CancellationToken CancellationToken;
        public string Prompt;
        public RequestContext()
        {
        }
        internal Task<string> SendPrompt()
        {
            return Client.A(Prompt, CancellationToken);
        }
    }
}
