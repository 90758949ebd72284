/*
 * Holds a time value, an integer kind and a weight, with six named integer constants numbered 0 to
 * 5 declared beside them. The parameterless constructor leaves all three fields at zero.
 */
namespace Calculator
{
    internal sealed class Sample
    {
        public const int ValueZero = 0;

        public const int ValueOne = 1;

        public const int ValueTwo = 2;

        public const int ValueThree = 3;

        public const int ValueFour = 4;

        public const int ValueFive = 5;

        public long Time;

        public int Kind;

        public double Weight;

        public Sample()
        {
        }

        public Sample(long time, int kind, double weight)
        {
            this.Time = time;
            this.Kind = kind;
            this.Weight = weight;
        }
    }
}
