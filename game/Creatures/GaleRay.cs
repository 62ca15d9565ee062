/*
 * A flying predator that runs as a small state machine. Think hands the current state to Patrol,
 * Dive or Escape; each of these only changes _velocity through Steer, and Think then moves the
 * transform by that velocity and turns it to face it. Patrol circles Home and, once the dive
 * cooldown has passed, searches for an exposed player at most once a second. Finding one switches
 * to Dive, and a strike, a lost target, a timeout or an injury all pass through StartEscape, which
 * sets a fresh cooldown. Die switches to Falling, which DeadThink runs under gravity until it
 * lands or drops out of the world, while Update animates banking and flapping from the observed
 * movement.
 */
using FishNet.Object;
using UnityEngine;
using Prinodex.Combat;

namespace Prinodex.Creatures
{
    // A ray of the open sky. It banks lazy circles high over the reef and
    // owns the territory; a player who comes over the rim too exposed is
    // hunted. It dives at 22 m/s, strikes once, and climbs away. Cover
    // overhead keeps it off you.
    public sealed class GaleRay : Creature
    {
        /// <summary>
        /// Falling has no case in Think's switch; only DeadThink acts on it.
        /// </summary>
        private enum State { Patrol, Dive, Escape, Falling }

        /// <summary>
        /// At PatrolSpeed 9 the orbit turns at 9/32 ≈ 0.28 rad/s, so one lap takes about 22 s.
        /// </summary>
        private const float PatrolRadius = 32f;
        private const float PatrolSpeed = 9f;
        private const float DiveSpeed = 22f;
        private const float EscapeSpeed = 11f;
        /// <summary>
        /// FindPrey uses this as its starting best distance, so a target must be strictly closer
        /// than 45 m to the ray.
        /// </summary>
        private const float HuntRange = 45f;
        private const float HitDistance = 1.6f;
        private const float Damage = 6f;
        private const float Knock = 7f;
        /// <summary>
        /// A dive that has not connected within 6 s breaks off into an escape.
        /// </summary>
        private const float DiveTimeout = 6f;
        private const float EscapeSeconds = 3f;
        /// <summary>
        /// Counted from StartEscape, so the 3 s escape falls inside it, and the next search comes
        /// at least 18 s after a strike.
        /// </summary>
        private const float Cooldown = 18f;
        /// <summary>
        /// This is the length of the upward ray cast from 1.1 m above the target; any solid hit
        /// inside it counts as cover.
        /// </summary>
        private const float CoverHeight = 5f;    // ledges and cliffs shelter you
        /// <summary>
        /// This is measured from Home, not from the ray.
        /// </summary>
        private const float TerritoryReach = 62f;

        /// <summary>
        /// This starts as Patrol, the enum's zero value.
        /// </summary>
        private State _state;
        /// <summary>
        /// One deadline is shared by two states: it ends the dive in Dive and ends the climb-out in
        /// Escape.
        /// </summary>
        private float _until;
        private float _nextDive;
        private float _angle;
        /// <summary>
        /// This throttles prey searches to one per second.
        /// </summary>
        private float _nextLook;
        private Vector3 _velocity;
        private LagTarget _prey;
        private Vector3 _preyLast;
        /// <summary>
        /// A smoothed estimate of the prey's velocity, used to lead the dive.
        /// </summary>
        private Vector3 _preyVelocity;

        protected override bool Walks => false;
        public override string Species => "gale-ray";
        protected override byte CarcassKind => Carcass.GaleRayKind;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Each object starts at a different orbit phase: ObjectId 3 gives 5.1 rad, and
            // ObjectId 4 gives 6.8 − 2π ≈ 0.52 rad.
            _angle = ObjectId * 1.7f % (2 * Mathf.PI);
            _nextDive = Time.time + 8f;
        }

        protected override void Think(float dt)
        {
            // In any state without a case here, _velocity is left as it was before the move below.
            switch (_state)
            {
                case State.Patrol: Patrol(dt); break;
                case State.Dive: Dive(dt); break;
                case State.Escape: Escape(dt); break;
            }

            transform.position += _velocity * dt;
            FaceVelocity(dt);
        }

        private void Patrol(float dt)
        {
            // A wide, slow orbit at cruising altitude. Rays do not hurry.
            _angle += (PatrolSpeed / PatrolRadius) * dt;
            // The bob adds ±3 m of height at twice the orbit frequency.
            float bob = Mathf.Sin(_angle * 2f) * 3f;
            Vector3 goal = Home + new Vector3(Mathf.Cos(_angle), 0f, Mathf.Sin(_angle)) * PatrolRadius + Vector3.up * bob;
            // The goal point keeps advancing around the circle, and with agility 1.2 the ray
            // trails behind it.
            Steer(goal - transform.position, PatrolSpeed, 1.2f, dt);

            if (Time.time >= _nextDive && Time.time >= _nextLook)
            {
                // This is set before searching, so a failed search waits a full second before
                // trying again.
                _nextLook = Time.time + 1f;
                _prey = FindPrey();
                if (_prey != null)
                {
                    _preyLast = _prey.transform.position;
                    // The velocity estimate starts from rest, so Dive's smoothing builds up from
                    // zero.
                    _preyVelocity = Vector3.zero;
                    _state = State.Dive;
                    _until = Time.time + DiveTimeout;
                    Debug.Log("[Prinodex] A gale-ray is diving at " + _prey.Damageable.DamageName + ".");
                }
            }
        }

        private LagTarget FindPrey()
        {
            LagTarget best = null;
            // Each accepted target shrinks bestDist, so the result is the nearest exposed player
            // within 45 m of the ray and under 62 m from Home, or null.
            float bestDist = HuntRange;
            foreach (LagTarget target in LagTarget.All)
            {
                if (target == null || target.Damageable == null || !target.Damageable.IsPlayer) continue;
                float d = Vector3.Distance(target.transform.position, transform.position);
                float fromHome = Vector3.Distance(target.transform.position, Home);
                if (d >= bestDist || fromHome >= TerritoryReach || !Exposed(target)) continue;
                best = target;
                bestDist = d;
            }

            return best;
        }

        private static bool Exposed(LagTarget target)
        {
            // Triggers are ignored, so trigger volumes never count as cover.
            Vector3 from = target.transform.position + Vector3.up * 1.1f;
            return !Physics.Raycast(from, Vector3.up, CoverHeight, SolidMask, QueryTriggerInteraction.Ignore);
        }

        private void Dive(float dt)
        {
            // The dive ends if the prey is gone, time is up, the prey is under cover, or it is
            // beyond the territory. Here the territory test is strict (>), while FindPrey rejects
            // at 62 m or more.
            bool lost = _prey == null || Time.time >= _until
                        || !Exposed(_prey)
                        || Vector3.Distance(_prey.transform.position, Home) > TerritoryReach;
            if (lost)
            {
                StartEscape();
                return;
            }

            Vector3 now = _prey.transform.position;
            // This is a finite-difference velocity, smoothed with 30% weight on the newest sample.
            _preyVelocity = Vector3.Lerp(_preyVelocity, (now - _preyLast) / dt, 0.3f);
            _preyLast = now;

            Vector3 target = now + Vector3.up * 0.4f;
            // This vector points at the raised point rather than the led one; its length sets the
            // lead time and drives the hit test.
            Vector3 toTarget = target - transform.position;
            // Lead the shot a little — but not so much it curves under the man.
            Vector3 aimAt = target + _preyVelocity * Mathf.Min(1.5f, toTarget.magnitude / DiveSpeed);

            // The lead time is distance / 22 capped at 1.5 s, so at 20 m the aim moves 0.91 s
            // ahead, and the cap applies from 33 m out. Agility 5 turns the dive far harder than
            // patrol's 1.2.
            Steer(aimAt - transform.position, DiveSpeed, 5f, dt);

            // StartEscape follows a hit at once, so each dive strikes at most once.
            if (toTarget.magnitude <= HitDistance)
            {
                // The tail's follow-through carries the same way the body ran.
                Vector3 knock = new Vector3(_velocity.x, 0f, _velocity.z).normalized * Knock + Vector3.up * 2f;
                // The impulse is the ray's horizontal heading scaled to 7, plus 2 upward.
                // AttackerId is set to -1.
                _prey.Damageable.ApplyDamage(new DamageInfo
                {
                    Amount = Damage,
                    Impulse = knock,
                    Point = target,
                    AttackerId = -1,
                });
                Debug.Log("[Prinodex] A gale-ray struck " + _prey.Damageable.DamageName + ".");
                StartEscape();
            }
        }

        private void StartEscape()
        {
            _state = State.Escape;
            _until = Time.time + EscapeSeconds;
            // The cooldown restarts on every escape, including ones caused by a lost target or an
            // injury.
            _nextDive = Time.time + Cooldown;
            // Clearing the prey here is what ends tracking; Patrol picks a fresh target later.
            _prey = null;
        }

        private void Escape(float dt)
        {
            // A ray does not turn and fight. It climbs out away from the man
            // and settles back into its patrol.
            Vector3 away = new Vector3(_velocity.x, 0f, _velocity.z).normalized;
            // When the ray has almost no horizontal speed, its facing supplies the climb
            // direction.
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            // The desired direction is 10 out and 6 up, a climb of about 31°.
            Steer(away * 10f + Vector3.up * 6f, EscapeSpeed, 2f, dt);

            // Patrol then steers back toward its moving orbit point.
            if (Time.time >= _until) _state = State.Patrol;
        }

        private void Steer(Vector3 toward, float speed, float agility, float dt)
        {
            // A near-zero direction keeps the current velocity as the goal, so steering changes
            // nothing.
            Vector3 want = toward.sqrMagnitude > 0.001f ? toward.normalized * speed : _velocity;
            // This blend holds the same rate at any frame rate: with agility 5 and dt 0.02,
            // velocity moves about 9.5% of the way to the goal.
            _velocity = Vector3.Lerp(_velocity, want, 1f - Mathf.Exp(-agility * dt));
        }

        private void FaceVelocity(float dt)
        {
            // This avoids a LookRotation on a near-zero vector.
            if (_velocity.sqrMagnitude < 0.1f) return;
            Quaternion face = Quaternion.LookRotation(_velocity.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, face, 1f - Mathf.Exp(-5f * dt));
        }

        // Hurt but still alive: break off and climb away.
        protected override void OnHurt(DamageInfo info)
        {
            // Escaping also restarts the 18 s cooldown, so a wounded ray stays out of dives for a
            // while.
            if (Alive) StartEscape();
        }

        // Shot out of the sky: stop the aerobatics and fall for the reef floor.
        protected override void Die()
        {
            Debug.Log($"[Prinodex] A gale-ray was shot down at {transform.position}.");
            // base.Die is not called here; it runs from DeadThink on landing. The velocity change
            // below halves horizontal speed and drops any climb: (10, 5, −4) becomes (5, 0, −2).
            _state = State.Falling;
            // Keep some forward speed so it falls more like a glider than a stone.
            _velocity = new Vector3(_velocity.x * 0.5f, Mathf.Min(_velocity.y, 0f), _velocity.z * 0.5f);
        }

        protected override void DeadThink(float dt)
        {
            // Landing resets the state to Patrol, so later calls return here immediately.
            if (_state != State.Falling) return;

            // Falling uses a gravity of 18 m/s².
            _velocity += Vector3.down * (18f * dt);
            Vector3 step = _velocity * dt;
            // The cast covers this step plus 0.5 m, so a fast fall cannot pass through ground
            // between steps.
            if (Physics.Raycast(transform.position, step.normalized, out RaycastHit hit,
                                step.magnitude + 0.5f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                // Leaving Falling before base.Die stops DeadThink from landing twice.
                _state = State.Patrol;
                base.Die();
                return;
            }

            transform.position += step;
            // Below −80 m the body counts as lost; this path never calls base.Die.
            if (transform.position.y < -80f)
            {
                Debug.Log("[Prinodex] A gale-ray fell into the depths.");
                if (Spawner != null) Spawner.Gone(this);
                Despawn();
            }
        }

        /// <summary>
        /// After a landing this is the hit point.
        /// </summary>
        protected override Vector3 CarcassPosition() => transform.position;

        protected override void BuildBody(Transform body)
        {
            CreatureLook.Species look = Look;
            // Without a shared look, the body is built from primitives instead.
            if (look != null)
            {
                BuildRealBody(body, look, EyeMaterial);
                return;
            }

            Color fin = new Color(0.40f, 0.62f, 0.72f);
            Color belly = new Color(0.82f, 0.90f, 0.92f);
            Color dark = new Color(0.12f, 0.15f, 0.18f);

            // The fallback body is built in local space with +z forward, which matches the facing
            // set by LookRotation: a flat wing disc, belly, angled tips, a long thin tail and two
            // eyes.
            CreatureBodies.Blob(body, "Wings", Vector3.zero, new Vector3(2.8f, 0.32f, 1.7f), fin, 31, 0.08f);
            CreatureBodies.Blob(body, "Belly", new Vector3(0f, -0.08f, 0.05f), new Vector3(1.6f, 0.20f, 1.3f), belly, 32, 0.08f);
            CreatureBodies.Box(body, "Tip L", new Vector3(-1.5f, 0.02f, -0.15f), new Vector3(0.5f, 0.06f, 0.35f), fin, Quaternion.Euler(0f, 25f, 0f));
            CreatureBodies.Box(body, "Tip R", new Vector3(1.5f, 0.02f, -0.15f), new Vector3(0.5f, 0.06f, 0.35f), fin, Quaternion.Euler(0f, -25f, 0f));
            CreatureBodies.Box(body, "Tail", new Vector3(0f, 0f, -1.6f), new Vector3(0.07f, 0.07f, 1.8f), fin, default(Quaternion));
            CreatureBodies.Box(body, "Eye L", new Vector3(-0.22f, 0.12f, 0.72f), new Vector3(0.06f, 0.05f, 0.04f), dark, default(Quaternion));
            CreatureBodies.Box(body, "Eye R", new Vector3(0.22f, 0.12f, 0.72f), new Vector3(0.06f, 0.05f, 0.04f), dark, default(Quaternion));
        }

        // The same gale-ray, built from its shared look.
        public static void BuildRealBody(Transform body, CreatureLook.Species look, Material eye)
        {
            // One sphere mesh serves both eyes, each scaled to 0.08.
            Mesh ball = RealBodies.Sphere;
            // Back on the upper surface, belly down.
            Renderer wings = RealBodies.Part(body, "Wings", RealBodies.RayBody(3.2f, 2.4f),
                look.Body, Vector3.zero, Vector3.one, default(Quaternion)).GetComponent<MeshRenderer>();
            // The single material passed to Part is replaced with two: body, then belly.
            wings.sharedMaterials = new[] { look.Body, look.Belly };
            RealBodies.Part(body, "Tail", RealBodies.Tail(2.2f, 0.07f, 0.25f), look.Face,
                new Vector3(0f, 0f, -0.95f), Vector3.one, default(Quaternion));
            RealBodies.Part(body, "Eye L", ball, eye, new Vector3(-0.26f, 0.12f, 0.78f), Vector3.one * 0.08f, default(Quaternion));
            RealBodies.Part(body, "Eye R", ball, eye, new Vector3(0.26f, 0.12f, 0.78f), Vector3.one * 0.08f, default(Quaternion));
        }

        // A glide, not a flight: the body banks into the turn it is already
        // making and the wings beat slowly.
        private Vector3 _lastPosition;
        /// <summary>
        /// _flap is the wingbeat phase in radians, and _bank is the current roll in degrees.
        /// </summary>
        private float _flap, _bank;

        /// <summary>
        /// This reads only the transform, so it animates whatever motion the transform shows,
        /// whatever set it.
        /// </summary>
        private void Update()
        {
            if (Body == null) return;
            // Speed comes from the frame-to-frame displacement; the Max keeps a zero deltaTime
            // from dividing by zero.
            Vector3 move = (transform.position - _lastPosition) / Mathf.Max(Time.deltaTime, 0.001f);
            _lastPosition = transform.position;

            // Moving 10° to the right of facing gives turn 10 and a bank target of −20°, clamped
            // to ±35°.
            float turn = Vector3.SignedAngle(transform.forward, move.sqrMagnitude > 0.01f ? move : transform.forward, Vector3.up);
            _bank = Mathf.Lerp(_bank, Mathf.Clamp(-turn * 2f, -35f, 35f), Time.deltaTime * 3f);
            // At 2.2 rad/s one wingbeat takes about 2.9 s.
            _flap += Time.deltaTime * 2.2f;

            Body.localRotation = Quaternion.Euler(0f, 0f, _bank + Mathf.Sin(_flap) * 6f);
            // The vertical scale pulses ±15% at twice the flap rate.
            Body.localScale = new Vector3(1f, 1f + Mathf.Sin(_flap * 2f) * 0.15f, 1f);
        }
    }
}
