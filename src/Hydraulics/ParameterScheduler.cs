/*
 * Writes a short descriptive text into each plumbing element's mark parameter, groups the marked
 * elements, numbers the groups, optionally lays them out in a multi-category schedule, and returns
 * a plain-text report of what happened. The caller sets the public option fields, calls
 * BuildReport and then reads the public result fields; the document must already be inside an open
 * transaction, because parameters and bindings are changed and a SubTransaction is started. The
 * run goes in this order: check the licence, resolve the categories, bind the shared parameters,
 * run the description pass, prepare the number parameter, find or create the schedule, number the
 * elements, configure the schedule, and build the report. NumberElements must run before
 * ConfigureSchedule, because numbering records the custom number parameter's id that the schedule
 * column needs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Calculator;
using Strings = Resources.Strings;

namespace Hydraulics {
    /// <summary>
    /// One instance works on one document; the per-run private state (_numberParam* fields) is
    /// reset by PrepareNumberParameter, so the same instance can run BuildReport again.
    /// </summary>
    internal sealed class ParameterScheduler {
        public const string ProductTitle = "ALVARIX Hidráulico — ALVARIX ENGENHARIA";
        public const string CreditsLine = "Criado e Desenvolvido por ALVARIX ENGENHARIA";
        public const string BrandLabel = "Marca ALVARIX";
        public const string CodeParameterName = "Código ALVARIX";

        // Parâmetros nativos lidos pelo seu número no enum do Revit.
        private const BuiltInParameter DiameterParam = (BuiltInParameter)(-1140225);
        private const BuiltInParameter ManufacturerParam = (BuiltInParameter)(-1010108);
        private const BuiltInParameter TypeCommentsParam = (BuiltInParameter)(-1010103);
        private const BuiltInParameter DescriptionParam = (BuiltInParameter)(-1010105);
        private const BuiltInParameter PartTypeParam = (BuiltInParameter)(-1114206);
        /// <summary>
        /// Read per element as the schedule's size text in NumberElements; its id is also probed in
        /// GetOrCreateSchedule to decide whether the schedule can show that value directly or needs
        /// the extra SizeGuid text parameter.
        /// </summary>
        private const BuiltInParameter CalculatedSizeParam = (BuiltInParameter)(-1114240);

        /// <summary>
        /// Each GUID identifies one shared parameter and is always paired with a fixed display
        /// name; FindParameter and FindParameterId try the GUID first and fall back to that name,
        /// so a same-named parameter with another GUID can also be picked up.
        /// </summary>
        private static readonly Guid MarkGuid = new Guid(Strings.Yy());
        private static readonly Guid CodeGuid = new Guid(Strings.YZ());
        private static readonly Guid SizeGuid = new Guid(Strings.Yz());
        private static readonly Guid QuantityGuid = new Guid(Strings.yA());
        private static readonly Guid UnitGuid = new Guid(Strings.ya());
        private static readonly Guid GroupGuid = new Guid(Strings.yB());
        private static readonly Guid GroupOrderGuid = new Guid(Strings.yb());
        private static readonly Guid SequenceGuid = new Guid(Strings.yC());

        /// <summary>
        /// Maps a resolved category key (see ResolveCategories) to a (rank, group name) pair used
        /// by BuildGroupMap. Two keys share the same pair, so their elements fall into one group;
        /// that shared group name, Strings.YJ(), is also the one NumberElements treats as
        /// unnumbered.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> CategoryGroups = new Dictionary<string, (string, string)> {
            { Strings.yc(), (Strings.yD(), Strings.YJ()) },
            { Strings.xK(), (Strings.yD(), Strings.YJ()) },
            { Strings.yd(), (Strings.yE(), Strings.ye()) },
            { Strings.yF(), (Strings.yf(), Strings.yG()) },
            { Strings.yg(), (Strings.yH(), Strings.yh()) },
            { Strings.yI(), (Strings.yi(), Strings.yJ()) },
            { Strings.yj(), (Strings.yK(), Strings.yk()) }
        };
        /// <summary>
        /// Gives the kind text used when BuildFallbackDescription recognises nothing.
        /// ResolveCategories also tries each key here as a BuiltInCategory enum name, so a category
        /// typed by its display name is mapped back onto one of these keys.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryFallbackNames = new Dictionary<string, string> {
            { Strings.yF(), Strings.xP() },
            { Strings.yd(), Strings.yL() },
            { Strings.yg(), Strings.yl() },
            { Strings.yI(), Strings.yM() },
            { Strings.yc(), Strings.xk() },
            { Strings.xK(), Strings.xL() },
            { Strings.yj(), Strings.ym() }
        };
        /// <summary>
        /// Seeds CategoryKeys; it holds the same seven keys as the two maps above, so every default
        /// category has a group and a fallback name.
        /// </summary>
        public static readonly string[] DefaultCategoryKeys = new string[] { Strings.yg(), Strings.yF(), Strings.yd(), Strings.yc(), Strings.yI(), Strings.xK(), Strings.yj() };
        /// <summary>
        /// Words that are always stripped from candidate texts, in addition to any manufacturer
        /// words found on the element or its type.
        /// </summary>
        private static readonly string[] BaseKnownWords = new string[] { Strings.pw(), Strings.eu(), Strings.Dt() };
        /// <summary>
        /// Used only for formatted decimals (FormatNumber, FormatQuantity); whole numbers and
        /// parsing use the invariant culture instead.
        /// </summary>
        private static readonly CultureInfo NumberCulture = new CultureInfo(Strings.CQ());
        /// <summary>
        /// The first word of a manufacturer value is compared against this set after FoldText, so
        /// entries only match when stored lower-case and without accents; a first word found here
        /// is not added as a separate known word.
        /// </summary>
        private static readonly HashSet<string> CommonPrefixes = new HashSet<string> {
            Strings.yN(), Strings.yn(), Strings.yO(), Strings.yo(), Strings.yP(), Strings.yp(), Strings.yQ(), Strings.yq(), Strings.yR(),
            Strings.yr(), Strings.yS(), Strings.ys(), Strings.yT(), Strings.yt(), Strings.yU(), Strings.yu(), Strings.yV(), Strings.yv()
        };
        /// <summary>
        /// Tokens that never count as meaningful in HasMeaningfulWord; they are compared after
        /// folding, so the same lower-case, unaccented form applies.
        /// </summary>
        private static readonly HashSet<string> StopWords = new HashSet<string> {
            Strings.yW(), Strings.yw(), Strings.yX(), Strings.yx(), Strings.yY(), Strings.SO(), Strings.yy(), Strings.yZ(), Strings.yz(),
            Strings.ZA(), Strings.Za(), Strings.ZB(), Strings.Zb(), Strings.ly(), Strings.ZC(), Strings.Zc(), Strings.yR()
        };
        /// <summary>
        /// Characters trimmed from both ends of a cleaned description, so separators left behind by
        /// removed words do not lead or trail.
        /// </summary>
        private static readonly char[] TrimChars = new char[] { ' ', '.', '-', '–', '—', ':', ';', ',', '/', '|' };
        /// <summary>
        /// FormatAngle snaps to the first entry within 3 degrees; the gaps between entries are all
        /// wider than 6 degrees, so at most one entry can match any angle.
        /// </summary>
        private static readonly double[] StandardAngles = new double[] { 11.25, 22.5, 30d, 45d, 60d, 90d };
        /// <summary>
        /// Ordered (word, material label) pairs; GetMaterialText returns the label of the first
        /// word found, so earlier rules win when several words are present.
        /// </summary>
        private static readonly (string, string)[] MaterialRules = new (string, string)[] {
            (Strings.tD(), Strings.ZD()), (Strings.td(), Strings.Kn()), (Strings.tA(), Strings.Zd()), (Strings.ta(), Strings.ZE()),
            (Strings.tb(), Strings.Ze()), (Strings.tm(), Strings.ZF()), (Strings.tL(), Strings.oX()), (Strings.tK(), Strings.Zf()),
            (Strings.th(), Strings.ZG()), (Strings.tk(), Strings.oZ()), (Strings.tN(), Strings.Zg()), (Strings.tn(), Strings.ZH())
        };
        /// <summary>
        /// Ordered (key word, kind label) pairs scanned by MatchDescription; the first key found in
        /// the folded text decides the kind, and several keys share one label.
        /// </summary>
        private static readonly (string, string)[] DescriptionRules = new (string, string)[] {
            (Strings.rZ(), Strings.xM()), (Strings.ry(), Strings.xM()), (Strings.rz(), Strings.xm()), (Strings.SA(), Strings.xM()),
            (Strings.xl(), Strings.xm()), (Strings.rW(), Strings.Zh()), (Strings.ZI(), Strings.Zh()), (Strings.rx(), Strings.Zi()),
            (Strings.ZJ(), Strings.Zi()), (Strings.Zj(), Strings.Zi()), (Strings.ZK(), Strings.Zk()), (Strings.ZL(), Strings.Zk()),
            (Strings.Sb(), Strings.xO()), (Strings.Zl(), Strings.xn()), (Strings.ZM(), Strings.xn()), (Strings.Sc(), Strings.Um()),
            (Strings.SD(), Strings.Um()), (Strings.Sd(), Strings.xN()), (Strings.Zm(), Strings.xN()), (Strings.ZN(), Strings.Zn()),
            (Strings.ZO(), Strings.Zn()), (Strings.Zo(), Strings.ZP()), (Strings.Zp(), Strings.ZQ()), (Strings.Zq(), Strings.ZR()),
            (Strings.Zr(), Strings.ZS()), (Strings.Zs(), Strings.ZT()), (Strings.Zt(), Strings.ZU()), (Strings.Zu(), Strings.ZV()),
            (Strings.Zv(), Strings.ZW()), (Strings.Zw(), Strings.ZX()), (Strings.TV(), Strings.ZX()), (Strings.Tt(), Strings.Zx()),
            (Strings.ZY(), Strings.Zy()), (Strings.ZZ(), Strings.xo()), (Strings.Zz(), Strings.xo()), (Strings.zA(), Strings.za()),
            (Strings.zB(), Strings.zb()), (Strings.zC(), Strings.zc()), (Strings.zD(), Strings.zd()), (Strings.zE(), Strings.ze()),
            (Strings.zF(), Strings.zf()), (Strings.zG(), Strings.zg()), (Strings.zH(), Strings.zh()), (Strings.zI(), Strings.zi()),
            (Strings.zJ(), Strings.zi()), (Strings.zj(), Strings.zK()), (Strings.zk(), Strings.zL()), (Strings.zl(), Strings.zM()),
            (Strings.zm(), Strings.fO()), (Strings.zN(), Strings.zn()), (Strings.zO(), Strings.zo()), (Strings.zP(), Strings.zp()),
            (Strings.zQ(), Strings.zq()), (Strings.zR(), Strings.zr()), (Strings.zS(), Strings.zs()), (Strings.zT(), Strings.zt()),
            (Strings.zU(), Strings.zu()), (Strings.zV(), Strings.zv()), (Strings.zW(), Strings.zw()), (Strings.zX(), Strings.zx()),
            (Strings.zY(), Strings.CO()), (Strings.zy(), Strings.ym()), (Strings.zZ(), Strings.xk())
        };
        /// <summary>
        /// Keys that MatchDescription skips in strict mode; strict mode decides whether the
        /// family-and-type name alone is good enough to become a description candidate.
        /// </summary>
        private static readonly HashSet<string> LooseRuleKeys = new HashSet<string> {
            Strings.SA(), Strings.xl(), Strings.ZI(), Strings.ZJ(), Strings.Zj(), Strings.ZK(), Strings.ZM(),
            Strings.SD(), Strings.Zm(), Strings.ZO(), Strings.Zo(), Strings.Zz(), Strings.zy()
        };
        /// <summary>
        /// Maps the text returned by GetPartType to a kind label for BuildFallbackDescription;
        /// several part types share one label.
        /// </summary>
        private static readonly Dictionary<string, string> PartTypeNames = new Dictionary<string, string> {
            { Strings.Sh(), Strings.xM() }, { Strings.SI(), Strings.Zk() }, { Strings.SK(), Strings.Zh() }, { Strings.Sl(), Strings.xn() },
            { Strings.SL(), Strings.xN() }, { Strings.zz(), Strings.Zn() }, { Strings.SJ(), Strings.Zi() }, { Strings.Si(), Strings.Zi() },
            { Strings.Sk(), Strings.Zi() }, { Strings.aAA(), Strings.aAa() }, { Strings.aAB(), Strings.ZR() }, { Strings.aAb(), Strings.aAC() },
            { Strings.aAc(), Strings.aAC() }, { Strings.aAD(), Strings.aAC() }, { Strings.aAd(), Strings.aAC() }, { Strings.aAE(), Strings.xo() },
            { Strings.aAe(), Strings.xo() }, { Strings.aAF(), Strings.Zi() }, { Strings.aAf(), Strings.xP() }
        };
        /// <summary>
        /// Case-insensitive; ContainsAngle uses it so that a description that already carries an
        /// angle does not get a second one.
        /// </summary>
        private static readonly Regex AnglePattern = new Regex(Strings.aAG(), RegexOptions.IgnoreCase);
        /// <summary>
        /// Applied to the folded mark text; matching elements are listed apart and kept out of
        /// grouping and numbering.
        /// </summary>
        private static readonly Regex SpecialNamePattern = new Regex(Strings.aAg());

        /// <summary>
        /// Only narrows the description pass to elements visible in the active view;
        /// CollectElements in the numbering pass always reads the whole document.
        /// </summary>
        public bool UseActiveViewOnly;
        /// <summary>
        /// Zero or less means no padding; with 3, group number 7 becomes "007" (numeric target
        /// parameters still store 7, see SetNumberValue).
        /// </summary>
        public int NumberPadWidth;
        /// <summary>
        /// When true, ConfigureSchedule adds a Count column after the unit column.
        /// </summary>
        public bool IncludeExtraColumn;
        /// <summary>
        /// Result counters, filled at the end of BuildReportCore and NumberElements; ReadOnlyCount
        /// counts every failure entry, including exceptions and not only read-only marks.
        /// </summary>
        public int TotalUpdatedCount;
        public int TotalProcessedCount;
        public int GroupCount;
        public int NumberedGroupCount;
        public int UnresolvedElementCount;
        public int ReadOnlyCount;
        public int UnnamedCount;
        public string OutputScheduleName;
        public int SpecialElementCount;
        /// <summary>
        /// Entries may be category display names (matched ignoring case and accents) or
        /// BuiltInCategory enum names that start with Strings.XS(); blank entries are ignored.
        /// </summary>
        public List<string> CategoryKeys = DefaultCategoryKeys.ToList();
        /// <summary>
        /// When false, an element whose mark already has text is counted as Skipped and left
        /// unchanged.
        /// </summary>
        public bool OverwriteExisting = true;
        public bool CreateSchedule = true;
        public string ScheduleName = Strings.we();
        /// <summary>
        /// Stays invalid unless the schedule configuration commits; callers can test it to know
        /// whether a schedule is ready to open.
        /// </summary>
        public ElementId OutputScheduleId = ElementId.InvalidElementId;
        /// <summary>
        /// Cleared and refilled on every run, one line per category tally.
        /// </summary>
        public List<string> SummaryLines = new List<string>();
        /// <summary>
        /// Blank, or the same as the default name ignoring case and accents, selects the built-in
        /// code parameter; see PrepareNumberParameter.
        /// </summary>
        public string ParameterNameInput = Strings.wF();

        private readonly Document _doc;
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Set by PrepareNumberParameter and read by GetNumberParameter, NumberElements and
        /// ConfigureSchedule to pick the number target and the schedule column.
        /// </summary>
        private bool _useDefaultNumberParam = true;
        private string _numberParamName = Strings.wF();
        private readonly List<string> _numberParamNotes = new List<string>();
        /// <summary>
        /// Null until NumberElements finds the first writable custom number parameter; if it stays
        /// null, ConfigureSchedule falls back to the default code column.
        /// </summary>
        private ElementId _numberParamId;

        /// <summary>
        /// Uses the first three parts of the assembly version (major.minor.build) between two fixed
        /// strings.
        /// </summary>
        public static string BuildVersionTag => Strings.wD() + typeof(ParameterScheduler).Assembly.GetName().Version.ToString(3) + Strings.wd();

        public static string BuildFullTag => Strings.wE() + BuildVersionTag;

        public ParameterScheduler(Document document) {
            _doc = document;
            _app = document.Application;
        }

        /// <summary>
        /// Decomposes the character into canonical form D and drops the non-spacing marks. A letter
        /// with a tilde decomposes into the base letter plus a combining mark, so the base letter
        /// is returned. If anything other than exactly one character remains, the input is returned
        /// unchanged, so the output is always one char for one char.
        /// </summary>
        private static char RemoveAccent(char c) {
            string decomposed = c.ToString().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char part in decomposed) {
                if (CharUnicodeInfo.GetUnicodeCategory(part) != UnicodeCategory.NonSpacingMark) {
                    sb.Append(part);
                }
            }
            if (sb.Length != 1) return c;
            return sb[0];
        }

        /// <summary>
        /// Lower-cases each character after RemoveAccent, one output char per input char, so the
        /// folded text has the same length and indices as the input. StripKnownWords and
        /// InsertAngle rely on this to apply match positions found in folded text to the original
        /// text.
        /// </summary>
        private static string FoldText(string text) {
            if (string.IsNullOrEmpty(text)) return Strings.q();
            var sb = new StringBuilder(text.Length);
            foreach (char c in text) {
                sb.Append(char.ToLowerInvariant(RemoveAccent(c)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes every occurrence of the known words from text while keeping the original casing
        /// and accents of what remains. Matching runs on the folded text with one of two regex
        /// wrappers, chosen by whether the folded word matches Strings.wf(). All match spans are
        /// sorted and merged when they overlap or touch; for example (0,5), (3,8) and (10,12)
        /// become (0,8) and (10,12). The spans are then cut from the original text from last to
        /// first, so earlier indices stay valid, each replaced by Strings.es(), and the result is
        /// passed through CleanSeparators.
        /// </summary>
        private static string StripKnownWords(string text, IEnumerable<string> words) {
            if (string.IsNullOrEmpty(text)) return Strings.q();
            string folded = FoldText(text);
            var spans = new List<(int, int)>();
            foreach (string word in words) {
                string foldedWord = FoldText(word).Trim();
                if (foldedWord.Length == 0) continue;
                string pattern = Regex.IsMatch(foldedWord, Strings.wf())
                    ? Strings.wH() + Regex.Escape(foldedWord) + Strings.wh()
                    : Strings.wG() + Regex.Escape(foldedWord) + Strings.wg();
                foreach (Match match in Regex.Matches(folded, pattern)) {
                    spans.Add((match.Index, match.Index + match.Length));
                }
            }
            spans.Sort();
            var merged = new List<(int, int)>();
            foreach (var span in spans) {
                if (merged.Count > 0 && span.Item1 <= merged[merged.Count - 1].Item2) {
                    merged[merged.Count - 1] = (merged[merged.Count - 1].Item1, Math.Max(span.Item2, merged[merged.Count - 1].Item2));
                } else {
                    merged.Add(span);
                }
            }
            string result = text;
            for (int i = merged.Count - 1; i >= 0; i--) {
                result = result.Substring(0, merged[i].Item1) + Strings.es() + result.Substring(merged[i].Item2);
            }
            return CleanSeparators(result);
        }

        /// <summary>
        /// Normalises a description after words were cut out: line breaks and tabs become spaces,
        /// five regex replacements collapse runs and separators, and TrimChars are trimmed from
        /// both ends. The three conditional edits drop a leading Strings.wL() only when no
        /// Strings.dt() remains, always drop a trailing Strings.wL(), and drop a trailing
        /// Strings.dt() only when no Strings.wL() remains, so a matched opening and closing pair
        /// survives. Null input is treated as Strings.q().
        /// </summary>
        private static string CleanSeparators(string text) {
            text = (text ?? Strings.q()).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            text = Regex.Replace(text, Strings.wI(), Strings.es());
            text = Regex.Replace(text, Strings.wi(), Strings.wJ());
            text = Regex.Replace(text, Strings.wj(), Strings.wJ());
            text = Regex.Replace(text, Strings.wK(), Strings.wJ());
            text = Regex.Replace(text, Strings.wk(), Strings.es());
            text = text.Trim(TrimChars);
            if (text.StartsWith(Strings.wL()) && !text.Contains(Strings.dt())) {
                text = text.Substring(1).Trim();
            }
            if (text.EndsWith(Strings.wL())) {
                text = text.Substring(0, text.Length - 1).Trim();
            }
            if (text.EndsWith(Strings.dt()) && !text.Contains(Strings.wL())) {
                text = text.Substring(0, text.Length - 1).Trim();
            }
            return Regex.Replace(text, Strings.wk(), Strings.es()).Trim();
        }

        /// <summary>
        /// Returns true on the first token, after splitting and folding, that has at least 3
        /// characters, only letters, and is neither a stop word nor a known word. Tokens with
        /// digits, short tokens and leftover manufacturer words never qualify, so a candidate
        /// reduced to sizes or codes is rejected. The known words are compared as whole tokens, so
        /// a multi-word manufacturer name in the set only blocks a token equal to the entire name.
        /// </summary>
        private static bool HasMeaningfulWord(string text, IEnumerable<string> knownWords) {
            if (string.IsNullOrEmpty(text)) return false;
            var known = new HashSet<string>(knownWords.Select(FoldText));
            foreach (string token in Regex.Split(text, Strings.wl())) {
                string folded = FoldText(token);
                if (folded.Length >= 3 && folded.All(char.IsLetter) && !StopWords.Contains(folded) && !known.Contains(folded)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Exposes the id's 64-bit Value; it is only used to print element ids in report lines.
        /// </summary>
        private static long IdValue(ElementId id) {
            return id.Value;
        }

        /// <summary>
        /// Returns null when the element has no valid type id or when the lookup throws, so callers
        /// must handle a missing type.
        /// </summary>
        private Element GetTypeElement(Element element) {
            try {
                ElementId typeId = element.GetTypeId();
                return typeId != null && typeId != ElementId.InvalidElementId ? _doc.GetElement(typeId) : null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// String parameters return their raw text; other storage types return Revit's display-unit
        /// value string. Both are trimmed, and no value or any exception gives Strings.q(), never
        /// null.
        /// </summary>
        private static string ParamText(Parameter parameter) {
            try {
                if (parameter == null || !parameter.HasValue) return Strings.q();
                if (parameter.StorageType == StorageType.String) {
                    return (parameter.AsString() ?? Strings.q()).Trim();
                }
                return (parameter.AsValueString() ?? Strings.q()).Trim();
            } catch {
                return Strings.q();
            }
        }

        /// <summary>
        /// Reads a built-in parameter through ParamText; a null element or a throwing lookup gives
        /// Strings.q().
        /// </summary>
        private static string BuiltInText(Element element, BuiltInParameter builtIn) {
            try {
                return element != null ? ParamText(element.get_Parameter(builtIn)) : Strings.q();
            } catch {
                return Strings.q();
            }
        }

        /// <summary>
        /// Collects (name, value) pairs from parameters whose folded name ends with Strings.wm() or
        /// Strings.wN() and whose value is not blank. The parameter named Strings.wM() is skipped,
        /// so the mark being written never feeds its own description. A name that only ends with
        /// one of those words gets rank 0 and sorts before an exact match (rank 1); ties sort by
        /// ordinal name, so the candidate order is repeatable. Per-parameter failures are ignored.
        /// </summary>
        private static List<(string, string)> GetDescriptionParameters(Element element) {
            var found = new List<(int, string, string)>();
            if (element == null) return new List<(string, string)>();
            try {
                foreach (Parameter parameter in element.Parameters) {
                    try {
                        string name = parameter.Definition?.Name ?? Strings.q();
                        string folded = FoldText(name).Trim();
                        if (name == Strings.wM() || !folded.EndsWith(Strings.wm()) && !folded.EndsWith(Strings.wN())) continue;
                        string value = ParamText(parameter);
                        if (value.Length > 0) {
                            int rank = folded == Strings.wm() || folded == Strings.wN() ? 1 : 0;
                            found.Add((rank, name, value));
                        }
                    } catch { }
                }
            } catch { }
            return found.OrderBy(x => x.Item1).ThenBy(x => x.Item2, StringComparer.Ordinal).Select(x => (x.Item2, x.Item3)).ToList();
        }

        /// <summary>
        /// The family name is read only for family instances, through the symbol's family; the type
        /// name comes from the given type element. Either part falls back to Strings.q() on null or
        /// exception.
        /// </summary>
        private static (string, string) GetFamilyAndTypeNames(Element element, Element type) {
            string familyName = Strings.q();
            string typeName = Strings.q();
            try {
                if (element is FamilyInstance instance) {
                    familyName = instance.Symbol?.Family?.Name ?? Strings.q();
                }
            } catch { }
            try {
                typeName = (type != null ? type.Name : null) ?? Strings.q();
            } catch { }
            return (familyName, typeName);
        }

        /// <summary>
        /// Revit stores lengths in feet internally; if the unit conversion throws, the fallback
        /// multiplies by 304.8 millimetres per foot.
        /// </summary>
        private static double ToMillimeters(double value) {
            try { return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Millimeters); }
            catch { return value * 304.8; }
        }

        /// <summary>
        /// Values within 0.05 of a whole number print as that integer in the invariant culture, so
        /// 50.02 gives "50". Other values use the format made from Strings.rT() plus the decimals
        /// count, in NumberCulture.
        /// </summary>
        private static string FormatNumber(double value, int decimals = 1) {
            if (Math.Abs(value - Math.Round(value)) < 0.05) {
                return ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
            }
            return value.ToString(Strings.rT() + decimals.ToString(), NumberCulture);
        }

        /// <summary>
        /// Takes the connector manager from a duct or pipe curve, or from a family instance's MEP
        /// model, and keeps only connectors of type End. Any failure gives an empty or partial list
        /// rather than an exception.
        /// </summary>
        private static List<Connector> GetEndConnectors(Element element) {
            var connectors = new List<Connector>();
            ConnectorManager manager = null;
            try {
                if (element is MEPCurve curve) {
                    manager = curve.ConnectorManager;
                } else if (element is FamilyInstance instance && instance.MEPModel != null) {
                    manager = instance.MEPModel.ConnectorManager;
                }
            } catch {
                manager = null;
            }
            if (manager == null) return connectors;
            try {
                foreach (Connector connector in manager.Connectors) {
                    try {
                        if (connector.ConnectorType == ConnectorType.End) connectors.Add(connector);
                    } catch { }
                }
            } catch { }
            return connectors;
        }

        /// <summary>
        /// For curves the DiameterParam value is used; otherwise, or if it is missing, the
        /// diameters of the round end connectors (radius × 2) are used. Sizes are converted to mm,
        /// rounded to 0.1, made distinct and sorted from largest to smallest. A reducer with 50 and
        /// 40 mm ends gives "50" and "40" joined by Strings.wn(), with Strings.IG() appended. No
        /// size gives Strings.q().
        /// </summary>
        private static string GetDiameterText(Element element) {
            var sizes = new List<double>();
            if (element is MEPCurve) {
                try {
                    Parameter diameter = element.get_Parameter(DiameterParam);
                    if (diameter != null && diameter.HasValue) {
                        sizes.Add(Math.Round(ToMillimeters(diameter.AsDouble()), 1));
                    }
                } catch { }
            }
            if (sizes.Count == 0) {
                foreach (Connector connector in GetEndConnectors(element)) {
                    try {
                        if (connector.Shape == ConnectorProfileType.Round) {
                            sizes.Add(Math.Round(ToMillimeters(connector.Radius * 2d), 1));
                        }
                    } catch { }
                }
            }
            List<double> distinct = sizes.Distinct().OrderByDescending(d => d).ToList();
            if (distinct.Count != 0) {
                return string.Concat(string.Join(Strings.wn(), distinct.Select(d => FormatNumber(d, 1))), Strings.IG());
            }
            return Strings.q();
        }

        /// <summary>
        /// Runs the licence checks before any document change. When primary keys exist, the active
        /// licence must be verified, must not have expired more than 60 seconds ago, and its
        /// hardware id must equal the trimmed, lower-cased fingerprint (ordinal comparison);
        /// otherwise LicenseException is thrown and nothing is modified.
        /// </summary>
        public string BuildReport() {
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            if (KeyStore.HasPrimaryKeys) {
                License license = LicenseManager.GetActiveLicense();
                bool valid = license != null && license.GetIsVerified()
                    && DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= license.GetExpiresAtUnix() + 60L
                    && string.Equals(license.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal);
                if (!valid) throw new LicenseException(Strings.II());
            }
            return BuildReportCore();
        }

        /// <summary>BuildReport's work once its licence check has passed.</summary>
        private string BuildReportCore() {
            // Category resolution comes first; with no usable category the run stops before any
            // parameter binding is created.
            var categoryNotes = new List<string>();
            List<(Category, string)> categories = ResolveCategories(CategoryKeys, categoryNotes);
            if (categories.Count == 0) throw new Exception(Strings.wO());

            // Binds the seven shared parameters as instance parameters on every resolved category
            // that allows bound parameters. Only the quantity parameter uses a different data type
            // (Strings.wQ()). The regenerate that follows makes newly bound parameters readable on
            // the elements before the loop below.
            var bindingNotes = new List<string>();
            EnsureParameterBinding(Strings.wM(), MarkGuid, categories, bindingNotes, Strings.wo());
            EnsureParameterBinding(Strings.wF(), CodeGuid, categories, bindingNotes, Strings.wo());
            EnsureParameterBinding(Strings.wP(), SequenceGuid, categories, bindingNotes, Strings.wo());
            EnsureParameterBinding(Strings.wp(), QuantityGuid, categories, bindingNotes, Strings.wQ());
            EnsureParameterBinding(Strings.wq(), UnitGuid, categories, bindingNotes, Strings.wo());
            EnsureParameterBinding(Strings.wR(), GroupGuid, categories, bindingNotes, Strings.wo());
            EnsureParameterBinding(Strings.wr(), GroupOrderGuid, categories, bindingNotes, Strings.wo());
            _doc.Regenerate();

            var tallies = new List<(string, ElementTally)>();
            var sourceCounts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            var samples = new List<string>();
            var unresolved = new List<string>();
            var failures = new List<string>();
            var unnamed = new List<string>();
            var seenSamples = new HashSet<string>();
            int anglesAdded = 0;
            View activeView = _doc.ActiveView;

            // The tally is added before the elements are counted, so a category with no elements
            // still gets a report line with zeros.
            foreach (var (category, key) in categories) {
                var tally = new ElementTally();
                tallies.Add((category.Name, tally));
                var collector = UseActiveViewOnly && activeView != null
                    ? new FilteredElementCollector(_doc, activeView.Id)
                    : new FilteredElementCollector(_doc);
                // Nested family instances (those with a SuperComponent) count as Nested and are
                // not processed. Anything that is neither a family instance nor an MEP curve is
                // skipped without being counted at all.
                foreach (Element element in collector.OfCategoryId(category.Id).WhereElementIsNotElementType().ToElements()) {
                    if (element is FamilyInstance instance) {
                        bool nested = false;
                        try { nested = instance.SuperComponent != null; } catch { }
                        if (nested) {
                            tally.Nested++;
                            continue;
                        }
                    } else if (!(element is MEPCurve)) {
                        continue;
                    }
                    tally.Processed++;
                    try {
                        Element type = GetTypeElement(element);
                        Parameter mark = GetMarkParameter(element);
                        // A missing or read-only mark cannot be written, so the element is
                        // recorded as Failed and the rest of its work is skipped.
                        if (mark == null || mark.IsReadOnly) {
                            tally.Failed++;
                            failures.Add(Strings.sk() + IdValue(element.Id).ToString() + Strings.wS());
                            continue;
                        }
                        string current = ParamText(mark);
                        if (current.Length > 0 && !OverwriteExisting) {
                            tally.Skipped++;
                            continue;
                        }
                        var (familyName, typeName) = GetFamilyAndTypeNames(element, type);
                        // Collects the words to strip for this element: the base words, then each
                        // manufacturer value from the element and its type (built-in parameter
                        // first, then two name lookups). A manufacturer's first word is added on
                        // its own when it has at least 3 folded characters and is not a common
                        // prefix, so that word is removed even when it appears alone.
                        // hasManufacturer becomes true if either the element or the type has one.
                        var knownWords = new List<string>(BaseKnownWords);
                        bool hasManufacturer = false;
                        foreach (Element source in new Element[] { element, type }) {
                            if (source == null) continue;
                            string manufacturer = BuiltInText(source, ManufacturerParam);
                            if (manufacturer.Length == 0) {
                                try {
                                    manufacturer = ParamText(source.LookupParameter(Strings.ws()) ?? source.LookupParameter(Strings.wT()));
                                } catch {
                                    manufacturer = Strings.q();
                                }
                            }
                            if (manufacturer.Length != 0) {
                                hasManufacturer = true;
                                knownWords.Add(manufacturer);
                                string[] parts = Regex.Split(manufacturer.Trim(), Strings.wt());
                                if (parts.Length != 0 && FoldText(parts[0]).Length >= 3 && !CommonPrefixes.Contains(FoldText(parts[0]))) {
                                    knownWords.Add(parts[0]);
                                }
                            }
                        }

                        string sourceValue = Strings.q();
                        string description = Strings.q();
                        string sourceName = Strings.q();
                        // Candidates are tried in this order: the element's description
                        // parameters, the type's, the type comments, the type description, and
                        // finally, for non-curves only, the family-and-type name when it passes a
                        // strict rule match. For a parameter name containing Strings.FR(), the
                        // part before the first ':' is added as an extra word to strip for that
                        // candidate only.
                        var candidates = new List<(string Name, string Value, List<string> Extra)>();
                        foreach (var (owner, prefix) in new[] { (element, Strings.wU()), (type, Strings.wu()) }) {
                            foreach (var (paramName, paramValue) in GetDescriptionParameters(owner)) {
                                string qualifier = paramName.Contains(Strings.FR()) ? paramName.Split(new[] { ':' }, StringSplitOptions.None)[0].Trim() : Strings.q();
                                var extra = new List<string>();
                                if (qualifier.Length > 0) extra.Add(qualifier);
                                candidates.Add((prefix + Strings.eg() + paramName, paramValue, extra));
                            }
                        }
                        candidates.Add((Strings.wV(), BuiltInText(type, TypeCommentsParam), new List<string>()));
                        candidates.Add((Strings.wv(), BuiltInText(type, DescriptionParam), new List<string>()));
                        if (!(element is MEPCurve)) {
                            string familyAndType = (familyName + Strings.es() + typeName).Trim();
                            if (MatchDescription(familyAndType, true).Length > 0) {
                                candidates.Add((Strings.wW(), familyAndType, new List<string>()));
                            }
                        }
                        // The first candidate whose stripped text still holds a meaningful word
                        // wins; its original value, its cleaned text and its source name are kept
                        // for the report and the mark.
                        foreach (var candidate in candidates) {
                            if (string.IsNullOrEmpty(candidate.Value)) continue;
                            List<string> words = knownWords.Concat(candidate.Extra).ToList();
                            string cleaned = StripKnownWords(candidate.Value, words);
                            if (HasMeaningfulWord(cleaned, words)) {
                                sourceValue = candidate.Value;
                                description = cleaned;
                                sourceName = candidate.Name;
                                break;
                            }
                        }

                        // The context text (family, type and description) feeds material and kind
                        // matching in the fallback path.
                        string context = string.Join(Strings.es(), new string[] { familyName, typeName, description });
                        // When no candidate survives, BuildFallbackDescription builds the text
                        // from part type, keywords, angle, material and diameter. The reported
                        // source value is the first non-empty candidate value, or else the family
                        // and type names. Only elements whose kind was not recognised are listed
                        // as unresolved.
                        if (description.Length == 0) {
                            var (fallback, recognized) = BuildFallbackDescription(element, type, key, context);
                            description = fallback;
                            sourceName = Strings.ww();
                            sourceValue = candidates.Select(c => c.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v))
                                ?? (familyName + Strings.IJ() + typeName).Trim(' ', ':');
                            if (!recognized) {
                                unresolved.Add(category.Name + Strings.wX() + IdValue(element.Id).ToString() + Strings.Jy() + familyName + Strings.IJ() + typeName + Strings.sp() + description + Strings.RB());
                            }
                        } else if (IsBend(element, description) && !ContainsAngle(description)) {
                            string angle = GetAngleText(element, type);
                            if (angle.Length > 0) {
                                description = InsertAngle(description, angle);
                                anglesAdded++;
                            }
                        }
                        // Elements with no manufacturer on either the element or its type are
                        // listed, but the mark is still written.
                        if (!hasManufacturer) {
                            unnamed.Add(category.Name + Strings.wX() + IdValue(element.Id).ToString() + Strings.Jy() + familyName + Strings.IJ() + typeName + Strings.sp() + description + Strings.RB());
                        }
                        // Sources are counted by the part of the source name before its first ':',
                        // and the SortedDictionary keeps the report's source list in ordinal
                        // order.
                        string sourceKey = sourceName.Split(new[] { ':' }, StringSplitOptions.None)[0];
                        sourceCounts[sourceKey] = sourceCounts.TryGetValue(sourceKey, out int count) ? count + 1 : 1;
                        // An exact text match with the current mark counts as Unchanged and avoids
                        // a needless write.
                        if (description == current) {
                            tally.Unchanged++;
                            continue;
                        }
                        mark.Set(description);
                        tally.Updated++;
                        // Sample lines are capped at 40, and repeated source/description pairs are
                        // kept only once.
                        if (samples.Count < 40 && seenSamples.Add(sourceValue + Strings.RU() + description)) {
                            samples.Add(Strings.qY() + sourceName + Strings.wx() + sourceValue + Strings.wY() + description + Strings.RB());
                        }
                    } catch (Exception ex) {
                        tally.Failed++;
                        failures.Add(Strings.sk() + IdValue(element.Id).ToString() + Strings.eg() + ex.Message);
                    }
                }
            }

            // Must run before the schedule and numbering steps, which read _useDefaultNumberParam
            // and _numberParamName; its notes open the schedule section of the report.
            PrepareNumberParameter();
            var scheduleNotes = new List<string>(_numberParamNotes);
            var groupLines = new List<string>();
            var specialLines = new List<string>();
            ViewSchedule schedule = null;
            bool useCalculatedSize = true;
            // A null schedule means a same-named single-category schedule exists and is left
            // alone. When the schedule cannot show the calculated size field, an extra size text
            // parameter is bound and later filled by NumberElements. Any exception drops the
            // schedule for this run but still lets numbering proceed with the calculated size.
            if (CreateSchedule) {
                try {
                    (schedule, useCalculatedSize) = GetOrCreateSchedule(scheduleNotes);
                    if (schedule == null) {
                        useCalculatedSize = true;
                    } else if (!useCalculatedSize) {
                        scheduleNotes.Add(Strings.wy());
                        EnsureParameterBinding(Strings.wZ(), SizeGuid, categories, scheduleNotes, Strings.wo());
                        _doc.Regenerate();
                    }
                } catch (Exception ex) {
                    scheduleNotes.Add(Strings.wz() + ex.Message);
                    schedule = null;
                    useCalculatedSize = true;
                }
            }
            // Numbering runs before the schedule is configured, so the group, order, quantity and
            // unit values exist and _numberParamId is known when the columns are added.
            int elementCount = NumberElements(categories, useCalculatedSize, scheduleNotes, groupLines, specialLines);
            if (schedule != null) {
                // Configuration runs in a SubTransaction so that a failure partway through (for
                // example a field that cannot be scheduled) is rolled back without undoing the
                // marks and numbers already written. The output id and name are set only after a
                // successful commit.
                using (var sub = new SubTransaction(_doc)) {
                    sub.Start();
                    try {
                        ConfigureSchedule(schedule, useCalculatedSize, scheduleNotes);
                        RemoveHeaderRows(schedule, scheduleNotes);
                        sub.Commit();
                        _doc.Regenerate();
                        OutputScheduleId = schedule.Id;
                        OutputScheduleName = schedule.Name;
                        try {
                            // Compares the number of elements the schedule view collects with the
                            // element total from numbering, and notes whether every numbered
                            // element shows up.
                            int rows = new FilteredElementCollector(_doc, schedule.Id).GetElementCount();
                            scheduleNotes.Add(Strings.XA() + rows.ToString() + Strings.Xa() + elementCount.ToString() + Strings.XB() + (rows >= elementCount ? Strings.F() : Strings.Xb()));
                        } catch { }
                    } catch (Exception ex) {
                        try {
                            if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                        } catch { }
                        scheduleNotes.Add(Strings.XC() + ex.Message);
                    }
                }
            }

            // Copies the run's results into the public fields; ReadOnlyCount is the full failures
            // count, including exception entries.
            TotalProcessedCount = tallies.Sum(t => t.Item2.Processed);
            TotalUpdatedCount = tallies.Sum(t => t.Item2.Updated);
            UnresolvedElementCount = unresolved.Count;
            ReadOnlyCount = failures.Count;
            UnnamedCount = unnamed.Count;
            SummaryLines.Clear();
            foreach (var (name, tally) in tallies) {
                SummaryLines.Add(name + Strings.eg() + tally.Processed.ToString() + Strings.Xc() + tally.Updated.ToString() + Strings.XD()
                    + (tally.Failed > 0 ? Strings.dr() + tally.Failed.ToString() + Strings.Xd() : Strings.q()));
            }

            // Builds the report in a fixed order: header and options, binding and category notes,
            // per-category tallies, description sources and angle count, samples, unresolved
            // (first 60), without manufacturer (first 300), failures (first 60), schedule notes,
            // group lines (first 400) and special elements (first 400). The lines are joined with
            // Environment.NewLine.
            var report = new List<string> {
                Strings.XE() + DateTime.Now.ToString(Strings.iS()),
                Strings.Xe() + _doc.Title,
                Strings.XF() + (OverwriteExisting ? Strings.JD() : Strings.Jc()) + Strings.sy() + (UseActiveViewOnly ? Strings.JD() : Strings.Jc()),
                Strings.Xf() + _numberParamName + Strings.RB() + (_useDefaultNumberParam ? Strings.XG() : Strings.q()),
                Strings.Xg(),
                Strings.XH() + string.Join(Strings.dr(), categories.Select(c => c.Item1.Name))
            };
            report.AddRange(bindingNotes);
            report.AddRange(categoryNotes);
            report.Add(Strings.q());
            report.Add(Strings.Xh());
            foreach (var (name, tally) in tallies) {
                report.Add(string.Format(Strings.XI(), name, tally.Processed, tally.Updated, tally.Unchanged, tally.Skipped, tally.Nested, tally.Failed));
            }
            report.Add(Strings.q());
            report.Add(Strings.Xi());
            foreach (KeyValuePair<string, int> pair in sourceCounts) {
                report.Add(Strings.Eu() + pair.Key + Strings.eg() + pair.Value.ToString());
            }
            report.Add(Strings.XJ() + anglesAdded.ToString());
            report.Add(Strings.q());
            report.Add(Strings.Xj());
            report.AddRange(samples.Select(s => Strings.Eu() + s));
            if (unresolved.Count > 0) {
                report.Add(Strings.q());
                report.Add(Strings.XK() + unresolved.Count.ToString() + Strings.Xk());
                report.AddRange(unresolved.Take(60).Select(s => Strings.Eu() + s));
                if (unresolved.Count > 60) report.Add(Strings.XL());
            }
            if (unnamed.Count > 0) {
                report.Add(Strings.q());
                report.Add(Strings.Xl() + unnamed.Count.ToString() + Strings.XM());
                report.AddRange(unnamed.Take(300).Select(s => Strings.Eu() + s));
                if (unnamed.Count > 300) {
                    report.Add(Strings.Xm() + (unnamed.Count - 300).ToString() + Strings.dt());
                }
            }
            if (failures.Count > 0) {
                report.Add(Strings.q());
                report.Add(Strings.XN() + failures.Count.ToString() + Strings.dt());
                report.AddRange(failures.Take(60).Select(s => Strings.Eu() + s));
            }
            report.Add(Strings.q());
            report.Add(Strings.Xn() + (CreateSchedule ? Strings.Xo() + ScheduleName + Strings.RB() : Strings.XO()));
            report.AddRange(scheduleNotes.Select(s => Strings.Eu() + s));
            report.Add(Strings.q());
            report.Add(Strings.XP());
            report.AddRange(groupLines.Take(400));
            if (groupLines.Count > 400) {
                report.Add(Strings.Xp() + groupLines.Count.ToString() + Strings.XQ());
            }
            if (specialLines.Count > 0) {
                report.Add(Strings.q());
                report.Add(Strings.Xq() + specialLines.Count.ToString() + Strings.XR());
                report.Add(Strings.Xr());
                report.AddRange(specialLines.Take(400).Select(s => Strings.Eu() + s));
                if (specialLines.Count > 400) {
                    report.Add(Strings.Xp() + specialLines.Count.ToString() + Strings.dt());
                }
            }
            report.Add(Strings.q());
            return string.Join(Environment.NewLine, report);
        }

        /// <summary>
        /// Keys starting with Strings.XS() (ignoring case) are parsed as BuiltInCategory names and
        /// keep the enum name as their key. Other keys are looked up by folded display name; the
        /// key then becomes the CategoryFallbackNames entry whose built-in category has the same
        /// id, if any, so typed names share the group and fallback maps. Unknown keys add a note,
        /// and a category reached by two keys is kept once under the first key.
        /// </summary>
        private List<(Category, string)> ResolveCategories(IEnumerable<string> keys, List<string> notes) {
            var result = new List<(Category, string)>();
            var byName = new Dictionary<string, Category>();
            // Later categories with the same folded name overwrite earlier ones in this lookup.
            foreach (Category category in _doc.Settings.Categories) {
                try {
                    byName[FoldText(category.Name).Trim()] = category;
                } catch { }
            }
            foreach (string rawKey in keys) {
                string key = (rawKey ?? Strings.q()).Trim();
                if (key.Length == 0) continue;
                Category found = null;
                string resolvedKey = null;
                if (key.StartsWith(Strings.XS(), StringComparison.OrdinalIgnoreCase)) {
                    if (Enum.TryParse(key, true, out BuiltInCategory parsed)) {
                        try {
                            found = Category.GetCategory(_doc, parsed);
                            resolvedKey = parsed.ToString();
                        } catch {
                            found = null;
                        }
                    }
                } else if (byName.TryGetValue(FoldText(key).Trim(), out found)) {
                    resolvedKey = found.Name;
                    foreach (string name in CategoryFallbackNames.Keys) {
                        try {
                            if (Enum.TryParse(name, out BuiltInCategory builtIn)) {
                                Category candidate = Category.GetCategory(_doc, builtIn);
                                if (candidate != null && candidate.Id == found.Id) {
                                    resolvedKey = name;
                                    break;
                                }
                            }
                        } catch { }
                    }
                }
                if (found == null) {
                    notes.Add(Strings.Xs() + key);
                } else if (!result.Any(r => r.Item1.Id == found.Id)) {
                    result.Add((found, resolvedKey));
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the text of a one-parameter shared-parameter file: fixed header lines, then a
        /// single parameter line holding the GUID (format Strings.Xu()), the name with Strings.XT()
        /// matches removed, and the data type, joined by Strings.Kc(). EnsureParameterBinding
        /// writes this text to a temporary file and opens it through the Revit application.
        /// </summary>
        private static string BuildSharedParameterFile(string name, Guid guid, string dataType) {
            name = Regex.Replace(name, Strings.XT(), Strings.es()).Trim();
            return string.Join(Strings.Kc(), new string[] {
                Strings.QZ(), Strings.Qz(), Strings.qA(), Strings.qa(), Strings.qB(), Strings.Xt(), Strings.qC(),
                Strings.XU() + guid.ToString(Strings.Xu()) + Strings.XV() + name + Strings.XV() + dataType + Strings.Xv(),
                Strings.q()
            });
        }

        /// <summary>
        /// If the temp path holds any non-ASCII character, the folder comes from the environment
        /// variable Strings.XW(), or else Strings.Xw(). The file name adds 12 characters of a new
        /// GUID, so each call gives a fresh path.
        /// </summary>
        private static string GetTempParameterFilePath() {
            string folder = Path.GetTempPath();
            if (folder.Any(c => c > 127)) folder = Environment.GetEnvironmentVariable(Strings.XW()) ?? Strings.Xw();
            return Path.Combine(folder, Strings.XX() + Guid.NewGuid().ToString(Strings.Cp()).Substring(0, 12) + Strings.oP());
        }

        /// <summary>
        /// Looks for an existing definition in three steps: a shared parameter element by GUID,
        /// then a bound definition by name, then any ParameterElement by name. The second string
        /// tells the notes which step matched, and for the bound case whether its owner is a
        /// non-shared parameter element. A name match can return a parameter with another GUID,
        /// which is then reused instead of creating a new one; (null, null) means nothing was
        /// found.
        /// </summary>
        private (Definition, string) FindDefinition(string name, Guid guid) {
            try {
                var sp = SharedParameterElement.Lookup(_doc, guid);
                if (sp != null) return (sp.GetDefinition(), Strings.Xx());
            } catch {}
            try {
                var biter = _doc.ParameterBindings.ForwardIterator();
                biter.Reset();
                while (biter.MoveNext()) {
                    var key = biter.Key;
                    if (key == null || key.Name != name) continue;
                    Element owner = null;
                    try {
                        if (key is InternalDefinition internalDef) owner = _doc.GetElement(internalDef.Id);
                    } catch {}
                    if (owner != null && !(owner is SharedParameterElement)) return (key, Strings.XY());
                    return (key, Strings.Xy());
                }
            } catch {}
            try {
                foreach (var pe in new FilteredElementCollector(_doc).OfClass(typeof(ParameterElement)).Cast<ParameterElement>()) {
                    if (pe.Name == name) return (pe.GetDefinition(), Strings.XZ());
                }
            } catch {}
            return (null, null);
        }

        /// <summary>
        /// Finds the binding whose key has the same name; when both sides are internal definitions,
        /// their ids must also match, so two same-named parameters are not confused. Returns null
        /// when nothing matches or the iteration throws.
        /// </summary>
        private Binding FindBinding(Definition def) {
            try {
                var biter = _doc.ParameterBindings.ForwardIterator();
                biter.Reset();
                while (biter.MoveNext()) {
                    var key = biter.Key;
                    if (key == null || key.Name != def.Name) continue;
                    if (def is InternalDefinition dInt && key is InternalDefinition kInt && dInt.Id != kInt.Id) continue;
                    return biter.Current as Binding;
                }
            } catch {}
            return null;
        }

        /// <summary>
        /// Makes sure the named parameter is bound as an instance parameter to every given category
        /// that allows bound parameters. If no definition exists, it is created from a temporary
        /// shared-parameter file and inserted, with the application's previous shared-parameter
        /// file name restored and the temp file deleted in the finally block. If a definition
        /// exists but is unbound, it is bound. A type binding only adds a note; an instance binding
        /// gets any missing categories added and is re-inserted under its existing group.
        /// </summary>
        private void EnsureParameterBinding(string name, Guid guid, List<(Category, string)> cats, List<string> notes, string dataType = "TEXT") {
            BindingMap bindings = _doc.ParameterBindings;
            ForgeTypeId group = new ForgeTypeId();
            CategorySet categorySet = _app.Create.NewCategorySet();
            foreach (var cat in cats) {
                try {
                    if (cat.Item1.AllowsBoundParameters) {
                        categorySet.Insert(cat.Item1);
                    } else {
                        notes.Add(Strings.Xz() + cat.Item1.Name);
                    }
                } catch { }
            }
            var (definition, source) = FindDefinition(name, guid);
            if (definition == null) {
                string previousFile = null;
                try { previousFile = _app.SharedParametersFilename; } catch { }
                string tempFile = GetTempParameterFilePath();
                try {
                    // The file is written as UTF-8 with a byte-order mark, and the application is
                    // pointed at it only for the time needed to read the one definition back by
                    // GUID.
                    File.WriteAllText(tempFile, BuildSharedParameterFile(name, guid, dataType), new UTF8Encoding(true));
                    _app.SharedParametersFilename = tempFile;
                    DefinitionFile file;
                    try {
                        file = _app.OpenSharedParameterFile();
                    } catch (Exception ex) {
                        throw new Exception(Strings.xA() + tempFile + Strings.IM() + ex.Message + Strings.xa() + name + Strings.xB());
                    }
                    if (file == null) throw new Exception(Strings.xb() + tempFile);
                    ExternalDefinition external = null;
                    foreach (DefinitionGroup definitionGroup in file.Groups) {
                        foreach (Definition candidate in definitionGroup.Definitions) {
                            if (candidate is ExternalDefinition ext && ext.GUID == guid) external = ext;
                        }
                    }
                    if (external == null) throw new Exception(Strings.xC() + tempFile);
                    // The result of Insert is only reported in the notes; a false result does not
                    // stop the run.
                    bool inserted = bindings.Insert(external, _app.Create.NewInstanceBinding(categorySet), group);
                    notes.Add(Strings.sE() + name + Strings.xc() + (dataType == Strings.wQ() ? Strings.xD() : Strings.RJ()) + Strings.xd() + inserted.ToString());
                } finally {
                    try {
                        if (previousFile != null) _app.SharedParametersFilename = previousFile;
                    } catch { }
                    try {
                        if (File.Exists(tempFile)) File.Delete(tempFile);
                    } catch { }
                }
                return;
            }
            notes.Add(Strings.qI() + name + Strings.qS() + source);
            Binding binding = FindBinding(definition);
            if (binding == null) {
                bool added = bindings.Insert(definition, _app.Create.NewInstanceBinding(categorySet), group);
                notes.Add(Strings.qI() + name + Strings.xE() + added.ToString());
                return;
            }
            if (binding is TypeBinding) {
                notes.Add(Strings.xe() + name + Strings.xF());
            }
            var elementBinding = binding as ElementBinding;
            if (elementBinding == null) return;
            // Only categories that allow bound parameters and are not yet in the binding are
            // added; if none are missing, nothing is re-inserted.
            List<Category> missing = cats
                .Where(c => c.Item1.AllowsBoundParameters && !elementBinding.Categories.Contains(c.Item1))
                .Select(c => c.Item1)
                .ToList();
            if (missing.Count > 0) {
                foreach (Category category in missing) {
                    elementBinding.Categories.Insert(category);
                }
                ForgeTypeId existingGroup = group;
                try { existingGroup = definition.GetGroupTypeId(); } catch { }
                bool reinserted = bindings.ReInsert(definition, elementBinding, existingGroup);
                notes.Add(Strings.xf() + name + Strings.qS() + string.Join(Strings.dr(), missing.Select(c => c.Name)) + Strings.eF() + reinserted.ToString() + Strings.dt());
                return;
            }
            notes.Add(Strings.RB() + name + Strings.xG());
        }

        /// <summary>
        /// Search order: instance by GUID, instance by name, type by GUID, type by name. When the
        /// value comes from the type, a write through the returned parameter changes every instance
        /// of that type.
        /// </summary>
        private Parameter FindParameter(Element element, Guid guid, string name) {
            Parameter parameter = null;
            try { parameter = element.get_Parameter(guid); } catch { }
            if (parameter == null) parameter = element.LookupParameter(name);
            if (parameter == null) {
                Element type = GetTypeElement(element);
                if (type != null) {
                    try { parameter = type.get_Parameter(guid); } catch { }
                    if (parameter == null) parameter = type.LookupParameter(name);
                }
            }
            return parameter;
        }

        private Parameter GetMarkParameter(Element element) {
            return FindParameter(element, MarkGuid, Strings.wM());
        }

        /// <summary>
        /// Returns the shared parameter element id for the GUID, else the id of a bound internal
        /// definition with that name, else null. A null id makes FindSchedulableField return null,
        /// so ConfigureSchedule's AddField throws for that column.
        /// </summary>
        private ElementId FindParameterId(string name, Guid guid) {
            try {
                SharedParameterElement shared = SharedParameterElement.Lookup(_doc, guid);
                if (shared != null) return shared.Id;
            } catch { }
            try {
                var biter = _doc.ParameterBindings.ForwardIterator();
                biter.Reset();
                while (biter.MoveNext()) {
                    if (biter.Key is InternalDefinition internalDef && internalDef.Name == name) {
                        return internalDef.Id;
                    }
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Case-insensitive natural ordering that returns only -1, 0 or 1. Digit runs are compared
        /// by value after stripping leading zeros: first by digit count, then by character, then by
        /// run length, so "a9" &lt; "a10" and "a7" &lt; "a007". Other characters compare by char
        /// code. When one string is a prefix of the other, the one with more characters left sorts
        /// later.
        /// </summary>
        public static int CompareNatural(string left, string right) {
            left = (left ?? Strings.q()).ToLowerInvariant();
            right = (right ?? Strings.q()).ToLowerInvariant();
            int i = 0;
            int j = 0;
            int leftLength = left.Length;
            int rightLength = right.Length;
            while (i < leftLength && j < rightLength) {
                char a = left[i];
                char b = right[j];
                if (a >= '0' && a <= '9' && b >= '0' && b <= '9') {
                    int leftEnd = i;
                    while (leftEnd < leftLength && left[leftEnd] >= '0' && left[leftEnd] <= '9') leftEnd++;
                    int rightEnd = j;
                    while (rightEnd < rightLength && right[rightEnd] >= '0' && right[rightEnd] <= '9') rightEnd++;
                    string leftDigits = left.Substring(i, leftEnd - i).TrimStart('0');
                    string rightDigits = right.Substring(j, rightEnd - j).TrimStart('0');
                    if (leftDigits.Length != rightDigits.Length) {
                        return leftDigits.Length >= rightDigits.Length ? 1 : -1;
                    }
                    int compared = string.CompareOrdinal(leftDigits, rightDigits);
                    if (compared != 0) {
                        return compared >= 0 ? 1 : -1;
                    }
                    if (leftEnd - i != rightEnd - j) {
                        return leftEnd - i >= rightEnd - j ? 1 : -1;
                    }
                    i = leftEnd;
                    j = rightEnd;
                } else {
                    if (a != b) {
                        return a >= b ? 1 : -1;
                    }
                    i++;
                    j++;
                }
            }
            if (leftLength - i != rightLength - j) {
                return leftLength - i >= rightLength - j ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// Splits the folded text by Strings.VQ(); all-digit tokens become (0, value) and others
        /// (1, text), so numbers sort before words at the same position.
        /// </summary>
        private static List<(int, double, string)> Tokenize(string text) {
            var tokens = new List<(int, double, string)>();
            foreach (string token in Regex.Split(FoldText(text).Trim(), Strings.VQ())) {
                if (token.Length == 0) continue;
                if (token.All(c => c >= '0' && c <= '9')) {
                    tokens.Add((0, double.Parse(token, CultureInfo.InvariantCulture), Strings.q()));
                } else {
                    tokens.Add((1, 0d, token));
                }
            }
            return tokens;
        }

        /// <summary>
        /// Compares element by element, and the shorter list sorts first when one is a prefix of
        /// the other.
        /// </summary>
        private static int CompareSequences<T>(IList<T> left, IList<T> right, Func<T, T, int> compare) {
            for (int i = 0; i < Math.Min(left.Count, right.Count); i++) {
                int result = compare(left[i], right[i]);
                if (result != 0) return result;
            }
            return left.Count.CompareTo(right.Count);
        }

        /// <summary>
        /// Token kind decides first; words then compare ordinally and numbers by value.
        /// </summary>
        private static int CompareTokens((int, double, string) x, (int, double, string) y) {
            int result = x.Item1.CompareTo(y.Item1);
            if (result != 0) return result;
            if (x.Item1 != 0) return string.CompareOrdinal(x.Item3, y.Item3);
            return x.Item2.CompareTo(y.Item2);
        }

        /// <summary>
        /// Commas are turned into dots before invariant parsing, so "1,5" reads as 1.5.
        /// </summary>
        private static List<double> ExtractNumbers(string text) {
            return Regex.Matches(text ?? Strings.q(), Strings.xg())
                .Cast<Match>()
                .Select(m => double.Parse(m.Value.Replace(',', '.'), CultureInfo.InvariantCulture))
                .ToList();
        }

        /// <summary>
        /// Sorts size labels by the numbers they contain first, so extracted lists [75] and [100]
        /// put the first label ahead whatever the text says. Only equal number lists fall back to
        /// the token comparison.
        /// </summary>
        public static int CompareLabels(string left, string right) {
            int result = CompareSequences<double>(ExtractNumbers(left), ExtractNumbers(right), (x, y) => x.CompareTo(y));
            if (result != 0) return result;
            return CompareSequences<(int, double, string)>(Tokenize(left), Tokenize(right), CompareTokens);
        }

        /// <summary>
        /// Snaps to a standard angle within 3 degrees, or else rounds to whole degrees, so 88.4
        /// gives 90 and 40 gives 40. Two decimals are asked for only when twice the angle is not
        /// whole: 11.25 gets two and 22.5 gets one. Strings.SH() is appended.
        /// </summary>
        private static string FormatAngle(double angle) {
            bool snapped = false;
            foreach (double standard in StandardAngles) {
                if (Math.Abs(angle - standard) <= 3d) {
                    angle = standard;
                    snapped = true;
                    break;
                }
            }
            if (!snapped) angle = Math.Round(angle);
            return FormatNumber(angle, Math.Abs(angle * 2d - Math.Round(angle * 2d)) > 0.01 ? 2 : 1) + Strings.SH();
        }

        /// <summary>
        /// Searches the element, then its type, for a parameter whose folded name equals or starts
        /// with one of four strings. A double value counts as radians when its data type is Angle,
        /// or, if that query throws, when it is at most 3.1516; it is accepted only between 0.5 and
        /// 180 degrees. A string value uses group 1 of Strings.xi(). If nothing is found, two end
        /// connectors give 180 minus the angle between their Z axes: a straight run gives 0 and is
        /// rejected, and a 90° elbow gives 90.
        /// </summary>
        private static string GetAngleText(Element element, Element type) {
            foreach (Element source in new Element[] { element, type }) {
                if (source == null) continue;
                try {
                    foreach (Parameter parameter in source.Parameters) {
                        string paramName = FoldText(parameter.Definition?.Name).Trim();
                        if (!(paramName == Strings.Tw() || paramName == Strings.xH() || paramName.StartsWith(Strings.xh()) || paramName.StartsWith(Strings.xI()))) continue;
                        if (parameter.StorageType == StorageType.Double && parameter.HasValue) {
                            double value = parameter.AsDouble();
                            bool isAngle;
                            try {
                                isAngle = parameter.Definition.GetDataType() == SpecTypeId.Angle;
                            } catch {
                                isAngle = value <= 3.151592653589793;
                            }
                            if (isAngle) value = value * 180d / Math.PI;
                            if (!(value > 0.5) || !(value < 180d)) continue;
                            return FormatAngle(value);
                        }
                        if (parameter.StorageType == StorageType.String) {
                            Match match = Regex.Match(ParamText(parameter), Strings.xi());
                            if (match.Success) {
                                return FormatAngle(double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture));
                            }
                        }
                    }
                } catch { }
            }
            List<Connector> ends = GetEndConnectors(element);
            if (ends.Count == 2) {
                try {
                    double angle = 180d - ends[0].CoordinateSystem.BasisZ.AngleTo(ends[1].CoordinateSystem.BasisZ) * 180d / Math.PI;
                    if (angle > 1d && angle < 179d) return FormatAngle(angle);
                } catch { }
            }
            return Strings.q();
        }

        /// <summary>
        /// First reads the property named Strings.rv() from the MEP model by reflection; if that
        /// gives nothing, it reads the family's PartTypeParam integer as a PartType enum name.
        /// Non-family elements and failures give Strings.q().
        /// </summary>
        private static string GetPartType(Element element) {
            if (!(element is FamilyInstance instance)) return Strings.q();
            try {
                object model = instance.MEPModel;
                PropertyInfo property = model?.GetType().GetProperty(Strings.rv());
                if (property != null) {
                    object value = property.GetValue(model, null);
                    if (value != null) return value.ToString();
                }
            } catch { }
            try {
                Parameter partType = instance.Symbol?.Family?.get_Parameter(PartTypeParam);
                if (partType != null) return ((PartType)partType.AsInteger()).ToString();
            } catch { }
            return Strings.q();
        }

        /// <summary>
        /// For pipes the folded name of the segment's material is put in front of the context. Rule
        /// order, not position in the text, decides the result: the first rule word found anywhere
        /// in the combined text gives the material label.
        /// </summary>
        private string GetMaterialText(Element element, string context) {
            string text = FoldText(context);
            if (element is Pipe pipe) {
                try {
                    PipeSegment segment = pipe.PipeSegment;
                    if (segment != null) {
                        if (_doc.GetElement(segment.MaterialId) is Material material) {
                            text = FoldText(material.Name) + Strings.es() + text;
                        }
                    }
                } catch { }
            }
            foreach (var rule in MaterialRules) {
                if (ContainsWord(rule.Item1, text)) return rule.Item2;
            }
            return Strings.q();
        }

        /// <summary>
        /// The regex is case-sensitive and the rule word is not folded here, so the text passed in
        /// must already be folded and the rule words must be lower-case and unaccented. Words of 4
        /// characters or fewer get the extra suffix Strings.xj() in their pattern.
        /// </summary>
        private static bool ContainsWord(string word, string text) {
            string trimmed = word.Trim();
            string pattern = Strings.xJ() + Regex.Escape(trimmed) + (trimmed.Length <= 4 ? Strings.xj() : Strings.q());
            return Regex.IsMatch(text ?? Strings.q(), pattern);
        }

        /// <summary>
        /// Returns the label of the first rule whose key appears in the folded text; in strict mode
        /// the loose keys are skipped, so only the more specific keys can match.
        /// </summary>
        private static string MatchDescription(string text, bool strictOnly = false) {
            string folded = FoldText(text);
            foreach (var rule in DescriptionRules) {
                if (strictOnly && LooseRuleKeys.Contains(rule.Item1)) continue;
                if (ContainsWord(rule.Item1, folded)) return rule.Item2;
            }
            return Strings.q();
        }

        /// <summary>
        /// Picks a kind in this order: curves by category key, then three part types refined by
        /// keywords in the context, then other mapped part types (two labels are refined further by
        /// MatchDescription), and finally a plain MatchDescription. Recognised means some kind was
        /// found; otherwise the category's fallback name, or Strings.xp(), is used. The angle (only
        /// for the kinds Strings.xM() and Strings.xm()), the material and the diameter are appended
        /// when found. For example, part type Strings.Sh() with Strings.rz() in the context gives
        /// Strings.xm(), then an angle, material and diameter.
        /// </summary>
        private (string, bool) BuildFallbackDescription(Element element, Element type, string categoryKey, string context) {
            string partType = element is FamilyInstance ? GetPartType(element) : Strings.q();
            string kind = Strings.q();
            string folded = FoldText(context);
            if (element is MEPCurve) {
                kind = categoryKey == Strings.xK() ? Strings.xL() : Strings.xk();
            } else if (partType == Strings.Sh()) {
                kind = folded.Contains(Strings.rz()) || folded.Contains(Strings.xl()) ? Strings.xm() : Strings.xM();
            } else if (partType == Strings.SL()) {
                kind = folded.Contains(Strings.Sc()) || folded.Contains(Strings.SD()) ? Strings.Um() : Strings.xN();
            } else if (partType == Strings.Sl()) {
                kind = folded.Contains(Strings.Sb()) ? Strings.xO() : Strings.xn();
            } else if (PartTypeNames.TryGetValue(partType, out string mapped)) {
                kind = mapped;
                if (kind == Strings.xo() || kind == Strings.xP()) {
                    string matched = MatchDescription(context, false);
                    if (matched.Length > 0) kind = matched;
                }
            }
            if (kind.Length == 0) kind = MatchDescription(context, false);
            bool recognized = kind.Length > 0;
            if (!recognized) {
                kind = CategoryFallbackNames.TryGetValue(categoryKey ?? Strings.q(), out string fallback) ? fallback : Strings.xp();
            }
            var parts = new List<string> { kind };
            if (kind == Strings.xM() || kind == Strings.xm()) {
                string angle = GetAngleText(element, type);
                if (angle.Length > 0) parts.Add(angle);
            }
            string material = GetMaterialText(element, context);
            if (material.Length > 0) parts.Add(material);
            string diameter = GetDiameterText(element);
            if (diameter.Length > 0) parts.Add(diameter);
            return (string.Join(Strings.es(), parts), recognized);
        }

        private static bool ContainsAngle(string text) {
            return AnglePattern.IsMatch(text ?? Strings.q());
        }

        /// <summary>
        /// A family whose part type is Strings.Sh() always counts; otherwise the folded description
        /// must contain one of three rule keys that also appear in DescriptionRules.
        /// </summary>
        private static bool IsBend(Element element, string description) {
            if (element is FamilyInstance && GetPartType(element) == Strings.Sh()) return true;
            string folded = FoldText(description);
            return folded.Contains(Strings.ry()) || folded.Contains(Strings.rz()) || folded.Contains(Strings.rZ());
        }

        /// <summary>
        /// The match runs on the folded text, but because FoldText keeps the length, its end index
        /// is valid in the original text; the angle goes right after the match, or at the end if
        /// there is no match.
        /// </summary>
        private static string InsertAngle(string description, string angle) {
            Match match = Regex.Match(FoldText(description), Strings.xQ());
            if (match.Success) {
                int end = match.Index + match.Length;
                return description.Substring(0, end) + Strings.es() + angle + description.Substring(end);
            }
            return description + Strings.es() + angle;
        }

        private static bool SameName(string left, string right) {
            return FoldText(left ?? Strings.q()).Trim() == FoldText(right ?? Strings.q()).Trim();
        }

        /// <summary>
        /// Resets the custom number state for the run. A blank name, or one equal to the default
        /// name ignoring case and accents, keeps the built-in code parameter. A name equal to one
        /// of the other parameters this code writes (mark, sequence, quantity, unit, group, order
        /// or size) is refused with a note and falls back to the default, so numbering cannot
        /// overwrite those values.
        /// </summary>
        private void PrepareNumberParameter() {
            _numberParamNotes.Clear();
            _numberParamId = null;
            string requested = (ParameterNameInput ?? Strings.q()).Trim();
            _useDefaultNumberParam = requested.Length == 0 || SameName(requested, Strings.wF());
            _numberParamName = _useDefaultNumberParam ? Strings.wF() : requested;
            if (_useDefaultNumberParam) return;
            foreach (string reserved in new string[] { Strings.wM(), Strings.wP(), Strings.wp(), Strings.wq(), Strings.wR(), Strings.wr(), Strings.wZ() }) {
                if (SameName(requested, reserved)) {
                    _numberParamNotes.Add(Strings.xe() + requested + Strings.xq());
                    _useDefaultNumberParam = true;
                    _numberParamName = Strings.wF();
                    return;
                }
            }
        }

        public static bool MatchesSpecialName(string text) {
            return SpecialNamePattern.IsMatch(FoldText(text ?? Strings.q()));
        }

        /// <summary>
        /// The default mode uses FindParameter, which may return a type parameter. A custom name
        /// must exist on the instance: if it exists only on the type, is absent, is read-only, or
        /// has a storage type other than String, Integer or Double, null is returned with a reason
        /// text. NumberElements groups skipped elements by that reason.
        /// </summary>
        private (Parameter, string) GetNumberParameter(Element element) {
            if (_useDefaultNumberParam) {
                return (FindParameter(element, CodeGuid, Strings.wF()), Strings.q());
            }
            Parameter parameter = null;
            try { parameter = element.LookupParameter(_numberParamName); } catch { }
            if (parameter == null) {
                Parameter typeParameter = null;
                try {
                    Element type = GetTypeElement(element);
                    if (type != null) typeParameter = type.LookupParameter(_numberParamName);
                } catch { }
                return (null, typeParameter != null ? Strings.xr() : Strings.xR());
            }
            if (parameter.IsReadOnly) {
                return (null, Strings.xS());
            }
            if (parameter.StorageType != StorageType.String && parameter.StorageType != StorageType.Integer && parameter.StorageType != StorageType.Double) {
                return (null, Strings.xs() + parameter.StorageType.ToString() + Strings.dt());
            }
            return (parameter, Strings.q());
        }

        /// <summary>
        /// Unlike ParamText, this reports the stored value rather than the display-unit text:
        /// strings even without a value, integers invariantly, and doubles with format
        /// Strings.sc().
        /// </summary>
        private static string ParamRawText(Parameter parameter) {
            try {
                if (parameter == null) return Strings.q();
                if (parameter.StorageType == StorageType.String) {
                    return (parameter.AsString() ?? Strings.q()).Trim();
                }
                if (!parameter.HasValue) return Strings.q();
                if (parameter.StorageType == StorageType.Integer) {
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                }
                return parameter.AsDouble().ToString(Strings.sc(), CultureInfo.InvariantCulture);
            } catch {
                return Strings.q();
            }
        }

        /// <summary>
        /// Returns true only when a write happened. Numeric targets parse the group number as an
        /// int, with blank meaning 0, so padded text such as "007" is stored as 7. Doubles count as
        /// equal within 1e-9. int.Parse throws on text that is not a number, and NumberElements
        /// catches that per element.
        /// </summary>
        private static bool SetNumberValue(Parameter parameter, string value) {
            if (parameter.StorageType == StorageType.String) {
                if ((parameter.AsString() ?? Strings.q()).Trim() == value) return false;
                parameter.Set(value);
                return true;
            }
            int number = 0;
            if (value.Length > 0) number = int.Parse(value, CultureInfo.InvariantCulture);
            if (parameter.StorageType == StorageType.Integer) {
                if (parameter.HasValue && parameter.AsInteger() == number) return false;
                parameter.Set(number);
                return true;
            }
            if (parameter.HasValue && Math.Abs(parameter.AsDouble() - number) <= 1e-09) return false;
            parameter.Set((double)number);
            return true;
        }

        private static string GetCalculatedSize(Element element) {
            return BuiltInText(element, CalculatedSizeParam);
        }

        /// <summary>
        /// Uses the same filter as the description pass (no nested instances, only family instances
        /// and MEP curves) but always over the whole document, and pairs each element with its
        /// resolved category key.
        /// </summary>
        private List<(Element, string)> CollectElements(List<(Category, string)> cats) {
            var elements = new List<(Element, string)>();
            foreach (var cat in cats) {
                foreach (Element element in new FilteredElementCollector(_doc).OfCategoryId(cat.Item1.Id).WhereElementIsNotElementType()) {
                    if (element is FamilyInstance instance) {
                        bool nested = false;
                        try { nested = instance.SuperComponent != null; } catch { }
                        if (nested) continue;
                    } else if (!(element is MEPCurve)) {
                        continue;
                    }
                    elements.Add((element, cat.Item2));
                }
            }
            return elements;
        }

        /// <summary>
        /// An instance field is preferred; otherwise the first other field with the same parameter
        /// id is returned, and null if there is none or the id is null.
        /// </summary>
        private static SchedulableField FindSchedulableField(ScheduleDefinition definition, ElementId parameterId) {
            if (parameterId == null) return null;
            SchedulableField fallback = null;
            foreach (SchedulableField field in definition.GetSchedulableFields()) {
                try {
                    if (field.ParameterId != parameterId) continue;
                    if (field.FieldType == ScheduleFieldType.Instance) return field;
                    if (fallback == null) fallback = field;
                } catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Matches non-template schedules by exact, case-sensitive name.
        /// </summary>
        private ViewSchedule FindSchedule(string name) {
            foreach (ViewSchedule schedule in new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()) {
                try {
                    if (!schedule.IsTemplate && schedule.Name == name) return schedule;
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Only a multi-category schedule (invalid category id) with the configured name is reused;
        /// a same-named single-category schedule makes this return (null, true) with a note, and no
        /// schedule is touched. If none exists, a multi-category schedule is created; if renaming
        /// fails, Revit's default name is kept and reported. The flag tells whether the calculated
        /// size field can be scheduled.
        /// </summary>
        private (ViewSchedule, bool) GetOrCreateSchedule(List<string> notes) {
            ViewSchedule schedule = FindSchedule(ScheduleName);
            if (schedule != null && schedule.Definition.CategoryId != ElementId.InvalidElementId) {
                notes.Add(Strings.xT() + ScheduleName + Strings.xt());
                return (null, true);
            }
            if (schedule == null) {
                schedule = ViewSchedule.CreateSchedule(_doc, ElementId.InvalidElementId);
                try {
                    schedule.Name = ScheduleName;
                } catch (Exception ex) {
                    notes.Add(Strings.xU() + ex.Message + Strings.xu() + schedule.Name + Strings.up());
                }
                notes.Add(Strings.xV() + schedule.Name + Strings.xv());
            } else {
                notes.Add(Strings.xV() + schedule.Name + Strings.xW());
            }
            bool hasCalculatedSize = FindSchedulableField(schedule.Definition, new ElementId(CalculatedSizeParam)) != null;
            return (schedule, hasCalculatedSize);
        }

        /// <summary>
        /// Writes a property by name through reflection; a missing or read-only property throws
        /// MissingMemberException, which ConfigureSchedule turns into a note.
        /// </summary>
        private static void SetProperty(object target, string name, object value) {
            PropertyInfo property = target.GetType().GetProperty(name);
            if (property == null || !property.CanWrite) throw new MissingMemberException(name);
            property.SetValue(target, value, null);
        }

        /// <summary>
        /// Rebuilds the schedule from scratch: sorts, filters and all fields are removed (always
        /// index 0 until none remain), then the columns are added in a fixed order. The columns are
        /// hidden order, hidden group, sequence, mark, size, number, quantity and unit, then an
        /// optional count. The schedule is filtered to elements with a mark and sorted by order,
        /// group (with header and blank line), mark and size, and it is not itemised, so equal rows
        /// merge. A column that cannot be scheduled throws, which rolls back the caller's
        /// SubTransaction.
        /// </summary>
        private void ConfigureSchedule(ViewSchedule schedule, bool useCalculatedSize, List<string> notes) {
            ScheduleDefinition definition = schedule.Definition;
            try { definition.ClearSortGroupFields(); } catch { }
            try { definition.ClearFilters(); } catch { }
            while (definition.GetFieldCount() > 0) {
                definition.RemoveField(definition.GetFieldId(0));
            }
            ScheduleField orderField = AddField(FindParameterId(Strings.wr(), GroupOrderGuid), Strings.xw(), true);
            ScheduleField groupField = AddField(FindParameterId(Strings.wR(), GroupGuid), Strings.ql(), true);
            AddField(FindParameterId(Strings.wP(), SequenceGuid), Strings.xX());
            ScheduleField markField = AddField(FindParameterId(Strings.wM(), MarkGuid), Strings.wM());
            ScheduleField sizeField = useCalculatedSize
                ? AddField(new ElementId(CalculatedSizeParam), Strings.xx())
                : AddField(FindParameterId(Strings.wZ(), SizeGuid), Strings.xx());
            string numberColumn = Strings.wF();
            if (!_useDefaultNumberParam) {
                try {
                    if (_numberParamId == null) throw new Exception(Strings.xY());
                    AddField(_numberParamId, _numberParamName);
                    numberColumn = _numberParamName;
                } catch (Exception ex) {
                    notes.Add(Strings.xe() + _numberParamName + Strings.xy() + ex.Message + Strings.xZ());
                    AddField(FindParameterId(Strings.wF(), CodeGuid), Strings.wF());
                }
            } else {
                AddField(FindParameterId(Strings.wF(), CodeGuid), Strings.wF());
            }
            // The totals setting is applied through reflection: the enum property Strings.Ya()
            // when type Strings.YA() exists in the API assembly, otherwise the boolean property
            // Strings.Yb(). A failure only adds a note.
            ScheduleField quantityField = AddField(FindParameterId(Strings.wp(), QuantityGuid), Strings.xz());
            try {
                Type totalsType = typeof(ScheduleField).Assembly.GetType(Strings.YA());
                if (totalsType != null) {
                    SetProperty(quantityField, Strings.Ya(), Enum.Parse(totalsType, Strings.YB()));
                } else {
                    SetProperty(quantityField, Strings.Yb(), true);
                }
            } catch (Exception ex) {
                notes.Add(Strings.YC() + ex.Message);
            }
            try {
                var format = new FormatOptions();
                format.UseDefault = false;
                format.SetUnitTypeId(UnitTypeId.General);
                format.Accuracy = 0.01;
                try {
                    if (format.CanSuppressTrailingZeros()) format.SuppressTrailingZeros = true;
                } catch { }
                quantityField.SetFormatOptions(format);
            } catch (Exception ex) {
                notes.Add(Strings.Yc() + ex.Message);
            }
            AddField(FindParameterId(Strings.wq(), UnitGuid), Strings.Nr());
            if (IncludeExtraColumn) {
                try {
                    definition.AddField(ScheduleFieldType.Count).ColumnHeading = Strings.YD();
                } catch (Exception ex) {
                    notes.Add(Strings.Yd() + ex.Message);
                }
            }
            // A HasValue filter is tried first; if it is not accepted, a not-equal filter against
            // Strings.q() is used instead.
            try {
                definition.AddFilter(new ScheduleFilter(markField.FieldId, ScheduleFilterType.HasValue));
            } catch {
                definition.AddFilter(new ScheduleFilter(markField.FieldId, ScheduleFilterType.NotEqual, Strings.q()));
            }
            definition.AddSortGroupField(new ScheduleSortGroupField(orderField.FieldId, ScheduleSortOrder.Ascending));
            var groupSort = new ScheduleSortGroupField(groupField.FieldId, ScheduleSortOrder.Ascending);
            try {
                groupSort.ShowHeader = true;
                groupSort.ShowBlankLine = true;
            } catch { }
            definition.AddSortGroupField(groupSort);
            definition.AddSortGroupField(new ScheduleSortGroupField(markField.FieldId, ScheduleSortOrder.Ascending));
            definition.AddSortGroupField(new ScheduleSortGroupField(sizeField.FieldId, ScheduleSortOrder.Ascending));
            definition.IsItemized = false;
            try { definition.ShowGrandTotal = false; } catch { }
            notes.Add(Strings.YE() + (useCalculatedSize ? Strings.q() : Strings.Ye()) + Strings.Jy() + numberColumn + Strings.YF() + (IncludeExtraColumn ? Strings.Yf() : Strings.q()) + Strings.YG());

            // Throws when the parameter is not schedulable in this definition, naming the column
            // heading in the message.
            ScheduleField AddField(ElementId parameterId, string heading, bool hidden = false) {
                SchedulableField schedulable = FindSchedulableField(definition, parameterId);
                if (schedulable == null) throw new Exception(Strings.aAH() + heading + Strings.aAh());
                ScheduleField field = definition.AddField(schedulable);
                field.ColumnHeading = heading;
                if (hidden) field.IsHidden = true;
                return field;
            }
        }

        /// <summary>
        /// Rows are visited from last to first so that removing one does not shift the rows still
        /// to be checked. A row is removed when its first-column text equals Strings.Ck() or starts
        /// with Strings.Yg(). Any overall failure only adds a note.
        /// </summary>
        private static void RemoveHeaderRows(ViewSchedule schedule, List<string> notes) {
            try {
                try { schedule.RefreshData(); } catch { }
                TableSectionData section = schedule.GetTableData().GetSectionData(SectionType.Header);
                int column = section.FirstColumnNumber;
                int removed = 0;
                for (int row = section.LastRowNumber; row >= section.FirstRowNumber; row--) {
                    try {
                        string text = (section.GetCellText(row, column) ?? Strings.q()).Trim();
                        if (text == Strings.Ck() || text.StartsWith(Strings.Yg(), StringComparison.Ordinal)) {
                            section.RemoveRow(row);
                            removed++;
                        }
                    } catch { }
                }
                if (removed > 0) notes.Add(Strings.YH() + removed.ToString() + Strings.Lt());
            } catch (Exception ex) {
                notes.Add(Strings.Yh() + ex.Message + Strings.Lt());
            }
        }

        /// <summary>
        /// Known keys take their preset (rank, group) pair; each other key gets the next rank
        /// counting up from 7, formatted with Strings.Fq(), and its category name in upper case as
        /// the group name. Every key of the resolved categories ends up in the map, so
        /// NumberElements can index it without a check.
        /// </summary>
        private static Dictionary<string, (string, string)> BuildGroupMap(List<(Category, string)> cats) {
            var map = new Dictionary<string, (string, string)>();
            int nextRank = 7;
            foreach (var cat in cats) {
                if (CategoryGroups.TryGetValue(cat.Item2, out var known)) {
                    map[cat.Item2] = known;
                } else if (!map.ContainsKey(cat.Item2)) {
                    map[cat.Item2] = (nextRank.ToString(Strings.Fq()), (cat.Item1.Name ?? Strings.YI()).ToUpperInvariant());
                    nextRank++;
                }
            }
            return map;
        }

        /// <summary>
        /// Returns true when the parameter is writable, even if the value was already equal and
        /// nothing was written; false means missing or read-only.
        /// </summary>
        private bool TrySetText(Element element, Guid guid, string name, string value) {
            Parameter parameter = FindParameter(element, guid, name);
            if (parameter == null || parameter.IsReadOnly) return false;
            if (ParamText(parameter) != value) parameter.Set(value);
            return true;
        }

        /// <summary>
        /// Writes only when there is no current value or it differs by more than 1e-6, and returns
        /// true whenever the parameter is writable.
        /// </summary>
        private bool TrySetNumber(Element element, Guid guid, string name, double value) {
            Parameter parameter = FindParameter(element, guid, name);
            if (parameter == null || parameter.IsReadOnly) return false;
            double? current = null;
            try {
                if (parameter.HasValue) current = parameter.AsDouble();
            } catch { }
            if (!current.HasValue || Math.Abs(current.Value - value) > 1e-06) parameter.Set(value);
            return true;
        }

        /// <summary>
        /// Length in metres rounded to 3 decimals; the fallback multiplies feet by 0.3048, and any
        /// failure (for example no length parameter) gives 0.
        /// </summary>
        private static double GetLengthMeters(Element element) {
            try {
                double length = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble();
                try {
                    return Math.Round(UnitUtils.ConvertFromInternalUnits(length, UnitTypeId.Meters), 3);
                } catch {
                    return Math.Round(length * 0.3048, 3);
                }
            } catch {
                return 0d;
            }
        }

        /// <summary>
        /// The curve unit Strings.Df() uses format Strings.Kq() and every other unit uses
        /// Strings.Ly(), both in NumberCulture, followed by a separator and the unit.
        /// </summary>
        private static string FormatQuantity(double value, string unit) {
            return (unit == Strings.Df() ? value.ToString(Strings.Kq(), NumberCulture) : value.ToString(Strings.Ly(), NumberCulture)) + Strings.es() + unit;
        }

        /// <summary>
        /// Orders groups by rank and group name (ordinal), then kind (natural) and size (numbers
        /// first), then ordinal kind and size as tie-breakers. Group keys differ in at least one of
        /// these four values, so no two groups compare equal and the unstable List.Sort still gives
        /// a repeatable order.
        /// </summary>
        private static int CompareGroups(ElementGroup x, ElementGroup y) {
            int result = string.CompareOrdinal(x.Rank, y.Rank);
            if (result != 0) return result;
            result = string.CompareOrdinal(x.Category, y.Category);
            if (result != 0) return result;
            result = CompareNatural(x.Kind, y.Kind);
            if (result != 0) return result;
            result = CompareLabels(x.Size, y.Size);
            if (result != 0) return result;
            result = string.CompareOrdinal(x.Kind, y.Kind);
            if (result != 0) return result;
            return string.CompareOrdinal(x.Size, y.Size);
        }

        /// <summary>
        /// Groups every marked element by rank, group, lower-cased mark and size, sorts the groups,
        /// and writes a sequence text to each member plus a running number to the number parameter.
        /// Unmarked elements and elements with a special mark have their numbering cleared instead.
        /// Group and order text, quantity and unit are written on every marked element. Returns the
        /// number of grouped plus special elements, which BuildReportCore compares with the
        /// schedule's row count.
        /// </summary>
        private int NumberElements(List<(Category, string)> cats, bool useCalculatedSize, List<string> notes, List<string> groupLines, List<string> specialLines = null) {
            Dictionary<string, (string, string)> groupMap = BuildGroupMap(cats);
            var groups = new Dictionary<string, ElementGroup>(StringComparer.Ordinal);
            var unmarked = new List<Element>();
            var special = new List<(Element, string, string, string)>();
            var skippedByReason = new Dictionary<string, List<Element>>();
            int incompleteCount = 0;

            // When the schedule cannot use the calculated size, an empty size falls back to the
            // diameter text and is stored in the extra size parameter, so the schedule column and
            // the grouping see the same value.
            foreach (var (element, key) in CollectElements(cats)) {
                Parameter mark = GetMarkParameter(element);
                string markText = mark != null ? ParamText(mark) : Strings.q();
                string size = GetCalculatedSize(element);
                if (!useCalculatedSize) {
                    if (size.Length == 0) size = GetDiameterText(element);
                    TrySetText(element, SizeGuid, Strings.wZ(), size);
                }
                if (markText.Length == 0) {
                    unmarked.Add(element);
                } else {
                    var (rank, groupName) = groupMap[key];
                    bool isCurve = element is MEPCurve;
                    double quantity = element is MEPCurve ? GetLengthMeters(element) : 1d;
                    string unit = isCurve ? Strings.Df() : Strings.Yi();
                    // The single & runs all four writes even after one fails, so every writable
                    // value is set; an element with any failed write counts once as incomplete.
                    bool allSet = TrySetText(element, GroupGuid, Strings.wR(), groupName) & TrySetText(element, GroupOrderGuid, Strings.wr(), rank);
                    allSet = TrySetNumber(element, QuantityGuid, Strings.wp(), quantity) & TrySetText(element, UnitGuid, Strings.wq(), unit) & allSet;
                    if (!allSet) incompleteCount++;
                    if (MatchesSpecialName(markText)) {
                        special.Add((element, key, markText, size));
                    } else {
                        string kind = markText.ToLowerInvariant();
                        // Members whose mark differs only in case and who share a size and group
                        // end up in one group and one number; the first member's mark text is kept
                        // as the group's code.
                        string groupKey = rank + Strings.RU() + groupName + Strings.RU() + kind + Strings.RU() + size;
                        if (!groups.TryGetValue(groupKey, out ElementGroup group)) {
                            group = new ElementGroup { Rank = rank, Category = groupName, Kind = kind, Size = size, Code = markText };
                            groups[groupKey] = group;
                        }
                        group.Members.Add((element, quantity, unit));
                    }
                }
            }

            List<ElementGroup> ordered = groups.Values.ToList();
            ordered.Sort(CompareGroups);
            int numbered = 0;
            int updated = 0;
            int readOnly = 0;
            int unnumberedUpdated = 0;
            int categoryIndex = -1;
            int sequenceUpdated = 0;
            string lastCategory = null;
            // The sequence restarts at 0 for each group name and joins the parsed rank with the
            // index: with rank 3, the third group of that name gets 3, Strings.F(), then 2. Group
            // numbers count up across all numbered groups, not per category. Groups named
            // Strings.YJ() get no number.
            foreach (ElementGroup group in ordered) {
                if (group.Category != lastCategory) categoryIndex = -1;
                categoryIndex++;
                string sequence = int.Parse(group.Rank, CultureInfo.InvariantCulture).ToString() + Strings.F() + categoryIndex.ToString();
                bool unnumbered = group.Category == Strings.YJ();
                string number = Strings.q();
                if (!unnumbered) {
                    numbered++;
                    number = numbered.ToString(CultureInfo.InvariantCulture);
                    if (NumberPadWidth > 0) number = number.PadLeft(NumberPadWidth, '0');
                }
                foreach (var member in group.Members) {
                    Parameter sequenceParam = FindParameter(member.Item1, SequenceGuid, Strings.wP());
                    if (sequenceParam != null && !sequenceParam.IsReadOnly && ParamText(sequenceParam) != sequence) {
                        sequenceParam.Set(sequence);
                        sequenceUpdated++;
                    }
                    // In custom mode only numbered groups are written; elements that cannot be
                    // written are collected under their reason text, and the first writable target
                    // records _numberParamId for the schedule column. In default mode every
                    // member's code is set, so members of unnumbered groups get their code set to
                    // the empty number; a missing or read-only code parameter counts as read-only.
                    if (!_useDefaultNumberParam) {
                        if (!unnumbered) {
                            var (target, reason) = GetNumberParameter(member.Item1);
                            if (target == null) {
                                if (!skippedByReason.TryGetValue(reason, out List<Element> list)) {
                                    skippedByReason[reason] = list = new List<Element>();
                                }
                                list.Add(member.Item1);
                            } else {
                                if (_numberParamId == null) {
                                    try { _numberParamId = target.Id; } catch { }
                                }
                                try {
                                    if (SetNumberValue(target, number)) updated++;
                                } catch (Exception ex) {
                                    string failure = Strings.Yj() + ex.Message + Strings.dt();
                                    if (!skippedByReason.TryGetValue(failure, out List<Element> failed)) {
                                        skippedByReason[failure] = failed = new List<Element>();
                                    }
                                    failed.Add(member.Item1);
                                }
                            }
                        }
                    } else {
                        Parameter codeParam = FindParameter(member.Item1, CodeGuid, Strings.wF());
                        if (codeParam == null || codeParam.IsReadOnly) {
                            readOnly++;
                        } else if (ParamText(codeParam) != number) {
                            codeParam.Set(number);
                            if (unnumbered) unnumberedUpdated++;
                            else updated++;
                        }
                    }
                }
                // The category heading is added only when the group name changes; because the
                // groups are sorted, each name appears as one block.
                if (group.Category != lastCategory) {
                    lastCategory = group.Category;
                    groupLines.Add(Strings.eX() + lastCategory + Strings.ss());
                }
                // The group total sums member quantities (metres for curves, 1 per fitting) but is
                // printed with the first member's unit.
                double groupTotal = group.Members.Sum(m => m.Item2);
                groupLines.Add(string.Format(Strings.YK(), sequence, number.Length > 0 ? number : Strings.Dt(), group.Code, group.Size.Length > 0 ? group.Size : Strings.Dt(), FormatQuantity(groupTotal, group.Members[0].Item3)));
            }

            // Unmarked elements lose their code and sequence in default mode and only their
            // sequence in custom mode; the custom number parameter is never cleared here.
            int cleared = 0;
            (Guid, string)[] numberParams = _useDefaultNumberParam
                ? new (Guid, string)[] { (CodeGuid, Strings.wF()), (SequenceGuid, Strings.wP()) }
                : new (Guid, string)[] { (SequenceGuid, Strings.wP()) };
            foreach (Element element in unmarked) {
                foreach (var (guid, name) in numberParams) {
                    Parameter parameter = FindParameter(element, guid, name);
                    if (parameter != null && !parameter.IsReadOnly && ParamText(parameter).Length > 0) {
                        parameter.Set(Strings.q());
                        cleared++;
                    }
                }
            }

            // Special elements get the same clearing, and each cleared name is recorded with its
            // old value. A value still present in the custom number parameter is reported but left
            // in place.
            int specialCleared = 0;
            foreach (var (element, key, markText, size) in special) {
                var clearedNames = new List<string>();
                foreach (var (guid, name) in numberParams) {
                    Parameter parameter = FindParameter(element, guid, name);
                    string value = parameter != null ? ParamText(parameter) : Strings.q();
                    if (value.Length > 0 && !parameter.IsReadOnly) {
                        parameter.Set(Strings.q());
                        specialCleared++;
                        clearedNames.Add(name + Strings.Yk() + value + Strings.YL());
                    }
                }
                if (!_useDefaultNumberParam) {
                    Parameter custom = GetNumberParameter(element).Item1;
                    string customValue = custom != null ? ParamRawText(custom) : Strings.q();
                    if (customValue.Length > 0) {
                        clearedNames.Add(Strings.RB() + _numberParamName + Strings.Yl() + customValue + Strings.YM());
                    }
                }
                if (specialLines != null) {
                    var (familyName, typeName) = GetFamilyAndTypeNames(element, GetTypeElement(element));
                    string label = familyName.Length > 0 ? (familyName + Strings.IJ() + typeName).Trim(' ', ':') : typeName;
                    specialLines.Add(groupMap[key].Item2 + Strings.wX() + IdValue(element.Id).ToString() + Strings.Jy() + label + Strings.Ym() + markText + Strings.YN()
                        + (size.Length > 0 ? size : Strings.Dt())
                        + (clearedNames.Count > 0 ? Strings.Jy() + string.Join(Strings.KG(), clearedNames) : Strings.q()));
                }
            }

            SpecialElementCount = special.Count;
            // Unmarked elements are not part of the total, since they never appear in the
            // schedule, which filters on the mark.
            int elementTotal = groups.Values.Sum(g => g.Members.Count) + special.Count;
            GroupCount = ordered.Count;
            NumberedGroupCount = numbered;
            string incompleteNote = readOnly + incompleteCount <= 0
                ? Strings.q()
                : Strings.dr() + (readOnly + incompleteCount).ToString() + Strings.YO();
            notes.Add(string.Format(Strings.Yn(), numbered, ordered.Count, elementTotal, updated, unnumberedUpdated, unmarked.Count, cleared, incompleteNote));
            // In custom mode the generic summary note just added is replaced, and the skipped
            // elements are listed per reason, most frequent first, with at most 30 ids each.
            if (!_useDefaultNumberParam) {
                notes[notes.Count - 1] = Strings.Yo() + _numberParamName + Strings.YP() + numbered.ToString() + Strings.Yp() + ordered.Count.ToString() + Strings.YQ() + elementTotal.ToString() + Strings.Yq();
                notes.Add(Strings.YR() + _numberParamName + Strings.Yr() + updated.ToString() + Strings.YS());
                int skipped = skippedByReason.Values.Sum(l => l.Count);
                if (skipped > 0) {
                    notes.Add(Strings.Ys() + skipped.ToString() + Strings.YT() + _numberParamName + Strings.Yt());
                    foreach (var pair in skippedByReason.OrderByDescending(p => p.Value.Count)) {
                        notes.Add(Strings.YU() + pair.Key + Strings.eg() + pair.Value.Count.ToString() + Strings.VY()
                            + string.Join(Strings.dr(), pair.Value.Take(30).Select(e => IdValue(e.Id).ToString()))
                            + (pair.Value.Count > 30 ? Strings.Yu() : Strings.q()) + Strings.dt());
                    }
                }
            }
            if (special.Count > 0) {
                notes.Add(Strings.YV() + special.Count.ToString() + Strings.Yv() + specialCleared.ToString() + Strings.YW());
            }
            notes.Add(Strings.Yw() + ordered.Count.ToString() + Strings.YX() + sequenceUpdated.ToString() + Strings.Yx());
            notes.Add(Strings.YY());
            return elementTotal;
        }

        /// <summary>
        /// Processed counts elements that passed the nested and class filter; each then ends as
        /// Updated, Unchanged, Skipped or Failed. Nested is counted apart and is not part of
        /// Processed.
        /// </summary>
        private sealed class ElementTally {
            public int Processed;
            public int Updated;
            public int Skipped;
            public int Unchanged;
            public int Nested;
            public int Failed;
        }

        /// <summary>
        /// Members hold (element, quantity, unit); Rank and Category come from the group map, Kind
        /// is the lower-cased mark, and Code is the first member's original mark text.
        /// </summary>
        private sealed class ElementGroup {
            public string Rank;
            public string Category;
            public string Kind;
            public string Size;
            public string Code;
            public List<(Element, double, string)> Members = new List<(Element, double, string)>();
        }
    }
}
