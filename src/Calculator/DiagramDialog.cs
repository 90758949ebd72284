using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Hydraulics;

namespace Calculator
{
    /// <summary>
    /// Shows a tank and filter design as a plan and a profile drawing, and saves its report.
    /// Prompt returns true when the user asks to edit the input again.
    /// </summary>
    internal sealed class DiagramDialog : Form
    {
        /// <summary>
        /// The design, input, project and reference are kept only to pass on to the report writer
        /// when the user saves.
        /// </summary>
        private readonly TankSizing.Design2 design;

        private readonly TankSizing.DesignInput input;

        private readonly string project;

        private readonly string reference;

        private readonly PictureBox planBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

        private readonly PictureBox profileBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

        internal readonly Button EditButton = new Button { Text = "Editar", AutoSize = true };

        internal readonly Button SaveButton = new Button { Text = "Salvar relatório", AutoSize = true };

        /// <summary>
        /// With CancelButton set below, Escape and this button both close with Cancel, which Prompt
        /// reads as false.
        /// </summary>
        internal readonly Button CloseButton = new Button { Text = "Fechar", AutoSize = true, DialogResult = DialogResult.Cancel };

        /// <summary>
        /// The file the report was last saved to; null until a save succeeds.
        /// </summary>
        internal string SavedPath { get; private set; }

        internal DiagramDialog(TankSizing.Design2 design, TankSizing.DesignInput input, string project, string reference)
        {
            this.design = design;
            this.input = input;
            this.project = project;
            this.reference = reference;
            Text = design.Standard ?? design.Region ?? string.Empty;
            ClientSize = new Size(1100, 760);
            StartPosition = FormStartPosition.CenterParent;
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(planBox);
            split.Panel2.Controls.Add(profileBox);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { CloseButton, SaveButton, EditButton });
            Controls.Add(split);
            Controls.Add(buttons);
            CancelButton = CloseButton;
            // Retry is the only result Prompt treats as a request to edit the input again.
            EditButton.Click += (s, e) => { DialogResult = DialogResult.Retry; Close(); };
            SaveButton.Click += (s, e) => Save();
            Load += (s, e) =>
            {
                // The plan is drawn with labels and the profile without. Either image is null when
                // the design has no units, which leaves that box empty.
                planBox.Image = ToImage(RenderPng(design, input, false, 1600d, 700d, null, 96d, true, out _, out _, false));
                profileBox.Image = ToImage(RenderPng(design, input, true, 1600d, 900d, null, 96d, false, out _, out _, false));
            };
        }

        /// <summary>
        /// Shows the drawings of a design. True means edit the input again; closing or saving and
        /// closing gives false.
        /// </summary>
        internal static bool Prompt(IntPtr owner, TankSizing.Design2 design, TankSizing.DesignInput input, string project, string reference)
        {
            using (var dialog = new DiagramDialog(design, input, project, reference))
            {
                // A zero handle shows the dialog without a wrapped owner window.
                DialogResult result = owner != IntPtr.Zero ? dialog.ShowDialog(new Win32WindowWrapper(owner)) : dialog.ShowDialog();
                return result == DialogResult.Retry;
            }
        }

        private void Save()
        {
            string path;
            // A blank project name gives the default file name "memorial.docx".
            using (var chooser = new SaveFileDialog { Filter = "Word (*.docx)|*.docx", FileName = (string.IsNullOrWhiteSpace(project) ? "memorial" : project) + ".docx" })
            {
                if (chooser.ShowDialog(this) != DialogResult.OK)
                    return;
                path = chooser.FileName;
            }

            try
            {
                // The current Windows user name is passed as the author.
                ReportWriter.SaveReport(path, design, input, project, Environment.UserName, reference);
                SavedPath = path;
            }
            catch (Exception ex)
            {
                // A failed save keeps the earlier SavedPath and leaves the dialog open.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static Image ToImage(byte[] png)
        {
            // The stream is not disposed because GDI+ reads from it for as long as the image
            // lives.
            return png == null || png.Length == 0 ? null : Image.FromStream(new MemoryStream(png));
        }

        /// <summary>
        /// Draws the units of every stage side by side, in metres scaled to the canvas: the plan
        /// (profile false) shows each unit's footprint, circular units as circles; the profile
        /// shows each unit's depth below the ground line. The pixel size comes back through width
        /// and height; dpi only sets the resolution stored in the PNG.
        /// </summary>
        internal static byte[] RenderPng(TankSizing.Design2 design, TankSizing.DesignInput input, bool profile, double width, double height, string caption,
            double dpi, bool showLabels, out int pixelWidth, out int pixelHeight, bool transparent)
        {
            // Both out sizes are set before the empty check, so callers get them even when null
            // comes back.
            pixelWidth = (int)Math.Round(width);
            pixelHeight = (int)Math.Round(height);
            var units = new List<(string, TankSizing.Unidade)>();
            foreach (TankSizing.Stage stage in design.Stages)
                foreach (KeyValuePair<string, TankSizing.Unidade> entry in stage.Units)
                    units.Add((stage.Name + " · " + entry.Key, entry.Value));
            // No units gives null rather than a blank picture; ToImage turns that into no image.
            if (units.Count == 0)
                return null;

            // Footprint (length, width) and depth of each unit in metres; a circular unit uses its
            // commercial inner diameter both ways.
            var sizes = units.Select(u => (
                Length: u.Item2.DintCom ?? u.Item2.Comp ?? u.Item2.LTotal ?? 1d,
                Width: u.Item2.DintCom ?? u.Item2.Width ?? 1d,
                Depth: u.Item2.HTotalEquip ?? u.Item2.PTotal ?? ((u.Item2.HUtil ?? 1d) + (u.Item2.BordaLivre ?? 0d)))).ToList();
            const float margin = 60f;
            const float gap = 1.0f;
            // Units sit one metre apart along the drawing. For example, lengths 3, 2 and 4 m give
            // 9 + 2 × 1 = 11 m.
            double totalLength = sizes.Sum(s => s.Length) + gap * (sizes.Count - 1);
            double extent = profile ? sizes.Max(s => s.Depth) : sizes.Max(s => s.Width);
            // One scale serves both axes so shapes keep their proportions. At 1600 × 700 with 11 m
            // long and 2 m wide, the scale is min(1480 / 11, 540 / 2) ≈ 134.5 px per metre. Extent
            // is floored at 0.1 m so the divisor is never zero.
            float scale = (float)Math.Min((pixelWidth - 2 * margin) / totalLength, (pixelHeight - 2 * margin - 40f) / Math.Max(extent, 0.1));

            using (var bitmap = new Bitmap(pixelWidth, pixelHeight))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.FromArgb(31, 58, 95), 3f))
            using (var pipe = new Pen(Color.FromArgb(15, 124, 128), 4f))
            using (var font = new Font(FontFamily.GenericSansSerif, 14f))
            using (var fill = new SolidBrush(Color.FromArgb(220, 232, 245)))
            {
                // Only the stored resolution changes; the pixel size stays width by height.
                bitmap.SetResolution((float)dpi, (float)dpi);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(transparent ? Color.Transparent : Color.White);
                if (!string.IsNullOrEmpty(caption))
                    graphics.DrawString(caption, font, Brushes.Black, margin, 10f);
                // The caption sits at y = 10, and the ground line or the plan band starts 30 px
                // below the top margin.
                float ground = margin + 30f;
                if (profile)
                    graphics.DrawLine(Pens.SaddleBrown, margin / 2, ground, pixelWidth - margin / 2, ground);
                float x = margin;
                PointF? previous = null;
                for (int i = 0; i < units.Count; i++)
                {
                    var size = sizes[i];
                    float w = (float)size.Length * scale;
                    float h = (float)(profile ? size.Depth : size.Width) * scale;
                    // In the profile each unit hangs from the ground line. In the plan it is
                    // centred in the band of the widest unit: with an extent of 4 m, a width of 2
                    // m and 100 px/m, top = ground + (400 − 200) / 2 = ground + 100.
                    float top = profile ? ground : ground + ((float)extent * scale - h) / 2f;
                    // Circular units keep a rectangle in the profile, since a side section of a
                    // cylinder is rectangular.
                    bool circular = !profile && units[i].Item2.DintCom.HasValue;
                    var box = new RectangleF(x, top, w, h);
                    if (circular)
                    {
                        graphics.FillEllipse(fill, box);
                        graphics.DrawEllipse(pen, box);
                    }
                    else
                    {
                        graphics.FillRectangle(fill, box);
                        graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                    }
                    // The pipe joins each unit's outlet to the next unit's inlet.
                    var inlet = new PointF(x, profile ? top + 10f : top + h / 2f);
                    if (previous.HasValue)
                        graphics.DrawLine(pipe, previous.Value, inlet);
                    // The outlet keeps this unit's inlet height. In the plan, units of different
                    // widths have different mid-heights, so the pipe to the next inlet may slant.
                    previous = new PointF(x + w, inlet.Y);
                    if (showLabels)
                    {
                        string label = units[i].Item1 + "\n" + size.Length.ToString("0.00") + " × " + (profile ? size.Depth : size.Width).ToString("0.00") + " m";
                        // The label box is at least 160 px wide so narrow units still get readable
                        // text.
                        graphics.DrawString(label, font, Brushes.Black, new RectangleF(x, top + h + 6f, Math.Max(w, 160f), 50f));
                    }
                    // The one-metre gap is scaled like the units.
                    x += w + gap * scale;
                }

                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Crops the white (or transparent) border of a PNG down to the given margin in pixels and
        /// gives the new size. A null or unreadable image comes back unchanged with size 0.
        /// </summary>
        internal static byte[] TrimMargins(byte[] png, int margin, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (png == null || png.Length == 0)
                return png;
            using (var source = new Bitmap(new MemoryStream(png)))
            {
                // The bounds start inverted, so right stays −1 when no content pixel is found.
                int left = source.Width, top = source.Height, right = -1, bottom = -1;
                for (int y = 0; y < source.Height; y++)
                {
                    for (int x = 0; x < source.Width; x++)
                    {
                        Color c = source.GetPixel(x, y);
                        // Fully transparent pixels and near-white ones (all channels above 245)
                        // count as background.
                        if (c.A == 0 || (c.R > 245 && c.G > 245 && c.B > 245))
                            continue;
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
                // An all-background image is returned as it is, with its full size.
                if (right < 0)
                {
                    width = source.Width;
                    height = source.Height;
                    return png;
                }
                // Right and bottom are exclusive here, hence the + 1; the margin is clamped to the
                // image. For content in columns 100 to 199 with a margin of 10, the crop spans 90
                // to 210, 120 px wide.
                var area = Rectangle.FromLTRB(Math.Max(0, left - margin), Math.Max(0, top - margin), Math.Min(source.Width, right + 1 + margin), Math.Min(source.Height, bottom + 1 + margin));
                using (Bitmap cropped = source.Clone(area, source.PixelFormat))
                using (var stream = new MemoryStream())
                {
                    cropped.Save(stream, ImageFormat.Png);
                    width = area.Width;
                    height = area.Height;
                    return stream.ToArray();
                }
            }
        }
    }
}
