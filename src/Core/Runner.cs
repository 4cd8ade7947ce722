/*
 * A hidden MonoBehaviour that lives across scene loads and runs deferred actions. EndOfFrame
 * queues one action per key, which LateUpdate runs, and After waits on a coroutine. Before Create,
 * EndOfFrame runs the action at once and After drops it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Core;

internal class Runner : MonoBehaviour
{
    private static Runner instance;
    // one entry per key, run once at the end of the frame
    private static readonly Dictionary<string, Action> pending = new();

    internal static void Create()
    {
        var go = new GameObject("BestiaryRedux");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<Runner>();
    }

    internal static void EndOfFrame(string key, Action action)
    {
        if (instance == null) { Invoke(key, action); return; }
        // A second call with the same key before LateUpdate replaces the earlier action.
        pending[key] = action;
    }

    internal static void After(float seconds, Action action)
    {
        if (instance == null) return;
        instance.StartCoroutine(Delayed(seconds, action));
    }

    private static IEnumerator Delayed(float seconds, Action action)
    {
        yield return new WaitForSeconds(seconds);
        Invoke("Delayed action", action);
    }

    private readonly List<KeyValuePair<string, Action>> now = new();

    private void LateUpdate()
    {
        if (pending.Count == 0) return;
        now.Clear();
        // Copied and cleared before running, so actions queued while these run wait for the next
        // frame.
        now.AddRange(pending);
        pending.Clear();
        foreach (var step in now) Invoke(step.Key, step.Value);
    }

    private static void Invoke(string key, Action action)
    {
        // An exception is logged under the action's key and does not stop the remaining actions.
        try { action(); }
        catch (Exception e) { Log.Error(key + ": " + e); }
    }
}
