/*
 * Builds a fixed-size WinForms dialog that shows a header, several titled sections of bulleted
 * notes and the entries of PrimaryItems and SecondaryItems inside a white rounded card. An option
 * check box, a hint and the action buttons sit below the card. The constructor adds every row to a
 * top-down flow panel through the static Create helpers. It then sums the row heights to size the
 * panel and card, and places the footer controls from that result. The modal flag chooses the
 * confirm text, whether a cancel button exists and what Escape returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Geometry;

namespace Analysis
{
    sealed class ConsentDialog : Form
    {
        /// <summary>
        /// Fixed colors for warning-styled and positive-styled rows, used next to the shared Theme
        /// colors.
        /// </summary>
        static readonly Color AlertColor = Color.FromArgb(229, 115, 115),
            SuccessColor = Color.FromArgb(30, 142, 62);
        readonly CheckBox optionCheckBox;
        /// <summary>
        /// Each entry becomes its own row in the constructor, wrapped between the same prefix and
        /// suffix strings, so adding an entry adds a row and the card grows to fit.
        /// </summary>
        public static readonly string[] PrimaryItems = { Resources.Strings.CTO(), Resources.Strings.CTo(), Resources.Strings.CTP(), Resources.Strings.CTp(), Resources.Strings.CTQ() };
        public static readonly string[] SecondaryItems = { Resources.Strings.CTq(), Resources.Strings.CTR(), Resources.Strings.CTr() };

        /// <summary>
        /// Gives the check box state at call time; it starts from the optionChecked constructor
        /// argument.
        /// </summary>
        public bool IsOptionChecked() => optionCheckBox.Checked;

        public ConsentDialog(bool modal, bool optionChecked)
        {
            optionCheckBox = new CheckBox
            {
                Text = Resources.Strings.CTD(), AutoSize = true,
                ForeColor = Theme.TextColor
            };
            Text = Resources.Strings.CTd();
            Font = new(Resources.Strings.cT(), 9);
            BackColor = Theme.SurfaceColor;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form's KeyDown handler see Escape before the focused control
            // does.
            KeyPreview = true;

            // The window icon comes from an embedded bitmap. A missing resource gives a null
            // stream and is skipped, and any load failure is swallowed, so the dialog still opens
            // with the default icon.
            try
            {
                using Stream s = OpenResource(Resources.Strings.CRP());
                if (s != null)
                {
                    using Bitmap bmp = new Bitmap(s);
                    Icon = Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch { }

            optionCheckBox.Checked = optionChecked;

            // The 100-pixel height is only a starting value, so CreateContentPanel derives list
            // bounds of (16, 14, 530, 76); both heights are replaced once the rows are measured.
            var card = new RoundedPanel(true) { Bounds = new(20, 16, 560, 100) };
            Controls.Add(card);

            var list = CreateContentPanel(card);
            list.Controls.Add(CreateHeader(Resources.Strings.CTE(), Resources.Strings.Q(), Resources.Strings.CTe()));
            list.Controls.Add(CreateSectionLabel(Resources.Strings.CTF(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTf(), Theme.PrimaryColor, Resources.Strings.CTG(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTf(), Theme.PrimaryColor, Resources.Strings.CTg(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTf(), Theme.PrimaryColor, Resources.Strings.CTH(), 520));
            // This row also draws its text in AlertColor instead of the default text color.
            list.Controls.Add(CreateItem(Resources.Strings.CTf(), AlertColor, Resources.Strings.CTh(), 520, AlertColor));
            list.Controls.Add(CreateSectionLabel(Resources.Strings.CTI(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTf(), Theme.PrimaryColor, Resources.Strings.CTi(), 520));
            foreach (var p in PrimaryItems)
                list.Controls.Add(CreateItem(Resources.Strings.CTJ(), Theme.PrimaryColor, Resources.Strings.CKE() + p + Resources.Strings.BmT(), 520, Theme.PrimaryDarkColor));
            list.Controls.Add(CreateSectionLabel(Resources.Strings.CTj(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTf(), Theme.PrimaryColor, Resources.Strings.CTK(), 520));
            foreach (var p in SecondaryItems)
                list.Controls.Add(CreateItem(Resources.Strings.CTJ(), Theme.PrimaryColor, Resources.Strings.CKE() + p + Resources.Strings.BmT(), 520, Theme.PrimaryDarkColor));
            list.Controls.Add(CreateSectionLabel(Resources.Strings.CTk(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTL(), SuccessColor, Resources.Strings.CTl(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTL(), SuccessColor, Resources.Strings.CTM(), 520));
            list.Controls.Add(CreateItem(Resources.Strings.CTf(), Theme.MutedTextColor, Resources.Strings.CTm(), 520, Theme.MutedTextColor));

            // Adds each row's height plus its top and bottom margins, which matches how the
            // top-down flow stacks them. Example: rows and margins totalling 300 give list height
            // 304, list bottom 318 and card height 330; with the card at top 16 its bottom is 346
            // and q is 360.
            var y = 0;
            foreach (Control it in list.Controls)
                y += it.Height + it.Margin.Vertical;
            list.Height = y + 4;
            card.Height = list.Bottom + 12;

            // q is the top of the footer: the check box sits 6 pixels below it, the hint 28 below,
            // and the buttons start at q itself.
            var q = card.Bottom + 14;

            optionCheckBox.Location = new(22, q + 6);
            Controls.Add(optionCheckBox);

            var hint = new Label
            {
                AutoSize = true, ForeColor = Theme.MutedTextColor,
                Text = Resources.Strings.CTN(),
                Location = new(22, q + 28)
            };
            Controls.Add(hint);

            // The OK button is also the AcceptButton, so Enter closes the dialog with OK.
            var ok = CreateButton(modal ? Resources.Strings.Dx() : Resources.Strings.CTn(), true);
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(440, q, 140, 30);
            Controls.Add(ok);

            AcceptButton = ok;
            // With no cancel button in modal mode, CancelButton points at OK, so closing through
            // the cancel key still yields OK.
            if (!modal)
            {
                var cancel = CreateButton(Resources.Strings.Lk(), false);
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(330, q, 100, 30);
                Controls.Add(cancel);

                CancelButton = cancel;
            }
            else
                CancelButton = ok;

            // A width of 600 leaves a 20-pixel margin after the OK button, which ends at 580. The
            // q + 52 height leaves 22 pixels below the 30-pixel buttons.
            ClientSize = new(600, q + 52);
            KeyDown += (_, k) =>
            {
                if (k.KeyCode == Keys.Escape)
                {
                    // Matches the CancelButton choice: Escape returns OK in modal mode and Cancel
                    // otherwise.
                    DialogResult = modal ? DialogResult.OK : DialogResult.Cancel;
                    Close();
                }
            };
        }
        /// <summary>
        /// The resource name is a fixed prefix plus the given name. GetManifestResourceStream
        /// returns null when no resource matches, and both callers check for that.
        /// </summary>
        static Stream OpenResource(string s)
            => typeof(ConsentDialog).Assembly.GetManifestResourceStream(Resources.Strings.Cj() + s);

        /// <summary>
        /// Paints a white rounded rectangle with a border, thicker and in the primary color when
        /// highlighted; it serves as the card behind the content list.
        /// </summary>
        sealed class RoundedPanel : Panel
        {
            readonly bool highlighted;
            public RoundedPanel(bool highlight)
            {
                highlighted = highlight;
                // ResizeRedraw repaints the whole border when the constructor changes the card
                // height, and double buffering avoids flicker from the custom painting.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                BackColor = Theme.SurfaceColor;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The pen width o also sets the inset: the path is shifted by half a stroke and
                // shrunk by o + 1, so the stroke stays inside the control. Example: highlighted at
                // width 560 gives x 1 and width 557.
                var o = highlighted ? 2f : 1f;
                using var gp = Theme.RoundedRectanglePath(new(o / 2, o / 2, Width - o - 1, Height - o - 1), 10);
                using var b = new SolidBrush(Color.White);
                using var pen = new Pen(highlighted ? Theme.PrimaryColor : Theme.BorderColor, o);
                g.FillPath(b, gp);
                g.DrawPath(pen, gp);
            }
        }

        /// <summary>
        /// Fills the given control with a white top-down list inset 16 left and 14 top, 30 narrower
        /// and 24 shorter than the parent. Turning wrapping off keeps every row in one column.
        /// </summary>
        static FlowLayoutPanel CreateContentPanel(Control co)
        {
            var p = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = Color.White,
                Bounds = new(16, 14, co.Width - 30, co.Height - 24)
            };
            co.Controls.Add(p);
            return p;
        }

        /// <summary>
        /// A fixed 520x58 row: a 48-pixel icon loaded the same way as the window icon, a larger
        /// title to its right and a muted subtitle below the title.
        /// </summary>
        static Panel CreateHeader(string iconResource, string title, string subtitle)
        {
            var line = new Panel { Size = new(520, 58), BackColor = Color.White, Margin = new(0, 0, 0, 4) };
            var icon = new PictureBox { Bounds = new(0, 4, 48, 48), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            try
            {
                using Stream s = OpenResource(iconResource);
                // The image is copied into a new Bitmap because GDI+ needs the source stream for a
                // bitmap's lifetime, and this stream is disposed at the end of the block.
                if (s != null) { using var bmp = new Bitmap(s); icon.Image = new Bitmap(bmp); }
            }
            catch { }
            line.Controls.Add(icon);
            line.Controls.Add(new Label
            {
                Text = title, AutoSize = true,
                Font = new(Resources.Strings.la(), 13),
                ForeColor = Theme.PrimaryDarkColor,
                Location = new(58, 4), BackColor = Color.White
            });
            line.Controls.Add(new Label
            {
                Text = subtitle, AutoSize = true,
                ForeColor = Theme.MutedTextColor,
                Location = new(60, 32), BackColor = Color.White
            });
            return line;
        }

        /// <summary>
        /// The top margin of 8 separates each section heading from the rows above it.
        /// </summary>
        static Label CreateSectionLabel(string text, int _)
            => new Label
            {
                Text = text, AutoSize = true,
                Font = new(Resources.Strings.la(), 9.5f), ForeColor = Theme.TextColor,
                Margin = new(0, 8, 0, 2),
                BackColor = Color.White
            };

        /* Item da lista de informativos: Label com quebra de linha (WordBreak) para o TEXTO
           COMPLETO aparecer. */
        static Control CreateItem(string t, Color co, string txt, int w2, Color? incolor=null)
        {
            // Each row is a panel with a marker label at x 2 and a wrapping text label at x 18.
            var it=new Panel{ BackColor=Color.White, Margin=new Padding(0,1,0,1)};
            var das = new Label
            {
                Text = t, AutoSize = true,
                ForeColor = co, Font = new(Resources.Strings.la(), 9),
                Location = new(2, 0), BackColor = Color.White
            };
            var T = new Label { Text = txt, AutoSize=false, ForeColor =incolor ?? Theme.TextColor, BackColor = Color.White, Font = new(Resources.Strings.cT(), 9) };
            // Measures the wrapped text height at 32 pixels less than the row width, while the
            // label gets w2 - 22, giving it slack over the measured width. Example: a w2 of 520 is
            // measured at 488 and the label is 498 wide.
            var wl = TextRenderer.MeasureText(txt, T.Font, new(w2 - 32, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
            T.SetBounds(18, 0, w2 - 22, wl + 4);
            it.Controls.Add(das);
            it.Controls.Add(T);
            // The row is one pixel taller than the label and never shorter than 18, so the marker
            // fits even beside short text. Example: a measured height of 30 gives a label of 34
            // and a row of 35.
            it.Size = new(w2, Math.Max(18, wl + 5));
            return it;
        }

        /// <summary>
        /// Primary buttons are filled with the primary color and use white text; the others are
        /// white with a neutral border.
        /// </summary>
        static Button CreateButton(string t, bool primary)
        {
            var b = new Button { Text = t };
            b.FlatStyle = FlatStyle.Flat;
            b.Font = new(Resources.Strings.cT(), 9.5f);
            b.FlatAppearance.BorderColor = primary ? Theme.PrimaryColor : Theme.BorderColor;
            b.BackColor = primary ? Theme.PrimaryColor : Color.White;
            b.ForeColor = primary ? Color.White : Theme.TextColor;
            return b;
        }
    }
}
