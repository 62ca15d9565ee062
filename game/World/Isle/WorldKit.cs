/*
 * An asset holding world settings: biomes, each pairing a name with an IsleKit and a ground
 * material; wall looks, each pairing a kind with face and inner materials and fog; a plan text
 * asset; and a lightning material.
 */
using System;
using UnityEngine;

namespace Prinodex.World.Isle
{
    public sealed class WorldKit : ScriptableObject
    {
        [Serializable]
        public sealed class Biome
        {
            public string Name;
            public IsleKit Kit;
            public Material Ground;
        }

        [Serializable]
        public sealed class WallLook
        {
            public string Kind;
            public Material Face;
            public Material Inner;
            public UnityEngine.Rendering.VolumeProfile Fog;
            public float FogDensity;
            public Color FogColour;
        }

        public TextAsset Plan;

        public Biome[] Biomes = new Biome[0];
        public WallLook[] Walls = new WallLook[0];
        public Material Lightning;

        /// <summary>
        /// For and WallFor match the exact string and return the first entry when nothing matches.
        /// </summary>
        public WallLook WallFor(string kind)
        {
            foreach (var look in Walls) if (look.Kind == kind) return look;
            return Walls[0];
        }

        public Biome For(string name)
        {
            foreach (var biome in Biomes) if (biome.Name == name) return biome;
            return Biomes[0];
        }
    }
}
