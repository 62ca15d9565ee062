using System;
using UnityEngine;

namespace Prinodex.Core
{
    /// Where players come into the world.
    public static class PlayerSpawns
    {
        public static Transform[] Points;
    }

    public enum LaunchMode { None, Server, Client, Host }

    /// Physics layers the rest of the code talks about, so no file has to guess a number.
    public static class Layers
    {
        /// <summary>
        /// Used as layer indexes, so each must match the layer set up at that number in the
        /// project.
        /// </summary>
        public const int Player = 8;
        public const int ShipBumper = 9;
        public const int Slipway = 10;
    }

    /// All actions the player can do. This way, every input is bound to something
    /// we can compare against. This makes it easiest to change inputs.
    public enum Act
    {
        /// <summary>
        /// Controls saves bindings under these names, so renaming one drops any saved binding for
        /// it. Each value also needs a Controls default.
        /// </summary>
        Forward, Back, Left, Right, Jump, Sprint, Walk, Crouch,
        Fire, Aim, Reload, Pistol, Interact, Gather, Eat, OfferBait, Grapple, PlacePost,
        PlaceSlipway, PlaceCampfire, PistolSlot, HotbarSlot6, HotbarSlot7, Crafting,
        Bag, Crew, HullEditor, SwapShoulder, CentreWheel, Talk, HotbarSlot8, AllStop,
        Knowledge, Chart, Lantern,
    }
    [Serializable]
    public struct ChartNote
    {
        /// <summary>
        /// The values ChartNote.Kind takes.
        /// </summary>
        public const byte Chest = 0;
        public const byte Cache = 1;
        public const byte Station = 2;

        public int Island;
        public byte Kind;
        public Vector3 At;
    }
}
