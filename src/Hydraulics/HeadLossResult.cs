namespace Hydraulics
{
    public class HeadLossResult
    {
    }
}
