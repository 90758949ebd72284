/*
 * Verifies a license token of the form payload.signature, where both parts are base64url. The
 * payload is JSON claims and the signature is Ed25519 over the payload text, checked against a key
 * that KeyStore looks up from a claim. It then requires that the token's hardware id, product and
 * issue/expiry window match the caller's values. Failures are reported as an unverified License
 * carrying an error message rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Resources;

namespace Calculator;

internal sealed class License
{
    /// <summary>
    /// The lifetime check in VerifyLicense uses the literal 900, so that check and this constant
    /// have to change together.
    /// </summary>
    public const int MaxLifetimeSeconds = 900;

    private bool isVerified;

    private string error;

    private int schemaVersion;

    private string encodedPublicKey;

    private long quota;

    private string hardwareId;

    private string owner;

    private bool isEntitled;

    private long issuedAtUnix;

    private long expiresAtUnix;

    private string productId;

    public bool GetIsVerified()
    {
        return isVerified;
    }

    private void SetIsVerified(bool value)
    {
        isVerified = value;
    }

    public string GetError()
    {
        return error;
    }

    private void SetError(string value)
    {
        error = value;
    }

    public int GetSchemaVersion()
    {
        return schemaVersion;
    }

    private void SetSchemaVersion(int value)
    {
        schemaVersion = value;
    }

    public string GetEncodedPublicKey()
    {
        return encodedPublicKey;
    }

    private void SetEncodedPublicKey(string value)
    {
        encodedPublicKey = value;
    }

    public long GetQuota()
    {
        return quota;
    }

    private void SetQuota(long value)
    {
        quota = value;
    }

    public string GetHardwareId()
    {
        return hardwareId;
    }

    private void SetHardwareId(string value)
    {
        hardwareId = value;
    }

    public string GetOwner()
    {
        return owner;
    }

    private void SetOwner(string value)
    {
        owner = value;
    }

    public bool GetIsEntitled()
    {
        return isEntitled;
    }

    private void SetIsEntitled(bool value)
    {
        isEntitled = value;
    }

    public long GetIssuedAtUnix()
    {
        return issuedAtUnix;
    }

    private void SetIssuedAtUnix(long value)
    {
        issuedAtUnix = value;
    }

    public long GetExpiresAtUnix()
    {
        return expiresAtUnix;
    }

    private void SetExpiresAtUnix(long value)
    {
        expiresAtUnix = value;
    }

    public string GetProductId()
    {
        return productId;
    }

    private void SetProductId(string value)
    {
        productId = value;
    }

    private License()
    {
    }

    /// <summary>
    /// Every field other than the error keeps its default, for example a quota of 0 and a null
    /// owner.
    /// </summary>
    private static License Fail(string message)
    {
        License license = new License();
        license.SetIsVerified(false);
        license.SetError(message);
        return license;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns at once. Schema and key id are
    /// read before the signature is verified, but they only choose which key to verify with; every
    /// other claim is read after the signature passes.
    /// </summary>
    public static License VerifyLicense(string token, string expectedProductId, string expectedHardwareId, DateTimeOffset now, int clockSkewSeconds = 60)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return Fail(Strings.afk());
        }

        int separatorIndex = token.IndexOf('.');
        // Exactly one dot is allowed, and it cannot be first. A token ending in a dot leaves an
        // empty signature part, which decodes to zero bytes and is rejected by the length check.
        if (separatorIndex <= 0 || separatorIndex != token.LastIndexOf('.'))
        {
            return Fail(Strings.afL());
        }

        string payloadPart = token.Substring(0, separatorIndex);
        string signaturePart = token.Substring(separatorIndex + 1);
        byte[] payloadBytes;
        try
        {
            payloadBytes = DecodeBase64Url(payloadPart);
        }
        catch
        {
            return Fail(Strings.afl());
        }

        byte[] signature;
        try
        {
            signature = DecodeBase64Url(signaturePart);
        }
        catch
        {
            return Fail(Strings.afM());
        }

        if (signature == null || signature.Length != 64)
        {
            return Fail(Strings.afm());
        }

        Dictionary<string, object> claims;
        try
        {
            claims = new global::Hydraulics.JsonSerializer().DeserializeAs<Dictionary<string, object>>(Encoding.UTF8.GetString(payloadBytes));
        }
        catch
        {
            return Fail(Strings.afN());
        }

        if (claims == null)
        {
            return Fail(Strings.afn());
        }

        License license = new License();
        license.SetSchemaVersion(ReadInt(claims, Strings.afO(), -1));
        if (license.GetSchemaVersion() != 1)
        {
            return Fail(Strings.afo());
        }

        license.SetEncodedPublicKey(ReadString(claims, Strings.afP()));
        if (string.IsNullOrEmpty(license.GetEncodedPublicKey()))
        {
            return Fail(Strings.afp());
        }

        byte[] publicKey;
        if (!KeyStore.TryGetPrimaryKey(license.GetEncodedPublicKey(), out publicKey))
        {
            return Fail(Strings.afQ() + license.GetEncodedPublicKey() + Strings.dt());
        }

        // The signature covers the ASCII bytes of the still-encoded payload segment, not the
        // decoded JSON. Re-encoding the payload would therefore break verification.
        byte[] signedBytes = Encoding.ASCII.GetBytes(payloadPart);
        if (!CurveMath.VerifySignature(signature, signedBytes, publicKey))
        {
            return Fail(Strings.afq());
        }

        // Quota, owner and entitlement never fail verification. When these claims are missing or
        // malformed they fall back to 0, null and false.
        license.SetQuota(ReadLong(claims, Strings.afR(), 0L));
        license.SetHardwareId(((ReadString(claims, Strings.afr()) ?? Strings.q()).Trim()).ToLowerInvariant());
        license.SetOwner(ReadString(claims, Strings.afS()));
        license.SetIsEntitled(ReadBool(claims, Strings.afs(), false));
        license.SetIssuedAtUnix(ReadLong(claims, Strings.afT(), 0L));
        license.SetExpiresAtUnix(ReadLong(claims, Strings.aft(), 0L));
        license.SetProductId(ReadString(claims, Strings.afU()));
        // After trimming and lowercasing, the hardware id must be 64 characters, all in 0-9 or
        // a-f.
        if (license.GetHardwareId().Length != 64 || !IsLowerHex(license.GetHardwareId()))
        {
            return Fail(Strings.afu());
        }

        // The caller's id gets the same normalization and must then match exactly. A null id
        // becomes Strings.q() and fails if that is not 64 characters long.
        string machineHardwareId = ((expectedHardwareId ?? Strings.q()).Trim()).ToLowerInvariant();
        if (machineHardwareId.Length != 64 || !string.Equals(license.GetHardwareId(), machineHardwareId, StringComparison.Ordinal))
        {
            return Fail(Strings.afV());
        }

        // A null or empty expectedProductId rejects every token.
        if (string.IsNullOrEmpty(expectedProductId) || !string.Equals(license.GetProductId() ?? Strings.q(), expectedProductId, StringComparison.Ordinal))
        {
            return Fail(Strings.afv());
        }

        long nowUnix = now.ToUnixTimeSeconds();
        if (license.GetExpiresAtUnix() <= 0 || license.GetIssuedAtUnix() <= 0)
        {
            return Fail(Strings.afW());
        }

        if (license.GetExpiresAtUnix() <= license.GetIssuedAtUnix())
        {
            return Fail(Strings.afw());
        }

        // With a 60-second skew, issued 1000 and expiring 1960 gives a lifetime of 960, which is
        // still accepted; an expiry of 1961 is rejected.
        if (license.GetExpiresAtUnix() - license.GetIssuedAtUnix() > 900 + clockSkewSeconds)
        {
            return Fail(Strings.afX());
        }

        // The skew widens both ends of the window. For issued 1000, expiring 1900 and a skew of
        // 60, values of now from 940 to 1960 pass.
        if (nowUnix > license.GetExpiresAtUnix() + clockSkewSeconds)
        {
            return Fail(Strings.afx());
        }

        if (nowUnix < license.GetIssuedAtUnix() - clockSkewSeconds)
        {
            return Fail(Strings.afY());
        }

        license.SetIsVerified(true);
        license.SetError(null);
        return license;
    }

    /// <summary>
    /// Maps the URL-safe alphabet back to standard base64. A length remainder of 2 or 3 gets a
    /// resource suffix appended before decoding. A remainder of 1 can never be valid base64 and
    /// throws, as does a null input.
    /// </summary>
    internal static byte[] DecodeBase64Url(string value)
    {
        if (value == null)
        {
            throw new FormatException(Strings.afy());
        }

        string text = value.Replace('-', '+').Replace('_', '/');
        switch (text.Length % 4)
        {
            case 2:
                text += Strings.afZ();
                break;
            case 3:
                text += Strings.kC();
                break;
            case 1:
                throw new FormatException(Strings.afz());
        }

        return Convert.FromBase64String(text);
    }

    /// <summary>
    /// An empty string returns true, so callers must check the length separately.
    /// </summary>
    private static bool IsLowerHex(string value)
    {
        string text = value;
        foreach (char character in text)
        {
            if ((character < '0' || character > '9') && (character < 'a' || character > 'f'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Non-string values are converted with the invariant culture. A missing key or a null value
    /// gives null.
    /// </summary>
    private static string ReadString(Dictionary<string, object> claims, string key)
    {
        if (claims == null || !claims.TryGetValue(key, out var value) || value == null)
        {
            return null;
        }

        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A conversion failure, such as a non-numeric string or an overflowing value, returns
    /// defaultValue. For example, a schema claim of "abc" yields −1 and fails the version check.
    /// </summary>
    private static int ReadInt(Dictionary<string, object> claims, string key, int defaultValue)
    {
        try
        {
            if (claims != null && claims.TryGetValue(key, out var value) && value != null)
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }
        catch
        {
        }

        return defaultValue;
    }

    private static long ReadLong(Dictionary<string, object> claims, string key, long defaultValue)
    {
        try
        {
            if (claims != null && claims.TryGetValue(key, out var value) && value != null)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }
        catch
        {
        }

        return defaultValue;
    }

    private static bool ReadBool(Dictionary<string, object> claims, string key, bool defaultValue)
    {
        try
        {
            if (claims != null && claims.TryGetValue(key, out var value) && value != null)
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
        }
        catch
        {
        }

        return defaultValue;
    }
}
