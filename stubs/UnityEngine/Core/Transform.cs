// Stand-in for Unity's engine (UnityEngine): Transform — parent/child tree, local pose, world pose
// (computed from the parent chain and cached until something above changes) and the conversions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> _children = new List<Transform>();
        Transform _parent;
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;
        bool _dirty = true;
        Vector3 _position;
        Quaternion _rotation;

        public bool hasChanged { get; set; } = true;

        void Changed()
        {
            // Only this transform's hasChanged is set, and children are just marked dirty; in
            // Unity the children, whose world pose also moves, get hasChanged set too.
            hasChanged = true;
            MarkDirty();
        }

        void MarkDirty()
        {
            if (_dirty) return;
            _dirty = true;
            foreach (var c in _children) c.MarkDirty();
        }

        void Refresh()
        {
            if (!_dirty) return;
            _rotation = _parent == null ? _localRotation : _parent.rotation * _localRotation;
            _position = _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            _dirty = false;
        }

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; Changed(); } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = Quaternion.Normalize(value); Changed(); } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; Changed(); } }

        public Vector3 position
        {
            get { Refresh(); return _position; }
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get { Refresh(); return _rotation; }
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Scales are multiplied per axis here, with rotation ignored; Unity's lossyScale takes the
        /// parents' rotations into account, so the two differ under a rotated parent with
        /// non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            _localPosition = localPosition;
            _localRotation = Quaternion.Normalize(localRotation);
            Changed();
        }


        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent == null ? p : _parent.TransformPoint(p);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = _parent == null ? position : _parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(_localRotation) * (p - _localPosition), _localScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        static Vector3 Divide(Vector3 v, Vector3 s)
            => new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // Nothing stops a transform from being parented to one of its own descendants here;
            // Unity reports an error and leaves the parent as it was.
            if (ReferenceEquals(parent, _parent)) return;
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                _localRotation = parent == null ? r : Quaternion.Inverse(parent.rotation) * r;
                _localPosition = parent == null ? p : parent.InverseTransformPoint(p);
                _localScale = parent == null ? s : Divide(s, parent.lossyScale);
            }
            _dirty = false;
            Changed();
            StandIn.Runtime.ParentChanged(gameObject);
        }

        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, whereas Unity
        /// throws its own "Transform child out of bounds" exception.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t._children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }
}
