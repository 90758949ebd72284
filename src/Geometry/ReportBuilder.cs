/*
 * Builds comparison reports that check a chart model against a second evaluation of it, either
 * with scaled inputs or with one variable changed at a time, and records results in a
 * ComparisonReport. BuildScenario and BuildScenarioPair scale the context's value and weight.
 * BuildSensitivitySweep and BuildDefaultReport first compare a model with itself and then nudge
 * each chosen entry up and down. BuildReport compares two given models. Every path ends in
 * Compare, which pairs sectors and series by index and sends each measurement through Check.
 * Expected values start from BuildBaseline and are resolved through Formula.Evaluate wherever a
 * sector extra or series name holds a formula.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Charting;
using Strings = Resources.Strings;

namespace Geometry
{
  /// <summary>
  /// Compares a generated chart model against a re-evaluated one (scaled inputs
  /// or single varied parameters) and collects every value that leaves its
  /// tolerance into a <see cref="ComparisonReport"/>.
  /// </summary>
  internal static class ReportBuilder
  {
    /// <summary>
    /// Absolute tolerance used by most checks. The orientation and direction checks pass 1e-09
    /// instead.
    /// </summary>
    private const double DefaultTolerance = 0.02;

    /// <summary>
    /// Numbers in report text are formatted with the invariant culture, so the output does not
    /// change with the machine's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps each entry title to its threshold. ToDictionary throws if two entries share a title
    /// under ordinal comparison. Footer and Label are added only when their Offset or Weight is
    /// positive and no entry already has that title, so an entry's threshold wins. For example,
    /// Offset 5 with a footer that matches no title gives map[footer] = 5.
    /// </summary>
    public static Dictionary<string, double> BuildBaseline(ChartSettings settings)
    {
      var map = settings.Entries.ToDictionary(
        e => e.Title, e => e.Threshold, StringComparer.Ordinal);
      if (!string.IsNullOrEmpty(settings.Footer))
      {
        // A null Offset makes the lifted comparison false, so .Value is only read when a value is
        // present. The Weight check below works the same way.
        if (settings.Offset > 0d && !map.ContainsKey(settings.Footer))
        {
          map[settings.Footer] = settings.Offset.Value;
        }
      }
      if (!string.IsNullOrEmpty(settings.Label))
      {
        if (settings.Weight > 0d && !map.ContainsKey(settings.Label))
        {
          map[settings.Label] = settings.Weight.Value;
        }
      }
      return map;
    }

    /// <summary>
    /// Uses one factor for both the value and the weight.
    /// </summary>
    public static ComparisonReport BuildScenario(
      ComponentType type, EvaluationContext context, double factor = 1.25)
    {
      return BuildScenarioPair(type, context, factor, factor);
    }

    public static ComparisonReport BuildScenarioPair(
      ComponentType type, EvaluationContext context, double factor, double weightFactor)
    {
      ComparisonReport report = new ComparisonReport();
      report.Title = type.Identifier;
      // The weight factor appears only when it differs from factor. After the code, the source is
      // shown if present, otherwise the type.
      report.Description = Strings.aZi()
        + context.Value.ToString(Strings.KP(), Invariant)
        + Strings.CkM() + factor.ToString(Strings.Kq(), Invariant)
        + (weightFactor != factor
          ? Strings.Ckm() + weightFactor.ToString(Strings.Kq(), Invariant)
          : Strings.q())
        + (context.Code.Length > 0 ? Strings.es() + context.Code : Strings.q())
        + (!string.IsNullOrEmpty(context.Source)
          ? Strings.es() + context.Source
          : context.Type.Length > 0 ? Strings.es() + context.Type : Strings.q());

      ChartSettings baseline = ShapeBuilder2.Evaluate(context.Clone());
      // FormulaCount is the number of sector extras plus the number of series that have a Name.
      report.FormulaCount = baseline.Sectors.Sum(s => s.Extras.Count)
        + baseline.Series.Count(s => s.Name != null);
      report.EntryNames = baseline.Entries
        .Where(e => e.Unit != null).Select(e => e.Title).ToList();

      // Both scaled inputs are rounded to three decimals. For example, value 8 with factor 1.25
      // gives 10. A weight that is not positive stays 0.
      double value = Math.Round(context.Value * factor, 3);
      double weight = context.Weight > 0d
        ? Math.Round(context.Weight * weightFactor, 3) : 0d;
      EvaluationContext scaledContext = ShapeBuilder2.CreateEvaluation(
        type, value, context.Code, context.Type,
        string.IsNullOrEmpty(context.Source) ? null : context.Source, weight);
      // IsSet is not a parameter of CreateEvaluation, so it is copied over by hand.
      scaledContext.IsSet = context.IsSet;

      ChartSettings scaled;
      // If the scaled evaluation throws, the report gets one difference and is returned with no
      // checks run.
      try
      {
        scaled = ShapeBuilder2.Evaluate(scaledContext);
      }
      catch (Exception ex)
      {
        report.Differences.Add(Strings.CkN() + factor.ToString()
          + Strings.eg() + ex.Message);
        return report;
      }

      var inputs = new Dictionary<string, double>(StringComparer.Ordinal);
      if (!string.IsNullOrEmpty(baseline.Footer))
      {
        inputs[baseline.Footer] = value;
      }
      if (!string.IsNullOrEmpty(baseline.Label))
      {
        // The label input is the weight the scaled model reports, or the computed weight when it
        // reports none.
        inputs[baseline.Label] = scaled.Weight.GetValueOrDefault(weight);
      }

      // Expected values start from the baseline thresholds. The scaled footer and label inputs
      // then override them.
      Dictionary<string, double> expected = BuildBaseline(baseline);
      foreach (KeyValuePair<string, double> pair in inputs)
      {
        expected[pair.Key] = pair.Value;
      }

      // Each formula-bound entry's Unit is evaluated with only the scaled inputs. The result is
      // matched to a scaled entry by Description. Within 0.1, the scaled threshold is accepted as
      // expected. Beyond 0.1, the computed value is kept and a difference is recorded. For
      // example, computed 12.0 against 12.05 expects 12.05 silently, while against 12.3 it expects
      // 12.0 and reports the mismatch. With no match, the computed value is used and nothing is
      // recorded.
      foreach (DisplayOptions entry in baseline.Entries.Where(e => e.Unit != null))
      {
        double computed = Formula.Evaluate(entry.Unit, inputs);
        DisplayOptions match = scaled.Entries
          .FirstOrDefault(e => e.Description == entry.Description);
        expected[entry.Title] = match != null
          && Math.Abs(match.Threshold - computed) <= 0.1
            ? match.Threshold : computed;
        if (match != null && Math.Abs(match.Threshold - computed) > 0.1)
        {
          report.Differences.Add(Strings.Ckn() + entry.Title + Strings.CkO()
            + computed.ToString(Strings.Kq(), Invariant) + Strings.Cko()
            + match.Threshold.ToString(Strings.Kq(), Invariant));
        }
      }

      report.UnboundNames = baseline.Entries
        .Where(e => e.Unit == null && e.Footer == Strings.asr())
        .Select(e => e.Title).ToList();

      // Only the scenario path runs Compare in strict mode, which turns on the Heading-based
      // relaxations.
      Compare(baseline, scaled, expected, report,
        Strings.CkN() + factor.ToString(Strings.Kq(), Invariant)
        + (weightFactor != factor
          ? Strings.Ckm() + weightFactor.ToString(Strings.Kq(), Invariant)
          : Strings.q()),
        true);
      return report;
    }

    public static ComparisonReport BuildSensitivitySweep(
      ComponentType type, EvaluationContext context, double factor = 1.15)
    {
      ComparisonReport report = new ComparisonReport();
      report.Title = type.Identifier;
      report.Description = Strings.aZi()
        + context.Value.ToString(Strings.KP(), Invariant)
        + (context.Code.Length > 0 ? Strings.es() + context.Code : Strings.q())
        + (context.Type.Length > 0 ? Strings.es() + context.Type : Strings.q())
        + (!string.IsNullOrEmpty(context.Source) ? Strings.es() + context.Source : Strings.q())
        + (context.Weight > 0d
          ? Strings.CkP() + context.Weight.ToString(Strings.KP(), Invariant)
          : Strings.q());

      ChartSettings model = ShapeBuilder2.Evaluate(context.Clone());
      report.FormulaCount = model.Sectors.Sum(s => s.Extras.Count)
        + model.Series.Count(s => s.Name != null);
      report.EntryNames = model.Entries.Select(e => e.Title).ToList();
      // UnboundNames lists the RenderTemplate of each applicable column whose Id matches no model
      // entry's Description.
      report.UnboundNames = type.GetApplicable(context)
        .Where(column => !model.Entries.Any(e => e.Description == column.Id))
        .Select(column => column.RenderTemplate).ToList();

      // Comparing the model with itself can only differ where extra formulas or series-name
      // formulas, evaluated from the baseline, fail to reproduce the stored values.
      Compare(model, model, BuildBaseline(model), report, Strings.Bnh(), false);

      foreach (DisplayOptions entry in model.Entries.Where(e => e.Footer != Strings.BpN()))
      {
        // The two steps sit symmetrically around 1. For example, 1.15 gives 1.15 and 0.85.
        foreach (double step in new double[] { factor, 2d - factor })
        {
          EvaluationContext varied = context.Clone();
          // Variables are keyed by the entry's Description. The varied value is rounded to three
          // decimals.
          varied.Variables[entry.Description] =
            Math.Round(context.GetVariable(entry.Description) * step, 3);
          ChartSettings result;
          try
          {
            result = ShapeBuilder2.Evaluate(varied);
          }
          catch (Exception ex)
          {
            report.Differences.Add(entry.Title + Strings.Ckp()
              + step.ToString(Strings.Kq(), Invariant) + Strings.eg() + ex.Message);
            // A failed evaluation is recorded and the loop moves on to the next step.
            continue;
          }
          // The baseline is rebuilt for each step, so only this entry's title carries the varied
          // value, read back through GetVariable.
          Dictionary<string, double> expected = BuildBaseline(model);
          expected[entry.Title] = varied.GetVariable(entry.Description);
          Compare(model, result, expected, report,
            entry.Title + Strings.Ckp() + step.ToString(Strings.Kq(), Invariant), false);
        }
      }
      return report;
    }

    public static ComparisonReport BuildDefaultReport(double factor = 1.15)
    {
      ComparisonReport report = new ComparisonReport
      {
        Title = Strings.CkQ(),
        Description = Strings.Ckf(),
      };
      // The unvaried default model is the reference for every step.
      ChartSettings model = ShapeBuilder2.BuildDefaultModel(null, 100d);
      report.FormulaCount = model.Sectors.Sum(s => s.Extras.Count)
        + model.Series.Count(s => s.Name != null);
      report.EntryNames = model.Entries.Select(e => e.Title).ToList();

      Compare(model, model, BuildBaseline(model), report, Strings.Bnh(), false);

      foreach (DisplayOptions entry in model.Entries.Where(e => e.Footer == Strings.asr()))
      {
        foreach (double step in new double[] { factor, 2d - factor })
        {
          Dictionary<string, double> expected = BuildBaseline(model);
          // For example, threshold 20 with factor 1.15 expects 23 and then 17. The same dictionary
          // is used to rebuild the actual model.
          expected[entry.Title] = Math.Round(entry.Threshold * step, 3);
          Compare(model, ShapeBuilder2.BuildDefaultModel(expected, 100d), expected, report,
            entry.Title + Strings.Ckp() + step.ToString(Strings.Kq(), Invariant), false);
        }
      }
      return report;
    }

    public static ComparisonReport BuildReport(
      ChartSettings expectedModel, ChartSettings actual,
      Dictionary<string, double> expected, string title)
    {
      // Runs a single non-strict comparison.
      ComparisonReport report = new ComparisonReport { Title = title };
      Compare(expectedModel, actual, expected, report, title, false);
      return report;
    }

    private static bool IsVerticalOrientation(double[] values)
    {
      Vector3 first, second, normal;
      ShapeBuilder.BuildOrientation(values, out first, out second, out normal);
      // True when the orientation normal lies within about 0.999 of the Z axis in either
      // direction.
      return Math.Abs(normal.Z) > 0.999;
    }

    private static void Compare(
      ChartSettings expectedModel, ChartSettings actual,
      Dictionary<string, double> expected, ComparisonReport report,
      string prefix, bool strict = false)
    {
      // Sectors and series are paired by index. A count mismatch therefore adds one difference and
      // skips every other check.
      if (expectedModel.Sectors.Count != actual.Sectors.Count
        || expectedModel.Series.Count != actual.Series.Count)
      {
        report.Differences.Add(prefix + Strings.Ckq());
        return;
      }

      for (int i = 0; i < expectedModel.Sectors.Count; i++)
      {
        SectorConfig reference = expectedModel.Sectors[i];
        SectorConfig candidate = actual.Sectors[i];
        // A key or theme mismatch adds one difference and skips the rest of this sector's checks.
        if (reference.Key != candidate.Key || reference.Theme != candidate.Theme)
        {
          report.Differences.Add(prefix + Strings.CkR() + i.ToString() + Strings.Ckr()
            + reference.Key + Strings.hM() + candidate.Key + Strings.dt());
          continue;
        }

        // Every Heading-based flag needs strict. In non-strict mode they are all false, and
        // enabling depends only on hasRange.
        bool skipValue = strict && reference.Heading != null
          && reference.Heading.Contains(Strings.CkS());
        double candidateLow, candidateHigh;
        // hasRange comes from the candidate. The reference's TryGetRange result is ignored,
        // although its out values are still used.
        bool hasRange = ResultWriter.TryGetRange(candidate, out candidateLow, out candidateHigh);
        double referenceLow, referenceHigh;
        ResultWriter.TryGetRange(reference, out referenceLow, out referenceHigh);
        bool vertical = strict && reference.Heading != null
          && reference.Heading.Contains(Strings.Cks())
          && IsVerticalOrientation(reference.Maximums);
        bool approximate = strict && reference.Heading != null
          && reference.Heading.Contains(Strings.CkT());
        // loose is also true whenever approximate is true.
        bool loose = (strict && reference.Heading != null
          && reference.Heading.Contains(Strings.Ckt())) | approximate;
        string suffix = approximate ? Strings.Cku() : Strings.CkU();
        // Warnings are deduplicated by exact string match.
        if (loose && !report.Warnings.Contains(reference.Key + suffix))
        {
          report.Warnings.Add(reference.Key + suffix);
        }

        // The low bound is skipped for vertical or loose sectors. The high bound below stays on
        // for loose ones. Each bound's expected value comes from an extra formula when the sector
        // has one, otherwise from the reference range.
        Check(report, prefix, reference.Key + Strings.CkV(),
          ResolveExpected(reference, Strings.BVG(), referenceLow, expected),
          candidateLow, hasRange && !vertical && !loose, DefaultTolerance);
        Check(report, prefix, reference.Key + Strings.Ckv(),
          ResolveExpected(reference, Strings.BpH(), referenceHigh, expected),
          candidateHigh, hasRange && !vertical, DefaultTolerance);

        Vector3 referenceU, referenceV, referenceNormal;
        ShapeBuilder.BuildOrientation(reference.Maximums,
          out referenceU, out referenceV, out referenceNormal);
        Vector3 candidateU, candidateV, candidateNormal;
        ShapeBuilder.BuildOrientation(candidate.Maximums,
          out candidateU, out candidateV, out candidateNormal);
        // A dot product of 1 means the normals are parallel. Opposite normals give -1 and are
        // reported.
        Check(report, prefix, reference.Key + Strings.CkW(),
          1d, referenceNormal.Dot(candidateNormal), true, 1e-09);

        Vector3 referenceOrigin = Vector3.FromArray(reference.Minimums);
        Vector3 candidateOrigin = Vector3.FromArray(candidate.Minimums);
        bool planar = strict && reference.Heading != null
          && reference.Heading.Contains(Strings.Cks());
        // With a range, the origins are compared along the reference's U and V axes, so any offset
        // along the normal is not checked. Without a range, the full 3D distance is compared.
        // Planar sectors get a warning instead.
        if (!loose || hasRange)
        {
          if (planar)
          {
            if (!report.Warnings.Contains(reference.Key + Strings.Ckw()))
            {
              report.Warnings.Add(reference.Key + Strings.Ckw());
            }
          }
          else if (hasRange)
          {
            Check(report, prefix, reference.Key + Strings.CkX(),
              referenceOrigin.Dot(referenceU), candidateOrigin.Dot(referenceU), true, DefaultTolerance);
            Check(report, prefix, reference.Key + Strings.Ckx(),
              referenceOrigin.Dot(referenceV), candidateOrigin.Dot(referenceV), true, DefaultTolerance);
          }
          else
          {
            Check(report, prefix, reference.Key + Strings.CkY(),
              0d, (referenceOrigin - candidateOrigin).Magnitude, true, DefaultTolerance);
          }
        }

        // Keys are merged case-insensitively. A key missing from one side reads as 0 through
        // TryGetValue.
        foreach (string key in reference.Values.Keys.Union(candidate.Values.Keys)
          .Distinct(StringComparer.OrdinalIgnoreCase))
        {
          // One value key is skipped for three themes when a range exists.
          if (hasRange && key == Strings.BNP()
            && (reference.Theme == Strings.BnL()
              || reference.Theme == Strings.aTH()
              || reference.Theme == Strings.zZ()))
          {
            continue;
          }
          if (loose && !hasRange)
          {
            continue;
          }
          if (skipValue && key == Strings.BNo())
          {
            if (!report.Warnings.Contains(reference.Key + Strings.Cky()))
            {
              report.Warnings.Add(reference.Key + Strings.Cky());
            }
            continue;
          }

          double referenceValue;
          reference.Values.TryGetValue(key, out referenceValue);
          double candidateValue;
          candidate.Values.TryGetValue(key, out candidateValue);
          // Only these three keys can take their expected value from an extra formula. Other keys
          // are compared directly.
          string extraKey = key == Strings.BNo() ? Strings.BNo()
            : key == Strings.BNQ() ? Strings.BNQ()
            : key == Strings.BOk() ? Strings.BOk()
            : null;
          Check(report, prefix, reference.Key + Strings.F() + key,
            extraKey != null
              ? ResolveExpected(reference, extraKey, referenceValue, expected)
              : referenceValue,
            candidateValue, true, DefaultTolerance);
        }

        List<double[]> referencePoints = reference.Outer?.Samples;
        List<double[]> candidatePoints = candidate.Outer?.Samples;
        // && binds tighter than ||, so this reads as skipValue || (loose && !hasRange).
        if ((skipValue || loose && !hasRange)
          && (referencePoints != null || candidatePoints != null))
        {
          if (!report.Warnings.Contains(reference.Key + Strings.CkZ()))
          {
            report.Warnings.Add(reference.Key + Strings.CkZ());
          }
          continue;
        }
        if (referencePoints != null || candidatePoints != null)
        {
          // A missing sample list or a count mismatch yields 999, which always fails. Otherwise
          // the largest per-point |dx| + |dy| over the first two coordinates is used. For example,
          // (0,0) against (0.01,0.015) gives 0.025, which fails at 0.02.
          double deviation = referencePoints == null || candidatePoints == null
            || referencePoints.Count != candidatePoints.Count
              ? 999d
              : referencePoints.Zip(candidatePoints,
                  (p, q) => Math.Abs(p[0] - q[0]) + Math.Abs(p[1] - q[1]))
                .DefaultIfEmpty(0d).Max();
          Check(report, prefix, reference.Key + Strings.CkZ(),
            0d, deviation, true, DefaultTolerance);
        }
      }

      for (int i = 0; i < expectedModel.Series.Count; i++)
      {
        SeriesConfig reference = expectedModel.Series[i];
        SeriesConfig candidate = actual.Series[i];
        // A named series takes its expected span from its formula, evaluated against the expected
        // values. Otherwise the reference span is used.
        double span = reference.Name != null
          ? Formula.Evaluate(reference.Name, expected)
          : ResultWriter.ComputeSpan(reference);
        bool planar = strict && (reference.Caption ?? Strings.q()).Contains(Strings.Cks());
        // The span check is off only for planar series whose third default component exceeds 0.999
        // in magnitude.
        Check(report, prefix, Strings.aoh() + reference.Title + Strings.CkY(),
          span, ResultWriter.ComputeSpan(candidate),
          !planar || !(Math.Abs(reference.DefaultValues[2]) > 0.999), DefaultTolerance);

        Vector3 referenceDirection = Vector3.FromArray(reference.DefaultValues).Normalized;
        Vector3 candidateDirection = Vector3.FromArray(candidate.DefaultValues).Normalized;
        Check(report, prefix, Strings.aoh() + reference.Title + Strings.Ckz(),
          1d, referenceDirection.Dot(candidateDirection), true, 1e-09);

        // The start point is Bounds stepped back along the unit direction by the span.
        Vector3 referenceStart = Vector3.FromArray(reference.Bounds)
          - referenceDirection * ResultWriter.ComputeSpan(reference);
        Vector3 candidateStart = Vector3.FromArray(candidate.Bounds)
          - candidateDirection * ResultWriter.ComputeSpan(candidate);
        if (planar)
        {
          if (!report.Warnings.Contains(Strings.aoh() + reference.Title + Strings.Ckw()))
          {
            report.Warnings.Add(Strings.aoh() + reference.Title + Strings.Ckw());
          }
        }
        else
        {
          Check(report, prefix, Strings.aoh() + reference.Title + Strings.CLA(),
            0d, (referenceStart - candidateStart).Magnitude, true, DefaultTolerance);
        }
      }
    }

    /// <summary>
    /// Evaluates the sector's extra formula for key against the expected values, or returns
    /// fallback when the sector has no such extra.
    /// </summary>
    private static double ResolveExpected(
      SectorConfig sector, string key, double fallback,
      Dictionary<string, double> expected)
    {
      string formula;
      if (!sector.Extras.TryGetValue(key, out formula))
      {
        return fallback;
      }
      return Formula.Evaluate(formula, expected);
    }

    /// <summary>
    /// A disabled check returns early and does not count toward CheckCount. The comparison is
    /// strict, so a difference exactly equal to the tolerance passes. A NaN difference compares
    /// false and is not recorded.
    /// </summary>
    private static void Check(
      ComparisonReport report, string prefix, string label,
      double expectedValue, double actualValue, bool enabled,
      double tolerance = DefaultTolerance)
    {
      if (!enabled)
      {
        return;
      }
      report.CheckCount++;
      if (Math.Abs(expectedValue - actualValue) > tolerance)
      {
        report.Differences.Add(prefix + Strings.eg() + label + Strings.CLa()
          + expectedValue.ToString(Strings.Ly(), Invariant) + Strings.CLB()
          + actualValue.ToString(Strings.Ly(), Invariant));
      }
    }

    /// <summary>
    /// Builders fill these mutable fields as they go. Warnings never affect IsValid.
    /// </summary>
    internal sealed class ComparisonReport
    {
      public int FormulaCount;
      public int CheckCount;
      public string Title = Strings.q();
      public string Description = Strings.q();
      public List<string> EntryNames = new List<string>();
      public List<string> UnboundNames = new List<string>();
      public List<string> Differences = new List<string>();
      public List<string> Warnings = new List<string>();

      public bool IsValid => this.Differences.Count == 0;

      public override string ToString()
      {
        // At most the first six differences are included in the text.
        return this.Title + Strings.es() + this.Description + Strings.eg()
          + (this.IsValid ? Strings.FN() : Strings.Sz())
          + Strings.eF() + this.FormulaCount.ToString()
          + Strings.cOL() + this.CheckCount.ToString()
          + Strings.cOl() + string.Join(Strings.dr(), this.EntryNames) + Strings.dt()
          + (this.IsValid
            ? Strings.q()
            : Strings.QP() + string.Join(Strings.Jy(), this.Differences.Take(6)));
      }
    }
  }
}
