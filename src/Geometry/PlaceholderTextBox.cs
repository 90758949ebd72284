namespace Geometry
{
    internal class PlaceholderTextBox : System.Windows.Forms.TextBox
    {
    }
}
