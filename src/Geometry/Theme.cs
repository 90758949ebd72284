using System.Drawing;
using System.Drawing.Drawing2D;

namespace Geometry
{
    /// <summary>Colours of the assistant and consent windows; the shared ones are the results window's.</summary>
    internal static class Theme
    {
        /// <summary>
        /// The shared colours are read from the results window, so both sets of windows stay
        /// matched.
        /// </summary>
        internal static readonly Color PrimaryColor = Hydraulics.MainForm.PrimaryColor;
        internal static readonly Color PrimaryDarkColor = Color.FromArgb(21, 40, 68);
        internal static readonly Color PrimaryLightColor = Color.FromArgb(234, 241, 251);
        internal static readonly Color TextColor = Hydraulics.MainForm.TextColor;
        internal static readonly Color MutedTextColor = Hydraulics.MainForm.MutedTextColor;
        internal static readonly Color BorderColor = Hydraulics.MainForm.BorderColor;
        internal static readonly Color SurfaceColor = Hydraulics.MainForm.BackgroundColor;

        /// <summary>A rectangle with rounded corners, arcs added clockwise from the top-left.</summary>
        internal static GraphicsPath RoundedRectanglePath(RectangleF bounds, float radius)
        {
            var path = new GraphicsPath();
            // Corner diameter: twice the radius, capped at the shorter side, and never below 1.
            // Radius 10 on a 100×15 rectangle gives 15, and radius 0 gives 1.
            float d = System.Math.Max(1f, System.Math.Min(radius * 2f, System.Math.Min(bounds.Width, bounds.Height)));
            // Angles are in degrees, clockwise from the positive x axis, with a 90-degree sweep
            // per corner. The figure joins consecutive arcs with straight edges.
            path.AddArc(bounds.X, bounds.Y, d, d, 180f, 90f);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270f, 90f);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
