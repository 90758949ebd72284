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
		/// A strictly positive context variable overrides the formula. Zero, negative or NaN values
		/// fall back to Base. A null Base gives 0 even when the variable is set.
		/// </summary>
		internal double BaseAmount(EvaluationContext bv)
		{
			if (Base != null)
			{
				if (!(bv.GetVariable(Resources.Strings.bCn()) > 0.0))
				{
					return Base.Evaluate(bv);
				}
				return bv.GetVariable(Resources.Strings.bCn());
			}
			return 0.0;
		}

		/// <summary>
		/// Same override rule as BaseAmount: only a strictly positive variable replaces
		/// DefaultValue.
		/// </summary>
		internal double FallbackRate(EvaluationContext bv)
		{
			if (!(bv.GetVariable(Resources.Strings.BTF()) > 0.0))
			{
				return DefaultValue;
			}
			return bv.GetVariable(Resources.Strings.BTF());
		}

		internal (double D, double Q, double v) SplitAmounts(EvaluationContext bv)
		{
			if (!IsBridgeType(bv))
			{
				return LowerSelector(bv, FallbackRate(bv));
			}
			return ActiveSplit(bv, FallbackRate(bv));
		}

		internal double NetExcess(EvaluationContext bv)
		{
			if (Deduction != null)
			{
				// Clamped at zero, so a deduction larger than gross never yields a negative
				// excess. A null Deduction gives 0.
				return Math.Max(0.0, Gross(bv) - Deduction(bv));
			}
			return 0.0;
		}

		internal double TotalAmount(EvaluationContext bv)
		{
			// SplitAmounts is evaluated in full here, even though only v is used.
			return this.BaseAmount(bv) + this.SplitAmounts(bv).v + this.NetExcess(bv);
		}

		internal double FixedRate(double bv)
		{
			return DefaultValue;
		}
	}

	private sealed class Adjustment
	{
		public Func<EvaluationContext, double> Amount;

		public Cashflow Cashflow;

		/// <summary>
		/// When the amount is at most half of gross it passes through unchanged. Above that, gross
		/// is swapped for the total. For example, gross 100 with amount 40 gives 40, while amount
		/// 60 gives 60 + total - 100.
		/// </summary>
		internal double Adjusted(EvaluationContext bv)
		{
			double bw = Amount(bv);
			double bx = Cashflow.Gross(bv);
			if (!(bw > 0.5 * bx))
			{
				return bw;
			}
			return bw + Cashflow.TotalAmount(bv) - bx;
		}
	}

	private sealed class Payoff
	{
		public Func<EvaluationContext, double> Fallback;

		public Cashflow Cashflow;

		internal double Compute(EvaluationContext bv)
		{
			if (!IsBridgeType(bv))
			{
				return Fallback(bv);
			}
			return Cashflow.SplitAmounts(bv).D + 2.0 * Cashflow.SelectValue(bv);
		}
	}

	private sealed class Spread
	{
		public Func<EvaluationContext, double> UpValue;

		public Func<EvaluationContext, double> DownValue;

		public Cashflow Cashflow;

		/// <summary>
		/// For non-bridge types, UseUpper picks Q or D here and the opposite one in DownPayoff. The
		/// two payoffs therefore never take the same component.
		/// </summary>
		internal double UpPayoff(EvaluationContext bv)
		{
			if (!IsBridgeType(bv))
			{
				return (Cashflow.UseUpper ? Cashflow.SplitAmounts(bv).Q : Cashflow.SplitAmounts(bv).D) + 2.0 * Cashflow.SelectValue(bv);
			}
			return UpValue(bv);
		}

		internal double DownPayoff(EvaluationContext bv)
		{
			if (!IsBridgeType(bv))
			{
				return (Cashflow.UseUpper ? Cashflow.SplitAmounts(bv).D : Cashflow.SplitAmounts(bv).Q) + 2.0 * Cashflow.SelectValue(bv);
			}
			return DownValue(bv);
		}
	}

	private sealed class CodeMatcher
	{
		public string Code;

		/// <summary>
		/// The comparison is ordinal and case-sensitive, as in the other identifier matchers except
		/// NameEqualityMatcher.
		/// </summary>
		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Code;
		}
	}

	private sealed class Hedge
	{
		public ColumnFormula Base;

		internal double HedgeRate(EvaluationContext bv)
		{
			// Same override rule as Cashflow.BaseAmount; Base must be non-null when the variable
			// is not positive.
			if (!(bv.GetVariable(Resources.Strings.BNp()) > 0.0))
			{
				return Base.Evaluate(bv);
			}
			return bv.GetVariable(Resources.Strings.BNp());
		}

		internal double HedgeAmount(EvaluationContext bv)
		{
			return ComputeBounds(bv).Item1 + 2.0 * this.HedgeRate(bv);
		}
	}

	private sealed class Linear
	{
		public double Slope;

		public double Intercept;

		public bool UseAlternate;

		internal double Smooth(double bv)
		{
			return RoundToTenth(Slope * bv + Intercept);
		}

		internal double Evaluate(EvaluationContext bv)
		{
			// Weight is used only when UseAlternate is set and Weight is strictly positive;
			// otherwise Value is used. Unlike Smooth, the result is not rounded.
			return Slope * ((UseAlternate && bv.Weight > 0.0) ? bv.Weight : bv.Value) + Intercept;
		}
	}

	private sealed class KeyMatcher
	{
		public string Key;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Key;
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

		internal string[] Names(EvaluationContext bv)
		{
			if (!IsKnownInput(bv))
			{
				return Secondary(bv);
			}
			return Primary(bv);
		}

		internal ChartSettings Row(EvaluationContext bv)
		{
			if (!IsKnownInput(bv))
			{
				return SecondaryRow(bv);
			}
			return PrimaryRow(bv);
		}

		/// <summary>
		/// Returns an empty array rather than null for known input or a missing Fallback, so
		/// callers can enumerate the result directly.
		/// </summary>
		internal string[] FallbackNames(EvaluationContext bv)
		{
			if (!IsKnownInput(bv))
			{
				if (Fallback == null)
				{
					return new string[0];
				}
				return Fallback(bv);
			}
			return new string[0];
		}
	}

	private sealed class Gate
	{
		public Func<EvaluationContext, bool> Condition;

		internal bool Allows(EvaluationContext bv)
		{
			// Short-circuits, so Condition is never invoked for known input.
			return !IsKnownInput(bv) && Condition(bv);
		}
	}

	private sealed class LabelClosure
	{
		public Func<string, string[]> Resolver;

		public GroupClosure Lookup;

		internal string[] Resolve(string bv)
		{
			if (!IsKnownName2(bv))
			{
				// Returns null when no Resolver is set.
				return Resolver?.Invoke(bv);
			}
			return Lookup.EmptyValues;
		}
	}

	private sealed class RateFilter
	{
		public double Threshold;

		internal bool Accepts(string bv)
		{
			// Only thresholds strictly above 65 plus a small margin take the second filter, so
			// exactly 65 uses the first.
			if (!(Threshold > 65.000000001))
			{
				return bv != Resources.Strings.bOL();
			}
			return bv != Resources.Strings.Bmf();
		}
	}

	private sealed class NameFilter3
	{
		public ComponentType Position;

		internal bool Includes(string bv)
		{
			// Only the one name is conditional. It is kept only when Position's identifier is in
			// FlangeSizes, and every other name passes.
			return bv != Resources.Strings.Zq() || FlangeSizes.Contains(Position.Identifier);
		}
	}

	private sealed class KeyListBinding
	{
		public string[] Values;

		public Func<string, string[]> Resolver;

		internal string[] Lookup(string bv)
		{
			if (!IsKnownName2(bv))
			{
				return Resolver?.Invoke(bv);
			}
			return Values;
		}
	}

	private sealed class ConfigBinding
	{
		public Func<EvaluationContext, ChartSettings> Primary;

		internal ChartSettings Select(EvaluationContext bv)
		{
			if (!IsSpecialForm(bv))
			{
				return Primary(bv);
			}
			return BuildBaseBlock(bv);
		}
	}

	private sealed class Line2
	{
		public double Slope;

		public double Intercept;

		public bool UseAlternate;

		internal double Smooth(double bv)
		{
			return RoundToTenth(Slope * bv + Intercept);
		}

		internal double Evaluate(EvaluationContext bv)
		{
			return Slope * ((UseAlternate && bv.Weight > 0.0) ? bv.Weight : bv.Value) + Intercept;
		}
	}

	private sealed class LabelMatcher2
	{
		public string Label;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Label;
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

		internal string[] Names(EvaluationContext bv)
		{
			if (!IsStandardShape(bv))
			{
				return Secondary(bv);
			}
			return Primary(bv);
		}

		internal ChartSettings Row(EvaluationContext bv)
		{
			if (!IsStandardShape(bv))
			{
				return SecondaryRow(bv);
			}
			return PrimaryRow(bv);
		}

		internal string[] FallbackNames(EvaluationContext bv)
		{
			if (!IsStandardShape(bv))
			{
				if (Fallback == null)
				{
					return new string[0];
				}
				return Fallback(bv);
			}
			return new string[0];
		}

		/// <summary>
		/// Keys are compared ordinally and ignoring case, and the FirstValues key is checked first.
		/// A null array disables its key, so that key falls through to Resolver, which may itself
		/// return null.
		/// </summary>
		internal string[] Lookup(string bv)
		{
			if (FirstValues == null || !string.Equals(bv, Resources.Strings.boU(), StringComparison.OrdinalIgnoreCase))
			{
				if (SecondValues == null || !string.Equals(bv, Resources.Strings.bou(), StringComparison.OrdinalIgnoreCase))
				{
					return Resolver?.Invoke(bv);
				}
				return SecondValues;
			}
			return FirstValues;
		}
	}

	private sealed class Gate2
	{
		public Func<EvaluationContext, bool> Condition;

		internal bool Allows(EvaluationContext bv)
		{
			return !IsStandardShape(bv) && Condition(bv);
		}
	}

	private sealed class TagMatcher2
	{
		public string Tag;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Tag;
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

		internal string[] Names(EvaluationContext bv)
		{
			if (!IsListedPart(bv))
			{
				return SecondaryNames(bv);
			}
			return PrimaryNames(bv);
		}

		internal ChartSettings Row(EvaluationContext bv)
		{
			if (!IsListedPart(bv))
			{
				return SecondaryRow(bv);
			}
			return PrimaryRow(bv);
		}

		internal string[] FallbackNames(EvaluationContext bv)
		{
			if (!IsListedPart(bv))
			{
				if (Fallback == null)
				{
					return new string[0];
				}
				return Fallback(bv);
			}
			return new string[0];
		}

		internal string[] Lookup(string bv)
		{
			if (!string.Equals(bv, Resources.Strings.bQq(), StringComparison.OrdinalIgnoreCase))
			{
				return Resolver?.Invoke(bv);
			}
			return DefaultValues;
		}
	}

	private sealed class Gate3
	{
		public Func<EvaluationContext, bool> Condition;

		internal bool Allows(EvaluationContext bv)
		{
			return !IsListedPart(bv) && Condition(bv);
		}
	}

	private sealed class Finder
	{
		public List<ComponentType> Items;

		public Func<EvaluationContext, ChartSettings> PrimaryProvider;

		public Func<EvaluationContext, ChartSettings> SecondaryProvider;

		internal ComponentType FindItem(string bv)
		{
			var matcher = new PathMatcher();
			matcher.Path = bv;
			// First throws InvalidOperationException when no item's identifier equals the path
			// exactly.
			return Items.First(matcher.Matches);
		}

		internal ChartSettings Primary(EvaluationContext bv)
		{
			return AddCoreElements(PrimaryProvider(bv), bv, false);
		}

		/// <summary>
		/// Identical to Primary except for the flag passed to AddCoreElements.
		/// </summary>
		internal ChartSettings Secondary(EvaluationContext bv)
		{
			return AddCoreElements(SecondaryProvider(bv), bv, true);
		}
	}

	private sealed class PathMatcher
	{
		public string Path;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Path;
		}
	}

	private sealed class PredicateFilter
	{
		public Func<SectorConfig, bool> Predicate;

		internal bool Accepts(SectorConfig bv)
		{
			return Predicate(bv);
		}
	}

	private sealed class ChainMatcher
	{
		public string Chain;

		internal bool Matches(SectorConfig bv)
		{
			return bv.Key == Chain;
		}
	}

	private sealed class IdMatcher
	{
		public string Id;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Id;
		}
	}

	private sealed class Converter
	{
		public Func<EvaluationContext, ChartSettings> Source;

		internal ChartSettings Convert(EvaluationContext bv)
		{
			return AddAccents(Source(bv), bv);
		}
	}

	private sealed class SwitchSelector
	{
		public Func<EvaluationContext, ChartSettings> Fallback;

		internal ChartSettings Select(EvaluationContext bv)
		{
			// Fallback is consulted only for the one matching code.
			if (!(bv.Code == Resources.Strings.Tv()))
			{
				return BuildSide2(bv);
			}
			return Fallback(bv);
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

		internal double Dome(double bv)
		{
			// The normalised distance is clamped to [-1, 1], so beyond Center ± Width the value
			// stays at Ceiling - Depth. For example, Ceiling 10, Depth 4, Center 0, Width 5 gives
			// 9 at 2.5 and 6 at 20.
			return Ceiling - Depth * Math.Pow(Math.Max(-1.0, Math.Min(1.0, (bv - Center) / Width)), 2.0);
		}

		internal double Parabola(double bv)
		{
			// The span is floored at 1, so an Extent at or below Origin cannot divide by zero or
			// flip the sign.
			return Peak - Curvature * Math.Pow((bv - Origin) / Math.Max(1.0, Extent - Origin), 2.0);
		}

		internal double Linear(double bv)
		{
			return RoundToTenth(Start + bv * Step2);
		}

		/// <summary>
		/// Below Start and above End the result follows a circular arc. Math.Max keeps the
		/// square-root argument at zero or above, so inputs far outside the arc give a flat value
		/// rather than NaN.
		/// </summary>
		internal double Sweep(double bv)
		{
			if (bv < Start)
			{
				return Ceiling - Depth - Start + Math.Sqrt(Math.Max(0.0, Start * Start - (Start - bv) * (Start - bv)));
			}
			if (bv > End)
			{
				return Extent + Math.Sqrt(Math.Max(0.0, Reach * Reach - (bv - End) * (bv - End)));
			}
			double num = Dome(bv);
			// Each offset adds a bulge whose argument runs from 0 at offset - BumpWidth/2 to 1 at
			// offset + BumpWidth/2. With no offsets the result is the plain dome.
			foreach (double offset in this.Offsets)
			{
				num += Bump * SineBulge((bv - (offset - BumpWidth / 2.0)) / BumpWidth);
			}
			return num;
		}

		internal double Step(int bv)
		{
			// Step2 is spread over 16 steps. Start 0 and Step2 8 give 0.5 at step 1 and 8 at step
			// 16.
			return Start + Step2 * (double)bv / 16.0;
		}

		/// <summary>
		/// Returns true when bv lies more than BumpWidth/2 + 2 from every offset. It also returns
		/// true when Offsets is empty.
		/// </summary>
		internal bool AllWithin(double bv)
		{
			var band = new WithinBand();
			band.Curve = this;
			band.Value = bv;
			return Offsets.All(band.Outside);
		}

		internal double Level(Vector3 bv, double bw)
		{
			return Sweep(bw);
		}

		/// <summary>
		/// Below Start the arc is lowered by Tail; elsewhere it is lowered by TailOffset. The
		/// middle band uses the dome without the bulges.
		/// </summary>
		internal double Spread(Vector3 bv, double bw)
		{
			if (!(bw < Start))
			{
				if (!(bw > End))
				{
					return Dome(bw) - TailOffset;
				}
				return Sweep(bw) - TailOffset;
			}
			return Sweep(bw) - Tail;
		}
	}

	private sealed class WithinBand
	{
		public double Value;

		public Curve2 Curve;

		internal bool Outside(double bv)
		{
			return Math.Abs(Value - bv) > Curve.BumpWidth / 2.0 + 2.0;
		}
	}

	private sealed class LabelSelector
	{
		public string Label;

		public string[] Values;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Label;
		}

		internal string[] Select(EvaluationContext bv)
		{
			return Values;
		}
	}

	private sealed class Growth
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Decay
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Drift
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Carry
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Yield
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Spread2
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class NamedSelector
	{
		public string Name;

		public string[] Values;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Name;
		}

		internal string[] Select(EvaluationContext bv)
		{
			return Values;
		}
	}

	private sealed class Premium
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Haircut
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Margin
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Tilt
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Offset
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Ratio
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Factor
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Weight
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Bias
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class Rate
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class BondFilter
	{
		public EvaluationContext Market;

		/// <summary>
		/// A name equal to either flag string is accepted only when the context carries that flag.
		/// All other names pass.
		/// </summary>
		internal bool Accepts(string bv)
		{
			if (!(bv == Resources.Strings.BqE()) || HasFlag(Market, Resources.Strings.BqE()))
			{
				if (bv == Resources.Strings.BqH())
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

		internal ChartSettings Round(EvaluationContext bv)
		{
			return EnsureDefaultEntry(Source(bv));
		}
	}

	private sealed class SymbolMatcher
	{
		public string Symbol;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Symbol;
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

		internal Quantity Price(double bv, double bw)
		{
			if (!UseAlternate)
			{
				return ScaledOffset(Market, bv, bw);
			}
			return ScaledOffsetFromHeight(Market, bv, bw);
		}

		/// <summary>
		/// Modifies the given config in place when TagName is set, and returns the same instance
		/// either way.
		/// </summary>
		internal SectorConfig Tag(SectorConfig bv)
		{
			if (TagName != null)
			{
				TagShape(bv, TagName);
			}
			return bv;
		}

		internal SectorConfig PriceWithShift(string bv, string bw, string bx, Quantity by, Quantity bz, Quantity ca, double cb, double cc)
		{
			// Removes from the combined vector its component along Spread, leaving it
			// perpendicular to Spread. The removal is exact only when Spread has unit length.
			Vector3 other = Upper + this.Lower * cb + this.Middle * cc;
			Vector3 other2 = other - this.Spread * other.Dot(this.Spread);
			return Tag(AddSegmentedPart(Source, bv, bw, bx, this.Spread, other2, Base + by, Base + bz, ca));
		}

		internal SectorConfig PriceWithCurve(string bv, string bw, string bx, Quantity by, Quantity bz, Quantity ca, Quantity cb)
		{
			// When Spread is within about 8 degrees of the Z axis, the Base offsets are used
			// directly. Otherwise the size spans cb centred on Upper.Z and the offsets go into the
			// last argument.
			if (Math.Abs(Spread.Z) > 0.99)
			{
				return Tag(AddSizedPart(Source, bv, bw, bx, Base + by, Base + bz, ca, cb, Upper.X, Upper.Y));
			}
			// The negated midpoint of the two offsets, rounded. For example, Base 100, by 10 and
			// bz 30 give -(100 + 20) = -120.
			double bu = RoundToTenth(-(Base.Value + 0.5 * (by.Value + bz.Value)));
			return Tag(AddSizedPart(Source, bv, bw, bx, Quantity.FromNumber(Upper.Z) - cb * 0.5, Quantity.FromNumber(Upper.Z) + cb * 0.5, ca, bz - by, Upper.X, bu));
		}
	}

	private sealed class AlternatePricer
	{
		public bool UseAlternate;

		public EvaluationContext Market;

		internal Quantity Price(double bv, double bw)
		{
			if (!UseAlternate)
			{
				return ScaledOffset(Market, bv, bw);
			}
			return ScaledOffsetFromHeight(Market, bv, bw);
		}
	}

	private sealed class AlternatePricer2
	{
		public bool UseAlternate;

		public EvaluationContext Market;

		internal Quantity Price(double bv, double bw)
		{
			if (!UseAlternate)
			{
				return ScaledOffset(Market, bv, bw);
			}
			return ScaledOffsetFromHeight(Market, bv, bw);
		}
	}

	private sealed class TitleMatcher
	{
		public string Title;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Title;
		}
	}

	private sealed class GroupMatcher
	{
		public string Group;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Group;
		}
	}

	private sealed class RegionMatcher
	{
		public string Region;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Region;
		}
	}

	private sealed class SectorMatcher
	{
		public string Sector;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Sector;
		}
	}

	private sealed class ClassMatcher
	{
		public string Class;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Class;
		}
	}

	private sealed class TypeMatcher
	{
		public string Type;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Type;
		}
	}

	private sealed class ScaledCurve
	{
		public ColumnFormula Source;

		public Func<double, double> Transform;

		internal double Evaluate(EvaluationContext bv)
		{
			// Only the matching code uses the column formula's transform; every other code uses
			// the local Transform.
			if (!(bv.Code == Resources.Strings.Bnt()))
			{
				return Transform(bv.Value);
			}
			return Source.Transform(bv.Value);
		}
	}

	private sealed class RoundedCurve
	{
		public Func<double, double> Transform;

		internal double Round(double bv)
		{
			return RoundToTenth(Transform(bv));
		}
	}

	private sealed class Gain
	{
		public double Slope;

		public double Intercept;

		internal double Apply(double bv)
		{
			return Slope * bv + Intercept;
		}
	}

	private sealed class NameEqualityMatcher
	{
		public string Name;

		internal bool Matches(ComponentType bv)
		{
			// Unlike the other identifier matchers, this one ignores case.
			return string.Equals(bv.Identifier, Name, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class Haircuts
	{
		public Func<double, double> Transform;

		internal double Low(double bv)
		{
			return 0.6 * Transform(bv);
		}

		internal double High(double bv)
		{
			return 0.9 * Transform(bv);
		}
	}

	private sealed class ToleranceMatcher
	{
		public Sheet Target;

		internal bool Matches(Sheet bv)
		{
			// Thicknesses within 1e-6 count as equal, which absorbs floating-point noise from unit
			// conversion.
			return Math.Abs(bv.Thickness - Target.Thickness) < 1E-06;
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

		internal bool IsTagged(ColumnFormula bv)
		{
			string value;
			// A missing message id counts as untagged instead of throwing.
			return Market.Messages.TryGetValue(bv.Id, out value) && value == Resources.Strings.Bqo();
		}

		internal bool IsExcluded(ColumnFormula bv)
		{
			return Exclusions.Contains(bv.Id);
		}

		internal bool PassesFilter(string bv)
		{
			return ContainsName(Filter, bv);
		}

		internal bool IsIncluded(ColumnFormula bv)
		{
			return !Exclusions.Contains(bv.Id);
		}

		internal string Describe(ColumnFormula bv)
		{
			// Invariant culture keeps the decimal separator independent of the user's locale. A
			// null Unit is replaced by a fixed string.
			return bv.RenderTemplate + Resources.Strings.jo() + (Market.GetVariable(bv.Id)).ToString(Resources.Strings.KP(), InvariantCulture) + Resources.Strings.es() + (bv.Unit ?? Resources.Strings.ly());
		}

		internal bool HasKey(KeyValuePair<string, double> bv)
		{
			return Keys.Contains(bv.Key);
		}

		internal bool HasKey(KeyValuePair<string, string> bv)
		{
			return Keys.Contains(bv.Key);
		}
	}

	private sealed class IssuerMatcher
	{
		public UnitCatalog Issuer;

		internal bool Matches(UnitCatalog bv)
		{
			// Prefixes are compared ignoring case.
			return string.Equals(bv.Prefix, Issuer.Prefix, StringComparison.OrdinalIgnoreCase);
		}
	}

	private sealed class LineFit
	{
		public double CoefficientX;

		public double CoefficientY;

		public double Constant;

		internal bool WithinTolerance((double S, double, double) t)
		{
			// Absolute tolerance of 0.08, and the boundary counts as within.
			return Math.Abs(CoefficientX * t.Item1 + CoefficientY * t.Item2 + Constant - t.Item3) <= 0.08;
		}
	}

	private sealed class Rotor
	{
		public double Radius;

		internal double[] Points(int bv)
		{
			// The angles are 60° × bv + 30°, so bv 0 to 5 gives six points and bv 6 repeats bv 0.
			// With Radius 2, bv 0 gives (1.732, 1). Values are rounded to three decimals.
			return new double[2]
			{
				Math.Round(Radius * Math.Cos(1.0471975511965976 * (double)bv + 0.5235987755982988), 3),
				Math.Round(Radius * Math.Sin(1.0471975511965976 * (double)bv + 0.5235987755982988), 3)
			};
		}
	}

	private sealed class ClassCodeMatcher
	{
		public string Code;

		internal bool Matches(DisplayOptions bv)
		{
			return bv.Title == Code;
		}
	}

	private sealed class ScaledSource
	{
		public Func<double, double> Transform;

		internal double Apply(double bv)
		{
			return RoundToTenth(Transform(bv));
		}

		internal double Evaluate(EvaluationContext bv)
		{
			// Weight is used whenever it is positive, with no flag involved, unlike
			// Linear.Evaluate.
			return Transform((bv.Weight > 0.0) ? bv.Weight : bv.Value);
		}
	}

	private sealed class Scalers
	{
		public Func<double, double> Transform;

		internal double Low(double bv)
		{
			return 2.2 * Transform(bv);
		}

		internal double High(double bv)
		{
			return 2.6 * Transform(bv);
		}
	}

	private sealed class TypeCheck
	{
		public EvaluationContext Market;

		internal bool Matches(LabelSource bv)
		{
			return bv.Name == Market.Code;
		}
	}

	private sealed class Rounding
	{
		public Func<double, double> Transform;

		internal double Round(double bv)
		{
			return RoundToTenth(Transform(bv));
		}
	}

	private sealed class TextMatcher
	{
		public string Text;

		public Match FirstMatch;

		public string Pattern;

		public Match LastMatch;

		internal bool Contains2(string bv)
		{
			// Accepts either of two delimited forms of the encoded name.
			if (!Text.Contains(Resources.Strings.es() + Codec.normalizarPadraoNomenclatura(bv).Replace(Resources.Strings.S(), Resources.Strings.es()) + Resources.Strings.es()))
			{
				return Text.Contains(Resources.Strings.es() + Codec.normalizarPadraoNomenclatura(bv).Replace(Resources.Strings.S(), Resources.Strings.es()) + Resources.Strings.cOd());
			}
			return true;
		}

		internal bool StartsWith2(string fileName)
		{
			return fileName.StartsWith(FirstMatch.Groups[1].Value + Resources.Strings.es());
		}

		internal bool MatchesPattern(Match match)
		{
			// Only the text before the match is tested, so the pattern constrains what precedes
			// the match.
			return Regex.IsMatch(Text.Substring(0, match.Index), Resources.Strings.wL() + Pattern + Resources.Strings.cOE());
		}

		internal bool IsOtherMatch(Match match)
		{
			return match != LastMatch;
		}
	}

	private sealed class NameMatcher2
	{
		public string Name;

		internal bool Matches(ComponentType bv)
		{
			return bv.Identifier == Name;
		}
	}

	private sealed class Selector2
	{
		public Func<double, double> Primary;

		public Func<double, double> Alternate;

		public Func<EvaluationContext, double> PrimaryValue;

		public Func<EvaluationContext, double> AlternateValue;

		internal double Apply(double bv)
		{
			return RoundToTenth(Primary(bv));
		}

		internal double Evaluate(EvaluationContext bv)
		{
			if (!IsSpecialKind(bv))
			{
				return Primary(bv.Value);
			}
			return Alternate(bv.Value);
		}

		internal double PrimaryAt(double bv)
		{
			// The new context sets only Value, and every other field keeps its default.
			return PrimaryValue(new EvaluationContext
			{
				Value = bv
			});
		}

		internal double AlternateAt(double bv)
		{
			return AlternateValue(new EvaluationContext
			{
				Value = bv
			});
		}
	}

	private sealed class Linear2
	{
		public double Slope;

		public double Intercept;

		public string Label;

		public bool UseAlternate;

		internal double Apply(double bv)
		{
			return RoundToTenth(Slope * bv + Intercept);
		}

		internal double Evaluate(EvaluationContext bv)
		{
			// The label and flag are passed through, so the result may differ from Apply for the
			// same slope and intercept.
			return ComputeScaledValue(bv, Label, Slope, Intercept, UseAlternate);
		}
	}
}
