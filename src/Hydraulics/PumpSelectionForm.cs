/*
 * Collects reservoir and pump settings, runs PumpSimulator on them, and shows the simulated volume
 * as a chart, a findings list, four metric cards, a summary table and an hourly table. LerEntradas
 * reads text boxes, combo boxes, check boxes and a 24-row profile grid into a PumpSettings.
 * TryCalculate validates that object, stores Input and Result, saves the fields to a settings
 * file, refreshes the right-hand panel, and builds a ValueSetBuilder document and a plain-text
 * report. On construction the fields are restored from that settings file; FillInputs can
 * overwrite them. Both loaders set _carregando so the visibility update runs once, at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Calculator;
using ALVARIX.Norralin;
using Strings = Resources.Strings;

#nullable enable

namespace Hydraulics;

/// <summary>
/// Modal WinForms dialog. Its public properties have private setters and change only through
/// TryCalculate and OnAceitar, so they always describe the last calculation that succeeded.
/// </summary>
internal sealed class PumpSelectionForm : Form
{
    /// <summary>
    /// Optional analysis. It is the fallback source of the suggested flow, fills the status card
    /// footer and gives the project title for exported reports. Null is allowed on every path that
    /// reads it.
    /// </summary>
    private readonly HydraulicAnalysis? _analise;
    /// <summary>
    /// Explicit suggested flow. ObterVazaoSugerida prefers it over _analise.FlowPerHour, and it
    /// also selects a different prefix for the link text.
    /// </summary>
    private readonly double? _vazaoSugerida;
    /// <summary>
    /// Picks the footer button. When true, an accept button is added; when false, an export button
    /// is added instead. The two never appear together.
    /// </summary>
    private readonly bool _permiteExportar;
    /// <summary>
    /// True while CarregarValores or FillInputs assign combo indices and check states. Those
    /// setters raise the change events, and this flag makes AtualizarVisibilidade return early
    /// until the single call made after loading.
    /// </summary>
    private bool _carregando;

    private ComboBox cmbModoArea = null!, cmbFonte = null!, cmbRegime = null!, cmbVazaoMetodo = null!,
                     cmbRegimeAl = null!, cmbHorizonte = null!;
    private TextBox txtArea = null!, txtVolume = null!, txtNivelMax = null!, txtNivelInicial = null!, txtNivelMin = null!,
                    txtHisterese = null!, txtVazao = null!, txtHorario = null!, txtLiga = null!, txtDesliga = null!,
                    txtVazaoFixa = null!, txtVazaoAl = null!, txtHorarioAl = null!, txtLigaAl = null!, txtDesligaAl = null!,
                    txtPasso = null!, txtPartidas = null!;
    private CheckBox chkAl = null!, chkPerfilAl = null!;
    /// <summary>
    /// Label, control and unit label returned by AddField. They are kept together so
    /// UiHelpers.SetRowVisible can show or hide a whole input row at once.
    /// </summary>
    private (Label lb, Control ctl, Label un) dArea, dVolume, dRegime, dVazao, dHorario, dLiga, dDesliga,
        dVazaoMetodo, dVazaoFixa, dVazaoAl, dRegimeAl, dHorarioAl, dLigaAl, dDesligaAl;
    private Label lblPerfil = null!, lblPerfilNota = null!;
    private LinkLabel linkVaz = null!;
    private DataGridView gradePerfil = null!;
    private StatusCard status = null!;
    private TableLayoutPanel tabelaMetricas = null!, tabelaDireita = null!;
    private Panel painelAchados = null!;
    /// <summary>
    /// Null until the first successful calculation. AjustarAlturas measures it to size the findings
    /// row and uses a small fixed height while it is null.
    /// </summary>
    private MainForm.FindingsListPanel? listaAchados;
    private MainForm.TabPanel abas = null!;
    private ChartControl grafico = null!;
    private MainForm.SectionStackPanel pilhaResumo = null!, pilhaHoras = null!;
    private Label lblStatus = null!;

    /// <summary>
    /// Last settings that passed LerEntradas validation. It is assigned before Result so that
    /// AtualizarResultados and the builders can read both.
    /// </summary>
    public PumpSettings? Input { get; private set; }

    public SimulationResult? Result { get; private set; }

    /// <summary>
    /// Report document built by MontarDocumento from Input and Result. ExportarRelatorio passes it
    /// to ReportWriter as the only section.
    /// </summary>
    public ValueSetBuilder? Document { get; private set; }

    public string? ReportText { get; private set; }

    /// <summary>
    /// Set only in OnAceitar, and only after TryCalculate succeeded, just before the dialog closes
    /// with DialogResult.OK.
    /// </summary>
    public bool Accepted { get; private set; }

    private static string SettingsPath => PipeSettings.GetDataFilePath(Strings.fN());

    /// <summary>
    /// Keys of the persisted text fields. Index k pairs with index k of CamposTexto, and both
    /// arrays hold 17 entries, so reordering either one makes CarregarValores and SalvarValores
    /// swap fields. Keys that start with Strings.hO() are stored as raw text; all others are stored
    /// as parsed numbers.
    /// </summary>
    private static readonly string[] ChavesTexto =
    {
        Strings.hu(), Strings.hV(), Strings.hv(), Strings.FD(), Strings.hW(), Strings.hw(), Strings.hX(), Strings.hx(),
        Strings.hY(), Strings.hy(), Strings.hZ(), Strings.hz(), Strings.IA(), Strings.Ia(), Strings.IB(), Strings.Ib(), Strings.IC(),
    };

    /// <summary>
    /// Builds every control first and loads the saved values last, because CarregarValores writes
    /// into the controls and grid rows created by the panel builders.
    /// </summary>
    public PumpSelectionForm(HydraulicAnalysis? analise, double? vazaoSugerida = null, bool permiteExportar = true)
    {
        _analise = analise;
        _vazaoSugerida = vazaoSugerida;
        _permiteExportar = permiteExportar;
        // Layout is suspended while the three panels are added, so the table is arranged once at
        // ResumeLayout instead of after each addition.
        SuspendLayout();
        // DPI scaling is based on 96 dpi. AjustarAlturas uses the same base to scale its absolute
        // row heights.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font(Strings.cT(), 9f);
        Text = Strings.fn();
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        BackColor = MainForm.BackgroundColor;
        ClientSize = new Size(1240, 760);
        MinimumSize = new Size(1040, 680);

        // Two columns: a fixed 410-pixel parameter column and a right column that takes the rest.
        // Two rows: content that fills the height, and a 54-pixel footer.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(16, 12, 16, 10),
            BackColor = MainForm.BackgroundColor,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 410f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
        Controls.Add(layout);

        layout.Controls.Add(CriarPainelParametros(), 0, 0);
        layout.Controls.Add(CriarPainelDireito(), 1, 0);
        // The footer is placed in column 0 and then spans both columns, so its buttons align to
        // the right edge of the whole form.
        Control rodape = CriarPainelRodape();
        layout.Controls.Add(rodape, 0, 1);
        layout.SetColumnSpan(rodape, 2);

        ResumeLayout(true);
        // Runs after ResumeLayout. Its combo and check-box assignments then trigger one
        // AtualizarVisibilidade on laid-out controls.
        CarregarValores();
    }

    // ════════════════════════════════════════════════════════════════ PAINEL ESQUERDO
    private Control CriarPainelParametros()
    {
        // The border-colored outer panel with a padding of 1 leaves a one-pixel frame around the
        // scrolling form panel inside it.
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = MainForm.BorderColor, Padding = new Padding(1), Margin = new Padding(0, 0, 12, 0) };
        var scroll = new UiHelpers.FormPanel { Dock = DockStyle.Fill };
        panel.Controls.Add(scroll);

        scroll.AddCaption(Strings.fO());
        // Index 0 means the area is entered directly. Index 1 means a volume is entered, and
        // LerEntradas divides it by the maximum level to get AreaFactor.
        cmbModoArea = UiHelpers.CreateComboBox(new[] { Strings.fo(), Strings.fP() });
        scroll.AddField(Strings.fp(), cmbModoArea, Strings.q());
        // The area and volume rows keep their tuples because AtualizarVisibilidade shows exactly
        // one of them, depending on cmbModoArea.
        txtArea = UiHelpers.CreateTextBox(Strings.q()); dArea = scroll.AddField(Strings.fQ(), txtArea, Strings.fq());
        txtVolume = UiHelpers.CreateTextBox(Strings.q()); dVolume = scroll.AddField(Strings.fR(), txtVolume, Strings.fr());
        txtNivelMax = UiHelpers.CreateTextBox(Strings.q()); scroll.AddField(Strings.fS(), txtNivelMax, Strings.Df());
        txtNivelInicial = UiHelpers.CreateTextBox(Strings.q()); scroll.AddField(Strings.fs(), txtNivelInicial, Strings.Df());
        txtNivelMin = UiHelpers.CreateTextBox(Strings.q()); scroll.AddField(Strings.fT(), txtNivelMin, Strings.Df());
        // Unlike the other numeric boxes, this one is created with Strings.ft() as its argument.
        txtHisterese = UiHelpers.CreateTextBox(Strings.ft());
        (Label lb, Control ctl, Label un) linhaHisterese = scroll.AddField(Strings.fU(), txtHisterese, Strings.fu());
        // One ToolTip instance carries the same text on the label, the box and the unit label, so
        // hovering anywhere on the row shows it.
        var dica = new ToolTip();
        dica.SetToolTip(linhaHisterese.lb, Strings.fV());
        dica.SetToolTip(txtHisterese, Strings.fV());
        dica.SetToolTip(linhaHisterese.un, Strings.fV());
        scroll.AddNote(Strings.fv());

        scroll.AddLabeledValue(Strings.cy(), Strings.fW());
        // Index 0 enables the primary pump (PrimaryEnabled). Index 1 switches the row set to an
        // inflow given by a fixed rate or an hourly profile.
        cmbFonte = UiHelpers.CreateComboBox(new[] { Strings.cy(), Strings.fw() });
        scroll.AddField(Strings.fX(), cmbFonte, Strings.q());
        txtVazao = UiHelpers.CreateTextBox(Strings.q()); dVazao = scroll.AddField(Strings.fx(), txtVazao, Strings.Dg());
        // Hidden unless the suggested flow is positive. OnUsarVazaoSugerida copies that flow into
        // txtVazao when the link is clicked.
        linkVaz = new LinkLabel { AutoSize = true, Margin = new Padding(0, 0, 0, 4), LinkColor = MainForm.PrimaryHoverColor, UseMnemonic = false };
        scroll.AddRow(linkVaz);
        // The index is cast straight to RegimeBomba in LerEntradas and cast back in FillInputs, so
        // the item order must match the enum's numeric values. Index 1 reveals the schedule box,
        // and index 2 reveals the on and off level boxes.
        cmbRegime = UiHelpers.CreateComboBox(new[] { Strings.fY(), Strings.fy(), Strings.fZ() });
        dRegime = scroll.AddField(Strings.fz(), cmbRegime, Strings.q());
        // Plain TextBox, not a numeric one: the schedule is stored as text in PrimarySchedule and
        // is never parsed here.
        txtHorario = new TextBox { BorderStyle = BorderStyle.FixedSingle };
        dHorario = scroll.AddField(Strings.GA(), txtHorario, Strings.q());
        txtLiga = UiHelpers.CreateTextBox(Strings.q()); dLiga = scroll.AddField(Strings.Ga(), txtLiga, Strings.Df());
        txtDesliga = UiHelpers.CreateTextBox(Strings.q()); dDesliga = scroll.AddField(Strings.GB(), txtDesliga, Strings.Df());
        // Index 0 uses the fixed rate box. Index 1 uses column 1 of the hourly profile grid. The
        // row is shown only when the pump source is not selected.
        cmbVazaoMetodo = UiHelpers.CreateComboBox(new[] { Strings.Gb(), Strings.GC() });
        dVazaoMetodo = scroll.AddField(Strings.fw(), cmbVazaoMetodo, Strings.q());
        txtVazaoFixa = UiHelpers.CreateTextBox(Strings.q()); dVazaoFixa = scroll.AddField(Strings.Gc(), txtVazaoFixa, Strings.Dg());

        scroll.AddLabeledValue(Strings.cZ(), Strings.GD());
        // Checked by default. CarregarValores then replaces this with the saved value, which
        // itself defaults to true.
        chkAl = new CheckBox { Text = Strings.Gd(), AutoSize = true, Checked = true };
        scroll.AddRow(chkAl);
        txtVazaoAl = UiHelpers.CreateTextBox(Strings.q()); dVazaoAl = scroll.AddField(Strings.GE(), txtVazaoAl, Strings.Dg());
        cmbRegimeAl = UiHelpers.CreateComboBox(new[] { Strings.fY(), Strings.fy(), Strings.fZ() });
        dRegimeAl = scroll.AddField(Strings.fz(), cmbRegimeAl, Strings.q());
        txtHorarioAl = new TextBox { BorderStyle = BorderStyle.FixedSingle };
        dHorarioAl = scroll.AddField(Strings.Ge(), txtHorarioAl, Strings.q());
        txtLigaAl = UiHelpers.CreateTextBox(Strings.q()); dLigaAl = scroll.AddField(Strings.GF(), txtLigaAl, Strings.Df());
        txtDesligaAl = UiHelpers.CreateTextBox(Strings.q()); dDesligaAl = scroll.AddField(Strings.Gf(), txtDesligaAl, Strings.Df());
        chkPerfilAl = new CheckBox { Text = Strings.GG(), AutoSize = true };
        scroll.AddRow(chkPerfilAl);

        lblPerfil = scroll.AddCaption(Strings.Gg());
        // Column 0 holds the read-only hour label. Columns 1 and 2 hold the primary and secondary
        // hourly rates, read by GetCellNumber with those column indices.
        gradePerfil = UiHelpers.CreateGrid(new[] { Strings.GH(), Strings.Gh(), Strings.GI() });
        gradePerfil.Columns[0].ReadOnly = true;
        gradePerfil.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        gradePerfil.Columns[0].DefaultCellStyle.BackColor = MainForm.BackgroundColor;
        // Exactly 24 rows, one per hour of a day. LerEntradas, CarregarValores, SalvarValores and
        // FillInputs all loop h from 0 to 23 over them. Row h is labelled from h to h+1, so row 23
        // runs from 23 to 24.
        gradePerfil.Rows.Add(24);
        for (int h = 0; h < 24; h++)
        {
            gradePerfil.Rows[h].Cells[0].Value = h.ToString(Strings.Fq()) + Strings.eu() + (h + 1).ToString(Strings.Fq()) + Strings.Gi();
        }
        // Fixed height of 558 pixels for the grid inside the scrolling panel.
        scroll.AddControl(gradePerfil, 558);
        lblPerfilNota = scroll.AddNote(Strings.GJ());

        scroll.AddCaption(Strings.Gj());
        // Index 1 gives a 168-hour horizon and index 0 gives 24 hours (see LerEntradas).
        cmbHorizonte = UiHelpers.CreateComboBox(new[] { Strings.GK(), Strings.Gk() });
        scroll.AddField(Strings.GL(), cmbHorizonte, Strings.q());
        txtPasso = UiHelpers.CreateTextBox(Strings.Ff()); scroll.AddField(Strings.Gl(), txtPasso, Strings.GM());
        txtPartidas = UiHelpers.CreateTextBox(Strings.Gm()); scroll.AddField(Strings.GN(), txtPartidas, Strings.Gn());
        scroll.AddNote(Strings.GO());

        // One handler serves every selector. Text boxes are not wired, because typing never
        // changes which rows are visible.
        EventHandler atualizar = OnSelecaoAlterada;
        cmbModoArea.SelectedIndexChanged += atualizar;
        cmbFonte.SelectedIndexChanged += atualizar;
        cmbRegime.SelectedIndexChanged += atualizar;
        cmbVazaoMetodo.SelectedIndexChanged += atualizar;
        cmbRegimeAl.SelectedIndexChanged += atualizar;
        chkAl.CheckedChanged += atualizar;
        chkPerfilAl.CheckedChanged += atualizar;
        linkVaz.Click += OnUsarVazaoSugerida;
        return panel;
    }

    /// <summary>
    /// Precedence: the explicit suggested flow, then _analise.FlowPerHour, then 0. For example,
    /// with no explicit value and an analysis flow of 12.5, it returns 12.5. A result of 0 hides
    /// the link and skips prefilling.
    /// </summary>
    private double ObterVazaoSugerida()
    {
        if (_vazaoSugerida.HasValue) return _vazaoSugerida.Value;
        return _analise == null ? 0d : _analise.FlowPerHour;
    }

    /// <summary>
    /// Recomputes which rows are shown from the current selections. It is skipped while _carregando
    /// is set, so the loaders can change several selectors without repeated relayouts.
    /// </summary>
    private void AtualizarVisibilidade()
    {
        if (_carregando) return;
        bool porVolume = cmbModoArea.SelectedIndex == 1;
        bool bomba = cmbFonte.SelectedIndex == 0;
        bool secundaria = chkAl.Checked;
        UiHelpers.SetRowVisible(dArea, !porVolume);
        UiHelpers.SetRowVisible(dVolume, porVolume);
        UiHelpers.SetRowVisible(dVazao, bomba);
        UiHelpers.SetRowVisible(dRegime, bomba);
        // The schedule row needs both the pump source and regime index 1. The level rows need the
        // pump source and regime index 2.
        UiHelpers.SetRowVisible(dHorario, bomba && cmbRegime.SelectedIndex == 1);
        UiHelpers.SetRowVisible(dLiga, bomba && cmbRegime.SelectedIndex == 2);
        UiHelpers.SetRowVisible(dDesliga, bomba && cmbRegime.SelectedIndex == 2);
        linkVaz.Visible = bomba && ObterVazaoSugerida() > 0d;
        // Prefix by source: Strings.Gp() with the explicit flow, Strings.Go() with the analysis
        // flow. With neither, the text is Strings.q(), but the link is hidden anyway because the
        // suggested flow is 0.
        linkVaz.Text = _vazaoSugerida.HasValue
            ? Strings.Gp() + UiHelpers.FormatNumber(_vazaoSugerida.Value, 2) + Strings.GP()
            : _analise != null
                ? Strings.Go() + UiHelpers.FormatNumber(_analise.FlowPerHour, 2) + Strings.GP()
                : Strings.q();
        UiHelpers.SetRowVisible(dVazaoMetodo, !bomba);
        UiHelpers.SetRowVisible(dVazaoFixa, !bomba && cmbVazaoMetodo.SelectedIndex == 0);
        UiHelpers.SetRowVisible(dVazaoAl, secundaria);
        UiHelpers.SetRowVisible(dRegimeAl, secundaria);
        UiHelpers.SetRowVisible(dHorarioAl, secundaria && cmbRegimeAl.SelectedIndex == 1);
        UiHelpers.SetRowVisible(dLigaAl, secundaria && cmbRegimeAl.SelectedIndex == 2);
        UiHelpers.SetRowVisible(dDesligaAl, secundaria && cmbRegimeAl.SelectedIndex == 2);
        // Column 1 is shown only for a profile-driven primary inflow, column 2 only when the
        // secondary profile is checked, and the grid when either applies. For example, pump source
        // plus the secondary profile shows the grid with column 2 only.
        bool perfilPrincipal = !bomba && cmbVazaoMetodo.SelectedIndex == 1;
        bool mostrarGrade = perfilPrincipal || chkPerfilAl.Checked;
        lblPerfil.Visible = mostrarGrade;
        gradePerfil.Visible = mostrarGrade;
        lblPerfilNota.Visible = mostrarGrade;
        gradePerfil.Columns[1].Visible = perfilPrincipal;
        gradePerfil.Columns[2].Visible = chkPerfilAl.Checked;
    }

    // ════════════════════════════════════════════════════════════════ PAINEL DIREITO
    private Control CriarPainelDireito()
    {
        // Four rows: status card (62), metric cards (98), findings (60 to start) and the tab
        // pages, which fill the rest. AjustarAlturas later replaces rows 0 to 2 with DPI-scaled
        // heights.
        tabelaDireita = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0),
            BackColor = MainForm.BackgroundColor
        };
        tabelaDireita.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
        tabelaDireita.RowStyles.Add(new RowStyle(SizeType.Absolute, 98f));
        tabelaDireita.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
        tabelaDireita.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // The footer shows the project title and default system name when an analysis was passed,
        // and Strings.GR() otherwise.
        status = new StatusCard
        {
            Title = Strings.GQ(),
            Subtitle = Strings.Gq(),
            Footer = _analise != null
                ? Strings.DQ() + _analise.ProjectTitle + Strings.Dq() + _analise.Settings.DefaultSystemName
                : Strings.GR()
        };
        tabelaDireita.Controls.Add(status, 0, 0);

        tabelaMetricas = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = new Padding(0),
            BackColor = MainForm.BackgroundColor
        };
        // Four equal 25 percent columns, one per metric card in column indices 0 to 3.
        for (int c = 0; c < 4; c++)
        {
            tabelaMetricas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        }
        tabelaDireita.Controls.Add(tabelaMetricas, 0, 1);

        painelAchados = new Panel
        {
            Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6), BackColor = MainForm.BackgroundColor
        };
        tabelaDireita.Controls.Add(painelAchados, 0, 2);

        // Tab order is chart (0), summary (1), hourly table (2). SetActiveTab and
        // AtualizarResultados select tabs by these indices.
        abas = new MainForm.TabPanel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        grafico = new ChartControl { Dock = DockStyle.Fill, XAxisTitle = Strings.Gr(), YAxisTitle = Strings.GS() };
        var painelGrafico = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(6) };
        painelGrafico.Controls.Add(grafico);
        abas.AddTab(Strings.Gs(), painelGrafico);
        pilhaResumo = new MainForm.SectionStackPanel { Dock = DockStyle.Fill };
        abas.AddTab(Strings.GT(), pilhaResumo);
        pilhaHoras = new MainForm.SectionStackPanel { Dock = DockStyle.Fill };
        abas.AddTab(Strings.Gt(), pilhaHoras);
        tabelaDireita.Controls.Add(abas, 0, 3);

        // Placeholder cards shown before any calculation. AtualizarResultados clears this table
        // and adds four new cards in the same columns.
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.GU(), Strings.Dt(), Strings.q(), Strings.Gu(), MainForm.MutedTextColor, null), 0, 0);
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.GV(), Strings.Dt(), Strings.q(), Strings.Gv(), MainForm.MutedTextColor, null), 1, 0);
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.GW(), Strings.Dt(), Strings.q(), Strings.Gw(), MainForm.MutedTextColor, null), 2, 0);
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.GX(), Strings.Dt(), Strings.q(), Strings.Gx(), MainForm.MutedTextColor, null), 3, 0);
        return tabelaDireita;
    }

    /// <summary>
    /// Row heights depend on the DPI and on the client height, so they are recomputed on every
    /// resize.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        AjustarAlturas();
    }

    /// <summary>
    /// Guarded against a null table because a resize can be raised during construction, before
    /// CriarPainelDireito has created it.
    /// </summary>
    private void AjustarAlturas()
    {
        if (tabelaDireita == null) return;
        // Scale relative to 96 dpi. At 144 dpi the scale is 1.5, giving rows 0 and 1 heights of 93
        // and 147.
        float escala = UiHelpers.DeviceDpi(this) / 96f;
        tabelaDireita.RowStyles[0] = new RowStyle(SizeType.Absolute, 62f * escala);
        tabelaDireita.RowStyles[1] = new RowStyle(SizeType.Absolute, 98f * escala);
        // Before the first calculation the findings row is 10 pixels times the scale. After it,
        // the row is the list's measured content height at the table width (at least 200) plus 12
        // scaled pixels.
        int altura = listaAchados == null
            ? (int)(10f * escala)
            : listaAchados.MeasureContentHeight(Math.Max(200, tabelaDireita.ClientSize.Width)) + (int)(12f * escala);
        // Caps the findings row at the larger of 96 scaled pixels and 22 percent of the client
        // height. At 760 pixels high and scale 1 the cap is 167, so content measuring 240 is cut
        // to 167 and scrolls.
        tabelaDireita.RowStyles[2] = new RowStyle(SizeType.Absolute,
            Math.Min(altura, Math.Max((int)(96f * escala), (int)(ClientSize.Height * 0.22))));
    }

    /// <summary>
    /// With right-to-left flow, the first button added sits at the far right. Left to right, the
    /// buttons read: calculate, copy, save chart, accept or export, close.
    /// </summary>
    private Control CriarPainelRodape()
    {
        var painel = new Panel { Dock = DockStyle.Fill, BackColor = MainForm.BackgroundColor, Margin = new Padding(0) };
        var botoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            WrapContents = false,
            BackColor = MainForm.BackgroundColor
        };

        Button btnFechar = UiHelpers.CreateButton(Strings.Dx(), false);
        // The Cancel DialogResult closes the dialog after the Click handler runs, so OnFechar
        // saves the fields first.
        btnFechar.DialogResult = DialogResult.Cancel;
        btnFechar.Click += OnFechar;
        botoes.Controls.Add(btnFechar);

        if (_permiteExportar)
        {
            Button btnAceitar = UiHelpers.CreateButton(Strings.DY(), false);
            btnAceitar.Click += OnAceitar;
            botoes.Controls.Add(btnAceitar);
        }
        else
        {
            Button btnExportar = UiHelpers.CreateButton(Strings.Dy(), false);
            btnExportar.Click += OnExportar;
            botoes.Controls.Add(btnExportar);
        }

        Button btnGrafico = UiHelpers.CreateButton(Strings.DZ(), false);
        btnGrafico.Click += OnSalvarGrafico;
        botoes.Controls.Add(btnGrafico);

        Button btnCopiar = UiHelpers.CreateButton(Strings.Dz(), false);
        btnCopiar.Click += OnCopiar;
        botoes.Controls.Add(btnCopiar);

        // The calculate button gets a 120 by 34 minimum size, and the second CreateButton argument
        // is true only for this button.
        Button btnCalcular = UiHelpers.CreateButton(Strings.dA(), true);
        btnCalcular.MinimumSize = new Size(120, 34);
        btnCalcular.Click += OnCalcular;
        botoes.Controls.Add(btnCalcular);

        lblStatus = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = MainForm.MutedTextColor,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Padding = new Padding(0, 8, 8, 0),
            UseMnemonic = false,
            Text = Strings.q()
        };
        // The label is added before the button strip. WinForms docks the later-added strip first,
        // so the Fill label takes only the width the buttons leave, and AutoEllipsis shortens long
        // messages.
        painel.Controls.Add(lblStatus);
        painel.Controls.Add(botoes);
        // Pressing Esc clicks the close button, so closing by keyboard also saves the fields.
        CancelButton = btnFechar;
        return painel;
    }

    /// <summary>
    /// Recalculates before exporting, so the report always reflects the current fields. Invalid
    /// input stops here, and the error is already shown in the status label.
    /// </summary>
    private void ExportarRelatorio()
    {
        if (!TryCalculate()) return;
        try
        {
            // Uses the remembered output folder only if it still exists; otherwise it falls back
            // to the default reports folder.
            string pasta = ReportWriter.OutputFolder != null && Directory.Exists(ReportWriter.OutputFolder)
                ? ReportWriter.OutputFolder
                : ReportPaths.DefaultReportsFolder();
            using var dlg = new SaveFileDialog
            {
                InitialDirectory = pasta,
                Filter = Strings.da(),
                DefaultExt = Strings.dB(),
                AddExtension = true,
                OverwritePrompt = true,
                FileName = Strings.GY() + DateTime.Now.ToString(Strings.dC()) + Strings.dc(),
                Title = Strings.Dy()
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Stores the chosen folder in the shared ReportWriter.OutputFolder, so later export
            // and chart dialogs open there.
            ReportWriter.OutputFolder = Path.GetDirectoryName(dlg.FileName);
            // Writes one summary report whose only section is Document. The version string uses
            // the first three components of this assembly's version.
            ReportWriter.BuildSummaryReport(dlg.FileName, Strings.Gy(), Strings.GZ(), _analise?.ProjectTitle ?? Strings.q(),
                Strings.dd() + typeof(PumpSelectionForm).Assembly.GetName().Version!.ToString(3),
                new[] { Document! });
            lblStatus.Text = Strings.dE() + dlg.FileName;
            if (MessageBox.Show(this, Strings.de() + dlg.FileName + Strings.dF(), Strings.Dy(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // A failure to open the file is ignored, so the export still counts as successful
                // and the status text stays as set above.
                try
                {
                    Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the dialog or in report writing ends here and is shown in the status
            // label instead of being thrown.
            lblStatus.Text = Strings.df() + ex.Message;
        }
    }

    /// <summary>
    /// Builds a PumpSettings from the fields. It returns null with a message when a local check or
    /// PumpSimulator.Validate fails, and returns the settings with a null message otherwise.
    /// </summary>
    private PumpSettings? LerEntradas(out string? erro)
    {
        // Commits a grid cell still being edited, so GetCellNumber reads the value the user just
        // typed.
        gradePerfil.EndEdit();
        var ent = new PumpSettings();
        double nivelMax = UiHelpers.ParseNumber(txtNivelMax.Text);
        ent.MaxLevel = nivelMax;
        if (cmbModoArea.SelectedIndex == 1)
        {
            double volume = UiHelpers.ParseNumber(txtVolume.Text);
            // In volume mode, AreaFactor is the volume divided by the maximum level. For example,
            // 30 over 3 gives 10. A maximum that is not positive, or not a number, yields NaN.
            ent.AreaFactor = nivelMax > 0d ? volume / nivelMax : double.NaN;
        }
        else
        {
            ent.AreaFactor = UiHelpers.ParseNumber(txtArea.Text);
        }
        ent.InitialLevel = UiHelpers.ParseNumber(txtNivelInicial.Text);
        ent.MinLevel = UiHelpers.ParseNumber(txtNivelMin.Text);
        // A blank minimum level defaults to 0.
        if (double.IsNaN(ent.MinLevel)) ent.MinLevel = 0d;
        double histerese = UiHelpers.ParseNumber(txtHisterese.Text);
        // A hysteresis that is blank or negative falls back to 0.1. For example, -0.2 becomes 0.1,
        // while 0 is kept.
        ent.Hysteresis = double.IsNaN(histerese) || histerese < 0d ? 0.1 : histerese;
        ent.PrimaryEnabled = cmbFonte.SelectedIndex == 0;
        ent.PrimaryRate = UiHelpers.ParseNumber(txtVazao.Text);
        // Casts the combo index directly, relying on the item order matching RegimeBomba.
        ent.PrimaryMode = (RegimeBomba)cmbRegime.SelectedIndex;
        ent.PrimarySchedule = txtHorario.Text;
        ent.PrimaryOnLevel = UiHelpers.ParseNumber(txtLiga.Text);
        ent.PrimaryOffLevel = UiHelpers.ParseNumber(txtDesliga.Text);
        ent.PrimaryUsesProfile = cmbVazaoMetodo.SelectedIndex == 1;
        ent.PrimaryFixedRate = UiHelpers.ParseNumber(txtVazaoFixa.Text);
        ent.SecondaryEnabled = chkAl.Checked;
        ent.SecondaryRate = UiHelpers.ParseNumber(txtVazaoAl.Text);
        ent.SecondaryMode = (RegimeBomba)cmbRegimeAl.SelectedIndex;
        ent.SecondarySchedule = txtHorarioAl.Text;
        ent.SecondaryOnLevel = UiHelpers.ParseNumber(txtLigaAl.Text);
        ent.SecondaryOffLevel = UiHelpers.ParseNumber(txtDesligaAl.Text);
        ent.SecondaryUsesProfile = chkPerfilAl.Checked;
        // Unreadable or empty grid cells become 0, so each of the two 24-entry rate arrays is
        // always fully filled.
        for (int h = 0; h < 24; h++)
        {
            double principal = UiHelpers.GetCellNumber(gradePerfil, h, 1);
            double secundaria = UiHelpers.GetCellNumber(gradePerfil, h, 2);
            ent.PrimaryHourlyRates[h] = double.IsNaN(principal) ? 0d : principal;
            ent.SecondaryHourlyRates[h] = double.IsNaN(secundaria) ? 0d : secundaria;
        }
        // The horizon is 24 or 168 hours only. Other code tests HorizonHours > 24 to switch to the
        // multi-day layout.
        ent.HorizonHours = cmbHorizonte.SelectedIndex == 1 ? 168 : 24;
        double passo = UiHelpers.ParseNumber(txtPasso.Text);
        // A blank time step defaults to 1. Any other checks on the value are left to
        // PumpSimulator.Validate.
        ent.TimeStep = double.IsNaN(passo) ? 1d : passo;
        double partidas = UiHelpers.ParseNumber(txtPartidas.Text);
        // A maximum start count that is blank, zero or negative falls back to 6.
        ent.MaxStarts = double.IsNaN(partidas) || partidas <= 0d ? 6d : partidas;

        // Checks run only for a non-pump primary inflow: a profile whose 24 rates are all zero or
        // negative is rejected, and so is a blank fixed rate. Everything else goes to
        // PumpSimulator.Validate, where a non-null message means rejection.
        if (!ent.PrimaryEnabled && ent.PrimaryUsesProfile && ent.PrimaryHourlyRates.All(v => v <= 0d))
        {
            erro = Strings.Gz();
            return null;
        }
        if (!ent.PrimaryEnabled && !ent.PrimaryUsesProfile && double.IsNaN(ent.PrimaryFixedRate))
        {
            erro = Strings.gA();
            return null;
        }
        erro = PumpSimulator.Validate(ent);
        if (erro != null) return null;
        return ent;
    }

    /// <summary>
    /// On invalid input, it shows the message in red, sets the status card state to -9, and keeps
    /// the previous Input, Result, Document and ReportText. On success it refreshes everything and
    /// returns true.
    /// </summary>
    internal bool TryCalculate()
    {
        PumpSettings? ent = LerEntradas(out string? erro);
        if (ent == null)
        {
            lblStatus.Text = erro;
            lblStatus.ForeColor = MainForm.FailColor;
            status.State = -9;
            status.Invalidate();
            return false;
        }
        lblStatus.ForeColor = MainForm.MutedTextColor;
        // Input and Result must be assigned before the calls below, because those methods read
        // them with the null-forgiving operator.
        Input = ent;
        Result = PumpSimulator.Analyze(ent);
        // Saves only after validation passes, so the settings file never receives values that
        // LerEntradas rejected.
        SalvarValores();
        AtualizarResultados();
        Document = MontarDocumento();
        ReportText = MontarTexto();
        // Reports the simulated interval count and the time step, rounded to a whole number.
        lblStatus.Text = Strings.ga() + Result.IntervalCount.ToString() + Strings.gB() + UiHelpers.FormatNumber(ent.TimeStep, 0) + Strings.gb();
        return true;
    }

    /// <summary>
    /// Three cases: a pump gives rate plus regime; otherwise a fixed inflow gives that rate;
    /// otherwise the hourly profile gives its average over all 24 entries, including zero hours.
    /// </summary>
    private string DescreverFontePrincipal(PumpSettings ent)
    {
        if (ent.PrimaryEnabled)
        {
            return Strings.gD() + UiHelpers.FormatNumber(ent.PrimaryRate, 2) + Strings.Eb()
                + DescreverRegime(ent.PrimaryMode, ent.PrimarySchedule, ent.PrimaryOnLevel, ent.PrimaryOffLevel, true) + Strings.dt();
        }
        if (!ent.PrimaryUsesProfile)
        {
            return Strings.gC() + UiHelpers.FormatNumber(ent.PrimaryFixedRate, 2) + Strings.Em();
        }
        return Strings.gc() + UiHelpers.FormatNumber(ent.PrimaryHourlyRates.Average(), 2) + Strings.GP();
    }

    /// <summary>
    /// Joins two optional parts: the secondary pump with its regime, and the secondary profile
    /// total (the sum of 24 hourly rates, one decimal). The Strings.dO() separator is added only
    /// when both parts are present.
    /// </summary>
    private string DescreverFonteSecundaria(PumpSettings ent)
    {
        return (ent.SecondaryEnabled
                ? Strings.gd() + UiHelpers.FormatNumber(ent.SecondaryRate, 2) + Strings.Eb()
                  + DescreverRegime(ent.SecondaryMode, ent.SecondarySchedule, ent.SecondaryOnLevel, ent.SecondaryOffLevel, false) + Strings.dt()
                : Strings.q())
            + (ent.SecondaryUsesProfile
                ? (ent.SecondaryEnabled ? Strings.dO() : Strings.q()) + Strings.gE()
                  + UiHelpers.FormatNumber(ent.SecondaryHourlyRates.Sum(), 1) + Strings.ge()
                : Strings.q());
    }

    /// <summary>
    /// Horario returns the schedule text, and Continuo a fixed phrase. Any other regime falls
    /// through to the level-based description. The principal flag swaps which of Strings.gG() and
    /// Strings.gf() comes before the on level and which before the off level.
    /// </summary>
    private static string DescreverRegime(RegimeBomba regime, string horario, double liga, double desliga, bool principal)
    {
        switch (regime)
        {
            case RegimeBomba.Horario:
                return Strings.gH() + horario;
            case RegimeBomba.Continuo:
                return Strings.gh();
        }
        return Strings.gF() + (principal ? Strings.gG() : Strings.gf()) + UiHelpers.FormatNumber(liga, 2)
            + Strings.gg() + (principal ? Strings.gf() : Strings.gG()) + UiHelpers.FormatNumber(desliga, 2) + Strings.EI();
    }

    /// <summary>
    /// Rebuilds every result view from Result and Input, so it may run only after TryCalculate has
    /// assigned both.
    /// </summary>
    private void AtualizarResultados()
    {
        SimulationResult res = Result!;
        PumpSettings ent = Input!;
        List<MainForm.Finding> achados = UiHelpers.BuildItems(res.Warnings, Strings.gI());
        // The status card takes the highest finding level, and its item count covers findings at
        // level 1 or above.
        status.State = achados.Max(a => a.Level);
        status.ItemCount = achados.Count(a => a.Level >= 1);
        status.Subtitle = ent.HorizonHours > 24d ? Strings.gJ() : Strings.gi();
        status.Invalidate();

        // The old findings panel is replaced, then the row heights are recomputed, because the
        // findings row height depends on the new list's measured content.
        painelAchados.Controls.Clear();
        listaAchados = new MainForm.FindingsListPanel(achados) { Dock = DockStyle.Fill };
        painelAchados.Controls.Add(listaAchados);
        AjustarAlturas();

        tabelaMetricas.Controls.Clear();
        // A tolerance of 1e-06 keeps tiny numerical residue from counting as overflow. The same
        // threshold is used in the summary row, the hourly highlighting and the document.
        bool transbordou = res.TotalOverflow > 1e-06;
        // With overflow, the card shows the amount, the first overflow time and ReserveDeficit
        // divided by 60 as hours (for example, 90 gives 1.5). Without overflow, it shows
        // Strings.i() in the pass color.
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.GU(),
            transbordou ? UiHelpers.FormatNumber(res.TotalOverflow, 2) : Strings.i(),
            Strings.fr(),
            transbordou
                ? Strings.gK() + PumpSimulator.FormatDayTime(res.FirstOverflowTime.GetValueOrDefault()) + Strings.Ee() + PumpSimulator.FormatHours(res.ReserveDeficit / 60d)
                : Strings.gj(),
            transbordou ? MainForm.FailColor : MainForm.PassColor, null), 0, 0);
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.gk(),
            UiHelpers.FormatNumber(res.PeakVolume, 2) + Strings.gL() + UiHelpers.FormatNumber(res.LowestVolume, 2),
            Strings.Df(),
            Strings.gl() + UiHelpers.FormatNumber(ent.MaxLevel, 2) + Strings.gM() + UiHelpers.FormatNumber(ent.MinLevel, 2) + Strings.EI(),
            MainForm.PrimaryColor, null), 1, 0);
        // Compares each source's longest run with MaxStarts. For example, with MaxStarts 6 a
        // longest run of 7 turns the card to the warning color and appends Strings.gP().
        int maiorPrincipal = res.PrimaryLongestRun;
        int maiorSecundaria = res.SecondaryLongestRun;
        bool partidasOk = maiorPrincipal <= ent.MaxStarts && maiorSecundaria <= ent.MaxStarts;
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.gm(),
            (ent.PrimaryEnabled ? Strings.gN() + maiorPrincipal.ToString() : Strings.q())
                + (ent.PrimaryEnabled && ent.SecondaryEnabled ? Strings.Ee() : Strings.q())
                + (ent.SecondaryEnabled ? Strings.gn() + maiorSecundaria.ToString() : Strings.q()),
            Strings.Gn(),
            (partidasOk ? Strings.go() : Strings.gO()) + UiHelpers.FormatNumber(ent.MaxStarts, 0) + Strings.Gn() + (partidasOk ? Strings.q() : Strings.gP()),
            partidasOk ? MainForm.PrimaryColor : MainForm.WarningColor, null), 2, 0);
        // Capacity passes when the secondary pump is disabled, or when daily primary volume is no
        // more than the secondary capacity per day plus 1e-06.
        bool capacidadeOk = !ent.SecondaryEnabled || res.DailyPrimaryVolume <= res.SecondaryCapacityPerDay + 1e-06;
        tabelaMetricas.Controls.Add(new MainForm.MetricCard(Strings.GX(),
            UiHelpers.FormatNumber(res.DailyPrimaryVolume, 1),
            Strings.gp(),
            (ent.SecondaryEnabled
                    ? (capacidadeOk ? Strings.gq() : Strings.gQ()) + UiHelpers.FormatNumber(res.SecondaryCapacityPerDay, 0) + Strings.dt()
                    : Strings.q())
                + (ent.SecondaryUsesProfile
                    ? (ent.SecondaryEnabled ? Strings.Ee() : Strings.q()) + Strings.gR() + UiHelpers.FormatNumber(ent.SecondaryHourlyRates.Sum(), 0)
                    : Strings.q()),
            capacidadeOk ? MainForm.PassColor : MainForm.FailColor, null), 3, 0);

        // Uses the same static configuration that MontarDocumento applies to its off-screen chart,
        // so screen and report plot the same data.
        ConfigureChart(grafico, res, ent);
        grafico.Invalidate();

        pilhaResumo.Controls.Clear();
        MainForm.GridTable resumo = new MainForm.GridTable()
            .AddColumn(Strings.gr(), 0, false, false)
            .AddColumn(Strings.gS(), 110, true, false)
            .AddColumn(Strings.gs(), 60, false, false)
            .AddColumn(Strings.EU(), 190, false, true);
        // Useful volume is the volume at the maximum level minus the volume at the minimum level,
        // both converted through ent.ToVolume.
        resumo.AddRow(new[] { Strings.gT(), UiHelpers.FormatNumber(ent.ToVolume(ent.MaxLevel) - ent.ToVolume(ent.MinLevel), 2), Strings.fr() });
        resumo.AddRow(new[] { Strings.fP(), UiHelpers.FormatNumber(ent.ToVolume(ent.MaxLevel), 2), Strings.fr() });
        resumo.AddRow(new[] { Strings.gt(), UiHelpers.FormatNumber(res.TotalPrimaryFlow, 2), Strings.fr() });
        if (ent.SecondaryEnabled)
        {
            resumo.AddRow(new[] { Strings.gU(), UiHelpers.FormatNumber(res.TotalDelivered, 2), Strings.fr() });
        }
        if (ent.SecondaryUsesProfile)
        {
            resumo.AddRow(new[] { Strings.gu(), UiHelpers.FormatNumber(res.TotalSecondaryFlow, 2), Strings.fr() });
        }
        // StatusKind 2 marks overflow and -1 marks none. Rows with status add their text in the
        // fourth column.
        MainForm.RowInfo linhaTransbordo = resumo.AddRow(new[] { Strings.gV(), UiHelpers.FormatNumber(res.TotalOverflow, 2), Strings.fr() });
        linhaTransbordo.StatusKind = transbordou ? 2 : -1;
        linhaTransbordo.StatusText = transbordou ? Strings.gv() : Strings.FN();
        if (transbordou)
        {
            // An infinite OverflowLowestVolume shows Strings.Dt() in place of a number and picks
            // Strings.gX() as its status text.
            MainForm.RowInfo linhaMinimo = resumo.AddRow(new[]
            {
                Strings.gW(),
                double.IsInfinity(res.OverflowLowestVolume) ? Strings.Dt() : UiHelpers.FormatNumber(res.OverflowLowestVolume, 2),
                Strings.fr()
            });
            linhaMinimo.StatusKind = 0;
            linhaMinimo.StatusText = double.IsInfinity(res.OverflowLowestVolume) ? Strings.gX() : Strings.gw();
        }
        if (ent.SecondaryEnabled)
        {
            // Secondary run time is given to FormatHours divided by 60. When the pump ran, the
            // status shows the unmet total.
            MainForm.RowInfo linhaFuncionamento = resumo.AddRow(new[] { Strings.gx(), PumpSimulator.FormatHours(res.SecondaryRunTime / 60d), Strings.q() });
            linhaFuncionamento.StatusKind = res.SecondaryRunTime > 0d ? 1 : -1;
            linhaFuncionamento.StatusText = res.SecondaryRunTime > 0d ? UiHelpers.FormatNumber(res.TotalUnmet, 2) + Strings.gY() : Strings.FN();
        }
        if (ent.SecondaryUsesProfile)
        {
            MainForm.RowInfo linhaFalta = resumo.AddRow(new[] { Strings.gy(), UiHelpers.FormatNumber(res.TotalShortfall, 2), Strings.fr() });
            linhaFalta.StatusKind = res.TotalShortfall > 1e-06 ? 2 : -1;
            linhaFalta.StatusText = linhaFalta.StatusKind > 0 ? Strings.gZ() : Strings.FN();
        }
        resumo.AddRow(new[] { Strings.gz(), PumpSimulator.FormatHours(res.PrimaryFillHours), Strings.q() });
        if (ent.SecondaryEnabled)
        {
            resumo.AddRow(new[] { Strings.HA(), PumpSimulator.FormatHours(res.SecondaryFillHours), Strings.q() });
        }
        // The combined fill time row is added only when the simulator returned a number, not NaN.
        if (!double.IsNaN(res.CombinedFillHours))
        {
            resumo.AddRow(new[] { Strings.Ha(), PumpSimulator.FormatHours(res.CombinedFillHours), Strings.q() });
        }
        if (ent.PrimaryEnabled)
        {
            // Shows on-interval count and longest run; the row is flagged at level 1 when the
            // longest run exceeds MaxStarts.
            MainForm.RowInfo linhaPartidas = resumo.AddRow(new[] { Strings.HB(), res.PrimaryOnIntervals.ToString() + Strings.Ee() + res.PrimaryLongestRun.ToString(), Strings.q() });
            linhaPartidas.StatusKind = res.PrimaryLongestRun > ent.MaxStarts ? 1 : -1;
            linhaPartidas.StatusText = linhaPartidas.StatusKind > 0 ? Strings.Hb() : Strings.FN();
        }
        if (ent.SecondaryEnabled)
        {
            MainForm.RowInfo linhaPartidasAl = resumo.AddRow(new[] { Strings.HC(), res.SecondaryOnIntervals.ToString() + Strings.Ee() + res.SecondaryLongestRun.ToString(), Strings.q() });
            linhaPartidasAl.StatusKind = res.SecondaryLongestRun > ent.MaxStarts ? 1 : -1;
            linhaPartidasAl.StatusText = linhaPartidasAl.StatusKind > 0 ? Strings.Hb() : Strings.FN();
        }
        // The balance error uses format Strings.HD() with UiHelpers.NumberCulture, not
        // FormatNumber.
        resumo.AddRow(new[] { Strings.Hc(), res.BalanceError.ToString(Strings.HD(), UiHelpers.NumberCulture), Strings.fr() });
        resumo.AddFullWidthRow(Strings.Hd() + DescreverFontePrincipal(ent) + Strings.HE() + DescreverFonteSecundaria(ent)
            + Strings.He() + UiHelpers.FormatNumber(ent.TimeStep, 0) + Strings.HF());
        pilhaResumo.AddSections(new[] { new MainForm.SectionPanel(Strings.Hf(), resumo, MainForm.PrimaryColor) });

        pilhaHoras.Controls.Clear();
        MainForm.GridTable horas = new MainForm.GridTable()
            .AddColumn(Strings.GH(), 0, false, false)
            .AddColumn(Strings.HG(), 92, true, false)
            .AddColumn(Strings.Hg(), 92, true, false)
            .AddColumn(Strings.HH(), 92, true, false)
            .AddColumn(Strings.Hh(), 92, true, false)
            .AddColumn(Strings.HI(), 104, true, false)
            .AddColumn(Strings.Hi(), 104, true, false);
        // The row count comes from PrimaryFlowByHour. The other hourly lists are indexed with the
        // same h, so all of them must have at least that many entries.
        for (int h = 0; h < res.PrimaryFlowByHour.Count; h++)
        {
            MainForm.RowInfo linha = horas.AddRow(new[]
            {
                (ent.HorizonHours > 24d ? Strings.FQ() + (h / 24 + 1).ToString() + Strings.Eu() : Strings.q())
                    + (h % 24).ToString(Strings.Fq()) + Strings.eu() + (h % 24 + 1).ToString(Strings.Fq()) + Strings.Gi(),
                UiHelpers.FormatNumber(res.PrimaryFlowByHour[h], 2),
                UiHelpers.FormatNumber(res.TransferByHour[h], 2),
                UiHelpers.FormatNumber(res.SecondaryRunByHour[h], 0),
                UiHelpers.FormatNumber(res.SecondaryFlowByHour[h], 2),
                UiHelpers.FormatNumber(res.SpillByHour[h], 2),
                UiHelpers.FormatNumber(res.VolumeByHour[h], 2)
            });
            // Hours with spill above 1e-06 are highlighted.
            if (res.SpillByHour[h] > 1e-06)
            {
                linha.IsHighlighted = true;
            }
        }
        pilhaHoras.AddSections(new[] { new MainForm.SectionPanel(Strings.HJ(), horas, MainForm.AccentColor) });
        // After every calculation the chart tab is shown first.
        abas.SelectTab(0);
    }

    /// <summary>
    /// Shared by the on-screen chart and the report chart. It clears series, points, reference
    /// lines and bands first, so repeated calls do not pile up.
    /// </summary>
    internal static void ConfigureChart(ChartControl chart, SimulationResult res, PumpSettings ent)
    {
        chart.Series.Clear();
        chart.Points.Clear();
        chart.ReferenceLines.Clear();
        chart.Bands.Clear();
        chart.FixedMinX = 0d;
        chart.FixedMaxX = ent.HorizonHours;
        chart.FixedMinY = 0d;
        // The Y axis runs from 0 to 15 percent above the maximum level. For example, 3.0 gives
        // 3.45, which leaves room above the red maximum line.
        chart.FixedMaxY = ent.MaxLevel * 1.15;
        // Gridlines every 12 hours on a week and every 2 hours on a day.
        chart.FixedXStep = ent.HorizonHours > 24d ? 12 : 2;
        chart.LegendOnLeft = true;
        if (ent.HorizonHours > 24d)
        {
            // On multi-day charts, multiples of 24 show a day number and other ticks show the hour
            // of the day. For example, 48 gives day 3 and 36 gives hour 12.
            chart.LabelFormatter = v => v % 24d != 0d
                ? ((int)v % 24).ToString(Strings.Fq()) + Strings.BNn()
                : Strings.FQ() + ((int)(v / 24d) + 1).ToString();
        }
        else
        {
            chart.LabelFormatter = v => ((int)Math.Round(v)).ToString(Strings.Fq()) + Strings.cLs();
        }
        chart.XAxisTitle = ent.HorizonHours > 24d ? Strings.HK() : Strings.Hj();

        // Thins the series to about 2000 points. With 10081 samples the step is 5, giving 2017
        // points. The last sample is then added again, so the line always reaches the horizon,
        // even when it duplicates a point.
        int passo = Math.Max(1, res.TimePoints.Count / 2000);
        var pontos = new List<double[]>();
        for (int k = 0; k < res.TimePoints.Count; k += passo)
        {
            pontos.Add(new[] { res.TimePoints[k], res.VolumeSeries[k] });
        }
        pontos.Add(new[] { res.TimePoints.Last(), res.VolumeSeries.Last() });
        chart.Series.Add(new ChartControl.LineSeries
        {
            Name = Strings.Hk(),
            Points = pontos,
            Color = MainForm.PrimaryColor,
            LineWidth = 2.2f
        });

        // The maximum level line is always drawn; the minimum level line only appears when the
        // secondary pump is enabled.
        chart.ReferenceLines.Add(new ChartControl.ReferenceLine
        {
            Label = Strings.HL() + UiHelpers.FormatNumber(ent.MaxLevel, 2) + Strings.EI(),
            Value = ent.MaxLevel,
            Color = MainForm.FailColor,
            Dashed = false
        });
        if (ent.SecondaryEnabled)
        {
            chart.ReferenceLines.Add(new ChartControl.ReferenceLine
            {
                Label = Strings.Hl() + UiHelpers.FormatNumber(ent.MinLevel, 2) + Strings.EI(),
                Value = ent.MinLevel,
                Color = MainForm.WarningColor,
                Dashed = false
            });
        }
        // On and off level lines appear only for a source that is enabled and in Boia mode,
        // because only that mode uses these levels.
        if (ent.PrimaryEnabled && ent.PrimaryMode == RegimeBomba.Boia)
        {
            chart.ReferenceLines.Add(new ChartControl.ReferenceLine { Label = Strings.HM(), Value = ent.PrimaryOnLevel, Color = MainForm.AccentColor });
            chart.ReferenceLines.Add(new ChartControl.ReferenceLine { Label = Strings.Hm(), Value = ent.PrimaryOffLevel, Color = MainForm.AccentColor });
        }
        if (ent.SecondaryEnabled && ent.SecondaryMode == RegimeBomba.Boia)
        {
            chart.ReferenceLines.Add(new ChartControl.ReferenceLine { Label = Strings.HN(), Value = ent.SecondaryOnLevel, Color = MainForm.PositiveColor });
            chart.ReferenceLines.Add(new ChartControl.ReferenceLine { Label = Strings.Hn(), Value = ent.SecondaryOffLevel, Color = MainForm.PositiveColor });
        }
        // Run bands appear for enabled sources. The overflow and shortfall bands are always added,
        // even when their ranges are empty.
        if (ent.PrimaryEnabled)
        {
            chart.Bands.Add(new ChartControl.RangeBand { Label = Strings.HO(), Ranges = res.PrimaryOnPeriods, Color = MainForm.AccentColor });
        }
        if (ent.SecondaryEnabled)
        {
            chart.Bands.Add(new ChartControl.RangeBand { Label = Strings.Ho(), Ranges = res.SecondaryOnPeriods, Color = MainForm.PositiveColor });
        }
        chart.Bands.Add(new ChartControl.RangeBand { Label = Strings.gv(), Ranges = res.OverflowPeriods, Color = MainForm.FailColor });
        chart.Bands.Add(new ChartControl.RangeBand { Label = Strings.gZ(), Ranges = res.ShortfallPeriods, Color = MainForm.WarningColor });
    }

    /// <summary>
    /// Document order: input label and table, a text block, an optional hourly profile table,
    /// results label and table, the chart image, then findings.
    /// </summary>
    private ValueSetBuilder MontarDocumento()
    {
        SimulationResult res = Result!;
        PumpSettings ent = Input!;
        var doc = new ValueSetBuilder { Delimiter = Strings.HP() };
        doc.AddLabel(Strings.eJ());
        var dados = new List<string[]>
        {
            new[]
            {
                Strings.fO(),
                Strings.HQ() + UiHelpers.FormatNumber(ent.AreaFactor, 3) + Strings.Hq() + UiHelpers.FormatNumber(ent.MaxLevel, 2)
                    + Strings.HR() + UiHelpers.FormatNumber(ent.ToVolume(ent.MaxLevel), 2) + Strings.Hr()
                    + UiHelpers.FormatNumber(ent.InitialLevel, 2) + Strings.HS() + UiHelpers.FormatNumber(ent.MinLevel, 2) + Strings.EI()
            },
            new[] { Strings.Gh(), DescreverFontePrincipal(ent) },
            new[] { Strings.Hs(), DescreverFonteSecundaria(ent) },
            new[] { Strings.HT(), Strings.Ht() + UiHelpers.FormatNumber(ent.Hysteresis, 2) + Strings.HU() },
            new[] { Strings.Hu(), UiHelpers.FormatNumber(ent.MaxStarts, 0) + Strings.HV() },
            new[]
            {
                Strings.Gj(),
                (ent.HorizonHours > 24d ? Strings.Gk() : Strings.Hv()) + Strings.HW() + UiHelpers.FormatNumber(ent.TimeStep, 0) + Strings.FS()
            },
        };
        // Two-column table with widths 6200 and 8400. The results table below reuses these widths.
        doc.AddTable(new[] { 6200, 8400 }, new[] { Strings.Hp(), Strings.gS() }, dados);
        doc.AddText(Strings.Hw());
        // In the profile table, the primary column holds numbers only for a profile-driven
        // non-pump inflow. The volume column is guarded by the length of VolumeByHour, so a
        // shorter list prints Strings.Dt().
        if (ent.PrimaryUsesProfile || ent.SecondaryUsesProfile)
        {
            doc.AddTable(new[] { 3650, 3650, 3650, 3650 },
                new[] { Strings.GH(), Strings.HX(), Strings.Hx(), Strings.Hi() },
                Enumerable.Range(0, 24).Select(h => new[]
                {
                    h.ToString(Strings.Fq()) + Strings.eu() + (h + 1).ToString(Strings.Fq()) + Strings.Gi(),
                    ent.PrimaryUsesProfile && !ent.PrimaryEnabled ? UiHelpers.FormatNumber(ent.PrimaryHourlyRates[h], 2) : Strings.Dt(),
                    ent.SecondaryUsesProfile ? UiHelpers.FormatNumber(ent.SecondaryHourlyRates[h], 2) : Strings.Dt(),
                    h < res.VolumeByHour.Count ? UiHelpers.FormatNumber(res.VolumeByHour[h], 2) : Strings.Dt()
                }).ToList());
        }

        doc.AddLabel(Strings.HY());
        var resultados = new List<string[]>
        {
            new[] { Strings.gt(), UiHelpers.FormatNumber(res.TotalPrimaryFlow, 2) + Strings.Fz() },
            new[] { Strings.Hy(), UiHelpers.FormatNumber(res.TotalDelivered, 2) + Strings.HZ() + UiHelpers.FormatNumber(res.TotalSecondaryFlow, 2) + Strings.Fz() },
            new[]
            {
                Strings.gV(),
                UiHelpers.FormatNumber(res.TotalOverflow, 2) + Strings.Fz()
                    + (res.FirstOverflowTime.HasValue
                        ? Strings.Hz() + PumpSimulator.FormatDayTime(res.FirstOverflowTime.Value) + Strings.dr() + PumpSimulator.FormatHours(res.ReserveDeficit / 60d) + Strings.dt()
                        : Strings.q())
            },
            new[]
            {
                Strings.hA(),
                PumpSimulator.FormatHours(res.SecondaryRunTime / 60d) + Strings.dr() + UiHelpers.FormatNumber(res.TotalUnmet, 2)
                    + Strings.HZ() + UiHelpers.FormatNumber(res.TotalShortfall, 2) + Strings.Fz()
            },
            new[]
            {
                Strings.ha(),
                UiHelpers.FormatNumber(res.PeakVolume, 2) + Strings.gL() + UiHelpers.FormatNumber(res.LowestVolume, 2) + Strings.gL()
                    + UiHelpers.FormatNumber(res.EndVolume / ent.AreaFactor, 2) + Strings.EI()
            },
            new[] { Strings.hB(), PumpSimulator.FormatHours(res.PrimaryFillHours) + Strings.gL() + PumpSimulator.FormatHours(res.SecondaryFillHours) },
            new[]
            {
                Strings.hb(),
                res.PrimaryOnIntervals.ToString() + Strings.eF() + res.PrimaryLongestRun.ToString() + Strings.hC()
                    + res.SecondaryOnIntervals.ToString() + Strings.eF() + res.SecondaryLongestRun.ToString() + Strings.hc()
            },
            new[] { Strings.hD(), UiHelpers.FormatNumber(res.DailyPrimaryVolume, 1) + Strings.hd() + UiHelpers.FormatNumber(res.SecondaryCapacityPerDay, 1) + Strings.hE() },
        };
        // The lowest-volume-during-overflow row is added only when overflow exceeds the same 1e-06
        // tolerance used on screen.
        if (res.TotalOverflow > 1e-06)
        {
            resultados.Add(new[]
            {
                Strings.he(),
                double.IsInfinity(res.OverflowLowestVolume) ? Strings.hF() : UiHelpers.FormatNumber(res.OverflowLowestVolume, 2) + Strings.Fz()
            });
        }
        doc.AddTable(new[] { 6200, 8400 }, new[] { Strings.gr(), Strings.gS() }, resultados);

        // A separate, undisplayed ChartControl is configured and rendered at 1600 by 820, so the
        // image does not depend on the size of the dialog's own chart.
        var graficoDoc = new ChartControl { YAxisTitle = Strings.GS() };
        ConfigureChart(graficoDoc, res, ent);
        doc.AddData(graficoDoc.RenderToPng(1600, 820), 1600, 820);

        doc.AddLabel(Strings.eS());
        // Findings are rebuilt from res.Warnings with the same call as the screen, and each one is
        // added at its own level with its detail appended when present.
        foreach (MainForm.Finding achado in UiHelpers.BuildItems(res.Warnings, Strings.gI()))
        {
            doc.AddConditional(achado.Level, achado.Title + (achado.Detail != null ? Strings.es() + achado.Detail : Strings.q()));
        }
        return doc;
    }

    /// <summary>
    /// Plain-text summary for the clipboard: one line each for horizon, tank, sources, flows,
    /// volumes and starts, then one line per warning.
    /// </summary>
    private string MontarTexto()
    {
        SimulationResult res = Result!;
        PumpSettings ent = Input!;
        var sb = new StringBuilder();
        sb.AppendLine(Strings.hf() + (ent.HorizonHours > 24d ? Strings.Gk() : Strings.Hv()) + Strings.HW() + UiHelpers.FormatNumber(ent.TimeStep, 0) + Strings.hG());
        sb.AppendLine(Strings.hg() + UiHelpers.FormatNumber(ent.AreaFactor, 3) + Strings.hH() + UiHelpers.FormatNumber(ent.MaxLevel, 2)
            + Strings.HR() + UiHelpers.FormatNumber(ent.ToVolume(ent.MaxLevel), 2) + Strings.hh() + UiHelpers.FormatNumber(ent.InitialLevel, 2)
            + Strings.hI() + UiHelpers.FormatNumber(ent.MinLevel, 2) + Strings.EI());
        sb.AppendLine(Strings.hi() + DescreverFontePrincipal(ent));
        sb.AppendLine(Strings.hJ() + DescreverFonteSecundaria(ent));
        sb.AppendLine(Strings.hj() + UiHelpers.FormatNumber(res.TotalPrimaryFlow, 2) + Strings.hK() + UiHelpers.FormatNumber(res.TotalDelivered, 2)
            + Strings.hk() + UiHelpers.FormatNumber(res.TotalSecondaryFlow, 2) + Strings.hL() + UiHelpers.FormatNumber(res.TotalOverflow, 2) + Strings.Fz());
        sb.AppendLine(Strings.hl() + UiHelpers.FormatNumber(res.PeakVolume, 2) + Strings.hM() + UiHelpers.FormatNumber(res.LowestVolume, 2)
            + Strings.hm() + res.PrimaryOnIntervals.ToString() + Strings.hN() + res.PrimaryLongestRun.ToString()
            + Strings.hn() + res.SecondaryOnIntervals.ToString() + Strings.hN() + res.SecondaryLongestRun.ToString() + Strings.hc());
        foreach (var aviso in res.Warnings)
        {
            // Warning levels of 2 or more, exactly 1, and anything lower each get their own tag
            // string.
            sb.AppendLine(Strings.eX() + (aviso.Item1 >= 2 ? Strings.ey() : aviso.Item1 == 1 ? Strings.eY() : Strings.ex()) + Strings.eZ() + aviso.Item2);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds a new array on each access. Its order must match ChavesTexto position by position.
    /// </summary>
    private TextBox[] CamposTexto => new[]
    {
        txtArea, txtVolume, txtNivelMax, txtNivelInicial, txtNivelMin, txtHisterese, txtVazao, txtHorario, txtLiga, txtDesliga,
        txtVazaoFixa, txtVazaoAl, txtHorarioAl, txtLigaAl, txtDesligaAl, txtPasso, txtPartidas
    };

    /// <summary>
    /// Missing keys leave a box untouched. Text keys are copied raw, and numeric keys are reparsed
    /// and rounded to 4 decimals. The empty-box defaults run afterwards, so they fill only fields
    /// the file did not provide.
    /// </summary>
    private void CarregarValores()
    {
        Dictionary<string, string> valores = UiHelpers.ReadSettingsFile(SettingsPath);
        _carregando = true;
        TextBox[] campos = CamposTexto;
        for (int k = 0; k < ChavesTexto.Length; k++)
        {
            if (valores.TryGetValue(ChavesTexto[k], out string? valor))
            {
                campos[k].Text = ChavesTexto[k].StartsWith(Strings.hO())
                    ? valor
                    : UiHelpers.FormatRounded(UiHelpers.GetDouble(valores, ChavesTexto[k], double.NaN), 4);
            }
        }
        // Two-way selectors become 1 only for a saved 1, and 0 otherwise. The regime selectors are
        // clamped to 0 to 2 with a default of 2, so a saved 5 becomes 2 and -1 becomes 0.
        cmbModoArea.SelectedIndex = (int)UiHelpers.GetDouble(valores, Strings.ho(), 0d) == 1 ? 1 : 0;
        cmbFonte.SelectedIndex = (int)UiHelpers.GetDouble(valores, Strings.Gh(), 0d) == 1 ? 1 : 0;
        cmbRegime.SelectedIndex = Math.Max(0, Math.Min(2, (int)UiHelpers.GetDouble(valores, Strings.hP(), 2d)));
        cmbVazaoMetodo.SelectedIndex = (int)UiHelpers.GetDouble(valores, Strings.hp(), 0d) == 1 ? 1 : 0;
        cmbRegimeAl.SelectedIndex = Math.Max(0, Math.Min(2, (int)UiHelpers.GetDouble(valores, Strings.hQ(), 2d)));
        chkAl.Checked = UiHelpers.GetBool(valores, Strings.hq(), true);
        chkPerfilAl.Checked = UiHelpers.GetBool(valores, Strings.GI(), false);
        // A saved horizon above 24 selects the weekly option. The default of 24 selects the daily
        // one.
        cmbHorizonte.SelectedIndex = (int)UiHelpers.GetDouble(valores, Strings.hR(), 24d) > 24 ? 1 : 0;
        for (int h = 0; h < 24; h++)
        {
            // Grid keys are a prefix followed by the hour number 0 to 23, one prefix per profile
            // column, rounded to 3 decimals.
            gradePerfil.Rows[h].Cells[1].Value = UiHelpers.FormatRounded(UiHelpers.GetDouble(valores, Strings.hr() + h.ToString(), double.NaN), 3);
            gradePerfil.Rows[h].Cells[2].Value = UiHelpers.FormatRounded(UiHelpers.GetDouble(valores, Strings.hS() + h.ToString(), double.NaN), 3);
        }
        // The suggested flow fills the pump rate only when no saved rate was loaded, so a saved
        // value always wins.
        if (txtVazao.Text.Length == 0 && ObterVazaoSugerida() > 0d)
        {
            txtVazao.Text = UiHelpers.FormatRounded(ObterVazaoSugerida(), 3);
        }
        if (txtPasso.Text.Length == 0)
        {
            txtPasso.Text = Strings.Ff();
        }
        if (txtPartidas.Text.Length == 0)
        {
            txtPartidas.Text = Strings.Gm();
        }
        if (txtHisterese.Text.Length == 0)
        {
            txtHisterese.Text = Strings.hs();
        }
        // The flag is cleared before the single visibility update; otherwise that update would
        // also return early.
        _carregando = false;
        AtualizarVisibilidade();
    }

    /// <summary>
    /// Numeric boxes are normalized by parsing and reformatting, and text boxes are saved raw.
    /// Selectors are saved as indices, check boxes and horizon as one of two strings, and the grid
    /// as 48 keyed cells.
    /// </summary>
    private void SalvarValores()
    {
        gradePerfil.EndEdit();
        var valores = new List<(string, string)>();
        TextBox[] campos = CamposTexto;
        for (int k = 0; k < ChavesTexto.Length; k++)
        {
            valores.Add((ChavesTexto[k], ChavesTexto[k].StartsWith(Strings.hO())
                ? campos[k].Text
                : UiHelpers.FormatDouble(UiHelpers.ParseNumber(campos[k].Text))));
        }
        valores.Add((Strings.ho(), cmbModoArea.SelectedIndex.ToString()));
        valores.Add((Strings.Gh(), cmbFonte.SelectedIndex.ToString()));
        valores.Add((Strings.hP(), cmbRegime.SelectedIndex.ToString()));
        valores.Add((Strings.hp(), cmbVazaoMetodo.SelectedIndex.ToString()));
        valores.Add((Strings.hQ(), cmbRegimeAl.SelectedIndex.ToString()));
        valores.Add((Strings.hq(), chkAl.Checked ? Strings.Ff() : Strings.i()));
        valores.Add((Strings.GI(), chkPerfilAl.Checked ? Strings.Ff() : Strings.i()));
        valores.Add((Strings.hR(), cmbHorizonte.SelectedIndex == 1 ? Strings.ht() : Strings.hT()));
        for (int h = 0; h < 24; h++)
        {
            valores.Add((Strings.hr() + h.ToString(), UiHelpers.FormatDouble(UiHelpers.GetCellNumber(gradePerfil, h, 1))));
            valores.Add((Strings.hS() + h.ToString(), UiHelpers.FormatDouble(UiHelpers.GetCellNumber(gradePerfil, h, 2))));
        }
        // Writes the list under the Strings.hU() heading to the same path that CarregarValores
        // reads.
        UiHelpers.WriteSettingsFile(SettingsPath, Strings.hU(), valores);
    }

    /// <summary>
    /// Loads an existing PumpSettings into the fields. It forces area mode because PumpSettings
    /// holds AreaFactor, not a volume, and txtVolume is left unchanged. Regimes are cast back to
    /// combo indices by their numeric value.
    /// </summary>
    internal void FillInputs(PumpSettings ent)
    {
        _carregando = true;
        cmbModoArea.SelectedIndex = 0;
        txtArea.Text = UiHelpers.FormatRounded(ent.AreaFactor, 4);
        txtNivelMax.Text = UiHelpers.FormatRounded(ent.MaxLevel, 3);
        txtNivelInicial.Text = UiHelpers.FormatRounded(ent.InitialLevel, 3);
        txtNivelMin.Text = UiHelpers.FormatRounded(ent.MinLevel, 3);
        txtHisterese.Text = UiHelpers.FormatRounded(ent.Hysteresis, 3);
        cmbFonte.SelectedIndex = !ent.PrimaryEnabled ? 1 : 0;
        txtVazao.Text = UiHelpers.FormatRounded(ent.PrimaryRate, 3);
        cmbRegime.SelectedIndex = (int)ent.PrimaryMode;
        txtHorario.Text = ent.PrimarySchedule;
        txtLiga.Text = UiHelpers.FormatRounded(ent.PrimaryOnLevel, 3);
        txtDesliga.Text = UiHelpers.FormatRounded(ent.PrimaryOffLevel, 3);
        cmbVazaoMetodo.SelectedIndex = ent.PrimaryUsesProfile ? 1 : 0;
        txtVazaoFixa.Text = UiHelpers.FormatRounded(ent.PrimaryFixedRate, 3);
        chkAl.Checked = ent.SecondaryEnabled;
        txtVazaoAl.Text = UiHelpers.FormatRounded(ent.SecondaryRate, 3);
        cmbRegimeAl.SelectedIndex = (int)ent.SecondaryMode;
        txtHorarioAl.Text = ent.SecondarySchedule;
        txtLigaAl.Text = UiHelpers.FormatRounded(ent.SecondaryOnLevel, 3);
        txtDesligaAl.Text = UiHelpers.FormatRounded(ent.SecondaryOffLevel, 3);
        chkPerfilAl.Checked = ent.SecondaryUsesProfile;
        cmbHorizonte.SelectedIndex = ent.HorizonHours > 24d ? 1 : 0;
        txtPasso.Text = UiHelpers.FormatRounded(ent.TimeStep, 3);
        txtPartidas.Text = UiHelpers.FormatRounded(ent.MaxStarts, 3);
        for (int h = 0; h < 24; h++)
        {
            gradePerfil.Rows[h].Cells[1].Value = UiHelpers.FormatRounded(ent.PrimaryHourlyRates[h], 3);
            gradePerfil.Rows[h].Cells[2].Value = UiHelpers.FormatRounded(ent.SecondaryHourlyRates[h], 3);
        }
        _carregando = false;
        AtualizarVisibilidade();
    }

    /// <summary>
    /// Index 0 is the chart, 1 the summary and 2 the hourly table, in the order CriarPainelDireito
    /// added them.
    /// </summary>
    internal void SetActiveTab(int indice)
    {
        abas.SelectTab(indice);
    }

    private void OnSelecaoAlterada(object? sender, EventArgs e)
    {
        AtualizarVisibilidade();
    }

    private void OnUsarVazaoSugerida(object? sender, EventArgs e)
    {
        // Only a positive suggested flow is copied, rounded to 3 decimals. Otherwise the rate box
        // is left unchanged.
        double vazao = ObterVazaoSugerida();
        if (vazao > 0d)
        {
            txtVazao.Text = UiHelpers.FormatRounded(vazao, 3);
        }
    }

    /// <summary>
    /// Saves the fields on close even when they were never calculated or failed validation, so
    /// unfinished input persists.
    /// </summary>
    private void OnFechar(object? sender, EventArgs e)
    {
        SalvarValores();
    }

    /// <summary>
    /// Accepting requires a successful recalculation from the current fields. DialogResult and
    /// Accepted are set only after that.
    /// </summary>
    private void OnAceitar(object? sender, EventArgs e)
    {
        if (!TryCalculate()) return;
        Accepted = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnExportar(object? sender, EventArgs e)
    {
        ExportarRelatorio();
    }

    private void OnSalvarGrafico(object? sender, EventArgs e)
    {
        // Recalculates only when no result exists yet. Otherwise the image shows the most recent
        // successful calculation, rendered at 1600 by 860.
        if (Result == null && !TryCalculate()) return;
        using var dlg = new SaveFileDialog
        {
            Filter = Strings.dG(),
            FileName = Strings.Ic(),
            InitialDirectory = ReportWriter.OutputFolder ?? ReportPaths.DefaultReportsFolder()
        };
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // Renders the on-screen chart control, so the image carries the axis titles set on it
            // rather than those of the report chart.
            File.WriteAllBytes(dlg.FileName, grafico.RenderToPng(1600, 860));
            lblStatus.Text = Strings.dH() + dlg.FileName;
        }
    }

    private void OnCopiar(object? sender, EventArgs e)
    {
        // Recalculates only when no report text exists yet. Clipboard failures are shown in the
        // status label instead of being thrown.
        if (ReportText == null && !TryCalculate()) return;
        try
        {
            Clipboard.SetText(ReportText!);
            lblStatus.Text = Strings.Fk();
        }
        catch (Exception ex)
        {
            lblStatus.Text = ex.Message;
        }
    }

    private void OnCalcular(object? sender, EventArgs e)
    {
        // The return value is not needed here, because TryCalculate already reports success or the
        // error in the status label.
        TryCalculate();
    }
}
