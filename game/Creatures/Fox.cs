/*
 * Drives a fox on the server through four states: hidden in its den, out wandering near it,
 * fleeing back to it, and following the player who tamed it. Every instance shows or hides the
 * body and picks animation clips from how fast the fox moves. Think refreshes smoothed player
 * speeds first, so IsCalmOffering can compare against them, and then runs the handler for the
 * current state. Trust rises while the nearest player is close, has set the offering flag through
 * SetOffering, holds berries, has no weapon out and moves slowly. At 100 trust, one berry is taken
 * and the player's owner id is recorded. The visible flag, trust and owner id are synced values
 * that Update reads.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// A fox that hides in its den and comes out when a player is near. A player who offers berries
    /// with no weapon out and moves calmly earns its trust; once tamed, it follows its tamer and
    /// brings back something now and then.
    /// </summary>
    public sealed class Fox : Creature, ITameable
    {
        enum State { Hidden, Out, Flee, Tamed }

        private const float NoticeDistance = 18f;
        private const float ShyDistance = 4f;
        private const float TameDistance = 5f;
        private const float WalkSpeed = 1.2f;
        private const float RunSpeed = 5f;
        private const float FollowSpeed = 7f;
        /// <summary>
        /// At 12 per second, an unbroken calm offering takes about 8.3 seconds to go from 0 to 100.
        /// </summary>
        private const float TrustPerSecond = 12f;
        /// <summary>
        /// A flat amount taken once when the fox bolts, not a per-second rate.
        /// </summary>
        private const float TrustDecay = 20f;
        /// <summary>
        /// Compared against the smoothed player speed in metres per second that TrackPlayerSpeeds
        /// records.
        /// </summary>
        private const float CalmSpeed = 4.5f;
        private const float HideSeconds = 8f;
        private const float DigSeconds = 45f;
        private const float FollowGap = 2.2f;
        /// <summary>
        /// Beyond this horizontal distance, a tamed fox is placed behind its owner instead of
        /// running.
        /// </summary>
        private const float LostDistance = 35f;

        public readonly SyncVar<bool> _visible = new();
        public readonly SyncVar<float> _trust = new();
        /// <summary>
        /// -1 means untamed, and Tamed checks for an id of zero or more.
        /// </summary>
        public readonly SyncVar<int> _ownerId = new(-1);
        /// <summary>
        /// Keyed by client id and read back through a player's NetworkObject owner id.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, bool> _offering = new();
        private readonly System.Collections.Generic.Dictionary<LagTarget, Vector3> _lastPlayerPositions = new();
        private readonly System.Collections.Generic.Dictionary<LagTarget, float> _playerSpeeds = new();

        private State _state;
        /// <summary>
        /// Shared between states: in Hidden it is when the fox may come out again, and in Out it is
        /// when the next wander point is picked.
        /// </summary>
        private float _until;
        private float _nextDig;
        private Vector3 _target;
        private System.Random _random;
        private ShipController _ridingShip;
        /// <summary>
        /// The fox's position in the ship's local space, reapplied each tick so the fox moves with
        /// the ship.
        /// </summary>
        private Vector3 _shipLocal;
        private string _idle = "Idle";

        // Clip specifics: the walk clip moves about 0.9 metres a second, the running one about 5
        private const float WalkClipSpeed = 0.9f;
        private const float GallopClipSpeed = 5f;

        private Vector3 _lastPosition;
        private float _speed;
        private float _digUntil;
        private float _nextIdle;

        public override string Species => "fox";
        protected override byte CarcassKind => Carcass.FoxKind;
        public float Trust => _trust.Value;
        public bool Tamed => _ownerId.Value >= 0;
        public int OwnerId => _ownerId.Value;

        public bool Visible => _visible.Value;
        public string Called => "the fox";
        protected override bool Walks => _visible.Value || Tamed;

        public string CalledHidden => "the fox's den";
        public string BaitName => "berries";

        private static readonly string[] FoxBait = { "berries" };
        public string[] Bait => FoxBait;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Seeding from ObjectId makes each fox's wander and dig rolls repeat for a given id;
            // for example, id 2 gives seed 31.
            _random = new System.Random(ObjectId * 13 + 5);
            Hide();
        }

        [ServerRpc(RequireOwnership = false)]
        public void SetOffering(bool offering, NetworkConnection caller = null)
        {
            // Calls without a connection are dropped.
            if (caller != null) _offering[caller.ClientId] = offering;
        }

        protected override void Think(float dt)
        {
            // Speeds are tracked in every state so they are already current when a player walks
            // up.
            TrackPlayerSpeeds(dt);

            switch (_state)
            {
                case State.Hidden: ThinkHidden(); break;
                case State.Out: ThinkOut(dt); break;
                case State.Flee: ThinkFlee(dt); break;
                case State.Tamed: ThinkTamed(dt); break;
            }
        }

        private void ThinkHidden()
        {
            if (Time.time < _until) return;
            LagTarget target = NearestPlayer(Home, NoticeDistance, out float distance);
            if (target == null) return;
            // A player between 4 and 18 metres away draws the fox out, but one inside 4 metres
            // keeps it in unless they are offering calmly.
            if (distance <= ShyDistance && !IsCalmOffering(target)) return;

            _state = State.Out;
            _visible.Value = true;
            transform.position = Home;
            // Holds off the first wander pick for two seconds.
            _until = Time.time + 2f;
        }

        private void ThinkOut(float dt)
        {
            // The 25 metre radius is wider than the 18 metre notice distance, so a player at the
            // edge does not make the fox flicker in and out.
            LagTarget target = NearestPlayer(transform.position, 25f, out float distance);
            if (target == null) { Hide(); return; }

            bool offering = IsCalmOffering(target);
            // A player inside 4 metres who is not offering calmly costs 20 trust at once and sends
            // the fox home.
            if (distance < ShyDistance && !offering)
            {
                _trust.Value = Mathf.Max(0f, _trust.Value - TrustDecay);
                _state = State.Flee;
                return;
            }

            if (offering && distance < TameDistance)
            {
                Vector3 toPlayer = target.transform.position - transform.position;
                // The fox walks up at 0.72 until it is within 1.5 metres, then only turns to face
                // the player.
                if (toPlayer.magnitude > 1.5f) Step(toPlayer, 0.72f, dt);
                else Face(toPlayer, dt, 6f);
                // For example, trust 40 with dt 0.02 becomes 40.24.
                _trust.Value = Mathf.Min(100f, _trust.Value + TrustPerSecond * dt);
                // If Tame cannot take a berry, trust stays at 100 and taming is tried again on the
                // next tick.
                if (_trust.Value >= 100f) Tame(target);
                return;
            }

            // With no calm offering nearby, trust drains 5 a second, so a full 100 empties in 20
            // seconds.
            _trust.Value = Mathf.Max(0f, _trust.Value - 5f * dt);
            if (Time.time >= _until)
            {
                float angle = (float)_random.NextDouble() * Mathf.PI * 2f;
                // Picks a point up to 4 metres from Home on the ground plane. For example, rolls
                // of 0.25 and 0.5 give angle π/2 and radius 2, which is Home plus (0, 0, 2).
                _target = Home + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ((float)_random.NextDouble() * 4f);
                // A new point is picked every 2 to 5 seconds.
                _until = Time.time + 2f + (float)_random.NextDouble() * 3f;
            }
            Vector3 toTarget = _target - transform.position;
            // The 0.3 metre dead zone stops the fox from jittering on its target.
            if (toTarget.magnitude > 0.3f) Step(toTarget, WalkSpeed, dt);
        }

        private void ThinkFlee(float dt)
        {
            Vector3 toHome = Home - transform.position;
            toHome.y = 0f;
            // Flight ends when the fox is within 0.4 metres of home, or when a step fails (zero
            // direction or no ground). Hide then puts it in the den.
            if (toHome.magnitude < 0.4f || !Step(toHome, RunSpeed, dt))
            {
                Debug.Log("[Prinodex] A fox ran into its den.");
                Hide();
            }
        }

        private void Hide()
        {
            _state = State.Hidden;
            _visible.Value = false;
            // Sinks the fox 0.6 metres below Home while hidden.
            transform.position = Home + Vector3.down * 0.6f;
            _until = Time.time + HideSeconds;
        }

        private bool IsCalmOffering(LagTarget player)
        {
            NetworkObject nob = player.GetComponent<NetworkObject>();
            if (nob == null || !_offering.TryGetValue(nob.OwnerId, out bool offering) || !offering) return false;

            IInventory inventory = player.GetComponent<IInventory>();
            ICombatant combatant = player.GetComponent<ICombatant>();
            float speed = _playerSpeeds.TryGetValue(player, out float s) ? s : 0f;
            // A missing inventory fails the check, a missing combatant counts as unarmed, and an
            // untracked player counts as standing still.
            return inventory != null && inventory.Count("berries") > 0 && (combatant == null || !combatant.WeaponOut)
                   && speed < CalmSpeed;
        }

        private void TrackPlayerSpeeds(float dt)
        {
            foreach (LagTarget player in LagTarget.All)
            {
                // Only players are tracked.
                if (player == null || player.Damageable == null || !player.Damageable.IsPlayer) continue;
                Vector3 current = player.transform.position;
                if (_lastPlayerPositions.TryGetValue(player, out Vector3 last))
                {
                    float speed = _playerSpeeds.TryGetValue(player, out float s) ? s : 0f;
                    // Keeps 70% of the old speed and blends in 30% of the new one. For example, 2
                    // m/s plus a 0.1 m move in 0.02 s (5 m/s) gives 2.9. A player's first tick
                    // only records their position.
                    _playerSpeeds[player] = Mathf.Lerp(speed, (current - last).magnitude / dt, 0.3f);
                }
                _lastPlayerPositions[player] = current;
            }
        }

        private void Tame(LagTarget player)
        {
            NetworkObject nob = player.GetComponent<NetworkObject>();
            IInventory inventory = player.GetComponent<IInventory>();
            // Taming fails without a NetworkObject, an inventory or a berry to take, and exactly
            // one berry is consumed.
            if (nob == null || inventory == null || !inventory.Take("berries", 1)) return;

            _ownerId.Value = nob.OwnerId;
            _state = State.Tamed;
            _nextDig = Time.time + DigSeconds;
            if (Spawner != null) Spawner.Gone(this);
            Debug.Log($"[Prinodex] Player {nob.OwnerId} tamed a fox.");
        }

        /// <summary>Brings a saved tame fox back for its owner, with full trust, its health and its place.</summary>
        public void ServerTameTo(int ownerId, float health, UnityEngine.Vector3 at)
        {
            _ownerId.Value = ownerId;
            _state = State.Tamed;
            _visible.Value = true;
            _trust.Value = 100f;
            _nextDig = Time.time + DigSeconds;
            SetHealth(health);
            // Uses ground found near the saved point and falls back to the raw point.
            transform.position = TryGround(at, out Vector3 grounded, 3f, 20f) ? grounded : at;
        }

        private void ThinkTamed(float dt)
        {
            LagTarget owner = null;
            // If several players match, the last one wins. With no owner present the fox does
            // nothing this tick, which includes not digging.
            foreach (LagTarget player in LagTarget.All)
            {
                NetworkObject nob = player != null ? player.GetComponent<NetworkObject>() : null;
                if (nob != null && nob.OwnerId == _ownerId.Value && player.Damageable != null && player.Damageable.IsPlayer)
                    owner = player;
            }
            if (owner == null) return;

            ShipController ship = ShipUnder(owner.transform.position);
            if (_ridingShip != null && _ridingShip != ship) _ridingShip = null;
            // Moves with the ship before stepping, so the stored local offset is kept.
            if (_ridingShip != null) transform.position = _ridingShip.transform.TransformPoint(_shipLocal);

            Vector3 toOwner = owner.transform.position - transform.position;
            toOwner.y = 0f;
            // When the tight ground probe at the fox's spot fails but the far-reaching one
            // succeeds, the fox is moved onto that ground.
            if (_ridingShip == null && !TryGround(transform.position, out _, 0.5f, 0.6f) && TryGround(transform.position, out Vector3 snap, 0.5f, 300f))
                transform.position = snap;
            if (toOwner.magnitude > LostDistance)
            {
                // Places the fox FollowGap metres behind the owner when ground is found there;
                // otherwise the fox stays put.
                if (TryGround(owner.transform.position - owner.transform.forward * FollowGap, out Vector3 near, 3f, 6f))
                    transform.position = near;
            }
            else
            {
                Vector3 escort = CompanionRoom(owner.transform.position);
                // Speed is twice the gap, capped at 7: a 3 metre gap gives 6 m/s. The escort push
                // is added to the direction toward the owner.
                if (toOwner.magnitude > FollowGap)
                    Step(toOwner.normalized + escort * 1.2f, Mathf.Min(FollowSpeed, toOwner.magnitude * 2f), dt);
                else if (escort != Vector3.zero)
                    Step(escort, RunSpeed * 0.5f, dt);
                else
                    Face(toOwner, dt, 6f);
            }

            // The fox boards only when the owner stands on a ship, the fox is within 6 metres and
            // the fox's own spot is on that same ship.
            if (ship != null && _ridingShip == null && toOwner.magnitude < 6f && ShipUnder(transform.position) == ship)
                _ridingShip = ship;
            // Refreshed after moving so the next tick's carry starts from where the fox ended up.
            if (_ridingShip != null) _shipLocal = _ridingShip.transform.InverseTransformPoint(transform.position);

            if (Time.time >= _nextDig)
            {
                _nextDig = Time.time + DigSeconds;
                // 60% of digs give berries and 40% give a bone; an owner without an inventory gets
                // nothing.
                string found = _random.NextDouble() < 0.6 ? "berries" : "bone";
                owner.GetComponent<IInventory>()?.AddItem(found, 1);
                Debug.Log($"[Prinodex] A tamed fox dug up {Items.Name(found)} for player {_ownerId.Value}.");
                // Runs on observers, so each client plays the eating clip for 2.5 seconds.
                Dig();
            }
        }

        private static ShipController ShipUnder(Vector3 position)
        {
            // Casts a ray from 0.5 metres above the position, down 3 metres, ignoring triggers.
            // The ship is looked up from the hit collider's parents.
            if (!Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, SolidMask, QueryTriggerInteraction.Ignore))
                return null;
            return hit.collider.GetComponentInParent<ShipController>();
        }

        private bool Step(Vector3 direction, float speed, float dt)
        {
            direction.y = 0f;
            // A near-zero flat direction returns false, which ThinkFlee treats as having arrived.
            if (direction.sqrMagnitude < 1e-4f) return false;
            direction.Normalize();

            // The fox moves only when ground is found at the next spot; otherwise it stays and
            // false is returned.
            if (!TryGround(transform.position + direction * (speed * dt), out Vector3 ground, 1.5f, 3f))
                return false;

            transform.position = ground;
            Face(direction, dt, 10f);
            return true;
        }

        protected override void OnHurt(DamageInfo info)
        {
            // Any hurt wipes trust, but a tamed fox keeps following.
            _trust.Value = 0f;
            if (_state != State.Tamed) _state = State.Flee;
        }

        [ObserversRpc]
        private void Dig()
        {
            _digUntil = Time.time + 2.5f;
        }

        protected override void BuildBody(Transform body)
        {
        }

        /// <summary>
        /// Runs on every instance, using only synced values and the transform.
        /// </summary>
        private void Update()
        {
            if (Body == null) return;
            bool shown = _visible.Value || Tamed;
            // Resets the speed baseline when the body is shown or hidden, so the jump to or from
            // the den does not read as a gallop.
            if (Body.gameObject.activeSelf != shown)
            {
                Body.gameObject.SetActive(shown);
                _lastPosition = transform.position;
                _speed = 0f;
            }
            if (!shown) return;

            Vector3 moved = transform.position - _lastPosition;
            moved.y = 0f;
            _lastPosition = transform.position;
            float moving = Time.deltaTime > 0f ? moved.magnitude / Time.deltaTime : 0f;
            // Smoothing that does not depend on frame rate, at a rate of 8 per second: at 60
            // frames per second, each frame closes about 12.5% of the gap.
            _speed = Mathf.Lerp(_speed, moving, 1f - Mathf.Exp(-8f * Time.deltaTime));

            if (_speed > 2.4f)
                Play("Gallop", Mathf.Clamp(_speed / GallopClipSpeed, 0.6f, 1.6f), 0.15f);
            else if (_speed > 0.2f)
                Play("Walk", Mathf.Clamp(_speed / WalkClipSpeed, 0.6f, 1.8f), 0.25f);
            else if (Time.time < _digUntil)
                Play("Eating", 1f, 0.25f);
            else
            {
                if (Time.time >= _nextIdle)
                {
                    // Picks a new idle every 4 to 9 seconds, with a 60% chance of the first clip.
                    _idle = Random.value < 0.6f ? "Idle" : "Idle_2";
                    _nextIdle = Time.time + Random.Range(4f, 9f);
                }
                // A wild fox with any trust keeps its head low.
                Play(_trust.Value > 0f && !Tamed ? "Idle_2_HeadLow" : _idle, 1f, 0.4f);
            }
        }
    }
}
