// Stand-in for the Unity engine's Keyframe (value math only): written from the plug-in's calls, not from Unity's source.

namespace UnityEngine
{
    /// <summary>One key of an AnimationCurve: the value at a time.</summary>
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }
}
