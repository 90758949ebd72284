using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Analysis
{
    /// <summary>
    /// Graphic overrides asked for a view filter. Unset members leave the filter's current
    /// setting alone; Values holds one summary line per setting given.
    /// </summary>
    internal class ColorFilterSpec
    {
        public Color ForegroundColor;
        public Color BackgroundColor;
        public Color TextColor;
        public int? Priority;
        public bool? IsVisible;
        public bool? IsBold;
        public List<string> Values = new List<string>();
    }
}
