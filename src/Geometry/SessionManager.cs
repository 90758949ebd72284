/*
 * Keeps the sign-in and license state for the whole process in static properties and raises Mudou
 * when that state changes. LoginAsync and IsSessionValidAsync first call ApiClient, then hand over
 * to RefreshSessionAsync, which fetches the session with a fresh nonce, fills the token and expiry
 * fields and activates the license through LicenseManager. Coded API errors become an ErrorMessage
 * through DescribeApiFailure, and other exceptions go through HandleException. Many failure paths
 * end in ClearSession, which also deactivates the license. The non-private methods that change
 * state each raise Mudou at the end, either directly or through RefreshSessionAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Calculator;
using Catalog;
using Strings = Resources.Strings;

namespace Geometry;

/// <summary>Sessão/licença do utilizador.</summary>
internal static class SessionManager
{
    /// <summary>
    /// Raised through RaiseChanged, which swallows exceptions from listeners so a failing
    /// subscriber cannot abort a login or refresh.
    /// </summary>
    public static event Action Mudou;

    /// <summary>
    /// Set from the session response, but replaced by the license owner when keys are present and
    /// the license verifies.
    /// </summary>
    public static string AccessToken { get; private set; }
    /// <summary>
    /// Holds the raw expiry text from the session response rather than a token, and is cleared on
    /// sign-out and on most 401 paths.
    /// </summary>
    public static string RefreshToken { get; private set; }
    public static int? ExpiryDays { get; private set; }
    /// <summary>
    /// After a refresh with primary keys present, this is replaced by whether the license verified
    /// and LicenseManager reports a valid license. IsSessionValidAsync returns it.
    /// </summary>
    public static bool IsExpired { get; private set; }
    public static string ErrorMessage { get; private set; }
    public static string Notice { get; private set; }

    /// <summary>
    /// Looks at the protected token stored in config, not at the in-memory AccessToken, so it can
    /// be true while the session is cleared.
    /// </summary>
    public static bool HasAccount => !string.IsNullOrEmpty(AppConfig.ReadProtectedToken());
    public static string ApiBaseUrl => AppConfig.UserEmail;
    public static string ApiEnvironment => AppConfig.ProductName;
    /// <summary>
    /// Any assigned value is discarded, and there is no getter.
    /// </summary>
    public static string LegacySetting { set { } }
    public static string DeviceName => Strings.Clv();

    public static DateTime? LastSyncTime { get; private set; }
    public static bool IsRefreshing { get; private set; }
    public static bool IsSyncing { get; private set; }

    /// <summary>
    /// A null token is treated as Strings.q(). The trimmed value is compared case-insensitively
    /// against a fixed resource string.
    /// </summary>
    public static bool IsGuest => string.Equals((AccessToken ?? Strings.q()).Trim(), Strings.ClW(), StringComparison.OrdinalIgnoreCase);

    public static bool IsLocked { get; private set; }
    /// <summary>
    /// Falls back to 1 when a lock response carries no usable value, and ClearSession resets it to
    /// 1.
    /// </summary>
    public static int SchemaVersion { get; private set; } = 1;
    /// <summary>
    /// Filled by lock responses, DescribeApiFailure and FindRedirectUrl. LoginAsync only overwrites
    /// it with a non-empty value, so an earlier URL can survive.
    /// </summary>
    public static string RedirectUrl { get; private set; }

    public static string DeviceId => HardwareFingerprint.GetMachineName();

    public static string AppVersion
    {
        get
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version.Major.ToString() + Strings.F() + version.Minor.ToString() + Strings.F() + version.Build.ToString();
        }
    }

    /// <summary>Avisa quem estiver a ouvir que algo (sessao, licenca) mudou.</summary>
    private static void RaiseChanged() { try { Mudou?.Invoke(); } catch { } }

    /// <summary>
    /// Resets the transient flags before calling the API. A 401 gets a fixed message, and a locked
    /// status is handled without a refresh. Any other success continues into RefreshSessionAsync,
    /// which raises the change event itself.
    /// </summary>
    public static async Task LoginAsync(string username, string password)
    {
        ErrorMessage = null;
        IsLocked = false;
        IsRefreshing = false;
        IsSyncing = false;
        // Cleared before the call, so the GetCertificateAccepted check in HandleException concerns
        // this attempt rather than an earlier one.
        CertificateValidator.ResetCertificateAccepted();
        Notice = null;

        Dictionary<string, object> response;
        try
        {
            response = await ApiClient.LoginAsync(username, password);
        }
        catch (CodedException ex) when (ex.ErrorCode == 401)
        {
            ErrorMessage = Strings.cOq();
            RaiseChanged();
            return;
        }
        catch (CodedException ex)
        {
            ErrorMessage = DescribeApiFailure(ex);
            RaiseChanged();
            return;
        }
        catch (Exception ex)
        {
            HandleException(ex);
            RaiseChanged();
            return;
        }

        // A status matching the resource value, compared case-insensitively, marks the account
        // locked. Tokens are dropped without deactivating the license, and the method returns
        // without a refresh.
        if (string.Equals(ReadStatus(response), Strings.CXu(), StringComparison.OrdinalIgnoreCase))
        {
            RefreshToken = null;
            AccessToken = null;
            ExpiryDays = null;
            IsExpired = false;
            IsLocked = true;
            SchemaVersion = GetInt(response, Strings.ClZ(), 1);
            string redirect = GetString(response, Strings.ClY());
            if (!string.IsNullOrEmpty(redirect))
                RedirectUrl = redirect;
            LastSyncTime = DateTime.UtcNow;
            // Appends either the plain separator or the redirect URL wrapped in the eF and Lt
            // resource strings.
            ErrorMessage = Strings.Clz() + (string.IsNullOrEmpty(RedirectUrl) ? Strings.F() : Strings.eF() + RedirectUrl + Strings.Lt());
            RaiseChanged();
            return;
        }

        await RefreshSessionAsync();
    }

    /// <summary>
    /// Records a failure but keeps the tokens and the license, unlike ShowApiFailure, which clears
    /// the whole session. DescribeApiFailure may still set IsLocked or clear client tokens.
    /// </summary>
    internal static void ApplyApiFailure(CodedException error)
    {
        IsExpired = false;
        LastSyncTime = DateTime.UtcNow;
        IsRefreshing = false;
        IsSyncing = false;
        ErrorMessage = DescribeApiFailure(error);
        RaiseChanged();
    }

    internal static void ShowApiFailure(CodedException error)
    {
        ClearSession(DescribeApiFailure(error));
        RaiseChanged();
    }

    /// <summary>Le o codigo de estado do corpo de resposta do servidor (ou do objeto de erro).</summary>
    private static string ReadStatus(Dictionary<string, object> body)
    {
        // Checks the top-level status key first, then the status inside a nested error object. It
        // returns null when the body is null or neither is present.
        string status = GetString(body, Strings.Clw());
        if (!string.IsNullOrEmpty(status)) return status;
        var error = body != null && body.ContainsKey(Strings.ClX()) ? body[Strings.ClX()] as Dictionary<string, object> : null;
        return error == null ? null : GetString(error, Strings.akS());
    }

    private static int GetInt(Dictionary<string, object> body, string key, int fallback)
    {
        // Conversion failures are swallowed, so "7" yields 7 while "x" or an out-of-range number
        // yields the fallback.
        try { if (body != null && body.TryGetValue(key, out var value) && value != null) return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        catch { }
        return fallback;
    }

    /// <summary>Limpa o estado de sessao local.</summary>
    public static void SignOut()
    {
        // Clears the tokens held by the client before resetting local state and deactivating the
        // license.
        ApiClient.ClearTokens();
        ClearSession(null);
        RaiseChanged();
    }

    /// <summary>
    /// Resets every session field to its default and deactivates the license. It leaves Notice
    /// alone and raises no event, so callers must raise it.
    /// </summary>
    private static void ClearSession(string message)
    {
        RefreshToken = null;
        AccessToken = null;
        ExpiryDays = null;
        IsExpired = false;
        ErrorMessage = message;
        LastSyncTime = null;
        IsRefreshing = false;
        IsSyncing = false;
        IsLocked = false;
        SchemaVersion = 1;
        RedirectUrl = null;
        LicenseManager.Deactivate();
    }

    /// <summary>
    /// Leaves the tokens in place and only flags IsRefreshing with the given message.
    /// </summary>
    internal static void MarkRequiresSignIn(string message)
    {
        IsExpired = false;
        LastSyncTime = null;
        IsRefreshing = true;
        ErrorMessage = message;
        RaiseChanged();
    }

    /// <summary>
    /// Set before the delete is tried, so a failing delete is attempted only once per process.
    /// </summary>
    private static bool legacyCacheCleared;

    private static void DeleteLegacyCache()
    {
        if (legacyCacheCleared) return;
        legacyCacheCleared = true;
        try
        {
            var ficheiro = Path.Combine(AppConfig.AppDataFolder(), Strings.Clx());
            if (File.Exists(ficheiro)) File.Delete(ficheiro);
        }
        catch { }
    }

    /// <summary>
    /// Resets the flags, fetches the session, parses its fields, activates the license and stamps
    /// LastSyncTime. Each failure kind is mapped to its own level of clearing, and one change event
    /// is raised at the end on every path.
    /// </summary>
    public static async Task RefreshSessionAsync()
    {
        DeleteLegacyCache();
        ErrorMessage = null;
        IsRefreshing = false;
        IsSyncing = false;
        IsLocked = false;
        CertificateValidator.ResetCertificateAccepted();
        Notice = null;
        try
        {
            // This exception is not a CodedException, so it reaches HandleException, which clears
            // the session with this message.
            if (!string.Equals(AppConfig.ProductName, Strings.BgB(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Strings.cOO());

            // The same nonce goes to FetchSessionAsync and to LicenseManager.Activate.
            string nonce = LicenseManager.CreateRandomHex();
            Dictionary<string, object> response = await ApiClient.FetchSessionAsync(nonce);

            // Missing keys give null or false. A failing Convert throws into the generic catch.
            var session = response != null && response.ContainsKey(Strings.BgP()) ? response[Strings.BgP()] as Dictionary<string, object> : null;
            string accessToken = session != null && session.ContainsKey(Strings.afS()) ? Convert.ToString(session[Strings.afS()]) : null;
            string expiresAt = session != null && session.ContainsKey(Strings.Bgp()) && session[Strings.Bgp()] != null ? Convert.ToString(session[Strings.Bgp()], CultureInfo.InvariantCulture) : null;
            int? expiryDays = session != null && session.ContainsKey(Strings.cOo()) && session[Strings.cOo()] != null ? Convert.ToInt32(session[Strings.cOo()], CultureInfo.InvariantCulture) : (int?)null;
            bool expired = session != null && session.ContainsKey(Strings.cOP()) && session[Strings.cOP()] != null && Convert.ToBoolean(session[Strings.cOP()], CultureInfo.InvariantCulture);
            // When the server sends no day count, it is derived from the expiry text, so a
            // date-only value three days ahead gives 3.
            if (!expiryDays.HasValue) expiryDays = DaysUntilExpiry(expiresAt, DateTime.Now);
            if (expired && IsExpiredAt(expiresAt, DateTime.Now)) expired = false;
            // The fields are assigned only after every value has been read, so a failed conversion
            // above leaves them to HandleException.
            AccessToken = accessToken; RefreshToken = expiresAt; ExpiryDays = expiryDays; IsExpired = expired;
            var license = LicenseManager.Activate(response != null && response.ContainsKey(Strings.cOp()) && response[Strings.cOp()] != null ? Convert.ToString(response[Strings.cOp()]) : null, nonce);
            // With primary keys present, the license result overrides the server's expired flag,
            // and a verified owner replaces AccessToken.
            if (KeyStore.HasPrimaryKeys)
            {
                IsExpired = license.GetIsVerified() && LicenseManager.HasValidLicense();
                if (license.GetIsVerified() && !string.IsNullOrEmpty(license.GetOwner())) AccessToken = license.GetOwner();
            }
            RedirectUrl = FindRedirectUrl(response, session);
            LastSyncTime = DateTime.UtcNow;
            nonce = null;
        }
        catch (CodedException ex) when (ex.ErrorCode == 401 && ex.Context == Strings.BGh())
        {
            // This 401 context drops the tokens but keeps the license active, because ClearSession
            // is not called.
            RefreshToken = null;
            AccessToken = null;
            ExpiryDays = null;
            IsExpired = false;
            LastSyncTime = DateTime.UtcNow;
            ErrorMessage = DescribeApiFailure(ex);
        }
        catch (CodedException ex) when (ex.ErrorCode == 401 && ex.Context == Strings.BGi())
        {
            ClearSession(DescribeApiFailure(ex));
        }
        catch (CodedException ex) when (ex.ErrorCode == 401)
        {
            // Any other 401 also clears the tokens held by the client.
            ApiClient.ClearTokens();
            ClearSession(Strings.aGS());
        }
        catch (CodedException ex) when (ex.ErrorCode >= 500)
        {
            // A 503, for example, gives the cOQ prefix, then "503", then the dt suffix.
            // IsRefreshing is set afterwards because ClearSession resets it.
            ClearSession(Strings.cOQ() + ex.ErrorCode.ToString() + Strings.dt());
            IsRefreshing = true;
        }
        catch (CodedException ex)
        {
            RefreshToken = null;
            AccessToken = null;
            ExpiryDays = null;
            IsExpired = false;
            LastSyncTime = DateTime.UtcNow;
            ErrorMessage = DescribeApiFailure(ex);
        }
        catch (Exception ex) { HandleException(ex); }
        RaiseChanged();
    }

    /// <summary>
    /// Returns false on any validation failure. On success it returns IsExpired as left by the
    /// refresh, so it depends on the license outcome.
    /// </summary>
    public static async Task<bool> IsSessionValidAsync(string token)
    {
        ErrorMessage = null;
        IsRefreshing = false;
        IsSyncing = false;
        CertificateValidator.ResetCertificateAccepted();
        try
        {
            await ApiClient.ValidateTokenAsync(token);
        }
        catch (CodedException ex) when (ex.ErrorCode == 401)
        {
            ErrorMessage = Strings.cOR();
            RaiseChanged();
            return false;
        }
        catch (CodedException ex)
        {
            ErrorMessage = DescribeApiFailure(ex);
            RaiseChanged();
            return false;
        }
        catch (Exception ex)
        {
            HandleException(ex);
            RaiseChanged();
            return false;
        }
        IsLocked = false;
        await RefreshSessionAsync();
        return IsExpired;
    }

    /// <summary>
    /// The first matching context wins, and several branches also clear client tokens or set the
    /// lock. The redirect from the error is stored first, so the lock message can include it.
    /// </summary>
    private static string DescribeApiFailure(CodedException error)
    {
        string context = error.Context ?? Strings.q();
        string redirect = error.GetString(Strings.ClY());
        if (!string.IsNullOrEmpty(redirect))
            RedirectUrl = redirect;
        if (context == Strings.BGh())
        {
            ApiClient.ClearTokens();
            IsLocked = false;
            IsExpired = false;
            return Strings.Cly();
        }
        // Either an exact context match, or a 403 whose context contains that value ignoring case,
        // marks the account locked.
        if (context == Strings.BGI() || (error.ErrorCode == 403 && context.IndexOf(Strings.BGI(), StringComparison.OrdinalIgnoreCase) >= 0))
        {
            IsLocked = true;
            SchemaVersion = error.GetInt(Strings.ClZ(), 1);
            return Strings.Clz() + (string.IsNullOrEmpty(RedirectUrl) ? Strings.F() : Strings.eF() + RedirectUrl + Strings.Lt());
        }
        if (context == Strings.BGi())
        {
            ApiClient.ClearTokens();
            IsLocked = false;
            IsExpired = false;
            return Strings.CMA();
        }
        if (context == Strings.BGJ())
        {
            ApiClient.ClearTokens();
            IsExpired = false;
            return Strings.CMa();
        }
        if (context == Strings.BGj())
        {
            ApiClient.ClearTokens();
            IsExpired = false;
            return Strings.CMB();
        }
        if (context == Strings.CMb())
            return Strings.CMC();
        if (context == Strings.CMc())
            return Strings.CMD();
        // An HTTP 426 maps to the same message as the CMd context. A 429 gets its own message, and
        // anything unmatched falls back to the exception's Message.
        if (context == Strings.CMd() || error.ErrorCode == 426)
            return Strings.CME();
        if (error.ErrorCode == 429)
            return Strings.CMe();
        return error.Message;
    }

    private static void HandleException(Exception error)
    {
        // HttpRequestException, TaskCanceledException and WebException count as network failures.
        // Only these get a diagnostic Notice, which survives because ClearSession leaves Notice
        // untouched.
        var isNetwork = error is HttpRequestException || error is TaskCanceledException || error is WebException;
        Notice = isNetwork ? DescribeException(error) : null;
        // A network failure after a certificate was accepted sets IsSyncing instead of
        // IsRefreshing.
        if (isNetwork && CertificateValidator.GetCertificateAccepted()) { ClearSession(Strings.aGs()); IsSyncing = true; return; }
        ClearSession(isNetwork ? Strings.aGr() : error.Message);
        // A non-network error shows its own message and leaves IsRefreshing false.
        IsRefreshing = isNetwork;
    }

    /// <summary>Monta uma mensagem legivel de uma excecao (tipo + InnerExceptions) para o diagnostico.</summary>
    public static string DescribeException(Exception error)
    {
        // A null exception yields Strings.q() rather than throwing.
        if (error == null) return Strings.q();
        var builder = new System.Text.StringBuilder();
        builder.Append(Strings.CMF()).Append(error.GetType().Name);
        if (!string.IsNullOrEmpty(error.Message)) builder.Append(Strings.alm()).Append(error.Message);
        if (error is TaskCanceledException) builder.Append(Strings.CMf());
        var inner = error.InnerException;
        // At most three inner exceptions are listed, so a chain of five shows the outer exception
        // plus three levels.
        for (int depth = 0; inner != null && depth < 3; inner = inner.InnerException, depth++)
        {
            builder.Append(Strings.CMG()).Append(inner.GetType().Name);
            if (!string.IsNullOrEmpty(inner.Message)) builder.Append(Strings.eg()).Append(inner.Message);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Looks in order at the body's redirect key, the session's redirect key, and then the error
    /// object from the body (or the session when the body has none). Any exception gives null.
    /// </summary>
    private static string FindRedirectUrl(Dictionary<string, object> body, Dictionary<string, object> session)
    {
        try
        {
            string url = GetString(body, Strings.ClY());
            if (!string.IsNullOrEmpty(url)) return url;
            if (session != null)
            {
                url = GetString(session, Strings.ClY());
                if (!string.IsNullOrEmpty(url)) return url;
            }
            var error = (body != null && body.ContainsKey(Strings.ClX())) ? body[Strings.ClX()] as Dictionary<string, object> : null;
            if (error == null && session != null && session.ContainsKey(Strings.ClX())) error = session[Strings.ClX()] as Dictionary<string, object>;
            if (error != null)
            {
                url = GetString(error, Strings.BgS());
                if (!string.IsNullOrEmpty(url)) return url;
            }
        }
        catch { }
        return null;
    }

    private static string GetString(Dictionary<string, object> body, string key)
    {
        // Returns null for a null body, a missing key or a null value.
        return body != null && body.TryGetValue(key, out var value) && value != null ? Convert.ToString(value) : null;
    }

    internal static DateTime? ParseExpiryDate(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string trimmed = text.Trim();
        // Text longer than ten characters is first tried as a full timestamp, assuming UTC when no
        // offset is given, and is returned in local time.
        if (trimmed.Length > 10 && DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var moment))
            return moment.LocalDateTime;
        // Otherwise the first ten characters are parsed with the resource format, and the result
        // is the last tick of that day. This means a date-only expiry stays valid through its
        // whole day.
        if (trimmed.Length >= 10 && DateTime.TryParseExact(trimmed.Substring(0, 10), Strings.CMg(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return day.Date.AddDays(1).AddTicks(-1);
        return null;
    }

    internal static bool IsExpiredAt(string expiresAt, DateTime now)
    {
        DateTime? expiry = ParseExpiryDate(expiresAt);
        // True only once now is more than a day past the parsed expiry. Unparseable text never
        // counts as expired.
        return expiry.HasValue && now > expiry.Value.AddDays(1);
    }

    internal static int? DaysUntilExpiry(string expiresAt, DateTime now)
    {
        DateTime? expiry = ParseExpiryDate(expiresAt);
        if (!expiry.HasValue) return null;
        // Counts whole calendar days between the two dates, so an expiry three days ahead gives 3
        // and a past date gives 0.
        return Math.Max(0, (expiry.Value.Date - now.Date).Days);
    }
}
