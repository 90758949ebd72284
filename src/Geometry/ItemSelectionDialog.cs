/*
 * Runs a modal WinForms review dialog in which the user checks and edits a list of change items
 * for one environment and level before confirming them. Each grid row keeps its ChangeItem in Tag.
 * A cell edit writes back into that item, then refreshDisplay redraws the row's editable cells and
 * refreshAll rebuilds the entries through ChangeReport.BuildEntries and repaints status, alerts
 * and colors for every row. A shared updating flag makes the change handler ignore the code's own
 * cell writes. The OK button rebuilds the entries, stops on conflicts, asks about warnings and
 * stores the entries in the result that Show returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Catalog;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Geometry
{
    internal static class ItemSelectionDialog
    {
        /// <summary>
        /// Returns null unless the dialog closes with OK. The passed items become the row tags and
        /// are edited in place while the dialog is open, so changes to them remain even after
        /// Cancel.
        /// </summary>
        internal static PipingSystemTools.SyncRequest Show(System.Windows.Forms.IWin32Window owner, string ambiente, List<ChangeReport.ChangeItem> circuitos, int cotaTubulacao)
        {
            using System.Windows.Forms.Form form = new System.Windows.Forms.Form();
            form.Text = Resources.Strings.CMv();
            form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            form.MaximizeBox = true;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            // Controls use fixed pixel positions sized for this client area, and their anchors
            // keep them in place when the form is resized.
            form.ClientSize = new Size(1500, 700);
            form.MinimumSize = new Size(1000, 500);
            form.BackColor = Color.White;
            form.Font = new Font(Resources.Strings.cT(), 9F);

            form.Controls.Add(new System.Windows.Forms.Label { Text = Resources.Strings.CoK(), Location = new Point(14, 10), AutoSize = true, Font = new Font(Resources.Strings.cT(), 11F, System.Drawing.FontStyle.Bold), ForeColor = Color.FromArgb(20, 40, 90) });
            // The header combines the environment text, after FamilyCleaner removes excluded
            // words, with the level value between resource fragments.
            form.Controls.Add(new System.Windows.Forms.Label { Text = Resources.Strings.COV() + FamilyCleaner.RemoveExcludedWords(ambiente) + Resources.Strings.aZN() + cotaTubulacao + Resources.Strings.Cok(), Location = new Point(16, 36), Size = new Size(900, 18) });
            form.Controls.Add(new System.Windows.Forms.Label { Text = Resources.Strings.CoL(), Location = new Point(16, 56), Size = new Size(1470, 34), ForeColor = Color.FromArgb(90, 90, 90), Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right });
            form.Controls.Add(new System.Windows.Forms.Label { Text = Resources.Strings.Col(), Location = new Point(930, 36), AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right });
            // Typing in this box and toggling the next checkbox both run applyFilter, which only
            // hides or shows rows.
            var filter = new System.Windows.Forms.TextBox { Location = new Point(980, 32), Size = new Size(240, 23), Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right };
            var onlyProblems = new System.Windows.Forms.CheckBox { Text = Resources.Strings.CoM(), Location = new Point(1232, 34), AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right };
            // CellSelect with MultiSelect lets the user select cells across several rows, and the
            // selected helper turns those cells into rows for the bulk buttons. EditOnEnter starts
            // editing as soon as a cell gets focus.
            var grid = new System.Windows.Forms.DataGridView
            {
                Location = new Point(16, 92),
                Size = new Size(1468, 512),
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect,
                MultiSelect = true,
                BackgroundColor = Color.White,
                AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells,
                EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter
            };
            // Adds a text column with sorting turned off, so rows stay in the order they were
            // added.
            Action<string, string, int, bool> addText = (name, header, width, readOnly) =>
            {
                grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = readOnly, SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable });
            };
            // Column names are resource strings, and later code looks cells up by the same
            // strings, so a name used here and in a lookup must match exactly.
            addText(Resources.Strings.Com(), Resources.Strings.CoN(), 190, true);
            addText(Resources.Strings.Con(), Resources.Strings.CoO(), 50, true);
            var tipo = new System.Windows.Forms.DataGridViewComboBoxColumn
            {
                Name = Resources.Strings.Coo(),
                HeaderText = Resources.Strings.aAT(),
                Width = 230,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.DropDownButton
            };
            // The match combo offers every name from ChangeReport.ListNames. refreshDisplay sets
            // the value through FormatEntry, and a value outside this list raises DataError, which
            // the handler below suppresses.
            tipo.Items.AddRange(ChangeReport.ListNames().Cast<object>().ToArray());
            grid.Columns.Add(tipo);
            addText(Resources.Strings.CoP(), Resources.Strings.Mw(), 220, false);
            addText(Resources.Strings.Cop(), Resources.Strings.CoQ(), 60, false);
            // The classification combo has no column-wide items, because refreshDisplay fills each
            // cell's own list so that a value outside the known labels can still be shown.
            grid.Columns.Add(new System.Windows.Forms.DataGridViewComboBoxColumn
            {
                Name = Resources.Strings.Coq(),
                HeaderText = Resources.Strings.CoR(),
                Width = 190,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.DropDownButton
            });
            addText(Resources.Strings.Cor(), Resources.Strings.CoS(), 230, false);
            addText(Resources.Strings.Cos(), Resources.Strings.CoT(), 85, false);
            // Narrow read-only swatch column; refreshAll paints its background from the item's
            // color, and double-clicking it opens the color picker.
            addText(Resources.Strings.BWy(), Resources.Strings.q(), 22, true);
            // Two checkbox columns hold IsCreated and IsLocked; refreshDisplay decides per row
            // which of them can be edited.
            grid.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn { Name = Resources.Strings.Cot(), HeaderText = Resources.Strings.CoU(), Width = 45 });
            grid.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn { Name = Resources.Strings.Cou(), HeaderText = Resources.Strings.CoV(), Width = 50 });
            // The status, change-text and alert columns are read-only and only refreshAll writes
            // them.
            addText(Resources.Strings.Cov(), Resources.Strings.CoW(), 110, true);
            addText(Resources.Strings.Cow(), Resources.Strings.CoX(), 110, true);
            addText(Resources.Strings.Cox(), Resources.Strings.EU(), 420, true);
            foreach (string name in new[] { Resources.Strings.Com(), Resources.Strings.CoP(), Resources.Strings.Cor(), Resources.Strings.Cox() })
                grid.Columns[name].DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            grid.Columns[Resources.Strings.Cop()].DefaultCellStyle.Font = new Font(Resources.Strings.cT(), 9F, System.Drawing.FontStyle.Bold);
            // Swallows grid data errors, such as a combo value that is not among its items, so
            // they do not raise exceptions.
            grid.DataError += (s, e) => e.ThrowException = false;

            // This option is passed to BuildEntries on every refresh and on OK, and after OK it
            // sets IncludeDetails and each returned entry's IsReverse.
            var orientarRedes = new System.Windows.Forms.CheckBox { Text = Resources.Strings.CoY(), Checked = true, Location = new Point(16, 646), AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
            // Set while the code itself writes cell values, so CellValueChanged returns early and
            // does not treat those writes as user edits or recurse into refreshes.
            bool updating = false;
            var tipos = TextHelpers.SystemClassifications.Select(p => p.Label).ToList();
            // Maps a displayed classification label back to its key. An unknown label is returned
            // unchanged, so a classification outside SystemClassifications is stored back as its
            // own text.
            Func<string, string> normalizeTipoAtual = value =>
            {
                var found = TextHelpers.SystemClassifications.FirstOrDefault(p => p.Label == value);
                return found == null ? value : found.Key;
            };

            // Copies the row's item into its cells and sets which cells are editable. It does not
            // touch status, alert or color columns, which refreshAll handles.
            Action<DataGridViewRow> refreshDisplay = row =>
            {
                var item = (ChangeReport.ChangeItem)row.Tag;
                updating = true;
                try
                {
                    // Rows with a source show its name, the abbreviation only when non-empty, and
                    // the classification label. Rows without a source show one of two
                    // placeholders, depending on whether a target exists.
                    row.Cells[Resources.Strings.Com()].Value = item.Source != null
                        ? item.Source.Name + (item.Source.Abbreviation.Length > 0 ? Resources.Strings.eF() + item.Source.Abbreviation + Resources.Strings.dt() : Resources.Strings.q()) + Resources.Strings.Lz() + TextHelpers.GetClassificationLabel(item.Source.Classification)
                        : item.Target != null ? Resources.Strings.cOZ() : Resources.Strings.BSY();
                    // Priority is shown only for items with a source; otherwise the cell gets a
                    // resource string instead.
                    row.Cells[Resources.Strings.Con()].Value = item.Source != null ? (object)item.Priority : Resources.Strings.q();
                    row.Cells[Resources.Strings.Coo()].Value = ChangeReport.FormatEntry(item.Match);
                    var tipoCell = (System.Windows.Forms.DataGridViewComboBoxCell)row.Cells[Resources.Strings.Coq()];
                    // The item list is cleared and refilled on each call, so repeated refreshes do
                    // not add duplicates.
                    tipoCell.Items.Clear();
                    tipoCell.Items.AddRange(tipos.Cast<object>().ToArray());
                    string normalized = TextHelpers.GetClassificationLabel(item.Classification);
                    // A label missing from the known list is appended to this cell only, so the
                    // value can still be selected and no data error is raised.
                    if (!tipos.Contains(normalized))
                        tipoCell.Items.Add(normalized);
                    tipoCell.Value = normalized;
                    row.Cells[Resources.Strings.CoP()].Value = item.Name;
                    row.Cells[Resources.Strings.Cop()].Value = item.Code;
                    row.Cells[Resources.Strings.Cor()].Value = item.Description;
                    row.Cells[Resources.Strings.Cos()].Value = item.Color;
                    row.Cells[Resources.Strings.Cot()].Value = item.IsCreated;
                    row.Cells[Resources.Strings.Cou()].Value = item.IsLocked;
                    // Rows that have a match or are locked keep their name, code, classification,
                    // description and color fixed. Only added items can change the created flag,
                    // only non-added items can change the lock, and the match combo is editable
                    // unless the item is locked.
                    bool auto = item.HasMatch();
                    foreach (string name in new[] { Resources.Strings.CoP(), Resources.Strings.Cop(), Resources.Strings.Coq(), Resources.Strings.Cor(), Resources.Strings.Cos() })
                        row.Cells[name].ReadOnly = auto || item.IsLocked;
                    row.Cells[Resources.Strings.Cot()].ReadOnly = !item.IsAdded();
                    row.Cells[Resources.Strings.Cou()].ReadOnly = item.IsAdded();
                    row.Cells[Resources.Strings.Coo()].ReadOnly = item.IsLocked;
                }
                finally { updating = false; }
            };

            // Rebuilds the entries from all rows, including rows hidden by the filter, and
            // repaints each row's status, change text, alerts and colors. Every row searches the
            // whole entry list, so the cost grows with the square of the row count.
            Action refreshAll = () =>
            {
                var circuits = ChangeReport.BuildEntries(grid.Rows.Cast<DataGridViewRow>().Select(r => (ChangeReport.ChangeItem)r.Tag), orientarRedes.Checked);
                updating = true;
                try
                {
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        var item = (ChangeReport.ChangeItem)row.Tag;
                        // c is null when BuildEntries made no entry for this item; the row then
                        // gets only the item-level alerts.
                        var c = circuits.FirstOrDefault(x => x.Change == item);
                        var baseType = ChangeReport.GetStatus(item);
                        row.Cells[Resources.Strings.Cov()].Value = baseType;
                        row.Cells[Resources.Strings.Cow()].Value = ChangeReport.GetChangeText(item);
                        var alerts = new List<string>();
                        // Item-level alerts: a source with a target but no match, a match whose
                        // status equals BeO, a target-only item not yet created, and a source
                        // without a description.
                        if (item.Source != null && item.Target != null && item.Match == null)
                            alerts.Add(Resources.Strings.cOz() + ChangeReport.FormatEntry(item.Target));
                        if (item.Source != null && item.Match != null && baseType == Resources.Strings.BeO())
                            alerts.Add(Resources.Strings.coA() + item.Match.Name);
                        if (item.Source == null && item.Target != null && !item.IsCreated)
                            alerts.Add(Resources.Strings.coa());
                        if (item.Source != null && item.Source.Description == null)
                            alerts.Add(Resources.Strings.coB());
                        Color reviewColor;
                        // Details, the conflict text and each message of the row's entry are added
                        // after the item-level alerts, each with its own prefix.
                        if (c != null)
                        {
                            if (c.Details.Count > 0)
                                alerts.Add(string.Join(Resources.Strings.KG(), c.Details));
                            if (c.Conflict != null)
                                alerts.Add(Resources.Strings.cob() + c.Conflict);
                            foreach (string warning in c.Messages)
                                alerts.Add(Resources.Strings.si() + warning);
                        }
                        row.Cells[Resources.Strings.Cox()].Value = string.Join(Resources.Strings.Lz(), alerts);
                        // Row color priority: an entry conflict gives the strongest red, then a
                        // status equal to Beo gives a lighter red, then an added and created item
                        // gives blue, and any other row is white.
                        reviewColor = c != null && c.Conflict != null ? Color.FromArgb(255, 225, 225) :
                            (baseType == Resources.Strings.Beo() ? Color.FromArgb(255, 236, 236) :
                            (item.IsAdded() && item.IsCreated ? Color.FromArgb(232, 244, 255) : Color.White));
                        row.DefaultCellStyle.BackColor = reviewColor;
                        // Added items that are not yet created are drawn in gray text.
                        row.DefaultCellStyle.ForeColor = item.IsAdded() && !item.IsCreated ? Color.Gray : Color.Black;
                        // Maps each editable column to the field key that ChangeReport.HasChange
                        // checks. The dictionary is rebuilt for every row.
                        var expectedByColumn = new Dictionary<string, string>
                        {
                            { Resources.Strings.CoP(), Resources.Strings.akK() },
                            { Resources.Strings.Cop(), Resources.Strings.Bei() },
                            { Resources.Strings.Coq(), Resources.Strings.BeK() },
                            { Resources.Strings.Cor(), Resources.Strings.BeJ() },
                            { Resources.Strings.Cos(), Resources.Strings.Bej() }
                        };
                        foreach (var pair in expectedByColumn)
                        {
                            var cell = row.Cells[pair.Key];
                            // A field is highlighted as changed only when the status is neither
                            // BeO nor Beo and HasChange reports a difference for that field.
                            bool changed = baseType != Resources.Strings.BeO() && baseType != Resources.Strings.Beo() && ChangeReport.HasChange(item, pair.Value);
                            // Unchanged cells of matched rows get a pale gray only on white rows.
                            // Color.Empty lets the row's own style show through.
                            cell.Style.BackColor = changed ? Color.FromArgb(255, 243, 176) : (item.HasMatch() && reviewColor == Color.White ? Color.FromArgb(244, 246, 250) : Color.Empty);
                            cell.Style.ForeColor = item.HasMatch() ? Color.FromArgb(70, 70, 70) : Color.Empty;
                        }
                        byte r, g, b;
                        // An unparsable color leaves the swatch white; for example, a color that
                        // parses to 255, 128, 0 paints the swatch orange.
                        row.Cells[Resources.Strings.BWy()].Style.BackColor = TextHelpers.TryParseColor(item.Color, out r, out g, out b) ? Color.FromArgb(r, g, b) : Color.White;
                        // The change text is dark red for non-added items whose old and new text
                        // differ.
                        row.Cells[Resources.Strings.Cow()].Style.ForeColor = !item.IsAdded() && ChangeReport.GetOldText(item) != ChangeReport.GetNewText(item) ? Color.FromArgb(170, 0, 0) : Color.Empty;
                    }
                }
                finally { updating = false; }
            };

            Action applyFilter = () =>
            {
                string filterText = RenamePlanner.NormalizeKey(filter.Text);
                // Clears the current cell first, because WinForms refuses to hide the row that
                // holds the current cell.
                grid.CurrentCell = null;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    var item = (ChangeReport.ChangeItem)row.Tag;
                    // The search text joins the source name and abbreviation, the item's name,
                    // code and description, and the match label. Null parts join as empty, and the
                    // whole text is normalized the same way as the filter.
                    string rowText = RenamePlanner.NormalizeKey(string.Join(Resources.Strings.es(), new[] { item.Source?.Name, item.Source?.Abbreviation, item.Name, item.Code, item.Description, ChangeReport.FormatEntry(item.Match) }));
                    // An empty filter matches every row. The problems-only option additionally
                    // hides rows whose status equals BeO.
                    row.Visible = (filterText.Length == 0 || rowText.Contains(filterText)) && (!onlyProblems.Checked || ChangeReport.GetStatus(item) != Resources.Strings.BeO());
                }
            };

            // Appends a row, tags it with the item and fills its cells. It does not call
            // refreshAll; callers run it after adding.
            Func<ChangeReport.ChangeItem, DataGridViewRow> add = item =>
            {
                int idx = grid.Rows.Add();
                DataGridViewRow row = grid.Rows[idx]; row.Tag = item; refreshDisplay(row); return row;
            };
            // Commits combo and checkbox edits at once, so CellValueChanged runs when a choice is
            // made rather than when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += (s, e) => { if (grid.IsCurrentCellDirty && (grid.CurrentCell is System.Windows.Forms.DataGridViewComboBoxCell || grid.CurrentCell is System.Windows.Forms.DataGridViewCheckBoxCell)) grid.CommitEdit(System.Windows.Forms.DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += (s, e) =>
            {
                // Skips writes made by refreshDisplay or refreshAll, and skips header events.
                if (updating || e.RowIndex < 0) return;
                DataGridViewRow row = grid.Rows[e.RowIndex]; var item = row.Tag as ChangeReport.ChangeItem; if (item == null) return;
                string columnName = grid.Columns[e.ColumnIndex].Name;
                // A value that is not a string is read as a resource string; the checkbox cases
                // below use raw instead.
                object raw = row.Cells[columnName].Value; string value = raw as string ?? Resources.Strings.q();
                switch (columnName)
                {
                    case var _ when columnName == Resources.Strings.Coo():
                        // A known name assigns that target through ChangeReport.AssignTarget, and
                        // any other text clears the match. The row is redrawn because having a
                        // match changes which cells are read-only.
                        var band = ChangeReport.FindByName(value); if (band != null) ChangeReport.AssignTarget(item, band); else item.Match = null;
                        refreshDisplay(row);
                        break;
                    case var _ when columnName == Resources.Strings.CoP(): item.Name = value; break;
                    case var _ when columnName == Resources.Strings.Cop(): item.Code = value; break;
                    case var _ when columnName == Resources.Strings.Cor(): item.Description = value; break;
                    case var _ when columnName == Resources.Strings.Cos(): item.Color = value; break;
                    case var _ when columnName == Resources.Strings.Coq():
                        // The classification is stored as its key when the label is known, and as
                        // the raw text otherwise.
                        item.Classification = normalizeTipoAtual(value);
                        break;
                    case var _ when columnName == Resources.Strings.Cot(): item.IsCreated = raw is bool b && b; refreshDisplay(row); break;
                    case var _ when columnName == Resources.Strings.Cou():
                        // Locking an item with a priority above zero shows a warning, but the lock
                        // is kept.
                        item.IsLocked = raw is bool locked && locked; if (item.IsLocked && item.Priority > 0) System.Windows.Forms.MessageBox.Show(form, Resources.Strings.RB() + item.Source.Name + Resources.Strings.coC() + item.Priority + Resources.Strings.coc(), Resources.Strings.CMv(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        refreshDisplay(row);
                        break;
                    // Edits to any other column return here without refreshing the other rows.
                    default:
                        return;
                }
                // Each handled edit rebuilds the entries, because one item's change can alter
                // other rows' conflicts and alerts.
                refreshAll();
            };
            grid.CellDoubleClick += (s, e) =>
            {
                // Only the color column and the swatch column open the picker, and only for items
                // that are neither matched nor locked.
                if (e.RowIndex < 0 || (grid.Columns[e.ColumnIndex].Name != Resources.Strings.Cos() && grid.Columns[e.ColumnIndex].Name != Resources.Strings.BWy())) return;
                var row = grid.Rows[e.RowIndex]; var item = (ChangeReport.ChangeItem)row.Tag; if (item.HasMatch() || item.IsLocked) return;
                using (var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true })
                {
                    byte r, g, b; if (TextHelpers.TryParseColor(item.Color, out r, out g, out b)) dialog.Color = Color.FromArgb(r, g, b);
                    if (dialog.ShowDialog(form) != System.Windows.Forms.DialogResult.OK) return;
                    // Ends the active edit before writing, then stores the color as red, green and
                    // blue joined by a separator, so 255, 128, 0 becomes those three numbers in
                    // that order.
                    grid.EndEdit(); item.Color = dialog.Color.R + Resources.Strings.LY() + dialog.Color.G + Resources.Strings.LY() + dialog.Color.B; refreshDisplay(row); refreshAll();
                }
            };
            filter.TextChanged += (s, e) => applyFilter();
            onlyProblems.CheckedChanged += (s, e) => applyFilter();
            orientarRedes.CheckedChanged += (s, e) => refreshAll();
            // Collects the distinct rows of the selected cells and keeps only visible ones, so
            // rows hidden by the filter are never acted on.
            Func<List<DataGridViewRow>> selected = () => grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Distinct().Where(r=>r.Visible).ToList();
            Button add1 = new Button { Text = Resources.Strings.Coy(), Location = new Point(16, 612), Size = new Size(120, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
            // Clears the filter and the problems-only option so the new row is visible, then
            // scrolls to it and puts the cursor on its match cell.
            add1.Click += (s, e) => { filter.Text = Resources.Strings.q(); onlyProblems.Checked = false; DataGridViewRow added = add(ChangeReport.CreateNew()); refreshAll(); grid.FirstDisplayedScrollingRowIndex = added.Index; grid.CurrentCell = added.Cells[Resources.Strings.Coo()]; };
            Button delete = new Button { Text = Resources.Strings.CoZ(), Location = new Point(142, 612), Size = new Size(140, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
            // Only added rows without a target can be deleted, and other selected rows are
            // skipped. A message appears only when none qualify. The current cell is cleared
            // before rows are removed.
            delete.Click += (s, e) => { var rows = selected().Where(r => ((ChangeReport.ChangeItem)r.Tag).IsAdded() && ((ChangeReport.ChangeItem)r.Tag).Target == null).ToList(); if (rows.Count == 0) { MessageBox.Show(form, Resources.Strings.coD(), Resources.Strings.CMv()); return; } grid.CurrentCell = null; foreach (var row in rows) grid.Rows.Remove(row); refreshAll(); };
            Button vaso = new Button { Text = Resources.Strings.Coz(), Location = new Point(288, 612), Size = new Size(200, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
            // For selected rows that have a target and are not locked, the target becomes the
            // match. Added items are also marked as created.
            vaso.Click += (s, e) => { grid.EndEdit(); var rows = selected().Where(r => ((ChangeReport.ChangeItem)r.Tag).Target != null && !((ChangeReport.ChangeItem)r.Tag).IsLocked).ToList(); if (rows.Count == 0) { MessageBox.Show(form, Resources.Strings.cod(), Resources.Strings.CMv()); return; } foreach (var row in rows) { var item = (ChangeReport.ChangeItem)row.Tag; ChangeReport.AssignTarget(item, item.Target); if (item.IsAdded()) item.IsCreated = true; refreshDisplay(row); } refreshAll(); };
            Button remove = new Button { Text = Resources.Strings.CPA(), Location = new Point(494, 612), Size = new Size(140, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left };
            // Passes each selected item to ChangeReport.Refresh. Added items with a target are
            // marked as not created again.
            remove.Click += (s, e) => { grid.EndEdit(); foreach (var row in selected()) { var item = (ChangeReport.ChangeItem)row.Tag; ChangeReport.Refresh(item); if (item.IsAdded() && item.Target != null) item.IsCreated = false; refreshDisplay(row); } refreshAll(); };
            // OK has no DialogResult of its own, so the form closes only when its click handler
            // sets one.
            Button ok = new Button { Text = Resources.Strings.CPa(), Location = new Point(1306, 664), Size = new Size(85, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right };
            Button cancel = new Button { Text = Resources.Strings.Lk(), DialogResult = System.Windows.Forms.DialogResult.Cancel, Location = new Point(1399, 664), Size = new Size(85, 28), Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right };
            var result = new PipingSystemTools.SyncRequest();
            ok.Click += (s, e) =>
            {
                // Ends the active edit first, so a value still being typed is counted before the
                // entries are built.
                grid.EndEdit(); var circuits = ChangeReport.BuildEntries(grid.Rows.Cast<DataGridViewRow>().Select(r => (ChangeReport.ChangeItem)r.Tag), orientarRedes.Checked);
                // With no entries, an information message is shown and the dialog stays open.
                if (circuits.Count == 0) { MessageBox.Show(form, Resources.Strings.coE(), Resources.Strings.CMv(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return; }
                List<ChangeReport.ChangeEntry> problems = circuits.Where(c=>c.Conflict != null).ToList();
                // Any conflict blocks confirmation, and the message lists at most the first 12
                // conflicting entries.
                if (problems.Count > 0) { MessageBox.Show(form, Resources.Strings.coe() + problems.Count + Resources.Strings.coF() + string.Join(Resources.Strings.Br(), problems.Take(12).Select(c=>c.DisplayName() + Resources.Strings.eg() + c.Conflict)), Resources.Strings.CMv(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return; }
                List<ChangeReport.ChangeEntry> warnings = circuits.Where(c=>c.Status == Resources.Strings.Beo()).ToList();
                // Entries whose status equals Beo need an explicit Yes. The default button is No,
                // so pressing Enter keeps the dialog open.
                if (warnings.Count > 0 && MessageBox.Show(form, Resources.Strings.cof() + warnings.Count + Resources.Strings.coG() + string.Join(Resources.Strings.Lz(), warnings.Select(c=>c.DisplayName())), Resources.Strings.CMv(), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) return;
                // Setting the form's DialogResult closes the modal dialog with OK.
                result.Rows = circuits; form.DialogResult = System.Windows.Forms.DialogResult.OK;
            };
            form.Controls.AddRange(new System.Windows.Forms.Control[] { filter, onlyProblems, grid, add1, delete, vaso, remove, orientarRedes, ok, cancel });
            form.CancelButton = cancel;
            // Adds every initial item before a single refreshAll, so conflicts are computed over
            // the complete set.
            foreach (var circuit in circuitos) add(circuit); refreshAll();
            if (form.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
            // After OK, preview is turned off, and IncludeDetails and every entry's IsReverse copy
            // the option checkbox.
            result.MostrarVistaPrevia = false;
            result.IncludeDetails = orientarRedes.Checked;
            foreach (var circuit in result.Rows) circuit.IsReverse = result.IncludeDetails;
            return result;
        }
    }
}
