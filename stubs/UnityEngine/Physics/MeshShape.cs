// Stand-in for Unity's engine (UnityEngine): a mesh's collision data — its triangles in the mesh's own space
// with a bounding-volume tree, queried by local boxes and rays and tested in world space by the colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class MeshShape
    {
        public readonly int Version;
        public readonly Vector3[] V;
        public readonly int[] T;
        public readonly Bounds Local;
        float[] _box;
        int[] _first, _count;
        int _nodes;
        readonly int[] _order;

        public int TriangleCount => T.Length / 3;

        public MeshShape(Vector3[] vertices, int[] triangles, int version)
        {
            Version = version;
            V = vertices;
            var valid = new List<int>(triangles.Length);
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                // Triangles with an index outside the vertex array are dropped silently here,
                // whereas Unity refuses such indices with an error when they are set on the mesh.
                if ((uint)a < (uint)V.Length && (uint)b < (uint)V.Length && (uint)c < (uint)V.Length) { valid.Add(a); valid.Add(b); valid.Add(c); }
            }
            T = valid.ToArray();
            int n = T.Length / 3;
            _order = new int[n];
            if (n == 0) return;
            // per triangle: min xyz, max xyz
            var tb = new float[6 * n];
            for (int i = 0; i < n; i++)
            {
                Vector3 a = V[T[3 * i]], b = V[T[3 * i + 1]], c = V[T[3 * i + 2]];
                int o = 6 * i;
                tb[o] = Math.Min(a.x, Math.Min(b.x, c.x)); tb[o + 1] = Math.Min(a.y, Math.Min(b.y, c.y)); tb[o + 2] = Math.Min(a.z, Math.Min(b.z, c.z));
                tb[o + 3] = Math.Max(a.x, Math.Max(b.x, c.x)); tb[o + 4] = Math.Max(a.y, Math.Max(b.y, c.y)); tb[o + 5] = Math.Max(a.z, Math.Max(b.z, c.z));
                _order[i] = i;
            }
            _first = new int[2 * n + 1];
            _count = new int[2 * n + 1];
            _box = new float[6 * (2 * n + 1)];
            Build(0, n, tb, new float[n]);
            Local = new Bounds(new Vector3((_box[0] + _box[3]) * 0.5f, (_box[1] + _box[4]) * 0.5f, (_box[2] + _box[5]) * 0.5f),
                new Vector3(_box[3] - _box[0], _box[4] - _box[1], _box[5] - _box[2]));
        }

        int Build(int start, int end, float[] tb, float[] keys)
        {
            int node = _nodes++, b = node * 6;
            float x0 = float.MaxValue, y0 = x0, z0 = x0, x1 = float.MinValue, y1 = x1, z1 = x1;
            float cx0 = x0, cy0 = x0, cz0 = x0, cx1 = x1, cy1 = x1, cz1 = x1;
            for (int i = start; i < end; i++)
            {
                int o = 6 * _order[i];
                float ax = tb[o], ay = tb[o + 1], az = tb[o + 2], bx = tb[o + 3], by = tb[o + 4], bz = tb[o + 5];
                if (ax < x0) x0 = ax; if (ay < y0) y0 = ay; if (az < z0) z0 = az;
                if (bx > x1) x1 = bx; if (by > y1) y1 = by; if (bz > z1) z1 = bz;
                float mx = ax + bx, my = ay + by, mz = az + bz;
                if (mx < cx0) cx0 = mx; if (mx > cx1) cx1 = mx;
                if (my < cy0) cy0 = my; if (my > cy1) cy1 = my;
                if (mz < cz0) cz0 = mz; if (mz > cz1) cz1 = mz;
            }
            _box[b] = x0; _box[b + 1] = y0; _box[b + 2] = z0; _box[b + 3] = x1; _box[b + 4] = y1; _box[b + 5] = z1;
            if (end - start <= 4)
            {
                _first[node] = start; _count[node] = end - start;
                return node;
            }
            float sx = cx1 - cx0, sy = cy1 - cy0, sz = cz1 - cz0;
            int axis = sx >= sy && sx >= sz ? 0 : sy >= sz ? 1 : 2;
            for (int i = start; i < end; i++) { int o = 6 * _order[i] + axis; keys[i] = tb[o] + tb[o + 3]; }
            int half = (start + end) / 2;
            Select(keys, start, end - 1, half);
            Build(start, half, tb, keys);
            _first[node] = Build(half, end, tb, keys);
            return node;
        }

        // Partial sort of _order by keys so that position k holds its own rank (quickselect).
        void Select(float[] keys, int lo, int hi, int k)
        {
            while (hi > lo)
            {
                float pivot = keys[(lo + hi) >> 1];
                int i = lo, j = hi;
                while (i <= j)
                {
                    while (keys[i] < pivot) i++;
                    while (keys[j] > pivot) j--;
                    if (i > j) break;
                    (keys[i], keys[j]) = (keys[j], keys[i]);
                    (_order[i], _order[j]) = (_order[j], _order[i]);
                    i++; j--;
                }
                if (k <= j) hi = j; else if (k >= i) lo = i; else return;
            }
        }

        // Triangles whose local bounds meet the local box [lo, hi].
        public void Overlap(Vector3 lo, Vector3 hi, List<int> result)
        {
            if (_nodes == 0) return;
            Span<int> stack = stackalloc int[64];
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                int node = stack[--sp], b = node * 6;
                if (_box[b] > hi.x || _box[b + 3] < lo.x || _box[b + 1] > hi.y || _box[b + 4] < lo.y || _box[b + 2] > hi.z || _box[b + 5] < lo.z) continue;
                if (_count[node] > 0)
                {
                    for (int i = _first[node], e = i + _count[node]; i < e; i++) result.Add(_order[i]);
                    continue;
                }
                stack[sp++] = node + 1;
                stack[sp++] = _first[node];
            }
        }

        // Nearest triangle hit by the ray: the local ray (lo, ld) walks the tree, the triangle test runs on the world ray.
        public bool Raycast(in Shape s, Vector3 o, Vector3 d, Vector3 lo, Vector3 ld, float max, bool backfaces, out float best, out Vector3 normal, out int triangle)
        {
            best = max; normal = default; triangle = -1;
            if (_nodes == 0) return false;
            float ix = 1f / ld.x, iy = 1f / ld.y, iz = 1f / ld.z;
            Span<int> stack = stackalloc int[64];
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                int node = stack[--sp], b = node * 6;
                if (!SlabHit(_box, b, lo, ix, iy, iz, best)) continue;
                if (_count[node] > 0)
                {
                    for (int i = _first[node], e = i + _count[node]; i < e; i++)
                    {
                        int t = _order[i];
                        s.Triangle(t, out var a, out var bb, out var c);
                        if (Geo.RayTriangle(o, d, a, bb, c, backfaces, out float dist) && dist <= best)
                        {
                            best = dist; triangle = t;
                            normal = Vector3.Cross(bb - a, c - a).normalized;
                        }
                    }
                    continue;
                }
                stack[sp++] = node + 1;
                stack[sp++] = _first[node];
            }
            return triangle >= 0;
        }

        static bool SlabHit(float[] box, int b, Vector3 o, float ix, float iy, float iz, float max)
        {
            float t1 = (box[b] - o.x) * ix, t2 = (box[b + 3] - o.x) * ix;
            float tmin = Math.Min(t1, t2), tmax = Math.Max(t1, t2);
            t1 = (box[b + 1] - o.y) * iy; t2 = (box[b + 4] - o.y) * iy;
            tmin = Math.Max(tmin, Math.Min(t1, t2)); tmax = Math.Min(tmax, Math.Max(t1, t2));
            t1 = (box[b + 2] - o.z) * iz; t2 = (box[b + 5] - o.z) * iz;
            tmin = Math.Max(tmin, Math.Min(t1, t2)); tmax = Math.Min(tmax, Math.Max(t1, t2));
            // NaN (a zero direction on a face plane) counts as a hit, to stay conservative
            return !(tmax < Math.Max(tmin, 0f)) && !(tmin > max);
        }
    }
}
