using System.Collections.Generic;

namespace Calculator
{
    /// <summary>
    /// One item of a ValueSetBuilder. Tables use Indices (column widths), Values (headers) and
    /// Rows; images use Data with DataOffset and DataLength as the pixel width and height.
    /// </summary>
    public class ParameterValue2
    {
        public string Kind;

        public string Text;

        public int[] Indices;

        public string[] Values;

        public List<string[]> Rows = new List<string[]>();

        public byte[] Data;

        public int DataOffset;

        public int DataLength;
    }
}
