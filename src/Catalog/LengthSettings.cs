/*
 * Holds length range and label settings, copies them with Clone and wraps text between a prefix
 * and a fixed ending.
 */
namespace Catalog;

internal sealed class LengthSettings
{
    public string Title = Resources.Strings.q();
    public double? MinMm;
    public string Prefix = Resources.Strings.BNZ();
    public double? MaxMm;
    public double? StepMm;
    public double? NominalMm;
    public double ScaleFactor;
    public string Suffix = Resources.Strings.BNz();
    public bool IsEnabled;
    public LengthSettings Clone() => (LengthSettings)MemberwiseClone();

    public string Wrap(string text) => ReplaceEmptyWithDefault(Prefix) + Resources.Strings.BNx() + text + Resources.Strings.RB();

    /// <summary>
    /// Swaps in the second resource string only when the value equals the first one; any other
    /// value is returned unchanged.
    /// </summary>
    public static string ReplaceEmptyWithDefault(string value)
    {
        if (value == Resources.Strings.BNY()) value = Resources.Strings.BNy();
        return value;
    }
}
