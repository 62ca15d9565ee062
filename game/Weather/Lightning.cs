using UnityEngine;

namespace Prinodex.Weather
{
    /// <summary>
    /// A bolt of lightning: a jagged line of light from high up to the struck ship, with
    /// thunder for company.
    /// </summary>
    public sealed class Lightning : MonoBehaviour
    {
        public static Material Material;
        private const float Height = 700f, Life = 0.35f;
        private const int Points = 16;
        private LineRenderer _line;
        private float _born;

        public static void Show(Vector3 at)
        {
            // Headless runs get neither the thunder nor the bolt.
            if (Application.isBatchMode) return;
            Prinodex.Core.Sound.Play("thunder", at, 1f, Random.Range(0.92f, 1.08f));
            if (Material == null) return; // primitive-free builds: no bolt, but still the crack
            var node = new GameObject("Lightning");
            var line = node.AddComponent<LineRenderer>();
            line.sharedMaterial = Material;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.positionCount = Points;
            line.widthCurve = AnimationCurve.Linear(0f, 3f, 1f, 0.7f);
            Vector3 jag = Vector3.zero;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // The jag accumulates from the top down, and each step's nudge shrinks with height
                // lost: up to 40 m at the top, nothing at the strike point.
                jag += new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * (40f * (1f - t));
                // With 16 points, t steps by 1/15, so the bolt drops from 700 m above the strike
                // in equal steps.
                line.SetPosition(i, at + Vector3.up * (Height * (1f - t)) + jag * (1f - t));
            }
            line.SetPosition(Points - 1, at);
            var flash = node.AddComponent<Lightning>();
            flash._line = line;
            // Update uses the birth time both for the flicker windows and for self-destruction
            // after Life (0.35 s).
            flash._born = Time.time;
        }

        private void Update()
        {
            float age = Time.time - _born;
            if (age > Life) { Destroy(gameObject); return; }
            // Two crackles and out, like the real thing.
            _line.enabled = age < 0.08f || (age > 0.13f && age < 0.22f) || age > 0.28f;
        }
    }
}
