/*
 * Saves report text as a file, preferring an existing folder found under a few candidate roots and
 * otherwise writing to a folder under the user's Documents. SaveReportFile asks
 * FindExistingReportsFolder for a location and falls back to DefaultReportsFolder when none is
 * found or the write fails. BuildReportReference then turns the saved path and any warning into a
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Hydraulics
{
    internal static class ReportPaths
    {
        public const string ReportsFolderName = "Relatórios";

        public static string FindExistingReportsFolder()
        {
            var roots = new List<string>();
            // The roots come from environment variables named by resource strings. Blank values
            // and repeated values are skipped, so each root is probed once.
            foreach (string variableName in new[] { Resources.Strings.uz(), Resources.Strings.VA(), Resources.Strings.Va() })
            {
                string value = Environment.GetEnvironmentVariable(variableName);
                if (!string.IsNullOrWhiteSpace(value) && !roots.Contains(value))
                {
                    roots.Add(value);
                }
            }

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(userProfile))
            {
                roots.Add(Path.Combine(userProfile, Resources.Strings.uz()));
            }

            // Roots are probed in the order they were added, and within each root the two
            // subfolders are tried in order. The first existing candidate wins, so the
            // user-profile root is only tried last.
            foreach (string root in roots)
            {
                foreach (string subfolder in new[] { Resources.Strings.VB(), Resources.Strings.Vb() })
                {
                    string candidate = Path.Combine(root, subfolder, Resources.Strings.VC());
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        public static string DefaultReportsFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Resources.Strings.VC());
        }

        public static string SaveReportFile(string fileName, string content, out string warning)
        {
            warning = null;

            string existingFolder = null;
            // Any exception while probing counts as finding nothing, so the fallback still runs.
            try
            {
                existingFolder = FindExistingReportsFolder();
            }
            catch
            {
                existingFolder = null;
            }

            if (existingFolder != null)
            {
                string reportsFolder = Path.Combine(existingFolder, Resources.Strings.Vc());
                try
                {
                    Directory.CreateDirectory(reportsFolder);
                    string filePath = Path.Combine(reportsFolder, fileName);
                    // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                    File.WriteAllText(filePath, content, new UTF8Encoding(true));
                    return filePath;
                }
                catch (Exception ex)
                {
                    // The failure is not rethrown. Its message becomes the warning, and control
                    // falls through to the fallback write.
                    warning = Resources.Strings.VD() + reportsFolder + Resources.Strings.Vd() + ex.Message + Resources.Strings.VE();
                }
            }
            else
            {
                warning = Resources.Strings.Ve();
            }

            string fallbackFolder = DefaultReportsFolder();
            // Unlike the first attempt, errors here are not caught and reach the caller.
            Directory.CreateDirectory(fallbackFolder);
            string fallbackPath = Path.Combine(fallbackFolder, fileName);
            // The warning is appended to the file's own content, so the fallback file records why
            // it ended up here.
            File.WriteAllText(fallbackPath, content + Resources.Strings.VF() + warning + Resources.Strings.Kc(), new UTF8Encoding(true));
            return fallbackPath;
        }

        public static string BuildReportReference(string path, string warning)
        {
            // The warning is wrapped in the reference only when it is non-null, which is the case
            // after any fallback save.
            return Resources.Strings.Vf()
                + path + (warning != null ? Resources.Strings.VG() + warning + Resources.Strings.dt() : Resources.Strings.q());
        }
    }
}
