namespace Geometry
{
    /// <summary>One finding of the label plan: its kind, the part or series it names, a measure and the text shown.</summary>
    internal class ComponentRecord
    {
        public string status;
        public string name = Resources.Strings.q();
        public string category;
        public double size;
        public string identifier;
    }
}
