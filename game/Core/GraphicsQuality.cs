/*
 * Turns a preset index into HDRP rendering state. A hidden object that survives scene loads owns a
 * global Volume whose shadow and occlusion overrides are rewritten on each Apply. It also sets the
 * global texture mip limit and keeps a dynamic-resolution callback that reads the current preset.
 * Apply creates that object on first use and then calls Put. Put and a once-a-second Update both
 * call LookAtTheScene to reach the main camera and the sun, which can appear after Apply ran.
 * InEffect reads back what the renderer resolved, for comparison with the chosen preset.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Prinodex.Core
{
    /// The options menu's graphics presets, applied to a running game.
    public sealed class GraphicsQuality : MonoBehaviour
    {
        /// Medium.
        private const int Default = 2;

        public readonly struct Preset
        {
            public readonly string Name;
            /// <summary>
            /// Render scale in percent, handed to the dynamic resolution handler as a percentage.
            /// </summary>
            public readonly float Scale;
            public readonly float ShadowDistance;
            public readonly int Cascades;
            /// <summary>
            /// Fraction of the shadow distance covered by the first cascade.
            /// </summary>
            public readonly float FirstCascade;
            /// <summary>
            /// Shadow map resolution for the sun light, in pixels.
            /// </summary>
            public readonly int SunShadow;
            public readonly bool AmbientOcclusion;
            /// every texture draws as a mip this much smaller
            public readonly int TextureDrop;

            public Preset(string name, float scale, float shadowDistance, int cascades,
                float firstCascade, int sunShadow, bool ambientOcclusion, int textureDrop)
            {
                Name = name;
                Scale = scale;
                ShadowDistance = shadowDistance;
                Cascades = cascades;
                FirstCascade = firstCascade;
                SunShadow = sunShadow;
                AmbientOcclusion = ambientOcclusion;
                TextureDrop = textureDrop;
            }
        }

        /// <summary>
        /// Ordered from cheapest to dearest; indices 0 to 3 are what Quality stores, and Apply
        /// clamps anything outside that range.
        /// </summary>
        public static readonly Preset[] Presets =
        {
            new Preset("Low", 70f, 200f, 2, 0.25f, 512, false, 1),
            new Preset("Medium", 85f, 350f, 3, 0.10f, 512, true, 0),
            new Preset("High", 100f, 600f, 4, 0.05f, 512, true, 0),
            new Preset("Ultra", 100f, 1000f, 4, 0.05f, 2048, true, 0),
        };

        /// Picks a preset by the graphics card's memory.
        public static int Recommended()
        {
            int memory = SystemInfo.graphicsMemorySize;
            // For example, 8192 MB gives 2 ("High"), 4096 gives 1 ("Medium") and 2048 gives 0
            // ("Low"). Index 3 is not returned by this method.
            return memory >= 6000 ? Default : memory >= 3000 ? Default - 1 : 0;
        }

        /// <summary>
        /// Starts at index 2, so the scaler callback has a preset before any Apply; Put,
        /// LookAtTheScene and the scaler all read it.
        /// </summary>
        private static Preset _current = Presets[Default];
        private static GraphicsQuality _instance;

        public static void Apply(int index)
        {
            // Skips edit mode and runs with no graphics device, such as a headless server, so
            // nothing is created there.
            if (!Application.isPlaying || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            _current = Presets[Mathf.Clamp(index, 0, Presets.Length - 1)];
            // Unity's overloaded null check also catches a holder destroyed elsewhere, which is
            // then rebuilt and its scaler registered again.
            if (_instance == null)
            {
                var holder = new GameObject("Graphics Quality");
                // Keeps the volume and the Update loop alive across scene loads.
                Object.DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<GraphicsQuality>();
                _instance.Build();
                // The callback reads _current on every call, so later Apply calls change the scale
                // without registering again.
                DynamicResolutionHandler.SetDynamicResScaler(
                    () => _current.Scale, DynamicResScalePolicyType.ReturnsPercentage);
            }
            _instance.Put();
        }

        /// Returns what the renderer actually uses right now for this camera:
        /// (scale, distance, cascades, occlusion, shadow size).
        public static (float Scale, float Distance, int Cascades, bool Occlusion, int SunShadow) InEffect(Camera camera)
        {
            // Values come from the camera's blended volume stack, so they reflect every volume,
            // not only this class's overrides. Scale is a fraction: a 1920-pixel-wide camera
            // rendering 1632 pixels wide reports 0.85. SunShadow is 0 when there is no sun.
            var cam = HDCamera.GetOrCreate(camera);
            var volume = cam.volumeStack;
            var shadows = volume.GetComponent<HDShadowSettings>();
            var occlusion = volume.GetComponent<ScreenSpaceAmbientOcclusion>();
            var sun = RenderSettings.sun != null ? RenderSettings.sun.GetComponent<HDAdditionalLightData>() : null;
            return ((float)cam.actualWidth / camera.pixelWidth,
                shadows.maxShadowDistance.value,
                shadows.cascadeShadowSplitCount.value,
                occlusion.intensity.value > 0f,
                sun != null ? sun.shadowResolution.@override : 0);
        }

        private void Build()
        {
            // The profile and its two components are built at runtime and kept in fields, so Put
            // can change them in place.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _shadows = profile.Add<HDShadowSettings>();
            _occlusion = profile.Add<ScreenSpaceAmbientOcclusion>();
            var volume = gameObject.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 100 lets these overrides win over global volumes of lower priority.
            volume.priority = 100f;
            volume.sharedProfile = profile;
        }

        private void Put()
        {
            _shadows.maxShadowDistance.Override(_current.ShadowDistance);
            _shadows.cascadeShadowSplitCount.Override(_current.Cascades);
            _shadows.cascadeShadowSplit0.Override(_current.FirstCascade);
            // Occlusion is turned off by overriding intensity to 0. When the preset wants
            // occlusion, the override is dropped so the scene's own volumes decide the intensity.
            _occlusion.intensity.value = 0f;
            _occlusion.intensity.overrideState = !_current.AmbientOcclusion;
            // Low's drop of 1 draws textures from the next smaller mip, at half width and height.
            // The limit is written only when it changes.
            if (QualitySettings.globalTextureMipmapLimit != _current.TextureDrop)
                QualitySettings.globalTextureMipmapLimit = _current.TextureDrop;
            LookAtTheScene();
        }

        private HDShadowSettings _shadows;
        private ScreenSpaceAmbientOcclusion _occlusion;

        /// The main camera's dynamic resolution and the sun's shadow size are
        /// set again every second, to catch a camera or a sun made since.
        private float _nextLook;

        private void Update()
        {
            // Unscaled time keeps this check running while Time.timeScale is 0.
            if (Time.unscaledTime < _nextLook) return;
            LookAtTheScene();
        }

        private void LookAtTheScene()
        {
            // Scheduling first means a call from Put also pushes the next Update check a full
            // second out.
            _nextLook = Time.unscaledTime + 1f;
            if (Camera.main != null && Camera.main.TryGetComponent(out HDAdditionalCameraData data))
                data.allowDynamicResolution = true;
            if (RenderSettings.sun != null && RenderSettings.sun.TryGetComponent(out HDAdditionalLightData light))
                light.SetShadowResolution(_current.SunShadow);
        }
    }
}
