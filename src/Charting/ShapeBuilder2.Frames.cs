/*
 * Builds a ChartSettings for each of seven frame layouts from an EvaluationContext. Each builder
 * creates a fresh ChartSettings, adds header entries and annotations, and reads sizes from the
 * context through ResolveMeasure, GetVariable and ScaledOffset. It then lays out parts as
 * intervals along an axis, each with a start, an end and a size. Most intervals are chained, so
 * one part's end value becomes the next part's start and changing one measure moves every part
 * after it. Each builder adds marker series, finishes with AppendStatusTags and returns the
 * settings. Builders work only on the settings they create, the context they are given, and axis
 * constants such as UpAxis and ForwardVector.
 */
using System;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Lays out parts symmetrically about the origin along UpAxis. Negative positions form one
        /// half and positive positions mirror them. The branch taken depends on IsKindMatch, which
        /// chooses between body parts and plane items for the two ends.
        /// </summary>
        private static ChartSettings BuildMainFrame(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddLocalizedEntry(settings, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            // The full length is split in half because every span below is measured outward from
            // the centre. For example, a length of 100 gives halfLength 50, so the ends sit at -50
            // and +50.
            global::Geometry.Quantity length = ResolveMeasure(context, Resources.Strings.asr());
            global::Geometry.Quantity halfLength = length / 2.0;
            global::Geometry.Quantity height = ResolveMeasure(context, Resources.Strings.bAQ());
            // When IsKindMatch fails, the inset is not read from the context but falls back to 40%
            // of the length. With length 100 that gives inset 40, so the end pieces in the loop
            // below span from 50 - 40 = 10 out to 50.
            global::Geometry.Quantity inset = IsKindMatch(context) ? ResolveMeasure(context, Resources.Strings.baR()) : length * 0.4;
            // IsKindMatch is evaluated a second time here. Both calls must agree for the inset
            // chosen above to match the branch taken.
            if (IsKindMatch(context))
            {
                // The two calls differ only in their names and in the direction sign. The first
                // points down UpAxis and the second points up it, so the pair mirrors about the
                // origin.
                AddBodyParts(settings, context, Resources.Strings.bDb(), Resources.Strings.bEP(), UpAxis * -1.0, halfLength, Resources.Strings.q(), false);
                AddBodyParts(settings, context, Resources.Strings.bEC(), Resources.Strings.bEp(), UpAxis, halfLength, Resources.Strings.q(), false);
            }
            else
            {
                // The tuples pair a direction sign with a part name so that one loop body builds
                // both ends. A sign of -1 gives the lower end and +1 the upper end. The sign also
                // picks which of the two suffixes is appended to the caption.
                foreach ((double sign, string name) in new (double, string)[] {
                    (-1.0, Resources.Strings.bDb()),
                    (1.0, Resources.Strings.bEC())
                })
                {
                    Vector3 direction = UpAxis * sign;
                    AddPlaneItem(settings, name, Resources.Strings.Caf() + ((sign < 0.0) ? Resources.Strings.Ff() : Resources.Strings.Di()), Resources.Strings.bai(), direction, halfLength - inset, halfLength, height, null);
                    // A second, slightly taller piece is added at each end. Its height is 1.06
                    // times the main height, and its start is set by a scaled offset rather than
                    // by the inset. The name and caption of the first piece get an extra suffix,
                    // so the two pieces stay distinct.
                    AddPlaneItem(settings, name + Resources.Strings.blX(), Resources.Strings.Caf() + ((sign < 0.0) ? Resources.Strings.Ff() : Resources.Strings.Di()) + Resources.Strings.blx(), Resources.Strings.bai(), direction, halfLength - ScaledOffset(context, 0.08, 1.5), halfLength, height * 1.06, null);
                }
                // The span reaches 0.01 past each end, so the item covers the whole length with a
                // small overlap at both sides. The caption depends on whether context.Type equals
                // the same string that is used as the item's name.
                AddSimpleItem(settings, Resources.Strings.Bmf(), (context.Type == Resources.Strings.Bmf()) ? Resources.Strings.Cag() : Resources.Strings.CaG(), UpAxis, -halfLength - 0.01, halfLength + 0.01, ResolveMeasure(context, Resources.Strings.BUI()));
            }
            // The centre piece runs between the two insets and widens by 0.5 on each side. With
            // halfLength 50 and inset 40 it spans -10.5 to 10.5, at 95% of the height.
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.bai(), UpAxis, -halfLength + inset - 0.5, halfLength - inset + 0.5, height * 0.95, null);
            // The band is centred on the origin, with a half-width from ScaledOffset. It is 4%
            // taller than the base height.
            AddPlaneItem(settings, Resources.Strings.bEN(), Resources.Strings.bEn(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.05, 1.5), ScaledOffset(context, 0.05, 1.5), height * 1.04, null);
            // The span is the centre piece's range widened by a further 0.1 on each side, -10.6 to
            // 10.6 in the example above.
            AddSimpleItem(settings, Resources.Strings.bEQ(), Resources.Strings.bat(), UpAxis, -halfLength + inset - 0.6, halfLength - inset + 0.6, ResolveMeasure(context, Resources.Strings.BUI()));
            // One annotated line is added at each end. The first points down and the second points
            // up, and both sit at a distance of halfLength.
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, UpAxis * -1.0, halfLength, false));
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), context, UpAxis, halfLength, false));
            // A null argument is passed here, whereas the other builders pass a string. This
            // builder therefore adds no extra status label of its own.
            AppendStatusTags(settings, null);
            return settings;
        }

        /// <summary>
        /// Builds a one-sided layout along UpAxis. Body parts sit at the negative end, and plane
        /// items run from just inside the negative end out to just past the positive end.
        /// </summary>
        private static ChartSettings BuildSideFrame(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddLocalizedEntry(settings, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            // Unlike BuildMainFrame, the inset is read from the context with no fallback.
            global::Geometry.Quantity halfLength = ResolveMeasure(context, Resources.Strings.asr()) / 2.0;
            global::Geometry.Quantity height = ResolveMeasure(context, Resources.Strings.bAQ());
            global::Geometry.Quantity inset = ResolveMeasure(context, Resources.Strings.baR());
            AddBodyParts(settings, context, Resources.Strings.bas(), Resources.Strings.baT(), UpAxis * -1.0, halfLength, Resources.Strings.q(), false);
            // The main piece starts 0.5 before the inset point at the negative side and stops
            // short of the positive end by a scaled offset. The next item begins exactly at that
            // stopping point, so the two pieces meet without a gap.
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.bai(), UpAxis, -halfLength + inset - 0.5, halfLength - ScaledOffset(context, 0.1, 2.0), height, null);
            AddPlaneItem(settings, Resources.Strings.BNN(), Resources.Strings.CaH(), Resources.Strings.bai(), UpAxis, halfLength - ScaledOffset(context, 0.1, 2.0), halfLength, height * 0.9, null);
            // The last piece straddles the positive end. It starts a scaled offset inside the end
            // and reaches a smaller scaled offset beyond it, at 55% of the height.
            AddPlaneItem(settings, Resources.Strings.Cah(), Resources.Strings.CaI(), Resources.Strings.bai(), UpAxis, halfLength - ScaledOffset(context, 0.04, 1.0), halfLength + ScaledOffset(context, 0.02, 0.5), height * 0.55, null);
            // Only the downward annotated line is added, which matches the single body-parts group
            // at the negative end.
            settings.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, UpAxis * -1.0, halfLength, false));
            AppendStatusTags(settings, null);
            return settings;
        }

        /// <summary>
        /// Builds a layout whose main axis depends on context.Code. When Code matches, the axis is
        /// ForwardVector and one thin band is added; otherwise the axis is UpAxis and a chain of
        /// depth parts is added along ForwardVector.
        /// </summary>
        private static ChartSettings BuildHeaderFrame(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Resources.Strings.ZH(), Resources.Strings.baD(), false);
            AddAnnotation(settings, Resources.Strings.tO(), Resources.Strings.Cai(), Resources.Strings.bGN(), 60);
            // isVertical drives three choices below: the axis, the caption of the main piece, and
            // the suffix of the final status tag.
            bool isVertical = context.Code == Resources.Strings.Tv();
            Vector3 axis = isVertical ? ForwardVector : UpAxis;
            // The axle assembly is placed on the chosen axis before any plane item is added.
            AddAxleAssembly(settings, context, axis, true);
            // The same measure is read twice. The Quantity form is used for size arithmetic. The
            // raw double from GetVariable feeds RoundToTenth, which takes a double.
            global::Geometry.Quantity size = ResolveMeasure(context, Resources.Strings.bAw());
            double sizeValue = context.GetVariable(Resources.Strings.bAw());
            // Four items are centred on the axis, and each pair of ScaledOffset calls with the
            // same arguments makes its span symmetric. The two end collars sit between offsets
            // (0.42, 7) and (0.5, 9) on each side, so they lie inside the main piece's edges.
            AddPlaneItem(settings, Resources.Strings.bMi(), Resources.Strings.bMJ(), Resources.Strings.bai(), axis, -ScaledOffset(context, 0.72, 13.0), ScaledOffset(context, 0.72, 13.0), size * 0.86, null);
            AddPlaneItem(settings, Resources.Strings.bai(), isVertical ? Resources.Strings.bBx() : Resources.Strings.bBX(), Resources.Strings.bai(), axis, -ScaledOffset(context, 0.5, 9.0), ScaledOffset(context, 0.5, 9.0), size, null);
            AddPlaneItem(settings, Resources.Strings.CaJ(), Resources.Strings.bMW(), Resources.Strings.bai(), axis, -ScaledOffset(context, 0.5, 9.0), -ScaledOffset(context, 0.42, 7.0), size * 1.05, null);
            AddPlaneItem(settings, Resources.Strings.Caj(), Resources.Strings.bMX(), Resources.Strings.bai(), axis, ScaledOffset(context, 0.42, 7.0), ScaledOffset(context, 0.5, 9.0), size * 1.05, null);
            // Only the non-vertical layout gets the depth chain. It runs from 0 to depth minus a
            // scaled offset, then on to depth, then a short piece beyond depth, followed by a
            // spline.
            if (!isVertical)
            {
                global::Geometry.Quantity depth = ResolveMeasure(context, Resources.Strings.bCH());
                AddPlaneItem(settings, Resources.Strings.CaK(), Resources.Strings.Cak(), Resources.Strings.bai(), ForwardVector, 0.0, depth - ScaledOffset(context, 0.14, 5.0), size * 0.72, null);
                // The height of this piece comes from the raw variable scaled by 0.78 and passed
                // through RoundToTenth, not from the Quantity size. For example, a size of 40
                // gives 0.78 × 40 = 31.2.
                AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.CaL(), Resources.Strings.bai(), ForwardVector, depth - ScaledOffset(context, 0.14, 5.0), depth, RoundToTenth(0.78 * sizeValue), null);
                AddPlaneItem(settings, Resources.Strings.bHh(), Resources.Strings.bHI(), Resources.Strings.tO(), ForwardVector, depth, depth + ScaledOffset(context, 0.05, 2.0), size * 0.3, null);
                // The spline's first two arguments are half the size minus 0.5 and half the size
                // plus a scaled offset, so it spans the area around the midpoint of the size.
                AddSpline(settings, Resources.Strings.bBU(), Resources.Strings.bBu(), Resources.Strings.tO(), size * 0.5 - 0.5, size * 0.5 + ScaledOffset(context, 0.03, 1.2), ScaledOffset(context, 0.9, 12.0), ScaledOffset(context, 0.08, 2.0), 0.0, 0.0);
            }
            else
            {
                AddPlaneItem(settings, Resources.Strings.Cal(), Resources.Strings.CaM(), Resources.Strings.bai(), ForwardVector, -ScaledOffset(context, 0.04, 1.2), ScaledOffset(context, 0.04, 1.2), size * 1.04, null);
            }
            // The status tag is a shared prefix followed by a suffix chosen by isVertical.
            AppendStatusTags(settings, Resources.Strings.bBG() + (isVertical ? Resources.Strings.bba() : Resources.Strings.bbA()));
            return settings;
        }

        /// <summary>
        /// Builds a contiguous chain of pieces along ForwardVector starting at 0. The chain runs
        /// through the base length and the body length, then adds end pieces whose spans come from
        /// ScaledOffset.
        /// </summary>
        private static ChartSettings BuildCapFrame(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Resources.Strings.Cam(), Resources.Strings.brH(), false);
            AddAnnotation(settings, Resources.Strings.tO(), Resources.Strings.CaN(), Resources.Strings.bGN(), 60);
            // Every position below is an offset from baseLength, or from baseLength + bodyLength.
            // Changing either value shifts all later pieces.
            global::Geometry.Quantity baseLength = ResolveMeasure(context, Resources.Strings.baR());
            global::Geometry.Quantity bodyLength = ResolveMeasure(context, Resources.Strings.bBK());
            global::Geometry.Quantity size = ResolveMeasure(context, Resources.Strings.bAw());
            global::Geometry.Quantity markerSize = ResolveMeasure(context, Resources.Strings.BUI());
            // The base is split at 65%. The first piece covers 0 to 0.65 × baseLength and the next
            // covers the rest up to baseLength. With baseLength 20, that gives 0–13 and 13–20.
            AddPlaneItem(settings, Resources.Strings.bas(), Resources.Strings.Can(), Resources.Strings.tO(), ForwardVector, 0.0, baseLength * 0.65, ScaledOffset(context, 1.2, 4.0), null);
            AddPlaneItem(settings, Resources.Strings.CaO(), Resources.Strings.Cao(), Resources.Strings.tO(), ForwardVector, baseLength * 0.65, baseLength, RoundToTenth(0.9 * context.GetVariable(Resources.Strings.bAQ())), null);
            AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.baS(), Resources.Strings.bai(), ForwardVector, baseLength, baseLength + ScaledOffset(context, 0.2, 6.0), size * 0.55, null);
            AddPlaneItem(settings, Resources.Strings.CaP(), Resources.Strings.Cap(), Resources.Strings.bai(), ForwardVector, baseLength + ScaledOffset(context, 0.2, 6.0), baseLength + ScaledOffset(context, 0.28, 9.0), size * 1.08, null);
            // The main body starts where the collar ends, at the (0.28, 9) offset, and stops at
            // baseLength + bodyLength. Part of bodyLength is therefore used up by the collar
            // pieces before it.
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bBq(), Resources.Strings.bai(), ForwardVector, baseLength + ScaledOffset(context, 0.28, 9.0), baseLength + bodyLength, size, null);
            // A narrow band is centred on the midpoint of bodyLength. The shift by baseLength
            // places it within the body piece.
            AddPlaneItem(settings, Resources.Strings.baQ(), Resources.Strings.baq(), Resources.Strings.bai(), ForwardVector, baseLength + bodyLength * 0.5 - ScaledOffset(context, 0.03, 1.0), baseLength + bodyLength * 0.5 + ScaledOffset(context, 0.03, 1.0), size * 1.04, null);
            AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.bfg(), Resources.Strings.bai(), ForwardVector, baseLength + bodyLength, baseLength + bodyLength + ScaledOffset(context, 0.08, 4.0), size * 0.82, null);
            AddPlaneItem(settings, Resources.Strings.CaQ(), Resources.Strings.Caq(), Resources.Strings.tO(), ForwardVector, baseLength + bodyLength + ScaledOffset(context, 0.08, 4.0), baseLength + bodyLength + ScaledOffset(context, 0.32, 14.0), ScaledOffset(context, 0.4, 10.0), null);
            // This piece starts at the (0.24, 11) offset, which lies inside the previous piece's
            // span, and ends at the same point. It overlaps the last part of that piece instead of
            // extending the chain.
            AddPlaneItem(settings, Resources.Strings.CaR(), Resources.Strings.Car(), Resources.Strings.tO(), ForwardVector, baseLength + bodyLength + ScaledOffset(context, 0.24, 11.0), baseLength + bodyLength + ScaledOffset(context, 0.32, 14.0), ScaledOffset(context, 0.55, 14.0), null);
            // The simple item starts at -0.01, just before the chain's origin, and ends where the
            // collar starts.
            AddSimpleItem(settings, Resources.Strings.aTL(), Resources.Strings.bat(), ForwardVector, -0.01, baseLength + ScaledOffset(context, 0.2, 6.0), markerSize);
            // The marker sits at the origin and points along -Z, the end opposite to where the
            // chain grows.
            settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), new Vector3(0d, 0d, 0d), new Vector3(0d, 0d, -1d)));
            AppendStatusTags(settings, Resources.Strings.bBG());
            return settings;
        }

        /// <summary>
        /// Builds a body-neck-base chain along ForwardVector. The body is marked with end caps and
        /// evenly placed bands, and the chain ends with a marker at its total length.
        /// </summary>
        private static ChartSettings BuildScaleFrame(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Resources.Strings.bac(), Resources.Strings.baD(), false);
            AddAnnotation(settings, Resources.Strings.TT(), Resources.Strings.bad(), Resources.Strings.CaS(), 30);
            global::Geometry.Quantity bodyLength = ResolveMeasure(context, Resources.Strings.baG());
            global::Geometry.Quantity bodyHeight = ResolveMeasure(context, Resources.Strings.bag());
            global::Geometry.Quantity baseLength = ResolveMeasure(context, Resources.Strings.baR());
            global::Geometry.Quantity neckLength = ResolveMeasure(context, Resources.Strings.baH());
            global::Geometry.Quantity size = ResolveMeasure(context, Resources.Strings.bAw());
            global::Geometry.Quantity markerSize = ResolveMeasure(context, Resources.Strings.BUI());
            // The body piece spans the full body length. The caps and bands below overlap it and
            // are drawn slightly taller, at 1.01 to 1.03 times bodyHeight.
            AddPlaneItem(settings, Resources.Strings.TT(), Resources.Strings.Cas(), Resources.Strings.TT(), ForwardVector, 0.0, bodyLength, bodyHeight, null);
            AddPlaneItem(settings, Resources.Strings.bah(), Resources.Strings.baI(), Resources.Strings.bai(), ForwardVector, 0.0, ScaledOffset(context, 0.04, 2.0), bodyHeight * 1.03, null);
            // The index is incremented before use, so the three band names get the suffixes 1, 2
            // and 3.
            int index = 0;
            foreach (double fraction in new double[] {
                0.3,
                0.55,
                0.8
            })
            {
                index++;
                // Each band is centred at its fraction of bodyLength, with a half-width from
                // ScaledOffset(0.015, 0.6). With bodyLength 100, the centres are at 30, 55 and 80.
                AddPlaneItem(settings, Resources.Strings.CaT() + index.ToString(), Resources.Strings.Cat() + index.ToString(), Resources.Strings.bai(), ForwardVector, bodyLength * fraction - ScaledOffset(context, 0.015, 0.6), bodyLength * fraction + ScaledOffset(context, 0.015, 0.6), bodyHeight * 1.01, null);
            }
            AddPlaneItem(settings, Resources.Strings.baJ(), Resources.Strings.baj(), Resources.Strings.bai(), ForwardVector, bodyLength - ScaledOffset(context, 0.05, 2.0), bodyLength, bodyHeight * 1.03, null);
            // The neck chain starts at bodyLength. A collar piece comes first, and the neck piece
            // then takes the rest of neckLength.
            AddPlaneItem(settings, Resources.Strings.Zq(), Resources.Strings.CaU(), Resources.Strings.bai(), ForwardVector, bodyLength, bodyLength + ScaledOffset(context, 0.1, 4.0), size * 1.15, null);
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bap(), Resources.Strings.bai(), ForwardVector, bodyLength + ScaledOffset(context, 0.1, 4.0), bodyLength + neckLength, size, null);
            AddPlaneItem(settings, Resources.Strings.baQ(), Resources.Strings.baq(), Resources.Strings.bai(), ForwardVector, bodyLength + neckLength * 0.5 - ScaledOffset(context, 0.03, 1.0), bodyLength + neckLength * 0.5 + ScaledOffset(context, 0.03, 1.0), size * 1.05, null);
            AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.baS(), Resources.Strings.bai(), ForwardVector, bodyLength + neckLength, bodyLength + neckLength + ScaledOffset(context, 0.1, 3.0), ScaledOffset(context, 1.28, 9.0), null);
            // The base ends at body + neck + base, the same total used for the marker below. Its
            // height comes from RoundToTenth of 0.9 times a raw context variable rather than from
            // a Quantity.
            AddPlaneItem(settings, Resources.Strings.bas(), Resources.Strings.Cau(), Resources.Strings.bai(), ForwardVector, bodyLength + neckLength + ScaledOffset(context, 0.1, 3.0), bodyLength + neckLength + baseLength, RoundToTenth(0.9 * context.GetVariable(Resources.Strings.bAQ())), null);
            // The simple item starts 1.0 past the body's end and runs 0.01 past the far end of the
            // base.
            AddSimpleItem(settings, Resources.Strings.aTL(), Resources.Strings.bat(), ForwardVector, bodyLength + 1.0, bodyLength + neckLength + baseLength + 0.01, markerSize);
            global::Geometry.Quantity total = bodyLength + neckLength + baseLength;
            // The marker is placed at Z = total.Value and points along +Z. The total is also
            // passed as the marker's quantity.
            settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.Ty(), new Vector3(0d, 0d, total.Value), new Vector3(0d, 0d, 1d), total));
            AppendStatusTags(settings, Resources.Strings.CaV());
            return settings;
        }

        /// <summary>
        /// Builds a layout with three groups. Sized parts sit at the top. Segmented drain parts run
        /// down from an origin at the given elevation. Feed and riser parts run up from the same
        /// origin, and a ground run follows an axis chosen by context.Code. It also adds a tag when
        /// the resolved amount exceeds context.Value.
        /// </summary>
        private static ChartSettings BuildAnnotatedFrame(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddLaneAnnotations(settings, Resources.Strings.brg(), Resources.Strings.brH());
            AddAnnotation(settings, Resources.Strings.bRh(), Resources.Strings.brh(), Resources.Strings.brI(), 40);
            AddAnnotation(settings, Resources.Strings.bri(), Resources.Strings.brJ(), Resources.Strings.brj(), 40);
            double value = context.Value;
            double amount = ResolveAmount(context);
            double elevation = context.GetVariable(Resources.Strings.bRL());
            double depth = context.GetVariable(Resources.Strings.bRl());
            double width = context.GetVariable(Resources.Strings.bRM());
            double height = context.GetVariable(Resources.Strings.bRc());
            // Two spans derive linearly from context.Value and then go through RoundToTenth. With
            // value 10, spanA = 190 and spanB = 46. They set the horizontal offsets of several
            // sized parts below.
            double spanA = RoundToTenth(4.0 * value + 150.0);
            double spanB = RoundToTenth(0.6 * value + 40.0);
            global::Geometry.Quantity feedSize = ResolveMeasure(context, Resources.Strings.bRl());
            global::Geometry.Quantity feedLength = ResolveMeasure(context, Resources.Strings.bRM());
            global::Geometry.Quantity drainSize = ResolveMeasure(context, Resources.Strings.bRc());
            global::Geometry.Quantity drainLength = ResolveMeasure(context, Resources.Strings.bRd());
            global::Geometry.Quantity riserLength = ResolveMeasure(context, Resources.Strings.bRm());
            global::Geometry.Quantity groundLength = ResolveMeasure(context, Resources.Strings.bRN());
            global::Geometry.Quantity topWidth = ResolveMeasure(context, Resources.Strings.bsG());
            global::Geometry.Quantity topDepth = ResolveMeasure(context, Resources.Strings.bRe());
            global::Geometry.Quantity topHeight = ResolveMeasure(context, Resources.Strings.bRf());
            // The drain chain begins at this offset below the origin. Every later drain position
            // adds to it.
            global::Geometry.Quantity drainOffset = ScaledOffset(context, 0.6, 40.0);
            // The origin lifts everything by the elevation on Z. Both the drain and the feed
            // chains measure their positions from this point.
            Vector3 origin = new Vector3(0.0, 0.0, elevation);
            Vector3 drainAxis = UpAxis * -1.0;
            // The shift centres the top parts by balancing the width side against the spans side.
            // With width 300, height 100 and value 10, the sum is 300 + 48 + 20 = 368 against 46 +
            // 190 + 15 + 20 = 271, which gives 0.5 × 97 = 48.5.
            double shift = RoundToTenth(0.5 * (width + (0.8 * value + 40.0) + 20.0 - (spanB + spanA + 0.15 * height + 20.0)));

            // The last two arguments are a horizontal shift and 0. The top block and its cap use
            // the shift computed above, so both move together.
            AddSizedPart(settings, Resources.Strings.Bnh(), Resources.Strings.bNb(), Resources.Strings.tO(), 0.0, topHeight, topWidth, topDepth, shift, 0.0);
            AddSizedPart(settings, Resources.Strings.Cav(), Resources.Strings.CaW(), Resources.Strings.tO(), topHeight, topHeight + ScaledOffset(context, 0.02, 2.0), topWidth * 0.94, topDepth * 0.86, shift, 0.0);
            // The two connectors link the top height to just above the elevation. They are placed
            // at different horizontal offsets: one to the negative side set by the spans, and one
            // at half the width.
            AddSizedPart(settings, Resources.Strings.BGu(), Resources.Strings.Caw(), Resources.Strings.tO(), topHeight, elevation - drainSize * 0.3, drainSize * 0.55, drainSize * 0.7, -(spanB + 0.45 * spanA), 0.0);
            AddSizedPart(settings, Resources.Strings.CaX(), Resources.Strings.bUF(), Resources.Strings.bai(), topHeight, elevation - feedSize * 0.3, feedLength * 0.75, feedSize * 0.5, 0.5 * width, 0.0);
            // The drain segments run along drainAxis, which is UpAxis reversed, so rising start
            // and end values move downward from the origin. The three calls form a chain: the
            // first ends at drainOffset, the second adds a scaled piece, and the third runs to
            // drainOffset + drainLength.
            AddSegmentedPart(settings, Resources.Strings.bRO(), Resources.Strings.Cax(), Resources.Strings.bai(), drainAxis, origin, 0.0, drainOffset, drainSize * 0.62);
            AddSegmentedPart(settings, Resources.Strings.brY(), Resources.Strings.bry(), Resources.Strings.brZ(), drainAxis, origin, drainOffset, drainOffset + ScaledOffset(context, 0.06, 4.0), drainSize * 1.06);
            AddSegmentedPart(settings, Resources.Strings.brZ(), Resources.Strings.brz(), Resources.Strings.brZ(), drainAxis, origin, drainOffset + ScaledOffset(context, 0.06, 4.0), drainOffset + drainLength, drainSize);

            double[] fractions = {
                0.2,
                0.4,
                0.6,
                0.8
            };
            // Four bands are placed at 20%, 40%, 60% and 80% of the drain length, after
            // drainOffset. Names get suffixes 1 to 4 from index + 1. With drainLength 200, the
            // centres sit at drainOffset plus 40, 80, 120 and 160.
            for (int index = 0; index < fractions.Length; index++)
            {
                double fraction = fractions[index];
                AddSegmentedPart(settings, Resources.Strings.CaY() + (index + 1), Resources.Strings.Cay() + (index + 1), Resources.Strings.bRh(), drainAxis, origin, drainOffset + drainLength * fraction - ScaledOffset(context, 0.02, 1.5), drainOffset + drainLength * fraction + ScaledOffset(context, 0.02, 1.5), drainSize * 1.05);
            }
            // The drain end is a chain of three pieces beyond drainOffset + drainLength. The last
            // two are sized from drainSize (0.16 and 0.18 of it), so their lengths scale with the
            // drain rather than with ScaledOffset.
            AddSegmentedPart(settings, Resources.Strings.bSB(), Resources.Strings.btZ(), Resources.Strings.brZ(), drainAxis, origin, drainOffset + drainLength, drainOffset + drainLength + ScaledOffset(context, 0.04, 3.0), drainSize * 0.98);
            AddSegmentedPart(settings, Resources.Strings.bri(), Resources.Strings.bSC(), Resources.Strings.bri(), drainAxis, origin, drainOffset + drainLength + ScaledOffset(context, 0.04, 3.0), drainOffset + drainLength + drainSize * 0.16, drainSize * 0.86);
            AddSegmentedPart(settings, Resources.Strings.bSc(), Resources.Strings.bSD(), Resources.Strings.bri(), drainAxis, origin, drainOffset + drainLength + drainSize * 0.16, drainOffset + drainLength + drainSize * 0.18, drainSize * 0.55);
            // These two stacked parts sit above the elevation, between 0.42 and 0.7 drain sizes.
            // They share the horizontal offset -(spanB + 0.3 × spanA), so they line up vertically.
            AddSizedPart(settings, Resources.Strings.bSA(), Resources.Strings.bSa(), Resources.Strings.brZ(), elevation + drainSize * 0.42, elevation + drainSize * 0.66, drainSize * 0.42, drainSize * 0.38, -(spanB + 0.3 * spanA), 0.0);
            AddSizedPart(settings, Resources.Strings.CaZ(), Resources.Strings.Caz(), Resources.Strings.brZ(), elevation + drainSize * 0.66, elevation + drainSize * 0.7, drainSize * 0.46, drainSize * 0.42, -(spanB + 0.3 * spanA), 0.0);

            // The feed chain runs up UpAxis from the origin. A short piece just below the origin
            // comes first, then the feed itself, a band at 45–55% of feedLength, and a reducer
            // past its end.
            AddSegmentedPart(settings, Resources.Strings.CBA(), Resources.Strings.bUE(), Resources.Strings.bai(), UpAxis, origin, -ScaledOffset(context, 0.06, 4.0), 0.0, feedSize * 0.8);
            AddSegmentedPart(settings, Resources.Strings.bUc(), Resources.Strings.CBa(), Resources.Strings.bai(), UpAxis, origin, 0.0, feedLength, feedSize);
            AddSegmentedPart(settings, Resources.Strings.CBB(), Resources.Strings.CBb(), Resources.Strings.bai(), UpAxis, origin, feedLength * 0.45, feedLength * 0.55, feedSize * 1.04);
            AddSegmentedPart(settings, Resources.Strings.bUd(), Resources.Strings.CBC(), Resources.Strings.bai(), UpAxis, origin, feedLength, feedLength + ScaledOffset(context, 0.08, 5.0), feedSize * 0.7);
            // The riser starts where the reducer ends and finishes at feedLength + riserLength.
            // The riserLength measure therefore includes the reducer's span.
            global::Geometry.Quantity riserStart = feedLength + ScaledOffset(context, 0.08, 5.0);
            global::Geometry.Quantity riserEnd = feedLength + riserLength;
            global::Geometry.Quantity capLength = ScaledOffset(context, 0.12, 6.0);
            // The riser starts 1.0 before riserStart so that it overlaps the reducer. The cap sits
            // at the riser's top end.
            AddSegmentedPart(settings, Resources.Strings.aks(), Resources.Strings.brO(), Resources.Strings.tO(), UpAxis, origin, riserStart - 1.0, riserEnd, ScaledOffset(context, 1.15, 6.0));
            AddSegmentedPart(settings, Resources.Strings.CBc(), Resources.Strings.CBD(), Resources.Strings.tO(), UpAxis, origin, riserEnd - capLength, riserEnd, ScaledOffset(context, 1.9, 40.0));
            // The void segment spans from riserStart to 0.01 past riserEnd, and its size comes
            // from BuildAmount. The returned part is flagged IsVoid after it is added.
            AddSegmentedPart(settings, Resources.Strings.CBd(), Resources.Strings.CBE(), Resources.Strings.q(), UpAxis, origin, riserStart, riserEnd + 0.01, BuildAmount(context)).IsVoid = true;
            // The marker sits at the riser's top, the origin plus UpAxis times riserEnd, and its
            // caption gets an extra suffix before the marker is added.
            SeriesConfig feedMarker = CreateMarker(Resources.Strings.mC(), Resources.Strings.aVe(), origin + UpAxis * riserEnd.Value, UpAxis, riserEnd);
            feedMarker.Caption += Resources.Strings.bam();
            settings.Series.Add(feedMarker);

            // When Code matches, the ground run goes along DownVector from an origin that carries
            // the elevation on Z. Otherwise it goes along ForwardVector from an origin on the XY
            // plane, and the elevation is added to the run's start and end instead.
            bool isLateral = context.Code == Resources.Strings.bRs();
            Vector3 groundAxis = isLateral ? DownVector : ForwardVector;
            // Both origins sit at half the width on X. The second coordinate is pulled back by 0.6
            // × amount, on Z in the lateral case and on Y otherwise.
            Vector3 groundOrigin = isLateral ? new Vector3(RoundToTenth(0.5 * width), 0.0, RoundToTenth(elevation + 0.5 * depth - 0.6 * amount)) : new Vector3(RoundToTenth(0.5 * width), RoundToTenth(0.5 * depth - 0.6 * amount), 0.0);
            // The casts turn the double factors and the elevation into Quantity so that both
            // branches of the conditional are Quantity values.
            global::Geometry.Quantity groundStart = isLateral ? feedSize * (global::Geometry.Quantity)0.1 : feedSize * (global::Geometry.Quantity)0.15 + (global::Geometry.Quantity)elevation;
            global::Geometry.Quantity groundEnd = isLateral ? groundLength : groundLength + (global::Geometry.Quantity)elevation;
            // Ground sizes use ScaledOffsetFromHeight instead of ScaledOffset. Apart from that,
            // their arguments match the riser's cap and pipe sizes.
            global::Geometry.Quantity groundCap = ScaledOffsetFromHeight(context, 0.12, 6.0);
            AddSegmentedPart(settings, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.tO(), groundAxis, groundOrigin, groundStart, groundEnd, ScaledOffsetFromHeight(context, 1.15, 6.0));
            AddSegmentedPart(settings, Resources.Strings.CBe(), Resources.Strings.CBF(), Resources.Strings.tO(), groundAxis, groundOrigin, groundStart, groundStart + ScaledOffsetFromHeight(context, 0.25, 8.0), ScaledOffsetFromHeight(context, 1.35, 10.0));
            AddSegmentedPart(settings, Resources.Strings.CBf(), Resources.Strings.CBG(), Resources.Strings.tO(), groundAxis, groundOrigin, groundEnd - groundCap, groundEnd, ScaledOffsetFromHeight(context, 1.9, 40.0));
            // The void ground segment starts 1.0 after groundStart and ends 0.01 past groundEnd,
            // and its size comes from BuildRange.
            AddSegmentedPart(settings, Resources.Strings.CBg(), Resources.Strings.CBH(), Resources.Strings.q(), groundAxis, groundOrigin, groundStart + 1.0, groundEnd + 0.01, BuildRange(context)).IsVoid = true;
            // Unlike the feed marker, this marker is filled, and it is placed at the far end of
            // the ground run.
            SeriesConfig groundMarker = CreateMarker(Resources.Strings.Lx(), Resources.Strings.Ty(), groundOrigin + groundAxis * groundEnd.Value, groundAxis, groundEnd);
            groundMarker.IsFilled = true;
            groundMarker.Caption += Resources.Strings.bam();
            settings.Series.Add(groundMarker);
            // The 1E-09 tolerance stops floating-point noise from adding the tag when amount and
            // value are effectively equal. Both numbers are formatted with InvariantCulture, so
            // the decimal separator does not depend on the machine's locale.
            if (amount > value + 1E-09)
            {
                settings.Tags.Add(string.Concat(new string[] {
                    Resources.Strings.bSd(),
                    amount.ToString(Resources.Strings.KP(), InvariantCulture),
                    Resources.Strings.bSE(),
                    value.ToString(Resources.Strings.KP(), InvariantCulture),
                    Resources.Strings.bSe()
                }));
            }
            settings.Tags.Add(GetSectionLabel(context));
            AppendStatusTags(settings, Resources.Strings.CBh());
            return settings;
        }

        /// <summary>
        /// Builds a vertical body chain along ForwardVector from 0 through the base, neck, collar
        /// and body to an outlet. A riser group follows, laid out along UpAxis from a raised origin
        /// when Code matches, or continued along ForwardVector otherwise.
        /// </summary>
        private static ChartSettings BuildFooterFrame(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddLaneAnnotations(settings, Resources.Strings.CBI(), Resources.Strings.brH());
            AddAnnotation(settings, Resources.Strings.TT(), Resources.Strings.CBi(), Resources.Strings.bSr(), 30);
            AddAnnotation(settings, Resources.Strings.brd(), Resources.Strings.CBJ(), Resources.Strings.bmC(), 30);
            global::Geometry.Quantity size = ResolveMeasure(context, Resources.Strings.bAw());
            global::Geometry.Quantity bodyLength = ResolveMeasure(context, Resources.Strings.bBK());
            global::Geometry.Quantity riserLength = ResolveMeasure(context, Resources.Strings.CBj());
            global::Geometry.Quantity baseHeight = ResolveMeasure(context, Resources.Strings.bCj());
            double value = context.Value;
            // Both spans derive from context.Value and go through RoundToTenth. With value 10,
            // spanA = 114 and spanB = 250. spanA shifts the sized part at the outlet, and spanB
            // raises the origin of the riser group.
            double spanA = RoundToTenth(2.4 * value + 90.0);
            double spanB = RoundToTenth(5.0 * value + 200.0);
            double baseValue = context.GetVariable(Resources.Strings.bCj());
            // The body positions are chained from baseHeight. The neck ends a scaled offset above
            // it, the collar ends at 34% of bodyLength, and the body ends at baseHeight +
            // bodyLength.
            global::Geometry.Quantity neckEnd = baseHeight + ScaledOffset(context, 0.3, 20.0);
            global::Geometry.Quantity collarEnd = baseHeight + bodyLength * 0.34;
            global::Geometry.Quantity bodyEnd = baseHeight + bodyLength;
            AddPlaneItem(settings, Resources.Strings.Bnh(), Resources.Strings.CBK(), Resources.Strings.tO(), ForwardVector, 0.0, baseHeight, size * 0.9, null);
            // This ring covers the top 40% of the base, from 0.6 × baseHeight up to baseHeight,
            // and overlaps the base piece.
            AddPlaneItem(settings, Resources.Strings.CBk(), Resources.Strings.CBL(), Resources.Strings.tO(), ForwardVector, baseHeight * 0.6, baseHeight, size * 1.02, null);
            AddPlaneItem(settings, Resources.Strings.TT(), Resources.Strings.CBi(), Resources.Strings.TT(), ForwardVector, baseHeight, neckEnd, size * 0.82, null);
            AddPlaneItem(settings, Resources.Strings.yu(), Resources.Strings.CBl(), Resources.Strings.bai(), ForwardVector, neckEnd, collarEnd, size * 1.06, null);
            AddPlaneItem(settings, Resources.Strings.Zq(), Resources.Strings.CaU(), Resources.Strings.bai(), ForwardVector, collarEnd, collarEnd + ScaledOffset(context, 0.05, 4.0), size * 1.12, null);
            AddPlaneItem(settings, Resources.Strings.brZ(), Resources.Strings.brz(), Resources.Strings.bai(), ForwardVector, collarEnd + ScaledOffset(context, 0.05, 4.0), bodyEnd, size, null);
            // The index is incremented before use, so the band suffixes are 1, 2 and 3. Each band
            // is centred at its fraction of bodyLength above baseHeight, and all three fall after
            // the collar end at 34%.
            int index = 0;
            foreach (double fraction in new double[] {
                0.55,
                0.72,
                0.89
            })
            {
                index++;
                AddPlaneItem(settings, Resources.Strings.CBM() + index.ToString(), Resources.Strings.CBm() + index.ToString(), Resources.Strings.bai(), ForwardVector, baseHeight + bodyLength * fraction - ScaledOffset(context, 0.02, 1.5), baseHeight + bodyLength * fraction + ScaledOffset(context, 0.02, 1.5), size * 1.03, null);
            }
            AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.CBN(), Resources.Strings.bai(), ForwardVector, bodyEnd, bodyEnd + ScaledOffset(context, 0.12, 8.0), size * 0.86, null);
            // The outlet starts after the end piece. The spline and the sized part both start from
            // this point, and the non-lateral riser reuses it.
            global::Geometry.Quantity outletStart = bodyEnd + ScaledOffset(context, 0.12, 8.0);
            AddSpline(settings, Resources.Strings.BOE(), Resources.Strings.bXr(), Resources.Strings.tO(), outletStart, outletStart + ScaledOffset(context, 0.6, 22.0), size * 0.7, ScaledOffset(context, 0.08, 6.0), 0.0, 0.0);
            // The outlet part is shifted sideways by -0.28 × spanA. With spanA 114, that is
            // -31.92.
            AddSizedPart(settings, Resources.Strings.bmH(), Resources.Strings.bmh(), Resources.Strings.brd(), outletStart, outletStart + ScaledOffset(context, 0.2, 12.0), ScaledOffset(context, 0.25, 10.0), ScaledOffset(context, 0.25, 10.0), -0.28 * spanA, 0.0);
            if (context.Code == Resources.Strings.bRs())
            {
                // The lateral riser group sits at a height of baseValue + 0.25 × spanB. Its
                // positions along UpAxis start near half the size, so they begin close to the
                // body's surface.
                Vector3 origin = new Vector3(0.0, 0.0, RoundToTenth(baseValue + 0.25 * spanB));
                AddSegmentedPart(settings, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.tO(), UpAxis, origin, size / 2.0 - 2.0, size / 2.0 + riserLength, ScaledOffset(context, 1.15, 6.0));
                AddSegmentedPart(settings, Resources.Strings.CBe(), Resources.Strings.CBF(), Resources.Strings.tO(), UpAxis, origin, size / 2.0 - 2.0, size / 2.0 + ScaledOffset(context, 0.25, 8.0), ScaledOffset(context, 1.4, 10.0));
                AddSegmentedPart(settings, Resources.Strings.CBn(), Resources.Strings.bux(), Resources.Strings.tO(), UpAxis, origin, size / 2.0 + riserLength - ScaledOffset(context, 0.3, 6.0), size / 2.0 + riserLength, ScaledOffset(context, 1.25, 8.0));
                // The void segment starts 1.0 below half the size, ends 0.01 past the riser end,
                // and is flagged IsVoid once it has been added.
                AddSegmentedPart(settings, Resources.Strings.CBg(), Resources.Strings.CBH(), Resources.Strings.q(), UpAxis, origin, size / 2.0 - 1.0, size / 2.0 + riserLength + 0.01, BuildAmount(context)).IsVoid = true;
                SeriesConfig marker = CreateMarker(Resources.Strings.Lx(), Resources.Strings.Ty(), origin + UpAxis * (size / 2.0 + riserLength).Value, UpAxis, size / 2.0 + riserLength);
                marker.Caption += Resources.Strings.bam();
                settings.Series.Add(marker);
            }
            else
            {
                // In the non-lateral case the riser continues the ForwardVector chain. It ends at
                // the outlet start plus the spline's span plus riserLength.
                global::Geometry.Quantity riserEnd = outletStart + ScaledOffset(context, 0.6, 22.0) + riserLength;
                // The riser starts 2.0 before the body end so that it overlaps the body. The
                // fitting starts at the outlet and runs a scaled length past it.
                AddPlaneItem(settings, Resources.Strings.aup(), Resources.Strings.bro(), Resources.Strings.tO(), ForwardVector, bodyEnd - 2.0, riserEnd, ScaledOffset(context, 1.15, 6.0), null);
                AddPlaneItem(settings, Resources.Strings.CBe(), Resources.Strings.CBF(), Resources.Strings.tO(), ForwardVector, outletStart, outletStart + ScaledOffset(context, 0.7, 26.0), ScaledOffset(context, 1.4, 10.0), null);
                AddPlaneItem(settings, Resources.Strings.CBn(), Resources.Strings.bux(), Resources.Strings.tO(), ForwardVector, riserEnd - ScaledOffset(context, 0.3, 6.0), riserEnd, ScaledOffset(context, 1.25, 8.0), null);
                // In this branch the amount item goes in through AddSimpleItem, with no IsVoid
                // flag set. It spans from 1.0 before the body end to 0.01 past the riser end.
                AddSimpleItem(settings, Resources.Strings.CBg(), Resources.Strings.CBH(), ForwardVector, bodyEnd - 1.0, riserEnd + 0.01, BuildAmount(context));
                // The marker sits at Z = riserEnd.Value and points along ForwardVector.
                settings.Series.Add(CreateMarker(Resources.Strings.Lx(), Resources.Strings.Ty(), new Vector3(0d, 0d, riserEnd.Value), ForwardVector, riserEnd));
            }
            // The section label is added before AppendStatusTags, so it comes ahead of any status
            // tags in the list.
            settings.Tags.Add(GetSectionLabel(context));
            AppendStatusTags(settings, null);
            return settings;
        }
    }
}
