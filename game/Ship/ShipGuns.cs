using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Seated riders manning the ship's armament.
    ///
    /// Everything is server-owned: the gunner set, the aims, the
    /// reloads, the shots in flight and their landings. Clients send
    /// POINT + TRIGGER to the gun and draw their own shot at once; the
    /// server flies every shot and reports where it landed.
    /// </summary>
    public sealed class ShipGuns : NetworkBehaviour
    {
        /// <summary>
        /// A gun piece's kind: the numbers that set cannons and swivel
        /// guns apart — one shared shape, two meanings.
        /// </summary>
        public sealed class Spec
        {
            public string Name;
            public string Ammo;             // item id; one is consumed per shot
            public string Node;
            public float Arc;               // +/- off the mount's forward each way
            public float PitchMin;          // degrees from level (cannon depression)
            public float PitchMax;
            public float RestPitch;         // elevation at rest
            public float MuzzleSpeed;       // m/s leaving the barrel
            public float Reload;            // seconds between shots, steady hand
            public float Life;              // seconds a shot lives before it gives up
            public float Radius;            // the shot's own body, for capsule hits
            public float HullDamage;        // a hull BLOCK's budget (ShipHealth)
            public float HullFull;          // metres: full hull damage inside this
            public float HullReach;         // metres: none beyond this (linear between)
            public float PartDamage;        // at a BLOCK PART's budget (ShipParts)
            public float Direct;            // target damage on a direct hit
            public float Splash;            // full damage at the centre of a splash
            public float SplashReach;       // 0 = no splash; else metres to nothing
            public float Knockback;         // impulse along the shot, onto a target
        }

        /// <summary>Where a shot ended up.</summary>
        public enum Landing : byte
        {
            Air = 0,
            Ground = 1,
            Ship = 2,
            /// <summary>
            /// The shot met a ship hull but did no harm, either to a crewmate's ship or under the
            /// zone rules.
            /// </summary>
            ShipSafe = 3,
            Body = 4,
            Shield = 5,
        }

        private sealed class Shot
        {
            public ushort Id;
            public int Gun;
            public int Gunner;
            public Spec Spec;
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 GunnerPosition;
            public LagTarget GunnerTarget;
            public float Age;
        }

        private struct Pieces
        {
            public Transform Turn;
            public Transform Barrel;
            public Transform Muzzle;
            public Transform Seat;
        }

        public const string TurnName = "Gun Turn";
        public const string BarrelName = "Gun Barrel";
        public const string MuzzleName = "Muzzle";
        public const string SeatName = "Gun Seat";

        /// <summary>
        /// Shots use this constant in Flight and Step, not Physics.gravity, so prediction and
        /// server flight share one value.
        /// </summary>
        public const float Gravity = 9.81f;
        public const float SeatReach = 1.8f;
        public const float GunneryReload = 0.75f;

        /// <summary>
        /// Instances join in Awake and leave in OnDestroy. Gunning, ServerTake and ServerLeaveAll
        /// search every ship through this list.
        /// </summary>
        public static readonly List<ShipGuns> All = new List<ShipGuns>();

        public static readonly Spec Swivel = new Spec
        {
            Name = "swivel gun", Ammo = "swivel_shot", Node = "weapons.ship_swivel_gun",
            Arc = 180f, PitchMin = -25f, PitchMax = 45f, RestPitch = 3.4f,
            MuzzleSpeed = 85f, Reload = 2.5f, Life = 3f, Radius = 0.07f,
            HullDamage = 22f, HullFull = 1.2f, HullReach = 2.5f, PartDamage = 22f,
            Direct = 30f, Splash = 0f, SplashReach = 0f, Knockback = 3f,
        };
        public static readonly Spec Cannon = new Spec
        {
            Name = "cannon", Ammo = "cannonball", Node = "weapons.ship_cannon",
            Arc = 35f, PitchMin = -12f, PitchMax = 20f, RestPitch = 6.3f,
            MuzzleSpeed = 70f, Reload = 7f, Life = 6f, Radius = 0.12f,
            HullDamage = 65f, HullFull = 2f, HullReach = 4.5f, PartDamage = 65f,
            Direct = 60f, Splash = 25f, SplashReach = 3f, Knockback = 8f,
        };

        public static Spec Of(string type)
        {
            return type switch
            {
                "cannon" => Cannon,
                "swivel" => Swivel,
                _ => null,
            };
        }

        public static bool IsGun(string type)
        {
            return Of(type) != null;
        }

        /// <summary>
        /// Aim limits: the yaw within Arc either way (a full circle at
        /// 180) and the piece's own elevation band.
        /// </summary>
        public static Vector2 ClampAim(Spec spec, Vector2 aim)
        {
            // DeltaAngle wraps yaw into (-180, 180], so 270 becomes -90. An Arc of 180 leaves yaw
            // unclamped.
            float yaw = Mathf.DeltaAngle(0f, aim.x);
            if (spec.Arc < 180f) yaw = Mathf.Clamp(yaw, -spec.Arc, spec.Arc);
            return new Vector2(yaw, Mathf.Clamp(aim.y, spec.PitchMin, spec.PitchMax));
        }

        /// <summary>
        /// Where a shot is, after <paramref name="t"/> seconds of
        /// GRAVITY ALONE — exactly what the fall ticks apply.
        /// </summary>
        public static Vector3 Flight(Vector3 from, Vector3 velocity, float t)
        {
            // For example, a level cannon shot at 70 m/s is 70 m out and 4.905 m lower after 1 s.
            return from + velocity * t + Vector3.down * (0.5f * Gravity * t * t);
        }

        /// <summary>
        /// Damage share to a hull BLOCK at a distance from the shot:
        /// full inside HullFull, none beyond HullReach, linear between.
        /// </summary>
        public static float HullShare(Spec spec, float distance)
        {
            if (distance <= spec.HullFull) return 1f;
            if (distance >= spec.HullReach) return 0f;
            // With HullFull 2 and HullReach 4.5 (cannon), 3.25 m gives 1 - 1.25 / 2.5 = 0.5. If
            // HullReach ≤ HullFull, one of the returns above always fires, so this never divides
            // by zero.
            return 1f - (distance - spec.HullFull) / (spec.HullReach - spec.HullFull);
        }

        /// <summary>
        /// The splash around a shell: <c>Splash</c> at the point, none
        /// at <c>SplashReach</c>.
        /// </summary>
        public static float SplashShare(Spec spec, float distance)
        {
            // The guard keeps a zero SplashReach, as on the swivel, from dividing by zero.
            return spec.SplashReach <= 0f ? 0f : Mathf.Clamp01(1f - distance / spec.SplashReach);
        }

        /// <summary>
        /// The reload a piece gets: its plain reload, or the shorter one
        /// gunnery brings. One place, so the server's clock and every
        /// rider's LOCAL clock agree on when the gun is back.
        /// </summary>
        public static float ReloadSeconds(Spec spec, bool gunnery)
        {
            // For example, a swivel reloads in 2.5 s plain and 2.5 × 0.75 = 1.875 s with gunnery.
            return spec.Reload * (gunnery ? GunneryReload : 1f);
        }

        /// <summary>
        /// Parallel lists with one entry per blueprint part, gun or not, indexed as the blueprint's
        /// Parts.
        /// </summary>
        public readonly SyncList<int> _gunners = new SyncList<int>(); // -1 empty
        public readonly SyncList<Vector2> _aims = new SyncList<Vector2>(); // (yaw, pitch)
        public readonly SyncList<uint> _ready = new SyncList<uint>();   // server tick a gun may fire

        private ShipBuilder _builder;
        private ShipController _ship;
        private ShipHealth _health;
        private Pieces[] _pieces;
        private GameObject[] _piecesFor;
        private Vector2[] _shown;
        private Vector2 _localAim;
        private int _localGun = -1;
        private ushort _nextShot;
        private float _nextLocalShot;
        private float _nextAimSend;
        private Vector2 _sentAim;
        private readonly List<Shot> _shots = new List<Shot>();
        public ShipController Ship => _ship;
        public int Count => _gunners.Count;

        public int GunnerOf(int index)
        {
            return index < 0 || index >= _gunners.Count ? -1 : _gunners[index];
        }

        public Vector2 AimOf(int index)
        {
            return index < 0 || index >= _aims.Count ? Vector2.zero : _aims[index];
        }

        /// <summary>What the piece IS now: a cannon's numbers or a swivel's.</summary>
        public Spec SpecOf(int index)
        {
            ShipBlueprint b = _builder != null ? _builder.Blueprint : null;
            return b == null || index < 0 || index >= b.Parts.Count ? null : Of(b.Parts[index].Type);
        }

        /// <summary>The piece's part has no health left.</summary>
        public bool Broken(int index)
        {
            return _health != null && index >= 0 && index < _health.Parts.Count && _health.Parts[index] <= 0f;
        }

        public float ReloadLeft(int index)
        {
            if (index < 0 || index >= _ready.Count || TimeManager == null) return 0f;
            uint now = TimeManager.Tick;
            // _ready is checked to be ahead of now before subtracting, so the unsigned difference
            // cannot wrap.
            return _ready[index] <= now ? 0f : (float)((_ready[index] - now) * TimeManager.TickDelta);
        }

        /// <summary>Is <paramref name="clientId"/> at a gun on ANY ship, and which?</summary>
        public static ShipGuns Gunning(int clientId, out int index)
        {
            index = -1;
            if (clientId < 0) return null;
            foreach (ShipGuns ship in All)
                for (int i = 0; i < ship._gunners.Count; i++)
                    if (ship._gunners[i] == clientId) { index = i; return ship; }
            return null;
        }

        public override void Awake()
        {
            _builder = GetComponent<ShipBuilder>();
            _ship = GetComponent<ShipController>();
            _health = GetComponent<ShipHealth>();
            // A rebuild drops the cached transforms and shown aims. On the server ResetGuns also
            // empties every seat.
            _builder.Rebuilt += () => { _piecesFor = null; _shown = null; if (IsServerInitialized) ResetGuns(); };
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            ResetGuns();
            TimeManager.OnTick += ServerTick;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
            // Shots still in flight are dropped without a Landed call.
            _shots.Clear();
        }

        /// <summary>
        /// A new blueprint (the builder's Rebuilt hook): one slot per
        /// part, in the blueprint's own order.
        /// </summary>
        private void ResetGuns()
        {
            _gunners.Clear();
            _aims.Clear();
            _ready.Clear();
            ShipBlueprint blue = _builder.Blueprint;
            if (blue == null) return;
            foreach (PartPlacement part in blue.Parts)
            {
                _gunners.Add(-1);
                // Gun parts rest at their RestPitch; other parts hold 0.
                _aims.Add(new Vector2(0f, Of(part.Type)?.RestPitch ?? 0f));
                _ready.Add(0);
            }
        }

        private Pieces PiecesOf(int index)
        {
            GameObject[] parts = _builder.Parts;
            // The cache is keyed to the builder's Parts array by reference, so a new array
            // rebuilds it.
            if (_pieces == null || _piecesFor != parts)
            {
                _piecesFor = parts;
                _pieces = new Pieces[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] == null) continue;
                    Transform part = parts[i].transform;
                    Transform turn = part.Find(TurnName);
                    Transform barrel = turn != null ? turn.Find(BarrelName) : null;
                    _pieces[i] = new Pieces
                    {
                        Turn = turn,
                        Barrel = barrel,
                        Muzzle = barrel != null ? barrel.Find(MuzzleName) : null,
                        Seat = part.Find(SeatName),
                    };
                }
            }
            // An index out of range gives default Pieces, whose transforms are all null.
            return index < 0 || index >= _pieces.Length ? default : _pieces[index];
        }

        public Transform SeatOf(int index) { return PiecesOf(index).Seat; }
        public Transform TurnOf(int index) { return PiecesOf(index).Turn; }
        public Transform MuzzleOf(int index) { return PiecesOf(index).Muzzle; }

        /// <summary>
        /// The turn (x) and barrel (y) pieces held at an aim: the turn
        /// yaws about its local up axis, the barrel raises by the pitch —
        /// so the muzzle's forward IS the aim: fire from it.
        /// </summary>
        public void Pose(int index, Vector2 aim)
        {
            Pieces p = PiecesOf(index);
            if (p.Turn != null) p.Turn.localRotation = Quaternion.Euler(0f, aim.x, 0f);
            // The pitch is negated because a positive Euler x turns a transform's forward downward
            // in Unity.
            if (p.Barrel != null) p.Barrel.localRotation = Quaternion.Euler(-aim.y, 0f, 0f);
        }

        // ---- client: aim + posing ----

        /// <summary>The seat node nearest a point, for the use prompt, within SeatReach.</summary>
        public int NearestSeat(Vector3 point, out float distance)
        {
            distance = float.MaxValue;
            int best = -1;
            for (int i = 0; i < _gunners.Count; i++)
            {
                Transform seat = SpecOf(i) != null ? SeatOf(i) : null;
                if (seat == null) continue;
                float d = Vector3.Distance(point, seat.position);
                if (d <= SeatReach && d < distance) { distance = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The aim the LOCAL gunner chose — posed before the server's
        /// echo comes back, so the piece never fights its own server.
        /// ClearLocalAim clears it; every other gun poses from synced
        /// aims alone.
        /// </summary>
        public void SetLocalAim(int index, Vector2 aim)
        {
            _localGun = index;
            _localAim = aim;
        }

        public void ClearLocalAim()
        {
            _localGun = -1;
        }

        /// <summary>
        /// Clients ease every piece toward its synced aim; the local
        /// gunner's own piece shows the local aim at once.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsClientInitialized || _builder.Parts.Length == 0) return;
            // A count that no longer matches, after a rebuild or a fresh join, reseeds every shown
            // aim.
            if (_shown == null || _shown.Length != _aims.Count)
            {
                // A fresh entry (entering view, a rebuild) starts ON aim:
                // a late entrant must not see it SLEW.
                _shown = new Vector2[_aims.Count];
                for (int i = 0; i < _shown.Length; i++) _shown[i] = _aims[i];
            }
            // Easing that does not depend on frame rate. At 60 fps the blend is about 0.154 per
            // frame, and in 0.1 s about 63% of the gap closes whatever the frame rate.
            float blend = 1f - Mathf.Exp(-10f * Time.deltaTime);
            for (int i = 0; i < _shown.Length; i++)
            {
                if (SpecOf(i) == null) continue;
                // Without a local connection the gunner is compared to -2. That never matches an
                // empty seat's -1.
                if (i == _localGun && GunnerOf(i) == (LocalConnection != null ? LocalConnection.ClientId : -2))
                    _shown[i] = _localAim;
                else
                    _shown[i] = new Vector2(Mathf.LerpAngle(_shown[i].x, _aims[i].x, blend), Mathf.Lerp(_shown[i].y, _aims[i].y, blend));
                Pose(i, _shown[i]);
            }
        }

        // ---- server requests: sit, stand, point, fire ----

        /// <summary>
        /// Sit at a free gun near its seat (crew only), or stand up from
        /// the one already held.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestGun(int index, NetworkConnection caller = null)
        {
            if (caller == null || index < 0 || index >= _gunners.Count) return;
            // A request on the gun already held stands the rider up, with no crew or distance
            // check.
            if (_gunners[index] == caller.ClientId)
            {
                _gunners[index] = -1;
                return;
            }
            Transform seat = SeatOf(index);
            NetworkObject player = caller.FirstObject;
            if (_gunners[index] >= 0 || SpecOf(index) == null || seat == null || player == null
                || !_ship.IsCrew(caller.ClientId)
                || Vector3.Distance(player.transform.position, seat.position) > SeatReach + 1f)
                return;
            ServerTake(index, caller.ClientId);
        }

        /// <summary>
        /// A rider takes a seat: one post per rider, so any gun held
        /// anywhere is freed first, and so is the helm.
        /// </summary>
        public void ServerTake(int index, int clientId)
        {
            if (!IsServerStarted || index < 0 || index >= _gunners.Count) return;
            // One post per rider: every gun they hold on any ship is freed, and any helm they fly
            // is released.
            foreach (ShipGuns other in All)
                for (int i = 0; i < other._gunners.Count; i++)
                    if (other._gunners[i] == clientId) other._gunners[i] = -1;
            foreach (ShipController ship in ShipController.All)
                if (ship.PilotId == clientId) ship.LabTakeHelm(-1);
            _gunners[index] = clientId;
            Debug.Log($"[Prinodex] Player {clientId} took the {SpecOf(index)?.Name} (part {index}) on '{_builder.Blueprint?.Name}'.");
        }

        /// <summary>A rider climbed out or logged off: free whatever post they held, anywhere.</summary>
        public static void ServerLeaveAll(int clientId)
        {
            foreach (ShipGuns ship in All)
                for (int i = 0; i < ship._gunners.Count; i++)
                    if (ship._gunners[i] == clientId && ship.IsServerStarted) ship._gunners[i] = -1;
        }

        /// <summary>The gunner's new aim, clamped to the piece's limits.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestAim(int index, Vector2 aim, NetworkConnection caller = null)
        {
            if (caller == null || SpecOf(index) == null) return;
            if (GunnerOf(index) != caller.ClientId) return; // not your gun
            // The aim is clamped on the server; the client's value is never stored raw.
            _aims[index] = ClampAim(SpecOf(index), aim);
        }

        // Counters for the proofs' books.
        public int ShotsFired { get; private set; }
        public int ShotsInFlight => _shots.Count;
        public string LastRefusal { get; private set; } = "";
        public string LastLanding { get; private set; } = "";
        public Vector3 LastLandingPoint { get; private set; }
        public Vector3 LastShotVelocity { get; private set; }
        /// <summary>Client-side: the LAST refusal this client heard, whoever's gun it refused.</summary>
        public static string LastSaid { get; private set; }
        public static float LastSaidAt { get; private set; }

        /// <param name="clientShot">The id of the shot the rider's ClientFire already drew locally, so a refusal can drop it.</param>
        [ServerRpc(RequireOwnership = false)]
        public void RequestFire(int index, Vector2 aim, ushort clientShot, NetworkConnection caller = null)
        {
            if (caller == null) return;
            string refusal = ServerFire(index, aim, caller.ClientId, caller.FirstObject, clientShot);
            if (refusal != null) Refused(caller, clientShot, refusal);
        }

        /// <summary>
        /// The server's fire decision. Returns null on a shot taken, else
        /// the LINE the gunner is told.
        /// </summary>
        public string ServerFire(int index, Vector2 aim, int gunner, NetworkObject player, ushort clientShot = 0)
        {
            Spec spec = SpecOf(index);
            // AMMUNITION decides last: one is taken from the gunner's
            // own inventory per shot.
            string refusal = spec == null ? "not a gun"
                : GunnerOf(index) != gunner || player == null ? "not your gun"
                : Broken(index) ? "the gun is broken"
                : TimeManager.Tick + 2u < _ready[index] ? "still loading"
                : MuzzleOf(index) == null ? "no muzzle"
                : null;
            IInventory inventory = player != null ? player.GetComponent<IInventory>() : null;
            if (refusal == null && (inventory == null || !inventory.Take(spec.Ammo, 1)))
                refusal = "no " + Items.Name(spec.Ammo);
            LastRefusal = refusal ?? "";
            if (refusal != null) return refusal;
            // Gunnery comes from the firing player's knowledge; lab shots never get it.
            bool gunnery = player != null && player.GetComponent<IKnowledge>() is IKnowledge know && know.Owns("weapons.gunnery");
            Prinodex.Combat.SpawnProtection.Act(gunner);
            Launch(index, aim, gunner, player, clientShot, gunnery);
            return null;
        }

        /// <summary>Proof-only: fire right now, no gunner/reload/ammo rules.</summary>
        public void LabFire(int index, Vector2 aim)
        {
            if (!IsServerStarted || SpecOf(index) == null || MuzzleOf(index) == null) return;
            Launch(index, aim, -1, null, 0, false);
        }

        public void LabAim(int index, Vector2 aim)
        {
            if (!IsServerStarted) return;
            Spec spec = SpecOf(index);
            if (spec != null) _aims[index] = ClampAim(spec, aim);
        }

        private void Launch(int index, Vector2 aim, int gunner, NetworkObject player, ushort clientShot, bool gunnery)
        {
            Spec spec = SpecOf(index);
            aim = ClampAim(spec, aim);
            // The piece is posed before the muzzle is read, so muzzle.forward is the clamped aim.
            // The fired aim also becomes the synced aim.
            _aims[index] = aim;
            Pose(index, aim);
            // Reload runs in whole server ticks, rounded up so the wait is never shorter than the
            // seconds asked. At an example 30 Hz tick, a cannon with gunnery waits 7 × 0.75 = 5.25
            // s, which is 157.5 ticks, so 158.
            _ready[index] = TimeManager.Tick + (uint)Mathf.CeilToInt(ReloadSeconds(spec, gunnery) / (float)TimeManager.TickDelta);
            Transform muzzle = MuzzleOf(index);
            Shot shot = new Shot
            {
                Id = ++_nextShot,
                Gun = index,
                Gunner = gunner,
                Spec = spec,
                Position = muzzle.position,
                // The hull's movement rides along with the shot.
                Velocity = muzzle.forward * spec.MuzzleSpeed
                    + (_ship != null ? _ship.Velocity : Vector3.zero),
                // The GUNNER's own body is never a target of his shot.
                GunnerPosition = player != null ? player.transform.position : muzzle.position,
                GunnerTarget = player != null ? player.GetComponent<LagTarget>() : null,
            };
            _shots.Add(shot);
            ShotsFired++;
            LastShotVelocity = shot.Velocity;
            ShowShot(shot.Id, (byte)index, shot.Position, shot.Velocity, gunner, clientShot);
        }

        private void ServerTick()
        {
            // Crew that walked off or logged out without asking.
            for (int i = 0; i < _gunners.Count; i++)
                if (_gunners[i] >= 0)
                {
                    // A gunner missing from the client table frees the seat. The ||
                    // short-circuits, so c is only read when it was found. The stay limit is
                    // SeatReach + 4 = 5.8 m, wider than the 2.8 m allowed to sit.
                    bool off = !ServerManager.Clients.TryGetValue(_gunners[i], out NetworkConnection c);
                    Transform seat = SeatOf(i);
                    if (off || (c.FirstObject != null && seat != null &&
                                Vector3.Distance(c.FirstObject.transform.position, seat.position) > SeatReach + 4f))
                        _gunners[i] = -1;
                }

            float dt = (float)TimeManager.TickDelta;
            // Walks backwards so RemoveAt never skips the shot that slides into the freed slot.
            for (int i = _shots.Count - 1; i >= 0; i--)
                if (Step(_shots[i], dt)) _shots.RemoveAt(i);
        }

        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        private static readonly List<LagTarget> Near = new List<LagTarget>();

        /// <summary>
        /// Fly a shot one tick: the first of a solid hit (not this ship's
        /// own guns), a rider's body or a shipyard's shield along the
        /// segment ends it; otherwise gravity bends it until its life
        /// runs out. The fall is the same parabola as Flight.
        /// </summary>
        private bool Step(Shot shot, float dt)
        {
            Vector3 from = shot.Position;
            Vector3 to = Flight(from, shot.Velocity, dt);
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // A zero-length step falls back to straight down, so the direction never divides by
            // zero.
            Vector3 dir = length > 1e-5f ? delta / length : Vector3.down;
            shot.Age += dt;

            float nearest = length;
            Collider hitCollider = null;
            LagTarget hitTarget = null;
            // The shared buffer holds 24 hits, and any beyond that along one segment are not seen.
            int count = Physics.RaycastNonAlloc(from, dir, Hits, length, ShipCollision.SolidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (Hits[i].distance < nearest && Hits[i].collider.GetComponentInParent<ShipGuns>() != this)
                {
                    nearest = Hits[i].distance;
                    hitCollider = Hits[i].collider;
                }
            // The riders' bodies — everyone but the gunner, by capsule.
            Vector3 lo = default, hi = default;
            float atCapsule = default;
            foreach (LagTarget t in LagTarget.All)
            {
                if (t == null || t == shot.GunnerTarget) continue;
                t.CurrentCapsule(out lo, out hi);
                // The body's capsule is widened by the shot's own radius. A body closer than the
                // nearest solid hit replaces it, and hitCollider is cleared so Land treats it as a
                // body strike.
                if (RayCapsule.Intersect(from, dir, nearest, lo, hi, t.Radius + shot.Spec.Radius, out atCapsule) && atCapsule < nearest)
                { nearest = atCapsule; hitCollider = null; hitTarget = t; }
            }
            // The shield is searched only up to the nearest hit so far. A shield in front of a
            // body or hull takes the shot instead, and one behind it is never reached.
            if (ShipyardField.Crossing(from, dir, nearest, out float atShield, out ShipyardField field))
            {
                // A shipyard's shield: the ripple plays where the shell
                // MET the wall, and the shot is spent.
                field.ServerRipple(from + dir * atShield);
                Land(shot, from + dir * atShield, null, null, Landing.Shield);
                return true;
            }
            Vector3 at = from + dir * nearest;
            if (hitCollider != null || hitTarget != null)
            {
                // Ground is only the starting kind; Land raises it to Body, Ship or ShipSafe by
                // what was struck.
                Land(shot, at, hitCollider, hitTarget, Landing.Ground);
                return true;
            }

            // The position takes the exact parabola over dt, and the velocity then loses g·dt.
            // Under constant gravity this pairing lands on Flight's curve at every tick, whatever
            // the tick length.
            shot.Position = to;
            shot.Velocity += Vector3.down * (Gravity * dt);
            if (shot.Age >= shot.Spec.Life)
            {
                // A shot that runs out of life does no damage and goes straight to clients.
                // LastLanding is left as it was.
                Landed(shot.Id, to, (byte)Landing.Air);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Where a shot landed, and what it did: a body takes the direct
        /// damage, a hull block takes ShipHealth.ServerHit unless the
        /// shot may not hurt that ship, and a shell with splash ALSO
        /// hurts every rider NEAR the point.
        /// </summary>
        private void Land(Shot shot, Vector3 point, Collider collider, LagTarget body, Landing landing)
        {
            Spec spec = shot.Spec;
            string what = landing == Landing.Shield ? "a slipway's shield" : collider != null ? collider.name : "nothing";
            // A struck body's own Damageable comes before anything found above the collider.
            IDamageable damageable = body != null ? body.Damageable : collider != null ? collider.GetComponentInParent<IDamageable>() : null;
            if (damageable != null)
            {
                // A body struck DIRECTLY by a shot: hurt with the shot's knockback.
                landing = Landing.Body;
                what = damageable.DamageName;
                damageable.ApplyDamage(Hit(shot, spec.Direct, point));
            }
            else if (collider != null)
            {
                ShipHealth hull = collider.GetComponentInParent<ShipHealth>();
                if (hull != null)
                {
                    what = "'" + hull.Blueprint?.Name + "'";
                    // A crewmate's shot on their own crew's ship does no harm.
                    if (shot.Gunner >= 0 && hull.GetComponent<ShipController>() is ShipController own
                        && own.ServerCrewmateOf(shot.Gunner))
                    {
                        landing = Landing.ShipSafe;
                        what += " (a crewmate's ship: no harm)";
                    }
                    // Nor does any ship gun where the zone rules forbid it.
                    else if (!Prinodex.Combat.ZoneRules.ShipGunMayHurtShip(transform.position, hull.transform.position))
                    {
                        landing = Landing.ShipSafe;
                        what += " (safe skies: no harm)";
                    }
                    else
                    {
                        landing = Landing.Ship;
                        // By the block: the part the collider belongs to.
                        int cells = hull.ServerHit(point, spec, hull.PartOf(collider.transform));
                        what += $", {cells} cells and parts hurt";
                    }
                }
            }
            // Splash is applied whatever the landing kind, including shield strikes and no-harm
            // ship landings. Shots that time out in the air never get here.
            if (spec.Splash > 0f)
            {
                // Riders NEAR the shell, by the distance to their capsule,
                // except the one struck directly and the gunner.
                Near.Clear();
                // A snapshot is iterated, so changes to LagTarget.All while damage is applied do
                // not touch the loop.
                Near.AddRange(LagTarget.All);
                Vector3 lo = default, hi = default;
                foreach (LagTarget t in Near)
                {
                    if (t == null || t == body || t == shot.GunnerTarget || t.Damageable == null)
                        continue;
                    t.CurrentCapsule(out lo, out hi);
                    // The distance is measured to the capsule's surface, clamped at zero. For a
                    // cannon (Splash 25, SplashReach 3), a rider whose surface is 1.5 m away gets
                    // share 0.5, so 12.5 damage.
                    float away = Vector3.Distance(point, ClosestOnSegment(lo, hi, point)) - t.Radius;
                    float share = SplashShare(spec, Mathf.Max(0f, away));
                    if (share > 0f) t.Damageable.ApplyDamage(Hit(shot, spec.Splash * share, point));
                }
            }
            LastLanding = $"{landing}: {what}";
            LastLandingPoint = point;
            Debug.Log($"[Prinodex] Player {shot.Gunner}'s {spec.Name} shot from '{_builder.Blueprint?.Name}' landed after {shot.Age:F2} s: {LastLanding}.");
            Landed(shot.Id, point, (byte)landing);
        }

        /// <summary>
        /// A shot's own momentum is its knockback: it throws a body the
        /// way it was going. The gunner is the attacker.
        /// </summary>
        private static DamageInfo Hit(Shot shot, float amount, Vector3 point)
        {
            return new DamageInfo
            {
                Amount = amount,
                Impulse = shot.Velocity.normalized * shot.Spec.Knockback,
                Point = point,
                AttackerId = shot.Gunner,
                AttackerPosition = shot.GunnerPosition,
            };
        }

        /// <summary>The point on segment [a, b] nearest to <paramref name="p"/> (a zero-length segment is its own point).</summary>
        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 d = b - a;
            float t = d.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
            return a + d * t;
        }

        // ---- RPCs to clients ----

        /// <param name="clientShot">The ClientFire id riding along so the gunner's own client replaces the shot it already drew; 0 for every other watcher.</param>
        [ObserversRpc]
        private void ShowShot(ushort id, byte gun, Vector3 from, Vector3 velocity, int gunner, ushort clientShot)
        {
            // Only the gunner's OWN client matches its local shot, by id.
            bool mine = LocalConnection != null && LocalConnection.ClientId == gunner;
            ShipShots.Show(this, id, gun, from, velocity, mine ? clientShot : (ushort)0);
        }

        [ObserversRpc]
        private void Landed(ushort id, Vector3 point, byte landing)
        {
            ShipShots.Land(this, id, point, (Landing)landing);
        }

        /// <summary>
        /// The server's refusal, echoed to the gunner only: the local
        /// shot is dropped and the line is kept for the screen.
        /// </summary>
        [TargetRpc]
        private void Refused(NetworkConnection target, ushort clientShot, string why)
        {
            ShipShots.Drop(clientShot);
            LastSaid = why;
            LastSaidAt = Time.unscaledTime;
        }

        /// <summary>The client half: check locally, pose, draw the shot, ask to fire.</summary>
        public string ClientFire(int index, Vector2 aim, IInventory inventory, bool gunnery)
        {
            Spec spec = SpecOf(index);
            if (spec == null) return "not a gun";
            if (Broken(index)) return $"The {spec.Name} is broken: mend it (repair tool and metal)";
            // While loading, the call returns null and nothing is sent, so no refusal line
            // appears.
            if (ReloadLeft(index) > 0.05f || Time.time < _nextLocalShot) return null;
            // Ammo is only counted here, and the server takes it when the shot is accepted.
            if (inventory == null || inventory.Count(spec.Ammo) < 1) return "No " + Items.Name(spec.Ammo) + ": make some at a part crafter";
            Pose(index, aim); // local first: no turret-lag flicker
            Transform muzzle = MuzzleOf(index);
            if (muzzle == null) return "not a gun";
            // The rider's OWN clock gates his next local shot, a little
            // early so the server's reload is never outrun by lag.
            _nextLocalShot = Time.time + ReloadSeconds(spec, gunnery) - 0.15f;
            Vector3 launchVelocity = muzzle.forward * spec.MuzzleSpeed
                + (_ship != null ? _ship.ClientVelocity : Vector3.zero);
            ushort shotId = ShipShots.Predict(this, index, muzzle.position, launchVelocity);
            RequestFire(index, aim, shotId);
            return null;
        }

        /// <summary>
        /// The client half of aiming: every motion SHOWS at once, and the
        /// ask is sent at most at 10 Hz and only on a real change.
        /// </summary>
        public void ClientAim(int index, Vector2 aim)
        {
            SetLocalAim(index, aim);
            // Aims closer than 0.2 (combined yaw and pitch, in degrees) to the last one sent are
            // not resent.
            if (Time.unscaledTime < _nextAimSend || (aim - _sentAim).sqrMagnitude < 0.04f) return;
            _nextAimSend = Time.unscaledTime + 0.1f;
            _sentAim = aim;
            RequestAim(index, aim);
        }
    }
}
