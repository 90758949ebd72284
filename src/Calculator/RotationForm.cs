using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Calculator
{
    /// <summary>
    /// Pede o angulo de rotacao (em graus) do elemento sobre o eixo do conector escolhido.
    /// Depois de fechado com OK, o chamador le Value.
    /// </summary>
    internal sealed class RotationForm : Form
    {
        private readonly TextBox angleText;
        /// <summary>
        /// Starts as the degrees passed in, so Cancel or closing the window returns the starting
        /// angle unchanged.
        /// </summary>
        private double value;

        public double Value()
        {
            return this.value;
        }

        public RotationForm(string elementText, string connectorText, double degrees)
        {
            this.value = degrees;

            this.SuspendLayout();
            // Layout below is in pixels at 96 DPI; Dpi mode scales the sizes and positions on
            // screens with other settings.
            this.AutoScaleDimensions = new SizeF((float)96, (float)96);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font(Resources.Strings.cT(), (float)9);
            this.Text = Resources.Strings.CB();
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(400, 150);

            var elementLabel = new Label { Text = elementText, Location = new Point(14, 10), Size = new Size(372, 20) };
            var connectorLabel = new Label { Text = connectorText, Location = new Point(14, 32), Size = new Size(372, 20) };
            var angleLabel = new Label { Text = "Ângulo (graus):", Location = new Point(14, 66), AutoSize = true };

            this.angleText = new TextBox
            {
                Text = degrees.ToString(CultureInfo.InvariantCulture),
                Location = new Point(130, 63),
                Size = new Size(120, 23)
            };

            var okButton = new Button
            {
                Text = Resources.Strings.FN(),
                DialogResult = DialogResult.OK,
                Location = new Point(228, 110),
                Size = new Size(75, 28)
            };
            var cancelButton = new Button
            {
                Text = Resources.Strings.Lk(),
                DialogResult = DialogResult.Cancel,
                Location = new Point(311, 110),
                Size = new Size(75, 28)
            };

            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            this.Controls.AddRange(new Control[] { elementLabel, connectorLabel, angleLabel, this.angleText, okButton, cancelButton });
            this.ResumeLayout(true);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // O texto aceita virgula ou ponto e o simbolo de grau; fora de +-3600 nao fecha com OK.
            if (this.DialogResult == DialogResult.OK)
            {
                if (!VectorMath.TryParseBearing(this.angleText.Text, out double lido))
                {
                    MessageBox.Show(this, "Ângulo inválido: " + this.angleText.Text, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Cancelling the close keeps the dialog open so the user can correct the text.
                    e.Cancel = true;
                    // Resets the result so the form is no longer marked as accepted after the
                    // rejected attempt.
                    this.DialogResult = DialogResult.None;
                    return;
                }
                // Value changes only on an accepted close with text that parses.
                this.value = lido;
            }
            base.OnFormClosing(e);
        }
    }
}
