/*
 * Persists calculator settings as one JSON object in a file under the user's roaming
 * application-data folder. Readers treat a missing or unreadable file as defaults: tolerance 0.5,
 * or clones of the built-in profile entries. Writers replace the whole file. SetTolerance merges
 * into the existing object, while SaveEntries rebuilds it from the aGD key, tolerance and entries,
 * so any other stored keys are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calculator
{
    internal static class SettingsStore
    {
        public const string DefaultName = "Padrão";

        private static string SettingsFolder()
        {
            // The folder is created on every call, so reads and writes never hit a missing
            // directory.
            string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Resources.Strings.aGZ());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string SettingsFilePath()
        {
            return Path.Combine(SettingsFolder(), Resources.Strings.aGz());
        }

        public static double GetTolerance()
        {
            try
            {
                Dictionary<string, object> settings = ReadSettings();
                if (settings != null && settings.ContainsKey(Resources.Strings.agA()))
                {
                    return Convert.ToDouble(settings[Resources.Strings.agA()]);
                }
            }
            catch
            {
            }
            return 0.5;
        }

        public static void SetTolerance(double tolerance)
        {
            // ReadSettings is not wrapped in a try here, so read errors propagate. Content that is
            // not a JSON object yields null, and a fresh dictionary then replaces the file.
            Dictionary<string, object> settings = ReadSettings() ?? new Dictionary<string, object>();
            settings[Resources.Strings.agA()] = tolerance;
            WriteSettings(settings);
        }

        /// <summary>
        /// Each item in the aga list becomes a name and three integers. An empty list, a wrong type
        /// or any failed conversion mid-list returns Clone() of each Standards.ProfileEntries item,
        /// so callers never see a partial list.
        /// </summary>
        public static List<Standards.ProfileEntry> LoadEntries()
        {
            try
            {
                Dictionary<string, object> settings = ReadSettings();
                if (settings != null && settings.ContainsKey(Resources.Strings.aga()))
                {
                    System.Collections.ArrayList items = settings[Resources.Strings.aga()] as System.Collections.ArrayList;
                    if (items != null && items.Count > 0)
                    {
                        List<Standards.ProfileEntry> entries = new List<Standards.ProfileEntry>();
                        // The foreach casts every item to Dictionary<string, object>, so an item
                        // of another type throws and triggers the fallback.
                        foreach (Dictionary<string, object> item in items)
                        {
                            entries.Add(new Standards.ProfileEntry(
                                Convert.ToString(item[Resources.Strings.agB()]),
                                Convert.ToInt32(item[Resources.Strings.agb()]),
                                Convert.ToInt32(item[Resources.Strings.agC()]),
                                Convert.ToInt32(item[Resources.Strings.agc()])));
                        }
                        return entries;
                    }
                }
            }
            catch
            {
            }
            return Standards.ProfileEntries.Select(entry => entry.Clone()).ToList();
        }

        /// <summary>
        /// Tolerance is passed in rather than read, so saving entries always overwrites the stored
        /// tolerance.
        /// </summary>
        public static void SaveEntries(IEnumerable<Standards.ProfileEntry> entries, double tolerance)
        {
            List<Dictionary<string, object>> items = entries.Select(entry => new Dictionary<string, object>
            {
                { Resources.Strings.agB(), entry.Name },
                { Resources.Strings.agb(), entry.WidthValue },
                { Resources.Strings.agC(), entry.HeightValue },
                { Resources.Strings.agc(), entry.DepthValue },
            }).ToList();
            WriteSettings(new Dictionary<string, object>
            {
                { Resources.Strings.agD(), Resources.Strings.aAT() },
                { Resources.Strings.agA(), tolerance },
                { Resources.Strings.aga(), items },
            });
        }

        private static Dictionary<string, object> ReadSettings()
        {
            string path = SettingsFilePath();
            if (!File.Exists(path))
            {
                return null;
            }

            Hydraulics.JsonSerializer serializer = new Hydraulics.JsonSerializer();
            return serializer.Deserialize(File.ReadAllText(path, System.Text.Encoding.UTF8)) as Dictionary<string, object>;
        }

        /// <summary>
        /// Writes UTF-8 with no byte-order mark, replacing the file in one call. IO errors reach
        /// the caller.
        /// </summary>
        private static void WriteSettings(Dictionary<string, object> settings)
        {
            Hydraulics.JsonSerializer serializer = new Hydraulics.JsonSerializer();
            File.WriteAllText(SettingsFilePath(), serializer.Serialize(settings), new System.Text.UTF8Encoding(false));
        }
    }
}
