/*
 * Shows a rising mist of pale motes around the player while PlayerVitals reports respawn
 * protection left. Awake builds a looping particle system as a child object, skipping it in batch
 * mode or when no material is assigned. Every frame, Update turns the remaining protection time
 * into an emission rate. Particles already in the air live out their lifetime, so the mist thins
 * away rather than vanishing at once.
 */
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The blue mist that shows you are protected by the Reviver: small pale
    /// motes rising around a living spirit for as long as Respawn guard has left — and fading away in
    /// seconds once it is gone.
    /// </summary>
    [RequireComponent(typeof(PlayerVitals))]
    public sealed class PlayerShimmer : MonoBehaviour
    {
        /// <summary>
        /// Template for the motes; if it is null no particle system is built and Showing stays
        /// false.
        /// </summary>
        [SerializeField] private Material _material;

        private const float Rate = 28f;
        /// <summary>
        /// Below this much protection the rate falls, down to a quarter of Rate just before zero.
        /// </summary>
        private const float FadeLast = 5f;       // the mist thins out over the last 5 s
        private const float Glow = 3f;           // HDR multiplier on the mote colour

        private PlayerVitals _vitals;
        private ParticleSystem _motes;
        /// <summary>
        /// Per-instance copy of _material, created in Make and destroyed in OnDestroy.
        /// </summary>
        private Material _own;
        public bool Showing { get; private set; }

        private void Awake()
        {
            _vitals = GetComponent<PlayerVitals>();
            // Without motes, Update still runs but returns right after setting Showing to false.
            if (Application.isBatchMode || _material == null) return;
            _motes = Make();
        }

        private ParticleSystem Make()
        {
            GameObject go = new GameObject("Shimmer");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.95f, 0f);   // around the spirit
            go.layer = gameObject.layer;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Some main-module settings, such as duration, can only be changed while the system is
            // stopped, so it is stopped and cleared before configuring.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            main.maxParticles = 80;
            // Local space keeps the motes moving with the player.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startColor = new Color(0.8f, 0.9f, 1f, 0.55f);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;   // all around the body
            shape.radius = 0.45f;
            shape.scale = new Vector3(1f, 2f, 1f);            // a column the player walks through
            shape.radiusThickness = 0.15f;

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
            vel.y = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            // Alpha rises from 0 to full by a quarter of each mote's life, then fades back to 0.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(new Color(0.75f, 0.85f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.25f),
                        new GradientAlphaKey(0f, 1f) });
            col.color = fade;

            ParticleSystem.EmissionModule emission = ps.emission;
            // Emission starts at zero; Update sets the real rate every frame.
            emission.rateOverTime = 0f;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // Setting _Glow on a copy leaves the shared asset unchanged.
            _own = new Material(_material);
            _own.SetFloat("_Glow", Glow);
            r.sharedMaterial = _own;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            ps.Play();
            return ps;
        }

        private void OnDestroy()
        {
            if (_own != null) Destroy(_own);
        }

        private void Update()
        {
            // A dead player counts as having no protection left.
            float left = _vitals != null && !_vitals.IsDead ? _vitals.ProtectionLeft : 0f;
            Showing = left > 0f && _motes != null;
            if (_motes == null) return;

            ParticleSystem.EmissionModule emission = _motes.emission;
            // Example: with 2 s left the rate is 28 × (0.25 + 0.75 × 2/5) = 15.4; with 5 s or more
            // the clamp keeps it at 28.
            emission.rateOverTime = left > 0f
                ? Rate * Mathf.Clamp01(0.25f + 0.75f * left / FadeLast)
                : 0f;
        }
    }
}
