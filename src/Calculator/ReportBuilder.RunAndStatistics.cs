/*
 * Runs the builder's calculation pass, derives statistics for each account and edge, and exposes
 * the results through properties. Run reports progress at fixed percentages while calling the
 * capacity default, pair assignment, recalculation, message building, ComputeStatistics, sync and
 * report building in that order. ComputeStatistics sets status text on accounts and edges, counts
 * mismatches under one counter key, records excluded-device descriptions, and refills the
 * conflict, issue and outlet lists; the outlet list comes from BuildEntries, which filters through
 * MatchesAnyTarget. ResolveLabel looks for a text label in several places in turn and reports
 * which one supplied it, and BuildSummary tallies those sources over all edges.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BB = Catalog.NumberFormatter;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// Returns true as soon as either element has a parameter whose search key contains two
        /// given fragments but not a third, and whose value is the integer 1 for one storage type
        /// or one of four text values for another. Null elements, unreadable parameter lists and
        /// any parameter that throws are skipped, so the result is false when nothing qualifies.
        /// </summary>
        internal static bool MatchesAnyTarget(Z first, Z second)
        {
            foreach (Z element in new Z[] { first, second })
            {
                if (element == null)
                    continue;
                IList<Catalog.a> parameters;
                try
                {
                    // Reading the parameter list can throw; such an element is treated as having
                    // no parameters.
                    parameters = element.Parameters;
                }
                catch
                {
                    parameters = null;
                }
                if (parameters == null)
                    continue;
                foreach (Catalog.a parameter in parameters)
                {
                    string key;
                    try
                    {
                        // A null definition name is replaced before normalizing, and a failure
                        // while building the key skips only this parameter.
                        key = BB.ToSearchKey((object)(parameter.DefinitionName ?? Resources.Strings.q()));
                    }
                    catch
                    {
                        continue;
                    }
                    if (!key.Contains(Resources.Strings.aon()) || !key.Contains(Resources.Strings.akL()) || key.Contains(Resources.Strings.aoN()))
                        continue;
                    try
                    {
                        // Parameters without a value are dropped before their storage type is
                        // compared.
                        if (!parameter.HasValue)
                            continue;
                        if (parameter.StorageTypeName == Resources.Strings.aMB() && parameter.AsInteger() == 1)
                            return true;
                        if (parameter.StorageTypeName == Resources.Strings.alF())
                        {
                            // The text value is normalized with the same ToSearchKey as the name,
                            // so it is compared in the same form as the fixed values.
                            string value = BB.ToSearchKey((object)(parameter.AsString() ?? Resources.Strings.q()));
                            if (value == Resources.Strings.akd() || value == Resources.Strings.Ff() || value == Resources.Strings.aoO() || value == Resources.Strings.H())
                                return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one text line per candidate element gathered by name from NameSetR plus one extra
        /// name. A candidate is skipped if it is an MEP curve, if it has no filtered children or
        /// reading them throws, if neither it nor its parent passes MatchesAnyTarget, or if
        /// HasPositiveSignal is true.
        /// </summary>
        private List<string> BuildEntries()
        {
            var entries = new List<string>();
            // The same element can come back under several names. Its key is added before any
            // other check, so a repeat is skipped even when the first occurrence was rejected.
            var seen = new HashSet<long>();
            List<Z> candidates = NameSetR
                .Concat(new string[] { Resources.Strings.yg() })
                .SelectMany<string, Z>(GetEntriesByName)
                .ToList();
            foreach (Z candidate in candidates)
            {
                long key = GetKey(candidate);
                if (!seen.Add(key) || candidate.IsMepCurve)
                    continue;
                IList<Catalog.A> children;
                try
                {
                    children = GetFilteredChildren(candidate);
                }
                catch
                {
                    children = null;
                }
                // The cheap child checks run before the parameter scan in MatchesAnyTarget.
                if (children == null || children.Count == 0 || !MatchesAnyTarget(candidate, SafeGetParent(candidate)) || HasPositiveSignal(candidate))
                    continue;
                var (firstName, secondName) = GetNames(candidate);
                string location = Resources.Strings.pw();
                try
                {
                    // Only the first child that passes HasAnyFeature supplies the location. If
                    // none does, or the lookup throws, the default text stays.
                    Catalog.A match = children.FirstOrDefault(HasAnyFeature);
                    if (match != null)
                        location = GetLocationKey(match);
                }
                catch
                {
                }
                // Joins key, category name (with a fallback when null), both names and location,
                // using fixed separator strings.
                entries.Add(Resources.Strings.sk() + BB.LongToText(key) + Resources.Strings.Jy() + (candidate.CategoryDisplayName ?? Resources.Strings.Ke()) + Resources.Strings.Jy() + firstName + Resources.Strings.IJ() + secondName + Resources.Strings.aop() + location + Resources.Strings.aoS());
            }
            return entries;
        }

        /// <summary>
        /// Runs three passes and then rebuilds several lists. The first sets extremes, weight F and
        /// status on each account. The second sets status on each edge. The third records excluded
        /// devices that have a qualifying child.
        /// </summary>
        private void ComputeStatistics()
        {
            foreach (KeyValuePair<long, Account> pair in data.accounts)
            {
                var calculator = new WeightCalculator();
                long id = pair.Key;
                Account account = pair.Value;
                // The baseline comes from the accepted group at the account's sourceIndex, so that
                // index must be valid in accepted.
                calculator.Baseline = accepted[account.sourceIndex].score;
                foreach (Delta sample in account.samples)
                {
                    // Each sample's pressure is set to head minus height before any selector below
                    // reads it; head 12.5 and height 4.0 give 8.5.
                    sample.pressure = sample.head - sample.height;
                }
                // values and limits each start with the account's own figure, so Min and Max below
                // never run on an empty list, even with no samples.
                var values = new List<double> { account.pressure };
                values.AddRange(account.samples.Select(Helpers.Instance.MeasurementValue));
                var limits = new List<double> { account.height };
                limits.AddRange(account.samples.Select(Helpers.Instance.MeasurementLimit));
                // With no samples, D falls back to account.pressure and d to 0.
                account.D = account.samples.Count > 0 ? account.samples.Min(Helpers.Instance.MeasurementMinimum) : account.pressure;
                account.d = account.samples.Count > 0 ? account.samples.Max(Helpers.Instance.MeasurementMaximum) : 0d;
                account.E = values.Min();
                account.e = values.Max();
                // When there is an inherited gain or static correction, or any sample has a
                // measurement, F is the largest of baseline + gain + correction − height and each
                // sample's ComputeDelta. For baseline 30, gain 2, correction 0 and height 5, the
                // first weight is 27. Otherwise F is the baseline minus the smallest limit.
                if (account.inheritedGain != 0d || account.inheritedStaticCorrection != 0d || account.samples.Any(Helpers.Instance.HasMeasurement))
                {
                    var weights = new List<double> { calculator.Baseline + account.inheritedGain + account.inheritedStaticCorrection - account.height };
                    weights.AddRange(account.samples.Select(calculator.ComputeDelta));
                    account.F = weights.Max();
                }
                else
                {
                    account.F = calculator.Baseline - limits.Min();
                }

                // For one account kind the numeric limits come from the segment's velocity and
                // design flow, and no text is passed. Every other kind passes only its warning
                // text.
                double? primaryLimit = account.kind == Resources.Strings.alj() ? account.segment.velocity : (double?)null;
                string limitText = account.kind == Resources.Strings.alj() ? null : account.warning;
                double? secondaryLimit = account.kind == Resources.Strings.alj() ? account.segment.designFlow : (double?)null;
                double minimum = account.E;
                double maximum = account.e;
                // For another kind, the range checked is the spread of sample scales instead, with
                // account.pressure alone when there are no samples.
                if (account.kind == Resources.Strings.Io())
                {
                    List<double> scales = account.samples.Count <= 0
                        ? new List<double> { account.pressure }
                        : account.samples.Select(Helpers.Instance.MeasurementScale).ToList();
                    minimum = scales.Min();
                    maximum = scales.Max();
                }
                account.status = DescribeViolations(minimum, maximum, primaryLimit, limitText, secondaryLimit);
                // The violations are described a second time with F in place of the maximum, and
                // the counter goes up when that text differs from the stored status.
                if (DescribeViolations(minimum, account.F, primaryLimit, limitText, secondaryLimit) != account.status)
                {
                    countByCode[Resources.Strings.akS()]++;
                }
                if (data.buckets.ContainsKey(id))
                {
                    // Accounts present in buckets get a prefix. When the status equals the
                    // no-issue text only the prefix remains; otherwise a separator and the old
                    // status follow it.
                    account.status = Resources.Strings.aos() + (account.status == Resources.Strings.FN() ? Resources.Strings.q() : Resources.Strings.gL() + account.status);
                }
            }
            counters[Resources.Strings.akV()] = data.buckets.GetCount();

            foreach (KeyValuePair<(long, string), Edge2> pair in data.positions)
            {
                Edge2 edge = pair.Value;
                var issues = new List<string>();
                // The 1e-09 margin keeps values that sit on a threshold only through rounding from
                // being flagged; with lowThreshold 2.0, a pressure of 1.9999999999 passes.
                if (edge.Pressure < lowThreshold - 1e-09)
                    issues.Add(Resources.Strings.aob());
                if (edge.Pressure > extentX + 1e-09)
                    issues.Add(Resources.Strings.aoC());
                edge.status = issues.Count > 0 ? string.Join(Resources.Strings.gL(), issues) : Resources.Strings.FN();
                // The second check uses staticPressure for the upper bound but still uses Pressure
                // for the lower one. A difference from the first result is counted under the same
                // key as for accounts.
                var extremeIssues = new List<string>();
                if (edge.Pressure < lowThreshold - 1e-09)
                    extremeIssues.Add(Resources.Strings.aob());
                if (edge.staticPressure > extentX + 1e-09)
                    extremeIssues.Add(Resources.Strings.aoC());
                string extremeText = extremeIssues.Count > 0 ? string.Join(Resources.Strings.gL(), extremeIssues) : Resources.Strings.FN();
                if (extremeText != edge.status)
                {
                    countByCode[Resources.Strings.akS()]++;
                }
            }

            // Each element from GetEntriesAlt is handled once by key. Only elements for which
            // IsExcludedDevice is true and which are not already in excludedIds go further.
            var visited = new HashSet<long>();
            foreach (Z element in NameSetR.SelectMany<string, Z>(GetEntriesAlt).ToList())
            {
                var matcher = new NameMatcher { Owner = this, Target = element };
                if (visited.Contains(GetKey(matcher.Target)))
                    continue;
                visited.Add(GetKey(matcher.Target));
                if (!IsExcludedDevice(matcher.Target) || excludedIds.Contains(GetKey(matcher.Target)))
                    continue;
                foreach (Catalog.A child in GetFilteredChildren(matcher.Target))
                {
                    string category = ResolveCategory(child);
                    // A child qualifies only if it resolves to one of three categories, has at
                    // least one filtered parent, and the matcher accepts none of those three
                    // categories.
                    if (category != Resources.Strings.Ij() && category != Resources.Strings.akw() && category != Resources.Strings.akx())
                        continue;
                    if (GetFilteredParents(child).Count <= 0)
                        continue;
                    if (new string[] { Resources.Strings.Ij(), Resources.Strings.akw(), Resources.Strings.akx() }.Any(matcher.Matches))
                        continue;
                    var related = new List<Catalog.A> { child };
                    related.AddRange(GetFilteredParents(child));
                    // Locations come from the child and its parents that pass MatchesTokenList,
                    // and only the first one is used.
                    List<string> locations = related.Where(MatchesTokenList).Select(GetLocationKey).ToList();
                    ignoredNames2.Add(BuildDescription(matcher.Target) + Resources.Strings.sS() + category + Resources.Strings.ss() + (locations.Count > 0 ? Resources.Strings.aoT() + locations[0] + Resources.Strings.aot() : Resources.Strings.q()));
                    if (locations.Count > 0)
                    {
                        data.seenNames.Add(locations[0]);
                        linkedMap.GetOrAdd(GetKey(matcher.Target), Resources.Strings.aoU() + locations[0] + Resources.Strings.aou() + BuildDescription(matcher.Target));
                    }
                    // The break stops at the first qualifying child, so each target adds at most
                    // one description and one forced id.
                    forcedIds.Add(GetKey(matcher.Target));
                    break;
                }
            }

            // The lists are cleared before refilling, so a repeated call does not stack results.
            // If BuildReportLines or BuildEntries throws, its list stays empty.
            Resolve();
            conflicts.Clear();
            conflicts.AddRange(FindCandidates(ContainsPair));
            pendingIssues.Clear();
            try
            {
                pendingIssues.AddRange(BuildReportLines());
            }
            catch
            {
            }
            outletNames.Clear();
            try
            {
                outletNames.AddRange(BuildEntries());
            }
            catch
            {
            }
            // Groups the edges by source index and system into bucketsByKey.
            foreach (KeyValuePair<(long, string), Edge2> pair in data.positions)
            {
                bucketsByKey.GetOrAdd((pair.Value.sourceIndex, pair.Value.system), new List<Edge2>()).Add(pair.Value);
            }
        }

        /// <summary>
        /// Walks from id toward the root through parentKey. The first entry gets the given link,
        /// and each later one gets the childIndex of the account visited just before it. The walk
        /// ends at a missing id or after limit entries, so a cycle cannot loop forever. The list is
        /// reversed so the root comes first. With 7 (childIndex 2, parent 3) and 3 (parent absent),
        /// the result is [(3, 2), (7, link)].
        /// </summary>
        private List<(Account, int?)> CollectChain(long id, int? link, int limit = 2000, Catalog.OrderedDictionary<long, Account> source = null)
        {
            Catalog.OrderedDictionary<long, Account> accounts = source ?? data.accounts;
            var chain = new List<(Account, int?)>();
            for (; accounts.ContainsKey(id) && chain.Count < limit; id = accounts.Get(id).parentKey)
            {
                chain.Add((accounts.Get(id), link));
                link = accounts.Get(id).childIndex;
            }
            chain.Reverse();
            return chain;
        }

        public List<string> Notes
        {
            get { return notes; }
            private set { notes = value; }
        }

        public List<string> Alerts
        {
            get { return alerts; }
            private set { alerts = value; }
        }

        /// <summary>
        /// Warnings is backed by the lineNames field.
        /// </summary>
        public List<string> Warnings
        {
            get { return lineNames; }
            private set { lineNames = value; }
        }

        public List<string> Advisories
        {
            get { return advisories; }
            private set { advisories = value; }
        }

        public bool IsFinished
        {
            get { return this.isFinished; }
        }

        public bool HasGroups
        {
            // Needs both the flag and at least one accepted group.
            get { return this.hasGroups && this.accepted.Count > 0; }
        }

        public int ResultCount
        {
            get
            {
                // Gives 0 rather than throwing before any data is loaded.
                if (this.data == null)
                    return 0;
                return this.data.positions.GetCount();
            }
        }

        internal DataProvider Data
        {
            get { return this.data; }
        }

        internal List<Index> Groups
        {
            get { return this.accepted; }
        }

        public Action<string, int> Progress
        {
            get { return onProgress; }
            set { onProgress = value; }
        }

        private void ReportProgress(string message, int percent)
        {
            // Anything thrown by the progress callback is swallowed, so a failing listener cannot
            // stop the run.
            try
            {
                Progress?.Invoke(message, percent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ComputeStatistics reads the accepted groups and the account and edge values, so it runs
        /// after Recalculate and BuildMessages. Progress goes 5, 25, 60, 95; no final 100 is
        /// reported here.
        /// </summary>
        public void Run()
        {
            ReportProgress(Resources.Strings.aoV(), 5);

            baseline = this.GetDefaultCapacity();
            this.AssignPairs();

            ReportProgress(Resources.Strings.aov(), 25);
            this.Recalculate();
            BuildMessages();
            this.ComputeStatistics();
            ReportProgress(Resources.Strings.aoW(), 60);
            this.ExecuteSync();
            ReportProgress(Resources.Strings.aow(), 95);
            this.BuildReport();
        }

        private static string FormatNumber(double value, int digits = 2)
        {
            return FormatValue(value, digits);
        }

        /// <summary>
        /// Both names are joined, followed by the element key wrapped in fixed text.
        /// </summary>
        private string DescribeNode(Z node)
        {
            var (firstName, secondName) = this.GetNames(node);
            return firstName + Resources.Strings.IJ() + secondName + Resources.Strings.VY() + BB.LongToText(GetKey(node)) + Resources.Strings.dt();
        }

        private static string ExtractLabel(Catalog.A item, Z owner = null)
        {
            var (label, _) = ResolveLabel(item, owner);
            return label;
        }

        /// <summary>
        /// Returns the trimmed string only for the matching storage type. A null parameter, another
        /// type, a null value or a throw all give the fallback text.
        /// </summary>
        private static string ReadText(Catalog.a parameter)
        {
            try
            {
                return parameter != null && parameter.StorageTypeName == Resources.Strings.alF()
                    ? (parameter.AsString() ?? Resources.Strings.q()).Trim()
                    : Resources.Strings.q();
            }
            catch
            {
                return Resources.Strings.q();
            }
        }

        /// <summary>
        /// Tries, in order: the item's obstacle label, the owner's parameters named in NameSetI,
        /// the owner type's built-in parameter, and the type's NameSetI parameters. The second
        /// value marks which of three sources matched. When no owner is passed it is read from the
        /// item, and every failed or empty step falls through to the next.
        /// </summary>
        private static (string, string) ResolveLabel(Catalog.A item, Z owner = null)
        {
            string label = item == null ? Resources.Strings.q() : GetObstacleLabel(item).Trim();
            if (label.Length > 0)
                return (label, Resources.Strings.aoX());
            if (owner == null && item != null)
            {
                try
                {
                    owner = item.Owner;
                }
                catch
                {
                    owner = null;
                }
            }
            // Without an owner, the later steps cannot run, so the fallback pair is returned.
            if (owner == null)
                return (Resources.Strings.q(), Resources.Strings.q());
            foreach (string name in NameSetI)
            {
                try
                {
                    label = ReadText(owner.LookupParameter(name));
                }
                catch
                {
                    label = Resources.Strings.q();
                }
                if (label.Length > 0)
                    return (label, Resources.Strings.aox());
            }
            Z parent;
            try
            {
                parent = owner.TypeElement;
            }
            catch
            {
                parent = null;
            }
            if (parent == null)
                return (Resources.Strings.q(), Resources.Strings.q());
            try
            {
                label = ReadText(parent.GetBuiltInParameter(Resources.Strings.aoY()));
            }
            catch
            {
                label = Resources.Strings.q();
            }
            if (label.Length > 0)
                return (label, Resources.Strings.aoy());
            foreach (string name in NameSetI)
            {
                try
                {
                    label = ReadText(parent.LookupParameter(name));
                }
                catch
                {
                    label = Resources.Strings.q();
                }
                if (label.Length > 0)
                    return (label, Resources.Strings.aoy());
            }
            return (Resources.Strings.q(), Resources.Strings.q());
        }

        /// <summary>
        /// Returns null when there is no data or no edge. Otherwise it counts edges by label
        /// source, and any edge whose marker matches none of the three is counted as missing.
        /// </summary>
        private string BuildSummary()
        {
            if (data == null || data.positions.GetCount() == 0)
                return null;

            int direct = 0, fromType = 0, fromParent = 0, missing = 0;
            foreach (Edge2 edge in data.positions.Values())
            {
                string source = ResolveLabel(edge.connector, edge.Element).Item2;
                if (source == Resources.Strings.aoX()) direct++;
                else if (source == Resources.Strings.aox()) fromType++;
                else if (source == Resources.Strings.aoy()) fromParent++;
                else missing++;
            }
            return Resources.Strings.aoZ() + BB.IntToText(direct) + Resources.Strings.aoz() + BB.IntToText(fromType) + Resources.Strings.aPA() + BB.IntToText(fromParent) + Resources.Strings.aPa() + BB.IntToText(missing) + Resources.Strings.aPB();
        }

        private string DescribeResult(Edge2 result)
        {
            // When a label is found it goes in front of the node description.
            string label = ExtractLabel(result.connector, result.Element);
            if (label.Length > 0)
                return label + Resources.Strings.QP() + this.DescribeNode(result.Element);
            return this.DescribeNode(result.Element);
        }

        /// <summary>
        /// Left-pads to width three, so 7 becomes "  7" and 1234 stays as it is.
        /// </summary>
        private static string PadCount(int count)
        {
            string text = BB.IntToText(count);
            if (text.Length < 3)
                return new string(' ', 3 - text.Length) + text;
            return text;
        }

        /// <summary>
        /// Starts from three exact decimals, trims trailing zeros, pads back to at least two
        /// decimals, then swaps the point for a comma. If 1.5 yields "1.500", it goes "1.5",
        /// "1.50", "1,50"; "2.000" trims to "2." and ends "2,00".
        /// </summary>
        private static string FormatFixed(double value)
        {
            var trimmed = BB.ToExactDecimalString(value, 3).TrimEnd('0');
            var decimals = trimmed.Split('.')[1];
            return (trimmed + new string('0', Math.Max(0, 2 - decimals.Length))).Replace('.', ',');
        }
    }
}
