using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Weather;
using UnityEngine;

namespace Prinodex.World
{
    /// <summary>
    /// One clock for everyone: the server replicates an offset, and the hour comes from the date.
    /// </summary>
    /// <remarks>
    /// The clock never ticks over the network - every client derives the same hour from
    /// UtcNow + offset.
    /// </remarks>
    public sealed class WorldClock : NetworkBehaviour
    {
        /// <summary>A day lasts an hour of real time.</summary>
        public const double DaySeconds = 3600.0;

        /// <summary>The share of the day that is daylight.</summary>
        public const float DayShare = 0.6666667f;
        public const float Sunrise = 0f;
        public const float Noon = DayShare / 2f;
        public const float Sunset = DayShare;
        /// <summary>
        /// Halfway through the night, which runs from Sunset to 1.
        /// </summary>
        public const float Midnight = 0.8333334f;
        /// <summary>
        /// Marks that no weather is held. Checks compare against it plus one, so any value above
        /// -98 holds the weather.
        /// </summary>
        public const float NaturalWeather = -99f;

        static WorldClock _instance;

        public readonly SyncVar<double> _offset = new();
        public readonly SyncVar<float> _weather = new(NaturalWeather);

        public override void Awake()
        {
            base.Awake();
            _instance = this;
        }

        void OnDestroy()
        {
            // Clears only if no newer clock has taken this one's place.
            if (_instance == this) _instance = null;
        }

        /// <summary>Real seconds since the Unix epoch.</summary>
        static double Now => (System.DateTime.UtcNow - System.DateTime.UnixEpoch).TotalSeconds;

        /// <summary>The current hour of day as a fraction: 0 at sunrise.</summary>
        public static float Fraction => At(Now + (_instance != null ? _instance._offset.Value : 0.0));

        public static float At(double seconds)
        {
            var hours = seconds / DaySeconds;
            // Floor keeps the result in [0, 1) even for negative seconds. For example, 5400 s is
            // 1.5 days, giving 0.5.
            return (float)(hours - System.Math.Floor(hours));
        }

        /// <summary>Moves the day's face by the difference between where it points and where it is.</summary>
        [Server]
        public static void ServerSet(float fraction)
        {
            // The offset is stored in seconds so every client reaches the same hour from its own
            // UtcNow. Setting 0.5 when it is 0.2 stores 1080.
            if (_instance != null) _instance._offset.Value = (fraction - At(Now)) * DaySeconds;
        }

        /// <summary>The weather here now: the held weather if there is one, otherwise the sky's own forecast.</summary>
        public static WeatherHere Weather(float x, float z) =>
            _instance != null && _instance._weather.Value > NaturalWeather + 1f
                ? new WeatherHere(_instance._weather.Value)
                : SkyWeather.At(x, z, Now);

        /// <summary>True while the sky's weather is held still.</summary>
        public static bool WeatherHeld => _instance != null && _instance._weather.Value > NaturalWeather + 1f;

        [Server]
        public static void ServerSetWeather(float raw)
        {
            // Passing NaturalWeather releases the sky to its own forecast.
            if (_instance != null) _instance._weather.Value = raw;
        }

        /// <summary>What a player calls the time, in the voice of the HUD.</summary>
        public static string Name(float fraction) => fraction switch
        {
            >= Sunset and < 0.69666666f => "Dusk",
            > 0.97f => "Before dawn",
            >= Sunset => "Night",
            < 0.05f => "Dawn",
            > 0.6166667f => "Evening",
            _ => "Day",
        };
    }
}
