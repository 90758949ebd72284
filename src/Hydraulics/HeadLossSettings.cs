/*
 * Keeps per-material numeric tables, per-condition series, base and limit values, groupings, code
 * lists and display options, and reads and writes them as key=value lines of a UTF-8 file under
 * the user's application-data folder. CreateDefaults is the base for everything else. Load starts
 * from it and overrides only the entries whose lines parse and pass checks, and CountDifferences
 * rebuilds it to compare cell by cell. Tables are stored under a key built by BuildKey from a
 * material and a condition. Each table holds one nullable number per ColumnNames entry. Load and
 * Save swallow all exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Hydraulics
{
    /// <summary>
    /// One instance holds a complete set of values. Callers normally get one from CreateDefaults or
    /// Load rather than from the constructor, whose dictionaries and lists start empty.
    /// </summary>
    internal sealed class HeadLossSettings
    {
        public const string HeadLossTitle = "Perda de Carga";

        /// <summary>
        /// Load sets this to true only when the stored text equals Resources.Strings.Ff(); any
        /// other text sets it to false.
        /// </summary>
        public bool UseAlternateFactor;

        /// <summary>
        /// Dictionary key for ValueTables: the material, then the Resources.Strings.RT() string,
        /// then the condition. GetValues, CountDifferences, Load and Save all go through this
        /// method, so the key shape stays the same everywhere.
        /// </summary>
        public static string BuildKey(string material, string condition)
        {
            return material + Resources.Strings.RT() + condition;
        }

        // Valores de um material/condicao, na ordem das colunas (ColumnNames); null = nao definido.
        public double?[] GetValues(string material, string condition)
        {
            // A missing key and a key stored with a null table both give null here, so callers
            // cannot tell "never set" from "explicitly undefined".
            if (!this.ValueTables.TryGetValue(BuildKey(material, condition), out double?[] result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Lifts plain literals to nullable so the default tables can share the double?[] type used
        /// for cells that may be undefined.
        /// </summary>
        private static double?[] Values(params double[] values)
        {
            return values.Select(value => (double?)value).ToArray();
        }

        /// <summary>
        /// Builds the built-in defaults for all 16 materials and both conditions. The local
        /// functions below write into this settings instance through the captured variable, so they
        /// must run after it is created.
        /// </summary>
        public static HeadLossSettings CreateDefaults()
        {
            HeadLossSettings settings = new HeadLossSettings();
            // Each SetValues call gives the table for the Resources.Strings.Kn() condition first
            // and the table for Resources.Strings.SN() second, nine values each, matching the nine
            // ColumnNames.
            SetValues(Resources.Strings.Tn(), Values(0.5, 0.6, 0.7, 1.2, 1.3, 1.4, 1.5, 1.6, 1.9), Values(0.4, 0.5, 0.6, 0.7, 0.9, 1d, 1.3, 1.6, 2.1));
            SetValues(Resources.Strings.TO(), Values(0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1d, 1.1), Values(0.2, 0.2, 0.3, 0.3, 0.4, 0.5, 0.6, 0.7, 0.9));
            SetValues(Resources.Strings.To(), Values(1.2, 1.5, 2d, 3.2, 3.4, 3.7, 3.9, 4.3, 4.9), Values(0.7, 0.8, 1.1, 1.3, 1.7, 2d, 2.5, 3.4, 4.2));
            SetValues(Resources.Strings.TP(), Values(0.5, 0.7, 1d, 1.3, 1.5, 1.7, 1.8, 1.9, 2.5), Values(0.3, 0.4, 0.5, 0.6, 0.8, 0.9, 1.2, 1.5, 1.9));
            SetValues(Resources.Strings.rY(), Values(0.8, 0.9, 1.5, 2.2, 2.3, 2.4, 2.5, 2.6, 3.3), Values(0.4, 0.5, 0.7, 0.9, 1.1, 1.3, 1.6, 2.1, 2.7));
            SetValues(Resources.Strings.Tp(), Values(2.4, 3.1, 4.6, 7.3, 7.6, 7.8, 8d, 8.3, 10d), Values(1.4, 1.7, 2.3, 2.8, 3.5, 4.3, 5.2, 6.7, 8.4));
            SetValues(Resources.Strings.rX(), Values(2.4, 3.1, 4.6, 7.3, 7.6, 7.8, 8d, 8.3, 10d), Values(1.4, 1.7, 2.3, 2.8, 3.5, 4.3, 5.2, 6.7, 8.4));
            SetValues(Resources.Strings.SE(), Values(0.1, 0.1, 0.1, 0.1, 0.1, 0.1, 0.15, 0.2, 0.25), Values(0.01, 0.01, 0.01, 0.01, 0.01, 0.01, 0.02, 0.03, 0.04));
            SetValues(Resources.Strings.TQ(), Values(0.9, 1.3, 1.4, 3.2, 3.3, 3.5, 3.7, 3.9, 4.9), Values(0.5, 0.7, 0.9, 1d, 1.5, 1.9, 2.2, 3.2, 4d));
            SetValues(Resources.Strings.SC(), Values(0.3, 0.2, 0.15, 0.4, 0.7, 0.8, 0.85, 0.95, 1.2), Values(0.29, 0.16, 0.12, 0.38, 0.64, 0.71, 0.78, 0.9, 1.07));
            SetValues(Resources.Strings.Tq(), Values(0.2, 0.3, 0.4, 0.7, 0.8, 0.9, 0.9, 1d, 1.1), Values(0.1, 0.2, 0.2, 0.3, 0.4, 0.4, 0.5, 0.7, 0.9));
            // A null first argument stores a null table, so this material has no values at all for
            // the Kn() condition; CountDifferences and Save treat each of its nine cells as
            // undefined.
            SetValues(Resources.Strings.TR(), null, Values(6.7, 8.2, 11.3, 13.4, 17.4, 21d, 26d, 34d, 43d));
            SetValues(Resources.Strings.Tr(), null, Values(3.6, 4.6, 5.6, 6.7, 8.5, 10d, 13d, 17d, 21d));
            SetValues(Resources.Strings.lH(), Values(9.5, 13.3, 15.3, 18.3, 23.7, 25d, 26.8, 28.8, 37.4), Values(5.6, 7.3, 10d, 11.6, 14d, 17d, 22d, 23d, 30d));
            SetValues(Resources.Strings.TS(), null, Values(1.6, 2.1, 2.7, 3.2, 4.2, 5.2, 6.3, 6.4, 10.4));
            SetValues(Resources.Strings.Ts(), null, Values(2.4, 3.2, 4d, 4.8, 6.4, 8.1, 9.7, 12.9, 16.1));

            // Series carry eight values, one fewer than ColumnNames; Load enforces the same length
            // of ColumnNames.Length - 1 when reading them back.
            settings.SeriesByGroup[Resources.Strings.Kn()] = new double[] { 28.5d, 36d, 45d, 55d, 67.5d, 80d, 97.5d, 125d };
            settings.SeriesByGroup[Resources.Strings.SN()] = new double[] { 22.5d, 28.5d, 36d, 45d, 57.5d, 72.5d, 90d, 112.5d };

            settings.BaseValues[Resources.Strings.Kn()] = 22.5d;
            settings.BaseValues[Resources.Strings.SN()] = 17.5d;
            settings.LimitValues[Resources.Strings.Kn()] = 155d;
            settings.LimitValues[Resources.Strings.SN()] = 137.5d;

            // Several groupings may share one target; this material is the target of four separate
            // single-source groupings.
            AddGrouping(Resources.Strings.lH(), new string[] { Resources.Strings.TT() });
            AddGrouping(Resources.Strings.lH(), new string[] { Resources.Strings.Tt() });
            AddGrouping(Resources.Strings.lH(), new string[] { Resources.Strings.TU() });
            AddGrouping(Resources.Strings.lH(), new string[] { Resources.Strings.Tu() });
            AddGrouping(Resources.Strings.Ts(), new string[] { Resources.Strings.TV(), Resources.Strings.Tv() });
            AddGrouping(Resources.Strings.TS(), new string[] { Resources.Strings.TV() });
            AddGrouping(Resources.Strings.TR(), new string[] { Resources.Strings.TW() });
            AddGrouping(Resources.Strings.Tr(), new string[] { Resources.Strings.Tw() });
            AddGrouping(Resources.Strings.Tq(), new string[] { Resources.Strings.TX() });
            AddGrouping(Resources.Strings.Tq(), new string[] { Resources.Strings.Tx() });
            AddGrouping(Resources.Strings.TQ(), new string[] { Resources.Strings.TY() });
            AddGrouping(Resources.Strings.TQ(), new string[] { Resources.Strings.Ty() });

            // The four code lists are independent, and some codes appear in more than one list.
            settings.PrimaryCodes.AddRange(new string[] { Resources.Strings.TZ(), Resources.Strings.Tz(), Resources.Strings.tA(), Resources.Strings.ta(), Resources.Strings.tB(), Resources.Strings.tb(), Resources.Strings.tC(), Resources.Strings.tc(), Resources.Strings.tD(), Resources.Strings.td() });
            settings.SecondaryCodes.AddRange(new string[] { Resources.Strings.td(), Resources.Strings.tb(), Resources.Strings.tC(), Resources.Strings.tc(), Resources.Strings.tE(), Resources.Strings.te(), Resources.Strings.tF(), Resources.Strings.tf(), Resources.Strings.tG(), Resources.Strings.tg(), Resources.Strings.tH() });
            settings.TertiaryCodes.AddRange(new string[] { Resources.Strings.th(), Resources.Strings.tI(), Resources.Strings.ti(), Resources.Strings.tJ(), Resources.Strings.tj(), Resources.Strings.tK(), Resources.Strings.tk() });
            settings.QuaternaryCodes.AddRange(new string[] { Resources.Strings.tk(), Resources.Strings.tL(), Resources.Strings.tl(), Resources.Strings.tK(), Resources.Strings.tM(), Resources.Strings.tm(), Resources.Strings.tN(), Resources.Strings.tn(), Resources.Strings.tO(), Resources.Strings.tj(), Resources.Strings.to(), Resources.Strings.tP(), Resources.Strings.tp(), Resources.Strings.tQ() });
            return settings;

            // Writes both condition tables for one material, replacing any table already stored
            // under the same key.
            void SetValues(string material, double?[] firstValues, double?[] secondValues)
            {
                settings.ValueTables[BuildKey(material, Resources.Strings.Kn())] = firstValues;
                settings.ValueTables[BuildKey(material, Resources.Strings.SN())] = secondValues;
            }

            // The pair is stored with the source array as Key and the target as Value, the reverse
            // of the parameter order.
            void AddGrouping(string target, string[] sources)
            {
                settings.Groupings.Add(new KeyValuePair<string[], string>(sources, target));
            }
        }

        /// <summary>
        /// Counts cells, not tables, that differ from a freshly built default set. Only the default
        /// keys (16 materials × 2 conditions) are visited, nine cells each, so the result ranges
        /// from 0 to 288, and keys present only in this instance are ignored. A missing or null
        /// table counts as nine undefined cells. For example, a default cell of 0.5 against a
        /// current 0.5000000001 is not counted, while 0.5 against 0.6, or a defined value against
        /// undefined, adds 1.
        /// </summary>
        public int CountDifferences()
        {
            HeadLossSettings defaults = CreateDefaults();
            int count = 0;
            foreach (KeyValuePair<string, double?[]> entry in defaults.ValueTables)
            {
                double?[] defaultValues = entry.Value;
                double?[] currentValues = this.ValueTables.TryGetValue(entry.Key, out double?[] found) ? found : null;
                for (int i = 0; i < ColumnNames.Length; i++)
                {
                    double? defaultValue = (defaultValues == null) ? null : defaultValues[i];
                    double? currentValue = (currentValues == null) ? null : currentValues[i];
                    // Two defined values count as different only if they differ by more than 1e-9;
                    // this absorbs rounding from the text round trip through FormatNumber and
                    // TryParseNumber.
                    if (defaultValue.HasValue != currentValue.HasValue || (defaultValue.HasValue && Math.Abs(defaultValue.Value - currentValue.Value) > 1e-09))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Both Load and Save call this, so they always use the same file location under the
        /// roaming application-data folder.
        /// </summary>
        public static string GetDataFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.Ky(), Resources.Strings.tq());
        }

        private static string FormatNumber(double value)
        {
            // Formats with the format string from Resources.Strings.jx() and the invariant
            // culture, so the saved file does not depend on the user's locale.
            return value.ToString(Resources.Strings.jx(), Invariant);
        }

        /// <summary>
        /// A null text is replaced by the Resources.Strings.q() string before parsing. Commas are
        /// turned into dots before the invariant parse, so "1,5" and "1.5" both read as 1.5; a
        /// value with a grouping separator such as "1,000.5" becomes "1.000.5" and fails.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            return double.TryParse((text ?? Resources.Strings.q()).Trim().Replace(',', '.'), NumberStyles.Float, Invariant, out value);
        }

        /// <summary>
        /// Returns defaults overridden by whatever valid lines the file contains; with no file it
        /// returns pure defaults. A line that fails validation is skipped and leaves the earlier
        /// value in place. If later lines repeat a key, the last one wins.
        /// </summary>
        public static HeadLossSettings Load()
        {
            HeadLossSettings settings = CreateDefaults();
            try
            {
                // The outer try also covers this check and the file read, so an I/O error gives
                // back whatever has been applied so far instead of throwing.
                if (!File.Exists(GetDataFilePath()))
                {
                    return settings;
                }
                // Groupings are collected apart from settings so the default groupings survive
                // unless the file supplies at least one valid grouping.
                List<KeyValuePair<string[], string>> groupings = new List<KeyValuePair<string[], string>>();
                foreach (string rawLine in File.ReadAllLines(GetDataFilePath(), Encoding.UTF8))
                {
                    string line = rawLine.Trim();
                    // Blank lines and lines starting with the Resources.Strings.Kz() prefix are
                    // skipped.
                    if (line.Length != 0 && !line.StartsWith(Resources.Strings.Kz()))
                    {
                        int separator = line.IndexOf('=');
                        // Requires a non-empty key before the first '='; the value keeps any later
                        // '=' characters.
                        if (separator > 0)
                        {
                            string key = line.Substring(0, separator).Trim();
                            string value = line.Substring(separator + 1).Trim();
                            // A per-line try, so an exception on one line drops only that line and
                            // parsing continues with the next.
                            try
                            {
                                if (key == Resources.Strings.tR())
                                {
                                    if (value.Length > 0)
                                    {
                                        settings.ReferenceName = value;
                                    }
                                }
                                else if (key == Resources.Strings.tr())
                                {
                                    settings.ShowSummary = (value == Resources.Strings.Ff());
                                }
                                else if (key == Resources.Strings.ts())
                                {
                                    settings.UseAlternateFactor = (value == Resources.Strings.Ff());
                                }
                                else if (key == Resources.Strings.ez())
                                {
                                    // Only the three recognised unit values are accepted; anything
                                    // else keeps the current UnitSystem.
                                    if (value == Resources.Strings.sO() || value == Resources.Strings.Kn() || value == Resources.Strings.SN())
                                    {
                                        settings.UnitSystem = value;
                                    }
                                }
                                else if (key == Resources.Strings.tt())
                                {
                                    settings.ShowLabels = (value == Resources.Strings.Ff());
                                }
                                else if (key == Resources.Strings.tu())
                                {
                                    // Accepts 1 to 10 inclusive; other numbers or non-numeric text
                                    // keep the default of 3.
                                    if (int.TryParse(value, out int places) && places >= 1 && places <= 10)
                                    {
                                        settings.DecimalPlaces = places;
                                    }
                                }
                                else if (key == Resources.Strings.tV())
                                {
                                    // Each code list line replaces the whole default list; it does
                                    // not add to it.
                                    settings.PrimaryCodes = ParseCodeList(value);
                                }
                                else if (key == Resources.Strings.tU())
                                {
                                    settings.SecondaryCodes = ParseCodeList(value);
                                }
                                else if (key == Resources.Strings.tv())
                                {
                                    settings.TertiaryCodes = ParseCodeList(value);
                                }
                                else if (key == Resources.Strings.tS())
                                {
                                    settings.QuaternaryCodes = ParseCodeList(value);
                                }
                                else if (key == Resources.Strings.tT())
                                {
                                    // Splits on the last '>', so text like "a+b>c" gives sources
                                    // "a" and "b" and target "c". An arrow at position 0 (no
                                    // sources) is rejected.
                                    int arrow = value.LastIndexOf('>');
                                    if (arrow > 0)
                                    {
                                        string target = value.Substring(arrow + 1).Trim();
                                        string[] sources = value.Substring(0, arrow).Split(new char[1] { '+' }).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
                                        // Only the target must be a known material; the source
                                        // names are kept as written.
                                        if (sources.Length != 0 && MaterialNames.Contains(target))
                                        {
                                            groupings.Add(new KeyValuePair<string[], string>(sources, target));
                                        }
                                    }
                                }
                                else if (key.StartsWith(Resources.Strings.tW()))
                                {
                                    // Skips the first seven characters of the key and splits the
                                    // rest on '.', which must give exactly a known material and a
                                    // known condition.
                                    string[] keyParts = key.Substring(7).Split(new char[1] { '.' });
                                    if (keyParts.Length == 2 && MaterialNames.Contains(keyParts[0]) && ConditionKeys.Contains(keyParts[1]))
                                    {
                                        // The Resources.Strings.pw() marker or an empty value
                                        // stores a null table, marking the whole row undefined.
                                        if (value == Resources.Strings.pw() || value.Length == 0)
                                        {
                                            settings.ValueTables[BuildKey(keyParts[0], keyParts[1])] = null;
                                        }
                                        else
                                        {
                                            string[] cells = value.Split(new char[1] { ';' });
                                            // A line whose cell count is not exactly nine is
                                            // ignored and the previous table stays. Within a line
                                            // of the right length, each cell that does not parse,
                                            // including an empty one, becomes null.
                                            if (cells.Length == ColumnNames.Length)
                                            {
                                                double?[] values = new double?[ColumnNames.Length];
                                                for (int j = 0; j < cells.Length; j++)
                                                {
                                                    values[j] = TryParseNumber(cells[j], out double number) ? new double?(number) : null;
                                                }
                                                settings.ValueTables[BuildKey(keyParts[0], keyParts[1])] = values;
                                            }
                                        }
                                    }
                                }
                                else if (key.StartsWith(Resources.Strings.tw()) && ConditionKeys.Contains(key.Substring(8)))
                                {
                                    string[] cells = value.Split(new char[1] { ';' });
                                    // Series need exactly eight cells (ColumnNames.Length - 1),
                                    // and every one must parse; a single bad cell rejects the
                                    // whole line.
                                    if (cells.Length == ColumnNames.Length - 1 && cells.All(cell => TryParseNumber(cell, out double _)))
                                    {
                                        // The substring after the first eight characters is the
                                        // condition key that was already checked against
                                        // ConditionKeys above.
                                        settings.SeriesByGroup[key.Substring(8)] = cells.Select(cell =>
                                        {
                                            TryParseNumber(cell, out double number);
                                            return number;
                                        }).ToArray();
                                    }
                                }
                                else if (key.StartsWith(Resources.Strings.tX()) && ConditionKeys.Contains(key.Substring(7)) && TryParseNumber(value, out double baseValue))
                                {
                                    settings.BaseValues[key.Substring(7)] = baseValue;
                                }
                                else if (key.StartsWith(Resources.Strings.tx()) && ConditionKeys.Contains(key.Substring(7)) && TryParseNumber(value, out double limitValue))
                                {
                                    settings.LimitValues[key.Substring(7)] = limitValue;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // Replaces the default groupings as a whole, not entry by entry.
                if (groupings.Count > 0)
                {
                    settings.Groupings = groupings;
                }
            }
            catch
            {
            }
            return settings;
        }

        /// <summary>
        /// Splits on commas, trims, lowercases with the invariant culture, drops empty entries and
        /// removes duplicates, keeping the first occurrence in order. For example, " AB, ab ,,"
        /// gives the single code "ab".
        /// </summary>
        private static List<string> ParseCodeList(string text)
        {
            return text.Split(new char[1] { ',' }).Select(code => code.Trim().ToLowerInvariant()).Where(code => code.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// Builds every line in memory first and writes the file only at the end. An exception
        /// while building, such as a condition missing from SeriesByGroup, BaseValues or
        /// LimitValues, is swallowed, and the existing file is left untouched.
        /// </summary>
        public void Save()
        {
            try
            {
                List<string> list = new List<string>
                {
                    Resources.Strings.tY(),
                    Resources.Strings.ty() + ReferenceName,
                    Resources.Strings.tZ() + (ShowSummary ? Resources.Strings.Ff() : Resources.Strings.i()),
                    Resources.Strings.tz() + (UseAlternateFactor ? Resources.Strings.Ff() : Resources.Strings.i()),
                    Resources.Strings.UA() + UnitSystem,
                    Resources.Strings.Ua() + (ShowLabels ? Resources.Strings.Ff() : Resources.Strings.i()),
                    Resources.Strings.UB() + DecimalPlaces.ToString()
                };
                // Writes all 32 material/condition pairs in MaterialNames and ConditionKeys order,
                // even those with no stored table, which are written with the
                // Resources.Strings.pw() marker that Load turns back into null.
                foreach (string material in MaterialNames)
                {
                    foreach (string condition in ConditionKeys)
                    {
                        double?[] values = this.GetValues(material, condition);
                        // An undefined cell is written as the Resources.Strings.q() string. Load
                        // parses each cell back and turns one that fails to parse into null.
                        list.Add(Resources.Strings.tW() + material + Resources.Strings.F() + condition + Resources.Strings.kC() + ((values == null) ? Resources.Strings.pw() : string.Join(Resources.Strings.Cn(), values.Select(value => value.HasValue ? FormatNumber(value.Value) : Resources.Strings.q()))));
                    }
                }
                // Uses the same tw(), tX() and tx() prefixes that Load checks for these entries.
                foreach (string condition in ConditionKeys)
                {
                    list.Add(Resources.Strings.tw() + condition + Resources.Strings.kC() + string.Join(Resources.Strings.Cn(), SeriesByGroup[condition].Select(FormatNumber)));
                    list.Add(Resources.Strings.tX() + condition + Resources.Strings.kC() + FormatNumber(BaseValues[condition]));
                    list.Add(Resources.Strings.tx() + condition + Resources.Strings.kC() + FormatNumber(LimitValues[condition]));
                }
                foreach (KeyValuePair<string[], string> grouping in Groupings)
                {
                    list.Add(Resources.Strings.Ub() + string.Join(Resources.Strings.EL(), grouping.Key) + Resources.Strings.UC() + grouping.Value);
                }
                list.Add(Resources.Strings.Uc() + string.Join(Resources.Strings.LY(), PrimaryCodes));
                list.Add(Resources.Strings.UD() + string.Join(Resources.Strings.LY(), SecondaryCodes));
                list.Add(Resources.Strings.Ud() + string.Join(Resources.Strings.LY(), TertiaryCodes));
                list.Add(Resources.Strings.UE() + string.Join(Resources.Strings.LY(), QuaternaryCodes));
                // Creates the folder first because WriteAllLines does not create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(GetDataFilePath()));
                // Written as UTF-8 without a byte order mark; Load reads it with Encoding.UTF8.
                File.WriteAllLines(GetDataFilePath(), list.ToArray(), new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Load replaces this only with a non-empty value.
        /// </summary>
        public string ReferenceName = Resources.Strings.Ih();

        public bool ShowSummary = true;

        public string UnitSystem = Resources.Strings.sO();

        public bool ShowLabels = true;

        /// <summary>
        /// Load accepts values from 1 to 10 for this field.
        /// </summary>
        public int DecimalPlaces = 3;

        /// <summary>
        /// Keyed by BuildKey(material, condition). Each value is a nine-cell array aligned with
        /// ColumnNames, or null when the whole row is undefined.
        /// </summary>
        public Dictionary<string, double?[]> ValueTables = new Dictionary<string, double?[]>();

        /// <summary>
        /// Keyed by condition, holding eight values each; Save expects an entry for every
        /// ConditionKeys item.
        /// </summary>
        public Dictionary<string, double[]> SeriesByGroup = new Dictionary<string, double[]>();

        /// <summary>
        /// Keyed by condition. Save reads this and LimitValues by indexer for each ConditionKeys
        /// item, so both need an entry per condition.
        /// </summary>
        public Dictionary<string, double> BaseValues = new Dictionary<string, double>();

        public Dictionary<string, double> LimitValues = new Dictionary<string, double>();

        /// <summary>
        /// Key holds the source names and Value the target material; the same target may appear in
        /// several entries.
        /// </summary>
        public List<KeyValuePair<string[], string>> Groupings = new List<KeyValuePair<string[], string>>();

        /// <summary>
        /// Codes read by Load are trimmed, lowercased and de-duplicated; the defaults are stored
        /// exactly as the resource strings return them.
        /// </summary>
        public List<string> PrimaryCodes = new List<string>();

        public List<string> SecondaryCodes = new List<string>();

        public List<string> TertiaryCodes = new List<string>();

        public List<string> QuaternaryCodes = new List<string>();

        /// <summary>
        /// Nine columns. Every table written by Load is this long, and series are one shorter.
        /// </summary>
        public static readonly string[] ColumnNames = new string[] { Resources.Strings.Ue(), Resources.Strings.UF(), Resources.Strings.Uf(), Resources.Strings.UG(), Resources.Strings.Ug(), Resources.Strings.UH(), Resources.Strings.Uh(), Resources.Strings.UI(), Resources.Strings.Ui() };

        /// <summary>
        /// The two conditions: every material has one table per condition, and series, base and
        /// limit values are keyed by these.
        /// </summary>
        public static readonly string[] ConditionKeys = new string[] { Resources.Strings.Kn(), Resources.Strings.SN() };

        /// <summary>
        /// The 16 materials, in the same order CreateDefaults fills them and Save writes them. Load
        /// rejects table lines and grouping targets that name any material not listed here.
        /// </summary>
        public static readonly string[] MaterialNames = new string[] { Resources.Strings.Tn(), Resources.Strings.TO(), Resources.Strings.To(), Resources.Strings.TP(), Resources.Strings.rY(), Resources.Strings.Tp(), Resources.Strings.rX(), Resources.Strings.SE(), Resources.Strings.TQ(), Resources.Strings.SC(), Resources.Strings.Tq(), Resources.Strings.TR(), Resources.Strings.Tr(), Resources.Strings.lH(), Resources.Strings.TS(), Resources.Strings.Ts() };

        /// <summary>
        /// Maps each of the 16 materials to a label string taken from Resources.Strings.
        /// </summary>
        public static readonly Dictionary<string, string> MaterialLabels = new Dictionary<string, string>{{ Resources.Strings.Tn(), Resources.Strings.UJ() }, { Resources.Strings.TO(), Resources.Strings.Uj() }, { Resources.Strings.To(), Resources.Strings.UK() }, { Resources.Strings.TP(), Resources.Strings.Uk() }, { Resources.Strings.rY(), Resources.Strings.UL() }, { Resources.Strings.Tp(), Resources.Strings.Ul() }, { Resources.Strings.rX(), Resources.Strings.UM() }, { Resources.Strings.SE(), Resources.Strings.Um() }, { Resources.Strings.TQ(), Resources.Strings.UN() }, { Resources.Strings.SC(), Resources.Strings.Un() }, { Resources.Strings.Tq(), Resources.Strings.UO() }, { Resources.Strings.TR(), Resources.Strings.Uo() }, { Resources.Strings.Tr(), Resources.Strings.UP() }, { Resources.Strings.lH(), Resources.Strings.Up() }, { Resources.Strings.TS(), Resources.Strings.UQ() }, { Resources.Strings.Ts(), Resources.Strings.Uq() }};

        /// <summary>
        /// Used by FormatNumber and TryParseNumber so that writing and reading use the same number
        /// format.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    }
}
