using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Catalog;
using Geometry;


namespace Charting
{
internal sealed partial class MainForm : System.Windows.Forms.Form
{
		private static string ApplyOverrides(SectorConfig aa, string ab) {
			// Entries are separated by ';' and written as key=number. An entry without exactly one
			// '=', or with an empty key, is skipped silently.
			foreach (string ae in Regex.Replace(ab ?? Resources.Strings.q(), Resources.Strings.Bpe(), Resources.Strings.q()).Split(';')) {
				string[] af = ae.Split('=');
				if (af.Length == 2) {
					string ag = ResponseParser.NormalizeKey(af[0]);
					double? ah = ResponseParser.ToNumber(af[1].Trim());
					if (ag.Length != 0) {
						if (!ah.HasValue) {
							// Returns on the first non-numeric value. Entries before it have
							// already been written to aa and are not undone.
							return Resources.Strings.BpF() + ae.Trim() + Resources.Strings.RB();
						}
						string ai = ag;
						if (ai == Resources.Strings.Bpf()) {
							// Radius and StartAngle are clamped to non-negative values, so -5
							// becomes 0. The other keys take negative values as given.
							aa.Radius = Math.Max(0.0, ah.Value);
						}
						else if (ai == Resources.Strings.BpG()) {
							aa.StartAngle = Math.Max(0.0, ah.Value);
						}
						else if (ai == Resources.Strings.Bpg()) {
							aa.SweepAngle = ah.Value;
						}
						else if (ai == Resources.Strings.BpH()) {
							aa.Spacing = ah.Value;
						}
						else if (ai == Resources.Strings.BNP() && aa.Theme == Resources.Strings.BnT()) {
							aa.Spacing = ah.Value;
						}
						else if (ai == Resources.Strings.Bph()) {
							aa.Ratio = ah.Value;
						}
						else if (ai == Resources.Strings.BpI()) {
							aa.FullCircle = ah.Value;
						}
						else {
							// Any other key is stored in Values. If a key repeats, the last entry
							// wins.
							aa.Values[ai] = ah.Value;
						}
					}
				}
			}
			return ResponseParser.ValidateTrack(aa);
		}

		private void ReloadObjects() {
			// A reload discards the pending edit. GetSelectedIdentifier returns null until it is
			// set again.
			this.editPending = false;
			this.primaryGrid.Rows.Clear();
			foreach (SectorConfig ab in this.CurrentSettings().Sectors) {
				int ac = this.primaryGrid.Rows.Add(new object[]
				{
					ab.IsOpen,
					ab.Heading,
					ab.Theme,
					((this.CurrentSettings().FindColor(ab.Kind) != null) ? ab.Kind : Resources.Strings.q()),
					ab.IsVisible,
					DescribeSummary(ab),
					FormatNumbers(ab.Minimums),
					FormatNumbers(ab.Maximums),
					this.DescribeItem(ab.Style)
				});
				// The tag links the row to its sector, and the change handlers write back through
				// it.
				this.primaryGrid.Rows[ac].Tag = ab;
				SetRowTooltip(this.primaryGrid.Rows[ac], ResponseParser.ValidateTrack(ab));
			}
			// Clearing the current cell can throw while an edit is active. Failures are ignored so
			// the reload still completes.
			try {
				this.primaryGrid.ClearSelection();
				this.primaryGrid.CurrentCell = null;
			}
			catch (Exception) {
			}
		}

		private static void SetRowTooltip(DataGridViewRow aa, string ab) {
			// A null message means the row is valid. Any text colours the row and becomes the
			// tooltip on every cell.
			aa.DefaultCellStyle.BackColor = ((ab == null) ? Color.White : MainForm.errorColor);
			aa.Cells[0].ToolTipText = (ab ?? Resources.Strings.q());
			foreach (object obj in aa.Cells) {
				DataGridViewCell dataGridViewCell = (DataGridViewCell)obj;
				dataGridViewCell.ToolTipText = (ab ?? Resources.Strings.q());
			}
		}

		private void OnObjectCellChanged(int aa, int ab) {
			DataGridViewRow dataGridViewRow = this.primaryGrid.Rows[aa];
			SectorConfig k = dataGridViewRow.Tag as SectorConfig;
			// Rows with no sector tag are ignored.
			if (k == null) {
				return;
			}
			string name = this.primaryGrid.Columns[ab].Name;
			object value = dataGridViewRow.Cells[ab].Value;
			string text = null;
			string a = name;
			if (a != null) {
				if (a == Resources.Strings.BPb()) {
					// A null or non-bool cell value counts as false.
					k.IsOpen = value is bool && (bool)value;
				}
				else if (a == Resources.Strings.aMl()) {
					k.IsVisible = value is bool && (bool)value;
				}
				else if (a == Resources.Strings.akK()) {
					// A null cell keeps the old heading.
					k.Heading = (System.Convert.ToString(value) ?? k.Heading);
				}
				else if (a == Resources.Strings.BPd()) {
					k.Kind = (System.Convert.ToString(value) ?? Resources.Strings.q());
				}
				else if (a == Resources.Strings.BPe()) {
					text = ApplyOverrides(k, System.Convert.ToString(value));
				}
				else if (a == Resources.Strings.BPf()) {
					double[] array = ParseNumbers(System.Convert.ToString(value), 3);
					// The previous Minimums are kept; only the row is flagged.
					if (array == null) {
						text = Resources.Strings.Bpi();
					}
					else {
						// Style belongs to the old minimums. Any real change to the minimums drops
						// the style and reports it in the status bar.
						if (k.Style != null && FormatNumbers(array) != FormatNumbers(k.Minimums)) {
							k.Style = null;
							dataGridViewRow.Cells[Resources.Strings.BPh()].Value = this.DescribeItem((LengthSettings)null);
							this.statusLabel2.Text = string.Concat(new string[]
							{
								Resources.Strings.BpJ(),
								k.Heading,
								Resources.Strings.Bpj()
							});
						}
						k.Minimums = array;
					}
				}
				else if (a == Resources.Strings.BPg()) {
					double[] array2 = ParseNumbers(System.Convert.ToString(value), 3);
					if (array2 == null) {
						text = Resources.Strings.BpK();
					}
					else {
						k.Maximums = array2;
					}
				}
			}
			// Remarks are overwritten on every edit, including edits to columns not handled above.
			k.Remarks = Resources.Strings.Bpk();
			// A parse or override message takes precedence over the general validation result.
			SetRowTooltip(dataGridViewRow, text ?? ResponseParser.ValidateTrack(k));
			this.ScheduleRefresh();
		}

		private void ReloadLines() {
			this.secondaryGrid.Rows.Clear();
			foreach (SeriesConfig ab in this.CurrentSettings().Series) {
				string str = (ab.Pattern == Resources.Strings.BpL()) ? Resources.Strings.BPK() : ResponseParser.LocalizeAlt(ab.Axis);
				DataGridViewRow dataGridViewRow = this.secondaryGrid.Rows[this.secondaryGrid.Rows.Add(new object[]
				{
					ab.IsShown,
					ab.Title,
					(ab.Pattern == Resources.Strings.BpL()) ? Resources.Strings.aFR() : Resources.Strings.zZ(),
					ab.Legend,
					str,
					ab.MinLimit?.ToString(Resources.Strings.KP(), MainForm.invariantCulture) ?? Resources.Strings.q(),
					ab.MaxLimit?.ToString(Resources.Strings.KP(), MainForm.invariantCulture) ?? Resources.Strings.pw(),
					FormatNumbers(ab.Bounds),
					FormatNumbers(Enumerable.ToArray<double>(Enumerable.Select<double, double>(ab.DefaultValues, (Func<double, double>) ((double A) => Math.Round(A, 3))))),
					ab.Caption,
					this.DescribeItem(ab.Appearance)
				})];
				dataGridViewRow.Tag = ab;
				// Rows with this pattern lock the limit and axis cells, matching OnLineRowChanged,
				// which reads them only for the other pattern.
				if (ab.Pattern == Resources.Strings.BpL()) {
					dataGridViewRow.Cells[Resources.Strings.Zc()].ReadOnly = true;
					dataGridViewRow.Cells[Resources.Strings.Zc()].Style.BackColor = Color.Gainsboro;
					dataGridViewRow.Cells[Resources.Strings.BPj()].ReadOnly = true;
				}
				bool flag = !ab.IsShown;
				if (flag) {
					dataGridViewRow.DefaultCellStyle.ForeColor = Color.Gray;
					dataGridViewRow.Cells[Resources.Strings.Zc()].Style.BackColor = Color.Gainsboro;
				}
			}
		}

		private void OnLineRowChanged(int aa) {
			DataGridViewRow dataGridViewRow = this.secondaryGrid.Rows[aa];
			SeriesConfig l = dataGridViewRow.Tag as SeriesConfig;
			if (l == null) {
				return;
			}
			string text = null;
			object value = dataGridViewRow.Cells[Resources.Strings.BPb()].Value;
			bool flag2 = value is bool && (bool)value;
			// Visibility changes are recorded by Title, so every toggle is tracked.
			if (flag2 != l.IsShown) {
				this.changedKeys.Add(l.Title);
			}
			l.IsShown = flag2;
			l.Legend = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPi()].Value) ?? Resources.Strings.q());
			l.Caption = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPN()].Value) ?? Resources.Strings.q());
			// Axis and limit are read only for this pattern. The other pattern's cells are
			// read-only, and their stored values are left alone.
			bool flag3 = l.Pattern == Resources.Strings.zZ();
			if (flag3) {
				int num = Array.IndexOf<string>(ResponseParser.conditionValues, System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPj()].Value));
				bool flag4 = num >= 0;
				if (flag4) {
					l.Axis = ResponseParser.conditionKeys[num];
				}
				string text2 = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.Zc()].Value) ?? Resources.Strings.q()).Trim();
				double? num2 = ResponseParser.ToNumber(text2);
				bool flag5 = text2.Length == 0;
				if (flag5) {
					l.MinLimit = null;
				}
				else {
					// The limit must be in (0, 2000]. Blank clears it without a warning. Any other
					// invalid text also clears it, but flags the row.
					bool flag6 = !num2.HasValue || num2 <= 0.0 || num2 > 2000.0;
					if (flag6) {
						l.MinLimit = null;
						text = Resources.Strings.Bpl();
					}
					else {
						l.MinLimit = num2;
					}
				}
			}
			double[] array = ParseNumbers(System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPf()].Value), 3);
			double[] array2 = ParseNumbers(System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPM()].Value), 3);
			// Defaults are compared after rounding to 3 places, the same rounding the cell
			// displays. A displayed value that is merely re-saved does not count as a change and
			// does not clear Appearance.
			bool flag7 = l.Appearance != null && ((array != null && FormatNumbers(array) != FormatNumbers(l.Bounds)) || (array2 != null && FormatNumbers(array2) != FormatNumbers(Enumerable.ToArray<double>(Enumerable.Select<double, double>(l.DefaultValues, (Func<double, double>) ((double A) => Math.Round(A, 3)))))));
			if (flag7) {
				l.Appearance = null;
				dataGridViewRow.Cells[Resources.Strings.BPh()].Value = this.DescribeItem((LengthSettings)null);
			}
			bool flag8 = array == null;
			if (flag8) {
				text = Resources.Strings.Bpi();
			}
			else {
				l.Bounds = array;
			}
			// A vector shorter than 1E-06 cannot be normalized, so it is rejected and the old
			// DefaultValues are kept.
			bool flag9 = array2 == null || ResponseParser.VectorLength(array2) < 1E-06;
			if (flag9) {
				// Only one message is shown per row. A later failure here replaces the limit or
				// bounds message set above.
				text = Resources.Strings.BpM();
			}
			else {
				l.DefaultValues = ResponseParser.NormalizeVector(array2);
			}
			SetRowTooltip(dataGridViewRow, text);
			this.ScheduleRefresh();
		}

		private void ReloadItems() {
			bool flag = this.suppressEvents;
			// Suppression stays on while rows are rebuilt. Without it, each added row would fire
			// the change handlers against half-filled data.
			this.suppressEvents = true;
			try {
				this.tertiaryGrid.Rows.Clear();
				List<ParsedLine> list = QueryHelpers.BuildItems(this.CurrentSettings());
				// The lookup maps displayed text back to a header. It is rebuilt on every reload
				// and read by OnItemRowChanged.
				this.nameLookup.Clear();
				foreach (ParsedLine s in list) {
					this.nameLookup[s.Body] = s.Header;
				}
				foreach (UnitCatalog j in this.CurrentSettings().Units) {
					DataGridViewRow dataGridViewRow = this.tertiaryGrid.Rows[this.tertiaryGrid.Rows.Add(new object[]
					{
						j.Prefix,
						j.Symbol,
						j.Caption,
						j.Tooltip,
						j.IsDerived,
						null,
						j.DefaultUnit,
						QueryHelpers.ToDisplayName(j.Category),
						j.IsLinear,
						Resources.Strings.q(),
						j.ShortName
					})];
					dataGridViewRow.Tag = j;
					DataGridViewComboBoxCell dataGridViewComboBoxCell = (DataGridViewComboBoxCell)dataGridViewRow.Cells[Resources.Strings.BPQ()];
					dataGridViewComboBoxCell.Items.Clear();
					dataGridViewComboBoxCell.Items.Add(Resources.Strings.BoP());
					foreach (ParsedLine s2 in list) {
						dataGridViewComboBoxCell.Items.Add(s2.Body);
					}
					ParsedLine s3 = Enumerable.FirstOrDefault<ParsedLine>(list, (Func<ParsedLine, bool>) ((ParsedLine A) => A.Header == j.LongName));
					string text;
					if (s3 != null) {
						text = s3.Body;
					}
					else {
						text = null;
					}
					string text2 = text;
					// A stored LongName with no matching item gets its own prefixed entry and a
					// lookup mapping. This keeps the value intact when the row is read back.
					bool flag2 = text2 == null && !string.IsNullOrWhiteSpace(j.LongName);
					if (flag2) {
						text2 = Resources.Strings.axr() + j.LongName;
						dataGridViewComboBoxCell.Items.Add(text2);
						this.nameLookup[text2] = j.LongName;
					}
					// A combo cell whose value is not in its Items raises DataError, so the value
					// is always one of the items added above.
					dataGridViewComboBoxCell.Value = (text2 ?? Resources.Strings.BoP());
				}
				this.ApplyItemStyles();
			}
			finally {
				this.suppressEvents = flag;
			}
		}

		private void OnItemRowChanged(int aa) {
			DataGridViewRow dataGridViewRow = this.tertiaryGrid.Rows[aa];
			UnitCatalog j = dataGridViewRow.Tag as UnitCatalog;
			if (j == null) {
				return;
			}
			j.Prefix = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.akK()].Value) ?? Resources.Strings.q()).Trim();
			// A null symbol falls back to RJ, which always passes the caption check below.
			j.Symbol = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.SO()].Value) ?? Resources.Strings.RJ());
			j.Caption = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPO()].Value) ?? Resources.Strings.q());
			object value = dataGridViewRow.Cells[Resources.Strings.BPP()].Value;
			j.IsDerived = value is bool && (bool)value;
			j.Tooltip = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPo()].Value) ?? Resources.Strings.q()).Trim();
			string text = System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPQ()].Value) ?? Resources.Strings.BoP();
			// The "none" entry, or text not found in the lookup, stores q() as LongName.
			j.LongName = ((text == Resources.Strings.BoP() || !this.nameLookup.TryGetValue(text, out string a)) ? Resources.Strings.q() : a);
			j.DefaultUnit = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPR()].Value) ?? Resources.Strings.q()).Trim();
			j.Category = QueryHelpers.ToCanonicalName(System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.yU()].Value));
			value = dataGridViewRow.Cells[Resources.Strings.BPs()].Value;
			j.IsLinear = value is bool && (bool)value;
			DataGridViewRow r = dataGridViewRow;
			string text2;
			// The prefix must be non-empty and contain none of the Bpm characters. The caption
			// must be blank or numeric, unless Symbol is RJ or BpN.
			if (j.Prefix.Length != 0 && j.Prefix.IndexOfAny(Resources.Strings.Bpm().ToCharArray()) < 0)
			{
				bool flag3 = j.Symbol == Resources.Strings.RJ() || j.Symbol == Resources.Strings.BpN() || j.Caption.Trim().Length <= 0 || ResponseParser.ToNumber(j.Caption).HasValue;
				if (flag3)
				{
					text2 = null;
				}
				else
				{
					text2 = Resources.Strings.Bpn();
				}
			}
			else
			{
				text2 = Resources.Strings.BpO();
			}
			SetRowTooltip(r, text2);
			this.ApplyItemStyles();
			this.ScheduleRefresh();
		}

		internal Form DetachItemsGrid(bool aa) {
			DataGridView v_ = this.tertiaryGrid;
			Control parent = v_.Parent;
			TableLayoutPanel tableLayoutPanel = parent as TableLayoutPanel;
			TableLayoutPanelCellPosition? num;
			if (tableLayoutPanel == null) {
				num = null;
			}
			else {
				num = new TableLayoutPanelCellPosition?(tableLayoutPanel.GetPositionFromControl(v_));
			}
			TableLayoutPanelCellPosition? v_2 = num;
			Form form = new Form();
			form.Text = Resources.Strings.Bpo();
			form.StartPosition = FormStartPosition.CenterParent;
			form.ShowInTaskbar = false;
			form.MinimizeBox = false;
			// Sizes are given at 96 DPI and scaled. At 144 DPI the window is 2250 by 780.
			form.ClientSize = new Size((int)(1500 * Hydraulics.UiHelpers.DeviceDpi(this) / 96.0), (int)(520 * Hydraulics.UiHelpers.DeviceDpi(this) / 96.0));
			Form v = form;
			Label label = new Label();
			label.Dock = DockStyle.Top;
			label.Height = (int)(34 * Hydraulics.UiHelpers.DeviceDpi(this) / 96.0);
			label.ForeColor = Color.DimGray;
			label.Padding = new Padding(6, 4, 6, 0);
			label.Text = Resources.Strings.BpP();
			Label lbl = label;
			Button button = new Button();
			button.Text = Resources.Strings.Dx();
			button.Dock = DockStyle.Bottom;
			button.Height = (int)(30 * Hydraulics.UiHelpers.DeviceDpi(this) / 96.0);
			button.DialogResult = DialogResult.OK;
			Button btn = button;
			Control v_4 = parent;
			if (v_4 != null) {
				v_4.Controls.Remove(v_);
			}
			v.Controls.Add(v_);
			v.Controls.Add(lbl);
			v.Controls.Add(btn);
			// Docking is laid out from the back of the z-order. The filled grid must be in front
			// so it gets only the space left between the top label and the bottom button.
			v_.BringToFront();
			v.AcceptButton = btn;
			FormClosedEventHandler value = delegate(object A, FormClosedEventArgs B) {
				// If the grid did not come from a table cell, it is re-added filling its old
				// parent. Otherwise it goes back to its recorded column and row.
				bool flag2 = v_2 == null || v_4 == null;
				if (flag2) {
					v_.Dock = DockStyle.Fill;
					v_4?.Controls.Add(v_);
					v_.BringToFront();
				}
				else {
					TableLayoutPanel v2_ = (TableLayoutPanel)v_4;
					v2_.Controls.Add(v_, v_2.Value.Column, v_2.Value.Row);
					v2_.SetColumnSpan(v_, 1);
					v_.Dock = DockStyle.Fill;
					v_.BringToFront();
				}
			};
			v.FormClosed += value;
			bool flag4 = aa;
			if (flag4) {
				// Closing the window disposes it, and FormClosed runs before that. The handler
				// must move the grid out during FormClosed, or the grid is disposed along with the
				// window.
				using (v) {
					v.ShowDialog(this);
				}
				// A modal window is disposed here, so null is returned. A modeless one is returned
				// open.
				return null;
			}
			v.Show(this);
			return v;
		}

		public ImportState ApplyItemStyles() {
			bool flag = this.CurrentSettings() == null;
			ImportState result;
			if (flag) {
				result = null;
			}
			else {
				ImportState t = QueryHelpers.BuildValidation(this.CurrentSettings());
				// The cell writes below must not reach the change handlers. The previous flag is
				// restored rather than cleared, so nested callers keep their suppression.
				bool flag2 = this.suppressEvents;
				this.suppressEvents = true;
				try {
					foreach (object obj in this.tertiaryGrid.Rows) {
						DataGridViewRow dataGridViewRow = (DataGridViewRow)obj;
						UnitCatalog j = dataGridViewRow.Tag as UnitCatalog;
						bool flag3 = j != null;
						if (flag3) {
							string q = (j.Prefix ?? Resources.Strings.q()).Trim();
							string str;
							bool flag4 = t.HeaderMap.TryGetValue(q, out str);
							Color color2;
							string text;
							// Precedence: header conflict, then column mapping, then default unit,
							// then linear, then nothing.
							if (flag4) {
								text = Resources.Strings.axr() + str;
								color2 = Color.FromArgb(170, 40, 30);
							} else {
								string text2;
								bool flag5 = t.ColumnMap.TryGetValue(q, out text2);
								if (flag5) {
									ParsedLine s2 = Enumerable.FirstOrDefault<ParsedLine>(QueryHelpers.BuildItems(this.CurrentSettings()), (Func<ParsedLine, bool>) ((ParsedLine A) => A.Header == j.LongName));
									text = ((text2 == Resources.Strings.Bpp()) ? (Resources.Strings.Bpq() + ((s2 != null) ? s2.Tag : null) + Resources.Strings.dt()) : (Resources.Strings.BpQ() + (((s2 != null) ? s2.Body : null) ?? j.LongName)));
									Color color;
									if (text2 == Resources.Strings.Bpp())
									{
										color = Color.FromArgb(120, 90, 0);
									}
									else
									{
										color = Color.FromArgb(30, 110, 50);
									}
									color2 = color;
								}
								else
								{
									bool flag6 = j.DefaultUnit.Trim().Length > 0;
									if (flag6)
									{
										text = Resources.Strings.BpR();
										color2 = Color.FromArgb(30, 110, 50);
									}
									else
									{
										bool y = j.IsLinear;
										if (y)
										{
											text = Resources.Strings.Bpr();
											color2 = Color.DimGray;
										}
										else
										{
											text = Resources.Strings.q();
											color2 = Color.DimGray;
										}
									}
								}
							}
							dataGridViewRow.Cells[Resources.Strings.BPU()].Value = text;
							dataGridViewRow.Cells[Resources.Strings.BPU()].Style.ForeColor = color2;
							dataGridViewRow.Cells[Resources.Strings.BPU()].ToolTipText = text;
							// The caption is greyed when its value comes from a default unit, a
							// Bpp mapping or the linear flag.
							bool flag7 = j.DefaultUnit.Trim().Length > 0 || (t.ColumnMap.TryGetValue(q, out string y2) && y2 == Resources.Strings.Bpp());
							bool flag8 = flag7 || j.IsLinear;
							if (flag8)
							{
								dataGridViewRow.Cells[Resources.Strings.BPO()].Style.ForeColor = Color.DimGray;
							}
							else
							{
								dataGridViewRow.Cells[Resources.Strings.BPO()].Style.ForeColor = Color.Black;
							}
							bool flag9 = str != null;
							if (flag9)
							{
								// Only white rows are tinted, so the error colour from
								// SetRowTooltip stays visible.
								bool flag10 = dataGridViewRow.DefaultCellStyle.BackColor == Color.White;
								if (flag10)
								{
									dataGridViewRow.DefaultCellStyle.BackColor = Color.FromArgb(255, 240, 230);
								}
							}
						}
					}
				}
				finally {
					this.suppressEvents = flag2;
				}
				result = t;
			}
			return result;
		}

		private ChartSettings ReadInputs() {
			bool flag = this.CurrentSettings() == null;
			ChartSettings result;
			if (flag) {
				result = null;
			}
			else {
				this.CurrentSettings().DefaultName = this.fileNameBox.Text.Trim();
				this.CurrentSettings().Source = (string.IsNullOrWhiteSpace(this.descriptionTextBox.Text) ? Resources.Strings.aAT() : this.descriptionTextBox.Text.Trim());
				bool flag2 = this.categoryCombo.SelectedIndex >= 0;
				if (flag2) {
					// The combo order must match localizedKeys. With no selection, the current
					// code is kept.
					this.CurrentSettings().CurrencyCode = ResponseParser.localizedKeys[this.categoryCombo.SelectedIndex];
				}
				// Index 0 or no selection clears the description.
				this.CurrentSettings().Description = ((this.unitComboBox.SelectedIndex <= 0) ? Resources.Strings.q() : ResponseParser.directionNames[this.unitComboBox.SelectedIndex]);
				result = this.CurrentSettings();
			}
			return result;
		}

		private string DescribeItem(LengthSettings ft_part) {
			if (ft_part == null) {
				return Resources.Strings.BpS();
			}
			// Title is matched to a sector Key ignoring case, to show its Heading. If no sector
			// matches, the Title is shown.
			SectorConfig k2 = (this.CurrentSettings() == null) ? null : Enumerable.FirstOrDefault<SectorConfig>(this.CurrentSettings().Sectors, (Func<SectorConfig, bool>) ((SectorConfig A) => !(string.Compare(ft_part.Title, A.Key, StringComparison.OrdinalIgnoreCase) != 0)));
			string text = LengthSettings.ReplaceEmptyWithDefault(ft_part.Prefix);
			bool w = ft_part.IsEnabled;
			string text2;
			if (w)
			{
				text2 = Resources.Strings.Bps();
			}
			else
			{
				text2 = Resources.Strings.q();
			}
			return string.Concat(new string[]
			{
				text,
				Resources.Strings.Xa(),
				((k2 != null) ? k2.Heading : null) ?? ft_part.Title,
				text2
			});
		}

		private void SyncCellValues() {
			bool flag0 = this.suppressEvents;
			this.suppressEvents = true;
			try {
				foreach (object obj in this.primaryGrid.Rows) {
					DataGridViewRow dataGridViewRow = (DataGridViewRow)obj;
					SectorConfig k = dataGridViewRow.Tag as SectorConfig;
					bool flag = k != null;
					if (flag) {
						string value = FormatNumbers(k.Minimums);
						// A cell is written only when the text differs, so values that did not
						// change are left alone.
						bool flag2 = !object.Equals(dataGridViewRow.Cells[Resources.Strings.BPf()].Value, value);
						if (flag2) {
							dataGridViewRow.Cells[Resources.Strings.BPf()].Value = value;
						}
						dataGridViewRow.Cells[Resources.Strings.BPh()].Value = this.DescribeItem(k.Style);
					}
				}
				foreach (object obj2 in this.secondaryGrid.Rows) {
					DataGridViewRow dataGridViewRow2 = (DataGridViewRow)obj2;
					SeriesConfig l = dataGridViewRow2.Tag as SeriesConfig;
					bool flag3 = l != null;
					if (flag3) {
						string a = FormatNumbers(l.Bounds);
						bool flag4 = !object.Equals(dataGridViewRow2.Cells[Resources.Strings.BPf()].Value, a);
						if (flag4) {
							dataGridViewRow2.Cells[Resources.Strings.BPf()].Value = a;
						}
						dataGridViewRow2.Cells[Resources.Strings.BPM()].Value = FormatNumbers(Enumerable.ToArray<double>(Enumerable.Select<double, double>(l.DefaultValues, (Func<double, double>) ((double A) => Math.Round(A, 3)))));
						dataGridViewRow2.Cells[Resources.Strings.BPh()].Value = this.DescribeItem(l.Appearance);
					}
				}
			}
			finally {
				this.suppressEvents = flag0;
			}
		}

		private void ScheduleRefresh() {
			// Restarting the timer debounces edits: a burst of changes triggers one refresh, after
			// the last edit.
			this.refreshTimer.Stop();
			this.refreshTimer.Start();
			this.UpdateButtons();
		}

		private void RefreshMessages() {
			this.layersListBox.Items.Clear();
			bool flag = this.CurrentSettings() == null;
			if (flag) {
				this.analysis = null;
				this.analysisRows = null;
				this.chartPanel.Invalidate();
				this.UpdateButtons();
			}
			else {
				List<string> cjd = new List<string>();
				try {
					// References are resolved only when some sector has a key or some series a
					// tooltip. Cells are then resynced, because resolving can change minimums and
					// bounds.
					bool flag2 = Enumerable.Any<SectorConfig>(this.CurrentSettings().Sectors, (Func<SectorConfig, bool>) ((SectorConfig A) => !string.IsNullOrWhiteSpace(A.Key))) || Enumerable.Any<SeriesConfig>(this.CurrentSettings().Series, (Func<SeriesConfig, bool>) ((SeriesConfig A) => !string.IsNullOrWhiteSpace(A.Tooltip)));
					if (flag2) {
						cjd = Codec.ResolverAncoragens(this.CurrentSettings());
						this.SyncCellValues();
					}
					this.analysis = ShapeBuilder.BuildModelCore(this.CurrentSettings());
					this.analysisRows = ShapeBuilder.BuildPaths(this.analysis, this.CurrentSettings());
				}
				catch (Exception ex) {
					this.analysis = null;
					this.analysisRows = null;
					this.layersListBox.Items.Add(Resources.Strings.BpT() + ex.Message);
				}
				bool flag3 = !string.IsNullOrEmpty(this.CurrentSettings().Notes);
				if (flag3) {
					this.layersListBox.Items.Add(Resources.Strings.Bpt() + this.CurrentSettings().Notes);
				}
				foreach (string text in this.CurrentSettings().Names) {
					this.layersListBox.Items.Add(Resources.Strings.BpU() + text);
				}
				foreach (string text2 in this.CurrentSettings().Tags) {
					string text3 = text2.StartsWith(Resources.Strings.Bpu()) ? (Resources.Strings.Bpw() + text2.Substring(13)) : (text2.StartsWith(Resources.Strings.BpV()) ? (Resources.Strings.BpW() + text2.Substring(8)) : (Resources.Strings.Bpv() + text2));
					this.layersListBox.Items.Add(text3);
				}
				bool flag4 = this.analysis != null;
				if (flag4) {
					foreach (string text4 in this.analysis.Warnings) {
						this.layersListBox.Items.Add(Resources.Strings.BpX() + text4);
					}
				}
				foreach (string text5 in cjd)
				{
					this.layersListBox.Items.Add(Resources.Strings.Bpx() + text5);
				}
				bool flag5 = this.analysis != null;
				if (flag5)
				{
					this.layersListBox.Items.Add(Resources.Strings.BpY() + ShapeBuilder.DescribeModel(this.analysis));
				}
				// The model falls back to an empty list, so later readers of model never see null.
				this.model = ((this.analysis != null) ? LabelPlanner.PlanLabels(this.CurrentSettings(), this.analysis) : new ComponentList());
				foreach (ComponentRecord g in this.model.items)
				{
					this.layersListBox.Items.Add(Resources.Strings.Bpy() + g.identifier);
				}
				this.UpdateGridStyles();
				// The tab title counts every message listed, including the summary and component
				// lines.
				this.fourthTab.Text = Resources.Strings.BpZ() + this.layersListBox.Items.Count.ToString() + Resources.Strings.dt();
				this.chartPanel.Invalidate();
				this.UpdateButtons();
			}
		}

		public string GetSelectedIdentifier() {
			// A key is returned only for an edit pending on the basic tab with a selection.
			bool flag = this.editPending && this.tabs.SelectedTab == this.basicTab && this.primaryGrid.SelectedCells.Count > 0;
			string result;
			if (flag) {
				SectorConfig k = this.primaryGrid.CurrentRow?.Tag as SectorConfig;
				bool flag2 = k != null;
				if (flag2) {
					result = k.Key;
					return result;
				}
			}
			result = null;
			return result;
		}

		private ICollection<string> CollectKeys() {
			HashSet<string> hashSet = this.model.ItemNames();
			hashSet.UnionWith(this.model.CategoryNames());
			// An empty set is returned as null.
			bool flag = hashSet.Count <= 0;
			ICollection<string> result;
			if (flag) {
				result = null;
			}
			else {
				result = hashSet;
			}
			return result;
		}
	}

}
