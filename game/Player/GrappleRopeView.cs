using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Prinodex.Player
{
    /// <summary>
    /// The visible grapple rope: a faceted tube from the cannon to the anchor point. It first FLIES out as a straight tube growing toward
    /// the point, coiled along its length, and once it lands the coils settle out with an elastic ease. When a path of points is given,
    /// the rope follows it instead. A hook mesh sits at the rope's end, and a puff of smoke marks the moment it lands.
    /// </summary>
    public sealed class GrappleRopeView : MonoBehaviour
    {
        // Same tube for every material: faceted.
        private const float Radius = 0.012f;
        private const int Sides = 7;
        private const float FlightSpeed = 180f;              // m/s — a rope flying out, not travelling
        private const float CoilSpacing = 0.3f;              // metres between the loops when the rope is coiled
        private const float CoilRadius = 0.4f;
        private const float CoilTwist = 0.7f;                // radians of twist per metre of rope
        private const float SettleTime = 0.5f;

        private Material _ropeMaterial;
        private Material _hookMaterial;
        private Material _puffMaterial;
        private Mesh _tube;
        private Transform _hook;
        private MeshRenderer _tubeRenderer;
        private ParticleSystem _puff;
        private bool _wasHooked;
        private float _since;
        private static Mesh _hookMesh;

        private readonly List<Vector3> _points = new();
        private readonly List<Vector3> _vertices = new();
        private readonly List<Vector3> _normals = new();
        private readonly List<Vector2> _uvs = new();
        private readonly List<int> _triangles = new();

        /// <summary>True on the first frame of a fresh throw.</summary>
        public bool JustFired { get; private set; }

        public void Configure(Material rope, Material hook, Material puff)
        {
            _ropeMaterial = rope;
            _hookMaterial = hook;
            _puffMaterial = puff;
        }

        private void Awake()
        {
            var ropeGo = new GameObject("Grapple Rope");
            ropeGo.transform.SetParent(transform, false);
            _tube = new Mesh { name = "Grapple Rope" };
            _tube.MarkDynamic();
            ropeGo.AddComponent<MeshFilter>().sharedMesh = _tube;
            _tubeRenderer = ropeGo.AddComponent<MeshRenderer>();
            _tubeRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _tubeRenderer.enabled = false;

            var hookGo = new GameObject("Grapple Hook");
            hookGo.transform.SetParent(transform, false);
            hookGo.AddComponent<MeshFilter>().sharedMesh = HookMesh();
            hookGo.AddComponent<MeshRenderer>();
            _hook = hookGo.transform;
            hookGo.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_tube != null) Destroy(_tube);
            // The puff is not parented to this object, so it has to be cleaned up here.
            if (_puff != null) Destroy(_puff.gameObject);
        }

        /// <summary>
        /// <paramref name="points"/> holds the rope's path, <paramref name="count"/> of them in use; the last one is the anchor.
        /// With more than one the rope hangs along them; otherwise it flies out from <paramref name="muzzle"/> toward the anchor
        /// (or the muzzle itself when <paramref name="count"/> is 0).
        /// </summary>
        public void Draw(bool hooked, Vector3 muzzle, Vector3[] points, int count)
        {
            // With no points, the anchor is the muzzle and the rope has zero length.
            var anchor = count > 0 ? points[count - 1] : muzzle;

            // Nothing is drawn until the hook is out.
            JustFired = hooked && !_wasHooked;
            // JustFired is true only on the frame the hook goes out. The flight clock restarts
            // there.
            if (JustFired) _since = 0f;
            _wasHooked = hooked;

            _tubeRenderer.enabled = hooked;
            _hook.gameObject.SetActive(hooked);
            if (!hooked) return;

            if (_tubeRenderer.sharedMaterial != _ropeMaterial) _tubeRenderer.sharedMaterial = _ropeMaterial;
            var hookRenderer = _hook.GetComponent<MeshRenderer>();
            if (hookRenderer.sharedMaterial != _hookMaterial) hookRenderer.sharedMaterial = _hookMaterial;

            // Taken before the clock advances, so the landing puff below fires on exactly one
            // frame.
            bool wasFlying = _since * FlightSpeed < Vector3.Distance(muzzle, anchor);
            _since += Time.deltaTime;

            float length = Vector3.Distance(muzzle, anchor);
            // 36 m of rope takes 0.2 s to fly out.
            float flyTime = length / FlightSpeed;

            // How far along the flight the hook is, capped at the rope's length.
            float travelled = Mathf.Min(length, _since * FlightSpeed);
            // Under 1 mm there is no direction, so forward stands in.
            var dir = length > 1e-3f ? (anchor - muzzle) / length : Vector3.forward;
            var tip = muzzle + dir * travelled;

            // The puff is blown back toward the muzzle.
            if (wasFlying && _since >= flyTime) PuffAt(anchor, -dir);

            // Once it has landed the coils settle out. Elastic out: a fast snap then a settle.
            float settle = Mathf.Clamp01((_since - flyTime) / SettleTime);
            // Coiled fully in flight. After landing, the elastic ease overshoots, so coil dips
            // below zero and the loops flip side before settling. Hence the absolute value below.
            float coil = _since < flyTime ? 1f : 1f - ElasticOut(settle);

            _points.Clear();
            _points.Add(muzzle);
            // A given path skips the flight and coils entirely. The muzzle is put in front of it,
            // and points[count - 1] is the anchor.
            if (count > 1)
            {
                // The rope follows the given points.
                for (int i = 0; i < count; i++) _points.Add(points[i]);
                BuildTube(_points);
                var back = points[count - 1] - points[count - 2];
                // The hook faces along the last segment, or the flight direction if that segment
                // has no length.
                _hook.SetPositionAndRotation(anchor,
                    Quaternion.LookRotation(back.sqrMagnitude > 1e-6f ? back : dir));
                return;
            }

            // Coil the rope along its flight, fading toward the tip and as it settles.
            if (Mathf.Abs(coil) > 2e-3f && travelled > CoilSpacing)
            {
                // Crosses with right when the rope is near vertical, because crossing with up
                // would give a near-zero vector.
                var up = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.right : Vector3.up).normalized;
                var lateral = Vector3.Cross(up, dir);
                for (float d = CoilSpacing; d < travelled; d += CoilSpacing)
                {
                    // Loops shrink to nothing at the tip. With coil 1 over 3 m, the loop at 1.5 m
                    // has a 0.2 m radius.
                    float radius = CoilRadius * coil * (1f - d / travelled);
                    float phase = CoilTwist * d;
                    // cos - 1 keeps each loop touching the straight line at phase 0. At 0.7 rad
                    // per metre, one turn takes about 9 m.
                    var sway = up * (radius * (Mathf.Cos(phase) - 1f)) + lateral * (radius * Mathf.Sin(phase));
                    _points.Add(muzzle + dir * d + sway);
                }
            }

            // The tip closes the list, so there are always at least two points, muzzle and tip, as
            // BuildTube needs.
            _points.Add(tip);
            BuildTube(_points);
            _hook.SetPositionAndRotation(tip, Quaternion.LookRotation(dir));
        }

        // Elastic-out easing.
        private static float ElasticOut(float x)
        {
            if (x <= 0f) return 0f;
            if (x >= 1f) return 1f;
            // Overshoots before settling: at x = 0.1 it returns 1.25, so coil is briefly -0.25.
            return Mathf.Pow(2f, -10f * x) * Mathf.Sin((x * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
        }

        /// <summary>A faceted tube along <paramref name="points"/>, open at both ends.</summary>
        private void BuildTube(List<Vector3> points)
        {
            _vertices.Clear();
            _normals.Clear();
            _uvs.Clear();
            _triangles.Clear();

            float along = 0f;
            var refUp = Vector3.up;
            for (int i = 0; i < points.Count; i++)
            {
                // The ends use one-sided differences and the middle points central ones. This
                // needs at least two points.
                var d = i == 0 ? points[1] - points[0]
                    : i == points.Count - 1 ? points[i] - points[i - 1]
                    : points[i + 1] - points[i - 1];
                d = d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.forward;
                // Once switched to right, the reference stays right for the rest of this rope, so
                // the frame doesn't flip back and forth.
                if (Mathf.Abs(Vector3.Dot(d, refUp)) > 0.95f) refUp = Vector3.right;
                var right = Vector3.Cross(d, refUp).normalized;
                var up = Vector3.Cross(d, right);
                if (i > 0) along += Vector3.Distance(points[i - 1], points[i]);

                // Sides + 1 vertices per ring. The last one repeats the first, so u can run to 1
                // across the seam.
                for (int s = 0; s <= Sides; s++)
                {
                    float angle = s * Mathf.PI * 2f / Sides;
                    var n = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    // Points arrive in world space, but the mesh is drawn under this transform.
                    _vertices.Add(transform.InverseTransformPoint(points[i] + n * Radius));
                    _normals.Add(transform.InverseTransformDirection(n));
                    // v is metres along the rope, so the texture repeats once per metre.
                    _uvs.Add(new Vector2((float)s / Sides, along));
                }
            }

            int ring = Sides + 1;
            for (int i = 0; i + 1 < points.Count; i++)
                for (int s = 0; s < Sides; s++)
                {
                    // One quad per side between ring i and ring i + 1. f is the next side on the
                    // next ring.
                    int a = i * ring + s, b = a + 1, c = a + ring, f = c + 1;
                    _triangles.Add(a); _triangles.Add(c); _triangles.Add(b);
                    _triangles.Add(b); _triangles.Add(c); _triangles.Add(f);
                }
            // Cleared first, so old triangles never index past a shorter new vertex list.
            _tube.Clear();
            _tube.SetVertices(_vertices);
            _tube.SetNormals(_normals);
            _tube.SetUVs(0, _uvs);
            _tube.SetTriangles(_triangles, 0);
            // The rope moves every frame. Stale bounds would cull it wrongly.
            _tube.RecalculateBounds();
        }

        /// <summary>Blows the same puff of smoke from outside.</summary>
        public void BoostPuff(Vector3 at, Vector3 backwards) => PuffAt(at, backwards);

        /// <summary>A puff of smoke at <paramref name="at"/>, blown mostly along <paramref name="outward"/>.</summary>
        private void PuffAt(Vector3 at, Vector3 outward)
        {
            if (_puffMaterial == null) return;
            if (_puff == null)
            {
                var go = new GameObject("Grapple Puff");
                _puff = go.AddComponent<ParticleSystem>();
                // Stopped straight after being added so it can be set up. Emission stays off, and
                // particles come only from Emit.
                _puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = _puff.main;
                main.playOnAwake = false;
                main.loop = false;
                // World space, so the smoke stays where it landed as the player moves.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.38f);
                main.startColor = new Color(0.8f, 0.76f, 0.68f, 0.75f);
                main.gravityModifier = 0.05f;
                main.maxParticles = 64;

                var emission = _puff.emission;
                emission.enabled = false;

                var fade = _puff.colorOverLifetime;
                fade.enabled = true;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
                fade.color = gradient;

                var grow = _puff.sizeOverLifetime;
                grow.enabled = true;
                grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 2.4f));

                var renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = _puffMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            // The whole lot at once, so it reads as a puff rather than smoke with a start and an end.
            var args = new ParticleSystem.EmitParams();
            // 14 particles per puff. With a cap of 64, about four puffs can overlap before new
            // ones are dropped.
            for (int i = 0; i < 14; i++)
            {
                args.position = at + Random.insideUnitSphere * 0.1f;
                // Outward at 1.2 plus a random unit vector leans every particle outward, at 0.8 to
                // 2.6 m/s.
                args.velocity = (outward * 1.2f + Random.insideUnitSphere).normalized * Random.Range(0.8f, 2.6f);
                _puff.Emit(args, 1);
            }
        }

        /// <summary>
        /// A little grapnel — a shaft with three bent prongs out of it — pointing down its own forward (+Z). Built once.
        /// </summary>
        private static Mesh HookMesh()
        {
            // Built once and shared by every rope. OnDestroy only destroys the tube.
            if (_hookMesh != null) return _hookMesh;

            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var t = new List<int>();

            void Rod(Vector3 a, Vector3 b, float ra, float rb)
            {
                const int sides = 6;
                var d = (b - a).normalized;
                var refUp = d;
                // Uses right instead of up when the rod is near vertical, so the cross product
                // doesn't vanish.
                var right = Vector3.Cross(refUp, Mathf.Abs(refUp.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                var up = Vector3.Cross(d, right);
                for (int s = 0; s < sides; s++)
                {
                    float a0 = s * Mathf.PI * 2f / sides, a1 = (s + 1) * Mathf.PI * 2f / sides;
                    var p0 = a + (right * Mathf.Cos(a0) + up * Mathf.Sin(a0)) * ra;
                    var p1 = a + (right * Mathf.Cos(a1) + up * Mathf.Sin(a1)) * ra;
                    // The far corners run a1 then a0, so p0, p1, q0, q1 go around the quad.
                    var q0 = b + (right * Mathf.Cos(a1) + up * Mathf.Sin(a1)) * rb;
                    var q1 = b + (right * Mathf.Cos(a0) + up * Mathf.Sin(a0)) * rb;
                    var normal = Vector3.Cross(p1 - p0, q1 - p0).normalized;
                    // Turns the face normal to point away from the rod's axis.
                    if (Vector3.Dot(normal, (p0 + q0) * 0.5f - (a + b) * 0.5f) < 0f) normal = -normal;
                    int i = v.Count;
                    v.Add(p0); v.Add(p1); v.Add(q0); v.Add(q1);
                    n.Add(normal); n.Add(normal); n.Add(normal); n.Add(normal);
                    // The winding is picked to agree with the outward normal, so the face isn't
                    // culled from outside.
                    if (Vector3.Dot(Vector3.Cross(p1 - p0, q0 - p0), normal) >= 0f)
                    { t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3); }
                    else
                    { t.Add(i); t.Add(i + 2); t.Add(i + 1); t.Add(i); t.Add(i + 3); t.Add(i + 2); }
                }
            }

            // Shaft, and a tapered cap at its front.
            Rod(new Vector3(0, 0, -0.10f), new Vector3(0, 0, 0.12f), 0.016f, 0.016f);
            Rod(new Vector3(0, 0, 0.12f), new Vector3(0, 0, 0.15f), 0.022f, 0.008f);
            // Three prongs around the axis, each bending back over the shaft.
            for (int i = 0; i < 3; i++)
            {
                // Three prongs 120° apart around the shaft's Z axis.
                float ang = i * 120f;
                var outward = Quaternion.Euler(0f, 0f, ang) * Vector3.up;
                // Each prong goes out 0.07 while stepping 0.02 back, then on to 0.09 out at z =
                // -0.03, bent back past its root.
                Rod(new Vector3(0, 0, 0.10f), new Vector3(0, 0, 0.10f) + outward * 0.07f - Vector3.forward * 0.02f, 0.012f,
                    0.010f);
                Rod(new Vector3(0, 0, 0.10f) + outward * 0.07f - Vector3.forward * 0.02f, outward * 0.09f - Vector3.forward * 0.03f,
                    0.010f, 0.004f);
            }

            _hookMesh = new Mesh { name = "Grapple Hook" };
            _hookMesh.SetVertices(v);
            _hookMesh.SetNormals(n);
            _hookMesh.SetTriangles(t, 0);
            _hookMesh.RecalculateBounds();
            return _hookMesh;
        }
    }
}
