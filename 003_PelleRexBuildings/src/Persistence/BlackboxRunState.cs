/*
 * Holds a blackbox run's saved progress as plain public fields, including RawIds and RawCounts
 * arrays, with no logic.
 */
namespace PelleRex.Buildings.Persistence
{
    public sealed class BlackboxRunState
    {
        public int Target;
        public int Signature;
        public int Batches;
        public float Work;
        public float Total;
        public int Ticks;
        public int[] RawIds;
        public int[] RawCounts;
    }
}
