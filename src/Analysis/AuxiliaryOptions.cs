namespace Analysis
{
    /// <summary>
    /// A family chosen from the catalogue and checked in the cache: Key is its id, Text its name,
    /// Prefix the full path of the cached .rfa and Suffix the catalogue version.
    /// </summary>
    internal class AuxiliaryOptions
    {
        public string Key;
        public string Text;
        public string Prefix;
        public string Suffix;
    }
}
