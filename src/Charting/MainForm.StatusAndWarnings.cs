/*
 * Handles the main form's status display, warnings and option controls. UpdateGridStyles colours
 * rows from the model's name sets. StartRun, UpdateProgress and StopRun share the stopwatch and
 * estimate fields to drive a progress bar and banner, and BuildStatusText formats that banner.
 * CollectWarnings gathers the reasons that block the action button. UpdateButtons passes them to
 * the string overload of SetReports, which renders them as a link label whose link data
 * HandleWarningLink dispatches on. Accept re-checks the same warnings before storing the result
 * and closing, and BuildOptions assembles the top panel, attaching most change handlers only after
 * the initial fill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Analysis;
using Catalog;
using Geometry;
using ALVARIX.Norralin.Assistente;
using Strings = Resources.Strings;

namespace Charting;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns the stored list itself rather than a copy, so callers see and share later changes
    /// made through it.
    /// </summary>
    public List<ChartSettings> GetReports() => loadedItems;
    /// <summary>
    /// Stores the reference as given; Accept uses this overload to keep the single ChartSettings
    /// that GetReports later hands out.
    /// </summary>
    private void SetReports(List<ChartSettings> items) => loadedItems = items;
    public string GetTitle() => lastQuery;
    private void SetTitle(string title) => lastQuery = title;

    /// <summary>
    /// Colours the conflicting rows, marks rejected series and updates the hint banner and tab title.
    /// </summary>
    private void UpdateGridStyles()
    {
        // The model's item names; a primary row counts as conflicting when its sector key is among
        // them, and the count of this set also drives the basic tab title below.
        var set = this.model.ItemNames();
        foreach (DataGridViewRow row in this.primaryGrid.Rows)
        {
            // Rows without a SectorConfig tag, or whose sector fails ValidateTrack, are skipped
            // and keep whatever colours and tooltips they already had.
            if (!(row.Tag is SectorConfig sector) || ResponseParser.ValidateTrack(sector) != null)
                continue;
            var conflict = set.Contains(sector.Key);
            row.DefaultCellStyle.BackColor = conflict ? Color.FromArgb(250, 205, 200) : Color.White;
            row.DefaultCellStyle.ForeColor = conflict ? Color.FromArgb(150, 20, 10) : Color.Black;
            // Conflicting rows get every cell's tooltip set to the model's matching names, and
            // other rows get the empty-state string, so a resolved conflict also clears its
            // tooltip.
            var ttMsg = conflict ? this.model.FindNamesMatching(sector.Key) : Strings.q();
            foreach (DataGridViewCell cell in row.Cells) cell.ToolTipText = ttMsg;
        }

        var structural = this.model.CategoryNames();
        foreach (DataGridViewRow row in this.secondaryGrid.Rows)
        {
            // Only series whose title is among the model's category names are recoloured; other
            // rows are not reset here.
            if (!(row.Tag is SeriesConfig series) || !structural.Contains(series.Title))
                continue;
            row.DefaultCellStyle.ForeColor = Color.FromArgb(170, 20, 10);
            foreach (DataGridViewCell cell in row.Cells) cell.ToolTipText = Strings.Bpz();
        }

        var msg = this.model.Summarize();
        // The hint panel is hidden whenever the summary is empty, so an empty summary never shows
        // an empty banner.
        this.hintPanel.Visible = msg.Length > 0;
        this.hintLabel.Text = msg.Length > 0 ? Strings.axr() + msg + Strings.BQA() : Strings.q();
        this.basicTab.Text = set.Count > 0 ? Strings.BQa() + set.Count + Strings.BQB() : Strings.BoZ();
    }

    /// <summary>Finishes a run: commits the grid edits, stops the refresh timer and reports the outcome.</summary>
    public void CompleteRun()
    {
        // Each grid commits its pending cell edit before ReadInputs reads the settings, so a value
        // still being typed is included.
        this.primaryGrid.EndEdit();
        this.secondaryGrid.EndEdit();
        this.tertiaryGrid.EndEdit();
        // Stopping the refresh timer here keeps a queued refresh from firing after the run has
        // completed.
        this.refreshTimer.Stop();
        if (this.CurrentSettings() != null)
            this.ReadInputs();
        this.RefreshMessages();
        // Three outcomes: no settings, settings with model items (the summary is appended), or
        // settings with no items.
        this.statusLabel2.Text = this.CurrentSettings() == null
            ? Strings.BQc()
            : Strings.BQb() + (this.model.items.Count > 0 ? Strings.eg() + this.model.Summarize() + Strings.F() : Strings.BQC());
    }

    /// <summary>Arms the progress overlay for one assistant call.</summary>
    private void StartRun(Provedor provider, string modelName, string detail)
    {
        // The expected duration is a median of earlier calls for this provider, model and detail,
        // and estimateCount receives how many samples it rests on; with no value the bar falls
        // back to Marquee.
        this.expectedSeconds = AssistantService.GetMedianSeconds(provider, modelName, detail, out this.estimateCount);
        // The provider enum value indexes AllModelNames directly, so the enum order must match
        // that array.
        this.defaultText = ProviderSettings.AllModelNames[(int)provider] + Strings.gL() + modelName + Strings.eF() + (detail == Strings.BNg() ? Strings.BQd() : Strings.BQD()) + Strings.dt();
        // Clears the per-run counters and status key so the banner of a new call does not show a
        // previous call's progress.
        this.completedCount = 0;
        this.activeKey = null;
        this.activeIndex = 0;
        // The stopwatch must exist before UpdateProgress, which does nothing while elapsedWatch is
        // null.
        this.elapsedWatch = Stopwatch.StartNew();
        this.progressBar.Style = this.expectedSeconds.HasValue ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
        this.progressBar.Value = 0;
        this.progressBar.Visible = this.progressLabel.Visible = true;
        this.ScrollToStatus();
        // Called once immediately so the label has text before the first tick of loadTimer.
        this.UpdateProgress();
        this.loadTimer.Start();
    }

    private void StopRun()
    {
        this.loadTimer.Stop();
        // The null-conditional lets StopRun run safely even if no run was ever started.
        this.elapsedWatch?.Stop();
        this.progressBar.Visible = this.progressLabel.Visible = false;
    }

    /// <summary>Formats elapsed seconds as minutes and seconds.</summary>
    private static string FormatTime(double seconds) => ((int)seconds / 60).ToString(Strings.Fq(), invariantCulture) + Strings.FR() + ((int)seconds % 60).ToString(Strings.Fq(), invariantCulture);

    private void UpdateProgress()
    {
        // Returns early until StartRun has created the stopwatch.
        if (elapsedWatch == null) return;
        double elapsed = elapsedWatch.Elapsed.TotalSeconds;
        this.progressLabel.Text = BuildStatusText(elapsed, this.expectedSeconds, this.estimateCount, this.completedCount, this.defaultText, this.activeKey, this.activeIndex);
        if (this.expectedSeconds.HasValue)
        {
            this.progressBar.Style = ProgressBarStyle.Continuous;
            // Progress is elapsed time as a percentage of the estimate, clamped to 0..99 so the
            // bar never looks finished while waiting: 30 s of an expected 60 s gives 50, while 90
            // s gives 150 and is held at 99.
            this.progressBar.Value = (int)Math.Max(0, Math.Min(99, elapsed / this.expectedSeconds.Value * 100));
        }
    }

    /// <summary>Time, estimate and progress banner.</summary>
    public static string BuildStatusText(double elapsed, double? expected, int samples, int completed, string heading)
        => BuildStatusText(elapsed, expected, samples, completed, heading, null, 0);

    /// <summary>Overload that replaces the progress line by the text for a status key.</summary>
    public static string BuildStatusText(double elapsed, double? expected, int samples, int completed, string heading, string statusKey, int statusCount)
    {
        // The status-key text is used only while nothing has completed; once completed is positive
        // the key is ignored and the normal progress line is shown.
        if (statusKey != null && completed <= 0)
        {
            // A culture built from a resource string formats the counts, so digit grouping follows
            // that culture rather than the user's.
            var culture = new CultureInfo(Strings.CQ());
            string statusText;
            if (statusKey == Strings.BQE())
                statusText = Strings.BQf();
            else if (statusKey == Strings.BQe())
                statusText = Strings.BQG() + statusCount.ToString(Strings.Ks(), culture) + Strings.BQg() + (AssistantService.RequestTimeoutMs / 60000) + Strings.FS();
            else if (statusKey == Strings.RJ())
                statusText = Strings.BQH() + statusCount.ToString(Strings.Ks(), culture) + Strings.BQh();
            else if (statusKey == Strings.BQF())
                statusText = Strings.BQI();
            else
                statusText = statusCount > 0
                    ? Strings.BQj() + statusCount + Strings.BQK() + (AssistantService.ReadTimeoutMs / 60000) + Strings.hG()
                    : Strings.BQi() + (AssistantService.ReadTimeoutMs / 60000) + Strings.BQJ();
            // Builds the plain banner with completed forced to 0, keeps its first two
            // newline-separated parts and appends the status text after them. This requires the
            // plain banner to contain at least one newline character.
            return BuildStatusText(elapsed, expected, samples, 0, heading).Split('\n')[0] + Strings.Lz() + BuildStatusText(elapsed, expected, samples, 0, heading).Split('\n')[1] + Strings.Lz() + statusText;
        }
        var banner = heading + Strings.BQk() + FormatTime(elapsed);
        // With an estimate, the banner adds the expected time, the sample count in singular or
        // plural form, and an overdue marker once elapsed exceeds the estimate.
        if (expected.HasValue)
            banner += Strings.BQL() + FormatTime(expected.Value) + Strings.BQl() + samples + (samples == 1 ? Strings.BQm() : Strings.BQM()) + Strings.dt() + (elapsed > expected.Value ? Strings.BQN() : Strings.q());
        else
            banner += Strings.BQn();
        // The progress line shows the completed count formatted with the same culture when
        // positive, and a waiting text otherwise.
        banner += Strings.Lz() + (completed > 0 ? Strings.BQo() + completed.ToString(Strings.Ks(), new CultureInfo(Strings.CQ())) + Strings.BQh() : Strings.BQO());
        return banner;
    }

    /// <summary>Updates the progress bar and label and scrolls the status into view.</summary>
    public void ShowProgress(double elapsed, double? expected, int samples, int completed, string heading) => this.ShowProgress(elapsed, expected, samples, completed, heading, null, 0);

    /// <summary>Overload that forwards the status key to the banner helper.</summary>
    public void ShowProgress(double elapsed, double? expected, int samples, int completed, string heading, string statusKey, int statusCount)
    {
        this.progressBar.Visible = this.progressLabel.Visible = true;
        // Unlike UpdateProgress, this overload is driven entirely by the caller's values and
        // neither reads nor touches the form's stopwatch or estimate fields.
        this.progressBar.Style = expected.HasValue ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
        // Uses the same 0..99 clamp as UpdateProgress; without an estimate the bar value is left
        // as it was and Marquee style animates instead.
        if (expected.HasValue) this.progressBar.Value = (int)Math.Max(0, Math.Min(99, elapsed / expected.Value * 100));
        this.progressLabel.Text = BuildStatusText(elapsed, expected, samples, completed, heading, statusKey, statusCount);
        this.statusLabel2.Text = Strings.BQP() + heading + Strings.BQp();
        this.ScrollToStatus();
    }

    /// <summary>
    /// Scrolls the status label into view.
    /// </summary>
    public void ScrollToStatus()
    {
        if (this.contentPanel == null) return;
        try
        {
            // Layout is forced first so the status label's position is current before the panel
            // scrolls to it.
            this.contentPanel.PerformLayout();
            this.contentPanel.ScrollControlIntoView(this.statusLabel2);
        }
        catch { }
    }

    /// <summary>Collects the reasons that keep the action button disabled.</summary>
    public List<string> CollectWarnings()
    {
        var reasons = new List<string>();
        if (this.CurrentSettings() == null)
        {
            // Without settings, every later check has nothing to inspect, so this single reason is
            // returned alone.
            reasons.Add(Strings.BQQ());
            return reasons;
        }
        if (includeFlag)
            reasons.Add(Strings.BQq());
        // An empty name and a name with invalid file-name characters are mutually exclusive
        // reasons; the invalid-character test runs only on non-blank text.
        if (this.fileNameBox.Text.Trim().Length == 0)
            reasons.Add(Strings.BQR());
        else if (this.fileNameBox.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            reasons.Add(Strings.BQr());
        if (this.categoryCombo.SelectedIndex < 0)
            reasons.Add(Strings.aAi());

        // Lists the label of every series the cache predicate treats as defaulted; SetReports
        // later matches reasons by their leading text, so this prefix matters.
        var defaulted = this.CurrentSettings().Series.Where(DelegateCache.Instance.IsDefaultedRow).Select(DelegateCache.Instance.LabelOf).ToList();
        if (defaulted.Count > 0)
            reasons.Add(Strings.BQS() + string.Join(Strings.dr(), defaulted));

        // This reason is added when there is no analysis, or when no panel satisfies the
        // IsFlagClear predicate.
        if (this.analysis == null || !this.analysis.Panels.Any(DelegateCache.Instance.IsFlagClear))
            reasons.Add(Strings.BQs());
        if (this.analysis != null)
        {
            var report = ShapeBuilder.BuildReport(this.analysis);
            // Only the first entry of the shape report is shown, even when there are several.
            if (report.Count > 0)
                reasons.Add(Strings.BQT() + report[0]);
        }
        if (this.CurrentSettings().Units.Any(DelegateCache.Instance.HasNote))
        {
            var validation = QueryHelpers.BuildValidation(this.CurrentSettings());
            // Shows the first validation warning plus the number of remaining ones: three warnings
            // give the first text and a count of 2.
            if (validation.Warnings.Count > 0)
                reasons.Add(Strings.BQt() + validation.Warnings[0] + (validation.Warnings.Count > 1 ? Strings.BcB() + (validation.Warnings.Count - 1) + Strings.dt() : Strings.q()));
        }

        return reasons;
    }

    private void UpdateButtons()
    {
        var lines = this.CollectWarnings();
        // The button is enabled only when CollectWarnings returns no reasons, so the same checks
        // gate both the button and Accept.
        this.actionButton.Enabled = lines.Count == 0;
        this.actionButton.BackColor = this.actionButton.Enabled ? Color.FromArgb(30, 120, 60) : Color.FromArgb(165, 165, 165);
        // A List<string> argument binds to the string overload below, which renders the reasons,
        // not the ChartSettings setter.
        this.SetReports(lines);
        if (this.CurrentSettings() != null && this.IsAdvancedTabShown())
        {
            int defaultedCount = this.CurrentSettings().Series.Count(DelegateCache.Instance.IsDefaultedRowTwo);
            // The issues tab title shows active series out of total series, with a marker added
            // when any series is defaulted.
            this.issuesTab.Text = Strings.BQU() + this.CurrentSettings().Series.Count(DelegateCache.Instance.IsActiveRow) + Strings.hM() + this.CurrentSettings().Series.Count + (defaultedCount > 0 ? Strings.BQu() : Strings.q()) + Strings.dt();
            return;
        }
        // Reached only when the first branch did not return; the tab title changes when there are
        // no settings and the advanced tab is shown.
        if (this.CurrentSettings() == null && this.IsAdvancedTabShown())
            this.issuesTab.Text = Strings.Boz();
    }

    private void SetReports(List<string> reasons)
    {
        var builder = new SegmentBuilder();
        // Old link ranges are cleared first so none point into text that is about to be replaced.
        this.helpLink.Links.Clear();
        if (reasons.Count == 0)
        {
            this.helpLink.Text = Strings.q();
            return;
        }

        // The builder collects the label text and a list of (start, length, link data) entries
        // that become LinkLabel links at the end.
        builder.text = new StringBuilder(Strings.BQV());
        builder.segments = new List<Tuple<int, int, string>>();
        Action<string, string> addLink = builder.AddSegment;
        for (int index = 0; index < reasons.Count; index++)
        {
            if (index > 0) builder.text.Append(Strings.KG());
            string reason = reasons[index];
            // A reason with this prefix is shown in full and then followed by two links, one to
            // the limit editor and one that hides the defaulted rows.
            if (reason.StartsWith(Strings.BQv()))
            {
                builder.text.Append(reason + Strings.cG());
                addLink(Strings.BQW(), Strings.Zc());
                builder.text.Append(Strings.aPf());
                // The wording of the second link depends on whether the reason contains a given
                // marker string.
                addLink(Strings.BQw() + (reason.Contains(Strings.LY()) ? Strings.BQx() : Strings.BQX()), Strings.BQY());
            }
            else if (reason.StartsWith(Strings.akK()))
                addLink(reason, Strings.akK());
            else if (reason == Strings.aAi())
                addLink(reason, Strings.aAi());
            else
                builder.text.Append(reason);
        }
        // The text is assigned before the links are added, so every recorded range lies within the
        // final text.
        this.helpLink.Text = builder.text.ToString();
        foreach (var segment in builder.segments)
            this.helpLink.Links.Add(segment.Item1, segment.Item2, segment.Item3);
    }

    /// <summary>Follows the label's links into the form's editable site.</summary>
    public void HandleWarningLink(string link)
    {
        // Each branch matches the link data set in SetReports; an unknown value does nothing.
        if (link == Strings.Zc())
        {
            if (this.IsAdvancedTabShown()) this.tabs.SelectedTab = this.issuesTab;
            foreach (DataGridViewRow row in this.secondaryGrid.Rows)
            {
                // Targets the first shown series whose pattern equals the given string and whose
                // minimum limit is not greater than zero, opens its cell for editing with the
                // content selected, then returns.
                if (row.Tag is SeriesConfig series && series.IsShown && series.Pattern == Strings.zZ() && !(series.MinLimit > 0))
                {
                    this.secondaryGrid.Focus();
                    this.secondaryGrid.CurrentCell = row.Cells[Strings.Zc()];
                    this.secondaryGrid.BeginEdit(true);
                    return;
                }
            }
        }
        else if (link == Strings.BQY())
        {
            var filter = new AllowedNameFilter();
            // With no settings the list is empty; an empty list returns before any row is changed.
            filter.allowedNames = this.CurrentSettings()?.Series.Where(DelegateCache.Instance.IsDefaultedRowThree).Select(DelegateCache.Instance.TitleOf).ToList() ?? new List<string>();
            if (filter.allowedNames.Count == 0) return;
            // Passes false, so every matching series is hidden rather than shown.
            this.ApplyIssueFlags(filter.MatchesAllowedName, false);
            this.statusLabel2.Text = Strings.BQy() + string.Join(Strings.dr(), filter.allowedNames) + Strings.BQZ();
        }
        else if (link == Strings.akK())
        {
            this.fileNameBox.Focus();
        }
        else if (link == Strings.aAi())
        {
            this.categoryCombo.Focus();
            this.categoryCombo.DroppedDown = true;
        }
    }

    /// <summary>Checks/unchecks the rows matching the predicate and re-renders.</summary>
    private void ApplyIssueFlags(Func<SeriesConfig, bool> predicate, bool shown = false)
    {
        if (this.CurrentSettings() == null) return;
        // Commits a pending grid edit before the flags change, so ReloadLines does not overwrite
        // or lose it.
        this.secondaryGrid.EndEdit();
        foreach (var series in this.CurrentSettings().Series.Where(predicate))
            series.IsShown = shown;
        // suppressEvents is set while ReloadLines rebuilds the rows and is reset in finally, even
        // when the reload throws.
        this.suppressEvents = true;
        try
        {
            this.ReloadLines();
        }
        finally
        {
            this.suppressEvents = false;
        }
        // The refresh is scheduled after the flag is cleared, so it runs with events enabled
        // again.
        this.ScheduleRefresh();
    }

    private Control BuildLayout2()
    {
        // The grid takes the free height; the button row stays pinned to the bottom.
        var table = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            RowCount = 3, ColumnCount = 1,
        };
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label {
            AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(2, 4, 2, 4),
            BackColor = Color.FromArgb(255, 248, 214), ForeColor = Color.FromArgb(110, 70, 0),
            Text = Strings.BQz()
        }, 0, 0);
        table.Controls.Add(this.secondaryGrid, 0, 1);

        var buttonPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        var hideSelectedButton = new Button { Text = Strings.BqA(), AutoSize = true };
        hideSelectedButton.Click += this.OnHideSelectedClick;
        var hideAllButton = new Button { Text = Strings.Bqa(), AutoSize = true };
        hideAllButton.Click += this.OnHideAllClick;
        var showAllButton = new Button { Text = Strings.BqB(), AutoSize = true };
        showAllButton.Click += this.OnShowAllClick;
        // The buttons appear in the order added, and WrapContents lets them move to a new line in
        // a narrow panel.
        buttonPanel.Controls.AddRange(new Control[] { hideSelectedButton, hideAllButton, showAllButton });

        table.Controls.Add(buttonPanel, 0, 2);
        return table;
    }

    private void Accept()
    {
        // Re-checks the warnings, so Accept does nothing while any reason remains, whatever the
        // button state.
        if (this.CollectWarnings().Count > 0) return;
        this.SetReports(new List<ChartSettings> { this.ReadInputs() });
        this.ApplyReportOptions(new ReportOptions {
            confirm = this.autoCheckBox.Checked && this.allowDetails,
            IncludeViews = this.includeDetailsBox.Checked
        });

        // DialogResult is set before Close so a modal caller receives OK.
        this.DialogResult = DialogResult.OK;
        this.Close();
    }

    /// <summary>Snapshot of the form as drawn.</summary>
    public Bitmap CaptureImage()
    {
        // The returned bitmap is newly created and belongs to the caller, who is responsible for
        // disposing it.
        var bitmap = new Bitmap(this.Width, this.Height);
        this.DrawToBitmap(bitmap, new Rectangle(0, 0, this.Width, this.Height));
        return bitmap;
    }

    /// <summary>
    /// The selected item, or null when the first entry is chosen.
    /// </summary>
    private ComponentType GetSelectedCategory() => this.categoryBox.SelectedIndex > 0 && this.categoryBox.SelectedIndex - 1 < this.categoryItems.Count
        ? this.categoryItems[this.categoryBox.SelectedIndex - 1]
        : null;

    private CatalogNode GetSelectedSource() => this.kindCombo.SelectedItem as CatalogNode;

    public ComponentType SelectedCategory() => this.GetSelectedCategory();

    public EvaluationContext GetCurrentReport() => this.current;

    public bool IsFlagged() => this.includeFlag;

    private void FillCategoryBox(ComponentType selected = null)
    {
        // The previous isRefreshing value is saved and restored in finally, so a nested call
        // leaves the caller's flag intact.
        bool wasRefreshing = this.isRefreshing;
        this.isRefreshing = true;
        try
        {
            CatalogNode source = this.GetSelectedSource();
            this.categoryItems.Clear();
            this.categoryBox.Items.Clear();
            if (source != null) this.categoryItems.AddRange(source.GetMatchingChildren());
            // The placeholder entry always comes first; its text differs when the source has no
            // matching children and then includes the source suffix, or a fallback when there is
            // no source.
            this.categoryBox.Items.Add(categoryItems.Count > 0 ? Strings.BqC() : Strings.Bqb() + (source?.Suffix ?? Strings.Ke()) + Strings.dt());
            foreach (ComponentType type in this.categoryItems)
                this.categoryBox.Items.Add(type.Title);
            // Keeps the requested category selected if it is still in the list (its index plus 1
            // for the placeholder), and otherwise falls back to the placeholder.
            this.categoryBox.SelectedIndex = selected != null && this.categoryItems.Contains(selected) ? this.categoryItems.IndexOf(selected) + 1 : 0;
            this.categoryBox.Enabled = this.categoryItems.Count > 0;
            // When a source exists but offers no categories, the reason goes to errorLabel in
            // grey; the label is not cleared when categories exist.
            if (source != null && categoryItems.Count == 0)
            {
                this.errorLabel.ForeColor = System.Drawing.Color.DimGray;
                this.errorLabel.Text = source.Prefix + Strings.Bqc() + source.Suffix + Strings.BqD() + source.Tooltip + Strings.Lt();
            }
        }
        finally
        {
            this.isRefreshing = wasRefreshing;
        }
    }

    /// <summary>Builds the option controls of the top panel.</summary>
    private void BuildOptions(FlowLayoutPanel panel)
    {
        panel.Controls.Add(this.CreateCaption(Strings.Bqd(), true));
        foreach (CatalogNode node in ProviderCatalog.Nodes) this.kindCombo.Items.Add(node);
        this.kindCombo.SelectedIndex = 0;
        panel.Controls.Add(this.kindCombo);
        // kindCombo's initial selection and this first fill both happen before their change
        // handlers are attached, so neither OnKindChanged nor OnCategoryChanged fires during
        // construction.
        this.FillCategoryBox();
        panel.Controls.Add(this.categoryBox);
        // The kind handler is attached only after the first fill.
        kindCombo.SelectedIndexChanged += this.OnKindChanged;
        panel.Controls.Add(this.formatCombo);
        this.buttonRow.Controls.AddRange(new Control[] { this.scopeCombo, this.refreshButton });
        panel.Controls.Add(this.buttonRow);

        FlowLayoutPanel sizeRow, levelRow;
        panel.Controls.Add(sizeRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 2, 0, 0) });
        sizeRow.Controls.AddRange(new Control[] { this.hintLabel2, this.amountBox, this.extraLabel, this.extraBox });

        panel.Controls.Add(levelRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) });
        levelRow.Controls.AddRange(new Control[] { this.extraCaption, this.categoryBox2, this.levelBox });

        FlowLayoutPanel countRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        {
            countRow.Controls.Add(new Label { Text = Strings.cX(), AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            countRow.Controls.Add(this.countBox);
            var sizeChecks = new FlowLayoutPanel {
                AutoSize = true, WrapContents = true, MaximumSize = new System.Drawing.Size(340, 0), Margin = new Padding(0) };
            foreach (string size in ShapeBuilder2.SkidSizes)
            {
                var checkBox = new CheckBox {
                    Text = size == Strings.BqE() ? Strings.Bqe() : size,
                    Checked = true, AutoSize = true, Margin = new Padding(0, 0, 8, 0) };
                // This size key also receives its own display text, replacing the text chosen
                // above.
                if (size == Strings.BqF())
                    checkBox.Text = Strings.Bqf();
                // Check boxes are stored by their size key; the tooltip lookups below use keys
                // that must appear in SkidSizes, or the indexer throws.
                this.checkBoxesByKey[size] = checkBox;
                checkBox.CheckedChanged += this.OnSizeCheckChanged;
                sizeChecks.Controls.Add(checkBox);
            }

            this.countBox.ValueChanged += this.OnCountChanged;
            // countRow and the size checks go into optionsPanel, which is itself added to the top
            // panel further down.
            this.optionsPanel.Controls.Add(countRow);
            this.optionsPanel.Controls.Add(sizeChecks);

            this.toolTip.SetToolTip(this.countBox, Strings.BqG());
            this.toolTip.SetToolTip(this.checkBoxesByKey[Strings.BqE()], Strings.Bqg());
            this.toolTip.SetToolTip(this.checkBoxesByKey[Strings.BqH()], Strings.Bqh());
            panel.Controls.Add(this.optionsPanel);
            this.detailsPanel.Controls.AddRange(new Control[] { this.folderLabel, this.detailCombo });
            panel.Controls.Add(this.detailsPanel);
            panel.Controls.Add(this.noteCaption);
            panel.Controls.Add(this.errorLabel);
        }

        this.toolTip.SetToolTip(this.formatCombo, Strings.BqI());
        this.toolTip.SetToolTip(this.extraBox, Strings.Bqi());
        this.toolTip.SetToolTip(this.amountBox, Strings.BqJ());
        this.toolTip.SetToolTip(this.detailCombo, Strings.Bqj());

        // Selection handlers are attached after the initial fill and selection, so building the
        // controls does not fire them.
        this.categoryBox.SelectedIndexChanged += this.OnCategoryChanged;
        this.categoryBox2.SelectedIndexChanged += this.OnCategory2Changed;
        this.levelBox.SelectedIndexChanged += this.OnLevelSelected;
        this.formatCombo.SelectedIndexChanged += this.OnFormatChanged;
        this.scopeCombo.SelectedIndexChanged += this.OnScopeChanged;
        this.refreshButton.Click += this.OnOpenEditorClick;
        this.toolTip.SetToolTip(this.scopeCombo, Strings.BqK());
        this.toolTip.SetToolTip(this.refreshButton, Strings.Bqk());
        this.extraBox.TextChanged += this.OnExtraTextChanged;
        this.amountBox.TextChanged += this.OnAmountTextChanged;
        this.detailCombo.TextChanged += this.OnDetailTextChanged;
        // RebuildControls runs last, after every handler is attached.
        this.RebuildControls();
    }
}
