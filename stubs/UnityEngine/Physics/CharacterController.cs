// Stand-in for Unity's engine (UnityEngine): CharacterController (an upright capsule moved by a simple
// collide-and-slide: an up pass with the step offset, a side pass, a down pass; slopes steeper than the
// slope limit act as walls) and ControllerColliderHit, sent as OnControllerColliderHit to the GameObject's scripts.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
        public float moveLength { get; internal set; }
    }

    public partial class CharacterController : Collider
    {
        Vector3 _center;
        float _radius = 0.5f, _height = 2f;
        public Vector3 center { get => _center; set { _center = value; Changed(); } }
        public float radius { get => _radius; set { _radius = value; Changed(); } }
        public float height { get => _height; set { _height = value; Changed(); } }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        /// <summary>
        /// skinWidth is only stored: Move never reads it, so surfaces push the capsule out until it
        /// just touches them, plus a fixed 1e-4 gap in Apply. Unity differs: there, colliders may
        /// sink into the controller by up to the skin width.
        /// </summary>
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override Shape ShapeAt(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            float r = _radius * MaxAbs(scale.x, scale.z);
            float half = Math.Max(0f, _height * Math.Abs(scale.y) * 0.5f - r);
            Vector3 c = Point(position, rotation, scale, _center);
            return Shape.Capsule(c - Vector3.up * half, c + Vector3.up * half, r);
        }

        struct Contact { public Collider Collider; public Vector3 Point, Normal; public int Kind; }

        readonly List<Collider> _near = new List<Collider>();
        readonly List<List<int>> _tris = new List<List<int>>();
        readonly List<Contact> _contacts = new List<Contact>();
        Vector3 _offset;   // capsule centre from the transform's position
        float _r, _half, _cosLimit;
        Vector3 _sideDir;
        CollisionFlags _flags;

        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live) return CollisionFlags.None;
            var t = transform;
            Vector3 start = t.position;
            var shape = ShapeAt(start, t.rotation, t.lossyScale);
            _offset = (shape.P + shape.Q) * 0.5f - start;
            _r = shape.R; _half = (shape.Q.y - shape.P.y) * 0.5f;
            _cosLimit = MathF.Cos(Math.Clamp(slopeLimit, 0f, 90f) * MathF.PI / 180f);
            _flags = CollisionFlags.None;
            _contacts.Clear();
            Vector3 pos = start;
            if (motion.magnitude >= minMoveDistance)
            {
                Vector3 side = new Vector3(motion.x, 0f, motion.z);
                float up = Math.Max(0f, motion.y), down = Math.Max(0f, -motion.y);
                float step = side.sqrMagnitude > 1e-10f && motion.y <= 0f ? Math.Min(stepOffset, _half * 2f + _r) : 0f;
                Vector3 before = pos;
                Pass(ref pos, Vector3.up * (up + step), 0);
                float lifted = Math.Max(0f, pos.y - before.y - up);
                _sideDir = side.normalized;
                Pass(ref pos, side, 1);
                Pass(ref pos, Vector3.down * (down + lifted), 2);
            }
            t.position = pos;
            Changed();
            collisionFlags = _flags;
            isGrounded = (_flags & CollisionFlags.Below) != 0;
            velocity = Time.deltaTime > 0f ? (pos - start) / Time.deltaTime : Vector3.zero;
            Send(motion);
            return _flags;
        }

        // Moves the capsule along one leg in short steps, pushing it out of whatever it meets and sliding on.
        void Pass(ref Vector3 pos, Vector3 motion, int pass)
        {
            float length = motion.magnitude;
            if (length < 1e-7f) return;
            Vector3 c0 = pos + _offset, c1 = c0 + motion;
            var area = new Bounds((c0 + c1) * 0.5f, new Vector3(Math.Abs(motion.x), Math.Abs(motion.y), Math.Abs(motion.z)) + new Vector3(2f * _r, 2f * (_half + _r), 2f * _r) + Vector3.one * (0.1f + 2f * length));
            Near(area);
            int steps = Math.Min(200, Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.02f, _r * 0.4f))));
            Vector3 delta = motion / steps;
            for (int i = 0; i < steps; i++)
            {
                pos += delta;
                for (int iter = 0; iter < 4; iter++)
                    if (!Resolve(ref pos, ref delta, pass)) break;
            }
        }

        void Near(Bounds area)
        {
            Physics.Gather(area, Physics.AllLayers, QueryTriggerInteraction.Ignore, _near);
            var me = transform;
            for (int i = _near.Count - 1; i >= 0; i--)
                if (ReferenceEquals(_near[i], this) || _near[i].transform.IsChildOf(me)) _near.RemoveAt(i);
            while (_tris.Count < _near.Count) _tris.Add(new List<int>());
            for (int i = 0; i < _near.Count; i++)
            {
                _tris[i].Clear();
                ref readonly Shape s = ref _near[i].World;
                if (s.Kind == ShapeKind.Mesh) s.Candidates(area, _tris[i]);
            }
        }

        // One round of pushes out of every nearby shape; false when nothing was touched.
        bool Resolve(ref Vector3 pos, ref Vector3 delta, int pass)
        {
            bool pushed = false;
            for (int i = 0; i < _near.Count; i++)
            {
                var c = _near[i];
                ref readonly Shape s = ref c.World;
                if (s.Kind == ShapeKind.Mesh)
                {
                    foreach (int tri in _tris[i])
                    {
                        s.Triangle(tri, out var a, out var b, out var cc);
                        Vector3 centre = pos + _offset;
                        if (Math.Min(a.x, Math.Min(b.x, cc.x)) > centre.x + _r || Math.Max(a.x, Math.Max(b.x, cc.x)) < centre.x - _r
                            || Math.Min(a.z, Math.Min(b.z, cc.z)) > centre.z + _r || Math.Max(a.z, Math.Max(b.z, cc.z)) < centre.z - _r
                            || Math.Min(a.y, Math.Min(b.y, cc.y)) > centre.y + _half + _r || Math.Max(a.y, Math.Max(b.y, cc.y)) < centre.y - _half - _r) continue;
                        if (Geo.CoreTriangle(centre - Vector3.up * _half, centre + Vector3.up * _half, _r, a, b, cc, out var dir, out float depth, out var point))
                            pushed |= Apply(ref pos, ref delta, c, dir, depth, point, pass);
                    }
                }
                else
                {
                    Vector3 centre = pos + _offset;
                    if (s.Push(centre - Vector3.up * _half, centre + Vector3.up * _half, _r, out var dir, out float depth, out var point))
                        pushed |= Apply(ref pos, ref delta, c, dir, depth, point, pass);
                }
            }
            return pushed;
        }

        bool Apply(ref Vector3 pos, ref Vector3 delta, Collider c, Vector3 n, float depth, Vector3 point, int pass)
        {
            if (depth < 1e-5f) return false;
            Vector3 push = n;
            if (pass == 2 && n.y >= _cosLimit)
            {
                // walkable ground met on the way down stops the capsule where it is
                push = Vector3.up;
                depth /= n.y;
            }
            else if (n.y > 0f && n.y < _cosLimit && pass != 0)
            {
                // a face too steep to stand on holds the capsule back sideways instead of lifting it
                Vector3 flat = new Vector3(n.x, 0f, n.z);
                float len = flat.magnitude;
                push = len > 1e-4f ? flat / len : n;
                depth = len > 1e-4f ? depth * Math.Min(4f, 1f / len) : depth;
            }
            pos += push * (depth + 1e-4f);
            float into = Vector3.Dot(delta, push);
            if (into < 0f) delta -= push * into;
            // as Unity's controller: what the up leg meets is above, the side leg the sides, the down leg below;
            // a touch that does not face the leg's motion is a leftover and not reported
            var kind = pass == 0 ? CollisionFlags.Above : pass == 1 ? CollisionFlags.Sides : CollisionFlags.Below;
            float facing = pass == 0 ? -n.y : pass == 1 ? -Vector3.Dot(n, _sideDir) : n.y;
            if (facing < 0.05f) return true;
            _flags |= kind;
            // one hit per collider and leg: the latest
            var contact = new Contact { Collider = c, Point = point, Normal = n, Kind = pass };
            for (int i = 0; i < _contacts.Count; i++)
                if (_contacts[i].Collider == c && _contacts[i].Kind == contact.Kind) { _contacts[i] = contact; return true; }
            _contacts.Add(contact);
            return true;
        }

        static readonly Dictionary<Type, MethodInfo> s_hitMethods = new Dictionary<Type, MethodInfo>();

        void Send(Vector3 motion)
        {
            if (_contacts.Count == 0) return;
            var contacts = _contacts.ToArray();
            var targets = GetComponents<Component>();
            foreach (var contact in contacts)
            {
                var hit = new ControllerColliderHit
                {
                    controller = this, collider = contact.Collider, point = contact.Point, normal = contact.Normal,
                    moveDirection = motion.normalized, moveLength = motion.magnitude,
                };
                foreach (var target in targets)
                {
                    if (target == null) continue;
                    var type = target.GetType();
                    if (!s_hitMethods.TryGetValue(type, out var method))
                    {
                        for (var k = type; k != null && method == null; k = k.BaseType)
                            method = k.GetMethod("OnControllerColliderHit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(ControllerColliderHit) }, null);
                        s_hitMethods[type] = method;
                    }
                    try { method?.Invoke(target, new object[] { hit }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
            }
        }
    }
}
