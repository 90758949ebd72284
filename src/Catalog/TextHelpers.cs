/*
 * Compares a catalog of standard system entries with the system types found in a model, then turns
 * the result into a plan of creations and standardizations. BuildReview matches each catalog entry
 * to existing types, first by normalized name and then by equivalents and abbreviation, and fills
 * in a status, candidates, conflicts and a default action. BuildPlan takes the rows whose action
 * is create or standardize and attaches block reasons and warnings. It remembers which target
 * types and names earlier rows have claimed, so the order of the rows changes the outcome.
 * ResolveSystemCode derives a code from a name and classification, and GetEntryWarnings,
 * EffectiveCode and BuildPlan all rely on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Resources;

namespace Catalog;

/// <summary>
/// Lógica pura da revisão de sistemas de água fria/quente contra o catálogo padrão.
/// </summary>
public static class TextHelpers
{
    public const string AddSystemsPrefix = "ADICIONAR_SISTEMAS_";
    public const string ColdWaterClassification = "DomesticColdWater";
    public const string HotWaterClassification = "DomesticHotWater";

    public const string StatusCreate = "criar";
    public const string StatusExists = "já existe";
    public const string StatusEquivalent = "equivalente";
    public const string ActionCreate = "criar";
    public const string ActionStandardize = "padronizar";
    public const string ActionNone = "nada";

    /// <summary>
    /// Pairs a classification key with a display label; ToString returns Label, so a list control
    /// bound to these options shows the label.
    /// </summary>
    public sealed class ClassificationOption
    {
        public string Key;
        public string Label;
        public override string ToString() => Label;
    }

    /// <summary>
    /// Holds eleven options wrapped by AsReadOnly, so adding or removing items throws
    /// NotSupportedException; FindClassification searches it by Key, and GetNewEntryError rejects
    /// any classification that is not found here.
    /// </summary>
    public static readonly IList<ClassificationOption> SystemClassifications = new List<ClassificationOption>
    {
        new() { Key = Strings.aSu(), Label = Strings.BdH() },
        new() { Key = Strings.aSV(), Label = Strings.Bdh() },
        new() { Key = Strings.asK(), Label = Strings.BdI() },
        new() { Key = Strings.ask(), Label = Strings.Bdi() },
        new() { Key = Strings.BDD(), Label = Strings.BdJ() },
        new() { Key = Strings.Bdj(), Label = Strings.BdK() },
        new() { Key = Strings.Bdk(), Label = Strings.BdL() },
        new() { Key = Strings.Bdl(), Label = Strings.BdM() },
        new() { Key = Strings.Bdm(), Label = Strings.BdN() },
        new() { Key = Strings.Bdn(), Label = Strings.BdO() },
        new() { Key = Strings.Bdo(), Label = Strings.BdP() },
    }.AsReadOnly();

    /// <summary>
    /// When GetNewEntryError meets a classification key missing from SystemClassifications, it
    /// looks the key up here and appends the mapped hint to its error message.
    /// </summary>
    public static readonly IDictionary<string, string> ClassificationHints = new Dictionary<string, string>
    {
        { Strings.asL(), Strings.Bdp() },
        { Strings.BdQ(), Strings.Bdq() },
    };

    /// <summary>
    /// Builds twenty read-only catalog entries through Entry; arguments after the color become
    /// Equivalents, so five-argument entries have none and six-argument entries have one.
    /// </summary>
    public static readonly IList<CatalogEntry> StandardCatalog = new List<CatalogEntry>
    {
        Entry(Strings.Ij(), Strings.BdR(), Strings.aSu(), Strings.Bdr(), Strings.BdS()),
        Entry(Strings.Bds(), Strings.BdT(), Strings.aSu(), Strings.Bdt(), Strings.BdU(), Strings.Bdu()),
        Entry(Strings.akw(), Strings.BdV(), Strings.aSV(), Strings.Bdv(), Strings.BdW(), Strings.Bdw()),
        Entry(Strings.BdX(), Strings.Bdx(), Strings.aSV(), Strings.BdY(), Strings.Bdy()),
        Entry(Strings.BdZ(), Strings.Bdz(), Strings.aSu(), Strings.BEA(), Strings.BEa()),
        Entry(Strings.BEB(), Strings.BEb(), Strings.aSu(), Strings.BEC(), Strings.BEc()),
        Entry(Strings.BED(), Strings.BEd(), Strings.asK(), Strings.BEE(), Strings.BEe(), Strings.hr()),
        Entry(Strings.BEF(), Strings.BEf(), Strings.asK(), Strings.BEG(), Strings.BEg()),
        Entry(Strings.BEH(), Strings.Bdi(), Strings.ask(), Strings.BEh(), Strings.BEI(), Strings.BEi()),
        Entry(Strings.BEJ(), Strings.BEj(), Strings.BDD(), Strings.BEK(), Strings.BEk()),
        Entry(Strings.BEL(), Strings.BEl(), Strings.BDD(), Strings.BEl(), Strings.BEM()),
        Entry(Strings.BEm(), Strings.BEN(), Strings.BDD(), Strings.BEn(), Strings.BEO()),
        Entry(Strings.BEo(), Strings.BEP(), Strings.BDD(), Strings.BEp(), Strings.BEQ()),
        Entry(Strings.BEq(), Strings.BER(), Strings.BDD(), Strings.BEr(), Strings.BES()),
        Entry(Strings.BEs(), Strings.BET(), Strings.Bdm(), Strings.BEt(), Strings.BEU(), Strings.BEu()),
        Entry(Strings.BEV(), Strings.BEv(), Strings.Bdj(), Strings.BEW(), Strings.BEw(), Strings.BEX()),
        Entry(Strings.BEx(), Strings.BEY(), Strings.Bdk(), Strings.BEy(), Strings.BEZ(), Strings.BEz()),
        Entry(Strings.BeA(), Strings.Bea(), Strings.Bdl(), Strings.BeB(), Strings.Beb(), Strings.aWr()),
        Entry(Strings.BeC(), Strings.Bec(), Strings.Bdn(), Strings.BeD(), Strings.Bed(), Strings.BeE()),
        Entry(Strings.Bee(), Strings.BeF(), Strings.Bdo(), Strings.Bef(), Strings.BeG(), Strings.Beg()),
    }.AsReadOnly();

    /// <summary>
    /// Equivalents defaults to an empty array, so BuildReview can project it without a null check;
    /// FromCatalog changes the duplicate-name message in GetNewEntryError.
    /// </summary>
    public sealed class CatalogEntry
    {
        public string Abbreviation = Strings.q(), Name = Strings.q(), Classification = Strings.q(), Description = Strings.q(), Color = Strings.q();
        public bool FromCatalog;
        public string[] Equivalents = new string[0];
    }

    /// <summary>
    /// SameType uses Id as identity only when it is non-zero, so two separate objects that both
    /// have Id 0 are never treated as the same type.
    /// </summary>
    public sealed class ModelSystemType
    {
        public long Id;
        public int UseCount;
        public string Name = Strings.q(), Abbreviation = Strings.q(), Classification = Strings.q(), Description = Strings.q(), Color = Strings.q();
    }

    /// <summary>
    /// One review result per catalog entry; CanCreate becomes false when a model type already has
    /// the entry's name, and that removes the create option from GetOptions.
    /// </summary>
    public sealed class ReviewRow
    {
        public CatalogEntry Entry;
        public string Status = Strings.BDj();
        public string Note = Strings.q();
        public bool CanCreate = true;
        public string Action = Strings.BDj();
        public ModelSystemType Target;
        public List<ModelSystemType> Candidates = new();
        public List<string> Conflicts = new();

        /// <summary>
        /// Compares Action against the same value that GetOptions pairs with a null target as its
        /// create option.
        /// </summary>
        public bool IsCreate => Action == Strings.BDj();
        /// <summary>
        /// When the action is the standardize value and a target is set, shows the target's current
        /// code joined to the entry's code if the two differ; otherwise just the entry's code.
        /// </summary>
        public string EffectiveCode
        {
            get
            {
                string code = ResolveSystemCode(Entry.Name, Entry.Classification);
                if (Action != Strings.BDk() || Target == null) return code;
                string targetCode = ResolveSystemCode(Target.Name, Target.Classification);
                return targetCode != code ? targetCode + Strings.cG() + code : code;
            }
        }
        /// <summary>
        /// Options are ordered: create (only when CanCreate), then one standardize option per
        /// candidate, then the value BuildReview uses when no single candidate is chosen, with a
        /// null target.
        /// </summary>
        public List<KeyValuePair<string, ModelSystemType>> GetOptions()
        {
            var options = new List<KeyValuePair<string, ModelSystemType>>();
            if (CanCreate) options.Add(new(Strings.BDj(), null));
            foreach (ModelSystemType candidate in Candidates) options.Add(new(Strings.BDk(), candidate));
            options.Add(new(Strings.BDs(), null));
            return options;
        }
        /// <summary>
        /// Joins the target's name to the entry's name only when standardizing would actually
        /// rename, meaning the normalized names differ.
        /// </summary>
        public string EffectiveName => Action == Strings.BDk() && Target != null && RenamePlanner.NormalizeKey(Target.Name) != RenamePlanner.NormalizeKey(Entry.Name) ? Target.Name + Strings.cG() + Entry.Name : Entry.Name;
    }

    /// <summary>
    /// A null Block means the item can be applied; Warnings never block. BuildPlan fills
    /// CurrentCode and TargetCode.
    /// </summary>
    public sealed class PlanItem
    {
        public ReviewRow Row;
        public string Action, Block;
        public ModelSystemType Target;
        public List<string> Warnings = new();
        public string CurrentCode = Strings.q(), TargetCode = Strings.q();

        public CatalogEntry Entry => Row.Entry;
    }

    /// <summary>
    /// Concatenates a fixed prefix, the name and an optional suffix; with withSuffix false the last
    /// part is Strings.q().
    /// </summary>
    public static string ComposeKey(string name, bool withSuffix) => Strings.BDA() + name + (withSuffix ? Strings.BDa() : Strings.q());

    public static ClassificationOption FindClassification(string key) => SystemClassifications.FirstOrDefault(option => option.Key == key);
    /// <summary>
    /// Falls back to the key itself when no option matches, and to Strings.q() when the key is
    /// null.
    /// </summary>
    public static string GetClassificationLabel(string key) => FindClassification(key) is ClassificationOption option ? option.Label : key ?? Strings.q();

    /// <summary>
    /// Every entry built here has FromCatalog set, which marks catalog entries apart from ones
    /// created elsewhere.
    /// </summary>
    private static CatalogEntry Entry(string abbreviation, string name, string classification, string description, string color, params string[] equivale) =>
        new() { Abbreviation = abbreviation, Name = name, Classification = classification, Description = description, Color = color, FromCatalog = true, Equivalents = equivale };

    /// <summary>Converte o texto de cor R,G,B (0-255) do catálogo. false quando ausente/inválido.</summary>
    public static bool TryParseColor(string text, out byte red, out byte green, out byte blue)
    {
        // The outputs are zeroed first so they have defined values on every path; a parse that
        // short-circuits leaves the later channels at 0.
        red = green = blue = 0;
        // Needs exactly three comma-separated parts: "255, 0 ,128" parses after trimming, but
        // "1,2" and "1,2,3,4" fail, and so does "256,0,0" because it overflows a byte.
        string[] parts = (text ?? Strings.q()).Split(',');
        return parts.Length == 3 && byte.TryParse(parts[0].Trim(), out red) && byte.TryParse(parts[1].Trim(), out green)
            && byte.TryParse(parts[2].Trim(), out blue);
    }

    public static bool IsSpecialName(string name) => global::Calculator.ReportBuilder.MatchesUnitPattern(name ?? Strings.q());

    /// <summary>
    /// ResolveSystemCode searches for these markers inside the search key of a name; if any is
    /// found, it returns a fixed code before looking at the name itself.
    /// </summary>
    public static readonly string[] ExcludedMarkers = new[] { Strings.auo(), Strings.BeH() };
    /// <summary>
    /// Matched by ordinal substring against the classification, so a classification that contains
    /// one of these values anywhere counts as mixed.
    /// </summary>
    private static readonly string[] MixedClassifications = new[] { Strings.asK(), Strings.ask(), Strings.asL(), Strings.asl(), Strings.asM(), Strings.aSV() };

    /// <summary>
    /// Checks run in order: excluded markers, then the normalized name, then a fallback on
    /// classification. The first two steps can return their own fixed codes, and the fallback
    /// returns Ij for aSu, akw for aSV and BDb otherwise.
    /// </summary>
    public static string ResolveSystemCode(string name, string classification)
    {
        string key = NumberFormatter.ToSearchKey(name ?? Strings.q());
        // An empty search key skips the marker test and falls through to name normalization.
        if (key.Length > 0 && ExcludedMarkers.Any(marker => key.Contains(marker))) return Strings.BDB();
        string code = global::Calculator.ReportBuilder.NormalizeText(name ?? Strings.q());
        if (code == Strings.aKy()) return Strings.BDb();
        // A name that normalizes to akx keeps that code only outside the mixed classifications;
        // otherwise code is cleared and the classification fallback decides. For example, akx with
        // classification asK gives BDb.
        if (code == Strings.akx() && MixedClassifications.Any(marker => (classification ?? Strings.q()).IndexOf(marker, StringComparison.Ordinal) >= 0)) code = null;
        if (code == Strings.Ij() || code == Strings.akw() || code == Strings.akx()) return code;
        return classification == Strings.aSu() ? Strings.Ij() : classification == Strings.aSV() ? Strings.akw() : Strings.BDb();
    }

    /// <summary>
    /// Treats an abbreviation as generic when its normalized key equals one of two fixed values.
    /// </summary>
    private static bool IsGenericName(string text) { string key = RenamePlanner.NormalizeKey(text); return key == Strings.BDC() || key == Strings.BDc(); }

    /// <summary>
    /// Returns null when creation is allowed; entries classified as aSu are never blocked here.
    /// </summary>
    public static string GetCreateBlockReason(string abbreviation, string name, string classification)
    {
        if (classification == Strings.aSu()) return null;
        bool generic = IsGenericName(abbreviation);
        // A special name is exempt when the classification is BDD and the name contains the marker
        // ReportBuilder checks for.
        bool special = IsSpecialName(name) && !(classification == Strings.BDD() && global::Calculator.ReportBuilder.ContainsMarker(name));
        if (!generic && !special) return null;
        // When the abbreviation is generic and the name is also special, only the generic reason
        // appears; both messages go on to name the aSu label and the entry's own classification
        // label.
        return (generic ? Strings.BDE() + (abbreviation ?? Strings.q()).Trim() + Strings.RB() : Strings.BDd() + (name ?? Strings.q()).Trim() + Strings.RB()) + Strings.BDe() + GetClassificationLabel(Strings.aSu()) + Strings.BDF() + GetClassificationLabel(classification) + Strings.BDf();
    }

    /// <summary>
    /// Collects warnings that do not block anything: a name-derived water code on a non-water
    /// classification, a cold/hot code contradicting the classification, a water entry without a
    /// water code, and an abbreviation shared with another entry.
    /// </summary>
    public static List<string> GetEntryWarnings(CatalogEntry entry, IEnumerable<CatalogEntry> others)
    {
        var warnings = new List<string>();
        string code = ResolveSystemCode(entry.Name, entry.Classification);
        bool water = entry.Classification == Strings.aSu() || entry.Classification == Strings.aSV();
        if ((code == Strings.Ij() || code == Strings.akw() || code == Strings.akx()) && !water) warnings.Add(Strings.BDG() + code + Strings.BDg() + GetClassificationLabel(entry.Classification));
        if (entry.Classification == Strings.aSu() && code == Strings.akw()) warnings.Add(Strings.BDH());
        if (entry.Classification == Strings.aSV() && code == Strings.Ij()) warnings.Add(Strings.BDh());
        if (water && code == Strings.BDb()) warnings.Add(Strings.BDI());
        string abbreviation = RenamePlanner.NormalizeKey(entry.Abbreviation);
        // Excludes the entry by reference, not by value, so an identical copy in others still
        // counts as a duplicate; an empty abbreviation is never reported.
        if (abbreviation.Length > 0 && others != null && others.Any(other => !ReferenceEquals(other, entry) && RenamePlanner.NormalizeKey(other.Abbreviation) == abbreviation)) warnings.Add(Strings.BDi() + entry.Abbreviation + Strings.BDJ());
        return warnings;
    }

    public static string DescribeAction(string action, ModelSystemType target, CatalogEntry entry)
    {
        if (action == Strings.BDj()) return Strings.BDK();
        // A standardize action whose target already has the entry's normalized name gets a
        // different text from one that renames the target.
        if (action == Strings.BDk() && target != null) return RenamePlanner.NormalizeKey(target.Name) == RenamePlanner.NormalizeKey(entry.Name) ? Strings.BDl() : Strings.BDL() + target.Name + Strings.RB();
        return Strings.BDM();
    }

    private static bool SameType(ModelSystemType first, ModelSystemType second) => ReferenceEquals(first, second) || (first != null && second != null && first.Id != 0 && first.Id == second.Id);

    /// <summary>Normaliza um texto de cor R,G,B para comparação; string vazia se inválido.</summary>
    private static string NormalizeColor(string text) => TryParseColor(text, out byte red, out byte green, out byte blue)
        ? $"{red}{Strings.LY()}{green}{Strings.LY()}{blue}"
        : Strings.q();

    /// <summary>
    /// A type matches when its normalized abbreviation and normalized color agree with the entry. A
    /// null description on the type is accepted as a match, and two unparseable colors normalize to
    /// the same value and also match.
    /// </summary>
    public static bool MatchesEntry(ModelSystemType type, CatalogEntry entry) =>
        RenamePlanner.NormalizeKey(type.Abbreviation) == RenamePlanner.NormalizeKey(entry.Abbreviation) &&
        NormalizeColor(type.Color) == NormalizeColor(entry.Color) &&
        (type.Description == null || (type.Description ?? Strings.q()).Trim() == (entry.Description ?? Strings.q()).Trim());

    private static string DescribeClassificationMismatch(ModelSystemType type, CatalogEntry entry) => Strings.BDm() + type.Name + Strings.BDN() + GetClassificationLabel(type.Classification) + Strings.BDn() + entry.Abbreviation + Strings.BDO() + GetClassificationLabel(entry.Classification) + Strings.BDo();

    /// <summary>
    /// Checks run in order and the first failure wins: no target, a classification mismatch,
    /// another type (not the target) already holding the entry's name, characters reported by
    /// KeepAllowedChars, and finally the create rules.
    /// </summary>
    public static string GetStandardizeBlockReason(CatalogEntry entry, ModelSystemType target, IEnumerable<ModelSystemType> existing)
    {
        if (target == null) return Strings.BDP();
        if (target.Classification != entry.Classification) return DescribeClassificationMismatch(target, entry);
        ModelSystemType clash = (existing ?? new ModelSystemType[0]).FirstOrDefault(type => !SameType(type, target) && RenamePlanner.NormalizeKey(type.Name) == RenamePlanner.NormalizeKey(entry.Name));
        if (clash != null) return Strings.BDp() + target.Name + Strings.BDQ() + entry.Name + Strings.BDq() + clash.Name + Strings.BDR();
        string allowed = RenamePlanner.KeepAllowedChars(entry.Name);
        if (allowed.Length > 0) return Strings.BDr() + allowed;
        return GetCreateBlockReason(entry.Abbreviation, entry.Name, entry.Classification);
    }

    /// <summary>
    /// Each entry yields exactly one row. An entry with no name, equivalent or abbreviation match
    /// keeps the default row values, including CanCreate true.
    /// </summary>
    public static List<ReviewRow> BuildReview(IEnumerable<CatalogEntry> entries, IEnumerable<ModelSystemType> existing)
    {
        var types = (existing ?? new ModelSystemType[0]).ToList();
        var rows = new List<ReviewRow>();
        foreach (CatalogEntry entry in entries)
        {
            var row = new ReviewRow { Entry = entry };
            // Only the first type whose normalized name matches is used; later types with the same
            // normalized name are not examined on this path.
            ModelSystemType byName = types.FirstOrDefault(type => RenamePlanner.NormalizeKey(type.Name) == RenamePlanner.NormalizeKey(entry.Name));
            if (byName != null)
            {
                row.Status = Strings.BDS();
                row.CanCreate = false;
                row.Action = Strings.BDs();
                // A same-name type with a different classification becomes a conflict and is never
                // offered as a candidate, so the action stays at the value set just above.
                if (byName.Classification != entry.Classification) { row.Note = Strings.BDT() + GetClassificationLabel(byName.Classification) + Strings.BDt(); row.Conflicts.Add(DescribeClassificationMismatch(byName, entry)); }
                else
                {
                    row.Candidates.Add(byName);
                    // A same-name type that already matches the catalog needs no change; one that
                    // differs is proposed for standardization with itself as the target.
                    if (MatchesEntry(byName, entry)) row.Note = Strings.BDU();
                    else { row.Action = Strings.BDk(); row.Target = byName; row.Note = Strings.BDu(); }
                }
            }
            else
            {
                string abbreviation = RenamePlanner.NormalizeKey(entry.Abbreviation);
                // Equivalents are compared against type names, but the abbreviation is compared
                // against both type names and type abbreviations.
                var keys = new HashSet<string>(entry.Equivalents.Select(RenamePlanner.NormalizeKey));
                if (abbreviation.Length > 0) keys.Add(abbreviation);
                List<ModelSystemType> matches = types.Where(type => keys.Contains(RenamePlanner.NormalizeKey(type.Name)) || abbreviation.Length > 0 && RenamePlanner.NormalizeKey(type.Abbreviation) == abbreviation).ToList();
                // Continue skips the shared rows.Add below; without it the row would be added
                // twice.
                if (matches.Count == 0) { rows.Add(row); continue; }
                row.Status = Strings.BDV();
                foreach (ModelSystemType match in matches)
                {
                    if (match.Classification == entry.Classification) row.Candidates.Add(match);
                    else row.Conflicts.Add(DescribeClassificationMismatch(match, entry));
                }
                // The note lists every match, including those that only became conflicts.
                var notes = new List<string> { Strings.BDv() + string.Join(Strings.dr(), matches.Select(match => Strings.RB() + match.Name + Strings.aMP() + GetClassificationLabel(match.Classification) + Strings.dt())) };
                bool generic = IsGenericName(entry.Abbreviation) && row.Candidates.Count == 0;
                // One candidate means standardize onto it. Several candidates need a choice from
                // GetOptions. No candidates with a generic abbreviation falls back to create;
                // otherwise the row gets the no-choice action.
                if (row.Candidates.Count == 1) { row.Action = Strings.BDk(); row.Target = row.Candidates[0]; notes.Add(Strings.BDW()); }
                else if (row.Candidates.Count > 1) { row.Action = Strings.BDs(); notes.Add(row.Candidates.Count + Strings.BDw()); }
                else if (generic) { row.Action = Strings.BDj(); notes.Add(Strings.BDX() + entry.Abbreviation + Strings.BDx()); }
                else { row.Action = Strings.BDs(); notes.Add(Strings.BDY()); }
                row.Note = string.Join(Strings.KG(), notes);
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Processes rows in order. The first row to claim a target type or a normalized name owns it,
    /// and later rows that reuse it are blocked unless an earlier check already blocked them.
    /// </summary>
    public static List<PlanItem> BuildPlan(IEnumerable<ReviewRow> rows, IEnumerable<ModelSystemType> existing)
    {
        var types = (existing ?? new ModelSystemType[0]).ToList();
        var plan = new List<PlanItem>();
        var claimed = new List<KeyValuePair<ModelSystemType, string>>();
        var names = new Dictionary<string, string>();
        foreach (ReviewRow row in rows)
        {
            // Rows with any other action produce no plan item.
            if (row.Action != Strings.BDj() && row.Action != Strings.BDk()) continue;
            var item = new PlanItem { Row = row, Action = row.Action, Target = row.Action == Strings.BDk() ? row.Target : null };
            string nameKey = RenamePlanner.NormalizeKey(row.Entry.Name);
            if (row.Action == Strings.BDj())
            {
                item.TargetCode = ResolveSystemCode(row.Entry.Name, row.Entry.Classification);
                ModelSystemType sameName = types.FirstOrDefault(type => RenamePlanner.NormalizeKey(type.Name) == nameKey);
                // A create is blocked when the row cannot create or a model type already has the
                // name, and the message names that type. Otherwise the create rules decide.
                item.Block = !row.CanCreate || sameName != null ? Strings.BDy() + (sameName != null ? sameName.Name : row.Entry.Name) + Strings.RB() : GetCreateBlockReason(row.Entry.Abbreviation, row.Entry.Name, row.Entry.Classification);
            }
            else
            {
                item.Block = GetStandardizeBlockReason(row.Entry, item.Target, types);
                if (item.Target != null)
                {
                    item.CurrentCode = ResolveSystemCode(item.Target.Name, item.Target.Classification); item.TargetCode = ResolveSystemCode(row.Entry.Name, row.Entry.Classification);
                    // Warns without blocking when standardizing would change the target's code,
                    // for example from the target's code to a different one taken from the entry.
                    if (item.CurrentCode != item.TargetCode) item.Warnings.Add(Strings.BDZ() + item.Target.Name + Strings.BDz() + item.CurrentCode + Strings.BdA() + row.Entry.Name + Strings.BDz() + item.TargetCode);
                    // FirstOrDefault on KeyValuePair returns a default pair whose Key is null,
                    // which is what the next check tests for.
                    KeyValuePair<ModelSystemType, string> previous = claimed.FirstOrDefault(pair => SameType(pair.Key, item.Target));
                    if (item.Block == null && previous.Key != null) item.Block = Strings.RB() + item.Target.Name + Strings.Bda() + previous.Value + Strings.BdB();
                    // The claim is recorded even when this item is blocked, so a later row aiming
                    // at the same target is still blocked. The owner label is the abbreviation, or
                    // the name when the abbreviation is empty.
                    claimed.Add(new(item.Target, row.Entry.Abbreviation.Length > 0 ? row.Entry.Abbreviation : row.Entry.Name));
                }
            }
            // Only the first row with a given normalized name becomes its owner; later rows are
            // blocked with that owner's label in the message.
            if (item.Block == null && names.TryGetValue(nameKey, out string owner)) item.Block = Strings.Bdb() + row.Entry.Name + Strings.BdC() + owner + Strings.dt();
            if (!names.ContainsKey(nameKey)) names[nameKey] = row.Entry.Abbreviation.Length > 0 ? row.Entry.Abbreviation : row.Entry.Name;
            plan.Add(item);
        }
        return plan;
    }

    /// <summary>
    /// Validates a user-added entry. Checks run in order and the first message wins; the result can
    /// be null only when the final create rules also pass.
    /// </summary>
    public static string GetNewEntryError(CatalogEntry entry, IEnumerable<ModelSystemType> existing, IEnumerable<CatalogEntry> entries)
    {
        string name = (entry.Name ?? Strings.q()).Trim();
        if (name.Length == 0) return Strings.Bdc();
        string allowed = RenamePlanner.KeepAllowedChars(name);
        if (allowed.Length > 0) return Strings.BdD() + allowed;
        if (RenamePlanner.KeepAllowedChars(entry.Abbreviation).Length > 0) return Strings.Bdd() + RenamePlanner.KeepAllowedChars(entry.Abbreviation);
        // An unknown classification gets a hint suffix when ClassificationHints has one for that
        // key, and Strings.F() otherwise.
        if (FindClassification(entry.Classification) == null) return Strings.BdE() + (ClassificationHints.ContainsKey(entry.Classification ?? Strings.q()) ? Strings.eF() + ClassificationHints[entry.Classification] + Strings.Lt() : Strings.F());
        string nameKey = RenamePlanner.NormalizeKey(name);
        ModelSystemType existingType = (existing ?? new ModelSystemType[0]).FirstOrDefault(type => RenamePlanner.NormalizeKey(type.Name) == nameKey);
        if (existingType != null) return Strings.Bde() + existingType.Name + Strings.up();
        // Looks for another entry with the same normalized name, excluding this entry by
        // reference; a catalog entry adds an extra suffix to the message.
        CatalogEntry other = (entries ?? new CatalogEntry[0]).FirstOrDefault(candidate => !ReferenceEquals(candidate, entry) && RenamePlanner.NormalizeKey(candidate.Name) == nameKey);
        if (other != null) return Strings.BdF() + other.Name + Strings.RB() + (other.FromCatalog ? Strings.Bdf() : Strings.F());
        return GetCreateBlockReason(entry.Abbreviation, name, entry.Classification);
    }

    public static string CheckReservedFileName(string first, string second)
    {
        // Normalizes to Unicode FormC, trims, turns forward slashes into backslashes, keeps only
        // the last path segment, removes four characters when the text ends with the Bfu suffix
        // (ignoring case), then trims again and lowercases. Example: "dir/Name" becomes "name".
        Func<string, string> normalize = text =>
        {
            text = (text ?? Strings.q()).Normalize(NormalizationForm.FormC).Trim().Replace('/', '\\');
            int slash = text.LastIndexOf('\\');
            if (slash >= 0) text = text.Substring(slash + 1);
            if (text.EndsWith(Strings.Bfu(), StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - 4);
            return text.Trim().ToLowerInvariant();
        };
        string reserved = normalize(Strings.BdG());
        // Returns Bdg when either argument normalizes to the reserved name, and Strings.q()
        // otherwise.
        return normalize(first) == reserved || normalize(second) == reserved ? Strings.Bdg() : Strings.q();
    }
}
