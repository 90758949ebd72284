/*
 * Works out sizing, flow and pipe data for one element at a time by reading numeric parameters
 * from the element and its parent, trying an ordered chain of sources until one gives a positive
 * value. Each result comes with a text trail naming the source used, plus notes on what was
 * rejected. GetPipeSegment builds and caches a segment record from diameter, length, accumulated
 * flow and pipe type. ResolveSizeAndSource and ResolveFlowValues choose flow values from fittings
 * parameters, connector flow, rate and rule tables, or a square-root estimate. Some methods also
 * write to shared tables (rateCache, entries, aliasTable, labelCache). Many reads sit in catch
 * blocks, so a failing parameter is skipped and the report carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Catalog;
using Strings = Resources.Strings;

namespace Calculator
{
    // Lógica principal de dimensionamento e inspeção
    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// Returns (size value, detail text, error text); exactly one of detail and error is set.
        /// Candidate sizes come from the element's filtered children, and those with no scaled
        /// value are dropped. The caller's notes list is appended to, and its contents end up in
        /// the detail.
        /// </summary>
        private (double?, string, string) ResolveSegmentSize(Z element, string system, List<string> notes)
        {
            List<double> sizes = GetFilteredChildren(element)
                .Select(TryGetScaledValue)
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .ToList();
            // With no usable child size, only the error text is returned.
            if (sizes.Count == 0)
            {
                return (null, null, Strings.alt());
            }

            // Takes the smallest child size only for the Strings.SC() system when isEnabled is
            // false; otherwise it takes the largest. For child sizes 1, 3 and 2 this gives 1 in
            // the first case and 3 in the second.
            double size = system == Strings.SC() && !isEnabled ? sizes.Min() : sizes.Max();
            string material = ResolveLossTable(element).Item1;
            // Adds a note when this element already has an entry in descriptionById.
            if (descriptionById.ContainsKey(GetKey(element)))
            {
                notes.Add(Strings.alU());
            }

            // With no material from the loss table, the fallback depends on the pipe type set for
            // currentVariant. A variant missing from pipeTypes is compared as Strings.akf().
            if (material == null)
            {
                string fallback = (pipeTypes.TryGetValue(currentVariant, out string variantType) ? variantType : Strings.akf()) == Strings.akG()
                    ? Strings.SN()
                    : Strings.Kn();
                notes.Add(string.Concat(Strings.alu(), fallback, Strings.alV(), currentVariant));
                material = fallback;
            }

            // The row search uses the material as its key unless the profile has its own cache
            // key, meaning one other than Strings.sO().
            string tableKey = profile.cacheKey == Strings.sO() ? material : profile.cacheKey;
            // The row index is found before the values array, and the same index selects both the
            // value and the label in NumberedLabelSet.
            int index = FindSizeRow(size, tableKey, notes);
            double?[] values = profile.Lookup(system, material);
            string usedMaterial = material;
            // When the resolved material has no values for this system, the lookup is retried with
            // the Strings.SN() material and a note records the substitution.
            if (values == null)
            {
                values = profile.Lookup(system, Strings.SN());
                usedMaterial = Strings.SN();
                notes.Add(Strings.alv());
            }

            // A missing values array or an empty cell at the row index both produce an error
            // naming the system and the row label.
            if (values == null || !values[index].HasValue)
            {
                return (null, null, string.Concat(Strings.alW(), TermLabelMap[system], Strings.es(), NumberedLabelSet[index]));
            }

            // The material part of the detail has only two forms: Strings.Kn() when that material
            // was used, and Strings.ml() for any other.
            string detail = string.Concat(new string[]
            {
                TermLabelMap[system], Strings.es(), NumberedLabelSet[index], Strings.sS(),
                usedMaterial == Strings.Kn() ? Strings.Kn() : Strings.ml(),
                Strings.alw(), FormatValue(values[index].Value, 2), Strings.EI()
            });
            // Notes are appended only when there are any, so a clean lookup yields just the base
            // detail.
            if (notes.Count > 0)
            {
                detail = string.Concat(detail, Strings.eF(), string.Join(Strings.KG(), notes), Strings.dt());
            }

            return (values[index].Value, detail, null);
        }

        /// <summary>
        /// When computeAllocations is set, the stored usage for the id is returned as is, or 0 if
        /// there is none. Otherwise the result is 0.3 times the square root of the accumulated
        /// value. For example, 4 gives 0.6 and 100 gives 3.0.
        /// </summary>
        private double ComputeVelocityFactor(long id, double accumulated)
        {
            if (computeAllocations)
            {
                return accumulatedUsage.GetValueOrDefault(id, 0d);
            }

            // Written as a negated comparison so that zero, negative values and NaN all return 0
            // instead of reaching Math.Sqrt.
            if (!(accumulated > 0d))
            {
                return 0d;
            }

            return 0.3 * Math.Sqrt(accumulated);
        }

        /// <summary>
        /// Builds a text summary of fitting counts for one id. Count entries appear in the order of
        /// ShortCodeSet, and only for codes that HasCount reports.
        /// </summary>
        private string BuildTableSummary(long id)
        {
            CountLookup lookup = new CountLookup();
            if (!computeAllocations)
            {
                // Without allocations there are no counts to report, so a fixed text is returned.
                return Strings.alX();
            }

            // A missing or null count map is replaced by an empty one, so the sum below is 0
            // rather than a failure.
            lookup.Counts = fittingCountById.GetValueOrDefault(id, null) ?? new OrderedDictionary<string, int>();
            int total = lookup.Counts.Values().Sum();
            // A zero total gets its own text instead of a summary with no entries.
            if (total == 0)
            {
                return Strings.alx();
            }

            return Strings.alY() + NumberFormatter.IntToText(total) + Strings.aly()
                + string.Join(Strings.dr(), ShortCodeSet.Where(lookup.HasCount).Select(lookup.CountText));
        }

        /// <summary>
        /// Scans the element first and then its parent. It returns the first parameter whose name
        /// passes the filters and whose numeric value lies in (0, 100], together with a label built
        /// from the parameter name. It returns null when none qualifies.
        /// </summary>
        private (double, string)? FindElevationFromSource(Z element)
        {
            foreach (Z candidate in new Z[] { element, SafeGetParent(element) })
            {
                if (candidate == null)
                {
                    continue;
                }

                foreach (Catalog.a parameter in GetReadings(candidate))
                {
                    try
                    {
                        string name = NumberFormatter.ToSearchKey((object)parameter.DefinitionName);
                        // The name must equal Strings.akj() or start with Strings.alZ(), and must
                        // contain neither of the two excluded substrings.
                        if (!(name == Strings.akj() || name.StartsWith(Strings.alZ())) || name.Contains(Strings.alz()) || name.Contains(Strings.aMA()))
                        {
                            continue;
                        }

                        bool excluded = false;
                        // A failure reading the display string leaves excluded false, so the
                        // parameter is still tried.
                        try
                        {
                            string description = parameter.AsValueString();
                            excluded = description != null && description.ToLowerInvariant().Contains(Strings.aMa());
                        }
                        catch
                        {
                        }

                        if (excluded)
                        {
                            continue;
                        }

                        string storage = parameter.StorageTypeName;
                        double? value;
                        // Three storage kinds are read: double, integer, and text parsed as a
                        // number. Any other kind gives null and is skipped.
                        if (storage == Strings.alf())
                        {
                            value = parameter.AsDouble();
                        }
                        else if (storage == Strings.aMB())
                        {
                            value = parameter.AsInteger();
                        }
                        else if (storage == Strings.alF())
                        {
                            value = ParseNullableDouble((object)parameter.AsString());
                        }
                        else
                        {
                            value = null;
                        }

                        // The range check rejects 0 and accepts exactly 100. For example, 0.5 and
                        // 100 pass, while 0 and 100.5 do not.
                        if (value.HasValue && 0d < value.Value && value.Value <= 100d)
                        {
                            return (value.Value, Strings.aMb() + parameter.DefinitionName + Strings.aMC());
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the second name from GetNames before the first. The first capture group of
        /// CultureRegexA is parsed, and the first positive value is returned with a formatted
        /// label.
        /// </summary>
        private (double, string)? ParseDiameterText(Z element)
        {
            (string, string) names = GetNames(element);
            foreach (string text in new string[] { names.Item2, names.Item1 })
            {
                Match match = CultureRegexA.Match(NumberFormatter.ToSearchKey((object)text));
                if (match.Success)
                {
                    double? value = ParseNullableDouble((object)match.Groups[1].Value);
                    if (value.HasValue && value.Value > 0d)
                    {
                        return (value.Value, Strings.aMc() + FormatValue(value.Value, 2) + Strings.aMD());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Joins the Strings.aMd() regex matches of the search key with Strings.es() and puts the
        /// same separator at both ends. For tokens a and b the result is separator, a, separator,
        /// b, separator, so each token is bounded on both sides.
        /// </summary>
        private static string ExtractTokens(string text)
        {
            return Strings.es()
                + string.Join(Strings.es(), Regex.Matches(NumberFormatter.ToSearchKey((object)text), Strings.aMd()).Cast<Match>().Select(m => m.Value))
                + Strings.es();
        }

        /// <summary>
        /// The token is placed between the two pattern parts as is, so any regex syntax inside it
        /// takes part in the match.
        /// </summary>
        private static bool IsPatternMatch(string token, string text)
        {
            return Regex.IsMatch(text, Strings.aME() + token + Strings.aMe(), RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Rules are tested in ExtendedRuleTable order, and the first one wins. A rule matches when
        /// all of its required tokens match and none of its excluded tokens do. The result reorders
        /// the rule's fields to (value, label, extra).
        /// </summary>
        internal static (double, string, string)? FindStaticRule(string text)
        {
            TextMatcher2 matcher = new TextMatcher2();
            matcher.Needle = ExtractTokens(text);
            foreach ((string, double, string[], string[], string) rule in ExtendedRuleTable)
            {
                if (rule.Item3.All(matcher.MatchesNeedle) && !rule.Item4.Any(matcher.MatchesNeedleAlt))
                {
                    return (rule.Item2, rule.Item1, rule.Item5);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns (primary value, primary label, secondary value, secondary label).
        /// FindFlowFromSource gives the fallback, and only a positive value counts. The alternative
        /// is the elevation-style reading, and ParseDiameterText is called only when that reading
        /// is null. The current mode decides which of these becomes primary and which becomes
        /// secondary.
        /// </summary>
        private (double, string, double, string) ResolveFlowValues(Z element, Catalog.A connector, string side)
        {
            (double, string) found = FindFlowFromSource(element, connector, side);
            (double, string) fallback = found.Item1 > 0d ? (found.Item1, found.Item2) : (0d, null);
            (double, string)? fromSource = FindElevationFromSource(element);
            (double, string)? alternative = fromSource ?? ParseDiameterText(element);
            (double, string) primary;
            (double, string)? secondary;

            // In this mode the source flow is primary and the alternative is kept as secondary.
            if (mode == Strings.akH())
            {
                primary = fallback;
                secondary = alternative;
            }
            else if (mode == Strings.akh())
            {
                (string, string) names = GetNames(element);
                (double, string, string)? rule = FindStaticRule(string.Concat(names.Item1, Strings.es(), names.Item2));
                (double, string)? fromRule = rule.HasValue
                    ? (rule.Value.Item1, string.Concat(Strings.aMF(), rule.Value.Item2))
                    : null;
                // In this mode the alternative comes first, then the static name rule, then the
                // fallback. The fallback becomes secondary only when the alternative or the rule
                // supplied the primary; otherwise there is no secondary.
                primary = alternative.HasValue ? alternative.Value : fromRule.GetValueOrDefault(fallback);
                secondary = !alternative.HasValue && !fromRule.HasValue ? null : fallback;
                // This mode records every element in entries, keyed by element, overwriting any
                // earlier record. The record holds the rule fields (null or 0 when no rule
                // matched) and the chosen primary.
                entries[GetKey(element)] = (
                    BuildDescription(element),
                    rule.HasValue ? rule.Value.Item2 : null,
                    rule.HasValue ? rule.Value.Item1 : 0d,
                    rule.HasValue ? rule.Value.Item3 : null,
                    primary.Item2,
                    primary.Item1);
            }
            else
            {
                // In any other mode the elevation-style reading is primary if present, with the
                // fallback as secondary. Otherwise the fallback is primary and the diameter-text
                // value is secondary.
                primary = fromSource.GetValueOrDefault(fallback);
                secondary = fromSource.HasValue ? fallback : alternative;
            }

            (double, string) other = secondary.HasValue && secondary.Value.Item1 > 0d ? secondary.Value : (0d, null);
            // A secondary that is absent or not positive is returned as 0 with a null label.
            return (primary.Item1, primary.Item2, other.Item1, other.Item2);
        }

        private static string NormalizeText2(string text)
        {
            // Removes CultureRegexB matches from the search key, then collapses and trims
            // whitespace.
            return NumberFormatter.TrimWhitespace(NumberFormatter.CollapseWhitespace(CultureRegexB.Replace(NumberFormatter.ToSearchKey((object)text), Strings.q())));
        }

        private static double GetUnitFactor(string text)
        {
            // Null text is treated as Strings.q(). A string with no unit match keeps a factor of
            // 1.
            Match match = CultureRegexC.Match(text ?? Strings.q());
            if (!match.Success)
            {
                return 1d;
            }

            // Captured unit text has Strings.aMf() pattern matches removed before it is compared.
            string unit = Regex.Replace(match.Groups[1].Value, Strings.aMf(), Strings.q());
            if (unit == Strings.aMG() || unit == Strings.aMg())
            {
                // Each recognised unit maps to a fixed multiplier, and any other unit keeps 1. For
                // example, a reading of 120 with either of the first two units becomes 2.
                return 0.016666666666666666;
            }

            if (unit == Strings.aMH())
            {
                return 0.2777777777777778;
            }

            if (unit == Strings.aMh())
            {
                return 0.0630902;
            }

            return 1d;
        }

        /// <summary>
        /// Classifies a parameter name and returns (accepted, side, rank, rejection reason). Rank 9
        /// goes with rejection. Unit text matched by CultureRegexC is removed before tokenizing, so
        /// units do not become tokens.
        /// </summary>
        private (bool, string, int, string) ParseSizeTokens(string name)
        {
            SameCodeMatcher matcher = new SameCodeMatcher();
            matcher.Reference = name;
            string key = NumberFormatter.ToSearchKey((object)matcher.Reference);
            List<string> tokens = Regex.Matches(NumberFormatter.TrimWhitespace(CultureRegexC.Replace(key, Strings.q())), Strings.aMd())
                .Cast<Match>()
                .Select(m => m.Value)
                .ToList();
            // Names that count as the same code as an entry in ignoredNames or TertiaryCodeList
            // skip the leading-token and group checks below.
            bool known = ignoredNames.Concat(TertiaryCodeList).Any(matcher.SameCodeAsReference);
            if (!known)
            {
                // Any other name must begin with one of two specific tokens. If it does not, it is
                // rejected without a reason, and GatherFittings then logs nothing for it.
                if (tokens.Count == 0 || tokens[0] != Strings.aaC() && tokens[0] != Strings.aMI())
                {
                    return (false, null, 9, null);
                }
            }

            string unknown = tokens.FirstOrDefault(Helpers.Instance.ContainsGroup);
            // A name outside the known list that contains a group token is rejected with a reason
            // quoting that token.
            if (!known && unknown != null)
            {
                return (false, null, 9, Strings.aMi() + unknown + Strings.aMJ());
            }

            bool primary = tokens.Any(Helpers.Instance.IsPrimaryCode);
            bool secondary = tokens.Any(Helpers.Instance.IsSecondaryCode);
            // Side is set only when the tokens are all one kind: primary-only gives Strings.Ij(),
            // secondary-only gives Strings.akw(), and a mix or neither gives null.
            string side = primary && !secondary ? Strings.Ij() : secondary && !primary ? Strings.akw() : null;
            // Rank 0 if Strings.WV() is a token. Otherwise rank 1 if at most one token is not
            // special, then rank 2 if Strings.aMj() is present, else rank 3. GatherFittings
            // prefers lower ranks.
            int rank = tokens.Contains(Strings.WV())
                ? 0
                : tokens.Count(Helpers.Instance.IsNotSpecialCode) <= 1
                    ? 1
                    : tokens.Contains(Strings.aMj()) ? 2 : 3;
            return (true, side, rank, null);
        }

        /// <summary>
        /// Returns (value, parameter name, description, side-specific flag, rejected list).
        /// Parameters come from the element and its parent. Names that belong to Definitions, or
        /// that cannot be read, are skipped.
        /// </summary>
        private (double?, string, string, bool, List<string>) GatherFittings(Z element, string side)
        {
            List<string> rejected = new List<string>();
            HashSet<string> known = new HashSet<string>(Definitions.Select(Helpers.Instance.GetPartName), StringComparer.Ordinal);
            List<(int, int, int, int, Catalog.a, string, bool)> candidates = new List<(int, int, int, int, Catalog.a, string, bool)>();
            int order = 0;

            foreach ((string, Z) source in new (string, Z)[] { (Strings.Sn(), element), (Strings.SO(), SafeGetParent(element)) })
            {
                if (source.Item2 == null)
                {
                    continue;
                }

                foreach (Catalog.a parameter in GetReadings(source.Item2))
                {
                    string name;
                    try
                    {
                        name = parameter.DefinitionName;
                    }
                    catch
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(name) || known.Contains(name))
                    {
                        continue;
                    }

                    (bool, string, int, string) parsed = ParseSizeTokens(name);
                    if (!parsed.Item1)
                    {
                        // Only rejections that carry a reason are stored in aliasTable. The key
                        // combines element key, source and parameter name, so repeated calls
                        // overwrite instead of adding entries.
                        if (parsed.Item4 != null)
                        {
                            aliasTable.Set(
                                string.Concat(GetKey(element).ToString(), Strings.RU(), source.Item1, Strings.RU(), name),
                                BuildDescription(element) + Strings.QP() + source.Item1 + Strings.aMK() + name + Strings.aMk() + parsed.Item4 + Strings.dt());
                        }
                    }
                    else if (parsed.Item2 == null || parsed.Item2 == side)
                    {
                        // Sort key: side-specific before neutral, then rank, then element before
                        // parent, then discovery order. For example, a side-specific rank-3
                        // parameter on the parent beats a neutral rank-0 parameter on the element,
                        // because the first field is compared first.
                        candidates.Add((parsed.Item2 == null ? 1 : 0, parsed.Item3, source.Item1 == Strings.SO() ? 1 : 0, order++, parameter, source.Item1, parsed.Item2 != null));
                    }
                }
            }

            // Candidates are tried in sorted order and the first positive value is returned. Every
            // candidate tried before it is listed in the rejected list with a reason.
            foreach ((int, int, int, int, Catalog.a, string, bool) candidate in candidates
                .OrderBy(c => c.Item1)
                .ThenBy(c => c.Item2)
                .ThenBy(c => c.Item3)
                .ThenBy(c => c.Item4))
            {
                Catalog.a parameter = candidate.Item5;
                double? value = null;
                string reason = Strings.aML();
                try
                {
                    // The unit factor comes from the parameter name and applies to plain double
                    // and integer values.
                    double factor = GetUnitFactor(NumberFormatter.ToSearchKey((object)parameter.DefinitionName));
                    if (!parameter.HasValue)
                    {
                        reason = Strings.aMl();
                    }
                    else if (parameter.StorageTypeName == Strings.alf())
                    {
                        // Doubles whose type text contains Strings.aMI() go through the
                        // converter's flow conversion, and the name factor is not applied.
                        if (GetTypeLower(parameter).Contains(Strings.aMI()))
                        {
                            value = converter.ConvertFlowFromInternal(parameter.AsDouble());
                            reason = Strings.aMM();
                        }
                        else
                        {
                            value = parameter.AsDouble() * factor;
                            reason = factor == 1d ? Strings.aMN() : Strings.aMm();
                        }
                    }
                    else if (parameter.StorageTypeName == Strings.aMB())
                    {
                        value = parameter.AsInteger() * factor;
                        reason = factor == 1d ? Strings.aMO() : Strings.aMn();
                    }
                    else if (parameter.StorageTypeName == Strings.alF())
                    {
                        // For text values, commas in the PatternRegexE match become dots, so a
                        // match of 2,5 parses as 2.5. A unit written in the text itself takes
                        // precedence over the unit from the name.
                        string text = parameter.AsString() ?? Strings.q();
                        Match match = PatternRegexE.Match(text);
                        if (match.Success)
                        {
                            double textFactor = GetUnitFactor(NumberFormatter.ToSearchKey((object)text));
                            double? parsedValue = NumberFormatter.ParseNullableDouble(match.Value.Replace(',', '.'));
                            double applied = CultureRegexC.IsMatch(NumberFormatter.ToSearchKey((object)text)) ? textFactor : factor;
                            value = parsedValue.HasValue ? parsedValue.Value * applied : (double?)null;
                            reason = Strings.RJ();
                        }
                        else
                        {
                            reason = Strings.aMo();
                        }
                    }
                }
                catch
                {
                    // Any exception drops the value, while the last reason set stays in place for
                    // the rejection message.
                    value = null;
                }

                // Zero or negative values are rejected with the formatted number; missing values
                // are rejected with the reason text.
                if (!value.HasValue || value.Value <= 0d)
                {
                    rejected.Add(candidate.Item6 + Strings.aMK() + parameter.DefinitionName + Strings.aMP()
                        + (!value.HasValue ? reason : Strings.mY() + FormatValue(value.Value, 3) + Strings.aMp())
                        + Strings.dt());
                }
                else
                {
                    return (value, parameter.DefinitionName, candidate.Item6 + Strings.aMK() + parameter.DefinitionName + Strings.aMP() + reason + Strings.dt(), candidate.Item7, rejected);
                }
            }

            return (null, null, null, false, rejected);
        }

        /// <summary>
        /// Matches both element names, lower-cased into one search key, against ComplexRuleTable in
        /// order. The first rule wins whose required patterns all match as regexes and whose
        /// excluded strings are all absent as plain text.
        /// </summary>
        private (double, string)? FindRoughnessRule(Z element)
        {
            ContainsMatcher2 matcher = new ContainsMatcher2();
            (string, string) names = GetNames(element);
            matcher.Haystack = NumberFormatter.ToSearchKey((object)(names.Item1 + Strings.es() + names.Item2));
            foreach ((string[], string[], double, string) rule in ComplexRuleTable)
            {
                if (rule.Item1.All(matcher.RegexContains) && !rule.Item2.Any(matcher.PlainContains))
                {
                    return (rule.Item3, rule.Item4);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns (value, source tag, detail, note, side-specific flag, source label). In strict
        /// mode, fittings parameters and then a positive connector flow are tried. After that come
        /// an exact WeightedRateTable match on size, a name rule, and finally an estimate.
        /// </summary>
        private (double, string, string, string, bool, string) ResolveSizeAndSource(Z element, double size, Catalog.A connector, string side)
        {
            string strictNote = null;
            if (isStrict)
            {
                (double?, string, string, bool, List<string>) fittings = GatherFittings(element, side);
                if (fittings.Item1.HasValue)
                {
                    // A fittings value keeps the side-specific flag from GatherFittings and
                    // carries no note.
                    return (fittings.Item1.Value, Strings.aMQ(), string.Concat(Strings.alQ(), fittings.Item3), null, fittings.Item4, string.Concat(Strings.alQ(), fittings.Item2));
                }

                double? flow = null;
                try
                {
                    flow = connector == null ? null : connector.FlowRate();
                }
                catch
                {
                    flow = null;
                }

                if (flow.HasValue && flow.Value > 0d)
                {
                    // Connector flow is marked side-specific and names the side in its detail.
                    return (flow.Value, Strings.aki(), string.Concat(new string[] { Strings.aMq(), side, Strings.aMR(), FormatValue(flow.Value, 3), Strings.LR() }), null, true, Strings.aki());
                }

                // When strict mode finds nothing, the note lists rejected parameters, and it is
                // passed on to every later return.
                strictNote = string.Concat(Strings.aMr(), fittings.Item5.Count > 0
                    ? string.Concat(Strings.aMS(), string.Join(Strings.KG(), fittings.Item5), Strings.dt())
                    : Strings.q());
            }

            foreach ((double, double, string) rate in WeightedRateTable)
            {
                // Sizes are compared within 1e-06 and must be positive, so a size of 0 never
                // matches a table row.
                if (size > 0d && Math.Abs(size - rate.Item1) < 1e-06)
                {
                    return (rate.Item2, Strings.aMs(), string.Concat(new string[] { Strings.aMT(), FormatValue(rate.Item1, 1), Strings.eF(), rate.Item3, Strings.dt() }), strictNote, false, Strings.aMs());
                }
            }

            (double, string)? rule = FindRoughnessRule(element);
            if (rule.HasValue)
            {
                return (rule.Value.Item1, Strings.aMt(), string.Concat(new string[] { Strings.aMF(), rule.Value.Item2, Strings.aMU(), FormatValue(size, 2), Strings.aMu() }), strictNote, false, Strings.aMt());
            }

            // Last resort, 0.3 times the square root of the size. For example, 25 gives 1.5, and a
            // size of 0 or below gives 0.
            double estimate = size > 0d ? 0.3 * Math.Sqrt(size) : 0d;
            return (
                estimate,
                Strings.aMV(),
                string.Concat(Strings.aMv(), FormatValue(size, 2)),
                string.Concat(new string[]
                {
                    strictNote != null ? string.Concat(strictNote, Strings.KG()) : Strings.q(),
                    Strings.alZ(), FormatValue(size, 2), Strings.aMW(), FormatValue(estimate, 3), Strings.LR()
                }),
                false,
                Strings.aMV());
        }

        /// <summary>
        /// Returns the first positive flow found and a source tag, or (0, null). The connector's
        /// own parameter comes first. Then come side-specific parameter names, each checked on the
        /// element and then the parent. Last is Strings.aMZ() on root owners among the connector's
        /// parents.
        /// </summary>
        private (double, string) FindFlowFromSource(Z element, Catalog.A connector, string side)
        {
            try
            {
                double? direct = connector.ConnectorParameterValue();
                if (direct.HasValue && direct.Value > 0d)
                {
                    return (direct.Value, Strings.aMw());
                }
            }
            catch
            {
            }

            // The Strings.akw() side reads Strings.aMY() first, and every other side reads
            // Strings.aMX() first; both then try Strings.aMx().
            foreach (string parameterName in side == Strings.akw()
                ? new string[] { Strings.aMY(), Strings.aMx() }
                : new string[] { Strings.aMX(), Strings.aMx() })
            {
                foreach (Z candidate in new Z[] { element, SafeGetParent(element) })
                {
                    double? value = candidate == null ? null : TryGetNumeric(candidate, parameterName);
                    if (value.HasValue && value.Value > 0d)
                    {
                        return (value.Value, Strings.aMy());
                    }
                }
            }

            foreach (Catalog.A parent in GetFilteredParents(connector))
            {
                if (IsRoot(parent.Owner))
                {
                    double? value = TryGetNumeric(parent.Owner, Strings.aMZ());
                    if (value.HasValue && value.Value > 0d)
                    {
                        return (value.Value, Strings.aMz());
                    }
                }
            }

            return (0d, null);
        }

        /// <summary>
        /// Builds one segment record per element and system and caches it in rateCache. A cached
        /// record is returned unchanged, so later changes to accumulatedCosts or the alias maps do
        /// not affect it.
        /// </summary>
        private ApproachParameters GetPipeSegment(Z element, string system)
        {
            string cacheKey = string.Concat(GetKey(element).ToString(), Strings.RT(), system);
            if (rateCache.TryGetValue(cacheKey, out ApproachParameters cached))
            {
                return cached;
            }

            double? reading = TryGetNumeric(element, Strings.aMZ());
            double declared = reading.GetValueOrDefault();
            double? diameter = TryGetNumeric(element, Strings.amA());
            List<string> notes = new List<string>();
            // A missing or non-positive diameter is read again from a second parameter, and a note
            // records this.
            if (!diameter.HasValue || diameter.Value <= 0d)
            {
                diameter = TryGetNumeric(element, Strings.ama());
                notes.Add(Strings.amB());
            }

            // Values are multiplied by 0.3048 to get meters. A missing diameter becomes 0, and a
            // length of 10 becomes 3.048.
            double diameterMeters = diameter.GetValueOrDefault() * 0.3048;
            double? length = TryGetNumeric(element, Strings.amb());
            if (!length.HasValue)
            {
                try
                {
                    // Without a length parameter the element's curve length is used. A null or a
                    // failure gives 0.
                    length = element.CurveLength ?? 0d;
                }
                catch
                {
                    length = 0d;
                }
            }

            double lengthMeters = length.Value * 0.3048;
            double accumulated = accumulatedCosts.GetValueOrDefault(GetKey(element), 0d);
            // Notes a difference above 0.005 between the accumulated and declared values.
            if (Math.Abs(accumulated - declared) > 0.005)
            {
                notes.Add(string.Concat(new string[] { Strings.amC(), FormatValue(accumulated, 2), Strings.amc(), FormatValue(declared, 2), Strings.dt() }));
            }

            // Design flow is computed before negative accumulated values are clamped to 0.
            double flow = ComputeVelocityFactor(GetKey(element), accumulated);
            if (accumulated <= 0d && flow <= 0d)
            {
                notes.Add(Strings.amD());
            }

            if (accumulated <= 0d)
            {
                accumulated = 0d;
            }

            Label3 record = FindPipeFormula(element);
            string pipeType;
            string pipeSource;
            // Pipe type precedence is an alias for the system (anything other than Strings.sO()),
            // then a formula record, then the system default. Only the default case writes a
            // labelCache entry for the element.
            if (aliasMap[system] != Strings.sO())
            {
                pipeType = aliasMap[system];
                pipeSource = string.Concat(new string[]
                {
                    Strings.amd(), system, Strings.jo(), pipeType,
                    record != null ? string.Concat(new string[] { Strings.amE(), record.Group, Strings.ame(), record.Note, Strings.amF() }) : Strings.q()
                });
            }
            else if (record != null)
            {
                pipeType = record.Name;
                pipeSource = string.Concat(new string[] { record.Group, Strings.QP(), record.Code, Strings.ame(), record.Note, Strings.aMC() });
            }
            else
            {
                pipeType = pipeTypes[system];
                pipeSource = string.Concat(new string[] { Strings.amf(), pipeType, Strings.amG(), system, Strings.dt() });
                labelCache.Set(GetKey(element), string.Concat(BuildDescription(element), Strings.sM(), pipeType));
            }

            double headLoss = ComputeHeadLoss(flow, diameterMeters, pipeType);
            // Velocity is flow divided by 1000, over the circular area. For flow 2 and diameter
            // 0.05, the area is about 0.0019635 and the velocity about 1.02. With no diameter the
            // velocity is 0.
            double velocity = diameterMeters > 0d ? flow / 1000d / (Math.PI * diameterMeters * diameterMeters / 4d) : 0d;

            ApproachParameters segment = new ApproachParameters();
            segment.accumulatedFlow = accumulated;
            segment.declaredFlow = declared;
            segment.designFlow = flow;
            segment.tableSummary = BuildTableSummary(GetKey(element));
            segment.diameter = diameterMeters;
            segment.length = lengthMeters;
            segment.unitHeadLoss = headLoss;
            segment.velocity = velocity;
            segment.segmentNotes = notes;
            segment.pipeType = pipeType;
            segment.pipeTypeSource = pipeSource;
            rateCache[cacheKey] = segment;
            return segment;
        }

        /// <summary>
        /// Breadth-first search over parent links starting at start, returning the first root owner
        /// found, or null. Each owner is visited once, even when it is not expanded. Only owners of
        /// kind Strings.yF() or Strings.yd() are expanded, and only below maxDepth. Their child
        /// joints are queued, except the one the search came in through.
        /// </summary>
        private Z FindMainSource(Catalog.A start, string system, int maxDepth = 8)
        {
            Queue<(Catalog.A, int)> queue = new Queue<(Catalog.A, int)>();
            queue.Enqueue((start, 0));
            HashSet<long> visited = new HashSet<long>();
            while (queue.Count > 0)
            {
                (Catalog.A, int) current = queue.Dequeue();
                foreach (Catalog.A link in GetFilteredParents(current.Item1))
                {
                    Z owner = link.Owner;
                    long key = GetKey(owner);
                    if (visited.Contains(key))
                    {
                        continue;
                    }

                    visited.Add(key);
                    if (IsRoot(owner))
                    {
                        return owner;
                    }

                    string kind = GetKind(owner);
                    if (current.Item2 < maxDepth && (kind == Strings.yF() || kind == Strings.yd()))
                    {
                        foreach (Catalog.A next in GetFilteredChildren(owner))
                        {
                            if (!AreSameJoint(next, link))
                            {
                                queue.Enqueue((next, current.Item2 + 1));
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A null result or an exception both give an empty list.
        /// </summary>
        private IList<Z> FindSources(string name)
        {
            try
            {
                return converter.GetElementsByCategory(name) ?? new List<Z>();
            }
            catch
            {
                return new List<Z>();
            }
        }

        /// <summary>
        /// Gives the converter's project base point elevation, or 0 if the call throws.
        /// </summary>
        private double GetDefaultCapacity()
        {
            try
            {
                return converter.GetProjectBasePointElevation();
            }
            catch
            {
                return 0d;
            }
        }
    }
}
