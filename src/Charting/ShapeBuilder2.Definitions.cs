/*
 * Registers a fixed catalogue of chart component types. AddDefinitions appends ten ComponentType
 * entries to a list supplied by the caller. Each entry pairs resource strings with delegates held
 * by CachedDelegates.Instance. Each entry's Items are ColumnFormula rows built by CreateSeries,
 * CreateColumn or CreateProfileLayers, and most entries concatenate extra columns onto their
 * profile layers. The first entry also gets three generated threshold rows. ReadScaledValue and
 * ClassifyKind are small helpers that read an EvaluationContext, one looking up a variable and the
 * other sorting codes by prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;
namespace Charting
{
    static partial class ShapeBuilder2
    {
        /// <summary>
        /// Nothing is cleared or checked for duplicates: the entries are appended after whatever
        /// the list already holds, in the order written below, so calling this twice on one list
        /// adds every type twice.
        /// </summary>
        static void AddDefinitions(List<ComponentType> definitions)
        {
            // Rows for the first component type, kept in this order in its Items. CreateSeries
            // takes two strings, one RateOf delegate and a trailing string. CreateColumn takes an
            // extra FeeOf delegate before its RateOf. The seventh row is passed through
            // MarkFlagged before it is stored.
            List<ColumnFormula> formulas = new List<ColumnFormula>()
            {
                CreateSeries
                (
                    Strings.BUI(),
                    Strings.ChF(),
                    CachedDelegates.Instance.RateOf137,
                    Strings.q()
                ),
                CreateSeries
                (
                    Strings.BNp(),
                    Strings.Chf(),
                    CachedDelegates.Instance.RateOf138,
                    Strings.q()
                ),
                CreateSeries
                (
                    Strings.bsu(),
                    Strings.ChG(),
                    CachedDelegates.Instance.RateOf139,
                    Strings.q()
                ),
                CreateSeries
                (
                    Strings.bCn(),
                    Strings.Chg(),
                    CachedDelegates.Instance.RateOf140,
                    Strings.bCI()
                ),
                CreateSeries
                (
                    Strings.Ceq(),
                    Strings.ChH(),
                    CachedDelegates.Instance.RateOf141,
                    Strings.bCI()
                ),
                CreateSeries
                (
                    Strings.CDr(),
                    Strings.Chh(),
                    CachedDelegates.Instance.RateOf142,
                    Strings.q()
                ),
                MarkFlagged
                (
                    CreateSeries
                    (
                        Strings.CDR(),
                        Strings.ChI(),
                        CachedDelegates.Instance.RateOf143,
                        Strings.Chi()
                    )
                ),
                CreateColumn
                (
                    Strings.CeR(),
                    Strings.ChJ(),
                    CachedDelegates.Instance.FeeOf144,
                    CachedDelegates.Instance.RateOf145,
                    Strings.Chj()
                ),
                CreateColumn
                (
                    Strings.ChK(),
                    Strings.Chk(),
                    CachedDelegates.Instance.FeeOf146,
                    CachedDelegates.Instance.RateOf147,
                    Strings.q()
                ),
                CreateColumn
                (
                    Strings.ChL(),
                    Strings.Chl(),
                    CachedDelegates.Instance.FeeOf148,
                    CachedDelegates.Instance.RateOf149,
                    Strings.ChM()
                ),
                CreateSeries
                (
                    Strings.bCl(),
                    Strings.CgZ(),
                    CachedDelegates.Instance.RateOf150,
                    Strings.Chm()
                )
            };
            // FixedValue for each generated row, indexed by loop position: the first row gets 180,
            // the second 90 and the third 270. The loop bound of 3 must match this array's length,
            // or values[index] throws IndexOutOfRangeException.
            double[] values = new double[] { 180d, 90d, 270d };
            for (int index = 0; index < 3; index++)
            {
                // A fresh ThresholdRule is needed on every pass. Transform and Condition below are
                // bound to this instance's methods, so reusing one rule would leave all three rows
                // reading the last MinimumCount and FixedValue written.
                ThresholdRule rule = new ThresholdRule();
                // MinimumCount runs 1, 2, 3 and also supplies the numeric suffix of Id and
                // Template. For example, the second pass (index 1) yields MinimumCount 2,
                // FixedValue 90 and an Id of Strings.ChN() followed by "2".
                rule.MinimumCount = index + 1;
                rule.FixedValue = values[index];
                // The generated rows are appended after the eleven listed rows, so they end the
                // first type's Items.
                formulas.Add(new ColumnFormula
                {
                    Id = Strings.ChN() + rule.MinimumCount.ToString(),
                    Template = Strings.Chn() + rule.MinimumCount.ToString() + Strings.ChO(),
                    Unit = Strings.Cho(),
                    Transform = rule.FixedOutput,
                    Condition = rule.MeetsThreshold,
                    Label = Strings.ChP()
                });
            }
            // This is the only type whose Resolver is the method BuildMainRun rather than a
            // CachedDelegates entry. It is also the only one whose DefaultOptionsProvider is not
            // GetLayerNames. Items is the formulas list itself, not a copy, so later changes to
            // that list would show in this definition.
            definitions.Add(new ComponentType
            {
                Identifier = Strings.CeP(), Title = Strings.Chp(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.Boa(), Formula = Strings.aUI(),
                DefaultOptions = new string[0], DefaultValue = Strings.ChQ(),
                EmptyOptions = new string[] { Strings.CHb(), Strings.Chq(), Strings.Cgv() },
                Category = Strings.NR(), Hint = Strings.Cgw(),
                OptionsProvider = CachedDelegates.Instance.TagsOf151,
                DefaultOptionsProvider = CachedDelegates.Instance.TagsOf152,
                Items = formulas,
                Resolver = BuildMainRun
            });
            // The second and third types both take fallbackTags as EmptyOptions, which is one
            // shared array reference, so a change to it shows in both. Items is the profile layers
            // built from seven rate delegates and Strings.bbS(), followed by two extra columns.
            // ToList turns the lazy Concat into a concrete list at this point.
            definitions.Add(new ComponentType
            {
                Identifier = Strings.bbz(), Title = Strings.ChR(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoC(), Formula = Strings.aUI(),
                DefaultOptions = new string[0], DefaultValue = Strings.bhz(),
                EmptyOptions = fallbackTags, Category = Strings.agm(),
                OptionsProvider = CachedDelegates.Instance.TagsOf153,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(CachedDelegates.Instance.RateOf154, CachedDelegates.Instance.RateOf155,
                    CachedDelegates.Instance.RateOf156, CachedDelegates.Instance.RateOf157, CachedDelegates.Instance.RateOf158,
                    CachedDelegates.Instance.RateOf159, CachedDelegates.Instance.RateOf160,
                     Strings.bbS())
                    .Concat(new[]
                    { CreateColumn(Strings.bbs(), Strings.bbT(), CachedDelegates.Instance.FeeOf161, CachedDelegates.Instance.RateOf162, Strings.Chr()),
                        CreateColumn(Strings.bbV(), Strings.bbv(), CachedDelegates.Instance.FeeOf163,
                        CachedDelegates.Instance.RateOf164,
                         Strings.ChS())}).ToList(),
                Resolver = CachedDelegates.Instance.PlanOf165
            });
            // This type has the same shape as the previous one, with its own delegates. It has
            // three trailing columns instead of two, the first keyed by Strings.bIx().
            definitions.Add(new ComponentType
            {
                Identifier = Strings.bCa(), Title = Strings.ago(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoC(), Formula = Strings.aUI(),
                DefaultOptions = new string[0], DefaultValue = Strings.bhz(),
                EmptyOptions = fallbackTags, Category = Strings.agm(),
                OptionsProvider = CachedDelegates.Instance.TagsOf166,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(CachedDelegates.Instance.RateOf167, CachedDelegates.Instance.RateOf168,
                    CachedDelegates.Instance.RateOf169, CachedDelegates.Instance.RateOf170, CachedDelegates.Instance.RateOf171,
                    CachedDelegates.Instance.RateOf172, CachedDelegates.Instance.RateOf173,
                     Strings.bbS())
                    .Concat(new[]
                    { CreateColumn(Strings.bIx(), Strings.Chs(), CachedDelegates.Instance.FeeOf174, CachedDelegates.Instance.RateOf175, Strings.ChT()),
                        CreateColumn(Strings.bbs(), Strings.bbT(), CachedDelegates.Instance.FeeOf176, CachedDelegates.Instance.RateOf177, Strings.q()),
                        CreateColumn(Strings.bbV(), Strings.bbv(), CachedDelegates.Instance.FeeOf178, CachedDelegates.Instance.RateOf179, Strings.q())})
                        .ToList(),
                Resolver = CachedDelegates.Instance.PlanOf180
            });
            // Passes null for four of the seven layer delegates, at positions 2, 3, 6 and 7. Its
            // final argument is Strings.ChU() rather than Strings.bbS(). It sets neither
            // EmptyOptions nor Category, so those keep ComponentType's defaults. Only one extra
            // column is appended.
            definitions.Add(new ComponentType
            {
                Identifier = Strings.agq(), Title = Strings.aHz(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoC(), Formula = Strings.aUI(),
                DefaultOptions = new string[0], DefaultValue = Strings.Cht(),
                OptionsProvider = CachedDelegates.Instance.TagsOf181,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(CachedDelegates.Instance.RateOf182, null, null,
                    CachedDelegates.Instance.RateOf183, CachedDelegates.Instance.RateOf184, null, null,
                     Strings.ChU())
                        .Concat(new[]
                        {CreateColumn(Strings.bbV(), Strings.bbv(), CachedDelegates.Instance.FeeOf185, CachedDelegates.Instance.RateOf186, Strings.q()),
                            })
                             .ToList(),
                Resolver = CachedDelegates.Instance.PlanOf187
            });
            // CreateProfileLayers gets null at positions 1 and 5 here. The type carries its own
            // three-entry EmptyOptions and Category Strings.ChX(), and appends two columns.
            definitions.Add(new ComponentType
            {
                Identifier = Strings.Cep(), Title = Strings.Chu(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoC(), Formula = Strings.aUI(),
                DefaultOptions = new string[0], DefaultValue = Strings.ChV(),
                EmptyOptions = new string[] { Strings.Chv(), Strings.ChW(), Strings.Chw() }, Category = Strings.ChX(),
                OptionsProvider = CachedDelegates.Instance.TagsOf188,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(null, CachedDelegates.Instance.RateOf189, CachedDelegates.Instance.RateOf190, CachedDelegates.Instance.RateOf191
                , null, CachedDelegates.Instance.RateOf192, CachedDelegates.Instance.RateOf193,
                     Strings.bbS())
                        .Concat(new[]
                        {CreateColumn(Strings.bbs(), Strings.Chx(), CachedDelegates.Instance.FeeOf194, CachedDelegates.Instance.RateOf195, Strings.ChY()),
                            CreateColumn(Strings.bbV(), Strings.bbv(), CachedDelegates.Instance.FeeOf196, CachedDelegates.Instance.RateOf197, Strings.q())})
                             .ToList(),
                Resolver = CachedDelegates.Instance.PlanOf198
            });
            // Uses the same null pattern as the previous type, at positions 1 and 5. It sets no
            // EmptyOptions or Category, and its three trailing columns end with one keyed by
            // Strings.CHo().
            definitions.Add(new ComponentType
            {
                Identifier = Strings.bCB(), Title = Strings.Chy(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoC(), Formula = Strings.aUI(),
                DefaultOptions = new string[0], DefaultValue = Strings.ChZ(),
                OptionsProvider = CachedDelegates.Instance.TagsOf199,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(null, CachedDelegates.Instance.RateOf200, CachedDelegates.Instance.RateOf201, CachedDelegates.Instance.RateOf202
                , null, CachedDelegates.Instance.RateOf203, CachedDelegates.Instance.RateOf204,
                     Strings.bbS())
                        .Concat(new[]
                        {CreateColumn(Strings.bbs(), Strings.bbT(), CachedDelegates.Instance.FeeOf205, CachedDelegates.Instance.RateOf206, Strings.q()),
                        CreateColumn(Strings.bbV(), Strings.bbv(), CachedDelegates.Instance.FeeOf207, CachedDelegates.Instance.RateOf208, Strings.q()),
                        CreateColumn(Strings.CHo(), Strings.Chz(), CachedDelegates.Instance.FeeOf209, CachedDelegates.Instance.RateOf210, Strings.CIA())
                            })
                             .ToList(),
                Resolver = CachedDelegates.Instance.PlanOf211
            });
            // CreateProfileLayers gets null at positions 2, 3 and 6. The type sets no EmptyOptions
            // or Category and appends two columns.
            definitions.Add(new ComponentType
            {
                Identifier = Strings.bCb(), Title = Strings.CIa(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoC(), Formula = Strings.aUI(),
                DefaultOptions = new string[0], DefaultValue = Strings.CIB(),
                OptionsProvider = CachedDelegates.Instance.TagsOf212,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(CachedDelegates.Instance.RateOf213, null, null, CachedDelegates.Instance.RateOf214, CachedDelegates.Instance.RateOf215
                , null, CachedDelegates.Instance.RateOf216,
                     Strings.bbS())
                        .Concat(new[]
                        {CreateColumn(Strings.bbs(), Strings.bbT(), CachedDelegates.Instance.FeeOf217, CachedDelegates.Instance.RateOf218, Strings.q()),
                            CreateColumn(Strings.bbV(), Strings.bbv(), CachedDelegates.Instance.FeeOf219, CachedDelegates.Instance.RateOf220, Strings.q())})
                             .ToList(),
                Resolver = CachedDelegates.Instance.PlanOf221
            });
            // These locals let each of the last three types use one curve delegate twice. The
            // curve is the fourth CreateProfileLayers argument and also the input to buildLayers,
            // whose returned array is appended after the layers. firstCurve, secondCurve and
            // thirdCurve go to those three types in that order.
            Func<Func<double, double>, ColumnFormula[]> buildLayers = CachedDelegates.Instance.BundleSetOf222;
            Func<double, double> firstCurve = CachedDelegates.Instance.RateOf227;
            Func<double, double> secondCurve = CachedDelegates.Instance.RateOf228;
            Func<double, double> thirdCurve = CachedDelegates.Instance.RateOf229;
            // The last three types share Unit Strings.BoD(), Formula Strings.asi(), Aliases
            // LabelOverrides2 and Hint Strings.bbr(). The earlier group used BoC and aUI instead.
            // This type passes all seven layer delegates with no nulls.
            definitions.Add(new ComponentType
            {
                Identifier = Strings.bbY(), Title = Strings.zu(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoD(), Formula = Strings.asi(),
                Aliases = LabelOverrides2, DefaultOptions = new string[0], DefaultValue = Strings.CIb(),
                EmptyOptions = new[] { Strings.ChE(), Strings.aBo() },
                Category = Strings.agm(),
                Hint = Strings.bbr(),
                OptionsProvider = CachedDelegates.Instance.TagsOf230,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(CachedDelegates.Instance.RateOf231, CachedDelegates.Instance.RateOf232,
                    CachedDelegates.Instance.RateOf233, firstCurve, CachedDelegates.Instance.RateOf234,
                    CachedDelegates.Instance.RateOf235, CachedDelegates.Instance.RateOf236,
                     Strings.bbS())
                    .Concat(buildLayers(firstCurve)).ToList(),
                Resolver = CachedDelegates.Instance.PlanOf237
            });
            // CreateProfileLayers gets null at positions 1 and 5. The type sets neither
            // EmptyOptions nor Category.
            definitions.Add(new ComponentType
            {
                Identifier = Strings.aTI(), Title = Strings.CIC(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoD(), Formula = Strings.asi(),
                Aliases = LabelOverrides2, DefaultOptions = new string[0], DefaultValue = Strings.CIc(),
                Hint = Strings.bbr(),
                OptionsProvider = CachedDelegates.Instance.TagsOf238,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(null, CachedDelegates.Instance.RateOf239,
                    CachedDelegates.Instance.RateOf240, secondCurve, null,
                    CachedDelegates.Instance.RateOf241, CachedDelegates.Instance.RateOf242,
                     Strings.bbS())
                    .Concat(buildLayers(secondCurve)).ToList(),
                Resolver = CachedDelegates.Instance.PlanOf243
            });
            // Uses the same null pattern as the previous type, at positions 1 and 5. Unlike that
            // type, it has its own two-entry EmptyOptions and Category Strings.CIE().
            definitions.Add(new ComponentType
            {
                Identifier = Strings.bbZ(), Title = Strings.CID(), Group = Strings.BUv(), Summary = Strings.q(),
                Unit = Strings.BoD(), Formula = Strings.asi(),
                Aliases = LabelOverrides2, DefaultOptions = new string[0], DefaultValue = Strings.CId(),
                EmptyOptions = new[] { Strings.bid(), Strings.biE() },
                Category = Strings.CIE(),
                Hint = Strings.bbr(),
                OptionsProvider = CachedDelegates.Instance.TagsOf244,
                DefaultOptionsProvider = GetLayerNames,
                Items = CreateProfileLayers(null, CachedDelegates.Instance.RateOf245,
                    CachedDelegates.Instance.RateOf246, thirdCurve, null,
                    CachedDelegates.Instance.RateOf247, CachedDelegates.Instance.RateOf248,
                     Strings.bbS())
                    .Concat(buildLayers(thirdCurve)).ToList(),
                Resolver = CachedDelegates.Instance.PlanOf249
            });
        }
        /// <summary>
        /// The lookup key is Strings.bCn(), the same string passed first to the fourth row of the
        /// first type's formulas.
        /// </summary>
        static double ReadScaledValue(EvaluationContext context)
        {
            return context.GetVariable(Strings.bCn());
        }
        /// <summary>
        /// Maps context.Code to 3, 2 or 1 by prefix. The checks run in order, so a code that
        /// matches both prefixes gets 3, and one that matches neither gets 1. StartsWith(string)
        /// compares using the current culture.
        /// </summary>
        static int ClassifyKind(EvaluationContext context)
        {
            if (context.Code.StartsWith(Strings.BAE()))
            {
                return 3;
            }
            if (context.Code.StartsWith(Strings.Di()))
            {
                return 2;
            }
            return 1;
        }
    }
}
