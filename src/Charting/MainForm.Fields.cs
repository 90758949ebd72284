using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Catalog;
using Geometry;
using Strings = Resources.Strings;

namespace Charting;

/// <summary>
/// The family generator and editor: the left column picks and sizes a component type and talks to
/// the assistant; the right side holds the definition grids, the 3D preview and the messages.
/// </summary>
internal sealed partial class MainForm : Form
{
    // Definition grids, tabs and preview.
    private readonly DataGridView primaryGrid = new DataGridView();
    private readonly DataGridView secondaryGrid = new DataGridView();
    private readonly DataGridView tertiaryGrid = new DataGridView();
    private readonly DataGridView dataGrid = new DataGridView();
    private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
    private TabPage basicTab, issuesTab, detailTab, fourthTab, fifthTab;
    private SplitContainer mainSplit;
    private readonly DoubleBufferedPanel chartPanel = new DoubleBufferedPanel { BackColor = Color.White };
    private readonly ListBox layersListBox = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
    private readonly CheckBox showHiddenBox = new CheckBox { Text = "Ø", AutoSize = true };
    private readonly Panel hintPanel = new Panel { AutoSize = true, Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(255, 240, 230), Padding = new Padding(4) };
    private readonly Label hintLabel = new Label { AutoSize = true, ForeColor = Color.FromArgb(150, 20, 10) };

    // Header and footer of the definition.
    private readonly TextBox fileNameBox = new TextBox { Width = 260 };
    private readonly LinkLabel headingLink = new LinkLabel { AutoSize = true, Margin = new Padding(4, 6, 12, 0) };
    private readonly TextBox descriptionTextBox = new TextBox { Width = 220 };
    private readonly ComboBox categoryCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly ComboBox unitComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly CheckBox autoCheckBox = new CheckBox { Text = "Carregar no projeto", AutoSize = true, Checked = true, Margin = new Padding(3, 8, 8, 0) };
    private readonly CheckBox includeDetailsBox = new CheckBox { Text = "Abrir a família", AutoSize = true, Margin = new Padding(3, 8, 8, 0) };
    private readonly Button actionButton = new Button { Text = "Criar família", AutoSize = true, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    private readonly LinkLabel helpLink = new LinkLabel { AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(8, 6, 0, 0) };

    // Component choice and sizing (placed by BuildOptions).
    private readonly Panel contentPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly ComboBox kindCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    private readonly ComboBox categoryBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    private readonly ComboBox formatCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    private readonly FlowLayoutPanel buttonRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
    private readonly ComboBox scopeCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly Button refreshButton = new Button { Text = "…", AutoSize = true };
    private readonly Label hintLabel2 = new Label { Text = "DN", AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
    private readonly TextBox amountBox = new TextBox { Width = 70 };
    private readonly Label extraLabel = new Label { AutoSize = true, Margin = new Padding(8, 6, 4, 0) };
    private readonly TextBox extraBox = new TextBox { Width = 70 };
    private readonly Label extraCaption = new Label { AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
    private readonly ComboBox categoryBox2 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly ComboBox levelBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly FlowLayoutPanel optionsPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
    private readonly NumericUpDown countBox = new NumericUpDown { Minimum = 1, Maximum = 6, Value = 1, Width = 50 };
    private readonly Dictionary<string, CheckBox> checkBoxesByKey = new Dictionary<string, CheckBox>();
    private readonly FlowLayoutPanel detailsPanel = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
    private readonly Label folderLabel = new Label { AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
    private readonly ComboBox detailCombo = new ComboBox { Width = 100 };
    private readonly Label noteCaption = new Label { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.DimGray };
    private readonly Label errorLabel = new Label { AutoSize = true, MaximumSize = new Size(340, 0) };

    // Assistant: provider, lookup and generation, progress.
    private readonly ComboBox providerCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly ComboBox modelCombo = new ComboBox { Width = 170 };
    private readonly Label descriptionLabel = new Label { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.DimGray };
    private readonly Label statusLabel = new Label { AutoSize = true, MaximumSize = new Size(340, 0) };
    private readonly TextBox logBox = new TextBox { Width = 330, Height = 48, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button runButton = new Button { Text = Strings.Bor(), AutoSize = true };
    private readonly Label countLabel = new Label { AutoSize = true, MaximumSize = new Size(340, 0) };
    private readonly ProgressBar progressBar = new ProgressBar { Width = 330, Height = 14, Visible = false };
    private readonly Label progressLabel = new Label { AutoSize = true, MaximumSize = new Size(340, 0), Visible = false };
    private readonly Label statusLabel2 = new Label { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.FromArgb(30, 80, 140) };
    private readonly ToolTip toolTip = new ToolTip();
    private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer { Interval = 400 };
    private readonly System.Windows.Forms.Timer loadTimer = new System.Windows.Forms.Timer { Interval = 1000 };

    // Editing state.
    private ChartSettings definition;
    private EvaluationContext current;
    private Model analysis;
    private List<Shape> analysisRows;
    private ComponentList model = new ComponentList();
    private IsometricPainter.Vista viewState = IsometricPainter.Vista.Isometrica;
    private double spinAngle;
    private int dragX = -1;
    private bool editPending, suppressEvents, isRefreshing, isUpdating, isAdvanced, hasChanges, includeFlag, categoryLocked;
    private readonly bool allowDetails;
    private string lastFilter;
    private readonly HashSet<string> changedKeys = new HashSet<string>();
    private readonly Dictionary<string, string> nameLookup = new Dictionary<string, string>();
    private readonly List<ComponentType> categoryItems = new List<ComponentType>();
    private readonly List<string> formatKeys = new List<string>();
    private List<UnitCatalog> cachedItems;
    private List<ChartSettings> loadedItems;
    private string lastQuery;
    private ReportOptions reportOptions;
    private CancellationTokenSource loadCancel, saveCancel;

    // Progress banner of the running assistant call.
    private double? expectedSeconds;
    private int estimateCount, completedCount, activeIndex;
    private string defaultText, activeKey;
    private Stopwatch elapsedWatch;

    /// <summary>
    /// allowDetails tells whether the accepted family may be loaded into an open project. A
    /// layer or a family name pre-selects and sizes a component once the form has loaded.
    /// </summary>
    public MainForm(bool allowDetails = true, Layer layer = null, string name = null)
    {
        // The flag is kept in a readonly field, so it cannot change for the life of the form.
        this.allowDetails = allowDetails;
        this.Font = new Font(Strings.cT(), 9f);
        // Sizes in this constructor are written for 96 DPI and scaled from there. At 144 DPI, for
        // example, the 1420-pixel width becomes 2130.
        base.AutoScaleMode = AutoScaleMode.Dpi;
        base.AutoScaleDimensions = new SizeF(96f, 96f);
        this.Text = "Gerador de famílias";
        base.StartPosition = FormStartPosition.CenterParent;
        base.ShowInTaskbar = false;
        base.MinimizeBox = false;
        base.ClientSize = new Size(1420, 860);
        this.MinimumSize = new Size(1000, 600);
        this.BackColor = backgroundColor;

        // The four grids share this setup. Turning off AllowUserToAddRows removes the blank
        // new-row line, so rows only come from code.
        foreach (DataGridView grid in new[] { primaryGrid, secondaryGrid, tertiaryGrid, dataGrid })
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = Color.White;
        }
        // ShowDefinition makes the definition grids editable once something is loaded.
        primaryGrid.ReadOnly = secondaryGrid.ReadOnly = tertiaryGrid.ReadOnly = true;
        categoryCombo.Items.AddRange(ResponseParser.localizedValues);
        unitComboBox.Items.AddRange(ResponseParser.directionNames);
        // Without allowDetails the load-into-project box keeps its default checked state but
        // cannot be changed.
        autoCheckBox.Enabled = allowDetails;

        // The handler object holds this form and its own top-down panel. That panel is the first
        // thing in the left column.
        var handlers = new ActionHandlers { owner = this, panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) } };
        var column = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
        column.Controls.Add(handlers.panel);

        // Assistant: the provider and model, then one text box for the lookup (Bor) and for the
        // generation (button or Enter).
        var generateButton = new Button { Text = "Gerar com IA", AutoSize = true };
        generateButton.Click += handlers.OnSaveRequested;
        logBox.KeyDown += handlers.OnEnterKey;
        // The lambda is async void. An exception thrown by RunSearchAsync surfaces on the UI
        // thread rather than being lost.
        runButton.Click += async (sender, e) => await RunSearchAsync();
        List<ProviderOption> options = ProviderOption.LoadOptions();
        providerCombo.Items.AddRange(options.ToArray());
        // The handler is attached before the preselection below, so it also runs for the initial
        // provider.
        providerCombo.SelectedIndexChanged += OnProviderChanged;
        // The first configured provider is preselected; with none, the first entry.
        providerCombo.SelectedItem = options.FirstOrDefault(DelegateCache.Instance.IsUnassigned) ?? options.FirstOrDefault();
        this.Activated += OnFormActivated;
        var providerRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        providerRow.Controls.AddRange(new Control[] { providerCombo, modelCombo });
        var queryRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        queryRow.Controls.AddRange(new Control[] { generateButton, runButton });
        // The left column stacks these top to bottom in the order given.
        column.Controls.AddRange(new Control[] { providerRow, descriptionLabel, statusLabel, logBox, queryRow, countLabel });

        // Definition JSON in and out.
        var pasteButton = new Button { Text = "Colar JSON", AutoSize = true };
        pasteButton.Click += handlers.OnShowActive;
        var openButton = new Button { Text = "Abrir JSON…", AutoSize = true };
        openButton.Click += handlers.OnShowInactive;
        var copyButton = new Button { Text = "Copiar JSON", AutoSize = true };
        copyButton.Click += handlers.OnCopyClick;
        var jsonRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        jsonRow.Controls.AddRange(new Control[] { pasteButton, openButton, copyButton });
        column.Controls.AddRange(new Control[] { jsonRow, progressBar, progressLabel, statusLabel2 });
        contentPanel.Controls.Add(column);

        // Fixing Panel1 keeps the left column at its width while the window resizes.
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, BackColor = backgroundColor };
        split.Panel1.Controls.Add(contentPanel);
        // BuildLayout runs during construction and wires every right-side control before the form
        // is shown.
        split.Panel2.Controls.Add(this.BuildLayout());
        this.Controls.Add(split);

        // Windows Forms timers tick on the UI thread, so their handlers may touch controls
        // directly.
        refreshTimer.Tick += OnReloadTick;
        loadTimer.Tick += OnProgressTick;
        this.FormClosing += OnFormClosing;
        // The options are built when the form loads, and the given layer or name is applied
        // right after them.
        this.Load += handlers.OnPanelQuery;
        if (layer != null || name != null)
            this.Load += (sender, e) => ApplySavedState(layer, name);
        // The splitter is placed on Shown, when the form has its final on-screen size.
        this.Shown += new SplitterLayouter { splitter = split, owner = this }.ApplySplitterLayout;
        // Sets the button state for a form with nothing loaded yet.
        UpdateButtons();
    }

    private ChartSettings CurrentSettings() => definition;

    private void SetDefinition(ChartSettings settings) => definition = settings;

    /// <summary>The choices of the footer check boxes when the definition was accepted; null before.</summary>
    public ReportOptions GetReportOptions() => reportOptions;

    private void ApplyReportOptions(ReportOptions options) => reportOptions = options;

    /// <summary>A field caption; required fields are bold.</summary>
    private Label CreateCaption(string text, bool required) => new Label
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(0, 6, 4, 0),
        Font = required ? new Font(this.Font, FontStyle.Bold) : this.Font
    };

    /// <summary>
    /// Asks the selected provider for a component type and its sizes from the prompt in logBox,
    /// then selects and sizes that type. Called again while it runs, it cancels the call.
    /// </summary>
    private async Task RunSaveAsync()
    {
        // A non-null saveCancel means a call is in flight. A second click cancels that call and
        // returns. Any exception from Cancel is dropped, so the click itself never fails.
        if (saveCancel != null) { try { saveCancel.Cancel(); } catch { } return; }
        string prompt = logBox.Text.Trim();
        // Prompts shorter than two characters after trimming, including blank ones, show a message
        // and make no call.
        if (prompt.Length < 2) { countLabel.Text = Strings.cNV(); return; }
        ProviderOption option = providerCombo.SelectedItem as ProviderOption;
        // An unconfigured provider shows its setup hint instead of calling out.
        if (option == null || option.Location != null) { countLabel.Text = option?.Location ?? Strings.q(); return; }
        string modelName = modelCombo.Text.Trim();
        // The provider and model are saved before the call, so the choice is kept even if the call
        // fails or is cancelled.
        ProviderOption.SaveChoice(option.Provider, modelName);
        SetTitle(prompt);
        var session = new SessionState { Primary = prompt };
        saveCancel = new CancellationTokenSource();
        // The token is taken now because saveCancel is cleared when the call ends, while the
        // worker still holds this token.
        CancellationToken token = saveCancel.Token;
        StartRun(option.Provider, modelName, Strings.BNg());
        FamilyRecord record;
        try
        {
            // The request runs on a pool thread so the window keeps painting and the same button
            // can cancel it.
            record = await Task.Run(() => AssistantService.RunAssistantRequest(session, option.Provider, modelName, option.ApiKey, option.BaseUrl, token));
        }
        finally
        {
            // Clearing the source in finally, even on failure or cancellation, means the next
            // click starts a new call instead of cancelling. An exception still leaves this method
            // after the cleanup, and nothing below runs.
            saveCancel = null;
            StopRun();
        }
        // A failure while writing the call log is dropped, so it never blocks the reply from being
        // applied.
        try { AssistantService.AppendCallLog(option.Provider, modelName, Strings.BNg(), record.Weight, record.Notes == null); } catch { }
        // The form may have closed during the await. Returning here avoids touching disposed
        // controls.
        if (IsDisposed) return;
        // A reply without a valid code only reports the notes, or a default text, and leaves the
        // current definition as it was.
        if (!record.HasValidCode())
        {
            statusLabel2.Text = Strings.BRG() + (record.Notes ?? Strings.BRf());
            return;
        }
        // The components the reply listed become the parameters of the new evaluation.
        current = null;
        // An empty component list is stored as null rather than as an empty list.
        cachedItems = record.Components.Count > 0 ? record.Components : null;
        ApplyRecord(record.LookupKey, record.MinDiameter, record.Description, record.Unit, false, record.Category, record.MaxDiameter);
        // The prompt is cleared only after a reply has been applied, so a failed prompt stays in
        // the box for another try.
        logBox.Clear();
    }
}
