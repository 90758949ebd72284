/*
 * Holds small state-carrying helpers for ShapeBuilder2: each class keeps captured values in public
 * fields and exposes instance methods that are handed out as delegates, such as predicates for
 * Enumerable.First, Any and All, Func<EvaluationContext, ...> builders, string filters and
 * height-to-offset curve functions. A caller fills the fields first, because every method reads
 * them at call time rather than copying them. Many helpers route on context.Source, context.Code,
 * context.Type or HasOption, choosing between a supplied delegate and a fixed ShapeBuilder2
 * builder. The numeric models CurveModel, ProfileModel and ParabolaProfile build piecewise
 * profiles from linear interpolation, circular arcs, parabolas, sine bulges and smooth steps.
 */
#pragma warning disable CS8625
#nullable enable

using System;
using System.Collections.Generic;

namespace Charting;

internal static partial class ShapeBuilder2
{
    private sealed partial class CachedDelegates
    {
        /// <summary>
        /// Linear width rule. Example: value 10 gives 4·10 + 200 = 240.
        /// </summary>
        internal double WideWidth(double value)
        {
            return 4.0 * value + 200.0;
        }

        /// <summary>
        /// Linear width rule with a smaller slope. Example: value 100 gives 80 + 30 = 110.
        /// </summary>
        internal double NarrowWidth(double value)
        {
            return 0.8 * value + 30.0;
        }

        /// <summary>
        /// Ignores value and always returns 4. It has the same double-to-double shape as WideWidth
        /// and NarrowWidth, so any of the three can fill the same delegate slot.
        /// </summary>
        internal double FixedFour(double value)
        {
            return 4.0;
        }

        /// <summary>
        /// context is not read. A new three-element array is built on every call, so a caller may
        /// change the result without affecting later calls.
        /// </summary>
        internal string[] GetLabels(EvaluationContext context)
        {
            return new string[3]
            {
                Resources.Strings.bAw(),
                Resources.Strings.BNP(),
                Resources.Strings.bCl()
            };
        }
    }

    /// <summary>
    /// Items and ExtraKeys must be set before any method runs. Both key builders put sewerTypeKeys
    /// first.
    /// </summary>
    private sealed class SeriesLookup
    {
        public List<ComponentType> Items;

        public string[] ExtraKeys;

        /// <summary>
        /// A new SeriesNameMatcher is created per call, so the name is never shared between
        /// lookups. Enumerable.First throws InvalidOperationException when no item's Identifier
        /// equals name.
        /// </summary>
        internal ComponentType FindSeries(string name)
        {
            SeriesNameMatcher loc = new SeriesNameMatcher();
            loc.Name = name;
            return System.Linq.Enumerable.First(Items, loc.MatchesName);
        }

        /// <summary>
        /// context is unused. Concat keeps order and duplicates: every sewerTypeKeys entry, then
        /// every ExtraKeys entry. ToArray copies the result, so later edits to either source array
        /// do not reach it.
        /// </summary>
        internal string[] BuildKeys(EvaluationContext context)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat<string>(sewerTypeKeys, ExtraKeys));
        }

        internal string[] BuildKeyList(EvaluationContext context)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat<string>(sewerTypeKeys, ExtraKeys));
        }
    }

    /// <summary>
    /// Plain == is an ordinal, case-sensitive comparison. A null Name matches only a null
    /// Identifier.
    /// </summary>
    private sealed class SeriesNameMatcher
    {
        public string Name;

        internal bool MatchesName(ComponentType type)
        {
            return type.Identifier == Name;
        }
    }

    /// <summary>
    /// OrdinalIgnoreCase compares without regard to culture. Two nulls count as equal, and null
    /// against a non-null string does not.
    /// </summary>
    private sealed class KeyComparer
    {
        public string Key;

        internal bool EqualsKeyIgnoreCase(string text)
        {
            return string.Equals(text, Key, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Same exact, case-sensitive Identifier test as SeriesNameMatcher, with the value kept in
    /// Label.
    /// </summary>
    private sealed class LabelMatcher
    {
        public string Label;

        internal bool MatchesLabel(ComponentType type)
        {
            return type.Identifier == Label;
        }
    }

    private sealed class ShapeSelector
    {
        public Func<EvaluationContext, ChartSettings> Selector;

        /// <summary>
        /// Only a Source equal to the Bmm string goes to BuildIndicator, and then Selector is not
        /// called and may be null. Any other Source, null included, goes to Selector.
        /// </summary>
        internal ChartSettings SelectOrDefault(EvaluationContext context)
        {
            if (!(context.Source == Resources.Strings.Bmm()))
            {
                return Selector(context);
            }
            return BuildIndicator(context);
        }
    }

    private sealed class ShapeFactory
    {
        public string Kind;

        /// <summary>
        /// Kind is passed as BuildDiagram's second argument, so one builder serves several kinds.
        /// </summary>
        internal ChartSettings CreateShape(EvaluationContext context)
        {
            return BuildDiagram(context, Kind);
        }
    }

    private sealed class ExcludedFilter
    {
        public Func<EvaluationContext, string[]> Source;

        /// <summary>
        /// Enumerable.Except also removes duplicates and keeps first-seen order. Example: {a, b, a,
        /// c} minus a cleanoutSizes holding c gives {a, b}.
        /// </summary>
        internal string[] FilterExcluded(EvaluationContext context)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Except(Source(context), cleanoutSizes));
        }
    }

    private sealed class ShapeChooser
    {
        public Func<EvaluationContext, ChartSettings> Fallback;

        /// <summary>
        /// The test is inverted. Fallback runs only when Code equals the Tv string, and every other
        /// Code, null included, goes to BuildSide.
        /// </summary>
        internal ChartSettings ChooseShape(EvaluationContext context)
        {
            if (!(context.Code == Resources.Strings.Tv()))
            {
                return BuildSide(context);
            }
            return Fallback(context);
        }
    }

    private sealed class ProviderFilter
    {
        public Func<EvaluationContext, string[]> Provider;

        /// <summary>
        /// Provider is called exactly once on either path. The bAw and baH entries are removed only
        /// when Code differs from the Tv string. Otherwise the provider's own array is returned
        /// unchanged and keeps its duplicates.
        /// </summary>
        internal string[] FilterProvided(EvaluationContext context)
        {
            if (!(context.Code == Resources.Strings.Tv()))
            {
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Except(Provider(context), new string[2]
                {
                    Resources.Strings.bAw(),
                    Resources.Strings.baH()
                }));
            }
            return Provider(context);
        }
    }

    private sealed class ValueFilter
    {
        public Func<EvaluationContext, string[]> Values;

        /// <summary>
        /// For non-bridge contexts the delegate's array is returned as is, duplicates included.
        /// Bridge contexts lose every cleanoutTypes entry and get a deduplicated copy.
        /// </summary>
        internal string[] FilterValues(EvaluationContext context)
        {
            if (!IsBridgeType(context))
            {
                return Values(context);
            }
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Except(Values(context), cleanoutTypes));
        }

        /// <summary>
        /// Always filters, whatever IsBridgeType would say, and always deduplicates.
        /// </summary>
        internal string[] FilterValuesNoCheck(EvaluationContext context)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Except(Values(context), cleanoutTypes));
        }
    }

    private sealed class GetterFilter
    {
        public Func<EvaluationContext, string[]> Getter;

        /// <summary>
        /// Removes every cleanoutTypes entry. Like all Except-based filters here, it returns a new
        /// distinct array.
        /// </summary>
        internal string[] GetFiltered(EvaluationContext context)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Except(Getter(context), cleanoutTypes));
        }
    }

    private sealed class ListFilter
    {
        public Func<EvaluationContext, string[]> Lister;

        /// <summary>
        /// Uses cleanoutSizes, not cleanoutTypes, the same set as ExcludedFilter.
        /// </summary>
        internal string[] ListFiltered(EvaluationContext context)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Except(Lister(context), cleanoutSizes));
        }
    }

    private sealed class ConditionalBuilder
    {
        public Func<EvaluationContext, ChartSettings> Builder;

        /// <summary>
        /// BuildRearModel is chosen only when Source is null, empty or the yx string and Code also
        /// differs from the Tv string. Every other combination calls Builder. Example: an empty
        /// Source with Code equal to Tv still goes to Builder.
        /// </summary>
        internal ChartSettings BuildOrDefault(EvaluationContext context)
        {
            if ((!string.IsNullOrEmpty(context.Source) && !(context.Source == Resources.Strings.yx())) || !(context.Code != Resources.Strings.Tv()))
            {
                return Builder(context);
            }
            return BuildRearModel(context);
        }
    }

    private sealed class Search
    {
        public string Needle;

        public Func<string, bool> Predicate;

        /// <summary>
        /// A Predicate set by the caller wins. Otherwise the first call stores ContainsText in
        /// Predicate, and later calls reuse it. Null Extras or an empty Values collection give
        /// false.
        /// </summary>
        internal bool ContainsInValues(SectorConfig sector)
        {
            if (sector.Extras != null)
            {
                return System.Linq.Enumerable.Any(sector.Extras.Values, Predicate ?? (Predicate = ContainsText));
            }
            return false;
        }

        /// <summary>
        /// string.Contains(string) is ordinal and case-sensitive. A null text gives false, and a
        /// null Needle makes Contains throw ArgumentNullException.
        /// </summary>
        internal bool ContainsText(string text)
        {
            return text?.Contains(Needle) ?? false;
        }

        /// <summary>
        /// Same ordinal substring test, applied to the series name instead of a dictionary's
        /// values.
        /// </summary>
        internal bool ContainsInC(SeriesConfig series)
        {
            return series.Name?.Contains(Needle) ?? false;
        }
    }

    private sealed class NameMapper
    {
        public string[] Defaults;

        public Func<string, string[]> Mapper;

        public Func<EvaluationContext, ChartSettings> Fallback;

        /// <summary>
        /// A real name goes to Mapper, and the result is null when Mapper is unset. A null, empty
        /// or yx name gives Defaults followed by the cnY string, which needs Defaults to be
        /// non-null.
        /// </summary>
        internal string[] MapName(string name)
        {
            if (!string.IsNullOrEmpty(name) && !(name == Resources.Strings.yx()))
            {
                return Mapper?.Invoke(name);
            }
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat<string>(Defaults, new string[1] { Resources.Strings.cnY() }));
        }

        /// <summary>
        /// The test uses the same cnY string that MapName appends. A Type equal to it builds a
        /// panel, and any other Type uses Fallback.
        /// </summary>
        internal ChartSettings MapShape(EvaluationContext context)
        {
            if (!(context.Type == Resources.Strings.cnY()))
            {
                return Fallback(context);
            }
            return BuildPanel(context);
        }
    }

    private sealed class VisibilityRule
    {
        public Func<EvaluationContext, bool> Extra;

        /// <summary>
        /// Returns false only when Type differs from the cnY string and Extra is set and returns
        /// false. A missing Extra counts as visible.
        /// </summary>
        internal bool IsVisible(EvaluationContext context)
        {
            if (!(context.Type == Resources.Strings.cnY()))
            {
                return Extra?.Invoke(context) ?? true;
            }
            return true;
        }
    }

    private sealed class ValueProjector
    {
        public Func<EvaluationContext, double> Inner;

        internal double ComputeValue(EvaluationContext context)
        {
            // Inner sees the context returned by StripLabelSuffixes, not the one passed in.
            return Inner(StripLabelSuffixes(context));
        }
    }

    /// <summary>
    /// Shared settings for one parent shape. Parent, the base quantities and the spacing values are
    /// read by CreateBlock and DrawBlock on every call.
    /// </summary>
    private sealed class BlockBuilder
    {
        public bool IncludeLegacy;

        public bool UseAlternate;

        public ChartSettings Parent;

        public global::Geometry.Quantity AltBase;

        public global::Geometry.Quantity BaseStart;

        public global::Geometry.Quantity BaseEnd;

        public double Scale;

        public double MinHeight;

        public string? Caption;

        public double Top;

        public double Spacing;

        public double Margin;

        public global::Geometry.Quantity Origin;

        public double Offset;

        internal bool MatchesCategory(SectorConfig sector)
        {
            // string.StartsWith(string) compares using the current culture. Key must be non-null.
            // A key starting with cny, Cer or bIp, or equal to bIR, always matches. bIZ matches
            // only when IncludeLegacy is set.
            if (!sector.Key.StartsWith(Resources.Strings.cny()) && !(sector.Key == Resources.Strings.bIR()) && !sector.Key.StartsWith(Resources.Strings.Cer()) && !sector.Key.StartsWith(Resources.Strings.bIp()))
            {
                if (IncludeLegacy)
                {
                    return sector.Key == Resources.Strings.bIZ();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both branches shift by the same RoundToTenth(2·shift). UseAlternate switches from a
        /// two-ended spline on BaseStart and BaseEnd to a range placed from AltBase.
        /// </summary>
        internal SectorConfig CreateBlock(string key, string label, string material, global::Geometry.Quantity start, global::Geometry.Quantity end, double shift)
        {
            if (!UseAlternate)
            {
                // The same 2·shift is added to both ends, so the spline keeps its length and
                // only moves.
                return AddSpline(Parent, key, label, material, start, end, BaseStart + (global::Geometry.Quantity)RoundToTenth(2.0 * shift), BaseEnd + (global::Geometry.Quantity)RoundToTenth(2.0 * shift), 0.0, 0.0);
            }
            return AddRange(Parent, key, label, material, start, end, AltBase + (global::Geometry.Quantity)RoundToTenth(2.0 * shift), 0.0, 0.0);
        }

        /// <summary>
        /// Adds five tagged parts under Parent. Each part's key and label is the given one plus its
        /// own resource suffix, and all use material td. offset = side·Scale fixes the lateral
        /// position of every range part.
        /// </summary>
        internal void DrawBlock(string key, string label, double side, double level, double bottom)
        {
            double offset = side * Scale;
            // The height never drops below MinHeight + 40. Example: MinHeight 60 and bottom 80 give
            // 100.
            bottom = Math.Max(MinHeight + 40.0, bottom);
            // Caption must be non-null here. Leading whitespace and '(' are stripped, dr is put in
            // front, each dt becomes q, and one dt is appended. The range runs from bottom up to
            // RoundToTenth(Top − 5).
            TagShape(AddRange(Parent, key + Resources.Strings.bcu(), label + Resources.Strings.cnZ() + Caption.TrimStart().TrimStart('(').Insert(0, Resources.Strings.dr()).Replace(Resources.Strings.dt(), Resources.Strings.q()) + Resources.Strings.dt(), Resources.Strings.td(), global::Geometry.Quantity.FromNumber(bottom), global::Geometry.Quantity.FromNumber(RoundToTenth(Top - 5.0)), global::Geometry.Quantity.FromNumber(Spacing), offset, 0.0), Resources.Strings.biA());
            // Centred on level, ±0.8 Spacing, with thickness 1.25 Spacing. Example: level 100 and
            // Spacing 10 give 92 to 108 with thickness 12.5.
            TagShape(AddRange(Parent, key + Resources.Strings.bJZ(), label + Resources.Strings.cnz(), Resources.Strings.td(), global::Geometry.Quantity.FromNumber(RoundToTenth(level - 0.8 * Spacing)), global::Geometry.Quantity.FromNumber(RoundToTenth(level + 0.8 * Spacing)), global::Geometry.Quantity.FromNumber(RoundToTenth(1.25 * Spacing)), offset, 0.0), Resources.Strings.biA());
            // This part is placed along UpAxis·side at height level, with length
            // RoundToTenth(Scale) and margin RoundToTenth(Margin + 5).
            TagShape(AddSegmentedPart(Parent, key + Resources.Strings.cOA(), label + Resources.Strings.cOa(), Resources.Strings.td(), UpAxis * side, new Vector3(0.0, 0.0, RoundToTenth(level)), global::Geometry.Quantity.FromNumber(RoundToTenth(Scale)), global::Geometry.Quantity.FromNumber(RoundToTenth(Margin + 5.0)), global::Geometry.Quantity.FromNumber(Spacing)), Resources.Strings.biA());
            // This range and the next one are placed end to end from Origin and tagged bcE.
            // Example: Offset 100 gives a first range from Origin to Origin + 180 with thickness
            // Spacing, then a second from 180 to 225 with thickness 1.2·Spacing.
            TagShape(AddRange(Parent, key + Resources.Strings.cOB(), label + Resources.Strings.cOb(), Resources.Strings.td(), Origin, Origin + (global::Geometry.Quantity)RoundToTenth(0.6 * Offset + 120.0), global::Geometry.Quantity.FromNumber(Spacing), offset, 0.0), Resources.Strings.bcE());
            TagShape(AddRange(Parent, key + Resources.Strings.cOC(), label + Resources.Strings.cOc(), Resources.Strings.td(), Origin + (global::Geometry.Quantity)RoundToTenth(0.6 * Offset + 120.0), Origin + (global::Geometry.Quantity)RoundToTenth(0.6 * Offset + 120.0 + 0.3 * Offset + 15.0), global::Geometry.Quantity.FromNumber(RoundToTenth(1.2 * Spacing)), offset, 0.0), Resources.Strings.bcE());
        }
    }

    private sealed class EntryMatcher
    {
        public string Name;

        /// <summary>
        /// Same exact, case-sensitive Identifier comparison as the other name matchers.
        /// </summary>
        internal bool MatchesSeriesName(ComponentType type)
        {
            return type.Identifier == Name;
        }
    }

    private sealed class TripleMeasurer
    {
        public string Kind;

        public double Size;

        public double Padding;

        public double Width;

        public double Gap;

        /// <summary>
        /// context is ignored. The size argument and the Size field are separate values, and both
        /// go to SizeRoundPipe, the argument first.
        /// </summary>
        internal (double Min, double Max, double Default) MeasureTriple(EvaluationContext context, double size)
        {
            return SizeRoundPipe(size, Size, Padding, Width, Gap);
        }
    }

    private sealed class CurveConverter
    {
        public ColumnFormula Source;

        internal double ConvertCurve(double value)
        {
            // Rounds the formula's Transform result with RoundToTenth before returning it.
            return RoundToTenth(Source.Transform(value));
        }
    }

    private sealed class MeasureSelector
    {
        public Func<EvaluationContext, double> Inner;

        public TripleMeasurer Measurer;

        /// <summary>
        /// Of Measurer, only Kind is read. Non-bridge contexts reach Inner unchanged.
        /// </summary>
        internal double ComputeWithKind(EvaluationContext context)
        {
            if (!IsBridgeType(context))
            {
                return Inner(context);
            }
            // The Code override is set on the object Clone returns, and context is left as passed in.
            EvaluationContext val = context.Clone();
            val.Code = Measurer.Kind;
            return Inner(val);
        }
    }

    private sealed class KindMatcher
    {
        public string Kind;

        /// <summary>
        /// Exact, case-sensitive Key comparison.
        /// </summary>
        internal bool MatchesKind(SectorConfig sector)
        {
            return sector.Key == Kind;
        }
    }

    private sealed class CategoryMatcher
    {
        public string Category;

        /// <summary>
        /// Same exact Key test as KindMatcher, with the value kept in Category.
        /// </summary>
        internal bool IsCategory(SectorConfig sector)
        {
            return sector.Key == Category;
        }
    }

    private sealed class AnnotationMatcher
    {
        public SectorConfig Annotation;

        internal bool MatchesAnnotationKey(string text)
        {
            // Matches when Annotation.Key is text itself or text followed by one of the bdI, bdR
            // or cOD suffixes. Example: for text x, the keys x and x+bdR both match.
            if (!(Annotation.Key == text) && !(Annotation.Key == text + Resources.Strings.bdI()) && !(Annotation.Key == text + Resources.Strings.bdR()))
            {
                return Annotation.Key == text + Resources.Strings.cOD();
            }
            return true;
        }
    }

    private sealed class TagMatcher
    {
        public string Tag;

        internal bool MatchesTag(global::Geometry.DisplayOptions options)
        {
            // Compares DisplayOptions.Title exactly and case-sensitively.
            return options.Title == Tag;
        }
    }

    private sealed class ChildMatcher
    {
        public SeriesConfig Legend;

        public string Key;

        /// <summary>
        /// Legend and its Title are read only when a solid sector's key differs from Key.
        /// </summary>
        internal bool IsKeyOrChild(SectorConfig sector)
        {
            // Only solid sectors match, either on Key exactly or on the bEK + lowercased legend
            // title + S prefix. ToLowerInvariant keeps the prefix independent of culture.
            if (!sector.IsVoid)
            {
                if (!(sector.Key == Key))
                {
                    return sector.Key.StartsWith(Resources.Strings.bEK() + Legend.Title.ToLowerInvariant() + Resources.Strings.S());
                }
                return true;
            }
            return false;
        }
    }

    private sealed class HeightCalculator
    {
        public EvaluationContext Bar;

        public double Factor;

        public double Offset;

        public double Limit;

        internal double MeasureHalfSize(SeriesConfig series)
        {
            // Size source in priority order: MaxLimit, then MinLimit, then Bar.Value.
            double num = series.MaxLimit ?? series.MinLimit ?? Bar.Value;
            return ComputeDimensions(num, Factor).Left / 2.0 + 3.0;
        }

        /// <summary>
        /// Bounds must have at least three entries. For any non-NaN Bounds[2], exactly one of this
        /// and IsAtOrBelowHalf holds. With NaN, both return false.
        /// </summary>
        internal bool IsAboveHalf(SeriesConfig series)
        {
            return series.Bounds[2] > 0.5 * Factor;
        }

        internal bool IsAtOrBelowHalf(SeriesConfig series)
        {
            return series.Bounds[2] <= 0.5 * Factor;
        }

        /// <summary>
        /// Top edge of the series, Bounds[2] + half size, measured from Offset. Example: Bounds[2]
        /// 50, half size 13 and Offset 10 give 53.
        /// </summary>
        internal double OffsetTop(SeriesConfig series)
        {
            return series.Bounds[2] + MeasureHalfSize(series) - Offset;
        }

        /// <summary>
        /// Distance from the series' bottom edge up to Limit. Example: Limit 100, Bounds[2] 50 and
        /// half size 13 give 100 − 37 = 63.
        /// </summary>
        internal double OffsetBottom(SeriesConfig series)
        {
            return Limit - (series.Bounds[2] - MeasureHalfSize(series));
        }
    }

    /// <summary>
    /// HalfSpan is not used here. OutsideChecker reads it through its Range field.
    /// </summary>
    private sealed class RangeCalculator
    {
        public EvaluationContext Source;

        public double Scale;

        public double HalfSpan;

        internal (double Inicio, double Fim) ComputeRange(SeriesConfig series)
        {
            // Same size rule as HeightCalculator.MeasureHalfSize, but with a margin of 6 instead
            // of 3. Example: Bounds[2] 50 and Left 20 give num 16 and the range (34, 66).
            double num = ComputeDimensions(series.MaxLimit ?? series.MinLimit ?? Source.Value, Scale).Left / 2.0 + 6.0;
            return (series.Bounds[2] - num, series.Bounds[2] + num);
        }
    }

    private sealed class OutsideChecker
    {
        public double Center;

        public RangeCalculator Range;

        /// <summary>
        /// The checked interval is Center ± HalfSpan/2. Strict comparisons mean that touching an
        /// endpoint counts as overlapping. Example: Center 20 and HalfSpan 20 give 10..30, which
        /// lies below Inicio 34 and so is outside.
        /// </summary>
        internal bool IsOutside((double Inicio, double Fim) range)
        {
            if (!(Center + Range.HalfSpan / 2.0 < range.Inicio))
            {
                return Center - Range.HalfSpan / 2.0 > range.Fim;
            }
            return true;
        }
    }

    private sealed class CurveModel
    {
        public double Baseline;

        public EvaluationContext Bar;

        public double StartValue;

        public double EndValue;

        public double Length;

        public double Shift;

        public double Width;

        public double Amplitude;

        public List<double> Gaps;

        public double GapHeight;

        public double GapWidth;

        public double Extra;

        public double Bulge;

        public double Span;

        public double Period;

        public double Magnitude;

        internal global::Geometry.Quantity PickSizeByDirection(Vector3 direction)
        {
            // Only X is tested. An axis with |X| > 0.5 takes half the BNQ measure, and any other
            // axis takes half the bbF measure.
            if (!(Math.Abs(direction.X) > 0.5))
            {
                return ResolveMeasure(Bar, Resources.Strings.bbF()) * (global::Geometry.Quantity)0.5;
            }
            return ResolveMeasure(Bar, Resources.Strings.BNQ()) * (global::Geometry.Quantity)0.5;
        }

        internal double Interpolate(double value)
        {
            // Linear from StartValue at 0 to EndValue at Length. Length must be non-zero. Example:
            // Start 10, End 30, Length 100, value 25 gives 15.
            return StartValue + ((EndValue - StartValue) * value / Length);
        }

        internal double InterpolateShifted(double value)
        {
            // The same line as Interpolate, lowered by Shift everywhere.
            return Interpolate(value) - Shift;
        }

        /// <summary>
        /// Below Length − Width the curve is linear plus gap bulges. From there it switches to a
        /// half-ellipse cap, and at Length and beyond it is EndValue. With Width 0 the cap is
        /// reached only at value ≥ Length, which returns EndValue before any division by Width/2.
        /// </summary>
        internal double ComputeCurve(double value)
        {
            if (value >= Length - Width)
            {
                if (!(value >= Length))
                {
                    // With Length = 100 and Width = 20, this branch covers 80 <= value < 100 and the
                    // peak EndValue + Amplitude is at 90.
                    return EndValue + (Amplitude * Math.Sqrt(Math.Max(0.0, 1.0 - Math.Pow((value - (Length - Width / 2.0)) / (Width / 2.0), 2.0))));
                }
                return EndValue;
            }
            double num = Interpolate(value);
            // Gaps must be non-null. For each gap, SineBulge's argument is 0 at item − GapWidth/2
            // and 1 at item + GapWidth/2, scaled by GapHeight.
            foreach (double item in Gaps)
            {
                num += GapHeight * SineBulge((value - (item - GapWidth / 2.0)) / GapWidth);
            }
            return num;
        }

        internal double ComputeTail(double value)
        {
            // A downward parabola: Length + Extra + Bulge at value = 0, Length + Extra at value = Span,
            // and +0.75 Bulge at Span/2.
            return Length + Extra + Bulge * (1.0 - value / Span * (value / Span));
        }

        /// <summary>
        /// At Period + 10 the sine term is already 0, so the cut-off branch adds no jump.
        /// </summary>
        internal double ComputeWave(double value)
        {
            if (!(value >= Period + 10.0))
            {
                // A half sine over Period + 10. It is 0 at value <= 0, because of the Max, peaks at
                // Magnitude halfway, and is 0 from Period + 10 onward. Example: Period 90 peaks at
                // 50.
                return Magnitude * Math.Sin(Math.PI * Math.Max(0.0, value) / (Period + 10.0));
            }
            return 0.0;
        }

        /// <summary>
        /// axis is ignored. The (Vector3, double) signature lets this method fill SizedCurve.Curve.
        /// </summary>
        internal double CurveAt(Vector3 axis, double height)
        {
            return ComputeCurve(height);
        }

        /// <summary>
        /// axis is ignored here too. It gives the shifted straight line, without the cap or the
        /// gaps.
        /// </summary>
        internal double CurveShiftedAt(Vector3 axis, double height)
        {
            return InterpolateShifted(height);
        }
    }

    private sealed class SizedCurve
    {
        public double LargeSize;

        public double SmallSize;

        public Func<Vector3, double, double> Curve;

        public CurveModel Model;

        /// <summary>
        /// Uses the same |X| &gt; 0.5 axis rule as CurveModel.PickSizeByDirection, and height is
        /// ignored.
        /// </summary>
        internal double HalfSizeFor(Vector3 axis, double height)
        {
            if (!(Math.Abs(axis.X) > 0.5))
            {
                return SmallSize / 2.0;
            }
            return LargeSize / 2.0;
        }

        /// <summary>
        /// Both Curve and Model must be set. The result is measured from Model.Baseline.
        /// </summary>
        internal double CurveOffset(Vector3 axis, double height)
        {
            return Curve(axis, height) - Model.Baseline;
        }
    }

    private sealed class ProfileModel
    {
        public double Peak;

        public double Depth;

        public double Center;

        public double Radius;

        public double Base;

        public double Drop;

        public double Pivot;

        public double Top;

        public double Split2;

        public double SplitSpan;

        public double Bottom;

        public double Height;

        public List<double> Dips;

        public double DipDepth;

        public double DipWidth;

        public double Inset;

        public double InnerInset;

        internal double DomeAt(double value)
        {
            // The normalised distance is clamped to [−1, 1], so beyond Center ± Radius the dome
            // stays flat at Peak − Depth. Example: Peak 100, Depth 20, Center 50, Radius 40 and
            // value 70 give 95, and value 120 gives 80.
            return Peak - (Depth * Math.Pow(Math.Max(-1.0, Math.Min(1.0, (value - Center) / Radius)), 2.0));
        }

        internal double DropAt(double value)
        {
            // The divisor is at least 1, so Top ≤ Pivot + 1 cannot divide by zero. value is not
            // clamped. Example: Base 50, Drop 10, Pivot 0, Top 20 and value 10 give 47.5.
            return Base - (Drop * Math.Pow((value - Pivot) / Math.Max(1.0, Top - Pivot), 2.0));
        }

        internal double PriceAt(double value)
        {
            // Maps 0 to Split2 and 1 to Split2 + SplitSpan, rounded.
            return RoundToTenth(Split2 + value * SplitSpan);
        }

        internal double ProfileAt(double value)
        {
            if (value < Split2)
            {
                // A quarter circle of radius Split2 that starts at Peak - Depth - Split2 when value =
                // 0 and rises to Peak - Depth when value = Split2.
                return Peak - Depth - Split2 + Math.Sqrt(Math.Max(0.0, Split2 * Split2 - (Split2 - value) * (Split2 - value)));
            }
            // A circle of radius Height centred at (Bottom, Top): Top + Height at Bottom, falling
            // to Top at Bottom + Height, and clamped to Top beyond that. Example: Height 10,
            // Bottom 100 and value 106 give Top + 8.
            if (value > Bottom)
            {
                return Top + Math.Sqrt(Math.Max(0.0, Height * Height - (value - Bottom) * (value - Bottom)));
            }
            // Between Split2 and Bottom: the dome plus one DipDepth-scaled SineBulge for each dip,
            // spanning DipWidth around the dip position.
            double num = DomeAt(value);
            foreach (double item in Dips)
            {
                num += DipDepth * SineBulge((value - (item - DipWidth / 2.0)) / DipWidth);
            }
            return num;
        }

        internal double StepAt(int index)
        {
            // Sixteen equal steps across SplitSpan. SplitSpan·index is a double, so no integer
            // division happens. Index 8 gives the midpoint, and index 16 gives Split2 + SplitSpan.
            return Split2 + SplitSpan * index / 16.0;
        }

        /// <summary>
        /// True when value is more than DipWidth/2 + 2 from every dip. An empty Dips list gives
        /// true.
        /// </summary>
        internal bool AllDipsClear(double value)
        {
            DipChecker loc = new DipChecker();
            loc.Model = this;
            loc.Level = value;
            return System.Linq.Enumerable.All(Dips, loc.IsOutsideDip);
        }

        internal double UpperBound(double value)
        {
            // Past Top the arc is centred at (Top, Bottom), with Top as the horizontal centre and
            // Bottom as the height. This is the reverse of the arc in ProfileAt.
            if (!(value <= Top))
            {
                return Bottom + Math.Sqrt(Math.Max(0.0, Height * Height - (value - Top) * (value - Top)));
            }
            return DropAt(value);
        }

        internal double LowerBound(double value)
        {
            // Follows UpperBound with the arc radius cut to Height − Inset and the drop lowered by
            // Inset, so it runs inside it.
            if (!(value <= Top))
            {
                return Bottom + Math.Sqrt(Math.Max(0.0, (Height - Inset) * (Height - Inset) - (value - Top) * (value - Top)));
            }
            return DropAt(value) - Inset;
        }

        internal double ProfileFor(Vector3 axis, double height)
        {
            // axis is ignored. The (Vector3, double) signature lets the profile be used as a curve
            // delegate.
            return ProfileAt(height);
        }

        internal double ProfileAdjusted(Vector3 axis, double height)
        {
            // Below Split2 the profile is lowered by InnerInset, and elsewhere by Inset. Between
            // Split2 and Bottom, DomeAt is used directly, so the dips do not appear in this
            // adjusted profile.
            if (!(height < Split2))
            {
                if (!(height > Bottom))
                {
                    return DomeAt(height) - Inset;
                }
                return ProfileAt(height) - Inset;
            }
            return ProfileAt(height) - InnerInset;
        }
    }

    private sealed class DipChecker
    {
        public double Level;

        public ProfileModel Model;

        internal bool IsOutsideDip(double value)
        {
            // Example: DipWidth 10 and Level 50 give a clearance of 7, so a dip at 56 is too close
            // and one at 58 is clear.
            return Math.Abs(Level - value) > Model.DipWidth / 2.0 + 2.0;
        }
    }

    private sealed class ShapeBuilderSet
    {
        public List<ComponentType> Series;

        public Func<EvaluationContext, ChartSettings> BuildPrimary;

        public Func<EvaluationContext, ChartSettings> BuildSecondary;

        public Func<EvaluationContext, ChartSettings> BuildTertiary;

        public ColumnFormula Curve;

        public Func<EvaluationContext, double> Sizer;

        public Func<EvaluationContext, ChartSettings> Fallback;

        /// <summary>
        /// Enumerable.First throws when no series Identifier equals name.
        /// </summary>
        internal ComponentType FindSeriesByName(string name)
        {
            NameFilter loc = new NameFilter();
            loc.Name = name;
            return System.Linq.Enumerable.First(Series, loc.MatchesSeriesNameExact);
        }

        /// <summary>
        /// The three Create methods share one Bmm test on Source. A match uses the fixed
        /// BuildCabin, BuildChassis or BuildGrille, and anything else uses the matching delegate.
        /// </summary>
        internal ChartSettings CreatePrimary(EvaluationContext context)
        {
            if (!(context.Source == Resources.Strings.Bmm()))
            {
                return BuildPrimary(context);
            }
            return BuildCabin(context);
        }

        internal ChartSettings CreateSecondary(EvaluationContext context)
        {
            if (!(context.Source == Resources.Strings.Bmm()))
            {
                return BuildSecondary(context);
            }
            return BuildChassis(context);
        }

        internal ChartSettings CreateTertiary(EvaluationContext context)
        {
            if (!(context.Source == Resources.Strings.Bmm()))
            {
                return BuildTertiary(context);
            }
            return BuildGrille(context);
        }

        internal double MeasureCurve(EvaluationContext context)
        {
            // Applies to every Source, since no Bmm test is made here.
            return Curve.Transform(context.Value);
        }

        /// <summary>
        /// A Bmm Source uses the fixed rule 3.4·Value + 50 instead of Sizer. Example: Value 100
        /// gives 390.
        /// </summary>
        internal double MeasureSize(EvaluationContext context)
        {
            if (!(context.Source == Resources.Strings.Bmm()))
            {
                return Sizer(context);
            }
            return 3.4 * context.Value + 50.0;
        }

        internal ChartSettings CreateFallback(EvaluationContext context)
        {
            // Fallback itself is passed to BuildWithOverlay, not a result, so BuildWithOverlay
            // decides whether and when to call it.
            return BuildWithOverlay(context, Fallback);
        }
    }

    private sealed class NameFilter
    {
        public string Name;

        internal bool MatchesSeriesNameExact(ComponentType type)
        {
            return type.Identifier == Name;
        }
    }

    private sealed class InnerProjector
    {
        public Func<EvaluationContext, double> Inner;

        internal double ComputeInner(EvaluationContext context)
        {
            // Like ValueProjector, but Inner receives the context returned by ApplyVariant.
            return Inner(ApplyVariant(context));
        }
    }

    private sealed class ParabolaProfile
    {
        public double Max;

        public double Slope;

        public double Pivot;

        public double Limit;

        public double LowEdge;

        public double Base;

        public double HighEdge;

        public double Rise;

        public double DipLeft;

        public double DipLeftLevel;

        public double DipRight;

        public double DipRightLevel;

        public double DipDepth;

        public double DipSpan;

        public double Ramp;

        public double Bump;

        public double Drift;

        public double Lift;

        internal double ParabolaAt(double value)
        {
            // Same shape as ProfileModel.DropAt, including the divisor floor of 1, with Max, Slope
            // and Limit.
            return Max - (Slope * Math.Pow((value - Pivot) / Math.Max(1.0, Limit - Pivot), 2.0));
        }

        /// <summary>
        /// Below LowEdge a quarter circle rises to Base. Above HighEdge an arc of radius Rise sits
        /// on Limit. Between them, Base minus two dips plus a bump.
        /// </summary>
        internal double ProfileAt(double value)
        {
            if (value < LowEdge)
            {
                // Mirrors ProfileModel.ProfileAt: a quarter circle of radius LowEdge ending at
                // Base when value reaches LowEdge.
                return Base - LowEdge + Math.Sqrt(Math.Max(0.0, LowEdge * LowEdge - (LowEdge - value) * (LowEdge - value)));
            }
            if (value > HighEdge)
            {
                // A circle of radius Rise centred at (HighEdge, Limit), clamped to Limit once
                // value passes HighEdge + Rise.
                return Limit + Math.Sqrt(Math.Max(0.0, Rise * Rise - (value - HighEdge) * (value - HighEdge)));
            }
            double num = Base;
            var array = new (double, double)[2] { (DipLeft, DipLeftLevel), (DipRight, DipRightLevel) };
            foreach (var (num2, num3) in array)
            {
                // For each tuple, SmoothStep's first argument is 0 at num2 − DipSpan and 1 at
                // num2. The second is 1 at num3 and 0 at num3 + DipSpan. Min of the two keeps the
                // dip at full DipDepth only between num2 and num3.
                num -= DipDepth * Math.Min(SmoothStep((value - (num2 - DipSpan)) / DipSpan), SmoothStep((num3 + DipSpan - value) / DipSpan));
            }
            // The bump ramps over 0.15·Ramp: the arguments are 0 at DipLeftLevel + DipSpan and at
            // DipRight − DipSpan. Example: Ramp 100 gives a ramp width of 15.
            double num4 = 0.15 * Ramp;
            return num + Bump * Math.Min(SmoothStep((value - DipLeftLevel - DipSpan) / num4), SmoothStep((DipRight - DipSpan - value) / num4));
        }

        internal double DriftAt(double value)
        {
            // Lowers the parabola by Drift plus a linear tilt. It subtracts only Drift at Pivot,
            // and Drift + DipDepth at Limit when Limit − Pivot ≥ 1.
            return ParabolaAt(value) - Drift - DipDepth * (value - Pivot) / Math.Max(1.0, Limit - Pivot);
        }

        internal double ShapeFor(Vector3 axis, double height)
        {
            return ProfileAt(height);
        }

        internal double ShapeAdjusted(Vector3 axis, double height)
        {
            // From LowEdge upward this returns the constant Base − Lift, so dips, the bump and the
            // high-edge arc are all left out.
            if (!(height < LowEdge))
            {
                return Base - Lift;
            }
            return ProfileAt(height) - Lift;
        }
    }

    private sealed class TargetMatcher
    {
        public double Target;

        public double AltTarget;

        internal bool IsNearTarget(double value)
        {
            // Absolute tolerance 1E-06, so only doubles within one millionth of Target match.
            return Math.Abs(value - Target) < 1E-06;
        }

        internal bool IsNearAltTarget(double value)
        {
            return Math.Abs(value - AltTarget) < 1E-06;
        }
    }

    private sealed class FunctionMatcher
    {
        public string Name;

        internal bool MatchesSeries(ComponentType type)
        {
            // Same exact, case-sensitive Identifier test as the other name matchers.
            return type.Identifier == Name;
        }
    }

    private sealed class VisibilityBuilder
    {
        public Func<EvaluationContext, ChartSettings> WhenTrue;

        public Func<EvaluationContext, string[]> NamesWhenTrue;

        public Func<EvaluationContext, bool> ShowWhen;

        public Func<EvaluationContext, bool> HideWhen;

        internal ChartSettings Create(EvaluationContext context)
        {
            // Without the option, the fixed sedan mesh is used and WhenTrue is not called.
            if (!HasOption(context))
            {
                return BuildSedanMesh(context);
            }
            return WhenTrue(context);
        }

        /// <summary>
        /// Without the option the names are fixed: asr and baR, or only baR when Code equals bjy.
        /// With the option, NamesWhenTrue decides.
        /// </summary>
        internal string[] Names(EvaluationContext context)
        {
            if (!HasOption(context))
            {
                if (!(context.Code == Resources.Strings.bjy()))
                {
                    return new string[2]
                    {
                        Resources.Strings.asr(),
                        Resources.Strings.baR()
                    };
                }
                return new string[1] { Resources.Strings.baR() };
            }
            return NamesWhenTrue(context);
        }

        internal bool ShouldShow(EvaluationContext context)
        {
            // A null ShowWhen counts as true. Then, without the option, the result is shown unless
            // Code equals bjy.
            if (ShowWhen?.Invoke(context) ?? true)
            {
                if (!HasOption(context))
                {
                    return context.Code != Resources.Strings.bjy();
                }
                return true;
            }
            return false;
        }

        internal bool ShouldHide(EvaluationContext context)
        {
            // Mirrors ShouldShow on the bjy test. Without the option and with both delegates null,
            // the two results are opposite. With the option, both can be true.
            if (HideWhen?.Invoke(context) ?? true)
            {
                if (!HasOption(context))
                {
                    return context.Code == Resources.Strings.bjy();
                }
                return true;
            }
            return false;
        }
    }

    private sealed class BuilderWithNames
    {
        public Func<EvaluationContext, ChartSettings> Builder;

        public Func<EvaluationContext, string[]> NameSource;

        internal ChartSettings CreateWithNames(EvaluationContext context)
        {
            if (!HasOption(context))
            {
                return BuildRoadsterMesh(context);
            }
            return Builder(context);
        }

        /// <summary>
        /// Without the option, three fixed names are returned and NameSource is not called.
        /// </summary>
        internal string[] NamesFor(EvaluationContext context)
        {
            if (!HasOption(context))
            {
                return new string[3]
                {
                    Resources.Strings.asr(),
                    Resources.Strings.bAQ(),
                    Resources.Strings.bAr()
                };
            }
            return NameSource(context);
        }
    }

    private sealed class DefaultBuilder
    {
        public Func<EvaluationContext, ChartSettings> Builder;

        internal ChartSettings CreateDefault(EvaluationContext context)
        {
            if (!(context.Source == Resources.Strings.Bmm()))
            {
                return Builder(context);
            }
            // A Bmm Source always builds the wheel mesh with false as its second argument.
            return BuildWheelMesh(context, false);
        }
    }

    private sealed class CurveValue
    {
        public ColumnFormula Curve;

        public Func<double, double> Mapper;

        public Func<EvaluationContext, double> Measure;

        internal double ComputeCurve(EvaluationContext context)
        {
            return Curve.Transform(context.Value);
        }

        /// <summary>
        /// A Bmm Source maps the raw Value through Mapper. Other sources pass the whole context to
        /// Measure. Curve is used only by ComputeCurve.
        /// </summary>
        internal double ComputeValue(EvaluationContext context)
        {
            if (!(context.Source == Resources.Strings.Bmm()))
            {
                return Measure(context);
            }
            return Mapper(context.Value);
        }
    }

    private sealed class CurveRedirect
    {
        public Func<double, double> Function;

        /// <summary>
        /// Exposes the stored function as an instance method, so it can be handed on as a method
        /// group.
        /// </summary>
        internal double Evaluate(double value)
        {
            return Function(value);
        }
    }

    private sealed class BarMatcher
    {
        public EvaluationContext Bar;

        internal bool IsAtBar(double value)
        {
            // Bar.Value is read on each call, so later changes to Bar are seen. Tolerance is
            // 1E-06.
            return Math.Abs(value - Bar.Value) < 1E-06;
        }
    }

    private sealed class NameFilter2
    {
        public string Name;

        internal bool IsNamed(ComponentType type)
        {
            return type.Identifier == Name;
        }
    }

    private sealed class Sampler
    {
        public Func<EvaluationContext, double> Getter;

        /// <summary>
        /// A fresh context is built for each sample, with only Name and Value set. All other
        /// members keep their defaults, and the result is rounded with RoundToTenth.
        /// </summary>
        internal double SampleAt(double value)
        {
            Func<EvaluationContext, double> func = Getter;
            EvaluationContext val = new EvaluationContext();
            val.Name = Resources.Strings.bCb();
            val.Value = value;
            return RoundToTenth(func(val));
        }
    }

    private sealed class SeriesNameFinder
    {
        public string Name;

        internal bool IsSeriesNamed(ComponentType type)
        {
            // Exact, case-sensitive Identifier comparison.
            return type.Identifier == Name;
        }
    }

    private sealed class SeriesNameChecker
    {
        public string Name;

        internal bool HasSeriesName(ComponentType type)
        {
            // Exact, case-sensitive Identifier comparison.
            return type.Identifier == Name;
        }
    }

    private sealed class RectangleFactory
    {
        public double HalfWidth;

        public double HalfHeight;

        /// <summary>
        /// Four corners centred on the origin, counter-clockwise in y-up coordinates from the
        /// bottom-left corner. Example: HalfWidth 2 and HalfHeight 1 give (−2, −1), (2, −1), (2,
        /// 1), (−2, 1). A new list is built on every call.
        /// </summary>
        internal DataNode BuildRectangle()
        {
            return new DataNode
            {
                Samples = new List<double[]>
                {
                    new double[2] { -HalfWidth, -HalfHeight },
                    new double[2] { HalfWidth, -HalfHeight },
                    new double[2] { HalfWidth, HalfHeight },
                    new double[2] { -HalfWidth, HalfHeight }
                }
            };
        }
    }

    private sealed class BarEvaluator
    {
        public Func<double, double> Function;

        internal double EvaluateBar(EvaluationContext context)
        {
            // Passes only context.Value to Function.
            return Function(context.Value);
        }
    }

    private sealed class KindFilter
    {
        public string Kind;

        internal bool IsKind(HexColor color)
        {
            // Compares HexColor.Name exactly and case-sensitively.
            return color.Name == Kind;
        }
    }

    private sealed partial class Cashflow
    {
        public ColumnFormula Primary;

        public ColumnFormula Base;

        public double DefaultValue;

        public Func<EvaluationContext, double, (double Min, double Max, double Default)> ActiveSplit;

        public Func<EvaluationContext, double, (double Min, double Max, double Default)> LowerSelector;

        public Func<EvaluationContext, double> Deduction;

        public Func<EvaluationContext, double> Gross;

        public bool UseUpper;

        /// <summary>
        /// The BNp variable wins only when it is strictly positive. Zero, negative or NaN values
        /// fall through to Primary.Evaluate. The variable is read twice, once to test it and once
        /// to return it.
        /// </summary>
        internal double SelectValue(EvaluationContext context)
        {
            if (!(context.GetVariable(Resources.Strings.BNp()) > 0.0))
            {
                return Primary.Evaluate(context);
            }
            return context.GetVariable(Resources.Strings.BNp());
        }
    }
}
