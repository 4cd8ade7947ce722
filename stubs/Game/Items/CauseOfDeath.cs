// Stand-in for the game's CauseOfDeath: how a player died.
public enum CauseOfDeath { Unknown, Bludgeoning, Blast, Gunshots, Crushing, Stabbing }
