using System;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// What a player has chosen to be, outside what they're wearing — so far only the body shape.
    /// </summary>
    [Serializable]
    public struct CharacterShape : IEquatable<CharacterShape>
    {
        /// <summary>1 is fully male, 0 fully female.</summary>
        public float Gender;
        /// <summary>0 a young adult, 1 an elder.</summary>
        public float Age;
        /// <summary>
        /// Read 0 to 1 with 0.5 the middle, as Low, Mid and High split them. Height has no average
        /// morph, so "averageheight" weighs 0.
        /// </summary>
        public float Muscle, Weight, Height;

        /// <summary>
        /// The split between ethnicities — three weights that needn't add to one; the weighting reads them as their ratios.
        /// </summary>
        public float African, Asian, Caucasian;

        /// <summary>The shape a player gets before they've touched the sliders — male, every other slider at its middle, the ethnicities even.</summary>
        public static CharacterShape Default => new CharacterShape { Gender = 1f, Age = 0f, Muscle = .5f, Weight = .5f, Height = .5f, African = 1f / 3f, Asian = 1f / 3f, Caucasian = 1f / 3f };

        /// <summary>A shape somebody else could be wearing, drawn from a seed.</summary>
        public static CharacterShape FromSeed(int seed)
        {
            // The same seed always gives the same shape. The multiply wraps on overflow rather
            // than throwing.
            var rng = new System.Random(seed * 7919 + 17);
            float Range(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }
            // Two uniform draws summed give a peak at 0.5. For example, draws of 0.6 and 0.2 give
            // 0.5 + 0.8 × 0.25 = 0.7. The result stays within 0 to 1.
            float Middling() { return Mathf.Clamp01(.5f + (Range(-1f, 1f) + Range(-1f, 1f)) * .25f); }
            return new CharacterShape
            {
                Gender = rng.NextDouble() < .5 ? 0f : 1f,
                Age = Range(0f, .35f),
                Muscle = Middling(), Weight = Middling(), Height = Middling(),
                African = Range(0f, 1f), Asian = Range(0f, 1f), Caucasian = Range(0f, 1f),
            };
        }

        /// <summary>
        /// What one target of the base human weighs for this shape — the fraction of the body it steers, 0 to 1.
        /// </summary>
        /// <remarks>
        /// The target's name is its path minus its folder; dashes join its axes, and each reads 0-1. The whole product is the target's weight, and an unknown axis
        /// weighs nothing.
        /// </remarks>
        public float TargetWeight(string target)
        {
            // With no slash, LastIndexOf gives -1, so the whole string is the name. For example,
            // "x/male-young" becomes "male-young".
            var name = target.Substring(target.LastIndexOf('/') + 1);
            // The floor stops a divide by zero when all three weights are 0. Each ratio then comes
            // out 0.
            var ethnic = Mathf.Max(1e-6f, African + Asian + Caucasian);
            var weight = 1f;
            foreach (var axis in name.Split('-'))
            {
                weight *= axis switch
                {
                    "universal" => 1f,
                    "male" => Gender,
                    "female" => 1f - Gender,
                    "young" => 1f - Age,
                    "old" => Age,
                    "african" => African / ethnic,
                    "asian" => Asian / ethnic,
                    "caucasian" => Caucasian / ethnic,
                    "minmuscle" => Low(Muscle), "averagemuscle" => Mid(Muscle), "maxmuscle" => High(Muscle),
                    "minweight" => Low(Weight), "averageweight" => Mid(Weight), "maxweight" => High(Weight),
                    "minheight" => Low(Height), "maxheight" => High(Height),
                    _ => 0f,
                };
                // Once the product hits zero it stays there, so the rest of the axes can be
                // skipped.
                if (weight == 0f) break;
            }
            return weight;
        }

        /// <summary>An axis bottoms out at 0.5 — its low, middle and high morphs together are its whole weight, never more.</summary>
        private static float Low(float v) { return Mathf.Max(0f, 1f - 2f * v); }
        /// <summary>
        /// For example, v = 0.75 gives High 0.5, Low 0, Mid 0.5. v = 0.5 gives Mid 1.
        /// </summary>
        private static float High(float v) { return Mathf.Max(0f, 2f * v - 1f); }
        private static float Mid(float v) { return 1f - Low(v) - High(v); }

        /// <summary>
        /// Exact float comparison, matching the hash over the same eight fields.
        /// </summary>
        public bool Equals(CharacterShape o) => Gender == o.Gender && Age == o.Age && Muscle == o.Muscle
            && Weight == o.Weight && Height == o.Height && African == o.African && Asian == o.Asian && Caucasian == o.Caucasian;
        public override bool Equals(object obj) => obj is CharacterShape o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(Gender, Age, Muscle, Weight, Height, African, Asian, Caucasian);
    }
}
