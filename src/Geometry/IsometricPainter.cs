/*
 * Draws a model as a shaded raster with vector marks on top. DrawScene turns the view into two
 * rotation angles and has ContourMap build a raster the size of the target rectangle, which it
 * copies onto the Graphics. It then draws dashed edges of hidden shapes, one arrow and caption per
 * anchor, and a caption naming the view. RenderImage and CreateProjection first build the model
 * and paths from chart settings through ShapeBuilder. ProjectionContext pairs the raster with the
 * bounds, so its Raster must be set before any point is mapped to the screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Charting;

namespace Geometry;

/// <summary>Render da topologia: raster sombreado com sobreposição vetorial (marcadores tracejados e cruzamentos).</summary>
internal static class IsometricPainter
{
    private static readonly System.Globalization.CultureInfo InvariantCulture = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Degrees-to-radians factor (π/180), applied at the end of VistaAngulos.
    /// </summary>
    private const double DEG = 0.017453292519943295;

    public enum Vista
    {
        Isometrica = 0,
        Frente = 1, // look along +Y : plan X horizontal, Z up
        Lateral = 2, // look along +X : plan Y horizontal, Z up
        Topo = 3 // look along -Z : plan X right, plan Y up
    }

    /// <summary>
    /// Picks the two rotation angles for a view and returns them in radians. Only the isometric
    /// view uses spin: spin 10 gives rz = 45° ≈ 0.785 rad with rx = 28°. Frente uses no rotation,
    /// Lateral turns 90° about Z, and Topo tilts 90°.
    /// </summary>
    private static void VistaAngulos(Vista v, double spin, out double rz, out double rx)
    {
        switch (v)
        {
            case Vista.Frente:
                rz = 0;
                rx = 0;
                break;
            case Vista.Lateral:
                rz = 90;
                rx = 0;
                break;
            case Vista.Topo:
                rz = 0;
                rx = 90;
                break;
            default:
                rz = 35.0 + spin;
                rx = 28.0;
                break;
        }
        rz *= DEG;
        rx *= DEG;
    }

    /// <summary>
    /// Rotates by rz about Z, then by rx about the horizontal axis; X and Y are screen axes and Z
    /// is depth. For example, Topo (rz 0, rx 90°) takes (0,1,0) to X 0, Y 1, Z ≈ 0, so plan Y
    /// points up.
    /// </summary>
    private static RotatedPoint Proj(Vector3 M, double rz, double rx)
    {
        double x = M.X * Math.Cos(rz) + M.Y * Math.Sin(rz);
        double f = -M.X * Math.Sin(rz) + M.Y * Math.Cos(rz);
        return new RotatedPoint
        {
            X = x,
            Y = M.Z * Math.Cos(rx) + f * Math.Sin(rx),
            Z = f * Math.Cos(rx) - M.Z * Math.Sin(rx)
        };
    }

    /// <summary>
    /// Newell's method: adds the cross terms of every edge, including the closing edge back to the
    /// first point, then normalizes. For (0,0,0),(1,0,0),(0,1,0) only sz gets a term, 1, which
    /// gives (0,0,1) for counter-clockwise order.
    /// </summary>
    private static Vector3 Normal(List<Vector3> pts)
    {
        double sx = 0, sy = 0, sz = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p0 = pts[i];
            Vector3 p1 = pts[(i + 1) % pts.Count];
            sx += (p0.Y - p1.Y) * (p0.Z + p1.Z);
            sy += (p0.Z - p1.Z) * (p0.X + p1.X);
            sz += (p0.X - p1.X) * (p0.Y + p1.Y);
        }

        return new Vector3(sx, sy, sz).Normalized;
    }

    public static void DrawScene(Graphics g, Rectangle rect, List<Shape> paths, Vista view = Vista.Isometrica,
        double spin = 0, string label = null, IList<Anchor> cruzamentos = null,
        ICollection<string> cruzFlagged = null, bool mostrarDiametros = false, string raster = null)
    {
        ProjectionContext context = new()
        {
            Bounds = rect
        };
        // A rectangle under 4 px wide or high draws nothing at all.
        if (context.Bounds.Width < 4 || context.Bounds.Height < 4)
        {
            return;
        }

        // With no paths, only a gradient background and a centered message are drawn; no raster is
        // built.
        if (paths == null || paths.Count == 0)
        {
            using (LinearGradientBrush lb = new(context.Bounds, Color.FromArgb(250, 251, 253), Color.FromArgb(228, 232, 238), 90f))
            {
                g.FillRectangle(lb, context.Bounds);
            }

            using (Font f = new(Resources.Strings.FontName(), 10f))
            {
                DrawCentered(g, Resources.Strings.EmptyPreviewMessage(), f, context.Bounds);
            }

            return;
        }

        VistaAngulos(view, spin, out double rz, out double rx);
        // The raster matches the bounds in size, so it is drawn unscaled at the rectangle's
        // top-left corner.
        context.Raster = ContourMap.Create(paths, context.Bounds.Width, context.Bounds.Height, rz, rx, mostrarDiametros, raster, cruzFlagged, 2);
        using (Bitmap bmp = ToBitmap(context.Raster))
        {
            g.DrawImageUnscaled(bmp, context.Bounds.Left, context.Bounds.Top);
        }

        // vector overlay on top of raster: dashed markers for the hidden shapes.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Maps through context.Raster, so this must come after the raster is assigned above.
        Func<Vector3, PointF> toScreen = new(context.ToScreenPoint);
        using (Pen pen = new(Color.FromArgb(200, 200, 70, 50), 1f))
        {
            pen.DashStyle = DashStyle.Dash;
            foreach (Shape path in paths)
            {
                // Only hidden shapes with at least three points get markers. Each edge, including
                // the closing one, is split into 12 pieces, and a piece is drawn only when the
                // raster reports its midpoint visible with the argument 3.0.
                if (!path.IsHidden || path.Points.Count < 3)
                {
                    continue;
                }

                for (int i = 0; i < path.Points.Count; i++)
                {
                    Vector3 pt2 = path.Points[i];
                    Vector3 pt3 = path.Points[(i + 1) % path.Points.Count];
                    for (int j = 0; j < 12; j++)
                    {
                        Vector3 pt4 = pt2 + (pt3 - pt2) * (j / 12d);
                        Vector3 pt5 = pt2 + (pt3 - pt2) * ((j + 1) / 12d);
                        if (context.Raster.IsVisible((pt4 + pt5) * 0.5, 3.0))
                        {
                            g.DrawLine(pen, toScreen(pt4), toScreen(pt5));
                        }
                    }
                }
            }
        }

        // Por cruzamento: seta a partir da posição, na direção da tangente, com rótulo na ponta.
        // Sinalizados: vermelho, com círculo na origem.
        if (cruzamentos != null)
        {
            using (Font fontCruz = new(Resources.Strings.FontName(), 7.5f, FontStyle.Bold))
            using (SolidBrush brushLink = new(Color.FromArgb(20, 70, 160)))
            using (SolidBrush brushFlag = new(Color.FromArgb(200, 20, 20)))
            using (Pen penLink = new(Color.FromArgb(20, 70, 160), 1.6f) { EndCap = LineCap.ArrowAnchor })
            using (Pen penFlag = new(Color.FromArgb(200, 20, 20), 2f) { EndCap = LineCap.ArrowAnchor })
            {
                foreach (Anchor c in cruzamentos)
                {
                    string lab = c.Vertex?.Name ?? Resources.Strings.Empty();
                    // Flag state depends on the name, so every anchor sharing a name in
                    // cruzFlagged is flagged together.
                    bool flagged = cruzFlagged != null && cruzFlagged.Contains(lab);
                    Pen pen = flagged ? penFlag : penLink;
                    PointF facePF = toScreen(c.Position);
                    // Arrow length is 1.4 × Weight, or 1.4 × 40 = 56 when Weight is not positive,
                    // with a minimum of 30. Weight 10 gives 14, raised to 30; Weight 50 gives 70.
                    double len = Math.Max(30.0, (c.Weight > 0 ? c.Weight : 40.0) * 1.4);
                    PointF arrowPF = toScreen(c.Position + c.Tangent * len);
                    g.DrawLine(pen, facePF, arrowPF);
                    if (flagged)
                    {
                        g.DrawEllipse(pen, facePF.X - 5f, facePF.Y - 5f, 10f, 10f);
                    }

                    // Fixed anchors show the prefix and the weight formatted with invariant
                    // culture; others show the no-diameter text, and flagged ones also get the
                    // suffix.
                    string rotaux = (c.IsFixed
                                        ? Resources.Strings.DiameterPrefix() + c.Weight.ToString(Resources.Strings.DiameterFormat(), InvariantCulture)
                                        : Resources.Strings.NoDiameterText())
                                    + (flagged ? Resources.Strings.FlaggedSuffix() : Resources.Strings.Empty());
                    // The caption starts 2 px right of the arrow tip and 6 px above it.
                    g.DrawString(lab + rotaux, fontCruz, flagged ? brushFlag : brushLink,
                        arrowPF.X + 2f, arrowPF.Y - 6f);
                }
            }
        }

        using (Font brand = new Font(Resources.Strings.FontName(), 8.5f))
        using (SolidBrush br = new(Color.FromArgb(60, 66, 80)))
        {
            // Any view not listed, which here can only be Topo, gets the top view name.
            string text = view switch
            {
                Vista.Lateral => Resources.Strings.LateralViewName(),
                Vista.Frente => Resources.Strings.FrontViewName(),
                Vista.Isometrica => Resources.Strings.IsometricViewName(),
                _ => Resources.Strings.TopViewName()
            };
            // The caption sits 6 px in from the left and 18 px above the bottom, with the
            // highlight suffix and the separator plus label only when they apply.
            g.DrawString(text + (mostrarDiametros
                    ? Resources.Strings.HighlightSuffix()
                    : Resources.Strings.Empty()) + (string.IsNullOrEmpty(label) ? Resources.Strings.Empty() : Resources.Strings.LabelSeparator() + label), brand, br,
                context.Bounds.Left + 6, context.Bounds.Bottom - 18);
        }
    }

    /// <summary>Converte os pixels do raster na imagem de tela final.</summary>
    private static Bitmap ToBitmap(ContourMap cam)
    {
        // Copies each row on its own at dst.Stride, taking Width elements per row from Pixels
        // starting at y × Width, so Pixels must hold rows in order. UnlockBits runs in finally, so
        // the bitmap is released even when a copy throws.
        Bitmap result = new(cam.Width, cam.Height, PixelFormat.Format32bppArgb);
        BitmapData dst = result.LockBits(new Rectangle(0, 0, cam.Width, cam.Height), ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < cam.Height; y++)
            {
                Marshal.Copy(cam.Pixels, y * cam.Width, IntPtr.Add(dst.Scan0, y * dst.Stride), cam.Width);
            }
        }
        finally
        {
            result.UnlockBits(dst);
        }

        return result;
    }

    /// <summary>
    /// Runs the same projection as DrawScene without drawing and returns the raster; no names are
    /// passed as flagged.
    /// </summary>
    public static ContourMap CreateProjection(ChartSettings state, int w, int h, Vista view = Vista.Isometrica,
        double spin = 0, bool stress = false, string raster = null)
    {
        Model proj = ShapeBuilder.BuildModel(state);
        VistaAngulos(view, spin, out double rz, out double rx);
        return ContourMap.Create(ShapeBuilder.BuildPaths(proj, state), w, h, rz, rx, stress, raster, null, 2);
    }

    private static void DrawCentered(Graphics g, string msg, Font font, Rectangle r)
    {
        SizeF size = g.MeasureString(msg, font);
        using SolidBrush brush = new(Color.Gray);
        // Centers the message's measured size inside r.
        g.DrawString(msg, font, brush, r.Left + (r.Width - size.Width) / 2f, r.Top + (r.Height - size.Height) / 2f);
    }

    private static int ClampByte(double v)
    {
        // Rounds, then clamps to 0..255: 255.6 becomes 255, -3 becomes 0, and 2.5 becomes 2 under
        // Math.Round's default to-even rule.
        return (int)Math.Max(0, Math.Min(255, Math.Round(v)));
    }

    public static Bitmap RenderImage(ChartSettings state, int w, int h, Vista view = Vista.Isometrica, bool stress = false,
        double spin = 0, bool diam = false, string raster = null)
    {
        Model proj = ShapeBuilder.BuildModel(state);
        Bitmap result = new(w, h);
        ICollection<string> flagged = null;
        // In stress mode, the flagged names are the union of item and category names from
        // LabelPlanner; the stress flag is not passed to DrawScene, where diam is the highlight
        // option.
        if (stress)
        {
            ComponentList metrics = LabelPlanner.PlanLabels(state, proj);
            HashSet<string> set = metrics.ItemNames();
            set.UnionWith(metrics.CategoryNames());
            flagged = set;
        }

        using Graphics g = Graphics.FromImage(result);
        // The model's anchors are drawn as crossings and its formatted extents serve as the
        // caption label.
        DrawScene(g, new Rectangle(0, 0, w, h), ShapeBuilder.BuildPaths(proj, state), view, spin, FormatDimensions(proj), proj.Anchors, flagged, diam, raster);
        return result;
    }

    public static string FormatDimensions(Model proj)
    {
        // An invalid model gives an empty string, so no dimensions reach the caption.
        if (!proj.IsValid)
        {
            return Resources.Strings.Empty();
        }

        // Extents are Max minus Min on each axis, formatted with invariant culture.
        Vector3 pt = proj.Max - proj.Min;
        return string.Format(InvariantCulture, Resources.Strings.DimensionsFormat(), pt.X, pt.Y, pt.Z);
    }

    /// <summary>
    /// Shared state for one DrawScene call: the raster built there and the target rectangle it is
    /// drawn into.
    /// </summary>
    private sealed class ProjectionContext
    {
        public ContourMap Raster;
        public Rectangle Bounds;

        internal PointF ToScreenPoint(Vector3 M)
        {
            // Raster coordinates are relative to the raster's own origin, so the bounds offset is
            // added.
            ContourMap.PlanePoint i = Raster.ToScreen(M);
            return new PointF((float)(Bounds.Left + i.X), (float)(Bounds.Top + i.Y));
        }
    }

    /// <summary>
    /// Output of Proj: X and Y on the screen plane, Z along the viewing depth.
    /// </summary>
    private struct RotatedPoint
    {
        public double X;
        public double Y;
        public double Z;
    }
}
