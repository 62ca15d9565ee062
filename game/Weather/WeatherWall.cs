using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Weather
{
    /// <summary>
    /// A wall of weather: a wind current's box with a name, the zones on either side of it, its
    /// fog, its roar and its hazards. A ship's side of it is read across the wind: -1 before,
    /// 0 inside, 1 beyond.
    /// </summary>
    [RequireComponent(typeof(WindCurrent))]
    public sealed class WeatherWall : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled walls: OnEnable adds each one and OnDisable removes it.
        /// </summary>
        public static readonly List<WeatherWall> All = new List<WeatherWall>();
        /// <summary>
        /// Shared scratch list, cleared on each WindAt call so the call does not allocate.
        /// </summary>
        private static readonly List<WindCurrent> Inside = new List<WindCurrent>();

        [SerializeField] private string _displayName = "the wind wall";
        [SerializeField] private int _zoneBefore = 1;
        [SerializeField] private int _zoneBeyond = 2;
        [Tooltip("Only counts while alongside: crossing the line of it past its ends means nothing. The plan's walls, which meet other walls."), SerializeField] private bool _bounded;
        [Tooltip("The storm round the map's edge: nothing is beyond it, and its messages say so."), SerializeField] private bool _edge;
        [Tooltip("How thick the fog is inside the wall (the scene builder turns it into the wall's fog volume: about 1/density metres of sight)."), SerializeField] private float _fogDensity = 0.035f;
        [SerializeField] private Color _fogColour = new Color(0.66f, 0.72f, 0.78f);
        [SerializeField] private bool _thunder = true;
        [Tooltip("Its roar (a sound slot)."), SerializeField] private string _sound = "wind_wall";
        [Tooltip("Lightning strikes on a ship inside, a minute."), SerializeField] private float _strikesPerMinute;
        [Tooltip("Patches of a ship's hull the sand scours, a second."), SerializeField] private float _scoursPerSecond;

        private WindCurrent _current;

        public string DisplayName => _displayName;
        public int ZoneBefore => _zoneBefore;
        public int ZoneBeyond => _zoneBeyond;
        public bool Bounded => _bounded;
        public bool Edge => _edge;
        public float FogDensity => _fogDensity;
        public Color FogColour => _fogColour;
        public bool Thunder => _thunder;
        public string Sound => _sound;
        public float StrikesPerMinute => _strikesPerMinute;
        public float ScoursPerSecond => _scoursPerSecond;

        /// <summary>
        /// Fetched once and cached. RequireComponent keeps a WindCurrent on the same object.
        /// </summary>
        public WindCurrent Current => _current != null ? _current : _current = GetComponent<WindCurrent>();

        /// <summary>The way through the wall: against its steady wind, flat; forward where it has none.</summary>
        public Vector3 Through
        {
            get
            {
                Vector3 wind = Current.SteadyWind;
                wind.y = 0f;
                // A near-zero wind, with squared length at most 0.001, has no usable direction, so
                // forward is used.
                return wind.sqrMagnitude > 0.001f ? -wind.normalized : Vector3.forward;
            }
        }

        /// <summary>Makes this one of the plan's walls: bounded, with the given names, zones, fog and hazards.</summary>
        public void ConfigurePlanned(string displayName, int zoneBefore, int zoneBeyond, float fogDensity, Color fogColour, bool thunder, bool edge = false, float strikesPerMinute = 0f, float scoursPerSecond = 0f, string sound = "wind_wall")
        {
            _displayName = displayName;
            _zoneBefore = zoneBefore;
            _zoneBeyond = zoneBeyond;
            _fogDensity = fogDensity;
            _fogColour = fogColour;
            _thunder = thunder;
            _edge = edge;
            _strikesPerMinute = strikesPerMinute;
            _scoursPerSecond = scoursPerSecond;
            _sound = sound;
            // Planned walls are always bounded.
            _bounded = true;
        }

        /// <summary>Metres through the wall.</summary>
        public float Depth => MeasureAlong(Through);

        /// <summary>Metres along the wall, across the way through.</summary>
        public float Length => MeasureAlong(new Vector3(-Through.z, 0f, Through.x));

        private float MeasureAlong(Vector3 direction)
        {
            // A box's extent along a unit direction is the sum of each side times the direction's
            // share of that axis. A 20 by 10 by 4 box measured along local z gives 4; at 45°
            // between x and z it gives about (20 + 4) × 0.707 ≈ 17.
            Vector3 local = Quaternion.Inverse(transform.rotation) * direction;
            Vector3 size = Current.Size;
            return Mathf.Abs(size.x * local.x) + Mathf.Abs(size.y * local.y) + Mathf.Abs(size.z * local.z);
        }

        /// <summary>The wind of the walls a point is inside, combined as the currents combine.</summary>
        public static Vector3 WindAt(Vector3 position, double time)
        {
            Inside.Clear();
            foreach (WeatherWall wall in All)
                if (wall.Current.Fade(position) > 0f) Inside.Add(wall.Current);
            return Inside.Count != 0 ? WindCurrent.Combine(Inside, position, time) : Vector3.zero;
        }

        /// <summary>The worst lightning and sand of the walls at a point, faded in at their edges.</summary>
        public static void HazardsAt(Vector3 position, out float strikesPerMinute, out float scoursPerSecond)
        {
            strikesPerMinute = scoursPerSecond = 0f;
            foreach (WeatherWall wall in All)
            {
                // Walls with neither hazard are skipped before their fade is worked out.
                if (wall._strikesPerMinute <= 0f && wall._scoursPerSecond <= 0f) continue;
                float fade = wall.Current.Fade(position);
                // The largest rate wins, so overlapping walls do not add together.
                strikesPerMinute = Mathf.Max(strikesPerMinute, wall._strikesPerMinute * fade);
                scoursPerSecond = Mathf.Max(scoursPerSecond, wall._scoursPerSecond * fade);
            }
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>How far through the wall a point is (0 at the near face, 1 at the far one), and whether it is alongside it.</summary>
        public float Progress(Vector3 position, out bool alongside)
        {
            Vector3 through = Through;
            Vector3 gap = position - transform.position;
            // Reads 0.5 at the wall's centre. With a depth of 40 m, a point 10 m along the way
            // through reads 0.75. The 0.01 floor keeps a flat wall from dividing by zero.
            float progress = Vector3.Dot(gap, through) / Mathf.Max(Depth, 0.01f) + 0.5f;
            Vector3 across = new Vector3(-through.z, 0f, through.x);
            // Alongside means within half the length across the way through, and within half the
            // box height above or below the centre.
            alongside = Mathf.Abs(Vector3.Dot(gap, across)) <= Length * 0.5f && Mathf.Abs(gap.y) <= Current.Size.y * 0.5f;
            return progress;
        }

        /// <summary>Which side of the wall a point is on; a bounded wall keeps the previous side while the point is not alongside.</summary>
        public int Side(Vector3 position, int previous)
        {
            float progress = Progress(position, out bool alongside);
            // A bounded wall only changes side while the point is alongside.
            if (_bounded && !alongside) return previous;
            // Past the far face counts as beyond even when not alongside. For an unbounded wall, a
            // point level with the wall but past its ends counts as before.
            if (progress > 1f) return 1;
            return progress >= 0f && alongside ? 0 : -1;
        }

        /// <summary>
        /// Inside the wall still counts as the zone before; only past the far face is the zone
        /// beyond.
        /// </summary>
        public int ZoneAt(Vector3 position) => Progress(position, out _) > 1f ? _zoneBeyond : _zoneBefore;
    }
}
