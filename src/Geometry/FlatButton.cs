using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Geometry
{
    /// <summary>A flat rounded button sized to its text; a selected button is drawn in the light primary colour.</summary>
    internal class FlatButton : Button
    {
        private bool selected;
        private bool hover;

        public FlatButton(string text, Font font)
        {
            // ResizeRedraw repaints the whole face whenever the size changes with the text.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            FlatStyle = FlatStyle.Flat;
            Font = font;
            Cursor = Cursors.Hand;
            Margin = new Padding(0, 0, 6, 6);
            Text = text;
        }

        public Color NormalBackColor { get; set; } = Color.White;
        public Color BorderColor { get; set; } = Theme.BorderColor;
        public Color TextColor { get; set; } = Theme.TextColor;
        public int CornerRadius { get; set; } = 6;

        public void SetSelected(bool value)
        {
            selected = value;
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The width follows the text, with 12 px on each side.
            Size text = TextRenderer.MeasureText(Text ?? string.Empty, Font);
            // A text 60 px wide and 15 px high gives an 84 × 24 button; the height never drops
            // below 24 px.
            Size = new Size(text.Width + 24, Math.Max(24, text.Height + 8));
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour hides the corners outside the rounded shape.
            g.Clear(Parent?.BackColor ?? BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Selection takes precedence over hover.
            Color back = selected ? Theme.PrimaryLightColor : hover ? Hydraulics.MainForm.StripeColor : NormalBackColor;
            // The half-pixel offset puts the 1 px border on whole pixels, and shrinking by 1.5
            // keeps its right and bottom edges inside the control.
            using (GraphicsPath path = Theme.RoundedRectanglePath(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), CornerRadius))
            using (var brush = new SolidBrush(Enabled ? back : Theme.SurfaceColor))
            using (var pen = new Pen(selected ? Theme.PrimaryColor : BorderColor))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            // A disabled button always uses the muted text colour, even when selected.
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? (selected ? Theme.PrimaryDarkColor : TextColor) : Theme.MutedTextColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
