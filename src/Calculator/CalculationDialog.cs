/*
 * Builds a modal WPF window for entering an irrigation project: pump flow, either typed directly
 * or computed by a power-law formula, a list of zones, water-balance settings and twelve months of
 * rainfall and evapotranspiration. The constructor builds the whole control tree in code and then
 * either loads a given ProjectInput or starts with defaults and one empty zone. Every edit that
 * can change flow calls RefreshEntries, which works out the current total flow once and passes it
 * to each nested EntryPanel so it can redraw its own summary. On accept, TryBuildState reads every
 * control back into a new ProjectInput, checks it, and only then publishes it through State and
 * closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using System.Linq;
using UIThickness = System.Windows.Thickness;
using Strings = Resources.Strings;

namespace Calculator
{
    internal sealed class CalculationDialog : Window
    {
        /// <summary>
        /// Built once from a resource culture name and shared by the dialog and EntryPanel for
        /// every number they format or parse, so text written into a box can be read back the same
        /// way.
        /// </summary>
        private static readonly CultureInfo FormatCulture = new CultureInfo(Strings.CQ());

        /// <summary>
        /// Stays null until TryBuildState succeeds, and is replaced only by a fully built and
        /// checked input, so a caller should read it only after ShowDialog returns true.
        /// </summary>
        public Hydraulics.IrrigationDesigner.ProjectInput State { get; private set; }

        /// <summary>
        /// A null input, or one whose zone list is null or empty, is treated as a new project:
        /// LoadInput is skipped entirely, so none of that input's other values are shown.
        /// </summary>
        public CalculationDialog(Hydraulics.IrrigationDesigner.ProjectInput input = null)
        {
            Title = Strings.aCs(); Width = 1040; Height = 860; MinWidth = 960; MinHeight = 720;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));
            FontFamily = new FontFamily(Strings.cT()); FontSize = 12; ShowInTaskbar = false;

            var root = new DockPanel { Margin = new UIThickness(8) };
            var buttonBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new UIThickness(0, 8, 0, 0) };
            // Docked to the bottom before the scroller is added, so the scroller, as the last
            // child, fills the rest of the DockPanel and the buttons stay visible while the
            // content scrolls.
            DockPanel.SetDock(buttonBar, System.Windows.Controls.Dock.Bottom);
            var acceptButton = new Button { Content = Strings.dA(), Width = 120, Height = 32, Margin = new UIThickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold };
            // IsCancel makes the Escape key raise this button's Click, which also runs
            // OnCancelClick.
            var cancelButton = new Button { Content = Strings.Lk(), Width = 100, Height = 32, IsCancel = true };
            acceptButton.Click += OnAcceptClick; cancelButton.Click += OnCancelClick;
            // Cancel is added first, so in the right-aligned horizontal bar the accept button ends
            // up rightmost.
            buttonBar.Children.Add(cancelButton); buttonBar.Children.Add(acceptButton);
            root.Children.Add(buttonBar);
            // With horizontal scrolling disabled the content is measured to the viewport width
            // rather than growing sideways.
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
            var content = new StackPanel { Margin = new UIThickness(2, 0, 8, 4) };
            scroller.Content = content; root.Children.Add(scroller); Content = root;

            content.Children.Add(CreateBanner(RainwaterTables.ReportLabel01 + Strings.aCT(), Color.FromRgb(234, 242, 248), Color.FromRgb(26, 82, 118)));

            var flowSection = CreateSection(Strings.aCt());
            var flowBody = (StackPanel)flowSection.Tag;
            var modeRow = CreateRow(); modeRow.Children.Add(CreateLabel(Strings.aCU()));
            // Index 0 means direct flow and index 1 means formula flow; IsFormulaMode and the
            // other mode checks test SelectedIndex == 1.
            flowModeCombo = new ComboBox { Width = 220, Margin = new UIThickness(4, 0, 12, 0) };
            flowModeCombo.Items.Add(Strings.aCu());
            flowModeCombo.Items.Add(Strings.aCV());
            // The initial index is set before the handler is attached, so no mode change fires
            // while the rest of the panels do not exist yet.
            flowModeCombo.SelectedIndex = 0; flowModeCombo.SelectionChanged += OnModeChanged; modeRow.Children.Add(flowModeCombo); flowBody.Children.Add(modeRow);
            directFlowPanel = new StackPanel();
            var flowRow = CreateRow(); flowRow.Children.Add(CreateLabel(Strings.aCv()));
            flowBox = CreateInputBox(Strings.aCW(), 100); flowBox.TextChanged += OnFlowTextChanged; flowRow.Children.Add(flowBox); directFlowPanel.Children.Add(flowRow);
            flowBody.Children.Add(directFlowPanel);
            // Starts collapsed because direct mode is the default; UpdateModeVisibility swaps this
            // panel and directFlowPanel.
            formulaPanel = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };
            formulaPanel.Children.Add(new TextBlock { Text = Strings.aCw(), FontWeight = FontWeights.SemiBold, Margin = new UIThickness(0, 2, 0, 6) });
            var pressureRow = CreateRow(); pressureRow.Children.Add(CreateLabel(Strings.aCX()));
            pressureCombo = new ComboBox { Width = 70, Margin = new UIThickness(4, 0, 12, 0) };
            pressureCombo.Items.Add(Strings.Ff()); pressureCombo.Items.Add(Strings.aCx()); pressureCombo.Items.Add(Strings.aCY());
            // Selecting by value works because the same resource string was just added as an item;
            // the handler is attached later, so this does not run a preview.
            pressureCombo.SelectedItem = Strings.aCY(); pressureRow.Children.Add(pressureCombo);
            pressureRow.Children.Add(CreateLabel(Strings.aCy())); marginBox = CreateInputBox(Strings.aCx(), 60); pressureRow.Children.Add(marginBox);
            formulaPanel.Children.Add(pressureRow);
            var formulaRow = CreateRow();
            formulaRow.Children.Add(CreateLabel(Strings.aCZ())); lengthBox = CreateInputBox(Strings.aCz(), 80); formulaRow.Children.Add(lengthBox);
            formulaRow.Children.Add(CreateLabel(Strings.acA())); velocityBox = CreateInputBox(Strings.aca(), 60); formulaRow.Children.Add(velocityBox);
            formulaRow.Children.Add(CreateLabel(Strings.acB())); diameterBox = CreateInputBox(Strings.acb(), 60); formulaRow.Children.Add(diameterBox);
            formulaRow.Children.Add(CreateLabel(Strings.acC())); coefficientBox = CreateInputBox(Strings.acc(), 70); formulaRow.Children.Add(coefficientBox);
            formulaPanel.Children.Add(formulaRow);
            formulaResultText = new TextBlock { Margin = new UIThickness(0, 6, 0, 4), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(26, 82, 118)) };
            formulaPanel.Children.Add(formulaResultText);
            var applyButton = new Button { Content = Strings.acD(), Width = 120, Height = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new UIThickness(0, 4, 0, 0) };
            applyButton.Click += OnApplyFormulaClick; formulaPanel.Children.Add(applyButton);
            // In formula mode the total flow depends on all five of these boxes, so each edit
            // redraws both the formula preview and every zone summary.
            foreach (var box in new[] { lengthBox, velocityBox, diameterBox, coefficientBox, marginBox }) box.TextChanged += OnFormulaTextChanged;
            pressureCombo.SelectionChanged += OnFormulaSelectionChanged;
            flowBody.Children.Add(formulaPanel);
            var nameRow = CreateRow(); nameRow.Children.Add(CreateLabel(Strings.acd())); nameBox = new TextBox { Width = 520, Margin = new UIThickness(4, 0, 0, 0), ToolTip = Strings.acE() }; nameBox.GotFocus += OnNameGotFocus; nameBox.LostFocus += OnNameLostFocus; nameRow.Children.Add(nameBox);
            flowBody.Children.Add(nameRow);
            content.Children.Add(flowSection);

            var entriesSection = CreateSection(Strings.ace());
            var entriesBody = (StackPanel)entriesSection.Tag;
            entriesBody.Children.Add(new TextBlock { Text = Strings.acF(), FontSize = 11, Foreground = System.Windows.Media.Brushes.DimGray, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new UIThickness(0, 0, 0, 6) });
            // Holds only the EntryPanel roots, kept in the same order as the entries list so
            // titles and zone names follow visual order.
            entriesPanel = new StackPanel(); entriesBody.Children.Add(entriesPanel);
            var addButton = new Button { Content = Strings.acf(), Width = 160, Height = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new UIThickness(0, 4, 0, 2) };
            addButton.Click += OnAddEntryClick; entriesBody.Children.Add(addButton);
            content.Children.Add(entriesSection);

            var balanceSection = CreateSection(Strings.acG());
            var balanceBody = (StackPanel)balanceSection.Tag;
            // Checked by default, so a new project includes the water balance unless the user
            // clears it.
            waterBalanceCheck = new CheckBox { Content = Strings.acg(), IsChecked = true, Margin = new UIThickness(0, 0, 0, 6) }; balanceBody.Children.Add(waterBalanceCheck);
            var areaRow = CreateRow(); areaRow.Children.Add(CreateLabel(Strings.acH())); areaBox = CreateInputBox(Strings.ach(), 100); areaRow.Children.Add(areaBox);
            areaRow.Children.Add(CreateLabel(Strings.acI())); efficiencyBox = CreateInputBox(Strings.aci(), 60); areaRow.Children.Add(efficiencyBox);
            balanceBody.Children.Add(areaRow);
            var thresholdRow = CreateRow();
            var thresholdLabel = CreateLabel(Strings.acJ());
            thresholdLabel.ToolTip = RainwaterTables.ReportLabel08;
            thresholdRow.Children.Add(thresholdLabel);
            // The threshold label and box share one tooltip so either gives the same hint.
            thresholdBox = CreateInputBox(Strings.Di(), 60); thresholdBox.ToolTip = RainwaterTables.ReportLabel08; thresholdRow.Children.Add(thresholdBox);
            balanceBody.Children.Add(thresholdRow);
            var storageRow = CreateRow(); storageRow.Children.Add(new TextBlock { Text = Strings.acj(), FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new UIThickness(0, 0, 16, 0), ToolTip = Strings.acK() });
            irrigationModeCombo = new ComboBox { Width = 140, Margin = new UIThickness(4, 0, 8, 0) };
            irrigationModeCombo.Items.Add(Strings.aBJ()); irrigationModeCombo.Items.Add(Strings.ack()); irrigationModeCombo.ToolTip = Strings.acL(); irrigationModeCombo.SelectedIndex = 0;
            storageRow.Children.Add(irrigationModeCombo);
            storageRow.Children.Add(CreateLabel(Strings.acl())); storageBox = CreateInputBox(Strings.acM(), 70); storageRow.Children.Add(storageBox);
            balanceBody.Children.Add(storageRow);
            var minimumRow = CreateRow();
            minimumRow.Children.Add(CreateLabel(Strings.acm())); minimumBalanceBox = CreateInputBox(Strings.i(), 80); minimumBalanceBox.ToolTip = Strings.acN(); minimumRow.Children.Add(minimumBalanceBox);
            balanceBody.Children.Add(minimumRow);

            balanceBody.Children.Add(new TextBlock { Text = Strings.acn(), FontWeight = FontWeights.SemiBold, Margin = new UIThickness(0, 8, 0, 4) });
            // Both month grids ask for four columns and get one cell per month, index 0 through
            // 11.
            var rainfallGrid = new TileWrapPanel();
            rainfallGrid.SetColumns(4);
            for (int month = 0; month < 12; month++)
            {
                var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new UIThickness(0, 2, 8, 2) };
                // Each cell is labelled with the first three characters of its month label plus a
                // suffix.
                cell.Children.Add(new TextBlock { Text = RainwaterTables.MonthLabels[month].Substring(0, 3) + Strings.FR(), Width = 36, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                rainfallBoxes[month] = CreateInputBox(Strings.acO(), 70); cell.Children.Add(rainfallBoxes[month]); rainfallGrid.Children.Add(cell);
            }
            balanceBody.Children.Add(rainfallGrid);
            balanceBody.Children.Add(new TextBlock { Text = Strings.aco(), FontWeight = FontWeights.SemiBold, Margin = new UIThickness(0, 8, 0, 4) });
            var evapotranspirationGrid = new TileWrapPanel();
            evapotranspirationGrid.SetColumns(4);
            // Default values for a new project, one per month index; LoadInput overwrites them
            // when an input is given.
            double[] defaultEvapotranspiration = { 180, 168, 150, 114, 123, 94, 62, 53, 79, 156, 175, 184 };
            for (int month = 0; month < 12; month++)
            {
                var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new UIThickness(0, 2, 8, 2) };
                cell.Children.Add(new TextBlock { Text = RainwaterTables.MonthLabels[month].Substring(0, 3) + Strings.FR(), Width = 36, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                // Defaults are formatted with FormatCulture so ParseNumber can read them back on
                // accept.
                evapotranspirationBoxes[month] = CreateInputBox(defaultEvapotranspiration[month].ToString(Strings.Ly(), FormatCulture), 70); cell.Children.Add(evapotranspirationBoxes[month]); evapotranspirationGrid.Children.Add(cell);
            }
            balanceBody.Children.Add(evapotranspirationGrid);
            notesBox = new TextBox { Width = 560, Margin = new UIThickness(4, 0, 0, 0) };
            content.Children.Add(balanceSection);

            var infoSection = CreateSection(Strings.acP());
            ((StackPanel)infoSection.Tag).Children.Add(new TextBlock { Text = RainwaterTables.ReportLabel10, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11, Margin = new UIThickness(0, 0, 0, 8), Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)) });
            content.Children.Add(infoSection);

            if (input != null && input.Zones != null && input.Zones.Count > 0)
            {
                // LoadInput runs before any zone is added, so the refreshes its setters trigger
                // walk an empty entries list and cost nothing.
                LoadInput(input);
                // Zones are added without renumbering each time; the single RenumberEntries call
                // below titles them all at once.
                foreach (var zone in input.Zones) AddEntry(zone, false);
            }
            else
            {
                ShowNamePlaceholder();
                // A new project always starts with exactly one blank zone, which keeps the
                // at-least-one-entry rule of RemoveEntry.
                AddEntry(null, false);
            }
            // Runs once after all controls and entries exist, so panel visibility, preview,
            // summaries and titles all match the final state.
            UpdateModeVisibility(); UpdateFormulaPreview(); RefreshEntries(); RenumberEntries();
        }

        public void SetFormulaMode(bool useFormula)
        {
            // UpdateModeVisibility is called directly because assigning an unchanged index raises
            // no SelectionChanged; in formula mode the computed flow is then written into flowBox.
            flowModeCombo.SelectedIndex = useFormula ? 1 : 0; UpdateModeVisibility(); if (useFormula) ApplyFormulaFlow(); UpdateLayout();
        }

        /// <summary>
        /// The Add button passes renumber true; the constructor passes false and numbers all
        /// entries once at the end.
        /// </summary>
        private void AddEntry(Hydraulics.IrrigationDesigner.ZoneInput zone, bool renumber)
        {
            var entry = new EntryPanel(this, zone); entries.Add(entry); entriesPanel.Children.Add(entry.Root);
            if (renumber) RenumberEntries();
            UpdateRemoveButtons();
            RefreshEntries();
        }

        /// <summary>
        /// Called by an EntryPanel's remove button; the dialog always keeps at least one zone, so a
        /// request with one entry left is ignored.
        /// </summary>
        internal void RemoveEntry(EntryPanel entry)
        {
            if (entries.Count <= 1) return;
            entries.Remove(entry); entriesPanel.Children.Remove(entry.Root);
            // Renumbering after a removal closes the gap, so with zones 1, 2 and 3, removing zone
            // 2 turns the old zone 3 into zone 2.
            RenumberEntries(); UpdateRemoveButtons(); RefreshEntries();
        }

        private void RenumberEntries()
        {
            // Titles use a resource prefix plus the 1-based position, the same name TryBuildState
            // later gives each zone record.
            for (int index = 0; index < entries.Count; index++) entries[index].SetTitle(Strings.aAZ() + (index + 1));
        }

        private void UpdateRemoveButtons()
        {
            // With a single entry every remove button is hidden, which matches the guard in
            // RemoveEntry.
            bool removable = entries.Count > 1;
            foreach (var entry in entries) entry.SetRemovable(removable);
        }

        /// <summary>
        /// Any change in one zone can change every zone's summary, so all entries are redrawn
        /// together from one total flow.
        /// </summary>
        internal void RefreshEntries()
        {
            double totalFlow;
            // If the total flow cannot be read, because of bad text or a missing pressure choice,
            // every summary is set to the same resource text and no per-zone work is done.
            try { totalFlow = GetCurrentFlow(); }
            catch { foreach (var entry in entries) entry.SetSummary(Strings.q()); return; }
            foreach (var entry in entries) entry.UpdateInfo(totalFlow);
        }

        private void UpdateModeVisibility()
        {
            bool formulaMode = flowModeCombo.SelectedIndex == 1;
            directFlowPanel.Visibility = formulaMode ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            formulaPanel.Visibility = formulaMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The preview is only computed when its panel is shown; RefreshEntries runs in both
            // modes because the source of total flow has just changed.
            if (formulaMode) UpdateFormulaPreview();
            RefreshEntries();
        }

        private bool IsFormulaMode() { return flowModeCombo.SelectedIndex == 1; }

        private void UpdateFormulaPreview()
        {
            // Outside formula mode the preview text is cleared and no formula is run.
            if (!IsFormulaMode()) { formulaResultText.Text = Strings.q(); return; }
            try
            {
                // A null SelectedItem casts to a null string, which double.Parse rejects; the
                // catch below turns that and any parse error into a cleared preview.
                double pressure = double.Parse((string)pressureCombo.SelectedItem, FormatCulture);
                double rate = Hydraulics.IrrigationDesigner.PowerLawRate(ParseNumber(lengthBox.Text), ParseNumber(velocityBox.Text), ParseNumber(diameterBox.Text), ParseNumber(coefficientBox.Text), pressure, ParseNumber(marginBox.Text));
                // A failing formula input never raises a message here, since the preview runs on
                // every keystroke.
                formulaResultText.Text = string.Format(FormatCulture, Strings.acp(), rate);
            }
            catch { formulaResultText.Text = Strings.q(); }
        }

        /// <summary>
        /// Unlike the silent preview, a failure here shows a warning because the user asked to
        /// apply the formula.
        /// </summary>
        private void ApplyFormulaFlow()
        {
            try
            {
                double pressure = double.Parse((string)pressureCombo.SelectedItem, FormatCulture);
                double rate = Hydraulics.IrrigationDesigner.PowerLawRate(ParseNumber(lengthBox.Text), ParseNumber(velocityBox.Text), ParseNumber(diameterBox.Text), ParseNumber(coefficientBox.Text), pressure, ParseNumber(marginBox.Text));
                // Writing flowBox already raises OnFlowTextChanged and a refresh; the explicit
                // RefreshEntries keeps the summaries correct even if the text did not change.
                flowBox.Text = rate.ToString(Strings.Ly(), FormatCulture); formulaResultText.Text = string.Format(FormatCulture, Strings.acp(), rate); RefreshEntries();
            }
            catch (Exception error) { MessageBox.Show(this, Strings.acQ() + error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// The resource marker in Tag, not the text, is what marks the box as showing the
        /// placeholder, so a user who types the same text is not mistaken for the placeholder.
        /// </summary>
        private void ShowNamePlaceholder()
        {
            nameBox.Tag = Strings.acq(); nameBox.Text = RainwaterTables.ReportLabel09; nameBox.Foreground = System.Windows.Media.Brushes.Gray;
        }

        private string GetProjectName()
        {
            // The placeholder text is never returned as the project name; the resource value given
            // instead is what TryBuildState checks for being blank.
            if (nameBox.Tag as string == Strings.acq()) return Strings.q();
            return (nameBox.Text ?? Strings.q()).Trim();
        }

        private void LoadInput(Hydraulics.IrrigationDesigner.ProjectInput input)
        {
            // Setting the index raises OnModeChanged, so the panels switch before the remaining
            // values are filled in.
            flowModeCombo.SelectedIndex = input.IsSequential ? 1 : 0;
            flowBox.Text = input.PumpFlow.ToString(Strings.jx(), FormatCulture);
            if (string.IsNullOrWhiteSpace(input.ProjectName)) ShowNamePlaceholder();
            else { nameBox.Tag = null; nameBox.Text = input.ProjectName; nameBox.Foreground = System.Windows.Media.Brushes.Black; }
            // Pressure is truncated to an integer before matching the combo's string items, so 2.9
            // looks for the item text 2.
            pressureCombo.SelectedItem = ((int)input.Pressure).ToString(); marginBox.Text = input.Margin.ToString(Strings.jx(), FormatCulture);
            lengthBox.Text = input.Length.ToString(Strings.jx(), FormatCulture); velocityBox.Text = input.Velocity.ToString(Strings.jx(), FormatCulture);
            diameterBox.Text = input.Diameter.ToString(Strings.jx(), FormatCulture); coefficientBox.Text = input.Coefficient.ToString(Strings.jx(), FormatCulture);
            waterBalanceCheck.IsChecked = input.IncludesWaterBalance;
            areaBox.Text = input.IrrigatedArea.ToString(Strings.jx(), FormatCulture); efficiencyBox.Text = input.Efficiency.ToString(Strings.jx(), FormatCulture); thresholdBox.Text = input.Threshold.ToString(Strings.jx(), FormatCulture); storageBox.Text = input.StorageCapacity.ToString(Strings.jx(), FormatCulture);
            // The saved mode is compared case-insensitively with one resource value; anything
            // else, including null, selects index 0.
            irrigationModeCombo.SelectedIndex = string.Equals(input.IrrigationMode, Strings.aBi(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            notesBox.Text = input.Notes ?? Strings.q(); minimumBalanceBox.Text = input.MinimumBalance.ToString(Strings.jx(), FormatCulture);
            for (int month = 0; month < 12; month++)
            {
                // A missing rainfall array, or one shorter than twelve, leaves the remaining
                // months at 0; a six-element array fills January to June and zeroes the rest.
                double rainfall = input.MonthlyRainfall != null && month < input.MonthlyRainfall.Length ? input.MonthlyRainfall[month] : 0;
                rainfallBoxes[month].Text = rainfall.ToString(Strings.jx(), FormatCulture);
                double evapotranspiration = input.MonthlyEvapotranspiration != null && month < input.MonthlyEvapotranspiration.Length ? input.MonthlyEvapotranspiration[month] : 0;
                evapotranspirationBoxes[month].Text = evapotranspiration.ToString(Strings.jx(), FormatCulture);
            }
        }

        /// <summary>
        /// Throws on bad input instead of returning a default; RefreshEntries depends on that to
        /// tell a broken total flow from a valid one.
        /// </summary>
        private double GetCurrentFlow()
        {
            if (IsFormulaMode())
            {
                double pressure = double.Parse((string)pressureCombo.SelectedItem, FormatCulture);
                return Hydraulics.IrrigationDesigner.PowerLawRate(ParseNumber(lengthBox.Text), ParseNumber(velocityBox.Text), ParseNumber(diameterBox.Text), ParseNumber(coefficientBox.Text), pressure, ParseNumber(marginBox.Text));
            }
            return ParseNumber(flowBox.Text);
        }

        /// <summary>
        /// Every control is read before any check runs, so a parse error anywhere is reported as
        /// one warning with the exception message and State is left unchanged.
        /// </summary>
        private bool TryBuildState()
        {
            try
            {
                var result = new Hydraulics.IrrigationDesigner.ProjectInput();
                result.IsSequential = IsFormulaMode();
                result.Pressure = double.Parse((string)pressureCombo.SelectedItem, FormatCulture);
                result.Margin = ParseNumber(marginBox.Text); result.Length = ParseNumber(lengthBox.Text); result.Velocity = ParseNumber(velocityBox.Text); result.Diameter = ParseNumber(diameterBox.Text); result.Coefficient = ParseNumber(coefficientBox.Text);
                // In formula mode the pump flow comes from the formula, and that value is also
                // written into flowBox so the direct field matches what is saved.
                if (result.IsSequential)
                {
                    result.PumpFlow = Hydraulics.IrrigationDesigner.PowerLawRate(result.Length, result.Velocity, result.Diameter, result.Coefficient, result.Pressure, result.Margin);
                    flowBox.Text = result.PumpFlow.ToString(Strings.Ly(), FormatCulture);
                }
                else result.PumpFlow = ParseNumber(flowBox.Text);
                result.ProjectName = GetProjectName();
                result.Zones = new List<Hydraulics.IrrigationDesigner.ZoneInput>();
                for (int index = 0; index < entries.Count; index++)
                {
                    // Each zone record is named from its 1-based position, so names follow the
                    // list order at the time of accept.
                    var zone = entries[index].ToRecord(Strings.aAZ() + (index + 1));
                    result.Zones.Add(zone);
                }
                result.IncludesWaterBalance = waterBalanceCheck.IsChecked == true;
                result.IrrigatedArea = ParseNumber(areaBox.Text); result.Efficiency = ParseNumber(efficiencyBox.Text); result.Threshold = ParseNumber(thresholdBox.Text); result.StorageCapacity = ParseNumber(storageBox.Text);
                result.IrrigationMode = irrigationModeCombo.SelectedIndex == 1 ? Strings.aBi() : Strings.aBJ();
                result.Notes = notesBox.Text ?? Strings.q(); result.MinimumBalance = ParseNumber(minimumBalanceBox.Text);
                // Fresh twelve-element arrays are always written, whatever lengths the loaded
                // input had.
                result.MonthlyRainfall = new double[12]; result.MonthlyEvapotranspiration = new double[12];
                for (int month = 0; month < 12; month++) { result.MonthlyRainfall[month] = ParseNumber(rainfallBoxes[month].Text); result.MonthlyEvapotranspiration[month] = ParseNumber(evapotranspirationBoxes[month].Text); }
                // Checks run in order name, pump flow, then zones; the first failing check shows
                // its warning and the rest are skipped.
                if (string.IsNullOrWhiteSpace(result.ProjectName)) { MessageBox.Show(this, Strings.acR(), Title, MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
                if (result.PumpFlow <= 0) { MessageBox.Show(this, Strings.acr(), Title, MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
                // A zone flow of zero or less rejects the whole input, even if other zones are
                // valid.
                if (result.Zones.Any(zone => zone.Flow <= 0)) { MessageBox.Show(this, Strings.acS(), Title, MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
                // State is set only after every check passes, so a failed accept never leaves a
                // partly built input visible to the caller.
                State = result;
                return true;
            }
            catch (Exception error) { MessageBox.Show(this, Strings.acs() + error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        }

        /// <summary>
        /// Every dot is turned into a comma before parsing, so 2.5 and 2,5 are read the same way;
        /// null text is replaced by a resource string, and text that still does not parse throws
        /// for the caller to catch.
        /// </summary>
        internal static double ParseNumber(string text)
        {
            return double.Parse((text ?? Strings.i()).Trim().Replace('.', ','), new CultureInfo(Strings.CQ()));
        }

        /// <summary>
        /// Shared with EntryPanel so both use the same box margin; the given text becomes the
        /// initial value.
        /// </summary>
        internal static TextBox CreateInputBox(string text, double width)
        {
            var box = new TextBox { Text = text }; box.Width = width; box.Margin = new UIThickness(4, 0, 8, 0); return box;
        }

        /// <summary>
        /// Vertically centred so labels line up with the boxes and combos in a horizontal row.
        /// </summary>
        internal static TextBlock CreateLabel(string text)
        {
            return new TextBlock { Text = text, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new UIThickness(0, 0, 2, 0) };
        }

        internal static StackPanel CreateRow()
        {
            return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new UIThickness(0, 3, 0, 3) };
        }

        /// <summary>
        /// Returns the framed section but keeps its inner body panel in Tag, so callers cast Tag to
        /// StackPanel to add rows below the title.
        /// </summary>
        private static Border CreateSection(string title)
        {
            var body = new StackPanel();
            var layout = new StackPanel();
            layout.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(30, 74, 114)), Margin = new UIThickness(0, 0, 0, 6) });
            layout.Children.Add(body);
            var section = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(43, 87, 133)), BorderThickness = new UIThickness(1), Background = System.Windows.Media.Brushes.White, CornerRadius = new System.Windows.CornerRadius(4), Margin = new UIThickness(0, 0, 0, 8), Padding = new UIThickness(10, 8, 10, 8), Child = layout };
            section.Tag = body;
            return section;
        }

        /// <summary>
        /// Wraps its text so long banner lines fit the dialog width.
        /// </summary>
        private static Border CreateBanner(string text, Color background, Color foreground)
        {
            var banner = new Border { Background = new SolidColorBrush(background), Padding = new UIThickness(8, 4, 8, 4), Margin = new UIThickness(0, 0, 0, 6) };
            banner.Child = new TextBlock { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, Foreground = new SolidColorBrush(foreground), FontSize = 11 };
            return banner;
        }

        private System.Windows.Controls.ComboBox flowModeCombo, pressureCombo, irrigationModeCombo;
        private StackPanel directFlowPanel, formulaPanel, entriesPanel;
        private TextBox flowBox, nameBox, lengthBox, velocityBox, diameterBox, coefficientBox, marginBox, areaBox, efficiencyBox, thresholdBox, storageBox, notesBox, minimumBalanceBox;
        /// <summary>
        /// Indexed by month 0 through 11 and filled by the constructor's month loops.
        /// </summary>
        private TextBox[] rainfallBoxes = new TextBox[12];
        private TextBox[] evapotranspirationBoxes = new TextBox[12];
        private CheckBox waterBalanceCheck;
        private TextBlock formulaResultText;
        /// <summary>
        /// The source of truth for zones: order here gives titles, zone names and the order of
        /// records in State.
        /// </summary>
        private List<EntryPanel> entries = new List<EntryPanel>();

        /// <summary>
        /// The dialog closes only when TryBuildState succeeds; on failure it stays open with the
        /// user's input intact.
        /// </summary>
        private void OnAcceptClick(object sender, RoutedEventArgs e) { if (TryBuildState()) { DialogResult = true; Close(); } }
        private void OnCancelClick(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void OnModeChanged(object sender, SelectionChangedEventArgs e) { UpdateModeVisibility(); }
        private void OnFlowTextChanged(object sender, TextChangedEventArgs e) { RefreshEntries(); }
        private void OnApplyFormulaClick(object sender, RoutedEventArgs e) { ApplyFormulaFlow(); }
        /// <summary>
        /// Raised by the formula boxes and the margin box in both modes; the preview clears itself
        /// outside formula mode.
        /// </summary>
        private void OnFormulaTextChanged(object sender, TextChangedEventArgs e) { UpdateFormulaPreview(); RefreshEntries(); }
        private void OnFormulaSelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateFormulaPreview(); RefreshEntries(); }
        private void OnNameGotFocus(object sender, RoutedEventArgs e)
        {
            // Only the placeholder is cleared on focus, so a real name the user typed is kept.
            if (nameBox.Tag as string == Strings.acq())
            {
                nameBox.Text = Strings.q(); nameBox.Foreground = System.Windows.Media.Brushes.Black; nameBox.Tag = null;
            }
        }
        private void OnNameLostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box empty or whitespace-only restores the placeholder and its marker.
            if (string.IsNullOrWhiteSpace(nameBox.Text)) ShowNamePlaceholder();
        }
        private void OnAddEntryClick(object sender, RoutedEventArgs e) { AddEntry(null, true); }

        /// <summary>
        /// Edits one zone inside the dialog and keeps a back-reference to it; every change event
        /// asks the owner to refresh all entries, and ToRecord turns the controls into a ZoneInput.
        /// </summary>
        internal sealed class EntryPanel
        {
            private readonly CalculationDialog owner;
            private readonly TextBlock titleText, infoText;
            private readonly TextBox flowBox, lengthBox, spacingBox;
            private readonly ComboBox pressureCombo, methodCombo;
            private readonly CheckBox distributesCheck, emittersCheck;
            private readonly StackPanel emitterPanel;
            private readonly Button removeButton;
            public Border Root { get; private set; }

            /// <summary>
            /// With a null zone each control takes a resource default; distributing flow is on and
            /// emitters are off by default.
            /// </summary>
            public EntryPanel(CalculationDialog dialog, Hydraulics.IrrigationDesigner.ZoneInput zone)
            {
                owner = dialog;
                var layout = new StackPanel();
                var header = new DockPanel { Margin = new UIThickness(0, 0, 0, 4) };
                titleText = new TextBlock { Text = Strings.aBf(), FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(30, 74, 114)), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                DockPanel.SetDock(titleText, System.Windows.Controls.Dock.Left);
                // Hidden until the owner calls SetRemovable, so a lone zone never shows a remove
                // button.
                removeButton = new Button { Content = Strings.Ro(), Width = 90, Height = 24, Margin = new UIThickness(8, 0, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
                removeButton.Click += OnRemoveClick; DockPanel.SetDock(removeButton, System.Windows.Controls.Dock.Right);
                // The remove button is added first and docked right, then the title docked left,
                // so the title fills the remaining header space.
                header.Children.Add(removeButton); header.Children.Add(titleText); layout.Children.Add(header);
                var flowRow = CalculationDialog.CreateRow();
                flowRow.Children.Add(CalculationDialog.CreateLabel(Strings.clv())); flowBox = CalculationDialog.CreateInputBox(zone != null ? zone.Flow.ToString(Strings.jx(), CalculationDialog.FormatCulture) : Strings.aCW(), 90); flowBox.TextChanged += OnFlowTextChanged; flowRow.Children.Add(flowBox);
                flowRow.Children.Add(CalculationDialog.CreateLabel(Strings.clW())); pressureCombo = new ComboBox { Width = 80, Margin = new UIThickness(4, 0, 8, 0) };
                // Items are the table values truncated to integers as strings, so selection and
                // parsing both work on those strings.
                foreach (double option in RainwaterTables.TankVolumeOptions) pressureCombo.Items.Add(((int)option).ToString());
                // A saved pressure is truncated the same way, so 3.7 looks for the item 3.
                pressureCombo.SelectedItem = zone != null ? ((int)zone.Pressure).ToString() : Strings.clw(); pressureCombo.SelectionChanged += OnPressureChanged; flowRow.Children.Add(pressureCombo);
                infoText = new TextBlock { Margin = new UIThickness(4, 4, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(30, 74, 114)), FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                flowRow.Children.Add(infoText);
                layout.Children.Add(flowRow);
                var methodRow = CalculationDialog.CreateRow();
                methodRow.Children.Add(CalculationDialog.CreateLabel(Strings.clX())); methodCombo = new ComboBox { Width = 140, Margin = new UIThickness(4, 0, 12, 0) };
                methodCombo.Items.Add(Strings.clx()); methodCombo.Items.Add(Strings.clY());
                // Index 1 is chosen only when the saved method matches one resource value
                // case-insensitively; ToRecord writes the same value back for index 1.
                methodCombo.SelectedIndex = zone != null && string.Equals(zone.CalcMethod, Strings.aao(), StringComparison.OrdinalIgnoreCase) ? 1 : 0; methodRow.Children.Add(methodCombo);
                layout.Children.Add(methodRow);
                distributesCheck = new CheckBox { Content = Strings.cly(), IsChecked = zone == null || zone.DistributesFlow, Margin = new UIThickness(0, 4, 0, 2) };
                layout.Children.Add(distributesCheck);
                emittersCheck = new CheckBox { Content = Strings.clZ(), IsChecked = zone != null && zone.UsesEmitters, Margin = new UIThickness(0, 4, 0, 2) };
                layout.Children.Add(emittersCheck);
                // The emitter panel's first visibility follows the check box; the Checked and
                // Unchecked handlers are attached later, so building the panel raises no refresh.
                emitterPanel = new StackPanel { Visibility = emittersCheck.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed, Margin = new UIThickness(16, 2, 0, 4) };
                var emitterRow = CalculationDialog.CreateRow();
                // A saved length of zero or less falls back to a resource default; a saved spacing
                // of zero or less becomes 15.
                emitterRow.Children.Add(CalculationDialog.CreateLabel(Strings.clz())); lengthBox = CalculationDialog.CreateInputBox(zone != null && zone.Length > 0 ? zone.Length.ToString(Strings.jx(), CalculationDialog.FormatCulture) : Strings.bpR(), 70); lengthBox.TextChanged += OnLengthTextChanged; emitterRow.Children.Add(lengthBox);
                emitterRow.Children.Add(CalculationDialog.CreateLabel(Strings.cMA())); spacingBox = CalculationDialog.CreateInputBox(zone != null ? (zone.Spacing > 0 ? zone.Spacing : 15).ToString(Strings.jx(), CalculationDialog.FormatCulture) : Strings.cMa(), 60); spacingBox.TextChanged += OnSpacingTextChanged; emitterRow.Children.Add(spacingBox);
                emitterPanel.Children.Add(emitterRow);
                layout.Children.Add(emitterPanel);
                emittersCheck.Checked += OnEmittersChecked; emittersCheck.Unchecked += OnEmittersUnchecked;
                var frame = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(176, 196, 222)), BorderThickness = new UIThickness(1), Background = new SolidColorBrush(Color.FromRgb(248, 251, 255)), CornerRadius = new System.Windows.CornerRadius(3), Margin = new UIThickness(0, 0, 0, 8), Padding = new UIThickness(8, 6, 8, 6), Child = layout };
                Root = frame;
            }

            public void SetTitle(string title) { titleText.Text = title; }
            public void SetRemovable(bool removable) { removeButton.Visibility = removable ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }

            /// <summary>
            /// Used by the owner to show one shared text when the total flow is unreadable.
            /// </summary>
            public void SetSummary(string text) { infoText.Text = text; }

            /// <summary>
            /// Any parse or calculation error in this zone sets only this zone's summary to the
            /// resource text, leaving other zones untouched.
            /// </summary>
            public void UpdateInfo(double totalFlow)
            {
                try
                {
                    double flow = CalculationDialog.ParseNumber(flowBox.Text);
                    double pressure = double.Parse((string)pressureCombo.SelectedItem, CalculationDialog.FormatCulture);
                    // The zone's per-minute flow is derived from the dialog's total flow and this
                    // zone's own flow.
                    double scaledFlow = Hydraulics.IrrigationDesigner.ScaledFlowPerMinute(totalFlow, flow, 1d);
                    double exponent = Hydraulics.IrrigationDesigner.InverseFlowExponent(pressure);
                    int outlets = Hydraulics.IrrigationDesigner.CountOutletsNeeded(scaledFlow, pressure);
                    if (emittersCheck.IsChecked == true)
                    {
                        double length = CalculationDialog.ParseNumber(lengthBox.Text);
                        double spacing = CalculationDialog.ParseNumber(spacingBox.Text);
                        // Emitters per line are length over spacing rounded up, at least 1: length
                        // 100 and spacing 15 give 6.67, so 7; the tiny subtraction keeps an exact
                        // quotient such as 30/15 at 2 instead of rounding up from float error. A
                        // length or spacing of zero or less gives 1.
                        int emitterCount = (spacing > 0 && length > 0) ? Math.Max(1, (int)Math.Ceiling((length / spacing) - 1e-12)) : 1;
                        // The larger of the outlets the flow needs and the emitters the line holds
                        // decides the count shown as required.
                        int required = Math.Max(outlets, emitterCount);
                        // One of three resource texts is picked by whether the emitters exceed,
                        // equal or fall short of the outlets needed.
                        string comparison = emitterCount > outlets ? Strings.abT() : emitterCount == outlets ? Strings.aaD() : Strings.abs();
                        infoText.Text = string.Format(CalculationDialog.FormatCulture, Strings.cMB(), scaledFlow, outlets, emitterCount, required, comparison);
                    }
                    else
                    {
                        // Without emitters the summary shows the scaled flow, the inverse exponent
                        // and the outlet count instead.
                        infoText.Text = string.Format(CalculationDialog.FormatCulture, Strings.cMb(), scaledFlow, exponent, outlets);
                    }
                }
                catch { infoText.Text = Strings.q(); }
            }

            /// <summary>
            /// Length and spacing are read even when emitters are off, so unreadable text in those
            /// hidden boxes still makes TryBuildState fail with its parse warning.
            /// </summary>
            public Hydraulics.IrrigationDesigner.ZoneInput ToRecord(string name)
            {
                var record = new Hydraulics.IrrigationDesigner.ZoneInput();
                record.Name = name;
                record.Flow = CalculationDialog.ParseNumber(flowBox.Text);
                record.Pressure = double.Parse((string)pressureCombo.SelectedItem, CalculationDialog.FormatCulture);
                record.CalcMethod = methodCombo.SelectedIndex == 1 ? Strings.aao() : Strings.aBo();
                record.DistributesFlow = distributesCheck.IsChecked == true;
                record.UsesEmitters = emittersCheck.IsChecked == true;
                record.Length = CalculationDialog.ParseNumber(lengthBox.Text);
                record.Spacing = CalculationDialog.ParseNumber(spacingBox.Text);
                return record;
            }

            /// <summary>
            /// Removal goes through the owner, which may ignore it when this is the only zone.
            /// </summary>
            private void OnRemoveClick(object sender, RoutedEventArgs e) { owner.RemoveEntry(this); }
            private void OnFlowTextChanged(object sender, TextChangedEventArgs e) { owner.RefreshEntries(); }
            private void OnPressureChanged(object sender, SelectionChangedEventArgs e) { owner.RefreshEntries(); }
            /// <summary>
            /// Showing or hiding the emitter inputs also changes which summary is built, so the
            /// owner refreshes every entry.
            /// </summary>
            private void OnEmittersChecked(object sender, RoutedEventArgs e) { emitterPanel.Visibility = System.Windows.Visibility.Visible; owner.RefreshEntries(); }
            private void OnEmittersUnchecked(object sender, RoutedEventArgs e) { emitterPanel.Visibility = System.Windows.Visibility.Collapsed; owner.RefreshEntries(); }
            private void OnLengthTextChanged(object sender, TextChangedEventArgs e) { owner.RefreshEntries(); }
            private void OnSpacingTextChanged(object sender, TextChangedEventArgs e) { owner.RefreshEntries(); }
        }
    }
}
