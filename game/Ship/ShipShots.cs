using System.Collections.Generic;
using Prinodex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Prinodex.Ship
{
    /// Cannon- and swivel-shot presentation: a predicted shot flying from its barrel the
    /// instant it is fired, a host-confirmed one flying the host's flight, and everyone's
    /// smoke, flash, sound and splinters where it lands. A predicted ball that meets
    /// something on its way is hidden until the host's landing clears it; one the host
    /// refuses is dropped. Smoke, flash and shards are parented to nothing.
    public static class ShipShots
    {
        /// <summary>
        /// One ball in flight. Id 0 means the host has not confirmed it yet; ClientShot 0 means it
        /// was not predicted here. Land finds a ball by Guns and Id, while Show and Drop find it by
        /// ClientShot.
        /// </summary>
        private sealed class Ball
        {
            public ShipGuns Guns;
            public ushort Id;             // the host's number once it confirms the shot
            public ushort ClientShot;
            /// <summary>
            /// Last is where the ball was drawn last frame, and the next hit test runs from it.
            /// </summary>
            public Vector3 From, Velocity, Last;
            public float Start, NextPuff;
            /// <summary>
            /// Set once the ball meets something. It then stays hidden until Land or the timeout in
            /// Tick removes it.
            /// </summary>
            public bool Stopped;
            public ShipGuns.Spec Spec;
            public Transform Body;
        }

        private sealed class Puff
        {
            public Transform Body;
            public float Start, Life, Size, Grow;
            public Vector3 Drift;
            public bool Falls;
        }

        /// <summary>
        /// These are static, so shots from every ship share them, and they outlive scenes along
        /// with the runner.
        /// </summary>
        private static readonly List<Ball> Balls = new();
        private static readonly List<Puff> Puffs = new();
        private static ushort _nextClientShot;

        /// <summary>
        /// False in batch mode or without a graphics device. Then no ball is ever recorded, and
        /// Show, Land and Drop find nothing.
        /// </summary>
        private static bool Shown => !Application.isBatchMode &&
            SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// A shot the pilot fired the instant it happened: a ball flying from the barrel
        /// from then on, its number remembered until the host confirms it. The number
        /// comes back for the firing to carry to the server.
        public static ushort Predict(ShipGuns guns, int gun, Vector3 from, Vector3 velocity)
        {
            // Zero marks an unpredicted shot, so the wrap skips it: 65535 is followed by 1.
            if (++_nextClientShot == 0) _nextClientShot = 1;
            Launch(guns, gun, from, velocity, 0, _nextClientShot);
            return _nextClientShot;
        }

        /// The host accepted a firing: the predicted ball takes the host's number and
        /// flight, or the shot is launched here if there was no prediction.
        public static void Show(ShipGuns guns, ushort id, int gun,
            Vector3 from, Vector3 velocity, ushort clientShot)
        {
            // Only unconfirmed balls match, so a number reused after the wrap cannot rebind a ball
            // the host already numbered.
            if (clientShot != 0)
                foreach (var ball in Balls)
                    if (ball.ClientShot == clientShot && ball.Id == 0)
                    {
                        // Start and Last are kept, so the ball carries on along the host's flight,
                        // timed from its prediction. A stopped ball stays stopped.
                        ball.Id = id; ball.From = from; ball.Velocity = velocity;
                        return;
                    }
            Launch(guns, gun, from, velocity, id, 0);
        }

        /// The host's landing: the ball leaves the air, and the landing shows its smoke,
        /// flash and sound, with splinters where it hit a ship or the ground.
        public static void Land(ShipGuns guns, ushort id, Vector3 point, ShipGuns.Landing landing)
        {
            // The loop runs backward because Remove shifts the list. If no ball is found, spec
            // stays null and the landing is shown as a cannon's.
            ShipGuns.Spec spec = null;
            for (int i = Balls.Count - 1; i >= 0; i--)
                if (Balls[i].Guns == guns && Balls[i].Id == id)
                {
                    spec = Balls[i].Spec;
                    Remove(i);
                }

            // An air landing only clears the ball.
            if (landing == ShipGuns.Landing.Air || !Shown) return;

            bool cannon = spec == null || spec == ShipGuns.Cannon;
            Sound.Play("land", point, 1f, cannon ? 0.45f : 0.7f);
            if (cannon) Sound.Play("pistol_shot", point, 0.8f, 0.32f);

            // This must run before any puff. AddPuff tells shards from smoke by comparing with
            // _splinter, so unset materials would turn every puff into a falling cube.
            EnsureMaterials(guns);
            float size = cannon ? 1.6f : 0.7f;
            for (int i = 0; i < (cannon ? 7 : 4); i++)
                AddPuff(point + Random.insideUnitSphere * size * 0.4f, _smoke,
                    size * Random.Range(0.6f, 1f), 1.6f, Random.Range(0.9f, 1.6f),
                    Random.insideUnitSphere * 0.8f + Vector3.up * 0.6f);
            AddPuff(point, _flash, size * 0.7f, 0.8f, 0.12f, Vector3.zero);
            // Splinters appear only where the shot struck a ship or the ground.
            if (landing == ShipGuns.Landing.Ship || landing == ShipGuns.Landing.ShipSafe ||
                landing == ShipGuns.Landing.Ground)
                for (int i = 0; i < (cannon ? 8 : 4); i++)
                    AddPuff(point, _splinter, Random.Range(0.08f, 0.18f), 1f,
                        Random.Range(0.5f, 0.9f),
                        Random.insideUnitSphere * 6f + Vector3.up * 3f);
        }

        /// The server refused the shot: its predicted ball is taken away.
        public static void Drop(ushort clientShot)
        {
            for (int i = Balls.Count - 1; i >= 0; i--)
                if (Balls[i].ClientShot == clientShot && Balls[i].Id == 0)
                    Remove(i);
        }

        private static void Launch(ShipGuns guns, int gun, Vector3 from, Vector3 velocity,
            ushort id, ushort clientShot)
        {
            // A gun with no spec is treated as a swivel.
            var spec = guns.SpecOf(gun) ?? ShipGuns.Swivel;
            if (!Shown) return;
            EnsureRunner();
            EnsureMaterials(guns);
            bool cannon = spec == ShipGuns.Cannon;
            Sound.Play("pistol_shot", from, 1f, cannon ? 0.42f : 0.68f);

            Vector3 dir = velocity.normalized;
            AddPuff(from + dir * 0.2f, _flash, cannon ? 0.9f : 0.45f, 0.6f, 0.09f, Vector3.zero);
            // Muzzle smoke is strung along the barrel 0.35 apart, each puff 15% slower than the
            // one before. A cannon's start at 2.5, 2.125, 1.75, 1.375 and 1.0.
            for (int i = 0; i < (cannon ? 5 : 3); i++)
                AddPuff(from + dir * (0.3f + i * 0.35f), _smoke,
                    (cannon ? 0.9f : 0.45f) * Random.Range(0.7f, 1.1f), 1.8f,
                    Random.Range(1.2f, 2f),
                    dir * (cannon ? 2.5f : 1.5f) * (1f - i * 0.15f) +
                    Random.insideUnitSphere * 0.4f + Vector3.up * 0.3f);

            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The shown ball takes no part in physics. Hits come only from the raycasts in Tick.
            Object.Destroy(body.GetComponent<Collider>());
            body.name = "Shot";
            // Unity's sphere is 1 across, so the ball shows at 1.3 times the spec radius.
            body.transform.localScale = Vector3.one * spec.Radius * 2.6f;
            var shot = body.GetComponent<MeshRenderer>();
            shot.sharedMaterial = _ball;
            shot.shadowCastingMode = ShadowCastingMode.Off;
            body.transform.position = from;
            Balls.Add(new Ball
            {
                Guns = guns, Id = id, ClientShot = clientShot, From = from,
                Velocity = velocity, Last = from, Start = Time.time, Spec = spec,
                Body = body.transform,
            });
        }

        private static void Remove(int index)
        {
            // The body may already have been destroyed with its scene.
            if (Balls[index].Body != null) Object.Destroy(Balls[index].Body.gameObject);
            Balls.RemoveAt(index);
        }

        /// A cloud of smoke or a shard, alone in the world: small until it fills and
        /// drifts, shrunk away as it thins — or falling and gone.
        private static void AddPuff(Vector3 at, Material material, float size, float grow,
            float life, Vector3 drift)
        {
            EnsureRunner();
            var body = GameObject.CreatePrimitive(material == _splinter
                ? PrimitiveType.Cube : PrimitiveType.Sphere);
            Object.Destroy(body.GetComponent<Collider>());
            body.name = "Puff";
            body.transform.position = at;
            body.transform.rotation = Random.rotation;
            // 0.3 of size matches Tick's curve at t = 0, so the first frame does not jump.
            body.transform.localScale = Vector3.one * size * 0.3f;
            var renderer = body.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            Puffs.Add(new Puff
            {
                Body = body.transform, Start = Time.time, Life = life, Size = size,
                Grow = grow, Drift = drift, Falls = material == _splinter,
            });
        }

        private static void Tick()
        {
            float now = Time.time;
            for (int i = Balls.Count - 1; i >= 0; i--)
            {
                var ball = Balls[i];
                float age = now - ball.Start;
                // Drops balls whose body or ship is destroyed, and any the host never landed
                // within Life plus half a second, stopped ones included.
                if (ball.Body == null || ball.Guns == null || age > ball.Spec.Life + 0.5f)
                {
                    Remove(i);
                    continue;
                }
                if (ball.Stopped) continue;
                // The position is computed from the launch time, not stepped per frame, so it
                // follows the same curve at any frame rate.
                var at = ShipGuns.Flight(ball.From, ball.Velocity, age);
                var step = at - ball.Last;
                RaycastHit hit;
                // The hit test sweeps only this frame's segment. Steps under a millimetre are
                // skipped.
                if (step.sqrMagnitude > 1e-6f &&
                    Physics.Raycast(ball.Last, step.normalized, out hit, step.magnitude,
                        ShipCollision.SolidMask, QueryTriggerInteraction.Ignore) &&
                    hit.collider.GetComponentInParent<ShipGuns>() != ball.Guns)
                {
                    // The displayed ball met something other than its own ship: it stops
                    // there, hidden, until the host's landing clears it.
                    ball.Stopped = true;
                    ball.Body.gameObject.SetActive(false);
                    continue;
                }
                ball.Body.position = at;
                ball.Last = at;
                if (now >= ball.NextPuff)
                {
                    // At most one trail puff per frame, and none sooner than 35 ms after the last.
                    ball.NextPuff = now + 0.035f;
                    bool cannon = ball.Spec == ShipGuns.Cannon;
                    AddPuff(at, _smoke, cannon ? 0.32f : 0.18f, 1.6f, 0.7f, Vector3.up * 0.3f);
                }
            }
            for (int i = Puffs.Count - 1; i >= 0; i--)
            {
                var puff = Puffs[i];
                float t = (now - puff.Start) / puff.Life;
                if (puff.Body == null || t >= 1f)
                {
                    if (puff.Body != null) Object.Destroy(puff.Body.gameObject);
                    Puffs.RemoveAt(i);
                    continue;
                }
                // The size grows from 0.3 of Size with the square root of t and fades by 1 - t² to
                // nothing at t = 1. Size 1, Grow 1.6 and t 0.25 give 1.1 × 0.9375 ≈ 1.03.
                float size = puff.Size * (0.3f + puff.Grow * Mathf.Sqrt(t)) * (1f - t * t);
                puff.Body.localScale = Vector3.one * Mathf.Max(0.001f, size);
                puff.Body.position += puff.Drift * Time.deltaTime;
                // Drag removes 2.5 × deltaTime of the drift each frame, capped at all of it, so a
                // long frame stops the drift rather than reversing it.
                puff.Drift *= 1f - Mathf.Min(1f, 2.5f * Time.deltaTime);
                // Only shards fall.
                if (puff.Falls) puff.Drift += Vector3.down * (ShipGuns.Gravity * Time.deltaTime);
            }
        }

        private static Material _ball, _smoke, _flash, _splinter;

        /// <summary>
        /// Built once from the first ship to fire or land, then shared by every later shot.
        /// </summary>
        private static void EnsureMaterials(ShipGuns guns)
        {
            if (_ball != null) return;
            var materials = guns.GetComponent<ShipBuilder>().Materials;
            _ball = ShipParts.Tinted(materials.Metal, new Color(0.18f, 0.17f, 0.17f));
            _smoke = ShipParts.Tinted(materials.WoodDark, new Color(1.5f, 1.55f, 1.6f));
            _flash = ShipParts.Tinted(materials.Metal, new Color(2.6f, 1.7f, 0.6f));
            _splinter = ShipParts.Tinted(materials.WoodDark, new Color(0.6f, 0.5f, 0.42f));
        }

        private static Runner _runner;

        /// <summary>
        /// A single runner, kept across scene loads, drives Tick every frame.
        /// </summary>
        private static void EnsureRunner()
        {
            if (_runner != null) return;
            var host = new GameObject("Ship Shots");
            Object.DontDestroyOnLoad(host);
            _runner = host.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update() => Tick();
        }
    }
}
