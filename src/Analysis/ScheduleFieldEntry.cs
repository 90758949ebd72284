namespace Analysis
{
    internal class ScheduleFieldEntry
    {
    }
}
