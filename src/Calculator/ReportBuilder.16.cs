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
                return Exclusions == null || !Exclusions.AppliesToCategory(category);
            }
        }

        private sealed class SeenIdFilter
        {
            public HashSet<long> SeenIds;

            internal bool IsNotSeen(Catalog.B category)
            {
                return !SeenIds.Contains(category.Id);
            }
        }

        private sealed class NotInListFilter
        {
            public List<Catalog.A> Items;

            internal bool NotInItems(Catalog.A item)
            {
                return !Items.Contains(item);
            }
        }

        private sealed class TupleKeyMatcher
        {
            public string Key;

            internal bool MatchesTupleKey((string, string, int[]) category)
            {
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
                return NumberFormatter.ToSearchKey((object)code) == NumberFormatter.ToSearchKey((object)Reference);
            }
        }

        private sealed class CountLookup
        {
            public OrderedDictionary<string, int> Counts;

            internal bool HasCount(string code)
            {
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
                return Lookup.Get(system).distance;
            }

            internal bool HasLookupAlt(string system)
            {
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
    }
}
