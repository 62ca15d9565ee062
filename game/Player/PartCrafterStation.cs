/*
 * Keeps a static list of enabled crafting benches, builds each bench's look when its client side
 * starts, and finds the nearest bench to a point.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

namespace Prinodex.Player
{
    /// The bench where ship parts are crafted.
    public sealed class PartCrafterStation : NetworkBehaviour
    {
        [SerializeField] private Material[] _materials = new Material[0];

        public static readonly List<PartCrafterStation> All = new List<PartCrafterStation>();

        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);

        public override void OnStartClient()
        {
            base.OnStartClient();
            BuildLook();
        }

        public void BuildLook() =>
            StationLooks.Build(StationLooks.Kind.PartCrafter, transform, _materials, seed: 0);

        /// The bench a player is at, or null.
        public static PartCrafterStation Near(Vector3 at, float reach = Prinodex.Combat.Recipes.StationReach)
        {
            PartCrafterStation nearest = null;
            // Starting best at reach means only benches within reach can be chosen. With none in
            // range, or none at all, the result is null.
            var best = reach;
            foreach (var station in All)
            {
                var dist = Vector3.Distance(station.transform.position, at);
                // Using <= lets a later bench at the same distance replace an earlier one. For
                // example, with reach 3 and benches at 2.5 and 1.0, the one at 1.0 is returned.
                if (dist <= best) { nearest = station; best = dist; }
            }
            return nearest;
        }
    }
}
