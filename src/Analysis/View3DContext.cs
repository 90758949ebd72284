using Autodesk.Revit.DB;

namespace Analysis
{
    /// <summary>
    /// The 3D view made for a set of elements and the number of other elements hidden in it.
    /// </summary>
    internal class View3DContext
    {
        public View3D View;
        public int ViewIndex;
    }
}
