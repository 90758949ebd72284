// Stand-in for the host's API (Autodesk.Revit.DB): ids, elements, categories and the in-memory document.
// Written from the add-in's callers; the document keeps its elements in memory so that the add-in computes
// its results from a model that a test or the example builds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }

        public ElementId(BuiltInCategory category) : this((long)category) { }

        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }

        public long Value { get; }

        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        private readonly List<Parameter> parameters = new List<Parameter>();
        private string name;

        public Element(Document document, BuiltInCategory category = BuiltInCategory.INVALID)
        {
            Document = document;
            if (category != BuiltInCategory.INVALID) Category = Category.GetCategory(document, category);
            document?.Add(this);
            UniqueId = Guid.NewGuid().ToString();
            AddParameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            AddParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
        }

        public Document Document { get; }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public string UniqueId { get; }

        public virtual string Name { get => name ?? string.Empty; set => name = value; }

        public Category Category { get; set; }

        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        public virtual Location Location { get; set; }

        public bool Pinned { get; set; }

        public bool ViewSpecific { get; set; }

        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public bool IsValidObject => Document != null && Document.Contains(this);

        public BoundingBoxXYZ BoundingBox { get; set; }

        public List<ElementId> MaterialIds { get; } = new List<ElementId>();

        public ParameterSet Parameters => new ParameterSet(parameters);

        public virtual ElementId GetTypeId() => TypeId;

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition?.Name == name);

        public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition?.Name == name).ToList();

        public Parameter get_Parameter(BuiltInParameter parameter) =>
            parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameter && parameter != BuiltInParameter.INVALID);

        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter get_Parameter(Definition definition) =>
            parameters.FirstOrDefault(p => ReferenceEquals(p.Definition, definition)
                || (definition is ExternalDefinition e && p.IsShared && p.GUID == e.GUID)
                || (definition is InternalDefinition i && p.Definition is InternalDefinition pi && pi.Id == i.Id));

        /// <summary>
        /// The view is ignored here; Revit gives the box of the element as shown in that view when
        /// one is passed.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox ?? ComputeBoundingBox();

        /// <summary>
        /// Always empty here, where Revit returns the element's geometry.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => new GeometryElement();

        /// <summary>
        /// The flag is ignored here; in Revit, true gives only the materials applied by paint.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();

        private readonly Dictionary<Guid, ExtensibleStorage.Entity> entities = new Dictionary<Guid, ExtensibleStorage.Entity>();

        public ExtensibleStorage.Entity GetEntity(ExtensibleStorage.Schema schema) =>
            entities.TryGetValue(schema.GUID, out ExtensibleStorage.Entity entity) ? entity.Copy() : new ExtensibleStorage.Entity();

        public void SetEntity(ExtensibleStorage.Entity entity)
        {
            if (!entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            entities[entity.Schema.GUID] = entity.Copy();
        }

        public bool IsHidden(View view) => view != null && view.IsHidden(this);

        /// <summary>
        /// The view is ignored here; Revit also asks whether that view lets the element be hidden.
        /// </summary>
        public bool CanBeHidden(View view) => Category != null && Category.CategoryType == CategoryType.Model;

        /// <summary>Adds a parameter to this element (how the model gets its parameters here).</summary>
        public Parameter AddParameter(Definition definition, StorageType storageType, bool readOnly = false)
        {
            Parameter existing = get_Parameter(definition);
            if (existing != null) return existing;
            var parameter = new Parameter(this, definition, storageType) { IsReadOnly = readOnly };
            parameters.Add(parameter);
            return parameter;
        }

        public Parameter AddParameter(BuiltInParameter builtIn, StorageType storageType, bool readOnly = false) =>
            get_Parameter(builtIn) ?? AddParameter(InternalDefinition.ForBuiltIn(builtIn, storageType), storageType, readOnly);

        public Parameter AddParameter(string name, StorageType storageType) =>
            LookupParameter(name) ?? AddParameter(new InternalDefinition(name, storageType), storageType);

        internal void RemoveParameter(Parameter parameter) => parameters.Remove(parameter);

        private BoundingBoxXYZ ComputeBoundingBox()
        {
            var points = new List<XYZ>();
            if (Location is LocationPoint lp && lp.Point != null) points.Add(lp.Point);
            if (Location is LocationCurve lc && lc.Curve != null) { points.Add(lc.Curve.GetEndPoint(0)); points.Add(lc.Curve.GetEndPoint(1)); }
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
    }

    public class ElementType : Element
    {
        public ElementType(Document document, string name, BuiltInCategory category = BuiltInCategory.INVALID) : base(document, category)
        {
            Name = name;
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_MARK, StorageType.String);
            AddParameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, StorageType.String);
            AddParameter(BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, true).SetValue(name);
        }

        public virtual string FamilyName { get; set; } = string.Empty;
    }

    public enum CategoryType { Model, Annotation, Internal }

    public class Category
    {
        private Category(Document document, BuiltInCategory builtIn)
        {
            BuiltInCategory = builtIn;
            Id = new ElementId(builtIn);
            string text = builtIn.ToString();
            Name = text.StartsWith("OST_", StringComparison.Ordinal) ? text.Substring(4) : text;
            CategoryType = builtIn == BuiltInCategory.OST_PipingSystem ? CategoryType.Internal : CategoryType.Model;
        }

        public ElementId Id { get; }

        public BuiltInCategory BuiltInCategory { get; }

        public string Name { get; set; }

        public CategoryType CategoryType { get; set; }

        public Category Parent { get; set; }

        public bool AllowsBoundParameters { get; set; } = true;

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public static Category GetCategory(Document document, BuiltInCategory builtIn)
        {
            if (document == null || builtIn == BuiltInCategory.INVALID || !Enum.IsDefined(typeof(BuiltInCategory), builtIn)) return null;
            if (!document.CategoryTable.TryGetValue(builtIn, out Category category))
            {
                category = new Category(document, builtIn);
                document.CategoryTable[builtIn] = category;
            }
            return category;
        }

        public static Category GetCategory(Document document, ElementId id) =>
            id == null ? null : GetCategory(document, (BuiltInCategory)id.Value);
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> items = new List<Category>();

        public void Insert(Category category) { if (!items.Contains(category)) items.Add(category); }

        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly Document document;

        internal Categories(Document document) { this.document = document; }

        public IEnumerator<Category> GetEnumerator() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>()
                .Where(c => c != BuiltInCategory.INVALID)
                .Select(c => Category.GetCategory(document, c)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> items = new List<Category>();

        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            items.Add(category);
            return true;
        }

        public bool Contains(Category category) => category != null && items.Any(c => c.Id == category.Id);

        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }

        public Categories Categories { get; }
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new List<Element>();

        public int Size => items.Count;

        public bool Insert(Element element)
        {
            if (element == null || items.Contains(element)) return false;
            items.Add(element);
            return true;
        }

        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProjectInfo : Element
    {
        public ProjectInfo(Document document) : base(document, BuiltInCategory.OST_ProjectInformation) { Name = "Project Information"; }

        public string Address { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string BuildingName { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string IssueDate { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public string OrganizationName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }

    public class Reference
    {
        public Reference(Element element)
        {
            ElementId = element?.Id ?? ElementId.InvalidElementId;
            Element = element;
        }

        internal Element Element { get; }

        public ElementId ElementId { get; }

        public XYZ GlobalPoint { get; set; }
    }

    public partial class Material : Element
    {
        public Material(Document document, string name) : base(document, BuiltInCategory.OST_Materials) { Name = name; }
    }

    public class Level : Element
    {
        public Level(Document document, string name, double elevation) : base(document, BuiltInCategory.OST_Levels)
        {
            Name = name;
            Elevation = elevation;
        }

        public double Elevation { get; set; }

        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation) =>
            new Level(document, "Level " + (document.OfType<Level>().Count() + 1), elevation);
    }

    public class BasePoint : Element
    {
        public BasePoint(Document document) : base(document, BuiltInCategory.OST_ProjectBasePoint) { }

        public XYZ Position { get; set; } = XYZ.Zero;

        public static BasePoint GetProjectBasePoint(Document document) =>
            document.OfType<BasePoint>().FirstOrDefault() ?? new BasePoint(document);
    }

    public static class LabelUtils
    {
        public static string GetLabelFor(BuiltInParameter parameter) => parameter.ToString();

        public static string GetLabelFor(BuiltInCategory category) => category.ToString();

        public static string GetLabelForGroup(ForgeTypeId group) => group?.TypeId ?? string.Empty;

        public static string GetLabelForUnit(ForgeTypeId unit) => unit?.TypeId ?? string.Empty;
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId id, XYZ translation) =>
            document.GetElement(id)?.Transformed(Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId id, Line axis, double angle) =>
            document.GetElement(id)?.Transformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)));
    }

    internal static class ElementMoves
    {
        /// <summary>Moves an element's location and its connectors by a transform.</summary>
        internal static void Transformed(this Element element, Transform transform)
        {
            // Only points and straight lines move here; Revit also moves elements located by arcs
            // and other curves.
            switch (element.Location)
            {
                case LocationPoint lp:
                    lp.Point = transform.OfPoint(lp.Point);
                    break;
                case LocationCurve lc when lc.Curve is Line line:
                    lc.Curve = Line.CreateBound(transform.OfPoint(line.GetEndPoint(0)), transform.OfPoint(line.GetEndPoint(1)));
                    return;
            }
            ConnectorManager manager = element is MEPCurve curve ? curve.ConnectorManager : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (manager == null) return;
            foreach (Connector connector in manager.Connectors) connector.Transform(transform);
        }
    }

    public enum ElementTypeGroup { ViewType3D }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_DuctAccessory = -2,
        OST_DuctCurves = -3,
        OST_DuctFitting = -4,
        OST_DuctInsulations = -5,
        OST_DuctLinings = -6,
        OST_DuctTerminal = -7,
        OST_FlexDuctCurves = -8,
        OST_FlexPipeCurves = -9,
        OST_GenericModel = -10,
        OST_MechanicalEquipment = -11,
        OST_MechanicalEquipmentSet = -12,
        OST_MechanicalInsulation = -13,
        OST_PipeAccessory = -14,
        OST_PipeCurves = -15,
        OST_PipeFitting = -16,
        OST_PipeInsulations = -17,
        OST_PipingSystem = -18,
        OST_PlumbingFixtures = -19,
        OST_Rooms = -20,
        OST_Levels = -21,
        OST_Materials = -22,
        OST_ProjectInformation = -23,
        OST_ProjectBasePoint = -24,
        OST_Views = -25,
        OST_ConnectorElem = -26,
    }

    // Plain negative values; those that the add-in itself names by number keep that number.
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_DESCRIPTION = -1010105,
        MATERIAL_ID_PARAM = -40,
        ROOM_NUMBER = -2,
        ALL_MODEL_TYPE_COMMENTS = -1010103,
        ALL_MODEL_TYPE_MARK = -3,
        CURVE_ELEM_LENGTH = -4,
        ELEM_FAMILY_AND_TYPE_PARAM = -5,
        ELEM_FAMILY_PARAM = -6,
        ELEM_TYPE_PARAM = -7,
        FAMILY_LEVEL_PARAM = -8,
        INSTANCE_REFERENCE_LEVEL_PARAM = -9,
        CONNECTOR_DIAMETER = -10,
        RBS_PIPE_DIAMETER_PARAM = -11,
        RBS_PIPE_OUTER_DIAMETER = -12,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -13,
        RBS_SYSTEM_ABBREVIATION_PARAM = -14,
        RBS_SYSTEM_CLASSIFICATION_PARAM = -15,
        REF_TABLE_ELEM_NAME = -16,
        SYMBOL_NAME_PARAM = -17,
        VIS_GRAPHICS_FILTERS = -18,
        RBS_PIPE_SLOPE = -19,
        RBS_START_OFFSET_PARAM = -20,
    }

    public partial class Document
    {
        private readonly Dictionary<long, Element> elements = new Dictionary<long, Element>();
        private long nextId = 100000;

        public Document(Application application = null, string title = "Project1", bool isFamilyDocument = false)
        {
            Application = application ?? new Application();
            Title = title;
            IsFamilyDocument = isFamilyDocument;
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
            Create = new Creation.Document(this);
            if (isFamilyDocument) FamilyManager = new FamilyManager(this);
            else ProjectInformation = new ProjectInfo(this);
        }

        internal Dictionary<BuiltInCategory, Category> CategoryTable { get; } = new Dictionary<BuiltInCategory, Category>();

        internal int OpenTransactions { get; set; }

        public Application Application { get; }

        public Creation.Document Create { get; }

        public string Title { get; set; }

        public string PathName { get; set; } = string.Empty;

        public bool IsFamilyDocument { get; }

        public bool IsReadOnly { get; set; }

        public bool IsModifiable => OpenTransactions > 0;

        public bool IsValidObject { get; private set; } = true;

        public View ActiveView { get; set; }

        public ProjectInfo ProjectInformation { get; }

        public BindingMap ParameterBindings { get; }

        public Settings Settings { get; }

        public FamilyManager FamilyManager { get; }

        public Family OwnerFamily { get; set; }

        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();

        public IEnumerable<Element> Elements => elements.Values.ToList();

        internal IEnumerable<T> OfType<T>() => elements.Values.OfType<T>();

        internal void Add(Element element)
        {
            element.Id = new ElementId(nextId++);
            elements[element.Id.Value] = element;
            ParameterBindings.BindTo(element);
        }

        internal bool Contains(Element element) => element.Id != null && elements.TryGetValue(element.Id.Value, out Element e) && ReferenceEquals(e, element);

        public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out Element element) ? element : null;

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            // No open transaction is needed here, unlike Revit, which throws when the document is
            // not modifiable.
            Element element = GetElement(id);
            if (element == null) throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<ElementId>();
            Remove(element, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var deleted = new List<ElementId>();
            foreach (ElementId id in ids.ToList())
            {
                Element element = GetElement(id);
                // Ids missing from the document are skipped here; Revit throws for them.
                if (element != null) Remove(element, deleted);
            }
            return deleted;
        }

        private void Remove(Element element, List<ElementId> deleted)
        {
            if (!elements.Remove(element.Id.Value)) return;
            deleted.Add(element.Id);
            if (element is MEPSystem system) system.Detach();
            ConnectorManager manager = element is MEPCurve curve ? curve.ConnectorManager : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (manager != null)
                foreach (Connector connector in manager.Connectors)
                    foreach (Connector other in connector.AllRefs.Cast<Connector>().ToList()) connector.DisconnectFrom(other);
            foreach (Element dependent in elements.Values.Where(e => e is FamilyInstance fi && fi.SuperComponent == element).ToList())
                Remove(dependent, deleted);
        }

        /// <summary>
        /// Empty here: values derived from others are not recomputed, as Revit does on
        /// regeneration.
        /// </summary>
        public void Regenerate() { }

        /// <summary>Opens a family of this project for editing, as a family document of its own: the one it was loaded from, if any.</summary>
        public Document EditFamily(Family family)
        {
            // No check for an open transaction here; Revit refuses to open a family for editing
            // while the project is modifiable.
            if (IsFamilyDocument || family == null || !Contains(family)) throw new Exceptions.ArgumentException("The family is not in this project.");
            if (family.Content != null) return family.Content;
            var document = new Document(Application, family.Name, true);
            document.OwnerFamily = new Family(document, family.Name) { FamilyCategory = family.FamilyCategory };
            foreach (ElementId id in family.GetFamilySymbolIds()) document.FamilyManager.NewType(GetElement(id).Name);
            return document;
        }

        /// <summary>The file stays as it is: the stand-in keeps the family's data in memory and only records the path.</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new Exceptions.InvalidOperationException("The document has never been saved.");
            SaveAs(PathName);
        }

        /// <summary>Writes a placeholder file at the path, where the real host writes the family; the document takes the file's name.</summary>
        public void SaveAs(string path)
        {
            System.IO.File.WriteAllText(path, Title);
            PathName = path;
            Title = System.IO.Path.GetFileNameWithoutExtension(path);
        }

        public bool Close(bool saveModified)
        {
            // The flag is ignored and nothing is written; Revit saves a modified document first
            // when it is true.
            IsValidObject = false;
            return true;
        }

        public bool LoadFamily(string fileName, IFamilyLoadOptions options, out Family family)
        {
            family = null;
            if (!System.IO.File.Exists(fileName)) return false;
            string name = System.IO.Path.GetFileNameWithoutExtension(fileName);
            family = OfType<Family>().FirstOrDefault(f => f.Name == name);
            if (family != null)
            {
                bool overwrite = false;
                // Here a reload also needs the out flag to be true, and the family always counts
                // as in use; in Revit the return value alone decides, and the flag only chooses
                // whether type parameter values are overwritten.
                return options != null && options.OnFamilyFound(true, out overwrite) && overwrite;
            }
            family = new Family(this, name);
            new FamilySymbol(this, family, name);
            return true;
        }

        public Family LoadFamily(Document targetDocument)
        {
            // Any document works here; Revit throws unless this one is a family document.
            var family = new Family(targetDocument, Title) { FamilyCategory = OwnerFamily?.FamilyCategory, Content = this };
            new FamilySymbol(targetDocument, family, Title);
            return family;
        }

        /// <summary>Rendering belongs to the real host: the stand-in writes a blank image where the caller asked.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            string path = options.FilePath;
            if (string.IsNullOrEmpty(path)) return;
            if (string.IsNullOrEmpty(System.IO.Path.GetExtension(path))) path += ".png";
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            System.IO.File.WriteAllBytes(path, Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8/5+hHgAHggJ/PchI7wAAAABJRU5ErkJggg=="));
        }

        public Units GetUnits() => new Units();

        public StorageType get_TypeOfStorage(BuiltInParameter parameter) =>
            InternalDefinition.DefaultStorage(parameter);

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            group == ElementTypeGroup.ViewType3D
                ? (OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)
                   ?? new ViewFamilyType(this, "3D View", ViewFamily.ThreeDimensional)).Id
                : ElementId.InvalidElementId;
    }

    public class ProjectLocation
    {
        /// <summary>
        /// Always the identity here; Revit includes the offset and rotation of the project
        /// location.
        /// </summary>
        public Transform GetTotalTransform() => Transform.Identity;
    }

    public class Units
    {
        public FormatOptions GetFormatOptions(ForgeTypeId spec) => new FormatOptions(UnitTypeId.ForSpec(spec));
    }
}
