/*
 * A named, categorized group of entries with a default value, hint and unit; its entry list starts
 * empty rather than null.
 */
using System.Collections.Generic;

namespace Analysis
{
    internal sealed class ConfigGroup
    {
        public string Name;
        public string Title;
        public string Category;
        public bool IsRequired;
        public object DefaultValue;
        public string Hint;
        public string Unit;
        public List<ConfigEntry> Entries = new List<ConfigEntry>();
    }
}
