/*
 * Pure helpers with no host API: text normalization, coercion of loosely typed booleans and
 * numbers, validation messages for counts, values, tolerances and names, nearest-value lookup, and
 * three ClusterPoints overloads that pair or group geometry within a tolerance. NormalizeText
 * feeds ValidateName and ParseBooleanFlag, so their comparisons run on uppercase, accent-free text
 * with collapsed whitespace. Each validator returns null when the input passes and a message built
 * from Strings resources otherwise. The lookup sets are static readonly fields built once at type
 * initialization from resource strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Strings = Resources.Strings;

namespace Analysis
{
    // "Modelo seguro": matemática e decisões puras (sem Revit API).
    internal static class Helpers
    {
        /// <summary>
        /// Batch size ceiling; CountLabel checks against the same number, written there as a
        /// literal.
        /// </summary>
        public const int MaxItemCount = 500;
        /// <summary>
        /// Upper bound enforced by ValidationMessage and printed into its message; a value of
        /// exactly 25 is accepted.
        /// </summary>
        public const double MaxDisplayValue = 25.0;

        // TCA A1/A4: remove acentos, normaliza caixa e espaços antes de validar rótulos.
        public static string NormalizeText(string text)
        {
            // A null input becomes Strings.q(). FormD splits each accented letter into a base
            // letter plus combining marks, so dropping NonSpacingMark characters removes the
            // accents, e.g. "ação" becomes "acao".
            string decomposed = (text ?? Strings.q()).Normalize(System.Text.NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder();
            foreach (char ch in decomposed)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                    builder.Append(ch);
            }
            // After recomposing and invariant uppercasing, splitting on spaces and tabs with empty
            // entries removed trims the ends and collapses runs of whitespace before rejoining
            // with Strings.es().
            return string.Join(Strings.es(),
                builder.ToString().Normalize(System.Text.NormalizationForm.FormC)
                    .ToUpperInvariant().Split(new[] { ' ', '\t' },
                    System.StringSplitOptions.RemoveEmptyEntries));
        }

        // Guarda-lote: valida o tamanho do lote.
        public static string CountLabel(int count, string noun = "elementos")
        {
            // Zero or negative counts build a message from the noun with every trailing 's'
            // removed ("elementos" gives "elemento"); a null noun throws here. Only counts from 1
            // to 500 inclusive return null.
            if (count <= 0) return Strings.cht() + noun.TrimEnd('s') + Strings.chU();
            if (count > 500) return Strings.cAC() + 500 + Strings.es() + noun + Strings.chu() + count + Strings.chV();
            return null;
        }

        /// <summary>
        /// Required margin for a score: 99.5 and above gives 1.0, anything lower gives 2.0 (99.4
        /// gives 2.0).
        /// </summary>
        public static double ThresholdScore(double score)
        {
            return score >= 99.5 ? 1.0 : 2.0;
        }

        // TCA B5/A4: trava de valor acima de 25%.
        public static string ValidationMessage(double value)
        {
            // NaN and infinity are rejected first because every comparison with NaN is false, so
            // NaN would otherwise fall through to null.
            if (double.IsNaN(value) || double.IsInfinity(value)) return Strings.chv();
            if (value < 0.0) return Strings.chW();
            if (value > MaxDisplayValue) return Strings.chw() + MaxDisplayValue.ToString(Strings.i(), CultureInfo.InvariantCulture) + Strings.chX();
            return null;
        }

        public static string ToleranceMessage(double score, double margin)
        {
            double threshold = ThresholdScore(score);
            // The 1e-9 slack lets a margin equal to the threshold pass despite floating-point
            // rounding: score 98 with margin 2.0 passes, margin 1.9 fails. The extra Strings.chY()
            // text is added only when the score is strictly between 75.5 and 99.5.
            return margin + 1e-9 >= threshold
                ? null
                : Strings.BHe() + score.ToString(Strings.i(), CultureInfo.GetCultureInfo(Strings.CQ()))
                    + Strings.eg() + margin.ToString(Strings.Kq(), CultureInfo.GetCultureInfo(Strings.CQ()))
                    + Strings.chx() + threshold.ToString(Strings.i(), CultureInfo.GetCultureInfo(Strings.CQ()))
                    + Strings.Ez() + (score < 99.5 && score > 75.5 ? Strings.chY() : Strings.q()) + Strings.dt();
        }

        public static double ComputeResidual(double total, double rate, double factor)
        {
            // Subtracts rate times factor taken as a percentage: total 100, rate 20, factor 50
            // gives 100 − 10 = 90.
            return total - rate * factor / 100.0;
        }

        public static double PercentError(double difference, double reference)
        {
            // A reference of zero, a negative reference or one below 1e-9 yields NaN instead of
            // dividing; otherwise difference −3 against reference 60 gives 5.
            return reference <= 1e-9 ? double.NaN : Math.Abs(difference) / reference * 100.0;
        }

        // Parâmetros de rede/estrutura nunca devem ser tratados como parâmetros de projeto editáveis.
        public static readonly string[] ReservedWords =
        [
            Strings.cIg(), Strings.cIH(), Strings.cIh(), Strings.cII(), Strings.cIi(), Strings.cIJ(), Strings.cIj(), Strings.cIK(),
            Strings.aLH(), Strings.cIk(), Strings.cIL(), Strings.cIl()
        ];
        /// <summary>
        /// Compared case-insensitively against ValidateName's keyword argument.
        /// </summary>
        public static readonly HashSet<string> KnownKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            Strings.aLd(), Strings.aLF(), Strings.aLg(), Strings.aLh(), Strings.aLJ(), Strings.aLk(), Strings.aLM(), Strings.aLn(), Strings.aLP(), Strings.aLq(), Strings.auh(), Strings.auJ(),
            Strings.Rj(), Strings.RK(), Strings.Rk(), Strings.RL(), Strings.Rl(), Strings.RM(), Strings.TL(), Strings.WJ(), Strings.WK(), Strings.WL(), Strings.Wm(), Strings.Wn(), Strings.Wo(),
            Strings.WQ(), Strings.Wr(), Strings.Yy(), Strings.YZ(), Strings.Yz(), Strings.yA(), Strings.ya(), Strings.yB(), Strings.yb(), Strings.yC()
        };
        /// <summary>
        /// Compared ordinally, and so case-sensitively, against ValidateName's key argument.
        /// </summary>
        public static readonly HashSet<string> AlternateNames = new(StringComparer.Ordinal)
        {
            Strings.cIM(), Strings.cIm(), Strings.cIN(), Strings.cIn(), Strings.cIO(), Strings.cIo(), Strings.cIP(), Strings.cIp(), Strings.cIQ(), Strings.cIq(), Strings.cIR(), Strings.cIr(),
            Strings.cIS(), Strings.cIs(), Strings.cIT(), Strings.cIt(), Strings.cIU(), Strings.cIu(), Strings.cIV(), Strings.cIv(), Strings.cIW(), Strings.cIw(), Strings.cIX(), Strings.cIx(),
            Strings.cIY(), Strings.cIy(), Strings.cIZ(), Strings.cIz(), Strings.ciA(), Strings.cia(), Strings.ciB(), Strings.cib(), Strings.ciC()
        };
        /// <summary>
        /// Maps a key to the replacement shown in ValidateName's message; three keys share the same
        /// replacement.
        /// </summary>
        public static readonly Dictionary<string, string> ReplacementNames = new(StringComparer.Ordinal)
        {
            { Strings.ama(), Strings.CXZ() },
            { Strings.cic(), Strings.Cxe() },
            { Strings.ciD(), Strings.CxC() },
            { Strings.cid(), Strings.CxC() },
            { Strings.ciE(), Strings.CxC() }
        };
        /// <summary>
        /// Matched exactly against the normalized name, so entries match only in uppercase,
        /// accent-free form.
        /// </summary>
        private static readonly string[] ProtectedNames =
        [
            Strings.cie(), Strings.ciF(), Strings.aoy(), Strings.cif(), Strings.ciG(), Strings.cig(), Strings.ciH(), Strings.cih(), Strings.aWf(), Strings.ciI(), Strings.cii(),
            Strings.ciJ(), Strings.cij(), Strings.ciK(), Strings.cik(), Strings.ciL(), Strings.cil(), Strings.ciM(), Strings.cim(), Strings.BBb(), Strings.ciN(), Strings.cin(), Strings.ciO(),
            Strings.cio(), Strings.ciP()
        ];

        /// <summary>
        /// Checks run in a fixed order and the first hit wins: empty name, known keyword, reserved
        /// prefix or Strings.BIN() token, hydraulic result key, replacement key, alternate or
        /// protected name, the two flags, then kind. Messages embed the caller's original name, not
        /// the normalized one; null means the name is acceptable.
        /// </summary>
        public static string ValidateName(string name, string key, string keyword, bool firstFlag, string kind, bool secondFlag)
        {
            string normalized = NormalizeText(name);
            if (normalized.Length == 0) return Strings.chy();
            if (keyword != null && KnownKeywords.Contains(keyword)) return Strings.RB() + name + Strings.chZ();
            // Reserved words are prefix-matched ordinally against the uppercased name. The
            // Strings.BIN() token is found either as a whole part between spaces, underscores,
            // hyphens, dots or parentheses, or as a prefix.
            if (ReservedWords.Any(word => normalized.StartsWith(word, StringComparison.Ordinal)) || normalized.Split(new[] { ' ', '_', '-', '.', '(', ')' }).Contains(Strings.BIN()) || normalized.StartsWith(Strings.BIN(), StringComparison.Ordinal))
                return Strings.RB() + name + Strings.chZ();
            // For keys that PipeToolSupport classifies as hydraulic results, the name wrapped by
            // PipeToolSupport.WrapInMarkers is returned instead of a rejection message.
            if (key != null && PipeToolSupport.IsHydraulicResultName(key)) return PipeToolSupport.WrapInMarkers(name);
            string replacement;
            if (key != null && ReplacementNames.TryGetValue(key, out replacement)) return Strings.chz() + name + Strings.cIA() + replacement + Strings.cIa();
            if ((key != null && AlternateNames.Contains(key)) || ProtectedNames.Contains(normalized)) return Strings.RB() + name + Strings.cIB();
            if (firstFlag) return Strings.RB() + name + Strings.cIb();
            if (secondFlag) return Strings.RB() + name + Strings.cIC();
            if (kind == Strings.asZ()) return Strings.RB() + name + Strings.cIc();
            if (kind == Strings.alL()) return Strings.RB() + name + Strings.cID();
            return null;
        }

        // TCA A1: coerção de booleano a partir dos valores aceitos.
        public static int? ParseBooleanFlag(object value)
        {
            // Booleans map directly; anything else is turned into invariant-culture text and
            // normalized, so case, accents and extra spacing do not affect the match.
            if (value is bool) return (bool)value ? 1 : 0;
            string normalized = NormalizeText(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (normalized == Strings.aCj() || normalized == Strings.cId() || normalized == Strings.cIE() || normalized == Strings.Ff() || normalized == Strings.ada()) return 1;
            if (normalized == Strings.cIe() || normalized == Strings.cIF() || normalized == Strings.cfu() || normalized == Strings.i() || normalized == Strings.Cp()) return 0;
            // Unrecognized text gives null rather than 0, letting callers tell an invalid value
            // from false.
            return null;
        }

        // TCA B2: coercao numerica tolerante a formatos de planilha.
        public static double? ParseNumber(object value)
        {
            // Only boxed int, long, decimal, double and string are handled; float, short and other
            // types return null.
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            if (value is decimal) return (double)(decimal)value;
            if (value is double) return (double)value;
            if (!(value is string text)) return null;
            text = text.Trim();
            // When both separators appear, occurrences of Strings.F() are removed first; any comma
            // left then becomes a dot for invariant parsing, so "3,5" becomes "3.5" and parses to
            // 3.5.
            if (text.IndexOf(',') >= 0 && text.IndexOf('.') >= 0)
                text = text.Replace(Strings.F(), Strings.q());
            text = text.Replace(',', '.');
            double parsed;
            // TryParse accepts texts such as "Infinity" and "NaN", so non-finite results are
            // rejected separately.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                || double.IsNaN(parsed) || double.IsInfinity(parsed)) return null;
            return parsed;
        }

        public static double? FindNearestValue(double target, IEnumerable<double> candidates, out string message)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(Strings.CQ());
            // Duplicates are removed and the candidates sorted, so the failure message lists each
            // value once in ascending order. A null sequence throws.
            List<double> sorted = candidates.Distinct().OrderBy(d => d).ToList();
            message = null;
            // Candidates are scanned in ascending order and the nearest one within 0.5 is returned;
            // on a tie the lower one wins. With target 10 and candidates 9.6 and 10.1, the result is 10.1.
            double? best = null;
            foreach (double candidate in sorted)
                if (Math.Abs(candidate - target) <= 0.5 && (best == null || Math.Abs(candidate - target) < Math.Abs(best.Value - target)))
                    best = candidate;
            if (best != null) return best;
            // On a miss the message lists the target and all candidates in culture Strings.CQ(),
            // or Strings.BoP() when there are none.
            message = Strings.BHe() + target.ToString(Strings.KP(), culture) + Strings.cIf()
                + (sorted.Count == 0 ? Strings.BoP() : string.Join(Strings.dr(), sorted.Select(d => d.ToString(Strings.KP(), culture))))
                + Strings.cIG();
            return null;
        }

        /// <summary>
        /// ClusterPoints identifies points by their position in the list and uses Id only to skip
        /// pairs that share an Id.
        /// </summary>
        public struct SpatialPoint
        {
            public long Id;
            public int Index;
            public double X;
            public double Y;
            public double Z;
        }

        /// <summary>
        /// Returns disjoint pairs of list positions, each no farther apart than tolerance. A grid
        /// with cells one tolerance wide keeps every qualifying pair in the same or adjacent cells,
        /// so only the surrounding 3×3×3 cells need scanning.
        /// </summary>
        public static List<(int First, int Second, double Distance)> ClusterPoints(IList<SpatialPoint> points, double tolerance)
        {
            var result = new List<(int First, int Second, double Distance)>();
            // The negated comparison also rejects a NaN tolerance, which would otherwise produce
            // meaningless cells.
            if (points == null || points.Count < 2 || !(tolerance > 0)) return result;

            var cells = new Dictionary<(long, long, long), List<int>>();
            // Math.Floor, not truncation, keeps negative coordinates out of cell 0: with tolerance
            // 0.5, x = 1.2 falls in cell 2 and x = −0.1 in cell −1.
            Func<double, long> cell = value => (long)Math.Floor(value / tolerance);
            for (int index = 0; index < points.Count; index++)
            {
                var key = (cell(points[index].X), cell(points[index].Y), cell(points[index].Z));
                if (!cells.TryGetValue(key, out List<int> members))
                    cells[key] = members = new List<int>();
                members.Add(index);
            }

            var candidates = new List<(int First, int Second, double Distance)>();
            for (int index = 0; index < points.Count; index++)
            {
                long cx = cell(points[index].X), cy = cell(points[index].Y), cz = cell(points[index].Z);
                for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                for (long dz = -1; dz <= 1; dz++)
                    if (cells.TryGetValue((cx + dx, cy + dy, cz + dz), out List<int> neighbours))
                        foreach (var other in neighbours)
                        {
                            // Skipping other <= index drops self-pairs and evaluates each pair
                            // once, from its lower position.
                            if (other <= index || points[other].Id == points[index].Id) continue;
                            double distance = Math.Sqrt(
                                (points[index].X - points[other].X) * (points[index].X - points[other].X) +
                                (points[index].Y - points[other].Y) * (points[index].Y - points[other].Y) +
                                (points[index].Z - points[other].Z) * (points[index].Z - points[other].Z));
                            if (distance <= tolerance) candidates.Add((index, other, distance));
                        }
            }

            var used = new HashSet<int>();
            // Greedy matching, shortest distance first with ties broken by position, uses each
            // point at most once. With A–B 0.1, B–C 0.05 and A–C 0.2, only B–C is kept.
            foreach (var pair in candidates.OrderBy(t => t.Distance).ThenBy(t => t.First).ThenBy(t => t.Second))
            {
                if (used.Contains(pair.First) || used.Contains(pair.Second)) continue;
                used.Add(pair.First);
                used.Add(pair.Second);
                result.Add(pair);
            }
            return result;
        }

        /// <summary>
        /// ClusterPoints treats the Point and Dir fields as the two ends of a segment; its
        /// direction is Dir minus Point.
        /// </summary>
        public struct LineRecord
        {
            public long Id;
            public string Key;
            public double PointX;
            public double PointY;
            public double PointZ;
            public double DirX;
            public double DirY;
            public double DirZ;
        }

        /// <summary>
        /// Groups segments lying on the same carrier line under the same Key, then merges
        /// overlapping intervals along that line. It returns each run of two or more Ids.
        /// </summary>
        public static List<List<long>> ClusterPoints(IList<LineRecord> lines, double tolerance)
        {
            var groups = new Dictionary<string, List<(long, double, double)>>();
            foreach (var line in lines)
            {
                double ux = line.DirX - line.PointX, uy = line.DirY - line.PointY, uz = line.DirZ - line.PointZ;
                double length = Math.Sqrt(ux * ux + uy * uy + uz * uz);
                if (length <= tolerance) continue; // previna degenerado para evitar NaN/Inf na grade.
                ux /= length; uy /= length; uz /= length;
                // Flipping the direction so its first non-zero component is positive (x, then y,
                // then z) gives reversed segments the same key, e.g. (−1,0,0) becomes (1,0,0).
                if (ux < -1e-9 || (Math.Abs(ux) <= 1e-9 && (uy < -1e-9 || (Math.Abs(uy) <= 1e-9 && uz < 0))))
                { ux = -ux; uy = -uy; uz = -uz; }
                double projection = line.PointX * ux + line.PointY * uy + line.PointZ * uz;
                // The offset is the start point minus its projection onto the direction, which is
                // the same for every point on one infinite line, so it identifies the carrier
                // line.
                double ox = line.PointX - projection * ux, oy = line.PointY - projection * uy, oz = line.PointZ - projection * uz;
                double start = projection, end = line.DirX * ux + line.DirY * uy + line.DirZ * uz;
                // The key joins Key, the direction rounded to three decimals and the offset
                // snapped to tolerance-sized steps.
                string key = line.Key + Strings.RT() + Math.Round(ux, 3) + Strings.LY() + Math.Round(uy, 3) + Strings.LY() + Math.Round(uz, 3)
                    + Strings.RT() + Math.Round(ox / tolerance) + Strings.LY() + Math.Round(oy / tolerance) + Strings.LY() + Math.Round(oz / tolerance);
                if (!groups.TryGetValue(key, out List<(long, double, double)> entries))
                    groups[key] = entries = new List<(long, double, double)>();
                // Storing min and max keeps each interval ordered whichever end came first.
                entries.Add((line.Id, Math.Min(start, end), Math.Max(start, end)));
            }

            var result = new List<List<long>>();
            foreach (var group in groups.Values.Where(g => g.Count >= 2))
            {
                List<(long, double, double)> sorted = group.OrderBy(g => g.Item2).ToList();
                var runAt = new List<long> { sorted[0].Item1 };
                double runEnd = sorted[0].Item3;
                for (int index = 1; index < sorted.Count; index++)
                {
                    // A segment joins the run only if its start lies more than tolerance before
                    // the run's end. With tolerance 0.01 and run end 5.0, a start of 4.0 joins,
                    // while 4.995 starts a new run.
                    if (sorted[index].Item2 < runEnd - tolerance)
                    {
                        runAt.Add(sorted[index].Item1);
                        runEnd = Math.Max(runEnd, sorted[index].Item3);
                    }
                    else
                    {
                        // Single-segment runs are dropped here and after the loop.
                        if (runAt.Count > 1) result.Add(runAt);
                        runAt = new List<long> { sorted[index].Item1 };
                        runEnd = sorted[index].Item3;
                    }
                }
                if (runAt.Count > 1) result.Add(runAt);
            }
            return result;
        }

        public struct LabeledPoint
        {
            public long Id;
            public string Label;
            public double X;
            public double Y;
            public double Z;
        }

        /// <summary>
        /// Within each Label, points closer than tolerance are linked transitively through
        /// union-find. If A is near B and B is near C, all three form one cluster even when A and C
        /// are far apart. Every pair is compared, so cost grows quadratically per label.
        /// </summary>
        public static List<List<long>> ClusterPoints(IList<LabeledPoint> points, double tolerance)
        {
            var result = new List<List<long>>();
            foreach (IGrouping<string, LabeledPoint> group in points.GroupBy(x => x.Label))
            {
                List<LabeledPoint> items = group.ToList();
                int[] parents = Enumerable.Range(0, items.Count).ToArray();
                Func<int, int> findRoot = null;
                // Each lookup rewrites parents along the path to point at the root, keeping later
                // lookups short.
                findRoot = j => parents[j] == j ? j : parents[j] = findRoot(parents[j]);
                for (int u = 0; u < items.Count; u++)
                for (int v = u + 1; v < items.Count; v++)
                    if (Math.Abs(items[u].X - items[v].X) <= tolerance && Math.Abs(items[u].Y - items[v].Y) <= tolerance
                        && Math.Abs(items[u].Z - items[v].Z) <= tolerance
                        && Math.Sqrt(Math.Pow(items[u].X - items[v].X, 2) + Math.Pow(items[u].Y - items[v].Y, 2) + Math.Pow(items[u].Z - items[v].Z, 2)) <= tolerance)
                        parents[findRoot(u)] = findRoot(v);
                // Positions are grouped by root; each cluster of two or more becomes a list of Ids
                // sorted ascending.
                foreach (IGrouping<int, int> cluster in Enumerable.Range(0, items.Count).GroupBy(findRoot))
                    if (cluster.Count() > 1) result.Add(cluster.Select(j => items[j].Id).OrderBy(x => x).ToList());
            }
            return result;
        }
    }
}
