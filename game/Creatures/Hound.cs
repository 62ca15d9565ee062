using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Ship;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Prinodex.Creatures
{
    /// <summary>
    /// A ruin hound. Wild, it roams near its home and keeps away from
    /// players. A player who stands calm, weapon away, holding out cooked
    /// meat earns its trust, and at full trust it takes the meat and is
    /// tamed.
    ///
    /// Tamed, it follows its owner and rides along on the owner's ship.
    /// When a hunting thornjaw comes near its owner it barks and goes for
    /// it. Badly hurt, it does not die: it drops back and recovers.
    /// </summary>
    public sealed class Hound : Creature, ITameable
    {
        private const float NoticeDistance = 14f;
        private const float KeepAway = 7f;
        private const float TameDistance = 6f;
        private const float CalmSpeed = 4.5f;
        private const float WalkSpeed = 1.4f;
        private const float RunSpeed = 6f;
        private const float FollowSpeed = 7.5f;
        private const float FollowGap = 2.4f;
        private const float LostDistance = 35f;
        /// <summary>
        /// Trust runs from 0 to 100. At 8/s, a calm offer within TameDistance fills it in 12.5 s.
        /// </summary>
        private const float TrustPerSecond = 8f;
        private const float TrustDecay = 15f;
        private const float RoamRadius = 8f;
        private const float GuardRange = 16f;
        private const float BiteDistance = 1.9f;
        private const float BiteDamage = 9f;
        private const float BiteEvery = 1.2f;
        /// <summary>
        /// The hound drops back at 25% health and returns to duty at 60%. The gap keeps it from
        /// flipping between the two states.
        /// </summary>
        private const float RecoverBelow = 0.25f;
        private const float RecoverTo = 0.6f;
        private const float RecoverPerSecond = 2f;
        private const float IdleHealPerSecond = 0.3f;

        /// <summary>
        /// Foods that a hound takes as bait.
        /// </summary>
        private static readonly string[] HoundBait = { "cooked_venison", "cooked_meat" };

        private const float WalkClipSpeed = 1.1f;
        private const float GallopClipSpeed = 6f;

        public readonly SyncVar<float> _trust = new();
        /// <summary>
        /// An owner id of −1 means wild. Tamed is true for any id of 0 or more.
        /// </summary>
        public readonly SyncVar<int> _ownerId = new(-1);

        private readonly Dictionary<int, bool> _offering = new();

        private State _state;
        private float _until;
        private float _nextBite;
        private Vector3 _target;
        private Creature _foe;
        private System.Random _random;
        private string _idle = "Idle";

        // The ship the hound rides, and where on it the hound stands.
        private Ship.ShipController _ridingShip;
        private Vector3 _shipLocal;

        // Self-driven animation.
        private Vector3 _lastPosition;
        private float _speed;
        private float _biteUntil;
        private float _nextIdle;

        public override string Species => "ruin hound";
        protected override byte CarcassKind => Carcass.HoundKind;
        public float Trust => _trust.Value;
        public bool Tamed => _ownerId.Value >= 0;
        public int OwnerId => _ownerId.Value;
        public bool Visible => true;
        public string Called => "the ruin hound";
        public string CalledHidden => "the ruin hound";
        public string BaitName => "cooked meat";
        public string[] Bait => HoundBait;
        public bool Guarding => _state == State.Guard;
        public bool Recovering => _state == State.Recover;

        /// <summary>
        /// A tamed hound cannot die; a wild one dies like anything else.
        /// </summary>
        protected override bool CannotDie => Tamed;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Seeding from the object id makes each hound's roaming repeat for the same id.
            _random = new System.Random(ObjectId * 19 + 3);

            if (TryGround(transform.position, out Vector3 ground, 2f, 40f))
            {
                transform.position = ground;
            }
        }

        /// <summary>
        /// Whether the calling player is holding out food to the hound.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void SetOffering(bool offering, NetworkConnection caller = null)
        {
            // The flag is only a claim by the client. IsCalmOffering still checks bait, weapon and
            // speed.
            if (caller != null) _offering[caller.ClientId] = offering;
        }

        protected override void Think(float dt)
        {
            // Player speeds are tracked every tick in every state, so the calm check never reads a
            // stale speed.
            TrackPlayerSpeeds(dt);

            switch (_state)
            {
                // Wild and Wary share one handler, which picks between them each tick.
                case State.Wild:
                case State.Wary: ThinkWild(dt); break;
                case State.Tamed: ThinkTamed(dt); break;
                case State.Guard: ThinkGuard(dt); break;
                case State.Recover: ThinkRecover(dt); break;
            }
        }

        private void ThinkWild(float dt)
        {
            LagTarget nearest = NearestPlayer(transform.position, NoticeDistance, out float distance);

            if (nearest == null)
            {
                _state = State.Wild;
                // Alone, trust fades at 3/s, so 100 drains in about 33 s.
                _trust.Value = Mathf.Max(0f, _trust.Value - 3f * dt);
                Roam(dt);
                return;
            }

            _state = State.Wary;
            Vector3 toward = nearest.transform.position - transform.position;
            toward.y = 0f;

            if (IsCalmOffering(nearest))
            {
                // The hound approaches at 0.84 m/s and stops 2 m short to face the player.
                if (toward.magnitude > 2f)
                    Step(toward, WalkSpeed * 0.6f, dt);
                else
                    Face(toward, dt, 6f);

                if (distance < TameDistance)
                {
                    _trust.Value = Mathf.Min(100f, _trust.Value + TrustPerSecond * dt);
                    // If Tame cannot take bait, trust stays at 100 and taming is retried each
                    // tick.
                    if (_trust.Value >= 100f) Tame(nearest);
                }
            }
            else
            {
                _trust.Value = Mathf.Max(0f, _trust.Value - TrustDecay * dt);

                // Inside 7 m it backs away, running when closer than 3.5 m and otherwise moving at
                // 2.1 m/s. If there is no ground behind it, it heads for Home instead.
                if (distance < NoticeDistance * 0.5f)
                {
                    if (!Step(-toward, distance < KeepAway * 0.5f ? RunSpeed : WalkSpeed * 1.5f, dt))
                        Step(Home - transform.position, WalkSpeed * 1.5f, dt);
                }
                else
                {
                    Face(toward, dt, 6f);
                }
            }
        }

        private void Roam(float dt)
        {
            if (Time.time >= _until)
            {
                float angle = (float)_random.NextDouble() * Mathf.PI * 2f;
                // The radius is uniform rather than area-weighted, so roam targets cluster toward
                // Home. A new target is picked every 5–11 s.
                _target = Home + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ((float)_random.NextDouble() * RoamRadius);
                _until = Time.time + 5f + (float)_random.NextDouble() * 6f;
            }

            Vector3 toward = _target - transform.position;
            toward.y = 0f;

            // Roaming stops within 0.5 m of the target.
            if (toward.magnitude > 0.5f)
                Step(toward, WalkSpeed, dt);
        }

        private bool IsCalmOffering(LagTarget player)
        {
            if (!player.TryGetComponent(out NetworkObject networkObject)) return false;
            // The offer is looked up by the player object's OwnerId. It must equal the ClientId
            // that SetOffering stored.
            if (!_offering.TryGetValue(networkObject.OwnerId, out bool held) || !held) return false;

            ICombatant combatant = player.GetComponent<ICombatant>();
            float speed = _playerSpeeds.TryGetValue(player, out float s) ? s : 0f;

            bool hasFood = Taming.HasBait(player.GetComponent<IInventory>(), HoundBait);

            // All four must hold: the offer flag, bait in the inventory, no weapon out (or no
            // combatant), and a smoothed speed under 4.5.
            return hasFood && (combatant == null || !combatant.WeaponOut) && speed < CalmSpeed;
        }

        /// <summary>
        /// One player's position last tick, per <see cref="LagTarget"/>.
        /// </summary>
        private readonly Dictionary<LagTarget, Vector3> _lastPlayerPositions = new();
        private readonly Dictionary<LagTarget, float> _playerSpeeds = new();

        private void TrackPlayerSpeeds(float dt)
        {
            foreach (LagTarget target in LagTarget.All)
            {
                if (target == null || target.Damageable == null || !target.Damageable.IsPlayer) continue;

                Vector3 position = target.transform.position;
                // A player's first tick only records a position. Until a speed exists, the speed
                // reads as 0, which counts as calm.
                if (_lastPlayerPositions.TryGetValue(target, out Vector3 last))
                {
                    float speed = (position - last).magnitude / dt;
                    _playerSpeeds[target] = Mathf.Lerp(
                        _playerSpeeds.TryGetValue(target, out float s) ? s : 0f,
                        speed, 0.3f);
                }
                _lastPlayerPositions[target] = position;
            }
        }

        private void Tame(LagTarget player)
        {
            if (!player.TryGetComponent(out NetworkObject networkObject)) return;
            // Bait is consumed only here. If taking it fails, the hound stays wild.
            if (!Taming.TakeBait(player.GetComponent<IInventory>(), HoundBait)) return;

            _ownerId.Value = networkObject.OwnerId;
            _state = State.Tamed;

            // It is no longer a wild animal: its spawner stops counting it.
            if (Spawner != null) Spawner.Gone(this);

            Debug.Log($"[Prinodex] Player {networkObject.OwnerId} tamed a ruin hound.");
        }

        /// <summary>
        /// A hound already tamed to an owner, with the given health, put
        /// down on the ground near the given spot.
        /// </summary>
        public void ServerTameTo(int ownerId, float health, Vector3 at)
        {
            _ownerId.Value = ownerId;
            _state = State.Tamed;
            // Trust is set full so a hound placed here reads the same as one tamed by hand.
            _trust.Value = 100f;
            SetHealth(health);

            // If no ground is found, the hound is placed exactly at the given spot.
            transform.position = TryGround(at, out Vector3 ground, 3f, 20f) ? ground : at;
        }

        /// <summary>
        /// The human behind the owner id, wherever they are on the rock.
        /// Found by id rather than handed over, so a dog that outlives its
        /// owner's session simply finds nobody to follow.
        /// </summary>
        private LagTarget Owner()
        {
            foreach (LagTarget target in LagTarget.All)
            {
                if (target == null) continue;
                if (!target.TryGetComponent(out NetworkObject networkObject)) continue;
                if (networkObject.OwnerId == _ownerId.Value && target.Damageable != null && target.Damageable.IsPlayer)
                    return target;
            }
            return null;
        }

        /// <summary>
        /// The nearest thornjaw that is actually hunting and is close to
        /// the owner — not one idling at its den, not one miles away.
        /// </summary>
        private Thornjaw Threat(LagTarget owner)
        {
            Thornjaw worst = null;
            // Only hunting thornjaws closer than 16 m to the owner count. The hound's own distance
            // does not matter.
            float worstDistance = GuardRange;

            foreach (Creature creature in All)
            {
                if (!(creature is Thornjaw jaw)) continue;
                if (!jaw.Alive || !jaw.Hunting) continue;

                float distance = Vector3.Distance(jaw.transform.position, owner.transform.position);
                if (distance < worstDistance)
                {
                    worst = jaw;
                    worstDistance = distance;
                }
            }

            return worst;
        }

        private void ThinkTamed(float dt)
        {
            LagTarget owner = Owner();

            if (owner == null)
            {
                // With no owner found, a tamed hound stands still and does not heal.
                return;
            }

            Heal(IdleHealPerSecond * dt);

            Thornjaw threat = Threat(owner);
            if (threat != null)
            {
                _foe = threat;
                _state = State.Guard;
                // The bark plays once, on entering Guard.
                Bark();
                Debug.Log($"[Prinodex] A ruin hound is guarding player {_ownerId.Value} from a thornjaw.");
                return;
            }

            Follow(owner, dt);
        }

        /// <summary>
        /// Runs at the thornjaw and bites it while it is in reach, until
        /// the thornjaw is dead or far enough from the owner.
        /// </summary>
        private void ThinkGuard(float dt)
        {
            LagTarget owner = Owner();

            // The guard is dropped only beyond 24 m (1.5 × 16). A thornjaw hovering near 16 m
            // cannot make the hound flip between states.
            if (owner == null || _foe == null || !_foe.Alive || Vector3.Distance(_foe.transform.position, owner.transform.position) > GuardRange * 1.5f)
            {
                _foe = null;
                _state = State.Tamed;
                return;
            }

            Vector3 toward = _foe.transform.position - transform.position;
            toward.y = 0f;

            // Only horizontal distance counts for the bite.
            if (toward.magnitude <= BiteDistance)
            {
                Face(toward, dt, 12f);

                if (Time.time >= _nextBite)
                {
                    // One 9-point bite every 1.2 s is 7.5 damage a second.
                    _nextBite = Time.time + BiteEvery;
                    _foe.ApplyDamage(new DamageInfo
                    {
                        Amount = BiteDamage,
                        Impulse = toward.normalized * 2.0f,
                        Point = _foe.transform.position + Vector3.up * 0.5f,
                        AttackerId = -1,
                        AttackerPosition = transform.position
                    });
                    Bite();
                }
            }
            else
            {
                Step(toward, FollowSpeed, dt);
            }
        }

        /// <summary>
        /// Down, not dead. Its health creeps back while it keeps up with
        /// its owner, until it has enough to guard again.
        /// </summary>
        private void ThinkRecover(float dt)
        {
            LagTarget owner = Owner();
            // Recovery heals 2/s even with no owner around.
            Heal(RecoverPerSecond * dt);

            if (owner != null)
                Follow(owner, dt);

            if (Health >= MaxHealth * RecoverTo)
            {
                _state = State.Tamed;
                Debug.Log($"[Prinodex] A ruin hound is back on its feet.");
            }
        }

        /// <summary>
        /// Keeps close to its owner, and catches up at once when it has
        /// been left far behind.
        ///
        /// On a ship this is rigid: the owner's ship is found by raycast
        /// and the hound is kept at a local offset in it. A dog whose owner
        /// has walked off the vessel stops riding it.
        /// </summary>
        private void Follow(LagTarget owner, float dt)
        {
            ShipController ship = ShipUnder(owner.transform.position);

            // Riding ends as soon as the owner stands on a different ship or none.
            if (_ridingShip != null && _ridingShip != ship)
            {
                // The owner is no longer on the ship it rides.
                _ridingShip = null;
            }

            if (_ridingShip != null)
                transform.position = _ridingShip.transform.TransformPoint(_shipLocal);

            Vector3 toward = owner.transform.position - transform.position;
            toward.y = 0f;

            // Not riding and not standing on anything: it comes down to
            // whatever is below.
            if (_ridingShip == null && !TryGround(transform.position, out Vector3 deck, 0.5f, 0.6f))
            {
                if (TryGround(transform.position, out Vector3 rock, 0.5f, 300f))
                    transform.position = rock;
            }

            if (toward.magnitude > LostDistance)
            {
                // Left behind — put down a few steps behind the owner.
                Vector3 behind = owner.transform.position - owner.transform.forward * FollowGap;
                // If no ground is found behind the owner, the hound stays where it is.
                if (TryGround(behind, out Vector3 spot, 3f, 6f))
                    transform.position = spot;
            }
            else if (toward.magnitude > FollowGap)
            {
                Vector3 room = CompanionRoom(owner.transform.position);
                // The speed eases in as the gap closes: min(7.5, 2 × gap). For example, a 3 m gap
                // gives 6 m/s.
                Step(toward.normalized + room * 1.2f,
                    Mathf.Min(FollowSpeed, toward.magnitude * 2f), dt);
            }
            else
            {
                Vector3 room = CompanionRoom(owner.transform.position);
                if (room != Vector3.zero)
                    Step(room, 3f, dt);
                else
                    Face(toward, dt, 6f);
            }

            // Steps onto the owner's ship once it is close and on the same
            // deck. Once aboard it stays until the owner walks off.
            if (ship != null && _ridingShip == null && toward.magnitude < 6f && ShipUnder(transform.position) == ship)
            {
                _ridingShip = ship;
            }

            if (_ridingShip != null)
                _shipLocal = _ridingShip.transform.InverseTransformPoint(transform.position);
        }

        /// <summary>
        /// The ship the ground under this point is the floor of, if any.
        /// </summary>
        private static ShipController ShipUnder(Vector3 position)
        {
            // Starting 0.5 m up and reaching 3 m down finds a floor up to 2.5 m below the point.
            if (!Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down,
                out RaycastHit hit, 3f, SolidMask, QueryTriggerInteraction.Ignore))
                return null;

            return hit.collider.GetComponentInParent<ShipController>();
        }

        protected override void OnHurt(DamageInfo info)
        {
            if (Tamed)
            {
                // This test runs only for a tamed hound, which CannotDie keeps alive. It enters
                // Recover once and drops the foe.
                if (Health <= MaxHealth * RecoverBelow && _state != State.Recover)
                {
                    _state = State.Recover;
                    _foe = null;
                    Debug.Log("[Prinodex] A ruin hound is badly hurt and dropped back to recover.");
                }
            }
            else
            {
                _trust.Value = 0f;
                _state = State.Wild;
                // A hurt wild hound loses all trust and roams 12 m straight away from the attacker
                // for 6 s.
                _target = transform.position + (transform.position - info.AttackerPosition).normalized * 12f;
                _until = Time.time + 6f;
            }
        }

        private bool Step(Vector3 direction, float speed, float dt)
        {
            direction.y = 0f;
            // Step returns false for no direction or no ground, and callers fall back on that.
            if (direction.sqrMagnitude < 0.0001f) return false;

            direction.Normalize();

            if (!TryGround(transform.position + direction * (speed * dt), out Vector3 ground, 1.5f, 3f)) return false;

            transform.position = ground;
            Face(direction, dt, 10f);
            return true;
        }

        [ObserversRpc]
        private void Bite()
        {
            _biteUntil = Time.time + 0.6f;
        }

        /// <summary>
        /// The alarm bark, heard by every player near the hound.
        /// </summary>
        [ObserversRpc]
        private void Bark()
        {
            // The bark reuses the deer alarm sound.
            Sound.Play("deer_alarm", transform.position + Vector3.up * 0.8f,
                0.9f, 1.5f);
        }

        protected override void BuildBody(Transform body)
        {
        }

        private void Update()
        {
            if (Body == null) return;

            // Velocity, as far as this frame and the last can tell.
            Vector3 step = transform.position - _lastPosition;
            step.y = 0f;
            _lastPosition = transform.position;

            // The smoothing factor 1 − e^(−8·dt) keeps the speed's response the same at any frame
            // rate.
            _speed = Mathf.Lerp(_speed,
                Time.deltaTime > 0f ? step.magnitude / Time.deltaTime : 0f,
                1f - Mathf.Exp(-8f * Time.deltaTime));

            // Attack while biting, gallop when fast, walk while moving,
            // idle otherwise.
            if (Time.time < _biteUntil)
            {
                Play("Attack", 1.3f, 0.08f);
            }
            else if (_speed > 2.6f)
            {
                // The playback rate is speed over the clip's own speed. For example, 6 m/s plays
                // the gallop at 1.0.
                Play("Gallop", Mathf.Clamp(_speed / GallopClipSpeed, 0.6f, 1.6f), 0.15f);
            }
            else if (_speed > 0.2f)
            {
                Play("Walk", Mathf.Clamp(_speed / WalkClipSpeed, 0.6f, 1.8f), 0.25f);
            }
            else
            {
                if (Time.time >= _nextIdle)
                {
                    float r = Random.value;
                    // The idle is Idle 50%, Idle_2 30% and HeadLow 20%, re-rolled every 4–9 s.
                    _idle = r < 0.5f ? "Idle" : r < 0.8f ? "Idle_2" : "Idle_2_HeadLow";
                    _nextIdle = Time.time + Random.Range(4f, 9f);
                }
                Play(_idle, 1f, 0.3f);
            }
        }

        private enum State
        {
            Wild,
            Wary,
            Tamed,
            Guard,
            Recover
        }
    }
}
