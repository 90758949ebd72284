using System.Collections.Generic;

namespace Charting
{
    /// <summary>
    /// The outcome of writing families from the editor, shown by ResultDialog: how many were
    /// written, the errors, and the file or folder they went to.
    /// </summary>
    internal sealed class FamilyCounts
    {
        public int count;
        public List<string> errors = new List<string>();
        public string label;

        public bool hasCounts => count > 0;

        public string Describe()
        {
            return count + (count == 1 ? " família criada" : " famílias criadas") + (errors.Count > 0 ? ", " + errors.Count + (errors.Count == 1 ? " erro" : " erros") : "") + ".";
        }
    }
}
