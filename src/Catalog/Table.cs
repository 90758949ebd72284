using System.Collections.Generic;

namespace Catalog
{
    // The summary table of the report: its limits, the counted headers, the summed cells and the rows.
    public class Table
    {
        public double Width;
        public double Height;
        public double Spacing;
        public double Margin;
        public List<(string, int)> Headers = new List<(string, int)>();
        public List<(string, string, double, double, double)> Cells = new List<(string, string, double, double, double)>();
        public List<(string, string, string, double, double, string, double?, bool)> Rows = new List<(string, string, string, double, double, string, double?, bool)>();
    }
}
