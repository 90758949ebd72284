/*
 * Finds where a set of fitted pump curves meets a system curve and builds a ReportData holding
 * operating points, chart series, coded messages and a power-law fit of the system curve.
 * Calculate fits the models first and returns early with a severity-2 code on any fit failure or a
 * missing system function. It then solves the combined operating point, solves each single curve
 * alone, compares the two and appends warnings. Every root search goes through FindRoot, which
 * scans for a sign change and hands the bracket to QuadraticModel.Bisect. Codes are (severity,
 * text) pairs; severity 2 marks errors, 1 warnings and 0 notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Hydraulics
{
    public static class CurveCalculator
    {
        /// <summary>
        /// Builds the format string from a resource prefix followed by the decimal count, and
        /// formats with a culture named by another resource, so output does not vary with the
        /// machine's culture.
        /// </summary>
        private static string FormatNumber(double value, int decimals)
        {
            return value.ToString(string.Concat(Resources.Strings.Cp(), decimals), new CultureInfo(Resources.Strings.CQ()));
        }
        /// <summary>
        /// The order matters: models must be fitted before any Evaluate, FindCrossing or
        /// SearchLimit use, and report.Baseline must be set before FitSystemCurve reads it.
        /// </summary>
        public static ReportData Calculate(ModelBatch batch)
        {
            var report = new ReportData();
            var pumps = batch.BuildModels();
            // With GenerateNew only the first base model is fitted and checked, and the first
            // failure ends the calculation with its message as an error.
            foreach (var model in batch.GenerateNew ? new List<QuadraticModel> { batch.BaseModels[0] } : pumps)
            {
                if (model.TryFit())
                {
                    continue;
                }
                report.Codes.Add((2, model.ErrorMessage));
                return report;
            }
            if (batch.GenerateNew)
            {
                // The generated pumps are fitted here without checking the result; only the base
                // model's fit was validated above.
                foreach (var pump in pumps)
                {
                    pump.TryFit();
                }
            }
            if (batch.PrimaryFunction == null)
            {
                report.Codes.Add((2, Resources.Strings.Cq()));
                return report;
            }
            // With GenerateNew every pump is built from one base model, so only the first pump is
            // used for the single-curve checks, candidates and chart series.
            var curves = batch.GenerateNew ? new List<QuadraticModel> { pumps[0] } : pumps;
            foreach (var curve in curves)
            {
                // RelativeError is a fraction, so 0.045 is shown as 4.5 with one decimal.
                if (curve.RelativeError > 0.03)
                {
                    report.Codes.Add((1, curve.ModelName + Resources.Strings.CR() + FormatNumber(100 * curve.RelativeError, 1) + Resources.Strings.Cr()));
                }
                // Notes a curve with no data point at zero flow, so its head at zero flow comes
                // from the fit alone.
                if (!curve.Points.Any(p => Math.Abs(p[0]) < 1e-09))
                {
                    report.Codes.Add((0, (batch.GenerateNew ? batch.BaseModels[0].ModelName : curve.ModelName) + Resources.Strings.CS()));
                }
            }
            Func<double, double> systemCurve = batch.PrimaryFunction;
            // Head of the system curve at zero flow; FitSystemCurve subtracts it before taking
            // logarithms.
            report.Baseline = systemCurve(0);
            // When IsSorted, pump heads add at a shared flow; otherwise pump flows add at a shared
            // head, handled in the else branch.
            if (batch.IsSorted)
            {
                // The smallest search limit bounds the search, because the summed head needs every
                // pump evaluated at the same flow.
                var maxFlow = pumps.Min(p => p.SearchLimit);
                Func<double, double> totalHead = q => pumps.Sum(p => p.Evaluate(q));
                Func<double, double> residual = q => totalHead(q) - systemCurve(q);
                var root = FindRoot(residual, 0, maxFlow);
                if (!root.HasValue)
                {
                    // No crossing means either the combined shutoff head is below the static head,
                    // or the curves never meet within maxFlow.
                    AddError(report, totalHead(0) < systemCurve(0) ? Resources.Strings.CU() + FormatNumber(totalHead(0), 2) + Resources.Strings.Cu() + FormatNumber(systemCurve(0), 2) + Resources.Strings.CV() : Resources.Strings.Cs() + FormatNumber(maxFlow, 2) + Resources.Strings.CT() + FormatNumber(25, 0) + Resources.Strings.Ct());
                }
                else
                {
                    // In this branch every pump runs at the root flow, so each operating point
                    // gets that flow and the pump's own head; only the first point gets batch and
                    // so a Threshold.
                    report.PrimaryOptions.IsEnabled = true;
                    report.PrimaryOptions.Tolerance = root.Value;
                    report.PrimaryOptions.Scale = totalHead(root.Value);
                    for (var i = 0; i < pumps.Count; i++)
                    {
                        report.OptionsList.Add(CreateOperatingPoint(pumps[i], root.Value, pumps[i].Evaluate(root.Value), i == 0 ? batch : null, root.Value));
                    }
                }
                // Samples the combined curve at 61 evenly spaced flows from 0 to maxFlow for
                // charting.
                for (var i = 0; i <= 60; i++)
                {
                    var flow = maxFlow * i / 60;
                    report.ExtraRows.Add(new double[] { flow, totalHead(flow) });
                }
            }
            else
            {
                var maxHead = pumps.Max(p => p.PeakValue);
                // The lower bound is the highest head any pump has at its search limit, clamped to
                // zero, so each pump's FindCrossing has a chance to succeed within the range.
                var minHead = Math.Max(0, pumps.Max(p => p.Evaluate(p.SearchLimit)));
                Func<double, double> totalFlow = h => pumps.Sum(p =>
                {
                    var pumpFlow = p.FindCrossing(h);
                    // A pump whose curve does not cross head h is counted at its search limit.
                    return double.IsNaN(pumpFlow) ? p.SearchLimit : pumpFlow;
                });
                // The residual is zero where the system curve, read at the combined flow, equals
                // the shared head.
                Func<double, double> residual = h => systemCurve(totalFlow(h)) - h;
                var root = FindRoot(residual, minHead, maxHead);
                if (!root.HasValue)
                {
                    // Failure is reported either as the highest shutoff head not exceeding the
                    // static head, or as no crossing found.
                    AddError(report, maxHead <= systemCurve(0) ? Resources.Strings.CW() + FormatNumber(maxHead, 2) + Resources.Strings.Cw() + FormatNumber(systemCurve(0), 2) + Resources.Strings.CV() : Resources.Strings.Cv() + FormatNumber(25, 0) + Resources.Strings.Ct());
                }
                else
                {
                    var head = root.Value;
                    var flow = totalFlow(head);
                    report.PrimaryOptions.IsEnabled = true;
                    report.PrimaryOptions.Tolerance = flow;
                    report.PrimaryOptions.Scale = head;
                    for (var i = 0; i < pumps.Count; i++)
                    {
                        var pumpFlow = pumps[i].FindCrossing(head);
                        if (double.IsNaN(pumpFlow))
                        {
                            pumpFlow = pumps[i].SearchLimit;
                        }
                        var point = CreateOperatingPoint(pumps[i], pumpFlow, head, batch, flow);
                        // ShowFit marks a pump that delivers essentially no flow at the shared
                        // head; such a point is reported as an error below.
                        point.ShowFit = pumpFlow <= 1e-09;
                        report.OptionsList.Add(point);
                    }
                }
                // Samples the combined curve from maxHead down to minHead in 60 equal steps,
                // storing (flow, head) pairs.
                for (var i = 0; i <= 60; i++)
                {
                    var head = maxHead - (maxHead - minHead) * i / 60;
                    report.ExtraRows.Add(new double[] { totalFlow(head), head });
                }
            }
            // Each curve is solved against the system curve on its own; a curve with no crossing
            // still gets a disabled candidate carrying only its title.
            foreach (var curve in curves)
            {
                Func<double, double> residual = q => curve.Evaluate(q) - systemCurve(q);
                var root = FindRoot(residual, 0, curve.SearchLimit);
                var point = root.HasValue
                    ? CreateOperatingPoint(curve, root.Value, curve.Evaluate(root.Value), batch, root.Value)
                    : new FitOptions { Title = curve.ModelName };
                point.Title = batch.GenerateNew ? curve.ModelName + Resources.Strings.Cx() : curve.ModelName + Resources.Strings.CX();
                report.Candidates.Add(point);
            }
            // The best single curve is the enabled candidate with the largest flow.
            var best = report.Candidates.Where(p => p.IsEnabled).OrderByDescending(p => p.Tolerance)
                .FirstOrDefault();
            if (report.PrimaryOptions.IsEnabled && best != null && best.Tolerance > 0)
            {
                // Relative gain of the combined flow over the best single curve; for example 120
                // against 100 gives 0.2.
                report.MissingValue = report.PrimaryOptions.Tolerance / best.Tolerance - 1;
            }
            if (report.PrimaryOptions.IsEnabled)
            {
                foreach (var point in report.OptionsList)
                {
                    if (point.ShowFit)
                    {
                        // Pumps are matched to points by list position, since OptionsList was
                        // filled in the same order as pumps.
                        report.Codes.Add((2, point.Title + Resources.Strings.CY() + FormatNumber(pumps[report.OptionsList.IndexOf(point)].PeakValue, 2) + Resources.Strings.Cy() + FormatNumber(report.PrimaryOptions.Scale, 2) + Resources.Strings.CZ()));
                    }
                    else if (point.ShowLabels)
                    {
                        // ShowLabels means the operating flow lies outside the pump's data range
                        // from FirstX to LastX.
                        report.Codes.Add((1, point.Title + Resources.Strings.Cz() + FormatNumber(point.Tolerance, 2) + Resources.Strings.cA() + FormatNumber(pumps[report.OptionsList.IndexOf(point)].FirstX, 2) + Resources.Strings.ca() + FormatNumber(pumps[report.OptionsList.IndexOf(point)].LastX, 2) + Resources.Strings.cB()));
                    }
                    if (batch.IsSorted && point.Tolerance > pumps[report.OptionsList.IndexOf(point)].LastX + 1e-09)
                    {
                        report.Codes.Add((2, point.Title + Resources.Strings.cb() + FormatNumber(point.Tolerance, 2) + Resources.Strings.cC() + FormatNumber(pumps[report.OptionsList.IndexOf(point)].LastX, 2) + Resources.Strings.cc()));
                    }
                    // Raises an error when the secondary function's value falls below the point's
                    // fourth interpolated value plus batch.Fraction.
                    if (point.YMax.HasValue && point.Threshold.HasValue && point.Threshold.Value < point.YMax.Value + batch.Fraction)
                    {
                        report.Codes.Add((2, point.Title + Resources.Strings.cD() + FormatNumber(point.Threshold.Value, 2) + Resources.Strings.cd() + FormatNumber(point.YMax.Value, 2) + Resources.Strings.cE() + FormatNumber(batch.Fraction, 2) + Resources.Strings.ce()));
                    }
                }
                // Names already checked are skipped, so with GenerateNew, where all pumps share
                // the base model's name, only the first pump gets the peak checks.
                var checkedNames = new HashSet<string>();
                for (var i = 0; i < report.OptionsList.Count; i++)
                {
                    var point = report.OptionsList[i];
                    var pump = pumps[i];
                    if (!pump.HasInteriorPeak || point.ShowFit)
                    {
                        continue;
                    }
                    var name = batch.GenerateNew ? batch.BaseModels[0].ModelName : pump.ModelName;
                    if (!checkedNames.Add(name))
                    {
                        continue;
                    }
                    var peak = pump.PeakPosition;
                    // Example: a peak at flow 40 gives a limit of 60; flow 30 is an error, 50 a
                    // warning and 70 only a label.
                    var limit = 1.5 * peak;
                    var rangeText = Resources.Strings.cF() + FormatNumber(peak, 2) + Resources.Strings.cf() + FormatNumber(pump.Intercept, 2) + Resources.Strings.cG() + FormatNumber(pump.PeakValue, 2) + Resources.Strings.cg();
                    if (point.Tolerance < peak - 1e-09)
                    {
                        report.Codes.Add((2, name + Resources.Strings.cH() + FormatNumber(point.Tolerance, 2) + Resources.Strings.ch() + rangeText + Resources.Strings.cI()));
                    }
                    else if (!batch.IsSorted && report.PrimaryOptions.Scale > pump.Intercept + 1e-09)
                    {
                        report.Codes.Add((2, name + Resources.Strings.ci() + FormatNumber(report.PrimaryOptions.Scale, 2) + Resources.Strings.cJ() + FormatNumber(pump.Intercept, 2) + Resources.Strings.cj() + rangeText + Resources.Strings.cK()));
                    }
                    else if (point.Tolerance <= limit + 1e-09)
                    {
                        report.Codes.Add((1, name + Resources.Strings.ck() + FormatNumber(point.Tolerance, 2) + Resources.Strings.cL() + rangeText + Resources.Strings.cl() + FormatNumber(1.5, 1) + Resources.Strings.cM() + FormatNumber(limit, 2) + Resources.Strings.cm()));
                    }
                    else
                    {
                        report.Labels.Add(name + Resources.Strings.cN() + FormatNumber(peak, 2) + Resources.Strings.cn() + FormatNumber(point.Tolerance, 2) + Resources.Strings.cO() + FormatNumber(1.5, 1) + Resources.Strings.co());
                    }
                }
                // A gain under 10% with more than one pump, and no pump running at zero flow, is
                // reported as a warning.
                if (!double.IsNaN(report.MissingValue) && report.OptionsList.Count > 1 && report.MissingValue < .1 && !report.OptionsList.Any(p => p.ShowFit))
                {
                    report.Codes.Add((1, Resources.Strings.cP() + FormatNumber(100 * report.MissingValue, 1) + Resources.Strings.cp() + (batch.IsSorted ? Resources.Strings.cq() : Resources.Strings.cQ()) + Resources.Strings.F()));
                }
                // Margin of zero or less turns this check off.
                if (batch.Margin > 0 && report.PrimaryOptions.Tolerance < batch.Margin - 1e-09)
                {
                    report.Codes.Add((1, Resources.Strings.cR() + FormatNumber(report.PrimaryOptions.Tolerance, 2) + Resources.Strings.cr() + FormatNumber(batch.Margin, 2) + Resources.Strings.cS()));
                }
            }
            // The chart's flow axis covers the combined curve samples, every curve's search limit
            // and 15% beyond the operating flow.
            var chartMax = Math.Max(report.ExtraRows.Count > 0 ? report.ExtraRows.Max(p => p[0]) : 0, curves.Max(p => p.SearchLimit));
            if (report.PrimaryOptions.IsEnabled)
            {
                chartMax = Math.Max(chartMax, report.PrimaryOptions.Tolerance * 1.15);
            }
            report.Precision = chartMax;
            // Samples the system curve at 81 evenly spaced flows from 0 to chartMax.
            for (var i = 0; i <= 80; i++)
            {
                var flow = chartMax * i / 80;
                report.Rows.Add(new double[] { flow, systemCurve(flow) });
            }
            foreach (var curve in curves)
            {
                var series = new List<double[]>();
                for (var i = 0; i <= 50; i++)
                {
                    var flow = curve.SearchLimit * i / 50;
                    var head = curve.Evaluate(flow);
                    // Points with negative head are left out of the series, so a series can hold
                    // fewer than 51 points.
                    if (head >= 0)
                    {
                        series.Add(new double[] { flow, head });
                    }
                }
                report.NamedSeries.Add((curve.ModelName, series));
            }
            // The head axis maximum covers the combined samples, every curve's peak and 10% above
            // the operating head.
            report.Offset = Math.Max(Math.Max(report.ExtraRows.Count > 0 ? report.ExtraRows.Max(p => p[1]) : 0, curves.Max(p => p.PeakValue)), report.PrimaryOptions.IsEnabled ? report.PrimaryOptions.Scale * 1.1 : 0);
            // Without an operating point, half the chart width serves as the reference flow for
            // the system-curve fit.
            FitSystemCurve(report, systemCurve, report.PrimaryOptions.IsEnabled ? report.PrimaryOptions.Tolerance : chartMax / 2);
            return report;
        }
        private static void AddError(ReportData report, string message)
        {
            report.Codes.Add((2, message));
        }
        /// <summary>
        /// totalFlow feeds only the secondary function; flow and head are the point's own values.
        /// </summary>
        private static FitOptions CreateOperatingPoint(QuadraticModel pump, double flow, double head, ModelBatch batch, double totalFlow)
        {
            var point = new FitOptions { Title = pump.ModelName, IsEnabled = true, Tolerance = flow, Scale = head };
            // A 1e-09 tolerance keeps flows at the exact ends of the data range from being
            // flagged.
            point.ShowLabels = flow < pump.FirstX - 1e-09 || flow > pump.LastX + 1e-09;
            point.XMin = pump.InterpolateThirdValue(flow);
            // XMin is treated as a percentage and only a positive value is used, which keeps the
            // division below off zero.
            if (point.XMin.HasValue && point.XMin.Value > 0)
            {
                var flowPerSecond = flow / 3600;
                var efficiency = point.XMin.Value / 100;
                // Example: flow 36, head 20 and XMin 50 give 36 / 3600 = 0.01 and 0.5, so XMax is
                // 0.4 times Gravity and YMin is 1000·0.01·20 / 37.5 ≈ 5.33.
                point.XMax = HydraulicCalculator.Gravity * flowPerSecond * head / efficiency;
                point.YMin = 1000 * flowPerSecond * head / (75 * efficiency);
            }
            point.YMax = pump.InterpolateFourthValue(flow);
            if (batch != null && batch.SecondaryFunction != null)
            {
                point.Threshold = batch.SecondaryFunction(totalFlow);
            }
            return point;
        }
        /// <summary>
        /// Returns null for an empty or reversed range, including when either bound is NaN, since
        /// the comparison then fails.
        /// </summary>
        public static double? FindRoot(Func<double, double> function, double start, double end)
        {
            if (!(end > start))
            {
                return null;
            }
            var previousX = start;
            var previousY = function(start);
            // An exact zero at the start is returned without scanning.
            if (Math.Abs(previousY) < 1e-12)
            {
                return start;
            }
            // Scans 400 equal steps and returns the first bracket found, so only the lowest sign
            // change is bisected; a root that touches zero without changing sign between samples
            // is missed.
            for (var i = 1; i <= 400; i++)
            {
                var x = start + (end - start) * i / 400;
                var y = function(x);
                // A NaN sample is stored as the previous value, so no bracket can span it; the
                // scan resumes at the next finite pair.
                if (double.IsNaN(y))
                {
                    previousX = x;
                    previousY = y;
                    continue;
                }
                // The product is zero or negative when the sign changes or a sample hits zero
                // exactly.
                if (!double.IsNaN(previousY) && previousY * y <= 0)
                {
                    return QuadraticModel.Bisect(function, previousX, x);
                }
                previousX = x;
                previousY = y;
            }
            return null;
        }
        /// <summary>
        /// Fits Step·flow^Spacing to the system head above Baseline by least squares on logarithms;
        /// Spacing and Step are left unchanged when no fit is made.
        /// </summary>
        private static void FitSystemCurve(ReportData report, Func<double, double> systemCurve, double referenceFlow)
        {
            if (referenceFlow <= 0)
            {
                return;
            }
            double sumX = 0;
            double sumY = 0;
            double sumXX = 0;
            double sumXY = 0;
            var count = 0;
            for (var i = 0; i <= 20; i++)
            {
                // Samples 21 flows from 0.25 to 1.5 times the reference flow; with reference 100
                // these run 25, 31.25, … 150.
                var flow = referenceFlow * (.25d + 1.25d * i / 20);
                var dynamicHead = systemCurve(flow) - report.Baseline;
                // Points at or below the baseline are skipped because their logarithm is
                // undefined.
                if (dynamicHead <= 0)
                {
                    continue;
                }
                var logX = Math.Log(flow);
                var logY = Math.Log(dynamicHead);
                sumX += logX;
                sumY += logY;
                sumXX += logX * logX;
                sumXY += logX * logY;
                count++;
            }
            // At least two points are needed for a slope; the sampled flows are distinct, so the
            // denominator below is nonzero.
            if (count < 2)
            {
                return;
            }
            // Spacing is the slope of log head against log flow, and Step is e raised to the
            // intercept.
            report.Spacing = (count * sumXY - sumX * sumY) / (count * sumXX - sumX * sumX);
            report.Step = Math.Exp((sumY - report.Spacing * sumX) / count);
        }
    }
}
