/*
 * Gathers into one shared CachedDelegates object a large set of small methods whose one-parameter
 * or two-parameter signatures fit Func and predicate delegates over doubles, strings,
 * EvaluationContext and the chart model types. They fall into four groups. Linear scale formulas,
 * some rounded through RoundToTenth or fed by ShapeBuilder2 readers of a context. Predicates
 * comparing a Key, Name, Identifier, Id, Prefix or Title with resource strings. Tag-array
 * providers, either freshly built or handing out shared static arrays. Pass-throughs to
 * ShapeBuilder2 builders with fixed numbers, flags or strings. The class has no instance fields,
 * so its own code carries nothing from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Strings = Resources.Strings;

namespace Charting
{
	internal static partial class ShapeBuilder2
	{
		private sealed partial class CachedDelegates
		{
			/// <summary>
			/// Built once during type initialisation and reused. Because the class has no instance
			/// fields, this object behaves the same as any made through the public constructor.
			/// </summary>
			public static readonly CachedDelegates Instance = new CachedDelegates();

			public CachedDelegates()
			{
			}

			/// <summary>
			/// Adds 20% and four before rounding: 10 gives 16 and 2.5 gives 7 before RoundToTenth.
			/// ScaleLight below is the gentler counterpart, 1.05 times plus two, so 10 gives 12.5
			/// before rounding.
			/// </summary>
			internal double ScaleHeavy(double value)
			{
				return ShapeBuilder2.RoundToTenth(1.2 * value + 4.0);
			}

			internal double ScaleLight(double value)
			{
				return ShapeBuilder2.RoundToTenth(1.05 * value + 2.0);
			}

			/// <summary>
			/// Uses Weight only when it is strictly positive. A zero, negative or NaN Weight falls
			/// back to Value, since NaN &gt; 0 is false. Weight 0 and Value 20 give 1.05*20+2 = 23,
			/// while Weight 30 gives 33.5. The formula matches ScaleLight but is not rounded.
			/// </summary>
			internal double ComputeBaseRange(EvaluationContext context)
			{
				return 1.05 * ((context.Weight > 0.0) ? context.Weight : context.Value) + 2.0;
			}

			/// <summary>
			/// Throws on null text, since Contains is called on it. AppendSeparator does not
			/// consult this test, so appending to text that already contains the bbB string adds it
			/// a second time.
			/// </summary>
			internal bool NotContainsSeparator(string text)
			{
				return !text.Contains(Strings.bbB());
			}

			internal string AppendSeparator(string text)
			{
				return text + Strings.bbB();
			}

			/// <summary>
			/// Exact, case-sensitive equality on Identifier. The other PartIsKind predicates follow
			/// the same pattern, each with its own string.
			/// </summary>
			internal bool PartIsKindA(ComponentType component)
			{
				return component.Identifier == Strings.bAV();
			}

			/// <summary>
			/// Unlike ScaleHeavy and ScaleLight, this and the scales down to ScaleMinimal return
			/// the raw linear value without rounding. For example, 10 gives 29 here.
			/// </summary>
			internal double ScaleMedium(double value)
			{
				return 1.7 * value + 12.0;
			}

			internal double ScaleMediumLow(double value)
			{
				return 0.95 * value + 14.0;
			}

			internal double ScaleSmall(double value)
			{
				return 0.55 * value + 8.0;
			}

			internal double ScaleWide(double value)
			{
				return 2.2 * value + 30.0;
			}

			internal double ScaleTight(double value)
			{
				return 0.35 * value + 8.0;
			}

			/// <summary>
			/// The small slope keeps growth slow: 100 gives 9 and 1000 gives 63.
			/// </summary>
			internal double ScaleMinimal(double value)
			{
				return 0.06 * value + 3.0;
			}

			/// <summary>
			/// ColorIsKindD and ColorIsKindE compare Name with the same BNG string.
			/// </summary>
			internal bool ColorIsKindA(HexColor color)
			{
				return color.Name == Strings.BNG();
			}

			internal bool SectorIsKindA(SectorConfig sector)
			{
				return sector.Key == Strings.bbb();
			}

			/// <summary>
			/// SectorIsKindC and SectorIsKindD run this same aIM comparison on Key, and
			/// ColorIsKindB, F and H run it on Name.
			/// </summary>
			internal bool SectorIsKindB(SectorConfig sector)
			{
				return sector.Key == Strings.aIM();
			}

			internal bool SectorIsKindC(SectorConfig sector)
			{
				return sector.Key == Strings.aIM();
			}

			/// <summary>
			/// The == test runs first and short-circuits, so StartsWith is reached only when it
			/// fails, and then throws on a null Key. The single-argument StartsWith overload
			/// compares culture-sensitively.
			/// </summary>
			internal bool SectorIsKindOrPrefixB(SectorConfig sector)
			{
				return sector.Key == Strings.aIM() || sector.Key.StartsWith(Strings.cnP());
			}

			internal bool ColorIsKindB(HexColor color)
			{
				return color.Name == Strings.aIM();
			}

			/// <summary>
			/// Builds a new one-element array on every call, so a caller may modify it without
			/// affecting later calls. The context argument is not read.
			/// </summary>
			internal string[] GetTagSetAOfUnit(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bcE()
				};
			}

			/// <summary>
			/// ScaleVeryLarge and ScaleLarge share the 1200 offset and differ only in slope. An
			/// input of 5 gives 1260 here and 1250 in ScaleLarge.
			/// </summary>
			internal double ScaleVeryLarge(double value)
			{
				return 12.0 * value + 1200.0;
			}

			internal double ScaleLarge(double value)
			{
				return 10.0 * value + 1200.0;
			}

			/// <summary>
			/// ScaleFine and ScaleFineAlt compute the same 0.1 times plus six, so 40 gives 10 in
			/// both.
			/// </summary>
			internal double ScaleFine(double value)
			{
				return 0.1 * value + 6.0;
			}

			internal double ScaleFineAlt(double value)
			{
				return 0.1 * value + 6.0;
			}

			/// <summary>
			/// Adds the ReadScaledValue term to the ScaleMidRange formula applied to Value. Value
			/// 50 with a scaled value of 5 gives 30+40+5 = 75. ComputeRangeWithBonusAlt is the same
			/// with an offset of 10, giving 45.
			/// </summary>
			internal double ComputeRangeWithBonus(EvaluationContext context)
			{
				return 0.6 * context.Value + 40.0 + ShapeBuilder2.ReadScaledValue(context);
			}

			internal double ScaleMidRange(double value)
			{
				return 0.6 * value + 40.0;
			}

			internal double ComputeRangeWithBonusAlt(EvaluationContext context)
			{
				return 0.6 * context.Value + 10.0 + ShapeBuilder2.ReadScaledValue(context);
			}

			internal double ScaleMidRangeAlt(double value)
			{
				return 0.6 * value + 10.0;
			}

			/// <summary>
			/// Subtracts 0.6 of ResolveAmount and 60 from the ScaleLarge formula. Value 5 with an
			/// amount of 100 gives 50+1200-60-60 = 1130. When the amount equals Value the result
			/// reduces to 9.4*Value+1140, which is ScaleHighOffset: both give 1187 for Value 5.
			/// </summary>
			internal double ComputeDeficit(EvaluationContext context)
			{
				return 10.0 * context.Value + 1200.0 - 0.6 * ShapeBuilder2.ResolveAmount(context) - 60.0;
			}

			internal double ScaleHighOffset(double value)
			{
				return 9.4 * value + 1140.0;
			}

			/// <summary>
			/// Takes the ComputeDeficit expression and removes a further 0.5*amount+0.5*Value+30,
			/// calling ResolveAmount twice. When the amount equals Value this reduces to
			/// 8.4*Value+1110, which is ScaleOffsetLow. For Value 10, 1234-40 and 84+1110 both give
			/// 1194.
			/// </summary>
			internal double ComputeDeficitWithSpread(EvaluationContext context)
			{
				return 10.0 * context.Value + 1200.0 - 0.6 * ShapeBuilder2.ResolveAmount(context) - 60.0 - (0.5 * ShapeBuilder2.ResolveAmount(context) + 0.5 * context.Value + 30.0);
			}

			internal double ScaleOffsetLow(double value)
			{
				return 8.4 * value + 1110.0;
			}

			internal bool PartIsKindB(ComponentType component)
			{
				return component.Identifier == Strings.aTI();
			}

			/// <summary>
			/// Returns its input unchanged, as do Identity23, IdentityThree and IdentityFour.
			/// </summary>
			internal double Identity(double value)
			{
				return value;
			}

			/// <summary>
			/// The context is ignored. Each ShapeProfile method forwards size to SizeRoundPipe with
			/// one leading factor, or to SizeRectPipe with two, followed by three further
			/// constants, and returns that tuple as it comes back.
			/// </summary>
			internal ValueTuple<double, double, double> ShapeProfileA(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRoundPipe(size, 0.65, 300.0, 2500.0, 300.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileB(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRectPipe(size, 1.3, 0.7, 300.0, 2500.0, 300.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileC(EvaluationContext context, double size)
			{
				// ShapeProfileN passes exactly these arguments, and ShapeProfileO passes the same
				// arguments as ShapeProfileD.
				return ShapeBuilder2.SizeRectPipe(size, 1.33, 0.8, 1000.0, 3000.0, 800.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileD(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRectPipe(size, 1.33, 0.6, 1000.0, 4000.0, 1000.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileE(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRoundPipe(size, 0.9, 800.0, 2500.0, 600.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileF(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRoundPipe(size, 0.9, 1000.0, 2500.0, 1100.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileG(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRectPipe(size, 2.0, 0.9, 1000.0, 2500.0, 600.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileH(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRoundPipe(size, 0.8, 1000.0, 2000.0, 900.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileI(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRectPipe(size, 1.5, 0.8, 1000.0, 2000.0, 600.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileJ(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRoundPipe(size, 1.5, 1000.0, 6000.0, 900.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileK(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRectPipe(size, 2.0, 0.8, 500.0, 2000.0, 400.0);
			}

			/// <summary>
			/// Takes the larger of a square-root curve of ReadSizeOrTwo and a line in Value. Size 4
			/// and Value 50 give max(90+45*2, 80+60) = max(180, 140) = 180, while Value 100 gives
			/// 220 from the line. A negative size makes Sqrt return NaN, and Math.Max then returns
			/// NaN. ComputeMaxSpread uses the same expression.
			/// </summary>
			internal double ComputeMinSpread(EvaluationContext context)
			{
				return Math.Max(90.0 + 45.0 * Math.Sqrt(ShapeBuilder2.ReadSizeOrTwo(context)), 1.6 * context.Value + 60.0);
			}

			/// <summary>
			/// Same formula over ReadLength as ComputeFactorD.
			/// </summary>
			internal double ComputeSpreadFactor(EvaluationContext context)
			{
				return 0.1 * ShapeBuilder2.ReadLength(context) + 8.0;
			}

			/// <summary>
			/// Ignores its argument and returns 2. ConstantTwoHundred, ZeroValue and ZeroUnitValue
			/// likewise return fixed values.
			/// </summary>
			internal double ConstantTwo2(double value)
			{
				return 2.0;
			}

			internal double ComputeMaxSpread(EvaluationContext context)
			{
				return Math.Max(90.0 + 45.0 * Math.Sqrt(ShapeBuilder2.ReadSizeOrTwo(context)), 1.6 * context.Value + 60.0);
			}

			/// <summary>
			/// This and the factors below call ReadLength once each. For a length of 100 this gives
			/// 340, ComputeFactorA 135, ComputeFactorB 42, ComputeFactorC 130 and ComputeFactorD
			/// 18.
			/// </summary>
			internal double ComputeRangeFromFlag(EvaluationContext context)
			{
				return 2.4 * ShapeBuilder2.ReadLength(context) + 100.0;
			}

			internal double ComputeFactorA(EvaluationContext context)
			{
				return 1.35 * ShapeBuilder2.ReadLength(context);
			}

			internal double ComputeFactorB(EvaluationContext context)
			{
				return 0.32 * ShapeBuilder2.ReadLength(context) + 10.0;
			}

			internal double ComputeFactorC(EvaluationContext context)
			{
				return 1.3 * ShapeBuilder2.ReadLength(context);
			}

			internal double ComputeFactorD(EvaluationContext context)
			{
				return 0.1 * ShapeBuilder2.ReadLength(context) + 8.0;
			}

			/// <summary>
			/// Equivalent to ReadHeight + 0.95*Value + 20. With height 50 and Value 100: 1.9*100+20
			/// = 210, half of that is 105, and 50+105+10 gives 165.
			/// </summary>
			internal double ComputeCombinedRange(EvaluationContext context)
			{
				return ShapeBuilder2.ReadHeight(context) + 0.5 * (1.9 * context.Value + 20.0) + 10.0;
			}

			internal double ComputeRangeLinear(EvaluationContext context)
			{
				return 1.8 * context.Value + 40.0;
			}

			internal string[] GetTagSetBOfUnit(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bAw(),
					Strings.BNP(),
					Strings.bCl()
				};
			}

			/// <summary>
			/// Culture-sensitive StartsWith on Id, which throws when Id is null.
			/// </summary>
			internal bool FormulaIsKindA(ColumnFormula formula)
			{
				return formula.Id.StartsWith(Strings.cnp());
			}

			internal double ComputeSampleWeight(EvaluationContext context)
			{
				// Keeps only the third component of the tuple from ComputeBounds and drops the
				// other two.
				return ShapeBuilder2.ComputeBounds(context).Item3;
			}

			internal double ConstantTwoHundred(double value)
			{
				return 200.0;
			}

			internal bool SectorIsKindD(SectorConfig sector)
			{
				return sector.Key == Strings.aIM();
			}

			internal bool NotEqualsLabelA(string text)
			{
				return text != Strings.boU();
			}

			internal bool UnitPrefixIsBcYIgnoringCase(UnitCatalog unit)
			{
				// Ordinal and case-insensitive. The static string.Equals returns false for a null
				// Prefix instead of throwing, unlike the == test in UnitPrefixIsCGi, which is
				// case-sensitive.
				return string.Equals(unit.Prefix, Strings.bcY(), StringComparison.OrdinalIgnoreCase);
			}

			internal bool ColorIsKindC(HexColor color)
			{
				return color.Name == Strings.bai();
			}

			internal bool NotEqualsLabelB(string text)
			{
				return text != Strings.Sd();
			}

			internal double Identity23(double value)
			{
				return value;
			}

			/// <summary>
			/// Returns the shared static array itself, not a new array, so a caller that writes
			/// into it changes what every later call to the getters returning sewerTypeKeys sees.
			/// The same holds for the getters handing out sewerSizeLabels, grooveTypes, grooveModes
			/// and BaseLabels further down.
			/// </summary>
			internal string[] GetTagSetAB(EvaluationContext context)
			{
				return ShapeBuilder2.sewerTypeKeys;
			}

			/// <summary>
			/// The GetFilter methods pass the context straight to a ShapeBuilder2 builder with a
			/// fixed number, flag or string. Here that is 90, and GetFilterBResult passes 45.
			/// </summary>
			internal ChartSettings GetFilterAResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildAngledProfile(context, 90.0);
			}

			internal string[] GetTagSetBB(EvaluationContext context)
			{
				return ShapeBuilder2.sewerSizeLabels;
			}

			internal ChartSettings GetFilterBResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildAngledProfile(context, 45.0);
			}

			internal string[] GetTagSetAC(EvaluationContext context)
			{
				return ShapeBuilder2.sewerTypeKeys;
			}

			/// <summary>
			/// BuildWideProfile gets 90 with true here, 90 with false in GetFilterDResult, and 45
			/// with false in GetFilterEResult.
			/// </summary>
			internal ChartSettings GetFilterCResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildWideProfile(context, 90.0, true);
			}

			internal string[] GetTagSetAD(EvaluationContext context)
			{
				return ShapeBuilder2.sewerTypeKeys;
			}

			internal ChartSettings GetFilterDResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildWideProfile(context, 90.0, false);
			}

			internal string[] GetTagSetBD(EvaluationContext context)
			{
				return ShapeBuilder2.sewerSizeLabels;
			}

			internal ChartSettings GetFilterEResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildWideProfile(context, 45.0, false);
			}

			/// <summary>
			/// CreateIndicators is called twice with the same arguments and only elements 0 and 6
			/// are kept, so its result must hold at least seven items or the indexing fails. These
			/// two lead, followed by the whole set built with bdI and true.
			/// </summary>
			internal IEnumerable<ColumnFormula> GetCombinedIndicators()
			{
				return Enumerable.Concat<ColumnFormula>(new ColumnFormula[]
				{
					ShapeBuilder2.CreateIndicators(Strings.q(), false)[0],
					ShapeBuilder2.CreateIndicators(Strings.q(), false)[6]
				}, ShapeBuilder2.CreateIndicators(Strings.bdI(), true));
			}

			/// <summary>
			/// Picks one of two formulas by Code. When Code equals beG, Weight is used if strictly
			/// positive, else Value: Value 100 with Weight 0 gives 0.4*100+30 = 70, and Weight 50
			/// gives 50. Any other Code gives 0.45*Value+20, so Value 100 gives 65.
			/// </summary>
			internal double ComputeAdjustedRange(EvaluationContext context)
			{
				if (!(context.Code == Strings.beG()))
				{
					return 0.45 * context.Value + 20.0;
				}
				return 0.4 * ((context.Weight > 0.0) ? context.Weight : context.Value) + 30.0;
			}

			internal bool HasNoOption(EvaluationContext context)
			{
				// Plain negation of HasOption. Unlike IsNotNullWithoutOption, it passes a null
				// context on to HasOption.
				return !ShapeBuilder2.HasOption(context);
			}

			internal bool UnitPrefixIsCGi(UnitCatalog unit)
			{
				return unit.Prefix == Strings.CGi();
			}

			internal string SectorLabelOrDefault(SectorConfig sector)
			{
				string str;
				// Looks up the BVI entry in Extras. A missing entry yields Strings.q(), and a
				// found value is returned as stored.
				if (!sector.Extras.TryGetValue(Strings.BVI(), out str))
				{
					return Strings.q();
				}
				return str;
			}

			internal IEnumerable<string> GetLookupValues(string text)
			{
				// Delegates entirely to Geometry.Formula.ExtractBracketNames, passing the text as
				// it is.
				return Geometry.Formula.ExtractBracketNames(text);
			}

			internal bool StartsWithPrefix(string text)
			{
				return text.StartsWith(Strings.bdd());
			}

			internal string IdentityString(string text)
			{
				return text;
			}

			internal IEnumerable<ColumnFormula> GetCombinedIndicatorsAlt()
			{
				// Unlike GetCombinedIndicators, this keeps every unsuffixed indicator, placed
				// before the suffixed ones. Concat is deferred, so each enumeration walks both
				// sequences again.
				return Enumerable.Concat<ColumnFormula>(ShapeBuilder2.CreateIndicators(Strings.q(), false), ShapeBuilder2.CreateIndicators(Strings.bdI(), true));
			}

			internal string[] GetTagSetAE(EvaluationContext context)
			{
				return ShapeBuilder2.sewerTypeKeys;
			}

			/// <summary>
			/// The BuildShape callers differ only in the string they pass: ZL here, then rW, bFC,
			/// bet, cnQ, bev, beW and beu in GetFilterG through GetFilterMResult.
			/// </summary>
			internal ChartSettings GetFilterFResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.ZL());
			}

			internal string[] GetTagSetAF(EvaluationContext context)
			{
				return ShapeBuilder2.sewerTypeKeys;
			}

			internal ChartSettings GetFilterGResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.rW());
			}

			internal string[] GetTagSetAG(EvaluationContext context)
			{
				return ShapeBuilder2.sewerTypeKeys;
			}

			internal ChartSettings GetFilterHResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.bFC());
			}

			internal ChartSettings GetFilterIResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.bet());
			}

			internal string[] GetTagSetBE(EvaluationContext context)
			{
				return ShapeBuilder2.sewerSizeLabels;
			}

			internal ChartSettings GetFilterJResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.cnQ());
			}

			internal string[] GetTagSetBF(EvaluationContext context)
			{
				return ShapeBuilder2.sewerSizeLabels;
			}

			internal ChartSettings GetFilterKResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.bev());
			}

			internal string[] GetTagSetBG(EvaluationContext context)
			{
				return ShapeBuilder2.sewerSizeLabels;
			}

			internal ChartSettings GetFilterLResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.beW());
			}

			internal string[] GetTagSetMerged(EvaluationContext context)
			{
				// ToArray copies sewerSizeLabels plus bDW and bDw into a new array. Unlike
				// GetTagSetBB, the caller owns the result and the shared array is left untouched.
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.sewerSizeLabels, new string[]
				{
					Strings.bDW(),
					Strings.bDw()
				}));
			}

			internal ChartSettings GetFilterMResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildShape(context, Strings.beu());
			}

			internal string[] GetTagSetBH(EvaluationContext context)
			{
				return ShapeBuilder2.sewerSizeLabels;
			}

			/// <summary>
			/// Passes 87.5 to BuildScaleFace. GetFilterQResult passes the same number to
			/// BuildAngledProfile.
			/// </summary>
			internal ChartSettings GetFilterNResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildScaleFace(context, 87.5);
			}

			internal string[] GetTagSetMergedB(EvaluationContext context)
			{
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.sewerTypeKeys, new string[]
				{
					Strings.bFt()
				}));
			}

			internal string[] GetTagSetList(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bDg(),
					Strings.bDf(),
					Strings.bDd(),
					Strings.bDI(),
					Strings.bDj(),
					Strings.bFx(),
					Strings.bfa()
				};
			}

			internal string[] GetSingleTag(EvaluationContext context)
			{
				return new string[]
				{
					Strings.cnq()
				};
			}

			/// <summary>
			/// Returns null rather than an empty array when IsKnownName rejects the text, so
			/// callers must check for null. GetPairedTagsIfMatchAlt is identical.
			/// </summary>
			internal string[] GetPairedTagsIfMatch(string text)
			{
				if (!ShapeBuilder2.IsKnownName(text))
				{
					return null;
				}
				return new string[]
				{
					Strings.BYh(),
					Strings.Sd()
				};
			}

			internal string[] GetTagPairA(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bcE(),
					Strings.biA()
				};
			}

			internal double ZeroUnitValue(EvaluationContext context)
			{
				return 0.0;
			}

			internal double ZeroValue(double value)
			{
				return 0.0;
			}

			internal string[] GetTagPairB(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bcE(),
					Strings.biA()
				};
			}

			internal string[] GetTagPairC(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bcE(),
					Strings.biA()
				};
			}

			/// <summary>
			/// Three != comparisons joined by &amp;&amp;. An Id passes only when it differs from
			/// all three strings, and the first equal one stops the chain.
			/// </summary>
			internal bool FormulaIsNotExcluded(ColumnFormula formula)
			{
				return formula.Id != Strings.BNQ() && formula.Id != Strings.bbF() && formula.Id != Strings.BTF();
			}

			/// <summary>
			/// Builds a new ColumnFormula and copies these seven members one by one. Any member not
			/// listed keeps whatever the parameterless constructor sets.
			/// </summary>
			internal ColumnFormula CloneFormula(ColumnFormula formula)
			{
				var plantilla = new ColumnFormula();
				plantilla.Id = formula.Id;
				plantilla.Template = formula.Template;
				plantilla.Label = formula.Label;
				plantilla.Transform = formula.Transform;
				plantilla.Evaluator = formula.Evaluator;
				plantilla.IsVisible = formula.IsVisible;
				plantilla.Unit = formula.Unit;
				return plantilla;
			}

			internal ValueTuple<double, double, double> ShapeProfileL(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRoundPipe(size, 0.55, 300.0, 1500.0, 300.0);
			}

			internal string[] GetTagPairD(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bcE(),
					Strings.biA()
				};
			}

			internal ValueTuple<double, double, double> ShapeProfileM(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRoundPipe(size, 1.1, 800.0, 2500.0, 600.0);
			}

			internal double ComputeBaseCurveA(EvaluationContext context)
			{
				// Reads only Value and hands it to ComputeThickness.
				return ShapeBuilder2.ComputeThickness(context.Value);
			}

			internal bool PartIsKindC(ComponentType component)
			{
				return component.Identifier == Strings.bCB();
			}

			internal bool PartIsKindD(ComponentType component)
			{
				return component.Identifier == Strings.bzx();
			}

			internal bool FormulaIsKindA2(ColumnFormula formula)
			{
				return formula.Id == Strings.bAr();
			}

			internal bool ColorIsKindD(HexColor color)
			{
				return color.Name == Strings.BNG();
			}

			internal bool ColorIsKindE(HexColor color)
			{
				return color.Name == Strings.BNG();
			}

			/// <summary>
			/// Both Contains calls require non-null text, and the second runs only when bbB is
			/// absent. AppendSecondSeparator adds bhf without running this test.
			/// </summary>
			internal bool NotContainsEither(string text)
			{
				return !text.Contains(Strings.bbB()) && !text.Contains(Strings.bhf());
			}

			internal string AppendSecondSeparator(string text)
			{
				return text + Strings.bhf();
			}

			/// <summary>
			/// ComputeCurveB through ComputeCurveE each build fresh parameters from the value
			/// through CreateSizedParameters and read one measure from them. ComputeCurveG applies
			/// ComputeLargeMargin on top, and ComputeCurveF does the same starting from a context
			/// instead of a bare value.
			/// </summary>
			internal double ComputeCurveB(double value)
			{
				return ShapeBuilder2.ComputeCircumradius(ShapeBuilder2.CreateSizedParameters(value));
			}

			internal double ComputeCurveC(double value)
			{
				return ShapeBuilder2.ComputeHeight2(ShapeBuilder2.CreateSizedParameters(value));
			}

			internal double ComputeCurveD(double value)
			{
				return ShapeBuilder2.ComputeBaseHeight(ShapeBuilder2.CreateSizedParameters(value));
			}

			internal double ComputeCurveE(double value)
			{
				return ShapeBuilder2.ComputeTopHeight(ShapeBuilder2.CreateSizedParameters(value));
			}

			internal double ComputeCurveF(EvaluationContext context)
			{
				return ShapeBuilder2.ComputeLargeMargin(ShapeBuilder2.ComputeCircumradius(context));
			}

			internal double ComputeCurveG(double value)
			{
				return ShapeBuilder2.ComputeLargeMargin(ShapeBuilder2.ComputeCircumradius(ShapeBuilder2.CreateSizedParameters(value)));
			}

			internal double ComputeCurveH(EvaluationContext context)
			{
				// Half the value plus ten before rounding, so Value 30 gives 25. ComputeCurveI
				// applies the same formula to a bare double.
				return ShapeBuilder2.RoundToTenth(0.5 * context.Value + 10.0);
			}

			internal double ComputeCurveI(double value)
			{
				return ShapeBuilder2.RoundToTenth(0.5 * value + 10.0);
			}

			internal bool ColorIsKindF(HexColor color)
			{
				return color.Name == Strings.aIM();
			}

			internal bool ColorIsKindG(HexColor color)
			{
				return color.Name == Strings.bai();
			}

			internal bool SectorIsKindE(SectorConfig sector)
			{
				return sector.Key == Strings.bIR();
			}

			internal bool SectorIsKindF(SectorConfig sector)
			{
				// Four alternatives are tried left to right. With a null Key the two equality
				// tests fail and the StartsWith test, third in line, throws.
				return sector.Key == Strings.bIR() || sector.Key == Strings.CCr() || sector.Key.StartsWith(Strings.cnP()) || sector.Key == Strings.aIM();
			}

			internal bool ColorIsKindH(HexColor color)
			{
				return color.Name == Strings.aIM();
			}

			internal bool StartsWithEither(string text)
			{
				return text.StartsWith(Strings.cnR()) || text.StartsWith(Strings.cnr());
			}

			internal bool IsNotBridgeType(EvaluationContext context)
			{
				return !ShapeBuilder2.IsBridgeType(context);
			}

			internal bool FormulaIsKindB(ColumnFormula formula)
			{
				return formula.Id == Strings.BNP() || formula.Id.StartsWith(Strings.cnp());
			}

			internal ValueTuple<double, double, double> ShapeProfileN(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRectPipe(size, 1.33, 0.8, 1000.0, 3000.0, 800.0);
			}

			internal ValueTuple<double, double, double> ShapeProfileO(EvaluationContext context, double size)
			{
				return ShapeBuilder2.SizeRectPipe(size, 1.33, 0.6, 1000.0, 4000.0, 1000.0);
			}

			internal ChartSettings GetFilterOResult(EvaluationContext context)
			{
				return ShapeBuilder2.LabelSegments(ShapeBuilder2.BuildFront(context));
			}

			internal bool SectorIsKindG(SectorConfig sector)
			{
				// One equality test, seven prefix tests and two suffix tests, joined by ||, and
				// the first hit ends evaluation. With a null Key, the first StartsWith is where it
				// throws.
				return sector.Key == Strings.bai() || sector.Key.StartsWith(Strings.Cdq()) || sector.Key.StartsWith(Strings.bJf()) || sector.Key.StartsWith(Strings.CEB()) || sector.Key.StartsWith(Strings.CEC()) || sector.Key.StartsWith(Strings.bJe()) || sector.Key.StartsWith(Strings.bJl()) || sector.Key.StartsWith(Strings.Cds()) || sector.Key.EndsWith(Strings.bJW()) || sector.Key.EndsWith(Strings.bct());
			}

			internal bool ColorIsKindI(HexColor color)
			{
				return color.Name == Strings.ZZ();
			}

			internal bool ColorIsKindJ(HexColor color)
			{
				return color.Name == Strings.BPU();
			}

			internal double[] ComputeCurvePair(double[] values)
			{
				// Reads only the first two entries, so values needs at least two elements. Extra
				// entries are dropped, and a new two-element array is returned.
				return new double[]
				{
					ShapeBuilder2.RoundToTenth(values[0]),
					ShapeBuilder2.RoundToTenth(values[1])
				};
			}

			internal bool SectorHasTagMatch(SectorConfig sector)
			{
				// The matcher carries the sector into MatchesAnnotationKey, which Any calls for
				// each cleanoutModes entry until one returns true. The bEK prefix test on Key runs
				// only when no mode matched.
				var matcher = new ShapeBuilder2.AnnotationMatcher();
				matcher.Annotation = sector;
				return Enumerable.Any<string>(ShapeBuilder2.cleanoutModes, new Func<string, bool>(matcher.MatchesAnnotationKey)) || matcher.Annotation.Key.StartsWith(Strings.bEK());
			}

			internal bool SampleIsLow(SeriesConfig series)
			{
				// Requires DefaultValues to hold at least three entries. A NaN third value
				// compares false and counts as not low.
				return series.DefaultValues[2] < 0.5;
			}

			internal bool SampleIsValid(SeriesConfig series)
			{
				// True whenever SelectLabelKind yields any non-null result.
				return ShapeBuilder2.SelectLabelKind(series) != null;
			}

			/// <summary>
			/// SectorIsKindH, SectorIsKindI and SectorIsKindJ test the same three keys.
			/// </summary>
			internal bool SectorIsKindH(SectorConfig sector)
			{
				return sector.Key == Strings.bai() || sector.Key == Strings.bhr() || sector.Key == Strings.aIM();
			}

			internal bool IsNotNaN(double value)
			{
				return !double.IsNaN(value);
			}

			internal bool StartsWithPrefixB(string text)
			{
				return text.StartsWith(Strings.cnS());
			}

			internal bool SectorIsKindI(SectorConfig sector)
			{
				return sector.Key == Strings.bai() || sector.Key == Strings.bhr() || sector.Key == Strings.aIM();
			}

			internal double IdentityThree(double value)
			{
				return value;
			}

			internal bool SampleHasLabel(SeriesConfig series)
			{
				return series.Title == Strings.bcp();
			}

			/// <summary>
			/// Same test as StartsWithPrefixB.
			/// </summary>
			internal bool StartsWithPrefixC(string text)
			{
				return text.StartsWith(Strings.cnS());
			}

			internal bool SectorIsKindJ(SectorConfig sector)
			{
				return sector.Key == Strings.bai() || sector.Key == Strings.bhr() || sector.Key == Strings.aIM();
			}

			internal double IdentityFour(double value)
			{
				return value;
			}

			internal double ComputeCurveJ(double value)
			{
				return ShapeBuilder2.RoundToTenth(0.72 * value + 4.0);
			}

			/// <summary>
			/// Same formula as ComputeCurveJ and ComputeCurveP, fed from ReadEffectiveLength; a
			/// length of 50 gives 40 before rounding. ComputeCurveQ feeds the same formula from
			/// Value.
			/// </summary>
			internal double ComputeCurveK(EvaluationContext context)
			{
				return ShapeBuilder2.RoundToTenth(0.72 * ShapeBuilder2.ReadEffectiveLength(context) + 4.0);
			}

			internal double ComputeCurveL(double value)
			{
				return ShapeBuilder2.RoundToTenth(0.8 * value + 6.0);
			}

			/// <summary>
			/// Calls ReadEffectiveLength twice. The sum simplifies to 0.8*length+6, which is
			/// ComputeCurveL applied to the length, so 50 gives 46 before rounding.
			/// </summary>
			internal double ComputeCurveM(EvaluationContext context)
			{
				return ShapeBuilder2.RoundToTenth(0.72 * ShapeBuilder2.ReadEffectiveLength(context) + 4.0 + 0.08 * ShapeBuilder2.ReadEffectiveLength(context) + 2.0);
			}

			internal double ComputeCurveN(double value)
			{
				return ShapeBuilder2.RoundToTenth(1.06 * value + 2.5);
			}

			/// <summary>
			/// Moves a tenth of the way from the effective length toward Value and adds 2.5, with
			/// no rounding. Length 100 and Value 200 give 100+10+2.5 = 112.5.
			/// </summary>
			internal double ComputeCurveO(EvaluationContext context)
			{
				return ShapeBuilder2.ReadEffectiveLength(context) + 0.1 * (context.Value - ShapeBuilder2.ReadEffectiveLength(context)) + 2.5;
			}

			internal double ComputeCurveP(double value)
			{
				return ShapeBuilder2.RoundToTenth(0.72 * value + 4.0);
			}

			internal double ComputeCurveQ(EvaluationContext context)
			{
				return ShapeBuilder2.RoundToTenth(0.72 * context.Value + 4.0);
			}

			internal bool HasNoOptionAndCodeIsBjy(EvaluationContext context)
			{
				return !ShapeBuilder2.HasOption(context) && context.Code == Strings.bjy();
			}

			internal bool IsNotNullWithoutOption(EvaluationContext context)
			{
				// The null check runs first and short-circuits, so a null context yields false
				// without reaching HasOption.
				return context != null && !ShapeBuilder2.HasOption(context);
			}

			internal double ComputeCurveR(double value)
			{
				return ShapeBuilder2.RoundToTenth(2.6 * value + 30.0);
			}

			internal double ComputeCurveS(double value)
			{
				return ShapeBuilder2.RoundToTenth(1.35 * value + 6.0);
			}

			/// <summary>
			/// ComputeLinearE is 2.4 times this result and ComputeLinearC is 2.5 times it. For 10
			/// this gives 15, ComputeLinearE gives 36 and ComputeLinearC gives 37.5. ComputeLinearF
			/// computes the same formula as this method.
			/// </summary>
			internal double ComputeLinearA(double value)
			{
				return 1.2 * value + 3.0;
			}

			internal double ComputeLinearB(double value)
			{
				return 1.6 * value + 4.0;
			}

			internal double ComputeLinearC(double value)
			{
				return 3.0 * value + 7.5;
			}

			internal double ComputeLinearD(double value)
			{
				return 1.15 * value + 10.0;
			}

			internal double ComputeLinearE(double value)
			{
				return 2.88 * value + 7.2;
			}

			internal double ComputeLinearF(double value)
			{
				return 1.2 * value + 3.0;
			}

			internal double ComputeLinearG(double value)
			{
				return 1.45 * value + 3.5;
			}

			internal double ComputeLinearH(double value)
			{
				return 2.1 * value + 16.5;
			}

			internal double ComputeLinearI(double value)
			{
				return 0.95 * value + 6.8;
			}

			internal double ComputeLinearJ(double value)
			{
				return 2.45 * value + 6.0;
			}

			internal ChartSettings GetFilterPResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildWheelMesh(context, true);
			}

			internal string[] GetTagSetBI(EvaluationContext context)
			{
				return ShapeBuilder2.sewerTypeKeys;
			}

			internal ChartSettings GetFilterQResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildAngledProfile(context, 87.5);
			}

			internal bool PartIsKindE(ComponentType component)
			{
				return component.Identifier == Strings.bAT();
			}

			internal bool LabelIsNotSpecial(string text)
			{
				return text != Strings.bkM();
			}

			internal bool PartIsKindF(ComponentType component)
			{
				return component.Identifier == Strings.bkQ();
			}

			internal string[] GetTagSetBJ(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bDW(),
					Strings.bDw(),
					Strings.bDX(),
					Strings.bDx()
				};
			}

			internal string[] GetSingleTagB(EvaluationContext context)
			{
				return new string[]
				{
					Strings.cnq()
				};
			}

			/// <summary>
			/// Returns null unless text equals bFO exactly, and a match returns a one-element
			/// array. GetPairedTagsIfEqualAlt and GetPairedTagsIfEqualB behave the same.
			/// </summary>
			internal string[] GetPairedTagsIfEqual(string text)
			{
				if (!(text == Strings.bFO()))
				{
					return null;
				}
				return new string[]
				{
					Strings.bdA()
				};
			}

			internal bool FormulaIsKindC(ColumnFormula formula)
			{
				// Allocates the five candidate ids on every call and scans them linearly with the
				// default string comparer.
				return Enumerable.Contains<string>(new string[]
				{
					Strings.bDf(),
					Strings.bDI(),
					Strings.bDg(),
					Strings.bDj(),
					Strings.bDk()
				}, formula.Id);
			}

			internal bool HasOptionAndCodeIsNotBkw(EvaluationContext context)
			{
				// This and HasOptionAndCodeIsBkw are exclusive, and together they cover every context
				// where HasOption is true.
				return ShapeBuilder2.HasOption(context) && context.Code != Strings.bkw();
			}

			internal bool HasOptionAndCodeIsBkw(EvaluationContext context)
			{
				return ShapeBuilder2.HasOption(context) && context.Code == Strings.bkw();
			}

			internal string[] GetTagSetByKind(EvaluationContext context)
			{
				// Both branches end with bDV; only the leading tags depend on whether Code equals
				// bkw.
				if (!(context.Code == Strings.bkw()))
				{
					return new string[]
					{
						Strings.bDg(),
						Strings.bDj(),
						Strings.bDV()
					};
				}
				return new string[]
				{
					Strings.bkZ(),
					Strings.bDV()
				};
			}

			internal ChartSettings GetFilterRResult(EvaluationContext context)
			{
				// Mode 1 for a bkw Code and 0 otherwise. GetFilterSResult passes 2 regardless of
				// Code.
				return ShapeBuilder2.BuildSectionModel(context, (context.Code == Strings.bkw()) ? 1 : 0);
			}

			internal string[] GetSingleTagC(EvaluationContext context)
			{
				return new string[]
				{
					Strings.cnq()
				};
			}

			internal string[] GetPairedTagsIfEqualAlt(string text)
			{
				if (!(text == Strings.bFO()))
				{
					return null;
				}
				return new string[]
				{
					Strings.bdA()
				};
			}

			internal string[] GetTagPairE(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bkZ(),
					Strings.bLd()
				};
			}

			internal ChartSettings GetFilterSResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildSectionModel(context, 2);
			}

			internal string[] GetSingleTagD(EvaluationContext context)
			{
				return new string[]
				{
					Strings.cnq()
				};
			}

			internal string[] GetPairedTagsIfEqualB(string text)
			{
				if (!(text == Strings.bFO()))
				{
					return null;
				}
				return new string[]
				{
					Strings.bdA()
				};
			}

			internal bool PartIsKindG(ComponentType component)
			{
				return component.Identifier == Strings.bda();
			}

			internal string[] GetTagSetBK(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bDg(),
					Strings.bDf(),
					Strings.bDd(),
					Strings.bDI(),
					Strings.bDj()
				};
			}

			internal string[] GetSingleTagE(EvaluationContext context)
			{
				return new string[]
				{
					Strings.cnq()
				};
			}

			internal string[] GetPairedTagsIfMatchAlt(string text)
			{
				if (!ShapeBuilder2.IsKnownName(text))
				{
					return null;
				}
				return new string[]
				{
					Strings.BYh(),
					Strings.Sd()
				};
			}

			internal string[] GetTagSetByVersion(EvaluationContext context)
			{
				// A context that passes IsKindMatch gets the same five leading tags plus baR and
				// bAr.
				if (!ShapeBuilder2.IsKindMatch(context))
				{
					return new string[]
					{
						Strings.asr(),
						Strings.bNd(),
						Strings.bAQ(),
						Strings.bNE(),
						Strings.BUI()
					};
				}
				return new string[]
				{
					Strings.asr(),
					Strings.bNd(),
					Strings.bAQ(),
					Strings.bNE(),
					Strings.BUI(),
					Strings.baR(),
					Strings.bAr()
				};
			}

			internal string[] GetTagSetByVersionB(EvaluationContext context)
			{
				// The two branches differ only in the sixth entry: bKl without the tier flag, bNQ
				// with it.
				if (!ShapeBuilder2.HasTierFlag(context))
				{
					return new string[]
					{
						Strings.asr(),
						Strings.baR(),
						Strings.bAQ(),
						Strings.bAr(),
						Strings.bAq(),
						Strings.bKl(),
						Strings.BUI()
					};
				}
				return new string[]
				{
					Strings.asr(),
					Strings.baR(),
					Strings.bAQ(),
					Strings.bAr(),
					Strings.bAq(),
					Strings.bNQ(),
					Strings.BUI()
				};
			}

			internal string[] GetTagSetJoinedA(EvaluationContext context)
			{
				// PrependDefaultNames receives a new array on each call. GetTagSetJoinedB, C and D
				// follow the same pattern with other names.
				return ShapeBuilder2.PrependDefaultNames(new string[]
				{
					Strings.bAw(),
					Strings.bMu()
				});
			}

			internal string[] GetTagSetJoinedB(EvaluationContext context)
			{
				return ShapeBuilder2.PrependDefaultNames(new string[]
				{
					Strings.bgp(),
					Strings.bgQ(),
					Strings.bgq()
				});
			}

			internal string[] GetTagSetJoinedC(EvaluationContext context)
			{
				return ShapeBuilder2.PrependDefaultNames(new string[]
				{
					Strings.bAw(),
					Strings.bHU(),
					Strings.BNP()
				});
			}

			internal string[] GetTagSetFixedA(EvaluationContext context)
			{
				return new string[]
				{
					Strings.BNQ(),
					Strings.BOk(),
					Strings.BNP(),
					Strings.bmx()
				};
			}

			internal string[] GetTagSetJoinedD(EvaluationContext context)
			{
				return ShapeBuilder2.PrependDefaultNames(new string[]
				{
					Strings.bAw(),
					Strings.bAx(),
					Strings.bAy()
				});
			}

			internal string[] GetTagSetByKindB(EvaluationContext context)
			{
				// The two arrays differ only in the first entry: bAw when Code equals bie, BNQ
				// otherwise.
				if (!(context.Code == Strings.bie()))
				{
					return new string[]
					{
						Strings.BNQ(),
						Strings.BNP(),
						Strings.BNp(),
						Strings.bCl()
					};
				}
				return new string[]
				{
					Strings.bAw(),
					Strings.BNP(),
					Strings.BNp(),
					Strings.bCl()
				};
			}

			internal string AppendSuffix(string text)
			{
				return text + Strings.bdI();
			}

			internal IEnumerable<ColumnFormula> GetCombinedSeries()
			{
				// Same shape as GetCombinedIndicatorsAlt but over CreateSeriesSet, with the set
				// built from Strings.q() and false placed first.
				return Enumerable.Concat<ColumnFormula>(ShapeBuilder2.CreateSeriesSet(Strings.q(), false), ShapeBuilder2.CreateSeriesSet(Strings.bdI(), true));
			}

			internal string[] GetTagSetExtendedA(EvaluationContext context)
			{
				// Builds a new array of grooveTypes with bnq appended. GetTagSetExtendedB does the
				// same over grooveModes.
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.grooveTypes, new string[]
				{
					Strings.bnq()
				}));
			}

			internal ChartSettings GetFilterTResult(EvaluationContext context)
			{
				// BuildDialScene and BuildWheelPanel each get 90 here or in GetFilterVResult, and
				// 45 in GetFilterUResult and GetFilterWResult.
				return ShapeBuilder2.BuildDialScene(context, 90.0);
			}

			internal string[] GetTagSetExtendedB(EvaluationContext context)
			{
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.grooveModes, new string[]
				{
					Strings.bnq()
				}));
			}

			internal ChartSettings GetFilterUResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildDialScene(context, 45.0);
			}

			internal string[] GetTagSetC(EvaluationContext context)
			{
				return ShapeBuilder2.grooveTypes;
			}

			internal ChartSettings GetFilterVResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildWheelPanel(context, 90.0);
			}

			internal string[] GetTagSetD(EvaluationContext context)
			{
				return ShapeBuilder2.grooveModes;
			}

			internal ChartSettings GetFilterWResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildWheelPanel(context, 45.0);
			}

			internal string[] GetTagSetExtendedC(EvaluationContext context)
			{
				// GetTagSetExtendedC and GetTagSetExtendedD build identical arrays.
				// GetTagSetExtendedE appends bnS instead, and GetTagSetExtendedF appends both bnq
				// and bnT.
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.BaseLabels, new string[]
				{
					Strings.bnq()
				}));
			}

			internal ChartSettings GetFilterXResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildLabelPanel(context, Strings.ZL());
			}

			internal string[] GetTagSetExtendedD(EvaluationContext context)
			{
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.BaseLabels, new string[]
				{
					Strings.bnq()
				}));
			}

			internal ChartSettings GetFilterYResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildLabelPanel(context, Strings.rW());
			}

			internal string[] GetTagSetCombinedA(EvaluationContext context)
			{
				// ExpandedLabels is called on every request, and its result is copied into a new
				// array with bnq at the end.
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.ExpandedLabels(), new string[]
				{
					Strings.bnq()
				}));
			}

			internal ChartSettings GetFilterZResult(EvaluationContext context)
			{
				return ShapeBuilder2.BuildLabelPanel(context, Strings.bet());
			}

			internal string[] GetTagSetE(EvaluationContext context)
			{
				return ShapeBuilder2.BaseLabels;
			}

			internal string[] GetTagSetCombinedB(EvaluationContext context)
			{
				return ShapeBuilder2.ExpandedLabels();
			}

			internal string[] GetTagSetExtendedE(EvaluationContext context)
			{
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.BaseLabels, new string[]
				{
					Strings.bnS()
				}));
			}

			internal string[] GetTagSetExtendedF(EvaluationContext context)
			{
				return Enumerable.ToArray<string>(Enumerable.Concat<string>(ShapeBuilder2.BaseLabels, new string[]
				{
					Strings.bnq(),
					Strings.bnT()
				}));
			}

			internal string[] GetTagSetFixedB(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bnJ(),
					Strings.bnQ(),
					Strings.bnU(),
					Strings.bnV()
				};
			}

			internal bool FormulaIsNotExcludedB(ColumnFormula formula)
			{
				// Same rule as FormulaIsNotExcluded, with four excluded ids; a null Id passes.
				return formula.Id != Strings.cns() && formula.Id != Strings.cnT() && formula.Id != Strings.cnt() && formula.Id != Strings.cnU();
			}

			internal string[] GetTagSetFixedC(EvaluationContext context)
			{
				return new string[]
				{
					Strings.bnJ(),
					Strings.bnU(),
					Strings.bnV(),
					Strings.cnu(),
					Strings.cnV(),
					Strings.cnv()
				};
			}

			internal bool IsNotKnownInput(EvaluationContext context)
			{
				return !ShapeBuilder2.IsKnownInput(context);
			}

			internal bool PartIsInAllowedSet(ComponentType component)
			{
				// Enumerable.Contains over FlangeTypes uses the default equality comparer, so
				// Identifier must match an entry exactly.
				return Enumerable.Contains<string>(ShapeBuilder2.FlangeTypes, component.Identifier);
			}

			internal string AppendThirdSuffix(string text)
			{
				return text + Strings.bdI();
			}

			internal ColumnFormula BuildItemA(string text, double start, double end)
			{
				// The second argument depends on whether text ends with BNq, and EndsWith throws
				// on null text. BuildItemB differs only in passing IsSquareShape instead of
				// IsStandardShape as the predicate.
				return ShapeBuilder2.CreateSymbol(text, text.EndsWith(Strings.BNq()) ? Strings.bDS() : Strings.cnW(), start, end, new Func<EvaluationContext, bool>(ShapeBuilder2.IsStandardShape), Strings.q(), false);
			}

			internal ColumnFormula BuildItemB(string text, double start, double end)
			{
				return ShapeBuilder2.CreateSymbol(text, text.EndsWith(Strings.BNq()) ? Strings.bDS() : Strings.cnW(), start, end, new Func<EvaluationContext, bool>(ShapeBuilder2.IsSquareShape), Strings.q(), false);
			}
		}
	}
}
