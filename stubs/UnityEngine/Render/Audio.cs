// Stand-in for Unity's engine (UnityEngine): AudioSource, AudioClip and AudioListener as data holders.
// Nothing is heard. A source remembers its settings. A clip keeps its name and size, not its samples.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        /// <summary>
        /// Keeps no samples and returns true for any non-null array, where Unity copies them into
        /// the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => data != null;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float time { get; set; }

        /// <summary>
        /// Starts nothing, unlike Unity, which plays the clip.
        /// </summary>
        public void Play() { }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
        }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}
