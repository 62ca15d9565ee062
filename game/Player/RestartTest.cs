using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Net;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed class RestartTest : MonoBehaviour
    {
        const string Isle = "Loot Chests Isle";
        static readonly CharacterService.SaveKey Friend = new CharacterService.SaveKey("restart-test-friend", 1);
        const int PackWood = 15, Meat = 10, Fires = 3;

        int _failed;

        void Report(string what, bool pass)
        {
            // Only failures are counted, but every result is logged.
            if (!pass) _failed++;
            Debug.Log($"[Prinodex] RESTART {(pass ? "PASS" : "FAIL")} {what}");
        }

        /// <summary>
        /// The ray starts 20 above the point and reaches 60 down, so it finds ground from 20 above
        /// to 40 below. Layer 8 and triggers are skipped, and a miss returns the point unchanged.
        /// </summary>
        static Vector3 Ground(Vector3 at) => Physics.Raycast(at + Vector3.up * 20, Vector3.down, out var hit, 60,
            ~(1 << 8), QueryTriggerInteraction.Ignore) ? hit.point : at;
        /// <summary>
        /// Zero for an empty container.
        /// </summary>
        static int Held(ItemContainer container) => container.Stacks.Sum(s => s.Amount);
    }

    // A crate that rides on a ship, kept at a cell of the ship's blueprint.
    public sealed class ShipCargo : NetworkBehaviour
    {
        /// <summary>
        /// Holds only enabled crates, because OnEnable adds them and OnDisable removes them.
        /// </summary>
        public static readonly List<ShipCargo> All = new();

        public struct Spot
        {
            public NetworkObject Ship;
            public int X, Y, Z;
            public float OffsetX, OffsetZ, Yaw;
        }

        public readonly SyncVar<Spot> _spot = new();
        public ShipController Ship => _spot.Value.Ship != null ? _spot.Value.Ship.GetComponent<ShipController>() : null;
        public Spot Where => _spot.Value;
        // Whose crate it is: the save tag of the character who set it down (none when built in).
        public string Owner => GetComponent<Placed>()?.Owner.Tag;

        GameObject _standIn;
        Collider _ownCollider;
        bool _hadStandIn;

        // The transform the crate is found at: the stand-in while it rides a ship.
        public Transform Body => _standIn != null ? _standIn.transform : transform;

        void OnEnable() => All.Add(this);
        void OnDisable()
        {
            All.Remove(this);
            if (_standIn != null) Destroy(_standIn);
        }

        public override void Awake()
        {
            base.Awake();
            _ownCollider = GetComponent<Collider>();
        }

        public void ServerMount(ShipController ship, int x, int y, int z, float offsetX, float offsetZ, float yaw)
        {
            // Follow runs at once so the crate is placed this frame rather than on the next
            // Update.
            _spot.Value = new Spot { Ship = ship.NetworkObject, X = x, Y = y, Z = z, OffsetX = offsetX, OffsetZ = offsetZ, Yaw = yaw };
            Follow();
        }

        // Where the cargo sits, in the ship's own frame.
        public static Vector3 LocalPosition(ShipBlueprint blueprint, int x, int y, int z, float offsetX, float offsetZ) =>
            HullMesher.CellCentre(blueprint, x, y, z) + new Vector3(offsetX, 0, offsetZ);

        void Update() => Follow();
        void LateUpdate() => Follow();   // after the deck has settled this frame, so it rides with it rather than behind

        // Each frame, while it rides a ship: moved to its spot on the deck.
        void Follow()
        {
            Spot spot = _spot.Value;
            var ship = spot.Ship != null ? spot.Ship.GetComponent<ShipBuilder>() : null;
            if (ship == null || ship.Blueprint == null)
            {
                if (_standIn == null && _hadStandIn)   // off the deck: back to its own collider and look
                {
                    _hadStandIn = false;
                    if (_ownCollider != null) _ownCollider.enabled = true;
                    GetComponent<CrateLook>()?.Build();
                    GetComponent<PartCrafterStation>()?.BuildLook();
                }
                return;
            }
            // Offsets move the cell centre on the ship's x and z only. For example, (0.3, -0.2)
            // shifts it 0.3 along x and 0.2 back along z at the same height.
            Vector3 at = LocalPosition(ship.Blueprint, spot.X, spot.Y, spot.Z, spot.OffsetX, spot.OffsetZ);
            Quaternion rot = Quaternion.Euler(0, spot.Yaw, 0);
            // A stand-in on the ship carries the collider and the children; the crate follows it.
            if (_standIn == null)
            {
                _standIn = new GameObject("Cargo Crate");
                _standIn.AddComponent<CargoStandIn>().Crate = this;
                if (_ownCollider is BoxCollider ownBox)
                {
                    var box = _standIn.AddComponent<BoxCollider>();
                    box.center = ownBox.center;
                    box.size = ownBox.size;
                }
                if (_ownCollider != null) _ownCollider.enabled = false;
                _hadStandIn = true;
            }
            // Reparents only when the parent differs and keeps the local pose, which the next line
            // sets anyway.
            if (_standIn.transform.parent != ship.transform)
                _standIn.transform.SetParent(ship.transform, false);
            _standIn.transform.SetLocalPositionAndRotation(at, rot);
            while (transform.childCount > 0) transform.GetChild(0).SetParent(_standIn.transform, false);
            // ...and the crate rides with it.
            transform.SetPositionAndRotation(_standIn.transform.position, _standIn.transform.rotation);
        }
    }

    // Marks the stand-in a crate rides the ship as.
    public sealed class CargoStandIn : MonoBehaviour
    {
        public ShipCargo Crate;
    }
}
