/*
 * Serializable inspector data that pairs imported tree and rock meshes with their materials; both
 * classes only hold fields and have no behaviour.
 */
using System;
using UnityEngine;

namespace Prinodex.World.Terrain
{
    /// A tree mesh with its bark and leaf materials.
    [Serializable]
    public sealed class TreeVariant
    {
        public Mesh Mesh;
        public Material Bark, Leaves;
    }

    [Serializable]
    public sealed class RockProp
    {
        public Mesh Mesh; public Material Material;
        [Tooltip("The lowest point of the mesh (bounds min y), so rocks sit on the ground whatever their pivot.")]
        public float Base;
        public bool Mossy;
        public bool Slab;
        [Tooltip("The mesh's largest dimension as imported, in metres.")]
        public float Size = 1f;
    }
}
