using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// The herd beast: a horned stag that grazes and wanders near home. A player that
    /// comes close startles it and its nearby herd into running. Hurt while it still
    /// has more than 40% of its health, it charges a player near where the blow came
    /// from; otherwise it runs. A stag cornered while fleeing turns and charges.
    /// </summary>
    public class Stag : Creature
    {
        private enum State
        {
            Graze,
            Wander,
            Flee,
            Charge
        }

        private const float WanderRadius = 14f;
        private const float PairDistance = 16f;
        private const float FleeSeconds = 5f;
        private const float ChargeSeconds = 3.5f;
        private const float CornerDistance = 6f;
        private const float HitDistance = 2f;
        private const float Knock = 7f;
        /// <summary>
        /// Hurt above 40% of its maximum, it charges. With 30 maximum health, that means above 12.
        /// </summary>
        private const float FightLeft = 0.4f;

        // Clips: Idle, Walk, Gallop, Eating, Idle_Headlow, Attack_Headbutt. The moving
        // clip is picked and scaled by the animal's ground speed.
        private const float WalkClipSpeed = 1.4f;
        /// <summary>
        /// FleeSpeed defaults to this, so a fleeing stag plays Gallop at speed 1.
        /// </summary>
        private const float GallopClipSpeed = 6.5f;

        private State _state;
        private float _until;
        private Vector3 _target;
        private Vector3 _fleeFrom;
        private LagTarget _foe;
        private int _blocked;
        private System.Random _random;
        private string _idle = "Eating";

        private Vector3 _lastPosition;
        private float _speed;
        private float _nextIdle;
        private float _strikeUntil;
        /// <summary>
        /// Synced so clients show plain Idle while the stag is alarmed.
        /// </summary>
        public readonly SyncVar<bool> _startled = new();

        protected virtual float WalkSpeed => 1.3f;
        protected virtual float FleeSpeed => GallopClipSpeed;
        protected virtual float ChargeSpeed => 7.5f;
        protected virtual float StartleDistance => 11f;
        protected virtual float Damage => 18f;

        public override string Species => "stag";
        protected override byte CarcassKind => Carcass.StagKind;
        public bool Charging => _state == State.Charge;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Seeded from ObjectId, so stags differ from each other but each repeats its choices
            // for the same id.
            _random = new System.Random(ObjectId * 11 + 7);
            if (TryGround(transform.position, out var ground, up: 2f, down: 40f))
            {
                transform.position = ground;
            }
            // The first wander starts within 0–4 s, so a herd does not set off in step.
            _until = Time.time + (float)_random.NextDouble() * 4f;
        }

        protected override void Think(float dt)
        {
            if (_state != State.Flee && _state != State.Charge
                && NearestPlayer(transform.position, StartleDistance, out var _) is { } player)
            {
                Startle(player.transform.position);
            }

            switch (_state)
            {
                case State.Graze:
                    if (Time.time >= _until)
                    {
                        var angle = _random.NextDouble() * Mathf.PI * 2f;
                        // Distance is linear in the random value, so targets fall near Home more
                        // often than they would in a uniform disc.
                        _target = Home + new Vector3(Mathf.Cos((float)angle), 0f, Mathf.Sin((float)angle))
                                       * (float)_random.NextDouble() * WanderRadius;
                        _state = State.Wander;
                    }
                    break;
                case State.Wander:
                    var toward = _target - transform.position;
                    toward.y = 0f;
                    // Reaching the target within 0.5 m, or being blocked, starts 5–11 s of
                    // grazing.
                    if (toward.magnitude < 0.5f || !Step(toward, WalkSpeed, dt))
                    {
                        _state = State.Graze;
                        _until = Time.time + 5f + (float)_random.NextDouble() * 6f;
                    }
                    break;
                case State.Flee:
                    // Run away from whatever startled it until the flight time is up.
                    var away = transform.position - _fleeFrom;
                    away.y = 0f;
                    if (Step(away, FleeSpeed, dt))
                    {
                        _blocked = 0;
                    }
                    else
                    {
                        // Counts blocked ticks in a row. Charging needs more than 3, so the 4th,
                        // with a player within 6 m.
                        _blocked++;
                        // Blocked for a while with a player close by: it is cornered and charges.
                        if (NearestPlayer(transform.position, CornerDistance, out _) is { } foe
                            && _blocked > 3)
                        {
                            StartCharge(foe);
                            break;
                        }
                        // The fallback step toward Home happens in the same tick.
                        Step(Home - transform.position, FleeSpeed, dt);
                    }
                    // Once the flight ends it grazes for 2 s before wandering again.
                    if (Time.time >= _until)
                    {
                        _state = State.Graze;
                        _startled.Value = false;
                        _until = Time.time + 2f;
                    }
                    break;
                case State.Charge:
                    ThinkCharge(dt);
                    break;
            }
        }

        private void ThinkCharge(float dt)
        {
            // A charge ends on a lost foe or after 3.5 s. It then flees away from _fleeFrom.
            if (_foe == null || _foe.Damageable == null || Time.time >= _until)
            {
                Run(_fleeFrom);
                return;
            }

            var toward = _foe.transform.position - transform.position;
            toward.y = 0f;

            if (toward.magnitude <= HitDistance)
            {
                // 7 toward the foe plus 3 upward. A foe due north gets (0, 3, 7).
                var impulse = toward.normalized * Knock + Vector3.up * 3f;
                _foe.Damageable.ApplyDamage(new DamageInfo
                {
                    Amount = Damage,
                    Impulse = impulse,
                    Point = _foe.transform.position + Vector3.up,
                    AttackerId = -1,
                    AttackerPosition = transform.position
                });
                Debug.Log($"[Prinodex] A {Species} headbutted {_foe.Damageable.DamageName}.");
                // Strike is an ObserversRpc, so every client plays the headbutt for 0.7 s.
                Strike();
                Run(_foe.transform.position); // on past, so it does not stand over you
                return;
            }

            if (!Step(toward, ChargeSpeed, dt))
            {
                // Met a wall first: turn and run.
                Run(_foe.transform.position);
            }
        }

        private void StartCharge(LagTarget foe)
        {
            _state = State.Charge;
            _foe = foe;
            _until = Time.time + ChargeSeconds;
            _startled.Value = true;
            _blocked = 0;
            Debug.Log($"[Prinodex] A {Species} at {transform.position} turned to charge.");
        }

        private void Run(Vector3 from)
        {
            _state = State.Flee;
            _foe = null;
            _fleeFrom = from;
            _until = Time.time + FleeSeconds;
            _startled.Value = true;
        }

        private bool Step(Vector3 direction, float speed, float dt)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            direction.Normalize();
            // At 6.5 m/s and a 0.02 s tick, one step is 0.13 m.
            var next = transform.position + direction * (speed * dt);
            // Both the next spot and the ground a little further ahead must be walkable.
            if (!TryGround(next, out var ground, up: 2f, down: 3f)
                || !TryGround(next + direction * 2.5f, out var _, up: 2f, down: 3f))
            {
                return false;
            }
            // Each step snaps the stag to the ground height found.
            transform.position = ground;
            Face(direction, dt, 7f);
            return true;
        }

        private void Startle(Vector3 from, bool warnPair = true)
        {
            if (_state == State.Flee || _state == State.Charge)
            {
                return;
            }
            Run(from);
            // One startled stag warns the others of its kind nearby.
            if (!warnPair)
            {
                return;
            }
            foreach (var creature in All)
            {
                // Only stags of the exact same type within 16 m are warned. Subclasses warn only
                // their own kind.
                if (creature is Stag stag && stag != this && stag.GetType() == GetType()
                    && Vector3.Distance(stag.transform.position, transform.position) < PairDistance)
                {
                    // Warned ones do not pass the warning on.
                    stag.Startle(from, warnPair: false);
                }
            }
        }

        protected override void OnHurt(DamageInfo info)
        {
            // Charge a player close to where the blow came from while it still has the
            // strength and the attacker is near; otherwise run.
            var from = info.AttackerPosition != Vector3.zero ? info.AttackerPosition : info.Point;
            // Looks for a player within 3 m of the blow's origin. A zero AttackerPosition is
            // treated as unknown, and Point is used instead.
            var near = NearestPlayer(from, 3f, out _);
            if (Health > MaxHealth * FightLeft && near != null
                && Vector3.Distance(from, transform.position) < 25f)
            {
                StartCharge(near);
            }
            else
            {
                // Startle returns early while fleeing or charging. Setting Graze first forces a
                // fresh flight away from this blow.
                _state = State.Graze;
                Startle(from);
            }
        }

        [ObserversRpc]
        private void Strike()
        {
            _strikeUntil = Time.time + 0.7f;
        }

        protected override void BuildBody(Transform body)
        {
        }

        private void Update()
        {
            if (Body == null)
            {
                return;
            }
            var step = transform.position - _lastPosition;
            step.y = 0f;
            _lastPosition = transform.position;
            // Speed comes from actual movement, so it works on clients that only see the
            // replicated transform. The easing does not depend on frame rate.
            _speed = Mathf.Lerp(_speed, Time.deltaTime > 0f
                ? step.magnitude / Time.deltaTime : 0f, 1f - Mathf.Exp(-8f * Time.deltaTime));

            if (Time.time < _strikeUntil)
            {
                Play("Attack_Headbutt", 1.2f, 0.1f);
            }
            else if (_speed > 3f)
            {
                // A gallop at 6.5 m/s plays at speed 1; a charge at 7.5 plays at about 1.15.
                Play("Gallop", Mathf.Clamp(_speed / GallopClipSpeed, 0.6f, 1.5f), 0.15f);
            }
            else if (_speed > 0.25f)
            {
                Play("Walk", Mathf.Clamp(_speed / WalkClipSpeed, 0.6f, 1.6f), 0.25f);
            }
            else
            {
                if (Time.time >= _nextIdle)
                {
                    var pick = UnityEngine.Random.value;
                    // About 55% Eating, 25% head low and 20% plain Idle, re-picked every 5–11 s.
                    _idle = pick < 0.55f ? "Eating" : pick < 0.8f ? "Idle_Headlow" : "Idle";
                    _nextIdle = Time.time + UnityEngine.Random.Range(5f, 11f);
                }
                Play(_startled.Value ? "Idle" : _idle, 1f, 0.4f);
            }
        }
    }

    /// <summary>Checks for and takes bait from an inventory. The bait names are item ids;
    /// taking the bait takes one of the first one held, and a missing inventory takes nothing.</summary>
    public static class Taming
    {
        /// <summary>
        /// Bait ids are checked in order. An empty array returns false.
        /// </summary>
        public static bool HasBait(IInventory inventory, string[] bait)
        {
            if (inventory == null)
            {
                return false;
            }
            foreach (var id in bait)
            {
                if (inventory.Count(id) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool TakeBait(IInventory inventory, string[] bait)
        {
            if (inventory == null)
            {
                return false;
            }
            foreach (var id in bait)
            {
                if (inventory.Count(id) > 0)
                {
                    // Only the first held id is taken, and Take's result is returned. Later ids
                    // are not tried if it fails.
                    return inventory.Take(id, 1);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The pack hunter. It roams near home until it notices a player or a tamed hound,
    /// then calls nearby pack members; they circle the prey and take turns lunging for
    /// a bite. Prey kept near a fire is circled at a distance, and after a while the
    /// pack gives up and ignores that prey for some time. Hurt below 30% of its health,
    /// it runs home.
    /// </summary>
    public sealed class Thornjaw : Creature
    {
        private enum State
        {
            Roam,       // wandering near home
            Stalk,      // circling the prey
            Lunge,      // one charge
            Fall,       // back off after it
            Flee,       // badly hurt: running home
            Retreat     // gave up on the prey
        }

        private const float WalkSpeed = 1.6f;
        private const float CircleSpeed = 3.6f;
        private const float LungeSpeed = 8.5f;
        private const float FleeSpeed = 7f;
        private const float NoticeDistance = 24f;
        private const float PackDistance = 26f;
        /// <summary>
        /// The leash measures the prey's distance from Home. The jaw itself gives up beyond 60 m
        /// from Home, in LostPrey.
        /// </summary>
        private const float Leash = 50f;       // never chases further than this from home
        private const float RoamRadius = 12f;
        private const float CircleRadius = 7.5f;
        private const float BiteDistance = 1.8f;
        private const float Damage = 11f;
        private const float Knock = 4f;
        private const float FireFear = 8.5f;
        private const float HeldOffSeconds = 12f;
        private const float ForgetSeconds = 25f;     // after giving up, it will not chase that one again for this long
        private const float FleeSeconds = 10f;
        private const float WeakLeft = 0.3f;
        private const float RetreatSeconds = 5f;
        private const float AvoidDistance = 3f;

        // Clips: Attack, Gallop, Idle, Idle_2_HeadLow, Walk. The moving clip follows
        // the animal's ground speed.
        private const float WalkClipSpeed = 1.3f;
        private const float GallopClipSpeed = 6.5f;

        private State _state;
        private LagTarget _prey;
        private float _until;
        private float _heldOff;
        private float _ignoreUntil;
        private Vector3 _target;
        private Vector3 _retreatFrom;
        private float _orbit = 1f;          // circling sign, so pack members alternate
        private System.Random _random;
        private LagTarget _ignored;
        private string _idle = "Idle";

        private Vector3 _lastPosition;
        private float _speed;
        private float _biteUntil;
        private float _nextIdle;
        public readonly SyncVar<bool> _hunting = new();

        public override string Species => "thornjaw";
        protected override byte CarcassKind => Carcass.ThornjawKind;
        public bool Hunting => _state == State.Stalk || _state == State.Lunge || _state == State.Fall;
        public LagTarget Prey => _prey;

        public override void OnStartServer()
        {
            base.OnStartServer();
            _random = new System.Random(ObjectId * 17 + 11);
            if (TryGround(transform.position, out var ground, up: 2f, down: 40f))
            {
                transform.position = ground;
            }
            // The circling direction is drawn once per jaw, so pack members tend to circle
            // opposite ways.
            _orbit = _random.NextDouble() < 0.5 ? 1f : -1f;
        }

        private static bool IsPrey(LagTarget t)
        {
            // Prey means players and tamed hounds that are not inside a shipyard field.
            return t != null && t.Damageable != null
                && (t.Damageable.IsPlayer || t.Damageable is Hound h && h.Tamed)
                && ShipyardField.Around(t.transform.position) == null;
        }

        private LagTarget NearestPrey(float range)
        {
            LagTarget best = null;
            var bestDistance = range;
            foreach (var t in LagTarget.All)
            {
                // Only one ignored prey is remembered at a time; a new GiveUp with forget replaces
                // it.
                if (!IsPrey(t) || (t == _ignored && Time.time < _ignoreUntil))
                {
                    continue;
                }
                if (Vector3.Distance(t.transform.position, Home) > Leash)
                {
                    continue;
                }
                var d = Vector3.Distance(t.transform.position, transform.position);
                if (d < bestDistance)
                {
                    best = t;
                    bestDistance = d;
                }
            }
            return best;
        }

        protected override void Think(float dt)
        {
            switch (_state)
            {
                case State.Roam:
                    ThinkRoam(dt);
                    break;
                case State.Retreat:
                    ThinkRetreat(dt);
                    break;
                case State.Stalk:
                    ThinkStalk(dt);
                    break;
                case State.Lunge:
                    ThinkLunge(dt);
                    break;
                case State.Fall:
                    ThinkFall(dt);
                    break;
                case State.Flee:
                    ThinkFlee(dt);
                    break;
            }
            // Sent to clients so their idle clip stays plain Idle while hunting.
            _hunting.Value = Hunting;
        }

        private void ThinkRoam(float dt)
        {
            var prey = NearestPrey(NoticeDistance);
            if (prey != null)
            {
                Hunt(prey, callPack: true);
                return;
            }

            if (Time.time >= _until)
            {
                var angle = _random.NextDouble() * Mathf.PI * 2f;
                _target = Home + new Vector3(Mathf.Cos((float)angle), 0f, Mathf.Sin((float)angle))
                               * (float)_random.NextDouble() * RoamRadius;
                // A new roam target is drawn every 6–12 s, whether or not the last one was
                // reached.
                _until = Time.time + 6f + (float)_random.NextDouble() * 6f;
            }
            var move = _target - transform.position;
            move.y = 0f;
            if (move.magnitude > 0.6f)
            {
                Step(Steer(move), WalkSpeed, dt);
            }
        }

        /// <summary>One jaw notices prey; the nearby ones join the hunt.</summary>
        private void Hunt(LagTarget prey, bool callPack)
        {
            // A jaw already hunting keeps its own prey. Called jaws pass callPack false, so the
            // call does not spread further.
            if (Hunting)
            {
                return;
            }
            _prey = prey;
            _state = State.Stalk;
            // The first lunge comes 2.5–5 s into the stalk.
            _until = Time.time + Next(2.5f, 5f);
            _heldOff = 0f;
            if (callPack)
            {
                Debug.Log($"[Prinodex] A thornjaw pack is hunting {prey.Damageable.DamageName}.");
                foreach (var creature in All)
                {
                    if (creature is Thornjaw jaw && jaw != this
                        && Vector3.Distance(jaw.transform.position, transform.position) < PackDistance)
                    {
                        jaw.Hunt(prey, callPack: false);
                    }
                }
            }
        }

        /// <summary>True if the prey is gone — no longer prey, beyond the leash, or the jaw strayed too far from home.</summary>
        private bool LostPrey()
        {
            if (_prey == null || !IsPrey(_prey)
                || Vector3.Distance(_prey.transform.position, Home) > Leash
                || Vector3.Distance(transform.position, Home) > 60f)
            {
                GiveUp();
                return true;
            }
            return false;
        }

        private void GiveUp(bool forget = false)
        {
            // Being held off by fire makes a jaw ignore that prey for a while.
            if (forget && _prey != null)
            {
                _ignored = _prey;
                _ignoreUntil = Time.time + ForgetSeconds;
            }
            // With no prey, retreat starts from its own spot, and ThinkRetreat then moves forward.
            _retreatFrom = _prey != null ? _prey.transform.position : transform.position;
            _prey = null;
            _state = State.Retreat;
            _until = Time.time + RetreatSeconds;
        }

        /// <summary>Away from where the prey was, or toward home if blocked, with the steering still avoiding fire and players.</summary>
        private void ThinkRetreat(float dt)
        {
            var away = transform.position - _retreatFrom;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f)
            {
                away = transform.forward;
            }
            if (!Step(Steer(away), CircleSpeed, dt))
            {
                Step(Steer(Home - transform.position), CircleSpeed, dt);
            }
            if (Time.time >= _until)
            {
                _state = State.Roam;
                _target = Home;
                _until = Time.time + 4f;
            }
        }

        /// <summary>
        /// The steering every non-lunge step goes through: bent away from a nearby fire,
        /// and pushed back from any player within a few metres.
        /// </summary>
        private Vector3 Steer(Vector3 move)
        {
            move.y = 0f;
            // The player push is added after normalising, so the result can be longer than 1. Step
            // normalises it again.
            move = AwayFromFire(move).normalized;
            foreach (var t in LagTarget.All)
            {
                if (t == null || t.Damageable == null || !t.Damageable.IsPlayer)
                {
                    continue;
                }
                var fromPlayer = transform.position - t.transform.position;
                fromPlayer.y = 0f;
                var d = fromPlayer.magnitude;
                if (d < AvoidDistance && d > 0.01f)
                {
                    // At 1 m from a player the push is (3 − 1) / 3 × 2 ≈ 1.33 away; at 3 m it is
                    // zero.
                    move += fromPlayer / d * ((AvoidDistance - d) / AvoidDistance * 2f);
                }
            }
            return move;
        }

        private void ThinkStalk(float dt)
        {
            if (LostPrey())
            {
                return;
            }
            var foe = _prey.transform.position;
            // Prey near a fire is circled wider, outside the fire's reach.
            var hasFire = Prinodex.Combat.Hearths.Nearest(foe, out var fireDistance) != null && fireDistance < 16f;
            // A fire 4 m from the prey makes the circle 15.5 m. With no fire within 16 m it is 7.5
            // m.
            var clearing = hasFire ? Mathf.Max(CircleRadius, 11.5f + fireDistance) : CircleRadius;
            var fromFoe = transform.position - foe;
            fromFoe.y = 0f;
            if (fromFoe.sqrMagnitude < 0.01f)
            {
                fromFoe = transform.forward;
            }
            var orbit = Vector3.Cross(Vector3.up, fromFoe.normalized) * _orbit;
            // Aims for a point on the circle, 3 m ahead in the orbit direction.
            var move = foe + fromFoe.normalized * clearing + orbit * 3f - transform.position;
            move = Steer(move);
            // A blocked step reverses the orbit for the next tick.
            if (!Step(move, CircleSpeed, dt))
            {
                // Blocked: circle the other way instead.
                _orbit = -_orbit;
            }

            // Prey kept by a fire is never lunged at; held off long enough, the jaw gives up.
            if (hasFire)
            {
                // Time near fire builds up over the whole hunt and is reset only when a new hunt
                // starts. At 12 s the jaw gives up and ignores this prey for 25 s.
                _heldOff += dt;
                if (_heldOff >= HeldOffSeconds)
                {
                    Debug.Log("[Prinodex] A thornjaw gave up: its prey kept by the fire.");
                    GiveUp(forget: true);
                }
                return;
            }

            // One bite at a time: it waits while a packmate lunges at the same prey.
            if (Time.time >= _until && !PackmateLunging())
            {
                _state = State.Lunge;
                _until = Time.time + 2.5f;
            }
        }

        private bool PackmateLunging()
        {
            // one bite at a time: the others keep circling
            foreach (var creature in All)
            {
                if (creature is Thornjaw jaw && jaw != this
                    && jaw._state == State.Lunge && jaw._prey == _prey)
                {
                    return true;
                }
            }
            return false;
        }

        private void ThinkLunge(float dt)
        {
            if (LostPrey())
            {
                return;
            }

            var toward = _prey.transform.position - transform.position;
            toward.y = 0f;

            // A fire close to the prey stops the lunge.
            if (Prinodex.Combat.Hearths.Nearest(_prey.transform.position, out var fireDistance) != null
                && fireDistance < 9.5f)
            {
                FallBack();
                return;
            }

            if (toward.magnitude <= BiteDistance)
            {
                // 4 toward the prey plus 1.5 upward.
                var impulse = toward.normalized * Knock + Vector3.up * 1.5f;
                _prey.Damageable.ApplyDamage(new DamageInfo
                {
                    Amount = Damage,
                    Impulse = impulse,
                    Point = _prey.transform.position + Vector3.up * 0.8f, // a bite is not a head shot
                    AttackerId = -1,
                    AttackerPosition = transform.position
                });
                Debug.Log($"[Prinodex] A thornjaw bit {_prey.Damageable.DamageName}.");
                // One bite, then back off and circle again.
                Bite();
                FallBack();
                return;
            }

            // The lunge also ends after 2.5 s or when the ground ahead fails.
            if (Time.time >= _until || !Step(toward, LungeSpeed, dt))
            {
                FallBack();
            }
        }

        /// <summary>After the bite (or giving up the lunge): back off for a moment, then stalk again.</summary>
        private void FallBack()
        {
            _state = State.Fall;
            _until = Time.time + 1.4f;
        }

        private void ThinkFall(float dt)
        {
            if (LostPrey())
            {
                return;
            }
            var fromFoe = transform.position - _prey.transform.position;
            // It backs off at 5.04 m/s for 1.4 s before stalking again.
            Step(Steer(fromFoe), CircleSpeed * 1.4f, dt);
            if (Time.time >= _until)
            {
                _state = State.Stalk;
                _until = Time.time + Next(2.5f, 5f);
            }
        }

        private void ThinkFlee(float dt)
        {
            var home = Home - transform.position;
            home.y = 0f;
            // It stops within 1 m of Home. After 10 s GiveUp runs with no prey, so it retreats
            // from its own spot.
            if (home.magnitude > 1f)
            {
                Step(Steer(home), FleeSpeed, dt);
            }
            if (Time.time >= _until)
            {
                GiveUp();
            }
        }

        /// <summary>
        /// A fire within ten metres bends the move strongly away from it; beyond that
        /// nothing changes.
        /// </summary>
        private Vector3 AwayFromFire(Vector3 move)
        {
            var burning = Prinodex.Combat.Hearths.Nearest(transform.position, out var distance);
            if (burning == null || distance > 10f)
            {
                return move;
            }
            var away = transform.position - burning.position;
            away.y = 0f;
            // The away part outweighs the move 2 to 0.5. Heading straight at the fire still nets
            // 1.5 away.
            return away.normalized * 2f + move.normalized * 0.5f;
        }

        protected override void OnHurt(DamageInfo info)
        {
            // Badly hurt: run home.
            if (Health < MaxHealth * WeakLeft)
            {
                _state = State.Flee;
                _prey = null;
                _until = Time.time + FleeSeconds;
                Debug.Log("[Prinodex] A badly hurt thornjaw ran.");
                return;
            }
            // Otherwise lunge at the prey nearest to where the blow came from.
            LagTarget attacker = null;
            // Takes the prey nearest the attacker's spot, within 4 m. It goes straight to Lunge
            // without Hunt, so the pack is not called.
            var best = 4f;
            foreach (var t in LagTarget.All)
            {
                if (IsPrey(t) && Vector3.Distance(t.transform.position, info.AttackerPosition) < best)
                {
                    attacker = t;
                    best = Vector3.Distance(t.transform.position, info.AttackerPosition);
                }
            }
            if (attacker != null)
            {
                _prey = attacker;
                _state = State.Lunge;
                _until = Time.time + 2.5f;
            }
        }

        private float Next(float min, float max) => min + (float)_random.NextDouble() * (max - min);

        private bool Step(Vector3 direction, float speed, float dt)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            direction.Normalize();
            // Both the next spot and the ground a little further ahead must be walkable.
            var next = transform.position + direction * (speed * dt);
            if (!TryGround(next, out var ground, up: 2f, down: 3f)
                || !TryGround(next + direction * 1.5f, out var _, up: 2f, down: 3f))
            {
                return false;
            }
            transform.position = ground;
            Face(direction, dt, 9f);
            return true;
        }

        [ObserversRpc]
        private void Bite()
        {
            _biteUntil = Time.time + 0.6f; // the attack clip, shortened to read as one bite
        }

        protected override void BuildBody(Transform body)
        {
        }

        private void Update()
        {
            if (Body == null)
            {
                return;
            }
            var step = transform.position - _lastPosition;
            step.y = 0f;
            _lastPosition = transform.position;
            _speed = Mathf.Lerp(_speed, Time.deltaTime > 0f
                ? step.magnitude / Time.deltaTime : 0f, 1f - Mathf.Exp(-8f * Time.deltaTime));
            // The bite clip plays at 1.3 speed and takes priority over any movement clip.
            if (Time.time < _biteUntil)
            {
                Play("Attack", 1.3f, 0.08f);
                return;
            }
            if (_speed > 2.8f)
            {
                Play("Gallop", Mathf.Clamp(_speed / GallopClipSpeed, 0.6f, 1.5f), 0.15f);
                return;
            }
            if (_speed > 0.25f)
            {
                Play("Walk", Mathf.Clamp(_speed / WalkClipSpeed, 0.6f, 1.8f), 0.25f);
                return;
            }
            if (Time.time >= _nextIdle)
            {
                // A 60/40 split, re-picked every 4–9 s.
                _idle = UnityEngine.Random.value < 0.6f ? "Idle" : "Idle_2_HeadLow";
                _nextIdle = Time.time + UnityEngine.Random.Range(4f, 9f);
            }
            Play(_hunting.Value ? "Idle" : _idle, 1f, 0.3f);
        }
    }
}
