using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Ship
{
    /// A piece of furniture set on a ship from the inventory: a table, a stove or a deck lamp. It
    /// keeps its placement, so it can be picked up again; the stove is cooked at.
    public sealed class ShipFurniture : MonoBehaviour
    {
        public PartPlacement Part { get; set; }
        public ShipController Ship => GetComponentInParent<ShipController>();

        /// <summary>
        /// Holds enabled pieces wherever they are; All filters out the ones not on a ship.
        /// </summary>
        private static readonly List<ShipFurniture> AllBuilt = new();

        /// Every enabled piece that is on a ship.
        public static IEnumerable<ShipFurniture> All
        {
            get
            {
                // Enabling or disabling a piece while this is walked changes the list and throws.
                foreach (var piece in AllBuilt)
                    if (piece != null && piece.Ship != null)
                        yield return piece;
            }
        }

        private void OnEnable() => AllBuilt.Add(this);
        private void OnDisable() => AllBuilt.Remove(this);
    }
}
