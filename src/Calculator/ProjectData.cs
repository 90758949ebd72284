using System;
using System.Collections.Generic;

namespace Calculator
{
    /// <summary>
    /// The settings and results of a system calculation, as ReportWriter.BuildSystemReport reads
    /// them.
    /// </summary>
    public class ProjectData
    {
        public string Title;

        public string Subtitle;

        public string Header;

        public string Footer;

        /// <summary>
        /// Left unset, this is DateTime.MinValue rather than the current time.
        /// </summary>
        public DateTime CreatedAt;

        public bool ShowGrid;

        public bool ShowLegend;

        public string Author;

        public double MarginLeft;

        public string Remarks;

        public double MarginRight;

        public double MarginTop;

        public bool ShowAxes;

        public bool ShowNotes;

        public bool IsLocked;

        public double MarginBottom;

        public double LineWidth;

        public double FontSize;

        public double Scale;

        public double ScaleOffset;

        public double MinimumY;

        public double MinimumX;

        public double MaximumY;

        public double MaximumX;

        public double StepY;

        public double LineSpacing;

        public string Prefix;

        public string Suffix;

        public string Caption;

        public string Legend;

        /// <summary>
        /// Both bands are created with the object, so readers need no null check unless a caller
        /// replaces them.
        /// </summary>
        public ToleranceBand LowerTolerance = new ToleranceBand();

        public ToleranceBand UpperTolerance = new ToleranceBand();

        public double OriginX;

        public double OriginY;

        public double GapX;

        public double GapY;

        public double TickX;

        public double TickY;

        public double ZoomX;

        public double ZoomY;

        public double PaddingX;

        public double PaddingY;

        public double Threshold;

        public bool IsPrinted;

        /// <summary>
        /// Segments as six coordinates each: start x, y, z, then end x, y, z.
        /// </summary>
        public List<double[]> Rows = new List<double[]>();

        /// <summary>
        /// Like Rows, the lists below start empty rather than null, while every string field starts
        /// null.
        /// </summary>
        public List<double[]> Columns = new List<double[]>();

        public List<ChannelRecord> Records = new List<ChannelRecord>();

        public string Signature;

        public List<string> Labels = new List<string>();

        public List<ValueSetBuilder> ValueSets = new List<ValueSetBuilder>();
    }
}
