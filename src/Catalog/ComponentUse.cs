namespace Catalog
{
    public class ComponentUse
    {
    }
}
