using System.Drawing;
using System.Windows.Forms;

namespace Geometry
{
    /// <summary>A panel with a one-pixel border line along its bottom edge.</summary>
    internal class BottomBorderPanel : Panel
    {
        public BottomBorderPanel()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.BorderColor))
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }
}
