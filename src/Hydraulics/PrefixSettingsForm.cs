/*
 * A modal WinForms dialog that lets the user pick a parameter name for prefixes, edit a grid of
 * prefix-to-kind mappings and choose instance or type mode. The static GetParameterNames gathers
 * text parameter names from a Revit document, and the caller passes them to the constructor. Grid
 * edits go through OnCellValueChanged, which uppercases prefixes and re-derives the kind unless
 * the row's Tag marks the kind as fixed. The suppressEvents flag keeps the code's own cell writes
 * from re-entering that handler. Only closing with OK runs validation in OnFormClosing and stores
 * the rows, so GetEntries stays null until then.
 */
using System.Linq;

namespace Hydraulics
{
    internal sealed class PrefixSettingsForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// ValidateEntries rejects any prefix that contains one of these characters;
        /// PrefixSettingsStore.Load splits stored mappings on ';' and ':'.
        /// </summary>
        private static readonly char[] InvalidPrefixChars = new[] { ',', ';', ':', '=', '#' };

        /// <summary>
        /// Validated mappings, assigned only when the dialog closes with OK and every row passes;
        /// null before that.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> entries;

        private const string PrefixColumn = "Prefixo";

        private const string TypeColumn = "Tipo";

        /// <summary>
        /// True while the code itself adds or rewrites grid rows, so OnCellValueChanged returns at
        /// once instead of reacting to those writes.
        /// </summary>
        private bool suppressEvents;

        private readonly System.Windows.Forms.ComboBox prefixComboBox;

        private readonly System.Windows.Forms.RadioButton instanceRadioButton;

        private readonly System.Windows.Forms.RadioButton typeRadioButton;

        private readonly System.Windows.Forms.DataGridView grid;

        /// <summary>
        /// Returns the trimmed combo box text; blank or whitespace-only text falls back to the
        /// display label of the built-in comments parameter.
        /// </summary>
        public string GetPrefix()
        {
            if (!string.IsNullOrWhiteSpace(this.prefixComboBox.Text))
            {
                return this.prefixComboBox.Text.Trim();
            }

            return PrefixSettingsForm.GetPrefixLabel();
        }

        public bool IsTypeMode()
        {
            return this.typeRadioButton.Checked;
        }

        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> GetEntries()
        {
            return this.entries;
        }

        private void SetEntries(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> value)
        {
            this.entries = value;
        }

        /// <summary>
        /// Asks Revit for the display label of the built-in instance comments parameter. Any
        /// exception, or a null or empty label, falls back to a resource string, so a non-empty
        /// name is returned whenever that resource string is non-empty.
        /// </summary>
        public static string GetPrefixLabel()
        {
            try
            {
                var label = Autodesk.Revit.DB.LabelUtils.GetLabelFor(
                    Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (!string.IsNullOrEmpty(label))
                {
                    return label;
                }
            }
            catch
            {
            }

            return Resources.Strings.VL();
        }

        /// <summary>
        /// Same lookup as GetPrefixLabel, for the built-in Mark parameter, with its own
        /// resource-string fallback.
        /// </summary>
        private static string GetMarkLabel()
        {
            try
            {
                var label = Autodesk.Revit.DB.LabelUtils.GetLabelFor(
                    Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_MARK);
                if (!string.IsNullOrEmpty(label))
                {
                    return label;
                }
            }
            catch
            {
            }

            return Resources.Strings.WW();
        }

        /// <summary>
        /// Collects names of string-storage parameters on placed family instances, plus parameter
        /// bindings that are instance bindings of text type. Names are deduplicated with ordinal
        /// comparison. The comments label and the mark label always come first, and the rest
        /// follow, sorted case-insensitively with the current culture. Every stage swallows its own
        /// exceptions, so a failure in the document still yields whatever names were found before
        /// it, plus the two labels.
        /// </summary>
        public static System.Collections.Generic.List<string> GetParameterNames(Autodesk.Revit.DB.Document document)
        {
            var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            try
            {
                var count = 0;
                foreach (Autodesk.Revit.DB.FamilyInstance instance in new Autodesk.Revit.DB.FilteredElementCollector(document)
                                 .OfClass(typeof(Autodesk.Revit.DB.FamilyInstance)).WhereElementIsNotElementType())
                {
                    // The 5001st instance breaks the loop, so at most 5000 instances are read;
                    // this bounds the time spent on large models.
                    if (++count > 5000)
                    {
                        break;
                    }

                    foreach (Autodesk.Revit.DB.Parameter parameter in instance.Parameters)
                    {
                        // A parameter whose properties throw is skipped, and the scan carries on
                        // with the next one.
                        try
                        {
                            if (parameter.StorageType == Autodesk.Revit.DB.StorageType.String && parameter.Definition != null
                                && !string.IsNullOrWhiteSpace(parameter.Definition.Name))
                            {
                                names.Add(parameter.Definition.Name);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Bindings can name parameters that none of the scanned instances carry, for
                // example when the instance cap was hit or no instance has them yet.
                var iterator = document.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    try
                    {
                        if (iterator.Key != null && iterator.Current is Autodesk.Revit.DB.InstanceBinding
                            && iterator.Key.GetDataType() == Autodesk.Revit.DB.SpecTypeId.String.Text)
                        {
                            names.Add(iterator.Key.Name);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            var prefixLabel = PrefixSettingsForm.GetPrefixLabel();
            var markLabel = PrefixSettingsForm.GetMarkLabel();
            // Both labels are taken out of the set because the result places them at the head;
            // without this they could also appear a second time in the sorted tail.
            names.Remove(prefixLabel);
            names.Remove(markLabel);
            var result = new System.Collections.Generic.List<string> { prefixLabel, markLabel };
            // Sorts by the name itself through a cached identity key selector, ignoring case; for
            // example "b", "A" and "c" come out as "A", "b", "c".
            result.AddRange(names.OrderBy(PrefixSettingsForm.GridHandlers.OrderKeySelector ?? (PrefixSettingsForm.GridHandlers.OrderKeySelector = new System.Func<string, string>(PrefixSettingsForm.GridHandlers.Instance.Identity)),
                System.StringComparer.CurrentCultureIgnoreCase));
            return result;
        }

        /// <summary>
        /// Builds the whole layout in code. It fills the combo box with parameterNames and shows
        /// prefix, or the comments label when prefix is blank. The radio buttons follow typeMode.
        /// The grid gets initialEntries, or the exporter's default mappings when initialEntries is
        /// null or empty.
        /// </summary>
        public PrefixSettingsForm(System.Collections.Generic.IList<string> parameterNames, string prefix, bool typeMode,
            System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> initialEntries)
        {
            // Layout stays suspended while the controls are created and placed; ResumeLayout(true)
            // at the end performs one layout pass.
            base.SuspendLayout();
            // With a 96 DPI base and Dpi scale mode, the fixed pixel positions below are scaled to
            // the screen's actual DPI.
            base.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Font = new System.Drawing.Font(Resources.Strings.cT(), 9f);
            this.Text = Resources.Strings.Ww();
            base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.ShowInTaskbar = false;
            base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            base.ClientSize = new System.Drawing.Size(480, 470);
            var prefixLabel = new System.Windows.Forms.Label
            {
                Text = Resources.Strings.WX(),
                Location = new System.Drawing.Point(14, 12),
                AutoSize = true
            };
            // DropDown style lets the user type a name that is not in the list, while autocomplete
            // still suggests names from the items.
            this.prefixComboBox = new System.Windows.Forms.ComboBox
            {
                Location = new System.Drawing.Point(16, 34),
                Size = new System.Drawing.Size(448, 23),
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown,
                AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems,
                MaxDropDownItems = 20
            };
            foreach (var name in parameterNames)
            {
                this.prefixComboBox.Items.Add(name);
            }

            this.prefixComboBox.Text = string.IsNullOrWhiteSpace(prefix) ? PrefixSettingsForm.GetPrefixLabel() : prefix;
            var mappingGroup = new System.Windows.Forms.GroupBox
            {
                Text = Resources.Strings.Wx(),
                Location = new System.Drawing.Point(16, 68),
                Size = new System.Drawing.Size(448, 218)
            };
            // With AllowUserToAddRows off, rows come only from FillRows and AddRow; deleting is
            // allowed through the keyboard as well as the Remove button.
            this.grid = new System.Windows.Forms.DataGridView
            {
                Location = new System.Drawing.Point(12, 24),
                Size = new System.Drawing.Size(300, 180),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = true,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect,
                EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter,
                AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = System.Drawing.SystemColors.Window,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
            };
            // The prefix column's Name is the same resource string that the handlers and
            // ValidateEntries use to find the prefix cell. Input is capped at 12 characters.
            this.grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = Resources.Strings.WY(),
                HeaderText = Resources.Strings.WY(),
                MaxInputLength = 12,
                FillWeight = 55f,
                SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable
            });
            // The kind column offers exactly two items, and ValidateEntries accepts only these two
            // strings as a kind; any other value is re-derived from the prefix.
            var kindColumn = new System.Windows.Forms.DataGridViewComboBoxColumn
            {
                Name = Resources.Strings.cV(),
                HeaderText = Resources.Strings.cV(),
                FillWeight = 45f,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            kindColumn.Items.AddRange(Resources.Strings.VH(), Resources.Strings.Vk());
            this.grid.Columns.Add(kindColumn);
            // The handlers are stateless, so one delegate is created on first use and kept in a
            // static field that every form instance shares.
            this.grid.EditingControlShowing += PrefixSettingsForm.GridHandlers.EditingControlShowingHandler ?? (PrefixSettingsForm.GridHandlers.EditingControlShowingHandler = new System.Windows.Forms.DataGridViewEditingControlShowingEventHandler(PrefixSettingsForm.GridHandlers.Instance.UpperCaseEditor));
            // Makes combo box choices commit right away, so CellValueChanged sees them before the
            // cell loses focus.
            this.grid.CurrentCellDirtyStateChanged += this.OnCurrentCellDirtyStateChanged;
            this.grid.CellValueChanged += this.OnCellValueChanged;
            // Suppresses the grid's default exception on a data error, such as a cell value that
            // is not among the combo box items.
            this.grid.DataError += PrefixSettingsForm.GridHandlers.DataErrorHandler ?? (PrefixSettingsForm.GridHandlers.DataErrorHandler = new System.Windows.Forms.DataGridViewDataErrorEventHandler(PrefixSettingsForm.GridHandlers.Instance.SuppressDataError));
            var addButton = new System.Windows.Forms.Button
            {
                Text = Resources.Strings.RO(),
                Location = new System.Drawing.Point(324, 24),
                Size = new System.Drawing.Size(112, 28)
            };
            var removeButton = new System.Windows.Forms.Button
            {
                Text = Resources.Strings.Ro(),
                Location = new System.Drawing.Point(324, 58),
                Size = new System.Drawing.Size(112, 28)
            };
            var resetButton = new System.Windows.Forms.Button
            {
                Text = Resources.Strings.RQ(),
                Location = new System.Drawing.Point(324, 92),
                Size = new System.Drawing.Size(112, 28)
            };
            var hintLabel = new System.Windows.Forms.Label
            {
                Text = Resources.Strings.Wy(),
                Location = new System.Drawing.Point(324, 128),
                Size = new System.Drawing.Size(116, 76),
                ForeColor = System.Drawing.SystemColors.GrayText
            };
            addButton.Click += this.OnAddClick;
            removeButton.Click += this.OnRemoveClick;
            resetButton.Click += this.OnResetClick;
            mappingGroup.Controls.AddRange(new System.Windows.Forms.Control[] { this.grid, addButton, removeButton, resetButton, hintLabel });
            var modeGroup = new System.Windows.Forms.GroupBox
            {
                Text = Resources.Strings.Ut(),
                Location = new System.Drawing.Point(16, 294),
                Size = new System.Drawing.Size(448, 54)
            };
            this.instanceRadioButton = new System.Windows.Forms.RadioButton
            {
                Text = Resources.Strings.UU(),
                Location = new System.Drawing.Point(14, 22),
                AutoSize = true,
                Checked = !typeMode
            };
            this.typeRadioButton = new System.Windows.Forms.RadioButton
            {
                Text = Resources.Strings.WZ(),
                Location = new System.Drawing.Point(200, 22),
                AutoSize = true,
                Checked = typeMode
            };
            modeGroup.Controls.Add(this.instanceRadioButton);
            modeGroup.Controls.Add(this.typeRadioButton);
            var noteLabel = new System.Windows.Forms.Label
            {
                Text = Resources.Strings.Wz(),
                Location = new System.Drawing.Point(14, 358),
                Size = new System.Drawing.Size(452, 36)
            };
            // DialogResult OK closes the form, and the validation in OnFormClosing can keep it
            // open.
            var okButton = new System.Windows.Forms.Button
            {
                Text = Resources.Strings.FN(),
                DialogResult = System.Windows.Forms.DialogResult.OK,
                Location = new System.Drawing.Point(308, 428),
                Size = new System.Drawing.Size(75, 28)
            };
            var cancelButton = new System.Windows.Forms.Button
            {
                Text = Resources.Strings.Lk(),
                DialogResult = System.Windows.Forms.DialogResult.Cancel,
                Location = new System.Drawing.Point(389, 428),
                Size = new System.Drawing.Size(75, 28)
            };
            base.AcceptButton = okButton;
            base.CancelButton = cancelButton;
            base.Controls.AddRange(new System.Windows.Forms.Control[] { prefixLabel, this.prefixComboBox, mappingGroup, modeGroup, noteLabel, okButton, cancelButton });
            // The grid is filled last, after every handler is attached; FillRows sets
            // suppressEvents, so these rows do not trigger reclassification.
            this.FillRows(initialEntries != null && initialEntries.Count > 0
                ? initialEntries
                : PvCoordinateExporter.DefaultColumnMappings());
            base.ResumeLayout(true);
        }

        /// <summary>
        /// Replaces every row. Any pending edit is cancelled before the clear, so the editing
        /// control cannot write into a removed row. Each row's kind is normalised: only a value
        /// equal to the second kind string keeps it, and anything else, including null, becomes the
        /// first kind string. Every row is tagged as having a fixed kind, so later prefix edits do
        /// not overwrite it.
        /// </summary>
        private void FillRows(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> rows)
        {
            this.grid.CancelEdit();
            this.grid.Rows.Clear();
            this.suppressEvents = true;
            try
            {
                foreach (var entry in rows)
                {
                    var index = this.grid.Rows.Add(entry.Key,
                        entry.Value == Resources.Strings.Vk() ? Resources.Strings.Vk() : Resources.Strings.VH());
                    this.grid.Rows[index].Tag = Resources.Strings.Fb();
                }
            }
            finally
            {
                this.suppressEvents = false;
            }
        }

        /// <summary>
        /// Commits any pending edit, then adds a row with the placeholder prefix and the first kind
        /// string. The row gets a different Tag, so its kind keeps following the prefix until the
        /// user picks a kind. The new prefix cell is then opened for editing.
        /// </summary>
        private void AddRow()
        {
            this.grid.EndEdit();
            this.suppressEvents = true;
            int index;
            try
            {
                index = this.grid.Rows.Add(Resources.Strings.q(), Resources.Strings.VH());
                this.grid.Rows[index].Tag = Resources.Strings.wA();
            }
            finally
            {
                this.suppressEvents = false;
            }

            // This runs after suppressEvents is cleared, so the user's typing in the new cell is
            // handled normally.
            this.grid.CurrentCell = this.grid.Rows[index].Cells[Resources.Strings.WY()];
            this.grid.BeginEdit(true);
        }

        /// <summary>
        /// The edit is cancelled first, so an in-progress value is not committed into the row being
        /// removed. Nothing happens when there is no current row.
        /// </summary>
        private void RemoveCurrentRow()
        {
            this.grid.CancelEdit();
            var row = this.grid.CurrentRow;
            if (row != null && !row.IsNewRow)
            {
                this.grid.Rows.Remove(row);
            }
        }

        /// <summary>
        /// Ignores the code's own writes and header cells (row index -1). A change in the kind
        /// column marks the row's kind as fixed. A change in the prefix column trims and uppercases
        /// the value, for example " ab " becomes "AB". If the kind is not fixed, it is then
        /// re-derived with ClassifyKind. Changes in other columns are ignored.
        /// </summary>
        private void OnCellValueChanged(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            if (this.suppressEvents || e.RowIndex < 0)
            {
                return;
            }

            var row = this.grid.Rows[e.RowIndex];
            if (this.grid.Columns[e.ColumnIndex]!.Name == Resources.Strings.cV())
            {
                row.Tag = Resources.Strings.Fb();
                return;
            }

            if (this.grid.Columns[e.ColumnIndex]!.Name != Resources.Strings.WY())
            {
                return;
            }

            var value = (System.Convert.ToString(row.Cells[Resources.Strings.WY()].Value) ?? Resources.Strings.q()).Trim()
                .ToUpperInvariant();
            // Writing the normalised value back would raise CellValueChanged again, so events are
            // suppressed around the write and the kind update.
            this.suppressEvents = true;
            try
            {
                row.Cells[Resources.Strings.WY()].Value = value;
                if (!Resources.Strings.Fb().Equals(row.Tag))
                {
                    row.Cells[Resources.Strings.cV()].Value = PvCoordinateExporter.ClassifyKind(value);
                }
            }
            finally
            {
                this.suppressEvents = false;
            }
        }

        /// <summary>
        /// Runs validation only when closing with OK. EndEdit first commits the text still being
        /// typed, so validation sees it. On an error the message is shown, the close is cancelled
        /// and DialogResult is reset to None, so the dialog stays open and its result is not left
        /// as OK.
        /// </summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            if (base.DialogResult == System.Windows.Forms.DialogResult.OK)
            {
                this.grid.EndEdit();
                var error = this.ValidateEntries(out var validEntries);
                if (error != null)
                {
                    System.Windows.Forms.MessageBox.Show(this, error, this.Text,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    e.Cancel = true;
                    base.DialogResult = System.Windows.Forms.DialogResult.None;
                    return;
                }

                this.SetEntries(validEntries);
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Returns null on success or a message for the first problem found, reading rows in order.
        /// A prefix must be non-empty after trimming and uppercasing, must contain no invalid
        /// characters and must be unique in ordinal comparison. A kind outside the two allowed
        /// strings is replaced by ClassifyKind(prefix). At least one row is required. On an error,
        /// result holds only the rows checked before it.
        /// </summary>
        private string ValidateEntries(
            out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> result)
        {
            result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var rowNumber = 0;
            foreach (System.Windows.Forms.DataGridViewRow row in this.grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                rowNumber++;
                var prefix = (System.Convert.ToString(row.Cells[Resources.Strings.WY()].Value) ?? Resources.Strings.q())
                    .Trim().ToUpperInvariant();
                if (prefix.Length == 0)
                {
                    // Row numbers count from 1 over real rows; for example, a blank third row
                    // yields the resource text, then 3, then the closing text.
                    return Resources.Strings.pv() + rowNumber + Resources.Strings.wa();
                }

                if (prefix.IndexOfAny(PrefixSettingsForm.InvalidPrefixChars) >= 0)
                {
                    return Resources.Strings.wB() + prefix + Resources.Strings.wb();
                }

                // The comparison runs after uppercasing, so "ab" and "AB" in two rows both become
                // "AB" and the second is rejected.
                if (!seen.Add(prefix))
                {
                    return Resources.Strings.wB() + prefix + Resources.Strings.wC();
                }

                var kind = System.Convert.ToString(row.Cells[Resources.Strings.cV()].Value);
                if (kind != Resources.Strings.VH() && kind != Resources.Strings.Vk())
                {
                    kind = PvCoordinateExporter.ClassifyKind(prefix);
                }

                result.Add(new System.Collections.Generic.KeyValuePair<string, string>(prefix, kind));
            }

            if (result.Count == 0)
            {
                return Resources.Strings.wc();
            }

            return null;
        }

        /// <summary>
        /// A combo box selection otherwise stays dirty until the cell is left; committing it at
        /// once lets OnCellValueChanged mark the kind as fixed immediately.
        /// </summary>
        private void OnCurrentCellDirtyStateChanged(object sender, System.EventArgs e)
        {
            if (this.grid.IsCurrentCellDirty && this.grid.CurrentCell is System.Windows.Forms.DataGridViewComboBoxCell)
            {
                this.grid.CommitEdit(
                    System.Windows.Forms.DataGridViewDataErrorContexts.Commit);
            }
        }

        private void OnAddClick(object sender, System.EventArgs e)
        {
            this.AddRow();
        }

        private void OnRemoveClick(object sender, System.EventArgs e)
        {
            this.RemoveCurrentRow();
        }

        /// <summary>
        /// Discards the user's rows and refills the grid with the exporter's defaults, each tagged
        /// as having a fixed kind.
        /// </summary>
        private void OnResetClick(object sender, System.EventArgs e)
        {
            this.FillRows(PvCoordinateExporter.DefaultColumnMappings());
        }

        /// <summary>
        /// Holds a singleton instance and lazily cached delegates for the stateless handlers that
        /// all form instances share.
        /// </summary>
        [System.Serializable]
        private sealed class GridHandlers
        {
            public static System.Func<string, string> OrderKeySelector;

            public static System.Windows.Forms.DataGridViewEditingControlShowingEventHandler EditingControlShowingHandler;

            public static System.Windows.Forms.DataGridViewDataErrorEventHandler DataErrorHandler;

            public static readonly PrefixSettingsForm.GridHandlers Instance;

            static GridHandlers()
            {
                PrefixSettingsForm.GridHandlers.Instance = new PrefixSettingsForm.GridHandlers();
            }

            public GridHandlers()
            {
            }

            internal string Identity(string value)
            {
                return value;
            }

            /// <summary>
            /// Only the prefix column edits through a TextBox, so only prefix input is forced to
            /// uppercase as it is typed; the combo box editor is not affected.
            /// </summary>
            internal void UpperCaseEditor(object sender, System.Windows.Forms.DataGridViewEditingControlShowingEventArgs e)
            {
                if (e.Control is System.Windows.Forms.TextBox textBox)
                {
                    textBox.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
                }
            }

            /// <summary>
            /// Setting ThrowException to false stops the grid from throwing on a data error.
            /// </summary>
            internal void SuppressDataError(object sender, System.Windows.Forms.DataGridViewDataErrorEventArgs e)
            {
                e.ThrowException = false;
            }
        }
    }
}
