using System.Collections.Generic;
using System.Linq;
using Charting;

namespace Catalog
{
    /// <summary>Checks between the records of a project document.</summary>
    internal static class ManifestTools
    {
        /// <summary>
        /// The names of the other records whose formula refers to the subject, in list order, each
        /// once. Empty when nothing depends on the subject.
        /// </summary>
        public static List<string> GetDependencyNotes(ManifestItem subject, List<ManifestItem> items)
        {
            List<string> names = items.Select(item => item.SheetName).ToList();
            var notes = new List<string>();
            foreach (ManifestItem item in items)
            {
                if (item == subject || string.IsNullOrWhiteSpace(item.FilePath)) continue;
                QueryHelpers.ValidateExpression(item.FilePath, names, out List<string> references);
                if (references.Any(name => string.Equals(name, subject.SheetName, System.StringComparison.OrdinalIgnoreCase)) && !notes.Contains(item.SheetName)) notes.Add(item.SheetName);
            }
            return notes;
        }
    }
}
