// Stand-in for the Unity engine's player loop: the host's part or a test steps frames with
// StandIn.Step; Start runs before a behaviour's first Update, then Update, coroutines, LateUpdate,
// and the objects destroyed in the frame go at its end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class StandIn
    {
        /// <summary>Plays one frame of dt seconds.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in Running()) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.SendMessageIf("Start"); }
            foreach (var b in Running()) if (b.isActiveAndEnabled && !b.destroyed) b.SendMessageIf("Update");
            foreach (var b in Running()) foreach (var c in b.routines.ToList()) if (!c.AtEndOfFrame) c.Resume();
            foreach (var b in Running()) if (b.isActiveAndEnabled && !b.destroyed) b.SendMessageIf("LateUpdate");
            UnityEngine.Rendering.RenderPipelineManager.RenderFrame();
            foreach (var b in Running()) foreach (var c in b.routines.ToList()) if (c.AtEndOfFrame) c.Resume();
            Object.DestroyDue();
        }

        /// <summary>Plays frames of dt seconds until the given time has passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        /// <summary>A new, empty world at time 0.</summary>
        public static void Reset()
        {
            Object.ForgetAll();
            Time.time = 0;
            Time.deltaTime = 0;
            Time.frameCount = 0;
        }

        static List<MonoBehaviour> Running() =>
            Object.Live.Values.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.gameObject != null && !b.gameObject.asset && b.gameObject.activeInHierarchy)
                .OrderBy(b => b.GetInstanceID()).ToList();
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        readonly IEnumerator first;
        object waiting;
        float until;
        internal bool Done { get; private set; }
        internal bool AtEndOfFrame => waiting is WaitForEndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            first = routine;
            stack.Push(routine);
        }

        internal bool Runs(IEnumerator routine) => first == routine;

        internal void Stop()
        {
            Done = true;
            owner.routines.Remove(this);
        }

        internal void Resume()
        {
            if (Done) return;
            if (waiting is WaitForSeconds && Time.time < until) return;
            if (waiting is Coroutine c && !c.Done) return;
            Advance();
        }

        internal void Advance()
        {
            while (!Done)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                waiting = stack.Peek().Current;
                if (waiting is IEnumerator nested) { stack.Push(nested); continue; }
                if (waiting is WaitForSeconds w) until = Time.time + w.seconds;
                return;
            }
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;

        internal static void Logged(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Logged(message?.ToString(), Environment.StackTrace, LogType.Log);
        public static void LogWarning(object message) => Application.Logged(message?.ToString(), Environment.StackTrace, LogType.Warning);
        public static void LogError(object message) => Application.Logged(message?.ToString(), Environment.StackTrace, LogType.Error);
        public static void LogException(Exception e) => Application.Logged(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.Values.Where(o => o is T && !o.destroyed).Cast<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "SampleSceneRelay";
    }

    public static class SceneManager
    {
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}
