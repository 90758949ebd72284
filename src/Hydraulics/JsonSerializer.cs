namespace Hydraulics
{
    public class JsonSerializer
    {
    }
}
