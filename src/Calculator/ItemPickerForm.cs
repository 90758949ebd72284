/*
 * Shows a fixed-size modal dialog that lists QuantitySummary items in a drop-down and describes
 * the selected one in a label underneath. The constructor builds every control, hooks the
 * selection handler and then selects the first item. That selection triggers UpdateDetails through
 * OnSelectionChanged, so the details appear before the dialog is shown. The caller reads the
 * choice with SelectedItem after the OK or Cancel button closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calculator
{
    internal sealed class ItemPickerForm : Form
    {
        private readonly ComboBox itemCombo;
        private readonly Label detailsLabel;

        /// <summary>
        /// Returns the combo's current item as a QuantitySummary, or null when nothing is selected,
        /// which is what happens after OK when the list was empty.
        /// </summary>
        public QuantitySummary SelectedItem()
        {
            return this.itemCombo.SelectedItem as QuantitySummary;
        }

        public ItemPickerForm(List<QuantitySummary> items)
        {
            // Layout is suspended while the controls are created and positioned, and resumed with
            // pending layout performed at the end of the constructor.
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF((float)96, (float)96);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font(Resources.Strings.cT(), (float)9);
            this.Text = Resources.Strings.aeK();
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(460, 262);

            // With more than one item, the header puts the count between two resource strings
            // (three items give aeL, "3", ael); with zero or one item, a single fixed string is
            // used.
            var headerLabel = new Label
            {
                Text = items.Count > 1
                    ? Resources.Strings.aeL() + items.Count.ToString() + Resources.Strings.ael()
                    : Resources.Strings.aek(),
                Location = new Point(14, 12),
                AutoSize = true
            };

            // DropDownList makes the combo read-only, so the selection can only be one of the
            // added items or nothing.
            this.itemCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(16, 34),
                Size = new Size(428, 23)
            };

            foreach (QuantitySummary item in items)
            {
                this.itemCombo.Items.Add(item);
            }

            this.detailsLabel = new Label
            {
                Location = new Point(14, 66),
                Size = new Size(432, 80)
            };

            var noteLabel = new Label
            {
                Text = Resources.Strings.aeM(),
                Location = new Point(14, 150),
                Size = new Size(432, 36),
                ForeColor = Color.FromArgb(15, 51, 114),
                Font = new Font(Resources.Strings.cT(), (float)9, FontStyle.Bold)
            };
            var hintLabel = new Label
            {
                Text = Resources.Strings.aem(),
                Location = new Point(14, 192),
                Size = new Size(432, 30),
                ForeColor = SystemColors.GrayText
            };

            var okButton = new Button
            {
                Text = Resources.Strings.aeN(),
                DialogResult = DialogResult.OK,
                Location = new Point(288, 226),
                Size = new Size(75, 28)
            };
            var cancelButton = new Button
            {
                Text = Resources.Strings.Lk(),
                DialogResult = DialogResult.Cancel,
                Location = new Point(369, 226),
                Size = new Size(75, 28)
            };

            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            // The handler is attached before the first item is selected below, so that selection
            // already fills the details label; with an empty list it never fires and the label
            // stays blank.
            this.itemCombo.SelectedIndexChanged += this.OnSelectionChanged;
            this.Controls.AddRange(new Control[] { headerLabel, this.itemCombo, this.detailsLabel, noteLabel, hintLabel, okButton, cancelButton });

            if (this.itemCombo.Items.Count > 0)
            {
                this.itemCombo.SelectedIndex = 0;
            }
            this.ResumeLayout(true);
        }

        /// <summary>
        /// Rebuilds the details text from the selected summary. The code segment is added only when
        /// Code is non-empty, and the extra count only when ExtraCount is above zero, so a summary
        /// with ExtraCount 0 shows just the total and the four other counts.
        /// </summary>
        private void UpdateDetails()
        {
            QuantitySummary summary = this.SelectedItem();
            if (summary == null)
            {
                this.detailsLabel.Text = Resources.Strings.q();
                return;
            }
            this.detailsLabel.Text = Resources.Strings.vt() + summary.Title + Resources.Strings.aen()
                            + summary.Note
                            + (string.IsNullOrEmpty(summary.Code) ? Resources.Strings.q() : Resources.Strings.oQ() + summary.Code + Resources.Strings.dt())
                            + Resources.Strings.aeO() + summary.Total.ToString()
                            + Resources.Strings.aeo() + summary.SmallCount.ToString()
                            + Resources.Strings.aeP() + summary.MediumCount.ToString()
                            + Resources.Strings.aep() + summary.LargeCount.ToString()
                            + Resources.Strings.aeQ() + summary.SpareCount.ToString()
                            + (summary.ExtraCount > 0 ? Resources.Strings.aeq() + summary.ExtraCount.ToString() : Resources.Strings.q())
                            + Resources.Strings.dt();
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            this.UpdateDetails();
        }
    }
}
