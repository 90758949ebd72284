/*
 * A modal picker that filters a list of strings as the user types and returns the one chosen. Each
 * change to the search text rebuilds the list with a case-insensitive substring match and selects
 * the first hit. Accept, Enter or a double-click closes the form with OK only while a string is
 * selected; until then GetSelectedItem returns null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Charting
{
    /// <summary>Selector de conjunto existente (modal).</summary>
    internal sealed class ListPickerForm : Form
    {
        private string selectedItem;
        public string GetSelectedItem() { return this.selectedItem; }
        private void SetSelectedItem(string value) { this.selectedItem = value; }

        public ListPickerForm(IList<string> sourceItems)
        {
            this.Font = new Font("Segoe UI", 9f);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new SizeF(96f, 96f);
            this.Text = "ALVARIX — Sheet Set Manager — Elegir conjunto";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(440, 520);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(10) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var searchBox = new TextBox { Dock = DockStyle.Fill };
            // Turning off IntegralHeight lets the list fill its cell exactly instead of snapping
            // to whole rows.
            var resultList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            searchBox.TextChanged += (s, e) => ApplyFilter();
            var okButton = new Button { Text = "Aceptar", AutoSize = true };
            okButton.Click += (s, e) =>
            {
                // When the filter leaves the list empty, nothing is selected, so the click does
                // nothing and the dialog stays open.
                if (resultList.SelectedItem is string picked)
                {
                    this.SetSelectedItem(picked);
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            };
            // A double-click goes through the same checks as Accept.
            resultList.DoubleClick += (s, e) => okButton.PerformClick();
            var cancelButton = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };

            var buttonPanel = new FlowLayoutPanel { AutoSize = true };
            buttonPanel.Controls.AddRange(new Control[] { okButton, cancelButton });

            var searchPanel = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
            searchPanel.Controls.Add(new Label { AutoSize = true, Text = "Buscar:", Margin = new Padding(0, 6, 4, 0) }, 0, 0);
            searchPanel.Controls.Add(searchBox, 1, 0);
            searchPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            searchPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            layout.Controls.Add(searchPanel, 0, 0);
            layout.Controls.Add(resultList, 0, 1);
            layout.Controls.Add(buttonPanel, 0, 2);
            this.Controls.Add(layout);
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            // Fills the list with all items at first, since the search text starts empty. It must
            // run after the controls above exist.
            ApplyFilter();

            void ApplyFilter()
            {
                // Suppresses redrawing while the list is cleared and refilled.
                resultList.BeginUpdate();
                resultList.Items.Clear();
                // The text is trimmed, so text made only of spaces matches every entry.
                string query = searchBox.Text.Trim();
                foreach (string entry in sourceItems)
                {
                    // For example, "cons" matches "AneCalcConstructiva".
                    if (query.Length == 0 || entry.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        resultList.Items.Add(entry);
                    }
                }
                resultList.EndUpdate();
                if (resultList.Items.Count > 0)
                {
                    resultList.SelectedIndex = 0;
                }
            }
        }
    }
}
