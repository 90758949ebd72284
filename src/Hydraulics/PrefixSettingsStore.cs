/*
 * Saves and loads the prefix dialog's settings as a UTF-8 key=value text file in the user's
 * roaming application-data folder. Load keys on the lowercased text before the first '=' and
 * understands three keys: prefix, mode and a mapping list. Save writes a header line followed by
 * those three lines, and falls back to the default mappings when entries is null. Both methods
 * swallow every exception: a failed Load leaves the defaults null, false and null, and a failed
 * Save writes nothing without telling the caller.
 */
using System.Linq;

namespace Hydraulics
{
    internal static class PrefixSettingsStore
    {
        /// <summary>
        /// A fixed subfolder and file name under the roaming application-data folder, both taken
        /// from resource strings.
        /// </summary>
        private static string GetSettingsPath()
        {
            return System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                Resources.Strings.Ky(), Resources.Strings.Ws());
        }

        /// <summary>
        /// Outputs start as null, false and null and change only when a matching line is read. If a
        /// key appears more than once, the later line wins. An empty prefix value is ignored.
        /// </summary>
        public static void Load(out string prefix, out bool typeMode,
                                                 out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> entries)
        {
            prefix = null;
            typeMode = false;
            entries = null;
            try
            {
                if (!System.IO.File.Exists(PrefixSettingsStore.GetSettingsPath()))
                {
                    return;
                }

                foreach (string line in System.IO.File.ReadAllLines(PrefixSettingsStore.GetSettingsPath(),
                             System.Text.Encoding.UTF8))
                {
                    // A separator index of 0 or less skips lines that have no '=' and lines whose
                    // key would be empty; lines starting with the comment marker are skipped too.
                    int separatorIndex = line.IndexOf('=');
                    if (separatorIndex <= 0 || line.TrimStart().StartsWith(Resources.Strings.Kz()))
                    {
                        continue;
                    }

                    var key = line.Substring(0, separatorIndex).Trim().ToLowerInvariant();
                    var value = line.Substring(separatorIndex + 1).Trim();
                    if (key == Resources.Strings.tR() && value.Length > 0)
                    {
                        prefix = value;
                    }
                    else if (key == Resources.Strings.WT())
                    {
                        // Type mode is true only for an exact, case-insensitive match of the
                        // stored true token; any other value means instance mode.
                        typeMode = value.Equals(Resources.Strings.ts(), System.StringComparison.OrdinalIgnoreCase);
                    }
                    else if (key == Resources.Strings.Wt())
                    {
                        var parsed = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                        // Items are split on ';' with empty items dropped, then on ':' into a
                        // prefix and an optional kind; for example "ab:x;;cd" yields prefixes "AB"
                        // and "CD".
                        foreach (var item in value.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                        {
                            var matcher = new PrefixMatcher();
                            var parts = item.Split(new[] { ':' });
                            matcher.Prefix = parts[0].Trim().ToUpperInvariant();
                            // An empty prefix is skipped, and a repeated prefix is skipped too, so
                            // the first occurrence wins.
                            if (matcher.Prefix.Length == 0
                                || parsed.Any(new System.Func<System.Collections.Generic.KeyValuePair<string, string>, bool>(matcher.MatchesPrefix)))
                            {
                                continue;
                            }

                            // The kind is compared case-insensitively but stored in the resource
                            // string's own casing. A missing or unknown kind is derived from the
                            // prefix.
                            var kind = parts.Length > 1 && parts[1].Trim().Equals(Resources.Strings.Vk(),
                                         System.StringComparison.OrdinalIgnoreCase)
                                         ? Resources.Strings.Vk()
                                         : parts.Length > 1 && parts[1].Trim().Equals(Resources.Strings.VH(),
                                             System.StringComparison.OrdinalIgnoreCase)
                                             ? Resources.Strings.VH()
                                             : PvCoordinateExporter.ClassifyKind(matcher.Prefix);
                            parsed.Add(new System.Collections.Generic.KeyValuePair<string, string>(matcher.Prefix, kind));
                        }

                        // A mapping line with no usable items leaves entries untouched, either
                        // null or the list from an earlier line.
                        if (parsed.Count > 0)
                        {
                            entries = parsed;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file. UTF8Encoding(false) writes no
        /// byte-order mark.
        /// </summary>
        public static void Save(string prefix, bool typeMode,
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> entries)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PrefixSettingsStore.GetSettingsPath()));
                System.IO.File.WriteAllLines(PrefixSettingsStore.GetSettingsPath(),
                    new[]
                    {
                        Resources.Strings.WU(),
                        Resources.Strings.ty() + prefix,
                        Resources.Strings.Wu() + (typeMode ? Resources.Strings.ts() : Resources.Strings.WV()),
                        Resources.Strings.Wv() + string.Join(Resources.Strings.Cn(),
                            (entries ?? PvCoordinateExporter.DefaultColumnMappings()).Select(PrefixSettingsStore.EntryFormatter.FormatDelegate ?? (PrefixSettingsStore.EntryFormatter.FormatDelegate = new System.Func<System.Collections.Generic.KeyValuePair<string, string>, string>(PrefixSettingsStore.EntryFormatter.Instance.Format))))
                    }, new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
        }

        [System.Serializable]
        private sealed class EntryFormatter
        {
            public static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> FormatDelegate;

            public static readonly PrefixSettingsStore.EntryFormatter Instance;

            static EntryFormatter()
            {
                PrefixSettingsStore.EntryFormatter.Instance = new EntryFormatter();
            }

            public EntryFormatter()
            {
            }

            /// <summary>
            /// Joins the key and value with a resource-string separator; Save then joins these
            /// pairs with another resource-string separator.
            /// </summary>
            internal string Format(System.Collections.Generic.KeyValuePair<string, string> entry)
            {
                return entry.Key + Resources.Strings.FR() + entry.Value;
            }
        }

        /// <summary>
        /// Carries the prefix being parsed into the Any predicate in Load; the match is ordinal and
        /// case-sensitive, and prefixes are already uppercased before the check.
        /// </summary>
        private sealed class PrefixMatcher
        {
            public string Prefix;

            public PrefixMatcher()
            {
            }

            internal bool MatchesPrefix(System.Collections.Generic.KeyValuePair<string, string> entry)
            {
                return entry.Key == this.Prefix;
            }
        }
    }
}
