/*
 * Builds chart layouts for several arrangements and provides a few small helpers used alongside
 * them. Each Build method starts a fresh ChartSettings and adds a header (most also add an
 * annotation). It then reads the nominal value and named variables from the EvaluationContext and
 * places parts through shared helpers of this partial class. Finally it passes the chart to
 * AppendDimensions and returns that result. Positions are computed as doubles rounded with
 * RoundToTenth, while part extents are Quantity values from ResolveMeasure and ScaledOffset, often
 * built from the same coefficients so the two stay in step. The remaining methods classify a name
 * by ordered regular expressions, read a flag that defaults to on, compute an overflow allowance
 * and create two preset column formulas.
 */
using System;
using System.Text.RegularExpressions;
using Geometry;
using Resources;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Lays parts out upward from the base: volute, a cap part, a stack of text annotations
        /// above the body top, then a side part, segments, a curl, the flanged body and the shaft,
        /// baseplate and bolts.
        /// </summary>
        private static ChartSettings BuildTorso(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddHeader(chart, Strings.buB(), Strings.bXe());
            AddAnnotation(chart, Strings.zJ(), Strings.bXF(), Strings.bXf(), 50);
            double nominal = context.Value;
            ResolveAmount(context);
            double baseHeight = context.GetVariable(Strings.bRL());
            double bodyHeight = context.GetVariable(Strings.bRl());
            double bodyWidth = context.GetVariable(Strings.bRM());
            double topHeight = context.GetVariable(Strings.bwY());
            Quantity baseMeasure = ResolveMeasure(context, Strings.bRL());
            Quantity bodyMeasure = ResolveMeasure(context, Strings.bRl());
            Quantity topMeasure = ResolveMeasure(context, Strings.bwY());
            Quantity stackMeasure = ResolveMeasure(context, Strings.bWw());
            Quantity coreMeasure = ResolveMeasure(context, Strings.bWW());
            Quantity gapMeasure = ResolveMeasure(context, Strings.bRf());
            // Horizontal centre is half the body width; for example, a width of 125 gives 62.5.
            double centerX = RoundToTenth(0.5 * bodyWidth);
            // Vertical centre sits at the middle of the top section; for example, base 100, body
            // 200 and top 60 give 100 + 100 + 30 = 230.
            double centerZ = RoundToTenth(baseHeight + 0.5 * bodyHeight + 0.5 * topHeight);
            AddVolute(chart, context, baseHeight, baseMeasure, gapMeasure, Strings.bRl(), Strings.bRM());
            // Quantity form of the body top, used as the anchor for the cap part and the
            // annotation stack above it.
            Quantity bodyTop = baseMeasure + bodyMeasure * (Quantity)0.5 + topMeasure;
            // Cap size uses coefficients 1.8 and 40, the same pair as upperExtent below, so the
            // numeric offset and this Quantity come from one formula.
            Quantity capSize = ScaledOffset(context, 1.8, 40d);
            AddSizedPart(chart, Strings.bXG(), Strings.bXg(), Strings.tO(), baseMeasure + bodyMeasure * (Quantity)0.4, bodyTop, capSize, capSize, centerX, 0d);
            // Each part in the stack begins 0.5 below the previous part's end, so neighbouring
            // parts overlap by half a unit instead of meeting exactly.
            CreateTextAnnotation(chart, Strings.bXH(), Strings.bXh(), Strings.tO(), bodyTop - (Quantity)0.5, bodyTop + ScaledOffset(context, 0.3, 15d), ScaledOffset(context, 1.5, 30d), centerX, 0d);
            Quantity stackBase = bodyTop + ScaledOffset(context, 0.3, 15d);
            // The stack's heights and widths are fractions of stackMeasure: this band is 0.1 tall
            // and 0.7 wide, the next is coreMeasure tall at full width, then bands 0.12 and 0.08
            // tall at widths 0.84 and 0.52.
            CreateTextAnnotation(chart, Strings.bXI(), Strings.bXi(), Strings.zJ(), stackBase - (Quantity)0.5, stackBase + stackMeasure * (Quantity)0.1, stackMeasure * (Quantity)0.7, centerX, 0d);
            CreateTextAnnotation(chart, Strings.zJ(), Strings.bXJ(), Strings.zJ(), stackBase + stackMeasure * (Quantity)0.1 - (Quantity)0.5, stackBase + stackMeasure * (Quantity)0.1 + coreMeasure, stackMeasure, centerX, 0d);
            CreateTextAnnotation(chart, Strings.bXj(), Strings.bXK(), Strings.zJ(), stackBase + stackMeasure * (Quantity)0.1 + coreMeasure - (Quantity)0.5, stackBase + stackMeasure * (Quantity)0.22 + coreMeasure, stackMeasure * (Quantity)0.84, centerX, 0d);
            CreateTextAnnotation(chart, Strings.bXk(), Strings.bXL(), Strings.zJ(), stackBase + stackMeasure * (Quantity)0.22 + coreMeasure - (Quantity)0.5, stackBase + stackMeasure * (Quantity)0.3 + coreMeasure, stackMeasure * (Quantity)0.52, centerX, 0d);
            // Closing band starts just below the stack top, at 0.3 × stackMeasure + coreMeasure,
            // and adds a scaled offset.
            CreateTextAnnotation(chart, Strings.bXl(), Strings.bXM(), Strings.tO(), stackBase + stackMeasure * (Quantity)0.3 + coreMeasure - (Quantity)0.5, stackBase + stackMeasure * (Quantity)0.3 + coreMeasure + ScaledOffset(context, 0.3, 15d), ScaledOffset(context, 0.2, 10d), centerX, 0d);
            // These two values mirror the width coefficients of the side part (1.2, 50) and of
            // capSize (1.8, 40), so the Y offset below is half of each added together, less 0.3.
            // With nominal 100 that gives 85 + 110 − 0.3 = 194.7.
            double lowerExtent = 1.2 * nominal + 50d;
            double upperExtent = 1.8 * nominal + 40d;
            AddSizedPart(chart, Strings.bMA(), Strings.bXm(), Strings.bwp(), baseMeasure + bodyMeasure * (Quantity)0.5, baseMeasure + bodyMeasure * (Quantity)0.5 + ScaledOffset(context, 1.4, 60d), ScaledOffset(context, 1.2, 50d), ScaledOffset(context, 1.2, 50d), centerX, RoundToTenth(0.5 * upperExtent + 0.5 * lowerExtent - 0.3));
            // Segment height is set at 0.3 of the side part's height (1.4 × nominal + 60) above
            // the body middle, and its extent runs from just under a 2.1/70 offset to past it by a
            // further 0.5/40 offset.
            AddSegmentedPart(chart, Strings.brd(), Strings.brE(), Strings.brd(), DownVector, new Vector3(centerX, 0d, RoundToTenth(baseHeight + 0.5 * bodyHeight + 0.3 * (1.4 * nominal + 60d))), ScaledOffset(context, 2.1, 70d) - (Quantity)0.8, ScaledOffset(context, 2.1, 70d) - (Quantity)0.3 + ScaledOffset(context, 0.5, 40d), ScaledOffset(context, 0.12, 7d));
            // Curl radius is half the body width measure plus half the cap, so it wraps around the
            // cap's edge.
            AddCurl(chart, context, UpAxis, new Vector3(0d, 0d, centerZ), ResolveMeasure(context, Strings.bRM()) * (Quantity)0.5 + capSize * (Quantity)0.5);
            DrawBodyWithFlanges(chart, context, Strings.aup(), Strings.bXd(), Strings.Lx(), Strings.Ty(), true, DownVector * -1d, new Vector3(centerX, 0d, centerZ), capSize * (Quantity)0.5 - (Quantity)0.5, capSize * (Quantity)0.5 + ScaledOffsetFromHeight(context, 0.8, 30d), true);
            // The plate width double and plateMeasure use the same coefficients (0.4, 20). The
            // shaft, baseplate and bolt calls that follow are the same tail used by BuildArm and,
            // with other coefficients, BuildWings.
            double plateWidth = RoundToTenth(0.4 * nominal + 20d);
            Quantity plateMeasure = ScaledOffset(context, 0.4, 20d);
            DrawShaft(chart, context, baseHeight, plateMeasure);
            DrawBaseplate(chart, context, baseHeight, baseMeasure, plateWidth, plateMeasure, gapMeasure);
            // Bolt position comes from ComputeHeight on the body width and plate width.
            DrawFlangeBolts(chart, context, ComputeHeight(context, bodyWidth, plateWidth), 0d);
            return AppendDimensions(chart, context, Strings.bXN());
        }

        /// <summary>
        /// Builds a frame standing beside the body at negative X: frame block, cover, top part,
        /// four corner feet, a rail and strip on the +Y face, two segments, four side slots and a
        /// flanged body. The volute gets a zero gap here, unlike the other builders.
        /// </summary>
        private static ChartSettings BuildTail(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddHeader(chart, Strings.bXn(), Strings.bXO());
            AddAnnotation(chart, Strings.bXo(), Strings.bXP(), Strings.bXp(), 40);
            double nominal = context.Value;
            double baseHeight = context.GetVariable(Strings.bRL());
            double bodyHeight = context.GetVariable(Strings.bRl());
            double bodyWidth = context.GetVariable(Strings.bRM());
            double frameWidth = context.GetVariable(Strings.bwB());
            double frameDepth = context.GetVariable(Strings.bwC());
            double railHeight = context.GetVariable(Strings.bWt());
            Quantity baseMeasure = ResolveMeasure(context, Strings.bRL());
            Quantity bodyMeasure = ResolveMeasure(context, Strings.bRl());
            Quantity upperMeasure = ResolveMeasure(context, Strings.bRN());
            Quantity frameWidthMeasure = ResolveMeasure(context, Strings.bwB());
            Quantity frameDepthMeasure = ResolveMeasure(context, Strings.bwC());
            Quantity frameHeightMeasure = ResolveMeasure(context, Strings.bWz());
            Quantity railMeasure = ResolveMeasure(context, Strings.bWt());
            // liftZ uses the same coefficients as frameBase (0.15, 12), so it is the numeric
            // height of the frame's underside.
            double liftZ = RoundToTenth(0.15 * nominal + 12d);
            // Frame centre X is negative: for example, a frame width of 300 gives −148, which
            // keeps the frame on the opposite side from the body centre at +half body width.
            double frameX = -RoundToTenth(0.5 * frameWidth - 2d);
            double centerX = RoundToTenth(0.5 * bodyWidth);
            Quantity frameBase = ScaledOffset(context, 0.15, 12d);
            AddVolute(chart, context, baseHeight, baseMeasure, (Quantity)0d, Strings.bRl(), Strings.bRM());
            AddSizedPart(chart, Strings.bXo(), Strings.bXQ(), Strings.bXo(), frameBase, frameBase + frameHeightMeasure, frameWidthMeasure, frameDepthMeasure, frameX, 0d);
            // Cover is 96% of the frame footprint and overlaps the frame top by 0.5.
            AddSizedPart(chart, Strings.bXq(), Strings.bXR(), Strings.bXo(), frameBase + frameHeightMeasure - (Quantity)0.5, frameBase + frameHeightMeasure + ScaledOffset(context, 0.08, 6d), frameWidthMeasure * (Quantity)0.96, frameDepthMeasure * (Quantity)0.96, frameX, 0d);
            AddSizedPart(chart, Strings.BOE(), Strings.bXr(), Strings.bwp(), frameBase + frameHeightMeasure + ScaledOffset(context, 0.08, 6d) - (Quantity)0.5, frameBase + frameHeightMeasure + ScaledOffset(context, 0.5, 30d), frameWidthMeasure * (Quantity)0.4, ScaledOffset(context, 0.3, 16d), frameX, 0d);
            int index = 0;
            // Sign pairs visit the four corners in order, and index 1 to 4 is appended to the name
            // and label so every foot gets a distinct identifier.
            var corners = new (int dx, int dy)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) };
            foreach (var corner in corners)
            {
                int signX = corner.dx;
                int signY = corner.dy;
                index++;
                // Feet run from 0 to half a unit above frameBase and sit at ±0.4 of frame width
                // and depth from the frame centre. With width 300, depth 200 and frameX −148,
                // corner (−1, −1) lands at (−268, −80).
                AddSizedPart(chart, Strings.bJf() + index.ToString(), Strings.bXS() + index.ToString(), Strings.brd(), (Quantity)0d, frameBase + (Quantity)0.5, ScaledOffset(context, 0.4, 20d), ScaledOffset(context, 0.4, 20d), RoundToTenth(frameX + signX * 0.4 * frameWidth), RoundToTenth(signY * 0.4 * frameDepth));
            }
            // Rail centre Y is half the frame depth plus half the rail thickness (railMeasure is
            // its Y size below), less 0.3, so it presses 0.3 into the frame's +Y face.
            double railY = RoundToTenth(0.5 * frameDepth + 0.5 * railHeight - 0.3);
            AddSizedPart(chart, Strings.bwz(), Strings.bXs(), Strings.bwp(), frameBase + frameHeightMeasure * (Quantity)0.3, frameBase + frameHeightMeasure * (Quantity)0.9, frameWidthMeasure * (Quantity)0.5, railMeasure, frameX, railY);
            // stripWidth matches the strip's Y size ScaledOffset(0.04, 2); its centre is placed
            // beyond the frame and rail with a 0.6 overlap.
            double stripWidth = 0.04 * nominal + 2d;
            AddSizedPart(chart, Strings.bXb(), Strings.bXT(), Strings.bHs(), frameBase + frameHeightMeasure * (Quantity)0.6, frameBase + frameHeightMeasure * (Quantity)0.82, frameWidthMeasure * (Quantity)0.3, ScaledOffset(context, 0.04, 2d), frameX, RoundToTenth(0.5 * frameDepth + railHeight + 0.5 * stripWidth - 0.6));
            index = 0;
            // Two segments placed at ±8% of frame width from the frame centre, numbered 1 and 2 in
            // their names.
            foreach (double offsetX in new double[] { -0.08, 0.08 })
            {
                index++;
                AddSegmentedPart(chart, Strings.bXc() + index.ToString(), Strings.bXD() + index.ToString(), Strings.tO(), DownVector, new Vector3(RoundToTenth(frameX + offsetX * frameWidth), 0d, RoundToTenth(liftZ + 0.45 * (2.8 * nominal + 130d))), frameDepthMeasure * (Quantity)0.5 + railMeasure - (Quantity)0.8, frameDepthMeasure * (Quantity)0.5 + railMeasure - (Quantity)0.3 + ScaledOffset(context, 0.06, 4d), ScaledOffset(context, 0.14, 8d));
            }
            // Four slots on the frame's −X side: slot k spans 0.15 + 0.12k to 0.2 + 0.12k of frame
            // height, so slot 1 covers 0.27–0.32 and slot 4 covers 0.63–0.68, each 0.05 tall.
            for (int slot = 1; slot <= 4; slot++)
            {
                // The X formula subtracts half the slot thickness (0.06 × nominal + 3, the same
                // pair as its ScaledOffset width) and adds 0.3 of overlap into the frame side.
                AddSizedPart(chart, Strings.bXt() + slot.ToString(), Strings.bXU() + slot.ToString(), Strings.bwp(), frameBase + frameHeightMeasure * (Quantity)(0.15 + 0.12 * slot), frameBase + frameHeightMeasure * (Quantity)(0.2 + 0.12 * slot), ScaledOffset(context, 0.06, 3d), frameDepthMeasure * (Quantity)0.6, RoundToTenth(frameX - 0.5 * frameWidth - 0.5 * (0.06 * nominal + 3d) + 0.3), 0d);
            }
            AddSegmentedPart(chart, Strings.brd(), Strings.brE(), Strings.brd(), UpAxis * -1d, new Vector3(0d, 0d, RoundToTenth(liftZ + 0.12 * (2.8 * nominal + 130d))), frameWidthMeasure - (Quantity)2.5, frameWidthMeasure - (Quantity)2d + ScaledOffset(context, 0.5, 40d), ScaledOffset(context, 0.12, 7d));
            // Flanged body is drawn along ForwardVector from the body centre, spanning from 0.4 of
            // the body above the base to the upper measure.
            DrawBodyWithFlanges(chart, context, Strings.aup(), Strings.bXd(), Strings.Lx(), Strings.Ty(), true, ForwardVector, new Vector3(centerX, 0d, 0d), baseMeasure + bodyMeasure * (Quantity)0.4, baseMeasure + upperMeasure, true);
            return AppendDimensions(chart, context, Strings.bXu());
        }
        /// <summary>
        /// Builds a layout centred on the origin: a hub segment through it, two mirrored flanged
        /// bodies, two mirrored segments, then a flange stack along the hub axis and a box with a
        /// segment offset to −Y.
        /// </summary>
        private static ChartSettings BuildFace(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddHeader(chart, Strings.bXV(), Strings.bXv());
            double nominal = context.Value;
            double outerDiameter = ResolveDimension(context, Strings.bRc());
            double innerDepth = ResolveDimension(context, Strings.bRd());
            Quantity spanMeasure = ResolveMeasure(context, Strings.asr());
            Quantity lengthMeasure = ResolveMeasure(context, Strings.bAw());
            Quantity diameterMeasure = ResolveMeasure(context, Strings.bRc());
            Quantity depthMeasure = ResolveMeasure(context, Strings.bRd());
            // hubLength (0.9, 20) and flangeStart's extra (0.1, 6) reappear in motorY below, so
            // the numeric Y and these Quantities describe the same stack.
            Quantity hubLength = ScaledOffset(context, 0.9, 20d);
            Quantity flangeStart = hubLength + ScaledOffset(context, 0.1, 6d);
            // Hub runs symmetrically from −hubLength to +hubLength with thickness lengthMeasure.
            AddSegmentedPart(chart, Strings.bai(), Strings.bXW(), Strings.bai(), DownVector * -1d, Origin, hubLength * (Quantity)(-1d), hubLength, lengthMeasure);
            // The two calls differ only in their string keys and in facing opposite directions
            // along UpAxis; both span from a 0.6/12 offset out to half the span.
            DrawBodyWithFlanges(chart, context, Strings.aks(), Strings.bMB(), Strings.mC(), Strings.aVe(), false, UpAxis * -1d, Origin, ScaledOffset(context, 0.6, 12d), spanMeasure * (Quantity)0.5, true);
            DrawBodyWithFlanges(chart, context, Strings.aup(), Strings.bMD(), Strings.Lx(), Strings.Ty(), false, UpAxis, Origin, ScaledOffset(context, 0.6, 12d), spanMeasure * (Quantity)0.5, true);
            // Each tuple pairs a direction with a suffix; the suffix is appended to the name and
            // upper-cased in the label, keeping the two mirrored segments distinct.
            foreach (var (direction, suffix) in new[] { (UpAxis * -1d, Strings.yv()), (UpAxis, Strings.no()) })
            {
                AddSegmentedPart(chart, Strings.bmN() + suffix, Strings.bXw() + suffix.ToUpperInvariant(), Strings.tO(), direction, Origin, spanMeasure * (Quantity)0.5 - ScaledOffset(context, 1d, 20d), spanMeasure * (Quantity)0.5 - ScaledOffset(context, 0.55, 10d), ScaledOffset(context, 1.6, 22d));
            }
            // Along the hub axis each part starts 0.5 before the previous end, with diameters of
            // 1.06, 1.0, 0.92 and 0.3 × diameterMeasure in order.
            AddSegmentedPart(chart, Strings.brY(), Strings.bry(), Strings.bai(), DownVector * -1d, Origin, hubLength - (Quantity)0.5, flangeStart, diameterMeasure * (Quantity)1.06);
            // Ring radius is half the outer diameter, and the ring runs from slightly inside the
            // hub end to slightly past flangeStart.
            AddCircleRing(chart, Strings.bXX(), Strings.brD(), Strings.tO(), DownVector * -1d, Origin, RoundToTenth(0.5 * outerDiameter), hubLength - ScaledOffset(context, 0.04, 3d), flangeStart + ScaledOffset(context, 0.06, 4d), ScaledOffset(context, 0.1, 6d), 4, 45d);
            AddSegmentedPart(chart, Strings.brZ(), Strings.brz(), Strings.bai(), DownVector * -1d, Origin, flangeStart - (Quantity)0.5, flangeStart + depthMeasure, diameterMeasure);
            AddSegmentedPart(chart, Strings.bSB(), Strings.bXx(), Strings.bai(), DownVector * -1d, Origin, flangeStart + depthMeasure - (Quantity)0.5, flangeStart + depthMeasure + ScaledOffset(context, 0.08, 5d), diameterMeasure * (Quantity)0.92);
            AddSegmentedPart(chart, Strings.bXY(), Strings.bXy(), Strings.tO(), DownVector * -1d, Origin, flangeStart + depthMeasure + ScaledOffset(context, 0.08, 5d) - (Quantity)0.5, flangeStart + depthMeasure + ScaledOffset(context, 0.22, 12d), diameterMeasure * (Quantity)0.3);
            // Numeric depth of the box centre: hub length plus the flange offset plus half the
            // inner depth, negated. For nominal 100 and inner depth 80 that is −(110 + 16 + 40) =
            // −166.
            double motorY = -RoundToTenth(0.9 * nominal + 20d + 0.1 * nominal + 6d + 0.5 * innerDepth);
            AddSizedPart(chart, Strings.bSA(), Strings.bSa(), Strings.bwp(), diameterMeasure * (Quantity)0.45, diameterMeasure * (Quantity)0.45 + ScaledOffset(context, 0.9, 30d), ScaledOffset(context, 1.6, 50d), ScaledOffset(context, 1.2, 36d), 0d, motorY);
            // Z is the box base (0.45 × outer diameter) plus half its height (0.9, 30), so the
            // segment is centred on the box.
            AddSegmentedPart(chart, Strings.brd(), Strings.brE(), Strings.brd(), UpAxis, new Vector3(0d, motorY, RoundToTenth(0.45 * outerDiameter + 0.5 * (0.9 * nominal + 30d))), ScaledOffset(context, 0.8, 25d) - (Quantity)0.5, ScaledOffset(context, 0.8, 25d) + ScaledOffset(context, 0.5, 40d), ScaledOffset(context, 0.12, 7d));
            // Short segment along ForwardVector at the end of the length measure, overlapping it
            // by 0.5.
            AddSegmentedPart(chart, Strings.bXZ(), Strings.bXz(), Strings.tO(), ForwardVector, Origin, lengthMeasure * (Quantity)0.5 - (Quantity)0.5, lengthMeasure * (Quantity)0.5 + ScaledOffset(context, 0.03, 2d), ScaledOffset(context, 0.5, 14d));
            return AppendDimensions(chart, context, Strings.bxA());
        }
        /// <summary>
        /// Builds a body with an arm above it: three annotations stacked between armBase and
        /// armTop, a box and strip on the −Y side, a segment through the box, and the flanged body
        /// on top, followed by the shared shaft, baseplate and bolt tail.
        /// </summary>
        private static ChartSettings BuildArm(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddHeader(chart, Strings.bXn(), Strings.bxa());
            AddAnnotation(chart, Strings.bXo(), Strings.bxB(), Strings.bxb(), 40);
            double nominal = context.Value;
            double amount = ResolveAmount(context);
            double baseHeight = context.GetVariable(Strings.bRL());
            double bodyHeight = context.GetVariable(Strings.bRl());
            double bodyWidth = context.GetVariable(Strings.bRM());
            double armHeight = context.GetVariable(Strings.bwI());
            Quantity baseMeasure = ResolveMeasure(context, Strings.bRL());
            Quantity bodyMeasure = ResolveMeasure(context, Strings.bRl());
            Quantity armMeasure = ResolveMeasure(context, Strings.bwI());
            Quantity gapMeasure = ResolveMeasure(context, Strings.bRf());
            double centerX = RoundToTenth(0.5 * bodyWidth);
            double armZ = RoundToTenth(baseHeight + 0.4 * bodyHeight);
            // armBase starts at 0.4 of the body, while armTop adds armMeasure to the body
            // mid-height.
            Quantity armBase = baseMeasure + bodyMeasure * (Quantity)0.4;
            Quantity armTop = baseMeasure + bodyMeasure * (Quantity)0.5 + armMeasure;
            AddVolute(chart, context, baseHeight, baseMeasure, gapMeasure, Strings.bRl(), Strings.bRM());
            CreateTextAnnotation(chart, Strings.TV(), Strings.ZX(), Strings.tO(), armBase, armBase + ScaledOffsetFromHeight(context, 1.2, 30d), ScaledOffsetFromHeight(context, 1.6, 20d), centerX, 0d);
            // The middle annotation starts 0.5 below the end of the first and ends at armTop; the
            // third overlaps armTop by 0.5.
            CreateTextAnnotation(chart, Strings.bxC(), Strings.bxc(), Strings.bwp(), armBase + ScaledOffsetFromHeight(context, 1.2, 30d) - (Quantity)0.5, armTop, ScaledOffsetFromHeight(context, 2d, 30d), centerX, 0d);
            CreateTextAnnotation(chart, Strings.bxD(), Strings.bxd(), Strings.tO(), armTop - ScaledOffsetFromHeight(context, 0.3, 10d), armTop + (Quantity)0.5, ScaledOffsetFromHeight(context, 2.2, 34d), centerX, 0d);
            // halfSpan and boxWidth mirror the box depth (0.8, 30). For amount 100 and nominal
            // 100: halfSpan 115, boxWidth 110, so the box centre Y is −(115 + 55 − 0.5) = −169.5.
            double halfSpan = 0.5 * (2d * amount + 30d);
            double boxWidth = 0.8 * nominal + 30d;
            AddSizedPart(chart, Strings.bxE(), Strings.bxe(), Strings.bwp(), armBase + armMeasure * (Quantity)0.35, armBase + armMeasure * (Quantity)0.8, ScaledOffset(context, 1.2, 40d), ScaledOffset(context, 0.8, 30d), centerX, -RoundToTenth(halfSpan + 0.5 * boxWidth - 0.5));
            // Strip sits beyond the box's outer face: −(115 + 110 + 3 − 0.8) = −227.2 in the same
            // example, where 3 is half of 0.04 × 100 + 2.
            AddSizedPart(chart, Strings.bxF(), Strings.bxf(), Strings.bHs(), armBase + armMeasure * (Quantity)0.6, armBase + armMeasure * (Quantity)0.72, ScaledOffset(context, 0.4, 14d), ScaledOffset(context, 0.04, 2d), centerX, -RoundToTenth(halfSpan + boxWidth + 0.5 * (0.04 * nominal + 2d) - 0.8));
            // Segment is centred on the box Y and placed at 0.45 of the arm height above armZ. Its
            // start subtracts half the body width measure from a 0.6/20 offset.
            AddSegmentedPart(chart, Strings.brd(), Strings.brE(), Strings.brd(), UpAxis * -1d, new Vector3(0d, -RoundToTenth(halfSpan + 0.5 * boxWidth - 0.5), RoundToTenth(armZ + 0.45 * armHeight)), ScaledOffset(context, 0.6, 20d) - ResolveMeasure(context, Strings.bRM()) * (Quantity)0.5 - (Quantity)0.5, ScaledOffset(context, 0.6, 20d) - ResolveMeasure(context, Strings.bRM()) * (Quantity)0.5 + ScaledOffset(context, 0.6, 50d), ScaledOffset(context, 0.12, 7d));
            DrawBodyWithFlanges(chart, context, Strings.aup(), Strings.bXd(), Strings.Lx(), Strings.Ty(), true, ForwardVector, new Vector3(centerX, 0d, 0d), armTop, armTop + ScaledOffsetFromHeight(context, 0.8, 30d), true);
            double plateWidth = RoundToTenth(0.4 * nominal + 20d);
            Quantity plateMeasure = ScaledOffset(context, 0.4, 20d);
            DrawShaft(chart, context, baseHeight, plateMeasure);
            DrawBaseplate(chart, context, baseHeight, baseMeasure, plateWidth, plateMeasure, gapMeasure);
            DrawFlangeBolts(chart, context, ComputeHeight(context, bodyWidth, plateWidth), 0d);
            return AppendDimensions(chart, context, Strings.bxG());
        }
        /// <summary>
        /// Builds a raised layout: legs and their parts at the bottom, a rib, then volute, shaft
        /// and baseplate anchored on the neck instead of the base, followed by cap box, curl,
        /// flanged body, pipe segment and side annotation.
        /// </summary>
        private static ChartSettings BuildLegs(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddHeader(chart, Strings.buB(), Strings.bXe());
            AddAnnotation(chart, Strings.zm(), Strings.bxg(), Strings.bxH(), 50);
            double nominal = context.Value;
            double amount = ResolveAmount(context);
            double legHeight = context.GetVariable(Strings.bwL());
            double legSpan = ResolveDimension(context, Strings.bwk());
            double footHeight = context.GetVariable(Strings.bJC());
            double neckHeight = context.GetVariable(Strings.bwN());
            double gap = ResolveDimension(context, Strings.bRf());
            double bodyHeight = context.GetVariable(Strings.bRl());
            double bodyWidth = context.GetVariable(Strings.bRM());
            double topHeight = context.GetVariable(Strings.bwY());
            Quantity legMeasure = ResolveMeasure(context, Strings.bwL());
            Quantity spanMeasure = ResolveMeasure(context, Strings.bwk());
            Quantity footMeasure = ResolveMeasure(context, Strings.bJC());
            Quantity neckMeasure = ResolveMeasure(context, Strings.bwN());
            Quantity gapMeasure = ResolveMeasure(context, Strings.bRf());
            Quantity bodyMeasure = ResolveMeasure(context, Strings.bRl());
            Quantity topMeasure = ResolveMeasure(context, Strings.bwY());
            Quantity ribMeasure = ResolveMeasure(context, Strings.bsG());
            Quantity ribDepthMeasure = ResolveMeasure(context, Strings.bRe());
            double plateWidth = RoundToTenth(0.4 * nominal + 20d);
            Quantity plateMeasure = ScaledOffset(context, 0.4, 20d);
            double plateHeight = ComputeHeight(context, bodyWidth, plateWidth);
            // Legs are centred halfway up their height above the feet.
            double legZ = RoundToTenth(footHeight + 0.5 * legHeight);
            // Body base stacks foot, leg, gap and neck heights; for example, 20 + 300 + 10 + 40 =
            // 370.
            double bodyBase = RoundToTenth(footHeight + legHeight + gap + neckHeight);
            double centerX = RoundToTenth(0.5 * bodyWidth);
            // Quantity counterparts of the same stack; neckTop matches bodyBase numerically.
            Quantity legTop = footMeasure + legMeasure;
            Quantity neckBase = legTop + gapMeasure;
            Quantity neckTop = neckBase + neckMeasure;
            AddSegmentedPart(chart, Strings.zm(), Strings.bxh(), Strings.zm(), UpAxis, new Vector3(0d, 0d, legZ), spanMeasure * (Quantity)(-0.5), spanMeasure * (Quantity)0.5, legMeasure);
            // The two segments after the main leg mirror each other along ±UpAxis, each starting
            // 0.5 inside the leg end and extending by a 0.2/14 offset, at 86% of leg thickness.
            AddSegmentedPart(chart, Strings.bxI(), Strings.bxi(), Strings.zm(), UpAxis, new Vector3(0d, 0d, legZ), spanMeasure * (Quantity)0.5 - (Quantity)0.5, spanMeasure * (Quantity)0.5 + ScaledOffset(context, 0.2, 14d), legMeasure * (Quantity)0.86);
            AddSegmentedPart(chart, Strings.bxJ(), Strings.bxj(), Strings.zm(), UpAxis * -1d, new Vector3(0d, 0d, legZ), spanMeasure * (Quantity)0.5 - (Quantity)0.5, spanMeasure * (Quantity)0.5 + ScaledOffset(context, 0.2, 14d), legMeasure * (Quantity)0.86);
            int index = 0;
            // Two side parts at ±0.3 of the leg span, numbered 1 and 2.
            foreach (double side in new double[] { -1d, 1d })
            {
                index++;
                AddSizedPart(chart, Strings.brf() + index.ToString(), Strings.bxK() + index.ToString(), Strings.tO(), (Quantity)0d, footMeasure + legMeasure * (Quantity)0.3, ScaledOffset(context, 0.6, 40d), legMeasure * (Quantity)0.7, RoundToTenth(side * 0.3 * legSpan), 0d);
            }
            AddSegmentedPart(chart, Strings.bxk(), Strings.bxL(), Strings.tO(), ForwardVector * -1d, new Vector3(RoundToTenth(0.15 * legSpan), 0d, 0d), footMeasure * (Quantity)(-1d) - legMeasure * (Quantity)0.05, footMeasure * (Quantity)(-1d) + ScaledOffset(context, 0.3, 15d), ScaledOffset(context, 0.2, 8d));
            // The rib bridges from just below legTop to neckBase; its X position is the
            // ComputeHeight result.
            AddSizedPart(chart, Strings.bxl(), Strings.bxM(), Strings.tO(), legTop - ScaledOffset(context, 0.05, 3d), neckBase, ribMeasure, ribDepthMeasure, plateHeight, 0d);
            // Neck measures replace the base and gap measures used by other builders, which lifts
            // the volute onto the neck.
            AddVolute(chart, context, bodyBase, neckTop, neckBase, Strings.bRl(), Strings.bRM());
            DrawShaft(chart, context, bodyBase, plateMeasure);
            DrawBaseplate(chart, context, bodyBase, neckTop, plateWidth, plateMeasure, neckBase);
            Quantity capBase = neckTop + bodyMeasure * (Quantity)0.5 + topMeasure;
            // Numeric mid-height of the top section above bodyBase, used as the centre of the
            // flanged body and pipe.
            double capZ = RoundToTenth(bodyBase + 0.5 * bodyHeight + 0.5 * topHeight);
            Quantity capMid = neckTop + bodyMeasure * (Quantity)0.5 + topMeasure * (Quantity)0.5;
            CreateTextAnnotation(chart, Strings.rW(), Strings.bxm(), Strings.tO(), neckTop + bodyMeasure * (Quantity)0.4, capBase + (Quantity)0.5, ScaledOffsetFromHeight(context, 1.6, 16d), centerX, 0d);
            AddSizedPart(chart, Strings.bMA(), Strings.bXm(), Strings.bwp(), capBase, capBase + ScaledOffset(context, 1.2, 50d), ScaledOffset(context, 1.4, 50d), ScaledOffset(context, 1d, 40d), centerX, 0d);
            // Curl Z adds half of (1.2 × nominal + 50), the cap box height, so the curl is centred
            // on that box.
            AddCurl(chart, context, UpAxis, new Vector3(0d, 0d, RoundToTenth(bodyBase + 0.5 * bodyHeight + topHeight + 0.5 * (1.2 * nominal + 50d))), ResolveMeasure(context, Strings.bRM()) * (Quantity)0.5 + ScaledOffset(context, 0.7, 25d));
            DrawBodyWithFlanges(chart, context, Strings.aup(), Strings.bXd(), Strings.Lx(), Strings.Ty(), true, DownVector, new Vector3(centerX, 0d, capZ), ScaledOffsetFromHeight(context, 0.8, 8d) - (Quantity)0.5, ScaledOffsetFromHeight(context, 0.8, 8d) + ScaledOffsetFromHeight(context, 0.8, 30d), true);
            // Pipe offset is negated at the side annotation below, placing it at −Y; for example,
            // body 200 and amount 100 give 100 + 60 + 15 = 175.
            double pipeOffset = RoundToTenth(0.5 * bodyHeight + 0.6 * amount + 15d);
            Quantity pipeLength = bodyMeasure * (Quantity)0.5 + ScaledOffsetFromHeight(context, 0.6, 15d);
            AddSegmentedPart(chart, Strings.bxN(), Strings.bxn(), Strings.tO(), DownVector * -1d, new Vector3(centerX, 0d, capZ), ScaledOffsetFromHeight(context, 0.8, 8d) - (Quantity)0.5, pipeLength + ScaledOffsetFromHeight(context, 0.4, 5d), ScaledOffsetFromHeight(context, 0.8, 10d));
            CreateTextAnnotation(chart, Strings.bxO(), Strings.bxo(), Strings.tO(), footMeasure + legMeasure * (Quantity)0.5, capMid + ScaledOffsetFromHeight(context, 0.4, 5d), ScaledOffsetFromHeight(context, 0.8, 10d), centerX, -pipeOffset);
            return AppendDimensions(chart, context, Strings.bxP());
        }
        /// <summary>
        /// Builds a layout like BuildArm but keyed on body length and depth, with the box and
        /// segment on the +Y side and plate coefficients of 0.35 and 18 instead of 0.4 and 20.
        /// </summary>
        private static ChartSettings BuildWings(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddHeader(chart, Strings.bxp(), Strings.bxQ());
            double nominal = context.Value;
            double amount = ResolveAmount(context);
            double baseHeight = context.GetVariable(Strings.bRL());
            double bodyLength = context.GetVariable(Strings.bAw());
            double bodyDepth = context.GetVariable(Strings.bgp());
            double topHeight = context.GetVariable(Strings.bwY());
            Quantity baseMeasure = ResolveMeasure(context, Strings.bRL());
            Quantity lengthMeasure = ResolveMeasure(context, Strings.bAw());
            Quantity topMeasure = ResolveMeasure(context, Strings.bwY());
            Quantity gapMeasure = ResolveMeasure(context, Strings.bRf());
            double centerX = RoundToTenth(0.5 * bodyDepth);
            // Outlet height is at 0.6 of the top section above the body middle, matching boxCenter
            // below.
            double outletZ = RoundToTenth(baseHeight + 0.5 * bodyLength + 0.6 * topHeight);
            Quantity bodyTop = baseMeasure + lengthMeasure * (Quantity)0.5 + topMeasure;
            Quantity boxCenter = baseMeasure + lengthMeasure * (Quantity)0.5 + topMeasure * (Quantity)0.6;
            // Passes the length and depth keys in place of the height and width keys used by the
            // other builders.
            AddVolute(chart, context, baseHeight, baseMeasure, gapMeasure, Strings.bAw(), Strings.bgp());
            CreateTextAnnotation(chart, Strings.bIw(), Strings.bxq(), Strings.tO(), baseMeasure + lengthMeasure * (Quantity)0.4, bodyTop + (Quantity)0.5, ScaledOffsetFromHeight(context, 1.5, 16d), centerX, 0d);
            // With amount 100 and nominal 100: halfSpan 83, boxWidth 140, so the box centre Y is
            // 83 + 42 + 70 − 0.5 = 194.5.
            double halfSpan = 0.5 * (1.5 * amount + 16d);
            double boxWidth = 1d * nominal + 40d;
            AddSegmentedPart(chart, Strings.bxR(), Strings.bxr(), Strings.tO(), DownVector, new Vector3(centerX, 0d, outletZ), ScaledOffsetFromHeight(context, 0.75, 8d) - (Quantity)0.5, ScaledOffsetFromHeight(context, 0.75, 8d) + ScaledOffset(context, 0.3, 12d), ScaledOffset(context, 0.4, 12d));
            // The box runs from a 0.6/25 offset below boxCenter to a 0.9/35 offset above it; its
            // depth (1, 40) matches boxWidth.
            AddSizedPart(chart, Strings.bMA(), Strings.bxS(), Strings.bwp(), boxCenter - ScaledOffset(context, 0.6, 25d), boxCenter + ScaledOffset(context, 0.9, 35d), ScaledOffset(context, 1.2, 45d), ScaledOffset(context, 1d, 40d), centerX, RoundToTenth(halfSpan + 0.3 * nominal + 12d + 0.5 * boxWidth - 0.5));
            AddSegmentedPart(chart, Strings.brd(), Strings.brE(), Strings.brd(), UpAxis * -1d, new Vector3(0d, RoundToTenth(halfSpan + 0.3 * nominal + 12d + 0.5 * boxWidth - 0.5), outletZ), ScaledOffset(context, 0.6, 22.5) - ResolveMeasure(context, Strings.bgp()) * (Quantity)0.5 - (Quantity)0.5, ScaledOffset(context, 0.6, 22.5) - ResolveMeasure(context, Strings.bgp()) * (Quantity)0.5 + ScaledOffset(context, 0.6, 50d), ScaledOffset(context, 0.12, 7d));
            AddCurl(chart, context, DownVector * -1d, new Vector3(centerX, 0d, outletZ), ScaledOffsetFromHeight(context, 0.75, 8d));
            DrawBodyWithFlanges(chart, context, Strings.aup(), Strings.bXd(), Strings.Lx(), Strings.Ty(), true, ForwardVector, new Vector3(centerX, 0d, 0d), bodyTop, bodyTop + ScaledOffsetFromHeight(context, 0.8, 26d), true);
            double plateWidth = RoundToTenth(0.35 * nominal + 18d);
            Quantity plateMeasure = ScaledOffset(context, 0.35, 18d);
            DrawShaft(chart, context, baseHeight, plateMeasure);
            DrawBaseplate(chart, context, baseHeight, baseMeasure, plateWidth, plateMeasure, gapMeasure);
            DrawFlangeBolts(chart, context, ComputeHeight(context, bodyDepth, plateWidth), 0d);
            return AppendDimensions(chart, context, Strings.bxs());
        }
        /// <summary>
        /// Returns the category of the first pattern that matches, or null. Order matters, since an
        /// earlier pattern shadows any later one that also matches. Regex.IsMatch throws
        /// ArgumentNullException on a null name.
        /// </summary>
        private static string MatchCategory(string name)
        {
            // Names failing this gate pattern are rejected before any category test.
            if (!Regex.IsMatch(name, Strings.bxT())) return null;
            if (Regex.IsMatch(name, Strings.bxt())) return Strings.bwE();
            // This category is reached either when both of two patterns match or, on the next
            // line, when a third matches alone.
            if (Regex.IsMatch(name, Strings.bxU()) && Regex.IsMatch(name, Strings.bxu())) return Strings.bwg();
            if (Regex.IsMatch(name, Strings.bxV())) return Strings.bwg();
            if (Regex.IsMatch(name, Strings.bxv())) return Strings.bwJ();
            if (Regex.IsMatch(name, Strings.bxW())) return Strings.bWu();
            if (Regex.IsMatch(name, Strings.bxw())) return Strings.bWY();
            if (Regex.IsMatch(name, Strings.bxX())) return Strings.bWQ();
            if (Regex.IsMatch(name, Strings.bxx())) return Strings.bwO();
            return null;
        }
        /// <summary>
        /// A flag counts as on unless it is explicitly stored as false. With no Flags dictionary or
        /// a missing key, the result is true.
        /// </summary>
        internal static bool HasFlag(EvaluationContext context, string key)
        {
            bool enabled;
            return context.Flags == null || !context.Flags.TryGetValue(key, out enabled) || enabled;
        }
        /// <summary>
        /// Returns an allowance only when the resolved amount exceeds the nominal value by more
        /// than 1e−9. For amount 150 and value 100 the result is 1.2 × 50 + 60 = 120. Equal values,
        /// or a NaN amount (the negated comparison is then true), give 0.
        /// </summary>
        private static double ComputeOverflow(EvaluationContext context)
        {
            double amount = ResolveAmount(context);
            if (!(amount > context.Value + 1E-09))
            {
                return 0d;
            }
            return RoundToTenth(1.2 * (amount - context.Value) + 60d);
        }
        /// <summary>
        /// Both constraint factories build a series with CreateSeries, then replace its Evaluator
        /// with a shared delegate from the CachedDelegates singleton before returning it.
        /// </summary>
        private static ColumnFormula CreateDefaultConstraint()
        {
            var formula = CreateSeries(Strings.bRN(), Strings.bxY(), CachedDelegates.Instance.ScaleBv7, Strings.bCI());
            formula.Evaluator = CachedDelegates.Instance.CalcPeakValue;
            return formula;
        }
        private static ColumnFormula CreateAltConstraint()
        {
            var formula = CreateSeries(Strings.bxy(), Strings.bxZ(), CachedDelegates.Instance.ScaleBW35, Strings.bxz());
            formula.Evaluator = CachedDelegates.Instance.CalcExcessValue;
            return formula;
        }
    }
}
