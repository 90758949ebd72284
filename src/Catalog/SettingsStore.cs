/*
 * Holds the 31 pressure-calculation settings as a fixed table of field definitions plus a
 * per-instance string array of current values, both addressed by the same position. Load reads
 * key=value lines from a per-user text file into a fresh instance seeded with defaults. Save
 * writes every field back in the same 1-based a1…a31 key format. GetValues turns the strings into
 * doubles, booleans or text for callers. Read-only fields are marked once in the static
 * constructor, and Load, Save and GetValues use their table default instead of Values; flags are
 * stored as the strings "Sim" or "Não".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Calculator;
using ALVARIX.Norralin.Pressao;

namespace Catalog;

internal sealed class SettingsStore
{
    /// <summary>
    /// Each entry's Index must equal its position in the array, because GetValues, Load and Save
    /// mix position and Index when addressing Values; the Name property carries the default value
    /// as text.
    /// </summary>
    public static readonly PressureInput[] Definitions = new PressureInput[31]
    {
        TextInput(0, "Altura do PTL:", "163", required: false),
        TextInput(1, "Diâmetro do PTL:", "32", required: false),
        TextInput(2, "Comprimento do PTL:", string.Empty, required: true),
        TextInput(3, "Pressão de saída [mca]:", "22", required: false),
        TextInput(4, "Velocidade máxima [m/s]:", "22", required: false),
        TextInput(5, "Redução diâmetro calculado [mm]:", "1", required: false),
        NumberInput(6, "Tolerância de perda de carga permitida [mca]:", "Não", required: true),
        TextInput(7, "Barrilete:", "Sim", required: false),
        TextInput(8, "Diâmetro real da RTG [”]:", "2\"", required: false),
        FlagInput(9, "Detalhamento:", value: true, required: true),
        NumberInput(10, "Respeitar antes da válvula de bloqueio (Comprimento mínimo para velocidade [m]):", "Sim", required: false),
        NumberInput(11, "Comprimento mínimo para o trecho a partir da válvula de bloqueio¹ [m]:", "0,2", required: false),
        NumberInput(12, "Comprimento mínimo entre curvas [m]:", "1", required: false),
        NumberInput(13, "Comprimento mínimo em curva de 90º [m]:", "0,2", required: false),
        TextInput(14, "Altura de hidrante de coluna [”]:", "15", required: false),
        FlagInput(15, "Hidrante de coluna maior que RTG gerada?:", value: true, required: false),
        FlagInput(16, "Hidrante blindado?:", value: true, required: false),
        FlagInput(17, "Separação do RTG por tipo de equipamento:", value: false, required: true),
        NumberInput(18, "Diâmetro do Ramal Independente [mm]:", "Não", required: true),
        TextInput(19, "Distância mínima entre hidrantes na edificação AVCB [m]:", string.Empty, required: false),
        FlagInput(20, "Distância de afastamento dos hidrantes AVCB das válvulas do barrilete:", value: true, required: false),
        TextInput(21, "Barrilete gera direcionamento das curvas:", "Não", required: false),
        TextInput(22, "Distância mínima entre elementos na edificação [m]:", string.Empty, required: false),
        FlagInput(23, "Proibir interferência de elementos nas RTG's?:", value: true, required: false),
        TextInput(24, "Curvas definidas pelo usuário [”]:", "90, 45", required: false),
        TextInput(25, "Distância para a alimentação das válvulas [m]:", string.Empty, required: false),
        FlagInput(26, "Válvula a partir da?:", value: false, required: true),
        TextInput(27, "Extensão do RAETV [m]:", string.Empty, required: false),
        FlagInput(28, "Emitir previa de orçamento a cada atualização?", value: false, required: true),
        FlagInput(29, "Alimentar válvulas das RTG's pela?:", value: false, required: true),
        NumberInput(30, Resources.Strings.BAm(), "0,2", required: false)
    };

    /// <summary>
    /// Positions whose value is fixed to the table default; the static constructor applies them to
    /// Definitions.
    /// </summary>
    private static readonly int[] ReadOnlyIndices = new int[15]
    {
        3, 4, 7, 8, 10, 11, 12, 13, 14, 15,
        16, 19, 20, 23, 27
    };

    public static readonly int[] MaskedIndices = new int[8] { 2, 6, 18, 9, 17, 26, 29, 28 };

    /// <summary>
    /// Current values as strings, one per definition and addressed by Index; it starts with each
    /// default, so a new instance or an early Load failure yields the defaults.
    /// </summary>
    public string[] Values = Definitions.Select((PressureInput input) => input.Name).ToArray();

    /// <summary>
    /// Position of the field read and written by IsEnabled and SetEnabled, which use the literal
    /// 28.
    /// </summary>
    public const int FlagIndex = 28;

    public PointSelection Context;

    private static PressureInput TextInput(int index, string label, string defaultValue, bool required = false)
    {
        return new PressureInput
        {
            Index = index,
            Label = label,
            Kind = TipoEntrada.Texto,
            Name = defaultValue,
            IsRequired = required
        };
    }

    private static PressureInput NumberInput(int index, string label, string defaultValue, bool required = false)
    {
        return new PressureInput
        {
            Index = index,
            Label = label,
            Kind = TipoEntrada.Numero,
            Name = defaultValue,
            IsRequired = required
        };
    }

    /// <summary>
    /// Encodes the boolean default as "Sim" for true and "Não" for false, the same encoding
    /// GetValues reads back, where only "Sim" counts as true.
    /// </summary>
    private static PressureInput FlagInput(int index, string label, bool value, bool required = false)
    {
        return new PressureInput
        {
            Index = index,
            Label = label,
            Kind = TipoEntrada.Booleano,
            Name = ((!value) ? "Não" : "Sim"),
            IsRequired = required
        };
    }

    /// <summary>
    /// Runs after the static field initializers, so Definitions already exists when the read-only
    /// marks are set, and before any instance copies defaults into Values.
    /// </summary>
    static SettingsStore()
    {
        int[] array = ReadOnlyIndices;
        foreach (int index in array)
        {
            Definitions[index].IsReadOnly = true;
        }
    }

    public bool IsEnabled()
    {
        // Any value other than exactly "Sim", including a lowercase or padded variant, reads as
        // disabled.
        return Values[28] == "Sim";
    }

    public void SetEnabled(bool enabled)
    {
        Values[28] = ((!enabled) ? "Não" : "Sim");
    }

    public static string SettingsFilePath()
    {
        // Per-user roaming application data folder; Save creates the subfolder when it is missing.
        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(folderPath, "ALVARIX.Norralin", "norralin_pressao.txt");
    }

    /// <summary>Número finito a partir do texto (aceita vírgula decimal).</summary>
    public static double? ParseNumber(string text)
    {
        // The comma is swapped for a dot so "0,2" parses as 0.2 under the invariant culture; text
        // using both separators, such as "1.000,5", becomes "1.000.5" and fails.
        string normalized = (text ?? string.Empty).Trim().Replace(',', '.');
        if (normalized.Length == 0)
        {
            return null;
        }
        // NumberStyles.Float allows signs, exponents and surrounding whitespace but no thousands
        // separators; "NaN" and "Infinity" parse successfully, hence the explicit finite check.
        if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) && !double.IsNaN(result) && !double.IsInfinity(result))
        {
            return result;
        }
        return null;
    }

    /// <summary>Valores na ordem dos campos: números como double e booleanos como boolean; campos somente leitura usam o valor padrão de <see cref="Definitions"/>.</summary>
    public List<object> GetValues()
    {
        List<object> list = new List<object>();
        for (int i = 0; i < Definitions.Length; i++)
        {
            PressureInput h = Definitions[i];
            // Read-only fields ignore whatever sits in Values and use the table default; a null
            // slot becomes empty text.
            string text = (h.IsReadOnly ? h.Name : (Values[h.Index] ?? string.Empty));
            switch (h.Kind)
            {
                case TipoEntrada.Numero:
                    {
                        double? num = ParseNumber(text);
                        // Falls back to the default, then to 0.0: at position 6 an unparsable
                        // entry gives 0.0 because its default "Não" is not a number, while at
                        // position 11 it gives 0.2.
                        list.Add(num.HasValue ? num.GetValueOrDefault() : ParseNumber(h.Name) ?? 0.0);
                        break;
                    }
                case TipoEntrada.Booleano:
                    // Exact, case-sensitive match; anything else, including an empty slot, is
                    // false.
                    list.Add(text == "Sim");
                    break;
                default:
                    list.Add(text);
                    break;
            }
        }
        return list;
    }

    public static SettingsStore Load()
    {
        // Seeded with defaults, so missing keys, skipped lines or an exception part-way through
        // leave those fields at their defaults while lines already read stay applied.
        SettingsStore i = new SettingsStore();
        try
        {
            string text = SettingsFilePath();
            if (!File.Exists(text))
            {
                return i;
            }
            string[] array = File.ReadAllLines(text, Encoding.UTF8);
            string[] array2 = array;
            foreach (string line in array2)
            {
                string text2 = line.TrimEnd('\r', '\n');
                if (text2.Trim().Length == 0 || text2.TrimStart().StartsWith("#"))
                {
                    continue;
                }
                // Splits at the first '=', so the value may itself contain '='; a line with
                // nothing before the '=' is ignored.
                int num = text2.IndexOf('=');
                if (num <= 0)
                {
                    continue;
                }
                string text3 = text2.Substring(0, num).Trim().ToLowerInvariant();
                string text4 = text2.Substring(num + 1).Trim();
                // Keys are case-insensitive and 1-based: "A3 = 12" sets position 2 to "12".
                if (!text3.StartsWith("a") || !int.TryParse(text3.Substring(1), out var result))
                {
                    continue;
                }
                int num2 = result - 1;
                if (num2 < 0 || num2 >= Definitions.Length)
                {
                    continue;
                }
                PressureInput h = Definitions[num2];
                // Read-only values in the file are ignored, keeping the table default.
                if (h.IsReadOnly)
                {
                    continue;
                }
                if (h.Kind == TipoEntrada.Booleano)
                {
                    // Literal flag strings are taken as they are; any other text for a flag is
                    // dropped, except for key a18, whose text goes through
                    // ReportBuilder.FormatYesNo and is stored as "Sim" only when that yields
                    // "Sim".
                    if (text4 == "Sim" || text4 == "Não")
                    {
                        i.Values[num2] = text4;
                    }
                    else if (result == 18 && text4.Length > 0)
                    {
                        i.Values[num2] = ((ReportBuilder.FormatYesNo(text4) == "Sim") ? "Sim" : "Não");
                    }
                }
                else if (h.Kind == TipoEntrada.Numero)
                {
                    // Numbers are kept as their original text, comma included, once they parse;
                    // invalid text leaves the previous value.
                    if (ParseNumber(text4).HasValue)
                    {
                        i.Values[num2] = text4;
                    }
                }
                else
                {
                    i.Values[num2] = text4;
                }
            }
            return i;
        }
        catch
        {
            // A read or I/O failure is not reported; the caller gets the instance as filled so
            // far.
            return i;
        }
    }

    public void Save()
    {
        try
        {
            // The header starts with '#', which Load skips as a comment.
            List<string> list = new List<string> { "#ALVARIX.Norralin Pressão" };
            PressureInput[] array = Definitions;
            foreach (PressureInput h in array)
            {
                // Keys are written as Index+1 to match the 1-based keys Load expects; line breaks
                // become spaces so each field stays on one line, and read-only fields are written
                // with their default.
                list.Add("a" + (h.Index + 1).ToString(CultureInfo.InvariantCulture) + "=" + ((h.IsReadOnly ? h.Name : Values[h.Index]) ?? string.Empty).Replace("\n", " ").Replace("\r", " "));
            }
            string text = SettingsFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(text));
            // UTF-8 without a byte order mark; the file is replaced as a whole, and any failure
            // here or above is swallowed without notice.
            File.WriteAllLines(text, list, new UTF8Encoding(false));
        }
        catch
        {
        }
    }
}
