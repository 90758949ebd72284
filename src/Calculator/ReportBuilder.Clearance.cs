/*
 * Works out clearance and head figures for elements and their connectors, and builds the report
 * rows and summary text from them. Obstacles are sorted by name codes and by a breadth-first walk
 * over the connector graph that looks for an excluded device reachable without passing back
 * through the element. Head comes from a cascade: a named head or pressure parameter first, then a
 * height reading scaled by a factor, then a value derived from the approach flow and a velocity.
 * Instance state carries between calls: the reachability cache, AlternateResults, the
 * allowFallback flag and currentVariant, so ComputeDetailedClearance changes allowFallback only
 * for the length of one call.
 */
#nullable disable
#pragma warning disable CS8632
#pragma warning disable 8632, 8600, 8603

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calculator;

public sealed partial class ReportBuilder
{
    /// <summary>
    /// Subtracts baseline scaled by 0.3048, the foot-to-metre factor, from the elevation: elevation
    /// 10 and baseline 5 give 10 − 1.524 = 8.476.
    /// </summary>
    private double ToHeightAboveField(double elevation)
    {
        return elevation - baseline * 0.3048;
    }
    /// <summary>
    /// Returns (clearance, long text, short text, message). When there are obstacles, the clearance
    /// is the lowest obstacle height, plus the offset if one is given, and the text variant depends
    /// on fromParameter and on whether the heights differ.
    /// </summary>
    private ValueTuple<double?, string, string, string> BuildClearanceSummary(Z element, List<Catalog.A> obstacles, double? offset, string offsetSource, bool fromParameter)
    {
        List<double> heights = obstacles.Select(GetHeightInMeters).ToList();
        // With no obstacles only the fourth item, a message, is filled in, and the clearance stays
        // null.
        if (heights.Count == 0)
        {
            return new ValueTuple<double?, string, string, string>(null, null, null, Resources.Strings.amg());
        }
        // The minimum is used, so one low obstacle sets the clearance for the whole list.
        double lowest = heights.Min();
        if (offset.HasValue)
        {
            double offsetValue = offset.Value;
            // Both offset branches return the same number and differ only in the resource strings
            // around the offset, which is formatted to 3 decimals.
            if (fromParameter)
            {
                return new ValueTuple<double?, string, string, string>(lowest + offsetValue, Resources.Strings.amH() + FormatValue(offsetValue, 3) + Resources.Strings.amh() + offsetSource + Resources.Strings.dt(), Resources.Strings.amI() + FormatValue(offsetValue, 3) + Resources.Strings.ami(), null);
            }
            return new ValueTuple<double?, string, string, string>(lowest + offsetValue, Resources.Strings.amJ() + FormatValue(offsetValue, 3) + Resources.Strings.amj() + offsetSource + Resources.Strings.dt(), Resources.Strings.amJ() + FormatValue(offsetValue, 3) + Resources.Strings.amK(), null);
        }
        if (fromParameter)
        {
            return new ValueTuple<double?, string, string, string>(lowest, Resources.Strings.amk(), null, null);
        }
        // Heights that differ by more than 1E-06 pick a separate message: heights 2.0 and 2.5
        // differ by 0.5 and choose amL, while 2.0 and 2.0 choose aml.
        if (heights.Max() - heights.Min() > 1E-06)
        {
            return new ValueTuple<double?, string, string, string>(lowest, Resources.Strings.amL(), null, null);
        }
        return new ValueTuple<double?, string, string, string>(lowest, Resources.Strings.aml(), null, null);
    }
    /// <summary>
    /// Falls back to the same default string both when Description is null and when reading it
    /// throws, so the caller always gets a non-null label.
    /// </summary>
    private static string GetObstacleLabel(Catalog.A obstacle)
    {
        try
        {
            return obstacle.Description ?? Resources.Strings.q();
        }
        catch
        {
            return Resources.Strings.q();
        }
    }
    /// <summary>
    /// Returns (status text, matching connectors). The checks run in a fixed order and the first
    /// one that matches wins. Reordering them changes results, because for example a blocked code
    /// beats the feature, device and role exclusions.
    /// </summary>
    private ValueTuple<string, List<Catalog.A>> GetObstructionStatus(Z element)
    {
        // The main element gets a status only from blockedCodes: aKU if a code occurs in its
        // names, otherwise amM. It never reaches the exclusion or connector checks below.
        if (MatchesMainId(element))
        {
            ValueTuple<string, string> mainNames = GetNames(element);
            string mainText = Catalog.NumberFormatter.ToSearchKey(mainNames.Item1 + Resources.Strings.es() + mainNames.Item2);
            // Codes are matched as case-insensitive substrings of the search key built from both
            // names joined with the es separator.
            if (!blockedCodes.Any((string c) => mainText.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return new ValueTuple<string, List<Catalog.A>>(Resources.Strings.amM(), new List<Catalog.A>());
            }
            return new ValueTuple<string, List<Catalog.A>>(Resources.Strings.aKU(), new List<Catalog.A>());
        }
        if (IsExcludedCached(element))
        {
            return new ValueTuple<string, List<Catalog.A>>(null, new List<Catalog.A>());
        }
        ValueTuple<string, string> names = GetNames(element);
        string sourceText = Catalog.NumberFormatter.ToSearchKey(names.Item1 + Resources.Strings.es() + names.Item2);
        // For other elements a blocked code is checked after the cached exclusion but before the
        // feature, device and role checks.
        if (blockedCodes.Any((string c) => sourceText.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return new ValueTuple<string, List<Catalog.A>>(Resources.Strings.aKU(), new List<Catalog.A>());
        }
        if (IsFeatureCached(element))
        {
            return new ValueTuple<string, List<Catalog.A>>(null, new List<Catalog.A>());
        }
        if (IsExcludedDevice(element) || MatchesRole(element))
        {
            return new ValueTuple<string, List<Catalog.A>>(null, new List<Catalog.A>());
        }
        // Elements of kind yF are exempt from the excludedCodes rule and fall through to the
        // connector scan.
        if (GetKind(element) != Resources.Strings.yF() && excludedCodes.Any((string c) => sourceText.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return new ValueTuple<string, List<Catalog.A>>(Resources.Strings.amM(), new List<Catalog.A>());
        }
        // Only children that match the token list count. If any of them is bypassed the status is
        // aKU, otherwise amM, and the list is returned with the status.
        List<Catalog.A> list = (from c in GetFilteredChildren(element)
                                where MatchesTokenList(c)
                                select c).ToList();
        if (list.Count > 0)
        {
            return new ValueTuple<string, List<Catalog.A>>((!list.Any((Catalog.A c) => IsBypassed(c))) ? Resources.Strings.amM() : Resources.Strings.aKU(), list);
        }
        // A null status with an empty list means no finding for this element.
        return new ValueTuple<string, List<Catalog.A>>(null, new List<Catalog.A>());
    }
    /// <summary>
    /// Prefers one of three categories (Ij, akw, akx): the connector's own if it has one, otherwise
    /// the first parent that does. With no match in either, the connector's own category is
    /// returned as is, and it may be empty.
    /// </summary>
    private string ClassifyObstacle(Catalog.A obstacle)
    {
        string category = ResolveCategory(obstacle);
        if (category == Resources.Strings.Ij() || category == Resources.Strings.akw() || category == Resources.Strings.akx())
        {
            return category;
        }
        foreach (Catalog.A parent in GetFilteredParents(obstacle))
        {
            string parentCategory = ResolveCategory(parent);
            if (parentCategory == Resources.Strings.Ij() || parentCategory == Resources.Strings.akw() || parentCategory == Resources.Strings.akx())
            {
                return parentCategory;
            }
        }
        return category;
    }
    /// <summary>
    /// True when a breadth-first walk upward from the obstacle reaches an excluded device. The walk
    /// never steps onto the element itself, onto keys in excluded, or across links that match the
    /// token list. Results are memoized per element and obstacle position.
    /// </summary>
    private bool IsShieldedFrom(Z element, Catalog.A obstacle, HashSet<long> excluded)
    {
        // Origins are rounded to 6 digits so that near-identical positions share an entry. Adding
        // 0.0 turns a negative zero into positive zero, so both give the same key.
        ValueTuple<long, double, double, double> cacheKey = new ValueTuple<long, double, double, double>(GetKey(element), Catalog.NumberFormatter.RoundToDigits(obstacle.OriginX, 6) + 0.0, Catalog.NumberFormatter.RoundToDigits(obstacle.OriginY, 6) + 0.0, Catalog.NumberFormatter.RoundToDigits(obstacle.OriginZ, 6) + 0.0);
        if (reachabilityCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }
        long elementKey = GetKey(element);
        HashSet<long> visited = new HashSet<long>();
        Queue<Catalog.A> queue = new Queue<Catalog.A>();
        queue.Enqueue(obstacle);
        bool result = false;
        // The loop stops on an empty queue or on the first hit. The inner break only leaves the
        // foreach, and this condition then ends the search.
        while (queue.Count > 0 && !result)
        {
            foreach (Catalog.A link in GetFilteredParents(queue.Dequeue()))
            {
                Z next = link.Owner;
                long nextKey = GetKey(next);
                // Owners already visited are skipped, which keeps loops in the graph from being
                // walked forever.
                if (nextKey == elementKey || visited.Contains(nextKey) || excluded.Contains(nextKey) || MatchesTokenList(link))
                {
                    continue;
                }
                if (IsExcludedDevice(next))
                {
                    result = true;
                    break;
                }
                // The walk goes on through an owner only when the link category is not aKy and the
                // owner is not a yg-kind element outside the exclusion cache. Owners stopped here
                // are not marked visited, so another link may test them again.
                if (!(ResolveCategory(link) == Resources.Strings.aKy()) && !(GetKind(next) == Resources.Strings.yg() && !IsExcludedCached(next)))
                {
                    visited.Add(nextKey);
                    foreach (Catalog.A child in GetFilteredChildren(next))
                    {
                        // The child at the same joint as the incoming link is left out, so the
                        // walk does not turn straight back along the connection it came from.
                        if (!AreSameJoint(child, link))
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }
        }
        // Misses are stored as well, so a repeated query for the same element and position skips
        // the walk.
        reachabilityCache[cacheKey] = result;
        return result;
    }
    /// <summary>
    /// True when either name's search key contains Tt or aMk. The test is an ordinal substring test
    /// on each name separately.
    /// </summary>
    private bool HasRestrictedName(Z element)
    {
        ValueTuple<string, string> names = GetNames(element);
        string[] keys = new string[2] { Catalog.NumberFormatter.ToSearchKey(names.Item1), Catalog.NumberFormatter.ToSearchKey(names.Item2) };
        if (!Enumerable.Any(keys, (string v) => v.Contains(Resources.Strings.Tt())))
        {
            return Enumerable.Any(keys, (string v) => v.Contains(Resources.Strings.aMk()));
        }
        return true;
    }
    /// <summary>
    /// Given candidates skip all geometry and keep only those with a non-zero converted OriginZ.
    /// Otherwise the element's own children are narrowed step by step.
    /// </summary>
    private List<Catalog.A> FilterCandidates(Z element, bool strict, List<Catalog.A> candidates)
    {
        if (candidates != null && candidates.Count > 0)
        {
            return (from c in candidates
                    where converter.ConvertPressureFromInternal(c.OriginZ) != 0.0
                    select c).ToList();
        }
        // Children must lie above the project base point elevation and have a positive radius.
        List<Catalog.A> list = (from c in (from c in GetFilteredChildren(element)
                                           where c.OriginZ > converter.GetProjectBasePointElevation()
                                           select c).ToList()
                                where c.Radius > 0.0
                                select c).ToList();
        // Children with a resolved category take priority over all others, whatever their height.
        List<Catalog.A> categorized = list.Where((Catalog.A c) => !string.IsNullOrEmpty(ResolveCategory(c))).ToList();
        if (categorized.Count > 0)
        {
            return categorized;
        }
        // Zero or one uncategorized child is returned without comparing heights.
        if (list.Count <= 1)
        {
            return list;
        }
        // MaxBy yields the highest converted OriginZ, and every child within 1E-09 of it is kept,
        // so ties at the top all survive: converted heights 3.0, 5.0 and 5.0 keep both 5.0
        // children.
        double highest = Catalog.NumberFormatter.MaxBy(list, (Catalog.A c) => converter.ConvertPressureFromInternal(c.OriginZ));
        return (from c in list
                where Math.Abs(converter.ConvertPressureFromInternal(c.OriginZ) - highest) < 1E-09
                select c).ToList();
    }
    /// <summary>
    /// Returns (chosen, note, all considered, path-blocked). Item4 always holds the members of
    /// Item3 that failed IsPathBlocked, and Item1 is drawn from the unblocked ones.
    /// </summary>
    private ValueTuple<List<Catalog.A>, string, List<Catalog.A>, List<Catalog.A>> SplitObstacleGroups(Z element, bool strict, List<Catalog.A> candidates, HashSet<long> excluded)
    {
        // A null exclusion set is replaced with an empty one so the reachability walk can call
        // Contains on it.
        excluded = excluded ?? new HashSet<long>();
        // Runs before any filtering, ahead of the IsShieldedFrom and IsPathBlocked calls below.
        CollectChildrenWith(element);
        if (candidates != null && candidates.Count > 0)
        {
            // With given candidates, only the reachability and path tests apply: no elevation
            // filter, no parent preference and no note.
            List<Catalog.A> shielded = candidates.Where((Catalog.A c) => IsShieldedFrom(element, c, excluded)).ToList();
            List<Catalog.A> reachable = shielded.Where((Catalog.A c) => !IsPathBlocked(element, c)).ToList();
            return new ValueTuple<List<Catalog.A>, string, List<Catalog.A>, List<Catalog.A>>(reachable, null, shielded, shielded.Where((Catalog.A c) => !reachable.Contains(c)).ToList());
        }
        // IsShieldedFrom runs before the elevation filter, so it also fills the cache for children
        // below the base point.
        List<Catalog.A> all = (from c in (from c in GetFilteredChildren(element)
                                          where IsShieldedFrom(element, c, excluded)
                                          select c).ToList()
                               where c.OriginZ > converter.GetProjectBasePointElevation()
                               select c).ToList();
        List<Catalog.A> open = (from c in all
                                where !IsPathBlocked(element, c)
                                select c).ToList();
        List<Catalog.A> rest = (from c in all
                                where !open.Contains(c)
                                select c).ToList();
        // Unblocked connectors with at least one parent take priority, and no note is set.
        List<Catalog.A> preferred = open.Where((Catalog.A c) => GetFilteredParents(c).Any()).ToList();
        if (preferred.Count > 0)
        {
            return new ValueTuple<List<Catalog.A>, string, List<Catalog.A>, List<Catalog.A>>(preferred, null, all, rest);
        }
        // One unblocked connector with strict off gets a note: amm when it was the only candidate,
        // amN when others were blocked. In strict mode, or with none, the note stays null.
        if (open.Count <= 1)
        {
            if (open.Count > 0 && !strict && all.Count <= 1)
            {
                return new ValueTuple<List<Catalog.A>, string, List<Catalog.A>, List<Catalog.A>>(open, Resources.Strings.amm(), all, rest);
            }
            if (open.Count > 0 && !strict)
            {
                return new ValueTuple<List<Catalog.A>, string, List<Catalog.A>, List<Catalog.A>>(open, Resources.Strings.amN(), all, rest);
            }
            return new ValueTuple<List<Catalog.A>, string, List<Catalog.A>, List<Catalog.A>>(open, null, all, rest);
        }
        // Two or more unblocked connectors without parents are cut to those with the largest
        // converted radius, within 1E-09, and the amn note marks that choice.
        double highest = Catalog.NumberFormatter.MaxBy(open, (Catalog.A c) => converter.ConvertPressureFromInternal(c.Radius));
        return new ValueTuple<List<Catalog.A>, string, List<Catalog.A>, List<Catalog.A>>((from c in open
                                                                                          where Math.Abs(converter.ConvertPressureFromInternal(c.Radius) - highest) < 1E-09
                                                                                          select c).ToList(), Resources.Strings.amn(), all, rest);
    }
    /// <summary>
    /// Builds a search key, replaces PatternRegexA matches with the es separator, trims, then puts
    /// the separator on both ends. A term wrapped in the separator then matches only as a whole
    /// token, including at the start and end.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        return Resources.Strings.es() + PatternRegexA.Replace(Catalog.NumberFormatter.ToSearchKey(value ?? Resources.Strings.q()), Resources.Strings.es()).Trim() + Resources.Strings.es();
    }
    /// <summary>
    /// Null elements, MEP curves and excluded devices are never primary hazards. Otherwise true
    /// when any NameSetF term appears as a whole token in the joined names.
    /// </summary>
    internal bool IsPrimaryHazard(Z element)
    {
        if (element == null || element.IsMepCurve || IsExcludedDevice(element))
        {
            return false;
        }
        ValueTuple<string, string> names = GetNames(element);
        string haystack = NormalizeKey(names.Item1 + Resources.Strings.es() + names.Item2);
        return NameSetF.Any((string term) => haystack.Contains(Resources.Strings.es() + term + Resources.Strings.es()));
    }
    /// <summary>
    /// Same test as IsPrimaryHazard, but against NameSetG.
    /// </summary>
    private bool IsSecondaryHazard(Z element)
    {
        if (element == null || element.IsMepCurve || IsExcludedDevice(element))
        {
            return false;
        }
        ValueTuple<string, string> names = GetNames(element);
        string haystack = NormalizeKey(names.Item1 + Resources.Strings.es() + names.Item2);
        return NameSetG.Any((string term) => haystack.Contains(Resources.Strings.es() + term + Resources.Strings.es()));
    }
    /// <summary>
    /// Returns (value, unit type, storage type). Doubles and integers are taken as stored. Strings
    /// yield the first PatternRegexE match, with commas read as decimal points.
    /// </summary>
    private static ValueTuple<double?, string, string> ParseHeightEntry(Catalog.a entry)
    {
        try
        {
            if (!entry.HasValue)
            {
                return new ValueTuple<double?, string, string>(null, Resources.Strings.q(), Resources.Strings.q());
            }
            string storageType = entry.StorageTypeName;
            string unitType = GetTypeLower(entry);
            if (storageType == Resources.Strings.alf())
            {
                return new ValueTuple<double?, string, string>(entry.AsDouble(), unitType, storageType);
            }
            if (storageType == Resources.Strings.aMB())
            {
                return new ValueTuple<double?, string, string>(entry.AsInteger(), unitType, storageType);
            }
            if (storageType == Resources.Strings.alF())
            {
                // A string such as "2,5" becomes "2.5" before parsing, so both decimal marks are
                // accepted.
                Match match = PatternRegexE.Match(entry.AsString() ?? Resources.Strings.q());
                if (match.Success)
                {
                    return new ValueTuple<double?, string, string>(Catalog.NumberFormatter.ParseNullableDouble(match.Value.Replace(',', '.')), unitType, storageType);
                }
            }
        }
        catch
        {
        }
        // An empty entry, any other storage type, a failed match or any exception all give a null
        // value with empty type strings, so callers only need to test Item1.
        return new ValueTuple<double?, string, string>(null, Resources.Strings.q(), Resources.Strings.q());
    }
    /// <summary>
    /// Tries three head sources in order and returns as soon as one succeeds. The first is a named
    /// head or pressure parameter (method ams). The next is a height reading times factor (amx).
    /// The last is the approach flow with a velocity (aNF), and when that is impossible the result
    /// is aNE. The result's flow is the approach's design flow, or 0 with no approach.
    /// </summary>
    internal ClearanceResult BuildHeightResult(Z element, string source, ApproachParameters approach, double factor)
    {
        long key = GetKey(element);
        ClearanceResult result = new ClearanceResult
        {
            Element = element,
            key = key,
            source = source,
            flow = ((approach != null) ? approach.designFlow : 0.0)
        };
        // Every loop over the named heights skips entries whose definition name throws on read,
        // rather than stopping the whole lookup.
        foreach (ValueTuple<string, Catalog.a> entry in EnumerateNamedHeights(element))
        {
            string rawName;
            try
            {
                rawName = entry.Item2.DefinitionName ?? Resources.Strings.q();
            }
            catch
            {
                continue;
            }
            string normalized = NormalizeKey(rawName).Trim();
            // The amO prefix is tested case-insensitively and the amo prefix with the default
            // culture-sensitive comparison.
            bool isPrefixed = rawName.Trim().StartsWith(Resources.Strings.amO(), StringComparison.OrdinalIgnoreCase) || rawName.Trim().StartsWith(Resources.Strings.amo());
            ValueTuple<double?, string, string> parsed = ParseHeightEntry(entry.Item2);
            if (!parsed.Item1.HasValue)
                continue;

            // An entry counts as a pressure only if it is stored as a double and its unit type
            // contains amP.
            bool isPressure = parsed.Item3 == Resources.Strings.alf() && parsed.Item2.Contains(Resources.Strings.amP());
            // The name must pass this first filter. It must then be a pressure or contain amR, amr
            // or amS, or be prefixed, or equal amQ, or start with amq.
            if (!(normalized.Contains(Resources.Strings.amp()) || isPrefixed || normalized == Resources.Strings.amQ() || normalized.StartsWith(Resources.Strings.amq())))
                continue;

            // An entry whose name equals pipeMaterial is used only when it is a pressure;
            // non-pressure entries of that name are skipped.
            bool isMaterial = Catalog.NumberFormatter.ToSearchKey(rawName).Trim() == Catalog.NumberFormatter.ToSearchKey(pipeMaterial).Trim();
            if (!isPressure && !(normalized.Contains(Resources.Strings.amR()) || normalized.Contains(Resources.Strings.amr()) || normalized.Contains(Resources.Strings.amS()) || isPrefixed) && !(normalized == Resources.Strings.amQ()) && !normalized.StartsWith(Resources.Strings.amq()))
                continue;
            if (isMaterial && !isPressure)
                continue;

            // A pressure is divided by 9806.65 (9.80665 × 1000), so 49033.25 gives 5.0. Names
            // containing amS are divided by 9.80665, so 19.6133 gives 2.0. Other values are taken
            // as they are.
            double head = (isPressure ? (converter.ConvertPressureFromInternal(parsed.Item1.Value) / 9806.65) : (normalized.Contains(Resources.Strings.amS()) ? (parsed.Item1.Value / 9.80665) : parsed.Item1.Value));
            if (head <= 0.0)
                continue;
            // The first entry with a positive head wins, and later entries are not looked at.
            result.head = head;
            result.method = Resources.Strings.ams();
            result.detail = Resources.Strings.amT() + entry.Item1 + Resources.Strings.aMK() + rawName + Resources.Strings.amt() + FormatValue(head, 3) + Resources.Strings.amU() + (isPressure ? Resources.Strings.amV() : (normalized.Contains(Resources.Strings.amS()) ? (Resources.Strings.eF() + FormatValue(parsed.Item1.Value, 2) + Resources.Strings.amu()) : Resources.Strings.q()));
            return result;
        }
        ValueTuple<double?, string> reading = new ValueTuple<double?, string>(null, null);
        // FindReading with pipeMaterial is tried only while allowFallback is set. A null or
        // non-positive reading is ignored.
        if (allowFallback)
        {
            ValueTuple<double?, string> found = FindReading(element, new List<string> { pipeMaterial });
            if (found.Item1.HasValue && found.Item1.Value > 0.0)
            {
                reading = new ValueTuple<double?, string>(found.Item1, found.Item2);
            }
        }
        // Without a usable reading, the named heights are scanned again for amv, amW or amw names.
        if (!reading.Item1.HasValue)
        {
            foreach (ValueTuple<string, Catalog.a> entry in EnumerateNamedHeights(element))
            {
                string rawName;
                try
                {
                    rawName = entry.Item2.DefinitionName ?? Resources.Strings.q();
                }
                catch
                {
                    continue;
                }
                string normalized = NormalizeKey(rawName).Trim();
                if (!normalized.Contains(Resources.Strings.amv()) && !(normalized == Resources.Strings.amW()) && !normalized.StartsWith(Resources.Strings.amw()))
                    continue;

                ValueTuple<double?, string, string> parsed = ParseHeightEntry(entry.Item2);
                if (!parsed.Item1.HasValue)
                    continue;

                // A double whose unit type contains amX is scaled by 0.3048, so 10 becomes 3.048.
                // Everything else is used unscaled.
                double height = ((parsed.Item3 == Resources.Strings.alf() && parsed.Item2.Contains(Resources.Strings.amX())) ? (parsed.Item1.Value * 0.3048) : parsed.Item1.Value);
                if (!(height <= 0.0))
                {
                    reading = new ValueTuple<double?, string>(height, entry.Item1 + Resources.Strings.aMK() + rawName + Resources.Strings.RB());
                    break;
                }
            }
        }
        if (reading.Item1.HasValue)
        {
            // The reading is multiplied by factor: a 3.048 reading with factor 1.5 gives a head of
            // 4.572.
            result.head = reading.Item1.Value * factor;
            result.method = Resources.Strings.amx();
            result.detail = Resources.Strings.amY() + FormatValue(reading.Item1.Value, 2) + Resources.Strings.alT() + reading.Item2 + Resources.Strings.amy() + FormatValue(result.head, 3) + Resources.Strings.amU();
            return result;
        }
        double? velocity = null;
        string velocitySource = null;
        // Looks for a velocity by name. A direct match ends the search at once. A half match
        // doubles its value and is kept only until a direct match turns up.
        foreach (ValueTuple<string, Catalog.a> entry in EnumerateNamedHeights(element))
        {
            string rawName;
            try
            {
                rawName = entry.Item2.DefinitionName ?? Resources.Strings.q();
            }
            catch
            {
                continue;
            }
            string normalized = NormalizeKey(rawName).Trim();
            bool isDirect = normalized.Contains(Resources.Strings.amZ()) || normalized.Contains(Resources.Strings.amz()) || normalized.Contains(Resources.Strings.aNA()) || normalized.Contains(Resources.Strings.aNa());
            // aNB must also be a whole space-separated word of the normalized name, so a name that
            // merely contains it inside a longer word does not count as a half value.
            bool isHalf = (normalized.Contains(Resources.Strings.aNB()) && Enumerable.Contains(normalized.Split(new[] { ' ' }, StringSplitOptions.None), Resources.Strings.aNB())) || normalized.Contains(Resources.Strings.aNb());
            if (isDirect || isHalf)
            {
                ValueTuple<double?, string, string> parsed = ParseHeightEntry(entry.Item2);
                if (parsed.Item1.HasValue && !(parsed.Item1.Value <= 0.0))
                {
                    // A double with an aMI unit is converted from the internal flow unit and
                    // multiplied by 3.6. A name containing aNC is multiplied by 3.6 directly, and
                    // other values are used as they are.
                    double value = ((parsed.Item3 == Resources.Strings.alf() && parsed.Item2.Contains(Resources.Strings.aMI())) ? (converter.ConvertFlowFromInternal(parsed.Item1.Value) * 3.6) : (normalized.Contains(Resources.Strings.aNC()) ? (parsed.Item1.Value * 3.6) : parsed.Item1.Value));
                    if (isDirect)
                    {
                        velocity = value;
                        velocitySource = Resources.Strings.alQ() + entry.Item1 + Resources.Strings.aMK() + rawName + Resources.Strings.RB();
                        break;
                    }
                    // Only the first half value is used: 1.5 gives a velocity of 3.0, and later
                    // half values are ignored.
                    if (!velocity.HasValue)
                    {
                        velocity = 2.0 * value;
                        velocitySource = Resources.Strings.aNc() + entry.Item1 + Resources.Strings.aMK() + rawName + Resources.Strings.amt() + FormatValue(value, 2) + Resources.Strings.GP();
                    }
                }
            }
        }
        // With no velocity parameter, defaultVelocity is used and usedDefaultVelocity is set. The report rows and
        // summary count these separately.
        if (!velocity.HasValue)
        {
            velocity = defaultVelocity;
            result.usedDefaultVelocity = true;
            velocitySource = Resources.Strings.aND();
        }
        result.velocity = velocity;
        // Without an approach or with a non-positive value, no head is produced. The result is
        // marked aNE, with its reason set.
        if (approach == null || result.flow <= 0.0)
        {
            result.reason = Resources.Strings.aNd();
            result.method = Resources.Strings.aNE();
            result.detail = Resources.Strings.aNe() + result.reason;
            return result;
        }
        // Head from the approach value and velocity: squared = (36 × flow)² / v², then divided by
        // 9.80665. With flow 0.5 and v 6.0, squared = 18² / 36 = 9.0, so head ≈ 0.918.
        double squared = Math.Pow(36.0 * result.flow, 2.0) / Math.Pow(velocity.Value, 2.0);
        result.head = squared / 9.80665;
        result.method = Resources.Strings.aNF();
        result.detail = Resources.Strings.aNf() + FormatValue(result.flow, 3) + Resources.Strings.aNG() + FormatValue(velocity.Value, 2) + Resources.Strings.aNg() + FormatValue(squared, 2) + Resources.Strings.aNH() + FormatValue(result.head, 3) + Resources.Strings.aNh() + FormatValue(velocity.Value, 2) + Resources.Strings.aNI() + velocitySource + Resources.Strings.dt();
        return result;
    }

    /// <summary>
    /// Builds report rows in two passes, first over AlternateResults and then over namesById. The
    /// second pass adds secondary hazards that have no result of their own, so no key is added by
    /// both passes.
    /// </summary>
    internal List<Catalog.RecordHeader> ToReportEntries()
    {
        List<Catalog.RecordHeader> list = new List<Catalog.RecordHeader>();
        foreach (KeyValuePair<long, ClearanceResult> item in AlternateResults)
        {
            ClearanceResult value = item.Value;
            ValueTuple<string, string> names = GetNames(value.Element);
            // Rows are added only with a reason, or when the default velocity was used; the
            // latter show a range from defaultVelocity to head.
            string text = ((value.reason != null) ? Catalog.UiText.Bracket(value.reason) : (value.usedDefaultVelocity ? Catalog.UiText.FormatRange(defaultVelocity, value.head) : null));
            if (text != null)
            {
                list.Add(new Catalog.RecordHeader
                {
                    Id = item.Key,
                    Code = names.Item1,
                    Name = names.Item2,
                    Kind = value.Element.CategoryDisplayName ?? Resources.Strings.Ke(),
                    Owner = value.source ?? Resources.Strings.pw(),
                    Location = Resources.Strings.aNi(),
                    Remark = LookupName(item.Key),
                    Region = text
                });
            }
        }
        // Keys not found in data.accounts, or whose lookup throws, are skipped.
        foreach (KeyValuePair<long, string> item2 in namesById)
        {
            Z element = null;
            try
            {
                element = ((data?.accounts != null && data.accounts.ContainsKey(item2.Key)) ? data.accounts.Get(item2.Key).Element : null);
            }
            catch { }

            // Only elements without a result that also pass IsSecondaryHazard get a row, marked
            // with the bracketed aNJ text.
            if (element != null && !AlternateResults.ContainsKey(item2.Key) && IsSecondaryHazard(element))
            {
                ValueTuple<string, string> names2 = GetNames(element);
                list.Add(new Catalog.RecordHeader
                {
                    Id = item2.Key,
                    Code = names2.Item1,
                    Name = names2.Item2,
                    Kind = element.CategoryDisplayName ?? Resources.Strings.Ke(),
                    Owner = data.accounts.Get(item2.Key).system ?? Resources.Strings.pw(),
                    Location = Resources.Strings.aNi(),
                    Remark = LookupName(item2.Key),
                    Region = Catalog.UiText.Bracket(Resources.Strings.aNJ())
                });
            }
        }
        return list;
    }
    /// <summary>
    /// Returns null when there are no results. Otherwise it gives the total and one part for each
    /// non-zero method count.
    /// </summary>
    private string BuildSummaryText()
    {
        if (AlternateResults.GetCount() == 0)
        {
            return null;
        }
        List<ClearanceResult> list = Enumerable.ToList(AlternateResults.Values());
        // Each count matches one method that BuildHeightResult sets. A result with any other
        // method adds to the total only.
        int fromParameter = Enumerable.Count(list, (ClearanceResult c) => c.method == Resources.Strings.ams());
        int fromHeight = Enumerable.Count(list, (ClearanceResult c) => c.method == Resources.Strings.amx());
        int computed = Enumerable.Count(list, (ClearanceResult c) => c.method == Resources.Strings.aNF());
        int missing = Enumerable.Count(list, (ClearanceResult c) => c.method == Resources.Strings.aNE());
        // Counts the aNF results that used the default velocity, a subset of computed. With 5
        // results (2 ams, 1 amx, 2 aNF of which one used the default) the summary has three parts,
        // and the computed part mentions one default-velocity result.
        int computedWithDefault = Enumerable.Count(list, (ClearanceResult c) => c.method == Resources.Strings.aNF() && c.usedDefaultVelocity);
        List<string> parts = new List<string>();
        if (fromParameter > 0)
        {
            parts.Add(Catalog.NumberFormatter.IntToText(fromParameter) + Resources.Strings.aNj());
        }
        if (fromHeight > 0)
        {
            parts.Add(Catalog.NumberFormatter.IntToText(fromHeight) + Resources.Strings.aNK());
        }
        if (computed > 0)
        {
            // The default velocity is formatted with the Kq format and the CQ culture, so its
            // decimal mark does not depend on the machine's culture.
            parts.Add(Catalog.NumberFormatter.IntToText(computed) + Resources.Strings.aNk() + ((computedWithDefault > 0) ? (Resources.Strings.aNL() + Catalog.NumberFormatter.IntToText(computedWithDefault) + Resources.Strings.aNl() + defaultVelocity.ToString(Resources.Strings.Kq(), new CultureInfo(Resources.Strings.CQ())) + Resources.Strings.aNM()) : Resources.Strings.q()));
        }
        if (missing > 0)
        {
            parts.Add(Catalog.NumberFormatter.IntToText(missing) + Resources.Strings.aNm());
        }
        return Resources.Strings.aNN() + Catalog.NumberFormatter.IntToText(list.Count) + Resources.Strings.aNn() + string.Join(Resources.Strings.KG(), parts);
    }
    /// <summary>
    /// Stores the variant in currentVariant before ComputeValue runs, and the value stays set after
    /// the call returns.
    /// </summary>
    public ValueTuple<double, string, string> ComputeClearance(Z element, Catalog.A first, Catalog.A second, string variant = "AF")
    {
        currentVariant = variant;
        return ComputeValue(element, first, second);
    }
    /// <summary>
    /// Returns clearance, detail and circuit text from ComputeClearance, plus a connection label,
    /// the largest positive scaled child value, a name and a fallback flag.
    /// </summary>
    public ValueTuple<double, string, string, string, double?, string, bool> ComputeDetailedClearance(Z element, Catalog.A first, Catalog.A second, bool useFallback, string variant = "AF")
    {
        bool savedFallback = allowFallback;
        // useFallback false turns fallback off for this call only, while true keeps whatever
        // allowFallback already held.
        if (!useFallback)
        {
            allowFallback = false;
        }
        try
        {
            var (clearance, detail, circuitText) = ComputeClearance(element, first, second, variant);

            string connectionLabel = null;
            // The label is taken only when cachedRows has an entry for this element with a
            // non-null first item, so otherwise it stays null.
            if (cachedRows.TryGetValue(GetKey(element), out var connectionTypeResult) &&
                connectionTypeResult.Item1 != null)
            {
                string term = connectionTypeResult.Item1;

                if (term == Resources.Strings.alP())
                {
                    // The alP term is resolved to Tp when isEnabled, otherwise to
                    // ClassifyAlignment's answer. A term missing from TermLabelMap is shown as it
                    // is.
                    term = isEnabled ? Resources.Strings.Tp() : ClassifyAlignment(element, first, second);
                }

                connectionLabel = TermLabelMap.TryGetValue(term, out var label) ? label : term;
            }

            double? diameterMax = null;
            try
            {
                // Null and non-positive scaled values are dropped, and any exception leaves
                // diameterMax null rather than failing the call.
                var linhaSegmentos = Enumerable.Select(Enumerable.Where(Enumerable.Select(GetFilteredChildren(element), TryGetScaledValue), c => c != null && c > 0), static c => c.Value);
                var list = Enumerable.ToList(linhaSegmentos);
                if (list.Count > 0)
                {
                    diameterMax = Enumerable.Max(list);
                }
            }
            catch { }

            // isRetorno is set only when there is no circuit text and the detail contains alQ.
            bool isRetorno = (circuitText == null && detail != null && detail.Contains(Resources.Strings.alQ()));
            // The name is q() whenever circuit text exists, aNO for isRetorno, and ID otherwise.
            string fmName = circuitText != null ? Resources.Strings.q() : (isRetorno ? Resources.Strings.aNO() : Resources.Strings.ID());

            // allowFallback is read here, before the finally block restores it, so the flag
            // reflects this call's setting.
            return new ValueTuple<double, string, string, string, double?, string, bool>(clearance, detail, circuitText, connectionLabel, diameterMax, fmName, allowFallback && !isRetorno);
        }
        finally
        {
            // Restores the caller's allowFallback even when the calculation throws.
            allowFallback = savedFallback;
        }
    }

    /// <summary>
    /// Returns pipeMaterial, the same value BuildHeightResult compares parameter names against and
    /// passes to FindReading.
    /// </summary>
    public string StationName
    {
        get
        {
            return pipeMaterial;
        }
    }
}
