namespace Catalog
{
    public class RecordHeader
    {
    }
}
