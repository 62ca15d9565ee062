/*
 * Seeded Perlin gradient noise. The constructor shuffles 0..255 with System.Random and stores the
 * result twice. Sample hashes a point's lattice cube through that table, fades the fractional
 * offsets and blends the eight corner gradients. Fractal and Ridged sum octaves of Sample,
 * multiplying the frequency by 2.03 each time and dividing by the summed amplitudes. The same seed
 * always gives the same values.
 */
using System;

namespace Prinodex.World.Terrain
{
    /// Deterministic 3D gradient noise (Perlin, permutation table from a
    /// seed).
    public sealed class Noise
    {
        /// <summary>
        /// Doubled so chained lookups stay in range without wrapping: indices reach at most 255 +
        /// 255 + 1 = 511.
        /// </summary>
        readonly int[] _p = new int[512];

        public Noise(int seed)
        {
            var perm = new int[256];
            for (var i = 0; i < 256; i++) perm[i] = i;
            var rng = new Random(seed);
            // A Fisher–Yates shuffle driven by the seed.
            for (var i = 255; i > 0; i--) { var j = rng.Next(i + 1); (perm[i], perm[j]) = (perm[j], perm[i]); }
            for (var i = 0; i < 512; i++) _p[i] = perm[i & 255];
        }

        public float Sample(float x, float y, float z)
        {
            float fx = (float)Math.Floor(x), fy = (float)Math.Floor(y), fz = (float)Math.Floor(z);
            // Lattice coordinates wrap at 256, so the noise repeats every 256 units along each
            // axis.
            var xi = (int)fx & 255; var yi = (int)fy & 255; var zi = (int)fz & 255;
            x -= fx; y -= fy; z -= fz;
            float u = Fade(x), v = Fade(y), w = Fade(z);

            var aa = _p[xi] + yi; var a = _p[aa] + zi; var b = _p[aa + 1] + zi;
            var ba = _p[xi + 1] + yi; var c = _p[ba] + zi; var d = _p[ba + 1] + zi;

            return Lerp(w,
                Lerp(v, Lerp(u, Grad(_p[a], x, y, z), Grad(_p[c], x - 1, y, z)),
                        Lerp(u, Grad(_p[b], x, y - 1, z), Grad(_p[d], x - 1, y - 1, z))),
                Lerp(v, Lerp(u, Grad(_p[a + 1], x, y, z - 1), Grad(_p[c + 1], x - 1, y, z - 1)),
                        Lerp(u, Grad(_p[b + 1], x, y - 1, z - 1), Grad(_p[d + 1], x - 1, y - 1, z - 1))));
        }

        /// <summary>
        /// Samples the horizontal slice at y = 0.5, midway between lattice planes.
        /// </summary>
        public float Sample(float x, float z) => Sample(x, 0.5f, z);

        /// Fractal brownian motion normalised to roughly [-1, 1].
        public float Fractal(float x, float y, float z, int octaves, float gain = 0.5f)
        {
            float sum = 0, amp = 1, norm = 0;
            for (var i = 0; i < octaves; i++)
            {
                sum += Sample(x, y, z) * amp;
                norm += amp;
                amp *= gain;
                x *= 2.03f; y *= 2.03f; z *= 2.03f;
            }
            // Dividing by the amplitude sum keeps the range of a single sample: 3 octaves at gain
            // 0.5 give norm = 1.75.
            return sum / norm;
        }

        public float Fractal(float x, float z, int octaves, float gain = 0.5f) => Fractal(x, 0.5f, z, octaves, gain);

        /// Sharp-crested noise: octaves of (1 - |Sample|) squared, normalised
        /// to [0, 1], for ridge lines and steep walls.
        public float Ridged(float x, float z, int octaves)
        {
            float sum = 0, amp = 1, norm = 0;
            for (var i = 0; i < octaves; i++)
            {
                // 1 - |n| peaks where the noise crosses zero, and squaring sharpens those crests.
                var a = 1 - Math.Abs(Sample(x, 0.5f, z));
                sum += a * a * amp;
                norm += amp;
                amp *= 0.5f;
                x *= 2.03f; z *= 2.03f;
            }
            return sum / norm;
        }

        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        static float Lerp(float t, float a, float b) => a + t * (b - a);
        static float Grad(int hash, float x, float y, float z)
        {
            // The low four bits pick a gradient as the sum of two signed coordinates.
            var h = hash & 15;
            var u = h < 8 ? x : y;
            var w = h < 4 ? y : (h == 12 || h == 14 ? x : z);
            return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? w : -w);
        }
    }
}
