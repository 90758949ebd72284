/*
 * Builds chart settings for several component shapes by stacking plane items, simple items,
 * segments and sectors along direction vectors, with every size scaled from the evaluation
 * context. ApplyLayers adds new groups to a shared component list and rewires resolvers and option
 * providers on components it finds by name, so those components later build through the builders
 * here. IsPrimaryKind, IsMarked and MatchesKind are checked in that fixed order to pick labels,
 * materials and scaled values. ApplyPostProcess then rewrites tags and the default code after a
 * build. DrawMarker and DrawSurface add reusable sub-assemblies along one direction, and
 * CreateRing supplies a toothed outline for DrawMarker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Geometry;
using Strings = Resources.Strings;

#nullable disable
namespace Charting
{
  internal static partial class ShapeBuilder2
  {
    /// <summary>
    /// The kind string drives every choice here. It decides whether the shape is open, whether it
    /// takes the rectangular or the axial layout (by prefix), whether it has one or two branch
    /// directions, and which note text is added.
    /// </summary>
    private static ChartSettings BuildShape(EvaluationContext context, string kind)
    {
      ChartSettings settings = new ChartSettings();
      AddSheetLabels(settings, context);
      bool open = IsOpenState(kind);
      LabelLayout inner = CreateMetrics(context, false);
      // When the kind is not open, outer reuses inner, so every term below that uses outer
      // measures the same metrics as inner.
      LabelLayout outer = open ? CreateMetrics(context, true) : inner;
      // Open kinds measure their size with BuildRange and all other kinds use BuildAmount.
      Quantity size = open ? BuildRange(context) : BuildAmount(context);
      bool isRect = kind.StartsWith(Strings.beV());
      List<Vector3> directions = new List<Vector3>();
      Quantity left;
      Quantity right;
      Quantity reach;
      if (!isRect)
      {
        // In the axial layout both sides get the same extent. For example, size 100 with
        // BuildAmount 40 gives 60 + 2 + 12 = 74 on each side.
        left = right = size * (Quantity)0.6 + BuildAmount(context) * (Quantity)0.05 + (Quantity)12d;
        reach = ScaledOffset(context, 0.6, 14d);
        // The first branch points along DownVector. Only the rW kind adds the opposite direction
        // as a second branch.
        directions.Add(DownVector);
        if (kind == Strings.rW())
          directions.Add(DownVector * -1d);
      }
      else
      {
        // In the rectangular layout, reach mixes inner and outer label tops. The wide and narrow
        // extents then set how far the axis runs on each side.
        reach = inner.Top * (Quantity)(0.5 / Radius) + outer.Top * (Quantity)0.5 + ScaledOffset(context, 0.05, 6d);
        Quantity wide = inner.Height * (Quantity)0.5 + outer.Height * (Quantity)0.75 + ScaledOffset(context, 0.1, 8d);
        Quantity narrow = outer.Height * (Quantity)0.75 + ScaledOffset(context, 0.1, 8d);
        // The bev kind swaps which side gets the wider extent and mirrors the diagonal's X sign.
        bool flipped = kind == Strings.bev();
        left = flipped ? narrow : wide;
        right = flipped ? wide : narrow;
        // Branches in the rectangular layout are diagonals in the XY plane. Only the beW kind adds
        // the second diagonal.
        directions.Add(new Vector3(flipped ? Radius : -Radius, Radius, 0d));
        if (kind == Strings.beW())
          directions.Add(new Vector3(-Radius, -Radius, 0d));
      }
      // The axial plane item spans from -0.5 - left to right + 0.5, so it overhangs both axial
      // segments by half a unit. The simple item overhangs them by 0.6.
      AddPlaneItem(settings, Strings.bew(), Strings.beX(), Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - left, right + (Quantity)0.5, inner.Height, null);
      AddSimpleItem(settings, Strings.bex(), Strings.beY(), UpAxis, Quantity.FromNumber(-0.6) - left, right + (Quantity)0.6, inner.Spacing);
      // Two axial segments start at Origin: one runs down by left and one runs up by right.
      AddSegment(settings, context, Strings.bDb(), Strings.bey(), Strings.baU(), UpAxis * -1d, Origin, left, false, false, default(Quantity));
      AddSegment(settings, context, Strings.bEC(), Strings.beZ(), Strings.bBF(), UpAxis, Origin, right, false, false, default(Quantity));
      for (int index = 0; index < directions.Count; ++index)
      {
        Vector3 direction = directions[index];
        // With more than one branch, each branch's identifiers get a 1-based index so the names
        // stay distinct. With a single branch, both suffixes are Strings.q().
        string number = directions.Count > 1 ? Strings.es() + (index + 1).ToString() : Strings.q();
        string suffix = directions.Count > 1 ? Strings.S() + (index + 1).ToString() : Strings.q();
        string shapeSuffix = isRect ? Strings.bez() : Strings.q();
        // Each branch's plane item runs from 0 to reach + 0.5 along its own direction.
        AddPlaneItem(settings, Strings.bDB() + suffix, Strings.bFA() + number + Strings.dt() + shapeSuffix, Strings.bai(), direction, (Quantity)0d, reach + (Quantity)0.5, outer.Height, null);
        // Only the axial layout adds this extra plane item. Its length is half the inner height
        // plus an offset.
        if (!isRect)
          AddPlaneItem(settings, Strings.bDB() + suffix + Strings.bFa(), Strings.bFB() + number + Strings.dt(), Strings.bai(), direction, (Quantity)0d, inner.Height * (Quantity)0.5 + ScaledOffset(context, 0.06, 3d), outer.Height + ScaledOffset(context, 0.08, 4d), null);
        // The simple item for the branch runs 0.6 past reach, which is just beyond the plane
        // item's 0.5.
        AddSimpleItem(settings, Strings.bDB() + suffix + Strings.bdR(), Strings.bFb() + number + Strings.dt() + shapeSuffix, direction, (Quantity)0d, reach + (Quantity)0.6, outer.Spacing);
        // The bFC kind ends each branch with DrawSurface placed at reach. Other kinds add a
        // segment whose third name takes 3 + index, so index 0 gives 3 and index 1 gives 4.
        if (kind == Strings.bFC())
          DrawSurface(settings, context, inner, direction, reach);
        else
          AddSegment(settings, context, Strings.bDB() + suffix + Strings.bFc(), Strings.bFD() + number, Strings.hS() + (3 + index).ToString(), direction, Origin, reach, open, false, default(Quantity));
      }
      // The note collects fragments chosen by kind. An empty result is passed as null, and a
      // non-empty one has its trailing whitespace trimmed.
      string note = isRect ? Strings.bFd() : Strings.q();
      if (kind == Strings.bev())
        note += Strings.bFE();
      if (kind == Strings.ZL())
        note += Strings.bFe();
      if (kind == Strings.bFC())
        note += Strings.bFF();
      AddDefaultLayers(settings, note.Length > 0 ? note.TrimEnd() : null);
      return settings;
    }

    /// <summary>
    /// Adds a surface assembly that starts at baseLevel along direction. It is a base plate, three
    /// thin bands, a raised middle section and two cap items, followed by one simple item below the
    /// middle.
    /// </summary>
    private static void DrawSurface(
      ChartSettings settings,
      EvaluationContext context,
      LabelLayout layout,
      Vector3 direction,
      Quantity baseLevel)
    {
      Quantity span = ScaledOffset(context, 0.25, 10d);
      Quantity cap = ScaledOffset(context, 0.12, 6d);
      Quantity half = ScaledOffset(context, 0.008, 0.6);
      // The base plate runs from baseLevel to span + 0.5 above it, using the layout's Right as its
      // size.
      AddPlaneItem(settings, Strings.bFf(), Strings.bFG(), Strings.bai(), direction, baseLevel, baseLevel + span + (Quantity)0.5, layout.Right, null);
      foreach ((string tick, double fraction) in new (string, double)[3]
      {
        (Strings.Ff(), 0.3),
        (Strings.Di(), 0.55),
        (Strings.BAE(), 0.8)
      })
      {
        // Each band is centred at its fraction of span and is 2 × half thick. For example, with
        // span 20 the centres sit 6, 11 and 16 above baseLevel.
        AddPlaneItem(settings, Strings.bFg() + tick, Strings.bFH() + tick + Strings.dt(), Strings.bai(), direction, baseLevel + span * (Quantity)fraction - half, baseLevel + span * (Quantity)fraction + half, layout.Right + ScaledOffset(context, 0.02, 1d), null);
      }
      // The raised section starts at 45% of span and reaches span + cap above baseLevel.
      Quantity middle = baseLevel + span * (Quantity)0.45;
      AddPlaneItem(settings, Strings.aIM(), Strings.bFh(), Strings.bai(), direction, middle, baseLevel + span + cap, layout.Top + ScaledOffset(context, 0.04, 2d), null);
      // Both cap items start 0.3 below the top of the raised section, so they overlap it rather
      // than leaving a gap.
      AddPlaneItem(settings, Strings.bFI(), Strings.bFi(), Strings.bai(), direction, baseLevel + span + cap - (Quantity)0.3, baseLevel + span + cap + ScaledOffset(context, 0.02, 1d), layout.Top - ScaledOffset(context, 0.02, 1d), null);
      AddPlaneItem(settings, Strings.bco(), Strings.bFJ(), Strings.bai(), direction, baseLevel + span + cap - (Quantity)0.3, baseLevel + span + cap + ScaledOffset(context, 0.08, 4d), layout.Right * (Quantity)0.35, null);
      // The simple item starts just below baseLevel and stops half a unit short of the raised
      // section's start.
      AddSimpleItem(settings, Strings.bFj(), Strings.bFK(), direction, baseLevel - (Quantity)0.01, baseLevel + span * (Quantity)0.45 - (Quantity)0.5, layout.Spacing);
    }

    /// <summary>
    /// Builds a gauge on the up axis. It adds a zero-length downward segment, a plate, a solid
    /// sector, a band between bottom and top, an open upward segment ending at top, and a void
    /// sector.
    /// </summary>
    private static ChartSettings BuildGauge(EvaluationContext context)
    {
      ChartSettings settings = new ChartSettings();
      AddSheetLabels(settings, context);
      LabelLayout inner = CreateMetrics(context, false);
      LabelLayout outer = CreateMetrics(context, true);
      // top sits a height-scaled offset above bottom. Both later bound the band and the simple
      // item.
      Quantity bottom = ComputeHeightOffset(context, 0.6, 8d);
      Quantity top = bottom + ScaledOffsetFromHeight(context, 0.08, 4d);
      AddSegment(settings, context, Strings.bDb(), Strings.bea(), Strings.baU(), UpAxis * -1d, Origin, (Quantity)0d, false, false, default(Quantity));
      AddPlaneItem(settings, Strings.bFk(), Strings.bFL(), Strings.bai(), UpAxis, (Quantity)(-0.5), (Quantity)0.5, inner.Height, null);
      // The solid sector takes the inner height, the outer height and bottom as named parameters,
      // with a zero position and BaseRotation.
      settings.Sectors.Add(CreateShape(Strings.beg(), Strings.beH(), Strings.Bnl(), Strings.bai(), new double[3], BaseRotation, new (string, double)[3]
      {
        (Strings.BUJ(), inner.Height.Value),
        (Strings.BUj(), outer.Height.Value),
        (Strings.BNP(), bottom.Value)
      }));
      AddPlaneItem(settings, Strings.bar(), Strings.bec(), Strings.bai(), UpAxis, bottom - (Quantity)0.5, top + (Quantity)0.5, outer.Height, null);
      AddSegment(settings, context, Strings.bEC(), Strings.beD(), Strings.bBF(), UpAxis, Origin, top, true, false, default(Quantity));
      // The void sector is shifted 0.01 along X and starts 0.02 above bottom, with spacing values
      // in place of heights. MarkAsVoid keeps it out of ShouldSkip's selection.
      settings.Sectors.Add(MarkAsVoid(CreateShape(Strings.beh(), Strings.beI(), Strings.Bnl(), Strings.q(), new double[3]
      {
        -0.01,
        0.0,
        0.0
      }, BaseRotation, new (string, double)[3]
      {
        (Strings.BUJ(), inner.Spacing.Value),
        (Strings.BUj(), outer.Spacing.Value),
        (Strings.BNP(), bottom.Value + 0.02)
      })));
      AddSimpleItem(settings, Strings.bee(), Strings.beF(), UpAxis, bottom - (Quantity)0.01, top + (Quantity)0.6, outer.Spacing);
      // The default layers note is Strings.bbo() with each bbP token replaced by bei.
      AddDefaultLayers(settings, Strings.bbo().Replace(Strings.bbP(), Strings.bei()));
      return settings;
    }

    internal static bool ShouldSkip(SectorConfig sector)
    {
      // The && binds tighter than ||. A solid sector is skipped when its key equals bbk, or when
      // both its key and its heading end in the given suffixes. Void sectors are never skipped.
      return !sector.IsVoid && (sector.Key == Strings.bbk() || sector.Key.EndsWith(Strings.bFl()) && sector.Heading.EndsWith(Strings.bFM()));
    }

    /// <summary>
    /// True only when all three hold: the component's default value matches bFm, the context has a
    /// null or empty Source, and the context type equals Bme.
    /// </summary>
    internal static bool IsUnnamedTarget(ComponentType component, EvaluationContext context)
    {
      return component.DefaultValue == Strings.bFm() && string.IsNullOrEmpty(context.Source) && context.Type == Strings.Bme();
    }

    /// <summary>
    /// Acts only for unnamed targets. It clears IsOpen on each solid sector that ShouldSkip
    /// selects, and void sectors keep their flag.
    /// </summary>
    private static void ResetFlags(ComponentType component, EvaluationContext context, ChartSettings settings)
    {
      if (!IsUnnamedTarget(component, context))
        return;
      foreach (SectorConfig sector in settings.Sectors.Where(ShouldSkip))
        sector.IsOpen = false;
    }

    /// <summary>
    /// A null name returns false without scanning. Otherwise the result is true if any entry of
    /// KnownNames passes comparer.EqualsKeyIgnoreCase.
    /// </summary>
    internal static bool IsKnownName(string name)
    {
      KeyComparer comparer = new KeyComparer();
      comparer.Key = name;
      return comparer.Key != null && KnownNames.Any(comparer.EqualsKeyIgnoreCase);
    }

    internal static bool IsPrimaryKind(EvaluationContext context)
    {
      // A null context is never primary. Source is compared with ordinal, case-insensitive rules,
      // so a null Source just yields false.
      return context != null && string.Equals(context.Source, Strings.bFN(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a linear function of the context's value. For the three special kinds, a table entry
    /// found under key replaces the given factor and offset.
    /// </summary>
    internal static double ComputeScaledValue(
      EvaluationContext context,
      string name,
      double factor,
      double offset,
      bool useWeight)
    {
      // Weight is used only when useWeight is set and Weight is positive. Otherwise Value is used.
      double value = useWeight && context.Weight > 0d ? context.Weight : context.Value;
      // A name ending in bdI loses its last two characters before the table lookup.
      string key = name.EndsWith(Strings.bdI()) ? name.Substring(0, name.Length - 2) : name;
      if (IsPrimaryKind(context) || IsMarked(context) || MatchesKind(context))
      {
        // A table entry (a, b) gives a × value + b. Without an entry the fallback applies: factor
        // 0.5 and offset 4 with value 20 give 14.
        if (MetricsTable.TryGetValue(key, out (double, double) entry))
          return entry.Item1 * value + entry.Item2;
      }
      return factor * value + offset;
    }

    internal static void AddHeader(ChartSettings settings, EvaluationContext context)
    {
      // The material is chosen in priority order: primary kind, then marked, then matching kind.
      // If none apply, the fixed bFo/bFP entry is used.
      MaterialInfo material = IsPrimaryKind(context) ? MaterialInfo.Find(Strings.bFN()) : IsMarked(context) ? MaterialInfo.Find(Strings.bFO()) : MatchesKind(context) ? MaterialInfo.Find(Strings.bFn()) : null;
      if (material != null)
        AddLocalizedEntry(settings, material.Description, material.Detail, false, context);
      else
        AddLocalizedEntry(settings, Strings.bFo(), Strings.bFP(), false, context);
      AddAnnotation(settings, Strings.BnX(), Strings.bFp(), Strings.bcj(), 20);
    }

    internal static string GetKindLabel(EvaluationContext context)
    {
      // Uses the same priority as AddHeader and returns bdH when no kind applies.
      if (IsPrimaryKind(context))
        return Strings.bFR();
      return IsMarked(context) ? Strings.bFq() : (!MatchesKind(context) ? Strings.bdH() : Strings.bFQ());
    }

    /// <summary>
    /// Extends the component list in place and rewires named components. collection is a struct
    /// whose Items is the caller's list, so adds, inserts and removals below change that list.
    /// Lookups go through FindNamedItemOrDefault and skip any component that is missing.
    /// </summary>
    private static void ApplyLayers(List<ComponentType> types)
    {
      ItemCollection collection;
      collection.Items = types;
      // Each connector kind or scheme component that lacks bFN gets bFN inserted right after bDy,
      // or at the end if bDy is absent. For example, [a, bDy, c] becomes [a, bDy, bFN, c]. The
      // Contains check prevents adding bFN twice.
      foreach (string name in ConnectorKinds.Concat(LoadSchemeNames()))
      {
        ComponentType component = FindNamedItemOrDefault(name, ref collection);
        if (component != null && !component.DefaultKeys.Contains(Strings.bFN()))
        {
          List<string> keys = component.DefaultKeys.ToList();
          int position = keys.IndexOf(Strings.bDy());
          keys.Insert(position >= 0 ? position + 1 : keys.Count, Strings.bFN());
          component.DefaultKeys = keys.ToArray();
        }
      }
      // Both new groups default only to the bFN key. Each takes the standard indicators plus its
      // own formulas and delegates.
      ComponentType firstGroup = CreateGroup(Strings.bFr(), Strings.bFS(), Strings.Sh(), null);
      firstGroup.DefaultKeys = new string[1]
      {
        Strings.bFN()
      };
      collection.Items.Add(firstGroup);
      AddIndicatorsTo(firstGroup, CreateIndicators(Strings.q(), false).Concat(new ColumnFormula[1]
      {
        CreateFormula(Strings.bDr(), Strings.bDS(), 2d, 20d, Strings.q(), false)
      }), CachedDelegates.Instance.GetTagSetBH, CachedDelegates.Instance.GetFilterNResult, false);
      ComponentType secondGroup = CreateGroup(Strings.bFs(), Strings.bFT(), Strings.Sh(), null);
      secondGroup.DefaultKeys = new string[1]
      {
        Strings.bFN()
      };
      collection.Items.Add(secondGroup);
      AddIndicatorsTo(secondGroup, CreateIndicators(Strings.q(), false).Concat(new ColumnFormula[3]
      {
        CreateFormula(Strings.bDr(), Strings.bDS(), 0.5, 4d, Strings.q(), false),
        CreateFormula(Strings.bFt(), Strings.bFU(), 0.75, 30d, Strings.bFu(), false),
        CreateFormula(Strings.bFV(), Strings.bFv(), 1.06, 8d, Strings.bFW(), false)
      }), CachedDelegates.Instance.GetTagSetMergedB, BuildFrame2, false);
      // The layered component defaults to both bDy and bFN and resolves through BuildCase.
      ComponentType layered = new ComponentType()
      {
        Identifier = Strings.bFw(),
        Title = Strings.bFX(),
        Group = Strings.BUy(),
        Summary = Strings.q(),
        Unit = Strings.BOq(),
        Formula = Strings.aUI(),
        DefaultKeys = new string[2]
        {
          Strings.bDy(),
          Strings.bFN()
        },
        DefaultValue = Strings.bDZ(),
        DefaultOptions = new string[0]
      };
      layered.Items.AddRange(CreateIndicators(Strings.q(), false));
      layered.Items.AddRange(new ColumnFormula[3]
      {
        CreateFormula(Strings.bFx(), Strings.bFY(), 1.6, 60d, Strings.bFy(), false),
        CreateFormula(Strings.bFZ(), Strings.bFz(), 1.35, 20d, Strings.bfA(), false),
        CreateFormula(Strings.bfa(), Strings.bfB(), 0.95, 48d, Strings.q(), false)
      });
      layered.DefaultOptionsProvider = CachedDelegates.Instance.GetTagSetList;
      layered.Resolver = BuildCase;
      layered.OptionsProvider = CachedDelegates.Instance.GetSingleTag;
      layered.OptionsByName = CachedDelegates.Instance.GetPairedTagsIfMatch;
      collection.Items.Add(layered);
      // HookFirstEntry runs after the three new components are added, so they are already in the
      // list it receives.
      HookFirstEntry(collection.Items);
      ComponentType diagram = FindNamedItemOrDefault(Strings.bAT(), ref collection);
      if (diagram != null)
      {
        diagram.Resolver = BuildPrimaryDiagram;
        ConfigureDimensions(diagram);
      }
      (string, string)[] shapeKinds = new (string, string)[3]
      {
        (Strings.bbz(), Strings.aHx()),
        (Strings.bCa(), Strings.zB()),
        (Strings.agq(), Strings.agq())
      };
      // Each pair maps a component name to the kind handed to a fresh ShapeFactory. A new factory
      // per entry keeps each resolver bound to its own kind.
      for (int index = 0; index < shapeKinds.Length; ++index)
      {
        ShapeFactory factory = new ShapeFactory();
        string name = shapeKinds[index].Item1;
        factory.Kind = shapeKinds[index].Item2;
        ComponentType shape = FindNamedItemOrDefault(name, ref collection);
        if (shape != null)
        {
          ExcludedFilter filter = new ExcludedFilter();
          shape.Resolver = factory.CreateShape;
          shape.OptionsProvider = CachedDelegates.Instance.GetTagPairA;
          // Source is read before the property is replaced, so the filter receives the earlier
          // provider instead of its own method.
          filter.Source = shape.DefaultOptionsProvider;
          shape.DefaultOptionsProvider = filter.FilterExcluded;
        }
      }
      ConfigureParts(collection.Items);
      // The back component gets visibility and a template on two formulas. It then makes sure a
      // bfC column exists and marks it required; the lookup after the add finds either the
      // existing column or the new one.
      ComponentType back = FindNamedItemOrDefault(Strings.abx(), ref collection);
      if (back != null)
      {
        back.Resolver = BuildBack;
        ColumnFormula visibleFormula = back.FindById(Strings.BNQ());
        if (visibleFormula != null)
          visibleFormula.IsVisible = true;
        ColumnFormula templateFormula = back.FindById(Strings.BNP());
        if (templateFormula != null)
        {
          templateFormula.Template = Strings.bfb();
          templateFormula.IsVisible = true;
        }
        if (back.FindById(Strings.bfC()) == null)
          back.Items.Add(CreateColumn(Strings.bfC(), Strings.bfc(), CachedDelegates.Instance.ZeroUnitValue, CachedDelegates.Instance.ZeroValue, Strings.bfD()));
        ColumnFormula requiredFormula = back.FindById(Strings.bfC());
        if (requiredFormula != null)
          requiredFormula.IsRequired = true;
      }
      ComponentType chooserType = FindNamedItemOrDefault(Strings.zW(), ref collection);
      if (chooserType != null)
      {
        // The chooser keeps the previous resolver as Fallback before taking over. The options
        // provider is wrapped separately in the block below.
        ShapeChooser chooser = new ShapeChooser();
        chooser.Fallback = chooserType.Resolver;
        chooserType.Resolver = chooser.ChooseShape;
      }
      if (chooserType != null)
      {
        ProviderFilter providerFilter = new ProviderFilter();
        providerFilter.Provider = chooserType.DefaultOptionsProvider;
        chooserType.DefaultOptionsProvider = providerFilter.FilterProvided;
      }
      ComponentType drawing = FindNamedItemOrDefault(Strings.bbY(), ref collection);
      if (drawing != null)
      {
        drawing.Resolver = BuildDrawing2;
        drawing.OptionsProvider = CachedDelegates.Instance.GetTagPairB;
        // A variant of drawing is created only if none exists yet. It copies drawing's settings
        // but uses its own resolver and options. Its items are drawing's non-excluded formulas
        // passed through CloneFormula.
        if (FindNamedItemOrDefault(Strings.bfd(), ref collection) == null)
        {
          ComponentType variant = new ComponentType()
          {
            Identifier = Strings.bfd(),
            Title = Strings.bfE(),
            Group = drawing.Group,
            Summary = drawing.Summary,
            Unit = drawing.Unit,
            Formula = drawing.Formula,
            Aliases = drawing.Aliases,
            DefaultOptions = drawing.DefaultOptions,
            DefaultValue = Strings.bfe(),
            Hint = drawing.Hint,
            OptionsProvider = CachedDelegates.Instance.GetTagPairC,
            DefaultOptionsProvider = drawing.DefaultOptionsProvider,
            Resolver = BuildMainDial,
            Items = drawing.Items.Where(CachedDelegates.Instance.FormulaIsNotExcluded).Select<ColumnFormula, ColumnFormula>(CachedDelegates.Instance.CloneFormula).ToList()
          };
          // The variant goes directly after drawing in the list.
          collection.Items.Insert(collection.Items.IndexOf(drawing) + 1, variant);
          // The pipe series offers seven sample sizes from 250 to 2000, with 500 as the default.
          AddPipeSeries(variant, Strings.bby(), new double[7]
          {
            250d,
            310d,
            500d,
            750d,
            1000d,
            1500d,
            2000d
          }, 500d, null, CachedDelegates.Instance.ShapeProfileL, null, false);
        }
      }
      ComponentType dial = FindNamedItemOrDefault(Strings.bbQ(), ref collection);
      if (dial != null)
      {
        dial.Resolver = BuildSecondaryDial;
        dial.OptionsProvider = CachedDelegates.Instance.GetTagPairD;
      }
      // The dial's series samples and magnitude come from the ProfilesByName entry under the
      // dial's own name.
      if (dial != null)
        AddPipeSeries(dial, Strings.bby(), ProfilesByName[Strings.bbQ()].Samples, ProfilesByName[Strings.bbQ()].Magnitude, null, CachedDelegates.Instance.ShapeProfileM, null, false);
      foreach (string name in new string[3]
      {
        Strings.bbY(),
        Strings.bfd(),
        Strings.bbQ()
      })
      {
        // The null-conditional lookup lets any of the three names be missing. Only the bCl formula
        // gets the new evaluator and label.
        ColumnFormula formula = FindNamedItemOrDefault(name, ref collection)?.FindById(Strings.bCl());
        if (formula != null)
        {
          formula.Evaluator = CachedDelegates.Instance.ComputeBaseCurveA;
          formula.Label = Strings.bfF();
        }
      }
      if (drawing != null)
      {
        // One ValueFilter wraps drawing's current provider. Drawing uses FilterValues, while the
        // variant uses FilterValuesNoCheck over the same provider, replacing the provider it
        // copied at creation.
        ValueFilter valueFilter = new ValueFilter();
        valueFilter.Values = drawing.DefaultOptionsProvider;
        drawing.DefaultOptionsProvider = valueFilter.FilterValues;
        ComponentType drawingVariant = FindNamedItemOrDefault(Strings.bfd(), ref collection);
        if (drawingVariant != null)
          drawingVariant.DefaultOptionsProvider = valueFilter.FilterValuesNoCheck;
      }
      if (dial != null)
      {
        GetterFilter getterFilter = new GetterFilter();
        getterFilter.Getter = dial.DefaultOptionsProvider;
        dial.DefaultOptionsProvider = getterFilter.GetFiltered;
      }
      ComponentType secondaryDiagram = FindNamedItemOrDefault(Strings.bAu(), ref collection);
      if (secondaryDiagram != null)
      {
        ListFilter listFilter = new ListFilter();
        secondaryDiagram.Resolver = BuildSecondaryDiagram;
        listFilter.Lister = secondaryDiagram.DefaultOptionsProvider;
        secondaryDiagram.DefaultOptionsProvider = listFilter.ListFiltered;
      }
      // The removal runs after all the wiring above, so every lookup after this point sees the
      // list without those parts.
      collection.Items.RemoveAll(CachedDelegates.Instance.PartIsKindC);
      ComponentType topModel = FindNamedItemOrDefault(Strings.zA(), ref collection);
      if (topModel != null)
      {
        topModel.Resolver = BuildTopModel;
        // EmptyOptions gives topModel two fallback option strings, and it is also assigned the bfg
        // category.
        topModel.EmptyOptions = new string[2]
        {
          Strings.bff(),
          Strings.bfG()
        };
        topModel.Category = Strings.bfg();
      }
      ComponentType sideModel = FindNamedItemOrDefault(Strings.bAV(), ref collection);
      if (sideModel != null)
        sideModel.Resolver = BuildSideModel;
      ComponentType conditional = FindNamedItemOrDefault(Strings.bAs(), ref collection);
      if (conditional != null)
      {
        // As with the chooser and selector, the previous resolver is kept inside the wrapper
        // before the resolver is replaced.
        ConditionalBuilder builder = new ConditionalBuilder();
        builder.Builder = conditional.Resolver;
        conditional.Resolver = builder.BuildOrDefault;
      }
      ComponentType frontModel = FindNamedItemOrDefault(Strings.bfH(), ref collection);
      if (frontModel != null)
        frontModel.Resolver = BuildFrontModel;
      ComponentType selected = FindNamedItemOrDefault(Strings.bAS(), ref collection);
      if (selected != null)
      {
        ShapeSelector selector = new ShapeSelector();
        selector.Selector = selected.Resolver;
        selected.Resolver = selector.SelectOrDefault;
      }
    }

    /// <summary>
    /// Reads a static field of ShapeBuilder2 by name through reflection. A missing field, or a
    /// value that is not a string array, yields an empty array.
    /// </summary>
    private static IEnumerable<string> LoadSchemeNames()
    {
      return typeof (ShapeBuilder2).GetField(Strings.bfh(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as string[] ?? new string[0];
    }

    /// <summary>
    /// Runs after a build. For the three special kinds, bdH tags are replaced with the matching
    /// kind label. Two component identifiers then adjust the default code, and summary details are
    /// appended last.
    /// </summary>
    private static void ApplyPostProcess(ComponentType component, EvaluationContext context, ChartSettings settings)
    {
      if (IsPrimaryKind(context) || IsMarked(context) || MatchesKind(context))
      {
        for (int index = 0; index < settings.Tags.Count; ++index)
        {
          if (settings.Tags[index] == Strings.bdH())
            settings.Tags[index] = GetKindLabel(context);
        }
      }
      // For bFs outside special mode, bfi is appended only when the code ends with bfI.
      if (component.Identifier == Strings.bFs() && !IsSpecialMode(context) && settings.DefaultCode.EndsWith(Strings.bfI()))
        settings.DefaultCode += Strings.bfi();
      if (component.Identifier == Strings.bFw())
      {
        // For bFw, a trailing bfI is removed first, so bfJ always follows the code without that
        // ending. The bfj tag is then added.
        if (settings.DefaultCode.EndsWith(Strings.bfI()))
          settings.DefaultCode = settings.DefaultCode.Substring(0, settings.DefaultCode.Length - Strings.bfI().Length);
        settings.DefaultCode += Strings.bfJ();
        settings.Tags.Add(Strings.bfj());
      }
      AppendSummaryDetails(component, context, settings);
    }

    /// <summary>
    /// Builds a closed outline of count teeth. Each tooth takes four points: inner radius at 0 of
    /// its angular step, outer radius at 0.18 and 0.5, and inner radius again at 0.68. For example,
    /// count 24 gives a 15° step, with points at 0°, 2.7°, 7.5° and 10.2°. A count of zero or less
    /// yields no points.
    /// </summary>
    private static DataNode CreateRing(
      double innerRadius,
      double outerRadius,
      int count)
    {
      List<double[]> points = new List<double[]>();
      for (int index = 0; index < count; ++index)
      {
        double start = 2.0 * Math.PI * index / count;
        double step = 2.0 * Math.PI / count;
        foreach ((double fraction, double radius) in new (double, double)[4]
        {
          (0.0, innerRadius),
          (0.18, outerRadius),
          (0.5, outerRadius),
          (0.68, innerRadius)
        })
        {
          // Coordinates are rounded to three decimals.
          points.Add(new double[2]
          {
            Math.Round(radius * Math.Cos(start + fraction * step), 3),
            Math.Round(radius * Math.Sin(start + fraction * step), 3)
          });
        }
      }
      return new DataNode()
      {
        Samples = points
      };
    }

    /// <summary>
    /// Stacks a marker along direction: a base plate, a body from bottom to top with three bands, a
    /// head from the body's middle to top + gap, a collar, a toothed ring, two cap rings and a top
    /// cap. A simple item is added last.
    /// </summary>
    private static void DrawMarker(
      ChartSettings settings,
      EvaluationContext context,
      string prefix,
      string label,
      Vector3 direction,
      Quantity start,
      Quantity bottom,
      Quantity top,
      Quantity width,
      Quantity spacing,
      int teeth = 24)
    {
      Quantity gap = ScaledOffset(context, 0.14, 8d);
      Quantity half = ScaledOffset(context, 0.008, 0.6);
      Quantity extra = ScaledOffset(context, 0.1, 6d);
      AddPlaneItem(settings, prefix + Strings.bFa(), label + Strings.bfK(), Strings.bai(), direction, start, bottom + ScaledOffset(context, 0.04, 2d), width + extra, null);
      // The body starts 0.5 below bottom and ends at top. The bands at 35%, 60% and 85% of its
      // span are each 2 × half thick.
      AddPlaneItem(settings, prefix + Strings.bcs(), label + Strings.bfk(), Strings.bai(), direction, bottom - (Quantity)0.5, top, width, null);
      Quantity span = top - bottom;
      foreach ((string tick, double fraction) in new (string, double)[3]
      {
        (Strings.Ff(), 0.35),
        (Strings.Di(), 0.6),
        (Strings.BAE(), 0.85)
      })
      {
        AddPlaneItem(settings, prefix + Strings.bfL() + tick, label + Strings.bfl() + tick + Strings.dt(), Strings.bai(), direction, bottom + span * (Quantity)fraction - half, bottom + span * (Quantity)fraction + half, width + ScaledOffset(context, 0.02, 1d), null);
      }
      Quantity middle = bottom + span * (Quantity)0.5;
      Quantity head = top + gap;
      Quantity headWidth = width + ScaledOffset(context, 0.12, 8d);
      AddPlaneItem(settings, prefix + Strings.bfM(), label + Strings.bfm(), Strings.bai(), direction, middle, head, headWidth, null);
      AddPlaneItem(settings, prefix + Strings.bfN(), label + Strings.bfn(), Strings.bai(), direction, middle, middle + ScaledOffset(context, 0.025, 1.5), headWidth + ScaledOffset(context, 0.03, 2d), null);
      // The ring's reference radius is half the head width.
      double innerRadius = headWidth.Value / 2d;
      // Tooth depth grows with the context value but is never below 2.5, and it is rounded through
      // RoundToTenth. For example, value 50 gives 3.0, while value 20 gives 2.1 and so uses 2.5.
      double toothDepth = RoundToTenth(Math.Max(2.5, 0.03 * context.Value + 1.5));
      Quantity lower = middle + ScaledOffset(context, 0.035, 2.5);
      Quantity upper = head - ScaledOffset(context, 0.025, 1.5);
      // The ring profile runs from 0.4 inside the reference radius to half the tooth depth outside
      // it. It is oriented by ToEulerAngles(direction) and spans lower to upper; SetRangeValues
      // stores the same range on the sector.
      SectorConfig ring = CreateSurface(prefix + Strings.bfO(), label + Strings.bfo(), Strings.bai(), CreateRing(innerRadius - 0.4, innerRadius + toothDepth * 0.5, teeth), new double[3], ToEulerAngles(direction), lower.Value, upper.Value);
      ResultWriter.SetRangeValues(ring, lower, upper);
      settings.Sectors.Add(ring);
      AddPlaneItem(settings, prefix + Strings.bfP(), label + Strings.bfp(), Strings.bai(), direction, head - (Quantity)0.3, head + ScaledOffset(context, 0.02, 1.2), headWidth - ScaledOffset(context, 0.04, 2.5), null);
      AddPlaneItem(settings, prefix + Strings.bfQ(), label + Strings.bfq(), Strings.bai(), direction, head + ScaledOffset(context, 0.02, 1.2) - (Quantity)0.3, head + ScaledOffset(context, 0.03, 1.8), headWidth * (Quantity)0.72, null);
      Quantity capBottom = head + ScaledOffset(context, 0.03, 1.8) - (Quantity)0.3;
      Quantity capTop = head + ScaledOffset(context, 0.09, 5d);
      Quantity capRadius = headWidth * (Quantity)0.6;
      Quantity capHeight = ScaledOffset(context, 0.1, 6d);
      // A direction whose Z component exceeds 0.999 in magnitude is treated as vertical and gets a
      // spline cap. Any other direction gets a plain plate.
      if (Math.Abs(direction.Z) > 0.999)
      {
        if (direction.Z > 0d)
          AddSpline(settings, prefix + Strings.bfR(), label + Strings.bfr(), Strings.bai(), capBottom, capTop, capRadius, capHeight, 0d, 0d);
        else
          AddSpline(settings, prefix + Strings.bfR(), label + Strings.bfr(), Strings.bai(), capTop * (Quantity)(-1d), capBottom * (Quantity)(-1d), capRadius, capHeight, 0d, 0d);
      }
      else
        AddPlaneItem(settings, prefix + Strings.bfR(), label + Strings.bfS(), Strings.bai(), direction, capBottom, capTop, headWidth * (Quantity)0.3, null);
      // The simple item runs from just below start to half a unit below the head's start.
      AddSimpleItem(settings, prefix + Strings.bdR(), label + Strings.bfs(), direction, start - (Quantity)0.01, middle - (Quantity)0.5, spacing);
    }

    /// <summary>
    /// Rotates about the Z axis by angle degrees and leaves Z unchanged. Rounding to nine decimals
    /// removes floating-point residue, so rotating (1, 0, 0) by 90 gives exactly (0, 1, 0) rather
    /// than an X of about 6e-17.
    /// </summary>
    private static Vector3 Rotate(Vector3 vector, double angle)
    {
      double radians = angle * Math.PI / 180.0;
      double cos = Math.Cos(radians);
      double sin = Math.Sin(radians);
      return new Vector3(Math.Round(vector.X * cos - vector.Y * sin, 9), Math.Round(vector.X * sin + vector.Y * cos, 9), vector.Z);
    }
  }
}
