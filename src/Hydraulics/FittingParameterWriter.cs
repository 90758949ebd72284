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
        private static readonly Guid DefaultParameterGuid = HashedGuid(DefaultParameterName);
        private const string DefaultParameterName = "ALVARIX_NUMERO";
        private const string SharedParametersFileName = "ALVARIX_SharedParams.txt";
        // Description, type comments, manufacturer and comments, in that order.
        private static readonly BuiltInParameter[] IdentityParameters = { (BuiltInParameter)(-1010105), (BuiltInParameter)(-1010103), (BuiltInParameter)(-1010108), (BuiltInParameter)(-1010106) };

        private readonly Document _doc;
        private readonly Application _app;
        private readonly HeadLossSettings _settings;
        private readonly List<string> _acciones = new();

        private int _escritos;
        private int _conMismo;
        private int _sinSubelemento;

        /// <summary>
        /// The key is the report line. The value holds how many elements were written under that
        /// key and the value written for the first of them.
        /// </summary>
        private readonly SortedDictionary<string, (int n, double pct)> _desviaciones = new(StringComparer.Ordinal);
        private readonly List<string> _sinArbol = new();
        private readonly List<string> _sinParametro = new();
        private readonly List<string> _avisosPlu = new();
        private readonly List<string> _sinPendiente = new();
        /// <summary>
        /// Ordinal sorted dictionaries keep report lines in the same order on every run, whatever
        /// order the elements arrive in.
        /// </summary>
        private readonly SortedDictionary<string, int> _asignaciones = new(StringComparer.Ordinal);
        private readonly SortedDictionary<string, int> _origenesPlu = new(StringComparer.Ordinal);

        // A tee (tê, te, tee) as a whole word, so that "te" inside another word does not count.
        private static readonly Regex RxCodo45 = new Regex(@"\b(te|tee)\b");
        private static readonly Regex RxCurva45um = new Regex(@"(?<!\d)45(?!\d)");
        private static readonly Regex RxCurva90um = new Regex(@"(?<!\d)90(?!\d)");
        private static readonly Regex RxEscritura = new Regex("[a-z0-9]+");

        private string ParameterName => _settings.ReferenceName;

        public int MismatchCount => _escritos;

        public FittingParameterWriter(Document doc, HeadLossSettings settings) {
            LicenseScope.ValidateEnvironment();
            LicenseManager.EnsureLicensed();
            // This check runs only when primary keys are present. The active license must then be
            // verified, be no more than 60 seconds past its expiry, and match this machine's
            // fingerprint after trimming and lower-casing; otherwise construction throws before
            // any field is set.
            if (KeyStore.HasPrimaryKeys) {
                var hP = LicenseManager.GetActiveLicense();
                if (hP == null || !hP.GetIsVerified() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() > hP.GetExpiresAtUnix() + 60 || !string.Equals(hP.GetHardwareId(), (HardwareFingerprint.GetFingerprint() ?? Resources.Strings.q()).Trim().ToLowerInvariant(), StringComparison.Ordinal)) { throw new LicenseException(Resources.Strings.II()); }
            }
            _doc = doc ?? throw new ArgumentNullException(Resources.Strings.QE());
            _app = doc.Application;
            // A null settings object falls back to the defaults, so later code never has to test
            // _settings for null.
            _settings = settings ?? HeadLossSettings.CreateDefaults();
        }

        public static string NormalizeKey(string s) {
            // Null or empty input returns Strings.q() without touching the regex.
            if (string.IsNullOrEmpty(s)) return Resources.Strings.q();
            // FormKD splits accented letters into a base letter plus combining marks. Dropping the
            // NonSpacingMark characters then leaves the bare letter, so "é" becomes "e" and
            // accented and plain spellings compare equal.
            var descompuesto = s.Normalize(NormalizationForm.FormKD);
            var sb = new StringBuilder();
            foreach (var c in descompuesto) {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return Regex.Replace(sb.ToString().ToLowerInvariant(), Resources.Strings.rs(), Resources.Strings.es()).Trim();
        }

        private static string FormatNumber(double aa, int ab = 2) {
            var ac = aa.ToString(Resources.Strings.rT() + ab, CultureInfo.InvariantCulture);
            // Trailing zeros are trimmed only when the text contains F(). Output without it keeps
            // its zeros, so a whole number is never shortened.
            if (ac.Contains(Resources.Strings.F())) {
                ac = ac.TrimEnd('0').TrimEnd('.');
            }
            return ac.Replace(Resources.Strings.F(), Resources.Strings.LY());
        }

        private static long GetIdValue(Element aa) {
            return aa.Id.Value;
        }

        private (string familia, string tipo) GetFamilyAndType(Element aa) {
            try {
                if (_doc.GetElement(aa.GetTypeId()) is ElementType ab) {
                    // The type name is read in its own try, so a failure there still keeps the
                    // family name instead of blanking both fields.
                    string ac = Resources.Strings.q();
                    try {
                        ac = ab.Name;
                    }
                    catch {
                    }
                    return (ab.FamilyName ?? Resources.Strings.q(), ac ?? Resources.Strings.q());
                }
            }
            catch {
            }
            // Any failure, or a type that is not an ElementType, yields both fields as
            // Strings.q(). Callers never receive null.
            return (Resources.Strings.q(), Resources.Strings.q());
        }

        private static ConnectorManager? GetConnectorManager(Element aa) {
            try {
                if (aa is Pipe linea) {
                    return linea.ConnectorManager;
                }
                if (aa is FamilyInstance fi) {
                    return fi.MEPModel?.ConnectorManager;
                }
            }
            catch {
            }
            // Elements that are neither a Pipe nor a FamilyInstance, or whose MEPModel is null,
            // have no connectors here.
            return null;
        }

        private static List<double> GetRoundDiameters(Element aa) {
            var ab = new List<double>();
            try {
                var ac = GetConnectorManager(aa);
                if (ac == null) {
                    return ab;
                }
                foreach (Connector ad in ac.Connectors) {
                    try {
                        // Sólo conectores circulares.
                        if (ad.Shape == ConnectorProfileType.Round) {
                            // Revit stores lengths in feet. Radius × 2 × 304.8 is the diameter in
                            // millimetres, rounded to 0.1: a 0.082 ft radius gives 49.987 and is
                            // stored as 50.0. One entry is added per round connector, so
                            // duplicates are kept.
                            ab.Add(Math.Round(ad.Radius * 2.0 * 304.8, 1));
                        }
                    }
                    catch {
                    }
                }
            }
            catch {
            }
            // The list may be empty when there is no connector manager or no round connector. The
            // caller treats that as "no diameter".
            return ab;
        }

        /// <summary>
        /// Ángulo real de la pieza en grados: prueba los parámetros de ángulo del elemento y normaliza de radianes a grados si procede; null si no hay parámetro válido.
        /// </summary>
        private static double? GetAngleDegrees(Element aa) {
            // The parameters are tried in this order and the first value in range wins. A later
            // name is consulted only when an earlier one is missing, not a double, or out of
            // range.
            foreach (string nombreAng in new[] { Resources.Strings.rt(), Resources.Strings.rU(), Resources.Strings.ru(), Resources.Strings.rV() }) {
                try {
                    var pa = aa.LookupParameter(nombreAng);
                    if (pa != null && pa.HasValue && pa.StorageType == StorageType.Double) {
                        double val = pa.AsDouble();
                        bool enRadianes;
                        // If the data type cannot be read, the value is assumed to be in radians,
                        // the internal unit for angles. For example, 0.7854 becomes 45.0°.
                        try { enRadianes = pa.Definition.GetDataType() == SpecTypeId.Angle; }
                        catch { enRadianes = true; }
                        double grados = enRadianes ? val * 180.0 / Math.PI : val;
                        // Values at or below 0.5° and at or above 181° are rejected, so an unset
                        // or zero angle falls through to the next parameter or to null.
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
        private static string GetPartType(FamilyInstance aa) {
            try {
                object? mep = aa.MEPModel;
                // The property is read by reflection, so any MEPModel type that exposes it works.
                // A missing property just drops to the family parameter below.
                var pt = mep?.GetType().GetProperty(Resources.Strings.rv())?.GetValue(mep, null);
                if (pt != null) {
                    return pt.ToString()!;
                }
            }
            catch {
            }
            try {
                var pa = aa.Symbol?.Family?.get_Parameter((BuiltInParameter)(-1114206));
                if (pa != null && pa.HasValue && pa.StorageType == StorageType.Integer) {
                    return ((PartType)pa.AsInteger()).ToString();
                }
            }
            catch {
            }
            // Strings.q() is returned when neither source gives a part type.
            return Resources.Strings.q();
        }

        /// <summary>
        /// Reglas de texto sobre el nombre normalizado. Devuelve el código de objetivo o null.
        /// </summary>
        private static string MatchTargetByText(string aa) {
            // The checks run in this order and the first hit wins. A name containing tokens from
            // several groups gets the earliest group's code.
            if (aa.Contains(Resources.Strings.rW()) || aa.Contains(Resources.Strings.rw())) {
                return Resources.Strings.rX();
            }
            if (RxCodo45.IsMatch(aa) || aa.Contains(Resources.Strings.rx())) {
                return Resources.Strings.rY();
            }
            if (aa.Contains(Resources.Strings.ry()) || aa.Contains(Resources.Strings.rZ()) || aa.Contains(Resources.Strings.rz()) || aa.Contains(Resources.Strings.SA())) {
                return Resources.Strings.Sa();
            }
            if (aa.Contains(Resources.Strings.SB()) || aa.Contains(Resources.Strings.Sb())) {
                return Resources.Strings.SC();
            }
            if (aa.Contains(Resources.Strings.Sc()) || aa.Contains(Resources.Strings.SD()) || aa.Contains(Resources.Strings.Sd())) {
                return Resources.Strings.SE();
            }
            return null;
        }

        private string MatchTargetByRules(string aa) {
            foreach (KeyValuePair<string[], string> regla in _settings.Groupings) {
                // Groupings are tried in their stored order and the first rule whose tokens all
                // occur wins. A rule with an empty token array matches every name, because All is
                // true on an empty sequence.
                if (regla.Key.All(t => aa.Contains(t))) {
                    return regla.Value;
                }
            }
            return null!;
        }

        private static string BuildElbowCode(Element aa, string ab, List<string> ac) {
            // The prefix depends on the same rz() token that MatchTargetByText uses for elbows.
            string code = ab.Contains(Resources.Strings.rz()) ? Resources.Strings.SF() : Resources.Strings.Se();
            double? grados = GetAngleDegrees(aa);
            double angulo;
            if (grados.HasValue) {
                angulo = grados.Value;
            }
            else if (RxCurva45um.IsMatch(ab)) {
                angulo = 45;
            }
            else if (RxCurva90um.IsMatch(ab)) {
                angulo = 90;
            }
            else {
                // With no angle at all, 90 is assumed and a warning is recorded.
                angulo = 90;
                ac.Add(Resources.Strings.Sf());
            }
            // The angle snaps to the nearest tabulated bend: 67.5 or less gives 45, anything above
            // gives 90. A deviation over 3° is only warned about. For example, 60° becomes 45 with
            // a warning, and 88° becomes 90 silently.
            int cuanto = angulo <= 67.5 ? 45 : 90;
            if (Math.Abs(angulo - cuanto) > 3) {
                ac.Add(Resources.Strings.SG() + FormatNumber(angulo, 1) + Resources.Strings.Sg() + cuanto + Resources.Strings.SH());
            }
            return code + Resources.Strings.S() + cuanto;
        }

        private string ResolveTarget(FamilyInstance aa, bool ab, List<string> ac, out string ad) {
            ad = null!;
            var (ae, af) = GetFamilyAndType(aa);
            string ag = NormalizeKey(ae + Resources.Strings.es() + af);
            string ah = null!;
            string ai = Resources.Strings.q();
            // Fittings try the part type first, then the text rules, then the configured
            // groupings. Accessories reverse the last two and have no part type, so for them ai
            // stays Strings.q().
            if (ab) {
                ai = GetPartType(aa);
                if (ai == Resources.Strings.Sh()) {
                    ah = Resources.Strings.Sa();
                }
                else if (ai == Resources.Strings.SI() || ai == Resources.Strings.Si() || ai == Resources.Strings.SJ()) {
                    ah = Resources.Strings.rY();
                    // The other two part types are mapped to the same code but flagged in the
                    // warnings.
                    if (ai != Resources.Strings.SI()) {
                        ac.Add(ai + Resources.Strings.Sj());
                    }
                }
                else if (ai == Resources.Strings.SK() || ai == Resources.Strings.Sk()) {
                    ah = Resources.Strings.rX();
                }
                else if (ai == Resources.Strings.SL()) {
                    ah = Resources.Strings.SE();
                }
                else if (ai == Resources.Strings.Sl()) {
                    ah = Resources.Strings.SC();
                }
                if (ah == null!) {
                    ah = MatchTargetByText(ag);
                }
                if (ah == null!) {
                    ah = MatchTargetByRules(ag);
                }
            }
            else {
                ah = MatchTargetByRules(ag);
                if (ah == null!) {
                    ah = MatchTargetByText(ag);
                }
            }
            if (ah == null!) {
                // ad is set only on failure. The part type is appended when one was read.
                ad = Resources.Strings.SM() + (ai.Length > 0 ? Resources.Strings.Sm() + ai + Resources.Strings.dt() : Resources.Strings.q());
                return null!;
            }
            if (ah == Resources.Strings.Sa()) {
                // Elbows get their final code only here, because it needs the angle and the
                // normalized name.
                ah = BuildElbowCode(aa, ag, ac);
            }
            return ah;
        }

        private string ClassifyText(string aa) {
            string fed = NormalizeKey(aa);
            if (fed.Length == 0) {
                return null!;
            }
            // The tokens keep their positions, so FindFirstIndex can compare where each group
            // first appears.
            var t = RxEscritura.Matches(fed).Cast<Match>().Select(m => (m.Value, m.Index)).ToList();
            int? pri = FindFirstIndex(_settings.PrimaryCodes, _settings.SecondaryCodes, t, fed);
            int? seg = FindFirstIndex(_settings.TertiaryCodes, _settings.QuaternaryCodes, t, fed);
            // Null means neither group appeared in the text. When both appear, the one found
            // earlier in the text wins. On equal positions SN() wins, because pri < seg is false.
            if (!pri.HasValue && !seg.HasValue) return null!;
            if (!seg.HasValue) return Resources.Strings.Kn();
            if (!pri.HasValue) return Resources.Strings.SN();
            return pri < seg ? Resources.Strings.Kn() : Resources.Strings.SN();
        }

        private string GetMaterialName(ElementId aa) {
            try {
                // A null or invalid id, a non-material element, or any exception yields null.
                if (aa == null || aa == ElementId.InvalidElementId) {
                    return null!;
                }
                if (_doc.GetElement(aa) is Material ab) {
                    return ab.Name;
                }
            }
            catch {
            }
            return null!;
        }

        /// <summary>
        /// The order of this list matters, because FindCode stops at the first value that
        /// classifies. For each element, the identity parameters come first, then parameters whose
        /// name carries the SP() token, then other material-valued parameters. The instance is
        /// handled before its type. Geometry materials come last.
        /// </summary>
        private List<(string donde, string valor)> GetOwnCandidates(Element aa) {
            var ab = new List<(string donde, string valor)>();
            // El tipo cuenta igual que la instancia: muchas familias sólo rellenan estos datos en el tipo.
            var ac = new List<(string prefijo, Element candidato)> { (Resources.Strings.Sn(), aa) };
            try {
                var ad = _doc.GetElement(aa.GetTypeId());
                if (ad != null) {
                    ac.Add((Resources.Strings.SO(), ad));
                }
            }
            catch {
            }
            foreach (var (af, ag) in ac) {
                foreach (BuiltInParameter ak in IdentityParameters) {
                    try {
                        var al = ag.get_Parameter(ak);
                        if (al == null) {
                            continue;
                        }
                        // Material-valued parameters are resolved to the material name. Other
                        // parameters use the stored string, falling back to the display string.
                        string ba = al.StorageType != StorageType.ElementId ? al.AsString() ?? al.AsValueString() : GetMaterialName(al.AsElementId());
                        if (!string.IsNullOrEmpty(ba)) {
                            ab.Add((Resources.Strings.So() + af + Resources.Strings.eg() + al.Definition.Name, ba));
                        }
                    }
                    catch {
                    }
                }
                var resto = new List<(string donde, string valor)>();
                try {
                    foreach (Parameter pa in ag.Parameters) {
                        try {
                            string nombre = pa.Definition.Name;
                            bool esAis = NormalizeKey(nombre).Contains(Resources.Strings.SP());
                            if (pa.StorageType == StorageType.ElementId) {
                                string valId = GetMaterialName(pa.AsElementId());
                                if (!string.IsNullOrEmpty(valId)) {
                                    (esAis ? ab : resto).Add((Resources.Strings.So() + af + Resources.Strings.eg() + nombre, valId));
                                }
                            }
                            else if (pa.StorageType == StorageType.String && esAis) {
                                string ss = pa.AsString();
                                if (!string.IsNullOrWhiteSpace(ss)) {
                                    ab.Add((Resources.Strings.So() + af + Resources.Strings.eg() + nombre, ss));
                                }
                            }
                        }
                        catch {
                        }
                    }
                }
                catch {
                }
                // The remaining material parameters of this element are appended after its
                // prioritized ones. They still come before anything from the type element.
                ab.AddRange(resto);
            }
            try {
                foreach (ElementId mid in aa.GetMaterialIds(false)) {
                    string mn = GetMaterialName(mid);
                    if (!string.IsNullOrEmpty(mn)) {
                        ab.Add((Resources.Strings.Sp(), mn));
                    }
                }
            }
            catch {
            }
            return ab;
        }

        private static List<Element> GetConnectedElements(Element aa) {
            var ab = new List<Element>();
            try {
                var ac = GetConnectorManager(aa);
                if (ac == null) {
                    return ab;
                }
                foreach (Connector fi in ac.Connectors) {
                    try {
                        foreach (Connector su in fi.AllRefs) {
                            Element ah = su.Owner;
                            // The same neighbour can appear once per shared connector. The caller
                            // removes duplicates through its visited set.
                            if (ah != null && ah.Id != aa.Id && ah is Pipe or FamilyInstance) {
                                ab.Add(ah);
                            }
                        }
                    }
                    catch {
                    }
                }
            }
            catch {
            }
            return ab;
        }

        /// <summary>
        /// This walks outward through connectors, one ring per step, for at most
        /// _settings.DecimalPlaces rings. A value of 0 returns an empty list.
        /// </summary>
        private List<(string donde, string valor)> GetNeighbourCandidates(Element aa) {
            var ab = new List<(string donde, string valor)>();
            var ac = new HashSet<long> { GetIdValue(aa) };
            var ad = new List<Element> { aa };
            for (int i = 0; i < _settings.DecimalPlaces; i++) {
                var af = new List<Element>();
                foreach (Element az in ad) {
                    foreach (Element ai in GetConnectedElements(az)) {
                        // The visited set starts with the element itself, so it and any element
                        // already seen are never read again.
                        if (ac.Add(GetIdValue(ai))) {
                            if (ai is Pipe aj) {
                                Segment? ak = null;
                                try {
                                    ak = aj.PipeSegment;
                                }
                                catch {
                                }
                                if (ak == null) {
                                    try {
                                        // The segment is read from a parameter when the
                                        // PipeSegment property is null or throws.
                                        ak = _doc.GetElement(((Element)aj).get_Parameter((BuiltInParameter)(-1140277))?.AsElementId() ?? ElementId.InvalidElementId) as Segment;
                                    }
                                    catch {
                                        ak = null;
                                    }
                                }
                                if (ak != null) {
                                    string al = GetMaterialName(ak.MaterialId);
                                    if (!string.IsNullOrEmpty(al)) {
                                        ab.Add((Resources.Strings.SQ() + GetIdValue(ai) + Resources.Strings.Sq(), al));
                                    }
                                }
                                try {
                                    var an = ((Element)aj).get_Parameter((BuiltInParameter)(-1140202));
                                    string? ao = an?.AsValueString() ?? an?.AsString();
                                    if (!string.IsNullOrEmpty(ao)) {
                                        ab.Add((Resources.Strings.SQ() + GetIdValue(ai) + Resources.Strings.SR(), ao));
                                    }
                                }
                                catch {
                                }
                                // Pipes contribute their material and the other value but are not
                                // expanded further. The walk continues only through fittings and
                                // accessories.
                                continue;
                            }
                            af.Add(ai);
                        }
                    }
                }
                // The walk stops at the first ring that produced any value. Nearer pipes always
                // take precedence over farther ones.
                if (ab.Count > 0) {
                    break;
                }
                ad = af;
            }
            return ab;
        }

        private string FindCode(Element aa, out string ab, out string ac, List<string> ad) {
            ab = Resources.Strings.q();
            ac = Resources.Strings.q();
            var fuentes = new (string prefijo, Func<Element, List<(string donde, string valor)>> fuente)[] { (Resources.Strings.Sr(), GetOwnCandidates), (Resources.Strings.SS(), GetNeighbourCandidates) };
            // The element's own values are tried before its neighbours', and the first value that
            // classifies decides the code and its source. Values that do not classify are
            // collected once each in ad for the report.
            foreach (var (prefijo, fuente) in fuentes) {
                foreach (var (donde, valor) in fuente(aa)) {
                    string tgt = ClassifyText(valor);
                    if (tgt != null) { ab = prefijo; ac = valor; return tgt; }
                    if (!ad.Contains(valor)) ad.Add(valor);
                }
            }
            return null!;
        }

        private int FindColumnIndex(double aa, string ab, List<string> ac) {
            // Out-of-range diameters are only warned about; a column is still chosen. The group ab
            // must be a key in BaseValues, LimitValues and SeriesByGroup, or the indexer throws
            // KeyNotFoundException.
            if (aa < _settings.BaseValues[ab]) {
                ac.Add(Resources.Strings.Ss() + FormatNumber(aa, 1) + Resources.Strings.ST());
            }
            if (aa > _settings.LimitValues[ab]) {
                ac.Add(Resources.Strings.Ss() + FormatNumber(aa, 1) + Resources.Strings.St());
            }
            var ad = _settings.SeriesByGroup[ab];
            // This picks the first series entry the value does not exceed. With series 20, 25, 32,
            // a diameter of 24 gives index 1, and 40 falls through to the last column.
            for (int ae = 0; ae < ad.Length; ae++) {
                if (aa <= ad[ae]) {
                    return ae;
                }
            }
            return HeadLossSettings.ColumnNames.Length - 1;
        }

        private List<FamilyInstance> CollectInstances(BuiltInCategory aa) {
            // With UseAlternateFactor and an active view, only elements visible in that view are
            // collected. Otherwise the whole document is used.
            var collector = _settings.UseAlternateFactor && _doc.ActiveView != null ? new FilteredElementCollector(_doc, _doc.ActiveView.Id) : new FilteredElementCollector(_doc);
            return collector.OfCategory(aa).WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();
        }

        private bool HasParameter(Element aa) {
            if (aa.LookupParameter(ParameterName) != null) return true;
            var et = _doc.GetElement(aa.GetTypeId());
            // A parameter on the type counts as present too.
            return et != null && et.LookupParameter(ParameterName) != null;
        }

        private (Definition? definicion, Binding? enlace) FindBinding() {
            DefinitionBindingMapIterator iterador = _doc.ParameterBindings.ForwardIterator();
            iterador.Reset();
            while (iterador.MoveNext()) {
                // The first binding whose definition name equals ParameterName is taken.
                if (iterador.Key != null && iterador.Key.Name == ParameterName) {
                    return (iterador.Key, (Binding)iterador.Current);
                }
            }
            return (null, null);
        }

        private bool InsertBinding(Definition aa, Binding ab, bool ac) {
            BindingMap ad = _doc.ParameterBindings;
            try {
                // The grouped overload is tried first. If it throws, the same insert is repeated
                // without a group. An exception from that second call propagates.
                return ac ? ad.ReInsert(aa, ab, GroupTypeId.AnalysisResults) : ad.Insert(aa, ab, GroupTypeId.AnalysisResults);
            }
            catch {
            }
            return ac ? ad.ReInsert(aa, ab) : ad.Insert(aa, ab);
        }

        private Guid GetParameterGuid() {
            // The default name keeps its fixed GUID. Any other name gets an MD5 hash of the prefix
            // plus the name, and its 16 bytes make a GUID that is the same on every run. Repeated
            // runs therefore find the existing definition instead of creating a new one.
            if (ParameterName == Resources.Strings.Ih()) {
                return DefaultParameterGuid;
            }
            return HashedGuid(ParameterName);
        }

        private static Guid HashedGuid(string name) {
            using var md5 = System.Security.Cryptography.MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Resources.Strings.SU() + name)));
        }

        private bool CreateSharedParameter(List<Category> aa) {
            string df = _app.SharedParametersFilename ?? Resources.Strings.q();
            string sp = df;
            // When no shared parameter file is set or the file is missing, a file in the temp
            // folder is used, created if absent. The application setting is switched only for this
            // method.
            if (sp.Length == 0 || !File.Exists(sp)) {
                sp = Path.Combine(Path.GetTempPath(), Resources.Strings.Su());
                if (!File.Exists(sp)) {
                    File.WriteAllText(sp, Resources.Strings.q());
                }
            }
            try {
                if (sp != df) {
                    _app.SharedParametersFilename = sp;
                }
                DefinitionFile? deff = _app.OpenSharedParameterFile();
                if (deff == null) {
                    throw new InvalidOperationException(Resources.Strings.SV() + sp);
                }
                Guid guid = GetParameterGuid();
                Definition defn = null!;
                // Definitions are matched by GUID, not name, across all groups.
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
                    // This looks for the first group, from Sw() and then SX() plus 2, 3 and so on,
                    // that either does not exist or lacks a definition with this name. A new
                    // definition never collides with a same-named one.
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
                    ExternalDefinitionCreationOptions opc = new(ParameterName, SpecTypeId.Number) {
                        GUID = guid,
                        Description = Resources.Strings.Sx(),
                        UserModifiable = true
                    };
                    defn = grupo.Definitions.Create(opc);
                    _acciones.Add(Resources.Strings.SY() + sGrupo + Resources.Strings.Sy() + guid + Resources.Strings.Lt());
                }
                CategorySet cats = _app.Create.NewCategorySet();
                foreach (Category cat in aa) {
                    if (cat != null) {
                        cats.Insert(cat);
                    }
                }
                // Both categories get a single instance binding. Null categories are skipped. The
                // return value is the result of the insert.
                bool reinsert = InsertBinding(defn, _app.Create.NewInstanceBinding(cats), false);
                _acciones.Add(Resources.Strings.qh() + sp);
                _acciones.Add(Resources.Strings.SZ() + (reinsert ? Resources.Strings.FN() : Resources.Strings.Sz()));
                return reinsert;
            }
            finally {
                // The user's shared parameter file setting is restored even when creation fails. A
                // failed restore is ignored.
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
        private static object? ReadValue(Parameter aa) {
            try {
                if (!aa.HasValue) {
                    return null;
                }
                switch (aa.StorageType) {
                    case StorageType.Double:
                        return aa.AsDouble();
                    case StorageType.String: {
                            string? st = aa.AsString();
                            // An empty string reads as null.
                            return string.IsNullOrEmpty(st) ? (object)null! : st;
                        }
                    case StorageType.Integer:
                        return aa.AsInteger();
                }
            }
            catch {
            }
            // ElementId and other storage types, missing values, and read errors all give null.
            return null; // ElementId u otro tipo
        }

        private static bool IsEmptyValue(object? aa) {
            if (aa == null) {
                return true;
            }
            // A numeric zero counts as empty, so zeros are overwritten even when overwriting is
            // off.
            if (aa is double ad && ad == 0) {
                return true;
            }
            if (aa is int an && an == 0) {
                return true;
            }
            return aa is string bs && bs.Length == 0;
        }

        private static bool IsLengthParameter(Parameter aa) {
            try {
                return aa.Definition.GetDataType() == SpecTypeId.Length;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Escribe el valor en el parámetro devolviendo (resultado, motivo). En los parámetros de longitud el valor se interpreta en metros.
        /// </summary>
        private static (string resultado, string motivo) WriteValue(Parameter aa, double ab, bool ac) {
            // Read-only is checked first. Then, unless ac allows overwriting, an existing
            // non-empty value is left alone.
            if (aa.IsReadOnly) {
                return (Resources.Strings.sA(), Resources.Strings.sa());
            }
            if (!ac && !IsEmptyValue(ReadValue(aa))) {
                return (Resources.Strings.sB(), Resources.Strings.sb());
            }
            switch (aa.StorageType) {
                case StorageType.Double:
                    // For length parameters ab is taken as metres and converted to feet: 0.5 is
                    // stored as about 1.6404.
                    aa.Set(IsLengthParameter(aa) ? UnitUtils.ConvertToInternalUnits(ab, UnitTypeId.Meters) : ab);
                    return (Resources.Strings.sC(), Resources.Strings.q());
                case StorageType.String:
                    aa.Set(ab.ToString(Resources.Strings.sc(), CultureInfo.InvariantCulture));
                    // RJ() marks a write as text. AnalyzeFittings turns that into a per-element
                    // warning.
                    return (Resources.Strings.sC(), Resources.Strings.RJ());
                default:
                    // Any other storage type returns without writing. The caller then counts the
                    // element as not written.
                    return (Resources.Strings.SO(), Resources.Strings.sD());
            }
        }

        public string AnalyzeFittings() {
            var sentido = new Dictionary<string, string> { { Resources.Strings.Kn(), Resources.Strings.Kn() }, { Resources.Strings.SN(), Resources.Strings.ml() } };
            var codoAis = CollectInstances(BuiltInCategory.OST_PipeFitting);
            var accAis = CollectInstances(BuiltInCategory.OST_PipeAccessory);
            int totalAis = codoAis.Count + accAis.Count;
            // Nested components, those with a SuperComponent, are dropped. Only their count is
            // kept for the report, taken from the totals before filtering.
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
                if (enlace is InstanceBinding enlaceInstancia) {
                    // An existing instance binding is extended only with the categories it lacks,
                    // then reinserted. A binding of another kind is only reported.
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
                // This is computed before the parameter is created, so it lists elements whose
                // families already carry a parameter with this name.
                var conParametro = cand.Where(cd => HasParameter(cd.f)).Select(cd => cd.f).ToList();
                if (_settings.ShowLabels) {
                    try {
                        CreateSharedParameter(cats);
                        // Regeneration makes the new binding visible to GetParameters in the loop
                        // below.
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
            // Each candidate ends in exactly one outcome: written, unchanged, no code, no target,
            // or not written. The report total therefore equals the number of non-nested
            // candidates.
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
                // The SC() target is tabulated by its smallest connector, and every other target
                // by its largest.
                double criterio = objetivo == Resources.Strings.SC() ? diametros.Min() : diametros.Max();
                var avisosDim = new List<string>();
                string codigo = FindCode(accesorioAis, out var texDonde, out var texCat, avisosDim);
                if (codigo == null!) {
                    _sinPendiente.Add(prefRef + Resources.Strings.sM() + HeadLossSettings.MaterialLabels[objetivo] + Resources.Strings.sm() + (avisosDim.Count > 0 ? string.Join(Resources.Strings.dr(), avisosDim.Select(a => Resources.Strings.RB() + a + Resources.Strings.RB())) : Resources.Strings.sN()));
                    continue;
                }
                string texCbd = texDonde + Resources.Strings.jo() + sentido[codigo];
                string texOrigen = Resources.Strings.RB() + texCat + Resources.Strings.sn() + sentido[codigo] + Resources.Strings.eF() + texDonde + Resources.Strings.dt();
                // These counts are taken before the column lookup and the write, so they include
                // elements that are skipped further down.
                _origenesPlu[texOrigen] = (_origenesPlu.TryGetValue(texOrigen, out var nOr) ? nOr : 0) + 1;
                _asignaciones[texCbd] = (_asignaciones.TryGetValue(texCbd, out var nAs) ? nAs : 0) + 1;
                // When UnitSystem equals sO(), the series follows the code found for the element.
                // Otherwise the configured value picks the series for every element.
                var surtido = _settings.UnitSystem == Resources.Strings.sO() ? codigo : _settings.UnitSystem;
                var pos = FindColumnIndex(criterio, surtido, avisos);
                var filaPlu = _settings.GetValues(objetivo, codigo);
                string objDistinto = codigo;
                // A missing row for the found code falls back to the SN() row. This is warned
                // about and marked in the report key.
                if (filaPlu == null) {
                    filaPlu = _settings.GetValues(objetivo, Resources.Strings.SN());
                    objDistinto = Resources.Strings.SN();
                    avisos.Add(Resources.Strings.so());
                }
                // Indexing by pos requires the row to have at least as many entries as the columns
                // FindColumnIndex can return.
                if (filaPlu == null || !filaPlu[pos].HasValue) {
                    _sinParametro.Add(prefRef + Resources.Strings.sP() + HeadLossSettings.MaterialLabels[objetivo] + Resources.Strings.es() + HeadLossSettings.ColumnNames[pos]);
                    continue;
                }
                double instancia = filaPlu[pos].Value;
                var pars = accesorioAis.GetParameters(ParameterName);
                if (pars == null || pars.Count == 0) {
                    var tipoEl = _doc.GetElement(accesorioAis.GetTypeId());
                    if (tipoEl != null && tipoEl.LookupParameter(ParameterName) != null) {
                        // The parameter exists only on the type, so it is reported instead of
                        // written. Only instance parameters are written here.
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
                        // Every parameter with the name is written. An exception on one is
                        // recorded and does not stop the others.
                        resultados.Add(WriteValue(par, instancia, _settings.ShowSummary));
                    }
                    catch (Exception x2) {
                        resultados.Add((Resources.Strings.sr(), Resources.Strings.IK() + x2.Message));
                    }
                }
                // One successful write is enough to count the element as written. It counts as
                // unchanged only when every parameter kept its existing value.
                if (resultados.Any(r => r.estado == Resources.Strings.sC())) {
                    string texDesv = HeadLossSettings.MaterialLabels[objetivo] + Resources.Strings.es() + HeadLossSettings.ColumnNames[pos] + Resources.Strings.sS() + sentido[codigo] + Resources.Strings.ss();
                    if (objDistinto != codigo) {
                        texDesv += Resources.Strings.sT();
                    }
                    // An existing entry keeps the value stored first. Later elements with the same
                    // key only raise the count.
                    var (nDesv, pctDesv) = _desviaciones.TryGetValue(texDesv, out var d) ? d : (0, instancia);
                    _desviaciones[texDesv] = (nDesv + 1, pctDesv);
                    _escritos++;
                    if (resultados.Any(r => r.estado == Resources.Strings.sC() && r.tratamiento == Resources.Strings.RJ())) {
                        avisos.Add(Resources.Strings.st());
                    }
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
                var long191 = _doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                // A warning is added when the project's length unit is not metres. The write
                // itself does not depend on this.
                if (long191 != UnitTypeId.Meters) {
                    _acciones.Add(Resources.Strings.su() + UnitUtils.GetTypeCatalogStringForUnit(long191) + Resources.Strings.sV());
                }
            }
            catch {
            }
            return BuildReport();
        }

        private string BuildReport() {
            var sb = new List<string>();
            sb.Add(Resources.Strings.sv());
            sb.Add(Resources.Strings.sW() + ParameterName + Resources.Strings.sw() + _settings.DecimalPlaces + Resources.Strings.sX() + (_settings.UnitSystem == Resources.Strings.sO() ? Resources.Strings.sx() : _settings.UnitSystem) + Resources.Strings.sY() + (_settings.ShowSummary ? Resources.Strings.JD() : Resources.Strings.Jc()) + Resources.Strings.sy() + (_settings.UseAlternateFactor ? Resources.Strings.JD() : Resources.Strings.Jc()));
            int diferencias = _settings.CountDifferences();
            sb.Add(Resources.Strings.sZ() + (diferencias == 0 ? Resources.Strings.Ta() : Resources.Strings.sz() + diferencias + Resources.Strings.TA()) + Resources.Strings.TB() + _settings.Groupings.Count + Resources.Strings.Tb() + HeadLossSettings.GetDataFilePath());
            sb.AddRange(_acciones);
            sb.Add(Resources.Strings.q());
            // Nested components are not part of this sum. They are shown separately.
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

        public string Summary => Resources.Strings.TD() + _escritos + Resources.Strings.TK() + _conMismo + Resources.Strings.Tk() + _sinPendiente.Count + Resources.Strings.Te() + _sinArbol.Count + Resources.Strings.TF() + _sinParametro.Count;

        private static int? FindFirstIndex(List<string> aa, List<string> ab, List<(string valor, int indice)> ac, string ae) {
            var candidatos = new List<int>();
            foreach (var (valor, indice) in ac) {
                // The first list must equal a whole token. The second list is matched as
                // substrings anywhere in the text. The smallest position from either list is
                // returned.
                if (aa.Contains(valor)) {
                    candidatos.Add(indice);
                }
            }
            foreach (var texto in ab) {
                int pos = ae.IndexOf(texto, StringComparison.Ordinal);
                if (pos >= 0) {
                    candidatos.Add(pos);
                }
            }
            // Null means nothing matched. The caller relies on this to tell the groups apart.
            return candidatos.Count > 0 ? candidatos.Min() : null;
        }

        private string GetFamilyName(FamilyInstance aa) {
            return GetFamilyAndType(aa).familia;
        }

        private static void AppendSection(string aa, List<string> ab, ref List<string> ac) {
            // Empty lists add no heading at all.
            if (ab.Count == 0) {
                return;
            }
            ac.Add(Resources.Strings.q());
            ac.Add(aa + Resources.Strings.eF() + ab.Count + Resources.Strings.Qq());
            ac.AddRange(ab.Select(r => Resources.Strings.Eu() + r));
        }
    }
}
