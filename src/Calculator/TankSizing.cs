/*
 * Sizes a chain of up to four treatment units for a number of contributors and lays them out one
 * after another by depth. Design turns a catalog entry and the input into a Context, adds
 * design-wide premises and a FlowResult, then calls BuildStage once per parallel line with that
 * line's share of the contributors. BuildStage picks a cylindrical or a width-by-length builder
 * for each active UnitOptions. Each builder sizes a volume or area from the Standards lookup
 * tables, and the cylindrical ones match it to a ring from the profile list. ApplyLayout then sets
 * depths and ring counts in a constant order, and every unit carries its pass/fail checks and
 * premises as formatted text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Strings = Resources.Strings;

namespace Calculator
{
    internal static class TankSizing
    {
        /// <summary>
        /// Passed to every string.Format call so numbers are written with the invariant decimal
        /// separator, whatever the machine's culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns the first entry of Standards.CatalogItems whose Code equals the given code by
        /// ordinal string comparison. With no match it throws ArgumentException whose message ends
        /// with the code. Design calls it with Input.Name, so an unknown name stops the whole
        /// design before anything is built.
        /// </summary>
        private static Standards.CatalogItem FindCatalogItem(string code)
        {
            foreach (Standards.CatalogItem item in Standards.CatalogItems)
            {
                if (item.Code == code)
                {
                    return item;
                }
            }
            throw new ArgumentException(Strings.aIT() + code);
        }

        /// <summary>
        /// Multiplication used throughout for daily flow as contributors times per-unit
        /// contribution, e.g. 5 × 150 = 750.
        /// </summary>
        public static double Product(double count, double perUnit)
        {
            return count * perUnit;
        }

        /// <summary>
        /// Returns null when perUnit has no value, so a missing per-unit figure carries through as
        /// a missing total. Otherwise it returns count × perUnit / 1000, e.g. 20 × 50 / 1000 = 1.0.
        /// </summary>
        public static double? ScaleByThousand(double count, double? perUnit)
        {
            if (!perUnit.HasValue)
            {
                return null;
            }
            return count * perUnit.Value / 1000.0;
        }

        /// <summary>
        /// Compares a flow with an upper bound of 12000 and, when given, a threshold with 3.8, and
        /// packages the outcome with formatted messages. Each bound has a tiny epsilon added, so
        /// values exactly at 12000 or 3.8 do not count as over. The result takes one of two shapes:
        /// a flagged one whose message joins the reasons before Standards.PrimaryLabel, or an
        /// unflagged one that states both values against their bounds. Design passes the total flow
        /// and the scaled total, which may be null.
        /// </summary>
        public static FlowResult BuildFlowResult(double flow, double? threshold = null)
        {
            double flowRate = flow;
            bool overFlow = flowRate > 12000.000000001;
            bool overThreshold = false;
            double? thresholdValue = null;
            if (threshold.HasValue)
            {
                thresholdValue = threshold.Value;
                overThreshold = thresholdValue.Value > 3.800000001;
            }
            bool flagged = overFlow || overThreshold;
            // Reasons are collected in the same order as the comparisons, flow first, so the
            // joined message names the flow before the threshold.
            List<string> reasons = new List<string>();
            if (overFlow)
            {
                reasons.Add(string.Format(Invariant, Strings.aIt(), flowRate, 12000.0));
            }
            if (overThreshold)
            {
                reasons.Add(string.Format(Invariant, Strings.aIU(), thresholdValue, 3.8));
            }
            if (flagged)
            {
                string text = Standards.PrimaryLabel;
                // Once flagged is true, reasons holds at least one entry, because each flag that
                // sets flagged also adds a reason.
                if (reasons.Count > 0)
                {
                    text = string.Join(Strings.gL(), reasons) + Strings.Qw() + text;
                }
                return new FlowResult
                {
                    Valid = true,
                    Flagged = true,
                    FlowRate = flowRate,
                    FlowRateLiters = flowRate / 1000.0,
                    Threshold = thresholdValue,
                    UpperLimit = 12000.0,
                    LowerLimit = 3.8,
                    Status = Strings.aaA(),
                    Message = text,
                    Guidance = Strings.aIu(),
                    Recommendation = Strings.aIV(),
                    Code = Strings.aBn()
                };
            }
            // On the unflagged path the threshold sentence is appended only when a threshold was
            // supplied, so a null volume yields just the flow sentence plus the closing text.
            string message = string.Format(Invariant, Strings.aIv(), flowRate, 12000.0);
            if (thresholdValue.HasValue)
            {
                message += string.Format(Invariant, Strings.aIW(), thresholdValue, 3.8);
            }
            return new FlowResult
            {
                Valid = false,
                Flagged = false,
                FlowRate = flowRate,
                FlowRateLiters = flowRate / 1000.0,
                Threshold = thresholdValue,
                UpperLimit = 12000.0,
                LowerLimit = 3.8,
                Status = Strings.FN(),
                Message = message + Strings.aIw(),
                Guidance = Strings.aIu(),
                Recommendation = Strings.aIV(),
                Code = Strings.aBn()
            };
        }

        /// <summary>
        /// Walks the LoadFactorTable rows in order and returns column 1 of the first row whose
        /// column 0 is at least dailyFlow, so the rows act as ascending upper bounds. A flow above
        /// every bound takes the last row's value instead of failing. An empty table would make the
        /// final index -1 and throw.
        /// </summary>
        public static double LookupFirstThreshold(double dailyFlow)
        {
            int length = Standards.LoadFactorTable.GetLength(0);
            for (int i = 0; i < length; i++)
            {
                if (dailyFlow <= Standards.LoadFactorTable[i, 0])
                {
                    return Standards.LoadFactorTable[i, 1];
                }
            }
            return Standards.LoadFactorTable[length - 1, 1];
        }

        /// <summary>
        /// Picks one of three values stored for an interval key by temperature. Below 10 gives
        /// Item1, 10 through 20 inclusive gives Item2, and above 20 gives Item3; e.g. 10.0 returns
        /// Item2 and 20.5 returns Item3. An interval that is not a key throws ArgumentException,
        /// which BuildTankUnit and BuildRingUnit do not catch.
        /// </summary>
        public static double LookupTupleValue(int interval, double temperature)
        {
            if (!Standards.GroupDimensionTable.ContainsKey(interval))
            {
                throw new ArgumentException(Strings.aIX());
            }
            Tuple<double, double, double> values = Standards.GroupDimensionTable[interval];
            if (temperature < 10.0)
            {
                return values.Item1;
            }
            if (temperature <= 20.0)
            {
                return values.Item2;
            }
            return values.Item3;
        }

        /// <summary>
        /// Divides volume by 1000 and returns columns 1 and 2 of the first ClassFactorTable row
        /// whose column 0 covers it. A volume above every bound falls back to the last row. The
        /// builders use the pair as the allowed lower and upper limit for height.
        /// </summary>
        public static void LookupPairValues(double volume, out double minimum, out double maximum)
        {
            double volumeM3 = volume / 1000.0;
            int length = Standards.ClassFactorTable.GetLength(0);
            for (int i = 0; i < length; i++)
            {
                if (volumeM3 <= Standards.ClassFactorTable[i, 0])
                {
                    minimum = Standards.ClassFactorTable[i, 1];
                    maximum = Standards.ClassFactorTable[i, 2];
                    return;
                }
            }
            minimum = Standards.ClassFactorTable[length - 1, 1];
            maximum = Standards.ClassFactorTable[length - 1, 2];
        }

        /// <summary>
        /// Finds the first MultiplierTable row whose column 0 covers dailyFlow, then picks a column
        /// by temperature. Below 15 gives column 1, 15 to 25 inclusive gives column 2, and above 25
        /// gives column 3. Unlike LookupFirstThreshold there is no last-row fallback: a flow above
        /// every bound leaves all three at 0.0, and the method returns 0.
        /// </summary>
        public static double LookupRangeFactor(double dailyFlow, double temperature)
        {
            int length = Standards.MultiplierTable.GetLength(0);
            double low = 0.0;
            double middle = 0.0;
            double high = 0.0;
            for (int i = 0; i < length; i++)
            {
                if (dailyFlow <= Standards.MultiplierTable[i, 0])
                {
                    low = Standards.MultiplierTable[i, 1];
                    middle = Standards.MultiplierTable[i, 2];
                    high = Standards.MultiplierTable[i, 3];
                    break;
                }
            }
            if (temperature < 15.0)
            {
                return low;
            }
            if (temperature <= 25.0)
            {
                return middle;
            }
            return high;
        }

        /// <summary>
        /// Returns 490 / (value + 2.5); e.g. 7.5 gives 49.0. BuildDrainageUnit uses it to derive a
        /// rate from a percolation time when no rate is given, and Design compares it with a
        /// supplied rate. A value of -2.5 divides by zero and yields an infinite double instead of
        /// an exception.
        /// </summary>
        public static double TemperatureFactor(double value)
        {
            return 490.0 / (value + 2.5);
        }

        /// <summary>
        /// Piecewise-linear interpolation over RateTable, with x in column 0 and y in column 1.
        /// Inputs at or below the first x return the first y, and inputs past the last x return the
        /// last y. In between, the first segment whose right end reaches x is used: if two rows
        /// were (1, 10) and (3, 20), x = 2 gives fraction 0.5 and 15. Two rows with equal x take
        /// fraction 0, so there is no division by zero.
        /// </summary>
        public static double InterpolateCurve(double value)
        {
            double x = value;
            double[,] table = Standards.RateTable;
            int length = table.GetLength(0);
            if (x <= table[0, 0])
            {
                return table[0, 1];
            }
            for (int i = 1; i < length; i++)
            {
                double x0 = table[i - 1, 0];
                double y0 = table[i - 1, 1];
                double x1 = table[i, 0];
                double y1 = table[i, 1];
                if (x <= x1)
                {
                    double fraction = ((x1 != x0) ? ((x - x0) / (x1 - x0)) : 0.0);
                    return y0 + fraction * (y1 - y0);
                }
            }
            return table[length - 1, 1];
        }

        /// <summary>
        /// Capacity = 1000 + contributors × (contribution × detentionTime + accumulationRate ×
        /// sludgeContribution). Example: 5 contributors, contribution 150, detention 1.0,
        /// accumulation 57 and sludge 1.0 give 1000 + 5 × (150 + 57) = 2035. The constant 1000 is
        /// added once per call, so splitting into units adds it once per unit.
        /// </summary>
        public static double ComputeCapacity(double contributors, double contribution, double sludgeContribution, double detentionTime, double accumulationRate)
        {
            return 1000.0 + contributors * (contribution * detentionTime + accumulationRate * sludgeContribution);
        }

        /// <summary>
        /// Clamps unitCount to at least 1, so zero or a negative count cannot divide by zero,
        /// splits contributors evenly and sizes one unit with ComputeCapacity. Because the 1000 is
        /// added per call, two units of 2.5 contributors in the example above come to 1000 + 517.5
        /// = 1517.5 each. That totals 3035, more than the 2035 of a single unit.
        /// </summary>
        public static void ComputeSplitCapacity(double contributors, double contribution, double sludgeContribution, double detentionTime, double accumulationRate, int unitCount, out double unitVolume, out double contributorsPerUnit)
        {
            unitCount = Math.Max(1, unitCount);
            contributorsPerUnit = contributors / (double)unitCount;
            unitVolume = ComputeCapacity(contributorsPerUnit, contribution, sludgeContribution, detentionTime, accumulationRate);
        }

        /// <summary>
        /// Returns factor × contributors × contribution × detentionTime, with factor defaulting to
        /// 1.6; e.g. 5 × 150 × 0.5 × 1.6 = 600.
        /// </summary>
        public static double WeightedProduct(double contributors, double contribution, double detentionTime, double factor = 1.6)
        {
            return factor * contributors * contribution * detentionTime;
        }

        /// <summary>
        /// Same product, optionally raised to at least 1000; with the 600 above and applyMinimum
        /// true the result is 1000.
        /// </summary>
        public static double MaxWeightedProduct(double contributors, double contribution, double detentionTime, bool applyMinimum = true, double factor = 1.6)
        {
            double volume = WeightedProduct(contributors, contribution, detentionTime, factor);
            if (applyMinimum)
            {
                volume = Math.Max(volume, 1000.0);
            }
            return volume;
        }

        /// <summary>
        /// Scales a daily flow to the amount passing in the given minutes: minutes / 1440 ×
        /// dailyFlow. For example, 30 minutes of 1500 per day is 31.25.
        /// </summary>
        public static double ResidenceTime(double dailyFlow, double minutes = 30.0)
        {
            return minutes / 1440.0 * dailyFlow;
        }

        /// <summary>
        /// Diameter of a cylinder holding the volume at the given height, with volume divided by
        /// 1000 first: d = 2√(V / 1000 / (πh)). For 2035 at h = 1.2: 2.035 / 3.770 = 0.540, √ =
        /// 0.735, d ≈ 1.47. A height of zero or below throws ArgumentException, so BuildDosedUnit
        /// skips the call in that case.
        /// </summary>
        public static double PipeDiameter(double volume, double height)
        {
            if (height <= 0.0)
            {
                throw new ArgumentException(Strings.aIx());
            }
            return 2.0 * Math.Sqrt(volume / 1000.0 / (Math.PI * height));
        }

        /// <summary>
        /// Inverse of PipeDiameter: π(d/2)²h × 1000, so feeding back the 1.47 diameter at 1.2 gives
        /// about 2035 again. Builders call it with the catalog diameter to get the volume actually
        /// provided.
        /// </summary>
        public static double CylinderVolume(double diameter, double height)
        {
            return Math.PI * Math.Pow(diameter / 2.0, 2.0) * height * 1000.0;
        }

        /// <summary>
        /// Division that rejects a zero or negative denominator with ArgumentException instead of
        /// returning infinity or a negative result. BuildDrainageUnit relies on it, so a
        /// non-positive rate stops sizing.
        /// </summary>
        public static double SafeRatio(double numerator, double denominator)
        {
            if (denominator <= 0.0)
            {
                throw new ArgumentException(Strings.aIY());
            }
            return numerator / denominator;
        }

        /// <summary>
        /// Returns the diameter whose wall area π·d·h equals the given area: area / (πh). A height
        /// of zero or below throws ArgumentException. Circumference computes π·d·h, so the two are
        /// inverses: area 5 at height 1.5 gives d ≈ 1.061, and multiplying back gives 5.
        /// </summary>
        public static double RequiredArea(double area, double height)
        {
            if (height <= 0.0)
            {
                throw new ArgumentException(Strings.aIy());
            }
            return area / (Math.PI * height);
        }

        public static double Circumference(double diameter, double height)
        {
            return Math.PI * diameter * height;
        }

        /// <summary>
        /// Returns how many units of unitSize cover total, rounded up. Subtracting 1e-12 before
        /// Math.Ceiling stops exact multiples from rounding up on floating-point noise, so 1.5 /
        /// 0.5 gives 3, not 4, while 1.7 / 0.5 = 3.4 gives 4. A non-positive unitSize throws
        /// ArgumentException, and a zero total gives 0.
        /// </summary>
        public static int CountRequired(double total, double unitSize)
        {
            if (unitSize <= 0.0)
            {
                throw new ArgumentException(Strings.aIZ());
            }
            return (int)Math.Ceiling(total / unitSize - 1E-12);
        }

        /// <summary>
        /// Chooses the profile entry with the smallest DepthValue whose DepthValue / 1000 reaches
        /// the required diameter, where required is the larger of diameter and minimum. A null list
        /// falls back to Standards.ProfileEntries, and OrderBy leaves the caller's list order as it
        /// was. A 1e-9 tolerance lets an entry equal to the requirement match despite rounding. The
        /// match is returned through Clone; with no large enough entry it returns null, which
        /// callers turn into a failed check or, in BuildDosedUnit, an omitted volume check.
        /// </summary>
        public static Standards.ProfileEntry SelectPipe(double diameter, IList<Standards.ProfileEntry> pipes = null, double? minimum = null)
        {
            IList<Standards.ProfileEntry> list = pipes ?? Standards.ProfileEntries;
            double required = diameter;
            if (minimum.HasValue)
            {
                required = Math.Max(required, minimum.Value);
            }
            foreach (Standards.ProfileEntry item in list.OrderBy((Standards.ProfileEntry entry) => entry.DepthValue))
            {
                if (item.DepthValue / 1000.0 >= required - 1E-09)
                {
                    return item.Clone();
                }
            }
            return null;
        }

        /// <summary>
        /// Derives masses and quantities from a daily flow and dose, each step dividing the
        /// previous one. Mass = flow / 1000 × dose / 1000, product = mass / productFraction,
        /// tablets = product × 1000 / tabletMass, solution = mass / solutionFraction, and solution
        /// volume = solution / density. For 1500 and dose 25 these are 0.0375, 0.0577, 0.288,
        /// 0.3125 and 0.260. DemandaMgL is dose minus targetResidual, e.g. 24.5.
        /// </summary>
        public static Dosagem BuildDosage(double dailyFlow, double dose, double productFraction = 0.65, double solutionFraction = 0.12, double tabletMass = 200.0, double density = 1.2, double targetResidual = 0.5)
        {
            double chlorineMass = dailyFlow / 1000.0 * dose / 1000.0;
            double productMass = chlorineMass / productFraction;
            double tablets = productMass * 1000.0 / tabletMass;
            double solutionMass = chlorineMass / solutionFraction;
            double solutionVolume = solutionMass / density;
            return new Dosagem
            {
                DApMgL = dose,
                CResAlvoMgL = targetResidual,
                DemandaMgL = dose - targetResidual,
                MClKgD = chlorineMass,
                FaCa = productFraction,
                MProdKgD = productMass,
                MTabG = tabletMass,
                NPastilhasD = tablets,
                FaNa = solutionFraction,
                MSolKgD = solutionMass,
                Rho = density,
                VSolLD = solutionVolume,
                ClassificacaoDose = Strings.aIz(),
                ClassificacaoResidual = Strings.aiA(),
                Aviso = Strings.aia()
            };
        }

        /// <summary>
        /// Builds every check the same way; ApplyLayout also uses it to replace an existing check
        /// while keeping its Reference.
        /// </summary>
        private static Check CreateCheck(string label, bool passed, string detail, string value, string reference)
        {
            return new Check
            {
                Label = label,
                Passed = passed,
                Detail = detail,
                Value = value,
                Reference = reference
            };
        }

        /// <summary>
        /// Sizes one or more identical cylindrical units from contributors, contribution, sludge
        /// contribution, temperature and cleaning interval. Detention comes from
        /// LookupFirstThreshold, using the per-unit flow when split and the total flow otherwise.
        /// Accumulation comes from LookupTupleValue and the unit volume from ComputeSplitCapacity.
        /// Height is then set, a diameter derived and the smallest ring of at least 1.1 chosen,
        /// followed by four checks: volume, diameter, height range and ring count. ApplyLayout
        /// later rewrites the ring count check, finding it by its label.
        /// </summary>
        public static Unidade BuildTankUnit(double contributors, double contribution, double sludgeContribution, double temperature, int cleaningInterval, double? usefulHeight = null, int? ringCount = null, double extraHeight = 0.0, double ringHeight = 0.5, IList<Standards.ProfileEntry> pipes = null, int unitCount = 1)
        {
            unitCount = Math.Max(1, unitCount);
            double totalFlow = Product(contributors, contribution);
            double contributorsPerUnit = contributors / (double)unitCount;
            double flowPerUnit = Product(contributorsPerUnit, contribution);
            double detentionTime = ((unitCount > 1) ? LookupFirstThreshold(flowPerUnit) : LookupFirstThreshold(totalFlow));
            double accumulationRate = LookupTupleValue(cleaningInterval, temperature);
            // The out parameter reassigns contributorsPerUnit with the same division done above,
            // so the premise text and FlowPerUnit show the value actually used for sizing.
            ComputeSplitCapacity(contributors, contribution, sludgeContribution, detentionTime, accumulationRate, unitCount, out var unitVolume, out contributorsPerUnit);
            double totalVolume = unitVolume * (double)unitCount;
            List<Assumption> premises = new List<Assumption>();
            if (unitCount > 1)
            {
                premises.Add(new Assumption
                {
                    Title = Strings.aiB(),
                    Text = string.Format(Invariant, Strings.aib(), contributorsPerUnit, unitVolume),
                    Source = Strings.aiC()
                });
            }
            // An explicit usefulHeight wins first; next comes a ring count, where height is what
            // is left of the rings after extraHeight; otherwise height is the lower limit from
            // LookupPairValues. Example for the ring branch: 4 rings of 0.5 with extraHeight 0.3
            // give depth 2.0 and height 1.7.
            double height;
            double totalDepth;
            int rings;
            if (usefulHeight.HasValue)
            {
                height = usefulHeight.Value;
                totalDepth = height + extraHeight;
                rings = CountRequired(totalDepth, ringHeight);
            }
            else if (ringCount.HasValue)
            {
                rings = ringCount.Value;
                totalDepth = (double)rings * ringHeight;
                height = totalDepth - extraHeight;
            }
            else
            {
                LookupPairValues(unitVolume, out var minimumHeight, out _);
                height = minimumHeight;
                totalDepth = height + extraHeight;
                rings = CountRequired(totalDepth, ringHeight);
            }
            // The diameter comes from the per-unit volume, not the total, because each parallel
            // unit is built alike.
            double diameter = PipeDiameter(unitVolume, height);
            // The 1.1 minimum makes even a small volume pick a ring of at least that size; the
            // diameter check below uses the same bound.
            Standards.ProfileEntry ring = SelectPipe(diameter, pipes, 1.1);
            LookupPairValues(unitVolume, out var heightMin, out var heightMax);
            List<Check> checks = new List<Check>();
            double? commercialDiameter = null;
            double? commercialVolume = null;
            string ringModel = null;
            // With no ring large enough, the volume check fails and the commercial values stay
            // null, so the diameter check below uses the computed diameter.
            if (ring == null)
            {
                checks.Add(CreateCheck(Strings.aic(), false, Strings.aaA(), string.Format(Invariant, Strings.aiD(), diameter), Strings.aid()));
            }
            else
            {
                commercialDiameter = ring.DepthValue / 1000.0;
                commercialVolume = CylinderVolume(commercialDiameter.Value, height);
                ringModel = ring.Name;
                // A 1e-6 tolerance keeps a ring that matches the required volume to within
                // rounding error from failing.
                bool volumeOk = commercialVolume >= unitVolume - 1E-06;
                checks.Add(CreateCheck(Strings.aic(), volumeOk, volumeOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aiE(), commercialVolume, volumeOk ? Strings.aaW() : Strings.aav(), unitVolume), Strings.aie()));
            }
            // Prefers the catalog diameter. The 1.099999999 bound is 1.1 minus a tolerance.
            double checkedDiameter = commercialDiameter ?? diameter;
            bool diameterOk = checkedDiameter >= 1.099999999;
            checks.Add(CreateCheck(Strings.aiF(), diameterOk, diameterOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aif(), checkedDiameter, diameterOk ? Strings.aaW() : Strings.aav()), Strings.aiG()));
            // The height must lie within the table range, with each end widened by 1e-9, so a
            // height taken straight from heightMin passes on the low side.
            bool heightOk = heightMin - 1E-09 <= height && height <= heightMax + 1E-09;
            checks.Add(CreateCheck(Strings.aBl(), heightOk, heightOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aig(), height, heightMin, heightMax, unitVolume), Strings.aiH()));
            // This check always passes. It records the ring count and ring height so ApplyLayout
            // can replace it by label once the final depths are known.
            checks.Add(CreateCheck(Strings.aih(), true, Strings.FN(), string.Format(Invariant, Strings.aiI(), rings, ringHeight), Strings.aii()));
            return new Unidade
            {
                Tipo = Strings.aHx(),
                Forma = Strings.aHs(),
                NUnidades = unitCount,
                LTotal = totalFlow,
                LPor = flowPerUnit,
                FlowPerUnit = contributorsPerUnit,
                Slope = contribution,
                LoadFactor = sludgeContribution,
                Velocity = detentionTime,
                Friction = accumulationRate,
                VTotal = totalVolume,
                VCalc = unitVolume,
                VCom = commercialVolume,
                HUtil = height,
                HMin = heightMin,
                HMax = heightMax,
                ExtraHeight = extraHeight,
                PTotal = totalDepth,
                HAnel = ringHeight,
                NAneis = rings,
                DintCalc = diameter,
                DintCom = commercialDiameter,
                ModeloAnel = ringModel,
                ParaleloModo = Strings.aiJ(),
                Verificacoes = checks,
                Premissas = premises
            };
        }

        /// <summary>
        /// Sizes a width-by-length unit with the same volume rule as BuildTankUnit: detention from
        /// the per-unit or total flow, accumulation from interval and temperature, and volume from
        /// ComputeSplitCapacity. Height is usefulHeight or the table minimum. The plan is solved
        /// from volume = ratio × width² × height, with the ratio held between 2 and 4. It is then
        /// adjusted for a minimum width of 0.8 and the ratio bounds, each adjustment is recorded in
        /// AvisosGeo, and geometry, height range and volume are checked.
        /// </summary>
        public static Unidade BuildRingUnit(double contributors, double contribution, double sludgeContribution, double temperature, int cleaningInterval, double? usefulHeight = null, double lengthRatio = 2.0, int unitCount = 1)
        {
            unitCount = Math.Max(1, unitCount);
            double totalFlow = Product(contributors, contribution);
            double contributorsPerUnit = contributors / (double)unitCount;
            double flowPerUnit = Product(contributorsPerUnit, contribution);
            double detentionTime = LookupFirstThreshold((unitCount > 1) ? flowPerUnit : totalFlow);
            double accumulationRate = LookupTupleValue(cleaningInterval, temperature);
            ComputeSplitCapacity(contributors, contribution, sludgeContribution, detentionTime, accumulationRate, unitCount, out var unitVolume, out contributorsPerUnit);
            double totalVolume = unitVolume * (double)unitCount;
            List<Assumption> premises = new List<Assumption>();
            if (unitCount > 1)
            {
                premises.Add(new Assumption
                {
                    Title = Strings.aiB(),
                    Text = string.Format(Invariant, Strings.aij(), unitVolume),
                    Source = Strings.aiC()
                });
            }
            LookupPairValues(unitVolume, out var heightMin, out var heightMax);
            double height = usefulHeight ?? heightMin;
            double volumeM3 = unitVolume / 1000.0;
            // Clamps lengthRatio into [2, 4] before solving, so a request of 1 is treated as 2 and
            // a request of 6 as 4.
            double ratio = Math.Max(2.0, Math.Min(4.0, lengthRatio));
            double width = Math.Sqrt(volumeM3 / (ratio * height));
            double length = ratio * width;
            List<string> warnings = new List<string>();
            // Widening to 0.8 keeps the volume by shortening the length, which can push the ratio
            // below 2. Example: a volume of 1.0 after dividing by 1000, at height 1.2 and ratio 2,
            // gives width 0.646. Width then becomes 0.8 and length 1.0 / 0.96 = 1.042, a ratio of
            // 1.30.
            if (width < 0.7999999990000001)
            {
                width = 0.8;
                length = volumeM3 / (width * height);
                warnings.Add(Strings.aiK());
            }
            double actualRatio = ((width > 0.0) ? (length / width) : 0.0);
            // A ratio below 2 is restored by lengthening to 2 × width, which enlarges the volume
            // beyond the requirement. In the example, length becomes 1.6 and the volume 0.8 × 1.6
            // × 1.2 × 1000 = 1536.
            if (actualRatio < 1.999999)
            {
                length = 2.0 * width;
                actualRatio = 2.0;
                warnings.Add(Strings.aik());
            }
            else if (actualRatio > 4.000001)
            {
                // A ratio above 4 is restored by widening to length / 4 (never below 0.8) and
                // setting length to 4 × width. This keeps the length unless the 0.8 floor governs,
                // in which case length grows to 3.2.
                width = Math.Max(0.8, length / 4.0);
                length = 4.0 * width;
                actualRatio = length / width;
                warnings.Add(Strings.aiL());
            }
            // The volume is recomputed from the final dimensions, so it reflects any enlargement
            // made above. The 0.001 tolerance in volumeOk is looser than the 1e-6 the cylindrical
            // builders use.
            double commercialVolume = width * length * height * 1000.0;
            bool geometryOk = width >= 0.7999999990000001 && 1.999999 <= actualRatio && actualRatio <= 4.000001;
            bool heightOk = heightMin - 1E-09 <= height && height <= heightMax + 1E-09;
            bool volumeOk = commercialVolume >= unitVolume - 0.001;
            List<Check> checks = new List<Check>
            {
                CreateCheck(Strings.aiF(), geometryOk, geometryOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.ail(), width, actualRatio, length), Strings.aiG()),
                CreateCheck(Strings.aBl(), heightOk, heightOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aiM(), height, heightMin, heightMax), Strings.aiH()),
                CreateCheck(Strings.aic(), volumeOk, volumeOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aim(), commercialVolume, volumeOk ? Strings.aaW() : Strings.aav(), unitVolume), Strings.aie())
            };
            return new Unidade
            {
                Tipo = Strings.aHx(),
                Forma = Strings.aHl(),
                NUnidades = unitCount,
                LTotal = totalFlow,
                LPor = flowPerUnit,
                FlowPerUnit = contributorsPerUnit,
                Slope = contribution,
                LoadFactor = sludgeContribution,
                Velocity = detentionTime,
                Friction = accumulationRate,
                VTotal = totalVolume,
                VCalc = unitVolume,
                VCom = commercialVolume,
                HUtil = height,
                HMin = heightMin,
                HMax = heightMax,
                Width = width,
                Comp = length,
                RLW = actualRatio,
                AvisosGeo = warnings,
                ParaleloModo = Strings.aiJ(),
                Verificacoes = checks,
                Premissas = premises
            };
        }

        /// <summary>
        /// Sizes a cylindrical unit whose volume is WeightedProduct of per-unit contributors,
        /// contribution, a factor from LookupRangeFactor and volumeFactor, optionally floored at
        /// 1000. Height is usefulHeight, else ring count × ring height − extraHeight, else the
        /// larger of bedHeight and 1.2. The resulting diameter picks a ring of at least 0.95. The
        /// checks cover provided volume, the 1000 minimum, a height of at least 1.2 and a
        /// falseBottom of at most 0.6.
        /// </summary>
        public static Unidade BuildFilterUnit(double contributors, double contribution, double temperature, double bedHeight = 1.2, double? usefulHeight = null, double falseBottom = 0.0, int? ringCount = null, double extraHeight = 0.0, double ringHeight = 0.5, IList<Standards.ProfileEntry> pipes = null, int unitCount = 1, bool applyMinimum = true, double volumeFactor = 1.6)
        {
            unitCount = Math.Max(1, unitCount);
            double totalFlow = Product(contributors, contribution);
            double contributorsPerUnit = contributors / (double)unitCount;
            double flowPerUnit = Product(contributorsPerUnit, contribution);
            double detentionTime = LookupRangeFactor((unitCount > 1) ? flowPerUnit : totalFlow, temperature);
            // grossVolume is kept so the minimum check can show both the raw and floored figures
            // and VuBruto can report the raw total. For example, 5 contributors × 150 × 0.5 × 1.6
            // = 600 is raised to 1000 when applyMinimum is true.
            double grossVolume = WeightedProduct(contributorsPerUnit, contribution, detentionTime, volumeFactor);
            double unitVolume = (applyMinimum ? Math.Max(grossVolume, 1000.0) : grossVolume);
            double totalVolume = unitVolume * (double)unitCount;
            double bed = bedHeight;
            double height;
            if (usefulHeight.HasValue)
            {
                height = usefulHeight.Value;
            }
            else if (ringCount.HasValue)
            {
                height = (double)ringCount.Value * ringHeight - extraHeight;
            }
            else
            {
                height = Math.Max(bed, 1.2);
            }
            double bottom = falseBottom;
            // Depth and ring count are derived from height in every branch, so in the ring-count
            // branch CountRequired gives back the requested count.
            double totalDepth = height + extraHeight;
            int rings = CountRequired(totalDepth, ringHeight);
            double diameter = PipeDiameter(unitVolume, height);
            Standards.ProfileEntry ring = SelectPipe(diameter, pipes, 0.95);
            List<Check> checks = new List<Check>();
            List<Assumption> premises = new List<Assumption>
            {
                new Assumption
                {
                    Title = Strings.aiN(),
                    Text = Strings.ain(),
                    Source = Strings.aHR()
                }
            };
            double? commercialDiameter = null;
            double? commercialVolume = null;
            string ringModel = null;
            if (ring == null)
            {
                // The message reports the larger of the computed diameter and 0.95 as the size
                // that was sought.
                checks.Add(CreateCheck(Strings.aiO(), false, Strings.aaA(), string.Format(Invariant, Strings.aio(), Math.Max(diameter, 0.95)), Strings.aid()));
            }
            else
            {
                commercialDiameter = ring.DepthValue / 1000.0;
                commercialVolume = CylinderVolume(commercialDiameter.Value, height);
                ringModel = ring.Name;
                bool volumeOk = commercialVolume >= unitVolume - 1E-06;
                checks.Add(CreateCheck(Strings.aiO(), volumeOk, volumeOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aiP(), commercialVolume, volumeOk ? Strings.aaW() : Strings.aav(), unitVolume), Strings.aie()));
            }
            // With applyMinimum true this check always passes. With it false, the check fails
            // whenever the raw volume is below 1000.
            bool minimumOk = unitVolume >= 999.999999;
            checks.Add(CreateCheck(Strings.aau(), minimumOk, minimumOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aip(), unitVolume, minimumOk ? Strings.aaW() : Strings.aav(), grossVolume), Strings.aiQ()));
            bool heightOk = height >= 1.1999999989999999;
            checks.Add(CreateCheck(Strings.aaM(), heightOk, heightOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aiq(), height, heightOk ? Strings.aaW() : Strings.aav()), Strings.aiR()));
            // falseBottom enters only this check and the HFundoFalso field; it changes neither
            // volume nor height.
            bool bottomOk = bottom <= 0.600000001;
            checks.Add(CreateCheck(Strings.air(), bottomOk, bottomOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aiS(), bottom, bottomOk ? Strings.ais() : Strings.UC()), Strings.aiT()));
            return new Unidade
            {
                Tipo = Strings.zB(),
                Forma = Strings.aHs(),
                NUnidades = unitCount,
                LTotal = totalFlow,
                LPor = flowPerUnit,
                Slope = contribution,
                Velocity = detentionTime,
                InletVelocity = volumeFactor,
                VuBruto = grossVolume * (double)unitCount,
                VTotal = totalVolume,
                VCalc = unitVolume,
                VCom = commercialVolume,
                HUtil = height,
                HLeito = bed,
                HFundoFalso = bottom,
                ExtraHeight = extraHeight,
                PTotal = totalDepth,
                HAnel = ringHeight,
                NAneis = rings,
                DintCalc = diameter,
                DintCom = commercialDiameter,
                ModeloAnel = ringModel,
                Verificacoes = checks,
                Premissas = premises
            };
        }

        /// <summary>
        /// Width-by-length counterpart of BuildFilterUnit. It uses the same weighted volume, always
        /// floored at 1000, at height usefulHeight or max(bedHeight, 1.2). Width solves volume =
        /// ratio × width² × height, and a non-positive ratio is replaced by 2. A width below
        /// minimumWidth is raised and the length shortened to keep the volume, without re-checking
        /// the ratio, so RLW can end below the requested ratio.
        /// </summary>
        public static Unidade BuildSlabUnit(double contributors, double contribution, double temperature, double bedHeight = 1.2, double? usefulHeight = null, double lengthRatio = 2.0, int unitCount = 1, double minimumWidth = 0.85, double volumeFactor = 1.6)
        {
            unitCount = Math.Max(1, unitCount);
            double totalFlow = Product(contributors, contribution);
            double contributorsPerUnit = contributors / (double)unitCount;
            double detentionTime = LookupRangeFactor((unitCount > 1) ? Product(contributorsPerUnit, contribution) : totalFlow, temperature);
            double unitVolume = Math.Max(WeightedProduct(contributorsPerUnit, contribution, detentionTime, volumeFactor), 1000.0);
            double height = usefulHeight ?? Math.Max(bedHeight, 1.2);
            double volumeM3 = unitVolume / 1000.0;
            double ratio = ((lengthRatio > 0.0) ? lengthRatio : 2.0);
            double width = Math.Sqrt(volumeM3 / (ratio * height));
            double length = ratio * width;
            // Example: volume 1000 at height 1.2 and ratio 2 gives width 0.645. That is raised to
            // 0.85, with length 1.0 / 1.02 = 0.980, so RLW is about 1.15.
            if (width < minimumWidth - 1E-09)
            {
                width = minimumWidth;
                length = volumeM3 / (width * height);
            }
            double commercialVolume = width * length * height * 1000.0;
            // These checks use the same bounds as BuildFilterUnit. For a positive height, the 1000
            // check and the width check pass by construction, since both values were forced up
            // above.
            List<Check> checks = new List<Check>
            {
                CreateCheck(Strings.aau(), unitVolume >= 999.999999, Strings.FN(), string.Format(Invariant, Strings.ait(), unitVolume), Strings.aiU()),
                CreateCheck(Strings.aaM(), height >= 1.1999999989999999, (height >= 1.1999999989999999) ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aiu(), height), Strings.aiV()),
                CreateCheck(Strings.aaB(), width >= minimumWidth - 1E-09, Strings.FN(), string.Format(Invariant, Strings.aiv(), width), Strings.aHR())
            };
            return new Unidade
            {
                Tipo = Strings.zB(),
                Forma = Strings.aHl(),
                NUnidades = unitCount,
                LTotal = totalFlow,
                LPor = totalFlow / (double)unitCount,
                Slope = contribution,
                Velocity = detentionTime,
                VTotal = unitVolume * (double)unitCount,
                VCalc = unitVolume,
                VCom = commercialVolume,
                HUtil = height,
                HLeito = bedHeight,
                Width = width,
                Comp = length,
                RLW = ((width > 0.0) ? (length / width) : 0.0),
                Verificacoes = checks,
                Premissas = new List<Assumption>
                {
                    new Assumption
                    {
                        Title = Strings.aiW(),
                        Text = Strings.aiw(),
                        Source = Strings.aHR()
                    }
                }
            };
        }

        /// <summary>
        /// Sizes a cylindrical infiltration unit by wall area. The total area is total flow divided
        /// by an infiltration rate and is split according to mode; each unit's ring diameter then
        /// solves π·d·h = area. The rate comes from infiltrationRateM3 × 1000 first, then
        /// infiltrationRate, then TemperatureFactor of percolationTime, and with none of them the
        /// method throws ArgumentException. The checks cover mode, provided area, a height of at
        /// most 3.5 together with clearance of at least 1.5, and spacing of at least 3.
        /// </summary>
        public static Unidade BuildDrainageUnit(double contributors, double contribution, double? infiltrationRate = null, double? percolationTime = null, double? infiltrationRateM3 = null, double usefulHeight = 1.5, int? ringCount = null, double extraHeight = 0.0, double ringHeight = 0.5, IList<Standards.ProfileEntry> pipes = null, int unitCount = 1, double? spacing = null, string mode = null, string justification = null, double? waterTableClearance = null)
        {
            // A null mode becomes the Strings.ags() value. Any mode other than the two matched
            // below is also rewritten to it, so Modo always ends as one of three values.
            mode = mode ?? Strings.ags();
            double totalFlow = Product(contributors, contribution);
            if (infiltrationRateM3.HasValue)
            {
                infiltrationRate = infiltrationRateM3.Value * 1000.0;
            }
            else if (!infiltrationRate.HasValue)
            {
                if (!percolationTime.HasValue)
                {
                    throw new ArgumentException(Strings.aiX());
                }
                infiltrationRate = TemperatureFactor(percolationTime.Value);
            }
            double rate = infiltrationRate.Value;
            // SafeRatio throws on a rate of zero or below, e.g. one from a negative
            // infiltrationRateM3.
            double totalArea = SafeRatio(totalFlow, rate);
            List<Assumption> premises = new List<Assumption>();
            List<string> pending = new List<string> { Standards.TertiaryLabel };
            List<Check> checks = new List<Check>();
            double areaPerUnit;
            double flowPerUnit;
            string modeText;
            bool modeOk;
            string modeDetail;
            string modeValue;
            // Builds three units, each sized for half the total area and flow, so the total area
            // provided is 1.5 times the requirement. The incoming unitCount is ignored here.
            if (mode == Strings.agU())
            {
                unitCount = 3;
                areaPerUnit = 0.5 * totalArea;
                flowPerUnit = 0.5 * totalFlow;
                modeText = Strings.agu();
                modeOk = true;
                modeDetail = Strings.FN();
                modeValue = Strings.aix();
            }
            else if (mode == Strings.agv())
            {
                // Splits equally over at least two units; e.g. 4 units each take 25 % of area and
                // flow. The mode check is marked not passed. A trimmed, non-empty justification is
                // appended to the value and recorded as a premise; otherwise a different suffix is
                // appended.
                unitCount = Math.Max(2, unitCount);
                areaPerUnit = totalArea / (double)unitCount;
                flowPerUnit = totalFlow / (double)unitCount;
                double percent = 100.0 / (double)unitCount;
                modeText = string.Format(Invariant, Strings.aiY(), unitCount, percent);
                modeOk = false;
                modeDetail = Strings.aBg();
                modeValue = string.Format(Invariant, Strings.aiy(), unitCount, percent);
                string reason = (justification ?? Strings.q()).Trim();
                if (reason.Length > 0)
                {
                    modeValue = modeValue + Strings.aiZ() + reason;
                    premises.Add(new Assumption
                    {
                        Title = Strings.aiz(),
                        Text = reason,
                        Source = Strings.aJA()
                    });
                }
                else
                {
                    modeValue += Strings.aJa();
                }
            }
            else
            {
                // In the default branch there are two units, each sized for the full area and
                // flow.
                mode = Strings.ags();
                unitCount = 2;
                areaPerUnit = totalArea;
                flowPerUnit = totalFlow;
                modeText = Strings.aJB();
                modeOk = true;
                modeDetail = Strings.FN();
                modeValue = Strings.aJb();
            }
            checks.Add(CreateCheck(Strings.aaX(), modeOk, modeDetail, modeValue, Strings.aJC()));
            // An explicit ring count sets depth and height; otherwise usefulHeight (1.5 by
            // default) sets them, and the ring count is rounded up.
            int rings;
            double height;
            double totalDepth;
            if (ringCount.HasValue)
            {
                rings = ringCount.Value;
                totalDepth = (double)rings * ringHeight;
                height = totalDepth - extraHeight;
            }
            else
            {
                height = usefulHeight;
                totalDepth = height + extraHeight;
                rings = CountRequired(totalDepth, ringHeight);
            }
            // RequiredArea turns the per-unit area into a diameter at this height, and SelectPipe
            // enforces a minimum of 1.0.
            double diameter = RequiredArea(areaPerUnit, height);
            Standards.ProfileEntry ring = SelectPipe(diameter, pipes, 1.0);
            double? commercialDiameter = null;
            double? commercialArea = null;
            string ringModel = null;
            if (ring == null)
            {
                checks.Add(CreateCheck(Strings.aaf(), false, Strings.aaA(), string.Format(Invariant, Strings.aJc(), Math.Max(diameter, 1.0)), Strings.aJD()));
            }
            else
            {
                commercialDiameter = ring.DepthValue / 1000.0;
                // The provided area is recomputed from the catalog diameter as π·d·h and compared
                // with the required area using a 1e-6 tolerance.
                commercialArea = Circumference(commercialDiameter.Value, height);
                ringModel = ring.Name;
                bool areaOk = commercialArea >= areaPerUnit - 1E-06;
                checks.Add(CreateCheck(Strings.aaf(), areaOk, areaOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJd(), commercialArea, areaOk ? Strings.aaW() : Strings.aav(), areaPerUnit), Strings.aJE()));
            }
            // Height and clearance share one check. When no clearance is given it defaults to 1.5,
            // which passes.
            bool heightOk = height <= 3.500000001;
            double clearance = waterTableClearance ?? 1.5;
            bool clearanceOk = clearance >= 1.499999999;
            checks.Add(CreateCheck(Strings.aaY(), heightOk && clearanceOk, (heightOk && clearanceOk) ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJe(), height, clearance), Strings.aJF()));
            // Every mode leaves unitCount at 2 or more, so this spacing check is always added.
            // Spacing defaults to 3.0, which passes.
            if (unitCount > 1)
            {
                double unitSpacing = spacing ?? 3.0;
                bool spacingOk = unitSpacing >= 2.999999999;
                checks.Add(CreateCheck(Strings.aBG(), spacingOk, spacingOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJf(), unitSpacing), Strings.aJG()));
            }
            return new Unidade
            {
                Tipo = Strings.agq(),
                Forma = Strings.aJg(),
                Destino = Strings.agq(),
                NUnidades = unitCount,
                Modo = mode,
                ModoTxt = modeText,
                LTotal = totalFlow,
                LPor = flowPerUnit,
                InfluentConcentration = rate,
                KPerc = percolationTime,
                ATotal = totalArea,
                ACalc = areaPerUnit,
                ACom = commercialArea,
                HUtil = height,
                ExtraHeight = extraHeight,
                PTotal = totalDepth,
                HAnel = ringHeight,
                NAneis = rings,
                DintCalc = diameter,
                DintCom = commercialDiameter,
                ModeloAnel = ringModel,
                Justificativa = justification,
                Verificacoes = checks,
                Premissas = premises,
                Pendencias = pending
            };
        }

        /// <summary>
        /// Sizes trenches by bottom and side area. The requirement is the flow divided by 1000,
        /// then by an absorption rate. Each metre of trench offers its width plus, unless
        /// bottomOnly is set, twice the side height. The absorption rate is used as given, or
        /// interpolated from RateTable at a minimum taken from percolationMinimum or 100 ×
        /// percolationTime; with none of the three the method throws ArgumentException. Mode splits
        /// the length into two or three trenches, and each trench into branches no longer than
        /// maxBranchLength.
        /// </summary>
        public static Unidade BuildTrenchUnit(double contributors, double contribution, double? percolationMinimum = null, double? percolationTime = null, double? absorptionRate = null, double trenchWidth = 0.8, double infiltrationHeight = 0.3, string mode = "2x100", double maxBranchLength = 30.0, double axisSpacing = 2.0, double waterTableClearance = 1.5, bool bottomOnly = false)
        {
            double totalFlow = Product(contributors, contribution);
            double flowM3 = totalFlow / 1000.0;
            List<Assumption> premises = new List<Assumption>();
            // When absorptionRate is supplied, minimum stays as percolationMinimum, possibly null,
            // and is only reported in KMinM.
            double? minimum = percolationMinimum;
            if (!absorptionRate.HasValue)
            {
                if (percolationMinimum.HasValue)
                {
                    minimum = percolationMinimum.Value;
                }
                else if (percolationTime.HasValue)
                {
                    // Deriving the minimum from percolationTime multiplies it by 100 and adds a
                    // premise.
                    minimum = 100.0 * percolationTime.Value;
                    premises.Add(new Assumption
                    {
                        Title = Strings.aJH(),
                        Text = Strings.aJh(),
                        Source = Strings.aJI()
                    });
                }
                else
                {
                    throw new ArgumentException(Strings.aJi());
                }
                absorptionRate = InterpolateCurve(minimum.Value);
            }
            double requiredArea = flowM3 / absorptionRate.Value;
            double width = trenchWidth;
            double sideHeight = infiltrationHeight;
            double areaPerMeter;
            if (bottomOnly)
            {
                areaPerMeter = width;
                premises.Add(new Assumption
                {
                    Title = Strings.aJJ(),
                    Text = Strings.aJj(),
                    Source = Strings.aHR()
                });
            }
            else
            {
                // Example: width 0.8 and side height 0.3 give 0.8 + 0.6 = 1.4 per metre, so a
                // required area of 14 needs a total length of 10.
                areaPerMeter = width + 2.0 * sideHeight;
            }
            double totalLength = ((areaPerMeter > 0.0) ? (requiredArea / areaPerMeter) : 0.0);
            string modeText;
            int trenchCount;
            double lengthEach;
            // The default mode string is compared with Strings.agU(). Anything not equal to it
            // takes the two-trench branch and has mode rewritten to Strings.ags(). Three trenches
            // each get half the length; two each get all of it.
            if (mode == Strings.agU())
            {
                trenchCount = 3;
                lengthEach = 0.5 * totalLength;
                modeText = Strings.aJK();
            }
            else
            {
                mode = Strings.ags();
                trenchCount = 2;
                lengthEach = totalLength;
                modeText = Strings.aJk();
            }
            premises.Add(new Assumption
            {
                Title = Strings.aJL(),
                Text = string.Format(Invariant, Strings.aJl(), width, sideHeight),
                Source = Strings.aHR()
            });
            // The branch count rounds lengthEach / maxBranchLength up with the same 1e-12
            // tolerance as CountRequired; e.g. 45 over 30 gives 1.5, so 2 branches of 22.5. A
            // non-positive maximum means one branch. A zero count keeps branchLength at lengthEach
            // instead of dividing by zero.
            int branchCount = ((maxBranchLength > 0.0) ? ((int)Math.Ceiling(lengthEach / maxBranchLength - 1E-12)) : 1);
            double branchLength = ((branchCount > 0) ? (lengthEach / (double)branchCount) : lengthEach);
            bool exceeds = lengthEach > maxBranchLength + 1E-09;
            // Axis spacing must be at least 2 and water-table clearance at least 1.5, each with a
            // 1e-9 tolerance. The mode check always passes and records the chosen text.
            List<Check> checks = new List<Check>
            {
                CreateCheck(Strings.aJM(), !exceeds || branchCount >= 1, exceeds ? Strings.aBg() : Strings.FN(), string.Format(Invariant, Strings.aJm(), lengthEach, branchCount, branchLength), Strings.aJN()),
                CreateCheck(Strings.aJn(), axisSpacing >= 1.999999999, (axisSpacing >= 1.999999999) ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJO(), axisSpacing), Strings.aJo()),
                CreateCheck(Strings.aJP(), waterTableClearance >= 1.499999999, (waterTableClearance >= 1.499999999) ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJp(), waterTableClearance), Strings.aJQ()),
                CreateCheck(Strings.aJq(), true, Strings.FN(), Strings.aJR() + modeText, Strings.aJr())
            };
            return new Unidade
            {
                Tipo = Strings.agR(),
                Forma = Strings.agR(),
                Destino = Strings.agR(),
                NUnidades = trenchCount,
                LTotal = totalFlow,
                LPor = totalFlow,
                FlowM3 = flowM3,
                KMinM = minimum,
                AirTemperature = absorptionRate,
                ANec = requiredArea,
                APorM = areaPerMeter,
                Width = width,
                HInf = sideHeight,
                SoFundo = bottomOnly,
                Modo = mode,
                ModoTxt = modeText,
                LengthPer100 = totalLength,
                LCada = lengthEach,
                NRamaisPorVala = branchCount,
                LRamal = branchLength,
                EixosM = axisSpacing,
                LencolM = waterTableClearance,
                Verificacoes = checks,
                Premissas = premises
            };
        }

        /// <summary>
        /// Sizes a cylindrical contact unit: the total volume is the flow passing in
        /// contactMinutes, from ResidenceTime, split evenly over the units. Height comes from a
        /// ring count or from usefulHeight, the diameter from PipeDiameter, and the ring is the
        /// smallest of at least 0.6. Dosage is computed for each unit's share of the flow, with the
        /// product and solution fractions, tablet mass and density passed as constants.
        /// </summary>
        public static Unidade BuildDosedUnit(double contributors, double contribution, double contactMinutes = 30.0, double usefulHeight = 0.5, int? ringCount = null, double extraHeight = 0.0, double ringHeight = 0.5, IList<Standards.ProfileEntry> pipes = null, int unitCount = 1, double? dose = null, bool treatedEffluent = true, double residual = 0.5)
        {
            unitCount = Math.Max(1, unitCount);
            double totalFlow = Product(contributors, contribution);
            double totalVolume = ResidenceTime(totalFlow, contactMinutes);
            double unitVolume = totalVolume / (double)unitCount;
            double height;
            double totalDepth;
            int rings;
            if (ringCount.HasValue)
            {
                rings = ringCount.Value;
                totalDepth = (double)rings * ringHeight;
                height = totalDepth - extraHeight;
            }
            else
            {
                height = usefulHeight;
                totalDepth = height + extraHeight;
                rings = CountRequired(totalDepth, ringHeight);
            }
            // A height of zero or below yields diameter 0 instead of letting PipeDiameter throw,
            // and the search then uses the 0.6 floor. CylinderVolume at such a height is zero or
            // negative, which fails the volume check whenever unitVolume is positive.
            double diameter = ((height > 0.0) ? PipeDiameter(unitVolume, height) : 0.0);
            double searchDiameter = Math.Max(diameter, 0.6);
            // SelectPipe gets no extra minimum, because the 0.6 floor is already in
            // searchDiameter.
            Standards.ProfileEntry ring = SelectPipe(searchDiameter, pipes, null);
            List<Assumption> premises = new List<Assumption>
            {
                new Assumption
                {
                    Title = Strings.aJS(),
                    Text = Strings.aJs(),
                    Source = Strings.aHR()
                }
            };
            double? commercialDiameter = null;
            double? commercialVolume = null;
            string ringModel = null;
            if (ring != null)
            {
                commercialDiameter = ring.DepthValue / 1000.0;
                commercialVolume = CylinderVolume(commercialDiameter.Value, height);
                ringModel = ring.Name;
            }
            bool contactOk = contactMinutes >= 29.999999999;
            List<Check> checks = new List<Check> { CreateCheck(Strings.aJT(), contactOk, contactOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJt(), contactMinutes, contactOk ? Strings.aaW() : Strings.aav(), unitVolume), Strings.aJU()) };
            // Unlike the other cylindrical builders, no failed check is added when no ring fits;
            // the volume check is simply absent.
            if (commercialVolume.HasValue)
            {
                bool volumeOk = commercialVolume >= unitVolume - 1E-06;
                checks.Add(CreateCheck(Strings.aJu(), volumeOk, volumeOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJV(), commercialVolume, volumeOk ? Strings.aaW() : Strings.aav(), unitVolume), Strings.aid()));
            }
            // When no dose is given it defaults to 25 for treated effluent and 45 otherwise.
            double appliedDose = dose ?? (treatedEffluent ? 25.0 : 45.0);
            Dosagem dosage = BuildDosage(totalFlow / (double)unitCount, appliedDose, 0.65, 0.12, 200.0, 1.2, residual);
            // The residual must be at least 0.5, less 1e-9. The last check always passes and
            // reports the daily mass, tablets and solution volume from the dosage.
            bool residualOk = residual >= 0.499999999;
            checks.Add(CreateCheck(Strings.aBh(), residualOk, residualOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJv(), residual, residualOk ? Strings.aaW() : Strings.aav()), Strings.aJW()));
            checks.Add(CreateCheck(Strings.aJw(), true, Strings.FN(), string.Format(Invariant, Strings.aJX(), dosage.MClKgD, dosage.NPastilhasD, dosage.VSolLD), Strings.aJx()));
            return new Unidade
            {
                Tipo = Strings.aHY(),
                Forma = Strings.aHs(),
                NUnidades = unitCount,
                LTotal = totalFlow,
                LPor = totalFlow / (double)unitCount,
                TMin = contactMinutes,
                VTotal = totalVolume,
                VCalc = unitVolume,
                VCom = commercialVolume,
                HUtil = height,
                ExtraHeight = extraHeight,
                PTotal = totalDepth,
                HAnel = ringHeight,
                NAneis = rings,
                DintCalc = diameter,
                DintCom = commercialDiameter,
                ModeloAnel = ringModel,
                Dosagem = dosage,
                Verificacoes = checks,
                Premissas = premises
            };
        }

        /// <summary>
        /// Width-by-length contact unit with the same volume and dosage rules as BuildDosedUnit.
        /// Width solves volume = ratio × width² × height and is raised to minimumWidth when
        /// smaller. Length is then recomputed to keep the volume, so for a positive height VCom
        /// equals VCalc and the final ratio may differ from lengthRatio.
        /// </summary>
        public static Unidade BuildDosedSlabUnit(double contributors, double contribution, double contactMinutes = 30.0, double usefulHeight = 0.5, double lengthRatio = 2.0, int unitCount = 1, double? dose = null, bool treatedEffluent = true, double residual = 0.5, double minimumWidth = 0.5)
        {
            unitCount = Math.Max(1, unitCount);
            double totalFlow = Product(contributors, contribution);
            double totalVolume = ResidenceTime(totalFlow, contactMinutes);
            double unitVolume = totalVolume / (double)unitCount;
            double height = usefulHeight;
            double volumeM3 = unitVolume / 1000.0;
            double ratio = lengthRatio;
            // A non-positive ratio × height would divide by zero or take a square root of a
            // negative, so width falls back to minimumWidth. Length is then 0 whenever width ×
            // height is not positive.
            double width = ((ratio * height > 0.0) ? Math.Sqrt(volumeM3 / (ratio * height)) : minimumWidth);
            // Example: 1500 per day over 30 minutes gives 31.25, i.e. 0.03125 after dividing by
            // 1000. At height 0.5 and ratio 2 the width is 0.177, raised to 0.5, and length
            // becomes 0.03125 / 0.25 = 0.125.
            if (width < minimumWidth)
            {
                width = minimumWidth;
            }
            double length = ((width * height > 0.0) ? (volumeM3 / (width * height)) : 0.0);
            double commercialVolume = width * length * height * 1000.0;
            double appliedDose = dose ?? (treatedEffluent ? 25.0 : 45.0);
            Dosagem dosage = BuildDosage(totalFlow / (double)unitCount, appliedDose, 0.65, 0.12, 200.0, 1.2, residual);
            bool contactOk = contactMinutes >= 29.999999999;
            return new Unidade
            {
                Tipo = Strings.aHY(),
                Forma = Strings.aHl(),
                NUnidades = unitCount,
                LTotal = totalFlow,
                LPor = totalFlow / (double)unitCount,
                TMin = contactMinutes,
                VTotal = totalVolume,
                VCalc = unitVolume,
                VCom = commercialVolume,
                HUtil = height,
                Width = width,
                Comp = length,
                Dosagem = dosage,
                Verificacoes = new List<Check>
                {
                    CreateCheck(Strings.aJT(), contactOk, contactOk ? Strings.FN() : Strings.aaA(), string.Format(Invariant, Strings.aJY(), contactMinutes, unitVolume), Strings.aJy()),
                    CreateCheck(Strings.aBh(), residual >= 0.499999999, Strings.FN(), Strings.aJZ(), Strings.aJz())
                },
                Premissas = new List<Assumption>
                {
                    new Assumption
                    {
                        Title = Strings.ajA(),
                        Text = Strings.aja(),
                        Source = Strings.aHR()
                    }
                }
            };
        }

        /// <summary>
        /// Sets the vertical layout of an already built unit from its inlet depth, writing depth,
        /// slab and ring fields and adding layout checks. Above the useful height it stacks the
        /// freeboard and, when the inlet is deeper than the freeboard, an extension up to the
        /// inlet. Rings are counted for the whole height and for height plus freeboard, and the
        /// difference is the extension rings. It overwrites the ExtraHeight and PTotal set by the
        /// builders, replaces the ring count check found by label, and adds checks for excavation,
        /// water-table clearance and height. A null unit is ignored.
        /// </summary>
        public static void ApplyLayout(Unidade unit, double inletDepth, double levelDrop, double ringHeight, double freeboard, double bottomSlab, double coverSlab, double maxExcavation, double? waterTable)
        {
            if (unit == null)
            {
                return;
            }
            // A unit without HUtil is laid out with zero useful height.
            double height = unit.HUtil ?? 0.0;
            double board = Math.Max(freeboard, 0.0);
            // Example: inlet 1.0, freeboard 0.3 and height 1.5 give aboveWater 1.0, extension 0.7
            // and a total of 2.5. With ring height 0.5 that is 5 rings, 4 of them useful (1.8 /
            // 0.5 = 3.6, rounded up to 4), and 1 extension ring.
            double aboveWater = Math.Max(board, Math.Max(0.0, inletDepth));
            double extension = Math.Max(0.0, aboveWater - board);
            double totalHeight = extension + board + height;
            // A ring height of zero or below skips CountRequired, which would throw, and leaves
            // all ring counts at 0.
            int rings = ((ringHeight > 0.0) ? CountRequired(totalHeight, ringHeight) : 0);
            int usefulRings = ((ringHeight > 0.0) ? CountRequired(height + board, ringHeight) : 0);
            int extensionRings = Math.Max(0, rings - usefulRings);
            // The outlet sits levelDrop below the inlet, with a negative drop ignored. BuildStage
            // uses it as the start depth for the next unit.
            double outletDepth = inletDepth + Math.Max(0.0, levelDrop);
            // Excavation = inlet + useful height + bottom slab, which is 2.6 in the example with a
            // slab of 0.1. The cover slab is stored but is not part of it.
            double excavation = inletDepth + height + Math.Max(0.0, bottomSlab);
            unit.ProfEntrada = inletDepth;
            unit.ProfSaida = outletDepth;
            unit.DesnivelES = levelDrop;
            unit.BordaLivre = board;
            unit.HProlongamento = extension;
            unit.ExtraHeight = board;
            unit.PTotal = totalHeight;
            unit.HTotalEquip = totalHeight;
            unit.ProfEscavacao = excavation;
            unit.HLajeFundo = bottomSlab;
            unit.HLajeTampa = coverSlab;
            unit.HAnel = ringHeight;
            unit.NAneis = rings;
            unit.NAneisUteis = usefulRings;
            unit.NAneisProlongamento = extensionRings;
            // Only BuildTankUnit adds a check with this label, so only such units get it rewritten
            // with the final counts. Other units are left as they are here.
            if (ringHeight > 0.0 && unit.Verificacoes != null)
            {
                int index = unit.Verificacoes.FindIndex((Check x) => x.Label == Strings.aih());
                if (index >= 0)
                {
                    unit.Verificacoes[index] = CreateCheck(Strings.aih(), true, Strings.FN(), string.Format(Invariant, Strings.ajB(), rings, ringHeight, totalHeight, usefulRings, extensionRings), unit.Verificacoes[index].Reference);
                }
            }
            // Plan area is circular from the catalog diameter when one exists, and rectangular
            // from width × length otherwise. With neither, APlanta keeps its previous value.
            if (unit.DintCom.HasValue)
            {
                unit.APlanta = Math.PI * Math.Pow(unit.DintCom.Value / 2.0, 2.0);
            }
            else if (unit.Width.HasValue && unit.Comp.HasValue)
            {
                unit.APlanta = unit.Width.Value * unit.Comp.Value;
            }
            // Both lists are created if null, so the additions below have somewhere to go.
            unit.Verificacoes = unit.Verificacoes ?? new List<Check>();
            unit.Premissas = unit.Premissas ?? new List<Assumption>();
            unit.Premissas.Add(new Assumption
            {
                Title = Strings.ajb(),
                Text = string.Format(Invariant, Strings.ajC(), inletDepth, board, extension, totalHeight, excavation, rings, usefulRings, extensionRings),
                Source = Strings.ajc()
            });
            // An excavation deeper than maxExcavation adds a failed check; within the limit
            // nothing is added.
            if (excavation > maxExcavation + 1E-09)
            {
                unit.Verificacoes.Add(CreateCheck(Strings.ajD(), false, Strings.aBg(), string.Format(Invariant, Strings.ajd(), excavation, maxExcavation), Strings.aHR()));
            }
            // Only units whose Tipo is Strings.agq() or Strings.agR(), the values
            // BuildDrainageUnit and BuildTrenchUnit set, get the clearance check. Clearance is
            // measured from the excavation bottom down to waterTable: a water table at 4.5 with
            // excavation 2.6 gives 1.9, which meets 1.5. LencolM is overwritten with waterTable.
            if (waterTable.HasValue && (unit.Tipo == Strings.agq() || unit.Tipo == Strings.agR()))
            {
                double bottomDepth = excavation;
                double clearance = waterTable.Value - bottomDepth;
                double requiredClearance = ((unit.Tipo == Strings.agR()) ? 1.5 : 1.5);
                bool clearanceOk = clearance + 1E-09 >= requiredClearance;
                unit.Verificacoes.Add(CreateCheck(Strings.ajE(), clearanceOk, clearanceOk ? Strings.FN() : Strings.aBg(), string.Format(Invariant, Strings.aje(), bottomDepth, waterTable.Value, clearance, requiredClearance), (unit.Tipo == Strings.agR()) ? Strings.ajf() : Strings.ajF()));
                unit.LencolM = waterTable;
            }
            // Units with Tipo Strings.agq() taller than 3.5 get an extra failed check, the same
            // bound BuildDrainageUnit checks.
            if (unit.Tipo == Strings.agq() && unit.HUtil.GetValueOrDefault() > 3.500000001)
            {
                unit.Verificacoes.Add(CreateCheck(Strings.ajG(), false, Strings.aBg(), string.Format(Invariant, Strings.ajg(), unit.HUtil), Strings.ajH()));
            }
        }

        /// <summary>
        /// Maps a unit key to its inlet-to-outlet drop: 0.1 for Strings.aHx() and Strings.zB(),
        /// 0.05 for Strings.aHY(), and 0 for any other string.
        /// </summary>
        private static double GetLevelDrop(string kind)
        {
            if (kind == Strings.aHx())
            {
                return 0.1;
            }
            if (kind == Strings.zB())
            {
                return 0.1;
            }
            if (kind == Strings.aHY())
            {
                return 0.05;
            }
            return 0.0;
        }

        /// <summary>
        /// Checks the license first, then resolves the catalog item named by Input.Name and fills a
        /// Context from that item and the input. It builds a Design2 with totals, per-line shares,
        /// a FlowResult and design-wide premises. It then calls BuildStage once per line, each time
        /// with demand divided by the line count, and exposes the first stage's units as Results.
        /// An ArgumentException from the lookups or builders, or a LicenseException, propagates to
        /// the caller.
        /// </summary>
        public static Design2 Design(DesignInput input)
        {
            Context context = default;
            context.Input = input;
            // ValidateEnvironment and EnsureLicensed run before any sizing. When primary keys
            // exist, the active license must also be present and verified, be no more than 60
            // seconds past its expiry, and carry a hardware id equal to this machine's fingerprint
            // (trimmed, lower-cased, compared ordinally). Otherwise LicenseException is thrown.
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            if (KeyStore.HasPrimaryKeys)
            {
                License license = LicenseManager.GetActiveLicense();
                if (license == null || !license.GetIsVerified() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > license.GetExpiresAtUnix() + 60 || !string.Equals(license.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    throw new LicenseException(Strings.II());
                }
            }
            Standards.CatalogItem item = FindCatalogItem(context.Input.Name);
            // Input.Phase supplies the demand. The catalog item's Price becomes the per-unit flow
            // and its Weight the sludge contribution passed to the tank builders. Its Limit is the
            // fallback for Headloss when Input.Capacity is null.
            double demand = context.Input.Phase;
            context.Flow = item.Price;
            context.Pressure = item.Weight;
            context.Headloss = context.Input.Capacity ?? item.Limit;
            // The builders receive Context.Height (Input.Hours) as temperature, Stage
            // (Input.Cycles) as the cleaning interval, and Length (Input.Efficiency) as the ring
            // height.
            context.Height = context.Input.Hours;
            context.Stage = context.Input.Cycles;
            context.Length = context.Input.Efficiency;
            // Without an input list, a new list is built from Clone of each default entry instead
            // of using Standards.ProfileEntries itself.
            List<Standards.ProfileEntry> pipes = context.Input.Pipes ?? Standards.ProfileEntries.Select((Standards.ProfileEntry entry) => entry.Clone()).ToList();
            context.Pipes = pipes;
            // Uses at least one line. With demand 20, per-unit flow 150 and 2 lines, the total
            // flow of 3000 becomes 10 contributors and 1500 per line.
            int lines = Math.Max(1, context.Input.Shifts);
            double totalFlow = Product(demand, context.Flow);
            // Null when Headloss has no value. The per-line share is then null too, and
            // BuildFlowResult skips its threshold comparison.
            double? totalVolume = ScaleByThousand(demand, context.Headloss);
            double demandPerLine = demand / (double)lines;
            double flowPerLine = totalFlow / (double)lines;
            double? volumePerLine = (totalVolume.HasValue ? (totalVolume.Value / (double)lines) : ((double?)null));
            Design2 design = new Design2
            {
                Pipe = item,
                Demand = demand,
                Capacity = context.Flow,
                Period = context.Pressure,
                Threshold = context.Headloss,
                Level = context.Height,
                Count = context.Stage,
                Distance = totalFlow,
                MaxDistance = totalVolume,
                Lines = lines,
                Speed = demandPerLine,
                Slope = flowPerLine,
                Limit = volumePerLine,
                Margin = context.Length,
                Rate = context.Input.Load,
                Reserve = context.Input.Factor,
                Region = Strings.aIV(),
                Standard = Strings.ajh(),
                Primary = BuildFlowResult(totalFlow, totalVolume),
                Basis = Standards.SecondaryLabel,
                Source = Standards.TertiaryLabel
            };
            // Secondary refers to the same FlowResult object as Primary, so a change made through
            // one is seen through the other.
            design.Secondary = design.Primary;
            design.Premises.Add(new Assumption
            {
                Title = Strings.agh(),
                Text = (context.Headloss.HasValue ? string.Format(Invariant, Strings.aji(), context.Headloss) : Strings.ajI()),
                Source = Strings.aHR()
            });
            design.Premises.Add(new Assumption
            {
                Title = Strings.ajJ(),
                Text = string.Format(Invariant, Strings.ajj(), lines),
                Source = Strings.ajK()
            });
            design.Premises.Add(new Assumption
            {
                Title = Strings.ajk(),
                Text = Standards.TertiaryLabel,
                Source = Strings.ajL()
            });
            design.Premises.Add(new Assumption
            {
                Title = Strings.ajl(),
                Text = string.Format(Invariant, Strings.ajM(), context.Input.Load, context.Input.Factor, context.Input.Rise),
                Source = Strings.ajm()
            });
            // The rate and the percolation time fall back to the Backup options when the
            // input-level values are null.
            double? infiltrationRate = context.Input.FlowRate ?? context.Input.Backup.Coefficient;
            double? percolationTime = context.Input.DepthLimit ?? context.Input.Backup.Span;
            // Chooses one of three texts. When both values exist and the rate is within 0.6 of
            // TemperatureFactor(percolation time), the first is used; e.g. 7.5 gives 49, so a rate
            // of 49.3 qualifies. When only the rate exists, or the two disagree, a text shows the
            // rate with either the formatted time or another string. With no rate, a third text is
            // used.
            string soilText = ((infiltrationRate.HasValue && percolationTime.HasValue && Math.Abs(infiltrationRate.Value - TemperatureFactor(percolationTime.Value)) < 0.6) ? string.Format(Invariant, Strings.ajN(), infiltrationRate, percolationTime) : (infiltrationRate.HasValue ? string.Format(Invariant, Strings.ajn(), infiltrationRate, percolationTime.HasValue ? (percolationTime.Value.ToString(Strings.Kq(), Invariant) + Strings.ajO()) : Strings.Dt()) : Strings.ajo()));
            design.Premises.Add(new Assumption
            {
                Title = Strings.ajP(),
                Text = soilText,
                Source = Strings.aHR()
            });
            // Every line gets an identical stage, because demandPerLine and context are the same
            // each time. Context is passed by ref, so the struct is not copied per call, and
            // BuildStage only reads it.
            for (int i = 0; i < lines; i++)
            {
                Stage stage = BuildStage(demandPerLine, ref context);
                stage.Index = i + 1;
                stage.Name = Strings.ajp() + (i + 1);
                design.Stages.Add(stage);
            }
            // Results points to the first stage's dictionary instead of merging the stages.
            // Because lines is at least 1, a stage always exists here.
            if (design.Stages.Count > 0)
            {
                design.Results = design.Stages[0].Units;
            }
            return design;
        }

        /// <summary>
        /// Builds up to four units for one line, each only when its UnitOptions is active, then
        /// lays them out in a constant order so each inlet sits below the previous outlet. The
        /// Strings.aHl() kind selects the width-by-length builder, and any other kind the
        /// cylindrical one. Options fields are passed by position: Ratio becomes extraHeight, Width
        /// the false bottom, Alpha the dose, Beta the residual, Gamma the contact minutes and
        /// Sealed the treated-effluent flag. context.Length is the ring height throughout.
        /// </summary>
        private static Stage BuildStage(double contributors, ref Context context)
        {
            Dictionary<string, Unidade> units = new Dictionary<string, Unidade>();
            UnitOptions tankOptions = context.Input.Channel;
            if (tankOptions.Active)
            {
                if (tankOptions.Kind == Strings.aHl())
                {
                    units[Strings.aHx()] = BuildRingUnit(contributors, context.Flow, context.Pressure, context.Height, context.Stage, tankOptions.Height, tankOptions.Depth ?? 2.0, tankOptions.Repeats);
                }
                else
                {
                    units[Strings.aHx()] = BuildTankUnit(contributors, context.Flow, context.Pressure, context.Height, context.Stage, tankOptions.Height, tankOptions.Ring, tankOptions.Ratio ?? 0.0, context.Length, context.Pipes, tankOptions.Repeats);
                }
            }
            UnitOptions filterOptions = context.Input.Tank;
            if (filterOptions.Active)
            {
                if (filterOptions.Kind == Strings.aHl())
                {
                    units[Strings.zB()] = BuildSlabUnit(contributors, context.Flow, context.Height, filterOptions.Factor ?? 1.2, filterOptions.Height, filterOptions.Depth ?? 2.0, filterOptions.Repeats, 0.85, 1.6);
                }
                else
                {
                    units[Strings.zB()] = BuildFilterUnit(contributors, context.Flow, context.Height, filterOptions.Factor ?? 1.2, filterOptions.Height, filterOptions.Width ?? 0.0, filterOptions.Ring, filterOptions.Ratio ?? 0.0, context.Length, context.Pipes, filterOptions.Repeats, filterOptions.UseDefault, 1.6);
                }
            }
            UnitOptions disinfectionOptions = context.Input.Pump;
            if (disinfectionOptions.Active)
            {
                if (disinfectionOptions.Kind == Strings.aHl())
                {
                    units[Strings.aHY()] = BuildDosedSlabUnit(contributors, context.Flow, disinfectionOptions.Gamma ?? 30.0, disinfectionOptions.Height ?? 0.5, disinfectionOptions.Depth ?? 2.0, disinfectionOptions.Repeats, disinfectionOptions.Alpha, disinfectionOptions.Sealed, disinfectionOptions.Beta ?? 0.5, 0.5);
                }
                else
                {
                    units[Strings.aHY()] = BuildDosedUnit(contributors, context.Flow, disinfectionOptions.Gamma ?? 30.0, disinfectionOptions.Height ?? 0.5, disinfectionOptions.Ring, disinfectionOptions.Ratio ?? 0.0, context.Length, context.Pipes, disinfectionOptions.Repeats, disinfectionOptions.Alpha, disinfectionOptions.Sealed, disinfectionOptions.Beta ?? 0.5);
                }
            }
            UnitOptions disposalOptions = context.Input.Backup;
            if (disposalOptions.Active)
            {
                // The category defaults to Strings.agq(). Strings.agR() picks BuildTrenchUnit;
                // anything else picks BuildDrainageUnit. Coefficient and Span fall back to the
                // input-level FlowRate and DepthLimit.
                string category = disposalOptions.Category ?? Strings.agq();
                double? infiltrationRate = disposalOptions.Coefficient ?? context.Input.FlowRate;
                double? percolationTime = disposalOptions.Span ?? context.Input.DepthLimit;
                if (category == Strings.agR())
                {
                    // Trench arguments: Cover is the percolation minimum, Offset a direct
                    // absorption rate, Reduction the width, and Variant the side height. Reach is
                    // the maximum branch length, Shift the axis spacing, Limit2 the water-table
                    // clearance and Enabled the bottom-only flag.
                    units[Strings.aHZ()] = BuildTrenchUnit(contributors, context.Flow, disposalOptions.Cover, disposalOptions.Span ?? percolationTime, disposalOptions.Offset, disposalOptions.Reduction ?? 0.8, disposalOptions.Variant ?? 0.3, disposalOptions.Option ?? Strings.ags(), disposalOptions.Reach ?? 30.0, disposalOptions.Shift ?? 2.0, disposalOptions.Limit2 ?? 1.5, disposalOptions.Enabled);
                }
                else
                {
                    // Drainage arguments: Load is infiltrationRateM3, which after × 1000 overrides
                    // the other rates; Module is the justification and Limit2 the clearance.
                    units[Strings.aHZ()] = BuildDrainageUnit(contributors, context.Flow, infiltrationRate, percolationTime, disposalOptions.Load, disposalOptions.Height ?? 1.5, disposalOptions.Ring, disposalOptions.Ratio ?? 0.0, context.Length, context.Pipes, disposalOptions.Repeats, disposalOptions.Spacing, disposalOptions.Option ?? Strings.ags(), disposalOptions.Module, disposalOptions.Limit2);
                }
            }
            // Layout starts at Input.Load. Input.Factor, never below 0, is added between
            // consecutive units.
            double depth = context.Input.Load;
            double spacing = Math.Max(0.0, context.Input.Factor);
            bool first = true;
            // The order is constant, whatever the dictionary insertion order. Missing units are
            // skipped without adding spacing.
            string[] order = new string[4]
            {
                Strings.aHx(),
                Strings.zB(),
                Strings.aHY(),
                Strings.aHZ()
            };
            foreach (string key in order)
            {
                if (!units.ContainsKey(key))
                {
                    continue;
                }
                Unidade unit = units[key];
                if (!first)
                {
                    depth += spacing;
                }
                // The unit under the Strings.aHZ() key takes its drop from its Tipo instead of
                // from the key.
                double levelDrop = GetLevelDrop((key == Strings.aHZ()) ? (unit.Tipo ?? Strings.agq()) : key);
                // Rise, Fall, Reserve, Cushion and Tolerance are passed as freeboard, bottom slab,
                // cover slab, maximum excavation and water table.
                ApplyLayout(unit, depth, levelDrop, context.Length, context.Input.Rise, context.Input.Fall, context.Input.Reserve, context.Input.Cushion, context.Input.Tolerance);
                // The outer diameter comes from the profile entry with the same name, with
                // WidthValue divided by 1000 as DepthValue is.
                if (unit.ModeloAnel != null)
                {
                    foreach (Standards.ProfileEntry entry in context.Pipes)
                    {
                        if (entry.Name == unit.ModeloAnel)
                        {
                            unit.DextCom = entry.WidthValue / 1000.0;
                            break;
                        }
                    }
                }
                // ApplyLayout always sets ProfSaida for a non-null unit; the fallback only adds
                // the drop. Example: Load 1.0 and Factor 0.02 put the first unit at 1.0 → 1.1
                // (drop 0.1) and the second at 1.12 → 1.22. The third then runs 1.24 → 1.29 and
                // the fourth starts at 1.31.
                depth = unit.ProfSaida ?? (depth + levelDrop);
                first = false;
            }
            // Flow holds the line's contributors, Height their product with the per-unit flow, and
            // Volume the scaled figure, which is null when Headloss is null.
            return new Stage
            {
                Flow = contributors,
                Height = Product(contributors, context.Flow),
                Volume = ScaleByThousand(contributors, context.Headloss),
                Units = units
            };
        }

        /// <summary>
        /// One pass/fail line in a unit's results, with formatted text in Detail and Value.
        /// ApplyLayout finds a check by Label and rewrites the first match.
        /// </summary>
        public sealed class Check
        {
            public string Label;
            public string Detail;
            public string Value;
            public string Reference;
            public bool Passed;
        }

        /// <summary>
        /// A premise shown with a unit or a design, as title, text and source strings.
        /// </summary>
        public sealed class Assumption
        {
            public string Title;
            public string Text;
            public string Source;
            public bool Applied;
        }

        /// <summary>
        /// Result record shared by all builders. Each builder fills only the fields its shape and
        /// kind use and leaves the rest null or default. ApplyLayout later fills the depth, slab
        /// and ring-layout fields.
        /// </summary>
        public sealed class Unidade
        {
            public string Tipo;
            public string Forma;
            public int NUnidades;
            public double? LTotal, LPor, FlowPerUnit, Slope, LoadFactor, Velocity, Friction;
            public double? VTotal, VCalc, VCom, VuBruto;
            public double? HUtil, HMin, HMax, HLeito, HFundoFalso, ExtraHeight, PTotal;
            public double? HAnel, DintCalc, DintCom;
            public double? Width, Comp, RLW;
            public double? InfluentConcentration, KPerc, ATotal, ACalc, ACom;
            public double? FlowM3, KMinM, AirTemperature, ANec, APorM, HInf, LengthPer100, LCada, LRamal, EixosM, LencolM;
            public int? NRamaisPorVala;
            public bool SoFundo;
            public double? InletVelocity;
            public double? TMin;
            public Dosagem Dosagem;
            /// <summary>
            /// The lists start empty so additions need no null check. Builders usually assign their
            /// own lists over them.
            /// </summary>
            public List<Check> Verificacoes = new List<Check>();
            public List<Assumption> Premissas = new List<Assumption>();
            public List<string> Pendencias = new List<string>();
            public string Justificativa;
            public string Destino;
            public string Modo;
            public string ModoTxt;
            public string ModeloAnel;
            /// <summary>
            /// Holds the builder's ring count until ApplyLayout replaces it with the count for the
            /// full laid-out height.
            /// </summary>
            public int NAneis;
            public string ParaleloModo;
            public List<string> AvisosGeo = new List<string>();
            public double? ProfEntrada, ProfSaida, DesnivelES, BordaLivre, HProlongamento, HTotalEquip, ProfEscavacao;
            public double? APlanta, HLajeFundo, HLajeTampa, DextCom;
            public int? NAneisUteis, NAneisProlongamento;
        }

        /// <summary>
        /// Output of BuildDosage, holding the inputs and each quantity derived from them.
        /// </summary>
        public sealed class Dosagem
        {
            public double DApMgL, CResAlvoMgL, DemandaMgL, MClKgD, FaCa, MProdKgD, MTabG, NPastilhasD,
                FaNa, MSolKgD, Rho, VSolLD;
            public string ClassificacaoDose, ClassificacaoResidual, Aviso;
        }

        /// <summary>
        /// Output of BuildFlowResult. UpperLimit and LowerLimit always hold 12000 and 3.8, the
        /// bounds used in its comparisons.
        /// </summary>
        public sealed class FlowResult
        {
            public bool Valid;
            public bool Flagged;
            public double FlowRate, FlowRateLiters;
            public double? Threshold;
            public double UpperLimit, LowerLimit;
            public string Status;
            public string Message;
            public string Guidance;
            public string Recommendation;
            public string Code;
        }

        /// <summary>
        /// One parallel line of the design, with its units keyed by the same strings BuildStage
        /// uses for ordering.
        /// </summary>
        public sealed class Stage
        {
            public int Index;
            public string Name;
            public double Flow;
            public double Height;
            public double? Volume;
            public Dictionary<string, Unidade> Units = new Dictionary<string, Unidade>();
        }

        /// <summary>
        /// Design output. Distance holds the total flow and MaxDistance the scaled total; Speed,
        /// Slope and Limit hold the per-line demand, flow and scaled volume. Premises and Stages
        /// start empty and are filled by Design.
        /// </summary>
        public sealed class Design2
        {
            public Standards.CatalogItem Pipe;
            public double Demand;
            public double Capacity;
            public double Period;
            public double? Threshold;
            public double Level;
            public int Count;
            public double Distance;
            public double? MaxDistance;
            public int Lines;
            public double Speed;
            public double Slope;
            public double? Limit;
            public double Margin;
            public double Rate;
            public double Reserve;
            public string Region;
            public string Standard;
            public string Basis;
            public string Source;
            public FlowResult Primary;
            public FlowResult Secondary;
            public Dictionary<string, Unidade> Results = new Dictionary<string, Unidade>();
            public List<Stage> Stages = new List<Stage>();
            public List<Assumption> Premises = new List<Assumption>();
        }

        /// <summary>
        /// Per-unit switches and overrides read by BuildStage. By default a unit is active, of the
        /// Strings.aHs() kind, single, with UseDefault and Sealed true. Which numeric field becomes
        /// which builder argument depends on the unit, as BuildStage passes them.
        /// </summary>
        public sealed class UnitOptions
        {
            public bool Active = true;
            public string Kind = Strings.aHs();
            public double? Height;
            public int Repeats = 1;
            public double? Factor, Width, Ratio, Depth, Alpha, Beta, Gamma;
            public int? Ring;
            public bool UseDefault = true;
            public bool Sealed = true;
            public string Category = Strings.agq();
            public string Option = Strings.ags();
            public string Module;
            public double? Coefficient, Span, Load, Cover, Offset, Reduction, Variant, Reach, Shift, Limit2, Spacing;
            public bool Enabled;
        }

        /// <summary>
        /// Design input defaults: demand 20, Hours 18, Cycles 1, Efficiency 0.5 used as ring
        /// height, and one line. All four units are active, and the Backup options use two units at
        /// height 1.5. The layout values cover start depth, spacing, freeboard, slabs and a maximum
        /// excavation of 4.5.
        /// </summary>
        public sealed class DesignInput
        {
            public string Name = Strings.aKe();
            public int Phase = 20;
            public double Hours = 18.0;
            public int Cycles = 1;
            public double? Capacity;
            public double Efficiency = 0.5;
            public int Shifts = 1;
            public double? FlowRate, DepthLimit;
            public List<Standards.ProfileEntry> Pipes;
            public UnitOptions Channel = new UnitOptions();
            public UnitOptions Tank = new UnitOptions();
            public UnitOptions Pump = new UnitOptions
            {
                Active = true
            };
            public UnitOptions Backup = new UnitOptions
            {
                Repeats = 2,
                Height = 1.5
            };
            public double Load = 1.0;
            public double Factor = 0.02;
            public double Rise = 0.3, Fall = 0.1, Reserve = 0.1;
            public double Cushion = 4.5;
            public double? Tolerance;
        }

        /// <summary>
        /// Values resolved once in Design and read by BuildStage. Flow is the per-unit
        /// contribution, Pressure the sludge contribution, Height the temperature, Stage the
        /// cleaning interval, Length the ring height and Headloss the optional volume figure.
        /// </summary>
        private struct Context
        {
            public DesignInput Input;
            public double Flow;
            public double Pressure;
            public double Height;
            public int Stage;
            public double Length;
            public List<Standards.ProfileEntry> Pipes;
            public double? Headloss;
        }
    }
}
