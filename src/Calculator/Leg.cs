/*
 * Mutable record of three long ids, two double measures and two flags. The parameterless
 * constructor leaves every field at its default (zero or false), while the other constructor sets
 * all seven, with both flags defaulting to false when omitted.
 */
namespace Calculator
{
    internal sealed class Leg
    {
        public long StartId;

        public long EndId;

        public long ViaId;
        public double Distance;

        public double Cost;

        public bool IsForward;

        public bool IsLocked;

        public Leg()
        {
        }

        public Leg(
            long startId,
            long endId,
            long viaId,
            double distance,
            double cost,
            bool isForward = false,
            bool isLocked = false)
        {
            this.StartId = startId;
            this.EndId = endId;
            this.ViaId = viaId;
            this.Distance = distance;
            this.Cost = cost;
            this.IsForward = isForward;
            this.IsLocked = isLocked;
        }
    }
}
