// Stand-in for the Unity engine's Sprite: an image such as an item's icon, passed along; nothing
// here draws it.
namespace UnityEngine
{
    public partial class Sprite : Object { }
}
