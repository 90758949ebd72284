namespace Calculator
{
    /// <summary>
    /// A fitting or accessory placed in the system diagram, with its loss.
    /// </summary>
    public class ChannelRecord
    {
        public bool IsEnabled;

        public bool IsVisible;

        public bool IsSelected;

        public long Timestamp;

        public double Low;

        public double High;

        public double Average;

        public double Weight;

        public string Label;
    }
}
