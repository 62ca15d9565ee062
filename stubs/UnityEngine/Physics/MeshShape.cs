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
        float[] _box = new float[96];
        int[] _first = new int[16], _count = new int[16];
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
                if ((uint)a < (uint)V.Length && (uint)b < (uint)V.Length && (uint)c < (uint)V.Length) { valid.Add(a); valid.Add(b); valid.Add(c); }
            }
            T = valid.ToArray();
            int n = T.Length / 3;
            _order = new int[n];
            if (n == 0) return;
            var min = new Vector3[n];
            var max = new Vector3[n];
            var mid = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 a = V[T[3 * i]], b = V[T[3 * i + 1]], c = V[T[3 * i + 2]];
                min[i] = Vector3.Min(a, Vector3.Min(b, c));
                max[i] = Vector3.Max(a, Vector3.Max(b, c));
                mid[i] = (min[i] + max[i]) * 0.5f;
                _order[i] = i;
            }
            Build(0, n, min, max, mid, new float[n]);
            Local = new Bounds(new Vector3((_box[0] + _box[3]) * 0.5f, (_box[1] + _box[4]) * 0.5f, (_box[2] + _box[5]) * 0.5f),
                new Vector3(_box[3] - _box[0], _box[4] - _box[1], _box[5] - _box[2]));
        }

        int Build(int start, int end, Vector3[] min, Vector3[] max, Vector3[] mid, float[] keys)
        {
            int node = _nodes++;
            if (_nodes > _first.Length)
            {
                Array.Resize(ref _first, _first.Length * 2);
                Array.Resize(ref _count, _count.Length * 2);
                Array.Resize(ref _box, _first.Length * 6);
            }
            Vector3 lo = min[_order[start]], hi = max[_order[start]], clo = mid[_order[start]], chi = clo;
            for (int i = start + 1; i < end; i++)
            {
                int t = _order[i];
                lo = Vector3.Min(lo, min[t]); hi = Vector3.Max(hi, max[t]);
                clo = Vector3.Min(clo, mid[t]); chi = Vector3.Max(chi, mid[t]);
            }
            int b = node * 6;
            _box[b] = lo.x; _box[b + 1] = lo.y; _box[b + 2] = lo.z; _box[b + 3] = hi.x; _box[b + 4] = hi.y; _box[b + 5] = hi.z;
            if (end - start <= 4)
            {
                _first[node] = start; _count[node] = end - start;
                return node;
            }
            Vector3 span = chi - clo;
            int axis = span.x >= span.y && span.x >= span.z ? 0 : span.y >= span.z ? 1 : 2;
            for (int i = start; i < end; i++) keys[i] = mid[_order[i]][axis];
            int half = (start + end) / 2;
            Select(keys, start, end - 1, half);
            _count[node] = 0;
            Build(start, half, min, max, mid, keys);
            int right = Build(half, end, min, max, mid, keys);
            _first[node] = right;   // after the call: the arrays may have grown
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
