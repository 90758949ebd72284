/*
 * Nested helper types for ShapeBuilder2: small classes that hold delegates or values and expose
 * instance methods shaped like the Func types used here, plain structs that bundle state, and two
 * static holders of cached delegates. The band classes turn a center and two offsets into an (Ini,
 * Fim) pair. RateModel and BundleBinder combine rate curves with fixed weights and constant
 * offsets. ValueSelector, CodeSelector and GatedCondition choose a delegate or array from checks
 * on the EvaluationContext, and ProductCatalog and ProductRecordEnumerator look up and expand
 * ComponentType entries. Delegate fields must be assigned before the methods that invoke them run,
 * and cache fields stay null until filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2
{
	/// <summary>
	/// Holds a center and two separate widths, so the lower edge sits LowerWidth below Center and
	/// the upper edge sits UpperWidth above it.
	/// </summary>
	private sealed class SymmetricBand
	{
		public Quantity Center;

		public Quantity LowerWidth;

		public Quantity UpperWidth;

		/// <summary>
		/// Returns (Center - LowerWidth, Center + UpperWidth); with Center 10, LowerWidth 2 and
		/// UpperWidth 3 the pair is (10 - 2, 10 + 3).
		/// </summary>
		internal (Quantity Ini, Quantity Fim) ComputeBand(Vector3 direction)
		{
			return (Center - LowerWidth, Center + UpperWidth);
		}
	}

	/// <summary>
	/// Like SymmetricBand, but the center is half of one of two stored quantities, chosen from the
	/// direction vector.
	/// </summary>
	private sealed class AdaptiveBand
	{
		public Quantity WideCenter;

		public Quantity LowerOffset;

		public Quantity UpperOffset;

		public Quantity NarrowCenter;

		/// <summary>
		/// Uses WideCenter when the absolute X component of direction exceeds 0.5 and NarrowCenter
		/// otherwise. Because the test is negated, an X of exactly 0.5 and a NaN X both take the
		/// narrow branch. For X = -0.8 the result is (WideCenter / 2 - LowerOffset, WideCenter / 2
		/// + UpperOffset); both centers are halved before the offsets apply.
		/// </summary>
		internal (Quantity Ini, Quantity Fim) ComputeAdaptiveBand(Vector3 direction)
		{
			if (!(Math.Abs(direction.X) > 0.5))
			{
				return (NarrowCenter / 2 - LowerOffset, NarrowCenter / 2 + UpperOffset);
			}
			return (WideCenter / 2 - LowerOffset, WideCenter / 2 + UpperOffset);
		}
	}

	/// <summary>
	/// Bundles rate curves as delegates, and its methods combine them with fixed weights and a
	/// constant 40. Every delegate a called method reads must be assigned, since invoking a null
	/// delegate throws NullReferenceException.
	/// </summary>
	private sealed class RateModel
	{
		public Func<double, double> BaseRate;

		public Func<double, double> StartRate;

		public Func<double, double> SpreadRate;

		public Func<double, double> ShiftRate;

		public Func<double, double> FeeRate;

		public Func<double, double> RiskRate;

		public Func<EvaluationContext, double> ExposureRate;

		public Func<double, double> DiscountRate;

		/// <summary>
		/// Weights BaseRate at the context value by 0.5 and the ResolveAmount result by 0.6, then
		/// adds 40. ScoreAtRate is the same formula with the rate standing in for both inputs.
		/// </summary>
		internal double ScoreWithBase(EvaluationContext context)
		{
			return 0.5 * BaseRate(context.Value) + 0.6 * ResolveAmount(context) + 40.0;
		}

		/// <summary>
		/// Produces ten entries in a fixed order: eight from CreateSeries and two from
		/// CreateColumn, each with a resource label, a code and a note. The six plain rate
		/// delegates and ExposureRate are passed with the values they hold when this runs.
		/// ScoreAtRate, TotalScore, TotalRateScore and ShiftedRate are bound to this instance and
		/// read the fields on every call, so later field changes reach only those. DiscountRate
		/// enters only through the TotalScore column. The last entry fills
		/// CachedDelegates.RateOf116Func on first use and reuses it afterwards.
		/// </summary>
		internal List<ColumnFormula> BuildSeries()
		{
			return new List<ColumnFormula>
			{
				CreateSeries(Resources.Strings.bRL(), Resources.Strings.CjO(), StartRate, Resources.Strings.bCI()),
				CreateSeries(Resources.Strings.bRl(), Resources.Strings.bsI(), BaseRate, Resources.Strings.q()),
				CreateSeries(Resources.Strings.bRM(), Resources.Strings.bsi(), SpreadRate, Resources.Strings.q()),
				CreateSeries(Resources.Strings.bRc(), Resources.Strings.bRD(), ShiftRate, Resources.Strings.q()),
				CreateSeries(Resources.Strings.bRd(), Resources.Strings.bRE(), FeeRate, Resources.Strings.q()),
				CreateSeries(Resources.Strings.bRm(), Resources.Strings.bsJ(), RiskRate, Resources.Strings.q()),
				CreateColumn(Resources.Strings.bRN(), Resources.Strings.bsj(), ExposureRate, new Func<double, double>(ScoreAtRate), Resources.Strings.bsX()),
				CreateColumn(Resources.Strings.bsG(), Resources.Strings.Cjn(), new Func<EvaluationContext, double>(TotalScore), new Func<double, double>(TotalRateScore), Resources.Strings.q()),
				CreateSeries(Resources.Strings.bRe(), Resources.Strings.bRF(), new Func<double, double>(ShiftedRate), Resources.Strings.q()),
				CreateSeries(Resources.Strings.bRf(), Resources.Strings.bRG(), CachedDelegates.RateOf116Func ?? (CachedDelegates.RateOf116Func = CachedDelegates.Instance.RateOf116), Resources.Strings.q())
			};
		}

		/// <summary>
		/// Example: with BaseRate(100) = 20 and rate 100, the score is 0.5 * 20 + 0.6 * 100 + 40 =
		/// 110.
		/// </summary>
		internal double ScoreAtRate(double rate)
		{
			return 0.5 * BaseRate(rate) + 0.6 * rate + 40.0;
		}

		/// <summary>
		/// Sums SpreadRate, RiskRate, DiscountRate and FeeRate at the context value, then adds 0.15
		/// of ShiftRate and 40. Unlike ScoreWithBase it uses context.Value, not ResolveAmount. If
		/// every curve returns 10, the result is 40 + 1.5 + 40 = 81.5.
		/// </summary>
		internal double TotalScore(EvaluationContext context)
		{
			return SpreadRate(context.Value) + RiskRate(context.Value) + DiscountRate(context.Value) + FeeRate(context.Value) + 0.15 * ShiftRate(context.Value) + 40.0;
		}

		/// <summary>
		/// Same sum as TotalScore with the rate as input, so the two agree whenever context.Value
		/// equals the rate.
		/// </summary>
		internal double TotalRateScore(double rate)
		{
			return SpreadRate(rate) + RiskRate(rate) + DiscountRate(rate) + FeeRate(rate) + 0.15 * ShiftRate(rate) + 40.0;
		}

		/// <summary>
		/// ShiftRate raised by the same 40 offset the other scores add.
		/// </summary>
		internal double ShiftedRate(double rate)
		{
			return ShiftRate(rate) + 40.0;
		}
	}

	/// <summary>
	/// Holds two curves, either of which may be null; each method picks one and falls back to the
	/// other, so if both are null the call throws NullReferenceException.
	/// </summary>
	private sealed class ValueSelector
	{
		public Func<double, double> PrimaryRate;

		public Func<double, double> FallbackRate;

		/// <summary>
		/// Prefers PrimaryRate whatever the context, then passes its result through RoundToTenth.
		/// </summary>
		internal double ApplyRounding(double value)
		{
			return RoundToTenth((PrimaryRate ?? FallbackRate)(value));
		}

		/// <summary>
		/// Contexts that IsBridgeType accepts prefer PrimaryRate, and all others prefer
		/// FallbackRate; each falls back to the other delegate when its preferred one is null.
		/// </summary>
		internal double SelectRate(EvaluationContext context)
		{
			if (!IsBridgeType(context))
			{
				return (FallbackRate ?? PrimaryRate)(context.Value);
			}
			return (PrimaryRate ?? FallbackRate)(context.Value);
		}
	}

	private sealed class ThresholdRule
	{
		public double FixedValue;

		public int MinimumCount;

		/// <summary>
		/// Returns FixedValue whatever the argument, giving a constant curve in the Func&lt;double,
		/// double&gt; shape.
		/// </summary>
		internal double FixedOutput(double value)
		{
			return FixedValue;
		}

		/// <summary>
		/// Inclusive comparison: with MinimumCount 2, a ClassifyKind result of 2 passes and 1
		/// fails.
		/// </summary>
		internal bool MeetsThreshold(EvaluationContext context)
		{
			return ClassifyKind(context) >= MinimumCount;
		}
	}

	/// <summary>
	/// Derives net rates from one BaseCurve by subtracting weighted inputs and fixed offsets;
	/// BaseCurve must be set before any method runs.
	/// </summary>
	private sealed class BundleBinder
	{
		public Func<double, double> BaseCurve;

		internal double NetRate(EvaluationContext context)
		{
			// Subtracts 0.6 of the ResolveAmount value and 60 from BaseCurve at the context value.
			// NetRateAt does the same with the rate used for both inputs.
			return BaseCurve(context.Value) - 0.6 * ResolveAmount(context) - 60.0;
		}

		internal double NetRateAt(double rate)
		{
			return BaseCurve(rate) - 0.6 * rate - 60.0;
		}

		internal double AdjustedNetRate(EvaluationContext context)
		{
			// NetRate minus a further 0.5 * amount + 0.5 * value + 30, with ResolveAmount called
			// twice. Example: BaseCurve 200, amount 100 and value 100 give 200 - 60 - 60 = 80,
			// then 80 - 130 = -50.
			return BaseCurve(context.Value) - 0.6 * ResolveAmount(context) - 60.0 - (0.5 * ResolveAmount(context) + 0.5 * context.Value + 30.0);
		}

		internal double StressedRate(double rate)
		{
			// Equals AdjustedNetRate when amount, value and rate are equal: 0.6 + 0.5 + 0.5 = 1.6
			// times the rate and 60 + 30 = 90. So StressedRate(100) with BaseCurve 200 also gives
			// -50.
			return BaseCurve(rate) - 1.6 * rate - 90.0;
		}
	}

	/// <summary>
	/// Keeps a product list and two code arrays; the code getters take an EvaluationContext, which
	/// gives them the Func&lt;EvaluationContext, string[]&gt; shape of CodeSelector's fields.
	/// </summary>
	private sealed class ProductCatalog
	{
		public List<ComponentType> Products;

		public string[] BaseCodes;

		public string[] ExtraCodes;

		internal ComponentType FindProduct(string name)
		{
			NameMatcher matcher = new NameMatcher();
			matcher.TargetName = name;
			// Returns the first product whose Identifier equals name under ordinal string
			// equality. Duplicates resolve to the earliest entry, and no match makes First throw
			// InvalidOperationException.
			return Products.First(matcher.MatchesName);
		}

		internal string[] GetBaseCodes(EvaluationContext context)
		{
			// Hands back the stored array itself, not a copy, so writes through the result change
			// BaseCodes for every later caller; GetBaseCodesAgain behaves the same way.
			return BaseCodes;
		}

		internal string[] GetCodesWithDefault(EvaluationContext context)
		{
			string defaultCode = Resources.Strings.bDU();
			// Builds a new array holding BaseCodes followed by one resource code, leaving
			// BaseCodes untouched; three base codes give a result of four.
			return BaseCodes.Concat(new string[1] { defaultCode }).ToArray();
		}

		internal string[] GetBaseCodesAgain(EvaluationContext context)
		{
			return BaseCodes;
		}

		internal string[] GetCodesWithExtra(EvaluationContext context)
		{
			string extraCode = Resources.Strings.bDV();
			// Same as GetCodesWithDefault, but appends a different resource code.
			return BaseCodes.Concat(new string[1] { extraCode }).ToArray();
		}

		internal string[] GetExtraCodes(EvaluationContext context)
		{
			// Returns the shared ExtraCodes array, as GetExtraCodesAgain also does.
			return ExtraCodes;
		}

		internal string[] GetExtraCodesAgain(EvaluationContext context)
		{
			return ExtraCodes;
		}
	}

	/// <summary>
	/// Captures the target name so that MatchesName can serve as the predicate for First in
	/// FindProduct.
	/// </summary>
	private sealed class NameMatcher
	{
		public string TargetName;

		internal bool MatchesName(ComponentType component)
		{
			// Ordinal equality: any difference in case counts as a mismatch, and a null TargetName
			// matches only a null Identifier.
			return component.Identifier == TargetName;
		}
	}

	/// <summary>
	/// Routes each request by HasOption on the context, using the primary delegates when it holds
	/// and the alternate ones otherwise.
	/// </summary>
	private sealed class CodeSelector
	{
		public Func<EvaluationContext, string[]> PrimaryCodes;

		public Func<EvaluationContext, string[]> AlternateCodes;

		public Func<EvaluationContext, ChartSettings> PrimaryItem;

		public Func<EvaluationContext, ChartSettings> AlternateItem;

		public Func<EvaluationContext, string[]> OptionalCodes;

		public string[] NamedCodes;

		internal string[] SelectCodes(EvaluationContext context)
		{
			// Only the chosen delegate is invoked, so the other may stay null as long as its
			// branch never occurs.
			if (!HasOption(context))
			{
				return AlternateCodes(context);
			}
			return PrimaryCodes(context);
		}

		internal ChartSettings SelectItem(EvaluationContext context)
		{
			if (!HasOption(context))
			{
				return AlternateItem(context);
			}
			return PrimaryItem(context);
		}

		internal string[] SelectOptionalCodes(EvaluationContext context)
		{
			// When the option is set, the result is always a one-element array holding a resource
			// code. Otherwise OptionalCodes is called if present, and a null OptionalCodes yields
			// an empty array rather than null.
			if (!HasOption(context))
			{
				if (OptionalCodes == null)
				{
					return new string[0];
				}
				return OptionalCodes(context);
			}
			return new string[1] { Resources.Strings.cnq() };
		}

		internal string[] CodesForName(string name)
		{
			// Names that IsKnownName rejects get null, not an empty array, so callers must test
			// for null; known names all share the same NamedCodes array.
			if (!IsKnownName(name))
			{
				return null;
			}
			return NamedCodes;
		}
	}

	private sealed class GatedCondition
	{
		public Func<EvaluationContext, bool> Predicate;

		internal bool IsUngatedAndTrue(EvaluationContext context)
		{
			// True only when HasOption is false and Predicate then returns true. Because &&
			// short-circuits, Predicate is not called when the option is set, and a null Predicate
			// throws only on the unset path.
			if (!HasOption(context) && Predicate(context))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Exposes the records of Source as (Categoria, Item, Centro) tuples. Source is read when
	/// GetEnumerator is called, so it must be set before enumeration, and each call starts a fresh
	/// pass.
	/// </summary>
	private sealed class ProductRecordEnumerator : IEnumerable<(string Categoria, string Item, string Centro)>
	{
		public ComponentType Source;

		public ProductRecordEnumerator(int state)
		{
		}

		public IEnumerator<(string Categoria, string Item, string Centro)> GetEnumerator()
		{
			return Enumerate(Source);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Lazy iterator over the cross product of DefaultKeys, each key's options and
		/// EmptyOptions. An empty option list or an empty EmptyOptions contributes one resource
		/// placeholder instead, so no key drops out. Example: two keys, the first with three
		/// options and the second with none, plus two EmptyOptions entries, give (3 + 1) * 2 = 8
		/// tuples.
		/// </summary>
		private static IEnumerator<(string Categoria, string Item, string Centro)> Enumerate(ComponentType component)
		{
			foreach (string category in component.DefaultKeys)
			{
				// GetOptions runs once per key, and EmptyOptions is enumerated again for each
				// item.
				foreach (string item in component.GetOptions(category).DefaultIfEmpty(Resources.Strings.q()))
				{
					foreach (string center in component.EmptyOptions.DefaultIfEmpty(Resources.Strings.q()))
					{
						// A key equal to one resource value is reported as another resource value
						// in the Categoria slot; item and center pass through unchanged.
						yield return (category != Resources.Strings.yx() ? category : Resources.Strings.q(), item, center);
					}
				}
			}
		}
	}

	private struct ChoiceContext
	{
		public EvaluationContext Context;
	}

	/// <summary>
	/// List-holding structs such as this one copy only the list reference, so every copy shares and
	/// can change the same list. A default instance has a null list, so Items must be assigned
	/// before use.
	/// </summary>
	private struct LabelEntries
	{
		public List<ComponentType> Items;
	}

	private struct GroupedEntries
	{
		public List<ComponentType> Items;
	}

	private struct BarbState
	{
		public bool IsFilled;

		public EvaluationContext Context;
	}

	private struct MarkFlag
	{
		public bool UseHeight;
	}

	/// <summary>
	/// Groups a context, two range ends, settings, a size and two dimensions into one value; as a
	/// struct it is copied on assignment, so changes to a copy do not reach the original.
	/// </summary>
	private struct SymbolFrame
	{
		public EvaluationContext Context;

		public double Start;

		public double End;

		public ChartSettings Settings;

		public Quantity Size;

		public double Width;

		public double Height;
	}

	private struct FrameFlag
	{
		public bool UseAlternate;
	}

	/// <summary>
	/// Text travels with each copy of the struct, but Flags is a reference, so all copies share one
	/// dictionary.
	/// </summary>
	private struct KeyMarks
	{
		public string Text;

		public Dictionary<string, bool> Flags;
	}

	private struct TagEntries
	{
		public List<ComponentType> Items;
	}

	private struct ValueDefault
	{
		public bool IsLeft;

		public EvaluationContext Context;
	}

	private struct TitleEntries
	{
		public List<ComponentType> Items;
	}

	private struct IdEntries
	{
		public List<ComponentType> Components;
	}

	private struct CategoryEntries
	{
		public List<ComponentType> Components;
	}

	private struct ChoiceFlag
	{
		public bool UseHeight;
	}

	private struct MarkContext
	{
		public EvaluationContext Context;
	}

	private struct SecondaryGroupedEntries
	{
		public List<ComponentType> Items;
	}

	private struct FrameQuantity
	{
		public Quantity Value;
	}

	private struct BandFlag
	{
		public bool UseAlternate;
	}

	/// <summary>
	/// Static delegate slots shared by every caller of ShapeBuilder2, each null until code assigns
	/// it. The X ?? (X = ...) form shown for CachedDelegates in BuildSeries fills a slot once and
	/// reuses it afterwards.
	/// </summary>
	private static class CachedFilters
	{
		public static Func<EvaluationContext, ChartSettings> ChartBuilder1;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder2;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder3;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder4;

		public static Func<EvaluationContext, string[]> TagSelector1;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder5;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder6;

		public static Func<EvaluationContext, bool> Condition1;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder7;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder8;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder9;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder10;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder11;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder12;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder13;

		public static Func<SectorConfig, bool> SectorFilter;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder14;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder15;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder16;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder17;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder18;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder19;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder20;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder21;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder22;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder23;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder24;

		public static Func<EvaluationContext, double> Measure1;

		public static Func<EvaluationContext, double> Measure2;

		public static Func<EvaluationContext, double> Measure3;

		public static Func<EvaluationContext, double> Measure4;

		public static Func<EvaluationContext, bool> Condition2;

		public static Func<char, bool> CharFilter;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder25;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder26;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder27;

		public static Func<EvaluationContext, bool> Condition3;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder28;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder29;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder30;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder31;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder32;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder33;

		public static Func<EvaluationContext, bool> Condition4;

		public static Func<EvaluationContext, bool> Condition5;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder34;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder35;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder36;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder37;

		public static Func<EvaluationContext, bool> Condition6;

		public static Func<EvaluationContext, bool> Condition7;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder38;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder39;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder40;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder41;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder42;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder43;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder44;

		public static Func<EvaluationContext, double> Measure5;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder45;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder46;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder47;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder48;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder49;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder50;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder51;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder52;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder53;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder54;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder55;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder56;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder57;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder58;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder59;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder60;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder61;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder62;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder63;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder64;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder65;

		public static Func<EvaluationContext, string> TextSelector;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder66;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder67;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder68;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder69;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder70;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder71;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder72;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder73;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder74;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder75;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder76;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder77;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder78;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder79;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder80;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder81;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder82;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder83;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder84;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder85;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder86;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder87;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder88;

		public static Func<EvaluationContext, bool> Condition8;

		public static Func<EvaluationContext, string[]> TagSelector2;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder89;

		public static Func<EvaluationContext, string[]> TagSelector3;

		public static Func<EvaluationContext, string[]> TagSelector4;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder90;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder91;

		public static Func<EvaluationContext, bool> Condition9;

		/// <summary>
		/// Judged by their delegate types, this slot maps a UnitCatalog to a string-keyed
		/// dictionary and ComponentFromMapCache builds a UnitCatalog from an object.
		/// </summary>
		public static Func<UnitCatalog, Dictionary<string, object>> ComponentToMapCache;

		public static Func<object, UnitCatalog> ComponentFromMapCache;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder92;

		public static Func<EvaluationContext, bool> Condition10;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder93;

		public static Func<EvaluationContext, string[]> TagSelector5;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder94;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder95;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder96;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder97;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder98;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder99;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder100;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder101;

		public static Func<EvaluationContext, ChartSettings> ChartBuilder102;

		public static Func<EvaluationContext, string[]> TagSelector6;

		public static Func<EvaluationContext, ChartSettings> BuildDiagramCallback;

		public static Func<EvaluationContext, string> FormatCountLabelCallback;

		public static Func<char, bool> DigitFilter;

		public static Func<EvaluationContext, ChartSettings> G;

		public static Func<EvaluationContext, bool> kkg;

		public static Func<UnitCatalog, Dictionary<string, object>> kkp;
	}

	private sealed partial class CachedDelegates
	{
		/// <summary>
		/// Static delegate caches, null until first filled, so any reader must test for null or
		/// fill the slot before invoking it.
		/// </summary>
		public static Func<EvaluationContext, double> CachedCostByItem;
		public static Func<double, double> CachedCostByValue;
		public static Func<EvaluationContext, double> CachedWeightByItem;
		public static Func<double, double> CachedWeightByValue;
		public static Func<KeyValuePair<string, double?>, string> DoubleEntryKeySelector;
		public static Func<KeyValuePair<string, double?>, object> DoubleEntryValueSelector;
		public static Func<double, double> ScaleHeavyFunc;
		public static Func<double, double> ScaleLightFunc;
		public static Func<double, double> ScaleMediumFunc;
		public static Func<double, double> ScaleMediumLowFunc;
		public static Func<double, double> ScaleSmallFunc;
		public static Func<double, double> ScaleWideFunc;
		public static Func<double, double> ScaleTightFunc;
		public static Func<double, double> ScaleMinimalFunc;
		public static Func<double, double> ComputeCurveBFunc;
		public static Func<double, double> ComputeCurveCFunc;
		public static Func<double, double> ComputeCurveDFunc;
		public static Func<double, double> ComputeCurveEFunc;
		public static Func<double, double> ComputeCurveGFunc;
		public static Func<double, double> ComputeCurveIFunc;
		public static Func<double, double> CalcABFunc;
		public static Func<double, double> Identity2Func;
		public static Func<double, double> ScaleAC34Func;
		public static Func<double, double> ScaleAC11Func;
		public static Func<double, double> ScaleAD09Func;
		public static Func<double, double> ScaleAD23Func;
		public static Func<double, double> ScaleAE25Func;
		public static Func<double, double> ScaleAE12Func;
		public static Func<double, double> ScaleAF3Func;
		public static Func<double, double> ScaleAF22Func;
		public static Func<double, double> ScaleAG46Func;
		public static Func<double, double> ScaleAG1Func;
		public static Func<double, double> ScaleAH36Func;
		public static Func<double, double> ScaleAH28Func;
		public static Func<double, double> ScaleAI12Func;
		public static Func<double, double> ScaleAI32Func;
		public static Func<double, double> ScaleAJ16Func;
		public static Func<double, double> ScaleAJ2Func;
		public static Func<double, double> ScaleAK06Func;
		public static Func<double, double> ScaleAK26Func;
		public static Func<double, double> ScaleAL09Func;
		public static Func<double, double> ScaleAL06Func;
		public static Func<double, double> ScaleAM17Func;
		public static Func<double, double> ScaleAM28Func;
		public static Func<double, double> ScaleAN1Func;
		public static Func<double, double> ScaleAN28Func;
		public static Func<double, double> ScaleAO16Func;
		public static Func<double, double> ScaleAO3Func;
		public static Func<double, double> ScaleAP12Func;
		public static Func<double, double> ScaleAP16Func;
		public static Func<double, double> ScaleAQ18Func;
		public static Func<double, double> ScaleAQ05Func;
		public static Func<double, double> ScaleAR12Func;
		public static Func<double, double> ScaleAR8Func;
		public static Func<double, double> ScaleAS10Func;
		public static Func<double, double> ScaleAs24Func;
		public static Func<double, double> ScaleAT26Func;
		public static Func<double, double> ScaleAT18Func;
		public static Func<double, double> ScaleAU15Func;
		public static Func<double, double> ScaleAU12Func;
		public static Func<double, double> ScaleAV5Func;
		public static Func<double, double> ScaleAV24Func;
		public static Func<double, double> ScaleAW26Func;
		public static Func<double, double> ScaleAW12Func;
		public static Func<double, double> ScaleAX5Func;
		public static Func<double, double> ScaleAX21Func;
		public static Func<double, double> ScaleAY06Func;
		public static Func<double, double> ScaleAY19Func;
		public static Func<double, double> ScaleAZ12Func;
		public static Func<double, double> ScaleAZ4Func;
		public static Func<double, double> ScaleBA14Func;
		public static Func<double, double> ScaleBa1Func;
		public static Func<double, double> ScaleBB22Func;
		public static Func<double, double> ScaleBb1Func;
		public static Func<double, double> ScaleBC36Func;
		public static Func<double, double> ScaleBc3Func;
		public static Func<double, double> ScaleBD09Func;
		public static Func<double, double> ScaleBd18Func;
		public static Func<double, double> ScaleBE14Func;
		public static Func<double, double> ScaleBe22Func;
		public static Func<double, double> ScaleBF24Func;
		public static Func<double, double> ScaleBf8Func;
		public static Func<double, double> ScaleBG16Func;
		public static Func<double, double> ScaleBg1Func;
		public static Func<double, double> ScaleBH2Func;
		public static Func<double, double> ScaleBh24Func;
		public static Func<double, double> ScaleBI36Func;
		public static Func<double, double> ScaleBi14Func;
		public static Func<double, double> ScaleBJ16Func;
		public static Func<double, double> ScaleBj18Func;
		public static Func<double, double> ScaleBK13Func;
		public static Func<double, double> ScaleBk16Func;
		public static Func<double, double> ConstantTwoFunc;
		public static Func<double, double> ScaleBX14Func;
		public static Func<double, double> ScaleBx35Func;
		public static Func<double, double> ScaleBY02Func;
		public static Func<double, double> ScaleBy28Func;
		public static Func<double, double> ScaleBZ5Func;
		public static Func<double, double> ScaleBz4Func;
		public static Func<double, double> ScaleBA4Func;
		public static Func<double, double> ScaleBa145Func;
		public static Func<double, double> ScaleBB055Func;
		public static Func<double, double> Identity22Func;
		public static Func<double, double> ApplyGlobalRoundFunc;
		/// <summary>
		/// Read and, when null, assigned from CachedDelegates.Instance.RateOf116 by the last entry
		/// of RateModel.BuildSeries, so every later BuildSeries call reuses the same delegate.
		/// </summary>
		public static Func<double, double> RateOf116Func;
		public static Func<double, bool> IsNotNaNFunc;
		public static Func<HexColor, bool> ColorIsKindEFunc;
		/// <summary>
		/// Predicate&lt;T&gt; and Func&lt;T, bool&gt; are distinct delegate types, so slots of one
		/// kind cannot be assigned to the other even where the signatures match.
		/// </summary>
		public static Predicate<SectorConfig> SectorKeyIsAimOrBhdPredicate;
		public static Predicate<SectorConfig> SectorKeyIsBaiBhrOrAimPredicate;
		public static Predicate<SectorConfig> SectorIsKindHPredicate;
		public static Func<SectorConfig, bool> SectorKeyIsBROFunc;
		public static Func<SectorConfig, bool> SectorKeyIsZmFunc;
		public static Func<SectorConfig, bool> SectorKeyIsCDBFunc;
		public static Func<KeyValuePair<string, string>, object> GetBoolEntryAsNumberFunc;
		public static Func<KeyValuePair<string, string>, string> GetKeyOfBoolEntryFunc;
		public static Func<SeriesConfig, bool> IsTypeMatchFunc;
		public static Func<string, string> AppendSeparatorFunc;
		public static Func<string, string> AppendSecondSeparatorFunc;
		public static Predicate<string> StartsWithPrefixBPredicate;
		public static Predicate<string> StartsWithPrefixMPredicate;
		public static Predicate<string> StartsWithOtherPredicate;
		public static Func<string, bool> NotContainsSeparatorFunc;
		public static Func<string, bool> NotContainsEitherFunc;
		public static Func<string, bool> LabelIsNotSpecialFunc;
		public static Predicate<ColumnFormula> IsItemCodeMatchPredicate;
		public static Func<IEnumerable<ColumnFormula>> GetCombinedIndicatorsAltFunc;
		public static Func<ComponentType, bool> PartIsKindAFunc;
		public static Func<ComponentType, bool> PartIsKindEFunc;
		public static Func<ComponentType, bool> IsSubtypeMatchFunc;
		public static Func<EvaluationContext, double> ComputeBaseRangeFunc;
		public static Func<EvaluationContext, double> ComputeMinSpreadFunc;
		public static Func<EvaluationContext, double> ComputeSpreadFactorFunc;
		public static Func<EvaluationContext, double> ComputeCurveFFunc;
		public static Func<EvaluationContext, double> ComputeCurveHFunc;
		public static Func<EvaluationContext, double> CalcBOLimitedFunc;
		public static Func<EvaluationContext, double> CalcBoPositiveFunc;
		public static Func<EvaluationContext, double> CalcBPLevelFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterFResultFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterGResultFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterHResultFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterIResultFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterJResultFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterKResultFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterLResultFunc;
		public static Func<EvaluationContext, ChartSettings> GetFilterMResultFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBKAttributeFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBkAttributeFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBLAttributeFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBlAttributeFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBMAttributeFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBmAttributeFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBNFalseFunc;
		public static Func<EvaluationContext, ChartSettings> CalcBnMatchKindFunc;
		public static Func<EvaluationContext, string[]> GetTagSetAEFunc;
		public static Func<EvaluationContext, string[]> GetTagSetAFFunc;
		public static Func<EvaluationContext, string[]> GetTagSetAGFunc;
		public static Func<EvaluationContext, string[]> GetTagSetBEFunc;
		public static Func<EvaluationContext, string[]> GetTagSetBFFunc;
		public static Func<EvaluationContext, string[]> GetTagSetBGFunc;
		public static Func<EvaluationContext, string[]> GetTagSetMergedFunc;
		public static Func<EvaluationContext, string[]> GetTagSetByVersionFunc;
		public static Func<EvaluationContext, string[]> GetTagSetByVersionBFunc;
		public static Func<EvaluationContext, string[]> GetTagSetJoinedAFunc;
		public static Func<EvaluationContext, string[]> GetTagSetJoinedBFunc;
		public static Func<EvaluationContext, string[]> GetTagSetJoinedCFunc;
		public static Func<EvaluationContext, string[]> GetTagSetFixedAFunc;
		public static Func<EvaluationContext, string[]> GetTagSetJoinedDFunc;
		public static Func<EvaluationContext, string[]> GetTagSetByKindBFunc;
		public static Func<EvaluationContext, string[]> SelectFilteredLabelsFunc;
		public static Func<EvaluationContext, string[]> SelectFixedLabelsFunc;
	}

	private struct CurveLookup
	{
		public ComponentType Component;
	}

	/// <summary>
	/// A default Bounds has every number at 0 and IsClamped false, so an unset instance reads as an
	/// empty, unclamped area.
	/// </summary>
	private struct Bounds
	{
		public double Left;

		public double Right;

		public double Top;

		public double Bottom;

		public double Width;

		public double Height;

		public double Spacing;

		public double Margin;

		public bool IsClamped;
	}

	private struct ScaledPlacement
	{
		public EvaluationContext Context;

		public double Factor;

		public double Minimum;
	}

	private struct StrokeCollection
	{
		public Quantity Bottom;

		public Quantity Top;

		public ChartSettings Settings;
	}

	private struct LayoutState
	{
		public ComponentType Item;

		public string Suffix;

		public EvaluationContext Context;

		public bool IsAlternate;
	}

	private struct PointSet
	{
		public List<Vector3> Directions;
	}

	private struct FunctionTable
	{
		public List<ComponentType> Types;

		public ComponentType SizedType;

		public ComponentType ConvertedType;
	}

	private struct ItemSet
	{
		public List<ComponentType> A;
	}

	private struct ElementCollection
	{
		public List<ComponentType> Items;
	}

	private struct GroupRef
	{
		public List<ComponentType> Items;
	}

	/// <summary>
	/// Holds a list of double arrays; copies of the struct share both the list and each array in
	/// it.
	/// </summary>
	private struct PointList
	{
		public List<double[]> A;
	}

	private struct AliasEntries
	{
		public List<ComponentType> Sections;
	}

	private struct AliasedSymbolState
	{
		public ComponentType Item;

		public string MiddleSuffix;

		public string NominalSuffix;

		public EvaluationContext Context;

		public bool UseWeight;
	}

	private struct CodeEntries
	{
		public List<ComponentType> Types;
	}

	/// <summary>
	/// Same shape as LayoutState: a component, a suffix string, the context and one flag.
	/// </summary>
	private struct CodedSymbolState
	{
		public ComponentType Component;

		public string Suffix;

		public EvaluationContext Context;

		public bool Alternate;
	}

	private struct PairedLabelState
	{
		public ChartSettings Chart;

		public Quantity Depth;

		public double WallThickness;

		public EvaluationContext Context;

		public double Adjusted;
	}

	private struct OwnerEntries
	{
		public List<ComponentType> Items;
	}

	private struct OffsetSymbolState
	{
		public bool UseRange;

		public ChartSettings Chart;

		public Quantity Diameter;

		public Quantity Width;

		public Quantity Height;
	}

	private struct TypedValueState
	{
		public ChartSettings A;
	}

	private struct RingSegmentState
	{
		public double Elevation;

		public Quantity Width;

		public Quantity Thickness;

		public Quantity Flange;

		public ChartSettings Settings;
	}

	private struct GroupEntries
	{
		public List<ComponentType> Items;
	}

	/// <summary>
	/// Shares Chart, Depth, WallThickness and Context with PairedLabelState, and adds Width and
	/// OuterSize.
	/// </summary>
	private struct LabelGroupState
	{
		public Quantity Width;

		public double WallThickness;

		public Quantity Depth;

		public ChartSettings Chart;

		public Quantity OuterSize;

		public EvaluationContext Context;
	}

	private struct RefEntries
	{
		public List<ComponentType> Items;
	}

	/// <summary>
	/// String keys map to object values, so numbers stored here are boxed; copies of the struct
	/// share the dictionary.
	/// </summary>
	private struct TextValues
	{
		public Dictionary<string, object> Values;
	}

	private struct CurveContext
	{
		public ComponentType Component;

		public string Suffix;

		public EvaluationContext Context;

		public bool UseTotals;
	}

	private struct ItemCollection
	{
		public List<ComponentType> Items;
	}

	/// <summary>
	/// Two half-widths, a height and a point list travel together; Points is a reference, so a copy
	/// of this struct shares the same list and arrays.
	/// </summary>
	private struct ProfileData
	{
		public double BaseHalfWidth;

		public double TopHalfWidth;

		public double Height;

		public List<double[]> Points;
	}

	/// <summary>
	/// Like the other list-wrapping structs, its default value has a null Items list, which must be
	/// assigned before use.
	/// </summary>
	private struct EntryCollection
	{
		public List<ComponentType> Items;
	}
}
