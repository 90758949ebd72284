/*
 * Defines the mutable record types that ReportBuilder passes between its stages, plus a Helpers
 * singleton of small projection, filter and comparison methods. Nearly all types are public-field
 * holders with no logic; the exceptions are Document2.Lookup, the shallow Clone methods on Index
 * and DataProvider, and the Helpers instance methods. Collection fields with an initializer start
 * empty, while those without one, such as Edge2.accounts, DataProvider.lengths and Summary.ranks,
 * start null and must be assigned before use. Many Helpers delegate slots share a signature with
 * one of its instance methods, and several methods compare text against Resources.Strings results,
 * so their outcomes depend on those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calculator;

public sealed partial class ReportBuilder
{
    internal sealed partial class Document2
    {
        /// <summary>
        /// Keys here are composite strings built as key, then the separator from
        /// Resources.Strings.RT(), then subKey, which is the form Lookup rebuilds. The arrays are
        /// double? so single positions can be unset while the array itself exists.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, double?[]> values = new System.Collections.Generic.Dictionary<string, double?[]>();
        /// <summary>
        /// Starts from a resource accessor value; nothing in this type reads or changes it after
        /// construction.
        /// </summary>
        public string cacheKey = Resources.Strings.sO();
        /// <summary>
        /// Defaults to 3 for every new Document2; nothing in this type applies it to the stored
        /// values.
        /// </summary>
        public int precision = 3;
        /// <summary>
        /// Holds plain double arrays, so unlike values it cannot mark a single position as missing;
        /// nothing here keeps its keys in step with values.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, double[]> rawValues = new System.Collections.Generic.Dictionary<string, double[]>();
        public System.Collections.Generic.Dictionary<string, double> totals = new System.Collections.Generic.Dictionary<string, double>();
        public System.Collections.Generic.Dictionary<string, double> weights = new System.Collections.Generic.Dictionary<string, double>();
        /// <summary>
        /// Each entry pairs a string array with one string; the list starts empty and its order is
        /// insertion order.
        /// </summary>
        public System.Collections.Generic.List<System.ValueTuple<string[], string>> pendingKeys = new System.Collections.Generic.List<System.ValueTuple<string[], string>>();

        /// <summary>
        /// Rebuilds the composite key and returns the stored array or null. A null key or subKey
        /// does not throw, because C# string concatenation treats null as empty, so Lookup(null,
        /// "b") searches for the separator followed by "b".
        /// </summary>
        public double?[] Lookup(string key, string subKey) {
            double?[] result;
            // TryGetValue does the lookup in one step; the concatenated key is never null, so the
            // dictionary never sees a null key from this call.
            if (!values.TryGetValue(key + Resources.Strings.RT() + subKey, out result)) {
                // Callers get null both when the composite key is absent and when a null array was
                // stored under it, and cannot tell the two apart from the return value.
                return null;
            }
            return result;
        }
    }

    /// <summary>
    /// Field-only holder; Helpers.GetPartName reads ParameterName and Helpers.GetPartShortName
    /// reads ShortName, so those two are the fields the delegate slots project.
    /// </summary>
    internal sealed class NameParts
    {
        public string Key;
        public string ParameterName;
        public string Guid;
        public string Mode;
        public string Name;
        public string ShortName;
        public string Group;
        public string Suffix;
        /// <summary>
        /// Has no initializer, so it is null until a caller assigns an array.
        /// </summary>
        public string[] tags;
    }

    /// <summary>
    /// Field-only parse progress record; flags default to false, counters and positions to zero,
    /// and both tally dictionaries start empty.
    /// </summary>
    internal sealed class ParseState
    {
        /// <summary>
        /// Completed, Started and Finished are independent booleans; nothing in this type forbids
        /// combinations such as Finished without Started.
        /// </summary>
        public bool Completed;
        public bool HasReference;
        /// <summary>
        /// UnmatchedCount, appliedCount and failedCount all start at zero and are only changed by
        /// callers.
        /// </summary>
        public int UnmatchedCount;
        public int appliedCount;
        public int failedCount;
        /// <summary>
        /// Null until a caller records error text; an empty string and null are different states
        /// here.
        /// </summary>
        public string errorText;
        public bool Started;
        public bool Finished;
        public string currentToken;
        /// <summary>
        /// Initialized from a resource accessor on every new ParseState rather than left null.
        /// </summary>
        public string locale = Resources.Strings.q();
        /// <summary>
        /// counts and seenCounts are separate OrderedDictionary instances, so updating one never
        /// changes the other.
        /// </summary>
        public global::Catalog.OrderedDictionary<string, int> counts = new global::Catalog.OrderedDictionary<string, int>();
        public global::Catalog.OrderedDictionary<string, int> seenCounts = new global::Catalog.OrderedDictionary<string, int>();
        /// <summary>
        /// lineIndex, columnIndex and Depth default to 0; whether they are zero- or one-based is
        /// decided by the code that advances them.
        /// </summary>
        public int lineIndex;
        public int columnIndex;
        public int Depth;
    }

    /// <summary>
    /// Field-only holder of pipe segment and range parameters; every numeric field defaults to 0.0
    /// and every reference field to null.
    /// </summary>
    internal sealed class ApproachParameters
    {
        /// <summary>
        /// Set by GetPipeSegment: diameter and length in metres, unitHeadLoss in m/m, velocity in
        /// m/s.
        /// </summary>
        public double accumulatedFlow;
        /// <summary>
        /// declaredFlow and designFlow sit beside accumulatedFlow as separate values; nothing here
        /// derives one from another.
        /// </summary>
        public double declaredFlow;
        public double designFlow;
        public double diameter;
        public double length;
        public double unitHeadLoss;
        public double velocity;
        /// <summary>
        /// tableSummary, pipeType and pipeTypeSource are plain strings, null until assigned.
        /// </summary>
        public string tableSummary;
        public string pipeType;
        public string pipeTypeSource;
        /// <summary>
        /// Has no initializer, so it is null until a list is assigned; calling Add on a fresh
        /// instance throws NullReferenceException.
        /// </summary>
        public System.Collections.Generic.List<string> segmentNotes;
        /// <summary>
        /// Start, End, Minimum, Maximum, Step, Offset and Factor have no defaults beyond 0.0, and
        /// nothing here checks Minimum against Maximum or that Step is non-zero.
        /// </summary>
        public double Start;
        public double End;
        public double Minimum;
        public double Maximum;
        public double Step;
        public double Offset;
        public double Factor;
        public string mode;
        public string source;
        public string unit;
        /// <summary>
        /// Like segmentNotes, this list starts null and is a different list from segmentNotes once
        /// assigned.
        /// </summary>
        public System.Collections.Generic.List<string> notes;
    }

    /// <summary>
    /// Field-only clearance record; Helpers.IsTypeA through IsTypeD compare Kind with four resource
    /// strings, and IsTypeCFlagged additionally requires flagged to be true.
    /// </summary>
    internal sealed class ClearanceResult
    {
        public long key;
        public string source;
        public double flow;
        public double head;
        /// <summary>
        /// Nullable so an absent velocity differs from zero; usedDefaultVelocity is a separate flag
        /// that nothing here keeps in step with it.
        /// </summary>
        public double? velocity;
        public bool usedDefaultVelocity;
        public string method;
        public string reason;
        public string detail;
        public Z Element;
        /// <summary>
        /// Stored alongside Element; nothing in this type keeps elementId consistent with Element.
        /// </summary>
        public long elementId;
        public string name;
        public string Kind;
        public string Level;
        public string Note;
        public double distance;
        /// <summary>
        /// required is a plain double while actual is nullable, so a missing measured value stays
        /// null instead of reading as 0.0.
        /// </summary>
        public double required;
        public double? actual;
        /// <summary>
        /// Defaults to false; IsTypeCFlagged is the shown method that reads it.
        /// </summary>
        public bool flagged;
    }

    /// <summary>
    /// Declared private, unlike the other nested types, so only code inside ReportBuilder can
    /// create or read it; matched defaults to false.
    /// </summary>
    private sealed class Label2
    {
        public Z Element;
        public string key;
        public string Name;
        public string ShortName;
        public bool matched;
    }

    /// <summary>
    /// Field-only sample record; Helpers.GetMeasure returns loss and Helpers.GetSampleValue returns
    /// Sample, so those are the fields the delegate slots read.
    /// </summary>
    internal sealed class Delta
    {
        public Catalog.A Source;
        public double start;
        public double Sample;
        public double Value;
        public double Limit;
        public double Minimum;
        public double Maximum;
        public double Scale;
        public double Length;
        public double Slope;
        public double Angle;
        public string unit;
        /// <summary>
        /// lower and upper are nullable so a missing bound differs from a bound of zero; Minimum
        /// and Maximum are separate non-nullable fields.
        /// </summary>
        public double? lower;
        public double? upper;
        public Catalog.A connector;
        public double height;
        public double loss;
        public string note;
        public double gain;
        /// <summary>
        /// factor and unitLoss are nullable, while gain, correction and staticCorrection default to
        /// 0.0.
        /// </summary>
        public double? factor;
        public double? unitLoss;
        public double correction;
        public double staticCorrection;
        public double head;
        /// <summary>
        /// The total fields sit beside the per-sample gain, correction and staticCorrection;
        /// nothing here sums them, so they hold whatever a caller stores.
        /// </summary>
        public double totalGain;
        public double totalCorrection;
        public double totalStaticCorrection;
        public double pressure;
    }

    /// <summary>
    /// Field-only node record holding geometry, hydraulic values and links to other records;
    /// samples is the only collection with an initializer.
    /// </summary>
    internal sealed class Account
    {
        public Z Element;
        public string name;
        public string Type;
        public int index;
        public long elementId;
        public int? level;
        public Catalog.A Segment;
        public double distance;
        /// <summary>
        /// Starts as an empty list, so callers can add Delta samples without allocating one first.
        /// </summary>
        public System.Collections.Generic.List<ReportBuilder.Delta> samples = new System.Collections.Generic.List<ReportBuilder.Delta>();
        public bool linked;
        public double length;
        /// <summary>
        /// Start and end coordinates are six independent doubles; length is stored separately and
        /// is not computed from them here.
        /// </summary>
        public double StartX;
        public double StartY;
        public double StartZ;
        public double EndX;
        public double EndY;
        public double EndZ;
        public double Weight;
        public double Spread;
        public double Measure;
        /// <summary>
        /// parameters and segment are two separate ApproachParameters references, both null by
        /// default; nothing here makes them point to the same object.
        /// </summary>
        public ReportBuilder.ApproachParameters parameters;
        public double? velocity;
        /// <summary>
        /// annotation, flag and batch are null until linked; the same Annotation, Flag or Batch
        /// instance may be referenced by more than one Account.
        /// </summary>
        public ReportBuilder.Annotation annotation;
        public ReportBuilder.Flag flag;
        public ReportBuilder.Batch batch;
        public string label;
        public string status;
        public string kind;
        public string system;
        public int sourceIndex;
        /// <summary>
        /// Defaults to 0 when unassigned.
        /// </summary>
        public long parentKey;
        /// <summary>
        /// Null only for nodes directly below a source.
        /// </summary>
        public int? childIndex;
        public Catalog.A entry;
        public double height;
        public bool isMarked;
        /// <summary>
        /// The inherited values default to 0.0 and are independent of the per-sample totals in
        /// samples.
        /// </summary>
        public double inheritedGain;
        public double inheritedCorrection;
        public double inheritedStaticCorrection;
        public double inletHead;
        public double pressure;
        public ReportBuilder.ApproachParameters segment;
        /// <summary>
        /// Nullable so an unset factor differs from 0.0.
        /// </summary>
        public double? setupFactor;
        public string warning;
        public double D;
        public double d;
        public double E;
        public double e;
        public double F;
    }

    /// <summary>
    /// Field-only link record keyed by sourceId, TargetId and key; Helpers.HasElement, GetSourceId
    /// and GetEdgeKey are the shown readers.
    /// </summary>
    internal sealed class Edge2
    {
        public Z Element;
        public long sourceId;
        public long TargetId;
        /// <summary>
        /// Helpers.GetEdgeKey turns this value into text through NumberFormatter.LongToText.
        /// </summary>
        public long key;
        public int rank;
        /// <summary>
        /// level and group are nullable ints, so missing values stay null rather than 0.
        /// </summary>
        public int? level;
        public double distance;
        public Catalog.A Segment;
        public double value;
        public double Reading;
        public string status;
        public string note;
        public bool blocked;
        public double Minimum;
        public double Maximum;
        public string label;
        public string unit;
        public string Result;
        public bool reviewed;
        public double velocity;
        public double Flow;
        public double HeadLoss;
        public double Pressure;
        public string summary;
        /// <summary>
        /// Has no initializer, unlike DataProvider.accounts, so it is null until a caller assigns a
        /// dictionary.
        /// </summary>
        public Catalog.OrderedDictionary<long, ReportBuilder.Account> accounts;
        public int? group;
        public Catalog.A connector;
        public string system;
        public int sourceIndex;
        public long parentKey;
        /// <summary>
        /// Nullable as on Account, so a missing child position stays null rather than reading as 0.
        /// </summary>
        public int? childIndex;
        public double height;
        public string flowSource;
        public double nominalValue;
        public string flowNote;
        /// <summary>
        /// hasAllocation is a separate flag; allocated and fullAllocated default to 0.0 whether or
        /// not it is set.
        /// </summary>
        public bool hasAllocation;
        public double allocated;
        public string sizeKey;
        public string sizeNote;
        public string sizeSource;
        public double fullAllocated;
        public bool isSplit;
        public double inheritedGain;
        public double staticPressure;
    }

    /// <summary>
    /// Field-only index record; Clone copies it and Helpers.CompareByScore sorts instances by
    /// score.
    /// </summary>
    internal sealed class Index
    {
        public string mode;
        public double? totalFlow;
        public double? velocityFactor;
        public double? cost;
        public double? usage;
        public string flowSource;
        public string detail;
        public double? minimumHeight;
        public Z owner;
        /// <summary>
        /// Has no initializer, so it is null until assigned; a clone shares this same list object.
        /// </summary>
        public System.Collections.Generic.List<Catalog.A> holdings;
        /// <summary>
        /// Helpers.CompareByScore orders by this value, highest first.
        /// </summary>
        public double score;
        public double weight;
        public string name;
        public string kind;
        public string Label;
        public string Note;
        public double? lower;
        public double? upper;

        /// <summary>
        /// MemberwiseClone makes a shallow copy: value fields and nullables are copied, but owner
        /// and holdings still refer to the same objects. Adding to clone.holdings therefore changes
        /// the original's list, while assigning a new list to clone.holdings does not.
        /// </summary>
        public ReportBuilder.Index Clone() {
            return (ReportBuilder.Index)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Field-only annotation record; legs starts as an empty list.
    /// </summary>
    internal sealed class Annotation
    {
        public string role;
        public double flow;
        public double velocityFactor;
        public double reserve;
        public string reserveSource;
        public double pressure;
        public int sourceIndex;
        /// <summary>
        /// maxLoss and reserve default to 0.0; reserveSource is null until assigned.
        /// </summary>
        public double maxLoss;
        public string warning;
        public Z Element;
        public string text;
        public string Kind;
        public string Label;
        public string Note;
        public double x;
        public double y;
        public double z;
        public double angle;
        public double Size;
        public int count;
        /// <summary>
        /// A value tuple, so assigning it copies all four items, and changing the copy never
        /// changes this field.
        /// </summary>
        public System.ValueTuple<double, double, double, string> anchor;
        /// <summary>
        /// Starts empty; each leg is a value tuple of three doubles and a string, so items are
        /// stored by value.
        /// </summary>
        public System.Collections.Generic.List<System.ValueTuple<double, double, double, string>> legs = new System.Collections.Generic.List<System.ValueTuple<double, double, double, string>>();
    }

    /// <summary>
    /// Field-only flag record; every bool field defaults to false and every reference field to
    /// null.
    /// </summary>
    internal sealed class Flag
    {
        public long key;
        public int sourceIndex;
        public string system;
        public double flow;
        public double velocityFactor;
        public double setHeight;
        /// <summary>
        /// isDefault and isNegative are independent booleans; nothing here derives isNegative from
        /// pressure.
        /// </summary>
        public bool isDefault;
        public double pressure;
        public string note;
        public bool isNegative;
        public Z Element;
        public long elementId;
        public int index;
        public string name;
        public string Kind;
        public string Label;
        public double x;
        public double y;
        public double z;
        public double Height;
        /// <summary>
        /// active and visible default to false, so a new Flag is both inactive and hidden until
        /// set.
        /// </summary>
        public bool active;
        public bool visible;
    }

    /// <summary>
    /// Field-only point record; the three HasNonZeroValue helpers read only correction.
    /// </summary>
    internal sealed class Point2
    {
        public double pressure;
        public double adjustedPressure;
        /// <summary>
        /// The HasNonZeroValue helpers test this with != 0, so -0.0 counts as zero and NaN counts
        /// as non-zero.
        /// </summary>
        public double correction;
        public double staticPressure;
        public double loss;
        public double X;
        public double Y;
        public double Value;
        public double Angle;
        public double weight;
        public double Offset;
    }

    /// <summary>
    /// Field-only record for a run of points; points starts empty and limit may be null.
    /// </summary>
    internal sealed class Batch
    {
        public long key;
        public int sourceIndex;
        public string system;
        /// <summary>
        /// limit is nullable, and missingLimit and limitSource are separate fields that nothing
        /// here keeps in step with it.
        /// </summary>
        public double? limit;
        public string limitSource;
        public bool missingLimit;
        public double pressure;
        public double staticPressure;
        public string status;
        public Z Element;
        public long elementId;
        public int index;
        public string name;
        public string Code;
        public string Label;
        /// <summary>
        /// Nullable so an unknown diameter differs from 0.0.
        /// </summary>
        public double? diameter;
        public bool closed;
        public double length;
        public double area;
        /// <summary>
        /// Starts as an empty list, so points can be added without allocating one first.
        /// </summary>
        public System.Collections.Generic.List<ReportBuilder.Point2> points = new System.Collections.Generic.List<ReportBuilder.Point2>();
    }

    /// <summary>
    /// Pairs a key with its items list, which starts empty.
    /// </summary>
    internal sealed class Bucket
    {
        public long key;
        public System.Collections.Generic.List<Catalog.A> items = new System.Collections.Generic.List<Catalog.A>();
    }

    /// <summary>
    /// Groups lookup tables and collected lists into one record; lengths, flows and tallies start
    /// null, while every other collection starts empty.
    /// </summary>
    internal sealed class DataProvider
    {
        /// <summary>
        /// Has no initializer, so it is null until assigned, as are flows and tallies.
        /// </summary>
        public System.Collections.Generic.Dictionary<long, double> lengths;
        public System.Collections.Generic.Dictionary<long, double> flows;
        /// <summary>
        /// Helpers offers an entry-by-entry copy for these inner tallies, which Clone does not
        /// perform.
        /// </summary>
        public System.Collections.Generic.Dictionary<long, Catalog.OrderedDictionary<string, int>> tallies;

        /// <summary>
        /// MemberwiseClone is shallow, so the clone and the original share every dictionary, list
        /// and set. Adding an account to the clone's accounts also adds it to the original's; only
        /// assigning a new collection to a field gives the clone its own.
        /// </summary>
        public ReportBuilder.DataProvider Clone() {
            return (ReportBuilder.DataProvider)this.MemberwiseClone();
        }

        /// <summary>
        /// Declared after Clone, but field initializers run on construction regardless of where
        /// they appear, so Clone always sees this dictionary.
        /// </summary>
        public Catalog.OrderedDictionary<long, ReportBuilder.Account> accounts = new Catalog.OrderedDictionary<long, ReportBuilder.Account>();
        public System.Collections.Generic.List<long> accountIds = new System.Collections.Generic.List<long>();
        /// <summary>
        /// Keyed by a (long, string) tuple; positionList is a separate list, and nothing here keeps
        /// the two in the same order or size.
        /// </summary>
        public Catalog.OrderedDictionary<System.ValueTuple<long, string>, ReportBuilder.Edge2> positions = new Catalog.OrderedDictionary<System.ValueTuple<long, string>, ReportBuilder.Edge2>();
        public System.Collections.Generic.List<ReportBuilder.Edge2> positionList = new System.Collections.Generic.List<ReportBuilder.Edge2>();
        public System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> nameList = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> codeList = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> primaryList = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> secondaryList = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> tertiaryList = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Uses an ordinal comparer, so membership is case-sensitive and culture-independent: "Abc"
        /// and "abc" are two entries.
        /// </summary>
        public System.Collections.Generic.HashSet<string> seenNames = new System.Collections.Generic.HashSet<string>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal);
        /// <summary>
        /// Also ordinal, like seenNames; it is a separate set from codeList.
        /// </summary>
        public System.Collections.Generic.HashSet<string> seenCodes = new System.Collections.Generic.HashSet<string>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.Ordinal);
        public System.Collections.Generic.List<ReportBuilder.Annotation> legs = new System.Collections.Generic.List<ReportBuilder.Annotation>();
        public System.Collections.Generic.List<ReportBuilder.Flag> orders = new System.Collections.Generic.List<ReportBuilder.Flag>();
        public System.Collections.Generic.List<ReportBuilder.Batch> batches = new System.Collections.Generic.List<ReportBuilder.Batch>();
        /// <summary>
        /// Keys pair an int with a string, and each value is a list of strings; it starts empty.
        /// </summary>
        public Catalog.OrderedDictionary<System.ValueTuple<int, string>, System.Collections.Generic.List<string>> groups = new Catalog.OrderedDictionary<System.ValueTuple<int, string>, System.Collections.Generic.List<string>>();
        public Catalog.OrderedDictionary<System.ValueTuple<string, string, string>, int> pairCounts = new Catalog.OrderedDictionary<System.ValueTuple<string, string, string>, int>();
        public Catalog.OrderedDictionary<System.ValueTuple<long, string>, string> notes = new Catalog.OrderedDictionary<System.ValueTuple<long, string>, string>();
        public Catalog.OrderedDictionary<System.ValueTuple<long, string>, string> statuses = new Catalog.OrderedDictionary<System.ValueTuple<long, string>, string>();
        /// <summary>
        /// Each extent is a value tuple of two doubles and a string, stored by value under a long
        /// key.
        /// </summary>
        public Catalog.OrderedDictionary<long, System.ValueTuple<double, double, string>> extents = new Catalog.OrderedDictionary<long, System.ValueTuple<double, double, string>>();
        public System.Collections.Generic.List<System.ValueTuple<int, long>> ranks = new System.Collections.Generic.List<System.ValueTuple<int, long>>();
        /// <summary>
        /// Uses the default int comparer; adding an index already present leaves the set unchanged.
        /// </summary>
        public System.Collections.Generic.HashSet<int> seenIndexes = new System.Collections.Generic.HashSet<int>();
        public Catalog.OrderedDictionary<long, ReportBuilder.Bucket> buckets = new Catalog.OrderedDictionary<long, ReportBuilder.Bucket>();
    }

    /// <summary>
    /// Field-only grouping record; ranks, elements and Others have no initializers and are null
    /// until assigned.
    /// </summary>
    internal sealed class Summary
    {
        public int GroupIndex;
        public int Count;
        public ReportBuilder.Index index;
        public System.Collections.Generic.List<int> ranks;
        public System.Collections.Generic.List<Z> elements;
        public System.Collections.Generic.List<Z> Others;
    }

    /// <summary>
    /// Field-only label record of five strings, all null until assigned.
    /// </summary>
    internal sealed class Label3
    {
        public string Name;
        public string Code;
        public string Group;
        public string Note;
        public string Unit;
    }

    private sealed partial class Helpers
    {
        /// <summary>
        /// The static delegate slots have no initializer and start null; invoking one that was
        /// never assigned throws NullReferenceException. CompareByLowestHeight shows the
        /// fill-on-first-use pattern with ?? used elsewhere for such slots.
        /// </summary>
        public static Func<double, double?> ToNullableDoubleFunc;
        public static Func<string, bool> IsNonEmptyFunc;
        public static Func<double?, bool> HasValueFunc;
        public static Func<double?, double> GetValueFunc;
        public static Func<string, bool> IsNonEmptyAltFunc;
        public static Func<string, bool> IsKnownCodeFunc;
        public static Func<string, bool> IsUnknownCodeFunc;
        public static Func<string, bool> ContainsMarkerFunc;
        /// <summary>
        /// Typed to match Now, which returns local time from DateTime.Now.
        /// </summary>
        public static Func<DateTime> NowFunc;
        public static Func<ReportBuilder.NameParts, string> PartNameFunc;
        public static Func<char, bool> IsNonAsciiFunc;
        public static Func<global::Catalog.B, long> ItemIdFunc;
        public static Func<global::Catalog.B, string> ItemNameFunc;
        public static Func<global::Catalog.B, string> ItemNameAltFunc;
        public static Func<ValueTuple<string, string, int[]>, string> GroupNameFunc;
        public static Func<ValueTuple<string, string, int[]>, int[]> GroupFirstIdFunc;
        public static Func<ReportBuilder.Index, Z> OwnerFunc;
        public static Func<double?, bool> HasNonZeroFunc;
        public static Func<double?, double> NonZeroValueFunc;
        public static Func<double?, bool> HasNonZeroAltFunc;
        public static Func<double?, double> NonZeroValueAltFunc;
        public static Func<Match, string> MatchValueFunc;
        public static Func<Match, string> MatchValueAltFunc;
        public static Func<string, bool> ContainsGroupFunc;
        public static Func<string, bool> IsPrimaryCodeFunc;
        public static Func<string, bool> IsSecondaryCodeFunc;
        public static Func<string, bool> IsNotSpecialCodeFunc;
        public static Func<ReportBuilder.NameParts, string> PartShortNameFunc;
        /// <summary>
        /// The four Row slots take a seven-item tuple and return an int, matching the GroupName,
        /// GroupFirstId, GroupFirstIdAlt and TripleSecondAlt overloads that return Item1 through
        /// Item4.
        /// </summary>
        public static Func<ValueTuple<int, int, int, int, global::Catalog.a, string, bool>, int> RowFirstFunc;
        public static Func<ValueTuple<int, int, int, int, global::Catalog.a, string, bool>, int> RowSecondFunc;
        public static Func<ValueTuple<int, int, int, int, global::Catalog.a, string, bool>, int> RowThirdFunc;
        public static Func<ValueTuple<int, int, int, int, global::Catalog.a, string, bool>, int> RowFourthFunc;
        public static Func<string, bool> HasStatusLabelFunc;
        public static Func<string, bool> HasCategoryLabelFunc;
        public static Func<global::Catalog.A, bool> HasItemsFunc;
        public static Func<global::Catalog.A, bool> HasCategoryFunc;
        public static Func<global::Catalog.A, double> AmountFunc;
        public static Func<global::Catalog.A, bool> HasItemsAltFunc;
        public static Func<global::Catalog.A, bool> HasCategoryAltFunc;
        public static Func<global::Catalog.A, double> AmountAltFunc;
        public static Func<ReportBuilder.ClearanceResult, bool> IsTypeAFunc;
        public static Func<ReportBuilder.ClearanceResult, bool> IsTypeBFunc;
        public static Func<ReportBuilder.ClearanceResult, bool> IsTypeCFunc;
        public static Func<ReportBuilder.ClearanceResult, bool> IsTypeDFunc;
        public static Func<ReportBuilder.ClearanceResult, bool> IsTypeCFlaggedFunc;
        public static Func<double?, bool> HasNonZeroThirdFunc;
        public static Func<double?, double> NonZeroValueThirdFunc;
        public static Func<string, ValueTuple<string, string>> TermPairFunc;
        public static Func<KeyValuePair<string, int>, string> CountKeyFunc;
        public static Func<KeyValuePair<string, int>, ValueTuple<string, int>> CountPairFunc;
        public static Func<KeyValuePair<ValueTuple<string, string, double, double>, double>, string> RangeFirstKeyFunc;
        public static Func<KeyValuePair<ValueTuple<string, string, double, double>, double>, string> RangeSecondKeyFunc;
        public static Func<KeyValuePair<ValueTuple<string, string, double, double>, double>, double> RangeThirdKeyFunc;
        public static Func<KeyValuePair<ValueTuple<string, string, double, double>, double>, ValueTuple<string, string, double, double, double>> RangeTupleFunc;
        public static Func<ReportBuilder.Point2, bool> HasNonZeroValueFunc;
        /// <summary>
        /// A Predicate rather than a Func, matching the delegate type that List&lt;T&gt; search
        /// methods such as FindAll and Exists accept.
        /// </summary>
        public static Predicate<global::Catalog.Segment2> IsPrimaryTagPredicate;
        public static Func<global::Catalog.Segment2, bool> IsSecondaryTagFunc;
        public static Func<ReportBuilder.Point2, double> PointYFunc;
        public static Func<ReportBuilder.Point2, bool> HasNonZeroValueAltFunc;
        public static Func<ValueTuple<long, string, string, string, double>, double> EntryValueFunc;
        public static Func<KeyValuePair<long, ReportBuilder.Bucket>, long> BucketIdFunc;
        public static Func<ReportBuilder.Edge2, bool> HasElementFunc;
        public static Func<ReportBuilder.Edge2, long> SourceIdFunc;
        public static Func<IGrouping<long, ReportBuilder.Edge2>, long> GroupKeyFunc;
        public static Func<ReportBuilder.Edge2, string> EdgeKeyFunc;
        public static Func<ReportBuilder.Edge2, long> SourceIdAltFunc;
        public static Func<ReportBuilder.Index, long> OwnerIdFunc;
        public static Func<long, bool> IsNonZeroFunc;
        public static Func<global::Catalog.SampleResult, double> MinimumFunc;
        public static Func<global::Catalog.SampleResult, string> DescriptionFunc;
        public static Func<global::Catalog.SampleResult, long> SampleIdFunc;
        public static Func<KeyValuePair<long, ValueTuple<Z, string, List<global::Catalog.A>>>, long> ElementEntryIdFunc;
        /// <summary>
        /// The Comparison slots match CompareByLowestHeight and CompareByScore and can be passed
        /// directly to List&lt;T&gt;.Sort.
        /// </summary>
        public static Comparison<ValueTuple<long, Z, List<global::Catalog.A>>> LowestHeightComparison;
        public static Comparison<ReportBuilder.Index> ScoreComparison;
        public static Func<global::Catalog.A, bool> HasAlternateCategoryFunc;
        public static Func<global::Catalog.A, string> NameOrDefaultFunc;
        public static Func<double?, bool> HasNonZeroFourthFunc;
        public static Func<double?, double> NonZeroValueFourthFunc;
        public static Func<ReportBuilder.Delta, double> MeasureFunc;
        public static Func<ReportBuilder.Point2, bool> HasNonZeroValueThirdFunc;
        public static Func<global::Catalog.A, bool> HasNoItemsFunc;
        public static Func<KeyValuePair<long, double>, long> LengthKeyFunc;
        public static Func<KeyValuePair<long, double>, double> LengthValueFunc;
        public static Func<KeyValuePair<long, double>, long> FlowKeyFunc;
        public static Func<KeyValuePair<long, double>, double> FlowValueFunc;
        public static Func<KeyValuePair<long, global::Catalog.OrderedDictionary<string, int>>, long> TallyKeyFunc;
        public static Func<KeyValuePair<long, global::Catalog.OrderedDictionary<string, int>>, global::Catalog.OrderedDictionary<string, int>> TallyCloneFunc;
        public static Func<List<int>, int> CountItemsFunc;
        public static Func<ReportBuilder.Delta, double> SampleValueFunc;
        public static Func<ReportBuilder.DataProvider, List<string>> NamesFunc;
        public static Func<ReportBuilder.DataProvider, List<string>> SeenNamesFunc;
        public static Func<ReportBuilder.DataProvider, List<string>> SeenCodesFunc;
        public static Func<ReportBuilder.DataProvider, List<string>> PrimaryListFunc;
        public static Func<ReportBuilder.DataProvider, List<string>> SecondaryListFunc;
        public static Func<ReportBuilder.DataProvider, List<string>> TertiaryListFunc;
        public static Func<global::Catalog.A, bool> SegmentFilterFunc;
        public static Func<global::Catalog.A, bool> SegmentFilterAltFunc;
        public static Func<global::Catalog.A, bool> RouteFilterFunc;
        public static Func<global::Catalog.A, bool> RouteFilterAltFunc;
        public static Func<global::Catalog.A, bool> LinkFilterFunc;
        public static Func<global::Catalog.RecordHeader, int> SegmentKindFunc;
        public static Func<global::Catalog.RecordHeader, long> SegmentIdFunc;
        public static Func<ReportBuilder.Delta, double> MeasurementValueFunc;
        public static Func<ReportBuilder.Delta, double> MeasurementMinimumFunc;
        public static Func<ReportBuilder.Delta, double> MeasurementMaximumFunc;
        public static Func<ReportBuilder.Delta, double> MeasurementScaleFunc;
        public static Func<ReportBuilder.Delta, bool> HasMeasurementFunc;
        public static Func<ReportBuilder.Delta, double> MeasurementLimitFunc;
        public static Func<string, bool> IsValidLabelFunc;
        public static Func<string, string> SecondFieldFunc;
        public static Func<ReportBuilder.Batch, bool> IsCodeMatchFunc;
        public static Func<ReportBuilder.Batch, bool> IsFlaggedFunc;
        public static Func<ReportBuilder.Batch, bool> IsOtherCodeFunc;
        public static Func<KeyValuePair<ValueTuple<long, string>, ReportBuilder.Edge2>, bool> PositionFilterFunc;
        public static Func<KeyValuePair<ValueTuple<long, string>, ReportBuilder.Edge2>, long> PositionIdFunc;
        public static Func<string, string> TextMapFunc;
        public static Func<ReportBuilder.Account, bool> AccountFilterFunc;
        public static Func<ReportBuilder.Account, bool> AccountFilterAltFunc;
        public static Func<ReportBuilder.Edge2, double> ReadingValueFunc;
        public static Func<ReportBuilder.Edge2, bool> DefaultStatusFunc;
        public static Func<ReportBuilder.Account, double> LinkDistanceFunc;
        public static Func<ReportBuilder.Account, double> LinkWeightFunc;
        public static Func<ReportBuilder.Edge2, bool> NotDefaultStatusFunc;
        public static Func<ReportBuilder.Flag, bool> IsFlagSetFunc;
        public static Func<ReportBuilder.Account, bool> AccountCheckFunc;
        public static Func<ReportBuilder.Account, bool> AccountCheckAltFunc;
        public static Func<ReportBuilder.Account, bool> AccountCheckThirdFunc;
        public static Func<ValueTuple<string, string, bool>, bool> EntryFlagFunc;
        public static Func<ValueTuple<string, string, bool>, bool> EntryFlagAltFunc;
        public static Func<ValueTuple<string, string, bool>, string> EntryFirstFunc;
        public static Func<ValueTuple<string, string, bool>, string> EntrySecondFunc;
        public static Func<long, long> IdentityFunc;
        public static Func<ReportBuilder.Annotation, bool> HasAnnotationTextFunc;
        public static Func<global::Catalog.RecordHeader, string> SegmentDetailAFunc;
        public static Func<global::Catalog.RecordHeader, string> SegmentDetailBFunc;
        public static Func<global::Catalog.RecordHeader, string> SegmentDetailCFunc;
        public static Func<string, string> TextTransformFunc;
        public static Func<string, string> TextTransformAltFunc;
        public static Func<KeyValuePair<long, ReportBuilder.Account>, ReportBuilder.Account> AccountValueFunc;
        public static Func<KeyValuePair<long, ReportBuilder.Bucket>, bool> BucketHasItemsFunc;
        public static Func<KeyValuePair<long, ReportBuilder.Bucket>, long> BucketKeyFunc;
        public static Func<long, long> IdentityAltFunc;
        public static Func<ReportBuilder.Account, bool> AccountFilterThirdFunc;
        public static Func<int, string> IndexTextFunc;
        public static Func<KeyValuePair<ValueTuple<string, string, string>, int>, bool> TripleKeyMatchFunc;
        public static Func<string, string> TextMapAltFunc;
        public static Func<string, string> TextMapThirdFunc;
        public static Func<string, string> TextMapFourthFunc;
        public static Comparison<ReportBuilder.Edge2> DistanceComparison;
        public static Func<ReportBuilder.Edge2, double> ReadingDistanceFunc;
        public static Comparison<ReportBuilder.Account> LinkComparison;
        public static Func<ReportBuilder.Account, bool> AccountFilterFourthFunc;
        public static Func<ReportBuilder.Account, bool> AccountFilterFifthFunc;
        public static Func<ReportBuilder.Delta, string> MeasurementTextFunc;
        public static Func<string, string> TextMapFifthFunc;
        public static Func<long, long> IdentityThirdFunc;
        public static Func<KeyValuePair<long, ReportBuilder.Bucket>, long> BucketKeyAltFunc;
        public static Func<long, long> IdentityFourthFunc;
        public static Func<long, string> IdTextFunc;
        public static Comparison<ReportBuilder.Account> MeasureComparison;
        /// <summary>
        /// Maps a long to a string; no cache behavior is set up for it here.
        /// </summary>
        public static Func<long, string> NameCache;
        public static Func<global::Catalog.RecordHeader, string> SegmentFullFunc;
        public static Func<global::Catalog.RecordHeader, string> SegmentShortFunc;
        public static Func<global::Catalog.RecordHeader, string> SegmentTailFunc;
        public static Comparison<ReportBuilder.Account> DestinationComparison;
        public static Comparison<KeyValuePair<ValueTuple<long, string>, ReportBuilder.Edge2>> PositionComparison;
        public static Func<string, string> TextMapSixthFunc;
        public static Comparison<KeyValuePair<ValueTuple<int, string>, List<string>>> GroupKeyComparison;
        public static Comparison<KeyValuePair<ValueTuple<string, string, string>, int>> TripleKeyComparison;
        public static Func<int, string> IndexTextAltFunc;
        public static Func<int, string> IndexTextWrappedFunc;
        public static Comparison<KeyValuePair<ValueTuple<long, string>, ReportBuilder.Edge2>> PositionComparisonAlt;
        public static Comparison<ReportBuilder.Edge2> ByDistanceComparison;
        public static Func<string, bool> TextFilterFunc;
        public static Func<ValueTuple<long, string, long, List<long>>, string> ChainNameFunc;
        public static Func<ValueTuple<long, string, long, List<long>>, long> ChainIdFunc;
        public static Func<ValueTuple<long, string, long, List<long>>, long> ChainParentFunc;
        public static Func<IGrouping<long, ValueTuple<long, string, long, List<long>>>, ValueTuple<long, string, long, List<long>>> ChainFirstFunc;
        public static Func<long, long> IdentityFifthFunc;
        public static Func<long, long> IdentitySixthFunc;
        public static Func<Match, string> MatchTextFunc;
        public static Func<string, bool> TextFilterAltFunc;
        public static Func<global::Catalog.A, Z> ElementFunc;
        public static Func<string, bool> TextFilterThirdFunc;
        public static Func<ValueTuple<int, int, global::Catalog.a>, int> PairFirstFunc;
        public static Func<ValueTuple<int, int, global::Catalog.a>, int> PairSecondFunc;
        public static Func<string, bool> TextFilterFourthFunc;
        public static Func<ValueTuple<int, int, global::Catalog.a>, int> PairFirstAltFunc;
        public static Func<ValueTuple<int, int, global::Catalog.a>, int> PairSecondAltFunc;
        public static Func<Match, string> MatchValue2Func;
        public static Func<Match, ValueTuple<string, int>> MatchWithIndexFunc;
        public static Func<ValueTuple<string, int>, int> IndexOfEntryFunc;
        /// <summary>
        /// Created once when Helpers is first used; the methods are instance members, so delegates
        /// are bound to this single object.
        /// </summary>
        public static readonly ReportBuilder.Helpers Instance = new ReportBuilder.Helpers();

        /// <summary>
        /// Always produces a value-holding nullable, even for NaN.
        /// </summary>
        internal double? ToNullableDouble(double value) {
            return new double?(value);
        }

        /// <summary>
        /// Whitespace-only text counts as non-empty; null text throws NullReferenceException.
        /// </summary>
        internal bool IsNonEmpty(string text) {
            return text.Length > 0;
        }

        internal bool HasValue(double? value) {
            return value.HasValue;
        }

        /// <summary>
        /// Throws InvalidOperationException when the nullable holds no value, so it is meant to
        /// follow a HasValue filter.
        /// </summary>
        internal double GetValue(double? value) {
            return value.Value;
        }

        internal bool IsNonEmptyAlt(string text) {
            return text.Length > 0;
        }

        /// <summary>
        /// Normalizes text through NumberFormatter.ToSearchKey and checks ordinal equality with
        /// either of two resource values; the key is computed once for each comparison.
        /// </summary>
        internal bool IsKnownCode(string text) {
            return global::Catalog.NumberFormatter.ToSearchKey(text) == Resources.Strings.cMf() || global::Catalog.NumberFormatter.ToSearchKey(text) == Resources.Strings.cMG();
        }

        /// <summary>
        /// Given the same search key on each call, this is IsKnownCode negated for text whose key
        /// is non-empty, and false when the key is empty.
        /// </summary>
        internal bool IsUnknownCode(string text) {
            return global::Catalog.NumberFormatter.ToSearchKey(text).Length > 0
                && global::Catalog.NumberFormatter.ToSearchKey(text) != Resources.Strings.cMf()
                && global::Catalog.NumberFormatter.ToSearchKey(text) != Resources.Strings.cMG();
        }

        /// <summary>
        /// string.Contains(string) compares ordinally, so case must match exactly; null text
        /// throws.
        /// </summary>
        internal bool ContainsMarker(string text) {
            return text.Contains(Resources.Strings.cMg());
        }

        /// <summary>
        /// Returns local time, not UTC.
        /// </summary>
        internal DateTime Now() {
            return DateTime.Now;
        }

        internal string GetPartName(ReportBuilder.NameParts parts) {
            return parts.ParameterName;
        }

        /// <summary>
        /// Values above 127 fall outside ASCII: 'é' (233) gives true, '~' (126) and DEL (127) give
        /// false.
        /// </summary>
        internal bool IsNonAscii(char character) {
            return character > 127;
        }

        internal long GetItemId(global::Catalog.B item) {
            return item.Id;
        }

        internal string GetItemName(global::Catalog.B item) {
            return item.Name;
        }

        internal string GetItemNameAlt(global::Catalog.B item) {
            return item.Name;
        }

        /// <summary>
        /// Returns Item1; this GroupName is one of three overloads picked by argument type,
        /// returning string, int or double.
        /// </summary>
        internal string GroupName(ValueTuple<string, string, int[]> group) {
            return group.Item1;
        }

        /// <summary>
        /// Returns the whole Item3 array, not any element of it.
        /// </summary>
        internal int[] GroupFirstId(ValueTuple<string, string, int[]> group) {
            return group.Item3;
        }

        internal Z GetOwner(ReportBuilder.Index index) {
            return index.owner;
        }

        /// <summary>
        /// Null and 0.0 both give false; -0.0 equals 0.0 so also false, while NaN gives true.
        /// </summary>
        internal bool HasNonZero(double? value) {
            return value.HasValue && value.Value != 0d;
        }

        /// <summary>
        /// Assumes HasNonZero already passed; with no value it throws InvalidOperationException.
        /// </summary>
        internal double GetNonZeroValue(double? value) {
            return value.Value;
        }

        internal bool HasNonZeroAlt(double? value) {
            return value.HasValue && value.Value != 0d;
        }

        internal double GetNonZeroValueAlt(double? value) {
            return value.Value;
        }

        internal string MatchValue(Match match) {
            return match.Value;
        }

        internal string MatchValueAlt(Match match) {
            return match.Value;
        }

        /// <summary>
        /// Delegates membership to Enumerable.Contains over ReportBuilder.LongNameSet, which uses
        /// that collection's own Contains when it implements ICollection&lt;string&gt;.
        /// </summary>
        internal bool ContainsGroup(string text) {
            return Enumerable.Contains(ReportBuilder.LongNameSet, text);
        }

        /// <summary>
        /// Plain == against five resource values with no search-key normalization, so case and
        /// spacing must match exactly, unlike IsKnownCode.
        /// </summary>
        internal bool IsPrimaryCode(string code) {
            return code == Resources.Strings.asi() || code == Resources.Strings.asI() || code == Resources.Strings.cMH() || code == Resources.Strings.Buk() || code == Resources.Strings.cMh();
        }

        /// <summary>
        /// Same exact matching as IsPrimaryCode, over four other resource values.
        /// </summary>
        internal bool IsSecondaryCode(string code) {
            return code == Resources.Strings.asj() || code == Resources.Strings.asJ() || code == Resources.Strings.Buj() || code == Resources.Strings.FJ();
        }

        /// <summary>
        /// Excludes six values, four of which (asi, asI, asj, asJ) also appear in IsPrimaryCode or
        /// IsSecondaryCode, so such codes are primary or secondary yet fail this test.
        /// </summary>
        internal bool IsNotSpecialCode(string code) {
            return code != Resources.Strings.asi() && code != Resources.Strings.asj() && code != Resources.Strings.asI() && code != Resources.Strings.asJ() && code != Resources.Strings.yR() && code != Resources.Strings.yQ();
        }

        internal string GetPartShortName(ReportBuilder.NameParts parts) {
            return parts.ShortName;
        }

        /// <summary>
        /// These four overloads take the same seven-item tuple and return Item1, Item2, Item3 and
        /// Item4 respectively.
        /// </summary>
        internal int GroupName(ValueTuple<int, int, int, int, global::Catalog.a, string, bool> row) {
            return row.Item1;
        }

        internal int GroupFirstId(ValueTuple<int, int, int, int, global::Catalog.a, string, bool> row) {
            return row.Item2;
        }

        internal int GroupFirstIdAlt(ValueTuple<int, int, int, int, global::Catalog.a, string, bool> row) {
            return row.Item3;
        }

        internal int TripleSecondAlt(ValueTuple<int, int, int, int, global::Catalog.a, string, bool> row) {
            return row.Item4;
        }

        /// <summary>
        /// Allocates a PrefixFilter holding text and returns true when HasPrefix holds for at least
        /// one entry of StatusLabelSet; an empty set gives false.
        /// </summary>
        internal bool HasStatusLabel(string text) {
            ReportBuilder.PrefixFilter filter = new ReportBuilder.PrefixFilter();
            filter.Prefix = text;
            return ReportBuilder.StatusLabelSet.Any(new Func<string, bool>(filter.HasPrefix));
        }

        /// <summary>
        /// Same shape as HasStatusLabel, using ContainsFilter over CategoryLabelSet.
        /// </summary>
        internal bool HasCategoryLabel(string text) {
            ReportBuilder.ContainsFilter filter = new ReportBuilder.ContainsFilter();
            filter.Filter = text;
            return ReportBuilder.CategoryLabelSet.Any(new Func<string, bool>(filter.FilterContains));
        }

        /// <summary>
        /// True when GetFilteredParents returns at least one entry; HasNoItems is its exact
        /// negation for the same result.
        /// </summary>
        internal bool HasItems(global::Catalog.A item) {
            return ReportBuilder.GetFilteredParents(item).Count > 0;
        }

        /// <summary>
        /// Compares the name from GetNameOrEmpty with one resource value by ordinal equality;
        /// HasCategoryAlt repeats the same test.
        /// </summary>
        internal bool HasCategory(global::Catalog.A item) {
            return ReportBuilder.GetNameOrEmpty(item) == Resources.Strings.aOC();
        }

        /// <summary>
        /// Reads OriginZ directly; GetAmountAlt returns the same field.
        /// </summary>
        internal double GetAmount(global::Catalog.A item) {
            return item.OriginZ;
        }

        internal bool HasItemsAlt(global::Catalog.A item) {
            return ReportBuilder.GetFilteredParents(item).Count > 0;
        }

        internal bool HasCategoryAlt(global::Catalog.A item) {
            return ReportBuilder.GetNameOrEmpty(item) == Resources.Strings.aOC();
        }

        internal double GetAmountAlt(global::Catalog.A item) {
            return item.OriginZ;
        }

        /// <summary>
        /// IsTypeA through IsTypeD each test Kind against a different resource value, so one result
        /// passes at most one of them when those four values differ.
        /// </summary>
        internal bool IsTypeA(ReportBuilder.ClearanceResult result) {
            return result.Kind == Resources.Strings.ams();
        }

        internal bool IsTypeB(ReportBuilder.ClearanceResult result) {
            return result.Kind == Resources.Strings.amx();
        }

        internal bool IsTypeC(ReportBuilder.ClearanceResult result) {
            return result.Kind == Resources.Strings.aNF();
        }

        internal bool IsTypeD(ReportBuilder.ClearanceResult result) {
            return result.Kind == Resources.Strings.aNE();
        }

        /// <summary>
        /// Requires both the same Kind as IsTypeC and flagged set; an unflagged result of that kind
        /// gives false.
        /// </summary>
        internal bool IsTypeCFlagged(ReportBuilder.ClearanceResult result) {
            return result.Kind == Resources.Strings.aNF() && result.flagged;
        }

        internal bool HasNonZeroThird(double? value) {
            return value.HasValue && value.Value != 0d;
        }

        internal double GetNonZeroValueThird(double? value) {
            return value.Value;
        }

        /// <summary>
        /// Pairs the term with its label from TermLabelMap through the indexer; no existence check
        /// runs before the lookup.
        /// </summary>
        internal ValueTuple<string, string> ToTermPair(string term) {
            return new ValueTuple<string, string>(term, ReportBuilder.TermLabelMap[term]);
        }

        /// <summary>
        /// The IsTripleKeyMatch and BucketHasItems overloads are resolved by parameter type; this
        /// one returns the string key of a count entry.
        /// </summary>
        internal string IsTripleKeyMatch(KeyValuePair<string, int> entry) {
            return entry.Key;
        }

        internal ValueTuple<string, int> BucketHasItems(KeyValuePair<string, int> entry) {
            return new ValueTuple<string, int>(entry.Key, entry.Value);
        }

        /// <summary>
        /// For range entries, these overloads return Item1, Item2 and Item3 of the key.
        /// </summary>
        internal string IsTripleKeyMatch(KeyValuePair<ValueTuple<string, string, double, double>, double> entry) {
            return entry.Key.Item1;
        }

        internal string BucketHasItems(KeyValuePair<ValueTuple<string, string, double, double>, double> entry) {
            return entry.Key.Item2;
        }

        internal double BucketKey(KeyValuePair<ValueTuple<string, string, double, double>, double> entry) {
            return entry.Key.Item3;
        }

        /// <summary>
        /// Flattens the four key items and appends the entry's value as a fifth item; for key ("a",
        /// "b", 1.0, 2.0) with value 3.0 it returns ("a", "b", 1.0, 2.0, 3.0).
        /// </summary>
        internal ValueTuple<string, string, double, double, double> BucketKeyAlt(KeyValuePair<ValueTuple<string, string, double, double>, double> entry) {
            return new ValueTuple<string, string, double, double, double>(entry.Key.Item1, entry.Key.Item2, entry.Key.Item3, entry.Key.Item4, entry.Value);
        }

        internal bool HasNonZeroValue(ReportBuilder.Point2 point) {
            return point.correction != 0d;
        }

        /// <summary>
        /// Compares Tag with one resource value; IsSecondaryTag uses a different one.
        /// </summary>
        internal bool IsPrimaryTag(global::Catalog.Segment2 segment) {
            return segment.Tag == Resources.Strings.Io();
        }

        internal bool IsSecondaryTag(global::Catalog.Segment2 segment) {
            return segment.Tag == Resources.Strings.aNU();
        }

        internal double GetY(ReportBuilder.Point2 point) {
            return point.Y;
        }

        internal bool HasNonZeroValueAlt(ReportBuilder.Point2 point) {
            return point.correction != 0d;
        }

        /// <summary>
        /// Returns the double Item5 of the five-item entry.
        /// </summary>
        internal double GroupName(ValueTuple<long, string, string, string, double> entry) {
            return entry.Item5;
        }

        internal long IsTripleKeyMatch(KeyValuePair<long, ReportBuilder.Bucket> entry) {
            return entry.Key;
        }

        /// <summary>
        /// Explicitly guards against a null edge before reading Element, so a null in a sequence
        /// yields false rather than an exception.
        /// </summary>
        internal bool HasElement(ReportBuilder.Edge2 edge) {
            return edge != null && edge.Element != null;
        }

        internal long GetSourceId(ReportBuilder.Edge2 edge) {
            return edge.sourceId;
        }

        internal long GroupFirstItem(IGrouping<long, ReportBuilder.Edge2> group) {
            return group.Key;
        }

        /// <summary>
        /// The text form comes from NumberFormatter.LongToText, so its format is decided there.
        /// </summary>
        internal string GetEdgeKey(ReportBuilder.Edge2 edge) {
            return global::Catalog.NumberFormatter.LongToText(edge.key);
        }

        internal long GetSourceIdAlt(ReportBuilder.Edge2 edge) {
            return edge.sourceId;
        }

        /// <summary>
        /// Delegates to ReportBuilder.GetKey with the owner, which may be null if never assigned.
        /// </summary>
        internal long GetOwnerId(ReportBuilder.Index index) {
            return ReportBuilder.GetKey(index.owner);
        }

        /// <summary>
        /// Filters out the zero id; negative ids pass.
        /// </summary>
        internal bool IsNonZero(long id) {
            return id != 0L;
        }

        internal double GetMinimum(global::Catalog.SampleResult sample) {
            return sample.Minimum;
        }

        internal string GetDescription(global::Catalog.SampleResult sample) {
            return sample.Description;
        }

        internal long GetSampleId(global::Catalog.SampleResult sample) {
            return sample.Id;
        }

        internal long IsTripleKeyMatch(KeyValuePair<long, ValueTuple<Z, string, List<global::Catalog.A>>> entry) {
            return entry.Key;
        }

        /// <summary>
        /// Sorts by the lowest height in each list, highest minimum first, with ties broken by
        /// Item1 ascending. For heights [2.0, 5.0] and [1.0], the minimums 2.0 and 1.0 negate to
        /// -2.0 and -1.0, so the first tuple sorts first. An empty list makes Min throw
        /// InvalidOperationException.
        /// </summary>
        internal int CompareByLowestHeight(ValueTuple<long, Z, List<global::Catalog.A>> first, ValueTuple<long, Z, List<global::Catalog.A>> second) {
            // Creates the converter delegate on first use and stores it in
            // DelegateCache.ReadValue, so later comparisons reuse the same delegate.
            Func<global::Catalog.A, double> height = ReportBuilder.DelegateCache.ReadValue ?? (ReportBuilder.DelegateCache.ReadValue = new Func<global::Catalog.A, double>(ReportBuilder.GetHeightInMeters));
            int result = (-first.Item3.Min(height)).CompareTo(-second.Item3.Min(height));
            if (result == 0) {
                return first.Item1.CompareTo(second.Item1);
            }
            return result;
        }

        /// <summary>
        /// Negating both scores gives descending order; equal scores are not tie-broken, and
        /// List.Sort is unstable, so their relative order may change.
        /// </summary>
        internal int CompareByScore(ReportBuilder.Index first, ReportBuilder.Index second) {
            return (-first.score).CompareTo(-second.score);
        }

        internal bool HasAlternateCategory(global::Catalog.A item) {
            return ReportBuilder.GetNameOrEmpty(item) == Resources.Strings.aSX();
        }

        /// <summary>
        /// An empty name falls back to a resource value; since Length is never negative, &lt;= 0 is
        /// the same as == 0.
        /// </summary>
        internal string GetNameOrDefault(global::Catalog.A item) {
            string name = ReportBuilder.GetNameOrEmpty(item);
            if (name.Length <= 0) {
                return Resources.Strings.pw();
            }
            return name;
        }

        internal bool HasNonZeroFourth(double? value) {
            return value.HasValue && value.Value != 0d;
        }

        internal double GetNonZeroValueFourth(double? value) {
            return value.Value;
        }

        /// <summary>
        /// Returns loss, not the Account field named Measure.
        /// </summary>
        internal double GetMeasure(ReportBuilder.Delta delta) {
            return delta.loss;
        }

        internal bool HasNonZeroValueThird(ReportBuilder.Point2 point) {
            return point.correction != 0d;
        }

        /// <summary>
        /// True exactly when HasItems is false for the same filtered result.
        /// </summary>
        internal bool HasNoItems(global::Catalog.A item) {
            return ReportBuilder.GetFilteredParents(item).Count == 0;
        }

        internal long IsTripleKeyMatch(KeyValuePair<long, double> entry) {
            return entry.Key;
        }

        internal double BucketHasItems(KeyValuePair<long, double> entry) {
            return entry.Value;
        }

        internal long BucketKey(KeyValuePair<long, double> entry) {
            return entry.Key;
        }

        internal double BucketKeyAlt(KeyValuePair<long, double> entry) {
            return entry.Value;
        }

        /// <summary>
        /// Projects the long key of a tally entry.
        /// </summary>
        internal long IsTripleKeyMatch(KeyValuePair<long, global::Catalog.OrderedDictionary<string, int>> entry) {
            return entry.Key;
        }

        /// <summary>
        /// Builds a new OrderedDictionary and copies each pair with Set, so later changes to the
        /// source tally do not reach the copy; the int values are copied by value.
        /// </summary>
        internal global::Catalog.OrderedDictionary<string, int> BucketHasItems(KeyValuePair<long, global::Catalog.OrderedDictionary<string, int>> entry) {
            global::Catalog.OrderedDictionary<string, int> copy = new global::Catalog.OrderedDictionary<string, int>();
            foreach (KeyValuePair<string, int> pair in entry.Value) copy.Set(pair.Key, pair.Value);
            return copy;
        }

        /// <summary>
        /// Counts elements without checking for null; a null list throws.
        /// </summary>
        internal int CountItems(List<int> items) {
            return items.Count;
        }

        /// <summary>
        /// Returns Sample, while GetMeasure returns loss from the same Delta.
        /// </summary>
        internal double GetSampleValue(ReportBuilder.Delta delta) {
            return delta.Sample;
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers that change it change the provider.
        /// </summary>
        internal List<string> GetNames(ReportBuilder.DataProvider provider) {
            return provider.names;
        }

        /// <summary>
        /// Returns the nameList list, not the seenNames set.
        /// </summary>
        internal List<string> GetSeenNames(ReportBuilder.DataProvider provider) {
            return provider.nameList;
        }

        /// <summary>
        /// Returns the codeList list, not the seenCodes set.
        /// </summary>
        internal List<string> GetSeenCodes(ReportBuilder.DataProvider provider) {
            return provider.codeList;
        }
    }
}
