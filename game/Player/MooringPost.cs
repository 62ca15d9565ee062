using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed class MooringPost : NetworkBehaviour
    {
        public const float Reach = 30f;
        public const float HoldDistance = 8f;
        public const float UseReach = 3f;

        [SerializeField] private Material _wood;
        [SerializeField] private Material _woodDark;
        [SerializeField] private Material _metal;

        public int Owner => _owner.Value;

        // Who planted it, kept by character so the post can be theirs again when they come back.
        public CharacterService.SaveKey OwnerCharacter { get; private set; }

        public int WorldId { get; set; }

        public readonly SyncVar<int> _owner = new SyncVar<int>(-1);

        public static readonly List<MooringPost> All = new List<MooringPost>();

        public override void Awake()
        {
            base.Awake();
            BuildLook();
        }

        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);

        public ShipController Tied
        {
            get
            {
                foreach (var ship in ShipController.All)
                    if (ship.Moored && ship.MooredTo == NetworkObject) return ship;
                return null;
            }
        }

        public void ServerSetOwner(int clientId, CharacterService.SaveKey character = default)
        {
            if (!IsServerStarted) return;
            _owner.Value = clientId;
            if (character.Valid) OwnerCharacter = character;
        }

        // Their character came back, and this post is theirs again. Their old client
        // number is gone for good, and the number it holds is somebody else's now.
        public void ServerReclaim(int clientId)
        {
            if (!IsServerStarted) return;
            _owner.Value = clientId;
            Debug.Log($"[Prinodex] Mooring post at {transform.position} is player {clientId}'s again " +
                      "(their character came back).");
        }

        // Their character is gone for good: the tied ship is let go and the post goes too.
        public void ServerRemove()
        {
            if (!IsServerStarted) return;
            var ship = Tied;
            if (ship != null) ship.ServerUnmoor();
            Despawn();
        }

        // Where a moored ship floats: under the post if it drifted right on top of it,
        // held HoldDistance out otherwise. It keeps its own height, so the pier
        // deck it comes level with is the one at the post.
        public static Vector3 HoldPoint(Vector3 post, Vector3 ship)
        {
            var o = ship - post;
            o.y = 0f;
            var away = o.sqrMagnitude > 0.0001f ? o.normalized : Vector3.forward;
            return new Vector3(post.x, ship.y, post.z) + away * Mathf.Min(o.magnitude, HoldDistance);
        }

        [ServerRpc(RequireOwnership = false)] // "Tie Up" is on everyone's menu: a crewmate may
        public void RequestTie(NetworkConnection caller = null) // tie up the ship the post is for
        {
            if (caller == null || !Near(caller)) return;

            // A post holds one ship. Once it has one, Tie Up lets go of that one
            // instead, so any crewmate can cast you off without diving for the helm.
            var tied = Tied;
            if (tied != null)
            {
                if (tied.IsCrew(caller.ClientId)) tied.ServerUnmoor();
                return;
            }

            // The nearest free ship that is the caller's to take: their own, or one
            // nobody is aboard, because a ship somebody else is sailing is theirs.
            ShipController nearest = null;
            var best = Reach;
            foreach (var ship in ShipController.All)
            {
                if (ship.Moored) continue;
                if (ship.PilotId >= 0 && ship.PilotId != caller.ClientId) continue;
                var away = ship.transform.position - transform.position;
                away.y = 0f;
                if (away.magnitude >= best) continue;
                nearest = ship;
                best = away.magnitude;
            }
            if (nearest == null) return;

            nearest.ServerMoor(NetworkObject, HoldPoint(transform.position, nearest.transform.position),
                caller.ClientId, instant: false, claim: true);
        }

        [ServerRpc(RequireOwnership = false)] // the whole crew, not just the builder: it is one
        public void RequestPickUp(NetworkConnection caller = null) // crew, and it is their post
        {
            if (caller == null || !Crews.SameCrew(caller.ClientId, Owner) || Tied != null) return;
            if (!Near(caller) || caller.FirstObject == null) return;

            var inventory = caller.FirstObject.GetComponent<PlayerInventory>();
            if (inventory == null) return;
            if (inventory.Room("mooring_post", 1) < 1)
            {
                inventory.ServerSay("There's no room in your bag for the mooring post.");
                return;
            }
            inventory.AddItem("mooring_post", 1);
            Despawn();
        }

        // Whether any of the connection's objects stands close enough to the post.
        private bool Near(NetworkConnection connection)
        {
            foreach (var obj in connection.Objects)
                if (obj != null && Vector3.Distance(obj.transform.position, transform.position) <= 4f) return true;
            return false;
        }

        private void BuildLook()
        {
            var materials = new[]
            {
                _wood, _woodDark, _metal,
                _wood != null ? ShipParts.Tinted(_wood, new Color(1.25f, 1.2f, 1.08f)) : null,
            };

            var post = new GameObject("Post");
            post.transform.SetParent(transform, false);
            post.AddComponent<MeshFilter>().sharedMesh = LookMesh();
            post.AddComponent<MeshRenderer>().sharedMaterials = materials;

            // Where the mooring line is made fast.
            var linePoint = new GameObject("Line Point").transform;
            linePoint.SetParent(transform, false);
            linePoint.localPosition = new Vector3(0f, 1.3f, 0f);
        }

        public static Mesh LookMesh()
        {
            var mesh = new LowPolyMesh(4);

            // The foot, a cross of planks.
            PartMeshes.Box(mesh, new Vector3(0f, 0.08f, 0f), new Vector3(1.3f, 0.16f, 0.32f), 1);
            PartMeshes.Box(mesh, new Vector3(0f, 0.08f, 0f), new Vector3(0.32f, 0.16f, 1.3f), 1);

            // The post, its bands and its cap.
            PartMeshes.Prism(mesh, new Vector3(0f, 0.1f, 0f), new Vector3(0f, 1.55f, 0f), 0.2f, 0.17f, 8, 0, true);
            foreach (var y in new[] { 0.35f, 1.2f })
                PartMeshes.Prism(mesh, new Vector3(0f, y - 0.05f, 0f), new Vector3(0f, y + 0.05f, 0f), 0.22f, 0.22f, 8, 2, true);
            PartMeshes.Prism(mesh, new Vector3(0f, 1.55f, 0f), new Vector3(0f, 1.72f, 0f), 0.24f, 0.14f, 8, 2, true);

            // The cleat, the coiled line on it, and the hook.
            PartMeshes.Prism(mesh, new Vector3(-0.38f, 0.8f, 0f), new Vector3(0.38f, 0.8f, 0f), 0.11f, 0.11f, 8, 1, true);
            PartMeshes.Prism(mesh, new Vector3(-0.22f, 0.8f, 0f), new Vector3(0.22f, 0.8f, 0f), 0.19f, 0.19f, 10, 3, true);
            PartMeshes.Box(mesh, new Vector3(0.42f, 0.72f, 0f), new Vector3(0.05f, 0.22f, 0.06f), 2);
            PartMeshes.Prism(mesh, new Vector3(0.42f, 0.62f, 0f), new Vector3(0.55f, 0.62f, 0f), 0.035f, 0.035f, 6, 3, true);

            return mesh.ToMesh("Mooring Post");
        }
    }
}
