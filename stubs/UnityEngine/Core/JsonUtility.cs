// Stand-in for the Unity engine's JsonUtility: an object's public fields read from JSON text; fields
// the text leaves out keep the values the object is made with.
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
