using System;
using UnityEngine;

namespace Prinodex.Weather
{
    /// <summary>One sample of the weather: how overcast, how wet. Raw is unclamped; Cover and Rain are 0..1.</summary>
    public readonly struct WeatherHere
    {
        public readonly float Raw, Cover, Rain;

        public WeatherHere(float raw)
        {
            Raw = raw;
            Cover = Mathf.Clamp01(raw);
            // Rain starts at raw 1.2 and is full at 1.65; a raw value of 1.425 gives rain 0.5.
            Rain = Mathf.Clamp01((raw - SkyWeather.RainFrom) / SkyWeather.RainSpan);
        }

        /// <summary>A word for it.</summary>
        public string Name => Rain > 0.3f ? "Rain" : Cover > 0.7f ? "Overcast" : Cover > 0.3f ? "Cloudy" : "Fair";

        public override string ToString() => $"{Name} (cover {Cover:F2}, rain {Rain:F2})";
    }

    /// <summary>
    /// The weather as a pure function of place and time: the same answer on every peer, so no
    /// server needs to say what it is.
    ///
    /// Place is metres; the cloud banks are about <c>BankSize</c> metres across. They drift
    /// with the wind and evolve slowly, and a slow spell of bad weather lies over everything.
    /// </summary>
    public static class SkyWeather
    {
        /// <summary>
        /// The banks drift at 6 m/s along (1, 0.35).
        /// </summary>
        public static readonly Vector2 Drift = new Vector2(1f, 0.35f).normalized * 6f;
        public const double BankSize = 5000;
        public const double Evolve = 2400;
        public const double SpellPeriod = 5400;
        public const float SpellStrength = 0.75f;
        public const float RainFrom = 1.2f, RainSpan = 0.45f;

        /// <summary>
        /// This reads the local UTC clock, so peers only agree on the weather as far as their
        /// clocks agree.
        /// </summary>
        public static double Now => (System.DateTime.UtcNow - System.DateTime.UnixEpoch).TotalSeconds;

        public static WeatherHere At(float x, float z, double seconds) => new WeatherHere(Raw(x, z, seconds));

        /// <summary>Unclamped: at or under zero is clear, one is fully overcast, above <see cref="RainFrom"/> it rains.</summary>
        public static float Raw(float x, float z, double seconds)
        {
            // Subtracting the drift carries the whole field downwind; doubles keep this precise at
            // large epoch seconds.
            double bx = (x - Drift.x * seconds) / BankSize;
            double bz = (z - Drift.y * seconds) / BankSize;
            double at = seconds / Evolve;
            // The weights sum to 1, so the field stays 0..1. The second octave is offset and on
            // its own seed so its cells don't line up with the first.
            double field = 0.65 * Noise(bx, bz, at, 17) + 0.35 * Noise(bx * 2.1 + 5.2, bz * 2.1 + 1.3, at * 1.7, 29);
            // This stretches the field from 0..1 to -0.35..1.35 about its middle.
            field = 0.5 + (field - 0.5) * 1.7; // more spread between clear and overcast
            // A field of 0.5 maps to 0 (clear) and 0.75 to 1 (overcast). The spell then adds up to
            // 0.75 on top.
            return (float)((field - 0.5) / 0.25) + Spell(seconds) * SpellStrength;
        }

        /// <summary>
        /// A slow spell of bad weather over everything at once: for long stretches it is
        /// nothing at all, then it swells. 0..1.
        /// </summary>
        public static float Spell(double seconds)
        {
            double t = Noise1(seconds / SpellPeriod, 41);
            // The spell is zero while the noise is under 0.6 and full from 0.85, so most of the
            // time there is no spell.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 0.85f, (float)t));
        }

        private static double Noise1(double t, int seed)
        {
            double cell = Math.Floor(t);
            double f = Smooth(t - cell);
            double a = Hash((long)cell, 0, 0, seed), b = Hash((long)cell + 1, 0, 0, seed);
            return a + (b - a) * f;
        }

        /// <summary>Trilinearly interpolated value noise: 0..1, smooth in place and across time both.</summary>
        private static double Noise(double x, double y, double z, int seed)
        {
            double Lerp(double a, double b, double t) => a + (b - a) * t;
            double fx = Math.Floor(x), fy = Math.Floor(y), fz = Math.Floor(z);
            // Floor before the cast, so negative coordinates fall into the lower cell rather than
            // truncating toward zero.
            long ix = (long)fx, iy = (long)fy, iz = (long)fz;
            double tx = Smooth(x - fx), ty = Smooth(y - fy), tz = Smooth(z - fz);
            double Plane(long layer) => Lerp(Lerp(Hash(ix, iy, layer, seed), Hash(ix + 1, iy, layer, seed), tx), Lerp(Hash(ix, iy + 1, layer, seed), Hash(ix + 1, iy + 1, layer, seed), tx), ty);
            return Lerp(Plane(iz), Plane(iz + 1), tz);
        }

        /// <summary>
        /// Quintic fade 6t⁵−15t⁴+10t³: first and second derivatives vanish at 0 and 1, so there are
        /// no creases at cell borders.
        /// </summary>
        private static double Smooth(double t) => t * t * t * (t * (t * 6 - 15) + 10);

        /// <summary>Murmur-style avalanche on the lattice point: 0..1. Every peer, every platform: same hash, same weather.</summary>
        private static double Hash(long x, long y, long z, int seed)
        {
            // The multiplications are meant to wrap modulo 2^64.
            unchecked
            {
                ulong h = (ulong)x * 0x9E3779B97F4A7C15 ^ (ulong)y * 0xC2B2AE3D27D4EB4F ^ (ulong)z * 0x165667B19E3779F9 ^ (ulong)seed * 0x27D4EB2F165667C5;
                h = (h ^ (h >> 33)) * 0xFF51AFD7ED558CCD;
                h = (h ^ (h >> 33)) * 0xC4CEB9FE1A85EC53;
                h ^= h >> 33;
                // The top 53 bits times 2^-53 give a double in [0, 1), never reaching 1.
                return (h >> 11) * (1.0 / 9007199254740992.0);
            }
        }
    }
}
