// Stand-in for the host's API (Autodesk.Revit.DB.Mechanical): duct systems and their types, and the mechanical
// fitting model, written from the add-in's callers.
namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType }

    public class MechanicalSystem : MEPSystem
    {
        public MechanicalSystem(Document document, ElementId typeId) : base(document, BuiltInCategory.OST_DuctCurves, typeId) { }

        public ElementSet DuctNetwork => Elements;

        public DuctSystemType SystemType { get; set; }
    }

    public class MechanicalSystemType : ElementType
    {
        public MechanicalSystemType(Document document, string name, MEPSystemClassification classification) : base(document, name)
        {
            SystemClassification = classification;
        }

        public MEPSystemClassification SystemClassification { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        public MechanicalFitting(Element owner) : base(owner) { }

        public PartType PartType { get; set; }
    }
}
