// Stand-in for the host's API (Autodesk.Revit.DB.Structure): the structural type of a placed instance.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}
