// Stand-in for the Unity engine's Object: a live-object registry with Unity's destroyed-equals-null
// rule, Destroy at the end of the frame, and Instantiate cloning a whole hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public partial class Object
    {
        static int nextId;
        internal static readonly Dictionary<int, Object> Live = new();
        static readonly List<(Object obj, float at)> pendingDestroy = new();

        int id;
        internal bool destroyed;
        /// <summary>An asset loaded from a bundle: outside the scene, so not found and not updated.</summary>
        internal bool asset;
        string objectName = "";

        public HideFlags hideFlags;

        public Object() => Register();

        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        public int GetInstanceID() => id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            // A destroyed object equals null, as in the engine.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            pendingDestroy.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        /// <summary>
        /// allowDestroyingAssets is ignored, so an object loaded from a bundle is destroyed either
        /// way. Unity refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        /// <summary>Destroys what is due; the frame loop calls it at the end of each frame.</summary>
        internal static void DestroyDue()
        {
            for (int i = 0; i < pendingDestroy.Count; i++)
            {
                var (obj, at) = pendingDestroy[i];
                if (at > Time.time) continue;
                pendingDestroy.RemoveAt(i--);
                if (Alive(obj)) obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(id);
        }

        /// <summary>Forgets every object; the host's part or a test starts a new world with it.</summary>
        internal static void ForgetAll()
        {
            foreach (var o in Live.Values.ToList()) o.destroyed = true;
            Live.Clear();
            pendingDestroy.Clear();
        }

        /// <summary>
        /// Does nothing here. Unity moves the object into a separate scene that is kept when other
        /// scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)Find(typeof(T), false).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Find(type, false).FirstOrDefault();

        internal static IEnumerable<Object> Find(Type type, bool includeInactive) =>
            Live.Values.Where(o => type.IsInstanceOfType(o) && !o.destroyed && (o as GameObject ?? (o as Component)?.gameObject)?.asset != true
                && (includeInactive || o is not Component c || c.gameObject.activeInHierarchy)
                && (includeInactive || o is not GameObject g || g.activeInHierarchy)).ToList();

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copy = Instantiate(original);
            var t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t?.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            var t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position, rotation);
            }
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component comp) return GameObject.CloneHierarchy(comp.gameObject).GetComponent(comp.GetType());
            if (original is GameObject go) return GameObject.CloneHierarchy(go);
            var copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A copy of an asset such as a mesh or material; arrays are copied so the two don't share data.</summary>
        internal virtual Object CloneAsset()
        {
            // All fields are copied here, private ones included, and arrays and lists get fresh
            // copies. For a ScriptableObject, Unity copies only its serialized fields.
            var copy = (Object)MemberwiseClone();
            copy.Register();
            CopyArrays(copy, GetType(), typeof(Object));
            return copy;
        }

        internal void Register()
        {
            id = ++nextId;
            destroyed = false;
            Live[id] = this;
        }

        internal static void CopyArrays(object copy, Type type, Type stop)
        {
            for (var t = type; t != null && t != stop; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v is IList list && v.GetType().IsGenericType && !f.IsInitOnly)
                    {
                        var l = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var x in list) l.Add(x);
                        f.SetValue(copy, l);
                    }
                }
        }
    }
}
