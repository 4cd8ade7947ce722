// Stand-in for the game's player controller, what the Earth Leviathan's code uses of it: where the
// player is, the input and menu flags, the visor, and the outside force that pushes them.
using UnityEngine;

namespace GameNetcodeStuff
{
    public partial class PlayerControllerB
    {
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public CharacterController thisController;
        public Transform localVisor;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool disableInteract;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public bool inVehicleAnimation;
        public bool inSpecialInteractAnimation;
        public QuickMenuManager quickMenuManager;
        public Vector3 externalForceAutoFade;

        public void CancelSpecialTriggerAnimations() => inSpecialInteractAnimation = false;
    }
}
