/*
 * Fits a quadratic y = a + b·x + c·x² to sampled points by least squares, then answers questions
 * about the fitted curve: its value at any x, its peak, and the highest x where it falls to a
 * target value. TryFit must run first, because Evaluate, PeakValue, SearchLimit and FindCrossing
 * read the coefficients and LastX that it sets. Points may carry optional third and fourth
 * columns; these are only linearly interpolated between points and are not fitted. ModelBatch
 * builds lists of models, either taken from its base models or cloned from the first one, while
 * FitOptions and ReportData hold settings and result data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Hydraulics;

public sealed class QuadraticModel
{
    public string ModelName = Resources.Strings.CO();

    public List<double[]> Points = [];

    /// <summary>Coeficientes (y = a + b·x + c·x²) calculados por <see cref="TryFit"/>.</summary>
    public double ConstantTerm, LinearTerm, QuadraticTerm, RelativeError;
    /// <summary>Limites de x.</summary>
    public double FirstX, LastX;
    /// <summary>Mensagem de erro de validação (null = válido).</summary>
    public string? ErrorMessage;
    public bool HasInteriorPeak;
    public double PeakValue;

    public const double ExtensionRatio = 0.25;
    public const double DefaultScale = 1.5;

    /// <summary>
    /// The search range runs 25% past the last sampled x; for example, LastX = 40 gives 50.
    /// </summary>
    public double SearchLimit => LastX * 1.25;

    public double Intercept => ConstantTerm;

    /// <summary>
    /// Returns 0 when the curve does not rise from x = 0 (b ≤ 0), and SearchLimit when the curve is
    /// not concave down; otherwise it returns the vertex −b/(2c), capped at SearchLimit. For
    /// example, b = 2 and c = −0.1 give 10.
    /// </summary>
    public double PeakPosition
    {
        get
        {
            if (LinearTerm <= 0) return 0;
            if (!(QuadraticTerm < 0)) return SearchLimit;
            return Math.Min(-LinearTerm / (2 * QuadraticTerm), SearchLimit);
        }
    }

    public QuadraticModel CloneWithName(string name)
    {
        QuadraticModel clone = new() { ModelName = name };
        // Each point array is copied, so editing the clone's points leaves this model untouched;
        // the coefficients are not copied, so the clone needs its own TryFit.
        clone.Points = Points.Select(p => (double[])p.Clone()).ToList();
        return clone;
    }

    /// <summary>Ordena por x e calcula os coeficientes da quadrática (mínimos quadrados).
    /// Devolve false se inválido (menos de 3 pontos, etc.) com a mensagem em <see cref="ErrorMessage"/>.</summary>
    public bool TryFit()
    {
        ErrorMessage = null;
        // Drops null rows, rows with fewer than two values, and rows whose x or y is NaN, then
        // sorts by x. Points is replaced with this sorted list, and FirstX, LastX and
        // interpolation depend on that order.
        List<double[]> points = Points.Where(p => p != null && p.Length >= 2 && !double.IsNaN(p[0]) && !double.IsNaN(p[1]))
            .OrderBy(p => p[0]).ToList();
        Points = points;
        if (points.Count < 3) { ErrorMessage = ModelName + Resources.Strings.CL(); return false; }
        if (points.Any(p => p[0] < 0 || p[1] < 0)) { ErrorMessage = ModelName + Resources.Strings.Cl(); return false; }
        // At least three distinct x values, rounded to 9 decimals, are needed; with fewer, the 3×3
        // normal matrix is singular.
        if (points.Select(p => Math.Round(p[0], 9)).Distinct().Count() < 3) { ErrorMessage = ModelName + Resources.Strings.CM(); return false; }
        double count = points.Count, sumX = 0, sumX2 = 0, sumX3 = 0, sumX4 = 0, sumY = 0, sumXY = 0, sumX2Y = 0;
        foreach (var point in points)
        {
            double x = point[0], y = point[1];
            sumX += x; sumX2 += x * x; sumX3 += x * x * x; sumX4 += x * x * x * x;
            sumY += y; sumXY += x * y; sumX2Y += x * x * y;
        }
        // These are the least-squares normal equations for a, b and c.
        var matrix = new[,] { { count, sumX, sumX2 }, { sumX, sumX2, sumX3 }, { sumX2, sumX3, sumX4 } };
        double[] rhs = [sumY, sumXY, sumX2Y];
        var solution = Solve(matrix, rhs);
        if (solution is null) { ErrorMessage = ModelName + Resources.Strings.Cm(); return false; }
        ConstantTerm = solution[0]; LinearTerm = solution[1]; QuadraticTerm = solution[2];
        FirstX = points[0][0]; LastX = points[points.Count - 1][0];
        double sumSquares = points.Sum(SquaredResidual);
        double meanY = points.Average(p => p[1]);
        // RMS residual divided by mean y; it is left at 0 when the mean y is not positive.
        RelativeError = meanY > 0 ? Math.Sqrt(sumSquares / points.Count) / meanY : 0;
        PeakValue = ConstantTerm;
        // Samples 201 evenly spaced x values from 0 to SearchLimit inclusive.
        for (int i = 0; i <= 200; i++) PeakValue = Math.Max(PeakValue, Evaluate(SearchLimit * i / 200.0));
        // Adds the exact vertex when it lies strictly inside the range, so a peak that falls
        // between samples is not underestimated.
        if (QuadraticTerm < 0) { double vertex = -LinearTerm / (2 * QuadraticTerm); if (vertex > 0 && vertex < SearchLimit) PeakValue = Math.Max(PeakValue, Evaluate(vertex)); }
        // The curve counts as having an interior peak only when it exceeds the intercept by more
        // than 1%; for example, a = 100 needs a peak above 101.
        HasInteriorPeak = PeakValue > ConstantTerm * 1.01;
        // Coefficients, limits and PeakValue are already set when this check fails.
        if (ConstantTerm <= 0) { ErrorMessage = ModelName + Resources.Strings.CN(); return false; }
        return true;
    }

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting. Returns null when the best pivot in a column
    /// is below 1e-14 in absolute value.
    /// </summary>
    private static double[]? Solve(double[,] matrix, double[] rhs)
    {
        var augmented = new double[3, 4];
        for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) augmented[i, j] = matrix[i, j]; augmented[i, 3] = rhs[i]; }
        for (int col = 0; col < 3; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 3; r++) if (Math.Abs(augmented[r, col]) > Math.Abs(augmented[pivot, col])) pivot = r;
            if (Math.Abs(augmented[pivot, col]) < 1e-14) return null;
            if (pivot != col)
                for (int cc = 0; cc < 4; cc++) (augmented[col, cc], augmented[pivot, cc]) = (augmented[pivot, cc], augmented[col, cc]);
            // Clears the column in every other row, above and below the pivot, so the final matrix
            // is diagonal and each unknown is one division away.
            for (int r = 0; r < 3; r++) if (r != col)
                {
                    double factor = augmented[r, col] / augmented[col, col];
                    for (int cc = col; cc < 4; cc++) augmented[r, cc] -= factor * augmented[col, cc];
                }
        }
        return [augmented[0, 3] / augmented[0, 0], augmented[1, 3] / augmented[1, 1], augmented[2, 3] / augmented[2, 2]];
    }

    /// <summary>Quadrática: y = a + b·x + c·x².</summary>
    public double Evaluate(double x) => ConstantTerm + LinearTerm * x + QuadraticTerm * x * x;

    /// <summary>Devolve o x em que a curva atinge o valor alvo, descendo a partir do limite de busca.</summary>
    public double FindCrossing(double target)
    {
        // A target at or above the peak has no crossing, so 0 is returned.
        if (target >= PeakValue) return 0;
        double upper = SearchLimit;
        // NaN means the curve is still above the target at the end of the search range.
        if (Evaluate(upper) - target > 0) return double.NaN;
        // Scans down from SearchLimit in 400 steps. The first x where the curve reaches the target
        // brackets the crossing between x and the previous step, so this returns the highest
        // crossing.
        for (int i = 399; i >= 0; i--)
        {
            double x = SearchLimit * i / 400.0;
            double offset = Evaluate(x) - target;
            if (offset >= 0) return Bisect(qx => Evaluate(qx) - target, x, upper);
            upper = x;
        }
        return 0;
    }

    /// <summary>Interpolação linear entre os pontos com valor na coluna selecionada. Null = fora.</summary>
    private double? InterpolateColumn(int column, double x)
    {
        // Uses only rows that have a non-NaN value in the requested column.
        var points = Points.Where(p => p.Length > column && !double.IsNaN(p[column])).OrderBy(p => p[0]).ToList();
        if (points.Count == 0) return null;
        if (points.Count == 1) return Math.Abs(points[0][0] - x) < 1e-9 ? points[0][column] : null;
        // x outside the span of those rows, with a 1e-9 tolerance, gives null.
        if (x < points[0][0] - 1e-9 || x > points[points.Count - 1][0] + 1e-9) return null;
        for (int k = 0; k < points.Count - 1; k++)
        {
            if (x <= points[k + 1][0] + 1e-12)
            {
                // For example, rows (10, ·, 5) and (20, ·, 9) at x = 15 give t = 0.5 and a value
                // of 7; a repeated x gives t = 0.
                double t = points[k + 1][0] - points[k][0] > 0 ? (x - points[k][0]) / (points[k + 1][0] - points[k][0]) : 0;
                return points[k][column] + t * (points[k + 1][column] - points[k][column]);
            }
        }
        return points[points.Count - 1][column];
    }

    public bool HasThirdValue => Points.Any(p => p.Length > 2 && !double.IsNaN(p[2]));

    public bool HasFourthValue => Points.Any(p => p.Length > 3 && !double.IsNaN(p[3]));

    public double? InterpolateThirdValue(double x) { return InterpolateColumn(2, x); }

    public double? InterpolateFourthValue(double x) { return InterpolateColumn(3, x); }

    /// <summary>Bissecção sobre f entre qi e qf: até 200 iterações.</summary>
    internal static double Bisect(Func<double, double> f, double qi, double qf)
    {
        double fi = f(qi);
        for (int i = 0; i < 200; i++)
        {
            double mid = 0.5 * (qi + qf), fm = f(mid);
            if (fi * fm <= 0) qf = mid; else { qi = mid; fi = fm; }
            if (Math.Abs(qf - qi) < 1e-12 * Math.Max(1, Math.Abs(qi))) break;
        }
        return 0.5 * (qi + qf);
    }

    /// <summary>Serialização de até 4 colunas por ponto; valor faltante vai vazio.</summary>
    public string Serialize() => string.Join(Resources.Strings.Cn(), Points.Select(p => string.Join(Resources.Strings.RT(), Enumerable.Range(0, 4).Select(k => k >= p.Length || double.IsNaN(p[k]) ? Resources.Strings.q() : p[k].ToString(Resources.Strings.Lx(), Invariant)))));

    /// <summary>Desserializa com a mesma cultura invariante do salvamento.</summary>
    public static List<double[]> Parse(string? text)
    {
        var points = new List<double[]>();
        // Rows are split on ';' and fields on '|'. Fields that fail to parse become NaN, and rows
        // without a valid x and y are skipped.
        foreach (string row in (text ?? Resources.Strings.q()).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = row.Split('|');
            var values = new double[4];
            for (int k = 0; k < 4; k++) values[k] = k < parts.Length && double.TryParse(parts[k], NumberStyles.Float, Invariant, out double value) ? value : double.NaN;
            if (!double.IsNaN(values[0]) && !double.IsNaN(values[1])) points.Add(values);
        }
        return points;
    }

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private double SquaredResidual(double[] p) => Math.Pow(Evaluate(p[0]) - p[1], 2);

    public QuadraticModel()
    {
    }
}

public sealed class FitOptions
{
    public bool IsEnabled;
    public double Tolerance;
    public double Scale;
    public bool ShowLabels;
    public bool ShowFit;
    public double? XMin, XMax, YMin, YMax;
    public double? Threshold;
    public string Title = Resources.Strings.q();
}

public sealed class ModelBatch
{
    public bool IsSorted;
    public Func<double, double>? PrimaryFunction;
    public Func<double, double>? SecondaryFunction;
    public double Margin;

    /// <summary>
    /// With GenerateNew false, returns the first max(1, ModelCount) base models. Otherwise it
    /// returns that many clones of BaseModels[0], named with suffixes 1, 2, …, which requires at
    /// least one base model. ModelCount 0 still yields one model.
    /// </summary>
    public List<QuadraticModel> BuildModels()
    {
        return !GenerateNew ? BaseModels.Take(Math.Max(1, ModelCount)).ToList()
            : Enumerable.Range(0, Math.Max(1, ModelCount)).Select(k => BaseModels[0].CloneWithName(BaseModels[0].ModelName + Resources.Strings.Co() + (k + 1))).ToList();
    }

    public bool GenerateNew = true;

    public int ModelCount = 2;
    public List<QuadraticModel> BaseModels = new();
    public double Fraction = 0.5;
    public string Caption = Resources.Strings.q();
}

public sealed class ReportData
{
    public double Baseline;
    public double Step;
    public double Spacing;
    public double Precision;
    public double Offset;

    public FitOptions PrimaryOptions = new() { Title = Resources.Strings.CP() };
    public List<FitOptions> OptionsList = new(), Candidates = new();
    public double MissingValue = double.NaN;
    public List<(int, string)> Codes = [];
    public List<double[]> Rows = [];
    public List<double[]> ExtraRows = [];
    public List<(string, List<double[]>)> NamedSeries = [];
    public List<string> Labels = [];

    /// <summary>
    /// True when every code's number is below 1, and also true for an empty list.
    /// </summary>
    public bool AreAllCodesValid => Codes.All(static a => a.Item1 < 1);
}
