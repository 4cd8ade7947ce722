// Stand-in for the Unity engine's Material and Shader: a material holds its shader, keywords, render queue,
// pass switches and property values; a shader holds its name and the properties it declares, which are the
// ones the materials using it have been given.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly List<string> names = new();
        readonly List<(string name, ShaderPropertyType type)> properties = new();

        Shader(string name) { this.name = name; }

        /// <summary>The loaded shader of that name; one is made for a name not loaded yet.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A name that no loaded shader has gives a new, empty shader of that name in this
            // stub, unlike Unity, where Shader.Find returns null for a shader it can't find; a
            // null or empty name gives null here too.
            return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader(name);
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) { ids[name] = id = names.Count; names.Add(name); }
            return id;
        }

        internal static string NameOf(int id) => id >= 0 && id < names.Count ? names[id] : "";

        public bool isSupported { get; internal set; } = true;
        /// <summary>The queue a material of this shader draws in unless it sets its own: opaque geometry.</summary>
        public int renderQueue { get; internal set; } = 2000;

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int index) => properties[index].name;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].name);
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        public int FindPropertyIndex(string propertyName) => properties.FindIndex(p => p.name == propertyName);

        internal bool Declares(string property) => properties.Any(p => p.name == property);
        internal void Declare(string property, ShaderPropertyType type) { if (!Declares(property)) properties.Add((property, type)); }
    }

    public partial class Material : Object
    {
        Shader shaderRef;
        Dictionary<string, object> values = new();
        List<string> keywords = new();
        Dictionary<string, bool> passes = new();
        int queue = -1;

        public bool enableInstancing;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader)
        {
            shaderRef = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shaderRef = source.shaderRef;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
            CopyPropertiesFromMaterial(source);
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.values = new Dictionary<string, object>(values);
            copy.keywords = new List<string>(keywords);
            copy.passes = new Dictionary<string, bool>(passes);
            return copy;
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            values = new Dictionary<string, object>(mat.values);
            keywords = new List<string>(mat.keywords);
            passes = new Dictionary<string, bool>(mat.passes);
            queue = mat.queue;
            foreach (var v in values) Declare(v.Key, v.Value);
        }

        /// <summary>Swapping the shader keeps the values; the new shader learns the properties they name.</summary>
        public Shader shader
        {
            get => shaderRef;
            set { shaderRef = value; foreach (var v in values) Declare(v.Key, v.Value); }
        }

        /// <summary>The material's own queue, or its shader's when it has none (-1).</summary>
        public int renderQueue { get => queue >= 0 ? queue : shaderRef?.renderQueue ?? 2000; set => queue = value; }
        public int rawRenderQueue => queue;

        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = (value ?? new string[0]).Distinct().ToList(); }
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public bool GetShaderPassEnabled(string passName) => !passes.TryGetValue(passName.ToUpperInvariant(), out var on) || on;
        public void SetShaderPassEnabled(string passName, bool enabled) => passes[passName.ToUpperInvariant()] = enabled;

        public bool HasProperty(string name) => shaderRef != null && shaderRef.Declares(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        void Declare(string property, object value) => shaderRef?.Declare(property,
            value is Texture or null ? ShaderPropertyType.Texture : value is Color ? ShaderPropertyType.Color : value is Vector4 ? ShaderPropertyType.Vector : value is int ? ShaderPropertyType.Int : ShaderPropertyType.Float);

        void Set(string property, object value, bool declare = true)
        {
            values[property] = value;
            // Every property set on a material is added to its shader's declared list, so
            // HasProperty then answers true for it in this stub; in Unity, HasProperty reports
            // only the properties the shader itself declares, whatever values a material has been
            // given.
            if (declare) Declare(property, value);
        }

        T Get<T>(string property, T missing) => values.TryGetValue(property, out var v) && v is T t ? t : missing;

        public void SetFloat(string name, float value) => Set(name, value);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? v is int i ? i : v is float f ? f : 0f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => Set(name, value);
        public int GetInteger(string name) => (int)GetFloat(name);

        public void SetColor(string name, Color value) => Set(name, value);
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? v is Color c ? c : v is Vector4 q ? new Color(q.x, q.y, q.z, q.w) : default : default;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void SetVector(string name, Vector4 value) => Set(name, value);
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) ? v is Vector4 q ? q : v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : default : default;
        public Vector4 GetVector(int nameID) => GetVector(Shader.NameOf(nameID));

        public void SetTexture(string name, Texture value) => Set(name, value);
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null) is Texture t && t != null ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public bool HasTexture(string name) => HasProperty(name) && shaderRef.GetPropertyType(shaderRef.FindPropertyIndex(name)) == ShaderPropertyType.Texture;

        /// <summary>The texture on "_MainTex", or on "_BaseColorMap" for a shader without it.</summary>
        public Texture mainTexture { get => GetTexture(MainName); set => SetTexture(MainName, value); }
        string MainName => HasProperty("_MainTex") || !HasProperty("_BaseColorMap") ? "_MainTex" : "_BaseColorMap";

        public void SetTextureScale(string name, Vector2 value) { var st = ST(name); Set(name + "_ST", new Vector4(value.x, value.y, st.z, st.w), false); }
        public void SetTextureOffset(string name, Vector2 value) { var st = ST(name); Set(name + "_ST", new Vector4(st.x, st.y, value.x, value.y), false); }
        public Vector2 GetTextureScale(string name) { var st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }
        Vector4 ST(string name) => Get(name + "_ST", new Vector4(1, 1, 0, 0));

        public string[] GetTexturePropertyNames() =>
            shaderRef == null ? new string[0] : Enumerable.Range(0, shaderRef.GetPropertyCount()).Where(i => shaderRef.GetPropertyType(i) == ShaderPropertyType.Texture).Select(shaderRef.GetPropertyName).ToArray();
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
}
