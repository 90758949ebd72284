using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlvarixHydraulic.Pressure
{
    public class PipeSlopeCommand : Geometry.ExternalCommandBase
    {
        protected virtual bool PicksElements() => false;

        protected virtual bool SkipsDialog() => false;

        protected override string GetCommandName() => string.Empty;

        protected override Result ExecuteCore(UIDocument uiDocument, Document document) => Result.Cancelled;
    }
}
