namespace Catalog
{
    public class Point2
    {
    }
}
