/*
 * Fetches an update description over HTTPS from a fixed domain, validates it, and downloads the
 * package it names. FindUpdateAsync calls FetchUpdateInfoAsync, which parses the JSON through
 * ParseUpdateInfo and rejects entries with missing fields or untrusted URLs. It then keeps the
 * result only if IsNewerVersion says it beats the running version. DownloadPackageAsync re-checks
 * the URL, verifies the SHA-256 of the downloaded bytes and writes them to a temp folder. All
 * methods share one static HttpClient, and network or parse failures surface as null rather than
 * exceptions.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Hydraulics;

namespace Geometry
{
    internal sealed class UpdateInfo
    {
        public string Version;
        public string Channel;
        public string PackageUrl;
        public string PackageHash;
        public string Title;
        public string Publisher;
        public string SignerThumbprint;
    }

    internal static class UpdateService
    {
        internal const bool EnableTestMode = false;

        private static readonly Regex VersionPattern = new Regex("^[0-9]+\\.[0-9]+\\.[0-9]+(\\.[0-9]+)?$");

        /// <summary>
        /// TLS succeeds only if the platform reports no policy errors, the host passes
        /// IsTrustedHost, and ChainContainsTrustedIssuer accepts the chain. The 8-second timeout
        /// applies to every request through this shared client.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None
                && IsTrustedHost(request?.RequestUri?.Host ?? "")
                && global::Calculator.CertificateValidator.ChainContainsTrustedIssuer(chain)
        })
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        private static readonly JsonSerializer Serializer = new JsonSerializer();

        internal static bool IsTrustedHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            host = host.ToLowerInvariant();
            // Lowercases first, then accepts the domain itself or any subdomain. The leading dot
            // in the suffix stops a name that merely ends in the same letters from passing.
            return host == "hydro-updates.example" || host.EndsWith(".hydro-updates.example", StringComparison.Ordinal);
        }

        internal static bool IsTrustedUrl(string url)
        {
            try
            {
                // A relative or malformed string throws here and yields false. Plain http on a
                // trusted host is also rejected.
                var uri = new Uri(url);
                if (!IsTrustedHost(uri.Host)) return false;
                return uri.Scheme == Uri.UriSchemeHttps;
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares part by part, padding the shorter version with zeros. For example, 1.2.10
        /// against 1.2.9 returns true because 10 &gt; 9. 1.2 against 1.2.0 returns false because
        /// equal versions are not newer.
        /// </summary>
        internal static bool IsNewerVersion(string candidate, string current)
        {
            var candidateParts = ParseVersionParts(candidate);
            var currentParts = ParseVersionParts(current);
            int count = Math.Max(candidateParts.Length, currentParts.Length);
            for (int index = 0; index < count; index++)
            {
                int candidatePart = index < candidateParts.Length ? candidateParts[index] : 0;
                int currentPart = index < currentParts.Length ? currentParts[index] : 0;
                if (candidatePart != currentPart) return candidatePart > currentPart;
            }
            return false;
        }

        private static int[] ParseVersionParts(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return new int[0];
            var segments = version.Trim().Split('.');
            var parts = new int[segments.Length];
            for (int index = 0; index < segments.Length; index++)
            {
                int length = 0;
                while (length < segments[index].Length && char.IsDigit(segments[index][length])) length++;
                int.TryParse(segments[index].Substring(0, length), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parts[index]);
            }
            return parts;
        }

        internal static UpdateInfo ParseUpdateInfo(string json)
        {
            try
            {
                // Anything other than a JSON object at the top level yields null. Fields are taken
                // from the keys exactly as named here.
                if (!(Serializer.Deserialize(json) is System.Collections.Generic.Dictionary<string, object> root)) return null;
                var info = new UpdateInfo
                {
                    Version = GetString(root, "latest"),
                    Channel = GetString(root, "minimum"),
                    Title = GetString(root, "cutoffDate"),
                    Publisher = GetString(root, "sha256"),
                    SignerThumbprint = GetString(root, "signerThumbprint")
                };
                var downloads = GetObject(root, "downloads");
                if (downloads != null)
                {
                    info.PackageUrl = GetString(downloads, "dll");
                    info.PackageHash = GetString(downloads, "bundleSha256");
                }
                // The version must match VersionPattern, which also limits it to digits and dots
                // before it reaches the package file name.
                if (string.IsNullOrWhiteSpace(info.Version) || !VersionPattern.IsMatch(info.Version.Trim())) return null;
                return info;
            }
            catch { return null; }
        }

        private static string GetString(System.Collections.Generic.Dictionary<string, object> values, string key)
        {
            return values != null && values.TryGetValue(key, out var value) && value != null ? value.ToString() : null;
        }

        private static System.Collections.Generic.Dictionary<string, object> GetObject(System.Collections.Generic.Dictionary<string, object> values, string key)
        {
            return values != null && values.TryGetValue(key, out var value) && value is System.Collections.Generic.Dictionary<string, object> nested ? nested : null;
        }

        internal static async Task<UpdateInfo> FetchUpdateInfoAsync(string url = null, CancellationToken cancellation = default)
        {
            try
            {
                // Trailing slashes are trimmed so that appending the fixed path never produces a
                // double slash.
                string baseUrl = (url ?? global::Catalog.AppConfig.ProductName).TrimEnd('/');
                using (var response = await Client.GetAsync(baseUrl + "/v1/updates/prilavel-hid-2026.json", cancellation).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var info = ParseUpdateInfo(content);
                    if (info == null) return null;
                    // The version, package URL and hash are all required, since
                    // DownloadPackageAsync cannot proceed without any of them.
                    if (string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.PackageUrl) || string.IsNullOrWhiteSpace(info.PackageHash)) return null;
                    if (!IsTrustedUrl(info.PackageUrl)) return null;
                    // The extra LicenseValidator check applies only when KeyStore.HasSecondaryKeys
                    // is set.
                    if (global::Calculator.KeyStore.HasSecondaryKeys && !global::Calculator.LicenseValidator.IsValidLicense(info.Version, info.PackageHash, info.Publisher, info.SignerThumbprint)) return null;
                    return info;
                }
            }
            catch { return null; }
        }

        internal static async Task<UpdateInfo> FindUpdateAsync(string version, string url = null, CancellationToken cancellation = default)
        {
            var info = await FetchUpdateInfoAsync(url, cancellation).ConfigureAwait(false);
            return info != null && IsNewerVersion(info.Version, version) ? info : null;
        }

        internal static async Task<string> DownloadPackageAsync(UpdateInfo info, string targetDirectory = null, CancellationToken cancellation = default)
        {
            try
            {
                // The URL is checked again here, because callers may pass an UpdateInfo that did
                // not come from FetchUpdateInfoAsync.
                if (info == null || !IsTrustedUrl(info.PackageUrl) || string.IsNullOrWhiteSpace(info.PackageHash)) return null;
                using (var response = await Client.GetAsync(info.PackageUrl, cancellation).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // The whole body is held in memory and hashed before anything is written. A
                    // mismatch, ignoring case and surrounding spaces, leaves nothing on disk.
                    if (!string.Equals(ComputeSha256Hex(data), info.PackageHash.Trim(), StringComparison.OrdinalIgnoreCase)) return null;
                    // CreateDirectory does nothing if the folder exists. WriteAllBytes replaces an
                    // earlier file for the same version.
                    string directory = targetDirectory ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PRILAVEL.Norralin");
                    System.IO.Directory.CreateDirectory(directory);
                    string path = System.IO.Path.Combine(directory, "ALVARIX.Norralin." + info.Version + ".bundle.dll");
                    System.IO.File.WriteAllBytes(path, data);
                    return path;
                }
            }
            catch { return null; }
        }

        internal static string ComputeSha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var builder = new StringBuilder(64);
                foreach (var value in sha.ComputeHash(data)) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
