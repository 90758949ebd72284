/*
 * Holds the small instance methods of the nested CachedDelegates class, which ShapeBuilder2 code
 * can hand out as delegates. They fall into a few kinds: label-array selectors keyed on an
 * EvaluationContext, chart builders that forward the context with a fixed number or resource
 * string, predicates over sectors, strings and options, linear scale functions of the form a *
 * value + b, and key/value projections. Each method either forwards to a static ShapeBuilder2
 * member or a Resources.Strings lookup, or computes its result directly from its argument, so no
 * method keeps per-call state. The shared state it touches is a set of delegate fields, such as
 * CachedFilters.kkg and the selector fields in BuildPayloadDictionary. Each of these is filled
 * with ?? on first use and reused afterwards, so no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        private sealed partial class CachedDelegates
        {
            /// <summary>
            /// Both BuildMainBodies calls run as soon as this method is called; Concat only defers
            /// the walk. Entries built with q() and false come first, followed by those built with
            /// bdI() and true.
            /// </summary>
            internal IEnumerable<ColumnFormula> GetSourceEntries()
            {
                return ShapeBuilder2.BuildMainBodies(Resources.Strings.q(), false).Concat(ShapeBuilder2.BuildMainBodies(Resources.Strings.bdI(), true));
            }

            /// <summary>
            /// Has the same two-part shape as GetSourceEntries, using BuildSecondaryBodies. The
            /// false-flagged sequence is again enumerated before the true-flagged one.
            /// </summary>
            internal IEnumerable<ColumnFormula> GetSourceEntriesAlt()
            {
                return ShapeBuilder2.BuildSecondaryBodies(Resources.Strings.q(), false).Concat(ShapeBuilder2.BuildSecondaryBodies(Resources.Strings.bdI(), true));
            }

            /// <summary>
            /// Round shapes get ductileHoleTypes and every other shape gets ductileClampSizes. The
            /// static array itself is returned, not a copy, so a caller writing into it changes
            /// what later calls see.
            /// </summary>
            internal string[] SelectKindsPrimary(EvaluationContext context)
            {
                if (!ShapeBuilder2.IsRoundShape(context))
                {
                    return ShapeBuilder2.ductileClampSizes;
                }

                return ShapeBuilder2.ductileHoleTypes;
            }

            /// <summary>
            /// Passes the fixed value 90 to BuildChart. CalcSecondary45, CalcTertiary90,
            /// CalcQuaternary45 and CalcEleventh60 differ from this method only in that number.
            /// </summary>
            internal ChartSettings CalcPrimary90(EvaluationContext context)
            {
                return ShapeBuilder2.BuildChart(context, 90d);
            }

            /// <summary>
            /// Ignores the context and returns the shared ductileBoltSizes array unchanged.
            /// SelectKindsQuaternary and SelectKindsEighth return the same array.
            /// </summary>
            internal string[] SelectKindsSecondary(EvaluationContext context)
            {
                return ShapeBuilder2.ductileBoltSizes;
            }

            internal ChartSettings CalcSecondary45(EvaluationContext context)
            {
                return ShapeBuilder2.BuildChart(context, 45d);
            }

            /// <summary>
            /// Returns ductileHoleTypes whatever the context, unlike SelectKindsPrimary, which
            /// returns it only for round shapes.
            /// </summary>
            internal string[] SelectKindsTertiary(EvaluationContext context)
            {
                return ShapeBuilder2.ductileHoleTypes;
            }

            internal ChartSettings CalcTertiary90(EvaluationContext context)
            {
                return ShapeBuilder2.BuildChart(context, 90d);
            }

            internal string[] SelectKindsQuaternary(EvaluationContext context)
            {
                return ShapeBuilder2.ductileBoltSizes;
            }

            internal ChartSettings CalcQuaternary45(EvaluationContext context)
            {
                return ShapeBuilder2.BuildChart(context, 45d);
            }

            /// <summary>
            /// Returns the shared ductileHoleSizes array as it is. SelectKindsSixth is identical.
            /// </summary>
            internal string[] SelectKindsFifth(EvaluationContext context)
            {
                return ShapeBuilder2.ductileHoleSizes;
            }

            /// <summary>
            /// Forwards to BuildBranchFitting with the ZL string. The Sixth, Seventh, Eighth and
            /// Twelfth variants differ only in the resource string they pass (rW, bet, cnQ, bpP).
            /// </summary>
            internal ChartSettings CalcFifthByLimit(EvaluationContext context)
            {
                return ShapeBuilder2.BuildBranchFitting(context, Resources.Strings.ZL());
            }

            internal string[] SelectKindsSixth(EvaluationContext context)
            {
                return ShapeBuilder2.ductileHoleSizes;
            }

            internal ChartSettings CalcSixthByLimit(EvaluationContext context)
            {
                return ShapeBuilder2.BuildBranchFitting(context, Resources.Strings.rW());
            }

            /// <summary>
            /// Runs ductileHoleSizes through AddMappedVariants instead of returning it directly,
            /// which is the only difference from SelectKindsFifth and SelectKindsSixth.
            /// </summary>
            internal string[] SelectKindsSeventh(EvaluationContext context)
            {
                return ShapeBuilder2.AddMappedVariants(ShapeBuilder2.ductileHoleSizes);
            }

            internal ChartSettings CalcSeventhByLimit(EvaluationContext context)
            {
                return ShapeBuilder2.BuildBranchFitting(context, Resources.Strings.bet());
            }

            internal string[] SelectKindsEighth(EvaluationContext context)
            {
                return ShapeBuilder2.ductileBoltSizes;
            }

            internal ChartSettings CalcEighthByLimit(EvaluationContext context)
            {
                return ShapeBuilder2.BuildBranchFitting(context, Resources.Strings.cnQ());
            }

            /// <summary>
            /// Reverses the split used by SelectKindsPrimary. Round shapes get ductileHoleSizes
            /// here, and all other shapes get ductileBoltTypes.
            /// </summary>
            internal string[] SelectKindsNinth(EvaluationContext context)
            {
                if (!ShapeBuilder2.IsRoundShape(context))
                {
                    return ShapeBuilder2.ductileBoltTypes;
                }

                return ShapeBuilder2.ductileHoleSizes;
            }

            /// <summary>
            /// Gives the same result as SelectKindsSeventh, ignoring the context.
            /// </summary>
            internal string[] SelectKindsNinthAlt(EvaluationContext context)
            {
                return ShapeBuilder2.AddMappedVariants(ShapeBuilder2.ductileHoleSizes);
            }

            /// <summary>
            /// Builds a new array on every call: the entries of ductileHoleSizes followed by one
            /// bPP entry. The result is therefore one element longer, and the shared array is left
            /// unchanged.
            /// </summary>
            internal string[] SelectKindsTenth(EvaluationContext context)
            {
                return ShapeBuilder2.ductileHoleSizes.Concat(new[]{Resources.Strings.bPP()}).ToArray();
            }

            /// <summary>
            /// Returns the shared ductileClampTypes array. SelectKindsEleventh returns the same
            /// array.
            /// </summary>
            internal string[] SelectKindsTenthAlt(EvaluationContext context)
            {
                return ShapeBuilder2.ductileClampTypes;
            }

            internal ChartSettings CalcEleventh60(EvaluationContext context)
            {
                return ShapeBuilder2.BuildChart(context, 60d);
            }

            internal string[] SelectKindsEleventh(EvaluationContext context)
            {
                return ShapeBuilder2.ductileClampTypes;
            }

            /// <summary>
            /// Uses the same BuildBranchFitting path as CalcFifthByLimit, with the bpP string.
            /// </summary>
            internal ChartSettings CalcTwelfthByLimit(EvaluationContext context)
            {
                return ShapeBuilder2.BuildBranchFitting(context, Resources.Strings.bpP());
            }

            /// <summary>
            /// Like SelectKindsTenth, this appends one entry (bPr) to a copy of ductileClampSizes,
            /// so the static array itself is not changed.
            /// </summary>
            internal string[] SelectKindsTwelfth(EvaluationContext context)
            {
                return ShapeBuilder2.ductileClampSizes.Concat(new[]{Resources.Strings.bPr()}).ToArray();
            }

            /// <summary>
            /// This is the exact negation of IsStandardShape, so it is true for every context that
            /// IsStandardShape rejects.
            /// </summary>
            internal bool IsNotAvailable(EvaluationContext context)
            {
                return !ShapeBuilder2.IsStandardShape(context);
            }

            /// <summary>
            /// Uses string ==, which is an ordinal, case-sensitive comparison of the whole name. A
            /// null Name gives false without throwing.
            /// </summary>
            internal bool MatchesKind(HexColor color)
            {
                return color.Name == Resources.Strings.bai();
            }

            /// <summary>
            /// A missing BVI key yields q() rather than null. If the key is present, its stored
            /// value is returned as it is, even when that value is null.
            /// </summary>
            internal string GetLabelOrDefault(SectorConfig sector)
            {
                string label;
                if (!sector.Extras.TryGetValue(Resources.Strings.BVI(), out label))
                {
                    return Resources.Strings.q();
                }

                return label;
            }

            /// <summary>
            /// Forwards the text unchanged to Formula.ExtractBracketNames. Whether the result is
            /// lazy depends on that method.
            /// </summary>
            internal IEnumerable<string> SplitTokens(string text)
            {
                return Formula.ExtractBracketNames(text);
            }

            /// <summary>
            /// StartsWith(string) without a StringComparison argument compares using the current
            /// culture, unlike IsPrefixedLabel below, which compares ordinally.
            /// </summary>
            internal bool StartsWithPrefix2(string text)
            {
                return text.StartsWith(Resources.Strings.bpI());
            }

            /// <summary>
            /// Returns the argument unchanged, so it can fill a string-to-string selector slot that
            /// needs no change.
            /// </summary>
            internal string Identity(string text)
            {
                return text;
            }

            /// <summary>
            /// Reads Heading directly, with no null substitution, so a null heading raises
            /// NullReferenceException. ContainsFlagM is the variant that tolerates null.
            /// String.Contains compares ordinally.
            /// </summary>
            internal bool ContainsFlag(SectorConfig sector)
            {
                return sector.Heading.Contains(Resources.Strings.Cks());
            }

            /// <summary>
            /// The &amp;&amp; short-circuits, so IsPrimaryPart is evaluated only when
            /// IsStandardPart returns true. IsEligibleAndNotExcluded below has the same body.
            /// </summary>
            internal bool IsEligibleNotExcluded(EvaluationContext context)
            {
                return ShapeBuilder2.IsStandardPart(context) && !ShapeBuilder2.IsPrimaryPart(context);
            }

            /// <summary>
            /// Compares by string inequality, so any text other than the exact bQT value, including
            /// null, passes.
            /// </summary>
            internal bool IsNotSpecialValue(string text)
            {
                return text != Resources.Strings.bQT();
            }

            /// <summary>
            /// The second argument is chosen by suffix: text ending in BNq gets bDS, and any other
            /// text gets cnW. The IsStandardPart filter delegate is created on the first call,
            /// stored in CachedFilters.kkg, and reused by later calls and by any other code that
            /// reads that field.
            /// </summary>
            internal ColumnFormula BuildSeries(string text, double low, double high)
            {
                return ShapeBuilder2.CreateSymbol(text, text.EndsWith(Resources.Strings.BNq()) ? Resources.Strings.bDS() : Resources.Strings.cnW(), low, high, CachedFilters.kkg ?? (CachedFilters.kkg = new Func<EvaluationContext, bool>(ShapeBuilder2.IsStandardPart)), Resources.Strings.q(), false);
            }

            /// <summary>
            /// Has the same two-part shape as GetSourceEntries, with CreateOptions as the source.
            /// Entries made with q() and false come before those made with bdI() and true.
            /// </summary>
            internal IEnumerable<ColumnFormula> GetTargetEntries()
            {
                return ShapeBuilder2.CreateOptions(Resources.Strings.q(), false).Concat(ShapeBuilder2.CreateOptions(Resources.Strings.bdI(), true));
            }

            /// <summary>
            /// Asks SelectKinds for level 1. SelectLabelsOneAlt is identical, and the Two, TwoAlt,
            /// TwoBeta and TwoGamma selectors all pass 2.
            /// </summary>
            internal string[] SelectLabelsOne(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 1);
            }

            /// <summary>
            /// Passes 90 to BuildCurveSheet. The sibling builders pass 45, 22.5 and 11.25, each
            /// half of the one before it: 45 / 2 = 22.5 and 22.5 / 2 = 11.25.
            /// </summary>
            internal ChartSettings CalcOne90(EvaluationContext context)
            {
                return ShapeBuilder2.BuildCurveSheet(context, 90d);
            }

            internal string[] SelectLabelsTwo(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 2);
            }

            internal ChartSettings CalcTwo45(EvaluationContext context)
            {
                return ShapeBuilder2.BuildCurveSheet(context, 45d);
            }

            internal string[] SelectLabelsOneAlt(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 1);
            }

            internal ChartSettings CalcOne90Alt(EvaluationContext context)
            {
                return ShapeBuilder2.BuildCurveSheet(context, 90d);
            }

            internal string[] SelectLabelsTwoAlt(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 2);
            }

            internal ChartSettings CalcTwo45Alt(EvaluationContext context)
            {
                return ShapeBuilder2.BuildCurveSheet(context, 45d);
            }

            internal string[] SelectLabelsTwoBeta(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 2);
            }

            /// <summary>
            /// Passes 22.5, half of the 45 used by CalcTwo45.
            /// </summary>
            internal ChartSettings CalcTwo22(EvaluationContext context)
            {
                return ShapeBuilder2.BuildCurveSheet(context, 22.5);
            }

            internal string[] SelectLabelsTwoGamma(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 2);
            }

            /// <summary>
            /// Passes 11.25, the smallest value handed to BuildCurveSheet in this class.
            /// </summary>
            internal ChartSettings CalcTwo11(EvaluationContext context)
            {
                return ShapeBuilder2.BuildCurveSheet(context, 11.25);
            }

            /// <summary>
            /// Uses SelectKinds level 0. SelectLabelsZeroAlt and SelectLabelsZeroBeta return the
            /// same call.
            /// </summary>
            internal string[] SelectLabelsZero(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 0);
            }

            /// <summary>
            /// Forwards to BuildTextSheet with ZL. This method, CalcZeroByLimitAlt and
            /// CalcZeroByLimitWide use ZL, rW and bet, the same three strings and order as
            /// CalcFifthByLimit, CalcSixthByLimit and CalcSeventhByLimit.
            /// </summary>
            internal ChartSettings CalcZeroByLimit(EvaluationContext context)
            {
                return ShapeBuilder2.BuildTextSheet(context, Resources.Strings.ZL());
            }

            internal string[] SelectLabelsZeroAlt(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 0);
            }

            internal ChartSettings CalcZeroByLimitAlt(EvaluationContext context)
            {
                return ShapeBuilder2.BuildTextSheet(context, Resources.Strings.rW());
            }

            /// <summary>
            /// Applies AddMappedVariants to the level-0 list. SelectLabelsZeroWrappedAlt does
            /// exactly the same.
            /// </summary>
            internal string[] SelectLabelsZeroWrapped(EvaluationContext context)
            {
                return ShapeBuilder2.AddMappedVariants(ShapeBuilder2.SelectKinds(context, 0));
            }

            internal ChartSettings CalcZeroByLimitWide(EvaluationContext context)
            {
                return ShapeBuilder2.BuildTextSheet(context, Resources.Strings.bet());
            }

            internal string[] SelectLabelsZeroBeta(EvaluationContext context)
            {
                return ShapeBuilder2.SelectKinds(context, 0);
            }

            internal string[] SelectLabelsZeroWrappedAlt(EvaluationContext context)
            {
                return ShapeBuilder2.AddMappedVariants(ShapeBuilder2.SelectKinds(context, 0));
            }

            /// <summary>
            /// Has the same logic as IsEligibleNotExcluded, including the short-circuit that skips
            /// IsPrimaryPart for non-standard parts.
            /// </summary>
            internal bool IsEligibleAndNotExcluded(EvaluationContext context)
            {
                return ShapeBuilder2.IsStandardPart(context) && !ShapeBuilder2.IsPrimaryPart(context);
            }

            /// <summary>
            /// Non-primary parts get a new array of StandardKinds plus one bqf entry. Primary parts
            /// get a fixed three-entry array that does not include StandardKinds.
            /// </summary>
            internal string[] SelectLabelsWithExtra(EvaluationContext context)
            {
                if (!ShapeBuilder2.IsPrimaryPart(context))
                {
                    return ShapeBuilder2.StandardKinds.Concat(new[]{Resources.Strings.bqf()}).ToArray();
                }

                return new[]{Resources.Strings.bQX(), Resources.Strings.bQy(), Resources.Strings.bQz()};
            }

            /// <summary>
            /// This is the exact negation of IsListedPart.
            /// </summary>
            internal bool IsNotPriority(EvaluationContext context)
            {
                return !ShapeBuilder2.IsListedPart(context);
            }

            /// <summary>
            /// Has the same body as ContainsFlag, so it shares that method's null-heading
            /// behaviour.
            /// </summary>
            internal bool ContainsFlagAlt(SectorConfig sector)
            {
                return sector.Heading.Contains(Resources.Strings.Cks());
            }

            /// <summary>
            /// Allocates a new four-element array on each call, so callers may change it without
            /// affecting later results.
            /// </summary>
            internal string[] SelectLabelsFour(EvaluationContext context)
            {
                return new[]{Resources.Strings.bRB(), Resources.Strings.bRd(), Resources.Strings.bRe(), Resources.Strings.bRf()};
            }

            /// <summary>
            /// This is the first of many linear maps, each returning slope * value + offset with
            /// both constants fixed. Here a value of 10 gives 1.0 * 10 + 60 = 70.
            /// </summary>
            internal double ScaleX1(double value)
            {
                return 1.0 * value + 60.0;
            }

            /// <summary>
            /// For example, a value of 10 gives 4 * 10 + 100 = 140.
            /// </summary>
            internal double ScaleX4(double value)
            {
                return 4.0 * value + 100.0;
            }

            internal double ScaleY22(double value)
            {
                return 2.2 * value + 60.0;
            }

            internal double ScaleY6(double value)
            {
                return 6.0 * value + 200.0;
            }

            /// <summary>
            /// ScaleAK26 uses the same constants, 2.6 and 70.
            /// </summary>
            internal double ScaleZ26(double value)
            {
                return 2.6 * value + 70.0;
            }

            internal double ScaleZ4(double value)
            {
                return 4.0 * value + 150.0;
            }

            /// <summary>
            /// Identical to ScaleAF3. A value of 10 gives 3 * 10 + 120 = 150.
            /// </summary>
            internal double ScaleAA3(double value)
            {
                return 3.0 * value + 120.0;
            }

            /// <summary>
            /// A small slope with a fixed floor: a value of 100 gives 0.2 * 100 + 15 = 35, and a
            /// value of 0 gives 15.
            /// </summary>
            internal double ScaleAA02(double value)
            {
                return 0.2 * value + 15.0;
            }

            /// <summary>
            /// Culture-sensitive StartsWith on Key. A null Key raises NullReferenceException.
            /// </summary>
            internal bool StartsWithCategory(SectorConfig sector)
            {
                return sector.Key.StartsWith(Resources.Strings.CaY());
            }

            /// <summary>
            /// These three predicates use string == on Key, so each accepts only an exact,
            /// case-sensitive match with its resource string.
            /// </summary>
            internal bool SectorKeyIsBRO(SectorConfig sector)
            {
                return sector.Key == Resources.Strings.bRO();
            }

            internal bool SectorKeyIsZm(SectorConfig sector)
            {
                return sector.Key == Resources.Strings.zm();
            }

            internal bool SectorKeyIsCDB(SectorConfig sector)
            {
                return sector.Key == Resources.Strings.CDB();
            }

            /// <summary>
            /// Compares Id, the same property that GetItemCode returns.
            /// </summary>
            internal bool IsItemCodeMatch(ColumnFormula formula)
            {
                return formula.Id == Resources.Strings.bCk();
            }

            /// <summary>
            /// Builds a new EvaluationContext with only Name (bCb) and Value set, leaving other
            /// properties at their defaults, and returns ComputeHeight of it. CalcBmAttribute
            /// passes the same bCb string to BuildGauge.
            /// </summary>
            internal double CalcAB(double value)
            {
                return ShapeBuilder2.ComputeHeight(new EvaluationContext {
                    Name = Resources.Strings.bCb(), 
                    Value = value
                });
            }

            /// <summary>
            /// aIM also appears in SectorKeyIsBaiBhrOrAim, so a sector with that key satisfies both
            /// predicates.
            /// </summary>
            internal bool SectorKeyIsAimOrBhd(SectorConfig sector)
            {
                return sector.Key == Resources.Strings.aIM() || sector.Key == Resources.Strings.bhD();
            }

            internal bool SectorKeyIsBaiBhrOrAim(SectorConfig sector)
            {
                return sector.Key == Resources.Strings.bai() || sector.Key == Resources.Strings.bhr() || sector.Key == Resources.Strings.aIM();
            }

            /// <summary>
            /// Returns the value unchanged, for a double-to-double slot that needs no scaling.
            /// Identity22 is the same.
            /// </summary>
            internal double Identity2(double value)
            {
                return value;
            }

            /// <summary>
            /// Exact, case-sensitive comparison of Title against bcp.
            /// </summary>
            internal bool IsTypeMatch(SeriesConfig series)
            {
                return series.Title == Resources.Strings.bcp();
            }

            /// <summary>
            /// Culture-sensitive prefix test against cnS.
            /// </summary>
            internal bool StartsWithPrefixM(string text)
            {
                return text.StartsWith(Resources.Strings.cnS());
            }

            internal double ScaleAC34(double value)
            {
                return 3.4 * value + 80.0;
            }

            internal double ScaleAC11(double value)
            {
                return 1.1 * value + 50.0;
            }

            internal double ScaleAD09(double value)
            {
                return 0.9 * value + 50.0;
            }

            internal double ScaleAD23(double value)
            {
                return 2.3 * value + 80.0;
            }

            internal double ScaleAE25(double value)
            {
                return 2.5 * value + 150.0;
            }

            internal double ScaleAE12(double value)
            {
                return 1.2 * value + 70.0;
            }

            internal double ScaleAF3(double value)
            {
                return 3.0 * value + 120.0;
            }

            internal double ScaleAF22(double value)
            {
                return 2.2 * value + 140.0;
            }

            internal double ScaleAG46(double value)
            {
                return 4.6 * value + 200.0;
            }

            internal double ScaleAG1(double value)
            {
                return 1.0 * value + 80.0;
            }

            /// <summary>
            /// For example, a value of 50 gives 3.6 * 50 + 140 = 320.
            /// </summary>
            internal double ScaleAH36(double value)
            {
                return 3.6 * value + 140.0;
            }

            /// <summary>
            /// ScaleAM28 has the same constants, 2.8 and 90.
            /// </summary>
            internal double ScaleAH28(double value)
            {
                return 2.8 * value + 90.0;
            }

            internal double ScaleAI12(double value)
            {
                return 1.2 * value + 60.0;
            }

            internal double ScaleAI32(double value)
            {
                return 3.2 * value + 90.0;
            }

            internal double ScaleAJ16(double value)
            {
                return 1.6 * value + 70.0;
            }

            internal double ScaleAJ2(double value)
            {
                return 2.0 * value + 60.0;
            }

            internal double ScaleAK06(double value)
            {
                return 0.6 * value + 30.0;
            }

            internal double ScaleAK26(double value)
            {
                return 2.6 * value + 70.0;
            }

            internal double ScaleAL09(double value)
            {
                return 0.9 * value + 30.0;
            }

            internal double ScaleAL06(double value)
            {
                return 0.6 * value + 25.0;
            }

            internal double ScaleAM17(double value)
            {
                return 1.7 * value + 60.0;
            }

            internal double ScaleAM28(double value)
            {
                return 2.8 * value + 90.0;
            }

            internal double ScaleAN1(double value)
            {
                return 1.0 * value + 40.0;
            }

            internal double ScaleAN28(double value)
            {
                return 2.8 * value + 110.0;
            }

            internal double ScaleAO16(double value)
            {
                return 1.6 * value + 90.0;
            }

            internal double ScaleAO3(double value)
            {
                return 3.0 * value + 90.0;
            }

            internal double ScaleAP12(double value)
            {
                return 1.2 * value + 50.0;
            }

            internal double ScaleAP16(double value)
            {
                return 1.6 * value + 70.0;
            }

            internal double ScaleAQ18(double value)
            {
                return 1.8 * value + 60.0;
            }

            internal double ScaleAQ05(double value)
            {
                return 0.5 * value + 25.0;
            }

            internal double ScaleAR12(double value)
            {
                return 1.2 * value + 60.0;
            }

            /// <summary>
            /// ScaleBf8 uses the same constants. A value of 10 gives 8 * 10 + 300 = 380.
            /// </summary>
            internal double ScaleAR8(double value)
            {
                return 8.0 * value + 300.0;
            }

            internal double ScaleAS10(double value)
            {
                return 10.0 * value + 300.0;
            }

            internal double ScaleAs24(double value)
            {
                return 2.4 * value + 200.0;
            }

            internal double ScaleAT26(double value)
            {
                return 2.6 * value + 100.0;
            }

            internal double ScaleAT18(double value)
            {
                return 1.8 * value + 120.0;
            }

            /// <summary>
            /// This has the steepest slope and largest offset of these maps. A value of 10 gives 15
            /// * 10 + 1200 = 1350.
            /// </summary>
            internal double ScaleAU15(double value)
            {
                return 15.0 * value + 1200.0;
            }

            internal double ScaleAU12(double value)
            {
                return 1.2 * value + 20.0;
            }

            internal double ScaleAV5(double value)
            {
                return 5.0 * value + 300.0;
            }

            internal double ScaleAV24(double value)
            {
                return 2.4 * value + 90.0;
            }

            internal double ScaleAW26(double value)
            {
                return 2.6 * value + 90.0;
            }

            internal double ScaleAW12(double value)
            {
                return 1.2 * value + 60.0;
            }

            internal double ScaleAX5(double value)
            {
                return 5.0 * value + 220.0;
            }

            internal double ScaleAX21(double value)
            {
                return 2.1 * value + 70.0;
            }

            internal double ScaleAY06(double value)
            {
                return 0.6 * value + 30.0;
            }

            internal double ScaleAY19(double value)
            {
                return 1.9 * value + 70.0;
            }

            internal double ScaleAZ12(double value)
            {
                return 1.2 * value + 90.0;
            }

            internal double ScaleAZ4(double value)
            {
                return 4.0 * value + 160.0;
            }

            internal double ScaleBA14(double value)
            {
                return 1.4 * value + 70.0;
            }

            internal double ScaleBa1(double value)
            {
                return 1.0 * value + 30.0;
            }

            internal double ScaleBB22(double value)
            {
                return 2.2 * value + 110.0;
            }

            internal double ScaleBb1(double value)
            {
                return 1.0 * value + 60.0;
            }

            internal double ScaleBC36(double value)
            {
                return 3.6 * value + 120.0;
            }

            internal double ScaleBc3(double value)
            {
                return 3.0 * value + 100.0;
            }

            internal double ScaleBD09(double value)
            {
                return 0.9 * value + 40.0;
            }

            internal double ScaleBd18(double value)
            {
                return 1.8 * value + 60.0;
            }

            internal double ScaleBE14(double value)
            {
                return 1.4 * value + 60.0;
            }

            internal double ScaleBe22(double value)
            {
                return 2.2 * value + 70.0;
            }

            internal double ScaleBF24(double value)
            {
                return 2.4 * value + 100.0;
            }

            internal double ScaleBf8(double value)
            {
                return 8.0 * value + 300.0;
            }

            internal double ScaleBG16(double value)
            {
                return 1.6 * value + 40.0;
            }

            internal double ScaleBg1(double value)
            {
                return 1.0 * value + 40.0;
            }

            internal double ScaleBH2(double value)
            {
                return 2.0 * value + 120.0;
            }

            internal double ScaleBh24(double value)
            {
                return 2.4 * value + 140.0;
            }

            internal double ScaleBI36(double value)
            {
                return 3.6 * value + 140.0;
            }

            internal double ScaleBi14(double value)
            {
                return 1.4 * value + 60.0;
            }

            internal double ScaleBJ16(double value)
            {
                return 1.6 * value + 80.0;
            }

            internal double ScaleBj18(double value)
            {
                return 1.8 * value + 70.0;
            }

            internal double ScaleBK13(double value)
            {
                return 1.3 * value + 60.0;
            }

            internal double ScaleBk16(double value)
            {
                return 1.6 * value + 80.0;
            }

            internal double ScaleBL18(double value)
            {
                return 1.8 * value + 90.0;
            }

            internal double ScaleBl24(double value)
            {
                return 2.4 * value + 110.0;
            }

            internal double ScaleBM14(double value)
            {
                return 1.4 * value + 60.0;
            }

            internal double ScaleBm28(double value)
            {
                return 2.8 * value + 140.0;
            }

            internal double ScaleBN4(double value)
            {
                return 4.0 * value + 180.0;
            }

            internal double ScaleBn19(double value)
            {
                return 1.9 * value + 75.0;
            }

            internal double ScaleBO32(double value)
            {
                return 3.2 * value + 140.0;
            }

            internal double ScaleBo26(double value)
            {
                return 2.6 * value + 100.0;
            }

            internal double ScaleBP28(double value)
            {
                return 2.8 * value + 130.0;
            }

            internal double ScaleBp08(double value)
            {
                return 0.8 * value + 35.0;
            }

            internal double ScaleBQ26(double value)
            {
                return 2.6 * value + 110.0;
            }

            internal double ScaleBq24(double value)
            {
                return 2.4 * value + 60.0;
            }

            internal double ScaleBR26(double value)
            {
                return 2.6 * value + 60.0;
            }

            internal double ScaleBr2(double value)
            {
                return 2.0 * value + 60.0;
            }

            internal double ScaleBS24(double value)
            {
                return 2.4 * value + 80.0;
            }

            internal double ScaleBs36(double value)
            {
                return 3.6 * value + 180.0;
            }

            internal double ScaleBT8(double value)
            {
                return 8.0 * value + 320.0;
            }

            internal double ScaleBt06(double value)
            {
                return 0.6 * value + 40.0;
            }

            internal double ScaleBU1(double value)
            {
                return 1.0 * value + 70.0;
            }

            internal double ScaleBu24(double value)
            {
                return 2.4 * value + 60.0;
            }

            internal double ScaleBV09(double value)
            {
                return 0.9 * value + 28.0;
            }

            /// <summary>
            /// Matches the fallback branch of CalcPeakValue just below. A value of 100 gives 7 *
            /// 100 + 300 = 1000.
            /// </summary>
            internal double ScaleBv7(double value)
            {
                return 7.0 * value + 300.0;
            }

            /// <summary>
            /// ResolveAmount is read once and compared with context.Value plus a 1e-9 margin. Equal
            /// values, a rounding-sized excess, or NaN therefore all take the 7 * value + 300
            /// branch, because the negated comparison is true for NaN. Otherwise the result is the
            /// larger of two formulas, and only the first one grows with ComputeOverflow.
            /// </summary>
            internal double CalcPeakValue(EvaluationContext context)
            {
                double value = context.Value, peak = ShapeBuilder2.ResolveAmount(context);
                // Example: value = 100 and peak = 150, with mode index not 0. The first formula
                // gives 280 + 630 + 300 = 1210 and the second gives 140 + 721.5 + 263 = 1124.5, so
                // the result is 1210.
                if (!(peak > value + 1.0E-9))
                {
                    return 7.0 * value + 300.0;
                }

                // The second formula wins when 0.61 * peak exceeds 1.4 * value + 37, with mode
                // index not 0. For value = 10 and peak = 100, the first gives 748 and the second
                // gives 758. With mode index 0, 0.42 * value + 36 plus ComputeOverflow is added to
                // the first formula only.
                return Math.Max(2.8 * value + 4.2 * peak + 300.0 + ((ShapeBuilder2.IndexOfMode(context) == 0) ? (0.42 * value + 16.0 + ShapeBuilder2.ComputeOverflow(context) + 20.0) : 0.0), 1.4 * value + 4.81 * peak + 263.0);
            }

            internal double ScaleBW35(double value)
            {
                return 3.5 * value + 350.0;
            }

            /// <summary>
            /// Unlike CalcPeakValue, this adds no 1e-9 margin, so even a tiny excess of
            /// ResolveAmount over the value adds twice that excess.
            /// </summary>
            internal double CalcExcessValue(EvaluationContext context)
            {
                // This is ScaleBW35 plus twice the amount by which ResolveAmount exceeds the value. For
                // example, value = 100 and ResolveAmount = 130 gives 350 + 350 + 2 * 30 = 760. When it is at
                // or below the value, the Math.Max clamp removes the extra term, giving exactly
                // 3.5 * value + 350.
                return 3.5 * context.Value + 350.0 + 2.0 * Math.Max(0.0, ShapeBuilder2.ResolveAmount(context) - context.Value);
            }

            /// <summary>
            /// Exact comparison of Identifier against BqR. IsOtherSubtypeMatch does the same
            /// against bMA.
            /// </summary>
            internal bool IsSubtypeMatch(ComponentType component)
            {
                return component.Identifier == Resources.Strings.BqR();
            }

            /// <summary>
            /// Each call gets a new BondFilter holding the context. ToArray runs the filter
            /// straight away, so the result keeps the SkidSizes order and is empty when no size is
            /// accepted.
            /// </summary>
            internal string[] SelectFilteredLabels(EvaluationContext context)
            {
                BondFilter filter = new BondFilter {
                    Market = context
                };
                return ShapeBuilder2.SkidSizes.Where(filter.Accepts).ToArray();
            }

            /// <summary>
            /// A new two-element array is allocated per call, and the context is not read.
            /// </summary>
            internal string[] SelectFixedLabels(EvaluationContext context)
            {
                return new[]{Resources.Strings.bWW(), Resources.Strings.bYH()};
            }

            /// <summary>
            /// Ignores its argument and returns 2.0, so that a fixed value can fill a
            /// double-to-double slot.
            /// </summary>
            internal double ConstantTwo(double value)
            {
                return 2.0;
            }

            internal double ScaleBX14(double value)
            {
                return 1.4 * value + 120.0;
            }

            internal double ScaleBx35(double value)
            {
                return 3.5 * value + 250.0;
            }

            internal double ScaleBY02(double value)
            {
                return 0.2 * value + 20.0;
            }

            internal double ScaleBy28(double value)
            {
                return 2.8 * value + 140.0;
            }

            internal double ScaleBZ5(double value)
            {
                return 5.0 * value + 250.0;
            }

            internal double ScaleBz4(double value)
            {
                return 4.0 * value + 300.0;
            }

            /// <summary>
            /// A value of 10 gives 4 * 10 + 400 = 440, which is 100 more than ScaleBz4 gives for
            /// the same input.
            /// </summary>
            internal double ScaleBA4(double value)
            {
                return 4.0 * value + 400.0;
            }

            internal bool IsOtherSubtypeMatch(ComponentType component)
            {
                return component.Identifier == Resources.Strings.bMA();
            }

            internal bool IsPrefixedLabel(SectorConfig sector)
            {
                if (!sector.IsVoid && sector.Key == Resources.Strings.brd())
                {
                    // Only solid sectors whose key matches brd are checked. A null heading is
                    // replaced before the prefix test, which uses ordinal comparison and so is
                    // independent of the current culture.
                    return (sector.Heading ?? Resources.Strings.q()).StartsWith(Resources.Strings.brE(), StringComparison.Ordinal);
                }

                return false;
            }

            /// <summary>
            /// Uses the brE string as a whole-title equality test, while IsPrefixedLabel uses the
            /// same string as a heading prefix.
            /// </summary>
            internal bool IsReportMatch(DisplayOptions options)
            {
                return options.Title == Resources.Strings.brE();
            }

            /// <summary>
            /// Passes 90 to BuildRotatedModel, and CalcBe45 passes 45. The two differ only in that
            /// number.
            /// </summary>
            internal ChartSettings CalcBE90(EvaluationContext context)
            {
                return ShapeBuilder2.BuildRotatedModel(context, 90d);
            }

            internal ChartSettings CalcBe45(EvaluationContext context)
            {
                return ShapeBuilder2.BuildRotatedModel(context, 45d);
            }

            /// <summary>
            /// Each call returns a new one-element array holding baR. SelectBaseLabelAlt is
            /// identical.
            /// </summary>
            internal string[] SelectBaseLabel(EvaluationContext context)
            {
                return new[]{Resources.Strings.baR()};
            }

            /// <summary>
            /// A sector whose Theme equals Bns passes without its heading being read. Any other
            /// sector passes only when its heading, with null replaced by q(), contains cnw.
            /// </summary>
            internal bool IsNotBlockedOrContains(SectorConfig sector)
            {
                if (!(sector.Theme == Resources.Strings.Bns()))
                {
                    return (sector.Heading ?? Resources.Strings.q()).Contains(Resources.Strings.cnw());
                }

                return true;
            }

            /// <summary>
            /// Gives the same test as ContainsFlag, but replaces a null heading with q() before the
            /// ordinal Contains, so it does not throw on a null heading.
            /// </summary>
            internal bool ContainsFlagM(SectorConfig sector)
            {
                return (sector.Heading ?? Resources.Strings.q()).Contains(Resources.Strings.Cks());
            }

            /// <summary>
            /// Passes 90 to BuildFrame, and CalcBG45 passes 45.
            /// </summary>
            internal ChartSettings CalcBf90(EvaluationContext context)
            {
                return ShapeBuilder2.BuildFrame(context, 90d);
            }

            internal ChartSettings CalcBG45(EvaluationContext context)
            {
                return ShapeBuilder2.BuildFrame(context, 45d);
            }

            internal string[] SelectBaseLabelAlt(EvaluationContext context)
            {
                return new[]{Resources.Strings.baR()};
            }

            internal ChartSettings SelectOrCalcBH(EvaluationContext context)
            {
                // When IsSpecialKind returns false, the secondary scene is built; otherwise the tertiary
                // scene is built.
                if (!ShapeBuilder2.IsSpecialKind(context))
                {
                    return ShapeBuilder2.BuildSecondaryScene(context);
                }

                return ShapeBuilder2.BuildTertiaryScene(context);
            }

            /// <summary>
            /// Always passes false. CalcBIFlag has the same body.
            /// </summary>
            internal ChartSettings CalcBhFlag(EvaluationContext context)
            {
                return ShapeBuilder2.BuildQuaternaryScene(context, false);
            }

            internal ChartSettings CalcBIFlag(EvaluationContext context)
            {
                return ShapeBuilder2.BuildQuaternaryScene(context, false);
            }

            /// <summary>
            /// Passes true only when Code equals biE exactly. Any other code, including null,
            /// passes false.
            /// </summary>
            internal ChartSettings CalcBiMatchKind(EvaluationContext context)
            {
                return ShapeBuilder2.BuildQuaternaryScene(context, context.Code == Resources.Strings.biE());
            }

            /// <summary>
            /// Returns IsShown unchanged.
            /// </summary>
            internal bool IsFlagged(SeriesConfig series)
            {
                return series.IsShown;
            }

            /// <summary>
            /// CalcBJFalse and CalcBjTrue differ only in the flag they hand to BuildScene.
            /// </summary>
            internal ChartSettings CalcBJFalse(EvaluationContext context)
            {
                return ShapeBuilder2.BuildScene(context, false);
            }

            internal ChartSettings CalcBjTrue(EvaluationContext context)
            {
                return ShapeBuilder2.BuildScene(context, true);
            }

            /// <summary>
            /// The six gauge builders differ only in the attribute string: aHx, zB, agq, CFg, CFG
            /// and bCb. CFg and CFG are separate lookups, chosen by member name.
            /// </summary>
            internal ChartSettings CalcBKAttribute(EvaluationContext context)
            {
                return ShapeBuilder2.BuildGauge(context, Resources.Strings.aHx());
            }

            internal ChartSettings CalcBkAttribute(EvaluationContext context)
            {
                return ShapeBuilder2.BuildGauge(context, Resources.Strings.zB());
            }

            internal ChartSettings CalcBLAttribute(EvaluationContext context)
            {
                return ShapeBuilder2.BuildGauge(context, Resources.Strings.agq());
            }

            internal ChartSettings CalcBlAttribute(EvaluationContext context)
            {
                return ShapeBuilder2.BuildGauge(context, Resources.Strings.CFg());
            }

            internal ChartSettings CalcBMAttribute(EvaluationContext context)
            {
                return ShapeBuilder2.BuildGauge(context, Resources.Strings.CFG());
            }

            internal ChartSettings CalcBmAttribute(EvaluationContext context)
            {
                return ShapeBuilder2.BuildGauge(context, Resources.Strings.bCb());
            }

            /// <summary>
            /// Culture-sensitive prefix test against cnr.
            /// </summary>
            internal bool StartsWithOther(string text)
            {
                return text.StartsWith(Resources.Strings.cnr());
            }

            internal ChartSettings CalcBNFalse(EvaluationContext context)
            {
                return ShapeBuilder2.BuildOverlayChart(context, false);
            }

            /// <summary>
            /// Follows the same biE comparison as CalcBiMatchKind, but feeds BuildOverlayChart.
            /// </summary>
            internal ChartSettings CalcBnMatchKind(EvaluationContext context)
            {
                return ShapeBuilder2.BuildOverlayChart(context, context.Code == Resources.Strings.biE());
            }

            /// <summary>
            /// A value of 20 gives 1.45 * 20 + 8 = 37.
            /// </summary>
            internal double ScaleBa145(double value)
            {
                return 1.45 * value + 8.0;
            }

            internal double ScaleBB055(double value)
            {
                return 0.55 * value + 6.0;
            }

            internal double Identity22(double value)
            {
                return value;
            }

            /// <summary>
            /// A matching kind is scaled to 85 percent, so a value of 200 gives 170. Other kinds
            /// return the value unchanged.
            /// </summary>
            internal double CalcBOLimited(EvaluationContext context)
            {
                if (!ShapeBuilder2.IsKindMatch(context))
                {
                    return context.Value;
                }

                return 0.85 * context.Value;
            }

            /// <summary>
            /// Forwards to ShapeBuilder2.RoundToTenth with no scaling of its own.
            /// </summary>
            internal double ApplyGlobalRound(double value)
            {
                return ShapeBuilder2.RoundToTenth(value);
            }

            /// <summary>
            /// Weight is used only when it is strictly positive. Zero, negative and NaN weights all
            /// fall back to Value, so weight 0 with value 12 returns 12.
            /// </summary>
            internal double CalcBoPositive(EvaluationContext context)
            {
                if (!(context.Weight > 0.0))
                {
                    return context.Value;
                }

                return context.Weight;
            }

            /// <summary>
            /// Returns the context value with no change.
            /// </summary>
            internal double CalcBPLevel(EvaluationContext context)
            {
                return context.Value;
            }

            internal double ScaleBc17(double value)
            {
                return 1.7 * value + 10.0;
            }

            internal double ScaleBD19(double value)
            {
                return 1.9 * value + 25.0;
            }

            internal double ScaleBd09(double value)
            {
                return 0.9 * value + 12.0;
            }

            internal double ScaleBE32(double value)
            {
                return 3.2 * value + 45.0;
            }

            internal double ScaleBe22b(double value)
            {
                return 2.2 * value + 25.0;
            }

            internal double ScaleBF025(double value)
            {
                return 0.25 * value + 8.0;
            }

            /// <summary>
            /// The floor of 6 applies whenever 0.25 * value + 4 would fall below it, that is for
            /// values under 8. A value of 4 gives 5, which is raised to 6, while a value of 20
            /// gives 9. ClampScaleBJ is identical.
            /// </summary>
            internal double ClampScaleBf(double value)
            {
                return Math.Max(6.0, 0.25 * value + 4.0);
            }

            internal double ScaleBG19(double value)
            {
                return 1.9 * value + 12.0;
            }

            internal double ScaleBg15(double value)
            {
                return 1.5 * value + 22.0;
            }

            internal double ScaleBH1(double value)
            {
                return 1.0 * value + 14.0;
            }

            internal double ScaleBh26(double value)
            {
                return 2.6 * value + 40.0;
            }

            internal double ScaleBI2(double value)
            {
                return 2.0 * value + 30.0;
            }

            /// <summary>
            /// Same as ScaleBF025, with no lower bound, so a value of 0 gives 8.
            /// </summary>
            internal double ScaleBi025(double value)
            {
                return 0.25 * value + 8.0;
            }

            internal double ClampScaleBJ(double value)
            {
                return Math.Max(6.0, 0.25 * value + 4.0);
            }

            internal double ScaleBj16(double value)
            {
                return 1.6 * value + 10.0;
            }

            internal double ScaleBK11(double value)
            {
                return 1.1 * value + 15.0;
            }

            internal double ScaleBk06(double value)
            {
                return 0.6 * value + 8.0;
            }

            internal double ScaleBL3(double value)
            {
                return 3.0 * value + 40.0;
            }

            internal double ScaleBl035(double value)
            {
                return 0.35 * value + 8.0;
            }

            /// <summary>
            /// The smallest slope among these maps. A value of 100 gives 0.06 * 100 + 3 = 9.
            /// </summary>
            internal double ScaleBM006(double value)
            {
                return 0.06 * value + 3.0;
            }

            internal double ScaleBm125(double value)
            {
                return 1.25 * value + 4.0;
            }

            internal double ScaleBN135(double value)
            {
                return 1.35 * value + 6.0;
            }

            internal double ScaleBn08(double value)
            {
                return 0.8 * value + 8.0;
            }

            /// <summary>
            /// Passes 90 to BuildAngledBracket. CalcBrFirst90 has the same body, and CalcBQSecond45
            /// and CalcBSSecond45 pass 45.
            /// </summary>
            internal ChartSettings CalcBpFirst90(EvaluationContext context)
            {
                return ShapeBuilder2.BuildAngledBracket(context, 90d);
            }

            /// <summary>
            /// Matches ScaleBp135 and the other 1.35 * value + 6 maps. A value of 10 gives 19.5.
            /// </summary>
            internal double ScaleBO135(double value)
            {
                return 1.35 * value + 6.0;
            }

            /// <summary>
            /// A value of 10 gives 0.8 * 10 + 8 = 16.
            /// </summary>
            internal double ScaleBo08(double value)
            {
                return 0.8 * value + 8.0;
            }

            internal ChartSettings CalcBQSecond45(EvaluationContext context)
            {
                return ShapeBuilder2.BuildAngledBracket(context, 45d);
            }

            internal double ScaleBP13(double value)
            {
                return 1.3 * value + 12.0;
            }

            internal double ScaleBp135(double value)
            {
                return 1.35 * value + 6.0;
            }

            internal double ScaleBQ08(double value)
            {
                return 0.8 * value + 8.0;
            }

            /// <summary>
            /// There are three tiers, each list extending the shorter one in the same order. A
            /// matching kind gets five labels, a non-matching context whose Type equals Bme gets
            /// three, and any other context gets two.
            /// </summary>
            internal string[] SelectBqLabels(EvaluationContext context)
            {
                if (!ShapeBuilder2.IsKindMatch(context))
                {
                    if (!(context.Type == Resources.Strings.Bme()))
                    {
                        return new[]{Resources.Strings.asr(), Resources.Strings.BUI()};
                    }

                    return new[]{Resources.Strings.asr(), Resources.Strings.BUI(), Resources.Strings.bAQ()};
                }

                return new[]{Resources.Strings.asr(), Resources.Strings.BUI(), Resources.Strings.bAQ(), Resources.Strings.baR(), Resources.Strings.bAr()};
            }

            internal double ScaleBq135(double value)
            {
                return 1.35 * value + 6.0;
            }

            /// <summary>
            /// Scales by 1.8 and adds 10, multiplies by 0.4, then rounds through RoundToTenth. A
            /// value of 10 gives 28, then 11.2 before rounding.
            /// </summary>
            internal double ScaleBR_Rounded(double value)
            {
                return ShapeBuilder2.RoundToTenth(0.4 * (1.8 * value + 10.0));
            }

            /// <summary>
            /// Accepts every context without reading it.
            /// </summary>
            internal bool IsAlwaysTrue(EvaluationContext context)
            {
                return true;
            }

            /// <summary>
            /// Returns Prefix as the name.
            /// </summary>
            internal string GetName(UnitCatalog unit)
            {
                return unit.Prefix;
            }

            /// <summary>
            /// Groups from Enumerable.GroupBy are never empty and keep source order, so this
            /// returns the last item with that key in the original sequence.
            /// </summary>
            internal UnitCatalog LastItemOfGroup(IGrouping<string, UnitCatalog> group)
            {
                return group.Last();
            }

            /// <summary>
            /// Returns Thickness, the same value stored under ThicknessKey by
            /// BuildPayloadDictionary.
            /// </summary>
            internal double GetReadingValue(Sheet sheet)
            {
                return sheet.Thickness;
            }

            /// <summary>
            /// Builds a four-entry map: the thickness, Overrides and Labels copied into new
            /// dictionaries, and Items turned into an array of maps through ComponentToMap. The key
            /// and value selectors are created on the first call and stored in fields. The field's
            /// Func type decides which GetKeyOfBoolEntry or GetBoolEntryAsNumber overload is bound.
            /// </summary>
            internal object BuildPayloadDictionary(Sheet sheet)
            {
                return new Dictionary<string, object>{[Resources.Strings.ThicknessKey()] = sheet.Thickness, [Resources.Strings.OverridesKey()] = sheet.Overrides.ToDictionary(DoubleEntryKeySelector ?? (DoubleEntryKeySelector = new Func<KeyValuePair<string, double?>, string>(Instance.GetKeyOfBoolEntry)), DoubleEntryValueSelector ?? (DoubleEntryValueSelector = new Func<KeyValuePair<string, double?>, object>(Instance.GetBoolEntryAsNumber))), [Resources.Strings.LabelsKey()] = sheet.Labels.ToDictionary(GetKeyOfBoolEntryFunc ?? (GetKeyOfBoolEntryFunc = new Func<KeyValuePair<string, string>, string>(Instance.GetKeyOfBoolEntry)), GetBoolEntryAsNumberFunc ?? (GetBoolEntryAsNumberFunc = new Func<KeyValuePair<string, string>, object>(Instance.GetBoolEntryAsNumber))), [Resources.Strings.ItemsKey()] = sheet.Items.Select(CachedFilters.kkp ?? (CachedFilters.kkp = new Func<UnitCatalog, Dictionary<string, object>>(ShapeBuilder2.ComponentToMap))).ToArray()};
            }

            /// <summary>
            /// These GetKeyOfBoolEntry and GetBoolEntryAsNumber overloads differ only in the
            /// KeyValuePair value type. The compiler picks one by the delegate or argument type.
            /// </summary>
            internal string GetKeyOfBoolEntry(KeyValuePair<string, double?> entry)
            {
                return entry.Key;
            }

            /// <summary>
            /// Boxing a double? that has no value produces a null reference, so an empty override
            /// is stored as null in the resulting map.
            /// </summary>
            internal object GetBoolEntryAsNumber(KeyValuePair<string, double?> entry)
            {
                return entry.Value;
            }

            /// <summary>
            /// String-valued pair. The value is returned as object without change.
            /// </summary>
            internal string GetKeyOfBoolEntry(KeyValuePair<string, string> entry)
            {
                return entry.Key;
            }

            internal object GetBoolEntryAsNumber(KeyValuePair<string, string> entry)
            {
                return entry.Value;
            }

            /// <summary>
            /// IsNotNullItemAlt has the same body, and both are reference null checks.
            /// </summary>
            internal bool IsNotNullItem(UnitCatalog unit)
            {
                return unit != null;
            }

            internal bool IsNotNullItemAlt(UnitCatalog unit)
            {
                return unit != null;
            }

            /// <summary>
            /// Returns Template, not Id; GetItemCode is the accessor for Id.
            /// </summary>
            internal string GetItemName(ColumnFormula formula)
            {
                return formula.Template;
            }

            /// <summary>
            /// Culture-sensitive test for the cnX prefix alone.
            /// </summary>
            internal bool StartsWithSuffixN(string text)
            {
                return text.StartsWith(Resources.Strings.cnX());
            }

            /// <summary>
            /// Rejects only text exactly equal to Bqo, and null passes.
            /// </summary>
            internal bool IsNotExcludedValue(string text)
            {
                return text != Resources.Strings.Bqo();
            }

            /// <summary>
            /// Accepts text beginning with either cnx or cnX, testing cnx first. Any text accepted
            /// by StartsWithSuffixN is therefore also accepted here.
            /// </summary>
            internal bool StartsWithEither2(string text)
            {
                if (!text.StartsWith(Resources.Strings.cnx()))
                {
                    return text.StartsWith(Resources.Strings.cnX());
                }

                return true;
            }

            internal string GetItemCode(ColumnFormula formula)
            {
                return formula.Id;
            }

            /// <summary>
            /// Non-nullable double values are boxed as they are, so no null can appear in this
            /// case.
            /// </summary>
            internal string GetKeyOfBoolEntry(KeyValuePair<string, double> entry)
            {
                return entry.Key;
            }

            internal object GetBoolEntryAsNumber(KeyValuePair<string, double> entry)
            {
                return entry.Value;
            }

            /// <summary>
            /// Same key/value projection as the string overloads above, under separate names.
            /// </summary>
            internal string GetKeyOfStringEntryB(KeyValuePair<string, string> entry)
            {
                return entry.Key;
            }

            internal object GetValueOfStringEntryB(KeyValuePair<string, string> entry)
            {
                return entry.Value;
            }

            internal string GetKeyOfBoolEntry(KeyValuePair<string, bool> entry)
            {
                return entry.Key;
            }

            /// <summary>
            /// Turns a boolean into a boxed double, so true is stored as 1.0 and false as 0.0, not
            /// as a bool.
            /// </summary>
            internal object GetBoolEntryAsNumber(KeyValuePair<string, bool> entry)
            {
                return entry.Value ? 1.0 : 0.0;
            }

            /// <summary>
            /// All three conditions must hold: Footer equals asr, IsEnabled is false, and
            /// Description is non-empty. An empty description gives false.
            /// </summary>
            internal bool IsUnitMatch(DisplayOptions options)
            {
                if (options.Footer == Resources.Strings.asr() && !options.IsEnabled)
                {
                    return options.Description.Length > 0;
                }

                return false;
            }

            /// <summary>
            /// These four accessors read only Item1 and Item3 of the tuple. For (2, 5, 3) they
            /// return 2, 3, 4 and 6, and Item2 is never used.
            /// </summary>
            internal double GetFirstTupleItem((double, double, double) tuple)
            {
                return tuple.Item1;
            }

            internal double GetThirdTupleItem((double, double, double) tuple)
            {
                return tuple.Item3;
            }

            internal double SquareFirstTupleItem((double, double, double) tuple)
            {
                return tuple.Item1 * tuple.Item1;
            }

            internal double ProductFirstThirdTupleItems((double, double, double) tuple)
            {
                return tuple.Item1 * tuple.Item3;
            }

            /// <summary>
            /// Only void sectors are tested, the reverse of IsPrefixedLabel, which considers only
            /// non-void ones. A non-void sector returns false without Key being read.
            /// </summary>
            internal bool IsSuffixedCategory(SectorConfig sector)
            {
                if (sector.IsVoid)
                {
                    return sector.Key.EndsWith(Resources.Strings.bdR());
                }

                return false;
            }

            /// <summary>
            /// Drops the last five characters, so "ABCDEFGH" becomes "ABC". A key shorter than five
            /// characters gives a negative length, and Substring throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            internal string TrimLastFiveChars(SectorConfig sector)
            {
                return sector.Key.Substring(0, sector.Key.Length - 5);
            }

            /// <summary>
            /// True only when the panel is neither locked nor void. A locked panel returns false
            /// without IsVoid being read.
            /// </summary>
            internal bool IsNotFlaggedSegment(Panel2 panel)
            {
                if (!panel.IsLocked)
                {
                    return !panel.IsVoid;
                }

                return false;
            }

            /// <summary>
            /// The getters starting with GetD read BoxMax and those starting with GetTot read
            /// BoxMin, on X, Y and Z in turn, whatever their Lower, Upper or Base suffix says.
            /// </summary>
            internal double GetDLowerValue(Panel2 panel)
            {
                return panel.BoxMax.X;
            }

            internal double GetTotLowerValue(Panel2 panel)
            {
                return panel.BoxMin.X;
            }

            internal double GetDUpperValue(Panel2 panel)
            {
                return panel.BoxMax.Y;
            }

            internal double GetTotUpperValue(Panel2 panel)
            {
                return panel.BoxMin.Y;
            }

            internal double GetDBase(Panel2 panel)
            {
                return panel.BoxMax.Z;
            }

            internal double GetTotBase(Panel2 panel)
            {
                return panel.BoxMin.Z;
            }

            /// <summary>
            /// Reads only the first two elements; a shorter array throws IndexOutOfRangeException
            /// and extra elements are dropped. Math.Round defaults to rounding halves to even, so
            /// 0.125 becomes 0.12.
            /// </summary>
            internal double[] RoundPairToTwoDecimals(double[] values)
            {
                return new[]{Math.Round(values[0], 2), Math.Round(values[1], 2)};
            }

            internal double ScaleBr125(double value)
            {
                return 1.25 * value + 4.0;
            }

            internal double ScaleBS135(double value)
            {
                return 1.35 * value + 6.0;
            }

            internal double ScaleBs08(double value)
            {
                return 0.8 * value + 8.0;
            }

            internal ChartSettings CalcBrFirst90(EvaluationContext context)
            {
                return ShapeBuilder2.BuildAngledBracket(context, 90d);
            }

            internal double ScaleBT135(double value)
            {
                return 1.35 * value + 6.0;
            }

            internal double ScaleBt08(double value)
            {
                return 0.8 * value + 8.0;
            }

            internal ChartSettings CalcBSSecond45(EvaluationContext context)
            {
                return ShapeBuilder2.BuildAngledBracket(context, 45d);
            }

            internal double ScaleBU13(double value)
            {
                return 1.3 * value + 12.0;
            }

            internal double ScaleBu135(double value)
            {
                return 1.35 * value + 6.0;
            }

            internal double ScaleBV08(double value)
            {
                return 0.8 * value + 8.0;
            }

            internal double ScaleBv13(double value)
            {
                return 1.3 * value + 12.0;
            }

            internal double ScaleBW135(double value)
            {
                return 1.35 * value + 6.0;
            }

            internal double ScaleBw08(double value)
            {
                return 0.8 * value + 8.0;
            }

            /// <summary>
            /// Rounds 1.3 * value + 12 through RoundToTenth. ScaleBsFromLevel below computes the
            /// same formula from context.Value without rounding; a value of 10 gives 25 in both.
            /// </summary>
            internal double ClampScaleBX(double value)
            {
                return ShapeBuilder2.RoundToTenth(1.3 * value + 12.0);
            }

            internal double ScaleBsFromLevel(EvaluationContext context)
            {
                return 1.3 * context.Value + 12.0;
            }

            internal double ScaleBx135(double value)
            {
                return 1.35 * value + 6.0;
            }

            /// <summary>
            /// A non-matching kind gets the single asr label. A matching kind gets four labels,
            /// starting with that same asr.
            /// </summary>
            internal string[] SelectBTLabels(EvaluationContext context)
            {
                if (!ShapeBuilder2.IsKindMatch(context))
                {
                    return new[]{Resources.Strings.asr()};
                }

                return new[]{Resources.Strings.asr(), Resources.Strings.baR(), Resources.Strings.bAr(), Resources.Strings.bKl()};
            }

            internal double ScaleBY135(double value)
            {
                return 1.35 * value + 6.0;
            }

            internal double ScaleBy135(double value)
            {
                return 1.35 * value + 6.0;
            }

            /// <summary>
            /// Has the same shape as ScaleBR_Rounded, with 0.35 in place of 0.4. A value of 10
            /// gives 28, then 9.8, before rounding.
            /// </summary>
            internal double ClampScaleBZ(double value)
            {
                return ShapeBuilder2.RoundToTenth(0.35 * (1.8 * value + 10.0));
            }
        }
    }
}
