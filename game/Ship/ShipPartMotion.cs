using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// What moves on a built ship: the propellers spin with the throttle, backwards in reverse, and the
    /// steering wheel turns with the helm's wheel. A slipway's preview has no ship over it and stays still.
    /// </summary>
    public sealed class ShipPartMotion : MonoBehaviour
    {
        /// <summary>Propeller turns a second at full throttle.</summary>
        private const float PropellerTurns = 3f;

        /// <summary>
        /// Null under a slipway preview, which keeps every part still.
        /// </summary>
        private ShipController _ship;
        private readonly List<Transform> _propellers = new List<Transform>();
        private readonly List<Transform> _wheels = new List<Transform>();
        private float _spin;

        private void Start()
        {
            _ship = GetComponentInParent<ShipController>();
            // Parts are found by the object names ShipParts gives them ("Propeller", "Wheel").
            // Renaming them there stops them moving here. Only pieces present at Start are
            // collected.
            foreach (var piece in GetComponentsInChildren<Transform>())
            {
                if (piece.name == "Propeller") _propellers.Add(piece);
                else if (piece.name == "Wheel") _wheels.Add(piece);
            }
        }

        private void Update()
        {
            if (_ship == null) return;
            // Negative throttle spins backwards. Repeat keeps the angle in [0, 360) so it never
            // grows without bound. At full throttle, 3 turns a second is 1080 degrees; at a 0.02 s
            // frame that is 21.6 degrees.
            _spin = Mathf.Repeat(_spin + _ship.Throttle * PropellerTurns * 360f * Time.deltaTime, 360f);
            foreach (var propeller in _propellers) propeller.localRotation = Quaternion.Euler(0f, 0f, _spin);
            // The wheel swings as far as the helm's own swing (ShipParts.WheelSwingDegrees).
            foreach (var wheel in _wheels) wheel.localRotation = Quaternion.Euler(0f, 0f, -_ship.Wheel * ShipParts.WheelSwingDegrees);
        }
    }
}
