/*
 * Recomputes the report's merged data and fills its finding, note and conflict lists. Recalculate
 * groups each accepted route's holdings by overlapping visited sets. When some route has an
 * overlap group of two or more, it builds one rollup per pass, filtering grouped routes by one
 * group member each time, and merges the passes key by key into this.data; otherwise the unsplit
 * rollup is stored as is. Primary, secondary and conflict messages are then checked against that
 * data. FindCandidates uses IsCandidateAllowed and HasPositiveSignal to select and describe
 * candidate records, while BuildReportLines reports devices whose GetTrendLabel result differs
 * from the label computeAllocations selects.
 */
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calculator
{
	public sealed partial class ReportBuilder
	{
		/// <summary>
		/// Reads accepted and computeAllocations. It appends to keyNames, groupResults,
		/// primaryFindings, secondaryFindings and conflictMessages without clearing them first,
		/// while accumulatedCosts, accumulatedUsage and fittingCountById are cleared only when a
		/// split happens.
		/// </summary>
		private void Recalculate()
		{
			ReportBuilder.ResolverContext context = new ReportBuilder.ResolverContext();
			context.Report = this;
			// Rollup of every accepted route with its holdings unchanged; it becomes this.data
			// when no route needs splitting.
			ReportBuilder.DataProvider rollup = this.BuildRollup(this.accepted);
			// Maps route index to that route's largest overlap group. Being sorted, it makes the
			// later summary loop visit routes in ascending index order.
			SortedDictionary<int, List<int>> sortedDictionary = new SortedDictionary<int, List<int>>();
			for (int i = 0; i < this.accepted.Count; i++)
			{
				ReportBuilder.UnionFindGroups groups = new ReportBuilder.UnionFindGroups();
				groups.Context = context;
				groups.Request = this.accepted[i];
				// A route with fewer than two holdings cannot have an overlap group and is
				// skipped.
				if (groups.Request.holdings.Count >= 2)
				{
					// One visited-id set per holding, at the same index as its holding.
					List<HashSet<long>> list = Enumerable.ToList<HashSet<long>>(Enumerable.Select<global::Catalog.A, HashSet<long>>(groups.Request.holdings, groups.CollectVisited));
					List<int> list2 = Enumerable.Range(0, groups.Request.holdings.Count).ToList<int>();
					// Union-find: each holding starts as its own parent, and any later pair whose
					// sets share an id puts num2's root under num's root. With sets {1,2}, {3} and
					// {2,4}, holdings 0 and 2 join and holding 1 stays alone.
					groups.Parents = new List<int>(list2);
					foreach (int num in list2)
					{
						foreach (int num2 in Enumerable.Skip<int>(list2, num + 1))
						{
							if (list[num].Overlaps(list[num2]))
							{
								groups.Parents[groups.FindRoot(num2)] = groups.FindRoot(num);
							}
						}
					}
					// Collects holding indexes under their root, in first-seen root order.
					global::Catalog.OrderedDictionary<int, List<int>> g = new global::Catalog.OrderedDictionary<int, List<int>>();
					foreach (int num3 in list2)
					{
						g.GetOrAdd(groups.FindRoot(num3), new List<int>()).Add(num3);
					}
					List<int> list3 = null;
					// Keeps the largest group; the strict comparison keeps the earliest of
					// equal-sized groups. In the example above, [0,2] wins over [1].
					foreach (List<int> list4 in g.Values())
					{
						if (list3 == null || list4.Count > list3.Count)
						{
							list3 = list4;
						}
					}
					// A largest group of one means no two holdings overlap, so the route is not
					// split and instead gets a message with its holding count and holding labels.
					if (list3.Count >= 2)
					{
						sortedDictionary[i] = list3;
					}
					else
					{
						this.keyNames.Add(string.Concat(new string[]
						{
							this.BuildDescription(groups.Request.owner),
							Strings.eg(),
							global::Catalog.NumberFormatter.IntToText(groups.Request.holdings.Count),
							Strings.aOZ(),
							string.Join(Strings.KG(), Enumerable.Select<int, string>(list2, groups.FormatGroupLabel)),
							Strings.Lt()
						}));
					}
				}
			}
			// context.SourceLists keeps this unsplit rollup even after rollup is replaced by the merged
			// result below. The node lists built for each split route therefore read route links
			// and accounts from the unsplit data, not the merged data.
			context.SourceLists = rollup;
			if (sortedDictionary.Count > 0)
			{
				ReportBuilder.ConnectedTargetFinder finder = new ReportBuilder.ConnectedTargetFinder();
				finder.Context = context;
				// Number of passes equals the size of the largest overlap group across all routes.
				int passCount = Enumerable.Max<List<int>>(sortedDictionary.Values, ReportBuilder.Helpers.Instance.CountItems);
				finder.SourceLists = new List<ReportBuilder.DataProvider>();
				for (int v = 0; v < passCount; v++)
				{
					List<ReportBuilder.Index> list5 = new List<ReportBuilder.Index>();
					for (int v2 = 0; v2 < this.accepted.Count; v2++)
					{
						ReportBuilder.Index route = this.accepted[v2];
						if (sortedDictionary.ContainsKey(v2))
						{
							ReportBuilder.ExclusionFilter2 filter = new ReportBuilder.ExclusionFilter2();
							filter.ExcludedValues = sortedDictionary[v2];
							// Each pass gives the filter one member of the route's overlap group,
							// cycling with v modulo the group size. With groups of 3 and 2, passCount
							// is 3 and the second route gets members 0, 1, 0 over the three
							// passes. Routes without a group go in unchanged.
							filter.ExcludedValue = filter.ExcludedValues[v % filter.ExcludedValues.Count];
							// The clone is filtered so the route in accepted keeps all of its
							// holdings.
							ReportBuilder.Index splitRoute = route.Clone();
							splitRoute.holdings = Enumerable.ToList<global::Catalog.A>(Enumerable.Where<global::Catalog.A>(route.holdings, filter.IsAllowed));
							list5.Add(splitRoute);
						}
						else
						{
							list5.Add(route);
						}
					}
					// finder.SourceLists[v] is the rollup of pass v, so a list index doubles as
					// the pass number.
					finder.SourceLists.Add(this.BuildRollup(list5));
				}
				// g2 keeps, per position key, the position with the lowest pressure over all
				// passes; dictionary keeps every pass's pressure per key and later becomes
				// flowTable.
				global::Catalog.OrderedDictionary<ValueTuple<long, string>, ReportBuilder.Edge2> g2 = new global::Catalog.OrderedDictionary<ValueTuple<long, string>, ReportBuilder.Edge2>();
				Dictionary<ValueTuple<long, string>, Dictionary<int, double>> dictionary = new Dictionary<ValueTuple<long, string>, Dictionary<int, double>>();
				for (int v3 = 0; v3 < finder.SourceLists.Count; v3++)
				{
					ReportBuilder.DataProvider provider = finder.SourceLists[v3];
					foreach (KeyValuePair<ValueTuple<long, string>, ReportBuilder.Edge2> keyValuePair in provider.positions)
					{
						ReportBuilder.Edge2 position = keyValuePair.Value;
						// Each pass's positions are stamped with that pass's accounts and pass
						// index before comparing, so the kept position refers to its own pass.
						position.accounts = provider.accounts;
						position.group = new int?(v3);
						Dictionary<int, double> dictionary2;
						if (!dictionary.TryGetValue(keyValuePair.Key, out dictionary2))
						{
							dictionary[keyValuePair.Key] = (dictionary2 = new Dictionary<int, double>());
						}
						dictionary2[v3] = position.Pressure;
						// A later pass replaces the kept position only when its pressure is lower
						// by more than 1E-12, so ties keep the earliest pass. With pressures 5.0,
						// 4.0 and 4.0, pass 1 is kept.
						if (!g2.ContainsKey(keyValuePair.Key) || position.Pressure < g2.Get(keyValuePair.Key).Pressure - 1E-12)
						{
							g2.Set(keyValuePair.Key, position);
						}
					}
				}
				// finder.Links holds the winning account per id, list6 the ids in first-seen
				// order, dictionary3 the winner's load and lowest sample, and g3 the winning
				// pass's GetTupleValues.
				finder.Links = new global::Catalog.OrderedDictionary<long, ReportBuilder.Account>();
				List<long> list6 = new List<long>();
				Dictionary<long, ValueTuple<double, double>> dictionary3 = new Dictionary<long, ValueTuple<double, double>>();
				global::Catalog.OrderedDictionary<long, ValueTuple<double, double, global::Catalog.OrderedDictionary<string, int>>> g3 = new global::Catalog.OrderedDictionary<long, ValueTuple<double, double, global::Catalog.OrderedDictionary<string, int>>>();
				foreach (ReportBuilder.DataProvider provider2 in finder.SourceLists)
				{
					ReportBuilder.RecordRef recordRef = default(ReportBuilder.RecordRef);
					recordRef.Record = provider2;
					using (List<long>.Enumerator enumerator9 = recordRef.Record.accountIds.GetEnumerator())
					{
						while (enumerator9.MoveNext())
						{
							ReportBuilder.IdBox idBox = default(ReportBuilder.IdBox);
							idBox.Id = enumerator9.Current;
							ReportBuilder.Account account = recordRef.Record.accounts.Get(idBox.Id);
							double load;
							// Load is the flow value, or 0 when the id has no flow.
							load = (recordRef.Record.flows.TryGetValue(idBox.Id, out load) ? load : 0.0);
							if (this.computeAllocations)
							{
								double allocated;
								// Under computeAllocations, the lengths value replaces the flow
								// value entirely, with 0 when missing.
								load = (recordRef.Record.lengths.TryGetValue(idBox.Id, out allocated) ? allocated : 0.0);
							}
							// Smallest sample value, or the account's own pressure when it has no
							// samples.
							double lowestSample = (account.samples.Count > 0) ? Enumerable.Min<ReportBuilder.Delta>(account.samples, ReportBuilder.Helpers.Instance.GetSampleValue) : account.pressure;
							if (!finder.Links.ContainsKey(idBox.Id))
							{
								list6.Add(idBox.Id);
								finder.Links.Set(idBox.Id, account);
								dictionary3[idBox.Id] = new ValueTuple<double, double>(load, lowestSample);
								g3.Set(idBox.Id, GetTupleValues(ref recordRef, ref idBox));
							}
							else
							{
								ValueTuple<double, double> valueTuple = dictionary3[idBox.Id];
								// Higher load by more than 1E-09 wins; within 1E-09, a lowest
								// sample lower by more than 1E-12 wins. Stored (10, 3) against
								// (10.0000000005, 2) is a load tie, so the second replaces it.
								if (load > valueTuple.Item1 + 1E-09 || (Math.Abs(load - valueTuple.Item1) <= 1E-09 && lowestSample < valueTuple.Item2 - 1E-12))
								{
									finder.Links.Set(idBox.Id, account);
									dictionary3[idBox.Id] = new ValueTuple<double, double>(load, lowestSample);
									g3.Set(idBox.Id, GetTupleValues(ref recordRef, ref idBox));
								}
							}
						}
					}
				}
				// Pass 0's clone supplies every field that is not merged below.
				rollup = finder.SourceLists[0].Clone();
				rollup.accounts = finder.Links;
				rollup.accountIds = list6;
				rollup.positions = g2;
				global::Catalog.OrderedDictionary<long, ValueTuple<double, double, string>> g4 = new global::Catalog.OrderedDictionary<long, ValueTuple<double, double, string>>();
				foreach (ReportBuilder.DataProvider provider3 in finder.SourceLists)
				{
					foreach (KeyValuePair<long, ValueTuple<double, double, string>> keyValuePair2 in provider3.extents)
					{
						long key = keyValuePair2.Key;
						ValueTuple<double, double, string> value = keyValuePair2.Value;
						// A pass's extent counts only when the id is not a merged account or when
						// that pass's account is the winning one, so extents follow the pass whose
						// account won.
						if (!finder.Links.ContainsKey(key) || finder.Links.Get(key) == provider3.accounts.GetValueOrDefault(key, null))
						{
							// Among counted extents, the larger Item2 wins under
							// computeAllocations and the larger Item1 otherwise; an equal value
							// keeps the earlier pass.
							if (g4.ContainsKey(key) && !(this.computeAllocations ? value.Item2 > g4.Get(key).Item2 : value.Item1 > g4.Get(key).Item1))
							{
								continue;
							}
							g4.Set(key, value);
						}
					}
				}
				rollup.extents = g4;
				// Legs, orders and batches are derived from the merged account ids in list6 order.
				rollup.legs = Enumerable.ToList<ReportBuilder.Annotation>(Enumerable.Select<long, ReportBuilder.Annotation>(Enumerable.Where<long>(list6, finder.IsLinkWithNote), finder.GetNote));
				rollup.orders = Enumerable.ToList<ReportBuilder.Flag>(Enumerable.Select<long, ReportBuilder.Flag>(Enumerable.Where<long>(list6, finder.HasPrimaryLink), finder.GetPrimaryLink));
				rollup.batches = Enumerable.ToList<ReportBuilder.Batch>(Enumerable.Select<long, ReportBuilder.Batch>(Enumerable.Where<long>(list6, finder.HasSecondaryLink), finder.GetSecondaryLink));
				global::Catalog.OrderedDictionary<long, ReportBuilder.Bucket> g5 = new global::Catalog.OrderedDictionary<long, ReportBuilder.Bucket>();
				foreach (ReportBuilder.DataProvider provider4 in finder.SourceLists)
				{
					foreach (KeyValuePair<long, ReportBuilder.Bucket> keyValuePair3 in provider4.buckets)
					{
						// The first bucket per key is kept unless it is empty and a later pass has
						// one with items.
						if (!g5.ContainsKey(keyValuePair3.Key) || (keyValuePair3.Value.items.Count > 0 && g5.Get(keyValuePair3.Key).items.Count == 0))
						{
							g5.Set(keyValuePair3.Key, keyValuePair3.Value);
						}
					}
				}
				rollup.buckets = g5;
				rollup.names = finder.CollectDistinct(new Func<ReportBuilder.DataProvider, List<string>>(ReportBuilder.Helpers.Instance.GetNames));
				rollup.nameList = finder.CollectDistinct(new Func<ReportBuilder.DataProvider, List<string>>(ReportBuilder.Helpers.Instance.GetSeenNames));
				rollup.codeList = finder.CollectDistinct(new Func<ReportBuilder.DataProvider, List<string>>(ReportBuilder.Helpers.Instance.GetSeenCodes));
				rollup.primaryList = finder.CollectDistinct(new Func<ReportBuilder.DataProvider, List<string>>(ReportBuilder.Helpers.Instance.GetPrimaryList));
				rollup.secondaryList = finder.CollectDistinct(new Func<ReportBuilder.DataProvider, List<string>>(ReportBuilder.Helpers.Instance.GetSecondaryList));
				rollup.tertiaryList = finder.CollectDistinct(new Func<ReportBuilder.DataProvider, List<string>>(ReportBuilder.Helpers.Instance.GetTertiaryList));
				// These tables are rebuilt from the winning pass of each merged account.
				this.accumulatedCosts.Clear();
				this.accumulatedUsage.Clear();
				this.fittingCountById.Clear();
				foreach (KeyValuePair<long, ValueTuple<double, double, global::Catalog.OrderedDictionary<string, int>>> keyValuePair4 in g3)
				{
					this.accumulatedCosts.Set(keyValuePair4.Key, keyValuePair4.Value.Item1);
					this.accumulatedUsage.Set(keyValuePair4.Key, keyValuePair4.Value.Item2);
					this.fittingCountById.Set(keyValuePair4.Key, keyValuePair4.Value.Item3);
				}
				// A route whose owner key has a merged extent takes cost and usage from it,
				// overwriting the values just copied from g3.
				for (int v4 = 0; v4 < this.accepted.Count; v4++)
				{
					ReportBuilder.Index route = this.accepted[v4];
					long ownerKey = GetKey(route.owner);
					if (g4.ContainsKey(ownerKey))
					{
						route.cost = new double?(g4.Get(ownerKey).Item1);
						route.usage = new double?(g4.Get(ownerKey).Item2);
						this.accumulatedCosts.Set(ownerKey, g4.Get(ownerKey).Item1);
						this.accumulatedUsage.Set(ownerKey, g4.Get(ownerKey).Item2);
					}
				}
				using (SortedDictionary<int, List<int>>.Enumerator enumerator15 = sortedDictionary.GetEnumerator())
				{
					while (enumerator15.MoveNext())
					{
						ReportBuilder.RecordLookup lookup = new ReportBuilder.RecordLookup();
						lookup.Filter = finder;
						int routeIndex = enumerator15.Current.Key;
						List<int> rotas = enumerator15.Current.Value;
						lookup.Records = this.accepted[routeIndex];
						List<Z> dnos = new List<Z>();
						// Walks the unsplit rollup's ranks: Item1 is matched against the route
						// index and Item2 is looked up as an account id, while MatchesKey keeps
						// each element out of dnos after its first entry.
						foreach (ValueTuple<int, long> secaoKey in lookup.Filter.Context.SourceLists.ranks)
						{
							ReportBuilder.KeyMatcher matcher = new ReportBuilder.KeyMatcher();
							matcher.Context = lookup;
							matcher.Key = secaoKey;
							if (matcher.Key.Item1 == routeIndex && matcher.Context.Filter.Context.SourceLists.accounts.ContainsKey(matcher.Key.Item2) && !Enumerable.Any<Z>(dnos, matcher.MatchesKey))
							{
								dnos.Add(matcher.Context.Filter.Context.SourceLists.accounts.Get(matcher.Key.Item2).Element);
							}
						}
						// One summary per split route, carrying its overlap group and the elements
						// resolved from those holding indexes.
						this.groupResults.Add(new ReportBuilder.Summary
						{
							GroupIndex = routeIndex,
							index = lookup.Records,
							ranks = rotas,
							elements = Enumerable.ToList<Z>(Enumerable.Select<int, Z>(rotas, lookup.ResolveRecord)),
							Others = dnos
						});
					}
				}
				this.flowTable = dictionary;
			}
			// Holds the merged rollup after a split and the unsplit rollup otherwise.
			this.data = rollup;
			// Each family instance found under NameSetE plus one extra name is checked once; it
			// becomes a primary finding when IsExcludedCached holds and the merged data has no
			// account for it, with a suffix chosen by whether any filtered child HasItems.
			HashSet<long> hashSet = new HashSet<long>();
			string[] array2 = Enumerable.ToArray<string>(Enumerable.Concat<string>(ReportBuilder.NameSetE, new string[]
			{
				Strings.yF()
			}));
			int i2 = 0;
			while (i2 < array2.Length)
			{
				foreach (Z item in this.FindSources(array2[i2]))
				{
					if (item.IsFamilyInstance)
					{
						long key2 = GetKey(item);
						if (!hashSet.Contains(key2) && this.IsExcludedCached(item))
						{
							hashSet.Add(key2);
							if (!this.data.accounts.ContainsKey(key2))
							{
								this.primaryFindings.Add(this.BuildDescription(item) + Strings.QP() + ((!Enumerable.Any<global::Catalog.A>(GetFilteredChildren(item), ReportBuilder.Helpers.Instance.HasItems)) ? Strings.aoA() : Strings.aOz()));
							}
						}
					}
				}
				i2++;
			}
			// Same check for SecondaryCodeArray, using IsTypeCached and HasItemsAlt and a separate
			// seen set.
			HashSet<long> hashSet2 = new HashSet<long>();
			string[] array4 = ReportBuilder.SecondaryCodeArray;
			int i3 = 0;
			while (i3 < array4.Length)
			{
				foreach (Z item2 in this.FindSources(array4[i3]))
				{
					if (item2.IsFamilyInstance)
					{
						long key3 = GetKey(item2);
						if (!hashSet2.Contains(key3) && this.IsTypeCached(item2))
						{
							hashSet2.Add(key3);
							if (!this.data.accounts.ContainsKey(key3))
							{
								this.secondaryFindings.Add(this.BuildDescription(item2) + Strings.QP() + ((!Enumerable.Any<global::Catalog.A>(GetFilteredChildren(item2), ReportBuilder.Helpers.Instance.HasItemsAlt)) ? Strings.aoB() : Strings.aoa()));
							}
						}
					}
				}
				i3++;
			}
			// Flags rank entries (route index, account id) whose account came from a different
			// route, with both indexes inside accepted. Each ordered pair is reported once: with
			// sourceIndex 0, a rank for route 2 yields pair (0,2), and later ranks giving the same
			// pair are skipped.
			HashSet<ValueTuple<int, int>> hashSet3 = new HashSet<ValueTuple<int, int>>();
			foreach (ValueTuple<int, long> valueTuple2 in this.data.ranks)
			{
				ReportBuilder.Account account = this.data.accounts.GetValueOrDefault(valueTuple2.Item2, null);
				if (account != null && account.sourceIndex != valueTuple2.Item1 && valueTuple2.Item1 >= 0 && account.sourceIndex >= 0 && valueTuple2.Item1 < this.accepted.Count && account.sourceIndex < this.accepted.Count && hashSet3.Add(new ValueTuple<int, int>(account.sourceIndex, valueTuple2.Item1)))
				{
					this.conflictMessages.Add(ComposeText(this.BuildDescription(this.accepted[account.sourceIndex].owner), this.BuildDescription(this.accepted[valueTuple2.Item1].owner), this.BuildDescription(account.Element), FormatValue(this.ToHeightAboveField(this.accepted[account.sourceIndex].score), 3)));
				}
			}
			// Removes repeated messages while keeping first-occurrence order, including messages
			// present before this call.
			List<string> list7 = new List<string>();
			foreach (string item3 in this.conflictMessages)
			{
				if (!list7.Contains(item3))
				{
					list7.Add(item3);
				}
			}
			this.conflictMessages.Clear();
			this.conflictMessages.AddRange(list7);
		}

		/// <summary>
		/// Returns the violation messages joined with a separator, or the FN text when none apply.
		/// Limits use a 1E-09 tolerance, so a value equal to a limit does not count. primaryLimit is compared
		/// with extentY only when it is given.
		/// </summary>
		private string DescribeViolations(double minimum, double maximum, double? primaryLimit = null, string limitText = null, double? secondaryLimit = null)
		{
			// Messages are added in a fixed order: minimum, maximum, primary limit, the given
			// limitText, then the ratio check.
			List<string> list = new List<string>();
			if (minimum < this.minimumLimit - 1E-09)
			{
				list.Add(Strings.aob());
			}
			if (maximum > this.extentX + 1E-09)
			{
				list.Add(Strings.aoC());
			}
			if (primaryLimit != null && primaryLimit.Value > this.extentY + 1E-09)
			{
				list.Add(Strings.aoc());
			}
			if (!string.IsNullOrEmpty(limitText))
			{
				list.Add(limitText);
			}
			// With primaryLimit 0.3 and secondaryLimit 1.0, IsValidRatio holds and the ratio
			// message is added.
			if (ReportBuilder.IsValidRatio(primaryLimit, secondaryLimit))
			{
				list.Add(Strings.aoD());
			}
			if (list.Count <= 0)
			{
				return Strings.FN();
			}
			return string.Join(Strings.gL(), list);
		}

		/// <summary>
		/// True only when both values are present, both exceed 1E-12, and primaryLimit is below 0.499999999.
		/// </summary>
		private static bool IsValidRatio(double? primaryLimit, double? secondaryLimit)
		{
			return primaryLimit != null && secondaryLimit != null && secondaryLimit.Value > 1E-12 && primaryLimit.Value > 1E-12 && primaryLimit.Value < 0.499999999;
		}

		internal List<global::Catalog.RecordHeader> FindCandidates(Func<long, string, bool> predicate)
		{
			// The resolver carries the caller's predicate and three excluded names, which
			// LookupRecords, IsExcluded, Passes, Accepts and Rejects read through checker.Source.
			ReportBuilder.LabelResolver2 resolver = new ReportBuilder.LabelResolver2();
			resolver.Owner = this;
			resolver.Predicate = predicate;
			List<global::Catalog.RecordHeader> list = new List<global::Catalog.RecordHeader>();
			HashSet<long> hashSet = new HashSet<long>();
			resolver.ExcludedNames = new string[]
			{
				Strings.Ij(),
				Strings.akw(),
				Strings.akx()
			};
			// Records under NameSetR plus one extra name, materialized before the loop.
			using (List<Z>.Enumerator enumerator = Enumerable.ToList<Z>(Enumerable.SelectMany<string, Z>(Enumerable.Concat<string>(ReportBuilder.NameSetR, new string[]
			{
				Strings.yg()
			}), resolver.LookupRecords)).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Z arg = enumerator.Current;
					ReportBuilder.ValueChecker checker = new ReportBuilder.ValueChecker();
					checker.Source = resolver;
					checker.Id = GetKey(arg);
					// An id is handled at most once; ids in excludedIds and MEP systems are
					// dropped.
					if (hashSet.Add(checker.Id) && !this.excludedIds.Contains(checker.Id) && !arg.IsMepSystem)
					{
						bool flag = this.IsExcludedDevice(arg);
						// A record proceeds when it is an excluded device, or when its kind equals
						// the extra name and IsExcludedCached is false.
						if (flag || (!(GetKind(arg) != Strings.yg()) && !this.IsExcludedCached(arg)))
						{
							List<global::Catalog.A> list2 = GetFilteredChildren(arg);
							// Children passing IsExcluded are split into those with items (list3)
							// and those without (list4).
							List<global::Catalog.A> arg2 = Enumerable.ToList<global::Catalog.A>(Enumerable.Where<global::Catalog.A>(list2, checker.Source.IsExcluded));
							List<global::Catalog.A> list3 = Enumerable.ToList<global::Catalog.A>(Enumerable.Where<global::Catalog.A>(arg2, ReportBuilder.Helpers.Instance.HasItems));
							List<global::Catalog.A> list4 = Enumerable.ToList<global::Catalog.A>(Enumerable.Where<global::Catalog.A>(arg2, ReportBuilder.Helpers.Instance.HasNoItems));
							bool flag2 = Enumerable.Any<string>(checker.Source.ExcludedNames, new Func<string, bool>(checker.Passes));
							string text = null;
							string text2 = null;
							string text3 = null;
							// Excluded device where no excluded name passes. Children with items
							// lead to a location or entry text; otherwise children without items
							// are listed. When children exist but not all are itemless and
							// unresolved, no text is set and no record is added.
							if (flag && !flag2)
							{
								if (list3.Count > 0)
								{
									List<global::Catalog.A> list5 = new List<global::Catalog.A>(list3);
									foreach (global::Catalog.A parent in list3)
									{
										list5.AddRange(GetFilteredParents(parent));
									}
									List<string> list6 = Enumerable.ToList<string>(Enumerable.Select<global::Catalog.A, string>(Enumerable.Where<global::Catalog.A>(list5, new Func<global::Catalog.A, bool>(this.MatchesTokenList)), new Func<global::Catalog.A, string>(this.GetLocationKey)));
									text2 = Strings.aod();
									text3 = checker.Source.JoinKeys(list3);
									// FindEntry is tried only when no matching location key was
									// found.
									global::Catalog.RecordHeader e = (list6.Count > 0) ? null : this.FindEntry(list3, 3000);
									if (e != null)
									{
										string[] array2 = new string[7];
										array2[0] = Strings.aoE();
										array2[1] = global::Catalog.NumberFormatter.LongToText(e.Id);
										array2[2] = Strings.anV();
										array2[3] = e.Status;
										array2[4] = Strings.aoe();
										array2[5] = e.Version;
										array2[6] = Strings.aoF();
										text = string.Concat(array2);
									}
									else
									{
										text = ((list6.Count > 0) ? (Strings.aoG() + list6[0] + Strings.aog()) : Strings.aof());
									}
								}
								else if (list4.Count > 0)
								{
									text2 = Strings.aoH();
									text3 = checker.Source.JoinKeys(list4);
									text = Strings.aoh() + text3 + Strings.aoI();
								}
								else
								{
									if (list2.Count > 0 && Enumerable.All<global::Catalog.A>(list2, ReportBuilder.Helpers.Instance.HasNoItems) && Enumerable.All<global::Catalog.A>(list2, checker.Source.IsUnresolved))
									{
										text2 = Strings.aoH();
										text3 = Strings.pw();
										text = Strings.aoi();
									}
									else if (list2.Count == 0)
									{
										text2 = Strings.aoH();
										text3 = Strings.pw();
										text = Strings.aoJ();
									}
								}
							}
							else if (flag)
							{
								// Excluded device where an excluded name passes: only itemless
								// children that checker rejects are reported, together with the
								// excluded names it accepts.
								List<global::Catalog.A> list7 = Enumerable.ToList<global::Catalog.A>(Enumerable.Where<global::Catalog.A>(list4, new Func<global::Catalog.A, bool>(checker.Rejects)));
								if (list7.Count > 0)
								{
									text2 = Strings.aoj();
									text3 = checker.Source.JoinKeys(list7);
									string[] array3 = new string[7];
									array3[0] = Strings.aoh();
									array3[1] = text3;
									array3[2] = Strings.aoK();
									string[] array4 = Enumerable.ToArray<string>(Enumerable.Where<string>(checker.Source.ExcludedNames, new Func<string, bool>(checker.Accepts)));
									array3[3] = string.Join(Strings.hM(), array4);
									array3[4] = Strings.aok();
									array3[5] = text3;
									array3[6] = Strings.aoL();
									text = string.Concat(array3);
								}
							}
							else if (list3.Count > 0 && list4.Count > 0)
							{
								// Non-device record that has children both with and without items.
								text2 = Strings.aol();
								text3 = checker.Source.JoinKeys(list4);
								text = string.Concat(new string[]
								{
									Strings.aoM(),
									text3,
									Strings.aom()
								});
							}
							if (text != null)
							{
								// Except in the rejected-children case, a record needs
								// IsCandidateAllowed or HasPositiveSignal, and its location
								// category is then normalized.
								if (text2 != Strings.aoj())
								{
									if (!this.IsCandidateAllowed(arg) && !this.HasPositiveSignal(arg))
									{
										continue;
									}
									text2 = Strings.aod();
								}
								ValueTuple<string, string> valueTuple = this.GetNames(arg);
								list.Add(new global::Catalog.RecordHeader
								{
									Id = checker.Id,
									Code = valueTuple.Item1,
									Name = valueTuple.Item2,
									Kind = (arg.Name ?? Strings.Ke()),
									Owner = text3,
									Location = text2,
									Region = text
								});
							}
						}
					}
				}
			}
			// Sorted by SegmentKind, then by SegmentOffset.
			return Enumerable.ToList<global::Catalog.RecordHeader>(Enumerable.ThenBy<global::Catalog.RecordHeader, long>(Enumerable.OrderBy<global::Catalog.RecordHeader, int>(list, ReportBuilder.Helpers.Instance.SegmentKind), ReportBuilder.Helpers.Instance.SegmentOffset));
		}

		internal bool IsCandidateAllowed(Z element)
		{
			ReportBuilder.EntryRef entryRef = default(ReportBuilder.EntryRef);
			entryRef.Target = element;
			entryRef.Owner = this;
			// Outside the mode matching akh, the result is simply HasPositiveValue.
			if (!(this.mode == Strings.akh()))
			{
				return this.HasPositiveValue(ref entryRef);
			}
			ValueTuple<string, string> valueTuple = this.GetNames(entryRef.Target);
			ValueTuple<double, string>? num = this.FindElevationFromSource(entryRef.Target);
			// ParseDiameterText runs only when FindElevationFromSource returns null, and a value
			// from either one allows the element at once.
			if (!(num ?? this.ParseDiameterText(entryRef.Target)).HasValue)
			{
				// With no such value, a static rule keyed by code, separator and name also allows
				// it; otherwise HasPositiveValue decides.
				if (FindStaticRule(valueTuple.Item1 + Strings.es() + valueTuple.Item2) == null)
				{
					return this.HasPositiveValue(ref entryRef);
				}
			}
			return true;
		}

		internal bool HasPositiveSignal(Z element)
		{
			// Any filtered child with a connector value above 0 is enough; a child whose read
			// throws counts as having no value.
			foreach (global::Catalog.A component in GetFilteredChildren(element))
			{
				double? num;
				try
				{
					num = component.ConnectorParameterValue();
				}
				catch
				{
					num = null;
				}
				if (num != null && num.Value > 0.0)
				{
					return true;
				}
			}
			// Otherwise each non-blank name from TertiaryCodeList and ignoredNames, where a null
			// list counts as empty, is looked up trimmed on the element and its parent; a stored
			// double above 0 returns true, and lookup errors are ignored.
			foreach (string text in Enumerable.Concat<string>(ReportBuilder.TertiaryCodeList ?? new List<string>(), this.ignoredNames ?? new List<string>()))
			{
				if (!string.IsNullOrWhiteSpace(text))
				{
					foreach (Z z in new Z[]
					{
						element,
						this.SafeGetParent(element)
					})
					{
						if (z != null)
						{
							try
							{
								global::Catalog.a parameter = z.LookupParameter(text.Trim());
								if (parameter != null && parameter.HasValue && parameter.StorageTypeName == Strings.alf() && parameter.AsDouble() > 0.0)
								{
									return true;
								}
							}
							catch
							{
							}
						}
					}
				}
			}
			return false;
		}

		internal List<string> GetPrimaryNotes()
		{
			// Returns a copy, so callers cannot change pendingIssues through it.
			return new List<string>(this.pendingIssues);
		}

		internal static string GetTrendLabel(Z element, Z parent)
		{
			// flag and flag2 record which of two mutually exclusive parameter kinds was found set
			// on the element or its parent.
			bool flag = false;
			bool flag2 = false;
			foreach (Z z in new Z[]
			{
				element,
				parent
			})
			{
				if (z != null)
				{
					IList<global::Catalog.a> list;
					try
					{
						list = z.Parameters;
					}
					catch
					{
						list = null;
					}
					if (list != null)
					{
						foreach (global::Catalog.a parameter in list)
						{
							string text;
							try
							{
								text = global::Catalog.NumberFormatter.ToSearchKey(parameter.DefinitionName ?? Strings.q());
							}
							catch
							{
								continue;
							}
							bool flag3 = text.Contains(Strings.akL());
							bool flag4 = text.Contains(Strings.aoN());
							// A parameter qualifies when its search key contains exactly one of
							// the two kind tokens and also the aon token.
							if (flag3 != flag4 && text.Contains(Strings.aon()))
							{
								bool flag5 = false;
								try
								{
									if (!parameter.HasValue)
									{
										continue;
									}
									// An integer parameter counts as set only at 1; a string
									// parameter counts when its search key equals one of four
									// tokens. Read failures count as unset.
									if (parameter.StorageTypeName == Strings.aMB())
									{
										flag5 = (parameter.AsInteger() == 1);
									}
									else if (parameter.StorageTypeName == Strings.alF())
									{
										string a2 = global::Catalog.NumberFormatter.ToSearchKey(parameter.AsString() ?? Strings.q());
										flag5 = (a2 == Strings.akd() || a2 == Strings.Ff() || a2 == Strings.aoO() || a2 == Strings.H());
									}
								}
								catch
								{
									flag5 = false;
								}
								if (flag5)
								{
									if (flag3)
									{
										flag = true;
									}
									else
									{
										flag2 = true;
									}
								}
							}
						}
					}
				}
			}
			// Both kinds set or neither set gives null, so a conflicting or missing answer yields
			// no label.
			if (flag == flag2)
			{
				return null;
			}
			if (!flag)
			{
				return Strings.aoo();
			}
			return Strings.aoP();
		}

		private List<string> BuildReportLines()
		{
			List<string> list = new List<string>();
			HashSet<long> hashSet = new HashSet<long>();
			// Expected label under the current computeAllocations setting, one of the two labels
			// GetTrendLabel can return.
			string text = this.computeAllocations ? Strings.aoP() : Strings.aoo();
			using (List<Z>.Enumerator enumerator = Enumerable.ToList<Z>(Enumerable.SelectMany<string, Z>(Enumerable.Concat<string>(ReportBuilder.NameSetR, new string[]
			{
				Strings.yg()
			}), this.GetEntriesFor)).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Z element = enumerator.Current;
					long num = GetKey(element);
					// Only excluded devices are checked, each id once, skipping MEP systems.
					if (hashSet.Add(num) && !element.IsMepSystem && this.IsExcludedDevice(element))
					{
						string trend;
						try
						{
							trend = GetTrendLabel(element, this.SafeGetParent(element));
						}
						catch
						{
							trend = null;
						}
						// Devices with no label are skipped, as are devices whose label matches
						// the expected one.
						if (trend != null && !(trend == text))
						{
							ValueTuple<string, string> valueTuple = this.GetNames(element);
							// Location falls back to this default when no child HasFeatures or the
							// lookup throws.
							string text2 = Strings.pw();
							try
							{
								global::Catalog.A component = Enumerable.FirstOrDefault<global::Catalog.A>(GetFilteredChildren(element), new Func<global::Catalog.A, bool>(this.HasFeatures));
								if (component != null)
								{
									text2 = this.GetLocationKey(component);
								}
							}
							catch
							{
							}
							// One line per mismatched device: id, name, code and name pair,
							// location, the found label, then the expected label in two places.
							list.Add(string.Concat(new string[]
							{
								Strings.sk(),
								global::Catalog.NumberFormatter.LongToText(num),
								Strings.Jy(),
								element.Name ?? Strings.Ke(),
								Strings.Jy(),
								valueTuple.Item1,
								Strings.IJ(),
								valueTuple.Item2,
								Strings.aop(),
								text2,
								Strings.aoQ(),
								MapLabel(trend),
								Strings.aoq(),
								MapLabel(text),
								Strings.aoR(),
								MapLabel(text),
								Strings.aor()
							}));
						}
					}
				}
			}
			return list;
		}

		internal List<string> GetSecondaryNotes()
		{
			// Returns a copy, so callers cannot change outletNames through it.
			return new List<string>(this.outletNames);
		}
	}
}
