/*
 * Registers pipe-like component types and rewires their column evaluators so that one sizing
 * reading per type drives the other dimensions. AddMainProfiles builds and inserts a new type,
 * then hands existing types to AddPipeSeries or AddSmallBore. Those methods store a Reading in
 * ProfilesByName and replace column Evaluators with methods of shared Cashflow, Adjustment,
 * Payoff, Spread or Hedge objects that capture the earlier curves. At evaluation time ApplyFlow
 * writes a reading into an EvaluationContext and re-evaluates derived columns, and PropagateSize
 * carries that reading from one context to another. WriteSegmentReport and BuildReport turn a
 * context into ChartSettings entries, BuildReport using BuildRingGrid for toothed ring outlines,
 * while SizeRoundPipe and SizeRectPipe solve shape dimensions from a capacity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Geometry;

namespace Charting {
  internal static partial class ShapeBuilder2 {
    /// <summary>
    /// bw wraps the caller's list bv itself, not a copy, so the Insert and every FindFirstNamedItem
    /// lookup here work on bv. The new type bx is configured like the existing types it joins, and
    /// cg is rebuilt last.
    /// </summary>
    private static void AddMainProfiles(List<ComponentType> bv) {
      var bw = new ItemSet {
        A = bv
      };
      // bx takes its columns from CreateProfileLayers followed by four CreateColumn entries. Its
      // Resolver is BuildReport, so reports for this type go through the ring and band layout
      // further down.
      var bx = new ComponentType {
        Identifier = Resources.Strings.bbQ(),
        Title = Resources.Strings.bbq(),
        Group = Resources.Strings.BUv(),
        Summary = Resources.Strings.q(),
        Unit = Resources.Strings.BoD(),
        Formula = Resources.Strings.asi(),
        Aliases = LabelOverrides2,
        DefaultOptions = new string[0],
        DefaultValue = Resources.Strings.bbR(),
        Hint = Resources.Strings.bbr(),
        OptionsProvider = CachedDelegates.Instance.GetTagSetAOfUnit,
        DefaultOptionsProvider = GetLayerNames,
        Items = CreateProfileLayers(CachedDelegates.Instance.ScaleVeryLarge, null, null, CachedDelegates.Instance.ScaleLarge, CachedDelegates.Instance.ScaleFine, null, CachedDelegates.Instance.ScaleFineAlt, Resources.Strings.bbS()).Concat(new ColumnFormula[] {
          CreateColumn(Resources.Strings.bbs(), Resources.Strings.bbT(), CachedDelegates.Instance.ComputeRangeWithBonus, CachedDelegates.Instance.ScaleMidRange, Resources.Strings.bbt()),
          CreateColumn(Resources.Strings.bbU(), Resources.Strings.bbu(), CachedDelegates.Instance.ComputeRangeWithBonusAlt, CachedDelegates.Instance.ScaleMidRangeAlt, Resources.Strings.q()),
          CreateColumn(Resources.Strings.bbV(), Resources.Strings.bbv(), CachedDelegates.Instance.ComputeDeficit, CachedDelegates.Instance.ScaleHighOffset, Resources.Strings.bbW()),
          CreateColumn(Resources.Strings.bbw(), Resources.Strings.bbX(), CachedDelegates.Instance.ComputeDeficitWithSpread, CachedDelegates.Instance.ScaleOffsetLow, Resources.Strings.bbx())
        }).ToList(),
        Resolver = BuildReport
      };
      // FindIndex returns -1 when no item matches PartIsKindB, so bx then lands at index 0;
      // otherwise it sits directly after the first match.
      bw.A.Insert(bw.A.FindIndex(CachedDelegates.Instance.PartIsKindB) + 1, bx);
      // Each call passes, in order: the type, the reading tag, the sample values, the default
      // magnitude, the deducted column id or null, the round sizer, the rectangular sizer and the
      // upper flag. Each default here is one of its own samples, such as 1000 in this first list.
      // Every type is looked up by name, except bx, which is passed directly.
      AddPipeSeries(FindFirstNamedItem(Resources.Strings.bbY(), ref bw), Resources.Strings.bby(), new double[] {250, 310, 500, 750, 1000, 1500, 2000, 3000, 5000, 10000}, 1000, null, CachedDelegates.Instance.ShapeProfileA, CachedDelegates.Instance.ShapeProfileB, false);
      AddPipeSeries(FindFirstNamedItem(Resources.Strings.aTI(), ref bw), Resources.Strings.bby(), new double[] {5000, 7500, 10000, 15000, 20000, 30000, 50000}, 10000, null, null, CachedDelegates.Instance.ShapeProfileC, false);
      AddPipeSeries(FindFirstNamedItem(Resources.Strings.bbZ(), ref bw), Resources.Strings.bby(), new double[] {10000, 15000, 20000, 30000, 50000, 75000, 100000}, 20000, null, null, CachedDelegates.Instance.ShapeProfileD, true);
      AddPipeSeries(bx, Resources.Strings.bby(), new double[] {1000, 1500, 2000, 2800, 5000, 7500, 10000, 15000}, 5000, null, CachedDelegates.Instance.ShapeProfileE, null, false);
      // The deducted column ids passed from here on match what MapCategory returns for these same
      // identifiers, so ComputeVolume later measures height from that column for these types.
      AddPipeSeries(FindFirstNamedItem(Resources.Strings.bbz(), ref bw), Resources.Strings.bCA(), new double[] {1000, 1500, 2000, 3000, 4000, 5000, 7500, 10000}, 2000, Resources.Strings.bbs(), CachedDelegates.Instance.ShapeProfileF, CachedDelegates.Instance.ShapeProfileG, false);
      AddPipeSeries(FindFirstNamedItem(Resources.Strings.bCa(), ref bw), Resources.Strings.bCA(), new double[] {1000, 1500, 2000, 3000, 4000, 5000, 7500}, 1500, Resources.Strings.bbs(), CachedDelegates.Instance.ShapeProfileH, CachedDelegates.Instance.ShapeProfileI, false);
      AddPipeSeries(FindFirstNamedItem(Resources.Strings.agq(), ref bw), Resources.Strings.bCA(), new double[] {2000, 3000, 4000, 5000, 7500, 10000}, 3000, Resources.Strings.bbV(), CachedDelegates.Instance.ShapeProfileJ, null, false);
      AddPipeSeries(FindFirstNamedItem(Resources.Strings.bCB(), ref bw), Resources.Strings.bCA(), new double[] {500, 1000, 1500, 2000, 3000, 5000}, 1000, Resources.Strings.bbs(), null, CachedDelegates.Instance.ShapeProfileK, true);
      // The zW type gets the Hedge wiring, whose rewired bAw and baH columns are the ones the zW
      // branch of ComputeVolume reads.
      AddSmallBore(FindFirstNamedItem(Resources.Strings.zW(), ref bw));
      ComponentType cg = FindFirstNamedItem(Resources.Strings.bCb(), ref bw);
      // The Label here equals the Id of the first column added below, so ApplyFlow writes the
      // reading straight into that column's variable and skips re-evaluating it.
      ProfilesByName[cg.Identifier] = new Reading {
        Label = Resources.Strings.aaC(),
        Unit = Resources.Strings.bCC(),
        Suffix = Resources.Strings.Dg(),
        Tag = Resources.Strings.aTN(),
        Caption = Resources.Strings.aaC(),
        Samples = new[] {
          0.5,
          1,
          2,
          3,
          5,
          8,
          10,
          15
        },
        Magnitude = 2
      };
      // Replacing Items discards every column cg had, so the reading column and the eight curves
      // added below form its whole set.
      cg.Items = new List<ColumnFormula>();
      cg.Items.Add(new ColumnFormula {
        Id = Resources.Strings.aaC(),
        Template = Resources.Strings.bCc(),
        Unit = Resources.Strings.Dg(),
        Transform = CachedDelegates.Instance.ConstantTwo2,
        Label = Resources.Strings.bCD()
      });
      cg.Items.Add(CreateCurve(Resources.Strings.bAw(), Resources.Strings.bCd(), CachedDelegates.Instance.ComputeMaxSpread, Resources.Strings.bCE(), Resources.Strings.ly()));
      cg.Items.Add(CreateCurve(Resources.Strings.BNP(), Resources.Strings.bCe(), CachedDelegates.Instance.ComputeRangeFromFlag, Resources.Strings.bCF(), Resources.Strings.ly()));
      cg.Items.Add(CreateCurve(Resources.Strings.bCf(), Resources.Strings.bCG(), CachedDelegates.Instance.ComputeFactorA, Resources.Strings.bCg(), Resources.Strings.ly()));
      cg.Items.Add(CreateCurve(Resources.Strings.bCH(), Resources.Strings.bCh(), CachedDelegates.Instance.ComputeFactorB, Resources.Strings.bCI(), Resources.Strings.ly()));
      cg.Items.Add(CreateCurve(Resources.Strings.BUJ(), Resources.Strings.bCi(), CachedDelegates.Instance.ComputeFactorC, Resources.Strings.bCJ(), Resources.Strings.ly()));
      cg.Items.Add(CreateCurve(Resources.Strings.bCj(), Resources.Strings.bCK(), CachedDelegates.Instance.ComputeFactorD, Resources.Strings.bCI(), Resources.Strings.ly()));
      cg.Items.Add(CreateCurve(Resources.Strings.bCk(), Resources.Strings.bCL(), CachedDelegates.Instance.ComputeCombinedRange, Resources.Strings.bCI(), Resources.Strings.ly()));
      cg.Items.Add(CreateCurve(Resources.Strings.bCl(), Resources.Strings.bCM(), CachedDelegates.Instance.ComputeRangeLinear, null, Resources.Strings.ly()));
      // Unlike bx, cg ends with no OptionsProvider, its own default value, and BuildChart rather
      // than BuildReport as Resolver.
      cg.DefaultOptionsProvider = CachedDelegates.Instance.GetTagSetBOfUnit;
      cg.OptionsProvider = null;
      cg.DefaultValue = Resources.Strings.bCm();
      cg.Resolver = BuildChart;
    }
    /// <summary>
    /// Math.Pow returns NaN for a negative base with a fractional exponent, so this is a cube root
    /// only for values of zero or more; the sizers below pass volumes of at least 1,000,000.
    /// </summary>
    private static double CubeRoot(double value) {
      return Math.Pow(value, 0.3333333333333333);
    }
    /// <summary>
    /// Capacities below 1, including zero and negative ones, are raised to 1 before scaling by
    /// 1,000,000, the same factor ComputeVolume divides by. Both the first and second tuple values
    /// are the diameter, so a round result fills the same width and length slots as SizeRectPipe's.
    /// </summary>
    private static (double, double, double) SizeRoundPipe(double capacity, double heightRatio, double minHeight, double maxHeight, double minDiameter) {
      double volume = Math.Max(1, capacity) * 1000000;
      // With height equal to heightRatio times the diameter, V = π D² (heightRatio D) / 4, so D is the cube root of
      // 4V/(π heightRatio). Capacity 1 with heightRatio 1 gives V = 1,000,000 and D ≈ 108.4.
      double diameter = CubeRoot(4d * volume / (3.141592653589793 * heightRatio));
      // The height is clamped to [minHeight, maxHeight], and the diameter is then solved again for that height.
      double height = Math.Min(maxHeight, Math.Max(minHeight, heightRatio * diameter));
      // Worked case: capacity 1, heightRatio 1 and maxHeight 100 clamp the height from about 108.4
      // to 100, and the diameter becomes sqrt(4,000,000 / (π·100)) ≈ 112.8.
      diameter = Math.Sqrt(4d * volume / (3.141592653589793 * height));
      // When minDiameter wins, the height is recomputed for it and not clamped again,
      // so it can end below minHeight.
      if (diameter < minDiameter) {
        diameter = minDiameter;
        height = 4d * volume / (3.141592653589793 * diameter * diameter);
      }

      return (diameter, diameter, height);
    }
    /// <summary>
    /// Sizes a box from a capacity the same way SizeRoundPipe sizes a cylinder, with the capacity
    /// floored at 1 and scaled by 1,000,000.
    /// </summary>
    private static (double, double, double) SizeRectPipe(double capacity, double lengthRatio, double heightRatio, double minHeight, double maxHeight, double minWidth) {
      double volume = Math.Max(1, capacity) * 1000000;
      // Width W with length lengthRatio·W and height heightRatio·W gives V = lengthRatio·heightRatio·W³. The height is clamped to [minHeight,
      // maxHeight] and the width solved again. Width minWidth acts as a floor, and when it applies the height
      // is recomputed.
      double width = CubeRoot(volume / (lengthRatio * heightRatio));
      double height = Math.Min(maxHeight, Math.Max(minHeight, heightRatio * width));
      width = Math.Sqrt(volume / (lengthRatio * height));
      if (width < minWidth) {
        width = minWidth;
        height = volume / (lengthRatio * width * width);
      }

      // Worked case: capacity 2, lengthRatio 2, heightRatio 1 and bounds that do not bite give V =
      // 2,000,000, W = cube root of 1,000,000 = 100, height 100, and the result (100, 200, 100).
      return (width, lengthRatio * width, height);
    }
    /// <summary>
    /// Returns the column's current Evaluator when it has one, and otherwise a BarEvaluator over
    /// its Transform. Because AddPipeSeries replaces Evaluators, what this captures depends on call
    /// order: Gross is resolved from the BNP column before that column's Evaluator becomes
    /// cashflow.TotalAmount, so Gross keeps the earlier curve.
    /// </summary>
    private static Func<EvaluationContext, double> ResolveCurve(ColumnFormula column) {
      var barEvaluator = new BarEvaluator {
        Function = column.Transform
      };
      var evaluator = column.Evaluator;
      return evaluator ?? new Func<EvaluationContext, double>(barEvaluator.EvaluateBar);
    }
    /// <summary>
    /// One Cashflow per call is shared by every evaluator and transform installed here, so a type's
    /// Adjustments, Payoff, Spread, TotalAmount and FixedRate all read the same settings and
    /// curves. The stored reading uses defaultValue as Magnitude, which WriteSegmentReport falls
    /// back to when the context holds no positive value.
    /// </summary>
    private static void AddPipeSeries(ComponentType type, string tag, double[] samples, double defaultValue, string deductedColumn, Func<EvaluationContext, double, (double, double, double)> sizeRound, Func<EvaluationContext, double, (double, double, double)> sizeRect, bool useUpper) {
      var cashflow = new Cashflow {
        DefaultValue = defaultValue,
        ActiveSplit = sizeRound,
        LowerSelector = sizeRect,
        UseUpper = useUpper
      };
      Reading reading = new Reading {
        Tag = tag,
        Unit = Resources.Strings.bCN(),
        Samples = samples,
        Magnitude = cashflow.DefaultValue
      };
      // A second call for the same identifier overwrites the earlier reading.
      ProfilesByName[type.Identifier] = reading;
      cashflow.Primary = type.FindById(Resources.Strings.BNp());
      cashflow.Base = type.FindById(Resources.Strings.bCn());
      cashflow.Gross = ResolveCurve(type.FindById(Resources.Strings.BNP()));
      // Deduction stays null when no deducted column id is given, as in the calls for the first
      // four types in AddMainProfiles.
      cashflow.Deduction = deductedColumn == null ? null : ResolveCurve(type.FindById(deductedColumn));
      // ToList takes the kind-A columns before any Evaluator here changes, and each Adjustment
      // captures its column's earlier curve as Amount before that column's own Evaluator is
      // replaced.
      foreach (var column in type.Items.Where(CachedDelegates.Instance.FormulaIsKindA).ToList()) {
        var adjustment = new Adjustment {
          Cashflow = cashflow,
          Amount = ResolveCurve(column)
        };
        column.Evaluator = adjustment.Adjusted;
      }

      // The bAw column is rewired only when a round sizer was given; otherwise it keeps its
      // earlier evaluator and label.
      var diameterColumn = type.FindById(Resources.Strings.bAw());
      if (diameterColumn != null && cashflow.ActiveSplit != null) {
        var payoff = new Payoff {
          Cashflow = cashflow,
          Fallback = ResolveCurve(diameterColumn)
        };
        diameterColumn.Evaluator = payoff.Compute;
        diameterColumn.Label = Resources.Strings.bCO();
      }

      // Only widthColumn is null-checked, so whenever it exists and a rectangular sizer is given,
      // the bbF column must exist too.
      var widthColumn = type.FindById(Resources.Strings.BNQ());
      var lengthColumn = type.FindById(Resources.Strings.bbF());
      if (widthColumn != null && cashflow.LowerSelector != null) {
        // Both payoffs capture the two columns' earlier curves before the assignments below
        // replace them.
        var spread = new Spread {
          Cashflow = cashflow,
          UpValue = ResolveCurve(widthColumn),
          DownValue = ResolveCurve(lengthColumn)
        };
        widthColumn.Evaluator = spread.UpPayoff;
        lengthColumn.Evaluator = spread.DownPayoff;
        widthColumn.Label = lengthColumn.Label = Resources.Strings.bCO();
      }

      // This is the same column the Gross lookup used. No null check guards it, so it must exist,
      // and from here on its value is the cashflow total.
      var heightColumn = type.FindById(Resources.Strings.BNP());
      heightColumn.Evaluator = cashflow.TotalAmount;
      heightColumn.Label = Resources.Strings.bCo();
      // Inserted at index 0 after the kind-A loop, so this column comes first in Items and gets no
      // Adjustment; its template is the tag followed by a fixed suffix.
      type.Items.Insert(0, new ColumnFormula {
        Id = Resources.Strings.BTF(),
        Template = tag + Resources.Strings.bCP(),
        Unit = Resources.Strings.md(),
        Transform = cashflow.FixedRate,
        Label = Resources.Strings.bCD()
      });
    }
    /// <summary>
    /// Wires the zW type with a Hedge instead of a Cashflow. It uses fixed samples from 100 to 500
    /// with magnitude 200. The bAw column is evaluated through the Hedge, which is given the BNp
    /// column as Base. The baH column is evaluated through ComputeSampleWeight.
    /// </summary>
    private static void AddSmallBore(ComponentType type) {
      var hedge = new Hedge();
      Reading reading = new Reading {
        Tag = Resources.Strings.bby(),
        Samples = new double[] {
          100,
          150,
          200,
          300,
          400,
          500
        },
        Magnitude = 200
      };
      ProfilesByName[type.Identifier] = reading;
      hedge.Base = type.FindById(Resources.Strings.BNp());
      var diameterColumn = type.FindById(Resources.Strings.bAw());
      diameterColumn.Evaluator = hedge.HedgeAmount;
      diameterColumn.Label = Resources.Strings.bCO();
      var heightColumn = type.FindById(Resources.Strings.baH());
      heightColumn.Evaluator = CachedDelegates.Instance.ComputeSampleWeight;
      heightColumn.Label = Resources.Strings.bCO();
      // Like the column AddPipeSeries inserts, this one has the BTF Id and goes first, with
      // ConstantTwoHundred as its Transform instead of cashflow.FixedRate.
      type.Items.Insert(0, new ColumnFormula {
        Id = Resources.Strings.BTF(),
        Template = Resources.Strings.bCp(),
        Unit = Resources.Strings.md(),
        Transform = CachedDelegates.Instance.ConstantTwoHundred,
        Label = Resources.Strings.bCD()
      });
    }
    /// <summary>
    /// Types without a reading, and values that are not positive, change nothing. Otherwise the
    /// value is stored under the reading's Label with status Bmx for user edits and Bqo for derived
    /// values, and every other applicable column is reconsidered.
    /// </summary>
    public static void ApplyFlow(EvaluationContext context, double value, bool userEdited) {
      ComponentType type = FindItemByName(context.Name);
      Reading reading = FindByKey(type);
      // !(value > 0) also rejects NaN, and the context is left untouched.
      if (reading == null || !(value > 0)) {
        return;
      }

      context.Variables[reading.Label] = value;
      context.Messages[reading.Label] = userEdited ? Resources.Strings.Bmx() : Resources.Strings.Bqo();
      foreach (var column in type.GetApplicable(context)) {
        if (column.Id != reading.Label) {
          string status;
          // A column with no status yet counts as derived, so it is recomputed and marked Bqo; one
          // carrying any other status, such as the Bmx of a user edit, keeps its value.
          if (!context.Messages.TryGetValue(column.Id, out status) || status == Resources.Strings.Bqo()) {
            context.Variables[column.Id] = column.Evaluate(context);
            context.Messages[column.Id] = Resources.Strings.Bqo();
          }
        }
      }
    }
    /// <summary>
    /// The value is read under the source type's reading Label. ApplyFlow then looks the reading up
    /// again from target.Name and is given userEdited false, so the target records the value as
    /// derived.
    /// </summary>
    internal static EvaluationContext PropagateSize(EvaluationContext source, EvaluationContext target) {
      Reading reading = FindByKey(FindItemByName(source.Name));
      if (reading == null) {
        // target is modified in place and also returned.
        return target;
      }

      double value = source.GetVariable(reading.Label);
      // The 1E-09 tolerance skips the recompute when the target already holds the same value, so
      // repeating a propagation does no extra work; non-positive source values are never copied.
      if (value > 0 && Math.Abs(value - target.GetVariable(reading.Label)) > 1E-09) {
        ApplyFlow(target, value, false);
      }

      return target;
    }
    /// <summary>
    /// Returns an inner volume divided by 1,000,000, with the wall subtracted twice from each cross
    /// dimension. The zW type is a cylinder of bAw diameter and baH length. When IsBridgeType
    /// holds, it is a cylinder of bAw diameter over the height. Otherwise it is a box of BNQ by
    /// bbF. Worked: diameter 1000, wall 10 and length 1000 give 0.7854 × 980² × 1000 / 1,000,000 ≈
    /// 754.3.
    /// </summary>
    internal static double ComputeVolume(ComponentType type, EvaluationContext context, string heightColumn) {
      double wall = context.GetVariable(Resources.Strings.BNp());
      double baseValue = context.GetVariable(Resources.Strings.bCn());
      if (type.Identifier == Resources.Strings.zW()) {
        double innerDiameter = context.GetVariable(Resources.Strings.bAw()) - 2 * wall;
        return 0.7853981633974483 * innerDiameter * innerDiameter * context.GetVariable(Resources.Strings.baH()) / 1000000;
      }

      // A given heightColumn with a positive value wins, otherwise the BNP column is used; either
      // way baseValue is subtracted.
      double height = heightColumn != null && context.GetVariable(heightColumn) > 0 ? context.GetVariable(heightColumn) - baseValue : context.GetVariable(Resources.Strings.BNP()) - baseValue;
      if (IsBridgeType(context)) {
        double innerDiameter = context.GetVariable(Resources.Strings.bAw()) - 2 * wall;
        return 0.7853981633974483 * innerDiameter * innerDiameter * height / 1000000;
      }

      return (context.GetVariable(Resources.Strings.BNQ()) - 2 * wall) * (context.GetVariable(Resources.Strings.bbF()) - 2 * wall) * height / 1000000;
    }
    /// <summary>
    /// bbz, bCa and bCB map to bbs, agq maps to bbV, and anything else maps to null, which sends
    /// ComputeVolume to the BNP column.
    /// </summary>
    private static string MapCategory(string identifier) {
      if (!(identifier == Resources.Strings.bbz()) && !(identifier == Resources.Strings.bCa()) && !(identifier == Resources.Strings.bCB())) {
        return !(identifier == Resources.Strings.agq()) ? null : Resources.Strings.bbV();
      }

      return Resources.Strings.bbs();
    }
    /// <summary>
    /// Adds one unit entry, a code fragment and a tag for the type's reading, then adjusts the
    /// default name and source. The shown value is the context's reading when positive and the
    /// Magnitude otherwise, and it counts as derived when its status is Bqo.
    /// </summary>
    private static void WriteSegmentReport(ComponentType type, EvaluationContext context, ChartSettings settings, string sizeText) {
      Reading reading = FindByKey(type);
      bool filtered = type.Filter != null && type.Filter(context);
      string readingText = null;
      if (reading != null) {
        double value = context.GetVariable(reading.Label) > 0 ? context.GetVariable(reading.Label) : reading.Magnitude;
        readingText = reading.FormatValue(value);
        bool derived = context.Messages.TryGetValue(reading.Label, out string status) && status == Resources.Strings.Bqo();
        settings.Units.Add(new UnitCatalog {
          Prefix = reading.Tag,
          Symbol = reading.Caption,
          Caption = value.ToString(Resources.Strings.Kq(), CultureInfo.InvariantCulture),
          Tooltip = reading.Suffix,
          ShortName = derived ? Resources.Strings.bCq() : Resources.Strings.bCQ()
        });
        settings.DefaultCode += Resources.Strings.dr() + reading.Tag.ToLowerInvariant() + Resources.Strings.es() + readingText;
        settings.Tags.Add(reading.Tag + Resources.Strings.es() + readingText + (derived ? Resources.Strings.bCR() : Resources.Strings.q()) + Resources.Strings.bCr());
        // Only readings labelled BTF get the volume check. A tag is added only when the computed
        // volume is positive and differs from the reading by more than 5%: a reading of 1000 flags
        // a volume of 1060 but not one of 1040. Non-positive volumes, as from walls thicker than
        // half a width, add nothing.
        if (reading.Label == Resources.Strings.BTF()) {
          double volume = ComputeVolume(type, context, MapCategory(type.Identifier));
          if (volume > 0 && Math.Abs(volume - value) > 0.05 * value) {
            settings.Tags.Add(Resources.Strings.bCS() + Math.Round(volume).ToString(CultureInfo.InvariantCulture) + Resources.Strings.bCs() + readingText + Resources.Strings.bCT());
          }
        }
      }

      // For filtered types the size text is cut out of the name, and Source becomes the reading
      // text, or a fixed fallback when there is no reading.
      if (filtered) {
        settings.DefaultName = settings.DefaultName.Replace(Resources.Strings.bCt() + sizeText, Resources.Strings.q());
        settings.Source = readingText ?? Resources.Strings.aAT();
      }

      // Source gets the reading appended only when not filtered, because the filtered branch has
      // already set it to that text.
      if (readingText != null) {
        settings.DefaultName += Resources.Strings.es() + readingText;
        if (!filtered) {
          settings.Source += Resources.Strings.es() + readingText;
        }
      }
    }
    /// <summary>
    /// Lays out bands and ring surfaces along the BNP value of bv, scaled from the bAw diameter. ca
    /// is floored at 6 only when bv.Value is negative, since 0.1·bz + 6 is at least 6 for bz ≥ 0; a
    /// Value of 1000 gives ca = 106. cb is the bAw value of a fresh evaluation of the same type
    /// after PropagateSize copies bv's reading into it.
    /// </summary>
    private static ChartSettings BuildReport(EvaluationContext bv) {
      ChartSettings bw = BuildBranchModel(bv, false);
      bw.Sectors.RemoveAll(CachedDelegates.Instance.SectorIsKindD);
      Quantity bx = ReadValue(bv, Resources.Strings.BNP());
      Quantity by = ReadValue(bv, Resources.Strings.bAw());
      double bz = bv.Value;
      double ca = RoundToTenth(Math.Max(6, 0.1 * bz + 6));
      double cb = PropagateSize(bv, CreateEvaluation(FindItemByName(bv.Name), bz, null, null, null, 0)).GetVariable(Resources.Strings.bAw());
      // With ca = 106 the three leading bands run from 0 to 127.2, 127.2 to 381.6 and 381.6 to
      // 508.8, the middle one widest at 1.026 times the diameter.
      AddRange(bw, Resources.Strings.bCU(), Resources.Strings.bCu(), Resources.Strings.bai(), 0, RoundToTenth(1.2 * ca), by * 1.012, 0, 0);
      AddRange(bw, Resources.Strings.Bnh(), Resources.Strings.bCV(), Resources.Strings.bai(), RoundToTenth(1.2 * ca), RoundToTenth(3.6 * ca), by * 1.026, 0, 0);
      AddRange(bw, Resources.Strings.bCv(), Resources.Strings.bCW(), Resources.Strings.bai(), RoundToTenth(3.6 * ca), RoundToTenth(4.8 * ca), by * 1.012, 0, 0);
      // Six pairs of bands sit at fractions of bx rounded to two places: 0.14, 0.29, 0.43, 0.57,
      // 0.71 and 0.86. Each pair is a ±ca band plus a narrower ±0.5·ca band at the larger 1.026
      // factor.
      for (int bs = 1; bs <= 6; bs += 1) {
        double bt = Math.Round(bs / 7.0, 2);
        AddRange(bw, Resources.Strings.bCw() + bs.ToString(), Resources.Strings.bCX() + bs.ToString(), Resources.Strings.bai(), bx * bt - ca, bx * bt + ca, by * 1.014, 0, 0);
        AddRange(bw, Resources.Strings.bCx() + bs.ToString(), Resources.Strings.bCX() + bs.ToString() + Resources.Strings.bCY(), Resources.Strings.bai(), bx * bt - RoundToTenth(0.5 * ca), bx * bt + RoundToTenth(0.5 * ca), by * 1.026, 0, 0);
      }

      // Two bands end at bx: one from 3·ca to 0.8·ca below it, and one from 0.8·ca below up to bx.
      AddRange(bw, Resources.Strings.Bnv(), Resources.Strings.bCy(), Resources.Strings.bai(), bx - RoundToTenth(3 * ca), bx - RoundToTenth(0.8 * ca), by * 1.022, 0, 0);
      AddRange(bw, Resources.Strings.bCZ(), Resources.Strings.bCz(), Resources.Strings.bai(), bx - RoundToTenth(0.8 * ca), bx, by * 1.008, 0, 0);
      // cc is 0.3·cb held within 380 to 620. cg is at most 0.45, below cf = 0.49, so with a
      // positive cb the Acos argument (cg/cf)^1.1 stays below 1. For cb = 1000, cc = 380 and cg =
      // 0.62·380/1000 = 0.2356.
      double cc = RoundToTenth(Math.Min(620, Math.Max(380, 0.3 * cb)));
      double cd = RoundToTenth(0.04 * cb + 40);
      double ce = RoundToTenth(0.17 * cb);
      double cf = 0.49;
      double cg = Math.Min(0.45, 0.62 * cc / cb);
      var ch = new double[13];
      var ci = new double[13];
      // Since 0.909... is 1/1.1, ch runs from cf at the first point to exactly cg at the last, so
      // the profile narrows from 0.49 to cg over 13 points. Meanwhile ci rises from 0 to ci[12],
      // kept as cj.
      for (int bs = 0; bs <= 12; bs += 1) {
        double bt = bs / 12.0 * Math.Acos(Math.Pow(cg / cf, 1.1));
        ch[bs] = cf * Math.Pow(Math.Cos(bt), 0.9090909090909091);
        ci[bs] = RoundToTenth(ce * Math.Pow(Math.Sin(bt), 0.9090909090909091));
      }

      double cj = ci[12];
      double ck = RoundToTenth(0.03 * cb);
      double cl = RoundToTenth(Math.Max(25, 0.022 * cb));
      // Each of the 12 segments spans two consecutive profile points and is at least 1 thick, even
      // where rounding makes two ci values equal; its width factor is twice ch, rounded to four
      // places. Its surface is a 12-tooth ring with an inner radius of 0.7 times cv·cb/2. The
      // outer radius adds ck to cv·cb/2 but stays within 0.508·cb.
      for (int bs = 0; bs < 12; bs += 1) {
        double ct = ci[bs];
        double cu = Math.Max(ci[bs + 1], ct + 1);
        double cv = 2 * ch[bs];
        AddRange(bw, Resources.Strings.bcA() + (bs + 1).ToString(), Resources.Strings.bca() + (bs + 1).ToString() + Resources.Strings.dt(), Resources.Strings.bai(), bx + ct, bx + cu, by * Math.Round(cv, 4), 0, 0);
        SectorConfig cw = CreateSurface(Resources.Strings.bcB() + (bs + 1).ToString(), Resources.Strings.bcb() + (bs + 1).ToString() + Resources.Strings.bcC(), Resources.Strings.bai(), BuildRingGrid(RoundToTenth(0.7 * cv * cb / 2), RoundToTenth(Math.Min(cv * cb / 2 + ck, 0.508 * cb)), cl, 12), new double[] {
          0,
          0,
          0
        }, new double[] {
          0,
          0,
          0
        }, (bx + ct).Value, (bx + cu).Value);
        // The surface gets the same start and end as its band, bx + ct to bx + cu.
        ResultWriter.SetRangeValues(cw, bx + ct, bx + cu);
        bw.Sectors.Add(cw);
      }

      // The remaining parts sit at the profile top bx + cj: first a band of width cc, then a round
      // part from cm, inside that band, to cn. Two bands follow from cn upward, the second
      // starting where the first ends; the last three parts share the bcE tag.
      AddRange(bw, Resources.Strings.bar(), Resources.Strings.bcc(), Resources.Strings.bai(), bx + cj - RoundToTenth(0.2 * cd), bx + cj + cd, Quantity.FromNumber(cc), 0, 0);
      Quantity cm = bx + cj + RoundToTenth(0.4 * cd);
      Quantity cn = bx + cj + cd + RoundToTenth(0.02 * cb + 15);
      TagShape(AddRoundPart(bw, Resources.Strings.bcD(), Resources.Strings.bcd(), Resources.Strings.aIM(), ForwardVector, cm, cn, RoundToTenth(1.12 * cc)), Resources.Strings.bcE());
      TagShape(AddRange(bw, Resources.Strings.bce(), Resources.Strings.bcF(), Resources.Strings.aIM(), cn, cn + RoundToTenth(0.01 * cb + 6), Quantity.FromNumber(RoundToTenth(0.85 * cc)), 0, 0), Resources.Strings.bcE());
      TagShape(AddRange(bw, Resources.Strings.bcf(), Resources.Strings.bcG(), Resources.Strings.aIM(), cn + RoundToTenth(0.01 * cb + 6), cn + RoundToTenth(0.01 * cb + 26), Quantity.FromNumber(RoundToTenth(0.1 * cc + 20)), 0, 0), Resources.Strings.bcE());
      AddBars(bw, bv, true);
      bw.Tags.Add(Resources.Strings.bcg());
      return bw;
    }
    /// <summary>
    /// Traces toothCount teeth around the origin, each spanning from innerRadius to outerRadius at
    /// toothWidth, with inner-arc points between them. The half-angles are capped at Asin(0.9),
    /// about 64 degrees, so a toothWidth/2 above 0.9 of a radius still gives a finite angle. A
    /// toothCount of 0 yields an empty list.
    /// </summary>
    private static DataNode BuildRingGrid(double innerRadius, double outerRadius, double toothWidth, int toothCount) {
      var points = new PointList {
        A = new List<double[]>()
      };
      double innerHalfAngle = Math.Asin(Math.Min(0.9, toothWidth / 2 / innerRadius));
      double outerHalfAngle = Math.Asin(Math.Min(0.9, toothWidth / 2 / outerRadius));
      // For 12 teeth the step is π/6, or 30 degrees.
      double step = 6.283185307179586 / toothCount;
      for (int tooth = 0; tooth < toothCount; tooth += 1) {
        double angle = tooth * step;
        // Corners go inner, outer, outer, inner, so each tooth's two edges run outward and back
        // within its own step.
        AddPolarPoint(innerRadius, angle - innerHalfAngle, ref points);
        AddPolarPoint(outerRadius, angle - outerHalfAngle, ref points);
        AddPolarPoint(outerRadius, angle + outerHalfAngle, ref points);
        AddPolarPoint(innerRadius, angle + innerHalfAngle, ref points);
        // Three evenly spaced points on the inner arc fill the gap up to the next tooth, which
        // starts at angle + step - innerHalfAngle. Each segment adds seven points, so 12 segments give 84.
        for (int k = 1; k <= 3; k += 1) {
          AddPolarPoint(innerRadius, angle + innerHalfAngle + k * (step - 2 * innerHalfAngle) / 4, ref points);
        }
      }

      return new DataNode {
        Samples = points.A
      };
    }
  }
}
