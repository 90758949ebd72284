/*
 * Sets up the main form's three editing grids and loads chart definitions from pasted or file text
 * into the form's controls. Text goes from ImportText to LoadText, which parses it with
 * AssistantService and, when the extracted JSON passes RequestSerializer.IsSuccessResponse,
 * prefers a forecast parse of that JSON. The result either goes to ApplySnapshot or is shown
 * through ShowDefinition. ShowDefinition sets the shared suppressEvents flag while it fills combos
 * and reloads the grids, and clears it in a finally block. ShowDefinition relies on BuildColumns
 * having already added the primaryGrid combo column it looks up by name. The static helpers format
 * and parse invariant-culture number lists and build a one-line summary of a SectorConfig.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Charting;

internal sealed partial class MainForm {
    /// <summary>
    /// Adds every column by a name taken from Resources.Strings and hooks each grid's handlers.
    /// Several names (BPb, SO, akK, BPf, BPh) are reused across grids, so the same name key reaches
    /// a matching column on more than one grid.
    /// </summary>
    private void BuildColumns() {
        primaryGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = Resources.Strings.BPb(), HeaderText = Resources.Strings.BPC(), Width = 40 });
        primaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.akK(), HeaderText = Resources.Strings.BPc(), Width = 150 });
        primaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.SO(), HeaderText = Resources.Strings.BPD(), Width = 72, ReadOnly = true });
        // The combo column starts with no items. ShowDefinition clears and refills it from the
        // loaded settings' colors each time a definition is shown.
        DataGridViewComboBoxColumn subBombeoSelectorColumn = new DataGridViewComboBoxColumn {Name = Resources.Strings.BPd(), HeaderText = Resources.Strings.mL(),Width = 110, FlatStyle = FlatStyle.Flat
        };
        primaryGrid.Columns.Add(subBombeoSelectorColumn);
        primaryGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = Resources.Strings.aMl(), HeaderText = Resources.Strings.BPE(), Width = 44 });
        primaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPe(), HeaderText = Resources.Strings.BPF(), Width = 230 });
        primaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPf(), HeaderText = Resources.Strings.BPG(), Width = 120 });
        primaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPg(), HeaderText = Resources.Strings.BPH(), Width = 80 });
        primaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPh(), HeaderText = Resources.Strings.BPI(), Width = 170, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(30, 80, 140) } });
        primaryGrid.CellValueChanged += OnPrimaryCellValueChanged;
        primaryGrid.CurrentCellDirtyStateChanged += OnPrimaryCurrentCellDirty;
        // Each grid gets its own DataError handler from the shared DelegateCache instance.
        // DataGridView raises DataError when, for example, a combo cell holds a value missing from
        // its items.
        primaryGrid.DataError += DelegateCache.Instance.SuppressDataError;
        primaryGrid.SelectionChanged += OnChartInvalidate;
        primaryGrid.CellMouseDown += OnPrimaryCellMouseDown;
        primaryGrid.KeyDown += OnPrimaryKeyDown;
        // Both handlers run on every tab change, in the order they are subscribed here.
        tabs.SelectedIndexChanged += OnChartRepaint;
        tabs.SelectedIndexChanged += OnTabChanged;
        secondaryGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = Resources.Strings.BPb(), HeaderText = Resources.Strings.BPC(), Width = 40 });
        DataGridViewTextBoxColumn colTramoNum = new DataGridViewTextBoxColumn { Name = Resources.Strings.Bgr(), HeaderText = Resources.Strings.OW(), Width = 40, ReadOnly = true };
        secondaryGrid.Columns.Add(colTramoNum);
        secondaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.SO(), HeaderText = Resources.Strings.cV(), Width = 56, ReadOnly = true });
        secondaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPi(), HeaderText = Resources.Strings.BPJ(), Width = 74 });
        DataGridViewComboBoxColumn colTipo = new DataGridViewComboBoxColumn { Name = Resources.Strings.BPj(), HeaderText = Resources.Strings.eG(), Width = 100, FlatStyle = FlatStyle.Flat };
        // The type combo offers every ResponseParser.conditionValues entry, followed by one extra
        // resource entry at the end.
        foreach (string pipeType in ResponseParser.conditionValues)
            colTipo.Items.Add(pipeType);
        colTipo.Items.Add(Resources.Strings.BPK());
        secondaryGrid.Columns.Add(colTipo);

        // This column is set apart with a yellow background and bold cells. Its bold, coloured
        // header style only appears because EnableHeadersVisualStyles is turned off a few lines
        // below.
        DataGridViewTextBoxColumn colKmRamal = new DataGridViewTextBoxColumn {
            Name = Resources.Strings.Zc(),
            HeaderText = Resources.Strings.BPk(),
            Width = 104,
            DefaultCellStyle = new DataGridViewCellStyle {
                BackColor = Color.FromArgb(255, 243, 176),
                Font = new Font(Font, FontStyle.Bold)
            }
        };
        colKmRamal.HeaderCell.Style.Font = new Font(Font, FontStyle.Bold);
        colKmRamal.HeaderCell.Style.ForeColor = Color.FromArgb(150, 60, 0);
        secondaryGrid.Columns.Add(colKmRamal);

        secondaryGrid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = Resources.Strings.BPL(),
            HeaderText = Resources.Strings.BPl(),
            Width = 70,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.DimGray }
        });
        secondaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPf(), HeaderText = Resources.Strings.BPG(), Width = 110 });
        secondaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPM(), HeaderText = Resources.Strings.BPm(), Width = 80 });
        secondaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPN(), HeaderText = Resources.Strings.aVA(), Width = 130 });
        secondaryGrid.Columns.Add(new DataGridViewTextBoxColumn {
            Name = Resources.Strings.BPh(),
            HeaderText = Resources.Strings.BPn(),
            Width = 150,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(30, 80, 140) }
        });

        secondaryGrid.CellValueChanged += OnSecondaryCellValueChanged;
        // While header visual styles are enabled, DataGridView ignores custom header cell styles
        // such as colKmRamal's font and colour.
        secondaryGrid.EnableHeadersVisualStyles = false;
        // DisplayIndex changes only where a column is shown, not its position in Columns. Zc is
        // added at index 5 and BPL at index 6, but they appear third and fourth on screen. Code
        // that reads columns by index still sees the order in which they were added.
        secondaryGrid.Columns[Resources.Strings.Zc()]!.DisplayIndex = 2;
        secondaryGrid.Columns[Resources.Strings.BPL()]!.DisplayIndex = 3;
        secondaryGrid.CurrentCellDirtyStateChanged += OnSecondaryCurrentCellDirty;
        secondaryGrid.DataError += DelegateCache.Instance.SuppressDataErrorTwo;
        tertiaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.akK(), HeaderText = Resources.Strings.Mw(), Width = 170 });
        DataGridViewComboBoxColumn gradiosCombo = new DataGridViewComboBoxColumn {
            Name = Resources.Strings.SO(),
            HeaderText = Resources.Strings.cV(),
            Width = 100,
            FlatStyle = FlatStyle.Flat
        };
        // Cells of this column can only show values found in UnitCatalog.KnownUnits. Any other
        // value goes to the grid's DataError handler.
        gradiosCombo.Items.AddRange(UnitCatalog.KnownUnits);
        tertiaryGrid.Columns.Add(gradiosCombo);
        tertiaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPO(), HeaderText = Resources.Strings.gS(), Width = 90 });
        tertiaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPo(), HeaderText = Resources.Strings.Nr(), Width = 60 });
        tertiaryGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = Resources.Strings.BPP(), HeaderText = Resources.Strings.BPp(), Width = 64 });
        // No items are added to this combo column here. It shows only a drop-down button rather
        // than a full combo box.
        tertiaryGrid.Columns.Add(new DataGridViewComboBoxColumn { Name = Resources.Strings.BPQ(), HeaderText = Resources.Strings.BPq(), Width = 230, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton });
        tertiaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPR(), HeaderText = Resources.Strings.BPr(), Width = 170 });
        DataGridViewComboBoxColumn materialCombo = new DataGridViewComboBoxColumn {
            Name = Resources.Strings.yU(),
            HeaderText = Resources.Strings.BPS(),
            Width = 130,
            FlatStyle = FlatStyle.Flat
        };
        materialCombo.Items.AddRange(QueryHelpers.DisplayNames);
        tertiaryGrid.Columns.Add(materialCombo);
        tertiaryGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = Resources.Strings.BPs(), HeaderText = Resources.Strings.BPT(), Width = 60, ToolTipText = Resources.Strings.BPt() });
        tertiaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPU(), HeaderText = Resources.Strings.BPu(), Width = 230, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(30, 80, 140) } });
        tertiaryGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.Strings.BPV(), HeaderText = Resources.Strings.BPv(), Width = 160, ReadOnly = true, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(30, 80, 140) } });
        // Freezing the first column keeps it visible during horizontal scrolling. Since it is at
        // index 0, no other column is frozen with it.
        tertiaryGrid.Columns[Resources.Strings.akK()]!.Frozen = true;
        tertiaryGrid.CellValueChanged += OnTertiaryCellValueChanged;
        tertiaryGrid.CurrentCellDirtyStateChanged += OnTertiaryCurrentCellDirty;
        tertiaryGrid.DataError += DelegateCache.Instance.SuppressDataErrorThree;
    }
    /// <summary>
    /// Rebuilds modelCombo from the provider's default list. A model name outside that list, such
    /// as a custom one, is inserted at the top so it stays selectable. modelCombo.Text is then set
    /// to the option's model name, and the endpoint label is hidden when ResolveEndpoint returns no
    /// text.
    /// </summary>
    private void RefreshValueChoices(ProviderOption option) {
        modelCombo.Items.Clear();
        string [] choices=AssistantService.DefaultModelList(option.Provider);
        foreach(string choice in choices){
            modelCombo.Items.Add(choice);
        }
        if(!string.IsNullOrEmpty(option.ModelName)&&!choices.Contains(option.ModelName)){
            modelCombo.Items.Insert(0,option.ModelName);
        }
        modelCombo.Text=option.ModelName;
        descriptionLabel.Text=AssistantService.ResolveEndpoint(option.Provider);
        descriptionLabel.Visible=descriptionLabel.Text.Length>0;
    }
    private void UpdateStatusLabel() {
        // Returns without changes when nothing is selected or the selected item is not a
        // ProviderOption.
        if(!(providerCombo.SelectedItem is ProviderOption option)){
            return;
        }
        // A non-null Location is shown in red. Otherwise the label text is replaced but its colour
        // is left as it was.
        if(option.Location!=null){
            statusLabel.Text=option.Location;
            statusLabel.ForeColor=Color.FromArgb(170,40,30);
        }
        else{
            statusLabel.Text=Resources.Strings.q();
        }
    }
    /// <summary>
    /// Reads text from the clipboard or from a file picked in a dialog. Any exception, such as an
    /// unreadable file, shows its message in statusLabel2 and stops. Cancelling the dialog or an
    /// empty clipboard leaves text null, so nothing is loaded.
    /// </summary>
    private void ImportText(bool fromClipboard) {
        string? text=null;
        try{
            if(fromClipboard){
                text=Clipboard.ContainsText()?Clipboard.GetText():null;
            }
            else{
                using OpenFileDialog dialog=new OpenFileDialog{Filter=Resources.Strings.BPW()};
                if(dialog.ShowDialog(this)==DialogResult.OK){
                    text=System.IO.File.ReadAllText(dialog.FileName);
                }
            }
        }catch(Exception ex){
            statusLabel2.Text=ex.Message;
            return;
        }
        if(text==null){
            return;
        }
        LoadText(text);
    }
    /// <summary>
    /// Loads text into the form. If ParseModelResponse fails, the status shows the error after a
    /// prefix and nothing else changes. On success, a forecast parsed from the extracted JSON (with
    /// the true flag) replaces the plain parse.
    /// </summary>
    public void LoadText(string text) {
        ChartSettings? parsed=AssistantService.ParseModelResponse(text,out string error);
        if(parsed==null){
            statusLabel2.Text=Resources.Strings.BgO()+error;
            return;
        }
        string json=ResponseParser.ExtractJsonObject(text);
        ChartSettings? forecast=RequestSerializer.IsSuccessResponse(json)?ResponseParser.ParseForecast(json,out var _,true):null;
        ChartSettings settings=forecast??parsed;
        // ApplySnapshot is only called when Options is non-null. When it returns true, the grids
        // are not reloaded, current and includeFlag stay untouched, and only the file name may be
        // filled in.
        if((settings.Options is{}&&ApplySnapshot(settings.Options))){
            // The forecast's default name is copied only into a blank file name box, so a name the
            // user typed is kept.
            if(fileNameBox.Text.Trim().Length==0&&forecast is not null){
                fileNameBox.Text=forecast.DefaultName;
            }
            statusLabel2.Text=Resources.Strings.BPw();
            return;
        }
        // On the full-reload path, current is cleared and includeFlag is set before the definition
        // is displayed.
        current=null;
        includeFlag=true;
        ShowDefinition(settings,Resources.Strings.BPX());
        if(fileNameBox.Text.Trim().Length==0&&forecast is not null){
            fileNameBox.Text=forecast.DefaultName;
        }
    }
    /// <summary>
    /// suppressEvents stays true during the whole rebuild, so grid and combo change handlers fire
    /// while it is set. The finally block resets it even if a reload throws. The status text and
    /// RefreshMessages only run after the flag is cleared.
    /// </summary>
    public void ShowDefinition(ChartSettings settings,string status) {
        suppressEvents=true;
        try{
            SetDefinition(settings);
            headingLink.Text=string.IsNullOrWhiteSpace(settings.DefaultName)?Resources.Strings.q():Resources.Strings.BPx()+settings.DefaultName+Resources.Strings.BPY();
            descriptionTextBox.Text=settings.Source;
            // Array.IndexOf returns -1 for a code not in the list, and Math.Max turns that into 0.
            // For example, an unknown CurrencyCode selects the first category instead of throwing
            // on index -1.
            categoryCombo.SelectedIndex=Math.Max(0,Array.IndexOf(ResponseParser.localizedKeys,settings.CurrencyCode));
            unitComboBox.SelectedIndex=Math.Max(0,Array.IndexOf(ResponseParser.directionNames,settings.Description));
            // The ! assumes BuildColumns added this column as a combo column; without it, Items
            // would throw. The list is rebuilt as one leading resource entry followed by each
            // color name, in settings order.
            DataGridViewComboBoxColumn subBombeoSelector=(primaryGrid.Columns[Resources.Strings.BPd()] as DataGridViewComboBoxColumn)!;
            subBombeoSelector.Items.Clear();
            subBombeoSelector.Items.Add(Resources.Strings.q());
            foreach(HexColor color in settings.Colors){
                subBombeoSelector.Items.Add(color.Name);
            }
            ReloadObjects();
            ReloadLines();
            ReloadItems();
            // Grids become editable only after all three reloads have finished.
            primaryGrid.ReadOnly=false;
            secondaryGrid.ReadOnly=false;
            tertiaryGrid.ReadOnly=false;
        }finally{
            suppressEvents=false;
        }
        statusLabel2.Text=status;
        RefreshMessages();
    }
    /// <summary>
    /// Uses the format string from resources and the invariantCulture field, so the decimal
    /// separator does not depend on the user's locale.
    /// </summary>
    private static string FormatNumber(double value) {
        return value.ToString(Resources.Strings.Kq(), invariantCulture);
    }
    /// <summary>
    /// A null array gives a resource string. Otherwise each value is formatted and joined with the
    /// KG separator.
    /// </summary>
    private static string FormatNumbers(double[] values) {
        return values==null?Resources.Strings.q():string.Join(Resources.Strings.KG(),values.Select(FormatNumber));
    }
    /// <summary>
    /// Splits on ';', dropping empty pieces, and parses each piece with invariant culture. It
    /// returns null unless exactly count numbers parse. For example, with count 3, "1.5;2;;3" gives
    /// [1.5, 2, 3], while "1,5;2;3" returns null because Float style does not allow a comma. Null
    /// text is replaced by a resource string before splitting.
    /// </summary>
    private static double[]? ParseNumbers(string text,int count) {
        List<double?> numbers=(text??Resources.Strings.q()).Split(new[] { ';' },StringSplitOptions.RemoveEmptyEntries).Select(part=>double.TryParse(part,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double number)?(double?)number:null).ToList();
        if(numbers.Count!=count||numbers.Any(number=>number==null)){
            return null;
        }
        return numbers.Select(x=>x!.Value).ToArray();
    }
    /// <summary>
    /// Builds a summary from each Values entry written as key:number. Radius is added only when
    /// positive. Each theme comparison is a separate if, so a theme matching none of them adds no
    /// extra parts. The suffix reports the Outer sample count, a fixed text when Outer has no
    /// samples, or a resource string when Outer is null. A segment count is added when Segments
    /// exist. The parts are joined with the KG separator, and the suffix is appended without a
    /// separator.
    /// </summary>
    private static string DescribeSummary(SectorConfig config) {
        System.Collections.Generic.List<string> parts=config.Values.Select(group=>group.Key+":"+FormatNumber(group.Value)).ToList();
        if(config.Radius>0){
            parts.Add(Resources.Strings.BPy()+FormatNumber(config.Radius));
        }
        if(config.Theme==Resources.Strings.Bns()){
            parts.Add(Resources.Strings.BPZ()+FormatNumber(config.SweepAngle));
            parts.Add(Resources.Strings.BPz()+FormatNumber(config.Spacing));
        }
        if(config.Theme==Resources.Strings.BnT()){
            parts.Add(Resources.Strings.BpA()+FormatNumber(config.Spacing));
        }
        if(config.Theme==Resources.Strings.BnM()){
            parts.Add(Resources.Strings.Bpa()+FormatNumber(config.Ratio));
            parts.Add(Resources.Strings.BpB()+FormatNumber(config.FullCircle));
        }
        if(config.Theme==Resources.Strings.Bpb()){
            parts.Add(Resources.Strings.BpC()+FormatNumber(config.StartAngle));
        }
        string suffix=((config.Outer?.Samples)is not null)?(Resources.Strings.BpD()+config.Outer!.Samples!.Count+Resources.Strings.Bpd()):((config.Outer)is not null)?Resources.Strings.Bpc():Resources.Strings.q();
        if(config.Segments is not null){
            suffix+=Resources.Strings.BpE()+config.Segments!.Count+Resources.Strings.Bpd();
        }
        return string.Join(Resources.Strings.KG(),parts)+suffix;
    }
}
