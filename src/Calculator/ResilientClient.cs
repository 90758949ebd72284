/*
 * Holds two static helpers used for license access. CertificateValidator is a TLS callback that
 * checks the server certificate's names and the public-key hashes of its chain, and it records a
 * flag when a matching host presents no known issuer. LicenseGate decides whether a command may
 * run. TryValidateLicense loads the stored token when it is absent, reads SessionManager state and
 * refreshes the session with a ten-second wait. On failure it returns a reason, which CheckLicense
 * shows in a dialog that can open the login window.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Catalog;
using Geometry;

namespace Calculator
{
    internal static class CertificateValidator
    {
        /// <summary>
        /// Set only by ValidateServerCertificate and cleared only by ResetCertificateAccepted. It
        /// is volatile so a write from the validation callback is seen by readers on other threads.
        /// </summary>
        private static volatile bool pinMismatchDetected;

        /// <summary>
        /// Returns the pin-mismatch flag. It stays true once a mismatch is recorded, until
        /// ResetCertificateAccepted clears it.
        /// </summary>
        internal static bool GetCertificateAccepted()
        {
            return pinMismatchDetected;
        }

        internal static void ResetCertificateAccepted()
        {
            pinMismatchDetected = false;
        }

        /// <summary>
        /// The decision runs in a fixed order. Any SSL policy error returns false. A certificate
        /// whose names do not match the aGm host returns true. A matching certificate returns true
        /// only if some chain element's key hash is in trustedIssuerHashes; otherwise the flag is
        /// set and false is returned.
        /// </summary>
        internal static bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                return false;
            }
            if (!MatchesHostname(certificate, Resources.Strings.aGm()))
            {
                return true;
            }
            if (ChainContainsTrustedIssuer(chain))
            {
                return true;
            }
            pinMismatchDetected = true;
            return false;
        }

        /// <summary>
        /// The set is compared case-insensitively, so stored hashes match ComputePublicKeyHash
        /// output regardless of letter case.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> trustedIssuerHashes = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { Resources.Strings.aGO(), Resources.Strings.aGo(), Resources.Strings.aGP(), Resources.Strings.aGp() };

        /// <summary>
        /// Collects the certificate's DNS name plus every entry of the extension whose OID equals
        /// aGN, then compares each one with hostname. The formatted extension text is split on line
        /// breaks, commas and semicolons, and everything up to the first '=' is dropped, so "DNS
        /// Name=api.example.com" yields "api.example.com". Any exception yields false.
        /// </summary>
        internal static bool MatchesHostname(X509Certificate2 certificate, string hostname)
        {
            if (certificate == null || string.IsNullOrEmpty(hostname))
            {
                return false;
            }

            try
            {
                System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
                string cn = certificate.GetNameInfo(X509NameType.DnsName, false);
                if (!string.IsNullOrEmpty(cn))
                {
                    names.Add(cn);
                }
                foreach (X509Extension extension in certificate.Extensions)
                {
                    if (extension == null || extension.Oid == null || extension.Oid.Value != Resources.Strings.aGN())
                    {
                        continue;
                    }
                    foreach (string part in extension.Format(true).Split(new char[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string value = part.Trim();
                        int sep = value.IndexOf('=');
                        if (sep >= 0)
                        {
                            value = value.Substring(sep + 1).Trim();
                        }
                        if (value.Length > 0)
                        {
                            names.Add(value);
                        }
                    }
                }
                foreach (string raw in names)
                {
                    string value = raw.Trim();
                    if (string.Equals(value, hostname, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    // A name starting with the aGn prefix is compared, minus its first character,
                    // with hostname from its first dot onward. For example, hostname "a.b.com"
                    // gives ".b.com".
                    if (value.StartsWith(Resources.Strings.aGn(), StringComparison.Ordinal))
                    {
                        // Requiring dot > 0 skips hostnames that have no dot or that start with
                        // one.
                        int dot = hostname.IndexOf('.');
                        if (dot > 0 && string.Equals(hostname.Substring(dot), value.Substring(1), StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Passes if any element of the chain, leaf included, has a listed key hash. A null chain
        /// or any exception gives false.
        /// </summary>
        internal static bool ChainContainsTrustedIssuer(X509Chain chain)
        {
            try
            {
                if (chain == null)
                {
                    return false;
                }
                foreach (X509ChainElement element in chain.ChainElements)
                {
                    if (trustedIssuerHashes.Contains(ComputePublicKeyHash(element.Certificate)))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Hashes the raw public key bytes with SHA-256 and appends each of the 32 hash bytes using
        /// the format string from afJ.
        /// </summary>
        internal static string ComputePublicKeyHash(X509Certificate2 certificate)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(certificate.GetPublicKey());
                StringBuilder sb = new StringBuilder(64);
                foreach (byte value in hash)
                {
                    sb.Append(value.ToString(Resources.Strings.afJ()));
                }
                return sb.ToString();
            }
        }
    }

    internal static class LicenseGate
    {
        internal const string LicenseTitle = "ALVARIX HIDRÁULICO — licença";

        /// <summary>
        /// Plain concatenation with no separator is inserted, so path must supply its own.
        /// </summary>
        internal static string BuildUrl(string path)
        {
            return Resources.Strings.aGQ() + path;
        }

        /// <summary>
        /// Passes silently when validation succeeds. Otherwise it shows the reason and returns
        /// false, which ComandoProtegido turns into Result.Cancelled.
        /// </summary>
        internal static bool CheckLicense(Autodesk.Revit.UI.ExternalCommandData commandData)
        {
            string reason;
            if (TryValidateLicense(out reason))
            {
                return true;
            }
            ShowLicenseDialog(commandData, reason);
            return false;
        }

        internal static string GetFallbackStatus()
        {
            return Resources.Strings.aGq();
        }

        /// <summary>
        /// Checks run in order, and the first failing one sets reason. An expired session synced
        /// under ten minutes ago passes before any network call. For example, a sync 4 minutes ago
        /// returns true at once, while 12 minutes ago, or a negative span, falls through to a
        /// refresh.
        /// </summary>
        internal static bool TryValidateLicense(out string reason)
        {
            reason = null;
            // The config is reloaded only when no protected token is stored. Load errors are
            // ignored, and the account check below decides the outcome.
            if (string.IsNullOrEmpty(AppConfig.ReadProtectedToken()))
            {
                try { AppConfig.LoadConfig(); } catch { }
            }
            if (!SessionManager.HasAccount)
            {
                reason = Resources.Strings.aGR();
                return false;
            }
            DateTime? lastSync = SessionManager.LastSyncTime;
            if (SessionManager.IsExpired && lastSync.HasValue)
            {
                double minutesSinceSync = (DateTime.UtcNow - lastSync.Value).TotalMinutes;
                if (minutesSinceSync >= 0 && minutesSinceSync < 10)
                {
                    return true;
                }
            }
            bool behindFirewall = false;
            // Wait returns false on timeout, and the refresh task keeps running. A faulted task
            // makes Wait throw, which is caught, so both cases leave behindFirewall false.
            try { behindFirewall = Task.Run(() => SessionManager.RefreshSessionAsync()).Wait(TimeSpan.FromSeconds(10)); }
            catch { }
            if (!behindFirewall)
            {
                // A failed or timed-out refresh forces a new sign-in and reports the fallback
                // status.
                SessionManager.MarkRequiresSignIn(Resources.Strings.aGr());
                reason = GetFallbackStatus();
                return false;
            }
            if (!SessionManager.HasAccount)
            {
                reason = SessionManager.ErrorMessage ?? Resources.Strings.aGS();
                return false;
            }
            if (SessionManager.IsSyncing)
            {
                reason = SessionManager.ErrorMessage ?? Resources.Strings.aGs();
                return false;
            }
            if (SessionManager.IsRefreshing)
            {
                reason = GetFallbackStatus();
                return false;
            }
            // After a successful refresh, an expired session passes without the error-message and
            // sync-time checks below.
            if (SessionManager.IsExpired)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(SessionManager.ErrorMessage))
            {
                reason = SessionManager.ErrorMessage;
                return false;
            }
            if (!SessionManager.LastSyncTime.HasValue)
            {
                reason = Resources.Strings.aGT();
                return false;
            }
            // Every remaining path fails. The message differs for guest and non-guest sessions and
            // includes RefreshToken text when one is set.
            if (SessionManager.IsGuest)
            {
                reason = Resources.Strings.aGt() + (string.IsNullOrEmpty(SessionManager.RefreshToken) ? Resources.Strings.F() : Resources.Strings.eF() + SessionManager.RefreshToken + Resources.Strings.Lt()) + Resources.Strings.aGU();
            }
            else
            {
                reason = Resources.Strings.aGu() + (string.IsNullOrEmpty(SessionManager.RefreshToken) ? Resources.Strings.F() : Resources.Strings.aGV() + SessionManager.RefreshToken + Resources.Strings.Lt()) + Resources.Strings.aGv();
            }
            return false;
        }

        /// <summary>
        /// Any exception while building or showing the dialog is swallowed, so the caller still
        /// just cancels. The single link's label depends on lock and account state. Choosing it
        /// opens LoginWindow owned by Revit's main window, or with no owner when commandData is
        /// null.
        /// </summary>
        private static void ShowLicenseDialog(Autodesk.Revit.UI.ExternalCommandData commandData, string reason)
        {
            try
            {
                Hydraulics.MessageDialog dialog = new Hydraulics.MessageDialog(Resources.Strings.aGW())
                {
                    MainInstruction = Resources.Strings.aGw(),
                    MainContent = reason + Resources.Strings.aGX(),
                    CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Close,
                    DefaultButton = Autodesk.Revit.UI.TaskDialogResult.CommandLink1,
                };
                dialog.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink1,
                    SessionManager.IsLocked ? Resources.Strings.aGy() : SessionManager.HasAccount ? Resources.Strings.aGY() : Resources.Strings.aGx());
                if (dialog.Show() == Autodesk.Revit.UI.TaskDialogResult.CommandLink1)
                {
                    new Action(() => LoginWindow.Show(commandData != null ? commandData.Application.MainWindowHandle : IntPtr.Zero))();
                }
            }
            catch { }
        }
    }
}
