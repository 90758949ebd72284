/*
 * Holds one loaded configuration: raw data, its source, version and revision numbers, a label, and
 * an entry list that starts empty.
 */
using System.Collections.Generic;

namespace Analysis
{
    internal sealed class ConfigDocument
    {
        public object Data;
        public string Source;
        public int FormatVersion;
        public int Revision;
        public string Label = Resources.Strings.q();
        public List<ConfigEntry> Items = new List<ConfigEntry>();
    }
}
