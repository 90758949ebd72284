using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Geometry
{
    /// <summary>A white card with rounded corners and a thin border, on the surface colour.</summary>
    internal sealed class RoundedPanel : Panel
    {
        public RoundedPanel()
        {
            // The panel paints itself, double-buffered, and repaints completely on every resize,
            // so the rounded border does not smear.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.SurfaceColor;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset and the 2-pixel shrink keep the 1-pixel border inside the
            // client area. The corner radius is 10.
            using (GraphicsPath gp = Theme.RoundedRectanglePath(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 10))
            using (var b = new SolidBrush(Color.White))
            using (var pen = new Pen(Theme.BorderColor))
            {
                g.FillPath(b, gp);
                g.DrawPath(pen, gp);
            }
        }
    }
}
