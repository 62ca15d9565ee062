using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>The ship's engine hum and wind — procedurally generated beds (a low
    /// tonal hum with harmonics, filtered noise for wind) played through looping spatial audio
    /// sources on the ship itself.</summary>
    [RequireComponent(typeof(ShipController))]
    public sealed class ShipAudio : MonoBehaviour
    {
        [SerializeField] private float _engineVolume = 0.35f;
        [SerializeField] private float _windVolume = 0.25f;

        private const int SampleRate = 44100;
        private static AudioClip _engineClip;
        private static AudioClip _windClip;

        private ShipController _ship;
        private AudioSource _engine;
        private AudioSource _wind;

        private void Start()
        {
            // In batch mode the sources are never made, so _engine stays null and the guard in
            // Update returns early.
            if (Application.isBatchMode) { enabled = false; return; }
            _ship = GetComponent<ShipController>();
            // Clips are static, so they are built once and shared by every ship.
            _engineClip ??= MakeEngineClip();
            _windClip ??= MakeWindClip();
            _engine = MakeSource(_engineClip);
            _wind = MakeSource(_windClip);
        }

        private void Update()
        {
            if (_engine == null) return;
            // Abs makes reverse throttle swell like forward.
            var power = Mathf.Abs(_ship.Throttle);
            var bus = Core.Sound.BusVolume(SoundBus.Ship);
            // Idle during a stop, swelling and raising pitch with throttle.
            _engine.volume = Mathf.Lerp(_engine.volume, bus * _engineVolume * (0.25f + 0.75f * power), 4f * Time.deltaTime);
            _engine.pitch = Mathf.Lerp(_engine.pitch, 0.7f + 0.6f * power, 2f * Time.deltaTime);
            // Speed 14 gives full wind. At speed 7, speedT is 0.5 and the pitch is 1.0.
            var speedT = Mathf.Clamp01(_ship.Speed / 14f);
            _wind.volume = Mathf.Lerp(_wind.volume, bus * _windVolume * speedT, 3f * Time.deltaTime);
            _wind.pitch = 0.8f + 0.4f * speedT;
        }

        private AudioSource MakeSource(AudioClip clip)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 4f;
            source.maxDistance = 70f;
            // Sources start silent so the Lerp in Update fades them in.
            source.volume = 0f;
            source.Play();
            return source;
        }

        /// <summary>A low hum — fundamental plus its second and third harmonics — with a slow
        /// pulse, loops seamlessly (the fundamental completes exact cycles).</summary>
        private static AudioClip MakeEngineClip()
        {
            const float Duration = 2f;
            // 2 s holds exactly 110 cycles at 55 Hz and 8 pulse cycles at 4 Hz, so the tone wraps
            // cleanly.
            var n = (int)(Duration * SampleRate);
            var data = new float[n];
            var rng = new System.Random(5);
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)SampleRate;
                var tone = Mathf.Sin(2 * Mathf.PI * 55f * t) * 0.5f
                    + Mathf.Sin(2 * Mathf.PI * 110f * t) * 0.25f
                    + Mathf.Sin(2 * Mathf.PI * 165f * t) * 0.12f;
                var pulse = 0.8f + 0.2f * Mathf.Sin(2 * Mathf.PI * 4f * t);
                var hiss = ((float)rng.NextDouble() * 2 - 1) * 0.05f;
                // Peak is about (0.87 + 0.05) * 0.6 ≈ 0.55, which stays inside [-1, 1].
                data[i] = (tone * pulse + hiss) * 0.6f;
            }

            var clip = AudioClip.Create("Engine Hum", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Filtered noise gusting over ~5 seconds, crossfaded to loop seamlessly.</summary>
        private static AudioClip MakeWindClip()
        {
            const float Duration = 5f;
            var n = (int)(Duration * SampleRate);
            var raw = new float[n];
            var rng = new System.Random(11);
            var smooth = 0f;
            for (var i = 0; i < n; i++)
            {
                // The leaky integrator is a low-pass — lower alpha = darker, breathier wind.
                smooth = Mathf.Lerp(smooth, (float)rng.NextDouble() * 2 - 1, 0.08f);
                var gust = 0.7f + 0.3f * Mathf.Sin(2 * Mathf.PI * i / n);
                raw[i] = smooth * gust * 1.5f;
            }

            // Crossfade the tail into the head for a seamless loop.
            const int fade = 11025;
            for (var i = 0; i < fade; i++)
            {
                var t = i / (float)fade;
                // The clip is cut to n - fade samples, so its last sample runs straight into
                // sample 0, which at t = 0 equals raw[n - fade]. That is the sample that followed
                // in the untrimmed buffer, so the loop has no seam.
                raw[i] = raw[i] * t + raw[n - fade + i] * (1 - t);
            }

            var clip = AudioClip.Create("Wind", n - fade, 1, SampleRate, false);
            var trimmed = new float[n - fade];
            System.Array.Copy(raw, trimmed, trimmed.Length);
            clip.SetData(trimmed, 0);
            return clip;
        }
    }
}
