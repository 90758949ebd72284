namespace Catalog
{
    // One consumption or supply point listed in the report.
    public class Point2
    {
        public long Id;
        public string Label;
        public string Name;
        public double X;
        public double Y;
        public double Z;
        public double Value;
        /// <summary>
        /// Null means no limit is set; the other numbers always hold a value.
        /// </summary>
        public double? Limit;
        public double Weight;
        public string Unit;
        public string Group;
        public string Category;
        public bool IsVisible;
        public bool IsSelected;
        public bool IsLocked;
    }
}
