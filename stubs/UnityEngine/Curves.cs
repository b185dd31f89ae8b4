// Stand-in for Unity's AnimationCurve and Gradient, written from the scripts' calls (not Unity's code).
using System;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        // Flat tangents.
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }
    }

    public class AnimationCurve
    {
        readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        public int length => keys.Length;

        // Clamped to the end keys, cubic Hermite between keys from their tangents; 0 without keys.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > keys[i].time) continue;
                Keyframe a = keys[i - 1], b = keys[i];
                float d = b.time - a.time, s = (time - a.time) / d, s2 = s * s, s3 = s2 * s;
                return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * d * a.outTangent
                    + (3f * s2 - 2f * s3) * b.value + (s3 - s2) * d * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    // White and opaque until keys are set.
    public class Gradient
    {
        GradientColorKey[] colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // This stub keeps the caller's arrays, so changing them later changes the gradient.
            // Unity copies the keys when SetKeys is called.
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time) => new Color(
            Sample(colorKeys, k => k.time, k => k.color.r, time),
            Sample(colorKeys, k => k.time, k => k.color.g, time),
            Sample(colorKeys, k => k.time, k => k.color.b, time),
            Sample(alphaKeys, k => k.time, k => k.alpha, time));

        static float Sample<T>(T[] keys, Func<T, float> at, Func<T, float> of, float time)
        {
            if (keys.Length == 0) return 1f;
            if (time <= at(keys[0])) return of(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= at(keys[i])) return Mathf.Lerp(of(keys[i - 1]), of(keys[i]), (time - at(keys[i - 1])) / (at(keys[i]) - at(keys[i - 1])));
            }
            return of(keys[keys.Length - 1]);
        }
    }
}
