/*
 * Holds the main form's canvas, item grid, search and dialog plumbing. LayoutContext's handlers
 * turn control events into changes on the owning form's settings, view and drag state, then
 * schedule a refresh or repaint. The small nested classes carry captured state for event handlers
 * and callbacks. RunSearchAsync first tries to resolve the typed query locally and falls back to a
 * provider run on a background task. loadCancel serves both as that run's cancellation source and
 * as the marker that a run is in progress. MessageDialog and ResultDialog are modal forms built
 * entirely in their constructors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Analysis;
using Catalog;
using Geometry;

namespace Charting;

internal sealed partial class MainForm : Form
{
    private sealed partial class LayoutContext
    {
        /// <summary>
        /// Math.Max maps SelectedIndex -1 (nothing selected) to entry 0. Nothing changes while
        /// suppressEvents is set or no settings are current.
        /// </summary>
        internal void OnTemplateSelected(object sender, EventArgs e) { if (Owner.CurrentSettings() != null && !Owner.suppressEvents) { Owner.CurrentSettings().CurrencyCode = ResponseParser.localizedKeys[Math.Max(0, Owner.categoryCombo.SelectedIndex)]; Owner.ScheduleRefresh(); } }
        /// <summary>
        /// Index 0 or no selection stores Resources.Strings.q() rather than a direction name.
        /// Unlike the template handler, this one schedules no refresh.
        /// </summary>
        internal void OnPaletteSelected(object sender, EventArgs e) { if (Owner.CurrentSettings() != null && !Owner.suppressEvents) { Owner.CurrentSettings().Description = Owner.unitComboBox.SelectedIndex <= 0 ? Resources.Strings.q() : ResponseParser.directionNames[Owner.unitComboBox.SelectedIndex]; } }
        /// <summary>
        /// Every view button must carry an IsometricPainter.Vista in its Tag, because the unboxing
        /// cast requires one.
        /// </summary>
        internal void OnViewButtonClicked(object sender, EventArgs e) { Owner.viewState = (IsometricPainter.Vista)((Button)sender).Tag; Owner.chartPanel.Invalidate(); }
        internal void OnRefreshClicked(object sender, EventArgs e) => Owner.CompleteRun();
        internal void OnViewportInvalidated(object sender, EventArgs e) => Owner.chartPanel.Invalidate();
        /// <summary>
        /// Dimension text and anchors are passed as null when no analysis exists yet, so the
        /// painter draws without them.
        /// </summary>
        internal void OnCanvasPaint(object sender, PaintEventArgs e) => IsometricPainter.DrawScene(e.Graphics, Owner.chartPanel.ClientRectangle, Owner.analysisRows, Owner.viewState, Owner.spinAngle, Owner.analysis != null ? IsometricPainter.FormatDimensions(Owner.analysis) : null, (IList<Anchor>)Owner.analysis?.Anchors, Owner.CollectKeys(), Owner.showHiddenBox.Checked, Owner.GetSelectedIdentifier());
        /// <summary>
        /// dragX holds the last mouse X while dragging, and -1 means no drag is in progress.
        /// </summary>
        internal void OnCanvasMouseDown(object sender, MouseEventArgs e) => Owner.dragX = e.X;
        /// <summary>
        /// Each pixel of horizontal drag adds 0.6 to spinAngle, so 50 px to the right adds 30.
        /// Resetting dragX to e.X makes every move add only its own delta. Dragging always
        /// switches to the isometric view.
        /// </summary>
        internal void OnCanvasMouseDrag(object sender, MouseEventArgs e) { if (Owner.dragX >= 0 && e.Button == MouseButtons.Left) { Owner.spinAngle += (e.X - Owner.dragX) * 0.6; Owner.dragX = e.X; Owner.viewState = IsometricPainter.Vista.Isometrica; Owner.chartPanel.Invalidate(); } }
        /// <summary>
        /// Restoring the no-drag marker makes OnCanvasMouseDrag ignore moves until the next press.
        /// </summary>
        internal void OnCanvasMouseUp(object sender, MouseEventArgs e) => Owner.dragX = -1;
        internal void OnLayoutResized(object sender, EventArgs e)
        {
            // Width 506 gives w = 500 and a hint label limit of 480. Any width under 206 is
            // clamped to w = 200 and a label limit of 180. A MaximumSize height of 0 leaves height
            // unbounded, so text wraps to the width.
            int w = Math.Max(200, LayoutTable.ClientSize.Width - 6);
            foreach (Control ctl in new Control[] { FlowPanel, Owner.hintPanel }) { ctl.MaximumSize = new Size(w, 0); }
            Owner.hintLabel.MaximumSize = new Size(Math.Max(150, w - 20), 0);
        }
        /// <summary>
        /// The suffix is computed before the add, so with two units the new one gets Count + 1 = 3.
        /// The grid is reloaded so the new row appears.
        /// </summary>
        internal void OnAddItemClicked(object sender, EventArgs e) { if (Owner.CurrentSettings() == null) return; Owner.CurrentSettings().Units.Add(new UnitCatalog() { Prefix = Resources.Strings.cNU() + (Owner.CurrentSettings().Units.Count + 1) }); Owner.ReloadItems(); Owner.ScheduleRefresh(); }
        /// <summary>
        /// The row's Tag is expected to hold its UnitCatalog. The grid is reloaded and a refresh
        /// scheduled even if nothing was removed.
        /// </summary>
        internal void OnRemoveItemClicked(object sender, EventArgs e) { if (Owner.CurrentSettings() == null || Owner.tertiaryGrid.CurrentRow == null) return; Owner.CurrentSettings().Units.Remove(Owner.tertiaryGrid.CurrentRow.Tag as UnitCatalog); Owner.ReloadItems(); Owner.ScheduleRefresh(); }
        internal void OnApplyClicked(object sender, EventArgs e) { if (Owner.CurrentSettings() != null) Owner.DetachItemsGrid(true); }
        internal void OnCloseClicked(object sender, EventArgs e) => Owner.Accept();
        internal void OnLinkClicked2(object sender, LinkLabelLinkClickedEventArgs e) => Owner.HandleWarningLink(e.Link.LinkData as string);
    }

    /// <summary>
    /// Returns the shared tertiaryGrid to its layout after it was shown inside a separate host
    /// form.
    /// </summary>
    private sealed class GridRestoreHandler
    {
        public MainForm Owner;
        public Form Host;
        public Control NewParent;
        public TableLayoutPanelCellPosition? NewCell;
        internal void OnHostFormClosed(object sender, FormClosedEventArgs e)
        {
            // Committing any pending cell edit first keeps the value from being lost when the grid
            // changes parent.
            Owner.tertiaryGrid.EndEdit();
            Host.Controls.Remove(Owner.tertiaryGrid);
            // A TableLayoutPanel target with a known cell gets the grid back at that column and
            // row. Any other parent just appends it, and a null parent leaves the grid unparented.
            if (NewParent is TableLayoutPanel table && NewCell.HasValue) { table.Controls.Add(Owner.tertiaryGrid, NewCell.Value.Column, NewCell.Value.Row); }
            else { NewParent?.Controls.Add(Owner.tertiaryGrid); }
            Owner.ApplyItemStyles(); Owner.ScheduleRefresh();
        }
    }

    /// <summary>
    /// Matches parsed lines whose Header equals the target's LongName exactly, with case-sensitive
    /// ordinal string equality.
    /// </summary>
    private sealed class CodeMatchFilter
    {
        public UnitCatalog Target;
        internal bool Matches(ParsedLine line) => line.Header == Target.LongName;
    }

    /// <summary>
    /// Uses the same comparison as CodeMatchFilter: Header against LongName, exact and
    /// case-sensitive.
    /// </summary>
    private sealed class DocumentMatchFilter
    {
        public UnitCatalog Target;
        internal bool Matches(ParsedLine line) => line.Header == Target.LongName;
    }

    private sealed class NameMatchFilter
    {
        public LengthSettings Source;
        /// <summary>
        /// Compares the config key with the settings title, ignoring case.
        /// </summary>
        internal bool MatchesName(SectorConfig config) => string.Equals(config.Key, Source.Title, StringComparison.OrdinalIgnoreCase);
    }

    private static class ValueFormatters
    {
        public static Func<double, string> Formatter;
    }

    private struct ExportPayload
    {
        public Dictionary<string, object> Values;
    }

    private async Task RunSearchAsync()
    {
        var context = new LoadContext();
        // A call while a run is in progress only requests cancellation and returns, so the run
        // button acts as a stop button. Exceptions from Cancel are ignored.
        if (loadCancel != null) { try { loadCancel.Cancel(); } catch { } return; }
        context.query = logBox.Text.Trim();
        context.scenario = GetSelectedCategory();
        // Both a category and current settings are required before anything is parsed.
        if (context.scenario == null || current == null) { countLabel.Text = Resources.Strings.cNu(); return; }
        // Queries shorter than two characters after trimming are rejected without parsing.
        if (context.query.Length < 2) { countLabel.Text = Resources.Strings.cNV(); return; }

        var matches = QuoteMatcher.ParseQuoteLines(context.query, context.scenario, out var unmatched, current);
        var caption = Resources.Strings.Bmc();
        // When every line was matched locally and at least one match exists, results are shown
        // directly and no provider is contacted.
        if (unmatched.Count <= 0 && matches.Count != 0)
        {
            RunQuery(matches, context.query, true, caption);
            return;
        }

        context.option = providerCombo.SelectedItem as ProviderOption;
        // Without a selected provider, or with one whose Location is set, the search stops here.
        // It lists the unmatched lines and up to four applicable formula descriptions.
        if (context.option == null || context.option.Location != null)
        {
            countLabel.Text = Resources.Strings.cNv() + string.Join(Resources.Strings.KG(), unmatched) + Resources.Strings.cNW() + string.Join(Resources.Strings.dr(), context.scenario.GetApplicable(current).Select<ColumnFormula, string>(DelegateCache.Instance.CandidateDescription).Take(4)) + Resources.Strings.cNw();
            return;
        }
        context.modelName = modelCombo.Text.Trim();
        // Execute receives the clone taken here rather than the live current object, while the
        // user keeps editing on the UI thread.
        context.snapshot = current.Clone();
        // Storing the source in loadCancel is what lets a second call detect the running search.
        loadCancel = new CancellationTokenSource();
        context.cancel = loadCancel.Token;

        runButton.Text = Resources.Strings.Lk();
        countLabel.Text = Resources.Strings.cNX() + ProviderSettings.AllModelNames[(int)context.option.Provider] + Resources.Strings.gL() + context.modelName + Resources.Strings.cNx();
        List<ValueRecord> found = null;
        // Reset before every run, because the completion text reads summary.Length and so
        // needs a non-null value.
        context.summary = Resources.Strings.q();
        context.error = null;
        try
        {
            // Execute runs on the thread pool. The await resumes on the UI thread, so the controls
            // below can be touched directly.
            found = await Task.Run(new Func<List<ValueRecord>>(context.Execute));
        }
        catch (Exception ex)
        {
            // Only the message is kept. found stays null, which routes to the error text below.
            context.error = ex.Message;
        }
        finally { loadCancel = null; runButton.Text = Resources.Strings.Bor(); }

        // The form may have been closed during the await, and its controls must not be updated
        // then.
        if (IsDisposed) return;
        if (found == null) { countLabel.Text = Resources.Strings.BRG() + context.error; return; }
        // An empty result shows the summary that Execute left in the context, if there is any.
        if (found.Count == 0)
        {
            countLabel.Text = Resources.Strings.cNY() + (context.summary.Length > 0 ? Resources.Strings.eg() + context.summary : Resources.Strings.F()) + Resources.Strings.cNy();
            return;
        }
        RunQuery(found, context.query, true, Resources.Strings.BRh());
    }
}

/// <summary>
/// Modal confirmation form showing a message, a scrollable list of items and accept/cancel buttons.
/// </summary>
internal sealed class MessageDialog : Form
{
    public MessageDialog(string title, string message, IEnumerable<string> items, string acceptText)
    {
        this.Font = new Font(Resources.Strings.cT(), 9f);
        base.AutoScaleMode = AutoScaleMode.Dpi;
        base.AutoScaleDimensions = new SizeF(96f, 96f);
        this.Text = title;
        base.StartPosition = FormStartPosition.CenterParent;
        base.ShowInTaskbar = false;
        base.MinimizeBox = false;
        base.MaximizeBox = false;
        base.ClientSize = new Size(760, 420);
        this.MinimumSize = new Size(520, 300);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            Padding = new Padding(10)
        };
        // Layout rows: the message sizes to its text, the list takes all remaining height, and the
        // button row sizes to its buttons.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(720, 0), Text = message, Margin = new Padding(0, 0, 0, 6) }, 0, 0);
        var listBox = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
        foreach (var item in items)
        {
            listBox.Items.Add(item);
        }
        layout.Controls.Add(listBox, 0, 1);
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft
        };
        var acceptButton = new Button { Text = acceptText, AutoSize = true, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(30, 120, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var cancelButton = new Button { Text = Resources.Strings.Lk(), AutoSize = true, DialogResult = DialogResult.Cancel };
        // With right-to-left flow, the first control added ends up rightmost, so Cancel sits at
        // the right edge with Accept to its left.
        buttons.Controls.AddRange(new Control[] { cancelButton, acceptButton });
        layout.Controls.Add(buttons, 0, 2);
        base.Controls.Add(layout);
        // Enter triggers Accept and Escape triggers Cancel. Each button's DialogResult closes the
        // form with that result.
        base.AcceptButton = acceptButton;
        base.CancelButton = cancelButton;
    }
}

/// <summary>
/// Modal report on a FamilyCounts result: a coloured summary, any error list, an optional link
/// button, and an option choice read back through ChosenOption after closing.
/// </summary>
internal sealed class ResultDialog : Form
{
    private int chosenOption;

    public int ChosenOption() => this.chosenOption;

    private void SetChosenOption(int value) => this.chosenOption = value;

    public ResultDialog(FamilyCounts counts, string target)
    {
        // The two handler objects carry the report, this form and the option box into the event
        // callbacks. All report reads below go through closeHandler.Context.Report.
        var helpLink = new HelpLinkHandler();
        helpLink.Report = counts;
        helpLink.Owner = this;
        var closeHandler = new OptionCloseHandler();
        closeHandler.Context = helpLink;
        this.Font = new Font(Resources.Strings.cT(), 9f);
        this.Text = Resources.Strings.BRm();
        base.StartPosition = FormStartPosition.CenterParent;
        base.ShowInTaskbar = false;
        base.MinimizeBox = false;
        base.MaximizeBox = false;
        base.FormBorderStyle = FormBorderStyle.FixedDialog;
        base.AutoScaleMode = AutoScaleMode.Dpi;
        base.AutoScaleDimensions = new SizeF(96f, 96f);
        var flowLayoutPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(12),
            AutoScroll = true
        };
        flowLayoutPanel.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Font = new Font(this.Font, FontStyle.Bold),
            ForeColor = (closeHandler.Context.Report.hasCounts ? Color.FromArgb(30, 120, 60) : Color.FromArgb(170, 40, 30)),
            Text = closeHandler.Context.Report.Describe()
        }
        );
        if (closeHandler.Context.Report.errors.Count > 0)
        {
            var listBox = new ListBox
            {
                Width = 560,
                Height = 150,
                HorizontalScrollbar = true
            };
            foreach (var text in closeHandler.Context.Report.errors)
            {
                listBox.Items.Add(text);
            }
            flowLayoutPanel.Controls.Add(new Label { AutoSize = true, Text = Resources.Strings.BpZ() + closeHandler.Context.Report.errors.Count + Resources.Strings.Qq() });
            flowLayoutPanel.Controls.Add(listBox);
        }
        if (!string.IsNullOrEmpty(closeHandler.Context.Report.label))
        {
            flowLayoutPanel.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(560, 0),
                ForeColor = Color.DimGray,
                Text = Resources.Strings.BRN() + closeHandler.Context.Report.label
            });
        }
        closeHandler.OptionBox = null;
        // The option box exists only when a target name is given and the report has counts.
        // Otherwise ChosenOption stays 0.
        if (!string.IsNullOrEmpty(target) && closeHandler.Context.Report.hasCounts)
        {
            closeHandler.OptionBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 260
            };
            closeHandler.OptionBox.Items.AddRange(new object[] { Resources.Strings.BRn(), Resources.Strings.BRO(), Resources.Strings.BRo(), Resources.Strings.BRP(), Resources.Strings.BRp(), Resources.Strings.BRQ() });
            // Selecting index 0 up front guarantees the closing handler never reads -1 from the
            // box.
            closeHandler.OptionBox.SelectedIndex = 0;
            flowLayoutPanel.Controls.Add(new FlowLayoutPanel
            {
                AutoSize = true,
                Controls =
                {
                    new Label { AutoSize = true, Text = Resources.Strings.BRq() + target + Resources.Strings.FR(), Margin = new Padding(0, 6, 4, 0) },
                    closeHandler.OptionBox
                }
            });
            flowLayoutPanel.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Color.DimGray,
                Text = Resources.Strings.BRR()
            });
        }
        var flowLayoutPanel2 = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight
        };
        Button button;
        flowLayoutPanel2.Controls.Add(button = new Button { Text = Resources.Strings.FN(), AutoSize = true, DialogResult = DialogResult.OK });
        if (!string.IsNullOrEmpty(closeHandler.Context.Report.label))
        {
            var openButton = new Button { Text = Resources.Strings.BRr(), AutoSize = true };
            openButton.Click += closeHandler.Context.OnHelpLinkClicked;
            flowLayoutPanel2.Controls.Add(openButton);
        }
        flowLayoutPanel.Controls.Add(flowLayoutPanel2);
        base.Controls.Add(flowLayoutPanel);
        base.AcceptButton = button;
        // The dialog is taller only when the error list was added.
        base.ClientSize = new Size(600, (closeHandler.Context.Report.errors.Count > 0) ? 400 : 230);
        // ChosenOption is filled in on FormClosing, so it is valid only after the dialog has
        // closed, however it was closed.
        base.FormClosing += closeHandler.OnDialogClosing;
    }

    private sealed class HelpLinkHandler
    {
        public FamilyCounts Report;

        public ResultDialog Owner;

        internal void OnHelpLinkClicked(object sender, EventArgs e)
        {
            try
            {
                // Report.label is handed to the shell, which opens it with its associated program.
                // Any failure to start it is silently ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this.Report.label) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    private sealed class OptionCloseHandler
    {
        public HelpLinkHandler Context;
        public ComboBox OptionBox;

        internal void OnDialogClosing(object sender, FormClosingEventArgs e)
        {
            // The selected index is stored, or 0 when no option box was built.
            this.Context.Owner.SetChosenOption(this.OptionBox != null ? this.OptionBox.SelectedIndex : 0);
        }
    }
}
