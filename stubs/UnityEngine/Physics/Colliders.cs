// Stand-in for Unity's engine (UnityEngine): Collider (Raycast, ClosestPoint) and the Box, Sphere, Capsule and Mesh colliders (their
// shapes placed by the transform's world pose and scale), RaycastHit, QueryTriggerInteraction, CollisionFlags.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4, CollidedSides = 1, CollidedAbove = 2, CollidedBelow = 4 }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Collider collider => m_Collider;
    }

    public partial class Collider : Component
    {
        // The placed shape and the broad-phase slot; a class of its own so a cloned collider keeps a fresh one.
        internal sealed class Cache { public Shape Shape; public int Epoch = -1, Version, Slot = -1; }
        internal readonly Cache _cache = new Cache();
        bool _enabled = true;

        public Collider() { Physics.Add(this); }

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        public Bounds bounds => Live ? World.Bounds : default;

        internal bool Live => !_destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;

        // The world shape, re-placed from the transform when Physics syncs transforms (each frame, fixed step
        // and SyncTransforms, or every query with autoSyncTransforms), or when the collider's own values change.
        internal ref readonly Shape World
        {
            get
            {
                var k = _cache;
                int epoch = Physics.Epoch, version = Version;
                if (k.Epoch != epoch || k.Version != version)
                {
                    var t = transform;
                    k.Shape = ShapeAt(t.position, t.rotation, t.lossyScale);
                    k.Epoch = epoch; k.Version = version;
                }
                return ref k.Shape;
            }
        }

        internal void Changed() { _cache.Epoch = -1; Physics.Moved(this); }
        internal virtual Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale) => default;
        internal virtual int Version => 0;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || ray.direction == Vector3.zero) return false;
            if (!World.Raycast(ray.origin, ray.direction, maxDistance, Physics.queriesHitBackfaces, out hitInfo)) return false;
            hitInfo.m_Collider = this;
            return true;
        }

        // The point on the collider nearest the given one (that point itself when inside); a mesh answers with its bounds.
        public Vector3 ClosestPoint(Vector3 position)
        {
            ref readonly var s = ref World;
            switch (s.Kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                    var core = Geo.ClosestOnSegment(position, s.P, s.Q);
                    return Vector3.Distance(position, core) <= s.R ? position : core + (position - core).normalized * s.R;
                case ShapeKind.Box:
                    var d = position - s.P;
                    return s.P + s.X * Mathf.Clamp(Vector3.Dot(d, s.X), -s.H.x, s.H.x) + s.Y * Mathf.Clamp(Vector3.Dot(d, s.Y), -s.H.y, s.H.y)
                        + s.Z * Mathf.Clamp(Vector3.Dot(d, s.Z), -s.H.z, s.H.z);
                default: return s.Bounds.ClosestPoint(position);
            }
        }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
        internal static Vector3 Point(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 local)
            => position + rotation * Vector3.Scale(scale, local);
    }

    public partial class BoxCollider : Collider
    {
        Vector3 _center, _size = Vector3.one;
        public Vector3 center { get => _center; set { _center = value; Changed(); } }
        public Vector3 size { get => _size; set { _size = value; Changed(); } }

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => Shape.Box(Point(position, rotation, scale, _center), rotation, Vector3.Scale(_size, scale) * 0.5f);
    }

    public partial class SphereCollider : Collider
    {
        Vector3 _center;
        float _radius = 0.5f;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => Shape.Sphere(Point(position, rotation, scale, _center), _radius * Math.Max(Math.Abs(scale.x), MaxAbs(scale.y, scale.z)));
    }

    public partial class CapsuleCollider : Collider
    {
        Vector3 _center;
        float _radius = 0.5f, _height = 2f;
        int _direction = 1;
        public Vector3 center { get => _center; set { _center = value; Changed(); } }
        public float radius { get => _radius; set { _radius = value; Changed(); } }
        public float height { get => _height; set { _height = value; Changed(); } }

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            int d = Math.Clamp(_direction, 0, 2);
            Vector3 axis = default; axis[d] = 1f;
            float r = _radius * MaxAbs(scale[(d + 1) % 3], scale[(d + 2) % 3]);
            float half = Math.Max(0f, _height * Math.Abs(scale[d]) * 0.5f - r);
            Vector3 c = Point(position, rotation, scale, _center), a = rotation * axis * half;
            return Shape.Capsule(c - a, c + a, r);
        }
    }

    public partial class MeshCollider : Collider
    {
        Mesh _mesh;
        bool _convex;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; Changed(); } }
        public bool convex { get => _convex; set { _convex = value; Changed(); } }
        internal override int Version => _mesh != null ? _mesh._version : 0;

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
            => Shape.MeshAt(_mesh != null ? _mesh.Shape() : null, position, rotation, scale, _convex);
    }
}
