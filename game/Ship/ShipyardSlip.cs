using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Ship {
    /// <summary>
    /// A ship's berth: where its design lives, where you edit it (add or remove cells, set the
    /// shape, place parts), and where you launch it to. Launching pays for the change in hull
    /// materials and respawns the berthed ship from the working design.
    ///
    /// A design's cells must stay inside the slip's build area; a large slip has a bigger area
    /// and takes more cells. Only the crew a slip belongs to may edit it, and the server checks
    /// that for every request.
    /// </summary>
    public sealed class ShipyardSlip : NetworkBehaviour {
        public const float DockRadius = 16f;
        public const float DockAbove = 25f;
        public const float DockBelow = 8f;
        public const float DockSpeed = 4f;
        public const float UseReach = 12f;

        /// <summary>The slip in reach of the local player right now, on the client.</summary>
        public static ShipyardSlip Nearest { get; private set; }

        /// <summary>All slips enabled on this instance.</summary>
        public static readonly List<ShipyardSlip> All = new List<ShipyardSlip>();

        /// <summary>The preview level that shows every level.</summary>
        public const int AllLevels = int.MaxValue;

        [SerializeField] private NetworkObject _shipPrefab;
        [SerializeField] private TextAsset _preset;

        [Tooltip("Players further than this from the slip can't edit it.")]
        [SerializeField] private float _reach = 30;

        /// <summary>Where the design's cells sit, relative to this slipway.</summary>
        [SerializeField] private Vector3 _gridOffset = new Vector3(0, 0, -2f);

        private static readonly Vector3 LargeGridOffset = new Vector3(2f, 0f, 0f);

        /// <summary>The working design, as JSON, so the display (and the builder) can watch it change.</summary>
        public readonly SyncVar<string> _workingJson = new SyncVar<string>();

        /// <summary>Who built this slip, if player-built; -1 for the default one.</summary>
        public readonly SyncVar<int> _owner = new SyncVar<int>(-1);

        /// <summary>A big ship's slip: a bigger build area, and it fits more cells.</summary>
        public readonly SyncVar<bool> _large = new SyncVar<bool>();

        /// <summary>Whether this is a big ship's slip.</summary>
        public bool Large => _large.Value;

        /// <summary>Fires when the slip's size changes.</summary>
        public event Action LargeChanged;
        private ShipBlueprint _working = new ShipBlueprint { Name = "New ship" };
        private int _previewLevel = AllLevels;
        private bool _previewVisible;

        /// <summary>The build area in grid cells.</summary>
        public RectInt Area => Large ? BlueprintEdits.LargeBuildArea : BlueprintEdits.BuildArea;

        /// <summary>How many cells a design may have here.</summary>
        public int MaxCells => Large ? BlueprintEdits.LargeMaxCells : BlueprintEdits.SliceMaxCells;

        /// <summary>Server only: makes this a large slip or a normal one.</summary>
        public void ServerSetLarge(bool large) {
            if (IsServerStarted) _large.Value = large;
        }

        /// <summary>Where the design's grid sits relative to the slipway (shifted for a large slip).</summary>
        public Vector3 GridOffset => Large ? LargeGridOffset : _gridOffset;

        /// <summary>The working design: as last synced to this instance, else the server's own.</summary>
        public ShipBlueprint Working => _preview ?? _working;

        public float Reach => _reach;

        /// <summary>The player (client id) who may edit this slip (and whose ship it takes). -1 for the default one, which anyone there may use.</summary>
        public int Owner => _owner.Value;

        /// <summary>The ship moored in this slip's berth, if any.</summary>
        public ShipController Berthed {
            get {
                foreach (var ship in ShipController.All)
                    if (ship.Moored && ship.MooredTo == NetworkObject) return ship;
                return null;
            }
        }

        /// <summary>The character of whoever built this slip, if known (unset for the default one).</summary>
        public CharacterService.SaveKey OwnerCharacter { get; private set; }
        private GameObject _previewRoot;        // the preview model shown on the slip
        private ShipBlueprint _preview;         // ...and its design, shared like the working one
        private int _launchCount;
        private ShipController _lastBerthed;    // for noticing the cast-off
        private ShipController _leaving;        // the ship that just cast off; not re-moored until it's clear of the cradle

        /// <summary>Server only. Sets who built this slip and, if given, their character.</summary>
        public void ServerSetOwner(int clientId, CharacterService.SaveKey character = default) {
            if (!IsServerStarted) return;
            _owner.Value = clientId;
            if (character.Valid) OwnerCharacter = character;
        }

        /// <summary>
        /// Server only. Hands the slip, and the ship berthed in it, back to a player under a new
        /// client id.
        /// </summary>
        public void ServerReclaim(int clientId) {
            if (!IsServerStarted) return;
            _owner.Value = clientId;
            var berthed = Berthed;
            if (berthed != null) {
                var blueprint = berthed.GetComponent<ShipBuilder>().Blueprint;
                if (blueprint != null) {
                    berthed.ServerMoor(NetworkObject, BerthPosition(blueprint), clientId, transform.rotation, true, true);
                }
            }
            Debug.Log($"[Prinodex] Slipway at {transform.position} is player {clientId}'s again (their character came back).");
        }

        /// <summary>Server only: takes down this slipway (and its ship, if one's berthed).</summary>
        public void ServerRemove() {
            if (!IsServerStarted) return;
            var berthed = Berthed;
            if (berthed != null) {
                // Its cargo is taken off before the ship goes.
                ShipSpawner.TakeCargo?.Invoke(berthed);
                ServerManager.Despawn(berthed.NetworkObject);
            }
            Despawn();
        }

        /// <summary>
        /// Server only. Takes down the empty slipways (nothing berthed) that belong to this
        /// character or, without one, to this client. Returns how many were cleared.
        /// </summary>
        public static int ServerClearEmpty(CharacterService.SaveKey character, int clientId) {
            int cleared = 0;
            foreach (var slip in new List<ShipyardSlip>(All)) {
                if (slip == null || !slip.IsServerStarted || slip.Berthed != null) continue;
                // A slip with a known character matches by character; otherwise by client id.
                bool mine = slip.OwnerCharacter.Valid ? character.Valid && slip.OwnerCharacter.Owner == character.Owner && slip.OwnerCharacter.Id == character.Id : !character.Valid && slip.Owner == clientId;
                if (!mine) continue;
                Debug.Log($"[Prinodex] Player {clientId} made a new slipway: their empty one at {slip.transform.position} is gone.");
                slip.Despawn();
                cleared++;
            }
            return cleared;
        }

        /// <summary>Shows/hides the ship under construction in this slip.</summary>
        public bool PreviewVisible {
            get => _previewVisible;
            set {
                _previewVisible = value;
                if (_previewRoot != null) _previewRoot.SetActive(value);
            }
        }

        /// <summary>True when this player may edit this slip. A slip no one owns is shared.</summary>
        public bool IsCrew(int clientId) => Owner == -1 || Crews.SameCrew(clientId, Owner);

        /// <summary>True when <paramref name="clientId"/>'s crew may pick this slipway up: theirs, owned, and with nothing moored in it.</summary>
        public bool CanPickUp(int clientId) => Owner != -1 && IsCrew(clientId) && Berthed == null;

        /// <summary>Where a launched ship sits in the berth: the berth's centre, lifted by its hold's height.</summary>
        public Vector3 BerthPosition(ShipBlueprint blueprint) => BerthCentre + transform.up * HoldLift(blueprint);

        /// <summary>3 m per hold level: what a berthed ship is lifted by. 0 without a blueprint.</summary>
        public static float HoldLift(ShipBlueprint blueprint) => blueprint == null ? 0 : ShipBlueprint.LevelHeight * blueprint.HoldLevels;

        /// <summary>The top level shown on the slip (int.MaxValue for all). Changing it rebuilds the preview.</summary>
        public int PreviewLevel {
            get => _previewLevel;
            set {
                if (_previewLevel == value) return;
                _previewLevel = value;
                ShowPreview(_workingJson.Value);
            }
        }

        /// <summary>Where the berthed ship's keel goes: the middle of its build area.</summary>
        public Vector3 BerthCentre => transform.TransformPoint(GridToLocal(Area.center.x, Area.center.y));

        public override void Awake() {
            _workingJson.OnChange += OnWorkingChanged;
            _large.OnChange += (_, _, _) => LargeChanged?.Invoke();
        }

        private void OnEnable() {
            Nearest = this;
            All.Add(this);
        }

        private void OnDisable() {
            All.Remove(this);
            if (Nearest == this) Nearest = null;
        }

        /// <summary>What the slip tells the local player.</summary>
        public static event System.Action<string> Feedback;
        public int WorldId { get; set; }

        /// <summary>
        /// What the slip tells a pilot bringing a ship in: what's still wrong and the control for
        /// it, or null if the ship's already berthed here.
        /// </summary>
        public string DockAdvice(ShipController ship, float speed) {
            if (Berthed != null) return Berthed != ship ? "The slipway's berth is taken." : null;
            var d = ship.transform.position - BerthCentre;
            var across = Flat(d);
            if (across > DockRadius) return $"Slipway {across - DockRadius:F0} m off: bring the ship over the cradle.";
            if (d.y > DockAbove) return $"Slipway: {d.y - DockAbove:F0} m too high ({Controls.Name(Act.Crouch)} to sink).";
            if (d.y < -DockBelow) return $"Slipway: {-DockBelow - d.y:F0} m too low ({Controls.Name(Act.Sprint)} to climb).";
            if (Mathf.Abs(ship.Throttle) > 0.05f) return $"Slipway: throttle to rest ({Controls.Name(Act.Forward)}/{Controls.Name(Act.Back)} to zero) to be winched in.";
            if (speed > DockSpeed) return $"Slipway: slow to {DockSpeed:F0} m/s to be winched in (now {speed:F1}).";
            return "Slipway: winching you in...";
        }

        public override void OnStartServer() {
            base.OnStartServer();
            // Sync the working design, then watch for ships coming in.
            Share();
            TimeManager.OnTick += DockTick;
        }

        public override void OnStopServer() {
            base.OnStopServer();
            if (TimeManager != null) TimeManager.OnTick -= DockTick;
        }

        /// <summary>
        /// Server only. While the berth is empty, a ship over the cradle, within the heights, slow
        /// enough and with its throttle at rest is winched into the berth. The ship that just cast
        /// off isn't winched back until it's clear of the cradle.
        /// </summary>
        private void DockTick() {
            // Noticing the cast-off first, so the scan below doesn't winch the ship straight back.
            var berthed = Berthed;
            if (_lastBerthed != null && berthed == null) _leaving = _lastBerthed;
            _lastBerthed = berthed;
            // Forgotten once clear of the cradle or despawned.
            var centre = BerthCentre;
            if (_leaving != null && (!_leaving.IsSpawned || Flat(_leaving.transform.position - centre) > DockRadius + 4)) _leaving = null;
            if (berthed != null) return;
            foreach (var ship in ShipController.All) {
                if (ship == _leaving || ship.Moored || Mathf.Abs(ship.Throttle) > 0.05f || ship.Velocity.magnitude > DockSpeed) continue;
                var d = ship.transform.position - centre;
                if (Flat(d) > DockRadius || d.y > DockAbove || d.y < -DockBelow) continue;
                // Whoever's flying it, else who flew it last, else the slip's owner.
                int pilot = ship.PilotId >= 0 ? ship.PilotId : ship.LastPilot >= 0 ? ship.LastPilot : Owner;
                ship.ServerMoor(NetworkObject, BerthPosition(ship.GetComponent<ShipBuilder>().Blueprint), pilot, transform.rotation, false, true);
                Debug.Log($"[Prinodex] Slipway: '{ship.GetComponent<ShipBuilder>().Blueprint?.Name}' winched into the berth for player {pilot}.");
                _lastBerthed = ship;
                return;
            }
        }

        private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        public override void OnStartClient() {
            base.OnStartClient();
            ShowPreview(_workingJson.Value);
            // The scripted edit run, when launched for testing.
            if (LaunchArgs.Current.EditTest) StartCoroutine(EditBot());
        }

        private void OnWorkingChanged(string previous, string next, bool asServer) {
            if (!asServer) ShowPreview(next);
        }

        /// <summary>Grid coordinates (cell units) to a point on the slipway's deck surface, local to the slipway.</summary>
        public Vector3 GridToLocal(float x, float z) => new Vector3(x * ShipBlueprint.CellSize, 0, z * ShipBlueprint.CellSize) + GridOffset;

        /// <summary>
        /// A point local to the slipway to grid coordinates plus the offset from the cell's
        /// middle — the builder's mouse-picking.
        /// </summary>
        public (int x, int z, Vector2 offset) LocalToGrid(Vector3 local) {
            var p = local - GridOffset;
            int ix = Mathf.FloorToInt(p.x / ShipBlueprint.CellSize), iz = Mathf.FloorToInt(p.z / ShipBlueprint.CellSize);
            var cellCentre = GridToLocal(ix + 0.5f, iz + 0.5f);
            return (ix, iz, new Vector2(local.x - cellCentre.x, local.z - cellCentre.z));
        }

        /// <summary>Where a design's model sits relative to this slipway.</summary>
        public Vector3 ShipLocalPosition(ShipBlueprint blueprint) => HullMesher.GridOrigin(blueprint) + GridOffset + Vector3.up * HoldLift(blueprint);

        /// <summary>A design shown in place of the working one, if any.</summary>
        private ShipBlueprint _candidate;
        /// <summary>The berthed ship's renderers hidden while a candidate's shown.</summary>
        private readonly List<Renderer> _hiddenForCandidate = new List<Renderer>();

        /// <summary>Shows a specific design on the slip (moved into the build area) in place of the
        /// working one, hiding the berthed ship meanwhile. Passing null goes back to the working design.</summary>
        public void ShowCandidate(ShipBlueprint design) {
            _candidate = design != null ? FitToArea(BlueprintEdits.Clone(design)) : null;
            ShowPreview(_workingJson.Value);
            // The berthed ship's renderers come back on, and go off again while a candidate's shown.
            foreach (var r in _hiddenForCandidate) if (r != null) r.enabled = true;
            _hiddenForCandidate.Clear();
            if (_candidate != null && Berthed != null)
                foreach (var r in Berthed.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; _hiddenForCandidate.Add(r); }
        }

        /// <summary>What the preview shows right now: the candidate, else Working.</summary>
        public ShipBlueprint Shown => _candidate ?? Working;

        /// <summary>Places the local model of the shown design on the slipway, dry (no basins), rebuilding it each time.</summary>
        private void ShowPreview(string json) {
            if (_previewRoot != null) Destroy(_previewRoot);
            _preview = string.IsNullOrEmpty(json) ? null : ShipBlueprint.FromJson(json);
            var shown = _candidate ?? _preview;
            if (shown == null || shown.Cells.Count == 0 || _shipPrefab == null) return;
            var builder = _shipPrefab.GetComponent<ShipBuilder>();
            var holder = new GameObject("Preview").transform;
            holder.SetParent(transform, false);
            holder.localPosition = ShipLocalPosition(shown);
            ShipGeometry.Build(shown, holder, builder.Materials, builder.RailHeight, false, _candidate != null ? AllLevels : _previewLevel);
            _previewRoot = holder.gameObject;
            _previewRoot.SetActive(_previewVisible);
        }

        private void Edit(NetworkConnection caller, string what, Func<ShipBlueprint, (bool, string)> edit, bool quiet = false) {
            if (!CanEdit(caller)) return;
            var attempt = BlueprintEdits.Clone(_working);
            var (ok, error) = edit(attempt);
            if (!ok) { Tell(caller, error); return; }
            _working = attempt;
            Share();
            if (!quiet) Log(caller, what);
        }

        /// <summary>True if the caller is a known player of the slip's crew, close enough to this slip.</summary>
        private bool CanEdit(NetworkConnection caller) {
            if (caller == null) return false;
            // A slip that's someone's is their crew's alone; an unowned one is shared.
            if (!IsCrew(caller.ClientId)) { Tell(caller, "This slipway belongs to another crew."); return false; }
            // Any object of theirs within reach will do.
            foreach (var owned in caller.Objects)
                if (owned != null && Vector3.Distance(owned.transform.position, transform.position) <= _reach) return true;
            Tell(caller, "You're too far from the shipyard.");
            return false;
        }

        private void Share() {
            _workingJson.Value = _working.ToJson(false);
        }
        private void Log(NetworkConnection caller, string what) {
            Debug.Log($"[Prinodex] Shipyard: player {caller.ClientId} {what}. Frame: {_working.Cells.Count} cells, {_working.Parts.Count} parts.");
        }
        private void Tell(NetworkConnection caller, string message) {
            if (caller != null && !string.IsNullOrEmpty(message)) TargetFeedback(caller, message);
        }

        [TargetRpc]
        private void TargetFeedback(NetworkConnection target, string message) {
            Debug.Log("[Prinodex] Shipyard says: " + message);
            Feedback?.Invoke(message);
        }

        /// <summary>A scripted run of edits and launches for testing, then a log line.</summary>
        private IEnumerator EditBot() {
            yield return new WaitForSeconds(4f);
            var steps = new List<Action> {
                () => RequestClear(),
                () => RequestAddCell(-1, 0, 0),
                () => RequestAddCell(0, 0, 0),
                () => RequestAddCell(5, 0, 5),
                () => RequestAddCell(-1, 0, 1),
                () => RequestAddCell(0, 0, 1),
                () => RequestAddCell(-1, 0, -1),
                () => RequestAddCell(0, 0, -1),
                () => RequestAddCell(1, 0, -1),
                () => RequestLaunch(),
                () => RequestShape(1.8f, 0.7f, 0.2f, 0.3f, 0f, 0f),
                () => RequestPlacePart("cabin", -1, 0, -1, 0f, -0.3f, 0),
                () => RequestPlacePart("helm", 0, 0, -1, 0f, 0.5f, 0),
                () => RequestPlacePart("engine", -1, 0, -1, 2f, -2f, 0),
                () => RequestPlacePart("lift_core", -1, 0, 0, 2f, 0f, 0),
                () => RequestCycleFace(-1, 0, 0, 0, false),
                () => RequestLaunch() };
            foreach (var step in steps) {
                step();
                yield return new WaitForSeconds(0.5f);
            }
            Debug.Log("[Prinodex] Edit bot finished.");
        }

        /// <summary>Adds a cell here, within the build area and the cell limit.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestAddCell(int x, int y, int z, NetworkConnection caller = null) =>
            Edit(caller, $"add cell {x},{y},{z}", b => BlueprintEdits.AddCell(b, x, y, z, MaxCells, out string error, Area) ? (true, "") : (false, error));

        /// <summary>Removes the cell there.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestRemoveCell(int x, int y, int z, NetworkConnection caller = null) =>
            Edit(caller, $"remove cell {x},{y},{z}", b => BlueprintEdits.RemoveCell(b, x, y, z, out string error) ? (true, "") : (false, error));

        /// <summary>Sets the ship's lines (the builder's sculpt tools).</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestShape(float depth, float bowTaper, float sternTaper, float keelInset, float sheer, float rocker, NetworkConnection caller = null) =>
            Edit(caller, "shape", b => { BlueprintEdits.SetShape(b, depth, bowTaper, sternTaper, keelInset, sheer, rocker); return (true, null); }, quiet: true);

        /// <summary>Puts a part on this spot, with the given offset and facing.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestPlacePart(string type, int x, int y, int z, float offsetX, float offsetZ, byte facing, NetworkConnection caller = null) {
            // A ship's gun needs its knowledge, and the client's refusal alone is no refusal.
            var gun = ShipGuns.Of(type);
            if (gun != null && caller?.FirstObject != null && caller.FirstObject.GetComponent<Prinodex.Combat.IKnowledge>() is Prinodex.Combat.IKnowledge mind && !mind.Owns(gun.Node))
                { Tell(caller, $"You don't know how to fit a {gun.Name} yet ({Prinodex.Combat.Knowledge.Get(gun.Node)?.Name}, knowledge, K)."); return; }
            Edit(caller, $"place {type} on {x},{y},{z}", b => BlueprintEdits.PlacePart(b, type, x, y, z, offsetX, offsetZ, facing, out string error) ? (true, "") : (false, error));
        }

        /// <summary>Takes away the part nearest to here on the cell, if there is one.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestRemovePart(int x, int y, int z, float offsetX, float offsetZ, NetworkConnection caller = null) =>
            Edit(caller, $"remove part on {x},{y},{z}", b => BlueprintEdits.RemovePartNear(b, x, y, z, offsetX, offsetZ, out string error) ? (true, "") : (false, error));

        /// <summary>Cycles a hull cell's side, or resets it. A note from the edit is passed on.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestCycleFace(int x, int y, int z, byte side, bool reset, NetworkConnection caller = null) {
            string note = null;
            Edit(caller, $"face {x},{y},{z} {(HullSide)side}", b => BlueprintEdits.CycleFace(b, x, y, z, (HullSide)side, reset, out note) ? (true, "") : (false, note));
            if (note != null && note.StartsWith("Note:")) Tell(caller, note);
        }

        /// <summary>Toggles a cell's roof.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestToggleRoof(int x, int y, int z, NetworkConnection caller = null) =>
            Edit(caller, $"roof {x},{y},{z}", b => BlueprintEdits.ToggleRoof(b, x, y, z, out string error) ? (true, "") : (false, error));

        /// <summary>Paints a cell (or its room) with a material the caller knows how to work.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestPaintCell(int x, int y, int z, string material, bool room, NetworkConnection caller = null) {
            if (caller?.FirstObject != null && caller.FirstObject.GetComponent<Prinodex.Combat.IKnowledge>() is Prinodex.Combat.IKnowledge mind
                && HullMaterials.IsKnown(material) && !mind.CanWork(material))
                { Tell(caller, $"You don't know how to work {Items.Name(material)} yet (knowledge, K)."); return; }
            Edit(caller, $"paint {x},{y},{z} {material}", b => BlueprintEdits.PaintCell(b, x, y, z, material, room, out string error) ? (true, "") : (false, error));
        }

        /// <summary>The materials launching the working design costs, and those it gives back, against the berthed ship.</summary>
        public (Dictionary<string, int>, Dictionary<string, int>) LaunchBill() =>
            HullMaterials.Change(Berthed != null ? Berthed.GetComponent<ShipBuilder>().Blueprint : null, Working);

        /// <summary>Empties the whole design back to an empty build area.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestClear(NetworkConnection caller = null) =>
            Edit(caller, "clear", b => { b.Cells.Clear(); b.Parts.Clear(); b.Faces.Clear(); return (true, null); });

        /// <summary>One of ShipPresets.Designs as a fresh blueprint, or null if the index's off.</summary>
        public ShipBlueprint MakeDesign(int index) {
            if (index < 0 || index >= ShipPresets.Designs.Length) return null;
            return ShipPresets.Designs[index].Make(_preset != null ? _preset.text : null);
        }
        /// <summary>Whether a design fits this slip's cell limit and build area.</summary>
        public bool DesignFits(ShipBlueprint design) => ShipPresets.Fits(design, MaxCells, Area);

        /// <summary>Starts the working design from one of the presets (ShipPresets.Designs).</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestLoadDesign(int index, NetworkConnection caller = null) {
            if (!CanEdit(caller)) return;
            var design = MakeDesign(index);
            if (design == null) return;
            if (!DesignFits(design)) { Tell(caller, $"The {ShipPresets.Designs[index].Name.ToLowerInvariant()} needs a large slipway."); return; }
            design.Name = "New ship";
            _working = FitToArea(design);
            Share();
            Log(caller, $"started from the {ShipPresets.Designs[index].Name.ToLowerInvariant()}");
        }
        /// <summary>Brings the ship in the berth back into the editor, everything she's built
        /// included, if she belongs to the caller's crew.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestLoadBerthed(NetworkConnection caller = null) {
            if (!CanEdit(caller)) return;
            var b = Berthed;
            if (b == null) { Tell(caller, "There's no ship in the berth."); return; }
            if (!b.IsCrew(caller.ClientId)) { Tell(caller, "That ship isn't yours to change."); return; }
            ServerLoadBerthed();
            Log(caller, "loaded the berthed ship");
        }

        /// <summary>Server only: the berthed ship's design becomes the working one.</summary>
        public void ServerLoadBerthed() {
            var berthed = Berthed;
            if (berthed == null) return;
            _working = FitToArea(BlueprintEdits.Clone(berthed.GetComponent<ShipBuilder>().Blueprint));
            Share();
        }

        /// <summary>
        /// Moves a design whose cells aren't all inside the build area so it's centred in it (or
        /// starts at its corner, if it's bigger). Changes and returns the same blueprint.
        /// </summary>
        private ShipBlueprint FitToArea(ShipBlueprint blueprint) {
            var area = Area;
            bool inside = true;
            int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
            foreach (var cell in blueprint.Cells) {
                inside &= BlueprintEdits.InBuildArea(cell.X, cell.Z, area);
                minX = Mathf.Min(minX, cell.X);
                minZ = Mathf.Min(minZ, cell.Z);
                maxX = Mathf.Max(maxX, cell.X);
                maxZ = Mathf.Max(maxZ, cell.Z);
            }
            if (inside || blueprint.Cells.Count == 0) return blueprint;
            int shiftX = area.xMin + Mathf.Max(0, (area.width - (maxX - minX + 1)) / 2) - minX;
            int shiftZ = area.yMin + Mathf.Max(0, (area.height - (maxZ - minZ + 1)) / 2) - minZ;
            for (int i = 0; i < blueprint.Cells.Count; i++) {
                var cell = blueprint.Cells[i];
                cell.X += shiftX;
                cell.Z += shiftZ;
                blueprint.Cells[i] = cell;
            }
            for (int i = 0; i < blueprint.Parts.Count; i++) {
                var part = blueprint.Parts[i];
                part.X += shiftX;
                part.Z += shiftZ;
                blueprint.Parts[i] = part;
            }
            for (int i = 0; i < blueprint.Faces.Count; i++) {
                var face = blueprint.Faces[i];
                face.X += shiftX;
                face.Z += shiftZ;
                blueprint.Faces[i] = face;
            }
            return blueprint;
        }

        /// <summary>Test harness: makes the slip's preset the working design.</summary>
        public void LabUsePreset() {
            if (_preset != null) LabSetWorking(ShipBlueprint.FromJson(_preset.text));
        }

        /// <summary>Test harness: sets the working design.</summary>
        public void LabSetWorking(ShipBlueprint blueprint) => ServerSetWorking(blueprint);

        /// <summary>Server only: a copy of the design, moved into the build area, becomes the working one.</summary>
        public void ServerSetWorking(ShipBlueprint blueprint) {
            _working = FitToArea(BlueprintEdits.Clone(blueprint));
            Share();
        }

        public string WorkingJson => _workingJson.Value;

        /// <summary>Test harness: edits the working design in place and shares it.</summary>
        public void LabEditWorking(Action<ShipBlueprint> edit) {
            edit(_working);
            Share();
        }

        /// <summary>
        /// Packs the slipway back into the caller's inventory, if it's their crew's, nothing's
        /// berthed, they're close by and it fits.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestPickUp(NetworkConnection caller = null) {
            if (caller == null || caller.FirstObject == null || !CanPickUp(caller.ClientId)
                || Flat(caller.FirstObject.transform.position - transform.position) > 13f) return;
            if (!(caller.FirstObject.GetComponent<IInventory>() is { } inventory)) return;
            var item = Large ? "large_slipway" : "slipway";
            if (inventory.Room(item, 1) < 1) { Tell(caller, $"There's no room in your bag for the {Items.Name(item)}."); return; }
            inventory.AddItem(item, 1);
            Debug.Log($"[Prinodex] Player {caller.ClientId} packed up their {(Large ? "large " : "")}slipway at {transform.position}.");
            Despawn();
        }

        /// <summary>Pays for and launches the working design into the berth, replacing the ship already there.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestLaunch(NetworkConnection caller = null) {
            if (!CanEdit(caller) || caller.FirstObject == null) return;
            var error = ServerLaunchPaid(caller.ClientId, caller.FirstObject.GetComponent<IInventory>(), caller.FirstObject.GetComponent<Prinodex.Combat.IKnowledge>(), out var name, out var paid);
            if (error != null) { Tell(caller, error); return; }
            Log(caller, $"launched '{name}' ({paid})");
            Tell(caller, $"Launched {name} ({paid}), berthed in the cradle. Take the helm and open the throttle to cast off.");
        }

        /// <summary>
        /// Server only. Checks the caller knows and has the materials the change costs, launches,
        /// then takes the cost and gives back what the old hull returns. Returns an error, or null.
        /// </summary>
        public string ServerLaunchPaid(int crew, IInventory inventory, Prinodex.Combat.IKnowledge knowledge, out string name, out string paid) {
            name = null;
            paid = null;
            if (inventory == null) return "Nobody to pay for it.";
            var (cost, refund) = HullMaterials.Change(Berthed != null ? Berthed.GetComponent<ShipBuilder>().Blueprint : null, _working);
            foreach (var (material, amount) in cost) {
                if (knowledge != null && !knowledge.CanWork(material))
                    return $"You don't know how to work {Items.Name(material)} yet (knowledge, K).";
                if (inventory.Count(material) < amount)
                    return $"Building it takes {HullMaterials.Describe(cost)}: you're short of {Items.Name(material)} ({inventory.Count(material)} of {amount}).";
            }
            var error = ServerLaunch(crew, out name);
            if (error != null) return error;
            foreach (var (material, amount) in cost) inventory.Take(material, amount, null);
            foreach (var (material, amount) in refund) inventory.AddItem(material, amount);
            paid = HullMaterials.Describe(cost) + (refund.Count > 0 ? "; " + HullMaterials.Describe(refund) + " back" : "");
            return null;
        }

        /// <summary>
        /// Server only. Spawns the working design in the berth, moored for <paramref name="crew"/>,
        /// in place of the berthed ship: that ship's name, inventory-fitted parts and cargo carry
        /// over. Returns an error, or null.
        /// </summary>
        public string ServerLaunch(int crew, out string name) {
            name = null;
            var problems = BlueprintEdits.LaunchProblems(_working);
            if (problems.Count > 0) return "Can't launch yet: " + string.Join(" ", problems);
            var berthed = Berthed;
            if (berthed != null) {
                if (!berthed.IsCrew(crew)) return "Someone else's ship is in the berth.";
                if (berthed.PilotId >= 0) return "Someone's at the berthed ship's helm.";
            }
            var launch = BlueprintEdits.Clone(_working);
            launch.Name = berthed == null ? $"Ship {++_launchCount}" : berthed.GetComponent<ShipBuilder>().Blueprint.Name;
            if (berthed != null) {
                // Parts fitted from the inventory stay aboard wherever their cell still is.
                foreach (var part in berthed.GetComponent<ShipBuilder>().Blueprint.Parts) {
                    if (!ShipParts.IsFromInventory(part.Type) || !launch.HasCell(part.X, part.Y, part.Z)) continue;
                    bool already = launch.Parts.Exists(p => ShipParts.IsReviver(part.Type)
                        ? ShipParts.IsReviver(p.Type) && p.Owner == part.Owner
                        : p.Type == part.Type && p.X == part.X && p.Y == part.Y && p.Z == part.Z && p.OffsetX == part.OffsetX && p.OffsetZ == part.OffsetZ);
                    if (!already) launch.Parts.Add(part);
                }
                // Cargo goes back aboard, on the nearest cell if its own is gone.
                var cargo = ShipSpawner.TakeCargo?.Invoke(berthed);
                if (cargo != null) {
                    foreach (var crate in cargo) {
                        int Distance(FrameCell cell) =>
                            (cell.X - crate.X) * (cell.X - crate.X) + (cell.Z - crate.Z) * (cell.Z - crate.Z) + 4 * (cell.Y - crate.Y) * (cell.Y - crate.Y);
                        var placed = crate;
                        if (!launch.HasCell(crate.X, crate.Y, crate.Z) && launch.Cells.Count > 0) {
                            var nearest = launch.Cells[0];
                            foreach (var cell in launch.Cells)
                                if (Distance(cell) < Distance(nearest)) nearest = cell;
                            placed.X = nearest.X;
                            placed.Y = nearest.Y;
                            placed.Z = nearest.Z;
                            placed.OffsetX = 0f;
                            placed.OffsetZ = 0f;
                        }
                        launch.Parts.Add(placed);
                    }
                }
                ServerManager.Despawn(berthed.NetworkObject);
            }
            var position = BerthPosition(launch);
            var spawned = ShipSpawner.SpawnShip(NetworkManager, _shipPrefab, launch, position, transform.rotation);
            var controller = spawned.GetComponent<ShipController>();
            controller.ServerMoor(NetworkObject, position, crew, transform.rotation, true, true);
            _lastBerthed = controller;
            _working = new ShipBlueprint { Name = "New ship" };
            Share();
            name = launch.Name;
            return null;
        }
    }
}
