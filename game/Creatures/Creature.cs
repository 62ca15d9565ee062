using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using Prinodex.Combat;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// A wild animal: health, death, and a little ground sense.
    ///
    /// Server-authoritative: the server owns health and decides the thinking, each peer builds its own
    /// body, either from an animated model or in code.
    /// </summary>
    public abstract class Creature : NetworkBehaviour, IDamageable
    {
        /// <summary>
        /// Holds every enabled creature on every peer, clients included. OnEnable and OnDisable
        /// keep it, so a disabled creature is absent.
        /// </summary>
        public static readonly List<Creature> All = new();
        /// <summary>
        /// Shared by all creatures, so TryGround keeps no state between calls. One ray keeps at
        /// most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] _groundHits = new RaycastHit[16];

        [SerializeField, Tooltip("Realistic body materials (design/phase-1.md step 9i); without them the "
             + "low-poly body is used.")]
        private CreatureLook _look;

        /// <summary>The species' realistic materials, if a look is set.</summary>
        protected CreatureLook.Species Look => _look != null ? _look.For(Species) : null;

        /// <summary>The eye material, if a look is set.</summary>
        protected Material EyeMaterial => _look != null ? _look.Eye : null;

        [SerializeField, Tooltip("The animated body (a model with an Animator; design/two-islands.md stage 4); "
             + "without it the body is built in code.")]
        private GameObject _model;

        [SerializeField] private float _maxHealth = 30f;
        /// <summary>
        /// The 30 matches the default _maxHealth. OnStartServer sets the real maximum on each
        /// spawn.
        /// </summary>
        public readonly SyncVar<float> _health = new(30f);

        public float Health => _health.Value;
        /// <summary>
        /// Health is clamped at 0, or at 1 when CannotDie holds, so such a creature stays Alive.
        /// </summary>
        public bool Alive => _health.Value > 0f;
        public string DamageName => "a " + Species;
        public bool IsPlayer => false;
        public CreatureSpawner Spawner { get; set; }

        public abstract string Species { get; }
        protected abstract byte CarcassKind { get; }
        protected Transform Body { get; private set; }
        protected Animator Animator { get; private set; }
        protected Vector3 Home { get; private set; }

        protected abstract void Think(float dt);
        protected abstract void BuildBody(Transform body);

        protected virtual bool Walks => true;

        /// <summary>
        /// Every layer except 8 and 9.
        /// </summary>
        protected static int SolidMask => ~((1 << 8) | (1 << 9));

        /// <summary>The animation last asked for, so a body is not refaded every tick.</summary>
        private string _playing;
        private float _reactUntil;

        /// <summary>Asks for an animation, if this body has one. A flinch has priority for a moment.</summary>
        protected void Play(string state, float speed = 1f, float fade = 0.25f)
        {
            // During a flinch every request is dropped, including speed changes.
            if (Animator == null || Time.time < _reactUntil) return;
            Animator.speed = speed;
            // Speed is updated even when the state is unchanged, so a clip keeps following ground
            // speed without restarting its crossfade.
            if (_playing == state) return;
            _playing = state;
            Animator.CrossFadeInFixedTime(state, fade);
        }

        public override void Awake()
        {
            base.Awake();
            _health.OnChange += (previous, next, asServer) =>
            {
                // Flinch on a client when a hit lands and the creature lives on.
                if (!asServer && next < previous && next > 0f && Animator != null)
                {
                    // Play runs before _reactUntil moves, so this flinch is not blocked by itself.
                    // A hit inside an earlier 0.45 s flinch plays nothing new but still extends
                    // the window.
                    Play(Random.value < 0.5f ? "Idle_HitReact_Left" : "Idle_HitReact_Right", 1f, 0.08f);
                    _reactUntil = Time.time + 0.45f;
                }
            };
        }

        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Health is refilled every time the server starts this object.
            _health.Value = _maxHealth;
            // Home is the spawn point, and only the server sets it. Wander targets, leashes and
            // flight all measure from it.
            Home = transform.position;
            TimeManager.OnTick += ServerTick;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Batch mode builds no body, so Body stays null and the subclasses' Update returns
            // early.
            if (Application.isBatchMode) return;
            Transform body = new GameObject("Body").transform;
            body.SetParent(transform, false);
            Body = body;
            if (_model != null)
            {
                // The model may have no Animator. Animator then stays null and Play does nothing.
                Instantiate(_model, body, false);
                Animator = body.GetComponentInChildren<Animator>();
            }
            else
            {
                BuildBody(body);
            }
        }

        private float _nextPerchCheck;

        private void ServerTick()
        {
            if (!IsSpawned) return;
            // Runs at most every 2 s, only for live creatures that walk.
            if (Alive && Walks && Time.time >= _nextPerchCheck)
            {
                _nextPerchCheck = Time.time + 2f;
                GetDown();
            }
            if (Alive) Think((float)TimeManager.TickDelta);
            else DeadThink((float)TimeManager.TickDelta);
        }

        /// <summary>
        /// A creature has no business on a leaf top or a rooftop. If the ground is further down than it can
        /// step, it is set down on it; and if its post was on the same perch, the post moves down too, or it
        /// would walk straight back up.
        /// </summary>
        private void GetDown()
        {
            // Moves only when nothing counted as ground lies within 1.5 m below, yet ground exists
            // within 60 m. TryGround skips trees, so on a tree 8 m up the creature drops the 8 m.
            if (!TryGround(transform.position, out Vector3 down, 0.5f, 1.5f)
                && TryGround(transform.position, out Vector3 ground, 0.5f, 60f))
            {
                Debug.Log($"[Prinodex] A {Species} was up off the ground at {transform.position}: set down "
                          + $"{transform.position.y - ground.y:F1} m lower.");
                // Home moves down only if it lies within 3 m of the creature's current height,
                // i.e. it was set on the same perch.
                if (Mathf.Abs(Home.y - transform.position.y) < 3f)
                    Home = new Vector3(Home.x, ground.y, Home.z);
                transform.position = ground;
            }
        }

        /// <summary>Called every tick while the creature is dead, in place of Think.</summary>
        protected virtual void DeadThink(float dt) { }

        /// <summary>A creature that cannot yet be killed: damage leaves it at 1 health.</summary>
        protected virtual bool CannotDie => false;

        protected void Heal(float amount)
        {
            // Healing a dead creature does nothing. Health never goes above the maximum.
            if (Alive) _health.Value = Mathf.Min(_maxHealth, _health.Value + amount);
        }

        protected float MaxHealth => _maxHealth;

        /// <summary>
        /// The floor of 1 means this call cannot kill.
        /// </summary>
        protected void SetHealth(float health) => _health.Value = Mathf.Clamp(health, 1f, _maxHealth);

        public bool ApplyDamage(DamageInfo info)
        {
            // Damage is applied only on the server. A hit on a dead creature returns false, so Die
            // runs once.
            if (!IsServerStarted || !Alive) return false;
            // At 30 health, 18 damage leaves 12. With CannotDie, 5 health and 18 damage leaves 1.
            _health.Value = Mathf.Max(CannotDie ? 1f : 0f, _health.Value - info.Amount);
            Debug.Log($"[Prinodex] {Capitalised(Species)} hit for {info.Amount:F0}: {_health.Value:F0} health.");
            // OnHurt runs on the killing blow too, before Die.
            OnHurt(info);
            if (!Alive) Die();
            return true;
        }

        protected virtual void OnHurt(DamageInfo info) { }

        protected virtual void Die()
        {
            Debug.Log($"[Prinodex] {Capitalised(Species)} died at {transform.position}.");
            if (Spawner != null)
            {
                // Only spawner-owned creatures leave a carcass or get replaced. Without a spawner
                // the creature just despawns.
                Spawner.SpawnCarcass(CarcassKind, CarcassPosition(), transform.rotation);
                Spawner.Gone(this);
            }
            Despawn();
        }

        protected virtual Vector3 CarcassPosition()
        {
            // Searches from 4 m above down to 12 m below. If nothing is found, the carcass goes at
            // the creature's own position.
            return TryGround(transform.position, out Vector3 ground, 4f, 12f) ? ground : transform.position;
        }

        protected static bool TryGround(Vector3 position, out Vector3 ground, float up = 4f, float down = 12f)
        {
            // The ray covers up + down metres. The nearest hit that is not a tree wins, and ground
            // stays at position when nothing is hit.
            int hits = Physics.RaycastNonAlloc(position + Vector3.up * up, Vector3.down, _groundHits,
                up + down, SolidMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            ground = position;
            for (int i = 0; i < hits; i++)
                if (_groundHits[i].distance < best && _groundHits[i].collider.GetComponent<IsleTree>() == null)
                {
                    best = _groundHits[i].distance;
                    ground = _groundHits[i].point;
                }
            return best < float.MaxValue;
        }

        protected static LagTarget NearestPlayer(Vector3 from, float range, out float distance)
        {
            LagTarget best = null;
            // Distance starts at range, so only players strictly closer count. If none is found,
            // distance comes back as range.
            distance = range;
            foreach (LagTarget target in LagTarget.All)
                if (target != null && target.Damageable != null && target.Damageable.IsPlayer)
                {
                    float d = Vector3.Distance(target.transform.position, from);
                    if (d < distance)
                    {
                        best = target;
                        distance = d;
                    }
                }
            return best;
        }

        /// <summary>Tame companions circle their owner rather than crowding onto one spot: a turn along the
        /// side the other tamed creatures nearby leave clear.</summary>
        protected Vector3 CompanionRoom(Vector3 owner)
        {
            Vector3 toOwner = owner - transform.position;
            toOwner.y = 0f;
            // Side is horizontal and perpendicular to the owner direction. Right on top of the
            // owner, the creature's own right is used.
            Vector3 side = toOwner.sqrMagnitude > 0.001f
                ? Vector3.Cross(Vector3.up, toOwner.normalized) : transform.right;
            float bias = 0f;
            foreach (Creature other in All)
            {
                if (other == this || !other.Alive) continue;
                if (other is not ITameable mate || !mate.Tamed) continue;
                Vector3 away = transform.position - other.transform.position;
                away.y = 0f;
                float gap = away.magnitude;
                if (gap >= 1.5f) continue;
                float sideways = Vector3.Dot(away, side);
                float close = 1f - gap / 1.5f;
                // The weight falls from 1 at zero gap to 0 at 1.5 m, with a floor of 0.25; a 0.6 m
                // gap gives 0.6. A mate straight ahead or behind is split by ObjectId so the two
                // go opposite ways.
                bias += (Mathf.Abs(sideways) > 0.05f ? Mathf.Sign(sideways) : (ObjectId < other.ObjectId ? -1f : 1f))
                    * Mathf.Max(close, 0.25f);
            }
            // The clamp keeps the result no longer than side itself, however many mates crowd in.
            return side * Mathf.Clamp(bias, -1f, 1f);
        }

        /// <summary>Turns the body to face a direction, eased.</summary>
        protected void Face(Vector3 direction, float dt, float turnSpeed = 6f)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) return;
            Quaternion target = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // The fraction 1 − e^(−turnSpeed·dt) does not depend on tick rate. At 6 and 0.02 s it
            // turns about 11% of the remaining angle.
            transform.rotation = Quaternion.Slerp(transform.rotation, target, 1f - Mathf.Exp(-turnSpeed * dt));
        }

        /// <summary>
        /// Null or empty text is returned unchanged.
        /// </summary>
        private static string Capitalised(string text)
            => string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text[1..];
    }
}
