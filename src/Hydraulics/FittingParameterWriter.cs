/*
 * Writes a numeric parameter on pipe fittings and pipe accessories using values from the
 * HeadLossSettings tables, and returns a text report of the run. AnalyzeFittings drives the work.
 * It collects the instances and makes sure a parameter binding exists, creating a shared parameter
 * when the settings allow it. For each instance it then resolves a target kind from the part type
 * and names, a diameter from the round connectors, and a code from text found on the element or on
 * its connected neighbours. Kind, code and diameter select a table row and column, and the value
 * is written to every parameter of the configured name. The counters and lists filled in that loop
 * are shared instance state, so BuildReport and Summary reflect them, and a second AnalyzeFittings
 * call on the same instance adds to the same totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Calculator;

namespace Hydraulics {
    /// <summary>
    /// Escribe en las uniones y accesorios de tubería el valor tabulado que corresponde a su tipo, sentido y diámetro, y devuelve un informe del proceso.
    /// </summary>
    internal sealed class FittingParameterWriter {
        /// <summary>
        /// Set during type initialisation from a constant, so declaring it above
        /// DefaultParameterName does no harm. It is the GUID that HashedGuid derives from that
        /// name.
        /// </summary>
        private static readonly Guid DefaultParameterGuid = HashedGuid(DefaultParameterName);
        private const string DefaultParameterName = "ALVARIX_NUMERO";
        private const string SharedParametersFileName = "ALVARIX_SharedParams.txt";
        // Description, type comments, manufacturer and comments, in that order.
        private static readonly BuiltInParameter[] IdentityParameters = { (BuiltInParameter)(-1010105), (BuiltInParameter)(-1010103), (BuiltInParameter)(-1010108), (BuiltInParameter)(-1010106) };

        /// <summary>
        /// Document that is searched, bound and written to throughout the run.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Application used to switch the shared parameter file and to create category sets and
        /// instance bindings.
        /// </summary>
        private readonly Application _app;
        private readonly HeadLossSettings _settings;
        /// <summary>
        /// Lines describing binding and shared-parameter actions, copied verbatim into the report
        /// header.
        /// </summary>
        private readonly List<string> _acciones = new();

        /// <summary>
        /// Number of elements for which at least one parameter was written.
        /// </summary>
        private int _escritos;
        /// <summary>
        /// Number of elements whose every parameter kept an existing non-empty value.
        /// </summary>
        private int _conMismo;
        /// <summary>
        /// Number of nested instances (those with a SuperComponent) left out of processing.
        /// </summary>
        private int _sinSubelemento;

        /// <summary>
        /// Keyed by label, column and code text. n counts the written elements for that key, and
        /// pct holds the value written for the first of them.
        /// </summary>
        private readonly SortedDictionary<string, (int n, double pct)> _desviaciones = new(StringComparer.Ordinal);
        /// <summary>
        /// Report lines for elements with no resolvable target kind.
        /// </summary>
        private readonly List<string> _sinArbol = new();
        /// <summary>
        /// Report lines for elements with no round diameter, no table value, no parameter, or
        /// failed writes.
        /// </summary>
        private readonly List<string> _sinParametro = new();
        /// <summary>
        /// Report lines for written elements that also raised warnings.
        /// </summary>
        private readonly List<string> _avisosPlu = new();
        /// <summary>
        /// Report lines for elements where no text classified into a code.
        /// </summary>
        private readonly List<string> _sinPendiente = new();
        /// <summary>
        /// Count per source prefix and code. The ordinal sorted dictionaries give the report a
        /// stable order.
        /// </summary>
        private readonly SortedDictionary<string, int> _asignaciones = new(StringComparer.Ordinal);
        /// <summary>
        /// Count per raw value, code and source, shown in the report's origins section.
        /// </summary>
        private readonly SortedDictionary<string, int> _origenesPlu = new(StringComparer.Ordinal);

        // A tee (tê, te, tee) as a whole word, so that "te" inside another word does not count.
        private static readonly Regex RxTe = new Regex(@"\b(te|tee)\b");
        /// <summary>
        /// Matches 45 only when it is not part of a longer number: "codo 45" matches, but "145" and
        /// "450" do not.
        /// </summary>
        private static readonly Regex RxCurva45um = new Regex(@"(?<!\d)45(?!\d)");
        /// <summary>
        /// Same as the 45 pattern: "90" matches, "190" does not.
        /// </summary>
        private static readonly Regex RxCurva90um = new Regex(@"(?<!\d)90(?!\d)");
        /// <summary>
        /// Splits text into runs of lowercase letters and digits with their positions; "pp-r 20"
        /// gives "pp", "r" and "20".
        /// </summary>
        private static readonly Regex RxEscritura = new Regex("[a-z0-9]+");

        /// <summary>
        /// Taken from settings, so binding lookup, parameter creation, GUID derivation and writing
        /// all follow this one name.
        /// </summary>
        private string ParameterName => _settings.ReferenceName;

        /// <summary>
        /// Reports the same counter as _escritos.
        /// </summary>
        public int MismatchCount => _escritos;

        public FittingParameterWriter(Document doc, HeadLossSettings settings) {
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            // When KeyStore reports primary keys, an active license must exist, be verified, be no
            // more than 60 seconds past its expiry time, and carry a hardware id equal to the
            // trimmed, lower-cased local fingerprint. Otherwise a LicenseException stops
            // construction.
            if (KeyStore.HasPrimaryKeys) {
                var hP = LicenseManager.GetActiveLicense();
                if (hP == null || !hP.GetIsVerified() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > hP.GetExpiresAtUnix() + 60 || !string.Equals(hP.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Resources.Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal)) { throw new LicenseException(Resources.Strings.II()); }
            }
            // A null document throws. A null settings object is replaced by defaults, so later
            // code never has to check _settings for null.
            _doc = doc ?? throw new ArgumentNullException(Resources.Strings.QE());
            _app = doc.Application;
            _settings = settings ?? HeadLossSettings.CreateDefaults();
        }

        /// <summary>
        /// Builds the comparison form used for names and values. It compatibility-decomposes the
        /// text and drops non-spacing marks, so "Tê" becomes "Te" and then "te", lower-cases
        /// invariantly, applies one pattern replacement, and trims. Null or empty input returns
        /// Strings.q().
        /// </summary>
        public static string NormalizeKey(string s) {
            if (string.IsNullOrEmpty(s)) return Resources.Strings.q();
            var descompuesto = s.Normalize(NormalizationForm.FormKD);
            var sb = new StringBuilder();
            foreach (var c in descompuesto) {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return Regex.Replace(sb.ToString().ToLowerInvariant(), Resources.Strings.rs(), Resources.Strings.es()).Trim();
        }

        private static string FormatNumber(double valor, int decimales = 2) {
            // Formatted with the invariant culture, using a format built from rT() plus the
            // decimal count.
            var texto = valor.ToString(Resources.Strings.rT() + decimales, CultureInfo.InvariantCulture);
            // When the text contains F(), trailing '0' characters and then a trailing '.' are
            // removed before F() is replaced with LY().
            if (texto.Contains(Resources.Strings.F())) {
                texto = texto.TrimEnd('0').TrimEnd('.');
            }
            return texto.Replace(Resources.Strings.F(), Resources.Strings.LY());
        }

        /// <summary>
        /// Raw numeric id, used as the visited-set key in the neighbour search and in report
        /// references.
        /// </summary>
        private static long GetIdValue(Element elemento) {
            return elemento.Id.Value;
        }

        /// <summary>
        /// Reads the family and type names from the element's type. If the type cannot be read,
        /// both come back as Strings.q(). If only the type name fails, the family name is kept.
        /// </summary>
        private (string familia, string tipo) GetFamilyAndType(Element elemento) {
            try {
                if (_doc.GetElement(elemento.GetTypeId()) is ElementType tipoElemento) {
                    string tipo = Resources.Strings.q();
                    try {
                        tipo = tipoElemento.Name;
                    }
                    catch {
                    }
                    return (tipoElemento.FamilyName ?? Resources.Strings.q(), tipo ?? Resources.Strings.q());
                }
            }
            catch {
            }
            return (Resources.Strings.q(), Resources.Strings.q());
        }

        /// <summary>
        /// Pipes and family instances are the two kinds handled here. Any other element, or any
        /// exception, yields null, which callers treat as having no connectors.
        /// </summary>
        private static ConnectorManager? GetConnectorManager(Element elemento) {
            try {
                if (elemento is Pipe linea) {
                    return linea.ConnectorManager;
                }
                if (elemento is FamilyInstance fi) {
                    return fi.MEPModel?.ConnectorManager;
                }
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// Returns one diameter per round connector, so a reducer yields two different values.
        /// Non-round connectors and connectors that throw are skipped, and a missing manager gives
        /// an empty list.
        /// </summary>
        private static List<double> GetRoundDiameters(Element elemento) {
            var diametros = new List<double>();
            try {
                var gestor = GetConnectorManager(elemento);
                if (gestor == null) {
                    return diametros;
                }
                foreach (Connector conector in gestor.Connectors) {
                    try {
                        // Sólo conectores circulares.
                        if (conector.Shape == ConnectorProfileType.Round) {
                            // The radius is in Revit internal feet. Doubling it and multiplying by
                            // 304.8 gives millimetres, rounded to 0.1; for example a radius of
                            // 0.082021 ft gives 50.0.
                            diametros.Add(Math.Round(conector.Radius * 2.0 * 304.8, 1));
                        }
                    }
                    catch {
                    }
                }
            }
            catch {
            }
            return diametros;
        }

        /// <summary>
        /// Ángulo real de la pieza en grados: prueba los parámetros de ángulo del elemento y normaliza de radianes a grados si procede; null si no hay parámetro válido.
        /// </summary>
        private static double? GetAngleDegrees(Element elemento) {
            // Candidate parameter names are tried in this order, and the first one holding an
            // in-range double wins.
            foreach (string nombreAng in new[] { Resources.Strings.rt(), Resources.Strings.rU(), Resources.Strings.ru(), Resources.Strings.rV() }) {
                try {
                    var pa = elemento.LookupParameter(nombreAng);
                    if (pa != null && pa.HasValue && pa.StorageType == StorageType.Double) {
                        double val = pa.AsDouble();
                        bool enRadianes;
                        // If the data type cannot be read, the value is assumed to be in radians.
                        try { enRadianes = pa.Definition.GetDataType() == SpecTypeId.Angle; }
                        catch { enRadianes = true; }
                        double grados = enRadianes ? val * 180.0 / Math.PI : val;
                        // The range check rejects values of 0.5 or less and 181 or more and moves
                        // on to the next name. A radian value of 1.5708 becomes 90.0 and is
                        // accepted.
                        if (grados > 0.5 && grados < 181) {
                            return grados;
                        }
                    }
                }
                catch {
                }
            }
            return null;
        }

        /// <summary>
        /// PartType del FamilyInstance: lo lee del MEPModel por reflexión y, en su defecto, del parámetro de tipo de pieza de la familia.
        /// </summary>
        private static string GetPartType(FamilyInstance instancia) {
            // Reflection reads the rv() property from whatever MEPModel subtype is present. The
            // property value's ToString is the text ResolveTarget compares against.
            try {
                object? mep = instancia.MEPModel;
                var pt = mep?.GetType().GetProperty(Resources.Strings.rv())?.GetValue(mep, null);
                if (pt != null) {
                    return pt.ToString()!;
                }
            }
            catch {
            }
            try {
                // Fallback path: the family's integer parameter is cast to PartType, so the name
                // has the same enum-name form as PartType.ToString.
                var pa = instancia.Symbol?.Family?.get_Parameter((BuiltInParameter)(-1114206));
                if (pa != null && pa.HasValue && pa.StorageType == StorageType.Integer) {
                    return ((PartType)pa.AsInteger()).ToString();
                }
            }
            catch {
            }
            // When neither source gives a value, Strings.q() is returned, which matches none of
            // the part-type branches in ResolveTarget.
            return Resources.Strings.q();
        }

        /// <summary>
        /// Reglas de texto sobre el nombre normalizado. Devuelve el código de objetivo o null.
        /// </summary>
        private static string MatchTargetByText(string nombre) {
            // Rules are checked in order, and the first match decides. A name that fits two rules
            // gets the earlier rule's code. Input is expected in NormalizeKey form, because RxTe
            // only matches lowercase letters.
            if (nombre.Contains(Resources.Strings.rW()) || nombre.Contains(Resources.Strings.rw())) {
                return Resources.Strings.rX();
            }
            if (RxTe.IsMatch(nombre) || nombre.Contains(Resources.Strings.rx())) {
                return Resources.Strings.rY();
            }
            if (nombre.Contains(Resources.Strings.ry()) || nombre.Contains(Resources.Strings.rZ()) || nombre.Contains(Resources.Strings.rz()) || nombre.Contains(Resources.Strings.SA())) {
                return Resources.Strings.Sa();
            }
            if (nombre.Contains(Resources.Strings.SB()) || nombre.Contains(Resources.Strings.Sb())) {
                return Resources.Strings.SC();
            }
            if (nombre.Contains(Resources.Strings.Sc()) || nombre.Contains(Resources.Strings.SD()) || nombre.Contains(Resources.Strings.Sd())) {
                return Resources.Strings.SE();
            }
            return null;
        }

        /// <summary>
        /// The first grouping whose tokens all occur as substrings of the name wins, in the order
        /// the settings enumerate them. A grouping with an empty token array matches every name.
        /// When nothing matches, the result is null.
        /// </summary>
        private string MatchTargetByRules(string nombre) {
            foreach (KeyValuePair<string[], string> regla in _settings.Groupings) {
                if (regla.Key.All(t => nombre.Contains(t))) {
                    return regla.Value;
                }
            }
            return null!;
        }

        private static string BuildElbowCode(Element elemento, string nombre, List<string> avisos) {
            // The code prefix depends only on whether the name contains rz(); the angle is
            // appended afterwards.
            string code = nombre.Contains(Resources.Strings.rz()) ? Resources.Strings.SF() : Resources.Strings.Se();
            // The angle comes from a parameter first, then from a 45 or 90 in the name. Failing
            // both, 90 is assumed and a warning is added.
            double? grados = GetAngleDegrees(elemento);
            double angulo;
            if (grados.HasValue) {
                angulo = grados.Value;
            }
            else if (RxCurva45um.IsMatch(nombre)) {
                angulo = 45;
            }
            else if (RxCurva90um.IsMatch(nombre)) {
                angulo = 90;
            }
            else {
                angulo = 90;
                avisos.Add(Resources.Strings.Sf());
            }
            // Snaps to 45 or 90, and warns when the real angle is more than 3 degrees away. 60
            // becomes 45 with a warning (15 off), 88 becomes 90 silently, and exactly 67.5 becomes
            // 45.
            int cuanto = angulo <= 67.5 ? 45 : 90;
            if (Math.Abs(angulo - cuanto) > 3) {
                avisos.Add(Resources.Strings.SG() + FormatNumber(angulo, 1) + Resources.Strings.Sg() + cuanto + Resources.Strings.SH());
            }
            // Result is the prefix, the separator S() and the snapped angle.
            return code + Resources.Strings.S() + cuanto;
        }

        private string ResolveTarget(FamilyInstance instancia, bool esCodo, List<string> avisos, out string motivo) {
            motivo = null!;
            var (familia, tipo) = GetFamilyAndType(instancia);
            // Family and type names are joined with es() and normalised, so every text rule sees
            // one lowercase, accent-free string.
            string nombre = NormalizeKey(familia + Resources.Strings.es() + tipo);
            string objetivo = null!;
            string tipoPieza = Resources.Strings.q();
            // Fittings try the part type first, then the text rules, then the configured
            // groupings. Accessories reverse the last two and have no part type, so for them
            // tipoPieza stays Strings.q().
            if (esCodo) {
                // Fitting part types map straight to a target. For two of the three tee-group
                // types, a warning carrying the part type is added.
                tipoPieza = GetPartType(instancia);
                if (tipoPieza == Resources.Strings.Sh()) {
                    objetivo = Resources.Strings.Sa();
                }
                else if (tipoPieza == Resources.Strings.SI() || tipoPieza == Resources.Strings.Si() || tipoPieza == Resources.Strings.SJ()) {
                    objetivo = Resources.Strings.rY();
                    if (tipoPieza != Resources.Strings.SI()) {
                        avisos.Add(tipoPieza + Resources.Strings.Sj());
                    }
                }
                else if (tipoPieza == Resources.Strings.SK() || tipoPieza == Resources.Strings.Sk()) {
                    objetivo = Resources.Strings.rX();
                }
                else if (tipoPieza == Resources.Strings.SL()) {
                    objetivo = Resources.Strings.SE();
                }
                else if (tipoPieza == Resources.Strings.Sl()) {
                    objetivo = Resources.Strings.SC();
                }
                // Only when the part type gave no target are the text rules, then the groupings,
                // consulted.
                if (objetivo == null!) {
                    objetivo = MatchTargetByText(nombre);
                }
                if (objetivo == null!) {
                    objetivo = MatchTargetByRules(nombre);
                }
            }
            else {
                objetivo = MatchTargetByRules(nombre);
                if (objetivo == null!) {
                    objetivo = MatchTargetByText(nombre);
                }
            }
            if (objetivo == null!) {
                // motivo is set only on failure. The part type is appended when one was read.
                motivo = Resources.Strings.SM() + (tipoPieza.Length > 0 ? Resources.Strings.Sm() + tipoPieza + Resources.Strings.dt() : Resources.Strings.q());
                return null!;
            }
            // Only the elbow target is refined, into a code with its snapped angle. Other targets
            // are returned as resolved.
            if (objetivo == Resources.Strings.Sa()) {
                objetivo = BuildElbowCode(instancia, nombre, avisos);
            }
            return objetivo;
        }

        /// <summary>
        /// Decides between two codes by which group's match comes first in the normalised text.
        /// Whole-word matches come from PrimaryCodes or TertiaryCodes, and substring matches from
        /// SecondaryCodes or QuaternaryCodes. Text that is empty after normalisation, or that
        /// matches neither group, gives null.
        /// </summary>
        private string ClassifyText(string texto) {
            string normalizado = NormalizeKey(texto);
            if (normalizado.Length == 0) {
                return null!;
            }
            // Token positions index into the same normalised string that FindFirstIndex searches
            // with IndexOf, so word and substring positions are comparable.
            var t = RxEscritura.Matches(normalizado).Cast<Match>().Select(m => (m.Value, m.Index)).ToList();
            int? pri = FindFirstIndex(_settings.PrimaryCodes, _settings.SecondaryCodes, t, normalizado);
            int? seg = FindFirstIndex(_settings.TertiaryCodes, _settings.QuaternaryCodes, t, normalizado);
            if (!pri.HasValue && !seg.HasValue) return null!;
            if (!seg.HasValue) return Resources.Strings.Kn();
            if (!pri.HasValue) return Resources.Strings.SN();
            // Example: a first-group hit at 4 and a second-group hit at 10 give Kn(). If both
            // start at the same position, the strict comparison gives SN().
            return pri < seg ? Resources.Strings.Kn() : Resources.Strings.SN();
        }

        /// <summary>
        /// Returns a name only when the id resolves to a Material. Null ids, invalid ids, other
        /// element kinds and exceptions all give null.
        /// </summary>
        private string GetMaterialName(ElementId id) {
            try {
                if (id == null || id == ElementId.InvalidElementId) {
                    return null!;
                }
                if (_doc.GetElement(id) is Material material) {
                    return material.Name;
                }
            }
            catch {
            }
            return null!;
        }

        /// <summary>
        /// Gathers text values from the element and then its type, in the order FindCode will try
        /// them. For each source the order is: the four identity parameters, then parameters whose
        /// normalised name contains SP() (material ids and non-blank strings), then other
        /// material-id parameters. Material ids on the element itself come last.
        /// </summary>
        private List<(string donde, string valor)> GetOwnCandidates(Element elemento) {
            var candidatos = new List<(string donde, string valor)>();
            // El tipo cuenta igual que la instancia: muchas familias sólo rellenan estos datos en el tipo.
            var fuentes = new List<(string prefijo, Element candidato)> { (Resources.Strings.Sn(), elemento) };
            try {
                var tipoElemento = _doc.GetElement(elemento.GetTypeId());
                if (tipoElemento != null) {
                    fuentes.Add((Resources.Strings.SO(), tipoElemento));
                }
            }
            catch {
            }
            foreach (var (prefijo, fuente) in fuentes) {
                foreach (BuiltInParameter parametroId in IdentityParameters) {
                    try {
                        var parametro = fuente.get_Parameter(parametroId);
                        if (parametro == null) {
                            continue;
                        }
                        // Element-id parameters are resolved to a material name. Other storage
                        // types use the string value, or the display string when there is none.
                        string valor = parametro.StorageType != StorageType.ElementId ? parametro.AsString() ?? parametro.AsValueString() : GetMaterialName(parametro.AsElementId());
                        if (!string.IsNullOrEmpty(valor)) {
                            candidatos.Add((Resources.Strings.So() + prefijo + Resources.Strings.eg() + parametro.Definition.Name, valor));
                        }
                    }
                    catch {
                    }
                }
                var resto = new List<(string donde, string valor)>();
                try {
                    foreach (Parameter pa in fuente.Parameters) {
                        try {
                            string nombre = pa.Definition.Name;
                            // Parameter names containing SP() are ranked with the identity values.
                            // Other material-valued parameters go to resto and are tried later.
                            bool esAis = NormalizeKey(nombre).Contains(Resources.Strings.SP());
                            if (pa.StorageType == StorageType.ElementId) {
                                string valId = GetMaterialName(pa.AsElementId());
                                if (!string.IsNullOrEmpty(valId)) {
                                    (esAis ? candidatos : resto).Add((Resources.Strings.So() + prefijo + Resources.Strings.eg() + nombre, valId));
                                }
                            }
                            else if (pa.StorageType == StorageType.String && esAis) {
                                string ss = pa.AsString();
                                if (!string.IsNullOrWhiteSpace(ss)) {
                                    candidatos.Add((Resources.Strings.So() + prefijo + Resources.Strings.eg() + nombre, ss));
                                }
                            }
                        }
                        catch {
                        }
                    }
                }
                catch {
                }
                // Adding resto after each source's scan keeps a source's lower-ranked materials
                // ahead of the next source's values.
                candidatos.AddRange(resto);
            }
            try {
                // The element's own material ids, read with false as the argument, are appended as
                // the last candidates.
                foreach (ElementId mid in elemento.GetMaterialIds(false)) {
                    string mn = GetMaterialName(mid);
                    if (!string.IsNullOrEmpty(mn)) {
                        candidatos.Add((Resources.Strings.Sp(), mn));
                    }
                }
            }
            catch {
            }
            return candidatos;
        }

        /// <summary>
        /// Lists pipes and family instances that share a connection with the element, excluding the
        /// element itself. A neighbour reached through two connectors appears twice, and callers
        /// deduplicate by id.
        /// </summary>
        private static List<Element> GetConnectedElements(Element elemento) {
            var conectados = new List<Element>();
            try {
                var gestor = GetConnectorManager(elemento);
                if (gestor == null) {
                    return conectados;
                }
                foreach (Connector conector in gestor.Connectors) {
                    try {
                        foreach (Connector referencia in conector.AllRefs) {
                            Element vecino = referencia.Owner;
                            if (vecino != null && vecino.Id != elemento.Id && vecino is Pipe or FamilyInstance) {
                                conectados.Add(vecino);
                            }
                        }
                    }
                    catch {
                    }
                }
            }
            catch {
            }
            return conectados;
        }

        /// <summary>
        /// Breadth-first search over connections, one ring of neighbours at a time. Pipes give
        /// their segment material and one parameter value, but are not searched beyond. Fittings
        /// and accessories are queued for the next ring. The search stops at the first ring that
        /// yields any candidate.
        /// </summary>
        private List<(string donde, string valor)> GetNeighbourCandidates(Element elemento) {
            var candidatos = new List<(string donde, string valor)>();
            // The start element is marked visited, so loops in the network cannot bring it, or any
            // element, back twice.
            var visitados = new HashSet<long> { GetIdValue(elemento) };
            var anillo = new List<Element> { elemento };
            // The number of rings comes from _settings.DecimalPlaces. With 0, no neighbour is
            // examined and the list stays empty.
            for (int i = 0; i < _settings.DecimalPlaces; i++) {
                var siguiente = new List<Element>();
                foreach (Element actual in anillo) {
                    foreach (Element vecino in GetConnectedElements(actual)) {
                        if (visitados.Add(GetIdValue(vecino))) {
                            if (vecino is Pipe tubo) {
                                Segment? segmento = null;
                                try {
                                    segmento = tubo.PipeSegment;
                                }
                                catch {
                                }
                                // If the pipe's segment property gives nothing, the segment is
                                // looked up through an element-id parameter instead.
                                if (segmento == null) {
                                    try {
                                        segmento = _doc.GetElement(((Element)tubo).get_Parameter((BuiltInParameter)(-1140277))?.AsElementId() ?? ElementId.InvalidElementId) as Segment;
                                    }
                                    catch {
                                        segmento = null;
                                    }
                                }
                                if (segmento != null) {
                                    string material = GetMaterialName(segmento.MaterialId);
                                    if (!string.IsNullOrEmpty(material)) {
                                        candidatos.Add((Resources.Strings.SQ() + GetIdValue(vecino) + Resources.Strings.Sq(), material));
                                    }
                                }
                                try {
                                    var parametro = ((Element)tubo).get_Parameter((BuiltInParameter)(-1140202));
                                    string? valor = parametro?.AsValueString() ?? parametro?.AsString();
                                    if (!string.IsNullOrEmpty(valor)) {
                                        candidatos.Add((Resources.Strings.SQ() + GetIdValue(vecino) + Resources.Strings.SR(), valor));
                                    }
                                }
                                catch {
                                }
                                continue;
                            }
                            // Only non-pipe neighbours go into the next ring.
                            siguiente.Add(vecino);
                        }
                    }
                }
                // Once a ring produced candidates, farther rings are not searched, so nearer pipes
                // take precedence.
                if (candidatos.Count > 0) {
                    break;
                }
                anillo = siguiente;
            }
            return candidatos;
        }

        /// <summary>
        /// Returns the code from ClassifyText for the first value that classifies, with its source
        /// prefix and the raw value in the out parameters. If nothing classifies, both outs stay
        /// Strings.q() and the result is null. Neighbour candidates are only computed when no own
        /// value classified.
        /// </summary>
        private string FindCode(Element elemento, out string origen, out string valorHallado, List<string> sinClasificar) {
            origen = Resources.Strings.q();
            valorHallado = Resources.Strings.q();
            var fuentes = new (string prefijo, Func<Element, List<(string donde, string valor)>> fuente)[] { (Resources.Strings.Sr(), GetOwnCandidates), (Resources.Strings.SS(), GetNeighbourCandidates) };
            // The element's own values are tried before its neighbours', and the first value that
            // classifies decides the code and its source. Values that do not classify are
            // collected once each in sinClasificar for the report.
            foreach (var (prefijo, fuente) in fuentes) {
                foreach (var (donde, valor) in fuente(elemento)) {
                    string tgt = ClassifyText(valor);
                    if (tgt != null) { origen = prefijo; valorHallado = valor; return tgt; }
                    // Unclassified values are kept once each, in first-seen order. The caller
                    // passes its own list for this.
                    if (!sinClasificar.Contains(valor)) sinClasificar.Add(valor);
                }
            }
            return null!;
        }

        /// <summary>
        /// Returns the first index whose series bound is at or above the diameter. With a series of
        /// 15, 20 and 25, a diameter of 18 gives index 1 and 20 gives index 1.
        /// </summary>
        private int FindColumnIndex(double diametro, string grupo, List<string> avisos) {
            // Out-of-range diameters are only warned about; a column is still chosen. The group
            // must be a key in BaseValues, LimitValues and SeriesByGroup, or the indexer throws
            // KeyNotFoundException.
            if (diametro < _settings.BaseValues[grupo]) {
                avisos.Add(Resources.Strings.Ss() + FormatNumber(diametro, 1) + Resources.Strings.ST());
            }
            if (diametro > _settings.LimitValues[grupo]) {
                avisos.Add(Resources.Strings.Ss() + FormatNumber(diametro, 1) + Resources.Strings.St());
            }
            var serie = _settings.SeriesByGroup[grupo];
            for (int indice = 0; indice < serie.Length; indice++) {
                if (diametro <= serie[indice]) {
                    return indice;
                }
            }
            // A diameter above every bound gets the last index of ColumnNames, not of the series.
            return HeadLossSettings.ColumnNames.Length - 1;
        }

        private List<FamilyInstance> CollectInstances(BuiltInCategory categoria) {
            // With UseAlternateFactor set and an active view present, only elements visible in
            // that view are collected. Otherwise the whole document is searched.
            var collector = _settings.UseAlternateFactor && _doc.ActiveView != null ? new FilteredElementCollector(_doc, _doc.ActiveView.Id) : new FilteredElementCollector(_doc);
            // Element types and non-FamilyInstance elements are filtered out.
            return collector.OfCategory(categoria).WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();
        }

        /// <summary>
        /// True when the instance or its type exposes a parameter of the configured name.
        /// </summary>
        private bool HasParameter(Element elemento) {
            if (elemento.LookupParameter(ParameterName) != null) return true;
            var et = _doc.GetElement(elemento.GetTypeId());
            return et != null && et.LookupParameter(ParameterName) != null;
        }

        /// <summary>
        /// Scans the document's binding map and returns the first definition whose name equals
        /// ParameterName, with its binding. It returns a null pair when there is none.
        /// </summary>
        private (Definition? definicion, Binding? enlace) FindBinding() {
            DefinitionBindingMapIterator iterador = _doc.ParameterBindings.ForwardIterator();
            iterador.Reset();
            while (iterador.MoveNext()) {
                if (iterador.Key != null && iterador.Key.Name == ParameterName) {
                    return (iterador.Key, (Binding)iterador.Current);
                }
            }
            return (null, null);
        }

        private bool InsertBinding(Definition definicion, Binding enlace, bool reinsertar) {
            BindingMap mapa = _doc.ParameterBindings;
            try {
                // Tries placing the parameter in the analysis-results group. If that overload
                // throws, the overload without a group is used. Insert or ReInsert's own return
                // value is passed back.
                return reinsertar ? mapa.ReInsert(definicion, enlace, GroupTypeId.AnalysisResults) : mapa.Insert(definicion, enlace, GroupTypeId.AnalysisResults);
            }
            catch {
            }
            return reinsertar ? mapa.ReInsert(definicion, enlace) : mapa.Insert(definicion, enlace);
        }

        private Guid GetParameterGuid() {
            // The configured name is compared with Strings.Ih() to reuse the cached default GUID.
            // Any other name is hashed.
            if (ParameterName == Resources.Strings.Ih()) {
                return DefaultParameterGuid;
            }
            return HashedGuid(ParameterName);
        }

        /// <summary>
        /// The 16 bytes of the MD5 hash of SU() plus the name form the GUID. The same name
        /// therefore gives the same GUID on every run, and that is how an existing definition is
        /// recognised.
        /// </summary>
        private static Guid HashedGuid(string name) {
            using var md5 = System.Security.Cryptography.MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Resources.Strings.SU() + name)));
        }

        /// <summary>
        /// Creates or reuses a shared parameter definition with the computed GUID and binds it as
        /// an instance parameter to the given categories. Any exception propagates to the caller.
        /// The application's shared parameter file setting is restored before returning either way.
        /// </summary>
        private bool CreateSharedParameter(List<Category> categorias) {
            string df = _app.SharedParametersFilename ?? Resources.Strings.q();
            string sp = df;
            // When no shared parameter file is configured or the file does not exist, a file in
            // the temp folder is used and created if missing.
            if (sp.Length == 0 || !File.Exists(sp)) {
                sp = Path.Combine(Path.GetTempPath(), Resources.Strings.Su());
                if (!File.Exists(sp)) {
                    File.WriteAllText(sp, Resources.Strings.q());
                }
            }
            try {
                // The application is pointed at the chosen file only when it differs, and the
                // finally block restores the original setting.
                if (sp != df) {
                    _app.SharedParametersFilename = sp;
                }
                DefinitionFile? deff = _app.OpenSharedParameterFile();
                if (deff == null) {
                    throw new InvalidOperationException(Resources.Strings.SV() + sp);
                }
                Guid guid = GetParameterGuid();
                Definition defn = null!;
                // Every group is searched for a definition with this GUID, so a parameter created
                // earlier under any group name is reused.
                foreach (DefinitionGroup pdg in deff.Groups) {
                    foreach (Definition def in pdg.Definitions) {
                        if (def is ExternalDefinition extDef && extDef.GUID == guid) {
                            defn = def;
                            _acciones.Add(Resources.Strings.Sv() + pdg.Name + Resources.Strings.SW());
                            break;
                        }
                    }
                    if (defn != null) {
                        break;
                    }
                }
                if (defn == null) {
                    string sGrupo = Resources.Strings.Sw();
                    int contador = 1;
                    DefinitionGroup grupo;
                    // Looks for a group that does not already hold a definition with this name:
                    // first Sw(), then SX() plus 2, 3 and so on. A missing group is created and
                    // used.
                    while (true) {
                        grupo = deff.Groups[sGrupo];
                        if (grupo == null) {
                            grupo = deff.Groups.Create(sGrupo);
                            break;
                        }
                        if (grupo.Definitions[ParameterName] == null) {
                            break;
                        }
                        contador++;
                        sGrupo = Resources.Strings.SX() + contador;
                    }
                    // New definitions are numeric and user-modifiable, and carry the deterministic
                    // GUID.
                    ExternalDefinitionCreationOptions opc = new(ParameterName, SpecTypeId.Number) {
                        GUID = guid,
                        Description = Resources.Strings.Sx(),
                        UserModifiable = true
                    };
                    defn = grupo.Definitions.Create(opc);
                    _acciones.Add(Resources.Strings.SY() + sGrupo + Resources.Strings.Sy() + guid + Resources.Strings.Lt());
                }
                CategorySet cats = _app.Create.NewCategorySet();
                foreach (Category cat in categorias) {
                    // Null categories, which Category.GetCategory can return, are left out of the
                    // set.
                    if (cat != null) {
                        cats.Insert(cat);
                    }
                }
                // Although named reinsert, this holds the result of a plain Insert.
                bool reinsert = InsertBinding(defn, _app.Create.NewInstanceBinding(cats), false);
                _acciones.Add(Resources.Strings.qh() + sp);
                _acciones.Add(Resources.Strings.SZ() + (reinsert ? Resources.Strings.FN() : Resources.Strings.Sz()));
                return reinsert;
            }
            finally {
                if (sp != df) {
                    try {
                        _app.SharedParametersFilename = df;
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// Lee el valor del parámetro: real -> double, entero -> int, cadena -> string (vacía -> null); null si no tiene valor.
        /// </summary>
        private static object? ReadValue(Parameter parametro) {
            try {
                if (!parametro.HasValue) {
                    return null;
                }
                // Element-id and any other storage types fall through to null.
                switch (parametro.StorageType) {
                    case StorageType.Double:
                        return parametro.AsDouble();
                    case StorageType.String: {
                            string? st = parametro.AsString();
                            return string.IsNullOrEmpty(st) ? (object)null! : st;
                        }
                    case StorageType.Integer:
                        return parametro.AsInteger();
                }
            }
            catch {
            }
            return null; // ElementId u otro tipo
        }

        /// <summary>
        /// Zero counts as empty, so a parameter holding 0 is overwritten even when overwriting is
        /// off.
        /// </summary>
        private static bool IsEmptyValue(object? valor) {
            if (valor == null) {
                return true;
            }
            if (valor is double real && real == 0) {
                return true;
            }
            if (valor is int entero && entero == 0) {
                return true;
            }
            return valor is string cadena && cadena.Length == 0;
        }

        /// <summary>
        /// Any failure to read the data type is treated as not being a length.
        /// </summary>
        private static bool IsLengthParameter(Parameter parametro) {
            try {
                return parametro.Definition.GetDataType() == SpecTypeId.Length;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Escribe el valor en el parámetro devolviendo (resultado, motivo). En los parámetros de longitud el valor se interpreta en metros.
        /// </summary>
        private static (string resultado, string motivo) WriteValue(Parameter parametro, double valor, bool sobrescribir) {
            // Read-only is checked first. Then, unless sobrescribir allows overwriting, an existing
            // non-empty value is left alone.
            if (parametro.IsReadOnly) {
                return (Resources.Strings.sA(), Resources.Strings.sa());
            }
            // Read-only is checked first. A kept existing value returns the sB() status, which
            // AnalyzeFittings counts in _conMismo.
            if (!sobrescribir && !IsEmptyValue(ReadValue(parametro))) {
                return (Resources.Strings.sB(), Resources.Strings.sb());
            }
            switch (parametro.StorageType) {
                case StorageType.Double:
                    // For length parameters valor is taken as metres and converted to feet: 0.5 is
                    // stored as about 1.6404.
                    parametro.Set(IsLengthParameter(parametro) ? UnitUtils.ConvertToInternalUnits(valor, UnitTypeId.Meters) : valor);
                    return (Resources.Strings.sC(), Resources.Strings.q());
                case StorageType.String:
                    // String storage receives the value formatted with sc(). The RJ() treatment
                    // makes AnalyzeFittings add a warning for the element.
                    parametro.Set(valor.ToString(Resources.Strings.sc(), CultureInfo.InvariantCulture));
                    return (Resources.Strings.sC(), Resources.Strings.RJ());
                default:
                    // Other storage types get a status that is neither written nor kept, so the
                    // element is reported in _sinParametro.
                    return (Resources.Strings.SO(), Resources.Strings.sD());
            }
        }

        /// <summary>
        /// Runs the whole process and returns BuildReport's text. It may change bindings, create a
        /// shared parameter and write parameters, so the caller is expected to have an open
        /// transaction on _doc. Per-element exceptions are caught only around the individual
        /// writes.
        /// </summary>
        public string AnalyzeFittings() {
            // Maps each of the two codes ClassifyText can return to the text used for it in report
            // keys.
            var sentido = new Dictionary<string, string> { { Resources.Strings.Kn(), Resources.Strings.Kn() }, { Resources.Strings.SN(), Resources.Strings.ml() } };
            var codoAis = CollectInstances(BuiltInCategory.OST_PipeFitting);
            var accAis = CollectInstances(BuiltInCategory.OST_PipeAccessory);
            int totalAis = codoAis.Count + accAis.Count;
            // Nested instances are dropped, and how many were dropped is kept in _sinSubelemento.
            codoAis = codoAis.Where(f => f.SuperComponent == null).ToList();
            accAis = accAis.Where(f => f.SuperComponent == null).ToList();
            _sinSubelemento = totalAis - codoAis.Count - accAis.Count;
            var cand = codoAis.Select(f => (f, esCodo: true))
                .Concat(accAis.Select(f => (f, esCodo: false))).ToList();
            var cats = new List<Category> {
                Category.GetCategory(_doc, BuiltInCategory.OST_PipeFitting),
                Category.GetCategory(_doc, BuiltInCategory.OST_PipeAccessory)
            };
            var (definicion, enlace) = FindBinding();
            if (enlace != null) {
                // For an existing instance binding, any missing fitting or accessory category is
                // added and the binding re-inserted. A length-typed definition is only noted,
                // because WriteValue will then treat values as metres.
                if (enlace is InstanceBinding enlaceInstancia) {
                    var faltan = cats.Where(cat => cat != null && !enlaceInstancia.Categories.Contains(cat)).ToList();
                    if (faltan.Count > 0) {
                        foreach (var cat in faltan) {
                            enlaceInstancia.Categories.Insert(cat);
                        }
                        InsertBinding(definicion!, enlaceInstancia, true);
                        _acciones.Add(Resources.Strings.sd() + string.Join(Resources.Strings.dr(), faltan.Select(c => c.Name)));
                    }
                    else {
                        _acciones.Add(Resources.Strings.sE() + ParameterName + Resources.Strings.se());
                    }
                    bool esLongitud = false;
                    try {
                        esLongitud = definicion!.GetDataType() == SpecTypeId.Length;
                    }
                    catch {
                    }
                    if (esLongitud) {
                        _acciones.Add(Resources.Strings.sF() + ParameterName + Resources.Strings.sf() + ParameterName + Resources.Strings.sG());
                    }
                }
                else {
                    _acciones.Add(Resources.Strings.sg() + ParameterName + Resources.Strings.sH());
                }
            }
            else {
                // Elements already carrying a parameter of this name are recorded before creation
                // and listed by family afterwards.
                var conParametro = cand.Where(cd => HasParameter(cd.f)).Select(cd => cd.f).ToList();
                if (_settings.ShowLabels) {
                    try {
                        // Creation failures are recorded as an action line rather than thrown, and
                        // the loop still runs.
                        CreateSharedParameter(cats);
                        // Regenerate is called so the new binding is visible on the instances
                        // before parameters are looked up.
                        _doc.Regenerate();
                    }
                    catch (Exception ex) {
                        _acciones.Add(Resources.Strings.sh() + ex.Message + Resources.Strings.sI());
                    }
                    if (conParametro.Count > 0) {
                        var familias = conParametro.Select(GetFamilyName).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                        _acciones.Add(Resources.Strings.si() + conParametro.Count + Resources.Strings.sJ() + ParameterName + Resources.Strings.sj() + string.Join(Resources.Strings.dr(), familias));
                    }
                }
                else {
                    _acciones.Add(Resources.Strings.sE() + ParameterName + Resources.Strings.sK());
                }
            }
            // Each element that completes this body ends in exactly one outcome: written, kept, no
            // code, no target, or in _sinParametro. BuildReport's total relies on that.
            foreach (var (accesorioAis, esCodo) in cand) {
                var (familia, tipo) = GetFamilyAndType(accesorioAis);
                var prefRef = Resources.Strings.sk() + GetIdValue(accesorioAis) + Resources.Strings.Jy() + familia + Resources.Strings.Jy() + tipo;
                var avisos = new List<string>();
                string objetivo = ResolveTarget(accesorioAis, esCodo, avisos, out var donde);
                if (objetivo == null!) {
                    _sinArbol.Add(prefRef + Resources.Strings.sL() + donde);
                    continue;
                }
                var diametros = GetRoundDiameters(accesorioAis);
                if (diametros.Count == 0) {
                    _sinParametro.Add(prefRef + Resources.Strings.sl());
                    continue;
                }
                // A target of SC() sizes by the smallest connector, and every other target by the
                // largest. Diameters of 50 and 32 give 32 for SC() and 50 otherwise.
                double criterio = objetivo == Resources.Strings.SC() ? diametros.Min() : diametros.Max();
                var avisosDim = new List<string>();
                string codigo = FindCode(accesorioAis, out var texDonde, out var texCat, avisosDim);
                if (codigo == null!) {
                    _sinPendiente.Add(prefRef + Resources.Strings.sM() + HeadLossSettings.MaterialLabels[objetivo] + Resources.Strings.sm() + (avisosDim.Count > 0 ? string.Join(Resources.Strings.dr(), avisosDim.Select(a => Resources.Strings.RB() + a + Resources.Strings.RB())) : Resources.Strings.sN()));
                    continue;
                }
                string texCbd = texDonde + Resources.Strings.jo() + sentido[codigo];
                string texOrigen = Resources.Strings.RB() + texCat + Resources.Strings.sn() + sentido[codigo] + Resources.Strings.eF() + texDonde + Resources.Strings.dt();
                // Both tallies are counted before the table lookup, so they include elements that
                // later fail on the row or the parameter.
                _origenesPlu[texOrigen] = (_origenesPlu.TryGetValue(texOrigen, out var nOr) ? nOr : 0) + 1;
                _asignaciones[texCbd] = (_asignaciones.TryGetValue(texCbd, out var nAs) ? nAs : 0) + 1;
                // When UnitSystem equals sO(), the column series is chosen per code. Otherwise one
                // fixed group name from settings is used.
                var surtido = _settings.UnitSystem == Resources.Strings.sO() ? codigo : _settings.UnitSystem;
                // This call is not guarded. A group missing from the settings maps throws and ends
                // the whole analysis.
                var pos = FindColumnIndex(criterio, surtido, avisos);
                var filaPlu = _settings.GetValues(objetivo, codigo);
                string objDistinto = codigo;
                // When the code has no row for this target, the SN() row is used instead, and the
                // element is warned about and marked with a different key text.
                if (filaPlu == null) {
                    filaPlu = _settings.GetValues(objetivo, Resources.Strings.SN());
                    objDistinto = Resources.Strings.SN();
                    avisos.Add(Resources.Strings.so());
                }
                if (filaPlu == null || !filaPlu[pos].HasValue) {
                    _sinParametro.Add(prefRef + Resources.Strings.sP() + HeadLossSettings.MaterialLabels[objetivo] + Resources.Strings.es() + HeadLossSettings.ColumnNames[pos]);
                    continue;
                }
                double instancia = filaPlu[pos].Value;
                // Only parameters on the instance are written. A parameter of that name found just
                // on the type is reported separately, because it would apply to the whole type.
                var pars = accesorioAis.GetParameters(ParameterName);
                if (pars == null || pars.Count == 0) {
                    var tipoEl = _doc.GetElement(accesorioAis.GetTypeId());
                    if (tipoEl != null && tipoEl.LookupParameter(ParameterName) != null) {
                        _sinParametro.Add(prefRef + Resources.Strings.sp() + ParameterName + Resources.Strings.sQ());
                    }
                    else {
                        _sinParametro.Add(prefRef + Resources.Strings.sq() + ParameterName + Resources.Strings.RB());
                    }
                    continue;
                }
                if (pars.Count > 1) {
                    avisos.Add(pars.Count + Resources.Strings.sR());
                }
                var resultados = new List<(string estado, string tratamiento)>();
                foreach (var par in pars) {
                    try {
                        // ShowSummary is passed as the overwrite switch, so with it off, existing
                        // non-empty values are kept.
                        resultados.Add(WriteValue(par, instancia, _settings.ShowSummary));
                    }
                    catch (Exception x2) {
                        resultados.Add((Resources.Strings.sr(), Resources.Strings.IK() + x2.Message));
                    }
                }
                // One successful write counts the element as written. Only when every parameter
                // kept its value is it counted as kept. Any other mix is reported with each
                // treatment.
                if (resultados.Any(r => r.estado == Resources.Strings.sC())) {
                    string texDesv = HeadLossSettings.MaterialLabels[objetivo] + Resources.Strings.es() + HeadLossSettings.ColumnNames[pos] + Resources.Strings.sS() + sentido[codigo] + Resources.Strings.ss();
                    if (objDistinto != codigo) {
                        texDesv += Resources.Strings.sT();
                    }
                    // The first value written under a key is stored, and later elements only raise
                    // the count.
                    var (nDesv, pctDesv) = _desviaciones.TryGetValue(texDesv, out var d) ? d : (0, instancia);
                    _desviaciones[texDesv] = (nDesv + 1, pctDesv);
                    _escritos++;
                    if (resultados.Any(r => r.estado == Resources.Strings.sC() && r.tratamiento == Resources.Strings.RJ())) {
                        avisos.Add(Resources.Strings.st());
                    }
                    // Warnings are reported only for elements that were written. Warnings gathered
                    // for elements that fail later are dropped.
                    if (avisos.Count > 0) {
                        _avisosPlu.Add(prefRef + Resources.Strings.sM() + HeadLossSettings.MaterialLabels[objetivo] + Resources.Strings.jo() + FormatNumber(instancia, 2) + Resources.Strings.sU() + string.Join(Resources.Strings.KG(), avisos));
                    }
                }
                else if (resultados.All(r => r.estado == Resources.Strings.sB())) {
                    _conMismo++;
                }
                else {
                    _sinParametro.Add(prefRef + Resources.Strings.sM() + string.Join(Resources.Strings.KG(), resultados.Select(r => r.tratamiento)));
                }
            }
            try {
                // Adds a note when the document's length display unit is not metres. Failures to
                // read the units are ignored.
                var unidadLongitud = _doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                if (unidadLongitud != UnitTypeId.Meters) {
                    _acciones.Add(Resources.Strings.su() + UnitUtils.GetTypeCatalogStringForUnit(unidadLongitud) + Resources.Strings.sV());
                }
            }
            catch {
            }
            return BuildReport();
        }

        /// <summary>
        /// Assembles the report lines in order: header with settings, actions, totals, assignments,
        /// origins, values per key, then the four detail sections, which appear only when
        /// non-empty. The lines are joined with Kc().
        /// </summary>
        private string BuildReport() {
            var sb = new List<string>();
            sb.Add(Resources.Strings.sv());
            sb.Add(Resources.Strings.sW() + ParameterName + Resources.Strings.sw() + _settings.DecimalPlaces + Resources.Strings.sX() + (_settings.UnitSystem == Resources.Strings.sO() ? Resources.Strings.sx() : _settings.UnitSystem) + Resources.Strings.sY() + (_settings.ShowSummary ? Resources.Strings.JD() : Resources.Strings.Jc()) + Resources.Strings.sy() + (_settings.UseAlternateFactor ? Resources.Strings.JD() : Resources.Strings.Jc()));
            int diferencias = _settings.CountDifferences();
            // The header also shows the CountDifferences result, the number of groupings and the
            // data file path.
            sb.Add(Resources.Strings.sZ() + (diferencias == 0 ? Resources.Strings.Ta() : Resources.Strings.sz() + diferencias + Resources.Strings.TA()) + Resources.Strings.TB() + _settings.Groupings.Count + Resources.Strings.Tb() + HeadLossSettings.GetDataFilePath());
            sb.AddRange(_acciones);
            sb.Add(Resources.Strings.q());
            // Because each processed element lands in one outcome, this total equals the number of
            // non-nested instances handled in the loop.
            int total = _escritos + _sinArbol.Count + _sinParametro.Count + _conMismo + _sinPendiente.Count;
            sb.Add(Resources.Strings.TC() + total + Resources.Strings.Tc() + _sinSubelemento + Resources.Strings.dt());
            sb.Add(Resources.Strings.TD() + _escritos + Resources.Strings.Td() + _conMismo + Resources.Strings.TE() + _sinPendiente.Count + Resources.Strings.Te() + _sinArbol.Count + Resources.Strings.TF() + _sinParametro.Count);
            sb.Add(Resources.Strings.q());
            sb.Add(Resources.Strings.Tf());
            foreach (var kvp in _asignaciones) sb.Add(Resources.Strings.Eu() + kvp.Key + Resources.Strings.eg() + kvp.Value);
            if (_origenesPlu.Count > 0) {
                sb.Add(Resources.Strings.TG());
                foreach (var kvp in _origenesPlu) sb.Add(Resources.Strings.Eu() + kvp.Key + Resources.Strings.eg() + kvp.Value);
            }
            sb.Add(Resources.Strings.q());
            sb.Add(Resources.Strings.Tg());
            foreach (var acDif in _desviaciones) sb.Add(Resources.Strings.Eu() + acDif.Key + Resources.Strings.eg() + acDif.Value.n + Resources.Strings.TH() + FormatNumber(acDif.Value.pct, 2) + Resources.Strings.EI());
            AppendSection(Resources.Strings.Th(), _avisosPlu, ref sb);
            AppendSection(Resources.Strings.TI(), _sinPendiente, ref sb);
            AppendSection(Resources.Strings.Ti(), _sinParametro, ref sb);
            AppendSection(Resources.Strings.TJ(), _sinArbol, ref sb);
            sb.Add(Resources.Strings.q());
            sb.Add(Resources.Strings.Tj());
            return string.Join(Resources.Strings.Kc(), sb);
        }

        /// <summary>
        /// One-line version of the report's outcome counts, built from the same counters.
        /// </summary>
        public string Summary => Resources.Strings.TD() + _escritos + Resources.Strings.TK() + _conMismo + Resources.Strings.Tk() + _sinPendiente.Count + Resources.Strings.Te() + _sinArbol.Count + Resources.Strings.TF() + _sinParametro.Count;

        /// <summary>
        /// Returns the smallest position among whole-token matches from palabras and first
        /// substring occurrences from fragmentos, or null when nothing matches. For "tubo pvc 20"
        /// with palabras containing "pvc", the result is 5.
        /// </summary>
        private static int? FindFirstIndex(List<string> palabras, List<string> fragmentos, List<(string valor, int indice)> tokens, string normalizado) {
            var candidatos = new List<int>();
            foreach (var (valor, indice) in tokens) {
                if (palabras.Contains(valor)) {
                    candidatos.Add(indice);
                }
            }
            foreach (var texto in fragmentos) {
                int pos = normalizado.IndexOf(texto, StringComparison.Ordinal);
                if (pos >= 0) {
                    candidatos.Add(pos);
                }
            }
            return candidatos.Count > 0 ? candidatos.Min() : null;
        }

        private string GetFamilyName(FamilyInstance instancia) {
            return GetFamilyAndType(instancia).familia;
        }

        /// <summary>
        /// Adds nothing for an empty list. Otherwise it adds a blank line, the title with the
        /// count, and each line prefixed with Eu().
        /// </summary>
        private static void AppendSection(string titulo, List<string> lineas, ref List<string> informe) {
            if (lineas.Count == 0) {
                return;
            }
            informe.Add(Resources.Strings.q());
            informe.Add(titulo + Resources.Strings.eF() + lineas.Count + Resources.Strings.Qq());
            informe.AddRange(lineas.Select(r => Resources.Strings.Eu() + r));
        }
    }
}
