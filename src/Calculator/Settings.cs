/*
 * Holds user preferences as public fields with defaults and stores them as a key=value text file
 * under the application data folder. Load starts from the defaults, writes a new file when none
 * exists, and otherwise overwrites only the fields whose key matches and whose value parses and
 * passes its check. Save rewrites the whole file from the current fields, with fixed lines from
 * Resources.Strings between the value lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Calculator
{
    /// <summary>Preferências do usuário gravadas em arquivo texto chave=valor na pasta de dados do aplicativo.</summary>
    internal sealed class Settings
    {
        /// <summary>
        /// These defaults stay in place whenever the file lacks a key or holds a rejected value.
        /// </summary>
        public double SampleIntervalMs = 300d;
        public string ProfileName = Resources.Strings.q();
        public double ThresholdPercent = 90d;
        public double ScaleFactor = 2d;
        public double PrimaryScale = 1d;
        public double SecondaryLimit = 10d;
        public double TertiaryLimit = 10d;
        public string PrimaryLabel = Resources.Strings.aFP();
        public string SecondaryLabel = Resources.Strings.aFp();
        public string TertiaryLabel = Resources.Strings.aFQ();
        public string QuaternaryLabel = Resources.Strings.aFq();

        /// <summary>
        /// Commas become dots and the invariant culture is used, so '2,5' and '2.5' both read as
        /// 2.5. Both bounds are inclusive.
        /// </summary>
        private static bool TryParseInRange(string texto, double minimo, double maximo, out double valor)
            => double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor) && valor >= minimo && valor <= maximo;

        /// <summary>
        /// The path is computed on every call, and Load and Save both use it, so they always read
        /// and write the same file.
        /// </summary>
        internal static string GetSettingsPath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.Ky(), Resources.Strings.aeY());

        /// <summary>Lê o arquivo; se não existir, grava os valores padrão. Linhas inválidas são ignoradas.</summary>
        public static Settings Load()
        {
            var config = new Settings();
            try
            {
                // On first run the defaults are saved and returned without reading anything.
                if (!File.Exists(GetSettingsPath()))
                {
                    config.Save();
                    return config;
                }
                foreach (string linha in File.ReadAllLines(GetSettingsPath()))
                {
                    int igual = linha.IndexOf('=');
                    // Lines with no '=' or a leading '=', and lines whose trimmed start matches
                    // either prefix from Resources.Strings, are skipped.
                    if (igual <= 0 || linha.TrimStart().StartsWith(Resources.Strings.Kz()) || linha.TrimStart().StartsWith(Resources.Strings.Cn())) continue;
                    // Splitting at the first '=' lets a value contain further '=' characters.
                    string chave = linha.Substring(0, igual).Trim();
                    string valor = linha.Substring(igual + 1).Trim();

                    // Keys compare case-insensitively. A value outside its range is ignored and
                    // the previous value stays; for example, an interval of 5 is below 10. When a
                    // key appears twice, the later line wins.
                    if (chave.Equals(Resources.Strings.aey(), StringComparison.OrdinalIgnoreCase) && TryParseInRange(valor, 10d, 100000d, out double intervalo))
                        config.SampleIntervalMs = intervalo;
                    else if (chave.Equals(Resources.Strings.aeZ(), StringComparison.OrdinalIgnoreCase))
                        config.ProfileName = valor;
                    else if (chave.Equals(Resources.Strings.aez(), StringComparison.OrdinalIgnoreCase) && VectorMath.TryParseBearing(valor, out double limiar))
                        config.ThresholdPercent = limiar;
                    else if (chave.Equals(Resources.Strings.aFA(), StringComparison.OrdinalIgnoreCase) && TryParseInRange(valor, 0.1, 20d, out double escala))
                        config.ScaleFactor = escala;
                    else if (chave.Equals(Resources.Strings.aFa(), StringComparison.OrdinalIgnoreCase) && TryParseInRange(valor, 0.1, 20d, out double escalaPrimaria))
                        config.PrimaryScale = escalaPrimaria;
                    else if (chave.Equals(Resources.Strings.aFB(), StringComparison.OrdinalIgnoreCase) && TryParseInRange(valor, 0.5, 500d, out double limiteSecundario))
                        config.SecondaryLimit = limiteSecundario;
                    else if (chave.Equals(Resources.Strings.aFb(), StringComparison.OrdinalIgnoreCase) && TryParseInRange(valor, 0.1, 500d, out double limiteTerciario))
                        config.TertiaryLimit = limiteTerciario;
                    else if (chave.Equals(Resources.Strings.aFC(), StringComparison.OrdinalIgnoreCase) && valor.Trim().Length > 0)
                        config.PrimaryLabel = valor.Trim();
                    else if (chave.Equals(Resources.Strings.aFc(), StringComparison.OrdinalIgnoreCase) && valor.Trim().Length > 0)
                        config.SecondaryLabel = valor.Trim();
                    else if (chave.Equals(Resources.Strings.aFD(), StringComparison.OrdinalIgnoreCase) && valor.Trim().Length > 0)
                        config.TertiaryLabel = valor.Trim();
                    else if (chave.Equals(Resources.Strings.aFd(), StringComparison.OrdinalIgnoreCase) && valor.Trim().Length > 0)
                        config.QuaternaryLabel = valor.Trim();
                }
            }
            catch
            {
            }
            // An exception while reading stops the parsing, but the fields set before it are kept.
            return config;
        }

        /// <summary>Grava todas as preferências; falhas de gravação são ignoradas.</summary>
        public void Save()
        {
            // Errors while creating the folder or writing the file are swallowed, so callers never
            // see them.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GetSettingsPath()));
                // Numbers are written with the invariant culture so that Load's parser reads them
                // back. UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllLines(GetSettingsPath(), new[]
                {
                    Resources.Strings.aFE(),
                    Resources.Strings.aFe(),
                    Resources.Strings.aFF() + SampleIntervalMs.ToString(CultureInfo.InvariantCulture),
                    Resources.Strings.aFf(),
                    Resources.Strings.aFG() + ProfileName,
                    Resources.Strings.aFg(),
                    Resources.Strings.aFH() + ThresholdPercent.ToString(CultureInfo.InvariantCulture),
                    Resources.Strings.aFh(),
                    Resources.Strings.aFI() + ScaleFactor.ToString(CultureInfo.InvariantCulture),
                    Resources.Strings.aFi() + PrimaryScale.ToString(CultureInfo.InvariantCulture),
                    Resources.Strings.aFJ() + SecondaryLimit.ToString(CultureInfo.InvariantCulture),
                    Resources.Strings.aFj() + TertiaryLimit.ToString(CultureInfo.InvariantCulture),
                    Resources.Strings.aFK(),
                    Resources.Strings.aFk() + PrimaryLabel,
                    Resources.Strings.aFL(),
                    Resources.Strings.aFl(),
                    Resources.Strings.aFM() + SecondaryLabel,
                    Resources.Strings.aFm(),
                    Resources.Strings.aFN() + TertiaryLabel,
                    Resources.Strings.aFn(),
                    Resources.Strings.aFO(),
                    Resources.Strings.aFo() + QuaternaryLabel
                }, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
