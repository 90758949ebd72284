/*
 * Mirrors the chart settings into three editable grids and copies edits back into them.
 * ReloadObjects, ReloadLines and ReloadItems rebuild the grids from CurrentSettings() and tag each
 * row with its model object. The matching change handlers read that row back into the object, mark
 * bad input through SetRowTooltip and call ScheduleRefresh. RefreshMessages rebuilds the analysis,
 * label model and message list, and SyncCellValues writes recomputed values back into the grids.
 * The suppressEvents flag is saved, set and restored around programmatic grid writes so that
 * handlers can tell those writes apart from user edits.
 */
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
		private static string ApplyOverrides(SectorConfig sector, string text) {
			// Applies the pattern from Bpe() to the whole text first, then splits on ';' into
			// entries. An entry counts only when it splits on '=' into exactly two parts, so
			// "a=1=2" or a bare "a" is skipped without any error.
			foreach (string entry in Regex.Replace(text ?? Resources.Strings.q(), Resources.Strings.Bpe(), Resources.Strings.q()).Split(';')) {
				string[] parts = entry.Split('=');
				if (parts.Length == 2) {
					string key = ResponseParser.NormalizeKey(parts[0]);
					double? number = ResponseParser.ToNumber(parts[1].Trim());
					// An entry whose key normalizes to nothing is ignored even if its value is not
					// numeric.
					if (key.Length != 0) {
						if (!number.HasValue) {
							// Returns on the first non-numeric value. Entries before it have
							// already been written to sector and are not undone.
							return Resources.Strings.BpF() + entry.Trim() + Resources.Strings.RB();
						}
						string name = key;
						if (name == Resources.Strings.Bpf()) {
							// Radius and StartAngle are clamped at zero, so "-5" stores 0.0.
							// SweepAngle and Spacing keep negative values as given.
							sector.Radius = Math.Max(0.0, number.Value);
						}
						else if (name == Resources.Strings.BpG()) {
							sector.StartAngle = Math.Max(0.0, number.Value);
						}
						else if (name == Resources.Strings.Bpg()) {
							sector.SweepAngle = number.Value;
						}
						else if (name == Resources.Strings.BpH()) {
							sector.Spacing = number.Value;
						}
						else if (name == Resources.Strings.BNP() && sector.Theme == Resources.Strings.BnT()) {
							sector.Spacing = number.Value;
						}
						else if (name == Resources.Strings.Bph()) {
							sector.Ratio = number.Value;
						}
						else if (name == Resources.Strings.BpI()) {
							sector.FullCircle = number.Value;
						}
						else {
							// Any key that matches none of the named properties becomes a
							// free-form entry, and a repeated key overwrites the earlier value.
							sector.Values[name] = number.Value;
						}
					}
				}
			}
			// The caller passes this result to SetRowTooltip, where null paints the row as valid.
			// Validation covers the whole sector, not only the fields set here.
			return ResponseParser.ValidateTrack(sector);
		}

		private void ReloadObjects() {
			// Clearing editPending makes GetSelectedIdentifier return null until a new edit sets
			// it again.
			this.editPending = false;
			this.primaryGrid.Rows.Clear();
			foreach (SectorConfig sector in this.CurrentSettings().Sectors) {
				// Kind is shown only when CurrentSettings().FindColor finds a color for it, so the
				// cell never shows a kind the settings cannot resolve.
				int rowIndex = this.primaryGrid.Rows.Add(new object[]
				{
					sector.IsOpen,
					sector.Heading,
					sector.Theme,
					((this.CurrentSettings().FindColor(sector.Kind) != null) ? sector.Kind : Resources.Strings.q()),
					sector.IsVoid,
					DescribeSummary(sector),
					FormatNumbers(sector.Minimums),
					FormatNumbers(sector.Maximums),
					this.DescribeItem(sector.Style)
				});
				// The Tag links the row back to its sector, and OnObjectCellChanged and
				// SyncCellValues find the sector this way.
				this.primaryGrid.Rows[rowIndex].Tag = sector;
				SetRowTooltip(this.primaryGrid.Rows[rowIndex], ResponseParser.ValidateTrack(sector));
			}
			// Any exception from clearing the selection or current cell is dropped, so the reload
			// still counts as complete.
			try {
				this.primaryGrid.ClearSelection();
				this.primaryGrid.CurrentCell = null;
			}
			catch (Exception) {
			}
		}

		private static void SetRowTooltip(DataGridViewRow row, string message) {
			// A null message means valid: white background. Any other message paints the row with
			// errorColor and becomes the tooltip on every cell.
			row.DefaultCellStyle.BackColor = ((message == null) ? Color.White : MainForm.errorColor);
			row.Cells[0].ToolTipText = (message ?? Resources.Strings.q());
			foreach (object obj in row.Cells) {
				DataGridViewCell dataGridViewCell = (DataGridViewCell)obj;
				dataGridViewCell.ToolTipText = (message ?? Resources.Strings.q());
			}
		}

		/// <summary>
		/// Updates the sector behind one edited cell, chosen by the column's Name. Rows with no
		/// SectorConfig tag are ignored.
		/// </summary>
		private void OnObjectCellChanged(int rowIndex, int columnIndex) {
			DataGridViewRow dataGridViewRow = this.primaryGrid.Rows[rowIndex];
			SectorConfig sector = dataGridViewRow.Tag as SectorConfig;
			if (sector == null) {
				return;
			}
			string name = this.primaryGrid.Columns[columnIndex].Name;
			object value = dataGridViewRow.Cells[columnIndex].Value;
			string text = null;
			string column = name;
			if (column != null) {
				if (column == Resources.Strings.BPb()) {
					// A checkbox cell counts as true only when its value is a boxed true, so null
					// or DBNull clears the flag.
					sector.IsOpen = value is bool && (bool)value;
				}
				else if (column == Resources.Strings.aMl()) {
					sector.IsVoid = value is bool && (bool)value;
				}
				else if (column == Resources.Strings.akK()) {
					sector.Heading = (System.Convert.ToString(value) ?? sector.Heading);
				}
				else if (column == Resources.Strings.BPd()) {
					sector.Kind = (System.Convert.ToString(value) ?? Resources.Strings.q());
				}
				else if (column == Resources.Strings.BPe()) {
					text = ApplyOverrides(sector, System.Convert.ToString(value));
				}
				else if (column == Resources.Strings.BPf()) {
					// ParseNumbers with 3 returns null when the text cannot be parsed. In that
					// case the error text is set and Minimums keeps its old value.
					double[] array = ParseNumbers(System.Convert.ToString(value), 3);
					if (array == null) {
						text = Resources.Strings.Bpi();
					}
					else {
						// An attached Style is dropped only when the minimums really change. Both
						// sides are compared as FormatNumbers text, so retyping the same numbers
						// in a different layout keeps it.
						if (sector.Style != null && FormatNumbers(array) != FormatNumbers(sector.Minimums)) {
							sector.Style = null;
							dataGridViewRow.Cells[Resources.Strings.BPh()].Value = this.DescribeItem((LengthSettings)null);
							this.statusLabel2.Text = string.Concat(new string[]
							{
								Resources.Strings.BpJ(),
								sector.Heading,
								Resources.Strings.Bpj()
							});
						}
						sector.Minimums = array;
					}
				}
				else if (column == Resources.Strings.BPg()) {
					double[] array2 = ParseNumbers(System.Convert.ToString(value), 3);
					if (array2 == null) {
						text = Resources.Strings.BpK();
					}
					else {
						sector.Maximums = array2;
					}
				}
			}
			// Remarks is overwritten on every cell edit, including a rejected one.
			sector.Remarks = Resources.Strings.Bpk();
			// A parse error from this handler takes priority. Without one, the tooltip shows the
			// sector's full validation result.
			SetRowTooltip(dataGridViewRow, text ?? ResponseParser.ValidateTrack(sector));
			this.ScheduleRefresh();
		}

		private void ReloadLines() {
			this.secondaryGrid.Rows.Clear();
			foreach (SeriesConfig series in this.CurrentSettings().Series) {
				// For series whose Pattern is BpL(), the axis cell shows fixed text in place of
				// the localized axis.
				string str = (series.Pattern == Resources.Strings.BpL()) ? Resources.Strings.BPK() : ResponseParser.LocalizeAlt(series.Axis);
				DataGridViewRow dataGridViewRow = this.secondaryGrid.Rows[this.secondaryGrid.Rows.Add(new object[]
				{
					series.IsShown,
					series.Title,
					(series.Pattern == Resources.Strings.BpL()) ? Resources.Strings.aFR() : Resources.Strings.zZ(),
					series.Legend,
					str,
					series.MinLimit?.ToString(Resources.Strings.KP(), MainForm.invariantCulture) ?? Resources.Strings.q(),
					series.MaxLimit?.ToString(Resources.Strings.KP(), MainForm.invariantCulture) ?? Resources.Strings.pw(),
					FormatNumbers(series.Bounds),
					FormatNumbers(Enumerable.ToArray<double>(Enumerable.Select<double, double>(series.DefaultValues, (Func<double, double>) ((double A) => Math.Round(A, 3))))),
					series.Caption,
					this.DescribeItem(series.Appearance)
				})];
				dataGridViewRow.Tag = series;
				// BpL-pattern rows get their Zc and BPj cells locked, and OnLineRowChanged only
				// reads those cells when the pattern is zZ().
				if (series.Pattern == Resources.Strings.BpL()) {
					dataGridViewRow.Cells[Resources.Strings.Zc()].ReadOnly = true;
					dataGridViewRow.Cells[Resources.Strings.Zc()].Style.BackColor = Color.Gainsboro;
					dataGridViewRow.Cells[Resources.Strings.BPj()].ReadOnly = true;
				}
				bool flag = !series.IsShown;
				if (flag) {
					dataGridViewRow.DefaultCellStyle.ForeColor = Color.Gray;
					dataGridViewRow.Cells[Resources.Strings.Zc()].Style.BackColor = Color.Gainsboro;
				}
			}
		}

		/// <summary>
		/// Reads the whole row back into the series, not just the changed cell. Each failing check
		/// overwrites text, so only the last error found is shown.
		/// </summary>
		private void OnLineRowChanged(int rowIndex) {
			DataGridViewRow dataGridViewRow = this.secondaryGrid.Rows[rowIndex];
			SeriesConfig series = dataGridViewRow.Tag as SeriesConfig;
			if (series == null) {
				return;
			}
			string text = null;
			object value = dataGridViewRow.Cells[Resources.Strings.BPb()].Value;
			bool flag2 = value is bool && (bool)value;
			// The title is recorded in changedKeys only when visibility actually flips, not on
			// every row commit.
			if (flag2 != series.IsShown) {
				this.changedKeys.Add(series.Title);
			}
			series.IsShown = flag2;
			series.Legend = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPi()].Value) ?? Resources.Strings.q());
			series.Caption = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPN()].Value) ?? Resources.Strings.q());
			bool flag3 = series.Pattern == Resources.Strings.zZ();
			if (flag3) {
				// conditionValues and conditionKeys are parallel arrays. The display text's index
				// picks the stored key, and text not in the list leaves Axis unchanged.
				int num = Array.IndexOf<string>(ResponseParser.conditionValues, System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPj()].Value));
				bool flag4 = num >= 0;
				if (flag4) {
					series.Axis = ResponseParser.conditionKeys[num];
				}
				string text2 = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.Zc()].Value) ?? Resources.Strings.q()).Trim();
				double? num2 = ResponseParser.ToNumber(text2);
				bool flag5 = text2.Length == 0;
				if (flag5) {
					series.MinLimit = null;
				}
				else {
					// A minimum must lie in (0, 2000]. For example "0" or "2500" clears MinLimit
					// and sets an error, while "2000" is stored. An empty cell clears it with no
					// error.
					bool flag6 = !num2.HasValue || num2 <= 0.0 || num2 > 2000.0;
					if (flag6) {
						series.MinLimit = null;
						text = Resources.Strings.Bpl();
					}
					else {
						series.MinLimit = num2;
					}
				}
			}
			double[] array = ParseNumbers(System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPf()].Value), 3);
			double[] array2 = ParseNumbers(System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPM()].Value), 3);
			// This comparison runs before Bounds and DefaultValues are assigned, because it
			// compares the typed values with the stored ones. Appearance is dropped when either
			// list changes, judged on formatted text with defaults rounded as displayed.
			bool flag7 = series.Appearance != null && ((array != null && FormatNumbers(array) != FormatNumbers(series.Bounds)) || (array2 != null && FormatNumbers(array2) != FormatNumbers(Enumerable.ToArray<double>(Enumerable.Select<double, double>(series.DefaultValues, (Func<double, double>) ((double A) => Math.Round(A, 3)))))));
			if (flag7) {
				series.Appearance = null;
				dataGridViewRow.Cells[Resources.Strings.BPh()].Value = this.DescribeItem((LengthSettings)null);
			}
			bool flag8 = array == null;
			if (flag8) {
				text = Resources.Strings.Bpi();
			}
			else {
				series.Bounds = array;
			}
			// A direction shorter than 1E-06 cannot be normalized, so it is rejected along with
			// unparsable text. Only vectors that pass are stored in normalized form.
			bool flag9 = array2 == null || ResponseParser.VectorLength(array2) < 1E-06;
			if (flag9) {
				text = Resources.Strings.BpM();
			}
			else {
				series.DefaultValues = ResponseParser.NormalizeVector(array2);
			}
			SetRowTooltip(dataGridViewRow, text);
			this.ScheduleRefresh();
		}

		private void ReloadItems() {
			// The previous suppressEvents value is restored in finally, so a nested call does not
			// turn event handling back on too early.
			bool flag = this.suppressEvents;
			this.suppressEvents = true;
			try {
				this.tertiaryGrid.Rows.Clear();
				List<ParsedLine> list = QueryHelpers.BuildItems(this.CurrentSettings());
				// nameLookup maps each option's display Body back to its Header. OnItemRowChanged
				// uses it to turn the combo selection back into LongName.
				this.nameLookup.Clear();
				foreach (ParsedLine item in list) {
					this.nameLookup[item.Body] = item.Header;
				}
				foreach (UnitCatalog unit in this.CurrentSettings().Units) {
					DataGridViewRow dataGridViewRow = this.tertiaryGrid.Rows[this.tertiaryGrid.Rows.Add(new object[]
					{
						unit.Prefix,
						unit.Symbol,
						unit.Caption,
						unit.Tooltip,
						unit.IsDerived,
						null,
						unit.DefaultUnit,
						QueryHelpers.ToDisplayName(unit.Category),
						unit.IsLinear,
						Resources.Strings.q(),
						unit.ShortName
					})];
					dataGridViewRow.Tag = unit;
					DataGridViewComboBoxCell dataGridViewComboBoxCell = (DataGridViewComboBoxCell)dataGridViewRow.Cells[Resources.Strings.BPQ()];
					dataGridViewComboBoxCell.Items.Clear();
					// BoP() is always the first option and stands for no link. OnItemRowChanged
					// maps it back to an empty LongName.
					dataGridViewComboBoxCell.Items.Add(Resources.Strings.BoP());
					foreach (ParsedLine option in list) {
						dataGridViewComboBoxCell.Items.Add(option.Body);
					}
					ParsedLine match = Enumerable.FirstOrDefault<ParsedLine>(list, (Func<ParsedLine, bool>) ((ParsedLine A) => A.Header == unit.LongName));
					string text;
					if (match != null) {
						text = match.Body;
					}
					else {
						text = null;
					}
					string text2 = text;
					// A LongName that matches no built item still gets its own option, made from
					// axr() and the name, and a lookup entry. Saving the row then keeps the name
					// instead of clearing it.
					bool flag2 = text2 == null && !string.IsNullOrWhiteSpace(unit.LongName);
					if (flag2) {
						text2 = Resources.Strings.axr() + unit.LongName;
						dataGridViewComboBoxCell.Items.Add(text2);
						this.nameLookup[text2] = unit.LongName;
					}
					dataGridViewComboBoxCell.Value = (text2 ?? Resources.Strings.BoP());
				}
				this.ApplyItemStyles();
			}
			finally {
				this.suppressEvents = flag;
			}
		}

		private void OnItemRowChanged(int rowIndex) {
			DataGridViewRow dataGridViewRow = this.tertiaryGrid.Rows[rowIndex];
			UnitCatalog unit = dataGridViewRow.Tag as UnitCatalog;
			if (unit == null) {
				return;
			}
			// Rebuilds the unit from every cell of the row. Prefix, Tooltip and DefaultUnit are
			// trimmed, while Symbol and Caption are stored as typed.
			unit.Prefix = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.akK()].Value) ?? Resources.Strings.q()).Trim();
			unit.Symbol = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.SO()].Value) ?? Resources.Strings.RJ());
			unit.Caption = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPO()].Value) ?? Resources.Strings.q());
			object value = dataGridViewRow.Cells[Resources.Strings.BPP()].Value;
			unit.IsDerived = value is bool && (bool)value;
			unit.Tooltip = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPo()].Value) ?? Resources.Strings.q()).Trim();
			string text = System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPQ()].Value) ?? Resources.Strings.BoP();
			// If the selection is BoP() or not a known display name, LongName is set to q().
			unit.LongName = ((text == Resources.Strings.BoP() || !this.nameLookup.TryGetValue(text, out string header)) ? Resources.Strings.q() : header);
			unit.DefaultUnit = (System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.BPR()].Value) ?? Resources.Strings.q()).Trim();
			// The category column holds the display form produced by ToDisplayName in ReloadItems,
			// and is converted back here before storing.
			unit.Category = QueryHelpers.ToCanonicalName(System.Convert.ToString(dataGridViewRow.Cells[Resources.Strings.yU()].Value));
			value = dataGridViewRow.Cells[Resources.Strings.BPs()].Value;
			unit.IsLinear = value is bool && (bool)value;
			DataGridViewRow r = dataGridViewRow;
			string text2;
			// The prefix must be non-empty and contain none of the characters in Bpm(); otherwise
			// the row gets error BpO().
			if (unit.Prefix.Length != 0 && unit.Prefix.IndexOfAny(Resources.Strings.Bpm().ToCharArray()) < 0)
			{
				// With a good prefix, the row is valid if Symbol is RJ() or BpN(), or if Caption
				// is blank or parses as a number. Any other caption gives error Bpn().
				bool flag3 = unit.Symbol == Resources.Strings.RJ() || unit.Symbol == Resources.Strings.BpN() || unit.Caption.Trim().Length <= 0 || ResponseParser.ToNumber(unit.Caption).HasValue;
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
			// Restyling runs after the tooltip is set, because ApplyItemStyles only tints rows
			// whose background is still white.
			this.ApplyItemStyles();
			this.ScheduleRefresh();
		}

		/// <summary>
		/// Moves the live items grid into a separate window and puts it back when that window
		/// closes. It returns the window when shown modeless, and null when modal.
		/// </summary>
		internal Form DetachItemsGrid(bool modal) {
			DataGridView grid = this.tertiaryGrid;
			Control parent = grid.Parent;
			TableLayoutPanel tableLayoutPanel = parent as TableLayoutPanel;
			TableLayoutPanelCellPosition? num;
			if (tableLayoutPanel == null) {
				num = null;
			}
			else {
				// The grid's cell is remembered only when its parent is a TableLayoutPanel, so it
				// can be put back in the same column and row.
				num = new TableLayoutPanelCellPosition?(tableLayoutPanel.GetPositionFromControl(grid));
			}
			TableLayoutPanelCellPosition? cell = num;
			Form form = new Form();
			form.Text = Resources.Strings.Bpo();
			form.StartPosition = FormStartPosition.CenterParent;
			form.ShowInTaskbar = false;
			form.MinimizeBox = false;
			// Sizes are scaled from 96 DPI. At 144 DPI the client area becomes 2250 by 780.
			form.ClientSize = new Size((int)(1500 * Hydraulics.UiHelpers.DeviceDpi(this) / 96.0), (int)(520 * Hydraulics.UiHelpers.DeviceDpi(this) / 96.0));
			Form window = form;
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
			Control oldParent = parent;
			if (oldParent != null) {
				// A control can have only one parent, so the grid is removed from its panel before
				// being added to the window.
				oldParent.Controls.Remove(grid);
			}
			window.Controls.Add(grid);
			window.Controls.Add(lbl);
			window.Controls.Add(btn);
			// Bringing the grid to the front makes it dock last, so the label and button keep
			// their top and bottom strips.
			grid.BringToFront();
			window.AcceptButton = btn;
			// Runs on FormClosed, so the grid is back in its old parent before the window is
			// disposed and the grid is not disposed with it.
			FormClosedEventHandler value = delegate(object A, FormClosedEventArgs B) {
				bool flag2 = cell == null || oldParent == null;
				if (flag2) {
					grid.Dock = DockStyle.Fill;
					oldParent?.Controls.Add(grid);
					grid.BringToFront();
				}
				else {
					TableLayoutPanel table = (TableLayoutPanel)oldParent;
					table.Controls.Add(grid, cell.Value.Column, cell.Value.Row);
					// The column span is reset to 1 when the grid goes back into the table.
					table.SetColumnSpan(grid, 1);
					grid.Dock = DockStyle.Fill;
					grid.BringToFront();
				}
			};
			window.FormClosed += value;
			bool flag4 = modal;
			if (flag4) {
				// In the modal case the window is disposed here. In the modeless case the returned
				// window stays open, and the grid returns whenever it closes.
				using (window) {
					window.ShowDialog(this);
				}
				return null;
			}
			window.Show(this);
			return window;
		}

		/// <summary>
		/// Recomputes validation for all units and paints each row's status cell. It returns the
		/// validation state, or null when there are no settings.
		/// </summary>
		public ImportState ApplyItemStyles() {
			bool flag = this.CurrentSettings() == null;
			ImportState result;
			if (flag) {
				result = null;
			}
			else {
				ImportState state = QueryHelpers.BuildValidation(this.CurrentSettings());
				bool flag2 = this.suppressEvents;
				this.suppressEvents = true;
				try {
					foreach (object obj in this.tertiaryGrid.Rows) {
						DataGridViewRow dataGridViewRow = (DataGridViewRow)obj;
						UnitCatalog unit = dataGridViewRow.Tag as UnitCatalog;
						bool flag3 = unit != null;
						if (flag3) {
							string prefix = (unit.Prefix ?? Resources.Strings.q()).Trim();
							string conflict;
							// Status priority: a HeaderMap conflict (red) comes first, then a
							// ColumnMap entry (amber for Bpp(), green otherwise), then a default
							// unit (green), then IsLinear (gray), then q().
							bool flag4 = state.HeaderMap.TryGetValue(prefix, out conflict);
							Color color2;
							string text;
							if (flag4) {
								text = Resources.Strings.axr() + conflict;
								color2 = Color.FromArgb(170, 40, 30);
							} else {
								string text2;
								bool flag5 = state.ColumnMap.TryGetValue(prefix, out text2);
								if (flag5) {
									// BuildItems is called again for each row that has a ColumnMap
									// entry, to find the item whose Header equals the unit's
									// LongName.
									ParsedLine item = Enumerable.FirstOrDefault<ParsedLine>(QueryHelpers.BuildItems(this.CurrentSettings()), (Func<ParsedLine, bool>) ((ParsedLine A) => A.Header == unit.LongName));
									text = ((text2 == Resources.Strings.Bpp()) ? (Resources.Strings.Bpq() + ((item != null) ? item.Tag : null) + Resources.Strings.dt()) : (Resources.Strings.BpQ() + (((item != null) ? item.Body : null) ?? unit.LongName)));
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
									bool flag6 = unit.DefaultUnit.Trim().Length > 0;
									if (flag6)
									{
										text = Resources.Strings.BpR();
										color2 = Color.FromArgb(30, 110, 50);
									}
									else
									{
										bool y = unit.IsLinear;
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
							// The caption cell is grayed when a default unit is set, the ColumnMap
							// entry is Bpp(), or the unit is linear; otherwise it is black.
							bool flag7 = unit.DefaultUnit.Trim().Length > 0 || (state.ColumnMap.TryGetValue(prefix, out string y2) && y2 == Resources.Strings.Bpp());
							bool flag8 = flag7 || unit.IsLinear;
							if (flag8)
							{
								dataGridViewRow.Cells[Resources.Strings.BPO()].Style.ForeColor = Color.DimGray;
							}
							else
							{
								dataGridViewRow.Cells[Resources.Strings.BPO()].Style.ForeColor = Color.Black;
							}
							bool flag9 = conflict != null;
							if (flag9)
							{
								// A conflict tints the row only when its background is still
								// white, so an error color from SetRowTooltip is kept.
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
				result = state;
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
				// Copies the header controls into the current settings and returns them, or
				// returns null when there are none.
				this.CurrentSettings().DefaultName = this.fileNameBox.Text.Trim();
				this.CurrentSettings().Source = (string.IsNullOrWhiteSpace(this.descriptionTextBox.Text) ? Resources.Strings.aAT() : this.descriptionTextBox.Text.Trim());
				// With no category selected (index -1), CurrencyCode keeps its old value.
				bool flag2 = this.categoryCombo.SelectedIndex >= 0;
				if (flag2) {
					this.CurrentSettings().CurrencyCode = ResponseParser.localizedKeys[this.categoryCombo.SelectedIndex];
				}
				// Index 0 or no selection means none and stores q(). Any other index i stores
				// directionNames[i], so index 2 stores directionNames[2].
				this.CurrentSettings().Description = ((this.unitComboBox.SelectedIndex <= 0) ? Resources.Strings.q() : ResponseParser.directionNames[this.unitComboBox.SelectedIndex]);
				result = this.CurrentSettings();
			}
			return result;
		}

		private string DescribeItem(LengthSettings settings) {
			if (settings == null) {
				return Resources.Strings.BpS();
			}
			// The style's Title is matched against sector Keys ignoring case. When a sector
			// matches, its Heading is shown; otherwise the raw Title is shown.
			SectorConfig sector = (this.CurrentSettings() == null) ? null : Enumerable.FirstOrDefault<SectorConfig>(this.CurrentSettings().Sectors, (Func<SectorConfig, bool>) ((SectorConfig A) => !(string.Compare(settings.Title, A.Key, StringComparison.OrdinalIgnoreCase) != 0)));
			string text = LengthSettings.ReplaceEmptyWithDefault(settings.Prefix);
			bool enabled = settings.IsEnabled;
			string text2;
			if (enabled)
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
				((sector != null) ? sector.Heading : null) ?? settings.Title,
				text2
			});
		}

		/// <summary>
		/// Writes values the model may have recomputed back into the grids, under suppressEvents so
		/// change handlers ignore them.
		/// </summary>
		private void SyncCellValues() {
			bool flag0 = this.suppressEvents;
			this.suppressEvents = true;
			try {
				foreach (object obj in this.primaryGrid.Rows) {
					DataGridViewRow dataGridViewRow = (DataGridViewRow)obj;
					SectorConfig sector = dataGridViewRow.Tag as SectorConfig;
					bool flag = sector != null;
					if (flag) {
						string value = FormatNumbers(sector.Minimums);
						// The minimums and bounds cells are written only when their text differs,
						// so unchanged cells raise no value change.
						bool flag2 = !object.Equals(dataGridViewRow.Cells[Resources.Strings.BPf()].Value, value);
						if (flag2) {
							dataGridViewRow.Cells[Resources.Strings.BPf()].Value = value;
						}
						dataGridViewRow.Cells[Resources.Strings.BPh()].Value = this.DescribeItem(sector.Style);
					}
				}
				foreach (object obj2 in this.secondaryGrid.Rows) {
					DataGridViewRow dataGridViewRow2 = (DataGridViewRow)obj2;
					SeriesConfig series = dataGridViewRow2.Tag as SeriesConfig;
					bool flag3 = series != null;
					if (flag3) {
						string bounds = FormatNumbers(series.Bounds);
						bool flag4 = !object.Equals(dataGridViewRow2.Cells[Resources.Strings.BPf()].Value, bounds);
						if (flag4) {
							dataGridViewRow2.Cells[Resources.Strings.BPf()].Value = bounds;
						}
						dataGridViewRow2.Cells[Resources.Strings.BPM()].Value = FormatNumbers(Enumerable.ToArray<double>(Enumerable.Select<double, double>(series.DefaultValues, (Func<double, double>) ((double A) => Math.Round(A, 3)))));
						dataGridViewRow2.Cells[Resources.Strings.BPh()].Value = this.DescribeItem(series.Appearance);
					}
				}
			}
			finally {
				this.suppressEvents = flag0;
			}
		}

		private void ScheduleRefresh() {
			// Stopping before starting restarts the interval, so the countdown runs from the
			// latest edit.
			this.refreshTimer.Stop();
			this.refreshTimer.Start();
			this.UpdateButtons();
		}

		/// <summary>
		/// Rebuilds the analysis and the message list from the current settings, then repaints the
		/// chart and updates the buttons.
		/// </summary>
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
				List<string> anchorMessages = new List<string>();
				try {
					// Anchor resolution and grid resync run only when some sector has a Key or
					// some series has a Tooltip.
					bool flag2 = Enumerable.Any<SectorConfig>(this.CurrentSettings().Sectors, (Func<SectorConfig, bool>) ((SectorConfig A) => !string.IsNullOrWhiteSpace(A.Key))) || Enumerable.Any<SeriesConfig>(this.CurrentSettings().Series, (Func<SeriesConfig, bool>) ((SeriesConfig A) => !string.IsNullOrWhiteSpace(A.Tooltip)));
					if (flag2) {
						anchorMessages = Codec.ResolverAncoragens(this.CurrentSettings());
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
					// Tags starting with Bpu() lose their first 13 characters and tags starting
					// with BpV() lose their first 8; each then gets its own prefix. Any other tag
					// is listed whole after Bpv().
					string text3 = text2.StartsWith(Resources.Strings.Bpu()) ? (Resources.Strings.Bpw() + text2.Substring(13)) : (text2.StartsWith(Resources.Strings.BpV()) ? (Resources.Strings.BpW() + text2.Substring(8)) : (Resources.Strings.Bpv() + text2));
					this.layersListBox.Items.Add(text3);
				}
				bool flag4 = this.analysis != null;
				if (flag4) {
					foreach (string text4 in this.analysis.Warnings) {
						this.layersListBox.Items.Add(Resources.Strings.BpX() + text4);
					}
				}
				foreach (string text5 in anchorMessages)
				{
					this.layersListBox.Items.Add(Resources.Strings.Bpx() + text5);
				}
				bool flag5 = this.analysis != null;
				if (flag5)
				{
					this.layersListBox.Items.Add(Resources.Strings.BpY() + ShapeBuilder.DescribeModel(this.analysis));
				}
				// Without an analysis, the label model becomes an empty ComponentList, so
				// CollectKeys and later users still get a non-null model.
				this.model = ((this.analysis != null) ? LabelPlanner.PlanLabels(this.CurrentSettings(), this.analysis) : new ComponentList());
				foreach (ComponentRecord component in this.model.items)
				{
					this.layersListBox.Items.Add(Resources.Strings.Bpy() + component.identifier);
				}
				this.UpdateGridStyles();
				// The tab caption shows how many entries are in the list, counting every kind of
				// message.
				this.fourthTab.Text = Resources.Strings.BpZ() + this.layersListBox.Items.Count.ToString() + Resources.Strings.dt();
				this.chartPanel.Invalidate();
				this.UpdateButtons();
			}
		}

		public string GetSelectedIdentifier() {
			// An identifier is returned only after an edit has been flagged, while the basic tab
			// is showing and some cell is selected; in every other case the result is null.
			bool flag = this.editPending && this.tabs.SelectedTab == this.basicTab && this.primaryGrid.SelectedCells.Count > 0;
			string result;
			if (flag) {
				SectorConfig sector = this.primaryGrid.CurrentRow?.Tag as SectorConfig;
				bool flag2 = sector != null;
				if (flag2) {
					result = sector.Key;
					return result;
				}
			}
			result = null;
			return result;
		}

		private ICollection<string> CollectKeys() {
			// Combines item names and category names from the label model into one set.
			HashSet<string> hashSet = this.model.ItemNames();
			hashSet.UnionWith(this.model.CategoryNames());
			// An empty set is returned as null, so callers get either null or a non-empty
			// collection.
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
