/*
 * Builds chart geometry for two figures and a dial scene from values read out of an
 * EvaluationContext, and registers extra column formulas on component types. The figure builders
 * read a few quantities, place each piece as a fraction of a length or width, and add solid,
 * hollow and marker items to a new ChartSettings before adding a tag. RegisterGroups finds
 * component types by name and widens their default keys. It then calls AttachSeries, which rewraps
 * each type's existing formulas with a new condition, appends new formulas gated by IsKnownInput,
 * and chains the type's providers through closures. BuildLayout reuses the ids and slope/intercept
 * pairs of CreateSeriesSet to size the bar and graduated segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting
{
    internal static partial class ShapeBuilder2
    {
        #region Figures

        /// <summary>
        /// Builds the main figure along ForwardVector: three stepped solid pieces with hollow
        /// cores, a band at the far end, and a cap and grid lines past it. It also adds a
        /// backward-pointing stem with its marker. The width key and the piece type depend on
        /// isRound. Example: with length 100, width 40 and wall 2, the solids span 45–100 (40),
        /// 20–45 (28.8) and 0–20 (20). The band spans 96–100 (44). The hollows span 45–100.01 (36),
        /// 20–45.01 (24.8) and 2–20.01 (16).
        /// </summary>
        private static ChartSettings BuildMainFigure(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddLabel(chart, context, Resources.Strings.bNX());
            // Every later round/non-round branch keys off this one comparison of the context code,
            // so plane items and splines are never mixed within one figure.
            bool isRound = context.Code == Resources.Strings.bie();
            Quantity length = ReadValue(context, Resources.Strings.BNP());
            Quantity wall = ReadValue(context, Resources.Strings.BNp());
            Quantity stem = ReadValue(context, Resources.Strings.bCl());
            // The round form reads its width from a different key than the other form, so the two
            // forms take their width from different inputs.
            Quantity width = isRound ? ReadValue(context, Resources.Strings.bAw()) : ReadValue(context, Resources.Strings.BNQ());
            // Offset that separates the cap from the end at length; it is also where the grid
            // lines start.
            Quantity gap = ScaledOffset(context, 0.05, 3d);
            if (isRound)
            {
                AddPlaneItem(chart, Resources.Strings.bai(), Resources.Strings.bNx(), Resources.Strings.bai(), ForwardVector, length * (Quantity)0.45, length, width, null);
            }
            else
            {
                AddSpline(chart, Resources.Strings.bai(), Resources.Strings.bNx(), Resources.Strings.bai(), length * (Quantity)0.45, length, width, width, 0d, 0d);
            }
            AddPlaneItem(chart, Resources.Strings.bNY(), Resources.Strings.bNy(), Resources.Strings.bai(), ForwardVector, length * (Quantity)0.2, length * (Quantity)0.45, width * (Quantity)0.72, null);
            AddPlaneItem(chart, Resources.Strings.zE(), Resources.Strings.bNZ(), Resources.Strings.bai(), ForwardVector, (Quantity)0d, length * (Quantity)0.2, width * (Quantity)0.5, null);
            if (isRound)
            {
                AddPlaneItem(chart, Resources.Strings.Bnv(), Resources.Strings.bNz(), Resources.Strings.bai(), ForwardVector, length - wall * (Quantity)2d, length, width * (Quantity)1.1, null);
            }
            else
            {
                AddSpline(chart, Resources.Strings.Bnv(), Resources.Strings.bNz(), Resources.Strings.bai(), length - wall * (Quantity)2d, length, width * (Quantity)1.1, width * (Quantity)1.1, 0d, 0d);
            }
            // Each hollow piece ends 0.01 past the solid boundary it sits in, so the neighbouring
            // hollow cores overlap instead of meeting on a shared plane.
            if (!isRound)
            {
                // AddSpline returns the item it added, so MarkAsVoid can flag that same item in
                // place.
                MarkAsVoid(AddSpline(chart, Resources.Strings.bhr(), Resources.Strings.bhS(), Resources.Strings.q(), length * (Quantity)0.45, length + (Quantity)0.01, width - wall * (Quantity)2d, width - wall * (Quantity)2d, 0d, 0d));
            }
            else
            {
                AddSimpleItem(chart, Resources.Strings.bhr(), Resources.Strings.bhS(), ForwardVector, length * (Quantity)0.45, length + (Quantity)0.01, width - wall * (Quantity)2d);
            }
            // The middle and inner hollows are simple items in both forms; only the outermost
            // hollow depends on isRound.
            AddSimpleItem(chart, Resources.Strings.bnA(), Resources.Strings.bna(), ForwardVector, length * (Quantity)0.2, length * (Quantity)0.45 + (Quantity)0.01, width * (Quantity)0.72 - wall * (Quantity)2d);
            AddSimpleItem(chart, Resources.Strings.bnB(), Resources.Strings.bnb(), ForwardVector, wall, length * (Quantity)0.2 + (Quantity)0.01, width * (Quantity)0.5 - wall * (Quantity)2d);
            (isRound
                ? AddPlaneItem(chart, Resources.Strings.bnC(), Resources.Strings.bnc(), Resources.Strings.aIM(), ForwardVector, length, length + gap, width, null)
                : AddSpline(chart, Resources.Strings.bnC(), Resources.Strings.bnc(), Resources.Strings.aIM(), length, length + gap, width, width, 0d, 0d)).Extras[Resources.Strings.BVI()] = Resources.Strings.bbD();
            // The conditional expression above adds the cap from length to length + gap and sets
            // one Extras entry on whichever item was returned. The grid lines start at that cap's
            // far end.
            AddGridLines(chart, length + gap, ScaledOffset(context, 0.02, 1.5), width);
            // The stem items point opposite to ForwardVector, so their positive start/end values
            // run away from the body.
            Vector3 backward = ForwardVector * -1d;
            AddPlaneItem(chart, Resources.Strings.Ty(), Resources.Strings.Hs(), Resources.Strings.bai(), backward, -wall, stem, ScaledOffset(context, 1.15, 6d), null);
            AddPlaneItem(chart, Resources.Strings.biV(), Resources.Strings.bnD(), Resources.Strings.bai(), backward, stem - ScaledOffset(context, 0.3, 6d), stem, ScaledOffset(context, 1.3, 8d), null);
            // Starts one unit before -wall and ends 0.01 past stem, so this piece extends past
            // both ends of the stem piece added first.
            AddSimpleItem(chart, Resources.Strings.bnd(), Resources.Strings.bnE(), backward, -wall - (Quantity)1d, stem + (Quantity)0.01, BuildAmount(context));
            // The marker sits at -stem on the z axis, facing backward, with the stem length as its
            // extent.
            chart.Series.Add(CreateMarker(Resources.Strings.bcq(), Resources.Strings.Ty(), new Vector3(0d, 0d, -stem.Value), backward, stem));
            chart.Tags.Add(Resources.Strings.bne());
            return chart;
        }

        /// <summary>
        /// Builds an upright vessel from stacked pieces along z: a body from 0 to height and a
        /// cover from height to height + top. Three bands sit on the body and a spline near the
        /// top. A hollow core starts at wall, and a capped top carries grid lines. One main
        /// annotated branch points along +x, plus one numbered branch per angle from GetAngles.
        /// Branches start at radius - wall and end at radius + stem.
        /// </summary>
        private static ChartSettings BuildSecondaryFigure(EvaluationContext context)
        {
            ChartSettings chart = new ChartSettings();
            AddLabel(chart, context, Resources.Strings.bNX());
            Quantity diameter = ReadValue(context, Resources.Strings.bAw());
            Quantity height = ReadValue(context, Resources.Strings.BNP());
            Quantity wall = ReadValue(context, Resources.Strings.BNp());
            Quantity top = ReadValue(context, Resources.Strings.bAt());
            Quantity stem = ReadValue(context, Resources.Strings.bCl());
            Quantity radius = diameter / (Quantity)2d;
            // Top of the cover; the hollow core, the top spline, the cap and the grid lines are
            // all placed from this value.
            Quantity totalHeight = height + top;

            // new double[3] places the body at the origin. The cover below sets its z origin to
            // height so that it stacks directly on the body.
            SectorConfig body = CreateShape(Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[3], null,
                new (string, double)[] { (Resources.Strings.BNo(), diameter.Value), (Resources.Strings.BNP(), height.Value) });
            ResultWriter.SetRangeValues(body, (Quantity)0d, height);
            ResultWriter.SetLabel(body, diameter);
            chart.Sectors.Add(body);

            // Bands at 0–6 %, 48–54 % and the last 2·wall of the body height. Each is slightly
            // wider than the diameter, so it stands proud of the body.
            AddPlaneItem(chart, Resources.Strings.BOh(), Resources.Strings.bnF(), Resources.Strings.bai(), ForwardVector, (Quantity)0d, height * (Quantity)0.06, diameter * (Quantity)1.05, null);
            AddPlaneItem(chart, Resources.Strings.bnf(), Resources.Strings.bnG(), Resources.Strings.bai(), ForwardVector, height * (Quantity)0.48, height * (Quantity)0.54, diameter * (Quantity)1.03, null);
            AddPlaneItem(chart, Resources.Strings.Bnv(), Resources.Strings.bng(), Resources.Strings.bai(), ForwardVector, height - wall * (Quantity)2d, height, diameter * (Quantity)1.14, null);

            SectorConfig cover = CreateShape(Resources.Strings.bhO(), Resources.Strings.bnH(), Resources.Strings.BnL(), Resources.Strings.bai(), new double[] { 0d, 0d, height.Value }, null,
                new (string, double)[] { (Resources.Strings.BNo(), diameter.Value), (Resources.Strings.BNP(), top.Value) });
            ResultWriter.SetRangeValues(cover, height, totalHeight);
            ResultWriter.SetLabel(cover, diameter);
            chart.Sectors.Add(cover);

            AddSpline(chart, Resources.Strings.bbb(), Resources.Strings.bnh(), Resources.Strings.bai(), totalHeight - wall * (Quantity)3d, totalHeight, diameter * (Quantity)1.06, diameter * (Quantity)1.06, 0d, 0d);

            Quantity innerDiameter = diameter - wall * (Quantity)2d;
            // The hollow starts at z = wall and has height totalHeight - wall + 0.01, so its top
            // is at totalHeight + 0.01. This matches the range set on the next line. Example:
            // diameter 1000, height 2000, top 250 and wall 10 give inner diameter 980, spanning 10
            // to 2250.01.
            SectorConfig inner = MarkAsVoid(CreateShape(Resources.Strings.bhr(), Resources.Strings.bhS(), Resources.Strings.BnL(), Resources.Strings.q(), new double[] { 0d, 0d, wall.Value }, null,
                new (string, double)[] { (Resources.Strings.BNo(), innerDiameter.Value), (Resources.Strings.BNP(), (totalHeight - wall + (Quantity)0.01).Value) }));
            ResultWriter.SetRangeValues(inner, wall, totalHeight + (Quantity)0.01);
            ResultWriter.SetLabel(inner, innerDiameter);
            chart.Sectors.Add(inner);

            // Cap height grows with context.Value but never drops below 5. Value 50 gives 0.06·50
            // + 4 = 7, while Value 10 gives 4.6, which Math.Max lifts to 5. The result is then
            // passed through RoundToTenth.
            double capHeight = RoundToTenth(Math.Max(5d, 0.06 * context.Value + 4d));
            AddSpline(chart, Resources.Strings.aIM(), Resources.Strings.bnc(), Resources.Strings.aIM(), totalHeight, totalHeight + (Quantity)capHeight, diameter * (Quantity)0.98, diameter * (Quantity)0.98, 0d, 0d).Extras[Resources.Strings.BVI()] = Resources.Strings.bbD();
            AddGridLines(chart, totalHeight + (Quantity)capHeight, (Quantity)1.5, diameter);
            // Main branch: fixed +x direction, elevation from a context variable, size from
            // context.Value, rotated set to false.
            AddAnnotatedShape(chart, Resources.Strings.Ty(), Resources.Strings.Hs(), Resources.Strings.bcq(), Resources.Strings.Ty(), new Vector3(1d, 0d, 0d), radius - wall, radius + stem, context.GetVariable(Resources.Strings.bbs()), context.Value, false);

            // Elevation and size are read once and shared by every numbered branch in the loop; an
            // empty angle array adds no branches.
            double nozzleElevation = context.GetVariable(Resources.Strings.bbV());
            double nozzleSize = ResolveAmount(context);
            double[] angles = GetAngles(context);
            for (int index = 0; index < angles.Length; index++)
            {
                double radians = angles[index] * Math.PI / 180d;
                // Rounding to 9 places removes trigonometric residue. At 90°, Math.Cos gives about
                // 6.1e-17, which becomes 0, so the direction is exactly (0, 1, 0).
                Vector3 direction = new Vector3(Math.Round(Math.Cos(radians), 9), Math.Round(Math.Sin(radians), 9), 0d);
                // Ids, names and groups get index + 1, so numbered branches start at 1 while the
                // array index starts at 0.
                AddAnnotatedShape(chart, Resources.Strings.bhX() + (index + 1).ToString(), Resources.Strings.Baa() + (index + 1).ToString(), Resources.Strings.hr() + (index + 1).ToString(), Resources.Strings.aVe(), direction, radius - wall, radius + stem, nozzleElevation, nozzleSize, true);
            }
            chart.Tags.Add(Resources.Strings.bnI());
            return chart;
        }

        /// <summary>
        /// Adds an angle marker, then a cap shape whose far end lands exactly on end. The cap
        /// starts capLength earlier along direction and is raised by elevation on z. Example: size
        /// 50 gives capLength 0.15·50 + 3 = 10.5, so the cap spans end - 10.5 to end. Its diameter
        /// is ComputeAdjusted(size)·1.15 rounded by RoundToTenth. The range stored on the cap uses
        /// end and capLength only; the elevation lift is not part of it.
        /// </summary>
        private static void AddAnnotatedShape(ChartSettings chart, string id, string name, string group, string layer, Vector3 direction, Quantity start, Quantity end, double elevation, double size, bool rotated)
        {
            AddAngleMarker(chart, id, name, group, layer, direction, start, end, elevation, size, rotated);
            double capLength = RoundToTenth(0.15 * size + 3d);
            Vector3 lift = new Vector3(0d, 0d, elevation);
            SectorConfig cap = CreateShape(id + Resources.Strings.bdL(), name + Resources.Strings.bni(), Resources.Strings.BnL(), Resources.Strings.bai(),
                ToDoubleArray(direction * (end.Value - capLength) + lift), ComputeAngle(direction),
                new (string, double)[] { (Resources.Strings.BNo(), RoundToTenth(ComputeAdjusted(size) * 1.15)), (Resources.Strings.BNP(), capLength) });
            ResultWriter.SetRangeValues(cap, end - (Quantity)capLength, end);
            chart.Sectors.Add(cap);
        }

        #endregion
        #region Dictionary

        /// <summary>
        /// Checks whether the source of the context is one of the allowed names.
        /// </summary>
        internal static bool IsKnownInput(EvaluationContext context)
        {
            // A null context is never known. A null Source is replaced by the
            // Resources.Strings.q() value before the lookup, so a null Source and that value give
            // the same result.
            if (context != null)
            {
                return AllowedNames.Contains(context.Source ?? Resources.Strings.q());
            }
            return false;
        }

        /// <summary>
        /// Same fallback as IsKnownInput: a null name is looked up as the Resources.Strings.q()
        /// value, so null never throws here.
        /// </summary>
        internal static bool IsKnownName2(string name)
            => AllowedNames.Contains(name ?? Resources.Strings.q());

        /// <summary>
        /// Each call creates its own Linear holding slope, intercept and the alternate flag. The
        /// formula's Transform and Evaluator are bound to that instance's Smooth and Evaluate
        /// methods. Every formula made here is gated by IsKnownInput, which separates it from the
        /// rewrapped existing formulas in AttachSeries.
        /// </summary>
        private static ColumnFormula CreateSeries(string id, string template, double slope, double intercept, string label = "", bool alternate = false)
        {
            Linear line = new Linear();
            line.Slope = slope;
            line.Intercept = intercept;
            line.UseAlternate = alternate;
            ColumnFormula formula = new ColumnFormula();
            formula.Id = id;
            formula.Template = template;
            formula.Transform = line.Smooth;
            formula.Evaluator = line.Evaluate;
            formula.Condition = IsKnownInput;
            formula.Label = label;
            return formula;
        }

        /// <summary>
        /// Returns seven formulas in a fixed order. RegisterGroups picks entries [0] and [6] by
        /// position, and BuildLayout repeats the same ids and slope/intercept pairs. Reordering or
        /// changing a pair here must be mirrored in both places. The suffix goes on each id.
        /// Templates get only the separator, and only when the suffix is non-empty. Each call
        /// builds new objects, so no formula is shared between the types that receive a set.
        /// </summary>
        private static List<ColumnFormula> CreateSeriesSet(string suffix = "", bool alternate = false)
        {
            string separator = suffix.Length > 0 ? Resources.Strings.BXH() : Resources.Strings.q();
            return new List<ColumnFormula>
            {
                CreateSeries(Resources.Strings.bnJ() + suffix, Resources.Strings.bDE() + separator + Resources.Strings.bnj(), 1.1, 6d, Resources.Strings.bnK(), alternate),
                CreateSeries(Resources.Strings.bnk() + suffix, Resources.Strings.bnL() + separator, 1.3, 14d, Resources.Strings.q(), alternate),
                CreateSeries(Resources.Strings.bnl() + suffix, Resources.Strings.bnM() + separator, 1.42, 17d, Resources.Strings.bnm(), alternate),
                CreateSeries(Resources.Strings.bnN() + suffix, Resources.Strings.bnn() + separator, 0.1, 4d, Resources.Strings.q(), alternate),
                CreateSeries(Resources.Strings.bnO() + suffix, Resources.Strings.bno() + separator + Resources.Strings.bBE(), 0.45, 9d, Resources.Strings.bnP(), alternate),
                CreateSeries(Resources.Strings.bnp() + suffix, Resources.Strings.bDL() + separator, 1.22, 12d, Resources.Strings.q(), alternate),
                CreateSeries(Resources.Strings.bnQ() + suffix, Resources.Strings.bDM() + separator + Resources.Strings.bDm(), 1d, 1d, Resources.Strings.q(), alternate)
            };
        }

        /// <summary>
        /// Yields every base label followed by every base label passed through AppendSuffix, so the
        /// array is twice as long as BaseLabels.
        /// </summary>
        private static string[] ExpandedLabels()
            => BaseLabels.Concat(BaseLabels.Select(CachedDelegates.Instance.AppendSuffix)).ToArray();

        /// <summary>
        /// Finds each component type by name in the given list and attaches its formula set,
        /// option-name provider and row builder. Types that are not found are passed as null to
        /// AttachSeries, which skips them.
        /// </summary>
        private static void RegisterGroups(List<ComponentType> types)
        {
            // GroupRef wraps the list and is passed by ref to every FindEntryByName call that
            // follows.
            GroupRef groups = default;
            groups.Items = types;
            foreach (string familyName in CoupleFamilyNames)
            {
                ComponentType type = FindEntryByName(familyName, ref groups);
                // Only the first allowed name is tested as a marker. Once the whole list has been
                // appended, a second run finds it and appends nothing. AllowedNames must therefore
                // not be empty.
                if (type != null && !type.DefaultKeys.Contains(AllowedNames[0]))
                {
                    type.DefaultKeys = type.DefaultKeys.Concat(AllowedNames).ToArray();
                }
            }
            // Each call of this delegate produces a new sequence, so the two types that use it do
            // not share one enumerable.
            Func<IEnumerable<ColumnFormula>> combinedSeries = CachedDelegates.Instance.GetCombinedSeries;

            AttachSeries(FindEntryByName(Resources.Strings.bDR(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnq(), Resources.Strings.bnR(), 0.6, 5d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetExtendedA, CachedDelegates.Instance.GetFilterTResult, null);
            AttachSeries(FindEntryByName(Resources.Strings.bDs(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnq(), Resources.Strings.bnR(), 0.45, 6d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetExtendedB, CachedDelegates.Instance.GetFilterUResult, null);
            AttachSeries(FindEntryByName(Resources.Strings.bDT(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnr(), Resources.Strings.bDS(), 2d, 12d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetC, CachedDelegates.Instance.GetFilterVResult, null);
            AttachSeries(FindEntryByName(Resources.Strings.bDt(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnr(), Resources.Strings.bDS(), 2.5, 15d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetD, CachedDelegates.Instance.GetFilterWResult, null);
            AttachSeries(FindEntryByName(Resources.Strings.ZL(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnq(), Resources.Strings.bnR(), 0.6, 5d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetExtendedC, CachedDelegates.Instance.GetFilterXResult, null);
            AttachSeries(FindEntryByName(Resources.Strings.rW(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnq(), Resources.Strings.bnR(), 0.6, 5d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetExtendedD, CachedDelegates.Instance.GetFilterYResult, null);
            AttachSeries(FindEntryByName(Resources.Strings.bet(), ref groups),
                combinedSeries().Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnq(), Resources.Strings.bnR(), 0.6, 5d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetCombinedA, CachedDelegates.Instance.GetFilterZResult, null);
            // These three types get their own panel builders as row functions, not cached filter
            // delegates; two of them add no extra formula.
            AttachSeries(FindEntryByName(Resources.Strings.Sd(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false),
                CachedDelegates.Instance.GetTagSetE, BuildSkirtPanel, null);
            AttachSeries(FindEntryByName(Resources.Strings.beU(), ref groups),
                combinedSeries(),
                CachedDelegates.Instance.GetTagSetCombinedB, BuildHeadPanel, null);
            AttachSeries(FindEntryByName(Resources.Strings.ZO(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[] { CreateSeries(Resources.Strings.bnS(), Resources.Strings.bns(), 0.12, 4d, Resources.Strings.q(), false) }),
                CachedDelegates.Instance.GetTagSetExtendedE, BuildTailPanel, null);
            AttachSeries(FindEntryByName(Resources.Strings.Sc(), ref groups),
                CreateSeriesSet(Resources.Strings.q(), false).Concat(new ColumnFormula[]
                {
                    CreateSeries(Resources.Strings.bnq(), Resources.Strings.bnR(), 0.45, 8d, Resources.Strings.q(), false),
                    CreateSeries(Resources.Strings.bnT(), Resources.Strings.bnt(), 0.55, 10d, Resources.Strings.q(), false)
                }),
                CachedDelegates.Instance.GetTagSetExtendedF, BuildMidPanel, null);
            // A hand-picked set: base entries [0] and [6] (two separate CreateSeriesSet calls, one
            // item taken from each), plus two formulas of its own. Passing emptyValues makes
            // AttachSeries also wrap OptionsByName.
            AttachSeries(FindEntryByName(Resources.Strings.Zr(), ref groups),
                new ColumnFormula[]
                {
                    CreateSeriesSet(Resources.Strings.q(), false)[0],
                    CreateSeriesSet(Resources.Strings.q(), false)[6],
                    CreateSeries(Resources.Strings.bnU(), Resources.Strings.bnu(), 0.45, 9d, Resources.Strings.q(), false),
                    CreateSeries(Resources.Strings.bnV(), Resources.Strings.bnv(), 0.25, 6d, Resources.Strings.q(), false)
                },
                CachedDelegates.Instance.GetTagSetFixedB, BuildFootPanel, new string[] { Resources.Strings.Bmf() });
            // Adds the suffixed alternate set after the fixed entries. The set is filtered by
            // FormulaIsNotExcludedB and uses the same suffix as BuildLayout's alternate state.
            AttachSeries(FindEntryByName(Resources.Strings.BqU(), ref groups),
                new ColumnFormula[]
                {
                    CreateSeriesSet(Resources.Strings.q(), false)[0],
                    CreateSeries(Resources.Strings.bnU(), Resources.Strings.bnW(), 0.45, 9d, Resources.Strings.q(), false),
                    CreateSeries(Resources.Strings.bnV(), Resources.Strings.bnv(), 0.15, 5d, Resources.Strings.q(), false)
                }.Concat(CreateSeriesSet(Resources.Strings.bdI(), true).Where(CachedDelegates.Instance.FormulaIsNotExcludedB)),
                CachedDelegates.Instance.GetTagSetFixedC, BuildCapPanel, new string[] { Resources.Strings.Bmf() });
        }

        /// <summary>
        /// The closure is filled before the null check, so a missing type simply leaves it unused.
        /// For a found type, the provider and resolver stay chained: each closure keeps the
        /// previous delegate, and the type now points at the closure.
        /// </summary>
        private static void AttachSeries(ComponentType type, IEnumerable<ColumnFormula> series, Func<EvaluationContext, string[]> names, Func<EvaluationContext, ChartSettings> row, string[] emptyValues = null)
        {
            GroupClosure closure = new GroupClosure();
            closure.Primary = names;
            closure.PrimaryRow = row;
            closure.EmptyValues = emptyValues;
            if (type == null)
            {
                return;
            }
            for (int index = 0; index < type.Items.Count; index++)
            {
                Gate gate = new Gate();
                // The list slot is replaced with a copy, and the original object is left
                // unchanged. Only the fields listed below are carried over, so a new ColumnFormula
                // field must be copied here too or it is lost.
                ColumnFormula original = type.Items[index];
                gate.Condition = original.Condition;
                ColumnFormula copy = new ColumnFormula();
                copy.Id = original.Id;
                copy.Template = original.Template;
                copy.Label = original.Label;
                copy.Transform = original.Transform;
                copy.Evaluator = original.Evaluator;
                copy.IsVisible = original.IsVisible;
                copy.Unit = original.Unit;
                copy.IsRequired = original.IsRequired;
                Func<EvaluationContext, bool> condition;
                // Items without their own condition get IsNotKnownInput instead of a wrapper
                // around null.
                if (gate.Condition != null)
                {
                    condition = gate.Allows;
                }
                else
                {
                    condition = CachedDelegates.Instance.IsNotKnownInput;
                }
                copy.Condition = condition;
                type.Items[index] = copy;
            }
            // The new formulas are appended after the loop, so they keep their IsKnownInput
            // condition and are not rewrapped.
            type.Items.AddRange(series);
            // Each old delegate is saved into the closure before it is overwritten. Swapping the
            // order of any pair would make the closure point at itself.
            closure.Secondary = type.DefaultOptionsProvider;
            type.DefaultOptionsProvider = closure.Names;
            closure.SecondaryRow = type.Resolver;
            type.Resolver = closure.Row;
            closure.Fallback = type.OptionsProvider;
            type.OptionsProvider = closure.FallbackNames;
            // OptionsByName is wrapped only when emptyValues was given, with the closure used as
            // the label lookup.
            if (closure.EmptyValues != null)
            {
                LabelClosure labels = new LabelClosure();
                labels.Lookup = closure;
                labels.Resolver = type.OptionsByName;
                type.OptionsByName = labels.Resolve;
            }
        }

        #endregion
        #region Layout

        /// <summary>
        /// Computes layout sizes from the same seven id/slope/intercept pairs as CreateSeriesSet,
        /// through DrawNamedSymbol. In the alternate form the state carries the same suffix used
        /// for the alternate formula set. The state is a struct passed by ref, and object
        /// initializers run in listed order, so DrawNamedSymbol sees the state as left by the
        /// previous field.
        /// </summary>
        private static LayoutInfo BuildLayout(EvaluationContext context, bool alternate)
        {
            LayoutState state = default;
            state.Context = context;
            state.IsAlternate = alternate;
            state.Suffix = state.IsAlternate ? Resources.Strings.bdI() : Resources.Strings.q();
            state.Item = FindItemByName(state.Context.Name);
            LayoutInfo layout = new LayoutInfo
            {
                Left = DrawNamedSymbol(Resources.Strings.bnJ(), 1.1, 6d, ref state),
                Right = DrawNamedSymbol(Resources.Strings.bnk(), 1.3, 14d, ref state),
                Top = DrawNamedSymbol(Resources.Strings.bnl(), 1.42, 17d, ref state),
                Bottom = DrawNamedSymbol(Resources.Strings.bnN(), 0.1, 4d, ref state),
                Width = DrawNamedSymbol(Resources.Strings.bnO(), 0.45, 9d, ref state),
                Height = DrawNamedSymbol(Resources.Strings.bnp(), 1.22, 12d, ref state),
                Spacing = DrawNamedSymbol(Resources.Strings.bnQ(), 1d, 1d, ref state),
                IsFilled = state.IsAlternate
            };
            // Margin defaults to Right. In the compact form, Height is recomputed with Left's pair
            // (1.1, 6) and Margin follows Left.
            layout.Margin = layout.Right;
            if (IsCompactForm(state.Context))
            {
                layout.Height = state.IsAlternate ? ScaledOffsetFromHeight(state.Context, 1.1, 6d) : ScaledOffset(state.Context, 1.1, 6d);
                layout.Margin = layout.Left;
            }
            return layout;
        }

        /// <summary>
        /// IsFilled is the layout's alternate flag, so alternate layouts scale from height and the
        /// others use ScaledOffset with the same slope and intercept.
        /// </summary>
        private static Quantity AddRangeMarker(EvaluationContext context, LayoutInfo layout, double slope, double intercept)
        {
            if (!layout.IsFilled)
            {
                return ScaledOffset(context, slope, intercept);
            }
            return ScaledOffsetFromHeight(context, slope, intercept);
        }

        private static void AddFrame(ChartSettings chart, EvaluationContext context)
        {
            AddLocalizedEntry(chart, Resources.Strings.ZG(), Resources.Strings.bnw(), false, context);
        }

        /// <summary>
        /// In the compact form the whole segment is drawn by DrawSection. Otherwise four shapes are
        /// laid along direction. Example: start 100, Width 30, Bottom 6 give end 130. The main
        /// piece spans 99.5–124.5, the end piece 124–130 and the rib is centred at 112. The main
        /// piece reaches 0.5 past the end piece's start, so the two overlap.
        /// </summary>
        private static void AddBarSegment(ChartSettings chart, EvaluationContext context, LayoutInfo layout, string id, string name, string markerName, Vector3 direction, Quantity start)
        {
            if (IsCompactForm(context))
            {
                DrawSection(chart, context, layout, id, name, markerName, direction, start);
                return;
            }
            // The type check picks both the name suffix of the first and last shapes and whether
            // the last shape's width is reduced.
            bool isSpecial = context.Type == Resources.Strings.Bme();
            Quantity end = start + layout.Width;
            Quantity ribHalf = AddRangeMarker(context, layout, 0.012, 0.8);
            Quantity ribCenter = start + (layout.Width - layout.Bottom) * (Quantity)0.5;
            CreateShape(chart, id, name + (isSpecial ? Resources.Strings.bnX() : Resources.Strings.bbO()), Resources.Strings.bai(), direction, Origin, start - (Quantity)0.5, end - layout.Bottom + (Quantity)0.5, layout.Right);
            CreateShape(chart, id + Resources.Strings.bnx(), name + Resources.Strings.bnY(), Resources.Strings.bai(), direction, Origin, end - layout.Bottom, end, layout.Top);
            CreateShape(chart, id + Resources.Strings.bFl(), name + Resources.Strings.bny(), Resources.Strings.bai(), direction, Origin, ribCenter - ribHalf, ribCenter + ribHalf, layout.Right + AddRangeMarker(context, layout, 0.025, 1.2));
            CreateFigure(chart, id + Resources.Strings.bBd(), name + (isSpecial ? Resources.Strings.bnz() : Resources.Strings.bnZ()), direction, Origin, start, end + (Quantity)0.01, isSpecial ? layout.Left : layout.Left - AddRangeMarker(context, layout, 0.03, 1d));
            // The label is placed at start, where the graduated segment places its label at end.
            chart.Series.Add(CreateLabel(markerName, direction, Origin, start, layout.IsFilled));
        }

        /// <summary>
        /// Main piece from start - 0.5 to end - capLength, then a narrower end cap that starts 0.3
        /// earlier so it overlaps the main piece. Three ticks sit at 30 %, 55 % and 80 % of the
        /// span. Example: start 0 and end 200 put ticks at 60, 110 and 160, each ± tickHalf.
        /// </summary>
        private static void AddGraduatedSegment(ChartSettings chart, EvaluationContext context, LayoutInfo layout, string id, string name, string markerName, Vector3 direction, Quantity start, Quantity end)
        {
            Quantity capLength = AddRangeMarker(context, layout, 0.03, 1d);
            Quantity tickHalf = AddRangeMarker(context, layout, 0.008, 0.5);
            Quantity span = end - start;
            CreateShape(chart, id, name + Resources.Strings.bjD(), Resources.Strings.bai(), direction, Origin, start - (Quantity)0.5, end - capLength, layout.Left);
            CreateShape(chart, id + Resources.Strings.bdQ(), name + Resources.Strings.bOA(), Resources.Strings.bai(), direction, Origin, end - capLength - (Quantity)0.3, end, layout.Left - AddRangeMarker(context, layout, 0.03, 1.2));
            foreach ((string tickName, double position) in new (string, double)[] { (Resources.Strings.Ff(), 0.3), (Resources.Strings.Di(), 0.55), (Resources.Strings.BAE(), 0.8) })
            {
                CreateShape(chart, id + Resources.Strings.bHW() + tickName, name + Resources.Strings.bfl() + tickName + Resources.Strings.dt(), Resources.Strings.bai(), direction, Origin, start + span * (Quantity)position - tickHalf, start + span * (Quantity)position + tickHalf, layout.Left + AddRangeMarker(context, layout, 0.015, 0.6));
            }
            chart.Series.Add(CreateLabel(markerName, direction, Origin, end, layout.IsFilled));
        }

        /// <summary>
        /// Builds two arms from a centre disc. One arm points down (0, -1, 0) and the other points
        /// along (-sin a, cos a, 0), which at 0° is straight up and at 90° is (-1, 0, 0). Each arm
        /// gets a plane item, a bar segment and a hollow core. Angles are in degrees. Example: 180°
        /// rounds to (0, -1, 0), the same as down.
        /// </summary>
        private static ChartSettings BuildDialScene(EvaluationContext context, double angle)
        {
            ChartSettings chart = new ChartSettings();
            AddFrame(chart, context);
            // The dial always uses the non-alternate layout, so every range marker here comes from
            // ScaledOffset.
            LayoutInfo layout = BuildLayout(context, false);
            double radians = angle * Math.PI / 180d;
            Quantity reach = ResolveMeasure(context, Resources.Strings.bnq());
            Vector3 down = new Vector3(0d, -1d, 0d);
            Vector3 turned = new Vector3(Math.Round(-Math.Sin(radians), 9), Math.Round(Math.Cos(radians), 9), 0d);
            chart.Sectors.Add(CreateShape(Resources.Strings.BNk(), Resources.Strings.bdZ(), Resources.Strings.Tx(), Resources.Strings.bai(), new double[3], null,
                new (string, double)[] { (Resources.Strings.BNo(), layout.Height.Value) }));
            // Plane items end 0.5 past reach and the hollow cores 0.6 past it, so each core
            // extends beyond its arm.
            AddPlaneItem(chart, Resources.Strings.bdz(), Resources.Strings.bEA(), Resources.Strings.bai(), down, (Quantity)0d, reach + (Quantity)0.5, layout.Height, null);
            AddPlaneItem(chart, Resources.Strings.bEa(), Resources.Strings.bEB(), Resources.Strings.bai(), turned, (Quantity)0d, reach + (Quantity)0.5, layout.Height, null);
            AddBarSegment(chart, context, layout, Resources.Strings.bDb(), Resources.Strings.bEb(), Resources.Strings.baU(), down, reach);
            AddBarSegment(chart, context, layout, Resources.Strings.bEC(), Resources.Strings.bEc(), Resources.Strings.bBF(), turned, reach);
            // The centre hollow has diameter Spacing rounded by RoundToTenth, while the arm cores
            // use Spacing as given.
            chart.Sectors.Add(MarkAsVoid(CreateShape(Resources.Strings.bED(), Resources.Strings.bEd(), Resources.Strings.Tx(), Resources.Strings.q(), new double[3], null,
                new (string, double)[] { (Resources.Strings.BNo(), RoundToTenth(layout.Spacing.Value)) })));
            AddSimpleItem(chart, Resources.Strings.bEE(), Resources.Strings.bEe(), down, (Quantity)0d, reach + (Quantity)0.6, layout.Spacing);
            AddSimpleItem(chart, Resources.Strings.bEF(), Resources.Strings.bEf(), turned, (Quantity)0d, reach + (Quantity)0.6, layout.Spacing);
            // The extra tag prefix is added only for angles below 60°; at 60° and above the q()
            // string is used in its place.
            chart.Tags.Add((angle < 60d ? Resources.Strings.bEG() : Resources.Strings.q()) + Resources.Strings.bEg());
            return chart;
        }

        #endregion
    }
}
