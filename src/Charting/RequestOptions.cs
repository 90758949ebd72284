namespace Charting
{
    public class RequestOptions
    {
    }
}
