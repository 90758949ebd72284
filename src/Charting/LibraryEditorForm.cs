/*
 * Provides a fixed-size German-language dialog for maintaining the entries held by MaterialStore:
 * a list of entry names on the left, and fields for the name, a hex colour with preview, and two
 * values from 0 to 100 on the right. Selecting a list item loads the matching Record2 into the
 * fields, and currentName remembers which stored entry they came from. Save, delete and import all
 * change the store and then rebuild the list from MaterialStore.LoadAll. SaveEntry, DeleteEntry,
 * ExportLibrary and ImportLibrary report to the status label and return an empty string on success
 * or an error text otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace Charting {
    internal sealed class LibraryEditorForm : Form {
        private readonly ListBox entryList;
        private readonly TextBox nameBox;
        private readonly TextBox colorBox;
        private readonly Panel colorPreview;
        private readonly Button pickColorButton;
        private readonly NumericUpDown limitBox;
        private readonly NumericUpDown scoreBox;
        private readonly Button newButton;
        private readonly Button saveButton;
        private readonly Button deleteButton;
        private readonly Button importButton;
        private readonly Button exportButton;
        private readonly Button closeButton;
        private readonly Label statusLabel;
        /// <summary>
        /// Stored name of the entry currently in the fields, or null for a new one; SaveEntry
        /// passes it to MaterialStore.Save as the previous name and uses it to choose between the
        /// "angelegt" and "aktualisiert" messages.
        /// </summary>
        private string currentName;

        public LibraryEditorForm(string preferredName = null) {
            entryList = new ListBox { Width = 210, Height = 250, IntegralHeight = false };
            nameBox = new TextBox { Width = 230, MaxLength = 60 };
            // The default text #B0B0B0 and the preview colour 176,176,176 are the same colour
            // (0xB0 = 176), so the preview is correct before any TextChanged fires; ResetForm
            // restores the same text.
            colorBox = new TextBox { Width = 80, Text = "#B0B0B0" };
            colorPreview = new Panel { Width = 40, Height = 22, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(176, 176, 176) };
            pickColorButton = new Button { Text = "Farbe …", AutoSize = true };
            limitBox = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 30, Width = 60 };
            scoreBox = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 0, Width = 60 };
            newButton = new Button { Text = "Neu", AutoSize = true };
            saveButton = new Button { Text = "Speichern", AutoSize = true };
            deleteButton = new Button { Text = "Löschen", AutoSize = true };
            importButton = new Button { Text = "Importieren …", AutoSize = true };
            exportButton = new Button { Text = "Exportieren …", AutoSize = true };
            // Because this button is also the CancelButton, both a click and Esc close a modal
            // dialog with DialogResult.OK.
            closeButton = new Button { Text = "Schließen", AutoSize = true, DialogResult = DialogResult.OK };
            statusLabel = new Label { AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.DimGray };

            Text = "Revit-Parameter-Tools – Parameter verdrahten";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Font = new Font("Segoe UI", 9f);
            Padding = new Padding(10);

            TableLayoutPanel tlp = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 3 };
            tlp.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(480, 0), Text = "Hinterlegte Typsätze: " + MaterialStore.StorageFilePath }, 0, 0);
            // GetControlFromPosition(0, 0) returns the path label just added, so the header spans
            // both columns above the list and the edit panel.
            tlp.SetColumnSpan(tlp.GetControlFromPosition(0, 0), 2);

            tlp.Controls.Add(entryList, 0, 1);
            FlowLayoutPanel controls = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            controls.Controls.Add(new Label { Text = "Bezeichnung (bis zu " + 60.ToString() + " Zeichen):", AutoSize = true });
            controls.Controls.Add(nameBox);
            controls.Controls.Add(new Label { Text = "Familien-Bezeichnung:", AutoSize = true });
            FlowLayoutPanel g = new FlowLayoutPanel { AutoSize = true };
            g.Controls.AddRange(new Control[] { colorBox, colorPreview, pickColorButton });
            controls.Controls.Add(g);
            FlowLayoutPanel v = new FlowLayoutPanel { AutoSize = true };
            v.Controls.AddRange(new Control[] { new Label { Text = "oben", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, limitBox,
                                                  new Label { Text = "unten", AutoSize = true, Margin = new Padding(10, 6, 4, 0) }, scoreBox });
            controls.Controls.Add(v);
            FlowLayoutPanel btns = new FlowLayoutPanel { AutoSize = true };
            btns.Controls.AddRange(new Control[] { newButton, saveButton, deleteButton });
            controls.Controls.Add(btns);
            FlowLayoutPanel file = new FlowLayoutPanel { AutoSize = true };
            file.Controls.AddRange(new Control[] { importButton, exportButton, closeButton });
            controls.Controls.Add(file);
            tlp.Controls.Add(controls, 1, 1);
            tlp.Controls.Add(statusLabel, 0, 2); tlp.SetColumnSpan(statusLabel, 2);

            Controls.Add(tlp);
            // With saveButton as AcceptButton, pressing Enter in the text boxes saves the entry.
            AcceptButton = saveButton; CancelButton = closeButton;

            entryList.SelectedIndexChanged += new EventHandler(OnEntrySelected);
            colorBox.TextChanged           += new EventHandler(OnColorTextChanged);
            pickColorButton.Click          += new EventHandler(OnPickColor);
            newButton.Click                += new EventHandler(OnNew);
            saveButton.Click               += new EventHandler(OnSave);
            deleteButton.Click             += new EventHandler(OnDelete);
            exportButton.Click             += new EventHandler(OnExport);
            importButton.Click             += new EventHandler(OnImport);

            // This runs after the handlers are attached, so selecting preferredName raises
            // SelectedIndexChanged and ShowSelectedEntry fills the fields; a null or unknown name
            // leaves nothing selected, and ResetForm supplies the defaults.
            ReloadList(preferredName);
            if (entryList.SelectedIndex < 0) ResetForm();
        }
        /// <summary>
        /// Writes each RGB byte as two uppercase hex digits and drops alpha, e.g. 255,128,0 gives
        /// "#FF8000".
        /// </summary>
        static string ToHex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        /// <summary>
        /// Reads characters 1–2, 3–4 and 5–6 as hex bytes, e.g. "#FF8000" gives 255,128,0; text
        /// that IsHexColor rejects leaves the previous preview colour in place.
        /// </summary>
        void UpdateColorPreview() {
            if (MaterialStore.IsHexColor(colorBox.Text.Trim())) {
                string h = colorBox.Text.Trim();
                colorPreview.BackColor = Color.FromArgb(int.Parse(h.Substring(1, 2), System.Globalization.NumberStyles.HexNumber),
                                             int.Parse(h.Substring(3, 2), System.Globalization.NumberStyles.HexNumber),
                                             int.Parse(h.Substring(5, 2), System.Globalization.NumberStyles.HexNumber));
            }
        }

        /// <summary>
        /// The list holds only DisplayText strings, and selectName must match one exactly through
        /// Items.IndexOf to be selected.
        /// </summary>
        void ReloadList(string selectName) {
            entryList.Items.Clear();
            foreach (Record2 e in MaterialStore.LoadAll()) entryList.Items.Add(e.DisplayText);
            int idx = selectName == null ? -1 : entryList.Items.IndexOf(selectName);
            if (idx >= 0) entryList.SelectedIndex = idx;
            deleteButton.Enabled = entryList.SelectedIndex >= 0;
        }

        void ShowSelectedEntry() {
            deleteButton.Enabled = entryList.SelectedIndex >= 0;
            // The selected text is used as the lookup key, so the fields stay unchanged if nothing
            // is selected or the store no longer has that name.
            string s = entryList.SelectedItem as string;
            Record2 f = s == null ? null : MaterialStore.FindByName(s);
            if (f == null) return;
            currentName = f.DisplayText;
            nameBox.Text = f.DisplayText; colorBox.Text = f.Code;
            // NumericUpDown throws for values outside Minimum/Maximum, so stored values are
            // clamped to 0–100 first, e.g. 150 shows as 100 and -5 as 0.
            limitBox.Value = (decimal)Math.Max(0, Math.Min(100, f.Limit));
            scoreBox.Value = (decimal)Math.Max(0, Math.Min(100, f.Score));
            // The Owner clause is inserted only when Owner is non-empty; the closing quote after
            // Notes or Owner comes from the shared suffix.
            statusLabel.Text = "Passt für Familien, die einen Zielparameter \"" + f.DisplayText + "\" und einen Formelparameter \"" + f.Notes
                     + (f.Owner.Length > 0 ? "\" mit Einspeise-Definition \"" + f.Owner : "") + "\" enthalten.";
        }

        /// <summary>
        /// Resets the fields to the same defaults the constructor gives the controls and clears
        /// currentName, so the next save is treated as a new entry.
        /// </summary>
        internal void ResetForm() {
            currentName = null;
            entryList.ClearSelected();
            nameBox.Text = ""; colorBox.Text = "#B0B0B0";
            limitBox.Value = 30; scoreBox.Value = 0;
            statusLabel.Text = "Neuer Typsatz — Werte eintragen und speichern.";
        }

        internal string SaveEntry() {
            // The colour is trimmed but the name is passed as typed; the decimal values are cut to
            // int for Record2.
            Record2 preset = new Record2 { DisplayText = nameBox.Text, Code = colorBox.Text.Trim(), Limit = (int)limitBox.Value, Score = (int)scoreBox.Value };
            string err = MaterialStore.Save(preset, currentName);
            // On failure the fields and currentName stay unchanged, so the user can correct the
            // input and save again.
            if (err.Length > 0) {
                statusLabel.ForeColor = Color.FromArgb(170, 40, 30);
                statusLabel.Text = "Eingabe unvollständig:\r\n" + err + ".";
                return err;
            }
            statusLabel.ForeColor = Color.FromArgb(30, 110, 50);
            statusLabel.Text = (currentName == null ? "Typsatz angelegt." : "Typsatz aktualisiert.") + "\r\n\"" + preset.DisplayText + "\" steht jetzt in der Datei \"Settings.json\" bereit — per \"Lesen\" ins Excel übernehmen.";
            // If an entry was renamed from "A" to "B", Save received "A" as currentName;
            // afterwards "B" is selected and currentName becomes "B", so a further save updates
            // "B".
            ReloadList(preset.DisplayText); currentName = preset.DisplayText;
            return "";
        }

        /// <summary>
        /// Returns a non-empty text when nothing is selected, when the user declines, or when
        /// Remove fails; the store is only touched after confirmation.
        /// </summary>
        internal string DeleteEntry() {
            string sel = entryList.SelectedItem as string;
            if (sel == null) return "Kein Typsatz ausgewählt.";
            if (!ConfirmDelegate(this, "Den Typsatz \"" + sel + "\" aus der Datei \"Settings.json\" löschen?")) {
                statusLabel.Text = "Löschvorgang abgebrochen."; return "Abgebrochen.";
            }
            string err = MaterialStore.Remove(sel);
            statusLabel.Text = err.Length > 0 ? "Löschen fehlgeschlagen: " + err + "." : "Typsatz \"" + sel + "\" gelöscht.";
            // The list is reloaded even after a failed Remove, but the fields are cleared only on
            // success.
            ReloadList(null);
            if (err.Length == 0) ResetForm();
            return err;
        }

        internal string ExportLibrary(string p) {
            string err = MaterialStore.Export(p);
            // The count in the message comes from a fresh LoadAll and not from Export itself.
            statusLabel.Text = err.Length > 0 ? err : ("Typsätze exportiert: " + MaterialStore.LoadAll().Count.ToString() + " — nach\r\n" + p + ".");
            return err;
        }
        /// <summary>
        /// For example, imp = 5 and skip = 2 give "Datei eingelesen: 5 Typsätze übernommen (davon 2
        /// unvollständig übersprungen)."; the list is reloaded with no selection even when an error
        /// is reported.
        /// </summary>
        internal string ImportLibrary(string p) {
            int imp, skip; string err = MaterialStore.Import(p, out imp, out skip);
            statusLabel.Text = err.Length > 0 ? ("Datei nicht eingelesen:\r\n" + err)
                                    : ("Datei eingelesen: " + imp.ToString() + " Typsätze übernommen"
                                       + (skip > 0 ? " (davon " + skip.ToString() + " unvollständig übersprungen)" : "")
                                       + ".");
            ReloadList(null);
            return err;
        }
        /// <summary>
        /// Static and assignable, so the confirmation can be answered without a message box; the
        /// default button is No (Button2), so pressing Enter declines.
        /// </summary>
        internal static Func<IWin32Window, string, bool> ConfirmDelegate = delegate (IWin32Window win, string message) {
            return MessageBox.Show(win, message, "Revit-Parameter-Tools", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        };

        void OnEntrySelected(object sender, EventArgs e) { ShowSelectedEntry(); }
        void OnColorTextChanged(object sender, EventArgs e) { UpdateColorPreview(); }
        /// <summary>
        /// The dialog starts from the current preview colour; a chosen colour is only written into
        /// colorBox, which updates the preview through TextChanged, and is not stored until the
        /// entry is saved.
        /// </summary>
        void OnPickColor(object sender, EventArgs e) {
            ColorDialog d = new ColorDialog { Color = colorPreview.BackColor, FullOpen = true };
            using (d) { if (d.ShowDialog(this) == DialogResult.OK) colorBox.Text = ToHex(d.Color); }
        }
        void OnNew(object sender, EventArgs e) { ResetForm(); }
        void OnSave(object sender, EventArgs e) { SaveEntry(); }
        void OnDelete(object sender, EventArgs e) { DeleteEntry(); }
        /// <summary>
        /// Cancelling either file dialog does nothing; otherwise the chosen path goes to
        /// ExportLibrary or ImportLibrary, which report their own result.
        /// </summary>
        void OnExport(object sender, EventArgs e) {
            SaveFileDialog d = new SaveFileDialog { Filter = "JSON-Definitionsdateien (*.json)|*.json", FileName = "Parameter-Tools_Definitionen.json" };
            using (d) { if (d.ShowDialog(this) == DialogResult.OK) ExportLibrary(d.FileName); }
        }
        void OnImport(object sender, EventArgs e) {
            OpenFileDialog d = new OpenFileDialog { Filter = "JSON-Definitionsdateien (*.json)|*.json" };
            using (d) { if (d.ShowDialog(this) == DialogResult.OK) ImportLibrary(d.FileName); }
        }
    }
}
