using System.Collections.Generic;
using System.Text.RegularExpressions;
using Catalog;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        private sealed class PrefixFilter
        {
            public string Prefix;

            internal bool HasPrefix(string label)
            {
                // The stored Prefix is the string tested and label is the candidate prefix. A null
                // Prefix falls back to q(). The comparison is ordinal.
                return (Prefix ?? Resources.Strings.q()).StartsWith(label, System.StringComparison.Ordinal);
            }
        }

        private sealed class ContainsFilter
        {
            public string Filter;

            internal bool FilterContains(string label)
            {
                return (Filter ?? Resources.Strings.q()).Contains(label);
            }
        }

        private sealed class ExclusionFilter
        {
            public Catalog.C Exclusions;

            internal bool IsNotExcluded(Catalog.B category)
            {
                // A null Exclusions list excludes nothing.
                return Exclusions == null || !Exclusions.AppliesToCategory(category);
            }
        }

        private sealed class SeenIdFilter
        {
            public HashSet<long> SeenIds;

            internal bool IsNotSeen(Catalog.B category)
            {
                // Only the Id is compared. SeenIds must be set, or this throws.
                return !SeenIds.Contains(category.Id);
            }
        }

        private sealed class NotInListFilter
        {
            public List<Catalog.A> Items;

            internal bool NotInItems(Catalog.A item)
            {
                // Uses List.Contains, so this is a linear scan matched by Equals.
                return !Items.Contains(item);
            }
        }

        private sealed class TupleKeyMatcher
        {
            public string Key;

            internal bool MatchesTupleKey((string, string, int[]) category)
            {
                // Only Item1 decides the match, so Item2 and the index array are ignored. String
                // == is ordinal, and a null Key matches a null Item1.
                return category.Item1 == Key;
            }
        }

        private sealed class TextMatcher2
        {
            public string Needle;

            internal bool MatchesNeedle(string token)
            {
                return (Needle ?? Resources.Strings.q()).Contains(token);
            }

            internal bool MatchesNeedleAlt(string token)
            {
                return (Needle ?? Resources.Strings.q()).Contains(token);
            }
        }

        private sealed class ContainsMatcher2
        {
            public string Haystack;

            internal bool RegexContains(string pattern)
            {
                // pattern is read as a regular expression, so metacharacters in it are not
                // literal. A malformed pattern throws ArgumentException. Use PlainContains for
                // literal text.
                return Regex.IsMatch(Haystack ?? Resources.Strings.q(), pattern);
            }

            internal bool PlainContains(string text)
            {
                return (Haystack ?? Resources.Strings.q()).Contains(text);
            }
        }

        private sealed class SameCodeMatcher
        {
            public string Reference;

            internal bool SameCodeAsReference(string code)
            {
                // Equality is decided on the two search keys, not on the raw strings, so codes the
                // formatter maps to the same key count as the same.
                return NumberFormatter.ToSearchKey((object)code) == NumberFormatter.ToSearchKey((object)Reference);
            }
        }

        private sealed class CountLookup
        {
            public OrderedDictionary<string, int> Counts;

            internal bool HasCount(string code)
            {
                // A code missing from Counts reads as 0, so it fails the same way as a zero or
                // negative count.
                return Counts.GetValueOrDefault(code, 0) > 0;
            }

            internal string CountText(string code)
            {
                return NumberFormatter.IntToText(Counts.Get(code)) + Resources.Strings.es() + code;
            }
        }

        private sealed class LookupFilter
        {
            public OrderedDictionary<string, Edge2> Lookup;

            internal bool HasLookup(string system)
            {
                return Lookup.ContainsKey(system);
            }

            internal double LookupDistance(string system)
            {
                // The value returned is the edge's Pressure.
                return Lookup.Get(system).Pressure;
            }

            internal bool HasLookupAlt(string system)
            {
                // The ContainsKey check runs first, so Get is never called for a missing system.
                // An empty or null status also fails.
                return Lookup.ContainsKey(system) && !string.IsNullOrEmpty(Lookup.Get(system).status);
            }

            internal string LookupStatusText(string system)
            {
                return system + Resources.Strings.sS() + Lookup.Get(system).status;
            }

            internal bool HasLookupThird(string system)
            {
                return Lookup.ContainsKey(system);
            }
        }

        private sealed class ValidityFilter
        {
            public RouteResolver Resolver;

            public Catalog.A Reference;

            internal bool NotReference(Catalog.A item)
            {
                return !AreSameJoint(item, Reference);
            }

            internal bool IsValidCandidate(Catalog.A item)
            {
                // NotReference short-circuits, so parents are never fetched for the reference item
                // itself.
                return NotReference(item) && GetFilteredParents(item).Count > 0;
            }

            internal bool HasRouteNotReference(Catalog.A item)
            {
                // Resolver and its Owner must be set, or this throws NullReferenceException.
                return NotReference(item) && !Resolver.Owner.MatchesTokenList(item);
            }

            internal bool HasRouteNotReferenceAlt(Catalog.A item)
            {
                return NotReference(item) && !Resolver.Owner.MatchesTokenList(item);
            }
        }

        private sealed class ReachableFilter
        {
            public ReportBuilder Owner;

            public Z Root;

            public List<Catalog.A> Candidates;

            internal bool NotInCandidates(Catalog.A item)
            {
                return !Candidates.Contains(item);
            }

            // A candidate is reachable by route when its own or its neighbours' system is the akx one.
            internal bool IsReachableRoute(Catalog.A item)
            {
                return Owner.ClassifyObstacle(item) == Resources.Strings.akx();
            }
        }

        private sealed partial class Helpers
        {
            internal bool IsNotNull(string text)
            {
                return text != null;
            }

            internal string JoinIndexes(int[] color)
            {
                // int[] binds to the generic IEnumerable overload, so each index is formatted with
                // ToString. An array {1, 2, 3} gives "1", LY(), "2", LY(), "3". An empty array
                // gives an empty string.
                return string.Join(Resources.Strings.LY(), color);
            }

            internal long LongIdentityFifth(long id)
            {
                return id;
            }

            internal long LongIdentitySixth(long id)
            {
                return id;
            }

            internal string PrefixEuAlt(string text)
            {
                return Resources.Strings.Eu() + text;
            }

            internal int GroupName((string, int) candidate)
            {
                return candidate.Item2;
            }

            internal string GroupName((long, string, long, List<long>) link)
            {
                return link.Item2;
            }

            internal long GroupFirstId((long, string, long, List<long>) link)
            {
                return link.Item1;
            }

            internal long GroupFirstIdAlt((long, string, long, List<long>) link)
            {
                return link.Item1;
            }

            internal (long Root, string Description, long Target, List<long> Path) GroupFirstItem(System.Linq.IGrouping<long, (long Root, string Description, long Target, List<long> Path)> group)
            {
                // Groups produced by GroupBy always hold at least one element, so First does not
                // throw on them.
                return System.Linq.Enumerable.First(group);
            }

            // Edges sorted by system, then by element id.
            internal int CompareGroupKeys(KeyValuePair<(long, string), Edge2> left, KeyValuePair<(long, string), Edge2> right)
            {
                // Systems are compared ordinally first, and the element id only breaks ties. So
                // (5, "B") sorts after (9, "A"), and (3, "A") sorts before (9, "A").
                int comparison = NumberFormatter.CompareOrdinalSafe(left.Key.Item2, right.Key.Item2);
                return comparison != 0 ? comparison : left.Key.Item1.CompareTo(right.Key.Item1);
            }

            internal List<string> GetPrimaryList(DataProvider provider)
            {
                return provider.primaryList;
            }

            internal List<string> GetSecondaryList(DataProvider provider)
            {
                return provider.secondaryList;
            }

            internal List<string> GetTertiaryList(DataProvider provider)
            {
                return provider.tertiaryList;
            }

            // Review entries: linked children first (aod), then rejected systems (aoj), then the rest.
            internal int SegmentKind(RecordHeader header)
            {
                // Any location other than the two named ones falls into kind 2.
                return header.Location == Resources.Strings.aod() ? 0 : header.Location == Resources.Strings.aoj() ? 1 : 2;
            }

            internal long SegmentOffset(RecordHeader header)
            {
                return header.Id;
            }

            // The pressure at the sample's connector.
            internal double MeasurementValue(Delta sample)
            {
                return sample.pressure;
            }

            internal double MeasurementLimit(Delta sample)
            {
                return sample.height;
            }

            internal double MeasurementMinimum(Delta sample)
            {
                return sample.pressure;
            }

            internal double MeasurementMaximum(Delta sample)
            {
                return sample.loss;
            }

            // The pressure downstream of a pressure-setting device, its set gain included.
            internal double MeasurementScale(Delta sample)
            {
                return sample.pressure;
            }

            // A gain or a static correction upstream changes the static pressure at the sample.
            internal bool HasMeasurement(Delta sample)
            {
                // The test is exact, so any nonzero value counts, however small. NaN also counts,
                // because NaN != 0 is true.
                return sample.totalGain != 0d || sample.totalStaticCorrection != 0d;
            }
        }
    }
}
