/*
 * Builds chart geometry into a ChartSettings. Three drawing routines add sized parts: a section
 * with end flanges, hub, bolts, plate and ring; a pair of offset blades; and a panel pair with a
 * stepped stack. Each part is sized through a Price delegate that takes a coefficient and a
 * constant. One registration routine assigns resolver delegates, including the builders here, to
 * component types found by title. Each builder reads measures from an EvaluationContext, lays
 * plane, radial and simple items along an axis between signed positions, and finishes with series
 * markers and status tags. Positions passed as raw doubles go through RoundToTenth.
 */
using System;
using System.Collections.Generic;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Adds a section to settings: a main segmented part with a flange at each end, then hub,
        /// plate, four bolts, two posts, a curved plate, a ring sector and two crossed curves,
        /// stacked along offsetDirection. Every part is passed to pricer.Tag. Optional flange
        /// arguments override the measured defaults.
        /// </summary>
        internal static void DrawFullSection(
            ChartSettings settings,
            EvaluationContext context,
            bool useAlternate,
            string name,
            string label,
            Vector3 axis,
            Vector3 offsetDirection,
            Vector3 position,
            Quantity baseSize,
            Quantity start,
            Quantity end,
            string material,
            Quantity? flangeSize = null,
            Quantity? flangeThickness = null)
        {
            // Every property is assigned before the first measure call, because Price and the
            // PriceWith helpers read them from this same instance.
            Pricer pricer = new Pricer();
            pricer.UseAlternate = useAlternate;
            pricer.Market = context;
            pricer.TagName = material;
            pricer.Upper = position;
            pricer.Middle = axis;
            pricer.Spread = offsetDirection;
            pricer.Source = settings;
            pricer.Base = baseSize;
            // The delegate is bound to the pricer instance, so the Lower assignment on the next
            // line is still seen by every later call.
            Func<double, double, Quantity> measure = pricer.Price;
            pricer.Lower = UpAxis;

            // Removes the component of position along axis. This is a true projection only when
            // axis has unit length; for example (3,4,5) with axis (0,0,1) gives (3,4,0).
            Vector3 basePoint = position - axis * position.Dot(axis);
            Quantity mainSize = measure(1.45, 20d);
            // A null argument falls back to the measured default, so callers can fix either flange
            // value independently.
            Quantity flange = flangeSize ?? measure(1.9, 40d);
            Quantity thickness = flangeThickness ?? measure(0.12, 6d);

            // The main part spans start to end at mainSize. The next two calls lay flanges of
            // width thickness flush inside each end, at [start, start+thickness] and
            // [end-thickness, end].
            pricer.Tag(AddSegmentedPart(settings, name, label + Resources.Strings.CBO(), Resources.Strings.ZZ(), axis, basePoint, start, end, mainSize));
            pricer.Tag(AddSegmentedPart(settings, name + Resources.Strings.CBo(), label + Resources.Strings.CBP(), Resources.Strings.ZZ(), axis, basePoint, start, start + thickness, flange));
            pricer.Tag(AddSegmentedPart(settings, name + Resources.Strings.CBp(), label + Resources.Strings.CBQ(), Resources.Strings.ZZ(), axis, basePoint, end - thickness, end, flange));

            // Levels stack outward: hubLevel is half the main size plus a measured gap, the hub is
            // hubHeight tall, and the plate sits a further measured gap above the hub top.
            Quantity hubLevel = mainSize * (Quantity)0.5 + measure(0.35, 10d);
            Quantity hubHeight = measure(0.1, 6d);
            Quantity plateSize = measure(1.6, 32d);
            Quantity plateLevel = hubLevel + hubHeight + measure(0.4, 14d);
            Quantity plateThickness = measure(0.1, 5d);
            Quantity ringHeight = measure(0.14, 8d);
            Quantity ringSize = measure(1.8, 50d);
            // Bolts sit at ±0.29 of the plate size on both offsets; a plate of 40 puts them at
            // (±11.6, ±11.6).
            double plateValue = plateSize.Value;
            double boltOffset = 0.29 * plateValue;

            // The length leaves out both flange thicknesses plus 2 more units. With start 0, end
            // 100 and thickness 6 it is 100-0-12-2 = 86.
            pricer.PriceWithShift(name + Resources.Strings.CBq(), label + Resources.Strings.CBR(), Resources.Strings.ZZ(), mainSize * (Quantity)0.25, hubLevel + (Quantity)0.5, end - start - thickness * (Quantity)2d - (Quantity)2d, 0d, 0d);
            pricer.PriceWithShift(name + Resources.Strings.CBr(), label + Resources.Strings.CBS(), Resources.Strings.ZZ(), hubLevel, hubLevel + hubHeight, plateSize, 0d, 0d);

            // Corners run (−,−), (+,−), (+,+), (−,+). The name suffix is picked from the sign of
            // each offset, so the four bolts get distinct names. Each bolt starts 0.5 below the
            // hub top so it overlaps the hub.
            foreach (var (offsetX, offsetY) in new[] { (-boltOffset, -boltOffset), (boltOffset, -boltOffset), (boltOffset, boltOffset), (-boltOffset, boltOffset) })
            {
                pricer.PriceWithShift(
                    name + Resources.Strings.CBs() + (offsetX < 0d ? Resources.Strings.aEd() : Resources.Strings.aEe()) + (offsetY < 0d ? Resources.Strings.Ff() : Resources.Strings.Di()),
                    label + Resources.Strings.CBT(), Resources.Strings.tO(),
                    hubLevel + hubHeight - (Quantity)0.5, hubLevel + hubHeight + measure(0.12, 6d), measure(0.14, 6d), offsetX, offsetY);
            }

            // Two posts at ±0.3 of the plate size on the first offset only. Each runs from 0.5
            // below the hub top to 0.5 above the plate level, bridging the gap between them.
            foreach (double shift in new[] { -0.3 * plateValue, 0.3 * plateValue })
            {
                pricer.PriceWithShift(
                    name + Resources.Strings.CBt() + (shift < 0d ? Resources.Strings.aEd() : Resources.Strings.aEe()),
                    label + Resources.Strings.CBU(), Resources.Strings.ZZ(),
                    hubLevel + hubHeight - (Quantity)0.5, plateLevel + (Quantity)0.5, measure(0.2, 8d), shift, 0d);
            }

            pricer.PriceWithCurve(name + Resources.Strings.CBu(), label + Resources.Strings.CBV(), Resources.Strings.ZZ(), plateLevel, plateLevel + plateThickness, plateSize * (Quantity)0.66, measure(0.3, 10d));

            // ringLevel is the ring's centre: plate top, plus a measured gap, plus half the ring
            // height.
            Quantity ringLevel = plateLevel + plateThickness + measure(0.14, 10d) + ringHeight * (Quantity)0.5;
            pricer.PriceWithShift(name + Resources.Strings.CBv(), label + Resources.Strings.CBW(), Resources.Strings.tO(), mainSize * (Quantity)0.3, ringLevel + ringHeight * (Quantity)0.5 + measure(0.1, 6d), measure(0.16, 6d), 0d, 0d);

            double outerValue = ringSize.Value;
            double ringValue = ringHeight.Value;
            // The centre is placed with raw doubles, not through the pricer, because CreateShape
            // takes a coordinate array and Euler angles built from offsetDirection.
            Vector3 ringCenter = position + offsetDirection * ringLevel.Value;
            // The three shape values are rounded outer size minus ring height, the ring height,
            // and a full 360. A ring size of 50 and height of 8 give 42, 8 and 360.
            SectorConfig ring = CreateShape(
                name + Resources.Strings.CBw(), label + Resources.Strings.CBX(), Resources.Strings.BTT(), Resources.Strings.Bnt(),
                ToDoubleArray(ringCenter), ToEulerAngles(offsetDirection),
                new (string, double)[]
                {
                    (Resources.Strings.BUl(), RoundToTenth(outerValue - ringValue)),
                    (Resources.Strings.BUM(), RoundToTenth(ringValue)),
                    (Resources.Strings.Tw(), 360d)
                });
            // CreateShape does not add the sector itself. The tagged result is added to
            // settings.Sectors explicitly.
            settings.Sectors.Add(pricer.Tag(ring));

            pricer.PriceWithShift(name + Resources.Strings.CBx(), label + Resources.Strings.CBY(), Resources.Strings.Bnt(), ringLevel - ringHeight * (Quantity)0.5, ringLevel + ringHeight * (Quantity)0.5, measure(0.4, 14d), 0d, 0d);

            // The two curves share a level band of ±0.25 rib size around the ring centre. Their
            // two size arguments are swapped, so one is long in each direction, each 0.5 longer
            // than ring size minus ring height.
            Quantity ribSize = measure(0.1, 6d);
            pricer.PriceWithCurve(name + Resources.Strings.CBy(), label + Resources.Strings.CBZ(), Resources.Strings.Bnt(), ringLevel - ribSize * (Quantity)0.25, ringLevel + ribSize * (Quantity)0.25, ringSize - ringHeight + (Quantity)0.5, ribSize);
            pricer.PriceWithCurve(name + Resources.Strings.CBz(), label + Resources.Strings.CbA(), Resources.Strings.Bnt(), ringLevel - ribSize * (Quantity)0.25, ringLevel + ribSize * (Quantity)0.25, ribSize, ringSize - ringHeight + (Quantity)0.5);
        }

        /// <summary>
        /// Adds two blades around a centre, one toward direction and one toward UpAxis, each
        /// projected onto the plane normal to axis. Each spans a short band around position,
        /// shifted to one side by inward.
        /// </summary>
        internal static void DrawRotorSet(
            ChartSettings settings,
            EvaluationContext context,
            bool useAlternate,
            string name,
            string label,
            Vector3 axis,
            Vector3 center,
            Quantity position,
            bool inward,
            Vector3 direction,
            string material,
            Quantity? flangeSize = null,
            Quantity? flangeThickness = null)
        {
            // Only UseAlternate and Market are set here, unlike the section routine's pricer.
            AlternatePricer pricer = new AlternatePricer();
            pricer.UseAlternate = useAlternate;
            pricer.Market = context;
            Func<double, double, Quantity> measure = pricer.Price;

            double ratio = 0.41;
            Quantity flange = flangeSize ?? measure(1.9, 40d);
            // Blade distance from centre is 0.41 of the flange size; a flange of 40 gives 16.4.
            double radius = ratio * flange.Value;
            Quantity thickness = flangeThickness ?? measure(0.12, 6d);
            Quantity offset = thickness;
            Quantity clearance = measure(0.1, 5d);
            Quantity bladeSize = measure(0.14, 6d);
            // offset equals thickness, so the band is 2·thickness + clearance wide either way,
            // with the clearance on the side chosen by inward. At position 100, thickness 6 and
            // clearance 5, inward gives 94..111 and outward gives 89..106.
            Quantity from = inward ? position - offset : position - thickness - clearance;
            Quantity to = inward ? position + thickness + clearance : position + offset;

            int index = 0;
            foreach (Vector3 spoke in new[] { direction, UpAxis })
            {
                Vector3 point = center + spoke * radius;
                // Subtracts the axis component from each coordinate, then rounds each to a tenth
                // so the blade positions land on a tenth grid.
                Vector3 projected = new Vector3(
                    RoundToTenth(point.X - axis.X * point.Dot(axis)),
                    RoundToTenth(point.Y - axis.Y * point.Dot(axis)),
                    RoundToTenth(point.Z - axis.Z * point.Dot(axis)));
                // Incremented before use, so the blade names end in 1 and 2.
                index++;
                SectorConfig blade = AddSegmentedPart(settings, name + Resources.Strings.S() + index.ToString(), label + Resources.Strings.Cba(), Resources.Strings.tO(), axis, projected, from, to, bladeSize);
                // Tagging is skipped for a null material. The section routine tags every part
                // regardless.
                if (material != null)
                {
                    TagShape(blade, material);
                }
            }
        }

        /// <summary>
        /// Adds an untagged panel pair along ForwardVector. It repeats the section's main part and
        /// flanges, hangs hub, plate and four bolts along DownVector at level, then adds a bar and
        /// a base with three narrowing steps.
        /// </summary>
        internal static void DrawPanelPair(
            ChartSettings settings,
            EvaluationContext context,
            bool useAlternate,
            string name,
            string label,
            Vector3 position,
            Quantity level,
            Quantity start,
            Quantity end,
            Quantity height)
        {
            AlternatePricer2 pricer = new AlternatePricer2();
            pricer.UseAlternate = useAlternate;
            pricer.Market = context;
            Func<double, double, Quantity> measure = pricer.Price;

            Vector3 direction = ForwardVector;
            // Dropping Z puts the main run in the Z = 0 plane, and sidePoint below drops Y for the
            // hanging parts.
            Vector3 basePoint = new Vector3(position.X, position.Y, 0d);
            Quantity mainSize = measure(1.45, 20d);
            Quantity flange = measure(1.9, 40d);
            Quantity thickness = measure(0.12, 6d);
            // Half of the main size, computed directly as a double from the same 1.45 and 20
            // passed to measure for mainSize. It is used to offset Y positions. amount repeats the
            // same alternate-or-value selection.
            double halfMain = 0.5 * (1.45 * (pricer.UseAlternate ? ResolveAmount(pricer.Market) : pricer.Market.Value) + 20d);
            double amount = pricer.UseAlternate ? ResolveAmount(pricer.Market) : pricer.Market.Value;

            AddSegmentedPart(settings, name, label + Resources.Strings.CBO(), Resources.Strings.ZZ(), direction, basePoint, start, end, mainSize);
            AddSegmentedPart(settings, name + Resources.Strings.CBo(), label + Resources.Strings.CBP(), Resources.Strings.ZZ(), direction, basePoint, start, start + thickness, flange);
            AddSegmentedPart(settings, name + Resources.Strings.CBp(), label + Resources.Strings.CBQ(), Resources.Strings.ZZ(), direction, basePoint, end - thickness, end, flange);

            Quantity hubLevel = mainSize * (Quantity)0.5 + measure(0.3, 10d);
            Quantity hubHeight = measure(0.1, 6d);
            Quantity plateSize = measure(1.45, 28d);
            Vector3 sidePoint = new Vector3(position.X, 0d, position.Z);
            AddSegmentedPart(settings, name + Resources.Strings.CBq(), label + Resources.Strings.CbB(), Resources.Strings.ZZ(), DownVector, sidePoint, level + mainSize * (Quantity)0.25, level + hubLevel + (Quantity)0.5, end - start - thickness * (Quantity)2d - (Quantity)2d);
            AddSegmentedPart(settings, name + Resources.Strings.bfM(), label + Resources.Strings.Cbb(), Resources.Strings.ZZ(), DownVector, sidePoint, level + hubLevel, level + hubLevel + hubHeight, plateSize);

            // Bolt spacing uses 1.45·amount + 28, the same coefficients passed for plateSize. An
            // amount of 10 gives 0.29 × 42.5 = 12.325.
            double boltOffset = 0.29 * (1.45 * amount + 28d);
            // Bolts are offset in the X–Z plane with Y = 0, and each coordinate is rounded to a
            // tenth.
            foreach (var (offsetX, offsetZ) in new[] { (-boltOffset, -boltOffset), (boltOffset, -boltOffset), (boltOffset, boltOffset), (-boltOffset, boltOffset) })
            {
                AddSegmentedPart(
                    settings,
                    name + Resources.Strings.CbC() + (offsetX < 0d ? Resources.Strings.aEd() : Resources.Strings.aEe()) + (offsetZ < 0d ? Resources.Strings.Ff() : Resources.Strings.Di()),
                    label + Resources.Strings.Cbc(), Resources.Strings.tO(), DownVector,
                    new Vector3(RoundToTenth(position.X + offsetX), 0d, RoundToTenth(position.Z + offsetZ)),
                    level + hubLevel + hubHeight - (Quantity)0.5, level + hubLevel + hubHeight + measure(0.12, 6d), measure(0.14, 6d));
            }

            // The bar is centred 18% of height above position.Z, so height 100 with Z 0 puts it at
            // 18. It extends half of measure(0.3, 10) each way.
            Quantity barCenter = Quantity.FromNumber(RoundToTenth(position.Z + 0.18 * height.Value));
            Quantity halfBar = measure(0.3, 10d) * (Quantity)0.5;
            // The last two arguments are X and Y. X moves by 0.4 of the main size plus a measured
            // margin, and Y moves by a tenth of halfMain.
            AddSizedPart(settings, name + Resources.Strings.bJY(), label + Resources.Strings.CbD(), Resources.Strings.ZZ(),
                barCenter - halfBar, barCenter + halfBar, mainSize * (Quantity)0.2 + measure(0.25, 8d), measure(0.3, 10d),
                RoundToTenth(position.X + mainSize.Value * 0.4 + measure(0.125, 4d).Value), RoundToTenth(position.Y + 0.1 * halfMain));

            // Usable height leaves out both flange thicknesses and 3 units of clearance at each
            // end, matching the 3-unit shift of stackStart.
            Quantity available = height - thickness * (Quantity)2d - (Quantity)6d;
            Quantity stackStart = start + thickness + (Quantity)3d;
            // The base takes 55% and the three steps take 15% each, so the stack fills exactly the
            // available height. With height 100 and thickness 6, available is 82: the base is 45.1
            // and each step is 12.3.
            Quantity stackBase = available * (Quantity)0.55;
            Quantity stepSize = measure(0.16, 6d);
            Quantity stepHeight = available * (Quantity)0.15;
            // Y is set one unit beyond half the main size, so the stack clears the main part.
            double stackY = RoundToTenth(position.Y - halfMain - 1d);
            AddSizedPart(settings, name + Resources.Strings.Cbd(), label + Resources.Strings.CbE(), Resources.Strings.Bnt(), stackStart, stackStart + stackBase, stepSize, Quantity.FromNumber(3d), position.X, stackY);
            // Step widths are stepSize × 3, 2 and 1, narrowing upward. Names are numbered 2 to 4,
            // with the base taking the unnumbered name, and labels are numbered 1 to 3.
            for (int step = 0; step < 3; step++)
            {
                AddSizedPart(settings,
                    name + Resources.Strings.Cbe() + (step + 2).ToString(),
                    label + Resources.Strings.CbF() + (step + 1).ToString() + Resources.Strings.dt(),
                    Resources.Strings.Bnt(),
                    stackStart + stackBase + stepHeight * (Quantity)(double)step,
                    stackStart + stackBase + stepHeight * (Quantity)(double)(step + 1),
                    stepSize * (Quantity)(3d - step), Quantity.FromNumber(3d), position.X, stackY);
            }
        }

        /// <summary>
        /// Assigns resolver and options delegates to component types in types, found by title
        /// through a ref scope wrapper over the list. The second and third lookups share a title,
        /// so both delegates land on the same first match.
        /// </summary>
        private static void RegisterFactories(List<ComponentType> types)
        {
            TitleEntries scope = new TitleEntries { Items = types };
            FindFirstByTitle(Resources.Strings.bDT(), ref scope).Resolver = CachedDelegates.Instance.CalcBf90;
            FindFirstByTitle(Resources.Strings.bDt(), ref scope).Resolver = CachedDelegates.Instance.CalcBG45;
            FindFirstByTitle(Resources.Strings.bDt(), ref scope).DefaultOptionsProvider = CachedDelegates.Instance.SelectBaseLabelAlt;
            // These resolvers are the builders below. Each takes only an EvaluationContext and
            // returns a new ChartSettings.
            FindFirstByTitle(Resources.Strings.beU(), ref scope).Resolver = BuildUpperHull;
            FindFirstByTitle(Resources.Strings.BqU(), ref scope).Resolver = BuildLowerHull;
            FindFirstByTitle(Resources.Strings.Zr(), ref scope).Resolver = BuildTailSurface;
            FindFirstByTitle(Resources.Strings.Cbf(), ref scope).Resolver = BuildRearFrame;
            FindFirstByTitle(Resources.Strings.CbG(), ref scope).Resolver = BuildPrimaryScene;
        }

        /// <summary>
        /// Places count grooves evenly inside start..end at fractions index/(count+1), so no groove
        /// sits on either end. Each groove is width wide around its centre. With start 0, end 30,
        /// count 2 and width 1, the grooves are [9.5,10.5] and [19.5,20.5]. A count below 1 adds
        /// nothing.
        /// </summary>
        private static void AddSpacedGrooves(ChartSettings settings, string name, string label, string kind, Vector3 direction, Quantity start, Quantity end, Quantity size, int count, Quantity width)
        {
            for (int index = 1; index <= count; index++)
            {
                Quantity center = start + (end - start) * (Quantity)((double)index / (double)(count + 1));
                AddPlaneItem(settings, name + Resources.Strings.S() + index.ToString(), label + Resources.Strings.es() + index.ToString(), kind, direction, center - width / (Quantity)2d, center + width / (Quantity)2d, size, null);
            }
        }

        /// <summary>
        /// Builds a frame whose second side is rotated by angle degrees from the first. Two sector
        /// shapes are added, one marked void, then plane, body and simple items on each side, two
        /// annotated lines, and status tags.
        /// </summary>
        private static ChartSettings BuildFrame(EvaluationContext context, double angle)
        {
            ChartSettings result = new ChartSettings();
            AddLocalizedEntry(result,
                context.Type == Resources.Strings.Bmf() ? Resources.Strings.CAW() : Resources.Strings.CAv(),
                context.Type == Resources.Strings.Bmf() ? Resources.Strings.CAw() : Resources.Strings.bbj(),
                false, context);

            double radians = angle * Math.PI / 180.0;
            // slope is the tangent of half the angle, so 90° gives tan 45° = 1.
            double slope = Math.Tan(angle * Math.PI / 360.0);

            // Raw doubles feed shape coordinates and parameters, while the resolved measures feed
            // item extents.
            double width = context.GetVariable(Resources.Strings.CAx());
            double depth = context.GetVariable(Resources.Strings.CAX());
            double limit = context.GetVariable(Resources.Strings.BUI());

            Quantity widthSize = ResolveMeasure(context, Resources.Strings.CAx());
            Quantity depthSize = ResolveMeasure(context, Resources.Strings.CAX());
            Quantity flangeSize = ResolveMeasure(context, Resources.Strings.baR());
            Quantity limitSize = ResolveMeasure(context, Resources.Strings.BUI());
            Quantity margin = ScaledOffset(context, 0.3, 4d);
            // reach runs to the outer flange face and outer to its inner face. inner takes the
            // smaller of the rounded raw estimate less 0.5 and the measured one less 1. If both
            // widths are 20 and slope is 1, inner is min(19.5, 19) = 19.
            Quantity reach = widthSize * (Quantity)slope + margin + flangeSize;
            Quantity inner = Quantity.Min(Quantity.FromNumber(RoundToTenth(width * slope - 0.5)), widthSize * (Quantity)slope - (Quantity)1d);
            Quantity outer = reach - flangeSize;

            Vector3 corner = new Vector3(-width, -width * slope, 0.0);
            Vector3 firstSide = new Vector3(0.0, -1.0, 0.0);
            // Rounding to 9 decimals turns values such as cos 90° into exact 0, so the side
            // direction has no tiny stray component.
            Vector3 secondSide = new Vector3(Math.Round(-Math.Sin(radians), 9), Math.Round(Math.Cos(radians), 9), 0.0);

            result.Sectors.Add(CreateShape(Resources.Strings.rz(), Resources.Strings.bEH(), Resources.Strings.BTT(), Resources.Strings.bai(),
                new double[] { corner.X, corner.Y, corner.Z }, null,
                new (string, double)[]
                {
                    (Resources.Strings.BUl(), 2d * width),
                    (Resources.Strings.BUM(), depth),
                    (Resources.Strings.Tw(), angle)
                }));

            // Same corner and angle as the solid sector. Its second value is capped at the smaller
            // of 90% of limit and depth less 2, so it stays inside the solid one.
            result.Sectors.Add(MarkAsVoid(CreateShape(Resources.Strings.bEh(), Resources.Strings.bEI(), Resources.Strings.BTT(), Resources.Strings.q(),
                new double[] { corner.X, corner.Y, corner.Z }, null,
                new (string, double)[]
                {
                    (Resources.Strings.BUl(), 2d * width),
                    (Resources.Strings.BUM(), Math.Min(limit * 0.9, depth - 2.0)),
                    (Resources.Strings.Tw(), angle)
                })));

            // Each side gets the same set of items, told apart by the tag suffix appended to its
            // names and labels.
            foreach (var (tag, side) in new[] { (Resources.Strings.Ff(), firstSide), (Resources.Strings.Di(), secondSide) })
            {
                AddPlaneItem(result, Resources.Strings.bEi() + tag, Resources.Strings.bEJ() + tag + Resources.Strings.bEj(), Resources.Strings.bai(),
                    side, inner, outer + (Quantity)0.5, depthSize, null);

                // A thin band ending at outer + 0.5, 5% larger than depthSize, on the face where
                // the flange starts.
                AddPlaneItem(result, Resources.Strings.bIL() + tag, Resources.Strings.Cbg() + tag, Resources.Strings.bai(),
                    side, outer - ScaledOffset(context, 0.06, 1.5), outer + (Quantity)0.5, depthSize * (Quantity)1.05, null);

                AddBodyParts(result, context, Resources.Strings.bEK() + tag, Resources.Strings.bBc() + tag, side, reach, Resources.Strings.q(), false);

                // The simple item starts 0.01 before inner and reaches 0.1 past the planes' outer
                // + 0.5, so it overlaps them at both ends.
                AddSimpleItem(result, Resources.Strings.bEi() + tag + Resources.Strings.bdR(), Resources.Strings.bEL() + tag + Resources.Strings.bEl(),
                    side, inner - (Quantity)0.01, outer + (Quantity)0.6, limitSize * (Quantity)0.9);
            }

            result.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, firstSide, reach, false));
            result.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), context, secondSide, reach, false));
            AppendStatusTags(result, Resources.Strings.bEM());

            // The extra tag is added only for angles under 89 degrees.
            if (angle < 89.0)
                result.Tags.Add(Resources.Strings.CbH());

            return result;
        }

        /// <summary>
        /// Builds a symmetric part about zero along UpAxis. When IsKindMatch holds, both ends are
        /// body parts. Otherwise each end gets three plane items: a band, a thin lip and a narrow
        /// ring. A four-stage interior blends the two aperture sizes.
        /// </summary>
        private static ChartSettings BuildUpperHull(EvaluationContext context)
        {
            var res = new ChartSettings();
            AddLocalizedEntry(res, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);

            var rectangularBoltPitch    = ResolveMeasure(context, Resources.Strings.asr());
            var rHalfWidth              = rectangularBoltPitch / (Quantity)2d;
            var minAperture             = ResolveMeasure(context, Resources.Strings.bAQ());
            var maxAperture             = ResolveMeasure(context, Resources.Strings.bAq());
            var holeStep                = ResolveMeasure(context, Resources.Strings.BUI());
            var pipeFlangeD             = ResolveMeasure(context, Resources.Strings.bKM());
            var dimensionValue          = IsKindMatch(context);
            // With a match, the end depth is a resolved measure; otherwise it is 35% of the pitch.
            var boltExtension           = dimensionValue ? ResolveMeasure(context, Resources.Strings.baR()) : rectangularBoltPitch * (Quantity)0.35;

            if (dimensionValue)
            {
                AddBodyParts(res, context, Resources.Strings.bDb(), Resources.Strings.bea(), UpAxis * -1.0d, rHalfWidth, Resources.Strings.q(), false);
                AddBodyParts(res, context, Resources.Strings.bEC(), Resources.Strings.beD(), UpAxis, rHalfWidth, Resources.Strings.bdI(), false);
            }
            else
            {
                var meritSeq = context.Type == Resources.Strings.Bmf() ? Resources.Strings.bnj() : Resources.Strings.CAA();
                AddPlaneItem(res, Resources.Strings.bDb(), Resources.Strings.bea() + meritSeq, Resources.Strings.bai(), UpAxis * -1.0d, rHalfWidth - boltExtension, rHalfWidth, minAperture, null);
                // The −UpAxis end uses ScaledOffset and the +UpAxis end uses
                // ScaledOffsetFromHeight for the same proportions.
                AddPlaneItem(res, Resources.Strings.Cbh(), Resources.Strings.CbI(), Resources.Strings.bai(), UpAxis * -1.0d, rHalfWidth - ScaledOffset(context, 0.08, 1.5), rHalfWidth, minAperture * (Quantity)1.06, null);
                // The ring is centred at 55% of the end depth in from the face, with a half-width
                // of one scaled offset on each side.
                AddPlaneItem(res, Resources.Strings.Cbi(), Resources.Strings.CbJ(), Resources.Strings.bai(), UpAxis * -1.0d, rHalfWidth - boltExtension * (Quantity)0.55 - ScaledOffset(context, 0.03, 0.8), rHalfWidth - boltExtension * (Quantity)0.55 + ScaledOffset(context, 0.03, 0.8), minAperture * (Quantity)1.04, null);
                AddPlaneItem(res, Resources.Strings.bEC(), Resources.Strings.beD() + meritSeq, Resources.Strings.bai(), UpAxis, rHalfWidth - boltExtension, rHalfWidth, maxAperture, null);
                AddPlaneItem(res, Resources.Strings.Cbj(), Resources.Strings.CbK(), Resources.Strings.bai(), UpAxis, rHalfWidth - ScaledOffsetFromHeight(context, 0.08, 1.5), rHalfWidth, maxAperture * (Quantity)1.06, null);
                AddPlaneItem(res, Resources.Strings.Cbk(), Resources.Strings.CbL(), Resources.Strings.bai(), UpAxis, rHalfWidth - boltExtension * (Quantity)0.55 - ScaledOffsetFromHeight(context, 0.03, 0.8), rHalfWidth - boltExtension * (Quantity)0.55 + ScaledOffsetFromHeight(context, 0.03, 0.8), maxAperture * (Quantity)1.04, null);
            }
            // The interior between the end depths is split at 35%, 55% and 75%. With pitch 100 and
            // end depth 35, it runs −15..15 with splits at −4.5, 1.5 and 7.5.
            var innerStart = -rHalfWidth + boltExtension; var innerEnd = rHalfWidth - boltExtension;
            var span = innerEnd - innerStart; var s1 = innerStart + span * (Quantity)0.35; var s2 = innerStart + span * (Quantity)0.55;
            var s3 = innerStart + span * (Quantity)0.75;
            // Sizes step from 0.96 of the minimum aperture toward 0.98 of the maximum. The middle
            // stages mix both apertures. The first and last stages reach 0.5 past the interior so
            // they overlap the end parts.
            AddPlaneItem(res, Resources.Strings.bai(), Resources.Strings.bFL(), Resources.Strings.bai(), UpAxis, innerStart - (Quantity)0.5, s1, minAperture * (Quantity)0.96, null);
            AddPlaneItem(res, Resources.Strings.bBY(), Resources.Strings.Cbl(), Resources.Strings.bai(), UpAxis, s1, s2, minAperture * (Quantity)0.72 + maxAperture * (Quantity)0.26, null);
            AddPlaneItem(res, Resources.Strings.bBZ(), Resources.Strings.CbM(), Resources.Strings.bai(), UpAxis, s2, s3, minAperture * (Quantity)0.4 + maxAperture * (Quantity)0.6, null);
            AddPlaneItem(res, Resources.Strings.bNF(), Resources.Strings.Cbm(), Resources.Strings.bai(), UpAxis, s3, innerEnd + (Quantity)0.5, maxAperture * (Quantity)0.98, null);

            // The two simple items meet at s1 with a 0.01 overlap. With a match they start inside
            // the body parts; otherwise they run the full width plus 0.01 at each end.
            if (dimensionValue)
            {
                AddSimpleItem(res, Resources.Strings.boH(), Resources.Strings.CbN(), UpAxis, innerStart - (Quantity)0.6, s1, holeStep);
                AddSimpleItem(res, Resources.Strings.bok(), Resources.Strings.Cbn(), UpAxis, s1 - (Quantity)0.01, innerEnd + (Quantity)0.6, pipeFlangeD);
            }
            else
            {
                var labelPrefix = context.Type == Resources.Strings.Bmf() ? Resources.Strings.Cbo() : Resources.Strings.CbO();
                AddSimpleItem(res, Resources.Strings.boH(), labelPrefix + Resources.Strings.CbP(), UpAxis, -rHalfWidth - (Quantity)0.01, s1, holeStep);
                AddSimpleItem(res, Resources.Strings.bok(), labelPrefix + Resources.Strings.Cbp(), UpAxis, s1 - (Quantity)0.01, rHalfWidth + (Quantity)0.01, pipeFlangeD);
            }

            res.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, UpAxis * -1.0d, rHalfWidth, false));
            // The two annotated lines are the same except for direction and the final flag, which
            // is true only for the +UpAxis end.
            res.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), context, UpAxis, rHalfWidth, true));
            AppendStatusTags(res, null);
            return res;
        }

        /// <summary>
        /// Builds a part along UpAxis from −halfWidth to halfWidth. A thin disk sits at the bottom.
        /// A grooved body, collar and tapering section follow for a small bore; otherwise a
        /// full-length grooved body, top collar and stub follow. It ends with a filled outlet
        /// marker set flangeDepth below the top.
        /// </summary>
        private static ChartSettings BuildLowerHull(EvaluationContext context)
        {
            ChartSettings result = new ChartSettings();
            AddLocalizedEntry(result, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);

            Quantity pitch = ResolveMeasure(context, Resources.Strings.asr());
            Quantity halfWidth = pitch / (Quantity)2d;
            Quantity grooveSize = ResolveMeasure(context, Resources.Strings.bKL());
            Quantity maxAperture = ResolveMeasure(context, Resources.Strings.bAq());
            Quantity flangeDepth = ResolveMeasure(context, Resources.Strings.baR());
            Quantity stubSize = ResolveMeasure(context, Resources.Strings.bKl());
            Quantity pipeFlangeD = ResolveMeasure(context, Resources.Strings.bKM());
            // Small bore is chosen by an exact match of context.Code against one resource string.
            bool smallBore = context.Code == Resources.Strings.bjy();
            Quantity diskHeight = ScaledOffset(context, 0.06, 1d);

            AddPlaneItem(result, Resources.Strings.bKm(), Resources.Strings.bKN(), Resources.Strings.bai(), UpAxis, -halfWidth, -halfWidth + diskHeight, grooveSize * (Quantity)0.95, null);

            if (smallBore)
            {
                // The grooved body ends halfway along pitch less flangeDepth. With pitch 100 and
                // flangeDepth 20, that is −50 + 40 = −10.
                Quantity grooveEnd = -halfWidth + (pitch - flangeDepth) * (Quantity)0.5;
                AddPlaneItem(result, Resources.Strings.BNf(), Resources.Strings.CbQ(), Resources.Strings.bai(), UpAxis, -halfWidth + diskHeight, grooveEnd, grooveSize, null);
                AddSpacedGrooves(result, Resources.Strings.Cbq(), Resources.Strings.CbR(), Resources.Strings.bai(), UpAxis, -halfWidth + diskHeight, grooveEnd, grooveSize * (Quantity)1.012, 2, ScaledOffset(context, 0.02, 0.5));
                AddPlaneItem(result, Resources.Strings.bEN(), Resources.Strings.Cbr(), Resources.Strings.bai(), UpAxis, grooveEnd, grooveEnd + ScaledOffset(context, 0.05, 1.5), grooveSize * (Quantity)1.06, null);
                // The taper starts just past the collar, runs to 0.5 beyond the flange face, and
                // is sized as the average of groove size and maximum aperture.
                AddPlaneItem(result, Resources.Strings.beg(), Resources.Strings.CbS(), Resources.Strings.bai(), UpAxis, grooveEnd + ScaledOffset(context, 0.05, 1.5), halfWidth - flangeDepth + (Quantity)0.5, grooveSize * (Quantity)0.5 + maxAperture * (Quantity)0.5, null);
                AddBodyParts(result, context, Resources.Strings.BYh(), Resources.Strings.Cbs(), UpAxis, halfWidth, Resources.Strings.bdI(), false);
            }
            else
            {
                AddPlaneItem(result, Resources.Strings.BNf(), Resources.Strings.CbQ(), Resources.Strings.bai(), UpAxis, -halfWidth + diskHeight, halfWidth - ScaledOffset(context, 0.05, 1.5), grooveSize, null);
                AddSpacedGrooves(result, Resources.Strings.Cbq(), Resources.Strings.CbR(), Resources.Strings.bai(), UpAxis, -halfWidth + diskHeight, halfWidth - ScaledOffset(context, 0.05, 1.5), grooveSize * (Quantity)1.012, 2, ScaledOffset(context, 0.02, 0.5));
                AddPlaneItem(result, Resources.Strings.bEN(), Resources.Strings.CbT(), Resources.Strings.bai(), UpAxis, halfWidth - ScaledOffset(context, 0.05, 1.5), halfWidth, grooveSize * (Quantity)1.06, null);
                AddSimpleItem(result, Resources.Strings.bem(), Resources.Strings.Cbt(), UpAxis, halfWidth - flangeDepth, halfWidth + (Quantity)0.01, stubSize);
            }

            // The simple item starts 0.01 below the bottom and stops 0.01 past the flange face,
            // not at the top.
            AddSimpleItem(result, Resources.Strings.bEQ(), Resources.Strings.ben(), UpAxis, -halfWidth - (Quantity)0.01, halfWidth - flangeDepth + (Quantity)0.01, pipeFlangeD);

            // The inlet marker is at −halfWidth, pointing down. The outlet marker sits at the
            // flange face, pointing up, and is the only filled one.
            result.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.q(), UpAxis * -halfWidth.Value, UpAxis * -1.0d, halfWidth));
            SeriesConfig outlet = CreateMarker(Resources.Strings.bBF(), Resources.Strings.q(), UpAxis * (halfWidth - flangeDepth).Value, UpAxis, halfWidth - flangeDepth);
            outlet.IsFilled = true;
            result.Series.Add(outlet);
            AppendStatusTags(result, null);
            return result;
        }

        /// <summary>
        /// Builds a part mirrored about zero along UpAxis. Each end gets a flange band, an edge
        /// band, four grooves and an inner collar. A radial core spans between the two collars, and
        /// a full-length simple item with plain markers covers both ends.
        /// </summary>
        private static ChartSettings BuildTailSurface(EvaluationContext context)
        {
            ChartSettings result = new ChartSettings();
            AddLocalizedEntry(result, Resources.Strings.CbU(), Resources.Strings.bgL(), false, context);

            var halfWidth = ResolveMeasure(context, Resources.Strings.asr()) / (Quantity)2d;
            var grooveSize = ResolveMeasure(context, Resources.Strings.Cbu());
            var flangeDepth = ResolveMeasure(context, Resources.Strings.CbV());
            var limitSize = ResolveMeasure(context, Resources.Strings.BUI());
            // The core size is a raw variable scaled by 0.866, passed as a double to
            // AddRadialItem.
            double coreSize = 0.866 * context.GetVariable(Resources.Strings.Cbv());

            var edge = ScaledOffset(context, 0.05, 0.8);
            var gap = ScaledOffset(context, 0.06, 1.2);

            // The factor −1 or +1 flips the direction so one set of signed extents serves both
            // ends. The tag keeps the names distinct.
            foreach (var item in new[] { (-1d, Resources.Strings.Ff()), (1.0, Resources.Strings.Di()) })
            {
                double f = item.Item1;
                string tag = item.Item2;
                Vector3 dir = UpAxis * f;

                AddPlaneItem(result, Resources.Strings.bHV() + tag, Resources.Strings.CbW() + tag + Resources.Strings.Cbw(), Resources.Strings.bai(), dir, halfWidth - flangeDepth, halfWidth - edge, grooveSize, null);
                AddPlaneItem(result, Resources.Strings.bHV() + tag + Resources.Strings.bdQ(), Resources.Strings.CbW() + tag + Resources.Strings.bdq(), Resources.Strings.bai(), dir, halfWidth - edge, halfWidth, grooveSize * (Quantity)0.93, null);
                // Grooves start one gap inside the flange band, so they clear the collar below it.
                AddSpacedGrooves(result, Resources.Strings.bHV() + tag + Resources.Strings.CbX(), Resources.Strings.CbW() + tag + Resources.Strings.Cbx(), Resources.Strings.bai(), dir, halfWidth - flangeDepth + gap, halfWidth - edge, grooveSize * (Quantity)1.03, 4, ScaledOffset(context, 0.025, 0.5));
                // The collar runs from one gap below the flange band to 0.01 into it, giving the
                // core a fixed edge at halfWidth − flangeDepth − gap.
                AddPlaneItem(result, Resources.Strings.CbY() + tag, Resources.Strings.Cby() + tag, Resources.Strings.bai(), dir, halfWidth - flangeDepth - gap, halfWidth - flangeDepth + (Quantity)0.01d, grooveSize * (Quantity)1.05, null);
            }

            AddRadialItem(result, Resources.Strings.bOH(), Resources.Strings.CbZ(), Resources.Strings.bai(), UpAxis, -halfWidth + flangeDepth + gap, halfWidth - flangeDepth - gap, coreSize, null);
            AddSimpleItem(result, Resources.Strings.bEQ(), Resources.Strings.ben(), UpAxis, -halfWidth - (Quantity)0.01d, halfWidth + (Quantity)0.01d, limitSize);

            result.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.q(), UpAxis * -halfWidth.Value, UpAxis * -1.0d, halfWidth));
            result.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.q(), UpAxis * halfWidth.Value, UpAxis, halfWidth));
            AppendStatusTags(result, null);
            return result;
        }

        /// <summary>
        /// Builds a one-sided counterpart of the tail part. The bottom is a body part at
        /// −halfWidth, then a base ring. A radial core rises from the ring, followed by a single
        /// collar, flange, edge band and grooves at the top.
        /// </summary>
        private static ChartSettings BuildRearFrame(EvaluationContext context)
        {
            ChartSettings result = new ChartSettings();
            AddLocalizedEntry(result, Resources.Strings.Kn(), Resources.Strings.bbj(), false, context);

            var halfWidth = ResolveMeasure(context, Resources.Strings.asr()) / (Quantity)2d;
            var baseDepth = ResolveMeasure(context, Resources.Strings.baR());
            var flangeDepth = ResolveMeasure(context, Resources.Strings.CbV());
            var grooveSize = ResolveMeasure(context, Resources.Strings.Cbu());
            var pipeFlangeD = ResolveMeasure(context, Resources.Strings.bKM());
            double coreSize = 0.866 * context.GetVariable(Resources.Strings.Cbv());

            // Edge and gap use ScaledOffsetFromHeight, while the base ring's thickness uses
            // ScaledOffset.
            var edge = ScaledOffsetFromHeight(context, 0.05, 0.8);
            var gap = ScaledOffsetFromHeight(context, 0.06, 1.2);

            AddBodyParts(result, context, Resources.Strings.BYh(), Resources.Strings.Cbz(), UpAxis * -1.0d, halfWidth, Resources.Strings.q(), false);
            // The ring starts 0.5 below baseDepth to overlap the body part, and the core starts
            // exactly at the ring's top face.
            AddPlaneItem(result, Resources.Strings.CAp(), Resources.Strings.CCA(), Resources.Strings.bai(), UpAxis, -halfWidth + baseDepth - (Quantity)0.5, -halfWidth + baseDepth + ScaledOffset(context, 0.06, 1.5), ResolveMeasure(context, Resources.Strings.bAQ()) * (Quantity)0.96, null);
            AddRadialItem(result, Resources.Strings.bOH(), Resources.Strings.CbZ(), Resources.Strings.bai(), UpAxis, -halfWidth + baseDepth + ScaledOffset(context, 0.06, 1.5), halfWidth - flangeDepth - gap, coreSize, null);
            AddPlaneItem(result, Resources.Strings.bBh(), Resources.Strings.CCa(), Resources.Strings.bai(), UpAxis, halfWidth - flangeDepth - gap - (Quantity)0.01d, halfWidth - flangeDepth + (Quantity)0.01d, grooveSize * (Quantity)1.06, null);
            AddPlaneItem(result, Resources.Strings.Bmf(), Resources.Strings.CCB(), Resources.Strings.bai(), UpAxis, halfWidth - flangeDepth, halfWidth - edge, grooveSize, null);
            AddPlaneItem(result, Resources.Strings.CCb(), Resources.Strings.CCC(), Resources.Strings.bai(), UpAxis, halfWidth - edge, halfWidth, grooveSize * (Quantity)0.93, null);
            // Unlike the tail part, these grooves start at the flange face itself rather than one
            // gap inside it.
            AddSpacedGrooves(result, Resources.Strings.CCc(), Resources.Strings.CCD(), Resources.Strings.bai(), UpAxis, halfWidth - flangeDepth, halfWidth - edge, grooveSize * (Quantity)1.03, 4, ScaledOffsetFromHeight(context, 0.025, 0.5));
            // Starts 0.6 below baseDepth, inside the body part, and ends 0.01 past the top.
            AddSimpleItem(result, Resources.Strings.bEQ(), Resources.Strings.ben(), UpAxis, -halfWidth + baseDepth - (Quantity)0.6, halfWidth + (Quantity)0.01d, pipeFlangeD);

            result.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, UpAxis * -1.0d, halfWidth, false));
            SeriesConfig outlet = CreateMarker(Resources.Strings.bBF(), Resources.Strings.q(), UpAxis * halfWidth.Value, UpAxis, halfWidth);
            outlet.IsFilled = true;
            result.Series.Add(outlet);
            AppendStatusTags(result, null);
            return result;
        }
    }
}
