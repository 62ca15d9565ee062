// Stand-in for Unity's engine (UnityEngine): ColorUtility, reading "#RRGGBB[AA]" html colours.
using System.Globalization;

namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrEmpty(html)) return false;
            string hex = html.TrimStart('#');
            // Unlike Unity, #RGB, #RGBA and colour names fail here.
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
