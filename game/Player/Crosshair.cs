using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The small mark between the eyes: a dot with four strokes, with a ring when ready and tinted
    /// on a hit. All of it outlined in dark, so it reads against a bright sky and against a dark hull.
    /// </summary>
    public static class Crosshair
    {
        /// <summary>
        /// The order here indexes the textures built in Draw: Open, Ready, Hit. A new look needs a
        /// texture at the same position.
        /// </summary>
        public enum Look { Open, Ready, Hit }

        const int Size = 64;
        static Texture2D[] _textures;

        public static void Draw(Look look)
        {
            if (_textures == null)
                _textures = new[]
                {
                    Make(false, Color.white),
                    Make(true, Color.white),
                    Make(false, new Color(1f, 0.35f, 0.3f)),
                };

            // Scales with screen height against 1080, never below 0.75. At 720 px high it is 48 px
            // (clamped), at 2160 it is 128 px.
            float size = Size * Mathf.Max(0.75f, Screen.height / 1080f);
            GUI.DrawTexture(new Rect((Screen.width - size) * 0.5f, (Screen.height - size) * 0.5f, size, size),
                            _textures[(int)look]);
        }

        static Texture2D Make(bool ring, Color strokes)
        {
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                hideFlags  = HideFlags.DontSave,
            };

            // Radius 31.5 puts the centre between the two middle pixels, so the mark is symmetric
            // on the 64 px grid.
            const float radius = (Size - 1) / 2f;
            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                var p = new Vector2(x - radius, y - radius);

                // Four diagonal strokes, running from 7.5 to 17 px out from the centre.
                float stroke = float.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    // Unit diagonals (1,1), (-1,1), (-1,-1), (1,-1).
                    var axis = new Vector2(i == 0 || i == 3 ? 1 : -1, i < 2 ? 1 : -1).normalized;
                    // Clamping the projection turns the distance into a distance from a segment,
                    // not from an endless line.
                    float along = Mathf.Clamp(Vector2.Dot(p, axis), 7.5f, 17f);
                    stroke = Mathf.Min(stroke, Vector2.Distance(p, axis * along));
                }

                float dist = p.magnitude;
                // Full cover within 0.6 px of a shape, fading to none at 1.6 px, which gives a
                // soft edge.
                float strokeCover  = Mathf.Clamp01(1.6f - stroke);
                float centreDot = Mathf.Clamp01(2.4f - dist);
                float rim  = ring ? Mathf.Clamp01(1.3f - Mathf.Abs(dist - 5.2f)) : 0f;

                // The strongest shape drawn wins; then the dark outline stands off behind it.
                float strokeA = Mathf.Max(strokeCover, Mathf.Max(centreDot, rim));
                float core    = Mathf.Max(strokeCover, strokeA);
                // The dark halo reaches about 1.3 px past each shape and is kept at 45% strength
                // below.
                float halo    = Mathf.Max(Mathf.Clamp01(2.9f - stroke), Mathf.Clamp01(3.6999998f - dist));
                if (ring) halo = Mathf.Max(halo, Mathf.Clamp01(2.6f - Mathf.Abs(dist - 5.2f)));
                halo *= 0.45f;

                // Only the strokes take the tint. The dot and the ring always stay white.
                var   colour = strokeCover >= Mathf.Max(centreDot, rim) ? strokes : Color.white;
                // Shape over halo: colour divided by alpha leaves the halo part black. With core 0
                // and halo 0.45, the pixel is black at alpha 0.41.
                float alpha  = core + halo * (1f - core);
                var   mix    = alpha > 0f ? colour * core / alpha : Color.black;
                pixels[x + y * Size] = new Color(mix.r, mix.g, mix.b, alpha * 0.92f);
            }

            t.SetPixels(pixels);
            t.Apply();
            return t;
        }
    }
}
