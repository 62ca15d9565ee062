/*
 * Holds every number that shapes one island, as a serializable value set in the inspector.
 * IsleShape reads it through its layout: the seed feeds its noise, and the radius, depth, cliff,
 * mountain and tunnel values set the underside, the bounds and the caves. Two ready-made islands
 * come as static properties that build a fresh value on each read. Any field a preset leaves out
 * keeps its default: zero, false or null.
 */
using UnityEngine;

namespace Prinodex.World.Isle
{
    // One island's described shape (design/two-islands.md): everything the generator
    // needs to shape it, so a second island is this with different numbers, authored
    // in the inspector.
    [System.Serializable]
    public struct IsleSettings
    {
        /// <summary>
        /// IsleShape derives its four noise seeds from this as Seed * 53 + 11 through + 14, so seed
        /// 7 gives 382 to 385.
        /// </summary>
        public int Seed;

        [Tooltip("Typical distance from the centre to the cliff edge.")]
        public float Radius;
        /// <summary>
        /// In BottomHeight the rock hangs Depth times the layout's depth scale below the cliff top
        /// where the underside curve reaches 1. It also pushes the shape's bounds down by Depth
        /// below zero.
        /// </summary>
        [Tooltip("How far the rock underside hangs below the top at the centre.")]
        public float Depth;
        /// <summary>
        /// Where the underside curve is 0 the bottom sits exactly CliffHeight below the cliff top.
        /// Inward it eases down toward the full depth along pow(1 - pow(1 - edge, 1.6), 0.8).
        /// </summary>
        [Tooltip("Height of the cliff wall at the edge before the underside tapers in.")]
        public float CliffHeight;

        [Tooltip("How many mountains (each a solid massif with a cave system inside).")]
        public int Mountains;
        /// <summary>
        /// The bounds reserve 1.15 times this above the plains, plus 40 m, unless the form reaches
        /// higher. They also reserve half of it below the underside, since a massif's rock drops
        /// the bottom by half its surface height. With 175 the top is 40 + 201.25 = 241.25 m.
        /// </summary>
        [Tooltip("The tallest mountain's height above the plains.")]
        public float MountainHeight;
        [Tooltip("How many ruin sites on the plains (besides the colossus).")]
        public int RuinSites;
        /// <summary>
        /// Each cave's search box grows by TunnelRadius * 4 + 8, so 3.6 gives 22.4 m. The first
        /// tunnel arm starts 1.35 times wider at the mouth, 4.86 m, and narrows to this.
        /// </summary>
        [Tooltip("Half the height of a cave tunnel (its floor is flat).")]
        public float TunnelRadius;

        [Tooltip("Short dead-end grottos up on the mountains' shelves, cut into the rock towers' feet, besides each mountain's cave (a chest inside each).")]
        public int Grottos;

        [Tooltip("A landing: a flattened clearing just inside the cliff, where players start (design/two-islands.md).")]
        public bool Landing;
        [Tooltip("Which way the landing lies from the middle, degrees from +Z towards +X.")]
        public float LandingBearing;

        [Tooltip("Extra rolling hills on the plains, metres (rises and dips without mountains).")]
        public float HillHeight;

        [Tooltip("Mostly large ruins: great halls and keeps, the remains of old large buildings (design/two-islands.md).")]
        public bool LargeRuins;

        [Tooltip("Who was here, which decides the sites (design/island-variety.md).")]
        public IsleTheme Theme;
        [Tooltip("How far gone its houses are, 0 nearly whole to 1 shells.")]
        public float Decay;
        [Tooltip("What the island's body is, each with its own way through its height (design/island-variety.md).")]
        public IsleForm Form;
        [Tooltip("The high bits of this island's tree ids, from the world plan; 0 takes them from the seed (the two hand-built islands).")]
        public int TreeSpace;

        [Header("The hollow (design/two-islands.md): a chasm open to the sky with a world inside")]
        public bool Hollow;
        [Tooltip("How far the chasm's middle is from the island's, and which way (degrees from +Z towards +X): set off to one side, where its wall is thin enough for windows through to the sky.")]
        public float HollowOffset;
        [Tooltip("How far the chasm's middle is from the island's, and which way (degrees from +Z towards +X): set off to one side, where its wall is thin enough for windows through to the sky.")]
        public float HollowBearing;
        [Tooltip("The opening's radius at the top, and the widest the hall grows below the rim, metres.")]
        public float HollowOpening;
        [Tooltip("The opening's radius at the top, and the widest the hall grows below the rim, metres.")]
        public float HollowHall;
        [Tooltip("How far the inner floor is below the rim, metres.")]
        public float HollowDepth;
        [Tooltip("Rock arches across the opening, and windows through the thin wall to the outside.")]
        public int HollowArches;
        [Tooltip("Rock arches across the opening, and windows through the thin wall to the outside.")]
        public int HollowWindows;
        [Tooltip("The lake on the inner floor (under the waterfall), radius in metres.")]
        public float LakeRadius;

        [Header("What grows and lies here (design/progression.md)")]
        [Tooltip("The one thing to remember it by, from the world plan (IsleLayout.Signature.cs): Colossus, GiantTree, StoneArch, Waterfall, FloatingShards, CrystalCave, Hollow, or none.")]
        public string Signature;
        [Tooltip("Its zone's landmark: its signature built about twice as large (the owner, 2026-11-04).")]
        public bool Landmark;
        [Tooltip("The island's biome, from the world plan: which wood its trees give.")]
        public string Biome;
        [Tooltip("The island's zone tier, from the world plan: which ores are in its rock (0 counts as 1).")]
        public int Tier;

        // The hand-built hollow island (design/two-islands.md).
        public static IsleSettings SunkenHall => new IsleSettings
        {
            Seed = 23, Radius = 280f, Depth = 190f, CliffHeight = 30f,
            Mountains = 0, MountainHeight = 0f,
            RuinSites = 5, TunnelRadius = 3.6f, HillHeight = 26f,
            LargeRuins = true,
            Hollow = true, HollowOffset = 112f, HollowBearing = 270f,
            HollowOpening = 66f, HollowHall = 112f, HollowDepth = 60f,
            HollowArches = 2, HollowWindows = 4, LakeRadius = 26f,
            Biome = "Autumn", Tier = 2, Signature = "Hollow",
        };

        // The default island: a tier-1 meadow with three mountains and the colossus.
        public static IsleSettings Default => new IsleSettings
        {
            Seed = 7, Radius = 520f,
            Depth = 260f, CliffHeight = 38f,
            Mountains = 3, MountainHeight = 175f, RuinSites = 7, TunnelRadius = 3.6f,
            Biome = "Meadow", Tier = 1, Signature = "Colossus", Grottos = 3,
        };
    }
}
