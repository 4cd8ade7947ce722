/*
 * Networking for the Leviathan code: sending byte messages to a client or the host, checking
 * ownership and reporting pause state.
 */
namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanNet
{
    bool Others { get; }
    double Time { get; }
    void Send(byte[] message, ulong? to);
    void SendToHost(byte[] message);
    IWormHost FollowerHost(ulong wormId);
    bool Owns(ulong sender, int slot);
    string Paused { get; }
}
