/*
 * Drives the form's evaluation panel. Picking a component type rebuilds the dependent input
 * controls. The parsed inputs become an evaluation object held in the field current, and that
 * object is evaluated into chart settings that are shown along with an editable grid of its
 * variables. RefreshView is the central step: it validates the amount and unit inputs, rebuilds
 * current only when its identifying inputs changed or a rebuild is forced, applies a size
 * override, then calls UpdateResults. The isRefreshing, isUpdating and suppressEvents flags are
 * raised while code changes controls; methods that can run nested inside another such block save
 * and restore the prior value instead of clearing it. ApplySavedState and ApplyRecord replay a
 * stored layer into the controls and end with a forced refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Catalog;
using Geometry;
using Strings = Resources.Strings;

namespace Charting
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Repopulates every type-dependent control from GetSelectedCategory, or empties and hides
        /// them when no type is selected. isRefreshing is set for the whole rebuild and cleared in
        /// finally, so it is false again even if a step throws; unlike RebuildValueOptions it does
        /// not restore an earlier value.
        /// </summary>
        private void RebuildControls()
        {
            isRefreshing = true;
            try
            {
                ComponentType type = GetSelectedCategory();
                // All three lists are cleared before filling so that formatKeys and formatCombo
                // can never get out of step.
                categoryBox2.Items.Clear();
                formatCombo.Items.Clear();
                formatKeys.Clear();
                if (type != null)
                {
                    categoryBox2.Items.AddRange(type.EmptyOptions);
                    foreach (string key in type.DefaultKeys)
                    {
                        // The keys and display names are filled in the same order, so combo index
                        // i maps to formatKeys[i]. GetSelectedKey depends on this.
                        formatKeys.Add(key);
                        formatCombo.Items.Add(type.GetDisplayName(key));
                    }
                }
                // The empty-options box and its caption appear only when the type supplies
                // options, and the first option is then preselected.
                categoryBox2.Visible = categoryBox2.Items.Count > 0;
                if (categoryBox2.Items.Count > 0)
                    categoryBox2.SelectedIndex = 0;
                extraCaption.Text = type != null ? type.Category : Strings.q();
                extraCaption.Visible = categoryBox2.Visible;
                // With a single key the combo is hidden but still gets index 0, so GetSelectedKey
                // returns that key rather than the fallback value.
                formatCombo.Visible = formatCombo.Items.Count > 1;
                if (formatCombo.Items.Count > 0)
                    formatCombo.SelectedIndex = 0;
                RefreshSourceBox(SelectedSourceName());
                buttonRow.Visible = type != null;
                // The hint text takes one of two suffixes depending on type.IsEnabled, which
                // RefreshView also uses to decide whether a unit amount is mandatory.
                extraLabel.Text = type != null && type.Hint.Length > 0
                    ? type.Hint + (type.IsEnabled ? Strings.q() : Strings.BqL())
                    : Strings.q();
                bool hasHint = type != null && type.Hint.Length > 0;
                extraBox.Visible = hasHint;
                extraLabel.Visible = hasHint;
                // Clearing the unit amount here means a value typed for the previous type never
                // carries over to the new one.
                extraBox.Text = Strings.q();
                amountBox.Enabled = type != null;
                // Runs after the format combo is filled because the level values depend on
                // GetSelectedKey and the parsed amount.
                RebuildValueOptions();

                // A type with no reading leaves the detail combo empty and hides its panel, unit
                // label and note caption.
                Reading reading = ShapeBuilder2.FindByKey(type);
                detailCombo.Items.Clear();
                // Resetting hasChanges means the magnitude written below is not taken as a user
                // edit; RefreshView applies the size text only when hasChanges or force is set.
                hasChanges = false;
                if (reading != null)
                {
                    foreach (double sample in reading.Samples)
                        detailCombo.Items.Add(sample.ToString(Strings.Kq(), invariantCulture));
                    detailCombo.Text = reading.Magnitude.ToString(Strings.Kq(), invariantCulture);
                    folderLabel.Text = reading.Unit;
                }
                else
                {
                    detailCombo.Text = Strings.q();
                }
                detailsPanel.Visible = folderLabel.Visible = reading != null;
                noteCaption.Text = reading == null
                    ? Strings.q()
                    : (reading.Label == Strings.aaC() ? Strings.BqM() : Strings.Bql()) + Strings.Bqm();
                noteCaption.Visible = reading != null;
                // Called last so that its filter-driven visibility overrides the visibility set
                // above for the amount, hint and level controls.
                UpdateAdvancedVisibility();
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>
        /// Maps the combo index to the parallel formatKeys list. Index -1 (nothing selected) or any
        /// index past the list returns Strings.yx(), which UpdateAdvancedVisibility and RefreshView
        /// treat as "no key".
        /// </summary>
        private string GetSelectedKey()
        {
            if (formatCombo.SelectedIndex < 0 || formatCombo.SelectedIndex >= formatKeys.Count)
                return Strings.yx();
            return formatKeys[formatCombo.SelectedIndex];
        }

        /// <summary>
        /// Refills levelBox from type.GetValues for the current key and amount; an invalid amount
        /// is passed as 0 through GetValueOrDefault. isRefreshing is saved and restored because
        /// this runs inside RebuildControls and ApplyRecord, which already hold it.
        /// </summary>
        private void RebuildValueOptions()
        {
            bool wasRefreshing = isRefreshing;
            isRefreshing = true;
            try
            {
                ComponentType type = GetSelectedCategory();
                string previous = levelBox.SelectedItem as string;
                levelBox.Items.Clear();
                if (type != null)
                    levelBox.Items.AddRange(type.GetValues(GetSelectedKey(), ParseAmount().GetValueOrDefault()));
                levelBox.Visible = levelBox.Items.Count > 0;
                // The width is the widest measured item but never below 70; DefaultIfEmpty(0)
                // keeps Max from throwing on an empty list. Items measuring 45 and 88 give 88, and
                // no items give 70.
                levelBox.Width = Math.Max(70, levelBox.Items.Cast<string>().Select(MeasureFilterWidth).DefaultIfEmpty(0).Max());
                // The earlier selection is kept if it is still offered; otherwise the first value
                // is chosen.
                if (levelBox.Items.Count > 0)
                    levelBox.SelectedItem = previous != null && levelBox.Items.Contains(previous) ? previous : levelBox.Items[0];
            }
            finally
            {
                isRefreshing = wasRefreshing;
            }
        }

        /// <summary>
        /// Accepts only values in (0, 2000]. "0", "-5", "2500" and unparsable text all yield null,
        /// and RefreshView reports null as a missing value when the type needs one.
        /// </summary>
        private double? ParseUnitAmount()
        {
            double? value = ResponseParser.ToNumber(extraBox.Text.Trim());
            if (value.HasValue && value.Value > 0 && value.Value <= 2000)
                return value;
            return null;
        }

        /// <summary>
        /// Drops the current evaluation and clears the definition, grids and heading while
        /// suppressEvents is held. FillDataGrid then finds current null, so it only empties the
        /// history grid.
        /// </summary>
        private void ClearResults()
        {
            current = null;
            includeFlag = false;
            suppressEvents = true;
            try
            {
                SetDefinition(null);
                primaryGrid.Rows.Clear();
                secondaryGrid.Rows.Clear();
                tertiaryGrid.Rows.Clear();
                headingLink.Text = Strings.q();
            }
            finally
            {
                suppressEvents = false;
            }
            FillDataGrid();
            RefreshMessages();
        }

        /// <summary>
        /// Builds the history tab: an autosized caption above dataGrid, which gets three columns
        /// (read-only template, editable value, read-only message). FillDataGrid and ApplyCellEdit
        /// find cells through these column names. Each call adds three more columns and another
        /// CellValueChanged handler, so it is meant to run once for the grid.
        /// </summary>
        private TabPage BuildHistoryTab()
        {
            var page = new TabPage(Strings.BqN())
            {
                Padding = new Padding(2),
            };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 };
            // The first row fits the caption and the second row gives the grid all remaining
            // height.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(260, 0),
                ForeColor = Color.DimGray,
                Text = Strings.Bqn(),
            }, 0, 0);

            dataGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = Strings.akK(),
                HeaderText = Strings.BqO(),
                Width = 150,
                ReadOnly = true,
            });
            dataGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = Strings.BPO(),
                HeaderText = Strings.ly(),
                Width = 60,
            });
            dataGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = Strings.BPV(),
                HeaderText = Strings.De(),
                Width = 150,
                ReadOnly = true,
            });
            dataGrid.CellValueChanged += OnDataCellValueChanged;
            dataGrid.DataError += DelegateCache.Instance.SuppressDataErrorFour;

            layout.Controls.Add(dataGrid, 0, 1);
            page.Controls.Add(layout);
            return page;
        }

        /// <summary>
        /// Lists one row per formula that type.GetApplicable returns for current. Each row holds
        /// the formula's template, its current value and its message, and the formula is kept in
        /// the row Tag for ApplyCellEdit. The formula tracked by the reading is skipped because the
        /// detail combo already edits that value.
        /// </summary>
        private void FillDataGrid()
        {
            isRefreshing = true;
            try
            {
                dataGrid.Rows.Clear();
                ComponentType type = GetSelectedCategory();
                // This return still passes through finally, and the rows are already cleared, so
                // the grid is left empty with isRefreshing reset.
                if (type == null || current == null)
                    return;

                Reading reading = ShapeBuilder2.FindByKey(type);
                foreach (ColumnFormula formula in type.GetApplicable(current))
                {
                    if (reading != null && formula.Id == reading.Label)
                        continue;

                    string message;
                    // A formula without a message leaves message null. It is shown as Strings.q(),
                    // but the error check below still compares the null.
                    current.Messages.TryGetValue(formula.Id, out message);
                    int index = dataGrid.Rows.Add(formula.Template,
                        current.GetVariable(formula.Id).ToString(Strings.Kq(), invariantCulture),
                        message ?? Strings.q());
                    dataGrid.Rows[index].Tag = formula;
                    // Rows whose message equals Strings.Bqo() are drawn in red and get a fixed
                    // tooltip; every other row shows its own message as the tooltip.
                    bool isError = message == Strings.Bqo();
                    dataGrid.Rows[index].DefaultCellStyle.ForeColor = isError ? Color.FromArgb(170, 40, 30) : Color.Black;
                    dataGrid.Rows[index].Cells[Strings.BPV()].ToolTipText = isError ? Strings.BqP() : message;
                }
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>
        /// Writes a value edited in the grid back into current. Text that is not numeric, an
        /// absolute value above 50000, or a value of zero or below on a formula that is not
        /// IsRequired is rejected. For example, 0 on an optional formula is refused, -3 on a
        /// required one is accepted, and 60000 is refused.
        /// </summary>
        private void ApplyCellEdit(int rowIndex)
        {
            DataGridViewRow row = dataGrid.Rows[rowIndex];
            var formula = row.Tag as ColumnFormula;
            if (formula == null || current == null)
                return;

            double? value = ResponseParser.ToNumber(Convert.ToString(row.Cells[Strings.BPO()].Value));
            if (!value.HasValue || (value.Value <= 0 && !formula.IsRequired) || Math.Abs(value.Value) > 50000)
            {
                statusLabel2.Text = Strings.Bqp() + formula.Template + Strings.up();
                // On rejection the grid is refilled from current, which puts the previous value
                // back in the cell.
                FillDataGrid();
                return;
            }

            current.Variables[formula.Id] = value.Value;
            // The message is set to Strings.Bmx() before re-evaluating, and UpdateResults passes a
            // summary naming the edited formula and value.
            current.Messages[formula.Id] = Strings.Bmx();
            UpdateResults(Strings.BqQ() + formula.Template + Strings.amt()
                + value.Value.ToString(Strings.Kq(), invariantCulture) + Strings.Bqq());
        }

        /// <summary>
        /// Uses the same (0, 2000] range as ParseUnitAmount, so the comparison of unit amount to
        /// amount in RefreshView works on values from one range.
        /// </summary>
        private double? ParseAmount()
        {
            double? value = ResponseParser.ToNumber(amountBox.Text.Trim());
            if (value.HasValue && value.Value > 0 && value.Value <= 2000)
                return value;
            return null;
        }

        private double? ParseSizeText()
        {
            // One substring is replaced before parsing. Values are accepted up to 1e7, and zero or
            // negative values give null.
            double? value = ResponseParser.ToNumber(detailCombo.Text.Trim().Replace(Strings.LY(), Strings.F()));
            if (value.HasValue && value.Value > 0 && value.Value <= 1e7)
                return value;
            return null;
        }

        /// <summary>
        /// Asks type.Filter, when present, about the current type, key and selected option. A true
        /// answer hides the amount, hint, extra and level inputs and removes the issues tab; false
        /// shows them and restores the tab. The result is returned so RefreshView can supply a
        /// default amount for filtered types.
        /// </summary>
        private bool UpdateAdvancedVisibility()
        {
            ComponentType type = GetSelectedCategory();
            string key = GetSelectedKey();
            bool filtered = type != null && type.Filter != null && type.Filter(new EvaluationContext
            {
                Name = type.Identifier,
                Source = key == Strings.yx() ? Strings.q() : key,
                Code = categoryBox2.SelectedItem as string ?? Strings.q(),
            });
            hintLabel2.Visible = amountBox.Visible = !filtered;
            bool showExtra = !filtered && type != null && type.Hint.Length > 0;
            extraLabel.Visible = extraBox.Visible = showExtra;
            levelBox.Visible = !filtered && levelBox.Items.Count > 0;

            if (issuesTab != null)
            {
                bool shown = IsAdvancedTabShown();
                // A page that is no longer in TabPages but is still parented to tabs is also
                // detached from the control collection.
                if (!shown && issuesTab.Parent == tabs)
                    tabs.Controls.Remove(issuesTab);
                if (filtered && shown)
                {
                    tabs.TabPages.Remove(issuesTab);
                }
                else if (!filtered && !shown)
                {
                    // Reading Handle creates the native tab control first, since TabPages.Insert
                    // on a TabControl without a handle is known to have no effect.
                    if (!tabs.IsHandleCreated)
                        _ = tabs.Handle;
                    // The tab goes directly after basicTab; if basicTab is absent, IndexOf returns
                    // -1 and the tab is inserted at position 0.
                    tabs.TabPages.Insert(Math.Max(0, tabs.TabPages.IndexOf(basicTab) + 1), issuesTab);
                }
            }
            return filtered;
        }

        private bool IsAdvancedTabShown()
        {
            return issuesTab != null && tabs != null && tabs.TabPages.Contains(issuesTab);
        }

        /// <summary>
        /// Copies the reading's variable from current into the detail combo when it is positive and
        /// differs from the text shown. The !(x &gt; 0) test also rejects NaN. The write happens
        /// under a saved-and-restored isRefreshing.
        /// </summary>
        private void SyncAmountText()
        {
            Reading reading = ShapeBuilder2.FindByKey(GetSelectedCategory());
            if (reading == null || current == null || !(current.GetVariable(reading.Label) > 0))
                return;

            string text = current.GetVariable(reading.Label).ToString(Strings.Kq(), invariantCulture);
            if (detailCombo.Text == text)
                return;

            bool wasRefreshing = isRefreshing;
            isRefreshing = true;
            try
            {
                detailCombo.Text = text;
            }
            finally
            {
                isRefreshing = wasRefreshing;
            }
        }

        /// <summary>
        /// Validates inputs and brings current and the display up to date; force makes it rebuild
        /// the evaluation even when nothing identifying has changed. Each failed check clears the
        /// results and writes a red error, in this order: missing amount, missing unit amount for
        /// an enabled type, unit amount not below the amount.
        /// </summary>
        private void RefreshView(bool force)
        {
            ComponentType type = GetSelectedCategory();
            optionsPanel.Visible = type != null && type.Identifier == Strings.BqR();
            // With no type selected, the error text is cleared only when the selected source has
            // matching children; results and status are always cleared.
            if (type == null)
            {
                UpdateAdvancedVisibility();
                if (GetSelectedSource()?.GetMatchingChildren().Count > 0)
                    errorLabel.Text = Strings.q();
                ClearResults();
                statusLabel2.Text = Strings.q();
                return;
            }

            // For a filtered type a missing or invalid amount falls back to 100; for any other
            // type it stays null and triggers the error below.
            double? amount = UpdateAdvancedVisibility() ? ParseAmount().GetValueOrDefault(100) : ParseAmount();
            if (!amount.HasValue)
            {
                ClearResults();
                errorLabel.Text = Strings.Bqr() + type.Title.ToLowerInvariant() + Strings.F();
                errorLabel.ForeColor = Color.FromArgb(170, 40, 30);
                return;
            }

            double? unitAmount = ParseUnitAmount();
            if (type.IsEnabled && !unitAmount.HasValue)
            {
                ClearResults();
                errorLabel.Text = Strings.BqS() + type.Hint + Strings.Bqs() + type.Title.ToLowerInvariant() + Strings.F();
                errorLabel.ForeColor = Color.FromArgb(170, 40, 30);
                return;
            }
            // The unit amount must be strictly below the amount: amount 100 with unit 120 or unit
            // 100 is rejected, and unit 80 passes.
            if (type.Hint.Length > 0 && unitAmount.HasValue && type.IsEnabled && unitAmount.Value >= amount.Value)
            {
                ClearResults();
                errorLabel.Text = Strings.BqT() + type.Hint + Strings.Bqt();
                errorLabel.ForeColor = Color.FromArgb(170, 40, 30);
                return;
            }

            // For this type the selected option follows a band computed from key, amount and unit
            // amount. The filter string records the last inputs used. When ApplyRecord has locked
            // the category, the first new filter is only recorded and the lock released, so the
            // restored option survives that refresh. Later changes select BandLabel's result when
            // the box offers it.
            if (type.Identifier == Strings.BqU() && unitAmount.HasValue)
            {
                string filter = GetSelectedKey() + Strings.RT()
                    + amount.Value.ToString(CultureInfo.InvariantCulture) + Strings.wn()
                    + unitAmount.Value.ToString(CultureInfo.InvariantCulture);
                if (filter != lastFilter && categoryLocked)
                {
                    lastFilter = filter;
                    categoryLocked = false;
                }
                else if (filter != lastFilter)
                {
                    lastFilter = filter;
                    string label = ShapeBuilder2.BandLabel(GetSelectedKey(), amount.Value, unitAmount.Value);
                    if (label != null && categoryBox2.Items.Contains(label) && !object.Equals(categoryBox2.SelectedItem, label))
                    {
                        bool wasRefreshing = isRefreshing;
                        isRefreshing = true;
                        try
                        {
                            categoryBox2.SelectedItem = label;
                        }
                        finally
                        {
                            isRefreshing = wasRefreshing;
                        }
                    }
                }
            }
            else if (type.Identifier != Strings.BqU())
            {
                // Other types forget the last filter and lock, so returning to the banded type
                // recomputes its band.
                lastFilter = null;
                categoryLocked = false;
            }

            string category = categoryBox2.SelectedItem as string;
            string level = levelBox.SelectedItem as string;
            string key = GetSelectedKey();
            double unit = unitAmount.GetValueOrDefault();
            // current is rebuilt when forced, absent, for another type, when the amount or unit
            // differs by more than 1e-9, or when its source differs from the key. An empty source
            // is compared as the fallback key, matching what GetSelectedKey returns with nothing
            // selected.
            if (force || current == null || current.Name != type.Identifier
                || Math.Abs(current.Value - amount.Value) > 1e-9
                || Math.Abs(current.Weight - unit) > 1e-9
                || (current.Source.Length > 0 ? current.Source : Strings.yx()) != key)
            {
                // Layers are carried over from the old evaluation, or from cachedItems if none
                // existed, when the new one comes back with none.
                List<UnitCatalog> layers = current?.Layers ?? cachedItems;
                current = ShapeBuilder2.CreateEvaluationWithBonus(type, amount.Value, category, level, key, unit);
                if (current.Layers.Count == 0 && layers != null)
                    current.Layers = layers;
            }
            if (type.Identifier == Strings.BqR())
                SaveLevelFlags();

            // These fields are set on every refresh, even when current was reused, so option,
            // level, advanced state and source name always match the controls.
            current.Code = category ?? Strings.q();
            current.Type = level ?? Strings.q();
            current.IsSet = !isAdvanced;
            current.Notes = SelectedSourceName();

            Reading reading = ShapeBuilder2.FindByKey(type);
            double? size = ParseSizeText();
            // The size text overrides the reading's variable only after a user change or on a
            // forced refresh. It is applied when the value differs, or when a change was made and
            // the variable's message is the error marker.
            if (reading != null && size.HasValue && (hasChanges || force))
            {
                string message;
                if (Math.Abs(current.GetVariable(reading.Label) - size.Value) > 1e-9
                    || hasChanges && current.Messages.TryGetValue(reading.Label, out message) && message == Strings.Bqo())
                {
                    ShapeBuilder2.ApplyFlow(current, size.Value, hasChanges);
                }
            }
            UpdateResults(null);
        }

        /// <summary>
        /// Evaluates current.Clone() into chart settings and shows them. If evaluation throws, only
        /// the status label shows the exception message and the previous display stays.
        /// </summary>
        private void UpdateResults(string message)
        {
            if (current == null)
                return;

            ChartSettings chart;
            try
            {
                chart = ShapeBuilder2.Evaluate(current.Clone());
            }
            catch (Exception ex)
            {
                statusLabel2.Text = Strings.Bqu() + ex.Message;
                return;
            }

            // When both the displayed and new settings have options and agree on the Strings.agB()
            // entry, sector and series state and items are carried from the displayed chart into
            // the new one; otherwise changedKeys is reset.
            if (CurrentSettings()?.Options != null && chart.Options != null
                && object.Equals(ReadStringValue(CurrentSettings(), Strings.agB()), ReadStringValue(chart, Strings.agB())))
            {
                MergeStateEntries(CurrentSettings(), chart, changedKeys);
                QueryHelpers.MergeItems(CurrentSettings(), chart);
            }
            else
            {
                changedKeys.Clear();
            }

            bool hasErrors = current.HasErrors;
            includeFlag = false;
            errorLabel.ForeColor = hasErrors ? Color.FromArgb(170, 40, 30) : Color.FromArgb(30, 110, 50);
            errorLabel.Text = (hasErrors ? Strings.Bqv() : Strings.BqV()) + (isAdvanced ? Strings.BqW() : Strings.q());

            // A caller-supplied message replaces the summary built from the default name, sector
            // count and enabled series count.
            string summary = message ?? chart.DefaultName + Strings.Bqw() + chart.Sectors.Count.ToString()
                + Strings.BqX() + chart.Series.Count(DelegateCache.Instance.IsEnabledRow).ToString()
                + Strings.Bqx() + (hasErrors ? Strings.BqY() : Strings.q());
            ShowDefinition(chart, summary);

            // The heading link is updated only while no file name is entered.
            if (fileNameBox.Text.Trim().Length == 0)
                headingLink.Text = Strings.Bqy() + chart.DefaultName + Strings.BPY();

            // After showing the chart, the detail text, history grid and level controls are
            // resynced from current.
            SyncAmountText();
            FillDataGrid();
            LoadLevelFlags();
        }

        /// <summary>
        /// Only for the Strings.BqR() type: stores the count box value as a variable marked with
        /// Strings.Bmx() and copies each checkbox into current.Flags under its key.
        /// </summary>
        private void SaveLevelFlags()
        {
            if (current == null || current.Name != Strings.BqR())
                return;

            current.Variables[Strings.BqZ()] = (double)countBox.Value;
            current.Messages[Strings.BqZ()] = Strings.Bmx();
            foreach (KeyValuePair<string, CheckBox> pair in checkBoxesByKey)
                current.Flags[pair.Key] = pair.Value.Checked;
        }

        /// <summary>
        /// Reverses SaveLevelFlags for the Strings.BqR() type. isUpdating is held so that
        /// OnLevelChanged ignores the control changes made here.
        /// </summary>
        private void LoadLevelFlags()
        {
            optionsPanel.Visible = GetSelectedCategory()?.Identifier == Strings.BqR();
            if (!optionsPanel.Visible || current == null || current.Name != Strings.BqR())
                return;

            isUpdating = true;
            try
            {
                countBox.Value = (decimal)ShapeBuilder2.ClampedLevel(current);
                foreach (KeyValuePair<string, CheckBox> pair in checkBoxesByKey)
                    pair.Value.Checked = ShapeBuilder2.HasFlag(current, pair.Key);
            }
            finally
            {
                isUpdating = false;
            }
        }

        /// <summary>
        /// Handles a change to the level controls: unless isUpdating is set or another type is
        /// active, it saves the controls into current and re-evaluates without rebuilding current.
        /// </summary>
        private void OnLevelChanged()
        {
            if (isUpdating || current == null || current.Name != Strings.BqR()
                || GetSelectedCategory()?.Identifier != Strings.BqR())
                return;

            SaveLevelFlags();
            // checkBoxesByKey must contain Strings.BqE(); the dictionary indexer throws
            // KeyNotFoundException otherwise.
            UpdateResults(Strings.Bqz() + ((int)countBox.Value).ToString()
                + (checkBoxesByKey[Strings.BqE()].Checked ? Strings.BRA() : Strings.q()) + Strings.BRa());
        }

        /// <summary>
        /// Pushes a stored level and flags into the controls, then runs OnLevelChanged once after
        /// isUpdating is cleared so one evaluation covers all changes. Keys with no matching
        /// checkbox are ignored.
        /// </summary>
        private void ApplyLevelFlags(double? level, Dictionary<string, bool> flags)
        {
            // && binds tighter than ||, so this returns when another type is active, or when there
            // is neither a level nor any flags.
            if (GetSelectedCategory()?.Identifier != Strings.BqR() || !level.HasValue && (flags == null || flags.Count == 0))
                return;

            isUpdating = true;
            try
            {
                // The level is rounded and clamped to 1..6. 7.4 gives 6 and 0.2 gives 1; 2.5 gives
                // 2 because Math.Round rounds halves to even by default.
                if (level.HasValue)
                    countBox.Value = (decimal)Math.Max(1, Math.Min(6, Math.Round(level.Value)));
                if (flags != null)
                {
                    foreach (KeyValuePair<string, bool> pair in flags)
                    {
                        CheckBox box;
                        if (checkBoxesByKey.TryGetValue(pair.Key, out box))
                            box.Checked = pair.Value;
                    }
                }
            }
            finally
            {
                isUpdating = false;
            }
            OnLevelChanged();
        }

        /// <summary>
        /// Returns the option's string form, or null when options are absent or lack the key;
        /// object.Equals then treats two missing entries as equal.
        /// </summary>
        private static object ReadStringValue(ChartSettings chart, string key)
        {
            object value;
            if (chart.Options == null || !chart.Options.TryGetValue(key, out value))
                return null;
            return Convert.ToString(value);
        }

        /// <summary>
        /// Carries display state from previous into next. Each keyed sector copies its IsOpen value
        /// to the matching sector in next, and each series accepted by the changed-name filter
        /// copies IsShown to its match. Entries with no match in next are left unchanged.
        /// </summary>
        internal static void MergeStateEntries(ChartSettings previous, ChartSettings next, HashSet<string> changed)
        {
            var nameFilter = new NameSetFilter { nameSet = changed };
            foreach (SectorConfig sector in previous.Sectors.Where(DelegateCache.Instance.IsKeyedRecord))
            {
                var matcher = new KeyedRecordMatcher { reference = sector };
                SectorConfig target = next.Sectors.FirstOrDefault(matcher.MatchesReference);
                if (target != null)
                    target.IsOpen = matcher.reference.IsOpen;
            }
            foreach (SeriesConfig series in previous.Series.Where(nameFilter.MatchesNameSet))
            {
                var matcher = new ExpectedNameMatcher { expected = series };
                SeriesConfig target = next.Series.FirstOrDefault(matcher.MatchesExpectedName);
                if (target != null)
                    target.IsShown = matcher.expected.IsShown;
            }
        }

        /// <summary>
        /// Restores a saved layer. With no layer given, it parses text into a new one, and returns
        /// without changes if parsing fails. The record is applied only when the layer has a name,
        /// and it is applied in non-advanced mode.
        /// </summary>
        private void ApplySavedState(Layer layer, string text)
        {
            if (layer == null)
            {
                ShapeBuilder2.LabelInfo info = ShapeBuilder2.Parse(text);
                if (info == null)
                    return;
                layer = new Layer
                {
                    Name = info.Name,
                    MinValue = info.MinScale,
                    Type = info.Code,
                    Grade = info.Title,
                    Standard = info.Category,
                    MaxValue = info.MaxScale,
                    Density = info.Opacity,
                    Flags = info.Visibility,
                };
            }

            if (!string.IsNullOrEmpty(layer.Name))
                ApplyRecord(layer.Name, layer.MinValue, layer.Type, layer.Grade, false, layer.Standard, layer.MaxValue);
            ApplyLevelFlags(layer.Density, layer.Flags);

            if (layer.Owners != null && layer.Owners.Count > 0)
            {
                // Without an evaluation the owner query is skipped and Strings.BRB() is added to
                // the aliases instead.
                if (current == null)
                {
                    layer.Aliases.Add(Strings.BRB());
                    return;
                }
                // Query results are appended to, not replacing, the layer's existing tags and
                // aliases.
                ItemGroup group = RunQuery(layer.Owners, layer.Notes ?? Strings.q(), false, Strings.BRb());
                layer.Tags.AddRange(group.Items);
                layer.Aliases.AddRange(group.Tags);
            }
        }

        /// <summary>
        /// Puts a stored record into the controls in two phases. First it selects the catalog node,
        /// fills the option box and sets the amount, then RebuildControls rebuilds the dependent
        /// controls. After that the stored option, format, level and extra value are selected where
        /// they are offered, and a forced RefreshView evaluates the result. An unknown name changes
        /// nothing.
        /// </summary>
        private void ApplyRecord(string name, double? amount, string category, string level, bool advanced, string format = null, double? extra = null)
        {
            ComponentType type = ShapeBuilder2.FindItemByName(name);
            if (type == null)
                return;

            isRefreshing = true;
            try
            {
                CatalogNode node = ProviderCatalog.FindByOption(type);
                if (node != null)
                    kindCombo.SelectedItem = node;
                FillCategoryBox(type);
                amountBox.Text = amount.HasValue ? amount.Value.ToString(Strings.KP(), invariantCulture) : Strings.q();
            }
            finally
            {
                isRefreshing = false;
            }

            RebuildControls();

            isRefreshing = true;
            try
            {
                if (category != null && categoryBox2.Items.Contains(category))
                {
                    categoryBox2.SelectedItem = category;
                    // Locking the option makes the next RefreshView keep it instead of selecting
                    // the computed band label.
                    categoryLocked = true;
                }
                // A format missing from formatKeys gives -1 and leaves the default format
                // selected.
                int formatIndex = format != null ? formatKeys.IndexOf(format) : -1;
                if (formatIndex >= 0)
                {
                    formatCombo.SelectedIndex = formatIndex;
                    // Level values depend on the selected key, so they are rebuilt before the
                    // stored level is looked up.
                    RebuildValueOptions();
                }
                if (level != null)
                    level = ShapeBuilder2.ResolveTagAlias(type, format, level);
                if (level != null && levelBox.Items.Contains(level))
                    levelBox.SelectedItem = level;
                // The extra value is restored only when it is positive and the type has a hint
                // field to show it in.
                if (extra.HasValue && extra.Value > 0 && type.Hint.Length > 0)
                    extraBox.Text = extra.Value.ToString(Strings.KP(), invariantCulture);
            }
            finally
            {
                isRefreshing = false;
            }

            isAdvanced = advanced;
            RefreshView(true);
        }
    }
}
