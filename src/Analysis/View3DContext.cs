namespace Analysis
{
    internal class View3DContext
    {
    }
}
