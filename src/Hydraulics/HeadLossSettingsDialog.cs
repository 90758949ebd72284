/*
 * Edits a HeadLossSettings object in a dialog with five tabs: general options, a per-material
 * value table, numeric series per condition, ordered groupings, and four code lists. The
 * constructor builds every control. LoadSettings then copies the given settings, or defaults when
 * none are given, into the controls through the Fill helpers, and the restore buttons reuse those
 * helpers with fresh defaults. Grid rows carry their settings key in Tag, which is set when a grid
 * is filled and read back during validation. Nothing is written back while the user edits. Only an
 * OK close runs ValidateAndBuild, which builds a new object from the controls or returns the first
 * error and keeps the form open.
 */
using Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Hydraulics;

/// <summary>
/// Holds no settings object while editing; the controls are the only working state until
/// OnFormClosing builds a result.
/// </summary>
internal sealed class HeadLossSettingsDialog : System.Windows.Forms.Form {
   private readonly System.Windows.Forms.TextBox referenceNameBox;
   private readonly System.Windows.Forms.CheckBox showSummaryCheck;
   private readonly System.Windows.Forms.CheckBox showLabelsCheck;
   private readonly System.Windows.Forms.RadioButton standardFactorRadio;
   private readonly System.Windows.Forms.RadioButton alternateFactorRadio;
   private readonly System.Windows.Forms.ComboBox unitSystemCombo;
   private readonly System.Windows.Forms.NumericUpDown decimalPlacesInput;
   private readonly System.Windows.Forms.DataGridView valuesGrid;
   private readonly System.Windows.Forms.DataGridView seriesGrid;
   private readonly System.Windows.Forms.DataGridView groupingsGrid;
   private readonly System.Windows.Forms.TextBox primaryCodesBox;
   private readonly System.Windows.Forms.TextBox secondaryCodesBox;
   private readonly System.Windows.Forms.TextBox tertiaryCodesBox;
   private readonly System.Windows.Forms.TextBox quaternaryCodesBox;
   /// <summary>
   /// Used only to format numbers shown in the grids; parsing goes through TryParseNumber with the
   /// invariant culture, so display and parsing do not need to share a culture.
   /// </summary>
   private static readonly CultureInfo NumberCulture = new CultureInfo(Strings.CQ());

   /// <summary>
   /// Assigned only when an OK close passes validation; cancelling or closing any other way leaves
   /// it unchanged.
   /// </summary>
   public HeadLossSettings CurrentSettings { get; private set; }

   public HeadLossSettingsDialog(HeadLossSettings settings) {
      // A null argument is replaced by defaults, so every control below and LoadSettings always
      // read from a real object.
      settings = settings ?? HeadLossSettings.CreateDefaults();
      // Layout is held until ResumeLayout at the end of the constructor, so the many Add calls do
      // not each trigger a layout pass.
      base.SuspendLayout();
      base.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
      base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      Font = new System.Drawing.Font(Strings.cT(), 9f);
      Text = Strings.UR();
      base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
      base.MaximizeBox = true;
      base.MinimizeBox = false;
      base.ShowInTaskbar = false;
      base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      base.ClientSize = new System.Drawing.Size(940, 580);
      MinimumSize = new System.Drawing.Size(760, 480);
      // Carries the last two tab pages and the x position for the side buttons into AddSideButton
      // and AddCodeBox, which are static and cannot reach the constructor's locals.
      DialogLayout layout = default(DialogLayout);
      System.Windows.Forms.TabControl tabControl = new System.Windows.Forms.TabControl {
         Location = new System.Drawing.Point(12, 12),
         Size = new System.Drawing.Size(916, 512),
         Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
      };
      System.Windows.Forms.TabPage tabPage2 = new System.Windows.Forms.TabPage(Strings.Ur()) {
         Padding = new System.Windows.Forms.Padding(10)
      };
      System.Windows.Forms.TabPage tabPage = tabPage2;
      tabPage.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.US(),
         Location = new System.Drawing.Point(14, 16),
         AutoSize = true
      });
      referenceNameBox = new System.Windows.Forms.TextBox {
         Location = new System.Drawing.Point(16, 38),
         Width = 320,
         Text = settings.ReferenceName
      };
      tabPage.Controls.Add(referenceNameBox);
      showLabelsCheck = new System.Windows.Forms.CheckBox {
         Text = Strings.Us(),
         Location = new System.Drawing.Point(16, 70),
         AutoSize = true,
         Checked = settings.ShowLabels
      };
      showSummaryCheck = new System.Windows.Forms.CheckBox {
         Text = Strings.UT(),
         Location = new System.Drawing.Point(16, 96),
         AutoSize = true,
         Checked = settings.ShowSummary
      };
      tabPage.Controls.Add(showLabelsCheck);
      tabPage.Controls.Add(showSummaryCheck);
      System.Windows.Forms.GroupBox groupBox = new System.Windows.Forms.GroupBox {
         Text = Strings.Ut(),
         Location = new System.Drawing.Point(16, 128),
         Size = new System.Drawing.Size(420, 54)
      };
      standardFactorRadio = new System.Windows.Forms.RadioButton {
         Text = Strings.UU(),
         Location = new System.Drawing.Point(14, 22),
         AutoSize = true,
         Checked = !settings.UseAlternateFactor
      };
      alternateFactorRadio = new System.Windows.Forms.RadioButton {
         Text = Strings.Uu(),
         Location = new System.Drawing.Point(170, 22),
         AutoSize = true,
         Checked = settings.UseAlternateFactor
      };
      groupBox.Controls.Add(standardFactorRadio);
      groupBox.Controls.Add(alternateFactorRadio);
      tabPage.Controls.Add(groupBox);
      tabPage.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.UV(),
         Location = new System.Drawing.Point(14, 196),
         AutoSize = true
      });
      unitSystemCombo = new System.Windows.Forms.ComboBox {
         Location = new System.Drawing.Point(16, 218),
         Width = 420,
         DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
      };
      // Item order is part of the mapping: index 1 pairs with Strings.Kn() and index 2 with
      // Strings.SN(), both here and in ValidateAndBuild. Any other stored value selects index 0,
      // which is saved back as Strings.sO().
      unitSystemCombo.Items.AddRange(new object[3] {
         Strings.Uv(),
         Strings.UW(),
         Strings.Uw()
      });
      ((System.Windows.Forms.ListControl)unitSystemCombo).SelectedIndex = ((!(settings.UnitSystem == Strings.Kn())) ? ((!(settings.UnitSystem == Strings.SN())) ? 0 : 2) : 1);
      tabPage.Controls.Add(unitSystemCombo);
      tabPage.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.UX(),
         Location = new System.Drawing.Point(14, 254),
         AutoSize = true
      });
      // The stored value is clamped to the control's 1..10 range before assignment, because
      // NumericUpDown throws on an out-of-range Value; for example, 0 shows as 1 and 15 shows as
      // 10.
      decimalPlacesInput = new System.Windows.Forms.NumericUpDown {
         Location = new System.Drawing.Point(16, 276),
         Width = 70,
         Minimum = 1m,
         Maximum = 10m,
         Value = Math.Max(1, Math.Min(10, settings.DecimalPlaces))
      };
      tabPage.Controls.Add(decimalPlacesInput);
      tabPage.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.Ux(),
         Location = new System.Drawing.Point(14, 316),
         Size = new System.Drawing.Size(860, 90),
         ForeColor = System.Drawing.SystemColors.GrayText
      });
      System.Windows.Forms.Button button = new System.Windows.Forms.Button {
         Text = Strings.UY(),
         Location = new System.Drawing.Point(16, 414),
         Size = new System.Drawing.Size(240, 28)
      };
      // Replaces every tab at once, but only after the confirmation shown in OnRestoreAllDefaults.
      button.Click += OnRestoreAllDefaults;
      tabPage.Controls.Add(button);
      System.Windows.Forms.TabPage tabPage4 = new System.Windows.Forms.TabPage(Strings.Uy()) {
         Padding = new System.Windows.Forms.Padding(8)
      };
      System.Windows.Forms.TabPage tabPage3 = tabPage4;
      tabPage3.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.UZ(),
         Location = new System.Drawing.Point(8, 8),
         AutoSize = true
      });
      // Gets one row per material and condition pair. The first two columns are read-only labels,
      // and the remaining columns are the editable values.
      valuesGrid = CreateGrid(new System.Drawing.Point(10, 30), new System.Drawing.Size(888, 412));
      valuesGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
         Name = Strings.Uz(),
         HeaderText = Strings.mk(),
         ReadOnly = true,
         FillWeight = 260f,
         Frozen = false
      });
      valuesGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
         Name = Strings.uA(),
         HeaderText = Strings.mL(),
         ReadOnly = true,
         FillWeight = 70f
      });
      // Column names are the Strings.hS() prefix plus the index; ValidateAndBuild rebuilds the
      // same names to read each cell, so both places must keep this scheme.
      for (int i = 0; i < HeadLossSettings.ColumnNames.Length; i++) {
         valuesGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
            Name = Strings.hS() + i,
            HeaderText = HeadLossSettings.ColumnNames[i],
            FillWeight = 55f
         });
      }
      // Grey backgrounds mark the two label columns as not editable.
      valuesGrid.Columns[Strings.Uz()].DefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
      valuesGrid.Columns[Strings.uA()].DefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
      tabPage3.Controls.Add(valuesGrid);
      System.Windows.Forms.Button button2 = new System.Windows.Forms.Button {
         Text = Strings.ua(),
         Location = new System.Drawing.Point(10, 448),
         Size = new System.Drawing.Size(180, 28),
         Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
      };
      button2.Click += OnRestoreValueDefaults;
      tabPage3.Controls.Add(button2);
      System.Windows.Forms.TabPage tabPage6 = new System.Windows.Forms.TabPage(Strings.uB()) {
         Padding = new System.Windows.Forms.Padding(8)
      };
      System.Windows.Forms.TabPage tabPage5 = tabPage6;
      tabPage5.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.ub(),
         Location = new System.Drawing.Point(8, 8),
         Size = new System.Drawing.Size(890, 48)
      });
      // Has a fixed set of rows, one per condition key, filled by FillSeriesGrid. Rows keep their
      // height because automatic row sizing is off.
      seriesGrid = CreateGrid(new System.Drawing.Point(10, 60), new System.Drawing.Size(888, 110));
      seriesGrid.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.None;
      seriesGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
         Name = Strings.uC(),
         HeaderText = Strings.cu(),
         ReadOnly = true,
         FillWeight = 120f
      });
      seriesGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
         Name = Strings.uc(),
         HeaderText = Strings.uD(),
         FillWeight = 60f
      });
      // Adds one column fewer than ColumnNames, so the layout is label, base value, the series,
      // and then the limit. With 5 column names, for example, that gives 1 + 1 + 4 + 1 = 7
      // columns. ValidateAndBuild reads the series back with the same Strings.md() prefix and
      // index.
      for (int i = 0; i < HeadLossSettings.ColumnNames.Length - 1; i++) {
         seriesGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
            Name = Strings.md() + i,
            HeaderText = Strings.gG() + HeadLossSettings.ColumnNames[i],
            FillWeight = 60f
         });
      }
      seriesGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
         Name = Strings.ud(),
         HeaderText = Strings.uE(),
         FillWeight = 60f
      });
      seriesGrid.Columns[Strings.uC()].DefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
      tabPage5.Controls.Add(seriesGrid);
      System.Windows.Forms.Button button3 = new System.Windows.Forms.Button {
         Text = Strings.ue(),
         Location = new System.Drawing.Point(10, 180),
         Size = new System.Drawing.Size(190, 28)
      };
      button3.Click += OnRestoreSeriesDefaults;
      tabPage5.Controls.Add(button3);
      System.Windows.Forms.TabPage tabPage8 = new System.Windows.Forms.TabPage(Strings.uF()) {
         Padding = new System.Windows.Forms.Padding(8)
      };
      layout.OptionsTab = tabPage8;
      layout.OptionsTab.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.uf(),
         Location = new System.Drawing.Point(8, 8),
         Size = new System.Drawing.Size(890, 36)
      });
      // Is narrower than the other grids, which leaves room on the right for the side buttons.
      groupingsGrid = CreateGrid(new System.Drawing.Point(10, 46), new System.Drawing.Size(760, 396));
      groupingsGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
         Name = Strings.uG(),
         HeaderText = Strings.ug(),
         FillWeight = 55f
      });
      // Offers exactly the entries of MaterialNames, shown through their MaterialLabels, so a
      // grouping can only name a known material key.
      System.Windows.Forms.DataGridViewComboBoxColumn dataGridViewComboBoxColumn = new System.Windows.Forms.DataGridViewComboBoxColumn {
         Name = Strings.Uz(),
         HeaderText = Strings.uH(),
         FillWeight = 45f,
         FlatStyle = System.Windows.Forms.FlatStyle.Flat,
         DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.DropDownButton,
         DataSource = HeadLossSettings.MaterialNames.Select((k) => new OpcaoPeca { Chave = k, Rotulo = HeadLossSettings.MaterialLabels[k] }).ToList(),
         ValueMember = Strings.uh(),
         DisplayMember = Strings.uI()
      };
      groupingsGrid.Columns.Add(dataGridViewComboBoxColumn);
      // Commits combo choices immediately and renumbers the row headers whenever rows are added or
      // removed.
      groupingsGrid.CurrentCellDirtyStateChanged += OnGroupingCellDirtyStateChanged;
      groupingsGrid.RowsAdded += OnGroupingRowsAdded;
      groupingsGrid.RowsRemoved += OnGroupingRowsRemoved;
      layout.OptionsTab.Controls.Add(groupingsGrid);
      // The grouping grid ends at x = 10 + 760 = 770, so buttons at 782 sit just to its right and
      // stay there because they are anchored to the right edge.
      layout.LeftEdge = 782;
      AddSideButton(Strings.RO(), 46, OnAddGrouping, ref layout);
      AddSideButton(Strings.Ro(), 80, OnRemoveGrouping, ref layout);
      AddSideButton(Strings.RP(), 126, OnMoveGroupingUp, ref layout);
      AddSideButton(Strings.Rp(), 160, OnMoveGroupingDown, ref layout);
      AddSideButton(Strings.RQ(), 206, OnRestoreGroupingDefaults, ref layout);
      layout.OptionsTab.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.ui(),
         Location = new System.Drawing.Point(layout.LeftEdge, 246),
         Size = new System.Drawing.Size(116, 150),
         ForeColor = System.Drawing.SystemColors.GrayText,
         Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right
      });
      System.Windows.Forms.TabPage tabPage10 = new System.Windows.Forms.TabPage(Strings.uJ()) {
         Padding = new System.Windows.Forms.Padding(8)
      };
      layout.TextsTab = tabPage10;
      layout.TextsTab.Controls.Add(new System.Windows.Forms.Label {
         Text = Strings.uj(),
         Location = new System.Drawing.Point(8, 8),
         Size = new System.Drawing.Size(890, 40)
      });
      // The four boxes are stacked 70 pixels apart; each call adds a caption with a two-line box
      // 20 pixels below it.
      primaryCodesBox = AddCodeBox(Strings.uK(), 54, ref layout);
      secondaryCodesBox = AddCodeBox(Strings.uk(), 124, ref layout);
      tertiaryCodesBox = AddCodeBox(Strings.uL(), 194, ref layout);
      quaternaryCodesBox = AddCodeBox(Strings.ul(), 264, ref layout);
      System.Windows.Forms.Button button4 = new System.Windows.Forms.Button {
         Text = Strings.uM(),
         Location = new System.Drawing.Point(10, 340),
         Size = new System.Drawing.Size(190, 28)
      };
      button4.Click += OnRestoreCodeDefaults;
      layout.TextsTab.Controls.Add(button4);
      tabControl.TabPages.AddRange(new System.Windows.Forms.TabPage[5] {
         tabPage,
         tabPage3,
         tabPage5,
         layout.OptionsTab,
         layout.TextsTab
      });
      // Closes with DialogResult.OK, which sends the close through OnFormClosing; that handler can
      // cancel the close when validation fails.
      System.Windows.Forms.Button dialogResult = new System.Windows.Forms.Button {
         Text = Strings.FN(),
         DialogResult = System.Windows.Forms.DialogResult.OK,
         Location = new System.Drawing.Point(772, 538),
         Size = new System.Drawing.Size(75, 28),
         Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right
      };
      System.Windows.Forms.Button button5 = new System.Windows.Forms.Button {
         Text = Strings.Lk(),
         DialogResult = System.Windows.Forms.DialogResult.Cancel,
         Location = new System.Drawing.Point(853, 538),
         Size = new System.Drawing.Size(75, 28),
         Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right
      };
      base.CancelButton = button5;
      base.Controls.AddRange(new System.Windows.Forms.Control[3] {
         tabControl,
         dialogResult,
         button5
      });
      // Fills the grids and code boxes, which the control initializers above did not populate, and
      // sets the simple controls again from the same settings.
      LoadSettings(settings);
      base.ResumeLayout(performLayout: true);
   }

   /// <summary>
   /// Builds the shared grid setup. Users cannot add or delete rows directly, so row changes come
   /// only from the fill methods and the grouping buttons.
   /// </summary>
   private static System.Windows.Forms.DataGridView CreateGrid(System.Drawing.Point location, System.Drawing.Size size) {
      System.Windows.Forms.DataGridView dataGridView = new System.Windows.Forms.DataGridView {
         Location = location,
         Size = size,
         Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
         AllowUserToAddRows = false,
         AllowUserToDeleteRows = false,
         AllowUserToResizeRows = false,
         RowHeadersVisible = true,
         RowHeadersWidth = 42,
         MultiSelect = false,
         SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect,
         EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystrokeOrF2,
         AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill,
         BackgroundColor = System.Drawing.SystemColors.Window,
         BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle
      };
      foreach (object column in dataGridView.Columns) {
         ((System.Windows.Forms.DataGridViewColumn)column).SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
      }

      // Columns are added after creation, so sorting is turned off as each column arrives. This
      // keeps row order fixed, which matters for the grouping order and the numbered headers.
      dataGridView.ColumnAdded += (_, e) => {
         e.Column.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
      };
      // Stops the grid from throwing on bad cell values, for example a combo value that is missing
      // from the data source. Such values are then caught by ValidateAndBuild instead.
      dataGridView.DataError += (_, e) => {
         e.ThrowException = false;
      };
      return dataGridView;
   }

   /// <summary>
   /// Uses 1-based numbers, which match the row.Index + 1 used in the validation messages; it must
   /// be rerun after any insert, removal or move.
   /// </summary>
   private static void NumberRowHeaders(System.Windows.Forms.DataGridView grid) {
      for (int i = 0; i < grid.Rows.Count; i++) {
         grid.Rows[i].HeaderCell.Value = (i + 1).ToString();
      }
   }

   private static string FormatNumber(double value) {
      return value.ToString(Strings.Ly(), NumberCulture);
   }

   /// <summary>
   /// Commas become dots before parsing with the invariant culture, so "1,5" and "1.5" both give
   /// 1.5. "1.234,5" becomes "1.234.5" and fails. Null input falls back to Strings.q() instead of
   /// throwing.
   /// </summary>
   private static bool TryParseNumber(object value, out double number) {
      return double.TryParse((Convert.ToString(value) ?? Strings.q()).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
   }

   /// <summary>
   /// Is shared by the constructor and OnRestoreAllDefaults; each Fill method clears its grid
   /// first, so calling it again replaces the contents instead of adding to them.
   /// </summary>
   private void LoadSettings(HeadLossSettings settings) {
      referenceNameBox.Text = settings.ReferenceName;
      showLabelsCheck.Checked = settings.ShowLabels;
      showSummaryCheck.Checked = settings.ShowSummary;
      standardFactorRadio.Checked = !settings.UseAlternateFactor;
      alternateFactorRadio.Checked = settings.UseAlternateFactor;
      ((System.Windows.Forms.ListControl)unitSystemCombo).SelectedIndex = ((!(settings.UnitSystem == Strings.Kn())) ? ((!(settings.UnitSystem == Strings.SN())) ? 0 : 2) : 1);
      // Applies the same 1..10 clamp as the constructor, because NumericUpDown rejects
      // out-of-range values.
      decimalPlacesInput.Value = (decimal)System.Math.Max(1, System.Math.Min(10, settings.DecimalPlaces));
      FillValuesGrid(settings);
      FillSeriesGrid(settings);
      FillGroupingsGrid(settings);
      FillCodeBoxes(settings);
   }

   /// <summary>
   /// Any edit in progress is cancelled before clearing, so a half-typed cell is not committed into
   /// rows that are about to be removed.
   /// </summary>
   private void FillValuesGrid(HeadLossSettings settings) {
      valuesGrid.CancelEdit();
      valuesGrid.Rows.Clear();
      string[] materials = HeadLossSettings.MaterialNames;
      foreach (string material in materials) {
         string[] conditions = HeadLossSettings.ConditionKeys;
         foreach (string condition in conditions) {
            // A null array leaves every value cell of the row at the Strings.q() fallback, which
            // ValidateAndBuild treats as a row with all cells empty.
            System.Nullable<double>[] values = settings.GetValues(material, condition);
            List<object> cells = new List<object> {
               HeadLossSettings.MaterialLabels[material],
               (condition == Strings.Kn()) ? Strings.Kn() : Strings.ml()
            };
            for (int i = 0; i < HeadLossSettings.ColumnNames.Length; i++) {
               cells.Add((values != null && values[i].HasValue) ? FormatNumber(values[i].Value) : Strings.q());
            }

            // The Tag stores the BuildKey result, which ValidateAndBuild uses as the ValueTables
            // key and checks for the required-row suffix.
            int rowIndex = valuesGrid.Rows.Add(cells.ToArray());
            valuesGrid.Rows[rowIndex].Tag = HeadLossSettings.BuildKey(material, condition);
         }
      }

      NumberRowHeaders(valuesGrid);
   }

   /// <summary>
   /// Assumes each condition in ConditionKeys has entries in BaseValues, SeriesByGroup and
   /// LimitValues; the row Tag keeps the raw condition key, while the first cell shows only a
   /// label.
   /// </summary>
   private void FillSeriesGrid(HeadLossSettings settings) {
      seriesGrid.CancelEdit();
      seriesGrid.Rows.Clear();
      string[] conditions = HeadLossSettings.ConditionKeys;
      foreach (string condition in conditions) {
         List<object> cells = new List<object> {
            (condition == Strings.Kn()) ? Strings.uN() : Strings.um(),
            FormatNumber(settings.BaseValues[condition])
         };
         // One cell is added per series value, in order, between the base and limit cells; the
         // count has to match the series columns created in the constructor.
         cells.AddRange(settings.SeriesByGroup[condition].Select((double value) => (object)FormatNumber(value)));
         cells.Add(FormatNumber(settings.LimitValues[condition]));
         int rowIndex = seriesGrid.Rows.Add(cells.ToArray());
         seriesGrid.Rows[rowIndex].Tag = condition;
      }
   }

   /// <summary>
   /// Each grouping's key parts are joined with Strings.dO() into one editable cell;
   /// ValidateAndBuild later splits that cell on '+'.
   /// </summary>
   private void FillGroupingsGrid(HeadLossSettings settings) {
      groupingsGrid.CancelEdit();
      groupingsGrid.Rows.Clear();
      foreach (KeyValuePair<string[], string> grouping in settings.Groupings) {
         groupingsGrid.Rows.Add(string.Join(Strings.dO(), grouping.Key), grouping.Value);
      }

      NumberRowHeaders(groupingsGrid);
   }

   private void FillCodeBoxes(HeadLossSettings settings) {
      primaryCodesBox.Text = string.Join(Strings.dr(), settings.PrimaryCodes);
      secondaryCodesBox.Text = string.Join(Strings.dr(), settings.SecondaryCodes);
      tertiaryCodesBox.Text = string.Join(Strings.dr(), settings.TertiaryCodes);
      quaternaryCodesBox.Text = string.Join(Strings.dr(), settings.QuaternaryCodes);
   }

   /// <summary>
   /// Returns -1 when no cell is current, which the grouping helpers treat as "no row selected".
   /// </summary>
   private int GetCurrentRowIndex(System.Windows.Forms.DataGridView grid) {
      System.Windows.Forms.DataGridViewCell currentCell = grid.CurrentCell;
      if (currentCell == null) {
         return -1;
      }

      return currentCell.RowIndex;
   }

   /// <summary>
   /// Commits any open edit first. The new row goes just below the current row, or at the end when
   /// none is selected; with the cursor on row 2 of 5, for example, it is inserted at index 3. The
   /// cursor then moves to its first cell and editing starts.
   /// </summary>
   private void InsertGroupingRow() {
      groupingsGrid.EndEdit();
      int currentIndex = GetCurrentRowIndex(groupingsGrid);
      int newIndex = ((currentIndex >= 0) ? (currentIndex + 1) : groupingsGrid.Rows.Count);
      groupingsGrid.Rows.Insert(newIndex, Strings.q(), Strings.Tq());
      NumberRowHeaders(groupingsGrid);
      groupingsGrid.CurrentCell = groupingsGrid.Rows[newIndex].Cells[Strings.uG()];
      groupingsGrid.BeginEdit(selectAll: true);
   }

   /// <summary>
   /// Discards an unfinished edit instead of committing it, because the row is about to be removed;
   /// nothing happens when no row is current.
   /// </summary>
   private void RemoveGroupingRow() {
      groupingsGrid.CancelEdit();
      int currentIndex = GetCurrentRowIndex(groupingsGrid);
      if (currentIndex >= 0) {
         groupingsGrid.Rows.RemoveAt(currentIndex);
         NumberRowHeaders(groupingsGrid);
      }
   }

   /// <summary>
   /// Moves the current row by offset, keeping it and its column selected. From index 2, an offset
   /// of -1 moves the row to index 1. From index 0 the target would be -1, so nothing happens, and
   /// the last row cannot move down.
   /// </summary>
   private void MoveGroupingRow(int offset) {
      groupingsGrid.EndEdit();
      int currentIndex = GetCurrentRowIndex(groupingsGrid);
      int newIndex = currentIndex + offset;
      if (currentIndex >= 0 && newIndex >= 0 && newIndex < groupingsGrid.Rows.Count) {
         int columnIndex = groupingsGrid.CurrentCell.ColumnIndex;
         System.Windows.Forms.DataGridViewRow dataGridViewRow = groupingsGrid.Rows[currentIndex];
         groupingsGrid.Rows.RemoveAt(currentIndex);
         groupingsGrid.Rows.Insert(newIndex, dataGridViewRow);
         NumberRowHeaders(groupingsGrid);
         groupingsGrid.CurrentCell = groupingsGrid.Rows[newIndex].Cells[columnIndex];
      }
   }

   /// <summary>
   /// Validates only when the dialog is closing with OK. Every grid's edit is ended first so values
   /// still being typed are included. On error, the close is cancelled and DialogResult is reset to
   /// None so the form stays open for corrections.
   /// </summary>
   protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e) {
      if (base.DialogResult == System.Windows.Forms.DialogResult.OK) {
         valuesGrid.EndEdit();
         seriesGrid.EndEdit();
         groupingsGrid.EndEdit();
         HeadLossSettings result;
         string text = ValidateAndBuild(out result);
         if (text != null) {
            System.Windows.Forms.MessageBox.Show(this, text, Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            e.Cancel = true;
            base.DialogResult = System.Windows.Forms.DialogResult.None;
            return;
         }

         CurrentSettings = result;
      }

      base.OnFormClosing(e);
   }

   /// <summary>
   /// Splits on commas, trims, lowercases and drops blanks and duplicates; for example, " A, b,,a "
   /// gives ["a", "b"].
   /// </summary>
   private static List<string> ParseCodeList(string text) {
      return (text ?? Strings.q()).Split(',').Select((string k) => k.Trim().ToLowerInvariant()).Where((string k) => k.Length > 0).Distinct().ToList();
   }

   /// <summary>
   /// Returns null on success or the first error message; it stops at the first problem. The result
   /// starts from CreateDefaults, so any property this dialog does not edit keeps its default
   /// value.
   /// </summary>
   private string ValidateAndBuild(out HeadLossSettings settings) {
      settings = HeadLossSettings.CreateDefaults();
      // An empty or blank reference name is the first check and rejects the whole dialog.
      string text = (referenceNameBox.Text ?? Strings.q()).Trim();
      if (text.Length == 0) {
         return Strings.un();
      }

      settings.ReferenceName = text;
      settings.ShowLabels = showLabelsCheck.Checked;
      settings.ShowSummary = showSummaryCheck.Checked;
      settings.UseAlternateFactor = alternateFactorRadio.Checked;
      // Reverses the mapping used when loading: index 1 gives Strings.Kn(), index 2 gives
      // Strings.SN(), and any other index gives Strings.sO().
      settings.UnitSystem = ((((System.Windows.Forms.ListControl)unitSystemCombo).SelectedIndex == 1) ? Strings.Kn() : ((((System.Windows.Forms.ListControl)unitSystemCombo).SelectedIndex != 2) ? Strings.sO() : Strings.SN()));
      settings.DecimalPlaces = (int)decimalPlacesInput.Value;
      foreach (System.Windows.Forms.DataGridViewRow row in valuesGrid.Rows) {
         string key = Convert.ToString(row.Tag);
         System.Nullable<double>[] values = new System.Nullable<double>[HeadLossSettings.ColumnNames.Length];
         int emptyCount = 0;
         for (int i = 0; i < values.Length; i++) {
            // Rebuilds each value column name from the same prefix and index used when the grid
            // was created.
            string cellText = (Convert.ToString(row.Cells[Strings.hS() + i].Value) ?? Strings.q()).Trim();
            if (cellText.Length == 0) {
               emptyCount++;
               continue;
            }

            // Zero is accepted but negative or unparsable text is not; the message names the row,
            // the material and condition labels, the column and the rejected text.
            if (!TryParseNumber(cellText, out double number) || number < 0.0) {
               return string.Concat(new string[] { Strings.uO(), (row.Index + 1).ToString(), Strings.eF(), row.Cells[Strings.Uz()].Value?.ToString(), Strings.gL(), row.Cells[Strings.uA()].Value?.ToString(), Strings.uo(), HeadLossSettings.ColumnNames[i], Strings.uP(), cellText, Strings.up() });
            }

            values[i] = number;
         }

         // Rows whose key ends with Strings.uQ() may not be left entirely blank.
         bool mustBeFilled = key.EndsWith(Strings.uQ());
         // A row must be all blank or fully filled. With 4 value columns, for example, 4 blanks
         // store null (unless the row is required), 0 blanks store the array, and 1 to 3 blanks
         // are an error.
         if (emptyCount == values.Length) {
            if (mustBeFilled) {
               return string.Concat(new string[] { Strings.uO(), (row.Index + 1).ToString(), Strings.uq(), row.Cells[Strings.Uz()].Value?.ToString(), Strings.uR() });
            }

            settings.ValueTables[key] = null;
         } else if (emptyCount > 0) {
            return string.Concat(new string[] { Strings.uO(), (row.Index + 1).ToString(), Strings.eF(), row.Cells[Strings.Uz()].Value?.ToString(), Strings.gL(), row.Cells[Strings.uA()].Value?.ToString(), Strings.ur() });
         } else {
            settings.ValueTables[key] = values;
         }
      }

      // Each condition row must have a positive base, positive series values that strictly
      // increase, and a positive limit. For example, base 10, series 20, 30, 40 and limit 50 pass.
      // Base 25 fails because it exceeds 20, and limit 35 fails because it is below 40.
      foreach (System.Windows.Forms.DataGridViewRow seriesRow in seriesGrid.Rows) {
         string condition = Convert.ToString(seriesRow.Tag);
         if (!TryParseNumber(seriesRow.Cells[Strings.uc()].Value, out double baseValue) || baseValue <= 0.0) {
            return Strings.uS() + condition + Strings.us();
         }

         if (!TryParseNumber(seriesRow.Cells[Strings.ud()].Value, out double limitValue) || limitValue <= 0.0) {
            return Strings.uS() + condition + Strings.uT();
         }

         // Series values are read in column order, so index j here matches the j-th series column
         // and ColumnNames[j] in messages.
         double[] series = new double[HeadLossSettings.ColumnNames.Length - 1];
         for (int j = 0; j < series.Length; j++) {
            if (!TryParseNumber(seriesRow.Cells[Strings.md() + j].Value, out double value) || value <= 0.0) {
               return Strings.uS() + condition + Strings.ut() + HeadLossSettings.ColumnNames[j] + Strings.uU();
            }

            // Equal neighbours are rejected too; 20, 20 fails just as 30, 20 does.
            if (j > 0 && value <= series[j - 1]) {
               return Strings.uS() + condition + Strings.uu() + HeadLossSettings.ColumnNames[j] + Strings.Lt();
            }

            series[j] = value;
         }

         if (baseValue > series[0]) {
            return Strings.uS() + condition + Strings.uV();
         }

         if (limitValue < series[series.Length - 1]) {
            return Strings.uS() + condition + Strings.uv();
         }

         settings.SeriesByGroup[condition] = series;
         settings.BaseValues[condition] = baseValue;
         settings.LimitValues[condition] = limitValue;
      }

      // Groupings are rebuilt in grid row order, so moving rows with the side buttons changes
      // their order in the result.
      settings.Groupings = new List<KeyValuePair<string[], string>>();
      foreach (System.Windows.Forms.DataGridViewRow groupingRow in groupingsGrid.Rows) {
         // A cell such as "a + b" is split on '+', each part is passed through
         // FittingParameterWriter.NormalizeKey, and parts that come out empty are dropped.
         string[] parts = (Convert.ToString(groupingRow.Cells[Strings.uG()].Value) ?? Strings.q()).Split('+').Select((string k) => FittingParameterWriter.NormalizeKey(k)).Where((string k) => k.Length > 0)
            .ToArray();
         string material = Convert.ToString(groupingRow.Cells[Strings.Uz()].Value);
         if (parts.Length == 0) {
            return Strings.uW() + (groupingRow.Index + 1) + Strings.uw();
         }

         // Rejects a grouping when any normalized part still contains Strings.UC().
         if (parts.Any((string k) => k.Contains(Strings.UC()))) {
            return Strings.uW() + (groupingRow.Index + 1) + Strings.uX();
         }

         // The combo value must be one of MaterialNames. This also rejects a row whose material
         // cell holds no valid value.
         if (!HeadLossSettings.MaterialNames.Contains(material)) {
            return Strings.uW() + (groupingRow.Index + 1) + Strings.ux();
         }

         settings.Groupings.Add(new KeyValuePair<string[], string>(parts, material));
      }

      // Each box is normalized as a whole before ParseCodeList splits it on commas.
      settings.PrimaryCodes = ParseCodeList(FittingParameterWriter.NormalizeKey(primaryCodesBox.Text));
      settings.SecondaryCodes = ParseCodeList(FittingParameterWriter.NormalizeKey(secondaryCodesBox.Text));
      settings.TertiaryCodes = ParseCodeList(FittingParameterWriter.NormalizeKey(tertiaryCodesBox.Text));
      settings.QuaternaryCodes = ParseCodeList(FittingParameterWriter.NormalizeKey(quaternaryCodesBox.Text));
      // At least one code is required in the first two lists combined, and at least one in the
      // last two combined.
      if (settings.PrimaryCodes.Count + settings.SecondaryCodes.Count == 0) {
         return Strings.uY();
      }

      if (settings.TertiaryCodes.Count + settings.QuaternaryCodes.Count == 0) {
         return Strings.uy();
      }

      return null;
   }

   /// <summary>
   /// Asks for confirmation because this replaces every tab at once; the per-tab restore buttons
   /// below do not ask.
   /// </summary>
   private void OnRestoreAllDefaults(object sender, System.EventArgs e) {
      if (System.Windows.Forms.MessageBox.Show(this, Strings.uZ(), Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes) {
         LoadSettings(HeadLossSettings.CreateDefaults());
      }
   }

   /// <summary>
   /// Resets only the value table; the other tabs keep their current edits.
   /// </summary>
   private void OnRestoreValueDefaults(object sender, System.EventArgs e) {
      FillValuesGrid(HeadLossSettings.CreateDefaults());
   }

   private void OnRestoreSeriesDefaults(object sender, System.EventArgs e) {
      FillSeriesGrid(HeadLossSettings.CreateDefaults());
   }

   /// <summary>
   /// A combo selection would otherwise stay uncommitted until the cell loses focus; committing on
   /// the first change stores the chosen material right away.
   /// </summary>
   private void OnGroupingCellDirtyStateChanged(object sender, System.EventArgs e) {
      if (groupingsGrid.IsCurrentCellDirty && groupingsGrid.CurrentCell is System.Windows.Forms.DataGridViewComboBoxCell) {
         groupingsGrid.CommitEdit(System.Windows.Forms.DataGridViewDataErrorContexts.Commit);
      }
   }

   /// <summary>
   /// Keeps the header numbers in step when rows are added, including through the fill and insert
   /// methods.
   /// </summary>
   private void OnGroupingRowsAdded(object sender, System.Windows.Forms.DataGridViewRowsAddedEventArgs e) {
      NumberRowHeaders(groupingsGrid);
   }

   private void OnGroupingRowsRemoved(object sender, System.Windows.Forms.DataGridViewRowsRemovedEventArgs e) {
      NumberRowHeaders(groupingsGrid);
   }

   /// <summary>
   /// Places a fixed-size button at layout.LeftEdge on the options tab, anchored to the right so it
   /// follows the grid's right edge when the form is resized.
   /// </summary>
   private static System.Windows.Forms.Button AddSideButton(string text, int top, System.EventHandler handler, ref DialogLayout layout) {
      System.Windows.Forms.Button button = new System.Windows.Forms.Button {
         Text = text,
         Location = new System.Drawing.Point(layout.LeftEdge, top),
         Size = new System.Drawing.Size(116, 28),
         Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right
      };
      button.Click += handler;
      layout.OptionsTab.Controls.Add(button);
      return button;
   }

   private void OnAddGrouping(object sender, System.EventArgs e) {
      InsertGroupingRow();
   }

   private void OnRemoveGrouping(object sender, System.EventArgs e) {
      RemoveGroupingRow();
   }

   private void OnMoveGroupingUp(object sender, System.EventArgs e) {
      MoveGroupingRow(-1);
   }

   private void OnMoveGroupingDown(object sender, System.EventArgs e) {
      MoveGroupingRow(1);
   }

   private void OnRestoreGroupingDefaults(object sender, System.EventArgs e) {
      FillGroupingsGrid(HeadLossSettings.CreateDefaults());
   }

   /// <summary>
   /// Adds a caption at the given top with a multi-line box 20 pixels below it, stretched across
   /// the texts tab.
   /// </summary>
   private static System.Windows.Forms.TextBox AddCodeBox(string caption, int top, ref DialogLayout layout) {
      layout.TextsTab.Controls.Add(new System.Windows.Forms.Label {
         Text = caption,
         Location = new System.Drawing.Point(8, top),
         AutoSize = true
      });
      System.Windows.Forms.TextBox textBox = new System.Windows.Forms.TextBox {
         Location = new System.Drawing.Point(10, top + 20),
         Size = new System.Drawing.Size(888, 44),
         Multiline = true,
         ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
         Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
      };
      layout.TextsTab.Controls.Add(textBox);
      return textBox;
   }

   /// <summary>
   /// Resets only the four code boxes.
   /// </summary>
   private void OnRestoreCodeDefaults(object sender, System.EventArgs e) {
      FillCodeBoxes(HeadLossSettings.CreateDefaults());
   }

   /// <summary>
   /// Is a mutable struct, so the constructor passes it by ref to keep a single copy shared with
   /// the helpers.
   /// </summary>
   [StructLayout(LayoutKind.Auto)]
   private struct DialogLayout {
      public int LeftEdge { get; set; }

      public System.Windows.Forms.TabPage OptionsTab { get; set; }

      public System.Windows.Forms.TabPage TextsTab { get; set; }
   }

   /// <summary>
   /// Is one item in the data source of the grouping material combo: a material key with its
   /// display label.
   /// </summary>
   private sealed class OpcaoPeca {
      public string Chave { get; set; }

      public string Rotulo { get; set; }
   }
}
