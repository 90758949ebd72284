namespace Analysis
{
    internal class MessageLog
    {
    }
}
