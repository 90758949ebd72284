using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Geometry
{
    /// <summary>The round send button: an arrow when idle, a stop square while a request runs.</summary>
    internal class ExpandToggle : Button
    {
        private bool expanded;

        public ExpandToggle()
        {
            // User painting is needed for the round face; double buffering keeps it from
            // flickering when it repaints on each state change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            FlatStyle = FlatStyle.Flat;
            Size = new Size(40, 40);
            Cursor = Cursors.Hand;
        }

        public void SetExpanded(bool value)
        {
            expanded = value;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's colour lets the corners outside the circle blend into the
            // surroundings.
            g.Clear(Parent?.BackColor ?? Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(Enabled ? (expanded ? Theme.PrimaryDarkColor : Theme.PrimaryColor) : Theme.BorderColor))
                g.FillEllipse(brush, 1, 1, Width - 3, Height - 3);
            float cx = Width / 2f, cy = Height / 2f;
            if (expanded)
            {
                // The stop square is 12 px and centred.
                g.FillRectangle(Brushes.White, cx - 6, cy - 6, 12, 12);
                return;
            }
            using (var pen = new Pen(Color.White, 2.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                g.DrawLine(pen, cx, cy + 8, cx, cy - 8);
                // The arrow head is 14 px wide, and its tip meets the 16 px shaft.
                g.DrawLines(pen, new[] { new PointF(cx - 7, cy - 1), new PointF(cx, cy - 8), new PointF(cx + 7, cy - 1) });
            }
        }
    }
}
