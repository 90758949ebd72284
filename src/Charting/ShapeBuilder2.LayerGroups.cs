/*
 * Builds chart sector layouts for layered hollow shapes and registers the component types whose
 * series feed them. BuildSection and AddSurfaceStrip both add three sectors in the same order: a
 * solid body, a void core and a cap on top. IsBridgeType splits contexts into a round branch,
 * sized by one diameter value, and a rectangular branch, sized by two planar values.
 * GetLayerNames, CreateProfileLayers, AddSurfaceStrip and AddLaneMarking all rely on that split.
 * RegisterLayerGroups appends five ComponentType entries in a fixed order, built from a shared
 * RateModel and cached delegates.
 */
using System;
using System.Collections.Generic;
using Geometry;
using Strings = Resources.Strings;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Builds the chart for a rectangular section. It adds the body, a void core inset by twice
        /// LowerOffset, a cap whose height depends on ctx.Value, an optional edge line, and then
        /// the angle markers. isPrimary selects the labels and the cap note.
        /// </summary>
        private static ChartSettings BuildSection(EvaluationContext ctx)
        {
            // The band is filled field by field below and is later passed as a delegate through
            // ComputeAdaptiveBand, so it must be fully populated before the AddAngleMarkers call
            // at the end.
            var band = new AdaptiveBand();
            var chart = new ChartSettings();
            bool isPrimary = ctx.Name == Strings.bAu();
            AddLabel(chart, ctx, isPrimary ? Strings.bbE() : Strings.CHS());

            band.WideCenter = ReadValue(ctx, Strings.BNQ());
            band.NarrowCenter = ReadValue(ctx, Strings.bbF());
            // height and baseLevel stay local, while the other reads go onto the band because the
            // markers need them.
            Quantity height = ReadValue(ctx, Strings.BNP());
            band.LowerOffset = ReadValue(ctx, Strings.BNp());
            Quantity baseLevel = ReadValue(ctx, Strings.bCn());
            band.UpperOffset = ReadValue(ctx, Strings.bCl());

            SectorConfig body = CreateShape(Strings.bai(), Strings.CHs(), Strings.aTH(), Strings.bai(),
                new double[3], null,
                new (string, double)[]
                {
                    (Strings.BNQ(), band.WideCenter.Value),
                    (Strings.BOk(), band.NarrowCenter.Value),
                    (Strings.BNP(), height.Value)
                });
            // The body spans from zero up to the section height.
            ResultWriter.SetRangeValues(body, (Quantity)0d, height);
            ResultWriter.SetLabels(body, band.WideCenter, band.NarrowCenter);
            chart.Sectors.Add(body);

            // The inner sizes subtract the offset once for each side. For example, a WideCenter of
            // 100 with a LowerOffset of 10 gives an innerWide of 80.
            Quantity innerWide = band.WideCenter - band.LowerOffset * (Quantity)2d;
            Quantity innerNarrow = band.NarrowCenter - band.LowerOffset * (Quantity)2d;
            // The core is made void and starts at baseLevel. Its height of height − baseLevel +
            // 0.01 makes its top 0.01 above the body's top face, matching the range set below. For
            // example, height 150 and baseLevel 20 give 130.01.
            SectorConfig core = MarkAsVoid(CreateShape(Strings.bhr(), Strings.bhS(), Strings.aTH(), Strings.q(),
                new double[] { 0d, 0d, baseLevel.Value }, null,
                new (string, double)[]
                {
                    (Strings.BNQ(), innerWide.Value),
                    (Strings.BOk(), innerNarrow.Value),
                    (Strings.BNP(), (height - baseLevel + (Quantity)0.01).Value)
                }));
            ResultWriter.SetRangeValues(core, baseLevel, height + (Quantity)0.01);
            ResultWriter.SetLabels(core, innerWide, innerNarrow);
            chart.Sectors.Add(core);

            // The cap is at least 20 tall and grows by 0.3 per unit of ctx.Value. A Value of 100
            // gives 0.3·100 + 20 = 50. Any Value of 0 or below gives the floor of 20.
            double capHeight = RoundToTenth(Math.Max(20d, 0.3 * ctx.Value + 20d));
            // The cap sits on the body's top (z = height) and has the same outer footprint as the
            // body.
            SectorConfig cap = CreateShape(Strings.aIM(), isPrimary ? Strings.bnc() : Strings.bfg(), Strings.aTH(), Strings.aIM(),
                new double[] { 0d, 0d, height.Value }, null,
                new (string, double)[]
                {
                    (Strings.BNQ(), band.WideCenter.Value),
                    (Strings.BOk(), band.NarrowCenter.Value),
                    (Strings.BNP(), capHeight)
                });
            ResultWriter.SetRangeValues(cap, height, height + (Quantity)capHeight);
            ResultWriter.SetLabels(cap, band.WideCenter, band.NarrowCenter);
            // The note stored in Extras also depends on isPrimary, like the label chosen above.
            cap.Extras[Strings.BVI()] = isPrimary ? Strings.bbD() : Strings.Cgc();
            chart.Sectors.Add(cap);

            if (ctx.Name == Strings.CCn())
            {
                // For a Value of 100: span = 550 and edge = 100, so span − 2·edge = 350. The
                // offset is 275 − 100 − 0.2·350 = 105 and the width is 350 − 2 = 348.
                double span = 3d * ctx.Value + 250d;
                double edge = 0.4 * ctx.Value + 60d;
                AddEdgeLine(chart, ctx, height, span / 2d - edge - 0.2 * (span - 2d * edge), span - 2d * edge - 2d);
            }

            // The marker points along +X. It runs from the inner face (half WideCenter minus
            // LowerOffset) to half WideCenter plus UpperOffset. For example, WideCenter 100,
            // LowerOffset 10 and UpperOffset 5 give a range of 40 to 55.
            AddAngleMarker(chart, Strings.Ty(), Strings.Hs(), Strings.bcq(), Strings.Ty(), new Vector3(1d, 0d, 0d),
                band.WideCenter / (Quantity)2d - band.LowerOffset,
                band.WideCenter / (Quantity)2d + band.UpperOffset,
                ctx.GetVariable(Strings.bbs()), ctx.Value, false);
            AddAngleMarkers(chart, ctx, band.ComputeAdaptiveBand);
            return chart;
        }

        /// <summary>
        /// Adds a thin rectangular sector whose x position is offset and whose width is along the
        /// narrow axis. Its depth, base and top come from ctx.Value and context variables.
        /// </summary>
        private static void AddEdgeLine(ChartSettings chart, EvaluationContext ctx, Quantity top, double offset, double width)
        {
            // total is read from the context variable, while top comes from the caller. The
            // shape's height uses total, but its recorded range uses top.
            double total = ctx.GetVariable(Strings.BNP());
            // The depth is 6% of Value with a floor of 5. For example, a Value of 100 gives 6.
            double depth = RoundToTenth(Math.Max(5d, 0.06 * ctx.Value));
            // The base depends on IsSpecialKind, plus 1, and is raised to the context variable if
            // that is larger. For a Value of 100 it is 0.4·100 + 60 + 1 = 101 in the special case
            // and 0.04·100 + 3 + 1 = 8 otherwise.
            double bottom = RoundToTenth(Math.Max(
                (IsSpecialKind(ctx) ? 0.4 * ctx.Value + 60d : 0.04 * ctx.Value + 3d) + 1d,
                ctx.GetVariable(Strings.CHo())));
            // The shape stops one unit below total, so its height is limit − bottom. It can be
            // zero or negative when bottom reaches total − 1.
            double limit = total - 1d;
            SectorConfig edge = CreateShape(Strings.CHT(), Strings.CHt(), Strings.aTH(), Strings.bai(),
                new double[] { RoundToTenth(offset), 0d, bottom }, null,
                new (string, double)[]
                {
                    (Strings.BNQ(), depth),
                    (Strings.BOk(), RoundToTenth(width)),
                    (Strings.BNP(), limit - bottom)
                });
            ResultWriter.SetRangeValues(edge, (Quantity)bottom, top - (Quantity)1d);
            chart.Sectors.Add(edge);
        }

        /// <summary>
        /// Adds an entry pair and then two colour entries with line widths of 50 and 40. The
        /// colours are appended after any colours already in the chart.
        /// </summary>
        private static void AddLaneAnnotations(ChartSettings chart, string name, string label)
        {
            AddEntryPair(chart, name, label, false);
            chart.Colors.Add(new HexColor
            {
                Name = Strings.tO(),
                DisplayName = Strings.CHU(),
                HexValue = Strings.bSr(),
                LineWidth = 50
            });
            chart.Colors.Add(new HexColor
            {
                Name = Strings.brZ(),
                DisplayName = Strings.bty(),
                HexValue = Strings.bmK(),
                LineWidth = 40
            });
        }

        /// <summary>
        /// Returns the same label for every context; ctx is not read.
        /// </summary>
        private static string GetSectionLabel(EvaluationContext ctx)
        {
            return Strings.CHu();
        }

        /// <summary>
        /// Appends five component types to the list, in the order they are added here. Three of
        /// them take series from the shared RateModel.
        /// </summary>
        private static void RegisterLayerGroups(List<ComponentType> types)
        {
            // The rate model gets seven cached rate delegates. ExposureRate is bound to
            // rates.ScoreWithBase on this same instance, so it sees the rates assigned above.
            var rates = new RateModel();
            rates.StartRate = CachedDelegates.Instance.RateOf109;
            rates.BaseRate = CachedDelegates.Instance.RateOf110;
            rates.SpreadRate = CachedDelegates.Instance.RateOf111;
            rates.ShiftRate = CachedDelegates.Instance.RateOf112;
            rates.FeeRate = CachedDelegates.Instance.RateOf113;
            rates.RiskRate = CachedDelegates.Instance.RateOf114;
            rates.DiscountRate = CachedDelegates.Instance.RateOf115;
            rates.ExposureRate = rates.ScoreWithBase;

            // The first type uses rates.BuildSeries unchanged, and its default options come from
            // GetDefaultKeys2.
            types.Add(new ComponentType
            {
                Identifier = Strings.bqU(),
                Title = Strings.CHV(),
                Reference = Strings.BjN(),
                Group = Strings.BUy(),
                Summary = Strings.q(),
                Unit = Strings.BOt(),
                Formula = Strings.asi(),
                DefaultOptions = new string[0],
                DefaultValue = Strings.CHv(),
                EmptyOptions = new[] { Strings.CHW(), Strings.bRs() },
                Category = Strings.lr(),
                Hint = Strings.bqX(),
                DefaultOptionsProvider = GetDefaultKeys2,
                Items = rates.BuildSeries()
            });

            // The second type has no model series. Its four series are added to Items after
            // construction, and only the third of them carries a unit other than the shared one.
            var round = new ComponentType
            {
                Identifier = Strings.bqu(),
                Title = Strings.CHw(),
                Reference = Strings.BjN(),
                Group = Strings.BUy(),
                Summary = Strings.q(),
                Unit = Strings.BOt(),
                Formula = Strings.aUI(),
                DefaultOptions = new string[0],
                DefaultValue = Strings.CHX(),
                EmptyOptions = new[] { Strings.CHW(), Strings.bRs() },
                Category = Strings.lr(),
                DefaultOptionsProvider = CachedDelegates.Instance.TagsOf117
            };
            round.Items.Add(CreateSeries(Strings.bAw(), Strings.bCd(), CachedDelegates.Instance.RateOf118, Strings.q()));
            round.Items.Add(CreateSeries(Strings.bBK(), Strings.CgX(), CachedDelegates.Instance.RateOf119, Strings.q()));
            round.Items.Add(CreateSeries(Strings.bCj(), Strings.CHx(), CachedDelegates.Instance.RateOf120, Strings.bCI()));
            round.Items.Add(CreateSeries(Strings.CBj(), Strings.CHY(), CachedDelegates.Instance.RateOf121, Strings.q()));
            types.Add(round);

            // The third type starts from BuildSeries and appends two series with their own rate
            // delegates.
            List<ColumnFormula> series = rates.BuildSeries();
            series.Add(CreateSeries(Strings.bWr(), Strings.bWS(), CachedDelegates.Instance.RateOf122, Strings.q()));
            series.Add(CreateSeries(Strings.bWs(), Strings.bWT(), CachedDelegates.Instance.RateOf123, Strings.q()));
            types.Add(new ComponentType
            {
                Identifier = Strings.zX(),
                Title = Strings.CHy(),
                Reference = Strings.BjN(),
                Group = Strings.BUy(),
                Summary = Strings.q(),
                Unit = Strings.BOV(),
                Formula = Strings.asi(),
                DefaultOptions = new string[0],
                DefaultValue = Strings.CHZ(),
                EmptyOptions = new[] { Strings.CHz(), Strings.CcT() },
                Category = Strings.Hs(),
                Hint = Strings.ChA(),
                DefaultOptionsProvider = CachedDelegates.Instance.TagsOf124,
                Items = series
            });

            // The fourth type starts from BuildSeries again and appends the same two ids as the
            // third type, but with different delegates, followed by two more series.
            List<ColumnFormula> extended = rates.BuildSeries();
            extended.Add(CreateSeries(Strings.bWr(), Strings.bWS(), CachedDelegates.Instance.RateOf125, Strings.q()));
            extended.Add(CreateSeries(Strings.bWs(), Strings.bWT(), CachedDelegates.Instance.RateOf126, Strings.q()));
            extended.Add(CreateSeries(Strings.bwL(), Strings.Cha(), CachedDelegates.Instance.RateOf127, Strings.q()));
            extended.Add(CreateSeries(Strings.CDa(), Strings.ChB(), CachedDelegates.Instance.RateOf128, Strings.q()));
            types.Add(new ComponentType
            {
                Identifier = Strings.bqV(),
                Title = Strings.Chb(),
                Reference = Strings.BjN(),
                Group = Strings.BUy(),
                Summary = Strings.q(),
                Unit = Strings.BOV(),
                Formula = Strings.asi(),
                DefaultOptions = new string[0],
                DefaultValue = Strings.CHZ(),
                EmptyOptions = new[] { Strings.CHz(), Strings.CcT() },
                Category = Strings.Hs(),
                Hint = Strings.ChA(),
                DefaultOptionsProvider = CachedDelegates.Instance.TagsOf129,
                Items = extended
            });

            // The last type sets no Reference, EmptyOptions, Category or Hint. It is the only one
            // here that sets a Resolver, which points at BuildBalconyModel.
            var balcony = new ComponentType
            {
                Identifier = Strings.bMA(),
                Title = Strings.ChC(),
                Group = Strings.BUy(),
                Summary = Strings.q(),
                Unit = Strings.BOV(),
                Formula = Strings.asi(),
                DefaultOptions = new string[0],
                DefaultValue = Strings.Chc(),
                DefaultOptionsProvider = CachedDelegates.Instance.TagsOf130
            };
            balcony.Items.Add(CreateSeries(Strings.BNQ(), Strings.ChD(), CachedDelegates.Instance.RateOf131, Strings.q()));
            balcony.Items.Add(CreateSeries(Strings.BOk(), Strings.vJ(), CachedDelegates.Instance.RateOf132, Strings.q()));
            balcony.Items.Add(CreateSeries(Strings.BNP(), Strings.CgX(), CachedDelegates.Instance.RateOf133, Strings.q()));
            balcony.Items.Add(CreateSeries(Strings.bmx(), Strings.Chd(), CachedDelegates.Instance.RateOf134, Strings.q()));
            balcony.Resolver = BuildBalconyModel;
            types.Add(balcony);
        }

        /// <summary>
        /// Returns true when the code alone matches, when one of two name and code pairs matches,
        /// or when the name is one of four values. Both operands must equal for the paired cases.
        /// </summary>
        internal static bool IsBridgeType(EvaluationContext ctx)
        {
            return ctx.Code == Strings.ChE()
                || (ctx.Name == Strings.aTI() && ctx.Code == Strings.biD())
                || (ctx.Name == Strings.bbZ() && ctx.Code == Strings.bie())
                || ctx.Name == Strings.bfd()
                || ctx.Name == Strings.agq()
                || ctx.Name == Strings.bCb()
                || ctx.Name == Strings.bbQ();
        }

        /// <summary>
        /// Sets the condition in place and returns the same instance. Callers in this file ignore
        /// the returned value.
        /// </summary>
        private static ColumnFormula ApplyLayerFilter(ColumnFormula column)
        {
            column.Condition = CachedDelegates.Instance.QualifiesOf135;
            return column;
        }

        /// <summary>
        /// The rectangular branch returns five keys. The round branch swaps the two planar keys for
        /// the single key that CreateProfileLayers and AddSurfaceStrip use for the diameter.
        /// Neither list includes the base level key.
        /// </summary>
        private static string[] GetLayerNames(EvaluationContext ctx)
        {
            if (!IsBridgeType(ctx))
            {
                return new[] { Strings.BNQ(), Strings.bbF(), Strings.BNP(), Strings.BNp(), Strings.bCl() };
            }
            return new[] { Strings.bAw(), Strings.BNP(), Strings.BNp(), Strings.bCl() };
        }

        /// <summary>
        /// Builds the layer series in this order: diameter, wide and narrow, height, wall, optional
        /// base level, cover. Null delegates drop their layers, except height, which is always
        /// added. length is only used when width is non-null.
        /// </summary>
        private static List<ColumnFormula> CreateProfileLayers(
            Func<double, double> diameter,
            Func<double, double> width,
            Func<double, double> length,
            Func<double, double> height,
            Func<double, double> primaryWall,
            Func<double, double> fallbackWall,
            Func<double, double> baseLevel,
            string heightLabel = "Altura total (externa)")
        {
            // The wall layer chooses between the primary and fallback delegates through this
            // selector and rounds with its ApplyRounding.
            var selector = new ValueSelector();
            selector.PrimaryRate = primaryWall;
            selector.FallbackRate = fallbackWall;
            var layers = new List<ColumnFormula>();

            if (diameter != null)
            {
                ColumnFormula round = CreateSeries(Strings.bAw(), Strings.biF(), diameter, Strings.q());
                // When both round and rectangular inputs are present, each layer is made
                // conditional. The round layer appears for bridge contexts, and the planar pair
                // uses the cached qualifier. With only one kind present, those layers are
                // unconditional.
                if (width != null)
                {
                    round.Condition = IsBridgeType;
                }
                layers.Add(round);
            }

            if (width != null)
            {
                ColumnFormula wide = CreateSeries(Strings.BNQ(), Strings.CHm(), width, Strings.CHN());
                ColumnFormula narrow = CreateSeries(Strings.bbF(), Strings.CHn(), length, Strings.Che());
                if (diameter != null)
                {
                    ApplyLayerFilter(wide);
                    ApplyLayerFilter(narrow);
                }
                layers.Add(wide);
                layers.Add(narrow);
            }

            // heightLabel defaults to the literal in the signature unless a caller overrides it.
            layers.Add(CreateSeries(Strings.BNP(), heightLabel, height, Strings.q()));
            // The wall layer is built directly rather than through CreateSeries, so that it can
            // carry both a transform and an evaluator.
            layers.Add(new ColumnFormula
            {
                Id = Strings.BNp(),
                Template = Strings.CgA(),
                Transform = selector.ApplyRounding,
                Evaluator = selector.SelectRate
            });

            if (baseLevel != null)
            {
                layers.Add(CreateSeries(Strings.bCn(), Strings.bns(), baseLevel, Strings.bCI()));
            }

            // The cover layer is always added, using the same cached rate whatever the inputs.
            layers.Add(CreateSeries(Strings.bCl(), Strings.CgZ(), CachedDelegates.Instance.RateOf136, Strings.Cgz()));
            return layers;
        }

        /// <summary>
        /// Adds the body, core and cap for either a round or a rectangular profile, chosen by
        /// IsBridgeType. The shared range, note and add steps then run after the branch.
        /// </summary>
        private static void AddSurfaceStrip(ChartSettings chart, EvaluationContext ctx, string capLabel, string note, double capHeight, bool flush = false)
        {
            bool bridge = IsBridgeType(ctx);
            Quantity height = ReadValue(ctx, Strings.BNP());
            Quantity wall = ReadValue(ctx, Strings.BNp());
            // flush puts the core's base at −0.01, so the void reaches 0.01 below the body's
            // bottom. In that case the core height is height + 0.02.
            double baseLevel = flush ? -0.01 : ctx.GetVariable(Strings.bCn());
            SectorConfig body, core, cap;

            if (bridge)
            {
                Quantity diameter = ReadValue(ctx, Strings.bAw());
                // For example, a diameter of 60 with a wall of 5 gives an inner diameter of 50.
                Quantity inner = diameter - wall * (Quantity)2d;
                body = CreateShape(Strings.bai(), Strings.bBX(), Strings.BnL(), Strings.bai(),
                    new double[3], null,
                    new (string, double)[]
                    {
                        (Strings.BNo(), diameter.Value),
                        (Strings.BNP(), height.Value)
                    });
                ResultWriter.SetLabel(body, diameter);
                // The round core uses the same round shape kind, with only the diameter and height
                // set, and is marked void like the rectangular core.
                core = MarkAsVoid(CreateShape(Strings.bhr(), Strings.bhS(), Strings.BnL(), Strings.q(),
                    new double[] { 0d, 0d, baseLevel }, null,
                    new (string, double)[]
                    {
                        (Strings.BNo(), inner.Value),
                        (Strings.BNP(), (height - (Quantity)baseLevel + (Quantity)0.01).Value)
                    }));
                ResultWriter.SetLabel(core, inner);
                cap = CreateShape(Strings.aIM(), capLabel, Strings.BnL(), Strings.aIM(),
                    new double[] { 0d, 0d, height.Value }, null,
                    new (string, double)[]
                    {
                        (Strings.BNo(), diameter.Value),
                        (Strings.BNP(), capHeight)
                    });
                ResultWriter.SetLabel(cap, diameter);
            }
            else
            {
                Quantity wide = ReadValue(ctx, Strings.BNQ());
                Quantity narrow = ReadValue(ctx, Strings.bbF());
                Quantity innerWide = wide - wall * (Quantity)2d;
                Quantity innerNarrow = narrow - wall * (Quantity)2d;
                body = CreateShape(Strings.bai(), Strings.CHs(), Strings.aTH(), Strings.bai(),
                    new double[3], null,
                    new (string, double)[]
                    {
                        (Strings.BNQ(), wide.Value),
                        (Strings.BOk(), narrow.Value),
                        (Strings.BNP(), height.Value)
                    });
                ResultWriter.SetLabels(body, wide, narrow);
                core = MarkAsVoid(CreateShape(Strings.bhr(), Strings.bhS(), Strings.aTH(), Strings.q(),
                    new double[] { 0d, 0d, baseLevel }, null,
                    new (string, double)[]
                    {
                        (Strings.BNQ(), innerWide.Value),
                        (Strings.BOk(), innerNarrow.Value),
                        (Strings.BNP(), (height - (Quantity)baseLevel + (Quantity)0.01).Value)
                    }));
                ResultWriter.SetLabels(core, innerWide, innerNarrow);
                cap = CreateShape(Strings.aIM(), capLabel, Strings.aTH(), Strings.aIM(),
                    new double[] { 0d, 0d, height.Value }, null,
                    new (string, double)[]
                    {
                        (Strings.BNQ(), wide.Value),
                        (Strings.BOk(), narrow.Value),
                        (Strings.BNP(), capHeight)
                    });
                ResultWriter.SetLabels(cap, wide, narrow);
            }

            ResultWriter.SetRangeValues(body, (Quantity)0d, height);
            chart.Sectors.Add(body);
            // The core's range ends 0.01 above height, matching the extra 0.01 in its height in
            // both branches.
            ResultWriter.SetRangeValues(core, (Quantity)baseLevel, height + (Quantity)0.01);
            chart.Sectors.Add(core);
            ResultWriter.SetRangeValues(cap, height, height + (Quantity)capHeight);
            // A null note leaves the cap's Extras untouched. Otherwise the note is wrapped with a
            // fixed prefix and suffix.
            if (note != null)
            {
                cap.Extras[Strings.BVI()] = Strings.qY() + note + Strings.ss();
            }
            chart.Sectors.Add(cap);
        }

        /// <summary>
        /// Adds a pipe through the wall along a horizontal direction given in degrees. It adds a
        /// void bore that overshoots the pipe at both ends and a marker at the outer end.
        /// </summary>
        private static void AddLaneMarking(ChartSettings chart, EvaluationContext ctx, string name, string label,
            string seriesName, string seriesLabel, double angle, double elevation, double diameter, bool filled,
            double offset = 0d)
        {
            Quantity wall = ReadValue(ctx, Strings.BNp());
            Quantity cover = ReadValue(ctx, Strings.bCl());
            double radians = angle * Math.PI / 180d;
            // Rounding to 9 decimals turns cos(90°), about 6e-17, into exactly 0, so axis-aligned
            // directions have clean components.
            var direction = new Vector3(Math.Round(Math.Cos(radians), 9), Math.Round(Math.Sin(radians), 9), 0d);
            // Bridge contexts use half the diameter. Otherwise |cos| > 0.5, meaning within 60° of
            // the X axis, selects half the wide value, and any other angle uses half the narrow
            // value.
            Quantity radius = IsBridgeType(ctx)
                ? ReadValue(ctx, Strings.bAw()) / (Quantity)2d
                : Math.Abs(direction.X) > 0.5
                    ? ReadValue(ctx, Strings.BNQ()) / (Quantity)2d
                    : ReadValue(ctx, Strings.bbF()) / (Quantity)2d;
            // The pipe runs from the inner face, radius − wall, to radius + cover. For example, at
            // 0° with a wide value of 100, a wall of 10 and a cover of 5, the pipe runs from 40 to
            // 55.
            Quantity start = radius - wall;
            Quantity end = radius + cover;
            // offset shifts the origin sideways, perpendicular to the direction within the XY
            // plane. elevation sets its z.
            var origin = new Vector3(-direction.Y * offset, direction.X * offset, elevation);

            // The pipe's diameter goes through ComputeAdjusted, while the bore below uses the raw
            // diameter.
            SectorConfig pipe = CreateShape(name, label, Strings.BnL(), Strings.bai(),
                ToDoubleArray(origin + direction * start.Value), ComputeAngle(direction),
                new (string, double)[]
                {
                    (Strings.BNo(), ComputeAdjusted(diameter)),
                    (Strings.BNP(), (end - start).Value)
                });
            ResultWriter.SetRangeValues(pipe, start, end);
            chart.Sectors.Add(pipe);

            // The bore starts 1 unit before the pipe and is 1.01 longer, so it passes 1 beyond the
            // inner end and 0.01 beyond the outer end. In the example above it spans 39 to 55.01.
            SectorConfig bore = MarkAsVoid(CreateShape(name + Strings.bdR(), label + Strings.brp(), Strings.BnL(), Strings.q(),
                ToDoubleArray(origin + direction * (start.Value - 1d)), ComputeAngle(direction),
                new (string, double)[]
                {
                    (Strings.BNo(), diameter),
                    (Strings.BNP(), (end - start).Value + 1.01)
                }));
            ResultWriter.SetRangeValues(bore, start - (Quantity)1d, end + (Quantity)0.01);
            chart.Sectors.Add(bore);

            // The marker sits at the pipe's outer end and points along the same direction.
            SeriesConfig marker = CreateMarker(seriesName, seriesLabel, origin + direction * end.Value, direction, end);
            marker.IsFilled = filled;
            chart.Series.Add(marker);
        }

        /// <summary>
        /// Adds a rectangular segment spanning the inner narrow size, narrow − 2·wall, from bottom
        /// up to top at the given x offset.
        /// </summary>
        private static void AddBarrierSegment(ChartSettings chart, EvaluationContext ctx, string name, string label,
            double offset, double width, double bottom, Quantity top)
        {
            Quantity narrow = ReadValue(ctx, Strings.bbF());
            Quantity wall = ReadValue(ctx, Strings.BNp());
            Quantity inner = narrow - wall * (Quantity)2d;
            // The position and range use the bottom value after RoundToTenth, while the height is
            // taken as top minus bottom.
            SectorConfig segment = CreateShape(name, label, Strings.aTH(), Strings.bai(),
                new double[] { RoundToTenth(offset), 0d, RoundToTenth(bottom) }, null,
                new (string, double)[]
                {
                    (Strings.BNQ(), width),
                    (Strings.BOk(), inner.Value),
                    (Strings.BNP(), (top - (Quantity)bottom).Value)
                });
            ResultWriter.SetRangeValues(segment, (Quantity)RoundToTenth(bottom), top);
            ResultWriter.SetLabels(segment, (Quantity)width, inner);
            chart.Sectors.Add(segment);
        }

        /// <summary>
        /// Adds an entry pair, followed by one colour with a line width of 30 that uses the
        /// caller's display name and hex value.
        /// </summary>
        private static void AddAnnotation(ChartSettings chart, string name, string label, string displayName, string hexValue)
        {
            AddEntryPair(chart, name, label, false);
            chart.Colors.Add(new HexColor
            {
                Name = Strings.aIM(),
                DisplayName = displayName,
                HexValue = hexValue,
                LineWidth = 30
            });
        }
    }
}
