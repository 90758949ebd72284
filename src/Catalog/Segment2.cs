namespace Catalog
{
    public class Segment2
    {
    }
}
