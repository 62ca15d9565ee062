using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// A player's body, precomputed: its own vertices and every shape as sparse offset lists.
    /// </summary>
    public sealed class BodyShapeData : ScriptableObject
    {
        public int SourceCount;
        public int[] BodyRefs;
        public float[] BodyWeights;
        public int[] DrapeRefs;
        public string[] Bones;
        public int[] JointStart;
        public int[] JointVerts;
        /// <summary>From a humanoid rig's own skeleton — which render bone each humanoid bone drives.</summary>
        public string[] HumanNames;
        public string[] HumanBones;
        /// <summary>
        /// Starts as an empty list rather than null, so a freshly created asset can be iterated
        /// before any target is added.
        /// </summary>
        public List<Target> Targets = new List<Target>();

        /// <summary>
        /// Serializable so that each target is stored inside the asset's list.
        /// </summary>
        [System.Serializable]
        public sealed class Target
        {
            public string Name;
            public int[] Indices;
            /// <summary>Each run's offsets.</summary>
            public ushort[] Offsets;
        }
    }
}
