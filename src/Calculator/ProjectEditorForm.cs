/*
 * A modal WinForms editor that collects a tank design input. It builds a scrollable form with
 * sections for the catalogue item, operating values, shifts, per-unit options and profile entries.
 * It can fill that form from an existing DesignInput through LoadSettings, and on OK it turns the
 * controls back into a new DesignInput. While the form is open, events keep it consistent:
 * catalogue and phase changes redraw the item labels and the load warning, the backup option
 * enables the module box and presets repeats, and a depth limit change derives the flow rate. The
 * syncing flag lets LoadSettings set values without that derivation firing, and accepted profile
 * entries and efficiency are written back to SettingsStore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Strings = Resources.Strings;

namespace Calculator
{
    /// <summary>
    /// Owns every control it creates and keeps the editing state in fields. Only Accept produces a
    /// result, so callers should check DialogResult before reading CurrentSettings.
    /// </summary>
    internal sealed class ProjectEditorForm : Form
    {
        // ── Almacén del resultado ─────────────────────────────────────────────
        private TankSizing.DesignInput settings;
        /// <summary>
        /// Returns null until Accept has succeeded, because SetCurrentSettings is called only
        /// there.
        /// </summary>
        public TankSizing.DesignInput CurrentSettings() => settings;
        private void SetCurrentSettings(TankSizing.DesignInput value) => settings = value;

        // ── Controles ─────────────────────────────────────────────────────────
        private readonly ComboBox catalogCombo;
        private readonly NumericUpDown phaseInput;
        private readonly NumericUpDown capacityInput;
        private readonly NumericUpDown hoursInput;
        private readonly NumericUpDown efficiencyInput;
        private readonly NumericUpDown shiftsInput;
        private readonly NumericUpDown flowRateInput;
        private readonly NumericUpDown depthLimitInput;
        private readonly NumericUpDown loadInput;
        private readonly Label unitLabel;
        private bool syncing;                   // anti-bucle al derivar un campo de otro
        private readonly ComboBox cyclesCombo;
        private readonly Label priceLabel;
        private readonly Label weightLabel;
        private readonly Label warningLabel;
        private readonly Label entriesCountLabel;
        private readonly CheckBox channelActive;
        private readonly CheckBox tankActive;
        private readonly CheckBox pumpActive;
        private readonly CheckBox backupActive;
        private readonly ComboBox channelKindCombo;
        private readonly ComboBox tankKindCombo;
        private readonly ComboBox pumpKindCombo;
        private readonly ComboBox backupCategoryCombo;
        private readonly ComboBox backupOptionCombo;
        private readonly NumericUpDown channelRepeats;
        private readonly NumericUpDown tankRepeats;
        private readonly NumericUpDown pumpRepeats;
        private readonly NumericUpDown backupRepeats;
        private readonly TextBox moduleText;
        private readonly Label moduleLabel;
        /// <summary>
        /// Holds the list that Accept hands out as Pipes. It starts from SettingsStore, may be
        /// replaced by LoadSettings or the entries dialog, and the dialog swaps in a new list
        /// rather than editing this one.
        /// </summary>
        private List<Standards.ProfileEntry> profileEntries;

        // ── Constructor ───────────────────────────────────────────────────────

        public ProjectEditorForm(TankSizing.DesignInput initial = null)
        {
            // Loaded before any control is built because the entries count label further down
            // reads its Count.
            profileEntries = SettingsStore.LoadEntries();

            // Layout is suspended while the many nested panels are added, so the form lays them
            // out once at ResumeLayout.
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font(Strings.cT(), 9);
            Text = Strings.agd();
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(960, 740);
            ClientSize = new Size(980, 780);

            // ── Layout raíz: fila 0 = contenido con scroll (fill), fila 1 = botones (altura natural)
            var root = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0)
            };
            // Row 0 takes all remaining height for the scrolling content and row 1 sizes to the
            // button bar, so the buttons stay visible when the window shrinks.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            // Panel scrollable que hace de contenedor del grupo de secciones.
            var scrollPanel = new Panel()
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(10)
            };
            // Docked to the top with AutoSize, this table grows with its sections, and the
            // AutoScroll parent shows a scrollbar once it is taller than the window.
            var content = new TableLayoutPanel()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                Width = 940
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Seven auto-size rows are reserved. The constructor fills rows 0 to 5: info text,
            // warning, catalogue, shifts, units and entries.
            for (int row = 0; row < 7; row++) content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            scrollPanel.Controls.Add(content);
            root.Controls.Add(scrollPanel, 0, 0);

            content.Controls.Add(new Label()
            {
                AutoSize = true,
                MaximumSize = new Size(920, 0),
                Text = Strings.agE(),
                ForeColor = Color.FromArgb(26, 82, 118),
                BackColor = Color.FromArgb(234, 242, 248),
                Padding = new Padding(6),
                Margin = new Padding(0, 0, 0, 6)
            }, 0, 0);

            // RefreshCatalogDetails later rewrites this label's text and colours, so these colours
            // are only the state shown before the first refresh.
            warningLabel = new Label() { AutoSize = true, MaximumSize = new Size(920, 0), Text = Strings.age(), ForeColor = Color.FromArgb(125, 102, 8), BackColor = Color.FromArgb(254, 249, 231), Padding = new Padding(6), Margin = new Padding(0, 0, 0, 6) };
            content.Controls.Add(warningLabel, 0, 1);

            var catalogSection = CreateSection(Strings.agF());
            var catalogRow = CreateRow();
            catalogCombo = new ComboBox()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 700,
                DropDownWidth = 760,
                DrawMode = DrawMode.OwnerDrawVariable,
                IntegralHeight = false
            };
            // A fixed 38 px height leaves room for the two text lines that DrawCatalogItem paints
            // at offsets 2 and 18.
            catalogCombo.MeasureItem += (sender, args) => args.ItemHeight = 38;
            catalogCombo.DrawItem += DrawCatalogItem;
            foreach (var item in Standards.CatalogItems)
                catalogCombo.Items.Add(new ItemEntry(item));
            // Picks the catalogue item whose Code matches the resource default and falls back to
            // the first item when none matches.
            int defaultIndex = System.Linq.Enumerable.ToList<Standards.CatalogItem>(Standards.CatalogItems)
                .FindIndex(item => item.Code == Strings.aKe());
            catalogCombo.SelectedIndex = defaultIndex >= 0 ? defaultIndex : 0;
            // Subscribed after the initial SelectedIndex is set, so choosing the default does not
            // raise the handler; the explicit RefreshCatalogDetails call at the end of the
            // constructor does that work instead.
            catalogCombo.SelectedIndexChanged += OnCatalogChanged;
            catalogRow.Controls.Add(LabeledField(Strings.agf(), catalogCombo));
            catalogSection.Controls.Add(catalogRow);

            var operatingRow = CreateRow();
            // Phase accepts 1 to 100000 and feeds both warning figures in RefreshCatalogDetails.
            phaseInput = IntegerInput(20, 1, 100000);
            var phaseField = LabeledField(Strings.agG(), phaseInput);
            // LabeledField adds the caption label first, so Controls[0] is that caption; keeping a
            // reference lets RefreshCatalogDetails replace it with the item's unit description.
            unitLabel = (Label)((FlowLayoutPanel)phaseField).Controls[0];
            operatingRow.Controls.Add(phaseField);
            priceLabel = new Label() { AutoSize = true, Text = Strings.agg(), Padding = new Padding(0, 18, 8, 0) };
            operatingRow.Controls.Add(priceLabel);
            weightLabel = new Label() { AutoSize = true, Text = Strings.agH(), Padding = new Padding(0, 18, 8, 0) };
            operatingRow.Controls.Add(weightLabel);
            // Capacity is limited to 0–500, the same range RefreshCatalogDetails and LoadSettings
            // clamp to before assigning it.
            capacityInput = IntegerInput(25, 0, 500);
            operatingRow.Controls.Add(BadgedField(Strings.agh(), capacityInput));

            hoursInput = IntegerInput(18, -10, 50);
            operatingRow.Controls.Add(LabeledField(Strings.agI(), hoursInput));

            cyclesCombo = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
            // Items are boxed ints 1 to 5, so Accept can unbox SelectedItem with (int) and
            // LoadSettings can select by an int value.
            for (int cycles = 1; cycles <= 5; cycles++) cyclesCombo.Items.Add(cycles);
            cyclesCombo.SelectedIndex = 0;
            operatingRow.Controls.Add(LabeledField(Strings.agi(), cyclesCombo));

            catalogSection.Controls.Add(operatingRow);

            var loadRow = CreateRow();
            // Load ranges from 0.10 to 6.00 in steps of 0.05 and is written unchanged into
            // DesignInput.Load.
            this.loadInput = DecimalInput(1m, 0.10m, 6.00m, 0.05m);
            this.loadInput.Width = 80;
            loadRow.Controls.Add(BadgedField(Strings.agJ(), this.loadInput));
            loadRow.Controls.Add(new Label()
            {
                AutoSize = true,
                MaximumSize = new Size(620, 0),
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 18, 0, 0),
                Text = Strings.agj()
            });
            catalogSection.Controls.Add(loadRow);
            content.Controls.Add(catalogSection, 0, 2);

            var shiftsSection = CreateSection(Strings.agK());
            var shiftsRow = CreateRow();
            shiftsInput = IntegerInput(1, 1, 20);
            shiftsRow.Controls.Add(LabeledField(Strings.agk(), shiftsInput));
            shiftsRow.Controls.Add(new Label() { AutoSize = true, Text = Strings.agL(), Padding = new Padding(0, 18, 0, 0), ForeColor = Color.DimGray });
            shiftsSection.Controls.Add(shiftsRow);
            content.Controls.Add(shiftsSection, 0, 3);

            var unitsSection = CreateSection(Strings.agl());
            var unitsTable = new TableLayoutPanel()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 5,
                RowCount = 5
            };
            // Five equal 20 % columns match the five controls that AddUnitRow places in each of
            // rows 1 to 4 under these headers.
            for (int column = 0; column < 5; column++) unitsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            unitsTable.Controls.Add(HeaderLabel(Strings.agM()), 0, 0);
            unitsTable.Controls.Add(HeaderLabel(Strings.yM()), 1, 0);
            unitsTable.Controls.Add(HeaderLabel(Strings.agm()), 2, 0);
            unitsTable.Controls.Add(HeaderLabel(Strings.mM()), 3, 0);
            unitsTable.Controls.Add(HeaderLabel(Strings.agN()), 4, 0);

            channelActive = new CheckBox() { Checked = true, Text = Strings.q() };
            channelKindCombo = CreateKindCombo();
            this.channelRepeats = IntegerInput(1, 1, 20);
            AddUnitRow(unitsTable, 1, channelActive, Strings.agn(), channelKindCombo, this.channelRepeats, Strings.agO());

            tankActive = new CheckBox() { Checked = true, Text = Strings.q() };
            tankKindCombo = CreateKindCombo();
            this.tankRepeats = IntegerInput(1, 1, 20);
            AddUnitRow(unitsTable, 2, tankActive, Strings.ago(), tankKindCombo, this.tankRepeats, Strings.agP());

            pumpActive = new CheckBox() { Checked = true, Text = Strings.q() };
            pumpKindCombo = CreateKindCombo();
            this.pumpRepeats = IntegerInput(1, 1, 20);
            AddUnitRow(unitsTable, 3, pumpActive, Strings.agp(), pumpKindCombo, this.pumpRepeats, Strings.agQ());

            backupActive = new CheckBox() { Checked = true, Text = Strings.q() };
            // Unlike the other three units, backup uses a category list of two resource strings
            // instead of the kind combo, and LoadSettings maps any other category to the first
            // one.
            backupCategoryCombo = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            backupCategoryCombo.Items.AddRange(new object[] { Strings.agq(), Strings.agR() });
            backupCategoryCombo.SelectedIndex = 0;
            // Backup starts at 2 repeats, the same count UpdateOptionState presets for the first
            // backup option.
            this.backupRepeats = IntegerInput(2, 1, 20);
            AddUnitRow(unitsTable, 4, backupActive, Strings.agr(), backupCategoryCombo, this.backupRepeats, Strings.agS());

            unitsSection.Controls.Add(unitsTable);

            var optionRow = CreateRow();
            backupOptionCombo = new ComboBox()
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 640,
                DropDownWidth = 720,
                DrawMode = DrawMode.OwnerDrawVariable,
                IntegralHeight = false
            };
            backupOptionCombo.MeasureItem += (sender, args) => args.ItemHeight = 40;
            backupOptionCombo.DrawItem += DrawOptionItem;
            // Three options are listed; their codes (first argument) are what UpdateOptionState,
            // LoadSettings and Accept compare against.
            backupOptionCombo.Items.Add(new OptionEntry(Strings.ags(), Strings.agT(), Strings.agt()));
            backupOptionCombo.Items.Add(new OptionEntry(Strings.agU(), Strings.agu(), Strings.agV()));
            backupOptionCombo.Items.Add(new OptionEntry(Strings.agv(), Strings.agW(), Strings.agw()));
            backupOptionCombo.SelectedIndex = 0;
            backupOptionCombo.SelectedIndexChanged += OnOptionChanged;
            optionRow.Controls.Add(LabeledField(Strings.agX(), backupOptionCombo));

            // Depth limit accepts 0.10–200 in steps of 0.10. Each change recomputes the flow rate
            // through OnDepthLimitChanged.
            depthLimitInput = DecimalInput(4.5m, 0.10m, 200m, 0.10m);
            depthLimitInput.Width = 70;
            var depthLimitField = BadgedField(Strings.agx(), depthLimitInput);
            // One tooltip is set on the number box and another on the surrounding captioned panel,
            // so hovering either part shows help.
            var depthLimitTips = new ToolTip();
            depthLimitTips.SetToolTip(depthLimitInput, Strings.agY());
            depthLimitTips.SetToolTip(depthLimitField, Strings.agy());
            optionRow.Controls.Add(depthLimitField);

            // Flow rate accepts 1–500, and OnDepthLimitChanged clamps its derived value to that
            // same range before assigning it.
            flowRateInput = DecimalInput(70m, 1m, 500m, 1m);
            flowRateInput.Width = 70;
            var flowRateField = BadgedField(Strings.agZ(), flowRateInput);
            var flowRateTips = new ToolTip();
            flowRateTips.SetToolTip(flowRateInput, Strings.agz());
            flowRateTips.SetToolTip(flowRateField, Strings.aHA());
            optionRow.Controls.Add(flowRateField);

            // Hooked only after both inputs exist, because the depth handler writes to
            // flowRateInput.
            depthLimitInput.ValueChanged += OnDepthLimitChanged;
            flowRateInput.ValueChanged += OnFlowRateChanged;
            unitsSection.Controls.Add(optionRow);

            var moduleRow = CreateRow();
            moduleLabel = new Label() { Text = Strings.aHa(), AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            moduleText = new TextBox() { Width = 520 };
            moduleRow.Controls.Add(moduleLabel);
            moduleRow.Controls.Add(moduleText);
            unitsSection.Controls.Add(moduleRow);
            unitsSection.Controls.Add(new Label()
            {
                AutoSize = true,
                MaximumSize = new Size(900, 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(4, 0, 0, 4),
                Text = Strings.aHB()
            });
            content.Controls.Add(unitsSection, 0, 4);

            var entriesSection = CreateSection(Strings.aHb());
            var entriesRow = CreateRow();
            // The starting efficiency comes from the stored tolerance, converted from double to
            // decimal; Accept saves the edited value back together with the entries.
            efficiencyInput = DecimalInput((decimal)SettingsStore.GetTolerance(), 0.10m, 2.00m, 0.05m);
            entriesRow.Controls.Add(BadgedField(Strings.aHC(), efficiencyInput));
            var editEntriesButton = new Button() { Text = Strings.aHc(), AutoSize = true };
            editEntriesButton.Click += OnEditEntriesClick;
            entriesRow.Controls.Add(editEntriesButton);
            // The count text is rebuilt in the same form whenever LoadSettings or the entries
            // dialog replaces profileEntries.
            entriesCountLabel = new Label()
            {
                AutoSize = true,
                Text = profileEntries.Count.ToString() + Strings.aHD(),
                Padding = new Padding(8, 18, 0, 0),
                ForeColor = Color.DimGray
            };
            entriesRow.Controls.Add(entriesCountLabel);
            entriesSection.Controls.Add(entriesRow);
            content.Controls.Add(entriesSection, 0, 5);

            var buttonPanel = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 8)
            };
            // DialogResult None stops the button from closing the form by itself, so Accept can
            // keep the dialog open when validation fails and set OK only after success.
            var okButton = new Button() { Text = Strings.dA(), DialogResult = DialogResult.None, Width = 120, Height = 28 };
            okButton.Click += OnAcceptClick;
            var cancelButton = new Button() { Text = Strings.Lk(), DialogResult = DialogResult.Cancel, Width = 100, Height = 28 };
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Controls.Add(cancelButton);
            // Enter triggers Accept through the OK button, while Esc or the cancel button close
            // the form with Cancel and leave CurrentSettings untouched.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            root.Controls.Add(buttonPanel, 0, 1);

            // Fills the unit, price and weight labels, capacity and warning for the default item,
            // then sets the module box state for the default option.
            RefreshCatalogDetails();
            UpdateOptionState();
            // Subscribed before LoadSettings, so a loaded phase also refreshes the warning through
            // OnPhaseChanged.
            phaseInput.ValueChanged += OnPhaseChanged;
            if (initial != null)
                LoadSettings(initial);
            ResumeLayout();
        }

        /// <summary>
        /// Paints each catalogue entry as a bold title line with a summary line below it, using
        /// light text on the selection colour and dark text otherwise.
        /// </summary>
        private void DrawCatalogItem(object sender, DrawItemEventArgs args)
        {
            // The background is drawn before the index check so the area is cleared even when the
            // combo paints with index -1 and no item.
            args.DrawBackground();
            if (args.Index < 0) return;
            var entry = catalogCombo.Items[args.Index] as ItemEntry;
            if (entry == null) return;
            bool selected = (args.State & DrawItemState.Selected) != 0;
            Color titleColor = selected ? Color.White : Color.FromArgb(30, 60, 100);
            Color detailColor = selected ? Color.FromArgb(220, 230, 240) : Color.DimGray;
            // The bold font and both brushes are created per item and disposed by the using blocks
            // after each draw.
            using (var boldFont = new Font(args.Font, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(titleColor))
            using (var detailBrush = new SolidBrush(detailColor))
            {
                args.Graphics.DrawString(entry.DisplayName, boldFont, titleBrush, args.Bounds.X + 4, args.Bounds.Y + 2);
                args.Graphics.DrawString(entry.Summary, args.Font, detailBrush, args.Bounds.X + 4, args.Bounds.Y + 18);
            }
            args.DrawFocusRectangle();
        }

        /// <summary>
        /// Same two-line painting as DrawCatalogItem for backup options, with the detail line at 20
        /// px to fit the 40 px item height.
        /// </summary>
        private void DrawOptionItem(object sender, DrawItemEventArgs args)
        {
            args.DrawBackground();
            if (args.Index < 0) return;
            var entry = backupOptionCombo.Items[args.Index] as OptionEntry;
            if (entry == null) return;
            bool selected = (args.State & DrawItemState.Selected) != 0;
            Color titleColor = selected ? Color.White : Color.FromArgb(30, 60, 100);
            Color detailColor = selected ? Color.FromArgb(220, 230, 240) : Color.DimGray;
            using (var boldFont = new Font(args.Font, FontStyle.Bold))
            using (var titleBrush = new SolidBrush(titleColor))
            using (var detailBrush = new SolidBrush(detailColor))
            {
                args.Graphics.DrawString(entry.Title, boldFont, titleBrush, args.Bounds.X + 4, args.Bounds.Y + 2);
                args.Graphics.DrawString(entry.Detail, args.Font, detailBrush, args.Bounds.X + 4, args.Bounds.Y + 20);
            }
            args.DrawFocusRectangle();
        }

        /// <summary>
        /// Shows the selected item's unit, price and weight, and, unless resetCapacity is false,
        /// resets capacity to the item's limit clamped to 0–500. A catalogue change resets it; a
        /// phase change and the end of LoadSettings keep the capacity typed or loaded. Does
        /// nothing when no item is selected.
        /// </summary>
        private void RefreshCatalogDetails(bool resetCapacity = true)
        {
            // Two figures decide the warning: demand = phase × price and loading = phase ×
            // capacity / 1000. For example phase 20 and capacity 25 give loading 0.5, while phase
            // 200 gives 5.0, which is above 3.8 and switches the label to its red text.
            var entry = catalogCombo.SelectedItem as ItemEntry;
            Standards.CatalogItem item = entry != null ? entry.Item : null;
            if (item == null) return;

            ((Label)unitLabel).Text = DescribeUnit(item.Unit);
            // All numbers use FormatCulture and the resource format string, so the text does not
            // depend on the user's regional settings.
            priceLabel.Text = Strings.aHd() + item.Price.ToString(Strings.Kq(), FormatCulture) + Strings.aHE() + item.Unit + Strings.aHe();
            weightLabel.Text = Strings.aHF() + item.Weight.ToString(Strings.Kq(), FormatCulture);
            // Math.Min/Max keep the value within the input's 0–500 range; an item limit of 650
            // sets 500 and a negative limit sets 0.
            if (resetCapacity) capacityInput.Value = (decimal)Math.Max(0, Math.Min(500, item.Limit));

            double demand = (double)phaseInput.Value * item.Price;
            double loading = (double)phaseInput.Value * (double)capacityInput.Value / 1000.0;
            bool exceeded = demand > 12000.0 || loading > 3.8;
            // Only the colour pair and the choice of format string depend on exceeded; both
            // formats receive the same demand and loading values.
            warningLabel.BackColor = exceeded ? Color.FromArgb(250, 219, 216) : Color.FromArgb(254, 249, 231);
            warningLabel.ForeColor = exceeded ? Color.FromArgb(123, 36, 28) : Color.FromArgb(125, 102, 8);
            warningLabel.Text = exceeded
                ? string.Format(FormatCulture, Strings.aHG(), demand, loading)
                : string.Format(FormatCulture, Strings.aHf(), demand, loading);
        }

        /// <summary>
        /// Enables the module text box only for the third option code and clears it for the others.
        /// For the first two options it forces backup repeats to 2 or 3; the third keeps whatever
        /// count is set.
        /// </summary>
        private void UpdateOptionState()
        {
            var option = backupOptionCombo.SelectedItem as OptionEntry;
            bool needsModule = option != null && option.Code == Strings.agv();
            moduleText.Enabled = needsModule;
            moduleLabel.Enabled = needsModule;
            if (!needsModule) moduleText.Text = Strings.q();
            if (option != null && option.Code == Strings.ags()) backupRepeats.Value = 2;
            else if (option != null && option.Code == Strings.agU()) backupRepeats.Value = 3;
        }

        /// <summary>
        /// Maps a catalogue unit to a caption for the phase field. Null or empty falls back to the
        /// default phase caption, known units get their own caption, and any other unit is wrapped
        /// between two resource strings.
        /// </summary>
        private static string DescribeUnit(string unit)
        {
            if (string.IsNullOrEmpty(unit)) return Strings.agG();
            if (unit == Strings.aHg()) return Strings.agG();
            if (unit == Strings.aHH()) return Strings.aHi();
            if (unit == Strings.aHh()) return Strings.aHJ();
            if (unit == Strings.aHI()) return Strings.aHj();
            if (unit == Strings.zI()) return Strings.aHK();
            return Strings.aHk() + unit + Strings.aHL();
        }

        /// <summary>
        /// Copies a saved DesignInput into the controls. Every number is clamped to its control's
        /// range before it is assigned, and null input does nothing.
        /// </summary>
        public void LoadSettings(TankSizing.DesignInput input)
        {
            if (input == null) return;

            // The catalogue is matched by Code; if no item matches, the current selection stays. A
            // match raises OnCatalogChanged, which resets capacity to the item limit, so this must
            // come before the capacity line.
            foreach (object item in catalogCombo.Items)
            {
                ItemEntry entry = item as ItemEntry;
                if (entry != null && entry.Item.Code == input.Name)
                {
                    catalogCombo.SelectedIndex = catalogCombo.Items.IndexOf(entry);
                    break;
                }
            }

            phaseInput.Value = Math.Max(phaseInput.Minimum, Math.Min(phaseInput.Maximum, (decimal)input.Phase));
            hoursInput.Value = (decimal)Math.Max((double)hoursInput.Minimum, Math.Min((double)hoursInput.Maximum, input.Hours));
            int cycles = Math.Max(1, Math.Min(5, input.Cycles));
            // SelectedItem matches the boxed ints added in the constructor; clamping first
            // guarantees one of the five items exists.
            cyclesCombo.SelectedItem = cycles;
            // A null capacity keeps the value the catalogue change just applied from the item
            // limit.
            if (input.Capacity != null) capacityInput.Value = (decimal)Math.Max(0.0, Math.Min(500.0, input.Capacity.Value));
            efficiencyInput.Value = (decimal)Math.Max((double)efficiencyInput.Minimum, Math.Min((double)efficiencyInput.Maximum, input.Efficiency));
            shiftsInput.Value = (decimal)Math.Max(1, Math.Min(20, input.Shifts));

            // The flag makes OnDepthLimitChanged return early, so a loaded depth limit does not
            // overwrite the loaded flow rate with a derived one. The finally block clears it even
            // if an assignment throws.
            syncing = true;
            try
            {
                if (input.DepthLimit != null) depthLimitInput.Value = (decimal)Math.Max((double)depthLimitInput.Minimum, Math.Min((double)depthLimitInput.Maximum, input.DepthLimit.Value));
                if (input.FlowRate != null) flowRateInput.Value = (decimal)Math.Max((double)flowRateInput.Minimum, Math.Min((double)flowRateInput.Maximum, input.FlowRate.Value));
            }
            finally { syncing = false; }

            // A load of zero or less leaves the control's current value in place.
            if (input.Load > 0.0) this.loadInput.Value = (decimal)Math.Max((double)this.loadInput.Minimum, Math.Min((double)this.loadInput.Maximum, input.Load));

            if (input.Channel != null)
            {
                channelActive.Checked = input.Channel.Active;
                this.channelRepeats.Value = (decimal)Math.Max(1, input.Channel.Repeats);
                // A kind equal to aHl selects the second entry and anything else the first, the
                // reverse of KindFromCombo.
                channelKindCombo.SelectedIndex = input.Channel.Kind == Strings.aHl() ? 1 : 0;
            }
            if (input.Tank != null)
            {
                tankActive.Checked = input.Tank.Active;
                this.tankRepeats.Value = (decimal)Math.Max(1, input.Tank.Repeats);
                tankKindCombo.SelectedIndex = input.Tank.Kind == Strings.aHl() ? 1 : 0;
            }
            if (input.Pump != null)
            {
                pumpActive.Checked = input.Pump.Active;
                this.pumpRepeats.Value = (decimal)Math.Max(1, input.Pump.Repeats);
                pumpKindCombo.SelectedIndex = input.Pump.Kind == Strings.aHl() ? 1 : 0;
            }
            if (input.Backup != null)
            {
                backupActive.Checked = input.Backup.Active;
                // Setting SelectedItem to one of the two strings added to the combo selects it;
                // every category other than agR maps to the first item.
                backupCategoryCombo.SelectedItem = input.Backup.Category == Strings.agR() ? Strings.agR() : Strings.agq();
                this.backupRepeats.Value = (decimal)Math.Max(1, input.Backup.Repeats);
                // A missing option is treated as the first option code. Selecting an option raises
                // OnOptionChanged, which can reset backup repeats and clear the module text.
                string optionCode = input.Backup.Option ?? Strings.ags();
                foreach (object item in backupOptionCombo.Items)
                {
                    OptionEntry option = item as OptionEntry;
                    if (option != null && option.Code == optionCode)
                    {
                        backupOptionCombo.SelectedIndex = backupOptionCombo.Items.IndexOf(option);
                        break;
                    }
                }
                // The module text is set after the option is selected, so the option handler
                // cannot clear it here; the final UpdateOptionState still clears it when the
                // option does not use a module.
                moduleText.Text = input.Backup.Module ?? Strings.q();
            }
            // A null or empty Pipes list keeps the entries read from SettingsStore in the
            // constructor. Otherwise a new list is built from each entry's Clone() result.
            if (input.Pipes != null && input.Pipes.Count > 0)
            {
                profileEntries = input.Pipes.Select(entry => entry.Clone()).ToList<Standards.ProfileEntry>();
                entriesCountLabel.Text = profileEntries.Count.ToString() + Strings.aHD();
            }

            // Run last so the warning reflects every loaded value, and so the option rules are
            // reapplied after all backup fields are set.
            RefreshCatalogDetails(false);
            UpdateOptionState();
        }

        // ── Lectura de vuelta: cierra el botón OK ─────────────────────────────

        private void Accept()
        {
            // No selection is treated as the first option code, the same default LoadSettings
            // uses.
            var option = backupOptionCombo.SelectedItem as OptionEntry;
            string optionCode = option != null ? option.Code : Strings.ags();
            // The third option needs a non-blank module name. Returning here leaves the dialog
            // open because the OK button has no DialogResult of its own.
            if (optionCode == Strings.agv() && string.IsNullOrWhiteSpace(moduleText.Text))
            {
                MessageBox.Show(this, Strings.aHM(), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Builds a fresh DesignInput from the controls; the nullable values are always filled
            // because every control holds a value.
            TankSizing.DesignInput result = new TankSizing.DesignInput
            {
                Name = ((ItemEntry)catalogCombo.SelectedItem).Item.Code,
                Phase = (int)phaseInput.Value,
                Hours = (double)hoursInput.Value,
                Cycles = (int)cyclesCombo.SelectedItem,
                Capacity = new double?((double)capacityInput.Value),
                Efficiency = (double)efficiencyInput.Value,
                Shifts = (int)shiftsInput.Value,
                FlowRate = new double?((double)flowRateInput.Value),
                DepthLimit = new double?((double)depthLimitInput.Value),
                Pipes = profileEntries,
                Load = (double)this.loadInput.Value,
                Channel = new TankSizing.UnitOptions { Active = channelActive.Checked, Kind = KindFromCombo(channelKindCombo), Repeats = (int)this.channelRepeats.Value },
                Tank = new TankSizing.UnitOptions { Active = tankActive.Checked, Kind = KindFromCombo(tankKindCombo), Repeats = (int)this.tankRepeats.Value },
                Pump = new TankSizing.UnitOptions { Active = pumpActive.Checked, Kind = KindFromCombo(pumpKindCombo), Repeats = (int)this.pumpRepeats.Value, Sealed = tankActive.Checked },
                Backup = new TankSizing.UnitOptions
                {
                    Active = backupActive.Checked,
                    Category = (string)backupCategoryCombo.SelectedItem,
                    Repeats = (int)this.backupRepeats.Value,
                    Option = optionCode,
                    Module = moduleText.Text.Trim(),
                    Coefficient = new double?((double)flowRateInput.Value),
                    Span = new double?((double)depthLimitInput.Value),
                    Height = new double?(1.5)
                }
            };

            // Entries and efficiency are persisted before the result is stored and the form
            // closes.
            SettingsStore.SaveEntries(profileEntries, result.Efficiency);

            SetCurrentSettings(result);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Opens a modal grid for editing profile entries. Saving replaces profileEntries and the
        /// count label only when at least one row converts; closing the window any other way leaves
        /// both unchanged.
        /// </summary>
        private void EditProfileEntries()
        {
            var dialog = new Form
            {
                Text = Strings.aHm(),
                Width = 560,
                Height = 460,
                StartPosition = FormStartPosition.CenterParent,
                Font = Font,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                MaximizeBox = true,
                MinimumSize = new Size(480, 360)
            };
            try
            {
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = true,
                    AllowUserToDeleteRows = true,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                grid.Columns.Add(Strings.agB(), Strings.aHN());
                grid.Columns.Add(Strings.aHn(), Strings.aHO());
                grid.Columns.Add(Strings.aHo(), Strings.aHP());
                grid.Columns.Add(Strings.aHp(), Strings.aHQ());
                // Each existing entry becomes a row of name, width, height and depth, in the same
                // column order the save handler reads back.
                foreach (var entry in profileEntries)
                    grid.Rows.Add(entry.Name, entry.WidthValue, entry.HeightValue, entry.DepthValue);

                var saveButton = new Button { Text = Strings.aHq(), Dock = DockStyle.Bottom, Height = 32 };
                saveButton.Click += (sender, args) =>
                {
                    var entries = new List<Standards.ProfileEntry>();
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row.IsNewRow) continue;
                        try
                        {
                            // Convert.ToInt32 returns 0 for an empty cell, so a row with only a
                            // name is saved with zero sizes; text that cannot be converted throws
                            // and the row is dropped.
                            entries.Add(new Standards.ProfileEntry(
                                Convert.ToString(row.Cells[0].Value),
                                Convert.ToInt32(row.Cells[1].Value),
                                Convert.ToInt32(row.Cells[2].Value),
                                Convert.ToInt32(row.Cells[3].Value)));
                        }
                        catch { /* fila no válida: se ignora al guardar */ }
                    }
                    // A save that yields no valid rows shows a message and keeps the dialog open,
                    // so the entry list can never become empty this way.
                    if (entries.Count == 0)
                    {
                        MessageBox.Show(dialog, Strings.cMd());
                        return;
                    }
                    profileEntries = entries;
                    entriesCountLabel.Text = profileEntries.Count.ToString() + Strings.aHD();
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };

                dialog.Controls.Add(grid);
                dialog.Controls.Add(saveButton);
                dialog.ShowDialog(this);
            }
            finally
            {
                // The dialog and its grid are disposed here whether or not the save handler closed
                // it.
                dialog?.Dispose();
            }
        }

        /// <summary>
        /// The one culture used for every formatted number in this form, including ItemEntry
        /// summaries and the warning text.
        /// </summary>
        private static readonly CultureInfo FormatCulture =
            new CultureInfo(Strings.CQ());

        // ── Construcción de controles ─────────────────────────────────────────

        private static GroupBox CreateSection(string title) =>
            new GroupBox() { Text = title, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(8), Margin = new Padding(0, 0, 0, 6) };

        /// <summary>
        /// Rows wrap their contents, so fields move to a new line when the window is narrower than
        /// the row.
        /// </summary>
        private static FlowLayoutPanel CreateRow() =>
            new FlowLayoutPanel() { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };

        /// <summary>
        /// Stacks a small caption label above the field. The caption is always the first child,
        /// which the constructor relies on to find unitLabel.
        /// </summary>
        private static Control LabeledField(string caption, Control field)
        {
            var column = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 12, 4) };
            column.Controls.Add(new Label() { Text = caption, AutoSize = true, Font = new Font(Strings.cT(), 8.25f) });
            column.Controls.Add(field);
            return column;
        }

        /// <summary>
        /// Like LabeledField, but the caption line also carries a coloured badge label built from a
        /// resource string.
        /// </summary>
        private static Control BadgedField(string caption, Control field)
        {
            var column = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 12, 4) };
            var header = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
            header.Controls.Add(new Label() { Text = caption, AutoSize = true, Font = new Font(Strings.cT(), 8.25f) });
            header.Controls.Add(new Label()
            {
                Text = Strings.aHR(),
                AutoSize = true,
                Font = new Font(Strings.cT(), 7f, FontStyle.Bold),
                ForeColor = Color.FromArgb(90, 45, 122),
                BackColor = Color.FromArgb(232, 213, 245),
                Padding = new Padding(4, 1, 4, 1),
                Margin = new Padding(6, 1, 0, 0)
            });
            column.Controls.Add(header);
            column.Controls.Add(field);
            return column;
        }

        private static Label HeaderLabel(string text) =>
            new Label() { Text = text, Font = new Font(Strings.cT(), 8f, FontStyle.Bold), ForeColor = Color.FromArgb(43, 87, 133), AutoSize = true };

        /// <summary>
        /// Each kind combo holds two resource strings with the first selected; Accept and
        /// LoadSettings convert only the selected index, never the text.
        /// </summary>
        private static ComboBox CreateKindCombo()
        {
            var combo = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
            combo.Items.AddRange(new object[] { Strings.aHr(), Strings.aHS() });
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Index 1 maps to aHl and any other index to aHs.
        /// </summary>
        private static string KindFromCombo(ComboBox combo) => combo.SelectedIndex == 1 ? Strings.aHl() : Strings.aHs();

        /// <summary>
        /// In the object initializer Minimum and Maximum are assigned before Value. NumericUpDown
        /// throws when Value is outside its current range, so phase 20 with maximum 100000 or hours
        /// 18 with minimum -10 are accepted instead of being checked against the default 0–100.
        /// </summary>
        private static NumericUpDown IntegerInput(decimal value, decimal minimum, decimal maximum) =>
            new NumericUpDown()
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                Width = 70,
                DecimalPlaces = 0
            };

        /// <summary>
        /// Same assignment order as IntegerInput, with two decimal places and a custom step.
        /// </summary>
        private static NumericUpDown DecimalInput(decimal value, decimal minimum, decimal maximum, decimal increment) =>
            new NumericUpDown()
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                Increment = increment,
                DecimalPlaces = 2,
                Width = 70
            };

        /// <summary>
        /// Places one unit row: check box, caption, kind control, repeat count and a grey note in
        /// columns 0 to 4.
        /// </summary>
        private static void AddUnitRow(TableLayoutPanel table, int row, CheckBox active, string caption, Control kind, NumericUpDown repeats, string note)
        {
            table.Controls.Add(active, 0, row);
            table.Controls.Add(new Label() { Text = caption, AutoSize = true }, 1, row);
            table.Controls.Add(kind, 2, row);
            table.Controls.Add(repeats, 3, row);
            table.Controls.Add(new Label() { Text = note, AutoSize = true, ForeColor = Color.DimGray }, 4, row);
        }

        /// <summary>
        /// Wraps a catalogue item for the combo, with the display name and a summary formatted once
        /// when the entry is built.
        /// </summary>
        private sealed class ItemEntry
        {
            public readonly Standards.CatalogItem Item;
            public readonly string DisplayName;
            public readonly string Summary;

            public ItemEntry(Standards.CatalogItem item)
            {
                this.Item = item;
                DisplayName = item.Description;
                // The summary formats price, unit, weight and limit with FormatCulture through the
                // resource format string.
                this.Summary = string.Format(FormatCulture, Strings.cMc(), item.Price, item.Unit, item.Weight, item.Limit);
            }

            /// <summary>
            /// Gives a single text form of the entry: name and summary joined by a resource
            /// separator.
            /// </summary>
            public override string ToString() => DisplayName + Strings.EJ() + this.Summary;
        }

        /// <summary>
        /// A backup option: Code is what the rest of the form compares and stores, while Title and
        /// Detail are only painted.
        /// </summary>
        private sealed class OptionEntry
        {
            public readonly string Code;
            public readonly string Title;
            public readonly string Detail;

            public OptionEntry(string code, string title, string detail)
            {
                this.Code = code;
                this.Title = title;
                this.Detail = detail;
            }

            public override string ToString() => this.Title + Strings.cMD() + this.Detail;
        }

        // ── Eventos ───────────────────────────────────────────────────────────

        private void OnCatalogChanged(object s, EventArgs args) => RefreshCatalogDetails();
        private void OnOptionChanged(object s, EventArgs args) => UpdateOptionState();
        /// <summary>
        /// Derives the flow rate from the depth limit. The result is clamped to 1–500 to fit
        /// flowRateInput and rounded to one decimal: 0.4 becomes 1.0, 612.37 becomes 500 and 72.46
        /// becomes 72.5. Out-of-range values must be clamped first because assigning them would
        /// throw.
        /// </summary>
        private void OnDepthLimitChanged(object s, EventArgs args)
        {
            // Returns early while LoadSettings or this handler itself is already setting values.
            if (syncing) return;
            syncing = true;
            try
            {
                double _alturaTotaleDel_Edificio_Rectangulo = TankSizing.TemperatureFactor((double)depthLimitInput.Value);
                if (_alturaTotaleDel_Edificio_Rectangulo < 1.0) _alturaTotaleDel_Edificio_Rectangulo = 1.0;
                if (_alturaTotaleDel_Edificio_Rectangulo > 500.0) _alturaTotaleDel_Edificio_Rectangulo = 500.0;
                flowRateInput.Value = (decimal)Math.Round(_alturaTotaleDel_Edificio_Rectangulo, 1);
            }
            finally { syncing = false; }
        }
        private void OnFlowRateChanged(object s, EventArgs args)
        {
        }
        private void OnEditEntriesClick(object s, EventArgs args) => EditProfileEntries();

        private void OnAcceptClick(object s, EventArgs args) => Accept();   // acepta el resultado y cierra (ESC=cancelar, Enter=aceptar)

        /// <summary>
        /// A phase change only recomputes the labels and warning, keeping the capacity currently
        /// shown.
        /// </summary>
        private void OnPhaseChanged(object s, EventArgs args) => RefreshCatalogDetails(false);
    }
}
