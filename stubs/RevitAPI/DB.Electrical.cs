// Stand-in for the host's API (Autodesk.Revit.DB.Electrical): the electrical system, which the add-in only names.
namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { UndefinedSystemType }

    public class ElectricalSystem : MEPSystem
    {
        public ElectricalSystem(Document document, ElementId typeId) : base(document, BuiltInCategory.INVALID, typeId) { }

        public ElectricalSystemType SystemType { get; set; }
    }
}
