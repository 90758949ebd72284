/*
 * Builds chart models for four views (front, rear, side, top) from an EvaluationContext, and
 * derives a family of sizes and heights from that context's Value, an amount and a segment count.
 * Each Build*Model method creates a fresh ChartSettings, reads measures, derives levels from them,
 * and appends plane items, sized and segmented parts, surfaces, series and tags, so later parts
 * stack on levels computed for earlier ones. The side model calls AddPartWithPegs to add a profile
 * outline and optional pegs above a base level. The Compute* helpers chain into one another after
 * StripLabelSuffixes removes two markers from Code. ConfigureDimensions registers some of them as
 * curve functions and wraps each formula evaluator, and AddDimensionedPart stacks segmented
 * sections from the offset helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2
{
    /// <summary>
    /// Quantities come from ReadValue on the incoming context and set levels and extents. Raw
    /// doubles come from a rebuilt evaluation and feed the bolt pattern, the radial offsets and the
    /// handle position.
    /// </summary>
    private static ChartSettings BuildFrontModel(EvaluationContext context)
    {
        ChartSettings settings = new ChartSettings();
        AddEntryPair(settings, Resources.Strings.Zg(), Resources.Strings.bgL(), false);
        AddAnnotation(settings, Resources.Strings.bgl(), Resources.Strings.bgM(), Resources.Strings.bgm(), 30);
        AddAnnotation(settings, Resources.Strings.aki(), Resources.Strings.bgN(), Resources.Strings.baf(), 30);
        AddAnnotation(settings, Resources.Strings.bgn(), Resources.Strings.bgO(), Resources.Strings.bgo(), 80);
        AddAnnotation(settings, Resources.Strings.bBU(), Resources.Strings.bBu(), Resources.Strings.bgP(), 40);
        AddOpenings(settings, context, ComputeScaledSpan(context));
        Quantity width = ReadValue(context, Resources.Strings.asr());
        Quantity depth = ReadValue(context, Resources.Strings.baR());
        Quantity halfWidth = width / 2.0;
        Quantity bodyHeight = ReadValue(context, Resources.Strings.bgp());
        Quantity topLevel = ReadValue(context, Resources.Strings.bgQ());
        Quantity topSize = ReadValue(context, Resources.Strings.bgq());
        // Rebuilds an evaluation from the item found by context.Name with the same Value and Code,
        // so GetVariable returns plain numbers instead of Quantity objects.
        EvaluationContext evaluation = CreateEvaluation(FindItemByName(context.Name), context.Value, context.Code, null, null, 0.0);
        double bodyVariable = evaluation.GetVariable(Resources.Strings.bgp());
        double topVariable = evaluation.GetVariable(Resources.Strings.bgq());
        // left is the half width inside the wall depth less a scaled clearance; it is mirrored for
        // the plane on UpAxis and doubled for the spline's extent.
        Quantity left = halfWidth - depth - ScaledOffset(context, 0.12, 3.0);
        Quantity right = ScaledOffset(context, 0.42, 9.0);
        // The spline spans -right to right and takes 82% of body height.
        AddSpline(settings, Resources.Strings.bai(), Resources.Strings.bgR(), Resources.Strings.bai(), right * -1.0, right, left * 2.0, bodyHeight * 0.82, 0.0, 0.0);
        AddPlaneItem(settings, Resources.Strings.bgG(), Resources.Strings.bgr(), Resources.Strings.bai(), UpAxis, left * -1.0, left, right * 2.1, null);
        // Bolts and the body stack above flangeTop, so moving it shifts every later part in this
        // method.
        Quantity flangeTop = right + ScaledOffset(context, 0.12, 4.0);
        AddPlaneItem(settings, Resources.Strings.Zq(), Resources.Strings.bgS(), Resources.Strings.bai(), ForwardVector, right - 0.5, flangeTop, bodyHeight * 0.86, null);
        // Bolt centers sit at (±boltOffset, ±boltOffset) with hexagon radius boltRadius; before
        // rounding, bodyVariable 50 gives offset 15 and radius 6.
        double boltOffset = RoundToTenth(0.3 * bodyVariable);
        double boltRadius = RoundToTenth(0.08 * bodyVariable + 2.0);
        // Incremented before use, so the four bolts are numbered 1 to 4 in the order of corners,
        // which keeps their names and labels distinct.
        int boltIndex = 0;
        (double X, double Y)[] corners = new (double, double)[4]
        {
            new(1.0, 1.0),
            new(-1.0, 1.0),
            new(-1.0, -1.0),
            new(1.0, -1.0)
        };
        // Corners run (+,+), (-,+), (-,-), (+,-), one quadrant per bolt.
        for (int index = 0; index < corners.Length; index++)
        {
            (double signX, double signY) = corners[index];
            boltIndex++;
            List<double[]> points = new List<double[]>();
            // Six vertices at 60° steps starting on +X, each rounded to two decimals; with offset
            // 15 and radius 6, step 1 of the first corner gives (18, 20.2).
            for (int step = 0; step < 6; step++)
            {
                double angle = step * 3.1415926535897931 / 3.0;
                points.Add(new double[2]
                {
                    Math.Round(signX * boltOffset + boltRadius * Math.Cos(angle), 2),
                    Math.Round(signY * boltOffset + boltRadius * Math.Sin(angle), 2)
                });
            }

            // Each bolt is a hexagon surface with a zero origin, oriented by ForwardVector and
            // spanning from 0.3 below flangeTop to a scaled height above it.
            SectorConfig bolt = CreateSurface(Resources.Strings.bgs() + boltIndex, Resources.Strings.bgT() + boltIndex + Resources.Strings.bgt(), Resources.Strings.bgn(), new DataNode
            {
                Samples = points
            }, new double[3], ToEulerAngles(ForwardVector), flangeTop.Value - 0.3, (flangeTop + ScaledOffset(context, 0.06, 2.5)).Value);
            // These are the same bounds passed as doubles to CreateSurface, so both places must
            // change together.
            ResultWriter.SetRangeValues(bolt, flangeTop - 0.3, flangeTop + ScaledOffset(context, 0.06, 2.5));
            settings.Sectors.Add(bolt);
        }

        // The plane below runs from 0.3 under flangeTop to 0.5 over bodyBottom, overlapping both
        // neighbors by those amounts.
        Quantity bodyBottom = flangeTop + ScaledOffset(context, 0.12, 6.0);
        Quantity bodyTop = topLevel;
        AddPlaneItem(settings, Resources.Strings.bgU(), Resources.Strings.bgu(), Resources.Strings.bgn(), ForwardVector, flangeTop - 0.3, bodyBottom + 0.5, ScaledOffset(context, 0.3, 8.0), null);
        // The main body runs from bodyBottom up to topLevel; the next plane is a rim 3% wider in a
        // thin band just under bodyTop.
        AddPlaneItem(settings, Resources.Strings.bgl(), Resources.Strings.bgV(), Resources.Strings.bgl(), ForwardVector, bodyBottom, bodyTop, topSize, null);
        AddPlaneItem(settings, Resources.Strings.bgv(), Resources.Strings.bgW(), Resources.Strings.bgl(), ForwardVector, bodyTop - ScaledOffset(context, 0.04, 2.0), bodyTop, topSize * 1.03, null);
        // Two pieces stack above bodyTop: the first ends at the scaled (0.08, 5.0) height, where
        // the second begins.
        AddPlaneItem(settings, Resources.Strings.bgw(), Resources.Strings.bgX(), Resources.Strings.bgn(), ForwardVector, bodyTop, bodyTop + ScaledOffset(context, 0.08, 5.0), RoundToTenth(0.3 * topVariable), null);
        AddPlaneItem(settings, Resources.Strings.bgx(), Resources.Strings.bgY(), Resources.Strings.bgn(), ForwardVector, bodyTop + ScaledOffset(context, 0.08, 5.0), bodyTop + ScaledOffset(context, 0.12, 8.0), topSize * 0.22, null);
        double halfTop = RoundToTenth(topVariable / 2.0);
        // The three sized parts below are placed around this midpoint between bodyBottom and
        // bodyTop.
        Quantity middle = (bodyBottom + bodyTop) * 0.5;
        AddSizedPart(settings, Resources.Strings.bgy(), Resources.Strings.bgZ(), Resources.Strings.aki(), middle - ScaledOffset(context, 0.12, 9.0), middle + ScaledOffset(context, 0.12, 9.0), topSize * 0.42, ScaledOffset(context, 0.06, 4.0), 0.0, RoundToTenth(halfTop + 0.03 * topVariable + 2.0));
        // The explicit 0.16 * context.Value + 12.0 term repeats the coefficients of this part's
        // ScaledOffset(0.16, 12.0) size, and half of it is added to the radial offset.
        AddSizedPart(settings, Resources.Strings.bgz(), Resources.Strings.bHA(), Resources.Strings.aki(), middle - ScaledOffset(context, 0.16, 12.0), middle + ScaledOffset(context, 0.16, 12.0), topSize * 0.5, ScaledOffset(context, 0.16, 12.0), 0.0, RoundToTenth(halfTop + 0.03 * topVariable + 4.0 + (0.16 * context.Value + 12.0) / 2.0));
        // Ends at middle minus the (0.16, 12.0) offset, where the previous part begins, and uses
        // the same radial offset.
        AddSizedPart(settings, Resources.Strings.bHa(), Resources.Strings.bHB(), Resources.Strings.aki(), middle - ScaledOffset(context, 0.22, 15.0), middle - ScaledOffset(context, 0.16, 12.0), topSize * 0.22, ScaledOffset(context, 0.08, 6.0), 0.0, RoundToTenth(halfTop + 0.03 * topVariable + 4.0 + (0.16 * context.Value + 12.0) / 2.0));
        // Has the same magnitude as arrowLevel below (0.41 × body height + 0.4), but from the raw
        // variable and negated; bodyVariable 50 gives -20.9 before rounding.
        double handleOffset = RoundToTenth(-(0.41 * bodyVariable) - 0.4);
        AddSizedPart(settings, Resources.Strings.bBU(), Resources.Strings.bHb(), Resources.Strings.bBU(), ScaledOffset(context, 0.04, 1.5) * -1.0, ScaledOffset(context, 0.04, 1.5), ScaledOffset(context, 0.5, 10.0), 1.2, -RoundToTenth(0.08 * context.Value + 2.0), handleOffset);
        // Triangle with its base on the Y axis at ±(0.1 × Value + 4) and its tip at (0.16 × Value
        // + 5, 0); Value 20 gives base ±6 and tip 8.2.
        List<double[]> arrowPoints = new List<double[]>
        {
            new double[2] { 0.0, -RoundToTenth(0.1 * context.Value + 4.0) },
            new double[2] { RoundToTenth(0.16 * context.Value + 5.0), 0.0 },
            new double[2] { 0.0, RoundToTenth(0.1 * context.Value + 4.0) }
        };
        // Moved along X by 0.17 × Value + 3 and rotated 90 degrees about the first axis.
        SectorConfig arrow = CreateSurface(Resources.Strings.bHC(), Resources.Strings.bHc(), Resources.Strings.bBU(), new DataNode
        {
            Samples = arrowPoints
        }, new double[3]
        {
            RoundToTenth(0.17 * context.Value + 3.0),
            0.0,
            0.0
        }, new double[3] { 90.0, 0.0, 0.0 }, 0.0, 1.0);
        Quantity arrowLevel = bodyHeight * 0.41 + 0.4;
        // A 1.2-unit band centered on arrowLevel is written to SweepAngle, Spacing and
        // SetRangeValues, and all three must stay in agreement.
        arrow.SweepAngle = (arrowLevel - 0.6).Value;
        arrow.Spacing = (arrowLevel + 0.6).Value;
        ResultWriter.SetRangeValues(arrow, arrowLevel - 0.6, arrowLevel + 0.6);
        settings.Sectors.Add(arrow);
        settings.Tags.Add(Resources.Strings.bHD());
        settings.Tags.Add(Resources.Strings.bHd());
        return settings;
    }

    /// <summary>
    /// Unlike the front model, this one reads Quantities through ResolveMeasure and raw numbers
    /// straight from context.GetVariable, with no rebuilt evaluation.
    /// </summary>
    private static ChartSettings BuildRearModel(EvaluationContext context)
    {
        ChartSettings settings = new ChartSettings();
        AddEntryPair(settings, Resources.Strings.ZH(), Resources.Strings.baD(), false);
        AddAnnotation(settings, Resources.Strings.tO(), Resources.Strings.bHE(), Resources.Strings.bGN(), 60);
        AddAxleAssembly(settings, context, UpAxis, true);
        Quantity height = ResolveMeasure(context, Resources.Strings.bAw());
        Quantity level = ResolveMeasure(context, Resources.Strings.bCH());
        double heightVariable = context.GetVariable(Resources.Strings.bAw());
        // A single shape parameter set to 1.05 × the raw height variable.
        settings.Sectors.Add(CreateShape(Resources.Strings.bgG(), Resources.Strings.bgg(), Resources.Strings.Tx(), Resources.Strings.bai(), new double[3], null, new (string, double)[] { (Resources.Strings.BNo(), RoundToTenth(1.05 * heightVariable)) }));
        AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bHe(), Resources.Strings.bai(), UpAxis, -ScaledOffset(context, 0.42, 8.0), ScaledOffset(context, 0.42, 8.0), height * 0.9, null);
        // gap separates the lower stack from level; the pieces below meet at level - gap and at
        // level.
        Quantity gap = ScaledOffset(context, 0.08, 3.0);
        AddPlaneItem(settings, Resources.Strings.bHF(), Resources.Strings.bHf(), Resources.Strings.bai(), ForwardVector, height * 0.25, level - gap, height * 0.92, null);
        AddPlaneItem(settings, Resources.Strings.bHG(), Resources.Strings.bHg(), Resources.Strings.bai(), ForwardVector, level - gap - ScaledOffset(context, 0.04, 1.5), level - gap, height * 0.97, null);
        // Starts 0.3 below the top of the previous piece so the two overlap, and ends exactly at
        // level.
        AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.bHH(), Resources.Strings.tO(), ForwardVector, level - gap - 0.3, level, RoundToTenth(0.72 * heightVariable), null);
        AddPlaneItem(settings, Resources.Strings.bHh(), Resources.Strings.bHI(), Resources.Strings.tO(), ForwardVector, level, level + ScaledOffset(context, 0.04, 1.5), height * 0.28, null);
        // 0.55 × (level variable + 0.25 × height variable), less half of the gap value; level 40
        // and height 80 give 33 before the gap term.
        double outletLevel = RoundToTenth(0.55 * (context.GetVariable(Resources.Strings.bCH()) + 0.25 * heightVariable) - 0.5 * ScaledOffset(context, 0.08, 3.0).Value);
        // Both segmented parts share outletLevel and DownVector; the second starts 0.3 below the
        // end of the first, so they overlap.
        AddSegmentedPart(settings, Resources.Strings.bHi(), Resources.Strings.bHJ(), Resources.Strings.tO(), DownVector, new Vector3(0.0, 0.0, outletLevel), height * 0.46 - 0.5, height * 0.46 + ScaledOffset(context, 0.1, 4.0), ScaledOffset(context, 0.22, 6.0));
        AddSegmentedPart(settings, Resources.Strings.bHj(), Resources.Strings.bHK(), Resources.Strings.tO(), DownVector, new Vector3(0.0, 0.0, outletLevel), height * 0.46 + ScaledOffset(context, 0.1, 4.0) - 0.3, height * 0.46 + ScaledOffset(context, 0.14, 5.5), ScaledOffset(context, 0.3, 8.0));
        // Mirrors arrowLevel below (0.45 × height + 0.4), with the same 0.4 addend used in the
        // front model.
        double handleOffset = RoundToTenth(-(0.45 * heightVariable) - 0.4);
        AddSizedPart(settings, Resources.Strings.bBU(), Resources.Strings.bHb(), Resources.Strings.tO(), ScaledOffset(context, 0.04, 1.5) * -1.0, ScaledOffset(context, 0.04, 1.5), ScaledOffset(context, 0.5, 9.0), 1.2, -RoundToTenth(0.08 * context.Value + 2.0), handleOffset);
        List<double[]> arrowPoints = new List<double[]>
        {
            new double[2] { 0.0, -RoundToTenth(0.1 * context.Value + 4.0) },
            new double[2] { RoundToTenth(0.16 * context.Value + 5.0), 0.0 },
            new double[2] { 0.0, RoundToTenth(0.1 * context.Value + 4.0) }
        };
        // The same arrow as the front model, but its X offset uses 2.5 instead of 3.0.
        SectorConfig arrow = CreateSurface(Resources.Strings.bHC(), Resources.Strings.bHc(), Resources.Strings.tO(), new DataNode
        {
            Samples = arrowPoints
        }, new double[3]
        {
            RoundToTenth(0.17 * context.Value + 2.5),
            0.0,
            0.0
        }, new double[3] { 90.0, 0.0, 0.0 }, 0.0, 1.0);
        Quantity arrowLevel = height * 0.45 + 0.4;
        arrow.SweepAngle = (arrowLevel - 0.6).Value;
        arrow.Spacing = (arrowLevel + 0.6).Value;
        ResultWriter.SetRangeValues(arrow, arrowLevel - 0.6, arrowLevel + 0.6);
        settings.Sectors.Add(arrow);
        AppendStatusTags(settings, Resources.Strings.bHk());
        return settings;
    }

    /// <summary>
    /// Recolors a matching color entry, adds a base plane, a mirrored profile outline and a cap
    /// above baseLevel, and then, only when withPegs is set, three pegs per side.
    /// </summary>
    private static void AddPartWithPegs(ChartSettings settings, EvaluationContext context, Quantity baseLevel, bool withPegs)
    {
        ProfileData profile = default;
        // The predicate delegate is created on first use and cached; when no color matches,
        // FirstOrDefault yields null and the rename is skipped.
        HexColor color = settings.Colors.FirstOrDefault(CachedDelegates.ColorIsKindEFunc ??= CachedDelegates.Instance.ColorIsKindE);
        if (color != null)
        {
            color.DisplayName = Resources.Strings.bav();
            color.HexValue = Resources.Strings.baW();
        }

        Quantity pegSize = ResolveMeasure(context, Resources.Strings.bab());
        Quantity pegWidth = ResolveMeasure(context, Resources.Strings.baa());
        // The base plane covers baseLevel to 4.2 × pegSize; the outline fills 2.4 to 4.0 × pegSize
        // inside it and the cap sits from 4.2 to 4.6.
        AddPlaneItem(settings, Resources.Strings.bax(), Resources.Strings.bHL(), Resources.Strings.BNG(), ForwardVector, baseLevel, baseLevel + pegSize * 4.2, pegWidth * 1.15, null);
        // Unlike the other rebuilt evaluations, this one passes context.Source.
        EvaluationContext evaluation = CreateEvaluation(FindItemByName(context.Name), context.Value, context.Code, null, context.Source, 0.0);
        double spanVariable = evaluation.GetVariable(Resources.Strings.bAz());
        double widthVariable = evaluation.GetVariable(Resources.Strings.baa());
        // Also scales the peg positions; a span of 106 gives 50 before rounding.
        profile.BaseHalfWidth = RoundToTenth(spanVariable / 2.12);
        profile.TopHalfWidth = 0.42 * widthVariable;
        profile.Height = 0.85 * widthVariable;
        // Points must exist before BuildProfileOutline runs.
        profile.Points = new List<double[]>();
        // profile is passed by ref, so the second call sees everything the first left in the
        // struct, including Points, and the +1 and -1 sides end in one list.
        BuildProfileOutline(1.0, ref profile);
        BuildProfileOutline(-1.0, ref profile);
        SectorConfig outline = CreateSurface(Resources.Strings.bay(), Resources.Strings.bHl(), Resources.Strings.BNG(), new DataNode
        {
            Samples = profile.Points
        }, new double[3], ToEulerAngles(ForwardVector), (baseLevel + pegSize * 2.4).Value, (baseLevel + pegSize * 4.0).Value);
        ResultWriter.SetRangeValues(outline, baseLevel + pegSize * 2.4, baseLevel + pegSize * 4.0);
        settings.Sectors.Add(outline);
        AddPlaneItem(settings, Resources.Strings.bHM(), Resources.Strings.bHm(), Resources.Strings.BNG(), ForwardVector, baseLevel + pegSize * 4.2, baseLevel + pegSize * 4.6, pegWidth * 0.8, null);
        // Without pegs the part ends with the outline and cap.
        if (!withPegs)
        {
            return;
        }

        foreach (var (side, suffix) in new (double, string)[2]
                 {
                     new(1.0, Resources.Strings.Ff()),
                     new(-1.0, Resources.Strings.Di())
                 })
        {
            // Pegs sit on top of the outline, from 0.2 below 4.0 × pegSize, at side ×
            // BaseHalfWidth × 0.45, 0.65 and 0.85, and grow 1.15, 1.4 and 1.65 × pegWidth wide;
            // half width 50 gives positions 22.5, 32.5 and 42.5.
            for (int index = 1; index <= 3; index++)
            {
                AddSizedPart(settings, Resources.Strings.bHN() + suffix + Resources.Strings.S() + index, Resources.Strings.bHn() + index + Resources.Strings.bHO() + suffix + Resources.Strings.dt(), Resources.Strings.BNG(), baseLevel + pegSize * 4.0 - 0.2, baseLevel + pegSize * 4.0 + ScaledOffset(context, 0.012, 0.7), pegWidth * (0.9 + 0.25 * index), 1.2, 0.0, RoundToTenth(side * profile.BaseHalfWidth * (0.25 + 0.2 * index)));
            }
        }
    }

    /// <summary>
    /// Builds a frame with walls on both sides, an interior base, a cover and a pegged part, plus
    /// two annotated lines at ±halfWidth.
    /// </summary>
    private static ChartSettings BuildSideModel(EvaluationContext context)
    {
        ChartSettings settings = new ChartSettings();
        AddLocalizedEntry(settings, Resources.Strings.baz(), Resources.Strings.bBA(), true, context);
        Quantity halfWidth = ResolveMeasure(context, Resources.Strings.asr()) / 2.0;
        Quantity wallDepth = ResolveMeasure(context, Resources.Strings.baR());
        Quantity wallHeight = ResolveMeasure(context, Resources.Strings.bAr());
        Quantity height = ResolveMeasure(context, Resources.Strings.bAw());
        Quantity baseSize = ResolveMeasure(context, Resources.Strings.BUI());
        Quantity topLevel = ResolveMeasure(context, Resources.Strings.bAx());
        Quantity topSize = ResolveMeasure(context, Resources.Strings.bAy());
        // The frame is 20% taller than the walls plus 3; wallHeight 20 gives 27.
        Quantity frameHeight = wallHeight * 1.2 + 3.0;
        settings.Sectors.Add(CreateShape(Resources.Strings.bBg(), Resources.Strings.bBH(), Resources.Strings.Tx(), Resources.Strings.bai(), new double[3], null, new (string, double)[] { (Resources.Strings.BNo(), height.Value) }));
        // Extends 0.5 past the inner wall face on each side, so it overlaps the wall pieces that
        // start at halfWidth - wallDepth.
        AddPlaneItem(settings, Resources.Strings.bBh(), Resources.Strings.bHo(), Resources.Strings.bai(), UpAxis, (halfWidth - wallDepth) * -1.0 - 0.5, halfWidth - wallDepth + 0.5, frameHeight * 0.94, null);
        foreach (var (side, suffix) in new (double, string)[2]
                 {
                     new(-1.0, Resources.Strings.Ff()),
                     new(1.0, Resources.Strings.Di())
                 })
        {
            // direction flips with side, so the same extents build the wall on each side.
            Vector3 direction = UpAxis * side;
            AddPlaneItem(settings, Resources.Strings.bBC() + suffix, Resources.Strings.bHP() + suffix + Resources.Strings.bHp(), Resources.Strings.bai(), direction, halfWidth - wallDepth, halfWidth, frameHeight, null);
            // A rim 4% taller than the frame in a thin scaled band at the outer face.
            AddPlaneItem(settings, Resources.Strings.bBC() + suffix + Resources.Strings.bgJ(), Resources.Strings.bHP() + suffix + Resources.Strings.bgj(), Resources.Strings.bai(), direction, halfWidth - ScaledOffset(context, 0.06, 1.5), halfWidth, frameHeight * 1.04, null);
            // Runs 0.01 past halfWidth, just beyond the wall plane.
            AddSimpleItem(settings, Resources.Strings.bBC() + suffix + Resources.Strings.bBd(), Resources.Strings.bHP() + suffix + Resources.Strings.bBE(), direction, halfWidth - wallDepth, halfWidth + 0.01, wallHeight);
        }

        // Spans the interior between the walls, widened by 0.01 at each end.
        AddSimpleItem(settings, Resources.Strings.aTL(), Resources.Strings.bat(), UpAxis, (halfWidth - wallDepth) * -1.0 - 0.01, halfWidth - wallDepth + 0.01, baseSize);
        Quantity coverTop = topLevel * 0.85;
        AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.bBJ(), Resources.Strings.bai(), ForwardVector, height * 0.3, coverTop, topSize * 0.9, null);
        // The plane below runs from just under coverTop to pegBase plus the peg measure, and
        // AddPartWithPegs then starts at pegBase.
        Quantity pegBase = coverTop + ScaledOffset(context, 0.03, 1.0);
        AddPlaneItem(settings, Resources.Strings.baw(), Resources.Strings.baX(), Resources.Strings.bai(), ForwardVector, coverTop - ScaledOffset(context, 0.02, 1.0), pegBase + ResolveMeasure(context, Resources.Strings.bab()), ScaledOffset(context, 0.18, 3.0), null);
        AddPartWithPegs(settings, context, pegBase, true);
        settings.Series.Add(CreateAnnotatedLine(Resources.Strings.baU(), Resources.Strings.q(), context, UpAxis * -1.0, halfWidth, false));
        settings.Series.Add(CreateAnnotatedLine(Resources.Strings.bBF(), Resources.Strings.q(), context, UpAxis, halfWidth, false));
        AppendStatusTags(settings, Resources.Strings.bHQ());
        return settings;
    }

    /// <summary>
    /// Builds ribbed side walls, a cover with rims at both ends, a lid stack and a hinge or flat
    /// closing piece chosen by Code, plus side markers.
    /// </summary>
    private static ChartSettings BuildTopModel(EvaluationContext context)
    {
        ChartSettings settings = new ChartSettings();
        AddEntryPair(settings, Resources.Strings.bHq(), Resources.Strings.bGP(), false);
        AddAnnotation(settings, Resources.Strings.tN(), Resources.Strings.bHR(), Resources.Strings.bGM(), 60);
        AddAnnotation(settings, Resources.Strings.bHr(), Resources.Strings.bHS(), Resources.Strings.bcj(), 30);
        AddAnnotation(settings, Resources.Strings.bHs(), Resources.Strings.bHT(), Resources.Strings.bHt(), 70);
        Quantity width = ReadValue(context, Resources.Strings.asr());
        Quantity depth = ReadValue(context, Resources.Strings.baR());
        Quantity halfWidth = width / 2.0;
        Quantity baseSize = ReadValue(context, Resources.Strings.BUI());
        // Rib heights scale from the context alone, not from a named measure.
        Quantity ribHeight = ScaledOffset(context, 1.45, 8.0);
        Quantity height = ReadValue(context, Resources.Strings.bAw());
        Quantity lidSize = ReadValue(context, Resources.Strings.bHU());
        Quantity topLevel = ReadValue(context, Resources.Strings.BNP());
        EvaluationContext evaluation = CreateEvaluation(FindItemByName(context.Name), context.Value, context.Code, null, null, 0.0);
        double lidVariable = evaluation.GetVariable(Resources.Strings.bHU());
        double topVariable = evaluation.GetVariable(Resources.Strings.BNP());
        (double Side, string Key, string Label)[] sides = new (double, string, string)[2]
        {
            new(-1.0, Resources.Strings.yv(), Resources.Strings.aVe()),
            new(1.0, Resources.Strings.FQ(), Resources.Strings.bHu())
        };
        // Each side gets an outer wall, four ribs and an inner piece, all along UpAxis scaled by
        // side.
        foreach (var (side, key, label) in sides)
        {
            Vector3 direction = UpAxis * side;
            AddPlaneItem(settings, Resources.Strings.bHV() + key, Resources.Strings.bHv() + label + Resources.Strings.dt(), Resources.Strings.tN(), direction, halfWidth - depth, halfWidth, ribHeight * 0.82, null);
            // Rib index i is centered 0.2 × i × depth inward from halfWidth and is 0.08 × depth
            // thick; depth 10 puts rib 1 between halfWidth - 2.4 and halfWidth - 1.6.
            for (int index = 1; index <= 4; index++)
            {
                AddPlaneItem(settings, Resources.Strings.bHV() + key + Resources.Strings.bHW() + index, Resources.Strings.bHv() + label + Resources.Strings.bHw() + index + Resources.Strings.dt(), Resources.Strings.tN(), direction, halfWidth - depth * (0.2 * index + 0.04), halfWidth - depth * (0.2 * index - 0.04), ribHeight * 0.87, null);
            }

            // Reaches 0.5 past the inner wall face outward and a scaled amount inward.
            AddPlaneItem(settings, Resources.Strings.bHV() + key + Resources.Strings.bHX(), Resources.Strings.bHx() + label + Resources.Strings.dt(), Resources.Strings.tN(), direction, halfWidth - depth - ScaledOffset(context, 0.06, 2.0), halfWidth - depth + 0.5, ribHeight * 0.95, null);
        }

        AddPlaneItem(settings, Resources.Strings.zZ(), Resources.Strings.bHY(), Resources.Strings.bai(), UpAxis, (halfWidth - depth) * -1.0, halfWidth - depth, ribHeight * 0.95, null);
        // The cover runs from 55% of height below zero to 45% of topLevel; the two planes after it
        // are rims at its bottom and top.
        Quantity coverBottom = height * -0.55;
        Quantity coverTop = topLevel * 0.45;
        AddPlaneItem(settings, Resources.Strings.bHy(), Resources.Strings.bHZ(), Resources.Strings.bai(), ForwardVector, coverBottom, coverTop, height, null);
        AddPlaneItem(settings, Resources.Strings.bHz(), Resources.Strings.bhA(), Resources.Strings.bai(), ForwardVector, coverBottom - ScaledOffset(context, 0.06, 2.0), coverBottom + 0.5, height * 0.8, null);
        AddPlaneItem(settings, Resources.Strings.bha(), Resources.Strings.bhB(), Resources.Strings.bai(), ForwardVector, coverTop - ScaledOffset(context, 0.06, 2.0), coverTop, height * 1.05, null);
        AddSimpleItem(settings, Resources.Strings.aTL(), Resources.Strings.bat(), UpAxis, halfWidth * -1.0 - 0.01, halfWidth + 0.01, baseSize);
        Quantity lidGap = ScaledOffset(context, 0.04, 2.5);
        // The lid stops lidGap below topLevel, and the branch below fills that gap.
        Quantity lidTop = topLevel - lidGap;
        AddPlaneItem(settings, Resources.Strings.bhb(), Resources.Strings.bhC(), Resources.Strings.bHr(), ForwardVector, coverTop - 0.5, lidTop - ScaledOffset(context, 0.03, 1.5), lidSize * 0.9, null);
        AddPlaneItem(settings, Resources.Strings.bHs(), Resources.Strings.bhc(), Resources.Strings.bHs(), ForwardVector, lidTop - ScaledOffset(context, 0.03, 1.5) - 0.3, lidTop, lidSize * 0.72, null);
        double lidRadius = RoundToTenth(0.47 * lidVariable);
        // Subtracts 0.04 × Value + 2.5, the same coefficients as lidGap, giving the raw-number
        // counterpart of lidTop.
        double lidLevel = RoundToTenth(topVariable - (0.04 * context.Value + 2.5));
        // Centered at X = -(lidRadius + 1.5), just outside the lid radius on the negative side.
        AddSegmentedPart(settings, Resources.Strings.bhD(), Resources.Strings.bhd(), Resources.Strings.bHr(), DownVector, new Vector3(RoundToTenth(-lidRadius - 1.5), 0.0, lidLevel), ScaledOffset(context, 0.12, 5.0) * -1.0, ScaledOffset(context, 0.12, 5.0), ScaledOffset(context, 0.04, 3.0));
        // When Code equals this value, the gap is bridged by a segmented part centered at lidLevel
        // + lidRadius and spanning hingeOffset ± half the gap. Otherwise a flat plane runs from
        // 0.3 below lidTop to topLevel.
        if (context.Code == Resources.Strings.bfG())
        {
            Quantity hingeOffset = lidSize * 0.47 + 1.5;
            AddSegmentedPart(settings, Resources.Strings.aIM(), Resources.Strings.bhE(), Resources.Strings.bHr(), UpAxis * -1.0, new Vector3(0.0, 0.0, RoundToTenth(lidLevel + lidRadius)), hingeOffset - lidGap * 0.5, hingeOffset + lidGap * 0.5, lidSize * 0.94);
        }
        else
        {
            AddPlaneItem(settings, Resources.Strings.aIM(), Resources.Strings.bhe(), Resources.Strings.bHr(), ForwardVector, lidTop - 0.3, topLevel, lidSize * 0.94, null);
        }

        // Markers sit at ∓halfWidth on UpAxis and point outward.
        settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), UpAxis * -halfWidth.Value, UpAxis * -1.0, halfWidth));
        settings.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), UpAxis * halfWidth.Value, UpAxis, halfWidth));
        settings.Tags.Add(Resources.Strings.bhF());
        AppendStatusTags(settings, null);
        return settings;
    }

    /// <summary>
    /// Returns the same instance when Code contains neither marker; otherwise a clone whose Code
    /// has both replaced by Resources.Strings.q(), so the caller's context is never modified. A
    /// null Code is treated as Resources.Strings.q().
    /// </summary>
    private static EvaluationContext StripLabelSuffixes(EvaluationContext context)
    {
        string code = context.Code ?? Resources.Strings.q();
        if (!code.Contains(Resources.Strings.bbB()) && !code.Contains(Resources.Strings.bhf()))
        {
            return context;
        }

        EvaluationContext copy = context.Clone();
        copy.Code = code.Replace(Resources.Strings.bbB(), Resources.Strings.q()).Replace(Resources.Strings.bhf(), Resources.Strings.q());
        return copy;
    }

    private static int ParseSegmentCount(EvaluationContext context)
    {
        // Parses the first space-separated token of the trimmed, stripped Code; a Code of "5 a"
        // gives 5, while a non-numeric token, zero or a negative value falls back to 3.
        if (int.TryParse((StripLabelSuffixes(context).Code ?? Resources.Strings.q()).Trim().Split(' ')[0], out var result) && result > 0)
        {
            return result;
        }

        return 3;
    }

    /// <summary>
    /// Base of the offset chain: size 10 gives 16 before rounding.
    /// </summary>
    private static double ComputeInnerOffset(double size)
    {
        return RoundToTenth(1.1 * size + 5.0);
    }

    /// <summary>
    /// Inner offset plus 0.08 × size + 4; size 10 gives 20.8.
    /// </summary>
    private static double ComputeOuterOffset(double size)
    {
        return RoundToTenth(ComputeInnerOffset(size) + 0.08 * size + 4.0);
    }

    /// <summary>
    /// Inner offset plus 0.12 × size + 6; size 10 gives 23.2.
    /// </summary>
    private static double ComputeCapOffset(double size)
    {
        return RoundToTenth(ComputeInnerOffset(size) + 0.12 * size + 6.0);
    }

    private static double ComputeBandWidth(double size)
    {
        // 0.12 × size + 2 clamped to [5, 10]: size 10 gives 5, size 50 gives 8, and size 100 gives
        // 10.
        return RoundToTenth(Math.Min(10.0, Math.Max(5.0, 0.12 * size + 2.0)));
    }

    /// <summary>
    /// chord is the larger of outer(amount) + 8 and the mean of outer(amount) and cap(value) plus
    /// 8. It is divided by sin(π/(count+1)), with 2.6 × value + 20 as a floor. With value 10,
    /// amount 10 and count 3, chord is 30, 30/0.707 ≈ 42.4, and the floor of 46 wins.
    /// </summary>
    private static double ComputeCircumradius(EvaluationContext context)
    {
        EvaluationContext stripped = StripLabelSuffixes(context);
        double value = stripped.Value;
        double amount = ResolveAmount(stripped);
        int count = ParseSegmentCount(stripped);
        double chord = Math.Max(ComputeOuterOffset(amount) + 8.0, 0.5 * ComputeOuterOffset(amount) + 0.5 * ComputeCapOffset(value) + 8.0);
        return RoundToTenth(Math.Max(2.6 * value + 20.0, chord / Math.Sin(Math.PI / (double)(count + 1))));
    }

    private static double ComputeSmallMargin(double size)
    {
        return RoundToTenth(0.02 * size + 4.0);
    }

    private static double ComputeLargeMargin(double size)
    {
        return RoundToTenth(0.06 * size + 10.0);
    }

    private static double ComputeMediumMargin(double size)
    {
        return RoundToTenth(0.1 * size + 5.0);
    }

    /// <summary>
    /// The minimum stacks the small margin of the radius, outer and cap halves, the medium margin
    /// and fixed 4 and 14, then divides by 0.94. The result is the largest of that, 0.75 × radius
    /// and value/0.6; the example above gives about 54.1.
    /// </summary>
    private static double ComputeHeight2(EvaluationContext context)
    {
        EvaluationContext stripped = StripLabelSuffixes(context);
        double value = stripped.Value;
        double amount = ResolveAmount(stripped);
        double radius = ComputeCircumradius(stripped);
        double minimum = (ComputeSmallMargin(radius) + 4.0 + 0.5 * ComputeOuterOffset(amount) + ComputeMediumMargin(value) + 0.5 * ComputeCapOffset(value) + 14.0) / 0.94;
        return RoundToTenth(Math.Max(0.75 * radius, Math.Max(minimum, value / 0.6)));
    }

    /// <summary>
    /// Removes 0.6 × the small margin, 4 and half the outer offset from ComputeHeight2; the running
    /// example gives about 36.8. Each helper strips again, so it can also be called with a raw
    /// context.
    /// </summary>
    private static double ComputeBaseHeight(EvaluationContext context)
    {
        EvaluationContext stripped = StripLabelSuffixes(context);
        double radius = ComputeCircumradius(stripped);
        return RoundToTenth(ComputeHeight2(stripped) - 0.6 * ComputeSmallMargin(radius) - 4.0 - 0.5 * ComputeOuterOffset(ResolveAmount(stripped)));
    }

    private static double ComputeTopHeight(EvaluationContext context)
    {
        EvaluationContext stripped = StripLabelSuffixes(context);
        // Takes the medium margin of Value off the base height; the example gives about 30.8.
        return RoundToTenth(ComputeBaseHeight(stripped) - ComputeMediumMargin(stripped.Value));
    }

    /// <summary>
    /// lookup is a struct passed by ref, so each SetCurveFunctions call sees the registrations made
    /// before it. Each cached delegate is created on first use and reused.
    /// </summary>
    private static void ConfigureDimensions(ComponentType component)
    {
        CurveLookup lookup = default;
        lookup.Component = component;
        // Keeps the existing options first and appends those that pass the filter, mapped through
        // the second delegate.
        lookup.Component.EmptyOptions = lookup.Component.EmptyOptions.Concat(lookup.Component.EmptyOptions.Where(CachedDelegates.NotContainsEitherFunc ??= CachedDelegates.Instance.NotContainsEither).Select(CachedDelegates.AppendSecondSeparatorFunc ??= CachedDelegates.Instance.AppendSecondSeparator)).ToArray();
        // Height-related keys get the local Compute* chain as their first function; the last two
        // pairs use cached delegates only.
        SetCurveFunctions(Resources.Strings.bAw(), ComputeCircumradius, CachedDelegates.ComputeCurveBFunc ??= CachedDelegates.Instance.ComputeCurveB, ref lookup);
        SetCurveFunctions(Resources.Strings.BNP(), ComputeHeight2, CachedDelegates.ComputeCurveCFunc ??= CachedDelegates.Instance.ComputeCurveC, ref lookup);
        SetCurveFunctions(Resources.Strings.bbV(), ComputeBaseHeight, CachedDelegates.ComputeCurveDFunc ??= CachedDelegates.Instance.ComputeCurveD, ref lookup);
        SetCurveFunctions(Resources.Strings.bbs(), ComputeTopHeight, CachedDelegates.ComputeCurveEFunc ??= CachedDelegates.Instance.ComputeCurveE, ref lookup);
        SetCurveFunctions(Resources.Strings.bAt(), CachedDelegates.ComputeCurveFFunc ??= CachedDelegates.Instance.ComputeCurveF, CachedDelegates.ComputeCurveGFunc ??= CachedDelegates.Instance.ComputeCurveG, ref lookup);
        SetCurveFunctions(Resources.Strings.bCl(), CachedDelegates.ComputeCurveHFunc ??= CachedDelegates.Instance.ComputeCurveH, CachedDelegates.ComputeCurveIFunc ??= CachedDelegates.Instance.ComputeCurveI, ref lookup);
        // Every non-null evaluator is wrapped in a ValueProjector that keeps the previous one as
        // Inner; null evaluators are left as they are. A second call on the same component would
        // append the options again and add another wrapper layer.
        foreach (ColumnFormula formula in lookup.Component.Items)
        {
            if (formula.Evaluator != null)
            {
                ValueProjector projector = new ValueProjector();
                projector.Inner = formula.Evaluator;
                formula.Evaluator = projector.ComputeValue;
            }
        }
    }

    /// <summary>
    /// Stacks the following along direction, offset on Z by offset: an outer section from start to
    /// neck, a hollow core, a body up to top and a void of depth at the top. It then adds a cap
    /// when tag is null, or a tagged core piece otherwise, and finally a marker series.
    /// </summary>
    private static void AddDimensionedPart(ChartSettings settings, string name, string label, string seriesName, string seriesLabel, Vector3 direction, double offset, double size, Quantity bottom, Quantity start, Quantity top, double depth, string tag, bool filled)
    {
        Vector3 shift = new Vector3(0.0, 0.0, offset);
        double outer = ComputeOuterOffset(size);
        double inner = ComputeInnerOffset(size);
        double band = ComputeBandWidth(size);
        // The wall thickness 0.04 × size + 1.5 is taken off each side, floored at 60% of size.
        // Size 10 gives 6.2 and size 5 gives 3, since the floor wins below about 9.4.
        double core = RoundToTenth(Math.Max(size - 2.0 * (0.04 * size + 1.5), 0.6 * size));
        // neck is bottom plus the clamped band width; with size 10 that is bottom + 5.
        Quantity neck = bottom + band;
        AddSegmentedPart(settings, name, label + Resources.Strings.bhG(), Resources.Strings.bai(), direction, shift, start, neck, Quantity.FromNumber(outer));
        // The void core reaches 1.0 below start and 0.01 above neck, beyond the outer section's
        // ends.
        AddSegmentedPart(settings, name + Resources.Strings.bdR(), label + Resources.Strings.bhg(), Resources.Strings.q(), direction, shift, start - 1.0, neck + 0.01, Quantity.FromNumber(core)).IsVoid = true;
        // The body starts 1.0 below neck, overlapping the outer section, and is the part that
        // carries the tag.
        SectorConfig body = AddSegmentedPart(settings, name + Resources.Strings.bhH(), label + Resources.Strings.bhh(), Resources.Strings.bai(), direction, shift, neck - 1.0, top, Quantity.FromNumber(inner));
        TagShape(body, tag);
        // The top void of the full size runs depth below top to 0.01 above it.
        AddSegmentedPart(settings, name + Resources.Strings.bBd(), label + Resources.Strings.bBE(), Resources.Strings.q(), direction, shift, top - depth, top + 0.01, Quantity.FromNumber(size)).IsVoid = true;
        if (tag == null)
        {
            // The cap is 0.15 × size + 3 tall; size 10 gives a 4.5 cap at offset 23.2.
            double capHeight = RoundToTenth(0.15 * size + 3.0);
            AddSegmentedPart(settings, name + Resources.Strings.bdL(), label + Resources.Strings.bhI(), Resources.Strings.bai(), direction, shift, top - capHeight, top, Quantity.FromNumber(ComputeCapOffset(size)));
        }
        else
        {
            // The tagged core piece ends max(2.5, 0.6 × band) below neck, so a band of 5 ends it 3
            // below neck; its Extras entry wraps tag between two fixed strings.
            AddSegmentedPart(settings, name + Resources.Strings.bhi(), label + Resources.Strings.bhJ(), Resources.Strings.bai(), direction, shift, start - 0.5, neck - RoundToTenth(Math.Max(2.5, 0.6 * band)), Quantity.FromNumber(core)).Extras[Resources.Strings.BVI()] = Resources.Strings.bhj() + tag + Resources.Strings.bhK();
        }

        // The marker sits at the bottom of the top void, top - depth along direction, moved by the
        // same Z shift.
        SeriesConfig series = CreateMarker(seriesName, seriesLabel, direction * (top - depth).Value + shift, direction, top - depth);
        series.IsFilled = filled;
        settings.Series.Add(series);
    }
}
