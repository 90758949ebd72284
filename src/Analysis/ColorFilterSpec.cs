namespace Analysis
{
    internal class ColorFilterSpec
    {
    }
}
