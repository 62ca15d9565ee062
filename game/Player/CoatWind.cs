using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>Drives a coat's cloth from the global sky wind the shaders are given, so it agrees with
    /// everything else about which way the wind is.
    ///
    /// A cloth is simulated under <see cref="Cloth.externalAcceleration"/> and
    /// <see cref="Cloth.randomAcceleration"/>; the random part never settles into a direction, which is what gives
    /// the hem its turbulence — quiet in a light breeze, restless in a gale.</summary>
    [RequireComponent(typeof(Cloth))]
    public sealed class CoatWind : MonoBehaviour
    {
        Cloth _cloth;

        static readonly int SkyWind = Shader.PropertyToID("_SkyWind");

        void Awake() => _cloth = GetComponent<Cloth>();

        void Update()
        {
            Vector4 wind = Shader.GetGlobalVector(SkyWind);
            // The global's xyz carry the direction and its w the strength.
            Vector3 direction = new Vector3(wind.x, wind.y, wind.z);
            float strength = wind.w;

            // How far the cloth swings, and how busy it is about it; both grow with the wind's strength.
            _cloth.externalAcceleration = direction * (1.5f + 2.5f * strength);
            // Scales with the direction's length, so a zero direction gives no turbulence whatever
            // the strength, and vertical jitter is a third of horizontal. A unit direction at
            // strength 1 gives (3, 1, 3).
            _cloth.randomAcceleration = direction.magnitude * (0.5f + strength) * new Vector3(1.5f, 0.5f, 1.5f);
        }
    }
}
