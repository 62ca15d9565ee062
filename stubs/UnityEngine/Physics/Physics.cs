// Stand-in for Unity's engine (UnityEngine): Physics — the scene queries (rays, sphere casts, line casts,
// sphere/box checks and overlaps, ComputePenetration) over every enabled collider of an active GameObject,
// honouring layer masks, triggers (QueryTriggerInteraction) and queriesHitBackfaces. No simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        const float Infinity = float.PositiveInfinity;

        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }

        // Collider shapes are re-placed from their transforms once per frame and fixed step, on SyncTransforms,
        // or on every query with autoSyncTransforms, as Unity's physics scene reads transforms.
        static int s_epoch, s_frame = -1;
        static float s_fixedTime = float.NaN;
        internal static int Epoch
        {
            get
            {
                if (Time.frameCount != s_frame || Time.fixedTime != s_fixedTime) { s_frame = Time.frameCount; s_fixedTime = Time.fixedTime; s_epoch++; }
                return s_epoch;
            }
        }
        public static void SyncTransforms() => s_epoch++;

        static Physics()
        {
            StandIn.Player.Resetting += () => { queriesHitTriggers = true; queriesHitBackfaces = false; autoSyncTransforms = false; s_epoch++; };
        }

        // The broad phase: every collider made, with its world bounds as of the last sync.
        struct Box { public float X0, Y0, Z0, X1, Y1, Z1; }
        static Collider[] s_cols = new Collider[256];
        static Box[] s_boxes = new Box[256];
        static int s_count, s_built = -1;
        static readonly List<Collider> s_moved = new List<Collider>();
        static readonly List<Collider> s_live = new List<Collider>();

        internal static void Add(Collider c)
        {
            if (s_count == s_cols.Length) { Array.Resize(ref s_cols, s_count * 2); Array.Resize(ref s_boxes, s_count * 2); }
            c._cache.Slot = s_count;
            s_cols[s_count] = c;
            s_boxes[s_count++] = new Box { X0 = 1f, X1 = -1f };
            s_moved.Add(c);
        }

        internal static void Moved(Collider c) => s_moved.Add(c);

        static void Refresh()
        {
            if (autoSyncTransforms) s_epoch++;
            int epoch = Epoch;
            if (epoch != s_built)
            {
                for (int i = 0; i < s_count; i++)
                {
                    var c = s_cols[i];
                    if (c._destroyed) { Remove(i--); continue; }
                    Place(i, c);
                }
                s_built = epoch;
            }
            else
                foreach (var c in s_moved)
                {
                    int slot = c._cache.Slot;
                    if (slot >= 0 && slot < s_count && ReferenceEquals(s_cols[slot], c) && !c._destroyed) Place(slot, c);
                }
            s_moved.Clear();
        }

        static void Remove(int i)
        {
            s_cols[i]._cache.Slot = -1;
            s_cols[i] = s_cols[--s_count];
            s_boxes[i] = s_boxes[s_count];
            s_cols[i]._cache.Slot = i;
            s_cols[s_count] = null;
        }

        static void Place(int i, Collider c)
        {
            if (c.gameObject == null) { s_boxes[i] = new Box { X0 = 1f, X1 = -1f }; return; }
            Bounds b = c.World.Bounds;
            Vector3 lo = b.min, hi = b.max;
            s_boxes[i] = new Box { X0 = lo.x, Y0 = lo.y, Z0 = lo.z, X1 = hi.x, Y1 = hi.y, Z1 = hi.z };
        }

        static bool Passes(Collider c, int mask, bool triggers)
            => !c._destroyed && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
            && (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || triggers);

        static bool Triggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;

        // The colliders a query may see whose bounds meet the area, by mask and trigger rule.
        internal static List<Collider> Gather(Bounds area, int mask, QueryTriggerInteraction q, List<Collider> into = null)
        {
            Refresh();
            var live = into ?? s_live;
            live.Clear();
            bool triggers = Triggers(q);
            Vector3 lo = area.min, hi = area.max;
            for (int i = 0; i < s_count; i++)
            {
                ref Box b = ref s_boxes[i];
                if (b.X0 > hi.x || b.X1 < lo.x || b.Y0 > hi.y || b.Y1 < lo.y || b.Z0 > hi.z || b.Z1 < lo.z) continue;
                if (Passes(s_cols[i], mask, triggers)) live.Add(s_cols[i]);
            }
            return live;
        }

        static bool Slab(float o, float inv, float lo, float hi, ref float tmin, ref float tmax)
        {
            if (float.IsInfinity(inv)) return o >= lo && o <= hi;
            float t1 = (lo - o) * inv, t2 = (hi - o) * inv;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            return tmin <= tmax;
        }

        // The colliders whose bounds, grown by the radius, the ray (unit direction) meets within max.
        static List<Collider> GatherRay(Vector3 o, Vector3 d, float max, float grow, int mask, QueryTriggerInteraction q)
        {
            Refresh();
            s_live.Clear();
            bool triggers = Triggers(q);
            float ix = 1f / d.x, iy = 1f / d.y, iz = 1f / d.z;
            for (int i = 0; i < s_count; i++)
            {
                ref Box b = ref s_boxes[i];
                float tmin = 0f, tmax = max;
                if (b.X0 > b.X1 || !Slab(o.x, ix, b.X0 - grow, b.X1 + grow, ref tmin, ref tmax) || !Slab(o.y, iy, b.Y0 - grow, b.Y1 + grow, ref tmin, ref tmax)
                    || !Slab(o.z, iz, b.Z0 - grow, b.Z1 + grow, ref tmin, ref tmax)) continue;
                if (Passes(s_cols[i], mask, triggers)) s_live.Add(s_cols[i]);
            }
            return s_live;
        }

        static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, out RaycastHit hitInfo, List<RaycastHit> all)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-12f || float.IsNaN(len)) return false;
            Vector3 d = direction / len;
            float best = maxDistance;
            bool any = false, backfaces = queriesHitBackfaces;
            foreach (var c in GatherRay(origin, d, maxDistance, radius, layerMask, q))
            {
                ref readonly Shape s = ref c.World;
                float limit = all != null ? maxDistance : best;
                RaycastHit hit;
                if (radius > 0f ? !s.SphereCast(origin, radius, d, limit, backfaces, out hit) : !s.Raycast(origin, d, limit, backfaces, out hit)) continue;
                hit.m_Collider = c;
                if (all != null) all.Add(hit);
                if (!any || hit.distance < best) { best = hit.distance; hitInfo = hit; any = true; }
            }
            return any;
        }

        static RaycastHit[] CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var all = new List<RaycastHit>();
            Cast(origin, direction, radius, maxDistance, layerMask, q, out _, all);
            // Hits come back sorted nearest first, whereas Unity leaves the order of RaycastAll
            // results undefined, so callers that depend on this order behave differently in Unity.
            all.Sort((a, b) => a.distance.CompareTo(b.distance));
            return all.ToArray();
        }

        static int Fill(RaycastHit[] found, RaycastHit[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out _, null);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo, null);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, out hitInfo, null);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Because the hits are sorted first, a results array that is too short keeps the nearest
        /// hits here; Unity does not promise which hits a short array keeps.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, queryTriggerInteraction, out hitInfo, null);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, Math.Max(radius, 1e-6f), maxDistance, layerMask, queryTriggerInteraction, out hitInfo, null);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, 0f, (end - start).magnitude, layerMask, queryTriggerInteraction, out _, null);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, 0f, (end - start).magnitude, layerMask, queryTriggerInteraction, out hitInfo, null);

        static List<Collider> OverlapSphereList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q, bool first)
        {
            var found = new List<Collider>();
            foreach (var c in Gather(new Bounds(position, Vector3.one * (2f * radius)), layerMask, q))
            {
                ref readonly Shape s = ref c.World;
                if (!s.Push(position, position, radius, out _, out _, out _)) continue;
                found.Add(c);
                if (first) break;
            }
            return found;
        }

        static List<Collider> OverlapBoxList(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q, bool first)
        {
            var found = new List<Collider>();
            var box = Shape.Box(center, orientation, halfExtents);
            var axes = box.Axes();
            foreach (var c in Gather(box.Bounds, layerMask, q))
            {
                ref readonly Shape s = ref c.World;
                if (!s.OverlapBox(center, axes, box.H)) continue;
                found.Add(c);
                if (first) break;
            }
            return found;
        }

        static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBoxList(center, halfExtents, orientation, layermask, queryTriggerInteraction, true).Count > 0;
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBoxList(center, halfExtents, orientation, mask, queryTriggerInteraction, false), results);

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            var a = colliderA.ShapeAt(positionA, rotationA, colliderA.transform.lossyScale);
            var b = colliderB.ShapeAt(positionB, rotationB, colliderB.transform.lossyScale);
            if (!a.Bounds.Intersects(b.Bounds) || !Penetrate(a, b, out direction, out distance)) { direction = Vector3.zero; distance = 0f; return false; }
            return true;
        }

        // The push that moves shape a out of shape b.
        internal static bool Penetrate(in Shape a, in Shape b, out Vector3 dir, out float depth)
        {
            dir = default; depth = 0f;
            switch (a.Kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                    return b.Push(a.P, a.Q, a.R, out dir, out depth, out _);
                case ShapeKind.Box:
                    return b.PushBox(a.P, a.Axes(), a.H, out dir, out depth);
                case ShapeKind.Mesh:
                    if (b.Kind == ShapeKind.Mesh || b.Kind == ShapeKind.None || !Penetrate(b, a, out dir, out depth)) return false;
                    dir = -dir;
                    return true;
                default: return false;
            }
        }
    }
}
