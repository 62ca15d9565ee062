using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>The ship's dials: compass, speed, height and climb needles, an artificial horizon,
    /// digit counters and the throttle and lift levers, all read off the ship and eased so they lag a
    /// little behind it.</summary>
    public sealed class ShipInstruments : MonoBehaviour
    {
        /// <summary>What the altimeter adds to the ship's height before showing it.</summary>
        public const float HeightDatum = 300f;

        /// <summary>The speed gauge's full scale, in m/s: past this the needle stops rising.</summary>
        private const float SpeedFullScale = 30f;

        /// <summary>How far the speed gauge's needle swings across its face: from 135° at rest to
        /// -135° at full scale.</summary>
        private const float SpeedSweep = 270f;

        /// <summary>The climb gauge's full scale, in m/s, and how far its needle swings either way
        /// off the centre.</summary>
        private const float ClimbFullScale = 3f;
        private const float ClimbSweep = 120f;

        /// <summary>One full turn of the altimeter hand, in metres.</summary>
        private const float HeightPerTurn = 100f;

        /// <summary>The levers and needles this turns.</summary>
        public Transform Throttle, Lift, Compass, SpeedNeedle, HeightNeedle, ClimbNeedle, Horizon;

        /// <summary>Counters for speed, height and heading, most significant digit first.</summary>
        public MeshFilter[] SpeedDigits, HeightDigits, HeadingDigits;

        private ShipController _ship;
        private bool _first = true;
        private float _heading, _speed, _height, _climb, _throttle, _lift, _pitch, _roll;
        private float _lastY;

        private void Start() => _ship = GetComponentInParent<ShipController>();

        private void Update()
        {
            // A zero frame time would divide by zero in the climb rate below, so paused frames
            // leave the dials as they are.
            if (_ship == null || Time.deltaTime <= 0f) return;
            var dt = Time.deltaTime;
            // This easing does not depend on frame rate. At 60 fps, dt is about 0.0167, so each
            // frame closes about 9.5% of the gap.
            var follow = 1f - Mathf.Exp(-6f * dt);
            var flight = _ship.transform;
            var altitude = flight.position.y;
            // The first frame snaps height and heading to the ship, so those dials don't sweep in
            // from zero and climb sees no jump.
            if (_first)
            {
                _first = false;
                _lastY = altitude;
                _height = altitude;
                _heading = flight.eulerAngles.y;
            }
            
            // Climb is the raw height change per second. It is eased more slowly so frame-to-frame
            // jitter doesn't shake the needle.
            _climb = Mathf.Lerp(_climb, (altitude - _lastY) / dt, 1f - Mathf.Exp(-2.5f * dt));
            _lastY = altitude;
            // DeltaAngle takes the short way round, so turning from 350° to 10° moves 20°. The sum
            // can leave 0–360, so the heading counter wraps it.
            _heading += Mathf.DeltaAngle(_heading, flight.eulerAngles.y) * follow;
            _speed = Mathf.Lerp(_speed, _ship.Speed, follow);
            _height = Mathf.Lerp(_height, altitude, follow);
            _throttle = Mathf.Lerp(_throttle, _ship.Throttle, 1f - Mathf.Exp(-10f * dt));
            _lift = Mathf.Lerp(_lift, _ship.Lift, 1f - Mathf.Exp(-10f * dt));
            var forward = flight.forward;
            var starboard = flight.right;
            // The clamp keeps rounding drift past ±1 from making Asin return NaN.
            _pitch = Mathf.Lerp(_pitch, Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg, follow);
            _roll = Mathf.Lerp(_roll, Mathf.Asin(Mathf.Clamp(starboard.y, -1f, 1f)) * Mathf.Rad2Deg, follow);
            
            Compass.localRotation = Quaternion.Euler(0f, 0f, _heading);
            Throttle.localRotation = Quaternion.Euler(_throttle * 40f, 0f, 0f);
            Lift.localRotation = Quaternion.Euler(_lift * 40f, 0f, 0f);
            SpeedNeedle.localRotation = Quaternion.Euler(0f, 0f,
                135f - Mathf.Clamp01(_speed / SpeedFullScale) * SpeedSweep);
            HeightNeedle.localRotation = Quaternion.Euler(0f, 0f,
                -Mathf.Repeat(_height + HeightDatum, HeightPerTurn) / HeightPerTurn * 360f);
            ClimbNeedle.localRotation = Quaternion.Euler(0f, 0f,
                -Mathf.Clamp(_climb / ClimbFullScale, -1f, 1f) * ClimbSweep);
            
            Horizon.localRotation = Quaternion.Euler(0f, 0f, -_roll);
            Horizon.localPosition = new Vector3(0f, -Mathf.Clamp(_pitch / SpeedFullScale, -1f, 1f) * 0.05f, Horizon.localPosition.z);
            
            Show(SpeedDigits, Mathf.RoundToInt(_speed));
            // A negative value would give negative digits, so the counter holds at zero.
            Show(HeightDigits, Mathf.Max(0, Mathf.RoundToInt(_height + HeightDatum)));
            // Rounding 359.6 gives 360, which must show as 0.
            Show(HeadingDigits, Mathf.RoundToInt(Mathf.Repeat(_heading, 360f)) % 360);
        }

        /// <summary>Shows a number on a row of digit counters, the last one holding the ones digit;
        /// digits that do not fit are dropped.</summary>
        private static void Show(MeshFilter[] digits, int value)
        {
            for (var i = digits.Length - 1; i >= 0; i--)
            {
                var mesh = ShipParts.DigitMesh(value % 10);
                // The mesh is only assigned when the digit changes.
                if (digits[i].sharedMesh != mesh) digits[i].sharedMesh = mesh;
                value /= 10;
            }
        }
    }
}
