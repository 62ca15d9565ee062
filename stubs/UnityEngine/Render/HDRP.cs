// Stand-in for Unity's engine (UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition): volumes, profiles, volume
// components and their parameters, and the HDRP light/camera extras, as plain data holders. Nothing is rendered.
// A camera's volume stack blends the enabled global volumes' overridden parameters by priority (direct parameters only),
// and its actual width follows the dynamic resolution scaler when the camera allows it.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }

        internal abstract void SetValueFrom(VolumeParameter other);
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value = default, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        internal override void SetValueFrom(VolumeParameter other) => value = ((VolumeParameter<T>)other).value;

        public override string ToString() => $"{value} ({(overrideState ? "overridden" : "default")})";
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) => this.min = min;
        public override float value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }

    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }

    public partial class NoInterpMinFloatParameter : VolumeParameter<float>
    {
        public float min;
        public NoInterpMinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) => this.min = min;
        public override float value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }

    public partial class NoInterpClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;
        public NoInterpClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }

    public partial class NoInterpClampedIntParameter : VolumeParameter<int>
    {
        public int min, max;
        public NoInterpClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override int value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }

    public partial class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        internal IEnumerable<(FieldInfo Field, VolumeParameter Parameter)> Parameters()
        {
            foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType) && field.GetValue(this) is VolumeParameter p)
                    yield return (field, p);
        }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var component = Activator.CreateInstance<T>();
            component.name = typeof(T).Name;
            if (overrides) foreach (var (_, p) in component.Parameters()) p.overrideState = true;
            components.Add(component);
            return component;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c is T);
            return component != null;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        public VolumeProfile sharedProfile;
    }

    // What a camera sees of the volumes: the default of each component with the enabled global volumes' overrides on top, lowest priority first.
    public partial class VolumeStack
    {
        private readonly Dictionary<Type, VolumeComponent> _blended = new Dictionary<Type, VolumeComponent>();

        public T GetComponent<T>() where T : VolumeComponent
        {
            if (_blended.TryGetValue(typeof(T), out var done)) return (T)done;
            var result = Activator.CreateInstance<T>();
            var volumes = new List<Volume>(Object.FindObjectsByType<Volume>(FindObjectsSortMode.None));
            // Only global volumes count here. HDRP also blends local volumes by the camera's
            // distance within blendDistance, and scales each volume by its weight.
            volumes.RemoveAll(v => !v.enabled || !v.isGlobal || v.sharedProfile == null);
            volumes.Sort((a, b) => a.priority.CompareTo(b.priority));
            foreach (var volume in volumes)
            {
                if (!volume.sharedProfile.TryGet(out T from) || !from.active) continue;
                foreach (var (field, p) in from.Parameters())
                    if (p.overrideState && field.GetValue(result) is VolumeParameter to) to.SetValueFrom(p);
            }
            _blended[typeof(T)] = result;
            return result;
        }
    }

    public enum DynamicResScalePolicyType
    {
        ReturnsPercentage = 0,
        ReturnsMinMaxLerpFactor = 1,
    }

    public delegate float PerformDynamicRes();

    public static partial class DynamicResolutionHandler
    {
        internal static PerformDynamicRes Scaler;
        internal static DynamicResScalePolicyType Policy;

        public static void SetDynamicResScaler(PerformDynamicRes scaler, DynamicResScalePolicyType scalerType = DynamicResScalePolicyType.ReturnsMinMaxLerpFactor)
        {
            Scaler = scaler;
            Policy = scalerType;
        }

        // The screen fraction the scaler asks for (percentages as in HDRP; a lerp factor between 50% and 100%).
        internal static float Fraction()
        {
            if (Scaler == null) return 1f;
            float v = Scaler();
            // The range is fixed here, while HDRP takes the minimum and maximum screen percentage
            // from the project's dynamic resolution settings.
            return Policy == DynamicResScalePolicyType.ReturnsPercentage ? Math.Clamp(v / 100f, 0.01f, 1f) : 0.5f + 0.5f * Math.Clamp(v, 0f, 1f);
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum SkyIntensityMode
    {
        Exposure = 0,
        Multiplier = 1,
        Lux = 2,
    }

    public partial class SkyIntensityModeParameter : VolumeParameter<SkyIntensityMode>
    {
        public SkyIntensityModeParameter(SkyIntensityMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public abstract partial class SkySettings : VolumeComponent
    {
        public SkyIntensityModeParameter skyIntensityMode = new SkyIntensityModeParameter(SkyIntensityMode.Exposure);
        public MinFloatParameter desiredLuxValue = new MinFloatParameter(20000f, 0f);
    }

    public partial class GradientSky : SkySettings
    {
        public ColorParameter top = new ColorParameter(new Color(0.1f, 0.3f, 0.6f));
        public ColorParameter middle = new ColorParameter(new Color(0.3f, 0.7f, 1f));
        public ColorParameter bottom = new ColorParameter(Color.white);
    }

    public partial class Exposure : VolumeComponent
    {
        public FloatParameter compensation = new FloatParameter(0f);
    }

    public partial class CloudLayer : VolumeComponent
    {
        public partial class CloudMap
        {
            public ClampedFloatParameter opacityB = new ClampedFloatParameter(0f, 0f, 1f);
            public ColorParameter tint = new ColorParameter(Color.white);
        }

        public CloudMap layerA = new CloudMap();
    }

    public partial class HDShadowSettings : VolumeComponent
    {
        public NoInterpMinFloatParameter maxShadowDistance = new NoInterpMinFloatParameter(500f, 0f);
        public NoInterpClampedIntParameter cascadeShadowSplitCount = new NoInterpClampedIntParameter(4, 1, 4);
        public NoInterpClampedFloatParameter cascadeShadowSplit0 = new NoInterpClampedFloatParameter(0.05f, 0f, 1f);
    }

    public partial class ScreenSpaceAmbientOcclusion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 4f);
    }

    public partial class IntScalableSettingValue
    {
        public int @override;
        public bool useOverride;
    }

    public partial class HDAdditionalLightData : MonoBehaviour
    {
        public IntScalableSettingValue shadowResolution = new IntScalableSettingValue();

        public void SetShadowResolution(int shadowResolution)
        {
            this.shadowResolution = new IntScalableSettingValue { @override = shadowResolution, useOverride = true };
        }
    }

    public partial class HDAdditionalCameraData : MonoBehaviour
    {
        public bool allowDynamicResolution;
    }

    public partial class HDCamera
    {
        private static readonly ConditionalWeakTable<Camera, HDCamera> Made = new ConditionalWeakTable<Camera, HDCamera>();

        public Camera camera { get; }

        private HDCamera(Camera camera) => this.camera = camera;

        public static HDCamera GetOrCreate(Camera camera) => Made.GetValue(camera, c => new HDCamera(c));

        // Made afresh on each read, so it shows the volumes as they stand now.
        public VolumeStack volumeStack => new VolumeStack();

        public int actualWidth => (int)Math.Round(camera.pixelWidth * (Dynamic ? DynamicResolutionHandler.Fraction() : 1f));

        /// <summary>
        /// Only the camera's flag is checked here. HDRP also needs dynamic resolution enabled in
        /// the pipeline asset.
        /// </summary>
        private bool Dynamic => camera.TryGetComponent(out HDAdditionalCameraData data) && data.allowDynamicResolution;
    }
}
