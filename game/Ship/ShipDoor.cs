using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// A door leaf hung in a hull's doorway, hinged at its foot's near end. It swings open and shut as the
    /// ship's doors say (ShipController, a bit per door): open away from whoever opened it, so it is pushed
    /// through, and its collider swings with it.
    /// </summary>
    public sealed class ShipDoor : MonoBehaviour
    {
        /// <summary>How long a door takes to swing a quarter turn, seconds.</summary>
        private const float SwingSeconds = 0.6f;

        /// <summary>Where the doorway is reached from, above its sill.</summary>
        private const float HandHeight = 1f;

        /// <summary>The door's number on its ship, kept for the life of the ship.</summary>
        public int Index { get; private set; }

        /// <summary>The middle of the doorway at hand height, in the world, wherever the leaf has swung.</summary>
        public Vector3 Middle => transform.parent.TransformPoint(_hinge + _across * (_width * 0.5f) + Vector3.up * HandHeight);

        /// <summary>The wall's normal through the doorway, in the world.</summary>
        public Vector3 Normal => transform.parent.TransformDirection(_normal);

        /// <summary>
        /// False until Start has found a ShipController above the door, so an unowned leaf stays
        /// shut.
        /// </summary>
        public bool Open => _ship != null && _ship.DoorOpen(Index);

        private Vector3 _hinge, _across, _normal;
        private Quaternion _shut;
        private float _width, _angle;
        private ShipController _ship;

        /// <summary>Sets the door up where it hangs shut. <paramref name="across"/> runs from the hinge along the
        /// leaf, <paramref name="normal"/> is the wall's normal, both in the parent's frame.</summary>
        public void Configure(int index, Vector3 across, Vector3 normal, float width)
        {
            Index = index;
            _across = across;
            _normal = normal;
            _width = width;
            // The hinge is wherever the object already sits, so the leaf must be placed before
            // this is called.
            _hinge = transform.localPosition;
            _shut = transform.localRotation;
        }

        /// <summary>
        /// Looked up once; a leaf moved under another ship still answers to the first.
        /// </summary>
        private void Start() => _ship = GetComponentInParent<ShipController>();

        private void Update()
        {
            if (_ship == null) return;
            // A quarter turn one way puts the leaf on the normal's side of the wall, the other way off it.
            float towardNormal = Vector3.Dot(_shut * Vector3.forward, _normal) > 0f ? -90f : 90f;
            // Shut when closed; open, DoorSwing true sends the leaf to the normal's side and false
            // to the other.
            float target = !Open ? 0f : _ship.DoorSwing(Index) ? towardNormal : -towardNormal;
            // 90 / 0.6 is 150 degrees a second, so a swing from one open side to the other takes
            // 1.2 s.
            _angle = Mathf.MoveTowards(_angle, target, 90f / SwingSeconds * Time.deltaTime);
            // The leaf's mesh starts at its origin, so turning the transform swings it about the
            // hinge.
            transform.localRotation = _shut * Quaternion.Euler(0f, _angle, 0f);
        }
    }
}
