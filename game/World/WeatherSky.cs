using Prinodex.Core;
using Prinodex.Weather;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Prinodex.World
{
    /// <summary>
    /// The weather you can see. <see cref="WorldClock.Weather"/> is the truth; this is its picture.
    /// </summary>
    /// <remarks>
    /// The cloud blanket is a HDRP <see cref="CloudLayer"/> and rain is a particle system of up to
    /// 12k drops around the camera.
    /// </remarks>
    public sealed class WeatherSky : MonoBehaviour
    {
        /// <summary>Everything client-side reads the sky through here: the map, the HUD.</summary>
        public static WeatherHere Now { get; private set; } = new(-1f);

        /// <summary>
        /// Live raindrop count: the real test that rain is happening (a dead effect has none).
        /// </summary>
        public static int Drops => _instance != null && _instance._rain != null ? _instance._rain.particleCount : 0;

        /// <summary>How loud the rain actually is.</summary>
        public static float RainLevel => _instance != null && _instance._rainLoop != null ? _instance._rainLoop.Level : 0f;

        /// <summary>How much of the sky the cloud layer covers right now.</summary>
        public static float CloudBlanket => _instance != null && _instance._clouds != null ? _instance._clouds.layerA.opacityB.value : 0f;

        static readonly int WeatherHaze = Shader.PropertyToID("_WeatherHaze");
        static WeatherSky _instance;

        const float MostDrops = 4500f;
        const float Fall = 18f;
        const float Box = 70f;
        const float Above = 26f;

        [SerializeField] Material _rainMaterial;

        CloudLayer _clouds;
        ParticleSystem _rain;
        Sound.Loop _rainLoop;
        static readonly Color GreyCloud = new(0.60f, 0.62f, 0.67f);

        void Start()
        {
            // Headless and computeless there are no clouds to draw - say so, and get out of the way.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // Update never runs without _clouds and _rain. _instance stays null, so the static
                // readers give 0.
                enabled = false;
                return;
            }

            _instance = this;

            // The profile is made here, at priority 6.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _clouds = profile.Add<CloudLayer>();
            var volume = gameObject.AddComponent<Volume>();
            volume.isGlobal = true;
            // Of several global volumes that override the CloudLayer, the one with the higher
            // priority wins.
            volume.priority = 6;
            volume.sharedProfile = profile;

            _rain = MakeRain();
        }

        void OnDestroy()
        {
            // A disabled instance never became _instance, so it must not reset the globals of the
            // one that did.
            if (_instance != this) return;
            _instance = null;
            Now = new WeatherHere(-1f);
            Shader.SetGlobalFloat(WeatherHaze, 0f); // a dead effect would leave the world hazy
            WindGlobals.Weather = 1f;
            Sound.WeatherHush = 0f;
        }

        ParticleSystem MakeRain()
        {
            var go = new GameObject("Rain");
            go.transform.SetParent(transform, worldPositionStays: false);
            var ps = go.AddComponent<ParticleSystem>();
            // Unity refuses to change duration while the system plays, so it is stopped before
            // main is set.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 1f;
            // 38 / 18 ≈ 2.1 s of falling at 18 m/s is 38 m. A drop born 26 m above the eye lives
            // to about 12 m below it.
            main.startLifetime = 38f / Fall;
            main.startSpeed = 0f;
            main.startSize = 0.035f;
            // At Rain 1, 4500 drops a second times 2.1 s is about 9,500 alive, under this cap.
            main.maxParticles = 12000;
            // In world space, drops already falling stay put while the emitter follows the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Visible, but a cloak: the world still reads through it.
            main.startColor = new Color(0.78f, 0.82f, 0.9f, 0.4f);

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Drift is read only here, so the drops' sideways speed is fixed for the life of this
            // system.
            Vector2 breeze = SkyWeather.Drift * 0.6f; // rain falls with the air; it lags a little
            velocity.x = new ParticleSystem.MinMaxCurve(breeze.x);
            velocity.y = new ParticleSystem.MinMaxCurve(-Fall);
            velocity.z = new ParticleSystem.MinMaxCurve(breeze.y);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(Box, 1f, Box);

            var emission = ps.emission;
            emission.rateOverTime = 0f; // Update holds the real rate

            // World colliders stop the rain; a drop dies where it lands.
            var collision = ps.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            collision.quality = ParticleSystemCollisionQuality.High;
            // A lifetime loss of 1 kills a drop at its first hit.
            collision.lifetimeLoss = 1f;
            collision.bounce = 0f;
            // Every layer but 8.
            collision.collidesWith = ~(1 << Layers.Player);
            collision.enableDynamicColliders = true;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.045f;
            renderer.lengthScale = 1f;
            renderer.sharedMaterial = _rainMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }

        /// <summary>
        /// The checks run in this order, so a name holding several of these takes the first. Null
        /// or no match gives -1.
        /// </summary>
        static float Held(string view) => view switch
        {
            null => -1f,
            _ when view.Contains("Weather Rain") => 1.75f,
            _ when view.Contains("Weather Overcast") => 1f,
            _ when view.Contains("Weather Cloudy") => 0.5f,
            _ => -1f,
        };

        float _raw = -1f;

        void Update()
        {
            var camera = Camera.main;
            // With no camera, the weather is read at the origin.
            var eye = camera != null ? camera.transform.position : Vector3.zero;

            // A still shot follows its named viewpoint; a player stands under the sky; a server has none.
            float target;
            bool instant = false; // a held shot's weather is exact
            if (ScreenshotMode.Active)
            {
                target = Held(ScreenshotMode.CurrentViewpoint);
                instant = true;
            }
            else if (LocalPlayer.Transform == null)
                target = -1f;
            else
                target = WorldClock.Weather(eye.x, eye.z).Raw;
            // This is real time, so a pause does not freeze it. At 0.3 a second, going from -1 to
            // 1 takes about 6.7 s.
            _raw = instant ? target : Mathf.MoveTowards(_raw, target, Time.unscaledDeltaTime * 0.3f);

            var here = new WeatherHere(_raw);
            Now = here;

            Shader.SetGlobalFloat(WeatherHaze, here.Cover * 0.55f + here.Rain * 0.45f);
            // The wind picks up with the cover and the rain.
            WindGlobals.Weather = 1f + here.Cover * 0.5f + here.Rain * 0.6f;
            Sound.WeatherHush = here.Rain;

            // Cloud cover: mostly in for a scattering, all of it for an overcast.
            _clouds.layerA.opacityB.Override(
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.95f, here.Cover)));
            _clouds.layerA.tint.Override(Color.Lerp(Color.white, GreyCloud, here.Cover)
                * Color.Lerp(Color.white, new Color(0.8f, 0.82f, 0.86f), here.Rain));

            // The rainfall bed: it lets itself in at the first drop.
            _rainLoop ??= here.Rain > 0.01f ? Sound.StartLoop("rain", null) : null;
            if (_rainLoop != null) _rainLoop.Level = here.Rain;

            // The particles ride the camera, led ahead of its movement and upwind of the drift.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            // The clamp limits a jump. _lastEye starts at zero, so the first frame can lead by up
            // to 60 × 1.2 = 72 m.
            Vector3 eyeVelocity = Vector3.ClampMagnitude((eye - _lastEye) / dt, 60f);
            _lastEye = eye;
            _rain.transform.position = eye + Vector3.up * Above
                + new Vector3(eyeVelocity.x, 0f, eyeVelocity.z) * 1.2f - new Vector3(SkyWeather.Drift.x, 0f, SkyWeather.Drift.y) * 0.6f;

            var emission = _rain.emission;
            emission.rateOverTime = MostDrops * here.Rain;

            var main = _rain.main;
            // Only drops emitted from now on take this tint.
            main.startColor = new Color(0.78f, 0.82f, 0.9f, 0.4f) * DayNight.CloudGlow;

            // A new still viewpoint gets its rain pre-simulated, so it is already falling.
            if (ScreenshotMode.Active && _heldView != ScreenshotMode.CurrentViewpoint)
            {
                _heldView = ScreenshotMode.CurrentViewpoint;
                // Simulate leaves the system paused, so Play is needed to keep it falling.
                // Returning to the same viewpoint does not simulate again.
                _rain.Simulate(main.startLifetime.constant, true, true);
                _rain.Play();
            }
        }

        string _heldView;
        Vector3 _lastEye;
    }
}
