/*
 * Builds `ChartSettings` layouts out of sectors (segments, rings, outlines), series markers,
 * legend items and tags, with every size computed from an `EvaluationContext`'s `Value` and its
 * named variables. `BuildFront2` stacks a base, body, band and neck and adds two mirrored side
 * stubs. `AddAccents` amends an already built settings object, and does so only when the context
 * code matches. `BuildSide2` revolves a rounded-corner outline and hangs end flanges, ribs, feet,
 * four nozzles and top fittings on it. `BuildProfile` starts from `BuildBranchModel`, drops some
 * sectors and traces a closed wall profile through `Curve2` before adding four markers and a
 * legend. Almost every derived length passes through `RoundToTenth`, and each helper appends its
 * part to `settings` in call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Strings = global::Resources.Strings;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Works in one vertical stack from `z = 0` upward: base, transition, body, top band, neck
        /// and two caps. It then places one side assembly per side along the up axis and finishes
        /// with a pair of centre segments. All radial positions on the sides are measured from
        /// `width / 2`, the body wall.
        /// </summary>
        private static ChartSettings BuildFront2(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Strings.bcH(), Strings.bch(), false);
            AddAnnotation(settings, Strings.aIM(), Strings.bcI(), Strings.bci(), 40);
            AddAnnotation(settings, Strings.Sc(), Strings.bcJ(), Strings.bcj(), 30);
            AddAnnotation(settings, Strings.ZZ(), Strings.bcK(), Strings.baf(), 30);
            // These three are read as `Quantity` through `ReadValue`, so they feed `Quantity`
            // arithmetic below. The remaining inputs are plain doubles taken with `GetVariable`.
            Quantity width = ReadValue(context, Strings.bAw());
            Quantity height = ReadValue(context, Strings.BNP());
            Quantity flange = ReadValue(context, Strings.bCl());
            double size = context.Value;
            double neckDiameter = context.GetVariable(Strings.bCf());
            double neckHeight = context.GetVariable(Strings.bCH());
            double baseWidth = context.GetVariable(Strings.BUJ());
            double baseHeight = context.GetVariable(Strings.bCj());
            double leftElevation = context.GetVariable(Strings.bCk());
            // A zero or negative stored right elevation falls back to `ComputeHeight`. The left
            // elevation has no such fallback.
            double rightElevation = context.GetVariable(Strings.bbs()) > 0 ? context.GetVariable(Strings.bbs()) : ComputeHeight(context);
            // A second context for the same named item at the same size. Its width, not the
            // current one, scales the transition, band and neck offsets below.
            EvaluationContext reference = PropagateSize(context, CreateEvaluation(FindItemByName(context.Name), size, null, null, null, 0.0));
            double referenceWidth = reference.GetVariable(Strings.bAw());
            reference.GetVariable(Strings.BNP());
            // Base block from 0 up to `baseHeight` at `baseWidth`. Each later range starts where
            // the previous one ends.
            AddRange(settings, Strings.Bnh(), Strings.bck(), Strings.aIM(), (Quantity)0.0, (Quantity)baseHeight, Quantity.FromNumber(baseWidth), 0.0, 0.0);
            // The transition rises half a base height and takes the mean width. For example,
            // `baseHeight` 40, `baseWidth` 200 and `referenceWidth` 300 give the span 40 to 60 at
            // width 250.
            AddRange(settings, Strings.bcL(), Strings.bcl(), Strings.aIM(), (Quantity)baseHeight, (Quantity)RoundToTenth(baseHeight + 0.5 * baseHeight), Quantity.FromNumber(RoundToTenth(0.5 * (baseWidth + referenceWidth))), 0.0, 0.0);
            AddRange(settings, Strings.bai(), Strings.bcM(), Strings.bai(), (Quantity)baseHeight, height, width, 0.0, 0.0);
            // Top band 12% of the reference width deep, ending at `height` and 6% wider than the
            // body. With `referenceWidth` 300 it spans `height` − 36 to `height`.
            AddRange(settings, Strings.baQ(), Strings.bcm(), Strings.bai(), height - (Quantity)RoundToTenth(0.12 * referenceWidth), height, width * (Quantity)1.06, 0.0, 0.0);
            // The neck starts 6% of the reference width below the top, so it sinks into the band
            // instead of sitting on its upper face.
            Quantity neckStart = height - (Quantity)RoundToTenth(0.06 * referenceWidth);
            Quantity neckEnd = height + (Quantity)neckHeight;
            AddRoundPart(settings, Strings.aIM(), Strings.bcN(), Strings.aIM(), ForwardVector, neckStart, neckEnd, neckDiameter);
            // Both caps start at `neckEnd`. Their lengths grow with `neckHeight` plus a constant,
            // so a zero `neckHeight` still yields lengths of 3 and 6.
            AddRange(settings, Strings.bcn(), Strings.bcO(), Strings.aIM(), neckEnd, neckEnd + (Quantity)RoundToTenth(0.12 * neckHeight + 3), Quantity.FromNumber(RoundToTenth(0.62 * neckDiameter)), 0.0, 0.0);
            AddSpline(settings, Strings.bco(), Strings.bcP(), Strings.aIM(), neckEnd, neckEnd + (Quantity)RoundToTenth(0.3 * neckHeight + 6), Quantity.FromNumber(RoundToTenth(0.55 * neckDiameter)), Quantity.FromNumber(RoundToTenth(0.1 * neckDiameter + 4)), 0.0, 0.0);
            // Side-assembly diameters, each linear in `size`. The gear diameter is the largest of
            // the four for any positive size.
            double hubDiameter = RoundToTenth(1.25 * size + 12);
            double gearDiameter = RoundToTenth(1.9 * size + 20);
            double collarDiameter = RoundToTenth(1.35 * size + 8);
            double stubDiameter = RoundToTenth(1.45 * size + 14);
            // One pass per side. `side` (−1 or +1) flips the axis, and each tuple carries that
            // side's marker name, kind, caption and elevation.
            foreach ((double side, string markerName, string markerKind, string caption, double elevation) in new (double, string, string, string, double)[]
                {
                    (-1, Strings.bcp(), Strings.aVe(), Strings.bSI(), leftElevation),
                    (1, Strings.bcq(), Strings.Ty(), Strings.bSi(), rightElevation),
                })
            {
                Vector3 direction = UpAxis * side;
                // The side assembly sits on the vertical axis at its own elevation. The segments
                // below extend from this origin along `direction`.
                Vector3 origin = new Vector3(0.0, 0.0, RoundToTenth(elevation));
                string prefix = side < 0 ? Strings.bcS() : Strings.bcr();
                // `start` lies 2 units inside the wall so the first parts overlap the body. `end`
                // lies one full flange beyond the wall.
                Quantity start = width / (Quantity)2 - (Quantity)2;
                Quantity end = width / (Quantity)2 + flange;
                // The ring occupies 30% to 65% of the flange length. For example, width 400 and
                // flange 100 give `start` 198, ring 230 to 265, and `end` 300.
                Quantity ringInner = width / (Quantity)2 + flange * (Quantity)0.3;
                Quantity ringOuter = width / (Quantity)2 + flange * (Quantity)0.65;
                AddSegmentedPart(settings, prefix + Strings.bpD(), caption + Strings.bSJ(), Strings.bai(),
                    direction, origin, start, width / (Quantity)2 + ScaledOffset(context, 0.12, 6), Quantity.FromNumber(stubDiameter));
                AddSegmentedPart(settings, prefix + Strings.bcs(), caption + Strings.bcT(), Strings.bai(),
                    direction, origin, start,
                    ringInner, Quantity.FromNumber(hubDiameter));
                // The ring is created as a surface from gear points, given its range through
                // `ResultWriter.SetRangeValues` and added to `settings.Sectors` explicitly. The
                // other parts go through `AddSegmentedPart`.
                SectorConfig ring = CreateSurface(prefix + Strings.bct(), caption + Strings.bcU(), Strings.Sc(),
                    CreateGearPoints(gearDiameter), ToDoubleArray(origin), ToEulerAngles(direction),
                    ringInner.Value, ringOuter.Value);
                ResultWriter.SetRangeValues(ring, ringInner, ringOuter);
                settings.Sectors.Add(ring);
                AddSegmentedPart(settings, prefix + Strings.bcu(), caption + Strings.bcV(), Strings.Sc(),
                    direction, origin, ringOuter, end, Quantity.FromNumber(collarDiameter));
                // The void runs from 1 past `start` to 0.01 past `end`, slightly beyond the collar
                // face. Its diameter comes from `BuildAmount`.
                AddSegmentedPart(settings, prefix + Strings.bdR(), caption + Strings.brp(), Strings.q(),
                    direction, origin, start + (Quantity)1, end + (Quantity)0.01, BuildAmount(context)).IsVoid = true;
                // The marker sits on the outer face, at origin + direction × `end`, and points
                // outward.
                SeriesConfig marker = CreateMarker(markerName, markerKind, origin + direction * end.Value, direction, end);
                // The caption suffix depends only on the sign of `side`.
                marker.Caption += side < 0 ? Strings.bSK() : Strings.bSj();
                settings.Series.Add(marker);
            }
            // Midway between the two side elevations, e.g. 100 and 140 give 120.
            Vector3 centre = new Vector3(0.0, 0.0, RoundToTenth(0.5 * (leftElevation + rightElevation)));
            // Two consecutive segments along the negated down vector. The first spans the wall to
            // `0.35·size + 14` beyond it, and the second continues from there to `0.5·size + 20`
            // with a larger diameter.
            AddSegmentedPart(settings, Strings.bcv(), Strings.bcW(), Strings.ZZ(), DownVector * -1.0, centre,
                width / (Quantity)2 - (Quantity)2, width / (Quantity)2 + (Quantity)RoundToTenth(0.35 * size + 14),
                Quantity.FromNumber(RoundToTenth(0.3 * size + 8)));
            AddSegmentedPart(settings, Strings.bcw(), Strings.bcX(), Strings.ZZ(), DownVector * -1.0, centre,
                width / (Quantity)2 + (Quantity)RoundToTenth(0.35 * size + 14), width / (Quantity)2 + (Quantity)RoundToTenth(0.5 * size + 20),
                Quantity.FromNumber(RoundToTenth(0.6 * size + 16)));
            settings.Tags.Add(Strings.bcx());
            settings.Tags.Add(Strings.bSk());
            return settings;
        }
        /// <summary>
        /// Mutates the settings passed in and returns that same object. The first tag is added on
        /// every call, but the sector changes happen only when `context.Code` matches.
        /// </summary>
        private static ChartSettings AddAccents(ChartSettings settings, EvaluationContext context)
        {
            settings.Tags.Add(Strings.bSL());
            if (context.Code != Strings.bfG()) { return settings; }
            // Unlike `BuildFront2`, this reference context carries the current code and is not
            // passed through `PropagateSize`.
            EvaluationContext reference = CreateEvaluation(FindItemByName(context.Name), context.Value, context.Code, null, null, 0.0);
            double referenceWidth = reference.GetVariable(Strings.bHU()), referenceHeight = reference.GetVariable(Strings.BNP());
            Quantity width = ReadValue(context, Strings.bHU()), gap = ScaledOffset(context, 0.04, 2.500);
            // `level` is `lift` below the reference height. `offset` lies beyond 45% of the
            // reference width by `halfThickness` plus 0.5. For example, `referenceWidth` 200 with
            // `halfThickness` 4 gives −94.5.
            double lift = RoundToTenth(0.04 * context.Value + 2.500), halfThickness = RoundToTenth(0.03 * context.Value + 2.875), level = RoundToTenth(referenceHeight - lift),
                offset = RoundToTenth(-(0.450 * referenceWidth + halfThickness + 0.50)), spread = RoundToTenth(0.360 * referenceWidth);
            // Removes every sector the cached predicate accepts before the replacements are added.
            // The `??=` creates the delegate once and reuses it on later calls.
            settings.Sectors.RemoveAll(CachedDelegates.SectorKeyIsAimOrBhdPredicate ??= new Predicate<SectorConfig>(CachedDelegates.Instance.SectorKeyIsAimOrBhd));
            AddSegmentedPart(settings, Strings.bhD(), Strings.bSl(), Strings.bHr(), DownVector, new Vector3(offset, 0.0, level),
                width * (Quantity)(-0.18), width * (Quantity)0.18, ScaledOffset(context, 0.06, 5.75));
            // Mirrored pair: the lateral position is `side × 0.38 × spread`, and the name suffix
            // distinguishes the two.
            foreach ((double side, string suffix) in new (double, string)[]
            {
               (-1, Strings.Ff()), (1, Strings.Di()),
            })
            {
                // Vertical range `level ± halfThickness`. The x position is the mean of `offset`
                // and −0.43 of the reference width.
                AddSizedPart(settings, Strings.bSM() + suffix, Strings.bSm() + suffix + Strings.bSN(), Strings.bHr(),
                    Quantity.FromNumber(RoundToTenth(level - halfThickness)), Quantity.FromNumber(RoundToTenth(level + halfThickness)), width * (Quantity)0.020 + ScaledOffset(context, 0.06, 6.25), width * (Quantity)0.100,
                    RoundToTenth(0.5 * (offset + -0.430 * referenceWidth)), RoundToTenth(side * 0.38 * spread));
            }
            // Points down from `0.47 × referenceWidth` above `level`. Its range is exactly `gap`
            // long, centred on `0.45·width` plus a scaled offset.
            AddSegmentedPart(settings, Strings.aIM(), Strings.bSn(), Strings.bHr(), UpAxis * -1,
                new Vector3(0.0, 0.0, RoundToTenth(level + 0.47 * referenceWidth)),
                width * (Quantity)0.45 + ScaledOffset(context, 0.03, 3.375) - gap * (Quantity)0.5, width * (Quantity)0.45 + ScaledOffset(context, 0.03, 3.375) + gap * (Quantity)0.5, width * (Quantity)0.94);
            AddSizedPart(settings, Strings.bSO(), Strings.bSo(), Strings.bHr(), Quantity.FromNumber(RoundToTenth(level - halfThickness)), Quantity.FromNumber(RoundToTenth(level + 0.16 * referenceWidth)),
                ScaledOffset(context, 0.06, 5.75), width * (Quantity)0.18, offset, 0.0);
            // Checked before adding, so calling this again on the same settings adds no second
            // copy.
            if (!settings.Tags.Contains(Strings.bon())) { settings.Tags.Add(Strings.bon()); }
            return settings;
        }
        /// <summary>
        /// Models a horizontal body as a revolved half outline centred at `centreHeight`. Flanges
        /// and nozzles run along ±up axis from each end, ribs and feet sit at fixed fractions of
        /// `bodyLength`, and top fittings sit at −15% of the length. Nearly every offset derives
        /// from `halfLength`, `cornerRadius`, `flangeOffset` or `nozzleOffset`.
        /// </summary>
        private static ChartSettings BuildSide2(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Strings.bSP(), Strings.bSp(), false);
            AddAnnotation(settings, Strings.BPU(), Strings.biy(), Strings.biZ(), 60);
            AddAnnotation(settings, Strings.bIR(), Strings.bSQ(), Strings.bSq(), 60);
            AddAnnotation(settings, Strings.biz(), Strings.bJA(), Strings.bJa(), 30);
            AddAnnotation(settings, Strings.TZ(), Strings.bJB(), Strings.bJb(), 40);
            AddAnnotation(settings, Strings.tO(), Strings.bSR(), Strings.bSr(), 50);
            AddAnnotation(settings, Strings.bSS(), Strings.bRi(), Strings.bSs(), 50);
            // Taken with `ResolveMeasure` rather than `ReadValue`, and only used to extend nozzle
            // ends.
            Quantity flange = ResolveMeasure(context, Strings.bCl());
            double size = context.Value, axisHeight = context.GetVariable(Strings.bJC());
            double bodyWidth = context.GetVariable(Strings.bAw()), bodyLength = context.GetVariable(Strings.baH());
            double halfWidth = RoundToTenth(bodyWidth / 2.0), halfLength = RoundToTenth(bodyLength / 2.0);
            // The corner radius is at least 8. The axis of the body lies half a width above
            // `axisHeight`. For example, `bodyWidth` 1000 gives radius 35 and `halfWidth` 500.
            double cornerRadius = RoundToTenth(Math.Max(8, 0.035 * bodyWidth)), centreHeight = RoundToTenth(axisHeight + 0.5 * bodyWidth);
            Vector3 centre = new Vector3(0.0, 0.0, centreHeight);
            // The half outline starts on the axis at `−halfLength`. Each loop then adds a quarter
            // arc of five points (0° to 90° in 22.5° steps) for one rounded corner.
            List<double[]> outline = new List<double[]> { new[] { 0.0, -halfLength } };
            for (int step = 0; step <= 4; step++)
            {
                double angle = step * Math.PI / 8.0;
                // Lower corner: step 0 gives (`halfWidth − r`, `−halfLength`) and step 4 gives
                // (`halfWidth`, `−halfLength + r`).
                outline.Add(new[] { RoundToTenth(halfWidth - cornerRadius + cornerRadius * Math.Sin(angle)), RoundToTenth(-halfLength + cornerRadius - cornerRadius * Math.Cos(angle)) });
            }
            for (int step = 4; step >= 0; step--)
            {
                double angle = step * Math.PI / 8.0;
                // Upper corner, traced backward from (`halfWidth`, `halfLength − r`) to
                // (`halfWidth − r`, `halfLength`) so the outline keeps its direction.
                outline.Add(new[] { RoundToTenth(halfWidth - cornerRadius + cornerRadius * Math.Sin(angle)), RoundToTenth(halfLength - cornerRadius + cornerRadius * Math.Cos(angle)) });
            }
            outline.Add(new[] { 0.0, halfLength });
            SectorConfig body = CreateShape(Strings.bai(), Strings.bJc(), Strings.BnM(), Strings.bai(), new[] { 0.0, 0.0, centreHeight },
                (double[])BaseRotation.Clone());
            // Points that `PointComparer` treats as equal are dropped before the list becomes the
            // outer sample set.
            body.Outer = new DataNode { Samples = outline.Distinct(new PointComparer()).ToList() };
            body.Ratio = 0;
            body.FullCircle = 360;
            settings.Sectors.Add(body);
            double ribWidth = RoundToTenth(Math.Max(5, 0.008 * bodyWidth)), ribMargin = RoundToTenth(Math.Max(3, 0.004 * bodyWidth));
            // With `bodyWidth` 1000 and `bodyLength` 3000: `ribWidth` 8, `flangeRadius` 500 − 24.5
            // = 475.5, `flangeOffset` 1508.
            double flangeRadius = RoundToTenth(halfWidth - 0.7 * cornerRadius), flangeOffset = RoundToTenth(halfLength + ribWidth);
            foreach ((double side, string suffix) in new (double, string)[] { (-1, Strings.yv()), (1, Strings.FQ()) })
            {
                Vector3 direction = UpAxis * side; string upperSuffix = suffix.ToUpperInvariant();
                // A band over the end region from `2r` to `0.6r` short of the body end, wider than
                // the body by `ribMargin` on each side.
                AddSegmentedPart(settings, Strings.bJD() + suffix + Strings.bgJ(), Strings.bJd() + upperSuffix + Strings.bST(), Strings.biz(),
                    direction, centre, Quantity.FromNumber(RoundToTenth(halfLength - 2 * cornerRadius)), Quantity.FromNumber(RoundToTenth(halfLength - cornerRadius * 0.6)), Quantity.FromNumber(RoundToTenth(bodyWidth + 2 * ribMargin)));
                // The flange begins 1 inside the body end and stops at `flangeOffset`.
                AddSegmentedPart(settings, Strings.bJD() + suffix, Strings.bJd() + upperSuffix + Strings.bJE(), Strings.biz(),
                    direction, centre, Quantity.FromNumber(RoundToTenth(halfLength - 1)), Quantity.FromNumber(flangeOffset), Quantity.FromNumber(RoundToTenth(2 * flangeRadius)));
                // Two stacked discs both start 0.5 before `flangeOffset`. The longer one is
                // narrower (1.3 versus 1.7 × `flangeRadius`).
                AddSegmentedPart(settings, Strings.bJD() + suffix + Strings.bdL(), Strings.bJd() + upperSuffix + Strings.bpE(), Strings.biz(),
                    direction, centre, Quantity.FromNumber(RoundToTenth(flangeOffset - 0.5)), Quantity.FromNumber(RoundToTenth(flangeOffset + 0.4 * ribWidth)), Quantity.FromNumber(RoundToTenth(1.7 * flangeRadius)));
                AddSegmentedPart(settings, Strings.bJD() + suffix + Strings.bSt(), Strings.bJd() + upperSuffix + Strings.bSU(), Strings.biz(),
                    direction, centre, Quantity.FromNumber(RoundToTenth(flangeOffset - 0.5)), Quantity.FromNumber(RoundToTenth(flangeOffset + 0.7 * ribWidth)), Quantity.FromNumber(RoundToTenth(1.3 * flangeRadius)));
            }
            double ribThickness = RoundToTenth(Math.Max(15, 0.04 * bodyWidth)), ribOverhang = RoundToTenth(Math.Max(2, 0.004 * bodyWidth));
            int index = 0;
            // Three ribs at −30%, 0 and +30% of the length, numbered 1 to 3 by the running index.
            // Each is at least 15 thick.
            foreach (double position in new double[] { -0.3 * bodyLength, 0.0, 0.3 * bodyLength })
            {
                index += 1;
                AddSegmentedPart(settings, Strings.bJe() + index.ToString(), Strings.bJF() + index.ToString() + Strings.bam(), Strings.bIR(),
                    UpAxis, centre, Quantity.FromNumber(RoundToTenth(position - ribThickness / 2)), Quantity.FromNumber(RoundToTenth(position + ribThickness / 2)), Quantity.FromNumber(RoundToTenth(bodyWidth + 2 * ribOverhang)));
            }
            double footThickness = RoundToTenth(Math.Max(5, 0.012 * bodyWidth)), footHalfHeight = RoundToTenth(0.38 * bodyWidth), footInnerHalf = RoundToTenth(0.24 * bodyWidth);
            // The height of the body's lower surface at the foot's inner half-width, plus 3% of
            // the width. `footInnerHalf` (0.24 width) is below `halfWidth` (0.5 width), so the
            // root is real. For example, 500 and 240 give √192400 ≈ 438.6, and `centreHeight` 700
            // gives 291.4.
            double footSpacing = RoundToTenth(centreHeight - Math.Sqrt(halfWidth * halfWidth - footInnerHalf * footInnerHalf) + 0.03 * bodyWidth);
            // Reset so the feet are numbered 1 and 2 independently of the ribs.
            index = 0;
            foreach (double position in new double[] { -0.3 * bodyLength, 0.3 * bodyLength })
            {
                index += 1;
                // Built directly: outer and inner rectangles centred on the foot's own origin,
                // placed at `x = position`, with the computed spacing.
                SectorConfig foot = new SectorConfig
                {
                    Heading = Strings.bJG() + index.ToString() + Strings.bJg(),
                    Kind = Strings.TZ(),
                    Theme = Strings.BnT(),
                    Key = Strings.bJf() + index.ToString(),
                    Minimums = new[] { RoundToTenth(position), 0.0, 0.0 },
                    Maximums = new[] { 0.0, 0.0, 0.0 },
                    Remarks = Strings.agB(),
                    Outer = new DataNode { Samples = new List<double[]> { new[] { -footThickness / 2, -footHalfHeight }, new[] { footThickness / 2, -footHalfHeight }, new[] { footThickness / 2, footHalfHeight }, new[] { -footThickness / 2, footHalfHeight } } },
                    Inner = new DataNode { Samples = new List<double[]> { new[] { -footThickness / 2, -footInnerHalf }, new[] { footThickness / 2, -footInnerHalf }, new[] { footThickness / 2, footInnerHalf }, new[] { -footThickness / 2, footInnerHalf } } },
                    Spacing = footSpacing,
                };
                settings.Sectors.Add(foot);
                // Base plate from 0 to the foot thickness under each foot.
                AddSizedPart(settings, Strings.bJf() + index.ToString() + Strings.bJH(), Strings.bJG() + index.ToString() + Strings.bJh(), Strings.TZ(),
                    Quantity.FromNumber(0.0), Quantity.FromNumber(RoundToTenth(footThickness)), Quantity.FromNumber(RoundToTenth(4 * footThickness + 20)), Quantity.FromNumber(RoundToTenth(2 * footHalfHeight + 10)), RoundToTenth(position), 0.0);
                // Overlaps the plate by 0.5 and rises to half of `footSpacing`.
                AddSizedPart(settings, Strings.bJf() + index.ToString() + Strings.bdO(), Strings.bJG() + index.ToString() + Strings.bSu(), Strings.TZ(),
                    Quantity.FromNumber(RoundToTenth(footThickness - 0.5)), Quantity.FromNumber(RoundToTenth(0.5 * footSpacing)), Quantity.FromNumber(RoundToTenth(3 * footThickness + 10)), Quantity.FromNumber(RoundToTenth(footThickness)), RoundToTenth(position), 0.0);
            }
            // Limited so a nozzle plus 10 stays inside the flange radius. For example,
            // `flangeRadius` 475.5 and a nozzle of 100 give min(300, 365.5) = 300.
            double nozzleOffset = RoundToTenth(Math.Min(0.3 * bodyWidth, flangeRadius - ComputeAdjusted(size) - 10));
            double nozzleDiameter = ComputeAdjusted(size), ridgeStep = RoundToTenth(0.12 * size + 4);
            // Four nozzles: an upper and a lower one at each end. The upper or lower choice only
            // shifts the origin.
            foreach ((double side, string name, string kind, bool isUpper, string caption) in new (double, string, string, bool, string)[]
                {
                    (-1, Strings.Ij(), Strings.aVe(), false, Strings.bSV()),
                    (-1, Strings.bSh(), Strings.Ty(), true, Strings.bSv()),
                    (1, Strings.bSH(), Strings.aVe(), false, Strings.bSW()),
                    (1, Strings.akw(), Strings.Ty(), true, Strings.bSw()),
                })
            {
                Vector3 direction = UpAxis * side;
                Vector3 origin = new Vector3(0.0, 0.0, RoundToTenth(centreHeight + (isUpper ? nozzleOffset : -nozzleOffset)));
                string prefix = Strings.bJI() + name.ToLowerInvariant();
                Quantity end = Quantity.FromNumber(flangeOffset) + flange;
                // The neck ends at `0.25·size + 8` past the flange. The pipe below starts 0.5
                // earlier so the two overlap.
                AddSegmentedPart(settings, prefix + Strings.bSX(), caption + Strings.bSx(), Strings.BPU(), direction, origin,
                    Quantity.FromNumber(RoundToTenth(flangeOffset - 0.5)), Quantity.FromNumber(RoundToTenth(flangeOffset + 0.25 * size + 8)), Quantity.FromNumber(RoundToTenth(1.4 * nozzleDiameter)));
                AddSegmentedPart(settings, prefix, caption + Strings.bSY(), Strings.BPU(), direction, origin,
                    Quantity.FromNumber(RoundToTenth(flangeOffset + 0.25 * size + 7.5)), end,
                    Quantity.FromNumber(nozzleDiameter));
                // Ridge k spans `end − 2k·step` to `end − (2k−1)·step`. With `ridgeStep` 10: 20 to
                // 10, 40 to 30 and 60 to 50 back from the end.
                for (int ridge = 1; ridge <= 3; ridge++)
                {
                    AddSegmentedPart(settings, prefix + Strings.bHW() + ridge.ToString(), caption + Strings.bjd() + ridge.ToString() + Strings.dt(), Strings.BPU(),
                        direction, origin, end - (Quantity)(ridgeStep * (2 * ridge)), end - (Quantity)(ridgeStep * (2 * ridge - 1)), Quantity.FromNumber(RoundToTenth(nozzleDiameter * 1.06)));
                }
                // The void runs from the flange face to 0.01 past the nozzle end.
                AddSegmentedPart(settings, prefix + Strings.bdR(), caption + Strings.brp(), Strings.q(), direction, origin,
                    Quantity.FromNumber(RoundToTenth(flangeOffset)), end + (Quantity)0.01, BuildAmount(context)).IsVoid = true;
                SeriesConfig marker = CreateMarker(name, kind, origin + direction * end.Value, direction, end);
                // The marker axis depends only on whether the name starts with the first nozzle's
                // name.
                marker.Axis = name.StartsWith(Strings.Ij()) ? Strings.asi() : Strings.asj();
                marker.Caption = caption;
                settings.Series.Add(marker);
            }
            // The plate is capped by 90% of the free height between the upper and lower nozzles.
            // For example, offset 300 and nozzle 100 give 0.9 × 490 = 441, so 0.3 × 1000 = 300 is
            // used.
            double plateDiameter = RoundToTenth(Math.Min(0.3 * bodyWidth, 0.9 * (2 * nozzleOffset - nozzleDiameter - 10))), plateOffset = RoundToTenth(flangeOffset + 0.7 * ribWidth);
            AddSegmentedPart(settings, Strings.bSy(), Strings.bSZ(), Strings.tO(), UpAxis, centre, Quantity.FromNumber(RoundToTenth(plateOffset - 0.5)), Quantity.FromNumber(RoundToTenth(plateOffset + 0.01 * bodyWidth + 4)), Quantity.FromNumber(plateDiameter));
            AddCircleRing(settings, Strings.bSz(), Strings.bsA(), Strings.tO(), UpAxis, centre,
                RoundToTenth(0.38 * plateDiameter), Quantity.FromNumber(RoundToTenth(plateOffset + 0.01 * bodyWidth + 3.5)), Quantity.FromNumber(RoundToTenth(plateOffset + 0.01 * bodyWidth + 4 + 0.015 * bodyWidth + 3)),
                Quantity.FromNumber(RoundToTenth(0.06 * plateDiameter + 3)), 6, 30);
            AddSegmentedPart(settings, Strings.bJl(), Strings.bsa(), Strings.biz(), UpAxis, centre,
                Quantity.FromNumber(RoundToTenth(plateOffset + 0.01 * bodyWidth + 3.5)), Quantity.FromNumber(RoundToTenth(plateOffset + 0.01 * bodyWidth + 4 + 0.05 * bodyWidth + 10)), Quantity.FromNumber(RoundToTenth(0.45 * plateDiameter)));
            // Points the opposite way from the plate parts, starting from the same `plateOffset`.
            AddSegmentedPart(settings, Strings.bsB(), Strings.bsb(), Strings.tO(), UpAxis * -1, centre,
                Quantity.FromNumber(RoundToTenth(plateOffset - 0.5)), Quantity.FromNumber(RoundToTenth(plateOffset + 0.25 * size + 10)), Quantity.FromNumber(RoundToTenth(0.9 * size + 14)));
            double topOffset = RoundToTenth(-0.15 * bodyLength);
            // Top fittings start 4 below the body's top surface and stack upward. The second one
            // begins where the first one ends.
            AddSegmentedPart(settings, Strings.bJj(), Strings.bJK(), Strings.BPU(), ForwardVector, new Vector3(topOffset, 0.0, 0.0),
                Quantity.FromNumber(RoundToTenth(centreHeight + halfWidth - 4)), Quantity.FromNumber(RoundToTenth(centreHeight + halfWidth + 0.35 * size + 18)), Quantity.FromNumber(RoundToTenth(0.3 * size + 12)));
            AddSegmentedPart(settings, Strings.bJk(), Strings.bJL(), Strings.biz(), ForwardVector, new Vector3(topOffset, 0.0, 0.0),
                Quantity.FromNumber(RoundToTenth(centreHeight + halfWidth + 0.35 * size + 18)), Quantity.FromNumber(RoundToTenth(centreHeight + halfWidth + 0.45 * size + 24)), Quantity.FromNumber(RoundToTenth(0.36 * size + 14)));
            AddSegmentedPart(settings, Strings.bsC(), Strings.bsc(), Strings.BPU(), DownVector * -1, new Vector3(topOffset, 0.0, RoundToTenth(centreHeight + halfWidth + 0.2 * size + 10)),
                Quantity.FromNumber(0.0), Quantity.FromNumber(RoundToTenth(0.3 * size + 16)), Quantity.FromNumber(RoundToTenth(0.2 * size + 6)));
            // Placed half a unit outside the body side at `−(halfWidth + 0.5)`.
            AddSizedPart(settings, Strings.bSS(), Strings.bRi(), Strings.bSS(),
                Quantity.FromNumber(RoundToTenth(centreHeight - 0.12 * bodyWidth)), Quantity.FromNumber(RoundToTenth(centreHeight + 0.12 * bodyWidth)), Quantity.FromNumber(RoundToTenth(0.22 * bodyLength)), Quantity.FromNumber(3.000),
                RoundToTenth(0.15 * bodyLength), RoundToTenth(-(halfWidth + 0.5)));
            settings.Tags.Add(Strings.bsD());
            settings.Tags.Add(Strings.bsd());
            AppendStatusTags(settings, null);
            return settings;
        }

        /// <summary>
        /// The profile is a closed polyline in (radius, height) coordinates revolved through 360°.
        /// It traces the outer wall up to the neck and socket, then returns down the inner wall
        /// inset by `TailOffset` to the axis. Curve fields must be set before the `Curve2`
        /// delegates that read them are used.
        /// </summary>
        private static ChartSettings BuildProfile(EvaluationContext context)
        {
            Curve2 curve = new Curve2();
            ChartSettings settings = BuildBranchModel(context, false);
            // Clears sectors from the branch model that the cached predicate accepts, before the
            // profile shape is added.
            settings.Sectors.RemoveAll(CachedDelegates.SectorKeyIsBaiBhrOrAimPredicate ??= new Predicate<SectorConfig>(CachedDelegates.Instance.SectorKeyIsBaiBhrOrAim));
            PropagateSize(context, CreateEvaluation(FindItemByName(context.Name), context.Value, context.Code, null, null, 0.0));
            double width = context.GetVariable(Strings.bAw());
            curve.Peak = context.GetVariable(Strings.BNP());
            // Both wall thicknesses have a floor of 3.
            curve.TailOffset = Math.Max(3.000, context.GetVariable(Strings.BNp()));
            double minimumTail = Math.Max(3.000, context.GetVariable(Strings.bCn()));
            curve.Ceiling = RoundToTenth(width / 2.000);
            // Example with width 1000 and peak 800: `Start` 60, `Reach` min(200, 320) = 200,
            // `Curvature` 30.
            curve.Start = RoundToTenth(Clamp(0.060 * width, 25.000, 70.000));
            curve.Reach = RoundToTenth(Clamp(0.200 * width, 80.000, 0.400 * curve.Peak));
            curve.Curvature = RoundToTenth(Clamp(0.030 * width, 10.000, 40.000));
            // With width 1000 and peak 800: `neckRadius` 190, `neckStep` 60, `lipDepth` 16,
            // `socketDepth` 55.
            double neckRadius = RoundToTenth(0.190 * width), neckStep = RoundToTenth(0.060 * width), lipDepth = RoundToTenth(Clamp(0.012 * width + 4, 8.000, 25.000)), socketDepth = RoundToTenth(Clamp(0.050 * curve.Peak + 15, 30.000, 70.000));
            curve.Depth = RoundToTenth(Clamp(0.012 * curve.Ceiling, 3.000, 12.000));
            curve.Origin = neckRadius + neckStep;
            // Continuing the example: `Depth` 6, `Origin` 250, `End` 570, `Center` 315, `Width`
            // 255, `Extent` 294.
            curve.End = RoundToTenth(curve.Peak - curve.Curvature - curve.Reach);
            curve.Center = (curve.Start + curve.End) / 2.000;
            // The floor of 1 keeps the half-width positive when `End` does not exceed `Start`.
            curve.Width = Math.Max(1.000, (curve.End - curve.Start) / 2.000);
            curve.Extent = curve.Ceiling - curve.Depth - curve.Reach;
            // Receives the wall range shrunk by 8 at both ends, e.g. 68 to 562.
            OffsetSegments(settings, context, curve.Peak, curve.Start + 8.000, curve.End - 8.000);
            curve.BumpWidth = RoundToTenth(Clamp(0.012 * curve.Peak + 4, 6.000, 12.000));
            curve.Bump = RoundToTenth(Clamp(0.003 * width + 1.500, 2.500, 5.000));
            curve.Step2 = curve.End - curve.Start;
            // Four bump positions at 20% to 80%, mapped through `curve.Linear`.
            curve.Offsets = new[] { 0.200, 0.400, 0.600, 0.800 }.Select(new Func<double, double>(curve.Linear)).ToList();
            // Seventeen candidate heights from `curve.Step`, filtered by `curve.AllWithin`. Around
            // each offset, bump samples spaced by `ArcOffsets` across `BumpWidth` are added, e.g.
            // width 12 covers offset − 6 to offset + 6.
            List<double> heights = Enumerable.Range(0, 17).Select(new Func<int, double>(curve.Step)).Where(new Func<double, bool>(curve.AllWithin)).ToList();
            foreach (double offset in curve.Offsets)
            {
                foreach (double arcOffset in ArcOffsets)
                {
                    heights.Add(offset - curve.BumpWidth / 2.000 + curve.BumpWidth * arcOffset);
                }
            }
            // The outline begins on the axis at the base.
            List<double[]> points = new List<double[]>
            {
                new double[]
                {
                    0.000,
                    0.000
                }
            };
            AppendArc(points, curve.Ceiling - curve.Depth - curve.Start, curve.Start, curve.Start, -90.000, 0.000, 10);
            // Sorted because the bump heights were appended after the step heights. Unsorted
            // points would zigzag along the wall.
            foreach (double height in heights.OrderBy(CachedDelegates.Identity2Func ??= new Func<double, double>(CachedDelegates.Instance.Identity2)))
            {
                points.Add(new double[]
                {
                    curve.Sweep(height),
                    height
                });
            }
            AppendArc(points, curve.Extent, curve.End, curve.Reach, 0.000, 90.000, 16);
            // Ten points from `Extent` inward. Step 10 lands exactly on `Origin`, where the lip
            // begins.
            for (int step = 1; step <= 10; step++)
            {
                double x = curve.Extent - (curve.Extent - curve.Origin) * step / 10.000;
                points.Add(new double[]
                {
                    x,
                    curve.Parabola(x)
                });
            }
            // The neck: a short step in at the lip, out to the socket top, across by the wall
            // thickness, then back down inside.
            points.Add(new double[]
            {
                curve.Origin - 0.150 * neckStep,
                curve.Peak - lipDepth
            });
            points.Add(new double[]
            {
                neckRadius,
                curve.Peak - lipDepth
            });
            points.Add(new double[]
            {
                neckRadius,
                curve.Peak + socketDepth
            });
            points.Add(new double[]
            {
                neckRadius - curve.TailOffset,
                curve.Peak + socketDepth
            });
            points.Add(new double[]
            {
                neckRadius - curve.TailOffset,
                curve.Peak - lipDepth - curve.TailOffset
            });
            points.Add(new double[]
            {
                curve.Origin - 0.150 * neckStep - 0.400 * curve.TailOffset,
                curve.Peak - lipDepth - curve.TailOffset
            });
            points.Add(new double[]
            {
                curve.Origin + 0.600 * curve.TailOffset,
                curve.Peak - curve.TailOffset
            });
            // The inner shoulder mirrors the outer parabola lowered by `TailOffset`. It starts at
            // `0.6 × TailOffset` past `Origin` and ends at `Extent`.
            for (int step = 1; step <= 10; step++)
            {
                double x = curve.Origin + 0.600 * curve.TailOffset + (curve.Extent - curve.Origin - 0.600 * curve.TailOffset) * step / 10.000;
                points.Add(new double[]
                {
                    x,
                    curve.Parabola(x) - curve.TailOffset
                });
            }
            // The inner corner arc runs backward (90° to 0°) with its radius reduced by the wall
            // thickness.
            AppendArc(points, curve.Extent, curve.End, curve.Reach - curve.TailOffset, 90.000, 0.000, 16);
            // The strict `<` stops at step 15, since step 16 would give `z = End − Step2 = Start`.
            for (int step = 1; step < 16; step++)
            {
                double z = curve.End - curve.Step2 * step / 16.000;
                points.Add(new double[]
                {
                    curve.Dome(z) - curve.TailOffset,
                    z
                });
            }
            curve.Tail = Math.Max(curve.TailOffset, minimumTail);
            // With `Start` 60 and `Tail` 10 the radius is 50. Otherwise it is never below 5.
            double innerRadius = Math.Max(5.000, curve.Start - curve.Tail);
            AppendArc(points, curve.Ceiling - curve.Depth - curve.Start, curve.Start, innerRadius, 0.000, -90.000, 10);
            // Closes the profile on the axis at `Start − innerRadius`, e.g. 10.
            points.Add(new double[]
            {
                0.000,
                curve.Start - innerRadius
            });
            AddSimplifiedShape(settings, Strings.bai(), Strings.bjo(), Strings.bai(), points, 0.000, 360.000);
            SeriesConfig firstSeries = settings.Series.FirstOrDefault(CachedDelegates.IsTypeMatchFunc ??= new Func<SeriesConfig, bool>(CachedDelegates.Instance.IsTypeMatch));
            // Uses the first matching series' `MaxLimit`, falling back to its `MinLimit` and then
            // to `context.Value`, also when no series matches.
            double limit = firstSeries?.MaxLimit ?? firstSeries?.MinLimit ?? context.Value;
            Bounds bounds = ComputeDimensions(limit, curve.Peak);
            // Never lower than the wall midpoint (`Start + Step2 / 2`). It is otherwise half the
            // label height plus a margin of at least 6 below `End`.
            double labelHeight = RoundToTenth(Math.Max(curve.Start + 0.5 * curve.Step2, curve.End - 0.5 * bounds.Height - Math.Max(6.000, 0.010 * width)));
            string[] legendNames = new string[]
            {
                Strings.bjP(),
                Strings.bjp(),
                Strings.bjQ(),
                Strings.bjq()
            };
            Dictionary<string, string> legendMap = new Dictionary<string, string>
            {
                {
                    Strings.bcp(),
                    Strings.bjU()
                }
            };
            for (int index = 0; index < 4; index++)
            {
                // Angles in degrees around the vertical axis. The directions are rounded to 6
                // places, e.g. 300° gives (0.5, −0.866025, 0).
                double angle = new double[]
                {
                    270.000,
                    300.000,
                    240.000,
                    330.000
                }[index];
                Vector3 direction = new Vector3(Math.Round(Math.Cos(angle * Math.PI / 180.000), 6), Math.Round(Math.Sin(angle * Math.PI / 180.000), 6), 0.000);
                // Each marker sits 30 beyond the outer radius at the label height.
                SeriesConfig marker = CreateMarker(Strings.bjs() + (index + 1).ToString(), Strings.aVe(), new Vector3(0.000, 0.000, labelHeight) + direction * RoundToTenth(curve.Ceiling + 30.000), direction);
                marker.MaxLimit = limit;
                marker.Axis = Strings.asi();
                string[] captionParts = new string[5];
                captionParts[0] = Strings.bjT();
                captionParts[1] = (index + 1).ToString();
                captionParts[2] = Strings.bsE();
                // Only the first marker gets the extra caption part and a legend value of 1.
                captionParts[3] = (index == 0) ? Strings.bse() : Strings.q();
                captionParts[4] = Strings.dt();
                marker.Caption = string.Concat(captionParts);
                settings.Series.Add(marker);
                // The indexer overwrites an existing key instead of throwing, including the seeded
                // entry.
                legendMap[marker.Title] = legendNames[index];
                AddLegendItem(settings, legendNames[index], (double)((index == 0) ? 1 : 0));
            }
            AddFrameLines(settings);
            DrawFrame(settings, width, curve.Peak, neckRadius, socketDepth);
            // `curve.Level` and `curve.Spread` are passed as delegates, so the labels read the
            // curve fields as they stand after all the steps above.
            AddDimensionLabels(settings, context, new Func<Vector3, double, double>(curve.Level), new Func<Vector3, double, double>(curve.Spread), curve.Peak, null, null, legendMap);
            settings.Tags.Add(Strings.bsF());
            // The filter runs after the first tag is added and before the second, so only the
            // second is certain to remain.
            settings.Tags.RemoveAll(CachedDelegates.StartsWithPrefixMPredicate ??= new Predicate<string>(CachedDelegates.Instance.StartsWithPrefixM));
            settings.Tags.Add(Strings.bsf());
            return settings;
        }
    }
}
