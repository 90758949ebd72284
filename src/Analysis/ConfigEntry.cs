/*
 * A plain record for one named entry with an untyped payload.
 */
namespace Analysis
{
    internal sealed class ConfigEntry
    {
        public string Name;
        public string Title;
        public string Description;
        public object Payload;
    }
}
