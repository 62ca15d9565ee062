using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using Prinodex.Net;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// The slip's safe water: a subdivided icosahedron dome of radius
    /// <see cref="Radius"/> centred on the berth. It is up while a boat is
    /// berthed there. It shows as a faint bubble with its seams drawn on
    /// it, lifts when the boat arrives and fades out when the boat leaves.
    /// Crossing the skin flares a ripple from the crossing point. For an
    /// observer a server-side ripple comes from
    /// <see cref="ShowRippleToAll" /> (see below).
    /// </summary>
    [RequireComponent(typeof(ShipyardSlip))]
    public sealed class ShipyardField : NetworkBehaviour
    {
        /// <summary>
        /// Metres. The same radius serves the drawn dome, Contains and Crossing.
        /// </summary>
        public const float Radius = 30f;

        [SerializeField] Material _material;

        /// <summary>
        /// Kept up to date by OnEnable and OnDisable, so only enabled fields are searched, in the
        /// order they were enabled.
        /// </summary>
        public static readonly List<ShipyardField> All = new();

        /// <summary>While active, the field itself is visible: a
        /// deliberately faint bubble, felt more than seen, that draws in
        /// the seams between the facets and lifts a little on a swell.</summary>
        const float BaseAlpha = 0.05f, LatticeAlpha = 0.2f;

        /// <summary>The arrival, shown: the lattice brightens by this
        /// much when the field comes up and settles back over the rise
        /// time.</summary>
        const float RisePeak = 0.55f, RiseSeconds = 2.5f;

        const float LatticeWidth = 0.14f;

        /// <summary>The crossing, felt: a flare of the facet at the point
        /// you met the skin, expanding and dimming, so reaching the
        /// perimeter reads as a ripple spreading from there.</summary>
        const float RippleAlpha = 0.45f, RippleSeconds = 0.9f;

        /// <summary>How long the dome takes to leave once the boat
        /// unberths: it fades out over it, not the instant it is
        /// released.</summary>
        const float FadeSeconds = 1.5f;

        /// <summary>
        /// Past this many, the oldest ripple is destroyed to make room for the new one.
        /// </summary>
        const int MaxRipples = 12;

        /// <summary>
        /// A live ripple: the facet glows outward from where the player
        /// crosses or where a projectile strikes.
        /// </summary>
        struct Ripple
        {
            public Transform Shape;
            public Material Material;
            public float Born;
        }

        readonly List<Ripple> _ripples = new();

        ShipyardSlip _slip;
        Transform _dome;
        Material _domeMaterial, _latticeMaterial;
        Renderer _domeRenderer, _latticeRenderer;
        float _shown, _rise;
        bool _wasActive;
        /// <summary>
        /// Null until the camera has been sampled while the field is active. The first sample after
        /// the field comes up, or after the camera returns, therefore flares nothing.
        /// </summary>
        bool? _cameraInside;

        /// <summary>
        /// Built once on first use and shared by every field. Only the materials are made per
        /// field.
        /// </summary>
        static Mesh _domeMesh, _latticeMesh, _rippleMesh;

        /// <summary>True while a boat is in the berth.</summary>
        public bool Active => _slip != null && _slip.Berthed != null;

        /// <summary>Where the dome is centred: the berth.</summary>
        public Vector3 Centre => _slip.BerthCentre;

        /// <summary>True inside the dome while it is active.</summary>
        public bool Contains(Vector3 point)
            => Active && (point - Centre).sqrMagnitude < Radius * Radius;

        /// <summary>The first slip whose field is up over
        /// <paramref name="point"/> (a projectile, for instance), or null.</summary>
        public static ShipyardField Around(Vector3 point)
        {
            foreach (var field in All)
                if (field.Contains(point)) return field;
            return null;
        }

        /// <summary>True if <paramref name="point"/> lies inside an active
        /// dome whose berthed boat has <paramref name="clientId"/> as crew.</summary>
        public static bool Shelters(Vector3 point, int clientId)
        {
            foreach (var field in All)
                if (field.Contains(point) && field.IsCrew(clientId))
                    return true;
            return false;
        }

        /// <summary>True if <paramref name="clientId"/> is on the crew roster
        /// of the boat moored in this berth.</summary>
        public bool IsCrew(int clientId)
        {
            var ship = _slip != null ? _slip.Berthed : null;
            return ship != null && ship.IsCrew(clientId);
        }

        /// <summary>The first active dome a segment crosses, for the shells
        /// that the path model would otherwise walk straight through.</summary>
        public static bool Crossing(Vector3 from, Vector3 direction, float length,
            out float distance, out ShipyardField crossed)
        {
            // direction must be unit length, since the quadratic below takes its square term as 1.
            // Example: starting 50 m from the centre and heading straight at it, b = −50, c = 2500
            // − 900 = 1600, root = 30, entry = 20 m.
            distance = float.MaxValue;
            crossed = null;
            foreach (var field in All)
            {
                if (!field.Active) continue;
                var origin = from - field.Centre;
                var b = Vector3.Dot(origin, direction);
                var c = origin.sqrMagnitude - Radius * Radius;
                var discriminant = b * b - c;
                if (discriminant < 0f) continue;
                var root = Mathf.Sqrt(discriminant);
                // Starting inside (c < 0), the crossing is on the way out, at the far root.
                var entry = c < 0f ? -b + root : -b - root;
                // Crossings behind the start or beyond the segment's end are ignored. The nearest
                // of the rest wins.
                if (entry < 0f || entry > length) continue;
                if (entry < distance) { distance = entry; crossed = field; }
            }
            return crossed != null;
        }

        public override void Awake()
        {
            _slip = GetComponent<ShipyardSlip>();
        }

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        void Start()
        {
            // A headless server, or a field with no material, builds no visuals. _dome then stays
            // null, and Update and ShowRipple do nothing.
            if (Application.isBatchMode || _material == null) return;
            _domeMesh ??= DomeMesh();
            var dome = new GameObject("Shipyard Field");
            dome.transform.SetParent(transform, false);
            // Set after parenting, so the dome sits on the berth's centre in world space whatever
            // the slip's own offset.
            dome.transform.position = Centre;
            dome.AddComponent<MeshFilter>().sharedMesh = _domeMesh;
            _domeRenderer = dome.AddComponent<MeshRenderer>();
            // Each renderer gets its own copy of the material, so changing its alpha fades only
            // this field and leaves the asset and other fields alone.
            _domeRenderer.sharedMaterial = _domeMaterial = new Material(_material);
            _domeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Both renderers start hidden. Update shows them once the field begins to fade in.
            _domeRenderer.enabled = false;
            _dome = dome.transform;
            _latticeMesh ??= LatticeMesh();
            var lattice = new GameObject("Shipyard Field Seams");
            lattice.transform.SetParent(_dome, false);
            lattice.AddComponent<MeshFilter>().sharedMesh = _latticeMesh;
            _latticeRenderer = lattice.AddComponent<MeshRenderer>();
            _latticeRenderer.sharedMaterial = _latticeMaterial = new Material(_material);
            _latticeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _latticeRenderer.enabled = false;
        }

        /// <summary>
        /// Server side: shows a ripple at <paramref name="point"/> on every
        /// observer.
        /// </summary>
        public void ServerRipple(Vector3 point)
        {
            // Only the server sends. Elsewhere this does nothing, and clients without visuals drop
            // the RPC in ShowRipple.
            if (IsServerStarted) ShowRippleToAll(point);
        }

        [ObserversRpc]
        void ShowRippleToAll(Vector3 point) => ShowRipple(point);

        /// <summary>
        /// The perimeter facet nearest <paramref name="point"/>, flaring: a
        /// ring laid on the skin that grows and fades out.
        /// </summary>
        public void ShowRipple(Vector3 point)
        {
            // Nothing is drawn without visuals or while no boat is berthed.
            if (_dome == null || !Active) return;
            _rippleMesh ??= RippleMesh();
            var centre = Centre;
            var facet = (point - centre).normalized;
            if (_ripples.Count >= MaxRipples)
            {
                Destroy(_ripples[0].Shape.gameObject);
                Destroy(_ripples[0].Material);
                _ripples.RemoveAt(0);
            }
            var shape = new GameObject("Field Ripple");
            shape.transform.SetParent(_dome, false);
            // The ring sits on the skin along the line from the centre, turned so its forward axis
            // points out of the dome.
            shape.transform.SetPositionAndRotation(centre + facet * Radius,
                Quaternion.LookRotation(facet));
            shape.AddComponent<MeshFilter>().sharedMesh = _rippleMesh;
            var renderer = shape.AddComponent<MeshRenderer>();
            var material = new Material(_material);
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ripples.Add(new Ripple
                { Shape = shape.transform, Material = material, Born = Time.time });
        }

        void Update()
        {
            if (_dome == null) return;
            var active = Active;
            // This fires only on the rising edge of activity, so each arrival flares once.
            if (active && !_wasActive) _rise = 1f;
            _wasActive = active;
            // _rise falls from 1 to 0 over RiseSeconds (2.5 s). _shown climbs or falls by 1 over
            // FadeSeconds, so a boat leaving fades the dome out over 1.5 s.
            _rise = Mathf.MoveTowards(_rise, 0f, Time.deltaTime / RiseSeconds);
            _shown = Mathf.MoveTowards(_shown, active ? 1f : 0f, Time.deltaTime / FadeSeconds);
            // Below this the dome counts as gone, and both renderers are switched off.
            _domeRenderer.enabled = _latticeRenderer.enabled = _shown > 0.001f;
            if (_domeRenderer.enabled)
            {
                // A slow breath keeps the bubble faint but alive; the
                // arrival lifts it for a moment.
                var breath = 0.8f + 0.2f * Mathf.Sin(Time.time * 0.7f);
                // Squared, so the lift dies off faster than _rise: halfway through, lift is 0.25.
                // At rest the dome's alpha swings between 0.03 and 0.05 and the lattice's between
                // 0.12 and 0.2. On arrival the lattice reaches up to 0.75.
                var lift = _rise * _rise;
                SetAlpha(_domeMaterial, _shown * (BaseAlpha * breath + 0.1f * lift));
                SetAlpha(_latticeMaterial,
                     _shown * (LatticeAlpha * breath + RisePeak * lift));
            }
            // The camera crossing the skin, either way, flares a ripple
            // where it crossed.
            var camera = Camera.main;
            // With the field inactive or no main camera, the last side is forgotten, so coming
            // back doesn't count as a crossing. This ripple shows only on this machine.
            if (camera != null && active)
            {
                var inside = Contains(camera.transform.position);
                if (_cameraInside.HasValue && inside != _cameraInside.Value)
                    ShowRipple(camera.transform.position);
                _cameraInside = inside;
            }
            else _cameraInside = null;
            for (var i = _ripples.Count - 1; i >= 0; --i)
            {
                var ripple = _ripples[i];
                var t = (Time.time - ripple.Born) / RippleSeconds;
                // When the field drops, every ripple goes at once rather than finishing its run.
                if (t >= 1f || !active)
                {
                    Destroy(ripple.Shape.gameObject);
                    Destroy(ripple.Material);
                    _ripples.RemoveAt(i);
                    continue;
                }
                // The square root makes the ring grow quickly at first, then slower: at t = 0.25
                // the scale is 0.4 + 4.1 × 0.5 ≈ 2.45. Alpha falls as (1 − t)²: 0.45 at birth,
                // about 0.11 halfway.
                ripple.Shape.localScale = Vector3.one * Mathf.Lerp(0.4f, 4.5f, Mathf.Sqrt(t));
                SetAlpha(ripple.Material, RippleAlpha * (1f - t) * (1f - t));
            }
        }

        static void SetAlpha(Material material, float alpha)
        {
            // The colour lives on whichever of these properties the
            // material's shader has.
            foreach (var name in new[] { "_BaseColor", "_UnlitColor" })
            {
                if (!material.HasProperty(name)) continue;
                var colour = material.GetColor(name);
                colour.a = alpha;
                material.SetColor(name, colour);
            }
        }

        /// <summary>
        /// An icosahedron subdivided twice, with the faces pushed out onto the
        /// sphere, and the faces low on it dropped so it stands as a dome.
        /// </summary>
        static Mesh DomeMesh()
        {
            var mesh = new LowPolyMesh(1);
            foreach (var (a, b, c) in DomeFaces())
            {
                var centre = (a + b + c) / 3f;
                // The unit-sphere corners are scaled out to Radius here, while the face centre is
                // passed unscaled.
                mesh.Triangle(a * Radius, b * Radius, c * Radius, 0, centre);
            }
            return mesh.ToMesh("Shipyard Field");
        }

        /// <summary>
        /// The dome's edges, each drawn once as a thin quad.
        /// </summary>
        static Mesh LatticeMesh()
        {
            // Corners are rounded to thousandths of the unit sphere, so a corner reached from
            // neighbouring faces gives the same key.
            Vector3Int Key(Vector3 at) => Vector3Int.RoundToInt(at * 1000f);
            var mesh = new LowPolyMesh(1);
            var edges = new HashSet<(Vector3Int, Vector3Int)>();
            foreach (var (a, b, c) in DomeFaces())
            {
                foreach (var (from, to) in new[] { (a, b), (b, c), (c, a) })
                {
                    var ends = (Key(from), Key(to));
                    Vector3Int first = ends.Item1, second = ends.Item2;
                    // Ordering the two ends makes an edge the same entry from either face that
                    // shares it, so each seam is drawn once.
                    var ordered = first.x != second.x ? first.x < second.x
                        : first.y != second.y ? first.y < second.y
                        : first.z < second.z;
                    if (!edges.Add(ordered ? ends : (ends.Item2, ends.Item1))) continue;
                    var normal = (from + to).normalized;
                    // Half the width goes either side of the edge, across it and along the skin.
                    // It isn't scaled by Radius, so the seams are 0.14 m wide on the 30 m dome.
                    var sideways = Vector3.Cross(to - from, normal).normalized * (LatticeWidth / 2f);
                    var u = from * Radius;
                    var v = to * Radius;
                    mesh.Quad(u - sideways, v - sideways, v + sideways, u + sideways, 0, normal);
                }
            }
            return mesh.ToMesh("Shipyard Field Seams");
        }

        static List<(Vector3 A, Vector3 B, Vector3 C)> DomeFaces()
        {
            // The golden ratio. The twelve vertices below are the icosahedron's, with coordinates
            // built from ±1 and ±φ.
            var g = (1f + Mathf.Sqrt(5f)) * 0.5f;
            var vertices = new List<Vector3>
            {
                new(-1, g, 0), new(1, g, 0), new(-1, -g, 0), new(1, -g, 0),
                new(0, -1, g), new(0, 1, g), new(0, -1, -g), new(0, 1, -g),
                new(g, 0, -1), new(g, 0, 1), new(-g, 0, -1), new(-g, 0, 1),
            };
            var triangles = new List<(int A, int B, int C)>
            {
                (0, 11, 5), (0, 5, 1), (0, 1, 7), (0, 7, 10), (0, 10, 11),
                (1, 5, 9), (5, 11, 4), (11, 10, 2), (10, 7, 6), (7, 1, 8),
                (3, 9, 4), (3, 4, 2), (3, 2, 6), (3, 6, 8), (3, 8, 9),
                (4, 9, 5), (2, 4, 11), (6, 2, 10), (8, 6, 7), (9, 8, 1),
            };
            var faces = new List<(Vector3, Vector3, Vector3)>();
            foreach (var (a, b, c) in triangles)
                faces.Add((vertices[a].normalized, vertices[b].normalized, vertices[c].normalized));
            // Each pass splits every face into four, each corner landing on the sphere.
            for (var pass = 0; pass < 2; ++pass)
            {
                var finer = new List<(Vector3, Vector3, Vector3)>();
                foreach (var (a, b, c) in faces)
                {
                    var ab = (a + b).normalized;
                    var bc = (b + c).normalized;
                    var ca = (c + a).normalized;
                    finer.Add((a, ab, ca));
                    finer.Add((b, bc, ab));
                    finer.Add((c, ca, bc));
                    finer.Add((ab, bc, ca));
                }
                faces = finer;
            }
            // Drop the faces whose centre sits low on the sphere, leaving a dome.
            faces.RemoveAll(f => (f.Item1 + f.Item2 + f.Item3).y / 3f < -0.4f);
            return faces;
        }

        static Mesh RippleMesh()
        {
            var mesh = new LowPolyMesh(1);
            // Two concentric rings facing out from the skin.
            PartMeshes.Ring(mesh, Vector3.zero, Vector3.forward, 1f, 0.12f, 6);
            PartMeshes.Ring(mesh, Vector3.zero, Vector3.forward, RisePeak, 0.08f, 6);
            return mesh.ToMesh("Field Ripple");
        }
    }
}
