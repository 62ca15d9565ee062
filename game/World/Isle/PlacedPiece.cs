using UnityEngine;

namespace Prinodex.World.Isle
{
    /// <summary>How a placed piece is solid: not at all, its box, its own mesh, or a doorway
    /// that stops you at its sides and lets you through its opening.</summary>
    public enum PieceHit
    {
        None,
        Box,
        Mesh,
        Doorway,
    }

    /// <summary>One piece of the structure kit where a plan (VillagePlan, ThemePlan) puts it,
    /// in the plan's own space with the ground at y = 0.</summary>
    public struct PlacedPiece
    {
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
        /// <summary>
        /// A default struct has zero scale; VillagePlan's Piece fills in Vector3.one when no scale
        /// is given.
        /// </summary>
        public Vector3 Scale;
        public PieceHit Hit;

        /// <summary>Stands on the ground: taken down to it where the ground falls away
        /// under the plan.</summary>
        public bool Grounded;
    }
}
