namespace Charting
{
    /// <summary>
    /// The choices the editor's footer check boxes hand on when a definition is accepted.
    /// </summary>
    internal sealed class ReportOptions
    {
        public bool confirm;
        public bool IncludeViews;
    }
}
