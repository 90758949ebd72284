/*
 * Defines the hydraulic result metrics read from pipes and the fixed texts that describe the chat
 * tools. It also provides helpers that turn raw parameter values into keyed output.
 * IsHydraulicResultName classifies a parameter name by exact lookup first, then by exclusion and
 * inclusion keywords. ParseLocalizedDouble converts displayed text into a number, and
 * FillMetricValues calls a caller-supplied reader for each metric, writes either a rounded number
 * or a header text into a caller's dictionary, and returns the metrics that had no usable value.
 * SummarizeVelocities counts present and absent velocities and ranks those above a limit, and
 * ResultStatusText and VelocitySummary.HasResults read that summary afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Analysis
{
    /// <summary>
    /// Catálogo das ferramentas do chat "assistente hidráulico" do Revit: resultados ALVARIX gravados pelo
    /// Pressão AF/AQ, leitura de valores e textos de descrição das ferramentas.
    /// </summary>
    internal static class PipeToolSupport
    {
        /// <summary>
        /// Each metric pairs a parameter name and an alternate name with their labels, the Key it
        /// is written under by FillMetricValues, and the number of decimals its value is rounded
        /// to. Velocity keeps 3 digits, so 1.23456 is stored as 1.235.
        /// </summary>
        public static readonly ResultMetric VelocityMetric = new ResultMetric
        {
            ParameterName = Resources.Strings.aLI(),
            Label = Resources.Strings.ckp(),
            AlternateName = Resources.Strings.aLi(),
            AlternateLabel = Resources.Strings.aLJ(),
            Key = Resources.Strings.ckQ(),
            Decimals = 3
        };

        public static readonly ResultMetric PressureLossMetric = new ResultMetric
        {
            ParameterName = Resources.Strings.aLf(),
            Label = Resources.Strings.abs(),
            AlternateName = Resources.Strings.aLG(),
            AlternateLabel = Resources.Strings.aLg(),
            Key = Resources.Strings.ckq(),
            Decimals = 4
        };

        /// <summary>
        /// FlowMetric, ComponentPressureMetric and TubePressureMetric all take Label from asR(), so
        /// ToMetricHeader and ToMetricHeaderShort give them identical texts; only their Key tells
        /// them apart in the output.
        /// </summary>
        public static readonly ResultMetric FlowMetric = new ResultMetric
        {
            ParameterName = Resources.Strings.aLc(),
            Label = Resources.Strings.asR(),
            AlternateName = Resources.Strings.aLD(),
            AlternateLabel = Resources.Strings.aLd(),
            Key = Resources.Strings.cAU(),
            Decimals = 3
        };

        public static readonly ResultMetric PressureMetric = new ResultMetric
        {
            ParameterName = Resources.Strings.aLE(),
            Label = Resources.Strings.ckR(),
            AlternateName = Resources.Strings.aLe(),
            AlternateLabel = Resources.Strings.aLF(),
            Key = Resources.Strings.ckr(),
            Decimals = 4
        };

        /// <summary>
        /// Unit loss keeps 5 decimals, the most of any metric here, so a value such as 0.0123456 is
        /// stored as 0.01235.
        /// </summary>
        public static readonly ResultMetric UnitLossMetric = new ResultMetric
        {
            ParameterName = Resources.Strings.aLj(),
            Label = Resources.Strings.ckS(),
            AlternateName = Resources.Strings.aLK(),
            AlternateLabel = Resources.Strings.aLk(),
            Key = Resources.Strings.cks(),
            Decimals = 5
        };

        public static readonly ResultMetric ComponentPressureMetric = new ResultMetric
        {
            ParameterName = Resources.Strings.aLL(),
            Label = Resources.Strings.asR(),
            AlternateName = Resources.Strings.aLl(),
            AlternateLabel = Resources.Strings.aLM(),
            Key = Resources.Strings.ckT(),
            Decimals = 3
        };

        public static readonly ResultMetric TubePressureMetric = new ResultMetric
        {
            ParameterName = Resources.Strings.aLm(),
            Label = Resources.Strings.asR(),
            AlternateName = Resources.Strings.aLN(),
            AlternateLabel = Resources.Strings.aLn(),
            Key = Resources.Strings.ckt(),
            Decimals = 3
        };

        /// <summary>
        /// Identifier kept as text beside PressureStatusLabel; PressureNetworkGuid and
        /// PressureNetworkLabel below form a second such pair.
        /// </summary>
        public const string PressureStatusGuid = "7c375a01-fe75-4a71-9cd5-2a3c707f1a09";
        /// <summary>Parâmetro de status da pressão.</summary>
        public const string PressureStatusLabel = "STATUS PRESSÃO";

        public const string PressureNetworkGuid = "ef2b7b6a-31cf-4547-b89f-3b587da14060";
        /// <summary>Status da rede.</summary>
        public const string PressureNetworkLabel = "REDE PRESSÃO";

        /// <summary>Resultados ALVARIX lidos nos tubos.</summary>
        public static readonly ResultMetric[] ResultMetrics =
        {
            VelocityMetric, PressureLossMetric, FlowMetric, PressureMetric, UnitLossMetric
        };

        /// <summary>Mensagem "ainda não calculado".</summary>
        public const string VelocityNotCalculatedText = "velocidade não calculada";

        /// <summary>
        /// The tool name run_pressao_afaq is spelled out both here and inside HydraulicRulesPrompt,
        /// so the two texts must change together if that name changes.
        /// </summary>
        public const string RunPressureCalculationHint = "Rode o Pressão AF/AQ (run_pressao_afaq, pede confirmação) para calcular e gravar os resultados ALVARIX.";

        /// <summary>
        /// Ordinal comparison is case-sensitive, and IsHydraulicResultName looks names up only
        /// after ToUpperInvariant, so an entry here can match only if it is stored in upper case.
        /// </summary>
        private static readonly HashSet<string> KnownResultNames = new HashSet<string>(StringComparer.Ordinal)
        {
            Resources.Strings.ckU(), Resources.Strings.cku(), Resources.Strings.ckV(), Resources.Strings.ckv(),
            Resources.Strings.ckW(), Resources.Strings.ckw(), Resources.Strings.ckX(), Resources.Strings.ckx(),
            Resources.Strings.ckY(), Resources.Strings.cky(), Resources.Strings.ckZ(), Resources.Strings.ckz(),
            Resources.Strings.cLA(), Resources.Strings.cLa(), Resources.Strings.cLB(), Resources.Strings.cLb(),
            Resources.Strings.cLC(), Resources.Strings.cLc(), Resources.Strings.cLD(), Resources.Strings.cLd(),
            Resources.Strings.cLE(), Resources.Strings.cLe(), Resources.Strings.cLF()
        };

        /// <summary>
        /// IsHydraulicResultName needs at least one of these substrings in the upper-cased name,
        /// together with one of its two marker substrings, before it accepts the name.
        /// </summary>
        private static readonly string[] ResultKeywords =
        {
            Resources.Strings.cLf(), Resources.Strings.cLG(), Resources.Strings.cLg(), Resources.Strings.cLH(), Resources.Strings.cLh()
        };

        /// <summary>
        /// Any of these substrings in the upper-cased name rejects it, unless the name already
        /// matched KnownResultNames exactly.
        /// </summary>
        private static readonly string[] ExcludedKeywords =
        {
            Resources.Strings.cLI(), Resources.Strings.cLi(), Resources.Strings.cLJ(), Resources.Strings.cLj(), Resources.Strings.cLK()
        };

        public const string HydraulicRulesPrompt = "Resultados hidráulicos: use SOMENTE os parâmetros ALVARIX gravados pelo Pressão AF/AQ (grupo Resultados de análise: VELOCIDADE (m/s), VAZÃO (L/s), PRESSÃO COMPONENTE/TUBO (mca), PERDA DE PRESSÃO (mca), PERDA UNITÁRIA J, STATUS PRESSÃO). Os valores hidráulicos nativos do Revit (velocidade, vazão, queda de pressão, atrito) não são enviados a você e NUNCA devem ser usados, estimados nem citados, nem como plano B. Quando a ferramenta devolver 'velocidade não calculada' (ou 'pressão não calculada', 'vazão não calculada', 'perda de carga não calculada'), diga isso com essas palavras, não avalie esse item e recomende rodar o Pressão AF/AQ (run_pressao_afaq, só com pedido do usuário). Ao citar um valor, diga a fonte: 'velocidade (ALVARIX)'.\n";

        /// <summary>Descrição da listagem de tubos.</summary>
        public const string ListPipesDescription = "Lista tubos com filtros. Devolve id, sistema, classificação, tipo, diâmetro (mm), comprimento (m), nível e SOMENTE os resultados ALVARIX do Pressão AF/AQ (velocidade m/s, vazão L/s, pressão mca, perda de carga mca, J m/m, status), cada um com a fonte '(ALVARIX)'. Sem cálculo ALVARIX o campo vem 'velocidade não calculada' etc.: recomende rodar o Pressão AF/AQ. Valores hidráulicos nativos do Revit nunca são devolvidos. Máximo 500 por chamada (use offset para continuar).";

        /// <summary>Descrição de ler_parametros_elemento (parâmetros de instância e tipo).</summary>
        public const string GetParametersDescription = "Parâmetros de instância e de tipo de um elemento (nome, valor como o Revit mostra, tipo de dado, somente leitura). Máximo 400. Os valores hidráulicos nativos do Revit (velocidade, vazão, queda de pressão, atrito, Reynolds) são omitidos; os resultados ALVARIX do Pressão AF/AQ vêm em resultados_alvarix.";

        /// <summary>Descrição da revisão só leitura do modelo.</summary>
        public const string ReviewDescription = "Revisão automática SÓ LEITURA do modelo: pontas abertas, tubos sobrepostos e instâncias repetidas, declividade de esgoto abaixo da NBR 8160, pontos/tubos com resultado de pressão ABAIXO DO MÍNIMO gravado pelo Pressão AF/AQ, tipos de sistema diferentes ligados entre si e velocidade (ALVARIX) acima de 3 m/s (NBR 5626). Velocidade e pressão só pelos resultados ALVARIX; sem eles vem 'velocidade não calculada'/'pressão não calculada' e o item não é avaliado (recomende o Pressão AF/AQ). Devolve resumo e listas com ids. save_report=true salva Relatórios\\RevisaoIA_<data>.txt. Não altera nada.";

        /// <summary>
        /// Full header: the Label followed by ckK(). FillMetricValues stores it next to a numeric
        /// value, under Key plus ckM().
        /// </summary>
        public static string ToMetricHeader(ResultMetric metric)
        {
            return metric.Label + Resources.Strings.ckK();
        }

        /// <summary>
        /// Short form: the Label followed by ckk(). FillMetricValues stores it in place of the
        /// value itself when a metric has no usable number.
        /// </summary>
        public static string ToMetricHeaderShort(ResultMetric metric)
        {
            return metric.Label + Resources.Strings.ckk();
        }

        public static bool IsHydraulicResultName(string name)
        {
            // Null or empty names are never hydraulic results.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Invariant upper-casing makes the later checks independent of the name's case and of
            // the current culture.
            string upper = name.ToUpperInvariant();
            // An exact known name is accepted before the exclusions run, so a known name that
            // contains an excluded keyword still counts as a result.
            if (KnownResultNames.Contains(upper))
            {
                return true;
            }
            if (ExcludedKeywords.Any(upper.Contains))
            {
                return false;
            }
            // Remaining names need both one of the two marker substrings and one ResultKeywords
            // entry; either one alone is not enough.
            return (upper.Contains(Resources.Strings.cJo()) || upper.Contains(Resources.Strings.ckL()))
                && ResultKeywords.Any(upper.Contains);
        }

        /// <summary>
        /// Places text between the RB() and ckl() strings; markers already present inside text are
        /// left as they are.
        /// </summary>
        public static string WrapInMarkers(string text)
        {
            return Resources.Strings.RB() + text + Resources.Strings.ckl();
        }

        public static double? ParseLocalizedDouble(string text)
        {
            // Null, empty and whitespace-only text give null rather than zero.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string value = text.Trim().Replace(Resources.Strings.es(), Resources.Strings.q());
            int length = 0;
            // Keeps only the leading run of digits, commas, dots and signs, dropping any unit or
            // trailing words. For text that reaches this loop as "12,5 m/s", the run is "12,5".
            while (length < value.Length
                && (char.IsDigit(value[length]) || value[length] == ',' || value[length] == '.' || value[length] == '-' || value[length] == '+'))
            {
                length++;
            }
            value = value.Substring(0, length);
            // Text that starts with any other character, such as a letter, leaves an empty run and
            // returns null.
            if (value.Length == 0)
            {
                return null;
            }
            // When both LY() and F() occur, each F() is removed first; only after that are commas
            // turned into dots.
            if (value.Contains(Resources.Strings.LY()) && value.Contains(Resources.Strings.F()))
            {
                value = value.Replace(Resources.Strings.F(), Resources.Strings.q());
            }
            // From here on, a comma and a dot both act as the decimal point under
            // InvariantCulture: "12,5" becomes "12.5" and parses to 12.5.
            value = value.Replace(',', '.');
            double result;
            // The loop does not check where sign characters sit, so a run such as "1-2" fails
            // TryParse and returns null; NaN and infinities are also returned as null.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                || double.IsNaN(result) || double.IsInfinity(result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Writes into target, which the caller owns. Returns a new list of the metrics that got no
        /// usable value, in the order that metrics yields them.
        /// </summary>
        public static List<ResultMetric> FillMetricValues(IDictionary<string, object> target, IEnumerable<ResultMetric> metrics, Func<ResultMetric, double?> readValue)
        {
            List<ResultMetric> missing = new List<ResultMetric>();
            foreach (ResultMetric metric in metrics)
            {
                double? value = null;
                // Any exception from readValue is swallowed and the metric is treated as missing,
                // so one failing reader does not stop the remaining metrics.
                try
                {
                    value = readValue(metric);
                }
                catch
                {
                    value = null;
                }
                // NaN and infinities count as missing, the same as null.
                if (value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
                {
                    // Existing entries under the same keys are overwritten. For example, a
                    // pressure of 12.345678 with 4 decimals is stored as 12.3457, and its full
                    // header goes under Key plus ckM().
                    target[metric.Key] = Math.Round(value.Value, metric.Decimals);
                    target[metric.Key + Resources.Strings.ckM()] = ToMetricHeader(metric);
                }
                else
                {
                    // A missing metric gets the short header text as its value and no separate
                    // header entry; a header entry left from an earlier call on the same target is
                    // not removed.
                    target[metric.Key] = ToMetricHeaderShort(metric);
                    missing.Add(metric);
                }
            }
            return missing;
        }

        /// <summary>
        /// Lists only positive counts, each built from its key, the count and the total with fixed
        /// separators; the lines are joined by KG() and followed by ckm().
        /// </summary>
        public static string FormatNonZeroCounts(int total, IDictionary<string, int> counts)
        {
            // A non-positive total or null counts gives null rather than an empty string.
            if (total <= 0 || counts == null)
            {
                return null;
            }
            // For example, total 10 with counts A=3 and B=0 produces one line for A built from 3
            // and 10; B is dropped.
            List<string> lines = counts
                .Where(kv => kv.Value > 0)
                .Select(kv => kv.Key + Resources.Strings.csv() + kv.Value.ToString() + Resources.Strings.Xa() + total.ToString() + Resources.Strings.csW())
                .ToList();
            if (lines.Count != 0)
            {
                return string.Join(Resources.Strings.KG(), lines) + Resources.Strings.ckm();
            }
            // Also null when every count is zero or counts is empty.
            return null;
        }

        /// <summary>
        /// Each tuple holds an id, an optional velocity and a text that is copied into
        /// OverLimitItems; limit is compared directly with each velocity.
        /// </summary>
        public static VelocitySummary SummarizeVelocities(IEnumerable<(long, double?, string)> tubos, double limit)
        {
            VelocitySummary summary = new VelocitySummary();
            foreach ((long, double?, string) tubo in tubos)
            {
                // Null and NaN velocities are counted as missing and never compared with the
                // limit.
                if (!tubo.Item2.HasValue || double.IsNaN(tubo.Item2.Value))
                {
                    summary.MissingCount++;
                }
                else
                {
                    summary.ResultCount++;
                    // The 1e-09 tolerance keeps a value equal to the limit out of the list: with
                    // limit 3, a velocity of 3.0 is not over, but 3.01 is.
                    if (tubo.Item2.Value > limit + 1e-09)
                    {
                        summary.OverLimitItems.Add((tubo.Item1, tubo.Item2.Value, tubo.Item3));
                    }
                }
            }
            // Sorted fastest first; OrderByDescending is stable, so equal velocities keep their
            // input order.
            summary.OverLimitItems = summary.OverLimitItems.OrderByDescending(x => x.Item2).ToList();
            // There are three outcomes. All missing gives ckN(), some missing gives a message
            // built around the missing count, and none missing leaves StatusMessage null, which is
            // also the case for empty input.
            if (summary.ResultCount == 0 && summary.MissingCount > 0)
            {
                summary.StatusMessage = Resources.Strings.ckN();
            }
            else if (summary.MissingCount > 0)
            {
                summary.StatusMessage = Resources.Strings.ckn() + summary.MissingCount.ToString() + Resources.Strings.ckO();
            }
            return summary;
        }

        public static string ResultStatusText(VelocitySummary summary)
        {
            // HasResults is false only when nothing had a value and at least one velocity was
            // missing; only then is cko() returned.
            if (!summary.HasResults())
            {
                return Resources.Strings.cko();
            }
            return Resources.Strings.ckP();
        }

        /// <summary>
        /// Describes one metric: the names and labels used to find and title it, the output Key,
        /// and the rounding digits applied by FillMetricValues.
        /// </summary>
        internal sealed class ResultMetric
        {
            public string ParameterName;
            public string Label;
            public string AlternateName;
            public string AlternateLabel;
            public string Key;
            public int Decimals;
        }

        /// <summary>
        /// Filled by SummarizeVelocities; ResultCount plus MissingCount equals the number of tuples
        /// read.
        /// </summary>
        internal sealed class VelocitySummary
        {
            public int ResultCount;
            public int MissingCount;
            public string StatusMessage;

            /// <summary>
            /// True for an empty summary too, since MissingCount is zero; only the all-missing case
            /// returns false.
            /// </summary>
            public bool HasResults()
            {
                return ResultCount > 0 || MissingCount == 0;
            }

            /// <summary>
            /// Starts empty; SummarizeVelocities fills it and then replaces it with a sorted copy.
            /// </summary>
            public List<(long, double, string)> OverLimitItems = new List<(long, double, string)>();
        }
    }
}
