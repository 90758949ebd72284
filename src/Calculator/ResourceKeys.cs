using Resources;

namespace Calculator;

/// <summary>
/// A fixed table of 26 strings, read from the Strings accessors once when the class is first used
/// and kept in the order listed.
/// </summary>
internal static class ResourceKeys
{
    internal static readonly string[] Values = new string[26]
    {
        Strings.Ch(), Strings.aP(), Strings.bv(), Strings.BO(), Strings.bg(), Strings.aS(), Strings.Z(), Strings.bj(), Strings.Ce(), Strings.by(),
        Strings.BI(), Strings.Bb(), Strings.Cb(), Strings.BL(), Strings.bd(), Strings.afH(), Strings.aV(), Strings.ai(), Strings.aM(), Strings.bs(),
        Strings.bp(), Strings.Be(), Strings.ay(), Strings.bm(), Strings.aC(), Strings.aF()
    };
}
