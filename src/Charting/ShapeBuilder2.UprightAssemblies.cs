/*
 * Assembles six ChartSettings layouts, each from the variables of one EvaluationContext. Every
 * builder creates a fresh ChartSettings and calls DrawPumpFrame first. It then stacks parts,
 * rings, splines and flanges along the shared ForwardVector, UpAxis and DownVector directions.
 * Last, it passes the filled settings to AddAnnotatedElement and returns that result. Most
 * variables are read twice: as a raw double through GetVariable or ResolveDimension, and as a
 * Quantity through ResolveMeasure. Positions are then built in both forms with matching
 * coefficients: Quantity sums give extents, and RoundToTenth doubles give origins and offsets, so
 * a coefficient changed in one form must be changed in the other.
 */
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Builds the header as one stack along ForwardVector: base plate, lower section, ringed
        /// middle section, banded upper section, side part, neck and flanged body. Each range
        /// starts where the one below ends, so changing lowerHeight or upperHeight shifts every
        /// part above it.
        /// </summary>
        private static ChartSettings BuildHeader(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.buR(), Resources.Strings.bur());
            AddAnnotation(settings, Resources.Strings.brd(), Resources.Strings.buS(), Resources.Strings.bcj(), 30);
            // context.Value is combined in the double offsets below with the same coefficients
            // that the neighbouring ScaledOffset calls receive, as in the side offset of the sized
            // part further down.
            double value = context.Value;
            // Raw double of the variable that ResolveMeasure reads on the next line; it is used
            // only where a plain number is needed, in the RoundToTenth ring radius and the side
            // offset.
            double mainSizeValue = context.GetVariable(Resources.Strings.bAw());
            Quantity mainSize = ResolveMeasure(context, Resources.Strings.bAw());
            Quantity lowerHeight = ResolveMeasure(context, Resources.Strings.bRd());
            Quantity upperHeight = ResolveMeasure(context, Resources.Strings.bTG());

            // The first part covers 0 to ScaledOffset(context, 0.3, 12.0), and the next begins 0.5
            // below that end, so the two ranges share 0.5 instead of only touching; the same 0.5
            // overlap recurs for most stacked parts in this file.
            AddPlaneItem(settings, Resources.Strings.bus(), Resources.Strings.buT(), Resources.Strings.brZ(), ForwardVector,
                         (Quantity)0.0, ScaledOffset(context, 0.3, 12.0), mainSize * (Quantity)0.85, (double[])null);
            AddPlaneItem(settings, Resources.Strings.brZ(), Resources.Strings.but(), Resources.Strings.tK(), ForwardVector,
                         ScaledOffset(context, 0.3, 12.0) - (Quantity)0.5, lowerHeight, mainSize * (Quantity)0.94, (double[])null);

            // bottom is the top of the lower section; middle adds a section of
            // ScaledOffset(context, 1.0, 40.0) and top adds upperHeight, so each boundary is the
            // running sum of the sections beneath it.
            Quantity bottom = lowerHeight;
            Quantity middle = lowerHeight + ScaledOffset(context, 1.0, 40.0);
            Quantity top = middle + upperHeight;

            // The middle section reaches 0.5 past both bottom and middle, overlapping its
            // neighbours on each side.
            AddPlaneItem(settings, Resources.Strings.TT(), Resources.Strings.buU(), Resources.Strings.tO(), ForwardVector,
                         bottom - (Quantity)0.5, middle + (Quantity)0.5, mainSize * (Quantity)0.96, (double[])null);
            // The ring radius is 0.48 of the main size rounded to a tenth, so a main size of 100
            // gives 48.0. The ring is inset from bottom and middle by ScaledOffset(context, 0.1,
            // 4.0) at each end, which keeps it inside the middle section.
            AddCircleRing(settings, Resources.Strings.brB(), Resources.Strings.brb(), Resources.Strings.bai(), ForwardVector, Origin,
                          RoundToTenth(0.48 * mainSizeValue), bottom + ScaledOffset(context, 0.1, 4.0), middle - ScaledOffset(context, 0.1, 4.0),
                          ScaledOffset(context, 0.05, 3.0), 12, 15.0);
            AddPlaneItem(settings, Resources.Strings.buu(), Resources.Strings.buV(), Resources.Strings.bai(), ForwardVector,
                         middle, top, mainSize, (double[])null);

            // index is incremented before use, so the four bands get suffixes 1 to 4 rather than 0
            // to 3.
            int index = 0;
            foreach (double fraction in new double[] { 0.2, 0.4, 0.6, 0.8 })
            {
                index++;
                // Each band is centred at middle plus a fraction of upperHeight and reaches
                // ScaledOffset(context, 0.01, 1.0) to either side. For upperHeight 200 the centres
                // are middle + 40, 80, 120 and 160. A width of 1.02 times mainSize makes each band
                // a little wider than the section it sits on.
                AddPlaneItem(settings, Resources.Strings.buv() + index.ToString(), Resources.Strings.brs() + index.ToString(), Resources.Strings.bai(), ForwardVector,
                             middle + upperHeight * (Quantity)fraction - ScaledOffset(context, 0.01, 1.0),
                             middle + upperHeight * (Quantity)fraction + ScaledOffset(context, 0.01, 1.0),
                             mainSize * (Quantity)1.02, (double[])null);
            }

            // The last argument places this part to the side. It is half the main size, plus half
            // of 0.12 * value + 6.0 (the same coefficients as the ScaledOffset two arguments
            // earlier), less the 0.5 overlap, then negated. For main size 100 and value 50 that is
            // -(50 + 6 - 0.5) = -55.5.
            AddSizedPart(settings, Resources.Strings.buW(), Resources.Strings.buw(), Resources.Strings.brd(), bottom, top,
                         ScaledOffset(context, 0.3, 12.0), ScaledOffset(context, 0.12, 6.0), 0.0,
                         -RoundToTenth(0.5 * mainSizeValue + 0.5 * (0.12 * value + 6.0) - 0.5));
            // The neck spans top - 0.5 to top + ScaledOffset(context, 0.6, 25.0). The flanged body
            // starts 0.5 below that same upper end, so both calls must keep identical
            // coefficients.
            AddPlaneItem(settings, Resources.Strings.brU(), Resources.Strings.buX(), Resources.Strings.bai(), ForwardVector,
                         top - (Quantity)0.5, top + ScaledOffset(context, 0.6, 25.0), mainSize * (Quantity)0.92, (double[])null);
            // The flanged body extends another ScaledOffset(context, 1.0, 40.0) above the neck.
            // Its final true argument differs from the false passed by every other
            // DrawBodyWithFlanges call here.
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bux(), Resources.Strings.Lx(), Resources.Strings.Ty(), false,
                                ForwardVector, Origin,
                                top + ScaledOffset(context, 0.6, 25.0) - (Quantity)0.5,
                                top + ScaledOffset(context, 0.6, 25.0) + ScaledOffset(context, 1.0, 40.0), true);
            return AddAnnotatedElement(settings, context, Resources.Strings.buY());
        }

        /// <summary>
        /// Builds the footer. Above baseLevel it places a frame spline, a body, a cap with the base
        /// frame on it, and a side pipe partway up the body. Below 0 it places a leg, a collar, a
        /// foot with three bands and a bottom plate. Parts under the leg use negative ranges, so
        /// legHeight and footHeight grow downward from 0.
        /// </summary>
        private static ChartSettings BuildFooter(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.brH());
            // These doubles feed only pipeLevel; every extent uses the Quantity reads below.
            double baseLevelValue = context.GetVariable(Resources.Strings.bRf());
            double bodyHeightValue = context.GetVariable(Resources.Strings.bTj());
            Quantity bodyHeight = ResolveMeasure(context, Resources.Strings.bTj());
            Quantity bodyWidth = ResolveMeasure(context, Resources.Strings.bTk());
            Quantity pipeSize = ResolveMeasure(context, Resources.Strings.bTl());
            Quantity legHeight = ResolveMeasure(context, Resources.Strings.bTi());
            Quantity legWidth = ResolveMeasure(context, Resources.Strings.bTn());
            Quantity footHeight = ResolveMeasure(context, Resources.Strings.bTJ());
            Quantity footWidth = ResolveMeasure(context, Resources.Strings.bTP());
            Quantity frameHeight = ResolveMeasure(context, Resources.Strings.bRe());
            Quantity baseLevel = ResolveMeasure(context, Resources.Strings.bRf());

            // The spline runs from 0 up to baseLevel, with frameHeight passed for both of its size
            // arguments.
            AddSpline(settings, Resources.Strings.buy(), Resources.Strings.buZ(), Resources.Strings.tO(),
                      (Quantity)0.0, baseLevel, frameHeight, frameHeight, 0.0, 0.0);
            // The body starts 0.5 below baseLevel so it overlaps the top of the spline.
            AddPlaneItem(settings, Resources.Strings.brU(), Resources.Strings.buz(), Resources.Strings.bai(), ForwardVector,
                         baseLevel - (Quantity)0.5, baseLevel + bodyHeight, bodyWidth, (double[])null);
            // The cap sits on the body top, is ScaledOffset(context, 0.1, 8.0) tall and is 1.1
            // times the body width. DrawBaseFrame below receives this same upper bound, so the two
            // expressions must change together.
            AddPlaneItem(settings, Resources.Strings.brV(), Resources.Strings.bVA(), Resources.Strings.bai(), ForwardVector,
                         baseLevel + bodyHeight - (Quantity)0.5, baseLevel + bodyHeight + ScaledOffset(context, 0.1, 8.0),
                         bodyWidth * (Quantity)1.1, (double[])null);

            // The side pipe sits 45% of the body height above baseLevel; baseLevel 100 and body
            // height 200 give 100 + 90 = 190.0. It is placed through a Vector3 origin, which is
            // why the double forms are read.
            double pipeLevel = RoundToTenth(baseLevelValue + 0.45 * bodyHeightValue);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), false,
                                UpAxis, new Vector3(0.0, 0.0, pipeLevel), bodyWidth * (Quantity)0.3, pipeSize, false);
            DrawBaseFrame(settings, context, baseLevel + bodyHeight + ScaledOffset(context, 0.1, 8.0));

            // The leg spans from -legHeight up to 0.5, overlapping level 0 by 0.5.
            AddPlaneItem(settings, Resources.Strings.BnP(), Resources.Strings.bVa(), Resources.Strings.tO(), ForwardVector,
                         -legHeight, (Quantity)0.5, legWidth, (double[])null);
            // The collar is centred halfway down the leg and reaches ScaledOffset(context, 0.1,
            // 8.0) each way, at 1.4 times the leg width. A legHeight of 100 centres it at -50.
            AddPlaneItem(settings, Resources.Strings.bVB(), Resources.Strings.bVb(), Resources.Strings.tO(), ForwardVector,
                         -legHeight * (Quantity)0.5 - ScaledOffset(context, 0.1, 8.0),
                         -legHeight * (Quantity)0.5 + ScaledOffset(context, 0.1, 8.0),
                         legWidth * (Quantity)1.4, (double[])null);
            // The foot runs from -legHeight - footHeight up to 0.5 above the lower end of the leg.
            AddPlaneItem(settings, Resources.Strings.bVC(), Resources.Strings.bVc(), Resources.Strings.bai(), ForwardVector,
                         -legHeight - footHeight, -legHeight + (Quantity)0.5, footWidth, (double[])null);

            // Bands sit at a quarter, half and three quarters of footHeight below the leg and get
            // suffixes 1 to 3. Each reaches ScaledOffset(context, 0.03, 3.0) either side of its
            // centre. The name prefix is the one the header bands use, paired with a different
            // label prefix.
            int index = 0;
            foreach (double fraction in new double[] { 0.25, 0.5, 0.75 })
            {
                index++;
                AddPlaneItem(settings, Resources.Strings.buv() + index.ToString(), Resources.Strings.bVD() + index.ToString(), Resources.Strings.bai(), ForwardVector,
                             -legHeight - footHeight * (Quantity)fraction - ScaledOffset(context, 0.03, 3.0),
                             -legHeight - footHeight * (Quantity)fraction + ScaledOffset(context, 0.03, 3.0),
                             footWidth * (Quantity)1.08, (double[])null);
            }

            // The bottom plate hangs ScaledOffset(context, 1.2, 60.0) below the foot, overlaps it
            // by 0.5 and is 1.3 times footWidth.
            AddPlaneItem(settings, Resources.Strings.bVd(), Resources.Strings.bVE(), Resources.Strings.bai(), ForwardVector,
                         -legHeight - footHeight - ScaledOffset(context, 1.2, 60.0), -legHeight - footHeight + (Quantity)0.5,
                         footWidth * (Quantity)1.3, (double[])null);
            return AddAnnotatedElement(settings, context, Resources.Strings.bVe());
        }

        /// <summary>
        /// Builds a body outline along UpAxis from one axis origin at axisLevelValue. It places a
        /// first body, a ringed gap with four bands, a second body of equal length and size, and an
        /// end cap. The side flange, two supports, shaft, baseplate and bolts are then placed by
        /// doubles measured from the same axis. All ranges are offsets from axisOrigin, so
        /// bodyLength and gap move every later section.
        /// </summary>
        private static ChartSettings BuildBodyOutline(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.brH());
            // Each double below mirrors a Quantity read of the same variable. It is used where an
            // origin coordinate or a DrawFlangeBolts position needs a plain number.
            double value = context.Value;
            double axisLevelValue = context.GetVariable(Resources.Strings.bRL());
            double bodyLengthValue = context.GetVariable(Resources.Strings.bTS());
            double gapValue = context.GetVariable(Resources.Strings.bTJ());
            double ringValue = context.GetVariable(Resources.Strings.bRA());
            double capValue = context.GetVariable(Resources.Strings.bRm());
            double boltDimension = ResolveDimension(context, Resources.Strings.bRc());
            double spacingDimension = ResolveDimension(context, Resources.Strings.bRd());
            Quantity axisLevel = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity mainSize = ResolveMeasure(context, Resources.Strings.bAw());
            Quantity bodyLength = ResolveMeasure(context, Resources.Strings.bTS());
            Quantity gap = ResolveMeasure(context, Resources.Strings.bTJ());
            Quantity ring = ResolveMeasure(context, Resources.Strings.bRA());
            Quantity cap = ResolveMeasure(context, Resources.Strings.bRm());
            Quantity flangeOffset = ResolveMeasure(context, Resources.Strings.bRN());
            Quantity baseLevel = ResolveMeasure(context, Resources.Strings.bRf());
            Vector3 axisOrigin = new Vector3(0.0, 0.0, axisLevelValue);

            AddSegmentedPart(settings, Resources.Strings.bVF(), Resources.Strings.bVf(), Resources.Strings.bai(), UpAxis, axisOrigin,
                             (Quantity)0.0, bodyLength, mainSize);
            // The ring covers the whole gap after the first body and overlaps both bodies by 0.5.
            AddSegmentedPart(settings, Resources.Strings.brR(), Resources.Strings.bVG(), Resources.Strings.tK(), UpAxis, axisOrigin,
                             bodyLength - (Quantity)0.5, bodyLength + gap + (Quantity)0.5, ring);

            int index = 0;
            // Four bands sit at 20% to 80% of the gap, each ScaledOffset(context, 0.01, 1.0)
            // either side and 1.015 times the ring size so they stand just proud of it.
            foreach (double fraction in new double[] { 0.2, 0.4, 0.6, 0.8 })
            {
                index++;
                AddSegmentedPart(settings, Resources.Strings.brS() + index.ToString(), Resources.Strings.brs() + index.ToString(), Resources.Strings.tK(), UpAxis, axisOrigin,
                                 bodyLength + gap * (Quantity)fraction - ScaledOffset(context, 0.01, 1.0),
                                 bodyLength + gap * (Quantity)fraction + ScaledOffset(context, 0.01, 1.0),
                                 ring * (Quantity)1.015);
            }

            // The second body starts at bodyLength + gap with the same length and size as the
            // first. It ends at 2 * bodyLength + gap, where the end cap begins 0.5 lower.
            AddSegmentedPart(settings, Resources.Strings.bVg(), Resources.Strings.bVH(), Resources.Strings.bai(), UpAxis, axisOrigin,
                             bodyLength + gap, bodyLength * (Quantity)2.0 + gap, mainSize);
            // The circle ring spans from the middle of the first body (0.5 * bodyLength) to the
            // middle of the second (1.5 * bodyLength + gap). Its radius is half the ring value
            // plus 0.13 * value + 6.0, so ring 80 and value 100 give 40 + 13 + 6 = 59.0.
            AddCircleRing(settings, Resources.Strings.brT(), Resources.Strings.brt(), Resources.Strings.tO(), UpAxis, axisOrigin,
                          RoundToTenth(0.5 * ringValue + 0.13 * value + 6.0), bodyLength * (Quantity)0.5, bodyLength * (Quantity)1.5 + gap,
                          ScaledOffset(context, 0.08, 8.0), 4, 45.0);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false,
                                UpAxis, axisOrigin, bodyLength * (Quantity)2.0 + gap - (Quantity)0.5, bodyLength * (Quantity)2.0 + gap + cap, false);
            // The side flange runs along ForwardVector from an origin at half the body length, the
            // middle of the first body. It spans axisLevel + 0.4 * mainSize to axisLevel +
            // flangeOffset.
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true,
                                ForwardVector, new Vector3(RoundToTenth(0.5 * bodyLengthValue), 0.0, 0.0),
                                axisLevel + mainSize * (Quantity)0.4, axisLevel + flangeOffset, false);
            // The two supports share every size argument and differ only in x: 0.5 * bodyLength
            // and 1.5 * bodyLength + gap, the centres of the two bodies. For bodyLength 300 and
            // gap 50 these are 150.0 and 500.0.
            AddSizedPart(settings, Resources.Strings.bVh(), Resources.Strings.bVI(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, axisLevel - mainSize * (Quantity)0.42, bodyLength * (Quantity)0.6, mainSize * (Quantity)0.7,
                         RoundToTenth(0.5 * bodyLengthValue), 0.0);
            AddSizedPart(settings, Resources.Strings.bVi(), Resources.Strings.bVJ(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, axisLevel - mainSize * (Quantity)0.42, bodyLength * (Quantity)0.6, mainSize * (Quantity)0.7,
                         RoundToTenth(1.5 * bodyLengthValue + gapValue), 0.0);

            // shaftOffset and shaftLength use the same coefficients, 0.6 and 40.0, giving the
            // double and Quantity forms of one length. DrawBaseplate takes both, so they must
            // change together.
            double shaftOffset = RoundToTenth(0.6 * value + 40.0);
            Quantity shaftLength = ScaledOffset(context, 0.6, 40.0);
            DrawShaft(settings, context, axisLevelValue, shaftLength);
            DrawBaseplate(settings, context, axisLevelValue, axisLevel, shaftOffset, shaftLength, baseLevel);
            // The bolt position is half of 2 * bodyLength + gap + cap after subtracting
            // shaftOffset, the spacing and 0.18 of the bolt dimension. Take bodyLength 300, gap
            // 50, cap 40, value 100 (shaftOffset 100.0), spacing 20 and bolt 50: 0.5 * (690 - 129)
            // = 280.5.
            DrawFlangeBolts(settings, context,
                            RoundToTenth(0.5 * (2.0 * bodyLengthValue + gapValue + capValue - (shaftOffset + spacingDimension + 0.18 * boltDimension))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.bVj());
        }

        /// <summary>
        /// Builds a wheel set around a start level and two stations stacked above it, each
        /// ScaledOffset(context, 0.9, 50.0) higher than the last. Parts and flanges at start and at
        /// the second station face opposite ways. The first station carries three spokes and a rim,
        /// followed by a drive, baseplate and bolts. Station positions are computed as doubles for
        /// Vector3 origins and as Quantity for extents, with each step repeated using the same
        /// coefficients.
        /// </summary>
        private static ChartSettings BuildWheelSet(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.bVK());
            double value = context.Value;
            double startValue = context.GetVariable(Resources.Strings.bTu());
            double spanValue = context.GetVariable(Resources.Strings.bTv());
            double hubValue = context.GetVariable(Resources.Strings.bTw());
            double rimValue = context.GetVariable(Resources.Strings.bTy());
            double boltDimension = ResolveDimension(context, Resources.Strings.bRc());
            double spacingDimension = ResolveDimension(context, Resources.Strings.bRd());
            Quantity start = ResolveMeasure(context, Resources.Strings.bTu());
            Quantity span = ResolveMeasure(context, Resources.Strings.bTv());
            Quantity hub = ResolveMeasure(context, Resources.Strings.bTw());
            Quantity hubWidth = ResolveMeasure(context, Resources.Strings.bTx());
            Quantity rim = ResolveMeasure(context, Resources.Strings.bTy());
            Quantity baseLevel = ResolveMeasure(context, Resources.Strings.bRf());

            // With start 100 and value 100, the first station is 240.0 and the second 380.0; the
            // Quantity lines below repeat the same sums.
            double firstStationValue = RoundToTenth(startValue + 0.9 * value + 50.0);
            double secondStationValue = RoundToTenth(firstStationValue + 0.9 * value + 50.0);
            Quantity firstStation = start + ScaledOffset(context, 0.9, 50.0);
            Quantity secondStation = firstStation + ScaledOffset(context, 0.9, 50.0);

            // The outer spline reaches ScaledOffset(context, 0.4, 15.0) beyond start and beyond
            // the second station. The lower spline runs from just below baseLevel up to this
            // spline's start, overlapping it by 0.5.
            AddSpline(settings, Resources.Strings.brU(), Resources.Strings.bVk(), Resources.Strings.bai(),
                      start - ScaledOffset(context, 0.4, 15.0), secondStation + ScaledOffset(context, 0.4, 15.0),
                      ScaledOffset(context, 1.4, 70.0), span * (Quantity)0.86, 0.0, 0.0);
            AddSpline(settings, Resources.Strings.bVL(), Resources.Strings.bVl(), Resources.Strings.bai(),
                      baseLevel - (Quantity)0.5, start - ScaledOffset(context, 0.4, 15.0) + (Quantity)0.5,
                      ScaledOffset(context, 1.2, 60.0), span * (Quantity)0.5, 0.0, 0.0);
            // The parts at start and at the second station are centred on their origins, spanning
            // -span/2 to span/2, and face opposite directions. The second uses
            // ScaledOffsetFromHeight where the first uses ScaledOffset, so their sizes can differ
            // even though the coefficients are the same.
            AddSegmentedPart(settings, Resources.Strings.bVM(), Resources.Strings.bVm(), Resources.Strings.tO(), DownVector * -1.0, new Vector3(0.0, 0.0, startValue),
                             -span * (Quantity)0.5, span * (Quantity)0.5, ScaledOffset(context, 1.4, 20.0));
            AddSegmentedPart(settings, Resources.Strings.bVN(), Resources.Strings.bVn(), Resources.Strings.tO(), DownVector, new Vector3(0.0, 0.0, secondStationValue),
                             -span * (Quantity)0.5, span * (Quantity)0.5, ScaledOffsetFromHeight(context, 1.4, 20.0));
            // Each flange begins 1.0 inside the part end at span/2, an overlap of 1.0 rather than
            // 0.5, and extends 0.8 and 40.0 beyond it through the matching offset helper.
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false,
                                DownVector * -1.0, new Vector3(0.0, 0.0, startValue),
                                span * (Quantity)0.5 - (Quantity)1.0, span * (Quantity)0.5 + ScaledOffset(context, 0.8, 40.0), false);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true,
                                DownVector, new Vector3(0.0, 0.0, secondStationValue),
                                span * (Quantity)0.5 - (Quantity)1.0, span * (Quantity)0.5 + ScaledOffsetFromHeight(context, 0.8, 40.0), false);

            Vector3 downAxis = UpAxis * -1.0;
            // spokeStart is shared by the spokes and by the rim and drive positions computed
            // later, so changing it moves all of them.
            Quantity spokeStart = ScaledOffset(context, 0.7, 35.0);
            int index = 0;
            // Three spokes sit at -28%, 0 and +28% of the span along y, at the first station; a
            // span of 500 puts them at -140.0, 0.0 and 140.0. Each band name adds a fixed suffix
            // after the spoke index.
            foreach (double offset in new double[] { -0.28, 0.0, 0.28 })
            {
                index++;
                Vector3 spokeOrigin = new Vector3(0.0, RoundToTenth(offset * spanValue), firstStationValue);
                AddSegmentedPart(settings, Resources.Strings.bVO() + index.ToString(), Resources.Strings.bVo() + index.ToString(), Resources.Strings.bai(), downAxis, spokeOrigin,
                                 spokeStart - (Quantity)0.5, spokeStart + hub + (Quantity)0.5, hubWidth);
                // The band on each spoke covers 45% to 60% of the hub length and is 1.2 times
                // hubWidth.
                AddSegmentedPart(settings, Resources.Strings.bVO() + index.ToString() + Resources.Strings.bVP(), Resources.Strings.bVo() + index.ToString() + Resources.Strings.bVp(), Resources.Strings.tO(), downAxis, spokeOrigin,
                                 spokeStart + hub * (Quantity)0.45, spokeStart + hub * (Quantity)0.6, hubWidth * (Quantity)1.2);
            }

            // rimOffset adds spokeStart's coefficients (0.7 * value + 35.0), the hub length and
            // half the rim, then negates the sum, placing the rim centre just past the hub ends.
            // With value 100, hub 60 and rim 40 it is -(70 + 35 + 60 + 20) = -185.0.
            double rimOffset = -RoundToTenth(0.7 * value + 35.0 + hubValue + 0.5 * rimValue);
            // The upper bound firstStation + ScaledOffset(context, 0.9, 50.0) is the same
            // expression as secondStation. The second rim part sits on it, ScaledOffset(context,
            // 0.08, 6.0) tall, at 0.8 of the rim and 0.7 of the span.
            AddSizedPart(settings, Resources.Strings.bVQ(), Resources.Strings.bVq(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, firstStation + ScaledOffset(context, 0.9, 50.0), rim, span * (Quantity)0.9, rimOffset, 0.0);
            AddSizedPart(settings, Resources.Strings.bVR(), Resources.Strings.bVr(), Resources.Strings.bai(),
                         firstStation + ScaledOffset(context, 0.9, 50.0) - (Quantity)0.5,
                         firstStation + ScaledOffset(context, 0.9, 50.0) + ScaledOffset(context, 0.08, 6.0),
                         rim * (Quantity)0.8, span * (Quantity)0.7, rimOffset, 0.0);
            // This part sits at x = rimOffset and a quarter span in y. It starts 0.5 below
            // firstStation + ScaledOffset(context, 0.98, 56.0) and ends at firstStation +
            // ScaledOffset(context, 1.3, 70.0).
            AddSegmentedPart(settings, Resources.Strings.bVS(), Resources.Strings.bVs(), Resources.Strings.tO(), ForwardVector,
                             new Vector3(rimOffset, RoundToTenth(0.25 * spanValue), 0.0),
                             firstStation + ScaledOffset(context, 0.98, 56.0) - (Quantity)0.5, firstStation + ScaledOffset(context, 1.3, 70.0),
                             ScaledOffset(context, 0.3, 12.0));
            // The text annotation and the part after it mirror each other in y, at +0.22 and -0.22
            // of the span. Both start 0.5 below the upper end of the outer spline.
            CreateTextAnnotation(settings, Resources.Strings.bVT(), Resources.Strings.bVt(), Resources.Strings.tO(),
                                 secondStation + ScaledOffset(context, 0.4, 15.0) - (Quantity)0.5, secondStation + ScaledOffset(context, 2.0, 80.0),
                                 ScaledOffsetFromHeight(context, 1.5, 50.0), 0.0, RoundToTenth(0.22 * spanValue));
            AddSegmentedPart(settings, Resources.Strings.bJj(), Resources.Strings.bVU(), Resources.Strings.tO(), ForwardVector,
                             new Vector3(0.0, -RoundToTenth(0.22 * spanValue), 0.0),
                             secondStation + ScaledOffset(context, 0.4, 15.0) - (Quantity)0.5, secondStation + ScaledOffset(context, 1.2, 45.0),
                             ScaledOffset(context, 0.5, 16.0));

            // driveOffset mirrors driveHeight term by term: spokeStart's coefficients, hub, rim
            // and 0.3 * value + 20.0. With value 100, hub 60 and rim 40 it is 70 + 35 + 60 + 40 +
            // 30 + 20 = 255.0.
            double driveOffset = RoundToTenth(0.7 * value + 35.0 + hubValue + rimValue + 0.3 * value + 20.0);
            Quantity driveHeight = spokeStart + hub + rim + ScaledOffset(context, 0.3, 20.0);
            // The drive shaft starts 0.5 inside the rim end and ends 0.5 past driveHeight. Its
            // width is 0.75 of the measure of the variable that is also read as boltDimension.
            AddSegmentedPart(settings, Resources.Strings.bVu(), Resources.Strings.bVV(), Resources.Strings.bai(), downAxis, new Vector3(0.0, 0.0, firstStationValue),
                             spokeStart + hub + rim - (Quantity)0.5, driveHeight + (Quantity)0.5,
                             ResolveMeasure(context, Resources.Strings.bRc()) * (Quantity)0.75);
            DrawBaseplate(settings, context, firstStationValue, firstStation, driveOffset, driveHeight, baseLevel);
            // The bolt position is half of spokeStart's value after subtracting driveOffset, the
            // spacing and 0.18 of the bolt dimension. With the numbers above, spacing 20 and bolt
            // 50 it is 0.5 * (105 - 284) = -89.5, so the result can be negative.
            DrawFlangeBolts(settings, context,
                            RoundToTenth(0.5 * (0.7 * value + 35.0 - (driveOffset + spacingDimension + 0.18 * boltDimension))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.bVv());
        }

        /// <summary>
        /// Builds a canopy centred between start and start + depth. A two-pass loop over UpAxis and
        /// its reverse produces a mirrored pair of flanged rings, annotations and side parts. After
        /// it come parts at start and end, two nozzles at the centre and two flanged bodies. The
        /// loop's sign turns one sideOffset into positions on both sides.
        /// </summary>
        private static ChartSettings BuildCanopy(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.bVW(), Resources.Strings.bVw());
            double value = context.Value;
            double startValue = context.GetVariable(Resources.Strings.bTu());
            double depthValue = context.GetVariable(Resources.Strings.btb());
            double ringValue = context.GetVariable(Resources.Strings.btc());
            context.GetVariable(Resources.Strings.btB());
            Quantity start = ResolveMeasure(context, Resources.Strings.bTu());
            Quantity depth = ResolveMeasure(context, Resources.Strings.btb());
            Quantity ringWidth = ResolveMeasure(context, Resources.Strings.btc());
            Quantity flangeHeight = ResolveMeasure(context, Resources.Strings.btB());

            // With start 100 and depth 300, the centre is 250.0 and the end 400.0; the Quantity
            // forms below use the same sums.
            double centerValue = RoundToTenth(startValue + 0.5 * depthValue);
            double endValue = RoundToTenth(startValue + depthValue);
            Quantity center = start + depth * (Quantity)0.5;
            Quantity end = start + depth;

            // The spline is centred on center and reaches ScaledOffset(context, 0.9, 35.0) each
            // way.
            AddSpline(settings, Resources.Strings.bVX(), Resources.Strings.bVx(), Resources.Strings.bai(),
                      center - ScaledOffset(context, 0.9, 35.0), center + ScaledOffset(context, 0.9, 35.0),
                      ScaledOffset(context, 0.9, 40.0), ScaledOffset(context, 1.4, 60.0), 0.0, 0.0);

            // baseOffset is where each ring group starts, measured from the centre origin.
            // sideOffset adds half the flange dimension to baseOffset's coefficients; value 100
            // and dimension 40 give 45 + 20 + 20 = 85.0.
            Quantity baseOffset = ScaledOffset(context, 0.45, 20.0);
            double sideOffset = RoundToTenth(0.45 * value + 20.0 + 0.5 * ResolveDimension(context, Resources.Strings.btB()));
            // The first pass builds along UpAxis with sign 1 and the second along its reverse with
            // sign -1, so each group appears on both sides. The suffix keeps names apart and is
            // upper-cased for labels.
            foreach ((Vector3 direction, string suffix, double sign) in new (Vector3, string, double)[]
                     {
                         (UpAxis, Resources.Strings.FQ(), 1.0),
                         (UpAxis * -1.0, Resources.Strings.yv(), -1.0)
                     })
            {
                Vector3 centerOrigin = new Vector3(0.0, 0.0, centerValue);
                // The ring section spans baseOffset - 0.5 to baseOffset + flangeHeight. The next
                // section overlaps its end by 0.5, extends ScaledOffset(context, 0.2, 12.0) and is
                // 0.9 times as wide.
                AddSegmentedPart(settings, Resources.Strings.bVY() + suffix, Resources.Strings.bVy() + suffix.ToUpperInvariant(), Resources.Strings.bai(), direction, centerOrigin,
                                 baseOffset - (Quantity)0.5, baseOffset + flangeHeight, ringWidth);
                AddSegmentedPart(settings, Resources.Strings.bVY() + suffix + Resources.Strings.bfM(), Resources.Strings.bVZ() + suffix.ToUpperInvariant(), Resources.Strings.bai(), direction, centerOrigin,
                                 baseOffset + flangeHeight - (Quantity)0.5, baseOffset + flangeHeight + ScaledOffset(context, 0.2, 12.0), ringWidth * (Quantity)0.9);
                // The circle ring covers the middle 35% to 65% of the flange height, with a radius
                // of 0.49 of the ring width rounded to a tenth.
                AddCircleRing(settings, Resources.Strings.bVY() + suffix + Resources.Strings.bVz(), Resources.Strings.bvA() + suffix.ToUpperInvariant(), Resources.Strings.tO(), direction, centerOrigin,
                              RoundToTenth(0.49 * ringValue), baseOffset + flangeHeight * (Quantity)0.35, baseOffset + flangeHeight * (Quantity)0.65,
                              ScaledOffset(context, 0.08, 6.0), 8, 22.5);
                // The annotation spans the whole depth from start to end and sits at sign *
                // sideOffset, which is +85.0 or -85.0 in the example.
                CreateTextAnnotation(settings, Resources.Strings.bva() + suffix, Resources.Strings.bvB() + suffix.ToUpperInvariant(), Resources.Strings.bai(),
                                     start, end, ScaledOffset(context, 1.0, 16.0), sign * sideOffset, 0.0);
                // The side part rises from 0 to ScaledOffset(context, 0.6, 8.0) short of start,
                // placed at the same sign * sideOffset.
                AddSizedPart(settings, Resources.Strings.bJf() + suffix, Resources.Strings.bJG() + suffix.ToUpperInvariant(), Resources.Strings.tO(),
                             (Quantity)0.0, start - ScaledOffset(context, 0.6, 8.0), ScaledOffset(context, 0.6, 30.0), ScaledOffset(context, 2.0, 80.0),
                             sign * sideOffset, 0.0);
            }

            // extent runs from the centre past the middle of the flange plus ScaledOffset(context,
            // 0.6, 20.0). The parts at start and end span -extent to extent, so they stay as wide
            // as the ring groups.
            Quantity extent = baseOffset + flangeHeight * (Quantity)0.5 + ScaledOffset(context, 0.6, 20.0);
            AddSegmentedPart(settings, Resources.Strings.bVM(), Resources.Strings.bVm(), Resources.Strings.bai(), UpAxis, new Vector3(0.0, 0.0, startValue),
                             -extent, extent, ScaledOffset(context, 1.3, 20.0));
            AddSegmentedPart(settings, Resources.Strings.bVN(), Resources.Strings.bVn(), Resources.Strings.bai(), UpAxis, new Vector3(0.0, 0.0, endValue),
                             -extent, extent, ScaledOffsetFromHeight(context, 1.3, 20.0));
            // The two nozzles at the centre point in opposite directions and both begin at
            // ScaledOffset(context, 0.7, 30.0) - 0.5. The one along DownVector is longer and
            // wider.
            AddSegmentedPart(settings, Resources.Strings.bvb(), Resources.Strings.bvC(), Resources.Strings.tO(), DownVector * -1.0, new Vector3(0.0, 0.0, centerValue),
                             ScaledOffset(context, 0.7, 30.0) - (Quantity)0.5, ScaledOffset(context, 0.7, 30.0) + ScaledOffset(context, 0.4, 20.0),
                             ScaledOffset(context, 0.3, 10.0));
            AddSegmentedPart(settings, Resources.Strings.bvc(), Resources.Strings.bvD(), Resources.Strings.tO(), DownVector, new Vector3(0.0, 0.0, centerValue),
                             ScaledOffset(context, 0.7, 30.0) - (Quantity)0.5, ScaledOffset(context, 0.7, 30.0) + ScaledOffset(context, 0.8, 40.0),
                             ScaledOffset(context, 0.6, 20.0));
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false,
                                DownVector * -1.0, new Vector3(0.0, 0.0, startValue),
                                ScaledOffset(context, 0.5, 8.0), ScaledOffset(context, 1.6, 70.0), false);
            // This flange runs along ForwardVector from Origin, starting and ending beyond end
            // through ScaledOffsetFromHeight, while the flange above stands at the start level.
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true,
                                ForwardVector, Origin,
                                end + ScaledOffsetFromHeight(context, 0.5, 8.0), end + ScaledOffsetFromHeight(context, 1.6, 70.0), false);
            return AddAnnotatedElement(settings, context, Resources.Strings.bvd());
        }

        /// <summary>
        /// Builds a compound of two equal bodies in parallel rows: the upper on the axis level and
        /// the lower 0.6 of the height beneath it, joined by a block. Around them it places end
        /// caps, rings, a top nozzle, a pipe between the rows, a support, a shaft with guard, a
        /// baseplate and bolts.
        /// </summary>
        private static ChartSettings BuildBaseCompound(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.bvE());
            double value = context.Value;
            double axisLevelValue = context.GetVariable(Resources.Strings.bRL());
            double heightValue = context.GetVariable(Resources.Strings.btf());
            double widthValue = context.GetVariable(Resources.Strings.bgp());
            double boltDimension = ResolveDimension(context, Resources.Strings.bRc());
            double spacingDimension = ResolveDimension(context, Resources.Strings.bRd());
            Quantity axisLevel = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity height = ResolveMeasure(context, Resources.Strings.btf());
            Quantity width = ResolveMeasure(context, Resources.Strings.bgp());
            Quantity baseLevel = ResolveMeasure(context, Resources.Strings.bRf());

            Vector3 upperOrigin = new Vector3(0.0, 0.0, axisLevelValue);
            // With axis level 500 and height 200, the lower row sits at 380.0 and the pipe at
            // 440.0, halfway between the rows.
            Vector3 lowerOrigin = new Vector3(0.0, 0.0, RoundToTenth(axisLevelValue - 0.6 * heightValue));
            double pipeLevel = RoundToTenth(axisLevelValue - 0.3 * heightValue);

            // Both rows span 0 to width with height as their size. The upper and lower calls
            // differ only in origin and names, so they must be kept matching.
            AddSegmentedPart(settings, Resources.Strings.bve(), Resources.Strings.bvF(), Resources.Strings.bai(), UpAxis, upperOrigin,
                             (Quantity)0.0, width, height);
            AddSegmentedPart(settings, Resources.Strings.bvf(), Resources.Strings.bvG(), Resources.Strings.bai(), UpAxis, lowerOrigin,
                             (Quantity)0.0, width, height);
            // The block spans from the lower row up to the axis level, centred in x at half the
            // width.
            AddSizedPart(settings, Resources.Strings.bvg(), Resources.Strings.bvH(), Resources.Strings.bai(),
                         axisLevel - height * (Quantity)0.6, axisLevel, width, height, RoundToTenth(0.5 * widthValue), 0.0);
            // The end caps start 0.5 inside width, extend ScaledOffset(context, 0.12, 8.0) and are
            // 4% larger than the rows. The rings run from width to width + ScaledOffset(context,
            // 0.2, 14.0) with a radius of 0.44 of the height.
            AddSegmentedPart(settings, Resources.Strings.bvh(), Resources.Strings.bvI(), Resources.Strings.bai(), UpAxis, upperOrigin,
                             width - (Quantity)0.5, width + ScaledOffset(context, 0.12, 8.0), height * (Quantity)1.04);
            AddSegmentedPart(settings, Resources.Strings.bvi(), Resources.Strings.bvJ(), Resources.Strings.bai(), UpAxis, lowerOrigin,
                             width - (Quantity)0.5, width + ScaledOffset(context, 0.12, 8.0), height * (Quantity)1.04);
            AddCircleRing(settings, Resources.Strings.bvj(), Resources.Strings.bvK(), Resources.Strings.tO(), UpAxis, upperOrigin,
                          RoundToTenth(0.44 * heightValue), width, width + ScaledOffset(context, 0.2, 14.0), ScaledOffset(context, 0.08, 6.0), 4, 0.0);
            AddCircleRing(settings, Resources.Strings.bvk(), Resources.Strings.bvL(), Resources.Strings.tO(), UpAxis, lowerOrigin,
                          RoundToTenth(0.44 * heightValue), width, width + ScaledOffset(context, 0.2, 14.0), ScaledOffset(context, 0.08, 6.0), 4, 0.0);
            // The nozzle and its flange both sit at half the width. The flange starts 0.5 below
            // the nozzle end, so the repeated ScaledOffset(context, 0.8, 30.0) must stay
            // identical.
            AddSegmentedPart(settings, Resources.Strings.bJj(), Resources.Strings.bVU(), Resources.Strings.tO(), ForwardVector,
                             new Vector3(RoundToTenth(0.5 * widthValue), 0.0, 0.0),
                             axisLevel + height * (Quantity)0.45, axisLevel + height * (Quantity)0.5 + ScaledOffset(context, 0.8, 30.0),
                             ScaledOffset(context, 0.6, 22.0));
            AddSegmentedPart(settings, Resources.Strings.bvl(), Resources.Strings.bvM(), Resources.Strings.tO(), ForwardVector,
                             new Vector3(RoundToTenth(0.5 * widthValue), 0.0, 0.0),
                             axisLevel + height * (Quantity)0.5 + ScaledOffset(context, 0.8, 30.0) - (Quantity)0.5,
                             axisLevel + height * (Quantity)0.5 + ScaledOffset(context, 1.0, 38.0),
                             ScaledOffset(context, 0.45, 16.0));

            // The pipe origin sits at half the width and pipeLevel. Two flanged bodies point
            // opposite ways from it, each starting 0.35 of the height out.
            Vector3 pipeOrigin = new Vector3(RoundToTenth(0.5 * widthValue), 0.0, pipeLevel);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false,
                                DownVector * -1.0, pipeOrigin, height * (Quantity)0.35, height * (Quantity)0.5 + ScaledOffset(context, 0.8, 40.0), false);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true,
                                DownVector, pipeOrigin, height * (Quantity)0.35, height * (Quantity)0.5 + ScaledOffsetFromHeight(context, 0.8, 40.0), false);
            // The support runs from just below baseLevel to one full height below the axis level,
            // at 0.7 of the width and 1.2 of the height.
            AddSizedPart(settings, Resources.Strings.bUz(), Resources.Strings.buA(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, axisLevel - height * (Quantity)1.0, width * (Quantity)0.7, height * (Quantity)1.2,
                         RoundToTenth(0.5 * widthValue), 0.0);

            // shaftOffset and shaftLength share 0.8 and 50.0. The shaft runs along the reversed
            // UpAxis from -0.5, overlapping the row, to shaftLength + 0.5.
            double shaftOffset = RoundToTenth(0.8 * value + 50.0);
            Quantity shaftLength = ScaledOffset(context, 0.8, 50.0);
            AddSegmentedPart(settings, Resources.Strings.BGu(), Resources.Strings.bvm(), Resources.Strings.bai(), UpAxis * -1.0, upperOrigin,
                             (Quantity)(-0.5), shaftLength + (Quantity)0.5, ResolveMeasure(context, Resources.Strings.bRc()) * (Quantity)0.55);
            // The guard is centred at minus half of shaftOffset and reaches ScaledOffset(context,
            // 0.5, 30.0) above and below the axis level.
            AddSizedPart(settings, Resources.Strings.bUj(), Resources.Strings.bUK(), Resources.Strings.btw(),
                         axisLevel - ScaledOffset(context, 0.5, 30.0), axisLevel + ScaledOffset(context, 0.5, 30.0),
                         shaftLength * (Quantity)0.6, ScaledOffset(context, 1.2, 50.0), -RoundToTenth(0.5 * shaftOffset), 0.0);
            DrawBaseplate(settings, context, axisLevelValue, axisLevel, shaftOffset, shaftLength, baseLevel);
            // The bolt position is half of the width plus the cap thickness (0.12 * value + 8.0,
            // the cap's coefficients) minus shaftOffset, the spacing and 0.18 of the bolt
            // dimension. Width 400, value 100, spacing 20 and bolt 50 give 0.5 * (420 - 159) =
            // 130.5.
            DrawFlangeBolts(settings, context,
                            RoundToTenth(0.5 * (widthValue + 0.12 * value + 8.0 - (shaftOffset + spacingDimension + 0.18 * boltDimension))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.bvN());
        }

        /// <summary>
        /// Builds a group along one axis at axisLevelValue: body, ringed gap, narrower top section
        /// with an upward flange, side nozzle and flange, and two supports. Along the reversed axis
        /// it adds a coupling and shaft leading to the baseplate and bolts. The drive pieces are
        /// placed by negative offsets that sum the coupling and shaft lengths.
        /// </summary>
        private static ChartSettings BuildEmblemGroup(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            DrawPumpFrame(settings, Resources.Strings.brg(), Resources.Strings.bvn());
            AddAnnotation(settings, Resources.Strings.bvO(), Resources.Strings.bvo(), Resources.Strings.bvP(), 30);
            double value = context.Value;
            double axisLevelValue = context.GetVariable(Resources.Strings.bRL());
            double bodyLengthValue = context.GetVariable(Resources.Strings.btJ());
            double gapValue = context.GetVariable(Resources.Strings.btK());
            double ringValue = context.GetVariable(Resources.Strings.btL());
            double topValue = context.GetVariable(Resources.Strings.btM());
            double couplingValue = context.GetVariable(Resources.Strings.bsk());
            double boltDimension = ResolveDimension(context, Resources.Strings.bRc());
            double spacingDimension = ResolveDimension(context, Resources.Strings.bRd());
            Quantity axisLevel = ResolveMeasure(context, Resources.Strings.bRL());
            Quantity mainSize = ResolveMeasure(context, Resources.Strings.btI());
            Quantity bodyLength = ResolveMeasure(context, Resources.Strings.btJ());
            Quantity gap = ResolveMeasure(context, Resources.Strings.btK());
            Quantity ring = ResolveMeasure(context, Resources.Strings.btL());
            Quantity top = ResolveMeasure(context, Resources.Strings.btM());
            Quantity coupling = ResolveMeasure(context, Resources.Strings.bsk());
            Quantity baseLevel = ResolveMeasure(context, Resources.Strings.bRf());
            Quantity boltSize = ResolveMeasure(context, Resources.Strings.bRc());
            Vector3 axisOrigin = new Vector3(0.0, 0.0, axisLevelValue);
            Vector3 downAxis = UpAxis * -1.0;

            AddSegmentedPart(settings, Resources.Strings.bVg(), Resources.Strings.bVH(), Resources.Strings.bai(), UpAxis, axisOrigin,
                             (Quantity)0.0, bodyLength, mainSize);
            // The side nozzle and its flange both sit at half the body length, the middle of the
            // first body.
            AddSegmentedPart(settings, Resources.Strings.bFC(), Resources.Strings.bii(), Resources.Strings.bai(), ForwardVector,
                             new Vector3(RoundToTenth(0.5 * bodyLengthValue), 0.0, 0.0),
                             axisLevel + mainSize * (Quantity)0.45, axisLevel + mainSize * (Quantity)0.5 + ScaledOffset(context, 0.08, 6.0),
                             mainSize * (Quantity)0.6);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.mC(), Resources.Strings.aVe(), false,
                                DownVector * -1.0, new Vector3(RoundToTenth(0.5 * bodyLengthValue), 0.0, axisLevelValue),
                                mainSize * (Quantity)0.35, mainSize * (Quantity)0.5 + ScaledOffset(context, 0.8, 40.0), false);
            // The ring covers the gap and overlaps each neighbour by 0.5.
            AddSegmentedPart(settings, Resources.Strings.bvO(), Resources.Strings.bvp(), Resources.Strings.bvO(), UpAxis, axisOrigin,
                             bodyLength - (Quantity)0.5, bodyLength + gap + (Quantity)0.5, ring);
            // The circle ring extends ScaledOffset(context, 0.1, 5.0) past the gap on both sides.
            // Its radius is half the ring value plus 0.2 * value + 8.0, so ring 80 and value 100
            // give 40 + 20 + 8 = 68.0.
            AddCircleRing(settings, Resources.Strings.brT(), Resources.Strings.brt(), Resources.Strings.tO(), UpAxis, axisOrigin,
                          RoundToTenth(0.5 * ringValue + 0.2 * value + 8.0),
                          bodyLength - ScaledOffset(context, 0.1, 5.0), bodyLength + gap + ScaledOffset(context, 0.1, 5.0),
                          ScaledOffset(context, 0.1, 8.0), 4, 45.0);
            // The top section starts where the gap ends and is 0.85 of the main size. The flange
            // above begins 0.5 below the section's end.
            AddSegmentedPart(settings, Resources.Strings.bVF(), Resources.Strings.bVf(), Resources.Strings.bai(), UpAxis, axisOrigin,
                             bodyLength + gap, bodyLength + gap + top, mainSize * (Quantity)0.85);
            DrawBodyWithFlanges(settings, context, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.Lx(), Resources.Strings.Ty(), true,
                                UpAxis, axisOrigin, bodyLength + gap + top - (Quantity)0.5,
                                bodyLength + gap + top + ScaledOffsetFromHeight(context, 0.9, 40.0), false);
            // The supports are centred at half the body length and at bodyLength + gap + half the
            // top, the centres of body and top; 300, 50 and 200 give 150.0 and 450.0.
            AddSizedPart(settings, Resources.Strings.bVi(), Resources.Strings.bVJ(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, axisLevel - mainSize * (Quantity)0.42, bodyLength * (Quantity)0.5, mainSize * (Quantity)0.8,
                         RoundToTenth(0.5 * bodyLengthValue), 0.0);
            AddSizedPart(settings, Resources.Strings.bVh(), Resources.Strings.bVI(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, axisLevel - mainSize * (Quantity)0.36, top * (Quantity)0.8, mainSize * (Quantity)0.7,
                         RoundToTenth(bodyLengthValue + gapValue + 0.5 * topValue), 0.0);
            // The coupling runs along the reversed axis from -0.5 to coupling, and its support is
            // centred at minus half the coupling value.
            AddSegmentedPart(settings, Resources.Strings.bUf(), Resources.Strings.bvQ(), Resources.Strings.bai(), downAxis, axisOrigin,
                             (Quantity)(-0.5), coupling, mainSize * (Quantity)0.6);
            AddSizedPart(settings, Resources.Strings.bUi(), Resources.Strings.bUJ(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, axisLevel - mainSize * (Quantity)0.25, coupling * (Quantity)0.5, mainSize * (Quantity)0.7,
                         -RoundToTenth(0.5 * couplingValue), 0.0);

            // shaftLength and shaftOffset share 0.8 and 60.0. Both shaft pieces are centred at
            // -(coupling + half shaftOffset), just past the coupling; coupling 80 and value 100
            // give shaftOffset 140.0 and a centre of -150.0.
            Quantity shaftLength = ScaledOffset(context, 0.8, 60.0);
            double shaftOffset = RoundToTenth(0.8 * value + 60.0);
            AddSizedPart(settings, Resources.Strings.bVu(), Resources.Strings.bVV(), Resources.Strings.bai(),
                         axisLevel - boltSize * (Quantity)0.5, axisLevel + boltSize * (Quantity)0.55, shaftLength, boltSize * (Quantity)0.95,
                         -RoundToTenth(couplingValue + 0.5 * shaftOffset), 0.0);
            // The shaft base runs from just below baseLevel to 0.5 above the lower bound of the
            // shaft piece, so the two overlap.
            AddSizedPart(settings, Resources.Strings.bvq(), Resources.Strings.bvR(), Resources.Strings.bai(),
                         baseLevel - (Quantity)0.5, axisLevel - boltSize * (Quantity)0.5 + (Quantity)0.5, shaftLength * (Quantity)0.8, boltSize * (Quantity)0.8,
                         -RoundToTenth(couplingValue + 0.5 * shaftOffset), 0.0);

            // driveOffset and driveLength are both coupling plus shaft, 220.0 in the example, and
            // DrawBaseplate takes both forms.
            double driveOffset = RoundToTenth(couplingValue + shaftOffset);
            Quantity driveLength = coupling + shaftLength;
            DrawBaseplate(settings, context, axisLevelValue, axisLevel, driveOffset, driveLength, baseLevel);
            // The 0.9 * ResolveAmount(context) + 40.0 term uses the same coefficients as the
            // ScaledOffsetFromHeight extent of the top flange, but takes its base from
            // ResolveAmount rather than context.Value. Half of what remains after the drive
            // offset, spacing and bolt share gives the bolt position.
            DrawFlangeBolts(settings, context,
                            RoundToTenth(0.5 * (bodyLengthValue + gapValue + topValue + 0.9 * ResolveAmount(context) + 40.0 - (driveOffset + spacingDimension + 0.18 * boltDimension))), 0.0);
            return AddAnnotatedElement(settings, context, Resources.Strings.bvr());
        }
    }
}
