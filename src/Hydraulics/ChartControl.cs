/*
 * Draws a line chart inside a WinForms control: series polylines, labelled marker points,
 * horizontal reference lines, range bands under the x axis, and a legend. Callers fill the public
 * lists and settings. The chart is then drawn either by OnPaint, which scales by the screen DPI,
 * or by RenderToPng, which uses a fixed scale. Both routes go through DrawChart, which reads the
 * shared lists on every call. DrawChart derives the axis limits from the data unless fixed limits
 * are set, rounds grid steps with NiceStep, sizes the plot rectangle from scaled margins, and then
 * draws grid, titles, clipped data, bands and legend in that order.
 */
#region Namespaces
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
#endregion

namespace Hydraulics
{
    internal sealed class ChartControl : System.Windows.Forms.Control
    {
        /// <summary>
        /// Optional axis limits. When null, the minimum x is taken from the data but never exceeds
        /// 0, the maximum x and maximum y come from the data, and the minimum y falls back to 0.
        /// </summary>
        public System.Nullable<double> FixedMinX;
        public System.Nullable<double> FixedMaxX;
        public System.Nullable<double> FixedMinY;
        public System.Nullable<double> FixedMaxY;
        /// <summary>
        /// When set, this turns each x grid value into its tick label in place of FormatValue; y
        /// labels always use FormatValue.
        /// </summary>
        public System.Func<double, string> LabelFormatter;
        /// <summary>
        /// Replaces the NiceStep x grid spacing when set; the y step is always computed.
        /// </summary>
        public System.Nullable<double> FixedXStep;
        /// <summary>
        /// Puts the legend at the top-left inside the plot instead of the default top-right.
        /// </summary>
        public bool LegendOnLeft;
        /// <summary>
        /// Each series is read as a list of two-element arrays [x, y]. Series with a non-empty Name
        /// also get a legend entry. If this list is empty, DrawChart shows only a placeholder
        /// message.
        /// </summary>
        public readonly System.Collections.Generic.List<ChartControl.LineSeries> Series = new System.Collections.Generic.List<ChartControl.LineSeries>();
        /// <summary>
        /// Markers drawn over the series; their coordinates also widen the automatic axis ranges.
        /// </summary>
        public readonly System.Collections.Generic.List<ChartControl.DataPoint> Points = new System.Collections.Generic.List<ChartControl.DataPoint>();
        /// <summary>
        /// The highest reference value also raises the automatic y maximum, so each line stays
        /// inside the plot.
        /// </summary>
        public readonly System.Collections.Generic.List<ChartControl.ReferenceLine> ReferenceLines = new System.Collections.Generic.List<ChartControl.ReferenceLine>();
        /// <summary>
        /// Bands whose Ranges is null are left out of both the layout and the drawing.
        /// </summary>
        public readonly System.Collections.Generic.List<ChartControl.RangeBand> Bands = new System.Collections.Generic.List<ChartControl.RangeBand>();
        public string XAxisTitle = Resources.Strings.q();
        public string YAxisTitle = Resources.Strings.q();
        public string Title = Resources.Strings.q();
        /// <summary>
        /// Number labels use this fixed culture rather than the current thread culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Culture = new System.Globalization.CultureInfo(Resources.Strings.CQ());

        public ChartControl()
        {
            // Enables custom painting, a repaint on every resize, and double buffering, so redraws
            // do not flicker.
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = System.Drawing.Color.White;
            this.Font = new System.Drawing.Font(Resources.Strings.cT(), 9f);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // The scale is DPI / 96; at 144 DPI it is 1.5, so margins, pen widths and marker sizes
            // grow by half.
            this.DrawChart(e.Graphics, this.ClientRectangle, UiHelpers.DeviceDpi(this) / 96f);
        }

        /// <summary>
        /// Renders at a fixed scale of 1.25 whatever the screen DPI is, and returns the bitmap
        /// encoded as PNG bytes. The background is cleared to white first because DrawChart paints
        /// no background of its own.
        /// </summary>
        public byte[] RenderToPng(int width, int height)
        {
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.White);
                    this.DrawChart(graphics, new System.Drawing.Rectangle(0, 0, width, height), 1.25f);
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                    {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        return stream.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Rounds range / divisions to 1, 2, 5 or 10 times a power of ten. For example, range 37
        /// with 6 divisions gives a rough step of 6.17 with magnitude 1, and 6.17 is below 7, so
        /// the step is 5. Range 0.9 with 8 divisions gives 0.1125, normalized 1.125, so the step is
        /// 0.1. A range of zero or less returns 1.
        /// </summary>
        private static double NiceStep(double range, int divisions)
        {
            if (range <= 0.0)
                return 1.0;
            double rough = range / divisions;
            double magnitude = System.Math.Pow(10.0, System.Math.Floor(System.Math.Log10(rough)));
            double normalized = rough / magnitude;
            return (normalized < 1.5 ? 1.0 : (normalized < 3.0 ? 2.0 : (normalized < 7.0 ? 5.0 : 10.0))) * magnitude;
        }

        private static string FormatValue(double value)
        {
            // A value within 1e-9 of an integer uses the integer format. Other values use one of
            // two formats, chosen by whether the absolute value is below 1.
            if (!(System.Math.Abs(value - System.Math.Round(value)) < 1E-09))
                return value.ToString(System.Math.Abs(value) < 1.0 ? Resources.Strings.lf() : Resources.Strings.lF(), ChartControl.Culture);
            return value.ToString(Resources.Strings.Ks(), ChartControl.Culture);
        }

        /// <summary>
        /// Draws into the given bounds, with every margin, font offset and pen width multiplied by
        /// scale. The steps run in order: grid and axes, axis titles, then reference lines, series
        /// and markers inside the plot clip, then bands below the plot, and finally the legend on
        /// top of everything.
        /// </summary>
        public void DrawChart(System.Drawing.Graphics graphics, System.Drawing.Rectangle bounds, float scale)
        {
            const System.Windows.Forms.TextFormatFlags noPadding = System.Windows.Forms.TextFormatFlags.NoPadding;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Without series nothing else is drawn, even when Points or ReferenceLines hold
            // entries.
            if (this.Series.Count == 0)
            {
                using (System.Drawing.Font emptyFont = new System.Drawing.Font(Resources.Strings.cT(), 10f))
                    System.Windows.Forms.TextRenderer.DrawText(graphics, Resources.Strings.lG(), emptyFont, bounds, MainForm.MutedTextColor, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                return;
            }

            // Series points and marker points are pooled only to derive the automatic axis limits.
            System.Collections.Generic.List<double[]> allPoints = this.Series
                .SelectMany(series => series.Points)
                .Concat(this.Points.Select(point => new double[] { point.X, point.Y }))
                .ToList();

            // The automatic x minimum always includes 0, so data spanning x 5..40 gives minX 0.
            // The y minimum is never taken from the data; values below it are squeezed by toPoint
            // and cut off by the clip.
            double minX = this.FixedMinX ?? (allPoints.Count > 0 ? System.Math.Min(0.0, allPoints.Min(p => p[0])) : 0.0);
            double maxX = this.FixedMaxX ?? (allPoints.Count > 0 ? allPoints.Max(p => p[0]) : 1.0);
            double minY = this.FixedMinY.GetValueOrDefault();
            // The automatic y maximum is the larger of the data maximum and the highest reference
            // line, plus 8% headroom. Data max 50 with a reference line at 60 gives 64.8.
            double maxY = this.FixedMaxY ?? System.Math.Max(
                allPoints.Count > 0 ? allPoints.Max(p => p[1]) : 1.0,
                this.ReferenceLines.Count > 0 ? this.ReferenceLines.Max(line => line.Value) : 0.0) * 1.08;
            // Widens a degenerate range by 1 so the screen mappings never divide by zero.
            if (maxX <= minX)
                maxX = minX + 1.0;
            if (maxY <= minY)
                maxY = minY + 1.0;
            double yStep = ChartControl.NiceStep(maxY - minY, 6);
            double xStep = this.FixedXStep ?? ChartControl.NiceStep(maxX - minX, 8);
            // Rounds maxY up to a whole number of steps so the top grid line sits on the plot
            // edge. For 64.8: the step is 10, ceil(6.48) = 7, so maxY = 70. The -1e-9 keeps an
            // exact multiple from being pushed a full step higher by float error.
            maxY = System.Math.Ceiling(maxY / yStep - 1E-09) * yStep;

            using (System.Drawing.Font titleFont = new System.Drawing.Font(Resources.Strings.la(), 9f))
            {
                // Declared outside a using block, so the finally clause is what disposes it on
                // every exit path, including the early returns.
                System.Drawing.Font labelFont = new System.Drawing.Font(Resources.Strings.cT(), 8f);
                try
                {
                    // Each band row takes 12*scale of height plus a 4*scale gap below the plot.
                    // The left margin grows to fit the longest band label plus 12*scale.
                    int bandHeight = (int)(12f * scale);
                    int bandCount = this.Bands.Count(band => band.Ranges != null);
                    int bandLabelWidth = this.Bands
                        .Where(band => band.Ranges != null)
                        .Select(band => System.Windows.Forms.TextRenderer.MeasureText(graphics, band.Label, labelFont, System.Drawing.Size.Empty, noPadding).Width + (int)(12f * scale))
                        .DefaultIfEmpty(0)
                        .Max();
                    int left = bounds.X + System.Math.Max((int)(58f * scale), bandLabelWidth);
                    int right = bounds.Right - (int)(16f * scale);
                    // The top margin grows from 12 to 34 (scaled) to leave room for a title.
                    int top = bounds.Y + (int)((string.IsNullOrEmpty(this.Title) ? 12 : 34) * scale);
                    int bottom = bounds.Bottom - (int)(46f * scale) - bandCount * (bandHeight + (int)(4f * scale));
                    // Below 50 by 40 pixels of plot area the chart is abandoned; the title is not
                    // drawn either.
                    if (right - left < 50 || bottom - top < 40)
                        return;
                    if (!string.IsNullOrEmpty(this.Title))
                        System.Windows.Forms.TextRenderer.DrawText(graphics, this.Title, titleFont, new System.Drawing.Point(left, bounds.Y + (int)(8f * scale)), MainForm.PrimaryColor, noPadding);

                    // Linear maps from the data range to the plot pixels. The y map is inverted
                    // because screen y grows downward.
                    System.Func<double, float> toScreenX = x => (float)(left + (x - minX) / (maxX - minX) * (right - left));
                    System.Func<double, float> toScreenY = y => (float)(bottom - (y - minY) / (maxY - minY) * (bottom - top));
                    // Clamps y to one full range beyond each limit before mapping, so extreme
                    // values stay near the plot and the clip hides the excess. With 0..70 the
                    // clamp is [-70, 140]. X is not clamped.
                    System.Func<double[], System.Drawing.PointF> toPoint = p => new System.Drawing.PointF(
                        toScreenX(p[0]),
                        toScreenY(System.Math.Max(minY - (maxY - minY), System.Math.Min(maxY + (maxY - minY), p[1]))));

                    using (System.Drawing.Pen gridPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(234, 237, 241)))
                    {
                        using (System.Drawing.Pen axisPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(160, 168, 178)))
                        {
                            // Horizontal grid lines run from minY in steps of yStep up to maxY
                            // plus a float tolerance. Each label is right-aligned 6*scale left of
                            // the axis and centred on its line.
                            double yValue = minY;
                            while (yValue <= maxY + 1E-09)
                            {
                                graphics.DrawLine(gridPen, (float)left, toScreenY(yValue), (float)right, toScreenY(yValue));
                                string yLabel = ChartControl.FormatValue(yValue);
                                System.Drawing.Size yLabelSize = System.Windows.Forms.TextRenderer.MeasureText(graphics, yLabel, labelFont, System.Drawing.Size.Empty, noPadding);
                                System.Windows.Forms.TextRenderer.DrawText(graphics, yLabel, labelFont, new System.Drawing.Point(left - yLabelSize.Width - (int)(6f * scale), (int)toScreenY(yValue) - yLabelSize.Height / 2), MainForm.MutedTextColor, noPadding);
                                yValue += yStep;
                            }
                            // The x grid starts at the first multiple of xStep at or above minX,
                            // so ticks fall on round values even when minX is not one. Each label
                            // is centred under its line.
                            double xValue = System.Math.Ceiling(minX / xStep - 1E-09) * xStep;
                            while (xValue <= maxX + 1E-09)
                            {
                                graphics.DrawLine(gridPen, toScreenX(xValue), (float)top, toScreenX(xValue), (float)bottom);
                                string xLabel = this.LabelFormatter != null ? this.LabelFormatter(xValue) : ChartControl.FormatValue(xValue);
                                System.Drawing.Size xLabelSize = System.Windows.Forms.TextRenderer.MeasureText(graphics, xLabel, labelFont, System.Drawing.Size.Empty, noPadding);
                                System.Windows.Forms.TextRenderer.DrawText(graphics, xLabel, labelFont, new System.Drawing.Point((int)toScreenX(xValue) - xLabelSize.Width / 2, bottom + (int)(5f * scale)), MainForm.MutedTextColor, noPadding);
                                xValue += xStep;
                            }
                            graphics.DrawLine(axisPen, left, bottom, right, bottom);
                            graphics.DrawLine(axisPen, left, top, left, bottom);
                        }
                    }

                    // The x title sits below the tick labels, centred across the plot width.
                    System.Drawing.Rectangle xTitleRect = new System.Drawing.Rectangle(left, bottom + (int)(20f * scale), right - left, (int)(16f * scale));
                    System.Windows.Forms.TextRenderer.DrawText(graphics, this.XAxisTitle, labelFont, xTitleRect, MainForm.MutedTextColor, noPadding | System.Windows.Forms.TextFormatFlags.HorizontalCenter);

                    // Saves the transform, moves the origin to the left edge at mid-height and
                    // rotates by -90° so the y title reads bottom-to-top. The title is centred by
                    // half its measured width, and the saved state is restored before anything
                    // else is drawn.
                    System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
                    graphics.TranslateTransform((float)(bounds.X + (int)(4f * scale)), (top + bottom) / 2f);
                    graphics.RotateTransform(-90f);
                    System.Drawing.Size yTitleSize = System.Windows.Forms.TextRenderer.MeasureText(graphics, this.YAxisTitle, labelFont);
                    using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(MainForm.MutedTextColor))
                        graphics.DrawString(this.YAxisTitle, labelFont, brush, -yTitleSize.Width / 2f, 0f);
                    graphics.Restore(state);

                    // The current clip is kept and replaced by the plot area padded by a couple of
                    // pixels, so lines on the edges are not trimmed. It is restored before the
                    // bands, which lie outside the plot.
                    System.Drawing.Region clip = graphics.Clip;
                    graphics.SetClip(new System.Drawing.Rectangle(left, top - 2, right - left + 2, bottom - top + 4));

                    // Each reference line spans the full plot width. Its label is right-aligned
                    // just above the line, on a white background.
                    foreach (ChartControl.ReferenceLine line in this.ReferenceLines)
                    {
                        System.Drawing.Pen linePen = new System.Drawing.Pen(line.Color, 1.4f * scale);
                        linePen.DashStyle = line.Dashed ? System.Drawing.Drawing2D.DashStyle.Dash : System.Drawing.Drawing2D.DashStyle.Solid;
                        using (linePen)
                        {
                            graphics.DrawLine(linePen, (float)left, toScreenY(line.Value), (float)right, toScreenY(line.Value));
                            System.Drawing.Size lineLabelSize = System.Windows.Forms.TextRenderer.MeasureText(graphics, line.Label, labelFont, System.Drawing.Size.Empty, noPadding);
                            System.Windows.Forms.TextRenderer.DrawText(graphics, line.Label, labelFont, new System.Drawing.Point(right - lineLabelSize.Width - (int)(4f * scale), (int)toScreenY(line.Value) - lineLabelSize.Height - (int)(1f * scale)), line.Color, System.Drawing.Color.White, noPadding);
                        }
                    }

                    foreach (ChartControl.LineSeries series in this.Series)
                    {
                        // Points with a NaN or infinite y are dropped and their neighbours are
                        // joined directly, so the line bridges the gap. A series with fewer than
                        // two valid points is not drawn.
                        System.Drawing.PointF[] screenPoints = series.Points
                            .Where(p => !double.IsNaN(p[1]) && !double.IsInfinity(p[1]))
                            .Select(toPoint)
                            .ToArray();
                        if (screenPoints.Length >= 2)
                        {
                            System.Drawing.Pen seriesPen = new System.Drawing.Pen(series.Color, series.LineWidth * scale);
                            seriesPen.DashStyle = series.Dashed ? System.Drawing.Drawing2D.DashStyle.Dash : System.Drawing.Drawing2D.DashStyle.Solid;
                            seriesPen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                            using (seriesPen)
                                graphics.DrawLines(seriesPen, screenPoints);
                        }
                    }

                    foreach (ChartControl.DataPoint point in this.Points)
                    {
                        // A marker whose label sits above is drawn larger, and the white outline
                        // sets each marker apart from the lines beneath it.
                        float radius = (point.LabelAbove ? 6f : 4.5f) * scale;
                        float px = toScreenX(point.X);
                        float py = toScreenY(point.Y);
                        using (System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(point.Color))
                            graphics.FillEllipse(fill, px - radius, py - radius, radius * 2f, radius * 2f);
                        using (System.Drawing.Pen outline = new System.Drawing.Pen(System.Drawing.Color.White, 1.6f * scale))
                            graphics.DrawEllipse(outline, px - radius, py - radius, radius * 2f, radius * 2f);
                        if (!string.IsNullOrEmpty(point.Label))
                        {
                            System.Drawing.Size pointLabelSize = System.Windows.Forms.TextRenderer.MeasureText(graphics, point.Label, labelFont, System.Drawing.Size.Empty, noPadding);
                            // The label goes to the right of the marker and flips to its left when
                            // it would run past the right edge of the plot.
                            int labelX = (int)(px + radius + 4f * scale);
                            if (labelX + pointLabelSize.Width > right)
                                labelX = (int)(px - radius - 4f * scale) - pointLabelSize.Width;
                            int labelY = point.LabelAbove ? (int)(py - radius - pointLabelSize.Height) : (int)(py + radius + 1f * scale);
                            System.Windows.Forms.TextRenderer.DrawText(graphics, point.Label, labelFont, new System.Drawing.Point(labelX, labelY), point.Color, System.Drawing.Color.White, noPadding);
                        }
                    }

                    graphics.Clip = clip;

                    // Bands stack downward from 40*scale below the plot. Each row shows its label
                    // left of the plot, a grey full-width track, and coloured segments for each
                    // range trimmed to [minX, maxX]. A range lying wholly outside gives end <=
                    // start and is skipped; any other segment is at least 1 pixel wide.
                    int bandY = bottom + (int)(40f * scale);
                    foreach (ChartControl.RangeBand band in this.Bands.Where(item => item.Ranges != null))
                    {
                        System.Drawing.Size bandLabelSize = System.Windows.Forms.TextRenderer.MeasureText(graphics, band.Label, labelFont, System.Drawing.Size.Empty, noPadding);
                        System.Windows.Forms.TextRenderer.DrawText(graphics, band.Label, labelFont, new System.Drawing.Point(left - bandLabelSize.Width - (int)(6f * scale), bandY - (int)(1f * scale)), MainForm.MutedTextColor, noPadding);
                        using (System.Drawing.SolidBrush background = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 242, 245)))
                            graphics.FillRectangle(background, left, bandY, right - left, bandHeight);
                        using (System.Drawing.SolidBrush bandBrush = new System.Drawing.SolidBrush(band.Color))
                        {
                            foreach (System.ValueTuple<double, double> range in band.Ranges)
                            {
                                float start = toScreenX(System.Math.Max(minX, range.Item1));
                                float end = toScreenX(System.Math.Min(maxX, range.Item2));
                                if (end > start)
                                    graphics.FillRectangle(bandBrush, start, (float)bandY, System.Math.Max(1f, end - start), (float)bandHeight);
                            }
                        }
                        bandY += bandHeight + (int)(4f * scale);
                    }

                    // Only named series appear in the legend, in Series order.
                    System.Collections.Generic.List<(string Name, System.Drawing.Color Color, bool Dashed)> legend = this.Series
                        .Where(series => !string.IsNullOrEmpty(series.Name))
                        .Select(series => (series.Name, series.Color, series.Dashed))
                        .ToList();
                    int legendY = top + (int)(6f * scale);
                    // The width is the longest name plus 34*scale for the sample line and padding.
                    int legendWidth = legend.Count > 0
                        ? legend.Max(entry => System.Windows.Forms.TextRenderer.MeasureText(graphics, entry.Name, labelFont, System.Drawing.Size.Empty, noPadding).Width) + (int)(34f * scale)
                        : 0;
                    if (legend.Count <= 0)
                        return;
                    // Each legend row is 17*scale tall, plus 6*scale of padding, anchored near the
                    // top-left or top-right of the plot.
                    System.Drawing.Rectangle legendRect = this.LegendOnLeft
                        ? new System.Drawing.Rectangle(left + (int)(10f * scale), legendY - (int)(4f * scale), legendWidth + (int)(8f * scale), legend.Count * (int)(17f * scale) + (int)(6f * scale))
                        : new System.Drawing.Rectangle(right - (int)(8f * scale) - legendWidth - (int)(8f * scale), legendY - (int)(4f * scale), legendWidth + (int)(8f * scale), legend.Count * (int)(17f * scale) + (int)(6f * scale));
                    // An alpha of 235 leaves the lines beneath faintly visible through the legend.
                    using (System.Drawing.SolidBrush legendBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, System.Drawing.Color.White)))
                        graphics.FillRectangle(legendBrush, legendRect);
                    using (System.Drawing.Pen borderPen = new System.Drawing.Pen(MainForm.BorderColor))
                        graphics.DrawRectangle(borderPen, legendRect);
                    // Each entry draws an 18*scale sample line in the series colour and dash
                    // style, then the name beside it.
                    foreach ((string Name, System.Drawing.Color Color, bool Dashed) entry in legend)
                    {
                        System.Drawing.Pen entryPen = new System.Drawing.Pen(entry.Color, 2.2f * scale);
                        entryPen.DashStyle = entry.Dashed ? System.Drawing.Drawing2D.DashStyle.Dash : System.Drawing.Drawing2D.DashStyle.Solid;
                        using (entryPen)
                        {
                            graphics.DrawLine(entryPen, legendRect.X + (int)(6f * scale), legendY + (int)(7f * scale), legendRect.X + (int)(24f * scale), legendY + (int)(7f * scale));
                        }
                        System.Windows.Forms.TextRenderer.DrawText(graphics, entry.Name, labelFont, new System.Drawing.Point(legendRect.X + (int)(30f * scale), legendY), MainForm.TextColor, noPadding);
                        legendY += (int)(17f * scale);
                    }
                }
                finally
                {
                    labelFont?.Dispose();
                }
            }
        }

        /// <summary>
        /// Points hold [x, y] arrays. LineWidth is in unscaled units and is multiplied by the
        /// drawing scale.
        /// </summary>
        internal sealed class LineSeries
        {
            public string Name;
            public System.Collections.Generic.List<double[]> Points;
            public System.Drawing.Color Color;
            public bool Dashed;
            public float LineWidth = 2f;
        }

        /// <summary>
        /// LabelAbove also picks the larger marker radius, 6 instead of 4.5 before scaling.
        /// </summary>
        internal sealed class DataPoint
        {
            public string Label;
            public double X;
            public double Y;
            public System.Drawing.Color Color;
            public bool LabelAbove;
        }

        /// <summary>
        /// Reference lines are dashed unless Dashed is cleared.
        /// </summary>
        internal sealed class ReferenceLine
        {
            public string Label;
            public double Value;
            public System.Drawing.Color Color;
            public bool Dashed = true;
        }

        /// <summary>
        /// Ranges are (start, end) pairs in x units; a null list leaves the band out entirely.
        /// </summary>
        internal sealed class RangeBand
        {
            public string Label;
            public System.Collections.Generic.List<System.ValueTuple<double, double>> Ranges;
            public System.Drawing.Color Color;
        }
    }
}
