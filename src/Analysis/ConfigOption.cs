/*
 * A key/value setting with a description and a flag marking it secret.
 */
namespace Analysis
{
    internal sealed class ConfigOption
    {
        public string Key;
        public bool IsSecret;
        public string Value;
        public string Description;
    }
}
