/*
 * Holds the process-wide active license, guarded by Sync. Activate verifies a token against this
 * machine's fingerprint and the current UTC time, then stores the result or clears any earlier
 * license. The query methods read the stored license under the same lock. EnsureLicensed checks
 * the assembly token first and requires a valid license only when KeyStore reports primary keys.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Resources;

namespace Calculator;

internal static class LicenseManager
{
    private static readonly object Sync = new object();

    private static License activeLicense;

    private static DateTime activatedAtUtc;

    /// <summary>
    /// Fills 16 bytes from a cryptographic random generator and appends each byte using the same
    /// format string as the other hashing code.
    /// </summary>
    internal static string CreateRandomHex()
    {
        byte[] array = new byte[16];
        using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
        {
            randomNumberGenerator.GetBytes(array);
        }

        StringBuilder stringBuilder = new StringBuilder(32);
        foreach (byte value in array)
        {
            stringBuilder.Append(value.ToString(Strings.afJ()));
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// A failed activation also discards a license that was previously active, so a bad token
    /// always leaves the process unlicensed.
    /// </summary>
    internal static License Activate(string token, string productId)
    {
        License license = License.VerifyLicense(token, productId, HardwareFingerprint.GetFingerprint(), DateTimeOffset.UtcNow);
        lock (Sync)
        {
            if (license.GetIsVerified())
            {
                activeLicense = license;
                activatedAtUtc = DateTime.UtcNow;
            }
            else
            {
                activeLicense = null;
            }
        }

        return license;
    }

    internal static void Deactivate()
    {
        lock (Sync)
        {
            activeLicense = null;
        }
    }

    internal static License GetActiveLicense()
    {
        lock (Sync)
        {
            return activeLicense;
        }
    }

    /// <summary>
    /// Uses the same 60-second grace as VerifyLicense's default skew. For example, a license
    /// expiring at 5000 counts as valid up to and including 5060, then lapses without any
    /// Deactivate call.
    /// </summary>
    internal static bool HasValidLicense()
    {
        lock (Sync)
        {
            if (activeLicense == null || !activeLicense.GetIsVerified())
            {
                return false;
            }

            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= activeLicense.GetExpiresAtUnix() + 60;
        }
    }

    /// <summary>
    /// Unlike HasValidLicense, this check does not look at expiry.
    /// </summary>
    internal static bool HasEntitledLicense()
    {
        lock (Sync)
        {
            return activeLicense != null && activeLicense.GetIsVerified() && activeLicense.GetIsEntitled();
        }
    }

    internal static string GetActiveOwner()
    {
        lock (Sync)
        {
            return activeLicense?.GetOwner();
        }
    }

    internal static long GetActiveQuota()
    {
        lock (Sync)
        {
            return (activeLicense != null) ? activeLicense.GetQuota() : 0;
        }
    }

    /// <summary>
    /// When KeyStore has no primary keys, the method returns without requiring a license, although
    /// the assembly token check has already run by then.
    /// </summary>
    internal static void EnsureLicensed()
    {
        AssemblyIdentity.RequireExpectedPublicKeyToken();
        if (!KeyStore.HasPrimaryKeys)
        {
            return;
        }

        if (!HasValidLicense())
        {
            throw new LicenseException(Strings.II());
        }
    }
}
