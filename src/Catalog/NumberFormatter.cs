namespace Catalog
{
    public static class NumberFormatter
    {
    }
}
