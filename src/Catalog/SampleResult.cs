using System.Collections.Generic;

namespace Catalog
{
    // One calculated point of the network: its statistics, colour class and the path of segments to it.
    public class SampleResult
    {
        public long Id;
        public string Label;
        public string Unit;
        public string Code;
        public string Description;
        public string Category;
        public string Source;
        public string Comment;
        public string Note;
        public string Reference;
        /// <summary>
        /// Not initialised, unlike the lists below, so it can be null.
        /// </summary>
        public int[] Indices;
        public double Minimum;
        public double Maximum;
        public double Average;
        public double Deviation;
        public double Median;
        public double Sum;
        public double Upper;
        public double Lower;
        public double Weight;
        public double Tolerance;
        public double Offset;
        public double Scale;
        public bool IsValid;
        public bool IsActive;
        /// <summary>
        /// Both lists start empty so points and segments can be appended without a null check.
        /// </summary>
        public List<long> SampleIds = new List<long>();
        public List<Segment2> Segments = new List<Segment2>();
    }
}
