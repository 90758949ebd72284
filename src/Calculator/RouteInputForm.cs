/*
 * Asks the user to pick a source item and then either type a new name or choose one of the filter
 * items owned by that source, and refuses to close with OK until the choice is complete. Choosing
 * a source calls RefreshFilterItems, which refills the filter combo and falls back to the name
 * option when it stays empty. OnFormClosing validates the input, and the caller then reads the
 * result through SelectedId, IsNameChecked, EnteredName and SelectedFilterId.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Calculator
{
    internal sealed class RouteInputForm : Form
    {
        private readonly ComboBox sourceCombo;
        private readonly ComboBox filterCombo;
        private readonly RadioButton nameRadio;
        private readonly RadioButton filterRadio;
        private readonly TextBox nameText;
        private readonly List<LabeledId> filterItems;
        private readonly List<string> existingNames;

        /// <summary>
        /// -1 means no source is selected; OnFormClosing treats any negative id as missing.
        /// </summary>
        public long SelectedId()
        {
            return (this.sourceCombo.SelectedItem as LabeledId)?.Id ?? -1L;
        }

        public bool IsNameChecked()
        {
            return this.nameRadio.Checked;
        }

        /// <summary>
        /// Trimmed, so a name made only of spaces reaches validation as an empty string.
        /// </summary>
        public string EnteredName()
        {
            return this.nameText.Text.Trim();
        }

        public long SelectedFilterId()
        {
            return (this.filterCombo.SelectedItem as LabeledId)?.Id ?? -1L;
        }

        /// <summary>
        /// Builds the message by appending the resource string aeR to the count, so a count of 4
        /// yields "4" followed by that text.
        /// </summary>
        public RouteInputForm(List<LabeledId> sources, List<LabeledId> filters, int count, long selectedId)
            : this(sources, filters, count + Resources.Strings.aeR(), selectedId)
        {
        }

        public RouteInputForm(List<LabeledId> sources, List<LabeledId> filters, string message, long selectedId)
        {
            this.filterItems = filters;
            // Labels of every filter item, whatever its owner, captured once and later passed to
            // PipeNetwork.ValidateObjectName as the names already taken.
            this.existingNames = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(filters, k => k.Label));

            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF((float)96, (float)96);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font(Resources.Strings.cT(), (float)9);
            this.Text = Resources.Strings.aer();
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(460, 280);

            var messageLabel = new Label
            {
                Text = message,
                Location = new Point(14, 6),
                Size = new Size(432, 34)
            };

            var sourceLabel = new Label
            {
                Text = Resources.Strings.aeS(),
                Location = new Point(14, 42),
                AutoSize = true
            };

            this.sourceCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(16, 62),
                Size = new Size(428, 23)
            };

            foreach (LabeledId source in sources)
            {
                this.sourceCombo.Items.Add(source);
            }

            this.nameRadio = new RadioButton
            {
                Text = Resources.Strings.aes(),
                Location = new Point(16, 98),
                AutoSize = true,
                Checked = true
            };

            this.nameText = new TextBox
            {
                Location = new Point(36, 122),
                Size = new Size(408, 23)
            };

            this.filterRadio = new RadioButton
            {
                Text = Resources.Strings.aeT(),
                Location = new Point(16, 154),
                AutoSize = true
            };

            this.filterCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(36, 178),
                Size = new Size(408, 23)
            };

            var hintLabel = new Label
            {
                Text = Resources.Strings.aet(),
                Location = new Point(14, 210),
                Size = new Size(432, 32),
                ForeColor = SystemColors.GrayText
            };

            var okButton = new Button
            {
                Text = Resources.Strings.FN(),
                DialogResult = DialogResult.OK,
                Location = new Point(288, 246),
                Size = new Size(75, 28)
            };

            var cancelButton = new Button
            {
                Text = Resources.Strings.Lk(),
                DialogResult = DialogResult.Cancel,
                Location = new Point(369, 246),
                Size = new Size(75, 28)
            };

            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            // Attached before the initial selection is made at the end of the constructor, so the
            // filter combo is already filled for the preselected source.
            this.sourceCombo.SelectedIndexChanged += delegate(object o, EventArgs ep) { this.RefreshFilterItems(); };
            // Only nameRadio is subscribed: both radio buttons sit in the same form, so checking
            // filterRadio unchecks nameRadio and raises this event too, keeping the text box and
            // the filter combo in opposite enabled states.
            this.nameRadio.CheckedChanged += delegate(object o, EventArgs ep)
            {
                this.nameText.Enabled = this.nameRadio.Checked;
                this.filterCombo.Enabled = !this.nameRadio.Checked;
            };

            this.Controls.AddRange(new Control[] { messageLabel, sourceLabel, this.sourceCombo, this.nameRadio, this.nameText, this.filterRadio, this.filterCombo, hintLabel, okButton, cancelButton });

            // Combo items were added in the same order as sources, so the list index doubles as
            // the combo index; an id that is not found (-1) falls back to the first source.
            int selectedIndex = sources.FindIndex(k => k.Id == selectedId);
            if (this.sourceCombo.Items.Count > 0)
            {
                this.sourceCombo.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
            }

            // nameRadio starts checked and never changes during construction, so its handler has
            // not run yet; the filter combo is disabled here to match.
            this.filterCombo.Enabled = false;
            this.ResumeLayout(true);
        }

        /// <summary>
        /// Keeps only the filter items whose OwnerId equals the selected source id and selects the
        /// first match. With no matches, the filter option is disabled and the name option forced
        /// on, which through the radio handler enables the text box again.
        /// </summary>
        private void RefreshFilterItems()
        {
            this.filterCombo.Items.Clear();
            foreach (LabeledId item in System.Linq.Enumerable.Where(this.filterItems, k => k.OwnerId == this.SelectedId()))
            {
                this.filterCombo.Items.Add(item);
            }

            if (this.filterCombo.Items.Count > 0)
            {
                this.filterCombo.SelectedIndex = 0;
            }

            this.filterRadio.Enabled = this.filterCombo.Items.Count > 0;
            if (!this.filterRadio.Enabled)
            {
                this.nameRadio.Checked = true;
            }
        }

        /// <summary>
        /// Validation runs only when the dialog is closing with OK; other close paths pass straight
        /// through. The checks go in order: a source must be selected, then either the entered name
        /// must pass PipeNetwork.ValidateObjectName, whose non-null result is used as the error
        /// message, or a filter item must be chosen.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK)
            {
                string error = this.SelectedId() < 0L ? Resources.Strings.aeu() :
                    (this.IsNameChecked()
                        ? PipeNetwork.ValidateObjectName(this.EnteredName(), this.existingNames)
                        : (this.SelectedFilterId() < 0L ? Resources.Strings.aeU() : null));

                if (error != null)
                {
                    MessageBox.Show(this, error, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Cancelling the close keeps the dialog open after the warning, and
                    // DialogResult is reset so the form no longer reports OK while the user
                    // corrects the input.
                    e.Cancel = true;
                    this.DialogResult = DialogResult.None;
                    return;
                }
            }
            base.OnFormClosing(e);
        }
    }
}
