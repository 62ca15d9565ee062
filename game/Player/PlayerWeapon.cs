/*
 * Runs a networked pistol for one player. The owning client reads input in Update, keeps its own
 * drawn flag and fire cooldown, draws its tracer at once and sends the shot direction with a tick
 * a little behind the last packet it received. The server repeats every check in ServerFire, takes
 * a round, casts against the world and the shipyard membrane, then asks lag compensation which
 * target stood on the ray at that earlier tick. The result returns to the shooter through
 * ConfirmHit, and other observers get the tracer through ShowShotToOthers. Reloads are requested
 * by RPC and finished by ServerTick once the reload time has passed.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Ship;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Player
{
    /// <summary>
    /// The pistol: drawing and holstering it, the magazine and its reload, and the shot.
    /// The shooter draws its own tracer at once; the server judges the hit-scan against
    /// where targets were when the shooter saw them, a few ticks back, and tells the
    /// shooter whether it landed.
    /// </summary>
    [RequireComponent(typeof(PlayerMover))]
    public sealed class PlayerWeapon : NetworkBehaviour, ICombatant
    {
        /// <summary>
        /// Damage per hit that lands.
        /// </summary>
        public const float Damage = 20f;
        /// <summary>
        /// Range caps both the owner's tracer ray and the server's hit-scan.
        /// </summary>
        public const float Range = 60f;
        /// <summary>
        /// FireInterval is the minimum gap between shots, kept separately by the client and the
        /// server.
        /// </summary>
        public const float FireInterval = 0.25f;
        /// <summary>
        /// Starting and maximum magazine count; a reload tops the magazine up to this, limited by
        /// the ammo held.
        /// </summary>
        public const byte MagazineSize = 8;
        /// <summary>
        /// Seconds from an accepted reload request until ServerTick moves ammo into the magazine.
        /// </summary>
        public const float ReloadSeconds = 1.6f;
        /// <summary>
        /// Limits in degrees of the random yaw and pitch added to each shot: the larger applies
        /// from the hip, the smaller down the sights.
        /// </summary>
        const float HipSpread = 1.2f;
        const float AimSpread = 0.25f;
        /// <summary>
        /// Length of the impulse vector sent with the damage, pointed along the shot direction.
        /// </summary>
        const float Knockback = 1.5f;
        /// <summary>
        /// The owner reports a tick this many ticks before its last received packet tick. With a
        /// last tick of 500 the shot is judged at 498, and a tick of 2 or less is sent unchanged.
        /// </summary>
        const uint InterpolationTicks = 2;

        /// <summary>
        /// Material for the short-lived tracer line; if it is unset, or the game runs in batch
        /// mode, only the shot sound plays.
        /// </summary>
        [SerializeField] Material _tracerMaterial;

        // Set by the server; every client reads them.
        public readonly SyncVar<byte> _magazine = new SyncVar<byte>(MagazineSize);
        /// <summary>
        /// The server's view of whether the pistol is out. RequestDraw sets it true only while the
        /// inventory holds a pistol, and ServerFire refuses shots while it is false.
        /// </summary>
        public readonly SyncVar<bool> _drawn = new SyncVar<bool>();
        /// <summary>
        /// True from an accepted RequestReload until ServerTick completes the reload; both the
        /// client and the server fire checks reject shots during it.
        /// </summary>
        public readonly SyncVar<bool> _reloading = new SyncVar<bool>();

        PlayerMover _mover;
        PlayerVitals _vitals;
        PlayerInventory _inventory;
        LagTarget _lagTarget;
        /// <summary>
        /// Layer mask of solid geometry, filled in Awake; world raycasts for shots and tracers stop
        /// at anything on it.
        /// </summary>
        int _solidMask;
        /// <summary>
        /// _nextShotServer is the server's fire cooldown; _reloadDoneAt is when ServerTick finishes
        /// the running reload.
        /// </summary>
        float _nextShotServer, _reloadDoneAt;

        /// <summary>
        /// The owner's own drawn state, set before the server answers so that input handling and
        /// the mover react at once.
        /// </summary>
        bool _drawnLocal;
        /// <summary>
        /// Owner-side cooldown. FireAt moves it forward only when a shot actually goes out, and
        /// Update relies on that to detect a shot.
        /// </summary>
        float _nextShotClient;
        /// <summary>
        /// Time until which OnGUI shows the feedback set by ConfirmHit.
        /// </summary>
        float _hitMarkerUntil;
        byte _hitKind; // 1 for a hit that did damage, 2 for a hit where no damage is allowed

        /// <summary>Whether this client has the pistol drawn.</summary>
        public bool Drawn => _drawnLocal;

        /// <summary>Testing only: keeps this rig aiming down the sights while the pistol is drawn.</summary>
        public bool LabAim { get; set; }

        /// <summary>A shot left this model, announced on every rig including the firing player's own.</summary>
        public event System.Action Fired;

        /// <summary>Whether the pistol is drawn, as the server has it.</summary>
        public bool WeaponOut => _drawn.Value;

        /// <summary>Rounds in the magazine.</summary>
        public byte Magazine => _magazine.Value;

        /// <summary>A reload in progress.</summary>
        public bool Reloading => _reloading.Value;

        public override void Awake()
        {
            // Sounds play only from the client-side change callback, and only when the value
            // really changed.
            _drawn.OnChange += (was, now, asServer) =>
            {
                if (!asServer && was != now) Sound.Play(now ? "pistol_draw" : "pistol_holster", transform.position + Vector3.up, 0.7f, 1f);
            };
            _reloading.OnChange += (was, now, asServer) =>
            {
                // Plays on the change into reloading, not when the reload ends.
                if (!asServer && now && !was) Sound.Play("pistol_reload", transform.position + Vector3.up, 0.8f);
            };
            // The mover is guaranteed by RequireComponent; the other three are fetched without
            // that guarantee, and several uses check _vitals and _inventory for null.
            _mover = GetComponent<PlayerMover>();
            _vitals = GetComponent<PlayerVitals>();
            _inventory = GetComponent<PlayerInventory>();
            _lagTarget = GetComponent<LagTarget>();
            // The inverted mask keeps every other layer solid.
            _solidMask = ~((1 << 8) | (1 << 9)); // layers 8 and 9 do not stop a shot
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // ServerTick runs on every network tick, on the server only, to finish reloads.
            // OnStopServer removes the handler again, checking first that TimeManager still
            // exists.
            TimeManager.OnTick += ServerTick;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
        }

        void Update()
        {
            if (!IsOwner) return;
            var keys = Keyboard.current;
            var mouse = Mouse.current;
            // While input is locked, the player is dead, piloting or gunning a ship, or there is
            // no keyboard or mouse, aiming is switched off and nothing else is read; the drawn
            // state is left as it is.
            if (LocalPlayer.InputLocked || (_vitals != null && _vitals.IsDead) || IsPiloting() || keys == null || mouse == null)
            {
                _mover.AimingDownSights = false;
                return;
            }

            bool kitted = HasPistol;
            if (Controls.Pressed(Act.Pistol) || Controls.Pressed(Act.PistolSlot))
            {
                // Drawing needs a pistol in the inventory, but holstering is allowed without one.
                if (kitted || _drawnLocal) SetDrawn(!_drawnLocal);
            }
            // A pistol that leaves the inventory while drawn is holstered on the next frame.
            if (_drawnLocal && !kitted) SetDrawn(false);
            if (Controls.Pressed(Act.Lantern) && _drawnLocal) SetDrawn(false); // lantern takes the hand
            if (!_drawnLocal) return;

            // Aiming and firing count only while the cursor is locked to the game view, but LabAim
            // forces aiming anyway and reload works regardless.
            bool free = Cursor.lockState == CursorLockMode.Locked;
            _mover.AimingDownSights = LabAim || (free && Controls.Held(Act.Aim));
            if (Controls.Pressed(Act.Reload)) RequestReload();
            if (free && Controls.Pressed(Act.Fire))
            {
                Vector3 point = CrosshairPoint();
                // FireAt can refuse without telling; comparing the cooldown before and after shows
                // whether a shot went out, and only then is Fired raised on the owner's rig.
                float before = _nextShotClient;
                FireAt(point);
                if (_nextShotClient != before) Fired?.Invoke();
            }
        }
        /// <summary>Whether the inventory holds a pistol.</summary>
        public bool HasPistol => _inventory != null && _inventory.Count("pistol") > 0;

        /// <summary>
        /// True if this player's owner id is the pilot of any ship, or if ShipGuns reports that
        /// owner at a gun.
        /// </summary>
        bool IsPiloting()
        {
            foreach (var hull in ShipController.All)
                if (hull.PilotId == OwnerId) return true;
            return ShipGuns.Gunning(OwnerId, out _) != null;
        }

        /// <summary>
        /// Updates local state and the mover at once, then asks the server, which may still refuse
        /// a draw if it finds no pistol.
        /// </summary>
        public void SetDrawn(bool drawn)
        {
            _drawnLocal = drawn;
            _mover.WeaponDrawn = drawn;
            if (!drawn) _mover.AimingDownSights = false;
            RequestDraw(drawn);
        }

        /// <summary>Whatever the crosshair is over: a player, an animal, low ground.</summary>
        Vector3 CrosshairPoint()
        {
            var cam = Camera.main;
            // Without a main camera, aims straight ahead from the aim origin at full range.
            if (cam == null) return _mover.AimOrigin + transform.forward * Range;
            var ray = new Ray(cam.transform.position, cam.transform.forward);
            // Layer 8 is added for the crosshair only, so the aim point can land on another player
            // even though the world raycasts in FireAt and ServerFire leave that layer out.
            int mask = _solidMask | (1 << 8); // other players count
            // The cast reaches 10 m past Range; with no hit the aim point is the far end of the
            // ray.
            var hits = Physics.RaycastAll(ray, Range + 10f, mask, QueryTriggerInteraction.Ignore);
            Vector3 point = ray.GetPoint(Range + 10f);
            float nearest = float.MaxValue;
            foreach (var hit in hits)
            {
                // RaycastAll returns hits in no set order, so the nearest is picked by hand,
                // skipping colliders under this player's own transform.
                if (hit.distance >= nearest || hit.collider.transform.IsChildOf(transform)) continue;
                nearest = hit.distance;
                point = hit.point;
            }
            return point;
        }

        public void FireAt(Vector3 point)
        {
            // The magazine and reload checks read synced values that trail the server slightly;
            // the server repeats all of these checks.
            if (!_drawnLocal || Time.time < _nextShotClient || _magazine.Value == 0 || _reloading.Value) return;
            _nextShotClient = Time.time + FireInterval;

            Vector3 origin = _mover.AimOrigin;
            Vector3 direction = (point - origin).normalized;
            // Circular spread around where the eye aims, tighter down the sights.
            float spread = _mover.AimingDownSights ? AimSpread : HipSpread;
            // Yaw about world up and pitch about the axis across the aim each take a random angle
            // of up to spread either way, so a shot strays at most 0.25 degrees each way down the
            // sights and 1.2 from the hip.
            Quaternion tilt = Quaternion.AngleAxis(Random.Range(-spread, spread), Vector3.up);
            float roll = Random.Range(-spread, spread);
            Vector3 across = Vector3.Cross(direction, Vector3.up);
            direction = (tilt * Quaternion.AngleAxis(roll, across.normalized) * direction);
            // For the tracer only.
            float distance = Physics.Raycast(origin, direction, out var bodyHit, Range, _solidMask, QueryTriggerInteraction.Ignore)
                ? bodyHit.distance : Range;
            // A shipyard membrane crossed before the first solid hit shortens the tracer to the
            // crossing point.
            if (ShipyardField.Crossing(origin, direction, distance, out float membrane, out var membraneHit)) distance = membrane;
            Vector3 end = origin + direction * distance;
            ShowTracer(Muzzle(), end);
            // Only the spread direction and the tick are sent; the server takes the origin from
            // its own copy of the mover.
            uint sent = TimeManager.LastPacketTick.Value();
            ServerFire(direction, sent > InterpolationTicks ? sent - InterpolationTicks : sent);
        }

        Vector3 Muzzle()
        {
            // With no muzzle position from the mover, uses a point 0.3 m right of and 0.25 m below
            // the aim origin.
            return _mover.MuzzlePosition ?? (_mover.AimOrigin + transform.right * 0.3f - Vector3.up * 0.25f);
        }

        [ServerRpc]
        void RequestDraw(bool drawn) => _drawn.Value = drawn && HasPistol;

        public void Reload() => RequestReload();

        [ServerRpc]
        void RequestReload()
        {
            // Starts a reload only if none is running, the magazine is below capacity and some
            // pistol ammo is held; any other request is dropped without reply.
            if (_reloading.Value || _magazine.Value >= MagazineSize || _inventory == null) return;
            if (_inventory.Count("pistol_ammo") == 0) return;
            _reloading.Value = true;
            _reloadDoneAt = Time.time + ReloadSeconds;
        }

        void ServerTick()
        {
            // Once the reload time passes, moves as many rounds as fit and are held. With 3 in the
            // magazine and 10 held, 5 are taken to reach 8; with only 2 held, the magazine reaches
            // 5. The reload ends even if Take fails.
            if (!_reloading.Value || Time.time < _reloadDoneAt) return;
            int need = Mathf.Min(MagazineSize - _magazine.Value, _inventory.Count("pistol_ammo"));
            if (need > 0 && _inventory.Take("pistol_ammo", need))
                _magazine.Value = (byte)(_magazine.Value + need);
            _reloading.Value = false;
        }


        [ServerRpc]
        void ServerFire(Vector3 direction, uint seenTick)
        {
            // Server authority for a shot: the client's checks are repeated here before the
            // magazine is decremented.
            if ((_vitals != null && _vitals.IsDead) || !_drawn.Value || _reloading.Value || _magazine.Value == 0) return;
            // A shot may come up to 0.05 s before the server cooldown ends, so a small difference
            // between client and server timing does not drop shots fired right at the interval.
            if (Time.time < _nextShotServer - 0.05f) return;
            if (direction.sqrMagnitude < 0.5f) return;
            _nextShotServer = Time.time + FireInterval;
            _magazine.Value--;
            SpawnProtection.Act(OwnerId);

            direction.Normalize();
            Vector3 origin = _mover.AimOrigin;
            var shotRay = new Ray(origin, direction);
            float limit = Range;
            // limit is the distance to the first solid surface, or Range; a membrane crossing
            // shortens it further and ripples at that point.
            if (Physics.Raycast(shotRay, out var worldHit, Range, _solidMask, QueryTriggerInteraction.Ignore)) limit = worldHit.distance;
            if (ShipyardField.Crossing(origin, direction, limit, out float membrane, out var membraneHit))
            {
                limit = membrane;
                membraneHit.ServerRipple(origin + direction * membrane);
            }
            uint now = TimeManager.Tick;
            // The client's tick passes through ClampTick together with the current tick before it
            // is used to rewind targets.
            uint judge = LagCompensation.ClampTick(seenTick, now);
            var end = origin + direction * limit;
            // Finds the target on the ray within limit as it stood at the judged tick, passing
            // this player's own LagTarget along.
            if (LagCompensation.Raycast(shotRay, limit, judge, _lagTarget, out var atJudge, out var hitDistance))
            {
                end = origin + direction * hitDistance;
                // Would the same target have been hit where it stands now, without the rewind?
                bool hitWithoutRewind = LagCompensation.Raycast(shotRay, limit, now, _lagTarget, out var atNow, out _) && atNow == atJudge;
                // Damage is applied only when the target has a Damageable. A false result from
                // ApplyDamage is reported to the shooter as a hit without damage, kind 2.
                bool scored = atJudge.Damageable != null && atJudge.Damageable.ApplyDamage(new DamageInfo
                {
                    Amount = Damage,
                    Impulse = direction * Knockback,
                    Point = end,
                    AttackerId = OwnerId,
                    AttackerPosition = transform.position
                });
                Debug.Log($"[Prinodex] Player {OwnerId} shot {atJudge.Damageable?.DamageName ?? atJudge.name} at {hitDistance:F1} m, "
                    + $"judged {now - judge} ticks back{(hitWithoutRewind ? "" : " (would have missed without rewind)")}"
                    + (scored ? "" : ", no damage (safe zone)") + ".");
                // The shooter learns whether it landed and whether it did damage.
                ConfirmHit(Owner, scored ? (byte)1 : (byte)2);
            }
            else if (LaunchArgs.Current.CombatTest || LaunchArgs.Current.CreatureTest)
            {
                // Misses are logged only when the game is launched for the combat or creature
                // test.
                Debug.Log(limit < Range
                    ? $"[Prinodex] Player {OwnerId} missed: blocked by {worldHit.collider.name} at {limit:F1} m."
                    : $"[Prinodex] Player {OwnerId} missed in the open.");
            }
            // Every accepted shot, hit or miss, sends its tracer to the other observers, ending at
            // the target hit or at limit.
            ShowShotToOthers(Muzzle(), end);
        }

        /// <summary>Everyone else gets the report; the shooter's own tracer is already drawn.</summary>
        [ObserversRpc(ExcludeOwner = true)]
        void ShowShotToOthers(Vector3 from, Vector3 to)
        {
            ShowTracer(from, to);
            // Raises Fired on remote rigs; the owner already raised it in Update.
            Fired?.Invoke();
        }

        // The server tells the shooter that a shot hit, and whether it did damage.
        [TargetRpc]
        void ConfirmHit(NetworkConnection target, byte kind)
        {
            // Kind 1 shows the hit crosshair and kind 2 the safe-skies message, each for 0.25 s.
            _hitKind = kind;
            _hitMarkerUntil = Time.time + 0.25f;
        }

        void ShowTracer(Vector3 from, Vector3 to)
        {
            // The shot sound plays even when no line is drawn.
            Sound.Play("pistol_shot", from, 1f, 1f);
            if (Application.isBatchMode || _tracerMaterial == null) return;
            var line = new GameObject("Tracer").AddComponent<LineRenderer>();
            line.sharedMaterial = _tracerMaterial;
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.widthMultiplier = 0.035f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Each shot makes its own GameObject, destroyed after 0.07 s.
            Destroy(line.gameObject, 0.07f);
        }

        void OnGUI()
        {
            if (!IsOwner || !_drawnLocal || ScreenshotMode.HideOverlays || LocalPlayer.InputLocked) return;
            var centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Crosshair.Draw(Time.time < _hitMarkerUntil && _hitKind == 1 ? Crosshair.Look.Hit : Crosshair.Look.Open);
            if (Time.time < _hitMarkerUntil && _hitKind == 2)
            {
                GUI.Label(new Rect(centre.x - 120, centre.y + 20, 260, 22), "No harm to players in safe skies.");
            }
            // The reload prompt shows only when the magazine is empty and no reload is running.
            if (_magazine.Value == 0 && !_reloading.Value)
                GUI.Label(new Rect(centre.x - 70, centre.y + 26, 200, 22), $"Empty: {Controls.Name(Act.Reload)} to reload");
        }

    }
}
