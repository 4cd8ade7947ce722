/*
 * Quicksand pieces handled through opaque handles: an availability check with a reason, creation
 * from a piece, restyling, shrinking and removal.
 */
namespace BestiaryRedux.Enemies.Leviathan;

internal interface ILeviathanQuicksand
{
    bool Available(out string why);
    object Make(in QuicksandPiece piece);
    void Look(object handle, float size, float fade);
    void Shrink(object handle, float size);
    void Remove(object handle);
}
