using System.Linq;
using BestiaryRedux.Core;
using UnityEngine;

namespace BestiaryRedux.Enemies.HoarderBug.Nest;

/// <summary>The dust and clods thrown over the floor when the nest breaks. <see cref="NestBreakFx"/> is the burst itself; this
/// builds its materials (lit dust from the bundle's texture, and clods in the nest's clay colours, NestLook.Clay and
/// NestLook.DarkClay) and plays it over the nest.</summary>
internal static class NestBreak
{
    private static NestBreakFx.Materials materials;
    private static bool tried;

    /// <summary>Plays the break burst over the bounds of the shape made for the nest's stage, or over a default box when there
    /// is none.</summary>
    internal static void Play(BugNest nest)
    {
        NestBreakFx.Materials used = Materials();
        if (used == null)
        {
            return;
        }

        // The stage is clamped to 1..5 so a stage of 0 or past the last one still finds a shape;
        // with no shape made, a 1.2 m box whose centre sits 0.6 m up is used.
        Bounds bounds = nest.Made((NestStage)Mathf.Clamp(nest.Growth.Stage, 1, 5)) is { } shape ? shape.Above : new Bounds(Vector3.up * .6f, Vector3.one * 1.2f);
        NestBreakFx.Play(nest.Pivot, nest.Rotation, bounds, used, nest.Seed, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
        Log.Debug($"Nest: break burst ({(used.Dust != null ? "dust and " : "")}clods) over {bounds.size.x:0.0} × {bounds.size.y:0.0} × {bounds.size.z:0.0} m");
    }

    private static NestBreakFx.Materials Materials()
    {
        // Once a build has been tried, missing dust is accepted and the cached set is reused;
        // clods are needed every time.
        if (materials != null && materials.Clod != null && (materials.Dust != null || tried))
        {
            return materials;
        }

        // Set before the build so a set with no dust isn't rebuilt on every break.
        tried = true;
        Material template = Enemies.Leviathan.LeviathanDirt.LitTemplate();
        if (template == null)
        {
            Log.Warning("Nest: no opaque vanilla HDRP/Lit material is loaded; the break has no dust or clods");
            // Without a lit template there are no clods either, so nothing plays, and the next
            // break tries again.
            return null;
        }

        Material clod = Enemies.Leviathan.LeviathanDirt.Clod(template, "nest clay");
        Material darkClod = Enemies.Leviathan.LeviathanDirt.Clod(template, "nest dark clay");
        clod.SetColor("_BaseColor", NestLook.Clay);
        darkClod.SetColor("_BaseColor", NestLook.DarkClay);
        Material dustMat = null;
        Texture2D dust = Bundle.Asset<Texture2D>("Leviathan_DustSoft");
        // Dust is optional: if the texture or lit dust material is missing, the burst shows only
        // clods.
        string dustOut = dust != null ? Enemies.Leviathan.LeviathanDirt.LitDust(dust, out dustMat) : "Leviathan_DustSoft isn't in the bundle";
        if (dustMat != null)
        {
            dustMat.name = "BestiaryRedux Nest dust (lit)";
        }

        Log.Debug($"Nest: break clods on copies of \"{template.name}\"; dust {(dustMat != null ? $"on: {dustOut}" : $"off ({dustOut}): only the clods")}");
        materials = new NestBreakFx.Materials
        {
            Dust = dustMat,
            Clod = clod,
            DarkClod = darkClod,
        };
        return materials;
    }
}

/// <summary>Tosses an item let out of the nest along <see cref="NestBreakFx.Arc"/> from where it was to its landing spot,
/// spinning as it goes, with the arc's height kept under any ceiling above.</summary>
internal sealed class NestToss : MonoBehaviour
{
    private GrabbableObject item;
    private Vector3 from, to, spin;
    private float apex, seconds, t;

    internal static void Throw(GrabbableObject item, Vector3 from, Vector3 to, int seed)
    {
        // The component is reused, so throwing the same item again restarts its toss instead of
        // stacking a second one.
        NestToss toss = item.gameObject.GetComponent<NestToss>();
        if (toss == null)
        {
            toss = item.gameObject.AddComponent<NestToss>();
        }

        // The seed sets the height and spin, so the same seed gives the same arc on every client.
        System.Random rng = new(seed);
        toss.item = item;
        toss.from = from;
        toss.to = to;
        // The ceiling is found within 3 m and kept 0.3 m below the roof; with no roof it counts as
        // 3 m.
        float ceiling = Physics.Raycast(from, Vector3.up, out RaycastHit roof, 3, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
            ? roof.distance - .3f : 3;
        // The apex is 0.6 to 1.1 m, trimmed so the top of the arc stays under the ceiling after
        // any climb to the landing; e.g. ceiling 1.2 m and a 0.4 m climb give at most 0.8 m.
        toss.apex = Mathf.Clamp(.6f + .5f * (float)rng.NextDouble(), .05f, Mathf.Max(.05f, ceiling - Mathf.Max(0, to.y - from.y)));
        // The time is the rise plus the fall under gravity, at least 0.35 s; an apex of 0.8 m with
        // no drop gives about 0.40 + 0.40 = 0.81 s.
        toss.seconds = Mathf.Max(.35f, Mathf.Sqrt(2 * toss.apex / 9.81f) + Mathf.Sqrt(2 * (toss.apex + Mathf.Max(0, from.y - to.y)) / 9.81f));
        toss.spin = new((float)rng.NextDouble() * 400 - 200, (float)rng.NextDouble() * 400 - 200, (float)rng.NextDouble() * 400 - 200);
        toss.t = 0;
        toss.enabled = true;
    }

    /// <summary>Where an item thrown from <paramref name="from"/> toward <paramref name="spot"/> comes to rest: the line is cut
    /// short where it hits the level, then a ray down from that point finds the floor, raised by
    /// <paramref name="verticalOffset"/>.</summary>
    internal static Vector3 Landing(Vector3 from, Vector3 spot, float verticalOffset)
    {
        int levelMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        Vector3 end = spot + Vector3.up * .3f;
        if (Physics.Linecast(from, end, out RaycastHit blocked, levelMask, QueryTriggerInteraction.Ignore))
        {
            // A blocked path stops 0.35 m short of the hit, back toward the start, so the item
            // doesn't land inside a wall.
            end = blocked.point - (end - from).normalized * .35f;
        }

        // With no floor within reach of the ray, the asked-for spot is used as it is.
        Vector3 land = Physics.Raycast(end + Vector3.up * .2f, Vector3.down, out RaycastHit floor, 6, 1 << 8 | 1 << 11 | 1 << 28, QueryTriggerInteraction.Ignore) ? floor.point : spot;
        return land + Vector3.up * verticalOffset;
    }

    private void LateUpdate()
    {
        // Once something picks the item up, the toss stops so it doesn't fight the holder.
        if (item == null || item.isHeld || item.isHeldByEnemy || item.parentObject != null)
        {
            enabled = false;
            return;
        }

        t += Time.deltaTime;
        float u = Mathf.Clamp01(t / seconds);
        transform.position = NestBreakFx.Arc(from, to, apex, u);
        transform.Rotate(spin * Time.deltaTime, Space.World);
        if (u < 1)
        {
            return;
        }

        // Clearing these lets the game's own falling logic settle the item from where the arc
        // ended.
        item.hasHitGround = false;
        item.reachedFloorTarget = false;
        enabled = false;
    }
}
