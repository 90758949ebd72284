using Autodesk.Revit.DB;

namespace Analysis
{
    /// <summary>
    /// An open connector and its owner: Label is the connector's system name and Length its
    /// diameter in millimetres.
    /// </summary>
    internal class ConnectorInfo
    {
        public Element Element;
        public Connector Connector;
        public string Label;
        public double Length;
    }
}
