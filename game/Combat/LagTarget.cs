using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>
    /// A player capsule the lag compensator can rewind: the body a shooter aims at.
    /// The capsule is built from a serialized radius, height and centre. Configure
    /// can set these at runtime.
    /// </summary>
    public sealed class LagTarget : MonoBehaviour
    {
        /// <summary>Every live player capsule, kept current by the OnEnable/OnDisable hooks below.</summary>
        public static readonly List<LagTarget> All = new List<LagTarget>();

        [SerializeField] private float _radius = 0.45f;
        [SerializeField] private float _height = 2.0f;
        [Tooltip("Capsule centre relative to this transform.")]
        [SerializeField] private Vector3 _centre = Vector3.zero;

        private IDamageable _damageable;

        /// <summary>The IDamageable on this object, looked up once and cached.</summary>
        public IDamageable Damageable => _damageable ??= GetComponent<IDamageable>();
        public float Radius => _radius;

        /// <summary>
        /// Enable and disable come in pairs, so each enabled target appears in All once and leaves
        /// when disabled or destroyed.
        /// </summary>
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>Capsule bottom and top spheres in world space, from the serialized radius, height and centre.</summary>
        public void CurrentCapsule(out Vector3 bottom, out Vector3 top)
        {
            // The centre offset is added in world axes and is neither rotated nor scaled by the
            // transform, so the capsule always stands upright.
            Vector3 centre = transform.position + _centre;
            // Sphere centres sit half the height minus the radius from the middle. With the
            // defaults this is 1.0 - 0.45 = 0.55, giving 0.55 * 2 + 0.45 * 2 = 2.0 overall. If the
            // height is under twice the radius, this clamps to a single sphere.
            float half = Mathf.Max(0f, _height * 0.5f - _radius);
            bottom = centre + Vector3.down * half;
            top = centre + Vector3.up * half;
        }

        /// <summary>Sets the capsule dimensions at runtime.</summary>
        public void Configure(float radius, float height, Vector3 centre)
        {
            // Values are stored as given. Only the half-length is clamped later.
            _radius = radius;
            _height = height;
            _centre = centre;
        }
    }
}
