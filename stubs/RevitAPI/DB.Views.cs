// Stand-in for the host's API (Autodesk.Revit.DB): views with their graphic overrides, filters, temporary
// isolation and hidden elements; colours, fill patterns and the image-export options. Nothing is drawn here:
// a view keeps the state the add-in sets so that the add-in reads it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, ThreeD, Schedule, DrawingSheet, ProjectBrowser, DraftingView, SystemBrowser, EngineeringPlan,
        Internal,
    }

    public enum ViewFamily { ThreeDimensional }

    public enum TemporaryViewMode { TemporaryHideIsolate }

    public enum DisplayStyle { HLR, ShadingWithEdges, FlatColors }

    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, bool> filterVisibility = new Dictionary<ElementId, bool>();
        private readonly List<ElementId> filters = new List<ElementId>();
        private readonly HashSet<ElementId> hiddenElements = new HashSet<ElementId>();
        private readonly HashSet<ElementId> hiddenCategories = new HashSet<ElementId>();
        private HashSet<ElementId> isolated;

        public View(Document document, string name, ViewType viewType) : base(document, BuiltInCategory.OST_Views)
        {
            Name = name;
            ViewType = viewType;
        }

        public ViewType ViewType { get; }

        public bool IsTemplate { get; set; }

        public bool CanBePrinted => ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser && ViewType != ViewType.Internal && ViewType != ViewType.Undefined;

        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;

        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;

        public int Scale { get; set; } = 100;

        public Level GenLevel { get; set; }

        public bool AreAnnotationCategoriesHidden { get; set; }

        public List<ElementId> NonControlledTemplateParameterIds { get; } = new List<ElementId>();

        public bool AreGraphicsOverridesAllowed() => !IsTemplate && ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;

        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            elementOverrides.TryGetValue(id, out OverrideGraphicSettings o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings overrides) { elementOverrides[id] = new OverrideGraphicSettings(overrides); }

        public OverrideGraphicSettings GetCategoryOverrides(ElementId id) =>
            categoryOverrides.TryGetValue(id, out OverrideGraphicSettings o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetCategoryOverrides(ElementId id, OverrideGraphicSettings overrides) { categoryOverrides[id] = new OverrideGraphicSettings(overrides); }

        /// <summary>
        /// This and CanCategoryBeHidden only test that the category exists; Revit also answers
        /// false for categories that cannot be overridden or hidden.
        /// </summary>
        public bool IsCategoryOverridable(ElementId categoryId) => Category.GetCategory(Document, categoryId) != null;

        public bool CanCategoryBeHidden(ElementId categoryId) => Category.GetCategory(Document, categoryId) != null;

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) hiddenCategories.Add(categoryId);
            else hiddenCategories.Remove(categoryId);
        }

        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);

        public void HideElements(ICollection<ElementId> ids) { hiddenElements.UnionWith(ids); }

        public ICollection<ElementId> GetFilters() => filters.ToList();

        public void AddFilter(ElementId filterId)
        {
            if (!(Document.GetElement(filterId) is FilterElement)) throw new Exceptions.ArgumentException("The id is not a filter.");
            if (!filters.Contains(filterId)) filters.Add(filterId);
        }

        public void RemoveFilter(ElementId filterId)
        {
            filters.Remove(filterId);
            filterOverrides.Remove(filterId);
            filterVisibility.Remove(filterId);
        }

        public OverrideGraphicSettings GetFilterOverrides(ElementId filterId) =>
            filterOverrides.TryGetValue(filterId, out OverrideGraphicSettings o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetFilterOverrides(ElementId filterId, OverrideGraphicSettings overrides)
        {
            if (!filters.Contains(filterId)) AddFilter(filterId);
            filterOverrides[filterId] = new OverrideGraphicSettings(overrides);
        }

        public bool GetFilterVisibility(ElementId filterId) => !filterVisibility.TryGetValue(filterId, out bool visible) || visible;

        public void SetFilterVisibility(ElementId filterId, bool visible)
        {
            if (!filters.Contains(filterId)) AddFilter(filterId);
            filterVisibility[filterId] = visible;
        }

        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => NonControlledTemplateParameterIds.ToList();

        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => mode == TemporaryViewMode.TemporaryHideIsolate && isolated != null;

        public void IsolateElementsTemporary(ICollection<ElementId> ids) { isolated = new HashSet<ElementId>(ids); }

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate) isolated = null;
        }

        internal bool IsHidden(Element element) =>
            hiddenElements.Contains(element.Id)
            || (element.Category != null && hiddenCategories.Contains(element.Category.Id))
            || (isolated != null && !isolated.Contains(element.Id))
            || filters.Any(f => !GetFilterVisibility(f) && Document.GetElement(f) is ParameterFilterElement p && p.Matches(element));
    }

    public class View3D : View
    {
        private View3D(Document document, string name) : base(document, name, ViewType.ThreeD) { }

        public bool IsSectionBoxActive { get; set; }

        public ViewOrientation3D Orientation { get; private set; }

        public BoundingBoxXYZ SectionBox { get; private set; }

        /// <summary>
        /// Creates the view without an open transaction, unlike Revit, which throws when a document
        /// is changed outside one.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Exceptions.ArgumentException("The view family type is not a 3D type.");
            return new View3D(document, "3D View " + (document.OfType<View3D>().Count() + 1));
        }

        public void SetOrientation(ViewOrientation3D orientation) { Orientation = orientation; }

        public BoundingBoxXYZ GetSectionBox() => SectionBox;

        public void SetSectionBox(BoundingBoxXYZ box) { SectionBox = box; }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }

        public XYZ UpDirection { get; }

        public XYZ ForwardDirection { get; }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, string name, ViewFamily family) : base(document, name) { ViewFamily = family; }

        public ViewFamily ViewFamily { get; }
    }

    public class ViewSheet : View
    {
        public ViewSheet(Document document, string name) : base(document, name, ViewType.DrawingSheet) { }

        public string SheetNumber { get; set; } = string.Empty;
    }

    public class Color
    {
        private readonly bool valid;

        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
            valid = true;
        }

        private Color() { }

        public static Color InvalidColorValue => new Color();

        /// <summary>
        /// The parts of an invalid colour read as zero here; Revit throws InvalidOperationException
        /// when they are read.
        /// </summary>
        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }

        public bool IsValid => valid;
    }

    /// <summary>Graphic overrides of an element, category or filter in a view.</summary>
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            if (other == null) return;
            ProjectionLineColor = other.ProjectionLineColor;
            CutLineColor = other.CutLineColor;
            ProjectionLineWeight = other.ProjectionLineWeight;
            CutLineWeight = other.CutLineWeight;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor;
            SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            IsSurfaceForegroundPatternVisible = other.IsSurfaceForegroundPatternVisible;
            CutForegroundPatternColor = other.CutForegroundPatternColor;
            CutForegroundPatternId = other.CutForegroundPatternId;
            IsCutForegroundPatternVisible = other.IsCutForegroundPatternVisible;
            Transparency = other.Transparency;
            Halftone = other.Halftone;
        }

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = -1;
        public int CutLineWeight { get; private set; } = -1;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        /// <summary>
        /// Any weight is kept here; Revit accepts only pen numbers 1 to 16 or InvalidPenNumber and
        /// throws otherwise.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
        /// <summary>
        /// Any value is kept here; Revit accepts only 0 to 100 and throws
        /// ArgumentOutOfRangeException otherwise.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
    }

    public enum FillPatternTarget { Drafting }

    public class FillPattern
    {
        public FillPattern(string name, FillPatternTarget target, bool isSolidFill)
        {
            Name = name;
            Target = target;
            IsSolidFill = isSolidFill;
        }

        public string Name { get; }

        public FillPatternTarget Target { get; }

        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern pattern;

        public FillPatternElement(Document document, FillPattern pattern) : base(document)
        {
            this.pattern = pattern;
            Name = pattern.Name;
        }

        public FillPattern GetFillPattern() => pattern;

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            document.OfType<FillPatternElement>().FirstOrDefault(p => p.Name == name && p.pattern.Target == target);
    }

    public enum ImageFileType { PNG }

    public enum ImageResolution { DPI_72, DPI_150 }

    public enum ExportRange { CurrentView, SetOfViews }

    public enum ZoomFitType { FitToPage }

    public enum FitDirectionType { Horizontal }

    public class ImageExportOptions
    {
        private List<ElementId> views = new List<ElementId>();

        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewIds) { views = viewIds.ToList(); }

        public IList<ElementId> GetViewsAndSheets() => views.ToList();
    }
}
