// Stand-in for Unity's engine (UnityEngine): Rect and RectInt, axis-aligned rectangles (GUI layout, build areas) with Unity's Contains rule.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public partial struct Rect : IEquatable<Rect>
    {
        // Serialized as x, y, width, height, as Unity writes a Rect.
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public Vector2 center { get => new Vector2(x + width / 2f, y + height / 2f); set { x = value.x - width / 2f; y = value.y - height / 2f; } }

        public float xMin { get => Math.Min(x, x + width); set { float oldxmax = xMax; x = value; width = oldxmax - x; } }
        public float yMin { get => Math.Min(y, y + height); set { float oldymax = yMax; y = value; height = oldymax - y; } }
        public float xMax { get => Math.Max(x, x + width); set { width = value - x; } }
        public float yMax { get => Math.Max(y, y + height); set { height = value - y; } }

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public static bool operator ==(Rect lhs, Rect rhs) => lhs.x == rhs.x && lhs.y == rhs.y && lhs.width == rhs.width && lhs.height == rhs.height;
        public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);

        /// <summary>
        /// Going through ==, a NaN field makes a Rect unequal to itself, whereas Unity's Equals
        /// compares with float.Equals, where NaN matches.
        /// </summary>
        public bool Equals(Rect other) => this == other;
        public override bool Equals(object other) => other is Rect r && Equals(r);
        /// <summary>
        /// HashCode.Combine is seeded per process, so hashes vary between runs, unlike Unity's
        /// fixed XOR of the field hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString()
        {
            var f = CultureInfo.InvariantCulture.NumberFormat;
            return "(x:" + x.ToString("F2", f) + ", y:" + y.ToString("F2", f) + ", width:" + width.ToString("F2", f) + ", height:" + height.ToString("F2", f) + ")";
        }
    }

    [Serializable]
    public partial struct RectInt : IEquatable<RectInt>
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int xMin, int yMin, int width, int height) { x = xMin; y = yMin; this.width = width; this.height = height; }

        public int xMin => Math.Min(x, x + width);
        public int yMin => Math.Min(y, y + height);
        public int xMax => Math.Max(x, x + width);
        public int yMax => Math.Max(y, y + height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public bool Equals(RectInt other) => x == other.x && y == other.y && width == other.width && height == other.height;
        public override bool Equals(object other) => other is RectInt r && Equals(r);
        /// <summary>
        /// Unity's hash here is likewise a fixed XOR of the field hashes and stays the same across
        /// runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
