using System;
using System.Collections.Generic;
using System.Linq;
using Strings = Resources.Strings;

namespace Charting
{
  internal static class RequestSerializer
  {
    public const string ReviewedLabel = "ALVARIX Norralin - revisado pelo usuario";

    public static bool IsSuccessResponse(string json)
    {
      try
      {
        // A null argument is swapped for a fallback string so Deserialize always gets text.
        Dictionary<string, object> parsed = new global::Hydraulics.JsonSerializer().Deserialize(json ?? Strings.q()) as Dictionary<string, object>;
        return parsed != null && parsed.ContainsKey(Strings.Bux()) && parsed[Strings.Bux()] as string == Strings.BuY();
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Recursively maps a node to a dictionary with one variant entry, chosen by the first of
    /// Limit, Start or Step that has a value, with Samples as the fallback. For example, a node
    /// with both Limit and Start set writes only the Limit variant. A null node maps to null.
    /// </summary>
    private static object ConvertNode(DataNode node)
    {
      if (node == null)
      {
        return null;
      }
      Dictionary<string, object> result = new Dictionary<string, object>();
      if (node.Limit.HasValue)
      {
        // A missing coefficient, weight or offset array becomes a two-element array of zeros, so
        // each variant always carries a pair.
        result[Strings.BUs()] = new Dictionary<string, object>
        {
          [Strings.BNq()] = node.Limit,
          [Strings.BNz()] = node.Coefficients ?? new double[2]
        };
      }
      else if (node.Start.HasValue)
      {
        result[Strings.BUT()] = new Dictionary<string, object>
        {
          [Strings.BNQ()] = node.Start,
          [Strings.BOk()] = node.End,
          [Strings.BNz()] = node.Weights ?? new double[2]
        };
      }
      else if (node.Step.HasValue)
      {
        result[Strings.BUt()] = new Dictionary<string, object>
        {
          [Strings.BNQ()] = node.Step,
          [Strings.BOk()] = node.Peak,
          [Strings.BNz()] = node.Offsets ?? new double[2]
        };
      }
      else
      {
        result[Strings.BUC()] = node.Samples;
      }
      // Zero or negative totals are left out.
      if (node.Total > 0d)
      {
        result[Strings.Bpf()] = node.Total;
      }
      // Children must not be null, since its Count is read, and each child converts through this
      // same method.
      if (node.Children.Count > 0)
      {
        result[Strings.BUU()] = node.Children.Select(ConvertNode).ToArray();
      }
      return result;
    }

    /// <summary>
    /// Title and Prefix are always written, and each of the two following pairs writes exactly one
    /// key. For example, with StepMm and MinMm both null, the min key gets 0.5.
    /// </summary>
    private static Dictionary<string, object> ConvertLength(global::Catalog.LengthSettings settings)
    {
      Dictionary<string, object> result = new Dictionary<string, object>
      {
        [Strings.BtO()] = settings.Title,
        [Strings.BtP()] = settings.Prefix
      };
      if (settings.StepMm.HasValue)
      {
        result[Strings.BtQ()] = settings.StepMm;
      }
      else
      {
        result[Strings.Btp()] = settings.MinMm.GetValueOrDefault(0.5);
      }
      if (settings.NominalMm.HasValue)
      {
        result[Strings.Btq()] = settings.NominalMm;
      }
      else
      {
        result[Strings.afO()] = settings.MaxMm.GetValueOrDefault(0.5);
      }
      // Scale factors within 1e-9 of zero, including 0, are omitted.
      if (Math.Abs(settings.ScaleFactor) > 1e-09)
      {
        result[Strings.BtR()] = settings.ScaleFactor;
      }
      // The suffix is written only when it equals that one constant, and any other suffix leaves
      // the key out.
      if (settings.Suffix == Strings.Bnk())
      {
        result[Strings.Btr()] = Strings.Bnk();
      }
      if (settings.IsEnabled)
      {
        result[Strings.wA()] = true;
      }
      return result;
    }

    public static Dictionary<string, object> ToDocument(ChartSettings settings)
    {
      // Select with ToArray runs the conversions right away, so the arrays are complete before the
      // document is built.
      object[] sectors = settings.Sectors.Select(ToElementRecord).ToArray();
      object[] series = settings.Series.Select(ToNodeRecord).ToArray();
      // The version key is fixed at 1. Metadata and then options are attached under their own keys
      // only when non-null, and each helper returns the same dictionary it changed.
      return WithOptions(WithMetadata(new Dictionary<string, object>
      {
        [Strings.BLb()] = 1,
        [Strings.Bux()] = Strings.BuY(),
        [Strings.akK()] = settings.DefaultName,
        [Strings.BTy()] = settings.Source,
        [Strings.wm()] = settings.DefaultCode,
        [Strings.aAi()] = settings.CurrencyCode,
        [Strings.BTX()] = settings.Description,
        [Strings.BTw()] = settings.IsEnabled,
        [Strings.BTW()] = settings.Notes,
        [Strings.BTZ()] = new Dictionary<string, object>
        {
          [Strings.BNQ()] = settings.MinValue,
          [Strings.BOk()] = settings.MaxValue,
          [Strings.BNP()] = settings.StepSize
        },
        [Strings.BTz()] = new Dictionary<string, object>
        {
          [Strings.wm()] = settings.Title,
          [Strings.BNE()] = settings.Threshold,
          [Strings.BCs()] = settings.Subtitle
        },
        [Strings.BtB()] = settings.Colors.Select(ToConnectorRecord).ToArray(),
        [Strings.BtD()] = sectors,
        [Strings.BRu()] = series,
        [Strings.BRt()] = settings.Units.Select(ToLabelRecord).ToArray(),
        [Strings.BHb()] = settings.Names.ToArray()
      }, settings.Metadata), settings.Options);
    }

    /// <summary>
    /// Adds the optional unit keys to the given record in place and returns it. Empty or null
    /// strings and a false IsLinear add nothing.
    /// </summary>
    private static Dictionary<string, object> AddUnitExtras(Dictionary<string, object> record, UnitCatalog unit)
    {
      if (!string.IsNullOrEmpty(unit.LongName))
      {
        record[Strings.BtM()] = unit.LongName;
      }
      if (!string.IsNullOrEmpty(unit.DefaultUnit))
      {
        record[Strings.BPR()] = unit.DefaultUnit;
      }
      if (!string.IsNullOrEmpty(unit.Category))
      {
        record[Strings.yU()] = unit.Category;
      }
      if (unit.IsLinear)
      {
        record[Strings.Btm()] = true;
      }
      return record;
    }

    /// <summary>
    /// A null options object leaves the key absent rather than writing null, and WithMetadata below
    /// follows the same rule.
    /// </summary>
    private static Dictionary<string, object> WithOptions(this Dictionary<string, object> document, Dictionary<string, object> options)
    {
      if (options != null)
      {
        document[Strings.Bta()] = options;
      }
      return document;
    }

    private static Dictionary<string, object> WithMetadata(this Dictionary<string, object> document, Dictionary<string, object> metadata)
    {
      if (metadata != null)
      {
        document[Strings.BtA()] = metadata;
      }
      return document;
    }

    /// <summary>
    /// Uses a fresh serializer per call with a length cap of 16777216 (2^24) and a nesting cap of
    /// 64. Node trees from ConvertNode add levels, so very deep trees count against that cap.
    /// </summary>
    public static string SerializeToString(ChartSettings settings)
    {
      global::Hydraulics.JsonSerializer serializer = new global::Hydraulics.JsonSerializer();
      serializer.SetMaxJsonLength(16777216);
      serializer.SetMaxRecursionDepth(64);
      return serializer.Serialize(ToDocument(settings));
    }

    private static object ToElementRecord(SectorConfig sector)
    {
      Dictionary<string, object> record = new Dictionary<string, object>
      {
        [Strings.Bgr()] = sector.Key,
        [Strings.akK()] = sector.Heading,
        [Strings.SO()] = sector.Theme,
        [Strings.SP()] = sector.Kind,
        [Strings.BtJ()] = sector.Minimums,
        [Strings.BtZ()] = sector.Maximums
      };
      if (sector.IsVoid)
      {
        record[Strings.aMl()] = true;
      }
      if (!sector.IsOpen)
      {
        // This field is only ever written as false. A true IsOpen leaves the key out.
        record[Strings.Bti()] = false;
      }
      if (sector.Values.Count > 0)
      {
        // ToDictionary throws if two entries share a key.
        record[Strings.BPe()] = sector.Values.ToDictionary(entry => entry.Key, entry => (object)entry.Value);
      }
      if (sector.Radius > 0d)
      {
        record[Strings.Bpf()] = sector.Radius;
      }
      if (sector.Outer != null)
      {
        // The outer node goes under a different key when the theme equals the BnT constant.
        record[sector.Theme == Strings.BnT() ? Strings.Bnh() : Strings.BUa()] = ConvertNode(sector.Outer);
      }
      if (sector.Inner != null)
      {
        record[Strings.BNN()] = ConvertNode(sector.Inner);
      }
      if (sector.Middle != null)
      {
        record[Strings.BUB()] = ConvertNode(sector.Middle);
      }
      if (sector.Segments != null)
      {
        record[Strings.BUb()] = new Dictionary<string, object>
        {
          [Strings.BUC()] = sector.Segments,
          [Strings.BpG()] = sector.StartAngle
        };
      }
      // The three theme checks are independent, and a theme matching none of them adds no
      // theme-specific fields.
      if (sector.Theme == Strings.Bns())
      {
        record[Strings.Bpg()] = sector.SweepAngle;
        record[Strings.BpH()] = sector.Spacing;
      }
      if (sector.Theme == Strings.BnT())
      {
        record[Strings.BNP()] = sector.Spacing;
      }
      if (sector.Theme == Strings.BnM())
      {
        record[Strings.Bph()] = sector.Ratio;
        record[Strings.BpI()] = sector.FullCircle;
      }
      if (!string.IsNullOrEmpty(sector.Comment))
      {
        record[Strings.BUA()] = sector.Comment;
      }
      if (sector.Style != null)
      {
        record[Strings.BtK()] = ConvertLength(sector.Style);
      }
      // When Count is 0 or 1 the whole layout is left out. Mode must be non-null because its Length
      // is read.
      if (sector.Layout != null && sector.Layout.Count > 1)
      {
        Dictionary<string, object> layout = new Dictionary<string, object>
        {
          [Strings.aEa()] = sector.Layout.Count,
          [Strings.Tw()] = sector.Layout.Span
        };
        // An empty Mode is omitted.
        if (sector.Layout.Mode.Length > 0)
        {
          layout[Strings.Blq()] = sector.Layout.Mode;
        }
        if (sector.Layout.Positions != null)
        {
          layout[Strings.BNz()] = sector.Layout.Positions;
        }
        record[Strings.BUF()] = layout;
      }
      return record;
    }

    /// <summary>
    /// Series records write every field, including IsShown as true or false under the key that
    /// sector records use only for a false IsOpen. Only Appearance is optional.
    /// </summary>
    private static object ToNodeRecord(SeriesConfig series)
    {
      Dictionary<string, object> record = new Dictionary<string, object>
      {
        [Strings.Bgr()] = series.Title,
        [Strings.SO()] = series.Pattern,
        [Strings.BPi()] = series.Legend,
        [Strings.aTd()] = series.Axis,
        [Strings.Zc()] = series.MinLimit,
        [Strings.BtI()] = series.MaxLimit,
        [Strings.BtJ()] = series.Bounds,
        [Strings.Btj()] = series.DefaultValues,
        [Strings.wm()] = series.Caption,
        [Strings.Btl()] = series.Smoothing,
        [Strings.Bti()] = series.IsShown,
        [Strings.BTe()] = series.Tooltip
      };
      if (series.Appearance != null)
      {
        record[Strings.BtK()] = ConvertLength(series.Appearance);
      }
      return record;
    }

    /// <summary>
    /// Flat record with five fixed fields and nothing optional.
    /// </summary>
    private static object ToConnectorRecord(HexColor color)
    {
      return new Dictionary<string, object>
      {
        [Strings.Bgr()] = color.Name,
        [Strings.akK()] = color.DisplayName,
        [Strings.Bej()] = color.HexValue,
        [Strings.BtC()] = color.Order,
        [Strings.Btc()] = color.LineWidth
      };
    }

    /// <summary>
    /// Six fixed fields are written first, then AddUnitExtras appends any optional ones.
    /// </summary>
    private static object ToLabelRecord(UnitCatalog unit)
    {
      return AddUnitExtras(new Dictionary<string, object>
      {
        [Strings.akK()] = unit.Prefix,
        [Strings.SO()] = unit.Symbol,
        [Strings.BPO()] = unit.Caption,
        [Strings.BRv()] = unit.IsDerived,
        [Strings.akJ()] = unit.Tooltip,
        [Strings.BCs()] = unit.ShortName
      }, unit);
    }
  }
}
