/*
 * Builds chart settings for pipe fittings, classifies label text against regex patterns, and
 * registers component templates with their option lists and sheet builders. Each Build method
 * starts from a new ChartSettings and draws the frame. It then takes arc layouts from the
 * evaluation context and lays plane items, simple items, marks and labels along direction vectors
 * by start and end distances. AddSizeWarnings runs on settings that are already built: it trims
 * and re-suffixes the default code and adds range tags. RegisterTemplates adds types to the
 * caller's list and then attaches option columns and builder delegates to entries found by code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;
using Strings = Resources.Strings;

namespace Charting;

internal static partial class ShapeBuilder2
{
    /// <summary>
    /// The kind string picks the geometry. The through kind takes a second layout for its branch.
    /// Kinds with the angled prefix get one diagonal branch. Every other kind gets one downward
    /// branch, and kind rW also gets an opposite upward one. Inlet, outlet and branch lengths all
    /// start from the same resolved measure.
    /// </summary>
    private static ChartSettings BuildBranchFitting(EvaluationContext context, string kind)
    {
        // Only its Directions list is assigned. It is then passed by reference to
        // SumDistinctPoints for every mark, so all marks share the list built below.
        PointSet scope;
        var settings = new ChartSettings();
        DrawFrame(settings, context);
        bool isThrough = kind == Strings.bet();
        bool isAngled = kind.StartsWith(Strings.beV());
        ArcLayout mainLayout = CreateLayout(context, false);
        ArcLayout branchLayout = isThrough ? CreateLayout(context, true) : mainLayout;
        // The measure name depends on whether the main layout is dashed, so dashed and solid
        // fittings can resolve different variables.
        Quantity length = ResolveMeasure(context, (mainLayout.IsDashed ? Strings.bPV() : Strings.bPu()) + Strings.BNz());
        Quantity inletLength = length;
        Quantity outletLength = length;
        Quantity branchLength = length;
        var branchDirections = new List<Vector3>();
        if (!isAngled)
        {
            branchDirections.Add(DownVector);
            if (kind == Strings.rW())
            {
                branchDirections.Add(DownVector * -1d);
            }
        }
        else
        {
            // The angle is 60 degrees for kind bpP and 45 degrees otherwise, in radians. Rounding
            // to nine places strips floating noise. At 60 degrees the direction is (-0.5,
            // 0.866025404, 0). At 45 degrees it is (-0.707106781, 0.707106781, 0).
            double angle = (kind == Strings.bpP() ? 60 : 45) * Math.PI / 180d;
            var direction = new Vector3(Math.Round(-Math.Cos(angle), 9), Math.Round(Math.Sin(angle), 9), 0d);
            branchDirections.Add(direction);
            // The inlet grows by the branch's projection on the main axis plus half the main width
            // over sin(angle), so the branch clears the run. At 45 degrees with branchLength 100
            // and Left 50, this gives 70.71 + 35.36 plus the scaled offset. The outlet would be 30
            // plus the offset.
            inletLength = branchLength * (Quantity)Math.Cos(angle) + mainLayout.Left * (Quantity)(0.5 / Math.Sin(angle)) + ScaledOffset(context, 0.1, 10d);
            outletLength = mainLayout.Left * (Quantity)0.6 + ScaledOffset(context, 0.1, 10d);
        }
        // The plane runs 0.5 past each end, and the simple item below it runs 0.6, so the outer
        // item overlaps the inner one at both ends.
        AddPlaneItem(settings, Strings.bew(), Strings.bpp(), Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - inletLength, outletLength + (Quantity)0.5, mainLayout.Left, null);
        AddSimpleItem(settings, Strings.bex(), Strings.beY(), UpAxis, Quantity.FromNumber(-0.6) - inletLength, outletLength + (Quantity)0.6, mainLayout.Right);
        // The first two directions are the main axis backward and forward, followed by each
        // branch. SumDistinctPoints receives one of these per mark.
        scope.Directions = new List<Vector3> { UpAxis * -1d, UpAxis };
        scope.Directions.AddRange(branchDirections);
        DrawLabeledMark(settings, context, mainLayout, Strings.bDb(), Strings.bey(), Strings.baU(), UpAxis * -1d, inletLength, SumDistinctPoints(UpAxis * -1d, ref scope));
        DrawLabeledMark(settings, context, mainLayout, Strings.bEC(), Strings.beZ(), Strings.bBF(), UpAxis, outletLength, SumDistinctPoints(UpAxis, ref scope));
        for (int index = 0; index < branchDirections.Count; index++)
        {
            Vector3 direction = branchDirections[index];
            // Suffixes are added only when there are two or more branches, and they are numbered
            // from 1. With a single branch, the empty Strings.q() is used.
            string nameSuffix = branchDirections.Count > 1 ? Strings.es() + (index + 1).ToString() : Strings.q();
            string codeSuffix = branchDirections.Count > 1 ? Strings.S() + (index + 1).ToString() : Strings.q();
            AddPlaneItem(settings, Strings.bDB() + codeSuffix, Strings.bFA() + nameSuffix + Strings.bpQ(), Strings.bai(), direction, (Quantity)0d, branchLength + (Quantity)0.5, branchLayout.Left, null);
            AddSimpleItem(settings, Strings.bDB() + codeSuffix + Strings.bdR(), Strings.bFb() + nameSuffix + Strings.dt(), direction, (Quantity)0d, branchLength + (Quantity)0.6, branchLayout.Right);
            // The connector number continues at 3 for the first branch and 4 for the second.
            DrawLabeledMark(settings, context, branchLayout, Strings.bDB() + codeSuffix + Strings.bFc(), Strings.bFD() + nameSuffix, Strings.hS() + (3 + index).ToString(), direction, branchLength, SumDistinctPoints(direction, ref scope));
        }
        if (isAngled)
        {
            // The tag's middle part follows the same 60-or-45 choice made for the angle above.
            settings.Tags.Add(Strings.bpq() + (kind == Strings.bpP() ? Strings.acM() : Strings.bpR()) + Strings.bpr());
        }
        if (kind == Strings.ZL())
        {
            settings.Tags.Add(Strings.bpS());
        }
        return settings;
    }

    /// <summary>
    /// Two layouts are possible. Primary-round parts get a house mark, three short figures around
    /// the origin and two labels, then return early with their own tag. Otherwise a straight run of
    /// a scaled length is drawn, with a mark at each end. The length variable is assigned only on
    /// the second path.
    /// </summary>
    private static ChartSettings BuildSimpleSymbol(EvaluationContext context)
    {
        var settings = new ChartSettings();
        DrawFrame(settings, context);
        ArcLayout layout = CreateLayout(context, false);
        Quantity length;
        if (IsPrimaryRound(context))
        {
            Quantity inset = ScaledOffset(context, 0.01, 1d);
            Quantity wall = ScaledOffset(context, 0.02, 2d);
            DrawHouseMark(settings, context, layout, Strings.bps(), Strings.bpT(), UpAxis, 0d, Quantity.FromNumber(0d), DownVector, null);
            CreateFigure(settings, Strings.bpt(), Strings.bpU(), UpAxis * -1d, Origin, Quantity.FromNumber(0d) + inset, layout.Margin * (Quantity)0.5 + (Quantity)0.01, layout.Left);
            CreateFigure(settings, Strings.bpu(), Strings.bpV(), UpAxis, Origin, inset, layout.Margin * (Quantity)0.5 + (Quantity)0.01, layout.Left);
            // The third figure straddles the origin, reaching 0.01 past the inset on each side.
            // Its width is Left less two wall offsets, so it sits inside the outer figures.
            CreateFigure(settings, Strings.bpv(), Strings.bpW(), UpAxis, Origin, Quantity.FromNumber(-0.01) - inset, inset + (Quantity)0.01, layout.Left - wall * (Quantity)2d);
            settings.Series.Add(CreateLabel(Strings.baU(), UpAxis * -1d, Origin, inset, false));
            settings.Series.Add(CreateLabel(Strings.bBF(), UpAxis, Origin, inset, false));
            settings.Tags.Add(Strings.bpw());
            return settings;
        }
        length = ScaledOffset(context, 0.03, 2d);
        AddPlaneItem(settings, Strings.bEN(), Strings.bEn(), Strings.bai(), UpAxis, Quantity.FromNumber(-0.5) - length, length + (Quantity)0.5, layout.Top, null);
        AddSimpleItem(settings, Strings.bEQ(), Strings.bEq(), UpAxis, Quantity.FromNumber(-0.01) - length, length + (Quantity)0.01, layout.Right);
        DrawMark(settings, context, layout, Strings.bDb(), Strings.bEP(), Strings.baU(), UpAxis * -1d, length);
        DrawMark(settings, context, layout, Strings.bEC(), Strings.bEp(), Strings.bBF(), UpAxis, length);
        return settings;
    }

    /// <summary>
    /// Three plane segments are stacked along the up axis. The inlet width spans from 0 to half the
    /// height, the mean of both widths spans from half to the full height, and the outlet width
    /// spans from the height to the top. Each segment runs 0.5 into the next.
    /// </summary>
    private static ChartSettings BuildLabelSymbol(EvaluationContext context)
    {
        var settings = new ChartSettings();
        DrawFrame(settings, context);
        ArcLayout inletLayout = CreateLayout(context, false);
        ArcLayout outletLayout = CreateLayout(context, true);
        // The height is 0.35 × (amount − range) + 10. For example, an amount of 200 and a range of
        // 100 give 45.
        Quantity height = BuildAmount(context) * (Quantity)0.35 - BuildRange(context) * (Quantity)0.35 + (Quantity)10d;
        Quantity top = height + ScaledOffsetFromHeight(context, 0.05, 3d);
        DrawLabeledMark(settings, context, inletLayout, Strings.bDb(), Strings.bea(), Strings.baU(), UpAxis * -1d, Quantity.FromNumber(0d), UpAxis);
        AddPlaneItem(settings, Strings.beg(), Strings.bOb(), Strings.bai(), UpAxis, (Quantity)(-0.5), height * (Quantity)0.5 + (Quantity)0.5, inletLayout.Left, null);
        AddPlaneItem(settings, Strings.bBZ(), Strings.bOC(), Strings.bai(), UpAxis, height * (Quantity)0.5, height + (Quantity)0.5, (inletLayout.Left + outletLayout.Left) * (Quantity)0.5, null);
        AddPlaneItem(settings, Strings.bar(), Strings.bOc(), Strings.bai(), UpAxis, height, top + (Quantity)0.5, outletLayout.Left, null);
        DrawLabeledMark(settings, context, outletLayout, Strings.bEC(), Strings.beD(), Strings.bBF(), UpAxis, top, UpAxis * -1d);
        AddSimpleItem(settings, Strings.aTL(), Strings.bOD(), UpAxis, (Quantity)(-0.6), top + (Quantity)0.6, outletLayout.Right);
        return settings;
    }

    /// <summary>
    /// A body runs from -0.5 to the resolved length. A head then starts 0.5 before that point,
    /// reaches a scaled offset beyond it, and is 60% of the body width.
    /// </summary>
    private static ChartSettings BuildArrowSymbol(EvaluationContext context)
    {
        var settings = new ChartSettings();
        DrawFrame(settings, context);
        ArcLayout layout = CreateLayout(context, false);
        Quantity length = ResolveMeasure(context, Strings.bPP());
        bool isPrimaryRound = IsPrimaryRound(context);
        DrawLabeledMark(settings, context, layout, Strings.bas(), Strings.baT(), Strings.baU(), UpAxis * -1d, Quantity.FromNumber(0d), UpAxis);
        // Primary-round parts use the layout's Left value as the width, and all others use Top.
        Quantity width = isPrimaryRound ? layout.Left : layout.Top;
        AddPlaneItem(settings, Strings.BnC(), Strings.bpX(), Strings.bai(), UpAxis, (Quantity)(-0.5), length, width, null);
        AddPlaneItem(settings, Strings.bpx(), Strings.bOe(), Strings.bai(), UpAxis, length - (Quantity)0.5, length + ScaledOffset(context, 0.03, 2d), width * (Quantity)0.6, null);
        return settings;
    }

    /// <summary>
    /// An elbow-like shape is drawn. A 90-degree sector of diameter 2r is centred at (-r, -r), with
    /// straight legs down and left from start to end. Then come a widening section, an outlet body
    /// with a narrower cap at its far end, and a label at the outlet end.
    /// </summary>
    private static ChartSettings BuildDetailedSymbol(EvaluationContext context)
    {
        var settings = new ChartSettings();
        DrawFrame(settings, context);
        ArcLayout inletLayout = CreateLayout(context, false);
        ArcLayout outletLayout = CreateLayout(context, true);
        double factor = 1d;
        double radius = context.GetVariable(Strings.bPO());
        Quantity radiusMeasure = ResolveMeasure(context, Strings.bPO());
        Quantity gap = ScaledOffset(context, 0.05, 3d);
        // The start is the smaller of the radius minus 0.5 rounded to a tenth and the radius
        // measure minus 1. For a radius of 100 with an equal measure, this is min(99.5, 99) = 99.
        Quantity start = Quantity.Min(Quantity.FromNumber(RoundToTenth(radius * factor - 0.5)), radiusMeasure * (Quantity)factor - (Quantity)1d);
        Quantity end = radiusMeasure * (Quantity)factor + gap;
        var center = new Vector3(-radius, -radius * factor, 0d);
        var down = new Vector3(0d, -1d, 0d);
        var left = new Vector3(-1d, 0d, 0d);
        settings.Sectors.Add(CreateShape(Strings.rz(), Strings.bpN(), Strings.BTT(), Strings.bai(), new[] { center.X, center.Y, center.Z }, null, new (string, double)[] { (Strings.BUl(), 2d * radius), (Strings.BUM(), inletLayout.StartAngle), (Strings.Tw(), 90d) }));
        // The second sector is marked void. Its angle is the smaller of the inlet's end angle and
        // two below its start angle.
        settings.Sectors.Add(MarkAsVoid(CreateShape(Strings.bEh(), Strings.bpn(), Strings.BTT(), Strings.q(), new[] { center.X, center.Y, center.Z }, null, new (string, double)[] { (Strings.BUl(), 2d * radius), (Strings.BUM(), Math.Min(inletLayout.EndAngle, inletLayout.StartAngle - 2d)), (Strings.Tw(), 90d) })));
        AddPlaneItem(settings, Strings.bpY(), Strings.bpy(), Strings.bai(), down, start, end + (Quantity)0.5, inletLayout.Left, null);
        AddSimpleItem(settings, Strings.bpZ(), Strings.bpz(), down, start - (Quantity)0.01, end + (Quantity)0.6, inletLayout.Right);
        DrawMark(settings, context, inletLayout, Strings.bDb(), Strings.bQA(), Strings.baU(), down, end);
        AddPlaneItem(settings, Strings.bQa(), Strings.bQB(), Strings.bai(), left, start, end + (Quantity)0.5, inletLayout.Left, null);
        Quantity reach = ScaledOffset(context, 0.1, 8d);
        AddPlaneItem(settings, Strings.beb(), Strings.bQb(), Strings.bai(), left, end, end + reach + (Quantity)0.5, (inletLayout.Left + outletLayout.Left) * (Quantity)0.5 + ScaledOffset(context, 0.02, 2d), null);
        AddSimpleItem(settings, Strings.bQC(), Strings.bQc(), left, start - (Quantity)0.01, end + reach + (Quantity)0.6, Quantity.Min(inletLayout.Right, outletLayout.Right));
        // The outlet begins where the widening section ends. The cap fills the last capLength of
        // the outlet and reaches 0.3 back into the body.
        Quantity outletStart = end + reach;
        Quantity outletEnd = outletStart + outletLayout.Spacing;
        Quantity capLength = ScaledOffsetFromHeight(context, 0.03, 1.5);
        CreateShape(settings, Strings.bEC(), Strings.bQD(), Strings.bai(), left, Origin, outletStart - (Quantity)0.5, outletEnd - capLength, outletLayout.Left);
        CreateShape(settings, Strings.bQd(), Strings.bQE(), Strings.bai(), left, Origin, outletEnd - capLength - (Quantity)0.3, outletEnd, outletLayout.Left - ScaledOffsetFromHeight(context, 0.03, 1.2));
        CreateFigure(settings, Strings.bQe(), Strings.bQF(), left, Origin, outletStart - (Quantity)0.6, outletEnd + (Quantity)0.01, outletLayout.Right);
        settings.Series.Add(CreateLabel(Strings.bBF(), left, Origin, outletEnd, true));
        settings.Tags.Add(Strings.bEM());
        settings.Tags.Add(Strings.bQf());
        return settings;
    }

    /// <summary>
    /// Only standard shapes are changed. The default code is cut at the last separator, and a
    /// suffix chosen by shape and type identifier is added. Round shapes may also gain one display
    /// entry per prefixed label token. Range tags are added when the context value lies outside
    /// 50–600 for round shapes or 75–150 for others.
    /// </summary>
    private static void AddSizeWarnings(ComponentType type, EvaluationContext context, ChartSettings settings)
    {
        if (!IsStandardShape(context))
        {
            return;
        }
        // The search is ordinal. If no separator is found, the code is kept whole before the
        // suffix is added.
        int separatorIndex = settings.DefaultCode.LastIndexOf(Strings.bdB(), StringComparison.Ordinal);
        if (separatorIndex >= 0)
        {
            settings.DefaultCode = settings.DefaultCode.Substring(0, separatorIndex);
        }
        if (IsRoundShape(context))
        {
            bool matchesType = context.Type == Strings.boV();
            settings.DefaultName = string.Concat(settings.DefaultName, Strings.es(), context.Type);
            // The suffix is bQH for type Sd with a matching context type, bQg for any other
            // matching type, and bQG otherwise.
            settings.DefaultCode += type.Identifier == Strings.Sd() && matchesType ? Strings.bQH() : matchesType ? Strings.bQg() : Strings.bQG();
            if (matchesType && type.Identifier != Strings.Sd())
            {
                // Tokens are taken from every sector label, filtered by prefix, de-duplicated and
                // sorted, so each tag yields one entry in a stable order.
                foreach (string tag in settings.Sectors
                    .Select(CachedDelegates.Instance.GetLabelOrDefault)
                    .SelectMany(CachedDelegates.Instance.SplitTokens)
                    .Where(CachedDelegates.Instance.StartsWithPrefix2)
                    .Distinct()
                    .OrderBy(CachedDelegates.Instance.Identity)
                    .ToList())
                {
                    // The threshold reads a variable named bQh() followed by the tag with its
                    // first bpI().Length characters removed. A value of 0.7 gives 1, 0.3 gives 0,
                    // and a missing variable gives 1.
                    settings.Entries.Add(new DisplayOptions
                    {
                        Title = tag,
                        Description = Strings.q(),
                        Footer = Strings.BpN(),
                        IsEnabled = true,
                        Threshold = (context.Variables.TryGetValue(string.Concat(Strings.bQh(), tag.Substring(Strings.bpI().Length)), out double flag) ? flag > 0.5 : true) ? 1 : 0
                    });
                }
                settings.Tags.Add(Strings.bQI());
            }
            if (matchesType)
            {
                settings.Tags.Add(Strings.bQi());
            }
            // When bon is already present, bQJ is added instead, even if a sector carries the
            // flag.
            if (settings.Sectors.Any(CachedDelegates.Instance.ContainsFlag) && !settings.Tags.Contains(Strings.bon()))
            {
                settings.Tags.Add(Strings.bon());
            }
            else
            {
                settings.Tags.Add(Strings.bQJ());
            }
            settings.Tags.Add(Strings.bQj());
            // The tolerances keep the exact bounds in range, so 50 and 600 pass. The value is
            // formatted with the invariant culture, while the bounds are formatted without a
            // provider.
            if (context.Value < 49.999999999 || context.Value > 600.000000001)
            {
                settings.Tags.Add(string.Concat(Strings.bQK(), context.Value.ToString(Strings.KP(), InvariantCulture), Strings.bQk(), 50d.ToString(Strings.i()), Strings.ca(), 600d.ToString(Strings.i()), Strings.bKh()));
                return;
            }
        }
        else
        {
            // The suffix is bQM for type bPl, bQl for type Sd, and bQL otherwise.
            settings.DefaultCode += type.Identifier == Strings.bPl() ? Strings.bQM() : type.Identifier == Strings.Sd() ? Strings.bQl() : Strings.bQL();
            settings.Tags.Add(Strings.bQm());
            if (context.Value < 74.999999999 || context.Value > 150.000000001)
            {
                settings.Tags.Add(string.Concat(Strings.bQN(), context.Value.ToString(Strings.KP(), InvariantCulture), Strings.bQk(), 75d.ToString(Strings.i()), Strings.ca(), 150d.ToString(Strings.i()), Strings.bKh()));
            }
        }
    }

    /// <summary>
    /// Tests run in order and the first match wins, so a pipe text matching both bQo and bQP
    /// returns bPl. The other-class test needs bQO to match and tM not to match. Null is returned
    /// when nothing applies.
    /// </summary>
    private static string ClassifyText(string text)
    {
        bool isPipe = Regex.IsMatch(text, Strings.bQn());
        bool isOther = Regex.IsMatch(text, Strings.bQO()) && !Regex.IsMatch(text, Strings.tM());
        if (isPipe && Regex.IsMatch(text, Strings.bQo()))
        {
            return Strings.bPl();
        }
        if (isPipe && Regex.IsMatch(text, Strings.bQP()))
        {
            return Strings.bPk();
        }
        if (isPipe && Regex.IsMatch(text, Strings.bQp()))
        {
            return Strings.bPj();
        }
        if (isOther && Regex.IsMatch(text, Strings.bQP()))
        {
            return Strings.beO();
        }
        return null;
    }

    /// <summary>
    /// The match is written into info in place. A null info or a name with no component type leaves
    /// it unchanged. The pipe case is checked before the other case, and it returns at once.
    /// </summary>
    private static void ResolveMatch(string text, LabelInfo info)
    {
        if (info == null)
        {
            return;
        }
        ComponentType type = FindItemByName(info.Name);
        if (type == null)
        {
            return;
        }
        bool isPipe = Regex.IsMatch(text, Strings.bQn());
        bool isOther = Regex.IsMatch(text, Strings.bQO()) && !Regex.IsMatch(text, Strings.tM());
        if (isPipe && type.DefaultKeys.Contains(Strings.bou()))
        {
            info.Category = Strings.bou();
            info.Title = Strings.BYh();
            return;
        }
        if (isOther && type.DefaultKeys.Contains(Strings.boU()))
        {
            info.Category = Strings.boU();
            string[] options = type.GetOptions(Strings.boU());
            // The title is bPN only when the text matches bQQ and bPN is among the options.
            // Otherwise it is the first option, or null when there are none.
            info.Title = Regex.IsMatch(text, Strings.bQQ()) && options.Contains(Strings.bPN()) ? Strings.bPN() : options.FirstOrDefault();
        }
    }

    internal static bool IsStandardPart(EvaluationContext context)
    {
        // A null context gives false, and the source is compared ignoring case. This is the same
        // key that RegisterTemplates adds to DefaultKeys.
        return context != null && string.Equals(context.Source, Strings.bQq(), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsListedPart(EvaluationContext context)
    {
        return IsStandardPart(context) && DuctileSizeList.Contains(context.Name);
    }

    private static bool IsPrimaryPart(EvaluationContext context)
    {
        return IsStandardPart(context) && context.Type == Strings.bQR();
    }

    /// <summary>
    /// Upper bounds carry a 1e-9 tolerance, so 65 gives 4, 150 gives 8, 250 gives 12 and 400 gives
    /// 16. Zero and negative diameters give 4.
    /// </summary>
    public static int GetSizeLevel(double diameter)
    {
        if (diameter <= 65.000000001)
        {
            return 4;
        }
        if (diameter <= 200.000000001)
        {
            return 8;
        }
        if (diameter <= 300.000000001)
        {
            return 12;
        }
        return 16;
    }

    /// <summary>
    /// Ten symbols are returned in three eligibility groups: two standard, four
    /// eligible-not-excluded and four primary. Codes get the suffix itself, while names get BXH
    /// only when the suffix is non-empty.
    /// </summary>
    private static List<ColumnFormula> CreateOptions(string suffix = "", bool optional = false)
    {
        string nameSuffix = suffix.Length > 0 ? Strings.BXH() : Strings.q();
        Func<EvaluationContext, bool> standard = IsStandardPart;
        Func<EvaluationContext, bool> eligible = CachedDelegates.Instance.IsEligibleNotExcluded;
        Func<EvaluationContext, bool> primary = IsPrimaryPart;
        return new List<ColumnFormula>
        {
            CreateSymbol(Strings.bQr() + suffix, Strings.bDE() + nameSuffix + Strings.bQS(), 1.04, 14d, standard, Strings.bQs(), optional),
            CreateSymbol(Strings.bQT() + suffix, Strings.bDM() + nameSuffix + Strings.bDm(), 1d, 0d, standard, Strings.q(), optional),
            CreateSymbol(Strings.bQt() + suffix, Strings.bDG() + nameSuffix, 1.3, 50d, eligible, Strings.boY(), optional),
            CreateSymbol(Strings.bQU() + suffix, Strings.bDH() + nameSuffix, 0.15, 80d, eligible, Strings.boZ(), optional),
            CreateSymbol(Strings.bQu() + suffix, Strings.bQV() + nameSuffix, 1.36, 58d, eligible, Strings.bQv(), optional),
            CreateSymbol(Strings.bQW() + suffix, Strings.bQw() + nameSuffix, 0.08, 18d, eligible, Strings.q(), optional),
            CreateSymbol(Strings.bQX() + suffix, Strings.bQx() + nameSuffix, 1.1, 110d, primary, Strings.bQY(), optional),
            CreateSymbol(Strings.bQy() + suffix, Strings.bQZ() + nameSuffix, 0.04, 16d, primary, Strings.q(), optional),
            CreateSymbol(Strings.bQz() + suffix, Strings.bqA() + nameSuffix, 1.1, 30d, primary, Strings.q(), optional),
            CreateSymbol(Strings.bqa() + suffix, Strings.bqB() + nameSuffix, 0.35, 40d, primary, Strings.bqb(), optional)
        };
    }

    /// <summary>
    /// Level 1 filters out special values, level 2 returns a fixed list, and any other level
    /// returns every kind. The level-2 codes are the same codes CreateOptions gives to its eligible
    /// symbols (bQU, bQW) or primary symbols (bQy).
    /// </summary>
    private static string[] SelectKinds(EvaluationContext context, int level)
    {
        bool isPrimary = IsPrimaryPart(context);
        string[] kinds = isPrimary ? AlternateKinds : StandardKinds;
        if (level == 1)
        {
            return kinds.Where(CachedDelegates.Instance.IsNotSpecialValue).ToArray();
        }
        if (level == 2)
        {
            if (!isPrimary)
            {
                return new[] { Strings.bQU(), Strings.bQW() };
            }
            return new[] { Strings.bQy() };
        }
        return kinds;
    }

    private static void RegisterTemplates(List<ComponentType> types)
    {
        CodeEntries scope;
        // Types refers to the caller's list, so the added types and the key changes below are
        // visible to the caller.
        scope.Types = types;
        scope.Types.Add(new ComponentType
        {
            Identifier = Strings.bqC(),
            Title = Strings.bqc(),
            Group = Strings.BUX(),
            Summary = Strings.Sh(),
            Unit = Strings.ys(),
            DefaultKeys = new[] { Strings.bQq() },
            DefaultValue = Strings.bqD(),
            DefaultOptions = DefaultValues
        });
        scope.Types.Add(new ComponentType
        {
            Identifier = Strings.bqd(),
            Title = Strings.bqE(),
            Group = Strings.BUX(),
            Summary = Strings.Sh(),
            Unit = Strings.ys(),
            DefaultKeys = new[] { Strings.bQq() },
            DefaultValue = Strings.bqD(),
            DefaultOptions = DefaultValues
        });
        // Each listed code that exists gains the standard key once, with no duplicate if the key
        // is already there.
        foreach (string code in DuctileSizeList)
        {
            ComponentType type = FindEntryByCode(code, ref scope);
            if (type != null && !type.DefaultKeys.Contains(Strings.bQq()))
            {
                type.DefaultKeys = type.DefaultKeys.Concat(new[] { Strings.bQq() }).ToArray();
            }
        }
        // Each later call pairs a type found by code with its option columns and a label selector.
        // It also gets either a calculation delegate or a sheet builder. The series takes a name,
        // a factor and an offset, such as 0.75 and 15 for the first type.
        Func<string, double, double, ColumnFormula> buildSeries = CachedDelegates.Instance.BuildSeries;
        Func<IEnumerable<ColumnFormula>> targetEntries = CachedDelegates.Instance.GetTargetEntries;
        AttachBranches(FindEntryByCode(Strings.bDR(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqe(), 0.75, 15d) }), CachedDelegates.Instance.SelectLabelsOne, CachedDelegates.Instance.CalcOne90);
        AttachBranches(FindEntryByCode(Strings.bDs(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqe(), 0.9, 20d) }), CachedDelegates.Instance.SelectLabelsTwo, CachedDelegates.Instance.CalcTwo45);
        AttachBranches(FindEntryByCode(Strings.bDT(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqe(), 1d, 40d) }), CachedDelegates.Instance.SelectLabelsOneAlt, CachedDelegates.Instance.CalcOne90Alt);
        AttachBranches(FindEntryByCode(Strings.bDt(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqe(), 1.5, 40d) }), CachedDelegates.Instance.SelectLabelsTwoAlt, CachedDelegates.Instance.CalcTwo45Alt);
        AttachBranches(FindEntryByCode(Strings.bqC(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqe(), 2d, 40d) }), CachedDelegates.Instance.SelectLabelsTwoBeta, CachedDelegates.Instance.CalcTwo22);
        AttachBranches(FindEntryByCode(Strings.bqd(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqe(), 3d, 40d) }), CachedDelegates.Instance.SelectLabelsTwoGamma, CachedDelegates.Instance.CalcTwo11);
        AttachBranches(FindEntryByCode(Strings.ZL(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqF(), 0.8, 35d) }), CachedDelegates.Instance.SelectLabelsZero, CachedDelegates.Instance.CalcZeroByLimit);
        AttachBranches(FindEntryByCode(Strings.rW(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { buildSeries(Strings.bqF(), 0.8, 35d) }), CachedDelegates.Instance.SelectLabelsZeroAlt, CachedDelegates.Instance.CalcZeroByLimitAlt);
        // The types bet and beU take their columns from targetEntries instead of CreateOptions.
        AttachBranches(FindEntryByCode(Strings.bet(), ref scope), targetEntries().Concat(new[] { buildSeries(Strings.bqF(), 0.8, 35d) }), CachedDelegates.Instance.SelectLabelsZeroWrapped, CachedDelegates.Instance.CalcZeroByLimitWide);
        AttachBranches(FindEntryByCode(Strings.Sd(), ref scope), CreateOptions(Strings.q(), false), CachedDelegates.Instance.SelectLabelsZeroBeta, BuildOpenSheet);
        AttachBranches(FindEntryByCode(Strings.beU(), ref scope), targetEntries(), CachedDelegates.Instance.SelectLabelsZeroWrappedAlt, BuildDualSheet);
        AttachBranches(FindEntryByCode(Strings.ZO(), ref scope), CreateOptions(Strings.q(), false).Concat(new[] { CreateSymbol(Strings.bqf(), Strings.bns(), 0.1, 8d, CachedDelegates.Instance.IsEligibleAndNotExcluded, Strings.q(), false) }), CachedDelegates.Instance.SelectLabelsWithExtra, BuildCapSheet);
    }
}
