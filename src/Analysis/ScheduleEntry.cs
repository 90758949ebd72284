using Autodesk.Revit.DB;

namespace Analysis
{
    /// <summary>
    /// A field that a schedule of some category can show: its name, its field type and the
    /// schedulable field it is added from.
    /// </summary>
    internal class ScheduleEntry
    {
        public string Name;
        public ScheduleFieldType FieldType;
        public SchedulableField SchedulableField;
    }
}
