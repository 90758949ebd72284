/*
 * Supplies the small functions that ShapeBuilder2's nested CachedDelegates class hands out as
 * delegates. They fall into five groups: linear rate curves of one double, fee formulas that read
 * Value, Weight and Code from an EvaluationContext, tag arrays built from Resources.Strings
 * entries, yes/no filters, and plan builders that forward to ShapeBuilder2 builders. Many fee
 * methods expand to the same line as a nearby rate method once context.Value is put in, so the
 * per-item and per-value forms of a curve agree unless an extra term is added. The only state this
 * code writes is the set of cached delegate fields that BundleSetOf222 fills lazily from Instance,
 * and every tags method returns a newly built array on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Charting;

internal static partial class ShapeBuilder2
{
	private sealed partial class CachedDelegates
	{
		/// <summary>
		/// Ignores the context and builds a new two-element array on each call, so a caller may
		/// change the result without affecting later calls; the other fixed-tag methods below
		/// behave the same way.
		/// </summary>
		internal string[] TagsOf01(EvaluationContext context)
		{
			return new string[2] { Resources.Strings.asr(), Resources.Strings.baR() };
		}

		/// <summary>
		/// Same line as the non-bjy branch of FeeOf03, but the result goes through RoundToTenth;
		/// value 10 gives 19 before rounding.
		/// </summary>
		internal double RateOf02(double value)
		{
			return ShapeBuilder2.RoundToTenth(0.9 * value + 10.0);
		}

		internal double FeeOf03(EvaluationContext context)
		{
			// Uses string equality, so any Code other than bjy, including null, takes the
			// 0.9*Value + 10 branch; Value 10 gives 19 there and 1.6*10 + 14 = 30 when Code equals
			// bjy.
			if (!(context.Code == Resources.Strings.bjy()))
			{
				return 0.9 * context.Value + 10.0;
			}
			return 1.6 * context.Value + 14.0;
		}

		/// <summary>
		/// Identity curve: returns its argument unchanged, including NaN and infinities; RateOf253,
		/// RateOf268 and RateOf281 do the same.
		/// </summary>
		internal double RateOf04(double value)
		{
			return value;
		}

		/// <summary>
		/// The 1.35*value + 6 line recurs in RateOf10, 18, 23, 29, 38 and 40; value 10 gives 19.5.
		/// </summary>
		internal double RateOf05(double value)
		{
			return 1.35 * value + 6.0;
		}

		/// <summary>
		/// Rounded counterpart of the 0.5*value + 6 line in RateOf14 and RateOf27; value 7 gives
		/// 9.5 before RoundToTenth.
		/// </summary>
		internal double RateOf06(double value)
		{
			return ShapeBuilder2.RoundToTenth(0.5 * value + 6.0);
		}

		internal double FeeOf07(EvaluationContext context)
		{
			// Takes Weight only when it is strictly positive and otherwise Value, so a zero,
			// negative or NaN Weight falls back because the comparison is false. The factors
			// reduce to 0.4*x + 6: Weight 0 and Value 10 give 10, while Weight 20 gives 14.
			return 0.8 * ((context.Weight > 0.0) ? context.Weight : context.Value) * 0.5 + 6.0;
		}

		internal string[] TagsOf08(EvaluationContext context)
		{
			// baR is always first; bAr is appended only when IsKindMatch holds, giving one or two
			// entries.
			if (!ShapeBuilder2.IsKindMatch(context))
			{
				return new string[1] { Resources.Strings.baR() };
			}
			return new string[2] { Resources.Strings.baR(), Resources.Strings.bAr() };
		}

		internal double RateOf09(double value)
		{
			return 0.9 * value + 14.0;
		}

		internal double RateOf10(double value)
		{
			return 1.35 * value + 6.0;
		}

		internal double RateOf11(double value)
		{
			return 0.55 * value + 6.0;
		}

		internal string[] TagsOf12(EvaluationContext context)
		{
			return new string[2] { Resources.Strings.asr(), Resources.Strings.CbV() };
		}

		internal double RateOf13(double value)
		{
			return 1.05 * value + 2.0;
		}

		internal double RateOf14(double value)
		{
			return 0.5 * value + 6.0;
		}

		internal double RateOf15(double value)
		{
			return 1.4 * value + 8.0;
		}

		internal double RateOf16(double value)
		{
			return 0.8 * value;
		}

		/// <summary>
		/// Follows the TagsOf08 pattern: asr and bNd always lead, and baR then bAr are added only
		/// when IsKindMatch holds, giving two or four entries.
		/// </summary>
		internal string[] TagsOf17(EvaluationContext context)
		{
			if (!ShapeBuilder2.IsKindMatch(context))
			{
				return new string[2] { Resources.Strings.asr(), Resources.Strings.bNd() };
			}
			return new string[4]
			{
				Resources.Strings.asr(),
				Resources.Strings.bNd(),
				Resources.Strings.baR(),
				Resources.Strings.bAr()
			};
		}

		internal double RateOf18(double value)
		{
			return 1.35 * value + 6.0;
		}

		internal double RateOf19(double value)
		{
			return 1.9 * value + 14.0;
		}

		internal double RateOf20(double value)
		{
			return 0.7 * value + 8.0;
		}

		/// <summary>
		/// 0.3*(2.4*value + 20) simplifies to 0.72*value + 6, which is 30 percent of the RateOf31
		/// curve, before rounding; value 10 gives 13.2.
		/// </summary>
		internal double RateOf21(double value)
		{
			return ShapeBuilder2.RoundToTenth(0.3 * (2.4 * value + 20.0));
		}

		internal string[] TagsOf22(EvaluationContext context)
		{
			return new string[2] { Resources.Strings.baR(), Resources.Strings.bAr() };
		}

		internal double RateOf23(double value)
		{
			return 1.35 * value + 6.0;
		}

		internal double RateOf24(double value)
		{
			return 0.6 * value + 8.0;
		}

		internal double RateOf25(double value)
		{
			return 1.5 * value + 8.0;
		}

		internal double RateOf26(double value)
		{
			return 1.05 * value + 2.0;
		}

		internal double RateOf27(double value)
		{
			return 0.5 * value + 6.0;
		}

		internal string[] TagsOf28(EvaluationContext context)
		{
			return new string[2] { Resources.Strings.baR(), Resources.Strings.bAr() };
		}

		internal double RateOf29(double value)
		{
			return 1.35 * value + 6.0;
		}

		internal double RateOf30(double value)
		{
			return 0.6 * value + 8.0;
		}

		internal double RateOf31(double value)
		{
			return 2.4 * value + 20.0;
		}

		internal double RateOf32(double value)
		{
			return 0.15 * value + 3.0;
		}

		internal double RateOf33(double value)
		{
			return 0.6 * value + 6.0;
		}

		internal double RateOf34(double value)
		{
			return 2.2 * value + 16.0;
		}

		internal double RateOf35(double value)
		{
			return 0.4 * value + 6.0;
		}

		/// <summary>
		/// Returns the source's Name as it stands, so a null Name is passed through.
		/// </summary>
		internal string LabelOf36(LabelSource source)
		{
			return source.Name;
		}

		internal string[] TagsOf37(EvaluationContext context)
		{
			return new string[2] { Resources.Strings.baR(), Resources.Strings.bAr() };
		}

		internal double RateOf38(double value)
		{
			return 1.35 * value + 6.0;
		}

		internal double RateOf39(double value)
		{
			return 0.7 * value + 8.0;
		}

		internal double RateOf40(double value)
		{
			return 1.35 * value + 6.0;
		}

		internal double RateOf41(double value)
		{
			return ShapeBuilder2.RoundToTenth(value);
		}

		/// <summary>
		/// Returns Weight when it is above zero and otherwise Value, with no scaling, unlike
		/// FeeOf07 and FeeOf45; Weight -1 with Value 8 gives 8.
		/// </summary>
		internal double FeeOf42(EvaluationContext context)
		{
			if (!(context.Weight > 0.0))
			{
				return context.Value;
			}
			return context.Weight;
		}

		/// <summary>
		/// Passes exactly the contexts for which HasTierFlag is false.
		/// </summary>
		internal bool QualifiesOf43(EvaluationContext context)
		{
			return !ShapeBuilder2.HasTierFlag(context);
		}

		/// <summary>
		/// Rounded form of the line FeeOf45 applies to its Weight-or-Value amount; value 4 gives
		/// 6.2 before rounding.
		/// </summary>
		internal double RateOf44(double value)
		{
			return ShapeBuilder2.RoundToTenth(1.05 * value + 2.0);
		}

		internal double FeeOf45(EvaluationContext context)
		{
			// Weight 4 gives 1.05*4 + 2 = 6.2; Weight 0 with Value 10 gives 12.5, because a
			// non-positive Weight falls back to Value.
			return 1.05 * ((context.Weight > 0.0) ? context.Weight : context.Value) + 2.0;
		}

		internal double RateOf46(double value)
		{
			return 0.8 * value;
		}

		internal double RateOf47(double value)
		{
			return ShapeBuilder2.RoundToTenth(value);
		}

		/// <summary>
		/// A kind match scales the chosen amount by 0.85 instead of 1.0: Weight 20 gives 17 when
		/// IsKindMatch holds and 20 otherwise, and with Weight 0 the Value is used instead.
		/// </summary>
		internal double FeeOf48(EvaluationContext context)
		{
			return (ShapeBuilder2.IsKindMatch(context) ? 0.85 : 1.0) * ((context.Weight > 0.0) ? context.Weight : context.Value);
		}

		/// <summary>
		/// Passes only the contexts that IsSpecialKind rejects.
		/// </summary>
		internal bool QualifiesOf49(EvaluationContext context)
		{
			return !ShapeBuilder2.IsSpecialKind(context);
		}

		internal string[] TagsOf50(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bbH() };
		}

		/// <summary>
		/// Takes the larger of the RateOf52 line (2.6*Value + 20) and 2.8 times ComputeAdjusted of
		/// ResolveAmount. When Code equals Cgv the second term is 0 and neither ResolveAmount nor
		/// ComputeAdjusted is called, so Value 10 gives Max(46, 0) = 46.
		/// </summary>
		internal double FeeOf51(EvaluationContext context)
		{
			return Math.Max(2.6 * context.Value + 20.0, (context.Code == Resources.Strings.Cgv()) ? 0.0 : (2.8 * ShapeBuilder2.ComputeAdjusted(ShapeBuilder2.ResolveAmount(context))));
		}

		internal double RateOf52(double value)
		{
			return 2.6 * value + 20.0;
		}

		internal double RateOf53(double value)
		{
			return 2.8 * value + 45.0;
		}

		internal double RateOf54(double value)
		{
			return 0.04 * value + 3.0;
		}

		internal double RateOf55(double value)
		{
			return 0.5 * value + 25.0;
		}

		/// <summary>
		/// Same line as RateOf57, applied to context.Value; Value 10 gives 21.
		/// </summary>
		internal double FeeOf56(EvaluationContext context)
		{
			return 0.6 * context.Value + 15.0;
		}

		internal double RateOf57(double value)
		{
			return 0.6 * value + 15.0;
		}

		/// <summary>
		/// Works out to 2.8*Value + 45 minus half the resolved amount minus a flat 20; Value 10
		/// with an amount of 20 gives 28 + 45 - 10 - 20 = 43.
		/// </summary>
		internal double FeeOf58(EvaluationContext context)
		{
			return 2.8 * context.Value + 45.0 - 0.5 * ShapeBuilder2.ResolveAmount(context) - 20.0;
		}

		internal double RateOf59(double value)
		{
			return 2.3 * value + 25.0;
		}

		internal double RateOf60(double value)
		{
			return 0.6 * value + 10.0;
		}

		internal string[] TagsOf61(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf62(double value)
		{
			return 3.0 * value + 100.0;
		}

		internal double RateOf63(double value)
		{
			return 3.5 * value + 100.0;
		}

		internal double RateOf64(double value)
		{
			return 3.0 * value + 250.0;
		}

		internal double RateOf65(double value)
		{
			return 3.0 * value + 250.0;
		}

		internal double RateOf66(double value)
		{
			return 4.0 * value + 150.0;
		}

		/// <summary>
		/// Special kinds use the 4*Value + 150 line of RateOf66 and other kinds the 3.5*Value + 100
		/// line of RateOf63. Half of that plus 0.4*Value gives 2.4*Value + 75 or 2.15*Value + 50,
		/// so Value 10 gives 99 or 71.5.
		/// </summary>
		internal double FeeOf67(EvaluationContext context)
		{
			return 0.5 * (ShapeBuilder2.IsSpecialKind(context) ? (4.0 * context.Value + 150.0) : (3.5 * context.Value + 100.0)) + 0.4 * context.Value;
		}

		/// <summary>
		/// FeeOf67 plus 0.3*Value + 20: Value 10 gives 122 for a special kind and 94.5 otherwise.
		/// </summary>
		internal double FeeOf68(EvaluationContext context)
		{
			return 0.5 * (ShapeBuilder2.IsSpecialKind(context) ? (4.0 * context.Value + 150.0) : (3.5 * context.Value + 100.0)) + 0.4 * context.Value + 0.3 * context.Value + 20.0;
		}

		/// <summary>
		/// Special kinds go to BuildSection and all others to BuildDiagram2; PlanOf78 makes the
		/// same choice.
		/// </summary>
		internal ChartSettings PlanOf69(EvaluationContext context)
		{
			if (!ShapeBuilder2.IsSpecialKind(context))
			{
				return ShapeBuilder2.BuildDiagram2(context);
			}
			return ShapeBuilder2.BuildSection(context);
		}

		internal string[] TagsOf70(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf71(double value)
		{
			return 2.5 * value + 150.0;
		}

		internal double RateOf72(double value)
		{
			return 3.0 * value + 300.0;
		}

		internal double RateOf73(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf74(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf75(double value)
		{
			return 4.0 * value + 300.0;
		}

		/// <summary>
		/// Special kinds add 0.4*Value + 60 on top of 0.6*Value + 30, so Value 10 gives 100 for a
		/// special kind and 36 otherwise.
		/// </summary>
		internal double FeeOf76(EvaluationContext context)
		{
			return 0.6 * context.Value + 30.0 + (ShapeBuilder2.IsSpecialKind(context) ? (0.4 * context.Value + 60.0) : 0.0);
		}

		/// <summary>
		/// FeeOf76 plus 0.1*Value + 10: Value 10 gives 111 for a special kind and 47 otherwise.
		/// </summary>
		internal double FeeOf77(EvaluationContext context)
		{
			return 0.6 * context.Value + 30.0 + (ShapeBuilder2.IsSpecialKind(context) ? (0.4 * context.Value + 60.0) : 0.0) + 0.1 * context.Value + 10.0;
		}

		internal ChartSettings PlanOf78(EvaluationContext context)
		{
			if (!ShapeBuilder2.IsSpecialKind(context))
			{
				return ShapeBuilder2.BuildDiagram2(context);
			}
			return ShapeBuilder2.BuildSection(context);
		}

		internal string[] TagsOf79(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf80(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf81(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf82(double value)
		{
			return 4.0 * value + 300.0;
		}

		/// <summary>
		/// The terms sum to Value + 80, so Value 10 gives 90.
		/// </summary>
		internal double FeeOf83(EvaluationContext context)
		{
			return 0.4 * context.Value + 60.0 + 0.6 * context.Value + 20.0;
		}

		/// <summary>
		/// FeeOf83 plus 0.1*Value + 10, which is 1.1*Value + 90; Value 10 gives 101.
		/// </summary>
		internal double FeeOf84(EvaluationContext context)
		{
			return 0.4 * context.Value + 60.0 + 0.6 * context.Value + 20.0 + 0.1 * context.Value + 10.0;
		}

		internal string[] TagsOf85(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bbH() };
		}

		internal double RateOf86(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf87(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf88(double value)
		{
			return 5.0 * value + 350.0;
		}

		/// <summary>
		/// The terms sum to 2.4*Value + 160, so Value 10 gives 184.
		/// </summary>
		internal double FeeOf89(EvaluationContext context)
		{
			return 0.4 * context.Value + 60.0 + 1.5 * context.Value + 100.0 + 0.5 * context.Value;
		}

		/// <summary>
		/// FeeOf89 plus 0.2*Value + 10, which is 2.6*Value + 170; Value 10 gives 196.
		/// </summary>
		internal double FeeOf90(EvaluationContext context)
		{
			return 0.4 * context.Value + 60.0 + 1.5 * context.Value + 100.0 + 0.5 * context.Value + 0.2 * context.Value + 10.0;
		}

		/// <summary>
		/// Same line as RateOf92, applied to context.Value.
		/// </summary>
		internal double FeeOf91(EvaluationContext context)
		{
			return 1.5 * context.Value + 100.0;
		}

		internal double RateOf92(double value)
		{
			return 1.5 * value + 100.0;
		}

		/// <summary>
		/// A Code equal to bie puts bAw first and any other Code puts BNQ first; BNP is second in
		/// both cases.
		/// </summary>
		internal string[] TagsOf93(EvaluationContext context)
		{
			if (!(context.Code == Resources.Strings.bie()))
			{
				return new string[2]
				{
					Resources.Strings.BNQ(),
					Resources.Strings.BNP()
				};
			}
			return new string[2]
			{
				Resources.Strings.bAw(),
				Resources.Strings.BNP()
			};
		}

		internal string[] TagsOf94(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bbH() };
		}

		/// <summary>
		/// RateOf97 computes the same rounded line; value 10 gives 86.
		/// </summary>
		internal double RateOf95(double value)
		{
			return ShapeBuilder2.RoundToTenth(1.6 * value + 70.0);
		}

		/// <summary>
		/// QualifiesOf96 and QualifiesOf98 are exact complements on Code == bie, so any context
		/// passes exactly one of them.
		/// </summary>
		internal bool QualifiesOf96(EvaluationContext context)
		{
			return context.Code != Resources.Strings.bie();
		}

		internal double RateOf97(double value)
		{
			return ShapeBuilder2.RoundToTenth(1.6 * value + 70.0);
		}

		internal bool QualifiesOf98(EvaluationContext context)
		{
			return context.Code == Resources.Strings.bie();
		}

		internal double RateOf99(double value)
		{
			return 0.8 * value + 40.0;
		}

		internal double RateOf100(double value)
		{
			return 0.04 * value + 3.0;
		}

		internal double RateOf101(double value)
		{
			return 0.6 * value + 20.0;
		}

		internal double RateOf102(double value)
		{
			return 0.5 * value + 25.0;
		}

		/// <summary>
		/// Rounded form of RateOf100's 0.04*value + 3; value 12 gives 3.48 before rounding.
		/// </summary>
		internal double RateOf103(double value)
		{
			return ShapeBuilder2.RoundToTenth(0.04 * value + 3.0);
		}

		/// <summary>
		/// Non-special kinds use the RateOf100 line and special kinds the RateOf105 line, so Value
		/// 10 gives 3.4 or 64.
		/// </summary>
		internal double FeeOf104(EvaluationContext context)
		{
			if (!ShapeBuilder2.IsSpecialKind(context))
			{
				return 0.04 * context.Value + 3.0;
			}
			return 0.4 * context.Value + 60.0;
		}

		internal double RateOf105(double value)
		{
			return 0.4 * value + 60.0;
		}

		internal double RateOf106(double value)
		{
			return 0.6 * value + 10.0;
		}

		/// <summary>
		/// IsSpecialKind picks both terms. A special kind gives 0.25*(4*Value + 150) + 0.4*Value +
		/// 60 = 1.4*Value + 97.5, and any other kind gives the RateOf108 line; Value 10 gives 111.5
		/// or 33.75.
		/// </summary>
		internal double FeeOf107(EvaluationContext context)
		{
			return 0.25 * (ShapeBuilder2.IsSpecialKind(context) ? (4.0 * context.Value + 150.0) : (3.5 * context.Value + 100.0)) + (ShapeBuilder2.IsSpecialKind(context) ? (0.4 * context.Value + 60.0) : 0.0);
		}

		internal double RateOf108(double value)
		{
			return 0.25 * (3.5 * value + 100.0);
		}

		internal double RateOf109(double value)
		{
			return 1.6 * value + 90.0;
		}

		internal double RateOf110(double value)
		{
			return 3.2 * value + 60.0;
		}

		internal double RateOf111(double value)
		{
			return 1.0 * value + 40.0;
		}

		internal double RateOf112(double value)
		{
			return 2.6 * value + 70.0;
		}

		internal double RateOf113(double value)
		{
			return 4.0 * value + 150.0;
		}

		internal double RateOf114(double value)
		{
			return 0.8 * value + 40.0;
		}

		internal double RateOf115(double value)
		{
			return 0.6 * value + 40.0;
		}

		internal double RateOf116(double value)
		{
			return 0.2 * value + 15.0;
		}

		internal string[] TagsOf117(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.bAw(),
				Resources.Strings.bBK(),
				Resources.Strings.CBj()
			};
		}

		internal double RateOf118(double value)
		{
			return 2.4 * value + 90.0;
		}

		internal double RateOf119(double value)
		{
			return 5.0 * value + 200.0;
		}

		internal double RateOf120(double value)
		{
			return 0.3 * value + 25.0;
		}

		internal double RateOf121(double value)
		{
			return 0.8 * value + 40.0;
		}

		internal double RateOf122(double value)
		{
			return 1.2 * value + 70.0;
		}

		internal double RateOf123(double value)
		{
			return 1.4 * value + 70.0;
		}

		/// <summary>
		/// GetDefaultKeys2's entries come first with bWr appended last; Concat keeps duplicates,
		/// and ToArray builds a new array each call.
		/// </summary>
		internal string[] TagsOf124(EvaluationContext context)
		{
			return Enumerable.ToArray(Enumerable.Concat(ShapeBuilder2.GetDefaultKeys2(context), (IEnumerable<string>)new string[1] { Resources.Strings.bWr() }));
		}

		internal double RateOf125(double value)
		{
			return 1.2 * value + 70.0;
		}

		internal double RateOf126(double value)
		{
			return 1.4 * value + 70.0;
		}

		internal double RateOf127(double value)
		{
			return 3.0 * value + 150.0;
		}

		internal double RateOf128(double value)
		{
			return 6.0 * value + 250.0;
		}

		/// <summary>
		/// As in TagsOf124, the default keys lead, followed by bWr, CDa and bwL in that order.
		/// </summary>
		internal string[] TagsOf129(EvaluationContext context)
		{
			return Enumerable.ToArray(Enumerable.Concat(ShapeBuilder2.GetDefaultKeys2(context), (IEnumerable<string>)new string[3]
			{
				Resources.Strings.bWr(),
				Resources.Strings.CDa(),
				Resources.Strings.bwL()
			}));
		}

		/// <summary>
		/// TagsOf293 returns these three entries in the same order plus CDR.
		/// </summary>
		internal string[] TagsOf130(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.BNQ(),
				Resources.Strings.BOk(),
				Resources.Strings.BNP()
			};
		}

		internal double RateOf131(double value)
		{
			return 2.0 * value + 50.0;
		}

		internal double RateOf132(double value)
		{
			return 1.6 * value + 40.0;
		}

		internal double RateOf133(double value)
		{
			return 2.4 * value + 60.0;
		}

		internal double RateOf134(double value)
		{
			return 0.8 * value + 12.0;
		}

		/// <summary>
		/// Passes exactly the contexts for which IsBridgeType is false.
		/// </summary>
		internal bool QualifiesOf135(EvaluationContext context)
		{
			return !ShapeBuilder2.IsBridgeType(context);
		}

		internal double RateOf136(double value)
		{
			return 0.6 * value + 20.0;
		}

		/// <summary>
		/// The floor of 1000 applies while 2.5*value + 600 is below 1000, that is for value below
		/// 160: value 100 gives 1000 and value 200 gives 1100.
		/// </summary>
		internal double RateOf137(double value)
		{
			return Math.Max(1000.0, 2.5 * value + 600.0);
		}

		internal double RateOf138(double value)
		{
			return 0.05 * value + 75.0;
		}

		internal double RateOf139(double value)
		{
			return 3.0 * value + 1100.0;
		}

		internal double RateOf140(double value)
		{
			return 0.05 * value + 145.0;
		}

		internal double RateOf141(double value)
		{
			return 0.05 * value + 145.0;
		}

		internal double RateOf142(double value)
		{
			return 0.5 * value + 550.0;
		}

		internal double RateOf143(double value)
		{
			return 2.0 * value + 300.0;
		}

		/// <summary>
		/// Same expression as RateOf145, evaluated at context.Value.
		/// </summary>
		internal double FeeOf144(EvaluationContext context)
		{
			return Math.Max(0.0, 0.5 * Math.Max(1000.0, 2.5 * context.Value + 600.0) - 0.5 * (0.5 * context.Value + 550.0) - (0.05 * context.Value + 75.0) - 30.0);
		}

		/// <summary>
		/// Combines RateOf137, RateOf142 and RateOf138: half the floored curve, minus half of
		/// 0.5*value + 550, minus 0.05*value + 75, minus 30. Below 160 this is 120 - 0.3*value and
		/// from 160 up it is 0.95*value - 80. For example, value 100 gives 500 - 300 - 80 - 30 = 90
		/// and value 200 gives 550 - 325 - 85 - 30 = 110.
		/// </summary>
		internal double RateOf145(double value)
		{
			return Math.Max(0.0, 0.5 * Math.Max(1000.0, 2.5 * value + 600.0) - 0.5 * (0.5 * value + 550.0) - (0.05 * value + 75.0) - 30.0);
		}

		/// <summary>
		/// Same line as RateOf147, applied to context.Value.
		/// </summary>
		internal double FeeOf146(EvaluationContext context)
		{
			return 0.1 * context.Value + 30.0;
		}

		internal double RateOf147(double value)
		{
			return 0.1 * value + 30.0;
		}

		/// <summary>
		/// The terms sum to 0.3*Value + 80, the RateOf149 line; Value 10 gives 83.
		/// </summary>
		internal double FeeOf148(EvaluationContext context)
		{
			return 0.1 * context.Value + 30.0 + 0.2 * context.Value + 50.0;
		}

		internal double RateOf149(double value)
		{
			return 0.3 * value + 80.0;
		}

		internal double RateOf150(double value)
		{
			return 0.6 * value + 50.0;
		}

		internal string[] TagsOf151(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.Cew() };
		}

		internal string[] TagsOf152(EvaluationContext context)
		{
			return new string[5]
			{
				Resources.Strings.BUI(),
				Resources.Strings.BNp(),
				Resources.Strings.bsu(),
				Resources.Strings.CDR(),
				Resources.Strings.bCl()
			};
		}

		internal string[] TagsOf153(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf154(double value)
		{
			return 8.0 * value + 700.0;
		}

		internal double RateOf155(double value)
		{
			return 8.0 * value + 500.0;
		}

		internal double RateOf156(double value)
		{
			return 16.0 * value + 1000.0;
		}

		internal double RateOf157(double value)
		{
			return 6.0 * value + 900.0;
		}

		internal double RateOf158(double value)
		{
			return 0.03 * value + 57.0;
		}

		internal double RateOf159(double value)
		{
			return 0.05 * value + 95.0;
		}

		internal double RateOf160(double value)
		{
			return 0.05 * value + 95.0;
		}

		/// <summary>
		/// RateOf157's 6*Value + 900 minus 0.3*Value + 250 gives 5.7*Value + 650, the RateOf162
		/// line; Value 10 gives 707.
		/// </summary>
		internal double FeeOf161(EvaluationContext context)
		{
			return 6.0 * context.Value + 900.0 - (0.3 * context.Value + 250.0);
		}

		internal double RateOf162(double value)
		{
			return 5.7 * value + 650.0;
		}

		/// <summary>
		/// FeeOf161 plus 50, which matches the RateOf164 line.
		/// </summary>
		internal double FeeOf163(EvaluationContext context)
		{
			return 6.0 * context.Value + 900.0 - (0.3 * context.Value + 250.0) + 50.0;
		}

		internal double RateOf164(double value)
		{
			return 5.7 * value + 700.0;
		}

		/// <summary>
		/// Passes the aHx resource string as the second argument of BuildFittingModel; PlanOf180,
		/// 187, 198, 211 and 221 differ only in that string.
		/// </summary>
		internal ChartSettings PlanOf165(EvaluationContext context)
		{
			return ShapeBuilder2.BuildFittingModel(context, Resources.Strings.aHx());
		}

		internal string[] TagsOf166(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf167(double value)
		{
			return 8.0 * value + 600.0;
		}

		internal double RateOf168(double value)
		{
			return 8.0 * value + 500.0;
		}

		internal double RateOf169(double value)
		{
			return 12.0 * value + 800.0;
		}

		internal double RateOf170(double value)
		{
			return 6.0 * value + 800.0;
		}

		internal double RateOf171(double value)
		{
			return 0.03 * value + 57.0;
		}

		internal double RateOf172(double value)
		{
			return 0.05 * value + 95.0;
		}

		internal double RateOf173(double value)
		{
			return 0.05 * value + 95.0;
		}

		internal double FeeOf174(EvaluationContext context)
		{
			return 2.0 * context.Value + 100.0;
		}

		internal double RateOf175(double value)
		{
			return 2.0 * value + 100.0;
		}

		/// <summary>
		/// RateOf170's 6*Value + 800 minus 0.3*Value + 250 gives 5.7*Value + 550, the RateOf177
		/// line.
		/// </summary>
		internal double FeeOf176(EvaluationContext context)
		{
			return 6.0 * context.Value + 800.0 - (0.3 * context.Value + 250.0);
		}

		internal double RateOf177(double value)
		{
			return 5.7 * value + 550.0;
		}

		/// <summary>
		/// FeeOf176 plus 50, which matches the RateOf179 line.
		/// </summary>
		internal double FeeOf178(EvaluationContext context)
		{
			return 6.0 * context.Value + 800.0 - (0.3 * context.Value + 250.0) + 50.0;
		}

		internal double RateOf179(double value)
		{
			return 5.7 * value + 600.0;
		}

		internal ChartSettings PlanOf180(EvaluationContext context)
		{
			return ShapeBuilder2.BuildFittingModel(context, Resources.Strings.zB());
		}

		internal string[] TagsOf181(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf182(double value)
		{
			return 10.0 * value + 1000.0;
		}

		internal double RateOf183(double value)
		{
			return 10.0 * value + 1500.0;
		}

		internal double RateOf184(double value)
		{
			return 0.03 * value + 57.0;
		}

		/// <summary>
		/// RateOf183's 10*Value + 1500 minus 0.5*Value + 250 gives 9.5*Value + 1250, the RateOf186
		/// line; Value 10 gives 1345.
		/// </summary>
		internal double FeeOf185(EvaluationContext context)
		{
			return 10.0 * context.Value + 1500.0 - (0.5 * context.Value + 250.0);
		}

		internal double RateOf186(double value)
		{
			return 9.5 * value + 1250.0;
		}

		internal ChartSettings PlanOf187(EvaluationContext context)
		{
			return ShapeBuilder2.BuildFittingModel(context, Resources.Strings.agq());
		}

		internal string[] TagsOf188(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf189(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf190(double value)
		{
			return 4.0 * value + 200.0;
		}

		internal double RateOf191(double value)
		{
			return 3.0 * value + 300.0;
		}

		internal double RateOf192(double value)
		{
			return 0.4 * value + 60.0;
		}

		internal double RateOf193(double value)
		{
			return 0.4 * value + 60.0;
		}

		/// <summary>
		/// RateOf192's 0.4*Value + 60 plus 0.6*Value + 20 gives Value + 80, the RateOf195 line.
		/// </summary>
		internal double FeeOf194(EvaluationContext context)
		{
			return 0.4 * context.Value + 60.0 + 0.6 * context.Value + 20.0;
		}

		internal double RateOf195(double value)
		{
			return value + 80.0;
		}

		/// <summary>
		/// FeeOf194 plus 0.3*Value + 30, giving 1.3*Value + 110, the RateOf197 line.
		/// </summary>
		internal double FeeOf196(EvaluationContext context)
		{
			return 0.4 * context.Value + 60.0 + 0.6 * context.Value + 20.0 + 0.3 * context.Value + 30.0;
		}

		internal double RateOf197(double value)
		{
			return 1.3 * value + 110.0;
		}

		internal ChartSettings PlanOf198(EvaluationContext context)
		{
			return ShapeBuilder2.BuildFittingModel(context, Resources.Strings.CFg());
		}

		internal string[] TagsOf199(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf200(double value)
		{
			return 10.0 * value + 300.0;
		}

		internal double RateOf201(double value)
		{
			return 5.0 * value + 300.0;
		}

		internal double RateOf202(double value)
		{
			return 6.0 * value + 500.0;
		}

		internal double RateOf203(double value)
		{
			return 0.4 * value + 60.0;
		}

		internal double RateOf204(double value)
		{
			return 0.4 * value + 60.0;
		}

		/// <summary>
		/// RateOf202's 6*Value + 500 minus 0.6*Value + 200 gives 5.4*Value + 300, the RateOf206
		/// line; Value 10 gives 354.
		/// </summary>
		internal double FeeOf205(EvaluationContext context)
		{
			return 6.0 * context.Value + 500.0 - (0.6 * context.Value + 200.0);
		}

		internal double RateOf206(double value)
		{
			return 5.4 * value + 300.0;
		}

		/// <summary>
		/// FeeOf205 plus 0.2*Value + 20, giving 5.6*Value + 320, the RateOf208 line.
		/// </summary>
		internal double FeeOf207(EvaluationContext context)
		{
			return 6.0 * context.Value + 500.0 - (0.6 * context.Value + 200.0) + 0.2 * context.Value + 20.0;
		}

		internal double RateOf208(double value)
		{
			return 5.6 * value + 320.0;
		}

		/// <summary>
		/// The terms sum to 1.9*Value + 160, the RateOf210 line; Value 10 gives 179.
		/// </summary>
		internal double FeeOf209(EvaluationContext context)
		{
			return 0.4 * context.Value + 60.0 + 1.5 * context.Value + 100.0;
		}

		internal double RateOf210(double value)
		{
			return 1.9 * value + 160.0;
		}

		internal ChartSettings PlanOf211(EvaluationContext context)
		{
			return ShapeBuilder2.BuildFittingModel(context, Resources.Strings.CFG());
		}

		internal string[] TagsOf212(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf213(double value)
		{
			return 3.0 * value + 200.0;
		}

		internal double RateOf214(double value)
		{
			return 4.0 * value + 300.0;
		}

		internal double RateOf215(double value)
		{
			return 0.04 * value + 4.0;
		}

		internal double RateOf216(double value)
		{
			return 0.04 * value + 4.0;
		}

		/// <summary>
		/// RateOf214's 4*Value + 300 minus 0.6*Value + 80 gives 3.4*Value + 220, the RateOf218
		/// line.
		/// </summary>
		internal double FeeOf217(EvaluationContext context)
		{
			return 4.0 * context.Value + 300.0 - (0.6 * context.Value + 80.0);
		}

		internal double RateOf218(double value)
		{
			return 3.4 * value + 220.0;
		}

		/// <summary>
		/// FeeOf217 plus 30, which matches the RateOf220 line.
		/// </summary>
		internal double FeeOf219(EvaluationContext context)
		{
			return 4.0 * context.Value + 300.0 - (0.6 * context.Value + 80.0) + 30.0;
		}

		internal double RateOf220(double value)
		{
			return 3.4 * value + 250.0;
		}

		internal ChartSettings PlanOf221(EvaluationContext context)
		{
			return ShapeBuilder2.BuildFittingModel(context, Resources.Strings.bCb());
		}

		/// <summary>
		/// Builds four columns, each pairing a per-item delegate over EvaluationContext with a
		/// per-value curve, along with resource strings passed to CreateColumn.
		/// </summary>
		internal ColumnFormula[] BundleSetOf222(Func<double, double> baseCurve)
		{
			// A new binder is made on every call and holds this call's baseCurve, so columns three
			// and four are tied to that curve while columns one and two are not.
			BundleBinder binder = new BundleBinder();
			binder.BaseCurve = baseCurve;
			// The first two columns take their delegates from the CachedCostByItem,
			// CachedCostByValue, CachedWeightByItem and CachedWeightByValue fields. Each field is
			// created from Instance the first time it is null and reused by every later call.
			return new ColumnFormula[4]
			{
				ShapeBuilder2.CreateColumn(Resources.Strings.bbs(), Resources.Strings.bbT(), CachedCostByItem ?? (CachedCostByItem = Instance.FeeOf223), CachedCostByValue ?? (CachedCostByValue = Instance.RateOf224), Resources.Strings.bbt()),
				ShapeBuilder2.CreateColumn(Resources.Strings.bbU(), Resources.Strings.bbu(), CachedWeightByItem ?? (CachedWeightByItem = Instance.FeeOf225), CachedWeightByValue ?? (CachedWeightByValue = Instance.RateOf226), Resources.Strings.q()),
				ShapeBuilder2.CreateColumn(Resources.Strings.bbV(), Resources.Strings.bbv(), binder.NetRate, binder.NetRateAt, Resources.Strings.bbW()),
				ShapeBuilder2.CreateColumn(Resources.Strings.bbw(), Resources.Strings.bbX(), binder.AdjustedNetRate, binder.StressedRate, Resources.Strings.bbx())
			};
		}

		/// <summary>
		/// The RateOf224 line on Value plus ReadScaledValue, so the item form exceeds the value
		/// form by exactly that reading; Value 10 with a reading of 5 gives 51.
		/// </summary>
		internal double FeeOf223(EvaluationContext context)
		{
			return 0.6 * context.Value + 40.0 + ShapeBuilder2.ReadScaledValue(context);
		}

		internal double RateOf224(double value)
		{
			return 0.6 * value + 40.0;
		}

		/// <summary>
		/// The RateOf226 line on Value plus ReadScaledValue; Value 10 with a reading of 5 gives 21.
		/// </summary>
		internal double FeeOf225(EvaluationContext context)
		{
			return 0.6 * context.Value + 10.0 + ShapeBuilder2.ReadScaledValue(context);
		}

		internal double RateOf226(double value)
		{
			return 0.6 * value + 10.0;
		}

		internal double RateOf227(double value)
		{
			return 8.0 * value + 600.0;
		}

		internal double RateOf228(double value)
		{
			return 10.0 * value + 1200.0;
		}

		internal double RateOf229(double value)
		{
			return 10.0 * value + 1500.0;
		}

		internal string[] TagsOf230(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf231(double value)
		{
			return 12.0 * value + 800.0;
		}

		internal double RateOf232(double value)
		{
			return 12.0 * value + 700.0;
		}

		internal double RateOf233(double value)
		{
			return 16.0 * value + 700.0;
		}

		internal double RateOf234(double value)
		{
			return 0.1 * value + 5.0;
		}

		internal double RateOf235(double value)
		{
			return 0.1 * value + 5.0;
		}

		internal double RateOf236(double value)
		{
			return 0.1 * value + 5.0;
		}

		/// <summary>
		/// Calls BuildBranchModel with false; PlanOf243 does the same, and PlanOf249 passes true
		/// only when Code equals biE.
		/// </summary>
		internal ChartSettings PlanOf237(EvaluationContext context)
		{
			return ShapeBuilder2.BuildBranchModel(context, false);
		}

		internal string[] TagsOf238(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf239(double value)
		{
			return 15.0 * value + 1000.0;
		}

		internal double RateOf240(double value)
		{
			return 20.0 * value + 1000.0;
		}

		internal double RateOf241(double value)
		{
			return 0.2 * value + 115.0;
		}

		internal double RateOf242(double value)
		{
			return 0.2 * value + 115.0;
		}

		internal ChartSettings PlanOf243(EvaluationContext context)
		{
			return ShapeBuilder2.BuildBranchModel(context, false);
		}

		internal string[] TagsOf244(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.bcE() };
		}

		internal double RateOf245(double value)
		{
			return 20.0 * value + 1500.0;
		}

		internal double RateOf246(double value)
		{
			return 15.0 * value + 1200.0;
		}

		internal double RateOf247(double value)
		{
			return 0.2 * value + 115.0;
		}

		internal double RateOf248(double value)
		{
			return 0.2 * value + 115.0;
		}

		internal ChartSettings PlanOf249(EvaluationContext context)
		{
			return ShapeBuilder2.BuildBranchModel(context, context.Code == Resources.Strings.biE());
		}

		/// <summary>
		/// The bound is strict, so a value whose AngularDistance from 0 is exactly 30 fails.
		/// </summary>
		internal bool QualifiesOf250(double value)
		{
			return ShapeBuilder2.AngularDistance(value, 0.0) < 30.0;
		}

		internal double RateOf251(double value)
		{
			return 1.45 * value + 8.0;
		}

		internal double RateOf252(double value)
		{
			return 0.55 * value + 6.0;
		}

		internal double RateOf253(double value)
		{
			return value;
		}

		internal double RateOf254(double value)
		{
			return 1.6 * value + 20.0;
		}

		internal double RateOf255(double value)
		{
			return 1.8 * value + 50.0;
		}

		internal double RateOf256(double value)
		{
			return 1.2 * value + 40.0;
		}

		/// <summary>
		/// TagsOf261 and TagsOf265 start with the same asr and baR pair and differ only in the
		/// third entry.
		/// </summary>
		internal string[] TagsOf257(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.asr(),
				Resources.Strings.baR(),
				Resources.Strings.BNP()
			};
		}

		internal double RateOf258(double value)
		{
			return 1.45 * value + 16.0;
		}

		internal double RateOf259(double value)
		{
			return 1.55 * value + 18.0;
		}

		internal double RateOf260(double value)
		{
			return 1.05 * value + 12.0;
		}

		internal string[] TagsOf261(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.asr(),
				Resources.Strings.baR(),
				Resources.Strings.bAx()
			};
		}

		internal double RateOf262(double value)
		{
			return 1.5 * value + 16.0;
		}

		internal double RateOf263(double value)
		{
			return 1.8 * value + 40.0;
		}

		internal double RateOf264(double value)
		{
			return 1.2 * value + 14.0;
		}

		internal string[] TagsOf265(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.asr(),
				Resources.Strings.baR(),
				Resources.Strings.bMu()
			};
		}

		internal double RateOf266(double value)
		{
			return 1.45 * value + 8.0;
		}

		internal double RateOf267(double value)
		{
			return 0.55 * value + 6.0;
		}

		internal double RateOf268(double value)
		{
			return value;
		}

		internal double RateOf269(double value)
		{
			return 1.7 * value + 28.0;
		}

		internal double RateOf270(double value)
		{
			return 2.0 * value + 45.0;
		}

		internal string[] TagsOf271(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.baR(),
				Resources.Strings.bBK(),
				Resources.Strings.bAw()
			};
		}

		internal double RateOf272(double value)
		{
			return 1.6 * value + 20.0;
		}

		internal double RateOf273(double value)
		{
			return 1.1 * value + 70.0;
		}

		internal double RateOf274(double value)
		{
			return 0.6 * value + 38.0;
		}

		internal string[] TagsOf275(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.asr(),
				Resources.Strings.baR(),
				Resources.Strings.bgQ()
			};
		}

		internal double RateOf276(double value)
		{
			return 1.7 * value + 16.0;
		}

		internal double RateOf277(double value)
		{
			return 1.3 * value + 25.0;
		}

		/// <summary>
		/// Passes every context whose Code differs from Tv; FeeOf298 and TagsOf300 branch on the
		/// same comparison.
		/// </summary>
		internal bool QualifiesOf278(EvaluationContext context)
		{
			return context.Code != Resources.Strings.Tv();
		}

		internal double RateOf279(double value)
		{
			return 1.45 * value + 8.0;
		}

		internal double RateOf280(double value)
		{
			return 0.55 * value + 6.0;
		}

		internal double RateOf281(double value)
		{
			return value;
		}

		internal double RateOf282(double value)
		{
			return 1.6 * value + 16.0;
		}

		internal double RateOf283(double value)
		{
			return 1.4 * value + 30.0;
		}

		internal double RateOf284(double value)
		{
			return 2.0 * value + 30.0;
		}

		internal double RateOf285(double value)
		{
			return 1.6 * value + 40.0;
		}

		internal string[] TagsOf286(EvaluationContext context)
		{
			return new string[3]
			{
				Resources.Strings.baR(),
				Resources.Strings.bag(),
				Resources.Strings.baG()
			};
		}

		internal double RateOf287(double value)
		{
			return 8.0 * value + 200.0;
		}

		internal double RateOf288(double value)
		{
			return 3.0 * value + 120.0;
		}

		internal double RateOf289(double value)
		{
			return 14.0 * value + 300.0;
		}

		internal double RateOf290(double value)
		{
			return 2.0 * value + 20.0;
		}

		internal double RateOf291(double value)
		{
			return 3.0 * value + 50.0;
		}

		internal double RateOf292(double value)
		{
			return 3.0 * value + 60.0;
		}

		internal string[] TagsOf293(EvaluationContext context)
		{
			return new string[4]
			{
				Resources.Strings.BNQ(),
				Resources.Strings.BOk(),
				Resources.Strings.BNP(),
				Resources.Strings.CDR()
			};
		}

		internal double RateOf294(double value)
		{
			return 12.0 * value + 300.0;
		}

		internal double RateOf295(double value)
		{
			return 30.0 * value + 500.0;
		}

		internal double RateOf296(double value)
		{
			return 0.5 * value + 30.0;
		}

		internal double RateOf297(double value)
		{
			return 1.5 * value + 30.0;
		}

		/// <summary>
		/// Codes other than Tv get 1.5*Value + 90, the RateOf299 line, and Tv gets 0.5*Value + 40;
		/// Value 10 gives 105 or 45.
		/// </summary>
		internal double FeeOf298(EvaluationContext context)
		{
			if (!(context.Code == Resources.Strings.Tv()))
			{
				return 1.5 * context.Value + 30.0 + 60.0;
			}
			return 0.5 * context.Value + 40.0;
		}

		internal double RateOf299(double value)
		{
			return 1.5 * value + 90.0;
		}

		internal string[] TagsOf300(EvaluationContext context)
		{
			if (!(context.Code == Resources.Strings.Tv()))
			{
				return new string[3]
				{
					Resources.Strings.bAw(),
					Resources.Strings.baH(),
					Resources.Strings.bCl()
				};
			}
			return new string[3]
			{
				Resources.Strings.bAw(),
				Resources.Strings.baH(),
				Resources.Strings.bCl()
			};
		}

		internal double RateOf301(double value)
		{
			return 10.0 * value + 1000.0;
		}

		internal double RateOf302(double value)
		{
			return 1.5 * value + 100.0;
		}

		internal double RateOf303(double value)
		{
			return 0.8 * value + 60.0;
		}

		/// <summary>
		/// Ignores its argument, so every input, NaN included, yields 2.0.
		/// </summary>
		internal double RateOf304(double value)
		{
			return 2.0;
		}

		internal double RateOf305(double value)
		{
			return 0.8 * value + 30.0;
		}

		internal string[] TagsOf306(EvaluationContext context)
		{
			return new string[4]
			{
				Resources.Strings.asr(),
				Resources.Strings.BNQ(),
				Resources.Strings.BNP(),
				Resources.Strings.baR()
			};
		}

		internal double RateOf307(double value)
		{
			return 2.2 * value + 60.0;
		}

		internal double RateOf308(double value)
		{
			return 1.6 * value + 30.0;
		}

		internal double RateOf309(double value)
		{
			return 0.8 * value + 30.0;
		}

		internal double RateOf310(double value)
		{
			return 1.05 * value + 4.0;
		}

		internal double RateOf311(double value)
		{
			return 0.8 * value + 30.0;
		}

		/// <summary>
		/// Returns the single CER tag; TagsOf317 returns the same one-element array contents.
		/// </summary>
		internal string[] TagsOf312(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.CER() };
		}

		internal double RateOf313(double value)
		{
			return 1.5 * value + 30.0;
		}

		internal double RateOf314(double value)
		{
			return 1.9 * value + 40.0;
		}

		/// <summary>
		/// Has no offset, so 0 maps to 0 and a negative value stays negative.
		/// </summary>
		internal double RateOf315(double value)
		{
			return 0.95 * value;
		}

		internal double RateOf316(double value)
		{
			return 0.6 * value + 30.0;
		}

		internal string[] TagsOf317(EvaluationContext context)
		{
			return new string[1] { Resources.Strings.CER() };
		}

		internal double RateOf318(double value)
		{
			return 3.0 * value + 120.0;
		}
	}
}
