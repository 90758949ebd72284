/*
 * Turns chart settings and project documents into lists of ParsedLine targets, checks the unit
 * definitions and field mappings that point at them, and produces ImportState results made of
 * column items, warnings and per-key errors. BuildItems and BuildFlagMap describe what a
 * ChartSettings exposes. BuildValidation walks every unit against those lines, checks its
 * expression with ValidateExpression and ContainsTerm, records dependency edges, and drops any
 * unit that FindCycle shows to sit on a cycle. BuildFields, ResolveField and BuildDependencyMap do
 * the same kind of lookup for one Record of a ProjectDocument. ToCanonicalName, ToDisplayName and
 * GetLabel map free-text categories onto the parallel CanonicalNames and DisplayNames arrays, and
 * each call builds its own maps rather than sharing static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Geometry;

namespace Charting {
    internal static class QueryHelpers {
        /// <summary>
        /// Looks up canonical in CanonicalNames and returns the DisplayNames entry at the same
        /// index, so the two arrays must stay parallel and equal in length. A null argument is
        /// searched as the q() resource string. Any value that is not found falls back to
        /// DisplayNames[0] instead of failing.
        /// </summary>
        public static string ToDisplayName(string canonical) {
            int index = Array.IndexOf(CanonicalNames, canonical ?? Resources.Strings.q());
            if (index >= 0)
            {
                return DisplayNames[index];
            }
            return DisplayNames[0];
        }

        /// <summary>
        /// Maps free text to an entry of CanonicalNames; every path returns a member of that array,
        /// with CanonicalNames[0] returned when nothing matches. The input is stripped of
        /// diacritics, trimmed and lower-cased first. Exact canonical or display names are tried
        /// before the alias rules below. The alias rules run top to bottom and the first hit wins,
        /// so reordering them can change the result for text that fits more than one rule.
        /// </summary>
        public static string ToCanonicalName(string value) {
            string normalized = RemoveDiacritics(value ?? Resources.Strings.q()).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                return Resources.Strings.q();
            }
            for (int index = 0; index < CanonicalNames.Length; index++)
            {
                // Display names go through the same diacritic removal and lower-casing as the
                // input, so an accented display name also matches its unaccented spelling in any
                // letter case.
                if (normalized == CanonicalNames[index] || normalized == RemoveDiacritics(DisplayNames[index]).ToLowerInvariant())
                {
                    return CanonicalNames[index];
                }
            }
            // Each alias rule returns a canonical name from the array. StartsWith rules also
            // accept longer words that begin with the alias, while equality rules accept only the
            // exact normalized text.
            if (normalized.StartsWith(Resources.Strings.BlS()) || normalized == Resources.Strings.BYx() || normalized == Resources.Strings.BYY())
            {
                return Resources.Strings.BTZ();
            }
            if (normalized.StartsWith(Resources.Strings.BYy()) || normalized == Resources.Strings.BYZ())
            {
                return Resources.Strings.BYz();
            }
            if (normalized.StartsWith(Resources.Strings.ByA()) || normalized == Resources.Strings.BUz())
            {
                return Resources.Strings.Bya();
            }
            if (normalized.StartsWith(Resources.Strings.ByB()) || normalized == Resources.Strings.BUV() || normalized.StartsWith(Resources.Strings.Byb()))
            {
                return Resources.Strings.yu();
            }
            if (normalized.StartsWith(Resources.Strings.ByC()) || normalized == Resources.Strings.Buc())
            {
                return Resources.Strings.Byc();
            }
            if (normalized.StartsWith(Resources.Strings.ByD()))
            {
                return Resources.Strings.Byd();
            }
            // This is the only rule that uses Contains, so the alias anywhere inside the text,
            // even in the middle of a word, selects this category.
            if (normalized.Contains(Resources.Strings.ByE()) || normalized == Resources.Strings.Bye())
            {
                return Resources.Strings.ByF();
            }
            // From here on the rules are exact matches only. Text that reaches the final return is
            // unrecognized and yields CanonicalNames[0].
            if (normalized == Resources.Strings.Byf())
            {
                return Resources.Strings.BYI();
            }
            if (normalized.StartsWith(Resources.Strings.ByG()))
            {
                return Resources.Strings.BtB();
            }
            if (normalized == Resources.Strings.Byg())
            {
                return Resources.Strings.RJ();
            }
            if (normalized == Resources.Strings.ByH())
            {
                return Resources.Strings.Byh();
            }
            if (normalized == Resources.Strings.ByI())
            {
                return Resources.Strings.Byi();
            }
            return Resources.Strings.q();
        }

        /// <summary>
        /// An explicit Category wins even when it is not a canonical name. A category is inferred
        /// from the unit's Symbol only when Category is null or empty, and BYI is the fallback for
        /// symbols that fit none of the listed groups.
        /// </summary>
        public static string GetLabel(UnitCatalog unit) {
            if (!string.IsNullOrEmpty(unit.Category))
            {
                return unit.Category;
            }
            string symbol = unit.Symbol;
            if (symbol == Resources.Strings.asr())
            {
                return Resources.Strings.BTZ();
            }
            if (symbol == Resources.Strings.BTd() || symbol == Resources.Strings.BTe() || symbol == Resources.Strings.BTE() || symbol == Resources.Strings.BTf())
            {
                return Resources.Strings.Byc();
            }
            if (symbol == Resources.Strings.aaC() || symbol == Resources.Strings.asV() || symbol == Resources.Strings.BTD() || symbol == Resources.Strings.BTF())
            {
                return Resources.Strings.yu();
            }
            return Resources.Strings.BYI();
        }

        /// <summary>
        /// Decomposes to Unicode form D, so that accented letters split into a base letter plus
        /// combining marks, drops every non-spacing mark, then recomposes to form C. For example,
        /// "é" becomes "e" followed by a combining acute accent; the accent is skipped and "e"
        /// remains. Characters without combining marks pass through unchanged. The value must not
        /// be null, so callers substitute a string first.
        /// </summary>
        private static string RemoveDiacritics(string value) {
            string decomposed = value.Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < decomposed.Length; index++)
            {
                char character = decomposed[index];
                if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(character);
                }
            }
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Decides whether a series' lower limit lines up with the total that the settings expose,
        /// which lets BuildItems and BuildValidation tie that series to a total field. It needs at
        /// least one entry, a non-empty Footer, a positive Offset and a shown series whose Pattern
        /// is zZ; a null Offset fails the lifted comparison. A series without MinLimit always
        /// matches. Values within 1E-06 count as equal: a MinLimit of 2.0000005 against an Offset
        /// of 2 differs by 5E-07 and matches.
        /// </summary>
        public static bool IsValueMatch(ChartSettings settings, SeriesConfig series) {
            if (settings.Entries == null || settings.Entries.Count == 0)
            {
                return false;
            }
            if (string.IsNullOrEmpty(settings.Footer) || !(settings.Offset > 0d) || !series.IsShown || series.Pattern != Resources.Strings.zZ())
            {
                return false;
            }
            bool hasWeight = !string.IsNullOrEmpty(settings.Label) && settings.Weight > 0d;
            if (series.IsFilled && hasWeight)
            {
                return !series.MinLimit.HasValue || Math.Abs(series.MinLimit.Value - settings.Weight.Value) <= 1E-06d;
            }
            return !series.MinLimit.HasValue || Math.Abs(series.MinLimit.Value - settings.Offset.Value) <= 1E-06d;
        }

        /// <summary>
        /// Picks the field name using the same branch as IsValueMatch. A filled series gets Label
        /// when Label is set and Weight is positive, and every other series gets Footer. Both
        /// conditions must stay identical, or a series would be matched against one total and
        /// linked to the other.
        /// </summary>
        private static string SelectSeriesField(ChartSettings settings, SeriesConfig series) {
            if (series.IsFilled && !string.IsNullOrEmpty(settings.Label) && settings.Weight > 0d)
            {
                return settings.Label;
            }
            return settings.Footer;
        }

        /// <summary>
        /// Lists every line a unit can target, in a fixed order: plain entries, BpN-footer entries,
        /// the two totals, two lines per shown zZ series, and then one line per open, non-void
        /// sector. Lines are then grouped by Header and only the first of each group is kept. An
        /// earlier loop therefore wins a Header clash, and the result can be keyed by Header
        /// without duplicate keys. A null settings gives an empty list. Entries may be null, but
        /// Series and Sectors are enumerated directly.
        /// </summary>
        public static List<ParsedLine> BuildItems(ChartSettings settings) {
            List<ParsedLine> lines = new List<ParsedLine>();
            if (settings == null)
            {
                return lines;
            }
            // isEnabled records whether the currency code equals BUX. It decides whether the
            // totals count as enabled names, and it becomes the Enabled value of total and series
            // lines.
            bool isEnabled = settings.CurrencyCode == Resources.Strings.BUX();
            List<DisplayOptions> entries = settings.Entries ?? new List<DisplayOptions>();
            // enabledNames collects the titles of enabled entries with ordinal comparison. A
            // sector line is later marked enabled when its formula names any of them.
            HashSet<string> enabledNames = new HashSet<string>(entries.Where(new Func<DisplayOptions, bool>(DelegateCache.Instance.IsEnabled)).Select(new Func<DisplayOptions, string>(DelegateCache.Instance.GetName)), StringComparer.Ordinal);
            if (isEnabled && !string.IsNullOrEmpty(settings.Footer))
            {
                enabledNames.Add(settings.Footer);
            }
            if (isEnabled && !string.IsNullOrEmpty(settings.Label))
            {
                enabledNames.Add(settings.Label);
            }
            foreach (DisplayOptions entry in entries.Where(new Func<DisplayOptions, bool>(DelegateCache.Instance.IsNotSpecialType)))
            {
                // IsHidden marks entries that carry a Unit formula. For those, Tag holds ByK plus
                // the formula after Formula.Substitute; every other entry gets the q() string as
                // Tag.
                lines.Add(new ParsedLine
                {
                    Header = Resources.Strings.ByJ() + entry.Title,
                    Body = Resources.Strings.Byj() + entry.Title,
                    Footer = Resources.Strings.asr(),
                    Suffix = entry.Title,
                    Prefix = entry.Title,
                    Enabled = entry.IsEnabled,
                    IsHidden = entry.Unit != null,
                    Tag = entry.Unit != null ? Resources.Strings.ByK() + Formula.Substitute(entry.Unit, null) : Resources.Strings.q()
                });
            }
            foreach (DisplayOptions entry in entries.Where(new Func<DisplayOptions, bool>(DelegateCache.Instance.IsSpecialType)))
            {
                lines.Add(new ParsedLine
                {
                    Header = Resources.Strings.Byk() + entry.Title,
                    Body = Resources.Strings.ByL() + entry.Title,
                    Footer = Resources.Strings.BpN(),
                    Suffix = entry.Title,
                    Prefix = entry.Title,
                    Enabled = entry.IsEnabled,
                    IsHidden = entry.Unit != null,
                    Tag = entry.Unit != null ? Resources.Strings.ByK() + Formula.Substitute(entry.Unit, null) : Resources.Strings.q()
                });
            }
            // A total is listed only when its amount is positive: Footer needs Offset > 0 and
            // Label needs Weight > 0. The HasText filter then drops null or empty slots. With
            // Offset 5, Weight null and both names set, only Footer yields a line.
            string[] totals = new string[2];
            totals[0] = settings.Offset > 0d ? settings.Footer : null;
            totals[1] = settings.Weight > 0d ? settings.Label : null;
            foreach (string total in totals.Where(new Func<string, bool>(DelegateCache.Instance.HasText)))
            {
                // A total line is hidden and tagged with Bym whenever the settings have any
                // entries. Its Enabled value comes from isEnabled rather than from an entry.
                lines.Add(new ParsedLine
                {
                    Header = Resources.Strings.Byl() + total,
                    Body = Resources.Strings.ByM() + total,
                    Footer = Resources.Strings.asr(),
                    Suffix = total,
                    Prefix = total,
                    Enabled = isEnabled,
                    IsHidden = entries.Count > 0,
                    Tag = entries.Count > 0 ? Resources.Strings.Bym() : Resources.Strings.q()
                });
            }
            // Each shown zZ series yields two lines whose headers differ by the Byn and Byo
            // suffixes. Both lines share the BHe-prefixed key, and the second line's Prefix adds
            // Byp. When IsValueMatch holds, both lines are hidden and tagged with the key, jo and
            // the field that SelectSeriesField picks.
            foreach (SeriesConfig series in settings.Series.Where(new Func<SeriesConfig, bool>(DelegateCache.Instance.IsEnumerated)))
            {
                bool matches = IsValueMatch(settings, series);
                string key = Resources.Strings.BHe() + series.Title;
                string source = SelectSeriesField(settings, series);
                lines.Add(new ParsedLine
                {
                    Header = Resources.Strings.ByN() + series.Title + Resources.Strings.Byn(),
                    Body = Resources.Strings.Bry() + series.Title + Resources.Strings.ByO() + key + Resources.Strings.dt(),
                    Footer = Resources.Strings.asr(),
                    Suffix = key,
                    Prefix = key,
                    Extra = series.Title,
                    Enabled = isEnabled,
                    IsHidden = matches,
                    Tag = matches ? key + Resources.Strings.jo() + source : Resources.Strings.q()
                });
                lines.Add(new ParsedLine
                {
                    Header = Resources.Strings.ByN() + series.Title + Resources.Strings.Byo(),
                    Body = Resources.Strings.Bry() + series.Title + Resources.Strings.ByP() + key + Resources.Strings.BXc(),
                    Footer = Resources.Strings.asr(),
                    Suffix = key,
                    Prefix = key + Resources.Strings.Byp(),
                    Extra = series.Title,
                    Enabled = isEnabled,
                    IsHidden = matches,
                    Tag = matches ? key + Resources.Strings.jo() + source : Resources.Strings.q()
                });
            }
            foreach (SectorConfig sector in settings.Sectors.Where(new Func<SectorConfig, bool>(DelegateCache.Instance.IsRequiredOption)))
            {
                string expression = null;
                // A sector has a formula only if its Extras dictionary holds the BVI key. Without
                // that key, expression falls back to the q() string and the sector line is neither
                // hidden nor tagged.
                bool hasFormula = sector.Extras != null && sector.Extras.TryGetValue(Resources.Strings.BVI(), out expression);
                if (!hasFormula)
                {
                    expression = Resources.Strings.q();
                }
                // Enabled has three states: null when there is no formula, true when any bracketed
                // name in the formula is in enabledNames, and false otherwise. BuildValidation
                // reads null as false through GetValueOrDefault, but its explicit Enabled == false
                // check does not fire for null.
                bool? enabled = hasFormula ? Formula.ExtractBracketNames(expression).Any(new Func<string, bool>(enabledNames.Contains)) : (bool?)null;
                lines.Add(new ParsedLine
                {
                    Header = Resources.Strings.ByQ() + sector.Key + Resources.Strings.Byq(),
                    Body = Resources.Strings.ByR() + (string.IsNullOrWhiteSpace(sector.Heading) ? sector.Key : sector.Heading + Resources.Strings.sS() + sector.Key + Resources.Strings.ss()) + Resources.Strings.Byr(),
                    Footer = Resources.Strings.BpN(),
                    Marker = sector.Key,
                    Prefix = hasFormula ? Formula.Substitute(expression, null) : Resources.Strings.q(),
                    Enabled = enabled,
                    IsHidden = hasFormula,
                    Tag = hasFormula ? Resources.Strings.ByS() + Formula.Substitute(expression, null) : Resources.Strings.q()
                });
            }
            // Deduplication is by Header, ordinal and first-wins. GroupBy keeps groups in order of
            // first appearance, so the order of the loops above is preserved.
            return lines.GroupBy(new Func<ParsedLine, string>(DelegateCache.Instance.GetKey), StringComparer.Ordinal).Select(new Func<IGrouping<string, ParsedLine>, ParsedLine>(DelegateCache.Instance.FirstOfGroup)).ToList();
        }

        /// <summary>
        /// Builds a case-insensitive map from every name a unit expression may reference to whether
        /// that name is enabled; BuildValidation stores it as AvailableFlags. Later writes
        /// overwrite earlier ones in this order: entry titles, totals, series keys, non-linear
        /// units, and finally linear units, which only fill in names still missing. If a prefix is
        /// used by both a non-linear and a linear unit, the non-linear unit's IsDerived is kept.
        /// Entries may be null, but Series and Units may not.
        /// </summary>
        public static Dictionary<string, bool> BuildFlagMap(ChartSettings settings) {
            Dictionary<string, bool> flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            bool isEnabled = settings.CurrencyCode == Resources.Strings.BUX();
            foreach (DisplayOptions entry in settings.Entries ?? new List<DisplayOptions>())
            {
                flags[entry.Title] = entry.IsEnabled;
            }
            // Totals become flag names only when at least one entry exists. A null Entries list
            // makes the lifted comparison false, which has the same effect as an empty list.
            if (settings.Entries?.Count > 0)
            {
                if (!string.IsNullOrEmpty(settings.Footer) && settings.Offset > 0d)
                {
                    flags[settings.Footer] = isEnabled;
                }
                if (!string.IsNullOrEmpty(settings.Label) && settings.Weight > 0d)
                {
                    flags[settings.Label] = isEnabled;
                }
            }
            // Series keys use the BHe prefix, matching the keys BuildItems gives series lines, and
            // take the settings-wide isEnabled value.
            foreach (SeriesConfig series in settings.Series.Where(new Func<SeriesConfig, bool>(DelegateCache.Instance.IsEnumeratedValue)))
            {
                flags[Resources.Strings.BHe() + series.Title] = isEnabled;
            }
            // Non-linear units override any earlier flag for the same trimmed prefix, including
            // flags from entries, totals and series.
            foreach (UnitCatalog unit in settings.Units)
            {
                if (!unit.IsLinear && !string.IsNullOrWhiteSpace(unit.Prefix))
                {
                    flags[unit.Prefix.Trim()] = unit.IsDerived;
                }
            }
            // In this second pass, a linear unit is added only if no earlier source claimed the
            // name, so linear units never override.
            foreach (UnitCatalog unit in settings.Units)
            {
                if (unit.IsLinear && !string.IsNullOrWhiteSpace(unit.Prefix) && !flags.ContainsKey(unit.Prefix.Trim()))
                {
                    flags[unit.Prefix.Trim()] = unit.IsDerived;
                }
            }
            return flags;
        }

        /// <summary>
        /// Deletes every occurrence of the qY and ss marker strings, then trims. ResolveField wraps
        /// the same pair of strings around a name before calling Formula.ExtractBracketNames. A
        /// null input is treated as the q() string.
        /// </summary>
        public static string RemoveMarkers(string value) {
            return (value ?? Resources.Strings.q()).Replace(Resources.Strings.qY(), Resources.Strings.q()).Replace(Resources.Strings.ss(), Resources.Strings.q()).Trim();
        }

        /// <summary>
        /// Checks an expression against a set of allowed names in two passes. The first pass
        /// reduces the text to operand, keyword, punctuation and operator tokens; the second checks
        /// their order and nesting. On success it returns null and references holds each matched
        /// name once, ignoring case. On failure it returns an error message built from resource
        /// strings, and references keeps the names collected before the failure, not deduplicated.
        /// Empty text fails, as does text over 400 characters after trimming.
        /// </summary>
        public static string ValidateExpression(string expression, ICollection<string> names, out List<string> references) {
            references = new List<string>();
            string text = (expression ?? Resources.Strings.q()).Trim();
            if (text.Length == 0)
            {
                return Resources.Strings.Bys();
            }
            if (text.Length > 400)
            {
                return Resources.Strings.ByT();
            }
            // Candidate names are deduplicated ignoring case and ordered longest first. A longer
            // name that starts with a shorter one is therefore tried first at any position and
            // wins.
            List<string> candidates = names.Where(new Func<string, bool>(DelegateCache.Instance.HasNonWhiteSpace)).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(new Func<string, int>(DelegateCache.Instance.LengthOf)).ToList();
            List<string> tokens = new List<string>();
            int position = 0;
            while (position < text.Length)
            {
                char current = text[position];
                if (char.IsWhiteSpace(current))
                {
                    position++;
                }
                else if (current == '[')
                {
                    // A bracketed name runs to the next ] and is trimmed. It must equal a
                    // candidate ignoring case, or an error quoting the name is returned. A [ with
                    // no closing ] fails at once.
                    NameMatcher matcher = new NameMatcher();
                    int end = text.IndexOf(']', position);
                    if (end < 0)
                    {
                        return Resources.Strings.Byt();
                    }
                    matcher.ExpectedName = text.Substring(position + 1, end - position - 1).Trim();
                    string name = candidates.FirstOrDefault(new Func<string, bool>(matcher.Matches));
                    if (name == null)
                    {
                        return Resources.Strings.oD() + matcher.ExpectedName + Resources.Strings.ByU();
                    }
                    references.Add(name);
                    tokens.Add(Resources.Strings.Cp());
                    position = end + 1;
                }
                else if (current == '"')
                {
                    // A double-quoted literal becomes one operand token. Its contents are not
                    // inspected, and the scan ends at the next double quote.
                    int end = text.IndexOf('"', position + 1);
                    if (end < 0)
                    {
                        return Resources.Strings.Byu();
                    }
                    tokens.Add(Resources.Strings.Cp());
                    position = end + 1;
                }
                else
                {
                    // A bare name matches only on word boundaries. The character before it must
                    // not be a word character, and the character after it must not be one either,
                    // unless the name itself ends in a non-word character. For text "rate2" with
                    // candidate "rate", the following 2 is a word character, so the match is
                    // rejected and the word path below handles the text.
                    string keyword = null;
                    foreach (string candidate in candidates)
                    {
                        if (string.Compare(text, position, candidate, 0, candidate.Length, StringComparison.OrdinalIgnoreCase) == 0 && (position + candidate.Length >= text.Length || !IsWordChar(text[position + candidate.Length]) || !IsWordChar(candidate[candidate.Length - 1])) && (position == 0 || !IsWordChar(text[position - 1])))
                        {
                            keyword = candidate;
                            break;
                        }
                    }
                    if (keyword != null)
                    {
                        references.Add(keyword);
                        tokens.Add(Resources.Strings.Cp());
                        position += keyword.Length;
                    }
                    else if (char.IsDigit(current) || current == '.' && position + 1 < text.Length && char.IsDigit(text[position + 1]))
                    {
                        // A number starts at a digit, or at a dot followed by a digit, and is
                        // consumed by the ByV pattern from that position. If the pattern fails,
                        // the error quotes up to 12 characters through Excerpt.
                        Match match = Regex.Match(text.Substring(position), Resources.Strings.ByV());
                        if (!match.Success)
                        {
                            return Resources.Strings.Byv() + Excerpt(text, position) + Resources.Strings.RB();
                        }
                        tokens.Add(Resources.Strings.Cp());
                        position += match.Length;
                    }
                    else if (IsWordChar(current))
                    {
                        // Any other word is read with the ByW pattern. The Byw word counts as an
                        // operand, a KnownKeywords entry becomes an rT token, and anything else
                        // fails with a message listing the first eight keywords. Words are
                        // lower-cased before the ordinal Contains, so KnownKeywords entries must
                        // be stored in lower case to match.
                        string word = Regex.Match(text.Substring(position), Resources.Strings.ByW()).Value;
                        string lower = word.ToLowerInvariant();
                        if (lower == Resources.Strings.Byw())
                        {
                            tokens.Add(Resources.Strings.Cp());
                            position += word.Length;
                        }
                        else if (KnownKeywords.Contains(lower))
                        {
                            tokens.Add(Resources.Strings.rT());
                            position += word.Length;
                        }
                        else
                        {
                            return Resources.Strings.ByX() + word + Resources.Strings.Byx() + string.Join(Resources.Strings.dr(), KnownKeywords.Take(8)) + Resources.Strings.ByY();
                        }
                    }
                    else if (current == '(' || current == ')' || current == ',')
                    {
                        // Parentheses and commas are kept as one-character tokens of their own.
                        tokens.Add(current.ToString());
                        position++;
                    }
                    else if (Resources.Strings.Byy().IndexOf(current) >= 0)
                    {
                        // Characters listed in the Byy string become operator tokens, built as "O"
                        // plus the character.
                        tokens.Add("O" + current);
                        position++;
                    }
                    else if (current == ';')
                    {
                        // A semicolon gets its own message. Any other character fails with an
                        // error that quotes it.
                        return Resources.Strings.ByZ();
                    }
                    else
                    {
                        return Resources.Strings.Byz() + current + "'";
                    }
                }
            }
            // In the second pass, depth counts open wL tokens and previous holds the last token,
            // with operator tokens collapsed to BZE so that only their class matters. afterOperand
            // is true after a Cp operand or a dt token. It separates binary from unary operators
            // and rejects two operands in a row.
            int depth = 0;
            string previous = Resources.Strings.BZA();
            foreach (string token in tokens)
            {
                bool afterOperand = previous == Resources.Strings.Cp() || previous == Resources.Strings.dt();
                // An operand, keyword or wL may not follow an operand. After an rT keyword, only
                // wL is allowed.
                if (token == Resources.Strings.Cp() || token == Resources.Strings.rT() || token == Resources.Strings.wL())
                {
                    if (afterOperand)
                    {
                        return Resources.Strings.BZa();
                    }
                    if (previous == Resources.Strings.rT() && token != Resources.Strings.wL())
                    {
                        return Resources.Strings.BZB();
                    }
                }
                if (previous == Resources.Strings.rT() && token != Resources.Strings.wL())
                {
                    return Resources.Strings.BZB();
                }
                if (token == Resources.Strings.wL())
                {
                    depth++;
                }
                // A dt must follow an operand; otherwise the error is BZC right after wL and BZb
                // elsewhere. Each dt lowers depth, and going below zero means more dt tokens than
                // wL tokens.
                if (token == Resources.Strings.dt())
                {
                    if (!afterOperand)
                    {
                        return previous == Resources.Strings.wL() ? Resources.Strings.BZC() : Resources.Strings.BZb();
                    }
                    if (--depth < 0)
                    {
                        return Resources.Strings.BZc();
                    }
                }
                // An LY token must follow an operand and is allowed only while at least one wL
                // level is open.
                if (token == Resources.Strings.LY())
                {
                    if (!afterOperand)
                    {
                        return Resources.Strings.BZD();
                    }
                    if (depth == 0)
                    {
                        return Resources.Strings.BZd();
                    }
                }
                // An operator must follow an operand. The exception is the BZe operator, which may
                // also appear first or after another operator as a unary operator.
                if (token.StartsWith(Resources.Strings.BZE()))
                {
                    bool isUnary = token == Resources.Strings.BZe() && !afterOperand;
                    if (!afterOperand && !isUnary)
                    {
                        return Resources.Strings.BZF() + token.Substring(1) + Resources.Strings.BZf();
                    }
                }
                previous = token.StartsWith(Resources.Strings.BZE()) ? Resources.Strings.BZE() : token;
            }
            // At the end every wL must be closed, and the last token must be an operand or dt;
            // text ending in any other token fails.
            if (depth != 0)
            {
                return Resources.Strings.BZG();
            }
            if (previous != Resources.Strings.Cp() && previous != Resources.Strings.dt())
            {
                return Resources.Strings.BZg();
            }
            // References are deduplicated, ignoring case, only on success.
            references = references.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return null;
        }

        /// <summary>
        /// Reports whether term occurs in the expression on its own rather than as part of a longer
        /// name. Markers are stripped, and every name that is strictly longer than term and
        /// contains it is replaced with es, longest first. The BZH/BZh pattern around the escaped
        /// term is then applied. For term "rate" with names "ratemax" and "rate", "ratemax + 1"
        /// loses "ratemax" and no longer holds the term. BuildValidation uses this to reject a unit
        /// whose expression refers to its own key.
        /// </summary>
        public static bool ContainsTerm(string expression, string term, ICollection<string> names) {
            SubstringMatcher matcher = new SubstringMatcher();
            matcher.Term = term;
            string text = RemoveMarkers(expression);
            foreach (string name in names.Where(new Func<string, bool>(matcher.ContainsTerm)).OrderByDescending(new Func<string, int>(DelegateCache.Instance.LengthOfKey)))
            {
                // Longer names are replaced first, so a name that contains another candidate is
                // masked whole before the shorter one can cut into it. Replacement ignores case,
                // like the final match.
                text = Regex.Replace(text, Regex.Escape(name), Resources.Strings.es(), RegexOptions.IgnoreCase);
            }
            return Regex.IsMatch(text, Resources.Strings.BZH() + Regex.Escape(matcher.Term) + Resources.Strings.BZh(), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Letters, digits and underscore form the word-character set that ValidateExpression uses
        /// for name boundaries and word tokens.
        /// </summary>
        private static bool IsWordChar(char character) {
            return char.IsLetter(character) || character == '_' || char.IsDigit(character);
        }

        /// <summary>
        /// Returns at most 12 characters from position onward, or fewer near the end of the text.
        /// position must lie inside the text.
        /// </summary>
        private static string Excerpt(string text, int position) {
            return text.Substring(position, Math.Min(12, text.Length - position));
        }

        /// <summary>
        /// True when the value contains any character of the BZI resource string. Null is checked
        /// as the q() string.
        /// </summary>
        public static bool HasInvalidChars(string value) {
            return (value ?? Resources.Strings.q()).IndexOfAny(Resources.Strings.BZI().ToCharArray()) >= 0;
        }

        /// <summary>
        /// Validates every unit of the settings and builds an ImportState with Items in display
        /// order, Warnings, informational Lines, a HeaderMap holding the first error per unit key,
        /// and a ColumnMap holding each linked unit's mode. Each unit is checked against the lines
        /// from BuildItems and the flags from BuildFlagMap, adds edges to a dependency graph and
        /// collects its ColumnItems. After all units are seen, units on a dependency cycle are
        /// dropped. A null settings yields an empty ImportState.
        /// </summary>
        public static ImportState BuildValidation(ChartSettings settings) {
            ValidationContext context = new ValidationContext();
            context.Source = settings;
            context.Result = new ImportState();
            if (context.Source == null)
            {
                return context.Result;
            }
            // The lines are keyed by Header, where BuildItems already keeps one line per Header,
            // so ToDictionary never meets a duplicate key. A unit's LongName is looked up in this
            // dictionary.
            Dictionary<string, ParsedLine> linesByKey = BuildItems(context.Source).ToDictionary(new Func<ParsedLine, string>(DelegateCache.Instance.GetItemKey), StringComparer.Ordinal);
            context.AvailableFlags = BuildFlagMap(context.Source);
            // baseGraph starts the dependency graph. Each entry with a Unit formula depends on its
            // bracketed names, and each series tied to a total by IsValueMatch depends on the
            // field SelectSeriesField picks. graph is a case-insensitive copy that the unit loop
            // extends.
            Dictionary<string, List<string>> baseGraph = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (DisplayOptions entry in context.Source.Entries ?? new List<DisplayOptions>())
            {
                if (entry.Unit != null)
                {
                    baseGraph[entry.Title] = Formula.ExtractBracketNames(entry.Unit);
                }
            }
            foreach (SeriesConfig series in context.Source.Series.Where(new Func<SeriesConfig, bool>(context.IsUsableVariant)))
            {
                baseGraph[Resources.Strings.BHe() + series.Title] = new List<string> { SelectSeriesField(context.Source, series) };
            }
            Dictionary<string, List<string>> graph = new Dictionary<string, List<string>>(baseGraph, StringComparer.OrdinalIgnoreCase);
            // claimed maps a target key to the unit that took it first, so no two units can take
            // the same visible line. seenKeys catches repeated unit prefixes.
            Dictionary<string, string> claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<ColumnItem>> itemsByKey = new Dictionary<string, List<ColumnItem>>(StringComparer.OrdinalIgnoreCase);
            // knownNames holds every non-empty entry title, the Footer and Label names, and every
            // BHe series key. A linear unit whose key is missing from it only produces an
            // informational line, not an error.
            HashSet<string> knownNames = new HashSet<string>((context.Source.Entries ?? new List<DisplayOptions>()).Select(new Func<DisplayOptions, string>(DelegateCache.Instance.GetRawName)).Concat(new[] { context.Source.Footer, context.Source.Label }).Concat(context.Source.Series.Select(new Func<SeriesConfig, string>(DelegateCache.Instance.GetVariantKey))).Where(new Func<string, bool>(DelegateCache.Instance.IsNotEmptyString)), StringComparer.OrdinalIgnoreCase);
            foreach (UnitCatalog unit in context.Source.Units)
            {
                // One ErrorReporter per unit binds the unit's trimmed prefix to the shared
                // context, so errors are filed under that key. Units with a blank prefix are
                // skipped without any message.
                ErrorReporter reporter = new ErrorReporter();
                reporter.Owner = context;
                reporter.Key = (unit.Prefix ?? Resources.Strings.q()).Trim();
                if (reporter.Key.Length != 0)
                {
                    List<ColumnItem> items = new List<ColumnItem>();
                    // A repeated prefix, compared ignoring case, is an error for the later unit
                    // only. The first unit with that prefix keeps its place and items.
                    if (!seenKeys.Add(reporter.Key))
                    {
                        reporter.AddError(Resources.Strings.BZi());
                    }
                    else
                    {
                        // The error fires only when the category text is not blank and its
                        // canonical form has zero length. A blank category is allowed.
                        string category = ToCanonicalName(unit.Category);
                        if (!string.IsNullOrWhiteSpace(unit.Category) && category.Length == 0)
                        {
                            reporter.AddError(Resources.Strings.RA() + unit.Category + Resources.Strings.BrN());
                        }
                        else
                        {
                            if (unit.IsLinear && !knownNames.Contains(reporter.Key))
                            {
                                reporter.Owner.Result.Lines.Add(Resources.Strings.RB() + reporter.Key + Resources.Strings.BZJ());
                            }
                            // A linear unit with a recognized category gets a yU item, which the
                            // final ordering places first. Its Label shows the category through
                            // ToDisplayName.
                            if (unit.IsLinear && category.Length > 0)
                            {
                                items.Add(new ColumnItem
                                {
                                    Code = Resources.Strings.yU(),
                                    Name = reporter.Key,
                                    Kind = category,
                                    Label = Resources.Strings.RB() + reporter.Key + Resources.Strings.BZj() + ToDisplayName(category)
                                });
                            }
                            // expression starts as the unit's own DefaultUnit, and a hidden target
                            // replaces it below with the target's formula. mode stays the q()
                            // string when no LongName is given.
                            string expression = (unit.DefaultUnit ?? Resources.Strings.q()).Trim();
                            bool hasExpression = expression.Length > 0;
                            string mode = Resources.Strings.q();
                            if (!string.IsNullOrWhiteSpace(unit.LongName))
                            {
                                TargetMatcher target = new TargetMatcher();
                                // The target is found by Header. In the checks that follow, the
                                // first failure adds an error and continue skips the rest of this
                                // unit, so the unit adds no items, no graph edge and no ColumnMap
                                // entry.
                                if (!linesByKey.TryGetValue(unit.LongName.Trim(), out target.Target))
                                {
                                    reporter.AddError(Resources.Strings.BZK() + unit.LongName + Resources.Strings.dt());
                                    continue;
                                }
                                // The target's Footer must agree with the unit's Symbol: asr lines
                                // accept only asr units, and BpN lines accept only BpN units.
                                if (target.Target.Footer == Resources.Strings.asr() && unit.Symbol != Resources.Strings.asr())
                                {
                                    reporter.AddError(Resources.Strings.BZk());
                                    continue;
                                }
                                if (target.Target.Footer == Resources.Strings.BpN() && unit.Symbol != Resources.Strings.BpN())
                                {
                                    reporter.AddError(Resources.Strings.BZL());
                                    continue;
                                }
                                // A unit cannot map onto a line whose Suffix is its own key, and
                                // the key must be free of BZI characters.
                                if (string.Equals(target.Target.Suffix, reporter.Key, StringComparison.OrdinalIgnoreCase))
                                {
                                    reporter.AddError(Resources.Strings.BZl());
                                    continue;
                                }
                                if (HasInvalidChars(reporter.Key))
                                {
                                    reporter.AddError(Resources.Strings.BZM());
                                    continue;
                                }
                                // A hidden target already has a formula. The unit takes that
                                // formula as its expression in mode Bpp, so it may not also define
                                // DefaultUnit, and an enabled target requires a derived unit. For
                                // a disabled sector target, a non-derived unit is still refused
                                // when any name in the sector formula is flagged true. First finds
                                // that sector by Marker; its Extras holds BVI because only sectors
                                // with that key produce hidden sector lines.
                                if (target.Target.IsHidden)
                                {
                                    mode = Resources.Strings.Bpp();
                                    if (hasExpression)
                                    {
                                        reporter.AddError(Resources.Strings.BZm() + target.Target.Tag + Resources.Strings.BZN());
                                        continue;
                                    }
                                    if (target.Target.Enabled.GetValueOrDefault() && !unit.IsDerived)
                                    {
                                        reporter.AddError(Resources.Strings.BZn());
                                        continue;
                                    }
                                    if (!target.Target.Enabled.GetValueOrDefault() && target.Target.Marker.Length > 0 && !unit.IsDerived && Formula.ExtractBracketNames(context.Source.Sectors.First(new Func<SectorConfig, bool>(target.MatchesTarget)).Extras[Resources.Strings.BVI()]).Any(new Func<string, bool>(context.IsFlagged)))
                                    {
                                        reporter.AddError(Resources.Strings.BZO());
                                        continue;
                                    }
                                    expression = target.Target.Prefix;
                                    hasExpression = true;
                                    if (!string.IsNullOrWhiteSpace(unit.Caption))
                                    {
                                        reporter.Owner.Result.Lines.Add(Resources.Strings.RB() + reporter.Key + Resources.Strings.BZo() + target.Target.Body + Resources.Strings.Lt());
                                    }
                                }
                                else
                                {
                                    // A visible target is linked rather than computed, in mode
                                    // BZP. The claim key is ByQ plus the Marker for sector lines
                                    // and the Suffix for other lines, which keeps sector claims
                                    // apart from field claims. A second unit on the same key is
                                    // reported together with the first owner's name.
                                    mode = Resources.Strings.BZP();
                                    string claimKey = target.Target.Marker.Length > 0 ? Resources.Strings.ByQ() + target.Target.Marker : target.Target.Suffix;
                                    string owner;
                                    if (claimed.TryGetValue(claimKey, out owner))
                                    {
                                        reporter.AddError(Resources.Strings.RB() + owner + Resources.Strings.BZp() + target.Target.Body);
                                        continue;
                                    }
                                    // An explicitly disabled target cannot feed a derived unit; a
                                    // null Enabled does not trigger this check.
                                    if (target.Target.Enabled == false && unit.IsDerived)
                                    {
                                        reporter.AddError(Resources.Strings.BZQ());
                                        continue;
                                    }
                                    // A sector target adds a Byd item pointing at the sector key.
                                    // Any other target adds a BPR item mapping the line's Suffix
                                    // to the unit key, with BZR appended to the alias when the
                                    // header ends in Byo, the second of a series' two lines. It
                                    // also records the edge Suffix -> key so the cycle check sees
                                    // the link.
                                    if (target.Target.Marker.Length > 0)
                                    {
                                        items.Add(new ColumnItem
                                        {
                                            Code = Resources.Strings.Byd(),
                                            Name = reporter.Key,
                                            Unit = target.Target.Marker,
                                            Label = target.Target.Body + Resources.Strings.BZq() + reporter.Key + Resources.Strings.RB()
                                        });
                                    }
                                    else
                                    {
                                        string alias = target.Target.Header.EndsWith(Resources.Strings.Byo()) ? reporter.Key + Resources.Strings.BZR() : reporter.Key;
                                        items.Add(new ColumnItem
                                        {
                                            Code = Resources.Strings.BPR(),
                                            Name = reporter.Key,
                                            Unit = target.Target.Suffix,
                                            Kind = alias,
                                            Label = target.Target.Suffix + Resources.Strings.jo() + alias
                                        });
                                        graph[target.Target.Suffix] = new List<string> { reporter.Key };
                                    }
                                    claimed[claimKey] = reporter.Key;
                                }
                            }
                            // The expression, whether the unit's own or inherited from the target,
                            // is checked against every flag name except the unit's key. A
                            // self-reference found by ContainsTerm replaces any other error with
                            // Brt. Errors are reported with the BrU prefix.
                            if (hasExpression)
                            {
                                List<string> otherNames = reporter.Owner.AvailableFlags.Keys.Where(new Func<string, bool>(reporter.IsOtherName)).ToList();
                                List<string> references;
                                string error = ValidateExpression(expression, otherNames, out references);
                                if (ContainsTerm(expression, reporter.Key, otherNames))
                                {
                                    error = Resources.Strings.Brt();
                                }
                                if (error != null)
                                {
                                    reporter.AddError(Resources.Strings.BrU() + error);
                                    continue;
                                }
                                // A non-derived unit may not reference names whose flag is true,
                                // and the message lists those names. GetFlag can index the map
                                // directly because every reference came from the flag keys.
                                if (!unit.IsDerived && references.Any(new Func<string, bool>(context.IsFlaggedKey)))
                                {
                                    reporter.AddError(Resources.Strings.BZr() + string.Join(Resources.Strings.dr(), references.Where(new Func<string, bool>(context.GetFlag))) + Resources.Strings.dt());
                                    continue;
                                }
                                // A BpN unit's expression must match the BZS pattern, refer only
                                // to names that IsSpecialKey accepts, or come from a hidden
                                // target; otherwise it is rejected.
                                if (unit.Symbol == Resources.Strings.BpN() && !Regex.IsMatch(expression, Resources.Strings.BZS(), RegexOptions.IgnoreCase) && !references.All(new Func<string, bool>(context.IsSpecialKey)) && mode != Resources.Strings.Bpp())
                                {
                                    reporter.AddError(Resources.Strings.BZs());
                                    continue;
                                }
                                // The references become this unit's graph edges and overwrite any
                                // earlier edge list under the same key, such as an entry's
                                // formula. The BPR item for the expression is inserted at the
                                // front of the unit's list, and for a hidden target its Label gets
                                // BZT appended.
                                graph[reporter.Key] = references;
                                items.Insert(0, new ColumnItem
                                {
                                    Code = Resources.Strings.BPR(),
                                    Name = reporter.Key,
                                    Unit = reporter.Key,
                                    Kind = RemoveMarkers(expression),
                                    Label = reporter.Key + Resources.Strings.jo() + RemoveMarkers(expression) + ((mode == Resources.Strings.Bpp()) ? Resources.Strings.BZT() : Resources.Strings.q())
                                });
                                if (mode != Resources.Strings.Bpp() && !string.IsNullOrWhiteSpace(unit.Caption))
                                {
                                    reporter.Owner.Result.Lines.Add(Resources.Strings.RB() + reporter.Key + Resources.Strings.BZt());
                                }
                            }
                            // Only units with a LongName get a ColumnMap entry. itemsByKey is set
                            // for every unit that passed all checks, even one with no items.
                            if (mode.Length > 0)
                            {
                                reporter.Owner.Result.ColumnMap[reporter.Key] = mode;
                            }
                            itemsByKey[reporter.Key] = items;
                        }
                    }
                }
            }
            // The cycle pass iterates over a snapshot taken with ToList, because entries are
            // removed during the loop. A key on a cycle gets a warning with the cycle path and
            // loses all its items. An existing HeaderMap message for the key, for example from a
            // later duplicate-prefix unit, is kept.
            foreach (KeyValuePair<string, List<ColumnItem>> pair in itemsByKey.ToList())
            {
                string cycle = FindCycle(pair.Key, graph);
                if (cycle != null)
                {
                    if (!context.Result.HeaderMap.ContainsKey(pair.Key))
                    {
                        context.Result.HeaderMap[pair.Key] = Resources.Strings.BZU() + cycle;
                    }
                    context.Result.Warnings.Add(Resources.Strings.RB() + pair.Key + Resources.Strings.BZu() + cycle + Resources.Strings.dt());
                    itemsByKey.Remove(pair.Key);
                }
            }
            // Items are emitted in four groups: yU items, then BPR items whose Unit equals Name
            // (expressions), then BPR items that link to another name, then Byd sector items.
            List<ColumnItem> allItems = itemsByKey.Values.SelectMany(new Func<List<ColumnItem>, IEnumerable<ColumnItem>>(DelegateCache.Instance.ToEnumerable)).ToList();
            context.Result.Items.AddRange(allItems.Where(new Func<ColumnItem, bool>(DelegateCache.Instance.IsDisplayed)));
            context.Result.Items.AddRange(allItems.Where(new Func<ColumnItem, bool>(DelegateCache.Instance.IsDefaulted)));
            context.Result.Items.AddRange(allItems.Where(new Func<ColumnItem, bool>(DelegateCache.Instance.IsRenamed)));
            context.Result.Items.AddRange(allItems.Where(new Func<ColumnItem, bool>(DelegateCache.Instance.IsDerived)));
            return context.Result;
        }

        /// <summary>
        /// Searches depth-first from start for a path that leads back to start and returns it
        /// joined with cG, or null when start lies on no cycle. With graph A -&gt; [B], B -&gt; [A]
        /// and start A, the search enters B, finds A among B's neighbors and returns A, B, A
        /// joined. Cycles that do not pass through start are ignored, and Visited stops any node
        /// from being entered twice. Names are compared ignoring case.
        /// </summary>
        public static string FindCycle(string start, Dictionary<string, List<string>> graph) {
            ResolutionState state = default(ResolutionState);
            state.Graph = graph;
            state.Start = start;
            state.Path = new List<string>();
            state.Visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            state.Found = null;
            // The state is passed by ref so that Found, written deep in the recursion, reaches
            // this caller. ResolutionState is a struct, so a by-value copy would lose that write.
            SearchCycle(state.Start, ref state);
            return state.Found;
        }

        /// <summary>
        /// Copies units from source into target, matching them by Prefix ignoring case. A matching
        /// target unit takes LongName, DefaultUnit, Category and IsLinear from the source and keeps
        /// its other fields. An unmatched source unit is appended only while target holds fewer
        /// than 60 units; units beyond that are dropped without notice. A source unit whose prefix
        /// repeats one added earlier in the loop updates that unit instead of adding another. Null
        /// arguments, or the same object for both, do nothing.
        /// </summary>
        public static void MergeItems(ChartSettings source, ChartSettings target) {
            if (source == null || target == null || object.ReferenceEquals(source, target))
            {
                return;
            }
            foreach (UnitCatalog unit in source.Units)
            {
                DuplicateFinder finder = new DuplicateFinder();
                finder.Candidate = unit;
                UnitCatalog existing = target.Units.FirstOrDefault(new Func<UnitCatalog, bool>(finder.SameName));
                if (existing == null)
                {
                    if (target.Units.Count < 60)
                    {
                        target.Units.Add(finder.Candidate);
                    }
                }
                else
                {
                    existing.LongName = finder.Candidate.LongName;
                    existing.DefaultUnit = finder.Candidate.DefaultUnit;
                    existing.Category = finder.Candidate.Category;
                    existing.IsLinear = finder.Candidate.IsLinear;
                }
            }
        }

        /// <summary>
        /// Builds the target lines for one record of a ProjectDocument, as BuildItems does for
        /// settings: one line per candidate record, two per linked sample and one per note. Unlike
        /// BuildItems, the list is not deduplicated, so a lookup by Header takes the first match.
        /// excludedName drops the record with that name, so a record never lists itself. A null
        /// document gives an empty list.
        /// </summary>
        public static List<ParsedLine> BuildFields(ProjectDocument document, string excludedName = null) {
            ColumnNameFilter filter = new ColumnNameFilter();
            filter.ExcludedName = excludedName;
            List<ParsedLine> fields = new List<ParsedLine>();
            if (document == null)
            {
                return fields;
            }
            // The filter delegate is created on first use and cached on the filter object. A
            // record must not be hidden, must not have the excluded name, and must have Kind asr,
            // BpN or WM.
            foreach (Record record in document.Records.Where(filter.ExcludeFilter ?? (filter.ExcludeFilter = new Func<Record, bool>(filter.IsCandidateColumn))))
            {
                // A record with Detail or IsSelected is hidden; its Tag is BZv when the record is
                // selected, otherwise BrU plus the Detail. The Body prefix is Byj for dirty
                // records, then ByL for BpN kinds, else BZV.
                bool hasDetail = record.Detail.Length > 0 || record.IsSelected;
                fields.Add(new ParsedLine
                {
                    Header = Resources.Strings.Byl() + record.Name,
                    Body = (record.IsDirty ? Resources.Strings.Byj() : ((record.Kind == Resources.Strings.BpN()) ? Resources.Strings.ByL() : Resources.Strings.BZV())) + record.Name,
                    Footer = record.Kind,
                    Suffix = record.Name,
                    Prefix = record.Name,
                    Enabled = record.IsVisible,
                    IsHidden = hasDetail,
                    Tag = record.IsSelected ? Resources.Strings.BZv() : ((record.Detail.Length > 0) ? (Resources.Strings.BrU() + record.Detail) : Resources.Strings.q())
                });
            }
            // Only samples whose Caption is zZ are listed, each as two lines with the Byn and Byo
            // header suffixes. A sample is linked when Remark is non-empty. Enabled then mirrors
            // the visibility of the record named by Remark, and stays null when the sample is
            // unlinked or no such record exists. Extra holds the index in invariant culture, and
            // ResolveField recognizes sample lines by a non-empty Extra.
            foreach (Sample sample in document.Samples.Where(new Func<Sample, bool>(DelegateCache.Instance.IsLinked)))
            {
                bool linked = sample.Remark.Length > 0;
                Record record = linked ? document.FindRecordByName(sample.Remark) : null;
                bool? visible = record == null ? (bool?)null : record.IsVisible;
                fields.Add(new ParsedLine
                {
                    Header = Resources.Strings.ByN() + sample.Index.ToString() + Resources.Strings.Byn(),
                    Body = Resources.Strings.Bry() + sample.Index.ToString() + Resources.Strings.BZW() + (linked ? (Resources.Strings.eF() + sample.Remark + Resources.Strings.dt()) : Resources.Strings.q()),
                    Footer = Resources.Strings.asr(),
                    Extra = sample.Index.ToString(Invariant),
                    Suffix = sample.Remark,
                    Prefix = sample.Remark,
                    Enabled = visible,
                    IsHidden = linked,
                    Tag = linked ? (Resources.Strings.BZw() + sample.Remark) : Resources.Strings.q()
                });
                fields.Add(new ParsedLine
                {
                    Header = Resources.Strings.ByN() + sample.Index.ToString() + Resources.Strings.Byo(),
                    Body = Resources.Strings.Bry() + sample.Index.ToString() + Resources.Strings.BZX() + (linked ? (Resources.Strings.eF() + sample.Remark + Resources.Strings.BXc()) : Resources.Strings.q()),
                    Footer = Resources.Strings.asr(),
                    Extra = sample.Index.ToString(Invariant),
                    Suffix = sample.Remark,
                    Prefix = linked ? (sample.Remark + Resources.Strings.Byp()) : Resources.Strings.q(),
                    Enabled = visible,
                    IsHidden = linked,
                    Tag = linked ? (Resources.Strings.BZw() + sample.Remark) : Resources.Strings.q()
                });
            }
            // Every note yields one BpN line whose Marker is the note's title. Linking and Enabled
            // follow the note's Writer in the same way that samples follow Remark.
            foreach (Note note in document.Notes)
            {
                bool linked = note.Writer.Length > 0;
                Record record = linked ? document.FindRecordByName(note.Writer) : null;
                fields.Add(new ParsedLine
                {
                    Header = Resources.Strings.BZx() + note.Title + Resources.Strings.Byq(),
                    Body = Resources.Strings.ByR() + note.Body + Resources.Strings.Byr() + (linked ? (Resources.Strings.eF() + note.Writer + Resources.Strings.dt()) : Resources.Strings.q()),
                    Footer = Resources.Strings.BpN(),
                    Marker = note.Title,
                    Suffix = note.Writer,
                    Prefix = note.Writer,
                    Enabled = record == null ? (bool?)null : record.IsVisible,
                    IsHidden = linked,
                    Tag = linked ? (Resources.Strings.ByS() + note.Writer) : Resources.Strings.q()
                });
            }
            return fields;
        }

        /// <summary>
        /// Checks whether record may map onto the field whose Header equals key. On success it
        /// appends one ColumnItem to items and returns null; otherwise it returns an error message.
        /// mode reports the branch taken: Bpp for a hidden field, BZP for any other, and the q()
        /// string when a check fails before the branch. The field list comes from BuildFields with
        /// the record excluded, so a record cannot pick itself.
        /// </summary>
        public static string ResolveField(ProjectDocument document, Record record, string key, List<ColumnItem> items, out string mode) {
            KeyMatcher matcher = new KeyMatcher();
            matcher.TargetKey = key;
            mode = Resources.Strings.q();
            ParsedLine field = BuildFields(document, record.Name).FirstOrDefault(new Func<ParsedLine, bool>(matcher.HasKey));
            if (field == null)
            {
                return Resources.Strings.BZY() + matcher.TargetKey + Resources.Strings.BZy();
            }
            // A BpN field needs a BpN record, and any other field needs a record whose Kind equals
            // the field's Footer exactly.
            if (field.Footer == Resources.Strings.BpN() && record.Kind != Resources.Strings.BpN())
            {
                return Resources.Strings.BZZ();
            }
            if (field.Footer != Resources.Strings.BpN() && record.Kind != field.Footer && (field.Footer != Resources.Strings.asr() || record.Kind != Resources.Strings.asr()))
            {
                return Resources.Strings.BZz() + record.Kind + Resources.Strings.hd() + field.Footer + Resources.Strings.dt();
            }
            if (HasInvalidChars(record.Name))
            {
                return Resources.Strings.BzA();
            }
            // A hidden field supplies its own formula. The record must have no Detail of its own
            // and must not be selected, an enabled field needs a visible record, and the field
            // needs a non-empty Prefix. The cycle check adds to every record's Detail references a
            // link from the record to the name in the field's Suffix, wrapped in qY and ss so that
            // ExtractBracketNames reads it as one name.
            if (field.IsHidden)
            {
                mode = Resources.Strings.Bpp();
                if (record.Detail.Length > 0)
                {
                    return Resources.Strings.RB() + record.Name + Resources.Strings.Bza() + record.Detail + Resources.Strings.BzB() + field.Tag + Resources.Strings.dt();
                }
                if (record.IsSelected)
                {
                    return Resources.Strings.Bzb();
                }
                if (field.Enabled.GetValueOrDefault() && !record.IsVisible)
                {
                    return Resources.Strings.BzC();
                }
                if (string.IsNullOrEmpty(field.Prefix))
                {
                    return Resources.Strings.Bzc();
                }
                if (FindCycle(record.Name, BuildDependencyMap(document, record.Name, Formula.ExtractBracketNames(Resources.Strings.qY() + field.Suffix + Resources.Strings.ss()))) != null)
                {
                    return Resources.Strings.BzD();
                }
                items.Add(new ColumnItem
                {
                    Code = Resources.Strings.BPR(),
                    Name = record.Name,
                    Unit = record.Name,
                    Kind = field.Prefix,
                    Label = record.Name + Resources.Strings.jo() + field.Prefix + Resources.Strings.BZT()
                });
                return null;
            }
            // A visible field that is explicitly disabled cannot take a visible record.
            mode = Resources.Strings.BZP();
            if (field.Enabled == false && record.IsVisible)
            {
                return Resources.Strings.Bzd();
            }
            // Sample lines, recognized by a non-empty Extra, refuse a record that has both Detail
            // and IsSelected. The item code is BzF when the key ends in Byo and Bze otherwise, and
            // Unit holds the sample index.
            if (field.Extra.Length > 0)
            {
                if (record.Detail.Length > 0 && record.IsSelected)
                {
                    return Resources.Strings.BzE();
                }
                items.Add(new ColumnItem
                {
                    Code = matcher.TargetKey.EndsWith(Resources.Strings.Byo()) ? Resources.Strings.BzF() : Resources.Strings.Bze(),
                    Name = record.Name,
                    Unit = field.Extra,
                    Label = field.Body + Resources.Strings.BZq() + record.Name + Resources.Strings.RB()
                });
                return null;
            }
            // Note lines, recognized by a non-empty Marker, add a Byd item keyed to the note
            // title.
            if (field.Marker.Length > 0)
            {
                items.Add(new ColumnItem
                {
                    Code = Resources.Strings.Byd(),
                    Name = record.Name,
                    Unit = field.Marker,
                    Label = field.Body + Resources.Strings.BZq() + record.Name + Resources.Strings.RB()
                });
                return null;
            }
            // For a record line, a dirty source record whose visibility differs is refused when
            // the target record is visible. The map gains the edge Suffix -> record so that loops
            // created by this link are found, and FindCycle runs a second time to build the
            // message.
            Record source = document.FindRecordByName(field.Suffix);
            if (source != null && source.IsDirty && source.IsVisible != record.IsVisible && record.IsVisible)
            {
                return Resources.Strings.Bzf();
            }
            Dictionary<string, List<string>> map = BuildDependencyMap(document, null, null);
            map[field.Suffix] = new List<string> { record.Name };
            if (FindCycle(field.Suffix, map) != null)
            {
                return Resources.Strings.BrV() + FindCycle(field.Suffix, map) + Resources.Strings.dt();
            }
            items.Add(new ColumnItem
            {
                Code = Resources.Strings.BPR(),
                Name = record.Name,
                Unit = field.Suffix,
                Kind = record.Name,
                Label = field.Suffix + Resources.Strings.jo() + record.Name
            });
            return null;
        }

        /// <summary>
        /// Maps each record with a non-empty Detail to the names its Detail expression references,
        /// found by ValidateExpression against all other record names. Validation errors are
        /// ignored, and the references collected up to an error are kept. When key is given, its
        /// entry is set to references, or to an empty list, overwriting any entry built from
        /// Detail. Map keys ignore case, while the exclusion of a record's own name compares
        /// ordinally.
        /// </summary>
        public static Dictionary<string, List<string>> BuildDependencyMap(ProjectDocument document, string key, List<string> references) {
            List<string> names = document.Records.Select(new Func<Record, string>(DelegateCache.Instance.GetColumnName)).ToList();
            Dictionary<string, List<string>> map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (Record record in document.Records.Where(new Func<Record, bool>(DelegateCache.Instance.HasDefault)))
            {
                OtherColumnFilter filter = new OtherColumnFilter();
                filter.ColumnRef = record;
                List<string> found;
                ValidateExpression(filter.ColumnRef.Detail, names.Where(new Func<string, bool>(filter.IsOtherColumn)).ToList(), out found);
                map[filter.ColumnRef.Name] = found;
            }
            if (key != null)
            {
                map[key] = references ?? new List<string>();
            }
            return map;
        }

        /// <summary>
        /// Culture used to format sample indexes into the Extra field of sample lines.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Canonical category names; index 0 is what ToCanonicalName returns for unrecognized text.
        /// Each position must line up with DisplayNames, and both arrays hold 13 entries.
        /// </summary>
        public static readonly string[] CanonicalNames = new string[]
        {
            Resources.Strings.q(),
            Resources.Strings.BTZ(),
            Resources.Strings.BYz(),
            Resources.Strings.Bya(),
            Resources.Strings.yu(),
            Resources.Strings.Byc(),
            Resources.Strings.Byd(),
            Resources.Strings.ByF(),
            Resources.Strings.BYI(),
            Resources.Strings.BtB(),
            Resources.Strings.RJ(),
            Resources.Strings.Byh(),
            Resources.Strings.Byi()
        };

        /// <summary>
        /// Display text for the canonical name at the same index. Entry 0 is shown for any name
        /// that is not in CanonicalNames.
        /// </summary>
        public static readonly string[] DisplayNames = new string[]
        {
            Resources.Strings.BzG(),
            Resources.Strings.Bzg(),
            Resources.Strings.BzH(),
            Resources.Strings.Bzh(),
            Resources.Strings.NB(),
            Resources.Strings.BzI(),
            Resources.Strings.Bzi(),
            Resources.Strings.BzJ(),
            Resources.Strings.kD(),
            Resources.Strings.Bzj(),
            Resources.Strings.vE(),
            Resources.Strings.Ur(),
            Resources.Strings.BzK()
        };

        /// <summary>
        /// The 19 words that ValidateExpression accepts as keyword tokens. They are compared with
        /// the lower-cased word, and only the first eight appear in its error message.
        /// </summary>
        public static readonly string[] KnownKeywords = new string[]
        {
            Resources.Strings.Bzk(),
            Resources.Strings.BzL(),
            Resources.Strings.Bzl(),
            Resources.Strings.BzM(),
            Resources.Strings.tB(),
            Resources.Strings.Bzm(),
            Resources.Strings.BzN(),
            Resources.Strings.Bzn(),
            Resources.Strings.BzO(),
            Resources.Strings.Bzo(),
            Resources.Strings.BzP(),
            Resources.Strings.Bzp(),
            Resources.Strings.BzQ(),
            Resources.Strings.Bzq(),
            Resources.Strings.BzR(),
            Resources.Strings.aft(),
            Resources.Strings.Bzr(),
            Resources.Strings.BzS(),
            Resources.Strings.Bzs()
        };

        /// <summary>
        /// Adds node to Path, then checks each neighbor. Reaching Start ends the search with the
        /// current path plus Start, and an unvisited neighbor is explored recursively. On the way
        /// back the node is removed from Path, so Path always holds the chain from Start to the
        /// current node. Nodes without an entry in Graph have no neighbors.
        /// </summary>
        private static bool SearchCycle(string node, ref ResolutionState state) {
            state.Path.Add(node);
            List<string> next;
            if (state.Graph.TryGetValue(node, out next))
            {
                foreach (string neighbor in next)
                {
                    if (string.Equals(neighbor, state.Start, StringComparison.OrdinalIgnoreCase))
                    {
                        state.Found = string.Join(Resources.Strings.cG(), state.Path.Concat(new[] { neighbor }));
                        return true;
                    }
                    if (state.Visited.Add(neighbor) && SearchCycle(neighbor, ref state))
                    {
                        return true;
                    }
                }
            }
            state.Path.RemoveAt(state.Path.Count - 1);
            return false;
        }

        /// <summary>
        /// Singleton holding the small predicates and selectors passed to LINQ throughout the
        /// class. Some pairs apply the same test: IsEnumerated and IsEnumeratedValue, LengthOf and
        /// LengthOfKey, and GetKey and GetItemKey.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache {
            public static readonly DelegateCache Instance = new DelegateCache();

            private DelegateCache() {
            }

            internal bool IsEnabled(DisplayOptions entry) {
                return entry.IsEnabled;
            }

            internal string GetName(DisplayOptions entry) {
                return entry.Title;
            }

            /// <summary>
            /// These two split entries by Footer, BpN against all others. BuildItems lists each
            /// group in its own loop with different header prefixes.
            /// </summary>
            internal bool IsNotSpecialType(DisplayOptions entry) {
                return entry.Footer != Resources.Strings.BpN();
            }

            internal bool IsSpecialType(DisplayOptions entry) {
                return entry.Footer == Resources.Strings.BpN();
            }

            internal bool HasText(string value) {
                return !string.IsNullOrEmpty(value);
            }

            /// <summary>
            /// Shown series whose Pattern is zZ; IsValueMatch and IsUsableVariant start from the
            /// same test.
            /// </summary>
            internal bool IsEnumerated(SeriesConfig series) {
                return series.IsShown && series.Pattern == Resources.Strings.zZ();
            }

            /// <summary>
            /// Only sectors that are open and not void produce lines in BuildItems.
            /// </summary>
            internal bool IsRequiredOption(SectorConfig sector) {
                return sector.IsOpen && !sector.IsVoid;
            }

            internal string GetKey(ParsedLine line) {
                return line.Header;
            }

            /// <summary>
            /// Keeps the first line of each Header group, which lets the earlier BuildItems loop
            /// win.
            /// </summary>
            internal ParsedLine FirstOfGroup(IGrouping<string, ParsedLine> group) {
                return group.First<ParsedLine>();
            }

            internal bool IsEnumeratedValue(SeriesConfig series) {
                return series.IsShown && series.Pattern == Resources.Strings.zZ();
            }

            internal bool HasNonWhiteSpace(string value) {
                return !string.IsNullOrWhiteSpace(value);
            }

            internal int LengthOf(string value) {
                return value.Length;
            }

            internal int LengthOfKey(string value) {
                return value.Length;
            }

            internal string GetItemKey(ParsedLine line) {
                return line.Header;
            }

            internal string GetRawName(DisplayOptions entry) {
                return entry.Title;
            }

            /// <summary>
            /// Series names in BHe-prefixed form, matching the keys used for series in flags,
            /// graphs and lines.
            /// </summary>
            internal string GetVariantKey(SeriesConfig series) {
                return Resources.Strings.BHe() + series.Title;
            }

            internal bool IsNotEmptyString(string value) {
                return !string.IsNullOrEmpty(value);
            }

            internal IEnumerable<ColumnItem> ToEnumerable(List<ColumnItem> items) {
                return items;
            }

            /// <summary>
            /// These four tests define the order of Result.Items: yU items, BPR items whose Unit
            /// equals Name, BPR items with a different Unit, and Byd items.
            /// </summary>
            internal bool IsDisplayed(ColumnItem item) {
                return item.Code == Resources.Strings.yU();
            }

            internal bool IsDefaulted(ColumnItem item) {
                return item.Code == Resources.Strings.BPR() && item.Unit == item.Name;
            }

            internal bool IsRenamed(ColumnItem item) {
                return item.Code == Resources.Strings.BPR() && item.Unit != item.Name;
            }

            internal bool IsDerived(ColumnItem item) {
                return item.Code == Resources.Strings.Byd();
            }

            /// <summary>
            /// BuildFields lists only samples whose Caption is zZ.
            /// </summary>
            internal bool IsLinked(Sample sample) {
                return sample.Caption == Resources.Strings.zZ();
            }

            internal string GetColumnName(Record record) {
                return record.Name;
            }

            /// <summary>
            /// Records with a non-empty Detail expression; these are the only records
            /// BuildDependencyMap gives dependencies.
            /// </summary>
            internal bool HasDefault(Record record) {
                return record.Detail.Length > 0;
            }
        }

        /// <summary>
        /// Carries the bracketed name into the candidate search, where the comparison ignores case.
        /// </summary>
        private sealed class NameMatcher {
            public string ExpectedName;

            public NameMatcher() {
            }

            internal bool Matches(string name) {
                return string.Equals(name, ExpectedName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Selects names strictly longer than Term that contain it, ignoring case, so ContainsTerm
        /// never masks Term itself. With Term "rate", "ratemax" qualifies and "rate" does not. Term
        /// must be set before use.
        /// </summary>
        private sealed class SubstringMatcher {
            public string Term;

            public SubstringMatcher() {
            }

            internal bool ContainsTerm(string name) {
                return name.Length > Term.Length && name.IndexOf(Term, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Shared state of one BuildValidation call: the settings, the ImportState being filled and
        /// the flag map. AvailableFlags is assigned after construction, so the flag predicates may
        /// run only once it is set.
        /// </summary>
        private sealed class ValidationContext {
            public ChartSettings Source;
            public ImportState Result;
            public Dictionary<string, bool> AvailableFlags;

            public ValidationContext() {
            }

            /// <summary>
            /// A series enters the base graph only if it is shown, has Pattern zZ and is matched to
            /// a total by IsValueMatch.
            /// </summary>
            internal bool IsUsableVariant(SeriesConfig series) {
                return series.IsShown && series.Pattern == Resources.Strings.zZ() && QueryHelpers.IsValueMatch(Source, series);
            }

            /// <summary>
            /// True only for a name that is present with a true flag; unknown names count as false.
            /// IsFlaggedKey applies the same test.
            /// </summary>
            internal bool IsFlagged(string name) {
                bool flag;
                return AvailableFlags.TryGetValue(name, out flag) && flag;
            }

            internal bool IsFlaggedKey(string name) {
                bool flag;
                return AvailableFlags.TryGetValue(name, out flag) && flag;
            }

            /// <summary>
            /// Indexes the map directly and throws KeyNotFoundException for an unknown name.
            /// Callers pass only names drawn from the flag keys.
            /// </summary>
            internal bool GetFlag(string name) {
                return AvailableFlags[name];
            }

            /// <summary>
            /// A name counts as special when the unit whose prefix matches it has Symbol BpN. If no
            /// unit matches, or that unit's Symbol is null, the entry with that title decides
            /// through its Footer. A name found in neither gives false.
            /// </summary>
            internal bool IsSpecialKey(string name) {
                NameFinder finder = new NameFinder();
                finder.SearchName = name;
                string kind = Source.Units.FirstOrDefault(new Func<UnitCatalog, bool>(finder.MatchesName))?.Symbol ?? Source.Entries?.FirstOrDefault(new Func<DisplayOptions, bool>(finder.MatchesSetting))?.Footer;
                return kind == Resources.Strings.BpN();
            }
        }

        /// <summary>
        /// Per-unit error sink bound to the unit's trimmed key and to the shared context.
        /// </summary>
        private sealed class ErrorReporter {
            public string Key;
            public ValidationContext Owner;

            public ErrorReporter() {
            }

            /// <summary>
            /// HeaderMap keeps only the first error per key, while Warnings receives every message,
            /// prefixed with RB, the key and qS.
            /// </summary>
            internal void AddError(string message) {
                if (!Owner.Result.HeaderMap.ContainsKey(Key))
                {
                    Owner.Result.HeaderMap[Key] = message;
                }
                Owner.Result.Warnings.Add(Resources.Strings.RB() + Key + Resources.Strings.qS() + message);
            }

            /// <summary>
            /// Excludes the unit's own key, ignoring case, from the names its expression may use.
            /// </summary>
            internal bool IsOtherName(string name) {
                return !string.Equals(name, Key, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Holds the target line found by Header; the field is filled directly through the out
        /// argument of TryGetValue.
        /// </summary>
        private sealed class TargetMatcher {
            public ParsedLine Target;

            public TargetMatcher() {
            }

            /// <summary>
            /// Finds the sector behind a sector line by comparing the sector's Key with the line's
            /// Marker ordinally.
            /// </summary>
            internal bool MatchesTarget(SectorConfig sector) {
                return sector.Key == Target.Marker;
            }
        }

        /// <summary>
        /// Looks up a referenced name among unit prefixes and entry titles, ignoring case, for
        /// IsSpecialKey.
        /// </summary>
        private sealed class NameFinder {
            public string SearchName;

            public NameFinder() {
            }

            internal bool MatchesName(UnitCatalog unit) {
                return string.Equals(unit.Prefix, SearchName, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesSetting(DisplayOptions entry) {
                return string.Equals(entry.Title, SearchName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Finds a target unit whose Prefix equals the Candidate's Prefix, ignoring case, for
        /// MergeItems.
        /// </summary>
        private sealed class DuplicateFinder {
            public UnitCatalog Candidate;

            public DuplicateFinder() {
            }

            internal bool SameName(UnitCatalog unit) {
                return string.Equals(unit.Prefix, Candidate.Prefix, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Holds excludedName for BuildFields and caches the predicate built from it in
        /// ExcludeFilter.
        /// </summary>
        private sealed class ColumnNameFilter {
            public string ExcludedName;
            public Func<Record, bool> ExcludeFilter;

            public ColumnNameFilter() {
            }

            internal bool IsCandidateColumn(Record record) {
                return !record.IsHidden && !string.Equals(record.Name, ExcludedName, StringComparison.OrdinalIgnoreCase) && (record.Kind == Resources.Strings.asr() || record.Kind == Resources.Strings.BpN() || record.Kind == Resources.Strings.WM());
            }
        }

        /// <summary>
        /// Matches a field by exact, ordinal Header equality, unlike the case-insensitive name
        /// matching used elsewhere.
        /// </summary>
        private sealed class KeyMatcher {
            public string TargetKey;

            public KeyMatcher() {
            }

            internal bool HasKey(ParsedLine line) {
                return line.Header == TargetKey;
            }
        }

        /// <summary>
        /// Removes the record's own name from its candidate list using ordinal comparison, so a
        /// name differing only in letter case stays a candidate.
        /// </summary>
        private sealed class OtherColumnFilter {
            public Record ColumnRef;

            public OtherColumnFilter() {
            }

            internal bool IsOtherColumn(string name) {
                return name != ColumnRef.Name;
            }
        }

        /// <summary>
        /// Search state for FindCycle: Path is the current chain from Start, Visited holds the
        /// nodes already entered, and Found holds the cycle text or null.
        /// </summary>
        private struct ResolutionState {
            public List<string> Path;
            public Dictionary<string, List<string>> Graph;
            public string Start;
            public string Found;
            public HashSet<string> Visited;
        }
    }
}
