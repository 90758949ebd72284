/*
 * Fits a linear expression to a column formula's response and builds chart settings for a part
 * drawing out of sectors and marker series. FitResponse evaluates the formula at fixed sample
 * points on cloned contexts and solves a least-squares line or plane. It keeps the first rounded
 * fit that reproduces every sample, checks it against the expected value at the real context, and
 * returns it as a Quantity expression. BuildDrawing reads size variables from the context and adds
 * a body, two end blocks, a void envelope, a stem and a head assembly through the CreateShape,
 * CreateSurface and CreateBlock factories, then adds end markers or dimension pairs.
 * AddRotatedPart places an oriented part plus a slightly longer void envelope, with ComputeAngle
 * supplying its rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2
{
    /// <summary>
    /// Returns null when any sample is not applicable, evaluation throws, the system is singular,
    /// no rounding fits, both slopes vanish, the fit misses expected by more than 0.08 at the real
    /// context, or the result has no variable term.
    /// </summary>
    internal static Quantity? FitResponse(ComponentType type, ColumnFormula formula, EvaluationContext context, double expected)
    {
        // A non-empty Hint switches to a two-variable fit over Value and Weight. Otherwise only
        // Value varies, and Weight keeps whatever the clone carries.
        bool twoVariables = type.Hint.Length != 0;
        // Fixed (value, weight) grids. The one-variable grid has seven distinct values, so the
        // slope denominator below cannot be zero.
        var samples = twoVariables
            ? new (double, double)[]
            {
                (25, 20), (50, 20), (50, 40), (100, 50), (100, 75), (150, 100), (75, 75), (32, 25)
            }
            : new (double, double)[]
            {
                (20, 0), (25, 0), (32, 0), (50, 0), (75, 0), (100, 0), (150, 0)
            };
        var points = new List<(double, double, double)>();
        double coefficientX;
        double coefficientY;
        double constant;
        double value;
        double weight;
        EvaluationContext sample;
        double evaluated;
        foreach (var pair in samples)
        {
            value = pair.Item1;
            weight = pair.Item2;
            // Each sample sets Value, and Weight if used, on a fresh clone rather than on context
            // itself.
            sample = context.Clone();
            sample.Value = value;
            if (twoVariables)
            {
                sample.Weight = weight;
            }
            // One inapplicable sample aborts the whole fit, so a fit is never made from part of
            // the grid.
            if (!formula.IsApplicable(sample))
            {
                Quantity? result = null;
                return result;
            }
            // The bare catch turns an exception of any type from Evaluate into a null result.
            try
            {
                evaluated = formula.Evaluate(sample);
            }
            catch
            {
                Quantity? result = null;
                return result;
            }
            // Points hold (value, weight, result). Weight is stored as 0 in the one-variable case,
            // so LineFit sees a zero Y term there.
            points.Add((value, twoVariables ? weight : 0.0, evaluated));
        }
        // coefficientY stays 0 for the one-variable fit and is overwritten only by the
        // two-variable solve.
        coefficientY = 0.0;
        if (!twoVariables)
        {
            double n = points.Count;
            double sumX = points.Sum(static (anon) => anon.Item1);
            double sumY = points.Sum(static (anon) => anon.Item3);
            double sumXX = points.Sum(static (anon) => anon.Item1 * anon.Item1);
            double sumXY = points.Sum(static (anon) => anon.Item1 * anon.Item3);
            // Ordinary least-squares slope and intercept. Example: results of 2x + 1 at the seven
            // values give a slope of exactly 2 and a constant of 1.
            coefficientX = (n * sumXY - sumX * sumY) / (n * sumXX - sumX * sumX);
            constant = (sumY - coefficientX * sumX) / n;
        }
        else
        {
            // Augmented 3×4 normal-equation matrix. The left block accumulates row·rowᵀ for row
            // (value, weight, 1), and the last column accumulates row·result.
            var matrix = new double[3, 4];
            foreach (var point in points)
            {
                var row = new double[]
                {
                    point.Item1,
                    point.Item2,
                    1.0
                };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        ref var cell = ref matrix[i, j];
                        cell += row[i] * row[j];
                    }
                    ref var rhs = ref matrix[i, 3];
                    rhs += row[i] * point.Item3;
                }
            }
            // Gauss-Jordan elimination with partial pivoting. Each column takes the row with the
            // largest magnitude at or below the diagonal, swaps it up, then clears that column in
            // every other row, leaving only the diagonal.
            for (int col = 0; col < 3; col++)
            {
                int pivotRow = col;
                for (int r = col + 1; r < 3; r++)
                {
                    if (Math.Abs(matrix[r, col]) > Math.Abs(matrix[pivotRow, col]))
                    {
                        pivotRow = r;
                    }
                }
                for (int k = 0; k < 4; k++)
                {
                    double swap = matrix[col, k];
                    matrix[col, k] = matrix[pivotRow, k];
                    matrix[pivotRow, k] = swap;
                }
                // A pivot under 1E-12 after the swap means the points cannot separate the three
                // unknowns, so no fit is returned.
                if (Math.Abs(matrix[col, col]) < 1E-12)
                {
                    return null;
                }
                for (int r = 0; r < 3; r++)
                {
                    if (r == col)
                    {
                        continue;
                    }
                    double factor = matrix[r, col] / matrix[col, col];
                    for (int k = 0; k < 4; k++)
                    {
                        ref var target = ref matrix[r, k];
                        target -= factor * matrix[col, k];
                    }
                }
            }
            // After full elimination each row has one nonzero coefficient, so each unknown is its
            // right-hand side divided by its diagonal entry.
            coefficientX = matrix[0, 3] / matrix[0, 0];
            coefficientY = matrix[1, 3] / matrix[1, 1];
            constant = matrix[2, 3] / matrix[2, 2];
        }
        bool found = false;
        double rawX = coefficientX;
        double rawY = coefficientY;
        double rawConstant = constant;
        // Roundings are tried in order as (coefficient digits, constant digits), and the first
        // that keeps every point within LineFit's tolerance wins. Example: a raw slope of 1.9996
        // and a constant of 0.97 become 2.00 and 1 under (2, 0), and they are kept if all points
        // still pass.
        var precisions = new[]
        {
            (2, 0),
            (2, 1),
            (3, 1),
            (4, 2)
        };
        foreach (var precision in precisions)
        {
            int coefficientDigits = precision.Item1;
            int constantDigits = precision.Item2;
            var fit = new LineFit
            {
                CoefficientX = Math.Round(rawX, coefficientDigits),
                CoefficientY = Math.Round(rawY, coefficientDigits),
                Constant = Math.Round(rawConstant, constantDigits),
            };
            if (points.All(fit.WithinTolerance))
            {
                coefficientX = fit.CoefficientX;
                coefficientY = fit.CoefficientY;
                constant = fit.Constant;
                found = true;
                break;
            }
        }
        if (!found)
        {
            return null;
        }
        // A fit whose slopes are both near zero describes a constant and is rejected.
        if (Math.Abs(coefficientX) < 1E-06 && Math.Abs(coefficientY) < 1E-06)
        {
            return null;
        }
        // In the two-variable case the Weight term falls back to Value when the context's Weight
        // is zero or negative.
        double weightTerm = (twoVariables ? ((context.Weight > 0.0) ? context.Weight : context.Value) : 0.0);
        // The rounded fit must reproduce expected at the real context within 0.08. Example: slope
        // 2, constant 1 and Value 10 give 21, so expected must lie between 20.92 and 21.08.
        if (Math.Abs(coefficientX * context.Value + coefficientY * weightTerm + constant - expected) > 0.08)
        {
            return null;
        }
        // Terms whose coefficient is under 1E-06 are left out, so a one-variable fit never gains a
        // Weight term.
        Quantity expression = Quantity.FromNumber(0.0);
        if (Math.Abs(coefficientX) >= 1E-06)
        {
            expression = BuildAmount(context) * (Quantity)coefficientX;
        }
        if (Math.Abs(coefficientY) >= 1E-06)
        {
            expression += new Quantity(weightTerm, Resources.Strings.CGM()) * (Quantity)coefficientY;
        }
        // A negative constant is subtracted as its positive magnitude. Constants within 1E-09 of
        // zero are dropped.
        if (constant > 1E-09)
        {
            expression += (Quantity)constant;
        }
        else if (constant < -1E-09)
        {
            expression -= (Quantity)(0.0 - constant);
        }
        // Only an expression that still depends on a variable is returned. A constant result gives
        // null.
        if (!expression.IsConstant)
        {
            return expression;
        }
        return null;
    }

    /// <summary>
    /// Closes matching sectors, hides every series and appends one tag to settings.
    /// </summary>
    internal static void ResetVisibility(ChartSettings settings)
    {
        // Keys come from sectors that IsSuffixedCategory accepts, passed through
        // TrimLastFiveChars. The set compares ignoring case.
        var baseKeys = new HashSet<string>(from sector in settings.Sectors
                                     where CachedDelegates.Instance.IsSuffixedCategory(sector)
                                     select CachedDelegates.Instance.TrimLastFiveChars(sector), StringComparer.OrdinalIgnoreCase);
        foreach (var sector in settings.Sectors)
        {
            // Void sectors keep their IsOpen state even when their key is in the set.
            if (!sector.IsVoid && baseKeys.Contains(sector.Key))
            {
                sector.IsOpen = false;
            }
        }
        foreach (var series in settings.Series)
        {
            series.IsShown = false;
        }
        settings.Tags.Add(Resources.Strings.CGo());
    }

    /// <summary>
    /// Sets MinValue, MaxValue and StepSize each as the largest of one panel value minus the
    /// smallest of another, rounded to one decimal, over panels from a freshly built model.
    /// </summary>
    private static void ApplyExtents(this ChartSettings settings, ChartSettings source)
    {
        var panels = ShapeBuilder.BuildModelCore(settings).Panels.Where(CachedDelegates.Instance.IsNotFlaggedSegment).ToList();
        // Max and Min throw on an empty sequence, so with no panels left after filtering the three
        // extents stay as they were.
        if (panels.Count == 0)
        {
            return;
        }
        settings.MinValue = Math.Round(panels.Max(CachedDelegates.Instance.GetDLowerValue) - panels.Min(CachedDelegates.Instance.GetTotLowerValue), 1);
        settings.MaxValue = Math.Round(panels.Max(CachedDelegates.Instance.GetDUpperValue) - panels.Min(CachedDelegates.Instance.GetTotUpperValue), 1);
        settings.StepSize = Math.Round(panels.Max(CachedDelegates.Instance.GetDBase) - panels.Min(CachedDelegates.Instance.GetTotBase), 1);
    }

    /// <summary>
    /// Material lookup uses context.Source, or a fixed string when context or its Source is null. A
    /// found material replaces both texts unless its Key equals one particular string; otherwise
    /// the caller's texts are kept.
    /// </summary>
    private static void AddLocalizedEntry(ChartSettings settings, string description, string detail, bool withSecond, EvaluationContext context)
    {
        MaterialInfo? material = MaterialInfo.Find(context?.Source ?? Resources.Strings.q());
        if (material != null && material.Key != Resources.Strings.yx())
        {
            description = material.Description;
            detail = material.Detail;
        }
        AddEntryPair(settings, description, detail, withSecond);
    }

    /// <summary>
    /// Adds a primary color entry with line width 70. When withSecond is set, a fixed second entry
    /// with width 30 follows it.
    /// </summary>
    private static void AddEntryPair(ChartSettings settings, string displayName, string hexValue, bool withSecond)
    {
        settings.Colors.Add(new HexColor
        {
            Name = Resources.Strings.bai(),
            DisplayName = displayName,
            HexValue = hexValue,
            LineWidth = 70
        });
        if (withSecond)
        {
            settings.Colors.Add(new HexColor
            {
                Name = Resources.Strings.BNG(),
                DisplayName = Resources.Strings.CGP(),
                HexValue = Resources.Strings.bmC(),
                LineWidth = 30
            });
        }
    }

    /// <summary>
    /// Null maximums become three zeros. Each named dimension is rounded to two decimals and stored
    /// in Values, and Remarks is fixed.
    /// </summary>
    private static SectorConfig CreateShape(string key, string heading, string theme, string kind, double[] minimums, double[] maximums, params (string, double)[] dims)
    {
        SectorConfig val = new SectorConfig
        {
            Key = key,
            Heading = heading,
            Theme = theme,
            Kind = kind,
            Minimums = minimums,
            Maximums = ((maximums != null) ? maximums : new double[3]),
            Remarks = Resources.Strings.agB()
        };
        SectorConfig k = val;
        foreach (var (text, num) in dims)
        {
            k.Values[text] = Math.Round(num, 2);
        }
        return k;
    }

    /// <summary>
    /// Six points 60° apart on a circle of the given diameter in the Y-Z plane (X is always 0). For
    /// diameter = 10, the first two points are (0, 5, 0) and (0, 2.5, 4.33).
    /// </summary>
    private static DataNode BuildRadialPoints(double diameter)
    {
        return new DataNode
        {
            Samples = (from i in Enumerable.Range(0, 6)
                       select new[]
                       {
                           0.0,
                           diameter / 2.0 * Math.Cos((double)i * Math.PI / 3.0),
                           diameter / 2.0 * Math.Sin((double)i * Math.PI / 3.0)
                       }).ToList()
        };
    }

    /// <summary>
    /// Uses the same maximums default as CreateShape, plus a fixed theme and an outer profile.
    /// sweepAngle and spacing are rounded to two decimals.
    /// </summary>
    private static SectorConfig CreateSurface(string key, string heading, string kind, DataNode outer, double[] minimums, double[] maximums, double sweepAngle, double spacing)
    {
        return new SectorConfig
        {
            Key = key,
            Heading = heading,
            Theme = Resources.Strings.Bns(),
            Kind = kind,
            Minimums = minimums,
            Maximums = ((maximums != null) ? maximums : new double[3]),
            Outer = outer,
            SweepAngle = Math.Round(sweepAngle, 2),
            Spacing = Math.Round(spacing, 2),
            Remarks = Resources.Strings.agB()
        };
    }

    /// <summary>
    /// Wraps the four-argument overload. A non-constant distance puts its expression text into
    /// Name; a constant one leaves Name untouched.
    /// </summary>
    private static SeriesConfig CreateMarker(string title, string legend, Vector3 position, Vector3 direction, Quantity distance)
    {
        SeriesConfig val = CreateMarker(title, legend, position, direction);
        if (!distance.IsConstant)
        {
            val.Name = distance.Expression;
        }
        return val;
    }

    /// <summary>
    /// Caption is one of three strings chosen by legend. Position is rounded to 3 decimals into
    /// Bounds and direction to 6 into DefaultValues.
    /// </summary>
    private static SeriesConfig CreateMarker(string title, string legend, Vector3 position, Vector3 direction)
    {
        return new SeriesConfig
        {
            Title = title,
            Pattern = Resources.Strings.zZ(),
            Legend = legend,
            Axis = Resources.Strings.asi(),
            Caption = ((legend == Resources.Strings.aVe()) ? Resources.Strings.bBe() : ((legend == Resources.Strings.Ty()) ? Resources.Strings.bBf() : Resources.Strings.baT())),
            Bounds = new[]
            {
                Math.Round(position.X, 3),
                Math.Round(position.Y, 3),
                Math.Round(position.Z, 3)
            },
            DefaultValues = new[]
            {
                Math.Round(direction.X, 6),
                Math.Round(direction.Y, 6),
                Math.Round(direction.Z, 6)
            }
        };
    }

    private static SectorConfig CreateBlock(string key, string heading, EvaluationContext context, double start, double end)
    {
        double num = context.GetVariable(Resources.Strings.bAQ());
        if (context.Type == Resources.Strings.Bmf())
        {
            // For this type the end is a hexagonal extrusion from start to end, 1.08 times the size
            // variable across. Other types get a cylinder of length end − start starting at start.
            return CreateSurface(key, heading, Resources.Strings.bai(), BuildRadialPoints(num * 1.08), new double[3], BaseRotation, start, end);
        }
        // Cylinder example: start −50 and end −19.5 give Minimums (−50, 0, 0) and length 30.5.
        return CreateShape(key, heading, Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
        {
            start,
            0.0,
            0.0
        }, BaseRotation, (Resources.Strings.BNo(), num), (Resources.Strings.BNP(), end - start));
    }

    private static ChartSettings BuildDrawing(EvaluationContext context)
    {
        var settings = new ChartSettings();
        // withBox is set when context.Name equals one fixed string. It selects a cylindrical body
        // and a stacked head; otherwise a profiled body and the alternative head are built.
        bool withBox = context.Name == Resources.Strings.bAS();
        // Always adds the second color entry, and the texts may be replaced by the material's.
        AddLocalizedEntry(settings, withBox ? Resources.Strings.CAa() : Resources.Strings.bmi(), withBox ? Resources.Strings.bSp() : Resources.Strings.bgL(), true, context);
        double length = context.GetVariable(Resources.Strings.asr());
        double endDepth = context.GetVariable(Resources.Strings.baR());
        double bodyDiameter = context.GetVariable(Resources.Strings.bAw());
        double outerSize = context.GetVariable(Resources.Strings.BUI());
        double stemTop = context.GetVariable(Resources.Strings.bAx());
        double stemSize = context.GetVariable(Resources.Strings.bAy());
        // Body length is the overall length minus both end depths, but never less than 0.6 of the
        // body diameter. halfBody is half of that length.
        double bodyLength = Math.Max(length - 2.0 * endDepth, bodyDiameter * 0.6);
        // Example: length 100, endDepth 30 and bodyDiameter 60 give bodyLength max(40, 36) = 40,
        // so halfBody is 20.
        double halfBody = bodyLength / 2.0;
        if (withBox)
        {
            // The boxed body is a cylinder centred on the origin: it starts at −bodyLength/2 and
            // runs bodyLength.
            settings.Sectors.Add(CreateShape(Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                (0.0 - bodyLength) / 2.0,
                0.0,
                0.0
            }, BaseRotation, (Resources.Strings.BNo(), bodyDiameter), (Resources.Strings.BNP(), bodyLength)));
        }
        else
        {
            // Profile points run from (0, −halfBody) out to 0.95 of half the size variable, reach
            // half the body diameter at ±0.45·halfBody, and return to (0, halfBody). Each pair
            // passes through RoundPairToTwoDecimals.
            double num8 = context.GetVariable(Resources.Strings.bAQ()) / 2.0;
            double num9 = bodyDiameter / 2.0;
            settings.Sectors.Add(new SectorConfig
            {
                Key = Resources.Strings.bai(),
                Heading = Resources.Strings.bBX(),
                Theme = Resources.Strings.BnM(),
                Kind = Resources.Strings.bai(),
                Minimums = new double[3],
                Maximums = (double[])BaseRotation.Clone(),
                Outer = new DataNode
                {
                    Samples = new List<double[]>
                    {
                        new[]
                        {
                            0.0,
                            0.0 - halfBody
                        },
                        new[]
                        {
                            num8 * 0.95,
                            0.0 - halfBody
                        },
                        new[]
                        {
                            num9,
                            (0.0 - halfBody) * 0.45
                        },
                        new[]
                        {
                            num9,
                            halfBody * 0.45
                        },
                        new[]
                        {
                            num8 * 0.95,
                            halfBody
                        },
                        new[]
                        {
                            0.0,
                            halfBody
                        }
                    }.Select(CachedDelegates.Instance.RoundPairToTwoDecimals).ToList()
                },
                Remarks = Resources.Strings.agB()
            });
        }
        // End blocks overlap the body by 0.5 on each side. Example: length 100 and halfBody 20
        // give −50 to −19.5 and 19.5 to 50.
        settings.Sectors.Add(CreateBlock(Resources.Strings.bGu(), Resources.Strings.CGp(), context, (0.0 - length) / 2.0, (0.0 - halfBody) + 0.5));
        settings.Sectors.Add(CreateBlock(Resources.Strings.bGx(), Resources.Strings.CGQ(), context, halfBody - 0.5, length / 2.0));
        // A void cylinder of the outer size spans the full length from −length/2 and is labelled
        // with the Quantity read for that size.
        SectorConfig val = MarkAsVoid(CreateShape(Resources.Strings.aTL(), Resources.Strings.bat(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3]
        {
            (0.0 - length) / 2.0,
            0.0,
            0.0
        }, BaseRotation, (Resources.Strings.BNo(), outerSize), (Resources.Strings.BNP(), length)));
        ResultWriter.SetLabel(val, ReadValue(context, Resources.Strings.BUI()));
        settings.Sectors.Add(val);
        // The stem starts at 0.35 of the body diameter along Z and ends at stemTop. ResultWriter
        // gets the same span, with the Quantity read for stemTop as the upper end.
        double num10 = bodyDiameter * 0.35;
        Quantity val2 = ReadValue(context, Resources.Strings.bAx());
        SectorConfig val3 = CreateShape(Resources.Strings.bHF(), withBox ? Resources.Strings.baS() : Resources.Strings.bme(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3] { 0.0, 0.0, num10 }, null, (Resources.Strings.BNo(), stemSize), (Resources.Strings.BNP(), stemTop - num10));
        ResultWriter.SetRangeValues(val3, (Quantity)num10, val2);
        settings.Sectors.Add(val3);
        if (!withBox)
        {
            // The hexagonal collar sits between 78% and 96% of the way from stem base to stem top.
            // Example: base 21 and top 71 give 60 to 69.
            Quantity val4 = val2 - (val2 - (Quantity)num10) * (Quantity)0.22;
            Quantity val5 = val2 - (val2 - (Quantity)num10) * (Quantity)0.04;
            SectorConfig val6 = CreateSurface(Resources.Strings.BnW(), Resources.Strings.CAK(), Resources.Strings.bai(), BuildRadialPoints(stemSize * 1.25), new double[3], null, val4.Value, val5.Value);
            ResultWriter.SetRangeValues(val6, val4, val5);
            settings.Sectors.Add(val6);
        }
        if (withBox)
        {
            // The boxed head stacks along Z: a neck from stemTop of length num13 + 2, a head part
            // from stemTop + 2, and a cap from stemTop + 2 + num13 at least 2 long. Each range
            // repeats these positions as Quantities offset from the stemTop value.
            double num11 = context.GetVariable(Resources.Strings.bAz());
            double num12 = context.GetVariable(Resources.Strings.baa());
            double num13 = context.GetVariable(Resources.Strings.bab());
            SectorConfig val7 = CreateShape(Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3] { 0.0, 0.0, stemTop }, null, (Resources.Strings.BNo(), Math.Max(5.0, stemSize * 0.5)), (Resources.Strings.BNP(), num13 + 2.0));
            ResultWriter.SetRangeValues(val7, val2, val2 + (Quantity)(num13 + 2.0));
            settings.Sectors.Add(val7);
            SectorConfig val8;
            // The BnV code places the head at X 0 with sizes scaled by 0.45, 1.4 and 2. Other
            // codes use the unscaled sizes at X 0.35·num11.
            if (context.Code == Resources.Strings.BnV())
            {
                val8 = CreateShape(Resources.Strings.BnV(), Resources.Strings.CAe(), Resources.Strings.aTH(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, stemTop + 2.0 }, null, (Resources.Strings.BNQ(), num11 * 0.45), (Resources.Strings.BOk(), num12 * 1.4), (Resources.Strings.BNP(), num13 * 2.0));
                ResultWriter.SetRangeValues(val8, val2 + (Quantity)2.0, val2 + (Quantity)2.0 + (Quantity)(num13 * 2.0));
            }
            else
            {
                val8 = CreateShape(Resources.Strings.Bnu(), Resources.Strings.CAG(), Resources.Strings.aTH(), Resources.Strings.BNG(), new double[3] { num11 * 0.35, 0.0, stemTop + 2.0 }, null, (Resources.Strings.BNQ(), num11), (Resources.Strings.BOk(), num12), (Resources.Strings.BNP(), num13));
                ResultWriter.SetRangeValues(val8, val2 + (Quantity)2.0, val2 + (Quantity)2.0 + (Quantity)num13);
            }
            settings.Sectors.Add(val8);
            SectorConfig val9 = CreateShape(Resources.Strings.CAh(), Resources.Strings.CAI(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                0.0,
                0.0,
                stemTop + 2.0 + num13
            }, null, (Resources.Strings.BNo(), Math.Max(6.0, num12 * 0.6)), (Resources.Strings.BNP(), Math.Max(2.0, num13)));
            ResultWriter.SetRangeValues(val9, val2 + (Quantity)2.0 + (Quantity)num13, val2 + (Quantity)2.0 + (Quantity)num13 + (Quantity)Math.Max(2.0, num13));
            settings.Sectors.Add(val9);
        }
        else
        {
            double num14 = context.GetVariable(Resources.Strings.CAm());
            double num15 = context.GetVariable(Resources.Strings.CAN());
            double num16 = context.GetVariable(Resources.Strings.bab());
            double num17 = context.GetVariable(Resources.Strings.bGR());
            // num18 is num14 minus num16, the Z level at which the alternative head parts and
            // their radial layouts are placed.
            double num18 = num14 - num16;
            // This starts 1 below stemTop and is at least 2 long. Its length num18 − stemTop + 2 makes it
            // end 1 above num18.
            SectorConfig val10 = CreateShape(Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                0.0,
                0.0,
                stemTop - 1.0
            }, null, (Resources.Strings.BNo(), num17), (Resources.Strings.BNP(), Math.Max(2.0, num18 - stemTop + 2.0)));
            // The range repeats the numeric placement with Quantities, so its length uses the same
            // max(2, num18 − stemTop + 2).
            ResultWriter.SetRangeValues(val10, val2 - (Quantity)1.0, val2 - (Quantity)1.0 + Quantity.Max((Quantity)2.0, (Quantity)num18 - val2 + (Quantity)2.0));
            settings.Sectors.Add(val10);
            // For the rW code the shapes are two copies over 90°, four copies over 360° offset by
            // num15/2 in X, and a cylinder starting 0.15·num16 below num18.
            if (context.Code == Resources.Strings.rW())
            {
                SectorConfig val11 = CreateShape(Resources.Strings.rW(), Resources.Strings.CGq(), Resources.Strings.aTH(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, num18 }, null, (Resources.Strings.BNQ(), num15), (Resources.Strings.BOk(), num16 * 0.7), (Resources.Strings.BNP(), num16 * 0.7));
                val11.Layout = new RadialLayout
                {
                    Count = 2,
                    Span = 90.0,
                    Positions = new double[3] { 0.0, 0.0, num18 }
                };
                settings.Sectors.Add(val11);
                SectorConfig val12 = CreateShape(Resources.Strings.CGR(), Resources.Strings.CGr(), Resources.Strings.Tx(), Resources.Strings.BNG(), new double[3]
                {
                    num15 / 2.0,
                    0.0,
                    num18 + num16 * 0.35
                }, null, (Resources.Strings.BNo(), num16 * 1.1));
                val12.Layout = new RadialLayout
                {
                    Count = 4,
                    Span = 360.0,
                    Positions = new double[3] { 0.0, 0.0, num18 }
                };
                settings.Sectors.Add(val12);
                settings.Sectors.Add(CreateShape(Resources.Strings.CAp(), Resources.Strings.CGS(), Resources.Strings.BnL(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, num18 - num16 * 0.15 }, null, (Resources.Strings.BNo(), Math.Max(num17 * 2.4, num16 * 1.6)), (Resources.Strings.BNP(), num16)));
            }
            else
            {
                // num19 is at least 4. It is subtracted from num15 for the next two shapes, and
                // the middle shape gets three copies over 360°.
                double num19 = Math.Max(4.0, num16 * 0.75);
                settings.Sectors.Add(CreateShape(Resources.Strings.CAR(), Resources.Strings.CGs(), Resources.Strings.BTT(), Resources.Strings.BNG(), new double[3]
                {
                    0.0,
                    0.0,
                    num18 + num16 / 2.0
                }, null, (Resources.Strings.BUl(), num15 - num19), (Resources.Strings.BUM(), num19), (Resources.Strings.Tw(), 360.0)));
                SectorConfig val13 = CreateShape(Resources.Strings.CGT(), Resources.Strings.CGt(), Resources.Strings.aTH(), Resources.Strings.BNG(), new double[3]
                {
                    0.0,
                    0.0,
                    num18 + num16 * 0.2
                }, null, (Resources.Strings.BNQ(), num15 - num19), (Resources.Strings.BOk(), Math.Max(3.0, num16 * 0.45)), (Resources.Strings.BNP(), num16 * 0.6));
                val13.Layout = new RadialLayout
                {
                    Count = 3,
                    Span = 360.0,
                    Positions = new double[3] { 0.0, 0.0, num18 }
                };
                settings.Sectors.Add(val13);
                settings.Sectors.Add(CreateShape(Resources.Strings.CAp(), Resources.Strings.CAU(), Resources.Strings.BnL(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, num18 }, null, (Resources.Strings.BNo(), Math.Max(num17 * 2.4, num16 * 1.4)), (Resources.Strings.BNP(), num16)));
            }
        }
        if (IsKindMatch(context))
        {
            // For this kind, dimension pairs are added at both ends, and the markers below sit
            // inset by endDepth.
            AddDimensionPair(settings, context, Resources.Strings.CGU(), Resources.Strings.CGu(), new Vector3((0.0 - length) / 2.0, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), (Quantity)(length / 2.0), Resources.Strings.q(), Resources.Strings.bai());
            AddDimensionPair(settings, context, Resources.Strings.CGV(), Resources.Strings.CGv(), new Vector3(length / 2.0, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), (Quantity)(length / 2.0), Resources.Strings.q(), Resources.Strings.bai());
            // Example: length 100 and endDepth 30 put these markers at −20 and 20.
            settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), new Vector3((0.0 - length) / 2.0 + endDepth, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0)));
            settings.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), new Vector3(length / 2.0 - endDepth, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0)));
            return settings;
        }
        // Otherwise the markers sit on the outer end faces at ±length/2.
        settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), new Vector3((0.0 - length) / 2.0, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0)));
        settings.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), new Vector3(length / 2.0, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0)));
        return settings;
    }

    /// <summary>
    /// Flags the sector void and sets its Kind. It returns the same instance so it can wrap a
    /// factory call, and ResetVisibility skips sectors flagged this way.
    /// </summary>
    private static SectorConfig MarkAsVoid(this SectorConfig sector)
    {
        sector.IsVoid = true;
        sector.Kind = Resources.Strings.q();
        return sector;
    }

    /// <summary>
    /// Turns a direction's X and Y into an angle in degrees in [0, 360), returned after fixed 90
    /// and 0; Z is ignored. Example: (1, 0, 0) gives atan2(−1, 0) = −90°, plus 180 = 90; (0, −1, 0)
    /// gives 180 + 180 = 360, which becomes 0.
    /// </summary>
    private static double[] ComputeAngle(Vector3 direction)
    {
        double num = Math.Atan2(0.0 - direction.X, direction.Y) * 180.0 / Math.PI + 180.0;
        // The double modulo keeps the result in [0, 360) even when the remainder is negative, and
        // folds 360 back to 0.
        num = (num % 360.0 + 360.0) % 360.0;
        return new[]
        {
            90.0,
            0.0,
            Math.Round(num, 6)
        };
    }

    /// <summary>
    /// When IsKindMatch holds, the part becomes a dimension pair and nothing else is added.
    /// </summary>
    private static void AddRotatedPart(ChartSettings settings, EvaluationContext context, string key, string heading, Vector3 position, Vector3 direction, Quantity end, string suffix = "")
    {
        if (IsKindMatch(context))
        {
            AddDimensionPair(settings, context, key, heading, position, direction, end, suffix, Resources.Strings.bai());
            return;
        }
        // Size variables are looked up with the port suffix, so each port can carry its own
        // diameter and length. Depth is shared by all ports.
        double num = context.GetVariable(Resources.Strings.bAQ() + suffix);
        double num2 = context.GetVariable(Resources.Strings.baR());
        double num3 = context.GetVariable(Resources.Strings.BUI() + suffix);
        // The Quantity forms feed ResultWriter ranges and labels, while the doubles position the
        // geometry.
        Quantity b = ReadValue(context, Resources.Strings.baR());
        Quantity b2 = ReadValue(context, Resources.Strings.bAQ() + suffix);
        Quantity other = ReadValue(context, Resources.Strings.BUI() + suffix);
        // The part is pulled back along its direction by its depth, so its far face lands on the
        // connection point position.
        Vector3 val = position - direction * num2;
        // The Bmf type gets a hexagonal surface 1.08 times the size across. Other types get a
        // labelled cylinder of the size diameter, depth long.
        SectorConfig val3;
        if (context.Type == Resources.Strings.Bmf())
        {
            val3 = CreateSurface(key, heading, Resources.Strings.bai(), BuildRadialPoints(num * 1.08), new double[3] { val.X, val.Y, val.Z }, ComputeAngle(direction), 0.0, num2);
        }
        else
        {
            val3 = CreateShape(key, heading, Resources.Strings.BnL(), Resources.Strings.bai(), new double[3] { val.X, val.Y, val.Z }, ComputeAngle(direction), (Resources.Strings.BNo(), num), (Resources.Strings.BNP(), num2));
            ResultWriter.SetLabel(val3, b2);
        }
        // The range runs from end − depth to end. Example: end 40 and depth 12 give 28 to 40.
        ResultWriter.SetRangeValues(val3, end - b, end);
        settings.Sectors.Add(val3);
        // The void envelope uses the outer size and is 0.01 longer than the part. Its key and
        // heading get fixed suffixes so they differ from the part's.
        SectorConfig val4 = MarkAsVoid(CreateShape(key + Resources.Strings.bdR(), heading + Resources.Strings.brp(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3] { val.X, val.Y, val.Z }, ComputeAngle(direction), (Resources.Strings.BNo(), num3), (Resources.Strings.BNP(), num2 + 0.01)));
        ResultWriter.SetRangeValues(val4, end - b, end + (Quantity)0.01);
        ResultWriter.SetLabel(val4, other);
        settings.Sectors.Add(val4);
    }
}
