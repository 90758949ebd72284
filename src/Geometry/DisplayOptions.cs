/*
 * Holds the presentation settings for one result: an on/off flag, a numeric threshold, a unit, and
 * three texts initialised from resource strings.
 */
namespace Geometry
{
    /// <summary>
    /// Opciones de presentación de un resultado.
    /// </summary>
    internal sealed class DisplayOptions
    {
        public bool IsEnabled;
        public double Threshold;
        public string Unit;

        /// <summary>
        /// MemberwiseClone gives a shallow field-by-field copy.
        /// </summary>
        public DisplayOptions Clone() => (DisplayOptions)MemberwiseClone();

        public string Title = Resources.Strings.q();
        public string Description = Resources.Strings.q();
        public string Footer = Resources.Strings.asr();
    }
}
