/*
 * Registers chart component templates and turns an evaluation context into chart geometry.
 * AddTemplates appends six ComponentType entries to the caller's list, each with option providers,
 * a formula list and a Resolver delegate. Four of them take their formula list from BuildCurves.
 * ParseLabelValues reads category, code and scale bounds out of free text, checked against a
 * template's DefaultKeys, EmptyOptions, Unit and Hint. BuildDiagram2 stacks base, body, void inner
 * and cap sectors along z. It then adds one marker along +x and one marker per angle from
 * GetAngles, each drawn by AddAngleMarker as a solid sector, a void twin and an end-point series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Geometry;

namespace Charting;

internal static partial class ShapeBuilder2 {
  /// <summary>
  /// Appends to the given list without clearing it, so entries already there stay ahead of these
  /// six. Each template's Resolver captures nothing but the context it is later handed.
  /// </summary>
  static void AddTemplates(List<ComponentType> templates) {
    // firstTarget through sixthTarget all refer to the same list as templates, so every Add lands
    // in that one list in source order.
    List<ComponentType> firstTarget = templates;
    ComponentType template = new ComponentType();
    template.Identifier = Resources.Strings.bAT();
    template.Title = Resources.Strings.zc();
    template.Group = Resources.Strings.BUv();
    template.Summary = Resources.Strings.q();
    template.Unit = Resources.Strings.BOY();
    template.Formula = Resources.Strings.aUI();
    template.DefaultOptions = new string[0];
    template.DefaultValue = Resources.Strings.CgV();
    // These three codes are the ones GetAngles keys on, so a context whose Code is one of them
    // gets 3, 5 or 7 angle markers.
    template.EmptyOptions = new[] { Resources.Strings.Cgv(), Resources.Strings.CgW(), Resources.Strings.bkM() };
    template.Category = Resources.Strings.NR();
    template.Hint = Resources.Strings.Cgw();
    // Default options come from the context's column keys, while the offered options come from a
    // separate cached delegate.
    template.DefaultOptionsProvider = ((EvaluationContext context) => GetColumnKeys(context));
    template.OptionsProvider = ((EvaluationContext context) => CachedDelegates.Instance.TagsOf50(context));
    template.Items.Add(CreateColumn(Resources.Strings.bAw(), Resources.Strings.bCd(), CachedDelegates.Instance.FeeOf51, CachedDelegates.Instance.RateOf52, Resources.Strings.q()));
    template.Items.Add(CreateSeries(Resources.Strings.BNP(), Resources.Strings.CgX(), CachedDelegates.Instance.RateOf53, Resources.Strings.q()));
    template.Items.Add(CreateSeries(Resources.Strings.BNp(), Resources.Strings.CgA(), CachedDelegates.Instance.RateOf54, Resources.Strings.q()));
    // The bAt series is the only item here wrapped by MarkFlagged.
    template.Items.Add(MarkFlagged(CreateSeries(Resources.Strings.bAt(), Resources.Strings.Cgx(), CachedDelegates.Instance.RateOf55, Resources.Strings.CgY())));
    template.Items.Add(CreateColumn(Resources.Strings.bbs(), Resources.Strings.bbT(), CachedDelegates.Instance.FeeOf56, CachedDelegates.Instance.RateOf57, Resources.Strings.q()));
    template.Items.Add(CreateColumn(Resources.Strings.bbV(), Resources.Strings.Cgy(), CachedDelegates.Instance.FeeOf58, CachedDelegates.Instance.RateOf59, Resources.Strings.q()));
    template.Items.Add(CreateSeries(Resources.Strings.bCl(), Resources.Strings.CgZ(), CachedDelegates.Instance.RateOf60, Resources.Strings.Cgz()));
    // The first template resolves through BuildSecondaryFigure; its identifier bAT is also what
    // BuildDiagram2 tests to set isPrimary.
    template.Resolver = ((EvaluationContext context) => BuildSecondaryFigure(context));
    firstTarget.Add(template);
    List<ComponentType> secondTarget = templates;
    ComponentType secondTemplate = new ComponentType();
    secondTemplate.Identifier = Resources.Strings.CCn();
    secondTemplate.Title = Resources.Strings.CHA();
    secondTemplate.Group = Resources.Strings.BUv();
    secondTemplate.Summary = Resources.Strings.q();
    secondTemplate.Unit = Resources.Strings.BOY();
    secondTemplate.Formula = Resources.Strings.aUI();
    secondTemplate.DefaultOptions = new string[0];
    // ParseLabelValues only keeps a category found in DefaultKeys, so this tag set limits which
    // categories this template can report.
    secondTemplate.DefaultKeys = primaryTags;
    secondTemplate.DefaultValue = Resources.Strings.CgV();
    secondTemplate.Hint = Resources.Strings.CHa();
    secondTemplate.DefaultOptionsProvider = ((EvaluationContext context) => GetColumnKeys(context));
    secondTemplate.OptionsProvider = ((EvaluationContext context) => CachedDelegates.Instance.TagsOf61(context));
    // A non-null first curve with includeExtra true yields eleven formulas: bAw, BNP, bAt, the
    // seven shared ones and the extra CHo column.
    secondTemplate.Items = BuildCurves(CachedDelegates.Instance.RateOf62, CachedDelegates.Instance.RateOf63, CachedDelegates.Instance.RateOf64, CachedDelegates.Instance.RateOf65, CachedDelegates.Instance.RateOf66, CachedDelegates.Instance.FeeOf67, CachedDelegates.Instance.FeeOf68, true);
    secondTemplate.Resolver = ((EvaluationContext context) => CachedDelegates.Instance.PlanOf69(context));
    secondTarget.Add(secondTemplate);
    List<ComponentType> thirdTarget = templates;
    template = new ComponentType();
    template.Identifier = Resources.Strings.CCO();
    template.Title = Resources.Strings.CHB();
    template.Group = Resources.Strings.BUv();
    template.Summary = Resources.Strings.q();
    template.Unit = Resources.Strings.BOY();
    template.Formula = Resources.Strings.aUI();
    template.DefaultOptions = new string[0];
    template.DefaultKeys = primaryTags;
    template.DefaultValue = Resources.Strings.CgV();
    // Of these codes, Cgv gives three angles in GetAngles, while CHb falls through to the single
    // 180 degree angle.
    template.EmptyOptions = new[] { Resources.Strings.CHb(), Resources.Strings.Cgv() };
    template.Category = Resources.Strings.NR();
    template.Hint = Resources.Strings.Cgw();
    template.DefaultOptionsProvider = ((EvaluationContext context) => GetColumnKeys(context));
    template.OptionsProvider = ((EvaluationContext context) => CachedDelegates.Instance.TagsOf70(context));
    // Same shape as the second template but with includeExtra false, so ten formulas and no CHo
    // column.
    template.Items = BuildCurves(CachedDelegates.Instance.RateOf71, CachedDelegates.Instance.RateOf72, CachedDelegates.Instance.RateOf73, CachedDelegates.Instance.RateOf74, CachedDelegates.Instance.RateOf75, CachedDelegates.Instance.FeeOf76, CachedDelegates.Instance.FeeOf77, false);
    template.Resolver = ((EvaluationContext context) => CachedDelegates.Instance.PlanOf78(context));
    thirdTarget.Add(template);
    List<ComponentType> fourthTarget = templates;
    template = new ComponentType();
    template.Identifier = Resources.Strings.CCo();
    template.Title = Resources.Strings.CHC();
    template.Group = Resources.Strings.BUv();
    template.Summary = Resources.Strings.q();
    template.Unit = Resources.Strings.BOz();
    template.Formula = Resources.Strings.auS();
    template.DefaultOptions = new string[0];
    template.DefaultKeys = secondaryTags;
    template.EmptyOptions = new[] { Resources.Strings.CHb(), Resources.Strings.Cgv() };
    template.Category = Resources.Strings.NR();
    template.Hint = Resources.Strings.Cgw();
    template.DefaultOptionsProvider = ((EvaluationContext context) => GetColumnKeys(context));
    template.OptionsProvider = ((EvaluationContext context) => CachedDelegates.Instance.TagsOf79(context));
    // Null first and primary curves send BuildCurves down its else branch, giving eight formulas:
    // a single BNP series driven by the alternate curve, then the seven shared ones, with no bAw
    // or bAt items.
    template.Items = BuildCurves(null, null, CachedDelegates.Instance.RateOf80, CachedDelegates.Instance.RateOf81, CachedDelegates.Instance.RateOf82, CachedDelegates.Instance.FeeOf83, CachedDelegates.Instance.FeeOf84, false);
    // The fourth and fifth templates share BuildSection as their resolver and secondaryTags as
    // default keys.
    template.Resolver = ((EvaluationContext context) => BuildSection(context));
    fourthTarget.Add(template);
    List<ComponentType> fifthTarget = templates;
    ComponentType fifthTemplate = new ComponentType();
    fifthTemplate.Identifier = Resources.Strings.bAu();
    fifthTemplate.Title = Resources.Strings.CHc();
    fifthTemplate.Group = Resources.Strings.BUv();
    fifthTemplate.Summary = Resources.Strings.q();
    fifthTemplate.Unit = Resources.Strings.BOz();
    fifthTemplate.Formula = Resources.Strings.auS();
    fifthTemplate.DefaultOptions = new string[0];
    fifthTemplate.DefaultKeys = secondaryTags;
    fifthTemplate.Hint = Resources.Strings.CHa();
    fifthTemplate.DefaultOptionsProvider = ((EvaluationContext context) => GetColumnKeys(context));
    fifthTemplate.OptionsProvider = ((EvaluationContext context) => CachedDelegates.Instance.TagsOf85(context));
    fifthTemplate.Items = BuildCurves(null, null, CachedDelegates.Instance.RateOf86, CachedDelegates.Instance.RateOf87, CachedDelegates.Instance.RateOf88, CachedDelegates.Instance.FeeOf89, CachedDelegates.Instance.FeeOf90, false);
    fifthTemplate.Resolver = ((EvaluationContext context) => BuildSection(context));
    fifthTarget.Add(fifthTemplate);
    // This must run after the fifth template is added, because FindTemplate uses First, which
    // throws when no template matches. The added column brings that template to nine formulas.
    FindTemplate(templates, Resources.Strings.bAu()).Items.Add(CreateColumn(Resources.Strings.CHD(), Resources.Strings.CHd(), CachedDelegates.Instance.FeeOf91, CachedDelegates.Instance.RateOf92, Resources.Strings.CHE()));
    List<ComponentType> sixthTarget = templates;
    template = new ComponentType();
    template.Identifier = Resources.Strings.zD();
    template.Title = Resources.Strings.zd();
    template.Group = Resources.Strings.BUv();
    template.Summary = Resources.Strings.q();
    template.Unit = Resources.Strings.BOz();
    template.Formula = Resources.Strings.auS();
    template.DefaultOptions = new string[0];
    template.DefaultValue = Resources.Strings.Kn();
    template.EmptyOptions = new[] { Resources.Strings.CHe(), Resources.Strings.bie() };
    template.Category = Resources.Strings.agm();
    // Unlike the other five templates, default options here come from a cached delegate rather
    // than GetColumnKeys.
    template.DefaultOptionsProvider = ((EvaluationContext context) => CachedDelegates.Instance.TagsOf93(context));
    template.OptionsProvider = ((EvaluationContext context) => CachedDelegates.Instance.TagsOf94(context));
    // These two items are built directly so they can carry a Condition, which CreateSeries and
    // CreateColumn do not set.
    template.Items.Add(new ColumnFormula { Id = Resources.Strings.BNQ(), Template = Resources.Strings.CHF(), Transform = CachedDelegates.Instance.RateOf95, Condition = CachedDelegates.Instance.QualifiesOf96 });
    template.Items.Add(new ColumnFormula { Id = Resources.Strings.bAw(), Template = Resources.Strings.CHf(), Transform = CachedDelegates.Instance.RateOf97, Condition = CachedDelegates.Instance.QualifiesOf98 });
    template.Items.Add(CreateSeries(Resources.Strings.BNP(), Resources.Strings.CHG(), CachedDelegates.Instance.RateOf99, Resources.Strings.CHg()));
    template.Items.Add(CreateSeries(Resources.Strings.BNp(), Resources.Strings.CgA(), CachedDelegates.Instance.RateOf100, Resources.Strings.q()));
    template.Items.Add(CreateSeries(Resources.Strings.bCl(), Resources.Strings.CHH(), CachedDelegates.Instance.RateOf101, Resources.Strings.q()));
    // The sixth template resolves through BuildMainFigure.
    template.Resolver = ((EvaluationContext context) => BuildMainFigure(context));
    sixthTarget.Add(template);
  }

  /// <summary>
  /// Returns false for null. Otherwise a template is excluded when either its Unit is in
  /// excludedCodes or its Identifier is in excludedKeys.
  /// </summary>
  internal static bool IsExcluded(ComponentType type) {
    return type != null && (excludedCodes.Contains(type.Unit) || excludedKeys.Contains(type.Identifier));
  }

  /// <summary>
  /// A match on the first pattern vetoes every alias and returns null. Otherwise AliasPatterns is
  /// walked in order and the first family whose regex matches and whose item FindItemByName can
  /// find is returned, so earlier entries win over later ones. Regex.IsMatch throws on null text.
  /// </summary>
  static string ResolveAlias(string text) {
    if (Regex.IsMatch(text, Resources.Strings.CfJ())) {
      return null;
    }
    foreach ((string family, string pattern) in AliasPatterns) {
      string name = family;
      string regex = pattern;
      if (Regex.IsMatch(text, regex) && FindItemByName(name) != null) {
        return name;
      }
    }
    return null;
  }

  /// <summary>
  /// Resets the title, category and both scales on info before filling it. Fields that find no
  /// match are left null or default rather than keeping earlier values.
  /// </summary>
  static void ParseLabelValues(string text, ComponentType template, LabelInfo info) {
    TextMatcher matcher = new TextMatcher();
    matcher.Text = text;
    info.Title = null;
    info.Category = null;
    info.MinScale = default;
    info.MaxScale = default;
    // The three keyword groups are tried in order and the first hit wins. The third group also
    // needs yx among the template's DefaultKeys.
    if (matcher.Text.Contains(Resources.Strings.Cgu()) || matcher.Text.Contains(Resources.Strings.CHh()) || matcher.Text.Contains(Resources.Strings.CHI())) {
      info.Category = Resources.Strings.Cgu();
    } else if (matcher.Text.Contains(Resources.Strings.bhz()) || matcher.Text.Contains(Resources.Strings.CHi()) || matcher.Text.Contains(Resources.Strings.CHJ())) {
      info.Category = Resources.Strings.bhz();
    } else if (matcher.Text.Contains(Resources.Strings.CHj()) && template.DefaultKeys.Contains(Resources.Strings.yx())) {
      info.Category = Resources.Strings.yx();
    }
    // A category absent from this template's DefaultKeys is discarded.
    if (info.Category != null && !template.DefaultKeys.Contains(info.Category)) {
      info.Category = null;
    }
    if (info.Category == Resources.Strings.yx()) {
      info.Category = null;
    }
    // Code is the first EmptyOptions entry the matcher accepts, so the array's order settles ties.
    // The StartsWith2 pass is tried only when that finds nothing and the CHK regex matched the
    // text.
    info.Code = template.EmptyOptions.FirstOrDefault(matcher.Contains2);
    matcher.FirstMatch = new Regex(Resources.Strings.CHK()).Match(matcher.Text);
    if (info.Code == null && matcher.FirstMatch.Success) {
      info.Code = template.EmptyOptions.FirstOrDefault(matcher.StartsWith2);
    }

    // All Cfr matches are collected. A LastMatch is looked for only when there are at least two,
    // so a single number never sets it.
    List<Match> matches = new Regex(Resources.Strings.Cfr()).Matches(matcher.Text).Cast<Match>().ToList();
    matcher.Pattern = template.Unit == Resources.Strings.BOt() || template.Unit == Resources.Strings.BOV() ? Resources.Strings.CHL() : Resources.Strings.CHk();
    matcher.LastMatch = matches.Count >= 2 ? matches.FirstOrDefault(matcher.MatchesPattern) : null;
    // Group 1 of the first match IsOtherMatch accepts becomes MinScale. Parsing is
    // invariant-culture, so a dot is the decimal mark, and double.Parse throws FormatException on
    // a non-numeric group.
    Match minMatch = matches.FirstOrDefault(matcher.IsOtherMatch);
    if (minMatch != null) {
      info.MinScale = double.Parse(minMatch.Groups[1].Value, InvariantCulture);
    }
    // MaxScale is only derived for templates with a non-empty Hint. The fallback regex is used
    // only when LastMatch left MaxScale unset.
    if (template.Hint.Length > 0) {
      if (matcher.LastMatch != null) {
        info.MaxScale = double.Parse(matcher.LastMatch.Groups[1].Value, InvariantCulture);
      }
      Match fallback = matcher.Pattern == Resources.Strings.CHL() ? new Regex(Resources.Strings.CHM()).Match(matcher.Text) : new Regex(Resources.Strings.CHl()).Match(matcher.Text);
      if (!info.MaxScale.HasValue && fallback.Success) {
        info.MaxScale = double.Parse(fallback.Groups[1].Value, InvariantCulture);
      }
    }
  }

  /// <summary>
  /// Returns the earliest matching template. First throws InvalidOperationException when none
  /// matches.
  /// </summary>
  static ComponentType FindTemplate(List<ComponentType> templates, string name) {
    NameMatcher2 matcher = new NameMatcher2();
    matcher.Name = name;
    return templates.First(matcher.Matches);
  }

  /// <summary>
  /// Selector2 holds the primary and alternate curves and values so the BNP, bbs and bbV formulas
  /// can use them through its instance methods. Item order is fixed: optional bAw/BNP/bAt or a lone
  /// BNP, then BNQ, bbF, BNp, bCn, bbs, bbV, bCl and the optional CHo.
  /// </summary>
  static List<ColumnFormula> BuildCurves(Func<double, double> firstCurve, Func<double, double> primary, Func<double, double> secondCurve, Func<double, double> thirdCurve, Func<double, double> alternate, Func<EvaluationContext, double> primaryValue, Func<EvaluationContext, double> alternateValue, bool includeExtra) {
    Selector2 selector = new Selector2();
    selector.Primary = primary;
    selector.Alternate = alternate;
    selector.PrimaryValue = primaryValue;
    selector.AlternateValue = alternateValue;
    List<ColumnFormula> formulas = new List<ColumnFormula>();
    if (firstCurve != null) {
      formulas.Add(WithCustomFilter(CreateSeries(Resources.Strings.bAw(), Resources.Strings.bCd(), firstCurve, Resources.Strings.q())));
      // This BNP item takes both its Transform and its Evaluator from the selector rather than
      // from one curve.
      formulas.Add(new ColumnFormula {
        Id = Resources.Strings.BNP(),
        Template = Resources.Strings.CgX(),
        Transform = selector.Apply,
        Evaluator = selector.Evaluate,
      });
      formulas.Add(WithCustomFilter(MarkFlagged(CreateSeries(Resources.Strings.bAt(), Resources.Strings.bAU(), CachedDelegates.Instance.RateOf102, Resources.Strings.CgY()))));
    } else {
      // Without a first curve, BNP becomes a plain series over the alternate curve alone.
      formulas.Add(CreateSeries(Resources.Strings.BNP(), Resources.Strings.CgX(), selector.Alternate, Resources.Strings.q()));
    }
    formulas.Add(WithKindFilter(CreateSeries(Resources.Strings.BNQ(), Resources.Strings.CHm(), secondCurve, Resources.Strings.CHN())));
    formulas.Add(WithKindFilter(CreateSeries(Resources.Strings.bbF(), Resources.Strings.CHn(), thirdCurve, Resources.Strings.CHO())));
    formulas.Add(new ColumnFormula {
      Id = Resources.Strings.BNp(),
      Template = Resources.Strings.CgA(),
      Transform = CachedDelegates.Instance.RateOf103,
      Evaluator = CachedDelegates.Instance.FeeOf104,
    });
    formulas.Add(WithKindFilter(CreateSeries(Resources.Strings.bCn(), Resources.Strings.bns(), CachedDelegates.Instance.RateOf105, Resources.Strings.q())));
    // The bbs and bbV values set here are read back as elevations: bbs by BuildDiagram2's
    // horizontal marker and bbV by AddAngleMarkers.
    formulas.Add(CreateColumn(Resources.Strings.bbs(), Resources.Strings.bbT(), selector.PrimaryValue, new Func<double, double>(selector.PrimaryAt), Resources.Strings.q()));
    formulas.Add(CreateColumn(Resources.Strings.bbV(), Resources.Strings.Cgy(), selector.AlternateValue, new Func<double, double>(selector.AlternateAt), Resources.Strings.q()));
    formulas.Add(CreateSeries(Resources.Strings.bCl(), Resources.Strings.CgZ(), CachedDelegates.Instance.RateOf106, Resources.Strings.Cgz()));
    if (includeExtra) {
      formulas.Add(CreateColumn(Resources.Strings.CHo(), Resources.Strings.CHP(), CachedDelegates.Instance.FeeOf107, CachedDelegates.Instance.RateOf108, Resources.Strings.CHp()));
    }
    return formulas;
  }

  /// <summary>
  /// IsSpecialKind picks both the key and the text of the localized entry. The added color's hex
  /// value depends only on whether the label starts with bnc.
  /// </summary>
  static void AddLabel(ChartSettings settings, EvaluationContext context, string label) {
    AddLocalizedEntry(settings, IsSpecialKind(context) ? Resources.Strings.CHQ() : Resources.Strings.Kn(), IsSpecialKind(context) ? Resources.Strings.CHR() : Resources.Strings.CHq(), false, context);
    settings.Colors.Add(new HexColor {
      Name = Resources.Strings.aIM(),
      DisplayName = label,
      HexValue = label.StartsWith(Resources.Strings.bnc()) ? Resources.Strings.bIB() : Resources.Strings.CHr(),
      LineWidth = 30,
    });
  }

  /// <summary>
  /// Angles are in degrees and always include 180. Each longer list adds a pair mirrored about it:
  /// Cgv adds 90/270, CgW also adds 135/225, and bkM also adds 45/315. Any other code gives only
  /// 180. Each call returns a new array.
  /// </summary>
  static double[] GetAngles(EvaluationContext context) {
    var code = context.Code;
    if (code == Resources.Strings.Cgv()) {
      return [180.0, 90.0, 270.0];
    } else if (code == Resources.Strings.CgW()) {
      return [180.0, 135.0, 225.0, 90.0, 270.0];
    } else if (code == Resources.Strings.bkM()) {
      return [180.0, 135.0, 225.0, 90.0, 270.0, 45.0, 315.0];
    } else {
      return [180.0];
    }
  }

  static void AddAngleMarker(ChartSettings settings, string sectorName, string sectorTitle, string seriesName, string seriesTitle, Vector3 direction, Quantity start, Quantity end, double elevation, double size, bool filled) {
    Vector3 offset = new Vector3(0.0, 0.0, elevation);
    // The solid sector sits at direction * start, lifted by elevation, with length end - start.
    // Direction (0,1,0), start 10, end 30 and elevation 5 give origin (0,10,5) and length 20.
    SectorConfig sector = CreateShape(sectorName, sectorTitle, Resources.Strings.BnL(), Resources.Strings.bai(), ToDoubleArray(direction * start.Value + offset), ComputeAngle(direction), [new(Resources.Strings.BNo(), ComputeAdjusted(size)),new(Resources.Strings.BNP(), (end - start).Value),]);
    ResultWriter.SetRangeValues(sector, start, end);
    settings.Sectors.Add(sector);
    // The void twin starts one unit inward and runs 0.01 past the end. Its length is (end -
    // start) + 1.01 and its range is start - 1 to end + 0.01, so start 10 and end 30 give a range
    // of 9 to 30.01. It takes the raw size, while the solid sector uses ComputeAdjusted(size).
    SectorConfig hiddenSector = MarkAsVoid(CreateShape(sectorName + Resources.Strings.bdR(), sectorTitle + Resources.Strings.brp(), Resources.Strings.BnL(), Resources.Strings.q(), ToDoubleArray(direction * (start.Value - 1.0) + offset), ComputeAngle(direction), [new(Resources.Strings.BNo(), size),new(Resources.Strings.BNP(), (end - start).Value + 1.01),]));
    ResultWriter.SetRangeValues(hiddenSector, start - 1.0, end + 0.01);
    settings.Sectors.Add(hiddenSector);
    // The series marker sits at the far end, direction * end lifted by elevation, and uses end as
    // its value.
    SeriesConfig series = CreateMarker(seriesName, seriesTitle, direction * end.Value + offset, direction, end);
    // AddAngleMarkers passes true here, while BuildDiagram2's horizontal marker passes false.
    series.IsFilled = filled;
    settings.Series.Add(series);
  }

  /// <summary>
  /// Elevation comes from the bbV variable and size from ResolveAmount, and both are shared by
  /// every angle. faixa supplies each direction's start and end.
  /// </summary>
  static void AddAngleMarkers(ChartSettings settings, EvaluationContext context, Func<Vector3, (Quantity, Quantity)> faixa) {
    double elevation = context.GetVariable(Resources.Strings.bbV());
    double size = ResolveAmount(context);
    double[] angles = GetAngles(context);
    for (int index = 0; index < angles.Length; index++) {
      double radians = angles[index] * Math.PI / 180.0;
      // Rounding to nine digits removes floating residue, so 90 degrees gives (0,1,0) instead of a
      // cosine near 6.1e-17, and 180 gives (-1,0,0).
      Vector3 direction = new Vector3(Math.Round(Math.Cos(radians), 9), Math.Round(Math.Sin(radians), 9), 0.0);
      (Quantity start, Quantity end) = faixa(direction);
      // Names are numbered from 1, so the marker at index 0 gets the suffix "1". All angle markers
      // share the aVe series title.
      AddAngleMarker(settings, Resources.Strings.bhX() + (index + 1).ToString(), Resources.Strings.Baa() + (index + 1).ToString(), Resources.Strings.hr() + (index + 1).ToString(), Resources.Strings.aVe(), direction, start, end, elevation, size, true);
    }
  }

  /// <summary>
  /// isPrimary holds when the context is named bAT, and it switches the label, the body and cap
  /// titles, and the cap's extra tag.
  /// </summary>
  static ChartSettings BuildDiagram2(EvaluationContext context) {
    SymmetricBand band = new SymmetricBand();
    ChartSettings settings = new ChartSettings();
    bool isPrimary = context.Name == Resources.Strings.bAT();
    AddLabel(settings, context, isPrimary ? Resources.Strings.bNX() : Resources.Strings.bfg());
    Quantity width = ReadValue(context, Resources.Strings.bAw());
    Quantity baseHeight = ReadValue(context, Resources.Strings.BNP());
    band.LowerWidth = ReadValue(context, Resources.Strings.BNp());
    Quantity bodyHeight = ReadValue(context, Resources.Strings.bAt());
    band.UpperWidth = ReadValue(context, Resources.Strings.bCl());
    // The band is centred on half the width, so width 40 gives a center of 20.
    band.Center = width / 2.0;
    // Base 10 and body 30 give top 40. The body sector starts at z 10 and the cap at z 40.
    Quantity top = baseHeight + bodyHeight;
    SectorConfig baseSector = CreateShape(Resources.Strings.bai(), Resources.Strings.bBX(), Resources.Strings.BnL(), Resources.Strings.bai(), new[] {
        0.0,
        0.0,
        0.0,
      }, null, [new(Resources.Strings.BNo(), width.Value),new(Resources.Strings.BNP(), baseHeight.Value),]);
    ResultWriter.SetRangeValues(baseSector, 0.0, baseHeight);
    ResultWriter.SetLabel(baseSector, width);
    settings.Sectors.Add(baseSector);
    SectorConfig bodySector = CreateShape(Resources.Strings.bhO(), isPrimary ? Resources.Strings.bnH() : Resources.Strings.CgC(), Resources.Strings.BnL(), Resources.Strings.bai(), new[] {
        0.0,
        0.0,
        baseHeight.Value,
      }, null, [new(Resources.Strings.BNo(), width.Value),new(Resources.Strings.BNP(), bodyHeight.Value),]);
    ResultWriter.SetRangeValues(bodySector, baseHeight, top);
    ResultWriter.SetLabel(bodySector, width);
    settings.Sectors.Add(bodySector);
    // Width 40 with lower width 5 gives inner width 30. This void sector starts at z 5 and rises
    // to top + 0.01, a height of 35.01.
    Quantity innerWidth = width - band.LowerWidth * 2.0;
    SectorConfig innerSector = MarkAsVoid(CreateShape(Resources.Strings.bhr(), Resources.Strings.bhS(), Resources.Strings.BnL(), Resources.Strings.q(), new[] {
        0.0,
        0.0,
        band.LowerWidth.Value,
      }, null, [new(Resources.Strings.BNo(), innerWidth.Value),new(Resources.Strings.BNP(), (top - band.LowerWidth + 0.01).Value),]));
    ResultWriter.SetRangeValues(innerSector, band.LowerWidth, top + 0.01);
    ResultWriter.SetLabel(innerSector, innerWidth);
    settings.Sectors.Add(innerSector);
    // The cap is at least 5 tall, rounded to a tenth: Value 10 gives 4.6 and so 5, Value 35 gives
    // 6.1, and Value 50 gives 7.0. The 5 floor applies up to Value 16.7.
    double capHeight = RoundToTenth(Math.Max(5.0, 0.06 * context.Value + 4.0));
    SectorConfig capSector = CreateShape(Resources.Strings.aIM(), isPrimary ? Resources.Strings.bnc() : Resources.Strings.bfg(), Resources.Strings.BnL(), Resources.Strings.aIM(), new[] {
        0.0,
        0.0,
        top.Value,
      }, null, new(string, double)[] {
        new(Resources.Strings.BNo(), width.Value),
        new(Resources.Strings.BNP(), capHeight),
      });
    ResultWriter.SetRangeValues(capSector, top, top + capHeight);
    ResultWriter.SetLabel(capSector, width);
    capSector.Extras[Resources.Strings.BVI()] = isPrimary ? Resources.Strings.bbD() : Resources.Strings.Cgc();
    settings.Sectors.Add(capSector);
    Func<Vector3, (Quantity, Quantity)> bandFunction;
    // Only the context named CCn gets an edge line. Value 100 gives span 400, so the fourth
    // argument is 200 - 7 - 88 = 105 and the fifth is 248.
    if (context.Name == Resources.Strings.CCn()) {
      double span = 3.0 * context.Value + 100.0;
      AddEdgeLine(settings, context, baseHeight, 0.5 * span - (0.04 * context.Value + 3.0) - 0.22 * span, 0.62 * span);
    }
    bandFunction = band.ComputeBand;
    // The horizontal marker runs along +x from Center - LowerWidth to Center + UpperWidth, so
    // center 20, lower 5 and upper 8 give 15 to 28. Its elevation is the bbs variable, its size is
    // context.Value, and it is drawn unfilled.
    AddAngleMarker(settings, Resources.Strings.Ty(), Resources.Strings.Hs(), Resources.Strings.bcq(), Resources.Strings.Ty(), new Vector3(1.0, 0.0, 0.0), band.Center - band.LowerWidth, band.Center + band.UpperWidth, context.GetVariable(Resources.Strings.bbs()), context.Value, false);
    // Angular markers take their start and end from band.ComputeBand for each direction, on top of
    // the horizontal marker added just before.
    AddAngleMarkers(settings, context, bandFunction);
    return settings;
  }
}
