namespace Analysis
{
    /// <summary>
    /// One schedule filter as asked: the key of the field, the condition and the value.
    /// </summary>
    internal class ScheduleFieldEntry
    {
        public string FieldName;
        public string Condition;
        public object Value;
    }
}
