// Stand-in for Unity's engine (UnityEngine): Gradient (colour and alpha keys, linear Evaluate) and AnimationCurve/Keyframe (Hermite Evaluate, Linear); used for particle and line settings.
using System;

namespace UnityEngine
{
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode = GradientMode.Blend;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = colorKeys.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && colorKeys[i].time < time) i++;
                if (i == 0) c = colorKeys[0].color;
                else if (i == n) c = colorKeys[n - 1].color;
                else if (mode == GradientMode.Fixed) c = colorKeys[i].color;
                else
                {
                    GradientColorKey a = colorKeys[i - 1], b = colorKeys[i];
                    c = Color.Lerp(a.color, b.color, Mathf.InverseLerp(a.time, b.time, time));
                }
            }
            int m = alphaKeys.Length;
            if (m > 0)
            {
                int i = 0;
                while (i < m && alphaKeys[i].time < time) i++;
                if (i == 0) c.a = alphaKeys[0].alpha;
                else if (i == m) c.a = alphaKeys[m - 1].alpha;
                else if (mode == GradientMode.Fixed) c.a = alphaKeys[i].alpha;
                else
                {
                    GradientAlphaKey a = alphaKeys[i - 1], b = alphaKeys[i];
                    c.a = Mathf.Lerp(a.alpha, b.alpha, Mathf.InverseLerp(a.time, b.time, time));
                }
            }
            return c;
        }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public AnimationCurve() : this(new Keyframe[0]) { }

        public int length => keys.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public float Evaluate(float time)
        {
            int n = keys.Length;
            if (n == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[n - 1].time) return keys[n - 1].value;
            int i = 1;
            while (keys[i].time < time) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            float dt = b.time - a.time;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }
}
