/*
 * Finds family instances whose configured text parameter names one of a set of categories,
 * measures each one's position and elevations, and returns a multi-section text report.
 * BuildReport drives the whole run. PrepareCategories builds the matching tables first. Each
 * instance then goes through ReadHeader, MatchCategory, GetLocation and CollectInstanceHeights,
 * and the records are sorted. After that come optional shared-parameter binding and value writing,
 * then an optional schedule rebuild through UpdatePvSchedule. The public fields must be set before
 * BuildReport runs. The parameter, binding, file and schedule changes need a Revit transaction,
 * and BuildReport does not open one itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Calculator;

namespace Hydraulics
{
    internal sealed partial class PvCoordinateExporter
    {
        public const string CompanyTitle = "ALVARIX Hidráulico — ALVARIX ENGENHARIA";
        public const string RoutineTitle = "ROTINA PV - COORDENADAS v5.0 · nativo C# · 2026-10-07";
        public const string SheetTitle = "TABELA PV E CAIXAS";

        // -------------------------------------------------------------------
        //  ESTADO PUBLICO (preenchido pelo dialogo antes de gerar o relatorio)
        // -------------------------------------------------------------------
        public string TargetParamName = Resources.Strings.VL();
        /// <summary>
        /// Pairs of category name and kind. PrepareCategories uses DefaultColumnMappings instead
        /// when this list is null or empty. It normalizes the keys and keeps only the first pair
        /// for each key.
        /// </summary>
        public List<KeyValuePair<string, string>> ColumnMappings = DefaultColumnMappings();
        /// <summary>
        /// When true, MatchCategory tests each category's prebuilt Regex. When false, it uses a
        /// plain substring test on the normalized text.
        /// </summary>
        public bool UseRegexMatching = true;
        /// <summary>
        /// Restricts the collector to elements in the active view. Without an active view, the
        /// whole document is searched anyway.
        /// </summary>
        public bool UseActiveViewOnly;
        /// <summary>
        /// Enables creating, binding and filling the shared parameters in COMPARTILHADOS.
        /// BuildReport also skips this step when no records were found.
        /// </summary>
        public bool WriteSharedParams = true;
        /// <summary>
        /// Enables rebuilding the schedule in UpdatePvSchedule after a document regeneration.
        /// </summary>
        public bool UpdateSchedule = true;

        private const int COLUNA_NIVEL = 3;
        private const string SHARED_GROUP = "ALVARIX_PV";
        private const string SHARED_FILENAME = "ALVARIX_SharedParams.txt";

        // -------------------------------------------------------------------
        // Parametros compartilhados gravados nos PVs e caixas
        // -------------------------------------------------------------------
        private static readonly SharedParamSpec[] COMPARTILHADOS = new[]
        {
            new SharedParamSpec(Resources.Strings.Mw(), Resources.Strings.RJ(), Resources.Strings.WJ(), Resources.Strings.Mw()),
            new SharedParamSpec(Resources.Strings.Wj(), Resources.Strings.RJ(), Resources.Strings.WK(), null),
            new SharedParamSpec(Resources.Strings.Wk(), Resources.Strings.RJ(), Resources.Strings.WL(), null),
            new SharedParamSpec(Resources.Strings.Wl(), Resources.Strings.WM(), Resources.Strings.Wm(), Resources.Strings.Wl()),
            new SharedParamSpec(Resources.Strings.WN(), Resources.Strings.WM(), Resources.Strings.Wn(), Resources.Strings.WN()),
            new SharedParamSpec(Resources.Strings.WO(), Resources.Strings.WM(), Resources.Strings.Wo(), Resources.Strings.WP()),
            new SharedParamSpec(Resources.Strings.Wp(), Resources.Strings.WM(), Resources.Strings.WQ(), Resources.Strings.Wq()),
            new SharedParamSpec(Resources.Strings.WR(), Resources.Strings.WM(), Resources.Strings.Wr(), Resources.Strings.WS()),
        };
        // Ordem das colunas na tabela
        private static readonly string[] COLUNAS = new[]
        {
            Resources.Strings.Wk(), Resources.Strings.Mw(), Resources.Strings.Wj(), Resources.Strings.WR(),
            Resources.Strings.WO(), Resources.Strings.Wp(), Resources.Strings.Wl(), Resources.Strings.WN()
        };
        /// <summary>
        /// Columns that UpdatePvSchedule turns into ascending sort/group fields, in this order. A
        /// column is used only if it actually made it into the schedule.
        /// </summary>
        private static readonly string[] COLUNAS_GROUPING = new[]
        {
            Resources.Strings.Wk(), Resources.Strings.Mw()
        };
        /// <summary>
        /// Columns whose schedule format drops the project default for general units with 0.001
        /// accuracy.
        /// </summary>
        private static readonly HashSet<string> COLUNAS_ALTURA = new HashSet<string>
        {
            Resources.Strings.WR(), Resources.Strings.WO(), Resources.Strings.Wp(), Resources.Strings.Wl(), Resources.Strings.WN()
        };

        // -------------------------------------------------------------------
        // Nomes que marcam uma familia/tipo como auxiliar
        // -------------------------------------------------------------------
        private static readonly string[] MARCADORES_AUXILIARES = new[]
        {
            Resources.Strings.WG(),
            Resources.Strings.Wg()
        };

        private static readonly string[] AUXILIARES = new[]
        {
            Resources.Strings.WH(),
            Resources.Strings.WG(),
            Resources.Strings.Wh(),
            Resources.Strings.WI(),
            Resources.Strings.Wi()
        };

        /// <summary>
        /// Reports whether any given name contains any marker from MARCADORES_AUXILIARES. Both
        /// sides pass through Normalize, so accents and letter case do not affect the match.
        /// </summary>
        private static bool IsAuxiliary(params string[] nomes)
        {
            // A null array is treated as no names, so the method returns false.
            foreach (var nome in nomes ?? Array.Empty<string>())
            {
                var nomeClassificado = Normalize(nome ?? string.Empty);
                if (MARCADORES_AUXILIARES.Any(marcador =>
                    nomeClassificado.Contains(Normalize(marcador)))) return true;
            }
            return false;
        }

        // -------------------------------------------------------------------
        // ESTADO INTERNO
        // -------------------------------------------------------------------
        private readonly Document _doc;
        /// <summary>
        /// Used to read and switch the shared parameter file and to create category sets and
        /// instance bindings.
        /// </summary>
        private readonly Autodesk.Revit.ApplicationServices.Application _app;

        /// <summary>
        /// Normalized category names in first-seen order. Each name's index becomes its sort rank
        /// in BuildReport.
        /// </summary>
        private List<string> _catsNomeOrdenado;
        /// <summary>
        /// Maps each normalized category name to its kind. Lookups are exact and ordinal, so
        /// callers must pass already normalized names.
        /// </summary>
        private readonly Dictionary<string, string> _catComTip = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Because longer names are tested first, a longer category wins over a shorter one it
        /// contains. OrderByDescending is stable, so names of equal length keep their input order.
        /// </summary>
        private List<KeyValuePair<string, Regex>> _catsOrdenadasRegex;           // maior nome primeiro
        /// <summary>
        /// Backing value for RecordCount. It is zero until BuildReport has run.
        /// </summary>
        private int _totalPVs;

        /// <summary>
        /// Heights come only from visible geometry at fine detail. Geometric references are not
        /// requested because only coordinates are read.
        /// </summary>
        private readonly Options _opcaoGeometriaEsquerda = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = false,
            IncludeNonVisibleObjects = false
        };

        public static string GetVersion()
        {
            return Resources.Strings.Vg();
        }

        /// <summary>
        /// Number of records produced by the most recent BuildReport call.
        /// </summary>
        public int RecordCount
        {
            get { return _totalPVs; }
            private set { _totalPVs = value; }
        }

        /// <summary>
        /// Returns a fresh list on each call, pairing seven names with the kind ClassifyKind gives
        /// each one, so callers can change it freely.
        /// </summary>
        public static List<KeyValuePair<string, string>> DefaultColumnMappings()
        {
            return new[]
                {
                    Resources.Strings.VH(), Resources.Strings.Vh(), Resources.Strings.VI(), Resources.Strings.Vi(),
                    Resources.Strings.VJ(), Resources.Strings.Vj(), Resources.Strings.VK()
                }
                .Select(nome => new KeyValuePair<string, string>(nome, ClassifyKind(nome)))
                .ToList();
        }

        /// <summary>
        /// Trims the name and tests it for the prefix Resources.Strings.hS(), ignoring case. A
        /// match gives Resources.Strings.Vk(), anything else gives Resources.Strings.VH(). A null
        /// name is treated as an empty string.
        /// </summary>
        public static string ClassifyKind(string nome)
        {
            return (nome ?? string.Empty).Trim().StartsWith(Resources.Strings.hS(), StringComparison.OrdinalIgnoreCase)
                ? Resources.Strings.Vk()
                : Resources.Strings.VH();
        }

        // -------------------------------------------------------------------
        // FUNDACAO
        // -------------------------------------------------------------------
        public PvCoordinateExporter(Document doc)
        {
            // Both license calls run before the document is checked, so a license failure surfaces
            // even when doc is null.
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            // The extra check applies only when KeyStore.HasPrimaryKeys is true.
            if (KeyStore.HasPrimaryKeys)
            {
                var blocoO = LicenseManager.GetActiveLicense();
                // The active license must exist and be verified. It must not be more than 60
                // seconds past its expiry, and its hardware id must equal the trimmed, lower-cased
                // fingerprint exactly. For expiry T, a check at T+60 passes and one at T+61 throws
                // LicenseException.
                if (blocoO == null || !blocoO.GetIsVerified() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > blocoO.GetExpiresAtUnix() + 60 ||
                    !string.Equals(blocoO.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? string.Empty).Trim().ToLowerInvariant(), StringComparison.Ordinal))
                    throw new LicenseException(Resources.Strings.II());
            }
            // The document and its Application are fixed for the object's lifetime.
            _doc = doc ?? throw new ArgumentNullException(Resources.Strings.QE());
            _app = doc.Application;
        }

        // ===================================================================
        // UTILITARIO: Normalizacao de texto (sem acentos, maiusculas)
        // ===================================================================
        private static string Normalize(string texto)
        {
            // FormD decomposition splits an accented letter into its base letter plus a combining
            // mark, so "é" becomes "e" followed by the mark.
            texto = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
            var resultado = new StringBuilder();
            foreach (var c in texto)
            {
                // Only non-spacing marks are dropped. Spaces, punctuation and digits are kept, and
                // the result is upper-cased with invariant rules, so "é" finally gives "E".
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    resultado.Append(c);
            }
            return resultado.ToString().ToUpperInvariant();
        }

        // ===================================================================
        // UTILITARIO: Conversao de pes internos do Revit para metros
        // ===================================================================
        private static double ToMeters(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

        /// <summary>
        /// The 64-bit id value serves as the key for the visited sets and dictionaries.
        /// </summary>
        private static long IdValue(ElementId elementId) => elementId.Value;

        // -------------------------------------------------------------------
        // ETAPA 1: Lista de categorias de PV/caixa
        // -------------------------------------------------------------------
        private void PrepareCategories()
        {
            // The tables are rebuilt on every call, so changes to ColumnMappings take effect at
            // the next BuildReport.
            _catsNomeOrdenado = new List<string>();
            _catComTip.Clear();
            foreach (var item in (ColumnMappings != null && ColumnMappings.Count > 0 ? ColumnMappings : DefaultColumnMappings()))
            {
                var catClassificado = Normalize((item.Key ?? string.Empty).Trim());
                // Blank keys and keys already seen after normalization are skipped, so the first
                // pair's kind wins for a duplicate.
                if (catClassificado.Length == 0 || _catsNomeOrdenado.Contains(catClassificado)) continue;
                _catsNomeOrdenado.Add(catClassificado);
                // A kind equal to Resources.Strings.Vk() or Resources.Strings.VH() is kept as
                // given. Any other value is replaced by ClassifyKind applied to the normalized
                // name.
                _catComTip[catClassificado] = item.Value == Resources.Strings.Vk() ? Resources.Strings.Vk() :
                    item.Value == Resources.Strings.VH() ? Resources.Strings.VH() : ClassifyKind(catClassificado);
            }
            // Guarantees at least one category, using Resources.Strings.VH() as both its name and
            // its kind.
            if (_catsNomeOrdenado.Count == 0)
            {
                _catsNomeOrdenado.Add(Resources.Strings.VH());
                _catComTip[Resources.Strings.VH()] = Resources.Strings.VH();
            }
            // Each pattern is the escaped name wrapped between Resources.Strings.cls() and
            // Resources.Strings.clT(), so regex symbols in a category name are matched literally.
            _catsOrdenadasRegex = _catsNomeOrdenado.OrderByDescending(a => a.Length)
                .Select(a => new KeyValuePair<string, Regex>(a, new Regex(Resources.Strings.cls() + Regex.Escape(a) + Resources.Strings.clT())))
                .ToList();
        }

        /// <summary>
        /// BuildReport passes the header parameter text here. The text is normalized and tested
        /// against the categories longest-first, and the first hit is returned. With "AB" and "ABC"
        /// in substring mode, text containing "ABC" returns "ABC". Null means no category applies.
        /// </summary>
        private string MatchCategory(string categoriaRevit)
        {
            var nomeClassificado = Normalize(categoriaRevit);
            foreach (var kv in _catsOrdenadasRegex)
            {
                if (UseRegexMatching ? kv.Value.IsMatch(nomeClassificado) : nomeClassificado.Contains(kv.Key))
                    return kv.Key;
            }
            return null;
        }

        /// <summary>
        /// Looks up the kind by exact key. Names that are not in the table fall back to
        /// ClassifyKind.
        /// </summary>
        private string ResolveKind(string categoriaRevit)
        {
            string tipo;
            return _catComTip.TryGetValue(categoriaRevit, out tipo) ? tipo : ClassifyKind(categoriaRevit);
        }

        // -------------------------------------------------------------------
        // ETAPA 2: Leitura dos elementos
        // -------------------------------------------------------------------
        private static string ReadBuiltIn(Element el, BuiltInParameter p)
        {
            // Any exception while reading is swallowed, and the result is an empty string.
            try
            {
                var param = el?.get_Parameter(p);
                // Prefers the raw string value and falls back to the formatted value string.
                if (param != null && param.HasValue) return param.AsString() ?? param.AsValueString() ?? string.Empty;
            }
            catch
            {
            }
            return string.Empty;
        }

        // Descricao do elemento: familia e tipo
        private static string ReadDescription(FamilyInstance fi)
        {
            // Produces "family: type", or an empty string if the symbol cannot be read.
            try { return fi.Symbol.FamilyName + ": " + fi.Symbol.Name; } catch { return string.Empty; }
        }

        // Valor de um parametro que pode ser texto ou numero
        private static string ReadParameter(Parameter parametr)
        {
            // A missing parameter or one without a value gives an empty string.
            if (parametr == null || !parametr.HasValue) return string.Empty;
            try
            {
                string ler;
                // An empty string value falls through to AsValueString, so numeric parameters
                // still come back as formatted text.
                if (!string.IsNullOrEmpty(ler = parametr.AsString()))
                    return ler;
            }
            catch { }
            try { return parametr.AsValueString() ?? string.Empty; } catch { return string.Empty; }
        }

        // Valor do parametro configurado na interface, na instancia ou no tipo
        private string ReadHeader(FamilyInstance fi)
        {
            // The instance is tried before its type, so an instance value wins. A blank value on
            // either one falls through to the next.
            foreach (var el in new Element[] { fi, fi.Symbol })
            {
                if (el == null) continue;
                try
                {
                    var texto = ReadParameter(el.LookupParameter(TargetParamName));
                    if (texto.Length > 0) return texto;
                }
                catch { }
            }
            // Alternativa: parametro interno correspondente ao nome configurado
            var normal = Normalize(TargetParamName);
            // When the configured name normalizes to one of three strings, the instance comments
            // are used. When it normalizes to one of two others, the mark is used. Only the
            // instance is checked for these.
            BuiltInParameter? fallback = null;
            if (normal == Resources.Strings.Vl() || normal == Resources.Strings.VM() || normal == Resources.Strings.Vm())
                fallback = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS;
            else if (normal == Resources.Strings.VN() || normal == Resources.Strings.Vn())
                fallback = BuiltInParameter.ALL_MODEL_MARK;
            if (fallback != null)
            {
                try { return ReadParameter(fi.get_Parameter(fallback.Value)); } catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// Tries the point location first, then the curve midpoint at normalized parameter 0.5,
        /// then the center of the model bounding box. The out value records the source. Null is
        /// returned with Resources.Strings.Vp() when none of these exists.
        /// </summary>
        private static XYZ GetLocation(FamilyInstance fi, out string origem)
        {
            if (fi.Location is LocationPoint lp)
            {
                origem = Resources.Strings.VO();
                return lp.Point;
            }
            if (fi.Location is LocationCurve lc)
            {
                // If evaluating the curve throws, control falls through. The later branches then
                // overwrite origem.
                try { origem = Resources.Strings.Vo(); return lc.Curve.Evaluate(0.5, true); }
                catch { }
            }
            var bb = fi.get_BoundingBox(null);
            if (bb != null)
            {
                origem = Resources.Strings.VP();
                return (bb.Min + bb.Max) / 2.0;
            }
            origem = Resources.Strings.Vp();
            return null;
        }

        /// <summary>
        /// Resolves the type behind a nested geometry instance and returns its family name and type
        /// mark. Both are empty on failure.
        /// </summary>
        private void ReadSymbolInfo(GeometryInstance gi, out string fam, out string tamPerf)
        {
            fam = string.Empty;
            tamPerf = string.Empty;
            try
            {
                var symbol = _doc.GetElement(gi.GetSymbolGeometryId().SymbolId) as ElementType;
                if (symbol is FamilySymbol sym)
                {
                    try { fam = sym.Family.Name; } catch { }
                }
                // The type mark is read even when the type is not a FamilySymbol. ReadBuiltIn
                // tolerates a null element.
                tamPerf = ReadBuiltIn(symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            }
            catch { }
        }

        // Coleta os Z de solidos e malhas da geometria, inclusive instancias aninhadas
        private void CollectHeights(GeometryElement eleGeom, List<double> zAll, List<double> zAuxiliar, bool auxiliar, List<string> fami)
        {
            // Nested geometry instances are expanded through GetInstanceGeometry, so their
            // coordinates are in model space. The recursion inherits the auxiliary flag once it is
            // set.
            foreach (var obj in eleGeom)
            {
                if (obj is GeometryInstance inst)
                {
                    ReadSymbolInfo(inst, out var fam, out var tp);
                    var aux = auxiliar || IsAuxiliary(fam, tp);
                    // A family name is recorded only where auxiliary status starts, not for its
                    // descendants, and never twice.
                    if (aux && !auxiliar && fam.Length > 0 && !fami.Contains(fam)) fami.Add(fam);
                    try { CollectHeights(inst.GetInstanceGeometry(), zAll, zAuxiliar, aux, fami); }
                    catch { }
                    continue;
                }
                // Curves, points and any other geometry add no heights, because only solids and
                // meshes fill this list.
                var zs = new List<double>();
                // Solidos de volume zero sao ignorados
                if (obj is Solid solido)
                {
                    try
                    {
                        // Solids of near-zero volume are skipped entirely. Edges are tessellated,
                        // so curved edges contribute their intermediate points too.
                        if (solido.Volume <= 1e-9) continue;
                        foreach (Edge b in solido.Edges)
                            foreach (var ponto in b.Tessellate())
                                zs.Add(ponto.Z);
                    }
                    catch { }
                }
                else if (obj is Mesh malha)
                {
                    try
                    {
                        foreach (var v in malha.Vertices) zs.Add(v.Z);
                    }
                    catch { }
                }
                // Every Z goes into zAll, and Z values under an auxiliary branch also go into
                // zAuxiliar. The top found later can therefore come from either list.
                zAll.AddRange(zs);
                if (auxiliar) zAuxiliar.AddRange(zs);
            }
        }

        /// <summary>
        /// Walks an instance and its sub-components. visitados prevents an instance id from being
        /// processed twice.
        /// </summary>
        private void CollectInstanceHeights(FamilyInstance fi, List<double> zAll, List<double> zAuxiliar, bool auxiliar,
            HashSet<long> visitados, List<string> fami)
        {
            if (!visitados.Add(IdValue(fi.Id))) return;
            string fam = string.Empty, tp = string.Empty;
            try
            {
                fam = fi.Symbol.Family.Name;
                tp = ReadBuiltIn(fi.Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK);
            }
            catch { }
            // Auxiliary status comes from the family name or type mark, or is inherited from the
            // caller.
            var aux = auxiliar || IsAuxiliary(fam, tp);
            if (aux && !auxiliar && fam.Length > 0 && !fami.Contains(fam)) fami.Add(fam);

            try
            {
                var eleGeom = fi.get_Geometry(_opcaoGeometriaEsquerda);
                if (eleGeom != null) CollectHeights(eleGeom, zAll, zAuxiliar, aux, fami);
            }
            catch { }

            ICollection<ElementId> subs;
            // If the sub-component ids cannot be read, the instance is treated as having none.
            try { subs = fi.GetSubComponentIds(); } catch { subs = new List<ElementId>(); }
            foreach (var sid in subs)
            {
                if (_doc.GetElement(sid) is FamilyInstance sub)
                    CollectInstanceHeights(sub, zAll, zAuxiliar, aux, visitados, fami);
            }
        }

        // -------------------------------------------------------------------
        // Comparacao natural: trechos numericos por valor, os demais por texto
        // -------------------------------------------------------------------
        private static int CompareNatural(string a, string b)
        {
            // Both strings are normalized, which makes the comparison ignore case and accents.
            // They are then split with the pattern from Resources.Strings.VQ(), and empty pieces
            // are dropped.
            var partesA = Regex.Split(Normalize(a), Resources.Strings.VQ()).Where(texto => texto.Length > 0).ToArray();
            var partesB = Regex.Split(Normalize(b), Resources.Strings.VQ()).Where(texto => texto.Length > 0).ToArray();
            int i;
            for (i = 0; i < Math.Min(partesA.Length, partesB.Length); i++)
            {
                // Pieces starting with a digit are compared as decimals, and a numeric piece sorts
                // before a text piece. For pieces ["PV","2"] and ["PV","10"], the second pair
                // compares 2 with 10, so the result is -1.
                bool numA = char.IsDigit(partesA[i][0]), numB = char.IsDigit(partesB[i][0]);
                int cmp;
                // decimal.Parse uses the current culture and throws if a piece that starts with a
                // digit is not a complete number.
                if (numA && numB) cmp = decimal.Parse(partesA[i]).CompareTo(decimal.Parse(partesB[i]));
                else if (numA) cmp = -1;
                else if (numB) cmp = 1;
                else cmp = string.CompareOrdinal(partesA[i], partesB[i]);
                if (cmp != 0) return cmp;
            }
            // When every shared piece is equal, the string with fewer pieces sorts first.
            return partesA.Length.CompareTo(partesB.Length);
        }

        // -------------------------------------------------------------------
        // ETAPA 3: Parametros compartilhados
        // -------------------------------------------------------------------
        private Dictionary<string, KeyValuePair<Definition, Binding>> GetBindings()
        {
            // Maps each bound definition name to its definition and binding. A later duplicate
            // name overwrites an earlier one, and unreadable entries are skipped.
            var vinculos = new Dictionary<string, KeyValuePair<Definition, Binding>>();
            var iterador = _doc.ParameterBindings.ForwardIterator();
            iterador.Reset();
            while (iterador.MoveNext())
            {
                try
                {
                    if (iterador.Key != null) vinculos[iterador.Key.Name] = new KeyValuePair<Definition, Binding>(iterador.Key, (Binding)iterador.Current);
                }
                catch { }
            }
            return vinculos;
        }

        /// <summary>
        /// First tries the overload that takes a parameter group id, passing an empty one. If that
        /// throws, it retries with the two-argument overload, and that call's exceptions propagate.
        /// esob selects ReInsert, which replaces an existing binding, over Insert.
        /// </summary>
        private bool InsertBinding(Definition def, Binding bind, bool esob)
        {
            var map = _doc.ParameterBindings;
            try
            {
                return esob ? map.ReInsert(def, bind, new ForgeTypeId()) : map.Insert(def, bind, new ForgeTypeId());
            }
            catch { }
            return esob ? map.ReInsert(def, bind) : map.Insert(def, bind);
        }

        /// <summary>
        /// Only a key equal to Resources.Strings.RJ() maps to text. Every other key maps to a plain
        /// number spec.
        /// </summary>
        private static ForgeTypeId SpecFor(string tipo) =>
            tipo == Resources.Strings.RJ() ? SpecTypeId.String.Text : SpecTypeId.Number;

        private static ForgeTypeId GetDataType(Definition def)
        {
            try { return def.GetDataType(); } catch { return null; }
        }

        /// <summary>
        /// Uses the application's shared parameter file, or a temp file named by
        /// Resources.Strings.Su() when that setting is empty or the file is missing. The temp file
        /// is created empty if needed. Existing definitions are reused by GUID, and missing ones
        /// are created.
        /// </summary>
        private Dictionary<string, ExternalDefinition> CreateSharedDefinitions(List<SharedParamSpec> param, List<string> doCaso)
        {
            var path = _app.SharedParametersFilename ?? string.Empty;
            var uso = path;
            if (uso.Length == 0 || !File.Exists(uso))
            {
                uso = Path.Combine(Path.GetTempPath(), Resources.Strings.Su());
                if (!File.Exists(uso)) File.WriteAllText(uso, string.Empty);
            }
            var mapa = new Dictionary<string, ExternalDefinition>();
            try
            {
                // The application setting is switched only while the temp file is in use.
                if (uso != path) _app.SharedParametersFilename = uso;
                var defFile = _app.OpenSharedParameterFile();
                // Throws if the file cannot be opened. The finally block still restores the
                // original setting.
                if (defFile == null) throw new InvalidOperationException(Resources.Strings.SV() + uso);

                // Indexes every definition in every group by GUID. If a GUID appears twice, the
                // first one found wins.
                var defPorGuid = new Dictionary<Guid, ExternalDefinition>();
                foreach (DefinitionGroup g in defFile.Groups)
                    foreach (Definition d in g.Definitions)
                        if (d is ExternalDefinition ext && !defPorGuid.ContainsKey(ext.GUID))
                            defPorGuid[ext.GUID] = ext;

                foreach (var p in param)
                {
                    if (!defPorGuid.TryGetValue(p.Guid, out var ext))
                    {
                        var nomeGrupo = Resources.Strings.Vq();
                        var n = 1;
                        DefinitionGroup grupo;
                        // Starts from group Resources.Strings.Vq(). If that group already has a
                        // definition with this name, it tries Resources.Strings.VR() plus 2, then
                        // 3, and so on, until a group lacks the name. A group that does not exist
                        // is created and used.
                        while (true)
                        {
                            grupo = defFile.Groups[nomeGrupo];
                            if (grupo == null) { grupo = defFile.Groups.Create(nomeGrupo); break; }
                            if (grupo.Definitions[p.ParamName] == null) break;
                            n++; nomeGrupo = Resources.Strings.VR() + n.ToString();
                        }
                        // The definition takes the spec's GUID, so later runs find it again by
                        // GUID even in a different group.
                        var opcoes = new ExternalDefinitionCreationOptions(p.ParamName, SpecFor(p.DataTypeKey))
                        {
                            GUID = p.Guid,
                            UserModifiable = true
                        };
                        ext = (ExternalDefinition)grupo.Definitions.Create(opcoes);
                    }
                    mapa[p.ParamName] = ext;
                }
                doCaso.Add(Resources.Strings.qh() + uso);
            }
            finally
            {
                // Restores the original file setting even after an exception. A failure to restore
                // is swallowed.
                if (uso != path)
                    try { _app.SharedParametersFilename = path; } catch { }
            }

            return mapa;
        }

        /// <summary>
        /// Returns a status string. Read-only gives sA(), an unusable storage type or a missing
        /// value gives SO(), an unchanged value gives Vr(), and a write gives sC() or VS().
        /// BuildReport counts sC() and VS() as written and Vr() as unchanged.
        /// </summary>
        private static string WriteValue(Parameter param, string valor, double? solido, string tipo)
        {
            if (param.IsReadOnly) return Resources.Strings.sA();
            var st = param.StorageType;
            // A text spec needs string storage. The write is skipped when the stored text is
            // already equal.
            if (tipo == Resources.Strings.RJ())
            {
                var txt = valor ?? string.Empty;
                if (st != StorageType.String) return Resources.Strings.SO();
                if ((param.AsString() ?? string.Empty) == txt) return Resources.Strings.Vr();
                param.Set(txt);
                return Resources.Strings.sC();
            }
            if (solido == null) return Resources.Strings.SO();
            // Numbers are rounded to three decimals first, so 12.34567 becomes 12.346.
            var val = Math.Round(solido.Value, 3);
            if (st == StorageType.Double)
            {
                var type = GetDataType(param.Definition);
                // A length parameter receives the meter value converted to internal units. It is
                // written without comparing it to the current value first.
                if (type != null && type == SpecTypeId.Length)
                {
                    param.Set(UnitUtils.ConvertToInternalUnits(val, UnitTypeId.Meters));
                    return Resources.Strings.VS();
                }
                // Other double values count as unchanged when they are within 1e-9 of the stored
                // value.
                if (param.HasValue && Math.Abs(param.AsDouble() - val) < 1e-9) return Resources.Strings.Vr();
                param.Set(val);
                return Resources.Strings.sC();
            }
            if (st == StorageType.String)
            {
                // String storage gets the number formatted with Resources.Strings.Vs() in the
                // invariant culture, then Resources.Strings.F() replaced by
                // Resources.Strings.LY().
                param.Set(val.ToString(Resources.Strings.Vs(), CultureInfo.InvariantCulture).Replace(Resources.Strings.F(), Resources.Strings.LY()));
                return Resources.Strings.VS();
            }
            return Resources.Strings.SO();
        }

        // -------------------------------------------------------------------
        // Id do parametro: pela definicao interna ou pelo GUID compartilhado
        // -------------------------------------------------------------------
        private ElementId FindParameterId(string nome, Dictionary<string, KeyValuePair<Definition, Binding>> doc)
        {
            // The id comes first from an internal definition bound under this name. Failing that,
            // it comes from the shared parameter element with the matching GUID in COMPARTILHADOS.
            // Null means neither was found.
            if (doc.TryGetValue(nome, out var kv) && kv.Key is InternalDefinition id)
            {
                try { if (id.Id != null && id.Id != ElementId.InvalidElementId) return id.Id; }
                catch { }
            }
            var significado = COMPARTILHADOS.FirstOrDefault(k => k.ParamName == nome);
            if (significado != null)
            {
                try { var pse = SharedParameterElement.Lookup(_doc, significado.Guid); if (pse != null) return pse.Id; }
                catch { }
            }
            return null;
        }

        // -------------------------------------------------------------------
        // ETAPA 4: Tabela de PVs
        // -------------------------------------------------------------------
        private void UpdatePvSchedule(List<string> caso)
        {
            // Reuses the non-template schedule named Resources.Strings.VT(). If there is none, it
            // creates one with InvalidElementId, which the Revit API treats as a multi-category
            // schedule.
            var achou = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == Resources.Strings.VT());
            if (achou == null)
            {
                achou = ViewSchedule.CreateSchedule(_doc, ElementId.InvalidElementId);
                achou.Name = Resources.Strings.VT();
                caso.Add(Resources.Strings.Vt());
            }
            else
            {
                caso.Add(Resources.Strings.VU());
            }
            var definicao = achou.Definition;
            // Sorting, filters and fields are all cleared, so every run rebuilds the schedule the
            // same way. Each clearing step fails independently.
            try { definicao.ClearSortGroupFields(); } catch { }
            try { definicao.ClearFilters(); } catch { }
            // Removes the field at index 0 repeatedly until no fields remain.
            try { while (definicao.GetFieldCount() > 0) definicao.RemoveField(definicao.GetFieldId(0)); } catch { }

            var mapPartes = GetBindings();
            // Schedulable fields are indexed by parameter id, and the first field found for an id
            // wins.
            var candPorParam = new Dictionary<long, SchedulableField>();
            foreach (var c in definicao.GetSchedulableFields())
            {
                try
                {
                    var pid = IdValue(c.ParameterId);
                    if (!candPorParam.ContainsKey(pid)) candPorParam[pid] = c;
                }
                catch { }
            }

            var camposPorParam = new Dictionary<string, ScheduleField>();
            var comRois = new List<string>();
            var fora = new List<string>();
            // Adds the columns in COLUNAS order. A column whose parameter id cannot be resolved,
            // or that is not schedulable, is listed as missing instead.
            foreach (var nome in COLUNAS)
            {
                var pid = FindParameterId(nome, mapPartes);
                SchedulableField cand = null;
                if (pid == null || !candPorParam.TryGetValue(IdValue(pid), out cand))
                {
                    fora.Add(nome);
                    continue;
                }
                var campoTabela = definicao.AddField(cand);
                try { campoTabela.ColumnHeading = nome; } catch { }
                if (COLUNAS_ALTURA.Contains(nome))
                {
                    try
                    {
                        var fo = campoTabela.GetFormatOptions();
                        fo.UseDefault = false;
                        try { fo.SetUnitTypeId(UnitTypeId.General); } catch { }
                        fo.Accuracy = 0.001;
                        campoTabela.SetFormatOptions(fo);
                    }
                    catch { }
                }
                camposPorParam[nome] = campoTabela;
                comRois.Add(nome);
            }

            caso.Add(Resources.Strings.Vu() + comRois.Count + Resources.Strings.IM() +
                     (comRois.Count > 0 ? string.Join(Resources.Strings.dr(), comRois) : Resources.Strings.pw()));
            if (fora.Count > 0) caso.Add(Resources.Strings.VV() + string.Join(Resources.Strings.dr(), fora));

            // Filters on the column named Resources.Strings.Mw(). HasParameter is tried first, and
            // not-equal-to-empty is used if that throws. The report notes which filter took
            // effect.
            if (camposPorParam.TryGetValue(Resources.Strings.Mw(), out var primeiroCampo))
            {
                try
                {
                    definicao.AddFilter(new ScheduleFilter(primeiroCampo.FieldId, ScheduleFilterType.HasParameter));
                    caso.Add(Resources.Strings.Vv());
                }
                catch
                {
                    try
                    {
                        definicao.AddFilter(new ScheduleFilter(primeiroCampo.FieldId, ScheduleFilterType.NotEqual, string.Empty));
                        caso.Add(Resources.Strings.VW());
                    }
                    catch (Exception ex) { caso.Add(Resources.Strings.Vw() + ex.Message); }
                }
            }
            else caso.Add(Resources.Strings.VX());

            var ordenado = new List<string>();
            // Sort/group fields that fail to add are skipped silently. Only the ones that succeed
            // are reported.
            foreach (var parCel in COLUNAS_GROUPING)
            {
                if (!camposPorParam.ContainsKey(parCel)) continue;
                try
                {
                    definicao.AddSortGroupField(new ScheduleSortGroupField(camposPorParam[parCel].FieldId, ScheduleSortOrder.Ascending));
                    ordenado.Add(parCel);
                }
                catch { }
            }
            caso.Add(Resources.Strings.Vx() + (ordenado.Count > 0 ? string.Join(Resources.Strings.dr(), ordenado) : Resources.Strings.pw()));
        }

        // -------------------------------------------------------------------
        // EXECUCAO + SUMARIO
        // -------------------------------------------------------------------
        public string BuildReport()
        {
            // Order matters. Categories are prepared before matching, bindings change before the
            // first Regenerate, values are written after it, and the schedule is rebuilt after a
            // second Regenerate so new bindings are schedulable.
            PrepareCategories();

            var ordemCat = new Dictionary<string, int>();
            // The rank is the category's index in the prepared list and serves as the second sort
            // key.
            for (var i = 0; i < _catsNomeOrdenado.Count; i++) ordemCat[_catsNomeOrdenado[i]] = i;

            var colector = (UseActiveViewOnly && _doc.ActiveView != null
                ? new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                : new FilteredElementCollector(_doc))
                .OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType();
            // Inverts the active project location's transform, mapping model coordinates into that
            // location's coordinates.
            var inverte = _doc.ActiveProjectLocation.GetTotalTransform().Inverse;

            // Transforms a full point built from the plan XY and the given Z, then returns the
            // resulting Z in meters.
            double AlturaMetros(XYZ ponto, double z) => ToMeters(inverte.OfPoint(new XYZ(ponto.X, ponto.Y, z)).Z);

            var pvs = new List<PvRecord>();
            var semFam = new List<string>();
            var semNivel = new List<string>();
            var semGeometria = new List<string>();
            var semNomeAux = new List<string>();
            var divergNivel = new List<string>();
            // visivis counts matched instances nested in another family. tot counts instances with
            // a non-empty header, matched or not.
            var visivis = 0; var tot = 0;

            foreach (FamilyInstance fi in colector)
            {
                var texto = ReadHeader(fi);
                if (string.IsNullOrEmpty(texto)) continue;
                tot++;
                var catTipo = MatchCategory(texto);
                if (catTipo == null) continue;
                // Nested instances are skipped, so only top-level instances become records. Their
                // geometry is still reached through the parent.
                if (fi.SuperComponent != null) { visivis++; continue; }

                var au = IdValue(fi.Id);
                // The reference combines the header text, a separator, the element id and closing
                // text. Warnings use it to name the element.
                var ref_ = string.Concat(texto, Resources.Strings.VY(), au.ToString(), Resources.Strings.dt());

                string origem;
                var orig = GetLocation(fi, out origem);
                // An element without any location goes into the semFam warning list and gets no
                // record.
                if (orig == null) { semFam.Add(ref_); continue; }
                if (origem != Resources.Strings.VO()) semNivel.Add(string.Concat(ref_, Resources.Strings.eg(), origem));

                var ponto = inverte.OfPoint(orig);

                var todos = new List<double>();
                var auxiliares = new List<double>();
                var visitados = new HashSet<long>();
                var fami = new List<string>();
                // Heights are gathered in model coordinates and converted only when stored on the
                // record.
                CollectInstanceHeights(fi, todos, auxiliares, false, visitados, fami);

                double? zFisico = null;
                double? zOrigem = null;
                string origemZ;
                // Bottom and top come from the minimum and maximum geometry Z. If there is no
                // geometry, the bounding box is used, and if there is no box, both stay null.
                if (todos.Count > 0)
                {
                    zFisico = todos.Max();
                    zOrigem = todos.Min();
                    origemZ = Resources.Strings.Vy();
                }
                else
                {
                    var caixa = fi.get_BoundingBox(null);
                    if (caixa != null)
                    {
                        zFisico = caixa.Max.Z; zOrigem = caixa.Min.Z;
                        origemZ = Resources.Strings.VZ();
                    }
                    else origemZ = Resources.Strings.Vz();
                }

                // When auxiliary geometry exists, the top becomes its highest Z. For a geometric
                // top of 10.50 m and an auxiliary top of 10.45 m, the 0.05 m difference exceeds
                // 0.01 m, so it is recorded, and the top becomes 10.45 m.
                double? maxAux = auxiliares.Count > 0 ? auxiliares.Max() : (double?)null;
                if (maxAux != null)
                {
                    if (zFisico != null && Math.Abs(ToMeters(zFisico.Value - maxAux.Value)) > 0.01)
                        divergNivel.Add(string.Concat(ref_, Resources.Strings.eg(), FormatValue(ToMeters(zFisico.Value - maxAux.Value)), Resources.Strings.EI()));
                    zFisico = maxAux;
                }
                else semNomeAux.Add(ref_);

                // Any Z source other than geometry is listed as a warning.
                if (!origemZ.StartsWith(Resources.Strings.Vy())) semGeometria.Add(string.Concat(ref_, Resources.Strings.eg(), origemZ));

                // Plan coordinates are stored in meters in project location coordinates.
                // ParamValues lists the auxiliary family names, or else a marker string saying
                // whether auxiliary geometry was found.
                var p = new PvRecord
                {
                    Instance = fi,
                    ElementIdValue = au,
                    HeaderName = texto,
                    ClassKey = catTipo,
                    ResolvedHeader = ResolveKind(catTipo),
                    Description = ReadDescription(fi),
                    PointY = ToMeters(ponto.Y),
                    PointX = ToMeters(ponto.X),
                    ParamValues = fami.Count > 0 ? string.Join(Resources.Strings.dr(), fami) : maxAux != null ? Resources.Strings.va() : Resources.Strings.vA()
                };
                // Heights are filled only when both Z values exist. Otherwise they stay null and
                // print through FormatValue.
                if (zFisico != null && zOrigem != null)
                {
                    p.TopHeight = AlturaMetros(orig, zFisico.Value);
                    p.BottomHeight = AlturaMetros(orig, zOrigem.Value);
                    p.HeightDiff = p.TopHeight - p.BottomHeight;
                }
                pvs.Add(p);
            }

            // Records of kind Resources.Strings.VH() come first. Then they sort by category rank
            // (99 if unknown), then by natural header order, then by element id, so ties always
            // resolve the same way.
            pvs.Sort((x, y) =>
            {
                var cx = x.ResolvedHeader == Resources.Strings.VH() ? 0 : 1;
                var cy = y.ResolvedHeader == Resources.Strings.VH() ? 0 : 1;
                var c = cx.CompareTo(cy);
                if (c != 0) return c;
                var bx = ordemCat.TryGetValue(x.ClassKey, out var ox) ? ox : 99;
                var by = ordemCat.TryGetValue(y.ClassKey, out var oy) ? oy : 99;
                c = bx.CompareTo(by);
                if (c != 0) return c;
                c = CompareNatural(x.HeaderName, y.HeaderName);
                return c != 0 ? c : x.ElementIdValue.CompareTo(y.ElementIdValue);
            });

            RecordCount = pvs.Count;

            var relatorioConfig = new List<string>();
            var linhasParametros = new List<string>();
            var erros = new List<string>();
            var tabela = new List<string>();

            // Categorias dos PVs encontrados que aceitam parametros vinculados
            var catsExistentes = new List<Category>();
            // Collects each distinct category of the found records, by id, but only categories
            // that allow bound parameters.
            var catVis = new HashSet<long>();
            foreach (var p in pvs)
            {
                var cat = p.Instance.Category;
                if (cat != null && cat.AllowsBoundParameters && catVis.Add(IdValue(cat.Id))) catsExistentes.Add(cat);
            }

            // The whole shared-parameter step sits in one try block. Any exception is reported in
            // the configuration lines and stops the rest of the step.
            if (WriteSharedParams && pvs.Count > 0)
            {
                try
                {
                    var jaPresentes = GetBindings();
                    // Only specs whose name is not yet bound are created or looked up in the
                    // shared parameter file.
                    var missing = COMPARTILHADOS.Where(s => !jaPresentes.ContainsKey(s.ParamName)).ToList();
                    var mapCriados = missing.Count > 0 ?
                        CreateSharedDefinitions(missing, relatorioConfig) :
                        new Dictionary<string, ExternalDefinition>();

                    // Vincula os parametros as categorias encontradas
                    var outcomesPorNome = new Dictionary<string, string>();
                    foreach (var param in COMPARTILHADOS)
                    {
                        // A definition obtained here gets an instance binding to all collected
                        // categories, and the outcome records whether the insert succeeded.
                        if (mapCriados.TryGetValue(param.ParamName, out var external))
                        {
                            var catSet = _app.Create.NewCategorySet();
                            foreach (var cat in catsExistentes) catSet.Insert(cat);
                            outcomesPorNome[param.ParamName] = InsertBinding(external,
                                _app.Create.NewInstanceBinding(catSet), false)
                                ? Resources.Strings.vB() : Resources.Strings.qJ();
                            continue;
                        }

                        // A spec that is neither new nor bound gets no outcome, and its report
                        // line falls back to Resources.Strings.Ke().
                        if (!jaPresentes.TryGetValue(param.ParamName, out var atual))
                            continue;
                        // Type bindings are left untouched and reported as such.
                        if (atual.Value is TypeBinding)
                        {
                            outcomesPorNome[param.ParamName] = Resources.Strings.vb();
                            continue;
                        }
                        // An existing instance binding gains any missing categories. It is
                        // reinserted only when something was added.
                        var bind = (ElementBinding)atual.Value;
                        var porAdicionar = catsExistentes.Where(c => !bind.Categories.Contains(c)).ToList();
                        foreach (var c in porAdicionar) bind.Categories.Insert(c);
                        if (porAdicionar.Count > 0) InsertBinding(atual.Key, bind, true);
                        outcomesPorNome[param.ParamName] = Resources.Strings.vC() +
                            (porAdicionar.Count > 0
                              ? Resources.Strings.vc() + string.Join(Resources.Strings.dr(),
                              porAdicionar.Select(c => c.Name))
                                  + Resources.Strings.dt()
                              : string.Empty);

                        // A data type that cannot be read, or that differs from the spec, is
                        // flagged in the outcome text.
                        var tipoAtual = GetDataType(atual.Key);
                        if (tipoAtual == null || tipoAtual != SpecFor(param.DataTypeKey))
                            outcomesPorNome[param.ParamName] +=
                                Resources.Strings.vD() + (param.DataTypeKey == Resources.Strings.RJ() ?
                                Resources.Strings.vE() : Resources.Strings.vd());
                    }

                    // The regeneration makes the new bindings visible on instances before their
                    // parameters are looked up.
                    _doc.Regenerate();

                    // Depois de regenerar: grava os valores em cada PV
                    var definicoesPosRegen = GetBindings();
                    foreach (var param in COMPARTILHADOS)
                    {
                        int escritos = 0, iguais = 0, semValor = 0;
                        var existe = definicoesPosRegen.TryGetValue(param.ParamName, out var kv) ? kv.Key : null;

                        // Bound internal definitions are allowed to vary between group instances,
                        // so each record can hold its own value.
                        if (existe is InternalDefinition id)
                        {
                            try { id.SetAllowVaryBetweenGroups(_doc, true); }
                            catch { }
                        }

                        var resultado = outcomesPorNome.TryGetValue(param.ParamName, out var saidaCompartilhado)
                            ? saidaCompartilhado : Resources.Strings.Ke();
                        // Values are written only for specs with a fallback key and an existing
                        // definition, and only when the outcome does not start with
                        // Resources.Strings.ve() or Resources.Strings.Sz().
                        if (param.FallbackValue != null && existe != null
                            && !resultado.StartsWith(Resources.Strings.ve()) && !resultado.StartsWith(Resources.Strings.Sz()))
                        {
                            foreach (var p in pvs)
                            {
                                Parameter obter = null;
                                // The parameter is looked up by definition first and then by the
                                // spec's GUID. A parameter that is still missing counts as no
                                // value and is logged.
                                try { obter = p.Instance.get_Parameter(existe); } catch { }
                                if (obter == null) { try { obter = p.Instance.get_Parameter(param.Guid); } catch { } }
                                if (obter == null) { semValor++; erros.Add(string.Concat(p.HeaderName, Resources.Strings.gL(), param.ParamName, Resources.Strings.vF())); continue; }
                                string res;
                                try
                                {
                                    // The spec keyed Resources.Strings.Mw() writes the header
                                    // text. Other specs write SelectHeight's value, so a spec with
                                    // fallback WP() writes TopHeight.
                                    res = WriteValue(obter,
                                        param.FallbackValue == Resources.Strings.Mw() ? p.HeaderName : null,
                                        p.SelectHeight(param.FallbackValue), param.DataTypeKey);
                                }
                                catch (Exception ex) { res = Resources.Strings.IK() + ex.Message; }
                                // Each result is tallied as written, unchanged or failed. A
                                // failure adds a readable reason to the error list.
                                if (res == Resources.Strings.sC() || res == Resources.Strings.VS()) escritos++;
                                else if (res == Resources.Strings.Vr()) iguais++;
                                else { semValor++; erros.Add(string.Concat(p.HeaderName, Resources.Strings.gL(), param.ParamName, Resources.Strings.eg(), res == Resources.Strings.sA() ? Resources.Strings.vG() : res == Resources.Strings.SO() ? Resources.Strings.vf() : res)); }
                            }
                        }

                        // Specs without a fallback key report that no values are written. The rest
                        // report their three counters.
                        var colunas = param.FallbackValue == null ? Resources.Strings.vI() :
                            Resources.Strings.vg() + escritos + Resources.Strings.vH() + iguais + Resources.Strings.vh() + semValor;
                        linhasParametros.Add(param.ParamName + Resources.Strings.eF() +
                            (param.DataTypeKey == Resources.Strings.RJ() ? Resources.Strings.vE() : Resources.Strings.vd())
                            + Resources.Strings.IM() + resultado + Resources.Strings.Jy() + colunas);
                    }

                    relatorioConfig.Add(Resources.Strings.vi() +
                        (catsExistentes.Count > 0
                         ? string.Join(Resources.Strings.dr(), catsExistentes.Select(c => c.Name))
                         : Resources.Strings.pw()));

                    // Adds an extra configuration line when a binding named Resources.Strings.vJ()
                    // exists after the run.
                    if (GetBindings().ContainsKey(Resources.Strings.vJ()))
                        relatorioConfig.Add(Resources.Strings.vj());
                }
                catch (Exception ex)
                {
                    relatorioConfig.Add(Resources.Strings.vK() + ex.Message);
                }
            }

            // Tabela por PV
            if (UpdateSchedule)
            {
                // Regenerates so the schedule can see bindings created earlier in this call.
                _doc.Regenerate();
                try { UpdatePvSchedule(tabela); }
                catch (Exception ex) { tabela.Add(Resources.Strings.vk() + ex.Message); }
            }

            // The summary lines report the header parameter, the total found, the categories with
            // their kinds and matching mode, the scope, and the record counts per kind.
            var saida = new List<string>();
            saida.Add(Resources.Strings.vL());
            saida.Add(string.Concat(Resources.Strings.vl(), TargetParamName, Resources.Strings.vM(), tot.ToString(), Resources.Strings.dt()));
            saida.Add(Resources.Strings.vm() + _catsNomeOrdenado.Count + Resources.Strings.IM() +
                       string.Join(Resources.Strings.dr(), _catsNomeOrdenado.Select(k => k + Resources.Strings.jo() + ResolveKind(k))) +
                       (UseRegexMatching ? Resources.Strings.vN() : string.Empty) + Resources.Strings.vn());
            saida.Add(string.Concat(Resources.Strings.vO(), TargetParamName, Resources.Strings.vo(), string.Join(Resources.Strings.dr(), _catsNomeOrdenado),
                       UseRegexMatching ? Resources.Strings.vP() : string.Empty, Resources.Strings.Jy(),
                       UseActiveViewOnly ? Resources.Strings.vQ() : Resources.Strings.vp()));
            saida.Add(string.Concat(Resources.Strings.vq(), pvs.Count.ToString(), Resources.Strings.vR(),
                pvs.Count(p => p.ResolvedHeader == Resources.Strings.VH()).ToString(), Resources.Strings.vr(),
                pvs.Count(p => p.ResolvedHeader == Resources.Strings.Vk()).ToString(), Resources.Strings.dt()));

            // Headers are emitted whenever the kind or category changes. This relies on the sort
            // keeping each kind, and each category within it, together. Per-category counts scan
            // every record.
            string CatAtual = null;
            string classeAtual = null;
            foreach (var p in pvs)
            {
                if (p.ResolvedHeader != CatAtual)
                {
                    CatAtual = p.ResolvedHeader; classeAtual = null;
                    saida.Add(string.Empty);
                    saida.Add(string.Concat(Resources.Strings.JI(), CatAtual == Resources.Strings.VH()
                        ? Resources.Strings.vs()
                        : Resources.Strings.vS(), Resources.Strings.Ji()));
                }
                if (p.ClassKey != classeAtual)
                {
                    classeAtual = p.ClassKey;
                    saida.Add(string.Empty);
                    saida.Add(string.Concat(Resources.Strings.Qv(), classeAtual, Resources.Strings.eF(),
                        pvs.Count(q => q.ClassKey == classeAtual).ToString(), Resources.Strings.vT()));
                }
                saida.Add(string.Concat(Resources.Strings.vt(), p.HeaderName));
                saida.Add(string.Concat(Resources.Strings.vU(), p.ParamValues));
                saida.Add(string.Concat(Resources.Strings.vu(), FormatValue(p.PointY), Resources.Strings.vV(), FormatValue(p.PointX)));
                saida.Add(string.Concat(Resources.Strings.vv(), p.Description));
                saida.Add(string.Concat(Resources.Strings.vW(), FormatValue(p.TopHeight), Resources.Strings.vw(), FormatValue(p.BottomHeight), Resources.Strings.vX(), FormatValue(p.HeightDiff)));
            }
            // When nothing matched, a second hint appears only if no instance had the header
            // parameter at all.
            if (pvs.Count == 0)
            {
                saida.Add(string.Empty);
                saida.Add(Resources.Strings.vx());
                if (tot == 0) saida.Add(string.Concat(Resources.Strings.vY(), TargetParamName, Resources.Strings.vy()));
            }
            saida.Add(string.Empty);

            // Parametros compartilhados
            saida.Add(Resources.Strings.vZ());
            if (!WriteSharedParams) saida.Add(Resources.Strings.vz());
            else if (pvs.Count == 0) saida.Add(Resources.Strings.WA());
            else
            {
                saida.AddRange(linhasParametros); saida.AddRange(relatorioConfig);
                // At most the first 15 errors are printed, with a continuation marker if there
                // were more.
                if (erros.Count > 0) saida.Add(string.Concat(Resources.Strings.Wa(), erros.Count.ToString(), Resources.Strings.IM(),
                    string.Join(Resources.Strings.KG(), erros.Take(15)), erros.Count > 15 ? Resources.Strings.WB() : string.Empty));
            }
            // Tabela
            saida.Add(string.Empty);
            saida.Add(Resources.Strings.Wb());
            if (!UpdateSchedule) saida.Add(Resources.Strings.WC());
            else saida.AddRange(tabela.Count > 0 ? tabela : new List<string> { Resources.Strings.Wc() });

            // Avisos
            var aviso = new List<string>();
            if (semNomeAux.Count > 0) aviso.Add(string.Concat(Resources.Strings.WD(), string.Join(Resources.Strings.dr(), semNomeAux)));
            if (divergNivel.Count > 0) aviso.Add(string.Concat(Resources.Strings.Wd(), string.Join(Resources.Strings.dr(), divergNivel)));
            if (semGeometria.Count > 0) aviso.Add(string.Concat(Resources.Strings.WE(), string.Join(Resources.Strings.dr(), semGeometria)));
            if (semNivel.Count > 0) aviso.Add(string.Concat(Resources.Strings.We(), string.Join(Resources.Strings.dr(), semNivel)));
            if (semFam.Count > 0) aviso.Add(string.Concat(Resources.Strings.WF(), string.Join(Resources.Strings.dr(), semFam)));
            if (visivis > 0) aviso.Add(string.Concat(Resources.Strings.Wf(), visivis.ToString()));
            // The warnings section appears only when at least one warning list has entries.
            if (aviso.Count > 0)
            {
                saida.Add(string.Empty);
                saida.Add(Resources.Strings.Th());
                saida.AddRange(aviso.Select(line => Resources.Strings.BYC() + line));
            }
            // The lines are joined with Resources.Strings.Kc() into the final report text.
            return string.Join(Resources.Strings.Kc(), saida);
        }

        /// <summary>
        /// Null prints as Resources.Strings.pw(). Numbers use format Resources.Strings.Vs() in the
        /// invariant culture, with Resources.Strings.F() replaced by Resources.Strings.LY(), the
        /// same as numbers written to string parameters.
        /// </summary>
        private static string FormatValue(double? v)
        {
            return v == null ? Resources.Strings.pw() : v.Value.ToString(Resources.Strings.Vs(), CultureInfo.InvariantCulture).Replace(Resources.Strings.F(), Resources.Strings.LY());
        }

        /// <summary>
        /// Describes one shared parameter: its name, data type key, fixed GUID, and fallback key
        /// for the value written to each record. The GUID text is parsed in the constructor, so
        /// malformed text throws while COMPARTILHADOS is initialized.
        /// </summary>
        private sealed class SharedParamSpec
        {
            public string ParamName;
            public string DataTypeKey;
            public string FallbackValue;
            public Guid Guid;

            public SharedParamSpec(string paramName, string dataTypeKey, string guid, string fallbackValue)
            {
                ParamName = paramName;
                DataTypeKey = dataTypeKey;
                Guid = new Guid(guid);
                FallbackValue = fallbackValue;
            }
        }

        /// <summary>
        /// Holds one matched instance with its header, category, kind, description, plan
        /// coordinates in meters and optional elevations, for sorting, reporting and writing.
        /// </summary>
        private sealed class PvRecord
        {
            public FamilyInstance Instance;
            public long ElementIdValue;
            public string HeaderName;
            public string ClassKey;
            public string ResolvedHeader;
            public string Description;
            public string ParamValues;
            public double PointY;
            public double PointX;
            public double? TopHeight;
            public double? BottomHeight;
            public double? HeightDiff;

            /// <summary>
            /// Maps a fallback key to a value: Wl() gives PointY, WN() gives PointX, WP() gives
            /// TopHeight, Wq() gives BottomHeight, and WS() gives HeightDiff. Any other key gives
            /// null, which WriteValue reports for numeric specs as Resources.Strings.SO().
            /// </summary>
            public double? SelectHeight(string chave)
            {
                if (chave == Resources.Strings.Wl()) return PointY;
                if (chave == Resources.Strings.WN()) return PointX;
                if (chave == Resources.Strings.WP()) return TopHeight;
                if (chave == Resources.Strings.Wq()) return BottomHeight;
                if (chave == Resources.Strings.WS()) return HeightDiff;
                return null;
            }
        }
    }
}
