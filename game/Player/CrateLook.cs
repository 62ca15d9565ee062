using System;
using UnityEngine;
using FishNet.Object;

namespace Prinodex.Player
{
    public sealed class CrateLook : NetworkBehaviour
    {
        [Tooltip("A storage crate, or a locker (design/yacht-redesign.md).")]
        [SerializeField] StationLooks.Kind _kind = StationLooks.Kind.Crate;
        /// <summary>The materials handed to the look, in slot order.</summary>
        [SerializeField] Material[] _materials = Array.Empty<Material>();

        /// <summary>Each client dresses the crate when it starts.</summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            Build();
        }

        /// <summary>Build the look, on a started client only; public so the crate can be dressed again after an edit.</summary>
        public void Build()
        {
            // Does nothing until the client has started, so an early call is harmless;
            // OnStartClient builds it again.
            if (IsClientStarted) StationLooks.Build(_kind, transform, _materials);
        }
    }
}
