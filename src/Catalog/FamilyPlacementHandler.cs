namespace Catalog
{
    public class FamilyPlacementHandler
    {
    }
}
