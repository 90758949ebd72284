/*
 * Builds chart settings for a family of panel layouts from an EvaluationContext and adjusts those
 * settings afterwards. Each Build* method starts with a new ChartSettings and calls AddFrame, then
 * takes sizes from BuildLayout, ResolveMeasure and the scaled-offset helpers. It then places plane
 * items, simple items, bar or graduated segments and series labels along axis vectors, and appends
 * tags. DrawSection and DrawRing add the shapes and end label for one direction, and the context
 * type decides which form is drawn. ApplyDimensionText and ApplyNoteText rewrite an existing
 * settings object's default name, code and tags, while the remaining members classify contexts,
 * filter options and rewire lookups.
 */
namespace Charting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;
using Resources;

internal static partial class ShapeBuilder2
{
  /// <summary>
  /// Builds a two-branch panel whose second branch is turned by angle degrees. It adds a solid
  /// sector and a void sector, both centred on the pivot, plus three items per branch. All branch
  /// items share the same lower and upper limits, so both branches have equal extent.
  /// </summary>
  private static ChartSettings BuildWheelPanel(
    EvaluationContext context,
    double angle)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    LayoutInfo layout = BuildLayout(context, false);
    // Converts degrees to radians, for example 90 becomes π/2.
    double radians = angle * 3.1415926535897931d / 180d;
    // Tangent of half the angle; at 90 degrees this is tan 45° = 1, so the pivot offset along Y
    // equals the radius.
    double halfTangent = Math.Tan(angle * 3.1415926535897931d / 360d);
    double radius = context.GetVariable(Strings.bnr());
    double height = layout.Height.Value;
    double spacing = layout.Spacing.Value;
    Quantity radiusLength = ResolveMeasure(context, Strings.bnr());
    Quantity clearance = ScaledOffset(context, 0.1, 4.0);
    // Takes the smaller of a rounded numeric estimate and the quantity-based one. For example,
    // with radius 100 from both sources at 90 degrees, the first is RoundToTenth(99.5) and the
    // second is 99, so 99 is used.
    Quantity lowerLimit = Quantity.Min(Quantity.FromNumber(RoundToTenth(radius * halfTangent - 0.5)), radiusLength * (Quantity) halfTangent - (Quantity) 1.0);
    Quantity upperLimit = radiusLength * (Quantity) halfTangent + clearance;
    
    // Pivot of the turn; with radius 100 at 90 degrees it lies at (-100, -100, 0).
    Vector3 center = new Vector3(-radius, -radius * halfTangent, 0.0);
    Vector3 straight = new Vector3(0.0, -1.0, 0.0);
    // Rounded to nine places so that values such as cos 90°, which is about 6e-17, become exactly
    // 0; at 90 degrees this gives (-1, 0, 0).
    Vector3 turned = new Vector3(Math.Round(-Math.Sin(radians), 9), Math.Round(Math.Cos(radians), 9), 0.0);
    
    settings.Sectors.Add(CreateShape(Strings.rz(), Strings.bEH(), Strings.BTT(), Strings.bai(), new double[3]
    {
      center.X,
      center.Y,
      center.Z
    }, null, new (string, double)[3]
    {
      (Strings.BUl(), 2.0 * radius),
      (Strings.BUM(), height),
      (Strings.Tw(), angle)
    }));
    
    // The void sector's height is capped at both spacing and height minus 2; with height 20 and
    // spacing 25 it is 18.
    settings.Sectors.Add(MarkAsVoid(CreateShape(Strings.bEh(), Strings.bEI(), Strings.BTT(), Strings.q(), new double[3]
    {
      center.X,
      center.Y,
      center.Z
    }, null, new (string, double)[3]
    {
      (Strings.BUl(), 2.0 * radius),
      (Strings.BUM(), Math.Min(spacing, height - 2.0)),
      (Strings.Tw(), angle)
    })));
    
    // The straight and turned branches get identical item sets, told apart only by the name
    // suffix.
    foreach ((string suffix, Vector3 direction) in new (string, Vector3)[2]
    {
      (Strings.Ff(), straight),
      (Strings.Di(), turned)
    })
    {
      // The plane item runs 0.5 past the upper limit and the simple item runs 0.6 past it, so the
      // simple item extends beyond the plane at both ends.
      AddPlaneItem(settings, Strings.bEi() + suffix, Strings.bEJ() + suffix + Strings.bEj(), Strings.bai(), direction, lowerLimit, upperLimit + (Quantity) 0.5, layout.Height, null);
      AddBarSegment(settings, context, layout, Strings.bEK() + suffix, Strings.bEk() + suffix, Strings.hS() + suffix, direction, upperLimit);
      AddSimpleItem(settings, Strings.bEi() + suffix + Strings.bdR(), Strings.bEL() + suffix + Strings.bEl(), direction, lowerLimit - (Quantity) 0.01, upperLimit + (Quantity) 0.6, layout.Spacing);
    }
    
    settings.Tags.Add(Strings.bEM());
    // The extra tag is added only for angles below 89 degrees.
    if (angle < 89.0)
    {
      settings.Tags.Add(Strings.bEm());
    }
    
    return settings;
  }
  
  /// <summary>
  /// Builds a straight panel with a down-branch, and a second, opposite branch when variant equals
  /// Strings.rW(). When variant equals Strings.bet(), the branch items use the alternate layout
  /// from BuildLayout(context, true).
  /// </summary>
  private static ChartSettings BuildLabelPanel(
    EvaluationContext context,
    string variant)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    var isDouble = variant == Strings.bet();
    LayoutInfo layout = BuildLayout(context, false);
    LayoutInfo branchLayout = isDouble ? BuildLayout(context, true) : layout;
    Quantity length = ResolveMeasure(context, Strings.bnq());
    
    // The main plane is centred on the origin and spans from -length-0.5 to length+0.5 along
    // UpAxis.
    AddPlaneItem(settings, Strings.bew(), Strings.beX(), Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - length, length + (Quantity) 0.5, layout.Height, null);
    AddSimpleItem(settings, Strings.bex(), Strings.beY(), UpAxis, Quantity.FromNumber(-0.6) - length, length + (Quantity) 0.6, layout.Spacing);
    AddBarSegment(settings, context, layout, Strings.bDb(), Strings.bey(), Strings.baU(), UpAxis * -1d, length);
    AddBarSegment(settings, context, layout, Strings.bEC(), Strings.beZ(), Strings.bBF(), UpAxis, length);
    
    var directions = new List<Vector3>
    {
      DownVector
    };
    if (variant == Strings.rW())
    {
      directions.Add(DownVector * -1d);
    }
    
    // Name suffixes are numbered only when there are two branches (1 and 2) and are empty for one.
    // Series names use 3 + index, giving 3 and 4.
    for (var index = 0; index < directions.Count; index++)
    {
      Vector3 direction = directions[index];
      var suffix = directions.Count > 1 ? Strings.es() + (index + 1).ToString() : Strings.q();
      var nameSuffix = directions.Count > 1 ? Strings.S() + (index + 1).ToString() : Strings.q();
      AddPlaneItem(settings, Strings.bDB() + nameSuffix, Strings.bFA() + suffix + Strings.dt(), Strings.bai(), direction, (Quantity) 0.0, length + (Quantity) 0.5, branchLayout.Height, null);
      AddSimpleItem(settings, Strings.bDB() + nameSuffix + Strings.bdR(), Strings.bFb() + suffix + Strings.dt(), direction, (Quantity) 0.0, length + (Quantity) 0.6, branchLayout.Spacing);
      AddBarSegment(settings, context, branchLayout, Strings.bDB() + nameSuffix + Strings.bFc(), Strings.bFD() + suffix, Strings.hS() + (3 + index), direction, length);
    }
    
    return settings;
  }
  
  /// <summary>
  /// Builds a short panel like the straight part of the label panel, but it uses the layout margin
  /// instead of the height and a fixed scaled depth instead of a resolved measure.
  /// </summary>
  private static ChartSettings BuildSkirtPanel(EvaluationContext context)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    LayoutInfo layout = BuildLayout(context, false);
    Quantity depth = ScaledOffset(context, 0.04, 2.0);
    
    AddPlaneItem(settings, Strings.BNz(), Strings.bOa(), Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - depth, depth + (Quantity) 0.5, layout.Margin, null);
    AddSimpleItem(settings, Strings.bEQ(), Strings.bOB(), UpAxis, Quantity.FromNumber(-0.01) - depth, depth + (Quantity) 0.01, layout.Spacing);
    AddBarSegment(settings, context, layout, Strings.bDb(), Strings.bEP(), Strings.baU(), UpAxis * -1d, depth);
    AddBarSegment(settings, context, layout, Strings.bEC(), Strings.bEp(), Strings.bBF(), UpAxis, depth);
    
    return settings;
  }
  
  /// <summary>
  /// Builds a stepped panel: a bar pointing down at 0, three stacked plane items that widen from
  /// the lower margin to the upper margin, and a bar pointing up at the top.
  /// </summary>
  private static ChartSettings BuildHeadPanel(EvaluationContext context)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    LayoutInfo layout = BuildLayout(context, false);
    LayoutInfo upperLayout = BuildLayout(context, true);
    // For example, an amount of 100 and a range of 40 give 0.35 × 100 − 0.35 × 40 + 6 = 27.
    Quantity neck = BuildAmount(context) * (Quantity) 0.35 - BuildRange(context) * (Quantity) 0.35 + (Quantity) 6.0;
    Quantity top = neck + ScaledOffsetFromHeight(context, 0.05, 2.0);
    
    AddBarSegment(settings, context, layout, Strings.bDb(), Strings.bea(), Strings.baU(), UpAxis * -1d, Quantity.FromNumber(0.0));
    // The three plane pieces overlap by 0.5. The lower piece reaches neck/2 + 0.5, the middle
    // piece uses the average of both margins from neck/2 to neck + 0.5, and the upper piece runs
    // from neck to top + 0.5.
    AddPlaneItem(settings, Strings.beg(), Strings.bOb(), Strings.bai(), UpAxis, (Quantity) (-0.5), neck * (Quantity) 0.5 + (Quantity) 0.5, layout.Margin, null);
    AddPlaneItem(settings, Strings.bBZ(), Strings.bOC(), Strings.bai(), UpAxis, neck * (Quantity) 0.5, neck + (Quantity) 0.5, (layout.Margin + upperLayout.Margin) * (Quantity) 0.5, null);
    AddPlaneItem(settings, Strings.bar(), Strings.bOc(), Strings.bai(), UpAxis, neck, top + (Quantity) 0.5, upperLayout.Margin, null);
    AddBarSegment(settings, context, upperLayout, Strings.bEC(), Strings.beD(), Strings.bBF(), UpAxis, top);
    AddSimpleItem(settings, Strings.aTL(), Strings.bOD(), UpAxis, (Quantity) (-0.6), top + (Quantity) 0.6, upperLayout.Spacing);
    
    return settings;
  }
  
  /// <summary>
  /// Builds a one-sided panel: a bar pointing down at 0, a body plane up to length, and two
  /// narrower end pieces that start 0.5 below length so they overlap the body.
  /// </summary>
  private static ChartSettings BuildTailPanel(EvaluationContext context)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    
    LayoutInfo layout = BuildLayout(context, false);
    Quantity length = ResolveMeasure(context, Strings.bnS());
    AddBarSegment(settings, context, layout, Strings.bas(), Strings.baT(), Strings.baU(), UpAxis * -1d, Quantity.FromNumber(0.0));
    AddPlaneItem(settings, Strings.BnC(), Strings.Wq(), Strings.bai(), UpAxis, (Quantity) (-0.5), length, layout.Margin, null);
    AddPlaneItem(settings, Strings.bEv(), Strings.bOd(), Strings.bai(), UpAxis, length - (Quantity) 0.5, length + ScaledOffset(context, 0.04, 1.5), layout.Margin - ScaledOffset(context, 0.08, 3.0), null);
    AddPlaneItem(settings, Strings.bOE(), Strings.bOe(), Strings.bai(), UpAxis, length - (Quantity) 0.5, length + ScaledOffset(context, 0.06, 2.0), layout.Margin * (Quantity) 0.55, null);
    
    return settings;
  }
  
  /// <summary>
  /// Builds a straight panel with bars at ±length and a stem that crosses the origin, with a base
  /// piece below the stem.
  /// </summary>
  private static ChartSettings BuildMidPanel(EvaluationContext context)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    LayoutInfo layout = BuildLayout(context, false);
    Quantity length = ResolveMeasure(context, Strings.bnq());
    Quantity stem = ResolveMeasure(context, Strings.bnT());
    
    AddPlaneItem(settings, Strings.bai(), Strings.bOF(), Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - length, length + (Quantity) 0.5, layout.Height, null);
    AddSimpleItem(settings, Strings.bEQ(), Strings.ben(), UpAxis, Quantity.FromNumber(-0.6) - length, length + (Quantity) 0.6, layout.Spacing);
    AddBarSegment(settings, context, layout, Strings.bDb(), Strings.bEb(), Strings.baU(), UpAxis * -1d, length);
    AddBarSegment(settings, context, layout, Strings.bEC(), Strings.bEc(), Strings.bBF(), UpAxis, length);
    // The stem is split 40% below and 60% above the origin; a stem of 50 spans -20 to 30.
    Quantity stemBottom = stem * (Quantity) (-0.4);
    Quantity stemTop = stem * (Quantity) 0.6;
    
    // The stem width grows linearly with the context value; a value of 40 gives 1.55 × 40 + 18 =
    // 80.
    AddPlaneItem(settings, Strings.BnW(), Strings.bNI(), Strings.bai(), UpAxis, stemBottom, stemTop, RoundToTenth(1.55 * context.Value + 18.0), null);
    AddPlaneItem(settings, Strings.Bnx(), Strings.bOf(), Strings.bai(), UpAxis, stemBottom - ScaledOffset(context, 0.04, 2.0), stemBottom + (Quantity) 0.5, layout.Top, null);
    // The extra tag is added only for values above 50 and embeds the number 50 in its text.
    if (context.Value > 50.0)
    {
      settings.Tags.Add(Strings.bOG() + 50.0.ToString(Strings.i()) + Strings.bOg());
    }
    
    settings.Tags.Add(Strings.bHd());
    
    return settings;
  }
  
  /// <summary>
  /// Builds a panel with a body centred on the origin and a graduated segment on each side from
  /// half to half + reach. The simple item covers the full span plus 0.6 at each end.
  /// </summary>
  private static ChartSettings BuildFootPanel(EvaluationContext context)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    
    LayoutInfo layout = BuildLayout(context, false);
    Quantity half = ResolveMeasure(context, Strings.bnV()) * (Quantity) 0.5;
    Quantity reach = ResolveMeasure(context, Strings.bnU());
    AddPlaneItem(settings, Strings.bOH(), Strings.bOh(), Strings.bai(), UpAxis, Quantity.FromNumber(0.0) - half, half, RoundToTenth(1.2 * context.Value + 10.0), null);
    AddGraduatedSegment(settings, context, layout, Strings.bOI(), Strings.bEP(), Strings.baU(), UpAxis * -1d, half, half + reach);
    AddGraduatedSegment(settings, context, layout, Strings.bOi(), Strings.bEp(), Strings.bBF(), UpAxis, half, half + reach);
    
    AddSimpleItem(settings, Strings.bEQ(), Strings.ben(), UpAxis, Quantity.FromNumber(-0.6) - half - reach, half + reach + (Quantity) 0.6, layout.Spacing);
    
    settings.Tags.Add(Strings.bHd());
    
    return settings;
  }
  
  /// <summary>
  /// Builds a capped panel: a graduated segment pointing down, a body up to height, and a cap
  /// figure that occupies the last upperLayout.Width of the height. The series label is placed
  /// where the cap begins.
  /// </summary>
  private static ChartSettings BuildCapPanel(EvaluationContext context)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    LayoutInfo layout = BuildLayout(context, false);
    LayoutInfo upperLayout = BuildLayout(context, true);
    Quantity reach = ResolveMeasure(context, Strings.bnU());
    Quantity height = ResolveMeasure(context, Strings.bnV());
    AddGraduatedSegment(settings, context, layout, Strings.bOJ(), Strings.bea(), Strings.baU(), UpAxis * -1d, Quantity.FromNumber(0.0), reach);
    AddPlaneItem(settings, Strings.bOH(), Strings.bOj(), Strings.bai(), UpAxis, (Quantity) (-0.5), height, RoundToTenth(1.25 * context.Value + 10.0), null);
    Quantity capStart = height - upperLayout.Width;
    
    bool isPrimary = context.Type == Strings.Bme();
    // Contexts that are not primary get a cap diameter reduced by a scaled offset.
    CreateFigure(settings, Strings.bOK(), Strings.bOk(), UpAxis, Origin, capStart, height + (Quantity) 0.01, isPrimary ? upperLayout.Left : upperLayout.Left - ScaledOffsetFromHeight(context, 0.03, 1.0));
    AddSimpleItem(settings, Strings.bEQ(), Strings.bOD(), UpAxis, Quantity.FromNumber(-0.6) - reach, capStart + (Quantity) 0.01, upperLayout.Spacing);
    
    settings.Series.Add(CreateLabel(Strings.bBF(), UpAxis, Origin, capStart, true));
    settings.Tags.Add(Strings.bHd());
    
    return settings;
  }
  
  /// <summary>
  /// Edits default name, code and tags for a built panel. It does nothing unless the input is known
  /// and the type's identifier is in CoupleFamilyTypes. ApplyNoteText runs in the middle, after the
  /// code suffix has been chosen.
  /// </summary>
  private static void ApplyDimensionText(
    ComponentType type,
    EvaluationContext context,
    ChartSettings settings)
  {
    if (!IsKnownInput(context) || !Enumerable.Contains(CoupleFamilyTypes, type.Identifier))
    {
      return;
    }
    
    var isPrimary = context.Type == Strings.Bme();
    var isCompact = false;
    if (isPrimary)
    {
      // For primary contexts, every sector that matches ShouldSkip is closed.
      foreach (SectorConfig sector in settings.Sectors.Where(ShouldSkip))
      {
        sector.IsOpen = false;
      }
    }
    
    // For the Strings.BqU() type with a non-empty code, the code and its surrounding separators
    // are removed from the name and code.
    if (type.Identifier == Strings.BqU() && context.Code.Length > 0)
    {
      settings.DefaultName = settings.DefaultName.Replace(Strings.es() + context.Code + Strings.es(), Strings.es());
      settings.DefaultCode = settings.DefaultCode.Replace(Strings.dr() + context.Code + Strings.LY(), Strings.LY());
    }
    
    // When the context type is empty, Strings.Bmf() is appended in its place.
    settings.DefaultName = settings.DefaultName + Strings.es() + (context.Type.Length > 0 ? context.Type : Strings.Bmf());
    isCompact = IsCompactForm(context);
    // Chooses the code suffix by precedence: identifier Zr, then identifier BqU, then special
    // form, then type bOL, then type Zq, then compact, then primary, else the default. Because
    // special form is tested before type bOL, a Sd/bOL context gets bOO.
    settings.DefaultCode += type.Identifier == Strings.Zr() ? Strings.bOP() : type.Identifier == Strings.BqU() ? Strings.bOo() : (IsSpecialForm(context) ? Strings.bOO() : (context.Type == Strings.bOL() ? Strings.bOn() : (context.Type == Strings.Zq() ? Strings.bON() : (isCompact ? Strings.bOm() : (isPrimary ? Strings.bOM() : Strings.bOl())))));
    settings.Tags.Add(Strings.bOp());
    if (isPrimary)
    {
      settings.Tags.Add(isCompact ? Strings.bOq() : Strings.bOQ());
    }
    
    ApplyNoteText(type, context, settings);
    // The tolerances keep exactly 15 and 65 inside the range, so this tag only fires for values
    // strictly outside 15–65.
    if (context.Type == Strings.Bmf() && (context.Value > 65.000000001 || context.Value < 14.999999999))
    {
      settings.Tags.Add(Strings.bOR() + context.Value.ToString(Strings.KP(), InvariantCulture) + Strings.bOr() + 15.0.ToString(Strings.i()) + Strings.ca() + 65.0.ToString(Strings.i()) + Strings.bOS());
    }
    
    if (type.Identifier == Strings.BqU() && context.Code.Length > 0)
    {
      settings.Tags.Add(Strings.bOs());
    }
  }
  
  /// <summary>
  /// Sets a label's category and title from regex matches on text. It returns without changes for a
  /// null label, a name with no component, no matching pattern, or a category that is not among the
  /// component's DefaultKeys.
  /// </summary>
  private static void ApplyLabelStyle(
    string text,
    LabelInfo label)
  {
    if (ReferenceEquals(label, null))
    {
      return;
    }
    
    var component = FindItemByName(label.Name);
    if (ReferenceEquals(component, null))
    {
      return;
    }
    
    var category = (string) null;
    if (Regex.IsMatch(text, Strings.bOT()))
    {
      // Matching both bOT and bOt gives bOu, matching only bOT gives bOU, and matching bOV alone
      // gives bOv.
      category = Regex.IsMatch(text, Strings.bOt()) ? Strings.bOu() : Strings.bOU();
    }
    else if (Regex.IsMatch(text, Strings.bOV()))
    {
      category = Strings.bOv();
    }
    
    if (category == null || !Enumerable.Contains(component.DefaultKeys, category))
    {
      return;
    }
    
    label.Category = category;
    var options = component.GetOptions(category);
    // The first regex whose option exists wins (Bme, then bOL, then Zq). Otherwise bOL is used
    // when MinScale exceeds 65 and it is offered, then Bmf if offered, then the first option, or
    // the default value when there are no options.
    label.Title = (!Regex.IsMatch(text, Strings.bOW()) || !Enumerable.Contains(options, Strings.Bme())) ? ((!Regex.IsMatch(text, Strings.bOw()) || !Enumerable.Contains(options, Strings.bOL())) ? ((!Regex.IsMatch(text, Strings.Zq()) || !Enumerable.Contains(options, Strings.Zq())) ? (label.MinScale > 65.0 && Enumerable.Contains(options, Strings.bOL()) ? Strings.bOL() : (Enumerable.Contains(options, Strings.Bmf()) ? Strings.Bmf() : Enumerable.FirstOrDefault(options))) : Strings.Zq()) : Strings.bOL()) : Strings.Bme();
    
    if (label.Name == Strings.BqU())
    {
      label.Code = null;
    }
  }
  
  internal static bool IsCompactForm(
    EvaluationContext context)
  {
    // True for types bOL and Zq, and for type Bme unless the name is Sd or Sc. It requires a
    // non-null context with known input.
    return context != null && IsKnownInput(context) && (context.Type == Strings.bOL() || context.Type == Strings.Zq() || (context.Type == Strings.Bme() && context.Name != Strings.Sd() && context.Name != Strings.Sc()));
  }
  
  internal static bool IsSpecialForm(
    EvaluationContext context)
  {
    // Every special-form context is also compact, since type bOL alone satisfies IsCompactForm.
    return context != null && IsKnownInput(context) && context.Name == Strings.Sd() && context.Type == Strings.bOL();
  }
  
  /// <summary>
  /// Narrows options to those the filter accepts at this width. The input is returned unchanged for
  /// null options, a non-positive or NaN width, an unrecognised name, or when filtering would leave
  /// nothing.
  /// </summary>
  internal static string[] FilterByWidth(
    string name,
    double width,
    string[] options)
  {
    var filter = new RateFilter();
    filter.Threshold = width;
    if (options == null || !(filter.Threshold > 0.0) || !IsKnownName2(name))
    {
      return options;
    }
    
    var filtered = Enumerable.ToArray(Enumerable.Where(options, filter.Accepts));
    if (filtered.Length == 0)
    {
      return options;
    }
    
    return filtered;
  }
  
  /// <summary>
  /// For each allowed type, OptionsByName is replaced by a binding that holds the previous resolver
  /// and the GrooveSizes that pass a per-type filter. Sd types also get their Resolver wrapped.
  /// Each call adds another wrapping layer.
  /// </summary>
  private static void WrapSymbolSelectors(
    List<ComponentType> types)
  {
    foreach (ComponentType type in Enumerable.Where(types, CachedDelegates.Instance.PartIsInAllowedSet))
    {
      var filter = new NameFilter3
      {
        Position = type
      };
      var binding = new KeyListBinding
      {
        Values = Enumerable.ToArray(Enumerable.Where(GrooveSizes, filter.Includes)),
        Resolver = type.OptionsByName
      };
      type.OptionsByName = binding.Lookup;
      
      if (type.Identifier == Strings.Sd())
      {
        var config = new ConfigBinding
        {
          Primary = type.Resolver
        };
        type.Resolver = config.Select;
      }
    }
  }
  
  /// <summary>
  /// Draws one end section from start to start + layout.Width. Type Zq is handed to DrawRing, which
  /// adds its own figure and label, so the early return keeps them from being added twice.
  /// </summary>
  private static void DrawSection(
    ChartSettings settings,
    EvaluationContext context,
    LayoutInfo layout,
    string name,
    string label,
    string seriesName,
    Vector3 direction,
    Quantity start)
  {
    if (context.Type == Strings.Zq())
    {
      DrawRing(settings, context, layout, name, label, seriesName, direction, start);
      return;
    }
    
    Quantity end = start + layout.Width;
    if (context.Type == Strings.bOL())
    {
      Quantity capLength = AddRangeMarker(context, layout, 0.08, 8.0);
      Quantity neckLength = AddRangeMarker(context, layout, 0.03, 4.0);
      Quantity lipDepth = AddRangeMarker(context, layout, 0.02, 1.0);
      // For example, with Width 50, cap 10 and neck 5, the cap runs from start+40 to start+50 and
      // the neck from start+35 to start+40. The neck diameter is reduced by twice the lip depth.
      Quantity capStart = end - capLength;
      Quantity neckStart = capStart - neckLength;
      CreateShape(settings, name, label + Strings.bOX(), Strings.bai(), direction, Origin, start - (Quantity) 0.5, neckStart, layout.Left);
      CreateShape(settings, name + Strings.bOx(), label + Strings.bOY(), Strings.bai(), direction, Origin, neckStart, capStart, layout.Left - lipDepth * (Quantity) 2.0);
      CreateShape(settings, name + Strings.bdS(), label + Strings.bOy(), Strings.bai(), direction, Origin, capStart, end, layout.Left);
    }
    else
    {
      Quantity collarLength = AddRangeMarker(context, layout, 0.03, 1.5);
      Quantity ringHalf = AddRangeMarker(context, layout, 0.012, 0.8);
      // In the other form, the ring is centred at the middle of the width, and the collar starts
      // 0.3 before end − collarLength so it overlaps the body.
      Quantity ringCenter = start + layout.Width * (Quantity) 0.5;
      CreateShape(settings, name, label + Strings.bOZ(), Strings.bai(), direction, Origin, start - (Quantity) 0.5, end - collarLength, layout.Left);
      CreateShape(settings, name + Strings.bdQ(), label + Strings.bOz(), Strings.bai(), direction, Origin, end - collarLength - (Quantity) 0.3, end, layout.Left - AddRangeMarker(context, layout, 0.03, 1.5));
      CreateShape(settings, name + Strings.bFl(), label + Strings.bny(), Strings.bai(), direction, Origin, ringCenter - ringHalf, ringCenter + ringHalf, layout.Left + AddRangeMarker(context, layout, 0.02, 1.0));
    }
    
    CreateFigure(settings, name + Strings.bdR(), label + Strings.bDm(), direction, Origin, start - (Quantity) 0.6, end + (Quantity) 0.01, layout.Spacing);
    settings.Series.Add(CreateLabel(seriesName, direction, Origin, end, layout.IsFilled));
  }
  
  /// <summary>
  /// Draws a flanged end: body, hub, flange and face shapes stacked toward top, an outer figure,
  /// eight bolt figures and a series label at top.
  /// </summary>
  private static void DrawRing(
    ChartSettings settings,
    EvaluationContext context,
    LayoutInfo layout,
    string name,
    string label,
    string seriesName,
    Vector3 direction,
    Quantity start)
  {
    // Filled layouts with a positive weight size the bolts by weight; all other cases use the
    // context value.
    double size = layout.IsFilled && context.Weight > 0.0 ? context.Weight : context.Value;
    Quantity top = start + AddRangeMarker(context, layout, 0.55, 60.0);
    Quantity flangeThickness = AddRangeMarker(context, layout, 0.08, 14.0);
    Quantity flangeDiameter = AddRangeMarker(context, layout, 1.6, 95.0);
    Quantity hubDiameter = layout.Left + AddRangeMarker(context, layout, 0.15, 10.0);
    Quantity faceDepth = AddRangeMarker(context, layout, 0.01, 1.5);
    CreateShape(settings, name, label + Strings.boA(), Strings.bai(), direction, Origin, start - (Quantity) 0.5, top - flangeThickness + (Quantity) 0.5, layout.Left);
    CreateShape(settings, name + Strings.boa(), label + Strings.boB(), Strings.bai(), direction, Origin, top - flangeThickness - AddRangeMarker(context, layout, 0.1, 8.0), top - flangeThickness + (Quantity) 0.5, hubDiameter);
    CreateShape(settings, name + Strings.bJW(), label + Strings.bob(), Strings.bai(), direction, Origin, top - flangeThickness, top - faceDepth, flangeDiameter);
    CreateShape(settings, name + Strings.boC(), label + Strings.boc(), Strings.bai(), direction, Origin, top - faceDepth - (Quantity) 0.5, top, layout.Left + AddRangeMarker(context, layout, 0.4, 20.0));
    CreateFigure(settings, name + Strings.bdR(), label + Strings.bDm(), direction, Origin, start - (Quantity) 0.6, top + (Quantity) 0.01, layout.Spacing);
    // Sizes above 65, with a small tolerance, get 8 bolts and the rest get 4. Eight figures are
    // always created, and with 4 bolts the odd-indexed ones are closed.
    var boltCount = size > 65.000000001 ? 8 : 4;
    // The bolt circle radius is the average of the flange radius and the mean of two scaled
    // markers.
    double boltRadius = RoundToTenth((flangeDiameter.Value / 2.0 + (AddRangeMarker(context, layout, 1.1, 6.0).Value + AddRangeMarker(context, layout, 0.15, 10.0).Value) / 2.0) / 2.0);
    // A size of 100 gives bolts of 0.06 × 100 + 12 = 18.
    double boltSize = RoundToTenth(0.06 * size + 12.0);
    // The side vector depends on whether the direction has a Z component of at least 0.9. Bolts
    // lie in the plane spanned by side and across, where across is perpendicular to both side and
    // the direction.
    var side = Math.Abs(direction.Z) < 0.9 ? ForwardVector : UpAxis;
    var across = direction.Cross(side).Normalized;
    for (var index = 0; index < 8; index++)
    {
      var visible = boltCount == 8 || index % 2 == 0;
      // With 8 bolts the angles are 22.5°, 67.5° and so on. With 4, index/2 uses integer division,
      // giving 45°, 90°, 135°, … 360°, and the even indices (45°, 135°, 225°, 315°) stay visible.
      double boltAngle = boltCount == 8
        ? Math.PI / 8.0 + 6.2831853071795862d * index / 8.0
        : Math.PI / 4.0 + 6.2831853071795862d * ((index / 2) / 4.0) + (index % 2) * Math.PI / 4.0;
      
      var position = across * (boltRadius * Math.Cos(boltAngle)) + side * (boltRadius * Math.Sin(boltAngle));
      position = new Vector3(Math.Round(position.X, 3), Math.Round(position.Y, 3), Math.Round(position.Z, 3));
      CreateFigure(settings, name + Strings.boD() + (index + 1), label + Strings.bod() + (index + 1) + Strings.boE(), direction, position, top - flangeThickness - (Quantity) 0.5, top + (Quantity) 0.5, Quantity.FromNumber(boltSize));
      if (!visible)
      {
        // Relies on CreateFigure having just appended this bolt as the last sector.
        settings.Sectors[settings.Sectors.Count - 1].IsOpen = false;
      }
    }
    
    settings.Series.Add(CreateLabel(seriesName, direction, Origin, top, layout.IsFilled));
  }
  
  /// <summary>
  /// Builds a block centred on the origin along UpAxis. It has a body plane and five simple items
  /// stepping outward from the anchor (end, groove, middle, groove, end), with the grooves narrower
  /// by twice the wall. Two feet sit at ±footOffset.
  /// </summary>
  private static ChartSettings BuildBaseBlock(EvaluationContext context)
  {
    var settings = new ChartSettings();
    AddFrame(settings, context);
    
    AddAnnotation(settings, Strings.boe(), Strings.boF(), Strings.bof(), 50);
    
    LayoutInfo layout = BuildLayout(context, false);
    Quantity anchor = ScaledOffset(context, 0.01, 1.0);
    Quantity length = ScaledOffset(context, 0.3, 30.0);
    Quantity width = layout.Left + ScaledOffset(context, 0.22, 16.0);
    Quantity wall = ScaledOffset(context, 0.02, 1.0);
    AddPlaneItem(settings, Strings.boG(), Strings.bog(), Strings.bai(), UpAxis, length * (Quantity) (-0.5), length * (Quantity) 0.5, width, null);
    Quantity collar = ScaledOffset(context, 0.08, 8.0);
    Quantity groove = ScaledOffset(context, 0.03, 4.0);
    Quantity inner = anchor + collar;
    Quantity outer = inner + groove;
    // The ±0.01 extensions make neighbouring items overlap slightly at their shared boundaries.
    AddSimpleItem(settings, Strings.boH(), Strings.boh(), UpAxis, length * (Quantity) (-0.5) - (Quantity) 0.01, Quantity.FromNumber(0.0) - outer, layout.Left);
    AddSimpleItem(settings, Strings.boI(), Strings.boi(), UpAxis, Quantity.FromNumber(0.0) - outer - (Quantity) 0.01, Quantity.FromNumber(0.0) - inner + (Quantity) 0.01, layout.Left - wall * (Quantity) 2.0);
    AddSimpleItem(settings, Strings.bEQ(), Strings.boJ(), UpAxis, Quantity.FromNumber(0.0) - inner, inner, layout.Left);
    AddSimpleItem(settings, Strings.boj(), Strings.boK(), UpAxis, inner - (Quantity) 0.01, outer + (Quantity) 0.01, layout.Left - wall * (Quantity) 2.0);
    AddSimpleItem(settings, Strings.bok(), Strings.boL(), UpAxis, outer, length * (Quantity) 0.5 + (Quantity) 0.01, layout.Left);
    double footOffset = RoundToTenth((ScaledOffset(context, 1.1, 6.0).Value + ScaledOffset(context, 0.22, 16.0).Value) / 2.0 + 0.06 * context.Value + 4.0);
    double footWidth = RoundToTenth(0.1 * context.Value + 10.0);
    // The sign mirrors each foot across the Y axis.
    foreach ((string suffix, double sign) in new (string, double)[2]
    {
      (Strings.Ff(), 1.0),
      (Strings.Di(), -1.0)
    })
    {
      AddSizedPart(settings, Strings.bLw() + suffix, Strings.bol() + suffix + Strings.boM(), Strings.bai(), Quantity.FromNumber(-footWidth / 2.0), Quantity.FromNumber(footWidth / 2.0), length * (Quantity) 0.45, ScaledOffset(context, 0.12, 12.0), 0.0, sign * footOffset);
      AddSegmentedPart(settings, Strings.bgs() + suffix, Strings.bom() + suffix + Strings.boM(), Strings.boe(), ForwardVector, new Vector3(0.0, sign * footOffset, 0.0), Quantity.FromNumber(RoundToTenth(-footWidth / 2.0 - 0.08 * context.Value - 6.0)), Quantity.FromNumber(RoundToTenth(footWidth / 2.0 + 0.08 * context.Value + 6.0)), Quantity.FromNumber(RoundToTenth(0.04 * context.Value + 8.0)));
    }
    
    settings.Series.Add(CreateLabel(Strings.baU(), UpAxis * -1d, Origin, anchor, false));
    settings.Series.Add(CreateLabel(Strings.bBF(), UpAxis, Origin, anchor, false));
    
    settings.Tags.Add(Strings.boN());
    settings.Tags.Add(Strings.bon());
    
    return settings;
  }
  
  /// <summary>
  /// Adjusts code and tags by type: bOL, Zq, then the remaining compact contexts, which can only be
  /// type Bme with a name other than Sd or Sc.
  /// </summary>
  private static void ApplyNoteText(
    ComponentType type,
    EvaluationContext context,
    ChartSettings settings)
  {
    if (context.Type == Strings.bOL())
    {
      settings.DefaultCode = settings.DefaultCode.Replace(Strings.boO(), IsSpecialForm(context) ? Strings.boP() : Strings.boo());
      settings.Tags.Add(IsSpecialForm(context) ? Strings.bop().Replace(Strings.boQ(), Strings.boq()) : Strings.bop());
      
      // The small tolerance keeps exactly 65 included.
      if (context.Value <= 65.000000001)
      {
        settings.Tags.Add(Strings.boR() + context.Value.ToString(Strings.KP(), InvariantCulture) + Strings.bor());
      }
    }
    else if (context.Type == Strings.Zq())
    {
      settings.DefaultCode = settings.DefaultCode.Replace(Strings.boO(), Strings.boS());
      settings.Tags.Add(Strings.bos());
      settings.Tags.Add(Strings.bon());
    }
    else if (IsCompactForm(context))
    {
      settings.DefaultCode = settings.DefaultCode.Replace(Strings.boT(), Strings.bot());
    }
  }
  
  internal static bool IsRoundShape(
    EvaluationContext context)
  {
    // Compares Source using ordinal, case-insensitive matching and is false for a null context.
    return context != null && System.String.Equals(context.Source, Strings.boU(), System.StringComparison.OrdinalIgnoreCase);
  }
  
  internal static bool IsSquareShape(
    EvaluationContext context)
  {
    return context != null && System.String.Equals(context.Source, Strings.bou(), System.StringComparison.OrdinalIgnoreCase);
  }
  
  internal static bool IsStandardShape(
    EvaluationContext context)
  {
    // A round source must have its name in FirstGroupTypes, and a square source must have its name
    // in SecondGroupTypes.
    return context != null && ((IsRoundShape(context) && Enumerable.Contains(FirstGroupTypes, context.Name)) || (IsSquareShape(context) && Enumerable.Contains(SecondGroupTypes, context.Name)));
  }
  
  private static bool IsPrimaryRound(
    EvaluationContext context)
  {
    return IsRoundShape(context) && context.Type == Strings.boV();
  }
  
  /// <summary>
  /// Builds a column formula whose Transform and Evaluator are both bound to the same Line2
  /// instance, so they share its slope, intercept and alternate flag.
  /// </summary>
  private static ColumnFormula CreateSymbol(
    string id,
    string template,
    double slope,
    double intercept,
    Func<EvaluationContext, bool> condition,
    string label = "",
    bool useAlternate = false)
  {
    var line = new Line2
    {
      Slope = slope,
      Intercept = intercept,
      UseAlternate = useAlternate
    };
    return new ColumnFormula
    {
      Id = id,
      Template = template,
      Transform = line.Smooth,
      Evaluator = line.Evaluate,
      Condition = condition,
      Label = label
    };
  }
}
