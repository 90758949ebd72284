/*
 * Shows a finished HydraulicAnalysis as a modal results window: a painted banner, four metric
 * cards, a findings list built from the analysis warnings, four tabs and a footer of buttons. The
 * constructor builds all controls once, and only the outer row heights are recomputed on load and
 * resize, from the measured findings height and the DPI scale. Nested owner-drawn controls measure
 * and paint themselves with sizes multiplied by DeviceDpi/96. Confirmed pipe loss and pump dialog
 * results are kept in fields and folded into the saved text, the clipboard copy and the exported
 * report. Confirm and open buttons set a flag that a caller can read after ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calculator;
using Strings = Resources.Strings;

namespace Hydraulics;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Palette shared by the form and its nested controls. LightenColor derives most of the pale
    /// fills, badge backgrounds and hover colors from these bases.
    /// </summary>
    internal static readonly Color PrimaryColor = Color.FromArgb(31, 58, 96);

    internal static readonly Color PrimaryHoverColor = Color.FromArgb(31, 78, 121);

    internal static readonly Color AccentColor = Color.FromArgb(120, 156, 196);

    internal static readonly Color TextColor = Color.FromArgb(33, 37, 41);

    internal static readonly Color MutedTextColor = Color.FromArgb(108, 117, 125);

    internal static readonly Color BorderColor = Color.FromArgb(222, 226, 230);

    internal static readonly Color BackgroundColor = Color.FromArgb(244, 246, 249);

    internal static readonly Color StripeColor = Color.FromArgb(248, 249, 251);

    /// <summary>
    /// GetLevelColor returns this for any level below 0, so the -1 empty-list finding, rows with
    /// StatusKind -1 and the default StatusKind -2 all resolve to it.
    /// </summary>
    internal static readonly Color PassColor = Color.FromArgb(46, 125, 50);

    internal static readonly Color WarningColor = Color.FromArgb(178, 116, 0);

    internal static readonly Color FailColor = Color.FromArgb(183, 28, 28);

    internal static readonly Color InfoColor = Color.FromArgb(31, 78, 121);

    /// <summary>
    /// NegativeColor and PositiveColor are used only as the accent dots of the primary and
    /// secondary branch sections in CreateBranchesTab.
    /// </summary>
    internal static readonly Color NegativeColor = Color.FromArgb(200, 60, 60);

    internal static readonly Color PositiveColor = Color.FromArgb(56, 142, 60);

    /// <summary>
    /// Read during construction and again later, when SummaryBanner paints and when reports are
    /// saved or exported. Grids built in the constructor and live-painted text therefore reflect
    /// the analysis at different moments.
    /// </summary>
    private readonly HydraulicAnalysis analysis;

    /// <summary>
    /// Result of analysis.BuildReport(), taken once in the constructor. The report tab shows only
    /// this text, while GetFullReportText appends the dialog reports to it.
    /// </summary>
    private readonly string reportText;

    /// <summary>
    /// Built from analysis.Warnings in the constructor and sorted by descending Level. The same
    /// list object is handed to FindingsListPanel and read by SummaryBanner and GetMaxLevel.
    /// </summary>
    private readonly List<Finding> findings = new List<Finding>();

    /// <summary>
    /// Document from a confirmed pipe loss dialog, null until then. BuildProjectData adds it to
    /// ValueSets ahead of pumpValues.
    /// </summary>
    private ValueSetBuilder pipeLossValues;

    private ValueSetBuilder pumpValues;

    /// <summary>
    /// Report text from the confirmed pipe loss and pump dialogs. Each one that is non-null is
    /// appended by GetFullReportText.
    /// </summary>
    private string pipeLossReport;

    private string pumpReport;

    /// <summary>
    /// Tolerance read from the pipe loss dialog whenever its primary options are enabled, even if
    /// the dialog was not confirmed. It is passed on to PumpSelectionForm and stays null until the
    /// pipe loss dialog has supplied one.
    /// </summary>
    private double? pipeLossTolerance;

    private Label statusLabel;

    /// <summary>
    /// Path of the saved text report. SaveReport writes a new file only while this is null, and
    /// each confirmed dialog resets it to null so that the next save includes the new report.
    /// </summary>
    private string outputPath;

    /// <summary>
    /// Flags a caller can read after ShowDialog returns to tell which footer action closed the
    /// form. All of them stay false when the close button, Enter or Escape closes it.
    /// </summary>
    private bool exportRequested;

    private bool okRequested;

    private bool openRequested;

    /// <summary>
    /// Controls whether openButton is shown. It is applied in OnLoad, so setting it after the form
    /// has loaded has no visible effect.
    /// </summary>
    private bool canOpenResult;

    private TableLayoutPanel layout;

    private FindingsListPanel findingsPanel;

    private TabPanel tabs;

    private Button openButton;

    /// <summary>
    /// The footer button that sets okRequested. It is kept in a field so that the read-only
    /// constructor can hide it.
    /// </summary>
    private Button confirmButton;

    /// <summary>
    /// Set only by the two-argument constructor, after the chained constructor has already built
    /// the controls.
    /// </summary>
    private readonly bool readOnlyMode;

    /// <summary>
    /// Extra note returned by ReportPaths.SaveReportFile through its out parameter. SaveReport
    /// appends it to the status line when it is non-null.
    /// </summary>
    private string outputNote;

    /// <summary>
    /// Maps a finding level or a row StatusKind to a color: 2 and above gives FailColor, 1
    /// WarningColor, 0 InfoColor, and anything below 0 PassColor. For example, StatusKind -1 from
    /// an in-range velocity draws in PassColor.
    /// </summary>
    internal static Color GetLevelColor(int level)
    {
        if (level < 2)
        {
            if (level != 1)
            {
                if (level != 0)
                {
                    return PassColor;
                }

                return InfoColor;
            }

            return WarningColor;
        }

        return FailColor;
    }

    /// <summary>
    /// Moves each RGB channel the given fraction of the way toward 255 and drops alpha. With amount
    /// 0.88, a channel of 31 becomes 31 + 224 × 0.88 = 228.12, truncated to 228. Amount 0 leaves
    /// the channels unchanged and 1 gives white. Amounts outside 0..1 can push a channel outside
    /// 0..255, which Color.FromArgb rejects.
    /// </summary>
    internal static Color LightenColor(Color color, float amount = 0.88f)
    {
        return Color.FromArgb((int)(color.R + (255 - color.R) * amount), (int)(color.G + (255 - color.G) * amount), (int)(color.B + (255 - color.B) * amount));
    }

    /// <summary>
    /// Combines the base report with the pipe loss and pump reports when they are present. Each
    /// appended report gets a Strings.Kc() prefix and passes through the same Replace pair that the
    /// report tab applies to reportText. An absent report contributes Strings.q(). SaveReport and
    /// the copy button both use this, so both include every dialog result confirmed so far.
    /// </summary>
    private string GetFullReportText()
    {
        return reportText + ((pipeLossReport != null) ? (Strings.Kc() + pipeLossReport.Replace(Strings.Kc(), Strings.Lz()).Replace(Strings.Lz(), Strings.Kc())) : Strings.q()) + ((pumpReport != null) ? (Strings.Kc() + pumpReport.Replace(Strings.Kc(), Strings.Lz()).Replace(Strings.Lz(), Strings.Kc())) : Strings.q());
    }

    public string GetOutputPath()
    {
        return outputPath;
    }

    private void SetOutputPath(string path)
    {
        outputPath = path;
    }

    public bool IsExportRequested()
    {
        return exportRequested;
    }

    private void SetExportRequested(bool value)
    {
        exportRequested = value;
    }

    public bool IsOkRequested()
    {
        return okRequested;
    }

    private void SetOkRequested(bool value)
    {
        okRequested = value;
    }

    public bool IsOpenRequested()
    {
        return openRequested;
    }

    private void SetOpenRequested(bool value)
    {
        openRequested = value;
    }

    public bool CanOpenResult()
    {
        return canOpenResult;
    }

    /// <summary>
    /// Public so that a caller can request the open button. It only takes effect if called before
    /// OnLoad.
    /// </summary>
    public void SetCanOpenResult(bool value)
    {
        canOpenResult = value;
    }

    /// <summary>
    /// FormatNumber and FormatValue both forward to HydraulicAnalysis.FormatNumber with the given
    /// number of decimals.
    /// </summary>
    private static string FormatNumber(double value, int decimals)
    {
        return HydraulicAnalysis.FormatNumber(value, decimals);
    }

    /// <summary>
    /// Formats with the Strings.JS() format in the invariant culture, so the separator is always
    /// '.', then swaps it for ','. Used for unit head loss and friction factor values.
    /// </summary>
    private static string FormatDecimal(double value)
    {
        return value.ToString(Strings.JS(), CultureInfo.InvariantCulture).Replace('.', ',');
    }

    /// <summary>
    /// Returns the highest finding level, or -1 when there are no findings. SummaryBanner treats -1
    /// and 0 alike as the passing state.
    /// </summary>
    private int GetMaxLevel()
    {
        if (findings.Count != 0)
        {
            return findings.Max((Finding finding) => finding.Level);
        }

        return -1;
    }

    public bool HasReadOnlyMode()
    {
        return readOnlyMode;
    }

    /// <summary>
    /// Chains to the main constructor first, so confirmButton and openButton already exist when
    /// they are hidden or relabelled here. Read-only mode changes the title prefix, hides the
    /// confirm button and forces the open button visible with its own text and tooltip.
    /// </summary>
    public MainForm(HydraulicAnalysis analysis, bool readOnly)
        : this(analysis)
    {
        readOnlyMode = readOnly;
        if (readOnly)
        {
            Text = Strings.Nz() + analysis.Settings.MethodName + Strings.nA() + analysis.Settings.DefaultSystemName + Strings.na();
            if (confirmButton != null)
            {
                confirmButton.Visible = false;
            }

            SetCanOpenResult(true);
            if (openButton != null)
            {
                openButton.Text = Strings.nB();
                new ToolTip().SetToolTip(openButton, Strings.nb());
            }
        }
    }

    /// <summary>
    /// Builds the whole window in one pass: the findings first, then the form properties, then the
    /// outer five-row layout filled top to bottom. Row heights start at fixed 10-pixel values, and
    /// UpdateRowHeights sets the real ones later.
    /// </summary>
    public MainForm(HydraulicAnalysis analysis)
    {
        this.analysis = analysis;
        reportText = analysis.BuildReport();
        PipeSettings settings = analysis.Settings;
        foreach (string item in analysis.Warnings)
        {
            // Warnings without an entry in MessageLevels default to level 1, the warning level.
            int level = (analysis.MessageLevels.TryGetValue(item, out var storedLevel) ? storedLevel : 1);
            // A warning is split at the first occurrence of Strings.lB(). The text before it
            // becomes the Title and the remainder, separator included, becomes the Detail, both
            // trimmed. When the separator is at index 0 or absent, the whole text becomes the
            // Title and Detail is null.
            int num = item.IndexOf(Strings.lB(), StringComparison.Ordinal);
            findings.Add(new Finding
            {
                Level = level,
                Title = ((num > 0) ? item.Substring(0, num) : item).Trim(),
                Detail = ((num > 0) ? item.Substring(num).Trim() : null)
            });
        }

        // Sorts the highest level first, so errors lead the list. List.Sort is not stable, so
        // findings with equal levels need not keep their warning order.
        findings.Sort((Finding x, Finding y) => y.Level.CompareTo(x.Level));
        SuspendLayout();
        // Declares 96-DPI design dimensions with Dpi scaling. The hand-drawn controls apply their
        // own DeviceDpi/96 factor on top of this.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(Strings.cT(), 9f);
        Text = Strings.nC() + settings.MethodName + Strings.nA() + settings.DefaultSystemName + Strings.na();
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        BackColor = BackgroundColor;
        ClientSize = new Size(1240, 760);
        MinimumSize = new Size(1040, 680);
        layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16, 12, 16, 10),
            BackColor = BackgroundColor
        };
        // Every row starts at an absolute 10 pixels, and row 3, the tabs, is then switched to take
        // all remaining height. UpdateRowHeights later replaces rows 0, 1, 2 and 4.
        for (int i = 0; i < 5; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 10f));
        }

        layout.RowStyles[3] = new RowStyle(SizeType.Percent, 100f);
        Controls.Add(layout);
        // Cells are added by row index: 0 banner, 1 metric cards, 2 findings, 3 tabs, 4 footer.
        // UpdateRowHeights relies on these indexes.
        layout.Controls.Add(new SummaryBanner(this), 0, 0);
        layout.Controls.Add(CreateMetricCards(), 0, 1);
        findingsPanel = new FindingsListPanel(findings)
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 0, 6)
        };
        layout.Controls.Add(findingsPanel, 0, 2);
        tabs = new TabPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        // The order of these calls fixes the indexes that ShowTab accepts: 0 branches, 1 summary,
        // 2 records, 3 report. The first tab added is the one shown at start.
        tabs.AddTab(Strings.GT(), CreateBranchesTab());
        tabs.AddTab(Strings.nc(), CreateSummaryTab());
        tabs.AddTab(Strings.nD(), CreateRecordsTab());
        tabs.AddTab(Strings.nd(), CreateReportTab());
        layout.Controls.Add(tabs, 0, 3);
        layout.Controls.Add(CreateFooter(), 0, 4);
        // openButton, confirmButton and statusLabel stay null until CreateFooter runs near the end
        // of this constructor. The dialogs, the copy handler and SaveReport all write to
        // statusLabel.
        ResumeLayout(performLayout: true);
    }

    private float GetDpiScale()
    {
        // Returns the DPI scale relative to 96, based on UiHelpers.DeviceDpi for this form.
        return UiHelpers.DeviceDpi(this) / 96f;
    }

    /// <summary>
    /// The open button's visibility is applied here rather than in the constructor, so that
    /// SetCanOpenResult calls made between construction and showing still count. Row heights are
    /// computed here because they need the loaded form's real size and DPI.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (openButton != null)
        {
            openButton.Visible = CanOpenResult();
        }

        UpdateRowHeights();
    }

    /// <summary>
    /// Rows are recomputed on every resize because the findings height depends on the layout width,
    /// and its cap depends on the form height.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateRowHeights();
    }

    /// <summary>
    /// At scale 1 the banner row gets 62 pixels, the metric cards 98 and the footer 54. The
    /// findings row gets its measured content height plus margins, capped at the larger of 96 ×
    /// scale and 22% of the client height. With a 760-pixel-high client the cap is max(96, 167) =
    /// 167, and longer findings scroll inside the panel.
    /// </summary>
    private void UpdateRowHeights()
    {
        if (layout != null && findingsPanel != null)
        {
            float scale = GetDpiScale();
            layout.SuspendLayout();
            layout.RowStyles[0] = new RowStyle(SizeType.Absolute, 62f * scale);
            layout.RowStyles[1] = new RowStyle(SizeType.Absolute, 98f * scale);
            // The width excludes the layout padding and never drops below 200, so a very narrow
            // form still measures text wrapped to a usable width.
            int width = Math.Max(200, layout.ClientSize.Width - layout.Padding.Horizontal);
            int findingsHeight = findingsPanel.MeasureContentHeight(width) + findingsPanel.Margin.Vertical;
            int maxFindingsHeight = Math.Max((int)(96f * scale), (int)(ClientSize.Height * 0.22));
            layout.RowStyles[2] = new RowStyle(SizeType.Absolute, Math.Min(findingsHeight, maxFindingsHeight));
            layout.RowStyles[4] = new RowStyle(SizeType.Absolute, 54f * scale);
            layout.ResumeLayout(performLayout: true);
        }
    }

    /// <summary>
    /// TabPanel.SelectTab ignores indexes outside the tab range.
    /// </summary>
    internal void ShowTab(int index)
    {
        tabs.SelectTab(index);
    }

    /// <summary>
    /// Builds a one-line description of the friction method for the banner. Hazen-Williams gives
    /// its C value. Darcy-Weisbach gives roughness and kinematic viscosity formatted in the
    /// Strings.CQ() culture, plus the water temperature. Any other method gives a pipe material
    /// chosen by UsePlasticPipe. IsHazenWilliams is checked first.
    /// </summary>
    private string DescribeMode()
    {
        PipeSettings settings = analysis.Settings;
        if (settings.IsHazenWilliams)
        {
            return Strings.nE() + FormatNumber(settings.HazenWilliamsC, 0);
        }

        if (settings.IsDarcyWeisbach)
        {
            return Strings.ne() + settings.Roughness.ToString(Strings.jx(), new CultureInfo(Strings.CQ())) + Strings.nF() + settings.KinematicViscosity.ToString(Strings.JT(), new CultureInfo(Strings.CQ())) + Strings.nf() + FormatNumber(settings.WaterTemperature, 0) + Strings.Kp();
        }

        return Strings.nG() + (settings.UsePlasticPipe ? Strings.nH() : Strings.ng());
    }

    /// <summary>
    /// Builds a closed path with quarter-circle corners of the given radius, starting at the
    /// top-left and going clockwise. The diameter is at least 1, so radius 0 gives almost square
    /// corners. With a radius of half the height, as DrawBadge uses, the ends become full
    /// semicircles. Callers dispose the path.
    /// </summary>
    internal static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        GraphicsPath graphicsPath = new GraphicsPath();
        int num = Math.Max(1, radius * 2);
        graphicsPath.AddArc(bounds.X, bounds.Y, num, num, 180f, 90f);
        graphicsPath.AddArc(bounds.Right - num, bounds.Y, num, num, 270f, 90f);
        graphicsPath.AddArc(bounds.Right - num, bounds.Bottom - num, num, num, 0f, 90f);
        graphicsPath.AddArc(bounds.X, bounds.Bottom - num, num, num, 90f, 90f);
        graphicsPath.CloseFigure();
        return graphicsPath;
    }

    /// <summary>
    /// Lays out four equal 25% columns: flow, total head, power, and either a muted card or the net
    /// pressure card. Each card paints itself, so only strings, colors and optional segments are
    /// passed in here.
    /// </summary>
    private Control CreateMetricCards()
    {
        HydraulicAnalysis result = analysis;
        PipeSettings settings = result.Settings;
        TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = BackgroundColor
        };
        for (int i = 0; i < 4; i++)
        {
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        }

        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The number of decimals for the rounded per-section horsepower depends on its size: two
        // below 1, one for a fractional value, none for a whole number. A rounded 0.5 shows two
        // decimals, 1.5 one and 2 none. This text goes into the power card's caption, while the
        // card's main value always uses two decimals.
        double horsepower = ReportWriter.RoundToScale(result.HorsepowerPerSection);
        string text = FormatNumber(horsepower, (horsepower < 1.0) ? 2 : ((horsepower % 1.0 != 0.0) ? 1 : 0));
        // The flow caption shows FlowPerSecond × 1000 to three decimals, alongside the default
        // diameter and the maximum velocity.
        tableLayoutPanel.Controls.Add(new MetricCard(Strings.nh(), FormatNumber(result.FlowPerHour, 2), Strings.Dg(), FormatNumber(result.FlowPerSecond * 1000.0, 3) + Strings.nI() + FormatNumber(settings.DefaultDiameter, 2) + Strings.ni() + FormatNumber(settings.MaxVelocity, 1) + Strings.Gi(), PrimaryColor), 0, 0);
        double staticHead = result.PrimaryBranch.StaticHead + result.SecondaryBranch.StaticHead;
        double headLoss = result.PrimaryBranch.HeadLoss() + result.SecondaryBranch.HeadLoss();
        // This card splits the total into two bar segments, the StaticHead sum and the
        // HeadLoss sum. MetricCard draws the bar and legend instead of the caption when
        // their positive sum is above zero.
        tableLayoutPanel.Controls.Add(new MetricCard(Strings.nJ(), FormatNumber(result.TotalHeadLoss, 2), Strings.Df(), Strings.nj() + FormatNumber(staticHead, 2) + Strings.nK() + FormatNumber(headLoss, 2) + Strings.EI(), PrimaryColor)
        {
            segments = new (string, double, Color)[2]
            {
                (Strings.nj() + FormatNumber(staticHead, 2) + Strings.EI(), staticHead, PrimaryColor),
                (Strings.nk() + FormatNumber(headLoss, 2) + Strings.EI(), headLoss, AccentColor)
            }
        }, 1, 0);
        tableLayoutPanel.Controls.Add(new MetricCard(Strings.nL(), FormatNumber(result.HorsepowerPerSection, 2), Strings.EQ(), FormatNumber(result.WattsPerSection, 2) + Strings.nl() + text + Strings.Nl(), PrimaryColor), 2, 0);
        // With CheckVelocity set, the fourth card shows fixed strings in MutedTextColor with no
        // badge. Otherwise its accent, value color and badge follow HasPressureShortfall():
        // PassColor with the FN badge when it returns true, FailColor with the Eq badge when it
        // returns false. The caption's second figure is NetPressure minus SafetyFactor and
        // SuctionHeight, so 8, 0.5 and 3 give 4.5.
        if (settings.CheckVelocity)
        {
            tableLayoutPanel.Controls.Add(new MetricCard(Strings.kS(), Strings.Dt(), Strings.q(), Strings.nM(), MutedTextColor), 3, 0);
        }
        else
        {
            tableLayoutPanel.Controls.Add(new MetricCard(Strings.nm(), FormatNumber(result.NetPressure, 2), Strings.Df(), Strings.nN() + FormatNumber(settings.SafetyFactor + settings.SuctionHeight, 2) + Strings.nn() + FormatNumber(result.NetPressure - settings.SafetyFactor - settings.SuctionHeight, 2) + Strings.EI(), result.HasPressureShortfall() ? PassColor : FailColor, result.HasPressureShortfall() ? Strings.FN() : Strings.Eq()), 3, 0);
        }

        return tableLayoutPanel;
    }

    /// <summary>
    /// Draws a pill-shaped label. The box is the text size plus 14 × scale in width and 6 × scale
    /// in height, with a radius of half its height. It is filled with the color lightened by 0.86,
    /// and the text is drawn in the full color. The previous smoothing mode is restored afterwards.
    /// The returned width lets callers place the next badge directly after this one.
    /// </summary>
    internal static int DrawBadge(Graphics graphics, string text, Font font, int x, int y, Color color, float scale)
    {
        Size size = TextRenderer.MeasureText(graphics, text, font, Size.Empty, TextFormatFlags.NoPadding);
        Rectangle rectangle = new Rectangle(x, y, size.Width + (int)(14f * scale), size.Height + (int)(6f * scale));
        SmoothingMode smoothingMode = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = CreateRoundedPath(rectangle, rectangle.Height / 2))
        {
            using SolidBrush brush = new SolidBrush(LightenColor(color, 0.86f));
            graphics.FillPath(brush, path);
        }

        graphics.SmoothingMode = smoothingMode;
        TextRenderer.DrawText(graphics, text, font, new Point(rectangle.X + (int)(7f * scale), rectangle.Y + (int)(3f * scale)), color, TextFormatFlags.NoPadding);
        return rectangle.Width;
    }

    private static string FormatValue(double value, int decimals)
    {
        return FormatNumber(value, decimals);
    }

    /// <summary>
    /// Adds a label, value and unit row. The branch grid's status column has no cell of its own and
    /// is drawn from the RowInfo status fields instead.
    /// </summary>
    private RowInfo AddGridRow(GridTable grid, string label, string value, string unit, bool highlighted = false)
    {
        RowInfo row = grid.AddRow(new string[3] { label, value, unit });
        row.IsHighlighted = highlighted;
        return row;
    }

    /// <summary>
    /// The label column fills the remaining width. The value column is right-aligned at 92, the
    /// unit column is 46 wide, and the last column, at 190, is the status column that draws badges
    /// and bars.
    /// </summary>
    private static GridTable CreateBranchGrid()
    {
        return new GridTable().AddColumn(Strings.gr(), 0).AddColumn(Strings.gS(), 92, true).AddColumn(Strings.gs(), 46).AddColumn(Strings.EU(), 190, false, true);
    }

    /// <summary>
    /// Records are tied to a branch by a Title equal to the branch Label. Missing means a weight of
    /// 0 or less. CountFlagged counts only pinned records with a positive weight, not records with
    /// matching tags.
    /// </summary>
    private int CountMissing(string label)
    {
        return analysis.PipeRecords.Count((TagRecord record) => record.Title == label && record.Weight <= 0.0);
    }

    private int CountFlagged(string label)
    {
        return analysis.PipeRecords.Count((TagRecord record) => record.Title == label && record.Weight > 0.0 && record.IsPinned);
    }

    /// <summary>
    /// Builds one branch column. The title counts pipes, fittings and accessories, choosing
    /// singular or plural words from each count. When isPrimary and CheckVelocity are both set, the
    /// section holds only a full-width note under a different title and none of the value rows.
    /// </summary>
    private SectionPanel CreateBranchSection(PriceLine branch, Color color, bool isPrimary)
    {
        PipeSettings settings = analysis.Settings;
        GridTable grid = CreateBranchGrid();
        string text = (isPrimary ? Strings.lR() : Strings.lr()) + Strings.EJ() + branch.PipeCount + Strings.nO() + ((branch.PipeCount == 1) ? Strings.q() : Strings.no()) + Strings.dr() + branch.FittingCount + Strings.nP() + ((branch.FittingCount == 1) ? Strings.nQ() : Strings.np()) + Strings.dr() + branch.AccessoryCount + ((branch.AccessoryCount == 1) ? Strings.nR() : Strings.nq());
        if (isPrimary && settings.CheckVelocity)
        {
            grid.AddFullWidthRow(Strings.nr());
            return new SectionPanel(Strings.nS(), grid, color);
        }

        AddGridRow(grid, Strings.ns(), FormatValue(branch.DiameterMm, 1), Strings.ly());
        // StatusKind 1 draws a warning badge and marker, and -1 an OK one. With MinVelocity 0.5
        // and MaxVelocity 2.0, a Velocity of 2.3 sets aboveMax and shows the nu text, 0.3 sets
        // belowMin, and 1.2 shows FN. The Min to Max range is then appended to the badge text.
        RowInfo rangeRow = AddGridRow(grid, Strings.nT(), FormatValue(branch.Velocity, 2), Strings.nt());
        // The range check and bar apply only to branches with a positive DiameterMm.
        if (branch.DiameterMm > 0.0)
        {
            // The 1E-09 slack stops a value equal to a limit, up to rounding, from being flagged.
            // A MaxVelocity of 0 or less means no upper limit is checked.
            bool aboveMax = branch.MaxVelocity > 0.0 && branch.Velocity > branch.MaxVelocity + 1E-09;
            bool belowMin = branch.Velocity < branch.MinVelocity - 1E-09;
            rangeRow.StatusKind = ((aboveMax || belowMin) ? 1 : (-1));
            rangeRow.StatusText = (aboveMax ? Strings.nu() : belowMin ? Strings.nU() : Strings.FN()) + Strings.Eu() + FormatValue(branch.MinVelocity, 1) + Strings.eu() + FormatValue(branch.MaxVelocity, 1);
            // The status-column bar plots Velocity against the Min..Max band. GridTable.DrawStatus
            // draws it only when BarMaximum is positive.
            rangeRow.BarValue = branch.Velocity;
            rangeRow.BarMinimum = branch.MinVelocity;
            rangeRow.BarMaximum = branch.MaxVelocity;
        }

        AddGridRow(grid, Strings.MK(), FormatValue(branch.PipeLength, 2), Strings.Df());
        // The equivalent length row carries the record check for this branch's fittings and
        // accessories.
        RowInfo extraRow = AddGridRow(grid, Strings.nV(), FormatValue(branch.EquivalentLength(), 2), Strings.Df());
        int missing = CountMissing(branch.Label);
        int flagged = CountFlagged(branch.Label);
        // Missing weights take precedence over flagged records. With neither, an OK badge appears
        // only when FittingCount + AccessoryCount is positive and records exist; otherwise the
        // status cell stays blank.
        if (missing > 0)
        {
            extraRow.StatusKind = 1;
            extraRow.StatusText = missing + ((missing == 1) ? Strings.nW() : Strings.nv());
        }
        else if (flagged > 0)
        {
            extraRow.StatusKind = 1;
            extraRow.StatusText = flagged + Strings.nw();
        }
        else if (branch.FittingCount + branch.AccessoryCount > 0 && analysis.PipeRecords.Count > 0)
        {
            extraRow.StatusKind = -1;
            extraRow.StatusText = Strings.FN();
        }

        AddGridRow(grid, Strings.nX(), FormatValue(branch.TotalLength(), 2), Strings.Df());
        AddGridRow(grid, Strings.nx(), FormatDecimal(branch.UnitHeadLoss), Strings.nY());
        // Reynolds and friction factor rows appear only in Darcy-Weisbach mode and only for a
        // branch with a positive DiameterMm. The regime text becomes the badge: Strings.Iy() gives
        // StatusKind 1, Strings.iB() gives 0, and anything else gives -1.
        if (settings.IsDarcyWeisbach && branch.DiameterMm > 0.0)
        {
            RowInfo referenceRow = AddGridRow(grid, Strings.ny(), FormatValue(branch.Reynolds, 0), Strings.Dt());
            referenceRow.StatusText = branch.Regime;
            referenceRow.StatusKind = ((branch.Regime == Strings.Iy()) ? 1 : ((branch.Regime == Strings.iB()) ? 0 : (-1)));
            AddGridRow(grid, Strings.nZ(), FormatDecimal(branch.FrictionFactor), Strings.Dt());
        }

        // The head loss and total head rows are highlighted. The static height row adds the Oa
        // label suffix and the OB value prefix only for the primary branch with IncludeLocalLosses
        // set.
        AddGridRow(grid, Strings.nz(), FormatValue(branch.HeadLoss(), 3), Strings.Df(), highlighted: true);
        AddGridRow(grid, Strings.OA() + ((isPrimary && settings.IncludeLocalLosses) ? Strings.Oa() : Strings.q()), ((isPrimary && settings.IncludeLocalLosses) ? Strings.OB() : Strings.q()) + FormatValue(branch.StaticHeight, 3), Strings.Df());
        AddGridRow(grid, Strings.Ob(), FormatValue(branch.TotalHead(), 3), Strings.Df(), highlighted: true);
        return new SectionPanel(text, grid, color);
    }

    /// <summary>
    /// Two equal columns: the primary branch on the left with NegativeColor, the secondary on the
    /// right with PositiveColor. Each stack holds one section stretched to the column height. The
    /// returned panel gets no Dock here; TabPanel.AddTab docks it.
    /// </summary>
    private Control CreateBranchesTab()
    {
        HydraulicAnalysis result = analysis;
        Panel panel = new Panel
        {
            BackColor = BackgroundColor
        };
        TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = BackgroundColor,
            Margin = Padding.Empty
        };
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        SectionStackPanel primaryStack = new SectionStackPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0),
            stretchLast = true
        }.AddSections(CreateBranchSection(result.PrimaryBranch, NegativeColor, isPrimary: true));
        SectionStackPanel secondaryStack = new SectionStackPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(6, 0, 0, 0),
            stretchLast = true
        }.AddSections(CreateBranchSection(result.SecondaryBranch, PositiveColor, isPrimary: false));
        tableLayoutPanel.Controls.Add(primaryStack, 0, 0);
        tableLayoutPanel.Controls.Add(secondaryStack, 1, 0);
        panel.Controls.Add(tableLayoutPanel);
        return panel;
    }

    /// <summary>
    /// Builds three columns: per-branch totals; power and pressure; and method information with an
    /// extra section in Darcy-Weisbach mode. Each column is its own SectionStackPanel, so a column
    /// that outgrows the tab scrolls independently.
    /// </summary>
    private Control CreateSummaryTab()
    {
        HydraulicAnalysis result = analysis;
        PipeSettings settings = result.Settings;
        TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
        {
            ColumnCount = 3,
            RowCount = 1,
            BackColor = BackgroundColor,
            Margin = Padding.Empty
        };
        for (int i = 0; i < 3; i++)
        {
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        }

        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // Each totals row shows the primary value, the secondary value and their sum, except unit
        // head loss, whose fourth cell is Strings.q(). The last row's total is TotalHeadLoss from
        // the analysis, not the sum of the two TotalHead values.
        GridTable totalsGrid = CreateTotalsGrid();
        totalsGrid.AddRow(Strings.OC(), FormatValue(result.PrimaryBranch.PipeLength, 2), FormatValue(result.SecondaryBranch.PipeLength, 2), FormatValue(result.PrimaryBranch.PipeLength + result.SecondaryBranch.PipeLength, 2));
        totalsGrid.AddRow(Strings.Oc(), FormatValue(result.PrimaryBranch.FittingLength, 2), FormatValue(result.SecondaryBranch.FittingLength, 2), FormatValue(result.PrimaryBranch.FittingLength + result.SecondaryBranch.FittingLength, 2));
        totalsGrid.AddRow(Strings.OD(), FormatValue(result.PrimaryBranch.AccessoryLength, 2), FormatValue(result.SecondaryBranch.AccessoryLength, 2), FormatValue(result.PrimaryBranch.AccessoryLength + result.SecondaryBranch.AccessoryLength, 2));
        totalsGrid.AddRow(Strings.Od(), FormatValue(result.PrimaryBranch.TotalLength(), 2), FormatValue(result.SecondaryBranch.TotalLength(), 2), FormatValue(result.PrimaryBranch.TotalLength() + result.SecondaryBranch.TotalLength(), 2)).IsHighlighted = true;
        totalsGrid.AddRow(Strings.OE(), FormatDecimal(result.PrimaryBranch.UnitHeadLoss), FormatDecimal(result.SecondaryBranch.UnitHeadLoss), Strings.q());
        totalsGrid.AddRow(Strings.Oe(), FormatValue(result.PrimaryBranch.PipeLoss(), 3), FormatValue(result.SecondaryBranch.PipeLoss(), 3), FormatValue(result.PrimaryBranch.PipeLoss() + result.SecondaryBranch.PipeLoss(), 3));
        totalsGrid.AddRow(Strings.OF(), FormatValue(result.PrimaryBranch.EquivalentLengthLoss(), 3), FormatValue(result.SecondaryBranch.EquivalentLengthLoss(), 3), FormatValue(result.PrimaryBranch.EquivalentLengthLoss() + result.SecondaryBranch.EquivalentLengthLoss(), 3));
        totalsGrid.AddRow(Strings.Of(), FormatValue(result.PrimaryBranch.HeadLoss(), 3), FormatValue(result.SecondaryBranch.HeadLoss(), 3), FormatValue(result.PrimaryBranch.HeadLoss() + result.SecondaryBranch.HeadLoss(), 3)).IsHighlighted = true;
        totalsGrid.AddRow(Strings.OG(), FormatValue(result.PrimaryBranch.StaticHead, 3), FormatValue(result.SecondaryBranch.StaticHead, 3), FormatValue(result.PrimaryBranch.StaticHead + result.SecondaryBranch.StaticHead, 3));
        totalsGrid.AddRow(Strings.Og(), FormatValue(result.PrimaryBranch.TotalHead(), 3), FormatValue(result.SecondaryBranch.TotalHead(), 3), FormatValue(result.TotalHeadLoss, 3)).IsHighlighted = true;
        SectionStackPanel totalsStack = new SectionStackPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0)
        }.AddSections(new SectionPanel(Strings.OH(), totalsGrid));
        // The power grid has an unlabeled first column and two right-aligned 70-wide columns
        // headed by Strings.EQ() and Strings.Nu(). MinVelocity and PumpEfficiency are shown inside
        // the row labels.
        GridTable powerGrid = new GridTable().AddColumn(Strings.q(), 0).AddColumn(Strings.EQ(), 70, true).AddColumn(Strings.Nu(), 70, true);
        powerGrid.AddRow(Strings.Oh(), FormatValue(result.PowerHorsepower, 3), FormatValue(result.PowerWatts, 3));
        powerGrid.AddRow(Strings.OI() + FormatValue(settings.MinVelocity, 2) + Strings.dt(), FormatValue(result.LossPerLength, 3), FormatValue(result.PressureLossPerLength, 3));
        powerGrid.AddRow(Strings.Oi() + FormatValue(settings.PumpEfficiency, 2) + Strings.dt(), FormatValue(result.HorsepowerPerSection, 3), FormatValue(result.WattsPerSection, 3)).IsHighlighted = true;
        GridTable pressureGrid = new GridTable().AddColumn(Strings.q(), 0).AddColumn(Strings.q(), 80, true).AddColumn(Strings.q(), 26);
        // With CheckVelocity set, the pressure section holds a single note and has no accent dot.
        // Otherwise it lists the pressure breakdown, ending in NetPressure minus SafetyFactor and
        // SuctionHeight. StaticHeadAdjustment is shown as its absolute value, with a label prefix
        // chosen by IncludeLocalLosses.
        if (settings.CheckVelocity)
        {
            pressureGrid.AddFullWidthRow(Strings.jP());
        }
        else
        {
            pressureGrid.AddRow(Strings.OJ() + FormatValue(settings.AtmosphericPressure, 0) + Strings.cg(), FormatValue(result.AtmosphericPressure, 3), Strings.Df());
            pressureGrid.AddRow((settings.IncludeLocalLosses ? Strings.EL() : Strings.OB()) + Strings.Oj(), FormatValue(Math.Abs(result.StaticHeadAdjustment), 3), Strings.Df());
            pressureGrid.AddRow(Strings.OK(), FormatValue(result.PrimaryBranch.HeadLoss(), 3), Strings.Df());
            pressureGrid.AddRow(Strings.Ok() + FormatValue(settings.AmbientTemperature, 1) + Strings.Kp(), FormatValue(result.VaporPressure, 3), Strings.Df());
            pressureGrid.AddRow(Strings.OL(), FormatValue(result.NetPressure, 3), Strings.Df()).IsHighlighted = true;
            pressureGrid.AddRow(Strings.Ol(), FormatValue(settings.SafetyFactor + settings.SuctionHeight, 3), Strings.Df());
            pressureGrid.AddRow(Strings.OM() + ((!result.HasPressureShortfall()) ? Strings.Om() : Strings.ON()), FormatValue(result.NetPressure - settings.SafetyFactor - settings.SuctionHeight, 3), Strings.Df()).IsHighlighted = true;
        }

        // The pressure section's accent follows HasPressureShortfall() in the same way as the
        // fourth metric card.
        SectionStackPanel middleStack = new SectionStackPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(6, 0, 6, 0)
        }.AddSections(new SectionPanel(Strings.NU(), powerGrid), new SectionPanel(Strings.kS(), pressureGrid, settings.CheckVelocity ? default(Color?) : (result.HasPressureShortfall() ? PassColor : FailColor)));
        // The first column is fixed at 132 and the second fills the rest. The method rows follow
        // DescribeMode's three cases in the same order.
        GridTable infoGrid = new GridTable().AddColumn(Strings.q(), 132).AddColumn(Strings.q(), 0);
        infoGrid.AddRow(Strings.lW(), settings.MethodName);
        if (settings.IsHazenWilliams)
        {
            infoGrid.AddRow(Strings.Ms(), FormatValue(settings.HazenWilliamsC, 0));
        }
        else if (settings.IsDarcyWeisbach)
        {
            infoGrid.AddRow(Strings.mL(), settings.MaterialName);
            infoGrid.AddRow(Strings.MT(), settings.Roughness.ToString(Strings.jx(), new CultureInfo(Strings.CQ())) + Strings.IG());
            infoGrid.AddRow(Strings.On(), settings.KinematicViscosity.ToString(Strings.JT(), new CultureInfo(Strings.CQ())) + Strings.nf() + FormatValue(settings.WaterTemperature, 0) + Strings.Kp());
        }
        else
        {
            infoGrid.AddRow(Strings.mL(), settings.UsePlasticPipe ? Strings.nH() : Strings.ng());
        }

        infoGrid.AddRow(Strings.OO(), Strings.Oo() + FormatValue(settings.MinVelocityLimit, 1) + Strings.eu() + FormatValue(settings.MaxVelocityLimit, 1) + Strings.OP() + FormatValue(settings.MinPressure, 1) + Strings.eu() + FormatValue(settings.RecommendedPressure, 1) + Strings.Op());
        infoGrid.AddRow(Strings.OQ(), FormatValue(result.IdealDiameterMm, 1) + Strings.IG());
        // The literal 1.2 in this label is the same value that BuildProjectData exports as
        // LineSpacing.
        infoGrid.AddRow(Strings.Oq() + FormatValue(1.2, 1) + Strings.dt(), FormatValue(result.MinDiameterMm, 1) + Strings.OR() + FormatValue(result.NominalDiameter, 0));
        List<SectionPanel> sections = new List<SectionPanel>
        {
            new SectionPanel(Strings.Or(), infoGrid)
        };
        if (settings.IsDarcyWeisbach)
        {
            GridTable pumpGrid = new GridTable().AddColumn(Strings.q(), 0).AddColumn(Strings.lR(), 100, true).AddColumn(Strings.lr(), 100, true);
            // Pump ratios divide PumpFlow by DiameterMm. A disabled primary or a branch without a
            // positive DiameterMm shows the Dt placeholder instead.
            bool noPrimary = settings.CheckVelocity || result.PrimaryBranch.DiameterMm <= 0.0;
            pumpGrid.AddRow(Strings.OS(), noPrimary ? Strings.Dt() : (FormatValue(result.PrimaryBranch.Reynolds, 0) + Strings.es() + DescribeReference(result.PrimaryBranch.Regime)), (result.SecondaryBranch.DiameterMm > 0.0) ? (FormatValue(result.SecondaryBranch.Reynolds, 0) + Strings.es() + DescribeReference(result.SecondaryBranch.Regime)) : Strings.Dt());
            pumpGrid.AddRow(Strings.nZ(), noPrimary ? Strings.Dt() : FormatDecimal(result.PrimaryBranch.FrictionFactor), FormatDecimal(result.SecondaryBranch.FrictionFactor));
            pumpGrid.AddRow(Strings.Os(), noPrimary ? Strings.Dt() : (settings.Roughness / result.PrimaryBranch.DiameterMm).ToString(Strings.JT(), new CultureInfo(Strings.CQ())), (result.SecondaryBranch.DiameterMm > 0.0) ? (settings.Roughness / result.SecondaryBranch.DiameterMm).ToString(Strings.JT(), new CultureInfo(Strings.CQ())) : Strings.Dt());
            sections.Add(new SectionPanel(Strings.kJ(), pumpGrid));
        }

        SectionStackPanel infoStack = new SectionStackPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(6, 0, 0, 0)
        }.AddSections(sections.ToArray());
        tableLayoutPanel.Controls.Add(totalsStack, 0, 0);
        tableLayoutPanel.Controls.Add(middleStack, 1, 0);
        tableLayoutPanel.Controls.Add(infoStack, 2, 0);
        return tableLayoutPanel;
    }

    /// <summary>
    /// Maps the three regime strings Strings.OT(), Strings.Iy() and Strings.iB() to display words.
    /// Any other value, null included, gives Strings.q().
    /// </summary>
    private static string DescribeReference(string reference)
    {
        if (!(reference == Strings.OT()))
        {
            if (!(reference == Strings.Iy()))
            {
                if (!(reference == Strings.iB()))
                {
                    return Strings.q();
                }

                return Strings.Ot();
            }

            return Strings.OU();
        }

        return Strings.Ou();
    }

    /// <summary>
    /// Lists every pipe record with its branch, kind, owner, element id, token, score, weight and
    /// scope, plus a status badge. Any record whose Title differs from the primary Label is shown
    /// as secondary.
    /// </summary>
    private Control CreateRecordsTab()
    {
        HydraulicAnalysis result = analysis;
        PipeSettings settings = result.Settings;
        GridTable grid = new GridTable().AddColumn(Strings.OV(), 78).AddColumn(Strings.mk(), 74).AddColumn(Strings.Ov(), 0).AddColumn(Strings.OW(), 78, true).AddColumn(Strings.Ow(), 150).AddColumn(Strings.OX(), 50, true).AddColumn(Strings.Ox(), 58, true)
            .AddColumn(Strings.De(), 66)
            .AddColumn(Strings.EU(), 128, false, true);
        int missingCount = 0;
        int flaggedCount = 0;
        foreach (TagRecord record in result.PipeRecords)
        {
            // A null Token shows Strings.Oy(). A null Score, and the scope of a record with a
            // weight of 0 or less, show Strings.Dt().
            RowInfo row = grid.AddRow(record.Title == result.PrimaryBranch.Label ? Strings.lR() : Strings.lr(), record.IsAccessory ? Strings.OY() : Strings.Ik(), record.Owner, record.ElementIdValue.ToString(), record.Token ?? Strings.Oy(), record.Score.HasValue ? FormatValue(record.Score.Value, 0) : Strings.Dt(), FormatValue(record.Weight, 2), (record.Weight <= 0.0) ? Strings.Dt() : record.Scope);
            // Status priority for each record is: missing weight, then pinned, then
            // HasMatchingTag, then OK. Pinned and matching-tag records both count toward
            // flaggedCount, so this total can exceed what CountFlagged reports for the branch
            // grids.
            if (record.Weight <= 0.0)
            {
                row.StatusKind = 1;
                row.StatusText = Strings.OZ();
                missingCount++;
            }
            else if (record.IsPinned)
            {
                row.StatusKind = 1;
                row.StatusText = Strings.Oz();
                flaggedCount++;
            }
            else if (record.HasMatchingTag())
            {
                row.StatusKind = 1;
                row.StatusText = Strings.oA();
                flaggedCount++;
            }
            else
            {
                row.StatusKind = -1;
                row.StatusText = Strings.FN();
            }
        }

        // When there are no records, a full-width note comes first. A line with the calculation
        // version follows, using Strings.Dt() when the version is empty. The non-flagged line also
        // includes DataVersion unless VerboseLog is set. CalculationVersion must not be null,
        // since its Length is read.
        if (result.IsFlagged)
        {
            if (result.PipeRecords.Count == 0)
            {
                grid.AddFullWidthRow(Strings.oa());
            }

            grid.AddFullWidthRow(Strings.oB() + ((result.CalculationVersion.Length > 0) ? result.CalculationVersion : Strings.Dt()) + Strings.ob());
        }
        else
        {
            if (result.PipeRecords.Count == 0)
            {
                grid.AddFullWidthRow(Strings.oC());
            }

            grid.AddFullWidthRow(Strings.oc() + ((!settings.VerboseLog) ? Strings.oD() + result.DataVersion + Strings.od() : Strings.oE()) + Strings.oe() + ((result.CalculationVersion.Length > 0) ? result.CalculationVersion : Strings.Dt()) + Strings.oF());
        }

        // The section title gives the record count with a plural suffix, followed by the missing
        // and flagged counts only when they are positive. The accent is WarningColor if anything
        // is missing or flagged, PassColor if all records passed, and none when there are no
        // records.
        string text = Strings.of() + result.PipeRecords.Count + Strings.im() + ((result.PipeRecords.Count == 1) ? Strings.q() : Strings.no()) + ((missingCount > 0) ? (Strings.EJ() + missingCount + Strings.oG()) : Strings.q()) + ((flaggedCount > 0) ? (Strings.EJ() + flaggedCount + Strings.og()) : Strings.q());
        SectionStackPanel stack = new SectionStackPanel();
        stack.stretchLast = true;
        return stack.AddSections(new SectionPanel(text, grid, (missingCount > 0 || flaggedCount > 0) ? WarningColor : ((result.PipeRecords.Count > 0) ? PassColor : default(Color?))));
    }

    /// <summary>
    /// Shows reportText in a framed read-only box; the outer panel's 1-pixel padding over
    /// BorderColor forms the frame. Only reportText appears here, so reports confirmed later
    /// through the footer dialogs are not shown in this tab.
    /// </summary>
    private Control CreateReportTab()
    {
        Panel panel = new Panel
        {
            BackColor = BorderColor,
            Padding = new Padding(1)
        };
        TextBox textBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            Font = new Font(Strings.NA(), 9.5f),
            BackColor = Color.White,
            ForeColor = TextColor,
            Text = reportText.Replace(Strings.Kc(), Strings.Lz()).Replace(Strings.Lz(), Strings.Kc())
        };
        Panel innerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(12, 10, 4, 4)
        };
        innerPanel.Controls.Add(textBox);
        panel.Controls.Add(innerPanel);
        return panel;
    }

    /// <summary>
    /// Primary buttons are filled with PrimaryColor and use white text; the others are white with
    /// PrimaryColor text and a light border. UseMnemonic is off, so an '&amp;' in the label is
    /// drawn as-is instead of becoming an access key. The font name for primary buttons is
    /// Strings.cT() followed by Strings.lA().
    /// </summary>
    private static Button CreateButton(string text, bool primary)
    {
        Button button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(104, 34),
            Height = 34,
            Padding = new Padding(10, 0, 10, 0),
            Margin = new Padding(8, 10, 0, 0)
        };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = (primary ? PrimaryColor : Color.White);
        button.ForeColor = (primary ? Color.White : PrimaryColor);
        button.Cursor = Cursors.Hand;
        button.Font = new Font(Strings.cT() + (primary ? Strings.lA() : Strings.q()), 9f);
        button.UseMnemonic = false;
        button.FlatAppearance.BorderColor = (primary ? PrimaryColor : Color.FromArgb(190, 198, 210));
        button.FlatAppearance.MouseOverBackColor = (primary ? PrimaryHoverColor : LightenColor(PrimaryColor, 0.92f));
        return button;
    }

    /// <summary>
    /// Builds the footer: actions on the right, tools on the left and a status line between them.
    /// The status label starts with the analysis ExtraNotes joined by Strings.EJ(). Save, export,
    /// copy and dialog outcomes later overwrite it.
    /// </summary>
    private Control CreateFooter()
    {
        Panel panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = BackgroundColor,
            Margin = Padding.Empty
        };
        // RightToLeft flow puts the first button added at the far right, so from right to left the
        // order is close, export, confirm, copy.
        FlowLayoutPanel rightButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
            BackColor = BackgroundColor,
            Margin = Padding.Empty
        };
        Button closeButton = CreateButton(Strings.Dx(), primary: false);
        // Closing returns DialogResult.OK without setting okRequested or openRequested. Callers
        // tell it apart from confirm and open only by those flags.
        closeButton.DialogResult = DialogResult.OK;
        Button exportButton = CreateButton(Strings.Dy(), primary: true);
        exportButton.Click += OnExportClick;
        Button okButton = CreateButton(Strings.oH(), primary: false);
        confirmButton = okButton;
        okButton.Click += OnConfirmClick;
        Button copyButton = CreateButton(Strings.oh(), primary: false);
        copyButton.Click += OnCopyClick;
        rightButtons.Controls.Add(closeButton);
        rightButtons.Controls.Add(exportButton);
        rightButtons.Controls.Add(okButton);
        rightButtons.Controls.Add(copyButton);
        FlowLayoutPanel leftButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            WrapContents = false,
            BackColor = BackgroundColor,
            Margin = Padding.Empty
        };
        openButton = CreateButton(Strings.oI(), primary: false);
        openButton.Margin = new Padding(0, 10, 0, 0);
        openButton.Click += OnOpenClick;
        new ToolTip().SetToolTip(openButton, Strings.oi());
        leftButtons.Controls.Add(openButton);
        Button pipeLossButton = CreateButton(Strings.oJ(), primary: false);
        pipeLossButton.Margin = new Padding(8, 10, 0, 0);
        new ToolTip().SetToolTip(pipeLossButton, Strings.oj());
        pipeLossButton.Click += OnPipeLossClick;
        Button pumpButton = CreateButton(Strings.oK(), primary: false);
        pumpButton.Margin = new Padding(8, 10, 0, 0);
        new ToolTip().SetToolTip(pumpButton, Strings.ok());
        pumpButton.Click += OnPumpClick;
        leftButtons.Controls.Add(pipeLossButton);
        leftButtons.Controls.Add(pumpButton);
        statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = MutedTextColor,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Padding = new Padding(14, 8, 8, 0),
            UseMnemonic = false,
            Text = string.Join(Strings.EJ(), analysis.ExtraNotes)
        };
        // The Fill label is added first and the docked panels after it. WinForms docks the
        // last-added controls first, so the label gets only the space left between the two button
        // panels.
        panel.Controls.Add(statusLabel);
        panel.Controls.Add(leftButtons);
        panel.Controls.Add(rightButtons);
        // Enter and Escape both act as the close button.
        AcceptButton = closeButton;
        CancelButton = closeButton;
        return panel;
    }

    /// <summary>
    /// The tolerance is taken whenever the dialog returns a result with enabled primary options,
    /// even if the user did not confirm. Only a confirmed dialog with a document replaces
    /// pipeLossValues and pipeLossReport and clears outputPath, so the next SaveReport writes a
    /// fresh file that includes the new report.
    /// </summary>
    private void OpenPipeLossDialog()
    {
        using PipeLossDialog dialog = new PipeLossDialog(analysis);
        dialog.ShowDialog(this);
        if (dialog.Result() != null && dialog.Result().PrimaryOptions.IsEnabled)
        {
            pipeLossTolerance = dialog.Result().PrimaryOptions.Tolerance;
        }

        if (dialog.IsConfirmed() && dialog.Document() != null)
        {
            pipeLossValues = dialog.Document();
            pipeLossReport = dialog.ReportText();
            SetOutputPath(null);
            statusLabel.Text = Strings.oL();
        }
    }

    /// <summary>
    /// Passes the tolerance from the pipe loss dialog, or null if none was taken, so opening the
    /// pipe loss dialog first changes what this form receives. When the form is accepted with a
    /// document, the pump results replace any earlier ones and outputPath is cleared.
    /// </summary>
    private void OpenPumpDialog()
    {
        using PumpSelectionForm form = new PumpSelectionForm(analysis, pipeLossTolerance, true);
        form.ShowDialog(this);
        if (form.Accepted && form.Document != null)
        {
            pumpValues = form.Document;
            pumpReport = form.ReportText;
            SetOutputPath(null);
            statusLabel.Text = Strings.ol();
        }
    }

    /// <summary>
    /// Export first saves or reuses the text report through SaveReport, and that file's directory
    /// becomes the dialog's start folder. If SaveReport returned null, the default reports folder
    /// is used instead. A ReportWriter.OutputFolder that still exists from an earlier export
    /// overrides both. Cancelling the dialog returns after the text report has already been saved.
    /// </summary>
    private void ExportReport()
    {
        try
        {
            string savedPath = SaveReport(openAfterSave: false);
            string initialDirectory = ((savedPath != null) ? Path.GetDirectoryName(savedPath) : ReportPaths.DefaultReportsFolder());
            // The suggested name uses DefaultSystemName, or Strings.Io() when it is null. Every
            // invalid file-name character is replaced by '_' and the result is trimmed, so "Unit
            // A/B" becomes "Unit A_B".
            string safeName = new string((analysis.Settings.DefaultSystemName ?? Strings.Io()).Select((char c) => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            if (ReportWriter.OutputFolder != null && Directory.Exists(ReportWriter.OutputFolder))
            {
                initialDirectory = ReportWriter.OutputFolder;
            }

            string fileName;
            using (SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                InitialDirectory = initialDirectory,
                Filter = Strings.da(),
                DefaultExt = Strings.dB(),
                AddExtension = true,
                OverwritePrompt = true,
                FileName = Strings.oM() + safeName + Strings.S() + analysis.CreatedAt.ToString(Strings.dC()) + Strings.dc(),
                Title = Strings.Dy()
            })
            {
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                fileName = saveFileDialog.FileName;
            }

            // Stores the chosen folder in the static ReportWriter.OutputFolder, where the next
            // export from any form will find it.
            ReportWriter.OutputFolder = Path.GetDirectoryName(fileName);
            ReportWriter.BuildSystemReport(fileName, BuildProjectData());
            if (statusLabel != null)
            {
                statusLabel.Text = Strings.dE() + fileName;
            }

            // Failures while opening the exported file are ignored, since the export has already
            // succeeded and been reported.
            if (MessageBox.Show(this, Strings.de() + fileName + Strings.dF(), Strings.Dy(), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(fileName)
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure up to this point, including one in BuildSystemReport, is shown both in
            // the status line and in a warning box. SaveReport catches and reports its own
            // failures, so they never reach this handler.
            if (statusLabel != null)
            {
                statusLabel.Text = Strings.om() + ex.Message;
            }

            MessageBox.Show(this, Strings.oN() + ex.Message, Strings.Dy(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Copies analysis and settings values into ProjectData for ReportWriter.BuildSystemReport.
    /// ProjectData's member names do not describe what they receive: MarginLeft takes Roughness and
    /// OriginX takes TotalHeadLoss, for example. Go by the right-hand sides when changing either
    /// end. Warnings are added unsplit, followed by the pipe loss and then the pump documents when
    /// present.
    /// </summary>
    private ProjectData BuildProjectData()
    {
        HydraulicAnalysis result = analysis;
        PipeSettings settings = result.Settings;
        ProjectData data = new ProjectData
        {
            Title = result.ProjectTitle,
            Subtitle = Strings.dd() + typeof(MainForm).Assembly.GetName().Version.ToString(3),
            Header = settings.DefaultSystemName,
            CreatedAt = result.CreatedAt,
            ShowGrid = settings.IsHazenWilliams,
            ShowLegend = settings.IsDarcyWeisbach,
            Author = settings.MethodName,
            MarginLeft = settings.Roughness,
            Remarks = settings.MaterialName + Strings.eF() + settings.MaterialDescription + Strings.dt(),
            MarginRight = settings.WaterTemperature,
            MarginTop = settings.KinematicViscosity,
            ShowAxes = settings.UsePlasticPipe,
            ShowNotes = settings.IncludeLocalLosses,
            IsLocked = settings.CheckVelocity,
            MarginBottom = settings.HazenWilliamsC,
            LineWidth = settings.DefaultDiameter,
            FontSize = settings.MaxVelocity,
            Scale = result.FlowPerHour,
            ScaleOffset = result.FlowPerSecond * 1000.0,
            MinimumY = settings.MinVelocity,
            MinimumX = settings.PumpEfficiency,
            MaximumY = result.IdealDiameterMm,
            MaximumX = result.MinDiameterMm,
            StepY = result.NominalDiameter,
            LineSpacing = 1.2,
            Prefix = settings.ParameterSummary,
            Suffix = result.SupplyNote,
            Caption = result.PressureNote,
            Legend = result.PressureMessage,
            LowerTolerance = ToExportRecord(result.PrimaryBranch, Strings.lR()),
            UpperTolerance = ToExportRecord(result.SecondaryBranch, Strings.lr()),
            OriginX = result.TotalHeadLoss,
            OriginY = result.PowerHorsepower,
            GapX = result.LossPerLength,
            GapY = result.HorsepowerPerSection,
            TickX = result.WattsPerSection,
            TickY = result.AtmosphericPressure,
            ZoomX = result.VaporPressure,
            ZoomY = result.StaticHeadAdjustment,
            PaddingX = result.NetPressure,
            PaddingY = settings.SafetyFactor,
            Threshold = settings.SuctionHeight,
            IsPrinted = result.HasPressureShortfall(),
            Rows = result.PrimarySegments,
            Columns = result.SecondarySegments,
            Records = result.NodeRecords,
            Signature = result.CalculationVersion
        };
        data.Labels.AddRange(result.Warnings);
        if (pipeLossValues != null)
        {
            data.ValueSets.Add(pipeLossValues);
        }

        if (pumpValues != null)
        {
            data.ValueSets.Add(pumpValues);
        }

        return data;
    }

    /// <summary>
    /// Writes the full report text once. While outputPath is null, it saves a file named from a
    /// method-specific prefix and CreatedAt; otherwise it returns the saved path without writing
    /// again. On failure the status line shows the message and the previous path, possibly null, is
    /// returned. With openAfterSave set, the file is opened through the shell and any error doing
    /// so is ignored.
    /// </summary>
    public string SaveReport(bool openAfterSave)
    {
        try
        {
            if (GetOutputPath() == null)
            {
                // IsHazenWilliams takes precedence over IsDarcyWeisbach when choosing the prefix,
                // matching the order in DescribeMode.
                SetOutputPath(ReportPaths.SaveReportFile((analysis.Settings.IsHazenWilliams ? Strings.oo() : (analysis.Settings.IsDarcyWeisbach ? Strings.oO() : Strings.on())) + analysis.CreatedAt.ToString(Strings.dC()) + Strings.oP(), GetFullReportText(), out outputNote));
            }

            if (statusLabel != null)
            {
                statusLabel.Text = Strings.op() + GetOutputPath() + ((outputNote != null) ? (Strings.oQ() + outputNote + Strings.dt()) : Strings.q());
            }

            if (openAfterSave)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(GetOutputPath())
                    {
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            if (statusLabel != null)
            {
                statusLabel.Text = Strings.oq() + ex.Message;
            }
        }

        return GetOutputPath();
    }

    /// <summary>
    /// The label column fills the remaining width. The primary, secondary and total columns are
    /// right-aligned at 66, 70 and 66.
    /// </summary>
    internal static GridTable CreateTotalsGrid()
    {
        return new GridTable().AddColumn(Strings.q(), 0).AddColumn(Strings.lR(), 66, true).AddColumn(Strings.lr(), 70, true).AddColumn(Strings.oR(), 66, true);
    }

    private void OnExportClick(object sender, EventArgs e)
    {
        ExportReport();
    }

    /// <summary>
    /// Sets the flag before closing, so a caller sees it once ShowDialog has returned OK.
    /// </summary>
    private void OnConfirmClick(object sender, EventArgs e)
    {
        SetOkRequested(true);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Copies the same combined text that SaveReport writes. Clipboard failures are reported in the
    /// status line instead of propagating.
    /// </summary>
    private void OnCopyClick(object sender, EventArgs e)
    {
        try
        {
            Clipboard.SetText(GetFullReportText());
            statusLabel.Text = Strings.@or();
        }
        catch (Exception ex)
        {
            statusLabel.Text = Strings.oS() + ex.Message;
        }
    }

    /// <summary>
    /// Works like confirm but sets openRequested. In read-only mode this is the button that stays
    /// visible, with its other label.
    /// </summary>
    private void OnOpenClick(object sender, EventArgs e)
    {
        SetOpenRequested(true);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnPipeLossClick(object sender, EventArgs e)
    {
        OpenPipeLossDialog();
    }

    private void OnPumpClick(object sender, EventArgs e)
    {
        OpenPumpDialog();
    }

    /// <summary>
    /// Flattens a branch into a ToleranceBand for export. As with ProjectData, the member names do
    /// not match the values: Index holds PipeCount, Mean holds Reynolds and Tolerance holds
    /// TotalHead(). Computed values such as HeadLoss() are evaluated at the time of the call.
    /// </summary>
    internal static ToleranceBand ToExportRecord(PriceLine branch, string code)
    {
        return new ToleranceBand
        {
            Code = code,
            Index = branch.PipeCount,
            Group = branch.FittingCount,
            Order = branch.AccessoryCount,
            Start = branch.PipeLength,
            End = branch.FittingLength,
            Step = branch.AccessoryLength,
            Mean = branch.Reynolds,
            Spread = branch.FrictionFactor,
            Description = branch.Regime,
            Minimum = branch.DiameterMm,
            Value = branch.Velocity,
            Lower = branch.MinVelocity,
            Upper = branch.MaxVelocity,
            LowerLimit = branch.UnitHeadLoss,
            UpperLimit = branch.PipeLoss(),
            Nominal = branch.EquivalentLengthLoss(),
            Deviation = branch.HeadLoss(),
            MinAllowed = branch.StaticHeight,
            MaxAllowed = branch.StaticHead,
            Tolerance = branch.TotalHead()
        };
    }

    /// <summary>
    /// One entry of the findings list. Level 2 and above counts as an error, 1 as a warning and 0
    /// as information. Level -1 marks the single entry shown for an empty list. Detail is null when
    /// the warning had no separator.
    /// </summary>
    internal sealed class Finding
    {
        public int Level;

        public string Title;

        public string Detail;
    }

    /// <summary>
    /// Paints the banner row: a status pill at the right edge and, to its left, the system name
    /// with a subtitle and a line of project details. Everything is drawn from the form's current
    /// analysis and findings on each paint.
    /// </summary>
    private sealed class SummaryBanner : Control
    {
        private readonly MainForm form;

        public SummaryBanner(MainForm form)
        {
            this.form = form;
            Dock = DockStyle.Fill;
            Margin = Padding.Empty;
            // Enables double-buffered user painting with a full redraw on resize, the same style
            // set that every owner-drawn control here uses.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
            BackColor = MainForm.BackgroundColor;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            float num = UiHelpers.DeviceDpi(this) / 96f;
            HydraulicAnalysis result = form.analysis;
            PipeSettings settings = result.Settings;
            // A maximum level of 2 or more shows the Strings.lC() text in FailColor, 1 shows
            // Strings.eY() in WarningColor, and 0 or the empty-list -1 shows Strings.lb() in
            // PassColor. The count line counts findings of level 1 and above, so errors are
            // included in it.
            int maxLevel = form.GetMaxLevel();
            string text = ((maxLevel >= 2) ? Strings.lC() : ((maxLevel == 1) ? Strings.eY() : Strings.lb()));
            Color color = ((maxLevel >= 2) ? MainForm.FailColor : ((maxLevel == 1) ? MainForm.WarningColor : MainForm.PassColor));
            int warningCount = form.findings.Count((Finding finding) => finding.Level >= 1);
            string text2 = ((maxLevel >= 1) ? (warningCount.ToString() + ((warningCount == 1) ? Strings.lE() : Strings.ld())) : Strings.lD());
            using Font font = new Font(Strings.la(), 15f);
            using Font font2 = new Font(Strings.cT(), 9f);
            using Font font3 = new Font(Strings.la(), 9.5f);
            Size size = TextRenderer.MeasureText(text, font3);
            Size size2 = TextRenderer.MeasureText(text2, font2);
            // The pill is as wide as the wider of its two lines plus 44 × scale, and 48 × scale
            // high. It sits 1 pixel in from the right edge and is centred vertically.
            int num4 = Math.Max(size.Width, size2.Width) + (int)(44f * num);
            int num5 = (int)(48f * num);
            Rectangle rectangle = new Rectangle(Width - num4 - 1, (Height - num5) / 2, num4, num5);
            using (GraphicsPath path = MainForm.CreateRoundedPath(rectangle, (int)(8f * num)))
            {
                using SolidBrush brush = new SolidBrush(MainForm.LightenColor(color, 0.9f));
                using Pen pen = new Pen(MainForm.LightenColor(color, 0.55f));
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }

            // The status dot sits 18 × scale into the pill with a radius of 6 × scale. Both text
            // lines start at 32 × scale.
            int num6 = rectangle.X + (int)(18f * num);
            int num7 = rectangle.Y + rectangle.Height / 2;
            int num8 = (int)(6f * num);
            using (SolidBrush brush2 = new SolidBrush(color))
            {
                graphics.FillEllipse(brush2, num6 - num8, num7 - num8, 2 * num8, 2 * num8);
            }

            TextRenderer.DrawText(graphics, text, font3, new Point(rectangle.X + (int)(32f * num), rectangle.Y + (int)(6f * num)), color, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(graphics, text2, font2, new Point(rectangle.X + (int)(32f * num), rectangle.Y + (int)(26f * num)), MainForm.MutedTextColor, TextFormatFlags.NoPadding);
            // The left-hand text may use everything up to 16 × scale before the pill and is cut
            // with an ellipsis. The Strings.cln() subtitle starts at the full measured width of
            // the system name, so when the name itself is cut, the subtitle's width shrinks to 0.
            int num9 = rectangle.X - (int)(16f * num);
            string text3 = settings.DefaultSystemName;
            TextRenderer.DrawText(graphics, text3, font, new Rectangle(0, (int)(2f * num), num9, (int)(30f * num)), MainForm.PrimaryColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            int width = TextRenderer.MeasureText(text3, font).Width;
            TextRenderer.DrawText(graphics, Strings.cln(), font2, new Rectangle(width, (int)(10f * num), Math.Max(0, num9 - width), (int)(20f * num)), MainForm.MutedTextColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // The details line holds the project title, the creation date, the DescribeMode text
            // and a suffix chosen by CheckVelocity first, then IncludeLocalLosses.
            string text4 = Strings.DQ() + result.ProjectTitle + Strings.Dq() + result.CreatedAt.ToString(Strings.iS()) + Strings.Dq() + form.DescribeMode() + (settings.CheckVelocity ? Strings.clo() : settings.IncludeLocalLosses ? Strings.clO() : Strings.q());
            TextRenderer.DrawText(graphics, text4, font2, new Rectangle(0, (int)(36f * num), num9, (int)(20f * num)), MainForm.TextColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Owner-drawn metric card: a small uppercase title, a large value with its unit, an optional
    /// badge, and along the bottom either a caption or a proportional bar with a legend.
    /// </summary>
    internal sealed class MetricCard : Control
    {
        private readonly string title;

        private readonly string value;

        private readonly string unit;

        private readonly string caption;

        private readonly string badge;

        private readonly Color accentColor;

        /// <summary>
        /// Optional bar segments, set through an object initializer after construction. Negative
        /// amounts count as zero for the total and are left out of the bar, but they still appear
        /// in the legend.
        /// </summary>
        public (string Label, double Amount, Color Fill)[] segments;

        public MetricCard(string title, string value, string unit, string caption, Color accentColor, string badge = null)
        {
            this.title = title;
            this.value = value;
            this.unit = unit;
            this.caption = caption;
            this.accentColor = accentColor;
            this.badge = badge;
            Dock = DockStyle.Fill;
            Margin = new Padding(0, 0, 10, 0);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
            BackColor = MainForm.BackgroundColor;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float num = UiHelpers.DeviceDpi(this) / 96f;
            using (GraphicsPath graphicsPath = MainForm.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), (int)(6f * num)))
            {
                graphics.FillPath(Brushes.White, graphicsPath);
                using Pen pen = new Pen(MainForm.BorderColor);
                graphics.DrawPath(pen, graphicsPath);
            }

            using (SolidBrush brush = new SolidBrush(accentColor))
            {
                // Draws an accent strip 4 × scale wide along the left edge, inset 10 × scale from
                // the top and bottom.
                graphics.FillRectangle(brush, 1, (int)(10f * num), (int)(4f * num), Height - (int)(20f * num));
            }

            int num2 = (int)(18f * num);
            using Font font = new Font(Strings.la(), 8.5f);
            using Font font2 = new Font(Strings.la(), 20f);
            using Font font3 = new Font(Strings.cT(), 11f);
            using Font font4 = new Font(Strings.cT(), 8.5f);
            TextRenderer.DrawText(graphics, title.ToUpperInvariant(), font, new Rectangle(num2, (int)(10f * num), Width - num2 - 8, (int)(18f * num)), MainForm.MutedTextColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // The value uses the accent color only when the accent is PassColor or FailColor. Any
            // other accent, MutedTextColor included, leaves the value in PrimaryColor.
            Color color = ((accentColor == MainForm.PassColor || accentColor == MainForm.FailColor) ? accentColor : MainForm.PrimaryColor);
            TextRenderer.DrawText(graphics, value, font2, new Point(num2 - (int)(2f * num), (int)(28f * num)), color, TextFormatFlags.NoPadding);
            int width = TextRenderer.MeasureText(graphics, value, font2, Size.Empty, TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(graphics, unit, font3, new Point(num2 + width + (int)(4f * num), (int)(40f * num)), MainForm.MutedTextColor, TextFormatFlags.NoPadding);
            // The badge is placed after the unit, 14 × scale beyond its measured width, and drawn
            // in the accent color.
            if (badge != null)
            {
                int width2 = TextRenderer.MeasureText(graphics, unit, font3, Size.Empty, TextFormatFlags.NoPadding).Width;
                MainForm.DrawBadge(graphics, badge, font, num2 + width + width2 + (int)(14f * num), (int)(40f * num), accentColor, num);
            }

            if (segments != null && segments.Sum(((string Label, double Amount, Color Fill) p) => Math.Max(0.0, p.Amount)) > 0.0)
            {
                int width3 = TextRenderer.MeasureText(graphics, unit, font3, Size.Empty, TextFormatFlags.NoPadding).Width;
                // The bar starts 18 × scale after the unit and ends 16 × scale from the right
                // edge. It is skipped when narrower than 40 × scale, but the legend is still drawn
                // and the caption is still left out.
                int num3 = num2 + width + width3 + (int)(18f * num);
                int num4 = Width - num3 - (int)(16f * num);
                int num5 = (int)(44f * num);
                int num6 = (int)(8f * num);
                double num7 = segments.Sum(((string Label, double Amount, Color Fill) p) => Math.Max(0.0, p.Amount));
                if (num4 > (int)(40f * num))
                {
                    using GraphicsPath path = MainForm.CreateRoundedPath(new Rectangle(num3, num5, num4, num6), num6 / 2);
                    Region clip = graphics.Clip;
                    graphics.SetClip(path);
                    // Each positive segment gets width × amount / total. With amounts 12 and 4 and
                    // a 160-pixel bar, the widths are 120 and 40. One extra pixel per fill hides
                    // seams between segments, and clipping to the rounded path keeps the ends
                    // rounded. The old clip is restored afterwards.
                    double num8 = num3;
                    foreach (var (_, amount, fill) in segments)
                    {
                        if (!(amount <= 0.0))
                        {
                            double num11 = (double)num4 * amount / num7;
                            using (SolidBrush brush2 = new SolidBrush(fill))
                            {
                                graphics.FillRectangle(brush2, (float)num8, num5, (float)num11 + 1f, num6);
                            }

                            num8 += num11;
                        }
                    }

                    graphics.Clip = clip;
                }

                // Legend entries run left to right along the bottom, starting at the card's text
                // margin. Each entry is an 8 × scale dot, a 5 × scale gap and the label, then 14 ×
                // scale before the next entry. Entries do not wrap.
                int num12 = num2;
                int num13 = Height - (int)(26f * num);
                foreach (var (label, _, fill) in segments)
                {
                    int num14 = (int)(4f * num);
                    using (SolidBrush brush3 = new SolidBrush(fill))
                    {
                        graphics.FillEllipse(brush3, num12, num13 + (int)(4f * num), 2 * num14, 2 * num14);
                    }

                    TextRenderer.DrawText(graphics, label, font4, new Point(num12 + 2 * num14 + (int)(5f * num), num13), MainForm.MutedTextColor, TextFormatFlags.NoPadding);
                    num12 += 2 * num14 + (int)(5f * num) + TextRenderer.MeasureText(graphics, label, font4, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(14f * num);
                }

                return;
            }

            // Without positive segments, the caption takes the bottom line and is cut with an
            // ellipsis.
            TextRenderer.DrawText(graphics, caption, font4, new Rectangle(num2, Height - (int)(26f * num), Width - num2 - 8, (int)(18f * num)), MainForm.MutedTextColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Scrollable, owner-drawn findings list with a header of count badges. It measures its own
    /// content so MainForm can size its row, and it paints items using the same MeasureItem
    /// heights. The 34, 62 and 42 offsets must therefore stay consistent between measuring and
    /// painting.
    /// </summary>
    internal sealed class FindingsListPanel : Panel
    {
        /// <summary>
        /// The same list instance as MainForm.findings. Nothing in this panel copies or changes it.
        /// </summary>
        private readonly List<Finding> items;

        public FindingsListPanel(List<Finding> items)
        {
            this.items = items;
            AutoScroll = true;
            BackColor = Color.White;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
        }

        private float GetDpiScale()
        {
            return UiHelpers.DeviceDpi(this) / 96f;
        }

        /// <summary>
        /// An empty list is shown as a single level -1 entry titled Strings.clP(), which
        /// GetLevelColor paints in PassColor. The badge counts still use the real items.
        /// </summary>
        private IEnumerable<Finding> GetDisplayItems()
        {
            if (items.Count <= 0)
            {
                return new List<Finding>
                {
                    new Finding
                    {
                        Level = -1,
                        Title = Strings.clP()
                    }
                };
            }

            return items;
        }

        /// <summary>
        /// Height of one entry: the wrapped title, plus 2 × scale and the wrapped detail when there
        /// is one, plus 10 × scale of spacing.
        /// </summary>
        private int MeasureItem(Finding item, Graphics graphics, Font font, int width)
        {
            int height = TextRenderer.MeasureText(graphics, item.Title, font, new Size(width, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height;
            if (!string.IsNullOrEmpty(item.Detail))
            {
                height += (int)(2f * GetDpiScale()) + TextRenderer.MeasureText(graphics, item.Detail, font, new Size(width, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height;
            }

            return height + (int)(10f * GetDpiScale());
        }

        /// <summary>
        /// Total height at a given panel width. Text wraps to the width minus 62 × scale, items
        /// start after 34 × scale for the badge header, and 6 × scale is added at the bottom.
        /// MainForm.UpdateRowHeights and OnLayout both call this, and each call creates a Graphics
        /// object.
        /// </summary>
        public int MeasureContentHeight(int width)
        {
            using Graphics graphics = CreateGraphics();
            int num = width - (int)(62f * GetDpiScale());
            int num2 = (int)(34f * GetDpiScale());
            foreach (Finding item in GetDisplayItems())
            {
                num2 += MeasureItem(item, graphics, Font, num);
            }

            return num2 + (int)(6f * GetDpiScale());
        }

        /// <summary>
        /// Sets a vertical scroll size only when the content is taller than the panel and clears it
        /// otherwise. A width of 0 means there is never horizontal scrolling.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int num = MeasureContentHeight(ClientSize.Width);
            Size size = new Size(0, (num > ClientSize.Height) ? num : 0);
            if (AutoScrollMinSize != size)
            {
                AutoScrollMinSize = size;
            }
        }

        /// <summary>
        /// Painting offsets everything by AutoScrollPosition, so every scroll or wheel step must
        /// repaint the whole panel.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float num = GetDpiScale();
            // y is the scroll offset, 0 or negative, and is added to every vertical position so
            // the content moves while the border drawn next stays fixed.
            int y = AutoScrollPosition.Y;
            graphics.Clear(Color.White);
            using (Pen pen = new Pen(MainForm.BorderColor))
            {
                graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }

            using (Font font = new Font(Strings.la(), 8.5f))
            {
                TextRenderer.DrawText(graphics, Strings.Th(), font, new Point((int)(16f * num), (int)(10f * num) + y), MainForm.MutedTextColor, TextFormatFlags.NoPadding);
                // Badges follow the Strings.Th() header, each placed after the previous one's
                // returned width plus 6 × scale. A pass badge appears when there are no findings,
                // then the error (level 2 and up), warning (level 1) and information (level 0)
                // counts. The last badge's width is not added, since nothing follows it.
                int num2 = (int)(16f * num) + TextRenderer.MeasureText(graphics, Strings.Th(), font, Size.Empty, TextFormatFlags.NoPadding).Width + (int)(10f * num);
                int errorCount = items.Count((Finding item) => item.Level >= 2);
                int warningCount = items.Count((Finding item) => item.Level == 1);
                int infoCount = items.Count((Finding item) => item.Level == 0);
                if (items.Count == 0)
                {
                    MainForm.DrawBadge(graphics, Strings.clp(), font, num2, (int)(7f * num) + y, MainForm.PassColor, num);
                }

                if (errorCount > 0)
                {
                    num2 += MainForm.DrawBadge(graphics, errorCount.ToString() + Strings.clQ() + ((errorCount > 1) ? Strings.no() : Strings.q()), font, num2, (int)(7f * num) + y, MainForm.FailColor, num) + (int)(6f * num);
                }

                if (warningCount > 0)
                {
                    num2 += MainForm.DrawBadge(graphics, warningCount.ToString() + Strings.clq(), font, num2, (int)(7f * num) + y, MainForm.WarningColor, num) + (int)(6f * num);
                }

                if (infoCount > 0)
                {
                    MainForm.DrawBadge(graphics, infoCount.ToString() + Strings.clR() + ((infoCount > 1) ? Strings.np() : Strings.nQ()), font, num2, (int)(7f * num) + y, MainForm.InfoColor, num);
                }
            }

            // Items stack downward from 34 × scale. Each has a colored dot of radius 8 × scale,
            // centred 24 × scale from the left and 9 × scale below the item top, with an icon
            // string chosen by whether the level is below 0, 0, or above 0. Title and detail start
            // at 42 × scale.
            int num6 = (int)(34f * num) + y;
            int num7 = ClientSize.Width - (int)(62f * num);
            using Font font2 = new Font(Strings.cT(), 9f, FontStyle.Bold);
            foreach (Finding item in GetDisplayItems())
            {
                int num8 = MeasureItem(item, graphics, Font, num7);
                Color color = MainForm.GetLevelColor(item.Level);
                int num9 = (int)(8f * num);
                int num10 = (int)(24f * num);
                int num11 = num6 + (int)(9f * num);
                using (SolidBrush brush = new SolidBrush(color))
                {
                    graphics.FillEllipse(brush, num10 - num9, num11 - num9, 2 * num9, 2 * num9);
                }

                string icon = ((item.Level < 0) ? Strings.CTL() : ((item.Level == 0) ? Strings.aEc() : Strings.clr()));
                TextRenderer.DrawText(graphics, icon, font2, new Rectangle(num10 - num9, num11 - num9, 2 * num9, 2 * num9), Color.White, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                Rectangle bounds = new Rectangle((int)(42f * num), num6 + (int)(1f * num), num7, num8);
                TextRenderer.DrawText(graphics, item.Title, Font, bounds, MainForm.TextColor, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
                if (!string.IsNullOrEmpty(item.Detail))
                {
                    // The detail starts below the title's measured height plus 2 × scale, the same
                    // spacing that MeasureItem adds.
                    int height = TextRenderer.MeasureText(graphics, item.Title, Font, new Size(num7, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height;
                    TextRenderer.DrawText(graphics, item.Detail, Font, new Rectangle(bounds.X, bounds.Y + height + (int)(2f * num), num7, num8), MainForm.MutedTextColor, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
                }

                num6 += num8;
            }
        }
    }

    /// <summary>
    /// Minimal tab control: a painted header strip docked at the top, and a content panel holding
    /// all pages, of which only the selected one is visible.
    /// </summary>
    internal sealed class TabPanel : Panel
    {
        private sealed class TabHeader : Control
        {
            private readonly TabPanel owner;

            /// <summary>
            /// The hit rectangles are rebuilt on every paint, and clicks are matched against the
            /// last painted layout. A click before the first paint therefore selects nothing.
            /// </summary>
            private readonly List<Rectangle> tabBounds = new List<Rectangle>();

            public TabHeader(TabPanel owner)
            {
                this.owner = owner;
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
                Cursor = Cursors.Hand;
                BackColor = MainForm.BackgroundColor;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                float num = UiHelpers.DeviceDpi(this) / 96f;
                tabBounds.Clear();
                using (Pen pen = new Pen(MainForm.BorderColor))
                {
                    graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }

                int num2 = 0;
                using Font font = new Font(Strings.cT(), 10f);
                using Font font2 = new Font(Strings.la(), 10f);
                // Each tab is as wide as its title in its own font plus 16 × scale, with 12 ×
                // scale between tabs. The selected tab uses the Strings.la() font, PrimaryColor
                // text and a 3 × scale underline inset 6 × scale on each side, so tab widths can
                // shift when the selection changes.
                for (int i = 0; i < owner.pages.Count; i++)
                {
                    bool selected = i == owner.selectedIndex;
                    Font font3 = (selected ? font2 : font);
                    int num3 = TextRenderer.MeasureText(owner.pages[i].Title, font3).Width + (int)(16f * num);
                    Rectangle rectangle = new Rectangle(num2, 0, num3, Height);
                    TextRenderer.DrawText(graphics, owner.pages[i].Title, font3, rectangle, selected ? MainForm.PrimaryColor : MainForm.MutedTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    if (selected)
                    {
                        using SolidBrush brush = new SolidBrush(MainForm.PrimaryColor);
                        graphics.FillRectangle(brush, rectangle.X + (int)(6f * num), Height - (int)(3f * num), rectangle.Width - (int)(12f * num), (int)(3f * num));
                    }

                    tabBounds.Add(rectangle);
                    num2 += num3 + (int)(12f * num);
                }
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                for (int i = 0; i < tabBounds.Count; i++)
                {
                    if (tabBounds[i].Contains(e.Location))
                    {
                        owner.SelectTab(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Pages in insertion order. An index into this list is the tab index that SelectTab and
        /// ShowTab use.
        /// </summary>
        private readonly List<(string Title, Control Page)> pages = new List<(string, Control)>();

        private readonly TabHeader header;

        private readonly Panel content;

        private int selectedIndex;

        public TabPanel()
        {
            BackColor = MainForm.BackgroundColor;
            content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = MainForm.BackgroundColor,
                Padding = new Padding(0, 10, 0, 0)
            };
            // The header height is a fixed 34 pixels and is not DPI-scaled. The content panel is
            // added before the header, so the Top-docked header is laid out first and the content
            // fills what remains.
            header = new TabHeader(this)
            {
                Dock = DockStyle.Top,
                Height = 34
            };
            Controls.Add(content);
            Controls.Add(header);
        }

        /// <summary>
        /// Docks the page to fill the content area and makes it visible only when it is the first
        /// tab, matching the initial selectedIndex of 0.
        /// </summary>
        public void AddTab(string title, Control page)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = pages.Count == 0;
            pages.Add((title, page));
            content.Controls.Add(page);
            header.Invalidate();
        }

        /// <summary>
        /// Ignores out-of-range indexes. Otherwise exactly one page is made visible and the header
        /// is repainted.
        /// </summary>
        public void SelectTab(int index)
        {
            if (index >= 0 && index < pages.Count)
            {
                selectedIndex = index;
                for (int i = 0; i < pages.Count; i++)
                {
                    pages[i].Page.Visible = i == index;
                }

                header.Invalidate();
            }
        }
    }

    /// <summary>
    /// Column definition for GridTable. A Width of 0 or less makes the column share the leftover
    /// width. HasBar makes it the status column, drawn by DrawStatus instead of from a cell.
    /// </summary>
    internal sealed class ColumnInfo
    {
        public string Text;

        public int Width;

        public bool RightAligned;

        public bool HasBar;
    }

    /// <summary>
    /// One grid row. Cells line up with columns by index, except that a status column ignores its
    /// cell. Full-width rows hold a single wrapped text.
    /// </summary>
    internal sealed class RowInfo
    {
        public string[] Cells;

        public bool IsHighlighted;

        public bool IsFullWidth;

        public string StatusText;

        public double? BarValue;

        public double? BarMinimum;

        public double? BarMaximum;

        /// <summary>
        /// The default of -2 means no status. DrawStatus skips a row only when StatusKind is below
        /// -1 and the row has neither status text nor a bar value. Other values pick the badge
        /// color through GetLevelColor: -1 gives PassColor and 1 gives WarningColor, for example.
        /// </summary>
        public int StatusKind = -2;
    }

    /// <summary>
    /// Owner-drawn table with an optional header, striped and highlighted fixed-height rows,
    /// wrapped full-width note rows and a status column. MeasureTotalHeight lets SectionPanel size
    /// itself before layout, and AddColumn returns the table for chaining.
    /// </summary>
    internal sealed class GridTable : Control
    {
        public readonly List<ColumnInfo> columns = new List<ColumnInfo>();

        public readonly List<RowInfo> rows = new List<RowInfo>();

        /// <summary>
        /// Row height is Font.Height times this factor. The header always uses 1.6.
        /// </summary>
        public float lineSpacing = 1.6f;

        private readonly ToolTip toolTip = new ToolTip();

        /// <summary>
        /// Index of the row under the mouse, or -1. The tooltip is updated only when this changes.
        /// </summary>
        private int hoveredRow = -1;

        public GridTable()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
            BackColor = Color.White;
        }

        private float GetDpiScale()
        {
            return UiHelpers.DeviceDpi(this) / 96f;
        }

        private int RowHeight()
        {
            return (int)(Font.Height * lineSpacing);
        }

        private int HeaderHeight()
        {
            return (int)(Font.Height * 1.6f);
        }

        public GridTable AddColumn(string text, int width, bool rightAligned = false, bool hasBar = false)
        {
            columns.Add(new ColumnInfo
            {
                Text = text,
                Width = width,
                RightAligned = rightAligned,
                HasBar = hasBar
            });
            return this;
        }

        public RowInfo AddRow(params string[] c)
        {
            RowInfo row = new RowInfo
            {
                Cells = c
            };
            rows.Add(row);
            return row;
        }

        public RowInfo AddFullWidthRow(string text)
        {
            RowInfo row = new RowInfo
            {
                Cells = new string[1] { text },
                IsFullWidth = true
            };
            rows.Add(row);
            return row;
        }

        /// <summary>
        /// Fixed columns get their width times the DPI scale. The remainder is the total width
        /// minus the fixed widths minus 16 × scale, but at least 60 × scale, and it is split evenly
        /// among the flexible columns. At scale 1 and width 500, the branch grid's 92, 46 and 190
        /// columns leave the label column 500 − 328 − 16 = 156. At width 300 it still gets 60, so
        /// the columns together run past the control's width.
        /// </summary>
        private int[] ComputeColumnWidths(int totalWidth)
        {
            int[] array = new int[columns.Count];
            int num = 0;
            int num2 = 0;
            for (int i = 0; i < columns.Count; i++)
            {
                if (columns[i].Width > 0)
                {
                    array[i] = (int)(columns[i].Width * GetDpiScale());
                    num += array[i];
                }
                else
                {
                    num2++;
                }
            }

            int num3 = Math.Max((int)(60f * GetDpiScale()), totalWidth - num - (int)(16f * GetDpiScale()));
            for (int j = 0; j < columns.Count; j++)
            {
                if (columns[j].Width <= 0)
                {
                    array[j] = num3 / Math.Max(1, num2);
                }
            }

            return array;
        }

        /// <summary>
        /// Wraps the note to the row width less 16 × scale and adds 10 × scale. OnPaint draws it
        /// within the same width, starting 5 × scale down.
        /// </summary>
        private int MeasureFullWidthRow(Graphics graphics, RowInfo row, int width)
        {
            return TextRenderer.MeasureText(graphics, row.Cells[0], Font, new Size(width - (int)(16f * GetDpiScale()), int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height + (int)(10f * GetDpiScale());
        }

        /// <summary>
        /// Sums the header height when any column has text, then each row's height, then 1 more
        /// pixel for the last line.
        /// </summary>
        public int MeasureTotalHeight(int width)
        {
            using Graphics graphics = CreateGraphics();
            int num = (columns.Any((ColumnInfo column) => !string.IsNullOrEmpty(column.Text)) ? HeaderHeight() : 0);
            foreach (RowInfo item in rows)
            {
                num += (item.IsFullWidth ? MeasureFullWidthRow(graphics, item, width) : RowHeight());
            }

            return num + 1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            float num = GetDpiScale();
            // Cells start 8 × scale from the left, and each is drawn 8 × scale narrower than its
            // column, leaving a gap before the next column.
            int[] array = ComputeColumnWidths(Width);
            int num2 = 0;
            int num3 = (int)(8f * num);
            TextFormatFlags textFormatFlags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            using Font font = new Font(Strings.la(), 8f);
            using Font font2 = new Font(Font, FontStyle.Bold);
            using Pen pen = new Pen(MainForm.BorderColor);
            if (columns.Any((ColumnInfo column) => !string.IsNullOrEmpty(column.Text)))
            {
                int num4 = num3;
                for (int i = 0; i < columns.Count; i++)
                {
                    Rectangle bounds = new Rectangle(num4, 0, array[i] - (int)(8f * num), HeaderHeight());
                    TextRenderer.DrawText(graphics, (columns[i].Text ?? Strings.q()).ToUpperInvariant(), font, bounds, MainForm.MutedTextColor, textFormatFlags | (columns[i].RightAligned ? TextFormatFlags.Right : TextFormatFlags.Default));
                    num4 += array[i];
                }

                graphics.DrawLine(pen, 0, HeaderHeight() - 1, Width, HeaderHeight() - 1);
                num2 = HeaderHeight();
            }

            for (int j = 0; j < rows.Count; j++)
            {
                RowInfo row = rows[j];
                if (row.IsFullWidth)
                {
                    int num5 = MeasureFullWidthRow(graphics, row, Width);
                    TextRenderer.DrawText(graphics, row.Cells[0], Font, new Rectangle(num3, num2 + (int)(5f * num), Width - 2 * num3, num5), MainForm.MutedTextColor, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
                    num2 += num5;
                    continue;
                }

                // Striping uses the row's index in the whole list, so full-width rows shift the
                // pattern. A highlight is painted over any stripe and switches the text to a bold
                // font in PrimaryColor.
                if (j % 2 == 1)
                {
                    using SolidBrush brush = new SolidBrush(MainForm.StripeColor);
                    graphics.FillRectangle(brush, 0, num2, Width, RowHeight());
                }

                if (row.IsHighlighted)
                {
                    using SolidBrush brush2 = new SolidBrush(MainForm.LightenColor(MainForm.PrimaryColor, 0.93f));
                    graphics.FillRectangle(brush2, 0, num2, Width, RowHeight());
                }

                int num6 = num3;
                for (int k = 0; k < columns.Count; k++)
                {
                    Rectangle bounds2 = new Rectangle(num6, num2, array[k] - (int)(8f * num), RowHeight());
                    // A status column ignores the row's cell. Missing or null cells are skipped,
                    // so a row may have fewer cells than there are columns.
                    if (columns[k].HasBar)
                    {
                        DrawStatus(graphics, row, bounds2, num);
                    }
                    else if (k < row.Cells.Length && row.Cells[k] != null)
                    {
                        TextRenderer.DrawText(graphics, row.Cells[k], row.IsHighlighted ? font2 : Font, bounds2, row.IsHighlighted ? MainForm.PrimaryColor : ((k == 0) ? MainForm.TextColor : MainForm.TextColor), textFormatFlags | (columns[k].RightAligned ? TextFormatFlags.Right : TextFormatFlags.Default));
                    }

                    num6 += array[k];
                }

                num2 += RowHeight();
            }
        }

        /// <summary>
        /// Draws the status badge, vertically centred in the cell, then an optional range bar 8 ×
        /// scale after it. The bar needs a BarValue, a positive BarMaximum and at least 30 × scale
        /// of room, and it is at most 90 × scale wide.
        /// </summary>
        private void DrawStatus(Graphics graphics, RowInfo row, Rectangle bounds, float scale)
        {
            if (row.StatusKind >= -1 || row.StatusText != null || row.BarValue.HasValue)
            {
                using Font font = new Font(Strings.la(), 8f);
                int num = bounds.X;
                if (row.StatusText != null)
                {
                    int num2 = TextRenderer.MeasureText(graphics, row.StatusText, font, Size.Empty, TextFormatFlags.NoPadding).Height + (int)(6f * scale);
                    num += MainForm.DrawBadge(graphics, row.StatusText, font, num, bounds.Y + (bounds.Height - num2) / 2, MainForm.GetLevelColor(row.StatusKind), scale) + (int)(8f * scale);
                }

                if (!row.BarValue.HasValue || !row.BarMaximum.HasValue || !(row.BarMaximum.Value > 0.0))
                {
                    return;
                }

                int num3 = Math.Min((int)(90f * scale), bounds.Right - num);
                if (num3 >= (int)(30f * scale))
                {
                    // The bar's full span is the larger of 1.35 × BarMaximum and 1.08 × BarValue,
                    // so the allowed band never reaches the end and high values stay on the bar.
                    // With min 0.5, max 2.0, value 1.2 and a 90-pixel bar, the span is 2.7, the
                    // band runs from 16 to 66 pixels and the marker sits at 40. A missing
                    // BarMinimum counts as 0.
                    double num4 = Math.Max(row.BarMaximum.Value * 1.35, row.BarValue.Value * 1.08);
                    int num5 = bounds.Y + bounds.Height / 2;
                    int num6 = Math.Max(3, (int)(6f * scale));
                    SmoothingMode smoothingMode = graphics.SmoothingMode;
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath path = MainForm.CreateRoundedPath(new Rectangle(num, num5 - num6 / 2, num3, num6), num6 / 2))
                    {
                        using SolidBrush brush = new SolidBrush(Color.FromArgb(232, 235, 239));
                        graphics.FillPath(brush, path);
                    }

                    int num7 = num + (int)(num3 * row.BarMinimum.GetValueOrDefault() / num4);
                    int num8 = num + (int)(num3 * row.BarMaximum.Value / num4);
                    using (SolidBrush brush2 = new SolidBrush(MainForm.LightenColor(MainForm.PassColor, 0.55f)))
                    {
                        graphics.FillRectangle(brush2, num7, num5 - num6 / 2, Math.Max(1, num8 - num7), num6);
                    }

                    // The marker is filled with the status color and given a white outline, so it
                    // stands out over the band.
                    int num9 = num + (int)(num3 * Math.Min(row.BarValue.Value, num4) / num4);
                    int num10 = (int)(5f * scale);
                    using (SolidBrush brush3 = new SolidBrush(MainForm.GetLevelColor(row.StatusKind)))
                    {
                        graphics.FillEllipse(brush3, num9 - num10, num5 - num10, 2 * num10, 2 * num10);
                    }

                    using (Pen pen = new Pen(Color.White, Math.Max(1f, 1.5f * scale)))
                    {
                        graphics.DrawEllipse(pen, num9 - num10, num5 - num10, 2 * num10, 2 * num10);
                    }

                    graphics.SmoothingMode = smoothingMode;
                }
            }
        }

        /// <summary>
        /// Finds the hovered row by stepping through the fixed-height rows below the header. The
        /// search stops at the first full-width row, so rows after such a note never get a tooltip.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int num = ((!columns.Any((ColumnInfo column) => !string.IsNullOrEmpty(column.Text))) ? 0 : HeaderHeight());
            int num2 = -1;
            for (int i = 0; i < rows.Count && !rows[i].IsFullWidth; i++)
            {
                if (e.Y >= num && e.Y < num + RowHeight())
                {
                    num2 = i;
                    break;
                }

                num += RowHeight();
            }

            if (num2 != hoveredRow)
            {
                hoveredRow = num2;
                if (num2 < 0)
                {
                    toolTip.SetToolTip(this, null);
                    return;
                }

                RowInfo row = rows[num2];
                // The tooltip joins the non-empty cells with Strings.YU() and, when there is
                // status text, appends it between Strings.clS() and Strings.ss().
                toolTip.SetToolTip(this, string.Join(Strings.YU(), row.Cells.Where((string cell) => !string.IsNullOrEmpty(cell))) + ((row.StatusText != null) ? (Strings.clS() + row.StatusText + Strings.ss()) : Strings.q()));
            }
        }
    }

    /// <summary>
    /// Bordered white card with a title, an optional accent dot and one GridTable placed below the
    /// header. MeasureHeight lets SectionStackPanel size the card from the grid's content.
    /// </summary>
    internal sealed class SectionPanel : Panel
    {
        private readonly string title;

        private readonly Color? accentColor;

        public readonly GridTable grid;

        public SectionPanel(string title, GridTable grid, Color? accentColor = null)
        {
            this.title = title;
            this.accentColor = accentColor;
            this.grid = grid;
            BackColor = Color.White;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
            Controls.Add(grid);
        }

        private float GetDpiScale()
        {
            return UiHelpers.DeviceDpi(this) / 96f;
        }

        private int HeaderHeight()
        {
            return (int)(36f * GetDpiScale());
        }

        /// <summary>
        /// Header of 36 × scale, then the grid measured at the width it will get (16 × scale
        /// narrower), then 10 × scale at the bottom.
        /// </summary>
        public int MeasureHeight(int width)
        {
            return HeaderHeight() + grid.MeasureTotalHeight(width - (int)(16f * GetDpiScale())) + (int)(10f * GetDpiScale());
        }

        /// <summary>
        /// Places the grid under the header, inset 8 × scale on the sides and at the bottom, and
        /// never smaller than 10 pixels in either direction.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            grid.Bounds = new Rectangle((int)(8f * GetDpiScale()), HeaderHeight(), Math.Max(10, ClientSize.Width - (int)(16f * GetDpiScale())), Math.Max(10, ClientSize.Height - HeaderHeight() - (int)(8f * GetDpiScale())));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float num = GetDpiScale();
            using (Pen pen = new Pen(MainForm.BorderColor))
            {
                graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }

            // With an accent color, a dot of radius 5 × scale is drawn at the title's left and the
            // title moves 14 × scale to the right.
            int num2 = (int)(16f * num);
            if (accentColor.HasValue)
            {
                int num3 = (int)(5f * num);
                using (SolidBrush brush = new SolidBrush(accentColor.Value))
                {
                    graphics.FillEllipse(brush, num2 - num3 + (int)(1f * num), (int)(19f * num) - num3, 2 * num3, 2 * num3);
                }

                num2 += (int)(14f * num);
            }

            using Font font = new Font(Strings.la(), 10f);
            TextRenderer.DrawText(graphics, title, font, new Rectangle(num2, (int)(7f * num), Width - num2 - 8, (int)(24f * num)), MainForm.PrimaryColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Vertical stack of SectionPanels that positions them itself in OnLayout, with spacing × scale
    /// pixels between them, and scrolls when they do not fit.
    /// </summary>
    internal sealed class SectionStackPanel : Panel
    {
        /// <summary>
        /// Lets the last section grow to the bottom, but only when all sections fit without
        /// scrolling.
        /// </summary>
        public bool stretchLast;

        public int spacing = 10;

        public SectionStackPanel()
        {
            AutoScroll = true;
            BackColor = MainForm.BackgroundColor;
        }

        private float GetDpiScale()
        {
            return UiHelpers.DeviceDpi(this) / 96f;
        }

        /// <summary>
        /// Sections are measured at the current client width. If they will not fit and no scrollbar
        /// is showing yet, they are placed narrower by the scrollbar width, so the scrollbar about
        /// to appear does not cover them.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int width = ClientSize.Width;
            // Placement starts at AutoScrollPosition.Y, so sections keep their positions while the
            // panel is scrolled.
            int top = AutoScrollPosition.Y;
            List<SectionPanel> sections = Controls.OfType<SectionPanel>().ToList();
            List<int> heights = sections.Select((SectionPanel section) => section.MeasureHeight(width)).ToList();
            int total = heights.Sum() + (int)(spacing * GetDpiScale()) * Math.Max(0, sections.Count - 1);
            bool fits = total <= ClientSize.Height;
            if (!fits && !VerticalScroll.Visible)
            {
                width -= SystemInformation.VerticalScrollBarWidth;
            }

            for (int i = 0; i < sections.Count; i++)
            {
                int height = heights[i];
                // top − AutoScrollPosition.Y is the height already used. With a 500-pixel client,
                // a 200-pixel first section and a spacing of 10, the last section gets at least
                // 500 − 210 = 290.
                if (stretchLast && fits && i == sections.Count - 1)
                {
                    height = Math.Max(height, ClientSize.Height - (top - AutoScrollPosition.Y));
                }

                sections[i].Bounds = new Rectangle(0, top, width, height);
                top += height + (int)(spacing * GetDpiScale());
            }

            // The scroll height is the full stacked height when the sections do not fit, and 0
            // otherwise.
            Size size = new Size(0, fits ? 0 : total);
            if (AutoScrollMinSize != size)
            {
                AutoScrollMinSize = size;
            }
        }

        /// <summary>
        /// Adds the sections in order and returns this, so a stack can be built inside an
        /// expression.
        /// </summary>
        public SectionStackPanel AddSections(params SectionPanel[] c)
        {
            foreach (SectionPanel section in c)
            {
                Controls.Add(section);
            }

            return this;
        }
    }
}
