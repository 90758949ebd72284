using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Charting;
using Geometry;
using Strings = Resources.Strings;

namespace Analysis
{
    /// <summary>
    /// A family opened for the assistant: a .rfa file, a family of the active project opened for
    /// editing, or the active family document. Target() describes it (parameters, types and
    /// connectors) for the chat and for ImportService; SaveAndReport applies the edits the user
    /// confirmed, saves the family and can load it back into the project. Disposing closes the
    /// documents this session opened, without saving.
    /// </summary>
    internal sealed class FamilySession : IDisposable
    {
        private readonly Document familyDocument;
        private readonly Document sessionDocument;
        private readonly bool opened;
        private ProjectDocument target;

        private FamilySession(Document familyDocument, Document sessionDocument, bool opened)
        {
            this.familyDocument = familyDocument;
            this.sessionDocument = sessionDocument ?? familyDocument;
            this.opened = opened;
        }

        /// <summary>
        /// The file wins over the name, and the name over the active family document. Null, with
        /// the reason in error, when nothing can be opened.
        /// </summary>
        public static FamilySession OpenSession(UIApplication application, string path, string name, out string error)
        {
            error = null;
            Document active = application.ActiveUIDocument?.Document;
            try
            {
                if (path != null)
                {
                    if (!path.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    {
                        error = "Arquivo de família não encontrado: " + AssistantSession.Truncate(path, 200);
                        return null;
                    }
                    return new FamilySession(application.Application.OpenDocumentFile(path), active, true);
                }
                if (name != null)
                {
                    if (active == null || active.IsFamilyDocument)
                    {
                        error = "Abra o projeto que contém a família " + AssistantSession.Truncate(name, 80) + ".";
                        return null;
                    }
                    Family family = new FilteredElementCollector(active).OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (family == null)
                    {
                        error = "Família não encontrada no projeto: " + AssistantSession.Truncate(name, 80) + ".";
                        return null;
                    }
                    return new FamilySession(active.EditFamily(family), active, true);
                }
                if (active != null && active.IsFamilyDocument)
                {
                    return new FamilySession(active, active, false);
                }
                error = "Informe o arquivo .rfa ou o nome da família, ou abra a família no Revit.";
                return null;
            }
            catch (Exception ex)
            {
                error = "Não foi possível abrir a família: " + ex.Message;
                return null;
            }
        }

        public Document FamilyDocument() => familyDocument;

        public Document SessionDocument() => sessionDocument;

        /// <summary>
        /// Built once from the family: Title is the family name, Subject its category, Author the
        /// document title, Comment the file path and Category the current type; Tags are the
        /// type names, Records the family parameters and Samples the connectors.
        /// </summary>
        public ProjectDocument Target()
        {
            if (target != null)
                return target;
            FamilyManager manager = familyDocument.FamilyManager;
            ProjectDocument document = new ProjectDocument
            {
                Title = familyDocument.OwnerFamily?.Name ?? familyDocument.Title,
                Subject = familyDocument.OwnerFamily?.FamilyCategory?.Name ?? Strings.q(),
                Author = familyDocument.Title,
                Comment = familyDocument.PathName ?? Strings.q(),
                Category = manager.CurrentType?.Name ?? Strings.q(),
                Tags = manager.Types.Select(type => type.Name).ToList()
            };
            foreach (FamilyParameter parameter in manager.Parameters)
            {
                InternalDefinition definition = parameter.Definition as InternalDefinition;
                Record record = new Record
                {
                    Name = parameter.Definition.Name,
                    Kind = KindOf(parameter),
                    IsVisible = parameter.IsInstance,
                    IsLocked = parameter.IsShared,
                    IsHidden = definition != null && definition.BuiltInParameter != BuiltInParameter.INVALID,
                    IsSelected = parameter.IsReporting,
                    Detail = parameter.Formula ?? Strings.q()
                };
                foreach (FamilyType type in manager.Types)
                    record.Properties[type.Name] = type.AsValueString(parameter) ?? Strings.q();
                document.Records.Add(record);
            }
            List<ConnectorElement> connectors = Connectors();
            for (int index = 0; index < connectors.Count; index++)
            {
                XYZ origin = connectors[index].Origin ?? XYZ.Zero;
                document.Samples.Add(new Sample
                {
                    Index = index + 1,
                    Caption = connectors[index].Domain.ToString(),
                    Source = connectors[index].Name ?? Strings.q(),
                    Low = new[] { origin.X * 0.3048, origin.Y * 0.3048, origin.Z * 0.3048 }
                });
            }
            return target = document;
        }

        /// <summary>
        /// Applies, in one transaction, the rows the user kept ticked (ShowGrid and ShowLabels):
        /// an applied row gets IsLoaded, a failed one keeps its error in SortBy. The family is
        /// then saved over its file (mode tr()), saved as a file the user picks (Bsm()) or left
        /// unsaved; with include, it is also loaded into the project it came from. Returns the
        /// report of every row.
        /// </summary>
        public string SaveAndReport(List<ViewState> targets, string mode, bool include, IFileDialogService dialogs, out string path)
        {
            path = null;
            List<ViewState> chosen = targets.Where(state => state.ShowGrid && state.ShowLabels).ToList();
            if (chosen.Count == 0)
                return ImportService.BuildReport(Target(), targets, "Nenhuma alteração foi aplicada.");
            using (Transaction transaction = new Transaction(familyDocument, Strings.CxT()))
            {
                transaction.Start();
                foreach (ViewState state in chosen)
                {
                    try
                    {
                        Apply(state.CurrentOptions);
                        state.IsLoaded = true;
                    }
                    catch (Exception ex)
                    {
                        state.SortBy = ex.Message;
                    }
                }
                transaction.Commit();
            }
            List<string> notes = new List<string>();
            if (mode == Strings.tr() && !string.IsNullOrEmpty(familyDocument.PathName))
            {
                familyDocument.Save();
                path = familyDocument.PathName;
            }
            else if (mode == Strings.tr() || mode == Strings.Bsm())
            {
                path = dialogs.ShowSaveDialog(Target().Title + ".rfa");
                if (path != null)
                    familyDocument.SaveAs(path);
                else
                    notes.Add("A família não foi salva.");
            }
            if (include && sessionDocument != familyDocument && !sessionDocument.IsFamilyDocument)
            {
                familyDocument.LoadFamily(sessionDocument);
                notes.Add("Família carregada no projeto " + sessionDocument.Title + ".");
            }
            return ImportService.BuildReport(Target(), targets, string.Join(Strings.Lz(), notes));
        }

        private void Apply(Options2 row)
        {
            FamilyManager manager = familyDocument.FamilyManager;
            string kind = row.Prefix;
            if (kind == Strings.tt())
            {
                FamilyParameter added = manager.AddParameter(row.Suffix, ParameterGroupHelper.ParseGroupType(row.Template) ?? GroupTypeId.General, SpecOf(row.Culture), row.UseDefaults);
                if (!string.IsNullOrEmpty(row.ApiKey))
                    SetValue(manager, added, manager.CurrentType, row.ApiKey);
                return;
            }
            if (kind == Strings.BRY())
            {
                manager.CurrentType = manager.Types.FirstOrDefault(type => string.Equals(type.Name, row.Suffix, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException(row.Suffix);
                manager.RenameCurrentType(row.ServerUrl);
                return;
            }
            if (kind == Strings.BRZ() || kind == Strings.BRz())
            {
                ConnectorElement connector = ConnectorAt(row.Level.ToString()) ?? throw new InvalidOperationException(Strings.aoh() + row.Level + Strings.Brz());
                // The diameter is given in millimetres and the system by its classification name.
                if (row.Threshold.HasValue)
                    (connector.get_Parameter(BuiltInParameter.CONNECTOR_DIAMETER) ?? throw new InvalidOperationException(Strings.BSa())).Set(row.Threshold.Value / 304.8);
                if (row.FilePath.Length > 0)
                    (connector.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM) ?? throw new InvalidOperationException(Strings.BSa()))
                        .Set((int)(Enum.TryParse(row.FilePath, true, out MEPSystemClassification classification) ? classification : throw new InvalidOperationException(row.FilePath)));
                return;
            }
            FamilyParameter parameter = ParameterGroupHelper.FindFamilyParameter(manager, row.Suffix) ?? throw new InvalidOperationException(Strings.BrF());
            if (kind == Strings.BRX())
                manager.RemoveParameter(parameter);
            else if (kind == Strings.BRx())
                manager.RenameParameter(parameter, row.ServerUrl);
            else if (kind == Strings.BrB())
                ParameterGroupHelper.SetParameterGroup(parameter, row.ApiKey);
            else if (kind == Strings.BRy())
            {
                // A value goes to every type, to the named type, or to the current type.
                IEnumerable<FamilyType> types = row.UserName == Strings.Brj() ? manager.Types.ToList()
                    : row.UserName.Length > 0 ? manager.Types.Where(type => string.Equals(type.Name, row.UserName, StringComparison.OrdinalIgnoreCase)).ToList()
                    : new List<FamilyType> { manager.CurrentType ?? manager.NewType(Target().Title) };
                foreach (FamilyType type in types)
                    SetValue(manager, parameter, type, row.ApiKey);
            }
            else
            {
                // Formula and link rows carry the rules ImportService resolved for them.
                foreach (ColumnItem column in row.Items)
                    ParameterGroupHelper.ApplyParameterRule(familyDocument, manager, column, RoomsNumbered, ConnectorAt);
            }
        }

        /// <summary>Lengths are given in millimetres; yes/no and integers as whole numbers.</summary>
        internal static void SetValue(FamilyManager manager, FamilyParameter parameter, FamilyType type, string value)
        {
            manager.CurrentType = type ?? manager.CurrentType;
            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    double number = ResponseParser.ToNumber(value) ?? throw new InvalidOperationException(Strings.Bpn());
                    manager.Set(parameter, parameter.Definition.GetDataType() == SpecTypeId.Length ? number / 304.8 : number);
                    break;
                case StorageType.Integer:
                    manager.Set(parameter, Helpers.ParseBooleanFlag(value) ?? (int)(ResponseParser.ToNumber(value) ?? throw new InvalidOperationException(Strings.Bpn())));
                    break;
                default:
                    manager.Set(parameter, value ?? Strings.q());
                    break;
            }
        }

        private static string KindOf(FamilyParameter parameter)
        {
            ForgeTypeId spec = parameter.Definition.GetDataType();
            if (spec == SpecTypeId.Length) return Strings.asr();
            if (spec == SpecTypeId.Boolean.YesNo) return Strings.BpN();
            if (spec == SpecTypeId.String.Text) return Strings.RJ();
            if (parameter.StorageType == StorageType.Double || parameter.StorageType == StorageType.Integer) return Strings.WM();
            return Strings.FK();
        }

        internal static ForgeTypeId SpecOf(string kind)
        {
            if (kind == Strings.asr()) return SpecTypeId.Length;
            if (kind == Strings.WM()) return SpecTypeId.Number;
            if (kind == Strings.BpN()) return SpecTypeId.Boolean.YesNo;
            return SpecTypeId.String.Text;
        }

        private List<ConnectorElement> Connectors() =>
            new FilteredElementCollector(familyDocument).OfClass(typeof(ConnectorElement)).Cast<ConnectorElement>().ToList();

        /// <summary>Connectors are numbered from 1, as in Target().Samples.</summary>
        private ConnectorElement ConnectorAt(string number)
        {
            List<ConnectorElement> connectors = Connectors();
            return int.TryParse(number, out int index) && index >= 1 && index <= connectors.Count ? connectors[index - 1] : null;
        }

        private IList<Element> RoomsNumbered(string number) =>
            new FilteredElementCollector(familyDocument).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .Where(room => room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() == number).ToList();

        public void Dispose()
        {
            if (opened && familyDocument.IsValidObject)
                familyDocument.Close(false);
        }
    }
}
