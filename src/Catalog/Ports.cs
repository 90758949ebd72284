using System.Collections.Generic;

namespace Catalog
{
    // The model ports: the document and its connectors, parameters, categories,
    // definitions, bindings and the active view, as the report builder reads and
    // writes them. RevitBridge.RevitProvider and its items implement them.
    public interface D
    {
        string Title { get; }

        /// <summary>
        /// Elements and ids cross the ports as Calculator.Z and long, so callers never handle host
        /// types.
        /// </summary>
        IList<Calculator.Z> GetElementsByCategory(string categoryName);

        Calculator.Z GetElementById(long id);

        double GetProjectBasePointElevation();

        double ConvertPressureFromInternal(double value);

        double ConvertFlowFromInternal(double value);

        B GetCategory(string categoryName);

        b GetSharedParameter(string guid);

        IList<b> GetBoundParameters();

        b FindParameterByName(string name);

        C GetBinding(b definitionItem);

        bool SetBinding(b definitionItem, C bindingItem, object groupType, bool reinsert);

        IList<object> GetAvailableGroupTypes();

        C CreateInstanceBinding(IList<B> categories);

        string SharedParametersFilename { get; set; }

        IList<b> GetSharedParametersFromFile();

        void Regenerate();

        c GetActiveView();

        /// <summary>
        /// Null when no such pattern is available; SetOverrides takes the same null.
        /// </summary>
        long? GetSolidFillPatternId();

        void StartTransaction();

        void NoOp();
    }

    // A connector of an element.
    public interface A
    {
        long Id { get; }

        Calculator.Z Owner { get; }

        double OriginX { get; }

        double OriginY { get; }

        double OriginZ { get; }

        double[] BasisZ { get; }

        string Domain { get; }

        string ConnectorType { get; }

        string Direction { get; }

        string PipeSystemTypeName { get; }

        Calculator.Z MepSystem { get; }

        string ProfileShape { get; }

        double Radius { get; }

        IList<A> AllRefs { get; }

        string Description { get; }

        /// <summary>
        /// Null when the connector carries no such value.
        /// </summary>
        double? ConnectorParameterValue();

        double? FlowRate();
    }

    // A parameter of an element.
    public interface a
    {
        string DefinitionName { get; }

        string StorageTypeName { get; }

        bool HasValue { get; }

        double AsDouble();

        string AsString();

        int AsInteger();

        string AsValueString();

        /// <summary>
        /// Null when the parameter holds no element id.
        /// </summary>
        long? AsElementId();

        string DataTypeId { get; }

        bool IsReadOnly { get; }

        void SetValue(double value);

        void SetValue(string value);

        bool CanEdit { get; }

        void ClearValue();
    }

    // A category.
    public interface B
    {
        long Id { get; }

        string Name { get; }

        bool AllowsBoundParameters { get; }
    }

    // A parameter definition.
    public interface b
    {
        string Name { get; }

        string GroupTypeName();

        string GroupLabel();

        string DataTypeName();

        void SetGroupType(object groupType);

        void SetUnsupportedLabel(object label);
    }

    // A parameter binding.
    public interface C
    {
        bool IsTypeBinding { get; }

        bool AppliesToCategory(B category);

        void AddCategory(B category);

        IList<B> Categories { get; }
    }

    // A view.
    public interface c
    {
        string Name { get; }

        bool IsTemplate { get; }

        string ViewTypeName { get; }

        bool AllowsGraphicsOverrides();

        /// <summary>
        /// The colour comes back as an int array in the same form SetOverrides takes as rgb.
        /// </summary>
        int[] GetProjectionLineColor(long elementId);

        void ResetOverrides(long elementId);

        void SetOverrides(long elementId, int[] rgb, long? fillPatternId);
    }
}
