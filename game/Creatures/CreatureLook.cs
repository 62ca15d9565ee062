using System;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// The realistic materials of the wild animals, assigned per species in the
    /// editor: body, belly and face materials for each species, and one eye material shared by all.
    /// </summary>
    [CreateAssetMenu(menuName = "Prinodex/Creature Look")]
    public sealed class CreatureLook : ScriptableObject
    {
        [Serializable]
        public sealed class Species
        {
            public string Name;
            public Material Body, Belly, Face;
        }

        public Material Eye;
        public Species[] All = new Species[0];

        /// <summary>
        /// Returns the first entry whose Name matches exactly, case included. With no match it
        /// returns null, and Creature.Look is then null too.
        /// </summary>
        public Species For(string name) => Array.Find(All, s => s.Name == name);
    }
}
