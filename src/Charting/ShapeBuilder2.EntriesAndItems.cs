/*
 * Builds component-type entries for a chart catalog and the geometric models they resolve to.
 * AddPrimaryEntries and AddSummaryEntries each append entries to a caller-owned list, returning
 * early when a matching entry is already present, and wire each entry's resolver and option
 * delegates. The Append*Details methods later rewrite a ChartSettings' DefaultCode and Tags for
 * those entries. The Build*Model methods turn an EvaluationContext into sectors and series: they
 * take sizes from ResolveMeasure and ScaledOffset and add parts through the AddPlaneItem,
 * AddCurveItem and AddRectItem helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;
using Strings = global::Resources.Strings;

namespace Charting;

internal static partial class ShapeBuilder2
{
    /// <summary>
    /// Adds three related entries (pump, secondary, tertiary) in that order. It returns without
    /// change when any existing entry satisfies PartIsKindF, so repeat calls on the same list add
    /// nothing further once that predicate recognises an entry.
    /// </summary>
    private static void AddPrimaryEntries(List<ComponentType> types)
    {
        if (types.Any(CachedDelegates.Instance.PartIsKindF))
        {
            return;
        }

        // The null final argument is passed through to CreateGroup as given; the remaining
        // properties are set on the returned object one by one.
        ComponentType pump = CreateGroup(Strings.bkQ(), Strings.bkq(), Strings.SI(), null);
        pump.DefaultKeys = new[] { Strings.bFO() };
        pump.DefaultValue = Strings.bkR();
        pump.Hint = Strings.bkr();
        pump.IsEnabled = true;
        // Only the first element of CreateIndicators(q, false) is used, so that call must return
        // at least one item. Every indicator from CreateIndicators(bdI, true) follows it.
        pump.Items.AddRange(new[] { CreateIndicators(Strings.q(), false)[0] }.Concat(CreateIndicators(Strings.bdI(), true)));
        pump.Items.AddRange(new[]
        {
            CreateSeries(Strings.bkS(), Strings.bks(), 1.8, 60d, Strings.bkT(), true),
            CreateSeries(Strings.bkt(), Strings.bkU(), 0.03, 4d, Strings.bku(), false)
        });
        // The pump is the only entry here whose Resolver is a method in this file; the other two
        // take theirs from CachedDelegates.
        pump.DefaultOptionsProvider = CachedDelegates.Instance.GetTagSetBJ;
        pump.Resolver = BuildFrameModel;
        pump.OptionsProvider = CachedDelegates.Instance.GetSingleTagB;
        pump.OptionsByName = CachedDelegates.Instance.GetPairedTagsIfEqual;
        types.Add(pump);

        // EmptyOptions lists bkw, the code that the Condition delegates below and
        // AppendEntryDetails test context.Code against.
        ComponentType secondary = new ComponentType
        {
            Identifier = Strings.bkV(),
            Title = Strings.bkv(),
            Group = Strings.BUX(),
            Summary = Strings.Sl(),
            Unit = Strings.BOp(),
            DefaultKeys = new[] { Strings.bFO() },
            DefaultValue = Strings.bkR(),
            DefaultOptions = new string[0],
            EmptyOptions = new[] { Strings.bkW(), Strings.bkw() },
            Category = Strings.bkX()
        };
        secondary.Items.AddRange(CreateIndicators(Strings.q(), false));
        secondary.Items.AddRange(new[]
        {
            CreateSeries(Strings.bkx(), Strings.bkY(), 1d, 10d, Strings.bky(), false),
            CreateSeries(Strings.bkZ(), Strings.bkz(), 0.45, 30d, Strings.q(), false),
            CreateSeries(Strings.bDV(), Strings.bDv(), 0.5, 40d, Strings.q(), false),
            CreateSeries(Strings.bLA(), Strings.bLa(), 0.25, 15d, Strings.q(), false)
        });
        // Every formula item matching FormulaIsKindC gets the "not bkw" condition first. The next
        // line must run after this loop, or the loop would overwrite the bkZ item's condition.
        foreach (ColumnFormula formula in secondary.Items.Where(CachedDelegates.Instance.FormulaIsKindC))
        {
            formula.Condition = CachedDelegates.Instance.HasOptionAndCodeIsNotBkw;
        }
        // FindById must find the bkZ series added above; a null result here would throw when
        // Condition is set.
        secondary.FindById(Strings.bkZ()).Condition = CachedDelegates.Instance.HasOptionAndCodeIsBkw;
        secondary.DefaultOptionsProvider = CachedDelegates.Instance.GetTagSetByKind;
        secondary.Resolver = CachedDelegates.Instance.GetFilterRResult;
        secondary.OptionsProvider = CachedDelegates.Instance.GetSingleTagC;
        secondary.OptionsByName = CachedDelegates.Instance.GetPairedTagsIfEqualAlt;
        types.Add(secondary);

        // The tertiary entry reuses the bkx and bkZ series with the same factors as the secondary
        // entry. It adds bLC and bLd, uses different numbers for bLA, and sets no per-item
        // conditions.
        ComponentType tertiary = new ComponentType
        {
            Identifier = Strings.bLB(),
            Title = Strings.bLb(),
            Group = Strings.BUX(),
            Summary = Strings.Sl(),
            Unit = Strings.BOp(),
            DefaultKeys = new[] { Strings.bFO() },
            DefaultValue = Strings.bkR(),
            DefaultOptions = new string[0]
        };
        tertiary.Items.AddRange(new[]
        {
            CreateSeries(Strings.bkx(), Strings.bkY(), 1d, 10d, Strings.bky(), false),
            CreateSeries(Strings.bkZ(), Strings.bkz(), 0.45, 30d, Strings.q(), false),
            CreateSeries(Strings.bLC(), Strings.bLc(), 1.2, 22d, Strings.bLD(), false),
            CreateSeries(Strings.bLd(), Strings.bLE(), 0.5, 40d, Strings.q(), false),
            CreateSeries(Strings.bLA(), Strings.bLa(), 0.35, 20d, Strings.q(), false)
        });
        tertiary.DefaultOptionsProvider = CachedDelegates.Instance.GetTagPairE;
        tertiary.Resolver = CachedDelegates.Instance.GetFilterSResult;
        tertiary.OptionsProvider = CachedDelegates.Instance.GetSingleTagD;
        tertiary.OptionsByName = CachedDelegates.Instance.GetPairedTagsIfEqualB;
        types.Add(tertiary);
    }

    /// <summary>
    /// Only entries whose Identifier is in JeiOchreTypes are touched. DefaultCode is first cut at
    /// the last ordinal occurrence of bdB, so everything from that marker onward is replaced rather
    /// than appended to.
    /// </summary>
    private static void AppendEntryDetails(ComponentType type, EvaluationContext context, ChartSettings settings)
    {
        if (type == null || !JeiOchreTypes.Contains(type.Identifier))
        {
            return;
        }

        int index = settings.DefaultCode.LastIndexOf(Strings.bdB(), StringComparison.Ordinal);
        if (index >= 0)
        {
            settings.DefaultCode = settings.DefaultCode.Substring(0, index);
        }

        if (type.Identifier == Strings.bkQ())
        {
            settings.DefaultCode += Strings.bLe() + FormatNumber(context.Value) + Strings.bLF() + FormatNumber(context.Weight);
            settings.Tags.Add(Strings.bLf());
            // This check accepts Value in 150..400 and Weight in 100..150, with a 1e-9 slack on
            // each bound. For example, Value 149.9999999995 passes, while Value 149.9 or Weight
            // 151 adds the out-of-range tag showing both numbers.
            if (context.Value < 149.999999999 || context.Value > 400.000000001 || context.Weight < 99.999999999 || context.Weight > 150.000000001)
            {
                settings.Tags.Add(Strings.bLG() + FormatNumber(context.Value) + Strings.BAt() + FormatNumber(context.Weight) + Strings.eg() + string.Format(Strings.bLg(), Strings.bLH()));
            }
        }
        else
        {
            // Identifier bLB (the tertiary entry) gets its own suffix. Any other listed type
            // chooses its suffix by whether context.Code equals bkw, but both of those branches
            // add the same bLJ tag.
            if (type.Identifier == Strings.bLB())
            {
                settings.DefaultCode += Strings.bLh();
                settings.Tags.Add(Strings.bLI());
            }
            else if (context.Code == Strings.bkw())
            {
                settings.DefaultCode += Strings.bLi();
                settings.Tags.Add(Strings.bLJ());
            }
            else
            {
                settings.DefaultCode += Strings.bLj();
                settings.Tags.Add(Strings.bLJ());
            }

            // Outside the pump, only Value is range-checked, against 100..150. The tag is prefixed
            // with the type's Title.
            if (context.Value < 99.999999999 || context.Value > 150.000000001)
            {
                settings.Tags.Add(type.Title + Strings.BRE() + FormatNumber(context.Value) + Strings.eg() + string.Format(Strings.bLg(), Strings.bLK()));
            }
        }

        // bFq is added last for every type that passed the opening guard, after any range tag.
        settings.Tags.Add(Strings.bFq());
    }

    /// <summary>
    /// Every edge is the bkx measure plus or minus a ScaledOffset, except Bottom (bkZ) and Width.
    /// With BuildAmount 100 this gives Right = base+18, Top = base+31, Width = 28, Height = base+12
    /// and Spacing = base−12.
    /// </summary>
    private static LabelLayout CreatePrimaryLayout(EvaluationContext context)
    {
        Quantity baseLevel = ResolveMeasure(context, Strings.bkx());
        return new LabelLayout
        {
            Left = baseLevel,
            Right = baseLevel + ScaledOffset(context, 0.08, 10d),
            Top = baseLevel + ScaledOffset(context, 0.15, 16d),
            Bottom = ResolveMeasure(context, Strings.bkZ()),
            Width = ScaledOffset(context, 0.14, 14d),
            Height = baseLevel + ScaledOffset(context, 0.07, 5d),
            Spacing = baseLevel - ScaledOffset(context, 0.07, 5d),
            IsFilled = false
        };
    }

    /// <summary>
    /// This is the same shape as the primary layout, based on the bLC measure and using bLd for
    /// Bottom. With BuildAmount 100: Right = base+20, Top = base+32, Width = 24, Height = base+13
    /// and Spacing = base−13.
    /// </summary>
    private static LabelLayout CreateSecondaryLayout(EvaluationContext context)
    {
        Quantity baseLevel = ResolveMeasure(context, Strings.bLC());
        return new LabelLayout
        {
            Left = baseLevel,
            Right = baseLevel + ScaledOffset(context, 0.08, 12d),
            Top = baseLevel + ScaledOffset(context, 0.14, 18d),
            Bottom = ResolveMeasure(context, Strings.bLd()),
            Width = ScaledOffset(context, 0.12, 12d),
            Height = baseLevel + ScaledOffset(context, 0.07, 6d),
            Spacing = baseLevel - ScaledOffset(context, 0.07, 6d),
            IsFilled = false
        };
    }

    /// <summary>
    /// variant selects which layouts form the body and the outlet. 0 uses metrics for the body and
    /// primary for the outlet. 1 uses primary for the body and metrics for the outlet. Any other
    /// value uses primary for the body and the secondary layout for the outlet.
    /// </summary>
    private static ChartSettings BuildSectionModel(EvaluationContext context, int variant)
    {
        ChartSettings settings = new ChartSettings();
        AddHeader(settings, context);
        LabelLayout metrics = CreateMetrics(context, false);
        LabelLayout primary = CreatePrimaryLayout(context);
        LabelLayout body = variant == 0 ? metrics : primary;
        LabelLayout outlet;
        switch (variant)
        {
            case 0:
                outlet = primary;
                break;
            case 1:
                outlet = metrics;
                break;
            default:
                outlet = CreateSecondaryLayout(context);
                break;
        }

        Quantity bracket = ResolveMeasure(context, Strings.bLA());
        // The body's layers point down the negative UpAxis and end at body.Bottom. The label uses
        // bLl for variant 0 and bLL for any other variant.
        AddCrossSectionLayers(settings, context, body, Strings.BYh(), string.Concat(Strings.bLk(), variant == 0 ? Strings.bLl() : Strings.bLL(), Strings.dt()), UpAxis * -1d, Origin, body.Bottom, true, true, null);
        settings.Series.Add(CreateLabel(Strings.baU(), UpAxis * -1d, Origin, (Quantity)0d, false));
        Quantity low = body.Height;
        // For variant 2 the sector's upper size is the outlet's Height; otherwise it is
        // outlet.Left plus ScaledOffset(0.06, 4).
        Quantity high = variant == 2 ? outlet.Height : outlet.Left + ScaledOffset(context, 0.06, 4d);
        // The third dimension extends the bLA bracket measure by 0.5, matching the −0.5 offset in
        // the position array.
        settings.Sectors.Add(CreateShape(Strings.beg(), Strings.bLM(), Strings.Bnl(), Strings.bai(), new double[] { -0.5, 0d, 0d }, BaseRotation, new (string, double)[]
        {
            (Strings.BUJ(), low.Value),
            (Strings.BUj(), high.Value),
            (Strings.BNP(), bracket.Value + 0.5)
        }));
        // This takes whichever Spacing has the smaller Value; on a tie, the outlet's Spacing is
        // used.
        Quantity spacing = body.Spacing.Value < outlet.Spacing.Value ? body.Spacing : outlet.Spacing;
        // Variant 2 stacks a full outlet cross-section above the bracket. Any other variant adds
        // side bands whose length is the bDV measure.
        if (variant == 2)
        {
            AddPlaneItem(settings, Strings.bar(), Strings.bLm(), Strings.bai(), UpAxis, bracket - (Quantity)0.5, bracket + ScaledOffset(context, 0.04, 3d), outlet.Height, null);
            // outletBase repeats the end of the plane item added just above, so the outlet layers
            // start exactly where that part stops.
            Quantity outletBase = bracket + ScaledOffset(context, 0.04, 3d);
            AddCrossSectionLayers(settings, context, outlet, Strings.bLN(), Strings.bLn(), UpAxis, Origin, outletBase + outlet.Bottom, true, true, null);
            settings.Series.Add(CreateLabel(Strings.bBF(), UpAxis, Origin, outletBase, false));
            // This void item runs from −0.6 to 0.6 past the top of the outlet, so it slightly
            // overshoots both ends.
            AddSimpleItem(settings, Strings.aTL(), Strings.ben(), UpAxis, (Quantity)(-0.6), outletBase + (Quantity)0.6, spacing);
        }
        else
        {
            AddPlaneItem(settings, Strings.bEN(), Strings.bLO(), Strings.bai(), UpAxis, bracket - (Quantity)0.5, bracket + ScaledOffset(context, 0.04, 3d), outlet.Left + ScaledOffset(context, 0.08, 6d), null);
            Quantity bandStart = bracket + ScaledOffset(context, 0.04, 3d);
            Quantity bandEnd = bandStart + ResolveMeasure(context, Strings.bDV());
            AddSideBands(settings, context, outlet, Strings.BNf(), string.Concat(Strings.bLo(), variant == 0 ? Strings.bLp() : Strings.bLP(), Strings.dt()), UpAxis, Origin, bandStart, bandEnd, false);
            settings.Series.Add(CreateLabel(Strings.bBF(), UpAxis, Origin, bandEnd, false));
            AddSimpleItem(settings, Strings.aTL(), Strings.ben(), UpAxis, (Quantity)(-0.6), bandEnd + (Quantity)0.6, spacing);
        }

        // The default layer template is bbo with bbP replaced by a model-specific string;
        // BuildFrameModel and BuildSummaryModel use the same pattern.
        AddDefaultLayers(settings, Strings.bbo().Replace(Strings.bbP(), Strings.bLQ()));
        return settings;
    }

    private static ChartSettings BuildFrameModel(EvaluationContext context)
    {
        // Weight must be less than Value by more than 1e-9. For example, Value 200 with Weight 200
        // throws, while Weight 199.9 continues. The message formats both numbers with format KP in
        // the invariant culture.
        if (context.Weight >= context.Value - 1e-09)
        {
            throw new ArgumentException(string.Concat(Strings.bLq(), context.Weight.ToString(Strings.KP(), InvariantCulture), Strings.bLR(), context.Value.ToString(Strings.KP(), InvariantCulture), Strings.dt()));
        }

        ChartSettings settings = new ChartSettings();
        AddHeader(settings, context);
        AddAnnotation(settings, Strings.tO(), Strings.bLr(), Strings.bLS(), 60);
        LabelLayout layout = CreateMetrics(context, false);
        LabelLayout raised = CreateMetrics(context, true);
        Quantity wall = ResolveMeasure(context, Strings.bkt());
        // frameWidth adds one bkt wall on each side of the metrics' Left. railLength then extends
        // it by one railGap at each end.
        Quantity frameWidth = layout.Left + wall * (Quantity)2d;
        Quantity halfDepth = ResolveMeasure(context, Strings.bkS()) * (Quantity)0.5;
        Quantity railWidth = ScaledOffset(context, 0.06, 10d);
        Quantity railGap = ScaledOffset(context, 0.02, 2d);
        Quantity railLength = frameWidth + railGap * (Quantity)2d;
        Quantity railOuter = halfDepth + railWidth;
        // halfFrame is rounded to one decimal and feeds the motor sizes further down.
        double halfFrame = RoundToTenth(frameWidth.Value / 2d);
        // The body plate spans −halfDepth..halfDepth. Each rail overlaps it by 1 unit. With
        // halfDepth 30 and railWidth 16, the rails span −46..−29 and 29..46.
        AddPlaneItem(settings, Strings.bLs(), Strings.bLT(), Strings.bai(), UpAxis, halfDepth * (Quantity)(-1d), halfDepth, frameWidth, null);
        AddPlaneItem(settings, Strings.bLt(), Strings.bLU(), Strings.bai(), UpAxis, railOuter * (Quantity)(-1d), (halfDepth - (Quantity)1d) * (Quantity)(-1d), railLength, null);
        AddPlaneItem(settings, Strings.bLu(), Strings.bLV(), Strings.bai(), UpAxis, halfDepth - (Quantity)1d, railOuter, railLength, null);
        // The spline is marked void right after creation; its horizontal start is half the frame
        // width plus 2, on the negative side.
        AddSpline(settings, Strings.bLv(), Strings.bLW(), Strings.q(), (frameWidth * (Quantity)0.5 + (Quantity)2d) * (Quantity)(-1d), layout.Left * (Quantity)(-0.1), halfDepth * (Quantity)2d - (Quantity)5.2, frameWidth + (Quantity)4d, 0d, 0d).IsVoid = true;

        Quantity footSize = ScaledOffset(context, 0.08, 6d);
        Quantity boltSize = ScaledOffset(context, 0.03, 2d);
        // Two sides times two ends give four corners, and each corner gets one foot and one bolt
        // part. With halfDepth 30 and railWidth 16, footX = ±(30 + 8 − 0.5) = ±37.5. With
        // railLength 120 and footSize 14, footY = ±(60 + 7 − 1) = ±66.
        foreach ((int side, string sideName) in new (int, string)[] { (-1, Strings.Ff()), (1, Strings.Di()) })
        {
            double footX = RoundToTenth(side * (halfDepth.Value + railWidth.Value / 2d - 0.5));
            foreach ((int end, string endName) in new (int, string)[] { (-1, Strings.aEd()), (1, Strings.aEe()) })
            {
                double footY = RoundToTenth(end * (railLength.Value / 2d + footSize.Value / 2d - 1d));
                AddSizedPart(settings, string.Concat(Strings.bLw(), sideName, endName), string.Concat(Strings.bLX(), sideName, Strings.bLx(), endName, Strings.dt()), Strings.bai(), footSize * (Quantity)(-0.35), footSize * (Quantity)0.35, railWidth, footSize, footX, footY);
                // The bolt's range starts two bolt sizes below the foot's lower edge and ends one
                // bolt size above its upper edge, at the same corner position as the foot.
                AddSizedPart(settings, string.Concat(Strings.bgs(), sideName, endName), string.Concat(Strings.bLX(), sideName, Strings.bLY(), endName, Strings.dt()), Strings.tO(), footSize * (Quantity)(-0.35) - boltSize * (Quantity)2d, footSize * (Quantity)0.35 + boltSize, boltSize, boltSize, footX, footY);
            }
        }

        // Only motorTop is scaled from BuildRange (through ScaledOffsetFromHeight); every other
        // size in this method comes from BuildAmount.
        Quantity motorTop = frameWidth * (Quantity)0.5 + ScaledOffsetFromHeight(context, 0.25, 15d);
        // The radius is the smaller of two limits. With halfFrame 50 and a raised Height of 40,
        // min(42.5, 28.8) gives 28.8.
        double motorRadius = RoundToTenth(Math.Min(0.85 * halfFrame, 0.62 * raised.Height.Value + 4d));
        double motorAxis = RoundToTenth(0.55 * halfFrame);
        // The third dimension is the distance from motorAxis to the midpoint between halfFrame and
        // motorTop.
        settings.Sectors.Add(CreateShape(Strings.bLy(), Strings.bLZ(), Strings.Bnl(), Strings.bai(), new double[] { 0d, 0d, motorAxis }, null, new (string, double)[]
        {
            (Strings.BUJ(), 2d * motorRadius),
            (Strings.BUj(), raised.Height.Value),
            (Strings.BNP(), RoundToTenth(halfFrame + 0.5 * (motorTop.Value - halfFrame) - motorAxis))
        }));
        AddPlaneItem(settings, Strings.bLz(), Strings.blA(), Strings.bai(), ForwardVector, Quantity.FromNumber(motorAxis), motorTop + (Quantity)0.5, raised.Height, null);
        AddSegment(settings, context, Strings.bDB(), Strings.bla(), Strings.blB(), ForwardVector, Origin, motorTop, true, false, default(Quantity));
        AddSimpleItem(settings, Strings.blb(), Strings.blC(), ForwardVector, Quantity.FromNumber(0d), motorTop + (Quantity)0.6, raised.Spacing);
        // This void item spans the full rail width plus 1 on each side, sized by the metrics'
        // Left.
        AddSimpleItem(settings, Strings.blc(), Strings.blD(), UpAxis, (railOuter + (Quantity)1d) * (Quantity)(-1d), railOuter + (Quantity)1d, layout.Left);
        settings.Series.Add(CreateLabel(Strings.baU(), UpAxis * -1d, Origin, railOuter, false));
        settings.Series.Add(CreateLabel(Strings.bBF(), UpAxis, Origin, railOuter, false));
        AddDefaultLayers(settings, Strings.bbo().Replace(Strings.bbP(), Strings.bld()));
        return settings;
    }

    /// <summary>
    /// Returns false for a null context; otherwise compares Source with bFn using ordinal,
    /// case-insensitive rules.
    /// </summary>
    internal static bool MatchesKind(EvaluationContext context)
    {
        return context != null && string.Equals(context.Source, Strings.bFn(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// First adds bFn to the DefaultKeys of existing size entries, then registers the bda summary
    /// entry. The PartIsKindG guard skips both steps once such an entry exists.
    /// </summary>
    private static void AddSummaryEntries(List<ComponentType> types)
    {
        if (types.Any(CachedDelegates.Instance.PartIsKindG))
        {
            return;
        }

        foreach (string name in JeiOchreSizes)
        {
            SeriesNameChecker checker = new SeriesNameChecker { Name = name };
            // Only the first entry with a matching series name is updated, and only when it does
            // not already list bFn, so a key is never added twice.
            ComponentType existing = types.FirstOrDefault(checker.HasSeriesName);
            if (existing != null && !existing.DefaultKeys.Contains(Strings.bFn()))
            {
                List<string> keys = existing.DefaultKeys.ToList();
                // bFn goes right after bFN, else right after bDy, else at the end. For example,
                // [a, bFN, c] becomes [a, bFN, bFn, c].
                int index = keys.IndexOf(Strings.bFN());
                if (index < 0)
                {
                    index = keys.IndexOf(Strings.bDy());
                }
                keys.Insert(index >= 0 ? index + 1 : keys.Count, Strings.bFn());
                existing.DefaultKeys = keys.ToArray();
            }
        }

        ComponentType summary = new ComponentType
        {
            Identifier = Strings.bda(),
            Title = Strings.blE(),
            Group = Strings.BUy(),
            Summary = Strings.q(),
            Unit = Strings.BOq(),
            Formula = Strings.auS(),
            DefaultKeys = new[] { Strings.bFn(), Strings.bFO() },
            DefaultValue = Strings.ble(),
            DefaultOptions = new string[0]
        };
        summary.Items.AddRange(CreateIndicators(Strings.q(), false));
        summary.Items.Add(CreateSeries(Strings.blF(), Strings.blf(), 0.7, 30d, Strings.blG(), false));
        summary.DefaultOptionsProvider = CachedDelegates.Instance.GetTagSetBK;
        // Resolving this entry calls BuildSummaryModel below.
        summary.Resolver = BuildSummaryModel;
        summary.OptionsProvider = CachedDelegates.Instance.GetSingleTagE;
        summary.OptionsByName = CachedDelegates.Instance.GetPairedTagsIfMatchAlt;
        types.Add(summary);
    }

    /// <summary>
    /// Unlike AppendEntryDetails, this appends blg to DefaultCode without first truncating at a
    /// marker. It then tags a Value outside 100..150 (with 1e-9 slack) using format KP in the
    /// invariant culture.
    /// </summary>
    private static void AppendSummaryDetails(ComponentType type, EvaluationContext context, ChartSettings settings)
    {
        if (type == null || type.Identifier != Strings.bda())
        {
            return;
        }

        settings.DefaultCode += Strings.blg();
        settings.Tags.Add(Strings.blH());
        if (context.Value < 99.999999999 || context.Value > 150.000000001)
        {
            settings.Tags.Add(Strings.blh() + context.Value.ToString(Strings.KP(), InvariantCulture) + Strings.blI());
        }
    }

    /// <summary>
    /// Returns bda only when an item named bda has been registered and text matches the bli
    /// pattern; otherwise returns null. text must not be null, since Regex.IsMatch throws on null
    /// input.
    /// </summary>
    private static string ResolveMatchingName(string text)
    {
        if (FindItemByName(Strings.bda()) == null)
        {
            return null;
        }

        if (!Regex.IsMatch(text, Strings.bli()))
        {
            return null;
        }

        return Strings.bda();
    }

    /// <summary>
    /// For the bda label only, Category and Title are each set or cleared by their own pattern
    /// test, and Code and MaxScale are always cleared.
    /// </summary>
    private static void ApplyLabelRules(string text, LabelInfo info)
    {
        if (info == null || info.Name != Strings.bda())
        {
            return;
        }

        info.Category = Regex.IsMatch(text, Strings.blJ()) ? Strings.bFO() : null;
        info.Title = Regex.IsMatch(text, Strings.blj()) ? Strings.Sd() : null;
        info.Code = null;
        info.MaxScale = null;
    }

    /// <summary>
    /// diameter is used for both cross dimensions, and the position is rounded to two decimals.
    /// When visible is true, the sector is made void and its Kind is reset to q.
    /// </summary>
    private static SectorConfig AddCurveItem(ChartSettings settings, string key, string heading, string kind, Vector3 position, double[] rotation, double diameter, double length, bool visible = false)
    {
        SectorConfig sector = CreateShape(key, heading, Strings.Bnl(), kind, new double[] { Math.Round(position.X, 2), Math.Round(position.Y, 2), Math.Round(position.Z, 2) }, rotation, new (string, double)[]
        {
            (Strings.BUJ(), diameter),
            (Strings.BUj(), diameter),
            (Strings.BNP(), length)
        });
        if (visible)
        {
            sector.IsVoid = true;
            sector.Kind = Strings.q();
        }
        settings.Sectors.Add(sector);
        return sector;
    }

    private static SectorConfig AddRectItem(ChartSettings settings, string key, string heading, string kind, Vector3 position, double[] rotation, double width, double height, double depth)
    {
        // Half sizes are rounded to two decimals. The factory delegate is invoked once for Outer
        // and once for Inner.
        Func<DataNode> createRectangle = new RectangleFactory { HalfWidth = Math.Round(width / 2d, 2), HalfHeight = Math.Round(height / 2d, 2) }.BuildRectangle;
        // The rotation array is stored in Maximums as passed, while the rounded position goes into
        // Minimums.
        SectorConfig sector = new SectorConfig
        {
            Key = key,
            Heading = heading,
            Theme = Strings.BnT(),
            Kind = kind,
            Minimums = new double[] { Math.Round(position.X, 2), Math.Round(position.Y, 2), Math.Round(position.Z, 2) },
            Maximums = rotation,
            Remarks = Strings.agB(),
            Outer = createRectangle(),
            Inner = createRectangle(),
            Spacing = Math.Round(depth, 2)
        };
        settings.Sectors.Add(sector);
        return sector;
    }

    /// <summary>
    /// tilt is 15 degrees in radians, matching the 75° and −15° rotation arrays. axis and normal
    /// are perpendicular unit vectors in the XZ plane.
    /// </summary>
    private static ChartSettings BuildSummaryModel(EvaluationContext context)
    {
        ChartSettings settings = new ChartSettings();
        AddHeader(settings, context);
        AddAnnotation(settings, Strings.tO(), Strings.blK(), Strings.bLS(), 60);
        LabelLayout layout = CreateMetrics(context, false);
        double tilt = 0.2617993877991494;
        double sin = Math.Sin(tilt);
        double cos = Math.Cos(tilt);
        double tan = Math.Tan(tilt);
        Vector3 axis = new Vector3(cos, 0d, sin);
        Vector3 normal = new Vector3(-sin, 0d, cos);
        double[] axisRotation = new double[] { 0d, 75d, 0d };
        double[] normalRotation = new double[] { 0d, -15d, 0d };
        double[] downRotation = ComputeAngle(DownVector);
        Quantity reach = ResolveMeasure(context, Strings.blF());
        double reachValue = reach.Value;
        double height = layout.Height.Value;
        double halfHeight = height / 2d;
        double spacing = layout.Spacing.Value;
        Vector3 tip = new Vector3(reachValue, 0d, 0d);
        AddSegment(settings, context, Strings.aVe(), Strings.Gh(), Strings.baU(), UpAxis * -1d, Origin, Quantity.FromNumber(0d), false, false, default(Quantity));
        // This relabels every series present at this point, including any added by AddHeader, not
        // just the one from AddSegment.
        foreach (SeriesConfig series in settings.Series)
        {
            series.Legend = Strings.aVe();
        }

        // The stem stops short of the tilted face. With reach 100, Height 40 and tan 15° ≈ 0.268,
        // stemTop ≈ 100 − 5.36 − 0.5 = 94.14.
        Quantity stemTop = reach - layout.Height * (Quantity)(tan / 2d) - (Quantity)0.5;
        AddPlaneItem(settings, Strings.bai(), Strings.bBX(), Strings.bai(), UpAxis, Quantity.FromNumber(-0.5), stemTop, layout.Height, null);
        AddSimpleItem(settings, Strings.blk(), Strings.blL(), UpAxis, Quantity.FromNumber(-0.6), stemTop + (Quantity)0.01, layout.Spacing);
        string suffix = Strings.bll();
        double margin = ScaledOffset(context, 0.08, 6d).Value;
        double halfWidth = halfHeight + margin;
        // depth is the extent of the tilted face along the axis, 2·halfHeight·sin, plus a scaled
        // clearance.
        double depth = 2d * halfHeight * sin + ScaledOffset(context, 0.02, 2d).Value;
        double gasket = ScaledOffset(context, 0.015, 1.5).Value;
        double flange = ScaledOffset(context, 0.05, 4d).Value;
        double flangeSize = height + ScaledOffset(context, 0.02, 2d).Value;
        double gasketSize = flangeSize + ScaledOffset(context, 0.05, 3d).Value;
        // The parts are stacked along axis around tip. The body sits behind tip by depth, and the
        // void bore reaches 0.6 further back. The gasket straddles tip by 0.3, the flange follows
        // the gasket, and the hub starts 0.3 inside the flange's far face.
        AddCurveItem(settings, Strings.BtP(), string.Concat(Strings.blM(), suffix), Strings.bai(), tip - axis * depth, axisRotation, 2d * halfWidth, depth, false);
        AddCurveItem(settings, Strings.blm(), string.Concat(Strings.blN(), suffix), Strings.q(), tip - axis * (depth + 0.6), axisRotation, spacing, depth + 0.6 + 0.3 * gasket, true);
        AddCurveItem(settings, Strings.bln(), string.Concat(Strings.blO(), suffix), Strings.BnX(), tip - axis * 0.3, axisRotation, gasketSize, gasket + 0.3, false);
        AddCurveItem(settings, Strings.bae(), string.Concat(Strings.blo(), suffix), Strings.bai(), tip + axis * gasket, axisRotation, flangeSize, flange, false);
        AddCurveItem(settings, Strings.blP(), string.Concat(Strings.blp(), suffix), Strings.bai(), tip + axis * (gasket + flange - 0.3), axisRotation, Math.Round(0.5 * flangeSize, 1), ScaledOffset(context, 0.025, 2d).Value + 0.3, false);

        double armWidth = ScaledOffset(context, 0.08, 6d).Value;
        double armSpan = ScaledOffset(context, 0.45, 10d).Value;
        double armOffset = gasket + flange / 2d;
        Vector3 armCenter = tip + axis * armOffset + normal * (halfWidth + armWidth / 2d + 1d);
        // With armSpan 60: armGap = 10.6, armHalf = 30, armLength = 19.4, and each arm's shift =
        // ±(10.6 + 30)/2 = ±20.3 along DownVector.
        double armGap = armSpan / 6d + 0.6;
        double armHalf = armSpan / 2d;
        double armLength = armHalf - armGap;
        foreach ((double side, string sideName) in new (double, string)[] { (-1d, Strings.Ff()), (1d, Strings.Di()) })
        {
            double shift = side * (armGap + armHalf) / 2d;
            AddCurveItem(settings, string.Concat(Strings.blQ(), sideName), string.Concat(Strings.blq(), sideName, Strings.blR(), suffix), Strings.bai(), armCenter + DownVector * (shift - armLength / 2d), downRotation, armWidth, armLength, false);
            double start = -depth * 0.5;
            double end = armOffset + armWidth / 2d;
            // Each plate runs along axis from −depth/2 to the arm's outer edge and is centred
            // between those ends. Its thickness is 6 + armWidth/2 + 1.
            AddRectItem(settings, string.Concat(Strings.blr(), sideName), string.Concat(Strings.blS(), sideName, Strings.bls(), suffix), Strings.bai(), tip + normal * (halfWidth - 6d) + axis * ((start + end) / 2d) + DownVector * shift, normalRotation, RoundToTenth(end - start), RoundToTenth(armLength), RoundToTenth(6d + armWidth / 2d + 1d));
        }

        // The middle arm piece is armSpan/3 long. It sits at −armSpan/6 along DownVector, between
        // the two side arms.
        AddCurveItem(settings, Strings.blT(), string.Concat(Strings.blt(), suffix), Strings.bai(), armCenter + DownVector * -(armSpan / 6d), downRotation, armWidth, RoundToTenth(armSpan / 3d), false);
        double bridgeOffset = flangeSize / 2d - ScaledOffset(context, 0.08, 4d).Value;
        AddRectItem(settings, Strings.blU(), string.Concat(Strings.blu(), suffix), Strings.bai(), tip + axis * armOffset + normal * bridgeOffset, normalRotation, RoundToTenth(flange), RoundToTenth(armSpan / 3d - 1d), RoundToTenth(halfWidth + armWidth / 2d + 1d - bridgeOffset));
        // The rod is 0.45 of the arm width and 4 longer than the whole span, so it extends 2 past
        // each end.
        AddCurveItem(settings, Strings.blV(), string.Concat(Strings.blv(), suffix), Strings.tO(), armCenter + DownVector * (-(armSpan / 2d) - 2d), downRotation, RoundToTenth(armWidth * 0.45), RoundToTenth(armSpan + 4d), false);
        AddDefaultLayers(settings, Strings.bbo().Replace(Strings.bbP(), Strings.blW()));
        return settings;
    }

    /// <summary>
    /// The result is always BuildAmount·factor + offset. A negative offset is subtracted as a
    /// positive Quantity, and zero returns the product unchanged. For example, factor 0.08, offset
    /// 10 and amount 100 give 18.
    /// </summary>
    private static Quantity ScaledOffset(EvaluationContext context, double factor, double offset)
    {
        Quantity scaled = BuildAmount(context) * (Quantity)factor;
        if (offset > 0d)
        {
            return scaled + (Quantity)offset;
        }

        if (offset < 0d)
        {
            return scaled - (Quantity)(-offset);
        }

        return scaled;
    }

    /// <summary>
    /// This works the same as ScaledOffset but scales BuildRange instead of BuildAmount.
    /// </summary>
    private static Quantity ScaledOffsetFromHeight(EvaluationContext context, double factor, double offset)
    {
        Quantity scaled = BuildRange(context) * (Quantity)factor;
        if (offset > 0d)
        {
            return scaled + (Quantity)offset;
        }

        if (offset < 0d)
        {
            return scaled - (Quantity)(-offset);
        }

        return scaled;
    }

    /// <summary>
    /// It assumes a unit vector. Near +X it returns the shared BaseRotation array, near +Z it
    /// returns all zeros, and near −Z it returns a 180° turn on the first angle. Any other
    /// direction goes to ComputeAngle.
    /// </summary>
    private static double[] ToEulerAngles(Vector3 direction)
    {
        if (direction.X > 0.999)
        {
            return BaseRotation;
        }

        if (direction.Z > 0.999)
        {
            return new double[3];
        }

        if (direction.Z < -0.999)
        {
            return new double[] { 180d, 0d, 0d };
        }

        return ComputeAngle(direction);
    }

    /// <summary>
    /// It is true when any single component's magnitude exceeds 0.999, in either sign.
    /// </summary>
    private static bool IsNearAxisAligned(Vector3 direction)
    {
        return Math.Abs(direction.X) > 0.999 || Math.Abs(direction.Y) > 0.999 || Math.Abs(direction.Z) > 0.999;
    }

    private static SectorConfig AddPlaneItem(ChartSettings settings, string key, string heading, string kind, Vector3 direction, Quantity start, Quantity end, Quantity size, double[] rotation = null)
    {
        bool aligned = IsNearAxisAligned(direction);
        // Non-aligned directions get the bez suffix on the heading. The position is direction
        // scaled by start, and the length is end − start; for example, start −30 and end 30 give
        // 60.
        SectorConfig sector = CreateShape(key, heading + (aligned ? Strings.q() : Strings.bez()), Strings.BnL(), kind, ToDoubleArray(direction * start.Value), rotation ?? ToEulerAngles(direction), new (string, double)[]
        {
            (Strings.BNo(), size.Value),
            (Strings.BNP(), (end - start).Value)
        });
        ResultWriter.SetRangeValues(sector, start, end);
        // A size label is written only for axis-aligned items; range values are set for every
        // item.
        if (aligned)
        {
            ResultWriter.SetLabel(sector, size);
        }
        settings.Sectors.Add(sector);
        return sector;
    }

    private static SectorConfig AddSimpleItem(ChartSettings settings, string key, string heading, Vector3 direction, Quantity start, Quantity end, Quantity size)
    {
        // This is a plane item with kind q that is then marked void.
        SectorConfig sector = AddPlaneItem(settings, key, heading, Strings.q(), direction, start, end, size, null);
        sector.IsVoid = true;
        return sector;
    }

    private static SectorConfig AddRadialItem(ChartSettings settings, string key, string heading, string kind, Vector3 direction, Quantity start, Quantity end, double diameter, double[] rotation = null)
    {
        // The diameter is scaled by 1.1547 and rounded to one decimal before building the radial
        // points; for example, 10 becomes 11.5. The position is always the zero array.
        SectorConfig sector = CreateSurface(key, heading + Strings.blw(), kind, BuildRadialPoints(RoundToTenth(diameter * 1.1547)), new double[3], rotation ?? ToEulerAngles(direction), start.Value, end.Value);
        ResultWriter.SetRangeValues(sector, start, end);
        settings.Sectors.Add(sector);
        return sector;
    }
}
