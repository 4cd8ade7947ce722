using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>A nest bug that walks into a mouth of the nest and is hidden while it is inside, and that
/// walks back out again when it comes out.</summary>
internal sealed class NestHiddenBug : MonoBehaviour
{
    /// <summary>
    /// Tracks every live instance so HiddenCount needs no scene search.
    /// </summary>
    private static readonly List<NestHiddenBug> all = [];

    internal HoarderBugAI Bug;
    internal bool Hidden;

    private NestBugParts parts;
    private Coroutine moving;

    internal static bool IsHidden(HoarderBugAI bug)
    {
        return bug.TryGetComponent(out NestHiddenBug hidden) && hidden.Hidden;
    }

    private void Awake()
    {
        all.Add(this);
    }

    private void OnDestroy()
    {
        all.Remove(this);
    }

    internal static int HiddenCount()
    {
        int n = 0;
        foreach (NestHiddenBug h in all)
        {
            // A destroyed entry reads as null in Unity and is not counted.
            if (h != null && h.Hidden)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>Walks the bug to its mouth and puts it away.</summary>
    internal static void Hide(HoarderBugAI bug, Vector3 mouth, bool animate)
    {
        NestHiddenBug hidden = bug.GetComponent<NestHiddenBug>();
        if (hidden == null)
        {
            hidden = bug.gameObject.AddComponent<NestHiddenBug>();
        }
        hidden.Bug = bug;
        // Any walk in progress is stopped so two walks never move the bug at once.
        if (hidden.moving != null)
        {
            hidden.StopCoroutine(hidden.moving);
        }
        // The AI and agent are switched off first so they do not move the bug during the walk in.
        bug.enabled = false;
        if (bug.agent != null)
        {
            bug.agent.enabled = false;
        }
        // It goes in head first, facing its mouth.
        Vector3 toward = mouth - bug.transform.position;
        toward.y = 0f;
        if (toward.sqrMagnitude > 1e-4f)
        {
            bug.transform.rotation = Quaternion.LookRotation(toward);
        }
        if (animate)
        {
            hidden.moving = hidden.StartCoroutine(hidden.Move(bug.transform.position, mouth, 0.7f, hidden.Vanish));
        }
        else
        {
            bug.transform.position = mouth;
            hidden.Vanish();
        }
    }

    /// <summary>Shows the bug again, walks it from the mouth to its spot, and lets it go on (searching
    /// for scrap again if asked to).</summary>
    internal static void Show(HoarderBugAI bug, Vector3 mouth, Vector3 spot, float yaw, bool animate, bool search)
    {
        NestHiddenBug hidden = bug.GetComponent<NestHiddenBug>();
        if (hidden == null)
        {
            hidden = bug.gameObject.AddComponent<NestHiddenBug>();
        }
        hidden.Bug = bug;
        if (hidden.moving != null)
        {
            hidden.StopCoroutine(hidden.moving);
        }
        // Visible first, so the walk out is seen.
        hidden.Appear();
        bug.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (animate)
        {
            bug.transform.position = mouth;
            hidden.moving = hidden.StartCoroutine(hidden.Move(mouth, spot, 0.5f, () => hidden.Resume(spot, search)));
        }
        else
        {
            hidden.Resume(spot, search);
        }
    }

    /// <summary>Sends the bug out searching for scrap again; only its owner does this.</summary>
    internal static void Search(HoarderBugAI bug)
    {
        if (!bug.IsOwner)
        {
            return;
        }
        // These flags are cleared before switching state so the bug does not head straight back to
        // the nest.
        bug.waitingAtNest = false;
        bug.inReturnToNestMode = false;
        bug.targetItem = null;
        // State 0: searching for scrap.
        bug.SwitchToBehaviourState(0);
    }

    /// <summary>Every hidden bug comes out where it is, so none is left standing invisible.</summary>
    internal static void ReleaseAll()
    {
        foreach (NestHiddenBug hidden in Object.FindObjectsOfType<NestHiddenBug>())
        {
            if (hidden != null && hidden.Hidden)
            {
                hidden.ShowNow(hidden.transform.position);
            }
        }
    }

    private void Update()
    {
        // A bug that dies while hidden is shown again where it is.
        if (Hidden && Bug != null && Bug.isEnemyDead)
        {
            ShowNow(transform.position);
        }
    }

    /// <summary>Ends whatever walk this bug is in and stands it up, visible, where it is.</summary>
    internal void ShowNow(Vector3 at)
    {
        if (moving != null)
        {
            StopCoroutine(moving);
        }
        Appear();
        Resume(at, search: false);
    }

    private IEnumerator Move(Vector3 from, Vector3 to, float seconds, System.Action done)
    {
        float t = 0f;
        while (t < seconds)
        {
            transform.position = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, t / seconds));
            // The position is set before the first frame passes, so a walk always starts exactly
            // at from.
            yield return null;
            t += Time.deltaTime;
        }
        // The last step snaps to the end, since the loop stops short of t equal to seconds.
        transform.position = to;
        moving = null;
        // moving is cleared before the callback, so a callback that starts a new walk keeps its
        // own handle.
        done();
    }

    private void Vanish()
    {
        // Repeated calls do nothing, so parts hidden once are not saved again as already hidden.
        if (Hidden)
        {
            return;
        }
        Hidden = true;
        parts = NestBugParts.Hide(gameObject);
    }

    private void Appear()
    {
        if (!Hidden)
        {
            return;
        }
        Hidden = false;
        parts?.Restore();
        parts = null;
    }

    private void Resume(Vector3 spot, bool search)
    {
        if (Bug == null)
        {
            return;
        }
        // The bug and its agent are put at the spot, not walked there.
        transform.position = spot;
        // serverPosition is set too so the game's position sync does not pull the bug back.
        Bug.serverPosition = spot;
        if (Bug.agent != null)
        {
            Bug.agent.enabled = true;
            // Only the owner warps the agent; other clients follow the synced position.
            if (Bug.IsOwner)
            {
                Bug.agent.Warp(spot);
            }
        }
        Bug.enabled = true;
        if (search)
        {
            Search(Bug);
        }
    }
}
