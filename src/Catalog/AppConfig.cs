using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Catalog
{
    /// <summary>
    /// Configurações do usuário gravadas em arquivo texto chave=valor na pasta de dados do aplicativo:
    /// endereço do servidor, token protegido, e-mail, favoritos e pasta de famílias.
    /// </summary>
    internal static class AppConfig
    {
        private const string ConfigFile = "config.txt";

        /// <summary>Base address of the server (sign-in, updates and family catalogue).</summary>
        public static string ProductName = Resources.Strings.BgB();

        /// <summary>The signed-in user's e-mail.</summary>
        public static string UserEmail;

        /// <summary>The favourite family ids, joined by the favourites separator.</summary>
        public static string CompanyName;

        // Null keeps the default folder under the app data folder.
        private static string familyFolder;

        // The token as stored: protected for the current user, then base64.
        private static string protectedToken;

        public static string AppDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.Ky());
        }

        /// <summary>Root of the downloaded family cache (&lt;root&gt;\id\version\file.rfa).</summary>
        public static string DataFolder()
        {
            return string.IsNullOrEmpty(familyFolder) ? Path.Combine(AppDataFolder(), "familias") : familyFolder;
        }

        private static string ConfigPath()
        {
            return Path.Combine(AppDataFolder(), ConfigFile);
        }

        /// <summary>Reads the file; a missing file or key keeps the default.</summary>
        public static void LoadConfig()
        {
            string path = ConfigPath();
            if (!File.Exists(path)) return;
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string linha in File.ReadAllLines(path))
            {
                int igual = linha.IndexOf('=');
                if (igual <= 0) continue;
                valores[linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
            }
            if (valores.TryGetValue("server", out string servidor) && servidor.Length > 0) ProductName = servidor;
            valores.TryGetValue("email", out UserEmail);
            valores.TryGetValue("favorites", out CompanyName);
            valores.TryGetValue("data", out familyFolder);
            valores.TryGetValue("token", out protectedToken);
        }

        public static void SaveConfig()
        {
            Directory.CreateDirectory(AppDataFolder());
            File.WriteAllLines(ConfigPath(), new[]
            {
                "server=" + ProductName,
                "email=" + UserEmail,
                "favorites=" + CompanyName,
                "data=" + familyFolder,
                "token=" + protectedToken
            });
        }

        /// <summary>The stored token, or null when none is stored or it cannot be read by this user.</summary>
        public static string ReadProtectedToken()
        {
            if (string.IsNullOrEmpty(protectedToken)) return null;
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Stores the token protected for the current user and saves; null or empty removes it.</summary>
        public static void WriteProtectedToken(string token)
        {
            protectedToken = string.IsNullOrEmpty(token) ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
            SaveConfig();
        }
    }
}
