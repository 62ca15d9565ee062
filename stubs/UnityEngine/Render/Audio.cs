// Stand-in for Unity's engine (UnityEngine): AudioSource, AudioClip and AudioListener as data holders.
// Nothing is heard. A source remembers its settings and whether it is playing: after Play it plays until Stop when
// looping, else for the clip's length; PlayOneShot never makes it busy. A clip keeps its name and size, not its samples.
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

        public bool SetData(float[] data, int offsetSamples) => data != null;
    }

    public partial class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float time { get; set; }

        public bool isPlaying =>
            _playing && clip != null && (loop || (Time.time - _startedAt) * System.Math.Abs(pitch) < clip.length);

        public void Play()
        {
            _playing = clip != null;
            _startedAt = Time.time - time;
        }

        public void Stop()
        {
            _playing = false;
            time = 0f;
        }

        public void Pause() => _playing = false;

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
