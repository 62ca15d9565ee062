/*
 * Plays named sounds from a SoundBank through the single live component, which the static methods
 * reach via _instance. Before Awake, in batch mode or after destruction they do nothing, and
 * StartLoop returns null. One-shots take pooled AudioSources round-robin. Each loop gets its own
 * GameObject and is eased towards its Level and Pitch in LateUpdate. Ambience keeps three looping
 * beds mixed by how close the ground lies beneath the player, and scatters bird calls while the
 * meadow is loud. Every volume is the product of the call's level, the slot's Volume and the bus
 * level from GameSettings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Core
{
    public enum SoundBus { Effects, Ambience, Music, Ship }

    /// <summary>
    /// Plays what the bank holds. One-shots come from a pool of sources that are
    /// handed out in turn. Loops keep playing and can follow something around.
    /// The ambient beds sit under the player.
    /// </summary>
    public sealed class Sound : MonoBehaviour
    {
        /// <summary>
        /// The twenty-fifth one-shot wraps round and reuses the first source.
        /// </summary>
        const int PoolSize = 24;

        [SerializeField] SoundBank _bank;

        static Sound _instance;
        /// <summary>
        /// Static, so each name lacking takes is logged only once per run.
        /// </summary>
        static readonly HashSet<string> Missing = new();

        readonly List<AudioSource> _pool = new();
        readonly List<Loop> _loops = new();
        int _next;

        Loop _meadow;
        Loop _grass;
        Loop _sky;
        float _ground;
        float _nextBird;

        /// 0 to 1: how much the weather quietens the birds and the meadow.
        public static float WeatherHush;

        /// A sound that keeps going until it is stopped. Level and Pitch are eased towards.
        public sealed class Loop
        {
            internal AudioSource Source;
            internal SoundBank.Slot Slot;
            public float Level;
            public float Pitch = 1f;
            public Transform Follow;

            /// <summary>
            /// A second call finds Source null and the loop already gone from the list, so it does
            /// nothing more.
            /// </summary>
            public void Stop()
            {
                if (Source != null) Object.Destroy(Source.gameObject);
                Source = null;
                _instance?._loops.Remove(this);
            }
        }

        void Awake()
        {
            // In batch mode _instance is never set, so every static call is a no-op.
            if (Application.isBatchMode)
            {
                enabled = false;
                return;
            }

            _instance = this;
            GameSettings.Load();
            for (int i = 0; i < PoolSize; i++)
            {
                var child = new GameObject($"Sound {i + 1}");
                child.transform.SetParent(transform, false);
                var source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                _pool.Add(source);
            }
        }

        void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Ship has no case of its own and uses the effects volume.
        /// </summary>
        public static float BusVolume(SoundBus bus) => bus switch
        {
            SoundBus.Ambience => GameSettings.AmbienceVolume,
            SoundBus.Music => GameSettings.MusicVolume,
            _ => GameSettings.EffectsVolume,
        };

        public static void Play(string name, Vector3 at, float volume = 1f, float pitch = 1f) =>
            _instance?.PlayAt(name, at, volume, pitch, true);

        public static void Play2D(string name, float volume = 1f, float pitch = 1f) =>
            _instance?.PlayAt(name, Vector3.zero, volume, pitch, false);

        public static Loop StartLoop(string name, Transform follow)
        {
            if (_instance == null) return null;
            var slot = _instance.Slot(name);
            if (slot == null) return null;

            var holder = new GameObject("Loop " + name);
            holder.transform.SetParent(_instance.transform, false);
            var source = holder.AddComponent<AudioSource>();
            // A loop is fully spatial whenever it follows something, whatever the slot's Spatial
            // says.
            Setup(source, slot, follow != null);
            source.clip = slot.Clips[Random.Range(0, slot.Clips.Length)];
            source.loop = true;
            // Starts silent; LateUpdate fades it in at 2.5 volume units a second.
            source.volume = 0f;
            // Started somewhere in the take, so two loops of one name don't play in step.
            source.time = Random.Range(0f, source.clip.length);
            source.Play();

            var loop = new Loop { Source = source, Slot = slot, Follow = follow };
            _instance._loops.Add(loop);
            return loop;
        }

        SoundBank.Slot Slot(string name)
        {
            var slot = _bank != null ? _bank.Find(name) : null;
            if (slot != null && slot.Clips.Length != 0) return slot;
            if (Missing.Add(name)) Debug.Log($"[Prinodex] Sound '{name}' has no takes yet (Art/Audio/{name}).");
            return null;
        }

        void PlayAt(string name, Vector3 at, float volume, float pitch, bool placed)
        {
            var slot = Slot(name);
            if (slot == null) return;

            var source = _pool[_next];
            _next = (_next + 1) % _pool.Count;
            // Play2D always plays flat; Play is placed only if the slot is Spatial.
            Setup(source, slot, placed && slot.Spatial);
            source.transform.position = at;
            // With pitch 1 and PitchSpread 0.06 the result lies between 0.94 and 1.06.
            source.pitch = pitch * (1f + Random.Range(-slot.PitchSpread, slot.PitchSpread));
            // For example, call volume 0.8, slot Volume 0.5 and bus 1 give 0.4.
            source.PlayOneShot(slot.Clips[Random.Range(0, slot.Clips.Length)],
                Mathf.Clamp01(volume * slot.Volume * BusVolume(slot.Bus)));
        }

        static void Setup(AudioSource source, SoundBank.Slot slot, bool spatial)
        {
            source.spatialBlend = spatial ? 1f : 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = slot.MinDistance;
            source.maxDistance = slot.MaxDistance;
            source.dopplerLevel = 0f;
            // Loops set their volume back to 0 after this; one-shots carry their level through
            // PlayOneShot instead.
            source.volume = 1f;
        }

        void UpdateAmbience()
        {
            bool inWorld = LocalPlayer.Transform != null;
            var listener = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            if (!FrontEnd.Showing && !inWorld)
            {
                SetBeds(0f, 0f);
                return;
            }

            // Started lazily once. A name with no takes returns null and is tried again every
            // frame.
            _meadow ??= StartLoop("ambience_meadow", null);
            _grass ??= StartLoop("ambience_grass", null);
            _sky ??= StartLoop("ambience_sky", null);

            // Ground within 25 metres below is all meadow; from there it fades out by 60.
            float target = 1f;
            if (inWorld)
            {
                // Cast from a metre above the player, skipping the player layer and triggers. A
                // hit at 40 m gives 1 − 15/35 ≈ 0.57, and no hit within 60 m gives 0. On the front
                // end with no player the target stays 1.
                target = Physics.Raycast(LocalPlayer.Transform.position + Vector3.up, Vector3.down, out var hit, 60f,
                    ~(1 << Layers.Player), QueryTriggerInteraction.Ignore)
                    ? 1f - Mathf.Clamp01((hit.distance - 25f) / 35f)
                    : 0f;
            }
            // Unscaled time, so pausing doesn't freeze it. A full swing from 0 to 1 takes two
            // seconds.
            _ground = Mathf.MoveTowards(_ground, target, Time.unscaledDeltaTime * 0.5f);
            SetBeds(_ground, inWorld ? 1f : 0f);

            // With WeatherHush 0.3, about 70% of due calls play. A skipped call leaves _nextBird
            // unchanged, so it is rolled again next frame. At a hush of 1 no bird plays.
            if (_ground > 0.5f && Time.unscaledTime >= _nextBird && Random.value > WeatherHush)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                float distance = Random.Range(10f, 35f);
                // A point 10–35 m out and 2–9 m up around the camera, or around the origin when
                // there is no main camera.
                var at = listener + new Vector3(Mathf.Cos(angle) * distance, Random.Range(2f, 9f), Mathf.Sin(angle) * distance);
                Play("bird_call", at, Random.Range(0.45f, 1f) * _ground, Random.Range(0.94f, 1.06f));
                _nextBird = Time.unscaledTime + Random.Range(3f, 9f);
            }
        }

        void SetBeds(float ground, float sky)
        {
            // At full hush the meadow drops to 15% of ground and the grass to 35% of its 0.7. The
            // sky falls to 20% over full ground.
            if (_meadow != null) _meadow.Level = ground * (1f - WeatherHush * 0.85f);
            if (_grass != null) _grass.Level = ground * 0.7f * (1f - WeatherHush * 0.5f);
            if (_sky != null) _sky.Level = sky * (1f - ground * 0.8f);
        }

        void LateUpdate()
        {
            UpdateAmbience();
            // Walked backwards so RemoveAt doesn't skip the next entry.
            for (int i = _loops.Count - 1; i >= 0; i--)
            {
                var loop = _loops[i];
                // Source is null after Stop, or after the holder object is destroyed elsewhere.
                if (loop.Source == null)
                {
                    _loops.RemoveAt(i);
                    continue;
                }

                if (loop.Follow != null) loop.Source.transform.position = loop.Follow.position;
                float level = Mathf.Clamp01(loop.Level) * loop.Slot.Volume * BusVolume(loop.Slot.Bus);
                loop.Source.volume = Mathf.MoveTowards(loop.Source.volume, level, Time.unscaledDeltaTime * 2.5f);
                // Exponential ease that holds steady across frame rates, closing about 63% of the
                // gap in a sixth of a second.
                loop.Source.pitch = Mathf.Lerp(loop.Source.pitch, loop.Pitch, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
            }
        }
    }
}
