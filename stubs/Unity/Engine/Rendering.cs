// Stand-in for UnityEngine.Rendering: the enums and settings the plug-in names, command buffers
// that record nothing (no graphics device), spherical harmonics with real arithmetic, and the
// render pipeline's frame events, raised by RenderPipelineManager.RenderFrame once per frame for
// the enabled cameras (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowSamplingMode { CompareDepths = 0, RawDepth = 1, None = 2 }

    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public enum BlendOp { Add = 0, Subtract = 1, ReverseSubtract = 2, Min = 3, Max = 4 }

    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }

    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public enum StencilOp { Keep = 0, Zero = 1, Replace = 2, IncrementSaturate = 3, DecrementSaturate = 4, Invert = 5, IncrementWrap = 6, DecrementWrap = 7 }

    [Flags]
    public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public enum BuiltinRenderTextureType { PropertyName = -4, BufferPtr = -3, RenderTexture = -2, None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4 }

    public enum RenderBufferLoadAction { Load = 0, Clear = 1, DontCare = 2 }

    public enum RenderBufferStoreAction { Store = 0, Resolve = 1, StoreAndResolve = 2, DontCare = 3 }

    public readonly struct RenderTargetIdentifier
    {
        internal readonly Texture m_Texture;
        internal readonly int m_NameID;
        internal readonly BuiltinRenderTextureType m_Type;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_Texture = null; m_NameID = -1; }
        public RenderTargetIdentifier(string name) { m_Type = BuiltinRenderTextureType.PropertyName; m_Texture = null; m_NameID = Shader.PropertyToID(name); }
        public RenderTargetIdentifier(int nameID) { m_Type = BuiltinRenderTextureType.PropertyName; m_Texture = null; m_NameID = nameID; }
        public RenderTargetIdentifier(Texture tex) { m_Type = BuiltinRenderTextureType.RenderTexture; m_Texture = tex; m_NameID = -1; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>Records nothing: there is no graphics device to run commands on.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        /// <summary>
        /// Unity reports the size of the recorded commands; this stub always gives 0.
        /// </summary>
        public int sizeInBytes => 0;

        public void Clear() { }
        public void Release() { }
        public void Dispose() { }

        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount, MaterialPropertyBlock properties) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void DrawRenderer(Renderer renderer, Material material) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void GetTemporaryRT(int nameID, int width, int height) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetViewport(Rect pixelRect) { }
        public void SetGlobalFloat(int nameID, float value) { }
        public void SetGlobalFloat(string name, float value) { }
        public void SetGlobalInt(int nameID, int value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
        public void SetGlobalVector(string name, Vector4 value) { }
        public void SetGlobalColor(int nameID, Color value) { }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) { }
        public void SetGlobalBuffer(int nameID, GraphicsBuffer value) { }
        public void EnableShaderKeyword(string keyword) { }
        public void DisableShaderKeyword(string keyword) { }
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) { }
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
        public void BeginSample(string name) { }
        public void EndSample(string name) { }
    }

    /// <summary>The context handed to the pipeline's events.</summary>
    public struct ScriptableRenderContext
    {
        public void Submit() { }
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
        public void SetupCameraProperties(Camera camera) { }
        public void DrawSkybox(Camera camera) { }
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        public virtual Material defaultMaterial => null;
        public virtual Shader defaultShader => null;
        public virtual string renderPipelineShaderTag => "";
    }

    public abstract class RenderPipeline
    {
        public bool disposed { get; private set; }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action activeRenderPipelineTypeChanged;
        public static event Action activeRenderPipelineAssetChanged;

        /// <summary>
        /// Always null here, even when a render pipeline asset is set, unlike Unity, which returns
        /// the active pipeline instance.
        /// </summary>
        public static RenderPipeline currentPipeline => null;

        /// <summary>
        /// One rendered frame without drawing: the frame and camera events in the pipeline's
        /// order, with each camera's target cleared. The engine host calls this after LateUpdate.
        /// </summary>
        internal static void RenderFrame()
        {
            var context = new ScriptableRenderContext();
            Camera[] cameras = Camera.allCameras;
            var list = new List<Camera>(cameras);
            Raise(() => beginContextRendering?.Invoke(context, list));
            Raise(() => beginFrameRendering?.Invoke(context, cameras));
            foreach (var cam in cameras)
            {
                if (cam == null || !cam.isActiveAndEnabled) continue;
                Raise(() => beginCameraRendering?.Invoke(context, cam));
                Raise(cam.Render);
                Raise(() => endCameraRendering?.Invoke(context, cam));
            }
            Raise(() => endFrameRendering?.Invoke(context, cameras));
            Raise(() => endContextRendering?.Invoke(context, list));
        }

        private static void Raise(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset renderPipelineAsset { get => defaultRenderPipeline; set => defaultRenderPipeline = value; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
        public static bool lightsUseLinearIntensity { get; set; } = true;
        public static bool lightsUseColorTemperature { get; set; } = true;
        public static bool useScriptableRenderPipelineBatching { get; set; }
        public static TransparencySortMode transparencySortMode { get; set; }
        public static Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);
    }

    /// <summary>Third-order spherical harmonics for red, green and blue (9 coefficients each).</summary>
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        private const float Y0 = 0.282095f, Y1 = 0.488603f, Y2 = 1.092548f, Y20 = 0.315392f, Y22 = 0.546274f;
        /// <summary>
        /// Unity's struct holds its 27 coefficients as fields, so each copy is independent. Here
        /// they sit in a shared array reference: once it exists, a copied struct shares it, and
        /// writing through either copy changes both. A default value has no array yet and reads as
        /// all zeros.
        /// </summary>
        private float[] m_C;   // [rgb * 9 + coefficient]

        private float[] C => m_C ??= new float[27];

        public float this[int rgb, int coefficient]
        {
            get => m_C == null ? 0f : m_C[Index(rgb, coefficient)];
            set => C[Index(rgb, coefficient)] = value;
        }

        private static int Index(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("Invalid index!");
            return rgb * 9 + coefficient;
        }

        private static void Basis(Vector3 d, float[] y)
        {
            y[0] = Y0;
            y[1] = Y1 * d.y; y[2] = Y1 * d.z; y[3] = Y1 * d.x;
            y[4] = Y2 * d.x * d.y; y[5] = Y2 * d.y * d.z; y[6] = Y20 * (3f * d.z * d.z - 1f);
            y[7] = Y2 * d.x * d.z; y[8] = Y22 * (d.x * d.x - d.y * d.y);
        }

        public void Clear() => m_C = null;

        /// <summary>A constant colour: the result evaluates to it in every direction.</summary>
        public void AddAmbientLight(Color color)
        {
            var c = C;
            c[0] += color.r / Y0; c[9] += color.g / Y0; c[18] += color.b / Y0;
        }

        /// <summary>A directional light, convolved with the cosine lobe of a diffuse surface.</summary>
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            var y = new float[9];
            Basis(direction.normalized, y);
            float[] band = { 1f, 2f / 3f, 2f / 3f, 2f / 3f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f };
            var c = C;
            for (int i = 0; i < 9; i++)
            {
                float k = y[i] * band[i] * intensity;
                c[i] += color.r * k; c[9 + i] += color.g * k; c[18 + i] += color.b * k;
            }
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            if (directions == null || results == null) throw new ArgumentNullException(directions == null ? nameof(directions) : nameof(results));
            var y = new float[9];
            int n = Math.Min(directions.Length, results.Length);
            for (int k = 0; k < n; k++)
            {
                Basis(directions[k], y);
                float r = 0f, g = 0f, b = 0f;
                if (m_C != null)
                    for (int i = 0; i < 9; i++) { r += m_C[i] * y[i]; g += m_C[9 + i] * y[i]; b += m_C[18 + i] * y[i]; }
                results[k] = new Color(r, g, b, 1f);
            }
        }

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 lhs, float rhs)
        {
            var r = new SphericalHarmonicsL2();
            if (lhs.m_C != null) { r.m_C = new float[27]; for (int i = 0; i < 27; i++) r.m_C[i] = lhs.m_C[i] * rhs; }
            return r;
        }

        public static SphericalHarmonicsL2 operator *(float lhs, SphericalHarmonicsL2 rhs) => rhs * lhs;

        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs)
        {
            var r = new SphericalHarmonicsL2 { m_C = new float[27] };
            for (int i = 0; i < 27; i++) r.m_C[i] = (lhs.m_C?[i] ?? 0f) + (rhs.m_C?[i] ?? 0f);
            return r;
        }

        public static bool operator ==(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) => lhs.Equals(rhs);
        public static bool operator !=(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) => !lhs.Equals(rhs);

        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++)
                if ((m_C?[i] ?? 0f) != (other.m_C?[i] ?? 0f)) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 o && Equals(o);

        public override int GetHashCode()
        {
            var h = new HashCode();
            for (int i = 0; i < 27; i++) h.Add(m_C?[i] ?? 0f);
            return h.ToHashCode();
        }
    }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public sealed class LightProbes : Object
    {
        private LightProbes() { }
        public Vector3[] positions => Array.Empty<Vector3>();
        public Rendering.SphericalHarmonicsL2[] bakedProbes { get; set; } = Array.Empty<Rendering.SphericalHarmonicsL2>();
        /// <summary>
        /// Unlike Unity, count stays 0 and positions stays empty even after bakedProbes is
        /// assigned.
        /// </summary>
        public int count => 0;
        public int cellCount => 0;
        public static event Action lightProbesUpdated;
        public static event Action tetrahedralizationCompleted;
        public static void Tetrahedralize() { }
        public static void TetrahedralizeAsync() { }

        /// <summary>
        /// Unity interpolates the baked probes around the position. This stub ignores position and
        /// renderer and always returns the scene's ambient probe.
        /// </summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out Rendering.SphericalHarmonicsL2 probe) => probe = RenderSettings.ambientProbe;
    }

    public sealed class LightmapSettings : Object
    {
        private LightmapSettings() { }
        public static LightmapData[] lightmaps { get; set; } = Array.Empty<LightmapData>();
        public static LightProbes lightProbes { get; set; }
        public static LightmapsMode lightmapsMode { get; set; }
    }

    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public enum LightmapsMode { NonDirectional = 0, CombinedDirectional = 1 }
}
