/*
 * Describes catalog entries for Revit family files and maps each entry to a fixed path in the
 * local cache folder, built from the id, version and file name after each is cleaned by Seguro.
 * EmCache only checks whether a file exists at that path. It does not compare size or sha256.
 * Catalogo groups the entries with the category list and a loosely typed license dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Catalog;

namespace ALVARIX.Norralin.Familias
{
    // ------------------------------------------------------------------
    // Itens tipados do catalogo de familias Revit (.rfa).
    // ------------------------------------------------------------------
    internal class FamiliaInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string category { get; set; }
        public string manufacturer { get; set; }
        public string version { get; set; }
        public long   size { get; set; }               // tamanho do .rfa
        public string file_name { get; set; }          // nome original do .rfa
        public string sha256 { get; set; }

        // Chave de cache = id + version.
        public string ChaveCache => Seguro(id) + "|" + Seguro(version);

        // Caminho canonico na cache: <cache>\<id>\<version>\<filename>
        public string ArquivoCache =>
            Path.Combine(AppConfig.DataFolder(), Seguro(id), Seguro(version), NomeArquivo);

        private string NomeArquivo
        {
            get
            {
                // Path.GetFileName drops any directory part, so "dir/a.RFA" gives "a.RFA", which
                // is kept as is because the extension check ignores case. If file_name is blank,
                // id "abc" gives "abc.rfa".
                string baseNome = Seguro(
                    string.IsNullOrWhiteSpace(file_name)
                        ? Path.GetFileName(id) + ".rfa"
                        : Path.GetFileName(file_name.Trim()));
                if (!baseNome.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
                    baseNome += ".rfa";
                return baseNome;
            }
        }

        public bool EmCache => File.Exists(ArquivoCache);

        internal static string Seguro(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = (s ?? "").Replace(c, '_');
            // Invalid characters become '_'. If only spaces and dots remain, as with "..", the
            // fallback "comum" is used. Otherwise the untrimmed string is returned.
            return (s ?? "").Trim(' ', '.').Length != 0 ? s : "comum";
        }
    }

    // Catálogo tipado.
    internal class Catalogo
    {
        public List<string> categories { get; set; }
        public List<FamiliaInfo> families { get; set; }
        public Dictionary<string, object> license { get; set; }
    }
}
