/*
 * Keeps a static list of enabled recycling stations and finds the nearest one within reach of a
 * point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// A recycling station in the world; Near finds the closest one within reach.
    /// </summary>
    public sealed class RecyclingStation : MonoBehaviour
    {
        /// <summary>
        /// Stations join the list while enabled and leave it when disabled, so Near sees only
        /// active ones.
        /// </summary>
        public static readonly List<RecyclingStation> All = new List<RecyclingStation>();
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Returns the nearest station no farther than reach, or null. With reach 4, stations at 3
        /// m and 2 m give the 2 m one; on a tie the later station in the list wins, because the
        /// comparison uses &lt;=.
        /// </summary>
        public static RecyclingStation Near(Vector3 at, float reach = 4f)
        {
            RecyclingStation best = null;
            float closest = reach;
            foreach (var station in All)
            {
                float distance = Vector3.Distance(station.transform.position, at);
                if (distance <= closest) { best = station; closest = distance; }
            }
            return best;
        }
    }
}
