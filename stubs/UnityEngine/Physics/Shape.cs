// Stand-in for Unity's engine (UnityEngine): a collider's shape placed in the world (sphere, capsule,
// oriented box or mesh) and the queries run on it: ray, swept sphere, overlap and penetration.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal enum ShapeKind { None, Sphere, Capsule, Box, Mesh }

    internal struct Shape
    {
        public ShapeKind Kind;
        public Vector3 P, Q;        // sphere centre, capsule ends, box centre, mesh origin
        public float R;
        public Vector3 X, Y, Z;     // box: unit axes; mesh: axes times scale
        public Vector3 H;           // box: half extents; mesh: scale
        public MeshShape Mesh;
        public bool Flip, Convex;
        public Bounds Bounds;

        [ThreadStatic] static List<int> s_tris;
        static List<int> Scratch() { var l = s_tris ??= new List<int>(); l.Clear(); return l; }

        public static Shape Sphere(Vector3 c, float r)
            => new Shape { Kind = ShapeKind.Sphere, P = c, Q = c, R = r, Bounds = new Bounds(c, Vector3.one * (2f * r)) };

        public static Shape Capsule(Vector3 p, Vector3 q, float r)
        {
            var b = new Bounds((p + q) * 0.5f, Abs(q - p) + Vector3.one * (2f * r));
            return new Shape { Kind = ShapeKind.Capsule, P = p, Q = q, R = r, Bounds = b };
        }

        public static Shape Box(Vector3 c, Quaternion rot, Vector3 h)
        {
            Vector3 x = rot * Vector3.right, y = rot * Vector3.up, z = rot * Vector3.forward;
            h = Abs(h);
            return new Shape { Kind = ShapeKind.Box, P = c, X = x, Y = y, Z = z, H = h, Bounds = new Bounds(c, 2f * (Abs(x) * h.x + Abs(y) * h.y + Abs(z) * h.z)) };
        }

        public static Shape MeshAt(MeshShape mesh, Vector3 pos, Quaternion rot, Vector3 scale, bool convex)
        {
            if (mesh == null || mesh.TriangleCount == 0 || scale.x == 0f || scale.y == 0f || scale.z == 0f)
                return new Shape { Kind = ShapeKind.None, P = pos, Bounds = new Bounds(pos, Vector3.zero) };
            var s = new Shape
            {
                Kind = ShapeKind.Mesh, P = pos, Mesh = mesh, H = scale, Convex = convex, Flip = scale.x * scale.y * scale.z < 0f,
                X = rot * Vector3.right * scale.x, Y = rot * Vector3.up * scale.y, Z = rot * Vector3.forward * scale.z,
            };
            Vector3 c = mesh.Local.center, e = mesh.Local.extents;
            s.Bounds = new Bounds(s.World(c), 2f * (Abs(s.X) * e.x + Abs(s.Y) * e.y + Abs(s.Z) * e.z));
            return s;
        }

        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Vector3 World(Vector3 l) => P + X * l.x + Y * l.y + Z * l.z;
        public Vector3 LocalDir(Vector3 w) => new Vector3(Vector3.Dot(w, X) / (H.x * H.x), Vector3.Dot(w, Y) / (H.y * H.y), Vector3.Dot(w, Z) / (H.z * H.z));
        public Vector3 Local(Vector3 w) => LocalDir(w - P);

        public void Triangle(int t, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            var v = Mesh.V; var i = Mesh.T;
            a = World(v[i[3 * t]]);
            if (Flip) { c = World(v[i[3 * t + 1]]); b = World(v[i[3 * t + 2]]); }
            else { b = World(v[i[3 * t + 1]]); c = World(v[i[3 * t + 2]]); }
        }

        // Mesh triangles whose bounds meet a world box.
        public void Candidates(Bounds world, List<int> result)
        {
            Vector3 c = Local(world.center), w = world.extents;
            Vector3 ix = X / (H.x * H.x), iy = Y / (H.y * H.y), iz = Z / (H.z * H.z);
            Vector3 e = new Vector3(Vector3.Dot(Abs(ix), w), Vector3.Dot(Abs(iy), w), Vector3.Dot(Abs(iz), w));
            Mesh.Overlap(c - e, c + e, result);
        }

        /// <summary>
        /// A convex mesh keeps its own triangles here; the only changes are this inside test
        /// against their planes and no backface hits. Unity instead builds a convex hull of the
        /// mesh for a convex MeshCollider, so a non-convex mesh marked convex collides differently
        /// in this stub.
        /// </summary>
        bool InsideConvex(Vector3 p)
        {
            for (int t = 0; t < Mesh.TriangleCount; t++)
            {
                Triangle(t, out var a, out var b, out var c);
                if (Vector3.Dot(p - a, Vector3.Cross(b - a, c - a)) > 0f) return false;
            }
            return true;
        }

        public bool Raycast(Vector3 o, Vector3 d, float max, bool backfaces, out RaycastHit hit)
        {
            hit = default;
            float t; Vector3 n;
            switch (Kind)
            {
                case ShapeKind.Sphere:
                    if (!Geo.RaySphere(o, d, P, R, out t) || t > max) return false;
                    n = (o + d * t - P).normalized;
                    break;
                case ShapeKind.Capsule:
                    if (!Geo.RayCapsule(o, d, P, Q, R, out t) || t > max) return false;
                    n = (o + d * t - Geo.ClosestOnSegment(o + d * t, P, Q)).normalized;
                    break;
                case ShapeKind.Box:
                    if (!Geo.RayBox(o, d, P, X, Y, Z, H, out t, out n) || t > max) return false;
                    break;
                case ShapeKind.Mesh:
                    if (!Mesh.Raycast(this, o, d, Local(o), LocalDir(d), max, backfaces && !Convex, out t, out n, out int tri)) return false;
                    hit.triangleIndex = tri;
                    break;
                default: return false;
            }
            hit.point = o + d * t; hit.normal = n; hit.distance = t;
            return true;
        }

        public bool SphereCast(Vector3 o, float r, Vector3 d, float max, bool backfaces, out RaycastHit hit)
        {
            hit = default;
            float t; Vector3 point, n;
            switch (Kind)
            {
                case ShapeKind.Sphere:
                    if (!Geo.RaySphere(o, d, P, R + r, out t) || t > max) return false;
                    n = (o + d * t - P).normalized; point = P + n * R;
                    break;
                case ShapeKind.Capsule:
                {
                    if (!Geo.RayCapsule(o, d, P, Q, R + r, out t) || t > max) return false;
                    Vector3 s = Geo.ClosestOnSegment(o + d * t, P, Q);
                    n = (o + d * t - s).normalized; point = s + n * R;
                    break;
                }
                case ShapeKind.Box:
                    if (!Geo.SweepBox(o, r, d, P, X, Y, Z, H, out t, out point, out n) || t > max) return false;
                    break;
                case ShapeKind.Mesh:
                {
                    var sweep = new Bounds(o + d * (max * 0.5f), new Vector3(Math.Abs(d.x), Math.Abs(d.y), Math.Abs(d.z)) * max + Vector3.one * (2f * r));
                    var tris = Scratch();
                    Candidates(sweep, tris);
                    t = max; point = n = default;
                    int best = -1;
                    foreach (int i in tris)
                    {
                        Triangle(i, out var a, out var b, out var c);
                        if (Geo.SweepTriangle(o, r, d, a, b, c, backfaces && !Convex, out float ti, out var pi, out var ni) && ti <= t)
                        { t = ti; point = pi; n = ni; best = i; }
                    }
                    if (best < 0) return false;
                    hit.triangleIndex = best;
                    break;
                }
                default: return false;
            }
            hit.point = point; hit.normal = n; hit.distance = t;
            return true;
        }

        // Deepest penetration of a point/segment core with radius r into this shape: the push for the core.
        public bool Push(Vector3 p, Vector3 q, float r, out Vector3 dir, out float depth, out Vector3 point)
        {
            dir = point = default; depth = 0f;
            switch (Kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                {
                    Vector3 onCore, onThis;
                    if (Kind == ShapeKind.Sphere) { onThis = P; onCore = Geo.ClosestOnSegment(P, p, q); }
                    else Geo.SegmentSegment(p, q, P, Q, out onCore, out onThis);
                    Vector3 v = onCore - onThis;
                    float dist = v.magnitude;
                    if (dist >= r + R) return false;
                    dir = dist > 1e-6f ? v / dist : Vector3.up;
                    depth = r + R - dist;
                    point = onThis + dir * R;
                    return true;
                }
                case ShapeKind.Box:
                    return Geo.CoreBox(p, q, r, P, X, Y, Z, H, out dir, out depth, out point);
                case ShapeKind.Mesh:
                {
                    var tris = Scratch();
                    Candidates(Shape.Capsule(p, q, r).Bounds, tris);
                    foreach (int i in tris)
                    {
                        Triangle(i, out var a, out var b, out var c);
                        if (Geo.CoreTriangle(p, q, r, a, b, c, out var di, out float de, out var pi) && de > depth)
                        { dir = di; depth = de; point = pi; }
                    }
                    if (depth <= 0f && Convex && InsideConvex(p)) { dir = (p - Bounds.center).normalized; depth = r; point = p; }
                    return depth > 0f;
                }
                default: return false;
            }
        }

        // Whether an oriented box (centre, unit axes, half extents) overlaps this shape.
        public bool OverlapBox(Vector3 c, Vector3[] axes, Vector3 h)
        {
            switch (Kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                    return Geo.CoreBox(P, Q, R, c, axes[0], axes[1], axes[2], h, out _, out _, out _);
                case ShapeKind.Box:
                    return Geo.BoxBox(c, axes, h, P, new[] { X, Y, Z }, H, out _, out _);
                case ShapeKind.Mesh:
                {
                    var tris = Scratch();
                    Candidates(BoxBounds(c, axes, h), tris);
                    foreach (int i in tris)
                    {
                        Triangle(i, out var a, out var b, out var t);
                        if (Geo.BoxTriangle(c, axes, h, a, b, t, out _, out _)) return true;
                    }
                    return Convex && InsideConvex(c);
                }
                default: return false;
            }
        }

        // Push for the box (centre, unit axes, half extents) out of this shape; for a mesh the pushes of
        // the deepest triangles are gathered in turn.
        public bool PushBox(Vector3 c, Vector3[] axes, Vector3 h, out Vector3 dir, out float depth)
        {
            dir = default; depth = 0f;
            switch (Kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                    if (!Geo.CoreBox(P, Q, R, c, axes[0], axes[1], axes[2], h, out var d, out depth, out _)) return false;
                    dir = -d;
                    return true;
                case ShapeKind.Box:
                    return Geo.BoxBox(c, axes, h, P, new[] { X, Y, Z }, H, out dir, out depth);
                case ShapeKind.Mesh:
                {
                    var tris = Scratch();
                    Candidates(BoxBounds(c, axes, h), tris);
                    Vector3 total = Vector3.zero;
                    for (int iter = 0; iter < 8; iter++)
                    {
                        float best = 0f; Vector3 bestDir = default;
                        foreach (int i in tris)
                        {
                            Triangle(i, out var a, out var b, out var t);
                            if (Geo.BoxTriangle(c + total, axes, h, a, b, t, out var di, out float de) && de > best) { best = de; bestDir = di; }
                        }
                        if (best <= 1e-5f) break;
                        total += bestDir * best;
                    }
                    depth = total.magnitude;
                    if (depth <= 1e-5f) { depth = 0f; return false; }
                    dir = total / depth;
                    return true;
                }
                default: return false;
            }
        }

        public Vector3[] Axes() => new[] { X, Y, Z };
        public static Bounds BoxBounds(Vector3 c, Vector3[] axes, Vector3 h)
            => new Bounds(c, 2f * (Abs(axes[0]) * h.x + Abs(axes[1]) * h.y + Abs(axes[2]) * h.z));
    }
}
