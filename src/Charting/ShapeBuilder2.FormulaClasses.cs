/*
 * Nested helper classes of ShapeBuilder2, each holding a few public fields and exposing methods
 * that other ShapeBuilder2 code can pass as delegates or predicates. They fall into a few groups:
 * identifier matchers, selectors that branch on outer-class tests such as IsKnownInput,
 * IsStandardShape or IsListedPart, linear and scaled transforms of Slope * value + Intercept, the
 * Curve2 profile geometry, and cashflow, pricing and report helpers. No instance validates its
 * fields. Callers must fill every field a method reads before calling it, because an unset
 * delegate field is null and invoking it throws NullReferenceException. Most results come from
 * outer-class helpers such as RoundToTenth, AddSizedPart and GetVariable, so the classes mainly
 * decide which helper runs and with what arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Catalog;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2
{
	private sealed partial class Cashflow
	{
		/// <summary>
		/// Returns 0 when Base is null. Otherwise a strictly positive context variable bCn
		/// overrides the formula. For example, a variable of 12 returns 12, while 0, a negative
		/// value or NaN fails the &gt; 0 test and evaluates Base.
		/// </summary>
		internal double BaseAmount(EvaluationContext context)
		{
			if (Base != null)
			{
				if (!(context.GetVariable(Resources.Strings.bCn()) > 0.0))
				{
					return Base.Evaluate(context);
				}
				return context.GetVariable(Resources.Strings.bCn());
			}
			return 0.0;
		}

		/// <summary>
		/// Same override rule as BaseAmount, but the fallback is the constant DefaultValue rather
		/// than a formula.
		/// </summary>
		internal double FallbackRate(EvaluationContext context)
		{
			if (!(context.GetVariable(Resources.Strings.BTF()) > 0.0))
			{
				return DefaultValue;
			}
			return context.GetVariable(Resources.Strings.BTF());
		}

		/// <summary>
		/// The triple is built by ActiveSplit for bridge types and by LowerSelector otherwise, both
		/// fed FallbackRate. TotalAmount reads v, Payoff reads D, and Spread reads D or Q.
		/// </summary>
		internal (double D, double Q, double v) SplitAmounts(EvaluationContext context)
		{
			if (!IsBridgeType(context))
			{
				return LowerSelector(context, FallbackRate(context));
			}
			return ActiveSplit(context, FallbackRate(context));
		}

		/// <summary>
		/// Deduction is a delegate field here, and the result is clamped at zero. Gross 100 with
		/// Deduction 30 gives 70, while Gross 100 with Deduction 120 gives 0 rather than -20.
		/// </summary>
		internal double NetExcess(EvaluationContext context)
		{
			if (Deduction != null)
			{
				return Math.Max(0.0, Gross(context) - Deduction(context));
			}
			return 0.0;
		}

		internal double TotalAmount(EvaluationContext context)
		{
			// Each term is evaluated afresh, so SplitAmounts computes its whole tuple even though
			// only v is summed.
			return this.BaseAmount(context) + this.SplitAmounts(context).v + this.NetExcess(context);
		}

		/// <summary>
		/// The argument is ignored, so this acts as a constant function that always yields
		/// DefaultValue.
		/// </summary>
		internal double FixedRate(double value)
		{
			return DefaultValue;
		}
	}

	private sealed class Adjustment
	{
		public Func<EvaluationContext, double> Amount;

		public Cashflow Cashflow;

		/// <summary>
		/// An amount above half of Gross is shifted by TotalAmount - Gross. With Gross 100, Total
		/// 130 and amount 60, the result is 90. An amount of exactly 50 is not above half and comes
		/// back unchanged.
		/// </summary>
		internal double Adjusted(EvaluationContext context)
		{
			double amount = Amount(context);
			double gross = Cashflow.Gross(context);
			if (!(amount > 0.5 * gross))
			{
				return amount;
			}
			return amount + Cashflow.TotalAmount(context) - gross;
		}
	}

	private sealed class Payoff
	{
		public Func<EvaluationContext, double> Fallback;

		public Cashflow Cashflow;

		/// <summary>
		/// Non-bridge contexts use the Fallback delegate. Bridge contexts add twice
		/// Cashflow.SelectValue to the D part of the split.
		/// </summary>
		internal double Compute(EvaluationContext context)
		{
			if (!IsBridgeType(context))
			{
				return Fallback(context);
			}
			return Cashflow.SplitAmounts(context).D + 2.0 * Cashflow.SelectValue(context);
		}
	}

	private sealed class Spread
	{
		public Func<EvaluationContext, double> UpValue;

		public Func<EvaluationContext, double> DownValue;

		public Cashflow Cashflow;

		/// <summary>
		/// The branching is the reverse of Payoff: bridge contexts take the supplied delegate, and
		/// the others compute from the split. UseUpper makes this method take Q while DownPayoff
		/// takes D, and clearing it swaps the two. The ternary runs SplitAmounts only once.
		/// </summary>
		internal double UpPayoff(EvaluationContext context)
		{
			if (!IsBridgeType(context))
			{
				return (Cashflow.UseUpper ? Cashflow.SplitAmounts(context).Q : Cashflow.SplitAmounts(context).D) + 2.0 * Cashflow.SelectValue(context);
			}
			return UpValue(context);
		}

		internal double DownPayoff(EvaluationContext context)
		{
			if (!IsBridgeType(context))
			{
				return (Cashflow.UseUpper ? Cashflow.SplitAmounts(context).D : Cashflow.SplitAmounts(context).Q) + 2.0 * Cashflow.SelectValue(context);
			}
			return DownValue(context);
		}
	}

	private sealed class CodeMatcher
	{
		public string Code;

		/// <summary>
		/// Ordinal, case-sensitive equality. A null Code matches only a null Identifier. The other
		/// single-field matchers below compare Identifier the same way.
		/// </summary>
		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Code;
		}
	}

	private sealed class Hedge
	{
		public ColumnFormula Base;

		/// <summary>
		/// Same positive-variable override as Cashflow.BaseAmount, using the variable BNp and
		/// falling back to evaluating Base.
		/// </summary>
		internal double HedgeRate(EvaluationContext context)
		{
			if (!(context.GetVariable(Resources.Strings.BNp()) > 0.0))
			{
				return Base.Evaluate(context);
			}
			return context.GetVariable(Resources.Strings.BNp());
		}

		internal double HedgeAmount(EvaluationContext context)
		{
			// Adds twice the hedge rate to the first item returned by the outer ComputeBounds.
			return ComputeBounds(context).Item1 + 2.0 * this.HedgeRate(context);
		}
	}

	private sealed class Linear
	{
		public double Slope;

		public double Intercept;

		public bool UseAlternate;

		/// <summary>
		/// Rounded through RoundToTenth, unlike Evaluate, which returns the raw line value.
		/// </summary>
		internal double Smooth(double value)
		{
			return RoundToTenth(Slope * value + Intercept);
		}

		internal double Evaluate(EvaluationContext context)
		{
			// Weight replaces Value only when UseAlternate is set and Weight is positive. With
			// Slope 2, Intercept 1, Weight 0 and Value 5, the result is 11.
			return Slope * ((UseAlternate && context.Weight > 0.0) ? context.Weight : context.Value) + Intercept;
		}
	}

	private sealed class KeyMatcher
	{
		public string Key;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Key;
		}
	}

	private sealed class GroupClosure
	{
		public Func<EvaluationContext, string[]> Primary;

		public Func<EvaluationContext, string[]> Secondary;

		public Func<EvaluationContext, ChartSettings> PrimaryRow;

		public Func<EvaluationContext, ChartSettings> SecondaryRow;

		public Func<EvaluationContext, string[]> Fallback;

		public string[] EmptyValues;

		/// <summary>
		/// A known input takes the Primary delegate, anything else the Secondary. Row and
		/// FallbackNames apply the same test, so the names and the row always come from the same
		/// branch.
		/// </summary>
		internal string[] Names(EvaluationContext context)
		{
			if (!IsKnownInput(context))
			{
				return Secondary(context);
			}
			return Primary(context);
		}

		internal ChartSettings Row(EvaluationContext context)
		{
			if (!IsKnownInput(context))
			{
				return SecondaryRow(context);
			}
			return PrimaryRow(context);
		}

		/// <summary>
		/// Returns a new empty array for known input or for a missing Fallback, so callers never
		/// get null from this method.
		/// </summary>
		internal string[] FallbackNames(EvaluationContext context)
		{
			if (!IsKnownInput(context))
			{
				if (Fallback == null)
				{
					return new string[0];
				}
				return Fallback(context);
			}
			return new string[0];
		}
	}

	private sealed class Gate
	{
		public Func<EvaluationContext, bool> Condition;

		internal bool Allows(EvaluationContext context)
		{
			// The && short-circuits, so Condition is never invoked for known input.
			return !IsKnownInput(context) && Condition(context);
		}
	}

	private sealed class LabelClosure
	{
		public Func<string, string[]> Resolver;

		public GroupClosure Lookup;

		internal string[] Resolve(string text)
		{
			// Known names return the shared Lookup.EmptyValues array. Any other text goes to
			// Resolver, and a null Resolver yields null rather than an empty array.
			if (!IsKnownName2(text))
			{
				return Resolver?.Invoke(text);
			}
			return Lookup.EmptyValues;
		}
	}

	private sealed class RateFilter
	{
		public double Threshold;

		internal bool Accepts(string text)
		{
			// Values up to 65.000000001, including 65 itself, take the first branch and reject
			// only the bOL string. 66 rejects only Bmf. NaN fails the comparison and takes the
			// first branch.
			if (!(Threshold > 65.000000001))
			{
				return text != Resources.Strings.bOL();
			}
			return text != Resources.Strings.Bmf();
		}
	}

	private sealed class NameFilter3
	{
		public ComponentType Position;

		internal bool Includes(string text)
		{
			// Only the Zq text is restricted: it passes when Position's identifier appears in
			// FlangeSizes. All other text passes.
			return text != Resources.Strings.Zq() || FlangeSizes.Contains(Position.Identifier);
		}
	}

	private sealed class KeyListBinding
	{
		public string[] Values;

		public Func<string, string[]> Resolver;

		internal string[] Lookup(string text)
		{
			// Same known-name rule as LabelClosure, but it returns its own Values array.
			if (!IsKnownName2(text))
			{
				return Resolver?.Invoke(text);
			}
			return Values;
		}
	}

	private sealed class ConfigBinding
	{
		public Func<EvaluationContext, ChartSettings> Primary;

		internal ChartSettings Select(EvaluationContext context)
		{
			// Special forms ignore Primary entirely and build from BuildBaseBlock.
			if (!IsSpecialForm(context))
			{
				return Primary(context);
			}
			return BuildBaseBlock(context);
		}
	}

	private sealed class Line2
	{
		public double Slope;

		public double Intercept;

		public bool UseAlternate;

		internal double Smooth(double value)
		{
			// Identical formula to Linear.Smooth. Rounding applies here and not in Evaluate.
			return RoundToTenth(Slope * value + Intercept);
		}

		internal double Evaluate(EvaluationContext context)
		{
			return Slope * ((UseAlternate && context.Weight > 0.0) ? context.Weight : context.Value) + Intercept;
		}
	}

	private sealed class LabelMatcher2
	{
		public string Label;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Label;
		}
	}

	private sealed class Selector
	{
		public Func<EvaluationContext, string[]> Primary;

		public Func<EvaluationContext, string[]> Secondary;

		public Func<EvaluationContext, ChartSettings> PrimaryRow;

		public Func<EvaluationContext, ChartSettings> SecondaryRow;

		public Func<EvaluationContext, string[]> Fallback;

		public string[] FirstValues;

		public string[] SecondValues;

		public Func<string, string[]> Resolver;

		/// <summary>
		/// Branches on IsStandardShape, with the same primary/secondary pairing that GroupClosure
		/// uses.
		/// </summary>
		internal string[] Names(EvaluationContext context)
		{
			if (!IsStandardShape(context))
			{
				return Secondary(context);
			}
			return Primary(context);
		}

		internal ChartSettings Row(EvaluationContext context)
		{
			if (!IsStandardShape(context))
			{
				return SecondaryRow(context);
			}
			return PrimaryRow(context);
		}

		/// <summary>
		/// A new empty array for standard shapes or a null Fallback.
		/// </summary>
		internal string[] FallbackNames(EvaluationContext context)
		{
			if (!IsStandardShape(context))
			{
				if (Fallback == null)
				{
					return new string[0];
				}
				return Fallback(context);
			}
			return new string[0];
		}

		internal string[] Lookup(string text)
		{
			// Text is compared case-insensitively with boU first and then bou, so text matching
			// both returns FirstValues. A null array skips its own check and lets the text fall
			// through to the next one. Unmatched text goes to Resolver and may come back null.
			if (FirstValues == null || !string.Equals(text, Resources.Strings.boU(), StringComparison.OrdinalIgnoreCase))
			{
				if (SecondValues == null || !string.Equals(text, Resources.Strings.bou(), StringComparison.OrdinalIgnoreCase))
				{
					return Resolver?.Invoke(text);
				}
				return SecondValues;
			}
			return FirstValues;
		}
	}

	private sealed class Gate2
	{
		public Func<EvaluationContext, bool> Condition;

		internal bool Allows(EvaluationContext context)
		{
			// Condition runs only for non-standard shapes.
			return !IsStandardShape(context) && Condition(context);
		}
	}

	private sealed class TagMatcher2
	{
		public string Tag;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Tag;
		}
	}

	private sealed class MultiSelector
	{
		public Func<EvaluationContext, string[]> PrimaryNames;

		public Func<EvaluationContext, string[]> SecondaryNames;

		public Func<EvaluationContext, ChartSettings> PrimaryRow;

		public Func<EvaluationContext, ChartSettings> SecondaryRow;

		public Func<EvaluationContext, string[]> Fallback;

		public Func<string, string[]> Resolver;

		/// <summary>
		/// Chooses by IsListedPart: listed parts take PrimaryNames.
		/// </summary>
		internal string[] Names(EvaluationContext context)
		{
			if (!IsListedPart(context))
			{
				return SecondaryNames(context);
			}
			return PrimaryNames(context);
		}

		internal ChartSettings Row(EvaluationContext context)
		{
			if (!IsListedPart(context))
			{
				return SecondaryRow(context);
			}
			return PrimaryRow(context);
		}

		internal string[] FallbackNames(EvaluationContext context)
		{
			if (!IsListedPart(context))
			{
				if (Fallback == null)
				{
					return new string[0];
				}
				return Fallback(context);
			}
			return new string[0];
		}

		internal string[] Lookup(string text)
		{
			// Text equal to bQq, ignoring case, returns the outer DefaultValues, not a field of
			// this instance.
			if (!string.Equals(text, Resources.Strings.bQq(), StringComparison.OrdinalIgnoreCase))
			{
				return Resolver?.Invoke(text);
			}
			return DefaultValues;
		}
	}

	private sealed class Gate3
	{
		public Func<EvaluationContext, bool> Condition;

		internal bool Allows(EvaluationContext context)
		{
			// Condition runs only when the part is not listed.
			return !IsListedPart(context) && Condition(context);
		}
	}

	private sealed class Finder
	{
		public List<ComponentType> Items;

		public Func<EvaluationContext, ChartSettings> PrimaryProvider;

		public Func<EvaluationContext, ChartSettings> SecondaryProvider;

		/// <summary>
		/// First throws InvalidOperationException when no item has this identifier, so callers rely
		/// on the item being present in Items.
		/// </summary>
		internal ComponentType FindItem(string text)
		{
			var matcher = new PathMatcher();
			matcher.Path = text;
			return Items.First(matcher.Matches);
		}

		/// <summary>
		/// Primary passes false and Secondary passes true as the last argument to AddCoreElements.
		/// The two differ only in that flag and in their provider.
		/// </summary>
		internal ChartSettings Primary(EvaluationContext context)
		{
			return AddCoreElements(PrimaryProvider(context), context, false);
		}

		internal ChartSettings Secondary(EvaluationContext context)
		{
			return AddCoreElements(SecondaryProvider(context), context, true);
		}
	}

	private sealed class PathMatcher
	{
		public string Path;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Path;
		}
	}

	private sealed class PredicateFilter
	{
		public Func<SectorConfig, bool> Predicate;

		internal bool Accepts(SectorConfig sector)
		{
			// Forwards to the wrapped delegate unchanged.
			return Predicate(sector);
		}
	}

	private sealed class ChainMatcher
	{
		public string Chain;

		internal bool Matches(SectorConfig sector)
		{
			// Compares SectorConfig.Key, not a component identifier.
			return sector.Key == Chain;
		}
	}

	private sealed class IdMatcher
	{
		public string Id;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Id;
		}
	}

	private sealed class Converter
	{
		public Func<EvaluationContext, ChartSettings> Source;

		internal ChartSettings Convert(EvaluationContext context)
		{
			// Runs Source first, then passes its settings and the same context to AddAccents.
			return AddAccents(Source(context), context);
		}
	}

	private sealed class SwitchSelector
	{
		public Func<EvaluationContext, ChartSettings> Fallback;

		internal ChartSettings Select(EvaluationContext context)
		{
			// Only a Code equal to Tv uses Fallback. Every other code, including null, builds with
			// BuildSide2.
			if (!(context.Code == Resources.Strings.Tv()))
			{
				return BuildSide2(context);
			}
			return Fallback(context);
		}
	}

	private sealed class Curve2
	{
		public double Ceiling;

		public double Depth;

		public double Center;

		public double Width;

		public double Peak;

		public double Curvature;

		public double Origin;

		public double Extent;

		public double Start;

		public double Step2;

		public double End;

		public double Reach;

		public List<double> Offsets;

		public double Bump;

		public double BumpWidth;

		public double Tail;

		public double TailOffset;

		internal double Dome(double value)
		{
			// The offset from Center is scaled by Width and clamped to [-1, 1], so beyond Center ±
			// Width the dome stays at Ceiling - Depth. With Ceiling 10, Depth 4, Center 0 and
			// Width 5, value 2.5 gives 9 and value 8 gives 6.
			return Ceiling - Depth * Math.Pow(Math.Max(-1.0, Math.Min(1.0, (value - Center) / Width)), 2.0);
		}

		internal double Parabola(double value)
		{
			// The divisor is at least 1 so it cannot be zero or negative. With Peak 10, Curvature
			// 2, Origin 0, Extent 4 and value 2, the result is 10 - 2 * 0.25 = 9.5.
			return Peak - Curvature * Math.Pow((value - Origin) / Math.Max(1.0, Extent - Origin), 2.0);
		}

		internal double Linear(double value)
		{
			// Unlike Step, the value is not divided by 16, and the result is rounded.
			return RoundToTenth(Start + value * Step2);
		}

		internal double Sweep(double value)
		{
			// Below Start the profile follows a circular arc of radius Start. With Start 4 and
			// value 2 this is Ceiling - Depth - 4 + sqrt(12). The Max keeps the root argument at
			// zero or above once Start - value exceeds Start.
			if (value < Start)
			{
				return Ceiling - Depth - Start + Math.Sqrt(Math.Max(0.0, Start * Start - (Start - value) * (Start - value)));
			}
			if (value > End)
			{
				// Above End an arc of radius Reach is added to Extent. A value exactly at Start or
				// End skips both arcs and uses the dome.
				return Extent + Math.Sqrt(Math.Max(0.0, Reach * Reach - (value - End) * (value - End)));
			}
			double num = Dome(value);
			foreach (double offset in this.Offsets)
			{
				// For each offset, the argument is 0 at offset - BumpWidth / 2, 0.5 at the offset
				// and 1 at offset + BumpWidth / 2, scaled by Bump. Offsets is read only in this
				// middle range.
				num += Bump * SineBulge((value - (offset - BumpWidth / 2.0)) / BumpWidth);
			}
			return num;
		}

		internal double Step(int index)
		{
			// Steps through sixteenths of Step2 without rounding. Start 0, Step2 32 and index 4
			// give 8.
			return Start + Step2 * (double)index / 16.0;
		}

		/// <summary>
		/// Returns true when value lies more than BumpWidth/2 + 2 from every offset. It also returns
		/// true when Offsets is empty.
		/// </summary>
		internal bool AllWithin(double value)
		{
			// The band keeps a reference to this curve, so Outside reads the current BumpWidth
			// each time All calls it.
			var band = new WithinBand();
			band.Curve = this;
			band.Value = value;
			return Offsets.All(band.Outside);
		}

		internal double Level(Vector3 axis, double height)
		{
			// The axis argument is ignored, and the level is the full Sweep profile, bumps
			// included.
			return Sweep(height);
		}

		internal double Spread(Vector3 axis, double height)
		{
			// Inside Start to End inclusive this uses the bare Dome without bumps, minus
			// TailOffset. Above End it uses Sweep minus TailOffset, and below Start it uses Sweep
			// minus Tail.
			if (!(height < Start))
			{
				if (!(height > End))
				{
					return Dome(height) - TailOffset;
				}
				return Sweep(height) - TailOffset;
			}
			return Sweep(height) - Tail;
		}
	}

	private sealed class WithinBand
	{
		public double Value;

		public Curve2 Curve;

		internal bool Outside(double value)
		{
			// With BumpWidth 6 the limit is 5. An offset of 10 against Value 16 gives 6, which is
			// outside, while Value 14 gives 4, which is not.
			return Math.Abs(Value - value) > Curve.BumpWidth / 2.0 + 2.0;
		}
	}

	private sealed class LabelSelector
	{
		public string Label;

		public string[] Values;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Label;
		}

		/// <summary>
		/// The context is ignored, and every call returns the same Values array instance, so
		/// changing it affects all callers.
		/// </summary>
		internal string[] Select(EvaluationContext context)
		{
			return Values;
		}
	}

	private sealed class Growth
	{
		public double Slope;

		public double Intercept;

		/// <summary>
		/// Plain unrounded line. The classes from Growth through Rate, and Gain, share this exact
		/// formula and differ only in their field values.
		/// </summary>
		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Decay
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Drift
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Carry
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Yield
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Spread2
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class NamedSelector
	{
		public string Name;

		public string[] Values;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Name;
		}

		/// <summary>
		/// Like LabelSelector.Select, it returns the shared array and ignores the context.
		/// </summary>
		internal string[] Select(EvaluationContext context)
		{
			return Values;
		}
	}

	private sealed class Premium
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Haircut
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Margin
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Tilt
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Offset
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Ratio
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Factor
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Weight
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Bias
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class Rate
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class BondFilter
	{
		public EvaluationContext Market;

		internal bool Accepts(string text)
		{
			// BqE text passes only when Market has the BqE flag, and BqH text only when it has the
			// BqH flag. Any other text passes. With no flags set, both BqE and BqH are rejected.
			if (!(text == Resources.Strings.BqE()) || HasFlag(Market, Resources.Strings.BqE()))
			{
				if (text == Resources.Strings.BqH())
				{
					return HasFlag(Market, Resources.Strings.BqH());
				}
				return true;
			}
			return false;
		}
	}

	private sealed class Rounder
	{
		public Func<EvaluationContext, ChartSettings> Source;

		internal ChartSettings Round(EvaluationContext context)
		{
			// Post-processes the Source result with EnsureDefaultEntry.
			return EnsureDefaultEntry(Source(context));
		}
	}

	private sealed class SymbolMatcher
	{
		public string Symbol;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Symbol;
		}
	}

	private sealed class Pricer
	{
		public bool UseAlternate;

		public EvaluationContext Market;

		public string TagName;

		public Vector3 Upper;

		public Vector3 Lower;

		public Vector3 Middle;

		public Vector3 Spread;

		public ChartSettings Source;

		public Quantity Base;

		internal Quantity Price(double factor, double offset)
		{
			// UseAlternate switches from ScaledOffset to the height-based ScaledOffsetFromHeight,
			// with the same factor and offset.
			if (!UseAlternate)
			{
				return ScaledOffset(Market, factor, offset);
			}
			return ScaledOffsetFromHeight(Market, factor, offset);
		}

		/// <summary>
		/// Tags the sector in place and returns the same instance, so calls can be chained. A null
		/// TagName leaves it untagged.
		/// </summary>
		internal SectorConfig Tag(SectorConfig sector)
		{
			if (TagName != null)
			{
				TagShape(sector, TagName);
			}
			return sector;
		}

		internal SectorConfig PriceWithShift(string key, string heading, string kind, Quantity start, Quantity end, Quantity size, double lowerShift, double middleShift)
		{
			// The position starts at Upper and is moved along Lower and Middle by the two shifts.
			Vector3 other = Upper + this.Lower * lowerShift + this.Middle * middleShift;
			// Removes the component along Spread, which is an exact projection only when Spread is
			// unit length. Spread (0, 0, 1) turns (1, 2, 3) into (1, 2, 0).
			Vector3 other2 = other - this.Spread * other.Dot(this.Spread);
			// Both ends are offset by Base, while size is passed as given.
			return Tag(AddSegmentedPart(Source, key, heading, kind, this.Spread, other2, Base + start, Base + end, size));
		}

		internal SectorConfig PriceWithCurve(string name, string label, string colorKey, Quantity start, Quantity end, Quantity width, Quantity depth)
		{
			// When Spread is within about 8 degrees of the Z axis, the Base offsets are used
			// directly. Otherwise the size spans depth centred on Upper.Z and the offsets go into the
			// last argument.
			if (Math.Abs(Spread.Z) > 0.99)
			{
				return Tag(AddSizedPart(Source, name, label, colorKey, Base + start, Base + end, width, depth, Upper.X, Upper.Y));
			}
			// The negated midpoint of the two offsets, rounded. For example, Base 100, start 10 and
			// end 30 give -(100 + 20) = -120.
			double midpoint = RoundToTenth(-(Base.Value + 0.5 * (start.Value + end.Value)));
			return Tag(AddSizedPart(Source, name, label, colorKey, Quantity.FromNumber(Upper.Z) - depth * 0.5, Quantity.FromNumber(Upper.Z) + depth * 0.5, width, end - start, Upper.X, midpoint));
		}
	}

	private sealed class AlternatePricer
	{
		public bool UseAlternate;

		public EvaluationContext Market;

		internal Quantity Price(double factor, double offset)
		{
			if (!UseAlternate)
			{
				// Same switch as Pricer.Price. AlternatePricer2 repeats it.
				return ScaledOffset(Market, factor, offset);
			}
			return ScaledOffsetFromHeight(Market, factor, offset);
		}
	}

	private sealed class AlternatePricer2
	{
		public bool UseAlternate;

		public EvaluationContext Market;

		internal Quantity Price(double factor, double offset)
		{
			if (!UseAlternate)
			{
				return ScaledOffset(Market, factor, offset);
			}
			return ScaledOffsetFromHeight(Market, factor, offset);
		}
	}

	private sealed class TitleMatcher
	{
		public string Title;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Title;
		}
	}

	private sealed class GroupMatcher
	{
		public string Group;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Group;
		}
	}

	private sealed class RegionMatcher
	{
		public string Region;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Region;
		}
	}

	private sealed class SectorMatcher
	{
		public string Sector;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Sector;
		}
	}

	private sealed class ClassMatcher
	{
		public string Class;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Class;
		}
	}

	private sealed class TypeMatcher
	{
		public string Type;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Type;
		}
	}

	private sealed class ScaledCurve
	{
		public ColumnFormula Source;

		public Func<double, double> Transform;

		internal double Evaluate(EvaluationContext context)
		{
			// A Code equal to Bnt uses Source's own Transform. All other codes use this instance's
			// Transform delegate.
			if (!(context.Code == Resources.Strings.Bnt()))
			{
				return Transform(context.Value);
			}
			return Source.Transform(context.Value);
		}
	}

	private sealed class RoundedCurve
	{
		public Func<double, double> Transform;

		internal double Round(double value)
		{
			// Rounds whatever the wrapped transform returns.
			return RoundToTenth(Transform(value));
		}
	}

	private sealed class Gain
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double value)
		{
			return Slope * value + Intercept;
		}
	}

	private sealed class NameEqualityMatcher
	{
		public string Name;

		internal bool Matches(ComponentType type)
		{
			// Unlike the other identifier matchers, this one ignores case.
			return string.Equals(type.Identifier, Name, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class Haircuts
	{
		public Func<double, double> Transform;

		internal double Low(double value)
		{
			// Low and High are fixed fractions of the transform: a transform result of 10 gives 6
			// and 9.
			return 0.6 * Transform(value);
		}

		internal double High(double value)
		{
			return 0.9 * Transform(value);
		}
	}

	private sealed class ToleranceMatcher
	{
		public Sheet Target;

		internal bool Matches(Sheet sheet)
		{
			// Thicknesses within 1E-06 of each other count as equal, which avoids exact
			// floating-point comparison.
			return Math.Abs(sheet.Thickness - Target.Thickness) < 1E-06;
		}
	}

	private sealed class Reporter
	{
		public EvaluationContext Market;

		public string[] Exclusions;

		public ChartSettings Filter;

		public HashSet<string> Keys;

		public Func<ColumnFormula, bool> Predicate;

		public Func<string, bool> NameFilter;

		internal bool IsTagged(ColumnFormula formula)
		{
			string value;
			// An id missing from Messages gives false, as does any other message.
			return Market.Messages.TryGetValue(formula.Id, out value) && value == Resources.Strings.Bqo();
		}

		internal bool IsExcluded(ColumnFormula formula)
		{
			// IsIncluded is the exact complement. Both throw when Exclusions is null.
			return Exclusions.Contains(formula.Id);
		}

		internal bool PassesFilter(string text)
		{
			return ContainsName(Filter, text);
		}

		internal bool IsIncluded(ColumnFormula formula)
		{
			return !Exclusions.Contains(formula.Id);
		}

		internal string Describe(ColumnFormula formula)
		{
			// Joins the template, the variable formatted with the KP format under
			// InvariantCulture, and the unit. A null Unit falls back to ly(). Because of the
			// invariant culture, the decimal separator does not depend on the current culture.
			return formula.RenderTemplate + Resources.Strings.jo() + (Market.GetVariable(formula.Id)).ToString(Resources.Strings.KP(), InvariantCulture) + Resources.Strings.es() + (formula.Unit ?? Resources.Strings.ly());
		}

		internal bool HasKey(KeyValuePair<string, double> entry)
		{
			// The two overloads let the same key set filter both number maps and text maps.
			return Keys.Contains(entry.Key);
		}

		internal bool HasKey(KeyValuePair<string, string> entry)
		{
			return Keys.Contains(entry.Key);
		}
	}

	private sealed class IssuerMatcher
	{
		public UnitCatalog Issuer;

		internal bool Matches(UnitCatalog unit)
		{
			// Prefixes are compared ignoring case.
			return string.Equals(unit.Prefix, Issuer.Prefix, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class LineFit
	{
		public double CoefficientX;

		public double CoefficientY;

		public double Constant;

		internal bool WithinTolerance((double S, double, double) t)
		{
			// Accepts a point when the plane CoefficientX * x + CoefficientY * y + Constant
			// predicts its third item to within 0.08. With coefficients 1 and 2, constant 0 and
			// point (1, 1, 3.05), the gap is 0.05, so the point is accepted.
			return Math.Abs(CoefficientX * t.Item1 + CoefficientY * t.Item2 + Constant - t.Item3) <= 0.08;
		}
	}

	private sealed class Rotor
	{
		public double Radius;

		internal double[] Points(int index)
		{
			// The angles are 60° × index + 30°, so index 0 to 5 gives six points and index 6 repeats index 0.
			// With Radius 2, index 0 gives (1.732, 1). Values are rounded to three decimals.
			return new double[2]
			{
				Math.Round(Radius * Math.Cos(1.0471975511965976 * (double)index + 0.5235987755982988), 3),
				Math.Round(Radius * Math.Sin(1.0471975511965976 * (double)index + 0.5235987755982988), 3)
			};
		}
	}

	private sealed class ClassCodeMatcher
	{
		public string Code;

		internal bool Matches(DisplayOptions options)
		{
			// Matches on DisplayOptions.Title rather than a component identifier.
			return options.Title == Code;
		}
	}

	private sealed class ScaledSource
	{
		public Func<double, double> Transform;

		internal double Apply(double value)
		{
			return RoundToTenth(Transform(value));
		}

		internal double Evaluate(EvaluationContext context)
		{
			// Weight replaces Value whenever it is positive, with no UseAlternate flag, unlike
			// Linear.Evaluate.
			return Transform((context.Weight > 0.0) ? context.Weight : context.Value);
		}
	}

	private sealed class Scalers
	{
		public Func<double, double> Transform;

		internal double Low(double value)
		{
			// Fixed multipliers: a transform result of 10 gives 22 and 26.
			return 2.2 * Transform(value);
		}

		internal double High(double value)
		{
			return 2.6 * Transform(value);
		}
	}

	private sealed class TypeCheck
	{
		public EvaluationContext Market;

		internal bool Matches(LabelSource source)
		{
			// Matches a label source whose Name equals the market's Code, with ordinal,
			// case-sensitive comparison.
			return source.Name == Market.Code;
		}
	}

	private sealed class Rounding
	{
		public Func<double, double> Transform;

		internal double Round(double value)
		{
			return RoundToTenth(Transform(value));
		}
	}

	private sealed class TextMatcher
	{
		public string Text;

		public Match FirstMatch;

		public string Pattern;

		public Match LastMatch;

		internal bool Contains2(string text)
		{
			// The text is normalized by Codec.normalizarPadraoNomenclatura, every S() is replaced
			// with es(), and the result is sought in Text framed by es(). If that fails, a second
			// search tries cOd() as the closing delimiter.
			if (!Text.Contains(Resources.Strings.es() + Codec.normalizarPadraoNomenclatura(text).Replace(Resources.Strings.S(), Resources.Strings.es()) + Resources.Strings.es()))
			{
				return Text.Contains(Resources.Strings.es() + Codec.normalizarPadraoNomenclatura(text).Replace(Resources.Strings.S(), Resources.Strings.es()) + Resources.Strings.cOd());
			}
			return true;
		}

		internal bool StartsWith2(string fileName)
		{
			// Uses capture group 1 of FirstMatch, so FirstMatch must be set before this is called.
			return fileName.StartsWith(FirstMatch.Groups[1].Value + Resources.Strings.es());
		}

		internal bool MatchesPattern(Match match)
		{
			// Only Text before the match is tested. Pattern is inserted into the regex as-is, so
			// any regex metacharacters in it act as syntax.
			return Regex.IsMatch(Text.Substring(0, match.Index), Resources.Strings.wL() + Pattern + Resources.Strings.cOE());
		}

		internal bool IsOtherMatch(Match match)
		{
			// Match does not overload !=, so this is a reference comparison: an equal but separate
			// Match object counts as other.
			return match != LastMatch;
		}
	}

	private sealed class NameMatcher2
	{
		public string Name;

		internal bool Matches(ComponentType type)
		{
			return type.Identifier == Name;
		}
	}

	private sealed class Selector2
	{
		public Func<double, double> Primary;

		public Func<double, double> Alternate;

		public Func<EvaluationContext, double> PrimaryValue;

		public Func<EvaluationContext, double> AlternateValue;

		internal double Apply(double value)
		{
			// Apply always uses Primary, rounded, whatever the kind.
			return RoundToTenth(Primary(value));
		}

		internal double Evaluate(EvaluationContext context)
		{
			// Special kinds use Alternate on the raw Value, and the others use Primary.
			if (!IsSpecialKind(context))
			{
				return Primary(context.Value);
			}
			return Alternate(context.Value);
		}

		internal double PrimaryAt(double value)
		{
			// The new context has only Value set, so any other member the delegate reads keeps its
			// default.
			return PrimaryValue(new EvaluationContext
			{
				Value = value
			});
		}

		internal double AlternateAt(double value)
		{
			return AlternateValue(new EvaluationContext
			{
				Value = value
			});
		}
	}

	private sealed class Linear2
	{
		public double Slope;

		public double Intercept;

		public string Label;

		public bool UseAlternate;

		internal double Apply(double value)
		{
			return RoundToTenth(Slope * value + Intercept);
		}

		internal double Evaluate(EvaluationContext context)
		{
			// Label, the line parameters and the flag all go to the outer ComputeScaledValue,
			// which decides which input is used.
			return ComputeScaledValue(context, Label, Slope, Intercept, UseAlternate);
		}
	}
}
