// Stand-in for the Unity engine's AnimationCurve (value math only): written from the plug-in's calls, not from Unity's source.
#nullable enable
using System;

namespace UnityEngine
{
    /// <summary>A curve through keys, read between them by straight lines and held flat past the ends.</summary>
    public class AnimationCurve
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = Sorted(keys);
        }

        /// <summary>A copy of the keys, in time order; setting them replaces all keys.</summary>
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = Sorted(value);
        }

        static Keyframe[] Sorted(Keyframe[]? keys)
        {
            var copy = keys == null ? Array.Empty<Keyframe>() : (Keyframe[])keys.Clone();
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        /// <summary>The curve's value at the time: 0 with no keys, else linear between the nearest keys.</summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            for (int i = 1; i < m_Keys.Length; i++)
            {
                Keyframe a = m_Keys[i - 1], b = m_Keys[i];
                if (time <= b.time)
                {
                    float span = b.time - a.time;
                    return span > 0f ? a.value + (b.value - a.value) * ((time - a.time) / span) : b.value;
                }
            }
            return m_Keys[m_Keys.Length - 1].value;
        }
    }
}
