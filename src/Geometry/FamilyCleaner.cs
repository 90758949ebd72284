using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Catalog;

namespace Geometry
{
    /// <summary>
    /// Cleans a family document: removes the family parameters that nothing uses (no element
    /// parameter is associated with them and no formula names them), and tidies names and texts
    /// shown to the user.
    /// </summary>
    internal static class FamilyCleaner
    {
        internal sealed class CleanupReport
        {
            public string FamilyName = string.Empty;
            public int ParameterCount;
            public readonly List<string> Removed = new List<string>();
            public readonly List<string> Kept = new List<string>();
            public readonly List<string> Failed = new List<string>();
            public bool Cancelled;
        }

        /// <summary>
        /// Removes the unused family parameters in one transaction. Removing one parameter can free
        /// others that only its formula named, so passes repeat until a pass removes nothing, or
        /// until maxPasses when it is above zero. Names in keep are never removed. The progress
        /// callback gets a text and a percentage; cancelRequested, when given, is polled between
        /// parameters.
        /// </summary>
        internal static CleanupReport CleanFamily(Document document, Action<string, int> progress, ICollection<string> keep, int maxPasses, Func<bool> cancelRequested)
        {
            var report = new CleanupReport { FamilyName = document.Title ?? string.Empty };
            FamilyManager manager = document.FamilyManager;
            report.ParameterCount = manager.Parameters.Size;
            var keepSet = new HashSet<string>(keep ?? new string[0], StringComparer.OrdinalIgnoreCase);
            using (var transaction = new Transaction(document, Resources.Strings.BLJ()))
            {
                transaction.Start();
                for (int pass = 1; maxPasses <= 0 || pass <= maxPasses; pass++)
                {
                    List<FamilyParameter> all = manager.Parameters.Cast<FamilyParameter>().ToList();
                    List<FamilyParameter> unused = all.Where(p => IsRemovable(p, all, keepSet) && !report.Failed.Contains(p.Definition.Name)).ToList();
                    if (unused.Count == 0) break;
                    int done = 0;
                    foreach (FamilyParameter parameter in unused)
                    {
                        if (cancelRequested != null && cancelRequested())
                        {
                            report.Cancelled = true;
                            transaction.RollBack();
                            report.Removed.Clear();
                            return report;
                        }
                        string name = parameter.Definition.Name;
                        progress?.Invoke(name, 100 * done++ / unused.Count);
                        try
                        {
                            manager.RemoveParameter(parameter);
                            report.Removed.Add(name);
                        }
                        catch (Exception ex)
                        {
                            report.Failed.Add(name);
                            report.Kept.Add(name + " (" + ex.Message + ")");
                        }
                    }
                }
                report.Kept.AddRange(manager.Parameters.Cast<FamilyParameter>().Select(p => p.Definition.Name).Where(n => !report.Failed.Contains(n)));
                transaction.Commit();
            }
            progress?.Invoke(report.FamilyName, 100);
            return report;
        }

        private static bool IsRemovable(FamilyParameter parameter, List<FamilyParameter> all, HashSet<string> keep)
        {
            string name = parameter.Definition?.Name;
            if (string.IsNullOrEmpty(name) || keep.Contains(name)) return false;
            if (parameter.Definition is InternalDefinition definition && definition.BuiltInParameter != BuiltInParameter.INVALID) return false;
            if (parameter.AssociatedParameters.Cast<Parameter>().Any()) return false;
            // A parameter named in another one's formula is in use.
            Regex inFormula = new Regex(@"(?<![\w])" + Regex.Escape(name) + @"(?![\w])");
            return !all.Any(other => other != parameter && !string.IsNullOrEmpty(other.Formula) && inFormula.IsMatch(other.Formula));
        }

        internal static string BuildReport(CleanupReport report)
        {
            var text = new StringBuilder();
            text.AppendLine(Resources.Strings.BLJ() + ": " + report.FamilyName);
            text.AppendLine(report.Cancelled ? Resources.Strings.Cpw() : report.Removed.Count + " / " + report.ParameterCount);
            text.AppendLine();
            foreach (string name in report.Removed) text.AppendLine("- " + RemoveExcludedWords(name));
            if (report.Kept.Count > 0) text.AppendLine();
            foreach (string name in report.Kept) text.AppendLine("  " + RemoveExcludedWords(name));
            return text.ToString();
        }

        /// <summary>The name without the excluded words (and the extra words given), with separators and spaces collapsed.</summary>
        internal static string SimplifyName(string name, IEnumerable<string> extraWords)
        {
            string result = RemoveExcludedWords(name ?? string.Empty);
            foreach (string word in extraWords ?? new string[0])
                if (!string.IsNullOrEmpty(word)) result = Regex.Replace(result, Regex.Escape(word), string.Empty, RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"\s+", " ");
            result = Regex.Replace(result, @"([_\-. ])[_\-. ]+", "$1");
            return result.Trim(' ', '_', '-', '.');
        }

        /// <summary>The text without the words of TextHelpers.ExcludedMarkers (compared without case).</summary>
        internal static string RemoveExcludedWords(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            foreach (string marker in TextHelpers.ExcludedMarkers)
                if (!string.IsNullOrEmpty(marker)) text = Regex.Replace(text, Regex.Escape(marker), string.Empty, RegexOptions.IgnoreCase);
            return text;
        }
    }
}
