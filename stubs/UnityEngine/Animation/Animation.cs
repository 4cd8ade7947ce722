// Stand-in for the Unity engine's Animator, RuntimeAnimatorController and AnimationClip: an animator keeps its
// parameters (a trigger reads true until reset); a clip holds keyframed curves on transforms below the object it
// animates and SampleAnimation puts them in the pose of the given moment.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new();

        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion;

        public void SetTrigger(string name) => parameters[name] = true;
        public void ResetTrigger(string name) => parameters[name] = false;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is true;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => parameters[name] = value;
        public int GetInteger(string name) => parameters.TryGetValue(name, out var v) && v is int i ? i : 0;
    }

    /// <summary>The clips an animator plays; the game stand-in sets them.</summary>
    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed partial class AnimationClip : Object
    {
        List<(string path, Type type, string property, AnimationCurve curve)> curves = new();

        public float frameRate = 60f;
        public bool legacy;
        public bool empty => curves.Count == 0;

        /// <summary>From the first key to the last over all its curves.</summary>
        public float length
        {
            get
            {
                var times = curves.SelectMany(c => c.curve.keys).Select(k => k.time).ToList();
                return times.Count == 0 ? 0f : times.Max() - Math.Min(0f, times.Min());
            }
        }

        /// <summary>A curve on a Transform property ("localPosition.x", "localRotation.w", "localScale.z", also in the m_LocalPosition form) of the object at the path.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, type, propertyName, curve));
        }

        public void ClearCurves() => curves.Clear();

        /// <summary>Puts the transforms below <paramref name="go"/> in the pose the curves give at <paramref name="time"/>.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            foreach (var target in curves.Where(c => typeof(Transform).IsAssignableFrom(c.type)).GroupBy(c => c.path))
            {
                var t = target.Key.Length == 0 ? go.transform : go.transform.Find(target.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale;
                Quaternion r = t.localRotation;
                Vector3 euler = t.localEulerAngles;
                bool rotated = false, turned = false;
                foreach (var (_, _, property, curve) in target)
                {
                    var parts = property.Replace("m_", "").Split('.');
                    if (parts.Length != 2) continue;
                    float v = curve.Evaluate(time);
                    switch (parts[0].ToLowerInvariant())
                    {
                        case "localposition": p = With(p, parts[1], v); break;
                        case "localscale": s = With(s, parts[1], v); break;
                        case "localrotation":
                            rotated = true;
                            if (parts[1] == "x") r.x = v; else if (parts[1] == "y") r.y = v; else if (parts[1] == "z") r.z = v; else r.w = v;
                            break;
                        case "localeulerangles": case "localeuleranglesraw": turned = true; euler = With(euler, parts[1], v); break;
                    }
                }
                t.localPosition = p;
                t.localScale = s;
                if (turned) t.localRotation = Quaternion.Euler(euler);
                else if (rotated) t.localRotation = Normalized(r);
            }
        }

        static Quaternion Normalized(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        static Vector3 With(Vector3 v, string axis, float value)
        {
            if (axis == "x") v.x = value; else if (axis == "y") v.y = value; else if (axis == "z") v.z = value;
            return v;
        }
    }
}
