using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Geometry
{
    /// <summary>
    /// The options dialog of the family cleanup: a message, a text box (the name prefix), a check
    /// box and one button per choice; and the prefix kept between runs.
    /// </summary>
    internal static class SettingsDialogHelper
    {
        private static string PrefixFilePath => Path.Combine(Catalog.AppConfig.AppDataFolder(), "limpar_familia_prefixo.txt");

        /// <summary>The prefix saved by the last run, or empty when none was saved or it cannot be read.</summary>
        internal static string LoadDefaultValue()
        {
            try { return File.Exists(PrefixFilePath) ? File.ReadAllText(PrefixFilePath, Encoding.UTF8).Trim() : string.Empty; }
            catch { return string.Empty; }
        }

        internal static void SaveDefaultValue(string value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PrefixFilePath));
                File.WriteAllText(PrefixFilePath, (value ?? string.Empty).Trim(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>The name with the prefix in front; a name that already starts with it comes back unchanged.</summary>
        internal static string EnsurePrefix(string prefix, string name)
        {
            prefix = prefix ?? string.Empty;
            name = name ?? string.Empty;
            return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? name : prefix + name;
        }

        /// <summary>
        /// Shows the dialog. Each button is a text and an optional tool tip. Returns the index of the
        /// button pressed, with the text and check box as the user left them; -1 when the dialog is
        /// closed without a button, and then text and check keep their values.
        /// </summary>
        internal static int ShowOptionsDialog(IWin32Window owner, string title, string caption, string message, List<Tuple<string, string>> buttons,
            int defaultButton, ref string text, string checkText, ref bool check)
        {
            using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(460, 190) })
            {
                var messageLabel = new Label { Text = message, Location = new Point(12, 12), Size = new Size(436, 48) };
                var captionLabel = new Label { Text = caption, Location = new Point(12, 66), AutoSize = true };
                var textBox = new TextBox { Name = "text", Text = text ?? string.Empty, Location = new Point(12, 86), Width = 436 };
                var checkBox = new CheckBox { Name = "check", Text = checkText, Checked = check, Location = new Point(12, 116), AutoSize = true };
                form.Controls.AddRange(new Control[] { messageLabel, captionLabel, textBox, checkBox });
                int chosen = -1;
                var tip = new ToolTip();
                int right = 448;
                var cancel = new Button { Text = Resources.Strings.Lk(), DialogResult = DialogResult.Cancel, Size = new Size(90, 26) };
                cancel.Location = new Point(right - cancel.Width, 152);
                form.Controls.Add(cancel);
                form.CancelButton = cancel;
                right = cancel.Left - 8;
                for (int i = buttons.Count - 1; i >= 0; i--)
                {
                    int index = i;
                    var button = new Button { Text = buttons[i].Item1, AutoSize = true, Height = 26 };
                    button.Width = Math.Max(90, TextRenderer.MeasureText(button.Text, button.Font).Width + 20);
                    button.Location = new Point(right - button.Width, 152);
                    right = button.Left - 8;
                    if (buttons[i].Item2 != null) tip.SetToolTip(button, buttons[i].Item2);
                    button.Click += (s, e) => { chosen = index; form.DialogResult = DialogResult.OK; };
                    form.Controls.Add(button);
                    if (index == defaultButton) form.AcceptButton = button;
                }
                if ((owner != null ? form.ShowDialog(owner) : form.ShowDialog()) != DialogResult.OK || chosen < 0) return -1;
                text = textBox.Text.Trim();
                check = checkBox.Checked;
                return chosen;
            }
        }
    }
}
