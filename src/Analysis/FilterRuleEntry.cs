namespace Analysis
{
    internal class FilterRuleEntry
    {
    }
}
