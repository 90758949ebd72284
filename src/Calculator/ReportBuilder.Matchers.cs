/*
 * Small helper types nested in ReportBuilder hold captured values such as ids, texts, word lists
 * and lookups, and each exposes one-purpose predicates, selectors or formatters that report code
 * can pass into LINQ queries, sorts and string joins. Callers fill the public fields after
 * construction, since no constructor here sets any, so every reference field a method reads must
 * be assigned before that method runs. ReportWriter gathers the formatting of report lines and
 * appends titled, capped sections to its shared Lines list. GroupResolver keeps a union-find
 * parent map that it shortens while searching. HeightEntryEnumerator lazily yields the parameters
 * of an element and of its parent, skipping anything that fails to read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Catalog;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        private sealed partial class ConnectedTargetFinder
        {
            /// <summary>
            /// True only when the link record for id has the kind returned by
            /// Resources.Strings.Io() and also carries a flag; the record is looked up again for
            /// each of the two tests.
            /// </summary>
            internal bool HasPrimaryLink(long id)
            {
                return Links.Get(id).kind == Resources.Strings.Io() && Links.Get(id).flag != null;
            }

            /// <summary>
            /// Returns the flag without the kind test that HasPrimaryLink makes, so callers that
            /// rely on that test must call HasPrimaryLink first.
            /// </summary>
            internal Flag GetPrimaryLink(long id)
            {
                return Links.Get(id).flag;
            }

            /// <summary>
            /// A secondary link exists when the record for id has a non-null batch;
            /// GetSecondaryLink returns that same field, so a null from it carries the same meaning
            /// as false here.
            /// </summary>
            internal bool HasSecondaryLink(long id)
            {
                return Links.Get(id).batch != null;
            }

            internal Batch GetSecondaryLink(long id)
            {
                return Links.Get(id).batch;
            }

            /// <summary>
            /// Merges the lists that selector returns for each provider in SourceLists into one
            /// list with no repeats, keeping first-seen order: providers yielding [a, b] and [b, c]
            /// give [a, b, c]. The Contains check scans the whole result list, so the cost grows
            /// with the square of the number of distinct values.
            /// </summary>
            internal List<string> CollectDistinct(Func<DataProvider, List<string>> selector)
            {
                List<string> result = new List<string>();
                foreach (DataProvider provider in SourceLists)
                {
                    foreach (string value in selector(provider))
                    {
                        if (!result.Contains(value))
                        {
                            result.Add(value);
                        }
                    }
                }
                return result;
            }
        }

        private sealed class ExclusionFilter2
        {
            public int ExcludedValue;
            public List<int> ExcludedValues;

            /// <summary>
            /// A value passes when it equals ExcludedValue or is absent from ExcludedValues. With
            /// ExcludedValue 3 and ExcludedValues [3, 5], 3 passes, 5 fails and 7 passes.
            /// ExcludedValues is read only when the first test fails, so it can be null only if
            /// every value tested equals ExcludedValue.
            /// </summary>
            internal bool IsAllowed(Catalog.A item, int value)
            {
                return value == ExcludedValue || !ExcludedValues.Contains(value);
            }
        }

        private sealed class RecordLookup
        {
            public Index Records;
            /// <summary>
            /// KeyMatcher reaches the source lists through this finder, so it must be set before
            /// any KeyMatcher built on this lookup runs.
            /// </summary>
            public ConnectedTargetFinder Filter;

            /// <summary>
            /// Maps a position in Records.holdings to a record through ReportBuilder.GetFirstPart;
            /// index must be a valid position in holdings.
            /// </summary>
            internal Z ResolveRecord(int index)
            {
                return ReportBuilder.GetFirstPart(Records.holdings[index]);
            }
        }

        private sealed class KeyMatcher
        {
            public (int, long) Key;
            public RecordLookup Context;

            /// <summary>
            /// Compares the item's key with the key of the element of the account stored under
            /// Key.Item2 in the source lists reached through Context.Filter.Context. That target
            /// key is looked up again on every call, so matching many items repeats the lookup each
            /// time.
            /// </summary>
            internal bool MatchesKey(Z item)
            {
                return ReportBuilder.GetKey(item) == ReportBuilder.GetKey(Context.Filter.Context.SourceLists.accounts.Get(Key.Item2).Element);
            }
        }

        private sealed class LabelResolver2
        {
            public ReportBuilder Owner;
            public string[] ExcludedNames;
            public Func<long, string, bool> Predicate;
            public Func<string, IEnumerable<Z>> LookupFunc;
            public Func<Catalog.A, bool> RecordPredicate;
            public Func<Catalog.A, string> RecordKey;
            public Func<Catalog.A, bool> RecordExclusion;

            /// <summary>
            /// Hands the name to Owner.FindSources without filtering the result.
            /// </summary>
            internal IEnumerable<Z> LookupRecords(string name)
            {
                return Owner.FindSources(name);
            }

            internal bool IsExcluded(Catalog.A item)
            {
                // An item is excluded when its category from ResolveCategory is in ExcludedNames,
                // or when ClassifyReference gives it any non-null value. The category test runs
                // first, so ResolveCategory is called for every item.
                return ExcludedNames.Contains(Owner.ResolveCategory(item)) || ReportBuilder.ClassifyReference(item) != null;
            }

            internal string JoinKeys(IEnumerable<Catalog.A> items)
            {
                // Maps each item to a key, drops repeats and joins the rest with the separator
                // from Resources.Strings.hM(). When RecordKey is null, it is set to ResolveKey on
                // first use and kept for later calls, so a RecordKey supplied by the caller takes
                // precedence.
                return string.Join(Resources.Strings.hM(), items.Select(RecordKey ?? (RecordKey = ResolveKey)).Distinct());
            }

            internal string ResolveKey(Catalog.A item)
            {
                // Prefers the reference classification and falls back to the category only when
                // that is null; the result can still be null, which string.Join writes as an empty
                // entry.
                return ReportBuilder.ClassifyReference(item) ?? Owner.ResolveCategory(item);
            }

            internal bool IsUnresolved(Catalog.A item)
            {
                // Items for which ResolveCategory returns null count as unresolved, whatever
                // ClassifyReference would say about them.
                return Owner.ResolveCategory(item) == null;
            }
        }

        private sealed class ValueChecker
        {
            public long Id;
            public LabelResolver2 Source;

            /// <summary>
            /// Binds Id to Source.Predicate so the predicate can be used where a one-argument
            /// string test is needed; Accepts gives the same result.
            /// </summary>
            internal bool Passes(string value)
            {
                return Source.Predicate(Id, value);
            }

            internal bool Rejects(Catalog.A item)
            {
                // Tests the item's resolved category rather than a raw string, and negates the
                // predicate, so it selects the items that the predicate rejects for Id.
                return !Source.Predicate(Id, Source.Owner.ResolveCategory(item));
            }

            internal bool Accepts(string value)
            {
                return Source.Predicate(Id, value);
            }
        }

        private sealed class WeightCalculator
        {
            public double Baseline;

            internal double ComputeDelta(Delta delta)
            {
                // Adds the gain and the static correction of delta to Baseline and subtracts its
                // height: with Baseline 10, totalGain 2, totalStaticCorrection 0.5 and height 4,
                // the result is 8.5.
                return Baseline + delta.totalGain + delta.totalStaticCorrection - delta.height;
            }
        }

        private sealed class NameMatcher
        {
            public Z Target;
            public ReportBuilder Owner;
            public Func<string, bool> Selector;

            internal bool Matches(string name)
            {
                // True when Owner.data.positions holds the pair of Target's key and name; Target's
                // key is recomputed on each call.
                return Owner.data.positions.ContainsKey((ReportBuilder.GetKey(Target), name));
            }
        }

        private sealed class ReportWriter
        {
            public ReportBuilder Owner;
            /// <summary>
            /// Counts, Labels, Sizes and Ranks are keyed by the same strings the formatters
            /// receive. FormatCount, FormatSize and FormatRank index them directly, so a missing
            /// key throws KeyNotFoundException.
            /// </summary>
            public Dictionary<string, int> Counts;
            public Dictionary<string, string> Labels;
            public Dictionary<string, int> Sizes;
            public Catalog.OrderedDictionary<long, Account> Nodes;
            /// <summary>
            /// Output buffer that AppendSection adds to; it must be non-null before any section is
            /// written.
            /// </summary>
            public List<string> Lines;
            public Dictionary<string, int> Ranks;
            public Catalog.OrderedDictionary<(long, string), Edge2> Edges;
            public Func<Edge2, string> EntryLabel;
            public Func<Account, string> NodeLabel;
            public Func<long, string> IdLabel;
            public Func<Z, string> RecordLabel;

            internal string FormatStatus(string key)
            {
                // Uses the alias with a fixed suffix unless the alias equals the marker from
                // Resources.Strings.sO(). For that marker it falls back to the pipe type for key
                // wrapped in fixed text, so pipeTypes needs an entry only for keys carrying the
                // marker.
                if (Owner.aliasMap[key] != Resources.Strings.sO())
                {
                    return Owner.aliasMap[key] + Resources.Strings.cMu();
                }
                return Resources.Strings.cMV() + Owner.pipeTypes[key] + Resources.Strings.dt();
            }

            internal string FormatValue(double value)
            {
                // Formats value to three decimals through FormatNumber, and
                // Owner.computeAllocations chooses between two fixed prefixes.
                return string.Concat(Owner.computeAllocations ? Resources.Strings.cMv() : Resources.Strings.Fn(), ReportBuilder.FormatNumber(value, 3), Resources.Strings.LR());
            }

            internal bool HasCount(string key)
            {
                // A key with no entry and a key whose count is zero both give false, so this can
                // filter keys before FormatCount, which would throw on a missing key.
                return Counts.TryGetValue(key, out int count) && count != 0;
            }

            internal string FormatCount(string key)
            {
                // Writes the count as text, a separator and then the label, so Counts and Labels
                // must both hold the key.
                return Catalog.NumberFormatter.IntToText(Counts[key]) + Resources.Strings.es() + Labels[key];
            }

            internal string FormatSize(string key)
            {
                // The scale unit for key comes first and the size second; Sizes must hold the key.
                return ReportBuilder.ScaleUnitMap[key] + Resources.Strings.eg() + Catalog.NumberFormatter.IntToText(Sizes[key]);
            }

            internal string FormatEntry(Edge2 edge)
            {
                // An edge with no connector gets the fixed string from Resources.Strings.q()
                // instead of a location key.
                if (edge.connector == null)
                {
                    return Resources.Strings.q();
                }
                return Owner.GetLocationKey(edge.connector);
            }

            internal string FormatNode(Account account)
            {
                return Owner.GetLocationKey(account.entry);
            }

            internal bool IsSignificant(Account account)
            {
                // Velocity must exceed Owner.extentY by more than 1e-09, so a velocity equal to
                // extentY, or above it only by rounding noise, does not count as significant.
                return account.segment.velocity > Owner.extentY + 1e-09;
            }

            internal string NameOf(long id)
            {
                // Returns the first part of the entry tuple stored for id.
                return Owner.entries[id].Item1;
            }

            internal string FormatReference(Annotation annotation)
            {
                return string.Concat(Resources.Strings.cMW(), Owner.BuildDescription(annotation.Element), Resources.Strings.eg(), annotation.Label);
            }

            internal bool IsUnlinkedEntry(KeyValuePair<long, Account> entry)
            {
                // Selects accounts of the kind returned by Resources.Strings.alj() whose
                // accumulated flow is zero or negative and that have no bucket under the same id
                // in Owner.data.buckets.
                return entry.Value.kind == Resources.Strings.alj() && entry.Value.segment.accumulatedFlow <= 0d && !Owner.data.buckets.ContainsKey(entry.Key);
            }

            internal int CountMembers(long id)
            {
                return Owner.data.buckets.Get(id).items.Count;
            }

            internal string LabelOf(long id)
            {
                // Looks the id up in this writer's Nodes, not in Owner.data, so the id must belong
                // to the node set the writer was given.
                return Owner.BuildDescription(Nodes.Get(id).Element);
            }

            internal string FormatRecord(Z record)
            {
                if (record == null)
                {
                    // A null record gets the placeholder from Resources.Strings.pw() instead of a
                    // description.
                    return Resources.Strings.pw();
                }
                return Owner.BuildDescription(record);
            }

            internal void AppendSection(string title, IList<string> items, int limit = 300)
            {
                // An empty list writes nothing, so a section without items leaves neither its
                // separator line nor its header behind.
                if (items.Count == 0)
                {
                    return;
                }
                Lines.Add(Resources.Strings.q());
                // The header shows the full item count, even when fewer lines follow.
                Lines.Add(title + Resources.Strings.eF() + Catalog.NumberFormatter.IntToText(items.Count) + Resources.Strings.dt());
                // At most limit items are written, each passed through PrefixEuAlt; with the
                // default limit of 300, a list of 320 gives 300 item lines.
                Lines.AddRange(items.Take(limit).Select(Helpers.Instance.PrefixEuAlt));
                // When items were cut, one more line gives the number left out: 20 in the 320-item
                // case.
                if (items.Count > limit)
                {
                    Lines.Add(Resources.Strings.Xm() + Catalog.NumberFormatter.IntToText(items.Count - limit) + Resources.Strings.dt());
                }
            }

            internal string FormatRank(string key)
            {
                // Writes the padded rank, a separator and the key itself; Ranks must hold the key.
                return string.Concat(ReportBuilder.PadCount(Ranks[key]), Resources.Strings.TH(), key);
            }

            internal string FormatDetail(ClearanceResult result)
            {
                // Builds one line per clearance result from the source, the element description,
                // flow and head to three decimals, the method and the detail. The velocity part
                // appears only when a velocity is present and the method equals the string from
                // Resources.Strings.aNF(); a marker is added to it when the default velocity was
                // used.
                return string.Concat(new string[]
                {
                    result.source,
                    Resources.Strings.Jy(),
                    Owner.BuildDescription(result.Element),
                    Resources.Strings.cMw(),
                    ReportBuilder.FormatValue(result.flow, 3),
                    Resources.Strings.cMX(),
                    result.method,
                    Resources.Strings.cMx(),
                    ReportBuilder.FormatValue(result.head, 3),
                    Resources.Strings.amU(),
                    result.velocity.HasValue && result.method == Resources.Strings.aNF()
                        ? string.Concat(Resources.Strings.cMY(), ReportBuilder.FormatValue(result.velocity.Value, 2), Resources.Strings.Em(), result.usedDefaultVelocity ? Resources.Strings.cMy() : Resources.Strings.q())
                        : Resources.Strings.q(),
                    Resources.Strings.QP(),
                    result.detail
                });
            }

            internal string FormatNodeLabel(Account account)
            {
                return Owner.BuildDescription(account.Element);
            }

            internal string FormatNodeSummary(Account account)
            {
                // Writes accumulated and declared flow to two decimals after the element
                // description and the system.
                return string.Concat(new string[]
                {
                    Owner.BuildDescription(account.Element),
                    Resources.Strings.sS(),
                    account.system,
                    Resources.Strings.aQp(),
                    ReportBuilder.FormatNumber(account.segment.accumulatedFlow, 2),
                    Resources.Strings.cMZ(),
                    ReportBuilder.FormatNumber(account.segment.declaredFlow, 2)
                });
            }

            internal string FormatNodeDetail(Account account)
            {
                // The diameter is multiplied by 1000 before formatting to one decimal, so a stored
                // 0.15 is shown from 150. Design flow is written to three decimals and velocity to
                // two.
                return string.Concat(new string[]
                {
                    account.system,
                    Resources.Strings.Jy(),
                    Owner.BuildDescription(account.Element),
                    Resources.Strings.cMw(),
                    ReportBuilder.FormatNumber(account.segment.designFlow, 3),
                    Resources.Strings.cMz(),
                    ReportBuilder.FormatNumber(account.segment.diameter * 1000d, 1),
                    Resources.Strings.cmA(),
                    ReportBuilder.FormatNumber(account.segment.velocity, 2),
                    Resources.Strings.Op()
                });
            }

            /// <summary>
            /// Goes through every edge in sorted order and climbs its chain of parentKey links
            /// starting from the edge's own parentKey. When the climb reaches id, the edge is
            /// listed once and the climb stops. The chain is the edge's own accounts when it has
            /// any, otherwise the writer's Nodes.
            /// </summary>
            internal List<string> CollectEntries(long id)
            {
                List<string> result = new List<string>();
                // Sorting uses Helpers.Instance.CompareGroupKeys on a fresh list made by ToList,
                // so Edges itself keeps its order.
                foreach (KeyValuePair<(long, string), Edge2> entry in Catalog.NumberFormatter.SortWith(Edges.ToList(), new Comparison<KeyValuePair<(long, string), Edge2>>(Helpers.Instance.CompareGroupKeys)))
                {
                    Edge2 edge = entry.Value;
                    Catalog.OrderedDictionary<long, Account> chain = edge.accounts != null && edge.accounts.GetCount() > 0 ? edge.accounts : Nodes;
                    long current = edge.parentKey;
                    // The climb ends when the current key is missing from the chain or after 5000
                    // steps, which bounds the work even if parent links loop.
                    for (int step = 0; chain.ContainsKey(current) && step < 5000; current = chain.Get(current).parentKey, step++)
                    {
                        if (current == id)
                        {
                            result.Add(string.Concat(new string[]
                            {
                                Owner.DescribeNode(edge.Element),
                                Resources.Strings.sS(),
                                entry.Key.Item2,
                                Resources.Strings.cma(),
                                ReportBuilder.FormatNumber(edge.Pressure, 2),
                                Resources.Strings.amU()
                            }));
                            // Stopping here keeps one edge from being listed more than once for
                            // the same id.
                            break;
                        }
                    }
                }
                return result;
            }

            internal int CompareEntries(KeyValuePair<(long, string), Edge2> left, KeyValuePair<(long, string), Edge2> right)
            {
                // Orders by the string part of the key first and breaks ties by element
                // description, both through CompareOrdinalSafe; the long part of the key takes no
                // part in the order.
                int comparison = Catalog.NumberFormatter.CompareOrdinalSafe(left.Key.Item2, right.Key.Item2);
                if (comparison == 0)
                {
                    return Catalog.NumberFormatter.CompareOrdinalSafe(Owner.BuildDescription(left.Value.Element), Owner.BuildDescription(right.Value.Element));
                }
                return comparison;
            }
        }

        /// <summary>
        /// A class rather than a struct, so every PairMatcher holding it sees changes made to Value
        /// after the matcher was created.
        /// </summary>
        private sealed class Tally
        {
            public int Value;
        }

        private sealed class PairMatcher
        {
            public string Name;
            public Tally Counter;

            internal bool IsMatch(Account account)
            {
                // An account matches when its sourceIndex equals the current tally value and its
                // system equals Name.
                return account.sourceIndex == Counter.Value && account.system == Name;
            }
        }

        private sealed class ReferenceFilter
        {
            public long Anchor;

            internal bool IsOtherLink(KeyValuePair<long, Bucket> entry)
            {
                // Picks the buckets whose key points at Anchor, leaving out Anchor's own entry.
                return entry.Value.key == Anchor && entry.Key != Anchor;
            }
        }

        private sealed class ScoreFormatter
        {
            public Dictionary<int, double> Values;

            internal string FormatScore(int key)
            {
                // A missing key gets the placeholder from Resources.Strings.pw(); a present key is
                // formatted to two decimals.
                if (!Values.ContainsKey(key))
                {
                    return Resources.Strings.pw();
                }
                return ReportBuilder.FormatNumber(Values[key], 2);
            }
        }

        private sealed class OwnerMatcher
        {
            public long OwnerId;

            internal bool IsOwnedBy(Annotation annotation)
            {
                // Annotations without an element never match, so a null element is safe to pass
                // here.
                return annotation.Element != null && annotation.Element.Id == OwnerId;
            }
        }

        private sealed class SubstringMatcher
        {
            public string Text;

            internal bool ContainsText(string value)
            {
                // Tests whether value occurs inside Text, with ordinal comparison. An empty value
                // always matches, because IndexOf returns 0 for it.
                return Text.IndexOf(value, StringComparison.Ordinal) >= 0;
            }
        }

        private sealed class TokenMatcher
        {
            public Catalog.A Record;

            internal bool IsInRecordTokens(string value)
            {
                // The record's obstacle label is converted to a search key again on every call.
                return Catalog.NumberFormatter.ToSearchKey(ReportBuilder.GetObstacleLabel(Record)).Contains(value);
            }
        }

        private sealed class ContainsMatcher
        {
            public string First;
            public string Second;

            /// <summary>
            /// Both tests use ordinal comparison, since string.Contains compares ordinally as well.
            /// </summary>
            internal bool ContainsInFirst(string value)
            {
                return First.Contains(value);
            }

            internal bool ContainsInSecond(string value)
            {
                return Second.IndexOf(value, StringComparison.Ordinal) >= 0;
            }
        }

        private sealed class TextMatcher
        {
            public string Text;

            internal bool HasText(string value)
            {
                return Text.Contains(value);
            }

            internal bool HasWord(string value)
            {
                // Like HasText, this matches value anywhere in Text, including inside a longer
                // word.
                return Text.Contains(value);
            }
        }

        private sealed class GroupResolver
        {
            public Dictionary<long, long> Parents;
            public Catalog.OrderedDictionary<long, (string, string)> Labels;
            public Dictionary<long, List<long>> Children;
            public HashSet<long> Roots;
            public ReportBuilder Owner;
            public Catalog.OrderedDictionary<long, Label2> Nodes;
            public Func<string, IEnumerable<Z>> LookupFirst;
            public Func<string, IEnumerable<Z>> LookupSecond;
            public Func<(long, string, long, List<long>), (string, string)> LabelSelector;
            public Func<long, int> CountSelector;

            internal long FindRoot(long id)
            {
                // Follows Parents until a node is its own parent, pointing each visited node at
                // its grandparent along the way. For 4->3->2->2, one call returns 2 and leaves 4
                // pointing at 2, so later searches are shorter. Every id on the path must have a
                // Parents entry.
                while (Parents[id] != id)
                {
                    Parents[id] = Parents[Parents[id]];
                    id = Parents[id];
                }
                return id;
            }

            internal void AddIfUnlinked(long id, string first, string second)
            {
                // Labels for an id are set only once, and only when none of its children is in
                // Roots; an existing entry is never overwritten. Children must hold id.
                if (!Labels.ContainsKey(id))
                {
                    if (!Children[id].Any(Roots.Contains))
                    {
                        Labels.Set(id, (first, second));
                    }
                }
            }

            internal string DescribeGroup(long id)
            {
                // A null Owner.data counts as having no members, so only the second fixed string
                // can result in that case.
                bool hasMember = Owner.data != null && Children[id].Any(IsMember);
                // The first fixed string is returned only when the node's name is reserved and at
                // least one child is an account in Owner.data.
                if (ReportBuilder.IsReserved(Nodes.Get(id).Name))
                {
                    if (hasMember)
                    {
                        return Resources.Strings.cmB();
                    }
                }
                return Resources.Strings.cmb();
            }

            internal bool IsMember(long id)
            {
                return Owner.data.accounts.ContainsKey(id);
            }

            internal IEnumerable<Z> EntriesFor(string name)
            {
                return Owner.FindSources(name);
            }

            internal IEnumerable<Z> EntriesForAlias(string name)
            {
                return Owner.FindSources(name);
            }

            internal (string, string) LabelFor((long, string, long, List<long>) group)
            {
                // Only the first element of the group tuple is used; it gives the node whose key
                // and name are returned.
                return (Nodes.Get(group.Item1).key, Nodes.Get(group.Item1).Name);
            }

            internal int CountGroup(long id)
            {
                return Children[id].Count;
            }
        }

        private sealed class PlaceMatcher
        {
            public Label2 Detail;

            internal bool HasLabel(string value)
            {
                // Matches when value occurs anywhere in Detail.key; MatchesLabel below applies the
                // same test.
                return Detail.key.Contains(value);
            }
        }

        private sealed class AliasMatcher
        {
            public Label2 Detail;

            internal bool MatchesLabel(string value)
            {
                return Detail.key.Contains(value);
            }
        }

        private sealed class ExcludedIdFilter
        {
            public List<long> ExcludedIds;

            internal bool IsNotExcluded(long id)
            {
                // A linear scan of ExcludedIds, so its cost grows with the length of the list.
                return !ExcludedIds.Contains(id);
            }
        }

        private sealed class PrefixedMatcher
        {
            public string Text;

            internal bool ContainsPrefixed(string value)
            {
                // Value must follow the separator from Resources.Strings.es(), so a value at the
                // very start of Text with no separator before it does not match.
                return Text.Contains(Resources.Strings.es() + value);
            }
        }

        private sealed class SubstringFinder
        {
            public string Text;

            internal bool ContainsOrdinal(string value)
            {
                return Text.IndexOf(value, StringComparison.Ordinal) >= 0;
            }
        }

        private sealed class NonEmptyMatcher
        {
            public string Text;

            internal bool ContainsNonEmpty(string value)
            {
                // Empty values are rejected first, because string.Contains reports a match for an
                // empty string.
                return value.Length > 0 && Text.Contains(value);
            }
        }

        private sealed class WordMatcher
        {
            public string Text;

            internal bool ContainsWordNonEmpty(string value)
            {
                return value.Length > 0 && Text.Contains(value);
            }
        }

        private sealed class PhraseMatcher
        {
            public string Text;

            internal bool ContainsPhrase(string value)
            {
                return value.Length > 0 && Text.Contains(value);
            }
        }

        private sealed class PairNameMatcher
        {
            public (string, string) Pair;

            internal bool MatchesPair(string value)
            {
                // Matches when the search key of either name in Pair contains value; empty values
                // are rejected.
                return value.Length > 0 && (Catalog.NumberFormatter.ToSearchKey(Pair.Item1).Contains(value) || Catalog.NumberFormatter.ToSearchKey(Pair.Item2).Contains(value));
            }
        }

        private sealed class PrefixChecker
        {
            public string Prefix;

            internal bool StartsWithPrefix(string value)
            {
                // StartsWithPrefix checks position zero with ordinal comparison, while
                // ContainsPrefix accepts Prefix anywhere in value.
                return value.StartsWith(Prefix, StringComparison.Ordinal);
            }

            internal bool ContainsPrefix(string value)
            {
                return value.Contains(Prefix);
            }
        }

        private sealed class LabelMatcher
        {
            public string Label;

            internal bool MatchesLabelOrContains(string value)
            {
                // Since Contains also holds when Label equals value, the result matches a plain
                // test for a non-empty value contained in Label.
                return value.Length > 0 && (Label == value || Label.Contains(value));
            }
        }

        private sealed class TermMatcher
        {
            public string Text;
            public Func<string, bool> Selector;

            internal bool MatchesText(string value)
            {
                return Text.Contains(value);
            }
        }

        private sealed class NegatedOverlapFilter
        {
            public Catalog.A Reference;

            internal bool IsDistinctFrom(Catalog.A item)
            {
                // Keeps the items that AreSameJoint does not pair with Reference.
                return !ReportBuilder.AreSameJoint(item, Reference);
            }
        }

        private sealed class VectorFilter
        {
            public double[] Vector;

            internal bool IsOpposed(Catalog.A item)
            {
                // An item passes when the dot product of Vector with its BasisZ is below -0.95, so
                // the two point nearly opposite; for unit vectors that means an angle above about
                // 162 degrees.
                return ReportBuilder.DotProduct(Vector, item.BasisZ) < -0.95;
            }
        }

        private sealed class BestMatchFinder
        {
            public List<(string, int)> Candidates;
            public string Text;

            /// <summary>
            /// Collects indexes from two sources: candidates whose name is in names, mapped through
            /// Helpers.Instance.GroupName, and the ordinal position in Text of each fragment found
            /// there. It returns the smallest index, or null when neither source gives any. With
            /// Text "abcde", fragments ["cd", "x"] and no name hits, the result is 2.
            /// </summary>
            internal int? FindBestIndex(List<string> names, List<string> fragments)
            {
                CandidateFilter filter = new CandidateFilter();
                filter.Names = names;
                List<int> indexes = Candidates.Where(filter.HasName).Select(new Func<(string, int), int>(Helpers.Instance.GroupName)).ToList();
                indexes.AddRange(fragments.Where(ContainsMatch).Select(IndexOfMatch));
                if (indexes.Count <= 0)
                {
                    return null;
                }
                return indexes.Min();
            }

            internal bool ContainsMatch(string value)
            {
                return Text.IndexOf(value, StringComparison.Ordinal) >= 0;
            }

            internal int IndexOfMatch(string value)
            {
                return Text.IndexOf(value, StringComparison.Ordinal);
            }
        }

        private sealed class CandidateFilter
        {
            public List<string> Names;

            internal bool HasName((string, int) candidate)
            {
                return Names.Contains(candidate.Item1);
            }
        }

        private sealed class KeywordMatcher
        {
            public string Text;
            public List<string> Words;

            internal bool HasText(string value)
            {
                return Text.Contains(value);
            }

            internal bool HasWordOrText(string value)
            {
                // A value matches when it is in Words, or when it is longer than three characters
                // and occurs in Text, so short words match only if they are listed.
                return Words.Contains(value) || value.Length > 3 && Text.Contains(value);
            }

            internal bool HasFragment(string value)
            {
                return Text.Contains(value);
            }

            internal bool HasSnippet(string value)
            {
                return Text.Contains(value);
            }

            internal bool HasPart(string value)
            {
                return Text.Contains(value);
            }
        }

        private sealed class DictionaryMatcher
        {
            public HashSet<string> Words;
            public string Text;

            internal bool HasWordOrLongText(string value)
            {
                // Same rule with a threshold of four characters: a value of five or more letters
                // may match inside Text, shorter ones only through Words.
                return Words.Contains(value) || value.Length > 4 && Text.Contains(value);
            }
        }

        private sealed class FragmentMatcher
        {
            public string Text;

            internal bool HasFragment(string value)
            {
                // Plain containment test; HasSnippet gives the same result.
                return Text.Contains(value);
            }

            internal bool HasSnippet(string value)
            {
                return Text.Contains(value);
            }
        }

        private sealed class HeightEntryEnumerator : IEnumerable<(string, Catalog.a)>
        {
            /// <summary>
            /// Start and Owner are read when enumeration begins, not at construction, so they must
            /// be set before the sequence is enumerated.
            /// </summary>
            public Z Start;
            public ReportBuilder Owner;

            public HeightEntryEnumerator(int state)
            {
            }

            public IEnumerator<(string, Catalog.a)> GetEnumerator()
            {
                // Each call starts a fresh lazy walk, so the sequence can be enumerated more than
                // once.
                return Enumerate(Start).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// Visits Start and then its parent from Owner.SafeGetParent, tagging each parameter
            /// with the fixed string for its source. A null element, a Parameters read that throws,
            /// a null list and null items are each skipped, so a failure on one element still lets
            /// the other yield its parameters.
            /// </summary>
            private IEnumerable<(string, Catalog.a)> Enumerate(Z start)
            {
                (string, Z)[] pairs = new (string, Z)[]
                {
                    (Resources.Strings.Sn(), start),
                    (Resources.Strings.SO(), Owner.SafeGetParent(start))
                };
                foreach ((string, Z) pair in pairs)
                {
                    if (pair.Item2 == null)
                    {
                        continue;
                    }
                    IList<Catalog.a> items;
                    // Only the read of Parameters is guarded; an exception thrown while iterating
                    // the list still propagates to the caller.
                    try
                    {
                        items = pair.Item2.Parameters;
                    }
                    catch
                    {
                        items = null;
                    }
                    if (items == null)
                    {
                        continue;
                    }
                    foreach (Catalog.a item in items)
                    {
                        if (item == null)
                        {
                            continue;
                        }
                        yield return (pair.Item1, item);
                    }
                }
            }
        }

        /// <summary>
        /// Value-type holders: copies made by assignment do not share later changes, unlike the
        /// Tally class.
        /// </summary>
        private struct RecordRef
        {
            public DataProvider Record;
        }

        private struct EntryRef
        {
            public Z Target;
            public ReportBuilder Owner;
        }

        private struct IdBox
        {
            public long Id;
        }

        /// <summary>
        /// Static slots shared by every ReportBuilder instance; each starts as null until something
        /// assigns it.
        /// </summary>
        private static class DelegateCache
        {
            public static Func<object, string> ToText;
            public static Func<char, bool> IsSeparator;
            public static Func<string, string> Canonical;
            public static Func<string, double?> ParseNumber;
            public static Func<string, string> Lower;
            public static Func<Catalog.A, double?> ReadNumber;
            public static Func<Catalog.A, double> ReadValue;
            public static Comparison<(int n, string tipo)> CompareRank;
            public static Func<Catalog.A, string> ReadText;
            public static Func<string, string> Upper;
        }

        private struct DocumentRef
        {
            public Document2 Document;
        }
    }
}
