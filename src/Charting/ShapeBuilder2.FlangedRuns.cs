/*
 * Builds chart settings for several fitting layouts by stacking SectorConfig shapes, lane
 * markings, ring segments, barriers and flanges, then adding tags from checks on the geometry.
 * Each builder creates a ChartSettings, adds one annotation, appends shapes whose range values
 * mirror their placement, and then appends tags, ending with an unconditional tag. Most sizes come
 * from linear formulas on context.Value rounded to a tenth. Void shapes are usually made 0.01
 * larger on each open face than the solid they cut. BuildMainRun also keeps a RingSegmentState
 * that DrawRingSegment reads and updates by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        /// <summary>
        /// Stacks a base, a middle and a top section with a matching void in each, adds a cap, and
        /// draws one ring segment at angle 0 plus one per inlet. It then tags inlet angles near 0
        /// or 180 degrees, inlet pairs closer than 20 degrees, and the case where the inlet
        /// variable is below the first one.
        /// </summary>
        private static ChartSettings BuildMainRun(EvaluationContext context)
        {
            RingSegmentState state = default;
            // Settings must exist before DrawRingSegment runs, because it receives the whole state
            // by ref and works on this same ChartSettings.
            state.Settings = new ChartSettings();

            AddAnnotation(state.Settings, Resources.Strings.CIe(), Resources.Strings.CIF(), Resources.Strings.CIf(), Resources.Strings.bIB());

            state.Width = ReadValue(context, Resources.Strings.BUI());
            state.Thickness = ReadValue(context, Resources.Strings.BNp());
            // ReadValue gives a Quantity that can also serve as a label, while GetVariable gives a
            // plain double; that is why the levels below mix both kinds.
            Quantity baseHeight = ReadValue(context, Resources.Strings.bsu());
            Quantity topHeight = ReadValue(context, Resources.Strings.CDR());
            state.Flange = ReadValue(context, Resources.Strings.bCl());
            state.Elevation = context.GetVariable(Resources.Strings.bCn());
            double middleHeight = context.GetVariable(Resources.Strings.Ceq());
            double outletWidth = context.GetVariable(Resources.Strings.CDr());
            double outletOffset = context.GetVariable(Resources.Strings.CeR());
            double size = context.Value;
            double amount = ResolveAmount(context);

            // Margin example: size 200 gives 0.05*200+70 = 80, and size 0 still gives 70.
            double margin = RoundToTenth(0.05 * size + 70);
            // The floor of 40 only takes effect for negative sizes, since 0.1*size+40 is at least
            // 40 whenever size is non-negative; size 200 gives 60.
            double capHeight = RoundToTenth(Math.Max(40, 0.1 * size + 40));
            // Wall thickness is added on both sides: width 500 with thickness 50 gives 600.
            Quantity outerWidth = state.Width + state.Thickness * 2;
            // The levels add up from the elevation: elevation 100, base 300, middle 200 and top
            // 400 give levels 400, 600 and 1000.
            Quantity firstLevel = baseHeight + state.Elevation;
            Quantity secondLevel = firstLevel + middleHeight;
            Quantity thirdLevel = secondLevel + topHeight;

            // The base starts at the origin (all-zero position) and rises to firstLevel, so it
            // covers the elevation band and the base height together.
            SectorConfig baseSection = CreateShape(Resources.Strings.bHy(), Resources.Strings.CIG(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3], null, (Resources.Strings.BNo(), outerWidth.Value), (Resources.Strings.BNP(), firstLevel.Value));
            ResultWriter.SetRangeValues(baseSection, 0, firstLevel);
            ResultWriter.SetLabel(baseSection, outerWidth);
            state.Settings.Sectors.Add(baseSection);

            // The base void starts at the elevation and is 0.01 taller than baseHeight, so it
            // passes the base's top face by 0.01, as its range shows.
            SectorConfig baseVoid = MarkAsVoid(CreateShape(Resources.Strings.bhr(), Resources.Strings.CIg(), Resources.Strings.BnL(), Resources.Strings.q(), new double[]
                { 0, 0, state.Elevation }, null, (Resources.Strings.BNo(), state.Width.Value), (Resources.Strings.BNP(), (baseHeight + 0.01).Value)));
            ResultWriter.SetRangeValues(baseVoid, state.Elevation, firstLevel + 0.01);
            ResultWriter.SetLabel(baseVoid, state.Width);
            state.Settings.Sectors.Add(baseVoid);

            // The middle section sits on firstLevel with no sideways shift, like the base.
            SectorConfig middleSection = CreateShape(Resources.Strings.CIH(), Resources.Strings.CIh(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[]
                { 0, 0, firstLevel.Value }, null, (Resources.Strings.BNo(), outerWidth.Value), (Resources.Strings.BNP(), middleHeight));
            ResultWriter.SetRangeValues(middleSection, firstLevel, secondLevel);
            ResultWriter.SetLabel(middleSection, outerWidth);
            state.Settings.Sectors.Add(middleSection);

            // This void is shifted by outletOffset and made 0.02 taller, starting 0.01 below
            // firstLevel, so it passes both faces of the middle section; it gets no label.
            SectorConfig middleVoid = MarkAsVoid(CreateShape(Resources.Strings.CII(), Resources.Strings.CIi(), Resources.Strings.BnL(), Resources.Strings.q(), new double[]
                { outletOffset, 0, firstLevel.Value - 0.01 }, null, (Resources.Strings.BNo(), outletWidth), (Resources.Strings.BNP(), middleHeight + 0.02)));
            ResultWriter.SetRangeValues(middleVoid, firstLevel - 0.01, secondLevel + 0.01);
            state.Settings.Sectors.Add(middleVoid);

            // The top section is centred on outletOffset, and its width is outletWidth plus a
            // margin on each side: outlet 300 with margin 80 gives 460.
            SectorConfig topSection = CreateShape(Resources.Strings.CDn(), Resources.Strings.CIJ(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[]
                { outletOffset, 0, secondLevel.Value }, null, (Resources.Strings.BNo(), RoundToTenth(outletWidth + 2 * margin)), (Resources.Strings.BNP(), topHeight.Value));
            ResultWriter.SetRangeValues(topSection, secondLevel, thirdLevel);
            state.Settings.Sectors.Add(topSection);

            // The top void uses the same 0.01 overrun below and above as the middle void, with the
            // outlet width.
            SectorConfig topVoid = MarkAsVoid(CreateShape(Resources.Strings.CIj(), Resources.Strings.CIK(), Resources.Strings.BnL(), Resources.Strings.q(), new double[]
                { outletOffset, 0, secondLevel.Value - 0.01 }, null, (Resources.Strings.BNo(), outletWidth), (Resources.Strings.BNP(), (topHeight + 0.02).Value)));
            ResultWriter.SetRangeValues(topVoid, secondLevel - 0.01, thirdLevel + 0.01);
            state.Settings.Sectors.Add(topVoid);

            // The cap is 60 wider than the top section (520 in the example above) and spans
            // thirdLevel to thirdLevel+capHeight, e.g. 1000 to 1060.
            SectorConfig cap = CreateShape(Resources.Strings.ZN(), Resources.Strings.Zn(), Resources.Strings.BnL(), Resources.Strings.aIM(), new double[]
                { outletOffset, 0, thirdLevel.Value }, null, (Resources.Strings.BNo(), RoundToTenth(outletWidth + 2 * margin + 60)), (Resources.Strings.BNP(), capHeight));
            ResultWriter.SetRangeValues(cap, thirdLevel, thirdLevel + capHeight);
            // Only the cap gets this extra entry.
            cap.Extras[Resources.Strings.BVI()] = Resources.Strings.CIk();
            state.Settings.Sectors.Add(cap);

            // The first ring segment uses angle 0, context.Value as its size and false for the
            // flag; the inlet segments below use their own angles, the resolved amount and true.
            DrawRingSegment(Resources.Strings.Ty(), Resources.Strings.Hs(), Resources.Strings.bcq(), Resources.Strings.Ty(), 0, context.GetVariable(Resources.Strings.ChK()), size, false, ref state);

            // ClassifyKind's result is used as the inlet count; zero or a negative count draws no
            // inlets, leaves angles empty and adds no angle tags.
            int inletCount = ClassifyKind(context);
            List<double> angles = new List<double>();
            // The index is 1-based because it is appended to the variable and shape names, which
            // are numbered from 1.
            for (int index = 1; index <= inletCount; index++)
            {
                double angle = context.GetVariable(Resources.Strings.ChN() + index);
                // C# % keeps the sign of the dividend, so 360 is added before the second %: -30
                // becomes 330, and 725 becomes 5.
                angle = ((angle % 360) + 360) % 360;
                angles.Add(angle);

                DrawRingSegment(Resources.Strings.bhX() + index, Resources.Strings.Baa() + index, Resources.Strings.hr() + index, Resources.Strings.aVe(), angle, context.GetVariable(Resources.Strings.ChL()), amount, true, ref state);
            }

            // Angles are already in [0, 360), so the first test matches 160 to 200, the second
            // matches 340 up to just below 360, and the third matches 0 to 20.
            if (angles.Any((double x) => Math.Abs(x - 180) <= 20 || Math.Abs(x - 360) <= 20 || x <= 20))
            {
                // Any adds this tag at most once, however many angles match.
                state.Settings.Tags.Add(Resources.Strings.CIL());
            }

            // The inner loop starts at first+1, so each unordered pair of inlets is checked once
            // and no inlet is compared with itself.
            for (int first = 0; first < angles.Count; first++)
            {
                for (int second = first + 1; second < angles.Count; second++)
                {
                    if(AngularDistance(angles[first], angles[second]) < 20)
                    {
                        // The tag is built from the 1-based numbers of both inlets, so inlets 2
                        // and 3 at 10 and 25 degrees give a tag holding 2 and 3, provided
                        // AngularDistance returns less than 20.
                        state.Settings.Tags.Add(Resources.Strings.CIl() + (first + 1) + Resources.Strings.EB() + (second + 1) + Resources.Strings.CIM());
                    }
                }
            }

            // This compares the variable passed as the level of every inlet ring segment with the
            // one used for the angle-0 segment.
            if(context.GetVariable(Resources.Strings.ChL()) < context.GetVariable(Resources.Strings.ChK()))
            {
                state.Settings.Tags.Add(Resources.Strings.CIm());
            }

            state.Settings.Tags.Add(Resources.Strings.CIN());

            return state.Settings;
        }

        /// <summary>
        /// Builds a fitting model whose variant is chosen by kind: an outlet marking at 180
        /// degrees, inlet markings that depend on kind and code, an optional grille, optional
        /// barriers, and tags. isSmall swaps in a smaller strip formula and different annotation
        /// strings.
        /// </summary>
        private static ChartSettings BuildFittingModel(EvaluationContext context, string kind)
        {
            ChartSettings settings = new ChartSettings();

            bool isSmall = kind == Resources.Strings.bCb();

            AddAnnotation(settings, isSmall ? Resources.Strings.CIO() : Resources.Strings.CIn(), isSmall ? Resources.Strings.CHq() : Resources.Strings.CIF(), Resources.Strings.CHS(), Resources.Strings.CHr());

            double size = context.Value;
            // Small example: size 10 gives 0.06*10+4 = 4.6, which rises to the floor 5; the floor
            // stops mattering from about size 16.7. Large: size 20 gives 46, which rises to 50;
            // size 100 gives 70.
            double stripHeight = isSmall
                ? RoundToTenth(Math.Max(5, 0.06 * size + 4))
                : RoundToTenth(Math.Max(50, 0.3 * size + 40));

            // The strip's last argument is true only for the agq kind, the same kind that skips
            // inlet markings below.
            AddSurfaceStrip(settings, context, Resources.Strings.CIo(), Resources.Strings.bcE(), stripHeight, kind == Resources.Strings.agq());

            double outletLevel = context.GetVariable(Resources.Strings.bbV());

            // The outlet marking faces 180 degrees, has no sideways offset and uses context.Value,
            // not the resolved amount.
            AddLaneMarking(settings, context, Resources.Strings.aVe(), Resources.Strings.Gh(), Resources.Strings.bcp(), Resources.Strings.aVe(), 180, outletLevel, size, false, 0);

            // There are three cases: agq adds only a tag and no inlet marking, CFg adds several
            // inlets chosen by code, and any other kind adds one inlet at 0 degrees.
            if (kind == Resources.Strings.agq())
            {
                settings.Tags.Add(Resources.Strings.CIP());
            }
            else if (kind == Resources.Strings.CFg())
            {
                double inletLevel = context.GetVariable(Resources.Strings.bbs());
                // depth is taken from a fresh evaluation of the item found by context.Name at the
                // same size, run through PropagateSize, not from the current context.
                double depth = PropagateSize(context, CreateEvaluation(FindItemByName(context.Name), size, null, null, null, 0)).GetVariable(Resources.Strings.bbF());
                (double 角度度, double 水平偏移)[] inlets = context.Code == Resources.Strings.Chw()
                    ? new[] { (0d, -0.2 * depth), (0d, 0.2 * depth), (90d, 0d), (270d, 0d) }
                    : context.Code == Resources.Strings.ChW()
                        ? new[] { (0d, 0d), (90d, 0d), (270d, 0d) }
                        : new[] { (90d, 0d), (270d, 0d) };

                // Code Chw gives four inlets, two at 0 degrees shifted by ±0.2*depth (depth 500
                // gives -100 and 100) and two at 90 and 270; code ChW gives three unshifted; any
                // other code gives only 90 and 270.
                for (int index = 0; index < inlets.Length; index++)
                {
                    // Names take 1-based suffixes, and each offset is rounded to a tenth before it
                    // is used.
                    AddLaneMarking(settings, context, Resources.Strings.CIp() + (index + 1), Resources.Strings.CIQ() + (index + 1), Resources.Strings.ada() + (index + 1), Resources.Strings.Ty(),
                        inlets[index].角度度, inletLevel, size, false, RoundToTenth(inlets[index].水平偏移));
                }
            }
            else
            {
                AddLaneMarking(settings, context, Resources.Strings.Ty(), Resources.Strings.Hs(), Resources.Strings.bcq(), Resources.Strings.Ty(), 0, context.GetVariable(Resources.Strings.bbs()), size, false, 0);
            }

            // The grille check is separate from the branch above, so its shape is added after
            // whichever inlet markings were drawn.
            if (kind == Resources.Strings.zB())
            {
                double grilleLevel = context.GetVariable(Resources.Strings.bIx());
                // Size 100 gives a grille height of 50.
                double grilleHeight = RoundToTenth(0.05 * size + 45);
                Quantity wall = ReadValue(context, Resources.Strings.BNp());

                SectorConfig grille;
                // The bridge type uses one width with two walls taken off; other types take two
                // walls off both width and depth, so 800 with wall 100 gives 600.
                if(IsBridgeType(context))
                {
                    Quantity width = ReadValue(context, Resources.Strings.bAw()) - wall * 2;
                    grille = CreateShape(Resources.Strings.bIZ(), Resources.Strings.CIq(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[]
                        { 0, 0, grilleLevel }, null, (Resources.Strings.BNo(), width.Value), (Resources.Strings.BNP(), grilleHeight));
                    ResultWriter.SetLabel(grille, width);
                }
                else
                {
                    Quantity width = ReadValue(context, Resources.Strings.BNQ()) - wall * 2;
                    Quantity depth = ReadValue(context, Resources.Strings.bbF()) - wall * 2;
                    grille = CreateShape(Resources.Strings.bIZ(), Resources.Strings.CIq(), Resources.Strings.aTH(), Resources.Strings.bai(), new double[]
                        { 0, 0, grilleLevel }, null, (Resources.Strings.BNQ(), width.Value), (Resources.Strings.BOk(), depth.Value), (Resources.Strings.BNP(), grilleHeight));
                    ResultWriter.SetLabels(grille, width, depth);
                }

                settings.Sectors.Add(grille);
                settings.Tags.Add(Resources.Strings.CIR());
            }

            // Adds two barriers at ±length/6 along the run, where length comes from a fresh
            // propagated evaluation; length 1200 puts them at -200 and 200.
            if(kind == Resources.Strings.CFG())
            {
                double length = PropagateSize(context, CreateEvaluation(FindItemByName(context.Name), size, null, null, null, 0)).GetVariable(Resources.Strings.BNQ());
                // Size 100 gives a barrier height of 65.
                double barrierHeight = RoundToTenth(0.25 * size + 40);
                double elevation = context.GetVariable(Resources.Strings.bCn());
                Quantity top = ReadValue(context, Resources.Strings.BNP());

                // The first barrier's base is at least 1 above the elevation, or higher if the CHo
                // variable is larger.
                AddBarrierSegment(settings, context, Resources.Strings.CIr(), Resources.Strings.CIS(), -length / 6, barrierHeight, Math.Max(elevation + 1, context.GetVariable(Resources.Strings.CHo())), top);
                // The second barrier starts at the elevation, and its top is lowered by
                // 0.6*size+150, which is 210 for size 100.
                AddBarrierSegment(settings, context, Resources.Strings.CIs(), Resources.Strings.CIT(), length / 6, barrierHeight, elevation, top - RoundToTenth(0.6 * size + 150));

                settings.Tags.Add(Resources.Strings.CIt());
            }

            // This tag is added when the outlet level is below the inlet level.
            if (outletLevel < context.GetVariable(Resources.Strings.bbs()))
            {
                settings.Tags.Add(Resources.Strings.CIU());
            }

            settings.Tags.Add(Resources.Strings.CIu());

            return settings;
        }

        /// <summary>
        /// Builds a branch model. Without split it places four lane markings at 180, 0, 90 and 270
        /// degrees. With split it adds a central barrier, two outlet markings at 180 and 0, and
        /// inlet markings in pairs at minus and plus a quarter of the propagated length.
        /// </summary>
        private static ChartSettings BuildBranchModel(EvaluationContext context, bool split)
        {
            ChartSettings settings = new ChartSettings();

            // isSpecial holds for three names and switches both the annotation strings and the
            // strip formula.
            bool isSpecial = context.Name == Resources.Strings.bbY() || context.Name == Resources.Strings.bbQ() || context.Name == Resources.Strings.bfd();
            AddAnnotation(settings, isSpecial ? Resources.Strings.CIV() : Resources.Strings.CIn(), isSpecial ? Resources.Strings.CIv() : Resources.Strings.CIF(), Resources.Strings.bfg(), isSpecial ? Resources.Strings.CIW() : Resources.Strings.CHr());

            double size = context.Value;
            double amount = ResolveAmount(context);
            // Special example: size 10 gives max(6, 6) = 6. The other formula's floor of 80 only
            // applies for negative sizes.
            double stripHeight = isSpecial
                ? RoundToTenth(Math.Max(6, 0.1 * size + 5))
                : RoundToTenth(Math.Max(80, 0.5 * size + 80));

            AddSurfaceStrip(settings, context, Resources.Strings.CIo(), Resources.Strings.bcE(), stripHeight, false);

            double inletLevel = context.GetVariable(Resources.Strings.bbs());
            double lowerLevel = context.GetVariable(Resources.Strings.bbU());
            double outletLevel = context.GetVariable(Resources.Strings.bbV());
            double upperLevel = context.GetVariable(Resources.Strings.bbw());

            if (!split)
            {
                // Outlet markings use the resolved amount with the flag true; inlet markings use
                // context.Value with the flag false, as in the split case.
                AddLaneMarking(settings, context, Resources.Strings.aVe(), Resources.Strings.CIw(), Resources.Strings.bcp(), Resources.Strings.aVe(), 180, outletLevel, amount, true, 0);
                AddLaneMarking(settings, context, Resources.Strings.Ty(), Resources.Strings.CIX(), Resources.Strings.bcq(), Resources.Strings.Ty(), 0, inletLevel, size, false, 0);
                AddLaneMarking(settings, context, Resources.Strings.bJS(), Resources.Strings.CIx(), Resources.Strings.bJr(), Resources.Strings.Ty(), 90, upperLevel, size, false, 0);
                AddLaneMarking(settings, context, Resources.Strings.aVC(), Resources.Strings.CIY(), Resources.Strings.md(), Resources.Strings.Ty(), 270, lowerLevel, size, false, 0);
            }
            else
            {
                double length = PropagateSize(context, CreateEvaluation(FindItemByName(context.Name), size, null, null, null, 0)).GetVariable(Resources.Strings.BNQ());
                double barrierHeight = RoundToTenth(0.2 * size + 115);

                AddBarrierSegment(settings, context, Resources.Strings.CIy(), Resources.Strings.CIZ(), 0, barrierHeight, context.GetVariable(Resources.Strings.bCn()), ReadValue(context, Resources.Strings.BNP()));

                // Length 1000 gives an offset of 250, so each pair sits at -250 and 250.
                double offset = RoundToTenth(length / 4);

                AddLaneMarking(settings, context, Resources.Strings.aVe(), Resources.Strings.CIz(), Resources.Strings.bcp(), Resources.Strings.aVe(), 180, outletLevel, amount, true, 0);
                AddLaneMarking(settings, context, Resources.Strings.CiA(), Resources.Strings.Cia(), Resources.Strings.CiB(), Resources.Strings.aVe(), 0, outletLevel, amount, true, 0);
                AddLaneMarking(settings, context, Resources.Strings.Ty(), Resources.Strings.Cib(), Resources.Strings.bcq(), Resources.Strings.Ty(), 270, inletLevel, size, false, -offset);
                AddLaneMarking(settings, context, Resources.Strings.CiC(), Resources.Strings.Cic(), Resources.Strings.Cen(), Resources.Strings.Ty(), 270, inletLevel, size, false, offset);
                AddLaneMarking(settings, context, Resources.Strings.bJS(), Resources.Strings.CiD(), Resources.Strings.bJr(), Resources.Strings.Ty(), 90, upperLevel, size, false, -offset);
                AddLaneMarking(settings, context, Resources.Strings.Cid(), Resources.Strings.CiE(), Resources.Strings.Cie(), Resources.Strings.Ty(), 90, upperLevel, size, false, offset);
                AddLaneMarking(settings, context, Resources.Strings.aVC(), Resources.Strings.CiF(), Resources.Strings.md(), Resources.Strings.Ty(), 90, lowerLevel, size, false, -offset);
                AddLaneMarking(settings, context, Resources.Strings.Cif(), Resources.Strings.CiG(), Resources.Strings.BOZ(), Resources.Strings.Ty(), 90, lowerLevel, size, false, offset);
            }

            // This tag needs both the bbY name and the bridge type.
            if(context.Name == Resources.Strings.bbY() && IsBridgeType(context))
            {
                settings.Tags.Add(Resources.Strings.Cig());
            }

            settings.Tags.Add(Resources.Strings.CiH());

            return settings;
        }

        /// <summary>
        /// Returns two fixed keys and does not use context; AddFlangePair reads the same two keys
        /// as its length and flange width.
        /// </summary>
        private static string[] GetTagNames(EvaluationContext context)
        {
            return new[] { Resources.Strings.asr(), Resources.Strings.baR() };
        }

        /// <summary>
        /// The list starts with a series scaled from width and height, followed by three series
        /// using cached rate delegates. Two of their keys, bAQ and BUI, are the ones AddFlangePair
        /// reads as the flange size and cover size.
        /// </summary>
        private static List<ColumnFormula> BuildDimensions(double width, double height)
        {
            return new List<ColumnFormula>
            {
                CreateScaledSeries(width, height),
                CreateSeries(Resources.Strings.bAQ(), Resources.Strings.bnL(), CachedDelegates.Instance.RateOf251, Resources.Strings.q()),
                CreateSeries(Resources.Strings.baR(), Resources.Strings.Cih(), CachedDelegates.Instance.RateOf252, Resources.Strings.q()),
                CreateSeries(Resources.Strings.BUI(), Resources.Strings.CFn(), CachedDelegates.Instance.RateOf253, Resources.Strings.q()),
            };
        }

        /// <summary>
        /// Wraps the given values in a ComponentType. DefaultOptions is an empty array, so options
        /// come from defaultOptionsProvider, and group falls back to the literal default when no
        /// group is passed.
        /// </summary>
        private static ComponentType CreateAccessoryTemplate(string identifier, string title, string unit, string defaultValue, Func<EvaluationContext, ChartSettings> resolver,
            List<ColumnFormula> items, Func<EvaluationContext, string[]> defaultOptionsProvider, string group = "acessorio_tubulacao")
        {
            return new ComponentType
            {
                Identifier = identifier,
                Title = title,
                Group = group,
                Summary = Resources.Strings.q(),
                Unit = unit,
                Formula = Resources.Strings.asi(),
                DefaultOptions = new string[0],
                DefaultValue = defaultValue,
                Items = items,
                DefaultOptionsProvider = defaultOptionsProvider,
                Resolver = resolver,
            };
        }

        /// <summary>
        /// Adds two flanges at the ends of a run centred on the origin, a body between them, a void
        /// spanning the whole length, and one marker at each end pointing outward. For example,
        /// length 400 and flange width 30 give flanges at -200 to -170 and 170 to 200, a body from
        /// -171 to 171, and a void from -200.01 to 200.01.
        /// </summary>
        private static void AddFlangePair(ChartSettings settings, EvaluationContext context, bool vertical = false, bool simplified = false)
        {
            // The run lies along x unless vertical is set, in which case it lies along z with no
            // rotation instead of BaseRotation.
            Vector3 axis = vertical
                ? new Vector3(0, 0, 1)
                : new Vector3(1, 0, 0);
            double[] rotation = vertical
                ? new double[] { 0, 0, 0 }
                : BaseRotation;

            Quantity length = ReadValue(context, Resources.Strings.asr());
            Quantity flangeWidth = ReadValue(context, Resources.Strings.baR());
            Quantity half = length / 2;
            double flangeSize = context.GetVariable(Resources.Strings.bAQ());
            double coverSize = context.GetVariable(Resources.Strings.BUI());

            SectorConfig body, cover;

            if(simplified)
            {
                // The simplified flanges are surfaces swept from a radial outline 1.15 times the
                // flange size (100 gives 115), placed by start and end values along the run.
                DataNode outline = BuildRadialPoints(RoundToTenth(1.15 * flangeSize));

                SectorConfig left = CreateSurface(Resources.Strings.bGu(), Resources.Strings.CiI(), Resources.Strings.bai(), outline, new double[3], rotation, -half.Value, (-half + flangeWidth).Value);
                ResultWriter.SetRangeValues(left, -half, -half + flangeWidth);
                settings.Sectors.Add(left);
                SectorConfig right = CreateSurface(Resources.Strings.bGx(), Resources.Strings.Cii(), Resources.Strings.bai(), outline, new double[3], rotation, (half - flangeWidth).Value, half.Value);
                ResultWriter.SetRangeValues(right, half - flangeWidth, half);
                settings.Sectors.Add(right);
            }
            else
            {
                // The left flange starts at -half; the right one starts at half-flangeWidth, so
                // both end flush with the run's ends.
                SectorConfig left = CreateShape(Resources.Strings.bGu(), Resources.Strings.CiJ(), Resources.Strings.BnL(), Resources.Strings.bai(), ToDoubleArray(axis * -half.Value), rotation, (Resources.Strings.BNo(), flangeSize), (Resources.Strings.BNP(), flangeWidth.Value));
                ResultWriter.SetRangeValues(left, -half, -half + flangeWidth);
                settings.Sectors.Add(left);
                SectorConfig right = CreateShape(Resources.Strings.bGx(), Resources.Strings.Cij(), Resources.Strings.BnL(), Resources.Strings.bai(), ToDoubleArray(axis * (half - flangeWidth).Value), rotation, (Resources.Strings.BNo(), flangeSize), (Resources.Strings.BNP(), flangeWidth.Value));
                ResultWriter.SetRangeValues(right, half - flangeWidth, half);
                settings.Sectors.Add(right);
            }
            // The body is 0.85 times the flange size across and 2 longer than the gap between the
            // flanges, so it overlaps each flange by 1.
            body = CreateShape(Resources.Strings.zZ(), Resources.Strings.bGt(), Resources.Strings.BnL(), Resources.Strings.bai(), ToDoubleArray(axis * (-half + flangeWidth - 1).Value), rotation, (Resources.Strings.BNo(), RoundToTenth(0.85 * flangeSize)), (Resources.Strings.BNP(), (length - flangeWidth * 2 + 2).Value));
            ResultWriter.SetRangeValues(body, -half + flangeWidth - 1, half - flangeWidth + 1);
            settings.Sectors.Add(body);
            // The cover void uses coverSize as its width and passes each end of the run by 0.01.
            cover = MarkAsVoid(CreateShape(Resources.Strings.aTL(), Resources.Strings.bat(), Resources.Strings.BnL(), Resources.Strings.q(), ToDoubleArray(axis * (-half.Value - 0.01)), rotation, (Resources.Strings.BNo(), coverSize), (Resources.Strings.BNP(), (length + 0.02).Value)));
            ResultWriter.SetRangeValues(cover, -half - 0.01, half + 0.01);
            settings.Sectors.Add(cover);

            // Both markers get half the length; the first points along -axis from -half and the
            // second along +axis from +half.
            settings.Series.Add(CreateMarker(Resources.Strings.baU(), Resources.Strings.aVe(), axis * -half.Value, axis * -1, half));
            settings.Series.Add(CreateMarker(Resources.Strings.bBF(), Resources.Strings.Ty(), axis * half.Value, axis, half));
        }
    }
}
