/*
 * Assembles ChartSettings drawings of scroll assemblies from the variables of an
 * EvaluationContext, and registers catalog entries that pair builder methods with their column
 * formulas. Each builder starts a fresh ChartSettings and draws a frame or header. It reads each
 * dimension twice: as a plain double through GetVariable or ResolveDimension, and as a Quantity
 * through ResolveMeasure. The plain values, passed through RoundToTenth, place parts as Vector3
 * origins or X/Y offsets, and the quantities give each part's start, end and size. Parts are added
 * through AddSegmentedPart, AddSizedPart, AddCircleRing and DrawBodyWithFlanges, and the builder
 * returns through AddAnnotatedElement or AppendDimensions. ClassifyPattern separately maps text to
 * a label through an ordered chain of regex tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;
using Strings = global::Resources.Strings;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Builds the front-scroll drawing. It adds a frame and two annotations, then three parts
        /// chained outward from the axis height, two mirrored side branches, a downward stack sized
        /// from the offset and the two size measures, and several sized blocks. It returns through
        /// AddAnnotatedElement. Every key read with GetVariable or ResolveDimension is also
        /// resolved with ResolveMeasure, so each key must resolve both ways.
        /// </summary>
        private static ChartSettings BuildFrontScroll(EvaluationContext context)
        {
            var settings = new ChartSettings();
            DrawPumpFrame(settings, Strings.bvS(), Strings.bvs());
            AddAnnotation(settings, Strings.buE(), Strings.bvT(), Strings.buF(), 80);
            AddAnnotation(settings, Strings.bvt(), Strings.bvU(), Strings.bvP(), 30);
            var axis = context.GetVariable(Strings.bto());
            var height = context.GetVariable(Strings.btp());
            var width = context.GetVariable(Strings.btq());
            var offset = context.GetVariable(Strings.btr());
            // sizeC and sizeD come through ResolveDimension rather than GetVariable, while their
            // quantities, like all the others, come from ResolveMeasure.
            var sizeC = ResolveDimension(context, Strings.bRc());
            var sizeD = ResolveDimension(context, Strings.bRd());
            var axisQ = ResolveMeasure(context, Strings.bto());
            var heightQ = ResolveMeasure(context, Strings.btp());
            var widthQ = ResolveMeasure(context, Strings.btq());
            var offsetQ = ResolveMeasure(context, Strings.btr());
            var sizeCQ = ResolveMeasure(context, Strings.bRc());
            var sizeDQ = ResolveMeasure(context, Strings.bRd());
            var frameQ = ResolveMeasure(context, Strings.bRf());
            var center = new Vector3(0d, 0d, axis);
            // up is the negation of DownVector rather than UpAxis, so these three parts follow
            // whatever DownVector holds.
            var up = DownVector * -1d;
            // The three parts chain outward. The first runs from 0 to widthQ, and each later one
            // starts 0.5 before the previous end (widthQ - 0.5, then widthQ +
            // ScaledOffset(context, 0.1, 8d) - 0.5), so consecutive parts overlap instead of
            // meeting exactly.
            AddSegmentedPart(settings, Strings.bEY(), Strings.bvu(), Strings.bai(), up, center, 0d, widthQ, heightQ);
            AddSegmentedPart(settings, Strings.aIM(), Strings.bvT(), Strings.buE(), up, center, widthQ - 0.5,
                widthQ + ScaledOffset(context, 0.1, 8d), heightQ * 0.94);
            AddSegmentedPart(settings, Strings.bvV(), Strings.bvv(), Strings.tO(), up, center,
                widthQ + ScaledOffset(context, 0.1, 8d) - 0.5, widthQ + ScaledOffset(context, 0.3, 15d),
                ScaledOffset(context, 0.6, 30d));
            // Side branches sit 0.32 of the height below the axis and half the width toward
            // negative Y. For axis 500, height 200 and width 300 this gives sideZ 436 and side (0,
            // -150, 436).
            var sideZ = RoundToTenth(axis - 0.32 * height);
            var side = new Vector3(0d, -RoundToTenth(0.5 * width), sideZ);
            // mark is created once and passed by ref to every DrawMarkSymbol call in both loop
            // passes, so any state it holds carries over from the first branch to the second.
            // markFlag is rebuilt on each pass from that pass's flag.
            MarkContext mark = new MarkContext { Context = context };
            // Two passes draw opposite branches: the first along -UpAxis with flag false, the
            // second along UpAxis with flag true. name and title prefix the part names, so each
            // pass produces distinct identifiers.
            foreach (var (direction, name, title, code, tag, flag) in new (Vector3, string, string, string, string, bool)[]
            {
                (UpAxis * -1d, Strings.aks(), Strings.brO(), Strings.mC(), Strings.aVe(), false),
                (UpAxis, Strings.aup(), Strings.bro(), Strings.Lx(), Strings.Ty(), true)
            })
            {
                MarkFlag markFlag = new MarkFlag { UseHeight = flag };
                // C# evaluates arguments and statements left to right, so the ref mark sees the
                // DrawMarkSymbol calls in source order. Reordering arguments or statements changes
                // the sequence it observes.
                AddSegmentedPart(settings, name + Strings.bvW(), title + Strings.bvw(), Strings.bvt(), direction, side,
                    heightQ * 0.3, heightQ * 0.5 + DrawMarkSymbol(0.6, 30d, ref mark, ref markFlag),
                    DrawMarkSymbol(1.3, 12d, ref mark, ref markFlag));
                AddSegmentedPart(settings, name + Strings.bvX(), title + Strings.bvx(), Strings.tO(), direction, side,
                    heightQ * 0.5 + DrawMarkSymbol(0.1, 4d, ref mark, ref markFlag),
                    heightQ * 0.5 + DrawMarkSymbol(0.3, 14d, ref mark, ref markFlag), DrawMarkSymbol(1.5, 16d, ref mark, ref markFlag));
                // The flanged body starts 0.5 before the end of the first branch part, which uses
                // the same DrawMarkSymbol(0.6, 30d) term, so the two overlap. The trailing true is
                // passed through unchanged.
                DrawBodyWithFlanges(settings, context, name, title, code, tag, flag, direction, side,
                    heightQ * 0.5 + DrawMarkSymbol(0.6, 30d, ref mark, ref markFlag) - 0.5,
                    heightQ * 0.5 + DrawMarkSymbol(1d, 50d, ref mark, ref markFlag), true);
            }

            // The downward stack begins with a part from -0.5 to offsetQ, then one from offsetQ -
            // 0.5 to offsetQ + sizeDQ, with each new part starting 0.5 before the last one ends.
            AddSegmentedPart(settings, Strings.bVu(), Strings.bVV(), Strings.bai(), DownVector, center, -0.5, offsetQ,
                heightQ * 0.55);
            AddSegmentedPart(settings, Strings.brZ(), Strings.bty(), Strings.brZ(), DownVector, center, offsetQ - 0.5,
                offsetQ + sizeDQ, sizeCQ);
            // The ring's radius is half of sizeC. Its span is inset from the second part's span by
            // ScaledOffset(context, 0.06, 6d) at the start and ScaledOffset(context, 0.02, 2d) at
            // the end. 12 and 15d are passed as given.
            AddCircleRing(settings, Strings.bRg(), Strings.bRH(), Strings.bRh(), DownVector, center,
                RoundToTenth(0.5 * sizeC), offsetQ + ScaledOffset(context, 0.06, 6d),
                offsetQ + sizeDQ - ScaledOffset(context, 0.02, 2d), sizeCQ * 0.05, 12, 15d);
            AddSegmentedPart(settings, Strings.bri(), Strings.bSC(), Strings.bri(), DownVector, center,
                offsetQ + sizeDQ - 0.5, offsetQ + sizeDQ + sizeCQ * 0.16, sizeCQ * 0.88);
            // Sized parts are placed by plain X and Y coordinates. This one sits at Y = offset +
            // 0.45 * sizeD; for offset 100 and sizeD 40 that is 118.
            AddSizedPart(settings, Strings.bSA(), Strings.bSa(), Strings.brZ(), axisQ + sizeCQ * 0.45,
                axisQ + sizeCQ * 0.66, sizeCQ * 0.38, sizeCQ * 0.42, 0d, RoundToTenth(offset + 0.45 * sizeD));
            // These blocks start at frameQ - 0.5, so each overlaps the frame level by 0.5, and
            // they rise to a point below the axis.
            AddSizedPart(settings, Strings.bvY(), Strings.bvy(), Strings.bai(), frameQ - 0.5, axisQ - heightQ * 0.45,
                heightQ * 0.6, widthQ * 0.8, 0d, -RoundToTenth(0.5 * width));
            AddSizedPart(settings, Strings.bvZ(), Strings.bvz(), Strings.brZ(), frameQ - 0.5, axisQ - sizeCQ * 0.4,
                sizeCQ * 0.7, sizeDQ * 0.5, 0d, RoundToTenth(offset + 0.5 * sizeD));
            // These two measures are used only by the part that follows.
            var extraQ = ResolveMeasure(context, Strings.bsG());
            var extraHeightQ = ResolveMeasure(context, Strings.bRe());
            // The Y position halves offset + sizeD + 0.18 * sizeC - width. For offset 100, sizeD
            // 40, sizeC 100 and width 200 it is 0.5 * (100 + 40 + 18 - 200) = -21.
            AddSizedPart(settings, Strings.Bnh(), Strings.bUa(), Strings.tO(), 0d, frameQ, extraHeightQ, extraQ, 0d,
                RoundToTenth(0.5 * (offset + sizeD + 0.18 * sizeC - width)));
            // The caller gets whatever AddAnnotatedElement returns for these settings.
            return AddAnnotatedElement(settings, context, Strings.bWA());
        }

        /// <summary>
        /// Builds the back-scroll drawing. Two identical chains along UpAxis sit at the axis height
        /// (upper) and 0.64 of the height below it (lower), joined by a sized block. Flanged
        /// bodies, supports, a baseplate and bolts follow, and the result returns through
        /// AddAnnotatedElement. Unlike the front scroll, it also uses context.Value for the base
        /// dimensions.
        /// </summary>
        private static ChartSettings BuildBackScroll(EvaluationContext context)
        {
            var settings = new ChartSettings();
            DrawPumpFrame(settings, Strings.bWa(), Strings.bur());
            var value = context.Value;
            var axis = context.GetVariable(Strings.bRL());
            var height = context.GetVariable(Strings.btU());
            var width = context.GetVariable(Strings.bgp());
            var depth = context.GetVariable(Strings.btV());
            var sizeC = ResolveDimension(context, Strings.bRc());
            var sizeD = ResolveDimension(context, Strings.bRd());
            var axisQ = ResolveMeasure(context, Strings.bRL());
            var heightQ = ResolveMeasure(context, Strings.btU());
            var widthQ = ResolveMeasure(context, Strings.bgp());
            var depthQ = ResolveMeasure(context, Strings.btV());
            var frameQ = ResolveMeasure(context, Strings.bRf());
            var upper = new Vector3(0d, 0d, axis);
            // For axis 500 and height 200, lower is at Z 372 and middle at 436, halfway between
            // the two chains.
            var lower = new Vector3(0d, 0d, RoundToTenth(axis - 0.64 * height));
            var middle = RoundToTenth(axis - 0.32 * height);
            // The upper and lower chains differ only in names and center. They stay alike only
            // while both sets of calls are changed together.
            AddSegmentedPart(settings, Strings.bWB(), Strings.bWb(), Strings.bai(), UpAxis, upper, 0d, widthQ, heightQ);
            AddSegmentedPart(settings, Strings.bWC(), Strings.bWc(), Strings.bai(), UpAxis, lower, 0d, widthQ, heightQ);
            // This block spans from axisQ - 0.64 * heightQ up to axisQ, the same 0.64 fraction
            // that places lower, and sits at X equal to half the width.
            AddSizedPart(settings, Strings.bvg(), Strings.bvH(), Strings.bai(), axisQ - heightQ * 0.64, axisQ, widthQ,
                heightQ, RoundToTenth(0.5 * width), 0d);
            AddSegmentedPart(settings, Strings.bvh(), Strings.bvI(), Strings.bai(), UpAxis, upper, widthQ - 0.5,
                widthQ + ScaledOffset(context, 0.12, 8d), heightQ * 1.02);
            AddSegmentedPart(settings, Strings.bvi(), Strings.bvJ(), Strings.bai(), UpAxis, lower, widthQ - 0.5,
                widthQ + ScaledOffset(context, 0.12, 8d), heightQ * 1.02);
            // Each chain gets a ring of 6 at 0.42 of the height, spanning from widthQ to widthQ +
            // ScaledOffset(context, 0.2, 14d).
            AddCircleRing(settings, Strings.bWD(), Strings.bWd(), Strings.tO(), UpAxis, upper,
                RoundToTenth(0.42 * height), widthQ, widthQ + ScaledOffset(context, 0.2, 14d),
                ScaledOffset(context, 0.1, 8d), 6, 30d);
            AddCircleRing(settings, Strings.bWE(), Strings.bWe(), Strings.tO(), UpAxis, lower,
                RoundToTenth(0.42 * height), widthQ, widthQ + ScaledOffset(context, 0.2, 14d),
                ScaledOffset(context, 0.1, 8d), 6, 30d);
            // Both flanged bodies share flangeCenter on the +X side at the middle height. They
            // point in opposite directions, -DownVector with flag false and DownVector with flag
            // true.
            var flangeCenter = new Vector3(RoundToTenth(0.5 * width), 0d, middle);
            DrawBodyWithFlanges(settings, context, Strings.aks(), Strings.brO(), Strings.mC(), Strings.aVe(), false,
                DownVector * -1d, flangeCenter, heightQ * 0.35, heightQ * 0.5 + ScaledOffset(context, 0.8, 40d), false);
            DrawBodyWithFlanges(settings, context, Strings.aup(), Strings.bro(), Strings.Lx(), Strings.Ty(), true,
                DownVector, flangeCenter, heightQ * 0.35, heightQ * 0.5 + ScaledOffsetFromHeight(context, 0.8, 40d),
                false);
            AddSizedPart(settings, Strings.bUz(), Strings.buA(), Strings.bai(), frameQ - 0.5, axisQ - heightQ * 1.05,
                widthQ * 0.7, heightQ * 1.1, RoundToTenth(0.5 * width), 0d);
            AddSizedPart(settings, Strings.bWF(), Strings.bWf(), Strings.bai(), frameQ - 0.5, axisQ + heightQ * 0.6,
                depthQ, heightQ * 1.2, -RoundToTenth(0.5 * depth), 0d);
            AddSegmentedPart(settings, Strings.bWG(), Strings.bWg(), Strings.tO(), DownVector * -1d,
                new Vector3(-RoundToTenth(0.5 * depth), 0d, RoundToTenth(axis - 0.3 * height)), heightQ * 0.6 - 0.5,
                heightQ * 0.6 + ScaledOffset(context, 0.05, 4d), ScaledOffset(context, 0.2, 12d));
            // baseHeight adds 0.6 * value + 50 to depth, the same 0.6 and 50 passed to
            // ScaledOffset for baseTopQ. For depth 150 and value 100 it is 260.
            var baseHeight = RoundToTenth(depth + 0.6 * value + 50d);
            var baseTopQ = depthQ + ScaledOffset(context, 0.6, 50d);
            // This part runs from 1 below depthQ to 1 past baseTopQ, an overlap of 1 at each end
            // rather than the usual 0.5.
            AddSegmentedPart(settings, Strings.Blq(), Strings.brX(), Strings.tK(), UpAxis * -1d, upper, depthQ - 1d,
                baseTopQ + 1d, ScaledOffset(context, 0.3, 14d));
            // The support's X is -(depth + 0.3 * value + 25), midway between depth and baseHeight.
            // With depth 150 and value 100 it is -205.
            AddSizedPart(settings, Strings.bUj(), Strings.bUK(), Strings.btw(), axisQ - ScaledOffset(context, 0.5, 30d),
                axisQ + ScaledOffset(context, 0.5, 30d), ScaledOffset(context, 0.5, 40d),
                ScaledOffset(context, 1.2, 50d), -RoundToTenth(depth + 0.3 * value + 25d), 0d);
            // The baseplate receives the plain baseHeight together with the quantity baseTopQ.
            DrawBaseplate(settings, context, axis, axisQ, baseHeight, baseTopQ, frameQ);
            // The bolt offset halves width + 0.12 * value + 8 minus (baseHeight + sizeD + 0.18 *
            // sizeC). For width 200, value 100, baseHeight 260, sizeD 40 and sizeC 100 it is 0.5 *
            // (220 - 318) = -49.
            DrawFlangeBolts(settings, context,
                RoundToTenth(0.5 * (width + 0.12 * value + 8d - (baseHeight + sizeD + 0.18 * sizeC))), 0d);
            return AddAnnotatedElement(settings, context, Strings.bWH());
        }

        /// <summary>
        /// Returns null unless the text matches the first gate pattern. After that, 16 patterns are
        /// tried in order and the first match picks the label, so text matching several gets the
        /// earliest one. If none matches, the result is null. A null text makes Regex.IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        private static string ClassifyPattern(string text)
        {
            if (!Regex.IsMatch(text, Strings.bWh())) return null;
            if (Regex.IsMatch(text, Strings.bWI())) return Strings.bTQ();
            if (Regex.IsMatch(text, Strings.bWi())) return Strings.bsm();
            if (Regex.IsMatch(text, Strings.bWJ())) return Strings.bsq();
            if (Regex.IsMatch(text, Strings.bWj())) return Strings.bss();
            if (Regex.IsMatch(text, Strings.bWK())) return Strings.bsv();
            if (Regex.IsMatch(text, Strings.bWk())) return Strings.bsx();
            if (Regex.IsMatch(text, Strings.bWL())) return Strings.bTB();
            if (Regex.IsMatch(text, Strings.bWl())) return Strings.bTe();
            if (Regex.IsMatch(text, Strings.bWM())) return Strings.bTH();
            if (Regex.IsMatch(text, Strings.bWm())) return Strings.bsg();
            if (Regex.IsMatch(text, Strings.bWN())) return Strings.bTT();
            if (Regex.IsMatch(text, Strings.bWn())) return Strings.bTz();
            if (Regex.IsMatch(text, Strings.bWO())) return Strings.btE();
            if (Regex.IsMatch(text, Strings.bWo())) return Strings.btg();
            if (Regex.IsMatch(text, Strings.bWP())) return Strings.btN();
            return !Regex.IsMatch(text, Strings.bWp()) ? null : Strings.bts();
        }

        /// <summary>
        /// Registers seven catalog entries into the caller's types list. A single
        /// SecondaryGroupedEntries value is passed by ref to each AddSecondaryGroupedEntry call, so
        /// the entries accumulate in call order. Each call pairs three strings, a boolean, a tag
        /// array, a builder method and the ColumnFormula array for that entry.
        /// </summary>
        private static void BuildCatalog(List<ComponentType> types)
        {
            SecondaryGroupedEntries entries = new SecondaryGroupedEntries { Items = types };
            // The side-scroll, arm and wings entries share this array. The torso entry builds a
            // new array with Concat, so the shared array is never changed.
            var tags = new[] { Strings.bRd(), Strings.bsG(), Strings.bRe(), Strings.bRf() };
            AddSecondaryGroupedEntry(Strings.bWQ(), Strings.bWq(), Strings.bWR(), true, tags, BuildSideScroll, new ColumnFormula[]
            {
                CreateSpiralSymbol(1.3, 90d), CreateStarSymbol(2.8, 90d), CreateCircleSymbol(1.2, 50d),
                CreateHexSymbol(0.6, 25d), CreateLineSymbol(0.8, 30d),
                CreateSeries(Strings.bWr(), Strings.bWS(), CachedDelegates.Instance.ScaleBL18, Strings.q()),
                CreateSeries(Strings.bWs(), Strings.bWT(), CachedDelegates.Instance.ScaleBl24, Strings.q()),
                CreateSeries(Strings.bWt(), Strings.bWU(), CachedDelegates.Instance.ScaleBM14, Strings.q()),
                CreateArrowSymbol(2.2, 70d), CreateHatchSymbol(3.2, 120d), CreateTriangleSymbol(6.4, 280d),
                CreateZigzagSymbol(2.4, 110d), CreateWedgeSymbol(0.12, 8d)
            }, ref entries);
            // The extra tag appended here is the same key as this entry's second series.
            AddSecondaryGroupedEntry(Strings.bWu(), Strings.bWV(), Strings.bWv(), true,
                tags.Concat(new[] { Strings.bWW() }).ToArray(), BuildTorso, new ColumnFormula[]
                {
                    CreateSpiralSymbol(1.3, 90d), CreateStarSymbol(2.8, 90d), CreateCircleSymbol(1.2, 50d),
                    CreateHexSymbol(0.6, 25d), CreateLineSymbol(1.2, 50d),
                    CreateSeries(Strings.bWw(), Strings.bWX(), CachedDelegates.Instance.ScaleBm28, Strings.q()),
                    CreateSeries(Strings.bWW(), Strings.bWx(), CachedDelegates.Instance.ScaleBN4, Strings.q()),
                    CreateArrowSymbol(2.2, 70d), CreateHatchSymbol(3.2, 120d), CreateTriangleSymbol(6.4, 280d),
                    CreateZigzagSymbol(2.6, 120d), CreateWedgeSymbol(0.12, 8d)
                }, ref entries);
            // The tail entry's only tag is the key of its fourth series.
            AddSecondaryGroupedEntry(Strings.bWY(), Strings.bWy(), Strings.bWZ(), true, new[] { Strings.bWz() }, BuildTail,
                new ColumnFormula[]
                {
                    CreateSpiralSymbol(1.3, 90d), CreateStarSymbol(2.6, 80d), CreateCircleSymbol(1.1, 45d),
                    CreateHexSymbol(0.6, 25d),
                    CreateSeries(Strings.bRN(), Strings.bwA(), CachedDelegates.Instance.ScaleBn19, Strings.bwa()),
                    CreateSeries(Strings.bwB(), Strings.bwb(), CachedDelegates.Instance.ScaleBO32, Strings.q()),
                    CreateSeries(Strings.bwC(), Strings.bwc(), CachedDelegates.Instance.ScaleBo26, Strings.q()),
                    CreateSeries(Strings.bWz(), Strings.bwD(), CachedDelegates.Instance.ScaleBP28, Strings.q()),
                    CreateSeries(Strings.bWt(), Strings.bwd(), CachedDelegates.Instance.ScaleBp08, Strings.q())
                }, ref entries);
            // The face entry is the only one passed false. Its two tags are the keys of its last
            // two series, in reverse order.
            AddSecondaryGroupedEntry(Strings.bwE(), Strings.bwe(), Strings.bwF(), false,
                new[] { Strings.bRd(), Strings.bRc() }, BuildFace, new ColumnFormula[]
                {
                    CreateSeries(Strings.asr(), Strings.bwf(), CachedDelegates.Instance.ScaleBQ26, Strings.bwG()),
                    CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.ScaleBq24, Strings.q()),
                    CreateSeries(Strings.bRc(), Strings.bRD(), CachedDelegates.Instance.ScaleBR26, Strings.q()),
                    CreateSeries(Strings.bRd(), Strings.bRE(), CachedDelegates.Instance.ScaleBr2, Strings.q())
                }, ref entries);
            AddSecondaryGroupedEntry(Strings.bwg(), Strings.bwH(), Strings.bwh(), true, tags, BuildArm, new ColumnFormula[]
            {
                CreateSpiralSymbol(1.2, 80d), CreateStarSymbol(2.6, 80d), CreateCircleSymbol(1.1, 45d),
                CreateHexSymbol(0.6, 25d),
                CreateSeries(Strings.bwI(), Strings.bwi(), CachedDelegates.Instance.ScaleBS24, Strings.q()),
                CreateArrowSymbol(2.1, 65d), CreateHatchSymbol(3d, 110d), CreateTriangleSymbol(6d, 260d),
                CreateZigzagSymbol(2.2, 100d), CreateWedgeSymbol(0.12, 8d)
            }, ref entries);
            // The legs entry's tags are the key of its second series followed by one of the shared
            // tags.
            AddSecondaryGroupedEntry(Strings.bwJ(), Strings.bwj(), Strings.bwK(), true,
                new[] { Strings.bwk(), Strings.bRd() }, BuildLegs, new ColumnFormula[]
                {
                    CreateSeries(Strings.bwL(), Strings.bwl(), CachedDelegates.Instance.ScaleBs36, Strings.q()),
                    CreateSeries(Strings.bwk(), Strings.bwM(), CachedDelegates.Instance.ScaleBT8, Strings.q()),
                    CreateSeries(Strings.bJC(), Strings.bwm(), CachedDelegates.Instance.ScaleBt06, Strings.bCI()),
                    CreateSeries(Strings.bwN(), Strings.bwn(), CachedDelegates.Instance.ScaleBU1, Strings.bCI()),
                    CreateStarSymbol(2.8, 90d), CreateCircleSymbol(1.2, 50d), CreateHexSymbol(0.6, 25d),
                    CreateLineSymbol(1d, 40d), CreateArrowSymbol(2.2, 70d), CreateHatchSymbol(3.2, 120d),
                    CreateTriangleSymbol(6.4, 280d), CreateZigzagSymbol(2.4, 110d), CreateWedgeSymbol(0.12, 8d)
                }, ref entries);
            AddSecondaryGroupedEntry(Strings.bwO(), Strings.bwo(), Strings.bwP(), true, tags, BuildWings, new ColumnFormula[]
            {
                CreateSpiralSymbol(1.1, 70d),
                CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.ScaleBu24, Strings.q()),
                CreateSeries(Strings.bgp(), Strings.bsU(), CachedDelegates.Instance.ScaleBV09, Strings.q()),
                CreateHexSymbol(0.6, 22d), CreateLineSymbol(1.2, 40d), CreateArrowSymbol(2d, 55d),
                CreateHatchSymbol(3d, 100d), CreateTriangleSymbol(5.6, 240d), CreateZigzagSymbol(2d, 90d),
                CreateWedgeSymbol(0.12, 8d)
            }, ref entries);
        }

        /// <summary>
        /// Draws the frame, then four annotations in a fixed order, each with its own integer.
        /// BuildSideScroll calls it before any part is added.
        /// </summary>
        private static void AddHeader(ChartSettings settings, string name, string title)
        {
            DrawPumpFrame(settings, name, title);
            AddAnnotation(settings, Strings.bwp(), Strings.bwQ(), Strings.bwq(), 30);
            AddAnnotation(settings, Strings.bHs(), Strings.bwR(), Strings.bwr(), 70);
            AddAnnotation(settings, Strings.brd(), Strings.bwS(), Strings.bmC(), 30);
            AddAnnotation(settings, Strings.bMH(), Strings.bws(), Strings.bwT(), 60);
        }

        /// <summary>
        /// Adds the section label and a fixed tag. A third tag comparing ResolveAmount with
        /// context.Value is added only when the item found by the context name has a non-empty Hint
        /// and the amount exceeds the value by more than 1e-9, so nearly equal doubles are not
        /// tagged. Both numbers are formatted with InvariantCulture, so the text does not depend on
        /// the current culture. The same settings instance is returned.
        /// </summary>
        private static ChartSettings AppendDimensions(ChartSettings settings, EvaluationContext context, string note = null)
        {
            settings.Tags.Add(GetSectionLabel(context));
            settings.Tags.Add(Strings.bwt());
            if (FindItemByName(context.Name).Hint.Length > 0 && ResolveAmount(context) > context.Value + 1e-9)
            {
                settings.Tags.Add(Strings.bwU() + ResolveAmount(context).ToString(Strings.KP(), InvariantCulture) +
                                  Strings.bwu() + context.Value.ToString(Strings.KP(), InvariantCulture) +
                                  Strings.bwV());
            }

            // note defaults to null and is passed to AppendStatusTags unchanged.
            AppendStatusTags(settings, note);
            return settings;
        }

        /// <summary>
        /// Draws a volute at the axis along UpAxis: a body from 0 to widthQ, a collar overlapping
        /// its end by 0.5, a ring of 6 at 0.42 of the diameter, a flanged body, a small part 0.3 of
        /// the diameter below the axis, and a block down to the frame. The key parameters default
        /// to literal variable names, which apply only when a caller omits them; BuildSideScroll
        /// passes its own keys.
        /// </summary>
        private static void AddVolute(ChartSettings settings, EvaluationContext context, double axis, Quantity axisQ,
            Quantity frameQ, string diameterKey = "diametro_voluta", string widthKey = "largura_voluta")
        {
            var diameter = context.GetVariable(diameterKey);
            var width = context.GetVariable(widthKey);
            var diameterQ = ResolveMeasure(context, diameterKey);
            var widthQ = ResolveMeasure(context, widthKey);
            // flangeQ always comes from the same fixed key, whatever diameter and width keys were
            // passed.
            var flangeQ = ResolveMeasure(context, Strings.bRm());
            var center = new Vector3(0d, 0d, axis);
            AddSegmentedPart(settings, Strings.bUc(), Strings.bwv(), Strings.bai(), UpAxis, center, 0d, widthQ, diameterQ);
            AddSegmentedPart(settings, Strings.bUd(), Strings.bUZ(), Strings.bai(), UpAxis, center, widthQ - 0.5,
                widthQ + ScaledOffset(context, 0.1, 6d), diameterQ * 0.94);
            AddCircleRing(settings, Strings.bRV(), Strings.bUX(), Strings.tO(), UpAxis, center,
                RoundToTenth(0.42 * diameter), widthQ - ScaledOffset(context, 0.04, 3d),
                widthQ + ScaledOffset(context, 0.16, 10d), ScaledOffset(context, 0.08, 5d), 6, 30d);
            // The flanged body starts 0.5 inside the collar's end, at widthQ +
            // ScaledOffset(context, 0.1, 6d), and extends flangeQ beyond that end.
            DrawBodyWithFlanges(settings, context, Strings.aks(), Strings.bwW(), Strings.mC(), Strings.aVe(), false,
                UpAxis, center, widthQ + ScaledOffset(context, 0.1, 6d) - 0.5,
                widthQ + ScaledOffset(context, 0.1, 6d) + flangeQ, true);
            AddSegmentedPart(settings, Strings.aVc(), Strings.bRX(), Strings.tO(), UpAxis,
                new Vector3(0d, 0d, RoundToTenth(axis - 0.3 * diameter)), widthQ + ScaledOffset(context, 0.1, 6d) - 0.5,
                widthQ + ScaledOffset(context, 0.18, 12d), ScaledOffset(context, 0.2, 8d));
            AddSizedPart(settings, Strings.bUz(), Strings.buA(), Strings.bai(), frameQ - 0.5, axisQ - diameterQ * 0.4,
                widthQ * 0.8, diameterQ * 0.5, RoundToTenth(0.5 * width), 0d);
        }

        /// <summary>
        /// Shares the shape of the bolt-offset formula in BuildBackScroll, but uses 0.1 * value + 6
        /// and also adds the variable read here. For size 200, value 100, that variable 10,
        /// baseHeight 60, D 40 and C 100 it is 0.5 * (226 - 118) = 54.
        /// </summary>
        private static double ComputeHeight(EvaluationContext context, double size, double baseHeight) =>
            RoundToTenth(0.5 * (size + (0.1 * context.Value) + 6.0 + context.GetVariable(Strings.bRm()) -
                                (baseHeight + ResolveDimension(context, Strings.bRd()) +
                                 (0.18 * ResolveDimension(context, Strings.bRc())))));

        /// <summary>
        /// Chains three parts along direction from start. The second and third begin 0.5 before the
        /// previous end, at ScaledOffset(0.2, 10d) and ScaledOffset(0.4, 20d) past start, and the
        /// last ends at ScaledOffset(0.42, 21.5) past start.
        /// </summary>
        private static void AddCurl(ChartSettings settings, EvaluationContext context, Vector3 direction, Vector3 origin,
            Quantity start)
        {
            AddSegmentedPart(settings, Strings.bww(), Strings.bwX(), Strings.tO(), direction, origin, start - 0.5,
                start + ScaledOffset(context, 0.2, 10d), ScaledOffset(context, 0.15, 7d));
            AddSegmentedPart(settings, Strings.bMH(), Strings.bMT(), Strings.tO(), direction, origin,
                start + ScaledOffset(context, 0.2, 10d) - 0.5, start + ScaledOffset(context, 0.4, 20d),
                ScaledOffset(context, 0.9, 40d));
            AddSegmentedPart(settings, Strings.bMt(), Strings.bws(), Strings.bMH(), direction, origin,
                start + ScaledOffset(context, 0.4, 20d) - 0.5, start + ScaledOffset(context, 0.42, 21.5),
                ScaledOffset(context, 0.78, 34d));
        }

        /// <summary>
        /// Builds the side-scroll drawing. It adds a header and a volute at the axis, then a scroll
        /// box on top of the volute plus neck, with a cap, slot, two fittings, a curl, a side
        /// outlet and a flanged body. It finishes with a shaft, baseplate and bolts, and closes
        /// through AppendDimensions with a note instead of AddAnnotatedElement.
        /// </summary>
        private static ChartSettings BuildSideScroll(EvaluationContext context)
        {
            var settings = new ChartSettings();
            AddHeader(settings, Strings.buB(), Strings.bwx());
            var value = context.Value;
            var axis = context.GetVariable(Strings.bRL());
            var diameter = context.GetVariable(Strings.bRl());
            var voluteWidth = context.GetVariable(Strings.bRM());
            var neck = context.GetVariable(Strings.bwY());
            var scrollHeight = context.GetVariable(Strings.bWr());
            var scrollWidth = context.GetVariable(Strings.bWs());
            var scrollDepth = context.GetVariable(Strings.bWt());
            var axisQ = ResolveMeasure(context, Strings.bRL());
            var diameterQ = ResolveMeasure(context, Strings.bRl());
            var neckQ = ResolveMeasure(context, Strings.bwY());
            var scrollHeightQ = ResolveMeasure(context, Strings.bWr());
            var scrollWidthQ = ResolveMeasure(context, Strings.bWs());
            var scrollDepthQ = ResolveMeasure(context, Strings.bWt());
            var frameQ = ResolveMeasure(context, Strings.bRf());
            // lateral moves the scroll to half the volute width on X. top is the plain Z of the
            // box base; for axis 300, diameter 200 and neck 50 it is 450, the same sum that
            // scrollBaseQ forms in quantities.
            var lateral = RoundToTenth(0.5 * voluteWidth);
            var top = RoundToTenth(axis + 0.5 * diameter + neck);
            AddVolute(settings, context, axis, axisQ, frameQ, Strings.bRl(), Strings.bRM());
            var scrollBaseQ = axisQ + diameterQ * 0.5 + neckQ;
            // The text annotation spans from 0.4 of diameterQ above the axis, inside the volute,
            // to 0.5 past the scroll base.
            CreateTextAnnotation(settings, Strings.bwy(), Strings.bwZ(), Strings.tO(), axisQ + diameterQ * 0.4,
                scrollBaseQ + 0.5, ScaledOffsetFromHeight(context, 1.3, 12d), lateral, 0d);
            AddSizedPart(settings, Strings.bwz(), Strings.bXA(), Strings.bwp(), scrollBaseQ, scrollBaseQ + scrollHeightQ,
                scrollWidthQ, scrollDepthQ, lateral, 0d);
            // The cap starts 0.5 below the box top and is 4% wider and deeper than the box.
            AddSizedPart(settings, Strings.bXa(), Strings.bXB(), Strings.bwp(), scrollBaseQ + scrollHeightQ - 0.5,
                scrollBaseQ + scrollHeightQ + ScaledOffset(context, 0.1, 6d), scrollWidthQ * 1.04,
                scrollDepthQ * 1.04, lateral, 0d);
            // gap grows with value: value 100 gives 6. The slot's Y is then -(0.5 * scrollDepth +
            // 3 - 0.3), so -42.7 for scrollDepth 80.
            var gap = (0.04 * value) + 2.0;
            AddSizedPart(settings, Strings.bXb(), Strings.bXC(), Strings.bHs(), scrollBaseQ + scrollHeightQ * 0.45,
                scrollBaseQ + scrollHeightQ * 0.85, scrollWidthQ * 0.55, ScaledOffset(context, 0.04, 2d), lateral,
                -RoundToTenth(0.5 * scrollDepth + (0.5 * gap) - 0.3));
            // index is incremented before use, so the fittings get suffixes 1 and 2. Factors -0.22
            // and 0.22 place them symmetrically about lateral, a quarter of the scroll height
            // above top.
            var index = 0;
            foreach (var factor in new[] { -0.22, 0.22 })
            {
                index++;
                AddSegmentedPart(settings, Strings.bXc() + index.ToString(), Strings.bXD() + index.ToString(),
                    Strings.tO(), DownVector * -1d,
                    new Vector3(RoundToTenth(lateral + factor * scrollWidth), 0d, RoundToTenth(top + 0.25 * scrollHeight)),
                    scrollDepthQ * 0.5 - 0.5, scrollDepthQ * 0.5 + ScaledOffset(context, 0.06, 4d),
                    ScaledOffset(context, 0.14, 8d));
            }

            // The curl sits 0.6 of the scroll height above top and starts at half the volute-width
            // measure plus half the scroll-width measure.
            AddCurl(settings, context, UpAxis, new Vector3(0d, 0d, RoundToTenth(top + 0.6 * scrollHeight)),
                ResolveMeasure(context, Strings.bRM()) * 0.5 + scrollWidthQ * 0.5);
            // The side outlet is 0.3 of the scroll width left of lateral and extends from 0.5
            // inside half the scroll depth outward along DownVector.
            AddSegmentedPart(settings, Strings.brd(), Strings.brE(), Strings.brd(), DownVector,
                new Vector3(RoundToTenth(lateral - 0.3 * scrollWidth), 0d, RoundToTenth(top + 0.2 * scrollHeight)),
                scrollDepthQ * 0.5 - 0.5, scrollDepthQ * 0.5 + ScaledOffset(context, 0.5, 40d),
                ScaledOffset(context, 0.12, 7d));
            // The flanged body starts 0.5 below the cap's top and runs along ForwardVector from
            // (lateral, 0, 0).
            DrawBodyWithFlanges(settings, context, Strings.aup(), Strings.bXd(), Strings.Lx(), Strings.Ty(), true,
                ForwardVector, new Vector3(lateral, 0d, 0d),
                scrollBaseQ + scrollHeightQ + ScaledOffset(context, 0.1, 6d) - 0.5,
                scrollBaseQ + scrollHeightQ + ScaledOffset(context, 0.1, 6d) + ScaledOffsetFromHeight(context, 0.8, 30d),
                true);
            // baseHeight is 0.4 * value + 20 (60 for value 100), and shaftQ uses the same 0.4 and
            // 20 through ScaledOffset. The baseplate receives both, and baseHeight also feeds
            // ComputeHeight for the bolt offset.
            var baseHeight = RoundToTenth(0.4 * value + 20.0);
            var shaftQ = ScaledOffset(context, 0.4, 20d);
            DrawShaft(settings, context, axis, shaftQ);
            DrawBaseplate(settings, context, axis, axisQ, baseHeight, shaftQ, frameQ);
            DrawFlangeBolts(settings, context, ComputeHeight(context, voluteWidth, baseHeight), 0d);
            return AppendDimensions(settings, context, Strings.bXE());
        }
    }
}
