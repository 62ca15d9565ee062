using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// The hearths that have a flame lit, so whoever is in the cold can find the nearest
    /// one to warm by.
    /// </summary>
    public static class Hearths
    {
        /// <summary>
        /// Filled and emptied elsewhere. It may still hold destroyed hearths, which Nearest skips.
        /// </summary>
        public static readonly List<Transform> All = new List<Transform>();

        /// <summary>The nearest lit hearth and how far off it is, or null and float.MaxValue when there's none.</summary>
        public static Transform Nearest(Vector3 from, out float distance)
        {
            Transform best = null;
            distance = float.MaxValue;
            foreach (Transform hearth in All)
            {
                if (hearth == null) continue;
                float d = Vector3.Distance(hearth.position, from);
                // The comparison is strict, so on a tie the hearth earlier in All wins.
                if (d < distance) { best = hearth; distance = d; }
            }
            return best;
        }
    }
}
