/*
 * Builds an irrigation design report from a project input: per-zone demand, outlet counts,
 * pressure checks and a conduit or channel size, then an optional twelve-month requirement and
 * storage balance. BuildDesignReport runs its license gate, copies project fields into a
 * DesignReport and calls CalculateZone for each zone in order, numbering from 1. It then sums
 * totals and copies the first zone's values into flat report fields. CalculateZone relies on small
 * formula helpers and three sizing searches that walk candidate lists from RainwaterTables,
 * falling back to closed-form formulas when a table has no entry. The Create* methods build sample
 * inputs, all derived from one sample project.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Hydraulics
{
    internal static class IrrigationDesigner
    {
        /// <summary>
        /// Shared by Format and by the spaced-outlet ToString in zone summaries, so numbers in
        /// formatted summaries and checks follow this one culture rather than the thread culture.
        /// </summary>
        private static readonly CultureInfo Culture = new CultureInfo(Resources.Strings.CQ());
        /// <summary>
        /// One named check outcome. CreateCheck fills Name, Passed, Status and Message; Hint is
        /// left at null.
        /// </summary>
        public sealed class CheckResult
        {
            public string Name;
            public string Status;
            public string Message;
            public string Hint;
            public bool Passed;
        }

        public sealed class SummaryItem
        {
            public string Label;
            public string Value;
        }
        /// <summary>
        /// Defaults matter to CalculateZone. Pressure 70 equals the minimum it enforces. Flow 0
        /// makes it add a failing flow check. Spacing 15 is also the value it substitutes for a
        /// non-positive spacing.
        /// </summary>
        public sealed class ZoneInput
        {
            public string Name = Resources.Strings.aBf();
            public double Flow = 0.0;
            public double Pressure = 70.0;
            public string CalcMethod = Resources.Strings.aBo();
            public bool DistributesFlow = true;
            public bool UsesEmitters = false;
            public double Spacing = 15.0;
            public string Material = Resources.Strings.clU();
            public double Length = 0.0;
            public double Age = 10.0;
        }

        /// <summary>
        /// Length, Velocity, Diameter, Coefficient, Pressure and Margin default to the same six
        /// numbers, in the same order, that CreateSampleProject passes to PowerLawRate.
        /// BuildDesignReport only copies them into the report; PumpFlow is the value actually used
        /// as the rate for every zone.
        /// </summary>
        public sealed class ProjectInput
        {
            public double PumpFlow = 0.0;
            public string ProjectName = Resources.Strings.q();
            public bool IsSequential = false;
            public double Length = 935.37;
            public double Velocity = 0.18;
            public double Diameter = 10.0;
            public double Coefficient = 0.7419;
            public double Pressure = 25.0;
            public double Margin = 5.0;
            public List<ZoneInput> Zones = new List<ZoneInput>();
            public bool IncludesWaterBalance = true;
            /// <summary>
            /// Expected to hold 12 monthly values. BuildDesignReport substitutes twelve zeros when
            /// this is null or has any other length; MonthlyRainfall is handled the same way.
            /// </summary>
            public double[] MonthlyEvapotranspiration = new double[12];
            public double Efficiency = 0.8;
            public double IrrigatedArea = 0.0;
            public double Threshold = 2.0;
            public double StorageCapacity = 0.0;
            public double MinimumBalance = 0.0;
            public double[] MonthlyRainfall = new double[12];
            public string IrrigationMode = Resources.Strings.aBJ();
            public string Notes = Resources.Strings.q();
            public List<double> PrimaryCurve;
            public List<double> SecondaryCurve;

            /// <summary>
            /// Guarantees a zone exists by mutating Zones. Calling this on an empty or null list
            /// adds a default ZoneInput to the project, so it is not a pure read.
            /// </summary>
            public ZoneInput GetFirstZone()
            {
                if (this.Zones == null) this.Zones = new List<ZoneInput>();
                if (this.Zones.Count == 0) this.Zones.Add(new ZoneInput());
                return this.Zones[0];
            }
        }

        /// <summary>
        /// One row per outlet of a zone. Rows of the same zone differ only in Label; Volume carries
        /// the zone's FlowOnSegment.
        /// </summary>
        public sealed class EmitterRow
        {
            public string Label;
            public string ZoneName;
            public int ZoneNumber = 0;
            public double ApplicationRate = 0.0;
            public double HeadLoss = 0.0;
            public double Pressure = 0.0;
            public double Volume = 0.0;
        }

        /// <summary>
        /// Filled by CalculateZone. Several fields hold quantities other than their names suggest,
        /// depending on the sizing branch. In the table branch Velocity and Radius both hold
        /// diameter/1000/2 and Speed holds capacity. In the channel branch Friction holds width,
        /// Velocity and Radius hold depth, and Speed holds channel capacity.
        /// </summary>
        public sealed class HydraulicResult
        {
            public string Title;
            public string Method;
            public string Result;
            public string Verdict;
            public string PressureStatus;
            public string FlowStatus;
            public double ReportedFlow = 0.0;
            public double ReportedRate = 0.0;
            public double MaxRate = 0.0;
            public double WarnRate = 0.0;
            public double Roughness = 0.0;
            public double FlowArea = 0.0;
            public double HydraulicRadius = 0.0;
            public double Tolerance = 0.0;
            public double Velocity = 0.0;
            public double Friction = 0.0;
            public double Diameter = 0.0;
            public double Speed = 0.0;
            public double Radius = 0.0;
            public double Step = 0.0;
            public double Coefficient = 0.0;
            public double Requirement = 0.0;
            public double Minimum = 0.0;
            public double Margin = 0.0;
            public string Summary;
            public bool DistributesFlow = false;
            public int OutletCount = 0;
            public string Unit;
            public string Formula;
            public double Rate = 0.0;
            public double Flow = 0.0;
        }

        /// <summary>
        /// Per-zone output of CalculateZone. Checks and Summaries are appended to the report's
        /// lists in zone order.
        /// </summary>
        public sealed class ZoneResult
        {
            public string Name;
            public int Number = 0;
            public double Flow = 0.0;
            public double Demand = 0.0;
            public double HourlyDemand = 0.0;
            public double HourlyVolume = 0.0;
            public double Pressure = 0.0;
            public double PressureFlow = 0.0;
            public int OutletCount = 0;
            public int MinOutlets = 0;
            public int SpacedOutlets = 0;
            public string Classification;
            public bool UsesEmitters = false;
            public double Length = 0.0;
            public double Spacing = 0.0;
            public double SegmentLength = 0.0;
            public double FlowPerOutlet = 0.0;
            public double FlowOnSegment = 0.0;
            public double HeadLoss = 0.0;
            public List<EmitterRow> Emitters = new List<EmitterRow>();
            public HydraulicResult Hydraulics = new HydraulicResult();
            public List<CheckResult> Checks = new List<CheckResult>();
            public List<SummaryItem> Summaries = new List<SummaryItem>();
        }
        /// <summary>
        /// The first loop in BuildDesignReport fills Month through Balance. The second loop fills
        /// PreviousStorage through Volume on the same row objects, so the rows must exist before
        /// that loop runs.
        /// </summary>
        public sealed class MonthlyRow
        {
            public string Month;
            public double Evapotranspiration = 0.0;
            public double Area = 0.0;
            public double Efficiency = 0.0;
            public double Threshold = 0.0;
            public double Requirement = 0.0;
            public double Rainfall = 0.0;
            public double Balance = 0.0;
            public double PreviousStorage = 0.0;
            public double Net = 0.0;
            public double Storage = 0.0;
            public double Overflow = 0.0;
            public double Deficit = 0.0;
            public double Capacity = 0.0;
            public bool HasShortfall = false;
            public double Allowance = 0.0;
            public double Supply = 0.0;
            public double Volume = 0.0;
        }

        /// <summary>
        /// StartStorage records the input storage capacity, while the monthly simulation in
        /// BuildDesignReport starts from zero stored volume.
        /// </summary>
        public sealed class WaterBalance
        {
            public bool Enabled = false;
            public double[] Requirements = new double[12];
            public double TotalRequirement = 0.0;
            public double StartStorage = 0.0;
            public double[] RainfallByMonth = new double[12];
            public double TotalEvapotranspiration = 0.0;
            public double MonthlyAverage = 0.0;
            public double TotalRainfall = 0.0;
            public double TotalOverflow = 0.0;
            public double TotalDeficit = 0.0;
            public int DeficitMonths = 0;
            public double Allowance = 0.0;
            public double TotalSupply = 0.0;
            public double TotalVolume = 0.0;
            public double Reserve = 0.0;
            public double Target = 0.0;
            public List<MonthlyRow> Months = new List<MonthlyRow>();
            public List<CheckResult> Warnings = new List<CheckResult>();
            public string Mode;
            public string Rule;
        }

        /// <summary>
        /// The FirstZone* fields, OutletsPerLine, SpacedOutlets, OutletClass and UsesEmitters
        /// repeat values of Zones[0]. Emitters, Checks and Summaries concatenate all zones' lists
        /// after the report-level entries added before them.
        /// </summary>
        public sealed class DesignReport
        {
            public string ReportTitle = Resources.Strings.clu();
            public string ProjectName;
            public bool IsSequential = false;
            public double Length = 0.0;
            public double Velocity = 0.0;
            public double Diameter = 0.0;
            public double Coefficient = 0.0;
            public double Pressure = 0.0;
            public double Margin = 0.0;
            public double PumpFlow = 0.0;
            public double TotalFlow = 0.0;
            public double TotalDemand = 0.0;
            public string Subtitle = Resources.Strings.clV();
            public double TotalVolume = 0.0;
            public double TotalVolumeCubic = 0.0;
            public int TotalOutlets = 0;
            public int ZoneCount = 0;
            public double FirstZonePressure = 0.0;
            public double FirstZonePressureFlow = 0.0;
            public int OutletsPerLine = 0;
            public int SpacedOutlets = 0;
            public string OutletClass;
            public bool UsesEmitters = false;
            public double FirstZoneLength = 0.0;
            public double FirstZoneSpacing = 0.0;
            public double FirstZoneSegment = 0.0;
            public double FirstZoneFlowPerOutlet = 0.0;
            public double FirstZoneFlowOnSegment = 0.0;
            public double FirstZoneHeadLoss = 0.0;
            public List<ZoneResult> Zones = new List<ZoneResult>();
            public List<EmitterRow> Emitters = new List<EmitterRow>();
            public HydraulicResult FirstZoneHydraulics = new HydraulicResult();
            public WaterBalance WaterBalance = new WaterBalance();
            public List<CheckResult> Checks = new List<CheckResult>();
            public List<SummaryItem> Summaries = new List<SummaryItem>();
            public string HeaderText = global::Calculator.RainwaterTables.ReportLabel04;
            public string FooterText = global::Calculator.RainwaterTables.ReportLabel02;
            public string FormulaNote = global::Calculator.RainwaterTables.ReportLabel03;
            public string AssumptionNote = global::Calculator.RainwaterTables.ReportLabel06;
            public string DisclaimerNote = global::Calculator.RainwaterTables.ReportLabel07;
            public string SourceNote = global::Calculator.RainwaterTables.ReportLabel01;
        }

        /// <summary>
        /// Returns the midpoints of count equal parts of length, with count below 1 treated as 1.
        /// For example, length 45 and count 3 give 7.5, 22.5 and 37.5.
        /// </summary>
        public static List<double> SubdivideLength(double length, int count)
        {
            List<double> points = new List<double>();
            if (count < 1) count = 1;
            for (int i = 0; i < count; i++) points.Add((i + 0.5) * length / count);
            return points;
        }
        /// <summary>
        /// Computes coefficient·period^exponent / (duration+offset)^decay. For the sample project,
        /// 935.37·25^0.18 / 15^0.7419 ≈ 935.37·1.785 / 7.457 ≈ 224.
        /// </summary>
        public static double PowerLawRate(double coefficient, double exponent, double offset, double decay, double period, double duration)
        {
            return coefficient * Math.Pow(period, exponent) / Math.Pow(duration + offset, decay);
        }
        /// <summary>
        /// Returns factor·rate·area/60. With the sample rate ≈224 and zone flow 200, demand is
        /// about 224·200/60 ≈ 746.4.
        /// </summary>
        public static double ScaledFlowPerMinute(double rate, double area, double factor = 1.0)
        {
            return factor * rate * area / 60.0;
        }
        /// <summary>
        /// Computes 10.56·value^0.4, the inverse of InverseFlowExponent for positive inputs.
        /// CalculateZone uses it to turn flow per outlet into the head loss compared against
        /// pressure.
        /// </summary>
        public static double FlowExponentFactor(double value)
        {
            return 10.56 * Math.Pow(value, 0.4);
        }
        /// <summary>
        /// Computes (value/10.56)^2.5, the per-outlet capacity at a given pressure. Pressure 70
        /// gives about 113.1 and pressure 150 about 760.4; zero or negative pressure returns 0.
        /// </summary>
        public static double InverseFlowExponent(double value)
        {
            if (value <= 0) return 0;
            return Math.Pow(value / 10.56, 2.5);
        }
        /// <summary>
        /// Computes ceil(flow/capacity), never less than 1. A non-positive capacity also gives 1.
        /// The 1e-12 keeps an exact multiple from rounding up through float noise. For example,
        /// demand 746.4 at pressure 150 (capacity ≈760.4) needs 1 outlet, and at pressure 70
        /// (capacity ≈113.1) needs ceil(6.6) = 7.
        /// </summary>
        public static int CountOutletsNeeded(double flow, double pressure)
        {
            double capacity = InverseFlowExponent(pressure);
            if (capacity <= 0) return 1;
            int count = (int)Math.Ceiling(flow / capacity - 1e-12);
            return Math.Max(1, count);
        }
        /// <summary>
        /// Rectangular channel in the form of Manning's equation: area = depth·width, wetted
        /// perimeter = width + 2·depth, capacity = 60000·(area/roughness)·R^(2/3)·√slope. Zero
        /// width and depth divide zero by zero.
        /// </summary>
        public static double PipeHydraulicRate(double depth, double width, double roughness, double slope)
        {
            double area = depth * width;
            double radius = area / (width + 2 * depth);
            return 60000.0 * (area / roughness) * Math.Pow(radius, 2.0 / 3.0) * Math.Sqrt(slope);
        }
        /// <summary>
        /// Uses the same form as PipeHydraulicRate, with area and perimeter as fixed multiples of
        /// diameter, so R ≈ 0.2911·diameter. Callers pass the diameter divided by 1000.
        /// </summary>
        public static double PipeFlowFromDiameter(double diameter, double roughness, double slope)
        {
            double area = 0.556227 * diameter * diameter;
            double perimeter = 1.910635 * diameter;
            double radius = area / perimeter;
            return 60000.0 * area * Math.Pow(radius, 2.0 / 3.0) * Math.Sqrt(slope) / roughness;
        }

        /// <summary>
        /// Rounds the diameter to an integer key; Math.Round's default rounds halves to even, so
        /// 62.5 looks up 62. Returns null when the key is absent or the slope index falls outside
        /// 0..2, which lets callers fall back to a formula.
        /// </summary>
        public static double? LookupFlowValue(double diameter, double slope)
        {
            int key = (int)Math.Round(diameter);
            if (!global::Calculator.RainwaterTables.ConduitCapacityTable.ContainsKey(key)) return null;

            int slopeIndex = global::Calculator.RainwaterTables.GetSlopePercentIndex(slope);
            if (slopeIndex < 0 || slopeIndex > 2) return null;

            return global::Calculator.RainwaterTables.ConduitCapacityTable[key][slopeIndex];
        }

        /// <summary>
        /// The row index comes from GetDiameterIndex applied to the roughness argument and the
        /// column from the slope. Only negative indexes are rejected here; there is no upper-bound
        /// check like the one in LookupFlowValue.
        /// </summary>
        public static double? LookupGridValue(double diameter, double roughness, double slope)
        {
            int key = (int)Math.Round(diameter);
            if (!global::Calculator.RainwaterTables.TabelaHaz.ContainsKey(key)) return null;

            int rowIndex = global::Calculator.RainwaterTables.GetDiameterIndex(roughness);
            int columnIndex = global::Calculator.RainwaterTables.GetSlopePercentIndex(slope);
            if (rowIndex < 0 || columnIndex < 0) return null;

            return global::Calculator.RainwaterTables.TabelaHaz[key][rowIndex, columnIndex];
        }

        /// <summary>
        /// Tries widths 0.1 to 1.2 in 0.05 steps (23 candidates) with depth fixed at 0.75·width,
        /// roughness 0.011 and slope 0.005. It returns the first candidate whose capacity reaches
        /// required within 1e-9. The 1.200000001 bound lets the accumulated float sum still reach
        /// the last step. If none is enough, it reports the 1.2 width and returns false, so the
        /// outputs are always set.
        /// </summary>
        public static bool SearchPipeSpeed(double required, out double width, out double depth, out double capacity, out double area, out double radius)
        {
            double roughness = 0.011;
            double slope = 0.005;
            double ratio = 0.75;
            for (double candidateWidth = 0.1; candidateWidth <= 1.200000001; candidateWidth += 0.05)
            {
                double candidateDepth = ratio * candidateWidth;
                double candidateCapacity = PipeHydraulicRate(candidateDepth, candidateWidth, roughness, slope);
                if (candidateCapacity + 1e-9 >= required)
                {
                    width = candidateWidth;
                    depth = candidateDepth;
                    capacity = candidateCapacity;
                    area = candidateDepth * candidateWidth;
                    radius = area / (candidateWidth + 2 * candidateDepth);
                    return true;
                }
            }
            width = 1.2;
            depth = ratio * width;
            capacity = PipeHydraulicRate(depth, width, roughness, slope);
            area = depth * width;
            radius = area / (width + 2 * depth);
            return false;
        }

        /// <summary>
        /// Prefers the capacity table. Otherwise it converts diameter/1000 and uses area π·d²/8 and
        /// hydraulic radius d/4, the geometry of a circle flowing half full, with roughness 0.011.
        /// fromTable tells callers which path produced the value.
        /// </summary>
        public static double ResolvePipeLoss(double diameter, double slope, out bool fromTable)
        {
            double? tableValue = LookupFlowValue(diameter, slope);
            if (tableValue.HasValue)
            {
                fromTable = true;
                return tableValue.Value;
            }

            fromTable = false;
            double diameterMeters = diameter / 1000.0;
            double area = Math.PI * diameterMeters * diameterMeters / 8.0;
            double radius = diameterMeters / 4.0;
            return 60000.0 * (area / 0.011) * Math.Pow(radius, 2.0 / 3.0) * Math.Sqrt(slope);
        }

        /// <summary>
        /// Same search as FindTableDiameter, with the table-or-formula flag discarded.
        /// </summary>
        public static bool SearchFlowTable(double required, out double diameter, out double capacity)
        {
            bool fromTable;
            return FindTableDiameter(required, out diameter, out capacity, out fromTable);
        }

        /// <summary>
        /// Walks TankVolumeOptionsLarge in list order and returns the first candidate whose
        /// capacity reaches required, at slope 0.005. On failure it reports the last option and its
        /// capacity and returns false, so the result depends on the list being ordered by size. An
        /// empty list makes the fallback index −1 and throws.
        /// </summary>
        public static bool FindTableDiameter(double required, out double diameter, out double capacity, out bool fromTable)
        {
            double slope = 0.005;
            foreach (double candidate in global::Calculator.RainwaterTables.TankVolumeOptionsLarge)
            {
                double candidateCapacity = ResolvePipeLoss(candidate, slope, out fromTable);
                if (candidateCapacity + 1e-9 >= required)
                {
                    diameter = candidate;
                    capacity = candidateCapacity;
                    return true;
                }
            }

            diameter = global::Calculator.RainwaterTables.TankVolumeOptionsLarge[global::Calculator.RainwaterTables.TankVolumeOptionsLarge.Count - 1];
            capacity = ResolvePipeLoss(diameter, slope, out fromTable);
            return false;
        }

        /// <summary>
        /// Same pattern as FindTableDiameter, over TankVolumeOptionsExtended. Each candidate's grid
        /// value is used when present; otherwise PipeFlowFromDiameter is used with the candidate
        /// divided by 1000.
        /// </summary>
        public static bool FindSizeFromTables(double required, out double size, out double capacity)
        {
            double roughness = 0.011;
            double slope = 0.005;
            foreach (double candidate in global::Calculator.RainwaterTables.TankVolumeOptionsExtended)
            {
                double? tableValue = LookupGridValue(candidate, roughness, slope);
                double value = tableValue ?? PipeFlowFromDiameter(candidate / 1000.0, roughness, slope);
                if (value + 1e-9 >= required)
                {
                    size = candidate;
                    capacity = value;
                    return true;
                }
            }

            size = global::Calculator.RainwaterTables.TankVolumeOptionsExtended[global::Calculator.RainwaterTables.TankVolumeOptionsExtended.Count - 1];
            double? lastValue = LookupGridValue(size, roughness, slope);
            capacity = lastValue ?? PipeFlowFromDiameter(size / 1000.0, roughness, slope);
            return false;
        }
        /// <summary>
        /// Hint stays null; callers choose Status separately from Passed, so the two are not tied
        /// together here.
        /// </summary>
        private static CheckResult CreateCheck(string name, bool passed, string status, string message)
        {
            CheckResult check = new CheckResult();
            check.Name = name;
            check.Passed = passed;
            check.Status = status;
            check.Message = message;
            return check;
        }

        /// <summary>
        /// All formatted report text goes through this method, so changing Culture changes decimal
        /// separators everywhere at once.
        /// </summary>
        private static string Format(string format, params object[] args)
        {
            return string.Format(Culture, format, args);
        }

        /// <summary>
        /// Computes one zone's results: demand from the pump rate, outlet counts, per-outlet flow
        /// and head loss, emitter rows, and a sizing choice. prefix is prepended to every check and
        /// summary label so entries from different zones stay distinguishable once merged into the
        /// report.
        /// </summary>
        private static ZoneResult CalculateZone(ZoneInput input, double rate, int number, string prefix)
        {
            ZoneResult zone = new ZoneResult();
            zone.Number = number;
            // A blank name becomes a resource prefix followed by the zone number, and that name is
            // then used in all messages.
            zone.Name = string.IsNullOrWhiteSpace(input.Name) ? Resources.Strings.aAZ() + number : input.Name;
            zone.Flow = input.Flow;

            double pressure = input.Pressure;
            // A pressure below 70 (with 1e-9 tolerance) adds a failing check and raises the
            // working pressure to 70 for all later math. zone.Pressure then reports 70, not the
            // input value.
            if (pressure + 1e-9 < 70.0)
            {
                zone.Checks.Add(CreateCheck(prefix + Resources.Strings.aAz(), false, Resources.Strings.aaA(), zone.Name + Resources.Strings.aaa()));
                pressure = 70.0;
            }
            // A non-positive flow is only reported; the calculation continues. Demand clamps a
            // negative flow to 0, but FlowOnSegment later uses the raw input.Flow.
            if (input.Flow <= 0)
                zone.Checks.Add(CreateCheck(prefix + Resources.Strings.aaB(), false, Resources.Strings.aaA(), zone.Name + Resources.Strings.aab()));

            // Sample trace: rate ≈224 and flow 200 give demand ≈746.4, hourly demand ≈44,784 and
            // hourly volume ≈44.8.
            zone.Demand = ScaledFlowPerMinute(rate, Math.Max(0.0, input.Flow));
            zone.HourlyDemand = zone.Demand * 60.0;
            zone.HourlyVolume = zone.HourlyDemand / 1000.0;
            zone.PressureFlow = InverseFlowExponent(pressure);
            zone.MinOutlets = CountOutletsNeeded(zone.Demand, pressure);

            zone.UsesEmitters = input.UsesEmitters;
            zone.Length = input.Length;
            // A non-positive spacing falls back to 15, so SpacedOutlets never divides by zero.
            zone.Spacing = input.Spacing > 0 ? input.Spacing : 15.0;
            // Spacing only counts when emitters are on and the length is positive. Length 45 at
            // spacing 15 gives exactly 3; the 1e-12 keeps 45/15 from becoming 4.
            if (zone.UsesEmitters && zone.Spacing > 0 && zone.Length > 0)
                zone.SpacedOutlets = Math.Max(1, (int)Math.Ceiling(zone.Length / zone.Spacing - 1e-12));
            else
                zone.SpacedOutlets = 0;

            // With emitters the zone takes the larger of the pressure-driven and spacing-driven
            // counts; without emitters it takes the pressure count alone. Both paths give at least
            // 1 because MinOutlets is at least 1.
            zone.OutletCount = zone.UsesEmitters ? Math.Max(zone.MinOutlets, Math.Max(1, zone.SpacedOutlets)) : zone.MinOutlets;
            // The no-emitter case and the case where spacing needs fewer outlets than pressure
            // share the same classification string; the other two branches mark spacing above or
            // equal to the minimum.
            if (!zone.UsesEmitters)
                zone.Classification = Resources.Strings.aaC();
            else if (zone.SpacedOutlets > zone.MinOutlets)
                zone.Classification = Resources.Strings.aac();
            else if (zone.SpacedOutlets == zone.MinOutlets)
                zone.Classification = Resources.Strings.aaD();
            else
                zone.Classification = Resources.Strings.aaC();

            // OutletCount is at least 1 here, so the guard only matters if that changes. Slope
            // sample: 746.4/3 ≈ 248.8 per outlet.
            zone.FlowPerOutlet = zone.OutletCount > 0 ? zone.Demand / zone.OutletCount : 0.0;
            // Both branches give FlowOnSegment equal to input.Flow divided by OutletCount, up to
            // rounding, because flow·(length/count)/length reduces to flow/count. They differ only
            // in how SegmentLength is set. Slope sample: segment 15 and 200/3 ≈ 66.7 per segment.
            if (zone.UsesEmitters && input.DistributesFlow && zone.Length > 0 && zone.OutletCount > 0)
            {
                zone.SegmentLength = zone.Length / zone.OutletCount;
                zone.FlowOnSegment = input.Flow * (zone.SegmentLength / zone.Length);
            }
            else
            {
                zone.SegmentLength = (zone.UsesEmitters && zone.OutletCount > 0) ? (zone.Length / zone.OutletCount) : 0.0;
                zone.FlowOnSegment = zone.OutletCount > 0 ? (input.Flow / zone.OutletCount) : 0.0;
            }
            // Because OutletCount is at least MinOutlets, the flow per outlet stays within the
            // capacity at this pressure. Base sample: 10.56·746.4^0.4 ≈ 148.9 against pressure
            // 150; slope sample: 10.56·248.8^0.4 ≈ 95.9.
            zone.HeadLoss = FlowExponentFactor(zone.FlowPerOutlet);
            zone.Pressure = pressure;

            zone.Summaries.Add(new SummaryItem
            {
                Label = prefix + Resources.Strings.aad(),
                Value = Format(Resources.Strings.aaE(), zone.Name, zone.OutletCount, zone.MinOutlets, zone.UsesEmitters ? zone.SpacedOutlets.ToString(Culture) : Resources.Strings.aae(), zone.Classification, zone.UsesEmitters ? Resources.Strings.aaF() : Resources.Strings.aae(), zone.Length, zone.Spacing)
            });

            // After the clamp above, pressure is at least 70, so the second clause holds. The
            // outlet count keeps the head loss within pressure except for rounding. Low input
            // pressure is reported by the earlier check instead.
            bool pressureOk = pressure + 1e-9 >= zone.HeadLoss && pressure + 1e-9 >= 70.0;
            zone.Checks.Add(CreateCheck(prefix + Resources.Strings.aaf(), pressureOk, pressureOk ? Resources.Strings.FN() : Resources.Strings.aaA(), Format(Resources.Strings.aaG(), zone.Name, pressure, zone.HeadLoss, zone.OutletCount)));
            // Shared by emitter labels and hydraulic titles. The number is formatted with a
            // resource format string rather than Culture.
            string zoneLabel = Resources.Strings.aag() + number.ToString(Resources.Strings.Fq()) + Resources.Strings.pw();
            // Adds one row per outlet, numbered from 1, with identical values; only the label
            // suffix changes.
            for (int outlet = 1; outlet <= zone.OutletCount; outlet++)
                zone.Emitters.Add(new EmitterRow
                {
                    Label = zoneLabel + Resources.Strings.aaH() + outlet.ToString(Resources.Strings.Fq()),
                    ZoneName = zone.Name,
                    ZoneNumber = number,
                    ApplicationRate = zone.FlowPerOutlet,
                    HeadLoss = zone.HeadLoss,
                    Pressure = pressure,
                    Volume = zone.FlowOnSegment
                });

            // Works on the HydraulicResult already owned by the zone, so the zone and, for zone 1,
            // the report's FirstZoneHydraulics share this object.
            HydraulicResult hydraulics = zone.Hydraulics;
            hydraulics.Method = input.CalcMethod;
            hydraulics.DistributesFlow = input.DistributesFlow;
            // When flow is distributed, the sizing basis is one outlet, with rate = FlowPerOutlet
            // and flow = FlowOnSegment. Otherwise the whole zone is sized as one outlet, using
            // total demand and input flow.
            hydraulics.OutletCount = hydraulics.DistributesFlow ? Math.Max(1, zone.OutletCount) : 1;
            hydraulics.Unit = hydraulics.DistributesFlow ? Resources.Strings.aaI() : Resources.Strings.aah();
            hydraulics.Rate = hydraulics.DistributesFlow ? zone.FlowPerOutlet : zone.Demand;
            hydraulics.Flow = hydraulics.DistributesFlow ? zone.FlowOnSegment : input.Flow;
            hydraulics.ReportedFlow = hydraulics.Flow;
            hydraulics.ReportedRate = hydraulics.Rate;
            if (hydraulics.DistributesFlow)
            {
                hydraulics.Title = zone.OutletCount <= 1 ? zoneLabel + Resources.Strings.aaJ() : zoneLabel + Resources.Strings.aai() + zoneLabel + Resources.Strings.aaH() + zone.OutletCount.ToString(Resources.Strings.Fq());
                string segmentNote = zone.UsesEmitters ? Format(Resources.Strings.aaK(), zone.SegmentLength, zone.Length) : Resources.Strings.aaj();
                hydraulics.Formula = Format(Resources.Strings.aak(), hydraulics.OutletCount, hydraulics.Rate, hydraulics.Flow, segmentNote);
            }
            else
            {
                hydraulics.Title = Resources.Strings.aaL() + zone.Name + Resources.Strings.dt();
                hydraulics.Formula = Format(Resources.Strings.aal(), hydraulics.Rate, hydraulics.Flow);
            }

            // Rate thresholds at 120% and 110% of the reported rate, used for PressureStatus and
            // FlowStatus below.
            hydraulics.MaxRate = hydraulics.ReportedRate * 1.2;
            hydraulics.WarnRate = hydraulics.ReportedRate * 1.1;
            // These three values only record constants for the report. SearchPipeSpeed and
            // FindTableDiameter use their own literals, so editing these fields does not change
            // sizing.
            hydraulics.Roughness = 0.011;
            hydraulics.Tolerance = 0.005;
            hydraulics.Step = 0.05;
            // Multiplier looked up from the zone's material and age.
            hydraulics.Coefficient = global::Calculator.RainwaterTables.GetTariffMultiplier(input.Material, input.Age);
            // The requirement is never below 1.2× the rate, so for positive rates a coefficient
            // under 1.2 has no effect. For example, rate 746.4 with coefficient 1.0 gives
            // max(746.4, 895.7) = 895.7.
            hydraulics.Requirement = Math.Max(hydraulics.ReportedRate * hydraulics.Coefficient, hydraulics.MaxRate);

            zone.Checks.Add(CreateCheck(prefix + Resources.Strings.aaM(), true, Resources.Strings.FN(), zone.Name + Resources.Strings.aam()));
            zone.Summaries.Add(new SummaryItem { Label = prefix + Resources.Strings.aaN(), Value = zone.Name + Resources.Strings.eg() + hydraulics.Formula });
            if (hydraulics.DistributesFlow)
                zone.Summaries.Add(new SummaryItem { Label = prefix + Resources.Strings.aan(), Value = zone.Name + Resources.Strings.aaO() });

            double diameter, capacity;
            bool fromTable;
            bool sized;
            // A case-insensitive match to this resource string selects the circular table-diameter
            // search; any other CalcMethod value takes the rectangular-channel search.
            if (string.Equals(input.CalcMethod, Resources.Strings.aao(), StringComparison.OrdinalIgnoreCase))
            {
                sized = FindTableDiameter(hydraulics.Requirement, out diameter, out capacity, out fromTable);
                hydraulics.Diameter = diameter;
                hydraulics.Speed = capacity;
                // FlowArea and HydraulicRadius are recomputed with the half-full circle formulas
                // even when the capacity came from the table.
                hydraulics.Radius = diameter / 1000.0 / 2.0;
                hydraulics.Velocity = hydraulics.Radius;
                hydraulics.Friction = 0.0;
                double diameterMeters = diameter / 1000.0;
                hydraulics.FlowArea = Math.PI * diameterMeters * diameterMeters / 8.0;
                hydraulics.HydraulicRadius = diameterMeters / 4.0;
                hydraulics.Result = sized
                    ? Format(Resources.Strings.aap(), diameter, fromTable ? Resources.Strings.aaq() : Resources.Strings.aaQ())
                    : Format(Resources.Strings.aaP(), diameter, capacity);
                // The extra summary appears only when a diameter was found through the formula
                // fallback rather than the table.
                if (sized && !fromTable)
                {
                    zone.Summaries.Add(new SummaryItem
                    {
                        Label = prefix + Resources.Strings.aaR(),
                        Value = Format(Resources.Strings.aar(), zone.Name, diameter, capacity)
                    });
                }
            }
            else
            {
                double width, depth, channelCapacity, area, radius;
                sized = SearchPipeSpeed(hydraulics.Requirement, out width, out depth, out channelCapacity, out area, out radius);
                // Maps the channel outputs onto HydraulicResult: Friction gets width, and Velocity
                // and Radius both get depth.
                hydraulics.Friction = width;
                hydraulics.Velocity = depth;
                hydraulics.Speed = channelCapacity;
                hydraulics.FlowArea = area;
                hydraulics.HydraulicRadius = radius;
                hydraulics.Radius = depth;
                // The 0.75 printed here is the same depth-to-width ratio fixed inside
                // SearchPipeSpeed and must be changed together with it.
                hydraulics.Result = sized ? Format(Resources.Strings.aas(), depth, width, 0.75) : Format(Resources.Strings.aaS(), width);
            }
            // Capacity is compared against the reported rate, 1.2× and 1.1× of it. Each status is
            // one of two resource strings, and the check below compares PressureStatus to the pass
            // string by value.
            hydraulics.Verdict = hydraulics.Speed + 1e-9 >= hydraulics.ReportedRate ? Resources.Strings.FN() : Resources.Strings.aaT();
            hydraulics.PressureStatus = hydraulics.Speed + 1e-9 >= hydraulics.MaxRate ? Resources.Strings.FN() : Resources.Strings.aaT();
            hydraulics.FlowStatus = hydraulics.Speed + 1e-9 >= hydraulics.WarnRate ? Resources.Strings.FN() : Resources.Strings.aaT();
            string basis = hydraulics.DistributesFlow ? Resources.Strings.aaU() : Resources.Strings.aat();
            // Passed needs sized and PressureStatus at the pass string, while Status depends on
            // sized alone. When sized, capacity reaches Requirement, which is at least MaxRate, so
            // in practice Passed follows sized.
            zone.Checks.Add(CreateCheck(prefix + Resources.Strings.aau(), sized && hydraulics.PressureStatus == Resources.Strings.FN(), sized ? Resources.Strings.FN() : Resources.Strings.aaA(), Format(Resources.Strings.aaV(), zone.Name, hydraulics.Speed, hydraulics.Requirement, basis, hydraulics.Result, hydraulics.Speed + 1e-9 >= hydraulics.Requirement ? Resources.Strings.aaW() : Resources.Strings.aav())));

            double minimumSize, tableCapacity;
            // The minimum size is searched against the per-outlet flow, not against Requirement.
            // When nothing fits, the largest option and its capacity are reported and found is
            // false.
            bool found = FindSizeFromTables(zone.FlowPerOutlet, out minimumSize, out tableCapacity);
            hydraulics.Minimum = minimumSize;
            hydraulics.Margin = tableCapacity;
            hydraulics.Summary = Format(Resources.Strings.aaw(), minimumSize, tableCapacity);
            zone.Checks.Add(CreateCheck(prefix + Resources.Strings.aaX(), true, Resources.Strings.FN(), zone.Name + Resources.Strings.aax()));
            zone.Checks.Add(CreateCheck(prefix + Resources.Strings.aaY(), found, found ? Resources.Strings.FN() : Resources.Strings.aaA(), Format(Resources.Strings.aay(), zone.Name, tableCapacity, zone.FlowPerOutlet, minimumSize, tableCapacity + 1e-9 >= zone.FlowPerOutlet ? Resources.Strings.aaW() : Resources.Strings.aav())));
            return zone;
        }

        /// <summary>
        /// Runs the license gate before even the null-input check, so an unlicensed call throws
        /// without reading input. It then builds the report: project fields, fixed summaries, zones
        /// in order, totals, first-zone copies, the optional water balance, and closing checks.
        /// </summary>
        public static DesignReport BuildDesignReport(ProjectInput input)
        {
            global::Calculator.LicenseScope.ValidateEnvironment();
            global::Calculator.LicenseManager.EnsureLicensed();
            if (global::Calculator.KeyStore.HasPrimaryKeys)
            {
                global::Calculator.License license = global::Calculator.LicenseManager.GetActiveLicense();
                // With primary keys present, the call is rejected if the license is missing or
                // unverified, expired by more than 60 seconds, or bound to a hardware id different
                // from the trimmed, lower-cased fingerprint.
                if (license == null || !license.GetIsVerified() ||
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds() > license.GetExpiresAtUnix() + 60 ||
                    !string.Equals(license.GetHardwareId(), ((global::Calculator.HardwareFingerprint.GetFingerprint() ?? Resources.Strings.q())).Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    throw new global::Calculator.LicenseException(Resources.Strings.II());
                }
            }
            if (input == null) throw new ArgumentNullException(Resources.Strings.yv());

            DesignReport report = new DesignReport();
            report.PumpFlow = input.PumpFlow;
            report.ProjectName = input.ProjectName ?? Resources.Strings.q();
            report.IsSequential = input.IsSequential;
            report.Length = input.Length;
            report.Velocity = input.Velocity;
            report.Diameter = input.Diameter;
            report.Coefficient = input.Coefficient;
            report.Pressure = input.Pressure;
            report.Margin = input.Margin;

            report.Summaries.Add(new SummaryItem { Label = Resources.Strings.aaZ(), Value = Resources.Strings.aaz() });
            report.Summaries.Add(new SummaryItem { Label = Resources.Strings.aBA(), Value = Resources.Strings.aBa() });
            report.Summaries.Add(new SummaryItem { Label = Resources.Strings.aBB(), Value = Resources.Strings.aBb() });
            report.Summaries.Add(new SummaryItem { Label = Resources.Strings.aBC(), Value = global::Calculator.RainwaterTables.ReportLabel06 });
            report.Summaries.Add(new SummaryItem { Label = Resources.Strings.aBc(), Value = global::Calculator.RainwaterTables.ReportLabel07 });

            // A non-positive pump flow is reported but still used as the rate for every zone,
            // giving zero or negative demand.
            if (input.PumpFlow <= 0)
                report.Checks.Add(CreateCheck(Resources.Strings.aBD(), false, Resources.Strings.aaA(), Resources.Strings.aBd()));
            if (string.IsNullOrWhiteSpace(report.ProjectName))
                report.Checks.Add(CreateCheck(Resources.Strings.aBE(), false, Resources.Strings.aaA(), Resources.Strings.aBe()));

            // An empty or null zone list is replaced on the caller's input object with one
            // zero-flow zone. This guarantees Zones[0] below exists and changes the input passed
            // in.
            if (input.Zones == null || input.Zones.Count == 0)
            {
                report.Checks.Add(CreateCheck(Resources.Strings.aaB(), false, Resources.Strings.aaA(), Resources.Strings.aBF()));
                input.Zones = new List<ZoneInput>
                {
                    new ZoneInput
                    {
                        Name = Resources.Strings.aBf(),
                        Flow = 0.0
                    }
                };
            }

            // Zones are numbered from 1 in list order. The label prefix here uses
            // zoneNumber.ToString() with the current thread culture.
            int zoneNumber = 0;
            foreach (ZoneInput zoneInput in input.Zones)
            {
                zoneNumber++;
                ZoneResult zone = CalculateZone(zoneInput, report.PumpFlow, zoneNumber, Resources.Strings.aag() + zoneNumber.ToString() + Resources.Strings.S());
                report.Zones.Add(zone);
                report.TotalFlow += zone.Flow;
                report.TotalDemand += zone.Demand;
                report.TotalOutlets += zone.OutletCount;
                report.Emitters.AddRange(zone.Emitters);
                report.Checks.AddRange(zone.Checks);
                report.Summaries.AddRange(zone.Summaries);
            }
            report.ZoneCount = report.Zones.Count;
            // TotalDemand is scaled by 60 and then by 1/1000, the same conversions CalculateZone
            // applies per zone.
            report.TotalVolume = report.TotalDemand * 60.0;
            report.TotalVolumeCubic = report.TotalVolume / 1000.0;

            ZoneResult firstZone = report.Zones[0];
            report.FirstZonePressure = firstZone.Pressure;
            report.FirstZonePressureFlow = firstZone.PressureFlow;
            report.OutletsPerLine = firstZone.MinOutlets;
            report.SpacedOutlets = firstZone.SpacedOutlets;
            report.OutletClass = firstZone.Classification;
            report.UsesEmitters = firstZone.UsesEmitters;
            report.FirstZoneLength = firstZone.Length;
            report.FirstZoneSpacing = firstZone.Spacing;
            report.FirstZoneSegment = firstZone.SegmentLength;
            report.FirstZoneFlowPerOutlet = firstZone.FlowPerOutlet;
            report.FirstZoneFlowOnSegment = firstZone.FlowOnSegment;
            report.FirstZoneHeadLoss = firstZone.HeadLoss;
            report.FirstZoneHydraulics = firstZone.Hydraulics;

            // These two checks are always marked passed and use a status string different from the
            // usual pass string.
            report.Checks.Add(CreateCheck(Resources.Strings.aBG(), true, Resources.Strings.aBg(), Resources.Strings.aBH()));
            report.Checks.Add(CreateCheck(Resources.Strings.aBh(), true, Resources.Strings.aBg(), Resources.Strings.aBI()));

            if (input.IncludesWaterBalance)
            {
                WaterBalance balance = report.WaterBalance;
                balance.Enabled = true;
                // The mode is normalized to one of two resource strings; anything not matching the
                // first, including null, becomes the second.
                balance.Mode = string.Equals(input.IrrigationMode, Resources.Strings.aBi(), StringComparison.OrdinalIgnoreCase) ? Resources.Strings.aBi() : Resources.Strings.aBJ();
                balance.Rule = global::Calculator.RainwaterTables.ReportLabel05;
                balance.StartStorage = input.StorageCapacity;
                // A non-positive irrigated area falls back to the sum of zone flows.
                double area = input.IrrigatedArea > 0 ? input.IrrigatedArea : report.TotalFlow;
                double[] evapotranspiration = input.MonthlyEvapotranspiration ?? new double[12];
                if (evapotranspiration.Length != 12) evapotranspiration = new double[12];
                double[] rainfall = input.MonthlyRainfall ?? new double[12];
                if (rainfall.Length != 12) rainfall = new double[12];
                balance.RainfallByMonth = rainfall;

                // The first loop computes each month's requirement as area·efficiency·max(0, ET −
                // threshold)/1000, plus a running total of requirement minus rainfall. Sample
                // January: 3848.775·0.8·178/1000 ≈ 548.07, and 548.07 − 387.5 ≈ 160.57.
                double totalRequirement = 0.0, runningBalance = 0.0;
                for (int i = 0; i < 12; i++)
                {
                    double monthlyValue = evapotranspiration[i];
                    double requirement = area * input.Efficiency * Math.Max(0.0, monthlyValue - input.Threshold) / 1000.0;
                    balance.Requirements[i] = requirement;
                    totalRequirement += requirement;
                    double monthRainfall = i < rainfall.Length ? rainfall[i] : 0.0;
                    if (i == 0)
                        runningBalance = requirement - monthRainfall;
                    else
                        runningBalance = runningBalance + requirement - monthRainfall;

                    balance.Months.Add(new MonthlyRow
                    {
                        Month = global::Calculator.RainwaterTables.MonthLabels[i],
                        Evapotranspiration = monthlyValue,
                        Area = area,
                        Efficiency = input.Efficiency,
                        Threshold = input.Threshold,
                        Requirement = requirement,
                        Rainfall = monthRainfall,
                        Balance = runningBalance
                    });
                }
                balance.TotalRequirement = totalRequirement;

                // The second loop carries storage from month to month, starting at zero. Net =
                // requirement + previous storage − rainfall, and storage is net clipped to [0,
                // capacity]. The excess above capacity becomes overflow and a negative net becomes
                // deficit. Sample January: net 160.57 with capacity 60 gives storage 60 and
                // overflow 100.57.
                double storage = 0.0;
                double capacity = Math.Max(0.0, input.StorageCapacity);
                for (int i = 0; i < 12; i++)
                {
                    MonthlyRow row = balance.Months[i];
                    row.Capacity = capacity;
                    row.PreviousStorage = storage;
                    double net = balance.Requirements[i] + storage - rainfall[i];
                    row.Net = net;
                    storage = Math.Min(capacity, Math.Max(0.0, net));
                    row.Storage = storage;
                    row.Overflow = Math.Max(0.0, net - capacity);
                    row.Deficit = net < 0.0 ? -net : 0.0;
                    // Only one of overflow and deficit can be non-zero, so this is true exactly
                    // when net ≤ −0.01. For example, net −40 gives deficit 40 and a shortfall.
                    row.HasShortfall = !(row.Overflow + 0.01 > row.Deficit);
                    row.Allowance = Math.Max(0.0, input.MinimumBalance);
                    // Supply is rainfall minus deficit, floored at 0, and volume is that supply
                    // times the clamped minimum balance. Sample January: supply 387.5 and volume
                    // 17.65·387.5 ≈ 6839.4.
                    row.Supply = Math.Max(0.0, row.Rainfall - row.Deficit);
                    row.Volume = row.Allowance * row.Supply;
                    balance.TotalSupply += row.Supply;
                    balance.TotalVolume += row.Volume;

                    balance.TotalEvapotranspiration += row.Evapotranspiration;
                    balance.TotalRainfall += row.Rainfall;
                    balance.TotalOverflow += row.Overflow;
                    balance.TotalDeficit += row.Deficit;
                    if (row.HasShortfall) balance.DeficitMonths++;
                }
                // Reserve and Target are fixed multiples (5× and 10×) of the yearly volume.
                balance.MonthlyAverage = balance.TotalEvapotranspiration / 12.0;
                balance.Allowance = Math.Max(0.0, input.MinimumBalance);
                balance.Reserve = balance.TotalVolume * 5.0;
                balance.Target = balance.TotalVolume * 10.0;
                // A non-positive minimum balance adds a note marked as passed. It is the only way
                // Warnings gets an entry here.
                if (input.MinimumBalance <= 0)
                    balance.Warnings.Add(CreateCheck(Resources.Strings.aBj(), true, Resources.Strings.aBg(), Resources.Strings.aBK()));

                report.Checks.AddRange(balance.Warnings);
                report.Summaries.Add(new SummaryItem { Label = Resources.Strings.aBk(), Value = balance.Rule });
                report.Summaries.Add(new SummaryItem { Label = Resources.Strings.aBL(), Value = global::Calculator.RainwaterTables.ReportLabel08 });
            }

            // Three closing checks that are always added as passed, after all zone and balance
            // entries.
            report.Checks.Add(CreateCheck(Resources.Strings.aBl(), true, Resources.Strings.FN(), Resources.Strings.aBM()));
            report.Checks.Add(CreateCheck(Resources.Strings.aBm(), true, Resources.Strings.FN(), Resources.Strings.aBN()));
            report.Checks.Add(CreateCheck(Resources.Strings.aBn(), true, Resources.Strings.aBg(), Resources.Strings.aBO()));
            return report;
        }

        /// <summary>
        /// The default name applies only when a caller omits it; every caller here passes one.
        /// Material, Length and Age keep the ZoneInput defaults.
        /// </summary>
        private static ZoneInput CreateZone(double flow, double pressure, string name = "Água 1")
        {
            ZoneInput zone = new ZoneInput();
            zone.Name = name;
            zone.Flow = flow;
            zone.Pressure = pressure;
            zone.CalcMethod = Resources.Strings.aBo();
            zone.DistributesFlow = true;
            zone.UsesEmitters = false;
            zone.Spacing = 15.0;
            return zone;
        }

        /// <summary>
        /// Same as the sample project, with the project name reset to the resource default.
        /// </summary>
        public static ProjectInput CreateDefaultInput()
        {
            ProjectInput project = CreateSampleProject();
            project.ProjectName = Resources.Strings.q();
            return project;
        }

        /// <summary>
        /// Pump flow ≈224 comes from PowerLawRate. One zone has flow 200 and pressure 150, which
        /// gives demand ≈746.4 on a single outlet. Rainfall is 387.5 in every month and storage
        /// capacity is 60.
        /// </summary>
        public static ProjectInput CreateSampleProject()
        {
            double pumpFlow = PowerLawRate(935.37, 0.18, 10.0, 0.7419, 25.0, 5.0);
            return new ProjectInput
            {
                PumpFlow = pumpFlow,
                ProjectName = Resources.Strings.aBP(),
                IsSequential = false,
                Length = 935.37,
                Velocity = 0.18,
                Diameter = 10.0,
                Coefficient = 0.7419,
                Pressure = 25.0,
                Margin = 5.0,
                Zones = new List<ZoneInput>
                {
                    CreateZone(200.0, 150.0, Resources.Strings.aBf())
                },
                IncludesWaterBalance = true,
                MonthlyEvapotranspiration = new double[] { 180.0, 168.0, 150.0, 114.0, 123.0, 94.0, 62.0, 53.0, 79.0, 156.0, 175.0, 184.0 },
                Efficiency = 0.8,
                IrrigatedArea = 3848.775,
                Threshold = 2.0,
                MonthlyRainfall = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(387.5, 12)),
                StorageCapacity = 60.0,
                MinimumBalance = 17.65,
                IrrigationMode = Resources.Strings.aBJ()
            };
        }

        /// <summary>
        /// Pressure exactly 70 is not below the minimum, so no low-pressure check appears. The
        /// capacity ≈113.1 against demand ≈746.4 raises the count to 7 outlets.
        /// </summary>
        public static ProjectInput CreateLowPressureSample()
        {
            ProjectInput project = CreateSampleProject();
            project.Zones[0].Pressure = 70.0;
            return project;
        }

        public static ProjectInput CreateFixedFlowSample()
        {
            ProjectInput project = CreateSampleProject();
            double pumpFlow = project.PumpFlow;
            // Setting flow to 41820/pumpFlow makes demand = pumpFlow·flow/60 = 697, whatever the
            // pump flow is. At pressure 150 that fits one outlet, and the zone uses the
            // table-diameter branch.
            project.Zones[0].Flow = 41820.0 / pumpFlow;
            project.Zones[0].Pressure = 150.0;
            project.Zones[0].CalcMethod = Resources.Strings.aao();
            project.Zones[0].DistributesFlow = true;
            return project;
        }

        /// <summary>
        /// Emitter spacing of 15 over length 45 gives 3 spaced outlets, which outnumber the single
        /// pressure-driven outlet. This gives 3 outlets of ≈248.8 each.
        /// </summary>
        public static ProjectInput CreateSlopeSample()
        {
            ProjectInput project = CreateSampleProject();
            project.Zones[0].Pressure = 150.0;
            project.Zones[0].UsesEmitters = true;
            project.Zones[0].Length = 45.0;
            project.Zones[0].Spacing = 15.0;
            project.Zones[0].DistributesFlow = true;
            return project;
        }

        /// <summary>
        /// The second zone (flow 150, pressure 100) has demand ≈559.8 against a per-outlet capacity
        /// of ≈276, so it needs 3 outlets, while the first zone needs 1.
        /// </summary>
        public static ProjectInput CreateTwoZoneSample()
        {
            ProjectInput project = CreateSampleProject();
            project.IsSequential = true;
            project.ProjectName = Resources.Strings.aBp();
            project.Zones = new List<ZoneInput>
            {
                CreateZone(200.0, 150.0, Resources.Strings.aBf()),
                CreateZone(150.0, 100.0, Resources.Strings.aBQ())
            };
            project.Zones[1].DistributesFlow = true;
            return project;
        }
    }
}
