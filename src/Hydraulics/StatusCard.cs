/*
 * Paints a card with a title, subtitle and footer on the left and a rounded status badge on the
 * right, all drawn by hand in OnPaint. Callers set the public fields. State picks the badge colour
 * and its two texts, and ItemCount fills the detail line for warning and fail states. The fields
 * are plain fields, so a new value only appears on the next paint.
 */
namespace Hydraulics
{
    internal sealed class StatusCard : System.Windows.Forms.Control
    {
        public string Title = Resources.Strings.q();
        public string Subtitle = Resources.Strings.q();
        public string Footer = Resources.Strings.q();
        /// <summary>
        /// -9 is the starting value and has its own case in OnPaint, with a muted colour and fixed
        /// texts. Of the other values, 2 or more is the fail case, 1 is the warning case, and
        /// anything else is the pass case.
        /// </summary>
        public int State = -9;
        public int ItemCount;

        public StatusCard()
        {
            Dock = System.Windows.Forms.DockStyle.Fill;
            Margin = new System.Windows.Forms.Padding(0);
            BackColor = MainForm.BackgroundColor;
            // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer let OnPaint draw
            // everything into a buffer without flicker. ResizeRedraw repaints on every resize
            // because the badge is placed from the right edge and the texts are clipped to the
            // space left of it.
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.ResizeRedraw
            | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
            | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            System.Drawing.Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Every length below is a 96-DPI value times this factor. At 144 DPI the scale is 1.5,
            // so the badge is 72 px high and the dot radius is 9 px.
            float scale = UiHelpers.DeviceDpi(this) / 96f;
            // Read once so that the three choices below all see the same value.
            int state = State;
            string statusText = state == -9 ? Resources.Strings.lc() : state >= 2 ? Resources.Strings.lC() : state == 1 ? Resources.Strings.eY() : Resources.Strings.lb();
            System.Drawing.Color statusColor = state == -9 ? MainForm.MutedTextColor : state >= 2 ? MainForm.FailColor : state == 1 ? MainForm.WarningColor : MainForm.PassColor;
            // For warning and fail states the count is joined to a singular or plural suffix,
            // chosen by ItemCount == 1. Pass states show a fixed text with no count.
            string detailText = state == -9 ? Resources.Strings.le() : state >= 1 ? ItemCount + (ItemCount == 1 ? Resources.Strings.lE() : Resources.Strings.ld()) : Resources.Strings.lD();
            // The fonts are created and disposed on every paint.
            using (System.Drawing.Font titleFont = new System.Drawing.Font(Resources.Strings.la(), 15f))
            using (System.Drawing.Font smallFont = new System.Drawing.Font(Resources.Strings.cT(), 9f))
            using (System.Drawing.Font statusFont = new System.Drawing.Font(Resources.Strings.la(), 9.5f))
            {
                System.Drawing.Size statusSize = System.Windows.Forms.TextRenderer.MeasureText(statusText, statusFont);
                System.Drawing.Size detailSize = System.Windows.Forms.TextRenderer.MeasureText(detailText, smallFont);
                // The badge is as wide as the wider of its two lines plus 44 scaled pixels for the
                // dot and side space. At scale 1, a 70 px status text and a 90 px detail text give
                // 134 px.
                int badgeWidth = System.Math.Max(statusSize.Width, detailSize.Width) + (int)(44f * scale);
                int badgeHeight = (int)(48f * scale);
                // The badge is right-aligned with one pixel to spare, so the outline's right edge
                // is not clipped, and centred vertically. A 100 px high card with a 48 px badge
                // puts it at y = 26.
                System.Drawing.Rectangle badge = new System.Drawing.Rectangle(Width - badgeWidth - 1, (Height - badgeHeight) / 2, badgeWidth, badgeHeight);
                using (System.Drawing.Drawing2D.GraphicsPath path = MainForm.CreateRoundedPath(badge, (int)(8f * scale)))
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(MainForm.LightenColor(statusColor, 0.9f)))
                using (System.Drawing.Pen pen = new System.Drawing.Pen(MainForm.LightenColor(statusColor, 0.55f)))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                int dotX = badge.X + (int)(18f * scale);
                int dotY = badge.Y + badge.Height / 2;
                int dotRadius = (int)(6f * scale);
                using (System.Drawing.SolidBrush dotBrush = new System.Drawing.SolidBrush(statusColor))
                g.FillEllipse(dotBrush, dotX - dotRadius, dotY - dotRadius, 2 * dotRadius, 2 * dotRadius);
                System.Windows.Forms.TextRenderer.DrawText(g, statusText, statusFont, new System.Drawing.Point(badge.X + (int)(32f * scale),
                badge.Y + (int)(6f * scale)), statusColor, System.Windows.Forms.TextFormatFlags.NoPadding);
                System.Windows.Forms.TextRenderer.DrawText(g, detailText, smallFont, new System.Drawing.Point(badge.X + (int)(32f * scale),
                badge.Y + (int)(26f * scale)), MainForm.MutedTextColor, System.Windows.Forms.TextFormatFlags.NoPadding);
                // The left texts stop 16 scaled pixels before the badge and end with an ellipsis
                // when they do not fit.
                int textRight = badge.X - (int)(16f * scale);
                System.Windows.Forms.TextRenderer.DrawText(g, Title, titleFont, new System.Drawing.Rectangle(0, (int)(2f * scale),
                textRight, (int)(30f * scale)), MainForm.PrimaryColor, System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding);
                // The subtitle starts where the full, unclipped title ends. When the title reaches
                // textRight, the subtitle's width is clamped to 0 instead of going negative.
                int titleWidth = System.Windows.Forms.TextRenderer.MeasureText(Title, titleFont).Width;
                System.Windows.Forms.TextRenderer.DrawText(g, Resources.Strings.Eu() + Subtitle, smallFont, new System.Drawing.Rectangle(titleWidth, (int)(10f * scale),
                System.Math.Max(0, textRight - titleWidth), (int)(20f * scale)), MainForm.MutedTextColor, System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding);
                System.Windows.Forms.TextRenderer.DrawText(g, Footer, smallFont, new System.Drawing.Rectangle(0, (int)(36f * scale), textRight, (int)(20f * scale)),
                MainForm.TextColor, System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPadding);
            }
        }
    }
}
