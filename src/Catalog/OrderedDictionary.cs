namespace Catalog
{
    public class OrderedDictionary<TKey, TValue>
    {
    }
}
