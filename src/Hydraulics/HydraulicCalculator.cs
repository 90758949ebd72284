using System;
using ALVARIX.Norralin;

namespace Hydraulics
{
    /// <summary>
    ///     Cálculos hidráulicos: propriedades da água em função da temperatura,
    ///     fator de atrito de Darcy (Colebrook-White) e perda de carga unitária
    ///     num trecho pelo método selecionado (Darcy-Weisbach, Hazen-Williams
    ///     ou fórmula empírica).
    /// </summary>
    internal static class HydraulicCalculator
    {
        /// <summary>Aceleração da gravidade (m/s²).</summary>
        public const double Gravity = 9.81;

        ///<summary>Número de Reynolds limite do regime laminar.</summary>
        public const double LaminarLimitReynolds = 2300.0;

        ///<summary>Número de Reynolds limite do regime turbulento plenamente desenvolvido.</summary>
        public const double TurbulentLimitReynolds = 4000.0;

        ///<summary>Algarismos significativos dos valores exibidos.</summary>
        public const int SignificantDigits = 4;

        ///<summary>Viscosidade dinâmica em Pa·s a partir da temperatura em °C (Vogel).</summary>
        public static double DynamicViscosity(double temperaturaEmGraus)
        {
            // At 20 °C: 247.8/153.15 ≈ 1.618, 10^1.618 ≈ 41.5, μ ≈ 1.00e-3 Pa·s. Diverges as the
            // temperature nears -133.15 °C.
            var viscosidadeDecimal = 2.414E-05 *
                                     Math.Pow(10.0,  247.8 / (temperaturaEmGraus + 273.15 -   140.0));
            return viscosidadeDecimal;
        }

        ///<summary>Massa específica da água em kg/m³ a partir da temperatura em °C.</summary>
        public static double WaterDensity(double temperaturaEmGraus)
        {
            // Peaks at 999.97 kg/m³ near 3.98 °C; gives about 998.2 at 20 °C.
            return 999.97495 * (1.0 - (temperaturaEmGraus - 3.983035) * (temperaturaEmGraus - 3.983035) *
                                (temperaturaEmGraus + 301.797) / (522528.9 * (temperaturaEmGraus + 69.34881)));
        }

        /// <summary>Viscosidade cinemática em m²/s: μ / ρ (viscosidade dinâmica / densidade).</summary>
        public static double KinematicViscosity(double temperaturaEmGraus)
        {
            return DynamicViscosity(temperaturaEmGraus) / WaterDensity(temperaturaEmGraus);
        }

        ///<summary>
        ///     Fator de atrito de Darcy a partir do número de Reynolds e da rugosidade relativa.
        ///     Laminar: f = 64/Re; turbulento: Colebrook–White
        ///     1/√f = -2·log10(ε/3.7 + 2.51/(Re·√f)), resolvida por iteração de ponto fixo
        ///     a partir da estimativa de Swamee-Jain, com no máximo 100 iterações
        ///     e tolerância 1.0e-12. A faixa de transição (2300 ≤ Re &lt; 4000)
        ///     usa o mesmo ramo turbulento e é sinalizada no regime devolvido.
        /// </summary>
        public static double FrictionFactor(double reynolds, double rugosidadeRelativa, out string regime, out int iteracoes)
        {
            iteracoes = 0;
            // Non-positive Re returns f = 0 with 0 iterations.
            if (reynolds <= 0.0) {
                regime = Resources.Strings.RegimeUndefined();
                return 0.0;
            }

            if (reynolds < LaminarLimitReynolds) {
                regime = Resources.Strings.RegimeLaminar();
                // Re = 1600 gives f = 0.04; the iteration count stays 0.
                return 64.0 / reynolds;
            }

            regime = reynolds < TurbulentLimitReynolds ? Resources.Strings.RegimeTransition() : Resources.Strings.RegimeTurbulent();
            var p = Math.Log10(rugosidadeRelativa / 3.7 + 5.74 / Math.Pow(reynolds, 0.9));
            // Swamee-Jain seed written as 1/√f: 1/√(0.25/p²) equals |2p|, which is -2p whenever
            // ε/3.7 + 5.74/Re^0.9 is below 1.
            double d  = 1.0 / Math.Sqrt(0.25 / (p * p));
            // iteracoes returns the iteration count; if the tolerance is never met the loop ends with
            // iteracoes = 101 and the last estimate is used.
            for (iteracoes = 1; iteracoes <= 100; iteracoes++) {
                // Iterates on x = 1/√f, so 2.51·x/Re is the 2.51/(Re·√f) term of Colebrook-White.
                double d2 = -2.0 * Math.Log10(rugosidadeRelativa / 3.7 + 2.51 * d / reynolds);
                if (Math.Abs(d2 - d) < 1.0E-12) {
                    d = d2;
                    break;
                }

                d = d2;
            }

            return 1.0 / (d * d);
        }

        ///<summary>
        ///     Velocidade, Reynolds, f e perda de carga unitária num trecho,
        ///     para a vazão em m³/s e o diâmetro interno em mm.
        /// </summary>
        public static HeadLossResult PipeHeadLoss(PipeSettings configuracao, double vazao, double diametroMm)
        {
            var item = new HeadLossResult { Regime = Resources.Strings.RegimeUndefined() };
            // Non-positive diameters return zeros with an undefined regime instead of dividing by
            // zero.
            if (diametroMm <= 0d) {
                return item;
            }

            var diametro = diametroMm / 1000.0;
            switch (configuracao.LossMethod) {
                case MetodoPerda.HazenWilliams: {
                    item.HeadLoss = configuracao.HazenWilliamsK * Math.Pow(vazao, configuracao.HazenWilliamsFlowExponent) *
                             Math.Pow(diametro, 0.0 - configuracao.HazenWilliamsDiameterExponent) * Math.Pow(configuracao.HazenWilliamsC, 0.0 - configuracao.HazenWilliamsFlowExponent);
                    item.Velocity = 4.0 * vazao / (Math.PI * diametro * diametro);
                    break;
                }
                case MetodoPerda.DarcyWeisbach: {
                    item.Velocity = 4.0 * vazao / (Math.PI * diametro * diametro);
                    double d  = configuracao.KinematicViscosity;
                    // Zero viscosity yields Re = 0, which FrictionFactor reports as undefined with
                    // f = 0, so the head loss is 0.
                    item.Reynolds = d > 0.0 ? item.Velocity * diametro / d : 0.0;
                    // Roughness is divided by the diameter in mm, so it must also be in mm: 0.045
                    // / 50 = 0.0009.
                    item.FrictionFactor = FrictionFactor(item.Reynolds, configuracao.Roughness / diametroMm, out item.Regime, out item.Iterations);
                    // 19.62 is 2·g, giving f·v²/(2gD) in metres of head per metre of pipe.
                    item.HeadLoss = item.FrictionFactor * item.Velocity * item.Velocity / (19.62 * diametro);
                    break;
                }
                default: {
                    // This method takes the flow in L/s and the diameter in mm.
                    item.HeadLoss = configuracao.FwhCoefficient * Math.Pow(vazao * 1000.0, configuracao.FwhFlowExponent) *
                             Math.Pow(diametroMm, 0.0 - configuracao.FwhDiameterExponent) / 10.0;
                    item.Velocity = 4.0 * vazao / (Math.PI * diametro * diametro);
                    break;
                }
            }

            return item;
        }

        ///<summary>Catálogo interno de materiais de tubulação.</summary>
        public static readonly PipeMaterial[] PipeMaterials = new PipeMaterial[] {
            new PipeMaterial(Resources.Strings.MaterialName1(),  0.0015, Resources.Strings.MaterialStandard1()),
            new PipeMaterial(Resources.Strings.MaterialName2(),  0.0015, Resources.Strings.MaterialStandard2()),
            new PipeMaterial(Resources.Strings.MaterialName3(),  0.0020, Resources.Strings.MaterialStandard3()),
            new PipeMaterial(Resources.Strings.MaterialName4(),  0.0450, Resources.Strings.MaterialStandard4()),
            new PipeMaterial(Resources.Strings.MaterialName5(),  0.1500, Resources.Strings.MaterialStandard5()),
            new PipeMaterial(Resources.Strings.MaterialName6(),  0.1200, Resources.Strings.MaterialStandard6()),
            new PipeMaterial(Resources.Strings.MaterialName7(),  0.2600, Resources.Strings.MaterialStandard7())
        };
    }
}
