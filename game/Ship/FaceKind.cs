using System;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// One side of one deck module: 0 port, 1 starboard, 2 bow, 3 stern.
    /// </summary>
    public enum HullSide : byte
    {
        /// <summary>
        /// Unity serializes these by their byte value, so their order fixes the stored numbers.
        /// Reordering changes what saved faces mean.
        /// </summary>
        Port,
        Starboard,
        Bow,
        Stern,
    }

    /// <summary>What a module face carries.</summary>
    public enum FaceKind : byte
    {
        /// <summary>
        /// This is the zero value, so a new CellFace carries Default until it is set.
        /// </summary>
        Default,
        Open,
        Wall,
        Window,
        Door,
        Gunport,
        Rail,
    }

    /// <summary>Where a face sits in the build.</summary>
    public enum FaceSpot : byte
    {
        /// <summary>
        /// This is the zero value, so an unset spot reads as None.
        /// </summary>
        None,
        Rail,
        CabinOutside,
        CabinToDeck,
        Between,
        DeckJoin,
        Bulkhead,
        Hull,
    }

    /// <summary>One deck face override.</summary>
    [Serializable]
    public struct CellFace
    {
        public int X;
        public int Y;
        public int Z;
        public HullSide Side;
        public FaceKind Kind;
    }

    /// <summary>A rail opening: the cell it stands on and which side of it.</summary>
    [Serializable]
    public struct RailOpening
    {
        public int X;
        public int Z;
        public HullSide Side;
    }

    /// <summary>One placed modular part: its type, its anchor cell, and which way it points.</summary>
    [Serializable]
    public struct PartPlacement
    {
        public string Type;   // part type id, e.g. "mast_main"
        public int X;         // anchor cell column (world X)
        public int Y;         // anchor cell row (world Z)
        public int Z;         // anchor layer, in steps above the outside floor
        public float OffsetX; // fine nudge along world X, in metres
        public float OffsetZ; // fine nudge along world Z, in metres
        /// <summary>
        /// The numbering differs from HullSide, where 0 is port and 2 is bow, so one cannot be
        /// turned into the other by a plain cast.
        /// </summary>
        public byte Facing;   // 0 forward (+Z), 1 starboard, 2 aft, 3 port (quarter turns)
        // Who placed the part, for credit; empty on ordinary parts.
        public string Owner;
        public string OwnerName;
        public long PlacedAt;
        public string Cargo; // cargo store key for chest parts; empty otherwise
    }
}
