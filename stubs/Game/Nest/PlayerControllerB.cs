// Stand-in for the game's player controller, the members the nest uses: the camera it sees
// through and the item it holds.
using UnityEngine;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB
    {
        public Camera gameplayCamera;
        public GrabbableObject currentlyHeldObjectServer;
    }
}
