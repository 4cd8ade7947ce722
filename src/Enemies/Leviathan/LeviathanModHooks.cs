#nullable enable
using System.Linq;
using BestiaryRedux.Net;
using Unity.Netcode;
using UnityEngine;

namespace BestiaryRedux.Enemies.Leviathan
{
    // The brain's hearing and messaging, over Bestiary Redux's port.
    internal sealed class LeviathanModHooks : ILeviathanHooks
    {
        internal const string RoarMessage = "Leviathan.Roar";
        internal const string WarningMessage = "Leviathan.Warning";

        private readonly LeviathanModule module;
        internal LeviathanModHooks(LeviathanModule module) => this.module = module;

        public bool IsMessageHost => NetChannel.IsHost;

        public void SendRoar(ulong id, int clip, Vector3 at)
        {
            // The sender skips itself.
            var others = NetworkModule.ModdedClients.Where(c => c != NetChannel.LocalClientId).ToList();
            NetChannel.SendTo(RoarMessage, others, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(clip);
                w.WriteValueSafe(at);
            }, false);
        }

        public void SendWarning(ulong id, int cue, float seconds, Vector3 at)
        {
            // The sender skips itself.
            var others = NetworkModule.ModdedClients.Where(c => c != NetChannel.LocalClientId).ToList();
            NetChannel.SendTo(WarningMessage, others, (ref FastBufferWriter w) =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(cue);
                w.WriteValueSafe(seconds);
                w.WriteValueSafe(at);
            }, false);
        }

        // Received on every client (main thread - NetChannel.Handler), from the host only -
        // the sender never receives its own warning, so the cue cannot double on the host.
        internal static void OnWarningMessage(ulong sender, FastBufferReader reader)
        {
            // Accepted only from the host, so another client can't drive warnings; the host drops
            // it too.
            if (NetChannel.IsHost || sender != NetChannel.HostClientId) return;
            // Read in the order SendWarning writes: id, cue, seconds, position.
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out int cue);
            reader.ReadValueSafe(out float seconds);
            reader.ReadValueSafe(out Vector3 at);
            LeviathanWarnings.FromHost(id, cue, seconds, at);
        }

        // Received on every client (main thread - NetChannel.Handler), from the host only -
        // a client's own copy never comes back to it.
        internal static void OnRoarMessage(ulong sender, FastBufferReader reader)
        {
            // Accepted only from the host; the host itself ignores it.
            if (NetChannel.IsHost || sender != NetChannel.HostClientId) return;
            // Read in the order SendRoar writes: id, clip, position.
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out int clip);
            reader.ReadValueSafe(out Vector3 at);
            LeviathanRoar.FromHost(id, clip, at);
        }

        // A spawned worm by its network id.
        private static SandWormAI? WormById(ulong id)
        {
            var spawned = NetworkManager.Singleton?.SpawnManager?.SpawnedObjects;
            // A destroyed object still in the table compares equal to null under Unity, so it
            // yields no worm.
            var obj = spawned != null && spawned.TryGetValue(id, out var o) ? o : null;
            return obj != null ? obj.GetComponent<SandWormAI>() : null;
        }

        public ILeviathanWormParts? WormParts(ulong id)
        {
            var worm = WormById(id);
            return worm != null ? new LeviathanAdapters.ModWormParts(worm) : null;
        }

        public Vector3? WormPosition(ulong id)
        {
            var worm = WormById(id);
            return worm != null ? worm.transform.position : (Vector3?)null;
        }
    }
}
