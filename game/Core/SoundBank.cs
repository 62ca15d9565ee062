using System;
using UnityEngine;

namespace Prinodex.Core
{
    /// <summary>
    /// The Sound component's library: a name, the take or two that play under it,
    /// how loud and how it sits in the space.
    ///
    /// <para>
    /// The Unity half of the audio pipeline. The clips themselves arrive later. A
    /// name with none yet plays nothing, and Sound.Play says so in
    /// the log, once per name. The sounds are HEARD to be tested, which this
    /// tree can't.
    /// </para>
    /// </summary>
    [CreateAssetMenu(menuName = "Prinodex/Sound Bank")]
    public sealed class SoundBank : ScriptableObject
    {
        [Serializable]
        public sealed class Slot
        {
            public string Name;
            public SoundBus Bus;

            /// One is played. More than one and the pick is random.
            public AudioClip[] Clips = System.Array.Empty<AudioClip>();

            /// 0 to 1.
            [Range(0f, 1f)] public float Volume = 1f;

            /// How far the pitch may wander either way, as a fraction of it.
            public float PitchSpread = 0.06f;

            /// Placed in the world where it is played, rather than heard in the head.
            public bool Spatial = true;
            public float MinDistance = 2f;
            public float MaxDistance = 40f;
        }

        /// <summary>
        /// Starts as an empty array, so Find on a fresh bank gives null rather than throwing.
        /// </summary>
        public Slot[] Slots = System.Array.Empty<Slot>();

        /// <summary>
        /// The first slot with this exact name wins, so a later duplicate is never found. When no
        /// slot matches, the result is null.
        /// </summary>
        public Slot Find(string name) => System.Array.Find(Slots, s => s.Name == name);
    }
}
