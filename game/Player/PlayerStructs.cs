/*
 * Plain value structs for machine jobs, machine output, craft orders and buff states. The
 * NetworkSerializers writers and readers send their fields in the order they are declared here.
 */
namespace Prinodex.Player
{
    using System.Runtime.CompilerServices;

    // ===== Prinodex/Player/MachineJob.cs =====
    public struct MachineJob
    {
        public string Machine;
        public string Recipe;
        public uint StartTick;
        public uint DoneTick;
    }

    // ===== Prinodex/Player/MachineItem.cs =====
    public struct MachineItem
    {
        public string Machine;
        public bool Done;
        public string Item;
        public int Amount;
    }

    public struct CraftOrder
    {
        public string Recipe;
        public int Count;
    }

    public struct BuffState
    {
        /// <summary>
        /// The serializers send Buff as a single byte, so only values from 0 to 255 round-trip.
        /// </summary>
        public Prinodex.Combat.Meals.Buff Buff;
        public int Level;
        public float Ends;
    }
}
