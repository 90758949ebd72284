using System.Collections.Generic;

namespace Catalog
{
    // One stretch of a calculated path (pipe run, fitting, pump or reservoir), with its vertices.
    public class Segment2
    {
        public string Tag;
        public string Name;
        public string Group;
        public double StartX;
        public double StartY;
        public double EndX;
        public double EndY;
        public double Length;
        public double Depth;
        public double Width;
        public double Height;
        public double Temperature;
        public double Flow;
        public double Angle;
        public double Pressure;
        public List<long> NodeIds = new List<long>();
        public List<double[]> Vertices = new List<double[]>();
    }
}
