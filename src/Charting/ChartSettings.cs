/*
 * Plain data classes describe a chart: overall settings, colors, unit catalogs, sectors, series
 * and a tree of numeric data nodes. Most members are public fields whose text defaults come from
 * Resources.Strings. The logic is small: color lookup and hex channel parsing, a two-step unit
 * mapping, a deep copy of DataNode trees, a shallow copy of SectorConfig, and the angular step in
 * RadialLayout. ClassifyUnit turns free text into one of the keys listed in KnownUnits, and
 * NormalizeUnit maps ten of those keys to another string. The static arrays KnownUnits and
 * KnownKeys are the only state shared across instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Charting
{
internal sealed class ChartSettings
{
public const int MinimumLevel=1;
public const int MaximumPoints=250;
public const int PointSpacing=40;
public const int MaximumHeight=400;
public const int MarginSize=60;
public const int TickCount=30;
public const double DefaultRatio=0.5;
public const double MaxArea=50000d;
public string DefaultName=Resources.Strings.q();
public string DefaultCode=Resources.Strings.q();
public string CurrencyCode=Resources.Strings.BTC();
public string Description=Resources.Strings.q();
public string Source=Resources.Strings.aAT();
public string Notes=Resources.Strings.q();
/// <summary>
/// Options and Metadata start null, unlike the list fields below, which start empty, so readers of
/// these two must check for null.
/// </summary>
public Dictionary<string,object>Options;
public bool IsEnabled;
public double? MinValue;
public double? MaxValue;
public double? StepSize;
public string Title;
public double? Threshold;
public string Subtitle;
public string Footer;
public double? Offset;
public string Label;
public double? Weight;
public List<HexColor>Colors=new List<HexColor>();
public Dictionary<string,object>Metadata;
public List<SectorConfig>Sectors=new List<SectorConfig>();
public List<SeriesConfig>Series=new List<SeriesConfig>();
public List<UnitCatalog>Units=new List<UnitCatalog>();
public List<global::Geometry.DisplayOptions>Entries=new List<global::Geometry.DisplayOptions>();
public List<string>Names=new List<string>();
public List<string>Tags=new List<string>();
/// <summary>
/// Compares Name case-insensitively and ordinally, returning the first match in list order, or null
/// when no color matches.
/// </summary>
public HexColor FindColor(string name){return Colors.FirstOrDefault(color=>string.Equals(color.Name,name,StringComparison.OrdinalIgnoreCase));}
}
internal sealed class HexColor
{
public string Name=Resources.Strings.q();
public string DisplayName=Resources.Strings.q();
public string HexValue=Resources.Strings.BTc();
public int Order=0;
public int LineWidth=30;
public byte Red(){return Parse(1);}
public byte Green(){return Parse(3);}
public byte Blue(){return Parse(5);}
/// <summary>
/// Reads two hex digits starting at start, which is why the channels use offsets 1, 3 and 5 past a
/// leading character: "#FF8000" gives Red 255, Green 128, Blue 0. Any failure, such as a null,
/// short or non-hex HexValue, yields 176 for that channel instead of throwing. For example, "#FF"
/// gives Red 255, but Green and Blue fall back to 176.
/// </summary>
private byte Parse(int start){try{return byte.Parse(HexValue.Substring(start,2),System.Globalization.NumberStyles.HexNumber);}catch{return 176;}}
}
internal sealed class UnitCatalog
{
public string Prefix=Resources.Strings.q();
public string Symbol=Resources.Strings.RJ();
public string Caption=Resources.Strings.q();
public string Tooltip=Resources.Strings.q();
public string ShortName=Resources.Strings.q();
public string LongName=Resources.Strings.q();
public string DefaultUnit=Resources.Strings.q();
public string Category=Resources.Strings.q();
public bool IsDerived=false;
public bool IsLinear=false;
/// <summary>
/// Uses exact == string equality and the first match wins. Any other input, including null and the
/// WM, BpN and RJ keys that ClassifyUnit can return, falls through to q().
/// </summary>
public static string NormalizeUnit(string unit){
if(unit==Resources.Strings.asr())return Resources.Strings.ly();
if(unit==Resources.Strings.BTD())return Resources.Strings.lz();
if(unit==Resources.Strings.BTd())return Resources.Strings.BTg();
if(unit==Resources.Strings.BTE())return Resources.Strings.aag();
if(unit==Resources.Strings.BTe())return Resources.Strings.BEi();
if(unit==Resources.Strings.BTF())return Resources.Strings.md();
if(unit==Resources.Strings.BTG())return Resources.Strings.aMA();
if(unit==Resources.Strings.aaC())return Resources.Strings.Dg();
if(unit==Resources.Strings.BTf())return Resources.Strings.BTH();
if(unit==Resources.Strings.asV())return Resources.Strings.BTh();
return Resources.Strings.q();}
/// <summary>
/// A null unit is replaced by RJ() before NormalizeKey. The rules are tried top to bottom and the
/// first hit wins, so a key that fits an earlier prefix never reaches a later rule. Reordering the
/// lines changes results. The single-argument StartsWith compares by current culture, while
/// Contains is ordinal. RJ() is returned when nothing matches.
/// </summary>
public static string ClassifyUnit(string unit){var key=ResponseParser.NormalizeKey(unit??Resources.Strings.RJ());
if(key.StartsWith(Resources.Strings.BTI())||key==Resources.Strings.amX()||key==Resources.Strings.BNR())return Resources.Strings.asr();
if(key.StartsWith(Resources.Strings.BTi())||key==Resources.Strings.BTJ()||key==Resources.Strings.BTj())return Resources.Strings.WM();
if(key.StartsWith(Resources.Strings.akd())||key.StartsWith(Resources.Strings.BTK())||key==Resources.Strings.BTk())return Resources.Strings.BpN();
if(key.StartsWith(Resources.Strings.BTL())||key.Contains(Resources.Strings.BTl()))return Resources.Strings.BTd();
if(key.StartsWith(Resources.Strings.BTM())||key.StartsWith(Resources.Strings.BTm())||key.Contains(Resources.Strings.BTN()))return Resources.Strings.BTe();
if(key.StartsWith(Resources.Strings.BTn())||key==Resources.Strings.BTO()||key.StartsWith(Resources.Strings.BTo()))return Resources.Strings.BTE();
if(key.StartsWith(Resources.Strings.BTP()))return Resources.Strings.BTf();
if(key.StartsWith(Resources.Strings.BTp())||key.Contains(Resources.Strings.aMI())||key.StartsWith(Resources.Strings.BTQ()))return Resources.Strings.aaC();
if(key.StartsWith(Resources.Strings.BTq())||key.Contains(Resources.Strings.amP()))return Resources.Strings.asV();
if(key.StartsWith(Resources.Strings.aMa())||key.StartsWith(Resources.Strings.akj())||key==Resources.Strings.BTR())return Resources.Strings.BTG();
if(key.StartsWith(Resources.Strings.BTr()))return Resources.Strings.BTD();
if(key.StartsWith(Resources.Strings.BTS())||key==Resources.Strings.BTs())return Resources.Strings.BTF();
return Resources.Strings.RJ();
}
/// <summary>
/// Holds thirteen entries, exactly the set of values ClassifyUnit can return, including its RJ
/// fallback.
/// </summary>
public static readonly string[]KnownUnits={Resources.Strings.RJ(),Resources.Strings.WM(),Resources.Strings.asr(),Resources.Strings.BpN(),Resources.Strings.BTd(),Resources.Strings.BTe(),Resources.Strings.BTE(),Resources.Strings.BTf(),Resources.Strings.aaC(),Resources.Strings.asV(),Resources.Strings.BTG(),Resources.Strings.BTD(),Resources.Strings.BTF()};
}
internal sealed class DataNode
{
public List<double[]>Samples;
public double Total;
public double[]Coefficients;
public double? Limit;
public double? Start;
public double? End;
public double[]Weights;
public double? Step;
public double? Peak;
public double[]Offsets;
public List<DataNode>Children=new List<DataNode>();
/// <summary>
/// MemberwiseClone copies the scalar and nullable fields. Each array and each sample point is then
/// cloned, and Children is copied recursively, so editing the copy never touches the original. Null
/// arrays stay null through ?., but Children must be non-null or the copy throws.
/// </summary>
public DataNode DeepCopy(){var copy=(DataNode)MemberwiseClone();copy.Samples=Samples?.Select(point=>(double[])point.Clone()).ToList();copy.Coefficients=(double[])Coefficients?.Clone();copy.Weights=(double[])Weights?.Clone();copy.Offsets=(double[])Offsets?.Clone();copy.Children=Children.Select(child=>child.DeepCopy()).ToList();return copy;}
}
internal sealed class SectorConfig
{
/// <summary>
/// The first of the ten entries is the same value as the Theme default below.
/// </summary>
public static readonly string[]KnownKeys={Resources.Strings.aTH(),Resources.Strings.BnL(),Resources.Strings.zZ(),Resources.Strings.Bnl(),Resources.Strings.Tx(),Resources.Strings.BTT(),Resources.Strings.Bns(),Resources.Strings.BnM(),Resources.Strings.Bpb(),Resources.Strings.BnT()};
public string Key=Resources.Strings.q();
public string Heading=Resources.Strings.q();
public string Theme=Resources.Strings.aTH();
public string Kind=Resources.Strings.q();
public bool IsVoid;
public bool IsOpen=true;
public double[]Minimums=new double[3];
public double[]Maximums=new double[3];
/// <summary>
/// Keys are matched case-insensitively, and both GetValue and HasValue depend on this.
/// </summary>
public Dictionary<string,double>Values=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
public double Radius;
public double StartAngle=0;
public double SweepAngle=0;
public double Spacing;
public double Ratio;
public double FullCircle=360d;
public string Comment;
public Dictionary<string,string>Extras=new Dictionary<string,string>(StringComparer.Ordinal);
public string Remarks=Resources.Strings.q();
public global::Catalog.LengthSettings Style=null;
public DataNode Outer=null;
public DataNode Inner=null;
public DataNode Middle=null;
public List<double[]>Segments;
public RadialLayout Layout=null;
public double GetValue(string key,double fallback=0d){double value;return Values.TryGetValue(key,out value)?value:fallback;}
/// <summary>
/// A stored value of zero or less counts as absent here, though GetValue would still return it. A
/// null key throws from the dictionary.
/// </summary>
public bool HasValue(string key){return Values.ContainsKey(key)&&Values[key]>0;}
/// <summary>
/// The copy is shallow: arrays, dictionaries, the DataNodes, Style and Layout stay shared with the
/// original, so mutating them through the copy changes both.
/// </summary>
public SectorConfig Copy(){return(SectorConfig)MemberwiseClone();}
}
internal sealed class RadialLayout
{
public int Count=1;
public double Span=360d;
public string Mode=Resources.Strings.q();
public double[]Positions;
/// <summary>
/// Count of 1 or less gives 0. For a full circle (|Span| at least 359.999) the span is split into
/// Count gaps so the last position does not land on the first: Count 4, Span 360 gives 90.
/// Otherwise both ends are included: Count 4, Span 180 gives 60.
/// </summary>
public double Step(){return(Count>1)?(Math.Abs(Span)>=359.999?Span/Count:Span/(Count-1)):0; }
}
internal sealed class SeriesConfig
{
public string Title=Resources.Strings.q();
public string Pattern=Resources.Strings.zZ();
public string Legend=Resources.Strings.q();
public string Axis=Resources.Strings.FK();
public string Caption=Resources.Strings.q();
public double[]Bounds=new double[3];
/// <summary>
/// The three defaults are 0, 0 and 1, unlike Bounds, which starts as three zeros.
/// </summary>
public double[]DefaultValues=new double[]{0d,0d,1d};
public double? MinLimit=null;
public double? MaxLimit=null;
public double Smoothing=0;
public string Name;
public bool IsFilled=false;
public global::Catalog.LengthSettings Appearance=null;
public double[]Data=null;
public bool IsShown=true;
public string Tooltip=Resources.Strings.q();
}
}
