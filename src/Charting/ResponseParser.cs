/*
 * Turns a free-form text reply into a ChartSettings object. ExtractJsonObject cuts the first
 * balanced JSON object out of the text, ParseForecast deserializes it into a tree of dictionaries
 * and lists, and BuildRecord walks that tree one section at a time. BuildRecord records problems
 * as readable warnings in settings.Tags and does not throw or stop. The nested parsers
 * (ParseSector, ParseLengthSettings, ParseDataNode, ReadPointList) reject a malformed part by
 * returning null, and ValidateTrack applies the dimension rules for each theme. The Get* helpers
 * read loosely typed values and clamp strings, numbers and vectors to fixed limits. The static
 * tables at the end pair keys with display values by position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Catalog;
using Strings = Resources.Strings;

namespace Charting
{
    /// <summary>
    /// Stateless: the only shared data are the static readonly tables at the bottom, which are
    /// built once and never written by these methods.
    /// </summary>
    internal static class ResponseParser
    {
        /// <summary>
        /// Does a linear search of localizedKeys and returns the entry at the same index in
        /// localizedValues, so both arrays must keep the same order and length. Unknown keys come
        /// back unchanged. Every value returned by MatchLocalizedKey is one of localizedKeys, so
        /// passing its result here always finds a translation.
        /// </summary>
        public static string Localize(string key)
        {
            int index = Array.IndexOf(localizedKeys, key);
            if (index < 0)
                return key;
            return localizedValues[index];
        }

        /// <summary>
        /// Works like Localize but over the conditionKeys/conditionValues pair. Every result of
        /// MapCondition is one of conditionKeys, so it always translates.
        /// </summary>
        public static string LocalizeAlt(string key)
        {
            int index = Array.IndexOf(conditionKeys, key);
            if (index < 0)
                return key;
            return conditionValues[index];
        }

        /// <summary>
        /// Returns null for null or blank text, for text without a '{', and for text whose braces
        /// never balance. Example: for the input Answer: {"a":"}"} done, it returns {"a":"}"},
        /// because the brace inside the quoted string is not counted.
        /// </summary>
        public static string ExtractJsonObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            string body = text.Trim();
            // A section marker only narrows the search when a newline follows it and a second
            // marker appears after that newline. Even then, the enclosed text is used only if it
            // starts with Strings.BTU(); otherwise the whole trimmed text is scanned.
            int fence = body.IndexOf(Strings.SectionMarker(), StringComparison.Ordinal);
            if (fence >= 0)
            {
                int lineEnd = body.IndexOf('\n', fence);
                // The search for the closing marker starts at the newline, so the opening marker
                // cannot match itself.
                int closing = lineEnd >= 0 ? body.IndexOf(Strings.SectionMarker(), lineEnd, StringComparison.Ordinal) : -1;
                if (lineEnd >= 0 && closing > lineEnd)
                {
                    string inner = body.Substring(lineEnd + 1, closing - lineEnd - 1).Trim();
                    if (inner.StartsWith(Strings.BTU()))
                        body = inner;
                }
            }

            // Anything before the first '{' is ignored, including text outside the marked section
            // when no section was taken.
            int start = body.IndexOf('{');
            if (start < 0)
                return null;

            int depth = 0;
            bool inString = false;
            bool escaped = false;
            // Counts brace depth while tracking whether the scan is inside a string. A backslash
            // inside a string makes the next character be skipped, so an escaped quote does not
            // end the string. Braces inside strings never change the depth.
            for (int index = start; index < body.Length; index++)
            {
                char character = body[index];
                if (inString)
                {
                    if (escaped)
                        escaped = false;
                    else if (character == '\\')
                        escaped = true;
                    else if (character == '"')
                        inString = false;
                }
                else if (character == '"')
                {
                    inString = true;
                }
                else if (character == '{')
                {
                    depth++;
                }
                else if (character == '}')
                {
                    depth--;
                    // Returns as soon as the first object closes, so any trailing text or second
                    // object is dropped. Example: for {"x":{}} {"y":1}, depth goes 1, 2, 1, 0 and
                    // only {"x":{}} is returned.
                    if (depth == 0)
                        return body.Substring(start, index - start + 1);
                }
            }
            // Reached when the text ends before the braces balance, for example a reply cut off
            // mid-object.
            return null;
        }

        /// <summary>
        /// Has three failure paths that return null with error set: no object found,
        /// deserialization threw, or the result is not a dictionary. Otherwise it returns whatever
        /// BuildRecord gives back. BuildRecord can return settings and set error at the same time,
        /// so callers must check both values.
        /// </summary>
        public static ChartSettings ParseForecast(string text, out string error, bool detailed = false)
        {
            error = null;
            string json = ExtractJsonObject(text);
            if (json == null)
            {
                // Picks between two messages depending on whether the raw text contains
                // Strings.BTU(), so an unbalanced or broken block is reported apart from a reply
                // with no such content.
                error = text != null && text.Contains(Strings.BTU()) ? Strings.BTV() : Strings.BTu();
                return null;
            }

            Dictionary<string, object> root;
            try
            {
                var serializer = new Hydraulics.JsonSerializer();
                // The limits passed to the serializer are 16777216 (2^24) for input length and 64
                // for nesting depth. The nesting limit also bounds how deep the recursion in
                // ParseDataNode can go.
                serializer.SetMaxJsonLength(16777216);
                serializer.SetMaxRecursionDepth(64);
                // The 'as' cast turns any non-dictionary result into null, which the check below
                // reports.
                root = serializer.Deserialize(json) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                // The exception message is cut to 200 characters, plus the TruncateText suffix.
                error = Strings.BgO() + TruncateText(ex.Message, 200);
                return null;
            }

            if (root == null)
            {
                error = Strings.BTv();
                return null;
            }
            return BuildRecord(root, out error, detailed);
        }

        /// <summary>
        /// Builds the settings from an already-deserialized tree, reading each section on its own
        /// so a bad section does not stop the others. Item counts are capped at 30 names, 30
        /// colors, 250 sectors, 40 series and 60 units. error is set only when no sector survives,
        /// and the settings object is returned even then.
        /// </summary>
        public static ChartSettings BuildRecord(Dictionary<string, object> root, out string error, bool detailed = false)
        {
            error = null;
            var settings = new ChartSettings();
            // GetString returns null for missing or blank values, so the ?? fallbacks here also
            // replace whitespace-only input.
            settings.DefaultName = GetString(root, Strings.akK(), 120) ?? Strings.q();
            settings.DefaultCode = GetString(root, Strings.wm(), 600) ?? Strings.q();
            settings.Notes = GetString(root, Strings.BTW(), 20) ?? Strings.q();
            settings.IsEnabled = GetBool(root, Strings.BTw()).GetValueOrDefault();

            // The currency text is normalized first (lower case, no accents, underscores), and
            // then MatchLocalizedKey maps it to a canonical key. MatchLocalizedKey adds a warning
            // to Tags when nothing matches.
            string currency = NormalizeKey(GetString(root, Strings.aAi(), 60) ?? Strings.q());
            settings.CurrencyCode = MatchLocalizedKey(currency, settings.Tags);

            string directionText = GetString(root, Strings.BTX(), 30) ?? Strings.q();
            // Matches the text case-insensitively against directionNames and stores the table's
            // own spelling. Zero-length entries are skipped so they can never match.
            settings.Description = directionNames.FirstOrDefault(
                name => name.Length > 0 && string.Equals(name, directionText, StringComparison.OrdinalIgnoreCase)) ?? Strings.q();
            // Unrecognized direction text is kept only as a warning, and Description stays empty.
            if (directionText.Length > 0 && settings.Description.Length == 0)
                settings.Tags.Add(Strings.BTx() + TruncateText(directionText, 30) + Strings.BTY());

            // When the key is missing, Source keeps whatever value the ChartSettings constructor
            // gave it.
            settings.Source = GetString(root, Strings.BTy(), 80) ?? settings.Source;

            var range = GetObject(root, Strings.BTZ());
            if (range != null)
            {
                // Each range value must be finite and within ±50000; otherwise it becomes null.
                settings.MinValue = GetBoundedDouble(range, Strings.BNQ());
                settings.MaxValue = GetBoundedDouble(range, Strings.BOk());
                settings.StepSize = GetBoundedDouble(range, Strings.BNP());
            }

            var header = GetObject(root, Strings.BTz());
            if (header != null)
            {
                // Title and Subtitle have no fallback here and may stay null.
                settings.Title = GetString(header, Strings.wm(), 120);
                settings.Threshold = GetBoundedDouble(header, Strings.BNE());
                settings.Subtitle = GetString(header, Strings.BCs(), 30);
            }

            object metadataValue;
            // Metadata and Options are replaced only when the JSON value is an object; the
            // deserialized dictionary is assigned by reference.
            if (root.TryGetValue(Strings.BtA(), out metadataValue))
            {
                var metadata = metadataValue as Dictionary<string, object>;
                if (metadata != null)
                    settings.Metadata = metadata;
            }

            object optionsValue;
            if (root.TryGetValue(Strings.Bta(), out optionsValue))
            {
                var options = optionsValue as Dictionary<string, object>;
                if (options != null)
                    settings.Options = options;
            }

            // Only the first 30 list items are examined. Non-strings and blanks among them are
            // skipped, so fewer than 30 names may be added.
            foreach (object item in GetList(root, Strings.BHb()).Take(30))
            {
                string name = item as string;
                if (!string.IsNullOrWhiteSpace(name))
                    settings.Names.Add(TruncateText(name.Trim(), 300));
            }

            // colorIndex counts only dictionary entries. The 31st dictionary triggers the limit
            // warning and ends the loop. Unnamed entries get Strings.Df() plus their index, so the
            // third unnamed color gets Df() followed by 3.
            int colorIndex = 0;
            foreach (object item in GetList(root, Strings.BtB()))
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null)
                    continue;
                if (++colorIndex > 30)
                {
                    settings.Tags.Add(Strings.Brd() + 30 + Strings.Btb());
                    break;
                }

                var color = new HexColor
                {
                    Name = GetString(entry, Strings.Bgr(), 40) ?? Strings.Df() + colorIndex,
                    DisplayName = GetString(entry, Strings.akK(), 60) ?? Strings.q(),
                    HexValue = NormalizeHexColor(GetString(entry, Strings.Bej(), 12))
                };
                if (color.DisplayName.Length == 0)
                    color.DisplayName = color.Name;
                // Order is clamped to 0..100 with a default of 0. LineWidth is clamped to 0..128
                // with a default of 30. The int cast truncates, so 12.9 becomes 12.
                color.Order = (int)Math.Max(0d, Math.Min(100d, GetDouble(entry, Strings.BtC()).GetValueOrDefault()));
                color.LineWidth = (int)Math.Max(0d, Math.Min(128d, GetDouble(entry, Strings.Btc()).GetValueOrDefault(30d)));
                // A color whose name is already present is dropped, so the first definition wins.
                if (settings.FindColor(color.Name) == null)
                    settings.Colors.Add(color);
            }

            // sectorIndex counts every list item, including non-objects, so warnings refer to the
            // item's position in the source list. Rejected sectors do not count toward the 250
            // limit.
            int sectorIndex = 0;
            foreach (object item in GetList(root, Strings.BtD()))
            {
                sectorIndex++;
                var entry = item as Dictionary<string, object>;
                if (entry == null)
                {
                    settings.Tags.Add(Strings.Btd() + sectorIndex + Strings.BtE());
                    continue;
                }
                if (settings.Sectors.Count >= 250)
                {
                    settings.Tags.Add(Strings.Brd() + 250 + Strings.Bte());
                    break;
                }

                string problem;
                SectorConfig sector = ParseSector(entry, sectorIndex, out problem, settings.Tags);
                if (sector == null)
                {
                    settings.Tags.Add(Strings.Btd() + sectorIndex + Strings.eF()
                        + (GetString(entry, Strings.akK(), 60) ?? GetString(entry, Strings.Bgr(), 40) ?? Strings.Ke())
                        + Strings.IM() + problem + Strings.BtF());
                    continue;
                }

                if (problem != null)
                    settings.Tags.Add(Strings.Btf() + sector.Heading + Strings.qS() + problem);
                // A repeated Key gets Strings.S() plus the position appended. For example, a
                // second sector keyed a at position 5 becomes a followed by S() and 5.
                if (settings.Sectors.Any(existing => existing.Key == sector.Key))
                    sector.Key = sector.Key + Strings.S() + sectorIndex;
                // A Kind with no matching color gets a placeholder color carrying only its name.
                // Later sectors of the same kind then find it and do not warn again.
                if (sector.Kind.Length > 0 && settings.FindColor(sector.Kind) == null)
                {
                    settings.Tags.Add(Strings.Btf() + sector.Heading + Strings.BtG() + TruncateText(sector.Kind, 30) + Strings.Btg());
                    settings.Colors.Add(new HexColor { Name = sector.Kind, DisplayName = sector.Kind });
                }
                settings.Sectors.Add(sector);
            }

            // seriesIndex counts every item, so default titles such as hS() followed by 3 reflect
            // list position even when earlier items were skipped.
            int seriesIndex = 0;
            foreach (object item in GetList(root, Strings.BRu()))
            {
                seriesIndex++;
                var entry = item as Dictionary<string, object>;
                if (entry == null)
                    continue;
                if (settings.Series.Count >= 40)
                {
                    settings.Tags.Add(Strings.Brd() + 40 + Strings.BtH());
                    break;
                }

                var series = new SeriesConfig { Title = GetString(entry, Strings.Bgr(), 20) ?? Strings.hS() + seriesIndex };
                // Pattern can only be BpL() (when the normalized text starts with Bth()) or zZ();
                // zZ() is also the default.
                series.Pattern = NormalizeKey(GetString(entry, Strings.SO(), 20) ?? Strings.zZ()).StartsWith(Strings.Bth())
                    ? Strings.BpL()
                    : Strings.zZ();
                series.Legend = GetString(entry, Strings.BPi(), 40) ?? Strings.q();
                series.Caption = GetString(entry, Strings.wm(), 120) ?? Strings.q();

                // The key is read as text first. If that yields nothing, the same key is read as a
                // number formatted with the invariant culture, and finally the value falls back to
                // Strings.q().
                string tooltip = GetString(entry, Strings.BTe(), 20);
                if (tooltip == null)
                {
                    double? number = GetDouble(entry, Strings.BTe());
                    tooltip = number.HasValue ? number.Value.ToString(Invariant) : Strings.q();
                }
                series.Tooltip = tooltip;

                // A BpL() pattern forces the axis to BpL(). Otherwise the text is normalized and
                // mapped with MapCondition, which always returns one of conditionKeys.
                series.Axis = series.Pattern == Strings.BpL()
                    ? Strings.BpL()
                    : MapCondition(NormalizeKey(GetString(entry, Strings.aTd(), 40) ?? Strings.q()));

                // BtI sets MaxLimit when present. Without it, Zc fills MaxLimit in normal mode,
                // while in detailed mode Zc feeds MinLimit instead and MaxLimit stays null.
                double? maxLimit = GetBoundedDouble(entry, Strings.BtI());
                if (maxLimit.HasValue)
                    series.MaxLimit = maxLimit;
                else
                    series.MaxLimit = detailed ? null : GetBoundedDouble(entry, Strings.Zc());

                if (detailed)
                {
                    series.MinLimit = GetBoundedDouble(entry, Strings.Zc());
                    series.IsShown = GetBool(entry, Strings.Bti()).GetValueOrDefault(true);
                }
                // A non-positive MinLimit is treated as absent.
                if (series.MinLimit.HasValue && series.MinLimit.Value <= 0d)
                    series.MinLimit = null;

                double[] bounds = GetVector3(entry, Strings.BtJ());
                double[] orientation = GetVector3(entry, Strings.Btj());
                // When Appearance parses, bounds default to the origin, and a missing or near-zero
                // orientation is replaced by the vector Codec.vetorDirecao returns for
                // Appearance.Prefix.
                series.Appearance = ParseLengthSettings(GetObject(entry, Strings.BtK()));
                if (series.Appearance != null)
                {
                    Vector3 axis = Codec.vetorDirecao(series.Appearance.Prefix);
                    bounds = bounds ?? new double[3];
                    if (orientation == null || VectorLength(orientation) < 1e-06)
                        orientation = new double[] { axis.X, axis.Y, axis.Z };
                }

                // A series is kept only with both bounds and an orientation longer than 1e-06;
                // otherwise one warning names the missing part and the series is dropped.
                if (bounds == null)
                {
                    settings.Tags.Add(Strings.aoh() + series.Title + Strings.Btk());
                }
                else if (orientation == null || VectorLength(orientation) < 1e-06)
                {
                    settings.Tags.Add(Strings.aoh() + series.Title + Strings.BtL());
                }
                else
                {
                    series.Bounds = bounds;
                    // The length check above guarantees that NormalizeVector never divides by a
                    // near-zero length here.
                    series.DefaultValues = NormalizeVector(orientation);
                    double[] data = GetVector3(entry, Strings.Btj());
                    if (data != null && VectorLength(data) > 1e-06)
                        series.Data = NormalizeVector(data);
                    // Values above ±50000 are first rejected as null and so become 0; everything
                    // else is clamped to 0..500.
                    series.Smoothing = Math.Max(0d, Math.Min(500d, GetBoundedDouble(entry, Strings.Btl()).GetValueOrDefault()));
                    // Duplicate titles are renamed using the same suffix scheme as sector keys.
                    if (settings.Series.Any(existing => existing.Title == series.Title))
                        series.Title = series.Title + Strings.S() + seriesIndex;
                    settings.Series.Add(series);
                }
            }

            // The 60-unit limit is checked before each entry, and non-object entries are skipped
            // without counting.
            foreach (object item in GetList(root, Strings.BRt()))
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null)
                    continue;
                if (settings.Units.Count >= 60)
                    break;

                string prefix = GetString(entry, Strings.akK(), 80);
                // The prefix must be non-blank and contain none of the characters in
                // Strings.Bpm(); entries that fail are skipped silently.
                if (string.IsNullOrWhiteSpace(prefix) || prefix.IndexOfAny(Strings.Bpm().ToCharArray()) >= 0)
                    continue;

                string symbol = UnitCatalog.ClassifyUnit(GetString(entry, Strings.SO(), 30));
                // The caption is read raw rather than through GetString, so it is not trimmed or
                // cut at GetString's limit. Non-string values are converted with the invariant
                // culture before the 200-character cut.
                object rawCaption = entry.ContainsKey(Strings.BPO()) ? entry[Strings.BPO()] : null;
                string caption;
                if (rawCaption != null)
                    caption = rawCaption as string ?? Convert.ToString(rawCaption, Invariant);
                else
                    caption = Strings.q();

                // Prefixes are compared case-insensitively, so the first entry for a prefix wins.
                if (settings.Units.Any(unit => string.Equals(unit.Prefix, prefix, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var unitEntry = new UnitCatalog { Prefix = prefix.Trim(), Symbol = symbol, Caption = TruncateText(caption, 200) };
                unitEntry.IsDerived = GetBool(entry, Strings.BRv()).GetValueOrDefault();
                // An explicit tooltip wins. Otherwise the tooltip is empty for the three symbol
                // kinds RJ(), WM() and BpN(), and for other symbols it is the symbol's normalized
                // unit. The result is always cut to 20 characters.
                unitEntry.Tooltip = TruncateText(GetString(entry, Strings.akJ(), 20)
                    ?? (symbol == Strings.RJ() || symbol == Strings.WM() || symbol == Strings.BpN() ? Strings.q() : UnitCatalog.NormalizeUnit(symbol)), 20);
                unitEntry.ShortName = TruncateText(GetString(entry, Strings.BCs(), 120) ?? GetString(entry, Strings.Blr(), 120) ?? Strings.q(), 120);
                unitEntry.LongName = TruncateText(GetString(entry, Strings.BtM(), 160) ?? Strings.q(), 160);
                unitEntry.DefaultUnit = TruncateText(GetString(entry, Strings.BPR(), 400) ?? Strings.q(), 400);
                unitEntry.Category = QueryHelpers.ToCanonicalName(GetString(entry, Strings.yU(), 40));
                unitEntry.IsLinear = GetBool(entry, Strings.Btm()).GetValueOrDefault();
                settings.Units.Add(unitEntry);
            }

            // Codec.ResolverAncoragens receives the finished settings, so it must run after all
            // sectors and series are collected. It is called only when some sector has a Style or
            // some series has an Appearance, and each string it returns becomes a warning.
            if (settings.Sectors.Any(sector => sector.Style != null) || settings.Series.Any(series => series.Appearance != null))
            {
                foreach (string warning in Codec.ResolverAncoragens(settings))
                    settings.Tags.Add(Strings.BtN() + warning);
            }

            // An empty sector list is the only condition that sets error here. The first warning,
            // if any, is appended as the likely cause.
            if (settings.Sectors.Count == 0)
            {
                error = Strings.Btn() + (settings.Tags.Count > 0
                    ? Strings.eF() + settings.Tags[0] + Strings.dt()
                    : Strings.q());
            }
            return settings;
        }

        /// <summary>
        /// Returns null when the source is missing, when no title is found (BtO is tried, then
        /// Bto), or when Codec.NormalizarDirecao returns null for the prefix. MinMm and MaxMm are
        /// clamped to 0..1, ScaleFactor above ±50000 becomes 0, and StepMm and NominalMm are not
        /// clamped.
        /// </summary>
        private static LengthSettings ParseLengthSettings(Dictionary<string, object> source)
        {
            if (source == null)
                return null;

            string title = GetString(source, Strings.BtO(), 40) ?? GetString(source, Strings.Bto(), 40);
            string prefix = Codec.NormalizarDirecao(GetString(source, Strings.BtP(), 30));
            if (string.IsNullOrWhiteSpace(title) || prefix == null)
                return null;

            var settings = new LengthSettings
            {
                Title = title.Trim(),
                Prefix = prefix,
                MinMm = GetDouble(source, Strings.Btp()),
                MaxMm = GetDouble(source, Strings.afO()),
                StepMm = GetDouble(source, Strings.BtQ()),
                NominalMm = GetDouble(source, Strings.Btq()),
                ScaleFactor = GetDouble(source, Strings.BtR()).GetValueOrDefault(),
                IsEnabled = GetBool(source, Strings.wA()).GetValueOrDefault()
            };

            string suffix = Codec.normalizarPadraoNomenclatura(GetString(source, Strings.Btr(), 20) ?? Strings.q());
            // Suffix can only be Bnk() or BNz(). Bnk() is chosen when the normalized text starts
            // with BtS() or Bts(), or equals BtT().
            settings.Suffix = suffix.StartsWith(Strings.BtS()) || suffix.StartsWith(Strings.Bts()) || suffix == Strings.BtT()
                ? Strings.Bnk()
                : Strings.BNz();

            if (settings.MinMm.HasValue)
                settings.MinMm = Math.Max(0d, Math.Min(1d, settings.MinMm.Value));
            if (settings.MaxMm.HasValue)
                settings.MaxMm = Math.Max(0d, Math.Min(1d, settings.MaxMm.Value));
            if (Math.Abs(settings.ScaleFactor) > 50000d)
                settings.ScaleFactor = 0d;
            return settings;
        }

        /// <summary>
        /// Returns null with error set whenever the sector is rejected, and a sector with error
        /// left null otherwise. warnings may be null; messages that do not reject the sector are
        /// then discarded.
        /// </summary>
        private static SectorConfig ParseSector(Dictionary<string, object> source, int index, out string error, List<string> warnings = null)
        {
            error = null;
            string theme = NormalizeKey(GetString(source, Strings.SO(), 30) ?? Strings.q());
            // Maps alias spellings to canonical themes. The pairs Btt()/BtU() and Btx()/rz() each
            // collapse to one theme, and any other text passes through unchanged to the KnownKeys
            // check.
            theme = theme == Strings.Btt() || theme == Strings.BtU() ? Strings.aTH()
                : theme == Strings.Btu() ? Strings.BnL()
                : theme == Strings.BtV() ? Strings.Bns()
                : theme == Strings.Btv() ? Strings.BnM()
                : theme == Strings.BtW() ? Strings.Bpb()
                : theme == Strings.Btw() ? Strings.BnT()
                : theme == Strings.BtX() ? Strings.Tx()
                : theme == Strings.Btx() || theme == Strings.rz() ? Strings.BTT()
                : theme;

            if (!SectorConfig.KnownKeys.Contains(theme))
            {
                error = Strings.Brk() + TruncateText(theme, 30) + Strings.BtY();
                return null;
            }

            var sector = new SectorConfig { Theme = theme, Remarks = Strings.Bty() };
            // A missing key defaults to azN() plus the position, and a missing heading reuses the
            // key.
            sector.Key = GetString(source, Strings.Bgr(), 40) ?? Strings.azN() + index;
            sector.Heading = GetString(source, Strings.akK(), 80) ?? sector.Key;
            sector.Kind = GetString(source, Strings.SP(), 40) ?? Strings.q();
            sector.IsVoid = GetBool(source, Strings.aMl()).GetValueOrDefault();
            sector.IsOpen = GetBool(source, Strings.Bti()).GetValueOrDefault(true);
            // Missing vectors become zeros. A single minimum beyond ±50000, or a single maximum
            // beyond ±3600, rejects the whole sector.
            sector.Minimums = GetVector3(source, Strings.BtJ()) ?? new double[3];
            sector.Maximums = GetVector3(source, Strings.BtZ()) ?? new double[3];
            if (sector.Minimums.Any(value => Math.Abs(value) > 50000d) || sector.Maximums.Any(value => Math.Abs(value) > 3600d))
            {
                error = Strings.Btz();
                return null;
            }

            // Keys are normalized and non-numeric values dropped. Keys that become equal after
            // normalization overwrite one another: Max Width and max-width both become max_width,
            // and the later one wins.
            var values = GetObject(source, Strings.BPe());
            if (values != null)
            {
                foreach (KeyValuePair<string, object> pair in values)
                {
                    double? number = ToNumber(pair.Value);
                    if (number.HasValue)
                        sector.Values[NormalizeKey(pair.Key)] = number.Value;
                }
            }

            sector.Radius = Math.Max(0d, GetBoundedDouble(source, Strings.Bpf()).GetValueOrDefault());
            sector.Comment = GetString(source, Strings.BUA(), 60);
            sector.Outer = ParseDataNode(GetObject(source, Strings.BUa()));
            sector.Inner = ParseDataNode(GetObject(source, Strings.BNN()));
            // Sectors of the BnT() theme fall back to the Bnh key when BUa yields no usable outer
            // node.
            if (theme == Strings.BnT() && sector.Outer == null)
                sector.Outer = ParseDataNode(GetObject(source, Strings.Bnh()));
            sector.Middle = ParseDataNode(GetObject(source, Strings.BUB()));

            var segments = GetObject(source, Strings.BUb());
            if (segments != null)
            {
                sector.Segments = ReadPointList(segments, Strings.BUC());
                sector.StartAngle = Math.Max(0d, GetBoundedDouble(segments, Strings.BpG()).GetValueOrDefault());
            }

            sector.SweepAngle = GetBoundedDouble(source, Strings.Bpg()).GetValueOrDefault();
            double? spacing = GetBoundedDouble(source, Strings.BpH());
            // Spacing is taken from the top-level BpH value, then from the BNP entry of the values
            // map, then 0. For BnT(), a non-positive result tries the top-level BNP key as well.
            sector.Spacing = spacing.HasValue
                ? spacing.Value
                : sector.HasValue(Strings.BNP()) ? sector.GetValue(Strings.BNP(), 0d) : 0d;
            if (theme == Strings.BnT() && sector.Spacing <= 0d)
                sector.Spacing = GetBoundedDouble(source, Strings.BNP()).GetValueOrDefault();
            sector.Ratio = GetDouble(source, Strings.Bph()).GetValueOrDefault();
            sector.FullCircle = GetDouble(source, Strings.BpI()).GetValueOrDefault(360d);

            // The raw style object is examined even when ParseLengthSettings rejects it and Style
            // ends up null.
            var style = GetObject(source, Strings.BtK());
            sector.Style = ParseLengthSettings(style);
            if (style != null)
            {
                double[] styleMaximums = GetVector3(style, Strings.BtZ());
                if (styleMaximums != null && styleMaximums.All(value => Math.Abs(value) <= 3600d))
                {
                    // Style maximums replace the sector's only when the sector gave none or all of
                    // its maximums are within 1e-09 of zero. A warning records whether the
                    // replacement happened.
                    bool replace = GetVector3(source, Strings.BtZ()) == null || sector.Maximums.All(value => Math.Abs(value) < 1e-09);
                    if (replace)
                        sector.Maximums = styleMaximums;
                    warnings?.Add(Strings.Btf() + sector.Heading + Strings.BUc() + (replace ? Strings.BUd() : Strings.BUD()));
                }

                // Keys are compared after NormalizeKey, so a style key counts as known only when
                // its normalized form equals an entry of KnownStyleKeys.
                List<string> unknownKeys = style.Keys.Where(key => !KnownStyleKeys.Contains(NormalizeKey(key))).ToList();
                if (unknownKeys.Count > 0)
                {
                    warnings?.Add(Strings.Btf() + sector.Heading + Strings.BUE()
                        + string.Join(Strings.dr(), unknownKeys.Select(key => TruncateText(key, 20))) + Strings.BUe());
                }
            }

            var layout = GetObject(source, Strings.BUF());
            if (layout != null)
            {
                // The count defaults to 1 and uses Math.Round's round-half-to-even, so 2.5 gives
                // 2. A count of 1 or less creates no layout, and larger counts are stored capped
                // at 36, with a warning above 36.
                int count = (int)Math.Round(GetDouble(layout, Strings.aEa()).GetValueOrDefault(1d));
                if (count > 1)
                {
                    sector.Layout = new RadialLayout
                    {
                        Count = Math.Min(count, 36),
                        Span = GetDouble(layout, Strings.Tw()).GetValueOrDefault(360d),
                        Mode = NormalizeKey(GetString(layout, Strings.Blq(), 4) ?? Strings.q()),
                        Positions = GetVector3(layout, Strings.BNz())
                    };
                }
                if (count > 36)
                    warnings?.Add(Strings.Btf() + sector.Heading + Strings.BUf() + count + Strings.BUG());
            }

            // Validation runs last, on the fully populated sector, because its rules read Values,
            // Outer, Inner, Middle, Segments, Spacing and the angles.
            string problem = ValidateTrack(sector);
            if (problem != null)
            {
                error = problem;
                return null;
            }
            return sector;
        }

        /// <summary>
        /// Returns a message for the first rule the sector breaks, or null when it passes or its
        /// theme has no rules here. Dimensions come from the sector's Values map.
        /// </summary>
        public static string ValidateTrack(SectorConfig sector)
        {
            // A dimension counts only when present and within 0.5..50000 inclusive, so 0.4 fails
            // and 0.5 passes.
            bool HasDimension(string key)
            {
                return sector.HasValue(key) && sector.GetValue(key, 0d) >= 0.5 && sector.GetValue(key, 0d) <= 50000d;
            }

            string theme = sector.Theme;
            if (theme == Strings.aTH())
            {
                if (!(HasDimension(Strings.BNQ()) && HasDimension(Strings.BOk()) && HasDimension(Strings.BNP())))
                    return Strings.BUg();
            }
            else if (theme == Strings.BnL())
            {
                if (!(HasDimension(Strings.BNo()) && HasDimension(Strings.BNP())))
                    return Strings.BUH();
            }
            else if (theme == Strings.zZ())
            {
                if (!HasDimension(Strings.BNo()) || !HasDimension(Strings.BNP()))
                    return Strings.BUh();
                // BUI must be more than 1 below BNo: with BNo at 10, a BUI of 9 fails and 8.9
                // passes.
                if (sector.HasValue(Strings.BUI()) && sector.GetValue(Strings.BUI(), 0d) >= sector.GetValue(Strings.BNo(), 0d) - 1d)
                    return Strings.BUi();
            }
            else if (theme == Strings.Bnl())
            {
                // Requires BNP and at least one positive value among BUJ and BUj; the next check
                // then rejects either one being negative.
                if (!HasDimension(Strings.BNP())
                    || (!(sector.GetValue(Strings.BUJ(), 0d) > 0d) && !(sector.GetValue(Strings.BUj(), 0d) > 0d)))
                    return Strings.BUK();
                if (sector.GetValue(Strings.BUJ(), 0d) < 0d || sector.GetValue(Strings.BUj(), 0d) < 0d)
                    return Strings.BUk();
            }
            else if (theme == Strings.Tx())
            {
                if (!HasDimension(Strings.BNo()))
                    return Strings.BUL();
            }
            else if (theme == Strings.BTT())
            {
                if (!HasDimension(Strings.BUl()) || !HasDimension(Strings.BUM()))
                    return Strings.BUm();
                // BUM must be strictly less than BUl; equal values fail.
                if (sector.GetValue(Strings.BUM(), 0d) >= sector.GetValue(Strings.BUl(), 0d))
                    return Strings.BUN();
                // Without a Tw value the sweep is taken as 90, which passes the 1..360 check.
                double sweep = sector.HasValue(Strings.Tw()) ? sector.GetValue(Strings.Tw(), 0d) : 90d;
                if (sweep < 1d || sweep > 360d)
                    return Strings.BUn();
            }
            else if (theme == Strings.Bns())
            {
                if (sector.Outer == null)
                    return Strings.BUO();
                // Spacing and SweepAngle must differ by at least 0.5.
                if (Math.Abs(sector.Spacing - sector.SweepAngle) < 0.5)
                    return Strings.BUo();
            }
            else if (theme == Strings.BnM())
            {
                // Outer must be a sample-based node with at least three points, none with an x
                // below -0.01. FullCircle and Ratio must differ by at least 1.
                if (sector.Outer == null || sector.Outer.Samples == null || sector.Outer.Samples.Count < 3)
                    return Strings.BUP();
                if (sector.Outer.Samples.Any(point => point[0] < -0.01))
                    return Strings.BUp();
                if (Math.Abs(sector.FullCircle - sector.Ratio) < 1d)
                    return Strings.BUQ();
            }
            else if (theme == Strings.Bpb())
            {
                if (sector.Segments == null || sector.Segments.Count < 2)
                    return Strings.BUq();
                if (sector.Middle == null)
                    return Strings.BUR();
            }
            else if (theme == Strings.BnT())
            {
                // Requires both Outer and Inner nodes and a Spacing of at least 0.5.
                if (sector.Outer == null || sector.Inner == null)
                    return Strings.BUr();
                if (sector.Spacing < 0.5)
                    return Strings.BUS();
            }
            return null;
        }

        /// <summary>
        /// Picks one shape by priority: limit object, else range object, else step object, else a
        /// bare point list. It returns null when the chosen shape's required values fail their
        /// thresholds. Children are parsed recursively from the first 40 entries, and invalid
        /// children are dropped silently.
        /// </summary>
        private static DataNode ParseDataNode(Dictionary<string, object> source)
        {
            if (source == null)
                return null;

            var node = new DataNode();
            var limitSource = GetObject(source, Strings.BUs());
            var rangeSource = GetObject(source, Strings.BUT());
            var stepSource = GetObject(source, Strings.BUt());
            if (limitSource != null)
            {
                // With no BNq value, half of BNo is used, so a BNo of 3 gives a limit of 1.5. The
                // negated comparison below also rejects a null limit, because a lifted comparison
                // with null is false.
                double? limit = GetBoundedDouble(limitSource, Strings.BNq());
                if (!limit.HasValue)
                {
                    double? full = GetBoundedDouble(limitSource, Strings.BNo());
                    limit = full.HasValue ? full.Value / 2 : (double?)null;
                }
                node.Limit = limit;
                node.Coefficients = GetVector2(limitSource, Strings.BNz());
                if (!(node.Limit > 0.25))
                    return null;
            }
            else if (rangeSource != null)
            {
                node.Start = GetBoundedDouble(rangeSource, Strings.BNQ());
                double? end = GetBoundedDouble(rangeSource, Strings.BOk());
                // End comes from BOk, else BNP; both Start and End must exceed 0.5.
                node.End = end.HasValue ? end : GetBoundedDouble(rangeSource, Strings.BNP());
                node.Weights = GetVector2(rangeSource, Strings.BNz());
                if (!(node.Start > 0.5 && node.End > 0.5))
                    return null;
            }
            else if (stepSource != null)
            {
                node.Step = GetBoundedDouble(stepSource, Strings.BNQ());
                double? peak = GetBoundedDouble(stepSource, Strings.BOk());
                // Peak comes from BOk, else BNP; both Step and Peak must exceed 0.5.
                node.Peak = peak.HasValue ? peak : GetBoundedDouble(stepSource, Strings.BNP());
                node.Offsets = GetVector2(stepSource, Strings.BNz());
                if (!(node.Step > 0.5 && node.Peak > 0.5))
                    return null;
            }
            else
            {
                node.Samples = ReadPointList(source, Strings.BUC());
                // Only a node with 3 to 400 sample points is kept.
                if (node.Samples == null || node.Samples.Count < 3 || node.Samples.Count > 400)
                    return null;
            }

            node.Total = Math.Max(0d, GetBoundedDouble(source, Strings.Bpf()).GetValueOrDefault());
            foreach (object child in GetList(source, Strings.BUU()).Take(40))
            {
                DataNode childNode = ParseDataNode(child as Dictionary<string, object>);
                if (childNode != null)
                    node.Children.Add(childNode);
            }
            return node;
        }

        /// <summary>
        /// Works all-or-nothing. Any item that is not a list, has fewer than two entries, holds
        /// non-numbers, or has a coordinate beyond ±50000 makes the whole result null. Entries
        /// after the first two are ignored. More than 400 points, an empty list, or a missing key
        /// also give null.
        /// </summary>
        private static List<double[]> ReadPointList(Dictionary<string, object> source, string key)
        {
            var points = new List<double[]>();
            foreach (object item in GetList(source, key))
            {
                List<object> pair = AsList(item);
                if (pair == null || pair.Count < 2)
                    return null;
                double? x = ToNumber(pair[0]);
                double? y = ToNumber(pair[1]);
                if (!x.HasValue || !y.HasValue || Math.Abs(x.Value) > 50000d || Math.Abs(y.Value) > 50000d)
                    return null;
                points.Add(new double[] { x.Value, y.Value });
                if (points.Count > 400)
                    return null;
            }
            if (points.Count <= 0)
                return null;
            return points;
        }

        /// <summary>
        /// Text already in localizedKeys is returned as is. Otherwise the substring rules are tried
        /// in order and the first hit wins, so reordering them changes results for text that
        /// matches more than one group. Non-empty text with no match adds a warning and yields
        /// BTC().
        /// </summary>
        public static string MatchLocalizedKey(string text, List<string> warnings)
        {
            if (localizedKeys.Contains(text))
                return text;
            if (text.Contains(Strings.BUu()) || text.Contains(Strings.BUV()))
                return Strings.BUv();
            if (text.Contains(Strings.BUW()) || text.Contains(Strings.BUw()))
                return Strings.BUX();
            if (text.Contains(Strings.BUx()) || text.Contains(Strings.BUY()))
                return Strings.BUy();
            if (text.Contains(Strings.BUZ()) || text.Contains(Strings.BUz()))
                return Strings.BuA();
            if (text.Contains(Strings.Bua()) || text.Contains(Strings.BuB()) || text.Contains(Strings.Bub()))
                return Strings.BuC();
            if (text.Contains(Strings.aTl()) || text.Contains(Strings.Buc()))
                return Strings.BuD();
            if (text.Contains(Strings.Bud()) || text.Contains(Strings.BuE()))
                return Strings.Bue();
            if (text.Contains(Strings.BuF()) || text.Contains(Strings.Buf()) || text.Contains(Strings.BuG()))
                return Strings.Bug();
            if (text.Contains(Strings.BuH()) || text.Contains(Strings.Buh()) || text.Contains(Strings.BuI()))
                return Strings.BuH();
            if (text.Length > 0)
                warnings?.Add(Strings.Bui() + TruncateText(text, 40) + Strings.BuJ());
            return Strings.BTC();
        }

        /// <summary>
        /// Works like MatchLocalizedKey, mixing exact and substring tests, with first-hit order
        /// again deciding. It adds no warning, and unmatched text, including empty text, maps to
        /// FK().
        /// </summary>
        public static string MapCondition(string text)
        {
            if (conditionKeys.Contains(text))
                return text;
            if (text.Contains(Strings.asJ()) || text == Strings.Buj() || text.Contains(Strings.BuK()))
                return Strings.asj();
            if (text.Contains(Strings.asI()) || text == Strings.Buk() || text.Contains(Strings.BuL()) || text == Strings.Bul())
                return Strings.asi();
            if (text.Contains(Strings.aUI()) || text.Contains(Strings.BUu()) || text.Contains(Strings.BuM()))
                return Strings.aUI();
            if (text.Contains(Strings.Bum()))
                return Strings.Bsq();
            if (text.Contains(Strings.BuN()) || text.Contains(Strings.Bun()) || text.Contains(Strings.BuO()))
                return Strings.auS();
            if (text.Contains(Strings.Buo()) || text.Contains(Strings.aVL()))
                return Strings.aVL();
            if (text.Contains(Strings.BuP()) || text.Contains(Strings.Bup()))
                return Strings.aut();
            if (text.Contains(Strings.aus()))
                return Strings.aus();
            return Strings.FK();
        }

        /// <summary>
        /// Example: " Área Útil " is trimmed and lower-cased to "área útil". FormD then splits each
        /// accented letter into a base letter plus a combining mark, the marks are dropped, and the
        /// space becomes an underscore, giving "area_util". Only spaces and hyphens become
        /// underscores; tabs and other separators stay.
        /// </summary>
        internal static string NormalizeKey(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Strings.q();

            string decomposed = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            foreach (char character in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                    continue;
                builder.Append(character == ' ' || character == '-' ? '_' : character);
            }
            return builder.ToString();
        }

        /// <summary>
        /// null becomes Strings.q(). The result can exceed maxLength by the length of the
        /// Strings.qv() suffix; a 250-character message cut at 200 returns 200 characters plus
        /// qv().
        /// </summary>
        internal static string TruncateText(string text, int maxLength)
        {
            text = text ?? Strings.q();
            if (text.Length > maxLength)
                return text.Substring(0, maxLength) + Strings.qv();
            return text;
        }

        /// <summary>
        /// Returns null when the source is null, the key is missing, or the value is not an object.
        /// </summary>
        private static Dictionary<string, object> GetObject(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
                return null;
            return source[key] as Dictionary<string, object>;
        }

        /// <summary>
        /// Accepts object[] or ArrayList and returns a new List; any other value, including null,
        /// gives null.
        /// </summary>
        private static List<object> AsList(object value)
        {
            var array = value as object[];
            if (array != null)
                return array.ToList();
            var arrayList = value as ArrayList;
            if (arrayList == null)
                return null;
            return arrayList.Cast<object>().ToList();
        }

        /// <summary>
        /// Never returns null, so callers can loop without checks; a missing or non-list value
        /// gives an empty list.
        /// </summary>
        private static List<object> GetList(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
                return new List<object>();
            return AsList(source[key]) ?? new List<object>();
        }

        private static string GetString(Dictionary<string, object> source, string key, int maxLength)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
                return null;

            // Non-string values are converted with the invariant culture, so 2.5 becomes "2.5"
            // regardless of the machine's culture.
            string text = source[key] as string ?? Convert.ToString(source[key], Invariant);
            text = (text ?? Strings.q()).Replace(Strings.LZ(), Strings.es()).Replace(Strings.Lz(), Strings.es()).Trim();
            // Text that is blank after replacement and trimming becomes null, which lets callers'
            // ?? fallbacks apply.
            if (text.Length != 0)
                return TruncateText(text, maxLength);
            return null;
        }

        private static bool? GetBool(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
                return null;

            object value = source[key];
            // Non-bool values are converted to text and normalized, then compared to three true
            // tokens and three false tokens. Anything else returns null, so the caller's
            // GetValueOrDefault default applies.
            if (value is bool)
                return (bool)value;

            string text = NormalizeKey(Convert.ToString(value, Invariant));
            if (text == Strings.H() || text == Strings.akd() || text == Strings.Ff())
                return true;
            if (text == Strings.g() || text == Strings.BSi() || text == Strings.i())
                return false;
            return null;
        }

        /// <summary>
        /// Handles boxed int, long, double, decimal and float, plus numeric strings. Any other
        /// type, such as bool, returns null.
        /// </summary>
        internal static double? ToNumber(object value)
        {
            if (value == null)
                return null;
            if (value is int)
                return (int)value;
            if (value is long)
                return (long)value;
            if (value is double)
                return (double)value;
            if (value is decimal)
                return (double)(decimal)value;
            if (value is float)
                return (float)value;

            string text = value as string;
            if (text != null)
            {
                // Strings.es() is removed first. Commas become dots only when the text contains
                // LY() and no F(). The Float style allows exponents and signs but not thousands
                // separators.
                text = text.Trim().Replace(Strings.es(), Strings.q());
                if (text.Contains(Strings.LY()) && !text.Contains(Strings.F()))
                    text = text.Replace(',', '.');
                double number;
                if (double.TryParse(text, NumberStyles.Float, Invariant, out number))
                    return number;
            }
            return null;
        }

        private static double? GetDouble(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
                return null;
            // Rejects NaN and infinities, which ToNumber can return; for example, the string "NaN"
            // parses under the invariant culture.
            double? number = ToNumber(source[key]);
            if (!number.HasValue || double.IsNaN(number.Value) || double.IsInfinity(number.Value))
                return null;
            return number;
        }

        private static double? GetBoundedDouble(Dictionary<string, object> source, string key)
        {
            double? number = GetDouble(source, key);
            // The negated comparison keeps only values with a magnitude of at most 50000.
            if (!number.HasValue || !(Math.Abs(number.Value) <= 50000d))
                return null;
            return number;
        }

        /// <summary>
        /// Uses the first three entries and ignores any extras. One non-numeric, NaN or infinite
        /// entry makes the whole vector null. No magnitude bound is applied here.
        /// </summary>
        private static double[] GetVector3(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
                return null;
            List<object> items = AsList(source[key]);
            if (items == null || items.Count < 3)
                return null;

            var vector = new double[3];
            for (int index = 0; index < 3; index++)
            {
                double? number = ToNumber(items[index]);
                if (!number.HasValue || double.IsNaN(number.Value) || double.IsInfinity(number.Value))
                    return null;
                vector[index] = number.Value;
            }
            return vector;
        }

        /// <summary>
        /// Uses the first two entries, and both must convert to numbers.
        /// </summary>
        private static double[] GetVector2(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
                return null;
            List<object> items = AsList(source[key]);
            if (items == null || items.Count < 2)
                return null;
            double? first = ToNumber(items[0]);
            double? second = ToNumber(items[1]);
            if (!first.HasValue || !second.HasValue)
                return null;
            return new double[] { first.Value, second.Value };
        }

        /// <summary>
        /// Missing or invalid input gives Strings.BTc(). The Kz() prefix is added when absent. A
        /// four-character value has each of the three characters after the first doubled, so a
        /// prefix plus abc becomes the prefix plus aabbcc, which is upper-cased to AABBCC before
        /// returning.
        /// </summary>
        private static string NormalizeHexColor(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Strings.BTc();

            text = text.Trim();
            if (!text.StartsWith(Strings.Kz()))
                text = Strings.Kz() + text;
            if (text.Length == 4)
                text = Strings.Kz() + text[1] + text[1] + text[2] + text[2] + text[3] + text[3];
            if (text.Length != 7 || !text.Substring(1).All(Uri.IsHexDigit))
                return Strings.BTc();
            return text.ToUpperInvariant();
        }

        /// <summary>
        /// Euclidean length of the first three components; a shorter array throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static double VectorLength(double[] vector)
        {
            return Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);
        }

        /// <summary>
        /// Callers must pass a vector longer than 1e-06; a zero vector would give NaN components.
        /// </summary>
        internal static double[] NormalizeVector(double[] vector)
        {
            double length = VectorLength(vector);
            return new double[] { vector[0] / length, vector[1] / length, vector[2] / length };
        }

        /// <summary>
        /// Parsing and formatting use this culture so results do not depend on the machine's
        /// regional settings.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Parallel to localizedValues by index, and every return value of MatchLocalizedKey
        /// appears here. BTC(), the no-match result, is the last entry.
        /// </summary>
        public static readonly string[] localizedKeys = new string[]
        {
            Strings.BUv(), Strings.BUy(), Strings.BUX(), Strings.BuA(), Strings.Bue(),
            Strings.BuC(), Strings.BuD(), Strings.Bug(), Strings.BuH(), Strings.BTC()
        };

        public static readonly string[] localizedValues = new string[]
        {
            Strings.BuQ(), Strings.Buq(), Strings.BuR(), Strings.aAx(), Strings.Bur(),
            Strings.BuS(), Strings.Bus(), Strings.BuT(), Strings.But(), Strings.BuU()
        };

        /// <summary>
        /// Parallel to conditionValues by index, and it contains every value MapCondition can
        /// return, with the fallback FK() last.
        /// </summary>
        public static readonly string[] conditionKeys = new string[]
        {
            Strings.asi(), Strings.asj(), Strings.aUI(), Strings.Bsq(), Strings.auS(),
            Strings.aVL(), Strings.aut(), Strings.aus(), Strings.FK()
        };

        public static readonly string[] conditionValues = new string[]
        {
            Strings.Buu(), Strings.BuV(), Strings.BFY(), Strings.Bdi(), Strings.BFW(),
            Strings.Buv(), Strings.BFs(), Strings.BuW(), Strings.BdJ()
        };

        /// <summary>
        /// Used by BuildRecord for exact, case-insensitive matching; entries of zero length are
        /// never matched.
        /// </summary>
        public static readonly string[] directionNames = new string[]
        {
            Strings.q(), Strings.Sh(), Strings.SI(), Strings.SK(), Strings.Sl(), Strings.Buw(),
            Strings.SL(), Strings.zz(), Strings.SJ(), Strings.Si(), Strings.BuX(), Strings.aAf()
        };

        /// <summary>
        /// Lists the keys ParseLengthSettings reads, plus BtZ, which ParseSector reads from the
        /// style object. A new key read from the style must be added here, or it will be reported
        /// as unknown.
        /// </summary>
        private static readonly HashSet<string> KnownStyleKeys = new HashSet<string>
        {
            Strings.BtO(), Strings.Bto(), Strings.BtP(), Strings.Btp(), Strings.afO(), Strings.BtQ(),
            Strings.Btq(), Strings.BtR(), Strings.Btr(), Strings.wA(), Strings.BtZ()
        };
    }
}
