using System;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>Builds the hull and fixed parts from a ShipBlueprint (see docs/SHIP_BUILDER.md). The server writes the blueprint's JSON into a SyncVar; every client rebuilds the same ship from it, so join-in-progress just works.</summary>
    public sealed class ShipBuilder : NetworkBehaviour
    {
        [SerializeField] private Material _wood;
        [SerializeField] private Material _woodDark;
        [SerializeField] private Material _metal;
        [SerializeField] private Material _core;
        [SerializeField] private Material _accent;
        [SerializeField] private float _railHeight = 0.9f;

        public readonly SyncVar<string> _blueprintJson = new SyncVar<string>();

        public ShipBlueprint Blueprint { get; private set; }
        /// <summary>The helm of the current build, if it has one.</summary>
        public Transform Helm { get; private set; }
        /// <summary>The ship's spawn markers on its main deck, in the current build.</summary>
        public Transform[] DeckSpawns { get; private set; } = new Transform[0];
        /// <summary>The bumper colliders of the current build.</summary>
        public BoxCollider[] Bumpers { get; private set; } = new BoxCollider[0];
        /// <summary>The current build's part roots.</summary>
        public GameObject[] Parts { get; private set; } = new GameObject[0];
        public GameObject Root { get; private set; }
        public ShipParts.Materials Materials => new ShipParts.Materials { Wood = _wood, WoodDark = _woodDark, Metal = _metal, Core = _core, Accent = _accent };
        public float RailHeight => _railHeight;

        /// <summary>Raised after every rebuild, so what hangs on the deck (rope ends) can re-anchor to the new hull.</summary>
        public event Action Rebuilt;

        private string _builtJson, _pendingJson;
        private GameObject _built;

        public override void Awake() { base.Awake(); _blueprintJson.OnChange += OnBlueprintChanged; }

        /// <summary>Server only: set the blueprint. The first write can happen before the object is network-initialized, so it's parked until it is.</summary>
        public void ApplyOnServer(ShipBlueprint blueprint)
        {
            string json = blueprint.ToJson();
            Build(blueprint, json);
            // The ship is built locally at once either way. Before the object is
            // network-initialized the SyncVar write is held in _pendingJson and flushed in
            // OnStartServer.
            if (IsServerInitialized) _blueprintJson.Value = json; else _pendingJson = json;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            if (_pendingJson != null) { _blueprintJson.Value = _pendingJson; _pendingJson = null; }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // A late joiner builds from the value already present. On a host the build is skipped
            // because the JSON equals _builtJson.
            BuildFromJson(_blueprintJson.Value);
        }

        private void OnBlueprintChanged(string previous, string next, bool asServer)
        {
            // The server side already built in ApplyOnServer, so only the client-side callback
            // rebuilds.
            if (!asServer) BuildFromJson(next);
        }

        private void BuildFromJson(string json)
        {
            // Comparing with _builtJson keeps OnStartClient and OnChange from building the same
            // blueprint twice.
            if (string.IsNullOrEmpty(json) || json == _builtJson) return;
            var blueprint = ShipBlueprint.FromJson(json);
            var problems = blueprint.Validate();
            // An invalid blueprint is logged and ignored, and the current ship stays in place.
            if (problems.Count > 0) { Debug.LogError($"[Prinodex] Received an invalid ship blueprint: {string.Join(" ", problems)}"); return; }
            Build(blueprint, json);
        }

        private void Build(ShipBlueprint blueprint, string json)
        {
            // Destroy is deferred to the end of the frame, so the old hull's objects still exist
            // until then.
            if (_built != null) Destroy(_built);
            _builtJson = json;
            Blueprint = blueprint;
            var built = ShipGeometry.Build(blueprint, transform, Materials, _railHeight, true, int.MaxValue);
            _built = built.Root;
            Helm = built.Helm;
            DeckSpawns = built.DeckSpawns;
            Bumpers = built.Bumpers;
            Parts = built.Parts;
            Root = built.Root;
            // Handlers run before SyncTransforms below.
            Rebuilt?.Invoke();
            Physics.SyncTransforms();   // make the new colliders current right away
            Debug.Log($"[Prinodex] Built ship '{blueprint.Name}': {blueprint.Cells.Count} cells, {blueprint.Parts.Count} parts.");
        }
    }
}
