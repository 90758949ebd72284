/*
 * Fills a ChartSettings with drawing parts for seven related body layouts, with one private
 * builder per layout. Each builder creates a fresh ChartSettings, calls DrawPumpFrame, and reads
 * each dimension from the context twice: as a double through GetVariable or ResolveDimension for
 * point coordinates, and as a Quantity through ResolveMeasure for part extents. It then adds parts
 * around a base point at the read height and finishes with DrawBaseplate or DrawBaseFrame, plus
 * DrawFlangeBolts where used. AddAnnotatedElement then tags the settings and returns the same
 * instance. The settings object is the only state passed between helpers, and they add to it in
 * call order. Nullable warnings for possible null dereference, null conversion and possible null
 * return are disabled here and restored at the end of the file.
 */
#pragma warning disable CS8602
#pragma warning disable CS8600
#pragma warning disable CS8603
using System.Linq;
using Geometry;

namespace Charting {
    internal static partial class ShapeBuilder2 {
        /// <summary>
        /// Lays out the variant whose main part runs along UpAxis from the base point, with a side
        /// branch along ForwardVector and a stack of parts in the down direction. Most extents are
        /// sums of the resolved Quantity measures, so changing one read key shifts every part
        /// placed after it. The double copies of the same keys only feed Vector3 coordinates and
        /// the scalar arguments of the closing calls.
        /// </summary>
        private static ChartSettings BuildBody(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.brH());
            double size = context.Value;
            // ResolveAmount is used here only for the y coordinate of sidePoint.
            // AddAnnotatedElement calls it again on the same context to build the size tag.
            double amount = ResolveAmount(context);
            double height = context.GetVariable(Resources.Strings.bRL());
            double depth = context.GetVariable(Resources.Strings.bRl());
            double width = context.GetVariable(Resources.Strings.bRM());
            double extra = context.GetVariable(Resources.Strings.bRm());
            double upper = context.GetVariable(Resources.Strings.bsk());
            double dimensionC = ResolveDimension(context, Resources.Strings.bRc());
            double dimensionD = ResolveDimension(context, Resources.Strings.bRd());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity depthQ = ResolveMeasure(context, Resources.Strings.bRl());
            Quantity widthQ = ResolveMeasure(context, Resources.Strings.bRM());
            Quantity extraQ = ResolveMeasure(context, Resources.Strings.bRm());
            Quantity branchQ = ResolveMeasure(context, Resources.Strings.bRN());
            Quantity upperQ = ResolveMeasure(context, Resources.Strings.bsk());
            Quantity upperWidthQ = ResolveMeasure(context, Resources.Strings.bsl());
            Quantity offsetQ = ResolveMeasure(context, Resources.Strings.bRf());
            // Every part that uses basePoint is placed relative to the point at the read height on
            // the vertical coordinate. That makes the height key the anchor for the whole layout.
            Vector3 basePoint = new Vector3(0, 0, height);
            Vector3 down = UpAxis * -1;
            double gap = RoundToTenth(0.4 * size + 40.0);
            double top = RoundToTenth(upper + gap);
            Quantity margin = ScaledOffset(context, 0.4, 40.0);
            Quantity topQ = upperQ + margin;
            // The first main part spans 0 to widthQ along UpAxis, with depthQ as its cross size.
            // Later parts start at widthQ or at fractions of it, so this span sets the reference
            // for them.
            AddSegmentedPart(settings, Resources.Strings.bUc(), Resources.Strings.bUD(), Resources.Strings.bai(), UpAxis, basePoint, (Quantity)0.0, widthQ, depthQ);
            // A slightly smaller inner part, covering 12%–88% of the width at 98% of the depth. It
            // is shifted off the axis by 5% of depth sideways and 4% of depth upward. For depth
            // 200 that is y 10 and z height+8, before rounding.
            AddSegmentedPart(settings, Resources.Strings.bRT(), Resources.Strings.bRt(), Resources.Strings.bai(), UpAxis, new Vector3(0, RoundToTenth(0.05 * depth), RoundToTenth(height + 0.04 * depth)), widthQ * 0.12, widthQ * 0.88, depthQ * 0.98);
            // Starts at −0.5 along the down direction, so it reaches half a unit past the base
            // point into the main part instead of meeting it exactly.
            AddSegmentedPart(settings, Resources.Strings.bUd(), Resources.Strings.bUE(), Resources.Strings.bai(), down, basePoint, (Quantity)(-0.5), ScaledOffset(context, 0.12, 10.0), depthQ * 0.72);
            // Places a ring at radius 0.42·depth, 84 for depth 200, across the joint at widthQ. It
            // runs from slightly inside to beyond that joint. The count and angle pairs used in
            // this file (8 with 22.5, and 6 with 30) each satisfy angle = 180 / count.
            AddCircleRing(settings, Resources.Strings.bRV(), Resources.Strings.bRv(), Resources.Strings.tO(), UpAxis, basePoint, RoundToTenth(0.42 * depth), widthQ - ScaledOffset(context, 0.04, 3.0), widthQ + ScaledOffset(context, 0.12, 8.0), ScaledOffset(context, 0.08, 6.0), 8, 22.5);
            // The piece runs from offsetQ−0.5 up to heightQ − 0.42·depthQ and is centred at x =
            // 0.5·width. That is the middle of the main part's 0..width span.
            AddSizedPart(settings, Resources.Strings.bUe(), Resources.Strings.bUF(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ - depthQ * 0.42, widthQ * 0.7, depthQ * 0.55, RoundToTenth(0.5 * width), 0.0);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false, UpAxis, basePoint, widthQ - (Quantity)0.5, widthQ + extraQ, false);
            // Places the side branch origin at mid-width and offsets it sideways by half the depth
            // minus 0.6·amount. For width 300, depth 200 and amount 100 the point is (150, 40, 0)
            // before rounding.
            Vector3 sidePoint = new Vector3(RoundToTenth(0.5 * width), RoundToTenth(0.5 * depth - 0.6 * amount), 0.0);
            // Unlike most parts here, this one takes its width from ScaledOffsetFromHeight rather
            // than ScaledOffset. Its extent runs from heightQ out to heightQ + half the depth.
            AddSegmentedPart(settings, Resources.Strings.bRU(), Resources.Strings.bRu(), Resources.Strings.bai(), ForwardVector, sidePoint, heightQ, heightQ + depthQ * (Quantity)0.5, ScaledOffsetFromHeight(context, 1.3, 10.0));
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true, ForwardVector, sidePoint, heightQ + depthQ * (Quantity)0.5 - (Quantity)0.5, heightQ + branchQ, false);
            AddSegmentedPart(settings, Resources.Strings.bUf(), Resources.Strings.bUG(), Resources.Strings.bai(), down, basePoint, ScaledOffset(context, 0.12, 10.0) - (Quantity)0.5, upperQ, upperWidthQ);
            // A collar straddling upperQ, from 0.06/5 below it to 0.05/4 beyond it, and 10% wider
            // than upperWidthQ.
            AddSegmentedPart(settings, Resources.Strings.bUg(), Resources.Strings.bUH(), Resources.Strings.bai(), down, basePoint, upperQ - ScaledOffset(context, 0.06, 5.0), upperQ + ScaledOffset(context, 0.05, 4.0), upperWidthQ * 1.1);
            // Uses the negation of DownVector, not the local down. It sits at x = −0.5·upper,
            // level with the base height.
            AddSegmentedPart(settings, Resources.Strings.bUh(), Resources.Strings.bUI(), Resources.Strings.tO(), DownVector * -1, new Vector3(-RoundToTenth(0.5 * upper), 0, height), upperWidthQ * 0.45, upperWidthQ * 0.5 + ScaledOffset(context, 0.04, 4.0), ScaledOffset(context, 0.15, 10.0));
            // Centred at x = −0.6·upper, on the down side of the origin. Its extent ends at
            // heightQ − 0.4·upperWidthQ.
            AddSizedPart(settings, Resources.Strings.bUi(), Resources.Strings.bUJ(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ - upperWidthQ * 0.4, upperQ * 0.45, upperWidthQ * 1.25, -RoundToTenth(0.6 * upper), 0.0);
            // Spans from upperQ to one unit past topQ, so it runs through the whole gap band and
            // slightly beyond top.
            AddSegmentedPart(settings, Resources.Strings.Blq(), Resources.Strings.brX(), Resources.Strings.tK(), down, basePoint, upperQ, topQ + (Quantity)1, ScaledOffset(context, 0.3, 14.0));
            // Occupies the middle of the margin band, from 20% to 80% of margin past upperQ. For a
            // margin of 80 that is upperQ+16 to upperQ+64.
            AddSegmentedPart(settings, Resources.Strings.brx(), Resources.Strings.bpT(), Resources.Strings.tO(), down, basePoint, upperQ + margin * 0.2, upperQ + margin * 0.8, ScaledOffset(context, 0.9, 40));
            // The x offset −(upper + 0.5·gap) is the midpoint between upper and top, because top =
            // upper + gap. For upper 300 and gap 80 it is −340.
            AddSizedPart(settings, Resources.Strings.bUj(), Resources.Strings.bUK(), Resources.Strings.btw(), heightQ - ScaledOffset(context, 0.6, 40.0), heightQ + ScaledOffset(context, 0.6, 40.0), margin * 0.8, ScaledOffset(context, 1.4, 70.0), -RoundToTenth(upper + 0.5 * gap), 0.0);
            // DrawBaseplate gets both forms of height and top: the doubles for coordinates and the
            // Quantities for extents.
            DrawBaseplate(settings, context, height, heightQ, top, topQ, offsetQ);
            // The offset is half of (width+extra) minus (top + dimensionD + 0.18·dimensionC). For
            // width 300, extra 100, top 380, D 50 and C 100 it is 0.5·(400−448) = −24, so it can
            // go negative.
            DrawFlangeBolts(settings, context, RoundToTenth(0.5 * (width + extra - (top + dimensionD + 0.18 * dimensionC))), 0.0);
            // Must run after all parts are added, because it appends tags to the same settings and
            // returns them as the builder's result.
            return AddAnnotatedElement(settings, context, Resources.Strings.bUk());
        }
        /// <summary>
        /// Appends tags in a fixed order: section label, a constant tag, an optional tag for names
        /// in BoilerTypes, an optional size tag, then status tags. status defaults to null, but
        /// every builder in this file passes a value.
        /// </summary>
        private static ChartSettings AddAnnotatedElement(ChartSettings settings, EvaluationContext context, string status = null) {
            settings.Tags.Add(GetSectionLabel(context));
            settings.Tags.Add(Resources.Strings.bUb());
            // Name membership in BoilerTypes is the only condition for this tag.
            if (BoilerTypes.Contains(context.Name)) settings.Tags.Add(Resources.Strings.bUC());
            double? headSize = FindItemByName(context.Name).Hint.Length > 0 ? ResolveAmount(context) : (double?)null;
            // The 1e-9 tolerance stops equal values from adding the tag. A headSize of 150 with
            // Value 100 adds it, while 100.0000000001 with Value 100 does not. Both numbers are
            // formatted with the invariant culture, so the tag text does not depend on the
            // machine's locale.
            if (headSize != null && headSize > context.Value + 1e-9) settings.Tags.Add(
                Resources.Strings.bSd() +
                    headSize?.ToString(Resources.Strings.KP(), InvariantCulture) +
                Resources.Strings.bSE() +
                    context.Value.ToString(Resources.Strings.KP(), InvariantCulture) +
                Resources.Strings.bSe());
            // Status tags always come last, after the size tag.
            AppendStatusTags(settings, status);
            return settings;
        }
        /// <summary>
        /// Lays out the variant with a long horizontal main part centred on the origin. Eight short
        /// parts are placed in a grid beneath it, with two opposite end assemblies. Two
        /// connections, pointing in opposite directions, branch from an axle point below the base
        /// height. Extents are measured from the base point along UpAxis and down, so lengthQ·0.5
        /// is the reach of each end.
        /// </summary>
        private static ChartSettings BuildWheels(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.brH());
            double size = context.Value;
            double height = context.GetVariable(Resources.Strings.bRL());
            double body = context.GetVariable(Resources.Strings.bsO());
            double length = context.GetVariable(Resources.Strings.bsP());
            double dimensionC = ResolveDimension(context, Resources.Strings.bRc());
            double dimensionD = ResolveDimension(context, Resources.Strings.bRd());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity bodyQ = ResolveMeasure(context, Resources.Strings.bsO());
            Quantity lengthQ = ResolveMeasure(context, Resources.Strings.bsP());
            Quantity outletQ = ResolveMeasure(context, Resources.Strings.bqy());
            Quantity offsetQ = ResolveMeasure(context, Resources.Strings.bRf());
            Vector3 basePoint = new Vector3(0, 0, height);
            Vector3 down = UpAxis * -1;
            double axleHeight = RoundToTenth(height - 0.3 * body);
            Vector3 axlePoint = new Vector3(0, 0, axleHeight);
            // Spans from −0.5·lengthQ to +0.5·lengthQ, so it is centred on the base point rather
            // than starting at it.
            AddSegmentedPart(settings, Resources.Strings.boG(), Resources.Strings.bUL(), Resources.Strings.bai(), UpAxis, basePoint, -lengthQ * (Quantity)0.5, lengthQ * (Quantity)0.5, bodyQ);
            // An upper layer, raised by 8% of the body, covering the central 90% of the length at
            // 86% of the body size.
            AddSegmentedPart(settings, Resources.Strings.bUl(), Resources.Strings.bUM(), Resources.Strings.bai(), UpAxis, new Vector3(0, 0, RoundToTenth(height + 0.08 * body)), -lengthQ * (Quantity)0.45, lengthQ * (Quantity)0.45, bodyQ * (Quantity)0.86);
            AddSpline(settings, Resources.Strings.bUm(), Resources.Strings.bUN(), Resources.Strings.bai(), heightQ - ScaledOffset(context, 0.05, 4.0), heightQ + ScaledOffset(context, 0.05, 4.0), lengthQ * (Quantity)1.1, bodyQ * (Quantity)1.2, 0.0, 0.0);
            // The counter gives each of the eight grid parts a distinct name suffix, 1 to 8.
            int index = 0;
            // The outer loop is over four positions along the length and the inner loop over two
            // sides. So index 1 is (−0.4, −1), index 2 is (−0.4, +1), and index 8 is (0.4, +1).
            // Reordering either array renumbers the parts.
            foreach (double position in new double[] { -0.4, -0.13, 0.13, 0.4 }) {
                foreach (double side in new double[] { -1.0, 1.0 }) {
                    index++;
                    // The lateral offset is side·0.54·body, which is ±108 for body 200. That
                    // places each part just outside the ±0.5·body half-width. The extent starts
                    // 0.5 inside the spline band that ends at heightQ + ScaledOffset(0.05, 4).
                    AddSegmentedPart(settings, Resources.Strings.bUn() + index.ToString(), Resources.Strings.bUO() + index.ToString(), Resources.Strings.tO(), ForwardVector, new Vector3(RoundToTenth(position * length), RoundToTenth(side * 0.54 * body), 0), heightQ + ScaledOffset(context, 0.05, 4.0) - (Quantity)0.5, heightQ + ScaledOffset(context, 0.14, 12.0), ScaledOffset(context, 0.08, 8.0));
                }
            }
            AddSegmentedPart(settings, Resources.Strings.bUo(), Resources.Strings.bUP(), Resources.Strings.bai(), DownVector * -1, axlePoint, (Quantity)0.0, bodyQ * (Quantity)0.45, ScaledOffset(context, 1.6, 30.0));
            AddSegmentedPart(settings, Resources.Strings.bUp(), Resources.Strings.bUQ(), Resources.Strings.bai(), DownVector, axlePoint, (Quantity)0.0, bodyQ * (Quantity)0.45, ScaledOffsetFromHeight(context, 1.6, 30.0));
            // Each connection starts 0.5 before the 0.45·bodyQ end of its axle part and ends at
            // half of outletQ.
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false, DownVector * -1, axlePoint, bodyQ * (Quantity)0.45 - (Quantity)0.5, outletQ * (Quantity)0.5, false);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true, DownVector, axlePoint, bodyQ * (Quantity)0.45 - (Quantity)0.5, outletQ * (Quantity)0.5, false);
            // Builds the same two-part end assembly for each direction. The suffix is kept as-is
            // in the part name and upper-cased with the invariant culture in the label.
            foreach (var (direction, suffix) in new (Vector3, string)[] { (UpAxis, Resources.Strings.FQ()), (down, Resources.Strings.yv()) }) {
                // The first end piece starts 0.5 before the half-length end of the main part and
                // runs 0.6/40 past it.
                AddSegmentedPart(settings, Resources.Strings.bUq() + suffix, Resources.Strings.bUR() + suffix.ToUpperInvariant(), Resources.Strings.bai(), direction, basePoint, lengthQ * (Quantity)0.5 - (Quantity)0.5, lengthQ * (Quantity)0.5 + ScaledOffset(context, 0.6, 40.0), ScaledOffset(context, 1.0, 50.0));
                AddSegmentedPart(settings, Resources.Strings.bUq() + suffix + Resources.Strings.bfM(), Resources.Strings.bUr() + suffix.ToUpperInvariant(), Resources.Strings.bai(), direction, basePoint, lengthQ * (Quantity)0.5 + ScaledOffset(context, 0.6, 40.0) - (Quantity)0.5, lengthQ * (Quantity)0.5 + ScaledOffset(context, 0.65, 44.0), ScaledOffset(context, 0.8, 40.0));
            }
            // Two supports centred at ±0.3 of the length, numbered 1 and 2 in their names.
            foreach (var (position, number) in new (double, int)[] { (-0.3, 1), (0.3, 2) }) {
                AddSizedPart(settings, Resources.Strings.bUS() + number.ToString(), Resources.Strings.bUs() + number.ToString(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ - bodyQ * (Quantity)0.35, ScaledOffset(context, 0.4, 30.0), bodyQ * (Quantity)0.95, RoundToTenth(position * length), 0.0);
            }
            double top = RoundToTenth(0.5 * length + size + 80.0);
            Quantity topQ = lengthQ * (Quantity)0.5 + ScaledOffset(context, 1.0, 80.0);
            // Starts one unit inside the second end piece and runs to one unit past topQ.
            AddSegmentedPart(settings, Resources.Strings.Blq(), Resources.Strings.brX(), Resources.Strings.tK(), down, basePoint, lengthQ * (Quantity)0.5 + ScaledOffset(context, 0.65, 44.0) - (Quantity)1, topQ + (Quantity)1, ScaledOffset(context, 0.3, 14.0));
            AddSegmentedPart(settings, Resources.Strings.brx(), Resources.Strings.bpT(), Resources.Strings.tO(), down, basePoint, lengthQ * (Quantity)0.5 + ScaledOffset(context, 0.7, 48.0), lengthQ * (Quantity)0.5 + ScaledOffset(context, 0.95, 76.0), ScaledOffset(context, 0.9, 40.0));
            // Placed at −(0.5·length + 0.82·size + 62), which is −644 for length 1000 and size
            // 100. That is between the end assembly and top on the down side.
            AddSizedPart(settings, Resources.Strings.bUj(), Resources.Strings.bUK(), Resources.Strings.btw(), heightQ - ScaledOffset(context, 0.6, 40.0), heightQ + ScaledOffset(context, 0.6, 40.0), ScaledOffset(context, 0.32, 30.0), ScaledOffset(context, 1.4, 70.0), -RoundToTenth(0.5 * length + 0.82 * size + 62.0), 0.0);
            DrawBaseplate(settings, context, height, heightQ, top, topQ, offsetQ);
            DrawFlangeBolts(settings, context, RoundToTenth(0.5 * (0.5 * length + 0.65 * size + 44.0 - (top + dimensionD + 0.18 * dimensionC))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.bUT());
        }
        /// <summary>
        /// Lays out the variant built mostly from plane items along ForwardVector. A neck rises to
        /// neckEnd, then come two plates at flangeFace and stemFace joined by side pieces, and two
        /// connections branch up and down from the base point. It is the only builder here that
        /// finishes with DrawBaseFrame instead of DrawBaseplate and does not call DrawFlangeBolts.
        /// </summary>
        private static ChartSettings BuildFront3(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.brH());
            double size = context.Value;
            // Height comes from a different key than in the other builders, so this layout's base
            // point does not follow their height variable.
            double height = context.GetVariable(Resources.Strings.bqx());
            double dimensionC = ResolveDimension(context, Resources.Strings.bRc());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.bqx());
            Quantity outletQ = ResolveMeasure(context, Resources.Strings.bqy());
            Quantity bodyQ = ResolveMeasure(context, Resources.Strings.bAw());
            Quantity neckQ = ResolveMeasure(context, Resources.Strings.bBK());
            Quantity dimensionCQ = ResolveMeasure(context, Resources.Strings.bRc());
            Quantity offsetQ = ResolveMeasure(context, Resources.Strings.bRf());
            Vector3 basePoint = new Vector3(0, 0, height);
            // The spline runs from zero up to offsetQ, with no coordinate offsets.
            AddSpline(settings, Resources.Strings.TZ(), Resources.Strings.bUt(), Resources.Strings.bai(), (Quantity)0.0, offsetQ, ScaledOffset(context, 1.8, 90.0), ScaledOffset(context, 1.4, 70.0), 0, 0);
            AddPlaneItem(settings, Resources.Strings.bUU(), Resources.Strings.bUu(), Resources.Strings.bai(), ForwardVector, offsetQ - (Quantity)0.5, heightQ - ScaledOffset(context, 0.6, 30.0) + (Quantity)0.5, ScaledOffset(context, 0.9, 40.0), null);
            Quantity neckStart = heightQ - ScaledOffset(context, 0.6, 30.0);
            Quantity neckEnd = heightQ + neckQ;
            // The neck spans neckStart to neckEnd at the full bodyQ width. The plate and ring
            // positions below are all measured from neckEnd.
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bUV(), Resources.Strings.bai(), ForwardVector, neckStart, neckEnd, bodyQ, null);
            AddPlaneItem(settings, Resources.Strings.bUv(), Resources.Strings.bUW(), Resources.Strings.bai(), ForwardVector, heightQ - ScaledOffset(context, 0.3, 15.0), heightQ + ScaledOffset(context, 0.5, 25.0), bodyQ * 1.12, null);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false,
                UpAxis * -1, basePoint, bodyQ * (Quantity)0.3, outletQ * (Quantity)0.5, false);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true,
                UpAxis, basePoint, bodyQ * (Quantity)0.3, outletQ * (Quantity)0.5, false);
            AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.bmE(), Resources.Strings.bai(), ForwardVector, neckEnd - (Quantity)0.5, neckEnd + ScaledOffset(context, 0.12, 8.0), bodyQ * (Quantity)1.08, null);
            // The ring sits at the origin, with its radius taken directly from the body variable:
            // 0.47·200 = 94 before rounding. It crosses neckEnd from 0.04/3 below to 0.2/14
            // beyond.
            AddCircleRing(settings, Resources.Strings.bUw(), Resources.Strings.bUX(), Resources.Strings.tO(), ForwardVector, Origin, RoundToTenth(0.47 * context.GetVariable(Resources.Strings.bAw())), neckEnd - ScaledOffset(context, 0.04, 3.0), neckEnd + ScaledOffset(context, 0.2, 14.0), ScaledOffset(context, 0.08, 6.0), 8, 22.5);
            Quantity flangeFace = neckEnd + ScaledOffset(context, 0.12, 8.0);
            Quantity stemFace = flangeFace + ScaledOffset(context, 1.0, 60.0);
            AddPlaneItem(settings, Resources.Strings.bRO(), Resources.Strings.brW(), Resources.Strings.bai(), ForwardVector, flangeFace - (Quantity)0.5, flangeFace + ScaledOffset(context, 0.12, 8.0), dimensionCQ * 0.62, null);
            AddPlaneItem(settings, Resources.Strings.bRP(), Resources.Strings.brw(), Resources.Strings.bai(), ForwardVector, stemFace - ScaledOffset(context, 0.12, 8.0), stemFace, dimensionCQ * 0.62, null);
            // The two side pieces run between the inner surfaces of the two plates, extended 0.5
            // into each. They are centred at ±0.26·dimensionC, which is ±26 for C 100.
            foreach (var (side, suffix) in new (double, string)[] { (1, Resources.Strings.Ff()), (-1, Resources.Strings.Di()) }) {
                AddSizedPart(settings, Resources.Strings.bRQ() + suffix, Resources.Strings.bRq() + suffix + Resources.Strings.dt(), Resources.Strings.bai(), flangeFace + ScaledOffset(context, 0.12, 8.0) - (Quantity)0.5, stemFace - ScaledOffset(context, 0.12, 8.0) + (Quantity)0.5, dimensionCQ * 0.08, dimensionCQ * 0.14, side * RoundToTenth(0.26 * dimensionC), 0.0);
            }
            AddPlaneItem(settings, Resources.Strings.Blq(), Resources.Strings.brX(), Resources.Strings.tK(), ForwardVector, flangeFace, stemFace, ScaledOffset(context, 0.3, 12.0), null);
            AddPlaneItem(settings, Resources.Strings.brx(), Resources.Strings.bpT(), Resources.Strings.tO(), ForwardVector, flangeFace + ScaledOffset(context, 0.4, 20.0), flangeFace + ScaledOffset(context, 0.7, 36.0), ScaledOffset(context, 0.9, 30), null);
            // The base frame is anchored at stemFace, the outermost plate face, instead of at a
            // separate top value.
            DrawBaseFrame(settings, context, stemFace);
            // Placed at height − 0.35·size − 10. For height 500 and size 100 that is 455 before
            // rounding.
            AddSegmentedPart(settings, Resources.Strings.aVc(), Resources.Strings.bRX(), Resources.Strings.tO(), DownVector * -1, new Vector3(0, 0, RoundToTenth(height - 0.35 * size - 10.0)), bodyQ * (Quantity)0.45, bodyQ * (Quantity)0.5 + ScaledOffset(context, 0.1, 8.0), ScaledOffset(context, 0.18, 8.0));
            return AddAnnotatedElement(settings, context, Resources.Strings.bUx());
        }
        /// <summary>
        /// Lays out the variant with a main part from 0 to lengthQ along UpAxis and a cover and
        /// ring at its far end. A side part and a branch sit at fractions of the length. The shaft
        /// is drawn with the same margin that is then passed to DrawBaseplate in the topQ position.
        /// </summary>
        private static ChartSettings BuildRearSection(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.brH());
            double size = context.Value;
            double height = context.GetVariable(Resources.Strings.bRL());
            double body = context.GetVariable(Resources.Strings.bAw());
            double length = context.GetVariable(Resources.Strings.bgp());
            double dimensionC = ResolveDimension(context, Resources.Strings.bRc());
            double dimensionD = ResolveDimension(context, Resources.Strings.bRd());
            double extra = context.GetVariable(Resources.Strings.bRm());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity bodyQ = ResolveMeasure(context, Resources.Strings.bAw());
            Quantity lengthQ = ResolveMeasure(context, Resources.Strings.bgp());
            Quantity sideQ = ResolveMeasure(context, Resources.Strings.bsu());
            Quantity extraQ = ResolveMeasure(context, Resources.Strings.bRm());
            Quantity offsetQ = ResolveMeasure(context, Resources.Strings.bRf());
            Vector3 basePoint = new Vector3(0, 0, height);
            // The main part reaches lengthQ. The cover, ring and both connections are placed
            // relative to that end.
            AddSegmentedPart(settings, Resources.Strings.bai(), Resources.Strings.bUV(), Resources.Strings.bai(), UpAxis, basePoint, (Quantity)0.0, lengthQ, bodyQ);
            AddSizedPart(settings, Resources.Strings.bUY(), Resources.Strings.bUy(), Resources.Strings.bai(), heightQ, heightQ + sideQ, lengthQ * 0.86, bodyQ * 0.7, RoundToTenth(0.5 * length), 0.0);
            AddSegmentedPart(settings, Resources.Strings.bmd(), Resources.Strings.bUZ(), Resources.Strings.bai(), UpAxis, basePoint, lengthQ - (Quantity)0.5, lengthQ + ScaledOffset(context, 0.08, 6.0), bodyQ * 0.92);
            // Six items on a ring of radius 0.42·body, crossing the lengthQ joint.
            AddCircleRing(settings, Resources.Strings.bre(), Resources.Strings.bUX(), Resources.Strings.tO(), UpAxis, basePoint, RoundToTenth(0.42 * body), lengthQ - ScaledOffset(context, 0.04, 3.0), lengthQ + ScaledOffset(context, 0.14, 10.0), ScaledOffset(context, 0.08, 6.0), 6, 30);
            AddSegmentedPart(settings, Resources.Strings.bRW(), Resources.Strings.bRw(), Resources.Strings.tO(), ForwardVector, new Vector3(RoundToTenth(0.3 * length), RoundToTenth(0.18 * body), 0), heightQ + sideQ - (Quantity)0.5, heightQ + sideQ + ScaledOffset(context, 0.15, 10.0), ScaledOffset(context, 0.25, 12.0));
            // Uses the same 0.3·body drop below the base height as the axle point in BuildWheels.
            // It starts 0.5 inside the end cover.
            AddSegmentedPart(settings, Resources.Strings.aVc(), Resources.Strings.bRX(), Resources.Strings.tO(), UpAxis, new Vector3(0, 0, RoundToTenth(height - 0.3 * body)), lengthQ + ScaledOffset(context, 0.08, 6.0) - (Quantity)0.5, lengthQ + ScaledOffset(context, 0.16, 12.0), ScaledOffset(context, 0.2, 8.0));
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false, UpAxis, basePoint, lengthQ + ScaledOffset(context, 0.08, 6.0) - (Quantity)0.5, lengthQ + ScaledOffset(context, 0.08, 6.0) + extraQ, true);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true, ForwardVector, new Vector3(RoundToTenth(0.62 * length), RoundToTenth(-0.15 * body), 0), heightQ + sideQ - (Quantity)0.5, heightQ + sideQ + ScaledOffsetFromHeight(context, 0.8, 30.0), true);
            double top = RoundToTenth(0.5 * size + 30.0);
            Quantity margin = ScaledOffset(context, 0.5, 30.0);
            // DrawShaft receives the double height and the Quantity margin. DrawBaseplate later
            // receives margin as its Quantity top.
            DrawShaft(settings, context, height, margin);
            AddSizedPart(settings, Resources.Strings.bUz(), Resources.Strings.buA(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ - bodyQ * 0.42, lengthQ * 0.6, bodyQ * 0.6, RoundToTenth(0.5 * length), 0.0);
            DrawBaseplate(settings, context, height, heightQ, top, margin, offsetQ);
            DrawFlangeBolts(settings, context, RoundToTenth(0.5 * (length + 0.08 * size + 6.0 + extra - (top + dimensionD + 0.18 * dimensionC))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.bua());
        }
        /// <summary>
        /// A shorter form of the rear section layout, using different frame strings and no separate
        /// side part. Its branch starts at 0.42 of the body height above heightQ at mid-length,
        /// instead of above a side part.
        /// </summary>
        private static ChartSettings BuildRearSectionCompact(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.buB(), Resources.Strings.bub());
            double size = context.Value;
            double height = context.GetVariable(Resources.Strings.bRL());
            double body = context.GetVariable(Resources.Strings.bAw());
            double length = context.GetVariable(Resources.Strings.bgp());
            double dimensionC = ResolveDimension(context, Resources.Strings.bRc());
            double dimensionD = ResolveDimension(context, Resources.Strings.bRd());
            double extra = context.GetVariable(Resources.Strings.bRm());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity bodyQ = ResolveMeasure(context, Resources.Strings.bAw());
            Quantity lengthQ = ResolveMeasure(context, Resources.Strings.bgp());
            Quantity branchQ = ResolveMeasure(context, Resources.Strings.bRN());
            Quantity extraQ = ResolveMeasure(context, Resources.Strings.bRm());
            Quantity offsetQ = ResolveMeasure(context, Resources.Strings.bRf());
            Vector3 basePoint = new Vector3(0, 0, height);
            AddSegmentedPart(settings, Resources.Strings.bai(), Resources.Strings.buC(), Resources.Strings.bai(), UpAxis, basePoint, (Quantity)0.0, lengthQ, bodyQ);
            AddSegmentedPart(settings, Resources.Strings.bmd(), Resources.Strings.bUZ(), Resources.Strings.bai(), UpAxis, basePoint, lengthQ - (Quantity)0.5, lengthQ + ScaledOffset(context, 0.1, 6.0), bodyQ * 0.96);
            AddCircleRing(settings, Resources.Strings.bre(), Resources.Strings.bUX(), Resources.Strings.tO(), UpAxis, basePoint, RoundToTenth(0.42 * body), lengthQ - ScaledOffset(context, 0.04, 3.0), lengthQ + ScaledOffset(context, 0.16, 10.0), ScaledOffset(context, 0.08, 5.0), 6, 30);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false, UpAxis, basePoint, lengthQ + ScaledOffset(context, 0.1, 6.0) - (Quantity)0.5, lengthQ + ScaledOffset(context, 0.1, 6.0) + extraQ, true);
            // The branch origin sits at mid-length on the centre line. Its extent runs to
            // heightQ+branchQ instead of a scaled offset.
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true, ForwardVector, new Vector3(RoundToTenth(0.5 * length), 0, 0), heightQ + bodyQ * 0.42, heightQ + branchQ, true);
            double top = RoundToTenth(0.4 * size + 20.0);
            Quantity margin = ScaledOffset(context, 0.4, 20.0);
            DrawShaft(settings, context, height, margin);
            AddSizedPart(settings, Resources.Strings.bUz(), Resources.Strings.buA(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ - bodyQ * 0.4, lengthQ * 0.8, bodyQ * 0.5, RoundToTenth(0.5 * length), 0.0);
            DrawBaseplate(settings, context, height, heightQ, top, margin, offsetQ);
            DrawFlangeBolts(settings, context, RoundToTenth(0.5 * (length + 0.1 * size + 6.0 + extra - (top + dimensionD + 0.18 * dimensionC))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.buc());
        }
        /// <summary>
        /// Lays out the variant with two annotations added right after the frame and a stack of
        /// three text annotations topped by a sized part. It places them at textHeight above a main
        /// part plus a short span collar, and continues with the usual connection, shaft, baseplate
        /// and bolt pieces.
        /// </summary>
        private static ChartSettings BuildCabin2(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.buD(), Resources.Strings.bud());
            AddAnnotation(settings, Resources.Strings.buE(), Resources.Strings.bue(), Resources.Strings.buF(), 80);
            AddAnnotation(settings, Resources.Strings.BnX(), Resources.Strings.buf(), Resources.Strings.bcj(), 30);
            double size = context.Value;
            double height = context.GetVariable(Resources.Strings.bRL());
            double width = context.GetVariable(Resources.Strings.bRM());
            double span = context.GetVariable(Resources.Strings.bsZ());
            double dimensionC = ResolveDimension(context, Resources.Strings.bRc());
            double dimensionD = ResolveDimension(context, Resources.Strings.bRd());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity depthQ = ResolveMeasure(context, Resources.Strings.bRl());
            Quantity widthQ = ResolveMeasure(context, Resources.Strings.bRM());
            Quantity spanQ = ResolveMeasure(context, Resources.Strings.bsZ());
            Quantity riseQ = ResolveMeasure(context, Resources.Strings.bTA());
            Quantity offsetQ = ResolveMeasure(context, Resources.Strings.bRf());
            Vector3 basePoint = new Vector3(0, 0, height);
            double textHeight = RoundToTenth(width + 0.5 * span);
            AddSegmentedPart(settings, Resources.Strings.bUc(), Resources.Strings.bUD(), Resources.Strings.bai(), UpAxis, basePoint, (Quantity)0.0, widthQ, depthQ);
            AddSegmentedPart(settings, Resources.Strings.buG(), Resources.Strings.bug(), Resources.Strings.bai(), UpAxis, basePoint, widthQ - (Quantity)0.5, widthQ + spanQ * 0.2, ScaledOffset(context, 1.3, 20.0));
            // The annotation stack starts at heightQ+riseQ, with each layer measured from that
            // sum.
            CreateTextAnnotation(settings, Resources.Strings.buH(), Resources.Strings.buh(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ + riseQ, spanQ, textHeight, 0.0);
            CreateTextAnnotation(settings, Resources.Strings.buI(), Resources.Strings.bui(), Resources.Strings.BnX(), heightQ + riseQ - ScaledOffset(context, 0.1, 8.0), heightQ + riseQ + ScaledOffset(context, 0.1, 6.0), spanQ * 1.12, textHeight, 0.0);
            CreateTextAnnotation(settings, Resources.Strings.buJ(), Resources.Strings.buj(), Resources.Strings.buE(), heightQ + riseQ - (Quantity)0.5, heightQ + riseQ + ScaledOffset(context, 0.25, 14.0), spanQ * 1.0, textHeight, 0.0);
            AddSizedPart(settings, Resources.Strings.buK(), Resources.Strings.buk(), Resources.Strings.BnX(), heightQ + riseQ + ScaledOffset(context, 0.25, 14.0) - (Quantity)0.5, heightQ + riseQ + ScaledOffset(context, 0.4, 24.0), spanQ * 0.7, ScaledOffset(context, 0.15, 10.0), textHeight, 0.0);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.buL(), Resources.Strings.mC(), Resources.Strings.aVe(), false, UpAxis, basePoint, widthQ + spanQ * 0.9, widthQ + spanQ + ScaledOffset(context, 0.8, 40.0), true);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true, ForwardVector, new Vector3(RoundToTenth(0.5 * width), 0, 0), heightQ + depthQ * (Quantity)0.4, heightQ + depthQ * (Quantity)0.5 + ScaledOffsetFromHeight(context, 0.9, 40.0), true);
            double top = RoundToTenth(0.5 * size + 30.0);
            Quantity margin = ScaledOffset(context, 0.5, 30.0);
            DrawShaft(settings, context, height, margin);
            AddSizedPart(settings, Resources.Strings.bUe(), Resources.Strings.bUF(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ - depthQ * 0.42, widthQ * 0.7, depthQ * 0.55, RoundToTenth(0.5 * width), 0.0);
            DrawBaseplate(settings, context, height, heightQ, top, margin, offsetQ);
            // For width 300, span 200, size 100, top 80, D 50 and C 100, the offset is
            // 0.5·(620−148) = 236.
            DrawFlangeBolts(settings, context, RoundToTenth(0.5 * (width + span + 0.8 * size + 40.0 - (top + dimensionD + 0.18 * dimensionC))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.bul());
        }
        /// <summary>
        /// Lays out the variant whose main part ends in a three-piece cap of length capQ. The cap's
        /// middle band is wider and the end piece narrower. A connection runs from the cap's far
        /// end and a branch from a point 60% along the length. Every position past lengthQ adds
        /// capQ, so the cap length shifts the connection and bolt offset with it.
        /// </summary>
        private static ChartSettings BuildTrunk(EvaluationContext context) {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.brH());
            double size = context.Value;
            double height = context.GetVariable(Resources.Strings.bRL());
            double body = context.GetVariable(Resources.Strings.bAw());
            double length = context.GetVariable(Resources.Strings.bgp());
            double cap = context.GetVariable(Resources.Strings.bTc());
            double extra = context.GetVariable(Resources.Strings.bRm());
            double dimensionC = ResolveDimension(context, Resources.Strings.bRc());
            double dimensionD = ResolveDimension(context, Resources.Strings.bRd());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity bodyQ = ResolveMeasure(context, Resources.Strings.bAw());
            Quantity lengthQ = ResolveMeasure(context, Resources.Strings.bgp());
            Quantity capQ = ResolveMeasure(context, Resources.Strings.bTc());
            Quantity capWidthQ = ResolveMeasure(context, Resources.Strings.bTd());
            Quantity extraQ = ResolveMeasure(context, Resources.Strings.bRm());
            Quantity offsetQ = ResolveMeasure(context, Resources.Strings.bRf());
            Vector3 basePoint = new Vector3(0, 0, height);
            AddSegmentedPart(settings, Resources.Strings.bai(), Resources.Strings.bUV(), Resources.Strings.bai(), UpAxis, basePoint, (Quantity)0.0, lengthQ, bodyQ);
            AddCircleRing(settings, Resources.Strings.bre(), Resources.Strings.buM(), Resources.Strings.tO(), UpAxis, basePoint, RoundToTenth(0.42 * body), lengthQ - ScaledOffset(context, 0.04, 3.0), lengthQ + ScaledOffset(context, 0.12, 8.0), ScaledOffset(context, 0.08, 6.0), 6, 30);
            // The cap starts 0.5 inside the main part and runs capQ beyond lengthQ at capWidthQ.
            AddSegmentedPart(settings, Resources.Strings.bum(), Resources.Strings.buN(), Resources.Strings.bai(), UpAxis, basePoint, lengthQ - (Quantity)0.5, lengthQ + capQ, capWidthQ);
            // The middle band covers 35%–65% of the cap length and is 8% wider than the cap.
            AddSegmentedPart(settings, Resources.Strings.bun(), Resources.Strings.buO(), Resources.Strings.bai(), UpAxis, basePoint, lengthQ + capQ * 0.35, lengthQ + capQ * 0.65, capWidthQ * 1.08);
            AddSegmentedPart(settings, Resources.Strings.buo(), Resources.Strings.buP(), Resources.Strings.bai(), UpAxis, basePoint, lengthQ + capQ - (Quantity)0.5, lengthQ + capQ + ScaledOffset(context, 0.08, 6.0), capWidthQ * 0.9);
            // Centred over the middle of the cap at x = length + 0.5·cap. For length 1000 and cap
            // 200 that is 1100.
            AddSegmentedPart(settings, Resources.Strings.bup(), Resources.Strings.buQ(), Resources.Strings.tO(), ForwardVector, new Vector3(RoundToTenth(length + 0.5 * cap), 0, 0), heightQ + capWidthQ * (Quantity)0.45, heightQ + capWidthQ * (Quantity)0.5 + ScaledOffset(context, 0.6, 20.0), ScaledOffset(context, 0.5, 14.0));
            AddSegmentedPart(settings, Resources.Strings.bRW(), Resources.Strings.bRw(), Resources.Strings.tO(), ForwardVector, new Vector3(RoundToTenth(0.3 * length), RoundToTenth(0.2 * body), 0), heightQ + bodyQ * (Quantity)0.4, heightQ + bodyQ * (Quantity)0.5 + ScaledOffset(context, 0.15, 10.0), ScaledOffset(context, 0.25, 12));
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false, UpAxis, basePoint, lengthQ + capQ + ScaledOffset(context, 0.08, 6.0) - (Quantity)0.5, lengthQ + capQ + ScaledOffset(context, 0.08, 6.0) + extraQ, true);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true, ForwardVector, new Vector3(RoundToTenth(0.6 * length), RoundToTenth(-0.2 * body), 0), heightQ + bodyQ * (Quantity)0.4, heightQ + bodyQ * (Quantity)0.5 + ScaledOffsetFromHeight(context, 0.9, 30.0), true);
            double top = RoundToTenth(0.5 * size + 30.0);
            Quantity margin = ScaledOffset(context, 0.5, 30.0);
            DrawShaft(settings, context, height, margin);
            AddSizedPart(settings, Resources.Strings.bUz(), Resources.Strings.buA(), Resources.Strings.bai(), offsetQ - (Quantity)0.5, heightQ - bodyQ * (Quantity)0.42, lengthQ * (Quantity)0.6, bodyQ * (Quantity)0.6, RoundToTenth(0.5 * length), 0.0);
            DrawBaseplate(settings, context, height, heightQ, top, margin, offsetQ);
            DrawFlangeBolts(settings, context, RoundToTenth(0.5 * (length + cap + 0.08 * size + 6.0 + extra - (top + dimensionD + 0.18 * dimensionC))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.buq());
        }
    }
}
#pragma warning restore CS8602
#pragma warning restore CS8600
#pragma warning restore CS8603
