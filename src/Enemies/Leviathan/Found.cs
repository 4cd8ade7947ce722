namespace BestiaryRedux.Enemies.Leviathan;

/// <summary>What a search run as steps found: filled inside the iterator, read once it has run; null when nothing
/// was found.</summary>
internal sealed class Found<T>
{
    public T Value;
}
