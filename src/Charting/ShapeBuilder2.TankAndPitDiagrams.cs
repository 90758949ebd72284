/*
 * Builds three chart scene descriptions from an EvaluationContext by filling a ChartSettings with
 * sectors, colors, units and tags through the shared helpers of the partial ShapeBuilder2 class.
 * BuildPrimaryDiagram picks variant 0, 1 or 2 from substrings of the context code, stacks solid
 * ranges, splines and void cut-outs along the vertical axis, then radiates dimensioned parts
 * around that axis. BuildSecondaryDiagram starts from BuildTertiaryScene, drops some sectors, and
 * reinserts its own group of new parts at the position of the first sector matching SectorIsKindE.
 * BuildDiagram starts from BuildGauge and hands block placement to a BlockBuilder, assigning its
 * properties before the CreateBlock and DrawBlock calls that read them. Most sizes are linear in
 * context.Value and pass through RoundToTenth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math; // Permite usar Max, Sqrt, Atan2, Floor, Ceiling, PI sin prefijo
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        private static ChartSettings BuildPrimaryDiagram(EvaluationContext context)
        {
            // A null Code falls back to a resource string, so the Contains checks below never run
            // on null.
            string code = context.Code ?? Resources.Strings.q();
            // The first test wins: a code containing both substrings gives variant 2, and a code
            // containing neither gives 0.
            int variant = code.Contains(Resources.Strings.bhf()) ? 2 : code.Contains(Resources.Strings.bbB()) ? 1 : 0;
            // All later reads use the stripped context; the original context is only consulted for
            // its code.
            EvaluationContext source = StripLabelSuffixes(context);
            ChartSettings settings = new ChartSettings();
            // Only variant 1 gets its own label text; variants 0 and 2 share one.
            AddLabel(settings, source, variant == 1 ? Resources.Strings.bhL() : Resources.Strings.bhk());
            // FirstOrDefault yields null when no color matches the predicate, so each edit is
            // guarded and simply skipped in that case.
            HexColor firstColor = settings.Colors.FirstOrDefault(CachedDelegates.Instance.ColorIsKindF);
            if (firstColor != null) {
                firstColor.HexValue = variant == 1 ? Resources.Strings.bgo() : Resources.Strings.bGq();
                // Variant 1 draws this color at width 60; variants 0 and 2 use 40.
                firstColor.LineWidth = variant == 1 ? 60 : 40;
            }
            HexColor secondColor = settings.Colors.FirstOrDefault(CachedDelegates.Instance.ColorIsKindG);
            if (secondColor != null) {
                secondColor.DisplayName = Resources.Strings.bhl();
                secondColor.HexValue = Resources.Strings.bFP();
            }
            Quantity diameter = ReadValue(source, Resources.Strings.bAw());
            Quantity height = ReadValue(source, Resources.Strings.BNP());
            Quantity wall = ReadValue(source, Resources.Strings.BNp());
            Quantity capHeight = ReadValue(source, Resources.Strings.bAt());
            Quantity extension = ReadValue(source, Resources.Strings.bCl());
            // Half the diameter; the dimensioned parts below measure from this radius and from
            // radius minus wall.
            Quantity radius = diameter / 2;
            // Overall top of the shape, for example height 1000 plus capHeight 200 gives 1200.
            Quantity topLevel = height + capHeight;
            double circumradius = ComputeCircumradius(source);
            double value = source.Value;
            double amount = ResolveAmount(source);
            double smallMargin = ComputeSmallMargin(circumradius);
            double largeMargin = ComputeLargeMargin(circumradius);
            // Never below 5: circumradius 400 gives 0.025 * 400 + 3 = 13, while anything under 80
            // is clamped up to 5.
            double bandHeight = RoundToTenth(System.Math.Max(5, 0.025 * circumradius + 3));
            // For example ComputeHeight2 of 100 gives 0.05 * 100 + 3 = 8.
            double baseHeight = RoundToTenth(0.05 * ComputeHeight2(source) + 3);
            // The base range runs from 0 to baseHeight + 0.5, overlapping the shape that starts at
            // baseHeight by half a unit; its width is diameter minus one wall.
            AddRange(settings, Resources.Strings.Bnh(), Resources.Strings.bhM(), Resources.Strings.bai(), Quantity.FromNumber(0), Quantity.FromNumber(baseHeight + 0.5), diameter - wall, 0, 0);
            // Placed at z = baseHeight with a second dimension of height - baseHeight, so the
            // shape spans exactly from baseHeight up to height.
            SectorConfig baseShape = CreateShape(Resources.Strings.bai(), Resources.Strings.bhm(), Resources.Strings.BnL(), Resources.Strings.bai(), new[] { 0d, 0d, baseHeight }, null, new[] { (Resources.Strings.BNo(), diameter.Value), (Resources.Strings.BNP(), (height - baseHeight).Value) });
            // Records the same baseHeight-to-height span that the placement above produces.
            ResultWriter.SetRangeValues(baseShape, Quantity.FromNumber(baseHeight), height);
            ResultWriter.SetLabel(baseShape, diameter);
            settings.Sectors.Add(baseShape);
            // A band around the height level, 60% of smallMargin below it and 40% above, made 2%
            // wider than the diameter plus 3.
            AddRange(settings, Resources.Strings.bhN(), Resources.Strings.bhn(), Resources.Strings.bai(), height - RoundToTenth(0.6 * smallMargin), height + RoundToTenth(0.4 * smallMargin), diameter * 1.02 + 3, 0, 0);
            // Clamped so the body ends at least at height + 1: topLevel 1200, largeMargin 300 and
            // height 1000 give max(900, 1000) + 1 = 1001.
            Quantity bodyTop = Quantity.Max(topLevel - largeMargin, height) + 1;
            AddRange(settings, Resources.Strings.bhO(), Resources.Strings.bho(), Resources.Strings.bai(), height - 1, bodyTop, diameter, 0, 0);
            // Variants 1 and 2 build the top from two straight ranges; variant 0 uses a spline
            // plus one range.
            if (variant > 0)
            {
                // Top ring covers the whole largeMargin below topLevel; the next range is its
                // lowest 30%, drawn wider.
                AddRange(settings, Resources.Strings.bbb(), Resources.Strings.bhP(), Resources.Strings.bai(), topLevel - largeMargin, topLevel, diameter * 1.07, 0, 0);
                AddRange(settings, Resources.Strings.bhp(), Resources.Strings.bhQ(), Resources.Strings.bai(), topLevel - largeMargin, topLevel - largeMargin + RoundToTenth(0.3 * largeMargin), diameter * 1.1, 0, 0);
            }
            else
            {
                // The spline covers only the upper 60% of largeMargin.
                AddSpline(settings, Resources.Strings.bbb(), Resources.Strings.bhq(), Resources.Strings.bai(), topLevel - RoundToTenth(0.6 * largeMargin), topLevel, diameter * 1.1, diameter * 1.1, 0, 0);
                // Ends 0.5 above the spline's bottom, so the range and the spline overlap.
                AddRange(settings, Resources.Strings.bhp(), Resources.Strings.bhR(), Resources.Strings.bai(), topLevel - largeMargin, topLevel - RoundToTenth(0.6 * largeMargin) + 0.5, diameter * 1.04, 0, 0);
            }
            // innerWidth removes one wall on each side; outerWidth is the diameter as a separate
            // Quantity.
            Quantity innerWidth = diameter - wall * 2;
            Quantity outerWidth = diameter * 1;
            // IsVoid marks these ranges as cut-outs; this one starts at the wall thickness and
            // goes 0.01 past height.
            AddRange(settings, Resources.Strings.bhr(), Resources.Strings.bhS(), Resources.Strings.q(), wall, height + 0.01, innerWidth, 0, 0).IsVoid = true;
            // The second cut starts 1.01 below height, overlapping the first, and stops 0.05 above
            // the band's bottom edge.
            AddRange(settings, Resources.Strings.bhs(), Resources.Strings.bhT(), Resources.Strings.q(), height - 1.01, topLevel - bandHeight + 0.05, innerWidth, 0, 0).IsVoid = true;
            if (variant > 0)
            {
                // In variants 1 and 2 the top cut is one unit wider than the outer width; variant
                // 0 cuts with a spline at 98% of the diameter plus 1.
                AddRange(settings, Resources.Strings.bht(), Resources.Strings.bhU(), Resources.Strings.q(), topLevel - bandHeight, topLevel + 0.01, outerWidth + 1, 0, 0).IsVoid = true;
            }
            else
            {
                AddSpline(settings, Resources.Strings.bht(), Resources.Strings.bhu(), Resources.Strings.q(), topLevel - bandHeight, topLevel + 0.01, diameter * 0.98 + 1, diameter * 0.98 + 1, 0, 0).IsVoid = true;
            }
            (variant > 0 ? AddRange(settings, Resources.Strings.aIM(), variant == 1 ? Resources.Strings.bhW() : Resources.Strings.bhv(), Resources.Strings.aIM(), topLevel - bandHeight, topLevel, outerWidth, 0, 0) : AddSpline(settings, Resources.Strings.aIM(), Resources.Strings.bhV(), Resources.Strings.aIM(), topLevel - bandHeight, topLevel, diameter * 0.98, diameter * 0.98, 0, 0)).Extras[Resources.Strings.BVI()] = Resources.Strings.bbD();
            // Called after the band shapes, using the same topLevel and bandHeight to position the
            // spokes.
            AddWheelSpokes(settings, source, variant, topLevel, bandHeight);
            double levelValue = source.GetVariable(Resources.Strings.bbs());
            // Kept at least 3 and otherwise at most 0.45 * value + 6; the inner term is 75% of the
            // gap between 0.5 * value + 10 and ComputeBandWidth(value).
            double dimensionOffset = RoundToTenth(System.Math.Max(3, System.Math.Min(0.75 * (RoundToTenth(0.5 * value + 10) - ComputeBandWidth(value)), 0.45 * value + 6)));
            // One dimensioned part pointing along +X, reaching from radius - wall to radius +
            // extension, with no legend entry and a false final flag.
            AddDimensionedPart(settings, Resources.Strings.Ty(), Resources.Strings.Hs(), Resources.Strings.bcq(), Resources.Strings.Ty(), new Vector3(1, 0, 0), levelValue, value, radius, radius - wall, radius + extension, dimensionOffset, null, false);
            int segmentCount = ParseSegmentCount(source);
            double segmentValue = source.GetVariable(Resources.Strings.bbV());
            // At least half the amount and at least the band width plus 12.
            double branchLength = RoundToTenth(System.Math.Max(0.5 * amount, ComputeBandWidth(amount) + 12));
            // Because branchLength is at least band width + 12, this offset is at least 11 before
            // rounding.
            double branchOffset = RoundToTenth(branchLength - ComputeBandWidth(amount) - 1);
            for (int index = 0; index < segmentCount; index++)
            {
                // Index 0 points at PI, then indices alternate sides in growing steps of 2 * PI /
                // (segmentCount + 1): +1, -1, +2, -2. For segmentCount 3 the step is 90 degrees
                // and the angles are 180, 270 and 90, so the first branch points along -X,
                // opposite the part at +X.
                double angle = PI + 2 * PI * (index == 0 ? 0 : (index + 1) / 2 * (index % 2 == 1 ? 1 : -1)) / (segmentCount + 1);
                // Rounding to nine decimals turns residues such as cos(PI/2) of about 6e-17 into
                // exact zeros.
                Vector3 direction = new Vector3(System.Math.Round(System.Math.Cos(angle), 9), System.Math.Round(System.Math.Sin(angle), 9), 0);
                string legendName = Resources.Strings.bhw() + (index + 1);
                // Only the first legend item gets 1; all others get 0.
                AddLegendItem(settings, legendName, index == 0 ? 1 : 0);
                AddDimensionedPart(settings, Resources.Strings.bhX() + (index + 1), Resources.Strings.Baa() + (index + 1), Resources.Strings.hr() + (index + 1), Resources.Strings.aVe(), direction, segmentValue, amount, radius, radius - wall, radius + branchLength, branchOffset, legendName, true);
            }
            settings.Tags.Add(Resources.Strings.bhx());
            // The second tag is chosen per variant: one each for 1, 0 and 2.
            settings.Tags.Add(variant == 1 ? Resources.Strings.bhy() : variant == 0 ? Resources.Strings.bhZ() : Resources.Strings.bhY());
            return settings;
        }

        /// <summary>
        /// Reuses the tertiary scene and replaces part of its content with a plinth, rim, hood and
        /// bar grid, kept together as one block of sectors.
        /// </summary>
        private static ChartSettings BuildSecondaryDiagram(EvaluationContext context)
        {
            ChartSettings settings = BuildTertiaryScene(context);
            // The insertion point is found before any removal; when no sector matches, the new
            // parts go at the end.
            int insertIndex = settings.Sectors.FindIndex(CachedDelegates.Instance.SectorIsKindE);
            if (insertIndex < 0)
            {
                insertIndex = settings.Sectors.Count;
            }
            // This removal can shrink the list below insertIndex, which is why the final insert
            // clamps the index.
            settings.Sectors.RemoveAll(CachedDelegates.Instance.SectorIsKindF);
            AddAnnotation(settings, Resources.Strings.bhz(), Resources.Strings.bIA(), Resources.Strings.bIa(), 30);
            // An existing matching color is renamed and recolored; otherwise an annotation with
            // the same name and hex value is added at 40.
            HexColor color = settings.Colors.FirstOrDefault(CachedDelegates.Instance.ColorIsKindH);
            if (color != null) {
                color.DisplayName = Resources.Strings.bbE();
                color.HexValue = Resources.Strings.bIB();
            } else {
                AddAnnotation(settings, Resources.Strings.aIM(), Resources.Strings.bbE(), Resources.Strings.bIB(), 40);
            }
            // Quantity values feed shape sizes, while the plain doubles read below are used for
            // offsets and outlines.
            Quantity length = ReadValue(context, Resources.Strings.BNQ());
            Quantity width = ReadValue(context, Resources.Strings.bbF());
            Quantity height = ReadValue(context, Resources.Strings.BNP());
            Quantity wall = ReadValue(context, Resources.Strings.BNp());
            double value = context.Value;
            double lengthValue = context.GetVariable(Resources.Strings.BNQ());
            double widthValue = context.GetVariable(Resources.Strings.bbF());
            double wallValue = context.GetVariable(Resources.Strings.BNp());
            double heightValue = context.GetVariable(Resources.Strings.BNP());
            // With value 100: margin 28, plinth 26, rim width 15, rim height 11, hood height 30,
            // overhang 16, grid depth 0.15 * 30 + 6 = 10.5, bar width 8 and bar spacing 25.
            double margin = RoundToTenth(0.08 * value + 20);
            double plinthHeight = RoundToTenth(0.06 * value + 20);
            double rimWidth = RoundToTenth(0.05 * value + 10);
            double rimHeight = RoundToTenth(0.03 * value + 8);
            double hoodHeight = RoundToTenth(0.06 * value + 24);
            double hoodOverhang = RoundToTenth(0.04 * value + 12);
            double gridDepth = RoundToTenth(0.15 * hoodHeight + 6);
            double barWidth = RoundToTenth(0.03 * value + 5);
            double barSpacing = RoundToTenth(0.1 * value + 15);
            // Every shape created here is also collected in this list so the whole group can later
            // be moved to insertIndex; the plinth extends margin beyond each side.
            List<SectorConfig> parts = new()
            {
                AddSpline(settings, Resources.Strings.bIb(), Resources.Strings.bIC(), Resources.Strings.bhz(), Quantity.FromNumber(0), Quantity.FromNumber(plinthHeight), length + 2 * margin, width + 2 * margin, 0, 0)
            };
            // Centerline of each rim strip; length 1000, rim 15 and wall 20 give 500 - 7.5 - 10 =
            // 482.5.
            double rimOffsetX = RoundToTenth(lengthValue / 2 - rimWidth / 2 - wallValue / 2);
            double rimOffsetY = RoundToTenth(widthValue / 2 - rimWidth / 2 - wallValue / 2);
            // Side -1 and +1 build mirrored pairs of rim strips, one pair along the length and one
            // across the width.
            foreach ((double side, string suffix) in new[] { (-1d, Resources.Strings.Ff()), (1d, Resources.Strings.Di()) })
            {
                parts.Add(AddSizedPart(settings, Resources.Strings.bIc() + suffix, Resources.Strings.bID() + suffix + Resources.Strings.dt(), Resources.Strings.bhz(), height, height + rimHeight, length - 2 * rimWidth, wall - rimWidth, 0, side * rimOffsetY));
                parts.Add(AddSizedPart(settings, Resources.Strings.bId() + suffix, Resources.Strings.bIE() + suffix + Resources.Strings.dt(), Resources.Strings.bhz(), height, height + rimHeight, wall - rimWidth, width - wall * 2, side * rimOffsetX, 0));
            }
            // Hood base in plain numbers, sitting on top of the rim.
            double hoodBase = RoundToTenth(heightValue + rimHeight);
            // Inner half extents sit rimWidth + 2 inside the outer edge; outer half extents
            // overhang the inner wall face by hoodOverhang.
            double innerHalfLength = RoundToTenth(lengthValue / 2 - rimWidth - 2);
            double innerHalfWidth = RoundToTenth(widthValue / 2 - rimWidth - 2);
            double outerHalfLength = RoundToTenth((lengthValue - 2 * wallValue) / 2 + hoodOverhang);
            double outerHalfWidth = RoundToTenth((widthValue - 2 * wallValue) / 2 + hoodOverhang);
            // Half extents of the wall's inner face, which the four hood strips use as their
            // shared inner boundary.
            double wallHalfLength = RoundToTenth(lengthValue / 2 - wallValue);
            double wallHalfWidth = RoundToTenth(widthValue / 2 - wallValue);
            (string face, List<double[]> outerOutline, List<double[]> innerOutline)[] faces = new[] {
                (Resources.Strings.bIe(), MakeRectangle(-innerHalfLength, -innerHalfWidth, innerHalfLength, -wallHalfWidth), MakeRectangle(-outerHalfLength, -outerHalfWidth, outerHalfLength, -wallHalfWidth)),
                (Resources.Strings.afJ(), MakeRectangle(-innerHalfLength, wallHalfWidth, innerHalfLength, innerHalfWidth), MakeRectangle(-outerHalfLength, wallHalfWidth, outerHalfLength, outerHalfWidth)),
                (Resources.Strings.bIF(), MakeRectangle(-innerHalfLength, -wallHalfWidth, -wallHalfLength, wallHalfWidth), MakeRectangle(-outerHalfLength, -wallHalfWidth, -wallHalfLength, wallHalfWidth)),
                (Resources.Strings.bIf(), MakeRectangle(wallHalfLength, -wallHalfWidth, innerHalfLength, wallHalfWidth), MakeRectangle(wallHalfLength, -wallHalfWidth, outerHalfLength, wallHalfWidth))
            };
            // The four faces split the frame into two strips along the length and two between plus
            // and minus wallHalfWidth, so no corner area is covered twice.
            foreach ((string face, List<double[]> outerOutline, List<double[]> innerOutline) in faces)
            {
                // Built directly rather than through a helper: z starts half a unit below hoodBase
                // and Spacing adds the same half unit to the hood height.
                SectorConfig hood = new SectorConfig{ Key = Resources.Strings.bIG() + face, Heading = Resources.Strings.bIg() + face + Resources.Strings.bIH(), Theme = Resources.Strings.BnT(), Kind = Resources.Strings.bhz(), Minimums = new[] { 0d, 0d, RoundToTenth(hoodBase - 0.5) }, Maximums = new double[3], Remarks = Resources.Strings.agB(), Outer = new DataNode { Samples = outerOutline }, Inner = new DataNode { Samples = innerOutline }, Spacing = hoodHeight + 0.5 };
                // Added both to the settings and to parts so that the regrouping below also moves
                // it.
                settings.Sectors.Add(hood);
                parts.Add(hood);
            }
            // The grid sits one unit below the top of the hood and extends gridDepth downward.
            Quantity gridTop = height + rimHeight + hoodHeight - 1;
            Quantity gridBottom = gridTop - gridDepth;
            double clearLength = lengthValue - 2 * wallValue;
            double clearWidth = widthValue - 2 * wallValue;
            // At least 8; bar width 8 gives 8 * 1.4 = 11.2.
            double frameWidth = RoundToTenth(System.Math.Max(8, barWidth * 1.4));
            foreach ((double side, string suffix) in new[] { (-1d, Resources.Strings.Ff()), (1d, Resources.Strings.Di()) })
            {
                // Frame bars on each side are centered half a frame width inside the clear
                // opening.
                parts.Add(TagShape(AddSpline(settings, Resources.Strings.bbf() + suffix, Resources.Strings.bbG() + suffix + Resources.Strings.bbg(), Resources.Strings.aIM(), gridBottom, gridTop, length - wall * 2, Quantity.FromNumber(frameWidth), 0, side * (clearWidth / 2 - frameWidth / 2)), Resources.Strings.bbH()));
                parts.Add(TagShape(AddSpline(settings, Resources.Strings.bbh() + suffix, Resources.Strings.bbI() + suffix + Resources.Strings.bbg(), Resources.Strings.aIM(), gridBottom, gridTop, Quantity.FromNumber(frameWidth), width - wall * 2, side * (clearLength / 2 - frameWidth / 2), 0), Resources.Strings.bbH()));
            }
            double barSpan = clearLength - 2 * frameWidth;
            // At least six bars: clear length 960 with frame 11.2 gives a span of 937.6 and 937.6
            // / 25 = 37.5, floored to 37.
            int barCount = System.Math.Max(6, (int)System.Math.Floor(barSpan / barSpacing));
            for (int barIndex = 0; barIndex < barCount; barIndex++)
            {
                // Offsets are centered on zero with pitch barSpan / barCount; six bars over 600
                // give a pitch of 100 and offsets -250, -150, -50, 50, 150, 250.
                double barOffset = RoundToTenth((barIndex - (barCount - 1) / 2.0) * (barSpan / barCount));
                int number = barIndex + 1;
                string barHeading = Resources.Strings.bbJ() + number + Resources.Strings.bbg();
                // Each bar stops 0.5 below the grid top and spans the clear width minus both frame
                // strips, plus 1.
                parts.Add(TagShape(AddSpline(settings, Resources.Strings.bbi() + number, barHeading, Resources.Strings.aIM(), gridBottom, gridTop - 0.5, Quantity.FromNumber(barWidth), width - wall * 2 - RoundToTenth(2 * frameWidth) + 1, barOffset, 0), Resources.Strings.bbH()));
            }
            // The Add helpers appended these shapes to the end of the list; removing them first
            // lets them be reinserted as one contiguous run.
            foreach (SectorConfig part in parts)
            {
                settings.Sectors.Remove(part);
            }
            // Clamped to the current count because earlier removals may leave insertIndex past the
            // end.
            settings.Sectors.InsertRange(System.Math.Max(0, System.Math.Min(insertIndex, settings.Sectors.Count)), parts);
            settings.Tags.Add(Resources.Strings.bIh());
            return settings;
        }

        /// <summary>
        /// Turns a gauge scene into a shaft or pit diagram; kind selects open, legacy or other
        /// layouts, and the context selects rectangular or round plan.
        /// </summary>
        private static ChartSettings BuildDiagram(EvaluationContext context, string kind)
        {
            BlockBuilder block = new BlockBuilder();
            block.Parent = BuildGauge(context, kind);
            block.UseAlternate = IsBridgeType(context);
            bool isOpen = kind == Resources.Strings.agq();
            block.IncludeLegacy = kind == Resources.Strings.zB();
            // Runs after UseAlternate and IncludeLegacy are assigned on the builder.
            block.Parent.Sectors.RemoveAll(block.MatchesCategory);
            block.Parent.Tags.RemoveAll(CachedDelegates.Instance.StartsWithEither);
            AddAnnotation(block.Parent, Resources.Strings.td(), Resources.Strings.bII(), Resources.Strings.bIi(), 20);
            AddAnnotation(block.Parent, Resources.Strings.aIL(), Resources.Strings.bIJ(), Resources.Strings.bIj(), 0);
            AddAnnotation(block.Parent, Resources.Strings.bhN(), Resources.Strings.bIK(), Resources.Strings.bIk(), 10);
            Quantity topQuantity = ReadValue(context, Resources.Strings.BNP());
            Quantity wall = ReadValue(context, Resources.Strings.BNp());
            block.Offset = context.Value;
            block.Top = context.GetVariable(Resources.Strings.BNP());
            double wallValue = context.GetVariable(Resources.Strings.BNp());
            // Open layouts measure from zero instead of reading a minimum height.
            block.MinHeight = isOpen ? 0 : context.GetVariable(Resources.Strings.bCn());
            // At least 50; value 100 gives 0.3 * 100 + 40 = 70.
            double clearance = RoundToTenth(System.Math.Max(50, 0.3 * block.Offset + 40));
            // In the alternate layout the diameter stands in for both length and width.
            double diameter = block.UseAlternate ? context.GetVariable(Resources.Strings.bAw()) : 0;
            double length = block.UseAlternate ? diameter : context.GetVariable(Resources.Strings.BNQ());
            double width = block.UseAlternate ? diameter : context.GetVariable(Resources.Strings.bbF());
            // Margin and halfWidth are inner half extents, each plan dimension halved minus one
            // wall.
            block.Margin = RoundToTenth(length / 2 - wallValue);
            double halfWidth = RoundToTenth(width / 2 - wallValue);
            block.AltBase = block.UseAlternate ? ReadValue(context, Resources.Strings.bAw()) : Quantity.FromNumber(0);
            block.BaseStart = block.UseAlternate ? Quantity.FromNumber(0) : ReadValue(context, Resources.Strings.BNQ());
            block.BaseEnd = block.UseAlternate ? Quantity.FromNumber(0) : ReadValue(context, Resources.Strings.bbF());
            block.Caption = Resources.Strings.bam();
            int sections = 0;
            if (block.UseAlternate) {
                // About one section per 500 of height, never fewer than 2; Math.Round rounds
                // midpoints to even, so a span of 1250 gives 2.5 and then 2. A span of 2000 gives
                // 4 sections with step 500.
                sections = System.Math.Max(2, (int)System.Math.Round((block.Top - block.MinHeight) / 500));
                double step = RoundToTenth((block.Top - block.MinHeight) / sections);
                double blockHeight = RoundToTenth(System.Math.Max(40, 0.1 * step));
                double blockWidth = RoundToTenth(System.Math.Max(15, 0.3 * wallValue));
                // Rows run from 1 to sections - 1, so no intermediate block sits at MinHeight or
                // at Top; the top block is added separately below.
                for (int row = 1; row < sections; row++)
                {
                    double level = RoundToTenth(block.MinHeight + row * step);
                    block.CreateBlock(Resources.Strings.bIL() + row + Resources.Strings.bIl(), Resources.Strings.bIM() + row + Resources.Strings.bIm(), Resources.Strings.bai(), Quantity.FromNumber(level - blockHeight), Quantity.FromNumber(level), blockWidth);
                    // A thinner block, 6 high and 45% of the width, sits directly on each
                    // intermediate block.
                    block.CreateBlock(Resources.Strings.bIL() + row + Resources.Strings.bIN(), Resources.Strings.bIn() + row + block.Caption, Resources.Strings.bhN(), Quantity.FromNumber(level), Quantity.FromNumber(level + 6), RoundToTenth(blockWidth * 0.45));
                }
                block.CreateBlock(Resources.Strings.bIO(), Resources.Strings.bIo(), Resources.Strings.bai(), topQuantity - blockHeight, topQuantity, blockWidth);
                // Records the section count as the unit caption.
                block.Parent.Units.Add(new UnitCatalog(){Prefix = Resources.Strings.bIP(), Symbol = Resources.Strings.BTJ(), Caption = sections.ToString(), ShortName = Resources.Strings.Bqo()});
                if (isOpen) {
                    double spokeLength = RoundToTenth(System.Math.Max(40, 0.2 * block.Offset + 20));
                    int spokes = 8;
                    // One ring of eight openings per gap between sections, at half-step heights;
                    // odd rings turn by half a spoke, 22.5 degrees.
                    for (int ring = 0; ring < sections - 1; ring++)
                    {
                        for (int spoke = 0; spoke < spokes; spoke++)
                        {
                            double angle = (spoke + 0.5 * (ring % 2)) * 2 * PI / spokes;
                            double level = RoundToTenth(block.MinHeight + (ring + 0.5) * step);
                            Vector3 direction = new Vector3(System.Math.Round(System.Math.Cos(angle), 9), System.Math.Round(System.Math.Sin(angle), 9), 0);
                            // The void reaches from one unit inside the inner wall face to one
                            // unit beyond the outer radius, so it crosses the whole wall.
                            Quantity inner = block.AltBase / 2 - wall - 1;
                            Quantity outer = block.AltBase / 2 + 1;
                            SectorConfig spokeShape = MarkAsVoid(CreateShape(
                                Resources.Strings.bIp() + (ring + 1) + Resources.Strings.S() + (spoke + 1),
                                Resources.Strings.bIQ() + (ring + 1) + Resources.Strings.F() + (spoke + 1) + Resources.Strings.bIq(),
                                Resources.Strings.BnL(), Resources.Strings.q(),
                                ToDoubleArray(new Vector3(0, 0, level) + direction * inner.Value), ComputeAngle(direction),
                                new[] { (Resources.Strings.BNo(), spokeLength), (Resources.Strings.BNP(), (outer - inner).Value) }));
                            // Stores the same inner-to-outer span that the shape's second
                            // dimension already encodes.
                            ResultWriter.SetRangeValues(spokeShape, inner, outer);
                            block.Parent.Sectors.Add(spokeShape);
                        }
                    }
                }
            } else {
                // Rectangular plan gets a single top block, 0.1 * Offset + 60 high and 0.05 *
                // Offset + 15 wide.
                block.CreateBlock(Resources.Strings.bIR(), Resources.Strings.bIr(), Resources.Strings.bai(), topQuantity - RoundToTenth(0.1 * block.Offset + 60), topQuantity, RoundToTenth(0.05 * block.Offset + 15));
            }
            // The frame stack starts clearance above the top.
            block.Origin = topQuantity + clearance;
            // At most 600 and 32% of the smaller plan side; length 1000 and width 800 give 256 by
            // 192.
            double openingLength = RoundToTenth(System.Math.Min(600, 0.32 * System.Math.Min(length, width)));
            double openingWidth = RoundToTenth(0.75 * openingLength);
            double frameHeight = RoundToTenth(0.25 * clearance + 15);
            double frameMargin = RoundToTenth(0.05 * block.Offset + 15);
            // The lower half of the frame is the opening enlarged by frameMargin on every side;
            // the upper half matches the opening.
            TagShape(AddSpline(block.Parent, Resources.Strings.bIS(), Resources.Strings.bIs(), Resources.Strings.bai(), block.Origin, block.Origin + RoundToTenth(0.5 * frameHeight), openingLength + RoundToTenth(2 * frameMargin), openingWidth + RoundToTenth(2 * frameMargin), 0, 0), Resources.Strings.bcE());
            TagShape(AddSpline(block.Parent, Resources.Strings.bIT(), Resources.Strings.bIt(), Resources.Strings.aIM(), block.Origin + RoundToTenth(0.5 * frameHeight), block.Origin + frameHeight, openingLength, openingWidth, 0, 0), Resources.Strings.bcE());
            foreach ((double side, string suffix) in new[] { (-1d, Resources.Strings.Ff()), (1d, Resources.Strings.Di()) })
            {
                // Two small parts sit on top of the frame at plus and minus 30% of the opening
                // width.
                TagShape(AddSizedPart(block.Parent, Resources.Strings.bIU() + suffix, Resources.Strings.bIu() + suffix + Resources.Strings.dt(), Resources.Strings.bIV(), block.Origin + frameHeight, block.Origin + frameHeight + RoundToTenth(0.5 * frameMargin), RoundToTenth(0.4 * openingLength), RoundToTenth(0.4 * frameMargin), 0, side * RoundToTenth(0.3 * openingWidth)), Resources.Strings.bcE());
            }
            block.Spacing = RoundToTenth(1.1 * block.Offset + 4);
            // Offset 100 gives Spacing 114, and with Margin 480 and halfWidth 380, Scale is 380 -
            // 57 - 40 = 283.
            block.Scale = RoundToTenth(System.Math.Min(block.Margin, halfWidth) - block.Spacing / 2 - 40);
            double lowerLevel = context.GetVariable(Resources.Strings.bbV());
            // Open layouts use zero for the upper level.
            double upperLevel = isOpen ? 0 : context.GetVariable(Resources.Strings.bbs());
            double span = block.Top - block.MinHeight;
            // The three branches are exclusive and tried in this order; a kind matching none draws
            // no blocks here.
            if (kind == Resources.Strings.aHx()) {
                block.DrawBlock(Resources.Strings.bIv(), Resources.Strings.bIW(), -1, lowerLevel, lowerLevel - RoundToTenth(0.33 * span));
                block.DrawBlock(Resources.Strings.bIw(), Resources.Strings.bIX(), 1, upperLevel, upperLevel - RoundToTenth(0.38 * span));
            } else if (isOpen) {
                block.DrawBlock(Resources.Strings.bIv(), Resources.Strings.bIW(), -1, lowerLevel, lowerLevel - RoundToTenth(0.22 * span));
            } else if (block.IncludeLegacy) {
                double floorLevel = context.GetVariable(Resources.Strings.bIx());
                double floorThickness = RoundToTenth(0.05 * block.Offset + 45);
                // In the legacy layout the lower block ends 40 above MinHeight instead of at a
                // span fraction.
                block.DrawBlock(Resources.Strings.bIv(), Resources.Strings.bIY(), -1, lowerLevel, block.MinHeight + 40);
                block.DrawBlock(Resources.Strings.bIw(), Resources.Strings.bIy(), 1, upperLevel, upperLevel - RoundToTenth(0.12 * span));
                double holeRadius = RoundToTenth(System.Math.Max(10, 0.06 * block.Offset + 9));
                // Holes are spaced at least five radii apart.
                double holeSpacing = RoundToTenth(System.Math.Max(5 * holeRadius, System.Math.Min(block.Margin, halfWidth) / 4.5));
                DataNode outline;
                // Rectangular plans get a four-point outline inset by 1; round plans get a node
                // with zero coefficients and Limit Margin - 1, the same center-plus-Limit form
                // used for the holes.
                if (!block.UseAlternate) {
                    outline = new DataNode{ Samples = new List<double[]> {
                        new double[] { -block.Margin + 1, -halfWidth + 1 },
                        new double[] { block.Margin - 1, -halfWidth + 1 },
                        new double[] { block.Margin - 1, halfWidth - 1 },
                        new double[] { -block.Margin + 1, halfWidth - 1 } }};
                } else {
                    outline = new DataNode{ Coefficients = new double[2], Limit = RoundToTenth(block.Margin - 1) };
                }
                // The first child is centered at (-Scale, 0); the exclusion test below uses the
                // same center and its Limit.
                outline.Children.Add(new DataNode{ Coefficients = new double[] { -block.Scale, 0 }, Limit = RoundToTenth(block.Spacing / 2 + 8) });
                // The 0.01 tolerance keeps accumulated floating-point error in the step from
                // dropping the last row or column.
                for (double x = -block.Margin + holeSpacing; x <= block.Margin - holeSpacing + 0.01; x += holeSpacing)
                {
                    for (double y = -halfWidth + holeSpacing; y <= halfWidth - holeSpacing + 0.01; y += holeSpacing)
                    {
                        // Round plans skip grid points farther than Margin - 0.8 * holeSpacing
                        // from the center.
                        if (!block.UseAlternate || !(System.Math.Sqrt(x * x + y * y) > block.Margin - holeSpacing * 0.8))
                        {
                            // Points too close to the first child, within its Limit plus
                            // holeRadius plus 15, are skipped.
                            if (!(System.Math.Sqrt((x + block.Scale) * (x + block.Scale) + y * y) < block.Spacing / 2 + 8 + holeRadius + 15))
                            {
                                // Caps the children at 80 including the first; break only leaves
                                // the inner loop, but every later inner loop breaks at its first
                                // eligible point, so the count stays at 80.
                                if (outline.Children.Count >= 80)
                                {
                                    break;
                                }
                                outline.Children.Add(new DataNode{ Coefficients = new double[] { RoundToTenth(x), RoundToTenth(y) }, Limit = holeRadius });
                            }
                        }
                    }
                }
                SectorConfig floorShape = CreateSurface(Resources.Strings.bIZ(), Resources.Strings.bIz(), Resources.Strings.bai(), outline, new double[3], null, floorLevel, floorLevel + floorThickness);
                TagShape(floorShape, Resources.Strings.biA());
                block.Parent.Sectors.Add(floorShape);
                // Four corner posts reach from MinHeight to the floor, square with side 0.08 times
                // the smaller half extent plus 20, placed at 45% of each half extent.
                foreach ((double signX, double signY, string corner) in new[] { (1d, 1d, Resources.Strings.Ff()), (-1d, 1d, Resources.Strings.Di()), (-1d, -1d, Resources.Strings.BAE()), (1d, -1d, Resources.Strings.bGa()) })
                {
                    TagShape(AddSizedPart(block.Parent, Resources.Strings.bia() + corner, Resources.Strings.biB() + corner, Resources.Strings.bai(), Quantity.FromNumber(block.MinHeight), Quantity.FromNumber(floorLevel), Quantity.FromNumber(RoundToTenth(0.08 * System.Math.Min(block.Margin, halfWidth) + 20)), Quantity.FromNumber(RoundToTenth(0.08 * System.Math.Min(block.Margin, halfWidth) + 20)), RoundToTenth(signX * 0.45 * block.Margin), RoundToTenth(signY * 0.45 * halfWidth)), Resources.Strings.biA());
                }
                // The shaft rises 60% of the remaining gap, never less than 50: floor 500,
                // thickness 50, upper 2000 and Offset 100 give 0.6 * 1290 = 774, so the top is
                // 1324.
                double shaftTop = RoundToTenth(floorLevel + floorThickness + 0.6 * System.Math.Max(50, upperLevel - floorLevel - floorThickness - block.Offset - 60));
                Quantity shaftStart = Quantity.FromNumber(RoundToTenth(floorLevel + floorThickness + 1));
                Quantity shaftEnd = Quantity.FromNumber(shaftTop);
                // Round plans use a range sized by the diameter; rectangular plans use a spline
                // with length and width, both reduced by two walls plus 2.
                TagShape(block.UseAlternate
                    ? AddRange(block.Parent, Resources.Strings.aIL(), Resources.Strings.bib(), Resources.Strings.aIL(), shaftStart, shaftEnd, block.AltBase - wall * 2 - 2, 0, 0)
                    : AddSpline(block.Parent, Resources.Strings.aIL(), Resources.Strings.bib(), Resources.Strings.aIL(), shaftStart, shaftEnd, block.BaseStart - wall * 2 - 2, block.BaseEnd - wall * 2 - 2, 0, 0), Resources.Strings.biA());
            }
            if (isOpen) {
                // The open base is at least 150 high and otherwise 15% of the span.
                double baseHeight = RoundToTenth(System.Math.Max(150, 0.15 * span));
                TagShape(block.UseAlternate
                    ? AddRange(block.Parent, Resources.Strings.aIL(), Resources.Strings.biC() + block.Caption, Resources.Strings.aIL(), Quantity.FromNumber(0), Quantity.FromNumber(baseHeight), block.AltBase - wall * 2 - 2, 0, 0)
                    : AddSpline(block.Parent, Resources.Strings.aIL(), Resources.Strings.biC() + block.Caption, Resources.Strings.aIL(), Quantity.FromNumber(0), Quantity.FromNumber(baseHeight), block.BaseStart - wall * 2 - 2, block.BaseEnd - wall * 2 - 2, 0, 0), Resources.Strings.biA());
            }
            block.Parent.Tags.Add(Resources.Strings.bic());
            return block.Parent;
        }
    }
}
