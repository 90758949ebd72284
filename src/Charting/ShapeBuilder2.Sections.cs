/*
 * Registers chart sections with their formula columns, and builds the geometry of a chart sector
 * that carries two mirrored marks. BuildSections creates three new sections and tops up the
 * default keys of existing entries. For each aliased entry it then calls AddBodyGroup, which wraps
 * the item conditions, appends extra columns and chains the entry's option and row delegates
 * through a Selector. BuildChart draws the frame, gets an ArcLayout from CreateLayout and adds a
 * solid and a void sector. It then draws a plane, a mark and an item on each side; each mark goes
 * to DrawMark or DrawWideMark, and the wide form adds DrawHouseMark pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Charting
{
    static partial class ShapeBuilder2
    {
        static List<ColumnFormula> BuildMainBodies(string suffix = "", bool general = false)
        {
            // An empty suffix selects q() and any non-empty suffix selects BXH().
            // BuildSecondaryBodies makes the same choice, so both lists name their entries alike.
            string nominalSuffix = suffix.Length > 0 ? Resources.Strings.BXH() : Resources.Strings.q();
            Func<EvaluationContext, bool> applyExtra = IsRoundShape;
            // These eight (factor, offset) pairs are the same, in order, as those CreateLayout
            // uses for Left through Margin in its round branch. Editing one list alone makes the
            // two sets of numbers differ.
            return
            [
                CreateSymbol(Resources.Strings.bov() + suffix, Resources.Strings.bDE() + nominalSuffix + Resources.Strings.boW(), 1.04, 6, applyExtra, Resources.Strings.bow(), general),
                CreateSymbol(Resources.Strings.boX() + suffix, Resources.Strings.bDM() + nominalSuffix + Resources.Strings.bDm(), 1, 0, applyExtra, Resources.Strings.q(), general),
                CreateSymbol(Resources.Strings.box() + suffix, Resources.Strings.bDG() + nominalSuffix, 1.24, 18, applyExtra, Resources.Strings.boY(), general),
                CreateSymbol(Resources.Strings.boy() + suffix, Resources.Strings.bDH() + nominalSuffix, 0.45, 35, applyExtra, Resources.Strings.boZ(), general),
                CreateSymbol(Resources.Strings.boz() + suffix, Resources.Strings.bPA() + nominalSuffix, 1.34, 22, applyExtra, Resources.Strings.bPa(), general),
                CreateSymbol(Resources.Strings.bPB() + suffix, Resources.Strings.bPb() + nominalSuffix, 0.1, 8, applyExtra, Resources.Strings.q(), general),
                CreateSymbol(Resources.Strings.bPC() + suffix, Resources.Strings.bDv() + nominalSuffix + Resources.Strings.bPc(), 0.3, 25, applyExtra, Resources.Strings.bPD(), general),
                CreateSymbol(Resources.Strings.bPd() + suffix, Resources.Strings.bPE() + nominalSuffix, 0.5, 30, applyExtra, Resources.Strings.bPe(), general),
            ];
        }

        static List<ColumnFormula> BuildSecondaryBodies(string suffix = "", bool general = false)
        {
            string nominalSuffix = suffix.Length > 0 ? Resources.Strings.BXH() : Resources.Strings.q();
            Func<EvaluationContext, bool> applyExtra = IsSquareShape;
            // These five pairs are the same as Left, Right, Top, Bottom and Height in the
            // non-round branch of CreateLayout.
            return
            [
                CreateSymbol(Resources.Strings.bPF() + suffix, Resources.Strings.bPf() + nominalSuffix, 1, 0, applyExtra, Resources.Strings.bPG(), general),
                CreateSymbol(Resources.Strings.bPg() + suffix, Resources.Strings.bDM() + nominalSuffix + Resources.Strings.bDm(), 0.96, -1, applyExtra, Resources.Strings.q(), general),
                CreateSymbol(Resources.Strings.bPH() + suffix, Resources.Strings.bDG() + nominalSuffix, 1.06, 5, applyExtra, Resources.Strings.q(), general),
                CreateSymbol(Resources.Strings.bPh() + suffix, Resources.Strings.bDH() + nominalSuffix, 0.4, 20, applyExtra, Resources.Strings.bPI(), general),
                CreateSymbol(Resources.Strings.bPi() + suffix, Resources.Strings.bPJ() + nominalSuffix, 0.05, 3, applyExtra, Resources.Strings.q(), general),
            ];
        }

        /// <summary>
        /// The result lists every original name first, then each name passed through
        /// AppendThirdSuffix in the same order. An input of n names gives 2n entries, and
        /// duplicates are kept.
        /// </summary>
        static string[] AddMappedVariants(string[] names) => names.Concat(names.Select(CachedDelegates.Instance.AppendThirdSuffix)).ToArray();

        static void BuildSections(List<ComponentType> sections)
        {
            // AliasEntries is a struct passed by ref to FindEntryByAlias, so Sections must be set
            // before any lookup. It refers to the caller's list, so the three sections added next
            // can be found by the lookups below.
            AliasEntries lookup = default;
            lookup.Sections = sections;
            lookup.Sections.Add(CreateSection(Resources.Strings.bPj(), Resources.Strings.bPK(), Resources.Strings.Sh()));
            lookup.Sections.Add(CreateSection(Resources.Strings.bPk(), Resources.Strings.bPL(), Resources.Strings.SI()));
            // After CreateSection, this third section has its Hint and its Unit overwritten; the
            // new Unit replaces the default from ys().
            var xPath = CreateSection(Resources.Strings.bPl(), Resources.Strings.bPM(), Resources.Strings.Sl());
            xPath.Hint = Resources.Strings.bPm();
            xPath.Unit = Resources.Strings.BOp();
            lookup.Sections.Add(xPath);

            // For each of the two aliases, bou is appended only when it is missing, so the key is
            // never duplicated. An alias with no entry is skipped.
            foreach (var name in new string[] { Resources.Strings.bDR(), Resources.Strings.Sd() })
            {
                var network = FindEntryByAlias(name, ref lookup);
                if (network is not null && !network.DefaultKeys.Contains(Resources.Strings.bou()))
                {
                    network.DefaultKeys = network.DefaultKeys.Concat(new string[] { Resources.Strings.bou() }).ToArray();
                }
            }

            {
                // Same check for a single alias, this time adding boU.
                var vapvNet = FindEntryByAlias(Resources.Strings.beO(), ref lookup);
                if (vapvNet is not null && !vapvNet.DefaultKeys.Contains(Resources.Strings.boU()))
                {
                    vapvNet.DefaultKeys = vapvNet.DefaultKeys.Concat(new string[] { Resources.Strings.boU() }).ToArray();
                }
            }

            // These delegates come once from the shared CachedDelegates instance and are reused
            // below. The two item builders take a name and two numbers.
            Func<string, double, double, ColumnFormula> buildItem = CachedDelegates.Instance.BuildItemA;
            Func<string, double, double, ColumnFormula> buildAltItem = CachedDelegates.Instance.BuildItemB;
            Func<IEnumerable<ColumnFormula>> sourceEntries = CachedDelegates.Instance.GetSourceEntries;
            // Both arrays are passed by reference to every group, so each Selector that receives
            // one keeps the same array.
            string[] fromBegin = [Resources.Strings.boV(), Resources.Strings.bPN()];
            string[] fromEnd = [Resources.Strings.BYh()];

            // Each call looks up one entry by alias and gives it extra columns, a kind selector
            // and a row builder. This first group is the only one combining both body lists, both
            // extra items and both value arrays.
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bDR(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { buildItem(Resources.Strings.bPn(), 0.75, 15) }).Concat(BuildSecondaryBodies(Resources.Strings.q())).Concat(new[] { buildAltItem(Resources.Strings.bPO(), 0.8, 10) }), CachedDelegates.Instance.SelectKindsPrimary, CachedDelegates.Instance.CalcPrimary90, fromBegin, fromEnd);
            // The groups differ in the numbers of the appended item and in their delegates. If
            // FindEntryByAlias returns null, AddBodyGroup stops before touching anything.
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bDs(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { buildItem(Resources.Strings.bPn(), 0.9, 20) }), CachedDelegates.Instance.SelectKindsSecondary, CachedDelegates.Instance.CalcSecondary45, fromBegin, null);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bDT(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { buildItem(Resources.Strings.bPn(), 1.5, 25) }), CachedDelegates.Instance.SelectKindsTertiary, CachedDelegates.Instance.CalcTertiary90, fromBegin, null);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bDt(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { buildItem(Resources.Strings.bPn(), 2, 30) }), CachedDelegates.Instance.SelectKindsQuaternary, CachedDelegates.Instance.CalcQuaternary45, fromBegin, null);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.ZL(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { buildItem(Resources.Strings.bPo(), 0.6, 25) }), CachedDelegates.Instance.SelectKindsFifth, CachedDelegates.Instance.CalcFifthByLimit, fromBegin, null);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.rW(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { buildItem(Resources.Strings.bPo(), 0.6, 25) }), CachedDelegates.Instance.SelectKindsSixth, CachedDelegates.Instance.CalcSixthByLimit, fromBegin, null);
            // This group and the one three lines down take their base columns from sourceEntries,
            // which is invoked separately for each, not from BuildMainBodies.
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bet(), ref lookup), sourceEntries().Concat(new[] { buildItem(Resources.Strings.bPo(), 0.6, 25) }), CachedDelegates.Instance.SelectKindsSeventh, CachedDelegates.Instance.CalcSeventhByLimit, fromBegin, null);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.beO(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { buildItem(Resources.Strings.bPo(), 0.9, 40) }), CachedDelegates.Instance.SelectKindsEighth, CachedDelegates.Instance.CalcEighthByLimit, fromBegin, null);
            // No appended item here; the row builder is a local method instead of a cached
            // delegate.
            AddBodyGroup(FindEntryByAlias(Resources.Strings.Sd(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(BuildSecondaryBodies(Resources.Strings.q())), CachedDelegates.Instance.SelectKindsNinth, BuildSimpleSymbol, fromBegin, fromEnd);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.beU(), ref lookup), sourceEntries(), CachedDelegates.Instance.SelectKindsNinthAlt, BuildLabelSymbol, fromBegin, null);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.ZO(), ref lookup), BuildMainBodies(Resources.Strings.q()).Concat(new[] { CreateSymbol(Resources.Strings.bPP(), Resources.Strings.bns(), 0.1, 6, IsRoundShape, Resources.Strings.q(), false) }), CachedDelegates.Instance.SelectKindsTenth, BuildArrowSymbol, fromBegin, null);
            // bPj, bPk and bPl are the identifiers given to the three sections created above, so
            // these last groups target those sections. They pass null for fromBegin and only
            // fromEnd.
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bPj(), ref lookup), BuildSecondaryBodies(Resources.Strings.q()).Concat(new[] { buildAltItem(Resources.Strings.bPO(), 0.9, 12) }), CachedDelegates.Instance.SelectKindsTenthAlt, CachedDelegates.Instance.CalcEleventh60, null, fromEnd);
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bPk(), ref lookup), BuildSecondaryBodies(Resources.Strings.q()).Concat(new[] { buildAltItem(Resources.Strings.bPp(), 0.8, 30) }), CachedDelegates.Instance.SelectKindsEleventh, CachedDelegates.Instance.CalcTwelfthByLimit, null, fromEnd);
            // The three CreateSymbol extras here pass true as the last argument, unlike every
            // other symbol built in this method.
            AddBodyGroup(FindEntryByAlias(Resources.Strings.bPl(), ref lookup), BuildSecondaryBodies(Resources.Strings.q()).Concat(new[] { buildAltItem(Resources.Strings.bPO(), 0.8, 10), CreateSymbol(Resources.Strings.bPQ(), Resources.Strings.bPq(), 0.45, 25, IsSquareShape, Resources.Strings.bPR(), true), CreateSymbol(Resources.Strings.bPr(), Resources.Strings.bPS(), 1, 0, IsSquareShape, Resources.Strings.bPs(), true), CreateSymbol(Resources.Strings.bPT(), Resources.Strings.bPt(), 0.94, -1, IsSquareShape, Resources.Strings.q(), true) }), CachedDelegates.Instance.SelectKindsTwelfth, BuildDetailedSymbol, null, fromEnd);
        }

        /// <summary>
        /// Identifier, Title and Summary come from the arguments and everything else is fixed. A
        /// new section starts with bou as its only default key and BYh as its only default option.
        /// </summary>
        static ComponentType CreateSection(string start, string end, string n) => new()
        {
            Identifier = start,
            Title = end,
            Group = Resources.Strings.BUX(),
            Summary = n,
            Unit = Resources.Strings.ys(),
            DefaultKeys = [Resources.Strings.bou()],
            DefaultValue = Resources.Strings.bPU(),
            DefaultOptions = [Resources.Strings.BYh()],
        };

        static void AddBodyGroup(ComponentType path, IEnumerable<ColumnFormula> extras, Func<EvaluationContext, string[]> selector, Func<EvaluationContext, ChartSettings> start, string[] fromBegin, string[] fromEnd)
        {
            // The Selector is filled before the null check, so when path is missing it is simply
            // discarded.
            var chooser = new Selector();
            chooser.Primary = selector;
            chooser.PrimaryRow = start;
            chooser.FirstValues = fromBegin;
            chooser.SecondValues = fromEnd;
            if (path is null) return;
            // Items are replaced in place by index, so the list keeps its order and count before
            // the extras are appended.
            for (int i = 0; i < path.Items.Count; i++)
            {
                // A fresh Gate2 for every item binds each replacement to that item's own original
                // condition. Sharing one instance across items would leave all of them with the
                // last condition.
                var gate = new Gate2();
                var v = path.Items[i];
                gate.Condition = v.Condition;
                // Only the members listed here carry over, and any other member of the item type
                // gets its default. An item with no condition gets IsNotAvailable instead of
                // staying unconditioned.
                path.Items[i] = new()
                {
                    Id = v.Id,
                    Template = v.Template,
                    Label = v.Label,
                    Transform = v.Transform,
                    Evaluator = v.Evaluator,
                    IsVisible = v.IsVisible,
                    Unit = v.Unit,
                    IsRequired = v.IsRequired,
                    Condition = gate.Condition is not null ? gate.Allows : CachedDelegates.Instance.IsNotAvailable,
                };
            }
            // Extras are added after the wrapping loop, so their conditions are kept as given.
            path.Items.AddRange(extras);
            // In each of the four pairs, the chooser first saves the entry's current delegate and
            // then the entry is pointed at the chooser's method. Swapping a pair's two lines would
            // make the chooser store its own method and lose the original.
            chooser.Secondary = path.DefaultOptionsProvider;
            path.DefaultOptionsProvider = chooser.Names;
            chooser.SecondaryRow = path.Resolver;
            path.Resolver = chooser.Row;
            chooser.Fallback = path.OptionsProvider;
            path.OptionsProvider = chooser.FallbackNames;
            chooser.Resolver = path.OptionsByName;
            path.OptionsByName = chooser.Lookup;
        }

        static ArcLayout CreateLayout(EvaluationContext prms, bool doattu = false)
        {
            // scope is a struct passed by ref to every DrawAliasedSymbol call, so every field must
            // be set before the first draw.
            AliasedSymbolState scope = default;
            scope.Context = prms;
            scope.UseWeight = doattu;
            // The weight-based suffix bdI is used only when doattu is true.
            scope.NominalSuffix = scope.UseWeight ? Resources.Strings.bdI() : Resources.Strings.q();
            bool applyExtra = IsRoundShape(scope.Context);
            scope.MiddleSuffix = applyExtra ? Resources.Strings.bPV() : Resources.Strings.bPu();
            scope.Item = FindItemByName(scope.Context.Name);
            // Weight is used only when requested and positive. For example, doattu true with
            // Weight 0 falls back to Value.
            double CSH = scope.UseWeight && scope.Context.Weight > 0 ? scope.Context.Weight : scope.Context.Value;
            // Round branch: StartAngle is 1.04·CSH+6 and EndAngle is CSH, so CSH 100 gives 110 and
            // 100. IsDashed is true only here, and DrawMark and BuildChart branch on it.
            if (applyExtra)
            {
                return new()
                {
                    Left = DrawAliasedSymbol(Resources.Strings.zZ(), 1.04, 6, ref scope),
                    Right = DrawAliasedSymbol(Resources.Strings.aTL(), 1.00, 0, ref scope),
                    Top = DrawAliasedSymbol(Resources.Strings.BYh(), 1.24, 18, ref scope),
                    Bottom = DrawAliasedSymbol(Resources.Strings.bPv(), 0.45, 35, ref scope),
                    Width = DrawAliasedSymbol(Resources.Strings.bPW(), 1.34, 22, ref scope),
                    Height = DrawAliasedSymbol(Resources.Strings.bPw(), 0.1, 8, ref scope),
                    Spacing = DrawAliasedSymbol(Resources.Strings.bPX(), 0.3, 25, ref scope),
                    Margin = DrawAliasedSymbol(Resources.Strings.bPx(), 0.5, 30, ref scope),
                    StartAngle = RoundToTenth(1.04 * CSH + 6),
                    EndAngle = RoundToTenth(1.00 * CSH),
                    IsClosed = scope.UseWeight,
                    IsDashed = true,
                };
            }
            // In the non-round branch Width reuses Top's alias and coefficients, so the two come
            // out equal.
            var layout = new ArcLayout()
            {
                Left = DrawAliasedSymbol(Resources.Strings.zZ(), 1.00, 0, ref scope),
                Right = DrawAliasedSymbol(Resources.Strings.aTL(), 0.96, -1, ref scope),
                Top = DrawAliasedSymbol(Resources.Strings.BYh(), 1.06, 5, ref scope),
                Bottom = DrawAliasedSymbol(Resources.Strings.bPv(), 0.40, 20, ref scope),
                Width = DrawAliasedSymbol(Resources.Strings.BYh(), 1.06, 5, ref scope),
                Height = DrawAliasedSymbol(Resources.Strings.bPY(), 0.05, 3, ref scope),
            };
            // Spacing is looked up by alias only for weight-based layouts; otherwise it is a plain
            // scaled offset.
            layout.Spacing = scope.UseWeight ? DrawAliasedSymbol(Resources.Strings.bPX(), 0.45, 25, ref scope) : ScaledOffset(scope.Context, 0.45, 25);
            layout.Margin = ScaledOffset(scope.Context, 0.00, 0);
            layout.StartAngle = RoundToTenth(CSH);
            // For CSH 100 this branch gives StartAngle 100 and EndAngle 95.
            layout.EndAngle = RoundToTenth(0.96 * CSH - 1);
            layout.IsClosed = scope.UseWeight;
            layout.IsDashed = false;
            return layout;
        }

        static Quantity PlaceBody(EvaluationContext prms, ArcLayout vals, double x, double y)
        {
            // IsClosed is copied from UseWeight, so only weight-based layouts are scaled from
            // height.
            if (!vals.IsClosed)
            {
                return ScaledOffset(prms, x, y);
            }
            return ScaledOffsetFromHeight(prms, x, y);
        }

        static void DrawFrame(ChartSettings data, EvaluationContext prms)
        {
            if (IsRoundShape(prms))
            {
                AddLocalizedEntry(data, Resources.Strings.bPy(), Resources.Strings.bPZ(), false, prms);
                // First throws InvalidOperationException when no colour matches MatchesKind, so
                // Colors must already hold a matching entry at this point.
                data.Colors.First(CachedDelegates.Instance.MatchesKind).HexValue = Resources.Strings.bPZ();
                AddAnnotation(data, Resources.Strings.tK(), Resources.Strings.bPz(), Resources.Strings.bpA(), 80);
                AddAnnotation(data, Resources.Strings.bpa(), Resources.Strings.bpB(), Resources.Strings.bcj(), 10);
                AddAnnotation(data, Resources.Strings.boe(), Resources.Strings.bLr(), Resources.Strings.bpb(), 60);
            }
            else
            {
                // A non-round frame gets a single localized entry and no annotations.
                AddLocalizedEntry(data, Resources.Strings.bpC(), Resources.Strings.bpc(), false, prms);
            }
        }

        static void DrawLabeledMark(ChartSettings data, EvaluationContext opts, ArcLayout vals, string suffix, string wastageVolume, string nameSuffix, Vector3 radius, Quantity mark, Vector3 facing)
        {
            // Only primary-round contexts take the wide path, which always asks for the house
            // mark; facing is used only there.
            if (IsPrimaryRound(opts))
            {
                DrawWideMark(data, opts, vals, suffix, wastageVolume, nameSuffix, radius, mark, facing, true);
                return;
            }
            DrawMark(data, opts, vals, suffix, wastageVolume, nameSuffix, radius, mark);
        }

        static void DrawMark(ChartSettings data, EvaluationContext prms, ArcLayout vals, string suffix, string wastageVolume, string nameSuffix, Vector3 radius, Quantity mark)
        {
            // The shapes below span ranges measured from mark downward by claddingOffset and
            // upward to claddingThickness, which is mark plus Bottom.
            var claddingThickness = mark + vals.Bottom;
            var claddingOffset = PlaceBody(prms, vals, 0.04, 2);
            // This first shape starts a further PlaceBody(0.03, 1.5) below and uses the mean of
            // Left and Top as its last argument.
            CreateShape(data, suffix + Resources.Strings.bdN(), wastageVolume + Resources.Strings.bdn(), Resources.Strings.bai(), radius, Origin, mark - claddingOffset - PlaceBody(prms, vals, 0.03, 1.5), mark + (Quantity)0.5, (vals.Left + vals.Top) * (Quantity)0.5);
            CreateShape(data, suffix, wastageVolume + Resources.Strings.bdm(), Resources.Strings.bai(), radius, Origin, mark - claddingOffset, claddingThickness - vals.Height + (Quantity)0.5, vals.Top);
            // Round layouts add three stepped shapes built from Width and Height. Otherwise one
            // shape slightly wider than Top is used.
            if (vals.IsDashed)
            {
                CreateShape(data, suffix + Resources.Strings.bpD(), wastageVolume + Resources.Strings.bpd(), Resources.Strings.bai(), radius, Origin, claddingThickness - vals.Height, claddingThickness, vals.Width);
                CreateShape(data, suffix + Resources.Strings.bdL(), wastageVolume + Resources.Strings.bpE(), Resources.Strings.bai(), radius, Origin, claddingThickness - vals.Height * (Quantity)2, claddingThickness - vals.Height * (Quantity)1.35, vals.Width - PlaceBody(prms, vals, 0.02, 2));
                CreateShape(data, suffix + Resources.Strings.bpe(), wastageVolume + Resources.Strings.bpF(), Resources.Strings.bai(), radius, Origin, mark - claddingOffset, mark + vals.Height * (Quantity)0.8, vals.Width - PlaceBody(prms, vals, 0.04, 3));
            }
            else
            {
                CreateShape(data, suffix + Resources.Strings.bpf(), wastageVolume + Resources.Strings.bpG(), Resources.Strings.bai(), radius, Origin, claddingThickness - vals.Height, claddingThickness, vals.Top + PlaceBody(prms, vals, 0.03, 2));
            }
            // The figure runs from mark to just past claddingThickness. The label is anchored at
            // mark itself.
            CreateFigure(data, suffix + Resources.Strings.bBd(), wastageVolume + Resources.Strings.bBE(), radius, Origin, mark, claddingThickness + (Quantity)0.01, vals.Left);
            data.Series.Add(CreateLabel(nameSuffix, radius, Origin, mark, vals.IsClosed));
        }

        static void DrawWideMark(ChartSettings data, EvaluationContext prms, ArcLayout vals, string suffix, string wastageVolume, string nameSuffix, Vector3 radius, Quantity mark, Vector3 facing, bool MultipleRevitLengths)
        {
            // totalThickness is mark plus Spacing, and the shapes below stack between mark and
            // that value.
            var totalThickness = mark + vals.Spacing;
            var totalOffset = PlaceBody(prms, vals, 0.02, 1.5);
            CreateShape(data, suffix, wastageVolume + Resources.Strings.bpg(), Resources.Strings.bai(), radius, Origin, mark - (Quantity)0.5, totalThickness - totalOffset, vals.Left);
            CreateShape(data, suffix + Resources.Strings.bdQ(), wastageVolume + Resources.Strings.bdq(), Resources.Strings.bai(), radius, Origin, totalThickness - totalOffset - (Quantity)0.3, totalThickness, vals.Left - PlaceBody(prms, vals, 0.02, 1.2));
            CreateFigure(data, suffix + Resources.Strings.bdR(), wastageVolume + Resources.Strings.bdr(), radius, Origin, mark - (Quantity)0.6, totalThickness + (Quantity)0.01, vals.Right);
            if (MultipleRevitLengths)
            {
                // nameSuffix must be one leading character followed by an integer. An empty string
                // or a non-numeric rest makes this line throw.
                int revitLengthNumber = int.Parse(nameSuffix[1..]);
                // The house mark gets mark plus Spacing twice: as a raw double for the anchor
                // positions and as the Quantity totalThickness for its shapes.
                DrawHouseMark(data, prms, vals, suffix + Resources.Strings.bpH(), wastageVolume + Resources.Strings.bph(), radius, mark.Value + vals.Spacing.Value, totalThickness, facing, Resources.Strings.bpI() + revitLengthNumber.ToString());
            }
            // Unlike DrawMark, the label sits at totalThickness rather than at mark.
            data.Series.Add(CreateLabel(nameSuffix, radius, Origin, totalThickness, vals.IsClosed));
        }

        static void DrawHouseMark(ChartSettings data, EvaluationContext opts, ArcLayout vals, string suffix, string wastageVolume, Vector3 radius, double CSH, Quantity mark, Vector3 facing, string prefix)
        {
            // The house pieces are centred on mark and extend halfOfWidth, half of Margin, to each
            // side.
            var halfOfWidth = vals.Margin * (Quantity)0.5;
            var theoreticalMark = PlaceBody(opts, vals, 0.03, 2.5);
            var theoreticalMarkFree = PlaceBody(opts, vals, 0.006, 0.8);
            var offsetMain = PlaceBody(opts, vals, 0.01, 1.5);
            var offsetSub = PlaceBody(opts, vals, 0.04, 3);
            // The sector count is recorded before any shape is added, so the prefix loop below
            // touches only sectors created by this call.
            int partCountBegin = data.Sectors.Count;

            CreateShape(data, suffix + Resources.Strings.bpi(), wastageVolume + Resources.Strings.bpJ(), Resources.Strings.bpa(), radius, Origin, mark - halfOfWidth, mark + halfOfWidth, vals.Left + theoreticalMark * (Quantity)2);
            // The inner shape is narrowed by offsetMain at both ends and reaches past the outer
            // one by two further theoreticalMarkFree.
            CreateShape(data, suffix + Resources.Strings.bpj(), wastageVolume + Resources.Strings.bpK(), Resources.Strings.tK(), radius, Origin, mark - halfOfWidth + offsetMain, mark + halfOfWidth - offsetMain, vals.Left + theoreticalMark * (Quantity)2 + theoreticalMarkFree * (Quantity)2);

            // Same choice as CSH in CreateLayout: weight only for closed layouts with a positive
            // weight.
            double s = vals.IsClosed && opts.Weight > 0 ? opts.Weight : opts.Value;
            // For s = 100: 0.5·100+30 = 80, and a quarter of that gives 20.
            double aposLen = RoundToTenth(RoundToTenth(0.5 * s + 30) * 0.25);
            // This uses the numeric form of the theoreticalMark (0.03, 2.5) and
            // theoreticalMarkFree (0.006, 0.8) coefficients. For s = 100 and StartAngle 110:
            // 55+3+2.5+0.6+0.8 = 61.9.
            double markTheoretical = RoundToTenth(vals.StartAngle / 2 + 0.03 * s + 2.5 + 0.006 * s + 0.8);
            // For s = 100 this is 11.
            double markTheoreticalFree = RoundToTenth(0.05 * s + 6);
            // mirrorer is perpendicular to both radius and ForwardVector. It is flipped when its
            // dot product with facing exceeds 1e-9, so it ends up pointing away from or across
            // facing; the tolerance keeps rounding noise from flipping it.
            var mirrorer = radius.Cross(ForwardVector).Normalized;
            double mirrorerDirection = mirrorer.Dot(facing) > 1e-9 ? -1 : 1;
            mirrorer *= mirrorerDirection;

            // Each pass places one side, at direction -1 and then +1, so the pieces come out
            // mirrored about the centre.
            foreach (var (side, direction) in (ReadOnlySpan<(string, double)>)[(Resources.Strings.Ff(), -1), (Resources.Strings.Di(), 1)])
            {
                // A small shape of width offsetSub is centred a quarter-width to each side of
                // mark.
                CreateShape(data, suffix + Resources.Strings.bpk() + side, wastageVolume + Resources.Strings.bpL() + side + Resources.Strings.dt(), Resources.Strings.tK(), radius, Origin, mark + (Quantity)direction * (halfOfWidth * (Quantity)0.5) - offsetSub * (Quantity)0.5, mark + (Quantity)direction * (halfOfWidth * (Quantity)0.5) + offsetSub * (Quantity)0.5, vals.Left + theoreticalMark * (Quantity)2 + theoreticalMarkFree * (Quantity)4);
                // The anchor moves aposLen along radius and sideways by mirrorer. For example, CSH
                // 130 with aposLen 20 gives positions 110 and 150 along radius.
                var anchor = radius * (CSH + direction * aposLen) + mirrorer * (markTheoretical + markTheoreticalFree * 0.5);
                // Coordinates are rounded to three decimals and Z is forced to zero.
                anchor = new Vector3(Math.Round(anchor.X, 3), Math.Round(anchor.Y, 3), 0);
                // The segmented part runs symmetrically about the anchor, from −PlaceBody(0.09, 8)
                // to +PlaceBody(0.09, 8).
                AddSegmentedPart(data, suffix + Resources.Strings.bpl() + side, wastageVolume + Resources.Strings.bpM() + side + Resources.Strings.bpm(), Resources.Strings.tK(), ForwardVector, anchor, Quantity.FromNumber(0) - PlaceBody(opts, vals, 0.09, 8), PlaceBody(opts, vals, 0.09, 8), PlaceBody(opts, vals, 0.10, 10));

                // The second part is wider, at (0.14, 12), and uses a smaller last value, (0.04,
                // 5).
                AddSegmentedPart(data, suffix + Resources.Strings.boD() + side, wastageVolume + Resources.Strings.bLY() + side + Resources.Strings.bpm(), Resources.Strings.boe(), ForwardVector, anchor, Quantity.FromNumber(0) - PlaceBody(opts, vals, 0.14, 12), PlaceBody(opts, vals, 0.14, 12), PlaceBody(opts, vals, 0.04, 5));
            }

            if (prefix is not null)
            {
                // Only solid sectors added by this call get the prefixed parameter.
                for (int i = partCountBegin; i < data.Sectors.Count; i++)
                {
                    if (!data.Sectors[i].IsVoid)
                    {
                        data.Sectors[i].Extras[Resources.Strings.BVI()] = Resources.Strings.qY() + prefix + Resources.Strings.ss();
                    }
                }
            }

            // The closing figure spans from mark to just past the outer edge of the house pieces.
            CreateFigure(data, suffix + Resources.Strings.bBd(), wastageVolume + Resources.Strings.bBE(), radius, Origin, mark, mark + halfOfWidth + (Quantity)0.01, vals.Left);
        }

        static ChartSettings BuildChart(EvaluationContext opts, double angleDegree)
        {
            var data = new ChartSettings();
            // The frame is added before any sector.
            DrawFrame(data, opts);

            // No weight is requested, so IsClosed is false and every PlaceBody in this chart falls
            // back to ScaledOffset.
            var vals = CreateLayout(opts, false);
            // IsDashed is true only for round layouts, so this picks the same prefix as
            // MiddleSuffix inside CreateLayout.
            var csh = vals.IsDashed ? Resources.Strings.bPV() : Resources.Strings.bPu();

            var angRadians = angleDegree * Math.PI / 180;
            // The angle is halved before taking the tangent: 90° gives tan 45° = 1.
            var tangent = Math.Tan(angleDegree * Math.PI / 360);

            var cshwd = opts.GetVariable(csh + Resources.Strings.BNq());
            var cshwdNorm = ResolveMeasure(opts, csh + Resources.Strings.BNq());
            var offsetMedium = ScaledOffset(opts, 0.05, 3);
            // The smaller candidate wins. With cshwd and cshwdNorm both 50 and tangent 1,
            // RoundToTenth(49.5) = 49.5 against 49, giving 49.
            var MarkOfSetCSH = Quantity.Min(Quantity.FromNumber(RoundToTenth(cshwd * tangent - 0.5)), cshwdNorm * (Quantity)tangent - (Quantity)1);
            var MarkOfCSH = cshwdNorm * (Quantity)tangent + offsetMedium;
            var succ = new Vector3(-cshwd, -cshwd * tangent, 0);
            var normNeg = new Vector3(0, -1, 0);
            // Rounding to nine decimals snaps tiny residues, so 90° gives (-1, 0, 0) instead of a
            // cosine of about 6e-17.
            var normPos = new Vector3(Math.Round(-Math.Sin(angRadians), 9), Math.Round(Math.Cos(angRadians), 9), 0);

            // The solid sector has width 2·cshwd and the layout's StartAngle as its second value.
            data.Sectors.Add(CreateShape(Resources.Strings.rz(), Resources.Strings.bpN(), Resources.Strings.BTT(), Resources.Strings.bai(), new double[] { succ.X, succ.Y, succ.Z }, null, new (string, double)[] { (Resources.Strings.BUl(), 2 * cshwd), (Resources.Strings.BUM(), vals.StartAngle), (Resources.Strings.Tw(), angleDegree) }));
            // The void sector's value is capped at StartAngle−2. A round layout with CSH 100 gives
            // min(100, 108) = 100, and a non-round one gives min(95, 98) = 95.
            data.Sectors.Add(MarkAsVoid(CreateShape(Resources.Strings.bEh(), Resources.Strings.bpn(), Resources.Strings.BTT(), Resources.Strings.q(),
                new double[] { succ.X, succ.Y, succ.Z }, null, new (string, double)[] { (Resources.Strings.BUl(), 2 * cshwd), (Resources.Strings.BUM(), Math.Min(vals.EndAngle, vals.StartAngle - 2)), (Resources.Strings.Tw(), angleDegree) })));

            // Each side's own normal is paired with the opposite side's normal, which
            // DrawLabeledMark receives as facing.
            foreach (var (suffix, succed, precede) in (ReadOnlySpan<(string, Vector3, Vector3)>)[(Resources.Strings.Ff(), normNeg, normPos), (Resources.Strings.Di(), normPos, normNeg)])
            {
                AddPlaneItem(data, Resources.Strings.bEi() + suffix, Resources.Strings.bEJ() + suffix + Resources.Strings.bEj(), Resources.Strings.bai(), succed, MarkOfSetCSH, MarkOfCSH + (Quantity)0.5, vals.Left, null);
                DrawLabeledMark(data, opts, vals, Resources.Strings.bEK() + suffix, Resources.Strings.bEk() + suffix, Resources.Strings.hS() + suffix, succed, MarkOfCSH, precede);
                // This item starts 0.01 below the plane item and ends 0.1 beyond it.
                AddSimpleItem(data, Resources.Strings.bEi() + suffix + Resources.Strings.bdR(), Resources.Strings.bEL() + suffix + Resources.Strings.bEl(), succed, MarkOfSetCSH - (Quantity)0.01, MarkOfCSH + (Quantity)0.6, vals.Right);
            }

            data.Tags.Add(Resources.Strings.bEM());
            // The angle tag is added only below 89°, and the angle is formatted with the resource
            // format string.
            if (angleDegree < 89) data.Tags.Add(Resources.Strings.bpO() + angleDegree.ToString(Resources.Strings.i()) + Resources.Strings.bpo());

            return data;
        }
    }
}
