/*
 * Finds component entries, resolves sizes and builds chart shapes for named symbols. Each lookup
 * sets one key on a small matcher object and passes its Matches method to LINQ. Most size
 * resolvers read a flag from a state struct passed by ref and call either ScaledOffset or
 * ScaledOffsetFromHeight with the same factor and offset. The Draw methods combine several
 * resolved sizes into overlapping parts, annotations and markers, which they add to the map or
 * chart held in their state. The Create*Symbol factories turn a slope/intercept function object
 * into a ColumnFormula through CreateSeries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Returns a new array with three fixed resource names first, followed by every element of
        /// names in its original order; the input array is not changed, and a null names makes
        /// Concat throw ArgumentNullException.
        /// </summary>
        internal static string[] PrependDefaultNames(string[] names)
        {
            return new string[]
            {
                Resources.Strings.asr(),
                Resources.Strings.baR(),
                Resources.Strings.BUI()
            }.Concat(names).ToArray();
        }

        /// <summary>
        /// FirstOrDefault returns the first matching item, so of several entries with the same name
        /// only the earliest counts; when none match it returns default rather than throwing.
        /// </summary>
        private static ComponentType FindEntryByName(string name, ref GroupRef group)
        {
            KeyMatcher matcher = new KeyMatcher();
            matcher.Key = name;
            return group.Items.FirstOrDefault(matcher.Matches);
        }

        /// <summary>
        /// Prefers a formula stored on state.Item under name + state.Suffix, but only when that
        /// formula applies to the current context; in that case the measure is resolved under the
        /// same key. A null Item, a missing formula or a formula that does not apply all fall back
        /// to factor and offset, scaled by ScaledOffset or by ScaledOffsetFromHeight when
        /// IsAlternate is set.
        /// </summary>
        private static Quantity DrawNamedSymbol(string name, double factor, double offset, ref LayoutState state)
        {
            ColumnFormula formula = state.Item?.FindById(name + state.Suffix);
            if (formula != null && formula.IsApplicable(state.Context))
            {
                return ResolveMeasure(state.Context, name + state.Suffix);
            }
            if (!state.IsAlternate)
            {
                return ScaledOffset(state.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(state.Context, factor, offset);
        }

        /// <summary>
        /// Same lookup pattern as FindEntryByName, matching on a label over Sections; yields
        /// default when nothing matches.
        /// </summary>
        private static ComponentType FindEntryByAlias(string alias, ref AliasEntries search)
        {
            LabelMatcher2 matcher = new LabelMatcher2();
            matcher.Label = alias;
            return search.Sections.FirstOrDefault(matcher.Matches);
        }

        /// <summary>
        /// Like DrawNamedSymbol, but the formula key is MiddleSuffix, then name, then
        /// NominalSuffix, and UseWeight picks the height-based fallback.
        /// </summary>
        private static Quantity DrawAliasedSymbol(string name, double factor, double offset, ref AliasedSymbolState state)
        {
            ColumnFormula formula = state.Item?.FindById(state.MiddleSuffix + name + state.NominalSuffix);
            if (formula != null && formula.IsApplicable(state.Context))
            {
                return ResolveMeasure(state.Context, state.MiddleSuffix + name + state.NominalSuffix);
            }
            if (!state.UseWeight)
            {
                return ScaledOffset(state.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(state.Context, factor, offset);
        }

        /// <summary>
        /// Adds up every direction in the set that lies more than 1E-06 from point, so copies of
        /// point itself (all of them, duplicates included) are left out. Example: point (1,0,0)
        /// with directions {(1,0,0), (0,1,0), (0,1,0)} gives (0,2,0). An empty set, or one holding
        /// only copies of point, gives the zero vector.
        /// </summary>
        private static Vector3 SumDistinctPoints(Vector3 point, ref PointSet set)
        {
            var sum = new Vector3(0, 0, 0);
            var points = set.Directions;
            foreach (var other in points)
            {
                if ((other - point).Magnitude > 1E-06)
                {
                    sum += other;
                }
            }

            return sum;
        }

        /// <summary>
        /// Same lookup pattern, matching on a tag over Types; yields default when nothing matches.
        /// </summary>
        private static ComponentType FindEntryByCode(string code, ref CodeEntries search)
        {
            TagMatcher2 matcher = new TagMatcher2();
            matcher.Tag = code;
            return search.Types.FirstOrDefault(matcher.Matches);
        }

        /// <summary>
        /// Like DrawNamedSymbol, except the key puts a fixed resource prefix before name +
        /// state.Suffix and the formula is looked up on state.Component.
        /// </summary>
        private static Quantity DrawCodedSymbol(string name, double factor, double offset, ref CodedSymbolState state)
        {
            ColumnFormula formula = state.Component?.FindById(Resources.Strings.CjN() + name + state.Suffix);
            if (formula != null && formula.IsApplicable(state.Context))
            {
                return ResolveMeasure(state.Context, Resources.Strings.CjN() + name + state.Suffix);
            }
            if (!state.Alternate)
            {
                return ScaledOffset(state.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(state.Context, factor, offset);
        }

        /// <summary>
        /// Has no formula lookup; only flag.UseHeight decides between the two scaling methods.
        /// </summary>
        private static Quantity DrawChoiceSymbol(double factor, double offset, ref ChoiceContext context, ref ChoiceFlag flag)
        {
            if (!flag.UseHeight)
            {
                return ScaledOffset(context.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(context.Context, factor, offset);
        }

        /// <summary>
        /// Same lookup pattern, matching on an id over Items; yields default when nothing matches.
        /// </summary>
        private static ComponentType FindEntryByLabel(string id, ref LabelEntries search)
        {
            IdMatcher matcher = new IdMatcher();
            matcher.Id = id;
            return search.Items.FirstOrDefault(matcher.Matches);
        }

        /// <summary>
        /// Adds at most one entry per selector match: if any existing item already matches the id
        /// and keys, the call returns without changes. Otherwise the new entry gets fixed resource
        /// strings for reference, group, unit and formula, an empty DefaultOptions array, and a
        /// hint chosen by hinted. Its DefaultOptionsProvider is bound to this selector instance, so
        /// the keys passed here are the ones used when options are requested later. The formulas
        /// are attached before the entry is appended.
        /// </summary>
        private static void AddGroupedEntry(string id, string title, string defaultValue, bool hinted, string[] keys, Func<EvaluationContext, ChartSettings> resolver, ColumnFormula[] formulas, ref GroupedEntries entries)
        {
            LabelSelector selector = new LabelSelector();
            selector.Label = id;
            selector.Values = keys;
            if (entries.Items.Any(selector.Matches))
            {
                return;
            }

            ComponentType entry = new ComponentType
            {
                Identifier = selector.Label,
                Title = title,
                Reference = Resources.Strings.BjN(),
                Group = Resources.Strings.BUy(),
                Summary = Resources.Strings.q(),
                Unit = Resources.Strings.BOt(),
                Formula = Resources.Strings.asi(),
                DefaultOptions = new string[0],
                DefaultValue = defaultValue,
                Hint = (hinted ? Resources.Strings.bqX() : Resources.Strings.q()),
                DefaultOptionsProvider = selector.Select,
                Resolver = resolver
            };
            entry.Items.AddRange(formulas);
            entries.Items.Add(entry);
        }

        /// <summary>
        /// Wraps a Growth function with the given slope and intercept, and hands its Apply method
        /// to CreateSeries as the value delegate. CreateArrowSymbol uses the same two resource
        /// names with a Margin function.
        /// </summary>
        internal static ColumnFormula CreateBaseSymbol(double slope, double intercept)
        {
            Growth function = new Growth { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRc(), Resources.Strings.bRD(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Shares its two resource names with CreateHatchSymbol, which uses a Tilt function instead
        /// of Decay.
        /// </summary>
        internal static ColumnFormula CreateOutlineSymbol(double slope, double intercept)
        {
            Decay function = new Decay { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRd(), Resources.Strings.bRE(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Shares its two resource names with CreateTriangleSymbol, which uses an Offset function
        /// instead of Drift.
        /// </summary>
        internal static ColumnFormula CreateCrossSymbol(double slope, double intercept)
        {
            Drift function = new Drift { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bsG(), Resources.Strings.Cjn(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Shares its two resource names with CreateZigzagSymbol, which uses a Ratio function
        /// instead of Carry.
        /// </summary>
        internal static ColumnFormula CreateBarSymbol(double slope, double intercept)
        {
            Carry function = new Carry { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRe(), Resources.Strings.bRF(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Shares its two resource names with CreateWedgeSymbol, which uses a Factor function
        /// instead of Yield.
        /// </summary>
        internal static ColumnFormula CreateDiamondSymbol(double slope, double intercept)
        {
            Yield function = new Yield { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRf(), Resources.Strings.bRG(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Unlike most factories here it passes a different last argument to CreateSeries;
        /// CreateSpiralSymbol uses the same names and last argument with a Weight function.
        /// </summary>
        internal static ColumnFormula CreateSquareSymbol(double slope, double intercept)
        {
            Spread2 function = new Spread2 { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRL(), Resources.Strings.CjO(), function.Apply, Resources.Strings.bCI());
        }

        /// <summary>
        /// IsFilled selects the height-based scaling; otherwise the plain scaled offset is used.
        /// </summary>
        private static Quantity DrawBarbSymbol(double factor, double offset, ref BarbState state)
        {
            if (!state.IsFilled)
            {
                return ScaledOffset(state.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(state.Context, factor, offset);
        }

        /// <summary>
        /// flag.UseHeight selects between the two scaling methods for the context held in context.
        /// </summary>
        private static Quantity DrawMarkSymbol(double factor, double offset, ref MarkContext context, ref MarkFlag flag)
        {
            if (!flag.UseHeight)
            {
                return ScaledOffset(context.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(context.Context, factor, offset);
        }

        /// <summary>
        /// Follows the same rules as AddGroupedEntry, including the early return on an existing
        /// match, but uses a NamedSelector and different unit and hint resource strings.
        /// </summary>
        private static void AddSecondaryGroupedEntry(string id, string title, string defaultValue, bool hinted, string[] keys, Func<EvaluationContext, ChartSettings> resolver, ColumnFormula[] formulas, ref SecondaryGroupedEntries entries)
        {
            NamedSelector selector = new NamedSelector();
            selector.Name = id;
            selector.Values = keys;
            if (entries.Items.Any(selector.Matches))
            {
                return;
            }

            ComponentType entry = new ComponentType
            {
                Identifier = selector.Name,
                Title = title,
                Reference = Resources.Strings.BjN(),
                Group = Resources.Strings.BUy(),
                Summary = Resources.Strings.q(),
                Unit = Resources.Strings.BOV(),
                Formula = Resources.Strings.asi(),
                DefaultOptions = new string[0],
                DefaultValue = defaultValue,
                Hint = (hinted ? Resources.Strings.ChA() : Resources.Strings.q()),
                DefaultOptionsProvider = selector.Select,
                Resolver = resolver
            };
            entry.Items.AddRange(formulas);
            entries.Items.Add(entry);
        }

        /// <summary>
        /// Same names as CreateBaseSymbol, with a Margin function.
        /// </summary>
        internal static ColumnFormula CreateArrowSymbol(double slope, double intercept)
        {
            Margin function = new Margin { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRc(), Resources.Strings.bRD(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Same names as CreateOutlineSymbol, with a Tilt function.
        /// </summary>
        internal static ColumnFormula CreateHatchSymbol(double slope, double intercept)
        {
            Tilt function = new Tilt { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRd(), Resources.Strings.bRE(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Same names as CreateCrossSymbol, with an Offset function.
        /// </summary>
        internal static ColumnFormula CreateTriangleSymbol(double slope, double intercept)
        {
            Offset function = new Offset { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bsG(), Resources.Strings.Cjn(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Same names as CreateBarSymbol, with a Ratio function.
        /// </summary>
        internal static ColumnFormula CreateZigzagSymbol(double slope, double intercept)
        {
            Ratio function = new Ratio { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRe(), Resources.Strings.bRF(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Same names as CreateDiamondSymbol, with a Factor function.
        /// </summary>
        internal static ColumnFormula CreateWedgeSymbol(double slope, double intercept)
        {
            Factor function = new Factor { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRf(), Resources.Strings.bRG(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Same names and last argument as CreateSquareSymbol, with a Weight function.
        /// </summary>
        internal static ColumnFormula CreateSpiralSymbol(double slope, double intercept)
        {
            Weight function = new Weight { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRL(), Resources.Strings.CjO(), function.Apply, Resources.Strings.bCI());
        }

        /// <summary>
        /// Wraps a Bias function; its resource names are not used by any other factory here.
        /// </summary>
        internal static ColumnFormula CreateStarSymbol(double slope, double intercept)
        {
            Bias function = new Bias { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRl(), Resources.Strings.Cjo(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Wraps a Rate function under its own pair of resource names.
        /// </summary>
        internal static ColumnFormula CreateCircleSymbol(double slope, double intercept)
        {
            Rate function = new Rate { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRM(), Resources.Strings.CjP(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Wraps a Premium function under its own pair of resource names.
        /// </summary>
        internal static ColumnFormula CreateHexSymbol(double slope, double intercept)
        {
            Premium function = new Premium { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bRm(), Resources.Strings.bsJ(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Wraps a Haircut function under its own pair of resource names.
        /// </summary>
        internal static ColumnFormula CreateLineSymbol(double slope, double intercept)
        {
            Haircut function = new Haircut { Slope = slope, Intercept = intercept };
            return CreateSeries(Resources.Strings.bwY(), Resources.Strings.Cjp(), function.Apply, Resources.Strings.q());
        }

        /// <summary>
        /// Builds a framed symbol from five parts and one annotation, positioned around level.
        /// Height, thickness, width and gap are resolved as Quantities through the shared flag.
        /// </summary>
        private static void DrawFramedSymbol(string name, string label, double horizontal, double vertical, Quantity level, bool useAlternate, ref DiagramState frame, ref SymbolState extent)
        {
            FrameFlag flag;
            flag.UseAlternate = useAlternate;
            Quantity height = ResolveFrameValue(0.65, 7, ref frame, ref flag);
            Quantity thickness = ResolveFrameValue(0.06, 4, ref frame, ref flag);
            Quantity width = ResolveFrameValue(1.3, 50, ref frame, ref flag);
            Quantity gap = ResolveFrameValue(0.1, 6, ref frame, ref flag);
            // Plain doubles with the same factor/offset pairs are needed because the side parts
            // take their vertical position as a double. They are taken from Amount or Nominal to
            // match the flag. Example: Nominal 100 gives heightValue 72 and thicknessValue 10, so
            // the two sides sit at vertical ± 77.
            double heightValue = (flag.UseAlternate ? RoundToTenth(0.65 * frame.Amount + 7) : RoundToTenth(0.65 * frame.Nominal + 7));
            double thicknessValue = (flag.UseAlternate ? RoundToTenth(0.06 * frame.Amount + 4) : RoundToTenth(0.06 * frame.Nominal + 4));
            // Base part, running from 0.5 below the floor to the top of extent's thickness, with
            // width used for both sizes.
            AddSizedPart(frame.Map, name + Resources.Strings.CjQ(), label + Resources.Strings.Cjq(), Resources.Strings.tO(), frame.FloorLevel - (Quantity)0.5, frame.FloorLevel + extent.Thickness, width, width, horizontal, vertical);
            // The annotation reaches 0.5 into the base below and 0.5 into the part above, so
            // adjacent pieces overlap rather than leaving a seam.
            CreateTextAnnotation(frame.Map, name, label + Resources.Strings.CjR(), Resources.Strings.tO(), frame.FloorLevel + extent.Thickness - (Quantity)0.5, level - height - gap + (Quantity)0.5, ResolveFrameValue(0.5, 20, ref frame, ref flag), horizontal, vertical);
            // Part filling the gap just below level - height; its second size adds twice the
            // thickness plus the gap.
            AddSizedPart(frame.Map, name + Resources.Strings.Cjr(), label + Resources.Strings.CjS(), Resources.Strings.tO(), level - height - gap, level - height, ResolveFrameValue(0.5, 30, ref frame, ref flag), ResolveFrameValue(1.3, 14, ref frame, ref flag) + thickness * (Quantity)2.0 + gap, horizontal, vertical);
            // Runs once per side; the sign chooses the name suffix and mirrors the vertical offset
            // around vertical.
            foreach (double side in new double[] { -1.0, 1.0 })
            {
                // Each side post spans from 0.5 below level - height to 0.5 above the top part, so
                // it overlaps the pieces it meets.
                AddSizedPart(frame.Map, name + ((side < 0.0) ? Resources.Strings.CjT() : Resources.Strings.Cjs()), label + Resources.Strings.Cjt(), Resources.Strings.tO(), level - height - (Quantity)0.5, level + height + thickness + (Quantity)0.5, ResolveFrameValue(0.12, 5, ref frame, ref flag), thickness, horizontal, RoundToTenth(vertical + side * (heightValue + 0.5 * thicknessValue)));
            }

            // Top part, sitting directly on level + height and one thickness tall.
            AddSizedPart(frame.Map, name + Resources.Strings.CjU(), label + Resources.Strings.Cju(), Resources.Strings.tO(), level + height, level + height + thickness, ResolveFrameValue(0.12, 5, ref frame, ref flag), ResolveFrameValue(1.3, 14, ref frame, ref flag) + thickness * (Quantity)2.0, horizontal, vertical);
        }

        /// <summary>
        /// UseAlternate selects ScaledOffsetFromHeight; otherwise ScaledOffset is used on
        /// frame.Context.
        /// </summary>
        private static Quantity ResolveFrameValue(double factor, double offset, ref DiagramState frame, ref FrameFlag flag)
        {
            if (!flag.UseAlternate)
            {
                return ScaledOffset(frame.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(frame.Context, factor, offset);
        }

        /// <summary>
        /// Draws a tagged annotation and two stacked segments for a band. The flag chooses both the
        /// size (Amount or Nominal) and the base elevation (UpperLevel or Level). Example: size 100
        /// gives lowerSize 72, middleSize 65 and upperSize 95, so both segments are placed at
        /// elevation + 184.5. The vertical argument is used only by the annotation.
        /// </summary>
        private static void DrawBandSymbol(string name, string label, string tag, bool useAlternate, double horizontal, double vertical, Quantity level, Quantity center, ref DiagramState frame)
        {
            BandFlag flag;
            flag.UseAlternate = useAlternate;
            double size = (flag.UseAlternate ? frame.Amount : frame.Nominal);
            double elevation = (flag.UseAlternate ? frame.UpperLevel : frame.Level);
            double lowerSize = RoundToTenth(0.65 * size + 7);
            double middleSize = RoundToTenth(0.45 * size + 20);
            double upperSize = RoundToTenth(0.5 * size + 45);
            // Top of the annotation: level plus the resolved lower and middle sizes, which use the
            // same factor/offset pairs as lowerSize and middleSize.
            Quantity top = level + ResolveBandValue(0.65, 7, ref frame, ref flag) + ResolveBandValue(0.45, 20, ref frame, ref flag);
            Quantity width = ResolveBandValue(0.5, 45, ref frame, ref flag);
            TagShape(CreateTextAnnotation(frame.Map, name + Resources.Strings.Cdg(), Resources.Strings.CjV() + label, Resources.Strings.tO(), level, top + (Quantity)0.5, ResolveBandValue(0.25, 10, ref frame, ref flag), horizontal, vertical), tag);
            // The segment points up (DownVector reversed) and spans center ± the resolved (0.1, 5)
            // amount.
            TagShape(AddSegmentedPart(frame.Map, name, Resources.Strings.Cjv() + label + Resources.Strings.dt(), Resources.Strings.bwp(), DownVector * -1.0, new Vector3(horizontal, 0, RoundToTenth(elevation + lowerSize + middleSize + 0.5 * upperSize)), center - ResolveBandValue(0.1, 5, ref frame, ref flag), center + ResolveBandValue(0.1, 5, ref frame, ref flag), width), tag);
            // The second segment starts 0.5 inside the first one's end, so the two overlap. It is
            // 0.82 of the first segment's width.
            TagShape(AddSegmentedPart(frame.Map, name + Resources.Strings.CjW(), Resources.Strings.Cjw() + label, Resources.Strings.bYN(), DownVector * -1.0, new Vector3(horizontal, 0, RoundToTenth(elevation + lowerSize + middleSize + 0.5 * upperSize)), center + ResolveBandValue(0.1, 5, ref frame, ref flag) - (Quantity)0.5, center + ResolveBandValue(0.1, 5, ref frame, ref flag) + ResolveBandValue(0.03, 2, ref frame, ref flag), width * (Quantity)0.82), tag);
        }

        /// <summary>
        /// Same selection rule as ResolveFrameValue, keyed on the band flag.
        /// </summary>
        private static Quantity ResolveBandValue(double factor, double offset, ref DiagramState frame, ref BandFlag flag)
        {
            if (!flag.UseAlternate)
            {
                return ScaledOffset(frame.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(frame.Context, factor, offset);
        }

        /// <summary>
        /// Looks for the first regex match of key wrapped between two resource pattern pieces in
        /// state.Text. The key is inserted unescaped, so any regex metacharacters in it act as
        /// pattern syntax. With no match the flags are untouched. Otherwise group 1 starting with
        /// either of two resource prefixes counts as disabled, and every listed name is set to the
        /// opposite, adding or overwriting entries.
        /// </summary>
        private static void MarkMatchingKeys(string key, string[] names, ref KeyMarks state)
        {
            var match = Regex.Match(state.Text, Resources.Strings.CjX() + key + Resources.Strings.dt());
            if (!match.Success)
            {
                return;
            }
            bool disabled = match.Groups[1].Value.StartsWith(Resources.Strings.Cjx()) || match.Groups[1].Value.StartsWith(Resources.Strings.BSi());
            foreach (var item in names)
            {
                state.Flags[item] = !disabled;
            }
        }

        /// <summary>
        /// Unlike the FindEntryBy* lookups, First throws InvalidOperationException when no item
        /// matches the symbol.
        /// </summary>
        private static ComponentType FindFirstByTag(string symbol, ref TagEntries search)
        {
            SymbolMatcher matcher = new SymbolMatcher();
            matcher.Symbol = symbol;
            return search.Items.First(matcher.Matches);
        }

        /// <summary>
        /// IsLeft selects the height-based scaling; otherwise the plain scaled offset is returned.
        /// </summary>
        private static Quantity ResolveValueOrDefault(double factor, double offset, ref ValueDefault state)
        {
            if (!state.IsLeft)
            {
                return ScaledOffset(state.Context, factor, offset);
            }
            return ScaledOffsetFromHeight(state.Context, factor, offset);
        }

        /// <summary>
        /// Throws InvalidOperationException when no item has the title; with several matches the
        /// earliest wins.
        /// </summary>
        private static ComponentType FindFirstByTitle(string title, ref TitleEntries search)
        {
            TitleMatcher matcher = new TitleMatcher();
            matcher.Title = title;
            return search.Items.First(matcher.Matches);
        }

        /// <summary>
        /// Matches components on group and throws when none match.
        /// </summary>
        private static ComponentType FindFirstById(string group, ref IdEntries search)
        {
            GroupMatcher matcher = new GroupMatcher();
            matcher.Group = group;
            return search.Components.First(matcher.Matches);
        }

        /// <summary>
        /// Matches components on region and throws when none match.
        /// </summary>
        private static ComponentType FindFirstByCategory(string region, ref CategoryEntries search)
        {
            RegionMatcher matcher = new RegionMatcher();
            matcher.Region = region;
            return search.Components.First(matcher.Matches);
        }

        /// <summary>
        /// Adds three segments along direction under a root name made from a resource prefix and
        /// the name lowered with invariant casing, so the result does not depend on the current
        /// culture. The main segment spans start to end with size Adjusted. A collar runs from
        /// start across the wall thickness plus a scaled amount, at 1.4 times Adjusted. A band
        /// between 45% and 25% of Depth back from end uses 1.45 times Adjusted. Example: Adjusted
        /// 20 gives sizes 20, 28 and 29. A marker is then placed at the far end.
        /// </summary>
        private static void DrawPairedLabels(string name, string label, string caption, Vector3 origin, Vector3 direction, Quantity start, Quantity end, ref PairedLabelState state)
        {
            string qualifiedRoot = Resources.Strings.bJI() + name.ToLowerInvariant();
            AddSegmentedPart(state.Chart, qualifiedRoot, label, Resources.Strings.BPU(), direction, origin, start, end, Quantity.FromNumber(state.Adjusted));
            AddSegmentedPart(state.Chart, qualifiedRoot + Resources.Strings.bJW(), label + Resources.Strings.CjY(), Resources.Strings.BPU(), direction, origin, start, start + (Quantity)state.WallThickness + ScaledOffset(state.Context, 0.2, 6), Quantity.FromNumber(RoundToTenth(state.Adjusted * 1.4)));
            AddSegmentedPart(state.Chart, qualifiedRoot + Resources.Strings.bct(), label + Resources.Strings.CdG(), Resources.Strings.BPU(), direction, origin, end - state.Depth * (Quantity)0.45, end - state.Depth * (Quantity)0.25, Quantity.FromNumber(RoundToTenth(state.Adjusted * 1.45)));
            state.Chart.Series.Add(CreateMarker(name, caption, origin + direction * end.Value, direction, end));
        }

        private static ComponentType FindFirstByGroup(string sector, ref GroupEntries search)
        {
            SectorMatcher matcher = new SectorMatcher();
            matcher.Sector = sector;
            return search.Items.First(matcher.Matches);
        }

        /// <summary>
        /// Derives the segment span from the state. Example: Width 100, WallThickness 5 and Depth
        /// 30 give start 45 and end 80. The main segment is drawn at OuterSize, an inner collar at
        /// 1.25 times it and an end cap at 1.1 times it.
        /// </summary>
        private static void DrawLabelGroup(string name, string label, string caption, Vector3 origin, Vector3 direction, ref LabelGroupState state)
        {
            string qualifiedRoot = Resources.Strings.bJI() + name.ToLowerInvariant();
            Quantity start = state.Width / (Quantity)2.0 - (Quantity)state.WallThickness;
            Quantity end = state.Width / (Quantity)2.0 + state.Depth;
            AddSegmentedPart(state.Chart, qualifiedRoot, label, Resources.Strings.bai(), direction, origin, start, end, state.OuterSize);
            AddSegmentedPart(state.Chart, qualifiedRoot + Resources.Strings.bpD(), label + Resources.Strings.Cjy(), Resources.Strings.bai(), direction, origin, start, state.Width / (Quantity)2.0 + ScaledOffset(state.Context, 0.15, 6), state.OuterSize * (Quantity)1.25);
            AddSegmentedPart(state.Chart, qualifiedRoot + Resources.Strings.bhH(), label + Resources.Strings.bdm(), Resources.Strings.bai(), direction, origin, end - ScaledOffset(state.Context, 0.25, 8), end, state.OuterSize * (Quantity)1.1);
            // A void segment reaching 0.01 past both ends, so it fully covers the span; IsVoid is
            // set on the part that AddSegmentedPart returns.
            AddSegmentedPart(state.Chart, qualifiedRoot + Resources.Strings.bdR(), label + Resources.Strings.brp(), Resources.Strings.q(), direction, origin, start - (Quantity)0.01, end + (Quantity)0.01, BuildAmount(state.Context)).IsVoid = true;
            var value = CreateMarker(name, caption, origin + direction * end.Value, direction, end);
            // The marker's caption gets a fixed resource suffix before the marker is added to the
            // chart's series.
            value.Caption += Resources.Strings.bam();
            state.Chart.Series.Add(value);
        }

        /// <summary>
        /// Matches items on class name and throws when none match.
        /// </summary>
        private static ComponentType FindFirstByOwner(string className, ref OwnerEntries search)
        {
            ClassMatcher matcher = new ClassMatcher();
            matcher.Class = className;
            return search.Items.First(matcher.Matches);
        }

        /// <summary>
        /// Grows the shape by twice spacing on each dimension, rounded. Example: spacing 2.25 adds
        /// 4.5. Without UseRange a spline gets both width and height enlarged; with it a range
        /// shape gets only the diameter enlarged.
        /// </summary>
        private static SectorConfig CreateOffsetSymbol(string name, string label, string kind, Quantity start, Quantity end, double spacing, ref OffsetSymbolState state)
        {
            if (!state.UseRange)
            {
                return AddSpline(state.Chart, name, label, kind, start, end, state.Width + (Quantity)RoundToTenth(2.0 * spacing), state.Height + (Quantity)RoundToTenth(2.0 * spacing), 0.0, 0.0);
            }
            return AddRange(state.Chart, name, label, kind, start, end, state.Diameter + (Quantity)RoundToTenth(2.0 * spacing), 0.0, 0.0);
        }

        /// <summary>
        /// Matches items on type and throws when none match.
        /// </summary>
        private static ComponentType FindFirstByRef(string type, ref RefEntries search)
        {
            TypeMatcher matcher = new TypeMatcher();
            matcher.Type = type;
            return search.Items.First(matcher.Matches);
        }

        /// <summary>
        /// A missing key and a null value both yield the same resource default. Other values are
        /// converted to text with the InvariantCulture provider rather than the current culture.
        /// </summary>
        private static string GetTextValue(string key, ref TextValues source)
        {
            object obj;
            if (!source.Values.TryGetValue(key, out obj) || obj == null)
            {
                return Resources.Strings.q();
            }

            return Convert.ToString(obj, InvariantCulture);
        }

        /// <summary>
        /// Same conversion rules as GetTextValue, but for a plain dictionary; a null key makes
        /// Dictionary.TryGetValue throw ArgumentNullException.
        /// </summary>
        internal static string GetDictionaryText(Dictionary<string, object> values, string key)
        {
            object obj;
            if (!values.TryGetValue(key, out obj) || obj == null)
            {
                return Resources.Strings.q();
            }

            return Convert.ToString(obj, InvariantCulture);
        }

        /// <summary>
        /// Builds a Quantity from the code text and the Threshold of the first matching entry;
        /// First throws when no entry has that code.
        /// </summary>
        private static Quantity ResolveTypedValue(string code, ref TypedValueState source)
        {
            ClassCodeMatcher matcher = new ClassCodeMatcher();
            matcher.Code = code;
            return Quantity.FromExpression(matcher.Code, source.A.Entries.First(matcher.Matches).Threshold);
        }

        /// <summary>
        /// Returns a new six-element array on each call, so callers may change it freely. Five of
        /// the keys are also first arguments to the Create*Symbol factories above.
        /// </summary>
        internal static string[] GetDefaultKeys2(EvaluationContext context)
        {
            return new string[]
            {
                Resources.Strings.bRd(),
                Resources.Strings.bRm(),
                Resources.Strings.bRN(),
                Resources.Strings.bsG(),
                Resources.Strings.bRe(),
                Resources.Strings.bRf()
            };
        }

        /// <summary>
        /// Adds a visible sector, a void sector and a marker for a ring segment at angle degrees.
        /// The direction is rounded to nine decimals, so for example 90° gives exactly (0,1,0)
        /// instead of a tiny cosine residue. Example: Width 200, Thickness 10 and Flange 5 give
        /// inner 100 and outer 115, a radial length of 15, and a void sector running from 99 to
        /// 115.01 with length 16.01.
        /// </summary>
        private static void DrawRingSegment(string name, string label, string markerName, string caption, double angle, double offset, double height, bool filled, ref RingSegmentState state)
        {
            double radians = angle * 3.1415926535897931 / 180.0;
            Vector3 direction = new Vector3(Math.Round(Math.Cos(radians), 9), Math.Round(Math.Sin(radians), 9), 0);
            // Centered vertically on the segment: elevation plus offset plus half the height.
            Vector3 center = new Vector3(0, 0, RoundToTenth(state.Elevation + offset + 0.5 * height));
            Quantity inner = state.Width / (Quantity)2.0;
            Quantity outer = state.Width / (Quantity)2.0 + state.Thickness + state.Flange;
            SectorConfig value = CreateShape(name, label, Resources.Strings.BnL(), Resources.Strings.bai(), ToDoubleArray(center + direction * inner.Value), ComputeAngle(direction), new (string, double)[]
            {
                (Resources.Strings.BNo(), ComputeAdjusted(height)),
                (Resources.Strings.BNP(), (outer - inner).Value)
            });
            ResultWriter.SetRangeValues(value, inner, outer);
            state.Settings.Sectors.Add(value);
            // The void sector starts 1.0 further in and ends 0.01 further out than the visible
            // one, so it fully encloses it. It uses the raw height instead of ComputeAdjusted.
            SectorConfig hidden = MarkAsVoid(CreateShape(name + Resources.Strings.bdR(), label + Resources.Strings.brp(), Resources.Strings.BnL(), Resources.Strings.q(), ToDoubleArray(center + direction * (inner.Value - 1.0)), ComputeAngle(direction), new (string, double)[]
            {
                (Resources.Strings.BNo(), height),
                (Resources.Strings.BNP(), (outer - inner).Value + 1.01)
            }));
            ResultWriter.SetRangeValues(hidden, inner - (Quantity)1.0, outer + (Quantity)0.01);
            state.Settings.Sectors.Add(hidden);
            // The marker sits on the outer edge and points outward along direction.
            SeriesConfig marker = CreateMarker(markerName, caption, center + direction * outer.Value, direction, outer);
            marker.IsFilled = filled;
            state.Settings.Series.Add(marker);
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so Abs is taken first, and the shorter way round
        /// the circle is returned, in the range 0 to 180. Example: 350 and 10 give 340 and then 20;
        /// -30 and 400 give 70.
        /// </summary>
        internal static double AngularDistance(double first, double second)
        {
            double difference = Math.Abs((first - second) % 360.0);
            return Math.Min(difference, 360.0 - difference);
        }

        /// <summary>
        /// Holds edge positions, sizes, spacing and a fill flag for a label's layout.
        /// </summary>
        internal sealed class LabelLayout
        {
            public Quantity Left;

            public Quantity Right;

            public Quantity Top;

            public Quantity Bottom;

            public Quantity Width;

            public Quantity Height;

            public Quantity Spacing;

            public bool IsFilled;
        }

        /// <summary>
        /// Same fields as LabelLayout plus a Margin.
        /// </summary>
        internal sealed class LayoutInfo
        {
            public Quantity Left;

            public Quantity Right;

            public Quantity Top;

            public Quantity Bottom;

            public Quantity Width;

            public Quantity Height;

            public Quantity Spacing;

            public Quantity Margin;

            public bool IsFilled;
        }

        /// <summary>
        /// Adds start and end angles plus closed and dashed flags to the layout fields.
        /// </summary>
        internal sealed class ArcLayout
        {
            public Quantity Left;

            public Quantity Right;

            public Quantity Top;

            public Quantity Bottom;

            public Quantity Width;

            public Quantity Height;

            public Quantity Spacing;

            public Quantity Margin;

            public double StartAngle;

            public double EndAngle;

            public bool IsClosed;

            public bool IsDashed;
        }

        /// <summary>
        /// Adds inset, outset, inner and outer radius, thickness and a hollow flag to the layout
        /// fields.
        /// </summary>
        internal sealed class RingLayout
        {
            public Quantity Left;

            public Quantity Right;

            public Quantity Top;

            public Quantity Bottom;

            public Quantity Width;

            public Quantity Height;

            public Quantity Spacing;

            public Quantity Margin;

            public Quantity Inset;

            public Quantity Outset;

            public double InnerRadius;

            public double OuterRadius;

            public double Thickness;

            public bool IsHollow;
        }

        /// <summary>
        /// The scale and opacity fields are nullable, so an absent value stays distinct from 0.
        /// Visibility maps keys to on/off flags.
        /// </summary>
        public sealed class LabelInfo
        {
            public string Name;

            public string Code;

            public string Title;

            public string Category;

            public double? MinScale;

            public double? MaxScale;

            public double? Opacity;

            public Dictionary<string, bool> Visibility;
        }

        /// <summary>
        /// Plain record of a label's identifying text, a note and a visibility flag.
        /// </summary>
        internal sealed class LabelSource
        {
            public string Name;

            public string Code;

            public string Title;

            public string Category;

            public string Note;

            public bool IsVisible;
        }

        /// <summary>
        /// Treats two points as equal when their first two coordinates each differ by less than
        /// 1E-09; any further coordinates are ignored. For example, (1.0000000001, 2) equals (1,
        /// 2). Arrays with fewer than two elements throw IndexOutOfRangeException.
        /// </summary>
        private sealed class PointComparer : IEqualityComparer<double[]>
        {
            public bool Equals(double[] first, double[] second)
            {
                return Math.Abs(first[0] - second[0]) < 1E-09 && Math.Abs(first[1] - second[1]) < 1E-09;
            }

            /// <summary>
            /// Hashes the first two coordinates rounded to three decimals and combines them with
            /// XOR, so points that compare equal normally share a bucket.
            /// </summary>
            public int GetHashCode(double[] point)
            {
                return Math.Round(point[0], 3).GetHashCode() ^ Math.Round(point[1], 3).GetHashCode();
            }
        }
    }
}
