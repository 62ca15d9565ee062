using System;
using Prinodex.Core;
using Prinodex.Weather;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Prinodex.World;

/// <summary>
/// HDRP time of day: the light swings along an arc, the sky picks colours for
/// the time it is, and the sky volume is written again only once a second or
/// when the time or the cover actually moves on.
/// </summary>
[DefaultExecutionOrder(11000)]
public sealed class DayNight : MonoBehaviour
{
    /// <summary>The moon material's phase mask.</summary>
    private static readonly int Cover = Shader.PropertyToID("_Cover");

    /// <summary>
    /// The day fraction held while the clock is frozen.
    /// </summary>
    private const float Morning = 1f / 6f;
    [SerializeField] private Material _sunMaterial;
    [SerializeField] private Material _moonMaterial;
    [SerializeField] private Material _smallMoonMaterial;
    [SerializeField] private Material _starMaterial;
    // Gradient sky colours at noon, at sunrise and sunset, and at night.
    private static readonly Color NoonTop = new(0.04f, 0.24f, 0.86f);
    private static readonly Color NoonMiddle = new(0.42f, 0.72f, 1f);
    private static readonly Color NoonBottom = new(0.12f, 0.3f, 0.7f);
    private static readonly Color LowTop = new(0.12f, 0.2f, 0.56f);
    private static readonly Color LowMiddle = new(1f, 0.6f, 0.38f);
    private static readonly Color LowBottom = new(0.24f, 0.2f, 0.42f);
    private static readonly Color NightTop = new(0.04f, 0.08f, 0.26f);
    private static readonly Color NightMiddle = new(0.14f, 0.24f, 0.46f);
    private static readonly Color NightBottom = new(0.05f, 0.1f, 0.26f);
    private static readonly Color MoonTint = new(0.72f, 0.82f, 1f);
    /// <summary>
    /// The sun and moon discs sit this far from the camera, and their sizes are worked out at this
    /// distance.
    /// </summary>
    private const float Far = 7000f;
    // Stars sit beyond the sun and the moons, so nothing in the sky is drawn
    // behind them.
    private const float StarsFar = 7400f;
    private const float SunLux = 100000f;
    private const float NoonSky = 13000f;
    private const float LowSky = 6000f;
    private const float NightSky = 5000f;
    private const float MoonLux = 16000f;
    private const float DayExposure = 0f;
    private const float NightExposure = -0.15f;
    private const float SunDegrees = 36f;
    private const float MoonDegrees = 18f;     // what the big moon measures
    private const float SmallMoonDegrees = 7f; // what the small moon measures
    private const float DayMoonGlow = 0.5f;    // a day moon's disc lit to this much of full
    private const float DayMoonCover = 0.1f;   // a day moon's phase mask, lifted to full by night

    /// <summary>The furthest from the eye: the sun and the stars.</summary>
    private const int FarthestOrder = -3;

    /// <summary>Between the sun and the small moon.</summary>
    private const int BigMoonOrder = -2;

    /// <summary>The nearest to the eye, so that, where the two moons cross,
    /// the small one is the one drawn.</summary>
    private const int SmallMoonOrder = -1;
    /// <summary>The tint the hour lends to clouds.</summary>
    public static Color CloudGlow { get; private set; } = Color.white;

    private Light _light;
    // The gradient sky's zenith, horizon and floor colours, and the exposure that
    // goes with it.
    private GradientSky _sky;
    private Exposure _exposure;
    private Transform _sun;
    private Transform _moon;
    private Transform _smallMoon;
    private Transform _stars;
    private Renderer _starRenderer;

    private float _nextSky = float.NegativeInfinity;

    // What the sky was last written at, so a still sky is not written every frame.
    private float _heldSky = -1f;
    private float _heldCover = -1f;
    private const float OvercastExposure = 0.7f; // Extra exposure pull on an overcast screen.

    private void OnDestroy()
    {
        // Do not leave a night-time cast behind when this sky goes away.
        CloudGlow = Color.white;
    }

    /// <summary>
    /// How much light is arriving just now: up to 100000 in the middle of a clear
    /// day, moonlight at night, dimmed by cover. Zero before <c>Start</c> has
    /// found the light.
    /// </summary>
    public float LightNow => _light != null ? _light.intensity : 0f;

    private void Start()
    {
        // No graphics device (a headless server): there is nothing to draw.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            enabled = false;
            return;
        }

        _light = RenderSettings.sun;

        // One profile for the whole sky: the gradient sky, which colours the world
        // from zenith to horizon and to the floor below, and the exposure that goes
        // with it.
        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _sky = profile.Add<GradientSky>();
        _exposure = profile.Add<Exposure>();
        Volume volume = gameObject.AddComponent<Volume>();
        volume.isGlobal = true;
        // Priority 5 lets this profile override global volumes of lower priority.
        volume.priority = 5f;
        volume.sharedProfile = profile;

        _sun = Disc("Sun Disc", _sunMaterial, SunDegrees, FarthestOrder);
        _moon = Disc("Big Moon", _moonMaterial, MoonDegrees, BigMoonOrder);
        _smallMoon = Disc("Small Moon", _smallMoonMaterial, SmallMoonDegrees, SmallMoonOrder);

        GameObject stars = new("Stars");
        stars.transform.SetParent(transform, false);
        // 2,400 stars of four vertices each, so the set is still one mesh to draw.
        stars.AddComponent<MeshFilter>().sharedMesh = StarMesh();
        _starRenderer = stars.AddComponent<MeshRenderer>();
        _starRenderer.sharedMaterial = _starMaterial;
        _starRenderer.shadowCastingMode = ShadowCastingMode.Off;
        _starRenderer.sortingOrder = FarthestOrder;
        _stars = stars.transform;
    }

    private Transform Disc(string name, Material material, float degrees, int order)
    {
        GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
        disc.name = name;
        // Sky discs need no physics shape.
        Destroy(disc.GetComponent<Collider>());
        disc.transform.SetParent(transform, false);
        // Sized so the quad spans the given angle at distance Far. The 36° sun is 2 × 7000 × tan
        // 18° ≈ 4549 m across.
        disc.transform.localScale = Vector3.one * (2f * Far * Mathf.Tan(degrees * 0.5f * Mathf.Deg2Rad));

        MeshRenderer renderer = disc.GetComponent<MeshRenderer>();
        // Each disc gets its own material copy, so the colour and cover set on it leave the asset
        // alone.
        renderer.sharedMaterial = new Material(material);
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.sortingOrder = order;
        return disc.transform;
    }

    /// <summary>A small quad for each star, facing the centre, so a star covers
    /// more than a single pixel.</summary>
    private static Mesh StarMesh()
    {
        // The fixed seed makes the star field the same on every run.
        System.Random random = new(4711);
        const int count = 2400;
        Vector3[] vertices = new Vector3[count * 4];
        Vector2[] uvs = new Vector2[count * 4];
        int[] triangles = new int[count * 6];

        for (int i = 0; i < count; i++)
        {
            // A uniform direction on the sphere.
            float z = (float)random.NextDouble() * 2f - 1f;
            float around = (float)random.NextDouble() * Mathf.PI * 2f;
            float ringing = Mathf.Sqrt(1f - z * z);
            Vector3 direction = new(ringing * Mathf.Cos(around), z, ringing * Mathf.Sin(around));

            // An angular size between 0.07° and 0.2°, most of them small.
            float size = (float)random.NextDouble();
            // The angle is used as a half-width at StarsFar: 0.07° gives about 9 m and 0.2° about
            // 26 m. Squaring the random number skews the sizes towards small stars.
            float half = StarsFar * Mathf.Deg2Rad * Mathf.Lerp(0.07f, 0.2f, size * size);
            Vector3 width = Vector3.Cross(direction, Vector3.up).normalized * half;
            Vector3 height = Vector3.Cross(width, direction).normalized * half;

            int o = i * 4;
            vertices[o] = direction * StarsFar - width - height;
            vertices[o + 1] = direction * StarsFar + width - height;
            vertices[o + 2] = direction * StarsFar + width + height;
            vertices[o + 3] = direction * StarsFar - width + height;
            uvs[o] = new Vector2(0, 0);
            uvs[o + 1] = new Vector2(1, 0);
            uvs[o + 2] = new Vector2(1, 1);
            uvs[o + 3] = new Vector2(0, 1);

            int t = i * 6;
            triangles[t] = o;    triangles[t + 1] = o + 1; triangles[t + 2] = o + 2;
            triangles[t + 3] = o; triangles[t + 4] = o + 2; triangles[t + 5] = o + 3;
        }

        Mesh mesh = new() { name = "Stars", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, uv = uvs, triangles = triangles };
        // Each side of the box is 2.1 × 7400 = 15540 m, a little over the star sphere's diameter.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * (StarsFar * 2.1f));
        return mesh;
    }

    private void LateUpdate()
    {
        // Morning, so the beginning of a session reads as a beginning, and
        // frozen while there is no local player or a screenshot is being taken.
        bool beginning = LocalPlayer.Transform == null
            || ScreenshotMode.Active;

        // The small moon follows real time.
        float fraction = beginning ? Morning : WorldClock.Fraction;
        // Seconds from the system clock since the Unix epoch. The small moon and the turn of the
        // stars follow this, not the world clock.
        double elapsedSeconds = (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

        // Day goes from 0 to 1 as sun.y rises from -0.08 to 0.3, reaching 0.5 at 0.11. Near is 1
        // at the horizon and 0 once the sun is 0.32 above or below it.
        Vector3 sun = SkyPath.Sun(fraction);
        Vector3 moon = SkyPath.Moon(fraction);
        // While frozen, the small moon holds its position for time zero.
        Vector3 small = SkyPath.SmallMoon(beginning ? 0 : elapsedSeconds);

        // Day-ness: 1 in the middle of the day, 0 at night. That
        // determines the colours of the sky.
        float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.08f, 0.3f, sun.y));

        // Near-horizon-ness: 1 at sunrise and sunset, 0 when the sun is high
        // or deep below. That blends in the low sky's colours and glow.
        float near = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(sun.y) / 0.32f);

        float cover = WeatherSky.Now.Cover;
        float clear = 1f - cover;

        // The one light follows the sun while it is up and the moon once it is
        // down; cloud cover dims it and cools its colour.
        if (_light != null)
        {
            // The light switches body at the horizon. Sunlight ramps up over the sun's first 0.18
            // of height. Full moonlight needs the moon 0.18 up and the sun 0.12 down, so twilight
            // stays dim. Full cover leaves 25% of sunlight, so a high sun gives 25000, or 45% of
            // moonlight.
            bool up = sun.y > 0f;
            _light.transform.rotation = Quaternion.LookRotation(-(up ? sun : moon));
            // Which body the light comes from, and how far below the
            // horizon it has gone before it stops doing its job.
            _light.intensity = (up
                ? SunLux * Mathf.SmoothStep(0f, 1f, sun.y / 0.18f)
                : MoonLux * Mathf.SmoothStep(0f, 1f, moon.y / 0.18f) * Mathf.SmoothStep(0f, 1f, -sun.y / 0.12f))
                * Mathf.Lerp(1f, up ? 0.25f : 0.45f, cover);
            // Sunlight runs from 3000 K at the horizon to 5800 K at height 0.5, and moonlight is
            // 9000 K. Full cover pulls either 80% of the way to 7200 K.
            _light.colorTemperature = Mathf.Lerp(up
                ? Mathf.Lerp(3000f, 5800f, Mathf.Clamp01(sun.y / 0.5f))
                : 9000f, 7200f, cover * 0.8f);
            _light.color = up ? Color.white : MoonTint;
        }

        // The sky is written at most once a second, unless the time or the cover
        // has moved noticeably since it was last written.
        if (Time.unscaledTime >= _nextSky || Mathf.Abs(fraction - _heldSky) > 0.01f || Mathf.Abs(cover - _heldCover) > 0.03f)
        {
            // _nextSky starts at minus infinity and the held values at -1, so the first frame
            // always writes. A later change of 0.01 in the fraction or 0.03 in cover forces an
            // early write.
            _nextSky = Time.unscaledTime + 1f;
            _heldSky = fraction;
            _heldCover = cover;

            // The gradient sky: zenith, horizon and floor, each for this hour and
            // greyed by the cover.
            _sky.top.Override(Overcast(Sky(NightTop, LowTop, NoonTop, day, near), cover));
            _sky.middle.Override(Overcast(Sky(NightMiddle, LowMiddle, NoonMiddle, day, near), cover));
            _sky.bottom.Override(Overcast(Sky(NightBottom, LowBottom, NoonBottom, day, near), cover));

            // The sky's brightness is set in lux, for the hour and the cover.
            _sky.skyIntensityMode.Override(SkyIntensityMode.Lux);
            // On a clear noon, with day at 1 and near at 0, this gives 13000 lux. Full cover takes
            // 75% of that, which is 9750.
            _sky.desiredLuxValue.Override(Mathf.Lerp(Mathf.Lerp(NightSky, NoonSky, day), LowSky, near) * Mathf.Lerp(1f, 0.75f, cover));

            // Runs from -0.15 at night to 0 by day, less 0.7 at full cover.
            _exposure.compensation.Override(Mathf.Lerp(NightExposure, DayExposure, day) - OvercastExposure * cover);
            // Clouds are cool grey at night, white by day and warm near the horizon.
            CloudGlow = Color.Lerp(Color.Lerp(new Color(0.3f, 0.36f, 0.52f), Color.white, day),
                new Color(0.95f, 0.72f, 0.62f), near);
        }

        // Without a main camera, the sky is still written, but the discs and stars are left as
        // they were.
        if (Camera.main == null) return;
        Vector3 camera = Camera.main.transform.position;

        // Cloud cover hides the sun, the moons and the stars.
        float glare = clear * clear;
        // Squaring the clear share hides the bodies faster than the cover grows: half cover leaves
        // a quarter. The sun shows from 0.1 below the horizon and is in full once it reaches it.
        Show(_sun, camera, sun, Mathf.Clamp01((sun.y + 0.1f) / 0.1f) * glare,
            Color.Lerp(new Color(1f, 0.95f, 0.86f), new Color(1f, 0.62f, 0.38f), near) * 2.6f);

        float night = 1f - day;
        ShowMoon(_moon, camera, moon, night, new Color(0.9f, 0.93f, 1f) * 1.05f, glare);
        ShowMoon(_smallMoon, camera, small, night, new Color(1f, 0.8f, 0.66f) * 0.95f, glare);

        // The stars stay around the camera and turn once an hour.
        _stars.position = camera;
        // One turn an hour: 3600 s is 360°. Taking the remainder in double before the cast to
        // float keeps the angle small. A raw seconds count is too large for float precision. The
        // set is tilted 20° about z.
        _stars.rotation = Quaternion.Euler(0f, (float)(elapsedSeconds / 3600.0 * 360.0 % 360.0), 20f);
        // Below 0.02, the stars are not drawn at all.
        _starRenderer.enabled = night * glare > 0.02f;
        if (_starRenderer.enabled)
        {
            // The stars brighten as the sun sinks, in full once it is 0.25 below the horizon.
            _starRenderer.material.SetColor("_EmissiveColor",
                new Color(0.9f, 0.95f, 1f) * (Mathf.Clamp01(-sun.y / 0.25f) * 2.5f * glare));
        }
    }

    /// <summary>One colour for the top, middle or bottom of the sky at this time and
    /// height, the day's blend before the horizon one's.</summary>
    private static Color Sky(Color night, Color low, Color noon, float day, float near)
    {
        // The horizon blend comes last, so at sunrise and sunset the low colour wins whatever the
        // day value.
        return Color.Lerp(Color.Lerp(night, noon, day), low, near);
    }

    /// <summary>Blends a colour towards a slightly cool grey as the cover grows.</summary>
    private static Color Overcast(Color colour, float cover)
    {
        float grey = colour.r * 0.3f + colour.g * 0.59f + colour.b * 0.11f;
        // At full cover, the colour goes 85% of the way to grey, never all of it.
        return Color.Lerp(colour, new Color(grey * 0.95f, grey, grey * 1.07f), cover * 0.85f);
    }

    /// <summary>
    /// One moon: fully lit at night, dimmer by day, fading out as it sinks below
    /// the horizon or behind cloud.
    /// </summary>
    private static void ShowMoon(Transform disc, Vector3 eye, Vector3 direction, float night, Color colour, float behind)
    {
        // The moon is visible from 0.25 below the horizon and in full once it is 0.1 below.
        float visible = Mathf.Clamp01((direction.y + 0.25f) / 0.15f) * behind;
        // The phase mask rises from 0.1 by day to 1 at night, scaled by the same visibility.
        Show(disc, eye, direction, Mathf.Lerp(DayMoonGlow, 1f, night) * visible, colour);

        ((MeshRenderer)disc.GetComponent(typeof(MeshRenderer))).sharedMaterial.SetFloat(Cover, Mathf.Lerp(DayMoonCover, 1f, night) * visible);
    }

    private static void Show(Transform disc, Vector3 eye, Vector3 direction, float strength, Color colour)
    {
        // Below 0.001, the renderer is switched off rather than drawn near black, and position and
        // colour are left alone.
        bool visible = strength > 0.001f;
        MeshRenderer renderer = (MeshRenderer)disc.GetComponent(typeof(MeshRenderer));
        renderer.enabled = visible;
        if (!visible)
        {
            return;
        }
        // A quad's front faces its local -z, so pointing +z along the direction, away from the
        // eye, turns that face to the camera.
        disc.SetPositionAndRotation(eye + direction * Far, Quaternion.LookRotation(direction));
        renderer.sharedMaterial.SetColor("_EmissiveColor", colour * strength);
    }
}
