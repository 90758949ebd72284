/*
 * Holds fixed constants, legend texts, localized labels and lookup tables for the rainwater
 * calculator, plus small helpers that map inputs onto them. The labels are filled once, when the
 * class is first used, by calling Strings. SelectStandardTankVolume scans a size list such as the
 * three option lists in order and returns the first size that covers both the required volume and
 * MinimumDemandVolume. GetDiameterIndex and GetSlopePercentIndex turn exact inputs into indices
 * 0–2 and 0–3, which fit the three rows and four columns of each TabelaHaz entry, and return -1
 * for anything else.
 */
using System;
using Resources;

namespace Calculator;

internal static class RainwaterTables
{
    public const string Nbr10844Reference = "ABNT NBR 10844:1989";
    public const string Nbr15527Reference = "ABNT NBR 15527:2019";
    /// <summary>
    /// Acts as a floor in SelectStandardTankVolume, so no candidate below 70 is ever returned,
    /// whatever the required volume.
    /// </summary>
    public const double MinimumDemandVolume = 70.0;
    public const double ProjectionYearsShort = 5.0;
    public const double PeriodYearsLong = 25.0;

    public const double UnitFactor            = 1.0;
    public const double RunoffCoefficient     = 0.8;
    public const double TierOneLimit          = 2.0;
    public const double BaseTariffFactor      = 10.56;
    public const double FlowCoefficientA      = 0.011;
    public const double LossFactorLow         = 0.005;
    public const double ReserveFraction       = 0.75;
    public const double LossFactorHigh        = 0.05;
    public const double LossFactorMinimum     = 0.005;
    public const double SafetyMarginFraction  = 0.05;
    public const double SafetyMarginDecimal   = 0.1;
    public const double PeakFactor            = 1.2;
    public const double MinimumDepth          = 15.0;
    public const double MaximumTankVolume     = 200.0;

    /// <summary>
    /// The legends are const, so their concatenated parts are joined at compile time into one
    /// string each.
    /// </summary>
    public const string LegendTariff = "Legenda: Tarifa = tarifa da concessionária local informada pelo projetista (R$/m³) | " +
        "Demanda mensal atendida = Demanda − S (suprimento externo) do mês, ≥ 0 (m³): parte da demanda suprida pela água de chuva | " +
        "Total economizado = Tarifa × Demanda atendida (R$) | " +
        "5 anos = 1 ano × 5; 10 anos = 1 ano × 10 (sem reajuste de tarifa [PREMISSA]).";

    public const string LegendRainfall = "Legenda: Precipitação = chuva média do mês (mm) | Área = área de captação (m²) | " +
        "Coeficiente (c) = coeficiente de escoamento superficial [PREMISSA] | " +
        "Interceptação inicial (I) = interceptação/descarte nas superfícies (mm) [PREMISSA] | " +
        "Vol. Chuva (Q) = volume produzido pela chuva no mês = Área · C · (P − I) / 1000 (m³) | " +
        "Demanda = consumo do mês (m³) | " +
        "Volume Total = saldo acumulado Q − Demanda (janeiro = Q − D; demais = Volume Total anterior + Q − D) (m³); negativo = déficit acumulado.";

    public const string LegendTankVolume = "Legenda: Precipitação = chuva do mês (mm) | Demanda = consumo não potável do mês (m³) | " +
        "Área = área de captação (m²) | Q = volume captado no mês = Área · C · (P − I_int) / 1000 (m³), com I_int = interceptação inicial | " +
        "Volume Fixo = volume adotado do reservatório (m³) | St-1 = volume no início do mês (= St do mês anterior; janeiro = 0 [PREMISSA]) | " +
        "Volume (Excedente ou Complementar) = Q + St-1 − Demanda: positivo = sobra, negativo = falta (m³) | " +
        "St = volume no fim do mês, entre 0 e o Volume Fixo (m³) | OverFlow = extravasamento (volume que não cabe no reservatório) (m³) | " +
        "S = suprimento externo necessário para atender a demanda (m³) | Vai precisar de complemento? = SIM quando S > 0.";

    /// <summary>
    /// Resolved once during static initialization by calling Strings, and later reads return the
    /// stored value without calling again.
    /// </summary>
    public static readonly string ReportLabel01 = Strings.acU();
    public static readonly string ReportLabel02 = Strings.acu();
    public static readonly string ReportLabel03 = Strings.acV();
    public static readonly string ReportLabel04 = Strings.acv();
    public static readonly string ReportLabel05 = Strings.acW();
    public static readonly string ReportLabel06 = Strings.acw();
    public static readonly string ReportLabel07 = Strings.acX();
    public static readonly string ReportLabel08 = Strings.acx();
    public static readonly string ReportLabel09 = Strings.acY();
    public static readonly string ReportLabel10 = Strings.acy();

    /// <summary>
    /// Twelve entries, read by index 0 to 11, resolved once at static initialization.
    /// </summary>
    public static readonly string[] MonthLabels =
    {
        Strings.acZ(), Strings.acz(), Strings.aDA(), Strings.aDa(), Strings.aDB(), Strings.aDb(),
        Strings.aDC(), Strings.aDc(), Strings.aDD(), Strings.aDd(), Strings.aDE(), Strings.aDe()
    };

    /// <summary>
    /// All three lists are ascending, so the first match in SelectStandardTankVolume is the
    /// smallest fitting size. Because of the 70 floor, the 50 in the extended list is never chosen,
    /// and the lowest possible results are 70, 75 and 100 for the three lists.
    /// </summary>
    public static readonly System.Collections.Generic.List<double> TankVolumeOptions = new() { 70, 75, 100, 125, 150, 200, 250, 300 };
    public static readonly System.Collections.Generic.List<double> TankVolumeOptionsExtended = new() { 50, 75, 100, 125, 150, 200, 250, 300 };
    public static readonly System.Collections.Generic.List<double> TankVolumeOptionsLarge = new() { 100, 125, 150, 200, 250, 300 };
    /// <summary>
    /// Keys match TankVolumeOptionsExtended exactly. Each value has three rows and four columns,
    /// and within every entry the values rise along a row and fall down a column. Being readonly
    /// fixes only the reference, so the dictionary and arrays can still be written.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, double[,]> TabelaHaz = BuildTabelaHaz();
    private static System.Collections.Generic.Dictionary<int, double[,]> BuildTabelaHaz()
    {
        return new System.Collections.Generic.Dictionary<int, double[,]>
        {
            [50]  = new double[,]{ { 32, 45, 64, 90 }, { 29, 41, 59, 83 }, { 27, 38, 54, 76 } },
            [75]  = new double[,]{ { 95, 133, 188, 267 }, { 87, 122, 172, 245 }, { 80, 113, 159, 226 } },
            [100] = new double[,]{ { 204, 287, 405, 575 }, { 187, 264, 372, 527 }, { 173, 243, 343, 486 } },
            [125] = new double[,]{ { 370, 521, 735, 1040 }, { 339, 478, 674, 956 }, { 313, 441, 622, 882 } },
            [150] = new double[,]{ { 602, 847, 1190, 1690 }, { 552, 777, 1100, 1550 }, { 509, 717, 1010, 1430 } },
            [200] = new double[,]{ { 1300, 1820, 2570, 3650 }, { 1190, 1670, 2360, 3350 }, { 1100, 1540, 2180, 3040 } },
            [250] = new double[,]{ { 2350, 3310, 4660, 6620 }, { 2150, 3030, 4280, 6070 }, { 1990, 2800, 3950, 5600 } },
            [300] = new double[,]{ { 3820, 5380, 7590, 10800 }, { 3500, 4930, 6960, 9870 }, { 3230, 4550, 6420, 9110 } }
        };
    }

    /// <summary>
    /// Has only four keys, 100 to 200, each with three values. Looking up any other key, such as
    /// 250, makes the indexer throw KeyNotFoundException.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, double[]> ConduitCapacityTable =
        new()
        {
            [100] = new double[] { 130, 183, 256 },
            [125] = new double[] { 236, 333, 466 },
            [150] = new double[] { 384, 541, 757 },
            [200] = new double[] { 829, 1167, 1634 },
        };

    /// <summary>
    /// Returns 1.0 for a negative diameter, 1.2 or 1.1 up to and including 2, 1.1 or 1.05 below 4,
    /// and 1.0 from 4 up. The higher value of each pair goes to a material equal to the
    /// Strings.acT() text, ignoring case. Example: a diameter of 3 gives 1.1 with a matching
    /// material and 1.05 otherwise. A NaN diameter fails every comparison and yields 1.0.
    /// </summary>
    public static double GetTariffMultiplier(string material, double diamMm)
    {
        bool ferro = string.Equals(material, Strings.acT(), StringComparison.OrdinalIgnoreCase);
        if (diamMm < 0) return 1.0;
        if (diamMm <= 2) return ferro ? 1.2 : 1.1;
        if (diamMm < 4) return ferro ? 1.1 : 1.05;
        return 1.0;
    }

    public static double SelectStandardTankVolume(double requiredMm, System.Collections.Generic.IList<double> commercialMm)
    {
        // The first qualifying entry wins. The 1e-9 slack lets a candidate pass despite rounding,
        // so a requirement of 100.0000000001 still takes 100. With TankVolumeOptions, a
        // requirement of 80 gives 100.
        foreach (double candidate in commercialMm)
            if (candidate + 1e-9 >= requiredMm && candidate + 1e-9 >= MinimumDemandVolume)
                return candidate;
        // Reached when no entry qualifies, as with an empty list or a requirement above the
        // largest size, such as 301 with any of the option lists.
        throw new System.InvalidOperationException(Strings.act());
    }

    /// <summary>
    /// Only the three exact values match, within 1e-9. An input of 0.0115 returns -1, so callers
    /// must check for -1 before using the result as an index.
    /// </summary>
    public static int GetDiameterIndex(double dnM)
    {
        if (System.Math.Abs(dnM - 0.011) < 1e-9) return 0;
        if (System.Math.Abs(dnM - 0.012) < 1e-9) return 1;
        if (System.Math.Abs(dnM - 0.013) < 1e-9) return 2;
        return -1;
    }

    /// <summary>
    /// The argument is a fraction that gets scaled to a percent: 0.02 becomes 2.0 and gives index
    /// 2. The 1e-6 tolerance absorbs rounding from the multiplication, and any slope other than
    /// 0.5, 1, 2 or 4 percent returns -1.
    /// </summary>
    public static int GetSlopePercentIndex(double q)
    {
        double percent = q * 100;
        if (System.Math.Abs(percent - 0.5) < 1e-6) return 0;
        if (System.Math.Abs(percent - 1.0) < 1e-6) return 1;
        if (System.Math.Abs(percent - 2.0) < 1e-6) return 2;
        if (System.Math.Abs(percent - 4.0) < 1e-6) return 3;
        return -1;
    }
}
