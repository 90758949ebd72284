/*
 * Builds or updates a Revit key schedule on the Generic Models category that lists checklist items
 * grouped and in order. The constructor checks the license and normalizes the item list. Build
 * then binds six shared parameters, taking definitions from a shared-parameter file when the
 * project lacks them, and creates or reuses the schedule. It adds and reorders the schedule's
 * fields, matches existing key rows to items, inserts rows for the items left over, writes group,
 * text and order values, and sets sorting levels and column widths. Build changes the document, so
 * it must run inside an open Revit transaction, and the row lists and warnings it gathers in
 * instance fields are what BuildReport, BuildSummary and the public accessors later read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Strings = Resources.Strings;

namespace Hydraulics
{
    /// Monta a tabela-chave do checklist hidráulico no projeto atual:
    /// parâmetros compartilhados, colunas, linhas dos itens, agrupamento,
    /// ordenação e larguras das colunas.
    internal sealed class ChecklistBuilder
    {
        public const string Title = "CHECKLIST HIDRÁULICO";
        public const string Subtitle = "ALVARIX Hidráulico — ALVARIX ENGENHARIA";
        public const string VersionBanner = "CHECKLIST HIDRÁULICO v1.2 · lista editável · nativo C# · 2026-10-07";

        /// Grupo de parâmetros compartilhados do checklist.
        private const string ParameterGroupName = "ALVARIX_Checklist";

        /// Arquivo .txt de parâmetros compartilhados.
        private const string SharedParametersFileName = "ALVARIX_Checklist_SharedParams.txt";

        /// Parâmetros extras de ordenação do checklist (ocultos nas tabelas).
        public const string GroupOrderLabel = "Ordem do grupo";
        public const string ItemOrderLabel = "Ordem do item";
        public const string ExtrasLabel = "Extras";

        private readonly Document _document;
        private readonly Autodesk.Revit.ApplicationServices.Application _application;
        /// <summary>
        /// Checklist items in input order after normalization; an item's index here drives its row
        /// slot in SyncRows, its item order value (index + 1) and its number in BuildSummary.
        /// </summary>
        private readonly List<(string Grupo, string Item)> _items;
        /// <summary>
        /// Distinct group names in first-appearance order, compared ordinally; a group's position
        /// here plus one becomes its group order value in SyncRows.
        /// </summary>
        private readonly List<string> _groups;
        /// <summary>
        /// Warnings and progress lines appended during Build; BuildSummary prints them at the end
        /// and GetMessages returns the same list.
        /// </summary>
        private readonly List<string> _log = new();
        /// <summary>
        /// Report lines for key rows inserted by SyncRows, each with the new key, the group and the
        /// truncated item text.
        /// </summary>
        private readonly List<string> _createdRows = new();
        /// <summary>
        /// Report lines for matched rows whose group or item text SyncRows rewrote.
        /// </summary>
        private readonly List<string> _updatedRows = new();
        /// <summary>
        /// Report lines for rows whose item text matched no checklist item; GetUnmatchedItems
        /// returns this list.
        /// </summary>
        private readonly List<string> _extraRows = new();

        public static string ToolLabel() {
            return Strings.Qd();
        }

        /// <summary>
        /// Pairs whose item text normalizes to an empty string are dropped, and an empty group
        /// becomes Strings.Qe(). Passing null for itens selects the default pairs, and if no pair
        /// survives the defaults are used too, with only their item text normalized. The license
        /// checks run before the document argument is checked, so a license failure is thrown even
        /// when document is null.
        /// </summary>
        public ChecklistBuilder(Document document, IEnumerable<(string Grupo, string Item)> itens = null)
        {
            // Environment and license checks run first; when primary keys are present, the active
            // license must also pass the explicit test below or a LicenseException is thrown.
            Calculator.LicenseScope.ValidateEnvironment();
            Calculator.LicenseManager.EnsureLicensed();
            if (Calculator.KeyStore.HasPrimaryKeys)
            {
                Calculator.License license = Calculator.LicenseManager.GetActiveLicense();
                // The license must exist, be verified, not be more than 60 seconds past its expiry
                // (expiry T is accepted through T + 60), and carry a hardware id equal to the
                // local fingerprint after trimming and lower-casing, compared ordinally. The
                // license's own value is not lower-cased, so a stored value with upper-case
                // letters never matches.
                bool valid = license != null
                             && license.GetIsVerified()
                             && DateTimeOffset.UtcNow.ToUnixTimeSeconds() <= license.GetExpiresAtUnix() + 60L
                             && string.Equals(license.GetHardwareId(),
                                 (Calculator.HardwareFingerprint.GetFingerprint() ?? Strings.q()).Trim().ToLowerInvariant(),
                                 StringComparison.Ordinal);
                if (!valid)
                    throw new Calculator.LicenseException(Strings.II());
            }

            _document = document ?? throw new ArgumentNullException(Strings.QE());
            _application = document.Application;
            _items = new List<(string, string)>();
            foreach ((string Grupo, string Item) item in itens ?? DefaultItems.Pairs)
            {
                string text = Normalize(item.Item);
                if (text.Length != 0)
                {
                    string group = Normalize(item.Grupo);
                    _items.Add((group.Length == 0 ? Strings.Qe() : group, text));
                }
            }
            // Sem itens válidos, usa a lista padrão
            if (_items.Count == 0)
            {
                foreach ((string Grupo, string Item) item in DefaultItems.Pairs)
                    _items.Add((item.Grupo, Normalize(item.Item)));
            }
            // Grupos na ordem de aparição
            _groups = _items.Select(item => item.Grupo).Distinct(StringComparer.Ordinal).ToList();
        }

        /// Itens finais da planilha, na ordem informada (entrada ou padrão).
        public IReadOnlyList<(string Grupo, string Item)> Parameters {
            get {
                return _items;
            }
        }

        /// Linhas da tabela que não correspondem a nenhum item do checklist.
        public IReadOnlyList<string> GetUnmatchedItems() {
            return _extraRows;
        }

        /// Avisos acumulados durante a execução.
        public IReadOnlyList<string> GetMessages() {
            return _log;
        }

        /// Resultado da execução (para diagnóstico).
        public sealed class ChecklistResult
        {
            public string ScheduleName;
            public int CreatedCount;
            public int UpdatedCount;
            public int RowCount;
            public int ItemCount;
            public int GroupCount;
            public bool IsNew;
            public ElementId ScheduleId;
            public string Summary;
        }

        /// <summary>
        /// Working copy of one existing or newly inserted key row during SyncRows, read once from
        /// the element's parameters before any value is written.
        /// </summary>
        private sealed class ScheduleRow
        {
            public Element Element;
            public string Group;
            /// <summary>
            /// Normalized value of the item-text parameter Strings.qM(); it is compared against
            /// item text, not used as a number.
            /// </summary>
            public string Order;
            /// <summary>
            /// Text before the first colon of Order, filled only when Order contains Strings.FR();
            /// only the third matching pass reads it.
            /// </summary>
            public string Tag;
            /// <summary>
            /// Key of the row as read by GetKey; SyncRows parses it as an integer to find the
            /// highest existing key.
            /// </summary>
            public string Position;
            /// <summary>
            /// Set once an item slot claims the row, so later passes and the unmatched-row scan
            /// skip it.
            /// </summary>
            public bool IsAssigned;
        }

        /// Cria ou atualiza a tabela do checklist no projeto atual.
        public ChecklistResult Build()
        {
            // ScheduleName starts as Strings.QF() and is overwritten with the schedule's actual
            // name once the schedule exists.
            ChecklistResult result = new()
            {
                ScheduleName = Strings.QF(),
                ItemCount = _items.Count,
                GroupCount = _groups.Count
            };

            // Categoria base da tabela-chave
            Category category = Category.GetCategory(_document, BuiltInCategory.OST_GenericModel);
            // A key schedule is created for a category, so without the Generic Models category
            // Build cannot go on.
            if (category == null)
                throw new InvalidOperationException(Strings.Qf());

            // 1) Parâmetros compartilhados desta categoria
            Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> mapa = EnsureParameters(category);

            // 2) Tabela-chave do checklist (cria se não existir)
            ViewSchedule schedule = FindSchedule(Strings.QF());
            // A missing schedule is created as a key schedule on the category and named
            // Strings.QF(); an existing one with that name must be a key schedule, otherwise Build
            // throws instead of changing it.
            if (schedule == null)
            {
                schedule = ViewSchedule.CreateKeySchedule(_document, category.Id);
                schedule.Name = Strings.QF();
                _log.Add(Strings.QG() + Strings.QF() + Strings.Qg() + category.Name + Strings.Lt());
            }
            else if (!IsKeySchedule(schedule))
                throw new InvalidOperationException(Strings.QH());
            else
                _log.Add(Strings.Qh());

            result.ScheduleName = schedule.Name;
            result.ScheduleId = schedule.Id;

            // Fields are added after EnsureParameters so the bindings in mapa already include the
            // checklist parameters the fields refer to.
            AddFields(schedule, mapa);

            // Regenerate is attempted so the reads that follow see the updated model; a failure
            // here is ignored and Build continues.
            try
            {
                _document.Regenerate();
            }
            catch
            {
            }

            (int Created, int Updated, int Rows) counts = SyncRows(schedule, mapa);
            int created = counts.Created;
            int updated = counts.Updated;

            // Agrupamento e ordenação
            ApplySorting(schedule);

            // Larguras e alinhamentos das colunas
            ApplyColumnWidths(schedule);

            // Reabre e conta
            ViewSchedule reopened = _document.GetElement(schedule.Id) as ViewSchedule;
            // The schedule is fetched again by id; if it no longer resolves to a ViewSchedule
            // named Strings.QF(), Build throws instead of reporting counts.
            if (reopened == null || reopened.Name != Strings.QF())
                throw new InvalidOperationException(Strings.QI());

            // Fewer rows than items, such as 20 items but 18 rows after InsertRows stopped early,
            // only adds a warning; the result is still returned.
            int rowCount = GetRows(reopened).Count;
            if (rowCount < _items.Count)
                _log.Add(Strings.Qi() + _items.Count + Strings.QJ() + rowCount + Strings.F());

            result.CreatedCount = created;
            result.UpdatedCount = updated;
            result.RowCount = rowCount;
            result.IsNew = true;
            // The report is built last because it reads the counts set just above and the row
            // lists SyncRows filled.
            result.Summary = BuildReport(result);
            return result;
        }

        /// <summary>
        /// Lays out the report: result counts and the unmatched-row count, one line per group with
        /// its item count, then the created, updated and unmatched row lists, each list section
        /// written only when it has entries.
        /// </summary>
        private string BuildReport(ChecklistResult result)
        {
            StringBuilder builder = new();
            builder.AppendLine();
            builder.AppendLine(Strings.Qj());
            builder.AppendLine();
            builder.AppendLine(Strings.QK() + result.ScheduleName);
            builder.AppendLine(Strings.Qk() + result.ItemCount + Strings.QL() + result.GroupCount + Strings.Ql());
            builder.AppendLine(Strings.QM() + result.CreatedCount);
            builder.AppendLine(Strings.Qm() + result.UpdatedCount);
            builder.AppendLine(Strings.QN() + _extraRows.Count);
            builder.AppendLine(Strings.Qn() + result.RowCount);
            builder.AppendLine(Strings.QO());
            builder.AppendLine();
            builder.AppendLine(Strings.Qo());
            foreach (string group in _groups)
            {
                // The count is an ordinal equality scan over all items; items in groups A, A, B
                // give A 2 and B 1.
                builder.AppendLine(Strings.Eu() + group + Strings.QP() + _items.Count(item => item.Grupo == group) + Strings.Qp());
            }

            if (_createdRows.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(Strings.QQ() + _createdRows.Count + Strings.Qq());
                foreach (string line in _createdRows)
                    builder.AppendLine(Strings.QR() + line);
            }
            if (_updatedRows.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(Strings.Qr() + _updatedRows.Count + Strings.Qq());
                foreach (string line in _updatedRows)
                    builder.AppendLine(Strings.QS() + line);
            }
            if (_extraRows.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(Strings.Qs() + _extraRows.Count + Strings.QT());
                foreach (string line in _extraRows)
                    builder.AppendLine(Strings.Qt() + line);
            }

            builder.AppendLine();
            builder.AppendLine(Strings.QU());
            builder.AppendLine(Strings.Qu());
            builder.AppendLine();
            return builder.ToString();
        }

        /// Texto-resumo do checklist com a lista numerada dos itens.
        public string BuildSummary(ChecklistResult result)
        {
            StringBuilder builder = new();
            builder.AppendLine(result.Summary.TrimEnd());
            builder.AppendLine();
            builder.AppendLine(Strings.QV());
            int number = 0;
            foreach (string group in _groups)
            {
                builder.AppendLine();
                builder.AppendLine(Strings.Qv() + group + Strings.QW());
                foreach ((string Grupo, string Item) item in _items.Where(entry => entry.Grupo == group))
                {
                    builder.AppendLine((++number).ToString(Strings.Fq()) + Strings.Qw() + item.Item);
                }
            }

            // Collected warnings are appended only when there are any.
            if (_log.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine(Strings.QX());
                foreach (string entrada in _log)
                    builder.AppendLine(entrada);
            }
            builder.AppendLine();
            return builder.ToString();
        }

        // =======================================================================
        // Parâmetros compartilhados
        // =======================================================================

        // Mapa nome → (definição, vínculo) dos parâmetros vinculados no projeto.
        private Dictionary<string, (Autodesk.Revit.DB.Definition Def, Autodesk.Revit.DB.ElementBinding Bind)> GetProjectBindings() {
            // Keys compare ordinally; if two bound definitions share a name, the later one in
            // iteration replaces the earlier. Entries that throw while read, lack a name or have a
            // binding that is not an ElementBinding are skipped.
            Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> bindings = new(StringComparer.Ordinal);

            // Reset places the iterator before the first entry, so the first MoveNext lands on it.
            DefinitionBindingMapIterator iterator = _document.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                try
                {
                    Autodesk.Revit.DB.Definition definition = iterator.Key;
                    Autodesk.Revit.DB.ElementBinding binding = iterator.Current as Autodesk.Revit.DB.ElementBinding;
                    if (definition != null && binding != null && !string.IsNullOrEmpty(definition.Name))
                        bindings[definition.Name] = (definition, binding);
                }
                catch
                {
                }
            }
            return bindings;
        }

        // Insere (ou re-insere) o vínculo, tentando primeiro sem grupo, depois com
        // o grupo obtido por reflexão e por fim pela sobrecarga sem grupo.
        private bool InsertBinding(Autodesk.Revit.DB.Definition definition, Autodesk.Revit.DB.ElementBinding binding, bool reinsert) {
            // Returns the BindingMap result of the first attempt that does not throw; only an
            // exception moves on to the next attempt, and a false result is returned as is.
            BindingMap map = _document.ParameterBindings;

            try
            {
                if (reinsert)
                    return map.ReInsert(definition, binding, new ForgeTypeId());
                return map.Insert(definition, binding, new ForgeTypeId());
            }
            catch
            {
            }

            try
            {
                // The group id comes from a public static GroupTypeId property named by
                // Strings.Qx(); when that property is missing or yields null, this attempt is
                // passed over without error.
                PropertyInfo property = typeof(GroupTypeId).GetProperty(Strings.Qx(), BindingFlags.Public | BindingFlags.Static);
                if (property != null)
                {
                    ForgeTypeId groupId = property.GetValue(null) as ForgeTypeId;
                    if (groupId != null)
                    {
                        if (reinsert)
                            return map.ReInsert(definition, binding, groupId);
                        return map.Insert(definition, binding, groupId);
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (reinsert)
                    return map.ReInsert(definition, binding);
                return map.Insert(definition, binding);
            }
            catch
            {
                // The last attempt repeats the groupless overload inside the catch, so a second
                // failure propagates to the caller.
                if (reinsert)
                    return map.ReInsert(definition, binding);
                return map.Insert(definition, binding);
            }
        }

        /// <summary>
        /// Returns the first existing file among three candidates near the executing assembly:
        /// folder/Strings.QY()/Strings.Qy(), folder/Strings.Qy(), then Strings.QY()/Strings.Qy()
        /// under the parent folder, or under the folder itself when it has no parent. When none
        /// exists, the generated content is written to the temp folder, replacing any file of that
        /// name, and that path is returned.
        /// </summary>
        private string GetSharedParametersFile() {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Strings.q();
            foreach (string candidate in new string[]
            {
                Path.Combine(folder, Strings.QY(), Strings.Qy()),
                Path.Combine(folder, Strings.Qy()),
                Path.Combine(Directory.GetParent(folder)?.FullName ?? folder, Strings.QY(), Strings.Qy())
            })
            {
                if (File.Exists(candidate))
                    return candidate;
            }

            string tempFile = Path.Combine(Path.GetTempPath(), Strings.Qy());
            File.WriteAllText(tempFile, BuildSharedParametersContent(), Encoding.UTF8);
            return tempFile;
        }

        /// <summary>
        /// Joins fourteen Strings values with Strings.Kc() as separator into the text written by
        /// GetSharedParametersFile; the values are used as given.
        /// </summary>
        private static string BuildSharedParametersContent() {
            return string.Join(Strings.Kc(), new string[]
            {
                Strings.QZ(),
                Strings.Qz(),
                Strings.qA(),
                Strings.qa(),
                Strings.qB(),
                Strings.qb(),
                Strings.qC(),
                Strings.qc(),
                Strings.qD(),
                Strings.qd(),
                Strings.qE(),
                Strings.qe(),
                Strings.qF(),
                Strings.q()
            });
        }

        /// <summary>
        /// Only the type marker Strings.qf() gives a Yes/No parameter; any other type string,
        /// including an unknown one, gives text.
        /// </summary>
        private ForgeTypeId GetSpecType(string tipo) {
            return tipo == Strings.qf() ? SpecTypeId.Boolean.YesNo : SpecTypeId.String.Text;
        }

        /// <summary>
        /// Returns an external definition for each requested spec, keyed by name: a definition
        /// already in the file with the same GUID is reused, otherwise one is created with the
        /// spec's fixed GUID. The application's shared-parameter file is switched to the chosen
        /// file only for this call and restored in finally, even when an exception leaves the call.
        /// </summary>
        private Dictionary<string, Autodesk.Revit.DB.ExternalDefinition> CreateExternalDefinitions(IEnumerable<(string Nome, string Tipo, Guid Guid)> faltando) {
            string originalFile = _application.SharedParametersFilename ?? Strings.q();
            string file = originalFile;
            bool usingFallback = false;

            // With no shared-parameter file set, or a path that does not exist, the file from
            // GetSharedParametersFile is used instead.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                file = GetSharedParametersFile();
                usingFallback = true;
            }

            Dictionary<string, Autodesk.Revit.DB.ExternalDefinition> definitions = new(StringComparer.Ordinal);
            try
            {
                // OpenSharedParameterFile reads whatever file the application points to, so the
                // path has to be set before it is called.
                if (usingFallback || !string.Equals(file, originalFile, StringComparison.OrdinalIgnoreCase))
                    _application.SharedParametersFilename = file;

                DefinitionFile definitionFile = _application.OpenSharedParameterFile();
                if (definitionFile == null)
                    throw new InvalidOperationException(Strings.qG() + file);

                // Existentes no arquivo, por GUID
                Dictionary<string, Autodesk.Revit.DB.ExternalDefinition> byGuid =
                    new(StringComparer.OrdinalIgnoreCase);
                // GUID strings compare case-insensitively; a GUID found in several groups keeps
                // the last definition seen.
                foreach (Autodesk.Revit.DB.DefinitionGroup group in definitionFile.Groups)
                foreach (Autodesk.Revit.DB.Definition definition in group.Definitions)
                {
                    if (definition is Autodesk.Revit.DB.ExternalDefinition external)
                        byGuid[external.GUID.ToString()] = external;
                }

                // Cria os que faltam no arquivo
                foreach ((string Nome, string Tipo, Guid Guid) spec in faltando)
                {
                    if (!byGuid.TryGetValue(spec.Guid.ToString(), out Autodesk.Revit.DB.ExternalDefinition existente))
                    {
                        // Grupo de destino (cria; se já tiver um parâmetro com esse nome, tenta o próximo)
                        string groupName = Strings.Y();
                        // The search starts at group Strings.Y() and tries Strings.qg() + 2, + 3
                        // and so on after it; if Strings.Y() already holds a definition with this
                        // name, the new one goes into Strings.qg() + 2 when that group is missing
                        // or free of the name.
                        int index = 1;
                        Autodesk.Revit.DB.DefinitionGroup destino;
                        while (true)
                        {
                            destino = definitionFile.Groups[groupName];
                            if (destino == null)
                            {
                                destino = definitionFile.Groups.Create(groupName);
                                break;
                            }
                            if (destino.Definitions[spec.Nome] == null)
                                break;
                            index++;
                            groupName = Strings.qg() + index;
                        }

                        ExternalDefinitionCreationOptions options = new(spec.Nome, GetSpecType(spec.Tipo));
                        // The fixed GUID from ParameterSpecs lets later runs find this definition
                        // in byGuid and lets GetParameterId find it through
                        // SharedParameterElement.Lookup.
                        options.GUID = spec.Guid;
                        // UserModifiable and Visible are set best-effort; a failure on either
                        // keeps the default and creation goes on.
                        try
                        {
                            options.UserModifiable = true;
                        }
                        catch
                        {
                        }
                        try
                        {
                            options.Visible = true;
                        }
                        catch
                        {
                        }
                        // A null or non-external result aborts the call, and the finally block
                        // still restores the user's file.
                        existente = destino.Definitions.Create(options) as Autodesk.Revit.DB.ExternalDefinition;
                        if (existente == null)
                            throw new InvalidOperationException(Strings.qH() + spec.Nome);
                    }
                    definitions[spec.Nome] = existente;
                }

                _log.Add(Strings.qh() + file);
            }
            finally
            {
                // Restore errors are ignored, so an exception already leaving the try block is the
                // one the caller sees.
                if (usingFallback || !string.Equals(file, originalFile, StringComparison.OrdinalIgnoreCase))
                {
                    // Restaura o arquivo de parâmetros compartilhados do usuário.
                    try
                    {
                        _application.SharedParametersFilename = originalFile;
                    }
                    catch
                    {
                    }
                }
            }
            return definitions;
        }

        /// <summary>
        /// Returns a freshly read binding map so callers see the bindings inserted or re-inserted
        /// here.
        /// </summary>
        private Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> EnsureParameters(Category category) {
            // Parâmetros que já existem no projeto (mesmo nome) recebem a categoria no
            // vínculo existente; os demais são criados no arquivo de parâmetros compartilhados.
            Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> compartilhados = GetProjectBindings();
            // A spec counts as present by name alone; a project parameter with the same name but a
            // different GUID is reused, not replaced.
            List<(string Nome, string Tipo, Guid Guid)> a_criar = ParameterSpecs
                .Where(spec => !compartilhados.ContainsKey(spec.Nome))
                .ToList();

            Dictionary<string, Autodesk.Revit.DB.ExternalDefinition> externalDefs =
                a_criar.Count > 0
                    ? CreateExternalDefinitions(a_criar)
                    : new Dictionary<string, Autodesk.Revit.DB.ExternalDefinition>();

            // Each spec goes through exactly one branch below, because CreateExternalDefinitions
            // returns a definition for every name it was given or throws.
            foreach ((string Nome, string Tipo, Guid Guid) spec in ParameterSpecs)
            {
                if (externalDefs.TryGetValue(spec.Nome, out Autodesk.Revit.DB.ExternalDefinition ext))
                {
                    // New parameters are bound as instance parameters to the schedule's category
                    // only.
                    CategorySet set = _application.Create.NewCategorySet();
                    set.Insert(category);
                    InstanceBinding bind = _application.Create.NewInstanceBinding(set);
                    bool inserted = InsertBinding(ext, bind, false);
                    _log.Add(Strings.qI() + spec.Nome + Strings.qi() + (inserted ? Strings.qj() : Strings.qJ()) + Strings.F());
                }
                else
                {
                    // já existe com esse nome → adiciona a categoria ao vínculo existente
                    (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding) mapa = compartilhados[spec.Nome];
                    try
                    {
                        // An existing binding gains the category only when it lacks it and is then
                        // re-inserted so the change applies; failures are logged and the remaining
                        // specs continue.
                        if (!mapa.Item2.Categories.Contains(category))
                        {
                            mapa.Item2.Categories.Insert(category);
                            InsertBinding(mapa.Item1, mapa.Item2, true);
                            _log.Add(Strings.qI() + spec.Nome + Strings.qK());
                        }
                        else
                            _log.Add(Strings.qI() + spec.Nome + Strings.qk());
                    }
                    catch (Exception ex)
                    {
                        _log.Add(Strings.qI() + spec.Nome + Strings.qL() + ex.Message + Strings.Lt());
                    }
                }
            }

            return GetProjectBindings();
        }

        /// <summary>
        /// Resolves a checklist parameter's element id, first from the project binding's
        /// InternalDefinition and then from the SharedParameterElement with the spec's fixed GUID;
        /// null means neither gave an id.
        /// </summary>
        private ElementId GetParameterId(string name, Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> mapa) {
            if (mapa.TryGetValue(name, out (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding) entry) &&
                entry.Item1 is Autodesk.Revit.DB.InternalDefinition internalDefinition)
            {
                ElementId id = internalDefinition.Id;
                if (id != null && id != ElementId.InvalidElementId)
                    return id;
            }

            foreach ((string Nome, string Tipo, Guid Guid) spec in ParameterSpecs)
            {
                if (spec.Nome != name)
                    continue;

                SharedParameterElement element = SharedParameterElement.Lookup(_document, spec.Guid);
                if (element != null)
                    return element.Id;
            }

            return null;
        }

        // =======================================================================
        // Tabela do checklist
        // =======================================================================

        private ViewSchedule FindSchedule(string name) {
            // Returns the first non-template schedule whose name matches exactly; schedules that
            // throw while read are skipped.
            foreach (ViewSchedule schedule in new FilteredElementCollector(_document).OfClass(typeof(ViewSchedule)).Cast<
                         ViewSchedule>())
            {
                try
                {
                    if (schedule.Name == name && !schedule.IsTemplate)
                        return schedule;
                }
                catch
                {
                }
            }
            return null;
        }

        private static bool IsKeySchedule(ViewSchedule schedule) {
            // When Definition.IsKeySchedule cannot be read, a non-empty key-schedule parameter
            // name is taken as proof; false when both reads fail.
            try
            {
                return schedule.Definition.IsKeySchedule;
            }
            catch
            {
                try
                {
                    return !string.IsNullOrEmpty(schedule.KeyScheduleParameterName);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Null or an unreadable value gives -1. AddFields stores these ints and field-name strings
        /// in the same object-keyed collections, and a boxed int never equals a string, so the two
        /// kinds of key never collide.
        /// </summary>
        private static int ToInt(ElementId id) {
            if (id == null)
                return -1;
            try
            {
                return (int)id.Value;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Makes the six checklist parameters schedule columns, then moves them after all other
        /// columns. Fields are indexed by parameter id and by name because either may identify a
        /// field, and each read is guarded so one failing field does not stop the scan.
        /// </summary>
        private void AddFields(ViewSchedule schedule, Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> mapa) {
            ScheduleDefinition definition = schedule.Definition;
            // A later field with the same id or name replaces an earlier one; a field whose
            // ParameterId read throws is skipped, name included.
            Dictionary<object, SchedulableField> schedulable = new();
            foreach (SchedulableField field in definition.GetSchedulableFields())
            {
                try
                {
                    schedulable[ToInt(field.ParameterId)] = field;
                    try
                    {
                        schedulable[field.GetName(_document)] = field;
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }

            // Records what the schedule already shows by name, heading and parameter id, so a
            // column is not added twice.
            HashSet<object> present = new();
            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                ScheduleField field = definition.GetField(i);
                try
                {
                    present.Add(field.GetName());
                }
                catch
                {
                }
                try
                {
                    if (!string.IsNullOrEmpty(field.ColumnHeading))
                        present.Add(field.ColumnHeading);
                }
                catch
                {
                }
                try
                {
                    present.Add(ToInt(field.ParameterId));
                }
                catch
                {
                }
            }
            List<ScheduleFieldId> fieldIds = new();

            foreach (string text in new string[]
                     {
                         Strings.ql(),
                         Strings.qM(),
                         Strings.qm(),
                         Strings.qN(),
                         Strings.qn(),
                         Strings.qO()
                     })
            {
                // The id match is preferred; the name lookup covers parameters whose id is
                // unresolved or not schedulable by id.
                ElementId parameterId = GetParameterId(text, mapa);
                SchedulableField schedulableField = null;
                if (parameterId != null && schedulable.TryGetValue(ToInt(parameterId), out SchedulableField value))
                    schedulableField = value;
                else if (schedulable.TryGetValue(text, out SchedulableField value2))
                    schedulableField = value2;

                // A parameter the schedule cannot offer is skipped with a warning and takes no
                // part in the reordering.
                if (schedulableField == null)
                {
                    _log.Add(Strings.qo() + text + Strings.qP());
                    continue;
                }
                // For a column already present, its field id is kept so the reordering still
                // places it, and no second copy is added.
                if (present.Contains(text) || parameterId != null && present.Contains(ToInt(parameterId)))
                {
                    for (int a = 0; a < definition.GetFieldCount(); a++)
                    {
                        ScheduleField scheduleField = definition.GetField(a);
                        bool flag = false;
                        try
                        {
                            if (scheduleField.GetName() == text || scheduleField.ColumnHeading == text)
                                flag = true;
                        }
                        catch
                        {
                        }
                        try
                        {
                            if (parameterId != null && ToInt(scheduleField.ParameterId) == ToInt(parameterId))
                                flag = true;
                        }
                        catch
                        {
                        }
                        if (flag)
                        {
                            fieldIds.Add(scheduleField.FieldId);
                            break;
                        }
                    }
                    _log.Add(Strings.qo() + text + Strings.qp());
                    continue;
                }
                try
                {
                    // A new column gets the parameter name as heading, which is also how FindField
                    // and ApplyColumnWidths recognize it later.
                    ScheduleField scheduleField2 = definition.AddField(schedulableField);
                    try
                    {
                        scheduleField2.ColumnHeading = text;
                    }
                    catch
                    {
                    }
                    fieldIds.Add(scheduleField2.FieldId);
                    _log.Add(Strings.qo() + text + Strings.qQ());
                }
                catch (Exception ex)
                {
                    _log.Add(Strings.qo() + text + Strings.qq() + ex.Message + Strings.Lt());
                }
            }

            try
            {
                // Campos do checklist vão para o fim, na ordem definida acima.
                IList<ScheduleFieldId> currentOrder = definition.GetFieldOrder();
                // Checklist fields are recognized by parameter id or by one of the six names and
                // kept out of the leading part of the order.
                HashSet<int> checklistIds = new();
                foreach ((string Nome, string Tipo, Guid Guid) spec in ParameterSpecs)
                {
                    ElementId id = GetParameterId(spec.Nome, mapa);
                    if (id != null)
                        checklistIds.Add(ToInt(id));
                }

                List<ScheduleFieldId> others = new();
                foreach (ScheduleFieldId fieldId in currentOrder)
                {
                    ScheduleField field = definition.GetField(fieldId);
                    try
                    {
                        if (checklistIds.Contains(ToInt(field.ParameterId)))
                            continue;
                    }
                    catch
                    {
                    }
                    try
                    {
                        string name = field.GetName();
                        if (name == Strings.ql() || name == Strings.qM() || name == Strings.qm() ||
                            name == Strings.qN() || name == Strings.qn() || name == Strings.qO())
                            continue;
                    }
                    catch
                    {
                    }
                    others.Add(fieldId);
                }

                // Order is non-checklist fields, then checklist fields in the six-name order, then
                // any current field not yet placed; current [K, c3, c1] with fieldIds [c1, c3]
                // becomes [K, c1, c3].
                List<ScheduleFieldId> order = new();
                order.AddRange(others);
                order.AddRange(fieldIds.Where(id => id != null));
                foreach (ScheduleFieldId fieldId in currentOrder)
                {
                    if (!order.Contains(fieldId))
                        order.Add(fieldId);
                }
                if (order.Count > 0)
                    definition.SetFieldOrder(order);
            }
            catch (Exception ex)
            {
                _log.Add(Strings.qR() + ex.Message);
            }
        }

        /// <summary>
        /// Null or empty input gives Strings.q(). Otherwise three Strings values are each replaced
        /// by Strings.es(), Strings.Eu() is replaced by Strings.es() repeatedly until it no longer
        /// occurs, and the result is trimmed. Caller items and the row values read in SyncRows pass
        /// through here, so both sides of each comparison have the same form.
        /// </summary>
        private static string Normalize(string value) {
            if (string.IsNullOrEmpty(value))
                return Strings.q();
            string text = value.Replace(Strings.Kc(), Strings.es()).Replace(Strings.Lz(), Strings.es()).Replace(Strings.LZ(), Strings.es());
            while (text.Contains(Strings.Eu()))
                text = text.Replace(Strings.Eu(), Strings.es());
            return text.Trim();
        }

        /// <summary>
        /// Revit internal length is feet; the fallback divides by 304.8 millimetres per foot, so
        /// 420 mm becomes about 1.378.
        /// </summary>
        private static double MillimetersToInternal(double millimeters) {
            try
            {
                return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
            }
            catch
            {
                return millimeters / 304.8;
            }
        }

        /// <summary>
        /// Uses the field name, falling back to the column heading and then Strings.q() when the
        /// name is empty or unreadable.
        /// </summary>
        private static string GetFieldName(ScheduleField field) {
            try
            {
                string name = field.GetName();
                if (!string.IsNullOrEmpty(name))
                    return name;
            }
            catch
            {
            }

            try
            {
                return field.ColumnHeading ?? Strings.q();
            }
            catch
            {
                return Strings.q();
            }
        }

        /// <summary>
        /// For each field, the first ColumnWidths entry whose key equals the field name or occurs
        /// inside it supplies a width in millimetres; fields without a match keep their width. Grid
        /// and sheet widths are set in separate guards so one failing does not block the other.
        /// </summary>
        private void ApplyColumnWidths(ViewSchedule schedule) {
            ScheduleDefinition definition = schedule.Definition;
            List<string> applied = new();

            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                ScheduleField field = definition.GetField(i);
                string name = GetFieldName(field);

                double? width = null;
                foreach (KeyValuePair<string, double> value in ColumnWidths)
                {
                    // Entries are tried in the dictionary's enumeration order and the first hit
                    // wins, so a longer name containing a key also gets that key's width.
                    if (name == value.Key ||
                        !string.IsNullOrEmpty(name) && name.IndexOf(value.Key, StringComparison.Ordinal) >= 0)
                    {
                        width = value.Value;
                        break;
                    }
                }

                if (width.HasValue)
                {
                    try
                    {
                        double widthInInternalUnits = MillimetersToInternal(width.Value);
                        try
                        {
                            field.GridColumnWidth = widthInInternalUnits;
                        }
                        catch (Exception exception)
                        {
                            _log.Add(Strings.qr() + name + Strings.qS() + exception.Message);
                        }
                        try
                        {
                            field.SheetColumnWidth = widthInInternalUnits;
                        }
                        catch (Exception exception2)
                        {
                            _log.Add(Strings.qs() + name + Strings.qS() + exception2.Message);
                        }
                        try
                        {
                            // Alignment changes only on fields that got a width: Strings.qM() and
                            // Strings.qN() columns left, the Strings.qm() column centred.
                            if (name == Strings.qM() || name == Strings.qN())
                                field.HorizontalAlignment = ScheduleHorizontalAlignment.Left;
                            else if (name == Strings.qm())
                                field.HorizontalAlignment = ScheduleHorizontalAlignment.Center;
                        }
                        catch
                        {
                        }
                        // Each applied width is stored as name plus value, and the list is logged
                        // once after the loop.
                        applied.Add(name + Strings.kC() + width.Value.ToString(Strings.i()) + Strings.ly());
                    }
                    catch (Exception ex)
                    {
                        _log.Add(Strings.qT() + name + Strings.qS() + ex.Message);
                    }
                }
            }

            if (applied.Count > 0)
                _log.Add(Strings.qt() + string.Join(Strings.dr(), applied));
        }

        /// <summary>
        /// Collecting with the schedule's id returns the elements the schedule shows, which for a
        /// key schedule are its key rows.
        /// </summary>
        private List<Autodesk.Revit.DB.Element> GetRows(ViewSchedule schedule) {
            return new FilteredElementCollector(_document, schedule.Id).ToElements().Cast<Autodesk.Revit.DB.Element>().ToList();
        }

        /// Localiza o parâmetro pelo nome, pelo elemento do parâmetro compartilhado
        /// ou pelo GUID definido no checklist.
        private Autodesk.Revit.DB.Parameter FindParameter(Autodesk.Revit.DB.Element element, string name, Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> mapa) {
            // Returns null when the name, shared-parameter element and GUID lookups all fail.
            Autodesk.Revit.DB.Parameter parameter = element.LookupParameter(name);
            if (parameter != null)
                return parameter;

            ElementId id = GetParameterId(name, mapa);
            if (id != null)
            {
                try
                {
                    if (_document.GetElement(id) is SharedParameterElement parameterElement)
                    {
                        parameter = element.get_Parameter(parameterElement.GetDefinition());
                        if (parameter != null)
                            return parameter;
                    }
                }
                catch
                {
                }
            }

            foreach ((string Nome, string Tipo, Guid Guid) spec in ParameterSpecs)
            {
                if (spec.Nome != name)
                    continue;
                try
                {
                    parameter = element.get_Parameter(spec.Guid);
                    if (parameter != null)
                        return parameter;
                }
                catch
                {
                }
            }

            return null;
        }

        /// Lê a chave da linha da tabela-chave.
        private static string GetKey(Autodesk.Revit.DB.Element element) {
            // Reads the built-in key name parameter; only when it is absent or its read throws are
            // parameters named Strings.qU() then Strings.qu() tried, and Strings.q() is returned
            // when none gives a value.
            try
            {
                Autodesk.Revit.DB.Parameter parameter = element.get_Parameter(BuiltInParameter.REF_TABLE_ELEM_NAME);
                if (parameter != null)
                    return parameter.AsString() ?? Strings.q();
            }
            catch
            {
            }
            return (element.LookupParameter(Strings.qU()) ?? element.LookupParameter(Strings.qu()))?.AsString() ?? Strings.q();
        }

        /// Grava a chave da linha da tabela-chave.
        private static bool SetKey(Autodesk.Revit.DB.Element element, string key) {
            // Writes to the first writable parameter among the built-in key name, Strings.qU() and
            // Strings.qu(); false means none could be written, and the callers here ignore that
            // result.
            try
            {
                Autodesk.Revit.DB.Parameter parameter = element.get_Parameter(BuiltInParameter.REF_TABLE_ELEM_NAME);
                if (parameter != null && !parameter.IsReadOnly)
                {
                    parameter.Set(key);
                    return true;
                }
            }
            catch
            {
            }

            foreach (string text in new string[] { Strings.qU(), Strings.qu() })
            {
                try
                {
                    Autodesk.Revit.DB.Parameter parameter = element.LookupParameter(text);
                    if (parameter != null && !parameter.IsReadOnly)
                    {
                        parameter.Set(key);
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Rows go in one at a time, at the body's first row number when CanInsertRow allows it,
        /// else at row 1 and then at the last row number. The first failure logs its 1-based
        /// attempt number and ends the loop, so with count 3 and a failure on the second only one
        /// row is added; SyncRows finds the shortfall by comparing element ids.
        /// </summary>
        private void InsertRows(ViewSchedule schedule, int count) {
            if (count <= 0)
                return;

            TableSectionData sectionData = schedule.GetTableData().GetSectionData(SectionType.Body);
            for (int i = 0; i < count; i++)
            {
                try
                {
                    int firstRowNumber = sectionData.FirstRowNumber;
                    if (sectionData.CanInsertRow(firstRowNumber))
                    {
                        sectionData.InsertRow(firstRowNumber);
                        continue;
                    }

                    // Sem posição inicial válida, tenta a linha 1 e depois o fim da seção.
                    try
                    {
                        sectionData.InsertRow(1);
                    }
                    catch
                    {
                        sectionData.InsertRow(sectionData.LastRowNumber);
                    }
                }
                catch (Exception ex)
                {
                    _log.Add(Strings.qV() + (i + 1) + Strings.eg() + ex.Message);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the normalized text before the first colon, trimmed, or the whole normalized
        /// text when there is no colon.
        /// </summary>
        private static string GetTag(string value) {
            string text = Normalize(value);
            if (string.IsNullOrEmpty(text))
                return Strings.q();
            int num = text.IndexOf(':');
            return num < 0 ? text.Trim() : text.Substring(0, num).Trim();
        }

        /// <summary>
        /// Texts up to maxLength characters come back unchanged; longer ones keep the first
        /// maxLength − 3 characters followed by Strings.qv(), so with the default 90 a
        /// 120-character text keeps 87.
        /// </summary>
        private static string Truncate(string value, int maxLength = 90) {
            string text = Normalize(value);
            return text.Length <= maxLength ? text : text.Substring(0, maxLength - 3) + Strings.qv();
        }

        /// <summary>
        /// Writes only to a string, writable parameter whose value differs, and raises changed only
        /// then; a null current value compares as Strings.q(). Missing, read-only and non-string
        /// parameters are skipped without notice.
        /// </summary>
        private static void SetIfChanged(Autodesk.Revit.DB.Parameter parameter, string value, ref bool changed) {
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                return;
            string text = parameter.AsString() ?? Strings.q();
            if (text == value)
                return;
            parameter.Set(value);
            changed = true;
        }

        /// Associa as linhas da tabela aos itens do checklist, cria as linhas que
        /// faltam e grava grupo, texto e ordens. Retorna (criadas, atualizadas, total).
        private (int, int, int) SyncRows(ViewSchedule schedule, Dictionary<string, (Autodesk.Revit.DB.Definition, Autodesk.Revit.DB.ElementBinding)> mapa) {
            int created = 0;
            int updated = 0;
            List<ScheduleRow> rows = new();
            // Each existing row is read once; the item-text value serves as the match key and,
            // when it contains Strings.FR(), as the source of the row's tag.
            foreach (Autodesk.Revit.DB.Element element in GetRows(schedule))
            {
                string order = Normalize(FindParameter(element, Strings.qM(), mapa)?.AsString() ?? Strings.q());
                rows.Add(new ScheduleRow
                {
                    Element = element,
                    Group = Normalize(FindParameter(element, Strings.ql(), mapa)?.AsString() ?? Strings.q()),
                    Order = order,
                    Tag = order.Contains(Strings.FR()) ? GetTag(order) : Strings.q(),
                    Position = GetKey(element)
                });
            }

            int count = _items.Count;
            // slots[i] holds the row chosen for item i; slots still empty after matching receive
            // newly inserted rows.
            ScheduleRow[] slots = new ScheduleRow[count];

            // 1) mesmo texto e mesmo grupo
            for (int i = 0; i < count; i++)
            {
                // Pass 1 takes the first unassigned row whose item text and group both match, so a
                // row already in the right group keeps its item even when the same text appears in
                // several groups.
                ScheduleRow match = rows.FirstOrDefault(row => !row.IsAssigned && row.Order.Length > 0 &&
                                                               row.Order == _items[i].Item && row.Group == _items[i].Grupo);
                if (match != null)
                {
                    match.IsAssigned = true;
                    slots[i] = match;
                }
            }

            // 2) mesmo texto, quando há um único candidato
            for (int i = 0; i < count; i++)
            {
                if (slots[i] != null)
                    continue;
                // Pass 2 accepts a text-only match only when exactly one unassigned row has that
                // text; with two candidates the item stays open.
                List<ScheduleRow> candidates = rows.Where(row => !row.IsAssigned && row.Order.Length > 0 &&
                                                                 row.Order == _items[i].Item).ToList();
                if (candidates.Count == 1)
                {
                    candidates[0].IsAssigned = true;
                    slots[i] = candidates[0];
                }
            }

            // 3) mesmo rótulo, quando é único dos dois lados
            for (int i = 0; i < count; i++)
            {
                // Pass 3 pairs by tag only when exactly one unassigned row and exactly one open
                // item share it: one open item and one leftover row both tagged A pair up, while
                // two open items tagged A both stay open. An empty tag never matches.
                if (slots[i] == null && _items[i].Item.Contains(Strings.FR()))
                {
                    string tag = GetTag(_items[i].Item);
                    if (tag.Length != 0)
                    {
                        List<ScheduleRow> candidates = rows.Where(row => !row.IsAssigned && row.Tag == tag).ToList();
                        int pending = Enumerable.Range(0, count).Count(j => slots[j] == null &&
                                                                           _items[j].Item.Contains(Strings.FR()) &&
                                                                           GetTag(_items[j].Item) == tag);
                        if (candidates.Count == 1 && pending == 1)
                        {
                            candidates[0].IsAssigned = true;
                            slots[i] = candidates[0];
                        }
                    }
                }
            }

            // Items still open after the three passes get new rows.
            List<int> empty = Enumerable.Range(0, count).Where(i => slots[i] == null).ToList();
            if (empty.Count > 0)
            {
                // New keys continue after the highest existing key that parses as an integer; keys
                // 03, 07 and X give 7, so new rows get 8, 9 and so on.
                int maxKey = 0;
                foreach (ScheduleRow row in rows)
                {
                    if (int.TryParse(row.Position, out int key) && key > maxKey)
                        maxKey = key;
                }
                // Ids of existing rows are captured before inserting so the new rows can be picked
                // out afterwards.
                HashSet<long> existingIds = new(rows.Select(row => row.Element.Id.Value));
                InsertRows(schedule, empty.Count);
                List<Autodesk.Revit.DB.Element> added = GetRows(schedule).Where(element => !existingIds.Contains(element.Id.Value)).ToList();
                if (added.Count < empty.Count)
                    _log.Add(Strings.qW() + empty.Count + Strings.qw() + added.Count + Strings.F());

                // Each new row first gets a key built from its element id, which differs per
                // element; rows beyond the number of open items keep that key.
                foreach (Autodesk.Revit.DB.Element element in added)
                    SetKey(element, Strings.qX() + element.Id.Value.ToString());

                for (int k = 0; k < empty.Count; k++)
                {
                    int index = empty[k];
                    // When fewer rows were inserted than needed, the remaining items are only
                    // logged and get no row.
                    if (k >= added.Count)
                    {
                        _log.Add(Strings.qx() + Truncate(_items[index].Item, 90));
                        continue;
                    }

                    Autodesk.Revit.DB.Element element = added[k];
                    int next = ++maxKey;
                    // Keys below 100 use the Strings.Fq() format, larger ones plain digits.
                    string keyText = next < 100 ? next.ToString(Strings.Fq()) : next.ToString();
                    SetKey(element, keyText);
                    // On a new row, an integer Strings.qm() parameter is set to 0 when it is
                    // writable.
                    Autodesk.Revit.DB.Parameter check = FindParameter(element, Strings.qm(), mapa);
                    if (check != null && !check.IsReadOnly && check.StorageType == StorageType.Integer)
                    {
                        try
                        {
                            check.Set(0);
                        }
                        catch
                        {
                        }
                    }
                    // The placeholder has empty group and text, so wasEmpty below keeps a new row
                    // from also counting as updated.
                    slots[index] = new ScheduleRow
                    {
                        Element = element,
                        Group = Strings.q(),
                        Order = Strings.q(),
                        Position = keyText,
                        IsAssigned = true
                    };
                    created++;
                    _createdRows.Add(Strings.qY() + keyText + Strings.eZ() + _items[index].Grupo + Strings.Jy() + Truncate(_items[index].Item, 90));
                }
            }

            // Group order is 1-based by position in _groups: groups [A, B] give A 1 and B 2.
            Dictionary<string, int> groupIndex = new(StringComparer.Ordinal);
            for (int g = 0; g < _groups.Count; g++)
                groupIndex[_groups[g]] = g + 1;

            for (int i = 0; i < count; i++)
            {
                ScheduleRow row = slots[i];
                if (row == null)
                    continue;

                bool wasEmpty = row.Order.Length == 0 && row.Group.Length == 0;
                bool changed = false;
                bool orderChanged = false;
                // Group and item text changes count as updates; the order writes use orderChanged,
                // which is never reported, so a reorder alone does not raise the updated count.
                SetIfChanged(FindParameter(row.Element, Strings.ql(), mapa), _items[i].Grupo, ref changed);
                SetIfChanged(FindParameter(row.Element, Strings.qM(), mapa), _items[i].Item, ref changed);
                SetIfChanged(FindParameter(row.Element, Strings.qn(), mapa), groupIndex[_items[i].Grupo].ToString(Strings.qy()), ref orderChanged);
                // Item order is the item's 1-based position in the whole list, not within its
                // group; the third item overall gets 3 even when it is the first of its group.
                SetIfChanged(FindParameter(row.Element, Strings.qO(), mapa), (i + 1).ToString(Strings.qZ()), ref orderChanged);
                if (changed && !wasEmpty)
                {
                    updated++;
                    // The note tells a text change within the same group apart from a move between
                    // groups, naming the old and new group.
                    string note = row.Group == _items[i].Grupo
                        ? Strings.qz()
                        : Strings.RA() + row.Group + Strings.Ra() + _items[i].Grupo + Strings.RB();
                    _updatedRows.Add(Strings.qY() + row.Position + Strings.eZ() + Truncate(_items[i].Item, 70) + Strings.eF() + note + Strings.dt());
                }
            }

            // Linhas que não correspondem a nenhum item
            foreach (ScheduleRow row in rows.Where(entry => !entry.IsAssigned && entry.Order.Length > 0))
            {
                // Unmatched rows that have item text keep their content; only their order values
                // are set, the group's position when the group is known and Strings.Rb()
                // otherwise, with item order Strings.RC(). Rows with no item text are neither
                // matched nor listed.
                bool changed = false;
                string groupOrder = groupIndex.TryGetValue(row.Group, out int position)
                    ? position.ToString(Strings.qy())
                    : Strings.Rb();
                try
                {
                    SetIfChanged(FindParameter(row.Element, Strings.qn(), mapa), groupOrder, ref changed);
                    SetIfChanged(FindParameter(row.Element, Strings.qO(), mapa), Strings.RC(), ref changed);
                }
                catch
                {
                }
                _extraRows.Add(Strings.qY() + row.Position + Strings.eZ() + (row.Group.Length > 0 ? row.Group : Strings.Rc()) + Strings.Jy() + Truncate(row.Order, 90));
            }

            if (_extraRows.Count > 0)
                _log.Add(_extraRows.Count + Strings.RD());

            // The total is recounted after insertion, so it includes the new rows.
            return (created, updated, GetRows(schedule).Count);
        }

        /// Procura o primeiro campo cujo nome ou cabeçalho bate com algum dos candidatos.
        private Autodesk.Revit.DB.ScheduleField FindField(ScheduleDefinition definition, params string[] nomes) {
            // Within each field the name is checked before the heading, and the first field
            // matching either wins.
            HashSet<string> conj = new HashSet<string>(nomes, StringComparer.Ordinal);
            for (int i = 0; i < definition.GetFieldCount(); i++)
            {
                Autodesk.Revit.DB.ScheduleField campo = definition.GetField(i);
                try
                {
                    if (conj.Contains(campo.GetName()))
                        return campo;
                }
                catch
                {
                }
                try
                {
                    if (conj.Contains(campo.ColumnHeading))
                        return campo;
                }
                catch
                {
                }
            }

            return null;
        }

        /// Limpa todos os níveis de ordenação/agrupamento da tabela.
        private void ClearSorting(ScheduleDefinition definicao) {
            // When ClearSortGroupFields fails, levels are removed from index 0 until the count
            // reaches zero or reading it fails.
            try
            {
                definicao.ClearSortGroupFields();
                return;
            }
            catch
            {
            }

            try
            {
                while (true)
                {
                    int num = 0;
                    try
                    {
                        num = definicao.GetSortGroupFieldCount();
                    }
                    catch
                    {
                        num = 0;
                    }

                    if (num <= 0)
                        break;
                    definicao.RemoveSortGroupField(0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds sorting from scratch: group order ascending without header, then group with
        /// header and blank line, then item order. The group order level comes first, so groups
        /// follow their group order values rather than their names, while the group level supplies
        /// the headers. Without a group field, one ascending level on item order, key or item text
        /// is used and no column is hidden.
        /// </summary>
        private void ApplySorting(ViewSchedule schedule) {
            ScheduleDefinition definition = schedule.Definition;
            ClearSorting(definition);

            Autodesk.Revit.DB.ScheduleField groupField = FindField(definition, Strings.ql());
            Autodesk.Revit.DB.ScheduleField itemField = FindField(definition, Strings.qM());
            Autodesk.Revit.DB.ScheduleField keyField = FindField(definition, Strings.qU(), Strings.qu());
            Autodesk.Revit.DB.ScheduleField groupOrderField = FindField(definition, Strings.qn());
            Autodesk.Revit.DB.ScheduleField itemOrderField = FindField(definition, Strings.qO());
            if (groupField == null)
            {
                _log.Add(Strings.Rd());
                Autodesk.Revit.DB.ScheduleField fallback = itemOrderField ?? keyField ?? itemField;
                if (fallback != null)
                {
                    definition.AddSortGroupField(new Autodesk.Revit.DB.ScheduleSortGroupField(fallback.FieldId,
                        ScheduleSortOrder.Ascending));
                    _log.Add(Strings.RE());
                }

                return;
            }
            // A missing group order field only logs a warning; groups then sort by the group field
            // alone.
            if (groupOrderField != null)
            {
                Autodesk.Revit.DB.ScheduleSortGroupField scheduleSortGroupField =
                    new Autodesk.Revit.DB.ScheduleSortGroupField(groupOrderField.FieldId, ScheduleSortOrder.Ascending);
                try
                {
                    scheduleSortGroupField.ShowHeader = false;
                    scheduleSortGroupField.ShowBlankLine = false;
                    scheduleSortGroupField.ShowFooter = false;
                }
                catch
                {
                }
                definition.AddSortGroupField(scheduleSortGroupField);
            }
            else
                _log.Add(Strings.Re());

            Autodesk.Revit.DB.ScheduleSortGroupField scheduleSortGroupField2 =
                new Autodesk.Revit.DB.ScheduleSortGroupField(groupField.FieldId, ScheduleSortOrder.Ascending);
            try
            {
                scheduleSortGroupField2.ShowHeader = true;
            }
            catch (Exception ex)
            {
                _log.Add(Strings.RF() + ex.Message);
            }
            try
            {
                scheduleSortGroupField2.ShowBlankLine = true;
            }
            catch (Exception ex2)
            {
                _log.Add(Strings.Rf() + ex2.Message);
            }
            try
            {
                scheduleSortGroupField2.ShowFooter = false;
            }
            catch
            {
            }
            definition.AddSortGroupField(scheduleSortGroupField2);
            _log.Add(Strings.RG());
            // Items within a group sort by item order when that field exists, otherwise by key,
            // otherwise by item text.
            Autodesk.Revit.DB.ScheduleField itemSortField = itemOrderField ?? keyField ?? itemField;
            if (itemSortField != null)
            {
                Autodesk.Revit.DB.ScheduleSortGroupField scheduleSortGroupField3 =
                    new Autodesk.Revit.DB.ScheduleSortGroupField(itemSortField.FieldId, ScheduleSortOrder.Ascending);
                try
                {
                    scheduleSortGroupField3.ShowHeader = false;
                    scheduleSortGroupField3.ShowBlankLine = false;
                    scheduleSortGroupField3.ShowFooter = false;
                }
                catch
                {
                }
                definition.AddSortGroupField(scheduleSortGroupField3);
                _log.Add(Strings.Rg() + ((itemOrderField != null) ? Strings.Rh() : Strings.RH()));
            }

            // Only the group, group order and item order columns are hidden, after their sort
            // levels are set; the key, item text and other checklist columns stay visible.
            Autodesk.Revit.DB.ScheduleField[] array = new Autodesk.Revit.DB.ScheduleField[] { groupField, groupOrderField, itemOrderField };
            foreach (Autodesk.Revit.DB.ScheduleField scheduleField2 in array)
            {
                if (scheduleField2 != null)
                {
                    try
                    {
                        scheduleField2.IsHidden = true;
                    }
                    catch (Exception ex3)
                    {
                        _log.Add(Strings.RI() + ex3.Message);
                    }
                }
            }
            _log.Add(Strings.Ri());
        }

        // === Parâmetros compartilhados do checklist (GUIDs fixos) ===
        private static readonly (string Nome, string Tipo, Guid Guid)[] ParameterSpecs = new[]
        {
            (Strings.ql(), Strings.RJ(), new Guid(Strings.Rj())), // grupo (oculto; agrupamento)
            (Strings.qM(), Strings.RJ(), new Guid(Strings.RK())), // texto do item
            (Strings.qm(), Strings.qf(), new Guid(Strings.Rk())), // Sim/Não
            (Strings.qN(), Strings.RJ(), new Guid(Strings.RL())),
            (Strings.qn(), Strings.RJ(), new Guid(Strings.Rl())), // ordem do grupo (oculta; ordenação)
            (Strings.qO(), Strings.RJ(), new Guid(Strings.RM()))  // ordem do item (idem)
        };

        /// Larguras das colunas da planilha, em milímetros.
        private static readonly Dictionary<string, double> ColumnWidths = new(StringComparer.Ordinal)
        {
            { Strings.qU(), 18d },
            { Strings.qu(), 18d },
            { Strings.qM(), 420d },
            { Strings.qm(), 22d },
            { Strings.qN(), 90d },
            { Strings.ql(), 40d }
        };
    }
}
