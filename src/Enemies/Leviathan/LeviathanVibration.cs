using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>
/// The rumble under your feet, and why the head moves even standing still.
/// </summary>
internal sealed class LeviathanVibration : MonoBehaviour
{
    /// <summary>Where the nearest body is in the round, and why the tremor was or was not there.</summary>
    internal static string Why { get; private set; } = "";
    internal static float Distance { get; private set; } = float.MaxValue;

    private const float SampleStep = 4f;
    private const float EaseUp = 6f;
    private const float EaseDown = 2.5f;

    private const float UpDown = 0.01f, Sideways = 0.0025f, Nod = 0.08f, Turn = 0.03f;
    private const float Frequency = 28f;
    internal const float CapOffset = 0.02f;
    internal const float CapDegrees = 0.15f;
    private const float LogEvery = 3f;

    /// <summary>
    /// What the tremor came to, handed to the sound and the screen. The same rule for both:
    /// whoever feels the rumble hears and sees a small fraction of it.
    /// </summary>
    internal static float Strength { get; private set; }

    private System.Action<Exception> report;

    /// <summary>Hands it whatever the round should know about an error here.</summary>
    internal void Init(Action<Exception> onError)
    {
        report = onError;
    }
    private float strength;
    private float nextLog;
    private Camera moved;
    private Vector3 savedPosition;
    private Quaternion savedRotation;
    private Transform visor;
    private Vector3 visorPosition;
    private Quaternion visorRotation;

    private void OnEnable()
    {
        RenderPipelineManager.beginContextRendering += Begin;
        RenderPipelineManager.endContextRendering += End;
    }

    private void OnDisable()
    {
        RenderPipelineManager.beginContextRendering -= Begin;
        RenderPipelineManager.endContextRendering -= End;
        Restore();
        Strength = 0f;
    }

    private void Update()
    {
        try
        {
            var target = Target(out var why, out var distance);
            // Rises at 6 per second and falls at 2.5, so from full strength 1 it takes 0.4 s to
            // fade out after 1/6 s to come on.
            strength = Mathf.MoveTowards(strength, target, (target > strength ? EaseUp : EaseDown) * Time.deltaTime);
            Strength = strength;
            Why = why;
            Distance = distance;
            if (LeviathanRuntime.Debugging && strength > 0.001f && Time.time >= nextLog)
            {
                nextLog = Time.time + LogEvery;
                LeviathanRuntime.Debug($"Leviathan vibration: strength {strength:0.00} (target {target:0.00}), the body's skin {distance:0.0} m away");
            }
        }
        catch (Exception e)
        {
            // Zeroing both keeps a failing frame from leaving the last strength feeding sound,
            // screen and the camera shake.
            Strength = strength = 0f;
            report(e);
        }
    }

    /// <summary>How hard it should be shaking now, given how close the nearest body is.</summary>
    internal static float Target(out string why, out float distance)
    {
        distance = float.MaxValue;
        if (!LeviathanTuning.VibrationOn.Enabled)
        {
            why = "off";
            return 0f;
        }
        if (LeviathanBrain.All.Count == 0)
        {
            why = "no worm of ours";
            return 0f;
        }
        var player = LeviathanRuntime.World.LocalPlayer;
        if (player == null || !player.Controlled || player.Dead)
        {
            why = "no living local player";
            return 0f;
        }
        if (player.InsideFactory || player.InShipRoom || player.InElevator)
        {
            why = "not outside (facility, ship's room or elevator)";
            return 0f;
        }
        if (!player.Grounded)
        {
            why = "not on the ground";
            return 0f;
        }

        var range = LeviathanTuning.VibrationMax.Current;
        // Full strength starts at least half a metre inside the range, so the smoothstep span
        // below is never zero or negative.
        var full = Mathf.Min(LeviathanTuning.VibrationFull.Current, range - 0.5f);
        // Measured from about chest height, 0.9 m above the player's position.
        distance = Nearest(player.Position + Vector3.up * 0.9f, range, groundOnly: true, out _);
        if (distance >= range)
        {
            why = "the body is farther";
            return 0f;
        }

        why = "";
        // Example: range 30, full 10, distance 20 gives (20-10)/20 = 0.5, smoothstep 0.5, so t is
        // 0.5.
        var t = distance <= full ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (distance - full) / (range - full));
        return t * LeviathanTuning.VibrationStrength.Current;
    }

    /// <summary>How close the body's skin gets to the point, and the nearest place on it.</summary>
    internal static float Nearest(Vector3 from, float within, bool groundOnly, out Vector3 at)
    {
        var best = float.MaxValue;
        at = from;
        foreach (var worm in LeviathanBrain.All)
        {
            // Skips a worm whose whole body, stretched straight from the head, could not come
            // within reach.
            if (Vector3.Distance(from, worm.At(worm.Head).Position) > worm.Body.Length + worm.Radius + within)
            {
                continue;
            }
            // Samples every 4 m from the head back along the body; the tail's last stretch under 4
            // m is never sampled on its own.
            for (var rel = 0f; rel <= worm.Body.Length; rel += SampleStep)
            {
                var s = worm.Head - rel;
                if (groundOnly && worm.Rise(s, out _) > worm.Radius)
                {
                    continue; // above the ground, not in it
                }
                var here = worm.At(s).Position;
                // Distance to the skin, not the spine, floored at zero when the point is inside
                // the body.
                var d = Mathf.Max(0f, Vector3.Distance(from, here) - worm.Radius);
                if (d < best)
                {
                    best = d; at = here;
                }
            }
        }
        // Stays float.MaxValue when no sample qualifies, which the caller reads as out of range.
        return best;
    }

    internal void Begin(ScriptableRenderContext context, List<Camera> cameras)
    {
        // One shake per render context: a camera already moved is left until End restores it.
        if (strength <= 0.001f || moved != null)
        {
            return;
        }
        var player = LeviathanRuntime.World.LocalPlayer;
        var self = player != null ? player.Camera : null;
        if (self == null || !cameras.Contains(self))
        {
            return; // the monitor's, or the player's is rendering elsewhere
        }

        var transform = self.transform;
        moved = self;
        // Local values are saved so Restore puts the camera back exactly, whatever its parent did
        // this frame.
        savedPosition = transform.localPosition;
        savedRotation = transform.localRotation;
        var position = transform.position;
        var rotation = transform.rotation;

        // Frame-rate independent: time, not frame count. The amounts are small in degrees
        // and metres, and clamped, so a long frame never throws the view off.
        var time = Time.time * Frequency;
        var angle = new Vector3(Noise(time, 0) * Nod, Noise(time, 1) * Turn, 0f) * strength;
        var lift = new Vector3(Noise(time, 3) * Sideways, Noise(time, 4) * UpDown, 0f) * strength;
        transform.localRotation = savedRotation
            * Quaternion.Euler(Vector3.ClampMagnitude(angle, CapDegrees));
        transform.localPosition = savedPosition + Vector3.ClampMagnitude(lift, CapOffset);

        // Keeps a visor attached to the head from swinging while the rest of the view does not.
        visor = player.Visor;
        if (visor != null)
        {
            visorPosition = visor.position;
            visorRotation = visor.rotation;
            // The rotation the shake added, in world space, used to carry the visor along with the
            // view.
            var delta = transform.rotation * Quaternion.Inverse(rotation);
            // VibrationVisor 1 leaves the visor still; 0 makes it follow the shaking head fully.
            var keep = 1f - Mathf.Clamp01(LeviathanTuning.VibrationVisor.Current);
            visor.SetPositionAndRotation(
                Vector3.Lerp(visorPosition, transform.position + delta * (visorPosition - position), keep),
                Quaternion.Slerp(visorRotation, delta * visorRotation, keep));
        }
    }

    internal void End(ScriptableRenderContext context, List<Camera> cameras)
    {
        Restore();
    }

    private void Restore()
    {
        // Called from both End and OnDisable, so it must be a no-op when nothing was moved.
        if (moved != null)
        {
            moved.transform.localPosition = savedPosition;
            moved.transform.localRotation = savedRotation;
        }
        if (visor != null)
        {
            visor.SetPositionAndRotation(visorPosition, visorRotation);
        }
        moved = null;
        visor = null;
    }

    /// <summary>Smooth and unpredictable, without allocating.</summary>
    private static float Noise(float time, int axis)
    {
        // Each axis reads its own row of the noise, 7.3 apart, so the axes do not move in step;
        // output is mapped to roughly -1 to 1.
        return Mathf.PerlinNoise(time, 3.7f + axis * 7.3f) * 2f - 1f;
    }
}
