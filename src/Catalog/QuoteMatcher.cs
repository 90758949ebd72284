/*
 * Turns free-text descriptions or AI responses into ValueRecord commands and applies them to a
 * copy of an EvaluationContext, producing an ItemGroup. ParseQuoteLines splits the text into lines
 * and classifies each one as a tolerance, key, unit, label or element-value change, using
 * FindBestMatch to pick the element. RequestQuote sends the request to AssistantService with
 * FormatSummary as context, then ParseResponse and ReadItems build records from the JSON reply.
 * Either list then goes to ApplyLines, which applies the records in order to context.Clone(),
 * listing changes in Items and rejections in Tags. FormatSummary and ApplyLines both read current
 * element values through CurrentValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ALVARIX.Norralin.Assistente;
using Resources;
using Hydraulics;
using Charting;
using Analysis;

namespace Catalog;

/// <summary>Helpers do assistente ALVARIX: parsing de descritivo, resumo do estado para a IA
/// e motor que converte as instrucoes em uma NOVA sugestao do rascunho.</summary>
internal static class QuoteMatcher
{
    /// <summary>
    /// All number parsing and formatting goes through the invariant culture, so the decimal
    /// separator does not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    // Tokens que nao sao nomes de elementos: acabam nos comandos, mas nao devem ser casados como
    // elementos da descricao.
    private static readonly HashSet<string> IgnoredTokens = new()
    {
        Strings.yQ(), Strings.yq(), Strings.yR(), Strings.BNi(), Strings.BNJ(), Strings.BNj(), Strings.aEd(),
        Strings.BNK(), Strings.yv(), Strings.BNk(), Strings.akt(), Strings.BNL(), Strings.BNl(), Strings.BNM(),
        Strings.BNm(), Strings.Blq(), Strings.BNN(), Strings.BNn(), Strings.BNO(),
    };

    /// <summary>
    /// Shared words: a match on one of these scores 1 instead of 2 in FindBestMatch, never
    /// qualifies an entry on its own, and turns off the prefix tie-break when present in the text.
    /// </summary>
    private static readonly string[] GenericTokens =
    {
        Strings.BNo(), Strings.BNP(), Strings.asr(), Strings.BNp(), Strings.BNQ(), Strings.BNq(), Strings.BNR(),
    };

    /// <summary>Normaliza o texto para comparar contra o Id ("_" vira espaco).</summary>
    private static string NormalizeText(string? text) => ResponseParser.NormalizeKey(text ?? Strings.q()).Replace('_', ' ');

    /// <summary>Fatia o texto em palavras descartando tokens vazios e tokens-comando.</summary>
    private static List<string> Tokenize(string? text) => Regex.Split(NormalizeText(text), Strings.auz()).Where(t => t.Length > 0 && !IgnoredTokens.Contains(t)).ToList();

    /// <summary>Le um numero que pode vir em estilo regional ("500,67" ou "500.67"): normaliza a
    /// virgula e parseia invariante. Nulo se nao for um numero.</summary>
    private static double? ParseNumber(string? text)
        => double.TryParse(text!.Replace(',', '.'), NumberStyles.Float, Invariant, out var value) ? value : null;

    /// <summary>Resolve a qual elemento o texto se refere: cada elemento pontua 2 por palavra
    /// especifica e 1 por palavra generica em comum com o texto; so conta quem bate em alguma
    /// palavra especifica. Devolve o de maior pontuacao; em empate, se o texto nao tem palavras
    /// genericas, desempata pelo Id prefixado. Indeterminado -> nulo.</summary>
    public static ColumnFormula? FindBestMatch(ComponentType type, string text, EvaluationContext? context = null)
    {
        // With no context supplied, one is built with fixed arguments so the applicable entries
        // can still be listed.
        var applicable = type.GetApplicable(context ?? ShapeBuilder2.CreateEvaluation(type, 25, null, null, null, 0.0));
        var entries = applicable.ToList();
        // Tokens go into a set, so a word repeated in the text counts only once toward any entry's
        // score.
        var tokens = new HashSet<string>(Tokenize(text).Select(t => t == Strings.BYh() ? Strings.BYh() : t));
        // Text containing the Strings.aTL() token also matches entries that use Strings.BmD().
        if (tokens.Contains(Strings.aTL())) tokens.Add(Strings.BmD());
        var bestScore = 0;
        var best = new List<ColumnFormula>();
        foreach (var entry in entries)
        {
            // Words come from both the template and the Id and are de-duplicated, so a word
            // present in both counts once.
            var words = Tokenize(entry.Template).Concat(Tokenize(entry.Id.Replace('_', ' '))).Distinct().ToList();
            // Example: an entry with words {a, b, g}, where only g is generic, against text
            // containing a and g scores 1*2 + 1 = 3.
            var score = words.Count(w => tokens.Contains(w) && !GenericTokens.Contains(w)) * 2 + words.Count(w => tokens.Contains(w) && GenericTokens.Contains(w));
            var specific = words.Count(w => tokens.Contains(w) && !GenericTokens.Contains(w));
            // Entries that share only generic words are skipped entirely, whatever their score.
            if (specific != 0)
            {
                // A strictly higher score restarts the candidate list, and an equal score adds a
                // tie.
                if (score > bestScore) { bestScore = score; best.Clear(); best.Add(entry); }
                else if (score == bestScore && score > 0) best.Add(entry);
            }
        }
        // A single top scorer wins outright. When no entry has a specific word in common, the list
        // is empty and the method falls through to null.
        if (best.Count == 1) return best[0];
        if (best.Count > 1 && !tokens.Any(t => GenericTokens.Contains(t)))
        {
            // A tie is resolved only if exactly one tied entry starts with the Strings.cNo() or
            // Strings.cNP() prefix. Otherwise the result stays indeterminate.
            var prefixed = best.Where(e => e.Id.StartsWith(Strings.cNo()) || e.Id.StartsWith(Strings.cNP())).ToList();
            if (prefixed.Count == 1) return prefixed[0];
        }
        return null;
    }

    /// <summary>Quebra o descritivo em comandos: tolerancia, chave, unidade, rotulo ou alteracao
    /// de valor (percentual, absoluto ou incremento) de um elemento do modelo. O que nao casa
    /// vai para <paramref name="unmatched"/>.</summary>
    public static List<ValueRecord> ParseQuoteLines(string text, ComponentType type, out List<string> unmatched, EvaluationContext? context = null)
    {
        // The unmatched list is assigned first so that it is valid even on the early return.
        unmatched = new List<string>();
        var records = new List<ValueRecord>();
        // A null type or blank text gives an empty list and no unmatched lines.
        if (type == null || string.IsNullOrWhiteSpace(text)) return records;
        // Lines come from splitting on the Strings.Bmd() pattern. Each piece is trimmed, and empty
        // pieces are skipped.
        foreach (var part in Regex.Split(text, Strings.Bmd()))
        {
            var line = part.Trim();
            if (line.Length == 0) continue;
            var normalized = NormalizeText(line);
            var handled = false;
            // The tolerance check is independent of the checks below, so one line can produce a
            // tolerance record and other records as well.
            var toleranceMatch = Regex.Match(normalized, Strings.BmE());
            if (toleranceMatch.Success)
            {
                records.Add(new ValueRecord { Tolerance = ParseNumber(toleranceMatch.Groups[1].Value), Code = line });
                handled = true;
            }
            // Key detection runs only when the type offers more than one default key. Core's
            // result must also be one of those keys.
            var key = type.DefaultKeys.Length > 1 ? Core(normalized) : null;
            // Key and the two unit checks are exclusive: a unit is considered only if no key
            // matched, and only if the type offers that option.
            if (key != null && type.DefaultKeys.Contains(key))
            {
                records.Add(new ValueRecord { Notes = key, Code = line });
                handled = true;
            }
            else if (type.DefaultOptions.Contains(Strings.Bme()) && Regex.IsMatch(normalized, Strings.BmF()))
            {
                records.Add(new ValueRecord { Unit = Strings.Bme(), Code = line });
                handled = true;
            }
            else if (type.DefaultOptions.Contains(Strings.Bmf()) && Regex.IsMatch(normalized, Strings.BmG()))
            {
                records.Add(new ValueRecord { Unit = Strings.Bmf(), Code = line });
                handled = true;
            }
            // The raw line is passed because FindBestMatch normalizes and tokenizes the text
            // itself.
            var entry = FindBestMatch(type, line, context);
            var explicitLabel = Regex.IsMatch(normalized, Strings.Bmg());
            var label = type.EmptyOptions.FirstOrDefault(o => Regex.IsMatch(normalized, Strings.M() + o));
            // A label wins when no element matched, or when explicit label wording is present
            // without the Strings.BmH() pattern. The entry is then cleared so the same line does
            // not also change a value.
            if (label != null && (entry == null || explicitLabel && !Regex.IsMatch(normalized, Strings.BmH())))
            {
                records.Add(new ValueRecord { Label = label, Code = line });
                handled = true;
                entry = null;
            }
            if (entry != null)
            {
                // The direction flags decide how the number found is interpreted below.
                var increase = Regex.IsMatch(normalized, Strings.Bmh());
                var decrease = Regex.IsMatch(normalized, Strings.BmI());
                var record = new ValueRecord { Name = entry.Id, Code = line };
                var percent = Regex.Match(normalized, Strings.Bmi());
                var absolute = Regex.Match(normalized, Strings.BmJ());
                var delta = Regex.Match(normalized, Strings.Bmj());
                // A percentage becomes a multiplier in MaxValue. For example, 10 becomes 1.1, or
                // 0.9 with a decrease word. An unparsable number becomes 0, which gives a
                // multiplier of 1.
                if (percent.Success)
                {
                    var amount = ParseNumber(percent.Groups[1].Value).GetValueOrDefault();
                    record.MaxValue = decrease ? 1 - amount / 100 : 1 + amount / 100;
                }
                else if (absolute.Success && !(increase || decrease) || absolute.Success && normalized.Contains(Strings.BmK()))
                    record.MinValue = ParseNumber(absolute.Groups[1].Value) * UnitFactor(absolute.Groups[2].Value);
                else if (delta.Success && (increase || decrease))
                    record.DefaultValue = (decrease ? -1.0 : 1.0) * ParseNumber(delta.Groups[1].Value) * UnitFactor(delta.Groups[2].Value);
                else if (delta.Success)
                    record.MinValue = ParseNumber(delta.Groups[1].Value) * UnitFactor(delta.Groups[2].Value);
                else if (increase)
                    record.MaxValue = 1.1;
                else if (decrease)
                    record.MaxValue = 0.9;
                else
                {
                    // A matched element with no usable amount is reported with a suffix. The
                    // continue skips the check at the end, so the line is not listed twice, but
                    // any tolerance, key or unit records it produced are kept.
                    unmatched.Add(line + Strings.Bmk());
                    continue;
                }
                records.Add(record);
                handled = true;
            }
            // Lines that produced no record at all are reported verbatim.
            if (!handled) unmatched.Add(line);
        }
        return records;
    }

    /// <summary>
    /// Returns the key of the first pattern that matches, tested in a fixed order, or null when
    /// none match. Callers still check the result against the type's DefaultKeys.
    /// </summary>
    public static string? Core(string text)
    {
        if (Regex.IsMatch(text, Strings.BmL())) return Strings.tD();
        if (Regex.IsMatch(text, Strings.Bml())) return Strings.tA();
        if (Regex.IsMatch(text, Strings.BmM())) return Strings.Bmm();
        if (Regex.IsMatch(text, Strings.BmN())) return Strings.yx();
        return null;
    }

    /// <summary>Aplica os comandos sobre uma copia do estado: o que muda vai para os itens, o que
    /// nao pode ser aplicado vai para as observacoes.</summary>
    public static ItemGroup ApplyLines(ComponentType type, EvaluationContext context, IEnumerable<ValueRecord> lines, string? sourceText = null)
    {
        // All changes go to the cloned context held in result.Source. Records are applied in
        // order, so a key change earlier in the batch affects the unit and element checks that
        // follow.
        var result = new ItemGroup { Source = context.Clone() };
        var target = result.Source;
        foreach (var line in lines)
        {
            // Only the first non-null field is used, in the order Tolerance, Notes, Unit, Label,
            // then Name. A record carrying several fields applies just the first one.
            if (line.Tolerance.HasValue)
            {
                var value = line.Tolerance.Value;
                // When source text is given, the tolerance must appear in the normalized text,
                // formatted with Strings.KP(). A value not found there is rejected with a tag
                // instead of being applied.
                if (sourceText != null && !Regex.IsMatch(NormalizeText(sourceText), Strings.M() + Regex.Escape(value.ToString(Strings.KP(), Invariant)) + Strings.M()))
                    result.Tags.Add(Strings.BHe() + value.ToString(Strings.KP(), Invariant) + Strings.Bmn() + value.ToString(Strings.KP(), Invariant) + Strings.BmO());
                else if (!(value > 0) || !(value <= 2000))
                    result.Tags.Add(Strings.Bmo() + value.ToString(Strings.KP(), Invariant));
                else if (Math.Abs(value - target.Value) > 1e-9)
                {
                    // A changed tolerance resets the per-element overrides and messages, so every
                    // element falls back to its formula.
                    result.Items.Add(Strings.BmP() + target.Value.ToString(Strings.KP(), Invariant) + Strings.cG() + value.ToString(Strings.KP(), Invariant) + Strings.Bmp());
                    target.Value = value;
                    target.IsSet = true;
                    target.Variables.Clear();
                    target.Messages.Clear();
                }
            }
            else if (line.Notes != null)
            {
                // Strings.q() and Strings.yx() stand for the same key: q() in Notes maps to yx()
                // here, and yx() is stored back as q() in Source.
                var key = line.Notes == Strings.q() ? Strings.yx() : line.Notes;
                if (!type.DefaultKeys.Contains(key))
                    result.Tags.Add(Strings.BmQ() + type.Title.ToLowerInvariant() + Strings.Bmq() + line.Notes + Strings.BmR() + string.Join(Strings.dr(), type.DefaultKeys.Select(type.GetDisplayName)) + Strings.dt());
                else
                {
                    var current = string.IsNullOrEmpty(target.Source) ? Strings.yx() : target.Source;
                    if (current != key)
                    {
                        result.Items.Add(Strings.Bmr() + type.GetDisplayName(current) + Strings.cG() + type.GetDisplayName(key) + Strings.BmS());
                        target.Source = key == Strings.yx() ? Strings.q() : key;
                        target.Variables.Clear();
                        target.Messages.Clear();
                        // If the current option is not offered under the new key, it becomes the
                        // key's first option, or Strings.q() if there is none.
                        if (!type.GetOptions(key).Contains(target.Type))
                            target.Type = type.GetOptions(key).FirstOrDefault() ?? Strings.q();
                    }
                }
            }
            else if (line.Unit != null)
            {
                // The unit must be offered under the current key, including a key changed earlier
                // in the same batch.
                if (!type.GetOptions(string.IsNullOrEmpty(target.Source) ? Strings.yx() : target.Source).Contains(line.Unit))
                    result.Tags.Add(Strings.BmQ() + type.Title.ToLowerInvariant() + Strings.Bms() + line.Unit + Strings.BmT());
                else if (target.Type != line.Unit)
                {
                    result.Items.Add(Strings.Bmt() + target.Type + Strings.cG() + line.Unit);
                    target.Type = line.Unit;
                }
            }
            else if (line.Label != null)
            {
                // A label outside EmptyOptions is rejected, and the rejection lists the valid
                // labels when there are any.
                if (!type.EmptyOptions.Contains(line.Label))
                    result.Tags.Add(Strings.BmQ() + type.Title.ToLowerInvariant() + Strings.BmU() + line.Label + Strings.BmT() + (type.EmptyOptions.Length != 0 ? Strings.Bmu() + string.Join(Strings.dr(), type.EmptyOptions) + Strings.dt() : Strings.q()));
                else if (target.Code != line.Label)
                {
                    result.Items.Add(Strings.BmV() + target.Code + Strings.cG() + line.Label);
                    target.Code = line.Label;
                }
            }
            else
            {
                // The element is looked up among entries applicable to the current target. It
                // matches by Id (case-insensitive) or by normalized Template or RenderTemplate.
                var entry = type.GetApplicable(target).FirstOrDefault(e =>
                    string.Equals(e.Id, line.Name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(NormalizeText(e.Template), NormalizeText(line.Name), StringComparison.Ordinal)
                    || string.Equals(NormalizeText(e.RenderTemplate), NormalizeText(line.Name), StringComparison.Ordinal));
                if (entry == null)
                {
                    result.Tags.Add(Strings.Bmv() + line.Name + Strings.BmR() + string.Join(Strings.dr(), type.GetApplicable(target).Select(e => e.Template)) + Strings.dt());
                    continue;
                }
                var current = CurrentValue(entry, target);
                // MinValue is an absolute target. Otherwise the current value is multiplied by
                // MaxValue, or else DefaultValue is added to it; a null factor makes each step
                // null. Example: current 200 with MaxValue 0.9 gives 180, and with DefaultValue
                // -50 gives 150.
                var next = line.MinValue ?? (current * line.MaxValue ?? current + line.DefaultValue);
                if (!next.HasValue)
                {
                    // All three amounts were null, or the parsed number was unparsable, so nothing
                    // can be computed.
                    result.Tags.Add(entry.Template + Strings.BmW());
                    continue;
                }
                // The new value is rounded to one decimal and must fall in (0, 50000].
                var rounded = Math.Round(next.Value, 1);
                if (!(rounded > 0) || rounded > 50000)
                {
                    result.Tags.Add(entry.Template + Strings.eg() + rounded.ToString(Strings.KP(), Invariant) + Strings.Bmw() + 50000d.ToString(Strings.i(), Invariant) + Strings.BmX());
                    continue;
                }
                // Values within 1e-9 of the current one are neither stored nor reported.
                if (!(Math.Abs(rounded - current) < 1e-9))
                {
                    // The stored override is what CurrentValue reads on later lookups.
                    target.Variables[entry.Id] = rounded;
                    target.Messages[entry.Id] = Strings.Bmx();
                    result.Items.Add(entry.Template + Strings.eg() + current.ToString(Strings.KP(), Invariant) + Strings.cG() + rounded.ToString(Strings.KP(), Invariant) + Strings.IG());
                }
            }
        }
        return result;
    }

    /// <summary>
    /// A stored override is used only when positive; otherwise the entry's formula is evaluated
    /// on the context.
    /// </summary>
    static double CurrentValue(ColumnFormula entry, EvaluationContext context)
    {
        // Zero or negative overrides are ignored, and the entry's formula is evaluated instead.
        return context.GetVariable(entry.Id) > 0 ? context.GetVariable(entry.Id) : entry.Evaluate(context);
    }

    /// <summary>Resumo do estado atual (elementos, chaves, opcoes e rotulos) enviado junto ao pedido.</summary>
    public static string FormatSummary(ComponentType type, EvaluationContext context)
    {
        // One line per applicable entry, showing its Id, template and current value, with
        // overrides taken into account.
        var entries = string.Join(Strings.Lz(), type.GetApplicable(context).Select(e => Strings.BYC() + e.Id + Strings.eg() + e.Template + Strings.jo() + CurrentValue(e, context).ToString(Strings.KP(), Invariant) + Strings.IG()));
        var source = string.IsNullOrEmpty(context.Source) ? Strings.yx() : context.Source;
        // The key section appears only when there is more than one key. Options are listed for the
        // current key, and labels are listed only when the type has some.
        return Strings.BmY() + type.Title + Strings.Bmy() + context.Value.ToString(Strings.KP(), Invariant) + Strings.BmZ() + entries + Strings.Lz()
            + (type.DefaultKeys.Length > 1 ? Strings.Bmz() + string.Join(Strings.dr(), type.DefaultKeys) + Strings.fc() + source + Strings.BNA() : Strings.q())
            + (type.GetOptions(source).Length != 0 ? Strings.BNa() + string.Join(Strings.dr(), type.GetOptions(source)) + Strings.fc() + context.Type + Strings.BNA() : Strings.q())
            + (type.EmptyOptions.Length != 0 ? Strings.BNB() + string.Join(Strings.dr(), type.EmptyOptions) + Strings.fc() + context.Code + Strings.BNA() : Strings.q())
            + Strings.BNb();
    }

    /// <summary>Le a resposta da IA: extrai o objeto JSON, o resumo e a lista de comandos.</summary>
    public static List<ValueRecord>? ParseResponse(string response, out string summary, out string? error)
    {
        // Outputs are initialized first so they are defined on every return path.
        summary = Strings.q();
        error = null;
        var json = ResponseParser.ExtractJsonObject(response);
        if (json == null)
        {
            error = Strings.BNC();
            return null;
        }
        Dictionary<string, object>? root;
        try
        {
            // Any deserialization failure is caught and reported with its message, not thrown.
            root = new JsonSerializer().Deserialize(json) as Dictionary<string, object>;
        }
        catch (Exception ex)
        {
            error = Strings.BgO() + ex.Message;
            return null;
        }
        // A JSON value that is not an object also yields null with an error.
        if (root == null)
        {
            error = Strings.BNc();
            return null;
        }
        if (root.TryGetValue(Strings.BFJ(), out var summaryValue) && summaryValue != null)
            summary = Convert.ToString(summaryValue, Invariant) ?? Strings.q();
        // A missing items field produces an empty list, not null. Null is reserved for the error
        // paths above.
        return ReadItems(root.TryGetValue(Strings.BND(), out var items) ? items : null);
    }

    public static List<ValueRecord> ReadItems(object? items)
    {
        var result = new List<ValueRecord>();
        // A string is enumerable too, so it is excluded explicitly. Anything that is not a list
        // gives an empty result.
        if (items is not IEnumerable list || items is string) return result;
        foreach (var item in list)
        {
            var fields = item as Dictionary<string, object>;
            // Entries that are not JSON objects are skipped silently.
            if (fields == null) continue;

            string? ReadText(string key) => fields.TryGetValue(key, out var value) && value != null ? Convert.ToString(value, Invariant) : null;
            double? ReadNumber(string key) => fields.TryGetValue(key, out var value) && value != null ? ResponseParser.ToNumber(value) : null;

            var record = new ValueRecord
            {
                Name = ReadText(Strings.BNd()),
                MinValue = ReadNumber(Strings.BNE()),
                MaxValue = ReadNumber(Strings.BNe()),
                DefaultValue = ReadNumber(Strings.BNF()),
                Unit = ReadText(Strings.BNf()),
                Label = ReadText(Strings.BNG()),
                Notes = ReadText(Strings.BFF()),
                Tolerance = ReadNumber(Strings.Zc()),
                Code = new JsonSerializer().Serialize(fields),
            };
            // An item with only numeric amounts and no name, unit, label, key or tolerance is
            // dropped.
            if (record.Name != null || record.Unit != null || record.Label != null || record.Notes != null || record.Tolerance.HasValue)
                result.Add(record);
        }
        return result;
    }

    /// <summary>Envia o pedido do usuario com o resumo do estado atual e le os comandos devolvidos.</summary>
    public static List<ValueRecord>? RequestQuote(
        ComponentType type, EvaluationContext context, string request, Provedor provider, string model, string apiKey, string endpoint,
        CancellationToken cancellationToken, out string summary, out string? error,
        Func<HttpRequestMessage, CancellationToken, Task<Tuple<int, string>>>? send = null)
    {
        summary = Strings.q();
        error = null;
        try
        {
            // The state summary goes in as context, and the trimmed request is wrapped in fixed
            // text. The async call is awaited synchronously, so this blocks the calling thread.
            // The optional send delegate is passed through to AssistantService.
            var response = AssistantService.CreateRequestOptions(provider, model, apiKey, endpoint, FormatSummary(type, context), send, null, null, null, Strings.BNg())
                .A(Strings.BNH() + request.Trim() + Strings.BNh(), null, null, cancellationToken)
                .GetAwaiter()
                .GetResult();
            return ParseResponse(response, out summary, out error);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets a fixed message, and configuration errors pass their own message
            // through. Any other exception is reported as its type name plus message. All of these
            // return null.
            error = Strings.BNI();
        }
        catch (ConfigException ex)
        {
            error = ex.Message;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + Strings.eg() + ex.Message;
        }
        return null;
    }

    /// <summary>
    /// Strings.aeA() scales by 10 and Strings.Df() by 1000. Any other unit, including an empty
    /// captured group, leaves the number unchanged.
    /// </summary>
    internal static double UnitFactor(string unit) => unit == Strings.aeA() ? 10 : unit == Strings.Df() ? 1000 : 1;

    /// <summary>
    /// Plain data holder for a catalog item. Prices and Aliases start as empty lists, Unit and
    /// Description start as Strings.q(), and Code has no initial value.
    /// </summary>
    internal sealed class CatalogEntry
    {
        public string Code;
        public bool IsActive;
        public double BasePrice;
        public List<Options2> Prices = new();
        public List<string> Aliases = [];
        public string Unit = Strings.q();
        public string Description = Strings.q();
    }
}
