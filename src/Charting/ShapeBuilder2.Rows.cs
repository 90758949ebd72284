/*
 * PopulateRows appends a fixed run of twelve ComponentType definitions to a caller-supplied list.
 * Each definition carries resource strings, default keys or options, a provider for option keys,
 * an ordered list of ColumnFormula items and, on some rows, a Resolver. Columns come from small
 * factories that each return a new formula, or from wrappers that change an existing formula in
 * place and return it so they can be used inline. FindTier and HasTierFlag tie one column's
 * visibility to the FamilyDefinitions entry that matches the evaluation context. The remaining
 * helpers provide the amount fallback, the adjusted-value formula and the kind-dependent key
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Resources;

namespace Charting
{
	internal static partial class ShapeBuilder2
	{
		/// <summary>
		/// Entries are added in the order written and existing entries are left in place, so
		/// calling this twice on the same list adds all twelve rows a second time.
		/// </summary>
		private static void PopulateRows(List<ComponentType> rows)
		{
			// The first column of the first four rows receives scalers.Transform as read here. The
			// Low and High columns use lambdas that capture this local object, so they call its
			// members when they are evaluated, not when they are built.
			Scalers scalers = new Scalers
			{
				Transform = (double _) => CachedDelegates.Instance.ScaleBr125(_)
			};
			// The nested Items initializer calls Add on the collection ComponentType already
			// exposes; it does not create a collection, so Items must be non-null after
			// construction.
			ComponentType item = new ComponentType
			{
				Identifier = Strings.bDT(),
				Title = Strings.UJ(),
				Group = Strings.BUX(),
				Summary = Strings.Sh(),
				Unit = Strings.ys(),
				DefaultKeys = DefaultLabels2,
				DefaultValue = Strings.bFm(),
				DefaultOptionsProvider = GetKindKeys,
				Items = 
				{
					CreateSeries(Strings.CAX(), Strings.bDL(), scalers.Transform, Strings.q()),
					CreateSeries(Strings.CAx(), Strings.bDS(), (double _) => scalers.Low(_), Strings.q()),
					CreateSeries(Strings.bAQ(), Strings.bDG(), (double _) => CachedDelegates.Instance.ScaleBS135(_), Strings.q()),
					CreateSeries(Strings.baR(), Strings.CFV(), (double _) => CachedDelegates.Instance.ScaleBs08(_), Strings.q()),
					CreateTotalSeries(),
					CreateLabeledSeries(Strings.q(), false)
				},
				Resolver = (EvaluationContext _) => CachedDelegates.Instance.CalcBrFirst90(_)
			};
			// The list keeps this reference, so reassigning item below does not change the row
			// already added.
			rows.Add(item);
			// This row follows the first row column for column but uses scalers.High, different
			// scale delegates and a different resolver; keep the two in step when changing column
			// order.
			item = new ComponentType
			{
				Identifier = Strings.bDt(),
				Title = Strings.Uj(),
				Group = Strings.BUX(),
				Summary = Strings.Sh(),
				Unit = Strings.ys(),
				DefaultKeys = DefaultLabels2,
				DefaultValue = Strings.bFm(),
				DefaultOptionsProvider = GetKindKeys,
				Items = 
				{
					CreateSeries(Strings.CAX(), Strings.bDL(), scalers.Transform, Strings.q()),
					CreateSeries(Strings.CAx(), Strings.bDS(), (double _) => scalers.High(_), Strings.q()),
					CreateSeries(Strings.bAQ(), Strings.bDG(), (double _) => CachedDelegates.Instance.ScaleBT135(_), Strings.q()),
					CreateSeries(Strings.baR(), Strings.CFV(), (double _) => CachedDelegates.Instance.ScaleBt08(_), Strings.q()),
					CreateTotalSeries(),
					CreateLabeledSeries(Strings.q(), false)
				},
				Resolver = (EvaluationContext _) => CachedDelegates.Instance.CalcBSSecond45(_)
			};
			rows.Add(item);
			// The third and fourth rows share GetRequiredKeys and BuildFlangedProfile. Their
			// second column uses a different id and template from the first two rows.
			item = new ComponentType
			{
				Identifier = Strings.rW(),
				Title = Strings.Zh(),
				Group = Strings.BUX(),
				Summary = Strings.SK(),
				Unit = Strings.ys(),
				DefaultKeys = DefaultLabels2,
				DefaultValue = Strings.bFm(),
				DefaultOptionsProvider = GetRequiredKeys,
				Items = 
				{
					CreateSeries(Strings.CAX(), Strings.bDL(), scalers.Transform, Strings.q()),
					CreateSeries(Strings.CAY(), Strings.CFv(), (double _) => CachedDelegates.Instance.ScaleBU13(_), Strings.q()),
					CreateSeries(Strings.bAQ(), Strings.bDG(), (double _) => CachedDelegates.Instance.ScaleBu135(_), Strings.q()),
					CreateSeries(Strings.baR(), Strings.CFV(), (double _) => CachedDelegates.Instance.ScaleBV08(_), Strings.q()),
					CreateTotalSeries(),
					CreateLabeledSeries(Strings.q(), false)
				},
				Resolver = BuildFlangedProfile
			};
			rows.Add(item);
			// This row starts with the same six columns as the third row. It then adds a second
			// group: two features, an inline formula with both a clamping transform and an
			// evaluator, the shared summary column, and a labeled series with the flag set to
			// true.
			item = new ComponentType
			{
				Identifier = Strings.bet(),
				Title = Strings.CgG(),
				Group = Strings.BUX(),
				Summary = Strings.SI(),
				Unit = Strings.ys(),
				DefaultKeys = DefaultLabels2,
				DefaultValue = Strings.bFm(),
				Hint = Strings.beQ(),
				IsEnabled = true,
				DefaultOptionsProvider = GetRequiredKeys,
				Items = 
				{
					CreateSeries(Strings.CAX(), Strings.bDL(), scalers.Transform, Strings.q()),
					CreateSeries(Strings.CAY(), Strings.CFv(), (double _) => CachedDelegates.Instance.ScaleBv13(_), Strings.q()),
					CreateSeries(Strings.bAQ(), Strings.bDG(), (double _) => CachedDelegates.Instance.ScaleBW135(_), Strings.q()),
					CreateSeries(Strings.baR(), Strings.CFV(), (double _) => CachedDelegates.Instance.ScaleBw08(_), Strings.q()),
					CreateTotalSeries(),
					CreateLabeledSeries(Strings.q(), false),
					CreateFeature(Strings.CAZ(), Strings.Cgg(), scalers.Transform, Strings.q()),
					new ColumnFormula
					{
						Id = Strings.CAy(),
						Template = Strings.CgH(),
						Transform = (double _) => CachedDelegates.Instance.ClampScaleBX(_),
						Evaluator = (EvaluationContext _) => CachedDelegates.Instance.ScaleBsFromLevel(_)
					},
					CreateFeature(Strings.bAq(), Strings.Cgh(), (double _) => CachedDelegates.Instance.ScaleBx135(_), Strings.q()),
					CreateSummaryColumn(),
					CreateLabeledSeries(Strings.bdI(), true)
				},
				Resolver = BuildFlangedProfile
			};
			rows.Add(item);
			// No Resolver is assigned here, so this row keeps whatever default ComponentType gives
			// that property. The leading scaled series takes 1.8 and 10.0, and the last column
			// goes through AttachPredicate.
			item = new ComponentType
			{
				Identifier = Strings.beU(),
				Title = Strings.Un(),
				Group = Strings.BUX(),
				Summary = Strings.Sl(),
				Unit = Strings.ys(),
				DefaultKeys = DefaultLabels2,
				DefaultValue = Strings.bFm(),
				Hint = Strings.CgI(),
				IsEnabled = true,
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.SelectBTLabels(_),
				Items = 
				{
					CreateScaledSeries(1.8, 10.0),
					CreateSeries(Strings.bAQ(), Strings.Cgi(), (double _) => CachedDelegates.Instance.ScaleBY135(_), Strings.q()),
					CreateTotalSeries(),
					CreateFeature(Strings.bAq(), Strings.CgJ(), (double _) => CachedDelegates.Instance.ScaleBy135(_), Strings.q()),
					CreateSummaryColumn(),
					CreateLabeledSeries(Strings.q(), false),
					CreateLabeledSeries(Strings.bdI(), true),
					AttachPredicate(new ColumnFormula
					{
						Id = Strings.baR(),
						Template = Strings.bDH(),
						Transform = (double _) => CachedDelegates.Instance.ClampScaleBZ(_)
					})
				}
			};
			rows.Add(item);
			// This row uses AltLabels and a one-element DefaultOptions array in place of
			// DefaultValue, and adds two EmptyOptions and a Category. Its option keys come from
			// TagsOf01.
			item = new ComponentType
			{
				Identifier = Strings.BqU(),
				Title = Strings.xO(),
				Group = Strings.BUX(),
				Summary = Strings.Sl(),
				Unit = Strings.ys(),
				DefaultKeys = AltLabels,
				DefaultOptions = new string[1] { Strings.BYh() },
				EmptyOptions = new string[2]
				{
					Strings.beG(),
					Strings.bjy()
				},
				Category = Strings.cV(),
				Hint = Strings.bDQ(),
				IsEnabled = true,
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.TagsOf01(_),
				Items = 
				{
					new ColumnFormula
					{
						// Unlike the CreateSeries columns, this inline formula sets an Evaluator
						// next to its Transform, and so does the later formula with the same baR
						// id.
						Id = Strings.asr(),
						Template = Strings.bjz(),
						Transform = (double _) => CachedDelegates.Instance.RateOf02(_),
						Evaluator = (EvaluationContext _) => CachedDelegates.Instance.FeeOf03(_)
					},
					CreateSeries(Strings.bKL(), Strings.Cgj(), (double _) => CachedDelegates.Instance.RateOf04(_), Strings.CgK()),
					CreateFeature(Strings.bAq(), Strings.Cgk(), (double _) => CachedDelegates.Instance.RateOf05(_), Strings.q()),
					CreateLabeledSeries(Strings.bdI(), true),
					new ColumnFormula
					{
						Id = Strings.baR(),
						Template = Strings.bDH(),
						Transform = (double _) => CachedDelegates.Instance.RateOf06(_),
						Evaluator = (EvaluationContext _) => CachedDelegates.Instance.FeeOf07(_)
					},
					CreateSummaryColumn()
				}
			};
			rows.Add(item);
			// Three rate columns followed by the total and labeled series; no Resolver or Hint is
			// set.
			item = new ComponentType
			{
				Identifier = Strings.ZO(),
				Title = Strings.CgL(),
				Group = Strings.BUX(),
				Summary = Strings.zz(),
				Unit = Strings.ys(),
				DefaultKeys = DefaultLabels2,
				DefaultValue = Strings.bFm(),
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.TagsOf08(_),
				Items = 
				{
					CreateSeries(Strings.asr(), Strings.bjz(), (double _) => CachedDelegates.Instance.RateOf09(_), Strings.q()),
					CreateSeries(Strings.bAQ(), Strings.biF(), (double _) => CachedDelegates.Instance.RateOf10(_), Strings.q()),
					CreateSeries(Strings.baR(), Strings.Cgl(), (double _) => CachedDelegates.Instance.RateOf11(_), Strings.q()),
					CreateTotalSeries(),
					CreateLabeledSeries(Strings.q(), false)
				}
			};
			rows.Add(item);
			// This row sets no DefaultKeys and has no total or labeled series. Its five columns
			// are the scaled series (1.6, 12.0) and four rate series.
			item = new ComponentType
			{
				Identifier = Strings.Zr(),
				Title = Strings.ZS(),
				Group = Strings.BUX(),
				Summary = Strings.Buw(),
				Unit = Strings.ys(),
				DefaultOptions = new string[1] { Strings.Bmf() },
				DefaultValue = Strings.CgM(),
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.TagsOf12(_),
				Items = 
				{
					CreateScaledSeries(1.6, 12.0),
					CreateSeries(Strings.Cbu(), Strings.Cgm(), (double _) => CachedDelegates.Instance.RateOf13(_), Strings.q()),
					CreateSeries(Strings.CbV(), Strings.bno(), (double _) => CachedDelegates.Instance.RateOf14(_), Strings.q()),
					CreateSeries(Strings.Cbv(), Strings.CgN(), (double _) => CachedDelegates.Instance.RateOf15(_), Strings.q()),
					CreateSeries(Strings.BUI(), Strings.CFn(), (double _) => CachedDelegates.Instance.RateOf16(_), Strings.q())
				}
			};
			rows.Add(item);
			// From this row on, every row uses the BOp unit string instead of ys. This is the only
			// row that resolves through BuildEntranceModel.
			item = new ComponentType
			{
				Identifier = Strings.Sc(),
				Title = Strings.Um(),
				Group = Strings.BUX(),
				Summary = Strings.SL(),
				Unit = Strings.BOp(),
				DefaultKeys = DefaultLabels2,
				DefaultValue = Strings.bFm(),
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.TagsOf17(_),
				Items = 
				{
					CreateScaledSeries(2.4, 20.0),
					CreateSeries(Strings.bAQ(), Strings.bDL(), (double _) => CachedDelegates.Instance.RateOf18(_), Strings.q()),
					CreateSeries(Strings.bNE(), Strings.Cgn(), (double _) => CachedDelegates.Instance.RateOf19(_), Strings.q()),
					CreateSeries(Strings.bNd(), Strings.bnt(), (double _) => CachedDelegates.Instance.RateOf20(_), Strings.q()),
					CreateTotalSeries(),
					CreateLabeledSeries(Strings.q(), false),
					AttachPredicate(new ColumnFormula
					{
						Id = Strings.baR(),
						Template = Strings.bDH(),
						Transform = (double _) => CachedDelegates.Instance.RateOf21(_)
					})
				},
				Resolver = BuildEntranceModel
			};
			rows.Add(item);
			// Adding the new object directly has the same effect as the item pattern above; item
			// is not updated here.
			rows.Add(new ComponentType
			{
				Identifier = Strings.Cbf(),
				Title = Strings.CgO(),
				Group = Strings.BUX(),
				Summary = Strings.Sl(),
				Unit = Strings.BOp(),
				DefaultKeys = new string[2]
				{
					Strings.Bmm(),
					Strings.tD()
				},
				DefaultOptions = new string[1] { Strings.BYh() },
				Hint = Strings.Cgo(),
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.TagsOf22(_),
				Items = 
				{
					CreateScaledSeries(1.5, 14.0),
					CreateSeries(Strings.bAQ(), Strings.bDG(), (double _) => CachedDelegates.Instance.RateOf23(_), Strings.q()),
					AttachPredicate(CreateSeries(Strings.baR(), Strings.bDH(), (double _) => CachedDelegates.Instance.RateOf24(_), Strings.q())),
					CreateLabeledSeries(Strings.q(), false),
					CreateSeries(Strings.Cbv(), Strings.CgN(), (double _) => CachedDelegates.Instance.RateOf25(_), Strings.q()),
					CreateFeature(Strings.Cbu(), Strings.Cgm(), (double _) => CachedDelegates.Instance.RateOf26(_), Strings.q()),
					CreateFeature(Strings.CbV(), Strings.bno(), (double _) => CachedDelegates.Instance.RateOf27(_), Strings.q()),
					CreateSummaryColumn()
				}
			});
			// This row has the longest run of rate series. It ends with a total series and sets a
			// Category and two EmptyOptions.
			rows.Add(new ComponentType
			{
				Identifier = Strings.CbG(),
				Title = Strings.CgP(),
				Group = Strings.BUX(),
				Summary = Strings.Sl(),
				Unit = Strings.BOp(),
				DefaultKeys = new string[1] { Strings.Bmm() },
				DefaultOptions = new string[1] { Strings.BYh() },
				EmptyOptions = new string[2]
				{
					Strings.CfT(),
					Strings.CCd()
				},
				Category = Strings.CCJ(),
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.TagsOf28(_),
				Items = 
				{
					CreateScaledSeries(2.6, 30.0),
					CreateSeries(Strings.bAQ(), Strings.bDL(), (double _) => CachedDelegates.Instance.RateOf29(_), Strings.q()),
					AttachPredicate(CreateSeries(Strings.baR(), Strings.bDH(), (double _) => CachedDelegates.Instance.RateOf30(_), Strings.q())),
					CreateLabeledSeries(Strings.q(), false),
					CreateSeries(Strings.CCe(), Strings.bQx(), (double _) => CachedDelegates.Instance.RateOf31(_), Strings.q()),
					CreateSeries(Strings.CCF(), Strings.bQZ(), (double _) => CachedDelegates.Instance.RateOf32(_), Strings.q()),
					CreateSeries(Strings.CCf(), Strings.Cgp(), (double _) => CachedDelegates.Instance.RateOf33(_), Strings.q()),
					CreateSeries(Strings.bNE(), Strings.Cgn(), (double _) => CachedDelegates.Instance.RateOf34(_), Strings.q()),
					CreateSeries(Strings.bNd(), Strings.bnt(), (double _) => CachedDelegates.Instance.RateOf35(_), Strings.q()),
					CreateTotalSeries()
				}
			});
			// ToArray runs the projection over FamilyDefinitions once, when this row is built, so
			// later changes to FamilyDefinitions do not reach EmptyOptions.
			item = new ComponentType
			{
				Identifier = Strings.blY(),
				Title = Strings.CgQ(),
				Group = Strings.BUX(),
				Summary = Strings.Sl(),
				Unit = Strings.BOp(),
				DefaultOptions = new string[1] { Strings.BYh() },
				DefaultValue = Strings.Cgq(),
				EmptyOptions = FamilyDefinitions.Select((LabelSource _) => CachedDelegates.Instance.LabelOf36(_)).ToArray(),
				Category = Strings.CgR(),
				Hint = Strings.Cgr(),
				DefaultOptionsProvider = (EvaluationContext _) => CachedDelegates.Instance.TagsOf37(_),
				Items = 
				{
					CreateScaledSeries(2.0, 16.0),
					CreateSeries(Strings.bAQ(), Strings.CgS(), (double _) => CachedDelegates.Instance.RateOf38(_), Strings.q()),
					AttachPredicate(CreateSeries(Strings.baR(), Strings.Cgs(), (double _) => CachedDelegates.Instance.RateOf39(_), Strings.q())),
					CreateLabeledSeries(Strings.q(), false),
					CreateFeature(Strings.bAq(), Strings.CgT(), (double _) => CachedDelegates.Instance.RateOf40(_), Strings.q()),
					new ColumnFormula
					{
						Id = Strings.bKl(),
						Template = Strings.CFo(),
						Transform = (double _) => CachedDelegates.Instance.RateOf41(_),
						Evaluator = (EvaluationContext _) => CachedDelegates.Instance.FeeOf42(_),
						Condition = (EvaluationContext _) => CachedDelegates.Instance.QualifiesOf43(_)
					},
					new ColumnFormula
					{
						Id = Strings.bNQ(),
						Template = Strings.Cgt(),
						Transform = (double _) => CachedDelegates.Instance.RateOf44(_),
						Evaluator = (EvaluationContext _) => CachedDelegates.Instance.FeeOf45(_),
						Condition = HasTierFlag
					},
					CreateSeries(Strings.BUI(), Strings.CFn(), (double _) => CachedDelegates.Instance.RateOf46(_), Strings.q())
				},
				Resolver = BuildStairModel
			};
			// This row's Identifier is the same string HasTierFlag compares against, so the
			// HasTierFlag condition above can only be true for contexts named after this row.
			rows.Add(item);
		}

		/// <summary>
		/// A new formula is built on each call, so rows never share one instance. This matters
		/// because wrappers such as WithKindFilter change a formula in place.
		/// </summary>
		private static ColumnFormula CreateSummaryColumn()
		{
			return new ColumnFormula
			{
				Id = Strings.bKM(),
				Template = Strings.CgU(),
				Transform = (double _) => CachedDelegates.Instance.RateOf47(_),
				Evaluator = (EvaluationContext _) => CachedDelegates.Instance.FeeOf48(_)
			};
		}

		/// <summary>
		/// TypeCheck holds the context, and its Matches method serves as the search predicate. When
		/// nothing matches, FirstOrDefault yields null and the first family definition is used, so
		/// FamilyDefinitions must not be empty or the index lookup fails.
		/// </summary>
		private static LabelSource FindTier(EvaluationContext context)
		{
			TypeCheck check = new TypeCheck
			{
				Market = context
			};
			return FamilyDefinitions.FirstOrDefault(check.Matches) ?? FamilyDefinitions[0];
		}

		/// <summary>
		/// This returns false for any context whose Name differs from the last row's Identifier.
		/// Only a matching context looks up its tier and reports that tier's IsVisible.
		/// </summary>
		private static bool HasTierFlag(EvaluationContext context)
		{
			if (context.Name == Strings.blY())
			{
				return FindTier(context).IsVisible;
			}
			return false;
		}

		/// <summary>
		/// The surface is created first from radial points for the given size, a new three-element
		/// array of zeros, BaseRotation and the plain values of the two bounds. The full Quantity
		/// bounds are then passed to ResultWriter.SetRangeValues on the same config before it is
		/// returned.
		/// </summary>
		private static SectorConfig BuildEntry(string key, string label, string unit, double size, Quantity lower, Quantity upper)
		{
			SectorConfig config = CreateSurface(key, label, unit, BuildRadialPoints(size), new double[3], BaseRotation, lower.Value, upper.Value);
			ResultWriter.SetRangeValues(config, lower, upper);
			return config;
		}

		/// <summary>
		/// This is true when Source equals either of two resource strings, using value equality. If
		/// Source is null and both resource strings are non-null, both comparisons fail and the
		/// result is false.
		/// </summary>
		internal static bool IsSpecialKind(EvaluationContext context)
		{
			if (context.Source != Strings.Cgu())
			{
				return context.Source == Strings.bhz();
			}
			return true;
		}

		/// <summary>
		/// Any Condition already on the formula is replaced. The same instance is returned so the
		/// call can wrap a factory result inside an Items initializer.
		/// </summary>
		private static ColumnFormula WithKindFilter(ColumnFormula formula)
		{
			formula.Condition = IsSpecialKind;
			return formula;
		}

		/// <summary>
		/// Like WithKindFilter, this overwrites the existing Condition and returns the same
		/// formula; the predicate is QualifiesOf49.
		/// </summary>
		private static ColumnFormula WithCustomFilter(ColumnFormula formula)
		{
			formula.Condition = (EvaluationContext _) => CachedDelegates.Instance.QualifiesOf49(_);
			return formula;
		}

		/// <summary>
		/// This sets IsVisible to true on the given formula and returns it. Nothing here sets the
		/// flag back to false.
		/// </summary>
		private static ColumnFormula MarkFlagged(ColumnFormula formula)
		{
			formula.IsVisible = true;
			return formula;
		}

		/// <summary>
		/// The caller's transform is stored in a Rounding object, and the formula's Transform is
		/// bound to that object's Round method, so the formula never calls the raw transform
		/// directly. The label is optional.
		/// </summary>
		private static ColumnFormula CreateColumn(string id, string template, Func<EvaluationContext, double> evaluator, Func<double, double> transform, string label = "")
		{
			Rounding rounding = new Rounding
			{
				Transform = transform
			};
			return new ColumnFormula
			{
				Id = id,
				Template = template,
				Transform = rounding.Round,
				Evaluator = evaluator,
				Label = label
			};
		}

		/// <summary>
		/// Weight wins only when it is strictly positive; zero, negative and NaN weights all fall
		/// back to Value. For example, a weight of 2.5 returns 2.5, while a weight of 0 or -3
		/// returns context.Value.
		/// </summary>
		private static double ResolveAmount(EvaluationContext context)
		{
			double weight = context.Weight;
			if (!(weight > 0.0))
			{
				return context.Value;
			}
			return weight;
		}

		/// <summary>
		/// The value is scaled by 1.15, offset by 6 and then passed to RoundToTenth. For example,
		/// an input of 2 gives about 2.3 + 6 = 8.3 before rounding.
		/// </summary>
		private static double ComputeAdjusted(double value)
		{
			return RoundToTenth(1.15 * value + 6.0);
		}

		/// <summary>
		/// Special kinds, as decided by IsSpecialKind, get six keys and every other context gets
		/// five. Three keys (BNP, BNp and bCl) appear in both lists, and a new array is returned on
		/// each call, so callers may change it.
		/// </summary>
		private static string[] GetColumnKeys(EvaluationContext context)
		{
			if (IsSpecialKind(context))
			{
				return new string[6]
				{
					Strings.BNQ(),
					Strings.bbF(),
					Strings.BNP(),
					Strings.BNp(),
					Strings.bCn(),
					Strings.bCl()
				};
			}
			return new string[5]
			{
				Strings.bAw(),
				Strings.BNP(),
				Strings.BNp(),
				Strings.bAt(),
				Strings.bCl()
			};
		}
	}
}
