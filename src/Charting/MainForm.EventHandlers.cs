/*
 * Connects the main window's controls to its current calculation and brings outside data into it.
 * ApplySnapshot and RunQuery take values from a dictionary or from matched records. They push
 * those values into the current calculation through ApplyRecord and report the outcome in labels.
 * Most change handlers return early while isRefreshing (or suppressEvents for the first three
 * grids) is set, so programmatic updates made under that flag, such as RefreshSourceBox or the
 * combo updates in RunQuery, do not trigger another RefreshView. The nested classes hold captured
 * state for predicates over grid rows, a background request, splitter sizing and toolbar or link
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Catalog;

namespace Charting;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Used for every number-to-text conversion here, so the output does not depend on the user's
    /// locale settings, such as the decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly Color highlightColor = Color.FromArgb(26, 82, 118);
    private static readonly Color backgroundColor = Color.FromArgb(246, 248, 251);
    private static readonly Color errorColor = Color.FromArgb(253, 226, 226);

    /// <summary>
    /// Aplica los valores de un diccionario al calculo actual.
    /// Devuelve false si no habia datos validos.
    /// </summary>
    public bool ApplySnapshot(Dictionary<string, object> values)
    {
        // The component is looked up by the name stored under this key. If the key is missing,
        // ReadText yields its fallback string and the lookup decides the outcome, so an unknown or
        // absent name makes the whole snapshot fail.
        ComponentType component = ShapeBuilder2.FindItemByName(ReadText(Resources.Strings.Bgr()));
        if (component == null)
        {
            return false;
        }
        // A missing key passes null to ToNumber. The lifted comparison below treats a null result
        // like zero or a negative value, so any of these rejects the snapshot.
        double? amount = ResponseParser.ToNumber(values.TryGetValue(Resources.Strings.Zc(), out object amountValue) ? amountValue : null);
        if (!(amount > 0.0))
        {
            return false;
        }
        // Weight is optional: a missing or unparsable value stays null and is passed on as such.
        double? weight = ResponseParser.ToNumber(values.TryGetValue(Resources.Strings.BRC(), out object weightValue) ? weightValue : null);
        // An empty text for this optional argument is turned into null before ApplyRecord receives
        // it, so ApplyRecord never gets an empty string there.
        this.ApplyRecord(component.Identifier, amount, ReadText(Resources.Strings.BNG()), ReadText(Resources.Strings.BNf()), false, (ReadText(Resources.Strings.BFF()).Length > 0) ? ReadText(Resources.Strings.BFF()) : null, weight);
        // ApplyRecord is expected to set current. If it leaves it null, nothing further can be
        // applied.
        if (this.current == null)
        {
            return false;
        }
        // A non-empty text selects the matching source in the combo and is also kept in Notes. An
        // empty text leaves both unchanged.
        string text = ReadText(Resources.Strings.BRc());
        if (text.Length > 0)
        {
            this.SelectSource(text);
            this.current.Notes = text;
        }
        // Only variables and messages whose keys are formula ids applicable to this component and
        // calculation are copied. Other keys in the snapshot are dropped silently.
        List<string> ids = component.GetApplicable(this.current).Select((ColumnFormula formula) => formula.Id).ToList();
        Reading reading = ShapeBuilder2.FindByKey(component);
        if (values.TryGetValue(Resources.Strings.BRD(), out var variablesValue) && variablesValue is Dictionary<string, object> variables)
        {
            foreach (KeyValuePair<string, object> item in variables)
            {
                double? number = ResponseParser.ToNumber(item.Value);
                if (!(number > 0.0))
                {
                    continue;
                }
                // Values above 50000 are kept only for the key that equals the component's reading
                // label, and then only up to 1E+07. Example: with reading label R, R = 200000 is
                // kept, R = 2E+07 is skipped, and any other key at 60000 is skipped.
                if (!(number <= 50000.0) && (reading == null || item.Key != reading.Label || !(number <= 1E+07)))
                {
                    continue;
                }
                if (ids.Contains(item.Key))
                {
                    this.current.Variables[item.Key] = number.Value;
                }
            }
        }
        if (values.TryGetValue(Resources.Strings.BCs(), out var messagesValue) && messagesValue is Dictionary<string, object> messages)
        {
            foreach (KeyValuePair<string, object> item in messages)
            {
                if (ids.Contains(item.Key))
                {
                    // Messages are stored as invariant-culture text. The resource fallback covers
                    // a conversion that returns null.
                    this.current.Messages[item.Key] = System.Convert.ToString(item.Value, invariantCulture) ?? Resources.Strings.Bmx();
                }
            }
        }
        // Flags are not filtered by the applicable ids. Any key with a numeric value is stored.
        if (values.TryGetValue(Resources.Strings.BpN(), out var flagsValue) && flagsValue is Dictionary<string, object> flags)
        {
            foreach (KeyValuePair<string, object> item in flags)
            {
                double? number = ResponseParser.ToNumber(item.Value);
                if (number.HasValue)
                {
                    // The numeric value is read as a boolean with 0.5 as the cut-off: 1 gives
                    // true, while 0.5 and 0 give false.
                    this.current.Flags[item.Key] = number.Value > 0.5;
                }
            }
        }
        // The summary shows the component title and the amount, formatted with a resource format
        // string in the invariant culture.
        UpdateResults(Resources.Strings.BRd() + component.Title + Resources.Strings.BRE() + amount.Value.ToString(Resources.Strings.KP(), invariantCulture) + Resources.Strings.F());
        return true;

        // Reads a snapshot entry as text. A missing key or a null value gives the resource
        // fallback instead of null, so callers can test Length safely.
        string ReadText(string key)
        {
            if (!values.TryGetValue(key, out var value) || value == null)
            {
                return Resources.Strings.q();
            }
            return System.Convert.ToString(value, invariantCulture);
        }
    }

    /// <summary>
    /// Index 0 is the placeholder entry that RefreshSourceBox always inserts first, so only an
    /// index above 0 names a real stored source. Otherwise the fallback string is returned.
    /// </summary>
    private string SelectedSourceName() => (scopeCombo.SelectedIndex > 0) ? (scopeCombo.SelectedItem as string ?? Resources.Strings.q()) : Resources.Strings.q();

    private void RefreshSourceBox(string name)
    {
        // The previous flag value is restored rather than cleared. This way a caller that already
        // set isRefreshing, such as SelectSource, keeps it set after this nested call.
        bool previous = isRefreshing;
        isRefreshing = true;
        try
        {
            scopeCombo.Items.Clear();
            scopeCombo.Items.Add(Resources.Strings.BRe());
            // The list is rebuilt from MaterialStore on every call, so sources added or removed in
            // the editor appear here.
            foreach (Record2 item in MaterialStore.LoadAll())
            {
                scopeCombo.Items.Add(item.DisplayText);
            }
            // IndexOf returns -1 for a name that is no longer listed. Math.Max then maps that to
            // the placeholder at index 0, and an empty name also selects the placeholder.
            int index = (string.IsNullOrEmpty(name) ? 0 : scopeCombo.Items.IndexOf(name));
            scopeCombo.SelectedIndex = Math.Max(0, index);
        }
        finally
        {
            isRefreshing = previous;
        }
    }

    private void SelectSource(string name)
    {
        bool previous = isRefreshing;
        isRefreshing = true;
        try
        {
            RefreshSourceBox(name);
        }
        finally
        {
            isRefreshing = previous;
        }
    }

    private void OpenEditor()
    {
        string name = SelectedSourceName();
        // The editor is modal. ReloadSource runs only after it closes, with the name that was
        // selected before, so that selection is restored if the source still exists.
        using (LibraryEditorForm editor = new LibraryEditorForm(name))
        {
            editor.ShowDialog(this);
        }
        ReloadSource(name);
    }

    /// <summary>
    /// Refresca la lista de bases y selecciona la indicada por su nombre.
    /// </summary>
    internal void ReloadSource(string name)
    {
        RefreshSourceBox(name);
        // The view is recalculated only when there is both a selected category and a current
        // calculation to show.
        if (GetSelectedCategory() != null && current != null)
        {
            RefreshView(false);
        }
    }

    public ItemGroup RunQuery(List<ValueRecord> records, string query, bool confirm, string origin = "local")
    {
        ComponentType category = GetSelectedCategory();
        if (category == null || current == null)
        {
            // Without a category or calculation, a group with no items and a single explanatory
            // tag is returned, and no labels are touched.
            ItemGroup empty = new ItemGroup();
            empty.Tags.Add(Resources.Strings.BRF());
            return empty;
        }
        ItemGroup group = QuoteMatcher.ApplyLines(category, current, records, query);
        group.Title = origin;
        if (!group.HasItems)
        {
            // With no matches, the label lists the matcher's tags if there are any, and a fixed
            // message otherwise.
            this.countLabel.Text = ((group.Tags.Count > 0) ? (Resources.Strings.BRG() + string.Join(Resources.Strings.KG(), group.Tags)) : Resources.Strings.BRf());
            return group;
        }
        if (confirm)
        {
            using MessageDialog dialog = new MessageDialog(Resources.Strings.BRg(), Resources.Strings.BRH() + query + Resources.Strings.BmT() + ((origin == Resources.Strings.BRh()) ? Resources.Strings.BRI() : Resources.Strings.q()) + Resources.Strings.BRi() + ((group.Tags.Count > 0) ? (Resources.Strings.BRJ() + string.Join(Resources.Strings.KG(), group.Tags)) : Resources.Strings.q()), group.Items, Resources.Strings.BRj());
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                this.countLabel.Text = Resources.Strings.BRK();
                // A declined confirmation clears the items, so the returned group reports no items
                // to the caller even though matching succeeded.
                group.Items.Clear();
                return group;
            }
        }
        EvaluationContext source = group.Source;
        Reading reading = ShapeBuilder2.FindByKey(category);
        // When the matched context carries a positive reading value that differs from the current
        // one by more than 1E-09, ApplyFlow is run on the matched context before it is compared or
        // applied.
        if (reading != null && source.GetVariable(reading.Label) > 0.0 && Math.Abs(source.GetVariable(reading.Label) - current.GetVariable(reading.Label)) > 1E-09)
        {
            ShapeBuilder2.ApplyFlow(source, source.GetVariable(reading.Label), true);
        }
        // If amount, weight and source are unchanged within 1E-09, the matched context replaces
        // current directly. Otherwise ApplyRecord rebuilds the calculation from its values.
        if (Math.Abs(source.Value - current.Value) <= 1E-09 && Math.Abs(source.Weight - current.Weight) <= 1E-09 && source.Source == current.Source)
        {
            bool changed = source.Type != current.Type || source.Code != current.Code;
            current = source;
            if (changed)
            {
                // The combos are updated under isRefreshing so their change handlers skip
                // RefreshView. categoryLocked is set only when the code was actually found in
                // categoryBox2.
                isRefreshing = true;
                try
                {
                    if (categoryBox2.Items.Contains(source.Code))
                    {
                        categoryBox2.SelectedItem = source.Code;
                        categoryLocked = true;
                    }
                    if (levelBox.Items.Contains(source.Type))
                    {
                        levelBox.SelectedItem = source.Type;
                    }
                }
                finally
                {
                    isRefreshing = false;
                }
            }
            UpdateResults(Resources.Strings.BRk() + string.Join(Resources.Strings.KG(), group.Items));
        }
        else
        {
            // Rebuild path: a non-positive weight is passed as null, and an empty source name is
            // replaced by a resource default.
            ApplyRecord(category.Identifier, source.Value, source.Code, source.Type, false, (source.Source.Length > 0) ? source.Source : Resources.Strings.yx(), (source.Weight > 0.0) ? source.Weight : ((double?)null));
        }
        // The final label gives the count, the matched items and any tags. The log box is cleared
        // after each applied query.
        this.countLabel.Text = Resources.Strings.BRL() + group.Items.Count.ToString() + Resources.Strings.IM() + string.Join(Resources.Strings.KG(), group.Items) + ((group.Tags.Count > 0) ? (Resources.Strings.BRl() + string.Join(Resources.Strings.KG(), group.Tags)) : Resources.Strings.q());
        this.logBox.Clear();
        return group;
    }

    private void OnProviderChanged(object sender, EventArgs e)
    {
        if (providerCombo.SelectedItem is ProviderOption option)
        {
            RefreshValueChoices(option);
        }
        UpdateStatusLabel();
    }

    private void OnFormActivated(object sender, EventArgs e)
    {
        UpdateStatusLabel();
    }

    private void OnReloadTick(object sender, EventArgs e)
    {
        // The timer is stopped before RefreshMessages runs, so each Start leads to at most one
        // refresh.
        refreshTimer.Stop();
        RefreshMessages();
    }

    private void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        try
        {
            // Both cancellation sources are cancelled before the form closes. Any exception from
            // Cancel, for example on an already disposed source, is ignored so closing is not
            // blocked.
            saveCancel?.Cancel();
            loadCancel?.Cancel();
        }
        catch
        {
        }
        loadTimer.Stop();
    }

    private void OnProgressTick(object sender, EventArgs e)
    {
        this.UpdateProgress();
    }

    private void OnPrimaryCellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        // A RowIndex of -1 is the header row and is ignored. suppressEvents lets code that fills
        // the grid skip this handler.
        if (!suppressEvents && e.RowIndex >= 0)
        {
            OnObjectCellChanged(e.RowIndex, e.ColumnIndex);
        }
    }

    private void OnPrimaryCurrentCellDirty(object sender, EventArgs e)
    {
        // Committing at once makes a checkbox click raise CellValueChanged immediately, instead of
        // only when the cell loses focus.
        if (primaryGrid.IsCurrentCellDirty && primaryGrid.CurrentCell is DataGridViewCheckBoxCell)
        {
            primaryGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    private void OnChartInvalidate(object sender, EventArgs e)
    {
        chartPanel.Invalidate();
    }

    private void OnPrimaryCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
    {
        // Any mouse press on a grid cell marks an edit as pending, regardless of which cell or
        // button.
        editPending = true;
    }

    private void OnPrimaryKeyDown(object sender, KeyEventArgs e)
    {
        editPending = true;
    }

    private void OnChartRepaint(object sender, EventArgs e)
    {
        chartPanel.Invalidate();
    }

    private void OnTabChanged(object sender, EventArgs e)
    {
        // Items are reloaded only when the detail tab is shown and settings exist, so switching to
        // other tabs does no work.
        if (tabs.SelectedTab == detailTab && CurrentSettings() != null)
        {
            ReloadItems();
        }
    }

    private void OnSecondaryCellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        if (!suppressEvents && e.RowIndex >= 0)
        {
            OnLineRowChanged(e.RowIndex);
        }
    }

    private void OnSecondaryCurrentCellDirty(object sender, EventArgs e)
    {
        // Combo box cells are committed as well as checkboxes, so picking a value updates the row
        // at once.
        if (secondaryGrid.IsCurrentCellDirty && (secondaryGrid.CurrentCell is DataGridViewCheckBoxCell || secondaryGrid.CurrentCell is DataGridViewComboBoxCell))
        {
            secondaryGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    private void OnTertiaryCellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        if (!suppressEvents && e.RowIndex >= 0)
        {
            OnItemRowChanged(e.RowIndex);
        }
    }

    private void OnTertiaryCurrentCellDirty(object sender, EventArgs e)
    {
        if (tertiaryGrid.IsCurrentCellDirty && (tertiaryGrid.CurrentCell is DataGridViewCheckBoxCell || tertiaryGrid.CurrentCell is DataGridViewComboBoxCell))
        {
            tertiaryGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    private void OnHideSelectedClick(object sender, EventArgs e)
    {
        // With no current row, or a row whose Tag is not a SeriesConfig, target is null and
        // nothing changes.
        SeriesConfig target = (secondaryGrid.CurrentRow?.Tag) as SeriesConfig;
        if (target != null)
        {
            // Only the row object that is currently selected matches, so the flag is changed for
            // that row alone.
            this.ApplyIssueFlags((SeriesConfig row) => row == target, false);
        }
    }

    private void OnHideAllClick(object sender, EventArgs e)
    {
        this.ApplyIssueFlags((SeriesConfig row) => true, false);
        statusLabel2.Text = Resources.Strings.BRM();
    }

    private void OnShowAllClick(object sender, EventArgs e)
    {
        this.ApplyIssueFlags((SeriesConfig row) => true, true);
    }

    private void OnKindChanged(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            // The order matters: the category list is refilled first, the controls are rebuilt for
            // it, and only then is the view refreshed.
            this.FillCategoryBox();
            RebuildControls();
            RefreshView(true);
        }
    }

    private void OnSizeCheckChanged(object sender, EventArgs e)
    {
        OnLevelChanged();
    }

    private void OnCountChanged(object sender, EventArgs e)
    {
        OnLevelChanged();
    }

    private void OnCategoryChanged(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            RebuildControls();
            RefreshView(true);
        }
    }

    private void OnCategory2Changed(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            RefreshView(false);
        }
    }

    private void OnLevelSelected(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            RefreshView(false);
        }
    }

    private void OnFormatChanged(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            RebuildValueOptions();
            RefreshView(true);
        }
    }

    private void OnScopeChanged(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            RefreshView(false);
        }
    }

    private void OnOpenEditorClick(object sender, EventArgs e)
    {
        OpenEditor();
    }

    private void OnExtraTextChanged(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            RefreshView(true);
        }
    }

    private void OnAmountTextChanged(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            // Typing an amount clears isAdvanced before the value options are rebuilt, so the
            // rebuilt options start from the non-advanced state.
            isAdvanced = false;
            RebuildValueOptions();
            RefreshView(true);
        }
    }

    private void OnDetailTextChanged(object sender, EventArgs e)
    {
        if (!isRefreshing)
        {
            // Marks unsaved changes before refreshing, so this edit is recorded even if
            // RefreshView fails.
            hasChanges = true;
            RefreshView(false);
        }
    }

    private int MeasureFilterWidth(string text)
    {
        // Text width in the level box font plus a fixed 26 pixels of extra width.
        return global::System.Windows.Forms.TextRenderer.MeasureText(text, levelBox.Font).Width + 26;
    }

    private void OnDataCellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        if (!isRefreshing && e.RowIndex >= 0)
        {
            ApplyCellEdit(e.RowIndex);
        }
    }

    /// <summary>
    /// Double buffering avoids flicker while the chart is drawn. ResizeRedraw repaints the whole
    /// panel on each resize, not only the newly exposed area.
    /// </summary>
    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            base.DoubleBuffered = true;
            base.ResizeRedraw = true;
        }
    }

    /// <summary>
    /// Holds shared delegates in static fields and the instance methods they point to. Predicates
    /// for row filters, grid error handlers and small number helpers are all taken from here.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        public static Func<ProviderOption, bool> UnassignedOnly;

        public static DataGridViewDataErrorEventHandler SuppressErrorA;

        public static DataGridViewDataErrorEventHandler SuppressErrorB;

        public static DataGridViewDataErrorEventHandler SuppressErrorC;

        public static Func<string, double?> ParseNumberFunc;

        public static Func<double?, bool> HasNoValueFunc;

        public static Func<double?, double> NumericValueFunc;

        public static Func<KeyValuePair<string, double>, string> FormatPairFunc;

        public static Func<double, double> RoundValueFunc;

        public static Func<double, double> RoundValueTwoFunc;

        public static Func<double, double> RoundValueThreeFunc;

        public static Func<SectorConfig, bool> HasRecordKeyFunc;

        public static Func<SeriesConfig, bool> HasDetailTextFunc;

        public static Func<SeriesConfig, bool> IsDefaultedRowFunc;

        public static Func<SeriesConfig, string> LabelOfFunc;

        public static Func<Panel2, bool> IsFlagClearFunc;

        public static Func<UnitCatalog, bool> HasNoteFunc;

        public static Func<SeriesConfig, bool> IsDefaultedRowTwoFunc;

        public static Func<SeriesConfig, bool> IsActiveRowFunc;

        public static Func<SeriesConfig, bool> IsDefaultedRowThreeFunc;

        public static Func<SeriesConfig, string> TitleOfFunc;

        public static Func<SeriesConfig, bool> ShowAllRowFunc;

        public static Func<SeriesConfig, bool> ShowSelectedRowFunc;

        public static DataGridViewDataErrorEventHandler SuppressErrorD;

        public static Func<SeriesConfig, bool> IsEnabledRowFunc;

        public static Func<SectorConfig, bool> IsKeyedRecordFunc;

        public static Func<ColumnFormula, string> CandidateNameFunc;

        public static Func<ColumnFormula, string> CandidateDescriptionFunc;

        public static readonly DelegateCache Instance = new DelegateCache();

        public DelegateCache()
        {
        }

        /// <summary>
        /// An option counts as unassigned when it has no Location.
        /// </summary>
        internal bool IsUnassigned(ProviderOption option)
        {
            return option.Location == null;
        }

        internal void SuppressDataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Setting ThrowException to false stops the grid from rethrowing the data error. A bad
            // cell value is then ignored instead of raising an exception.
            e.ThrowException = false;
        }

        internal void SuppressDataErrorTwo(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        internal void SuppressDataErrorThree(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        internal double? ParseNumber(string text)
        {
            // The text is trimmed before parsing, so surrounding spaces do not affect the result.
            // The text must not be null.
            return ResponseParser.ToNumber(text.Trim());
        }

        internal bool HasNoValue(double? value)
        {
            return !value.HasValue;
        }

        internal double NumericValueOf(double? value)
        {
            // The argument must have a value, because reading Value on an empty nullable throws.
            return value.Value;
        }

        internal string FormatPair(KeyValuePair<string, double> pair)
        {
            // Formats one pair as key, a resource separator, then the value formatted by
            // MainForm.FormatNumber.
            return pair.Key + Resources.Strings.kC() + MainForm.FormatNumber(pair.Value);
        }

        internal double RoundValue(double value)
        {
            // Rounds to three decimals, for example 1.23456 becomes 1.235.
            return Math.Round(value, 3);
        }

        internal double RoundValueTwo(double value)
        {
            return Math.Round(value, 3);
        }

        internal double RoundValueThree(double value)
        {
            return Math.Round(value, 3);
        }

        internal bool HasRecordKey(SectorConfig config)
        {
            return config.Style != null;
        }

        internal bool HasDetailText(SeriesConfig row)
        {
            return row.Appearance != null;
        }

        internal bool IsDefaultedRow(SeriesConfig row)
        {
            // True only for a shown row whose pattern equals the resource string and whose
            // MinLimit is not positive. Example: MinLimit 0 gives true, 2.5 gives false, and NaN
            // also gives true because NaN > 0 is false.
            if (row.IsShown && row.Pattern == Resources.Strings.zZ())
            {
                return !(row.MinLimit > 0.0);
            }
            return false;
        }

        internal string LabelOf(SeriesConfig row)
        {
            return row.Title;
        }

        internal bool IsFlagClear(Panel2 panel)
        {
            // True only when the panel is neither locked nor void.
            if (!panel.IsLocked)
            {
                return !panel.IsVoid;
            }
            return false;
        }

        internal bool HasNote(UnitCatalog unit)
        {
            // A unit counts as having a note if any of its three text fields has non-blank content
            // or it is linear.
            return !string.IsNullOrWhiteSpace(unit.LongName) || !string.IsNullOrWhiteSpace(unit.DefaultUnit) || unit.IsLinear || !string.IsNullOrWhiteSpace(unit.Category);
        }

        internal bool IsDefaultedRowTwo(SeriesConfig row)
        {
            if (row.IsShown && row.Pattern == Resources.Strings.zZ())
            {
                return !(row.MinLimit > 0.0);
            }
            return false;
        }

        internal bool IsActiveRow(SeriesConfig row)
        {
            return row.IsShown;
        }

        internal bool IsDefaultedRowThree(SeriesConfig row)
        {
            if (row.IsShown && row.Pattern == Resources.Strings.zZ())
            {
                return !(row.MinLimit > 0.0);
            }
            return false;
        }

        internal string TitleOf(SeriesConfig row)
        {
            return row.Title;
        }

        internal bool ShowAllRow(SeriesConfig row)
        {
            // Matches every row. Callers use it where every row must be included.
            return true;
        }

        internal bool ShowSelectedRow(SeriesConfig row)
        {
            return true;
        }

        internal void SuppressDataErrorFour(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        internal bool IsEnabledRow(SeriesConfig row)
        {
            return row.IsShown;
        }

        internal bool IsKeyedRecord(SectorConfig config)
        {
            // Compares Remarks with a resource string using ordinal string equality.
            return config.Remarks == Resources.Strings.Bpk();
        }

        internal string CandidateName(ColumnFormula formula)
        {
            return formula.Id;
        }

        internal string CandidateDescription(ColumnFormula formula)
        {
            return formula.Template;
        }
    }

    /// <summary>
    /// Builds a text and, in parallel, a list of tagged ranges within it. Both fields must be
    /// assigned before AddSegment is called, because the constructor leaves them null.
    /// </summary>
    private sealed class SegmentBuilder
    {
        public List<Tuple<int, int, string>> segments;
        public System.Text.StringBuilder text;

        public SegmentBuilder()
        {
        }

        internal void AddSegment(string value, string tag)
        {
            // The start offset is taken before appending, so it points at the new segment.
            // Example: with "ab" already present, adding "cde" records (2, 3, tag) and leaves
            // "abcde".
            segments.Add(Tuple.Create(text.Length, value.Length, tag));
            text.Append(value);
        }
    }

    private sealed class AllowedNameFilter
    {
        public List<string> allowedNames;

        public AllowedNameFilter()
        {
        }

        internal bool MatchesAllowedName(SeriesConfig row)
        {
            // List.Contains compares titles one by one with default string equality, so the match
            // is case-sensitive.
            return this.allowedNames.Contains(row.Title);
        }
    }

    private sealed class NameSetFilter
    {
        public HashSet<string> nameSet;

        public Func<SeriesConfig, bool> fallbackFilter;

        public NameSetFilter()
        {
        }

        internal bool MatchesNameSet(SeriesConfig row)
        {
            // The match follows the comparer that nameSet was created with.
            return this.nameSet.Contains(row.Title);
        }
    }

    private sealed class KeyedRecordMatcher
    {
        public SectorConfig reference;

        public KeyedRecordMatcher()
        {
        }

        internal bool MatchesReference(SectorConfig config)
        {
            // reference must be set before this predicate is used, otherwise reading its Key
            // throws.
            return config.Key == this.reference.Key;
        }
    }

    private sealed class ExpectedNameMatcher
    {
        public SeriesConfig expected;

        public ExpectedNameMatcher()
        {
        }

        internal bool MatchesExpectedName(SeriesConfig row)
        {
            return row.Title == this.expected.Title;
        }
    }

    private sealed class LoadContext
    {
        /// <summary>
        /// Inputs for one quote request, gathered on the UI thread so Execute can run without
        /// touching the form.
        /// </summary>
        public ComponentType scenario;

        public string query;

        public EvaluationContext snapshot;

        public ProviderOption option;

        public string modelName;

        /// <summary>
        /// Passed through to RequestQuote, so cancelling it, as OnFormClosing does with the sources
        /// it owns, can stop a running request.
        /// </summary>
        public CancellationToken cancel;

        public string summary;

        public string error;

        public LoadContext()
        {
        }

        internal List<ValueRecord> Execute()
        {
            // summary and error are filled through out parameters, so callers read them
            // from this object after Execute returns. option must be set.
            return QuoteMatcher.RequestQuote(this.scenario, this.snapshot, this.query, this.option.Provider, this.modelName, this.option.ApiKey, this.option.BaseUrl, this.cancel, out this.summary, out this.error, null);
        }
    }

    private sealed class SplitterLayouter
    {
        public SplitContainer splitter;

        public MainForm owner;

        public SplitterLayouter()
        {
        }

        internal void ApplySplitterLayout(object sender, EventArgs e)
        {
            try
            {
                // The left pane is widened to at least 370 pixels scaled by DPI, but never
                // narrowed. At 144 DPI the minimum becomes 555. A distance the container rejects
                // is ignored.
                this.splitter.SplitterDistance = Math.Max(this.splitter.SplitterDistance, (int)Math.Round(370.0 * (double)Hydraulics.UiHelpers.DeviceDpi(this.owner) / 96.0));
            }
            catch
            {
            }
            // A separate try block means a failure in the first adjustment does not skip this one.
            try
            {
                // Aims to leave about 270 DPI-scaled pixels for the right pane, but keeps the left
                // side at no less than min(300, half the width). Example at 96 DPI: width 1000
                // gives max(300, 730) = 730, and width 400 gives max(200, 130) = 200.
                this.owner.mainSplit.SplitterDistance = Math.Max(Math.Min(300, this.owner.mainSplit.Width / 2), this.owner.mainSplit.Width - (int)Math.Round(270.0 * (double)Hydraulics.UiHelpers.DeviceDpi(this.owner) / 96.0));
            }
            catch
            {
            }
        }
    }

    private sealed class ActionHandlers
    {
        public MainForm owner;

        public FlowLayoutPanel panel;

        public ActionHandlers()
        {
        }

        internal async void OnEnterKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress stops Enter from reaching the control as a character before the
                // save starts.
                e.SuppressKeyPress = true;
                await this.owner.RunSaveAsync();
            }
        }

        internal async void OnSaveRequested(object sender, EventArgs e)
        {
            await this.owner.RunSaveAsync();
        }

        internal void OnShowInactive(object sender, EventArgs e)
        {
            this.owner.ImportText(false);
        }

        internal void OnShowActive(object sender, EventArgs e)
        {
            this.owner.ImportText(true);
        }

        internal void OnCopyClick(object sender, EventArgs e)
        {
            // Nothing is copied without settings. If the clipboard or serialization fails, the
            // exception is ignored and the status text is left unchanged.
            if (this.owner.CurrentSettings() != null)
            {
                try
                {
                    Clipboard.SetText(RequestSerializer.SerializeToString(this.owner.ReadInputs()));
                    this.owner.statusLabel2.Text = Resources.Strings.cNt();
                }
                catch
                {
                }
            }
        }

        internal void OnPanelQuery(object sender, EventArgs e)
        {
            this.owner.BuildOptions(this.panel);
        }
    }

    private sealed partial class LayoutContext
    {
        public MainForm Owner;
        public TableLayoutPanel LayoutTable;
        public FlowLayoutPanel FlowPanel;

        public EventHandler handler;

        public LayoutContext()
        {
        }

        internal void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The default name is copied into the file name box only when settings exist and the
            // name is not blank, so an existing entry is never overwritten with empty text.
            if (this.Owner.CurrentSettings() != null && !string.IsNullOrWhiteSpace(this.Owner.CurrentSettings().DefaultName))
            {
                this.Owner.fileNameBox.Text = this.Owner.CurrentSettings().DefaultName;
            }
        }

        internal void OnLinkRefresh(object sender, EventArgs e)
        {
            this.Owner.UpdateButtons();
        }
    }
}
