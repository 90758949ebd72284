/*
 * Builds chart mesh descriptions for several body styles. Each builder fills a new ChartSettings
 * with sector shapes, plane items, simple items and marker series, and places them using measures
 * resolved from an EvaluationContext. The builders follow the same order: add a localized entry or
 * header, resolve measures, lay geometry along UpAxis or ForwardVector, add the two end series,
 * then finish with status tags or default layers. Mirrored parts come from loops over signed side
 * tuples whose suffix is appended to every item name, so each side gets distinct names.
 * AddWheelSpokes appends one of three cut patterns to an existing settings object, and
 * InsertLayerNames edits component type key and option lists in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Produces a mesh whose layout depends on whether context.Code matches one resource
        /// string. Both branches must assign top, bottom and start, because the shared code after
        /// the if/else uses all three to place the last two items and the two end markers.
        /// </summary>
        private static ChartSettings BuildSedanMesh(EvaluationContext context)
        {
            ChartSettings mesh = new ChartSettings();
            AddLocalizedEntry(mesh, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            // Measures come back as Quantity for geometry arithmetic. lengthValue below reads the
            // same variable as a raw double, for the parameter tuples that CreateShape takes.
            Quantity length = ResolveMeasure(context, Resources.Strings.bKL());
            Quantity width = ResolveMeasure(context, Resources.Strings.bKl());
            Quantity height = ResolveMeasure(context, Resources.Strings.bKM());
            Quantity depth = ResolveMeasure(context, Resources.Strings.baR());
            double lengthValue = context.GetVariable(Resources.Strings.bKL());
            Quantity top, bottom, start;
            // In the matching branch the mesh starts below zero at -shift and the body sits above
            // a computed bodyStart. In the other branch everything starts at zero and hangs down
            // from baseTop.
            if (context.Code == Resources.Strings.bjy())
            {
                Quantity shift = ResolveMeasure(context, Resources.Strings.bKB());
                Quantity bodyHeight = ResolveMeasure(context, Resources.Strings.bAq());
                // The body offset grows with the excess of length over width. For example, length
                // 100 and width 40 give (100 - 40) * 0.4 + 3 = 27.
                Quantity bodyStart = (length - width) * (Quantity)0.4 + (Quantity)3.0;
                Quantity gap = ScaledOffsetFromHeight(context, 0.06, 1.5);
                Quantity wall = ScaledOffset(context, 0.03, 0.5);
                double bodyStartValue = RoundToTenth(bodyStart.Value);
                double bodyHeightValue = RoundToTenth(bodyHeight.Value);
                double innerLength = RoundToTenth(0.85 * lengthValue);
                double heightValue = context.GetVariable(Resources.Strings.bKM());
                // start is negated so the first plane begins shift units before the origin. The
                // inlet marker at the end of the method uses the same value, so both stay aligned.
                start = shift * (Quantity)(-1.0);
                // The plane spans from start to start + wall, and its size is length minus a wall
                // on each side. It therefore sits inside the full-length plane added next.
                AddPlaneItem(mesh, Resources.Strings.bKm(), Resources.Strings.bKN(), Resources.Strings.bai(), UpAxis, start, start + wall, length - wall * (Quantity)2.0, null);
                // Starts 0.5 before the end of the wall plane so the two planes overlap instead of
                // leaving a seam.
                AddPlaneItem(mesh, Resources.Strings.BNf(), Resources.Strings.bKn(), Resources.Strings.bai(), UpAxis, start + wall - (Quantity)0.5, Quantity.FromNumber(0.5), length, null);
                mesh.Sectors.Add(CreateShape(Resources.Strings.beg(), Resources.Strings.beH(), Resources.Strings.Bnl(), Resources.Strings.bai(), new double[3], BaseRotation, new ValueTuple<string, double>[]
                {
                    new ValueTuple<string, double>(Resources.Strings.BUJ(), lengthValue),
                    new ValueTuple<string, double>(Resources.Strings.BUj(), bodyHeightValue),
                    new ValueTuple<string, double>(Resources.Strings.BNP(), bodyStartValue)
                }));
                // bottom sits a small gap above bodyStart, and top is one depth above that. The
                // final items and the outlet marker rely on these two levels.
                bottom = bodyStart + gap;
                top = bottom + depth;
                AddPlaneItem(mesh, Resources.Strings.bar(), Resources.Strings.bKO(), Resources.Strings.bai(), UpAxis, bodyStart - (Quantity)0.5, top, bodyHeight, null);
                Quantity rimDepth = ScaledOffsetFromHeight(context, 0.12, 2.0);
                // This rim is rimDepth deep and ends at top. It is slightly wider than the body
                // plane, so it projects past the body edge.
                AddPlaneItem(mesh, Resources.Strings.bBh(), Resources.Strings.bKo(), Resources.Strings.bai(), UpAxis, top - rimDepth, top, bodyHeight + ScaledOffsetFromHeight(context, 0.05, 1.0), null);
                AddSimpleItem(mesh, Resources.Strings.bKP(), Resources.Strings.bKp(), UpAxis, start - (Quantity)0.01, Quantity.FromNumber(0.01), length * (Quantity)0.85);
                // MarkAsVoid wraps the inner shape so it is marked as void. The shape uses
                // innerLength (0.85 of the raw length) and the raw height variable rather than the
                // resolved Quantity.
                mesh.Sectors.Add(MarkAsVoid(CreateShape(Resources.Strings.beh(), Resources.Strings.beI(), Resources.Strings.Bnl(), Resources.Strings.q(), new double[3], BaseRotation, new ValueTuple<string, double>[]
                {
                    new ValueTuple<string, double>(Resources.Strings.BUJ(), innerLength),
                    new ValueTuple<string, double>(Resources.Strings.BUj(), heightValue),
                    new ValueTuple<string, double>(Resources.Strings.BNP(), bodyStartValue)
                })));
                // Both ends are pushed 0.01 outward: it starts 0.01 before bodyStart and ends 0.01
                // past bottom, so its faces do not coincide with the surfaces they meet.
                AddSimpleItem(mesh, Resources.Strings.bKQ(), Resources.Strings.bKq(), UpAxis, bodyStart - (Quantity)0.01, bottom + (Quantity)0.01, height);
            }
            else
            {
                // baseTop is the top level in this branch, and the depth hangs below it.
                Quantity baseTop = ResolveMeasure(context, Resources.Strings.asr());
                Quantity wall = ScaledOffset(context, 0.03, 0.5);
                start = Quantity.FromNumber(0.0);
                mesh.Sectors.Add(CreateShape(Resources.Strings.bKm(), Resources.Strings.bKR(), Resources.Strings.Bnl(), Resources.Strings.bai(), new double[3], BaseRotation, new ValueTuple<string, double>[]
                {
                    new ValueTuple<string, double>(Resources.Strings.BUJ(), RoundToTenth(lengthValue - 2.0 * (0.03 * context.Value + 0.5))),
                    new ValueTuple<string, double>(Resources.Strings.BUj(), lengthValue),
                    new ValueTuple<string, double>(Resources.Strings.BNP(), 0.03 * context.Value + 0.5)
                }));
                top = baseTop;
                bottom = baseTop - depth;
                // Starts 0.3 before the wall thickness so it overlaps the wall shape added above.
                AddPlaneItem(mesh, Resources.Strings.bai(), Resources.Strings.bKr(), Resources.Strings.bai(), UpAxis, wall - (Quantity)0.3, baseTop, length, null);
                AddSimpleItem(mesh, Resources.Strings.bEQ(), Resources.Strings.bKq(), UpAxis, Quantity.FromNumber(-0.01), bottom + (Quantity)0.01, height);
            }
            // Shared by both branches. It runs from bottom to 0.01 past top with the full width,
            // so it depends on the branch-specific levels.
            AddSimpleItem(mesh, Resources.Strings.bem(), Resources.Strings.beN(), UpAxis, bottom, top + (Quantity)0.01, width);
            // The lip item is wider than width by one lip on each side. It covers only the top lip
            // of depth, again extended 0.01 above top.
            Quantity lip = ScaledOffsetFromHeight(context, 0.02, 0.5);
            AddSimpleItem(mesh, Resources.Strings.bKS(), Resources.Strings.bKs(), UpAxis, top - lip, top + (Quantity)0.01, width + lip * (Quantity)2.0);
            // The inlet marker sits at start and points down (UpAxis * -1). Its length argument is
            // -start, so in the first branch it is positive shift and in the second it is zero.
            mesh.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.q(), UpAxis * start.Value, UpAxis * -1.0, start * (Quantity)(-1.0)));
            // The outlet marker sits at bottom, points up, and is the only series here with
            // IsFilled set.
            SeriesConfig outlet = CreateMarker(Resources.Strings.bBF(), Resources.Strings.q(), UpAxis * bottom.Value, UpAxis, bottom);
            outlet.IsFilled = true;
            mesh.Series.Add(outlet);
            AppendStatusTags(mesh, null);
            return mesh;
        }

        /// <summary>
        /// Builds a mesh that is symmetric about zero along UpAxis. Every extent is measured from
        /// halfWidth, which is half the resolved measure.
        /// </summary>
        private static ChartSettings BuildRoadsterMesh(EvaluationContext context)
        {
            ChartSettings mesh = new ChartSettings();
            AddLocalizedEntry(mesh, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            Quantity halfWidth = ResolveMeasure(context, Resources.Strings.asr()) / (Quantity)2.0;
            Quantity height = ResolveMeasure(context, Resources.Strings.bAQ());
            Quantity baseHeight = ResolveMeasure(context, Resources.Strings.bAr());
            Quantity wall = ScaledOffset(context, 0.03, 0.8);
            // The central plane stops one wall short of each end. The side planes in the loop then
            // supply the ends.
            AddPlaneItem(mesh, Resources.Strings.bai(), Resources.Strings.bKT(), Resources.Strings.bai(), UpAxis, -halfWidth + wall, halfWidth - wall, height, null);
            // Runs once for sign -1 and once for +1. direction flips UpAxis, so the same
            // half-width distances mirror onto the other side.
            foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[2]
            {
                new ValueTuple<double, string>(-1.0, Resources.Strings.Ff()),
                new ValueTuple<double, string>(1.0, Resources.Strings.Di())
            })
            {
                double sign = side.Item1;
                string suffix = side.Item2;
                Vector3 direction = UpAxis * sign;
                // Each end plane starts 0.5 inside the inner wall edge, which overlaps the central
                // plane, and runs out to halfWidth. Its size is height minus a wall on each side.
                AddPlaneItem(mesh, Resources.Strings.bKt() + suffix, Resources.Strings.bEk() + suffix + Resources.Strings.bKU(), Resources.Strings.bai(), direction, halfWidth - wall - (Quantity)0.5, halfWidth, height - wall * (Quantity)2.0, null);
                // The end item covers only the wall thickness, extended 0.01 past halfWidth. It is
                // two walls taller than baseHeight.
                AddSimpleItem(mesh, Resources.Strings.bKt() + suffix + Resources.Strings.bdR(), Resources.Strings.bEk() + suffix + Resources.Strings.bKu(), direction, halfWidth - wall, halfWidth + (Quantity)0.01, baseHeight + wall * (Quantity)2.0);
            }
            // Spans the whole width plus 0.01 at each end, so it covers both end items.
            AddSimpleItem(mesh, Resources.Strings.bEQ(), Resources.Strings.bKV(), UpAxis, -halfWidth - (Quantity)0.01, halfWidth + (Quantity)0.01, baseHeight);
            // The two markers sit at -halfWidth and +halfWidth, point outward, and both have
            // length halfWidth.
            mesh.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.q(), UpAxis * -halfWidth.Value, UpAxis * -1.0, halfWidth));
            mesh.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.q(), UpAxis * halfWidth.Value, UpAxis, halfWidth));
            AppendStatusTags(mesh, null);
            return mesh;
        }

        /// <summary>
        /// Builds the wheel mesh. isCompact switches the ratios, drops the outer ring shapes, and
        /// changes the series names and captions.
        /// </summary>
        private static ChartSettings BuildWheelMesh(EvaluationContext context, bool isCompact)
        {
            // ScaledPlacement carries the context together with Factor and Minimum. It is passed
            // by ref to every PlaceCurve call, so Factor and Minimum must be set before the first
            // PlaceCurve at the central plane.
            ScaledPlacement placement = default(ScaledPlacement);
            placement.Context = context;
            ChartSettings mesh = new ChartSettings();
            AddLocalizedEntry(mesh, Resources.Strings.baz(), Resources.Strings.bBA(), true, placement.Context);
            Quantity halfWidth = ResolveMeasure(placement.Context, Resources.Strings.asr()) / (Quantity)2.0;
            Quantity rimDepth = ResolveMeasure(placement.Context, Resources.Strings.baR());
            Quantity height = ResolveMeasure(placement.Context, Resources.Strings.bAQ());
            Quantity diameter = ResolveMeasure(placement.Context, Resources.Strings.bAw());
            Quantity coreWidth = ResolveMeasure(placement.Context, Resources.Strings.BUI());
            Quantity hubLength = ResolveMeasure(placement.Context, Resources.Strings.bAx());
            Quantity hubDiameter = ResolveMeasure(placement.Context, Resources.Strings.bAy());
            Quantity flangeHeight = ResolveMeasure(placement.Context, Resources.Strings.bAr());
            double diameterValue = placement.Context.GetVariable(Resources.Strings.bAw());
            double heightValue = placement.Context.GetVariable(Resources.Strings.bAQ());
            // ratio sets how far from the centre the side rings sit. For example, diameter 200
            // gives offset 60 when compact and 56 otherwise.
            double ratio = isCompact ? 0.3 : 0.28;
            double offset = RoundToTenth(ratio * diameterValue);
            double thickness = RoundToTenth(0.05 * diameterValue);
            // outerThickness is zero in compact mode because the outer ring shape is only added
            // when isCompact is false.
            double outerThickness = isCompact ? 0.0 : RoundToTenth(0.1 * diameterValue);
            // Compact mode caps the inner diameter by both height and diameter. For example,
            // height 220 and diameter 200 give min(215.6, 180) = 180. Otherwise it is 0.88 * 200 =
            // 176.
            double innerDiameter = isCompact ? RoundToTenth(Math.Min(0.98 * heightValue, 0.9 * diameterValue)) : RoundToTenth(0.88 * diameterValue);
            double outerDiameter = RoundToTenth(0.95 * heightValue);
            placement.Factor = isCompact ? 1.45 : 1.6;
            placement.Minimum = (isCompact ? 3.5 : 4.0);
            // The central plane runs symmetrically from -PlaceCurve(ratio) to +PlaceCurve(ratio),
            // so it meets the two side rings placed at ±offset.
            AddPlaneItem(mesh, Resources.Strings.bai(), Resources.Strings.bKv(), Resources.Strings.bai(), UpAxis, PlaceCurve(ratio, ref placement) * (Quantity)(-1.0), PlaceCurve(ratio, ref placement), diameter, null);
            foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[2]
            {
                new ValueTuple<double, string>(-1.0, Resources.Strings.Ff()),
                new ValueTuple<double, string>(1.0, Resources.Strings.Di())
            })
            {
                double sign = side.Item1;
                string suffix = side.Item2;
                Vector3 direction = UpAxis * sign;
                // The inner ring on each side is centred at sign * offset on the X axis. It is
                // oriented by ToEulerAngles of the side direction, and its parameters are
                // diameter, innerDiameter and thickness.
                mesh.Sectors.Add(CreateShape(Resources.Strings.bKW() + suffix, Resources.Strings.bKw() + suffix + Resources.Strings.bKX(), Resources.Strings.Bnl(), Resources.Strings.bai(), new double[3]
                {
                    sign * offset,
                    0.0,
                    0.0
                }, ToEulerAngles(direction), new ValueTuple<string, double>[]
                {
                    new ValueTuple<string, double>(Resources.Strings.BUJ(), diameterValue),
                    new ValueTuple<string, double>(Resources.Strings.BUj(), innerDiameter),
                    new ValueTuple<string, double>(Resources.Strings.BNP(), thickness)
                }));
                // bodyStart is where the side plane begins. It moves outward to ratio + 0.15 when
                // the outer ring is added, so the plane clears that ring.
                Quantity bodyStart = PlaceCurve(ratio + 0.05, ref placement);
                if (!isCompact)
                {
                    // The outer ring sits directly beyond the inner one at sign * (offset +
                    // thickness). For example, offset 56 and thickness 10 put it at ±66 with
                    // thickness 20.
                    mesh.Sectors.Add(CreateShape(Resources.Strings.bKx() + suffix, Resources.Strings.bKY() + suffix + Resources.Strings.bJN(), Resources.Strings.Bnl(), Resources.Strings.bai(), new double[3]
                    {
                        sign * (offset + thickness),
                        0.0,
                        0.0
                    }, ToEulerAngles(direction), new ValueTuple<string, double>[]
                    {
                        new ValueTuple<string, double>(Resources.Strings.BUJ(), innerDiameter),
                        new ValueTuple<string, double>(Resources.Strings.BUj(), outerDiameter),
                        new ValueTuple<string, double>(Resources.Strings.BNP(), outerThickness)
                    }));
                    bodyStart = PlaceCurve(ratio + 0.15, ref placement);
                }
                // Starts 0.5 inside bodyStart and ends 0.5 past the rim start, so it overlaps the
                // pieces on both sides. Its size is 95 % of height.
                AddPlaneItem(mesh, Resources.Strings.bGD() + suffix, Resources.Strings.bGd() + suffix + Resources.Strings.bKy(), Resources.Strings.bai(), direction, bodyStart - (Quantity)0.5, halfWidth - rimDepth + (Quantity)0.5, height * (Quantity)0.95, null);
                AddPlaneItem(mesh, Resources.Strings.bBC() + suffix, Resources.Strings.bBc() + suffix + Resources.Strings.bBi(), Resources.Strings.bai(), direction, halfWidth - rimDepth, halfWidth, height, null);
                // This thin edge ring is 3 % taller than height, so it stands proud of the rim
                // plane added just before it.
                AddPlaneItem(mesh, Resources.Strings.bBC() + suffix + Resources.Strings.bgJ(), Resources.Strings.bBc() + suffix + Resources.Strings.bgj(), Resources.Strings.bai(), direction, halfWidth - ScaledOffset(placement.Context, 0.04, 1.0), halfWidth, height * (Quantity)1.03, null);
                AddSimpleItem(mesh, Resources.Strings.bBC() + suffix + Resources.Strings.bBd(), Resources.Strings.bBc() + suffix + Resources.Strings.bBE(), direction, halfWidth - rimDepth, halfWidth + (Quantity)0.01, flangeHeight);
            }
            // Spans between the two rim starts plus 0.01 at each end, tying both sides together
            // across the middle.
            AddSimpleItem(mesh, Resources.Strings.aTL(), Resources.Strings.bat(), UpAxis, (halfWidth - rimDepth) * (Quantity)(-1.0) - (Quantity)0.01, halfWidth - rimDepth + (Quantity)0.01, coreWidth);
            // hubEnd is 85 % of the hub length. The cap and the pegs added by AddPartWithPegs are
            // placed relative to it.
            Quantity hubEnd = hubLength * (Quantity)0.85;
            AddPlaneItem(mesh, Resources.Strings.bar(), Resources.Strings.bKZ(), Resources.Strings.bai(), ForwardVector, PlaceCurve(0.35, ref placement), hubEnd, hubDiameter * (Quantity)(isCompact ? 0.85 : 0.9), null);
            Quantity capStart = hubEnd + ScaledOffset(placement.Context, 0.03, 1.0);
            // The cap starts slightly before hubEnd so it overlaps the hub. It extends to capStart
            // plus the resolved measure.
            AddPlaneItem(mesh, Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.bai(), ForwardVector, hubEnd - ScaledOffset(placement.Context, 0.02, 1.0), capStart + ResolveMeasure(placement.Context, Resources.Strings.bab()), ScaledOffset(placement.Context, 0.18, 3.0), null);
            AddPartWithPegs(mesh, placement.Context, capStart, isCompact);
            // Compact and full wheels pass different name strings. Full wheels also get captions
            // below, and the captions must be set before the series are added.
            SeriesConfig inlet = CreateAnnotatedLine(Resources.Strings.baU(), isCompact ? Resources.Strings.q() : Resources.Strings.aVe(), placement.Context, UpAxis * -1.0, halfWidth, false);
            SeriesConfig outlet = CreateAnnotatedLine(Resources.Strings.bBF(), isCompact ? Resources.Strings.q() : Resources.Strings.Ty(), placement.Context, UpAxis, halfWidth, false);
            if (!isCompact)
            {
                inlet.Caption = Resources.Strings.bBe();
                outlet.Caption = Resources.Strings.bBf();
            }
            mesh.Series.Add(inlet);
            mesh.Series.Add(outlet);
            AppendStatusTags(mesh, Resources.Strings.bKz());
            return mesh;
        }

        /// <summary>
        /// Builds a chassis along ForwardVector. The body runs from -frontOffset to bodyEnd, then
        /// plates, a ring and a cap run to frameLength, and hitches extend beyond it. Side planes,
        /// steps and a cross item are laid along UpAxis.
        /// </summary>
        private static ChartSettings BuildChassisMesh(EvaluationContext context)
        {
            ChartSettings chassis = new ChartSettings();
            AddHeader(chassis, context);
            AddAnnotation(chassis, Resources.Strings.bBU(), Resources.Strings.bkA(), IsPrimaryKind(context) ? Resources.Strings.bkB() : Resources.Strings.bka(), 30);
            LabelLayout layout = CreateMetrics(context, false);
            Quantity halfLength = ResolveMeasure(context, Resources.Strings.bFx()) / (Quantity)2.0;
            Quantity frameWidth = ResolveMeasure(context, Resources.Strings.bFZ());
            Quantity frameLength = ResolveMeasure(context, Resources.Strings.bfa());
            double frameWidthValue = frameWidth.Value;
            // The outer width is 5 % wider than the frame, and the rail is 12 % of the frame. For
            // example, frame width 100 gives outer 105 and rail 12.
            Quantity outerWidth = frameWidth * (Quantity)1.05;
            Quantity railWidth = frameWidth * (Quantity)0.12;
            Quantity plateDepth = ScaledOffset(context, 0.04, 2.5);
            Quantity noseDepth = ScaledOffset(context, 0.1, 6.0);
            // bodyEnd leaves room for the nose and plate before frameLength, and the plate and
            // ring pieces fill that space further down.
            Quantity bodyEnd = frameLength - noseDepth - plateDepth;
            // The body starts half the label layout height, plus a scaled margin, before the
            // origin.
            Quantity frontOffset = layout.Height * (Quantity)0.5 + ScaledOffset(context, 0.08, 5.0);
            double outerWidthValue = outerWidth.Value;
            double railWidthValue = railWidth.Value;
            // The two sized parts are crossing rectangles: one is narrowed by two rails in X and
            // the other in Y. Their union is the outer-by-frame rectangle minus a rail-sized
            // square at each corner.
            AddSizedPart(chassis, Resources.Strings.bfy(), Resources.Strings.bkb(), Resources.Strings.bai(), frontOffset * (Quantity)(-1.0), bodyEnd, outerWidth - railWidth * (Quantity)2.0, frameWidth, 0.0, 0.0);
            AddSizedPart(chassis, Resources.Strings.bfz(), Resources.Strings.bkC(), Resources.Strings.bai(), frontOffset * (Quantity)(-1.0), bodyEnd, outerWidth, frameWidth - railWidth * (Quantity)2.0, 0.0, 0.0);
            // The four corners are visited as (+,+), (-,+), (-,-), (+,-), each with its own
            // suffix. This gives one segmented part per notch left by the two rectangles.
            foreach (ValueTuple<double, double, string> corner in new ValueTuple<double, double, string>[4]
            {
                new ValueTuple<double, double, string>(1.0, 1.0, Resources.Strings.Ff()),
                new ValueTuple<double, double, string>(-1.0, 1.0, Resources.Strings.Di()),
                new ValueTuple<double, double, string>(-1.0, -1.0, Resources.Strings.BAE()),
                new ValueTuple<double, double, string>(1.0, -1.0, Resources.Strings.bGa())
            })
            {
                double signX = corner.Item1;
                double signY = corner.Item2;
                string suffix = corner.Item3;
                // Each corner part is centred on the inner corner of its notch with size 2 * rail.
                // For example, frame 100 puts the centres at (±40.5, ±38).
                AddSegmentedPart(chassis, Resources.Strings.bGB() + suffix, Resources.Strings.bGb() + suffix + Resources.Strings.dt(), Resources.Strings.bai(), ForwardVector, new Vector3(RoundToTenth(signX * (outerWidthValue / 2.0 - railWidthValue)), RoundToTenth(signY * (frameWidthValue / 2.0 - railWidthValue)), 0.0), frontOffset * (Quantity)(-1.0), bodyEnd, railWidth * (Quantity)2.0);
            }
            Quantity bumperDepth = ScaledOffset(context, 0.05, 3.0);
            // Both bumper planes face backward (ForwardVector * -1) and stack outward from
            // frontOffset. The second starts 0.3 inside the first so they overlap.
            AddPlaneItem(chassis, Resources.Strings.bkc(), Resources.Strings.bkD(), Resources.Strings.bai(), ForwardVector * -1.0, frontOffset - (Quantity)0.5, frontOffset + bumperDepth, ScaledOffset(context, 0.22, 8.0), null);
            AddPlaneItem(chassis, Resources.Strings.bkd(), Resources.Strings.bkE(), Resources.Strings.bai(), ForwardVector * -1.0, frontOffset + bumperDepth - (Quantity)0.3, frontOffset + bumperDepth + ScaledOffset(context, 0.03, 2.0), ScaledOffset(context, 0.14, 6.0), null);
            foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[2]
            {
                new ValueTuple<double, string>(-1.0, Resources.Strings.Ff()),
                new ValueTuple<double, string>(1.0, Resources.Strings.Di())
            })
            {
                double sign = side.Item1;
                string suffix = side.Item2;
                Vector3 direction = UpAxis * sign;
                // The side planes start 0.5 inside half the outer width and run to 0.5 past
                // halfLength, with the layout height as their size.
                AddPlaneItem(chassis, Resources.Strings.bGD() + suffix, Resources.Strings.bGd() + suffix, Resources.Strings.bai(), direction, outerWidth * (Quantity)0.5 - (Quantity)0.5, halfLength + (Quantity)0.5, layout.Height, null);
                AddSimpleItem(chassis, Resources.Strings.bGD() + suffix + Resources.Strings.bdR(), Resources.Strings.bGE() + suffix, direction, outerWidth * (Quantity)0.5 - (Quantity)0.01, halfLength + (Quantity)0.01, layout.Spacing);
            }
            AddSegment(chassis, context, Resources.Strings.bDb(), Resources.Strings.bBe(), Resources.Strings.baU(), UpAxis * -1.0, Origin, halfLength, false, false, default(Quantity));
            AddSegment(chassis, context, Resources.Strings.bEC(), Resources.Strings.bBf(), Resources.Strings.bBF(), UpAxis, Origin, halfLength, false, false, default(Quantity));
            // Relabels every series present at this point. Only a title equal to baU gets the aVe
            // legend; any other title, including those from earlier calls, gets Ty.
            foreach (SeriesConfig series in chassis.Series)
            {
                series.Legend = ((series.Title == Resources.Strings.baU()) ? Resources.Strings.aVe() : Resources.Strings.Ty());
            }
            // The plate begins 0.5 before bodyEnd to overlap the body. The following plane starts
            // 0.3 inside the plate and stops 0.5 short of frameLength.
            AddPlaneItem(chassis, Resources.Strings.bGe(), Resources.Strings.bke(), Resources.Strings.bai(), ForwardVector, bodyEnd - (Quantity)0.5, bodyEnd + plateDepth, frameWidth * (Quantity)0.98, null);
            AddPlaneItem(chassis, Resources.Strings.bGf(), Resources.Strings.bkF(), Resources.Strings.bai(), ForwardVector, bodyEnd + plateDepth - (Quantity)0.3, frameLength - (Quantity)0.5, frameWidth * (Quantity)0.93, null);
            // The ring radius matches the 0.93-width plane just added. Its width never drops below
            // 1.5.
            double ringRadius = RoundToTenth(0.93 * frameWidthValue / 2.0);
            double ringWidth = RoundToTenth(Math.Max(1.5, 0.02 * context.Value + 1.0));
            Quantity ringStart = bodyEnd + plateDepth;
            Quantity ringEnd = frameLength - ScaledOffset(context, 0.03, 1.5);
            // The ring outline runs from 0.4 inside the radius to half the ring width outside it,
            // and is swept from ringStart to ringEnd. SetRangeValues records the same range as
            // Quantity values.
            SectorConfig ring = CreateSurface(Resources.Strings.bkf(), Resources.Strings.bkG(), Resources.Strings.bai(), CreateRing(ringRadius - 0.4, ringRadius + ringWidth * 0.5, 32), new double[3], ToEulerAngles(ForwardVector), ringStart.Value, ringEnd.Value);
            ResultWriter.SetRangeValues(ring, ringStart, ringEnd);
            chassis.Sectors.Add(ring);
            AddPlaneItem(chassis, Resources.Strings.bkg(), Resources.Strings.bkH(), Resources.Strings.bai(), ForwardVector, frameLength - (Quantity)0.8, frameLength, frameWidth * (Quantity)0.88, null);
            Quantity hitchLength = ScaledOffset(context, 0.09, 6.0);
            Quantity hitchTip = ScaledOffset(context, 0.035, 2.5);
            Quantity hitchThickness = frameWidth * (Quantity)0.075;
            Quantity hitchWidth = frameWidth * (Quantity)0.07;
            Quantity tipWidth = frameWidth * (Quantity)0.42;
            // The hitch loop runs +1 first. Each side gets two bars at -spreadX and +spreadX plus
            // a wide tip bar centred at X 0, all offset by offsetY.
            foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[2]
            {
                new ValueTuple<double, string>(1.0, Resources.Strings.Ff()),
                new ValueTuple<double, string>(-1.0, Resources.Strings.Di())
            })
            {
                double sign = side.Item1;
                string suffix = side.Item2;
                double offsetY = RoundToTenth(sign * 0.2 * frameWidthValue);
                // spreadX reduces to 0.175 of the frame width. For example, frame 100 gives bars
                // at X ±17.5, rows at Y ±20, and a tip width of 42.
                double spreadX = RoundToTenth(0.21 * frameWidthValue - 0.035 * frameWidthValue);
                AddSizedPart(chassis, Resources.Strings.bkh() + suffix + Resources.Strings.bkI(), Resources.Strings.bki() + suffix + Resources.Strings.bkJ(), Resources.Strings.bai(), frameLength - (Quantity)0.5, frameLength + hitchLength, hitchWidth, hitchThickness, -spreadX, offsetY);
                AddSizedPart(chassis, Resources.Strings.bkh() + suffix + Resources.Strings.bkj(), Resources.Strings.bki() + suffix + Resources.Strings.bkK(), Resources.Strings.bai(), frameLength - (Quantity)0.5, frameLength + hitchLength, hitchWidth, hitchThickness, spreadX, offsetY);
                // The tip bar covers only the last hitchTip of the hitch length and spans tipWidth
                // across both bars.
                AddSizedPart(chassis, Resources.Strings.bkh() + suffix + Resources.Strings.bkk(), Resources.Strings.bki() + suffix + Resources.Strings.bkL(), Resources.Strings.bai(), frameLength + hitchLength - hitchTip, frameLength + hitchLength, tipWidth, hitchThickness, 0.0, offsetY);
            }
            // The steps sit 0.6 inside half the frame width. Their thickness and arrow size scale
            // with context.Value.
            Quantity stepLevel = frameWidth * (Quantity)0.5 - (Quantity)0.6;
            double stepLevelValue = stepLevel.Value;
            Quantity stepLength = ScaledOffset(context, 0.4, 9.0);
            Quantity stepThickness = ScaledOffset(context, 0.015, 1.0);
            Quantity stepWidth = ScaledOffset(context, 0.05, 2.5);
            double arrowWidth = RoundToTenth(0.14 * context.Value + 5.0);
            double arrowLength = RoundToTenth(0.18 * context.Value + 7.0);
            foreach (ValueTuple<double, string> side in new ValueTuple<double, string>[2]
            {
                new ValueTuple<double, string>(1.0, Resources.Strings.Ff()),
                new ValueTuple<double, string>(-1.0, Resources.Strings.Di())
            })
            {
                double sign = side.Item1;
                string suffix = side.Item2;
                // Each step is centred on the origin along its length axis. It is shifted by half
                // the arrow length in X and placed at sign times the level plus half its thickness
                // in Y.
                AddSizedPart(chassis, Resources.Strings.bGI() + suffix, Resources.Strings.bGi() + suffix + Resources.Strings.bGJ(), Resources.Strings.bBU(), stepWidth * (Quantity)(-0.5), stepWidth * (Quantity)0.5, stepLength, stepThickness, RoundToTenth(-arrowLength / 2.0), RoundToTenth(sign * (RoundToTenth(stepLevelValue) + stepThickness.Value / 2.0)));
                // The arrow is a triangle with its base on the Y axis, arrowWidth wide, and its
                // tip arrowLength along X. It is centred inside the step length and turned -90 for
                // the positive side and 90 for the negative one.
                SectorConfig arrow = CreateSurface(Resources.Strings.bGI() + suffix + Resources.Strings.bdS(), Resources.Strings.bGi() + suffix + Resources.Strings.bGj(), Resources.Strings.bBU(), new DataNode
                {
                    Samples = new List<double[]>
                    {
                        new double[2]
                        {
                            0.0,
                            -arrowWidth / 2.0
                        },
                        new double[2]
                        {
                            arrowLength,
                            0.0
                        },
                        new double[2]
                        {
                            0.0,
                            arrowWidth / 2.0
                        }
                    }
                }, new double[3]
                {
                    RoundToTenth((stepLength.Value - arrowLength) / 2.0),
                    0.0,
                    0.0
                }, new double[3]
                {
                    sign > 0.0 ? (-90) : 90,
                    0.0,
                    0.0
                }, stepLevelValue, stepLevelValue + stepThickness.Value);
                // SweepAngle and Spacing receive the step's bottom and top levels, the same pair
                // that SetRangeValues writes next.
                arrow.SweepAngle = stepLevel.Value;
                arrow.Spacing = (stepLevel + stepThickness).Value;
                ResultWriter.SetRangeValues(arrow, stepLevel, stepLevel + stepThickness);
                chassis.Sectors.Add(arrow);
            }
            // Spans the full outer width along UpAxis, using the layout spacing as its size.
            AddSimpleItem(chassis, Resources.Strings.bGK(), Resources.Strings.bGk(), UpAxis, outerWidth * (Quantity)(-0.5), outerWidth * (Quantity)0.5, layout.Spacing);
            AddDefaultLayers(chassis, Resources.Strings.bkl());
            return chassis;
        }

        /// <summary>
        /// Returns false for a null context. Otherwise it compares Source with bFO ignoring case.
        /// </summary>
        internal static bool IsMarked(EvaluationContext context)
        {
            return (context != null) && string.Equals(context.Source, Resources.Strings.bFO(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For each name in JeiOchreSizes, it adds bFO to the matching type's DefaultKeys once.
        /// Then it moves bkM to the front of the matching options list. Both edits replace the
        /// arrays in place on the shared ComponentType objects.
        /// </summary>
        private static void InsertLayerNames(List<ComponentType> types)
        {
            ComponentType optionsType;
            string[] names = JeiOchreSizes;
            foreach (string name in names)
            {
                // A new finder per name supplies the predicate used by FirstOrDefault. Names with
                // no matching type are skipped.
                SeriesNameFinder finder = new SeriesNameFinder();
                finder.Name = name;
                ComponentType type = types.FirstOrDefault(new Func<ComponentType, bool>(finder.IsSeriesNamed));
                // The Contains check makes repeated calls leave keys unchanged instead of adding
                // bFO twice.
                if (type != null && !type.DefaultKeys.Contains(Resources.Strings.bFO()))
                {
                    List<string> keys = type.DefaultKeys.ToList();
                    // bFO goes right after bFN, or after bDy if bFN is absent, otherwise at the
                    // end. For example, [a, bFN, c] becomes [a, bFN, bFO, c].
                    int index = keys.IndexOf(Resources.Strings.bFN());
                    if (index < 0)
                    {
                        index = keys.IndexOf(Resources.Strings.bDy());
                    }
                    keys.Insert((index >= 0) ? (index + 1) : keys.Count, Resources.Strings.bFO());
                    type.DefaultKeys = keys.ToArray();
                }
            }
            // The predicate delegates are created on first use and kept in static fields, so later
            // calls reuse them.
            optionsType = types.FirstOrDefault(CachedDelegates.PartIsKindEFunc ?? (CachedDelegates.PartIsKindEFunc = new Func<ComponentType, bool>(CachedDelegates.Instance.PartIsKindE)));
            // Acts only when the options exist, are not empty, contain bkM, and do not already
            // start with it. An empty or null list and an already-ordered list are left alone.
            if (optionsType?.EmptyOptions != null && optionsType.EmptyOptions.Length != 0 && optionsType.EmptyOptions[0] != Resources.Strings.bkM() && optionsType.EmptyOptions.Contains(Resources.Strings.bkM()))
            {
                // The new list starts with bkM, followed by the existing options that pass
                // LabelIsNotSpecial.
                optionsType.EmptyOptions = new string[1]
                {
                    Resources.Strings.bkM()
                }.Concat(optionsType.EmptyOptions.Where(CachedDelegates.LabelIsNotSpecialFunc ?? (CachedDelegates.LabelIsNotSpecialFunc = new Func<string, bool>(CachedDelegates.Instance.LabelIsNotSpecial)))).ToArray();
            }
        }

        /// <summary>
        /// Appends a cut pattern chosen by pattern: 2 adds radial spokes, 1 adds wavy bars, and any
        /// other value adds a grid of holes. All sizes scale with the circumradius, and the pattern
        /// stays inside 85 % of it.
        /// </summary>
        internal static void AddWheelSpokes(ChartSettings settings, EvaluationContext context, int pattern, Quantity baseLevel, double depth)
        {
            // strokes carries the target settings plus a Bottom and Top band that reaches 0.3
            // beyond both ends of the depth below baseLevel. It is passed by ref to AddStroke.
            StrokeCollection strokes = default(StrokeCollection);
            strokes.Settings = settings;
            double radius = ComputeCircumradius(context);
            double span = 0.85 * radius;
            strokes.Bottom = baseLevel - (Quantity)depth - (Quantity)0.3;
            strokes.Top = baseLevel + (Quantity)0.3;
            switch (pattern)
            {
                case 2:
                    {
                        double hubRadius = RoundToTenth(0.15 * radius);
                        // The rim radius is half the span minus the larger of 5 % of the radius or
                        // 3 % plus 6, the same margin pattern 1 uses.
                        double rimRadius = RoundToTenth(span / 2.0 - Math.Max(0.05 * radius, 0.03 * radius + 6.0));
                        double hubEdge = RoundToTenth(hubRadius + Math.Max(0.03 * radius, 5.0));
                        double spokeWidth = RoundToTenth(Math.Min(8.0, Math.Max(3.0, 0.025 * radius)));
                        // The count fits spokes around the hub edge at 2.4 spoke widths apart, is
                        // clamped to 8..24, and is then forced even. For example, radius 400 gives
                        // hubEdge 72 and width 8, so floor(452.4 / 19.2) = 23, which becomes 22.
                        int spokeCount = Math.Max(8, Math.Min(24, (int)Math.Floor(6.283185307179586 * hubEdge / (2.4 * spokeWidth))));
                        if (spokeCount % 2 == 1)
                        {
                            spokeCount--;
                        }
                        double halfSpoke = spokeWidth / 2.0;
                        for (int index = 0; index < spokeCount; index++)
                        {
                            // The half-step offset puts the first spoke between axis directions
                            // rather than on one.
                            double angle = 6.283185307179586 * (index + 0.5) / spokeCount;
                            double cos = Math.Cos(angle);
                            double sin = Math.Sin(angle);
                            List<double[]> points = new List<double[]>();
                            // The four points are the corners of a spoke-wide strip from hubEdge
                            // to rimRadius, listed hub-right, rim-right, rim-left, hub-left, so
                            // they form one closed quadrilateral.
                            points.Add(new double[2]
                            {
                                RoundToTenth(hubEdge * cos + halfSpoke * sin),
                                RoundToTenth(hubEdge * sin - halfSpoke * cos)
                            });
                            points.Add(new double[2]
                            {
                                RoundToTenth(rimRadius * cos + halfSpoke * sin),
                                RoundToTenth(rimRadius * sin - halfSpoke * cos)
                            });
                            points.Add(new double[2]
                            {
                                RoundToTenth(rimRadius * cos - halfSpoke * sin),
                                RoundToTenth(rimRadius * sin + halfSpoke * cos)
                            });
                            points.Add(new double[2]
                            {
                                RoundToTenth(hubEdge * cos - halfSpoke * sin),
                                RoundToTenth(hubEdge * sin + halfSpoke * cos)
                            });
                            AddStroke(Resources.Strings.bkm() + (index + 1).ToString(), Resources.Strings.bkN() + (index + 1).ToString() + Resources.Strings.dt(), points, ref strokes);
                        }
                        // Adds a hub disc twice hubRadius wide that starts 0.5 below baseLevel,
                        // and tags it with bbH.
                        TagShape(AddRange(strokes.Settings, Resources.Strings.bkn(), Resources.Strings.bkO(), Resources.Strings.aIM(), baseLevel - (Quantity)0.5, baseLevel + (Quantity)RoundToTenth(Math.Max(1.5, 0.008 * radius)), Quantity.FromNumber(2.0 * hubRadius), 0.0, 0.0), Resources.Strings.bbH());
                        break;
                    }
                case 1:
                    {
                        double rimRadius = RoundToTenth(span / 2.0 - Math.Max(0.05 * radius, 0.03 * radius + 6.0));
                        double amplitude = RoundToTenth(Math.Max(1.5, 0.012 * radius));
                        double barWidth = RoundToTenth(Math.Max(3.0, 0.02 * radius));
                        double margin = Math.Max(3.0, 0.02 * radius);
                        double pitch = Math.Max(2.2 * (barWidth + 2.0 * amplitude), 0.07 * radius);
                        // Bars are spaced by pitch across the usable rim diameter. The count is at
                        // least 3 and forced odd so one bar is centred at offset 0. For example,
                        // radius 400 gives rim 150, pitch 38.72 and 7 bars.
                        int barCount = Math.Max(3, (int)Math.Floor(2.0 * (rimRadius - margin) / pitch));
                        if (barCount % 2 == 0)
                        {
                            barCount--;
                        }
                        int drawn = 0;
                        for (int index = 0; index < barCount; index++)
                        {
                            double offset = RoundToTenth((index - (barCount - 1) / 2.0) * pitch);
                            // reach is the farthest edge of the bar from the centre line,
                            // including the wave. halfLength is the chord half-length at that
                            // reach minus the margin.
                            double reach = Math.Abs(offset) + amplitude + barWidth / 2.0;
                            double halfLength = Math.Sqrt(Math.Max(0.0, rimRadius * rimRadius - reach * reach)) - margin;
                            // Bars shorter than three bar widths are skipped. drawn counts only
                            // the kept bars, so stroke names stay consecutive.
                            if (!(halfLength < 3.0 * barWidth))
                            {
                                // segments is always even and at least 4, so the wave starts and
                                // ends at +amplitude.
                                int segments = Math.Max(4, (int)(halfLength / Math.Max(6.0, 0.04 * radius)) * 2);
                                List<double[]> upper = new List<double[]>();
                                List<double[]> lower = new List<double[]>();
                                for (int step = 0; step <= segments; step++)
                                {
                                    double x = RoundToTenth((0.0 - halfLength) + 2.0 * halfLength * step / segments);
                                    double wave = ((step % 2 == 0) ? amplitude : (0.0 - amplitude));
                                    upper.Add(new double[2]
                                    {
                                        x,
                                        RoundToTenth(offset + wave + barWidth / 2.0)
                                    });
                                    lower.Add(new double[2]
                                    {
                                        x,
                                        RoundToTenth(offset + wave - barWidth / 2.0)
                                    });
                                }
                                // The upper edge runs left to right and the reversed lower edge
                                // runs back, giving one closed outline for the bar.
                                lower.Reverse();
                                upper.AddRange(lower);
                                drawn++;
                                AddStroke(Resources.Strings.bkm() + drawn.ToString(), Resources.Strings.bko() + drawn.ToString() + Resources.Strings.dt(), upper, ref strokes);
                            }
                        }
                        break;
                    }
                default:
                    {
                        double holeSize = RoundToTenth(Math.Min(12.0, Math.Max(6.0, 0.04 * radius)));
                        double pitch = RoundToTenth(Math.Max(2.1 * holeSize, 0.07 * radius));
                        // limit bounds each coordinate of a hole, and maxDistance bounds its
                        // radial distance. For example, radius 400 gives hole 12, pitch 28, limit
                        // 146.6 and maxDistance 146.
                        double limit = 0.98 * span / 2.0 - Math.Max(0.05 * radius, holeSize);
                        double maxDistance = span / 2.0 - (0.03 * radius + 6.0) - holeSize / 2.0;
                        // steps sets the grid extent: with limit 146.6 and pitch 28 it is 5,
                        // giving an 11 by 11 candidate grid.
                        int steps = (int)Math.Floor(limit / pitch);
                        int count = 0;
                        for (int row = -steps; row <= steps; row++)
                        {
                            for (int column = -steps; column <= steps; column++)
                            {
                                double x = RoundToTenth(row * pitch);
                                double y = RoundToTenth(column * pitch);
                                // A hole is kept only if its edges stay inside limit on both axes
                                // and its centre is within maxDistance. For example, (140, 0) is
                                // kept but (140, 140) is dropped at distance 198.
                                if (!(Math.Abs(x) + holeSize / 2.0 > limit) && !(Math.Abs(y) + holeSize / 2.0 > limit) && !(Math.Sqrt(x * x + y * y) > maxDistance))
                                {
                                    // count is incremented only for kept holes, so names are
                                    // consecutive. Each hole spans the full strokes band and is
                                    // marked IsVoid.
                                    AddRange(strokes.Settings, Resources.Strings.bkP() + (++count).ToString(), Resources.Strings.bkp() + count.ToString() + Resources.Strings.bbg(), Resources.Strings.q(), strokes.Bottom, strokes.Top, Quantity.FromNumber(holeSize), x, y).IsVoid = true;
                                }
                            }
                        }
                        break;
                    }
            }
        }
    }
}
