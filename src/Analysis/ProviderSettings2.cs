/*
 * Keeps per-user assistant settings: the provider, language, culture and endpoint, three flags,
 * and per-provider model names and API keys. Load decrypts a DPAPI-protected JSON file and copies
 * each recognized, correctly typed key into a fresh instance. Save builds the same map, encrypts
 * it and swaps it into place through a temporary file. The setters only change memory, so nothing
 * reaches disk until Save runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Hydraulics;
using ALVARIX.Norralin.Assistente;

namespace Analysis
{
    /// <summary>
    /// Persistência do Assistente de Engenharia. Fica em APPDATA do USUÁRIO,
    /// então sobrevive a atualizações e reinstalações do add-in. O conteúdo é cifrado
    /// com DPAPI (escopo do usuário) antes de ir ao disco.
    /// </summary>
    internal sealed class ProviderSettings2
    {
        /// <summary>
        /// Model names keyed by the provider's enum value as text, e.g. "2".
        /// </summary>
        private readonly Dictionary<string, string> _model = new Dictionary<string, string>();
        /// <summary>
        /// API key overrides, keyed the same way; Load and SetProviderOverride store only non-empty
        /// values.
        /// </summary>
        private readonly Dictionary<string, string> _apiKey = new Dictionary<string, string>();

        public Provedor Provider;
        /// <summary>
        /// Load sets this only on failure, naming the exception type.
        /// </summary>
        public string ErrorMessage;
        public string Language = Resources.Strings.q();
        public string Culture = Resources.Strings.CrY();

        /// <summary>
        /// Skips a missing or blank stored model and falls back to the provider's first supported
        /// model, then to the default text.
        /// </summary>
        public string GetProviderValue(Provedor p)
        {
            string m;
            var padroes = ProviderSettings.GetSupportedModels(p);
            if (_model.TryGetValue(((int)p).ToString(), out m) && !string.IsNullOrWhiteSpace(m)) return m;
            return padroes.Length > 0 ? padroes[0] : Resources.Strings.q();
        }
        /// <summary>
        /// Null becomes the default text; whitespace-only input trims to empty, which
        /// GetProviderValue then skips.
        /// </summary>
        public void SetProviderValue(Provedor p, string modelo) { _model[((int)p).ToString()] = (modelo ?? Resources.Strings.q()).Trim(); }

        public string GetProviderOverride(Provedor p) { string k; return _apiKey.TryGetValue(((int)p).ToString(), out k) ? k : null; }
        public bool HasProviderOverride(Provedor p) { return !string.IsNullOrEmpty(GetProviderOverride(p)); }
        /// <summary>
        /// Null or empty removes the entry, so HasProviderOverride becomes false.
        /// </summary>
        public void SetProviderOverride(Provedor p, string chave) { if (string.IsNullOrEmpty(chave)) _apiKey.Remove(((int)p).ToString()); else _apiKey[((int)p).ToString()] = chave; }

        /// <summary>
        /// Null means valid; otherwise a message is returned. A key needs 20 to 400 characters,
        /// each with a code from 33 to 126, so spaces fail; a 19-character key fails on length
        /// before its characters are checked.
        /// </summary>
        public static string ValidateApiKey(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return Resources.Strings.cGt();
            if (chave.Length < 20 || chave.Length > 400) return Resources.Strings.cGU();
            foreach (var c in chave) if (c < 33 || c > 126) return Resources.Strings.cGu();
            return null;
        }

        /// <summary>
        /// Entropy shared by Protect and Unprotect; changing it makes previously saved files
        /// unreadable.
        /// </summary>
        private static readonly byte[] Entropia = System.Text.Encoding.UTF8.GetBytes(Resources.Strings.cgA());

        /// <summary>
        /// A missing file gives defaults; any exception in the read is caught, sets ErrorMessage,
        /// and the instance returns with the fields applied so far.
        /// </summary>
        public static ProviderSettings2 Load(string caminho = null)
        {
            var c = new ProviderSettings2();
            caminho = caminho ?? GetBackupPath();
            try
            {
                if (!File.Exists(caminho)) return c;
                var cifrado = File.ReadAllBytes(caminho);
                // Uses CurrentUser scope, so a file protected under another Windows account fails
                // here and lands in the catch.
                var claro = ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.CurrentUser);
                var raiz = new JsonSerializer().Deserialize(System.Text.Encoding.UTF8.GetString(claro)) as Dictionary<string, object>;
                // Wipes the decrypted bytes once they are parsed.
                Array.Clear(claro, 0, claro.Length);
                // A JSON root that is not an object casts to null, which gives defaults.
                if (raiz == null) return c;

                // Only a boxed int from 0 to 5 is taken; a 7, or a long, leaves the default.
                if (raiz.ContainsKey(Resources.Strings.cGV()) && raiz[Resources.Strings.cGV()] is int) { int pi = (int)raiz[Resources.Strings.cGV()]; if (pi >= 0 && pi <= 5) c.Provider = (Provedor)pi; }
                // Empty text is accepted here, unlike Culture and Endpoint.
                if (raiz.ContainsKey(Resources.Strings.cGv()) && (raiz[Resources.Strings.cGv()] as string) != null) c.Language = (string)raiz[Resources.Strings.cGv()];
                if (raiz.ContainsKey(Resources.Strings.cGW()))
                {
                    var s = raiz[Resources.Strings.cGW()] as string;
                    if (s != null && s.Length > 0) c.Culture = s;
                }
                if (raiz.ContainsKey(Resources.Strings.cGw()))
                {
                    var sc = raiz[Resources.Strings.cGw()] as string;
                    if (sc != null && sc.Length > 0) c.Endpoint = sc;
                }
                if (raiz.ContainsKey(Resources.Strings.cGX()) && raiz[Resources.Strings.cGX()] is bool) { bool be = (bool)raiz[Resources.Strings.cGX()]; c.Enabled = be; }
                if (raiz.ContainsKey(Resources.Strings.cGx()) && raiz[Resources.Strings.cGx()] is bool) { bool am = (bool)raiz[Resources.Strings.cGx()]; c.Verbose = am; }
                if (raiz.ContainsKey(Resources.Strings.CFl()) && raiz[Resources.Strings.CFl()] is Dictionary<string, object>)
                {
                    // Non-string values are skipped; empty model names are kept.
                    foreach (var kv in (Dictionary<string, object>)raiz[Resources.Strings.CFl()]) { var s = kv.Value as string; if (s != null) c._model[kv.Key] = s; }
                }
                if (raiz.ContainsKey(Resources.Strings.BJs()) && raiz[Resources.Strings.BJs()] is bool) { bool bloqueado = (bool)raiz[Resources.Strings.BJs()]; c.Locked = bloqueado; }
                if (raiz.ContainsKey(Resources.Strings.cGY()) && raiz[Resources.Strings.cGY()] is Dictionary<string, object>)
                {
                    foreach (var kv in (Dictionary<string, object>)raiz[Resources.Strings.cGY()])
                    {
                        var s = kv.Value as string;
                        if (s != null && s.Length > 0) c._apiKey[kv.Key] = s;
                    }
                }
            }
            catch (Exception ex) { c.ErrorMessage = Resources.Strings.cGy() + ex.GetType().Name + Resources.Strings.cGZ(); }
            return c;
        }

        /// <summary>
        /// Unlike Load, failures here propagate to the caller.
        /// </summary>
        public void Save(string caminho = null)
        {
            caminho = caminho ?? GetBackupPath();
            // Load does not read back the constant 1 under the first key; null text fields fall
            // back to their field defaults.
            var raiz = new Dictionary<string, object>
            {
                { Resources.Strings.afO(), 1 },
                { Resources.Strings.cGV(), (int)Provider },
                { Resources.Strings.CFl(), _model.ToDictionary(kv => kv.Key, kv => (object)kv.Value) },
                { Resources.Strings.BJs(), Locked },
                { Resources.Strings.cGv(), Language ?? Resources.Strings.q() },
                { Resources.Strings.cGW(), Culture ?? Resources.Strings.CrY() },
                { Resources.Strings.cGw(), Endpoint ?? Resources.Strings.cGz() },
                { Resources.Strings.cGX(), Enabled },
                { Resources.Strings.cGx(), Verbose },
                { Resources.Strings.cGY(), _apiKey.ToDictionary(kv => kv.Key, kv => (object)kv.Value) }
            };
            var claro = System.Text.Encoding.UTF8.GetBytes(new JsonSerializer().Serialize(raiz));
            var cifrado = ProtectedData.Protect(claro, Entropia, DataProtectionScope.CurrentUser);
            Array.Clear(claro, 0, claro.Length);
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            var tmp = caminho + Resources.Strings.Bga();
            File.WriteAllBytes(tmp, cifrado);
            // Replace troca o arquivo de uma vez no mesmo volume: o arquivo final não fica ausente
            // se a escrita falha no meio. Move direto serve quando o destino ainda não existe.
            if (File.Exists(caminho)) File.Replace(tmp, caminho, null); else File.Move(tmp, caminho);
        }

        /// <summary>
        /// These defaults, with all flags false, stay when the file lacks a key or gives it a
        /// different type.
        /// </summary>
        public string Endpoint = Resources.Strings.cGz();
        public bool Enabled;
        public bool Verbose;
        public bool Locked;
        /// <summary>
        /// Names a different file than GetBackupPath, which Load and Save use when no path is
        /// given.
        /// </summary>
        public static string GetSettingsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.Ky(), Resources.Strings.cGs());
        }

        public static string GetBackupPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.Ky(), Resources.Strings.cGT());
        }
    }
}
