/*
 * A modal dialog lists the caller's ViewState items in a grid with a checkbox for each, together
 * with a choice of target set and an optional copy checkbox. Ticking a box commits at once, so the
 * Continue button's count and enabled state update as the user clicks. On Continue, each item's
 * ShowLabels is written from its row. If any chosen item is marked IsExpanded, the user must
 * confirm before the dialog closes with OK. The caller then reads the updated items,
 * GetSelectionMode and GetIncludeChecked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Charting
{
    /// <summary>Diálogo de elecciones del sheet set (modal).</summary>
    internal sealed class ItemSelectionForm : Form
    {
        /// <summary>
        /// The caller's list itself is kept and returned by GetItems; OnContinueClick writes
        /// ShowLabels into these same ViewState objects, which is how the row choices reach the
        /// caller.
        /// </summary>
        private readonly List<ViewState> items;
        public List<ViewState> GetItems() { return items; }

        /// <summary>
        /// Stays "(elegir…)" unless the dialog closes through OnContinueClick, which sets it from
        /// the radio buttons.
        /// </summary>
        private string selectionMode = "(elegir…)";
        public string GetSelectionMode() { return selectionMode; }
        private void SetSelectionMode(string value) { this.selectionMode = value; }

        private bool includeChecked;
        public bool GetIncludeChecked() { return includeChecked; }
        private void SetIncludeChecked(bool value) { this.includeChecked = value; }

        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None
        };
        private readonly Button continueButton = new Button
        {
            AutoSize = true,
            BackColor = Color.FromArgb(30, 120, 60),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        private readonly RadioButton firstOption = new RadioButton { AutoSize = true },
            secondOption = new RadioButton { AutoSize = true },
            chooseOption = new RadioButton { AutoSize = true };
        private readonly CheckBox includeCheck = new CheckBox { AutoSize = true };

        /// <summary>
        /// The grid, radio buttons and include checkbox all take their starting values from the
        /// arguments here.
        /// </summary>
        public ItemSelectionForm(ProjectDocument document, List<ViewState> items, bool canInclude, string defaultTarget = null, bool includeDefault = true, string prompt = null)
        {
            this.items = items;
            this.Font = new Font("Segoe UI", 9f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.Text = "ALVARIX — Sheet Set Manager — " + document.Title;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(860, 560);
            this.MinimumSize = new Size(700, 420);

            // Rows: prompt label, grid taking all spare height, options panel, buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(10) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.Controls.Add(layout);

            // A height of 0 in MaximumSize leaves the height unbounded, so a long prompt wraps at
            // 820 pixels instead of widening the form.
            layout.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(820, 0),
                Text = (prompt != null ? prompt + " " : "Elija qué acciones aplicar a ") + "\"" + document.Title + "\"."
            }, 0, 0);

            this.grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sel", HeaderText = "✔", Width = 56 });
            this.grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "nombre", HeaderText = "Nombre del sheet", Width = 520, ReadOnly = true });
            this.grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "numero", HeaderText = "Número", Width = 250, ReadOnly = true });

            foreach (ViewState item in items)
            {
                // The row starts ticked only when the item has both ShowLabels and ShowGrid. The
                // third column shows "(se creará)" for expanded items, the Query for other grid
                // items, and a "does not apply" prefix before the Query for non-grid items.
                int rowIndex = this.grid.Rows.Add(item.ShowLabels && item.ShowGrid, item.Filter,
                    item.ShowGrid ? (item.IsExpanded ? "(se creará)" : item.Query) : "(archivo o cálculo, no aplica) " + item.Query);
                // The Tag links each row back to its item for UpdateContinueButton and
                // OnContinueClick.
                this.grid.Rows[rowIndex].Tag = item;
                if (!item.ShowGrid)
                {
                    // Non-grid rows get a read-only checkbox. They are also skipped when counting
                    // and always end with ShowLabels false.
                    this.grid.Rows[rowIndex].Cells["sel"].ReadOnly = true;
                    this.grid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Gray;
                }
                else if (item.IsExpanded)
                {
                    // Expanded items are tinted red. These are the ones that trigger the
                    // confirmation in OnContinueClick.
                    this.grid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(253, 226, 226);
                }
            }
            // Both handlers are needed: the dirty-state handler commits the checkbox edit right
            // away, which raises CellValueChanged and refreshes the button.
            this.grid.CurrentCellDirtyStateChanged += this.OnGridDirtyStateChanged;
            this.grid.CellValueChanged += this.OnGridCellValueChanged;
            layout.Controls.Add(this.grid, 0, 1);

            var optionsPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
            optionsPanel.Controls.Add(new Label { AutoSize = true, Font = new Font(this.Font, FontStyle.Bold), Text = "Al crear un sheet faltante, añadir a:" });
            if (document.Author == Resources.Strings.BRS())
            {
                this.firstOption.Text = "El propio conjunto: «" + Path.GetFileName(document.Comment) + "» (LOS_CLIENTES)";
                this.secondOption.Text = "El conjunto «AneCalcConstructiva» del mismo proyecto";
                this.chooseOption.Text = "Un conjunto existente cualquiera…";
                this.includeCheck.Text = "También copiar a AneCalcConstructiva del mismo proyecto (si no está ya)";
            }
            else if (document.Author == Resources.Strings.WV())
            {
                this.firstOption.Text = "El conjunto «Adicionales»";
                this.secondOption.Text = "El conjunto «AneCalcConstructiva»";
                this.chooseOption.Text = "Un conjunto existente cualquiera…";
                this.includeCheck.Text = "También copiar a AneCalcConstructiva (si no está ya)";
            }
            else
            {
                this.firstOption.Text = Resources.Strings.BsL();
                this.secondOption.Text = Resources.Strings.Bsl();
                this.chooseOption.Text = Resources.Strings.BsM();
                this.includeCheck.Text = "También copiar a AneCalcConstructiva del mismo proyecto (si no está ya)";
            }
            // With no defaultTarget, authors matching WV() default to "Adicionales" and all others
            // default to "AneCalcConstructiva".
            string target = defaultTarget ?? (document.Author == Resources.Strings.WV() ? "Adicionales" : "AneCalcConstructiva");
            this.firstOption.Checked = target == "Adicionales";
            this.secondOption.Checked = target == "AneCalcConstructiva";
            this.chooseOption.Checked = target == "(elegir…)";
            // Any other defaultTarget matches no option, so the second option is used. For
            // example, "Otro" leaves the second radio button checked.
            if (!this.firstOption.Checked && !this.secondOption.Checked && !this.chooseOption.Checked)
            {
                this.secondOption.Checked = true;
            }
            // When canInclude is false, the box is both unchecked and disabled.
            this.includeCheck.Checked = includeDefault && canInclude;
            this.includeCheck.Enabled = canInclude;
            optionsPanel.Controls.AddRange(new Control[] { this.firstOption, this.secondOption, this.chooseOption, this.includeCheck });
            layout.Controls.Add(optionsPanel, 0, 2);

            var buttonPanel = new FlowLayoutPanel { AutoSize = true };
            buttonPanel.Controls.Add(this.continueButton);
            // This button has a DialogResult and closes the form by itself. Continue has none, so
            // it closes only when OnContinueClick sets OK.
            buttonPanel.Controls.Add(new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel });
            this.continueButton.Click += this.OnContinueClick;
            // The Cancel button was added last, so it is the final control in the panel.
            this.CancelButton = buttonPanel.Controls[buttonPanel.Controls.Count - 1] as Button;
            layout.Controls.Add(buttonPanel, 0, 3);

            // Sets the label and enabled state from the rows' starting values.
            this.UpdateContinueButton();
        }

        /// <summary>
        /// Counts rows whose item has ShowGrid and whose checkbox value is true. For example, three
        /// ticked grid rows give "Continuar con 3 seleccionado(s)…", and zero disables the button.
        /// </summary>
        private void UpdateContinueButton()
        {
            int selectedCount = 0;
            foreach (DataGridViewRow row in this.grid.Rows)
            {
                ViewState item = row.Tag as ViewState;
                // The type test treats an unset (null) checkbox value as not ticked.
                if (item != null && item.ShowGrid && row.Cells["sel"].Value is bool && (bool)row.Cells["sel"].Value)
                {
                    selectedCount++;
                }
            }
            this.continueButton.Text = "Continuar con " + selectedCount.ToString() + " seleccionado(s)…";
            this.continueButton.Enabled = selectedCount > 0;
        }

        private void OnGridDirtyStateChanged(object s, EventArgs e)
        {
            // Checkbox edits would otherwise commit only when the cell loses focus.
            if (this.grid.IsCurrentCellDirty)
            {
                this.grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void OnGridCellValueChanged(object s, DataGridViewCellEventArgs e)
        {
            this.UpdateContinueButton();
        }

        private void OnContinueClick(object s, EventArgs e)
        {
            // Commits any checkbox edit still pending before the rows are read.
            this.grid.EndEdit();
            foreach (DataGridViewRow row in this.grid.Rows)
            {
                ViewState item = row.Tag as ViewState;
                if (item != null)
                {
                    // ShowLabels is written before the confirmation below, so a No answer leaves
                    // the items updated while the dialog stays open.
                    item.ShowLabels = item.ShowGrid && row.Cells["sel"].Value is bool && (bool)row.Cells["sel"].Value;
                }
            }
            int toCreate = this.GetItems().Count(item => item.ShowLabels && item.IsExpanded);
            // Default button is No, so pressing Enter does not approve creating the sheets.
            if (toCreate > 0 && MessageBox.Show(this, Resources.Strings.BsO() + toCreate.ToString() + Resources.Strings.Bso(),
                    this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            this.SetSelectionMode(this.firstOption.Checked ? "Adicionales" : (this.secondOption.Checked ? "AneCalcConstructiva" : "(elegir…)"));
            // The Enabled test keeps the result false whenever canInclude was false.
            this.SetIncludeChecked(this.includeCheck.Checked && this.includeCheck.Enabled);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
