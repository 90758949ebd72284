/*
 * Assembles two ChartSettings scenes from an EvaluationContext by appending annotations, sized
 * parts, segmented parts, splines, plane items, shapes, markers and tags to a fresh chart in a
 * fixed order. Both builders mix raw doubles from context.Value and context.GetVariable with
 * Quantity values from ResolveMeasure and ScaledOffset, and cast between the two as they go. Most
 * parts are laid end to end, so each part's start is the previous part's end plus or minus a small
 * overlap. BuildScene can add an auxiliary group, switches its inlet between two orientations by
 * context.Code, and adds tags describing the inputs. BuildSecondaryScene2 uses MakeStripe to pad
 * spline depths and repeats one group of shapes and a marker for each of three entries.
 */
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Builds the main scene as one pass over a new chart: annotations first, then geometry,
        /// then markers, and tags last. includeAuxiliary adds one more annotation, a second group
        /// of parts in the block near the end, and changes the text passed to AppendStatusTags.
        /// </summary>
        private static ChartSettings BuildScene(EvaluationContext context, bool includeAuxiliary)
        {
            ChartSettings chart = new ChartSettings();
            // The five annotations always added and the one added under includeAuxiliary each get
            // a trailing integer argument (30, 40, 50 or 70).
            AddLaneAnnotations(chart, Resources.Strings.Cch(), Resources.Strings.bSp());
            AddAnnotation(chart, Resources.Strings.bRh(), Resources.Strings.brh(), Resources.Strings.brI(), 40);
            AddAnnotation(chart, Resources.Strings.bri(), Resources.Strings.CcI(), Resources.Strings.brj(), 40);
            AddAnnotation(chart, Resources.Strings.bwp(), Resources.Strings.bwQ(), Resources.Strings.bwq(), 30);
            AddAnnotation(chart, Resources.Strings.bHs(), Resources.Strings.Cci(), Resources.Strings.CcJ(), 70);
            AddAnnotation(chart, Resources.Strings.brd(), Resources.Strings.Ccj(), Resources.Strings.bmC(), 30);
            if (includeAuxiliary)
            {
                AddAnnotation(chart, Resources.Strings.zm(), Resources.Strings.bxg(), Resources.Strings.CcK(), 50);
            }
            // baseValue feeds every RoundToTenth formula below. elevation, width, length and size
            // are plain doubles, and the same keys are also resolved as Quantity values further
            // down, so double and Quantity forms of one input are used side by side.
            double baseValue = context.Value;
            double amount = ResolveAmount(context);
            double elevation = context.GetVariable(Resources.Strings.bRL());
            double width = context.GetVariable(Resources.Strings.bRl());
            double length = context.GetVariable(Resources.Strings.bRM());
            double size = context.GetVariable(Resources.Strings.bRc());
            // Worked example for baseValue 25: bodyLength = 150 + 4*25 = 250 and gap = 40 + 0.6*25
            // = 55, both before RoundToTenth. These two doubles later fix the x positions of
            // several parts and of the motor group.
            double bodyLength = RoundToTenth(150.0 + 4.0 * baseValue);
            double gap = RoundToTenth(40.0 + 0.6 * baseValue);
            Quantity widthQ = ResolveMeasure(context, Resources.Strings.bRl());
            Quantity lengthQ = ResolveMeasure(context, Resources.Strings.bRM());
            Quantity sizeQ = ResolveMeasure(context, Resources.Strings.bRc());
            Quantity bodyQ = ResolveMeasure(context, Resources.Strings.bRd());
            Quantity extensionQ = ResolveMeasure(context, Resources.Strings.bRm());
            Quantity reachQ = ResolveMeasure(context, Resources.Strings.bRN());
            Quantity baseWidthQ = ResolveMeasure(context, Resources.Strings.bsG());
            Quantity baseDepthQ = ResolveMeasure(context, Resources.Strings.bRe());
            Quantity baseHeightQ = ResolveMeasure(context, Resources.Strings.bRf());
            // startOffset is where the first down-axis chain of segments ends. Every later body
            // segment and band is placed relative to it.
            Quantity startOffset = ScaledOffset(context, 0.6, 40.0);
            Quantity outletLengthQ = ResolveMeasure(context, Resources.Strings.bWr());
            Quantity outletWidthQ = ResolveMeasure(context, Resources.Strings.bWs());
            Vector3 origin = new Vector3(0.0, 0.0, elevation);
            // downAxis is UpAxis reversed. The body chain runs along it from origin, while the
            // chain beginning with CcN runs along UpAxis from the same origin.
            Vector3 downAxis = UpAxis * -1.0;
            // Worked example for length 300, baseValue 25, size 100 and gap 55, bodyLength 250:
            // 0.5*((300 + 60 + 20) - (55 + 250 + 15 + 20)) = 0.5*(380 - 340) = 20. Both sized
            // parts below and the auxiliary origins reuse this value.
            double lateralOffset = RoundToTenth(0.5 * (length + (40.0 + 0.8 * baseValue) + 20.0 - (gap + bodyLength + 0.15 * size + 20.0)));
            // Two sized parts are stacked. The first spans 0 to ScaledOffset(0.03, 3) with a
            // footprint of 96% by 90% of the base measures. The second starts at that height and
            // rises by baseHeightQ at full baseWidthQ and baseDepthQ. Both are shifted by
            // lateralOffset.
            AddSizedPart(chart, Resources.Strings.Cck(), Resources.Strings.CcL(), Resources.Strings.brd(), (Quantity)0.0, ScaledOffset(context, 0.03, 3.0), baseWidthQ * (Quantity)0.96, baseDepthQ * (Quantity)0.9, lateralOffset, 0.0);
            AddSizedPart(chart, Resources.Strings.Bnh(), Resources.Strings.bNb(), Resources.Strings.tO(), ScaledOffset(context, 0.03, 3.0), baseHeightQ + ScaledOffset(context, 0.03, 3.0), baseWidthQ, baseDepthQ, lateralOffset, 0.0);
            // topOfBase repeats the second part's end expression, so both parts below start
            // exactly on top of it. Editing one expression without the other opens a gap.
            Quantity topOfBase = baseHeightQ + ScaledOffset(context, 0.03, 3.0);
            // Both supports end at elevation less 0.3 of sizeQ or widthQ. The first sits at x =
            // -(gap + 0.45*bodyLength), which is -(55 + 112.5) = -167.5 for the example values.
            // The second sits at half the length.
            AddSizedPart(chart, Resources.Strings.BGu(), Resources.Strings.Caw(), Resources.Strings.tO(), topOfBase, (Quantity)elevation - sizeQ * (Quantity)0.3, sizeQ * (Quantity)0.5, sizeQ * (Quantity)0.66, -(gap + 0.45 * bodyLength), 0.0);
            AddSizedPart(chart, Resources.Strings.Ccl(), Resources.Strings.CcM(), Resources.Strings.bai(), topOfBase, (Quantity)elevation - widthQ * (Quantity)0.3, lengthQ * (Quantity)0.7, widthQ * (Quantity)0.5, 0.5 * length, 0.0);
            // Three segments along downAxis abut exactly: 0 to startOffset, then a short piece of
            // ScaledOffset(0.05, 4), then on to startOffset + bodyQ. Moving any boundary means
            // moving the neighbouring start too.
            AddSegmentedPart(chart, Resources.Strings.bRO(), Resources.Strings.Ccm(), Resources.Strings.bai(), downAxis, origin, (Quantity)0.0, startOffset, sizeQ * (Quantity)0.6);
            AddSegmentedPart(chart, Resources.Strings.brY(), Resources.Strings.bry(), Resources.Strings.brZ(), downAxis, origin, startOffset, startOffset + ScaledOffset(context, 0.05, 4.0), sizeQ * (Quantity)1.05);
            AddSegmentedPart(chart, Resources.Strings.brZ(), Resources.Strings.brz(), Resources.Strings.brZ(), downAxis, origin, startOffset + ScaledOffset(context, 0.05, 4.0), startOffset + bodyQ, sizeQ);
            // index is incremented before use, so the four band names end in 1 to 4.
            int index = 0;
            double[] fractions = new double[4] { 0.25, 0.45, 0.65, 0.85 };
            foreach (double fraction in fractions)
            {
                index++;
                // Each band is centred at startOffset + bodyQ*fraction, so at 25%, 45%, 65% and
                // 85% of the body, and extends ScaledOffset(0.02, 1.5) either side. Its size of
                // 1.05 sizeQ matches the short piece near startOffset.
                AddSegmentedPart(chart, Resources.Strings.CaY() + index, Resources.Strings.Cay() + index, Resources.Strings.bRh(), downAxis, origin, startOffset + bodyQ * (Quantity)fraction - ScaledOffset(context, 0.02, 1.5), startOffset + bodyQ * (Quantity)fraction + ScaledOffset(context, 0.02, 1.5), sizeQ * (Quantity)1.05);
            }
            // Three more segments continue past startOffset + bodyQ. They end at +
            // ScaledOffset(0.04, 3), then + 0.16 sizeQ, then + 0.18 sizeQ, with sizes narrowing
            // from 0.98 to 0.88 to 0.5 of sizeQ.
            AddSegmentedPart(chart, Resources.Strings.bSB(), Resources.Strings.btZ(), Resources.Strings.brZ(), downAxis, origin, startOffset + bodyQ, startOffset + bodyQ + ScaledOffset(context, 0.04, 3.0), sizeQ * (Quantity)0.98);
            AddSegmentedPart(chart, Resources.Strings.bri(), Resources.Strings.bSC(), Resources.Strings.bri(), downAxis, origin, startOffset + bodyQ + ScaledOffset(context, 0.04, 3.0), startOffset + bodyQ + sizeQ * (Quantity)0.16, sizeQ * (Quantity)0.88);
            AddSegmentedPart(chart, Resources.Strings.bSc(), Resources.Strings.bSD(), Resources.Strings.bri(), downAxis, origin, startOffset + bodyQ + sizeQ * (Quantity)0.16, startOffset + bodyQ + sizeQ * (Quantity)0.18, sizeQ * (Quantity)0.5);
            // This chain along UpAxis starts with a piece just below origin (negative start up to
            // 0). The main part then runs 0 to lengthQ, two bands cover 18–26% and 74–82% of
            // lengthQ at 1.04 widthQ, and a cap runs from lengthQ to lengthQ + ScaledOffset(0.08,
            // 5).
            AddSegmentedPart(chart, Resources.Strings.CcN(), Resources.Strings.Ccn(), Resources.Strings.bai(), UpAxis, origin, -ScaledOffset(context, 0.06, 4.0), (Quantity)0.0, widthQ * (Quantity)0.82);
            AddSegmentedPart(chart, Resources.Strings.bai(), Resources.Strings.bwv(), Resources.Strings.bai(), UpAxis, origin, (Quantity)0.0, lengthQ, widthQ);
            AddSegmentedPart(chart, Resources.Strings.CcO(), Resources.Strings.Cco(), Resources.Strings.bai(), UpAxis, origin, lengthQ * (Quantity)0.18, lengthQ * (Quantity)0.26, widthQ * (Quantity)1.04);
            AddSegmentedPart(chart, Resources.Strings.CcP(), Resources.Strings.Ccp(), Resources.Strings.bai(), UpAxis, origin, lengthQ * (Quantity)0.74, lengthQ * (Quantity)0.82, widthQ * (Quantity)1.04);
            AddSegmentedPart(chart, Resources.Strings.bmd(), Resources.Strings.bUZ(), Resources.Strings.bai(), UpAxis, origin, lengthQ, lengthQ + ScaledOffset(context, 0.08, 5.0), widthQ * (Quantity)0.72);
            // Both ForwardVector segments start from the point at half the length. Their start and
            // end values include elevation cast to a Quantity, and the second begins where the
            // first ends.
            AddSegmentedPart(chart, Resources.Strings.bRW(), Resources.Strings.bRw(), Resources.Strings.tO(), ForwardVector, new Vector3(RoundToTenth(0.5 * length), 0.0, 0.0), widthQ * (Quantity)0.45 + (Quantity)elevation, widthQ * (Quantity)0.5 + ScaledOffset(context, 0.25, 8.0) + (Quantity)elevation, ScaledOffset(context, 0.35, 8.0));
            AddSegmentedPart(chart, Resources.Strings.CcQ(), Resources.Strings.Ccq(), Resources.Strings.tO(), ForwardVector, new Vector3(RoundToTenth(0.5 * length), 0.0, 0.0), widthQ * (Quantity)0.5 + ScaledOffset(context, 0.25, 8.0) + (Quantity)elevation, widthQ * (Quantity)0.5 + ScaledOffset(context, 0.35, 11.0) + (Quantity)elevation, ScaledOffset(context, 0.5, 11.0));
            // outletStart equals the end of the cap segment above, so the outlet pieces continue
            // that chain. outletEnd is lengthQ + extensionQ.
            Quantity outletStart = lengthQ + ScaledOffset(context, 0.08, 5.0);
            Quantity outletEnd = lengthQ + extensionQ;
            // The outlet pieces start one unit before outletStart and so overlap the cap. The two
            // collars sit at the start and at the last ScaledOffset(0.35, 6) before outletEnd.
            AddSegmentedPart(chart, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.tO(), UpAxis, origin, outletStart - (Quantity)1.0, outletEnd, ScaledOffset(context, 1.15, 6.0));
            AddSegmentedPart(chart, Resources.Strings.CcR(), Resources.Strings.Ccr(), Resources.Strings.tO(), UpAxis, origin, outletStart - (Quantity)1.0, outletStart + ScaledOffset(context, 0.25, 6.0), ScaledOffset(context, 1.35, 10.0));
            AddSegmentedPart(chart, Resources.Strings.CcS(), Resources.Strings.Ccs(), Resources.Strings.tO(), UpAxis, origin, outletEnd - ScaledOffset(context, 0.35, 6.0), outletEnd, ScaledOffset(context, 1.25, 8.0));
            // AddSegmentedPart returns the part, and IsVoid is set on it. Its range runs from
            // outletStart to 0.01 past outletEnd, and BuildAmount supplies its size.
            AddSegmentedPart(chart, Resources.Strings.CBd(), Resources.Strings.CBE(), Resources.Strings.q(), UpAxis, origin, outletStart, outletEnd + (Quantity)0.01, BuildAmount(context)).IsVoid = true;
            // The marker sits at origin + UpAxis * outletEnd.Value, which is the far end of the
            // outlet chain. It points along UpAxis and gets the bam suffix on its caption.
            SeriesConfig outletMarker = CreateMarker(Resources.Strings.mC(), Resources.Strings.aVe(), origin + UpAxis * outletEnd.Value, UpAxis, outletEnd);
            outletMarker.Caption += Resources.Strings.bam();
            chart.Series.Add(outletMarker);
            // The inlet orientation follows context.Code. The CcT value selects DownVector, and
            // any other code selects ForwardVector.
            bool isVertical = context.Code == Resources.Strings.CcT();
            Vector3 direction = isVertical ? DownVector : ForwardVector;
            // Worked example for width 200 and amount 50: 0.5*200 - 0.6*50 = 70. The vertical case
            // puts 70 + elevation on z, while the other case puts 70 on y and 0 on z. Both use x =
            // half the length.
            Vector3 anchor = (isVertical ? new Vector3(RoundToTenth(0.5 * length), 0.0, RoundToTenth(elevation + 0.5 * width - 0.6 * amount)) : new Vector3(RoundToTenth(0.5 * length), RoundToTenth(0.5 * width - 0.6 * amount), 0.0));
            // In the vertical case the range runs from 0.1 widthQ to reachQ. Otherwise both ends
            // carry elevation and the start uses 0.15 widthQ.
            Quantity inletStart = (isVertical ? (widthQ * (Quantity)0.1) : widthQ * (Quantity)0.15 + (Quantity)elevation);
            Quantity inletEnd = (isVertical ? reachQ : reachQ + (Quantity)elevation);
            // Worked example for inletStart 10 and inletEnd 110: inletMiddle = 10 + 100*0.45 = 55.
            // The middle collar spans ScaledOffsetFromHeight(0.35, 8) on each side of it.
            Quantity inletMiddle = inletStart + (inletEnd - inletStart) * (Quantity)0.45;
            // The inlet pieces size themselves with ScaledOffsetFromHeight instead of
            // ScaledOffset. They are the main run, a collar at the start, one around inletMiddle,
            // and one ending ScaledOffsetFromHeight(0.25, 4) before inletEnd.
            AddSegmentedPart(chart, Resources.Strings.aup(), Resources.Strings.Hs(), Resources.Strings.tO(), direction, anchor, inletStart, inletEnd, ScaledOffsetFromHeight(context, 1.15, 6.0));
            AddSegmentedPart(chart, Resources.Strings.CBe(), Resources.Strings.Cct(), Resources.Strings.tO(), direction, anchor, inletStart, inletStart + ScaledOffsetFromHeight(context, 0.25, 8.0), ScaledOffsetFromHeight(context, 1.35, 10.0));
            AddSegmentedPart(chart, Resources.Strings.CcU(), Resources.Strings.Ccu(), Resources.Strings.tO(), direction, anchor, inletMiddle - ScaledOffsetFromHeight(context, 0.35, 8.0), inletMiddle + ScaledOffsetFromHeight(context, 0.35, 8.0), ScaledOffsetFromHeight(context, 1.6, 14.0));
            AddSegmentedPart(chart, Resources.Strings.CcV(), Resources.Strings.Ccv(), Resources.Strings.tO(), direction, anchor, inletEnd - ScaledOffsetFromHeight(context, 0.6, 12.0), inletEnd - ScaledOffsetFromHeight(context, 0.25, 4.0), ScaledOffsetFromHeight(context, 1.5, 12.0));
            // This void part starts one unit past inletStart and ends 0.01 past inletEnd.
            // BuildRange supplies its size.
            AddSegmentedPart(chart, Resources.Strings.CBg(), Resources.Strings.bnE(), Resources.Strings.q(), direction, anchor, inletStart + (Quantity)1.0, inletEnd + (Quantity)0.01, BuildRange(context)).IsVoid = true;
            SeriesConfig inletMarker = CreateMarker(Resources.Strings.Lx(), Resources.Strings.Ty(), anchor + direction * inletEnd.Value, direction, inletEnd);
            // Only the inlet marker has IsFilled set, and both markers get the bam caption suffix.
            inletMarker.IsFilled = true;
            inletMarker.Caption += Resources.Strings.bam();
            chart.Series.Add(inletMarker);
            // Worked example for gap 55, bodyLength 250, elevation 500 and size 100: motorX = -55
            // - 150 = -205, motorZ = 500 + 50 + 4 = 554, motorWidth = 60 and motorY = -30.
            double motorX = RoundToTenth(-gap - 0.6 * bodyLength);
            double motorZ = RoundToTenth(elevation + 0.5 * size + 4.0);
            double motorWidth = RoundToTenth(0.6 * size);
            double motorY = RoundToTenth(-0.5 * motorWidth);
            Quantity motorSizeQ = sizeQ * (Quantity)0.6;
            // Three sized parts are stacked at motorX: a 4-unit plinth from motorZ - 4 to motorZ,
            // a body of height outletLengthQ, and a cap of ScaledOffset(0.04, 3). Their footprints
            // come from outletWidthQ and 0.6 sizeQ.
            AddSizedPart(chart, Resources.Strings.CcW(), Resources.Strings.Ccw(), Resources.Strings.bwp(), (Quantity)(motorZ - 4.0), (Quantity)motorZ, outletWidthQ * (Quantity)1.04, motorSizeQ * (Quantity)1.04, motorX, 0.0);
            AddSizedPart(chart, Resources.Strings.bwz(), Resources.Strings.CcX(), Resources.Strings.bwp(), (Quantity)motorZ, outletLengthQ + (Quantity)motorZ, outletWidthQ, motorSizeQ, motorX, 0.0);
            AddSizedPart(chart, Resources.Strings.bXa(), Resources.Strings.bXB(), Resources.Strings.bwp(), outletLengthQ + (Quantity)motorZ, outletLengthQ + (Quantity)motorZ + ScaledOffset(context, 0.04, 3.0), outletWidthQ * (Quantity)0.94, motorSizeQ * (Quantity)0.94, motorX, 0.0);
            // (70 + 1.2*baseValue) sets heights above motorZ, and (70 + 1.4*baseValue) sets x
            // shifts from motorX. For baseValue 25 the first is 100, so panelZ = 554 + 55 = 609.
            double panelZ = RoundToTenth(motorZ + 0.55 * (70.0 + 1.2 * baseValue));
            // The panel is shifted back from motorX by 0.12*(70 + 1.4*baseValue). Its y is moved
            // off motorY by half of (3 + 0.04*baseValue), with 0.5 added back.
            AddSizedPart(chart, Resources.Strings.bHs(), Resources.Strings.Ccx(), Resources.Strings.bHs(), (Quantity)panelZ, (Quantity)panelZ + ScaledOffset(context, 0.3, 17.0), outletWidthQ * (Quantity)0.45, ScaledOffset(context, 0.04, 3.0), motorX - RoundToTenth(0.12 * (70.0 + 1.4 * baseValue)), motorY - RoundToTenth(0.5 * (3.0 + 0.04 * baseValue)) + 0.5);
            // The two parts below share the same height band at motorZ + 0.18*(70 + 1.2*baseValue)
            // and the same sizes. They differ only in x: one is shifted by 0.2*(70 +
            // 1.4*baseValue), and the other sits at motorX.
            AddSizedPart(chart, Resources.Strings.CcY(), Resources.Strings.Ccy(), Resources.Strings.tO(), (Quantity)RoundToTenth(motorZ + 0.18 * (70.0 + 1.2 * baseValue)), (Quantity)RoundToTenth(motorZ + 0.18 * (70.0 + 1.2 * baseValue)) + ScaledOffset(context, 0.12, 7.0), ScaledOffset(context, 0.12, 7.0), ScaledOffset(context, 0.06, 4.0), motorX - RoundToTenth(0.2 * (70.0 + 1.4 * baseValue)), motorY - RoundToTenth(0.5 * (4.0 + 0.06 * baseValue)) + 0.5);
            AddSizedPart(chart, Resources.Strings.CcZ(), Resources.Strings.Ccz(), Resources.Strings.tO(), (Quantity)RoundToTenth(motorZ + 0.18 * (70.0 + 1.2 * baseValue)), (Quantity)RoundToTenth(motorZ + 0.18 * (70.0 + 1.2 * baseValue)) + ScaledOffset(context, 0.12, 7.0), ScaledOffset(context, 0.12, 7.0), ScaledOffset(context, 0.06, 4.0), motorX, motorY - RoundToTenth(0.5 * (4.0 + 0.06 * baseValue)) + 0.5);
            Vector3 shaftOrigin = new Vector3(RoundToTenth(motorX + 0.3 * (70.0 + 1.4 * baseValue)), 0.0, panelZ + RoundToTenth(0.5 * (17.0 + 0.3 * baseValue)));
            // DownVector * -1.0 reverses DownVector for the three shaft pieces. They abut from
            // motorSizeQ*0.5 - 1 outward, ending at +ScaledOffset(0.08, 4), +ScaledOffset(0.2, 10)
            // and +ScaledOffset(0.22, 11).
            AddSegmentedPart(chart, Resources.Strings.bww(), Resources.Strings.bwX(), Resources.Strings.tO(), DownVector * -1.0, shaftOrigin, motorSizeQ * (Quantity)0.5 - (Quantity)1.0, motorSizeQ * (Quantity)0.5 + ScaledOffset(context, 0.08, 4.0), ScaledOffset(context, 0.1, 5.0));
            AddSegmentedPart(chart, Resources.Strings.bMH(), Resources.Strings.bMT(), Resources.Strings.tO(), DownVector * -1.0, shaftOrigin, motorSizeQ * (Quantity)0.5 + ScaledOffset(context, 0.08, 4.0), motorSizeQ * (Quantity)0.5 + ScaledOffset(context, 0.2, 10.0), sizeQ * (Quantity)0.3);
            AddSegmentedPart(chart, Resources.Strings.bMt(), Resources.Strings.CDA(), Resources.Strings.bHs(), DownVector * -1.0, shaftOrigin, motorSizeQ * (Quantity)0.5 + ScaledOffset(context, 0.2, 10.0), motorSizeQ * (Quantity)0.5 + ScaledOffset(context, 0.22, 11.0), sizeQ * (Quantity)0.25);
            // The column origin sits 0.3*(70 + 1.2*baseValue) above motorZ. Its two segments run
            // along downAxis past columnOffset plus half of outletWidthQ, and the second starts
            // where the first ends.
            Vector3 columnOrigin = new Vector3(0.0, 0.0, RoundToTenth(motorZ + 0.3 * (70.0 + 1.2 * baseValue)));
            Quantity columnOffset = ScaledOffset(context, 3.0, 130.0);
            AddSegmentedPart(chart, Resources.Strings.bmH(), Resources.Strings.bmh(), Resources.Strings.brd(), downAxis, columnOrigin, columnOffset + outletWidthQ * (Quantity)0.5 - (Quantity)1.0, columnOffset + outletWidthQ * (Quantity)0.5 + ScaledOffset(context, 0.15, 8.0), ScaledOffset(context, 0.2, 10.0));
            AddSegmentedPart(chart, Resources.Strings.brd(), Resources.Strings.brE(), Resources.Strings.brd(), downAxis, columnOrigin, columnOffset + outletWidthQ * (Quantity)0.5 + ScaledOffset(context, 0.15, 8.0), columnOffset + outletWidthQ * (Quantity)0.5 + ScaledOffset(context, 0.15, 8.0) + ScaledOffset(context, 1.2, 60.0), ScaledOffset(context, 0.1, 6.0));
            if (includeAuxiliary)
            {
                Quantity auxDiameterQ = ResolveMeasure(context, Resources.Strings.bwL());
                Quantity auxLengthQ = ResolveMeasure(context, Resources.Strings.CDa());
                // Worked example for baseValue 25 and size 100: auxY = -(32.5 + 112.5 + 50 + 60) =
                // -255, before RoundToTenth.
                double auxY = RoundToTenth(-(0.5 * (baseValue + 40.0) + 0.5 * (3.0 * baseValue + 150.0) + 0.5 * size + 60.0));
                Vector3 auxOrigin = new Vector3(lateralOffset, auxY, 0.0);
                Quantity auxStart = ScaledOffset(context, 0.15, 25.0);
                // The auxiliary chain runs along ForwardVector from auxOrigin in this order: 0 to
                // auxStart, then auxStart to auxLengthQ, then a band at 48–52% of auxLengthQ.
                // After auxLengthQ come three pieces, each starting where the last ends.
                AddSegmentedPart(chart, Resources.Strings.CDB(), Resources.Strings.CDb(), Resources.Strings.zm(), ForwardVector, auxOrigin, (Quantity)0.0, auxStart, auxDiameterQ * (Quantity)0.7);
                AddSegmentedPart(chart, Resources.Strings.zm(), Resources.Strings.CDC(), Resources.Strings.zm(), ForwardVector, auxOrigin, auxStart, auxLengthQ, auxDiameterQ);
                AddSegmentedPart(chart, Resources.Strings.CDc(), Resources.Strings.CDD(), Resources.Strings.zm(), ForwardVector, auxOrigin, auxLengthQ * (Quantity)0.48, auxLengthQ * (Quantity)0.52, auxDiameterQ * (Quantity)1.02);
                AddSegmentedPart(chart, Resources.Strings.CDd(), Resources.Strings.CDE(), Resources.Strings.zm(), ForwardVector, auxOrigin, auxLengthQ, auxLengthQ + ScaledOffset(context, 0.25, 12.0), auxDiameterQ * (Quantity)0.84);
                AddSegmentedPart(chart, Resources.Strings.CDe(), Resources.Strings.CDF(), Resources.Strings.zm(), ForwardVector, auxOrigin, auxLengthQ + ScaledOffset(context, 0.25, 12.0), auxLengthQ + ScaledOffset(context, 0.4, 20.0), auxDiameterQ * (Quantity)0.5);
                AddSegmentedPart(chart, Resources.Strings.CDf(), Resources.Strings.CDG(), Resources.Strings.tO(), ForwardVector, auxOrigin, auxLengthQ + ScaledOffset(context, 0.4, 20.0), auxLengthQ + ScaledOffset(context, 0.55, 30.0), ScaledOffset(context, 0.25, 10.0));
                AddSegmentedPart(chart, Resources.Strings.CDg(), Resources.Strings.CDH(), Resources.Strings.brd(), ForwardVector, auxOrigin, auxLengthQ + ScaledOffset(context, 0.55, 30.0), auxLengthQ + ScaledOffset(context, 0.65, 35.0), ScaledOffset(context, 0.3, 12.0));
                // auxOffset combines ScaledOffset calls, one with negative arguments, with half of
                // sizeQ and a further 60. The last two segments are measured from it along
                // DownVector.
                Quantity auxOffset = ScaledOffset(context, -0.5, -20.0) - ScaledOffset(context, 1.5, 75.0) - sizeQ * (Quantity)0.5 - (Quantity)60.0;
                Vector3 auxAnchor = new Vector3(lateralOffset, 0.0, RoundToTenth(0.5 * elevation));
                // Unlike the next segment, this one ends at a fixed -0.3 sizeQ and does not end
                // relative to auxOffset.
                AddSegmentedPart(chart, Resources.Strings.CDh(), Resources.Strings.CDI(), Resources.Strings.tO(), DownVector, auxAnchor, auxOffset + auxDiameterQ * (Quantity)0.45, -sizeQ * (Quantity)0.3, ScaledOffset(context, 0.35, 8.0));
                AddSegmentedPart(chart, Resources.Strings.CDi(), Resources.Strings.CDJ(), Resources.Strings.tO(), DownVector, auxAnchor, auxOffset + auxDiameterQ * (Quantity)0.5 + ScaledOffset(context, 0.1, 4.0), auxOffset + auxDiameterQ * (Quantity)0.5 + ScaledOffset(context, 0.4, 16.0), ScaledOffset(context, 0.6, 16.0));
            }
            // The 1E-09 margin keeps floating-point noise from adding the tag when amount and
            // baseValue are effectively equal.
            if (amount > baseValue + 1E-09)
            {
                // InvariantCulture makes the two numbers format the same on any machine locale,
                // using the format string returned by KP.
                chart.Tags.Add(Resources.Strings.bSd() + amount.ToString(Resources.Strings.KP(), InvariantCulture) + Resources.Strings.bSE() + baseValue.ToString(Resources.Strings.KP(), InvariantCulture) + Resources.Strings.bSe());
            }
            // The section label is always added before the status tags. When the amount tag is
            // added it comes first, so the order of Tags is fixed.
            chart.Tags.Add(GetSectionLabel(context));
            AppendStatusTags(chart, Resources.Strings.CDj() + (includeAuxiliary ? Resources.Strings.CDK() : Resources.Strings.q()) + Resources.Strings.CDk());
            return chart;
        }

        /// <summary>
        /// Forwards to AddSpline with the depth grown by twice the margin, the offset passed
        /// through RoundToTenth, and -margin as the last argument. For example, depth 100 and
        /// margin 1.5 become 103 and -1.5.
        /// </summary>
        private static SectorConfig MakeStripe(ChartSettings chart, string name, string title, string layer, Quantity start, Quantity end, Quantity width, Quantity depth, double margin, double offset = 0.0)
        {
            return AddSpline(chart, name, title, layer, start, end, width, depth + (Quantity)(2.0 * margin), RoundToTenth(offset), -margin);
        }

        /// <summary>
        /// Builds the second scene in four parts: a cabinet spline with padded stripes, panel, port
        /// and slot details sized from baseValue, a chain of plane items, and three repeated groups
        /// of shapes, each with one marker.
        /// </summary>
        private static ChartSettings BuildSecondaryScene2(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddEntryPair(chart, Resources.Strings.CDL(), Resources.Strings.CDl(), false);
            AddAnnotation(chart, Resources.Strings.tO(), Resources.Strings.CDM(), Resources.Strings.bgL(), 60);
            AddAnnotation(chart, Resources.Strings.bwp(), Resources.Strings.CDm(), Resources.Strings.brj(), 30);
            AddAnnotation(chart, Resources.Strings.bHs(), Resources.Strings.CDN(), Resources.Strings.bwr(), 70);
            AddAnnotation(chart, Resources.Strings.CDn(), Resources.Strings.CDO(), Resources.Strings.CDo(), 60);
            AddAnnotation(chart, Resources.Strings.CDP(), Resources.Strings.CDp(), Resources.Strings.CDQ(), 30);
            AddAnnotation(chart, Resources.Strings.BGu(), Resources.Strings.CDq(), Resources.Strings.bSr(), 40);
            // widthQ, depthQ and heightQ size the outer spline and its main stripes. The panel,
            // slot and port positions come instead from bodyWidth and bodyHeight, which depend
            // only on baseValue.
            Quantity widthQ = ResolveMeasure(context, Resources.Strings.BNQ());
            Quantity depthQ = ResolveMeasure(context, Resources.Strings.BOk());
            Quantity heightQ = ResolveMeasure(context, Resources.Strings.BNP());
            Quantity pipeLengthQ = ResolveMeasure(context, Resources.Strings.CDR());
            Quantity pipeDiameterQ = ResolveMeasure(context, Resources.Strings.CDr());
            double levelDepth = context.GetVariable(Resources.Strings.baR());
            double baseValue = context.Value;
            // Worked example for baseValue 25: bodyWidth = 200 + 200 = 400 and bodyHeight = 300 +
            // 350 = 650.
            double bodyWidth = RoundToTenth(200.0 + 8.0 * baseValue);
            double bodyHeight = RoundToTenth(300.0 + 14.0 * baseValue);
            AddSpline(chart, Resources.Strings.CDS(), Resources.Strings.CDs(), Resources.Strings.bai(), (Quantity)0.0, heightQ, widthQ, depthQ, 0.0, 0.0);
            // The three stripes cover 6–94% of heightQ at 94% width, then the top 6% and the
            // bottom 6% at full width. The middle one uses a wider margin of 1.5 against 0.75.
            MakeStripe(chart, Resources.Strings.CDT(), Resources.Strings.CDt(), Resources.Strings.bai(), heightQ * (Quantity)0.06, heightQ * (Quantity)0.94, widthQ * (Quantity)0.94, depthQ, 1.5);
            MakeStripe(chart, Resources.Strings.CDU(), Resources.Strings.CDu(), Resources.Strings.bai(), heightQ * (Quantity)0.94, heightQ, widthQ, depthQ, 0.75);
            MakeStripe(chart, Resources.Strings.CDV(), Resources.Strings.CDv(), Resources.Strings.bai(), (Quantity)0.0, heightQ * (Quantity)0.06, widthQ, depthQ, 0.75);
            // For bodyHeight 650, panelBottom = 104 and panelHeight = 78, so the panel spans 104
            // to 182.
            double panelBottom = RoundToTenth(0.16 * bodyHeight);
            double panelHeight = RoundToTenth(0.12 * bodyHeight);
            MakeStripe(chart, Resources.Strings.bwp(), Resources.Strings.CDm(), Resources.Strings.bwp(), (Quantity)panelBottom, (Quantity)(panelBottom + panelHeight), Quantity.FromNumber(RoundToTenth(0.55 * bodyWidth)), depthQ, 3.0);
            // This stripe lies inside the panel band, from 30% to 75% of panelHeight. It is the
            // only stripe given an offset, -0.1 bodyWidth (-40 for bodyWidth 400).
            MakeStripe(chart, Resources.Strings.bHs(), Resources.Strings.CDN(), Resources.Strings.bHs(), (Quantity)RoundToTenth(panelBottom + 0.3 * panelHeight), (Quantity)RoundToTenth(panelBottom + 0.75 * panelHeight), Quantity.FromNumber(RoundToTenth(0.2 * bodyWidth)), depthQ, 4.0, RoundToTenth(-0.1 * bodyWidth));
            int index = 0;
            double[] fractions = new double[2] { 0.1, 0.2 };
            foreach (double fraction in fractions)
            {
                index++;
                // Ports sit at 10% and 20% of bodyWidth (40 and 80 for 400), at mid-panel height
                // (143 in the example). index makes their names end in 1 and 2.
                Vector3 portOrigin = new Vector3(RoundToTenth(fraction * bodyWidth), 0.0, RoundToTenth(panelBottom + 0.5 * panelHeight));
                // Both segments per port start at half of depthQ plus 5, along DownVector
                // reversed. The second ends at +7 and is wider, 8 + 0.075 bodyWidth against 6 +
                // 0.06 bodyWidth.
                AddSegmentedPart(chart, Resources.Strings.CDW() + index, Resources.Strings.bXD() + index, Resources.Strings.bwp(), DownVector * -1.0, portOrigin, depthQ / (Quantity)2.0 + (Quantity)5.0, depthQ / (Quantity)2.0 + ScaledOffset(context, 0.4, 14.0), Quantity.FromNumber(RoundToTenth(6.0 + 0.06 * bodyWidth)));
                AddSegmentedPart(chart, Resources.Strings.CDW() + index + Resources.Strings.CDw(), Resources.Strings.bXD() + index + Resources.Strings.bST(), Resources.Strings.tO(), DownVector * -1.0, portOrigin, depthQ / (Quantity)2.0 + (Quantity)5.0, depthQ / (Quantity)2.0 + (Quantity)7.0, Quantity.FromNumber(RoundToTenth(8.0 + 0.075 * bodyWidth)));
            }
            for (int slot = 0; slot < 4; slot++)
            {
                // Slot k starts at 0.07 + 0.018k of bodyHeight and is 0.008 bodyHeight tall. For
                // 650 that gives bottoms of 45.5, 57.2, 68.9 and 80.6, each 5.2 thick, named 1 to
                // 4.
                MakeStripe(chart, Resources.Strings.bXt() + (slot + 1), Resources.Strings.bXU() + (slot + 1), Resources.Strings.CDP(), (Quantity)RoundToTenth(0.07 * bodyHeight + (double)slot * 0.018 * bodyHeight), (Quantity)RoundToTenth(0.07 * bodyHeight + (double)slot * 0.018 * bodyHeight + 0.008 * bodyHeight), Quantity.FromNumber(RoundToTenth(0.6 * bodyWidth)), depthQ, 2.5);
            }
            MakeStripe(chart, Resources.Strings.CDX(), Resources.Strings.CDx(), Resources.Strings.bHs(), (Quantity)RoundToTenth(0.42 * bodyHeight), (Quantity)RoundToTenth(0.45 * bodyHeight), Quantity.FromNumber(RoundToTenth(0.08 * bodyWidth)), depthQ, 2.5);
            // This spline spans 70–82% of heightQ at 60% of widthQ. It is drawn directly with 8
            // added to depthQ and a final argument of 4.0 instead of going through MakeStripe.
            AddSpline(chart, Resources.Strings.CDY(), Resources.Strings.CDy(), Resources.Strings.BGu(), heightQ * (Quantity)0.7, heightQ * (Quantity)0.82, widthQ * (Quantity)0.6, depthQ + (Quantity)8.0, 0.0, 4.0);
            // The four plane items run along ForwardVector above heightQ. The first starts one
            // unit below heightQ, the main run ends at heightQ + pipeLengthQ, a band sits at ±3
            // around its midpoint, and an end piece follows.
            AddPlaneItem(chart, Resources.Strings.CDZ(), Resources.Strings.CDz(), Resources.Strings.CDn(), ForwardVector, heightQ - (Quantity)1.0, heightQ + ScaledOffset(context, 0.3, 12.0), pipeDiameterQ * (Quantity)1.25, null);
            AddPlaneItem(chart, Resources.Strings.CDn(), Resources.Strings.CdA(), Resources.Strings.CDn(), ForwardVector, heightQ + ScaledOffset(context, 0.3, 12.0), heightQ + pipeLengthQ, pipeDiameterQ, null);
            AddPlaneItem(chart, Resources.Strings.Cda(), Resources.Strings.CdB(), Resources.Strings.CDn(), ForwardVector, heightQ + pipeLengthQ * (Quantity)0.5 - (Quantity)3.0, heightQ + pipeLengthQ * (Quantity)0.5 + (Quantity)3.0, pipeDiameterQ * (Quantity)1.06, null);
            AddPlaneItem(chart, Resources.Strings.Cdb(), Resources.Strings.CdC(), Resources.Strings.CDn(), ForwardVector, heightQ + pipeLengthQ, heightQ + pipeLengthQ + ScaledOffset(context, 0.2, 8.0), pipeDiameterQ * (Quantity)1.1, null);
            // This item spans the main pipe run plus the end piece, ending 0.01 past it, at 0.9
            // pipeDiameterQ.
            AddSimpleItem(chart, Resources.Strings.Cdc(), Resources.Strings.CdD(), ForwardVector, heightQ + ScaledOffset(context, 0.3, 12.0), heightQ + pipeLengthQ + ScaledOffset(context, 0.2, 8.0) + (Quantity)0.01, pipeDiameterQ * (Quantity)0.9);
            // The same rotation array instance is handed to all twelve shapes created below.
            double[] rotation = new double[3] { 180.0, 0.0, 0.0 };
            // Each tuple holds a name, a title, an x offset (-0.3, 0 or 0.3 of bodyWidth, so -120,
            // 0 and 120 for 400) and a marker kind.
            foreach (global::System.ValueTuple<string, string, double, string> item in new global::System.ValueTuple<string, string, double, string>[3]
            {
                new global::System.ValueTuple<string, string, double, string>(Resources.Strings.Ij(), Resources.Strings.Cdd(), -0.3 * bodyWidth, Resources.Strings.aVe()),
                new global::System.ValueTuple<string, string, double, string>(Resources.Strings.sc(), Resources.Strings.CdE(), 0.0, Resources.Strings.aVe()),
                new global::System.ValueTuple<string, string, double, string>(Resources.Strings.akw(), Resources.Strings.Cde(), 0.3 * bodyWidth, Resources.Strings.Ty())
            })
            {
                string name = item.Item1;
                string title = item.Item2;
                double offset = item.Item3;
                string kind = item.Item4;
                // ToLowerInvariant keeps the key independent of the current culture, and the key
                // is also the prefix for the three suffixed shapes.
                string key = Resources.Strings.bJI() + name.ToLowerInvariant();
                double x = RoundToTenth(offset);
                // radius depends only on baseValue, so all three groups match. For baseValue 25 it
                // is 38.5.
                double radius = RoundToTenth(6.0 + 1.3 * baseValue);
                // Four shapes are stacked per entry. Radii are r, 1.3r, 1.45r and 1.12r. z
                // positions are 1, 1, -0.45 and -0.8 of levelDepth, and the heights from BNP are
                // levelDepth + 1, 0.2 levelDepth + 1, 0.2 levelDepth and 0.2 levelDepth. With
                // levelDepth 100, the lower two sit at -45 and -80.
                chart.Sectors.Add(CreateShape(key, title, Resources.Strings.BnL(), Resources.Strings.tO(), new double[3] { x, 0.0, 1.0 }, rotation, new global::System.ValueTuple<string, double>[2]
                {
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNo(), radius),
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNP(), RoundToTenth(levelDepth + 1.0))
                }));
                chart.Sectors.Add(CreateShape(key + Resources.Strings.CdF(), title + Resources.Strings.Cdf(), Resources.Strings.BnL(), Resources.Strings.tO(), new double[3] { x, 0.0, 1.0 }, rotation, new global::System.ValueTuple<string, double>[2]
                {
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNo(), RoundToTenth(radius * 1.3)),
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNP(), RoundToTenth(0.2 * levelDepth + 1.0))
                }));
                chart.Sectors.Add(CreateShape(key + Resources.Strings.bct(), title + Resources.Strings.CdG(), Resources.Strings.BnL(), Resources.Strings.tO(), new double[3] { x, 0.0, RoundToTenth(-0.45 * levelDepth) }, rotation, new global::System.ValueTuple<string, double>[2]
                {
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNo(), RoundToTenth(radius * 1.45)),
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNP(), RoundToTenth(0.2 * levelDepth))
                }));
                chart.Sectors.Add(CreateShape(key + Resources.Strings.Cdg(), title + Resources.Strings.CdH(), Resources.Strings.BnL(), Resources.Strings.tO(), new double[3] { x, 0.0, RoundToTenth(-0.8 * levelDepth) }, rotation, new global::System.ValueTuple<string, double>[2]
                {
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNo(), RoundToTenth(radius * 1.12)),
                    new global::System.ValueTuple<string, double>(Resources.Strings.BNP(), RoundToTenth(0.2 * levelDepth))
                }));
                // The marker sits at z = -levelDepth below each group and points straight down.
                chart.Series.Add(CreateMarker(name, kind, new Vector3(x, 0.0, -levelDepth), new Vector3(0.0, 0.0, -1.0)));
            }
            // Two fixed tags close the scene, and no input value is formatted into them.
            chart.Tags.Add(Resources.Strings.Cdh());
            chart.Tags.Add(Resources.Strings.CdI());
            return chart;
        }
    }
}
