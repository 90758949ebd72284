/*
 * Builds the chart models for several shape variants from an EvaluationContext, each as a fresh
 * ChartSettings. Every Build* method reads its dimensions through ReadValue, GetVariable and
 * ScaledOffset, then appends pieces in sequence: color entries, plane and simple items laid
 * between start and end positions along an axis, sectors, series markers and tags. AddSpline,
 * AddAnnotation, AddBodyGroup, AddOpenings and AddGridLines are shared helpers that only append to
 * the settings they are given, so several builders reuse the same end-piece and cap layouts.
 * AddAnnotation skips colors already present, so repeated registrations of one color key leave one
 * entry. BindDataSources is separate: it attaches cached option-provider delegates to component
 * types looked up by name.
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
        /// Creates a sector and appends it to settings.Sectors, then returns it so callers such as
        /// AddGridLines can add extras to it. Its extent along the third coordinate runs from start
        /// to end, and its size is given by width, depth and the span. For example, start 10, end
        /// 25, width 4 and depth 3 give position {0, 0, 10} and span 15.
        /// </summary>
        private static SectorConfig AddSpline(ChartSettings settings, string name, string label, string colorKey, Quantity start, Quantity end, Quantity width, Quantity depth, double offsetX = 0.0, double offsetY = 0.0)
        {
            // The position array holds the two lateral offsets followed by the start value, so the
            // sector is anchored at its lower end.
            double[] array = new double[3] { offsetX, offsetY, start.Value };
            // The third size entry is the length end − start rather than end itself, so the shape
            // keeps the same length wherever start lies.
            SectorConfig sector = CreateShape(name, label, Resources.Strings.aTH(), colorKey, array, null, new (string, double)[3]
            {
                (Resources.Strings.BNQ(), width.Value),
                (Resources.Strings.BOk(), depth.Value),
                (Resources.Strings.BNP(), (end - start).Value)
            });
            // The range and label values are written onto the sector before it is added, so the
            // sector goes into the list already filled in.
            ResultWriter.SetRangeValues(sector, start, end);
            ResultWriter.SetLabels(sector, width, depth);
            settings.Sectors.Add(sector);
            return sector;
        }

        /// <summary>
        /// Registers a named color only when settings.Colors has no matching entry yet, so builders
        /// and helpers can call it repeatedly with the same name without creating duplicates.
        /// lineWidth defaults to 40 when not given.
        /// </summary>
        private static void AddAnnotation(ChartSettings settings, string name, string displayName, string hexValue, int lineWidth = 40)
        {
            // The filter carries the name and supplies the predicate used with Any below. The
            // match test is KindFilter.IsKind, and the new entry's Name is copied from
            // filter.Kind.
            var filter = new KindFilter();
            filter.Kind = name;
            // When an entry already matches, the call does nothing: the first registration's
            // display name, hex value and line width are kept, and later values are ignored.
            if (!settings.Colors.Any(filter.IsKind))
            {
                settings.Colors.Add(new HexColor
                {
                    Name = filter.Kind,
                    DisplayName = displayName,
                    HexValue = hexValue,
                    LineWidth = lineWidth
                });
            }
        }

        /// <summary>
        /// Adds three pieces that end at position along axis: a cover piece, a slightly wider rim,
        /// and a simple item. Their diameters come from context keys built by appending suffix, so
        /// one layout serves different sets of variables. Passing a reversed axis with the same
        /// positive position, as BuildEntranceModel does, puts the group at the opposite end.
        /// </summary>
        private static void AddBodyGroup(ChartSettings settings, EvaluationContext context, string name, string label, Vector3 axis, Quantity position, string suffix, string colorKey = "corpo")
        {
            // Both diameter keys have suffix appended, so the suffix must name variables that
            // exist in the context for every caller.
            Quantity cDiameter = ReadValue(context, Resources.Strings.bAQ() + suffix);
            Quantity rDiameter = ReadValue(context, Resources.Strings.bAr() + suffix);
            Quantity coverThickness = ReadValue(context, Resources.Strings.baR());
            // This rim depth comes from ScaledOffset and is independent of coverThickness, so the
            // rim and the cover piece can have different lengths while both end at position.
            Quantity kerbW2 = ScaledOffset(context, 0.08, 0.0);
            // The main piece spans position − coverThickness to position. For example, position 50
            // and coverThickness 8 give the range 42 to 50.
            AddPlaneItem(settings, name, label, colorKey, axis, position - coverThickness, position, cDiameter, null);
            // Its name and label are the group's values with fixed suffixes appended, keeping them
            // distinct from the main piece. The diameter is 1.06 × cDiameter, so a diameter of 20
            // becomes 21.2.
            AddPlaneItem(settings, name + Resources.Strings.blX(), label + Resources.Strings.blx(), colorKey, axis, position - kerbW2, position, cDiameter * (Quantity)1.06, null);
            // The simple item starts where the cover starts but runs 0.01 past position. With the
            // numbers above it spans 42 to 50.01, and it uses rDiameter instead of cDiameter.
            AddSimpleItem(settings, name + Resources.Strings.bBd(), label + Resources.Strings.bBE(), axis, position - coverThickness, position + (Quantity)0.01, rDiameter);
        }

        /// <summary>
        /// Sets DefaultOptionsProvider on several component types found by name in types, and sets
        /// the Template of two members on one of them. A name missing from the list makes the
        /// matching assignment depend on what FindElementByName returns in that case.
        /// </summary>
        private static void BindDataSources(List<ComponentType> types)
        {
            // ElementCollection is a value type here, since default(...) is followed by an
            // assignment to Items. It wraps the given list and is passed by ref to each lookup.
            ElementCollection elements = default(ElementCollection);
            elements.Items = types;
            // Each provider is built once and kept in a static CachedDelegates field: the ??
            // assignment reuses the stored delegate on later calls, so repeated binding attaches
            // the same delegate instance.
            FindElementByName(Resources.Strings.Sc(), ref elements).DefaultOptionsProvider = CachedDelegates.GetTagSetByVersionFunc ?? (CachedDelegates.GetTagSetByVersionFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetByVersion));
            // This type is kept in a local because three settings are applied to it: two member
            // templates and its options provider.
            ComponentType type = FindElementByName(Resources.Strings.blY(), ref elements);
            type.FindById(Resources.Strings.bAQ()).Template = Resources.Strings.bly();
            type.FindById(Resources.Strings.bAq()).Template = Resources.Strings.blZ();
            // This provider is assigned after the templates. The two steps touch different
            // properties, so their order does not affect the result.
            type.DefaultOptionsProvider = CachedDelegates.GetTagSetByVersionBFunc ?? (CachedDelegates.GetTagSetByVersionBFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetByVersionB));
            FindElementByName(Resources.Strings.blz(), ref elements).DefaultOptionsProvider = CachedDelegates.GetTagSetJoinedAFunc ?? (CachedDelegates.GetTagSetJoinedAFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetJoinedA));
            FindElementByName(Resources.Strings.bfH(), ref elements).DefaultOptionsProvider = CachedDelegates.GetTagSetJoinedBFunc ?? (CachedDelegates.GetTagSetJoinedBFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetJoinedB));
            FindElementByName(Resources.Strings.zA(), ref elements).DefaultOptionsProvider = CachedDelegates.GetTagSetJoinedCFunc ?? (CachedDelegates.GetTagSetJoinedCFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetJoinedC));
            FindElementByName(Resources.Strings.bMA(), ref elements).DefaultOptionsProvider = CachedDelegates.GetTagSetFixedAFunc ?? (CachedDelegates.GetTagSetFixedAFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetFixedA));
            FindElementByName(Resources.Strings.bMa(), ref elements).DefaultOptionsProvider = CachedDelegates.GetTagSetJoinedDFunc ?? (CachedDelegates.GetTagSetJoinedDFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetJoinedD));
            FindElementByName(Resources.Strings.zD(), ref elements).DefaultOptionsProvider = CachedDelegates.GetTagSetByKindBFunc ?? (CachedDelegates.GetTagSetByKindBFunc = new Func<EvaluationContext, string[]>(CachedDelegates.Instance.GetTagSetByKindB));
        }

        /// <summary>
        /// Lays out the symmetric end pieces shared by several builders along UpAxis, from
        /// −halfLength to +halfLength. It also adds a simple item over the full length and two end
        /// markers facing outward. bodyDiameter is used for the two plain end pieces; every other
        /// diameter comes from the context.
        /// </summary>
        private static void AddOpenings(ChartSettings settings, EvaluationContext context, double bodyDiameter)
        {
            Quantity length = ReadValue(context, Resources.Strings.asr());
            Quantity circleDiameter = ReadValue(context, Resources.Strings.baR());
            // Every span below is measured from ±halfLength. For example, a length of 100 places
            // the ends at −50 and +50.
            Quantity halfLength = length / (Quantity)2.0;
            Quantity coverDiameter = ReadValue(context, Resources.Strings.BUI());
            // rim is the thin outer band at each end. With circleDiameter c and rim r, the
            // negative end has the outer piece at −50 to −50+r and the inner piece at −50+r to
            // −50+c, which touch with no gap.
            Quantity rim = ScaledOffset(context, 0.06, 1.0);
            // This piece sits just inside the rim and ends at −halfLength + circleDiameter, where
            // the collar on the next-but-one line begins.
            AddPlaneItem(settings, Resources.Strings.bGu(), Resources.Strings.bMB(), Resources.Strings.bai(), UpAxis, (-halfLength) + rim, (-halfLength) + circleDiameter, bodyDiameter, null);
            // This is the outer rim band at the negative end. Its diameter comes from ScaledOffset
            // rather than bodyDiameter.
            AddPlaneItem(settings, Resources.Strings.bGv(), Resources.Strings.bMb(), Resources.Strings.bai(), UpAxis, -halfLength, (-halfLength) + rim, ScaledOffset(context, 1.18, 8.0), null);
            AddPlaneItem(settings, Resources.Strings.bMC(), Resources.Strings.bMc(), Resources.Strings.bai(), UpAxis, (-halfLength) + circleDiameter, (-halfLength) + circleDiameter + ScaledOffset(context, 0.12, 3.0), ScaledOffset(context, 1.28, 9.0), null);
            // The next three lines mirror the three negative-end pieces. halfLength −
            // circleDiameter to halfLength − rim mirrors −halfLength + rim to −halfLength +
            // circleDiameter.
            AddPlaneItem(settings, Resources.Strings.bGx(), Resources.Strings.bMD(), Resources.Strings.bai(), UpAxis, halfLength - circleDiameter, halfLength - rim, bodyDiameter, null);
            AddPlaneItem(settings, Resources.Strings.bMd(), Resources.Strings.bME(), Resources.Strings.bai(), UpAxis, halfLength - rim, halfLength, ScaledOffset(context, 1.18, 8.0), null);
            AddPlaneItem(settings, Resources.Strings.bMe(), Resources.Strings.bMF(), Resources.Strings.bai(), UpAxis, halfLength - circleDiameter - ScaledOffset(context, 0.12, 3.0), halfLength - circleDiameter, ScaledOffset(context, 1.28, 9.0), null);
            // The central piece fills the gap between the two inner ends, −halfLength +
            // circleDiameter to halfLength − circleDiameter, and overlaps the two collars, which
            // begin at the same points.
            AddPlaneItem(settings, Resources.Strings.zZ(), Resources.Strings.bMf(), Resources.Strings.bai(), UpAxis, (-halfLength) + circleDiameter, halfLength - circleDiameter, ScaledOffset(context, 1.15, 8.0), null);
            // The simple item runs 0.01 past both ends. With halfLength 50 it spans −50.01 to
            // 50.01 at coverDiameter.
            AddSimpleItem(settings, Resources.Strings.aTL(), Resources.Strings.bat(), UpAxis, (-halfLength) - (Quantity)0.01, halfLength + (Quantity)0.01, coverDiameter);
            // The marker sits at −halfLength along UpAxis and points along the reversed axis, so
            // each end marker faces away from the body. halfLength is passed as its last argument.
            settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), UpAxis * (-halfLength).Value, UpAxis * -1.0, halfLength));
            settings.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), UpAxis * halfLength.Value, UpAxis, halfLength));
        }

        /// <summary>
        /// Scales the first diameter variable by 0.9 before RoundToTenth. For example, a variable
        /// of 50 gives 45 going into the rounding. The result is the bodyDiameter given to
        /// AddOpenings by three of the builders.
        /// </summary>
        private static double ComputeScaledSpan(EvaluationContext context)
        {
            return RoundToTenth(0.9 * context.GetVariable(Resources.Strings.bAQ()));
        }

        /// <summary>
        /// Builds the main variant. It adds colors, the shared end pieces, a symmetric body along
        /// UpAxis, and a chain of shaft pieces along ForwardVector. Base pieces are added only when
        /// context.Code differs from one fixed value, and two tags close the settings.
        /// </summary>
        private static ChartSettings BuildMainModel(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            // The entry pair is added first, before any color or item; the trailing false is
            // passed through to AddEntryPair.
            AddEntryPair(settings, Resources.Strings.ZH(), Resources.Strings.baD(), false);
            AddAnnotation(settings, Resources.Strings.bHs(), Resources.Strings.bMG(), Resources.Strings.bMg(), 60);
            AddAnnotation(settings, Resources.Strings.bMH(), Resources.Strings.bMh(), Resources.Strings.bMI(), 50);
            // The shared openings use the rounded span from ComputeScaledSpan, not the
            // bodyDiameter read on the next line, so the two diameters can differ.
            AddOpenings(settings, context, ComputeScaledSpan(context));
            Quantity bodyDiameter = ReadValue(context, Resources.Strings.bAw());
            Quantity shaftEnd = ReadValue(context, Resources.Strings.bAx());
            Quantity shaftDiameter = ReadValue(context, Resources.Strings.bAy());
            // The three body pieces are centered on zero with symmetric spans,
            // ±ScaledOffset(context, a, b). Their diameters are 0.82, 1.0 and 1.04 × bodyDiameter,
            // so the thin band drawn last is the widest.
            AddPlaneItem(settings, Resources.Strings.bMi(), Resources.Strings.bMJ(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.85, 16.0), ScaledOffset(context, 0.85, 16.0), bodyDiameter * (Quantity)0.82, null);
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bMj(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.62, 12.0), ScaledOffset(context, 0.62, 12.0), bodyDiameter, null);
            AddPlaneItem(settings, Resources.Strings.bGS(), Resources.Strings.bGs(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.05, 1.5), ScaledOffset(context, 0.05, 1.5), bodyDiameter * (Quantity)1.04, null);
            // Along ForwardVector the pieces form a chain whose ends touch. This one runs from −A
            // to 0, where A = ScaledOffset(context, 0.68, 14.0), and the next one from −A−B to −A,
            // so they meet at −A.
            AddPlaneItem(settings, Resources.Strings.BnC(), Resources.Strings.bMK(), Resources.Strings.bai(), ForwardVector, -ScaledOffset(context, 0.68, 14.0), (Quantity)0.0, bodyDiameter * (Quantity)0.7, null);
            // The diameter comes straight from context.Value, 0.45 × Value + 8 rounded, not from
            // bodyDiameter. For Value 20 that is 17 before RoundToTenth.
            AddPlaneItem(settings, Resources.Strings.bkc(), Resources.Strings.bMk(), Resources.Strings.bai(), ForwardVector, -ScaledOffset(context, 0.68, 14.0) - ScaledOffset(context, 0.14, 5.0), -ScaledOffset(context, 0.68, 14.0), RoundToTenth(0.45 * context.Value + 8.0), null);
            // The shaft chain starts at 0. With C = ScaledOffset(context, 0.82, 15.0), the
            // sections run 0 to C, then C to shaftEnd − D, then shaftEnd − D to shaftEnd − E, then
            // shaftEnd − E to shaftEnd. A collar from ScaledOffset(context, 0.72, 12.0) to C
            // overlaps the first section.
            AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.bML(), Resources.Strings.bai(), ForwardVector, (Quantity)0.0, ScaledOffset(context, 0.82, 15.0), shaftDiameter * (Quantity)0.62, null);
            AddPlaneItem(settings, Resources.Strings.bMl(), Resources.Strings.bMM(), Resources.Strings.bai(), ForwardVector, ScaledOffset(context, 0.72, 12.0), ScaledOffset(context, 0.82, 15.0), shaftDiameter * (Quantity)1.08, null);
            // shaftEnd is read from the context while the offsets are computed. If C exceeds
            // shaftEnd − ScaledOffset(context, 0.1, 3.0), this span reverses and the items below
            // can overlap.
            AddPlaneItem(settings, Resources.Strings.bHF(), Resources.Strings.bMm(), Resources.Strings.bai(), ForwardVector, ScaledOffset(context, 0.82, 15.0), shaftEnd - ScaledOffset(context, 0.1, 3.0), shaftDiameter, null);
            AddPlaneItem(settings, Resources.Strings.bMN(), Resources.Strings.bMn(), Resources.Strings.bai(), ForwardVector, shaftEnd - ScaledOffset(context, 0.1, 3.0), shaftEnd - ScaledOffset(context, 0.04, 1.5), shaftDiameter * (Quantity)0.9, null);
            AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.bMO(), Resources.Strings.bai(), ForwardVector, shaftEnd - ScaledOffset(context, 0.04, 1.5), shaftEnd, shaftDiameter * (Quantity)0.7, null);
            // Both of the last two pieces start at shaftEnd and run past it by different offsets,
            // so they overlap rather than chain.
            AddPlaneItem(settings, Resources.Strings.bMo(), Resources.Strings.bMP(), Resources.Strings.bai(), ForwardVector, shaftEnd, shaftEnd + ScaledOffset(context, 0.06, 2.5), RoundToTenth(0.22 * context.Value + 7.0), null);
            AddPlaneItem(settings, Resources.Strings.bMp(), Resources.Strings.bMQ(), Resources.Strings.bai(), ForwardVector, shaftEnd, shaftEnd + ScaledOffset(context, 0.2, 7.0), ScaledOffset(context, 0.12, 4.0), null);
            // String inequality here compares values. When Code equals the fixed value, the four
            // base pieces are omitted and the rest of the model is unchanged.
            if (context.Code != Resources.Strings.bMq())
            {
                // The base axis is DownVector reversed, and all four spans below are positive, so
                // the base pieces lie on the side opposite DownVector.
                Vector3 baseAxis = DownVector * -1.0;
                AddPlaneItem(settings, Resources.Strings.bMR(), Resources.Strings.bMr(), Resources.Strings.bai(), baseAxis, ScaledOffset(context, 0.5, 6.0), ScaledOffset(context, 0.95, 24.0), ScaledOffset(context, 0.16, 6.0), null);
                AddPlaneItem(settings, Resources.Strings.bMS(), Resources.Strings.bMs(), Resources.Strings.bai(), baseAxis, ScaledOffset(context, 0.72, 16.0), ScaledOffset(context, 0.86, 20.0), RoundToTenth(0.22 * context.Value + 9.0), null);
                AddPlaneItem(settings, Resources.Strings.bMH(), Resources.Strings.bMT(), Resources.Strings.bMH(), baseAxis, ScaledOffset(context, 0.95, 24.0), ScaledOffset(context, 1.07, 34.0), ScaledOffset(context, 0.5, 28.0), null);
                AddPlaneItem(settings, Resources.Strings.bMt(), Resources.Strings.bMG(), Resources.Strings.bHs(), baseAxis, ScaledOffset(context, 1.07, 34.0), ScaledOffset(context, 1.07, 34.8), ScaledOffset(context, 0.43, 24.0), null);
            }
            // The tags are added after all items, so a tag never appears in settings without the
            // geometry.
            settings.Tags.Add(Resources.Strings.bMU());
            settings.Tags.Add(Resources.Strings.bHd());
            return settings;
        }

        /// <summary>
        /// Builds a side variant: the shared openings, a body trimmed to fit between them, and an
        /// arm of several sections along a diagonal axis. All arm sections share one rotation.
        /// </summary>
        private static ChartSettings BuildSideModel2(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Resources.Strings.ZH(), Resources.Strings.baD(), false);
            AddOpenings(settings, context, ComputeScaledSpan(context));
            Quantity bodyDiameter = ReadValue(context, Resources.Strings.bAw());
            Quantity armLength = ReadValue(context, Resources.Strings.bMu());
            double armDiameter = context.GetVariable(Resources.Strings.bMV());
            // halfSpan is half the length minus the circle diameter and a collar offset, so the
            // body stops where AddOpenings places its collars. For example, length 100, diameter 8
            // and offset 3 give 39.
            Quantity halfSpan = ReadValue(context, Resources.Strings.asr()) / (Quantity)2.0 - ReadValue(context, Resources.Strings.baR()) - ScaledOffset(context, 0.12, 3.0);
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.bai(), UpAxis, halfSpan * (Quantity)(-1.0), halfSpan, bodyDiameter, null);
            AddPlaneItem(settings, Resources.Strings.bMv(), Resources.Strings.bMW(), Resources.Strings.bai(), UpAxis, halfSpan * (Quantity)(-1.0), halfSpan * (Quantity)(-1.0) + ScaledOffset(context, 0.1, 2.0), bodyDiameter * (Quantity)1.06, null);
            AddPlaneItem(settings, Resources.Strings.bMw(), Resources.Strings.bMX(), Resources.Strings.bai(), UpAxis, halfSpan - ScaledOffset(context, 0.1, 2.0), halfSpan, bodyDiameter * (Quantity)1.06, null);
            // The axis (√0.5, 0, −√0.5) has unit length, because 0.5 + 0.5 = 1, so positions along
            // it match the arm lengths.
            Vector3 armAxis = new Vector3(Math.Sqrt(0.5), 0.0, -Math.Sqrt(0.5));
            // The rotation array is shared by reference by all five arm sections. Changing an
            // element after these calls would affect each section that holds it.
            double[] armRotation = new double[3] { 0.0, 135.0, 0.0 };
            AddPlaneItem(settings, Resources.Strings.bMx(), Resources.Strings.bMY(), Resources.Strings.bai(), armAxis, (Quantity)0.0, armLength, (Quantity)armDiameter, armRotation);
            // This collar ends at armLength and starts an offset before it. Its diameter is 1.12 ×
            // armDiameter rounded, so an arm of 10 gives 11.2 before rounding.
            AddPlaneItem(settings, Resources.Strings.bMy(), Resources.Strings.bMZ(), Resources.Strings.bai(), armAxis, armLength - ScaledOffset(context, 0.22, 6.0), armLength, (Quantity)RoundToTenth(1.12 * armDiameter), armRotation);
            AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.bMz(), Resources.Strings.bai(), armAxis, armLength, armLength + ScaledOffset(context, 0.14, 5.0), (Quantity)RoundToTenth(1.18 * armDiameter), armRotation);
            // The tip sections run past armLength in back-to-back offsets: 0.14/5, then 0.28/10,
            // then 0.36/13. Each section starts where the previous one ends.
            AddPlaneItem(settings, Resources.Strings.bkc(), Resources.Strings.bmA(), Resources.Strings.bai(), armAxis, armLength + ScaledOffset(context, 0.14, 5.0), armLength + ScaledOffset(context, 0.28, 10.0), RoundToTenth(0.55 * context.Value + 8.0), armRotation);
            AddPlaneItem(settings, Resources.Strings.aVc(), Resources.Strings.bma(), Resources.Strings.bai(), armAxis, armLength + ScaledOffset(context, 0.28, 10.0), armLength + ScaledOffset(context, 0.36, 13.0), (Quantity)RoundToTenth(0.2 * context.Value + 5.0), armRotation);
            settings.Tags.Add(Resources.Strings.bmB());
            settings.Tags.Add(Resources.Strings.bmb());
            return settings;
        }

        /// <summary>
        /// Builds a tower variant. Four sectors from AddSpline stack upward along the third
        /// coordinate, with plane items along ForwardVector filling the span up to and above
        /// columnEnd. Two extra colors are registered before the sectors that use their keys.
        /// </summary>
        private static ChartSettings BuildTowerModel(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Resources.Strings.Zg(), Resources.Strings.bgL(), false);
            AddAnnotation(settings, Resources.Strings.bgl(), Resources.Strings.bgM(), Resources.Strings.bmC(), 30);
            AddAnnotation(settings, Resources.Strings.aki(), Resources.Strings.bmc(), Resources.Strings.bmD(), 30);
            AddOpenings(settings, context, ComputeScaledSpan(context));
            Quantity baseDiameter = ReadValue(context, Resources.Strings.bgp());
            Quantity columnEnd = ReadValue(context, Resources.Strings.bgQ());
            Quantity headSize = ReadValue(context, Resources.Strings.bgq());
            // The base sector is centered on zero, from −S to +S with S = ScaledOffset(context,
            // 0.5, 10.0). The next sector starts at +S, so the two touch.
            AddSpline(settings, Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.bai(), -ScaledOffset(context, 0.5, 10.0), ScaledOffset(context, 0.5, 10.0), baseDiameter * (Quantity)0.8, ScaledOffset(context, 1.0, 16.0), 0.0, 0.0);
            AddSpline(settings, Resources.Strings.bmd(), Resources.Strings.bmE(), Resources.Strings.bai(), ScaledOffset(context, 0.5, 10.0), ScaledOffset(context, 0.56, 12.0), baseDiameter * (Quantity)0.7, ScaledOffset(context, 0.9, 14.0), 0.0, 0.0);
            // This plane item continues the stack where the second sector ends, at
            // ScaledOffset(context, 0.56, 12.0).
            AddPlaneItem(settings, Resources.Strings.bHF(), Resources.Strings.bme(), Resources.Strings.bai(), ForwardVector, ScaledOffset(context, 0.56, 12.0), ScaledOffset(context, 0.68, 15.0), RoundToTenth(0.75 * context.Value + 14.0), null);
            AddPlaneItem(settings, Resources.Strings.bgU(), Resources.Strings.bmF(), Resources.Strings.bai(), ForwardVector, ScaledOffset(context, 0.68, 15.0), columnEnd + ScaledOffset(context, 0.04, 2.0), ScaledOffset(context, 0.38, 8.0), null);
            // The head sector runs from ScaledOffset(context, 0.72, 17.0) to columnEnd. Its width
            // is headSize and its depth is 0.9 × headSize, for example 20 by 18.
            AddSpline(settings, Resources.Strings.bgl(), Resources.Strings.bmf(), Resources.Strings.bgl(), ScaledOffset(context, 0.72, 17.0), columnEnd, headSize, headSize * (Quantity)0.9, 0.0, 0.0);
            // The cap sector sits directly on top of the head, from columnEnd upward. It is
            // narrower, 0.55 and 0.7 of headSize.
            AddSpline(settings, Resources.Strings.bmG(), Resources.Strings.bmg(), Resources.Strings.aki(), columnEnd, columnEnd + ScaledOffset(context, 0.4, 14.0), headSize * (Quantity)0.55, headSize * (Quantity)0.7, 0.0, 0.0);
            AddPlaneItem(settings, Resources.Strings.bmH(), Resources.Strings.bmh(), Resources.Strings.aki(), ForwardVector, columnEnd + ScaledOffset(context, 0.4, 14.0), columnEnd + ScaledOffset(context, 0.52, 21.0), ScaledOffset(context, 0.25, 8.0), null);
            settings.Tags.Add(Resources.Strings.bmI());
            settings.Tags.Add(Resources.Strings.bHd());
            return settings;
        }

        /// <summary>
        /// Builds a gate variant. Instead of calling AddOpenings, it lays out the end pieces itself
        /// in one loop over both faces, using its own rim and flange diameter. It then adds the
        /// same central piece, cover item and end markers that AddOpenings would, followed by the
        /// body and shaft pieces.
        /// </summary>
        private static ChartSettings BuildGateModel(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Resources.Strings.bmi(), Resources.Strings.bgL(), false);
            AddAnnotation(settings, Resources.Strings.bmJ(), Resources.Strings.bmj(), Resources.Strings.bmK());
            AddAnnotation(settings, Resources.Strings.bHr(), Resources.Strings.bmk(), Resources.Strings.bmL(), 30);
            AddAnnotation(settings, Resources.Strings.bHs(), Resources.Strings.bml(), Resources.Strings.bHt(), 70);
            var length = ReadValue(context, Resources.Strings.asr());
            var flangeWidth = ReadValue(context, Resources.Strings.baR());
            var halfLength = length / (Quantity)2.0;
            var coverDiameter = ReadValue(context, Resources.Strings.BUI());
            // The rim is ScaledOffset(context, 0.12, 3.0), not the ScaledOffset(context, 0.06,
            // 1.0) used by AddOpenings.
            var rim = ScaledOffset(context, 0.12, 3.0);
            // The flange diameter is 0.95 × the variable before rounding. For example, 40 gives
            // 38.
            double flangeDiameter = RoundToTenth(0.95 * context.GetVariable(Resources.Strings.bAQ()));

            Quantity bodyDiameter;
            Quantity shaftDiameter;
            Quantity shaftEnd;

            // Each tuple describes one face. Sign picks the end, Letter is appended to item names
            // to keep them distinct per face, and FlangeMat is inserted into the labels.
            foreach (var face in new[]
                     {
                         (Sign: -1, Letter: Resources.Strings.yv(), FlangeMat: Resources.Strings.aVe()),
                         (Sign: 1, Letter: Resources.Strings.FQ(), FlangeMat: Resources.Strings.bHu())
                     })
            {
                var    facesign = face.Sign;
                var   typeletter   = face.Letter;
                var FlangeMat = face.FlangeMat;
                // The sign mirrors the rim band. −1 gives −halfLength to −halfLength + rim, and +1
                // gives halfLength − rim to halfLength. With halfLength 50 and rim 4, that is −50
                // to −46 or 46 to 50.
                var faceStart    = (facesign < 0) ? (-halfLength) : (halfLength - rim);
                var faceEnd   = (facesign < 0) ? ((-halfLength) + rim) : halfLength;
                AddPlaneItem(settings, Resources.Strings.bmM() + typeletter,
                         Resources.Strings.bmm() + FlangeMat + Resources.Strings.dt(), Resources.Strings.bai(), UpAxis, faceStart, faceEnd, ScaledOffset(context, 1.1, 6.0), null);
                // The flange fills the gap between the rim and flangeWidth. With flangeWidth 10
                // and the numbers above, that is −46 to −40 on the negative face, or 40 to 46 on
                // the positive face.
                AddPlaneItem(settings, Resources.Strings.bmN() + typeletter, Resources.Strings.bmn() + FlangeMat + Resources.Strings.dt(), Resources.Strings.bai(), UpAxis,
                         (facesign < 0) ? ((-halfLength) + rim) : (halfLength - flangeWidth), (facesign < 0) ? ((-halfLength) + flangeWidth) : (halfLength - rim), flangeDiameter, null);
                // The conditional binds lowest, so on the positive face the whole expression
                // (halfLength − flangeWidth) − offset is the start. The collar then lies just
                // inside the flange on either face, for example −40 to −40+o or 40−o to 40.
                AddPlaneItem(settings, Resources.Strings.bHV() + typeletter, Resources.Strings.bmO() + FlangeMat + Resources.Strings.dt(), Resources.Strings.bai(), UpAxis,
                         (facesign < 0) ? ((-halfLength) + flangeWidth) : (halfLength - flangeWidth) - ScaledOffset(context, 0.18, 4.0),
                         (facesign < 0) ? ((-halfLength) + flangeWidth) + ScaledOffset(context, 0.18, 4.0) : (halfLength - flangeWidth),
                         ScaledOffset(context, 1.15, 8.0), null);
            }

            // The central piece spans the inner flange boundaries, from −halfLength + flangeWidth
            // to halfLength − flangeWidth, and overlaps the collars that start at the same points.
            AddPlaneItem(settings, Resources.Strings.zZ(), Resources.Strings.bMf(), Resources.Strings.bai(), UpAxis, (-halfLength) + flangeWidth, halfLength - flangeWidth, ScaledOffset(context, 1.1, 10.0), null);
            AddSimpleItem(settings, Resources.Strings.aTL(), Resources.Strings.bat(), UpAxis, (-halfLength) - (Quantity)0.01, halfLength + (Quantity)0.01, coverDiameter);
            settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), UpAxis * (-halfLength).Value, UpAxis * -1.0, halfLength));
            settings.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), UpAxis * halfLength.Value, UpAxis, halfLength));
            // The body and shaft values are read only here, after the end pieces, which do not use
            // them.
            bodyDiameter = ReadValue(context, Resources.Strings.bAw());
            shaftDiameter = ReadValue(context, Resources.Strings.bHU());
            shaftEnd = ReadValue(context, Resources.Strings.BNP());
            // The body pieces are symmetric about zero. The shaft pieces along ForwardVector chain
            // from 0 up to shaftEnd and use their own color keys for the middle and tip sections.
            AddPlaneItem(settings, Resources.Strings.bmo(), Resources.Strings.bmP(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.75, 20.0), ScaledOffset(context, 0.75, 20.0), bodyDiameter * (Quantity)0.8, null);
            AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.62, 16.0), ScaledOffset(context, 0.62, 16.0), bodyDiameter, null);
            AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.bmp(), Resources.Strings.bai(), ForwardVector, (Quantity)0.0, ScaledOffset(context, 0.75, 10.0), bodyDiameter * (Quantity)0.85, null);
            AddPlaneItem(settings, Resources.Strings.bmQ(), Resources.Strings.bmq(), Resources.Strings.bai(), ForwardVector, ScaledOffset(context, 0.7, 8.0), ScaledOffset(context, 0.8, 12.0), shaftDiameter * (Quantity)1.08, null);
            AddPlaneItem(settings, Resources.Strings.bhb(), Resources.Strings.bmR(), Resources.Strings.bHr(), ForwardVector, ScaledOffset(context, 0.8, 12.0), shaftEnd - ScaledOffset(context, 0.1, 5.0), shaftDiameter, null);
            AddPlaneItem(settings, Resources.Strings.bmr(), Resources.Strings.bmS(), Resources.Strings.bmJ(), ForwardVector, ScaledOffset(context, 0.8, 12.0), ScaledOffset(context, 0.88, 16.0), shaftDiameter * (Quantity)1.03, null);
            AddPlaneItem(settings, Resources.Strings.bmJ(), Resources.Strings.bms(), Resources.Strings.bHs(), ForwardVector, shaftEnd - ScaledOffset(context, 0.1, 5.0), shaftEnd - ScaledOffset(context, 0.06, 3.0), shaftDiameter * (Quantity)0.8, null);
            AddPlaneItem(settings, Resources.Strings.bmT(), Resources.Strings.bmt(), Resources.Strings.bHr(), ForwardVector, shaftEnd - ScaledOffset(context, 0.06, 3.0), shaftEnd, shaftDiameter * (Quantity)0.3, null);
            settings.Tags.Add(Resources.Strings.bmU());
            settings.Tags.Add(Resources.Strings.bHd());
            return settings;
        }

        /// <summary>
        /// Builds a balcony variant. It has a support column in three height bands, a platform of
        /// three stacked sectors starting at height, two angled bracket sectors just below the
        /// platform, and one marker at the origin.
        /// </summary>
        private static ChartSettings BuildBalconyModel(EvaluationContext context)
        {

            ChartSettings settings = new ChartSettings();
            AddEntryPair(settings, Resources.Strings.bmu(), Resources.Strings.bmV(), false);
            AddAnnotation(settings, Resources.Strings.tO(), Resources.Strings.bmv(), Resources.Strings.bGN(), 60);
            AddAnnotation(settings, Resources.Strings.aIM(), Resources.Strings.bmW(), Resources.Strings.bmw());
            AddAnnotation(settings, Resources.Strings.BNG(), Resources.Strings.bmX(), Resources.Strings.bmC(), 30);
            Quantity width = ReadValue(context, Resources.Strings.BNQ());
            Quantity depth = ReadValue(context, Resources.Strings.BOk());
            Quantity thickness = ReadValue(context, Resources.Strings.BNP());
            Quantity height = ReadValue(context, Resources.Strings.bmx());
            // The column is split at 0.4 and 0.7 of height. For a height of 200 the bands are
            // 0–80, 80–140 and 140–200.
            AddPlaneItem(settings, Resources.Strings.aFy(), Resources.Strings.bmY(), Resources.Strings.tO(), ForwardVector, (Quantity)0.0, height * (Quantity)0.4, ScaledOffset(context, 0.55, 5.0), null);
            AddPlaneItem(settings, Resources.Strings.bmy(), Resources.Strings.bmZ(), Resources.Strings.tO(), ForwardVector, height * (Quantity)0.4, height * (Quantity)0.7, RoundToTenth(0.9 * context.Value + 12.0), null);
            AddPlaneItem(settings, Resources.Strings.bmz(), Resources.Strings.bNA(), Resources.Strings.tO(), ForwardVector, height * (Quantity)0.7, height, ScaledOffset(context, 0.75, 10.0), null);
            // The simple item starts 0.01 below zero and stops at 0.7 × height, so it covers the
            // two lower bands only.
            AddSimpleItem(settings, Resources.Strings.bNa(), Resources.Strings.bNB(), ForwardVector, (Quantity)(-0.01), height * (Quantity)0.7, ScaledOffset(context, 0.3, 2.0));
            // The first sector at height is 1.04 times the platform's width and depth and only an
            // offset thick. The main sector then runs from height to height + thickness.
            AddSpline(settings, Resources.Strings.Bnh(), Resources.Strings.bNb(), Resources.Strings.bai(), height, height + ScaledOffset(context, 0.06, 3.0), width * (Quantity)1.04, depth * (Quantity)1.04);
            AddSpline(settings, Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.bai(), height, height + thickness, width, depth);
            // The top sector begins where the main sector ends, at height + thickness. It is inset
            // to 0.94 of width and depth.
            AddSpline(settings, Resources.Strings.aIM(), Resources.Strings.bfg(), Resources.Strings.aIM(), height + thickness, height + thickness + ScaledOffset(context, 0.08, 5.0), width * (Quantity)0.94, depth * (Quantity)0.94, 0.0, 0.0);
            AddPlaneItem(settings, Resources.Strings.bMp(), Resources.Strings.bMQ(), Resources.Strings.BNG(), ForwardVector, height + thickness + ScaledOffset(context, 0.08, 5.0), height + thickness + ScaledOffset(context, 0.18, 11.0), ScaledOffset(context, 0.25, 8.0), null);
            // The two brackets differ only in name and angle, −32 and 32, so they are placed as a
            // mirrored pair.
            foreach (var item in new (string Name, double Angle)[2]
            {
                (Name: Resources.Strings.bNC(), Angle: -32.0),
                (Name: Resources.Strings.bNc(), Angle: 32.0)
            })
            {
                var bracketName = item.Name;
                var angle = item.Angle;
                // Here the first slot of the position array carries the angle, while AddSpline
                // puts an offset there. The third slot is height minus the bracket length, so each
                // bracket ends exactly at height.
                var bracket = CreateShape(bracketName, Resources.Strings.bmh(), Resources.Strings.BnL(), Resources.Strings.BNG(), new double[3] { angle, 0.0, (height - ScaledOffset(context, 0.15, 8.0)).Value }, null, new (string, double)[2]
                {
                    (Resources.Strings.BNo(), ScaledOffset(context, 0.3, 8.0).Value),
                    (Resources.Strings.BNP(), ScaledOffset(context, 0.15, 8.0).Value)
                });
                // The bracket range runs from height − ScaledOffset(context, 0.15, 8.0) to height,
                // matching the size entry. With height 200 and offset 8, that is 192 to 200.
                ResultWriter.SetRangeValues(bracket, height - ScaledOffset(context, 0.15, 8.0), height);
                ResultWriter.SetLabel(bracket, ScaledOffset(context, 0.3, 8.0));
                settings.Sectors.Add(bracket);
            }

            // The marker is at the origin and points along −Z, independent of every dimension read
            // above.
            settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), new Vector3(0.0, 0.0, 0.0), new Vector3(0.0, 0.0, -1.0)));
            settings.Tags.Add(Resources.Strings.bND());
            settings.Tags.Add(Resources.Strings.bHd());
            return settings;
        }
        /// <summary>
        /// Builds an entrance variant along UpAxis. It has two end segments outside a central bar,
        /// three thin ribs across the bar, an optional body group at each end and offset lines at
        /// both ends. Its entry is added through AddLocalizedEntry, which also receives the
        /// context.
        /// </summary>
        private static ChartSettings BuildEntranceModel(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            // Unlike the other builders, this entry goes through AddLocalizedEntry with the
            // context.
            AddLocalizedEntry(settings, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);
            Quantity halfLength = ReadValue(context, Resources.Strings.asr()) / (Quantity)2.0;
            var barWidth = ReadValue(context, Resources.Strings.bNd()) / (Quantity)2.0;
            var circleDiameter = ReadValue(context, Resources.Strings.bAQ());
            var h = ReadValue(context, Resources.Strings.bNE());
            // When Type matches, both end segments get a diameter computed from context.Value. For
            // example, Value 20 gives 1.05 × (1.35 × 20 + 6) = 34.65 before rounding. Otherwise
            // they use circleDiameter.
            if (context.Type == Resources.Strings.Bmf())
            {
                AddPlaneItem(settings, Resources.Strings.bFk(), Resources.Strings.bNe(), Resources.Strings.bai(), UpAxis, -halfLength, -barWidth, RoundToTenth(1.05 * (1.35 * context.Value + 6.0)), null);
                AddPlaneItem(settings, Resources.Strings.bNF(), Resources.Strings.bNf(), Resources.Strings.bai(), UpAxis, barWidth, halfLength, RoundToTenth(1.05 * (1.35 * context.Value + 6.0)), null);
            }
            else
            {
                AddPlaneItem(settings, Resources.Strings.bFk(), Resources.Strings.bNe(), Resources.Strings.bai(), UpAxis, -halfLength, -barWidth, circleDiameter, null);
                AddPlaneItem(settings, Resources.Strings.bNF(), Resources.Strings.bNf(), Resources.Strings.bai(), UpAxis, barWidth, halfLength, circleDiameter, null);
            }
            // The two collars beside the bar differ: the negative side is 0.1/3 wide at 0.84 × h,
            // and the positive side is 0.14/4 wide at 0.88 × h.
            AddPlaneItem(settings, Resources.Strings.bNG(), Resources.Strings.bNg(), Resources.Strings.bai(), UpAxis, -barWidth - ScaledOffset(context, 0.1, 3.0), -barWidth, h * (Quantity)0.84, null);
            AddPlaneItem(settings, Resources.Strings.bNH(), Resources.Strings.bNh(), Resources.Strings.bai(), UpAxis, barWidth, barWidth + ScaledOffset(context, 0.14, 4.0), h * (Quantity)0.88, null);
            AddPlaneItem(settings, Resources.Strings.BnW(), Resources.Strings.bNI(), Resources.Strings.bai(), UpAxis, -barWidth, barWidth, h, null);
            // index is incremented before it is used, so the ribs are numbered 1, 2 and 3.
            var index = 0;
            foreach (double num in new double[3] { -0.62, 0.0, 0.62 })
            {
                // Ribs are centered at −0.62, 0 and 0.62 times barWidth, which is already half the
                // read width. With barWidth 30 the centers are −18.6, 0 and 18.6.
                Quantity ribCenter = barWidth * (Quantity)num;
                Quantity ribHalfWidth = ScaledOffset(context, 0.03, 0.8);
                // Each rib spans center ± ScaledOffset(context, 0.03, 0.8). At 1.05 × h, it is
                // taller than the bar it crosses.
                index++;
                AddPlaneItem(settings, Resources.Strings.bNi() + index.ToString(), Resources.Strings.bNJ() + index.ToString(), Resources.Strings.bai(), UpAxis, ribCenter - ribHalfWidth, ribCenter + ribHalfWidth, h * (Quantity)1.05, null);
            }
            // The cover runs exactly −halfLength to halfLength, without the 0.01 overhang used in
            // AddOpenings.
            AddSimpleItem(settings, Resources.Strings.bEQ(), Resources.Strings.ben(), UpAxis, -halfLength, halfLength, ReadValue(context, Resources.Strings.BUI()));
            // The body groups are added only when IsKindMatch is true. One uses the reversed axis,
            // so with the same halfLength they sit at opposite ends.
            if (IsKindMatch(context))
            {
                AddBodyGroup(settings, context, Resources.Strings.bNj(), Resources.Strings.bNK(), UpAxis * -1.0, halfLength, Resources.Strings.q(), Resources.Strings.bai());
                AddBodyGroup(settings, context, Resources.Strings.bNk(), Resources.Strings.bNL(), UpAxis, halfLength, Resources.Strings.q(), Resources.Strings.bai());
            }
            // Both ends get offset lines at ±halfLength along X, pointing outward, built from the
            // same context.
            settings.Series.Add(CreateOffsetLine(Resources.Strings.baU(), Resources.Strings.q(), context, new Vector3((-halfLength).Value, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), halfLength));
            settings.Series.Add(CreateOffsetLine(Resources.Strings.bBF(), Resources.Strings.q(), context, new Vector3(halfLength.Value, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), halfLength));
            // The tag uses the same Type test as the end-segment choice, so the tag and the
            // Value-based diameters appear together.
            if (context.Type == Resources.Strings.Bmf())
            {
                settings.Tags.Add(Resources.Strings.bHd());
            }
            return settings;
        }

        /// <summary>
        /// Builds a stair variant from a tier found for the context. The tier supplies two colors
        /// and label text, and its IsVisible flag chooses between two outlet layouts. It also picks
        /// a marker or an offset line for the outlet series.
        /// </summary>
        private static ChartSettings BuildStairModel(EvaluationContext context)
        {
            ChartSettings settings = new ChartSettings();
            LabelSource tier = FindTier(context);
            // These two colors are added directly, without AddAnnotation's existence check. Their
            // display name and hex value come from the tier's Code/Category and Title/Note.
            List<HexColor> intervention = settings.Colors;
            var item = new HexColor
            {
                Name = Resources.Strings.bai(),
                DisplayName = tier.Code,
                HexValue = tier.Category,
                LineWidth = 70
            };
            intervention.Add(item);
            List<HexColor> intervention2 = settings.Colors;
            var item2 = new HexColor
            {
                Name = Resources.Strings.bNl(),
                DisplayName = tier.Title,
                HexValue = tier.Note,
                LineWidth = 70
            };
            intervention2.Add(item2);
            // The inlet runs from −halfLength to just below zero. The two transition pieces around
            // zero use averaged diameters.
            Quantity halfLength = ReadValue(context, Resources.Strings.asr()) / (Quantity)2.0;
            Quantity numCoverage = ReadValue(context, Resources.Strings.baR());
            Quantity inletDiameter = ReadValue(context, Resources.Strings.bAQ());
            Quantity outletDiameter = ReadValue(context, Resources.Strings.bAq());
            AddPlaneItem(settings, Resources.Strings.bNM(), Resources.Strings.bNm() + tier.Code + Resources.Strings.dt(), Resources.Strings.bai(), UpAxis, -halfLength, -ScaledOffset(context, 0.12, 2.0),
                     inletDiameter, null);
            // This transition piece uses the mean of the two diameters. For example, inlet 40 and
            // outlet 20 give 30.
            AddPlaneItem(settings, Resources.Strings.beb(), Resources.Strings.bNN(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.12, 2.0), (Quantity)0.0, (inletDiameter + outletDiameter) * (Quantity)0.5, null);
            // This band is centered on zero at 0.56 × the sum. For the same numbers that is 33.6.
            AddPlaneItem(settings, Resources.Strings.bIR(), Resources.Strings.bNn(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.04, 1.0), ScaledOffset(context, 0.04, 1.0),
                     (inletDiameter + outletDiameter) * (Quantity)0.56, null);

            // The visible layout ends at halfLength with a short cap. The other layout fills 0 to
            // halfLength at outletDiameter and adds a body group with its own suffix.
            if (tier.IsVisible)
            {
                // The diameter is computed from ResolveAmount rather than context.Value. For an
                // amount of 20 it is 1.02 × 33 = 33.66 before rounding.
                AddPlaneItem(settings, Resources.Strings.bNO(), Resources.Strings.bNo(), Resources.Strings.bai(), UpAxis, (Quantity)0.0, halfLength - ScaledOffset(context, 0.08, 2.0), RoundToTenth(1.02 * (1.35 * ResolveAmount(context) + 6.0)), null);
                AddPlaneItem(settings, Resources.Strings.bNP(), Resources.Strings.bNp() + tier.Title + Resources.Strings.dt(), Resources.Strings.bNl(), UpAxis, halfLength - ScaledOffset(context, 0.08, 2.0), halfLength, ReadValue(context, Resources.Strings.bNQ()) * (Quantity)1.22, null);
                AddSimpleItem(settings, Resources.Strings.bNq(), Resources.Strings.bNR(), UpAxis, halfLength - numCoverage, halfLength + (Quantity)0.01, ReadValue(context, Resources.Strings.bNQ()));
            }
            else
            {
                // The label embeds tier.Title, and the color key is the second tier color added
                // above.
                AddPlaneItem(settings, Resources.Strings.bNO(), Resources.Strings.bNr() + tier.Title + Resources.Strings.dt(), Resources.Strings.bNl(), UpAxis, (Quantity)0.0, halfLength, outletDiameter, null);
                AddPlaneItem(settings, Resources.Strings.bNS(), Resources.Strings.bNs(), Resources.Strings.bNl(), UpAxis, (Quantity)0.0, ScaledOffset(context, 0.08, 2.0), outletDiameter * (Quantity)1.08, null);
                AddBodyGroup(settings, context, Resources.Strings.bNT(), Resources.Strings.bNt(), UpAxis, halfLength, Resources.Strings.bdI(), Resources.Strings.bNl());
            }
            AddSimpleItem(settings, Resources.Strings.bEQ(), Resources.Strings.ben(), UpAxis, -halfLength, halfLength, ReadValue(context, Resources.Strings.BUI()));
            // The inlet body group is added in both layouts. It uses the reversed axis so that it
            // sits at −halfLength.
            AddBodyGroup(settings, context, Resources.Strings.bNU(), Resources.Strings.bNu(), UpAxis * -1.0, halfLength, Resources.Strings.q(), Resources.Strings.bai());
            settings.Series.Add(CreateOffsetLine(Resources.Strings.baU(), Resources.Strings.q(), context, new Vector3((-halfLength).Value, 0.0, 0.0), new Vector3(-1.0, 0.0, 0.0), halfLength));
            // A visible tier gets a marker at +halfLength; otherwise it gets an offset line. Both
            // face +X.
            SeriesConfig outletSeries = (tier.IsVisible ? CreateMarker(Resources.Strings.bBF(), Resources.Strings.q(), new Vector3(halfLength.Value, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), halfLength) : CreateOffsetLine(Resources.Strings.bBF(), Resources.Strings.q(), context, new Vector3(halfLength.Value, 0.0, 0.0), new Vector3(1.0, 0.0, 0.0), halfLength));
            // IsFilled is set after the choice, so it applies to whichever series was created.
            outletSeries.IsFilled = true;
            settings.Series.Add(outletSeries);
            if (tier.IsVisible)
            {
                settings.Tags.Add(Resources.Strings.bHd());
            }
            return settings;
        }

        /// <summary>
        /// Registers one color, then adds six sectors spread across the lateral offset. All six
        /// share start, length and width and differ only in offsetY.
        /// </summary>
        private static void AddGridLines(ChartSettings settings, Quantity start, Quantity length, Quantity diameter)
        {
            // The color is registered once before the loop, and every grid sector uses its key.
            AddAnnotation(settings, Resources.Strings.bNV(), Resources.Strings.bNv(), Resources.Strings.bNW(), 50);
            var i = 0;
            // The offsets step by 10 from −25 to 25, symmetric about zero. The counter numbers the
            // names 1 to 6.
            foreach (double num in new double[6] { -25.0, -15.0, -5.0, 5.0, 15.0, 25.0 })
            {
                i++;
                // AddSpline returns the sector, so an extra entry can be set on it directly after
                // it has been added to settings. Each sector has depth 4 and width 0.68 ×
                // diameter, for example 13.6 for a diameter of 20.
                AddSpline(settings, Resources.Strings.bbi() + i.ToString(), Resources.Strings.bNw() + i.ToString(), Resources.Strings.bNV(), start, start + length, diameter * (Quantity)0.68, (Quantity)4.0, 0.0, num).Extras[Resources.Strings.BVI()] = Resources.Strings.bbD();
            }
        }
    }
}
