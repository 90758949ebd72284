/*
 * Builds chart settings for several component kinds from an EvaluationContext, and rewires
 * resolvers on a list of component definitions. The builders read context.Value, named variables
 * and measures, pass derived sizes through RoundToTenth and ScaledOffset, and stack parts along an
 * axis. Each part's extent range is usually placed just above the one before it. BuildPrimary,
 * BuildSecondary and BuildSummary each return a new ChartSettings, while AddCoreElements changes
 * and returns the chart it is given. ApplyOverrides swaps or wraps resolvers and adds a column
 * whose evaluator is ComputeHeight, which itself depends on ComputeMinimumSize. Every builder adds
 * the same bra tag before it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Replaces the base frame's sectors that SectorKeyIsBRO matches with a new panel frame, then
        /// adds the motor, the rings, the slide tracks and the four housing feet.
        /// </summary>
        private static ChartSettings BuildPrimary(EvaluationContext context)
        {
            // Starts from the annotated base frame, so later steps can find, remove and replace
            // sectors it already holds.
            ChartSettings result = BuildAnnotatedFrame(context);
            double size = context.Value;
            double amount = ResolveAmount(context);
            double height = context.GetVariable(global::Resources.Strings.bRL());
            double z = context.GetVariable(global::Resources.Strings.bRl());
            double y = context.GetVariable(global::Resources.Strings.bRM());
            double x = context.GetVariable(global::Resources.Strings.bRc());
            // The shell sizes grow linearly with context.Value; for Value 10 they are 190 and 46
            // before rounding. AddCoreElements uses the same two formulas, so the glyph sizes
            // match in both paths.
            double shellWidth = RoundToTenth(4.0 * size + 150.0);
            double shellHeight = RoundToTenth(0.6 * size + 40.0);
            Quantity halfW = ResolveMeasure(context, global::Resources.Strings.bRl());
            Quantity halfH = ResolveMeasure(context, global::Resources.Strings.bRM());
            Quantity depth = ResolveMeasure(context, global::Resources.Strings.bRc());
            Quantity rod = ResolveMeasure(context, global::Resources.Strings.bRd());
            Quantity slideOffset = ResolveMeasure(context, global::Resources.Strings.bRm());
            Quantity motorOffset = ResolveMeasure(context, global::Resources.Strings.bRN());
            Quantity boltLength = ResolveMeasure(context, global::Resources.Strings.bRf());
            // The panel thickness; both frame plates and the infill below are placed relative to
            // it.
            Quantity panelT = ScaledOffset(context, 0.6, 40.0);
            Vector3 center = new Vector3(0.0, 0.0, height);
            // Frame parts point against UpAxis, while the rings and tracks added later use UpAxis
            // itself.
            Vector3 outward = UpAxis * -1.0;

            AddAnnotation(result, global::Resources.Strings.tK(), global::Resources.Strings.bRn(), global::Resources.Strings.bpA(), 70);
            // The index is read before RemoveMatching runs, so the new frame goes back where that
            // sector sat. It is -1 when the name is absent, and the insert below then falls back
            // to position 0.
            int pathStart = FindIndexByName(result, global::Resources.Strings.bRO());
            RemoveMatching(result, CachedDelegates.SectorKeyIsBROFunc ?? (CachedDelegates.SectorKeyIsBROFunc = new Func<SectorConfig, bool>(CachedDelegates.Instance.SectorKeyIsBRO)));

            // The frame is built in its own ChartSettings so that its sectors can be spliced in as
            // one block at pathStart, rather than appended at the end.
            ChartSettings frame = new ChartSettings();
            // The first plate runs from 0 to ScaledOffset(0.1, 6), and the plate on the next line
            // ends at panelT with the same thickness, so the two bound the panel from either side.
            AddSegmentedPart(frame, global::Resources.Strings.bRO(), global::Resources.Strings.bRo(), global::Resources.Strings.bai(), outward, center, (Quantity)0.0, ScaledOffset(context, 0.1, 6.0), depth * (Quantity)0.62);
            AddSegmentedPart(frame, global::Resources.Strings.bRP(), global::Resources.Strings.bRp(), global::Resources.Strings.bai(), outward, center, panelT - ScaledOffset(context, 0.1, 6.0), panelT, depth * (Quantity)0.62);

            // Two mirrored parts are made: side +1 and -1 choose the sign of the last offset,
            // ±0.26·x, and the tag is added to each name.
            foreach ((double side, string tag) in new[] { (1.0, global::Resources.Strings.Ff()), (-1.0, global::Resources.Strings.Di()) })
            {
                AddSizedPart(frame, global::Resources.Strings.bRQ() + tag, global::Resources.Strings.bRq() + tag + global::Resources.Strings.dt(), global::Resources.Strings.bai(),
                    Quantity.FromNumber(RoundToTenth(height)) - depth * (Quantity)0.06, Quantity.FromNumber(RoundToTenth(height)) + depth * (Quantity)0.06,
                    panelT - ScaledOffset(context, 0.2, 12.0) + (Quantity)1.0, depth * (Quantity)0.08, -0.5 * shellHeight, side * RoundToTenth(0.26 * x));
            }

            // The infill runs between the inner faces of the two plates and reaches 1.0 into each,
            // so it has no gap with either.
            AddSegmentedPart(frame, global::Resources.Strings.Blq(), global::Resources.Strings.bRR(), global::Resources.Strings.tK(), outward, center,
                ScaledOffset(context, 0.1, 6.0) - (Quantity)1.0, panelT - ScaledOffset(context, 0.1, 6.0) + (Quantity)1.0,
                ScaledOffset(context, 0.3, 12.0));
            AddSegmentedPart(frame, global::Resources.Strings.bRr(), global::Resources.Strings.bRS(), global::Resources.Strings.tK(), outward, center,
                ScaledOffset(context, 0.1, 6.0) - (Quantity)0.5, ScaledOffset(context, 0.25, 14.0), ScaledOffset(context, 0.6, 22.0));

            // Splices the frame in before the glyph and the other parts are added; those later
            // parts are appended after the original sectors.
            result.Sectors.InsertRange(pathStart < 0 ? 0 : pathStart, frame.Sectors);
            // The final true argument separates this call from the one in AddCoreElements, which
            // passes false with the same sizes.
            AddFinalGlyph(result, context, height, shellHeight, shellWidth, x, panelT, rod, depth, boltLength, true);

            // The code comparison picks one of two layouts for the motor and for its track below;
            // everything else is the same in both cases.
            bool inlandShaft = context.Code == global::Resources.Strings.bRs();
            AddSegmentedPart(result, global::Resources.Strings.bRT(), global::Resources.Strings.bRt(), global::Resources.Strings.bai(), UpAxis, new Vector3(0.0, RoundToTenth(0.05 * z), RoundToTenth(height + 0.04 * z)), halfH * (Quantity)0.12, halfH * (Quantity)0.88, halfW * (Quantity)0.98);

            Vector3 motorSide = inlandShaft ? DownVector : ForwardVector;
            // With inlandShaft the height is folded into the position's third coordinate.
            // Otherwise the position sits at 0 there and the offset goes into the second. For
            // y=100, z=200, amount=50 and height=300, this gives (50, 0, 370) or (50, 70, 0).
            Vector3 motorBody = inlandShaft ? new Vector3(RoundToTenth(0.5 * y), 0.0, RoundToTenth(height + 0.5 * z - 0.6 * amount)) : new Vector3(RoundToTenth(0.5 * y), RoundToTenth(0.5 * z - 0.6 * amount), 0.0);
            // In the case without inlandShaft, the height that was left out of motorBody goes into
            // the extent instead: it starts at height, and height is also added to motorMax.
            Quantity motorMin = inlandShaft ? Quantity.FromNumber(0.0) : Quantity.FromNumber(RoundToTenth(height));
            Quantity motorMax = inlandShaft ? halfW * (Quantity)0.1 + ScaledOffsetFromHeight(context, 0.25, 8.0) : halfW * (Quantity)0.15 + (Quantity)height + ScaledOffsetFromHeight(context, 0.25, 8.0);
            AddSegmentedPart(result, global::Resources.Strings.bRU(), global::Resources.Strings.bRu(), global::Resources.Strings.bai(), motorSide, motorBody, motorMin, motorMax, ScaledOffsetFromHeight(context, 1.3, 10.0));
            // For this ring and the other circle rings, the angle is half of 360 divided by the
            // count: 8 and 22.5 here, 16 and 11.25, 12 and 15, 6 and 30, 4 and 45 elsewhere.
            AddCircleRing(result, global::Resources.Strings.bRV(), global::Resources.Strings.bRv(), global::Resources.Strings.tO(), UpAxis, center, RoundToTenth(0.39 * z), halfH - ScaledOffset(context, 0.04, 3.0), halfH + ScaledOffset(context, 0.12, 8.0), ScaledOffset(context, 0.08, 6.0), 8, 22.5);
            // Two collars sit at height ± 0.25·z with the same radial range, one above and one
            // below the centre.
            AddSegmentedPart(result, global::Resources.Strings.bRW(), global::Resources.Strings.bRw(), global::Resources.Strings.tO(), UpAxis, new Vector3(0.0, 0.0, RoundToTenth(height + 0.25 * z)), halfH + ScaledOffset(context, 0.08, 5.0) - (Quantity)1.0, halfH + ScaledOffset(context, 0.16, 10.0), ScaledOffset(context, 0.18, 8.0));
            AddSegmentedPart(result, global::Resources.Strings.aVc(), global::Resources.Strings.bRX(), global::Resources.Strings.tO(), UpAxis, new Vector3(0.0, 0.0, RoundToTenth(height - 0.25 * z)), halfH + ScaledOffset(context, 0.08, 5.0) - (Quantity)1.0, halfH + ScaledOffset(context, 0.16, 10.0), ScaledOffset(context, 0.18, 8.0));

            // The slide track's outer end is halfH plus the slideOffset measure, and the ring
            // below runs trackDepth inward from there.
            Quantity slideBase = halfH + slideOffset;
            Quantity trackDepth = ScaledOffset(context, 0.12, 6.0);
            Quantity trackWidth = ScaledOffsetFromHeight(context, 0.12, 6.0);
            // The radius mixes two linear terms in size. For size 10 it is 0.25·17.5 + 0.25·59 =
            // 19.125 before rounding, and the second value is 9.2. The extent reaches 0.5 past
            // each end of the track.
            AddPolygonRing(result, global::Resources.Strings.bRx(), global::Resources.Strings.bRY(), UpAxis, center, RoundToTenth(0.25 * (1.15 * size + 6.0) + 0.25 * (1.9 * size + 40.0)), RoundToTenth(0.12 * size + 8.0), slideBase - trackDepth - (Quantity)0.5, slideBase + (Quantity)0.5, 4);

            // Follows the same rule as motorMin and motorMax: height is added only when motorBody
            // does not already carry it.
            Quantity trackMid = inlandShaft ? motorOffset : motorOffset + (Quantity)height;
            // Uses the formula from the slide ring with amount in place of size, and runs along
            // motorSide from motorBody, so it follows the chosen motor layout.
            AddPolygonRing(result, global::Resources.Strings.bRy(), global::Resources.Strings.bRZ(), motorSide, motorBody, RoundToTenth(0.25 * (1.15 * amount + 6.0) + 0.25 * (1.9 * amount + 40.0)), RoundToTenth(0.12 * amount + 8.0), trackMid - trackWidth - (Quantity)0.5, trackMid + (Quantity)0.5, 4);

            // housingW equals (y + 0.8·size + 60) + (shellHeight + shellWidth + 0.15·x + 20).
            // Together with the centre on the next lines, the housing reaches from -(shellHeight +
            // shellWidth + 0.15·x + 20) to y + 0.8·size + 60 along the first coordinate.
            double housingW = RoundToTenth(y + (0.8 * size + 40.0) + shellHeight + shellWidth + 0.15 * x + 40.0);
            double housingD = RoundToTenth(x + 40.0);
            // Half the difference of the two extents above. For example, extents of 300 and 200
            // give a centre of 50 and a width of 500, so the housing spans -200 to 300. The value
            // is used as the first coordinate of each foot.
            double housingCenterY = RoundToTenth(0.5 * (y + (0.8 * size + 40.0) + 20.0 - (shellHeight + shellWidth + 0.15 * x + 20.0)));
            // The counter numbers the feet 1 to 4 in loop order, which goes around the corners
            // (-1,-1), (1,-1), (1,1), (-1,1).
            int niche = 0;
            foreach ((int sx, int sy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                niche++;
                // Each foot is set in from its edge by 6% of the housing width and 12% of its
                // depth.
                Vector3 p = new Vector3(RoundToTenth(housingCenterY + sx * (0.5 * housingW - 0.06 * housingW)), RoundToTenth(sy * (0.5 * housingD - 0.12 * housingD)), 0.0);
                // The extent starts at -0.5 and ends 0.5 past the bolt length plus a clearance, so
                // it reaches a little beyond both faces.
                SectorConfig transformer = AddSegmentedPart(result, global::Resources.Strings.bRz() + niche.ToString(), global::Resources.Strings.brA() + niche.ToString() + global::Resources.Strings.bez(), global::Resources.Strings.q(), ForwardVector, p, (Quantity)(-0.5), boltLength + ScaledOffset(context, 0.02, 2.0) + (Quantity)0.5, ScaledOffset(context, 0.1, 12.0));
                // Marks the foot as void and sets its Kind to the same string that was passed as
                // its group.
                transformer.IsVoid = true;
                transformer.Kind = global::Resources.Strings.q();
            }

            // The same tag is added by every builder in this file.
            result.Tags.Add(global::Resources.Strings.bra());
            return result;
        }

        private static ChartSettings BuildSecondary(EvaluationContext context)
        {
            ChartSettings frame = BuildFooterFrame(context);
            Quantity railFront = ResolveMeasure(context, global::Resources.Strings.bAw());
            Quantity cover = ResolveMeasure(context, global::Resources.Strings.bBK());
            Quantity face = ResolveMeasure(context, global::Resources.Strings.bCj());
            double size = context.Value;
            // For size 10 this is 114, so the rings sit at radii near 49, 57 and 60.4.
            double wallWidth = RoundToTenth(2.4 * size + 90.0);
            // The lowest ring runs from the face to face plus ScaledOffset(0.3, 20), with 0.5
            // added at each end.
            Quantity coverH = face + ScaledOffset(context, 0.3, 20.0);
            Quantity boltBase = face + cover * (Quantity)0.34;
            Quantity coverTop = face + cover;
            Quantity capTop = coverTop + ScaledOffset(context, 0.12, 8.0);

            AddCircleRing(frame, global::Resources.Strings.brB(), global::Resources.Strings.brb(), global::Resources.Strings.tO(), ForwardVector, Origin, RoundToTenth(0.43 * wallWidth),
                face - (Quantity)0.5, coverH + (Quantity)0.5, ScaledOffset(context, 0.06, 4.0), 16, 11.25);
            // This ring begins just above the next ring's top and ends just below the cover top.
            // Its width is 4% of the railFront measure.
            AddCircleRing(frame, global::Resources.Strings.bRg(), global::Resources.Strings.brC(), global::Resources.Strings.bai(), ForwardVector, Origin, RoundToTenth(0.5 * wallWidth),
                boltBase + ScaledOffset(context, 0.05, 4.0) + (Quantity)1.0, coverTop - ScaledOffset(context, 0.02, 2.0), railFront * (Quantity)0.04, 12, 15.0);
            AddCircleRing(frame, global::Resources.Strings.brc(), global::Resources.Strings.brD(), global::Resources.Strings.tO(), ForwardVector, Origin, RoundToTenth(0.53 * wallWidth),
                boltBase - ScaledOffset(context, 0.03, 2.0), boltBase + ScaledOffset(context, 0.05, 4.0) + ScaledOffset(context, 0.04, 3.0), ScaledOffset(context, 0.08, 6.0), 8, 22.5);
            // The part is shifted to -0.28·wallWidth on the first coordinate and sits above the
            // cap with a gap of ScaledOffset(0.2, 12).
            AddSegmentedPart(frame, global::Resources.Strings.brd(), global::Resources.Strings.brE(), global::Resources.Strings.brd(), ForwardVector, new Vector3(RoundToTenth(-0.28 * wallWidth), 0.0, 0.0),
                capTop + ScaledOffset(context, 0.2, 12.0), capTop + ScaledOffset(context, 0.2, 12.0) + ScaledOffset(context, 0.5, 25.0), ScaledOffset(context, 0.1, 6.0));

            frame.Tags.Add(global::Resources.Strings.bra());
            return frame;
        }

        /// <summary>
        /// Adds the glyph, a ring and three optional branch parts to the chart it is given, and
        /// returns that same instance. The sizes match BuildPrimary, so both paths give the same
        /// glyph.
        /// </summary>
        private static ChartSettings AddCoreElements(ChartSettings chart, EvaluationContext context, bool withBranches)
        {
            double size = context.Value;
            double height = context.GetVariable(global::Resources.Strings.bRL());
            double z = context.GetVariable(global::Resources.Strings.bRl());
            // The value read here is discarded; halfH is taken from the measure of the same name
            // on a later line.
            context.GetVariable(global::Resources.Strings.bRM());
            double x = context.GetVariable(global::Resources.Strings.bRc());
            double shellWidth = RoundToTenth(4.0 * size + 150.0);
            double shellHeight = RoundToTenth(0.6 * size + 40.0);
            Quantity halfH = ResolveMeasure(context, global::Resources.Strings.bRM());
            Quantity depth = ResolveMeasure(context, global::Resources.Strings.bRc());
            Quantity rod = ResolveMeasure(context, global::Resources.Strings.bRd());
            Quantity boltLength = ResolveMeasure(context, global::Resources.Strings.bRf());
            Quantity panelT = ScaledOffset(context, 0.6, 40.0);
            Vector3 center = new Vector3(0.0, 0.0, height);
            // false is the only argument that differs from the call in BuildPrimary.
            AddFinalGlyph(chart, context, height, shellHeight, shellWidth, x, panelT, rod, depth, boltLength, false);
            // The count of 6 and angle of 30 follow the half-spacing rule, since 360 / 6 / 2 = 30.
            AddCircleRing(chart, global::Resources.Strings.bre(), global::Resources.Strings.brF(), global::Resources.Strings.tO(), UpAxis, center, RoundToTenth(0.4 * z), halfH - ScaledOffset(context, 0.04, 3.0), halfH + ScaledOffset(context, 0.12, 8.0), ScaledOffset(context, 0.08, 6.0), 6, 30.0);

            // The guard tests SectorKeyIsZm, but the host is chosen with SectorKeyIsCDB; the guard
            // also requires a sector passing that second test, so the branches are skipped otherwise.
            if (withBranches && chart.Sectors.Any(CachedDelegates.SectorKeyIsZmFunc ?? (CachedDelegates.SectorKeyIsZmFunc = new Func<SectorConfig, bool>(CachedDelegates.Instance.SectorKeyIsZm)))
                && chart.Sectors.Any(CachedDelegates.SectorKeyIsCDBFunc ?? (CachedDelegates.SectorKeyIsCDBFunc = new Func<SectorConfig, bool>(CachedDelegates.Instance.SectorKeyIsCDB))))
            {
                // The host's first two Minimums give the centre around which the three branches
                // are placed.
                SectorConfig host = chart.Sectors.First(CachedDelegates.SectorKeyIsCDBFunc ?? (CachedDelegates.SectorKeyIsCDBFunc = new Func<SectorConfig, bool>(CachedDelegates.Instance.SectorKeyIsCDB)));
                double x2 = host.Minimums[0];
                double y = host.Minimums[1];
                // For size 10 the diameter is 180, so the branches lie at radius 0.38·180 = 68.4
                // from the host centre.
                double diameter = RoundToTenth(3.0 * size + 150.0);
                int branch = 0;
                // The angles are 120° apart. At 90° the branch sits at (x2, y + 68.4) and at 210°
                // near (x2 - 59.2, y - 34.2), after rounding to tenths.
                foreach (double angle in new[] { 90.0, 210.0, 330.0 })
                {
                    branch++;
                    // Converts degrees to radians for Math.Cos and Math.Sin. Cos(90°) is not
                    // exactly 0 in double arithmetic, and RoundToTenth on the coordinate absorbs
                    // the difference.
                    double radians = angle * System.Math.PI / 180.0;
                    AddSegmentedPart(chart, global::Resources.Strings.brf() + branch.ToString(), global::Resources.Strings.brG() + branch.ToString() + global::Resources.Strings.dt(), global::Resources.Strings.zm(), ForwardVector, new Vector3(RoundToTenth(x2 + 0.38 * diameter * System.Math.Cos(radians)), RoundToTenth(y + 0.38 * diameter * System.Math.Sin(radians)), 0.0), (Quantity)0.0, ScaledOffset(context, 0.15, 25.0) + (Quantity)1.0, ScaledOffset(context, 0.2, 14.0));
                }
            }

            // bra is added without checking, so a chart that already has it gets it twice. bon, on
            // the next lines, is added only if it is missing.
            chart.Tags.Add(global::Resources.Strings.bra());
            if (!chart.Tags.Contains(global::Resources.Strings.bon()))
            {
                chart.Tags.Add(global::Resources.Strings.bon());
            }

            return chart;
        }

        /// <summary>
        /// Builds a complete chart from nothing. It adds annotations, two splines and four void
        /// feet, a body with two end caps along UpAxis, then a stack of plane items along
        /// ForwardVector. Each level of that stack starts from the top of the one below: body,
        /// dividers, header, sill and member, then flange.
        /// </summary>
        private static ChartSettings BuildSummary(EvaluationContext context)
        {
            ChartSettings result = new ChartSettings();
            AddLaneAnnotations(result, global::Resources.Strings.brg(), global::Resources.Strings.brH());
            AddAnnotation(result, global::Resources.Strings.bRh(), global::Resources.Strings.brh(), global::Resources.Strings.brI(), 40);
            AddAnnotation(result, global::Resources.Strings.bri(), global::Resources.Strings.brJ(), global::Resources.Strings.brj(), 40);
            AddAnnotation(result, global::Resources.Strings.tK(), global::Resources.Strings.brK(), global::Resources.Strings.bpA(), 70);
            double size = context.Value;
            double amount = ResolveAmount(context);
            double height = context.GetVariable(global::Resources.Strings.bqx());
            double width = context.GetVariable(global::Resources.Strings.bRA());
            double span = context.GetVariable(global::Resources.Strings.bRc());
            double baseWidth = context.GetVariable(global::Resources.Strings.bqy());
            Quantity baseQty = ResolveMeasure(context, global::Resources.Strings.bqy());
            Quantity widthQty = ResolveMeasure(context, global::Resources.Strings.bRA());
            Quantity bodyLength = ResolveMeasure(context, global::Resources.Strings.bRB());
            Quantity spanQty = ResolveMeasure(context, global::Resources.Strings.bRc());
            Quantity flangeQty = ResolveMeasure(context, global::Resources.Strings.bRd());
            Quantity radius = ResolveMeasure(context, global::Resources.Strings.bRe());
            Quantity casing = ResolveMeasure(context, global::Resources.Strings.bRf());
            Vector3 center = new Vector3(0.0, 0.0, height);
            // The first spline runs from 0 to the casing measure, and the second sits on top of
            // it, ScaledOffset(0.1, 6) thick, with a smaller radius and 0.5 of the base.
            AddSpline(result, global::Resources.Strings.Bnh(), global::Resources.Strings.brk(), global::Resources.Strings.tO(), (Quantity)0.0, casing, baseQty * (Quantity)0.8, radius, 0.0, 0.0);
            AddSpline(result, global::Resources.Strings.brL(), global::Resources.Strings.brl(), global::Resources.Strings.tO(), casing, casing + ScaledOffset(context, 0.1, 6.0), baseQty * (Quantity)0.5, radius * (Quantity)0.6, 0.0, 0.0);
            int branch = 0;
            foreach ((int sx, int sy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                branch++;
                // Unlike the feet in BuildPrimary, these are placed about Origin: ±0.32·baseWidth
                // on one axis and ±0.36·(3·size + 120) on the other.
                Vector3 footPoint = new Vector3(RoundToTenth(sx * 0.32 * baseWidth), RoundToTenth(sy * 0.36 * (3.0 * size + 120.0)), 0.0);
                SectorConfig transformer = AddSegmentedPart(result, global::Resources.Strings.bRz() + branch.ToString(), global::Resources.Strings.brA() + branch.ToString() + global::Resources.Strings.bez(), global::Resources.Strings.q(), ForwardVector, footPoint, (Quantity)(-0.5), casing + (Quantity)0.5, ScaledOffset(context, 0.1, 12.0));
                transformer.IsVoid = true;
                transformer.Kind = global::Resources.Strings.q();
            }

            // The body begins above the bqx measure by ScaledOffset(0.9, 30). The body, dividers,
            // header and flange that follow are all measured from bodyStart.
            Quantity bodyStart = ResolveMeasure(context, global::Resources.Strings.bqx()) + ScaledOffset(context, 0.9, 30.0);
            AddPlaneItem(result, global::Resources.Strings.brM(), global::Resources.Strings.brm(), global::Resources.Strings.bai(), ForwardVector, casing, bodyStart, widthQty * (Quantity)1.3, null);
            AddPlaneItem(result, global::Resources.Strings.brN(), global::Resources.Strings.brn(), global::Resources.Strings.bai(), ForwardVector, bodyStart - ScaledOffset(context, 0.1, 6.0), bodyStart, widthQty * (Quantity)1.45, null);

            // One ChoiceContext is shared by both loop passes and all six DrawChoiceSymbol calls,
            // so any state a call leaves in it is seen by the later ones.
            ChoiceContext choice = new ChoiceContext { Context = context };
            // Two caps are built: one against UpAxis sized from size, with useRange false, and one
            // along UpAxis sized from amount, with useRange true. The flag picks BuildRange or
            // BuildAmount for the cap length, and also sets the marker's fill.
            foreach ((string anchor, string hint, Vector3 direction, double length, string markerName, string markerBody, bool useRange) in new[]
            {
                (global::Resources.Strings.aks(), global::Resources.Strings.brO(), UpAxis * -1.0, size, global::Resources.Strings.mC(), global::Resources.Strings.aVe(), false),
                (global::Resources.Strings.aup(), global::Resources.Strings.bro(), UpAxis, amount, global::Resources.Strings.Lx(), global::Resources.Strings.Ty(), true)
            })
            {
                // A fresh flag is made for each pass. It is passed by ref together with choice, so
                // the three calls below see each other's changes in the order written.
                ChoiceFlag choiceFlag = new ChoiceFlag { UseHeight = useRange };
                Quantity capLength = useRange ? BuildRange(context) : BuildAmount(context);
                Quantity rearZ = baseQty * (Quantity)0.5;
                // Called before the first part is built because its result, depth2, sets both
                // where that part ends and where the second part begins.
                Quantity depth2 = DrawChoiceSymbol(0.12, 8.0, ref choice, ref choiceFlag);
                // This part ends 0.5 past where the next one starts, so the two overlap slightly.
                AddSegmentedPart(result, anchor, hint, global::Resources.Strings.bai(), direction, center, (Quantity)0.0, rearZ - depth2 + (Quantity)0.5, DrawChoiceSymbol(1.25, 12.0, ref choice, ref choiceFlag));
                AddSegmentedPart(result, anchor + global::Resources.Strings.bJW(), hint + global::Resources.Strings.brP(), global::Resources.Strings.bai(), direction, center, rearZ - depth2, rearZ, DrawChoiceSymbol(1.9, 40.0, ref choice, ref choiceFlag));
                // The void part starts at 0.2 of the width measure and ends 0.01 past rearZ.
                AddSegmentedPart(result, anchor + global::Resources.Strings.bdR(), hint + global::Resources.Strings.brp(), global::Resources.Strings.q(), direction, center, Quantity.FromNumber(0.0) + widthQty * (Quantity)0.2, rearZ + (Quantity)0.01, capLength).IsVoid = true;
                // Uses the same radius formula as the track rings in BuildPrimary, but with 1.25
                // in place of 1.15, applied to this pass's length.
                AddPolygonRing(result, anchor + global::Resources.Strings.brQ(), global::Resources.Strings.brq() + hint.ToLowerInvariant() + global::Resources.Strings.dt(), direction, center, RoundToTenth(0.25 * (1.25 * length + 12.0) + 0.25 * (1.9 * length + 40.0)), RoundToTenth(0.12 * length + 8.0), rearZ - depth2 - (Quantity)0.5, rearZ + (Quantity)0.5, 4);
                // The marker sits half the base width out along the cap's direction from the
                // centre, and takes rearZ as its last argument.
                SeriesConfig item = CreateMarker(markerName, markerBody, center + direction * (0.5 * baseWidth), direction, rearZ);
                item.IsFilled = useRange;
                item.Caption += global::Resources.Strings.bam();
                result.Series.Add(item);
            }

            // DownVector * -1.0 is passed as the direction; the part is centred at height -
            // 0.35·size - 10.
            AddSegmentedPart(result, global::Resources.Strings.aVc(), global::Resources.Strings.bRX(), global::Resources.Strings.tO(), DownVector * -1.0, new Vector3(0.0, 0.0, RoundToTenth(height - 0.35 * size - 10.0)), widthQty * (Quantity)0.6, widthQty * (Quantity)0.65 + ScaledOffset(context, 0.1, 8.0), ScaledOffset(context, 0.18, 8.0));

            // The body plane reaches 0.5 past bodyStart and bodyEnd.
            Quantity bodyEnd = bodyStart + bodyLength;
            AddPlaneItem(result, global::Resources.Strings.brR(), global::Resources.Strings.brr(), global::Resources.Strings.tK(), ForwardVector, bodyStart - (Quantity)0.5, bodyEnd + (Quantity)0.5, widthQty, null);

            // Dividers sit at 20%, 40%, 60% and 80% of the body length. Each is
            // ±ScaledOffset(0.01, 1) thick and 1.5% wider than the body, so it shows past the
            // body's surface.
            int divider = 0;
            foreach (double t in new[] { 0.2, 0.4, 0.6, 0.8 })
            {
                divider++;
                AddPlaneItem(result, global::Resources.Strings.brS() + divider.ToString(), global::Resources.Strings.brs() + divider.ToString(), global::Resources.Strings.tK(), ForwardVector, bodyStart + bodyLength * (Quantity)t - ScaledOffset(context, 0.01, 1.0), bodyStart + bodyLength * (Quantity)t + ScaledOffset(context, 0.01, 1.0), widthQty * (Quantity)1.015, null);
            }

            // This ring covers the body and header together: from just below bodyStart to
            // ScaledOffset(0.08, 6) beyond headerTopZ.
            AddCircleRing(result, global::Resources.Strings.brT(), global::Resources.Strings.brt(), global::Resources.Strings.tO(), ForwardVector, Origin, RoundToTenth(0.62 * width + 4.0), bodyStart - ScaledOffset(context, 0.1, 6.0), bodyEnd + ScaledOffset(context, 0.4, 30.0) + ScaledOffset(context, 0.08, 6.0), ScaledOffset(context, 0.08, 8.0), 4, 45.0);
            // The header starts where the body ends, and its top is ScaledOffset(0.4, 30) higher;
            // the ring above uses the same height.
            Quantity insideZ = bodyEnd;
            Quantity headerTopZ = bodyEnd + ScaledOffset(context, 0.4, 30.0);
            AddPlaneItem(result, global::Resources.Strings.brU(), global::Resources.Strings.bru(), global::Resources.Strings.bai(), ForwardVector, insideZ, headerTopZ, widthQty * (Quantity)1.45, null);
            AddPlaneItem(result, global::Resources.Strings.brV(), global::Resources.Strings.brv(), global::Resources.Strings.bai(), ForwardVector, headerTopZ - (Quantity)0.5, headerTopZ + ScaledOffset(context, 0.1, 6.0), widthQty * (Quantity)1.1, null);
            AddSegmentedPart(result, global::Resources.Strings.bRW(), global::Resources.Strings.bRw(), global::Resources.Strings.tO(), ForwardVector, new Vector3(RoundToTenth(0.4 * width), 0.0, 0.0), headerTopZ - (Quantity)0.5, headerTopZ + ScaledOffset(context, 0.12, 8.0), ScaledOffset(context, 0.18, 8.0));

            // The sill sits ScaledOffset(0.1, 6) above the header top, which is the top of the cap
            // plane added just before. The member ends ScaledOffset(1.2, 60) higher.
            Quantity tinSillHeight = headerTopZ + ScaledOffset(context, 0.1, 6.0);
            Quantity tinMemberDepth = tinSillHeight + ScaledOffset(context, 1.2, 60.0);
            AddPlaneItem(result, global::Resources.Strings.bRO(), global::Resources.Strings.brW(), global::Resources.Strings.bai(), ForwardVector, tinSillHeight - (Quantity)0.5, tinSillHeight + ScaledOffset(context, 0.12, 8.0), spanQty * (Quantity)0.62, null);
            AddPlaneItem(result, global::Resources.Strings.bRP(), global::Resources.Strings.brw(), global::Resources.Strings.bai(), ForwardVector, tinMemberDepth - ScaledOffset(context, 0.12, 8.0), tinMemberDepth, spanQty * (Quantity)0.62, null);

            // Two mirrored posts at ±0.26·span, placed in the gap between the sill's top and the
            // member's bottom, overlapping each by 0.5.
            foreach ((double tinSide, string tag) in new[] { (1.0, global::Resources.Strings.Ff()), (-1.0, global::Resources.Strings.Di()) })
            {
                AddSizedPart(result, global::Resources.Strings.bRQ() + tag, global::Resources.Strings.bRq() + tag + global::Resources.Strings.dt(), global::Resources.Strings.bai(), tinSillHeight + ScaledOffset(context, 0.12, 8.0) - (Quantity)0.5, tinMemberDepth - ScaledOffset(context, 0.12, 8.0) + (Quantity)0.5, spanQty * (Quantity)0.08, spanQty * (Quantity)0.14, tinSide * RoundToTenth(0.26 * span), 0.0);
            }

            AddPlaneItem(result, global::Resources.Strings.Blq(), global::Resources.Strings.brX(), global::Resources.Strings.tK(), ForwardVector, tinSillHeight, tinMemberDepth, ScaledOffset(context, 0.3, 12.0), null);
            AddPlaneItem(result, global::Resources.Strings.brx(), global::Resources.Strings.bpT(), global::Resources.Strings.tO(), ForwardVector, tinSillHeight + ScaledOffset(context, 0.5, 24.0), tinSillHeight + ScaledOffset(context, 0.8, 40.0), ScaledOffset(context, 0.9, 30.0), null);

            // The flange stack starts at the member top: a wider lip, then the flange itself up to
            // the flangeQty measure, with the later parts placed as fractions of flangeQty.
            Quantity flangeBase = tinMemberDepth;
            Quantity flangeLip = flangeBase + ScaledOffset(context, 0.06, 4.0);
            Quantity flangeTop = flangeBase + flangeQty;
            AddPlaneItem(result, global::Resources.Strings.brY(), global::Resources.Strings.bry(), global::Resources.Strings.brZ(), ForwardVector, flangeBase - (Quantity)0.5, flangeLip, spanQty * (Quantity)1.06, null);
            AddPlaneItem(result, global::Resources.Strings.brZ(), global::Resources.Strings.brz(), global::Resources.Strings.brZ(), ForwardVector, flangeLip - (Quantity)0.5, flangeTop, spanQty, null);
            // A 12-part ring at half the span, kept inside the flange height by small margins at
            // the lip and at the top.
            AddCircleRing(result, global::Resources.Strings.bRg(), global::Resources.Strings.bRH(), global::Resources.Strings.bRh(), ForwardVector, Origin, RoundToTenth(0.5 * span), flangeLip + ScaledOffset(context, 0.04, 4.0), flangeTop - ScaledOffset(context, 0.02, 2.0), spanQty * (Quantity)0.05, 12, 15.0);
            AddSizedPart(result, global::Resources.Strings.bSA(), global::Resources.Strings.bSa(), global::Resources.Strings.brZ(), flangeBase + flangeQty * (Quantity)0.55, flangeBase + flangeQty * (Quantity)0.8, spanQty * (Quantity)0.38, spanQty * (Quantity)0.42, 0.0, RoundToTenth(0.5 * span + 0.17 * span));
            // The offset is half the span plus half of 0.02·size + 1.5, the same coefficient pair
            // as this part's ScaledOffset width argument.
            AddSizedPart(result, global::Resources.Strings.bRI(), global::Resources.Strings.bRi(), global::Resources.Strings.tO(), flangeBase + flangeQty * (Quantity)0.3, flangeBase + flangeQty * (Quantity)0.5, ScaledOffset(context, 0.02, 1.5), spanQty * (Quantity)0.3, -RoundToTenth(0.5 * span + 0.5 * (0.02 * size + 1.5)), 0.0);
            AddPlaneItem(result, global::Resources.Strings.bSB(), global::Resources.Strings.bSb(), global::Resources.Strings.brZ(), ForwardVector, flangeTop - (Quantity)0.5, flangeTop + ScaledOffset(context, 0.04, 3.0), spanQty * (Quantity)0.98, null);
            AddPlaneItem(result, global::Resources.Strings.bri(), global::Resources.Strings.bSC(), global::Resources.Strings.bri(), ForwardVector, flangeTop + ScaledOffset(context, 0.04, 3.0) - (Quantity)0.5, flangeTop + spanQty * (Quantity)0.16, spanQty * (Quantity)0.88, null);
            AddPlaneItem(result, global::Resources.Strings.bSc(), global::Resources.Strings.bSD(), global::Resources.Strings.bri(), ForwardVector, flangeTop + spanQty * (Quantity)0.16 - (Quantity)0.5, flangeTop + spanQty * (Quantity)0.18, spanQty * (Quantity)0.55, null);

            // The 1E-09 tolerance keeps equal values from adding the tag when they differ only by
            // floating-point noise. The tag embeds both numbers, formatted with InvariantCulture.
            if (amount > size + 1E-09)
            {
                result.Tags.Add(global::Resources.Strings.bSd() + amount.ToString(global::Resources.Strings.KP(), InvariantCulture) + global::Resources.Strings.bSE() + size.ToString(global::Resources.Strings.KP(), InvariantCulture) + global::Resources.Strings.bSe());
            }

            // The section label and bra are always added; AppendStatusTags runs last, after every
            // part and tag above.
            result.Tags.Add(GetSectionLabel(context));
            result.Tags.Add(global::Resources.Strings.bra());
            AppendStatusTags(result, global::Resources.Strings.bSF());
            return result;
        }

        /// <summary>
        /// Returns a fixed resource string when the pattern matches the text, and null otherwise;
        /// the text itself is never captured or returned. A null text makes Regex.IsMatch throw an
        /// ArgumentNullException.
        /// </summary>
        private static string ExtractPattern(string text)
        {
            return !Regex.IsMatch(text, global::Resources.Strings.bSf())
                ? null
                : global::Resources.Strings.bqv();
        }

        /// <summary>
        /// Finds up to four definitions by label and changes only those that are found. One
        /// resolver is replaced outright and two are wrapped, with the old resolver kept as the
        /// wrapper's Source or Fallback. The fourth gets a new height column and a new resolver.
        /// </summary>
        private static void ApplyOverrides(List<ComponentType> definitions)
        {
            // The same entries value is passed by ref to every lookup, so any state a lookup
            // stores in it carries over to the next.
            LabelEntries entries = new LabelEntries { Items = definitions };
            ComponentType tilted = FindEntryByLabel(global::Resources.Strings.bfd(), ref entries);
            if (tilted is not null)
            {
                tilted.Resolver = new Func<EvaluationContext, ChartSettings>(BuildProfile);
            }

            ComponentType warehoused = FindEntryByLabel(global::Resources.Strings.zA(), ref entries);
            if (warehoused is not null)
            {
                // The previous resolver is stored in the converter before it is replaced; the new
                // delegate then calls through converter.Convert.
                Converter converter = new Converter();
                converter.Source = warehoused.Resolver;
                warehoused.Resolver = new Func<EvaluationContext, ChartSettings>(converter.Convert);
            }

            ComponentType front = FindEntryByLabel(global::Resources.Strings.bCb(), ref entries);
            if (front is not null)
            {
                // The id check means running this twice does not add a second column.
                if (front.FindById(global::Resources.Strings.bbs()) is null)
                {
                    // If no item matches, FindIndex returns -1, so num + 1 is 0 and the column is
                    // inserted first; otherwise it goes right after the first match.
                    int num = front.Items.FindIndex(CachedDelegates.IsItemCodeMatchPredicate ?? (CachedDelegates.IsItemCodeMatchPredicate = new Predicate<ColumnFormula>(CachedDelegates.Instance.IsItemCodeMatch)));
                    // The column's Evaluator is ComputeHeight, so this column's value comes from
                    // ComputeMinimumSize and the variables read there.
                    front.Items.Insert(num + 1, new ColumnFormula
                    {
                        Id = global::Resources.Strings.bbs(),
                        Template = global::Resources.Strings.bSG(),
                        Evaluator = new Func<EvaluationContext, double>(ComputeHeight),
                        Transform = CachedDelegates.CalcABFunc ?? (CachedDelegates.CalcABFunc = new Func<double, double>(CachedDelegates.Instance.CalcAB)),
                        Label = global::Resources.Strings.bSg(),
                        Unit = global::Resources.Strings.ly()
                    });
                }

                // The resolver is replaced whether or not the column was just added.
                front.Resolver = new Func<EvaluationContext, ChartSettings>(BuildFront2);
            }

            ComponentType selector = FindEntryByLabel(global::Resources.Strings.zW(), ref entries);
            if (selector is not null)
            {
                // The previous resolver becomes the fallback for the switch selector.
                SwitchSelector switchSelector = new SwitchSelector();
                switchSelector.Fallback = selector.Resolver;
                selector.Resolver = new Func<EvaluationContext, ChartSettings>(switchSelector.Select);
                // Aliases are written only when the dictionary exists. The indexer assignment
                // overwrites any value already stored under those keys.
                if (selector.Aliases is not null)
                {
                    selector.Aliases[global::Resources.Strings.bSH()] = global::Resources.Strings.asi();
                    selector.Aliases[global::Resources.Strings.bSh()] = global::Resources.Strings.asj();
                }
            }
        }

        /// <summary>
        /// Both variables count as set only when greater than 0; a value of 0 or below falls back
        /// to the default.
        /// </summary>
        private static double ComputeMinimumSize(EvaluationContext context)
        {
            double value = ((context.GetVariable(global::Resources.Strings.aaC()) > 0.0) ? context.GetVariable(global::Resources.Strings.aaC()) : 2.0);
            // An explicit bAw value is returned as is. Otherwise the result is the larger of 90 +
            // 45·√value and 1.6·Value + 60. With value 2 and Value 10 these are about 153.6 and
            // 76, so 153.6 is used; with Value 100 the second term, 220, wins.
            return ((context.GetVariable(global::Resources.Strings.bAw()) > 0.0) ? context.GetVariable(global::Resources.Strings.bAw()) : RoundToTenth(Math.Max(90.0 + 45.0 * Math.Sqrt(value), 1.6 * context.Value + 60.0)));
        }

        /// <summary>
        /// Every override again counts only when it is greater than 0. The result is the larger of
        /// two heights: a stacked sum built from z and num, and outer minus a few margins.
        /// </summary>
        private static double ComputeHeight(EvaluationContext context)
        {
            double height = ComputeMinimumSize(context);
            // For Value 10 with no overrides, height is about 153.6 and outer is about 2.4·153.6 +
            // 100 = 468.6.
            double outer = ((context.GetVariable(global::Resources.Strings.BNP()) > 0.0) ? context.GetVariable(global::Resources.Strings.BNP()) : RoundToTenth(2.4 * height + 100.0));
            // In the same case z is about 0.1·153.6 + 8 = 23.4.
            double z = ((context.GetVariable(global::Resources.Strings.bCj()) > 0.0) ? context.GetVariable(global::Resources.Strings.bCj()) : RoundToTenth(0.1 * height + 8.0));
            // For Value 10 this is 39.
            double num = RoundToTenth(1.9 * context.Value + 20.0);
            // With no bCk override this adds z + 0.5·num + 10, giving about 23.4 + 19.5 + 10 + 39
            // + 20 = 111.9 in the example.
            double num2 = ((context.GetVariable(global::Resources.Strings.bCk()) > 0.0) ? context.GetVariable(global::Resources.Strings.bCk()) : RoundToTenth(z + 0.5 * num + 10.0)) + num + 20.0;
            // The second term is about 468.6 - 18.4 - 19.5 - 15 = 415.7, so outer decides the
            // result unless bCk or a large Value makes the stacked sum bigger.
            return RoundToTenth(Math.Max(num2, outer - 0.12 * height - 0.5 * num - 15.0));
        }
    }
}
