// Stand-in for the game's AISearchRoutine: whether a search is running and how wide it looks.
public class AISearchRoutine
{
    public bool inProgress;
    public float searchWidth = 200f;
}
