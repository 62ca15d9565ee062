/*
 * Think runs the deer's behaviour as a three-state machine, using a random generator that
 * OnStartServer creates, and moves the deer only through Step, which refuses moves without ground.
 * Startle is the single way into Flee, whether from a near player, a hit or a herd mate. It raises
 * the synced _startled flag, which Think clears when the flee ends. Update reads no behaviour
 * state except that flag; it infers speed from how far the transform moved and picks the animation
 * and alarm call from it. Subclasses tune the virtual speeds and distances.
 */
using Prinodex.Combat;
using UnityEngine;
using FishNet.Object.Synchronizing;

namespace Prinodex.Creatures
{
    /// A deer and, through the virtuals below, animals like it: grazing most of the time, wandering a little around home, and bolting when it is hurt or any player gets near. When it bolts, the deer of its kind near it bolt too. Once fleeing it keeps running for FleeSeconds.
    public class Deer : Creature
    {
        const float WanderRadius = 10;
        const float HerdDistance = 12;
        enum State { Graze, Wander, Flee }
        State _state;
        float _until;
        Vector3 _target;
        Vector3 _fleeFrom;
        System.Random _random;

        protected virtual float WalkSpeed => 1.2f;
        protected virtual float FleeSpeed => 5.5f;
        protected virtual float StartleDistance => 6;
        protected virtual float FleeSeconds => 4.5f;
        public override string Species => "deer";
        protected override byte CarcassKind => Carcass.DeerKind;

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Seeded from the object id, so each deer gets its own sequence; for example, id 5
            // gives seed 38.
            _random = new System.Random(ObjectId * 7 + 3);
            // Staggers the first wander by up to 4 s so deer spawned together don't all set off at
            // once.
            _until = Time.time + (float)_random.NextDouble() * 4;
        }

        protected override void Think(float dt)
        {
            var near = NearestPlayer(transform.position, StartleDistance, out _);
            // While already fleeing, a player coming near does not restart the timer or move
            // _fleeFrom.
            if (near != null && _state != State.Flee) Startle(near.transform.position, true);

            switch (_state)
            {
                case State.Graze:
                    if (Time.time >= _until)
                    {
                        var angle = (float)_random.NextDouble() * Mathf.PI * 2;
                        // The distance is linear in the random value, so targets fall more often
                        // near Home than at the 10 m rim.
                        _target = Home + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * ((float)_random.NextDouble() * WanderRadius);
                        _state = State.Wander;
                    }
                    break;

                case State.Wander:
                    var toTarget = _target - transform.position;
                    toTarget.y = 0;
                    // Reaching within 0.5 m or being refused a step both end the walk, followed by
                    // 4 to 10 s of grazing.
                    if (toTarget.magnitude < 0.5f || !Step(toTarget, WalkSpeed, dt))
                    {
                        _state = State.Graze;
                        _until = Time.time + 4 + (float)_random.NextDouble() * 6;
                    }
                    break;

                case State.Flee:
                    var away = transform.position - _fleeFrom;
                    away.y = 0;
                    // If running straight away finds no ground, it heads back toward Home instead;
                    // if that fails too, it stands still this tick.
                    if (!Step(away, FleeSpeed, dt)) Step(Home - transform.position, FleeSpeed, dt);
                    if (Time.time >= _until)
                    {
                        _state = State.Graze;
                        _startled.Value = false;
                        // A 2 s pause before the next wander.
                        _until = Time.time + 2;
                    }
                    break;
            }
        }

        /// One step in a direction, only onto ground something can stand on. Returns false where there is no ground at the step or a little beyond it.
        bool Step(Vector3 direction, float speed, float dt)
        {
            direction.y = 0;
            if (direction.sqrMagnitude < 0.0001f) return false;
            direction.Normalize();
            var next = transform.position + direction * (speed * dt);
            if (!TryGround(next, out var ground, 2, 3)) return false;
            // Probing 2 m ahead as well makes the deer stop short of an edge instead of stepping
            // onto its last strip.
            if (!TryGround(next + direction * 2, out _, 2, 3)) return false;
            transform.position = ground;
            Face(direction, dt, 6);
            return true;
        }

        void Startle(Vector3 from, bool warnHerd)
        {
            // This guard and the false warnHerd passed to the others keep a herd alarm to one
            // ring, with each deer startled once.
            if (_state == State.Flee) return;
            _state = State.Flee;
            _until = Time.time + FleeSeconds;
            _fleeFrom = from;
            _startled.Value = true;
            if (!warnHerd) return;
            Debug.Log($"[Prinodex] A {Species} was startled at {transform.position} and its herd bolted.");
            foreach (var other in All)
                if (other is Deer deer && deer != this && deer.GetType() == GetType() && Vector3.Distance(deer.transform.position, transform.position) < HerdDistance)
                    deer.Startle(from, false);
        }

        protected override void OnHurt(DamageInfo info)
        {
            // Dropping out of Flee first lets Startle pass its guard, so a hit restarts the flee
            // timer and direction. A zero attacker position falls back to the hit point.
            _state = State.Graze;
            Startle(info.AttackerPosition != Vector3.zero ? info.AttackerPosition : info.Point, true);
        }

        public readonly SyncVar<bool> _startled = new SyncVar<bool>();
        string _idle = "Eating";

        protected override void BuildBody(Transform body) { }

        void Update()
        {
            if (Body == null) return;
            var delta = transform.position - _lastPosition;
            delta.y = 0;
            _lastPosition = transform.position;
            // Frame-rate independent smoothing; at 60 fps each frame moves about 12% of the way to
            // the measured speed.
            _speed = Mathf.Lerp(_speed, Time.deltaTime > 0 ? delta.magnitude / Time.deltaTime : 0, 1 - Mathf.Exp(-8 * Time.deltaTime));
            var galloping = _speed > 3;
            // Only on the frame a gallop begins, with a 60% chance, and at most once every 8 s.
            if (galloping && !_galloping && Time.time >= _nextBark && Random.value < 0.6f)
            {
                Prinodex.Core.Sound.Play("deer_alarm", transform.position + Vector3.up * 1.2f, Random.Range(0.7f, 1f), 1);
                _nextBark = Time.time + 8;
            }
            _galloping = galloping;
            // Clip speed follows ground speed; at 4.5 m/s the gallop plays at 0.75.
            if (galloping) Play("Gallop", Mathf.Clamp(_speed / GallopClipSpeed, 0.6f, 1.5f), 0.15f);
            else if (_speed > 0.25f) Play("Walk", Mathf.Clamp(_speed / WalkClipSpeed, 0.6f, 1.6f), 0.25f);
            else
            {
                if (Time.time >= _nextIdle)
                {
                    var roll = Random.value;
                    // 60% Eating, 20% Idle_Headlow, 20% Idle.
                    _idle = roll < 0.6f ? "Eating" : roll < 0.8f ? "Idle_Headlow" : "Idle";
                    _nextIdle = Time.time + Random.Range(5f, 11f);
                }
                Play(_startled.Value ? "Idle" : _idle, 1, 0.4f);
            }
        }

        /// Pick a resting animation every so often, so a herd does not all do one thing.
        float _nextIdle;
        /// Earliest time the alarm call may sound again when it breaks into a gallop.
        float _nextBark;
        bool _galloping;
        float _speed;
        Vector3 _lastPosition;
        const float WalkClipSpeed = 1.3f;
        const float GallopClipSpeed = 6;
    }
}
