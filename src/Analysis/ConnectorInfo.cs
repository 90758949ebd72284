namespace Analysis
{
    internal class ConnectorInfo
    {
    }
}
