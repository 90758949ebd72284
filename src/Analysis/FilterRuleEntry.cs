using Autodesk.Revit.DB;

namespace Analysis
{
    /// <summary>
    /// One rule of a view filter: the field name and operator as given, the filterable parameter,
    /// the built rule, the value as shown to the user and the unit label of a measured value.
    /// </summary>
    internal class FilterRuleEntry
    {
        public string Field;
        public string Operator;
        public ElementId ParameterId;
        public FilterRule Rule;
        public string Value;
        public string Label;
    }
}
