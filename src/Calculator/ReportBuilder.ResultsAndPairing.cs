/*
 * Turns pipeline data into report rows and pairs source elements with the candidate links they
 * serve. AssignPairs collects family-instance sources that have an obstruction status and sorts
 * out which ones can be paired. It updates counters and message lists as it goes. It then resolves
 * a flow value for each kept source, builds its clearance summary and appends it to accepted,
 * which it re-sorts by score at the end. BuildResults maps each data.positions entry to a
 * SampleResult and reads accepted through each entry's sourceIndex, so it depends on AssignPairs
 * having filled accepted first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Catalog;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Strings = global::Resources.Strings;

namespace Calculator
{

    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// Returns an empty list when data is null and skips entries whose value or Element is
        /// null. Rows are ordered by Minimum, then Description compared ordinally, then sample id,
        /// using the Helpers comparers.
        /// </summary>
        public List<SampleResult> BuildResults()
        {
            List<SampleResult> list = new List<SampleResult>();
            if (data == null)
            {
                return list;
            }
            foreach (KeyValuePair<(long, string), Edge2> entry in data.positions)
            {
                // A fresh matcher per entry, because its Key is what the Categories.First
                // predicate tests.
                TupleKeyMatcher matcher = new TupleKeyMatcher();
                Edge2 value = entry.Value;
                if (value != null && value.Element != null)
                {
                    (string, string) names = GetNames(value.Element);
                    // A null status is replaced by Strings.q() before the case-insensitive
                    // substring test, so IndexOf never sees null.
                    bool isDefault = (value.status ?? Strings.q()).IndexOf(Strings.anI(), StringComparison.OrdinalIgnoreCase) >= 0;
                    matcher.Key = (isDefault ? DefaultCategory.Item1 : ClassifyVelocity(value.Pressure));
                    // The default path skips the lookup. Otherwise Categories.First throws if no
                    // category matches the velocity class computed from Pressure.
                    int[] indices = (isDefault ? DefaultCategory.Item3 : Categories.First(matcher.MatchesTupleKey).Item3);
                    SampleResult result = new SampleResult
                    {
                        Id = value.Element.Id,
                        Label = names.Item1,
                        Unit = names.Item2
                    };
                    string code;
                    // The fallback chain only runs when ExtractLabel returns an empty string. It
                    // tries the first name, then the ALL_MODEL_MARK parameter, then Strings.sk()
                    // joined with the element Id. For example, an empty name and no mark give
                    // Strings.sk() followed by the Id.
                    if (ExtractLabel(value.connector, value.Element).Length <= 0)
                    {
                        code = (string.IsNullOrEmpty(names.Item1) ? (value.Element.GetBuiltInParameter("ALL_MODEL_MARK")?.AsString() ?? (Strings.sk() + value.Element.Id)) : names.Item1);
                    }
                    else
                    {
                        code = ExtractLabel(value.connector, value.Element);
                    }
                    result.Code = code;
                    // Takes the key's string part first, then flowNote, then Strings.q().
                    result.Description = entry.Key.Item2 ?? value.flowNote ?? Strings.q();
                    // A status equal to Strings.FN() blanks the category. The same test sets
                    // IsValid below.
                    result.Category = value.status == Strings.FN() ? Strings.q() : value.status ?? Strings.q();
                    result.Source = matcher.Key;
                    result.Indices = indices;
                    result.Minimum = value.Pressure;
                    result.Maximum = value.staticPressure;
                    result.Average = value.Flow;
                    result.Deviation = value.HeadLoss;
                    result.Median = value.nominalValue;
                    result.Sum = value.allocated;
                    result.IsValid = value.status == Strings.FN();
                    // Comment is filled only when computeAllocations is set; otherwise it stays
                    // null.
                    result.Comment = (computeAllocations ? value.sizeNote : null);
                    try
                    {
                        // If GetLocationKey throws, the exception is swallowed and Note falls back
                        // to Strings.q(), the same value used when there is no connector.
                        result.Note = ((value.connector != null) ? GetLocationKey(value.connector) : Strings.q());
                    }
                    catch
                    {
                        result.Note = Strings.q();
                    }
                    result.Reference = ExtractLabel(value.connector, value.Element);
                    try
                    {
                        // seen removes duplicate ids across the chain, the accepted owner and the
                        // row's own element. Accounts are passed only when they hold at least one
                        // item, otherwise null.
                        HashSet<long> seen = new HashSet<long>();
                        foreach ((Account, int?) item in CollectChain(value.parentKey, value.childIndex, 2000, (value.accounts != null && value.accounts.GetCount() > 0) ? value.accounts : null))
                        {
                            if (item.Item1?.Element != null && seen.Add(item.Item1.Element.Id))
                            {
                                result.SampleIds.Add(item.Item1.Element.Id);
                            }
                        }
                        // The bounds check guards the index into accepted. Inserting at position 0
                        // makes the source owner lead SampleIds, ahead of the chain ids in
                        // enumeration order, with the row's own Id added last.
                        if (value.sourceIndex >= 0 && value.sourceIndex < accepted.Count && accepted[value.sourceIndex].owner != null && seen.Add(accepted[value.sourceIndex].owner.Id))
                        {
                            result.SampleIds.Insert(0, accepted[value.sourceIndex].owner.Id);
                        }
                        if (seen.Add(result.Id))
                        {
                            result.SampleIds.Add(result.Id);
                        }
                    }
                    catch
                    {
                        // On any failure the ids gathered so far are kept and the row's own Id is
                        // appended if absent, so SampleIds ends up containing it on every path.
                        if (!result.SampleIds.Contains(result.Id))
                        {
                            result.SampleIds.Add(result.Id);
                        }
                    }
                    try
                    {
                        // Errors from FillSection are ignored; the row is still added with
                        // whatever it already holds.
                        FillSection(value, result);
                    }
                    catch
                    {
                    }
                    list.Add(result);
                }
            }
            return list.OrderBy(Helpers.Instance.GetMinimum)
                .ThenBy(Helpers.Instance.GetDescription, StringComparer.Ordinal)
                .ThenBy(Helpers.Instance.GetSampleId)
                .ToList();
        }

        /// <summary>
        /// Builds a search key from both names plus the string values of two looked-up parameters.
        /// Empty, missing or throwing lookups are skipped, and the parts are joined with
        /// Strings.es() before ToSearchKey. AssignPairs tests lossPairs keys against this text by
        /// substring.
        /// </summary>
        private string DescribeEntry(Z element)
        {
            var value = GetNames(element);
            List<string> list = new List<string>
            {
                value.Item1,
                value.Item2
            };
            string[] array = new string[2]
            {
                Strings.ani(),
                Strings.anJ()
            };
            foreach (string name in array)
            {
                try
                {
                    Catalog.a parameter = element.LookupParameter(name);
                    if (parameter != null && !string.IsNullOrEmpty(parameter.AsString()))
                    {
                        list.Add(parameter.AsString());
                    }
                }
                catch
                {
                }
            }
            return NumberFormatter.ToSearchKey(string.Join(Strings.es(), list));
        }

        private void AssignPairs()
        {
            // Only the first element found for a GetKey value is kept, because later duplicates
            // are skipped. Only family instances whose obstruction status is non-null are added.
            OrderedDictionary<long, (Z Root, string Kind, List<Catalog.A> Links)> sources = new OrderedDictionary<long, (Z Root, string Kind, List<Catalog.A> Links)>();
            IEnumerable<string> enumerable = NameSetE;
            IEnumerable<string> second = new string[1]
            {
                Strings.yF()
            };
            foreach (string name in enumerable.Concat(second))
            {
                foreach (Z source in FindSources(name))
                {
                    if (!source.IsFamilyInstance || sources.ContainsKey(GetKey(source)))
                    {
                        continue;
                    }
                    var (status, obstacles) = GetObstructionStatus(source);
                    if (status != null)
                    {
                        sources.Add(GetKey(source), (source, status, obstacles));
                    }
                }
            }
            List<(long Key, Z Root, List<Catalog.A> Links)> list = new List<(long Key, Z Root, List<Catalog.A> Links)>();
            Dictionary<long, string> dictionary = new Dictionary<long, string>();
            // Snapshot of every source key, handed to SplitObstacleGroups for each source.
            HashSet<long> knownKeys = new HashSet<long>(sources.Keys());

            // Sources are handled in ascending key order, which fixes the order of counters and
            // messages.
            using var enumerator = sources.OrderBy(q => q.Key).GetEnumerator();

            while (enumerator.MoveNext())
            {
                var current = enumerator.Current;
                ReachableFilter filter = new ReachableFilter();
                filter.Owner = this;
                long key = current.Key;
                filter.Root = current.Value.Item1;
                string kind = current.Value.Item2;
                List<Catalog.A> links = current.Value.Item3;
                string text = ((kind == Strings.aKU()) ? Strings.anj() : Strings.zt());
                // Sources with a restricted name that do not match the main id are only counted,
                // akT if any filtered candidates exist and akU otherwise, and are never paired.
                if (!MatchesMainId(filter.Root) && HasRestrictedName(filter.Root))
                {
                    if (FilterCandidates(filter.Root, kind == Strings.aKU(), links).Count > 0)
                    {
                        counters[Strings.akT()]++;
                    }
                    else
                    {
                        counters[Strings.akU()]++;
                    }
                    continue;
                }
                var (candidates, note, tagged, blocking) = SplitObstacleGroups(filter.Root, kind == Strings.aKU(), links, knownKeys);
                filter.Candidates = candidates;
                List<Catalog.A> filtered = FilterCandidates(filter.Root, kind == Strings.aKU(), links);
                // akT counts sources whose filtered set differs from the split candidates in size
                // or membership. Otherwise akt counts candidates that sit at different heights,
                // for example 1.2 and 1.2000001 m, which differ by 1e-7, more than 1e-9. Both
                // cases still continue to pairing.
                if (filtered.Count != filter.Candidates.Count || filtered.Any(filter.NotInCandidates))
                {
                    counters[Strings.akT()]++;
                }
                else if (filter.Candidates.Count > 0 && Math.Abs(filter.Candidates.Min(GetHeightInMeters) - filter.Candidates.Max(GetHeightInMeters)) > 1E-09)
                {
                    counters[Strings.akt()]++;
                }
                // On a conflict, candidates passing IsReachableRoute are removed and their count
                // is reported. If nothing is left, the source is dropped without touching any
                // counter.
                if (filter.Candidates.Count > 0 && HasConflict(filter.Root))
                {
                    NotInListFilter excluded = new NotInListFilter();
                    excluded.Items = filter.Candidates.Where(filter.IsReachableRoute).ToList();
                    if (excluded.Items.Count > 0)
                    {
                        filter.Candidates = filter.Candidates.Where(excluded.NotInItems).ToList();
                        conflictMessages.Add(text + Strings.es() + BuildDescription(filter.Root) + Strings.anK() + NumberFormatter.IntToText(excluded.Items.Count) + Strings.ank());
                        if (filter.Candidates.Count == 0)
                        {
                            continue;
                        }
                    }
                }
                // A source with no candidates counts under akU only when it has no tagged
                // obstacles; otherwise a tag note records how many there were.
                if (filter.Candidates.Count == 0)
                {
                    if (tagged.Count == 0)
                    {
                        counters[Strings.akU()]++;
                    }
                    else
                    {
                        tagNotes.Add(text + Strings.eg() + BuildDescription(filter.Root) + Strings.QP() + NumberFormatter.IntToText(tagged.Count) + Strings.anL());
                    }
                    continue;
                }
                // Each blocking obstacle adds a line giving its height above field to 3 decimals,
                // its name and the owner of its first filtered parent. Strings.pw() stands in when
                // the name or host is missing.
                foreach (Catalog.A obstacle in blocking)
                {
                    Z host = null;
                    foreach (Catalog.A parent in GetFilteredParents(obstacle))
                    {
                        host = parent.Owner;
                        break;
                    }
                    string obstacleName = GetNameOrEmpty(obstacle);
                    conflictLines.Add(BuildDescription(filter.Root) + Strings.anl() + FormatValue(ToHeightAboveField(GetHeightInMeters(obstacle)), 3) + Strings.HR() + ((obstacleName.Length > 0) ? obstacleName : Strings.pw()) + Strings.anM() + ((host != null) ? BuildDescription(host) : Strings.pw()) + Strings.anm());
                }
                if (!string.IsNullOrEmpty(note))
                {
                    conflictMessages.Add(text + Strings.es() + BuildDescription(filter.Root) + Strings.eg() + note);
                }
                // The kind is kept per key for the flow stage, and the list carries the trimmed
                // candidates.
                dictionary[key] = kind;
                list.Add((key, filter.Root, filter.Candidates));
            }
            // Sorted by lowest height before flows are assigned, so flowValues[i] pairs with the
            // i-th source in this order.
            list = NumberFormatter.SortWith(list, Helpers.Instance.CompareByLowestHeight);
            if (skippedNames.Count > 0)
            {
                conflictMessages.Add(Strings.anN() + string.Join(Strings.KG(), skippedNames));
            }
            HashSet<string> usedKeys = new HashSet<string>();
            // Warns when several flow values exist but their count differs from the number of kept
            // sources.
            if (flowValues.Count > 1 && flowValues.Count != list.Count)
            {
                conflictMessages.Add(Strings.ann() + NumberFormatter.IntToText(flowValues.Count) + Strings.anO() + NumberFormatter.IntToText(list.Count) + Strings.ano());
            }
            for (int i = 0; i < list.Count; i++)
            {
                long key = list[i].Item1;
                Z element = list[i].Item2;
                List<Catalog.A> links = list[i].Item3;
                double? flow = null;
                string flowSource = Strings.q();
                string description = DescribeEntry(element);
                // Flow is resolved in order: the first lossPairs key found in the description,
                // then a single shared flow value, then flowValues[i] by position. With 3 flow
                // values and 4 sources, the fourth source keeps a null flow.
                foreach (KeyValuePair<string, double> pair in lossPairs)
                {
                    if (description.Contains(pair.Key))
                    {
                        flow = pair.Value;
                        flowSource = Strings.anP() + pair.Key + Strings.RB();
                        usedKeys.Add(pair.Key);
                        break;
                    }
                }
                if (!flow.HasValue && flowValues.Count > 0)
                {
                    if (flowValues.Count == 1)
                    {
                        flow = flowValues[0];
                        flowSource = Strings.anp();
                    }
                    else if (i < flowValues.Count)
                    {
                        flow = flowValues[i];
                        flowSource = NumberFormatter.IntToText(i + 1) + Strings.anQ();
                    }
                }
                (double?, string, string, string) summary = BuildClearanceSummary(element, links, flow, flowSource, dictionary[key] == Strings.aKU());
                if (!string.IsNullOrEmpty(summary.Item4))
                {
                    conflictMessages.Add(Strings.anq() + BuildDescription(element) + Strings.eg() + summary.Item4);
                }
                // Every list entry has at least one candidate, so Min has items to work on.
                double minimum = links.Min(GetHeightInMeters);
                // Reports a summary height that falls more than 1e-6 below the lowest candidate
                // height.
                if (summary.Item1.HasValue && summary.Item1.Value < minimum - 1E-06)
                {
                    conflictMessages.Add(Strings.anq() + BuildDescription(element) + Strings.anR() + FormatValue(ToHeightAboveField(summary.Item1.Value), 3) + Strings.anr() + FormatValue(ToHeightAboveField(minimum), 3) + Strings.anS());
                }
                accepted.Add(new Index
                {
                    owner = element,
                    holdings = links,
                    score = summary.Item1.Value,
                    flowSource = summary.Item2,
                    detail = summary.Item3,
                    minimumHeight = minimum,
                    kind = dictionary[key]
                });
                // Records each accepted source key.
                excludedIds.Add(key);
            }
            // Reports every lossPairs key that no source description matched.
            foreach (KeyValuePair<string, double> pair in lossPairs)
            {
                if (!usedKeys.Contains(pair.Key))
                {
                    conflictMessages.Add(Strings.ans() + pair.Key + Strings.anT());
                }
            }
            // Re-sorted by score; BuildResults reads accepted in this order through sourceIndex.
            accepted = NumberFormatter.SortWith(accepted, Helpers.Instance.CompareByScore);
        }

        /// <summary>
        /// Combines both names and the element's numeric key with fixed separators. It is static
        /// and reads the names through the given builder.
        /// </summary>
        private static string BuildEntryKey(ReportBuilder builder, Z element)
        {
            var value = builder.GetNames(element);
            return value.Item1 + Strings.IJ() + value.Item2 + Strings.VY() + NumberFormatter.LongToText(GetKey(element)) + Strings.dt();
        }
    }
}
