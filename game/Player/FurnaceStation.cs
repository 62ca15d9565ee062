/*
 * Keeps every enabled furnace in a shared static list and builds its look on each client once it
 * starts.
 */
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed class FurnaceStation : NetworkBehaviour
    {
        /// <summary>
        /// Holds only enabled furnaces, since OnEnable adds each one and OnDisable removes it.
        /// </summary>
        public static readonly List<FurnaceStation> All = new();

        [SerializeField] Material[] _materials = new Material[0];

        void OnEnable()  => All.Add(this);
        void OnDisable() => All.Remove(this);

        public override void OnStartClient()
        {
            base.OnStartClient();
            StationLooks.Build(StationLooks.Kind.Furnace, transform, _materials, 0);
        }
    }
}
