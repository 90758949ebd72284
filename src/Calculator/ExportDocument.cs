using System;
using System.Collections.Generic;
using Catalog;

namespace Calculator
{
    /// <summary>
    /// The content of a detail report: the sample results with their source and origin, the
    /// table settings, the points and the notes.
    /// </summary>
    public class ExportDocument
    {
        public string Name;

        public string Title;

        public string Author;

        public string Path;

        public DateTime CreatedOn = DateTime.Now;

        public bool IsFinal;

        public Table Table = new Table();

        public List<(SampleResult, string, string)> Entries = new List<(SampleResult, string, string)>();

        public Dictionary<long, string> Names = new Dictionary<long, string>();

        public List<string> Footers = new List<string>();

        public List<Point2> Points = new List<Point2>();

        public List<string> Notes = new List<string>();
    }
}
