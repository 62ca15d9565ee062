/*
 * Runs the owner's building flow each frame. It drops the selection if the item is gone, the
 * player is dead, a weapon is drawn, Aim is pressed or the player is piloting. While something is
 * held and the cursor is locked, or a lab aim is set, Aim raycasts for a spot, works out a
 * rotation and sets Problem. An empty Problem together with a hit makes the spot Valid, and
 * _steady counts how many frames in a row it has stayed valid. Holding Fire for HoldSeconds calls
 * TryPlace, which needs five steady frames and a finished cooldown before it routes the request to
 * the inventory by item type. The ghost model is built lazily for each item and re-tinted every
 * frame.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Ship;
using Prinodex.World;
using Random = System.Random;

namespace Prinodex.Player
{
    /// Player-side building. Holding a placeable item shows a ghost of it where you're aiming,
    /// tinted by whether it's allowed there; holding Place sends that spot with the item to the
    /// server. Slipways go on the ground ahead of you, facing the way you look.
    public sealed class PlayerPlacing : NetworkBehaviour
    {
        /// <summary>
        /// This is the base opacity. The hold glow adds up to 0.25 on top, so the ghost runs from
        /// 0.32 to 0.57 alpha.
        /// </summary>
        const float GhostAlpha = 0.32f;
        /// <summary>
        /// This material is a template. BuildGhost copies it once into _ghostInstance, and when it
        /// is unset falls back to an HDRP/Unlit or Unlit/Color shader.
        /// </summary>
        [SerializeField] Material _ghostMaterial;

        PlayerMover _mover;
        PlayerInventory _inventory;
        PlayerWeapon _weapon;
        PlayerVitals _vitals;

        /// <summary>
        /// _ghostRoot is created with no parent, so it sits at the scene root and has to be
        /// destroyed separately.
        /// </summary>
        GameObject _ghostRoot;
        Transform _ghost;
        /// <summary>
        /// This records which item the ghost was built for, so ShowGhost can rebuild it when
        /// Holding changes.
        /// </summary>
        string _ghostItem;
        /// <summary>
        /// One material copy is shared by every ghost renderer, so a single Tint call recolours the
        /// whole model.
        /// </summary>
        Material _ghostInstance;

        /// What's selected to place, or null when nothing is.
        public string Holding { get; private set; }
        /// True when the ghost sits where the game would let something be placed.
        public bool Valid { get; private set; }
        /// Why the spot isn't valid, for the ghost's label ("" when it is, or when there's nothing to aim at).
        public string Problem { get; private set; } = "";
        /// <summary>
        /// This is the last hit point from Aim, and it is sent for every item except slipways.
        /// Slipways send _yaw instead, which AimSlipway sets.
        /// </summary>
        Vector3 _target;
        float _yaw;
        /// <summary>
        /// This counts consecutive valid frames. Any invalid frame resets it to 0, and TryPlace
        /// needs it to reach SteadyFrames.
        /// </summary>
        int _steady;
        /// <summary>
        /// This is the Time.time before which TryPlace does nothing.
        /// </summary>
        float _nextPlace;
        Vector3? _labAim;
        /// <summary>
        /// These slipway outline meshes are static, so all instances share them. Each is built on
        /// the first call for its size.
        /// </summary>
        static Mesh _footprint;
        static Mesh _largeFootprint;

        /// The ghost while it's shown, or null.
        public Transform Ghost => _ghost != null && _ghost.gameObject.activeSelf ? _ghost : null;
        /// The ghost's "this is where it would go" material.
        public Material GhostMaterial => _ghostMaterial;

        /// <summary>
        /// Any of these components may be missing. Holding can only become non-null when _inventory
        /// exists, because Select requires it.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            _mover = GetComponent<PlayerMover>();
            _inventory = GetComponent<PlayerInventory>();
            _weapon = GetComponent<PlayerWeapon>();
            _vitals = GetComponent<PlayerVitals>();
        }

        /// <summary>
        /// The ghost root and the material copy are made at runtime and not parented here, so they
        /// are destroyed explicitly.
        /// </summary>
        void OnDestroy()
        {
            if (_ghostRoot != null) Destroy(_ghostRoot);
            if (_ghostInstance != null) Destroy(_ghostInstance);
        }

        /// Puts one on (and drops whatever was out), or puts it away.
        public void Toggle(string item) => Select(Holding == item ? null : item);

        /// Holding something sets it up; null puts it away.
        public void Select(string item)
        {
            // only a placeable item the player actually carries; anything else clears the ghost.
            if (item != null && (!Items.IsPlaceable(item) || _inventory == null || _inventory.Count(item) == 0))
                item = null;
            // Resetting the steady count and the press means a new selection has to earn a fresh
            // valid streak and a fresh full hold.
            Holding = item;
            _steady = 0;
            _pressedAt = -1f;
            if (item != null && _weapon != null && _weapon.Drawn) _weapon.SetDrawn(false); // fists first; building's in its own hands
        }

        /// Test seam: aim at a point as though the camera were looking there (null restores reality).
        public void LabAimAt(Vector3? point) => _labAim = point;
        /// Test seam: pretend the spot has been steady and place now.
        public void LabPlaceNow()
        {
            // This skips the steadiness and cooldown waits, but TryPlace still refuses when
            // nothing is held or the spot isn't Valid.
            _steady = SteadyFrames;
            _nextPlace = 0;
            TryPlace();
        }

        void Update()
        {
            if (!IsOwner) return;
            // This resets every frame and is only set again further down while a hold is in
            // progress.
            HoldProgress = -1f;

            if (Holding != null)
            {
                bool hasIt = _inventory != null && _inventory.Count(Holding) != 0;
                // Any of these drops the selection, and because Holding is now null, the check
                // below also hides the ghost.
                if (!hasIt || (_vitals != null && _vitals.IsDead) || (_weapon != null && _weapon.Drawn)
                    || Controls.Pressed(Act.Aim) || PilotingSomething())
                {
                    Select(null);
                }
            }
            // The ghost shows only with a selection, unlocked input, and either a lab aim or a
            // locked cursor. Otherwise it is hidden and any half-done hold is cancelled.
            if (!(Holding != null && !LocalPlayer.InputLocked && (_labAim.HasValue || Cursor.lockState == CursorLockMode.Locked)))
            {
                ShowGhost(false);
                _pressedAt = -1f;
                return;
            }

            // Aim can return true with a Problem set, which shows a red ghost at the spot. It
            // returns false only when there is no usable hit, which hides the ghost.
            bool aiming = Aim(out Vector3 position, out Quaternion rotation);
            Valid = aiming && Problem.Length == 0;
            _steady = Valid ? _steady + 1 : 0;
            ShowGhost(aiming);
            if (aiming)
            {
                _ghost.SetPositionAndRotation(position, rotation);
                Color colour = Valid ? Good : Bad;
                // For example, after 0.3 s of a 0.6 s hold the glow is 0.25 × 0.5 = 0.125, giving
                // an alpha of 0.445.
                float holdGlow = _pressedAt >= 0f ? 0.25f * Mathf.Clamp01((Time.time - _pressedAt) / HoldSeconds) : 0f;
                Tint(colour, GhostAlpha + holdGlow);
            }

            // The press is recorded after this frame's tint, so the glow starts on the following
            // frame.
            if (Controls.Pressed(Act.Fire)) _pressedAt = Time.time;
            if (_pressedAt < 0f) return;
            if (!Controls.Held(Act.Fire))
            {
                _pressedAt = -1f;                       // let go too soon: nothing placed
                return;
            }
            // For example, pressing at t = 10 gives 0.5 at t = 10.3 and 1 at t = 10.6, which
            // triggers TryPlace. Clearing _pressedAt then means the player must press again to
            // place another, even if TryPlace refused.
            HoldProgress = Mathf.Clamp01((Time.time - _pressedAt) / HoldSeconds);
            if (HoldProgress >= 1f)
            {
                TryPlace();
                _pressedAt = -1f;
            }
        }

        /// True while this player is piloting a ship.
        bool PilotingSomething()
        {
            // This scans every ship and matches its PilotId against this object's owner.
            foreach (ShipController ship in ShipController.All)
                if (ship.PilotId == OwnerId) return true;
            return false;
        }

        void TryPlace()
        {
            if (Holding == null || !Valid || _steady < SteadyFrames || Time.time < _nextPlace) return;
            // The cooldown starts only once every guard has passed, so a refused attempt doesn't
            // delay the next one.
            _nextPlace = Time.time + Cooldown;     // stops a held button spamming it
            // Slipways send only the yaw and the size flag, not _target. Campfires and mooring
            // posts have their own requests, and everything else goes through RequestPlace with
            // the item name.
            if (Holding == "slipway" || Holding == "large_slipway") _inventory.RequestPlaceSlipway(_yaw, Holding == "large_slipway");
            else if (Holding == "campfire") _inventory.RequestPlaceCampfire(_target);
            else if (Holding == "mooring_post") _inventory.RequestPlacePost(_target);
            else _inventory.RequestPlace(Holding, _target);
            Sound.Play2D("ui_click");
        }

        /// From the camera along its view, or towards the lab's aim point when one is set.
        Ray AimRay()
        {
            Camera cam = Camera.main;
            // Without a main camera, the eye is taken 1.6 m above this object and looks along its
            // forward.
            Vector3 eye = cam != null ? cam.transform.position : transform.position + Vector3.up * 1.6f;
            if (_labAim.HasValue) return new Ray(eye, (_labAim.Value - eye).normalized);
            return new Ray(eye, cam != null ? cam.transform.forward : transform.forward);
        }

        /// What's under the crosshair, and how well it fits.
        bool Aim(out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;
            // Problem is cleared first so that each branch only has to set it on failure.
            Problem = "";
            if (Items.IsSlipway(Holding)) return AimSlipway(Holding == "large_slipway", out position, out rotation);

            // Leaving out the Player layer keeps the ray from stopping on the player's own body.
            int mask = ~LayerMask.GetMask("Player");
            if (!Physics.Raycast(AimRay(), out RaycastHit hit, 14f, mask, QueryTriggerInteraction.Ignore)
                || Vector3.Distance(hit.point, transform.position) > 8f)
            {
                // The hint is chosen by item kind: ship parts need a deck, crate-like items and
                // the part crafter accept deck or ground, and the rest need ground.
                Problem = PlayerInventory.PartFor(Holding) != null
                    ? "Aim at a deck or floor of your ship, close by."
                    : Items.IsCrateLike(Holding) || Holding == "part_crafter"
                    ? "Aim at your ship's deck or the ground close by."
                    : "Aim at the ground close by.";
                return false;
            }
            _target = hit.point;
            position = hit.point;
            ShipController ship = hit.collider.GetComponentInParent<ShipController>();
            // This vector points from the spot back to the player and is used to turn the item to
            // face them.
            Vector3 toPlayer = transform.position - hit.point;              // where the room is, facing back at you

            string part = PlayerInventory.PartFor(Holding);
            if (part != null)     // a ship part: lined up to the deck, snapped to right angles
            {
                Vector3 shipUp = ship != null ? ship.transform.up : Vector3.up;
                Vector3 along = ship != null ? ship.transform.InverseTransformDirection(toPlayer) : toPlayer;
                // This snaps the ship-local direction to the player to the nearest quarter turn.
                // For example, along = (1, 0, 0.2) gives atan2 ≈ 78.7°, which divided by 90 is
                // about 0.87, rounds to 1 and snaps to 90°.
                float snapped = Mathf.RoundToInt(Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg / 90f) * 90f;
                rotation = (ship != null ? ship.transform.rotation : Quaternion.identity) * Quaternion.Euler(0f, snapped, 0f);
                // The first failing check sets Problem. The reviver scan runs only when all the
                // others pass, and it rejects spots within 1.4 m of that ship's reviver.
                if (ship == null) Problem = "The " + Items.Name(Holding) + " goes on a ship: aim at a deck or floor of your ship.";
                else if (!ship.IsCrew(OwnerId)) Problem = "That ship isn't your crew's.";
                else if (Vector3.Angle(hit.normal, shipUp) > 30f) Problem = "Set it on the flat of the deck.";
                else if (!PlayerInventory.Fits(hit.point, rotation, ShipParts.FootprintHalf(part))) Problem = "There's something in the way there.";
                else foreach (ShipReviver pod in ShipReviver.All)       // not on top of the ship's reviver
                        if (pod.Ship == ship && Vector3.Distance(pod.transform.position, hit.point) < 1.4f)
                            Problem = "There's a part in the way there.";
                return true;
            }

            // On a ship, crate-like items take their yaw from DeckYaw. Off a ship they fall
            // through to the ground rules below.
            if (Items.IsCrateLike(Holding) || Holding == "part_crafter")  // on a ship it lines up with the deck; on land it goes on to the ground checks
            {
                if (ship != null)
                {
                    rotation = ship.transform.rotation * Quaternion.Euler(0f, PlayerInventory.DeckYaw(ship, hit.point, transform.position), 0f);
                    if (!ship.IsCrew(OwnerId)) Problem = "That ship isn't your crew's.";
                    else if (Vector3.Angle(hit.normal, ship.transform.up) > 30f) Problem = "Set it on the flat of the deck.";
                    else if (!PlayerInventory.CrateFits(hit.point, rotation, Holding)) Problem = "There's something in the way there.";
                    return true;
                }
            }

            // on the ground
            toPlayer.y = 0f;
            // Flattening removes any tilt. When the player stands almost directly over the spot
            // (squared length 0.01 or less), the rotation falls back to identity.
            rotation = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity;
            // Ground items are refused on a ship or on a player's collider, but true is returned
            // so the red ghost still shows there.
            if (ship != null || hit.collider.GetComponentInParent<PlayerMover>() != null)
            {
                Problem = "It goes on island ground, not on a ship.";
                return true;
            }
            // This is the slope of the surface in degrees from flat. Mooring posts allow up to
            // 37°, and everything else allows 30°.
            float tilt = Vector3.Angle(hit.normal, Vector3.up);
            switch (Holding)
            {
                case "campfire":
                    if (tilt > 30f) { Problem = "Too steep for a campfire."; return true; }
                    // Each of these loops finishes the scan and only sets a message, so one
                    // neighbour within range, at 3 m for campfires or 12 m for posts, is enough to
                    // make the spot invalid.
                    foreach (Campfire fire in Campfire.All)
                        if (Vector3.Distance(fire.transform.position, hit.point) < 3f) Problem = "There's a campfire there already.";
                    break;
                case "mooring_post":
                    if (tilt > 37f) { Problem = "Too steep for a mooring post."; return true; }
                    foreach (MooringPost post in MooringPost.All)
                        if (Vector3.Distance(post.transform.position, hit.point) < 12f) Problem = "Too close to another mooring post.";
                    break;
                default:
                    if (tilt > 30f) { Problem = "Too steep for the " + Items.Name(Holding) + "."; return true; }
                    if (Items.IsCrateLike(Holding) || Holding == "part_crafter")     // on land, crates and the crafter need shelter
                    {
                        // ShelterProblem is told whether any field is nearby at all. The break
                        // then skips the overlap check, so the shelter message is not overwritten.
                        if (!ShipyardField.Shelters(hit.point, OwnerId))
                        {
                            Problem = PlayerInventory.ShelterProblem(Holding, ShipyardField.Around(hit.point) != null);
                            break;
                        }
                    }
                    // Any placed object within 2.5 m blocks the spot.
                    foreach (Placed placed in Placed.All)
                        if (Vector3.Distance(placed.transform.position, hit.point) < 2.5f) Problem = "Something's already there.";
                    break;
            }
            return true;
        }

        /// A slipway goes on the ground ahead of you, facing the way you look: every point of its
        /// footprint needs ground, clear of ships, players and other slipways, and not too uneven.
        bool AimSlipway(bool large, out Vector3 position, out Quaternion rotation)
        {
            Vector3 facing = AimRay().direction;
            facing.y = 0f;
            // When the player looks almost straight up or down, the horizontal facing is near zero
            // and the player's own yaw is used instead.
            _yaw = facing.sqrMagnitude > 0.001f ? Quaternion.LookRotation(facing).eulerAngles.y : transform.eulerAngles.y;
            rotation = Quaternion.Euler(0f, _yaw, 0f);

            // The slipway is centred 14 m ahead of the player, or 20 m for the large one.
            Vector3 centre = transform.position + rotation * Vector3.forward * (large ? 20f : 14f);
            float highest = float.MinValue;
            float lowest = float.MaxValue;
            (float[] across, float[] along, string size) = PlayerInventory.SlipwayFootprint(large);
            foreach (float x in across)
            {
                foreach (float z in along)
                {
                    Vector3 spot = centre + rotation * new Vector3(x, 0f, z);
                    // Each footprint sample casts down from 30 m above the player's height for 80
                    // m, against every layer, so ground is found from 30 m above to 50 m below the
                    // player.
                    if (!Physics.Raycast(new Vector3(spot.x, transform.position.y + 30f, spot.z), Vector3.down, out RaycastHit ground, 80f, -1, QueryTriggerInteraction.Ignore))
                    {
                        Problem = "There's no ground there for a slipway (it needs about " + size + ").";
                        // A sample with no ground sets Problem but the scan carries on, so the
                        // height range still covers the samples that did hit. Whichever sample
                        // fails last decides the message.
                        continue;
                    }
                    if (ground.collider.GetComponentInParent<ShipController>() != null
                        || ground.collider.GetComponentInParent<PlayerMover>() != null
                        || ground.collider.GetComponentInParent<ShipyardSlip>() != null)
                        Problem = "Something's in the way of the slipway.";
                    highest = Mathf.Max(highest, ground.point.y);
                    lowest = Mathf.Min(lowest, ground.point.y);
                }
            }
            // The ghost sits 0.15 m above the highest sample. If no sample found ground, it falls
            // back to the player's height.
            position = new Vector3(centre.x, highest > float.MinValue ? highest + 0.15f : transform.position.y, centre.z);
            // Once a sample has failed, the remaining checks are skipped. The ghost still shows if
            // at least one sample hit ground.
            if (Problem.Length > 0) return highest > float.MinValue;

            // For example, ground samples between 2 m and 10 m give 8 m of height difference,
            // which is over the 7 m limit.
            if (highest - lowest > 7f)
                Problem = string.Format("The ground's too uneven there for a slipway ({0:F0} m up and down; {1:F0} at most).", highest - lowest, 7f);
            // Spacing is measured centre to centre: 40 m between slipways, or 50 m when placing a
            // large one, and 12 m from any mooring post.
            float spacing = large ? 50f : 40f;
            foreach (ShipyardSlip slip in ShipyardSlip.All)
                if (Vector3.Distance(slip.transform.position, centre) < spacing)
                    Problem = string.Format("Too close to another slipway (they need {0:F0} m between them).", spacing);
            foreach (MooringPost post in MooringPost.All)
                if (Vector3.Distance(post.transform.position, centre) < 12f)
                    Problem = "Too close to a mooring post.";
            return true;
        }

        /// The ghost: one model, tinted green for a good spot, red for a bad one.
        void ShowGhost(bool show)
        {
            // The ghost is built on first show and rebuilt when the item changes. Hiding it only
            // deactivates the root.
            if (show && (_ghost == null || _ghostItem != Holding)) BuildGhost(Holding);
            if (_ghostRoot != null) _ghostRoot.SetActive(show);
        }

        void Tint(Color colour, float alpha)
        {
            if (_ghostInstance == null) return;
            // Only the colour properties the shader actually has are set: base colour with the
            // given alpha, and emission at 60% of the colour.
            if (_ghostInstance.HasProperty(Shader.PropertyToID("_BaseColor")))
                _ghostInstance.SetColor(Shader.PropertyToID("_BaseColor"), new Color(colour.r, colour.g, colour.b, alpha));
            if (_ghostInstance.HasProperty(Shader.PropertyToID("_EmissiveColor")))
                _ghostInstance.SetColor(Shader.PropertyToID("_EmissiveColor"), colour * 0.6f);
        }

        void BuildGhost(string item)
        {
            if (_ghostRoot != null) Destroy(_ghostRoot);
            // The material copy is made once and reused across rebuilds. Only the model is thrown
            // away.
            if (_ghostInstance == null)
            {
                _ghostInstance = _ghostMaterial != null
                    ? new Material(_ghostMaterial)
                    : new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            }
            _ghostRoot = new GameObject("Placing Ghost");
            _ghost = _ghostRoot.transform;
            _ghostItem = item;

            // Mats fills an array of the requested length with the one ghost material, one entry
            // per submesh.
            Material[] Mats(int count)
            {
                Material[] all = new Material[count];
                for (int i = 0; i < count; i++) all[i] = _ghostInstance;
                return all;
            }

            void Piece(Mesh mesh, int submeshes)
            {
                GameObject kid = new GameObject("Ghost Piece");
                kid.transform.SetParent(_ghost, false);
                kid.AddComponent<MeshFilter>().sharedMesh = mesh;
                kid.AddComponent<MeshRenderer>().sharedMaterials = Mats(submeshes);
            }

            switch (item)
            {
                case "part_crafter": StationLooks.Build(StationLooks.Kind.PartCrafter, _ghost, Mats(5)); break;
                case "storage_crate": StationLooks.Build(StationLooks.Kind.Crate, _ghost, Mats(5)); break;
                case "crew_chest": StationLooks.Build(StationLooks.Kind.OldChest, _ghost, Mats(5)); break;
                case "locker": StationLooks.Build(StationLooks.Kind.Locker, _ghost, Mats(5)); break;
                case "furnace": StationLooks.Build(StationLooks.Kind.Furnace, _ghost, Mats(5)); break;
                case "personal_reviver":
                case "bunk":
                case "ship_table":
                case "ship_stove":
                case "deck_lamp":
                    Material one = _ghostInstance;                      // furnishings, ghosted: one tint, every part
                    // Every material slot of the furnishing builders gets the same ghost material.
                    var look = new ShipParts.Materials { Wood = one, WoodDark = one, Metal = one, Core = one, Accent = one };
                    switch (item)
                    {
                        case "personal_reviver": ShipParts.BuildReviver(_ghostRoot, look); break;
                        case "bunk": ShipParts.BuildBunk(_ghostRoot, look); break;
                        case "ship_table": ShipParts.BuildTable(_ghostRoot, look); break;
                        case "ship_stove": ShipParts.BuildStove(_ghostRoot, look, 2.6f); break;
                        default: ShipParts.BuildLamp(_ghostRoot, look); break;
                    }
                    break;
                case "mooring_post": Piece(MooringPost.LookMesh(), 4); break;
                // A fixed seed gives the campfire pit the same shape on every build.
                case "campfire": Piece(Campfire.PitMesh(new Random(7)), 6); break;
                case "slipway": Piece(SlipwayFootprint(false), 1); break;
                case "large_slipway": Piece(SlipwayFootprint(true), 1); break;
            }
            // Colliders and lights are stripped so the ghost can't be hit or light the scene.
            // Every renderer is then re-assigned the ghost material regardless of what the builder
            // gave it, with shadows turned off.
            foreach (Collider col in _ghostRoot.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
            foreach (Light light in _ghostRoot.GetComponentsInChildren<Light>(true)) DestroyImmediate(light.gameObject);
            foreach (Renderer rend in _ghostRoot.GetComponentsInChildren<Renderer>(true))
            {
                rend.sharedMaterials = Mats(rend.sharedMaterials.Length);
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            // Every piece, the root included, goes on the Ignore Raycast layer.
            foreach (Transform piece in _ghostRoot.GetComponentsInChildren<Transform>(true))
                piece.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
        }

        /// The slipway's outline for its ghost: rails round the edge, two runners down the middle
        /// and a marker past the far end. Built once per size.
        static Mesh SlipwayFootprint(bool large)
        {
            // This is a reference check on the cached mesh, so the geometry is built only on the
            // first call for each size.
            Mesh cached = large ? _largeFootprint : _footprint;
            if (!ReferenceEquals(cached, null)) return cached;

            var build = new LowPolyMesh(1);
            (float[] across, float[] along, _) = PlayerInventory.SlipwayFootprint(large);
            // The outermost across value gives the half-width, and the first and last along values
            // give the ends. For example, with along running from -10 to 10, the middle is 0, the
            // side rails are 20 m long and the runners are 18 m.
            float halfWidth = across[across.Length - 1];
            float front = along[0];
            float back = along[along.Length - 1];
            float middle = (front + back) * 0.5f;
            PartMeshes.Box(build, new Vector3(-halfWidth, 0.125f, middle), new Vector3(0.3f, 0.25f, back - front), 0, null);
            PartMeshes.Box(build, new Vector3(halfWidth, 0.125f, middle), new Vector3(0.3f, 0.25f, back - front), 0, null);
            PartMeshes.Box(build, new Vector3(0f, 0.125f, front), new Vector3(halfWidth * 2f + 0.3f, 0.25f, 0.3f), 0, null);
            PartMeshes.Box(build, new Vector3(0f, 0.125f, back), new Vector3(halfWidth * 2f + 0.3f, 0.25f, 0.3f), 0, null);
            foreach (float x in new[] { -1.3f, 1.3f })
                PartMeshes.Box(build, new Vector3(x, 0.25f, middle), new Vector3(0.45f, 0.5f, back - front - 2f), 0, null);
            // A box turned 45° and placed 1.2 m past the back end marks that end.
            PartMeshes.Box(build, new Vector3(0f, 0.25f, back + 1.2f), new Vector3(0.6f, 0.5f, 1.6f), 0, Quaternion.Euler(0f, 45f, 0f));

            Mesh mesh = build.ToMesh(large ? "Large Slipway Footprint" : "Slipway Footprint");
            if (large) _largeFootprint = mesh;
            else _footprint = mesh;
            return mesh;
        }

        /// How long Place must be held before it takes.
        public const float HoldSeconds = 0.6f;
        /// Pause between placings.
        public const float Cooldown = 1f;
        /// 0..1 while Place is being held, -1 otherwise.
        public float HoldProgress { get; private set; } = -1f;
        /// <summary>
        /// The spot has to stay valid for five consecutive frames before TryPlace will place.
        /// </summary>
        const int SteadyFrames = 5;                 // frames the spot must stay valid
        /// <summary>
        /// A value of -1 means no press is in progress. Otherwise it holds the Time.time when Fire
        /// was pressed.
        /// </summary>
        float _pressedAt = -1f;
        static readonly Color Good = new Color(0.45f, 1f, 0.62f);
        static readonly Color Bad = new Color(1f, 0.32f, 0.26f);
    }
}
