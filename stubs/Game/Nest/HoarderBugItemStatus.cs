// Stand-in for the game's HoarderBugItemStatus: how a Hoarding Bug holds to an item it knows.
public enum HoarderBugItemStatus { Owned, Stolen, Returned }
