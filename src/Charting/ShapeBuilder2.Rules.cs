/*
 * Fills a caller-supplied list of ComponentType rule definitions in two passes. BuildPrimaryRules
 * appends entries made by CreateAccessoryTemplate, and BuildSecondaryRules appends entries made by
 * CreateRule, which fixes the group, summary, unit and formula. Each entry pairs an identifier and
 * title with a list of ColumnFormula columns and a tags or options provider. The columns come from
 * CreateSeries or CreateColumn, with delegates taken from the shared CachedDelegates.Instance.
 * Nothing is returned, and the list order is the order of the Add calls, so moving a call shifts
 * every later rule. Neither method clears or checks the list, so calling one twice appends the
 * same rules again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

namespace Charting;

internal static partial class ShapeBuilder2
{
	/// <summary>
	/// Appends nine rules. Four of them (item to item4) are given extra settings after creation and
	/// only then added, so those settings are in place before the rule enters the list.
	/// </summary>
	private static void BuildPrimaryRules(List<ComponentType> rules)
	{
		// The gate rule's columns start from whatever BuildDimensions returns for 2.8 and 60.0.
		// The three series are appended after that prefix, so they sit last in the column order.
		List<ColumnFormula> gateColumns = BuildDimensions(2.8, 60.0);
		gateColumns.Add(CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf254, Strings.q()));
		gateColumns.Add(CreateSeries(Strings.bHU(), Strings.CiK(), CachedDelegates.Instance.RateOf255, Strings.q()));
		gateColumns.Add(CreateSeries(Strings.BNP(), Strings.Cik(), CachedDelegates.Instance.RateOf256, Strings.q()));
		// This rule supplies BuildGateModel as its model builder, while the inline-built rules
		// further down pass null in that position.
		rules.Add(CreateAccessoryTemplate(Strings.zA(), Strings.za(), Strings.BOS(), Strings.Chc(), BuildGateModel, gateColumns, CachedDelegates.Instance.TagsOf257, Strings.BUy()));
		List<ColumnFormula> mainColumns = BuildDimensions(3.2, 50.0);
		mainColumns.Add(CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf258, Strings.q()));
		mainColumns.Add(CreateSeries(Strings.bAx(), Strings.CiL(), CachedDelegates.Instance.RateOf259, Strings.Cil()));
		mainColumns.Add(CreateSeries(Strings.bAy(), Strings.CiM(), CachedDelegates.Instance.RateOf260, Strings.q()));
		ComponentType item = CreateAccessoryTemplate(Strings.bMa(), Strings.Cim(), Strings.BOq(), Strings.CiN(), BuildMainModel, mainColumns, CachedDelegates.Instance.TagsOf261, Strings.BUy());
		// The main rule is the only one here given a Reference. It also gets two empty options and
		// a category before the Add.
		item.Reference = Strings.Bjn();
		item.EmptyOptions = new string[2]
		{
			Strings.Cin(),
			Strings.bMq()
		};
		item.Category = Strings.CiO();
		rules.Add(item);
		// Same pattern as the gate rule, with a BuildDimensions prefix for 4.7 and 52.0 followed
		// by three appended series and BuildSideModel2 as model builder.
		List<ColumnFormula> sideColumns = BuildDimensions(4.7, 52.0);
		sideColumns.Add(CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf262, Strings.q()));
		sideColumns.Add(CreateSeries(Strings.bMu(), Strings.Cio(), CachedDelegates.Instance.RateOf263, Strings.CiP()));
		sideColumns.Add(CreateSeries(Strings.bMV(), Strings.Cip(), CachedDelegates.Instance.RateOf264, Strings.q()));
		rules.Add(CreateAccessoryTemplate(Strings.blz(), Strings.CiQ(), Strings.BOq(), Strings.Ciq(), BuildSideModel2, sideColumns, CachedDelegates.Instance.TagsOf265, Strings.BUy()));
		// Has no model builder and no BuildDimensions prefix, so its columns are exactly these
		// five inline series.
		rules.Add(CreateAccessoryTemplate(Strings.zF(), Strings.zf(), Strings.BOq(), Strings.CiR(), null, new List<ColumnFormula>
		{
			CreateSeries(Strings.bAQ(), Strings.bnL(), CachedDelegates.Instance.RateOf266, Strings.q()),
			CreateSeries(Strings.baR(), Strings.Cih(), CachedDelegates.Instance.RateOf267, Strings.q()),
			CreateSeries(Strings.BUI(), Strings.CFn(), CachedDelegates.Instance.RateOf268, Strings.q()),
			CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf269, Strings.q()),
			CreateSeries(Strings.bBK(), Strings.CgX(), CachedDelegates.Instance.RateOf270, Strings.q())
		}, CachedDelegates.Instance.TagsOf271, Strings.BUy()));
		// The tower rule's prefix comes from BuildDimensions for 2.6 and 40.0, followed by three
		// series.
		List<ColumnFormula> towerColumns = BuildDimensions(2.6, 40.0);
		towerColumns.Add(CreateSeries(Strings.bgp(), Strings.bsU(), CachedDelegates.Instance.RateOf272, Strings.q()));
		towerColumns.Add(CreateSeries(Strings.bgQ(), Strings.Cir(), CachedDelegates.Instance.RateOf273, Strings.q()));
		towerColumns.Add(CreateSeries(Strings.bgq(), Strings.CiS(), CachedDelegates.Instance.RateOf274, Strings.q()));
		rules.Add(CreateAccessoryTemplate(Strings.bfH(), Strings.Cis(), Strings.BOq(), Strings.CiR(), BuildTowerModel, towerColumns, CachedDelegates.Instance.TagsOf275, Strings.BUy()));
		List<ColumnFormula> taggedColumns = BuildDimensions(2.8, 40.0);
		taggedColumns.Add(CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf276, Strings.q()));
		taggedColumns.Add(CreateSeries(Strings.bCH(), Strings.bfB(), CachedDelegates.Instance.RateOf277, Strings.CiT()));
		// Uses the GetTagNames method group as tags provider instead of a cached TagsOf delegate.
		ComponentType item2 = CreateAccessoryTemplate(Strings.bAs(), Strings.ZX(), Strings.BOq(), Strings.CiN(), null, taggedColumns, GetTagNames, Strings.BUy());
		item2.EmptyOptions = new string[2]
		{
			Strings.Cit(),
			Strings.Tv()
		};
		item2.Category = Strings.CiU();
		// Last() returns the series appended just above, which is the second one added after the
		// prefix. The list holds at least those two entries here, so Last() cannot throw on an
		// empty sequence.
		taggedColumns.Last().Condition = CachedDelegates.Instance.QualifiesOf278;
		rules.Add(item2);
		// Seven inline series and no model builder. The fifth series passes Strings.bCI() as its
		// last argument where its neighbours pass Strings.q().
		rules.Add(CreateAccessoryTemplate(Strings.bAR(), Strings.Up(), Strings.BOq(), Strings.CiR(), null, new List<ColumnFormula>
		{
			CreateSeries(Strings.bAQ(), Strings.bnL(), CachedDelegates.Instance.RateOf279, Strings.q()),
			CreateSeries(Strings.baR(), Strings.Cih(), CachedDelegates.Instance.RateOf280, Strings.q()),
			CreateSeries(Strings.BUI(), Strings.CFn(), CachedDelegates.Instance.RateOf281, Strings.q()),
			CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf282, Strings.q()),
			CreateSeries(Strings.baH(), Strings.CgX(), CachedDelegates.Instance.RateOf283, Strings.bCI()),
			CreateSeries(Strings.bag(), Strings.Ciu(), CachedDelegates.Instance.RateOf284, Strings.q()),
			CreateSeries(Strings.baG(), Strings.CiV(), CachedDelegates.Instance.RateOf285, Strings.q())
		}, CachedDelegates.Instance.TagsOf286, Strings.BUy()));
		// This rule and item4 pass Strings.BoE() and Strings.BuA(), where the earlier rules pass
		// BOS or BOq together with BUy.
		ComponentType item3 = CreateAccessoryTemplate(Strings.CcH(), Strings.Civ(), Strings.BoE(), Strings.CiW(), null, new List<ColumnFormula>
		{
			CreateSeries(Strings.BNQ(), Strings.ChD(), CachedDelegates.Instance.RateOf287, Strings.q()),
			CreateSeries(Strings.BOk(), Strings.vJ(), CachedDelegates.Instance.RateOf288, Strings.q()),
			CreateSeries(Strings.BNP(), Strings.WR(), CachedDelegates.Instance.RateOf289, Strings.q()),
			CreateSeries(Strings.baR(), Strings.Ciw(), CachedDelegates.Instance.RateOf290, Strings.q()),
			CreateSeries(Strings.CDr(), Strings.CiX(), CachedDelegates.Instance.RateOf291, Strings.q()),
			CreateSeries(Strings.CDR(), Strings.Cix(), CachedDelegates.Instance.RateOf292, Strings.q())
		}, CachedDelegates.Instance.TagsOf293, Strings.BuA());
		// The indexer-style initializer assigns each key in turn, so a repeated key would replace
		// the earlier value instead of throwing as Add would.
		item3.Aliases = new Dictionary<string, string>
		{
			[Strings.Ij()] = Strings.asi(),
			[Strings.akw()] = Strings.asj(),
			[Strings.sc()] = Strings.aus()
		};
		rules.Add(item3);
		// Mixes four CreateSeries columns with one CreateColumn. That last column takes two cached
		// delegates, FeeOf298 and RateOf299.
		ComponentType item4 = CreateAccessoryTemplate(Strings.zW(), Strings.CiY(), Strings.BoE(), Strings.Ciy(), null, new List<ColumnFormula>
		{
			CreateSeries(Strings.bAw(), Strings.biF(), CachedDelegates.Instance.RateOf294, Strings.q()),
			CreateSeries(Strings.baH(), Strings.CiZ(), CachedDelegates.Instance.RateOf295, Strings.q()),
			CreateSeries(Strings.BNp(), Strings.Ciz(), CachedDelegates.Instance.RateOf296, Strings.bCI()),
			CreateSeries(Strings.bCl(), Strings.CJA(), CachedDelegates.Instance.RateOf297, Strings.q()),
			CreateColumn(Strings.bJC(), Strings.CJa(), CachedDelegates.Instance.FeeOf298, CachedDelegates.Instance.RateOf299, Strings.bCI())
		}, CachedDelegates.Instance.TagsOf300, Strings.BuA());
		// Gets the same two empty options as item2, as a separate new array.
		item4.EmptyOptions = new string[2]
		{
			Strings.Cit(),
			Strings.Tv()
		};
		item4.Category = Strings.CJB();
		// Maps only the first two of the three keys used in item3's aliases.
		item4.Aliases = new Dictionary<string, string>
		{
			[Strings.Ij()] = Strings.asi(),
			[Strings.akw()] = Strings.asj()
		};
		rules.Add(item4);
	}

	/// <summary>
	/// Shared builder for the secondary rules. Apart from the arguments, every rule it makes has
	/// the same group, summary, unit and formula strings.
	/// </summary>
	private static ComponentType CreateRule(string identifier, string title, string defaultValue, Func<EvaluationContext, ChartSettings> resolver, List<ColumnFormula> items, Func<EvaluationContext, string[]> optionsProvider)
	{
		// DefaultOptions is a fresh empty array per rule, so the static options stay empty and any
		// defaults must come from DefaultOptionsProvider.
		ComponentType obj = new ComponentType
		{
			Identifier = identifier,
			Title = title,
			Group = Strings.BUv(),
			Summary = Strings.q(),
			Unit = Strings.BoF(),
			Formula = Strings.auS(),
			DefaultOptions = new string[0],
			DefaultValue = defaultValue,
			Items = items,
			DefaultOptionsProvider = optionsProvider,
			Resolver = resolver
		};
		return obj;
	}

	/// <summary>
	/// Appends four rules through CreateRule. Each gets a null resolver, a column list built inline
	/// and a provider delegate from the cache.
	/// </summary>
	private static void BuildSecondaryRules(List<ComponentType> rules)
	{
		// The first column is passed through MarkFlagged before it goes into the list. It is the
		// only column in this file treated that way.
		rules.Add(CreateRule(Strings.abx(), Strings.ads(), Strings.CJb(), null, new List<ColumnFormula>
		{
			MarkFlagged(CreateSeries(Strings.asr(), Strings.CJC(), CachedDelegates.Instance.RateOf301, Strings.CJc())),
			CreateSeries(Strings.BNQ(), Strings.CJD(), CachedDelegates.Instance.RateOf302, Strings.q()),
			CreateSeries(Strings.BNP(), Strings.CJd(), CachedDelegates.Instance.RateOf303, Strings.q()),
			CreateSeries(Strings.BNp(), Strings.CJE(), CachedDelegates.Instance.RateOf304, Strings.bCI()),
			CreateSeries(Strings.baR(), Strings.CHH(), CachedDelegates.Instance.RateOf305, Strings.q())
		}, CachedDelegates.Instance.TagsOf306));
		// Five series, all drawn from CE-prefixed keys, with the third passing Strings.bCI() as
		// its last argument.
		rules.Add(CreateRule(Strings.BVh(), Strings.CJe(), Strings.CHZ(), null, new List<ColumnFormula>
		{
			CreateSeries(Strings.CEq(), Strings.CJF(), CachedDelegates.Instance.RateOf307, Strings.q()),
			CreateSeries(Strings.CEP(), Strings.CJf(), CachedDelegates.Instance.RateOf308, Strings.q()),
			CreateSeries(Strings.CEp(), Strings.CJG(), CachedDelegates.Instance.RateOf309, Strings.bCI()),
			CreateSeries(Strings.CEQ(), Strings.CJg(), CachedDelegates.Instance.RateOf310, Strings.q()),
			CreateSeries(Strings.CER(), Strings.CJH(), CachedDelegates.Instance.RateOf311, Strings.q())
		}, CachedDelegates.Instance.TagsOf312));
		// Four series. The second repeats the key and label pair used by the second series of the
		// previous rule, but with its own delegate, RateOf314.
		rules.Add(CreateRule(Strings.CEE(), Strings.CJh(), Strings.CJI(), null, new List<ColumnFormula>
		{
			CreateSeries(Strings.CEZ(), Strings.CJi(), CachedDelegates.Instance.RateOf313, Strings.q()),
			CreateSeries(Strings.CEq(), Strings.CJF(), CachedDelegates.Instance.RateOf314, Strings.q()),
			CreateSeries(Strings.CEQ(), Strings.CJJ(), CachedDelegates.Instance.RateOf315, Strings.q()),
			CreateSeries(Strings.CER(), Strings.CJj(), CachedDelegates.Instance.RateOf316, Strings.q())
		}, CachedDelegates.Instance.TagsOf317));
		// Three of these columns use the cached delegates WideWidth, NarrowWidth and FixedFour
		// rather than numbered RateOf delegates. The provider is GetLabels.
		rules.Add(CreateRule(Strings.CEe(), Strings.CJK(), Strings.CJk(), null, new List<ColumnFormula>
		{
			CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf318, Strings.q()),
			CreateSeries(Strings.BNP(), Strings.CgX(), CachedDelegates.Instance.WideWidth, Strings.q()),
			CreateSeries(Strings.bCl(), Strings.CJA(), CachedDelegates.Instance.NarrowWidth, Strings.q()),
			CreateSeries(Strings.BNp(), Strings.CgA(), CachedDelegates.Instance.FixedFour, Strings.bCI())
		}, CachedDelegates.Instance.GetLabels));
	}
}
