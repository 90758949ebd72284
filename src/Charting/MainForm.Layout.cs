using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace Charting;

internal sealed partial class MainForm : Form
{
    private System.Windows.Forms.Control BuildLayout()
    {
        var contexto = new LayoutContext { Owner = this };

        var tabela_raiz = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(6, 8, 10, 8),
            BackColor = backgroundColor,
        };
        // Header and footer rows size to their content, and the split row takes all remaining
        // height.
        tabela_raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabela_raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tabela_raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tabela_raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var painel_topo = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        // Controls appear in this order and wrap on a narrow window, each label coming just before
        // its field.
        painel_topo.Controls.AddRange(new Control[]
        {
            this.CreateCaption(Strings.BoV(), true), fileNameBox, headingLink,
            this.CreateCaption(Strings.cV(), false), descriptionTextBox,
            this.CreateCaption(Strings.Bov(), true), categoryCombo, this.CreateCaption(Strings.BoW(), false), unitComboBox
        });
        headingLink.LinkClicked += contexto.OnLinkClicked;
        tabela_raiz.Controls.Add(painel_topo, 0, 0);

        fileNameBox.TextChanged += contexto.OnLinkRefresh;
        unitComboBox.SelectedIndexChanged += contexto.OnPaletteSelected;
        categoryCombo.SelectedIndexChanged += contexto.OnTemplateSelected;

        // With Panel2 fixed, resizing the window only widens or narrows the preview side, and the
        // tabs keep their width.
        mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            SplitterDistance = 440,
            BackColor = backgroundColor,
            FixedPanel = FixedPanel.Panel2,
        };

        contexto.LayoutTable = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
        };
        // Rows hold the view buttons, the hint panel and the canvas, which gets all leftover
        // height.
        contexto.LayoutTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contexto.LayoutTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        contexto.LayoutTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        contexto.LayoutTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        contexto.FlowPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = true,
        };
        // This array sets the left-to-right order of the view buttons.
        foreach (var v in new[]
                 { global::Geometry.IsometricPainter.Vista.Isometrica, global::Geometry.IsometricPainter.Vista.Frente, global::Geometry.IsometricPainter.Vista.Lateral, global::Geometry.IsometricPainter.Vista.Topo })
        {
            // Tag carries the view so that one shared click handler can tell which button fired.
            // Only the isometric view gets a resource caption; the other views show their enum
            // name.
            var b = new Button
            {
                Text = v == global::Geometry.IsometricPainter.Vista.Isometrica ? Strings.Bow() : v.ToString(),
                AutoSize = true,
                Tag = v,
            };
            b.Click += contexto.OnViewButtonClicked;
            contexto.FlowPanel.Controls.Add(b);
        }
        var btn_previa_3d = new Button { Text = Strings.BoX(), AutoSize = true };
        btn_previa_3d.Click += contexto.OnRefreshClicked;
        this.toolTip.SetToolTip(btn_previa_3d, Strings.Box());
        contexto.FlowPanel.Controls.Add(btn_previa_3d);
        showHiddenBox.CheckedChanged += contexto.OnViewportInvalidated;
        this.toolTip.SetToolTip(showHiddenBox, Strings.BoY());
        contexto.FlowPanel.Controls.Add(showHiddenBox);
        contexto.FlowPanel.Controls.Add(new Label
        {
            Text = Strings.Boy(), AutoSize = true,
            ForeColor = Color.DimGray, Margin = new Padding(4, 8, 0, 0)
        });
        contexto.LayoutTable.Controls.Add(contexto.FlowPanel, 0, 0);

        hintPanel.Controls.AddRange(new Control[] { hintLabel });
        contexto.LayoutTable.Controls.Add(hintPanel, 0, 1);

        chartPanel.Dock = DockStyle.Fill;
        chartPanel.Paint += contexto.OnCanvasPaint;
        chartPanel.MouseDown += contexto.OnCanvasMouseDown;
        chartPanel.MouseMove += contexto.OnCanvasMouseDrag;
        chartPanel.MouseUp += contexto.OnCanvasMouseUp;
        contexto.LayoutTable.Controls.Add(chartPanel, 0, 2);
        mainSplit.Panel1.Controls.Add(contexto.LayoutTable);

        // Resize is hooked only after every row of the preview table has been filled.
        contexto.LayoutTable.SizeChanged += contexto.OnLayoutResized;

        //abas principais de seleção (direita)
        basicTab = new TabPage(Strings.BoZ())
        { Padding = new Padding(2) };
        basicTab.Controls.Add(primaryGrid);

        issuesTab = new TabPage(Strings.Boz())
        { Padding = new Padding(2) };
        issuesTab.Controls.Add(BuildLayout2());

        detailTab = new TabPage(Strings.ak())
        { Padding = new Padding(2) };
        var tlp_painel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
        };
        // The grid takes all the height, and the button strip below sizes to its buttons.
        tlp_painel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tlp_painel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlp_painel.Controls.Add(tertiaryGrid, 0, 0);
        var flp_painel = new FlowLayoutPanel { AutoSize = true };
        var btn_p_sel = new Button { Text = Strings.BPA(), AutoSize = true };
        btn_p_sel.Click += contexto.OnAddItemClicked;
        var btn_p_ins = new Button { Text = Strings.BPa(), AutoSize = true };
        btn_p_ins.Click += contexto.OnRemoveItemClicked;
        var btn_p_rem = new Button { Text = Strings.BPB(), AutoSize = true };
        btn_p_rem.Click += contexto.OnApplyClicked;
        flp_painel.Controls.AddRange(new Control[] { btn_p_sel, btn_p_ins, btn_p_rem });
        tlp_painel.Controls.Add(flp_painel, 0, 1);
        detailTab.Controls.Add(tlp_painel);

        fourthTab = new TabPage(Strings.eS())
        { Padding = new Padding(2) };
        fourthTab.Controls.Add(layersListBox);

        fifthTab = this.BuildHistoryTab();

        tabs.TabPages.AddRange(new[]
        {
            basicTab, issuesTab, detailTab, fourthTab, fifthTab
        });
        mainSplit.Panel2.Controls.Add(tabs);

        tabela_raiz.Controls.Add(mainSplit, 0, 1);
        // The distance is applied again once the split sits in the root table, since its size
        // there differs from the unparented default. SplitContainer throws when the distance falls
        // outside what the current width and panel minimum sizes allow. In that case the exception
        // is dropped and the earlier distance stays.
        try
        {
            mainSplit.SplitterDistance = 440;
        }
        catch { }

        var flp_rodape = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // When the form is shown modally, DialogResult.Cancel closes it without any handler.
        var btn_cancelar = new Button { Text = Strings.Dx(), AutoSize = true, DialogResult = DialogResult.Cancel };
        actionButton.Click += contexto.OnCloseClicked;
        flp_rodape.Controls.AddRange(new Control[]
        {
            autoCheckBox, includeDetailsBox, actionButton, btn_cancelar, helpLink
        });
        helpLink.LinkClicked += contexto.OnLinkClicked2;
        // This also makes Esc trigger the cancel button.
        this.CancelButton = btn_cancelar; //esc fecha o dialogo
        tabela_raiz.Controls.Add(flp_rodape, 0, 3);

        this.BuildColumns();
        return tabela_raiz;
    }
}
