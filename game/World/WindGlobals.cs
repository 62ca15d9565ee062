using UnityEngine;

namespace Prinodex.World
{
    /// <summary>
    /// The wind, as shader globals: one direction and strength for every leaf, everywhere.
    /// </summary>
    public sealed class WindGlobals : MonoBehaviour
    {
        [SerializeField] Vector3 _direction = new(1f, 0f, 0.35f);
        [Range(0f, 2f)]
        [SerializeField] float _strength = 0.7f;
        [Tooltip("Seconds for a gust to come and go.")]
        [SerializeField] float _gustPeriod = 9f;

        static readonly int SkyWind = Shader.PropertyToID("_SkyWind");

        /// <summary>What the weather multiplies the strength by.</summary>
        public static float Weather = 1f;

        void Update()
        {
            // Guards against a zero or negative gust period.
            var phase = Time.time / Mathf.Max(0.1f, _gustPeriod);
            // Noise adds about ±0.25 to a 0.15–0.85 sine swing, and clamping keeps the gust in
            // 0–1.
            var gust = Mathf.Clamp01(0.5f + 0.35f * Mathf.Sin(phase * Mathf.PI * 2f) + 0.25f * (Mathf.PerlinNoise(phase * 1.7f, 0.3f) - 0.5f) * 2f);
            // Normalizing leaves the magnitude to strength times Weather, so a zero direction
            // gives no wind.
            var direction = _direction.normalized * (_strength * Weather);
            Shader.SetGlobalVector(SkyWind, new Vector4(direction.x, direction.y, direction.z, gust));
        }

        /// <summary>
        /// Zeroed so shaders stop swaying while this is disabled.
        /// </summary>
        void OnDisable() => Shader.SetGlobalVector(SkyWind, Vector4.zero);
    }
}
