/*
 * Holds the export options and saves them to a line-based text file under the user's roaming
 * application data folder. Save writes a header line, then one line per option and one line per
 * category. Load reads that file back into a new instance with defaults. A line whose key is not
 * recognised is ignored, and any read or write failure is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Hydraulics
{
    internal sealed class ExportSettings
    {
        public const string TableMarker = "TABELA MARCA ALVARIX";

        /// <summary>
        /// A new instance selects every default category. Load keeps this list unless the file
        /// names at least one category.
        /// </summary>
        public List<string> SelectedCategories = ParameterScheduler.DefaultCategoryKeys.ToList();

        public bool IncludeSystemFamilies = true;

        public bool UseAlternateMode;

        public int LevelLimit;

        public bool UseCustomSuffix = true;

        public string CustomSuffix = Resources.Strings.we();

        public bool IncludeLinked;

        public string FolderName = Resources.Strings.wF();

        /// <summary>
        /// The application data folder joined with two fixed resource segments, a folder and then
        /// the file name.
        /// </summary>
        public static string GetSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.Ky(), Resources.Strings.aAI());
        }

        /// <summary>
        /// Always returns an instance. It holds the defaults when the file is missing or
        /// unreadable, and any option absent from the file keeps its default.
        /// </summary>
        public static ExportSettings Load()
        {
            ExportSettings settings = new ExportSettings();
            try
            {
                if (!File.Exists(GetSettingsPath()))
                {
                    return settings;
                }
                List<string> categories = new List<string>();
                foreach (string rawLine in File.ReadAllLines(GetSettingsPath(), Encoding.UTF8))
                {
                    string line = rawLine.Trim();
                    // Blank lines and lines that begin with the resource comment prefix are
                    // skipped.
                    if (line.Length == 0 || line.StartsWith(Resources.Strings.Kz()))
                    {
                        continue;
                    }
                    int separator = line.IndexOf('=');
                    // A line with no '=' gives -1, and one that starts with '=' gives 0. Both have
                    // no key and are skipped.
                    if (separator <= 0)
                    {
                        continue;
                    }
                    // The key is lowercased and the value only trimmed. For example, " Abc = Def "
                    // gives key "abc" and value "Def".
                    string key = line.Substring(0, separator).Trim().ToLowerInvariant();
                    string value = line.Substring(separator + 1).Trim();
                    if (key == Resources.Strings.aAi())
                    {
                        // Category lines accumulate in file order. Empty values and repeats that
                        // differ only in case are dropped.
                        if (value.Length > 0 && !categories.Contains(value, StringComparer.OrdinalIgnoreCase))
                        {
                            categories.Add(value);
                        }
                    }
                    else if (key == Resources.Strings.tr())
                    {
                        // A boolean is true only when the value equals the Ff resource string
                        // exactly; any other text reads as false.
                        settings.IncludeSystemFamilies = value == Resources.Strings.Ff();
                    }
                    else if (key == Resources.Strings.ts())
                    {
                        settings.UseAlternateMode = value == Resources.Strings.Ff();
                    }
                    else if (key == Resources.Strings.aAK())
                    {
                        // Accepts 0..10 here, while the dialog later clamps the value to 0..6. A
                        // value that is unparsable or out of range leaves the default.
                        if (int.TryParse(value, out int level) && level >= 0 && level <= 10)
                        {
                            settings.LevelLimit = level;
                        }
                    }
                    else if (key == Resources.Strings.aAj())
                    {
                        settings.UseCustomSuffix = value == Resources.Strings.Ff();
                    }
                    else if (key == Resources.Strings.ID())
                    {
                        if (value.Length > 0)
                        {
                            settings.CustomSuffix = value;
                        }
                    }
                    else if (key == Resources.Strings.aAk())
                    {
                        settings.IncludeLinked = value == Resources.Strings.Ff();
                    }
                    else if (key == Resources.Strings.aAJ())
                    {
                        if (value.Length > 0)
                        {
                            settings.FolderName = value;
                        }
                    }
                }
                // A file with no category lines keeps the default all-categories selection instead
                // of an empty one.
                if (categories.Count > 0)
                {
                    settings.SelectedCategories = categories;
                }
            }
            catch
            {
            }
            return settings;
        }

        /// <summary>
        /// Writes booleans as the Ff or i resource strings, matching the Ff comparison Load uses. A
        /// null suffix or a blank folder is written as its default. Failures are swallowed, so the
        /// caller gets no signal that the save failed.
        /// </summary>
        public void Save()
        {
            try
            {
                List<string> lines = new List<string>
                {
                    Resources.Strings.aAL(),
                    Resources.Strings.tZ() + (IncludeSystemFamilies ? Resources.Strings.Ff() : Resources.Strings.i()),
                    Resources.Strings.tz() + (UseAlternateMode ? Resources.Strings.Ff() : Resources.Strings.i()),
                    Resources.Strings.aAl() + LevelLimit.ToString(),
                    Resources.Strings.aAM() + (UseCustomSuffix ? Resources.Strings.Ff() : Resources.Strings.i()),
                    Resources.Strings.aAm() + (CustomSuffix ?? Resources.Strings.we()),
                    Resources.Strings.aAN() + (IncludeLinked ? Resources.Strings.Ff() : Resources.Strings.i()),
                    Resources.Strings.aAn() + (string.IsNullOrWhiteSpace(FolderName) ? Resources.Strings.wF() : FolderName.Trim())
                };
                // Each selected category gets its own prefixed line after the fixed options, which
                // Load gathers back into a list.
                lines.AddRange(SelectedCategories.Select(category => Resources.Strings.clt() + category));
                // Creates the settings folder if needed, because WriteAllLines does not create
                // missing directories.
                Directory.CreateDirectory(Path.GetDirectoryName(GetSettingsPath()));
                // UTF-8 without a byte-order mark.
                File.WriteAllLines(GetSettingsPath(), lines, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
