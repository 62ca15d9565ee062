using System;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Core;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// A campfire that burns for twenty minutes, then goes out and despawns.
    /// </summary>
    /// <remarks>
    /// While enabled it counts as a hearth, so whatever looks for the nearest hearth finds it. It burns down whether or not anyone's there to mind it — the fire
    /// belongs to the world, not to whoever lit it.
    /// </remarks>
    public sealed class Campfire : NetworkBehaviour
    {
        /// <summary>How long it burns for.</summary>
        public const float BurnSeconds = 1200f;
        public const float Spacing = 3f;

        public readonly SyncVar<float> _burnsOutAt = new SyncVar<float>();
        /// <summary>Every enabled fire, for finding the nearest.</summary>
        public static readonly List<Campfire> All = new List<Campfire>();

        [SerializeField] private Material _wood, _cut, _stone, _stoneLight, _ash, _flame, _flameHeart, _ember;
        /// <summary>How long it has left, for the HUD and for tests — server-side this is the truth, clients hear it in the SyncVar.</summary>
        public float SecondsLeft => Mathf.Max(0f, _burnsOutAt.Value - Time.time);

        /// <summary>Sets how long it has left — for tests and the lab.</summary>
        public void ServerSetSecondsLeft(float seconds) => _burnsOutAt.Value = Time.time + Mathf.Clamp(seconds, 0f, BurnSeconds);

        public bool Lit => isActiveAndEnabled;

        /// <summary>The nearest lit fire within <paramref name="reach"/> of somewhere.</summary>
        public static Campfire NearestLit(Vector3 from, float reach)
        {
            Campfire best = null;
            var distance = reach;
            foreach (var fire in All)
            {
                var d = Vector3.Distance(fire.transform.position, from);
                // A fire must be lit and no farther than the nearest found so far. With <=, the
                // later of two equal distances wins. Nothing within reach returns null.
                if (fire.Lit && d <= distance) { best = fire; distance = d; }
            }
            return best;
        }

        /// <summary>
        /// Adding in OnEnable and removing in OnDisable keeps both lists holding only enabled
        /// fires. The hearth list holds the transform, not the fire.
        /// </summary>
        void OnEnable() { All.Add(this); Prinodex.Combat.Hearths.All.Add(transform); }
        void OnDisable() { All.Remove(this); Prinodex.Combat.Hearths.All.Remove(transform); }

        Light _light;
        private readonly List<(Transform part, float seed, Vector3 rest)> _flames = new List<(Transform part, float seed, Vector3 rest)>();

        /// <summary>Starts the countdown to burning out.</summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _burnsOutAt.Value = Time.time + BurnSeconds;
        }

        /// <summary>Grows the mesh, splits the woods by material, and lights it. Client-side because only someone looking at it needs the look.</summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            BuildLook();
        }

        /// <summary>Burns it out on the server when its time's up, and flickers whatever's lit.</summary>
        void Update()
        {
            // Only the server despawns, and only once OnStartServer has set a time; the SyncVar
            // reads 0 before that. While MachineWorld reports this fire's key as busy, burning out
            // waits and happens on the first frame after.
            if (IsServerStarted && Time.time >= _burnsOutAt.Value && _burnsOutAt.Value > 0f
                && !(MachineWorld.Instance != null && MachineWorld.Instance.Busy(MachineWorld.KeyOf(this))))
            {
                Debug.Log($"[Prinodex] A campfire at {transform.position} burned out.");
                // Return so the flicker doesn't run on a despawned fire.
                Despawn();
                return;
            }
            var t = Time.time;
            foreach (var (part, seed, rest) in _flames)
            {
                // beat runs about 0.7 to 1.15, so a flame's height swings roughly ±20% while its
                // width moves only 3% or so.
                var beat = 0.8f + 0.25f * Mathf.PerlinNoise(t * 3.1f + seed, seed) + 0.1f * Mathf.Sin(t * 13f + seed * 7f);
                part.localScale = new Vector3(rest.x * (0.9f + 0.1f * beat), rest.y * beat, rest.z * (0.9f + 0.1f * beat));
            }
            if (_light != null)
            {
                // The light flickers between about 720 and 990 around its starting 900.
                _light.intensity = 900f * (0.8f + 0.3f * Mathf.PerlinNoise(t * 4f, 0.5f));
            }
        }

        void BuildLook()
        {
            // The seed is the position's hash, so the same position gives every client the same
            // pit and flames. PitMesh draws from rng before the flame loop does, so reordering any
            // Range call reshuffles both.
            var rng = new System.Random(transform.position.GetHashCode());
            float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

            var host = new GameObject("Fire Pit");
            host.transform.SetParent(transform, false);
            host.AddComponent<MeshFilter>().sharedMesh = PitMesh(rng);
            // This order sets the submesh indices PitMesh writes to: 0 and 1 stone, 2 wood, 3 cut,
            // 4 ash, 5 ember. Its constants must match.
            host.AddComponent<MeshRenderer>().sharedMaterials = new[] { _stone, _stoneLight, _wood, _cut, _ash, _ember };

            // Three outer flames and two hearts inside them.
            for (var i = 0; i < 5; i++)
            {
                var outer = i < 3;
                var m = new LowPolyMesh(1);
                var size = outer ? Range(0.42f, 0.6f) : Range(0.28f, 0.38f);
                var radius = outer ? Range(0.10f, 0.14f) : Range(0.06f, 0.08f);
                // A five-sided stem tapering up to 30% of the height, then a cone to a point.
                PartMeshes.Prism(m, Vector3.zero, Vector3.up * size * 0.30f, radius * 0.7f, radius, 5, 0, caps: true);
                PartMeshes.Prism(m, Vector3.up * size * 0.30f, Vector3.up * size, radius, 0f, 5, 0, caps: false);

                var go = new GameObject(outer ? "Flame" : "Flame Heart");
                go.transform.SetParent(transform, false);
                var offset = outer ? new Vector3(Range(-0.09f, 0.09f), 0.12f, Range(-0.09f, 0.09f))
                    : new Vector3(Range(-0.04f, 0.04f), 0.12f, Range(-0.04f, 0.04f));
                go.transform.SetLocalPositionAndRotation(offset, Quaternion.Euler(Range(-8f, 8f), Range(0f, 360f), Range(-8f, 8f)));
                go.AddComponent<MeshFilter>().sharedMesh = m.ToMesh("Flame");
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = outer ? _flame : _flameHeart;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // The rest scale is one, and Update scales each flame from it. The seed keeps the
                // five flames out of step.
                _flames.Add((go.transform, Range(0f, 10f), Vector3.one));
            }

            var lightHost = new GameObject("Fire Light");
            lightHost.transform.SetParent(transform, false);
            lightHost.transform.localPosition = Vector3.up * 0.7f;
            _light = lightHost.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.6f, 0.28f);
            _light.range = 9f;
            _light.intensity = 900f;
        }

        /// <summary>The pit and the logs around it, as one mesh.</summary>
        /// <remarks>
        /// A ring of stones around an ash bed, with logs leaning in over the centre. Deterministic for its seed, so everyone sees the same layout rather than their
        /// own roll of it.
        /// </remarks>
        public static Mesh PitMesh(System.Random rng)
        {
            float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
            const byte Wood = 2, Cut = 3, Ash = 4;
            var m = new LowPolyMesh(6);

            // The pit: blobby rocks in a ring, and the ash disc itself lower than the rocks' tops so the rim reads against it.
            for (var i = 0; i < 11; i++)
            {
                // Eleven stones evenly spaced at radius 0.5, each nudged up to 0.1 rad. The ash
                // disc's 0.46 radius sits just inside them.
                var angle = i / 11f * Mathf.PI * 2f + Range(-0.10f, 0.10f);
                var size = Range(0.09f, 0.12f);
                m.Blob(new(Mathf.Cos(angle) * 0.5f, size * 0.5f, Mathf.Sin(angle) * 0.5f),
                    new(size * 1.35f, size * 0.8f, size * 1.15f), rng, 0.32f, 0, 1);
            }
            PartMeshes.Prism(m, new(0f, 0f, 0f), new(0f, 0.04f, 0f), 0.46f, 0.40f, 9, Ash, caps: true);

            // Five logs, each leaning in from the ring toward the centre.
            for (var i = 0; i < 5; i++)
            {
                var angle = i / 5f * Mathf.PI * 2f + Range(-0.15f, 0.15f);
                // Each log runs from the ground at radius 0.34 to within 0.04 of the centre, 0.5
                // to 0.6 up.
                var leg = new Vector3(Mathf.Cos(angle) * 0.34f, 0.03f, Mathf.Sin(angle) * 0.34f);
                var tip = new Vector3(Mathf.Cos(angle) * 0.04f, Range(0.50f, 0.60f), Mathf.Sin(angle) * 0.04f);
                var rad = Range(0.05f, 0.065f);
                PartMeshes.Prism(m, leg, tip, rad, rad * 0.9f, 6, Wood, caps: true);
                // A cut end at each log's tip.
                var outward = (tip - leg).normalized;
                // outward points along the log, so the cut end extends it by 0.012.
                PartMeshes.Prism(m, tip, tip + outward * 0.012f, rad * 0.9f, rad * 0.75f, 6, Cut, caps: true);
            }

            // Two sticks laid across the pit, their tips glowing.
            for (var i = 0; i < 2; i++)
            {
                // The second stick gets its own random angle plus a quarter turn, so the two cross
                // but not always at right angles.
                var angle = Range(0f, Mathf.PI) + i * Mathf.PI * 0.5f;
                var o = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var a0 = -o * 0.42f + Vector3.up * 0.07f;
                var b0 = o * 0.05f + Vector3.up * 0.06f;
                PartMeshes.Prism(m, a0, b0, 0.06f, 0.055f, 6, Wood, caps: true);
                PartMeshes.Prism(m, b0, b0 + o * 0.06f, 0.055f, 0.035f, 6, 5, caps: true); // ember tip
            }

            // Embers: a few low octahedra already glowing before there's any flame up.
            for (var j = 0; j < 7; j++)
            {
                // Embers are scattered over a square 0.44 across, inside the ash disc.
                var p = new Vector3(Range(-0.22f, 0.22f), 0.05f, Range(-0.22f, 0.22f));
                PartMeshes.Gem(m, p, Vector3.up, Range(0.04f, 0.07f), Range(0.03f, 0.05f), 4, 5);
            }

            return m.ToMesh("Campfire");
        }

        /// <summary>Lets the lab put the fire out without waiting for it to burn down.</summary>
        public void LabBurnOut() => _burnsOutAt.Value = Time.time;
    }
}
