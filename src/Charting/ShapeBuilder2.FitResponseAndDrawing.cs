using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2
{
    internal static Quantity? FitResponse(ComponentType bv, ColumnFormula bw, EvaluationContext bx, double by)
    {
        bool bz = bv.Hint.Length != 0;
        // The paired samples vary Value and Weight independently, for example (50, 20) against
        // (50, 40). Without that, the two-variable system would be singular. Single-variable
        // samples leave the second item at 0.
        var dp = bz
            ? new (double, double)[]
            {
                (25, 20), (50, 20), (50, 40), (100, 50), (100, 75), (150, 100), (75, 75), (32, 25)
            }
            : new (double, double)[]
            {
                (20, 0), (25, 0), (32, 0), (50, 0), (75, 0), (100, 0), (150, 0)
            };
        var ca = new List<(double, double, double)>();
        double cb;
        double cc;
        double cd;
        double cm;
        double cn;
        EvaluationContext co;
        double cp;
        foreach (var val2 in dp)
        {
            cm = val2.Item1;
            cn = val2.Item2;
            // Each sample evaluates a clone, so the caller's context keeps its own Value and
            // Weight.
            co = bx.Clone();
            co.Value = cm;
            if (bz)
            {
                co.Weight = cn;
            }
            // If any sample size is outside the formula's range, or the formula throws, the whole
            // fit is abandoned. A partial sample set is never used.
            if (!bw.IsApplicable(co))
            {
                Quantity? result = null;
                return result;
            }
            try
            {
                cp = bw.Evaluate(co);
            }
            catch
            {
                Quantity? result = null;
                return result;
            }
            ca.Add((cm, bz ? cn : 0.0, cp));
        }
        cc = 0.0;
        if (!bz)
        {
            double cr = ca.Count;
            double cs = ca.Sum(static (anon) => anon.Item1);
            double ct = ca.Sum(static (anon) => anon.Item3);
            double cu = ca.Sum(static (anon) => anon.Item1 * anon.Item1);
            double cv = ca.Sum(static (anon) => anon.Item1 * anon.Item3);
            // Least-squares slope over the single-size samples: (n·Σxy − Σx·Σy) / (n·Σx² − (Σx)²).
            // The seven sizes are distinct, so the denominator is never zero. For a formula that
            // yields 2·x + 5, this gives a slope of 2 and an intercept of 5.
            cb = (cr * cv - cs * ct) / (cr * cu - cs * cs);
            cd = (ct - cb * cs) / cr;
        }
        else
        {
            // Augmented normal-equation matrix [XᵀX | Xᵀy] for the rows (Value, Weight, 1). The
            // fourth column holds the right-hand side.
            var cw = new double[3, 4];
            foreach (var cy in ca)
            {
                var cz = new double[]
                {
                    cy.Item1,
                    cy.Item2,
                    1.0
                };
                for (int da = 0; da < 3; da++)
                {
                    for (int db = 0; db < 3; db++)
                    {
                        ref var ed = ref cw[da, db];
                        ed += cz[da] * cz[db];
                    }
                    ref var ee = ref cw[da, 3];
                    ee += cz[da] * cy.Item3;
                }
            }
            // Gauss-Jordan elimination with partial pivoting. Rows are swapped so the largest
            // remaining entry in each column becomes the pivot.
            for (int dc = 0; dc < 3; dc++)
            {
                int dd = dc;
                for (int de = dc + 1; de < 3; de++)
                {
                    if (Math.Abs(cw[de, dc]) > Math.Abs(cw[dd, dc]))
                    {
                        dd = de;
                    }
                }
                for (int df = 0; df < 4; df++)
                {
                    double dg = cw[dc, df];
                    cw[dc, df] = cw[dd, df];
                    cw[dd, df] = dg;
                }
                // A near-zero pivot means the samples cannot separate the three unknowns, so no
                // expression is produced.
                if (Math.Abs(cw[dc, dc]) < 1E-12)
                {
                    return null;
                }
                for (int di = 0; di < 3; di++)
                {
                    if (di == dc)
                    {
                        continue;
                    }
                    double dj = cw[di, dc] / cw[dc, dc];
                    for (int dk = 0; dk < 4; dk++)
                    {
                        ref var ef = ref cw[di, dk];
                        ef -= dj * cw[dc, dk];
                    }
                }
            }
            // Elimination clears every off-diagonal entry, so each unknown is its right-hand side
            // divided by its diagonal.
            cb = cw[0, 3] / cw[0, 0];
            cc = cw[1, 3] / cw[1, 1];
            cd = cw[2, 3] / cw[2, 2];
        }
        bool ce = false;
        double cf = cb;
        double cg = cc;
        double ch = cd;
        // Rounding precisions as (coefficient decimals, constant decimals), tried from coarsest to
        // finest. The first precision that still reproduces every sample wins, so the shortest
        // expression is kept.
        var valueTuple = new[]
        {
            (2, 0),
            (2, 1),
            (3, 1),
            (4, 2)
        };
        foreach (var eg in valueTuple)
        {
            int dm = eg.Item1;
            int dn = eg.Item2;
            var dp2 = new LineFit
            {
                CoefficientX = Math.Round(cf, dm),
                CoefficientY = Math.Round(cg, dm),
                Constant = Math.Round(ch, dn),
            };
            if (ca.All(dp2.WithinTolerance))
            {
                cb = dp2.CoefficientX;
                cc = dp2.CoefficientY;
                cd = dp2.Constant;
                ce = true;
                break;
            }
        }
        // No rounding reproduced the samples, which means the formula is not linear in the sampled
        // sizes.
        if (!ce)
        {
            return null;
        }
        // An expression with neither a size term nor a weight term would be a bare constant, which
        // is not a size-based result.
        if (Math.Abs(cb) < 1E-06 && Math.Abs(cc) < 1E-06)
        {
            return null;
        }
        // The weight term falls back to Value when the context has no positive Weight. This must
        // stay consistent with the value the expression is checked against below.
        double ci = (bz ? ((bx.Weight > 0.0) ? bx.Weight : bx.Value) : 0.0);
        // The rounded expression must reproduce the value the caller already computed, to within
        // 0.08. Otherwise nothing is returned.
        if (Math.Abs(cb * bx.Value + cc * ci + cd - by) > 0.08)
        {
            return null;
        }
        Quantity cj = Quantity.FromNumber(0.0);
        if (Math.Abs(cb) >= 1E-06)
        {
            cj = BuildAmount(bx) * (Quantity)cb;
        }
        if (Math.Abs(cc) >= 1E-06)
        {
            cj += new Quantity(ci, Resources.Strings.CGM()) * (Quantity)cc;
        }
        // A negative constant is subtracted as its absolute value rather than added. Values within
        // 1E-09 of zero are left out entirely.
        if (cd > 1E-09)
        {
            cj += (Quantity)cd;
        }
        else if (cd < -1E-09)
        {
            cj -= (Quantity)(0.0 - cd);
        }
        if (!cj.IsConstant)
        {
            return cj;
        }
        return null;
    }

    internal static void ResetVisibility(ChartSettings bv)
    {
        // Base keys, compared case-insensitively, are collected from sectors that
        // IsSuffixedCategory accepts. They are trimmed by TrimLastFiveChars.
        var bw = new HashSet<string>(from bq in bv.Sectors
                                     where CachedDelegates.Instance.IsSuffixedCategory(bq)
                                     select CachedDelegates.Instance.TrimLastFiveChars(bq), StringComparer.OrdinalIgnoreCase);
        foreach (var by in bv.Sectors)
        {
            // Only sectors that are already hidden and whose key matches a collected base key are
            // changed.
            if (!by.IsVisible && bw.Contains(by.Key))
            {
                by.IsOpen = false;
            }
        }
        foreach (var ce in bv.Series)
        {
            ce.IsShown = false;
        }
        bv.Tags.Add(Resources.Strings.CGo());
    }

    private static void ApplyExtents(this ChartSettings bv, ChartSettings bw)
    {
        // The extents come from the built model's segments, excluding the flagged ones. If none
        // remain, the previous extents are kept.
        var bx = ShapeBuilder.BuildModelCore(bv).Panels.Where(CachedDelegates.Instance.IsNotFlaggedSegment).ToList();
        if (bx.Count == 0)
        {
            return;
        }
        // Each extent is the span from the smallest to the largest segment value, rounded to one
        // decimal.
        bv.MinValue = Math.Round(bx.Max(CachedDelegates.Instance.GetDLowerValue) - bx.Min(CachedDelegates.Instance.GetTotLowerValue), 1);
        bv.MaxValue = Math.Round(bx.Max(CachedDelegates.Instance.GetDUpperValue) - bx.Min(CachedDelegates.Instance.GetTotUpperValue), 1);
        bv.StepSize = Math.Round(bx.Max(CachedDelegates.Instance.GetDBase) - bx.Min(CachedDelegates.Instance.GetTotBase), 1);
    }

    private static void AddLocalizedEntry(ChartSettings bv, string bw, string bx, bool by, EvaluationContext bz)
    {
        // If the context or its Source is null, the lookup falls back to a default key. A match
        // other than the excluded key replaces both the description and the detail.
        MaterialInfo? ca = MaterialInfo.Find(bz?.Source ?? Resources.Strings.q());
        if (ca != null && ca.Key != Resources.Strings.yx())
        {
            bw = ca.Description;
            bx = ca.Detail;
        }
        AddEntryPair(bv, bw, bx, by);
    }

    private static void AddEntryPair(ChartSettings bv, string bw, string bx, bool by)
    {
        bv.Colors.Add(new HexColor
        {
            Name = Resources.Strings.bai(),
            DisplayName = bw,
            HexValue = bx,
            LineWidth = 70
        });
        // The optional second entry is narrower (30) than the main entry (70).
        if (by)
        {
            bv.Colors.Add(new HexColor
            {
                Name = Resources.Strings.BNG(),
                DisplayName = Resources.Strings.CGP(),
                HexValue = Resources.Strings.bmC(),
                LineWidth = 30
            });
        }
    }

    private static SectorConfig CreateShape(string bv, string bw, string bx, string by, double[] bz, double[] ca, params (string, double)[] dims)
    {
        SectorConfig val = new SectorConfig
        {
            Key = bv,
            Heading = bw,
            Theme = bx,
            Kind = by,
            Minimums = bz,
            Maximums = ((ca != null) ? ca : new double[3]),
            Remarks = Resources.Strings.agB()
        };
        SectorConfig k = val;
        foreach (var (text, num) in dims)
        {
            // Dimension values are stored rounded to 2 decimals.
            k.Values[text] = Math.Round(num, 2);
        }
        return k;
    }

    /// <summary>
    /// Six points 60° apart on a circle of diameter bv in the Y-Z plane (X is always 0). For bv =
    /// 10, the first two points are (0, 5, 0) and (0, 2.5, 4.33).
    /// </summary>
    private static DataNode BuildRadialPoints(double bv)
    {
        return new DataNode
        {
            Samples = (from bo in Enumerable.Range(0, 6)
                       select new[]
                       {
                           0.0,
                           bv / 2.0 * Math.Cos((double)bo * Math.PI / 3.0),
                           bv / 2.0 * Math.Sin((double)bo * Math.PI / 3.0)
                       }).ToList()
        };
    }

    private static SectorConfig CreateSurface(string bv, string bw, string bx, DataNode by, double[] bz, double[] ca, double cb, double cc)
    {
        return new SectorConfig
        {
            Key = bv,
            Heading = bw,
            Theme = Resources.Strings.Bns(),
            Kind = bx,
            Minimums = bz,
            Maximums = ((ca != null) ? ca : new double[3]),
            Outer = by,
            SweepAngle = Math.Round(cb, 2),
            Spacing = Math.Round(cc, 2),
            Remarks = Resources.Strings.agB()
        };
    }

    private static SeriesConfig CreateMarker(string bv, string bw, Vector3 bx, Vector3 by, Quantity bz)
    {
        SeriesConfig val = CreateMarker(bv, bw, bx, by);
        // A constant quantity leaves Name unset, so only size-driven positions carry an
        // expression.
        if (!bz.IsConstant)
        {
            val.Name = bz.Expression;
        }
        return val;
    }

    private static SeriesConfig CreateMarker(string bv, string bw, Vector3 bx, Vector3 by)
    {
        return new SeriesConfig
        {
            Title = bv,
            Pattern = Resources.Strings.zZ(),
            Legend = bw,
            Axis = Resources.Strings.asi(),
            Caption = ((bw == Resources.Strings.aVe()) ? Resources.Strings.bBe() : ((bw == Resources.Strings.Ty()) ? Resources.Strings.bBf() : Resources.Strings.baT())),
            Bounds = new[]
            {
                Math.Round(bx.X, 3),
                Math.Round(bx.Y, 3),
                Math.Round(bx.Z, 3)
            },
            DefaultValues = new[]
            {
                Math.Round(by.X, 6),
                Math.Round(by.Y, 6),
                Math.Round(by.Z, 6)
            }
        };
    }

    private static SectorConfig CreateBlock(string bv, string bw, EvaluationContext bx, double by, double bz)
    {
        double num = bx.GetVariable(Resources.Strings.bAQ());
        if (bx.Type == Resources.Strings.Bmf())
        {
            // For this type the end is a hexagonal extrusion from by to bz, 1.08 times the size
            // variable across. Other types get a cylinder of length bz − by starting at by.
            return CreateSurface(bv, bw, Resources.Strings.bai(), BuildRadialPoints(num * 1.08), new double[3], BaseRotation, by, bz);
        }
        return CreateShape(bv, bw, Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
        {
            by,
            0.0,
            0.0
        }, BaseRotation, (Resources.Strings.BNo(), num), (Resources.Strings.BNP(), bz - by));
    }

    private static ChartSettings BuildDrawing(EvaluationContext bv)
    {
        var bw = new ChartSettings();
        bool bx = bv.Name == Resources.Strings.bAS();
        AddLocalizedEntry(bw, bx ? Resources.Strings.CAa() : Resources.Strings.bmi(), bx ? Resources.Strings.bSp() : Resources.Strings.bgL(), true, bv);
        double by = bv.GetVariable(Resources.Strings.asr());
        double bz = bv.GetVariable(Resources.Strings.baR());
        double ca = bv.GetVariable(Resources.Strings.bAw());
        double cb = bv.GetVariable(Resources.Strings.BUI());
        double cc = bv.GetVariable(Resources.Strings.bAx());
        double cd = bv.GetVariable(Resources.Strings.bAy());
        // Body length is the overall length minus both end depths, but never less than 0.6 of the
        // body diameter. cf is half of that length.
        double ce = Math.Max(by - 2.0 * bz, ca * 0.6);
        double cf = ce / 2.0;
        if (bx)
        {
            bw.Sectors.Add(CreateShape(Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                (0.0 - ce) / 2.0,
                0.0,
                0.0
            }, BaseRotation, (Resources.Strings.BNo(), ca), (Resources.Strings.BNP(), ce)));
        }
        else
        {
            double num8 = bv.GetVariable(Resources.Strings.bAQ()) / 2.0;
            double num9 = ca / 2.0;
            bw.Sectors.Add(new SectorConfig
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
                            0.0 - cf
                        },
                        new[]
                        {
                            num8 * 0.95,
                            0.0 - cf
                        },
                        new[]
                        {
                            num9,
                            (0.0 - cf) * 0.45
                        },
                        new[]
                        {
                            num9,
                            cf * 0.45
                        },
                        new[]
                        {
                            num8 * 0.95,
                            cf
                        },
                        new[]
                        {
                            0.0,
                            cf
                        }
                    }.Select(CachedDelegates.Instance.RoundPairToTwoDecimals).ToList()
                },
                Remarks = Resources.Strings.agB()
            });
        }
        // Each end block overlaps the body by 0.5, from the outer end face to 0.5 inside the
        // body's end.
        bw.Sectors.Add(CreateBlock(Resources.Strings.bGu(), Resources.Strings.CGp(), bv, (0.0 - by) / 2.0, (0.0 - cf) + 0.5));
        bw.Sectors.Add(CreateBlock(Resources.Strings.bGx(), Resources.Strings.CGQ(), bv, cf - 0.5, by / 2.0));
        SectorConfig val = MarkAsHidden(CreateShape(Resources.Strings.aTL(), Resources.Strings.bat(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3]
        {
            (0.0 - by) / 2.0,
            0.0,
            0.0
        }, BaseRotation, (Resources.Strings.BNo(), cb), (Resources.Strings.BNP(), by)));
        ResultWriter.SetLabel(val, ReadValue(bv, Resources.Strings.BUI()));
        bw.Sectors.Add(val);
        double num10 = ca * 0.35;
        Quantity val2 = ReadValue(bv, Resources.Strings.bAx());
        SectorConfig val3 = CreateShape(Resources.Strings.bHF(), bx ? Resources.Strings.baS() : Resources.Strings.bme(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3] { 0.0, 0.0, num10 }, null, (Resources.Strings.BNo(), cd), (Resources.Strings.BNP(), cc - num10));
        ResultWriter.SetRangeValues(val3, (Quantity)num10, val2);
        bw.Sectors.Add(val3);
        if (!bx)
        {
            // The band sits between 78% and 96% of the way from num10 up to the stem top. With
            // num10 = 10 and a top of 60, it spans 49 to 58.
            Quantity val4 = val2 - (val2 - (Quantity)num10) * (Quantity)0.22;
            Quantity val5 = val2 - (val2 - (Quantity)num10) * (Quantity)0.04;
            SectorConfig val6 = CreateSurface(Resources.Strings.BnW(), Resources.Strings.CAK(), Resources.Strings.bai(), BuildRadialPoints(cd * 1.25), new double[3], null, val4.Value, val5.Value);
            ResultWriter.SetRangeValues(val6, val4, val5);
            bw.Sectors.Add(val6);
        }
        if (bx)
        {
            double num11 = bv.GetVariable(Resources.Strings.bAz());
            double num12 = bv.GetVariable(Resources.Strings.baa());
            double num13 = bv.GetVariable(Resources.Strings.bab());
            SectorConfig val7 = CreateShape(Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3] { 0.0, 0.0, cc }, null, (Resources.Strings.BNo(), Math.Max(5.0, cd * 0.5)), (Resources.Strings.BNP(), num13 + 2.0));
            ResultWriter.SetRangeValues(val7, val2, val2 + (Quantity)(num13 + 2.0));
            bw.Sectors.Add(val7);
            SectorConfig val8;
            if (bv.Code == Resources.Strings.BnV())
            {
                val8 = CreateShape(Resources.Strings.BnV(), Resources.Strings.CAe(), Resources.Strings.aTH(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, cc + 2.0 }, null, (Resources.Strings.BNQ(), num11 * 0.45), (Resources.Strings.BOk(), num12 * 1.4), (Resources.Strings.BNP(), num13 * 2.0));
                ResultWriter.SetRangeValues(val8, val2 + (Quantity)2.0, val2 + (Quantity)2.0 + (Quantity)(num13 * 2.0));
            }
            else
            {
                val8 = CreateShape(Resources.Strings.Bnu(), Resources.Strings.CAG(), Resources.Strings.aTH(), Resources.Strings.BNG(), new double[3] { num11 * 0.35, 0.0, cc + 2.0 }, null, (Resources.Strings.BNQ(), num11), (Resources.Strings.BOk(), num12), (Resources.Strings.BNP(), num13));
                ResultWriter.SetRangeValues(val8, val2 + (Quantity)2.0, val2 + (Quantity)2.0 + (Quantity)num13);
            }
            bw.Sectors.Add(val8);
            SectorConfig val9 = CreateShape(Resources.Strings.CAh(), Resources.Strings.CAI(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                0.0,
                0.0,
                cc + 2.0 + num13
            }, null, (Resources.Strings.BNo(), Math.Max(6.0, num12 * 0.6)), (Resources.Strings.BNP(), Math.Max(2.0, num13)));
            ResultWriter.SetRangeValues(val9, val2 + (Quantity)2.0 + (Quantity)num13, val2 + (Quantity)2.0 + (Quantity)num13 + (Quantity)Math.Max(2.0, num13));
            bw.Sectors.Add(val9);
        }
        else
        {
            double num14 = bv.GetVariable(Resources.Strings.CAm());
            double num15 = bv.GetVariable(Resources.Strings.CAN());
            double num16 = bv.GetVariable(Resources.Strings.bab());
            double num17 = bv.GetVariable(Resources.Strings.bGR());
            // num18 is num14 minus num16.
            double num18 = num14 - num16;
            // This starts 1 below cc and is at least 2 long. Its length num18 − cc + 2 makes it
            // end 1 above num18.
            SectorConfig val10 = CreateShape(Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3]
            {
                0.0,
                0.0,
                cc - 1.0
            }, null, (Resources.Strings.BNo(), num17), (Resources.Strings.BNP(), Math.Max(2.0, num18 - cc + 2.0)));
            ResultWriter.SetRangeValues(val10, val2 - (Quantity)1.0, val2 - (Quantity)1.0 + Quantity.Max((Quantity)2.0, (Quantity)num18 - val2 + (Quantity)2.0));
            bw.Sectors.Add(val10);
            if (bv.Code == Resources.Strings.rW())
            {
                SectorConfig val11 = CreateShape(Resources.Strings.rW(), Resources.Strings.CGq(), Resources.Strings.aTH(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, num18 }, null, (Resources.Strings.BNQ(), num15), (Resources.Strings.BOk(), num16 * 0.7), (Resources.Strings.BNP(), num16 * 0.7));
                val11.Layout = new RadialLayout
                {
                    Count = 2,
                    Span = 90.0,
                    Positions = new double[3] { 0.0, 0.0, num18 }
                };
                bw.Sectors.Add(val11);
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
                bw.Sectors.Add(val12);
                bw.Sectors.Add(CreateShape(Resources.Strings.CAp(), Resources.Strings.CGS(), Resources.Strings.BnL(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, num18 - num16 * 0.15 }, null, (Resources.Strings.BNo(), Math.Max(num17 * 2.4, num16 * 1.6)), (Resources.Strings.BNP(), num16)));
            }
            else
            {
                // The ring section is at least 4. It is subtracted from num15 so the outer size
                // stays num15.
                double num19 = Math.Max(4.0, num16 * 0.75);
                bw.Sectors.Add(CreateShape(Resources.Strings.CAR(), Resources.Strings.CGs(), Resources.Strings.BTT(), Resources.Strings.BNG(), new double[3]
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
                bw.Sectors.Add(val13);
                bw.Sectors.Add(CreateShape(Resources.Strings.CAp(), Resources.Strings.CAU(), Resources.Strings.BnL(), Resources.Strings.BNG(), new double[3] { 0.0, 0.0, num18 }, null, (Resources.Strings.BNo(), Math.Max(num17 * 2.4, num16 * 1.4)), (Resources.Strings.BNP(), num16)));
            }
        }
        if (IsKindMatch(bv))
        {
            // For this kind, dimension pairs are added at both ends, and the markers below sit
            // inset by the end depth bz.
            AddDimensionPair(bw, bv, Resources.Strings.CGU(), Resources.Strings.CGu(), new Vector3((0.0 - by) / 2.0, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), (Quantity)(by / 2.0), Resources.Strings.q(), Resources.Strings.bai());
            AddDimensionPair(bw, bv, Resources.Strings.CGV(), Resources.Strings.CGv(), new Vector3(by / 2.0, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), (Quantity)(by / 2.0), Resources.Strings.q(), Resources.Strings.bai());
            bw.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), new Vector3((0.0 - by) / 2.0 + bz, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0)));
            bw.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), new Vector3(by / 2.0 - bz, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0)));
            return bw;
        }
        // Otherwise the markers sit on the outer end faces at ±by/2.
        bw.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), new Vector3((0.0 - by) / 2.0, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0)));
        bw.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), new Vector3(by / 2.0, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0)));
        return bw;
    }

    private static SectorConfig MarkAsHidden(this SectorConfig bv)
    {
        bv.IsVisible = true;
        bv.Kind = Resources.Strings.q();
        return bv;
    }

    private static double[] ComputeAngle(Vector3 bv)
    {
        // Heading in degrees, measured with +Y as 0 and shifted by 180. Direction (1,0,0) gives
        // 90, (-1,0,0) gives 270 and (0,1,0) gives 180.
        double num = Math.Atan2(0.0 - bv.X, bv.Y) * 180.0 / Math.PI + 180.0;
        // C# % keeps the sign of the dividend, so 360 is added before the second modulo. This also
        // folds 360 back to 0, keeping the result in [0, 360).
        num = (num % 360.0 + 360.0) % 360.0;
        return new[]
        {
            90.0,
            0.0,
            Math.Round(num, 6)
        };
    }

    private static void AddRotatedPart(ChartSettings bv, EvaluationContext bw, string bx, string by, Vector3 bz, Vector3 ca, Quantity cb, string cc = "")
    {
        if (IsKindMatch(bw))
        {
            AddDimensionPair(bv, bw, bx, by, bz, ca, cb, cc, Resources.Strings.bai());
            return;
        }
        // Size variables are looked up with the port suffix cc, so each port can carry its own
        // diameter and length. Depth is shared by all ports.
        double num = bw.GetVariable(Resources.Strings.bAQ() + cc);
        double num2 = bw.GetVariable(Resources.Strings.baR());
        double num3 = bw.GetVariable(Resources.Strings.BUI() + cc);
        Quantity b = ReadValue(bw, Resources.Strings.baR());
        Quantity b2 = ReadValue(bw, Resources.Strings.bAQ() + cc);
        Quantity other = ReadValue(bw, Resources.Strings.BUI() + cc);
        // The part is pulled back along its direction by its depth, so its far face lands on the
        // connection point bz.
        Vector3 val = bz - ca * num2;
        SectorConfig val3;
        if (bw.Type == Resources.Strings.Bmf())
        {
            val3 = CreateSurface(bx, by, Resources.Strings.bai(), BuildRadialPoints(num * 1.08), new double[3] { val.X, val.Y, val.Z }, ComputeAngle(ca), 0.0, num2);
        }
        else
        {
            val3 = CreateShape(bx, by, Resources.Strings.BnL(), Resources.Strings.bai(), new double[3] { val.X, val.Y, val.Z }, ComputeAngle(ca), (Resources.Strings.BNo(), num), (Resources.Strings.BNP(), num2));
            ResultWriter.SetLabel(val3, b2);
        }
        // The labelled range runs from the connection point minus the depth up to the connection
        // point.
        ResultWriter.SetRangeValues(val3, cb - b, cb);
        bv.Sectors.Add(val3);
        // The companion sector is 0.01 longer than the part and shares its origin and rotation.
        // Its range is extended by the same 0.01.
        SectorConfig val4 = MarkAsHidden(CreateShape(bx + Resources.Strings.bdR(), by + Resources.Strings.brp(), Resources.Strings.BnL(), Resources.Strings.q(), new double[3] { val.X, val.Y, val.Z }, ComputeAngle(ca), (Resources.Strings.BNo(), num3), (Resources.Strings.BNP(), num2 + 0.01)));
        ResultWriter.SetRangeValues(val4, cb - b, cb + (Quantity)0.01);
        ResultWriter.SetLabel(val4, other);
        bv.Sectors.Add(val4);
    }
}
