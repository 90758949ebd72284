/*
 * Checks that the running assembly carries a particular strong-name public key token. It formats
 * each token byte with a format string from Strings and compares the joined result, ignoring case,
 * with another resource string. HasExpectedPublicKeyToken returns false for an unsigned assembly
 * or for any exception. RequireExpectedPublicKeyToken turns that false into a LicenseException.
 */
using System;
using System.Reflection;
using System.Text;
using Resources;

namespace Calculator;

internal static class AssemblyIdentity
{
    internal const string ExpectedPublicKeyToken = "4d9d39d95775bb3d";

    internal static bool HasExpectedPublicKeyToken()
    {
        try
        {
            byte[] publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
            if (publicKeyToken == null || publicKeyToken.Length == 0)
            {
                return false;
            }

            StringBuilder stringBuilder = new StringBuilder(publicKeyToken.Length * 2);
            foreach (byte value in publicKeyToken)
            {
                stringBuilder.Append(value.ToString(Strings.afJ()));
            }

            return string.Equals(stringBuilder.ToString(), Strings.afj(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal static void RequireExpectedPublicKeyToken()
    {
        if (!HasExpectedPublicKeyToken())
        {
            throw new LicenseException(Strings.afK());
        }
    }
}
