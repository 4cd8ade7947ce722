// Stand-in for the Unity engine's GameObject: a real component list and transform hierarchy,
// with Awake/OnEnable on AddComponent and active state running through the parents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }
        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (var t in types) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Every object reports the same valid, loaded scene here, bundle prefabs included. In
        /// Unity a prefab asset's scene is not valid.
        /// </summary>
        public Scene scene => default;

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var before = AllBelow().Where(g => g.activeInHierarchy).ToList();
            active = value;
            if (value)
                foreach (var g in AllBelow().Where(g => g.activeInHierarchy)) g.Activated();
            else
                foreach (var g in before) g.Deactivated();
        }

        internal IEnumerable<GameObject> AllBelow() => transform.SelfAndBelow().Select(t => t.gameObject);

        internal void Activated()
        {
            foreach (var c in components.ToList())
                if (c is Behaviour b) { b.AwakeOnce(); if (b.enabled) b.SendMessageIf("OnEnable"); }
        }

        internal void Deactivated()
        {
            foreach (var c in components.ToList())
                if (c is Behaviour b && b.enabled && b.awoken) b.SendMessageIf("OnDisable");
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy)
            {
                b.AwakeOnce();
                if (b.enabled && !b.destroyed) b.SendMessageIf("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && !c.destroyed).ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => InChildren(type, includeInactive).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> result) => GetComponentsInChildren(false, result);

        IEnumerable<Component> InChildren(Type type, bool includeInactive) =>
            transform.SelfAndBelow(includeInactive).SelectMany(t => t.gameObject.components).Where(c => type.IsInstanceOfType(c) && !c.destroyed);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    if (t.gameObject.GetComponent(typeof(T)) is Component c) return (T)(object)c;
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        /// <summary>
        /// Bundle assets stay registered and active here, so Find can return a loaded prefab.
        /// Unity's Find only searches objects in loaded scenes.
        /// </summary>
        public static GameObject Find(string name) =>
            Live.Values.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (var c in components.ToList()) c.DestroyComponent(wasActive);
            transform.SetParent(null, true);
            base.DestroyNow();
        }

        /// <summary>Copies a GameObject with its children and components; references inside the copied hierarchy are pointed at the copies.</summary>
        internal static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneBare(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && pair.Value is Component to && !(to is Transform)) Remap(to, from.GetType(), map);
            copy.transform.SetParent(null, false);
            copy.transform.localPosition = original.transform.position;
            copy.transform.localRotation = original.transform.rotation;
            foreach (var g in copy.AllBelow().Where(g => g.activeInHierarchy)) g.Activated();
            return copy;
        }

        static GameObject CloneBare(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer, tag = original.tag, active = original.active, hideFlags = original.hideFlags };
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.CopyLocal(original.transform);
            foreach (var c in original.components.Skip(1))
            {
                var clone = c.CloneComponent();
                clone.Attach(go);
                go.components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in original.transform.Children)
            {
                var cc = CloneBare(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
            }
            return go;
        }

        static void Remap(Component c, Type type, Dictionary<Object, Object> map)
        {
            for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    // Only fields holding one Object or an Object array are pointed at the copies.
                    // A List of Objects still points into the original hierarchy, whereas Unity
                    // also remaps serialized references held in lists.
                    if (v is Object o && map.TryGetValue(o, out var to)) f.SetValue(c, to);
                    else if (v is Object[] arr && arr.Any(x => x != null && map.ContainsKey(x)))
                    {
                        var a = (Object[])arr.Clone();
                        for (int i = 0; i < a.Length; i++) if (a[i] != null && map.TryGetValue(a[i], out var m)) a[i] = m;
                        f.SetValue(c, a);
                    }
                }
        }
    }
}
