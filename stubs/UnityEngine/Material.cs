// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock (named shaders; properties by name and id; keywords).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> IdNames = new List<string>();
        static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        // The properties each shader declares, in order, as (colours, textures, floats): the shaders src/ finds by
        // name or clones from the game's materials, with the properties src/ and the game's materials use. A shader
        // not listed here declares only _Color and _MainTex, the two that Material.color and mainTexture stand for.
        static readonly Dictionary<string, string[]> Lists = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color _EmissionColor",
                "_MainTex _MetallicGlossMap _BumpMap _ParallaxMap _OcclusionMap _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMap",
                "_Cutoff _Glossiness _GlossMapScale _Metallic _Mode _SrcBlend _DstBlend _ZWrite" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex", "_InvFade" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex", "_InvFade" },
            ["Custom/Piece"] = new[] { "_Color _EmissionColor", "_MainTex _BumpMap _MetallicGlossMap _EmissionMap", "" },
            ["Custom/Creature"] = new[] { "_Color _EmissionColor", "_MainTex _BumpMap _MetallicGlossMap _EmissionMap", "" },
            ["Custom/Distortion"] = new[] { "_Color", "_MainTex", "_RefractionIntensity _WaveVel" },
            ["Custom/Heightmap"] = new[] { "", "_MainTex _SnowTex", "" },
            ["Hidden/Internal-Colored"] = new[] { "_Color", "", "_SrcBlend _DstBlend _Cull _ZWrite _ZTest" },
        };
        static readonly ShaderPropertyType[] Kinds = { ShaderPropertyType.Color, ShaderPropertyType.Texture, ShaderPropertyType.Float };

        // The properties this shader declares, in order: fixed by its name, whatever materials set.
        readonly List<(int id, ShaderPropertyType type)> _props = new List<(int, ShaderPropertyType)>();

        Shader(string name)
        {
            this.name = name;
            string[] list = Lists.TryGetValue(name, out var l) ? l : new[] { "_Color", "_MainTex", "" };
            for (int k = 0; k < Kinds.Length; k++)
                foreach (string p in list[k].Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                    _props.Add((PropertyToID(p), Kinds[k]));
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Shaders)
            {
                // Any non-empty name yields a shader, made on first request and reused after,
                // whereas Unity returns null for a name it has no shader for; a misspelt name here
                // gives a shader that declares only _Color and _MainTex.
                if (!Shaders.TryGetValue(name, out var s) || s == null) Shaders[name] = s = new Shader(name);
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) { id = IdNames.Count; Ids[name] = id; IdNames.Add(name); }
                return id;
            }
        }

        internal static string IdToName(int id) { lock (Ids) return id >= 0 && id < IdNames.Count ? IdNames[id] : null; }

        internal bool Declares(int id) => _props.Any(p => p.id == id);

        public int GetPropertyCount() => _props.Count;
        public string GetPropertyName(int propertyIndex) => IdToName(_props[propertyIndex].id);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _props[propertyIndex].type;

        // Global shader values: read as zero/null until something sets them.
        static T Global<T>(string name) { lock (Globals) return Globals.TryGetValue(PropertyToID(name), out var v) && v is T t ? t : default; }
        /// <summary>
        /// Nothing in this class writes Globals, so each of these reads gives the default: a zero
        /// colour, 0, a zero vector or null.
        /// </summary>
        public static Color GetGlobalColor(string name) => Global<Color>(name);
        public static float GetGlobalFloat(string name) => Global<float>(name);
        public static Vector4 GetGlobalVector(string name) => Global<Vector4>(name);
        public static Vector4[] GetGlobalVectorArray(string name) => Global<Vector4[]>(name);
        public static Texture GetGlobalTexture(string name) => Global<Texture>(name);
    }

    public class Material : Object
    {
        Shader _shader;
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        readonly Dictionary<int, Vector4> _st = new Dictionary<int, Vector4>();
        readonly List<string> _keywords = new List<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        int _renderQueue = -1;

        public Material(Shader shader) { name = ""; _shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            name = source.name;
            _shader = source._shader;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value is Vector4[] a ? a.Clone() : kv.Value;
            foreach (var kv in source._st) _st[kv.Key] = kv.Value;
            _keywords.AddRange(source._keywords);
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
            _renderQueue = source._renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        // -1 means the shader's queue; every stand-in shader draws in the geometry queue (2000).
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : 2000; set => _renderQueue = value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        void Set(int id, object v) => _values[id] = v;
        T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        // As the engine answers: from the shader's own property list, not from what this material was given.
        public bool HasProperty(int nameID) => _shader != null && _shader.Declares(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>
        /// These getters return the stored value or the type's default without asking whether the
        /// shader declares the property, where Unity logs an error for a property its shader lacks;
        /// a Vector4 stored through SetVector is read back as its four components.
        /// </summary>
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var v) && v is Vector4 q ? new Color(q.x, q.y, q.z, q.w) : Get<Color>(nameID);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value);

        // Floats and ints share one slot per property, as the engine keeps them.
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);

        // Tiling and offset of a texture property, kept as the engine's (scale.x, scale.y, offset.x, offset.y).
        Vector4 ST(int id) => _st.TryGetValue(id, out var v) ? v : new Vector4(1f, 1f, 0f, 0f);
        public void SetTextureScale(string name, Vector2 value) { int id = Shader.PropertyToID(name); var v = ST(id); _st[id] = new Vector4(value.x, value.y, v.z, v.w); }
        public void SetTextureOffset(string name, Vector2 value) { int id = Shader.PropertyToID(name); var v = ST(id); _st[id] = new Vector4(v.x, v.y, value.x, value.y); }

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (_shader != null)
                for (int i = 0; i < _shader.GetPropertyCount(); i++)
                    if (_shader.GetPropertyType(i) == ShaderPropertyType.Texture) names.Add(_shader.GetPropertyName(i));
            return names.ToArray();
        }

        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set { _keywords.Clear(); if (value != null) foreach (var k in value) if (!_keywords.Contains(k)) _keywords.Add(k); }
        }
        public void EnableKeyword(string keyword) { if (!_keywords.Contains(keyword)) _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag); else _tags[tag] = val;
        }

        // Nothing is drawn here; a pass is always available.
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty => _values.Count == 0;
        public void Clear() => _values.Clear();

        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetVector(string name, Vector4 value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _values.TryGetValue(nameID, out var v) && v is Vector4 c ? c : default;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _values.TryGetValue(nameID, out var v) && v is float c ? c : 0f;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out var v) ? v as Texture : null;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other != null) foreach (var kv in other._values) _values[kv.Key] = kv.Value;
        }
    }
}
