// Stand-in for the engine's Shader: named shader objects (Find returns one per name; a few
// well-known pipeline shaders know their property lists and defaults), stable property ids, and
// the global shader properties and keywords.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly object s_IdLock = new object();
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> s_Names = new List<string>();
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>(StringComparer.Ordinal);
        internal static readonly PropertySheet s_Globals = new PropertySheet();
        private static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>(StringComparer.Ordinal);

        internal ShaderProperty[] m_Properties = Array.Empty<ShaderProperty>();
        internal int m_Queue = 2000;

        private Shader() { }

        internal static Shader Make(string name)
        {
            var s = new Shader { name = name ?? "" };
            if (KnownShaders.Table.TryGetValue(s.name, out var known))
            {
                s.m_Properties = known.properties;
                s.m_Queue = known.queue;
            }
            return s;
        }

        /// <summary>The shader of that name (the same object on every call); null for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Found)
            {
                // Any non-empty name gets a shader here, unlike Unity, which returns null for a
                // shader it cannot find.
                if (!s_Found.TryGetValue(name, out var s) || s == null)
                    s_Found[name] = s = Make(name);
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_IdLock)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Names.Count;
                    s_Ids[name] = id;
                    s_Names.Add(name);
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_IdLock) return id >= 0 && id < s_Names.Count ? s_Names[id] : null;
        }

        /// <summary>
        /// Always true here; Unity reports whether the shader can run on the current hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => m_Queue;
        public int maximumLOD { get; set; } = -1;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;
        public static string globalRenderPipeline { get; set; } = "";
        /// <summary>
        /// Fixed at one here; Unity gives the real pass count of the active subshader.
        /// </summary>
        public int passCount => 1;
        public int subshaderCount => 1;

        public int GetPropertyCount() => m_Properties.Length;
        public string GetPropertyName(int propertyIndex) => Prop(propertyIndex).name;
        public int GetPropertyNameId(int propertyIndex) => PropertyToID(Prop(propertyIndex).name);
        public ShaderPropertyType GetPropertyType(int propertyIndex) => Prop(propertyIndex).type;
        /// <summary>
        /// Gives the property name here, not the inspector description Unity returns.
        /// </summary>
        public string GetPropertyDescription(int propertyIndex) => Prop(propertyIndex).name;
        /// <summary>
        /// No flags and no attributes here, whatever the shader declares in Unity.
        /// </summary>
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => ShaderPropertyFlags.None;
        public string[] GetPropertyAttributes(int propertyIndex) => Array.Empty<string>();
        public float GetPropertyDefaultFloatValue(int propertyIndex) => Prop(propertyIndex).number;
        public Vector4 GetPropertyDefaultVectorValue(int propertyIndex) => Prop(propertyIndex).vector;
        /// <summary>
        /// Always 0..1 here; Unity gives the limits the Range property declares.
        /// </summary>
        public Vector2 GetPropertyRangeLimits(int propertyIndex) => new Vector2(0f, 1f);
        /// <summary>
        /// Always 2D here, even where Unity would report a cube or 3D texture.
        /// </summary>
        public TextureDimension GetPropertyTextureDimension(int propertyIndex) => TextureDimension.Tex2D;
        public string GetPropertyTextureDefaultName(int propertyIndex) => Prop(propertyIndex).textureDefault;

        public int FindPropertyIndex(string propertyName) => Array.FindIndex(m_Properties, p => p.name == propertyName);

        private ShaderProperty Prop(int i)
        {
            if (i < 0 || i >= m_Properties.Length) throw new ArgumentOutOfRangeException(nameof(i), "Property index is out of bounds.");
            return m_Properties[i];
        }

        internal ShaderProperty Declared(int id)
        {
            string n = IdToName(id);
            foreach (var p in m_Properties) if (p.name == n) return p;
            return null;
        }

        public int FindPassTagValue(int passIndex, ShaderTagId tagName) => 0;
        /// <summary>
        /// Does nothing here; Unity compiles the shader variants up front.
        /// </summary>
        public static void WarmupAllShaders() { }

        // ----- globals ----------------------------------------------------------------------

        public static void SetGlobalFloat(string name, float value) => s_Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.SetFloat(nameID, value);
        public static void SetGlobalInt(string name, int value) => s_Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => s_Globals.SetFloat(nameID, value);
        public static void SetGlobalInteger(string name, int value) => s_Globals.SetInteger(PropertyToID(name), value);
        public static void SetGlobalInteger(int nameID, int value) => s_Globals.SetInteger(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.SetVector(nameID, value);
        public static void SetGlobalColor(string name, Color value) => s_Globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals.SetVector(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_Globals.SetMatrix(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals.SetMatrix(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => s_Globals.SetTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.SetTexture(nameID, value);
        /// <summary>
        /// The sub-element is dropped here; Unity binds the chosen depth, stencil or colour part.
        /// </summary>
        public static void SetGlobalTexture(int nameID, RenderTexture value, RenderTextureSubElement element) => s_Globals.SetTexture(nameID, value);
        public static void SetGlobalFloatArray(string name, float[] values) => s_Globals.SetArray(PropertyToID(name), (float[])values.Clone());
        public static void SetGlobalFloatArray(int nameID, float[] values) => s_Globals.SetArray(nameID, (float[])values.Clone());
        public static void SetGlobalFloatArray(int nameID, List<float> values) => s_Globals.SetArray(nameID, values.ToArray());
        public static void SetGlobalVectorArray(string name, Vector4[] values) => s_Globals.SetArray(PropertyToID(name), (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => s_Globals.SetArray(nameID, (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => s_Globals.SetArray(nameID, values.ToArray());
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => s_Globals.SetArray(PropertyToID(name), values.ToArray());
        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => s_Globals.SetArray(nameID, (Matrix4x4[])values.Clone());
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => s_Globals.SetObject(nameID, value);
        public static void SetGlobalBuffer(string name, ComputeBuffer value) => s_Globals.SetObject(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) => s_Globals.SetObject(nameID, value);
        public static void SetGlobalBuffer(string name, GraphicsBuffer value) => s_Globals.SetObject(PropertyToID(name), value);

        public static float GetGlobalFloat(string name) => s_Globals.GetFloat(PropertyToID(name), 0f);
        public static float GetGlobalFloat(int nameID) => s_Globals.GetFloat(nameID, 0f);
        public static int GetGlobalInt(string name) => (int)s_Globals.GetFloat(PropertyToID(name), 0f);
        public static int GetGlobalInt(int nameID) => (int)s_Globals.GetFloat(nameID, 0f);
        public static int GetGlobalInteger(string name) => s_Globals.GetInteger(PropertyToID(name), 0);
        public static int GetGlobalInteger(int nameID) => s_Globals.GetInteger(nameID, 0);
        public static Vector4 GetGlobalVector(string name) => s_Globals.GetVector(PropertyToID(name), Vector4.zero);
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.GetVector(nameID, Vector4.zero);
        public static Color GetGlobalColor(string name) => s_Globals.GetVector(PropertyToID(name), Vector4.zero);
        public static Color GetGlobalColor(int nameID) => s_Globals.GetVector(nameID, Vector4.zero);
        public static Matrix4x4 GetGlobalMatrix(string name) => s_Globals.GetMatrix(PropertyToID(name), Matrix4x4.identity);
        public static Matrix4x4 GetGlobalMatrix(int nameID) => s_Globals.GetMatrix(nameID, Matrix4x4.identity);
        public static Texture GetGlobalTexture(string name) => s_Globals.GetTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => s_Globals.GetTexture(nameID);
        public static float[] GetGlobalFloatArray(string name) => s_Globals.GetArray<float>(PropertyToID(name));
        public static float[] GetGlobalFloatArray(int nameID) => s_Globals.GetArray<float>(nameID);
        public static Vector4[] GetGlobalVectorArray(string name) => s_Globals.GetArray<Vector4>(PropertyToID(name));
        public static Vector4[] GetGlobalVectorArray(int nameID) => s_Globals.GetArray<Vector4>(nameID);

        public static void EnableKeyword(string keyword) { lock (s_GlobalKeywords) s_GlobalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (s_GlobalKeywords) s_GlobalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (s_GlobalKeywords) return s_GlobalKeywords.Contains(keyword); }
        public static void EnableKeyword(in GlobalKeyword keyword) => EnableKeyword(keyword.name);
        public static void DisableKeyword(in GlobalKeyword keyword) => DisableKeyword(keyword.name);
        public static bool IsKeywordEnabled(in GlobalKeyword keyword) => IsKeywordEnabled(keyword.name);
        public static void SetKeyword(in GlobalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }

        public static GlobalKeyword[] enabledGlobalKeywords
        {
            get { lock (s_GlobalKeywords) { var r = new List<GlobalKeyword>(); foreach (var k in s_GlobalKeywords) r.Add(new GlobalKeyword(k)); return r.ToArray(); } }
        }
    }

    /// <summary>A declared property of a known shader: its type and default value.</summary>
    internal sealed class ShaderProperty
    {
        internal string name;
        internal ShaderPropertyType type;
        internal float number;
        internal Vector4 vector;
        internal string textureDefault = "white";
    }

    // Property lists of the pipeline shaders the plug-in asks for by name.
    internal static class KnownShaders
    {
        internal static readonly Dictionary<string, (ShaderProperty[] properties, int queue)> Table = Build();

        private static ShaderProperty F(string n, float v) => new ShaderProperty { name = n, type = ShaderPropertyType.Float, number = v };
        private static ShaderProperty R(string n, float v) => new ShaderProperty { name = n, type = ShaderPropertyType.Range, number = v };
        private static ShaderProperty C(string n, Color c) => new ShaderProperty { name = n, type = ShaderPropertyType.Color, vector = c };
        private static ShaderProperty V(string n, Vector4 v) => new ShaderProperty { name = n, type = ShaderPropertyType.Vector, vector = v };
        private static ShaderProperty T(string n, string def = "white") => new ShaderProperty { name = n, type = ShaderPropertyType.Texture, textureDefault = def };

        private static ShaderProperty[] SurfaceOptions() => new[]
        {
            F("_Surface", 0f), F("_Blend", 0f), F("_AlphaClip", 0f), F("_SrcBlend", 1f), F("_DstBlend", 0f),
            F("_SrcBlendAlpha", 1f), F("_DstBlendAlpha", 0f), F("_ZWrite", 1f), F("_Cull", 2f), F("_AlphaToMask", 0f), F("_QueueOffset", 0f),
        };

        private static ShaderProperty[] Join(params ShaderProperty[][] parts)
        {
            var all = new List<ShaderProperty>();
            foreach (var p in parts) all.AddRange(p);
            return all.ToArray();
        }

        private static Dictionary<string, (ShaderProperty[], int)> Build()
        {
            var lit = Join(new[]
            {
                F("_WorkflowMode", 1f), T("_BaseMap"), C("_BaseColor", Color.white), R("_Cutoff", 0.5f), R("_Smoothness", 0.5f),
                F("_SmoothnessTextureChannel", 0f), R("_Metallic", 0f), T("_MetallicGlossMap"), C("_SpecColor", new Color(0.2f, 0.2f, 0.2f, 1f)),
                T("_SpecGlossMap"), F("_SpecularHighlights", 1f), F("_EnvironmentReflections", 1f), F("_BumpScale", 1f), T("_BumpMap", "bump"),
                R("_Parallax", 0.005f), T("_ParallaxMap", "black"), R("_OcclusionStrength", 1f), T("_OcclusionMap"),
                C("_EmissionColor", Color.black), T("_EmissionMap"), T("_DetailMask"), R("_DetailAlbedoMapScale", 1f), T("_DetailAlbedoMap", "linearGrey"),
                R("_DetailNormalMapScale", 1f), T("_DetailNormalMap", "bump"), R("_ClearCoatMask", 0f), R("_ClearCoatSmoothness", 0f),
                F("_ReceiveShadows", 1f),
            }, SurfaceOptions(), new[] { T("_MainTex"), C("_Color", Color.white), F("_GlossMapScale", 0f), F("_Glossiness", 0f), F("_GlossyReflections", 0f) });
            var unlit = Join(new[] { T("_BaseMap"), C("_BaseColor", Color.white), R("_Cutoff", 0.5f) }, SurfaceOptions(),
                new[] { F("_SampleGI", 0f), T("_MainTex"), C("_Color", Color.white) });
            var particles = Join(new[]
            {
                T("_BaseMap"), C("_BaseColor", Color.white), R("_Cutoff", 0.5f), T("_BumpMap", "bump"), C("_EmissionColor", Color.black), T("_EmissionMap"),
                F("_ColorMode", 0f), F("_FlipbookBlending", 0f), F("_SoftParticlesEnabled", 0f), F("_SoftParticlesNearFadeDistance", 0f),
                F("_SoftParticlesFarFadeDistance", 1f), F("_CameraFadingEnabled", 0f), F("_CameraNearFadeDistance", 1f), F("_CameraFarFadeDistance", 2f),
                F("_DistortionEnabled", 0f), V("_SoftParticleFadeParams", Vector4.zero), V("_CameraFadeParams", Vector4.zero),
            }, SurfaceOptions(), new[] { T("_MainTex"), C("_Color", Color.white) });
            var standard = new[]
            {
                C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0.5f), R("_Glossiness", 0.5f), R("_GlossMapScale", 1f),
                F("_SmoothnessTextureChannel", 0f), R("_Metallic", 0f), T("_MetallicGlossMap"), F("_SpecularHighlights", 1f),
                F("_GlossyReflections", 1f), F("_BumpScale", 1f), T("_BumpMap", "bump"), R("_Parallax", 0.02f), T("_ParallaxMap", "black"),
                R("_OcclusionStrength", 1f), T("_OcclusionMap"), C("_EmissionColor", Color.black), T("_EmissionMap"), T("_DetailMask"),
                T("_DetailAlbedoMap", "grey"), F("_DetailNormalMapScale", 1f), T("_DetailNormalMap", "bump"), F("_UVSec", 0f),
                F("_Mode", 0f), F("_SrcBlend", 1f), F("_DstBlend", 0f), F("_ZWrite", 1f),
            };
            var colored = new[] { C("_Color", Color.white), F("_SrcBlend", 5f), F("_DstBlend", 10f), F("_Cull", 2f), F("_ZWrite", 1f), F("_ZTest", 4f), F("_ZBias", 0f) };
            var sprites = new[] { T("_MainTex"), C("_Color", Color.white), F("PixelSnap", 0f), C("_RendererColor", Color.white), V("_Flip", new Vector4(1f, 1f, 1f, 1f)), T("_AlphaTex"), F("_EnableExternalAlpha", 0f) };
            var unlitColor = new[] { C("_Color", Color.white) };
            return new Dictionary<string, (ShaderProperty[], int)>(StringComparer.Ordinal)
            {
                ["Universal Render Pipeline/Lit"] = (lit, 2000),
                ["Universal Render Pipeline/Simple Lit"] = (lit, 2000),
                ["Universal Render Pipeline/Complex Lit"] = (lit, 2000),
                ["Universal Render Pipeline/Unlit"] = (unlit, 2000),
                ["Universal Render Pipeline/Particles/Unlit"] = (particles, 2000),
                ["Universal Render Pipeline/Particles/Lit"] = (particles, 2000),
                ["Universal Render Pipeline/Particles/Simple Lit"] = (particles, 2000),
                ["Standard"] = (standard, 2000),
                ["Hidden/Internal-Colored"] = (colored, 2000),
                ["Sprites/Default"] = (sprites, 3000),
                ["UI/Default"] = (sprites, 3000),
                ["Unlit/Color"] = (unlitColor, 2000),
                ["Unlit/Texture"] = (new[] { T("_MainTex") }, 2000),
                ["Unlit/Transparent"] = (new[] { T("_MainTex") }, 3000),
            };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    [Flags]
    public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, NoScaleOffset = 4, Normal = 8, HDR = 16, Gamma = 32, NonModifiableTextureData = 64, MainTexture = 128, MainColor = 256 }

    public enum RenderTextureSubElement { Color = 0, Depth = 1, Stencil = 2, Default = 3 }

    public readonly struct GlobalKeyword
    {
        public GlobalKeyword(string name) { this.name = name; }
        public string name { get; }
        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }

    public readonly struct LocalKeyword
    {
        /// <summary>
        /// Valid for any name on a non-null shader here; Unity requires the keyword to exist in
        /// that shader.
        /// </summary>
        public LocalKeyword(Shader shader, string name) { this.name = name; type = ShaderKeywordType.UserDefined; isValid = shader != null; isOverridable = false; }
        public string name { get; }
        public ShaderKeywordType type { get; }
        public bool isValid { get; }
        public bool isOverridable { get; }
        public override string ToString() => name;
    }

    public enum ShaderKeywordType { None = 0, BuiltinDefault = 2, UserDefined = 16, Plugin = 32 }

    public readonly struct ShaderTagId : IEquatable<ShaderTagId>
    {
        public static readonly ShaderTagId none = default;
        public ShaderTagId(string name) { this.name = name; }
        public string name { get; }
        public bool Equals(ShaderTagId other) => name == other.name;
        public override bool Equals(object obj) => obj is ShaderTagId t && Equals(t);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }
}
