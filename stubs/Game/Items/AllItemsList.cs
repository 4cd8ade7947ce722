// Stand-in for the game's AllItemsList: every item definition in the game.
using System.Collections.Generic;
using UnityEngine;

public partial class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}
