/*
 * Shared helpers for the forms. They format and parse numbers, read and write a key=value settings
 * file with typed getters, and build form layouts through FormPanel. They also create styled
 * buttons, text boxes, flat-bordered combo boxes and grids that accept clipboard paste, and turn
 * (level, text) pairs into sorted findings. Dictionaries from ReadSettingsFile feed GetDouble,
 * GetString and GetBool, and the row triples from AddField and AddWideField feed SetRowVisible.
 * File access, border painting and grid paste swallow their exceptions, and number parsing reports
 * bad input as NaN instead of throwing.
 */
using System.Linq;

namespace Hydraulics
{
    internal static class UiHelpers
    {
        /// <summary>
        /// Culture used for displaying numbers and for turning grid cell values into text; its name
        /// comes from a resource string. Settings values use the invariant culture instead.
        /// </summary>
        internal static readonly System.Globalization.CultureInfo NumberCulture = new System.Globalization.CultureInfo(Resources.Strings.CQ());

        /// <summary>The control's DPI; 96 where Windows Forms has no Control.DeviceDpi (Mono).</summary>
        internal static int DeviceDpi(System.Windows.Forms.Control control)
        {
            try { return ReadDeviceDpi(control); }
            catch (System.MissingMethodException) { return 96; }
        }

        // Kept apart and not inlined: a method that reads the missing member fails as it is compiled.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(System.Windows.Forms.Control control) => control.DeviceDpi;

        /// <summary>
        /// NaN and infinities give a resource placeholder text instead of a number. Otherwise the
        /// format string is a resource prefix followed by the digit count, so decimals = 2 appends
        /// "2", and it is applied with NumberCulture.
        /// </summary>
        internal static string FormatNumber(double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            return Resources.Strings.Dt();

            return value.ToString(Resources.Strings.Cp() + decimals, NumberCulture);
        }

        /// <summary>
        /// Null gives the same placeholder as NaN; any other value is passed to FormatNumber.
        /// </summary>
        internal static string FormatNullableNumber(double? value, int decimals)
        {
            if (value == null)
            return Resources.Strings.Dt();

            return FormatNumber(value.Value, decimals);
        }

        /// <summary>
        /// Formats with the invariant culture, the same culture GetDouble parses with, so text
        /// produced here reads back the same under any system locale.
        /// </summary>
        internal static string FormatDouble(double value)
        {
            return value.ToString(Resources.Strings.Lx(), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Never throws on bad text: text that is empty after cleanup, or that double.TryParse
        /// rejects, gives NaN, the "no number" result. Null is first replaced by a resource string,
        /// then the text is trimmed and every occurrence of another resource string is removed.
        /// </summary>
        internal static double ParseNumber(string text)
        {
            text = (text ?? Resources.Strings.q()).Trim().Replace(Resources.Strings.es(), Resources.Strings.q());
            if (text.Length == 0) return double.NaN;
            // Only when the text contains a certain resource string is a further resource string
            // removed and every comma turned into a point. Without this branch a comma makes the
            // invariant Float parse fail, since NumberStyles.Float allows no group separators, so
            // such text returns NaN.
            if (text.Contains(Resources.Strings.LY())) text = text.Replace(Resources.Strings.F(), Resources.Strings.q()).Replace(',', '.');
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double result) ? result : double.NaN;
        }

        /// <summary>
        /// NaN gives a resource text. Math.Round uses round-half-to-even, so with decimals 2 the
        /// value 0.125 becomes 0.12, not 0.13; the rounded value is then formatted with
        /// NumberCulture.
        /// </summary>
        internal static string FormatRounded(double value, int decimals = 3)
        {
            return double.IsNaN(value) ? Resources.Strings.q() : System.Math.Round(value, decimals).ToString(Resources.Strings.Ly(), NumberCulture);
        }

        /// <summary>
        /// Keys compare case-insensitively, so "Width" and "width" are one entry and the later line
        /// wins. A missing file gives an empty dictionary. Any exception is swallowed, which also
        /// leaves the dictionary empty, because every line is read before the loop starts.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, string> ReadSettingsFile(string path)
        {
            System.Collections.Generic.Dictionary<string, string> values =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                if (System.IO.File.Exists(path))
                foreach (string line in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    int separator = line.IndexOf('=');
                    // A line needs an '=' after at least one character and must not start with
                    // either of two resource prefixes. The split is at the first '=', so "a = b=c"
                    // gives key "a" and value "b=c".
                    if (separator > 0 && !line.StartsWith(Resources.Strings.Cn()) && !line.StartsWith(Resources.Strings.Kz()))
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            catch
            {
            }
            return values;
        }

        /// <summary>
        /// Writes a header line and one key=value line per item as UTF-8 without a byte-order mark,
        /// replacing the whole file. Any exception, from creating the folder or from writing, is
        /// swallowed, so callers get no sign of failure.
        /// </summary>
        internal static void WriteSettingsFile(string path, string header, System.Collections.Generic.IEnumerable<(string, string)> itens)
        {
            try
            {
                // Creates any missing folders; an existing folder is left as it is.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.Text.StringBuilder builder = new System.Text.StringBuilder(Resources.Strings.KG() + header + Resources.Strings.Kc());
                foreach ((string key, string value) in itens)
                builder.Append(key).Append('=').Append((value ?? Resources.Strings.q()).Replace(Resources.Strings.LZ(), Resources.Strings.es()).Replace(Resources.Strings.Lz(), Resources.Strings.es()))
                .Append(Resources.Strings.Kc());
                System.IO.File.WriteAllText(path, builder.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing key and text that the invariant Float parse rejects both give fallback.
        /// </summary>
        internal static double GetDouble(System.Collections.Generic.Dictionary<string, string> values, string key, double fallback)
        {
            return values.TryGetValue(key, out string text) && double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double result) ? result : fallback;
        }

        /// <summary>
        /// A present key returns its stored text, even if that text has no characters; only a
        /// missing key gives fallback.
        /// </summary>
        internal static string GetString(System.Collections.Generic.Dictionary<string, string> values, string key, string fallback)
        {
            return values.TryGetValue(key, out string text) ? text : fallback;
        }

        /// <summary>
        /// Fallback applies only to a missing key. A present value is true when it equals one
        /// resource string exactly or another ignoring case, and any other text gives false.
        /// </summary>
        internal static bool GetBool(System.Collections.Generic.Dictionary<string, string> values, string key, bool fallback)
        {
            return !values.TryGetValue(key, out string text)
            ? fallback
            : text == Resources.Strings.Ff() || text.Equals(Resources.Strings.H(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scrolling white panel that lays out a form from top to bottom in a three-column table of
        /// caption, field and unit. Each Add method puts its controls in row nextRow and then moves
        /// nextRow on, so rows appear in the order the methods are called.
        /// </summary>
        internal sealed class FormPanel : System.Windows.Forms.Panel
        {
            public readonly System.Windows.Forms.TableLayoutPanel Layout;
            /// <summary>
            /// The next free table row; only the Add methods change it.
            /// </summary>
            private int nextRow;

            public FormPanel()
            {
                AutoScroll = true;
                BackColor = System.Drawing.Color.White;
                Padding = new System.Windows.Forms.Padding(14, 6, 10, 10);
                Layout = new System.Windows.Forms.TableLayoutPanel
                {
                    ColumnCount = 3,
                    AutoSize = true,
                    AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                    Dock = System.Windows.Forms.DockStyle.Top,
                    BackColor = System.Drawing.Color.White,
                    Margin = new System.Windows.Forms.Padding(0)
                };
                // The two percent columns share the width left after the fixed 46 px unit column,
                // in a 54 to 46 ratio.
                Layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 54f));
                Layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 46f));
                Layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 46f));
                Controls.Add(Layout);
            }

            public System.Windows.Forms.Label AddCaption(string text)
            {
                // The first caption gets a 4 px top margin and every later one gets 14 px, so each
                // group after the first is set apart.
                System.Windows.Forms.Label label = new System.Windows.Forms.Label
                {
                    Text = text, AutoSize = true, Font = new System.Drawing.Font(Resources.Strings.la(), 10f),
                    ForeColor = MainForm.PrimaryColor, Margin = new System.Windows.Forms.Padding(0, nextRow == 0 ? 4 : 14, 0, 4), UseMnemonic = false
                };
                Layout.Controls.Add(label, 0, nextRow);
                Layout.SetColumnSpan(label, 3);
                nextRow++;
                return label;
            }

            /// <summary>
            /// AddCaption reserves a row and advances nextRow. The caption label is then taken out
            /// of the table and placed, with the value label, into a flow panel that goes into that
            /// same row, nextRow - 1.
            /// </summary>
            public System.Windows.Forms.Label AddLabeledValue(string caption, string value)
            {
                System.Windows.Forms.Label captionLabel = AddCaption(caption);
                System.Windows.Forms.FlowLayoutPanel flow = new System.Windows.Forms.FlowLayoutPanel
                {
                    AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, WrapContents = false,
                    Margin = captionLabel.Margin, Padding = new System.Windows.Forms.Padding(0), BackColor = System.Drawing.Color.White
                };
                // The flow panel has already copied the caption's margin, so the 4 px or 14 px top
                // spacing stays with the row, while the caption's own margin inside the flow panel
                // drops to 0.
                Layout.Controls.Remove(captionLabel);
                captionLabel.Margin = new System.Windows.Forms.Padding(0);
                // Only the caption label is returned. The value text is a resource prefix followed
                // by value.
                System.Windows.Forms.Label valueLabel = new System.Windows.Forms.Label
                {
                    Text = Resources.Strings.clM() + value, AutoSize = true, ForeColor = MainForm.MutedTextColor, Margin = new System.Windows.Forms.Padding(4, 3, 0, 0), UseMnemonic = false
                };
                flow.Controls.Add(captionLabel);
                flow.Controls.Add(valueLabel);
                Layout.Controls.Add(flow, 0, nextRow - 1);
                Layout.SetColumnSpan(flow, 3);
                return captionLabel;
            }

            /// <summary>
            /// A maximum width of 360 with a height of 0 makes the label wrap at 360 px and grow
            /// downward as needed.
            /// </summary>
            public System.Windows.Forms.Label AddNote(string text)
            {
                System.Windows.Forms.Label label = new System.Windows.Forms.Label
                {
                    Text = text, AutoSize = true, MaximumSize = new System.Drawing.Size(360, 0),
                    ForeColor = MainForm.MutedTextColor, Margin = new System.Windows.Forms.Padding(0, 2, 0, 4), UseMnemonic = false
                };
                Layout.Controls.Add(label, 0, nextRow);
                Layout.SetColumnSpan(label, 3);
                nextRow++;
                return label;
            }

            /// <summary>
            /// Overwrites the field's Anchor and Margin so it stretches across the middle column,
            /// and lets the caption wrap at 190 px. The returned triple has the shape SetRowVisible
            /// expects.
            /// </summary>
            public (System.Windows.Forms.Label, System.Windows.Forms.Control, System.Windows.Forms.Label) AddField(string caption,
            System.Windows.Forms.Control field, string unit = "")
            {
                System.Windows.Forms.Label captionLabel = new System.Windows.Forms.Label
                {
                    Text = caption, AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Left,
                    ForeColor = MainForm.TextColor, Margin = new System.Windows.Forms.Padding(0, 6, 4, 2), UseMnemonic = false,
                    MaximumSize = new System.Drawing.Size(190, 0)
                };
                field.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
                field.Margin = new System.Windows.Forms.Padding(0, 3, 4, 3);
                System.Windows.Forms.Label unitLabel = new System.Windows.Forms.Label
                {
                    Text = unit, AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Left,
                    ForeColor = MainForm.MutedTextColor, Margin = new System.Windows.Forms.Padding(0, 6, 0, 2), UseMnemonic = false
                };
                Layout.Controls.Add(captionLabel, 0, nextRow);
                Layout.Controls.Add(field, 1, nextRow);
                Layout.Controls.Add(unitLabel, 2, nextRow);
                nextRow++;
                return (captionLabel, field, unitLabel);
            }

            /// <summary>
            /// Uses two full-width rows, caption above field. The third item is a hidden zero-size
            /// label that is never added to the table, so the tuple matches AddField's shape and
            /// SetRowVisible can toggle it without any visible change.
            /// </summary>
            public (System.Windows.Forms.Label, System.Windows.Forms.Control, System.Windows.Forms.Label) AddWideField(string caption,
            System.Windows.Forms.Control field)
            {
                System.Windows.Forms.Label captionLabel = new System.Windows.Forms.Label
                {
                    Text = caption, AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Left, ForeColor = MainForm.TextColor,
                    Margin = new System.Windows.Forms.Padding(0, 6, 4, 0), UseMnemonic = false, MaximumSize = new System.Drawing.Size(360, 0)
                };
                Layout.Controls.Add(captionLabel, 0, nextRow);
                Layout.SetColumnSpan(captionLabel, 3);
                nextRow++;
                field.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
                field.Margin = new System.Windows.Forms.Padding(0, 3, 4, 3);
                Layout.Controls.Add(field, 0, nextRow);
                Layout.SetColumnSpan(field, 3);
                nextRow++;
                System.Windows.Forms.Label placeholder = new System.Windows.Forms.Label
                { Visible = false, Size = new System.Drawing.Size(0, 0), Margin = new System.Windows.Forms.Padding(0) };
                return (captionLabel, field, placeholder);
            }

            /// <summary>
            /// Places the control as it is configured, spanning all three columns; unlike
            /// AddControl, it changes none of the control's layout properties.
            /// </summary>
            public void AddRow(System.Windows.Forms.Control control)
            {
                Layout.Controls.Add(control, 0, nextRow);
                Layout.SetColumnSpan(control, 3);
                nextRow++;
            }

            /// <summary>
            /// Clears Dock so that the left-right anchor and the given height decide the size: the
            /// control stretches to the table's width at that fixed height.
            /// </summary>
            public System.Windows.Forms.Control AddControl(System.Windows.Forms.Control control, int height)
            {
                control.Dock = System.Windows.Forms.DockStyle.None;
                control.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
                control.Height = height;
                control.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4);
                Layout.Controls.Add(control, 0, nextRow);
                Layout.SetColumnSpan(control, 3);
                nextRow++;
                return control;
            }
        }

        /// <summary>
        /// Primary buttons are filled with PrimaryColor and have white text; others are white with
        /// PrimaryColor text and a grey border. AutoSize with a MinimumSize of 104x34 lets long
        /// text widen a button but never shrink it below that size. The font family name is a
        /// resource string, with a resource suffix added for primary buttons.
        /// </summary>
        internal static System.Windows.Forms.Button CreateButton(string text, bool primary)
        {
            System.Windows.Forms.Button button = new System.Windows.Forms.Button
            {
                Text = text, AutoSize = true, MinimumSize = new System.Drawing.Size(104, 34), Height = 34,
                Padding = new System.Windows.Forms.Padding(10, 0, 10, 0), Margin = new System.Windows.Forms.Padding(8, 10, 0, 0),
                FlatStyle = System.Windows.Forms.FlatStyle.Flat, BackColor = primary ? MainForm.PrimaryColor : System.Drawing.Color.White,
                ForeColor = primary ? System.Drawing.Color.White : MainForm.PrimaryColor, Cursor = System.Windows.Forms.Cursors.Hand,
                Font = new System.Drawing.Font(Resources.Strings.cT() + (primary ? Resources.Strings.lA() : Resources.Strings.q()), 9f),
                UseMnemonic = false
            };
            button.FlatAppearance.BorderColor = primary ? MainForm.PrimaryColor : System.Drawing.Color.FromArgb(190, 198, 210);
            button.FlatAppearance.MouseOverBackColor = primary ? MainForm.PrimaryHoverColor : MainForm.LightenColor(MainForm.PrimaryColor, 0.92f);
            return button;
        }

        internal static System.Windows.Forms.TextBox CreateTextBox(string text = "")
        {
            return new System.Windows.Forms.TextBox
            { Text = text, TextAlign = System.Windows.Forms.HorizontalAlignment.Right, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle };
        }

        /// <summary>
        /// Combo box that draws a one-pixel border over its edge after the normal painting, dark
        /// grey when enabled and light grey when disabled.
        /// </summary>
        internal sealed class FlatComboBox : System.Windows.Forms.ComboBox
        {
            internal static readonly System.Drawing.Color EnabledBorderColor = System.Drawing.Color.FromArgb(122, 122, 122);
            internal static readonly System.Drawing.Color DisabledBorderColor = System.Drawing.Color.FromArgb(190, 190, 190);
            private const int WmPaint = 0xF;
            private const int WmNcPaint = 0x85;
            private const int WmPrint = 0x317;
            private const int WmPrintClient = 0x318;

            protected override void WndProc(ref System.Windows.Forms.Message message)
            {
                // Base painting runs first so the border is drawn on top of it. WM_PAINT and
                // WM_NCPAINT draw to the window itself. WM_PRINT and WM_PRINTCLIENT carry a device
                // context in WParam and are drawn there, and they are skipped when WParam is zero.
                base.WndProc(ref message);
                bool isPaint = message.Msg == WmPaint || message.Msg == WmNcPaint;
                bool isPrint = (message.Msg == WmPrint || message.Msg == WmPrintClient) && !(message.WParam == System.IntPtr.Zero);
                if (!isPaint && !isPrint)
                return;
                // Any exception from creating the Graphics object or drawing the border is
                // swallowed, so WndProc never throws because of the border.
                try
                {
                    using (System.Drawing.Graphics graphics = isPrint
                    ? System.Drawing.Graphics.FromHdc(message.WParam) : System.Drawing.Graphics.FromHwnd(base.Handle))
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(base.Enabled ? EnabledBorderColor : DisabledBorderColor))
                    graphics.DrawRectangle(pen, 0, 0, base.Width - 1, base.Height - 1);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Repaints so the border switches between the enabled and disabled colours at once.
            /// </summary>
            protected override void OnEnabledChanged(System.EventArgs e)
            {
                base.OnEnabledChanged(e);
                Invalidate();
            }
        }

        /// <summary>
        /// DropDownList allows only the listed items to be chosen. With at least one item the first
        /// is selected; with none, SelectedIndex stays -1.
        /// </summary>
        internal static System.Windows.Forms.ComboBox CreateComboBox(params string[] itens)
        {
            FlatComboBox combo = new FlatComboBox
            {
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, FlatStyle = System.Windows.Forms.FlatStyle.Flat
            };
            combo.Items.AddRange(itens);
            if (itens.Length > 0)
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Takes the triple from AddField or AddWideField and shows or hides all three controls
        /// together.
        /// </summary>
        internal static void SetRowVisible((System.Windows.Forms.Label Caption, System.Windows.Forms.Control Field, System.Windows.Forms.Label Suffix) row, bool visible)
        {
            row.Caption.Visible = visible;
            row.Field.Visible = visible;
            row.Suffix.Visible = visible;
        }

        /// <summary>
        /// Each header becomes both the column's name and its header text, and every column is
        /// unsortable and right-aligned. Users cannot add, delete or resize rows, so the caller
        /// creates the rows, and a paste only fills cells that already exist.
        /// </summary>
        internal static System.Windows.Forms.DataGridView CreateGrid(params string[] colunas)
        {
            System.Windows.Forms.DataGridView grid = new System.Windows.Forms.DataGridView
            {
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, BackgroundColor = System.Drawing.Color.White,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
                AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                EnableHeadersVisualStyles = false, GridColor = MainForm.BorderColor, EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystrokeOrF2
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = MainForm.BackgroundColor;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = MainForm.PrimaryColor;
            grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font(Resources.Strings.la(), 8.5f);
            grid.DefaultCellStyle.SelectionBackColor = MainForm.LightenColor(MainForm.PrimaryColor, 0.8f);
            grid.DefaultCellStyle.SelectionForeColor = MainForm.TextColor;
            foreach (string header in colunas)
            {
                int index = grid.Columns.Add(header, header);
                grid.Columns[index].SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
                grid.Columns[index].DefaultCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
            }
            // Ctrl+V pastes tab-separated clipboard text starting at the current cell, or at row
            // 0, column 0 when there is no current cell. Lines go down and tab-separated parts go
            // right; anything past the last row or column is dropped, and no rows are added.
            grid.KeyDown += delegate(object s, System.Windows.Forms.KeyEventArgs e)
            {
                if (!e.Control || e.KeyCode != System.Windows.Forms.Keys.V)
                return;
                try
                {
                    string text = System.Windows.Forms.Clipboard.GetText();
                    if (string.IsNullOrEmpty(text))
                    return;
                    int startRow = grid.CurrentCell?.RowIndex ?? 0;
                    int startColumn = grid.CurrentCell?.ColumnIndex ?? 0;
                    // A resource string is removed and the text is split on '\n'. Empty lines are
                    // dropped, so a blank line does not leave an empty row and a trailing newline
                    // adds nothing.
                    System.Collections.Generic.List<string> lines = text.Replace(Resources.Strings.LZ(), Resources.Strings.q()).Split('\n').Where(delegate(string p)
                    {
                        return p.Length > 0;
                    }).ToList();
                    for (int lineIndex = 0; lineIndex < lines.Count && startRow + lineIndex < grid.Rows.Count; lineIndex++)
                    {
                        string[] cells = lines[lineIndex].Split('\t');
                        // Read-only columns are skipped but still use up their position. For
                        // example, with the current cell at row 2, column 1 on a 4-row, 3-column
                        // grid, pasting 3 lines of 2 parts each fills rows 2 and 3 in columns 1
                        // and 2, and the third line is dropped.
                        for (int cellIndex = 0; cellIndex < cells.Length && startColumn + cellIndex < grid.Columns.Count; cellIndex++)
                        if (!grid.Columns[startColumn + cellIndex].ReadOnly)
                        grid.Rows[startRow + lineIndex].Cells[startColumn + cellIndex].Value = cells[cellIndex].Trim();
                    }
                    // Set only after a successful paste. Empty clipboard text, or a swallowed
                    // exception, leaves the key unhandled.
                    e.Handled = true;
                }
                catch
                {
                }
            };
            return grid;
        }

        /// <summary>
        /// The cell value is turned into text with NumberCulture and then read by ParseNumber, so
        /// unreadable content gives NaN rather than an exception.
        /// </summary>
        internal static double GetCellNumber(System.Windows.Forms.DataGridView grid, int row, int column)
        {
            return ParseNumber(System.Convert.ToString(grid.Rows[row].Cells[column].Value, NumberCulture));
        }

        /// <summary>
        /// Turns (level, text) pairs into findings ordered from the highest level down. When no
        /// item has level 1 or above, a Level -1 item titled emptyTitle is added at the front, so
        /// the list is never empty.
        /// </summary>
        internal static System.Collections.Generic.List<MainForm.Finding> BuildItems(System.Collections.Generic.IEnumerable<(int, string)> entries, string emptyTitle)
        {
            System.Collections.Generic.List<MainForm.Finding> items = new System.Collections.Generic.List<MainForm.Finding>();
            foreach ((int level, string text) in entries)
            {
                // The text is split at the first ordinal match of a resource separator: the title
                // is the part before it and the detail runs from the separator on, both trimmed.
                // With no match, or a match at index 0, the whole text is the title and Detail is
                // null.
                int separator = text.IndexOf(Resources.Strings.lB(), System.StringComparison.Ordinal);
                items.Add(new MainForm.Finding { Level = level, Title = (separator > 0
                    ? text.Substring(0, separator)
                    : text).Trim(), Detail = separator > 0
                    ? text.Substring(separator).Trim() : null });
            }
            // Sorts by Level in descending order, so levels 0, 2, 1 come out as 2, 1, 0. List.Sort
            // is not stable, so items with equal levels may change order.
            items.Sort(delegate(MainForm.Finding p, MainForm.Finding q)
            {
                return q.Level.CompareTo(p.Level);
            });
            // For example, if every entry has level 0, the result is the placeholder first,
            // followed by those entries.
            if (!items.Any(delegate(MainForm.Finding p)
            {
                return p.Level >= 1;
            }))
            items.Insert(0, new MainForm.Finding { Level = -1, Title = emptyTitle });
            return items;
        }
    }
}
