/*
 * Builds chart settings for a family of profiles by laying shapes, plane items and figures along
 * direction vectors, measured outward from a shared position. Each Build*Profile method starts a
 * fresh ChartSettings, adds sheet labels, takes a LabelLayout from CreateMetrics, appends sectors
 * and series labels in a fixed order and ends with AddDefaultLayers. The shared helpers nest:
 * AddSegment chooses between AddNumberedLane, AddSideBands and AddCrossSectionLayers, and
 * AddNumberedLane itself calls AddCrossSectionLayers twice. Some helpers record
 * settings.Sectors.Count before they build, so that SetLayerLabels tags only what was appended
 * afterwards; this makes the order of additions part of the contract. PopulateMenuEntries
 * registers menu groups on a SeriesLookup and wires indicator lists to lazily cached tag and
 * filter delegates.
 */
using System.Collections.Generic;
using System;
using Geometry;

#nullable enable
namespace Charting
{
  internal static partial class ShapeBuilder2
  {
    /// <summary>
    /// Lays a layered stack that finishes at end and reaches layout.Bottom back toward the position
    /// along direction. withMarks removes both marks and withOutline removes the closing figure. A
    /// non-null blockLabel is written onto every solid sector appended before the outline. Callers
    /// that pass a negated direction also pass a negated end, as AddNumberedLane does.
    /// </summary>
    private static void AddCrossSectionLayers(ChartSettings settings, EvaluationContext context, ShapeBuilder2.LabelLayout layout, string key, string name, Vector3 direction, Vector3 position, Quantity end, bool withMarks = true, bool withOutline = true, string? blockLabel = null)
    {
      // start is end - Bottom, and middle falls halfway across the stretch left after taking Width
      // off Bottom. With end 100, Bottom 20 and Width 4, start is 80 and middle is 80 + 16 * 0.5 =
      // 88.
      Quantity start = end - layout.Bottom;
      Quantity middle = start + (layout.Bottom - layout.Width) * (Quantity) 0.5;
      Quantity markHalf = ShapeBuilder2.ComputeLength(context, layout, 0.012, 0.8);
      // Captured before any shape is built, so that SetLayerLabels later reaches the sectors
      // appended from here on, including anything AddMetricRow appends. The outline figure is
      // created after the labels are set, so it is not labelled.
      int firstIndex = settings.Sectors.Count;
      // The body spans start to end - Width + 0.5, so it stops short of end by Width less half a
      // unit. The second shape straddles start: it reaches ComputeLength(0.04, 2.0) before it and
      // ComputeLength(0.03, 1.5) after it, and takes the mean of Height and Right.
      ShapeBuilder2.CreateShape(settings, key, name + Resources.Strings.bdm(), Resources.Strings.bai(), direction, position, start, end - layout.Width + (Quantity) 0.5, layout.Right);
      ShapeBuilder2.CreateShape(settings, key + Resources.Strings.bdN(), name + Resources.Strings.bdn(), Resources.Strings.bai(), direction, position, start - ShapeBuilder2.ComputeLength(context, layout, 0.04, 2.0), start + ShapeBuilder2.ComputeLength(context, layout, 0.03, 1.5), (layout.Height + layout.Right) / (Quantity) 2.0);
      // The middle mark spans middle ± markHalf, and its last argument is wider than the body's by
      // ComputeLength(0.025, 1.2).
      if (withMarks)
        ShapeBuilder2.CreateShape(settings, key + Resources.Strings.bdO(), name + Resources.Strings.bdo(), Resources.Strings.bai(), direction, position, middle - markHalf, middle + markHalf, layout.Right + ShapeBuilder2.ComputeLength(context, layout, 0.025, 1.2));
      // A second mark is added only when marks are on and the context is the primary kind or
      // matches it. It sits 20 percent of the way into the same stretch: 80 + 16 * 0.2 = 83.2 in
      // the example above.
      if (withMarks && (ShapeBuilder2.IsPrimaryKind(context) || ShapeBuilder2.MatchesKind(context)))
      {
        Quantity extraMark = start + (layout.Bottom - layout.Width) * (Quantity) 0.2;
        ShapeBuilder2.CreateShape(settings, key + Resources.Strings.bdP(), name + Resources.Strings.bdp(), Resources.Strings.bai(), direction, position, extraMark - markHalf, extraMark + markHalf, layout.Right + ShapeBuilder2.ComputeLength(context, layout, 0.025, 1.2));
      }
      // Runs after the marks and before SetLayerLabels, and receives the unchanged end rather than
      // start.
      ShapeBuilder2.AddMetricRow(settings, context, layout, key, name, direction, position, end);
      if (blockLabel != null)
        ShapeBuilder2.SetLayerLabels(settings, firstIndex, blockLabel);
      // Returning here skips only the outline, because the labels have already been applied.
      if (!withOutline)
        return;
      // The outline runs from start to end + 0.01, a hundredth past the end of the stack, using
      // layout.Left.
      ShapeBuilder2.CreateFigure(settings, key + Resources.Strings.bBd(), name + Resources.Strings.bBE(), direction, position, start, end + (Quantity) 0.01, layout.Left);
    }

    /// <summary>
    /// Walks settings.Sectors from startIndex to the current end of the list, so the Count that the
    /// caller captured decides which sectors are touched. The stored value is label placed between
    /// two fixed resource strings.
    /// </summary>
    private static void SetLayerLabels(ChartSettings settings, int startIndex, string label)
    {
      for (int index = startIndex; index < settings.Sectors.Count; ++index)
      {
        SectorConfig sector = settings.Sectors[index];
        // Only solid sectors receive the label entry, and void ones are left untouched. An
        // existing entry under the same key is overwritten. If startIndex is at or past the end of
        // the list, nothing happens.
        if (!sector.IsVoid)
          sector.Extras[Resources.Strings.BVI()] = Resources.Strings.qY() + label + Resources.Strings.ss();
      }
    }

    /// <summary>
    /// Draws a band from start - 0.5 to end - cap at layout.Left, then a cap band that reaches end
    /// with its last argument reduced by ComputeLength(0.03, 1.2). The cap band starts 0.3 before
    /// the main band stops, so the two overlap. With start 0, end 50 and cap 3, the bands cover
    /// -0.5..47 and 46.7..50, and the outline, when kept, covers -0.6..50.01 using layout.Spacing.
    /// </summary>
    private static void AddSideBands(ChartSettings settings, EvaluationContext context, ShapeBuilder2.LabelLayout layout, string key, string name, Vector3 direction, Vector3 position, Quantity start, Quantity end, bool withOutline = true)
    {
      Quantity cap = ShapeBuilder2.ComputeLength(context, layout, 0.04, 2.0);
      ShapeBuilder2.CreateShape(settings, key, name + Resources.Strings.bcV(), Resources.Strings.bai(), direction, position, start - (Quantity) 0.5, end - cap, layout.Left);
      ShapeBuilder2.CreateShape(settings, key + Resources.Strings.bdQ(), name + Resources.Strings.bdq(), Resources.Strings.bai(), direction, position, end - cap - (Quantity) 0.3, end, layout.Left - ShapeBuilder2.ComputeLength(context, layout, 0.03, 1.2));
      // Callers that pass withOutline false get only the two bands; BuildJunctionProfile does this
      // with its outer layout.
      if (!withOutline)
        return;
      ShapeBuilder2.CreateFigure(settings, key + Resources.Strings.bdR(), name + Resources.Strings.bdr(), direction, position, start - (Quantity) 0.6, end + (Quantity) 0.01, layout.Spacing);
    }

    /// <summary>
    /// Builds a two-part lane: a lower banded run, a stack along the reversed direction, a cup of
    /// height cupHeight, a forward stack above the cup, and then one series label. The number taken
    /// from code goes into blockLabel, which tags the solid sectors of both stacks, the cup and the
    /// cup mark. The same number also selects the level flag.
    /// </summary>
    private static void AddNumberedLane(
      ChartSettings settings,
      EvaluationContext context,
      ShapeBuilder2.LabelLayout layout,
      string key,
      string name,
      string code,
      Vector3 direction,
      Vector3 position,
      Quantity start,
      bool inner)
    {
      // code must be one leading character followed by an integer. A code of length zero or one,
      // non-numeric text after the first character, or a number outside the int range makes this
      // throw before anything is added.
      int number = int.Parse(code.Substring(1));
      string blockLabel = Resources.Strings.bdd() + number.ToString();
      bool levelFlag = ShapeBuilder2.ReadLevelFlag(context, number);
      // gap and cupHeight are computed with the same arguments. lowerEnd is start + gap + Bottom;
      // for example start 0, gap 2 and Bottom 20 give 22.
      Quantity gap = ShapeBuilder2.ComputeLength(context, layout, 0.03, 2.0);
      Quantity cupHeight = ShapeBuilder2.ComputeLength(context, layout, 0.03, 2.0);
      Quantity lowerEnd = start + gap + layout.Bottom;
      Quantity cap = ShapeBuilder2.ComputeLength(context, layout, 0.04, 2.0);
      Quantity markHalf = ShapeBuilder2.ComputeLength(context, layout, 0.008, 0.5);
      // wideLayout copies layout but scales Right by 1.040 and Top by 1.035. Both stacks and the
      // cup use it, while the lower bands and the closing figures keep the original layout.
      ShapeBuilder2.LabelLayout wideLayout = new ShapeBuilder2.LabelLayout()
      {
        Left = layout.Left,
        Right = layout.Right * (Quantity) 1.040,
        Top = layout.Top * (Quantity) 1.035,
        Bottom = layout.Bottom,
        Width = layout.Width,
        Height = layout.Height,
        Spacing = layout.Spacing,
        IsFilled = layout.IsFilled
      };
      // These three calls repeat the pattern of AddSideBands for the stretch start..lowerEnd, but
      // with their own key suffixes in place of the ones AddSideBands uses. They come before
      // firstIndex is captured, so they are not labelled.
      ShapeBuilder2.CreateShape(settings, key + Resources.Strings.bdS(), name + Resources.Strings.bcV(), Resources.Strings.bai(), direction, position, start - (Quantity) 0.5, lowerEnd - cap, layout.Left);
      ShapeBuilder2.CreateShape(settings, key + Resources.Strings.bds(), name + Resources.Strings.bdq(), Resources.Strings.bai(), direction, position, lowerEnd - cap - (Quantity) 0.3, lowerEnd, layout.Left - ShapeBuilder2.ComputeLength(context, layout, 0.03, 1.2));
      ShapeBuilder2.CreateFigure(settings, key + Resources.Strings.bdT(), name + Resources.Strings.bdr(), direction, position, start - (Quantity) 0.6, lowerEnd + (Quantity) 0.01, layout.Spacing);
      int firstIndex = settings.Sectors.Count;
      // The lower stack is built along the negated direction with end -(lowerEnd - Bottom). Inside
      // AddCrossSectionLayers, start becomes -lowerEnd and end stays -(lowerEnd - Bottom), which
      // is -22 and -2 with lowerEnd 22 and Bottom 20. Marks and outline are both off.
      ShapeBuilder2.AddCrossSectionLayers(settings, context, wideLayout, key + Resources.Strings.bdt(), name + Resources.Strings.bdU(), direction * -1.0, position, -(lowerEnd - layout.Bottom), false, false);
      // The cup runs from lowerEnd - 0.5 to lowerEnd + cupHeight + 0.5, half a unit beyond each
      // end of the cup. Its mark is centred at lowerEnd + cupHeight / 2, which is 23 with lowerEnd
      // 22 and cupHeight 2.
      ShapeBuilder2.CreateShape(settings, key + Resources.Strings.BVt(), name + Resources.Strings.bdu(), Resources.Strings.bai(), direction, position, lowerEnd - (Quantity) 0.5, lowerEnd + cupHeight + (Quantity) 0.5, wideLayout.Right);
      ShapeBuilder2.CreateShape(settings, key + Resources.Strings.bdV(), name + Resources.Strings.bdv(), Resources.Strings.bai(), direction, position, lowerEnd + cupHeight * (Quantity) 0.5 - markHalf, lowerEnd + cupHeight * (Quantity) 0.5 + markHalf, wideLayout.Right + ShapeBuilder2.ComputeLength(context, layout, 0.02, 1.0));
      // upperEnd places a full Bottom-deep stack directly above the cup. In the example it is 22 +
      // 2 + 20 = 44, so the upper stack starts at 24.
      Quantity upperEnd = lowerEnd + cupHeight + layout.Bottom;
      ShapeBuilder2.AddCrossSectionLayers(settings, context, wideLayout, key + Resources.Strings.bdW(), name + Resources.Strings.bdw(), direction, position, upperEnd, false, false);
      // Tags everything appended since firstIndex: both stacks, the cup and its mark.
      ShapeBuilder2.SetLayerLabels(settings, firstIndex, blockLabel);
      // The figures are created after labelling and so stay untagged. One outlines the upper stack
      // from lowerEnd + cupHeight to upperEnd + 0.01; the other outlines the cup with a hundredth
      // of overlap at each end.
      ShapeBuilder2.CreateFigure(settings, key + Resources.Strings.bdX(), name + Resources.Strings.bdx(), direction, position, lowerEnd + cupHeight, upperEnd + (Quantity) 0.01, layout.Left);
      ShapeBuilder2.CreateFigure(settings, key + Resources.Strings.bdY(), name + Resources.Strings.bdy(), direction, position, lowerEnd - (Quantity) 0.01, lowerEnd + cupHeight + (Quantity) 0.01, layout.Spacing);
      // Quantity.Select chooses the label position from blockLabel, levelFlag, upperEnd and
      // lowerEnd, and the label goes into Series rather than Sectors.
      settings.Series.Add(ShapeBuilder2.CreateLabel(code, direction, position, Quantity.Select(blockLabel, levelFlag, upperEnd, lowerEnd), inner));
    }

    /// <summary>
    /// Picks one of three layouts for a segment that starts at start along direction. Special mode
    /// together with ShouldShowKind for key takes priority over withBands and ignores extra.
    /// Otherwise withBands draws side bands from start to start + extra and puts the label at their
    /// far end. Without bands, a full layer stack is laid from start to start + layout.Bottom and
    /// the label goes at start.
    /// </summary>
    private static void AddSegment(
      ChartSettings settings,
      EvaluationContext context,
      string key,
      string name,
      string labelCode,
      Vector3 direction,
      Vector3 position,
      Quantity start,
      bool inner,
      bool withBands,
      Quantity extra = default (Quantity))
    {
      // The metrics chosen by inner feed every branch, including the numbered lane.
      ShapeBuilder2.LabelLayout layout = ShapeBuilder2.CreateMetrics(context, inner);
      if (ShapeBuilder2.IsSpecialMode(context) && ShapeBuilder2.ShouldShowKind(context, key))
      {
        // AddNumberedLane adds its own series label, so this branch adds none.
        ShapeBuilder2.AddNumberedLane(settings, context, layout, key, name, labelCode, direction, position, start, inner);
      }
      else
      {
        if (withBands)
        {
          // extra stays at default(Quantity) when a caller omits it, as BuildJunctionProfile does
          // in special mode.
          Quantity end = start + extra;
          ShapeBuilder2.AddSideBands(settings, context, layout, key, name, direction, position, start, end, true);
          settings.Series.Add(ShapeBuilder2.CreateLabel(labelCode, direction, position, end, inner));
        }
        else
        {
          // Passing start + Bottom as end makes the stack begin at start, with marks and outline
          // both kept.
          ShapeBuilder2.AddCrossSectionLayers(settings, context, layout, key, name, direction, position, start + layout.Bottom, true, true);
          settings.Series.Add(ShapeBuilder2.CreateLabel(labelCode, direction, position, start, inner));
        }
      }
    }

    /// <summary>
    /// Only forwards to AppendStatusTags. tags may be null, and several builders pass null.
    /// </summary>
    private static void AddDefaultLayers(ChartSettings settings, string? tags = null) => ShapeBuilder2.AppendStatusTags(settings, tags);

    /// <summary>
    /// Builds two straight runs meeting at a corner: one along -Y and one turned by angle degrees.
    /// It adds a hub at the origin, plane items from the corner out past the setback offset, a
    /// segment starting at offset on each run, and a void hub with matching simple items.
    /// </summary>
    private static ChartSettings BuildAngledProfile(EvaluationContext context, double angle)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout layout = ShapeBuilder2.CreateMetrics(context, false);
      // angle is in degrees, and halfTan is tan(angle / 2), taken directly as angle * pi / 360.
      double radians = angle * Math.PI / 180.0;
      double halfTan = Math.Tan(angle * Math.PI / 360.0);
      // offset is measure times tan(angle / 2). It is 0 at 0 degrees, about 0.268 times measure at
      // 30 degrees, and equal to measure at 90 degrees.
      Quantity offset = ShapeBuilder2.ResolveMeasure(context, Resources.Strings.bDr()) * (Quantity) halfTan;
      Vector3 straight = new Vector3(0.0, -1.0, 0.0);
      // The two directions have a dot product of -cos(angle), so they point opposite ways at 0
      // degrees and are perpendicular at 90. Rounding to 9 decimals removes tiny floating residue,
      // such as cos(pi/2) being about 6e-17, so axis-aligned results come out as exact zeros.
      Vector3 turned = new Vector3(Math.Round(-Math.Sin(radians), 9), Math.Round(Math.Cos(radians), 9), 0.0);
      // The hub sector sits at the origin and carries a single value, layout.Height.
      settings.Sectors.Add(ShapeBuilder2.CreateShape(Resources.Strings.BNk(), Resources.Strings.bdZ(), Resources.Strings.Tx(), Resources.Strings.bai(), new double[3], (double[]) null, new (string, double)[1]
      {
        (Resources.Strings.BNo(), layout.Height.Value)
      }));
      // Each plane item covers 0 to offset + 0.5, half a unit past where its segment begins.
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bdz(), Resources.Strings.bEA(), Resources.Strings.bai(), straight, (Quantity) 0.0, offset + (Quantity) 0.5, layout.Height, (double[]) null);
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEa(), Resources.Strings.bEB(), Resources.Strings.bai(), turned, (Quantity) 0.0, offset + (Quantity) 0.5, layout.Height, (double[]) null);
      ShapeBuilder2.AddSegment(settings, context, Resources.Strings.bDb(), Resources.Strings.bEb(), Resources.Strings.baU(), straight, ShapeBuilder2.Origin, offset, false, false);
      ShapeBuilder2.AddSegment(settings, context, Resources.Strings.bEC(), Resources.Strings.bEc(), Resources.Strings.bBF(), turned, ShapeBuilder2.Origin, offset, false, false);
      // The void hub uses Spacing passed through RoundToTenth. The simple items after it reach
      // offset + 0.6, a tenth further than the plane items.
      settings.Sectors.Add(ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.bED(), Resources.Strings.bEd(), Resources.Strings.Tx(), Resources.Strings.q(), new double[3], (double[]) null, new (string, double)[1]
      {
        (Resources.Strings.BNo(), ShapeBuilder2.RoundToTenth(layout.Spacing.Value))
      })));
      ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bEE(), Resources.Strings.bEe(), straight, (Quantity) 0.0, offset + (Quantity) 0.6, layout.Spacing);
      ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bEF(), Resources.Strings.bEf(), turned, (Quantity) 0.0, offset + (Quantity) 0.6, layout.Spacing);
      // Angles below 60 use bEG as the first part of the tag text and other angles use q; bEg is
      // appended in both cases.
      ShapeBuilder2.AddDefaultLayers(settings, (angle < 60.0 ? Resources.Strings.bEG() : Resources.Strings.q()) + Resources.Strings.bEg());
      return settings;
    }

    /// <summary>
    /// Builds a wider corner for two runs: a solid corner sector and a void copy, both anchored at
    /// corner, then a plane item, a segment and a simple item for each of the straight and turned
    /// directions. Each of these runs from about lower to just past upper. narrow picks the smaller
    /// margin.
    /// </summary>
    private static ChartSettings BuildWideProfile(EvaluationContext context, double angle, bool narrow)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout layout = ShapeBuilder2.CreateMetrics(context, false);
      double radians = angle * Math.PI / 180.0;
      double halfTan = Math.Tan(angle * Math.PI / 360.0);
      // diameter is read as a raw variable, while measure resolves the same key through
      // ResolveMeasure. lower uses both and takes the smaller result.
      double diameter = context.GetVariable(Resources.Strings.bDr());
      double height = layout.Height.Value;
      double spacing = layout.Spacing.Value;
      Quantity measure = ShapeBuilder2.ResolveMeasure(context, Resources.Strings.bDr());
      Quantity margin = narrow ? ShapeBuilder2.ScaledOffset(context, 0.1, 5.0) : ShapeBuilder2.ScaledOffset(context, 0.25, 10.0);
      // lower is min(RoundToTenth(diameter * halfTan - 0.5), measure * halfTan - 1). At 90 degrees
      // with diameter and measure both 100, halfTan is 1, the two candidates come from 99.5 and
      // 99, and upper is 100 + margin.
      Quantity lower = Quantity.Min(Quantity.FromNumber(ShapeBuilder2.RoundToTenth(diameter * halfTan - 0.5)), measure * (Quantity) halfTan - (Quantity) 1.0);
      Quantity upper = measure * (Quantity) halfTan + margin;
      // corner is (-diameter, -diameter * halfTan, 0), for example (-100, -100, 0) at 90 degrees.
      // Both corner sectors copy it into their first array.
      Vector3 corner = new Vector3(-diameter, -diameter * halfTan, 0.0);
      Vector3 straight = new Vector3(0.0, -1.0, 0.0);
      Vector3 turned = new Vector3(Math.Round(-Math.Sin(radians), 9), Math.Round(Math.Cos(radians), 9), 0.0);
      settings.Sectors.Add(ShapeBuilder2.CreateShape(Resources.Strings.rz(), Resources.Strings.bEH(), Resources.Strings.BTT(), Resources.Strings.bai(), new double[3]
      {
        corner.X,
        corner.Y,
        corner.Z
      }, (double[]) null, new (string, double)[3]
      {
        (Resources.Strings.BUl(), 2.0 * diameter),
        (Resources.Strings.BUM(), height),
        (Resources.Strings.Tw(), angle)
      }));
      // The void copy keeps the span 2 * diameter and the angle, but its second value is
      // min(spacing, height - 2). It therefore never exceeds the solid sector's height minus 2.
      settings.Sectors.Add(ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.bEh(), Resources.Strings.bEI(), Resources.Strings.BTT(), Resources.Strings.q(), new double[3]
      {
        corner.X,
        corner.Y,
        corner.Z
      }, (double[]) null, new (string, double)[3]
      {
        (Resources.Strings.BUl(), 2.0 * diameter),
        (Resources.Strings.BUM(), Math.Min(spacing, height - 2.0)),
        (Resources.Strings.Tw(), angle)
      })));
      // The loop pairs the suffixes Ff and Di with straight and turned, so each key and name below
      // is built once per side.
      foreach ((string suffix, Vector3 side) in new (string, Vector3)[2]
      {
        (Resources.Strings.Ff(), straight),
        (Resources.Strings.Di(), turned)
      })
      {
        // Plane items run from lower to upper + 0.5 and the segment starts at upper. The simple
        // item covers lower - 0.01 to upper + 0.6 using Spacing.
        ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEi() + suffix, Resources.Strings.bEJ() + suffix + Resources.Strings.bEj(), Resources.Strings.bai(), side, lower, upper + (Quantity) 0.5, layout.Height, (double[]) null);
        ShapeBuilder2.AddSegment(settings, context, Resources.Strings.bEK() + suffix, Resources.Strings.bEk() + suffix, Resources.Strings.hS() + suffix, side, ShapeBuilder2.Origin, upper, false, false);
        ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bEi() + suffix + Resources.Strings.bdR(), Resources.Strings.bEL() + suffix + Resources.Strings.bEl(), side, lower - (Quantity) 0.01, upper + (Quantity) 0.6, layout.Spacing);
      }
      ShapeBuilder2.AddDefaultLayers(settings, Resources.Strings.bEM());
      // A further tag is added only for angles below 89 degrees.
      if (angle < 89.0)
        settings.Tags.Add(Resources.Strings.bEm());
      return settings;
    }

    /// <summary>
    /// Builds a profile that is symmetric about the origin along UpAxis. It has a central plane
    /// item of half-length half, a mark across the centre, one layer stack outward in each
    /// direction starting at half, a spanning simple item, and a label at half on each side.
    /// </summary>
    private static ChartSettings BuildBasicProfile(EvaluationContext context)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout layout = ShapeBuilder2.CreateMetrics(context, false);
      Quantity half = ShapeBuilder2.ScaledOffset(context, 0.03, 2.0);
      Quantity markHalf = ShapeBuilder2.ScaledOffset(context, 0.008, 0.5);
      // With half 2, the centre covers -2.5..2.5. The mark spans ±markHalf, and its last argument
      // exceeds the centre's by ScaledOffset(0.02, 1.0).
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEN(), Resources.Strings.bEn(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, -half - (Quantity) 0.5, half + (Quantity) 0.5, layout.Right, (double[]) null);
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEO(), Resources.Strings.bEo(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, -markHalf, markHalf, layout.Right + ShapeBuilder2.ScaledOffset(context, 0.02, 1.0), (double[]) null);
      // end is half + Bottom, so each stack begins at half. The trailing false turns the marks off
      // while the outline stays on.
      ShapeBuilder2.AddCrossSectionLayers(settings, context, layout, Resources.Strings.bDb(), Resources.Strings.bEP(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, half + layout.Bottom, false);
      ShapeBuilder2.AddCrossSectionLayers(settings, context, layout, Resources.Strings.bEC(), Resources.Strings.bEp(), ShapeBuilder2.UpAxis, ShapeBuilder2.Origin, half + layout.Bottom, false);
      // The simple item spans the centre from -half - 0.01 to half + 0.01 using Spacing.
      ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bEQ(), Resources.Strings.bEq(), ShapeBuilder2.UpAxis, -half - (Quantity) 0.01, half + (Quantity) 0.01, layout.Spacing);
      settings.Series.Add(ShapeBuilder2.CreateLabel(Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, half, false));
      settings.Series.Add(ShapeBuilder2.CreateLabel(Resources.Strings.bBF(), ShapeBuilder2.UpAxis, ShapeBuilder2.Origin, half, false));
      ShapeBuilder2.AddDefaultLayers(settings, (string) null);
      return settings;
    }

    /// <summary>
    /// Builds a symmetric profile whose total length comes from the bDU measure. The stacks end at
    /// ±half with marks and outlines on. It also adds a shortened central plane item, two marks at
    /// ±markOffset, a spanning simple item using Left, and labels where each stack begins.
    /// </summary>
    private static ChartSettings BuildSplitProfile(EvaluationContext context)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout layout = ShapeBuilder2.CreateMetrics(context, false);
      // half is half the measure. With a measure of 100, Bottom 20 and Width 4, the stacks cover
      // 30..50 on each side.
      Quantity half = ShapeBuilder2.ResolveMeasure(context, Resources.Strings.bDU()) / (Quantity) 2.0;
      Quantity markHalf = ShapeBuilder2.ScaledOffset(context, 0.008, 0.5);
      Quantity markOffset = ShapeBuilder2.ScaledOffset(context, 0.06, 4.0);
      // The central item stops Width short of each end plus half a unit, which is -46.5..46.5 in
      // that example. Its key argument is bai, the same string passed as its kind.
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bai(), Resources.Strings.bER(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, -half + layout.Width - (Quantity) 0.5, half - layout.Width + (Quantity) 0.5, layout.Right, (double[]) null);
      // The two marks sit at -markOffset and +markOffset, each reaching markHalf to either side.
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEr(), Resources.Strings.bES(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, -markOffset - markHalf, -markOffset + markHalf, layout.Right + ShapeBuilder2.ScaledOffset(context, 0.02, 1.0), (double[]) null);
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEs(), Resources.Strings.bET(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, markOffset - markHalf, markOffset + markHalf, layout.Right + ShapeBuilder2.ScaledOffset(context, 0.02, 1.0), (double[]) null);
      ShapeBuilder2.AddCrossSectionLayers(settings, context, layout, Resources.Strings.bDb(), Resources.Strings.bEP(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, half);
      ShapeBuilder2.AddCrossSectionLayers(settings, context, layout, Resources.Strings.bEC(), Resources.Strings.bEp(), ShapeBuilder2.UpAxis, ShapeBuilder2.Origin, half);
      ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bEt(), Resources.Strings.bEU(), ShapeBuilder2.UpAxis, -half - (Quantity) 0.01, half + (Quantity) 0.01, layout.Left);
      // Labels go at half - Bottom, the inner face of each stack, which is 30 in the example.
      settings.Series.Add(ShapeBuilder2.CreateLabel(Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, half - layout.Bottom, false));
      settings.Series.Add(ShapeBuilder2.CreateLabel(Resources.Strings.bBF(), ShapeBuilder2.UpAxis, ShapeBuilder2.Origin, half - layout.Bottom, false));
      ShapeBuilder2.AddDefaultLayers(settings, Resources.Strings.bEu());
      return settings;
    }

    /// <summary>
    /// Builds a one-sided profile: a layer segment downward from the origin and three stepped plane
    /// items upward. Each plane item starts 0.3 below where the previous one ends.
    /// </summary>
    private static ChartSettings BuildSimpleProfile(EvaluationContext context)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout layout = ShapeBuilder2.CreateMetrics(context, false);
      Quantity top = ShapeBuilder2.ScaledOffset(context, 0.06, 3.0);
      Quantity lip = ShapeBuilder2.ScaledOffset(context, 0.02, 1.0);
      // start 0 with no bands lays a stack from 0 to Bottom along -UpAxis and puts a label at the
      // origin, unless AddSegment takes the numbered lane.
      ShapeBuilder2.AddSegment(settings, context, Resources.Strings.bas(), Resources.Strings.baT(), Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, (Quantity) 0.0, false, false);
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.BnC(), Resources.Strings.bEV(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, (Quantity) (-0.5), top, layout.Right, (double[]) null);
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEv(), Resources.Strings.bEW(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, top - (Quantity) 0.3, top + lip, layout.Right - ShapeBuilder2.ScaledOffset(context, 0.06, 3.0), (double[]) null);
      // The third item ends at top + ScaledOffset(0.035, 1.8), not at a multiple of lip. Its last
      // argument is 0.45 times Right.
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEw(), Resources.Strings.bEX(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, top + lip - (Quantity) 0.3, top + ShapeBuilder2.ScaledOffset(context, 0.035, 1.8), layout.Right * (Quantity) 0.45, (double[]) null);
      ShapeBuilder2.AddDefaultLayers(settings, (string) null);
      return settings;
    }

    /// <summary>
    /// Builds a banded segment down to the bDV depth, two stepped plane items upward, and then two
    /// flange sectors whose first and second values are swapped between the two suffixes.
    /// </summary>
    private static ChartSettings BuildEdgeProfile(EvaluationContext context)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout layout = ShapeBuilder2.CreateMetrics(context, false);
      Quantity top = ShapeBuilder2.ScaledOffset(context, 0.07, 3.0);
      Quantity lip = ShapeBuilder2.ScaledOffset(context, 0.02, 1.0);
      Quantity flangeHeight = ShapeBuilder2.ScaledOffset(context, 0.06, 3.0);
      Quantity flangeWidth = ShapeBuilder2.ScaledOffset(context, 0.06, 2.5);
      // withBands is true and extra is the bDV measure. Outside the numbered lane, the bands
      // therefore run from 0 to that depth and the label sits at its end.
      ShapeBuilder2.AddSegment(settings, context, Resources.Strings.bas(), Resources.Strings.bEx(), Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, (Quantity) 0.0, false, true, ShapeBuilder2.ResolveMeasure(context, Resources.Strings.bDV()));
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEY(), Resources.Strings.bEy(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, (Quantity) (-0.5), top, layout.Right, (double[]) null);
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEZ(), Resources.Strings.bEz(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, top - (Quantity) 0.3, top + lip, layout.Right - ShapeBuilder2.ScaledOffset(context, 0.06, 3.0), (double[]) null);
      // The two tuples swap 0.7 * Right and flangeWidth, so the two sectors differ only in suffix
      // and in the order of those two values.
      foreach ((string suffix, Quantity first, Quantity second) in new (string, Quantity, Quantity)[2]
      {
        (Resources.Strings.Ff(), layout.Right * (Quantity) 0.7, flangeWidth),
        (Resources.Strings.Di(), flangeWidth, layout.Right * (Quantity) 0.7)
      })
      {
        // The first coordinate, top + lip - 0.3, and the third value, flangeHeight - lip + 0.3,
        // match the range set below. The stretch from top + lip - 0.3 to top + flangeHeight is
        // exactly flangeHeight - lip + 0.3 long, so changing one of these needs the others changed
        // too.
        SectorConfig sector = ShapeBuilder2.CreateShape(Resources.Strings.bCw() + suffix, Resources.Strings.beA() + suffix, Resources.Strings.aTH(), Resources.Strings.bai(), new double[3]
        {
          (top + lip).Value - 0.3,
          0.0,
          0.0
        }, ShapeBuilder2.ToEulerAngles(ShapeBuilder2.UpAxis), new (string, double)[3]
        {
          (Resources.Strings.BNQ(), first.Value),
          (Resources.Strings.BOk(), second.Value),
          (Resources.Strings.BNP(), (flangeHeight - lip + (Quantity) 0.3).Value)
        });
        // Range and labels are set on the sector before it is added, and the sector is appended
        // directly rather than through a helper.
        ResultWriter.SetRangeValues(sector, top + lip - (Quantity) 0.3, top + flangeHeight);
        ResultWriter.SetLabels(sector, first, second);
        settings.Sectors.Add(sector);
      }
      ShapeBuilder2.AddDefaultLayers(settings, (string) null);
      return settings;
    }

    /// <summary>
    /// Returns factor * (BuildAmount - BuildRange) + constant, written as two products. With amount
    /// 50, range 30, factor 0.9 and constant 10 it gives 28. BuildKerbProfile uses 0.9 and 10;
    /// BuildJunctionProfile uses 0.6 and 8.
    /// </summary>
    private static Quantity ComputeHeightOffset(EvaluationContext context, double factor, double constant)
    {
      return ShapeBuilder2.BuildAmount(context) * (Quantity) factor - ShapeBuilder2.BuildRange(context) * (Quantity) factor + (Quantity) constant;
    }

    /// <summary>
    /// Builds a banded segment downward and a base plane item. Above these it places a body sector,
    /// an inner plane item, an inner segment and a void cover, positioned with shift, which moves
    /// them along -Z by a fraction of the gap between Value and Weight. Outer and inner metrics
    /// come from CreateMetrics with false and true.
    /// </summary>
    private static ChartSettings BuildKerbProfile(EvaluationContext context)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout outer = ShapeBuilder2.CreateMetrics(context, false);
      ShapeBuilder2.LabelLayout inner = ShapeBuilder2.CreateMetrics(context, true);
      // A Weight that is not positive falls back to Value, which makes the difference passed to
      // RoundToTenth zero.
      double weight = context.Weight > 0.0 ? context.Weight : context.Value;
      // drop is 0.47 times (Value - weight) before rounding; Value 10 and Weight 6 give 1.88. A
      // Weight above Value gives a negative drop, which makes the Z of shift positive.
      double drop = ShapeBuilder2.RoundToTenth(0.47 * (context.Value - weight));
      Vector3 shift = new Vector3(0.0, 0.0, -drop);
      // lower comes from ComputeHeightOffset(0.9, 10), and upper adds ScaledOffsetFromHeight(0.08,
      // 4.0) on top of it.
      Quantity lower = ShapeBuilder2.ComputeHeightOffset(context, 0.9, 10.0);
      Quantity upper = lower + ShapeBuilder2.ScaledOffsetFromHeight(context, 0.08, 4.0);
      ShapeBuilder2.AddSegment(settings, context, Resources.Strings.BNf(), Resources.Strings.bea(), Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, (Quantity) 0.0, false, true, ShapeBuilder2.ResolveMeasure(context, Resources.Strings.bDV()));
      ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEN(), Resources.Strings.beB(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, -ShapeBuilder2.ScaledOffset(context, 0.05, 2.0), (Quantity) 0.5, outer.Left + ShapeBuilder2.ScaledOffset(context, 0.04, 2.0), (double[]) null);
      Vector3 axisX;
      Vector3 axisY;
      Vector3 axisZ;
      // The frame built from BaseRotation is used only to project shift onto its X and Y axes. The
      // rounded projections become the inner coefficients of both the body and the cover.
      ShapeBuilder.BuildOrientation(ShapeBuilder2.BaseRotation, out axisX, out axisY, out axisZ);
      double shiftX = ShapeBuilder2.RoundToTenth(shift.Dot(axisX));
      double shiftY = ShapeBuilder2.RoundToTenth(shift.Dot(axisY));
      // The body is built directly as a SectorConfig. Its outer Limit is half of outer.Left and
      // its inner Limit is half of inner.Height, each passed through RoundToTenth, and Spacing
      // records lower.
      SectorConfig body = new SectorConfig()
      {
        Key = Resources.Strings.beb(),
        Heading = Resources.Strings.beC(),
        Theme = Resources.Strings.BnT(),
        Kind = Resources.Strings.bai(),
        Minimums = new double[3],
        Maximums = ShapeBuilder2.BaseRotation,
        Remarks = Resources.Strings.agB(),
        Outer = new DataNode()
        {
          Limit = new double?(ShapeBuilder2.RoundToTenth(outer.Left.Value / 2.0)),
          Coefficients = new double[2]
        },
        Inner = new DataNode()
        {
          Limit = new double?(ShapeBuilder2.RoundToTenth(inner.Height.Value / 2.0)),
          Coefficients = new double[2]{ shiftX, shiftY }
        },
        Spacing = ShapeBuilder2.RoundToTenth(lower.Value)
      };
      settings.Sectors.Add(body);
      // The inner plane item and segment start from shift rather than Origin. The plane item runs
      // from lower - 0.5 to upper + 0.5, and the segment starts at upper with inner metrics.
      ShapeBuilder2.CreateShape(settings, Resources.Strings.bar(), Resources.Strings.bec(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, shift, lower - (Quantity) 0.5, upper + (Quantity) 0.5, inner.Height);
      ShapeBuilder2.AddSegment(settings, context, Resources.Strings.BYh(), Resources.Strings.beD(), Resources.Strings.bBF(), ShapeBuilder2.UpAxis, shift, upper, true, false);
      // The cover repeats the body with IsVoid set. It takes half the Spacing values as limits,
      // starts Minimums at -0.01 and sets Spacing to lower + 0.02.
      SectorConfig cover = new SectorConfig()
      {
        Key = Resources.Strings.bed(),
        Heading = Resources.Strings.beE(),
        Theme = Resources.Strings.BnT(),
        Kind = Resources.Strings.q(),
        IsVoid = true,
        Minimums = new double[3]{ -0.01, 0.0, 0.0 },
        Maximums = ShapeBuilder2.BaseRotation,
        Remarks = Resources.Strings.agB(),
        Outer = new DataNode()
        {
          Limit = new double?(ShapeBuilder2.RoundToTenth(outer.Spacing.Value / 2.0)),
          Coefficients = new double[2]
        },
        Inner = new DataNode()
        {
          Limit = new double?(ShapeBuilder2.RoundToTenth(inner.Spacing.Value / 2.0)),
          Coefficients = new double[2]{ shiftX, shiftY }
        },
        Spacing = ShapeBuilder2.RoundToTenth(lower.Value + 0.02)
      };
      settings.Sectors.Add(cover);
      // The figure spans lower - 0.01 to upper + 0.6 from shift, using inner.Spacing.
      ShapeBuilder2.CreateFigure(settings, Resources.Strings.bee(), Resources.Strings.beF(), ShapeBuilder2.UpAxis, shift, lower - (Quantity) 0.01, upper + (Quantity) 0.6, inner.Spacing);
      // The tag text is bbo with bbP replaced by bef; BuildJunctionProfile uses bei in the same
      // template.
      ShapeBuilder2.AddDefaultLayers(settings, Resources.Strings.bbo().Replace(Resources.Strings.bbP(), Resources.Strings.bef()));
      return settings;
    }

    /// <summary>
    /// Produces three shapes depending on context.Code and special mode. A code other than beG
    /// builds a kerb-like stack without the Z shift, using CreateShape for the body and cover. beG
    /// in special mode builds a banded segment, a riser and an inner segment at rise. beG otherwise
    /// builds side bands to the bDV depth, stepped risers and two explicit labels.
    /// </summary>
    private static ChartSettings BuildJunctionProfile(EvaluationContext context)
    {
      ChartSettings settings = new ChartSettings();
      ShapeBuilder2.AddSheetLabels(settings, context);
      ShapeBuilder2.LabelLayout outer = ShapeBuilder2.CreateMetrics(context, false);
      ShapeBuilder2.LabelLayout inner = ShapeBuilder2.CreateMetrics(context, true);
      if (context.Code != Resources.Strings.beG())
      {
        // ComputeHeightOffset uses 0.6 and 8 here, compared with 0.9 and 10 in BuildKerbProfile.
        Quantity lower = ShapeBuilder2.ComputeHeightOffset(context, 0.6, 8.0);
        Quantity upper = lower + ShapeBuilder2.ScaledOffsetFromHeight(context, 0.08, 4.0);
        ShapeBuilder2.AddSegment(settings, context, Resources.Strings.BNf(), Resources.Strings.bea(), Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, (Quantity) 0.0, false, true, ShapeBuilder2.ResolveMeasure(context, Resources.Strings.bDV()));
        ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bEN(), Resources.Strings.beB(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, -ShapeBuilder2.ScaledOffset(context, 0.05, 2.0), (Quantity) 0.5, outer.Left + ShapeBuilder2.ScaledOffset(context, 0.04, 2.0), (double[]) null);
        // The body's three values are outer.Left, inner.Height and lower. The void copy below uses
        // the Spacing values and lower + 0.02, with its first coordinate at -0.01.
        settings.Sectors.Add(ShapeBuilder2.CreateShape(Resources.Strings.beg(), Resources.Strings.beH(), Resources.Strings.Bnl(), Resources.Strings.bai(), new double[3], ShapeBuilder2.BaseRotation, new (string, double)[3]
        {
          (Resources.Strings.BUJ(), outer.Left.Value),
          (Resources.Strings.BUj(), inner.Height.Value),
          (Resources.Strings.BNP(), lower.Value)
        }));
        ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bar(), Resources.Strings.bec(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, lower - (Quantity) 0.5, upper + (Quantity) 0.5, inner.Height, (double[]) null);
        // The inner segment starts at upper from the origin and uses inner metrics.
        ShapeBuilder2.AddSegment(settings, context, Resources.Strings.BYh(), Resources.Strings.beD(), Resources.Strings.bBF(), ShapeBuilder2.UpAxis, ShapeBuilder2.Origin, upper, true, false);
        settings.Sectors.Add(ShapeBuilder2.MarkAsVoid(ShapeBuilder2.CreateShape(Resources.Strings.beh(), Resources.Strings.beI(), Resources.Strings.Bnl(), Resources.Strings.q(), new double[3]
        {
          -0.01,
          0.0,
          0.0
        }, ShapeBuilder2.BaseRotation, new (string, double)[3]
        {
          (Resources.Strings.BUJ(), outer.Spacing.Value),
          (Resources.Strings.BUj(), inner.Spacing.Value),
          (Resources.Strings.BNP(), lower.Value + 0.02)
        })));
        ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bee(), Resources.Strings.beF(), ShapeBuilder2.UpAxis, lower - (Quantity) 0.01, upper + (Quantity) 0.6, inner.Spacing);
        ShapeBuilder2.AddDefaultLayers(settings, Resources.Strings.bbo().Replace(Resources.Strings.bbP(), Resources.Strings.bei()));
        return settings;
      }
      // rise is the top of the riser in both remaining branches.
      Quantity rise = ShapeBuilder2.ScaledOffset(context, 0.05, 2.5);
      if (ShapeBuilder2.IsSpecialMode(context))
      {
        // extra is not passed, so if AddSegment takes the band branch, the bands end at start +
        // default(Quantity).
        ShapeBuilder2.AddSegment(settings, context, Resources.Strings.BNf(), Resources.Strings.bea(), Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, (Quantity) 0.0, false, true);
        ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.beJ(), Resources.Strings.bej(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, (Quantity) (-0.5), rise, outer.Left + ShapeBuilder2.ScaledOffset(context, 0.08, 4.0), (double[]) null);
        ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.beK(), Resources.Strings.bek(), ShapeBuilder2.UpAxis, (Quantity) (-0.01), rise + (Quantity) 0.01, inner.Spacing);
        // The inner segment starts at rise, directly above the riser.
        ShapeBuilder2.AddSegment(settings, context, Resources.Strings.BYh(), Resources.Strings.beD(), Resources.Strings.bBF(), ShapeBuilder2.UpAxis, ShapeBuilder2.Origin, rise, true, false);
      }
      else
      {
        Quantity depth = ShapeBuilder2.ResolveMeasure(context, Resources.Strings.bDV());
        // The bands run from 0 to depth along -UpAxis with the outer layout and no outline. This
        // call adds no label, so the labels are added explicitly below.
        ShapeBuilder2.AddSideBands(settings, context, outer, Resources.Strings.BNf(), Resources.Strings.bea(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, (Quantity) 0.0, depth, false);
        ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.beJ(), Resources.Strings.beL(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, (Quantity) (-0.5), rise, outer.Left + ShapeBuilder2.ScaledOffset(context, 0.08, 4.0), (double[]) null);
        // The second riser starts 0.3 below rise and ends ScaledOffset(0.015, 0.8) above it.
        ShapeBuilder2.AddPlaneItem(settings, Resources.Strings.bel(), Resources.Strings.beM(), Resources.Strings.bai(), ShapeBuilder2.UpAxis, rise - (Quantity) 0.3, rise + ShapeBuilder2.ScaledOffset(context, 0.015, 0.8), outer.Left + ShapeBuilder2.ScaledOffset(context, 0.04, 2.0), (double[]) null);
        // This item reaches inner.Bottom below rise. The spanning item after it covers -depth -
        // 0.01 up to rise - inner.Bottom + 0.01, so the two meet with a hundredth of overlap.
        ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bem(), Resources.Strings.beN(), ShapeBuilder2.UpAxis, rise - inner.Bottom, rise + ShapeBuilder2.ScaledOffset(context, 0.015, 0.8) + (Quantity) 0.01, inner.Left);
        ShapeBuilder2.AddSimpleItem(settings, Resources.Strings.bEQ(), Resources.Strings.ben(), ShapeBuilder2.UpAxis, -depth - (Quantity) 0.01, rise - inner.Bottom + (Quantity) 0.01, inner.Spacing);
        settings.Series.Add(ShapeBuilder2.CreateLabel(Resources.Strings.baU(), ShapeBuilder2.UpAxis * -1.0, ShapeBuilder2.Origin, depth, false));
        // The upper label sits at rise - inner.Bottom and is the only label in this method marked
        // inner.
        settings.Series.Add(ShapeBuilder2.CreateLabel(Resources.Strings.bBF(), ShapeBuilder2.UpAxis, ShapeBuilder2.Origin, rise - inner.Bottom, true));
      }
      ShapeBuilder2.AddDefaultLayers(settings, (string) null);
      return settings;
    }

    /// <summary>
    /// Appends five groups to entries through a SeriesLookup. It then attaches an indicator list, a
    /// tag function, a filter function and a flag to nine series found by key.
    /// </summary>
    private static void PopulateMenuEntries(List<ComponentType> entries)
    {
      ShapeBuilder2.SeriesLookup lookup = new ShapeBuilder2.SeriesLookup();
      lookup.Items = entries;
      lookup.Items.Add(ShapeBuilder2.CreateGroup(Resources.Strings.beO(), Resources.Strings.beo(), Resources.Strings.SI(), (string) null));
      // Only this group gets a hint and has IsEnabled set to true.
      ComponentType enabledEntry = ShapeBuilder2.CreateGroup(Resources.Strings.beP(), Resources.Strings.bep(), Resources.Strings.SI(), (string) null);
      enabledEntry.Hint = Resources.Strings.beQ();
      enabledEntry.IsEnabled = true;
      lookup.Items.Add(enabledEntry);
      // This is the only group created with SK rather than SI.
      lookup.Items.Add(ShapeBuilder2.CreateGroup(Resources.Strings.beq(), Resources.Strings.beR(), Resources.Strings.SK(), (string) null));
      lookup.Items.Add(ShapeBuilder2.CreateGroup(Resources.Strings.ber(), Resources.Strings.beS(), Resources.Strings.SI(), (string) null));
      lookup.Items.Add(ShapeBuilder2.CreateGroup(Resources.Strings.bdE(), Resources.Strings.bes(), Resources.Strings.SI(), (string) null));
      
      // Each cached delegate uses the pattern field ?? (field = new ...): the first call creates
      // the delegate and stores it in a static field of CachedDelegates, and later calls reuse it.
      // combinedComponents is invoked separately for each of the three series that use it.
      Func<IEnumerable<ColumnFormula>> combinedComponents = ShapeBuilder2.CachedDelegates.GetCombinedIndicatorsAltFunc ?? (ShapeBuilder2.CachedDelegates.GetCombinedIndicatorsAltFunc = new Func<IEnumerable<ColumnFormula>>(ShapeBuilder2.CachedDelegates.Instance.GetCombinedIndicatorsAlt));
      // ExtraKeys is set on lookup before BuildKeys and BuildKeyList are bound. Those delegates
      // hold this lookup instance, so when they run they see its Items and ExtraKeys as they stand
      // at that time.
      lookup.ExtraKeys = new string[5]
      {
        Resources.Strings.bDW(),
        Resources.Strings.bDX(),
        Resources.Strings.beT(),
        Resources.Strings.bDx(),
        Resources.Strings.bDw()
      };
      // Each series given CreateIndicators(q, false) gets its own pair of tag and filter
      // delegates, and each of these calls passes false as the last argument.
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.ZL()), (IEnumerable<ColumnFormula>) ShapeBuilder2.CreateIndicators(Resources.Strings.q(), false), ShapeBuilder2.CachedDelegates.GetTagSetAEFunc ?? (ShapeBuilder2.CachedDelegates.GetTagSetAEFunc = new Func<EvaluationContext, string[]>(ShapeBuilder2.CachedDelegates.Instance.GetTagSetAE)), ShapeBuilder2.CachedDelegates.GetFilterFResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterFResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterFResult)), false);
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.rW()), (IEnumerable<ColumnFormula>) ShapeBuilder2.CreateIndicators(Resources.Strings.q(), false), ShapeBuilder2.CachedDelegates.GetTagSetAFFunc ?? (ShapeBuilder2.CachedDelegates.GetTagSetAFFunc = new Func<EvaluationContext, string[]>(ShapeBuilder2.CachedDelegates.Instance.GetTagSetAF)), ShapeBuilder2.CachedDelegates.GetFilterGResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterGResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterGResult)), false);
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.bdE()), (IEnumerable<ColumnFormula>) ShapeBuilder2.CreateIndicators(Resources.Strings.q(), false), ShapeBuilder2.CachedDelegates.GetTagSetAGFunc ?? (ShapeBuilder2.CachedDelegates.GetTagSetAGFunc = new Func<EvaluationContext, string[]>(ShapeBuilder2.CachedDelegates.Instance.GetTagSetAG)), ShapeBuilder2.CachedDelegates.GetFilterHResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterHResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterHResult)), false);
      // The bet series takes the combined components and lookup.BuildKeys. Delegates bound to
      // lookup are created fresh here rather than cached, because they belong to this particular
      // lookup.
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.bet()), combinedComponents(), new Func<EvaluationContext, string[]>(lookup.BuildKeys), ShapeBuilder2.CachedDelegates.GetFilterIResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterIResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterIResult)), false);
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.beO()), (IEnumerable<ColumnFormula>) ShapeBuilder2.CreateIndicators(Resources.Strings.q(), false), ShapeBuilder2.CachedDelegates.GetTagSetBEFunc ?? (ShapeBuilder2.CachedDelegates.GetTagSetBEFunc = new Func<EvaluationContext, string[]>(ShapeBuilder2.CachedDelegates.Instance.GetTagSetBE)), ShapeBuilder2.CachedDelegates.GetFilterJResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterJResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterJResult)), false);
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.ber()), (IEnumerable<ColumnFormula>) ShapeBuilder2.CreateIndicators(Resources.Strings.q(), false), ShapeBuilder2.CachedDelegates.GetTagSetBFFunc ?? (ShapeBuilder2.CachedDelegates.GetTagSetBFFunc = new Func<EvaluationContext, string[]>(ShapeBuilder2.CachedDelegates.Instance.GetTagSetBF)), ShapeBuilder2.CachedDelegates.GetFilterKResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterKResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterKResult)), false);
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.beq()), (IEnumerable<ColumnFormula>) ShapeBuilder2.CreateIndicators(Resources.Strings.q(), false), ShapeBuilder2.CachedDelegates.GetTagSetBGFunc ?? (ShapeBuilder2.CachedDelegates.GetTagSetBGFunc = new Func<EvaluationContext, string[]>(ShapeBuilder2.CachedDelegates.Instance.GetTagSetBG)), ShapeBuilder2.CachedDelegates.GetFilterLResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterLResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterLResult)), false);
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.beP()), combinedComponents(), ShapeBuilder2.CachedDelegates.GetTagSetMergedFunc ?? (ShapeBuilder2.CachedDelegates.GetTagSetMergedFunc = new Func<EvaluationContext, string[]>(ShapeBuilder2.CachedDelegates.Instance.GetTagSetMerged)), ShapeBuilder2.CachedDelegates.GetFilterMResultFunc ?? (ShapeBuilder2.CachedDelegates.GetFilterMResultFunc = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.CachedDelegates.Instance.GetFilterMResult)), false);
      // Only this last series passes true and uses BuildGauge, cached in CachedFilters.G, as its
      // filter.
      ShapeBuilder2.AddIndicatorsTo(lookup.FindSeries(Resources.Strings.beU()), combinedComponents(), new Func<EvaluationContext, string[]>(lookup.BuildKeyList), ShapeBuilder2.CachedFilters.G ?? (ShapeBuilder2.CachedFilters.G = new Func<EvaluationContext, ChartSettings>(ShapeBuilder2.BuildGauge)), true);
    }

    /// <summary>
    /// String == is ordinal and case-sensitive, so value must equal bet or beu exactly. A null
    /// value gives false unless one of those strings is null.
    /// </summary>
    private static bool IsOpenState(string value) => value == Resources.Strings.bet() || value == Resources.Strings.beu();
  }
}
