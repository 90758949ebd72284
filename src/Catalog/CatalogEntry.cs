namespace Catalog
{
    public sealed class CatalogEntry
    {
    }
}
