using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Weather
{
    /// <summary>
    /// What the weather walls say and sound like to the one flying them: a message on each
    /// crossing, a warning on nearing the storm at the edge of the world, the walls' roar at the
    /// camera and thunder near the walls that have it.
    /// </summary>
    public sealed class WeatherAtmosphere : MonoBehaviour
    {
        /// <summary>
        /// Starts empty so the first UpdateMessages call sizes it and seeds the sides.
        /// </summary>
        private int[] _lastSide = new int[0];

        /// <summary>The message on screen right now, or null.</summary>
        public static string Message { get; private set; }

        private const float RoarReach = 450f;

        public const float EdgeWarning = 400f; // metres

        public const string EdgeAhead = "Ahead: the edge storm, the end of the world. Nothing gets through it. Turn back.";
        public const string EdgeInside = "The edge storm: the end of the world. Nothing gets through.";
        public const string EdgeThrownBack = "Thrown back by the edge storm. There's nothing beyond it.";

        private string _message; private float _messageUntil;
        private int _enteredFrom;
        private bool _nearEdge;
        private Sound.Loop _roar, _sandRoar;
        private float _nextThunder;

        void Start() { if (Application.isBatchMode) enabled = false; }

        private void LateUpdate()
        {
            if (LocalPlayer.Transform != null) UpdateMessages(LocalPlayer.Transform.position);
            UpdateRoar();
        }

        /// <summary>The walls' roar at the ear: the nearest wind wall's and the nearest sand wall's, each its own loop; thunder near a wind wall that has it.</summary>
        private void UpdateRoar()
        {
            if (LocalPlayer.Transform == null || Camera.main == null)
            {
                // Loops are only turned down here, never stopped.
                if (_roar is not null) _roar.Level = 0f;
                if (_sandRoar is not null) _sandRoar.Level = 0f;
                return;
            }

            Vector3 ear = Camera.main.transform.position;
            float distance = float.MaxValue, sandDistance = float.MaxValue;
            bool thunder = false;
            foreach (WeatherWall wall in WeatherWall.All)
            {
                float outside = DistanceOutside(wall, ear);
                // Sand walls are tracked on their own. Only non-sand walls set the wind roar and
                // whether thunder can sound.
                if (wall.Sound == "sand_wall") sandDistance = Mathf.Min(sandDistance, outside);
                else if (outside < distance) { distance = outside; thunder = wall.Thunder; }
            }
            if (distance == float.MaxValue && sandDistance == float.MaxValue) return;

            float loudness = Loudness(distance);
            // Each loop starts lazily, the first time it would be audible past 0.01, and is kept
            // for good after that.
            if (_roar is null && loudness > 0.01f) _roar = Sound.StartLoop("wind_wall", null);
            if (_roar is not null) _roar.Level = loudness;

            float sandLoudness = Loudness(sandDistance);
            if (_sandRoar is null && sandLoudness > 0.01f) _sandRoar = Sound.StartLoop("sand_wall", null);
            if (_sandRoar is not null) _sandRoar.Level = sandLoudness;

            // Thunder near a wall that has it: close and loud inside, farther and fainter outside.
            if (loudness > 0.3f && Time.time >= _nextThunder)
            {
                // The very first pass only schedules the next roll, so thunder never sounds the
                // moment a wall comes within earshot.
                if (_nextThunder > 0f && thunder)
                {
                    bool within = distance <= 0f;
                    Vector3 offset = UnityEngine.Random.onUnitSphere * (within ? UnityEngine.Random.Range(80f, 200f) : UnityEngine.Random.Range(200f, EdgeWarning));
                    // The thunder comes from level or above, never from below.
                    offset.y = Mathf.Abs(offset.y);
                    Sound.Play("thunder", ear + offset, within ? UnityEngine.Random.Range(0.6f, 1f) : UnityEngine.Random.Range(0.25f, 0.5f) * loudness, UnityEngine.Random.Range(0.9f, 1.05f));
                }
                _nextThunder = Time.time + UnityEngine.Random.Range(8f, 22f);
            }
        }

        /// <summary>Sound's ear falls off quadratically to the reach, silent past it.</summary>
        private static float Loudness(float distance)
        {
            // With a 450 m reach, 225 m outside gives 0.5² = 0.25, and inside any wall gives 1.
            float t = 1f - Mathf.Clamp01(distance / RoarReach);
            return t * t;
        }

        /// <summary>How far outside a wall's box the point is: its per-axis gaps (through the wall, up, along it), zero inside.</summary>
        private static float DistanceOutside(WeatherWall wall, Vector3 position)
        {
            Vector3 through = wall.Through;
            Vector3 across = Vector3.Cross(Vector3.up, through), gap = position - wall.transform.position;
            Vector3 overhang = new(
                Mathf.Max(0f, Mathf.Abs(Vector3.Dot(gap, through)) - wall.Depth / 2f),
                Mathf.Max(0f, Mathf.Abs(gap.y) - wall.Current.Size.y / 2f),
                Mathf.Max(0f, Mathf.Abs(Vector3.Dot(gap, across)) - wall.Length / 2f));
            // Taking the magnitude of the per-axis overhangs makes corners a true Euclidean
            // distance.
            return overhang.magnitude;
        }

        private void UpdateMessages(Vector3 playerPosition)
        {
            var walls = WeatherWall.All;
            // When the wall count changes, the sides are reseeded and no messages show that frame.
            // The indices assume the order of All is otherwise stable.
            if (_lastSide.Length != walls.Count)
            {
                _lastSide = new int[walls.Count];
                // Seeding from the current position means no message fires for a wall the player
                // already stands beside or inside.
                for (int i = 0; i < walls.Count; i++) _lastSide[i] = walls[i].Side(playerPosition, -1);
                return;
            }

            float nearest = float.MaxValue;
            foreach (var wall in walls) if (wall.Edge) nearest = Mathf.Min(nearest, DistanceOutside(wall, playerPosition));
            // Hysteresis: the warning fires within 400 m of an edge wall but outside it, and only
            // rearms past 800 m, so hovering near 400 m does not repeat it.
            if (!_nearEdge && nearest > 0f && nearest < EdgeWarning)
            {
                _nearEdge = true; Show(EdgeAhead);
                Debug.Log($"[Prinodex] Zone message: {_message}");
            }
            else if (_nearEdge && nearest > 2f * EdgeWarning) _nearEdge = false;

            for (int i = 0; i < walls.Count; i++)
            {
                int side = walls[i].Side(playerPosition, _lastSide[i]);
                if (side != _lastSide[i])
                {
                    WeatherWall wall = walls[i];
                    // Side 0 is inside the wall. Edge walls only speak on going in and on coming
                    // out.
                    if (wall.Edge) { if (side == 0) Show(EdgeInside); else if (_lastSide[i] == 0) Show(EdgeThrownBack); }
                    else if (wall.Bounded) ShowPlanned(wall, side, _lastSide[i]);
                    else if (side == 0) Show($"Entering {wall.DisplayName}. Hold your course.");
                    else if (side == 1) Show($"Through {wall.DisplayName}: zone {wall.ZoneBeyond}. Leaving safe skies.");
                    else if (_lastSide[i] == 0) Show($"Pushed back out of {wall.DisplayName}.");
                    else Show("Back in safe skies.");
                    Debug.Log($"[Prinodex] Zone message: {_message}");
                    // The side is updated only after the message, since the messages compare
                    // against the previous side.
                    _lastSide[i] = side;
                }
            }
        }

        /// <summary>A bounded wall's messages: which zone is beyond depends on the way through, and leaving by the side one came in is being pushed back.</summary>
        private void ShowPlanned(WeatherWall wall, int side, int last)
        {
            if (side == 0)
            {
                // The entry side is remembered so that leaving the same way reads as being pushed
                // back.
                _enteredFrom = last;
                Show($"Entering {wall.DisplayName}. Hold your course.");
                return;
            }
            // A side change that doesn't come from inside shows nothing.
            if (last != 0) return;
            if (side == _enteredFrom)
            {
                Show($"Pushed back out of {wall.DisplayName}.");
                return;
            }
            int zone = side > 0 ? wall.ZoneBeyond : wall.ZoneBefore;
            int left = side > 0 ? wall.ZoneBefore : wall.ZoneBeyond;
            // For example, with side > 0, ZoneBeyond 2 and ZoneBefore 1, this reads "zone 2.
            // Leaving safe skies."
            Show($"Through {wall.DisplayName}: zone {zone}.{(zone == 1 ? " Back in safe skies." : left == 1 ? " Leaving safe skies." : "")}");
        }

        private void Show(string message)
        {
            Message = _message = message;
            // Unscaled time keeps the five seconds running while the game is paused or slowed.
            _messageUntil = Time.unscaledTime + 5f;
        }

        private void OnGUI()
        {
            // The static Message is cleared here, so it only expires while OnGUI runs.
            if (Message != null && Time.unscaledTime > _messageUntil) Message = null;
            if (string.IsNullOrEmpty(_message) || Time.unscaledTime > _messageUntil || ScreenshotMode.Active) return;

            var style = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(0f, Screen.height * 0.18f, Screen.width, 40f), _message, style);
        }
    }
}
