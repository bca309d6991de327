namespace PelleRex.Buildings.Persistence
{
    /// <summary>
    /// Machines stored in a black box: one assembler item type and how many (at most 100).
    /// </summary>
    public struct MachineSlot
    {
        public int ItemId;
        public int Count;
    }
}
