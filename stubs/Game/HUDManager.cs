// Stand-in for the game's HUDManager: the tips and chat lines it is asked to show are kept, in
// order, so the host's part can print them and a test can read them.
using System.Collections.Generic;
using Unity.Netcode;

public partial class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public readonly List<string> shownTips = new();
    public readonly List<string> chatLines = new();

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        shownTips.Add(headerText + ": " + bodyText);

    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => chatLines.Add(chatMessage);
}
