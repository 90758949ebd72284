using System;
using System.Collections.Generic;
using System.Linq;
using Catalog;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// The state of one graph walk: the owner, the provider being filled, its nodes and the
        /// count of terminals below each node.
        /// </summary>
        private sealed class RouteResolver
        {
            public ReportBuilder Owner;

            public DataProvider SourceLists;

            public OrderedDictionary<long, Account> Links;

            public Func<Catalog.A, bool> Predicate;

            public Dictionary<long, int> Depths;

            /// <summary>
            /// The system a start connector feeds (Ij unless it classifies as akw or akx) and the
            /// text the source is listed under for that system.
            /// </summary>
            internal (string, string) ResolveEndpoint(Index source, Catalog.A start)
            {
                string category = Owner.ResolveCategory(start);
                string system = category == Resources.Strings.akw() || category == Resources.Strings.akx() ? category : Resources.Strings.Ij();
                string location = Owner.GetLocationKey(start);
                return (system, location.Length > 0 ? location : Resources.Strings.ant());
            }

            internal void AddUniqueItem(int sourceIndex, string system, string text)
            {
                List<string> items = SourceLists.groups.GetOrAdd((sourceIndex, system), new List<string>());
                if (!items.Contains(text))
                {
                    items.Add(text);
                }
            }

            internal bool HasNoRouteName(Catalog.A item)
            {
                return !Owner.MatchesTokenList(item);
            }

            /// <summary>
            /// The nearest pipe node at or above key, or null when the chain reaches the source
            /// without one.
            /// </summary>
            internal long? FindAncestorWithRoute(long key)
            {
                for (int step = 0; Links.ContainsKey(key) && step < 5000; key = Links.Get(key).parentKey, step++)
                {
                    if (Links.Get(key).kind == Resources.Strings.alj())
                    {
                        return key;
                    }
                }
                return null;
            }

            internal (string, string) ResolveRouteLabels(Z element)
            {
                return (Owner.GetIdLabel(element) ?? Resources.Strings.aSR(), BuildEntryKey(Owner, element));
            }

            /// <summary>
            /// Equivalent length of the fitting term at the pipe's diameter, unit loss of the pipe at
            /// the given flow and their product. Without a pipe all three are 0.
            /// </summary>
            internal (double, double, double, string) BuildRouteSummary(Z pipe, string term, double flow)
            {
                if (pipe == null)
                {
                    return (0d, 0d, 0d, Resources.Strings.pw());
                }
                ApproachParameters segment = Owner.GetPipeSegment(pipe, Owner.currentVariant);
                double unitLoss = ComputeHeadLoss(flow, segment.diameter, segment.pipeType);
                (double?, string, string) length = Owner.LookupValue(term, Owner.ResolveLossTable(pipe).Item1 == Resources.Strings.Kn(), segment.diameter * 1000d);
                double equivalent = length.Item1.GetValueOrDefault();
                return (equivalent, unitLoss, equivalent * unitLoss, length.Item2 ?? length.Item3);
            }

            internal int GetDepth(long key)
            {
                return Depths != null && Depths.TryGetValue(key, out int depth) ? depth : 0;
            }
        }

        private sealed class ResolverContext
        {
            public ReportBuilder Report;

            public DataProvider SourceLists;
        }

        /// <summary>
        /// Groups the holdings of one source whose reachable elements overlap.
        /// </summary>
        private sealed class UnionFindGroups
        {
            public ResolverContext Context;

            public Index Request;

            public List<int> Parents;

            internal HashSet<long> CollectVisited(Catalog.A holding)
            {
                return Context.Report.CollectReachableKeys(Request, holding);
            }

            internal int FindRoot(int index)
            {
                while (Parents[index] != index)
                {
                    Parents[index] = Parents[Parents[index]];
                    index = Parents[index];
                }
                return index;
            }

            internal string FormatGroupLabel(int index)
            {
                return Helpers.Instance.GetNameOrDefault(Request.holdings[index]);
            }
        }

        private sealed partial class ConnectedTargetFinder
        {
            public ResolverContext Context;

            public List<DataProvider> SourceLists;

            public OrderedDictionary<long, Account> Links;

            internal bool IsLinkWithNote(long id)
            {
                return Links.Get(id).kind == Resources.Strings.all() && Links.Get(id).annotation != null;
            }

            internal Annotation GetNote(long id)
            {
                return Links.Get(id).annotation;
            }
        }

        /// <summary>
        /// True for one connector reached twice, or for two adapters of the same connector of the
        /// same owner.
        /// </summary>
        internal static bool AreSameJoint(Catalog.A first, Catalog.A second)
        {
            if (first == null || second == null)
            {
                return false;
            }
            if (ReferenceEquals(first, second))
            {
                return true;
            }
            try
            {
                return first.Id == second.Id && GetKey(first.Owner) == GetKey(second.Owner);
            }
            catch
            {
                return false;
            }
        }

        internal static double DotProduct(double[] first, double[] second)
        {
            if (first == null || second == null || first.Length != second.Length)
            {
                return 0d;
            }
            double sum = 0d;
            for (int i = 0; i < first.Length; i++)
            {
                sum += first[i] * second[i];
            }
            return sum;
        }

        /// <summary>
        /// The loss term of a fitting from the way the flow passes it, entering at first and
        /// leaving at second: through a tee straight on (rY), out of its side (Tp) or in by the side
        /// and out both ways (rX); through a two-way fitting straight on as a reducer (SC) or a
        /// coupling (SE), or turned up to 60 degrees (TP) or more (To). Tp when the directions
        /// cannot be read.
        /// </summary>
        private string ClassifyAlignment(Z element, Catalog.A first, Catalog.A second)
        {
            if (first == null || second == null || first.BasisZ == null || second.BasisZ == null)
            {
                return Resources.Strings.Tp();
            }
            List<Catalog.A> others = GetFilteredChildren(element).Where(new NegatedOverlapFilter { Reference = first }.IsDistinctFrom).ToList();
            VectorFilter opposed = new VectorFilter { Vector = first.BasisZ };
            bool straight = opposed.IsOpposed(second);
            if (others.Count >= 2)
            {
                if (straight)
                {
                    return Resources.Strings.rY();
                }
                return others.Any(opposed.IsOpposed) ? Resources.Strings.Tp() : Resources.Strings.rX();
            }
            if (straight)
            {
                return TryGetScaledValue(first) == TryGetScaledValue(second) ? Resources.Strings.SE() : Resources.Strings.SC();
            }
            double turn = RadiansToDegrees(Math.Acos(Math.Max(-1d, Math.Min(1d, -DotProduct(first.BasisZ, second.BasisZ)))));
            return turn <= 60d ? Resources.Strings.TP() : Resources.Strings.To();
        }

        /// <summary>
        /// The term a fitting's names give through the profile's and the built-in rules, with the
        /// reason when there is none. Pipe fittings without a rule are generic (alP): the way the
        /// flow passes them decides.
        /// </summary>
        private (string, string) ResolveFittingTerm(Z element, bool isMain, List<string> notes)
        {
            (string, string) names = GetNames(element);
            string text = NormalizeText2(names.Item1 + Resources.Strings.es() + names.Item2);
            string term = LookupCategory(text) ?? ClassifyKind(text);
            if (term != null && TermLabelMap.ContainsKey(term))
            {
                return (term, null);
            }
            if (isMain)
            {
                return (Resources.Strings.alP(), null);
            }
            return (null, "sem regra de perda localizada para " + names.Item1 + Resources.Strings.IJ() + names.Item2);
        }

        private IEnumerable<(string, Catalog.a)> EnumerateNamedHeights(Z element)
        {
            return new HeightEntryEnumerator(-2) { Start = element, Owner = this };
        }

        /// <summary>
        /// The row of the loss tables for a size in millimetres: the number of the table's class
        /// bounds below it. A size outside the table's range is noted and takes the nearest row.
        /// </summary>
        private int FindSizeRow(double size, string tableKey, List<string> notes)
        {
            if (tableKey == null || !profile.rawValues.TryGetValue(tableKey, out double[] bounds))
            {
                tableKey = Resources.Strings.SN();
                bounds = profile.rawValues[tableKey];
            }
            if (profile.totals.TryGetValue(tableKey, out double lowest) && size < lowest)
            {
                notes.Add(FormatValue(size, 1) + " < " + FormatValue(lowest, 1));
            }
            if (profile.weights.TryGetValue(tableKey, out double highest) && size > highest)
            {
                notes.Add(FormatValue(size, 1) + " > " + FormatValue(highest, 1));
            }
            return Math.Min(bounds.Count(bound => size > bound), NumberedLabelSet.Length - 1);
        }

        /// <summary>
        /// The pipe formula of an element (akf or akG) from the words of its pipe segment, its
        /// materials and its type names, checked in that order against the profile's word lists:
        /// Tags and Names give akf, Keywords and Synonyms give akG, the first list of each pair
        /// ranking first. Null when no word matches. Cached per element.
        /// </summary>
        private Label3 FindPipeFormula(Z element)
        {
            long key = GetKey(element);
            if (recordCache.TryGetValue(key, out Label3 cached))
            {
                return cached;
            }
            List<(string, string)> sources = new List<(string, string)>();
            try
            {
                Calculator.z segment = element.PipeSegment;
                if (segment != null)
                {
                    sources.Add(("segmento", segment.Name));
                }
            }
            catch
            {
            }
            (string, string) names = GetNames(element);
            sources.Add((Resources.Strings.TypeScope(), names.Item1 + Resources.Strings.es() + names.Item2));
            try
            {
                foreach (long materialId in element.MaterialIds)
                {
                    sources.Add(("material", converter.GetElementById(materialId)?.Name));
                }
            }
            catch
            {
            }
            Label3 record = null;
            foreach ((string, string) source in sources)
            {
                string text = NumberFormatter.ToSearchKey((object)(source.Item2 ?? Resources.Strings.q()));
                if (text.Length == 0)
                {
                    continue;
                }
                KeywordMatcher matcher = new KeywordMatcher { Text = text, Words = text.Split(new[] { Resources.Strings.es() }, StringSplitOptions.RemoveEmptyEntries).ToList() };
                List<(int n, string tipo)> ranks = new List<(int n, string tipo)>();
                Dictionary<(int, string), string> words = new Dictionary<(int, string), string>();
                foreach ((List<string>, int, string) list in new[]
                {
                    (profile.Tags, 0, Resources.Strings.akf()),
                    (profile.Keywords, 0, Resources.Strings.akG()),
                    (profile.Names, 1, Resources.Strings.akf()),
                    (profile.Synonyms, 1, Resources.Strings.akG())
                })
                {
                    string word = (list.Item1 ?? new List<string>()).FirstOrDefault(matcher.HasWordOrText);
                    if (word != null && !words.ContainsKey((list.Item2, list.Item3)))
                    {
                        ranks.Add((list.Item2, list.Item3));
                        words[(list.Item2, list.Item3)] = word;
                    }
                }
                if (ranks.Count == 0)
                {
                    continue;
                }
                (int n, string tipo) best = NumberFormatter.SortWith(ranks, DelegateCache.CompareRank ?? (DelegateCache.CompareRank = CompareRankThenName))[0];
                record = new Label3 { Name = best.tipo, Code = words[best], Group = source.Item1, Note = source.Item2, Unit = ScaleUnitMap[best.tipo] };
                break;
            }
            recordCache[key] = record;
            return record;
        }

        /// <summary>
        /// The loss table (Kn or SN) of an element and where it came from. An element whose own
        /// words give none takes the one of a pipe joined to it, and is listed in descriptionById.
        /// (null, null) when neither gives one. Cached per element.
        /// </summary>
        private (string, string) ResolveLossTable(Z element)
        {
            long key = GetKey(element);
            if (pairById.TryGetValue(key, out (string, string) cached))
            {
                return cached;
            }
            (string, string) result = (null, null);
            Label3 record = FindPipeFormula(element);
            Z from = null;
            if (record == null)
            {
                foreach (Catalog.A child in GetFilteredChildren(element))
                {
                    foreach (Catalog.A parent in GetFilteredParents(child))
                    {
                        if (record == null && parent.Owner.IsMepCurve && (record = FindPipeFormula(parent.Owner)) != null)
                        {
                            from = parent.Owner;
                        }
                    }
                }
            }
            if (record != null)
            {
                result = (record.Name == Resources.Strings.akG() ? Resources.Strings.SN() : Resources.Strings.Kn(), record.Group);
            }
            if (from != null)
            {
                descriptionById.Set(key, BuildDescription(element) + Resources.Strings.sM() + BuildDescription(from));
            }
            pairById[key] = result;
            return result;
        }
    }
}
