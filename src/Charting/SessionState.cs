namespace Charting
{
    public class SessionState
    {
    }
}
