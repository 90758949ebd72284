namespace Geometry
{
    internal class FlatButton : System.Windows.Forms.Control
    {
    }
}
