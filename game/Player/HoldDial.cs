/*
 * Draws a ring at the centre of the screen that fills clockwise from the top as a held action
 * progresses, with a label under it. Update must run each frame with the hold state so alpha and
 * scale ease on unscaled time. Draw then calls Paint, which refills the shared 128-pixel texture
 * only when progress has moved, and draws the dial during repaint events. All state is static, so
 * every caller shares one dial.
 */
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The hold-to-act progress dial drawn at the centre of the screen.
    ///
    /// The ring texture is only repainted when the progress has moved far
    /// enough to show; the dial fades and zooms in while the action is held
    /// and away once it is released.
    /// </summary>
    public static class HoldDial
    {
        const int Size = 128;

        const float Outer = 0.42f;
        const float Inner = 0.31f;
        const float Appear = 12f;
        const float Away = 1.35f;

        static Texture2D _texture;
        static Color32[] _pixels;
        static float _alpha;
        static float _progress;
        static string _label;
        static float _scale = Away;
        static float _shown = -1f;

        /// <summary>
        /// Eases the dial in while holding and out otherwise, keeping the latest
        /// progress and label while held.
        /// </summary>
        public static void Update(bool holding, float progress, string label)
        {
            float dt = Time.unscaledDeltaTime;
            // Exponential easing keeps the speed independent of frame rate: at 60 fps, dt is about
            // 0.0167 and blend is about 0.18, so alpha closes about 18% of the remaining gap each
            // frame.
            float blend = 1f - Mathf.Exp(-Appear * dt);
            _alpha = Mathf.Lerp(_alpha, holding ? 1f : 0f, blend);
            _scale = Mathf.Lerp(_scale, holding ? 1f : Away, blend);
            if (holding)
            {
                _progress = Mathf.Clamp01(progress);
                _label = label;
                return;
            }
            // Once the dial has faded out, the scale snaps to Away, so the next hold always zooms
            // in from the full 1.35.
            if (_alpha < 0.01f) { _scale = Away; }
        }

        public static void Draw()
        {
            // The guard skips layout and input passes, so the texture is refilled and drawn at
            // most once per GUI repaint.
            if (_alpha < 0.01f || Event.current.type != EventType.Repaint) return;

            Paint(_progress);

            // The dial is scaled to a 1080-pixel-high screen, but never below 0.75: at 720 high,
            // 0.667 is raised to 0.75, so the dial is 78 px across.
            float ui = Mathf.Max(0.75f, Screen.height / 1080f);
            float size = 104f * ui * _scale;
            Vector2 centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _alpha);
            GUI.DrawTexture(new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size), _texture);

            // The label sits under the dial, with a soft drop shadow.
            if (!string.IsNullOrEmpty(_label))
            {
                GUIStyle style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontSize = Mathf.RoundToInt(16f * ui),
                    fontStyle = FontStyle.Bold
                };
                // The label's place ignores _scale, so the label stays fixed while the dial zooms.
                Rect rect = new Rect(centre.x - 160f, centre.y + 104f * ui * 0.5f + 8f * ui, 320f, 30f * ui);
                style.normal.textColor = new Color(0.1f, 0.08f, 0.06f, 0.75f * _alpha);
                GUI.Label(new Rect(rect.x + 1.5f * ui, rect.y + 1.5f * ui, rect.width, rect.height), _label, style);
                style.normal.textColor = new Color(0.98f, 0.93f, 0.82f, _alpha);
                GUI.Label(rect, _label, style);
            }
            GUI.color = previous;
        }

        static void Paint(float progress)
        {
            if (_texture == null)
            {
                _texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                _pixels = new Color32[Size * Size];
            }

            // _shown starts at -1, so the first call always paints; after that, changes under
            // 0.004 are skipped.
            if (Mathf.Abs(progress - _shown) < 0.004f) return;
            _shown = progress;

            Color warm = new Color(0.98f, 0.92f, 0.78f);
            Color bright = new Color(1f, 1f, 0.95f);
            Color dark = new Color(0.12f, 0.1f, 0.08f);
            float texel = 1f / Size;
            float mid = (Outer + Inner) * 0.5f;
            float half = (Outer - Inner) * 0.5f;
            float fill = progress * Mathf.PI * 2f;

            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float u = (x + 0.5f) / Size - 0.5f, v = (y + 0.5f) / Size - 0.5f;
                float radius = Mathf.Sqrt(u * u + v * v);
                // Gives the ring's coverage across the band at radius 0.31 to 0.42, smoothed over
                // one texel: it is 0.5 at each edge and 0 half a texel outside.
                float ring = Mathf.Clamp01((half - Mathf.Abs(radius - mid)) / texel + 0.5f);
                float glow = Mathf.Clamp01(1f - (Mathf.Abs(radius - mid) - half) / (3f * texel)) * 0.35f;

                // Angle clockwise from straight up.
                float angle = Mathf.Atan2(u, v);
                if (angle < 0f) angle += Mathf.PI * 2f;

                // Angles are scaled to arc length at the mid radius in texels, which smooths the
                // leading edge; progress 0.25 lights angles up to half pi, the right-hand quarter.
                float lit = Mathf.Clamp01((fill - angle) * mid / texel + 0.5f);
                // The bright head is only drawn between 0.01 and 0.999, so it is absent at the
                // start and once the ring is full.
                float head = Mathf.Clamp01(1f - Mathf.Abs(fill - angle) * mid / (6f * texel))
                    * ((progress > 0.01f && progress < 0.999f) ? 1f : 0f);

                Color color = Color.Lerp(dark, Color.Lerp(warm, bright, head), lit);
                float a = Mathf.Max(ring * Mathf.Lerp(0.35f, 1f, lit), glow * (1f - ring));
                // Outside the band the glow is coloured dark, which makes a soft dark halo.
                if (ring <= 0f) color = dark;

                _pixels[x + y * Size] = new Color(color.r, color.g, color.b, a);
            }

            _texture.SetPixels32(_pixels);
            _texture.Apply(false);
        }
    }
}
