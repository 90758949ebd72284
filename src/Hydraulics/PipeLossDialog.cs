using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Calculator;

namespace Hydraulics
{
    /// <summary>
    /// Curva do sistema x curva da bomba. A curva do sistema é a altura total do recalque
    /// calculado (HydraulicAnalysis.GetTotalPressureAt) e o NPSH disponível sai de
    /// GetPressureAtFlow; a curva da bomba é ajustada aos pontos digitados (vazão em m³/h, altura
    /// em m e, se houver, rendimento em % e NPSH requerido em m). O ponto de operação, com uma ou
    /// mais bombas em paralelo ou em série, vem de CurveCalculator.
    /// </summary>
    internal sealed class PipeLossDialog : Form
    {
        private readonly HydraulicAnalysis analysis;
        private readonly TextBox modelBox;
        private readonly DataGridView pointsGrid;
        private readonly NumericUpDown pumpCountBox;
        private readonly ComboBox arrangementCombo;
        private readonly TextBox resultBox;
        private readonly ChartControl chart;
        private ReportData result;
        private bool confirmed;
        private ValueSetBuilder document;
        private string reportText;

        public PipeLossDialog(HydraulicAnalysis analysis)
        {
            this.analysis = analysis;
            Text = "Curva do sistema e da bomba";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(980, 620);
            BackColor = MainForm.BackgroundColor;

            var left = new Panel { Dock = DockStyle.Left, Width = 400, Padding = new Padding(10) };
            left.Controls.Add(new Label { Text = "Modelo da bomba:", Location = new Point(10, 14), AutoSize = true });
            modelBox = UiHelpers.CreateTextBox("Bomba");
            modelBox.TextAlign = HorizontalAlignment.Left;
            modelBox.SetBounds(150, 10, 230, 24);
            left.Controls.Add(modelBox);
            left.Controls.Add(new Label { Text = "Número de bombas:", Location = new Point(10, 46), AutoSize = true });
            pumpCountBox = new NumericUpDown { Minimum = 1, Maximum = 6, Value = 1, Location = new Point(150, 42), Width = 60 };
            left.Controls.Add(pumpCountBox);
            left.Controls.Add(new Label { Text = "Associação:", Location = new Point(10, 78), AutoSize = true });
            arrangementCombo = UiHelpers.CreateComboBox("Paralelo", "Série");
            arrangementCombo.SetBounds(150, 74, 120, 24);
            left.Controls.Add(arrangementCombo);
            left.Controls.Add(new Label { Text = "Pontos da curva da bomba (Ctrl+V cola do Excel):", Location = new Point(10, 110), AutoSize = true });
            pointsGrid = UiHelpers.CreateGrid("Vazão (m³/h)", "Altura (m)", "Rendimento (%)", "NPSHr (m)");
            pointsGrid.SetBounds(10, 130, 370, 230);
            // Starts with 8 empty rows for typing or pasting points.
            pointsGrid.Rows.Add(8);
            left.Controls.Add(pointsGrid);
            resultBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
            resultBox.SetBounds(10, 370, 370, 180);
            left.Controls.Add(resultBox);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 0, 10, 0) };
            Button cancelButton = UiHelpers.CreateButton("Cancelar", primary: false);
            // Together with CancelButton, this makes Esc close the dialog. The confirm button has
            // no DialogResult, so it can only close through Confirm.
            cancelButton.DialogResult = DialogResult.Cancel;
            Button confirmButton = UiHelpers.CreateButton("Confirmar", primary: true);
            confirmButton.Click += (s, e) => Confirm();
            Button calculateButton = UiHelpers.CreateButton("Calcular", primary: false);
            calculateButton.Click += (s, e) => Calculate();
            buttons.Controls.AddRange(new Control[] { cancelButton, confirmButton, calculateButton });

            chart = new ChartControl { Dock = DockStyle.Fill, XAxisTitle = "Vazão (m³/h)", YAxisTitle = "Altura (m)" };
            // The Fill control is added before the docked panels so that it gets only the space
            // they leave.
            Controls.Add(chart);
            Controls.Add(left);
            Controls.Add(buttons);
            CancelButton = cancelButton;
        }

        /// <summary>Resultado do último cálculo (null antes do primeiro).</summary>
        public ReportData Result()
        {
            return result;
        }

        public bool IsConfirmed()
        {
            return confirmed;
        }

        public ValueSetBuilder Document()
        {
            return document;
        }

        public string ReportText()
        {
            return reportText;
        }

        /// <summary>
        /// Lê os pontos, ajusta a curva e acha o ponto de operação. Devolve false quando não há
        /// ponto de operação (os motivos ficam na caixa de resultado).
        /// </summary>
        internal bool Calculate()
        {
            // A blank or all-space model name falls back to "Bomba".
            var model = new QuadraticModel { ModelName = modelBox.Text.Trim().Length > 0 ? modelBox.Text.Trim() : "Bomba" };
            // Rows whose flow or head is empty or not a number are skipped, so blank rows can be
            // left in the grid. Each point is [flow, head, efficiency, NPSHr], and the last two
            // may be NaN.
            for (int row = 0; row < pointsGrid.Rows.Count; row++)
            {
                double flow = UiHelpers.GetCellNumber(pointsGrid, row, 0);
                double head = UiHelpers.GetCellNumber(pointsGrid, row, 1);
                if (!double.IsNaN(flow) && !double.IsNaN(head))
                {
                    model.Points.Add(new[] { flow, head, UiHelpers.GetCellNumber(pointsGrid, row, 2), UiHelpers.GetCellNumber(pointsGrid, row, 3) });
                }
            }
            // Index 1 ("Série") means series. Index 0, or no selection (-1), means parallel. The
            // count is limited to 1–6 by pumpCountBox.
            var batch = new ModelBatch
            {
                IsSorted = arrangementCombo.SelectedIndex == 1,
                ModelCount = (int)pumpCountBox.Value,
                BaseModels = { model },
                PrimaryFunction = analysis.GetTotalPressureAt,
                Margin = analysis.FlowPerHour,
                Fraction = analysis.Settings.SuctionHeight
            };
            // Only a value at zero flow is checked. If GetPressureAtFlow later returns null for
            // another flow, .Value throws InvalidOperationException.
            if (analysis.GetPressureAtFlow(0.0).HasValue)
            {
                batch.SecondaryFunction = q => analysis.GetPressureAtFlow(q).Value;
            }
            // Must run first, because BuildText, ConfigureChart and BuildDocument all read result.
            result = CurveCalculator.Calculate(batch);
            reportText = BuildText(batch);
            // The report uses "\n", and the multiline TextBox breaks lines only on
            // Environment.NewLine.
            resultBox.Text = reportText.Replace("\n", Environment.NewLine);
            ConfigureChart(chart);
            document = BuildDocument();
            return result.PrimaryOptions.IsEnabled;
        }

        private void Confirm()
        {
            // Recalculates so the confirmed result matches the current inputs. The dialog stays
            // open when there is no operating point.
            if (!Calculate())
            {
                return;
            }
            confirmed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ConfigureChart(ChartControl target)
        {
            // Clears the previous curves so that repeated calculations don't stack them.
            target.Series.Clear();
            target.Points.Clear();
            target.Series.Add(new ChartControl.LineSeries { Name = "Sistema", Points = result.Rows, Color = MainForm.FailColor });
            Color[] colors = { MainForm.PrimaryColor, MainForm.AccentColor, MainForm.PositiveColor, MainForm.WarningColor };
            for (int i = 0; i < result.NamedSeries.Count; i++)
            {
                // The four colours repeat, so a fifth curve reuses the first colour.
                target.Series.Add(new ChartControl.LineSeries { Name = result.NamedSeries[i].Item1, Points = result.NamedSeries[i].Item2, Color = colors[i % colors.Length] });
            }
            if (result.ExtraRows.Count > 0)
            {
                target.Series.Add(new ChartControl.LineSeries { Name = "Associação", Points = result.ExtraRows, Color = MainForm.PrimaryColor, Dashed = true });
            }
            if (result.PrimaryOptions.IsEnabled)
            {
                // Tolerance is the flow and Scale is the head, matching the Q and H printed in
                // BuildText.
                target.Points.Add(new ChartControl.DataPoint { Label = "Ponto de operação", X = result.PrimaryOptions.Tolerance, Y = result.PrimaryOptions.Scale, Color = MainForm.FailColor, LabelAbove = true });
            }
            target.FixedMinX = 0d;
            // Axis limits are fixed only when the result gives a positive maximum; otherwise they
            // are left null.
            target.FixedMaxX = result.Precision > 0 ? result.Precision : (double?)null;
            target.FixedMinY = 0d;
            target.FixedMaxY = result.Offset > 0 ? result.Offset : (double?)null;
            target.Invalidate();
        }

        private IEnumerable<string[]> OperatingRows()
        {
            // Only enabled points are listed, with OptionsList before Candidates. The six columns
            // match the table header in BuildDocument.
            return result.OptionsList.Concat(result.Candidates).Where(p => p.IsEnabled).Select(p => new[]
            {
                p.Title,
                UiHelpers.FormatNumber(p.Tolerance, 2),
                UiHelpers.FormatNumber(p.Scale, 2),
                UiHelpers.FormatNullableNumber(p.XMax, 2),
                UiHelpers.FormatNullableNumber(p.YMax, 2),
                UiHelpers.FormatNullableNumber(p.Threshold, 2)
            });
        }

        private string BuildText(ModelBatch batch)
        {
            var sb = new StringBuilder();
            sb.Append("CURVA DO SISTEMA E DA BOMBA\n");
            sb.Append("Bombas: " + batch.ModelCount + (batch.IsSorted ? " em série" : " em paralelo") + "; vazão de projeto " + UiHelpers.FormatNumber(analysis.FlowPerHour, 2) + " m³/h\n");
            // Example: Baseline 12, Step 0.00500 and Spacing 1.852 give H = 12 + 0.005·40^1.852 ≈
            // 16.63 m at 40 m³/h. Step gets five decimals because it is small.
            sb.Append("Sistema: H = " + UiHelpers.FormatNumber(result.Baseline, 2) + " + " + UiHelpers.FormatNumber(result.Step, 5) + "·Q^" + UiHelpers.FormatNumber(result.Spacing, 3) + "\n");
            if (result.PrimaryOptions.IsEnabled)
            {
                sb.Append("Ponto de operação: Q = " + UiHelpers.FormatNumber(result.PrimaryOptions.Tolerance, 2) + " m³/h, H = " + UiHelpers.FormatNumber(result.PrimaryOptions.Scale, 2) + " m\n");
            }
            foreach (string[] row in OperatingRows())
            {
                sb.Append(row[0] + ": Q = " + row[1] + " m³/h, H = " + row[2] + " m, P = " + row[3] + " kW, NPSHr = " + row[4] + " m, NPSHd = " + row[5] + " m\n");
            }
            foreach ((int level, string text) in result.Codes)
            {
                // 2 or above is an error and 1 is a warning; any other level, including a negative
                // one, is a note.
                sb.Append((level >= 2 ? "ERRO: " : level == 1 ? "AVISO: " : "NOTA: ") + text + "\n");
            }
            foreach (string label in result.Labels)
            {
                sb.Append(label + "\n");
            }
            return sb.ToString();
        }

        private ValueSetBuilder BuildDocument()
        {
            var doc = new ValueSetBuilder { Delimiter = "Curva do sistema e da bomba" };
            doc.AddLabel("Ponto de operação");
            // One width for each of the six headers and row cells.
            doc.AddTable(new[] { 3600, 2000, 2000, 2000, 2000, 2000 }, new[] { "Bomba", "Q (m³/h)", "H (m)", "P (kW)", "NPSHr (m)", "NPSHd (m)" }, OperatingRows().ToList());
            // A separate chart is rendered at a fixed 1600×820, so the image does not depend on
            // the on-screen chart's size.
            var image = new ChartControl { XAxisTitle = chart.XAxisTitle, YAxisTitle = chart.YAxisTitle };
            ConfigureChart(image);
            doc.AddData(image.RenderToPng(1600, 820), 1600, 820);
            foreach ((int level, string text) in result.Codes)
            {
                doc.AddConditional(level, text);
            }
            foreach (string label in result.Labels)
            {
                doc.AddText(label);
            }
            return doc;
        }
    }
}
