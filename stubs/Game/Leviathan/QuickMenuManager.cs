// Stand-in for the game's QuickMenuManager: whether the pause menu is open.
using UnityEngine;

public partial class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
