namespace BestiaryRedux.Enemies.HoarderBug;

// An item a Hoarding Bug can use.
public interface IUsableItem
{
    bool IsBeingUsed { get; set; }
    /// <summary>
    /// Takes the used state and whether the button went down or up.
    /// </summary>
    void Activate(bool used, bool buttonDown);
}
