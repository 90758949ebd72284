namespace Geometry
{
    public class ComponentList
    {
    }
}
