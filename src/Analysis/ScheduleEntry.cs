namespace Analysis
{
    internal class ScheduleEntry
    {
    }
}
