namespace Charting
{
    public class FamilyCounts
    {
    }
}
