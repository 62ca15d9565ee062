using System.Collections.Generic;
using FishNet.Object;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Ship
{
    /// A revival spot built into a ship: a part that carries its owner's stamp, where the
    /// owner is revived.
    public sealed class ShipReviver : MonoBehaviour
    {
        public PartPlacement Part { get; set; }
        public string Owner => Part.Owner ?? "";
        public string OwnerName => Part.OwnerName ?? "";
        public ShipController Ship => GetComponentInParent<ShipController>();

        private static readonly List<ShipReviver> AllBuilt = new();

        /// Every enabled revival spot that is on a ship.
        public static IEnumerable<ShipReviver> All
        {
            get
            {
                // Unity's null check skips destroyed spots, and spots outside a ShipController are
                // skipped too.
                foreach (var spot in AllBuilt)
                    if (spot != null && spot.Ship != null)
                        yield return spot;
            }
        }

        /// <summary>
        /// Disabling a spot drops it from All and For.
        /// </summary>
        private void OnEnable() => AllBuilt.Add(this);
        private void OnDisable() => AllBuilt.Remove(this);

        /// The owner's newest spot, or null if none is built.
        public static ShipReviver For(string owner)
        {
            // Owner maps a missing stamp to "", so an empty name would otherwise match unstamped
            // spots.
            if (string.IsNullOrEmpty(owner)) return null;
            ShipReviver best = null;
            foreach (var spot in All)
            {
                if (spot.Owner != owner) continue;
                // Strict greater-than keeps the earlier-registered spot when PlacedAt is equal.
                if (best == null || spot.Part.PlacedAt > best.Part.PlacedAt) best = spot;
            }
            return best;
        }

        /// Where the owner is carried to — ahead of the spot and above it.
        public Vector3 RevivePoint => transform.position + transform.forward * 1.2f
            + transform.up * 1.2f;
    }
}
