/*
 * Holds the static lookup tables that ReportBuilder reads: label and name sets, rate and rule
 * tables, category colours, scale parameters, term mappings and compiled regular expressions. All
 * of them are built once, during type initialization, from Resources.Strings accessors. Within
 * this file static fields initialize in textual order, so a field derived from others, such as
 * MergedNameSet or ColorValueSet, must stay below its sources. The instance helpers are thin. Some
 * test membership in data.accounts and data.positions, and GetTupleValues reads a record's flows,
 * lengths and tallies with defaults. Predicates such as IsNonPositive and HasPositiveValue decide
 * whether an edge or entry carries a positive quantity. ItemRecord and the Document2 fields only
 * hold data and have no behaviour here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calculator
{
    public sealed partial class ReportBuilder
    {
        /// <summary>
        /// The three accessors yg, yI and aTg also appear, in other orders, in NameSetE and
        /// NameSetR, so a change to one of these labels affects all three sets.
        /// </summary>
        private static readonly string[] FirstLabelSet = new string[] { Resources.Strings.yg(), Resources.Strings.yI(), Resources.Strings.aTg() };
        private static readonly string[] SecondLabelSet = new string[] { Resources.Strings.aTH(), Resources.Strings.aTh(), Resources.Strings.aTI() };
        private static readonly string[] ThirdLabelSet = new string[] { Resources.Strings.aTi(), Resources.Strings.aTJ(), Resources.Strings.aTj(), Resources.Strings.aTK(), Resources.Strings.aTk(), Resources.Strings.aTL(), Resources.Strings.aTl() };
        /// <summary>
        /// Maps exactly four integer codes (2, 6, 9, 26) to the consecutive indices 0 to 3. Reading
        /// an unlisted code through the dictionary indexer throws KeyNotFoundException, so
        /// uncertain codes need TryGetValue or ContainsKey.
        /// </summary>
        private static readonly Dictionary<int, int> ColorIndexByCode = new Dictionary<int, int>
        {
            { 2, 0 }, { 6, 1 }, { 9, 2 }, { 26, 3 }
        };
        private static readonly List<string> PrimaryCodeList = new List<string> { Resources.Strings.aTM(), Resources.Strings.aTm() };
        private static readonly string[] SecondaryCodeArray = new string[] { Resources.Strings.yd(), Resources.Strings.yI() };
        private static readonly List<string> TertiaryCodeList = new List<string> { Resources.Strings.aTN() };
        /// <summary>
        /// Seven triples whose first and second numbers both rise strictly from row to row: the
        /// first goes from 0.1 up to 32.0 and the second from 0.1 up to 1.7. Every number in the
        /// second position of ExtendedRuleTable appears in this first column. Every number in the
        /// third position of ComplexRuleTable appears in the second column. Keeping those tables
        /// aligned means editing the values together.
        /// </summary>
        private static readonly (double, double, string)[] WeightedRateTable = new (double, double, string)[]
        {
            (0.1, 0.1, Resources.Strings.aTn()),
            (0.3, 0.15, Resources.Strings.aTO()),
            (0.4, 0.2, Resources.Strings.aTo()),
            (0.7, 0.25, Resources.Strings.aTP()),
            (1.0, 0.3, Resources.Strings.aTp()),
            (2.8, 0.5, Resources.Strings.aTQ()),
            (32.0, 1.7, Resources.Strings.aTq())
        };
        /// <summary>
        /// Each rule holds an array of strings, a second array that is usually empty, a number and
        /// a result string. Several rules share a first string. The rules led by zQ list the longer
        /// arrays (zQ with abx, aTr or ZZ) before the rule with zQ alone, and zI with ZZ comes
        /// before zI alone, so a first-match scan from the top reaches the more specific rules
        /// first.
        /// </summary>
        private static readonly (string[], string[], double, string)[] ComplexRuleTable = new (string[], string[], double, string)[]
        {
            (new[] { Resources.Strings.ZY() }, new[] { Resources.Strings.zQ() }, 1.7, Resources.Strings.aTq()),
            (new[] { Resources.Strings.zI(), Resources.Strings.ZZ() }, new[] { Resources.Strings.aTH() }, 1.7, Resources.Strings.aTq()),
            (new[] { Resources.Strings.zQ(), Resources.Strings.abx() }, Array.Empty<string>(), 0.15, Resources.Strings.aTR()),
            (new[] { Resources.Strings.zQ(), Resources.Strings.aTr() }, Array.Empty<string>(), 0.15, Resources.Strings.aTS()),
            (new[] { Resources.Strings.zQ(), Resources.Strings.ZZ() }, new[] { Resources.Strings.aTs() }, 0.5, Resources.Strings.aTT()),
            (new[] { Resources.Strings.zQ() }, Array.Empty<string>(), 0.15, Resources.Strings.aTS()),
            (new[] { Resources.Strings.zI() }, Array.Empty<string>(), 0.15, Resources.Strings.aTt()),
            (new[] { Resources.Strings.aTU() }, Array.Empty<string>(), 0.15, Resources.Strings.aTt()),
            (new[] { Resources.Strings.zR() }, Array.Empty<string>(), 0.3, Resources.Strings.zR()),
            (new[] { Resources.Strings.zS() }, Array.Empty<string>(), 0.1, Resources.Strings.zS()),
            (new[] { Resources.Strings.aTu() }, Array.Empty<string>(), 0.1, Resources.Strings.aTV()),
            (new[] { Resources.Strings.aTv() }, Array.Empty<string>(), 0.1, Resources.Strings.aTW()),
            (new[] { Resources.Strings.aTw() }, Array.Empty<string>(), 0.1, Resources.Strings.aTX()),
            (new[] { Resources.Strings.zO() }, Array.Empty<string>(), 0.2, Resources.Strings.aTx()),
            (new[] { Resources.Strings.zP() }, new[] { Resources.Strings.aTY() }, 0.2, Resources.Strings.aTx()),
            (new[] { Resources.Strings.aTy() }, Array.Empty<string>(), 0.3, Resources.Strings.aTZ()),
            (new[] { Resources.Strings.aTz() }, Array.Empty<string>(), 0.3, Resources.Strings.aTZ()),
            (new[] { Resources.Strings.atA() }, Array.Empty<string>(), 0.3, Resources.Strings.aTZ()),
            (new[] { Resources.Strings.ata() }, Array.Empty<string>(), 0.3, Resources.Strings.aTZ()),
            (new[] { Resources.Strings.zj() }, Array.Empty<string>(), 0.15, Resources.Strings.atB()),
            (new[] { Resources.Strings.zl() }, Array.Empty<string>(), 0.25, Resources.Strings.zl()),
            (new[] { Resources.Strings.zm() }, Array.Empty<string>(), 0.25, Resources.Strings.zm()),
            (new[] { Resources.Strings.atb() }, Array.Empty<string>(), 0.2, Resources.Strings.atC()),
            (new[] { Resources.Strings.atc() }, Array.Empty<string>(), 0.2, Resources.Strings.atC())
        };
        /// <summary>
        /// Each row holds a result string, a number, a required-strings array, a second array that
        /// is mostly empty, and a final string that is null in most rows. Code reading the last
        /// element must therefore handle null. The rows led by atd go from two-element arrays down
        /// to the single-element atd row. aTS, atF and atH each head two rows with different
        /// arrays.
        /// </summary>
        private static readonly (string, double, string[], string[], string)[] ExtendedRuleTable = new (string, double, string[], string[], string)[]
        {
            (Resources.Strings.atD(), 0.3, new[] { Resources.Strings.atd(), Resources.Strings.atE() }, Array.Empty<string>(), Resources.Strings.ate()),
            (Resources.Strings.aTS(), 0.3, new[] { Resources.Strings.atd(), Resources.Strings.aTr() }, Array.Empty<string>(), null),
            (Resources.Strings.atF(), 2.8, new[] { Resources.Strings.atd(), Resources.Strings.zE() }, Array.Empty<string>(), null),
            (Resources.Strings.atF(), 2.8, new[] { Resources.Strings.atd(), Resources.Strings.atf() }, new[] { Resources.Strings.atG() }, null),
            (Resources.Strings.aTS(), 0.3, new[] { Resources.Strings.atd() }, Array.Empty<string>(), Resources.Strings.atg()),
            (Resources.Strings.atH(), 32.0, new[] { Resources.Strings.ath() }, new[] { Resources.Strings.atI() }, null),
            (Resources.Strings.atH(), 32.0, new[] { Resources.Strings.ati(), Resources.Strings.atf() }, new[] { Resources.Strings.atJ() }, null),
            (Resources.Strings.atj(), 0.3, new[] { Resources.Strings.atK() }, Array.Empty<string>(), null),
            (Resources.Strings.zR(), 1.0, new[] { Resources.Strings.atk() }, Array.Empty<string>(), null),
            (Resources.Strings.atL(), 1.0, new[] { Resources.Strings.atl() }, Array.Empty<string>(), Resources.Strings.atM()),
            (Resources.Strings.zS(), 0.1, new[] { Resources.Strings.atm() }, Array.Empty<string>(), null),
            (Resources.Strings.atN(), 0.1, new[] { Resources.Strings.atn() }, Array.Empty<string>(), Resources.Strings.atO()),
            (Resources.Strings.aTV(), 0.1, new[] { Resources.Strings.ato() }, Array.Empty<string>(), null),
            (Resources.Strings.atP(), 0.4, new[] { Resources.Strings.atp() }, Array.Empty<string>(), Resources.Strings.atQ()),
            (Resources.Strings.aTW(), 0.1, new[] { Resources.Strings.atq(), Resources.Strings.atR() }, Array.Empty<string>(), null),
            (Resources.Strings.atr(), 0.4, new[] { Resources.Strings.atq() }, Array.Empty<string>(), null),
            (Resources.Strings.atS(), 1.0, new[] { Resources.Strings.ats() }, Array.Empty<string>(), null),
            (Resources.Strings.atT(), 1.0, new[] { Resources.Strings.att() }, Array.Empty<string>(), null),
            (Resources.Strings.atC(), 0.4, new[] { Resources.Strings.atU() }, Array.Empty<string>(), null),
            (Resources.Strings.atu(), 0.1, new[] { Resources.Strings.atV(), Resources.Strings.atR() }, Array.Empty<string>(), null),
            (Resources.Strings.atv(), 0.7, new[] { Resources.Strings.atW() }, Array.Empty<string>(), null),
            (Resources.Strings.zm(), 0.7, new[] { Resources.Strings.atw() }, Array.Empty<string>(), null),
            (Resources.Strings.atB(), 0.3, new[] { Resources.Strings.atX() }, Array.Empty<string>(), null),
            (Resources.Strings.atx(), 0.3, new[] { Resources.Strings.atY() }, new[] { Resources.Strings.aty() }, null),
            (Resources.Strings.atZ(), 0.3, new[] { Resources.Strings.atz() }, Array.Empty<string>(), Resources.Strings.aUA())
        };
        /// <summary>
        /// Seven public tuples, each holding two strings and a three-component integer array with
        /// every component between 0 and 255. Readonly fixes only the array reference: callers can
        /// still replace elements. ColorValueSet is computed once and would not reflect such
        /// changes.
        /// </summary>
        public static readonly (string, string, int[])[] Categories = new (string, string, int[])[]
        {
            (Resources.Strings.akM(), Resources.Strings.aUa(), new[] { 200, 0, 120 }),
            (Resources.Strings.akm(), Resources.Strings.aUB(), new[] { 230, 100, 0 }),
            (Resources.Strings.akn(), Resources.Strings.aUb(), new[] { 60, 150, 0 }),
            (Resources.Strings.akO(), Resources.Strings.aUC(), new[] { 0, 115, 50 }),
            (Resources.Strings.ako(), Resources.Strings.aUc(), new[] { 0, 130, 150 }),
            (Resources.Strings.akP(), Resources.Strings.aUD(), new[] { 0, 60, 220 }),
            (Resources.Strings.akN(), Resources.Strings.aUd(), new[] { 210, 0, 0 })
        };
        /// <summary>
        /// Has the same shape as a Categories entry. Its integer triple is also added to
        /// ColorValueSet.
        /// </summary>
        public static readonly (string, string, int[]) DefaultCategory = (Resources.Strings.alK(), Resources.Strings.aUE(), new[] { 64, 64, 64 });
        /// <summary>
        /// Fourteen three-component integer triples, each component between 0 and 255. None repeats
        /// another row or any Categories triple.
        /// </summary>
        private static readonly int[][] RgbColorArray = new[]
        {
            new[] { 255, 230, 0 },
            new[] { 255, 140, 0 },
            new[] { 0, 176, 80 },
            new[] { 0, 110, 40 },
            new[] { 160, 32, 140 },
            new[] { 100, 0, 110 },
            new[] { 255, 0, 0 },
            new[] { 200, 0, 200 },
            new[] { 255, 170, 200 },
            new[] { 120, 200, 80 },
            new[] { 0, 160, 70 },
            new[] { 0, 140, 140 },
            new[] { 0, 90, 200 },
            new[] { 230, 0, 0 }
        };
        /// <summary>
        /// Built once in three steps. Each Categories tuple is projected to an int[] with
        /// Helpers.Instance.GroupFirstId, then DefaultCategory.Item3 and every RgbColorArray row
        /// are appended, and each int[] is turned into a string with Helpers.Instance.JoinIndexes.
        /// The HashSet drops strings that come out equal, so its Count can be below the 7 + 1 + 14
        /// = 22 inputs. This field must stay below its three sources; otherwise a null would enter
        /// the LINQ chain and type initialization would fail.
        /// </summary>
        private static readonly HashSet<string> ColorValueSet = new HashSet<string>(Categories.Select(new Func<(string, string, int[]), int[]>(Helpers.Instance.GroupFirstId)).Concat(new[] { DefaultCategory.Item3 }).Concat(RgbColorArray).Select(new Func<int[], string>(Helpers.Instance.JoinIndexes)));
        private static readonly string[] EntryLabelSet = new string[] { Resources.Strings.aTL(), Resources.Strings.aUe(), Resources.Strings.aUF() };
        private static readonly string[] ExtraLabelSet = new string[] { Resources.Strings.zW(), Resources.Strings.aUf(), Resources.Strings.aUG(), Resources.Strings.aUg() };
        private static readonly string[] StatusLabelSet = new string[] { Resources.Strings.aUH(), Resources.Strings.aUh(), Resources.Strings.aUI() };
        private static readonly string[] CategoryLabelSet = new string[] { Resources.Strings.aUi(), Resources.Strings.aUJ(), Resources.Strings.zC(), Resources.Strings.aUj(), Resources.Strings.aUK(), Resources.Strings.aUk(), Resources.Strings.aUL() };
        private static readonly string[] SingleLabelSet = new string[] { Resources.Strings.aUl() };
        private static readonly string[] UnitLabelSet = new string[] { Resources.Strings.aUM(), Resources.Strings.tN(), Resources.Strings.tn(), Resources.Strings.tP() };
        private static readonly string[] GroupLabelSet = new string[] { Resources.Strings.aUm(), Resources.Strings.aUN(), Resources.Strings.aUn(), Resources.Strings.aUO(), Resources.Strings.aUo(), Resources.Strings.aUP() };
        private static readonly string[] TypeLabelSet = new string[] { Resources.Strings.aUp(), Resources.Strings.aUQ(), Resources.Strings.td(), Resources.Strings.tD(), Resources.Strings.tA(), Resources.Strings.tF(), Resources.Strings.aUq(), Resources.Strings.tc() };
        /// <summary>
        /// Two keys, each mapped to three numbers, and in both rows the third number is the second
        /// plus 3.0. The collection initializer calls Add, so if the two resources ever returned
        /// the same string, type initialization would throw ArgumentException.
        /// </summary>
        private static readonly Dictionary<string, (double, double, double)> ScaleParameterMap = new Dictionary<string, (double, double, double)>
        {
            { Resources.Strings.akf(), (0.0008695, 1.75, 4.75) },
            { Resources.Strings.akG(), (0.002021, 1.88, 4.88) }
        };
        /// <summary>
        /// Uses the same two keys as ScaleParameterMap. A key present in one map is present in the
        /// other only while both are edited together.
        /// </summary>
        private static readonly Dictionary<string, string> ScaleUnitMap = new Dictionary<string, string>
        {
            { Resources.Strings.akf(), Resources.Strings.aUR() },
            { Resources.Strings.akG(), Resources.Strings.aUr() }
        };
        private static readonly string[] ShortLabelSet = new string[] { Resources.Strings.tm(), Resources.Strings.to(), Resources.Strings.tN(), Resources.Strings.tP(), Resources.Strings.tn(), Resources.Strings.tK(), Resources.Strings.tl(), Resources.Strings.tp() };
        private static readonly string[] NumberedLabelSet = new string[] { Resources.Strings.Ue(), Resources.Strings.UF(), Resources.Strings.Uf(), Resources.Strings.UG(), Resources.Strings.Ug(), Resources.Strings.UH(), Resources.Strings.Uh(), Resources.Strings.UI(), Resources.Strings.Ui() };
        /// <summary>
        /// Seventeen labels, listed in the same order as the keys of TermLabelMap.
        /// </summary>
        private static readonly string[] TermLabelSet = new string[] { Resources.Strings.Tn(), Resources.Strings.TO(), Resources.Strings.To(), Resources.Strings.TP(), Resources.Strings.rY(), Resources.Strings.Tp(), Resources.Strings.rX(), Resources.Strings.SE(), Resources.Strings.TQ(), Resources.Strings.akp(), Resources.Strings.SC(), Resources.Strings.Tq(), Resources.Strings.TR(), Resources.Strings.Tr(), Resources.Strings.lH(), Resources.Strings.TS(), Resources.Strings.Ts() };
        /// <summary>
        /// One entry for each of the 17 TermLabelSet labels, each mapped to a display string.
        /// Because the initializer uses Add, two labels that resolve to the same string would throw
        /// during type initialization.
        /// </summary>
        private static readonly Dictionary<string, string> TermLabelMap = new Dictionary<string, string>
        {
            { Resources.Strings.Tn(), Resources.Strings.UJ() }, { Resources.Strings.TO(), Resources.Strings.Uj() }, { Resources.Strings.To(), Resources.Strings.UK() }, { Resources.Strings.TP(), Resources.Strings.Uk() }, { Resources.Strings.rY(), Resources.Strings.aUS() }, { Resources.Strings.Tp(), Resources.Strings.aUs() }, { Resources.Strings.rX(), Resources.Strings.aUT() },
            { Resources.Strings.SE(), Resources.Strings.Um() }, { Resources.Strings.TQ(), Resources.Strings.UN() }, { Resources.Strings.akp(), Resources.Strings.aUt() }, { Resources.Strings.SC(), Resources.Strings.Un() }, { Resources.Strings.Tq(), Resources.Strings.aUU() }, { Resources.Strings.TR(), Resources.Strings.aUu() }, { Resources.Strings.Tr(), Resources.Strings.aUV() },
            { Resources.Strings.lH(), Resources.Strings.aUv() }, { Resources.Strings.TS(), Resources.Strings.aUW() }, { Resources.Strings.Ts(), Resources.Strings.aUw() }
        };
        /// <summary>
        /// Each rule pairs one or two strings with a target label. Every target (TR, TS, Tq or lH)
        /// is a key of TermLabelMap, so the result of any rule can be translated further through
        /// that dictionary. The two-string rules all start with Zv or ZZ.
        /// </summary>
        private static readonly List<(string[], string)> PairRuleList = new List<(string[], string)>
        {
            ( new[] { Resources.Strings.Zv(), Resources.Strings.asV() }, Resources.Strings.TR() ),
            ( new[] { Resources.Strings.ZZ(), Resources.Strings.TW() }, Resources.Strings.TR() ),
            ( new[] { Resources.Strings.ZZ(), Resources.Strings.TV() }, Resources.Strings.TS() ),
            ( new[] { Resources.Strings.ZZ(), Resources.Strings.Tx() }, Resources.Strings.Tq() ),
            ( new[] { Resources.Strings.Zv(), Resources.Strings.Tx() }, Resources.Strings.Tq() ),
            ( new[] { Resources.Strings.Zv(), Resources.Strings.TX() }, Resources.Strings.Tq() ),
            ( new[] { Resources.Strings.aUX() }, Resources.Strings.TS() ),
            ( new[] { Resources.Strings.aUx() }, Resources.Strings.Tq() ),
            ( new[] { Resources.Strings.aUY() }, Resources.Strings.Tq() ),
            ( new[] { Resources.Strings.aUy() }, Resources.Strings.TR() ),
            ( new[] { Resources.Strings.aUZ() }, Resources.Strings.lH() )
        };
        private static readonly string[] PairNameSetA = new string[] { Resources.Strings.yc(), Resources.Strings.xK() };
        private static readonly string[] TripleNameSet = new string[] { Resources.Strings.yF(), Resources.Strings.yd(), Resources.Strings.yI() };
        /// <summary>
        /// Concatenates PairNameSetA with yF and yd into a new array: yc, xK, yF, yd. It must stay
        /// below PairNameSetA; otherwise Concat would receive null during type initialization and
        /// throw. NameSetH holds the same four strings in a different order.
        /// </summary>
        private static readonly string[] MergedNameSet = PairNameSetA.Concat(new[] { Resources.Strings.yF(), Resources.Strings.yd() }).ToArray();
        private static readonly string[] NameSetB = new string[] { Resources.Strings.aLf(), Resources.Strings.akh() };
        private static readonly string[] NameSetC = new string[] { Resources.Strings.yc(), Resources.Strings.xK() };
        private static readonly string[] NameSetD = new string[] { Resources.Strings.yF(), Resources.Strings.yd() };
        private static readonly string[] KeyNameSet = new string[]
        {
            Resources.Strings.aUz(), Resources.Strings.auA(), Resources.Strings.aua(), Resources.Strings.auB(), Resources.Strings.aub(), Resources.Strings.auC(), Resources.Strings.auc(), Resources.Strings.auD(), Resources.Strings.aud(), Resources.Strings.auE(), Resources.Strings.aue(), Resources.Strings.auF(), Resources.Strings.auf(), Resources.Strings.auG(), Resources.Strings.aug()
        };
        private static readonly (string, string, string)[] TripleTupleSet = new (string, string, string)[]
        {
            ( Resources.Strings.auH(), Resources.Strings.auh(), Resources.Strings.auI() ),
            ( Resources.Strings.aui(), Resources.Strings.auJ(), Resources.Strings.auj() )
        };
        private static readonly string[] ShortCodeSet = new string[] { Resources.Strings.aMQ(), Resources.Strings.aki(), Resources.Strings.aMs(), Resources.Strings.aMt(), Resources.Strings.aMV() };
        /// <summary>
        /// These Regex objects are compiled from resource patterns during type initialization. An
        /// invalid pattern throws at that point, and the error surfaces as
        /// TypeInitializationException on first use of ReportBuilder. CultureInvariant only affects
        /// case-insensitive matching.
        /// </summary>
        private static readonly Regex CultureRegexA = new Regex(Resources.Strings.auK(), RegexOptions.CultureInvariant);
        private static readonly Regex CultureRegexB = new Regex(Resources.Strings.auk(), RegexOptions.CultureInvariant);
        private static readonly Regex CultureRegexC = new Regex(Resources.Strings.auL(), RegexOptions.CultureInvariant);
        private static readonly string[] LongNameSet = new string[] { Resources.Strings.aul(), Resources.Strings.auM(), Resources.Strings.aum(), Resources.Strings.auN(), Resources.Strings.zZ(), Resources.Strings.aun(), Resources.Strings.auO(), Resources.Strings.aTd(), Resources.Strings.auo(), Resources.Strings.auP(), Resources.Strings.zY(), Resources.Strings.aup(), Resources.Strings.aks(), Resources.Strings.auQ(), Resources.Strings.auq(), Resources.Strings.aoN(), Resources.Strings.akL(), Resources.Strings.auR(), Resources.Strings.aur(), Resources.Strings.aUI(), Resources.Strings.auS(), Resources.Strings.aus(), Resources.Strings.auT(), Resources.Strings.aut(), Resources.Strings.auU(), Resources.Strings.zy(), Resources.Strings.auu(), Resources.Strings.auV(), Resources.Strings.akj(), Resources.Strings.asV() };
        private static readonly string[] NameSetE = new string[] { Resources.Strings.yI(), Resources.Strings.yg(), Resources.Strings.aTg(), Resources.Strings.yd(), Resources.Strings.auv(), Resources.Strings.aFY() };
        /// <summary>
        /// Holds the same three strings as NameSetK plus an explicit null element. Membership
        /// checks against this array therefore also match null, and code iterating it must not
        /// dereference the last element.
        /// </summary>
        private static readonly string[] NullableNameSet = new string[] { Resources.Strings.Ij(), Resources.Strings.akw(), Resources.Strings.akx(), null };
        private static readonly string[] NameSetF = new string[] { Resources.Strings.auW(), Resources.Strings.auw(), Resources.Strings.auX(), Resources.Strings.aux() };
        private static readonly string[] NameSetG = new string[] { Resources.Strings.auY(), Resources.Strings.auy(), Resources.Strings.auZ() };
        private static readonly Regex PatternRegexA = new Regex(Resources.Strings.auz(), RegexOptions.CultureInvariant);
        private static readonly string[] NameSetH = new string[] { Resources.Strings.yF(), Resources.Strings.yd(), Resources.Strings.yc(), Resources.Strings.xK() };
        private static readonly string[] NameSetI = new string[] { Resources.Strings.aVA(), Resources.Strings.aVa() };
        private static readonly string[] NameSetJ = new string[] { Resources.Strings.aVB(), Resources.Strings.aVb(), Resources.Strings.aCq(), Resources.Strings.aVC(), Resources.Strings.aVc(), Resources.Strings.aVD(), Resources.Strings.aVd(), Resources.Strings.aVE(), Resources.Strings.aVe(), Resources.Strings.aVF(), Resources.Strings.aVf(), Resources.Strings.aVG(), Resources.Strings.aVg(), Resources.Strings.aVH(), Resources.Strings.aVh(), Resources.Strings.aVI(), Resources.Strings.aVi() };
        private static readonly string[] NameSetK = new string[] { Resources.Strings.Ij(), Resources.Strings.akw(), Resources.Strings.akx() };
        /// <summary>
        /// All seven strings are drawn from NameSetJ.
        /// </summary>
        private static readonly string[] NameSetL = new string[] { Resources.Strings.aVe(), Resources.Strings.aVE(), Resources.Strings.aVF(), Resources.Strings.aVH(), Resources.Strings.aVh(), Resources.Strings.aVI(), Resources.Strings.aVi() };
        /// <summary>
        /// These are the first three strings of NameSetJ, in the same order.
        /// </summary>
        private static readonly string[] NameSetM = new string[] { Resources.Strings.aVB(), Resources.Strings.aVb(), Resources.Strings.aCq() };
        private static readonly string[] NameSetN = new string[] { Resources.Strings.auW(), Resources.Strings.auY(), Resources.Strings.aVJ() };
        private static readonly string[] NameSetO = new string[] { Resources.Strings.asK(), Resources.Strings.ask(), Resources.Strings.asL(), Resources.Strings.asl(), Resources.Strings.asM() };
        private static readonly string[] NameSetP = new string[] { Resources.Strings.aUI(), Resources.Strings.aVj(), Resources.Strings.aVD(), Resources.Strings.aVc(), Resources.Strings.aVK(), Resources.Strings.aVB(), Resources.Strings.aVb(), Resources.Strings.aVC(), Resources.Strings.aVk(), Resources.Strings.aCq() };
        private static readonly string[] NameSetQ = new string[] { Resources.Strings.aVL(), Resources.Strings.aVl(), Resources.Strings.aVM(), Resources.Strings.aVm(), Resources.Strings.aVN(), Resources.Strings.aVn(), Resources.Strings.aVO(), Resources.Strings.aVo(), Resources.Strings.aVP(), Resources.Strings.aVp(), Resources.Strings.aVQ(), Resources.Strings.aVq(), Resources.Strings.aVR() };
        /// <summary>
        /// A separate Regex instance built from the same auz pattern as PatternRegexA, so the two
        /// match identically.
        /// </summary>
        private static readonly Regex PatternRegexB = new Regex(Resources.Strings.auz(), RegexOptions.CultureInvariant);
        private static readonly Regex PatternRegexC = new Regex(Resources.Strings.aMd(), RegexOptions.CultureInvariant);
        private static readonly string[] NameSetR = new string[] { Resources.Strings.yg(), Resources.Strings.yF(), Resources.Strings.yd(), Resources.Strings.yI(), Resources.Strings.aTg(), Resources.Strings.auv(), Resources.Strings.aFY() };
        private static readonly Regex PatternRegexD = new Regex(Resources.Strings.aVr(), RegexOptions.CultureInvariant);
        private static readonly Regex PatternRegexE = new Regex(Resources.Strings.aVS(), RegexOptions.CultureInvariant);
        private static readonly Regex PatternRegexF = new Regex(Resources.Strings.Tl(), RegexOptions.CultureInvariant);
        private static readonly Regex PatternRegexG = new Regex(Resources.Strings.TM(), RegexOptions.CultureInvariant);
        private static readonly Regex PatternRegexH = new Regex(Resources.Strings.Tm(), RegexOptions.CultureInvariant);
        private static readonly Regex PatternRegexI = new Regex(Resources.Strings.TN(), RegexOptions.CultureInvariant);
        private static readonly string[] NameSetS = new string[] { Resources.Strings.aVs(), Resources.Strings.aTb(), Resources.Strings.aVT() };
        /// <summary>
        /// Writes lower and upper into documentRef.Document.values under two keys, each formed by
        /// appending a different resource suffix to name. The indexer replaces anything already
        /// stored for that name, so a second call with the same name overwrites the first pair.
        /// Elements of either array may be null.
        /// </summary>
        private static void StoreRanges(string name, System.Nullable<double>[] lower, System.Nullable<double>[] upper, ref DocumentRef documentRef)
        {
            documentRef.Document.values[name + Resources.Strings.aVt()] = lower;
            documentRef.Document.values[name + Resources.Strings.uQ()] = upper;
        }
        /// <summary>
        /// Membership test on data.accounts by id. GetEntry reads from the same collection.
        /// </summary>
        private bool ContainsKey(long id)
        {
            return this.data.accounts.ContainsKey(id);
        }
        /// <summary>
        /// Returns the Element of the account stored under id. How Get treats an absent id is
        /// decided by data.accounts, so ContainsKey gives callers a way to check first.
        /// </summary>
        private Z GetEntry(long id)
        {
            return this.data.accounts.Get(id).Element;
        }
        /// <summary>
        /// True only when the bucket holds at least one item and its key is also an account id.
        /// Because the bucket check comes first, empty buckets skip the accounts lookup. For
        /// example, key 7 with two items and account 7 present gives true, while the same key with
        /// an empty items list gives false without querying accounts.
        /// </summary>
        private bool HasEntryWithKey(System.Collections.Generic.KeyValuePair<long, Bucket> entry)
        {
            if (entry.Value.items.Count > 0)
            {
                return this.data.accounts.ContainsKey(entry.Key);
            }
            return false;
        }
        /// <summary>
        /// When computeAllocations is off, only Flow decides the result. When it is on, a positive
        /// allocation counts as positive regardless of Flow: allocated 2.5 with Flow -1 gives
        /// false, while allocated 0 with Flow 0 gives true. A NaN Flow fails the &lt;= test, so it
        /// yields false.
        /// </summary>
        private bool IsNonPositive(Edge2 edge)
        {
            if (!this.computeAllocations)
            {
                return edge.Flow <= 0.0;
            }
            if (edge.allocated <= 0.0)
            {
                return edge.Flow <= 0.0;
            }
            return false;
        }
        /// <summary>
        /// A missing numeric value and an explicit zero both come back as 0, so callers cannot tell
        /// the two apart from this result.
        /// </summary>
        internal static double GetValueOrZero(Z element)
        {
            return TryGetNumeric(element, Resources.Strings.aMZ()).GetValueOrDefault();
        }
        /// <summary>
        /// Looks up the same id in three dictionaries of the record and substitutes 0, 0 and a new
        /// empty dictionary for any miss. The empty dictionary is created fresh on each miss and is
        /// not added to tallies.
        /// </summary>
        private static System.ValueTuple<double, double, Catalog.OrderedDictionary<string, int>> GetTupleValues(ref RecordRef recordRef, ref IdBox idBox)
        {
            double value;
            bool flag = recordRef.Record.flows.TryGetValue(idBox.Id, out value);
            double value2;
            bool flag2 = recordRef.Record.lengths.TryGetValue(idBox.Id, out value2);
            Catalog.OrderedDictionary<string, int> value3;
            bool flag3 = recordRef.Record.tallies.TryGetValue(idBox.Id, out value3);
            return new System.ValueTuple<double, double, Catalog.OrderedDictionary<string, int>>(flag ? value : 0, flag2 ? value2 : 0, (!flag3) ? new Catalog.OrderedDictionary<string, int>() : value3);
        }
        /// <summary>
        /// Returns true at the first positive quantity it finds. It checks in this order: flows
        /// into the target from each filtered child, then the numeric parameters aMX, aMY and aMx,
        /// each read first on the target and then on its parent. For example, if no child flow is
        /// positive and aMY is 0 on the target but 3 on the parent, the result is true. It returns
        /// false when nothing exceeds zero.
        /// </summary>
        private bool HasPositiveValue(ref EntryRef entryRef)
        {
            foreach (Catalog.A source in GetFilteredChildren(entryRef.Target))
            {
                string category = this.ResolveCategory(source);
                // A null category, or any category other than akw, falls back to Ij, so only an
                // exact akw result passes akw to FindFlowFromSource.
                if (this.FindFlowFromSource(entryRef.Target, source, (category == Resources.Strings.akw()) ? Resources.Strings.akw() : Resources.Strings.Ij()).Item1 > 0.0)
                {
                    return true;
                }
            }
            string[] array = new string[]
            {
                Resources.Strings.aMX(),
                Resources.Strings.aMY(),
                Resources.Strings.aMx()
            };
            foreach (string параметр in array)
            {
                // Checks the target before its parent. SafeGetParent can yield null, and the
                // branch below turns that into a null value instead of calling TryGetNumeric.
                foreach (Z element in new Z[]
                {
                    entryRef.Target,
                    this.SafeGetParent(entryRef.Target)
                })
                {
                    double? valueOrDefault;
                    if (element == null)
                    {
                        valueOrDefault = null;
                    }
                    else
                    {
                        valueOrDefault = TryGetNumeric(element, параметр);
                    }
                    // GetValueOrDefault gives 0 for null, so even with the non-short-circuit &
                    // only a present value above zero passes. A NaN value fails the comparison.
                    if (valueOrDefault.GetValueOrDefault() > 0.0 & valueOrDefault != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only an exact match with aoP yields aqC. Every other input, including null (string
        /// equality handles it without throwing), yields aqb.
        /// </summary>
        internal static string MapLabel(string value)
        {
            if (!(value == Resources.Strings.aoP()))
            {
                return Resources.Strings.aqb();
            }
            return Resources.Strings.aqC();
        }
        /// <summary>
        /// Delegates straight to FindSources and applies no filtering of its own.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Z> GetEntriesFor(string name)
        {
            return this.FindSources(name);
        }
        /// <summary>
        /// True when GetLocationKey returns a non-empty value; an empty result gives false.
        /// </summary>
        private bool HasFeatures(Catalog.A source)
        {
            return this.GetLocationKey(source).Length > 0;
        }
        /// <summary>
        /// Returns exactly what FindSources returns for the same name.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Z> GetEntriesByName(string name)
        {
            return this.FindSources(name);
        }
        /// <summary>
        /// Uses the same test as HasFeatures: a non-empty location key means true.
        /// </summary>
        private bool HasAnyFeature(Catalog.A source)
        {
            return this.GetLocationKey(source).Length > 0;
        }
        /// <summary>
        /// Returns FindSources(name) unchanged.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Z> GetEntriesAlt(string name)
        {
            return this.FindSources(name);
        }
        /// <summary>
        /// The key is the (id, name) pair, and ValueTuple equality compares both parts. The same id
        /// with a different name is therefore a separate entry.
        /// </summary>
        private bool ContainsPair(long id, string name)
        {
            return this.data.positions.ContainsKey(new System.ValueTuple<long, string>(id, name));
        }
        /// <summary>
        /// Returns FindSources(name) unchanged.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Z> GetEntriesOf(string name)
        {
            return this.FindSources(name);
        }
        /// <summary>
        /// Both key and Name must match. When the keys differ, the names are not compared.
        /// </summary>
        private static bool SameKey(Label2 first, Label2 second)
        {
            if (first.key == second.key)
            {
                return first.Name == second.Name;
            }
            return false;
        }
        /// <summary>
        /// Only a null category is replaced by the aVU fallback. An empty string from
        /// ResolveCategory is returned as is.
        /// </summary>
        private string GetNameOrDefault(Catalog.A source)
        {
            return this.ResolveCategory(source) ?? Resources.Strings.aVU();
        }

        /// <summary>
        /// Holds data only. On construction the numeric fields start at 0 and the strings at null,
        /// while RelatedIds starts as an empty list, so callers can Add to it without a null check
        /// unless something reassigns it.
        /// </summary>
        public sealed class ItemRecord
        {
            public long FirstId;

            public long SecondId;

            public string Label;

            public string Description;

            public string Code;

            public int Rank;

            public string Alias;

            public System.Collections.Generic.List<long> RelatedIds = new System.Collections.Generic.List<long>();
        }

        internal sealed partial class Document2
        {
            /// <summary>
            /// These lists have no initializer here, so they stay null until assigned. Readers
            /// should check before enumerating them.
            /// </summary>
            public System.Collections.Generic.List<string> Tags;

            public System.Collections.Generic.List<string> Names;

            public System.Collections.Generic.List<string> Keywords;

            public System.Collections.Generic.List<string> Synonyms;

            /// <summary>
            /// Like the lists, this has no default and stays null until set.
            /// </summary>
            public string Category;
        }
    }
}
