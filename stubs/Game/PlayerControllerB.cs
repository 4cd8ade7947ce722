// Stand-in for the game's player controller: the fields the plug-in reads, set by the game's
// plain bodies or by the host's part.
using Unity.Netcode;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public string playerUsername = "Player";
    }
}
