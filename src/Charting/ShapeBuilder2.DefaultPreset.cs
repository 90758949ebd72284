/*
 * Adds a default ComponentType to a list of component types, unless an entry already matches a
 * cached predicate, and provides two helpers that read values from an EvaluationContext. Every
 * delegate is stored in a static cache field the first time it is needed and reused after that.
 * IndexOfMode finds where the context's code sits in ModeNames, falling back to the first entry.
 * ClampedLevel reads the variable keyed by the first column's Id and rounds it into the range 1 to
 * 6.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting;

internal static partial class ShapeBuilder2
{
    private static void EnsureDefaultPreset(List<ComponentType> types)
    {
        // If any existing type satisfies the cached predicate, nothing is built or added, so a
        // list that already has such an entry gets no second preset.
        if (types.Any(global::Charting.ShapeBuilder2.CachedDelegates.IsSubtypeMatchFunc ?? (global::Charting.ShapeBuilder2.CachedDelegates.IsSubtypeMatchFunc = new Func<ComponentType, bool>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.IsSubtypeMatch))))
        {
            return;
        }
        // DefaultOptions starts as an empty array, while EmptyOptions refers to the same ModeNames
        // array that IndexOfMode searches. The four providers are cached delegates, so every
        // preset built here shares the same instances.
        ComponentType item = new ComponentType
        {
            Identifier = Resources.Strings.BqR(),
            Title = Resources.Strings.bYA(),
            Reference = Resources.Strings.bYa(),
            Group = Resources.Strings.BUy(),
            Summary = Resources.Strings.q(),
            Unit = Resources.Strings.BOt(),
            Formula = Resources.Strings.asi(),
            DefaultOptions = new string[0],
            DefaultValue = Resources.Strings.bYB(),
            EmptyOptions = ModeNames,
            Category = Resources.Strings.bYb(),
            Hint = Resources.Strings.bYC(),
            OptionsProvider = global::Charting.ShapeBuilder2.CachedDelegates.SelectFilteredLabelsFunc ?? (global::Charting.ShapeBuilder2.CachedDelegates.SelectFilteredLabelsFunc = new Func<EvaluationContext, string[]>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.SelectFilteredLabels)),
            DefaultOptionsProvider = global::Charting.ShapeBuilder2.CachedDelegates.SelectFixedLabelsFunc ?? (global::Charting.ShapeBuilder2.CachedDelegates.SelectFixedLabelsFunc = new Func<EvaluationContext, string[]>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.SelectFixedLabels)),
            Resolver = global::Charting.ShapeBuilder2.CachedFilters.BuildDiagramCallback ?? (global::Charting.ShapeBuilder2.CachedFilters.BuildDiagramCallback = new Func<EvaluationContext, ChartSettings>(BuildDiagram)),
            LabelProvider = global::Charting.ShapeBuilder2.CachedFilters.FormatCountLabelCallback ?? (global::Charting.ShapeBuilder2.CachedFilters.FormatCountLabelCallback = new Func<EvaluationContext, string>(FormatCountLabel))
        };
        // This column's Id uses the same resource key that ClampedLevel reads as a variable. The
        // integer 6 is turned into its text "6" between the two label strings, which matches the
        // upper bound in ClampedLevel.
        item.Items.Add(new ColumnFormula
        {
            Id = Resources.Strings.BqZ(),
            Template = Resources.Strings.bYc(),
            Transform = global::Charting.ShapeBuilder2.CachedDelegates.ConstantTwoFunc ?? (global::Charting.ShapeBuilder2.CachedDelegates.ConstantTwoFunc = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ConstantTwo)),
            Unit = Resources.Strings.cx(),
            Label = Resources.Strings.bYD() + 6 + Resources.Strings.bYd()
        });
        // The array size of nine must equal the number of initializers. These columns are added
        // after the first one, in the order written: the alternate constraint, one series, the
        // default constraint, then six more series.
        item.Items.AddRange(new ColumnFormula[9]
        {
            CreateAltConstraint(),
            CreateSeries(Resources.Strings.bTu(), Resources.Strings.bYE(), global::Charting.ShapeBuilder2.CachedDelegates.ScaleBX14Func ?? (global::Charting.ShapeBuilder2.CachedDelegates.ScaleBX14Func = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ScaleBX14)), Resources.Strings.bCI()),
            CreateDefaultConstraint(),
            CreateSeries(Resources.Strings.bYe(), Resources.Strings.bYF(), global::Charting.ShapeBuilder2.CachedDelegates.ScaleBx35Func ?? (global::Charting.ShapeBuilder2.CachedDelegates.ScaleBx35Func = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ScaleBx35)), Resources.Strings.bYf()),
            CreateSeries(Resources.Strings.bRf(), Resources.Strings.bRG(), global::Charting.ShapeBuilder2.CachedDelegates.ScaleBY02Func ?? (global::Charting.ShapeBuilder2.CachedDelegates.ScaleBY02Func = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ScaleBY02)), Resources.Strings.q()),
            CreateSeries(Resources.Strings.bWw(), Resources.Strings.bWX(), global::Charting.ShapeBuilder2.CachedDelegates.ScaleBy28Func ?? (global::Charting.ShapeBuilder2.CachedDelegates.ScaleBy28Func = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ScaleBy28)), Resources.Strings.q()),
            CreateSeries(Resources.Strings.bWW(), Resources.Strings.bWx(), global::Charting.ShapeBuilder2.CachedDelegates.ScaleBZ5Func ?? (global::Charting.ShapeBuilder2.CachedDelegates.ScaleBZ5Func = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ScaleBZ5)), Resources.Strings.q()),
            CreateSeries(Resources.Strings.bYG(), Resources.Strings.bYg(), global::Charting.ShapeBuilder2.CachedDelegates.ScaleBz4Func ?? (global::Charting.ShapeBuilder2.CachedDelegates.ScaleBz4Func = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ScaleBz4)), Resources.Strings.q()),
            CreateSeries(Resources.Strings.bYH(), Resources.Strings.bYh(), global::Charting.ShapeBuilder2.CachedDelegates.ScaleBA4Func ?? (global::Charting.ShapeBuilder2.CachedDelegates.ScaleBA4Func = new Func<double, double>(global::Charting.ShapeBuilder2.CachedDelegates.Instance.ScaleBA4)), Resources.Strings.q())
        });
        // The preset goes at the end of the caller's list, which this method changes in place.
        types.Add(item);
    }

    /// <summary>
    /// Returns the position of the context's code in ModeNames, or 0 when the code is not found.
    /// </summary>
    private static int IndexOfMode(EvaluationContext context)
    {
        // A null Code is swapped for a resource string before the search, so Array.IndexOf never
        // searches for a null value.
        int num = Array.IndexOf(ModeNames, context.Code ?? Resources.Strings.q());
        // A miss gives -1, which becomes 0, so an unknown code selects the first mode.
        if (num < 0)
        {
            return 0;
        }
        return num;
    }

    /// <summary>
    /// Rounds halves away from zero, then clamps to 1..6. For example, 2.5 becomes 3, 0.4 becomes 0
    /// and is raised to 1, 7.8 becomes 8 and is lowered to 6, and -3 becomes 1.
    /// </summary>
    internal static int ClampedLevel(EvaluationContext context)
    {
        return Math.Max(1, Math.Min(6, (int)Math.Round(context.GetVariable(Resources.Strings.BqZ()), MidpointRounding.AwayFromZero)));
    }
}
