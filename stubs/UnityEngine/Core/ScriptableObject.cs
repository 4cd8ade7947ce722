// Stand-in for the Unity engine's ScriptableObject: a data asset that lives outside the scene.
namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
