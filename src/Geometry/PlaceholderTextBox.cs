using System.Drawing;
using System.Windows.Forms;

namespace Geometry
{
    /// <summary>A text box that shows a grey hint while it is empty.</summary>
    internal class PlaceholderTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string placeholder;

        public string Placeholder
        {
            get => placeholder;
            set { placeholder = value; Invalidate(); }
        }

        protected override void WndProc(ref Message m)
        {
            // The base control paints first, so the hint is drawn over the empty box afterwards.
            // Drawing before the base call would be painted over.
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && TextLength == 0 && !string.IsNullOrEmpty(placeholder))
            {
                using (Graphics g = CreateGraphics())
                    TextRenderer.DrawText(g, placeholder, Font, new Rectangle(1, 1, Width - 2, Height - 2), Theme.MutedTextColor, BackColor,
                        TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak);
            }
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            // Repaints on every change, so the hint goes away with the first typed character and
            // comes back when the box is emptied.
            Invalidate();
        }
    }
}
