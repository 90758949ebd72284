/*
 * Holds the state and helpers behind per-element checks, configuration reading and a static
 * catalogue of ranges and tokens. FindConnectionPath runs a breadth-first search from one element
 * through children and parents, recording each step in a predecessor map. It stops at a given id,
 * or at the first element ResolveStatus marks, and returns the path and a message in an
 * ItemRecord. The configuration readers all go through ConfigValueOrDefault, which maps an index
 * onto configValues by layout and falls back on blank, missing or failing entries. Smaller helpers
 * classify velocities and yes/no-style text, compute a power-law loss per material and build the
 * catalogue, and many methods catch every exception and return null or a fallback instead.
 */
namespace Calculator
{
	public sealed partial class ReportBuilder
	{
		public const string RoutineTitle = "ROTINA PRESSAO ALVARIX v2.4.7 \u00b7 2026-10-10";

		public string Remarks;

		/// <summary>
		/// Exact length of one international foot in metres; multiplying a length in feet by it
		/// gives metres.
		/// </summary>
		private const double FootToMetre = 0.3048;

		/// <summary>
		/// Source of element lookups: DescribeElement and FindConnectionPath call its
		/// GetElementById and catch any exception it throws.
		/// </summary>
		private Catalog.D converter;

		/// <summary>
		/// Positional configuration entries read through ConfigValueOrDefault; a four-item list is
		/// read through an index map unless isLegacyLayout is set.
		/// </summary>
		private System.Collections.Generic.IList<object> configValues;

		/// <summary>
		/// When false and configValues holds exactly four items, indices are remapped through
		/// ColorIndexByCode; when true, indices are always read positionally.
		/// </summary>
		private bool isLegacyLayout;

		private string appDataFolder;

		public System.Func<System.DateTime> Clock;

		private System.Collections.Generic.List<string> parameterTypes;

		private System.Collections.Generic.List<string> fixtureNames;

		private System.Collections.Generic.List<string> roughnessNotes;

		private System.Collections.Generic.List<string> lineCodes;

		private System.Collections.Generic.List<string> materialNames;

		private System.Collections.Generic.List<string> sizeLabels;

		private System.Collections.Generic.List<string> elbowCodes;

		private System.Collections.Generic.List<string> namePatterns;

		private System.Collections.Generic.List<string> fittingNotes;

		private System.Collections.Generic.List<string> tagList;

		private System.Collections.Generic.List<string> sectionNames;

		private System.Collections.Generic.List<string> errorMessages;

		private System.Collections.Generic.List<string> ignoredNames;

		private object lastSelection;

		private System.Collections.Generic.List<double> flowValues;

		private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> lossPairs;

		private System.Collections.Generic.List<string> skippedNames;

		private System.Collections.Generic.Dictionary<string, string> aliasMap;

		private System.Collections.Generic.Dictionary<string, string> pipeTypes;

		private double flowRate;

		/// <summary>
		/// Second bound tested by ClassifyVelocity; a velocity at or above minimumLimit but below
		/// this value gets that band's label.
		/// </summary>
		private double lowThreshold;

		/// <summary>
		/// First bound tested by ClassifyVelocity; velocities under it, less a 1E-09 tolerance, get
		/// the first label before any other check.
		/// </summary>
		private double minimumLimit;

		/// <summary>
		/// Upper bound in ClassifyVelocity; velocities above it, plus 1E-09, get their own label
		/// before the fixed 10, 20 and 30 bands are tried.
		/// </summary>
		private double extentX;

		private double extentY;

		private double pressureLimit;

		private const double HalfUnit = 0.5;

		private string pipeMaterial;

		private string mode;

		private string pipeRole;

		private bool allowFallback;

		private bool hasGroups;

		private bool isFinished;

		private bool includeTopLevelSetup;

		private bool hasSeparator;

		private bool computeAllocations;

		private bool isEnabled;

		private bool isStrict;

		private double? inletHeight;

		private const double DefaultStep = 1.0;

		private const double SmallStep = 10.0;

		private const double MediumStep = 20.0;

		private const double LargeStep = 30.0;

		public const int NoneCode = 0;

		private System.Collections.Generic.List<string> resultLines;

		private System.Collections.Generic.List<string> excludedCodes;

		private System.Collections.Generic.List<string> blockedCodes;

		private System.Collections.Generic.List<string> altitudeKeys;

		private System.Collections.Generic.List<string> classTokens;

		private ReportBuilder.Document2 profile;

		private static ReportBuilder.NameParts[] profileTypes;

		private static System.Collections.Generic.Dictionary<string, ReportBuilder.NameParts> profileLookup;

		private System.Collections.Generic.List<string> analysisNotes;

		private const string AnalysisHeader = "Resultados de análise";

		private readonly System.Collections.Generic.List<(string, string, bool)> pipeTuples;

		private System.Collections.Generic.IList<object> hostItems;

		private readonly Catalog.OrderedDictionary<string, int> failureCounts;

		private readonly System.Collections.Generic.List<(string, System.Collections.Generic.List<string>)> sectionGroups;

		private readonly ReportBuilder.ParseState flowSpec;

		private readonly System.Collections.Generic.List<string> limitNotes;

		private int branchCount;

		private int clearedCount;

		private int pumpCount;

		private readonly System.Collections.Generic.List<(string, string)> aliasPairs;

		private readonly System.Collections.Generic.Dictionary<long, (string, string, System.Collections.Generic.List<string>)> cachedRows;

		private readonly Catalog.OrderedDictionary<long, string> diameterById;

		private readonly System.Collections.Generic.HashSet<string> reportedKeys;

		private readonly System.Collections.Generic.HashSet<long> missingIds;

		private readonly System.Collections.Generic.HashSet<long> skipIds;

		private readonly System.Collections.Generic.Dictionary<string, ReportBuilder.ApproachParameters> rateCache;

		private readonly Catalog.OrderedDictionary<long, string> labelCache;

		private readonly Catalog.OrderedDictionary<long, double> accumulatedCosts;

		private readonly Catalog.OrderedDictionary<long, double> accumulatedUsage;

		private readonly Catalog.OrderedDictionary<long, Catalog.OrderedDictionary<string, int>> fittingCountById;

		private const string FixtureUnitsParameter = "RBS_PIPE_FIXTURE_UNITS_PARAM";

		private readonly System.Collections.Generic.Dictionary<long, (string, string, double, string, string, double)> entries;

		private readonly Catalog.OrderedDictionary<string, string> aliasTable;

		private readonly System.Collections.Generic.List<string> conflictMessages;

		private readonly System.Collections.Generic.List<string> pendingLabels;

		private readonly Catalog.OrderedDictionary<long, string> namesById;

		private string currentVariant;

		private double baseline;

		private readonly System.Collections.Generic.Dictionary<(long, double, double, double), bool> reachabilityCache;

		internal readonly Catalog.OrderedDictionary<long, ReportBuilder.ClearanceResult> AlternateResults;

		private double defaultVelocity;

		/// <summary>
		/// Standard gravity in m/s², the value fixed by international convention.
		/// </summary>
		public const double Gravity = 9.80665;

		public const string MissingPressureWarning = "\u26a0 Crie na família o parâmetro \"Pressão de ajuste requerida\" tipo Número.";

		public const string MissingAddedPressureWarning = "\u26a0 Crie na família o parâmetro \"Pressão adicional requerida (mca)\" tipo Número.";

		public const string SuctionCheckLabel = "VERIFICAR SUCÇÃO";

		private System.Collections.Generic.List<ReportBuilder.Index> accepted;

		private readonly System.Collections.Generic.HashSet<long> excludedIds;

		private readonly System.Collections.Generic.List<string> tagNotes;

		private readonly System.Collections.Generic.List<string> conflictLines;

		private ReportBuilder.DataProvider data;

		private readonly System.Collections.Generic.List<ReportBuilder.Summary> groupResults;

		private readonly System.Collections.Generic.List<string> keyNames;

		private System.Collections.Generic.Dictionary<(long, string), System.Collections.Generic.Dictionary<int, double>> flowTable;

		private readonly System.Collections.Generic.List<string> primaryFindings;

		private readonly System.Collections.Generic.List<string> secondaryFindings;

		private readonly System.Collections.Generic.Dictionary<string, int> countByCode;

		private readonly System.Collections.Generic.List<string> ignoredNames2;

		private readonly System.Collections.Generic.List<Catalog.RecordHeader> conflicts;

		private readonly System.Collections.Generic.List<string> pendingIssues;

		private readonly System.Collections.Generic.List<string> outletNames;

		private readonly System.Collections.Generic.HashSet<long> forcedIds;

		private Catalog.OrderedDictionary<(int, string), System.Collections.Generic.List<ReportBuilder.Edge2>> bucketsByKey;

		private System.Collections.Generic.List<string> notes;

		private System.Collections.Generic.List<string> alerts;

		private System.Collections.Generic.List<string> lineNames;

		private System.Collections.Generic.List<string> advisories;

		private System.Action<string, int> onProgress;

		private long? mainId;

		private long? endId;

		private long? suffixId;

		private readonly System.Collections.Generic.List<string> familyNames;

		public const string ManualPickNote = "escolhido manualmente na janela";

		public System.Func<long, string> LabelResolver;

		private readonly System.Collections.Generic.List<Catalog.RecordHeader> baseEntries;

		private readonly System.Collections.Generic.Dictionary<long, Catalog.RecordHeader> elementById;

		private readonly System.Collections.Generic.Dictionary<long, bool> isFlagged;

		private readonly System.Collections.Generic.Dictionary<(long, long), (bool, bool)> pairCache;

		private readonly System.Collections.Generic.Dictionary<(long, long), System.Collections.Generic.HashSet<long>> pairIds;

		private readonly Catalog.OrderedDictionary<long, string> linkedMap;

		private readonly System.Collections.Generic.Dictionary<long, bool> excludedCache;

		private readonly System.Collections.Generic.Dictionary<long, bool> isLeaf;

		private readonly System.Collections.Generic.Dictionary<long, bool> featureCache;

		private readonly System.Collections.Generic.Dictionary<string, int> counters;

		private readonly Catalog.OrderedDictionary<long, string> descriptionById;

		private readonly System.Collections.Generic.Dictionary<long, (string, string)> pairById;

		private readonly System.Collections.Generic.Dictionary<long, ReportBuilder.Label3> recordCache;

		/// <summary>
		/// Passes the text straight to ClassifyOrNull and returns its result unchanged, null
		/// included.
		/// </summary>
		internal static string NormalizeText(string text)
		{
			return ClassifyOrNull(text);
		}

		/// <summary>
		/// Decides whether an element reached by the connection search carries a reportable status,
		/// returning one of three resource strings or null when it should be passed over. Checks
		/// run in order: element shape, restricted or excluded names, obstruction status, device,
		/// role and kind filters, then name fragments; the first that decides wins.
		/// </summary>
		private string ResolveStatus(Z element)
		{
			try
			{
				// A fresh matcher per call; its Text is set from the element's names before
				// HasFragment and HasSnippet are used as predicates, so both Any calls below test
				// the same search key.
				ReportBuilder.FragmentMatcher matcher = new ReportBuilder.FragmentMatcher();
				// Null elements, those flagged IsMepCurve and those that are not family instances
				// never get a status.
				if (element == null || element.IsMepCurve || !element.IsFamilyInstance)
				{
					return null;
				}
				if (this.HasRestrictedName(element) || this.IsExcludedCached(element))
				{
					return null;
				}
				var status = this.GetObstructionStatus(element);
				// A non-null first item from the obstruction check decides the result alone: equal
				// to aKU gives aKV, any other value gives aKu, and the name tests below are
				// skipped.
				if (status.Item1 != null)
				{
					if (!(status.Item1 == Resources.Strings.aKU()))
					{
						return Resources.Strings.aKu();
					}
					return Resources.Strings.aKV();
				}
				// Only elements whose kind is in FirstLabelSet, and that are neither excluded
				// devices nor matching the role filter, reach the name tests.
				if (this.IsExcludedDevice(element) || this.MatchesRole(element) || !System.Linq.Enumerable.Contains(ReportBuilder.FirstLabelSet, GetKind(element)))
				{
					return null;
				}
				var names = this.GetNames(element);
				// Both names are joined with a separator into one search key, so a fragment may be
				// found in either name.
				matcher.Text = Catalog.NumberFormatter.ToSearchKey(names.Item1 + Resources.Strings.es() + names.Item2);
				// Exclusion fragments are tested before the SecondLabelSet snippets, so a name
				// that matches both sets yields null.
				if (System.Linq.Enumerable.Any(ReportBuilder.ThirdLabelSet, matcher.HasFragment))
				{
					return null;
				}
				if (System.Linq.Enumerable.Any(ReportBuilder.SecondLabelSet, matcher.HasSnippet))
				{
					return Resources.Strings.aKv();
				}
			}
			catch
			{
			}
			// Reached when no test decided and also after any swallowed exception; callers cannot
			// tell a failure from no status, and FindConnectionPath simply keeps searching.
			return null;
		}

		/// <summary>
		/// Returns BuildDescription for the element, or the sk resource text followed by the id
		/// when lookup finds nothing or when lookup or BuildDescription throws.
		/// </summary>
		public string DescribeElement(long elementId)
		{
			try
			{
				Z element = this.converter.GetElementById(elementId);
				if (element != null)
				{
					return this.BuildDescription(element);
				}
				return Resources.Strings.sk() + elementId;
			}
			catch
			{
				return Resources.Strings.sk() + elementId;
			}
		}

		/// <summary>
		/// Breadth-first search from startId. With targetId set it stops at that id; with targetId
		/// null it stops at the first element other than the start for which ResolveStatus gives a
		/// status. Every failure path sets Alias to a message, while a hit fills SecondId,
		/// Description, Code and RelatedIds with the path from start to hit. maxVisited caps how
		/// many ids, start included, may be recorded before the search gives up.
		/// </summary>
		public ReportBuilder.ItemRecord FindConnectionPath(long startId, long? targetId, int maxVisited)
		{
			ReportBuilder.ItemRecord record = new ReportBuilder.ItemRecord();
			record.FirstId = startId;
			Z start;
			try
			{
				start = this.converter.GetElementById(startId);
			}
			catch
			{
				start = null;
			}
			// A missing or unreadable start ends the search at once with only FirstId and Alias
			// set; Label stays unset.
			if (start == null)
			{
				record.Alias = Resources.Strings.aKW() + startId + Resources.Strings.aKw();
				return record;
			}
			record.Label = this.BuildDescription(start);
			// With no filtered children the start has no way out, so no search is attempted.
			if (GetFilteredChildren(start).Count == 0)
			{
				record.Alias = Resources.Strings.aKX() + this.BuildDescription(start) + Resources.Strings.aKx();
				return record;
			}
			bool searchAny = !targetId.HasValue;
			// previous maps each visited id to the id it was reached from; the start maps to
			// long.MinValue, the sentinel that ends the walk back below. Since every queued id is
			// in it, it also keeps each element from being queued twice.
			System.Collections.Generic.Dictionary<long, long> previous = new System.Collections.Generic.Dictionary<long, long> { { startId, long.MinValue } };
			System.Collections.Generic.Queue<Z> queue = new System.Collections.Generic.Queue<Z>();
			queue.Enqueue(start);
			Z found = null;

			while (queue.Count > 0 && found == null)
			{
				Z current = queue.Dequeue();
				long currentId = GetKey(current);
				// The start is never tested as a hit, and it is already in previous, so passing
				// startId as targetId ends in the not-found message.
				if (currentId != startId)
				{
					if (!searchAny && currentId == targetId.Value)
					{
						found = current;
						record.Code = Resources.Strings.aKY();
						break;
					}
					if (searchAny)
					{
						// In status mode each dequeued element is tested once; the first non-null
						// status in breadth-first order wins and becomes Code.
						string status = this.ResolveStatus(current);
						if (status != null)
						{
							found = current;
							record.Code = status;
							break;
						}
					}
					// In status mode, elements of kind yg that are not excluded, and excluded
					// devices, are tested but not expanded, so the search does not pass through
					// them.
					if ((searchAny && GetKind(current) == Resources.Strings.yg() && !this.IsExcludedCached(current)) || (searchAny && this.IsExcludedDevice(current)))
					{
						continue;
					}
				}
				// Neighbours are found in two hops: each filtered child of the current element,
				// then each filtered parent of that child, whose Owner is the next element.
				foreach (Catalog.A child in GetFilteredChildren(current))
				{
					foreach (Catalog.A parent in GetFilteredParents(child))
					{
						Z next;
						long nextId;
						// A neighbour whose Owner or key cannot be read is skipped rather than
						// ending the search.
						try
						{
							next = parent.Owner;
							nextId = GetKey(next);
						}
						catch
						{
							continue;
						}
						// Unvisited neighbours are queued; in status mode a connector matching the
						// token list or whose category is aKy is not crossed, while with a target
						// id no connector filter applies.
						if (!previous.ContainsKey(nextId) && (!searchAny || (!this.MatchesTokenList(parent) && this.ResolveCategory(parent) != Resources.Strings.aKy())))
						{
							previous[nextId] = currentId;
							// The cap is checked as each id is recorded, so the search can abort
							// even when that neighbour is the target. With maxVisited 3: the start
							// makes 1, two neighbours make 3, the third neighbour makes 4 > 3 and
							// the method returns Rank 4 with the limit message.
							if (previous.Count > maxVisited)
							{
								record.Rank = previous.Count;
								string[] parts = new string[5]
								{
									Resources.Strings.aKZ(),
									maxVisited.ToString(),
									Resources.Strings.aKz(),
									null,
									null
								};
								string targetText;
								if (searchAny)
								{
									targetText = Resources.Strings.aka();
								}
								else
								{
									targetText = Resources.Strings.akA() + targetId.Value;
								}
								parts[3] = targetText;
								parts[4] = Resources.Strings.akB();
								record.Alias = string.Concat(parts);
								return record;
							}
							queue.Enqueue(next);
						}
					}
				}
			}
			// Rank is the number of ids recorded, start included, whether or not a hit was found.
			record.Rank = previous.Count;
			if (found == null)
			{
				string message;
				// Not-found messages differ by mode: only the target form names the target id, and
				// both name the start's description and the visited count.
				if (!searchAny)
				{
					string[] parts = new string[7]
					{
						Resources.Strings.aKX(),
						null,
						null,
						null,
						null,
						null,
						null
					};
					parts[1] = targetId.Value.ToString();
					parts[2] = Resources.Strings.akb();
					parts[3] = this.BuildDescription(start);
					parts[4] = Resources.Strings.eF();
					parts[5] = previous.Count.ToString();
					parts[6] = Resources.Strings.akC();
					message = string.Concat(parts);
				}
				else
				{
					message = string.Concat(Resources.Strings.akc(), this.BuildDescription(start), Resources.Strings.eF(), previous.Count.ToString(), Resources.Strings.akD());
				}
				record.Alias = message;
				return record;
			}
			record.SecondId = GetKey(found);
			record.Description = this.BuildDescription(found);
			// Walks previous back from the hit to the sentinel, then reverses. Example: 10 reaches
			// 20 and 20 reaches 30, the hit; previous is {10: MinValue, 20: 10, 30: 20}, the walk
			// adds 30, 20, 10 and the reversed list is 10, 20, 30.
			long stepId = record.SecondId;
			while (stepId != long.MinValue)
			{
				record.RelatedIds.Add(stepId);
				stepId = previous[stepId];
			}
			record.RelatedIds.Reverse();
			return record;
		}

		/// <summary>
		/// Reads one configuration entry, returning fallback when the index has no entry, the entry
		/// is null or blank text, or reading throws, as when configValues is null. Non-string
		/// values come back as they are. Example: a five-item list with index 7 gives fallback, and
		/// a four-item non-legacy list gives fallback for any index absent from ColorIndexByCode.
		/// </summary>
		private object ConfigValueOrDefault(int index, object fallback)
		{
			try
			{
				object value;
				// Exactly four items outside the legacy layout means ColorIndexByCode maps the
				// requested index to a position; any other count is read positionally with a
				// bounds check.
				if (this.configValues.Count == 4 && !this.isLegacyLayout)
				{
					if (!ReportBuilder.ColorIndexByCode.ContainsKey(index))
					{
						return fallback;
					}
					value = this.configValues[ReportBuilder.ColorIndexByCode[index]];
				}
				else
				{
					if (index < 0 || index >= this.configValues.Count)
					{
						return fallback;
					}
					value = this.configValues[index];
				}
				string text;
				// Text that is empty after TrimWhitespace counts as unset, the same as null.
				if (value == null || ((text = (value as string)) != null && Catalog.NumberFormatter.TrimWhitespace(text).Length == 0))
				{
					return fallback;
				}
				return value;
			}
			catch
			{
				return fallback;
			}
		}

		/// <summary>
		/// Turns a configuration value into distinct non-empty strings in first-seen order. A
		/// non-string IList is converted item by item; any other value is turned into text and
		/// split with SplitOnPattern; null gives an empty list. Duplicates use ordinary
		/// case-sensitive string equality, so ["b", "a", "b"] becomes ["b", "a"].
		/// </summary>
		private static System.Collections.Generic.List<string> ToStringList(object value)
		{
			if (value == null)
			{
				return new System.Collections.Generic.List<string>();
			}
			System.Collections.Generic.IEnumerable<string> enumerable;
			if (value is System.Collections.IList source && !(value is string))
			{
				enumerable = System.Linq.Enumerable.Select<object, string>(System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)source), Catalog.NumberFormatter.ToInvariantText);
			}
			else
			{
				enumerable = Catalog.NumberFormatter.SplitOnPattern(Catalog.NumberFormatter.ToInvariantText(value));
			}
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			foreach (string item in enumerable)
			{
				string text = Catalog.NumberFormatter.TrimWhitespace(item);
				if (text.Length > 0 && !list.Contains(text))
				{
					list.Add(text);
				}
			}
			return list;
		}

		/// <summary>
		/// Reads the entry as text, turns commas into dots and parses it; an entry that does not
		/// parse gives fallback, and a missing one goes through the same path as the boxed
		/// fallback. Example: "2,5" becomes "2.5" before parsing.
		/// </summary>
		private double ConfigDouble(int index, double fallback)
		{
			return Catalog.NumberFormatter.ParseNullableDouble(Catalog.NumberFormatter.ToInvariantText(this.ConfigValueOrDefault(index, fallback)).Replace(',', '.')) ?? fallback;
		}

		/// <summary>
		/// String entries are true only when their search key equals one of five resource strings;
		/// any other text is false. Non-strings, including the boxed fallback for a missing entry,
		/// go through IsTruthy.
		/// </summary>
		private bool ConfigBool(int index, bool fallback)
		{
			object obj = this.ConfigValueOrDefault(index, fallback);
			if (obj is string text)
			{
				return System.Linq.Enumerable.Contains(new string[5]
				{
					Resources.Strings.H(),
					Resources.Strings.akd(),
					Resources.Strings.Ff(),
					Resources.Strings.no(),
					Resources.Strings.akE()
				}, Catalog.NumberFormatter.ToSearchKey(text));
			}
			return Catalog.NumberFormatter.IsTruthy(obj);
		}

		/// <summary>
		/// Null is replaced by the text of Resources.Strings.q(); otherwise the value's invariant
		/// text is trimmed and commas become dots. Text left empty gives null without calling the
		/// parser.
		/// </summary>
		private static double? ParseNullableDouble(object value)
		{
			string text = ((value == null) ? Resources.Strings.q() : Catalog.NumberFormatter.TrimWhitespace(Catalog.NumberFormatter.ToInvariantText(value)).Replace(',', '.'));
			if (text.Length <= 0)
			{
				return null;
			}
			return Catalog.NumberFormatter.ParseNullableDouble(text);
		}

		/// <summary>
		/// Sorts each item of a list, or of the value's text split by SplitOnPattern, into plain
		/// numbers, key=value pairs or rejected text. The three lists are only appended to, never
		/// cleared, so the caller owns and resets them, and duplicates are kept.
		/// </summary>
		private static void SplitNumericEntries(object value, System.Collections.Generic.List<double> numbers, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> pairs, System.Collections.Generic.List<string> rejected)
		{
			System.Collections.Generic.IEnumerable<object> source;
			if (value is System.Collections.IList list && !(value is string))
			{
				source = System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)list);
			}
			else
			{
				object raw = value ?? Resources.Strings.q();
				source = System.Linq.Enumerable.Cast<object>((System.Collections.IEnumerable)Catalog.NumberFormatter.SplitOnPattern(Catalog.NumberFormatter.ToInvariantText(raw)));
			}
			foreach (object item in source)
			{
				string text = Catalog.NumberFormatter.TrimWhitespace(Catalog.NumberFormatter.ToInvariantText(item));
				if (text.Length == 0)
				{
					continue;
				}
				// Only the first '=' splits key from value. Example: "dn=2,5" adds the pair of the
				// search key of "dn" and 2.5, while "=3" is rejected because its key is empty.
				int separator = text.IndexOf('=');
				if (separator >= 0)
				{
					string key = text.Substring(0, separator);
					double? number = ParseNullableDouble(text.Substring(separator + 1));
					if (!number.HasValue || Catalog.NumberFormatter.ToSearchKey(key).Length == 0)
					{
						// A rejected entry keeps the trimmed original text, not the normalised
						// key.
						rejected.Add(text);
					}
					else
					{
						pairs.Add(new System.Collections.Generic.KeyValuePair<string, double>(Catalog.NumberFormatter.ToSearchKey(key), number.Value));
					}
				}
				else
				{
					double? number = ParseNullableDouble(text);
					if (!number.HasValue)
					{
						rejected.Add(text);
					}
					else
					{
						numbers.Add(number.Value);
					}
				}
			}
		}

		/// <summary>
		/// Sets both outputs from the value's search key. The flag is raised when the key contains
		/// any of four fragments and picks akG over akf. An empty key, or one containing wA, fixes
		/// primary to sO while secondary still follows the flag; otherwise both outputs get the
		/// same flag-based value.
		/// </summary>
		private static void ClassifyRole(object value, out string primary, out string secondary)
		{
			string text = Catalog.NumberFormatter.ToSearchKey(value);
			bool flag = text.Contains(Resources.Strings.ake()) || text.Contains(Resources.Strings.akF()) || text.Contains(Resources.Strings.tk()) || text.Contains(Resources.Strings.th());
			if (text.Length == 0 || text.Contains(Resources.Strings.wA()))
			{
				primary = Resources.Strings.sO();
				secondary = (flag ? Resources.Strings.akG() : Resources.Strings.akf());
			}
			else
			{
				primary = (secondary = (flag ? Resources.Strings.akG() : Resources.Strings.akf()));
			}
		}

		/// <summary>
		/// Treats null, and strings whose search key is empty, contains wA or akg, or equals one of
		/// the five values ConfigBool reads as true, as empty. Non-strings are judged by IsTruthy.
		/// </summary>
		private static bool IsEmptyValue(object value)
		{
			if (value == null)
			{
				return true;
			}
			if (value is string str)
			{
				string text = Catalog.NumberFormatter.ToSearchKey(str);
				if (text.Length == 0 || text.Contains(Resources.Strings.wA()) || text.Contains(Resources.Strings.akg()) || System.Linq.Enumerable.Contains<string>((System.Collections.Generic.IEnumerable<string>)new string[5]
				{
					Resources.Strings.H(),
					Resources.Strings.akd(),
					Resources.Strings.Ff(),
					Resources.Strings.no(),
					Resources.Strings.akE()
				}, text))
				{
					return true;
				}
				return false;
			}
			return Catalog.NumberFormatter.IsTruthy(value);
		}

		/// <summary>
		/// Maps a value onto akh or akH. Booleans map directly, true to akh. For other values the
		/// akI, aki and akJ fragments are tested first, so text that matches one of them and a
		/// positive test still gives akH; unmatched text also gives akH.
		/// </summary>
		internal static string FormatYesNo(object value)
		{
			if (value is bool flag)
			{
				if (!flag)
				{
					return Resources.Strings.akH();
				}
				return Resources.Strings.akh();
			}
			string text = Catalog.NumberFormatter.ToSearchKey(value);
			if (text.Contains(Resources.Strings.akI()) || text.Contains(Resources.Strings.aki()) || text.Contains(Resources.Strings.akJ()))
			{
				return Resources.Strings.akH();
			}
			if (text.StartsWith(Resources.Strings.akj()) || text.Contains(Resources.Strings.akK()) || text.Contains(Resources.Strings.akk()) || text == Resources.Strings.H() || text == Resources.Strings.akd() || text == Resources.Strings.Ff() || text == Resources.Strings.no() || text == Resources.Strings.akE())
			{
				return Resources.Strings.akh();
			}
			return Resources.Strings.akH();
		}

		/// <summary>
		/// Unlike IsEmptyValue, null gives false here. Strings give true when their search key is
		/// one of the same five values or contains akL or akl; non-strings go through IsTruthy.
		/// </summary>
		private static bool IsNotApplicable(object value)
		{
			if (value == null)
			{
				return false;
			}
			if (value is string str)
			{
				string text = Catalog.NumberFormatter.ToSearchKey(str);
				if (!System.Linq.Enumerable.Contains(new string[5]
				{
					Resources.Strings.H(),
					Resources.Strings.akd(),
					Resources.Strings.Ff(),
					Resources.Strings.no(),
					Resources.Strings.akE()
				}, text))
				{
					return text.Contains(Resources.Strings.akL()) || text.Contains(Resources.Strings.akl());
				}
				return true;
			}
			return Catalog.NumberFormatter.IsTruthy(value);
		}

		public bool IsEnabled()
		{
			return this.isEnabled;
		}

		/// <summary>
		/// Joins the three numbers with the LY separator and looks the result up in ColorValueSet,
		/// so (1, 2, 3) is checked as 1, LY, 2, LY, 3 concatenated.
		/// </summary>
		public static bool HasKnownCombo(int first, int second, int third)
		{
			return ReportBuilder.ColorValueSet.Contains(first + Resources.Strings.LY() + second + Resources.Strings.LY() + third);
		}

		/// <summary>
		/// Tests bands in a fixed order, each bound widened by 1E-09: below minimumLimit, below
		/// lowThreshold, above extentX, then fixed bands under 10, 20 and 30, with the last label
		/// for the rest. If minimumLimit were above lowThreshold the second band could not be
		/// reached. With minimumLimit 0.5, lowThreshold 1 and extentX 40: 0.3 gives akM, 0.8 gives
		/// akm, 15 gives akO and 45 gives akN.
		/// </summary>
		private string ClassifyVelocity(double velocity)
		{
			if (velocity < this.minimumLimit - 1E-09)
			{
				return Resources.Strings.akM();
			}
			if (velocity < this.lowThreshold - 1E-09)
			{
				return Resources.Strings.akm();
			}
			if (velocity > this.extentX + 1E-09)
			{
				return Resources.Strings.akN();
			}
			// The fixed bounds sit just under 10, 20 and 30, so a value within 1E-09 below a bound
			// is already placed in the band above it.
			if (velocity < 9.999999999)
			{
				return Resources.Strings.akn();
			}
			if (velocity < 19.999999999)
			{
				return Resources.Strings.akO();
			}
			if (velocity < 29.999999999)
			{
				return Resources.Strings.ako();
			}
			return Resources.Strings.akP();
		}

		/// <summary>
		/// Power-law loss from three per-material coefficients: k × (flow / 1000)^a / diameter^b.
		/// Zero or negative flow or diameter returns 0 before the material is looked up. Example
		/// with k 10, a 2, b 5, flow 2000 and diameter 2: 10 × 2² / 2⁵ = 40 / 32 = 1.25.
		/// </summary>
		private static double ComputeHeadLoss(double flow, double diameter, string material)
		{
			if (flow <= 0.0 || diameter <= 0.0)
			{
				return 0.0;
			}
			var (num, num2, num3) = ReportBuilder.ScaleParameterMap[material];
			return num * System.Math.Pow(flow / 1000.0, num2) / System.Math.Pow(diameter, num3);
		}

		/// <summary>
		/// Wraps each value as a nullable double, keeping length and order, so the tables below can
		/// be passed where StoreRanges takes double?[].
		/// </summary>
		private static double?[] ToNullableArray(params double[] values)
		{
			return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(values, value => (double?)value));
		}

		/// <summary>
		/// Builds the static catalogue in one pass: seventeen StoreRanges calls each add a named
		/// entry with two nine-value tables, the first left null for four entries. Then it fills
		/// the token-to-entry mapping, two eight-value raw tables with matching totals and weights,
		/// and the tag, name, keyword and synonym lists.
		/// </summary>
		private static ReportBuilder.Document2 BuildPipeCatalog()
		{
			// DocumentRef is a struct, so setting its Document field makes the local usable;
			// StoreRanges receives the local by ref, so its changes to catalogRef are seen here.
			ReportBuilder.DocumentRef catalogRef;
			catalogRef.Document = new ReportBuilder.Document2();
			StoreRanges(Resources.Strings.Tn(), ToNullableArray(new double[9] { 0.5, 0.6, 0.7, 1.2, 1.3, 1.4, 1.5, 1.6, 1.9 }), ToNullableArray(new double[9] { 0.4, 0.5, 0.6, 0.7, 0.9, 1.0, 1.3, 1.6, 2.1 }), ref catalogRef);
			StoreRanges(Resources.Strings.TO(), ToNullableArray(new double[9] { 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1.0, 1.1 }), ToNullableArray(new double[9] { 0.2, 0.2, 0.3, 0.3, 0.4, 0.5, 0.6, 0.7, 0.9 }), ref catalogRef);
			StoreRanges(Resources.Strings.To(), ToNullableArray(new double[9] { 1.2, 1.5, 2.0, 3.2, 3.4, 3.7, 3.9, 4.3, 4.9 }), ToNullableArray(new double[9] { 0.7, 0.8, 1.1, 1.3, 1.7, 2.0, 2.5, 3.4, 4.2 }), ref catalogRef);
			StoreRanges(Resources.Strings.TP(), ToNullableArray(new double[9] { 0.5, 0.7, 1.0, 1.3, 1.5, 1.7, 1.8, 1.9, 2.5 }), ToNullableArray(new double[9] { 0.3, 0.4, 0.5, 0.6, 0.8, 0.9, 1.2, 1.5, 1.9 }), ref catalogRef);
			StoreRanges(Resources.Strings.rY(), ToNullableArray(new double[9] { 0.8, 0.9, 1.5, 2.2, 2.3, 2.4, 2.5, 2.6, 3.3 }), ToNullableArray(new double[9] { 0.4, 0.5, 0.7, 0.9, 1.1, 1.3, 1.6, 2.1, 2.7 }), ref catalogRef);
			StoreRanges(Resources.Strings.Tp(), ToNullableArray(new double[9] { 2.4, 3.1, 4.6, 7.3, 7.6, 7.8, 8.0, 8.3, 10.0 }), ToNullableArray(new double[9] { 1.4, 1.7, 2.3, 2.8, 3.5, 4.3, 5.2, 6.7, 8.4 }), ref catalogRef);
			StoreRanges(Resources.Strings.rX(), ToNullableArray(new double[9] { 2.4, 3.1, 4.6, 7.3, 7.6, 7.8, 8.0, 8.3, 10.0 }), ToNullableArray(new double[9] { 1.4, 1.7, 2.3, 2.8, 3.5, 4.3, 5.2, 6.7, 8.4 }), ref catalogRef);
			StoreRanges(Resources.Strings.SE(), ToNullableArray(new double[9] { 0.1, 0.1, 0.1, 0.1, 0.1, 0.1, 0.15, 0.2, 0.25 }), ToNullableArray(new double[9] { 0.01, 0.01, 0.01, 0.01, 0.01, 0.01, 0.02, 0.03, 0.04 }), ref catalogRef);
			StoreRanges(Resources.Strings.TQ(), ToNullableArray(new double[9] { 0.9, 1.3, 1.4, 3.2, 3.3, 3.5, 3.7, 3.9, 4.9 }), ToNullableArray(new double[9] { 0.5, 0.7, 0.9, 1.0, 1.5, 1.9, 2.2, 3.2, 4.0 }), ref catalogRef);
			StoreRanges(Resources.Strings.akp(), ToNullableArray(new double[9] { 0.4, 0.5, 0.6, 1.0, 1.5, 1.6, 2.0, 2.2, 2.5 }), ToNullableArray(new double[9] { 0.2, 0.3, 0.4, 0.5, 0.7, 0.9, 1.1, 1.6, 2.0 }), ref catalogRef);
			StoreRanges(Resources.Strings.SC(), ToNullableArray(new double[9] { 0.3, 0.2, 0.15, 0.4, 0.7, 0.8, 0.85, 0.95, 1.2 }), ToNullableArray(new double[9] { 0.29, 0.16, 0.12, 0.38, 0.64, 0.71, 0.78, 0.9, 1.07 }), ref catalogRef);
			StoreRanges(Resources.Strings.Tq(), ToNullableArray(new double[9] { 0.2, 0.3, 0.4, 0.7, 0.8, 0.9, 0.9, 1.0, 1.1 }), ToNullableArray(new double[9] { 0.1, 0.2, 0.2, 0.3, 0.4, 0.4, 0.5, 0.7, 0.9 }), ref catalogRef);
			StoreRanges(Resources.Strings.TR(), null, ToNullableArray(new double[9] { 6.7, 8.2, 11.3, 13.4, 17.4, 21.0, 26.0, 34.0, 43.0 }), ref catalogRef);
			StoreRanges(Resources.Strings.Tr(), null, ToNullableArray(new double[9] { 3.6, 4.6, 5.6, 6.7, 8.5, 10.0, 13.0, 17.0, 21.0 }), ref catalogRef);
			StoreRanges(Resources.Strings.lH(), ToNullableArray(new double[9] { 9.5, 13.3, 15.3, 18.3, 23.7, 25.0, 26.8, 28.8, 37.4 }), ToNullableArray(new double[9] { 5.6, 7.3, 10.0, 11.6, 14.0, 17.0, 22.0, 23.0, 30.0 }), ref catalogRef);
			StoreRanges(Resources.Strings.TS(), null, ToNullableArray(new double[9] { 1.6, 2.1, 2.7, 3.2, 4.2, 5.2, 6.3, 6.4, 10.4 }), ref catalogRef);
			StoreRanges(Resources.Strings.Ts(), null, ToNullableArray(new double[9] { 2.4, 3.2, 4.0, 4.8, 6.4, 8.1, 9.7, 12.9, 16.1 }), ref catalogRef);
			ReportBuilder.Document2 document = catalogRef.Document;
			// Each entry pairs one or two tokens with the name of an entry stored above. TV
			// appears twice: with Tv it maps to Ts, alone it maps to TS, and the list keeps the
			// two-token entry first.
			System.Collections.Generic.List<(string[], string)> list = new System.Collections.Generic.List<(string[], string)>();
			list.Add((new string[1] { Resources.Strings.TT() }, Resources.Strings.lH()));
			list.Add((new string[1] { Resources.Strings.Tt() }, Resources.Strings.lH()));
			list.Add((new string[1] { Resources.Strings.TU() }, Resources.Strings.lH()));
			list.Add((new string[1] { Resources.Strings.Tu() }, Resources.Strings.lH()));
			list.Add((new string[2]
			{
				Resources.Strings.TV(),
				Resources.Strings.Tv()
			}, Resources.Strings.Ts()));
			list.Add((new string[1] { Resources.Strings.TV() }, Resources.Strings.TS()));
			list.Add((new string[1] { Resources.Strings.TW() }, Resources.Strings.TR()));
			list.Add((new string[1] { Resources.Strings.Tw() }, Resources.Strings.Tr()));
			list.Add((new string[1] { Resources.Strings.TX() }, Resources.Strings.Tq()));
			list.Add((new string[1] { Resources.Strings.Tx() }, Resources.Strings.Tq()));
			list.Add((new string[1] { Resources.Strings.TY() }, Resources.Strings.TQ()));
			list.Add((new string[1] { Resources.Strings.Ty() }, Resources.Strings.TQ()));
			document.pendingKeys = list;
			// The raw tables hold eight values each, one fewer than the range tables; totals and
			// weights use the same two keys.
			catalogRef.Document.rawValues[Resources.Strings.Kn()] = new double[8] { 28.5, 36.0, 45.0, 55.0, 67.5, 80.0, 97.5, 125.0 };
			catalogRef.Document.rawValues[Resources.Strings.SN()] = new double[8] { 22.5, 28.5, 36.0, 45.0, 57.5, 72.5, 90.0, 112.5 };
			catalogRef.Document.totals[Resources.Strings.Kn()] = 22.5;
			catalogRef.Document.totals[Resources.Strings.SN()] = 17.5;
			catalogRef.Document.weights[Resources.Strings.Kn()] = 155.0;
			catalogRef.Document.weights[Resources.Strings.SN()] = 137.5;
			// Tags and Names share td, tb, tC and tc, and Keywords and Synonyms share tk, tK and
			// tj, so these lists overlap.
			catalogRef.Document.Tags = new System.Collections.Generic.List<string>
			{
				Resources.Strings.TZ(),
				Resources.Strings.Tz(),
				Resources.Strings.tA(),
				Resources.Strings.ta(),
				Resources.Strings.tB(),
				Resources.Strings.tb(),
				Resources.Strings.tC(),
				Resources.Strings.tc(),
				Resources.Strings.tD(),
				Resources.Strings.td()
			};
			catalogRef.Document.Names = new System.Collections.Generic.List<string>
			{
				Resources.Strings.td(),
				Resources.Strings.tb(),
				Resources.Strings.tC(),
				Resources.Strings.tc(),
				Resources.Strings.tE(),
				Resources.Strings.te(),
				Resources.Strings.tF(),
				Resources.Strings.tf(),
				Resources.Strings.tG(),
				Resources.Strings.tg(),
				Resources.Strings.tH()
			};
			catalogRef.Document.Keywords = new System.Collections.Generic.List<string>
			{
				Resources.Strings.th(),
				Resources.Strings.tI(),
				Resources.Strings.ti(),
				Resources.Strings.tJ(),
				Resources.Strings.tj(),
				Resources.Strings.tK(),
				Resources.Strings.tk()
			};
			catalogRef.Document.Synonyms = new System.Collections.Generic.List<string>
			{
				Resources.Strings.tk(),
				Resources.Strings.tL(),
				Resources.Strings.tl(),
				Resources.Strings.tK(),
				Resources.Strings.tM(),
				Resources.Strings.tm(),
				Resources.Strings.tN(),
				Resources.Strings.tn(),
				Resources.Strings.tO(),
				Resources.Strings.tj(),
				Resources.Strings.to(),
				Resources.Strings.tP(),
				Resources.Strings.tp(),
				Resources.Strings.tQ()
			};
			catalogRef.Document.Category = Resources.Strings.akQ();

			return catalogRef.Document;
		}

		/// <summary>
		/// Trims, turns commas into dots and parses; unlike the object overload it does not turn
		/// empty text into null itself but passes it to the parser.
		/// </summary>
		private static double? ParseDouble(string text)
		{
			return Catalog.NumberFormatter.ParseNullableDouble(Catalog.NumberFormatter.TrimWhitespace(text).Replace(',', '.'));
		}

		/// <summary>
		/// Compares two nullable arrays item by item. Two null arrays are equal, a null and a
		/// non-null are not, and different lengths are not. Nullable Equals makes null match null
		/// and, through double.Equals, NaN match NaN, which == would not.
		/// </summary>
		private static bool SequenceEquals(double?[] first, double?[] second)
		{
			if (first == null || second == null)
			{
				return first == second;
			}
			if (first.Length != second.Length)
			{
				return false;
			}
			for (int i = 0; i < first.Length; i++)
			{
				if (!first[i].Equals(second[i]))
				{
					return false;
				}
			}
			return true;
		}
	}
}
