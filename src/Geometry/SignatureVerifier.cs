/*
 * Checks whether a file on disk carries an acceptable code signature, in two independent ways that
 * IsFullyTrusted combines. IsAuthenticodeValid asks the Windows trust API to verify the file's
 * embedded Authenticode signature, including revocation checks. VerifySignedFile then inspects the
 * signer certificate itself: it needs the code-signing usage, plus a SHA-256 fingerprint match, an
 * exact common-name match, or both. Every public check turns any exception into false, so callers
 * only ever see a yes or no answer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Geometry
{
    internal static class SignatureVerifier
    {
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(
            IntPtr windowHandle,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
            ref WintrustData data);

        /// <summary>
        /// Action identifier passed to both WinVerifyTrust calls, so the verify and close steps run
        /// under the same policy.
        /// </summary>
        private static readonly Guid GenericVerifyAction = new Guid("{00AAC56B-CD44-11D0-8CC2-00C04FC295EE}");

        public static bool IsAuthenticodeValid(string path)
        {
            try
            {
                // The path is marshaled as a wide string into unmanaged memory, because
                // WinVerifyTrust reads this structure through a raw pointer.
                var fileInfo = new WintrustFileInfo
                {
                    Size = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)),
                    FilePath = path,
                    SubjectHandle = IntPtr.Zero,
                    KnownSubject = IntPtr.Zero
                };
                IntPtr fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                var data = new WintrustData
                {
                    Size = (uint)Marshal.SizeOf(typeof(WintrustData)),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeWholeChain,
                    UnionChoice = ChoiceFile,
                    FileInfo = fileInfoPointer,
                    StateAction = StateActionVerify,
                    ProvFlags = RevocationCheckChainExcludeRoot
                };
                try
                {
                    // A result of 0 means the signature verified; any nonzero status counts as
                    // failure. The close call must follow, reusing the same data, to release the
                    // state the verify call left in StateData.
                    int result = WinVerifyTrust(IntPtr.Zero, GenericVerifyAction, ref data);
                    data.StateAction = StateActionClose;
                    WinVerifyTrust(IntPtr.Zero, GenericVerifyAction, ref data);
                    return result == 0;
                }
                finally
                {
                    // DestroyStructure frees the marshaled path string before FreeHGlobal frees
                    // the block itself. This runs even if WinVerifyTrust throws.
                    Marshal.DestroyStructure(fileInfoPointer, typeof(WintrustFileInfo));
                    Marshal.FreeHGlobal(fileInfoPointer);
                }
            }
            catch { return false; }
        }

        public static bool IsSignedByAnyPublisher(string path)
        {
            return VerifySignedFile(path, AllowedThumbprints, "");
        }

        /// <summary>
        /// If both the thumbprint list and the name are empty, nothing is left to match and the
        /// answer is false. When both are given, both must match.
        /// </summary>
        internal static bool VerifySignedFile(string path, string[] thumbprints, string commonName)
        {
            try
            {
                var checkThumbprints = thumbprints != null && thumbprints.Length > 0;
                var checkName = !string.IsNullOrEmpty(commonName);
                if (!checkThumbprints && !checkName) return false;
                // Reads the signer certificate out of the file's signature; an unsigned or
                // unreadable file throws and ends in the catch.
                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                if (!HasCodeSigningUsage(certificate)) return false;
                if (checkThumbprints)
                {
                    // Compares against a SHA-256 of the certificate's raw bytes, not the
                    // certificate's own Thumbprint property. Entries are trimmed and compared
                    // case-insensitively, and null entries are treated as empty.
                    string hash = ComputeSha256Hex(certificate.RawData);
                    bool matched = false;
                    foreach (var thumbprint in thumbprints)
                    {
                        if (string.Equals((thumbprint ?? "").Trim(), hash, StringComparison.OrdinalIgnoreCase)) { matched = true; break; }
                    }
                    if (!matched) return false;
                }
                if (checkName && !string.Equals(GetCommonName(certificate.SubjectName), commonName, StringComparison.Ordinal)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the subject's CN value only when exactly one CN entry exists, otherwise null.
        /// For example, a subject with two CN entries yields null. A quoted value is unwrapped and
        /// its doubled quotes collapse, so "A""B" becomes A"B.
        /// </summary>
        internal static string GetCommonName(X500DistinguishedName name)
        {
            if (name == null) return null;
            var decoded = name.Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.DoNotUsePlusSign) ?? "";
            string commonName = null;
            int count = 0;
            foreach (var line in decoded.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = line.Trim();
                if (entry.StartsWith("CN=", StringComparison.Ordinal))
                {
                    var value = entry.Substring(3).Trim();
                    if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                    {
                        value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                    }
                    commonName = value;
                    count++;
                }
            }
            return count == 1 ? commonName : null;
        }

        private static bool HasCodeSigningUsage(X509Certificate2 certificate)
        {
            // Only the first enhanced-key-usage extension is examined. A certificate with no such
            // extension fails.
            foreach (var extension in certificate.Extensions)
            {
                if (extension is X509EnhancedKeyUsageExtension usageExtension)
                {
                    foreach (var usage in usageExtension.EnhancedKeyUsages)
                    {
                        if (usage.Value == "1.3.6.1.5.5.7.3.3") return true;
                    }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// The 32 hash bytes become 64 lowercase hex characters, which is the form thumbprint
        /// entries are compared against.
        /// </summary>
        private static string ComputeSha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var builder = new StringBuilder(64);
                foreach (var value in sha.ComputeHash(data)) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }

        public static bool IsFullyTrusted(string path)
        {
            // Both checks must pass; the publisher check runs only if the platform verification
            // succeeds.
            return IsAuthenticodeValid(path) && IsSignedByAnyPublisher(path);
        }

        internal static readonly string[] AllowedThumbprints = new string[0];

        private struct WintrustFileInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string FilePath;
            public IntPtr SubjectHandle;
            public IntPtr KnownSubject;
        }

        private struct WintrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        private const uint UiNone = 2u;
        private const uint RevokeWholeChain = 1u;
        private const uint RevocationCheckChainExcludeRoot = 128u;
        private const uint ChoiceFile = 1u;
        private const uint StateActionVerify = 1u;
        private const uint StateActionClose = 2u;

        internal const string EmptyText = "";
        private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";
    }
}
