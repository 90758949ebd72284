using System.Drawing;
using System.Windows.Forms;
using Hydraulics;

namespace Geometry
{
    /// <summary>
    /// The pump lab: chooses between the pump simulation (reservoir with filling and consumption
    /// pumps) and the fitting tally of equivalent lengths, without a model.
    /// </summary>
    internal sealed class MethodSelectionForm : Form
    {
        internal readonly Button PumpButton;
        internal readonly Button FittingsButton;

        /// <summary>
        /// Both tools open without a model, so they get null in place of one.
        /// </summary>
        public MethodSelectionForm()
        {
            Text = "ALVARIX - Laboratório de bombas";
            Font = new Font(Resources.Strings.cT(), 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = MainForm.BackgroundColor;
            ClientSize = new Size(420, 170);
            Controls.Add(new Label { Text = "Escolha a ferramenta:", Location = new Point(16, 14), AutoSize = true, ForeColor = MainForm.TextColor });
            PumpButton = new Button { Text = Resources.Strings.fn(), Bounds = new Rectangle(16, 40, 388, 36) };
            FittingsButton = new Button { Text = "Perdas localizadas (comprimentos equivalentes)", Bounds = new Rectangle(16, 84, 388, 36) };
            var close = new Button { Text = Resources.Strings.Dx(), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(324, 132, 80, 26) };
            // Each tool opens as a modal dialog owned by this form and is disposed when it closes.
            PumpButton.Click += (s, e) => { using (var form = new PumpSelectionForm(null)) form.ShowDialog(this); };
            // The dialog title reuses the button text.
            FittingsButton.Click += (s, e) => { using (var form = new ScoreForm(FittingsButton.Text, null, 0d, false)) form.ShowDialog(this); };
            Controls.AddRange(new Control[] { PumpButton, FittingsButton, close });
            // Closes on Escape as well as on Close, both with Cancel.
            CancelButton = close;
        }
    }
}
