namespace Calculator
{
    /// <summary>
    /// One branch of a system calculation, as the report's band tables show it.
    /// </summary>
    public class ToleranceBand
    {
        public string Code;

        public int Index;

        public int Group;

        public int Order;

        public double Start;

        public double End;

        public double Step;

        public double Mean;

        public double Spread;

        public string Description;

        public double Minimum;

        public double Value;

        public double Lower;

        public double Upper;

        public double LowerLimit;

        public double UpperLimit;

        public double Nominal;

        public double Deviation;

        public double MinAllowed;

        public double MaxAllowed;

        public double Tolerance;

        /// <summary>
        /// True when Value lies between Lower and Upper, both included.
        /// </summary>
        public bool IsInRange()
        {
            return Value >= Lower && Value <= Upper;
        }
    }
}
