/*
 * Holds the options for pipe hydraulic calculations and stores them as a key and value text file
 * in the user's application data folder, or in a folder set through CustomDataFolder. GetEntries
 * describes each option once, as a key plus a getter that renders the field as text and a setter
 * that parses text back. Load and Save both walk that one list, so an option added there is saved
 * and loaded. Load starts from the field defaults and overlays the current file. When that file is
 * absent, it overlays an older file and then a file read only for the Hazen-Williams entries.
 * Read-only properties turn the chosen loss method and its parameters into display and report
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ALVARIX.Norralin;
using Strings = Resources.Strings;

namespace Hydraulics;

/// <summary>
/// All fields are public, and assigning them directly skips every check. Only the text setters
/// built in GetEntries filter input, by range, blankness or parse success.
/// </summary>
internal sealed class PipeSettings
{
    /// <summary>
    /// With the parameterless constructor, and when no saved value from 0 to 2 is read, this keeps
    /// the enum's default value, the one numbered 0.
    /// </summary>
    public MetodoPerda LossMethod;

    public double HazenWilliamsC = 140.0;

    public double HazenWilliamsK = 10.643;

    public double HazenWilliamsDiameterExponent = 4.87;

    public double HazenWilliamsFlowExponent = 1.852;

    public bool UsePlasticPipe;

    public bool IncludeLocalLosses;

    public bool CheckVelocity;

    public double LocalLossFactor = 0.2;

    public double SafetyFactor = 2.0;

    public int MaterialIndex = 4;

    /// <summary>
    /// Taken from table entry 4 so that it matches the default MaterialIndex. MaterialName then
    /// resolves to that material instead of the custom text. Changing one of these two defaults
    /// without the other breaks the match.
    /// </summary>
    public double Roughness = HydraulicCalculator.PipeMaterials[4].Roughness;

    public double WaterTemperature = 20.0;

    public double AtmosphericPressure = 760.0;

    public double AmbientTemperature = 25.0;

    public double SuctionHeight = 0.5;

    public string DefaultSystemName = Strings.Kh();

    public double DefaultDiameter = 25.0;

    public double MaxVelocity = 2.0;

    public double MinVelocity = 0.5;

    public double PumpEfficiency = 0.85;

    public double MinPressure = 0.5;

    public double RecommendedPressure = 3.0;

    public double MinVelocityLimit = 0.6;

    public double MaxVelocityLimit = 1.5;

    public bool ShowFlowLabels = true;

    public bool ShowPressureLabels = true;

    public string FlowLabelFormat = Strings.Ig();

    public string PressureLabelFormat = Strings.IH();

    public bool ShowDiameterLabels = true;

    public bool ShowVelocityLabels = true;

    public string VelocityLabelFormat = Strings.Ih();

    public string DiameterLabelFormat = Strings.KI();

    public bool ExportReport = true;

    public bool OpenReportAfterExport;

    public bool ShowWarnings = true;

    public bool VerboseLog;

    /// <summary>
    /// This coefficient and the two exponents after it apply when UsePlasticPipe is true, and the
    /// steel trio applies otherwise. FwhCoefficient, FwhFlowExponent and FwhDiameterExponent choose
    /// between them.
    /// </summary>
    public double FwhPlasticCoefficient = 8690000.0;

    public double FwhPlasticFlowExponent = 1.75;

    public double FwhPlasticDiameterExponent = 4.75;

    public double FwhSteelCoefficient = 20200000.0;

    public double FwhSteelFlowExponent = 1.88;

    public double FwhSteelDiameterExponent = 4.88;

    /// <summary>
    /// Used only for report and summary text. File values go through Invariant, so a file written
    /// on a machine with one decimal separator parses the same on a machine with another.
    /// </summary>
    private static readonly CultureInfo DisplayCulture = new CultureInfo(Strings.CQ());

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Static, so one override applies to every instance and to the static path helpers. Null means
    /// the default folder.
    /// </summary>
    private static string customDataFolder;

    public PipeSettings()
    {
    }

    public PipeSettings(MetodoPerda lossMethod)
    {
        LossMethod = lossMethod;
    }

    public bool IsHazenWilliams => LossMethod == MetodoPerda.HazenWilliams;

    public bool IsDarcyWeisbach => LossMethod == MetodoPerda.DarcyWeisbach;

    /// <summary>
    /// Recomputed from WaterTemperature on every access, so it follows a temperature change without
    /// a separate update.
    /// </summary>
    public double KinematicViscosity => HydraulicCalculator.KinematicViscosity(WaterTemperature);

    public string MaterialName
    {
        get
        {
            // The name is given only when the index is inside the table and Roughness still equals
            // that material's roughness within 1E-12. For example, index 4 with Roughness taken
            // from entry 4 yields entry 4's name. Once Roughness is edited to any other value, the
            // Strings.Ki() text is returned, even though MaterialIndex is still 4.
            if (MaterialIndex >= 0 && MaterialIndex < HydraulicCalculator.PipeMaterials.Length && Math.Abs(HydraulicCalculator.PipeMaterials[MaterialIndex].Roughness - Roughness) < 1E-12)
            {
                return HydraulicCalculator.PipeMaterials[MaterialIndex].Name;
            }
            return Strings.Ki();
        }
    }

    /// <summary>
    /// Compares against the same text MaterialName returns for a custom material. The table is
    /// therefore indexed only after MaterialName has confirmed the index is in range.
    /// </summary>
    public string MaterialDescription => (MaterialName != Strings.Ki()) ? HydraulicCalculator.PipeMaterials[MaterialIndex].Standard : Strings.KJ();

    public string MethodName
    {
        get
        {
            // There are three outcomes: Hazen-Williams, Darcy-Weisbach, and a separate text for
            // any other LossMethod value.
            if (!IsHazenWilliams)
            {
                if (!IsDarcyWeisbach)
                {
                    return Strings.dT();
                }
                return Strings.Kj();
            }
            return Strings.ds();
        }
    }

    public string MethodNotation => IsHazenWilliams ? Strings.KL() : (IsDarcyWeisbach ? Strings.Kk() : Strings.KK());

    /// <summary>
    /// The method name is upper-cased with invariant rules, so the title does not vary with the
    /// machine's culture.
    /// </summary>
    public string ReportTitle => Strings.Kl() + MethodName.ToUpperInvariant() + Strings.KM();

    public string ParameterSummary
    {
        get
        {
            if (!IsHazenWilliams)
            {
                if (!IsDarcyWeisbach)
                {
                    // For the third method, the parameter text only names the pipe kind that
                    // UsePlasticPipe selects.
                    return Strings.Km() + (UsePlasticPipe ? Strings.Kn() : Strings.KN()) + Strings.dt();
                }
                return Strings.KO() + Roughness.ToString(Strings.jx(), DisplayCulture) + Strings.Ko() + WaterTemperature.ToString(Strings.KP(), DisplayCulture) + Strings.Kp();
            }
            return Strings.KQ() + HazenWilliamsC.ToString(Strings.Kq(), DisplayCulture) + Strings.dt();
        }
    }

    public string FormulaDetails
    {
        get
        {
            if (!IsHazenWilliams)
            {
                if (!IsDarcyWeisbach)
                {
                    // The third method shows the coefficient and exponents of the pipe set that
                    // UsePlasticPipe selects, read through the Fwh properties below.
                    return Strings.KR() + (UsePlasticPipe ? Strings.Kn() : Strings.Kr()) + Strings.KS() + FwhCoefficient.ToString(Strings.Ks(), DisplayCulture) + Strings.KT() + FwhFlowExponent.ToString(Strings.Kq(), DisplayCulture) + Strings.Kt() + FwhDiameterExponent.ToString(Strings.Kq(), DisplayCulture);
                }
                return Strings.KU() + Roughness.ToString(Strings.jx(), DisplayCulture) + Strings.Ku() + MaterialName + Strings.KV() + KinematicViscosity.ToString(Strings.JT(), DisplayCulture) + Strings.Kv() + WaterTemperature.ToString(Strings.KP(), DisplayCulture) + Strings.KW();
            }
            return Strings.Kw() + HazenWilliamsK.ToString(Strings.jx(), DisplayCulture) + Strings.KX() + HazenWilliamsFlowExponent.ToString(Strings.jx(), DisplayCulture) + Strings.Kx() + HazenWilliamsDiameterExponent.ToString(Strings.jx(), DisplayCulture) + Strings.KY() + HazenWilliamsC.ToString(Strings.Kq(), DisplayCulture);
        }
    }

    public double FwhCoefficient => UsePlasticPipe ? FwhPlasticCoefficient : FwhSteelCoefficient;

    public double FwhFlowExponent => UsePlasticPipe ? FwhPlasticFlowExponent : FwhSteelFlowExponent;

    public double FwhDiameterExponent => UsePlasticPipe ? FwhPlasticDiameterExponent : FwhSteelDiameterExponent;

    /// <summary>
    /// Setting this before Load or Save redirects the settings file and every path from
    /// GetDataFilePath. Setting it to null restores the default folder.
    /// </summary>
    internal static string CustomDataFolder
    {
        get => customDataFolder;
        set => customDataFolder = value;
    }

    private static string DefaultDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.Ky());

    /// <summary>
    /// Evaluated on each call, so a change to CustomDataFolder applies to the next read or write.
    /// </summary>
    private static string CombineDataPath(string fileName) => Path.Combine((CustomDataFolder ?? DefaultDataFolder), fileName);

    private static string SettingsFilePath => CombineDataPath(Strings.KZ());

    internal static string GetDataFilePath(string fileName) => CombineDataPath(fileName);

    /// <summary>
    /// Each tuple binds a key to closures over this instance, so entries taken from one instance
    /// read and write only that instance. The order of the yields is the order of the lines Save
    /// writes.
    /// </summary>
    private IEnumerable<(string Key, Func<string> Get, Action<string> Set)> GetEntries()
    {
        yield return TextEntry(Strings.ka(), () => ((int)LossMethod).ToString(Invariant), delegate(string v)
        {
            // Only the integers 0, 1 and 2 are accepted. Any other number, or text that fails to
            // parse, leaves LossMethod unchanged.
            if (int.TryParse(v, NumberStyles.Integer, Invariant, out var result) && result >= 0 && result <= 2)
            {
                LossMethod = (MetodoPerda)result;
            }
        });
        // TextEntry ignores blank text, so an empty saved name never replaces the current one.
        yield return TextEntry(Strings.cLT(), () => DefaultSystemName, delegate(string v)
        {
            DefaultSystemName = v;
        });
        yield return NumberEntry(Strings.aaC(), () => DefaultDiameter, delegate(double v)
        {
            DefaultDiameter = v;
        });
        yield return NumberEntry(Strings.BHS(), () => MaxVelocity, delegate(double v)
        {
            MaxVelocity = v;
        });
        yield return NumberEntry(Strings.cLt(), () => MinVelocity, delegate(double v)
        {
            MinVelocity = v;
        });
        yield return NumberEntry(Strings.cLU(), () => PumpEfficiency, delegate(double v)
        {
            PumpEfficiency = v;
        });
        yield return FlagEntry(Strings.td(), () => UsePlasticPipe, delegate(bool v)
        {
            UsePlasticPipe = v;
        });
        yield return FlagEntry(Strings.cLu(), () => IncludeLocalLosses, delegate(bool v)
        {
            IncludeLocalLosses = v;
        });
        yield return FlagEntry(Strings.cLV(), () => CheckVelocity, delegate(bool v)
        {
            CheckVelocity = v;
        });
        yield return NumberEntry(Strings.cLv(), () => LocalLossFactor, delegate(double v)
        {
            LocalLossFactor = v;
        });
        yield return NumberEntry(Strings.cLW(), () => SafetyFactor, delegate(double v)
        {
            SafetyFactor = v;
        });
        yield return NumberEntry(Strings.cLw(), () => AtmosphericPressure, delegate(double v)
        {
            AtmosphericPressure = v;
        });
        yield return NumberEntry(Strings.BTD(), () => AmbientTemperature, delegate(double v)
        {
            AmbientTemperature = v;
        });
        yield return NumberEntry(Strings.cLX(), () => SuctionHeight, delegate(double v)
        {
            SuctionHeight = v;
        });
        yield return NumberEntry(Strings.cLx(), () => FwhPlasticCoefficient, delegate(double v)
        {
            FwhPlasticCoefficient = v;
        });
        yield return NumberEntry(Strings.cLY(), () => FwhPlasticFlowExponent, delegate(double v)
        {
            FwhPlasticFlowExponent = v;
        });
        yield return NumberEntry(Strings.cLy(), () => FwhPlasticDiameterExponent, delegate(double v)
        {
            FwhPlasticDiameterExponent = v;
        });
        yield return NumberEntry(Strings.cLZ(), () => FwhSteelCoefficient, delegate(double v)
        {
            FwhSteelCoefficient = v;
        });
        yield return NumberEntry(Strings.cLz(), () => FwhSteelFlowExponent, delegate(double v)
        {
            FwhSteelFlowExponent = v;
        });
        yield return NumberEntry(Strings.clA(), () => FwhSteelDiameterExponent, delegate(double v)
        {
            FwhSteelDiameterExponent = v;
        });
        // The Hazen-Williams entries are spliced in here so they are also written into the main
        // file. Load reuses them on their own for the separate file.
        foreach (var (key, get, set) in GetHazenWilliamsEntries())
        {
            yield return (key, get, set);
        }
        yield return TextEntry(Strings.cla(), () => MaterialIndex.ToString(Invariant), delegate(string v)
        {
            // There is no range check here. An index outside the table is tolerated because
            // MaterialName checks the bounds before using it.
            if (int.TryParse(v, NumberStyles.Integer, Invariant, out var result))
            {
                MaterialIndex = result;
            }
        });
        yield return NumberEntry(Strings.clB(), () => Roughness, delegate(double v)
        {
            Roughness = v;
        });
        yield return NumberEntry(Strings.clb(), () => WaterTemperature, delegate(double v)
        {
            WaterTemperature = v;
        });
        yield return NumberEntry(Strings.clC(), () => MinPressure, delegate(double v)
        {
            MinPressure = v;
        });
        yield return NumberEntry(Strings.clc(), () => RecommendedPressure, delegate(double v)
        {
            RecommendedPressure = v;
        });
        yield return NumberEntry(Strings.clD(), () => MinVelocityLimit, delegate(double v)
        {
            MinVelocityLimit = v;
        });
        yield return NumberEntry(Strings.cld(), () => MaxVelocityLimit, delegate(double v)
        {
            MaxVelocityLimit = v;
        });
        yield return FlagEntry(Strings.clE(), () => ShowFlowLabels, delegate(bool v)
        {
            ShowFlowLabels = v;
        });
        yield return FlagEntry(Strings.cle(), () => ShowPressureLabels, delegate(bool v)
        {
            ShowPressureLabels = v;
        });
        yield return TextEntry(Strings.clF(), () => FlowLabelFormat, delegate(string v)
        {
            // A blank value leaves the current format in place, and a stored value is trimmed.
            if (!string.IsNullOrWhiteSpace(v))
            {
                FlowLabelFormat = v.Trim();
            }
        });
        yield return TextEntry(Strings.clf(), () => PressureLabelFormat, delegate(string v)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                PressureLabelFormat = v.Trim();
            }
        });
        yield return FlagEntry(Strings.clG(), () => ShowVelocityLabels, delegate(bool v)
        {
            ShowVelocityLabels = v;
        });
        yield return FlagEntry(Strings.clg(), () => ShowDiameterLabels, delegate(bool v)
        {
            ShowDiameterLabels = v;
        });
        yield return TextEntry(Strings.clH(), () => VelocityLabelFormat, delegate(string v)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                VelocityLabelFormat = v.Trim();
            }
        });
        yield return TextEntry(Strings.clh(), () => DiameterLabelFormat, delegate(string v)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                DiameterLabelFormat = v.Trim();
            }
        });
        yield return FlagEntry(Strings.clI(), () => ExportReport, delegate(bool v)
        {
            ExportReport = v;
        });
        yield return FlagEntry(Strings.cli(), () => OpenReportAfterExport, delegate(bool v)
        {
            OpenReportAfterExport = v;
        });
        yield return FlagEntry(Strings.clJ(), () => ShowWarnings, delegate(bool v)
        {
            ShowWarnings = v;
        });
        yield return FlagEntry(Strings.clj(), () => VerboseLog, delegate(bool v)
        {
            VerboseLog = v;
        });
    }

    /// <summary>
    /// Kept as its own list because Load applies it alone to the separate Hazen-Williams file.
    /// </summary>
    private IEnumerable<(string Key, Func<string> Get, Action<string> Set)> GetHazenWilliamsEntries()
    {
        yield return LegacyNumberEntry(Strings.clK(), () => HazenWilliamsC, delegate(double v)
        {
            HazenWilliamsC = v;
        });
        yield return LegacyNumberEntry(Strings.clk(), () => HazenWilliamsK, delegate(double v)
        {
            HazenWilliamsK = v;
        });
        yield return LegacyNumberEntry(Strings.clL(), () => HazenWilliamsDiameterExponent, delegate(double v)
        {
            HazenWilliamsDiameterExponent = v;
        });
        yield return LegacyNumberEntry(Strings.cll(), () => HazenWilliamsFlowExponent, delegate(double v)
        {
            HazenWilliamsFlowExponent = v;
        });
    }

    private static Dictionary<string, string> ReadKeyValueFile(string path)
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>();
        if (!File.Exists(path))
        {
            // Returns null rather than an empty dictionary when the file is missing; Load relies
            // on this to tell an absent file from one without valid lines, which counts as
            // present.
            return null;
        }
        string[] array = File.ReadAllLines(path, Encoding.UTF8);
        for (int i = 0; i < array.Length; i++)
        {
            string text = array[i];
            // Only the first separator that Save writes splits the line, so a value may itself
            // contain it. A line with no separator or with an empty key is skipped.
            int num = text.IndexOf(Strings.kC(), StringComparison.Ordinal);
            // Also skipped: a line whose trimmed start begins with the Strings.Kz() prefix, and a
            // line whose separator sits at position 0.
            if (num > 0 && !text.TrimStart().StartsWith(Strings.Kz()))
            {
                // Keys and values are trimmed. A key repeated on a later line overwrites the
                // earlier value.
                dictionary[text.Substring(0, num).Trim()] = text.Substring(num + Strings.kC().Length).Trim();
            }
        }
        return dictionary;
    }

    public static PipeSettings Load()
    {
        // Starts from the field defaults, so any option missing from the files, or one that fails
        // to parse, keeps its default.
        PipeSettings result = new PipeSettings();
        try
        {
            Dictionary<string, string> dictionary = ReadKeyValueFile(SettingsFilePath);
            // When the current file exists, only it is applied and the older files are never read,
            // even if it lacks some keys.
            if (dictionary != null)
            {
                foreach (var item in result.GetEntries())
                {
                    if (dictionary.TryGetValue(item.Key, out var value))
                    {
                        // A setter that throws skips only its own entry, and the remaining entries
                        // are still applied.
                        try
                        {
                            item.Set(value);
                        }
                        catch
                        {
                        }
                    }
                }
                return result;
            }
            // The older file is applied for every key except the loss method, so LossMethod keeps
            // its default when reading from it.
            if (ReadKeyValueFile(CombineDataPath(Strings.kA())) is Dictionary<string, string> olderFile)
            {
                foreach (var item2 in result.GetEntries())
                {
                    if (!(item2.Key == Strings.ka()) && olderFile.TryGetValue(item2.Key, out var value2))
                    {
                        try
                        {
                            item2.Set(value2);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // This file is read after the older one, so its Hazen-Williams values win. For
            // example, if the older file sets HazenWilliamsC to 130 and this file sets it to 120,
            // the result is 120. Nothing is written here; the current file appears only after the
            // next Save.
            if (ReadKeyValueFile(CombineDataPath(Strings.kB())) is Dictionary<string, string> hazenWilliamsFile)
            {
                foreach (var (key, _, set) in result.GetHazenWilliamsEntries())
                {
                    if (hazenWilliamsFile.TryGetValue(key, out var value3))
                    {
                        try
                        {
                            set(value3);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        catch
        {
        }
        // An unexpected error ends loading early and returns the settings with whatever had been
        // applied up to that point.
        return result;
    }

    public void Save()
    {
        try
        {
            List<string> list = new List<string> { Strings.kb() };
            foreach (var item2 in GetEntries())
            {
                list.Add(item2.Key + Strings.kC() + item2.Get());
            }
            // The folder is created first because writing into a directory that does not exist
            // fails. Every error here is swallowed, so a failed save gives no sign to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            // Written without a byte order mark. ReadKeyValueFile reads with UTF8, which accepts
            // files with or without one.
            File.WriteAllLines(SettingsFilePath, list, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Numbers are written with the Strings.Lx() format under the invariant culture and read with
    /// NumberStyles.Float. That style allows a sign, a decimal point and an exponent, but not
    /// thousands separators. So "1.5" loads as 1.5 on every machine, while "1,5" fails to parse and
    /// leaves the field unchanged.
    /// </summary>
    internal static (string Key, Func<string> Get, Action<string> Set) NumberEntry(string key, Func<double> getter, Action<double> setter) => (key, delegate
    {
        return getter().ToString(Strings.Lx(), Invariant);
    }, delegate(string v)
    {
        if (double.TryParse(v, NumberStyles.Float, Invariant, out var result))
        {
            setter(result);
        }
    });

    /// <summary>
    /// Unlike numbers, a flag never keeps its old value. Only an exact, case-sensitive match with
    /// the Strings.Ff() text gives true, and any other text, a typo included, gives false.
    /// </summary>
    internal static (string Key, Func<string> Get, Action<string> Set) FlagEntry(string key, Func<bool> getter, Action<bool> setter) => (key, delegate
    {
        if (!getter())
        {
            return Strings.i();
        }
        return Strings.Ff();
    }, delegate(string v)
    {
        setter(v == Strings.Ff());
    });

    /// <summary>
    /// Blank or whitespace-only text is ignored, and other text is trimmed before it is stored. The
    /// getter returns the field unchanged.
    /// </summary>
    internal static (string Key, Func<string> Get, Action<string> Set) TextEntry(string key, Func<string> getter, Action<string> setter) => (key, getter, delegate(string v)
    {
        if (!string.IsNullOrWhiteSpace(v))
        {
            setter(v.Trim());
        }
    });

    /// <summary>
    /// Formats and parses exactly as NumberEntry does. It is used only for the Hazen-Williams
    /// entries.
    /// </summary>
    internal static (string Key, Func<string> Get, Action<string> Set) LegacyNumberEntry(string key, Func<double> getter, Action<double> setter) => (key, delegate
    {
        return getter().ToString(Strings.Lx(), Invariant);
    }, delegate(string v)
    {
        if (double.TryParse(v, NumberStyles.Float, Invariant, out var result))
        {
            setter(result);
        }
    });
}
