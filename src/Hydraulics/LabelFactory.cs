/*
 * Creates an auto-sized label at the given position in a fixed dark-gold color. It is anchored
 * top-left by default, or bottom-left so it stays at the bottom edge when its container is
 * resized.
 */
namespace Hydraulics;

internal static class LabelFactory
{
    public const string CreditText = "Criado e Desenvolvido por ALVARIX ENGENHARIA";

    public static System.Windows.Forms.Label CreateLabel(int x, int y, bool anchorBottom = false)
    {
        return new System.Windows.Forms.Label
        {
            Text = Resources.Strings.Ck(),
            Location = new System.Drawing.Point(x, y),
            AutoSize = true,
            ForeColor = AccentColor,
            Anchor = anchorBottom
                ? System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left
                : System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left
        };
    }

    public static readonly System.Drawing.Color AccentColor = System.Drawing.Color.FromArgb(160, 120, 10);
}
