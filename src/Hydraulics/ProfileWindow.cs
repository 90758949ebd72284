/*
 * Renders one of two diagrams of an IrrigationDesigner.DesignReport onto a Canvas with a fixed
 * logical size of 1200×640. Modo.Calha runs DrawChannel, which draws one zone's body, outlets,
 * piping and side panels. Modo.Reservatorio runs DrawReservoir, which draws one month of the tank
 * water balance. The window hosts that canvas inside a Viewbox, and every toolbar change goes
 * through Redraw, which clears the canvas and repaints it from the report. The static RenderPng,
 * SavePng and ExportPng paths call the same drawers without user interaction and encode the result
 * as PNG. Every shape is placed at absolute canvas coordinates, and small private helpers build
 * the text, brushes, pipe fittings, arrows and dimension lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Strings = Resources.Strings;

namespace Hydraulics
{
    /// <summary>
    /// The window's state is the report, the current mode and the controls built in the
    /// constructor; drawing itself lives in static methods so export code can reuse it without an
    /// instance.
    /// </summary>
    internal sealed class ProfileWindow : Window
    {
        /// <summary>
        /// Picks which drawer runs and what the selected index means: a zone index for Calha, a
        /// month index from 0 to 11 for Reservatorio.
        /// </summary>
        public enum Modo
        {
            Calha,
            Reservatorio,
        }

        /// <summary>
        /// Logical width that every hard-coded x coordinate in the drawers assumes; RenderPng
        /// multiplies it by dpi/96 to get pixels.
        /// </summary>
        public const double CanvasWidth = 1200;

        /// <summary>
        /// Logical height matching CanvasWidth; legends are drawn near y 606–610, just inside this
        /// bound.
        /// </summary>
        public const double CanvasHeight = 640;

        /// <summary>
        /// Read on every redraw; nothing in this class writes to it.
        /// </summary>
        private readonly IrrigationDesigner.DesignReport report;

        /// <summary>
        /// The one canvas the window draws on; its size is fixed and only the surrounding Viewbox
        /// scales it.
        /// </summary>
        private readonly Canvas canvas;

        /// <summary>
        /// Lists zone names in report order, so its SelectedIndex is passed straight to DrawChannel
        /// as the zone index.
        /// </summary>
        private readonly ComboBox zoneCombo;

        /// <summary>
        /// Lists the month labels; its SelectedIndex is passed straight to DrawReservoir as the
        /// month index.
        /// </summary>
        private readonly ComboBox monthCombo;

        /// <summary>
        /// Wraps the zone selector so UpdateMode can hide it as a unit when the mode is not Calha.
        /// </summary>
        private readonly StackPanel zonePanel;

        /// <summary>
        /// Wraps the month selector and its arrow buttons so UpdateMode can hide them as a unit
        /// outside Reservatorio mode.
        /// </summary>
        private readonly StackPanel monthPanel;

        private readonly TextBlock hintText;

        private readonly Button modeButton;

        /// <summary>
        /// Current diagram; only the constructor and OnToggleMode change it, and UpdateMode must
        /// run after each change to sync the toolbar and repaint.
        /// </summary>
        private Modo mode;

        /// <summary>
        /// Builds the whole UI in code, then applies initialIndex to the combo that belongs to
        /// initialMode; the other combo starts at 0. Setting either selection raises its
        /// SelectionChanged handler, so the first draw happens inside this constructor.
        /// </summary>
        public ProfileWindow(IrrigationDesigner.DesignReport report, Modo initialMode, int initialIndex = 0)
        {
            this.report = report;
            mode = initialMode;
            Title = Strings.aBq();
            Width = 1240;
            Height = 780;
            MinWidth = 900;
            MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));
            FontFamily = new FontFamily(Strings.cT());
            FontSize = 12;

            DockPanel root = new DockPanel { Margin = new Thickness(8) };
            StackPanel toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(toolbar, Dock.Top);

            modeButton = new Button { Width = 200, Height = 28, Margin = new Thickness(0, 0, 12, 0) };
            modeButton.Click += OnToggleMode;
            toolbar.Children.Add(modeButton);

            zonePanel = new StackPanel { Orientation = Orientation.Horizontal };
            zonePanel.Children.Add(new TextBlock { Text = Strings.aBR(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            zoneCombo = new ComboBox { Width = 160 };
            // A null Zones list leaves the combo empty; DrawChannel then shows its message text
            // instead of a diagram.
            if (report.Zones != null)
            {
                foreach (IrrigationDesigner.ZoneResult item in report.Zones)
                    zoneCombo.Items.Add(item.Name);
            }
            // The handler is attached before SelectedIndex is set further down, so that assignment
            // triggers a Redraw.
            zoneCombo.SelectionChanged += OnZoneChanged;
            zonePanel.Children.Add(zoneCombo);
            toolbar.Children.Add(zonePanel);

            monthPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Button previousButton = new Button { Content = Strings.aBr(), Width = 32, Height = 28, Margin = new Thickness(0, 0, 4, 0), ToolTip = Strings.aBS() };
            Button nextButton = new Button { Content = Strings.aBs(), Width = 32, Height = 28, Margin = new Thickness(4, 0, 0, 0), ToolTip = Strings.aBT() };
            monthCombo = new ComboBox { Width = 140 };
            // The month arithmetic elsewhere (Min(11, …), the % 12 in the arrow handlers, the
            // 12-cell strip) assumes this list has twelve entries.
            foreach (string month in Calculator.RainwaterTables.MonthLabels)
                monthCombo.Items.Add(month);
            monthCombo.SelectionChanged += OnMonthChanged;
            previousButton.Click += OnPreviousMonth;
            nextButton.Click += OnNextMonth;
            monthPanel.Children.Add(new TextBlock { Text = Strings.aBt(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            monthPanel.Children.Add(previousButton);
            monthPanel.Children.Add(monthCombo);
            monthPanel.Children.Add(nextButton);
            toolbar.Children.Add(monthPanel);

            // Shows a mode-dependent hint next to the selectors; UpdateMode rewrites its text on
            // every mode change.
            hintText = new TextBlock { FontWeight = FontWeights.Bold, Foreground = TitleBrush(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            toolbar.Children.Add(hintText);
            root.Children.Add(toolbar);

            // Docked to the bottom and added before the canvas frame, so the frame, added last to
            // the DockPanel, fills the remaining space.
            StackPanel footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            // IsCancel makes the Escape key press this button, which closes the window through
            // OnClose.
            Button closeButton = new Button { Content = Strings.Dx(), Width = 90, Height = 28, IsCancel = true };
            closeButton.Click += OnClose;
            footer.Children.Add(closeButton);
            root.Children.Add(footer);

            // The canvas keeps its 1200×640 size and the Viewbox with Stretch.Uniform scales it to
            // the frame, keeping its aspect ratio and leaving the drawers' coordinates unchanged
            // at any window size.
            canvas = new Canvas { Width = CanvasWidth, Height = CanvasHeight, Background = Brushes.White };
            Border frame = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(176, 176, 176)),
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Child = new Viewbox { Stretch = Stretch.Uniform, Child = canvas },
            };
            root.Children.Add(frame);

            Content = root;
            // Clamps initialIndex into the zone range only in Calha mode. For example, with 3
            // zones and initialIndex 5 the selection becomes Min(2, 5) = 2; in Reservatorio mode
            // it is 0.
            if (zoneCombo.Items.Count > 0)
                zoneCombo.SelectedIndex = Math.Max(0, Math.Min(zoneCombo.Items.Count - 1, initialMode == Modo.Calha ? initialIndex : 0));
            // In Reservatorio mode the month index is clamped to 0..11, so 14 becomes 11 and -2
            // becomes 0; in Calha mode the month combo starts at 0.
            monthCombo.SelectedIndex = initialMode == Modo.Reservatorio ? Math.Max(0, Math.Min(11, initialIndex)) : 0;
            // Runs after both selections so the button caption, hint and panel visibility match
            // the starting mode, then draws once more with the final state.
            UpdateMode();
        }

        /// <summary>
        /// Syncs the toolbar with the mode field and repaints; OnToggleMode and the constructor
        /// both call it.
        /// </summary>
        private void UpdateMode()
        {
            modeButton.Content = mode == Modo.Calha ? Strings.aBu() : Strings.aBU();
            // Reservoir data counts as present only when the balance exists, is enabled and has
            // exactly twelve months.
            bool hasBalance = report.WaterBalance != null && report.WaterBalance.Enabled && report.WaterBalance.Months.Count == 12;
            // In Calha mode the toggle is disabled when there is no usable balance; in
            // Reservatorio mode it stays enabled so the user can always switch back.
            modeButton.IsEnabled = hasBalance || mode == Modo.Reservatorio;
            zonePanel.Visibility = mode == Modo.Calha ? Visibility.Visible : Visibility.Collapsed;
            monthPanel.Visibility = mode == Modo.Reservatorio ? Visibility.Visible : Visibility.Collapsed;
            hintText.Text = mode == Modo.Calha ? Strings.aBv() : Strings.aBV();
            Redraw();
        }

        /// <summary>
        /// Repaints the whole canvas for the current mode. Math.Max maps a SelectedIndex of -1 (no
        /// selection, e.g. an empty zone combo) to 0; the drawers clamp the upper end themselves.
        /// </summary>
        private void Redraw()
        {
            if (canvas == null)
                return;
            if (mode == Modo.Calha)
                DrawChannel(canvas, report, Math.Max(0, zoneCombo.SelectedIndex));
            else
                DrawReservoir(canvas, report, Math.Max(0, monthCombo.SelectedIndex));
        }

        /// <summary>
        /// Chooses a month to open the reservoir view on. It returns the month with the largest
        /// Deficit; if no Deficit exceeds 1e-9, it returns the month with the largest Overflow;
        /// with no balance or no months it returns 0. The strict comparison against peak + 1e-9
        /// keeps the earliest month on ties: deficits [0, 3, 3, 1] give 1, and deficits all zero
        /// with overflows [0, 2, 5] give 2. The Enabled flag is not checked here.
        /// </summary>
        public static int FindBestIndex(IrrigationDesigner.DesignReport report)
        {
            IrrigationDesigner.WaterBalance balance = report.WaterBalance;
            if (balance == null || balance.Months.Count == 0)
                return 0;
            int best = 0;
            // Starting at -1 lets the first non-negative value win the first comparison, so best
            // always points at a real month.
            double peak = -1;
            for (int i = 0; i < balance.Months.Count; i++)
            {
                if (balance.Months[i].Deficit > peak + 1E-09)
                {
                    peak = balance.Months[i].Deficit;
                    best = i;
                }
            }
            // A deficit result wins outright; the overflow pass runs only when every Deficit is
            // effectively zero.
            if (peak > 1E-09)
                return best;
            // Resetting peak starts the overflow search fresh; if every Overflow is also zero, the
            // first month wins again and 0 is returned.
            peak = -1;
            for (int i = 0; i < balance.Months.Count; i++)
            {
                if (balance.Months[i].Overflow > peak + 1E-09)
                {
                    peak = balance.Months[i].Overflow;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Draws into a new Canvas that is never placed in a window and returns PNG bytes. The
        /// pixel size is the logical size scaled by dpi/96 and rounded up: at 96 dpi the image is
        /// 1200×640, and at 144 dpi it is Ceiling(1200·1.5) = 1800 by 960. index goes straight to
        /// the drawer, which clamps it.
        /// </summary>
        public static byte[] RenderPng(IrrigationDesigner.DesignReport report, Modo mode, int index, double dpi, out int pixelWidth, out int pixelHeight)
        {
            Canvas target = new Canvas { Width = CanvasWidth, Height = CanvasHeight, Background = Brushes.White };
            if (mode == Modo.Calha)
                DrawChannel(target, report, index);
            else
                DrawReservoir(target, report, index);
            // The canvas has no parent, so no layout pass runs on its own. Measure, Arrange and
            // UpdateLayout position its children before rendering; RenderTargetBitmap captures an
            // element in its current layout.
            target.Measure(new Size(CanvasWidth, CanvasHeight));
            target.Arrange(new Rect(0, 0, CanvasWidth, CanvasHeight));
            target.UpdateLayout();
            // Ceiling keeps fractional results from cutting off the right or bottom edge, e.g. at
            // 100 dpi the width is Ceiling(1250) = 1250 and the height Ceiling(666.67) = 667.
            pixelWidth = (int)Math.Ceiling(CanvasWidth * dpi / 96.0);
            pixelHeight = (int)Math.Ceiling(CanvasHeight * dpi / 96.0);
            // The bitmap's dpi matches the requested dpi, so the 1200×640 logical canvas fills the
            // larger pixel grid instead of being drawn at 96-dpi size in a corner.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(target);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The encoder writes into memory and ToArray copies the result out before the stream
            // is disposed.
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Writes a 1200×640 image at 96 dpi; File.WriteAllBytes creates the file or overwrites an
        /// existing one, and the pixel sizes from RenderPng are ignored.
        /// </summary>
        public static void SavePng(IrrigationDesigner.DesignReport report, Modo mode, int index, string path)
        {
            int pixelWidth;
            int pixelHeight;
            File.WriteAllBytes(path, RenderPng(report, mode, index, 96.0, out pixelWidth, out pixelHeight));
        }

        /// <summary>
        /// Renders the whole window, toolbar and Close button included, rather than only the
        /// canvas. The window is shown far off-screen and kept out of the taskbar so it gets a real
        /// layout and template without being visible. The bitmap size is width and height cast to
        /// int (1240.7 becomes 1240) at 96 dpi, and the window is closed once the file is written.
        /// As with any WPF window, this must run on a UI thread.
        /// </summary>
        public static void ExportPng(IrrigationDesigner.DesignReport report, Modo mode, int index, string path, double width = 1240, double height = 780)
        {
            ProfileWindow window = new ProfileWindow(report, mode, index)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
                Width = width,
                Height = height,
                ShowInTaskbar = false,
            };
            // Show gives the window a live visual tree; the constructor has already drawn the
            // canvas for mode and index.
            window.Show();
            // Forces layout at exactly width×height so the capture matches the requested size even
            // if the window was not resized to it yet.
            window.Measure(new Size(width, height));
            window.Arrange(new Rect(0, 0, width, height));
            window.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create truncates an existing file at path, and disposing the stream flushes the
            // encoded PNG.
            using (FileStream stream = File.Create(path))
                encoder.Save(stream);
            window.Close();
        }

        /// <summary>
        /// Clears target and draws one zone. The drawing has a title, a body drawn as a rounded box
        /// or, for the circular method, a CapShape outline, with water filled in proportion to
        /// Radius. It adds outlet columns with reducers, risers and an elbow or tees joining a main
        /// pipe above a ground line, plus emitter tags, dimension lines, a cross-section panel, a
        /// summary panel and a legend. With more than four outlets it switches to a compact form
        /// showing outlets 1, 2 and the last one, with a break column between them. The index is
        /// clamped, so any int is accepted.
        /// </summary>
        public static void DrawChannel(Canvas target, IrrigationDesigner.DesignReport report, int index)
        {
            // One layout object holds the body edges and the compact flag; CapShape.BuildPath and
            // MapIndex read the same instance, so its fields must be set before those are used.
            ChannelLayout layout = new ChannelLayout();
            target.Children.Clear();
            // Without zones only a message is drawn; Clear has already run, so the previous
            // diagram disappears.
            if (report == null || report.Zones == null || report.Zones.Count == 0)
            {
                AddText(target, 40, 40, Strings.aBW(), 14, Brushes.DimGray);
                return;
            }
            // Clamps index into range: -1 becomes the first zone and 10 with three zones becomes
            // the third.
            IrrigationDesigner.ZoneResult zone = report.Zones[Math.Max(0, Math.Min(report.Zones.Count - 1, index))];
            IrrigationDesigner.HydraulicResult hydraulics = zone.Hydraulics;
            // At least one outlet is assumed, so segment, columns and the outlet lists below are
            // never empty and never divide by zero.
            int outletCount = Math.Max(1, zone.OutletCount);
            // The circular branch is chosen when Method equals Strings.aao() ignoring case; that
            // choice changes the body shape, the fill measure and the cross-section panel.
            bool isCircular = string.Equals(hydraulics.Method, Strings.aao(), StringComparison.OrdinalIgnoreCase);
            double length = zone.Length;
            // A zero or negative Length counts as missing: positions are then computed on a unit
            // length and a note replaces the length dimensions.
            bool hasLength = length > 1E-09;

            AddText(target, 20, 10, Strings.aBw() + zone.Name + Strings.aBX(), 15, TitleBrush(), true);
            AddText(target, 20, 32, string.Format(DisplayCulture, Strings.aBx(), zone.Flow, report.PumpFlow, zone.Demand, hydraulics.DistributesFlow ? Strings.aBy() : Strings.aBY()), 11, Brushes.DimGray);

            // Fixed body extent from x 70 to 740 and y 190 to 236; x 860 and beyond is left for
            // the two panels on the right.
            layout.Left = 70;
            layout.Right = 740;
            layout.Top = 190;
            double channelHeight = 46.0;
            layout.Bottom = layout.Top + channelHeight;
            double groundY = 470;

            // A band 64 px tall drawn 6 px above the body, with the flow label inside it and the
            // arrows below pointing down onto the body.
            Polygon cover = new Polygon();
            cover.Points = new PointCollection
            {
                new Point(layout.Left - 10, layout.Top - 6),
                new Point(layout.Right + 10, layout.Top - 6),
                new Point(layout.Right + 10, layout.Top - 70),
                new Point(layout.Left - 10, layout.Top - 70),
            };
            cover.Fill = new SolidColorBrush(Color.FromRgb(236, 239, 241));
            cover.Stroke = new SolidColorBrush(Color.FromRgb(144, 164, 174));
            cover.StrokeThickness = 1;
            target.Children.Add(cover);
            AddText(target, layout.Left, layout.Top - 66, string.Format(DisplayCulture, Strings.aBZ(), zone.Flow), 10, Brushes.DimGray);

            // Arrows start 30 px in and repeat every 90 px while x stays below Right: x = 100,
            // 190, …, 730, which gives eight arrows.
            for (double arrowX = layout.Left + 30; arrowX < layout.Right; arrowX += 90)
                DrawArrow(target, arrowX, layout.Top - 44, arrowX, layout.Top - 10, WaterBrush(), 1.2, 6);

            // Vertical light-to-dark fill for the rectangular body; the circular branch builds its
            // own pipeBrush.
            LinearGradientBrush bodyBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
            };
            bodyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(250, 251, 252), 0));
            bodyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(225, 231, 234), 0.65));
            bodyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(184, 196, 202), 1));
            // In the rectangular branch, the only place this value is used, isCircular is false,
            // so the corners get a radius of 6.
            double cornerRadius = isCircular ? channelHeight * 0.5 : 6;
            // Depth that counts as full: for the circular method, Diameter divided by 1000 and
            // halved; otherwise Velocity plus Step, the same sum the section panel uses as its
            // total height.
            double fullDepth = isCircular ? hydraulics.Diameter / 1000.0 / 2 : (hydraulics.Velocity + hydraulics.Step);
            // Radius over full depth, capped at 1, with 0.7 used when full depth is about zero.
            // For example, Velocity 0.3, Step 0.1 and Radius 0.2 give 0.2/0.4 = 0.5.
            double fillRatio = fullDepth > 1E-09 ? Math.Min(1, hydraulics.Radius / fullDepth) : 0.7;
            // Water height in pixels with a 6 px minimum so a little water always shows; a ratio
            // of 0.5 gives 46·0.5 = 23 px.
            double waterDepth = Math.Max(6, channelHeight * fillRatio);
            if (isCircular)
            {
                // Rounded-end radius is Min(46·1.15, 670/4) = Min(52.9, 167.5) = 52.9 px, and the
                // arcs span the full 46 px body height.
                CapShape cap = new CapShape();
                cap.Layout = layout;
                cap.Radius = Math.Min(channelHeight * 1.15, (cap.Layout.Right - cap.Layout.Left) / 4.0);
                cap.Thickness = channelHeight;
                // The delegate builds the outline shifted down by its argument: 4 for the shadow,
                // 0 for the body.
                Func<double, System.Windows.Media.Geometry> buildShape = cap.BuildPath;

                LinearGradientBrush pipeBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                };
                pipeBrush.GradientStops.Add(new GradientStop(Color.FromRgb(247, 249, 250), 0));
                pipeBrush.GradientStops.Add(new GradientStop(Color.FromRgb(221, 228, 232), 0.55));
                pipeBrush.GradientStops.Add(new GradientStop(Color.FromRgb(169, 183, 190), 1));

                // The shadow is added first so later shapes cover it; it is shifted 4 px down by
                // the geometry and 3 px right by the transform.
                target.Children.Add(new Path
                {
                    Data = buildShape(4),
                    Fill = new SolidColorBrush(Color.FromArgb(48, 38, 50, 56)),
                    RenderTransform = new TranslateTransform(3, 0),
                });
                // The same unshifted outline is reused for the fill, the water clip and the final
                // stroke so all three line up exactly.
                System.Windows.Media.Geometry outline = buildShape(0);
                target.Children.Add(new Path
                {
                    Data = outline,
                    Fill = pipeBrush,
                });
                // Intersecting a rectangle, from waterDepth above Bottom to 1 px below it, with
                // the outline makes the water follow the rounded ends instead of poking past them.
                PathGeometry waterGeometry = System.Windows.Media.Geometry.Combine(
                    new RectangleGeometry(new Rect(cap.Layout.Left, cap.Layout.Bottom - waterDepth, cap.Layout.Right - cap.Layout.Left, waterDepth + 1)),
                    outline,
                    GeometryCombineMode.Intersect,
                    null);
                target.Children.Add(new Path { Data = waterGeometry, Fill = WaterBrush(), Opacity = 0.55 });
                // A light horizontal stroke at 72% of the body height, inset 0.6·Radius from each
                // end so it stays off the curved parts.
                Line glint = new Line
                {
                    X1 = cap.Layout.Left + cap.Radius * 0.6,
                    Y1 = cap.Layout.Bottom - channelHeight * 0.28,
                    X2 = cap.Layout.Right - cap.Radius * 0.6,
                    Y2 = cap.Layout.Bottom - channelHeight * 0.28,
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    Opacity = 0.55,
                };
                target.Children.Add(glint);
                // Stroked after the fill, water and glint because later Canvas children paint on
                // top, so the border stays visible over the translucent water.
                target.Children.Add(new Path
                {
                    Data = outline,
                    Stroke = OutlineBrush(),
                    StrokeThickness = 2.4,
                });
                // An 8 px bar 4 px wider than the body on each side, sitting across the top edge.
                Rectangle rim = new Rectangle
                {
                    Width = cap.Layout.Right - cap.Layout.Left + 8,
                    Height = 8,
                    RadiusX = 4,
                    RadiusY = 4,
                    Fill = MetalBrush(true),
                    Stroke = OutlineBrush(),
                    StrokeThickness = 1,
                };
                Canvas.SetLeft(rim, cap.Layout.Left - 4);
                Canvas.SetTop(rim, cap.Layout.Top - 5);
                target.Children.Add(rim);
            }
            else
            {
                // Same size as the body, offset 3 px right and 4 px down, and added first so it
                // reads as a drop shadow.
                Rectangle shadow = new Rectangle
                {
                    Width = layout.Right - layout.Left,
                    Height = channelHeight,
                    Fill = new SolidColorBrush(Color.FromArgb(48, 38, 50, 56)),
                    RadiusX = cornerRadius,
                    RadiusY = cornerRadius,
                };
                Canvas.SetLeft(shadow, layout.Left + 3);
                Canvas.SetTop(shadow, layout.Top + 4);
                target.Children.Add(shadow);
                Rectangle body = new Rectangle
                {
                    Width = layout.Right - layout.Left,
                    Height = channelHeight,
                    Stroke = OutlineBrush(),
                    StrokeThickness = 2.4,
                    Fill = bodyBrush,
                    RadiusX = cornerRadius,
                    RadiusY = cornerRadius,
                };
                Canvas.SetLeft(body, layout.Left);
                Canvas.SetTop(body, layout.Top);
                target.Children.Add(body);
                // Bar 6 px wider than the body at each end, laid just over the top edge.
                Rectangle lip = new Rectangle
                {
                    Width = layout.Right - layout.Left + 12,
                    Height = 6,
                    Fill = new SolidColorBrush(Color.FromRgb(120, 144, 156)),
                    Stroke = OutlineBrush(),
                    StrokeThickness = 1,
                    RadiusX = 2,
                    RadiusY = 2,
                };
                Canvas.SetLeft(lip, layout.Left - 6);
                Canvas.SetTop(lip, layout.Top - 4);
                target.Children.Add(lip);
                // One 6 px post at each end, centred on the body's left and right edges.
                foreach (double postX in new double[] { layout.Left - 3, layout.Right - 3 })
                {
                    Rectangle post = new Rectangle
                    {
                        Width = 6,
                        Height = channelHeight + 2,
                        Fill = new SolidColorBrush(Color.FromRgb(144, 164, 174)),
                        Stroke = OutlineBrush(),
                        StrokeThickness = 1,
                        RadiusX = 2,
                        RadiusY = 2,
                    };
                    Canvas.SetLeft(post, postX);
                    Canvas.SetTop(post, layout.Top - 1);
                    target.Children.Add(post);
                }
                // Inset 3 px from each side, with its top at Bottom − waterDepth + 1 and height
                // waterDepth − 3, so its bottom sits 2 px above the body's bottom edge.
                Rectangle water = new Rectangle
                {
                    Width = layout.Right - layout.Left - 6,
                    Height = waterDepth - 3,
                    Fill = WaterBrush(),
                    Opacity = 0.55,
                    RadiusX = 4,
                    RadiusY = 4,
                };
                Canvas.SetLeft(water, layout.Left + 3);
                Canvas.SetTop(water, layout.Bottom - waterDepth + 1);
                target.Children.Add(water);
            }

            // Shows the Step value as a dashed measure from the body top down to the water
            // surface; the circular method skips it.
            if (!isCircular && hydraulics.Step > 0)
            {
                DrawLine(target, layout.Right + 6, layout.Top, layout.Right + 6, layout.Bottom - waterDepth, DimensionBrush(), 1, true);
                AddText(target, layout.Right + 10, layout.Top - 4, string.Format(DisplayCulture, Strings.aBz(), hydraulics.Step), 10, DimensionBrush(), true);
            }

            // Label for Radius and Tolerance·100, placed just above the water surface; ZIndex 50
            // keeps it above the separators and masks added later.
            Border depthTag = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                Padding = new Thickness(3, 0, 3, 0),
                Child = new TextBlock
                {
                    Text = string.Format(DisplayCulture, Strings.abA(), hydraulics.Radius, hydraulics.Tolerance * 100),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(13, 71, 161)),
                    FontFamily = new FontFamily(Strings.cT()),
                },
            };
            Canvas.SetLeft(depthTag, layout.Left + 4);
            Canvas.SetTop(depthTag, layout.Bottom - waterDepth - 15);
            Panel.SetZIndex(depthTag, 50);
            target.Children.Add(depthTag);

            // Outlet positions along the length, or along a length of 1 when the length is
            // missing; they are indexed by outlet number below.
            List<double> positions = IrrigationDesigner.SubdivideLength(hasLength ? length : 1, outletCount);
            // Per-outlet rate shown in captions: Rate when the flow is distributed, otherwise the
            // zone Demand.
            double rate = hydraulics.DistributesFlow ? hydraulics.Rate : zone.Demand;
            // Length of one outlet's share; with length 12 and 4 outlets each segment is 3.
            double segment = (hasLength ? length : 1) / outletCount;

            // More than four outlets switches to four columns: outlets 0 and 1, a gap column, and
            // the last outlet.
            layout.IsCompact = outletCount > 4;
            int columns = layout.IsCompact ? 4 : outletCount;
            double columnWidth = (layout.Right - layout.Left) / columns;
            // For 7 outlets the drawn outlets are {0, 1, 6}; MapIndex sends 6 to column 3.
            // Otherwise every outlet has its own column.
            List<int> indices = layout.IsCompact ? new List<int> { 0, 1, outletCount - 1 } : Enumerable.Range(0, outletCount).ToList();
            Func<int, int> mapIndex = layout.MapIndex;

            List<double> outletXs = new List<double>();
            foreach (int outletIndex in indices)
            {
                // Offset of the outlet inside its own segment as a fraction from 0.05 to 0.95, so
                // risers never sit on a column border. Example: segment 3, outlet 1 at position
                // 4.5 gives (4.5 − 3)/3 = 0.5 and x = 70 + 1.5·167.5 = 321.25.
                double offset = Math.Max(0.05, Math.Min(0.95, (positions[outletIndex] - outletIndex * segment) / segment));
                outletXs.Add(layout.Left + (mapIndex(outletIndex) + offset) * columnWidth);
            }

            // Dashed dividers between columns, slightly taller than the body; there are none with
            // a single column.
            for (int column = 1; column < columns; column++)
            {
                double separatorX = layout.Left + column * columnWidth;
                DrawLine(target, separatorX, layout.Top - 4, separatorX, layout.Bottom + 4, OutlineBrush(), 1.4, true);
            }

            // Column 2's extent; it is used only by the compact drawing, where that column is the
            // break.
            double gapLeft = layout.Left + 2 * columnWidth;
            double gapRight = layout.Left + 3 * columnWidth;
            double gapCenter = (gapLeft + gapRight) / 2.0;
            if (layout.IsCompact)
            {
                // White mask over the inside of column 2 that hides the body there, leaving 1 px
                // at each side so the separators stay visible.
                Rectangle gapMask = new Rectangle
                {
                    Width = columnWidth - 2,
                    Height = layout.Bottom - layout.Top + 70,
                    Fill = Brushes.White,
                };
                Canvas.SetLeft(gapMask, gapLeft + 1);
                Canvas.SetTop(gapMask, layout.Top - 3);
                target.Children.Add(gapMask);
                // Break marks 14 px inside each gap edge: 9 points alternating ±5 px, spanning
                // from 8 px above the body top to 8 px below its bottom.
                foreach (double zigX in new double[] { gapLeft + 14, gapRight - 14 })
                {
                    Polyline zigzag = new Polyline
                    {
                        Stroke = OutlineBrush(),
                        StrokeThickness = 1.6,
                    };
                    for (int step = 0; step <= 8; step++)
                        zigzag.Points.Add(new Point(zigX + (step % 2 == 0 ? -5 : 5), layout.Top - 8 + step * (channelHeight + 16) / 8.0));
                    target.Children.Add(zigzag);
                }
                TextBlock countText = new TextBlock
                {
                    Text = string.Format(DisplayCulture, Strings.aba(), outletCount),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = TitleBrush(),
                    FontFamily = new FontFamily(Strings.cT()),
                };
                // Measured off-tree so its width is known for centring in the gap.
                countText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(countText, gapCenter - countText.DesiredSize.Width / 2.0);
                Canvas.SetTop(countText, layout.Top + channelHeight / 2.0 - 10);
                target.Children.Add(countText);
                // Text about the hidden outlets: the format gets outletCount − 1 and the hidden
                // count outletCount − 3, with Strings.abb() used when that count is exactly one.
                string hiddenText = (outletCount - 3 == 1)
                    ? Strings.abb()
                    : string.Format(DisplayCulture, Strings.abB(), outletCount - 1, outletCount - 3);
                AddCenteredText(target, gapCenter, layout.Bottom + 30, hiddenText, 10, Brushes.DimGray);
                AddCenteredText(target, gapCenter, layout.Bottom + 46, Strings.abC(), 10, Brushes.DimGray);
            }

            // Full captions fit only in columns at least 210 px wide: 670/3 ≈ 223 qualifies, while
            // four columns (167.5 px) do not, so compact drawings always use the short captions.
            bool wideColumns = columnWidth >= 210;
            for (int column = 0; column < columns; column++)
            {
                // The gap column gets its own label with outletCount − 1 instead of an outlet
                // caption.
                if (layout.IsCompact && column == 2)
                {
                    AddBoxedLabel(target, layout.Left + (column + 0.5) * columnWidth, layout.Top - 34, string.Format(DisplayCulture, Strings.abc(), outletCount - 1), 9, Brushes.DimGray, true);
                    continue;
                }
                // Outlet numbers are 0-based here and shown as number + 1; in compact form column
                // 3 shows the last outlet.
                int number = layout.IsCompact ? (column == 3 ? outletCount - 1 : column) : column;
                double centerX = layout.Left + (column + 0.5) * columnWidth;
                string caption;
                if (wideColumns)
                {
                    caption = hydraulics.DistributesFlow
                        ? string.Format(DisplayCulture, Strings.abd(), number + 1, rate)
                        : string.Format(DisplayCulture, Strings.abD(), number + 1);
                    if (hasLength)
                        caption += string.Format(DisplayCulture, Strings.abE(), zone.SegmentLength > 0 ? zone.SegmentLength : length / outletCount);
                }
                else
                {
                    caption = Strings.abe() + (number + 1);
                }
                AddBoxedLabel(target, centerX, layout.Top - 34, caption, wideColumns ? 10 : 9, TitleBrush(), true);
            }

            // With narrow columns the per-outlet rate and segment length move into one summary
            // line on the cover row, 230 px in from the left edge.
            if (!wideColumns)
            {
                string summary = hydraulics.DistributesFlow
                    ? string.Format(DisplayCulture, Strings.abf(), outletCount, rate)
                    : string.Format(DisplayCulture, Strings.abF(), rate, outletCount);
                if (hasLength)
                    summary += string.Format(DisplayCulture, Strings.abG(), zone.SegmentLength > 0 ? zone.SegmentLength : length / outletCount);
                AddText(target, layout.Left + 230, layout.Top - 66, summary, 10, TitleBrush(), true);
            }

            // Riser width follows Pressure/6 clamped to 12–26 px and is kept under 30% of a
            // column. Pressure 120 gives 20 px, and four columns allow up to 50.25 px, so it stays
            // 20.
            double pipeWidth = Math.Max(12, Math.Min(26, zone.Pressure / 6.0));
            if (columns > 1)
                pipeWidth = Math.Min(pipeWidth, columnWidth * 0.3);
            double mainWidth = 16.0;
            // The main runs 40 px above ground at y 430; risers start 22 px below the body, at y
            // 258.
            double mainY = groundY - 40;
            double riserTop = layout.Bottom + 22;
            // The elbow is as wide as the wider of riser and main so it covers both joints, with a
            // bend radius of 95% of that width.
            double elbowSize = Math.Max(pipeWidth, mainWidth);
            double elbowRadius = elbowSize * 0.95;
            // The main starts where the first outlet's elbow ends and runs 30 px past the last
            // riser's right edge; outletXs is never empty because at least one outlet is drawn.
            double mainStart = outletXs.First() + elbowRadius - 1;
            double mainEnd = outletXs.Last() + pipeWidth / 2.0 + 30;
            // In compact form the main is split at the gap, 10 px inside each edge, with a glyph
            // between the two pieces.
            if (layout.IsCompact)
            {
                DrawHorizontalPipe(target, mainStart, gapLeft + 10, mainY - mainWidth / 2.0, mainWidth);
                DrawHorizontalPipe(target, gapRight - 10, mainEnd, mainY - mainWidth / 2.0, mainWidth);
                AddText(target, gapCenter - 8, mainY - 14, Strings.abg(), 18, TitleBrush(), true);
            }
            else
            {
                DrawHorizontalPipe(target, mainStart, mainEnd, mainY - mainWidth / 2.0, mainWidth);
            }
            // The shadow spans the full main length, gap included, 1 px under the pipe.
            Rectangle mainShadow = new Rectangle
            {
                Width = mainEnd - mainStart,
                Height = 4,
                Fill = new SolidColorBrush(Color.FromArgb(48, 38, 50, 56)),
            };
            Canvas.SetLeft(mainShadow, mainStart);
            Canvas.SetTop(mainShadow, mainY + mainWidth / 2.0 + 1);
            target.Children.Add(mainShadow);
            // indices and outletXs are in step, so n gives both the outlet number and its x
            // position.
            for (int n = 0; n < indices.Count; n++)
            {
                int outletIndex = indices[n];
                double outletX = outletXs[n];
                Ellipse outletShadow = new Ellipse
                {
                    Width = pipeWidth * 1.7,
                    Height = 6,
                    Fill = new SolidColorBrush(Color.FromRgb(38, 50, 56)),
                    Opacity = 0.75,
                };
                Canvas.SetLeft(outletShadow, outletX - pipeWidth * 0.85);
                Canvas.SetTop(outletShadow, layout.Bottom - 7);
                target.Children.Add(outletShadow);
                // A funnel from the body bottom to the riser top, narrowing from 1.8 times the
                // riser width to the riser width.
                DrawReducer(target, outletX, layout.Bottom, riserTop, pipeWidth * 1.8, pipeWidth);
                // The first drawn outlet turns into the main through an elbow, so its riser stops
                // where the elbow begins; the others end at the main's top edge and get a tee.
                if (n == 0)
                {
                    DrawRiser(target, outletX, riserTop, mainY - elbowRadius + 1, pipeWidth, false);
                    DrawElbow(target, outletX, mainY, elbowRadius, elbowSize);
                }
                else
                {
                    DrawRiser(target, outletX, riserTop, mainY - mainWidth / 2.0 + 1, pipeWidth, false);
                    DrawTee(target, outletX, mainY, pipeWidth, mainWidth);
                }
                DrawArrow(target, outletX, riserTop + 14, outletX, mainY - mainWidth / 2.0 - 14, WaterBrush(), 1.6, 7);
                // Uses the emitter's label and application rate when the Emitters list reaches
                // this outlet, otherwise a generated 1-based name and the zone's FlowPerOutlet.
                string emitterName = outletIndex < zone.Emitters.Count ? zone.Emitters[outletIndex].Label : Strings.aaH() + (outletIndex + 1).ToString(Strings.Fq());
                double emitterFlow = outletIndex < zone.Emitters.Count ? zone.Emitters[outletIndex].ApplicationRate : zone.FlowPerOutlet;
                // Tags alternate between 40 and 96 px below the riser top so neighbouring tags do
                // not overlap.
                double tagY = riserTop + 40.0 + (n % 2) * 56;
                Border tag = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(144, 164, 174)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 2, 5, 2),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = emitterName, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = TitleBrush(), FontFamily = new FontFamily(Strings.cT()) },
                            new TextBlock { Text = string.Format(DisplayCulture, Strings.abH(), zone.Pressure), FontSize = 10, FontWeight = FontWeights.Bold, FontFamily = new FontFamily(Strings.cT()) },
                            new TextBlock { Text = string.Format(DisplayCulture, Strings.abh(), emitterFlow), FontSize = 10, FontFamily = new FontFamily(Strings.cT()) },
                        },
                    },
                };
                // Measured before placement because its width decides which side of the riser it
                // goes on.
                tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double tagWidth = tag.DesiredSize.Width;
                // Flips the tag to the left of the riser if it would extend past a limit: in
                // compact form for columns 0 and 1 that limit is 40 px past the column's right
                // edge, otherwise x 850 (Right + 110).
                bool flipLeft = outletX + pipeWidth / 2.0 + 18 + tagWidth > (layout.IsCompact && mapIndex(outletIndex) < 2 ? layout.Left + (mapIndex(outletIndex) + 1) * columnWidth + 40 : layout.Right + 110);
                double tagX = flipLeft ? outletX - pipeWidth / 2.0 - 18 - tagWidth : outletX + pipeWidth / 2.0 + 18;
                double anchorX = flipLeft ? outletX - pipeWidth / 2.0 : outletX + pipeWidth / 2.0;
                // Leader line at tag y + 14 from the riser edge to the tag's near side, with a dot
                // at the riser end.
                DrawLine(target, anchorX, tagY + 14, flipLeft ? tagX + tagWidth : tagX, tagY + 14, new SolidColorBrush(Color.FromRgb(120, 144, 156)), 1, false);
                Ellipse anchorDot = new Ellipse
                {
                    Width = 5,
                    Height = 5,
                    Fill = new SolidColorBrush(Color.FromRgb(69, 90, 100)),
                };
                Canvas.SetLeft(anchorDot, anchorX - 2.5);
                Canvas.SetTop(anchorDot, tagY + 11.5);
                target.Children.Add(anchorDot);
                Canvas.SetLeft(tag, tagX);
                Canvas.SetTop(tag, tagY);
                target.Children.Add(tag);
            }

            DrawLine(target, layout.Left - 30, groundY, layout.Right + 30, groundY, new SolidColorBrush(Color.FromRgb(107, 91, 58)), 2.2, false);
            Rectangle groundFill = new Rectangle
            {
                Width = layout.Right - layout.Left + 60,
                Height = 8,
                Fill = new SolidColorBrush(Color.FromRgb(217, 203, 176)),
                Opacity = 0.45,
            };
            Canvas.SetLeft(groundFill, layout.Left - 30);
            Canvas.SetTop(groundFill, groundY + 1);
            target.Children.Add(groundFill);
            AddText(target, layout.Right + 34, groundY - 14, Strings.abI(), 10, new SolidColorBrush(Color.FromRgb(107, 91, 58)), true);
            if (layout.IsCompact)
                AddCenteredText(target, gapCenter, groundY + 12, string.Format(DisplayCulture, Strings.abi(), outletCount), 10, TitleBrush(), true);

            // Outflow arrow leaving the end of the main to the right.
            DrawArrow(target, mainEnd + 4, mainY, mainEnd + 50, mainY, WaterBrush(), 2, 8);

            // Moved 14 px lower in compact form to leave room for the outlet-count line centred
            // under the gap.
            AddText(target, layout.Left, groundY + (layout.IsCompact ? 30 : 16), string.Format(DisplayCulture, Strings.abJ(), hydraulics.Minimum, hydraulics.Margin, zone.FlowPerOutlet), 10, Brushes.DimGray);
            if (layout.IsCompact)
                AddText(target, layout.Left, groundY + 46, string.Format(DisplayCulture, Strings.abj(), outletCount), 10, Brushes.DimGray, true);
            if (hasLength)
            {
                // Overall length dimension across the body, 92 px above its top, with a different
                // format string in compact form.
                DrawHorizontalDimension(target, layout.Left, layout.Right, layout.Top - 92, string.Format(DisplayCulture, layout.IsCompact ? Strings.abk() : Strings.abK(), length), DimensionBrush());
                // Spacing is measured between the first two drawn outlets, which are outlets 0 and
                // 1 in both layouts; with a single outlet it becomes a plain text line.
                if (zone.UsesEmitters && outletXs.Count >= 2)
                    DrawHorizontalDimension(target, outletXs[0], outletXs[1], layout.Top - 116, string.Format(DisplayCulture, Strings.abL(), zone.Spacing), new SolidColorBrush(Color.FromRgb(142, 36, 170)));
                else if (zone.UsesEmitters)
                    AddText(target, layout.Left, layout.Top - 122, string.Format(DisplayCulture, Strings.abL(), zone.Spacing), 10, new SolidColorBrush(Color.FromRgb(142, 36, 170)), true);
            }
            else
            {
                AddText(target, layout.Left, layout.Top - 96, Strings.abl(), 10, DimensionBrush(), true);
            }

            // Cross-section panel in the right-hand area, 330×250 px at (860, 60).
            double panelX = 860;
            double panelY = 60;
            double panelWidth = 330;
            double panelHeight = 250;
            DrawPanel(target, panelX, panelY, panelWidth, panelHeight, Strings.abM());
            if (isCircular)
            {
                // Lower semicircle of radius 80: the counter-clockwise arc from the left point to
                // the right point passes below the centre on screen, giving an open U.
                double radius = 80;
                double circleX = panelX + panelWidth / 2.0;
                double circleY = panelY + 70;
                PathGeometry arcGeometry = new PathGeometry();
                PathFigure arcFigure = new PathFigure { StartPoint = new Point(circleX - radius, circleY), IsClosed = false };
                arcFigure.Segments.Add(new ArcSegment(new Point(circleX + radius, circleY), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true));
                arcGeometry.Figures.Add(arcFigure);
                target.Children.Add(new Path { Data = arcGeometry, Stroke = OutlineBrush(), StrokeThickness = 2.4 });
                // Small caps on both ends of the arc, centred on its end points.
                foreach (double endX in new double[] { circleX - radius, circleX + radius })
                {
                    Ellipse endCap = new Ellipse
                    {
                        Width = 9,
                        Height = 9,
                        Fill = MetalBrush(false),
                        Stroke = OutlineBrush(),
                        StrokeThickness = 1.2,
                    };
                    Canvas.SetLeft(endCap, endX - 4.5);
                    Canvas.SetTop(endCap, circleY - 7);
                    target.Children.Add(endCap);
                }
                PathGeometry waterArc = new PathGeometry();
                // Water rises from the bottom of the U by radius·fillRatio. The surface chord
                // follows from Pythagoras: fillRatio 0.5 gives a height of 40, a surface 40 px
                // below the centre, and a half-chord of √(6400 − 1600) ≈ 69.3. A ratio of 1 fills
                // the whole half-circle.
                double waterHeight = radius * Math.Min(1, fillRatio);
                double surfaceY = circleY + radius - waterHeight;
                double halfChord = Math.Sqrt(Math.Max(0, radius * radius - (surfaceY - circleY) * (surfaceY - circleY)));
                // Closed figure: the arc runs along the bottom from one chord end to the other,
                // and closing it draws the straight surface line.
                PathFigure waterFigure = new PathFigure { StartPoint = new Point(circleX - halfChord, surfaceY), IsClosed = true };
                waterFigure.Segments.Add(new ArcSegment(new Point(circleX + halfChord, surfaceY), new Size(radius, radius), 0, false, SweepDirection.Counterclockwise, true));
                waterArc.Figures.Add(waterFigure);
                target.Children.Add(new Path { Data = waterArc, Fill = WaterBrush(), Opacity = 0.55 });
                DrawHorizontalDimension(target, circleX - radius, circleX + radius, circleY - 12, string.Format(DisplayCulture, Strings.abm(), hydraulics.Diameter), DimensionBrush());
                AddCenteredText(target, circleX, circleY + radius + 8, string.Format(DisplayCulture, Strings.abN(), hydraulics.Radius), 11, Brushes.Black, true);
            }
            else
            {
                // Rectangular section 130 px wide. Friction is the base, Velocity the depth under
                // water and Step the part above, with height scaled by (Velocity + Step)/Friction
                // and capped at 120. Friction 0.5, Velocity 0.3, Step 0.1 give 130·0.4/0.5 = 104
                // px.
                double sectionWidth = 130.0;
                double maxHeight = 120.0;
                // The 0.01 floor keeps a zero Friction from dividing by zero in the height
                // formula.
                double sectionBase = Math.Max(0.01, hydraulics.Friction);
                double lowerDepth = hydraulics.Velocity;
                double upperDepth = hydraulics.Step;
                double sectionHeight = Math.Min(maxHeight, sectionWidth * (lowerDepth + upperDepth) / sectionBase);
                // Water takes Velocity's share of the height, 104·0.3/0.4 = 78 px in the example;
                // the 1e-6 floor guards a zero total.
                double waterLevel = sectionHeight * (lowerDepth / Math.Max(1E-06, lowerDepth + upperDepth));
                double sectionX = panelX + 100;
                double sectionBottom = panelY + 40 + sectionHeight;
                // Open polyline (left side, floor, right side) so the section has no top edge.
                Polyline sectionOutline = new Polyline();
                sectionOutline.Points = new PointCollection
                {
                    new Point(sectionX, sectionBottom - sectionHeight),
                    new Point(sectionX, sectionBottom),
                    new Point(sectionX + sectionWidth, sectionBottom),
                    new Point(sectionX + sectionWidth, sectionBottom - sectionHeight),
                };
                sectionOutline.Stroke = OutlineBrush();
                sectionOutline.StrokeThickness = 2.4;
                target.Children.Add(sectionOutline);
                Rectangle sectionWater = new Rectangle
                {
                    Width = sectionWidth - 3,
                    Height = Math.Max(2, waterLevel - 2),
                    Fill = WaterBrush(),
                    Opacity = 0.55,
                };
                Canvas.SetLeft(sectionWater, sectionX + 1.5);
                Canvas.SetTop(sectionWater, sectionBottom - waterLevel + 0.5);
                target.Children.Add(sectionWater);
                // Base width dimension goes below the section, the water depth to its left and the
                // part above the water to its right.
                DrawHorizontalDimension(target, sectionX, sectionX + sectionWidth, sectionBottom + 16, string.Format(DisplayCulture, Strings.abn(), sectionBase), DimensionBrush(), true);
                DrawVerticalDimension(target, sectionX - 14, sectionBottom - waterLevel, sectionBottom, string.Format(DisplayCulture, Strings.abO(), lowerDepth), DimensionBrush(), true);
                DrawVerticalDimension(target, sectionX + sectionWidth + 14, sectionBottom - sectionHeight, sectionBottom - waterLevel, string.Format(DisplayCulture, Strings.aBz(), upperDepth), DimensionBrush(), false);
            }
            AddText(target, panelX + 10, panelY + panelHeight - 44, string.Format(DisplayCulture, Strings.abo(), hydraulics.Roughness, hydraulics.Tolerance * 100), 10, Brushes.DimGray);
            // Speed passes when it reaches Requirement within 1e-9; the same test picks both the
            // word and the colour (green or firebrick).
            AddText(target, panelX + 10, panelY + panelHeight - 28, string.Format(DisplayCulture, Strings.abP(), hydraulics.Speed, hydraulics.Speed + 1E-09 >= hydraulics.Requirement ? Strings.aaW() : Strings.aav(), hydraulics.Requirement), 10, hydraulics.Speed + 1E-09 >= hydraulics.Requirement ? new SolidColorBrush(Color.FromRgb(20, 90, 50)) : Brushes.Firebrick, true);

            double summaryX = 860;
            double summaryY = 330;
            double summaryWidth = 330;
            double summaryHeight = 200;
            // Summary panel below the section panel, 330×200 px at (860, 330).
            DrawPanel(target, summaryX, summaryY, summaryWidth, summaryHeight, Strings.abp());
            List<string> lines = new List<string>
            {
                string.Format(DisplayCulture, Strings.abQ(), zone.Pressure, zone.PressureFlow),
                string.Format(DisplayCulture, Strings.abq(), zone.MinOutlets),
                zone.UsesEmitters ? string.Format(DisplayCulture, Strings.abr(), zone.SpacedOutlets) : Strings.abR(),
                string.Format(DisplayCulture, Strings.abS(), zone.OutletCount, zone.Classification == Strings.aac() ? Strings.abT() : (zone.Classification == Strings.aaD() ? Strings.aaD() : Strings.abs())),
                string.Format(DisplayCulture, Strings.abt(), hydraulics.Rate, hydraulics.DistributesFlow ? Strings.abu() : Strings.abU()),
                string.Format(DisplayCulture, Strings.abV(), zone.HeadLoss, zone.Pressure),
                string.Format(DisplayCulture, Strings.abv(), isCircular ? string.Format(DisplayCulture, Strings.abw(), hydraulics.Diameter) : string.Format(DisplayCulture, Strings.abW(), hydraulics.Velocity, hydraulics.Friction)),
            };
            // Rows are 23 px apart starting 28 px into the panel, so the seventh row lands at y
            // 496, inside the panel ending at 530; row index 3 is bold in the title colour.
            for (int line = 0; line < lines.Count; line++)
                AddText(target, summaryX + 10, summaryY + 28 + line * 23, lines[line], 11, line == 3 ? (Brush)TitleBrush() : Brushes.Black, line == 3);

            // Legend along the bottom at y 606; the swatch colours match the brushes used above,
            // such as WaterBrush's (60, 140, 210).
            double legendY = 606;
            DrawLegendItem(target, 20, legendY, Color.FromRgb(60, 140, 210), Strings.abX());
            DrawLegendItem(target, 140, legendY, Color.FromRgb(245, 247, 248), Strings.abx(), Color.FromRgb(55, 71, 79));
            DrawLegendItem(target, 220, legendY, Color.FromRgb(207, 216, 220), Strings.abY(), Color.FromRgb(69, 90, 100));
            DrawLegendItem(target, 370, legendY, Color.FromRgb(236, 239, 241), Strings.aby(), Color.FromRgb(144, 164, 174));
            AddText(target, 470, legendY - 1, Strings.abZ(), 10, Brushes.DimGray);
        }

        /// <summary>
        /// Clears target and draws one month of the water balance: a tank whose water height is
        /// Storage/Capacity, a line for the previous storage, an orange band for Deficit, four
        /// pipes, a box of the month's figures and a 12-cell strip of every month's storage. The
        /// index is clamped to 0..11.
        /// </summary>
        public static void DrawReservoir(Canvas target, IrrigationDesigner.DesignReport report, int index)
        {
            target.Children.Clear();
            IrrigationDesigner.WaterBalance balance = report == null ? null : report.WaterBalance;
            // Needs an enabled balance with at least twelve months; otherwise only a message is
            // drawn.
            if (balance == null || !balance.Enabled || balance.Months.Count < 12)
            {
                AddText(target, 40, 40, Strings.abz(), 14, Brushes.DimGray);
                return;
            }
            index = Math.Max(0, Math.Min(11, index));
            IrrigationDesigner.MonthlyRow row = balance.Months[index];
            // The selected month's Capacity also scales all twelve cells in the strip below.
            double capacity = row.Capacity;
            AddText(target, 20, 10, Strings.aCA() + row.Month + Strings.aBX(), 15, TitleBrush(), true);
            AddText(target, 20, 32, Strings.aCa(), 11, Brushes.DimGray);

            double tankX = 440;
            double tankWidth = 320;
            double tankTop = 128;
            double tankBottom = 432;
            double wallWidth = 14;
            // The top 30 px of the tank is headroom; full storage reaches maxLevel, so usable
            // height is 432 − 158 = 274 px.
            double maxLevel = tankTop + 30;
            double usableHeight = tankBottom - maxLevel;
            LinearGradientBrush concreteBrush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
            concreteBrush.GradientStops.Add(new GradientStop(Color.FromRgb(207, 216, 220), 0));
            concreteBrush.GradientStops.Add(new GradientStop(Color.FromRgb(167, 180, 186), 1));
            SolidColorBrush edgeBrush = new SolidColorBrush(Color.FromRgb(55, 71, 79));
            // Ground strip under the tank; it is positioned through the last child index because
            // the rectangle was added inline.
            target.Children.Add(new Rectangle
            {
                Width = 900,
                Height = 14,
                Fill = new SolidColorBrush(Color.FromRgb(217, 203, 176)),
                Opacity = 0.45,
            });
            Canvas.SetLeft(target.Children[target.Children.Count - 1], 150);
            Canvas.SetTop(target.Children[target.Children.Count - 1], tankBottom + 14);
            // Light interior background; the walls are drawn later so they cover its edges.
            target.Children.Add(new Rectangle { Width = tankWidth, Height = tankBottom - tankTop, Fill = new SolidColorBrush(Color.FromRgb(250, 251, 252)) });
            Canvas.SetLeft(target.Children[target.Children.Count - 1], tankX);
            Canvas.SetTop(target.Children[target.Children.Count - 1], tankTop);

            // Ratios are clamped to 0..1, and a zero capacity gives 0. Storage 30 with capacity
            // 120 gives 0.25, a 68.5 px water column and a surface at y 363.5.
            double storageRatio = capacity > 1E-09 ? Math.Max(0, Math.Min(1, row.Storage / capacity)) : 0;
            double previousRatio = capacity > 1E-09 ? Math.Max(0, Math.Min(1, row.PreviousStorage / capacity)) : 0;
            double waterHeight = usableHeight * storageRatio;
            double waterY = tankBottom - waterHeight;
            double previousY = tankBottom - usableHeight * previousRatio;
            SolidColorBrush shortfallBrush = new SolidColorBrush(Color.FromRgb(239, 108, 0));
            SolidColorBrush shortfallTextBrush = new SolidColorBrush(Color.FromRgb(191, 54, 12));
            // Water under 0.5 px is skipped; the wave is flattened below 6 px so a thin layer does
            // not turn into ripples.
            if (waterHeight > 0.5)
            {
                LinearGradientBrush waterBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                };
                waterBrush.GradientStops.Add(new GradientStop(Color.FromRgb(144, 196, 236), 0));
                waterBrush.GradientStops.Add(new GradientStop(Color.FromRgb(90, 159, 216), 1));
                Polygon waterShape = new Polygon { Fill = waterBrush };
                double waveAmplitude = waterHeight > 6 ? 2.2 : 0;
                waterShape.Points.Add(new Point(tankX, tankBottom));
                // Samples every 4 px with a 26 px wave period; the 0.1 margin lets floating-point
                // accumulation still reach x 760, giving 81 points across 320 px.
                for (double x = tankX; x <= tankX + tankWidth + 0.1; x += 4)
                    waterShape.Points.Add(new Point(x, waterY + waveAmplitude * Math.Sin((x - tankX) / 26.0 * 2.0 * Math.PI)));
                waterShape.Points.Add(new Point(tankX + tankWidth, tankBottom));
                target.Children.Add(waterShape);
                // Surface stroke drawn as a separate polyline so only the water surface, not the
                // sides, gets the dark edge.
                Polyline surfaceLine = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(13, 71, 161)),
                    StrokeThickness = 2,
                };
                for (double x = tankX; x <= tankX + tankWidth + 0.1; x += 4)
                    surfaceLine.Points.Add(new Point(x, waterY + waveAmplitude * Math.Sin((x - tankX) / 26.0 * 2.0 * Math.PI)));
                target.Children.Add(surfaceLine);
            }

            bool hasShortfall = row.HasShortfall;
            double shortfallHeight = 0;
            // Band height is Deficit over capacity, capped at the full usable height, and drawn at
            // least 2 px; it is added after the water so it paints over it from the bottom up.
            if (hasShortfall && capacity > 1E-09)
            {
                shortfallHeight = usableHeight * Math.Min(1, row.Deficit / capacity);
                LinearGradientBrush shortfallFill = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                };
                shortfallFill.GradientStops.Add(new GradientStop(Color.FromRgb(255, 204, 128), 0));
                shortfallFill.GradientStops.Add(new GradientStop(Color.FromRgb(255, 167, 38), 1));
                Rectangle shortfallRect = new Rectangle
                {
                    Width = tankWidth,
                    Height = Math.Max(2, shortfallHeight),
                    Fill = shortfallFill,
                };
                Canvas.SetLeft(shortfallRect, tankX);
                Canvas.SetTop(shortfallRect, tankBottom - shortfallHeight);
                target.Children.Add(shortfallRect);
                DrawLine(target, tankX, tankBottom - shortfallHeight, tankX + tankWidth, tankBottom - shortfallHeight, shortfallBrush, 2, false);
                // The text format changes when Deficit exceeds the tank capacity.
                string shortfallText = row.Deficit > capacity + 1E-09 ? string.Format(DisplayCulture, Strings.aCb(), row.Deficit) : string.Format(DisplayCulture, Strings.aCB(), row.Deficit);
                TextBlock shortfallLabel = new TextBlock
                {
                    Text = shortfallText,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = shortfallTextBrush,
                    TextAlignment = TextAlignment.Center,
                    FontFamily = new FontFamily(Strings.cT()),
                };
                Border shortfallTag = new Border
                {
                    Child = shortfallLabel,
                    Background = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 2, 6, 2),
                };
                // Centred on the band horizontally and vertically, but never higher than 50 px
                // below maxLevel so it stays clear of the top labels.
                shortfallTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double tagCenterX = tankX + tankWidth / 2.0;
                Size tagSize = shortfallTag.DesiredSize;
                Canvas.SetLeft(shortfallTag, tagCenterX - tagSize.Width / 2.0);
                double minTagY = maxLevel + 50;
                double tagCenterY = tankBottom - shortfallHeight / 2.0;
                tagSize = shortfallTag.DesiredSize;
                Canvas.SetTop(shortfallTag, Math.Max(minTagY, tagCenterY - tagSize.Height / 2.0));
                target.Children.Add(shortfallTag);
            }

            // Left wall, right wall and floor, added after the water and band so they cover their
            // edges.
            foreach (Rect wall in new Rect[]
            {
                new Rect(tankX - wallWidth, tankTop - 4, wallWidth, tankBottom - tankTop + 4),
                new Rect(tankX + tankWidth, tankTop - 4, wallWidth, tankBottom - tankTop + 4),
                new Rect(tankX - wallWidth, tankBottom, tankWidth + 2 * wallWidth, 14),
            })
            {
                Rectangle wallRect = new Rectangle
                {
                    Width = wall.Width,
                    Height = wall.Height,
                    Fill = concreteBrush,
                    Stroke = edgeBrush,
                    StrokeThickness = 1.4,
                };
                Canvas.SetLeft(wallRect, wall.X);
                Canvas.SetTop(wallRect, wall.Y);
                target.Children.Add(wallRect);
            }
            // Roof overhangs the walls by 12 px each side and 20 px above the tank top, with a
            // centred hatch above it.
            Rectangle roof = new Rectangle
            {
                Width = tankWidth + 2 * wallWidth + 24,
                Height = 16,
                Fill = concreteBrush,
                Stroke = edgeBrush,
                StrokeThickness = 1.4,
                RadiusX = 2,
                RadiusY = 2,
            };
            Canvas.SetLeft(roof, tankX - wallWidth - 12);
            Canvas.SetTop(roof, tankTop - 20);
            target.Children.Add(roof);
            Rectangle hatch = new Rectangle
            {
                Width = 70,
                Height = 8,
                Fill = new SolidColorBrush(Color.FromRgb(120, 144, 156)),
                Stroke = edgeBrush,
                StrokeThickness = 1,
                RadiusX = 2,
                RadiusY = 2,
            };
            Canvas.SetLeft(hatch, tankX + tankWidth / 2 - 35);
            Canvas.SetTop(hatch, tankTop - 28);
            target.Children.Add(hatch);
            AddCenteredText(target, tankX + tankWidth / 2.0, tankTop - 44, Strings.aCC(), 9, Brushes.DimGray);

            SolidColorBrush previousBrush = new SolidColorBrush(Color.FromRgb(93, 64, 55));
            SolidColorBrush storageBrush = new SolidColorBrush(Color.FromRgb(13, 71, 161));

            // Dashed full line at maxLevel; its label is skipped once storage reaches 85%, when
            // the water surface comes close to it.
            DrawLine(target, tankX, maxLevel, tankX + tankWidth, maxLevel, new SolidColorBrush(Color.FromRgb(144, 164, 174)), 1, true);
            if (storageRatio < 0.85)
                AddText(target, tankX + tankWidth - 74, maxLevel + 2, Strings.aCc(), 9, Brushes.SlateGray);
            // The previous-storage line is drawn only when it differs from the current surface by
            // more than 1 px.
            if (Math.Abs(previousY - waterY) > 1)
                DrawLine(target, tankX, previousY, tankX + tankWidth, previousY, previousBrush, 1.6, true);

            string previousText = string.Format(DisplayCulture, Strings.aCD(), row.PreviousStorage);
            // Suffix becomes the full text at 99.9% or more, the empty text at 0.1% or less, and
            // otherwise Strings.q().
            string storageText = string.Format(DisplayCulture, Strings.aCd(), row.Storage, storageRatio >= 0.999 ? Strings.aCe() : (storageRatio <= 0.001 ? Strings.aCE() : Strings.q()));
            double labelX = tankX + 60;
            // Labels go below their line when it lies within 40 px of the top, otherwise 24 px
            // above it.
            double storageLabelY = waterY < maxLevel + 40 ? waterY + 8 : waterY - 24;
            double previousLabelY = previousY < maxLevel + 40 ? previousY + 8 : previousY - 24;
            // Spreads the two labels apart. Surfaces at 300 and 310 give labels at 276 and 286;
            // they are only 10 px apart, so previous moves to 300. They are then clamped to
            // 162..384, and if that brings them within 22 px again, previous is moved 22 px below
            // storage, or above it when there is no room below.
            if (Math.Abs(storageLabelY - previousLabelY) < 24)
                previousLabelY = storageLabelY + (storageLabelY < tankBottom - 60 ? 24 : -24);
            double maxLabelY = tankBottom - 48;
            storageLabelY = Math.Max(maxLevel + 4, Math.Min(maxLabelY, storageLabelY));
            previousLabelY = Math.Max(maxLevel + 4, Math.Min(maxLabelY, previousLabelY));
            if (Math.Abs(storageLabelY - previousLabelY) < 22)
                previousLabelY = storageLabelY + 22 <= maxLabelY ? storageLabelY + 22 : storageLabelY - 22;
            AddLabel(target, labelX, previousLabelY, previousText, 11, previousBrush, true);
            AddLabel(target, labelX, storageLabelY, storageText, 11, storageBrush, true);
            // Fill percentage near the tank bottom; the capacity dimension is drawn outside the
            // right wall, from maxLevel down to the floor.
            AddLabel(target, tankX + tankWidth / 2.0 - 40, tankBottom - 22, string.Format(DisplayCulture, Strings.aCF(), storageRatio * 100), 11, TitleBrush(), true);
            DrawVerticalDimension(target, tankX + tankWidth + wallWidth + 26, maxLevel, tankBottom, string.Format(DisplayCulture, Strings.aCf(), capacity), DimensionBrush(), false);

            SolidColorBrush inflowBrush = new SolidColorBrush(Color.FromRgb(21, 101, 192));
            // The inflow pipe enters the left wall 130 px below the tank top and turns downward
            // along a path.
            double inflowY = tankTop + 130;
            DrawHorizontalPipe(target, 250, tankX + 6, inflowY - 7.0, 14);
            DrawLine(target, 256, inflowY, tankX - 2, inflowY, inflowBrush, 2.4, false);
            // The path format is applied with the invariant culture so its numbers use '.'
            // decimals as path markup requires, regardless of DisplayCulture.
            target.Children.Add(new Path
            {
                Stroke = inflowBrush,
                StrokeThickness = 2.4,
                Data = System.Windows.Media.Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.aCG(), tankX + 6, inflowY, tankX + 26, tankX + 30, inflowY + 36)),
            });
            DrawArrow(target, tankX + 30, inflowY + 30, tankX + 30, inflowY + 44, inflowBrush, 2.4, 9);
            AddText(target, 170, inflowY - 34, string.Format(DisplayCulture, Strings.aCg(), row.Requirement), 12, inflowBrush, true);
            AddText(target, 170, inflowY + 12, string.Format(DisplayCulture, Strings.aCH(), row.Evapotranspiration, row.Area), 10, Brushes.DimGray);
            AddText(target, 170, inflowY + 26, string.Format(DisplayCulture, Strings.aCh(), row.Efficiency, row.Threshold), 10, Brushes.DimGray);

            // The demand line is orange and solid only when the month has a shortfall; otherwise
            // it is silver and dashed.
            Brush demandBrush = hasShortfall ? shortfallBrush : Brushes.Silver;
            double demandY = tankTop + 12;
            DrawHorizontalPipe(target, 250, tankX + 6, demandY - 7.0, 14);
            DrawLine(target, 256, demandY, tankX - 2, demandY, demandBrush, 2.4, !hasShortfall);
            DrawArrow(target, tankX - 40, demandY, tankX - 4, demandY, demandBrush, 2.4, 10);
            AddText(target, 170, demandY - 34, string.Format(DisplayCulture, Strings.aCI(), row.Deficit), 12, demandBrush, true);
            AddText(target, 170, demandY + 12, Strings.aCi() + (hasShortfall ? Strings.aCj() : Strings.aCJ()), 12, hasShortfall ? (Brush)shortfallBrush : Brushes.DimGray, true);

            // Supply leaves near the tank bottom through the right wall to x 1010, with a thick
            // arrow to 1060.
            SolidColorBrush supplyBrush = new SolidColorBrush(Color.FromRgb(46, 125, 50));
            double supplyY = tankBottom - 26;
            DrawHorizontalPipe(target, tankX + tankWidth - 6, 1010.0, supplyY - 7.0, 14);
            DrawLine(target, tankX + tankWidth + wallWidth + 2, supplyY, 1004, supplyY, supplyBrush, 2.4, false);
            DrawArrow(target, 1010, supplyY, 1060, supplyY, supplyBrush, 3, 12);
            AddText(target, tankX + tankWidth + wallWidth + 90, supplyY - 36, string.Format(DisplayCulture, Strings.aCK(), row.Rainfall), 12, supplyBrush, true);
            AddText(target, tankX + tankWidth + wallWidth + 90, supplyY + 10, string.Format(DisplayCulture, Strings.aCk(), row.Supply), 10, Brushes.DimGray);

            SolidColorBrush overflowBrush = new SolidColorBrush(Color.FromRgb(198, 40, 40));
            // Overflow counts when above 1e-9; then its pipe turns red and solid and a downturn
            // path is added after the arrow.
            bool hasOverflow = row.Overflow > 1E-09;
            Brush overflowLineBrush = hasOverflow ? overflowBrush : Brushes.Silver;
            // Overflow pipe sits 7 px above maxLevel, so it matches the full line.
            double overflowY = maxLevel - 7;
            DrawHorizontalPipe(target, tankX + tankWidth - 6, 1010.0, overflowY - 7.0, 14);
            DrawLine(target, tankX + tankWidth + wallWidth + 2, overflowY, 1004, overflowY, overflowLineBrush, 2.4, !hasOverflow);
            DrawArrow(target, 1010, overflowY, 1060, overflowY, overflowLineBrush, hasOverflow ? 3 : 1.5, 12);
            AddText(target, tankX + tankWidth + wallWidth + 90, overflowY - 36, string.Format(DisplayCulture, Strings.aCL(), row.Overflow), 12, overflowLineBrush, true);
            AddText(target, tankX + tankWidth + wallWidth + 90, overflowY + 10, hasOverflow ? Strings.aCM() : Strings.aCl(), 10, hasOverflow ? (Brush)overflowBrush : Brushes.DimGray);
            if (hasOverflow)
            {
                target.Children.Add(new Path
                {
                    Stroke = overflowBrush,
                    StrokeThickness = 2.4,
                    Data = System.Windows.Media.Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture, Strings.aCG(), 1060, overflowY, 1080, 1084, overflowY + 30)),
                });
            }

            double boxX = 20;
            double boxY = 500;
            double boxWidth = 560;
            double boxHeight = 76;
            // The panel grows 20 px upward for its title, which appends the month name uppercased
            // with invariant rules.
            DrawPanel(target, boxX, boxY - 20, boxWidth, boxHeight + 20, Strings.aCm() + row.Month.ToUpperInvariant());
            AddText(target, boxX + 10, boxY + 8, string.Format(DisplayCulture, Strings.aCN(), row.Requirement, row.PreviousStorage, row.Rainfall, row.Net), 11, Brushes.Black, true);
            AddText(target, boxX + 10, boxY + 28, string.Format(DisplayCulture, Strings.aCn(), row.Storage, capacity, row.Overflow, row.Deficit), 11, Brushes.Black);
            AddText(target, boxX + 10, boxY + 48, string.Format(DisplayCulture, Strings.aCO(), row.Supply, row.Allowance, row.Volume), 11, Brushes.DimGray);

            double chartX = 600;
            double chartY = 500;
            double cellWidth = 46;
            AddText(target, chartX, chartY - 20, Strings.aCo(), 10, Brushes.DimGray);
            // Twelve cells 46 px apart from x 600, each 42 px wide, so the strip ends at 1148.
            // Storage bars use the selected month's capacity, shortfall bars are at least 3 px,
            // overflow months get a red frame, and the selected month's frame is 3 px.
            for (int month = 0; month < 12; month++)
            {
                IrrigationDesigner.MonthlyRow monthRow = balance.Months[month];
                double ratio = capacity > 1E-09 ? Math.Max(0, Math.Min(1, monthRow.Storage / capacity)) : 0;
                double cellX = chartX + month * cellWidth;
                double cellW = cellWidth - 4;
                double cellH = 44;
                double padding = 4;
                double innerHeight = cellH - 2 * padding;
                Rectangle cell = new Rectangle { Width = cellW, Height = cellH, Fill = Brushes.White };
                Canvas.SetLeft(cell, cellX);
                Canvas.SetTop(cell, chartY);
                target.Children.Add(cell);
                if (ratio > 0)
                {
                    Rectangle level = new Rectangle
                    {
                        Width = cellW - 2 * padding,
                        Height = innerHeight * ratio,
                        Fill = WaterBrush(),
                        Opacity = 0.65,
                    };
                    Canvas.SetLeft(level, cellX + padding);
                    Canvas.SetTop(level, chartY + padding + innerHeight * (1 - ratio));
                    target.Children.Add(level);
                }
                if (monthRow.HasShortfall && capacity > 1E-09)
                {
                    double shortfallRatio = Math.Min(1, monthRow.Deficit / capacity);
                    Rectangle shortfallBar = new Rectangle
                    {
                        Width = cellW - 2 * padding,
                        Height = Math.Max(3, innerHeight * shortfallRatio),
                        Fill = shortfallBrush,
                        Opacity = 0.75,
                    };
                    Canvas.SetLeft(shortfallBar, cellX + padding);
                    Canvas.SetTop(shortfallBar, chartY + padding + innerHeight - Math.Max(3, innerHeight * shortfallRatio));
                    target.Children.Add(shortfallBar);
                }
                Rectangle frame = new Rectangle
                {
                    Width = cellW,
                    Height = cellH,
                    Fill = Brushes.Transparent,
                    Stroke = monthRow.Overflow > 1E-09 ? overflowBrush : Brushes.Gray,
                    StrokeThickness = month == index ? 3 : (monthRow.Overflow > 1E-09 ? 1.8 : 1),
                };
                Canvas.SetLeft(frame, cellX);
                Canvas.SetTop(frame, chartY);
                target.Children.Add(frame);
                // Takes the first three characters of each month name, so names shorter than three
                // characters make Substring throw.
                AddCenteredText(target, chartX + month * cellWidth + (cellWidth - 4) / 2.0, chartY + 48, monthRow.Month.Substring(0, 3), 10, month == index ? TitleBrush() : Brushes.DimGray, month == index);
            }

            // Legend entries match the colours used for water, inflow, supply, overflow, shortfall
            // and ground above.
            double legendY = 610;
            DrawLegendItem(target, 20, legendY, Color.FromRgb(60, 140, 210), Strings.aCP());
            DrawLegendItem(target, 150, legendY, Color.FromRgb(21, 101, 192), Strings.aCp());
            DrawLegendItem(target, 240, legendY, Color.FromRgb(46, 125, 50), Strings.aCQ());
            DrawLegendItem(target, 330, legendY, Color.FromRgb(198, 40, 40), Strings.aCq());
            DrawLegendItem(target, 420, legendY, Color.FromRgb(239, 108, 0), Strings.aCR());
            DrawLegendItem(target, 560, legendY, Color.FromRgb(217, 203, 176), Strings.aCr());
            AddText(target, 640, legendY - 1, Strings.aCS(), 10, Brushes.DimGray);
        }

        /// <summary>
        /// Each call returns a new brush instance; the same goes for the three helpers below.
        /// </summary>
        private static SolidColorBrush TitleBrush()
            => new SolidColorBrush(Color.FromRgb(30, 74, 114));

        private static SolidColorBrush WaterBrush()
            => new SolidColorBrush(Color.FromRgb(60, 140, 210));

        private static SolidColorBrush OutlineBrush()
            => new SolidColorBrush(Color.FromRgb(55, 71, 79));

        private static SolidColorBrush DimensionBrush()
            => new SolidColorBrush(Color.FromRgb(183, 28, 28));

        /// <summary>
        /// Adds a left-aligned text block at (x, y) and returns it so callers can measure it and
        /// move it.
        /// </summary>
        private static TextBlock AddText(Canvas target, double x, double y, string text, double fontSize, Brush foreground, bool bold = false)
        {
            TextBlock block = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = foreground,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontFamily = new FontFamily(Strings.cT()),
            };
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);
            target.Children.Add(block);
            return block;
        }

        /// <summary>
        /// Adds the text at centerX, measures it with unlimited space, then shifts it left by half
        /// its width so it is centred.
        /// </summary>
        private static void AddCenteredText(Canvas target, double centerX, double y, string text, double fontSize, Brush foreground, bool bold = false)
        {
            TextBlock block = AddText(target, centerX, y, text, fontSize, foreground, bold);
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(block, centerX - block.DesiredSize.Width / 2.0);
        }

        /// <summary>
        /// vertical = true shades top to bottom (horizontal pipes, the rim); false shades left to
        /// right (risers, collars).
        /// </summary>
        private static LinearGradientBrush MetalBrush(bool vertical)
        {
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = vertical ? new Point(0, 1) : new Point(1, 0),
            };
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(144, 164, 174), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(236, 239, 241), 0.35));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(176, 190, 197), 0.7));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(120, 144, 156), 1));
            return brush;
        }

        /// <summary>
        /// Shortcut that draws a capped riser.
        /// </summary>
        private static void DrawRiser(Canvas target, double x, double top, double bottom, double width)
            => DrawRiser(target, x, top, bottom, width, true);

        /// <summary>
        /// Draws a vertical pipe centred on x between top and bottom, with a faint shadow strip
        /// along its right side. Capped draws ellipse caps at both ends; uncapped draws a collar at
        /// the top and stops there. Heights fall back to 1 px when bottom is not below top.
        /// </summary>
        private static void DrawRiser(Canvas target, double x, double top, double bottom, double width, bool capped)
        {
            SolidColorBrush edge = new SolidColorBrush(Color.FromRgb(69, 90, 100));
            // Cap height is 38% of the width, but at least 4 px.
            double capHeight = Math.Max(4, width * 0.38);
            Rectangle shadow = new Rectangle
            {
                Width = Math.Max(3, width * 0.3),
                Height = Math.Max(1, bottom - top - 8),
                Fill = new SolidColorBrush(Color.FromArgb(28, 38, 50, 56)),
                RadiusX = 2,
                RadiusY = 2,
            };
            Canvas.SetLeft(shadow, x + width / 2.0);
            Canvas.SetTop(shadow, top + 4);
            target.Children.Add(shadow);

            if (!capped)
            {
                Rectangle body = new Rectangle
                {
                    Width = width,
                    Height = Math.Max(1, bottom - top),
                    Fill = MetalBrush(false),
                };
                Canvas.SetLeft(body, x - width / 2.0);
                Canvas.SetTop(body, top);
                target.Children.Add(body);
                DrawLine(target, x - width / 2.0, top, x - width / 2.0, bottom, edge, 1.2, false);
                DrawLine(target, x + width / 2.0, top, x + width / 2.0, bottom, edge, 1.2, false);
                Rectangle collar = new Rectangle
                {
                    Width = width + 4,
                    Height = 7,
                    Fill = MetalBrush(false),
                    Stroke = edge,
                    StrokeThickness = 1,
                    RadiusX = 1.5,
                    RadiusY = 1.5,
                };
                Canvas.SetLeft(collar, x - width / 2.0 - 2);
                Canvas.SetTop(collar, top - 1);
                target.Children.Add(collar);
                return;
            }

            Rectangle pipe = new Rectangle
            {
                Width = width,
                Height = Math.Max(1, bottom - top),
                Fill = MetalBrush(false),
            };
            Canvas.SetLeft(pipe, x - width / 2.0);
            Canvas.SetTop(pipe, top);
            target.Children.Add(pipe);
            DrawLine(target, x - width / 2.0, top, x - width / 2.0, bottom, edge, 1.2, false);
            DrawLine(target, x + width / 2.0, top, x + width / 2.0, bottom, edge, 1.2, false);
            Ellipse bottomCap = new Ellipse
            {
                Width = width,
                Height = capHeight,
                Fill = MetalBrush(false),
                Stroke = edge,
                StrokeThickness = 1.2,
            };
            Canvas.SetLeft(bottomCap, x - width / 2.0);
            Canvas.SetTop(bottomCap, bottom - capHeight / 2.0);
            target.Children.Add(bottomCap);
            Ellipse topCap = new Ellipse
            {
                Width = width,
                Height = capHeight,
                Fill = new SolidColorBrush(Color.FromRgb(69, 90, 100)),
                Stroke = edge,
                StrokeThickness = 1.2,
            };
            Canvas.SetLeft(topCap, x - width / 2.0);
            Canvas.SetTop(topCap, top - capHeight / 2.0);
            target.Children.Add(topCap);
        }

        /// <summary>
        /// Trapezoid centred on x, topWidth wide at top and bottomWidth wide at bottom, with a
        /// flange 4 px wider on each side laid across its top.
        /// </summary>
        private static void DrawReducer(Canvas target, double x, double top, double bottom, double topWidth, double bottomWidth)
        {
            SolidColorBrush edge = new SolidColorBrush(Color.FromRgb(69, 90, 100));
            LinearGradientBrush fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
            };
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(120, 144, 156), 0));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(224, 230, 233), 0.35));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(96, 125, 139), 1));
            Polygon funnel = new Polygon
            {
                Points = new PointCollection
                {
                    new Point(x - topWidth / 2.0, top),
                    new Point(x + topWidth / 2.0, top),
                    new Point(x + bottomWidth / 2.0, bottom),
                    new Point(x - bottomWidth / 2.0, bottom),
                },
                Fill = fill,
                Stroke = edge,
                StrokeThickness = 1.2,
            };
            target.Children.Add(funnel);
            Rectangle flange = new Rectangle
            {
                Width = topWidth + 8,
                Height = 4,
                Fill = new SolidColorBrush(Color.FromRgb(96, 125, 139)),
                Stroke = edge,
                StrokeThickness = 0.8,
                RadiusX = 1,
                RadiusY = 1,
            };
            Canvas.SetLeft(flange, x - topWidth / 2.0 - 4);
            Canvas.SetTop(flange, top - 1);
            target.Children.Add(flange);
        }

        /// <summary>
        /// Quarter bend from a vertical pipe centred on x, ending at y − radius, into a horizontal
        /// pipe centred on y, starting at x + radius; both arcs share the centre (x + radius, y −
        /// radius). Radius 19 and width 20 give an outer radius of 29 and an inner radius of 9,
        /// with the inner floored at 1 px.
        /// </summary>
        private static void DrawElbow(Canvas target, double x, double y, double radius, double width)
        {
            SolidColorBrush edge = new SolidColorBrush(Color.FromRgb(55, 71, 79));
            double endX = x + radius;
            double startY = y - radius;
            double outerRadius = radius + width / 2.0;
            double innerRadius = Math.Max(1, radius - width / 2.0);
            // Outer arc from the pipe's left edge round to the bottom of the horizontal end, a
            // short edge up, then the inner arc back clockwise to the pipe's right edge; IsClosed
            // closes the top.
            PathFigure figure = new PathFigure { StartPoint = new Point(x - width / 2.0, startY), IsClosed = true };
            figure.Segments.Add(new ArcSegment(new Point(endX, y + width / 2.0), new Size(outerRadius, outerRadius), 0, false, SweepDirection.Counterclockwise, true));
            figure.Segments.Add(new LineSegment(new Point(endX, y - width / 2.0), true));
            figure.Segments.Add(new ArcSegment(new Point(x + width / 2.0, startY), new Size(innerRadius, innerRadius), 0, false, SweepDirection.Clockwise, true));
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            // Gradient centred on the bounding box's top-right corner, the bend's centre, so the
            // shading runs across the pipe at every angle.
            RadialGradientBrush fill = new RadialGradientBrush
            {
                Center = new Point(1, 0),
                GradientOrigin = new Point(1, 0),
                RadiusX = 1,
                RadiusY = 1,
            };
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(120, 144, 156), 0));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(236, 239, 241), 0.55));
            fill.GradientStops.Add(new GradientStop(Color.FromRgb(120, 144, 156), 1));
            Path shadow = new Path
            {
                Data = geometry,
                Fill = new SolidColorBrush(Color.FromArgb(34, 38, 50, 56)),
                RenderTransform = new TranslateTransform(3, 3),
            };
            target.Children.Add(shadow);
            target.Children.Add(new Path
            {
                Data = geometry,
                Fill = fill,
                Stroke = edge,
                StrokeThickness = 1.3,
            });
            // Collars cover both joints: one across the vertical end, one across the horizontal
            // end.
            Rectangle topCollar = new Rectangle
            {
                Width = width + 4,
                Height = 7,
                Fill = MetalBrush(false),
                Stroke = edge,
                StrokeThickness = 1,
                RadiusX = 1.5,
                RadiusY = 1.5,
            };
            Canvas.SetLeft(topCollar, x - width / 2.0 - 2);
            Canvas.SetTop(topCollar, startY - 4);
            target.Children.Add(topCollar);
            Rectangle sideCollar = new Rectangle
            {
                Width = 7,
                Height = width + 4,
                Fill = MetalBrush(true),
                Stroke = edge,
                StrokeThickness = 1,
                RadiusX = 1.5,
                RadiusY = 1.5,
            };
            Canvas.SetLeft(sideCollar, endX - 3);
            Canvas.SetTop(sideCollar, y - width / 2.0 - 2);
            target.Children.Add(sideCollar);
        }

        /// <summary>
        /// Block centred on (x, y), 10 px wider than the riser and 6 px taller than the main, with
        /// a collar above where the riser joins.
        /// </summary>
        private static void DrawTee(Canvas target, double x, double y, double width, double height)
        {
            SolidColorBrush edge = new SolidColorBrush(Color.FromRgb(55, 71, 79));
            Rectangle body = new Rectangle
            {
                Width = width + 10,
                Height = height + 6,
                Fill = MetalBrush(true),
                Stroke = edge,
                StrokeThickness = 1.2,
                RadiusX = 3,
                RadiusY = 3,
            };
            Canvas.SetLeft(body, x - width / 2.0 - 5);
            Canvas.SetTop(body, y - height / 2.0 - 3);
            target.Children.Add(body);
            Rectangle collar = new Rectangle
            {
                Width = width + 4,
                Height = 8,
                Fill = MetalBrush(false),
                Stroke = edge,
                StrokeThickness = 1,
                RadiusX = 1.5,
                RadiusY = 1.5,
            };
            Canvas.SetLeft(collar, x - width / 2.0 - 2);
            Canvas.SetTop(collar, y - height / 2.0 - 10);
            target.Children.Add(collar);
        }

        /// <summary>
        /// Horizontal pipe from startX to endX with its top at top. The body width is at least 1
        /// px, the start cap is shaded and the end cap is dark. Both caps are ellipses 38% of the
        /// height wide, but at least 4 px, centred on the ends.
        /// </summary>
        private static void DrawHorizontalPipe(Canvas target, double startX, double endX, double top, double height)
        {
            SolidColorBrush edge = new SolidColorBrush(Color.FromRgb(69, 90, 100));
            double capWidth = Math.Max(4, height * 0.38);
            Rectangle body = new Rectangle
            {
                Width = Math.Max(1, endX - startX),
                Height = height,
                Fill = MetalBrush(true),
            };
            Canvas.SetLeft(body, startX);
            Canvas.SetTop(body, top);
            target.Children.Add(body);
            DrawLine(target, startX, top, endX, top, edge, 1.2, false);
            DrawLine(target, startX, top + height, endX, top + height, edge, 1.2, false);
            Ellipse startCap = new Ellipse
            {
                Width = capWidth,
                Height = height,
                Fill = MetalBrush(true),
                Stroke = edge,
                StrokeThickness = 1.2,
            };
            Canvas.SetLeft(startCap, startX - capWidth / 2.0);
            Canvas.SetTop(startCap, top);
            target.Children.Add(startCap);
            Ellipse endCap = new Ellipse
            {
                Width = capWidth,
                Height = height,
                Fill = new SolidColorBrush(Color.FromRgb(69, 90, 100)),
                Stroke = edge,
                StrokeThickness = 1.2,
            };
            Canvas.SetLeft(endCap, endX - capWidth / 2.0);
            Canvas.SetTop(endCap, top);
            target.Children.Add(endCap);
        }

        /// <summary>
        /// Text on a semi-transparent white backing so it stays readable over water and lines;
        /// positioned by its top-left corner.
        /// </summary>
        private static void AddLabel(Canvas target, double x, double y, string text, double fontSize, Brush foreground, bool bold = false)
        {
            Border label = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(4, 0, 4, 1),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = fontSize,
                    Foreground = foreground,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    FontFamily = new FontFamily(Strings.cT()),
                },
            };
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            target.Children.Add(label);
        }

        /// <summary>
        /// White bordered label, measured first so it can be centred on centerX.
        /// </summary>
        private static void AddBoxedLabel(Canvas target, double centerX, double y, string text, double fontSize, Brush foreground, bool bold = false)
        {
            Border label = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(176, 190, 197)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1, 4, 1),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = fontSize,
                    Foreground = foreground,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    FontFamily = new FontFamily(Strings.cT()),
                },
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, centerX - label.DesiredSize.Width / 2.0);
            Canvas.SetTop(label, y);
            target.Children.Add(label);
        }

        /// <summary>
        /// Dashes are 4 on and 3 off, measured in multiples of the stroke thickness.
        /// </summary>
        private static void DrawLine(Canvas target, double x1, double y1, double x2, double y2, Brush stroke, double thickness, bool dashed)
        {
            Line line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = stroke,
                StrokeThickness = thickness,
            };
            if (dashed)
                line.StrokeDashArray = new DoubleCollection { 4, 3 };
            target.Children.Add(line);
        }

        /// <summary>
        /// Line with a filled triangular head at (x2, y2); the head's sides sit 0.45 rad either
        /// side of the line direction. A rightward arrow with head size 8 has its back corners at
        /// about (x2 − 7.2, y2 ± 3.5).
        /// </summary>
        private static void DrawArrow(Canvas target, double x1, double y1, double x2, double y2, Brush stroke, double thickness, double headSize)
        {
            DrawLine(target, x1, y1, x2, y2, stroke, thickness, false);
            double angle = Math.Atan2(y2 - y1, x2 - x1);
            Point left = new Point(x2 - headSize * Math.Cos(angle - 0.45), y2 - headSize * Math.Sin(angle - 0.45));
            Point right = new Point(x2 - headSize * Math.Cos(angle + 0.45), y2 - headSize * Math.Sin(angle + 0.45));
            target.Children.Add(new Polygon { Points = new PointCollection { new Point(x2, y2), left, right }, Fill = stroke });
        }

        /// <summary>
        /// Dimension line with end ticks and two arrows drawn outward from the midpoint. The bold
        /// label is centred but never left of x 4, and sits 17 px above the line or 4 px below it.
        /// </summary>
        private static void DrawHorizontalDimension(Canvas target, double x1, double x2, double y, string text, Brush stroke, bool below = false)
        {
            DrawLine(target, x1, y, x2, y, stroke, 1, false);
            DrawLine(target, x1, y - 6, x1, y + 6, stroke, 1, false);
            DrawLine(target, x2, y - 6, x2, y + 6, stroke, 1, false);
            DrawArrow(target, (x1 + x2) / 2.0, y, x1, y, stroke, 1, 7);
            DrawArrow(target, (x1 + x2) / 2.0, y, x2, y, stroke, 1, 7);
            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = stroke,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily(Strings.cT()),
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double labelX = Math.Max(4, (x1 + x2) / 2.0 - label.DesiredSize.Width / 2.0);
            Canvas.SetLeft(label, labelX);
            Canvas.SetTop(label, below ? y + 4 : y - 17);
            target.Children.Add(label);
        }

        /// <summary>
        /// Vertical dimension between y1 and y2. Arrows are added only when the span exceeds 16 px,
        /// leaving room for their heads, and the label is centred on the span, 8 px left or right
        /// of the line.
        /// </summary>
        private static void DrawVerticalDimension(Canvas target, double x, double y1, double y2, string text, Brush stroke, bool labelLeft)
        {
            DrawLine(target, x, y1, x, y2, stroke, 1, false);
            DrawLine(target, x - 6, y1, x + 6, y1, stroke, 1, false);
            DrawLine(target, x - 6, y2, x + 6, y2, stroke, 1, false);
            if (Math.Abs(y2 - y1) > 16)
            {
                DrawArrow(target, x, (y1 + y2) / 2.0, x, y1, stroke, 1, 7);
                DrawArrow(target, x, (y1 + y2) / 2.0, x, y2, stroke, 1, 7);
            }
            // Placed at x first; for a left label it is then measured and moved so its right edge
            // sits 8 px left of the line.
            TextBlock label = AddText(target, x, (y1 + y2) / 2.0 - 8, text, 11, stroke, true);
            if (labelLeft)
            {
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(label, x - 8 - label.DesiredSize.Width);
            }
            else
            {
                Canvas.SetLeft(label, x + 8);
            }
        }

        /// <summary>
        /// Filled, bordered rectangle with a bold title 8 px in from its top-left corner; callers
        /// place their content below the title.
        /// </summary>
        private static void DrawPanel(Canvas target, double x, double y, double width, double height, string title)
        {
            Rectangle panel = new Rectangle
            {
                Width = width,
                Height = height,
                Stroke = new SolidColorBrush(Color.FromRgb(176, 176, 176)),
                StrokeThickness = 1,
                Fill = new SolidColorBrush(Color.FromRgb(247, 250, 252)),
            };
            Canvas.SetLeft(panel, x);
            Canvas.SetTop(panel, y);
            target.Children.Add(panel);
            AddText(target, x + 8, y + 5, title, 11, TitleBrush(), true);
        }

        /// <summary>
        /// 16×12 swatch with the text 20 px to its right; the stroke defaults to grey when none is
        /// given.
        /// </summary>
        private static void DrawLegendItem(Canvas target, double x, double y, Color fill, string text, Color? stroke = null)
        {
            Rectangle swatch = new Rectangle
            {
                Width = 16,
                Height = 12,
                Fill = new SolidColorBrush(fill),
                Stroke = new SolidColorBrush(stroke ?? Color.FromRgb(96, 96, 96)),
                StrokeThickness = 1,
            };
            Canvas.SetLeft(swatch, x);
            Canvas.SetTop(swatch, y + 2);
            target.Children.Add(swatch);
            AddText(target, x + 20, y, text, 10, Brushes.Black);
        }

        /// <summary>
        /// Culture used for every displayed number, created once from the name that Strings.CQ()
        /// returns.
        /// </summary>
        private static readonly System.Globalization.CultureInfo DisplayCulture = new System.Globalization.CultureInfo(Strings.CQ());

        /// <summary>
        /// Flips between the two modes and runs UpdateMode, which also repaints.
        /// </summary>
        private void OnToggleMode(object sender, RoutedEventArgs e)
        {
            mode = mode == Modo.Calha ? Modo.Reservatorio : Modo.Calha;
            UpdateMode();
        }

        /// <summary>
        /// The canvas is fully rebuilt on each selection change, so no previous shapes need
        /// removing here.
        /// </summary>
        private void OnZoneChanged(object sender, SelectionChangedEventArgs e)
            => Redraw();

        private void OnMonthChanged(object sender, SelectionChangedEventArgs e)
            => Redraw();

        /// <summary>
        /// Steps back one month with wrap-around, 0 becoming 11; setting SelectedIndex raises
        /// OnMonthChanged, which redraws.
        /// </summary>
        private void OnPreviousMonth(object sender, RoutedEventArgs e)
        {
            monthCombo.SelectedIndex = (monthCombo.SelectedIndex + 11) % 12;
        }

        /// <summary>
        /// Steps forward one month with wrap-around, 11 becoming 0; the redraw comes from the
        /// SelectionChanged handler.
        /// </summary>
        private void OnNextMonth(object sender, RoutedEventArgs e)
        {
            monthCombo.SelectedIndex = (monthCombo.SelectedIndex + 1) % 12;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Mutable edges of the channel body plus the compact flag; DrawChannel fills it before
        /// CapShape and MapIndex read it.
        /// </summary>
        private sealed class ChannelLayout
        {
            public double Left;

            public double Top;

            public double Right;

            public double Bottom;

            public bool IsCompact;

            /// <summary>
            /// Maps an outlet number to its column: unchanged when not compact; in compact form 0
            /// and 1 keep their columns and any other outlet goes to column 3.
            /// </summary>
            internal int MapIndex(int index)
            {
                if (!IsCompact)
                    return index;
                switch (index)
                {
                    case 1:
                        return 1;
                    case 0:
                        return 0;
                    default:
                        return 3;
                }
            }
        }

        /// <summary>
        /// Builds the body outline with rounded ends for the circular method from a shared
        /// ChannelLayout; Radius sets the horizontal extent of each end curve and Thickness the
        /// vertical one.
        /// </summary>
        private sealed class CapShape
        {
            public double Radius;

            public double Thickness;

            public ChannelLayout Layout;

            /// <summary>
            /// Closed shape: the straight top edge, an elliptic arc down to Radius inside the right
            /// end, the straight bottom edge, and an arc back up to the top-left corner. offset
            /// moves the whole shape down. With Radius 52.9 and Thickness 46 the right arc runs
            /// from (740, 190) to (687.1, 236).
            /// </summary>
            internal System.Windows.Media.Geometry BuildPath(double offset)
            {
                PathFigure figure = new PathFigure { StartPoint = new Point(Layout.Left, Layout.Top + offset), IsClosed = true };
                figure.Segments.Add(new LineSegment(new Point(Layout.Right, Layout.Top + offset), true));
                figure.Segments.Add(new ArcSegment(new Point(Layout.Right - Radius, Layout.Bottom + offset), new Size(Radius, Thickness), 0, false, SweepDirection.Clockwise, true));
                figure.Segments.Add(new LineSegment(new Point(Layout.Left + Radius, Layout.Bottom + offset), true));
                figure.Segments.Add(new ArcSegment(new Point(Layout.Left, Layout.Top + offset), new Size(Radius, Thickness), 0, false, SweepDirection.Clockwise, true));
                PathGeometry geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                return geometry;
            }
        }
    }
}
