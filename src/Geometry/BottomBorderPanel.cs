namespace Geometry
{
    internal class BottomBorderPanel : System.Windows.Forms.Panel
    {
    }
}
