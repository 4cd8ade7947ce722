// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: the messages (Awake,
// OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are called by reflection as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? ""; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }

        internal void Attach(GameObject go) => owner = go;

        public bool CompareTag(string t) => owner.CompareTag(t);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);

        internal virtual Component CloneComponent()
        {
            // Every field is copied here, private and non-serialized ones included. Unity copies
            // only serialized fields, so in Unity a non-serialized field of the copy starts from
            // its initializer instead of matching the original.
            var copy = (Component)MemberwiseClone();
            copy.Register();
            CopyArrays(copy, GetType(), typeof(Component));
            copy.ResetClone();
            return copy;
        }

        internal virtual void ResetClone() { }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform takes its whole GameObject with it here. Unity refuses to
            // destroy a Transform component, logs an error and leaves the object in place.
            if (this is Transform) { owner.DestroyNow(); return; }
            DestroyComponent(owner != null && owner.activeInHierarchy);
        }

        internal virtual void DestroyComponent(bool wasActive)
        {
            if (this is not Transform) owner?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public partial class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject == null || !gameObject.activeInHierarchy || !awoken) return;
                SendMessageIf(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;

        internal void AwakeOnce()
        {
            if (awoken) return;
            awoken = true;
            SendMessageIf("Awake");
        }

        internal override void ResetClone() { awoken = false; }

        internal override void DestroyComponent(bool wasActive)
        {
            if (wasActive && isEnabled && awoken) SendMessageIf("OnDisable");
            if (awoken) SendMessageIf("OnDestroy");
            base.DestroyComponent(wasActive);
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(Behaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        /// <summary>Calls a message the behaviour declares; an exception is logged as the engine does and goes no further.</summary>
        internal void SendMessageIf(string message)
        {
            var m = Message(GetType(), message);
            if (m == null) return;
            try
            {
                var r = m.Invoke(this, null);
                if (r is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<Coroutine> routines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in routines.Where(c => c.Runs(routine)).ToList()) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in routines.ToList()) c.Stop(); }

        internal override void ResetClone() { base.ResetClone(); started = false; routines = new(); }

        internal override void DestroyComponent(bool wasActive)
        {
            StopAllCoroutines();
            base.DestroyComponent(wasActive);
        }
    }
}
