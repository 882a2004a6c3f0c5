// Stand-in for the engine's Material and MaterialPropertyBlock: they hold the values set on them
// (by property id), their keywords, tags and render queue; unset properties read as the shader's
// declared defaults.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    /// <summary>Property values by id, one table per kind as the engine keeps them.</summary>
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, object> others = new Dictionary<int, object>();

        internal bool IsEmpty => floats.Count == 0 && ints.Count == 0 && vectors.Count == 0 && matrices.Count == 0 && textures.Count == 0 && others.Count == 0;

        internal void Clear()
        {
            floats.Clear(); ints.Clear(); vectors.Clear(); matrices.Clear(); textures.Clear(); others.Clear();
        }

        internal void CopyFrom(PropertySheet o)
        {
            Clear();
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.ints) ints[kv.Key] = kv.Value;
            foreach (var kv in o.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in o.matrices) matrices[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in o.others) others[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
        }

        internal bool Has(int id) => floats.ContainsKey(id) || ints.ContainsKey(id) || vectors.ContainsKey(id) || matrices.ContainsKey(id) || textures.ContainsKey(id) || others.ContainsKey(id);

        internal void SetFloat(int id, float v) => floats[id] = v;
        internal void SetInteger(int id, int v) => ints[id] = v;
        internal void SetVector(int id, Vector4 v) => vectors[id] = v;
        internal void SetMatrix(int id, Matrix4x4 v) => matrices[id] = v;
        internal void SetTexture(int id, Texture v) => textures[id] = v;
        internal void SetObject(int id, object v) => others[id] = v;
        internal void SetArray(int id, Array v) => others[id] = v;

        internal float GetFloat(int id, float fallback) => floats.TryGetValue(id, out var v) ? v : ints.TryGetValue(id, out var i) ? i : fallback;
        internal int GetInteger(int id, int fallback) => ints.TryGetValue(id, out var v) ? v : floats.TryGetValue(id, out var f) ? (int)f : fallback;
        internal Vector4 GetVector(int id, Vector4 fallback) => vectors.TryGetValue(id, out var v) ? v : fallback;
        internal Matrix4x4 GetMatrix(int id, Matrix4x4 fallback) => matrices.TryGetValue(id, out var v) ? v : fallback;
        internal Texture GetTexture(int id) => textures.TryGetValue(id, out var v) && v != null ? v : null;
        internal T[] GetArray<T>(int id) => others.TryGetValue(id, out var v) && v is T[] a ? (T[])a.Clone() : null;
        internal bool HasTexture(int id) => textures.ContainsKey(id);
        internal bool HasVector(int id) => vectors.ContainsKey(id);
        internal bool HasFloat(int id) => floats.ContainsKey(id);
        internal bool HasInteger(int id) => ints.ContainsKey(id);
        internal bool HasMatrix(int id) => matrices.ContainsKey(id);
        internal bool HasOther(int id) => others.ContainsKey(id);
    }

    public class Material : Object
    {
        internal PropertySheet m_Sheet = new PropertySheet();
        private Shader m_Shader;
        private List<string> m_Keywords = new List<string>();
        private Dictionary<string, string> m_Tags = new Dictionary<string, string>(StringComparer.Ordinal);
        private HashSet<string> m_DisabledPasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyAll(source);
            name = source.name;
        }

        [Obsolete("Creating materials from shader source string is no longer supported. Use Shader assets instead.")]
        public Material(string contents) : this(Shader.Find("Hidden/InternalErrorShader")) { }

        private void CopyAll(Material source)
        {
            m_Shader = source.m_Shader;
            m_Sheet.CopyFrom(source.m_Sheet);
            m_Keywords.Clear();
            m_Keywords.AddRange(source.m_Keywords);
            m_Tags.Clear();
            foreach (var kv in source.m_Tags) m_Tags[kv.Key] = kv.Value;
            m_DisabledPasses.Clear();
            m_DisabledPasses.UnionWith(source.m_DisabledPasses);
            m_RenderQueue = source.m_RenderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            doubleSidedGI = source.doubleSidedGI;
            enableInstancing = source.enableInstancing;
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.ReinitCollections();
            copy.CopyAll(this);
            return copy;
        }

        // A shallow copy shares the tables; the copy gets its own before CopyAll fills them.
        private void ReinitCollections()
        {
            m_Sheet = new PropertySheet();
            m_Keywords = new List<string>();
            m_Tags = new Dictionary<string, string>(StringComparer.Ordinal);
            m_DisabledPasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public int rawRenderQueue => m_RenderQueue;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool doubleSidedGI { get; set; }
        public bool enableInstancing { get; set; }
        public int passCount => m_Shader != null ? m_Shader.passCount : 0;

        // The main colour and texture are the shader's _BaseColor/_BaseMap where it declares them.
        private int MainColorId => Declares("_BaseColor") ? Shader.PropertyToID("_BaseColor") : Shader.PropertyToID("_Color");
        private int MainTexId => Declares("_BaseMap") ? Shader.PropertyToID("_BaseMap") : Shader.PropertyToID("_MainTex");

        private bool Declares(string property) => m_Shader != null && m_Shader.FindPropertyIndex(property) >= 0;

        public Color color
        {
            get => GetColor(MainColorId);
            set => SetColor(MainColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset(MainTexId);
            set => SetTextureOffset(MainTexId, value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale(MainTexId);
            set => SetTextureScale(MainTexId, value);
        }

        // ----- has --------------------------------------------------------------------------

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Sheet.Has(nameID) || (m_Shader != null && m_Shader.Declared(nameID) != null);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_Sheet.HasFloat(nameID) || IsDeclared(nameID, ShaderPropertyType.Float, ShaderPropertyType.Range);
        public bool HasInt(string name) => HasFloat(name);
        public bool HasInt(int nameID) => HasFloat(nameID);
        public bool HasInteger(string name) => HasInteger(Shader.PropertyToID(name));
        public bool HasInteger(int nameID) => m_Sheet.HasInteger(nameID) || IsDeclared(nameID, ShaderPropertyType.Int);
        public bool HasColor(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => HasVector(nameID);
        public bool HasVector(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => m_Sheet.HasVector(nameID) || IsDeclared(nameID, ShaderPropertyType.Color, ShaderPropertyType.Vector);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => m_Sheet.HasTexture(nameID) || IsDeclared(nameID, ShaderPropertyType.Texture);
        public bool HasMatrix(string name) => m_Sheet.HasMatrix(Shader.PropertyToID(name));
        public bool HasMatrix(int nameID) => m_Sheet.HasMatrix(nameID);
        public bool HasBuffer(string name) => m_Sheet.HasOther(Shader.PropertyToID(name));
        public bool HasBuffer(int nameID) => m_Sheet.HasOther(nameID);

        private bool IsDeclared(int id, params ShaderPropertyType[] types)
        {
            var p = m_Shader?.Declared(id);
            return p != null && Array.IndexOf(types, p.type) >= 0;
        }

        // ----- set --------------------------------------------------------------------------

        public void SetFloat(string name, float value) => m_Sheet.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Sheet.SetFloat(nameID, value);
        public void SetInt(string name, int value) => m_Sheet.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => m_Sheet.SetFloat(nameID, value);
        public void SetInteger(string name, int value) => m_Sheet.SetInteger(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => m_Sheet.SetInteger(nameID, value);
        public void SetColor(string name, Color value) => m_Sheet.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Sheet.SetVector(nameID, value);
        public void SetVector(string name, Vector4 value) => m_Sheet.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Sheet.SetVector(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => m_Sheet.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Sheet.SetMatrix(nameID, value);
        public void SetTexture(string name, Texture value) => m_Sheet.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Sheet.SetTexture(nameID, value);
        /// <summary>
        /// The sub-element is ignored and the whole render texture is bound, unlike Unity, which
        /// binds the chosen element, such as depth.
        /// </summary>
        public void SetTexture(string name, RenderTexture value, RenderTextureSubElement element) => m_Sheet.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, RenderTexture value, RenderTextureSubElement element) => m_Sheet.SetTexture(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => m_Sheet.SetObject(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Sheet.SetObject(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => m_Sheet.SetObject(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => m_Sheet.SetObject(nameID, value);
        public void SetFloatArray(string name, float[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloatArray(int nameID, float[] values) => m_Sheet.SetArray(nameID, (float[])values.Clone());
        public void SetFloatArray(string name, List<float> values) => m_Sheet.SetArray(Shader.PropertyToID(name), values.ToArray());
        public void SetFloatArray(int nameID, List<float> values) => m_Sheet.SetArray(nameID, values.ToArray());
        public void SetColorArray(string name, Color[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), Array.ConvertAll(values, c => (Vector4)c));
        public void SetColorArray(int nameID, Color[] values) => m_Sheet.SetArray(nameID, Array.ConvertAll(values, c => (Vector4)c));
        public void SetVectorArray(string name, Vector4[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => m_Sheet.SetArray(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(string name, List<Vector4> values) => m_Sheet.SetArray(Shader.PropertyToID(name), values.ToArray());
        public void SetVectorArray(int nameID, List<Vector4> values) => m_Sheet.SetArray(nameID, values.ToArray());
        public void SetMatrixArray(string name, Matrix4x4[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), (Matrix4x4[])values.Clone());
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Sheet.SetArray(nameID, (Matrix4x4[])values.Clone());

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = ScaleOffset(nameID);
            m_Sheet.SetVector(StId(nameID), new Vector4(st.x, st.y, value.x, value.y));
        }

        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = ScaleOffset(nameID);
            m_Sheet.SetVector(StId(nameID), new Vector4(value.x, value.y, st.z, st.w));
        }

        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) { Vector4 st = ScaleOffset(nameID); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureScale(int nameID) { Vector4 st = ScaleOffset(nameID); return new Vector2(st.x, st.y); }

        // Scale and offset of a texture live in the "<name>_ST" vector, as in the engine's shaders.
        private static int StId(int textureId) => Shader.PropertyToID(Shader.IdToName(textureId) + "_ST");
        private Vector4 ScaleOffset(int textureId) => m_Sheet.GetVector(StId(textureId), new Vector4(1f, 1f, 0f, 0f));

        // ----- get --------------------------------------------------------------------------

        private ShaderProperty Default(int id) => m_Shader?.Declared(id);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Sheet.GetFloat(nameID, Default(nameID)?.number ?? 0f);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => m_Sheet.GetInteger(nameID, (int)(Default(nameID)?.number ?? 0f));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Sheet.GetVector(nameID, Default(nameID)?.vector ?? Vector4.zero);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Sheet.GetVector(nameID, Default(nameID)?.vector ?? Vector4.zero);
        public Matrix4x4 GetMatrix(string name) => m_Sheet.GetMatrix(Shader.PropertyToID(name), Matrix4x4.identity);
        public Matrix4x4 GetMatrix(int nameID) => m_Sheet.GetMatrix(nameID, Matrix4x4.identity);
        public Texture GetTexture(string name) => m_Sheet.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Sheet.GetTexture(nameID);
        public float[] GetFloatArray(string name) => m_Sheet.GetArray<float>(Shader.PropertyToID(name));
        public float[] GetFloatArray(int nameID) => m_Sheet.GetArray<float>(nameID);
        public Vector4[] GetVectorArray(string name) => m_Sheet.GetArray<Vector4>(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(int nameID) => m_Sheet.GetArray<Vector4>(nameID);
        public Color[] GetColorArray(string name) => Array.ConvertAll(GetVectorArray(name) ?? Array.Empty<Vector4>(), v => (Color)v);
        public Matrix4x4[] GetMatrixArray(string name) => m_Sheet.GetArray<Matrix4x4>(Shader.PropertyToID(name));

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if (m_Shader != null)
                foreach (var p in m_Shader.m_Properties)
                    if (p.type == ShaderPropertyType.Texture) names.Add(p.name);
            foreach (int id in m_Sheet.textures.Keys)
            {
                string n = Shader.IdToName(id);
                if (n != null && !names.Contains(n)) names.Add(n);
            }
            return names.ToArray();
        }

        public int[] GetTexturePropertyNameIDs() => Array.ConvertAll(GetTexturePropertyNames(), Shader.PropertyToID);

        public void GetTexturePropertyNames(List<string> outNames)
        {
            outNames.Clear();
            outNames.AddRange(GetTexturePropertyNames());
        }

        public void GetTexturePropertyNameIDs(List<int> outNames)
        {
            outNames.Clear();
            outNames.AddRange(GetTexturePropertyNameIDs());
        }

        // ----- keywords, tags, passes -------------------------------------------------------

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set
            {
                m_Keywords.Clear();
                if (value != null) foreach (var k in value) if (!string.IsNullOrEmpty(k) && !m_Keywords.Contains(k)) m_Keywords.Add(k);
            }
        }

        public LocalKeyword[] enabledKeywords
        {
            get => m_Keywords.ConvertAll(k => new LocalKeyword(m_Shader, k)).ToArray();
            set => shaderKeywords = value == null ? null : Array.ConvertAll(value, k => k.name);
        }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !m_Keywords.Contains(keyword)) m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void EnableKeyword(in LocalKeyword keyword) => EnableKeyword(keyword.name);
        public void DisableKeyword(in LocalKeyword keyword) => DisableKeyword(keyword.name);
        public bool IsKeywordEnabled(in LocalKeyword keyword) => IsKeywordEnabled(keyword.name);

        public void SetKeyword(in LocalKeyword keyword, bool value)
        {
            if (value) EnableKeyword(keyword.name);
            else DisableKeyword(keyword.name);
        }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_Tags.Remove(tag);
            else m_Tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// Only override tags are searched here, and searchFallbacks is ignored, unlike Unity,
        /// which also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_Tags.TryGetValue(tag, out var v) ? v : defaultValue;

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) m_DisabledPasses.Remove(passName);
            else m_DisabledPasses.Add(passName);
        }

        public bool GetShaderPassEnabled(string passName) => !m_DisabledPasses.Contains(passName);
        /// <summary>
        /// Pass 0 gives an empty name and other passes give null, unlike Unity, which returns the
        /// shader's pass names.
        /// </summary>
        public string GetPassName(int pass) => pass == 0 && m_Shader != null ? "" : null;
        /// <summary>
        /// Always -1 here, unlike Unity, which returns the index of the named pass.
        /// </summary>
        public int FindPass(string passName) => -1;

        /// <summary>Nothing is drawn here; the pass is "set" for the GL calls that follow.</summary>
        public bool SetPass(int pass) => m_Shader != null && pass >= 0 && pass < passCount;

        // ----- whole material ---------------------------------------------------------------

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            m_Sheet.CopyFrom(mat.m_Sheet);
            shaderKeywords = mat.shaderKeywords;
            m_RenderQueue = mat.m_RenderQueue;
        }

        /// <summary>
        /// Everything is copied, as in CopyPropertiesFromMaterial, unlike Unity, which copies only
        /// properties that both shaders declare.
        /// </summary>
        public void CopyMatchingPropertiesFromMaterial(Material mat) => CopyPropertiesFromMaterial(mat);

        /// <summary>Interpolates the floats, colours and vectors both materials hold.</summary>
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var kv in start.m_Sheet.floats)
                if (end.m_Sheet.floats.TryGetValue(kv.Key, out float e)) m_Sheet.floats[kv.Key] = Mathf.Lerp(kv.Value, e, t);
            foreach (var kv in start.m_Sheet.vectors)
                if (end.m_Sheet.vectors.TryGetValue(kv.Key, out Vector4 e)) m_Sheet.vectors[kv.Key] = Vector4.Lerp(kv.Value, e, t);
        }

        /// <summary>
        /// HashCode is seeded per process, so the result differs between runs, unlike Unity's CRC.
        /// Ints, matrices and arrays are left out.
        /// </summary>
        public int ComputeCRC()
        {
            var h = new HashCode();
            h.Add(m_Shader?.name);
            foreach (var kv in m_Sheet.floats) { h.Add(kv.Key); h.Add(kv.Value); }
            foreach (var kv in m_Sheet.vectors) { h.Add(kv.Key); h.Add(kv.Value); }
            foreach (var kv in m_Sheet.textures) { h.Add(kv.Key); h.Add(kv.Value?.GetInstanceID() ?? 0); }
            foreach (var k in m_Keywords) h.Add(k);
            return h.ToHashCode();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet m_Sheet = new PropertySheet();

        public bool isEmpty => m_Sheet.IsEmpty;
        public void Clear() => m_Sheet.Clear();

        public void SetFloat(string name, float value) => m_Sheet.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Sheet.SetFloat(nameID, value);
        public void SetInt(string name, int value) => m_Sheet.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => m_Sheet.SetFloat(nameID, value);
        public void SetInteger(string name, int value) => m_Sheet.SetInteger(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => m_Sheet.SetInteger(nameID, value);
        public void SetColor(string name, Color value) => m_Sheet.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Sheet.SetVector(nameID, value);
        public void SetVector(string name, Vector4 value) => m_Sheet.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Sheet.SetVector(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => m_Sheet.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Sheet.SetMatrix(nameID, value);
        public void SetTexture(string name, Texture value) => m_Sheet.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Sheet.SetTexture(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => m_Sheet.SetObject(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => m_Sheet.SetObject(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => m_Sheet.SetObject(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => m_Sheet.SetObject(nameID, value);
        public void SetFloatArray(string name, float[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloatArray(int nameID, float[] values) => m_Sheet.SetArray(nameID, (float[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => m_Sheet.SetArray(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(int nameID, List<Vector4> values) => m_Sheet.SetArray(nameID, values.ToArray());
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => m_Sheet.SetArray(nameID, (Matrix4x4[])values.Clone());

        public float GetFloat(string name) => m_Sheet.GetFloat(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => m_Sheet.GetFloat(nameID, 0f);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => (int)GetFloat(nameID);
        public int GetInteger(string name) => m_Sheet.GetInteger(Shader.PropertyToID(name), 0);
        public int GetInteger(int nameID) => m_Sheet.GetInteger(nameID, 0);
        public Color GetColor(string name) => m_Sheet.GetVector(Shader.PropertyToID(name), Vector4.zero);
        public Color GetColor(int nameID) => m_Sheet.GetVector(nameID, Vector4.zero);
        public Vector4 GetVector(string name) => m_Sheet.GetVector(Shader.PropertyToID(name), Vector4.zero);
        public Vector4 GetVector(int nameID) => m_Sheet.GetVector(nameID, Vector4.zero);
        public Matrix4x4 GetMatrix(string name) => m_Sheet.GetMatrix(Shader.PropertyToID(name), Matrix4x4.identity);
        public Matrix4x4 GetMatrix(int nameID) => m_Sheet.GetMatrix(nameID, Matrix4x4.identity);
        public Texture GetTexture(string name) => m_Sheet.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Sheet.GetTexture(nameID);

        public bool HasProperty(string name) => m_Sheet.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Sheet.Has(nameID);
        public bool HasFloat(string name) => m_Sheet.HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_Sheet.HasFloat(nameID);
        public bool HasColor(string name) => m_Sheet.HasVector(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => m_Sheet.HasVector(nameID);
        public bool HasVector(string name) => m_Sheet.HasVector(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => m_Sheet.HasVector(nameID);
        public bool HasTexture(string name) => m_Sheet.HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => m_Sheet.HasTexture(nameID);

        internal void CopyFrom(MaterialPropertyBlock other) => m_Sheet.CopyFrom(other.m_Sheet);
    }
}
