/*
 * Shows a dialog whose grid lets the user list typed items, each with a quantity, a size and a
 * yes/no flag, and prices every row through the store returned by PumpCalculator.GetStore. Edits
 * to the four input columns, row removals, the OK click and AddRow all run Recalculate.
 * Recalculate rebuilds the entries list from the grid rows, checks each row, calls LookupValue,
 * and writes unit value, row total and note into the read-only columns. Total, the totals label
 * and GetEntries all read that list, and a flag keeps Recalculate from re-entering while it writes
 * cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calculator;
using Strings = Resources.Strings;

namespace Hydraulics
{
    internal sealed class ScoreForm : Form
    {
        /// <summary>
        /// Returns the list built by the latest Recalculate. Each run swaps in a new list and
        /// leaves the old one as it was, so a caller should read this after the dialog closes
        /// rather than keep an earlier reference.
        /// </summary>
        public List<DataItem>? GetEntries() { return entries; }
        private void SetEntries(List<DataItem> value) { entries = value; }
        private readonly DataGridView grid;
        private readonly Label totalsLabel;
        private readonly Label introLabel;
        /// <summary>
        /// Pairs each internal type key with its display label. The type column shows only the
        /// labels, and Recalculate maps a chosen label back to its key.
        /// </summary>
        private readonly IList<(string TipoKey, string Label)> typeOptions;
        /// <summary>
        /// Holds one DataItem per grid row that passed validation and got a base value. Rows with
        /// errors are left out, so they add nothing to any total.
        /// </summary>
        private List<DataItem>? entries = new();
        /// <summary>
        /// Set while Recalculate runs so that events raised by its own cell writes cannot start a
        /// nested pass.
        /// </summary>
        private bool isUpdating;
        /// <summary>
        /// Sums ScaledValue over the current entries, giving the same figure the totals label shows
        /// first.
        /// </summary>
        public double Total() { return this.GetEntries().Sum(item => item.ScaledValue()); }
        /// <summary>
        /// context is appended to the window title, and initialPipes pre-fills rows. defaultIdMm
        /// and defaultIsV seed the size and flag of each row the user adds through the grid's
        /// new-row line.
        /// </summary>
        public ScoreForm(
          string context,
          IEnumerable<DataItem>? initialPipes,
          double defaultIdMm,
          bool defaultIsV)
        {
            typeOptions = ReportBuilder.TermLabelPairs;
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font(Strings.FontName(), 9f);
            this.Text = Strings.WindowTitlePrefix() + context;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.BackColor = MainForm.BackgroundColor;
            this.ClientSize = new Size(900, 470);
            TableLayoutPanel newLayout = new TableLayoutPanel();
            newLayout.Dock = DockStyle.Fill;
            newLayout.ColumnCount = 1;
            // The four rows are the intro text, the grid filling the spare height, the totals
            // label, and a 46-pixel button bar.
            newLayout.RowCount = 4;
            newLayout.Padding = new Padding(14, 10, 14, 10);
            newLayout.BackColor = MainForm.BackgroundColor;
            TableLayoutPanel tableLayoutPanel = newLayout;
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            this.Controls.Add((Control) tableLayoutPanel);
            this.introLabel = new Label()
            {
                AutoSize = true,
                MaximumSize = new Size(860, 0),
                ForeColor = MainForm.MutedTextColor,
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 6),
                Text = Strings.IntroPrefix() + PumpCalculator.GetStoreName() + Strings.IntroSuffix()
            };
            tableLayoutPanel.Controls.Add((Control) this.introLabel, 0, 0);
            this.grid = new DataGridView()
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            DataGridViewComboBoxColumn comboBoxColumn1 = new DataGridViewComboBoxColumn();
            comboBoxColumn1.HeaderText = Strings.TypeColumnHeader();
            comboBoxColumn1.FillWeight = 34f;
            comboBoxColumn1.FlatStyle = FlatStyle.Flat;
            DataGridViewComboBoxColumn comboBoxColumn2 = comboBoxColumn1;
            // Only labels go into the combo, so a cell's value is the label text, and Recalculate
            // must search typeOptions by label to find the key.
            foreach ((string TipoKey, string Label) option in this.typeOptions)
                comboBoxColumn2.Items.Add((object) option.Label);
            DataGridViewComboBoxColumn comboBoxColumn3 = new DataGridViewComboBoxColumn();
            comboBoxColumn3.HeaderText = Strings.PositionColumnHeader();
            comboBoxColumn3.FillWeight = 12f;
            comboBoxColumn3.FlatStyle = FlatStyle.Flat;
            DataGridViewComboBoxColumn comboBoxColumn4 = comboBoxColumn3;
            comboBoxColumn4.Items.Add((object) Strings.OptionYes());
            comboBoxColumn4.Items.Add((object) Strings.OptionNo());
            // Column order sets the indices used throughout: 0 type, 1 quantity, 2 size, 3 yes/no,
            // 4 unit value, 5 total, 6 notes.
            this.grid.Columns.Add((DataGridViewColumn) comboBoxColumn2);
            DataGridViewColumnCollection columns = this.grid.Columns;
            DataGridViewTextBoxColumn dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
            dataGridViewTextBoxColumn1.HeaderText = Strings.QuantityColumnHeader();
            dataGridViewTextBoxColumn1.FillWeight = 8f;
            columns.Add((DataGridViewColumn) dataGridViewTextBoxColumn1);
            DataGridViewColumnCollection dataGridViewColumnCollection1 = this.grid.Columns;
            DataGridViewTextBoxColumn dataGridViewTextBoxColumn2 = new DataGridViewTextBoxColumn();
            dataGridViewTextBoxColumn2.HeaderText = Strings.SizeColumnHeader();
            dataGridViewTextBoxColumn2.FillWeight = 10f;
            dataGridViewColumnCollection1.Add((DataGridViewColumn) dataGridViewTextBoxColumn2);
            this.grid.Columns.Add((DataGridViewColumn) comboBoxColumn4);
            DataGridViewColumnCollection dataGridViewColumnCollection2 = this.grid.Columns;
            DataGridViewTextBoxColumn dataGridViewTextBoxColumn3 = new DataGridViewTextBoxColumn();
            dataGridViewTextBoxColumn3.HeaderText = Strings.UnitValueColumnHeader();
            dataGridViewTextBoxColumn3.FillWeight = 11f;
            dataGridViewTextBoxColumn3.ReadOnly = true;
            dataGridViewColumnCollection2.Add((DataGridViewColumn) dataGridViewTextBoxColumn3);
            DataGridViewColumnCollection dataGridViewColumnCollection3 = this.grid.Columns;
            DataGridViewTextBoxColumn dataGridViewTextBoxColumn4 = new DataGridViewTextBoxColumn();
            dataGridViewTextBoxColumn4.HeaderText = Strings.TotalColumnHeader();
            dataGridViewTextBoxColumn4.FillWeight = 11f;
            dataGridViewTextBoxColumn4.ReadOnly = true;
            dataGridViewColumnCollection3.Add((DataGridViewColumn) dataGridViewTextBoxColumn4);
            DataGridViewColumnCollection dataGridViewColumnCollection4 = this.grid.Columns;
            DataGridViewTextBoxColumn dataGridViewTextBoxColumn5 = new DataGridViewTextBoxColumn();
            dataGridViewTextBoxColumn5.HeaderText = Strings.NotesColumnHeader();
            dataGridViewTextBoxColumn5.FillWeight = 30f;
            dataGridViewTextBoxColumn5.ReadOnly = true;
            dataGridViewColumnCollection4.Add((DataGridViewColumn) dataGridViewTextBoxColumn5);
            // Right-aligns the numeric columns 1, 2, 4 and 5. It skips the yes/no column 3, and
            // column 6 is switched back to left alignment just after.
            for (int index = 1; index < 7; ++index)
            {
                if (index != 3)
                    this.grid.Columns[index].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            this.grid.Columns[6].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            this.grid.Columns[6].DefaultCellStyle.ForeColor = MainForm.MutedTextColor;
            this.grid.DefaultValuesNeeded += (DataGridViewRowEventHandler) ((s, e) =>
            {
                e.Row.Cells[1].Value = (object) Strings.DefaultQuantity();
                // A positive default size is shown rounded to one decimal. Zero or a negative
                // default leaves the cell at Strings.EmptyValue(), which then parses like any
                // other typed text.
                e.Row.Cells[2].Value = (object) (defaultIdMm > 0.0 ? UiHelpers.FormatRounded(defaultIdMm, 1) : Strings.EmptyValue());
                e.Row.Cells[3].Value = (object) (defaultIsV ? Strings.OptionYes() : Strings.OptionNo());
            });
            this.grid.CellValueChanged += (DataGridViewCellEventHandler) ((s, e) =>
            {
                // Only input columns 0 to 3 trigger a recount. Recalculate's own writes to columns
                // 4 to 6 therefore do not loop back, and header changes (row index -1) are
                // ignored.
                if (e.RowIndex >= 0 && e.ColumnIndex < 4)
                    this.Recalculate();
            });
            this.grid.CurrentCellDirtyStateChanged += (EventHandler) ((s, e) =>
            {
                // Commits a combo choice at once so CellValueChanged fires on selection rather
                // than when the user leaves the cell.
                if (this.grid.IsCurrentCellDirty && this.grid.CurrentCell is DataGridViewComboBoxCell)
                    this.grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            });
            this.grid.RowsRemoved += (DataGridViewRowsRemovedEventHandler) ((s, e) => this.Recalculate());
            // Suppresses the grid's exception for values it cannot show or parse, such as a combo
            // value missing from its item list.
            this.grid.DataError += (DataGridViewDataErrorEventHandler) ((s, e) => e.ThrowException = false);
            tableLayoutPanel.Controls.Add((Control) this.grid, 0, 1);
            foreach (DataItem item in initialPipes ?? Enumerable.Empty<DataItem>())
            {
                DataGridViewRowCollection rows = this.grid.Rows;
                // The four values fill input columns 0 to 3 only. The output columns stay blank
                // until the Recalculate call at the end of the constructor.
                object[] objArray = new object[4]
                {
                    (object) item.Label,
                    (object) item.Scale.ToString(),
                    (object) UiHelpers.FormatRounded(item.RawValue, 1),
                    null
                };
                bool flag = item.Visible;
                objArray[3] = (object) (flag ? Strings.OptionYes() : Strings.OptionNo());
                rows.Add(objArray);
            }
            this.totalsLabel = new Label()
            {
                AutoSize = true,
                Font = new Font(Strings.BoldFontName(), 10f),
                ForeColor = MainForm.PrimaryColor,
                Margin = new Padding(0, 8, 0, 0),
                UseMnemonic = false
            };
            tableLayoutPanel.Controls.Add((Control) this.totalsLabel, 0, 2);
            FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel();
            flowLayoutPanel.Dock = DockStyle.Fill;
            flowLayoutPanel.FlowDirection = FlowDirection.RightToLeft;
            flowLayoutPanel.BackColor = MainForm.BackgroundColor;
            flowLayoutPanel.Margin = new Padding(0);
            FlowLayoutPanel panel = flowLayoutPanel;
            // The bar flows right to left, so Cancel, added first, sits at the right edge with OK
            // to its left.
            Button button1 = UiHelpers.CreateButton(Strings.CancelText(), false);
            button1.DialogResult = DialogResult.Cancel;
            Button button2 = UiHelpers.CreateButton(Strings.OkText(), true);
            button2.Click += (EventHandler) ((s, e) =>
            {
                // Commits a text cell that is still being typed into, so its value is included in
                // the final Recalculate before the list is handed back.
                this.grid.EndEdit();
                this.Recalculate();
                this.DialogResult = DialogResult.OK;
                this.Close();
            });
            panel.Controls.Add((Control) button1);
            panel.Controls.Add((Control) button2);
            tableLayoutPanel.Controls.Add((Control) panel, 0, 3);
            // Makes Escape close the dialog with DialogResult.Cancel without recalculating.
            this.CancelButton = (IButtonControl) button1;
            // Runs once after totalsLabel exists so pre-filled rows show their values and the
            // label has text.
            this.Recalculate();
        }
        private void Recalculate()
        {
            if (this.isUpdating)
                return;
            // The try/finally clears the flag even if a lookup throws; otherwise every later
            // Recalculate would return early.
            this.isUpdating = true;
            try
            {
                ReportBuilder calculator = PumpCalculator.GetStore();
                // Starts an empty list so rows that were deleted or now fail validation drop out
                // of the results.
                this.SetEntries(new List<DataItem>());
                foreach (DataGridViewRow row in (IEnumerable) this.grid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        // The type is matched by label text. With no match, FirstOrDefault returns
                        // a default tuple whose TipoKey is null, which the next check reports as
                        // an unknown type.
                        string diamNome = Convert.ToString(row.Cells[0].Value);
                        (string TipoKey, string Label) tuple = this.typeOptions.FirstOrDefault<(string, string)>((Func<(string, string), bool>) (t => t.Item2 == diamNome));
                        double quantity = UiHelpers.ParseNumber(Convert.ToString(row.Cells[1].Value));
                        double size = UiHelpers.ParseNumber(Convert.ToString(row.Cells[2].Value));
                        // Any value other than OptionNo counts as on, including an empty cell.
                        bool isOn = Convert.ToString(row.Cells[3].Value) != Strings.OptionNo();
                        string message = (string) null;
                        double? baseValue = null;
                        string note = null;
                        // Checks run in order and only the first failure is reported. A quantity
                        // of 2.5 fails because 2.5 % 1.0 is 0.5, and 0 fails the lower bound,
                        // while 3 passes. Size is not checked here and goes to LookupValue as
                        // parsed.
                        if (tuple.TipoKey == null)
                            message = Strings.UnknownTypeMessage();
                        else if (double.IsNaN(quantity) || quantity < 1.0 || quantity % 1.0 != 0.0)
                            message = Strings.InvalidQuantityMessage();
                        else if (calculator == null)
                            message = Strings.StoreErrorPrefix() + PumpCalculator.storeError;
                        else
                            (baseValue, note, message) = calculator.LookupValue(tuple.TipoKey, isOn, size);
                        if (baseValue.HasValue)
                        {
                            DataItem entry = new DataItem();
                            entry.Category = tuple.TipoKey;
                            entry.Label = tuple.Label;
                            // The quantity already passed the whole-number check, so the cast
                            // loses nothing. For example, 3 becomes Scale 3.
                            entry.Scale = (int) quantity;
                            entry.RawValue = size;
                            entry.Visible = isOn;
                            entry.BaseValue = baseValue.Value;
                            entry.Unit = note;
                            this.GetEntries().Add(entry);
                            row.Cells[4].Value = (object) (UiHelpers.FormatRounded(entry.BaseValue, 2));
                            row.Cells[5].Value = (object) (UiHelpers.FormatRounded(entry.ScaledValue(), 2));
                            row.Cells[6].Value = (object) note;
                            // Notes containing the warning marker are coloured as warnings, while
                            // other notes keep the muted colour.
                            row.Cells[6].Style.ForeColor = note.Contains(Strings.WarningMarker()) ? MainForm.WarningColor : MainForm.MutedTextColor;
                        }
                        else
                        {
                            // Failed rows show the empty marker in both value columns and the
                            // reason in the notes column in the failure colour.
                            row.Cells[4].Value = (object) Strings.EmptyValue();
                            row.Cells[5].Value = (object) Strings.EmptyValue();
                            row.Cells[6].Value = (object) message;
                            row.Cells[6].Style.ForeColor = MainForm.FailColor;
                        }
                    }
                }
                // The label shows the grand total, then the sum of Scale values as a count, then
                // the scaled sums split by whether HasValidCategory is false or true. Only valid
                // entries are counted, so the two group sums add up to the grand total.
                this.totalsLabel.Text = Strings.TotalPrefix() + UiHelpers.FormatNumber(this.Total(), 2) + Strings.CountPrefix() + this.GetEntries().Sum(item => item.Scale).ToString() + Strings.FirstGroupPrefix() + UiHelpers.FormatNumber(this.GetEntries().Where(item => !item.HasValidCategory()).Sum(item => item.ScaledValue()), 2) + Strings.SecondGroupPrefix() + UiHelpers.FormatNumber(this.GetEntries().Where(item => item.HasValidCategory()).Sum(item => item.ScaledValue()), 2) + Strings.TotalSuffix();
            }
            finally
            {
                this.isUpdating = false;
            }
        }
        /// <summary>
        /// Appends a row in the same format as the pre-filled rows, with the quantity as an integer
        /// string and the size rounded to one decimal, then recalculates so the new row's values
        /// and the totals appear at once.
        /// </summary>
        internal void AddRow(string label, int quantity, double size, bool isOn)
        {
            DataGridViewRowCollection rows = this.grid.Rows;
            object[] objArray = new object[4]
            {
                (object) label,
                (object) quantity.ToString(),
                (object) UiHelpers.FormatRounded(size, 1),
                null
            };
            bool flag = isOn;
            objArray[3] = (object) (flag ? Strings.OptionYes() : Strings.OptionNo());
            rows.Add(objArray);
            this.Recalculate();
        }
    }
}
