/*
 * Builds and configures a ReportBuilder. The private constructor creates the collection fields and
 * a few defaults, and the public constructor chains to it and then runs licence checks. Only after
 * those checks pass does Configure read positional settings from configValues and then call
 * LoadSettings. LoadSettings lays a per-user key=value file under appDataFolder over the defaults
 * from BuildPipeCatalog. The remaining helpers wrap converter calls in try/catch so that failures
 * become null, false or a fallback. VerifyEntity combines CheckStatus, TryApply and hostItems to
 * push an item's status to true, recording the outcome in pipeTuples and either the log or
 * conflictMessages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Catalog;

#nullable enable

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// Returns BuildPipeCatalog's defaults with recognised lines from the profile file laid
        /// over them. A missing file returns the defaults unchanged. A line that throws is skipped
        /// on its own, because each line has its own try. A failure outside that loop still returns
        /// the settings, with whatever was applied up to that point and Category set to an error
        /// text.
        /// </summary>
        private ReportBuilder.Document2 LoadSettings()
        {
            // Each recognised line overwrites one field or entry, so keys the file never mentions
            // keep the values BuildPipeCatalog gave them.
            ReportBuilder.Document2 settings = BuildPipeCatalog();
            try
            {
                // A null appDataFolder is replaced by Resources.Strings.q() before the two fixed
                // path parts are appended.
                string path = Path.Combine(appDataFolder ?? Resources.Strings.q(), Resources.Strings.Ky(), Resources.Strings.tq());
                if (!File.Exists(path))
                {
                    // A missing file is not treated as an error, so Category keeps whatever
                    // BuildPipeCatalog set.
                    return settings;
                }
                // Collects (sources, target) pairs from rule lines. They are assigned to
                // pendingKeys only when at least one was found, so a file without rule lines
                // leaves the default pendingKeys in place.
                System.Collections.Generic.List<System.ValueTuple<string[], string>> rules = new System.Collections.Generic.List<System.ValueTuple<string[], string>>();
                // Counts range lines whose parsed cells differ from the value Lookup held before
                // the line overwrote it; the count is reported through Category.
                int changedCount = 0;
                string text = File.ReadAllText(path, new UTF8Encoding(false));
                // Drops a leading U+FEFF that survived decoding, so that the first key on the
                // first line still compares equal.
                if (text.Length > 0 && text[0] == '\uFEFF')
                {
                    text = text.Substring(1);
                }
                foreach (string rawLine in global::Catalog.NumberFormatter.SplitLines(text))
                {
                    string line = global::Catalog.NumberFormatter.TrimWhitespace(rawLine);
                    // Skips blank lines, lines starting with the Kz() prefix, and lines that do
                    // not contain the kC() text.
                    if (line.Length != 0 && !line.StartsWith(Resources.Strings.Kz()) && line.Contains(Resources.Strings.kC(), StringComparison.Ordinal))
                    {
                        // Splits at the first '=' only, so the value may contain more '='. For
                        // example, "a = b=c" gives key "a" and value "b=c".
                        int separator = line.IndexOf('=');
                        string key = global::Catalog.NumberFormatter.TrimWhitespace(line.Substring(0, separator));
                        string value = global::Catalog.NumberFormatter.TrimWhitespace(line.Substring(separator + 1));
                        // Any exception on this line is swallowed and only this line is lost. For
                        // example, "99999999999" passes the all-digits test, but int.Parse throws
                        // OverflowException, so precision keeps its previous value.
                        try
                        {
                            // Accepts only three exact values, compared case-sensitively; any
                            // other value leaves cacheKey unchanged.
                            if (key == Resources.Strings.ez() && (value == Resources.Strings.sO() || value == Resources.Strings.Kn() || value == Resources.Strings.SN()))
                            {
                                settings.cacheKey = value;
                            }
                            else if (key == Resources.Strings.tu() && value.Length > 0 && value.All(char.IsDigit) && int.Parse(value) >= 1 && int.Parse(value) <= 10)
                            {
                                // Accepts only whole numbers from 1 to 10 inclusive, written in
                                // digits alone. "0", "11", "+5" and "5.0" are all ignored.
                                settings.precision = int.Parse(value);
                            }
                            else if (key == Resources.Strings.tV() || key == Resources.Strings.tU() || key == Resources.Strings.tv() || key == Resources.Strings.tS())
                            {
                                // Turns a comma-separated value into a lowercased list with no
                                // blanks or repeats, keeping the order of first appearance. For
                                // example, " A, b,a,,B" becomes ["a", "b"].
                                System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
                                foreach (string part in value.Split(','))
                                {
                                    string item = global::Catalog.NumberFormatter.TrimWhitespace(part).ToLowerInvariant();
                                    if (item.Length > 0 && !items.Contains(item))
                                    {
                                        items.Add(item);
                                    }
                                }
                                // The parsed list replaces the whole default list; it is not
                                // merged with it, and an empty list is still assigned.
                                if (key == Resources.Strings.tV())
                                {
                                    settings.Tags = items;
                                }
                                else if (key == Resources.Strings.tU())
                                {
                                    settings.Names = items;
                                }
                                else if (key == Resources.Strings.tv())
                                {
                                    settings.Keywords = items;
                                }
                                else
                                {
                                    settings.Synonyms = items;
                                }
                            }
                            else if (key == Resources.Strings.tT())
                            {
                                // Uses the last '>' so that the target is whatever follows it,
                                // while the part before it is split on '+'. For example, "x + y >
                                // z" gives sources [x, y] and target "z". The check arrow > 0
                                // rejects a value that starts with '>'.
                                int arrow = value.LastIndexOf('>');
                                if (arrow > 0)
                                {
                                    string target = global::Catalog.NumberFormatter.TrimWhitespace(value.Substring(arrow + 1));
                                    string[] sources = (from part in value.Substring(0, arrow).Split('+')
                                                        select global::Catalog.NumberFormatter.TrimWhitespace(part) into trimmed
                                                        where trimmed.Length > 0
                                                        select trimmed).ToArray<string>();
                                    // A rule is kept only when at least one non-blank source
                                    // remains and the target is one of TermLabelSet's labels.
                                    if (sources.Length != 0 && TermLabelSet.Contains(target))
                                    {
                                        rules.Add(new System.ValueTuple<string[], string>(sources, target));
                                    }
                                }
                            }
                            else if (key.StartsWith(Resources.Strings.tW()))
                            {
                                // Skips the first seven characters of the key and splits the rest
                                // on dots. It needs exactly two parts: a TermLabelSet label and
                                // one of the two accepted qualifiers.
                                string[] keyParts = key.Substring(7).Split('.');
                                if (keyParts.Length == 2 && TermLabelSet.Contains(keyParts[0]) && (keyParts[1] == Resources.Strings.Kn() || keyParts[1] == Resources.Strings.SN()))
                                {
                                    // Either of these two values stores null under the combined
                                    // key instead of parsing any cells.
                                    if (value == Resources.Strings.pw() || value == Resources.Strings.q())
                                    {
                                        settings.values[string.Concat(keyParts[0], Resources.Strings.RT(), keyParts[1])] = null!;
                                    }
                                    else
                                    {
                                        // Semicolon-separated cells are accepted only when their
                                        // count equals NumberedLabelSet.Length. A cell that
                                        // ParseDouble cannot read stays as null in the array
                                        // rather than rejecting the line.
                                        string[] cells = value.Split(';');
                                        if (cells.Length == NumberedLabelSet.Length)
                                        {
                                            double?[] ranges = (from cell in cells
                                                                select ParseDouble(cell)).ToArray<double?>();
                                            // Compares the cells with the current value before
                                            // overwriting it. An identical line is still stored
                                            // but does not add to changedCount.
                                            if (!SequenceEquals(ranges, settings.Lookup(keyParts[0], keyParts[1])))
                                            {
                                                changedCount++;
                                            }
                                            settings.values[string.Concat(keyParts[0], Resources.Strings.RT(), keyParts[1])] = ranges;
                                        }
                                    }
                                }
                            }
                            else if (key.StartsWith(Resources.Strings.tw()) && (key.Substring(8) == Resources.Strings.Kn() || key.Substring(8) == Resources.Strings.SN()))
                            {
                                // Raw-value lines need one cell fewer than NumberedLabelSet has,
                                // and every cell must parse. A single unreadable cell drops the
                                // whole line.
                                double?[] parsed = (from cell in value.Split(';')
                                                    select ParseDouble(cell)).ToArray<double?>();
                                if (parsed.Length == NumberedLabelSet.Length - 1 && parsed.All((double? number) => number.HasValue))
                                {
                                    // Stored under the key text after its eighth character, which
                                    // has already been checked to be one of the two accepted
                                    // qualifiers.
                                    settings.rawValues[key.Substring(8)] = (from number in parsed
                                                                            select number.Value).ToArray<double>();
                                }
                            }
                            else if (key.StartsWith(Resources.Strings.tX()) && (key.Substring(7) == Resources.Strings.Kn() || key.Substring(7) == Resources.Strings.SN()) && ParseDouble(value).HasValue)
                            {
                                // Totals and weights each take one number. A value ParseDouble
                                // cannot read fails the condition above, so the previous number
                                // stays.
                                settings.totals[key.Substring(7)] = ParseDouble(value).Value;
                            }
                            else if (key.StartsWith(Resources.Strings.tx()) && (key.Substring(7) == Resources.Strings.Kn() || key.Substring(7) == Resources.Strings.SN()) && ParseDouble(value).HasValue)
                            {
                                settings.weights[key.Substring(7)] = ParseDouble(value).Value;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                if (rules.Count > 0)
                {
                    settings.pendingKeys = rules;
                }
                // Category carries the file path. When changedCount is above zero it also carries
                // a note with the count as text from IntToText; for example, three changed range
                // lines add eF(), the text for 3, and akq().
                settings.Category = path + (changedCount > 0 ? Resources.Strings.eF() + global::Catalog.NumberFormatter.IntToText(changedCount) + Resources.Strings.akq() : Resources.Strings.q());
            }
            catch (Exception ex)
            {
                // The exception message replaces the path in Category. Settings that were already
                // updated stay updated, because settings is returned below.
                settings.Category = Resources.Strings.akR() + ex.Message + Resources.Strings.dt();
            }
            return settings;
        }

        /// <summary>
        /// The collections every instance starts with; the public constructor runs this before its
        /// licence checks.
        /// </summary>
        private ReportBuilder()
        {
            Remarks = Resources.Strings.akr();
            // The delegate reads the local time on every call rather than capturing one moment
            // here.
            Clock = () => DateTime.Now;
            flowValues = new List<double>();
            lossPairs = new List<KeyValuePair<string, double>>();
            skippedNames = new List<string>();
            aliasMap = new Dictionary<string, string>();
            pipeTypes = new Dictionary<string, string>();
            pipeTuples = new List<(string, string, bool)>();
            hostItems = new List<object>();
            failureCounts = new global::Catalog.OrderedDictionary<string, int>();
            sectionGroups = new List<(string, List<string>)>();
            flowSpec = new ReportBuilder.ParseState();
            limitNotes = new List<string>();
            aliasPairs = new List<(string, string)>();
            cachedRows = new Dictionary<long, (string, string, List<string>)>();
            diameterById = new global::Catalog.OrderedDictionary<long, string>();
            reportedKeys = new HashSet<string>();
            missingIds = new HashSet<long>();
            skipIds = new HashSet<long>();
            rateCache = new Dictionary<string, ReportBuilder.ApproachParameters>();
            labelCache = new global::Catalog.OrderedDictionary<long, string>();
            accumulatedCosts = new global::Catalog.OrderedDictionary<long, double>();
            accumulatedUsage = new global::Catalog.OrderedDictionary<long, double>();
            fittingCountById = new global::Catalog.OrderedDictionary<long, global::Catalog.OrderedDictionary<string, int>>();
            entries = new Dictionary<long, (string, string, double, string, string, double)>();
            aliasTable = new global::Catalog.OrderedDictionary<string, string>();
            conflictMessages = new List<string>();
            pendingLabels = new List<string>();
            namesById = new global::Catalog.OrderedDictionary<long, string>();
            // Starts as the same key that Configure uses for the first of its two roles.
            currentVariant = Resources.Strings.Ij();
            reachabilityCache = new Dictionary<(long, double, double, double), bool>();
            AlternateResults = new global::Catalog.OrderedDictionary<long, ReportBuilder.ClearanceResult>();
            defaultVelocity = 3d;
            accepted = new List<ReportBuilder.Index>();
            excludedIds = new HashSet<long>();
            tagNotes = new List<string>();
            conflictLines = new List<string>();
            groupResults = new List<ReportBuilder.Summary>();
            keyNames = new List<string>();
            flowTable = new Dictionary<(long, string), Dictionary<int, double>>();
            primaryFindings = new List<string>();
            secondaryFindings = new List<string>();
            // Both keys are present from the start with a count of zero, so reading either one
            // through the indexer finds an entry before anything has been counted.
            countByCode = new Dictionary<string, int>
            {
                { Resources.Strings.akS(), 0 },
                { Resources.Strings.aks(), 0 }
            };
            ignoredNames2 = new List<string>();
            conflicts = new List<global::Catalog.RecordHeader>();
            pendingIssues = new List<string>();
            outletNames = new List<string>();
            forcedIds = new HashSet<long>();
            bucketsByKey = new global::Catalog.OrderedDictionary<(int, string), List<ReportBuilder.Edge2>>();
            familyNames = new List<string>();
            baseEntries = new List<global::Catalog.RecordHeader>();
            elementById = new Dictionary<long, global::Catalog.RecordHeader>();
            isFlagged = new Dictionary<long, bool>();
            pairCache = new Dictionary<(long, long), (bool, bool)>();
            pairIds = new Dictionary<(long, long), HashSet<long>>();
            linkedMap = new global::Catalog.OrderedDictionary<long, string>();
            excludedCache = new Dictionary<long, bool>();
            isLeaf = new Dictionary<long, bool>();
            featureCache = new Dictionary<long, bool>();
            // All six keys are seeded with zero in the same way, so each can be read or
            // incremented from the start.
            counters = new Dictionary<string, int>
            {
                { Resources.Strings.akT(), 0 },
                { Resources.Strings.akt(), 0 },
                { Resources.Strings.akU(), 0 },
                { Resources.Strings.aku(), 0 },
                { Resources.Strings.tN(), 0 },
                { Resources.Strings.akV(), 0 }
            };
            descriptionById = new global::Catalog.OrderedDictionary<long, string>();
            pairById = new Dictionary<long, (string, string)>();
            recordCache = new Dictionary<long, ReportBuilder.Label3>();
        }

        /// <summary>
        /// this() runs first so every collection exists before any check or setting touches it. If
        /// any check throws, Configure never runs and no settings are read.
        /// </summary>
        public ReportBuilder(global::Catalog.D converter, IList<object> configValues, string appDataFolder, bool isLegacyLayout = false)
            : this()
        {
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            if (KeyStore.HasPrimaryKeys)
            {
                License? license = LicenseManager.GetActiveLicense();
                // The licence is refused when it is missing, unverified, more than 60 seconds past
                // its expiry, or bound to another machine. For example, an expiry of 1000 is
                // accepted up to a current time of 1060 and rejected at 1061. The local
                // fingerprint is trimmed and lowercased before an ordinal comparison; the
                // licence's own value is compared as stored.
                if (license == null
                    || !license.GetIsVerified()
                    || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > license.GetExpiresAtUnix() + 60L
                    || !string.Equals(license.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Resources.Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    throw new LicenseException(Resources.Strings.II());
                }
            }

            // Reached only when no check above has thrown; when KeyStore.HasPrimaryKeys is false,
            // only the two calls before the if have run.
            Configure(converter, configValues, appDataFolder, isLegacyLayout);
        }

        /// <summary>
        /// Reads the settings by position and the per-user profile; the public constructor runs
        /// this once its licence checks have passed.
        /// </summary>
        private void Configure(global::Catalog.D converter, IList<object> configValues, string appDataFolder, bool isLegacyLayout)
        {
            this.converter = converter;
            // A null list is replaced by an empty one before any positional read.
            this.configValues = configValues ?? new List<object>();
            this.appDataFolder = appDataFolder;
            this.isLegacyLayout = isLegacyLayout;
            parameterTypes = ToStringList(ConfigValueOrDefault(0, Resources.Strings.akv()));
            fixtureNames = ToStringList(ConfigValueOrDefault(1, Resources.Strings.akW()));
            lastSelection = ConfigValueOrDefault(2, Resources.Strings.q());
            // Fills flowValues, lossPairs and skippedNames, which the private constructor created,
            // from the text stored at position 2.
            SplitNumericEntries(lastSelection, flowValues, lossPairs, skippedNames);
            // Reads positions 3 and 4 and stores the alias and pipe type each yields, keyed by
            // role name.
            foreach ((string, int) role in new (string, int)[] { (Resources.Strings.Ij(), 3), (Resources.Strings.akw(), 4) })
            {
                ClassifyRole(ConfigValueOrDefault(role.Item2, Resources.Strings.akX()), out string alias, out string pipeType);
                aliasMap[role.Item1] = alias;
                pipeTypes[role.Item1] = pipeType;
            }
            // Copies the first role's alias and pipe type to a third key. It must follow the loop,
            // because it reads entries the loop writes.
            aliasMap[Resources.Strings.akx()] = aliasMap[Resources.Strings.Ij()];
            pipeTypes[Resources.Strings.akx()] = pipeTypes[Resources.Strings.Ij()];
            roughnessNotes = ToStringList(ConfigValueOrDefault(5, Resources.Strings.akY()));
            flowRate = ConfigDouble(6, 0d);
            lineCodes = ToStringList(ConfigValueOrDefault(7, Resources.Strings.aky()));
            // Trims the text form of position 8; empty text falls back to Ih(), which is also the
            // default used when the position is absent.
            pipeMaterial = global::Catalog.NumberFormatter.TrimWhitespace(global::Catalog.NumberFormatter.ToInvariantText(ConfigValueOrDefault(8, Resources.Strings.Ih())));
            if (pipeMaterial.Length == 0)
            {
                pipeMaterial = Resources.Strings.Ih();
            }
            allowFallback = IsEmptyValue(ConfigValueOrDefault(9, true));
            lowThreshold = ConfigDouble(10, 1d);
            minimumLimit = ConfigDouble(11, 0.5);
            extentX = ConfigDouble(12, 40d);
            extentY = ConfigDouble(13, 3d);
            materialNames = ToStringList(ConfigValueOrDefault(14, Resources.Strings.akZ()));
            hasGroups = ConfigBool(15, true);
            isFinished = ConfigBool(16, true);
            mode = FormatYesNo(ConfigValueOrDefault(17, false));
            pressureLimit = ConfigDouble(18, 0d);
            inletHeight = ParseNullableDouble(ConfigValueOrDefault(19, Resources.Strings.q()));
            includeTopLevelSetup = ConfigBool(20, true);
            sizeLabels = ToStringList(ConfigValueOrDefault(21, Resources.Strings.akz()));
            // Search keys of the size labels, with any label whose key comes out empty dropped.
            elbowCodes = sizeLabels.Select(global::Catalog.NumberFormatter.ToSearchKey).Where(code => code.Length > 0).ToList();
            namePatterns = ToStringList(ConfigValueOrDefault(22, Resources.Strings.q()));
            hasSeparator = ConfigBool(23, true);
            fittingNotes = ToStringList(ConfigValueOrDefault(24, Resources.Strings.aLA()));
            // Splits fittingNotes in two: notes that are TermLabelSet labels stay as written in
            // tagList, and all other notes become search keys in sectionNames.
            tagList = fittingNotes.Where(note => TermLabelSet.Contains(note)).ToList();
            sectionNames = fittingNotes.Where(note => !TermLabelSet.Contains(note)).Select(global::Catalog.NumberFormatter.ToSearchKey).ToList();
            errorMessages = ToStringList(ConfigValueOrDefault(25, Resources.Strings.q()));
            computeAllocations = IsNotApplicable(ConfigValueOrDefault(26, false));
            ignoredNames = ToStringList(ConfigValueOrDefault(27, Resources.Strings.q()));
            isEnabled = ConfigBool(28, false);
            // isStrict can be true only when computeAllocations is true; otherwise position 29 is
            // not used.
            isStrict = computeAllocations && ConfigBool(29, false);
            defaultVelocity = ConfigDouble(30, 3d);
            // A zero or negative velocity falls back to 3, the same value set during field setup.
            if (defaultVelocity <= 0d)
            {
                defaultVelocity = 3d;
            }
            // Gives one of three texts: aLa() when allocations are off, or aLB() plus the strict
            // or non-strict part plus dt() when they are on.
            pipeRole = computeAllocations
                ? Resources.Strings.aLB() + (isStrict ? Resources.Strings.aLC() : Resources.Strings.aLb()) + Resources.Strings.dt()
                : Resources.Strings.aLa();
            resultLines = parameterTypes.Select(global::Catalog.NumberFormatter.ToSearchKey).ToList();
            excludedCodes = fixtureNames.Select(global::Catalog.NumberFormatter.ToSearchKey).ToList();
            // The subset of excludedCodes for which ContainsMarker holds, in the same order.
            blockedCodes = excludedCodes.Where(code => ContainsMarker(code)).ToList();
            altitudeKeys = roughnessNotes.Select(global::Catalog.NumberFormatter.ToSearchKey).ToList();
            classTokens = materialNames.Select(global::Catalog.NumberFormatter.ToSearchKey).ToList();
            // Runs last because LoadSettings builds its path from appDataFolder, which is assigned
            // above.
            profile = this.LoadSettings();
        }

        private static string[] DefaultTags => NameSetR;

        /// <summary>
        /// Built on first access and reused afterwards. Key is the lookup key in DefinitionsByKey, so
        /// Key values must stay distinct.
        /// </summary>
        private static ReportBuilder.NameParts[] Definitions
        {
            get
            {
                // Builds the ten definitions on the first read. The first eight use Mode wQ() and
                // the last two use wo(), and two of them have null tags. The concatenated tag
                // arrays are built only once, together with the table.
                return profileTypes ?? (profileTypes = [
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLc(),
                        ParameterName = Resources.Strings.aLD(),
                        Guid = Resources.Strings.aLd(),
                        Mode = Resources.Strings.wQ(),
                        tags = MergedNameSet
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLE(),
                        ParameterName = Resources.Strings.aLe(),
                        Guid = Resources.Strings.aLF(),
                        Mode = Resources.Strings.wQ(),
                        tags = PairNameSetA.Concat(TripleNameSet).ToArray<string>()
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLf(),
                        ParameterName = Resources.Strings.aLG(),
                        Guid = Resources.Strings.aLg(),
                        Mode = Resources.Strings.wQ(),
                        tags = null
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.akh(),
                        ParameterName = Resources.Strings.aLH(),
                        Guid = Resources.Strings.aLh(),
                        Mode = Resources.Strings.wQ(),
                        tags = null
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLI(),
                        ParameterName = Resources.Strings.aLi(),
                        Guid = Resources.Strings.aLJ(),
                        Mode = Resources.Strings.wQ(),
                        tags = PairNameSetA
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLj(),
                        ParameterName = Resources.Strings.aLK(),
                        Guid = Resources.Strings.aLk(),
                        Mode = Resources.Strings.wQ(),
                        tags = PairNameSetA
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLL(),
                        ParameterName = Resources.Strings.aLl(),
                        Guid = Resources.Strings.aLM(),
                        Mode = Resources.Strings.wQ(),
                        tags = ReportBuilder.DefaultTags
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLm(),
                        ParameterName = Resources.Strings.aLN(),
                        Guid = Resources.Strings.aLn(),
                        Mode = Resources.Strings.wQ(),
                        tags = ReportBuilder.DefaultTags
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLO(),
                        ParameterName = Resources.Strings.aLo(),
                        Guid = Resources.Strings.aLP(),
                        Mode = Resources.Strings.wo(),
                        tags = PairNameSetA.Concat(TripleNameSet).Concat(ReportBuilder.DefaultTags).ToArray<string>()
                    },
                    new ReportBuilder.NameParts
                    {
                        Key = Resources.Strings.aLp(),
                        ParameterName = Resources.Strings.aLQ(),
                        Guid = Resources.Strings.aLq(),
                        Mode = Resources.Strings.wo(),
                        tags = PairNameSetA.Concat(TripleNameSet).Concat(ReportBuilder.DefaultTags).ToArray<string>()
                    }
                ]);
            }
        }

        /// <summary>
        /// ToDictionary throws on a duplicate Key, so a repeated key breaks every lookup through this
        /// property.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, ReportBuilder.NameParts> DefinitionsByKey =>
            profileLookup ?? (profileLookup = ReportBuilder.Definitions.ToDictionary((definition) => definition.Key));

        /// <summary>
        /// Asks the converter for a category for each name and keeps the non-null ones whose
        /// AllowsBoundParameters is true. Results keep the input order, a repeated name can appear
        /// twice, and a name whose lookup throws is simply left out.
        /// </summary>
        private System.Collections.Generic.List<global::Catalog.B> ResolveActors(System.Collections.Generic.IEnumerable<string> names)
        {
            System.Collections.Generic.List<global::Catalog.B> actors = new System.Collections.Generic.List<global::Catalog.B>();
            foreach (string name in names)
            {
                try
                {
                    global::Catalog.B actor = this.converter.GetCategory(name);
                    if (actor != null && actor.AllowsBoundParameters)
                    {
                        actors.Add(actor);
                    }
                }
                catch
                {
                }
            }
            return actors;
        }

        /// <summary>
        /// Tries three lookups in turn and returns the first hit, paired with a text that says
        /// which lookup found it: a shared parameter by reference, then a bound parameter with
        /// exactly this name, then FindParameterByName. An exception in one stage moves on to the
        /// next, and (null, null) means all three failed.
        /// </summary>
        private System.ValueTuple<global::Catalog.b?, string?> LocateTarget(string name, string reference)
        {
            try
            {
                global::Catalog.b target = this.converter.GetSharedParameter(reference);
                if (target != null)
                {
                    return new System.ValueTuple<global::Catalog.b?, string?>(target, Resources.Strings.aLR());
                }
            }
            catch
            {
            }
            try
            {
                foreach (global::Catalog.b candidate in this.converter.GetBoundParameters())
                {
                    // The name comparison is ordinal and case-sensitive; a null candidate is
                    // passed over.
                    if (candidate != null && candidate.Name == name)
                    {
                        return new System.ValueTuple<global::Catalog.b?, string?>(candidate, Resources.Strings.aLr());
                    }
                }
            }
            catch
            {
            }
            try
            {
                global::Catalog.b byName = this.converter.FindParameterByName(name);
                if (byName != null)
                {
                    return new System.ValueTuple<global::Catalog.b?, string?>(byName, Resources.Strings.aLS());
                }
            }
            catch
            {
            }
            return new System.ValueTuple<global::Catalog.b?, string?>(null, null);
        }

        /// <summary>
        /// Returns a path only; no file is created. When the system temp folder contains any
        /// non-ASCII character, the folder named by an environment variable is used instead, or a
        /// fixed fallback when that variable is unset. The file name is a prefix, then the first
        /// twelve characters of a new GUID formatted with Cp(), then a suffix.
        /// </summary>
        private static string CreateTempPath()
        {
            string folder = Path.GetTempPath();
            if (folder.Any((char ch) => ch > '\u007f'))
            {
                folder = Environment.GetEnvironmentVariable(Resources.Strings.XW()) ?? Resources.Strings.Xw();
            }
            return Path.Combine(folder, Resources.Strings.aLs() + Guid.NewGuid().ToString(Resources.Strings.Cp()).Substring(0, 12) + Resources.Strings.oP());
        }

        private static bool IsDisabledValue(string value)
        {
            // Null is replaced by q() and the text is lowercased. The test then checks for aLT()
            // after two substrings are removed, or for exact equality with aLt().
            string normalized = (value ?? Resources.Strings.q()).ToLowerInvariant();
            return normalized.Replace(Resources.Strings.S(), Resources.Strings.q()).Replace(Resources.Strings.pw(), Resources.Strings.q()).Contains(Resources.Strings.aLT()) || normalized == Resources.Strings.aLt();
        }

        /// <summary>
        /// Returns a flag and a text. The flag is true only when the item reads as disabled; it is
        /// false for an empty group type or any other readable state, and null when neither way of
        /// reading the item works. If reading the group type or testing it throws, DataTypeName is
        /// consulted instead.
        /// </summary>
        private System.ValueTuple<bool?, string?> CheckStatus(global::Catalog.b item)
        {
            try
            {
                string state = item.GroupTypeName() ?? Resources.Strings.q();
                if (state.Length == 0)
                {
                    // An empty group type counts as not disabled and carries the aLU() text.
                    return new System.ValueTuple<bool?, string?>(new bool?(false), Resources.Strings.aLU());
                }
                if (ReportBuilder.IsDisabledValue(state))
                {
                    return new System.ValueTuple<bool?, string?>(new bool?(true), Resources.Strings.aLu());
                }
                string description;
                try
                {
                    description = item.GroupLabel();
                }
                catch
                {
                    // If the label cannot be read, the raw group type text is reported instead.
                    description = state;
                }
                return new System.ValueTuple<bool?, string?>(new bool?(false), description);
            }
            catch
            {
            }
            try
            {
                string code = item.DataTypeName();
                // Maps the data type onto the same texts as the path above: aLV() gives (true,
                // aLu()), aLv() gives (false, aLU()), and any other code gives false with the code
                // itself.
                return new System.ValueTuple<bool?, string?>(new bool?(code == Resources.Strings.aLV()), (code == Resources.Strings.aLV()) ? Resources.Strings.aLu() : ((code == Resources.Strings.aLv()) ? Resources.Strings.aLU() : code));
            }
            catch
            {
                return new System.ValueTuple<bool?, string?>(null, Resources.Strings.Ke());
            }
        }

        /// <summary>
        /// Tries SetBinding with each host in hostItems order and stops at the first call that
        /// returns true. A false result or an exception moves on to the next host. After the hosts,
        /// a call with no host is tried, and false means every attempt failed or threw. With an
        /// empty hostItems list, only the no-host call is made.
        /// </summary>
        private bool TryApply(global::Catalog.b? item, global::Catalog.C rule, bool force = false)
        {
            foreach (object host in this.hostItems)
            {
                try
                {
                    bool applied = this.converter.SetBinding(item, rule, host, force);
                    if (applied)
                    {
                        return applied;
                    }
                }
                catch
                {
                }
            }
            try
            {
                return this.converter.SetBinding(item, rule, null, force);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the item's current binding, or null when the converter throws.
        /// </summary>
        private global::Catalog.C? GetRule(global::Catalog.b? item)
        {
            try
            {
                return this.converter.GetBinding(item);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Raises an item from false to true, either with a given initial status or with a fresh
        /// CheckStatus. It rechecks first, then forces a binding, then attaches a group type
        /// through the first host that accepts it and forces again. The first successful check
        /// records success in pipeTuples and log; otherwise the failure goes to pipeTuples and
        /// conflictMessages.
        /// </summary>
        private void VerifyEntity(global::Catalog.b item, global::Catalog.C rule, string label, System.Collections.Generic.List<string> log, (bool?, string?)? inicial = null)
        {
            (bool?, string?) initialStatus;
            (bool?, string?) finalStatus;
            if (inicial == null)
            {
                initialStatus = this.CheckStatus(item);
            }
            else
            {
                initialStatus = inicial.GetValueOrDefault();
            }
            bool? passed = initialStatus.Item1;
            string? detail = initialStatus.Item2;
            // Only items that start as false are handled; a null (unreadable) or true status
            // returns without recording anything.
            if (!passed.HasValue || passed.Value)
            {
                return;
            }
            (bool?, string?) currentStatus = this.CheckStatus(item);
            // Rechecked because a passed-in initial status may be out of date; GetValueOrDefault
            // treats a null flag as false.
            if (currentStatus.Item1.GetValueOrDefault())
            {
                this.pipeTuples.Add(new System.ValueTuple<string, string, bool>(label, Resources.Strings.aLW() + detail + Resources.Strings.aLw(), true));
                log.Add(Resources.Strings.qI() + label + Resources.Strings.aLX() + detail + Resources.Strings.aLx());
                return;
            }
            try
            {
                this.TryApply(item, rule, true);
            }
            catch
            {
            }
            currentStatus = this.CheckStatus(item);
            if (!currentStatus.Item1.GetValueOrDefault())
            {
                // Stops at the first host on which either call works. SetUnsupportedLabel is tried
                // only when SetGroupType throws, and a host on which both throw is skipped.
                foreach (object host in this.hostItems)
                {
                    bool attached = false;
                    try
                    {
                        item.SetGroupType(host);
                        attached = true;
                    }
                    catch
                    {
                        try
                        {
                            item.SetUnsupportedLabel(host);
                            attached = true;
                        }
                        catch
                        {
                        }
                    }
                    if (attached)
                    {
                        break;
                    }
                }
                try
                {
                    this.TryApply(item, rule, true);
                }
                catch
                {
                }
            }
            finalStatus = this.CheckStatus(item);
            if (finalStatus.Item1.GetValueOrDefault())
            {
                // Success texts quote detail from the initial status, not from the final one.
                this.pipeTuples.Add(new System.ValueTuple<string, string, bool>(label, Resources.Strings.aLW() + detail + Resources.Strings.aLw(), true));
                log.Add(Resources.Strings.qI() + label + Resources.Strings.aLX() + detail + Resources.Strings.aLx());
                return;
            }
            {
                // Reports the final status text when it is non-empty, and otherwise the initial
                // detail.
                string reason = (!string.IsNullOrEmpty(finalStatus.Item2) ? finalStatus.Item2! : detail)!;
                this.pipeTuples.Add(new System.ValueTuple<string, string, bool>(label, Resources.Strings.aLY() + reason + Resources.Strings.aLy(), false));
                this.conflictMessages.Add(Resources.Strings.qI() + label + Resources.Strings.aLZ() + reason + Resources.Strings.aLz());
            }
        }

        /// <summary>
        /// Turns a flag into one of two fixed texts: ala() for true and alA() for false.
        /// </summary>
        private static string FormatFlag(bool value) => value ? Resources.Strings.ala() : Resources.Strings.alA();
    }
}
