/*
 * Gives the wind and roughness of the air at any point from boxes of wind. Each enabled current
 * puts itself in a shared static list and takes itself out when disabled. Sample and
 * SampleTurbulence read that list, while Combine works on any list a caller passes, as
 * WeatherWall.WindAt does with just the walls a point is inside. SampleOne builds one box's wind:
 * fade at the edges, along-wind gust noise, a sideways gust, an optional outward split, then
 * height and depth scaling.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Weather
{
    /// <summary>
    /// A box of wind: a steady wind with gusts along and across it, fading in at the box's
    /// edges, optionally stronger with height or deeper in, and a measure of how rough it is.
    /// </summary>
    public sealed class WindCurrent : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled currents, so a disabled one stops counting without any other
        /// bookkeeping.
        /// </summary>
        private static readonly List<WindCurrent> Active = new List<WindCurrent>();

        [SerializeField] private Vector3 _size = new Vector3(40f, 30f, 60f);
        [Tooltip("Steady wind in metres per second, world space."), SerializeField] private Vector3 _wind = new Vector3(8f, 0f, 0f);
        /// <summary>
        /// With 0.5 the along-wind gust factor runs from 0.5 to 1.5 times the steady wind.
        /// </summary>
        [Tooltip("Gusts as a share of the steady wind: 0.5 means the strength swings by up to ±50%."), SerializeField, Range(0f, 1f)] private float _gustStrength = 0.5f;
        [Tooltip("Sideways gusts, metres per second."), SerializeField] private float _crossGust = 2f;
        [SerializeField] private float _gustSpeed = 0.35f;
        [Tooltip("Metres over which the wind fades in at the edges of the box."), SerializeField] private float _edgeFade = 5f;
        [Tooltip("How hard ships rock in here, as a multiple of normal (weather walls are rougher)."), SerializeField] private float _turbulence = 1f;
        [Tooltip("Blows out from the box's middle both ways, along the wind's line, instead of one way."), SerializeField] private bool _outward;
        [Tooltip("Among currents with this set, only the strongest at a point counts: walls that meet don't add up."), SerializeField] private bool _strongestOnly;
        [Tooltip("Picks this current's gusts; the same on every machine. 0: from the object."), SerializeField] private float _seed;
        /// <summary>
        /// The default z of 1 makes SampleOne skip the height scaling entirely.
        /// </summary>
        [Tooltip("Stronger with height, as the plan's walls are (WallTuning.Rise): from this height (x) to this (y), up to z times as strong. z = 1: not at all."), SerializeField] private Vector3 _rise = new Vector3(0f, 1f, 1f);
        [Tooltip("How many times stronger at the box's far side along its forward axis than at its near one."), SerializeField] private float _deepen = 1f;

        public Vector3 Size => _size;
        public Vector3 SteadyWind => _wind;

        /// <summary>
        /// Overwrites every setting at once; a null rise falls back to the no-rise default.
        /// </summary>
        public void Configure(Vector3 size, Vector3 wind, float gustStrength, float crossGust, float gustSpeed, float edgeFade, float turbulence, bool outward, bool strongestOnly, float seed, Vector3? rise = null, float deepen = 1f)
        {
            _size = size;
            _wind = wind;
            _gustStrength = gustStrength;
            _crossGust = crossGust;
            _gustSpeed = gustSpeed;
            _edgeFade = edgeFade;
            _turbulence = turbulence;
            _outward = outward;
            _strongestOnly = strongestOnly;
            _seed = seed;
            _rise = rise ?? new Vector3(0f, 1f, 1f);
            _deepen = deepen;
        }

        private void OnEnable() => Active.Add(this);
        private void OnDisable() => Active.Remove(this);

        /// <summary>The wind of every active current at a point.</summary>
        public static Vector3 Sample(Vector3 position, double time) => Combine(Active, position, time);

        /// <summary>The currents' winds added up, except that of the strongest-only ones just the strongest counts.</summary>
        public static Vector3 Combine(IReadOnlyList<WindCurrent> currents, Vector3 position, double time)
        {
            // Strongest-only currents don't add up: just the largest by squared magnitude is kept
            // and added once. For example, strongest-only winds of 5 and 7 m/s plus a plain 3 m/s
            // give the 3 plus the 7.
            Vector3 sum = Vector3.zero, strongest = Vector3.zero;
            foreach (WindCurrent current in currents)
            {
                Vector3 wind = current.SampleOne(position, (float)time);
                if (!current._strongestOnly) sum += wind;
                else if (wind.sqrMagnitude > strongest.sqrMagnitude) strongest = wind;
            }
            return sum + strongest;
        }

        /// <summary>How rough the air is at a point: the roughest current's, faded in; 1 is normal.</summary>
        public static float SampleTurbulence(Vector3 position)
        {
            // Starting at 1 means a current set below 1 can never make the air calmer than normal.
            float turbulence = 1f;
            foreach (WindCurrent current in Active)
            {
                float fade = current.Fade(position);
                if (fade > 0f) turbulence = Mathf.Max(turbulence, Mathf.Lerp(1f, current._turbulence, fade));
            }
            return turbulence;
        }

        /// <summary>0 outside the box, rising to 1 over the edge fade inside it.</summary>
        public float Fade(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector3 half = _size * 0.5f;
            // The distance to the nearest face in the box's own frame, which is negative outside.
            // For example, size (40, 30, 60) at local (18, 0, 0) gives min(2, 15, 30) = 2, and
            // with an edge fade of 5 that is 0.4.
            float inside = Mathf.Min(half.x - Mathf.Abs(local.x), half.y - Mathf.Abs(local.y), half.z - Mathf.Abs(local.z));
            if (inside <= 0f) return 0f;
            return _edgeFade > 0f ? Mathf.Clamp01(inside / _edgeFade) : 1f;
        }

        private Vector3 SampleOne(Vector3 position, float time)
        {
            float fade = Fade(position);
            if (fade <= 0f) return Vector3.zero;

            float seed = _seed != 0f ? _seed : GetInstanceID() * 0.137f;
            // Perlin noise of 0..1 is mapped to -1..1 before scaling by the gust strength.
            float gust = 1f + _gustStrength * (Mathf.PerlinNoise(time * _gustSpeed, seed) * 2f - 1f);
            // The sideways direction is flat and square to the wind, or to forward when there is
            // no wind. Its noise swaps axes and runs 1.3 times faster, so it doesn't move in step
            // with the along gust.
            Vector3 cross = Vector3.Cross(Vector3.up, _wind.sqrMagnitude > 0.001f ? _wind.normalized : Vector3.forward)
                * (_crossGust * (Mathf.PerlinNoise(seed, time * _gustSpeed * 1.3f) * 2f - 1f));

            Vector3 wind = _wind;
            if (_outward)
            {
                // The signed distance from the middle along the wind line sets the direction, so
                // each half blows away from the centre, ramping up from zero over the edge fade.
                float along = Vector3.Dot(position - transform.position, _wind.normalized);
                wind *= Mathf.Sign(along) * (_edgeFade > 0f ? Mathf.Clamp01(Mathf.Abs(along) / _edgeFade) : 1f);
            }

            // For example, rise (100, 300, 2) at a height of 200 gives InverseLerp 0.5, so
            // SmoothStep yields 1.5.
            float scale = _rise.z != 1f ? Mathf.SmoothStep(1f, _rise.z, Mathf.InverseLerp(_rise.x, _rise.y, position.y)) : 1f;
            if (_deepen != 1f)
            {
                // Runs from 0 at the near face to 1 at the far face along local z, so deepen 3 at
                // the middle gives 2.
                float depth = (Quaternion.Inverse(transform.rotation) * (position - transform.position)).z / Mathf.Max(_size.z, 0.01f) + 0.5f;
                scale *= Mathf.Lerp(1f, _deepen, Mathf.Clamp01(depth));
            }
            // The fade scales the sideways gust too, so it also dies out at the edges.
            return (wind * gust + cross) * (fade * scale);
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.6f);
            // The box is drawn in object space so it shows rotation; the matrix is reset so the
            // wind line is drawn in world space.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(Vector3.zero, _size);
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.DrawLine(transform.position, transform.position + _wind);
        }
    }
}
