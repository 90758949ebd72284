namespace Catalog
{
    public class Table
    {
    }
}
