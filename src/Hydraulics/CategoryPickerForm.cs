/*
 * Shows a modal dialog that edits an ExportSettings object and returns a checked copy of it. The
 * constructor fills the controls from the settings passed in. Pressing OK closes the form, and
 * OnFormClosing then calls TryBuildSettings to read the controls back. If that call returns an
 * error message, the message is shown and the form stays open. Otherwise the new settings are
 * stored, and GetSettings returns them. The category checklist must stay in the same order as
 * ParameterScheduler.DefaultCategoryKeys, because TryBuildSettings maps each checked row back to a
 * key by its index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Hydraulics
{
    internal sealed class CategoryPickerForm : Form
    {
        /// <summary>
        /// Row i always holds the label for ParameterScheduler.DefaultCategoryKeys[i]. The stored
        /// label text is never parsed back, so the index is the only link to the key.
        /// </summary>
        private readonly CheckedListBox categoryList;

        /// <summary>
        /// Free text for category keys that are not in the default list. TryBuildSettings splits it
        /// on ';', ',' and newline.
        /// </summary>
        private readonly TextBox extraCategoriesTextBox;

        private readonly TextBox suffixTextBox;

        private readonly TextBox folderTextBox;

        private readonly RadioButton standardModeRadio;

        private readonly RadioButton alternateModeRadio;

        /// <summary>
        /// Bounded to 0..6. The constructor clamps the starting value, because NumericUpDown throws
        /// when Value is set outside Minimum..Maximum.
        /// </summary>
        private readonly NumericUpDown levelLimitUpDown;

        private readonly CheckBox includeSystemFamiliesCheckBox;

        private readonly CheckBox customSuffixCheckBox;

        private readonly CheckBox includeLinkedCheckBox;

        /// <summary>
        /// Checked only when the custom suffix option is on. With the option off, these characters
        /// are kept without complaint.
        /// </summary>
        private static readonly char[] InvalidSuffixChars = new char[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' };

        /// <summary>
        /// Maps a category key to a display label. It is used when Revit gives no usable label for
        /// that key.
        /// </summary>
        private static readonly Dictionary<string, string> FallbackLabels = new Dictionary<string, string>
        {
            {
                Resources.Strings.yg(),
                Resources.Strings.aAv()
            },
            {
                Resources.Strings.yF(),
                Resources.Strings.aAW()
            },
            {
                Resources.Strings.yd(),
                Resources.Strings.aAw()
            },
            {
                Resources.Strings.yc(),
                Resources.Strings.aAX()
            },
            {
                Resources.Strings.yI(),
                Resources.Strings.aAx()
            },
            {
                Resources.Strings.xK(),
                Resources.Strings.aAY()
            },
            {
                Resources.Strings.yj(),
                Resources.Strings.aAy()
            }
        };

        /// <summary>
        /// Stays null unless the dialog closed through OK and TryBuildSettings returned no error,
        /// so callers of GetSettings must handle null.
        /// </summary>
        private ExportSettings settings;

        public ExportSettings GetSettings()
        {
            return settings;
        }

        private void SetSettings(ExportSettings value)
        {
            settings = value;
        }

        /// <summary>
        /// Builds the checklist text: a readable name, followed by the raw key placed between two
        /// resource strings. The name comes from Revit's label for the matching BuiltInCategory.
        /// Any exception from parsing or lookup is swallowed. If no name results, FallbackLabels
        /// supplies one, or else the key itself is used.
        /// </summary>
        private static string FormatCategoryLabel(string categoryKey)
        {
            string text = null;
            try
            {
                if (Enum.TryParse<Autodesk.Revit.DB.BuiltInCategory>(categoryKey, out var result))
                {
                    text = Autodesk.Revit.DB.LabelUtils.GetLabelFor(result);
                }
            }
            catch
            {
            }
            // Covers three cases: the key is not a BuiltInCategory, Revit threw, or Revit returned
            // a blank label.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = (FallbackLabels.TryGetValue(categoryKey, out var value) ? value : categoryKey);
            }
            return text + Resources.Strings.oQ() + categoryKey + Resources.Strings.dt();
        }

        /// <summary>
        /// Builds every control in code and loads its state from current. current is only read
        /// here, never changed.
        /// </summary>
        public CategoryPickerForm(ExportSettings current)
        {
            SuspendLayout();
            base.AutoScaleDimensions = new SizeF(96f, 96f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Font = new System.Drawing.Font(Resources.Strings.cT(), 9f);
            this.Text = Resources.Strings.aAO();
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.ShowInTaskbar = false;
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            base.ClientSize = new Size(640, 530);
            GroupBox groupBox = new GroupBox
            {
                Text = Resources.Strings.aAo(),
                Location = new Point(16, 10),
                Size = new Size(608, 192)
            };
            categoryList = new CheckedListBox
            {
                Location = new Point(12, 24),
                Size = new Size(300, 156),
                CheckOnClick = true,
                IntegralHeight = false
            };
            // A default category starts checked if current.SelectedCategories contains it,
            // compared without regard to case.
            foreach (string categoryKey in ParameterScheduler.DefaultCategoryKeys)
            {
                categoryList.Items.Add(FormatCategoryLabel(categoryKey), current.SelectedCategories.Contains(categoryKey, StringComparer.OrdinalIgnoreCase));
            }
            Label label = new Label
            {
                Text = Resources.Strings.aAP(),
                Location = new Point(324, 24),
                AutoSize = true
            };
            // Only the selected categories missing from the default list appear here, joined by a
            // resource separator. For example, selections {default A, X, Y} put X and Y in this
            // box.
            extraCategoriesTextBox = new TextBox
            {
                Location = new Point(326, 44),
                Size = new Size(270, 23),
                Text = string.Join(Resources.Strings.KG(), from category in current.SelectedCategories
                                                           where !ParameterScheduler.DefaultCategoryKeys.Contains(category, StringComparer.OrdinalIgnoreCase)
                                                           select category)
            };
            Button button = new Button
            {
                Text = Resources.Strings.RQ(),
                Location = new Point(326, 76),
                Size = new Size(120, 28)
            };
            button.Click += OnSelectAllClick;
            groupBox.Controls.AddRange(new Control[4] { categoryList, label, extraCategoriesTextBox, button });
            GroupBox groupBox2 = new GroupBox
            {
                Text = Resources.Strings.aAp(),
                Location = new Point(16, 210),
                Size = new Size(608, 188)
            };
            includeSystemFamiliesCheckBox = new CheckBox
            {
                Text = Resources.Strings.aAQ(),
                Location = new Point(14, 24),
                AutoSize = true,
                Checked = current.IncludeSystemFamilies
            };
            Panel panel = new Panel
            {
                Location = new Point(320, 20),
                Size = new Size(280, 26)
            };
            standardModeRadio = new RadioButton
            {
                Text = Resources.Strings.UU(),
                Location = new Point(0, 3),
                AutoSize = true,
                Checked = !current.UseAlternateMode
            };
            alternateModeRadio = new RadioButton
            {
                Text = Resources.Strings.WZ(),
                Location = new Point(130, 3),
                AutoSize = true,
                Checked = current.UseAlternateMode
            };
            panel.Controls.Add(standardModeRadio);
            panel.Controls.Add(alternateModeRadio);
            Label label2 = new Label
            {
                Text = Resources.Strings.aAq(),
                Location = new Point(12, 58),
                AutoSize = true
            };
            levelLimitUpDown = new NumericUpDown
            {
                Location = new Point(320, 55),
                Size = new Size(60, 23),
                Minimum = 0m,
                Maximum = 6m,
                Value = Math.Max(0, Math.Min(6, current.LevelLimit))
            };
            Label label3 = new Label
            {
                Text = Resources.Strings.aAR(),
                Location = new Point(390, 58),
                AutoSize = true,
                ForeColor = SystemColors.GrayText
            };
            customSuffixCheckBox = new CheckBox
            {
                Text = Resources.Strings.aAr(),
                Location = new Point(14, 90),
                AutoSize = true,
                Checked = current.UseCustomSuffix
            };
            suffixTextBox = new TextBox
            {
                Location = new Point(320, 87),
                Size = new Size(270, 23),
                Text = current.CustomSuffix ?? Resources.Strings.we()
            };
            includeLinkedCheckBox = new CheckBox
            {
                Text = Resources.Strings.aAS(),
                Location = new Point(14, 122),
                AutoSize = true,
                Checked = current.IncludeLinked
            };
            Label label4 = new Label
            {
                Text = Resources.Strings.aAs(),
                Location = new Point(12, 154),
                AutoSize = true
            };
            folderTextBox = new TextBox
            {
                Location = new Point(320, 151),
                Size = new Size(190, 23),
                Text = (string.IsNullOrWhiteSpace(current.FolderName) ? Resources.Strings.wF() : current.FolderName)
            };
            Button button2 = new Button
            {
                Text = Resources.Strings.aAT(),
                Location = new Point(516, 150),
                Size = new Size(74, 25)
            };
            button2.Click += OnResetFolderClick;
            customSuffixCheckBox.CheckedChanged += OnCustomSuffixCheckedChanged;
            // The handler was attached after Checked was set in the initializer, so it never ran
            // for the starting value. The enabled state is therefore applied here by hand.
            suffixTextBox.Enabled = customSuffixCheckBox.Checked;
            includeLinkedCheckBox.Enabled = customSuffixCheckBox.Checked;
            groupBox2.Controls.AddRange(new Control[11] { includeSystemFamiliesCheckBox, panel, label2, levelLimitUpDown, label3, customSuffixCheckBox, suffixTextBox, includeLinkedCheckBox, label4, folderTextBox, button2 });
            Label label5 = new Label
            {
                Text = Resources.Strings.aAt(),
                Location = new Point(14, 406),
                Size = new Size(612, 72)
            };
            // Its DialogResult is OK, so clicking it, or pressing Enter through AcceptButton,
            // starts a close that OnFormClosing validates.
            Button button3 = new Button
            {
                Text = Resources.Strings.FN(),
                DialogResult = System.Windows.Forms.DialogResult.OK,
                Location = new Point(468, 490),
                Size = new Size(75, 28)
            };
            Button button4 = new Button
            {
                Text = Resources.Strings.Lk(),
                DialogResult = System.Windows.Forms.DialogResult.Cancel,
                Location = new Point(549, 490),
                Size = new Size(75, 28)
            };
            base.AcceptButton = button3;
            base.CancelButton = button4;
            base.Controls.AddRange(new Control[5] { groupBox, groupBox2, label5, button3, button4 });
            ResumeLayout(performLayout: true);
        }

        /// <summary>
        /// Validates only closes that carry an OK result. Cancel, Escape and the title-bar close
        /// all pass through without reading the controls.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (base.DialogResult == System.Windows.Forms.DialogResult.OK)
            {
                string text = TryBuildSettings(out var result);
                if (text != null)
                {
                    MessageBox.Show(this, text, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    e.Cancel = true;
                    // e.Cancel keeps the form open. Clearing the result lets the user correct the
                    // input and press OK again.
                    base.DialogResult = System.Windows.Forms.DialogResult.None;
                    return;
                }
                SetSettings(result);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Returns an error message for the first rule that fails, or null on success with result
        /// filled in. On failure, result is a default object that must not be used.
        /// </summary>
        private string TryBuildSettings(out ExportSettings result)
        {
            result = new ExportSettings();
            List<string> list = new List<string>();
            for (int i = 0; i < categoryList.Items.Count; i++)
            {
                if (categoryList.GetItemChecked(i))
                {
                    // Works only because each row index matches the key order in
                    // DefaultCategoryKeys.
                    list.Add(ParameterScheduler.DefaultCategoryKeys[i]);
                }
            }
            // Each piece is trimmed, which also removes a '\r' left by Windows line breaks. Empty
            // pieces and case-insensitive duplicates are dropped, so "Foo; foo,,Bar" adds Foo and
            // Bar.
            foreach (string text in (extraCategoriesTextBox.Text ?? Resources.Strings.q()).Split(new char[3] { ';', '\n', ',' }))
            {
                string item = text.Trim();
                if (item.Length > 0 && !list.Contains(item, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(item);
                }
            }
            // Having no category checked and no extra key given is the one category error.
            if (list.Count == 0)
            {
                return Resources.Strings.aAU();
            }
            string suffix = (suffixTextBox.Text ?? Resources.Strings.q()).Trim();
            // An empty or invalid suffix is an error only while the custom suffix option is
            // checked.
            if (customSuffixCheckBox.Checked)
            {
                if (suffix.Length == 0)
                {
                    return Resources.Strings.aAu();
                }
                if (suffix.IndexOfAny(InvalidSuffixChars) >= 0)
                {
                    return Resources.Strings.aAV();
                }
            }
            result.SelectedCategories = list;
            result.IncludeSystemFamilies = includeSystemFamiliesCheckBox.Checked;
            result.UseAlternateMode = alternateModeRadio.Checked;
            result.LevelLimit = (int)levelLimitUpDown.Value;
            result.UseCustomSuffix = customSuffixCheckBox.Checked;
            // A blank suffix is stored as the default rather than as an empty string, even when
            // the option is off.
            result.CustomSuffix = ((suffix.Length > 0) ? suffix : Resources.Strings.we());
            result.IncludeLinked = includeLinkedCheckBox.Checked;
            string folder = (folderTextBox.Text ?? Resources.Strings.q()).Trim();
            // A blank folder name becomes the default, so FolderName is never empty when it leaves
            // this dialog.
            result.FolderName = ((folder.Length > 0) ? folder : Resources.Strings.wF());
            return null;
        }

        /// <summary>
        /// Checks every default category and clears the extra keys, so the selection is exactly the
        /// default list.
        /// </summary>
        private void OnSelectAllClick(object sender, EventArgs e)
        {
            for (int i = 0; i < categoryList.Items.Count; i++)
            {
                categoryList.SetItemChecked(i, value: true);
            }
            extraCategoriesTextBox.Text = Resources.Strings.q();
        }

        private void OnResetFolderClick(object sender, EventArgs e)
        {
            folderTextBox.Text = Resources.Strings.wF();
        }

        /// <summary>
        /// Keeps the suffix box and the linked-files option usable only while the custom suffix
        /// option is checked.
        /// </summary>
        private void OnCustomSuffixCheckedChanged(object sender, EventArgs e)
        {
            suffixTextBox.Enabled = customSuffixCheckBox.Checked;
            includeLinkedCheckBox.Enabled = customSuffixCheckBox.Checked;
        }
    }
}
