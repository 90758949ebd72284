namespace Geometry
{
    internal class ExpandToggle : System.Windows.Forms.Control
    {
    }
}
