// Stand-in for the engine's Graphics, GL, RenderSettings and QualitySettings: drawing calls do
// nothing (there is no graphics device); Blit copies texels between textures held in memory;
// the settings are held.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static RenderBuffer activeColorBuffer => default;
        public static RenderBuffer activeDepthBuffer => default;
        public static GraphicsTier activeTier { get; set; } = GraphicsTier.Tier3;

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, bool useLightProbes) { }
        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties) { }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
        public static void SetRenderTarget(RenderTexture rt, int mipLevel) => RenderTexture.active = rt;
        public static void ClearRandomWriteTargets() { }
        public static void SetRandomWriteTarget(int index, RenderTexture uav) { }

        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest, scale, offset);

        /// <summary>A material's shader cannot run here: the blit copies the source unchanged.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Copy(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Copy(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, Material mat) => Copy(source, RenderTexture.active, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, Material mat, int pass) => Copy(source, RenderTexture.active, Vector2.one, Vector2.zero);

        // Bilinear resampling of the source over the whole destination (uv = scale * uv + offset).
        private static void Copy(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null || !dest.Create()) return;
            int w = dest.width, h = dest.height;
            Func<float, float, Color> sample = Sampler(source);
            if (sample == null) return;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x, v = (y + 0.5f) / h * scale.y + offset.y;
                    dest.WriteTexel(x, y, sample(u, v));
                }
        }

        private static Func<float, float, Color> Sampler(Texture source)
        {
            switch (source)
            {
                case Texture2D t when !TexelCodec.IsCompressed(t.format):
                {
                    var store = t.m_Store;
                    int w = store.W(0), h = store.H(0);
                    return (u, v) =>
                    {
                        float fx = u * w - 0.5f, fy = v * h - 0.5f;
                        int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
                        float tx = fx - x0, ty = fy - y0;
                        Color At(int x, int y) => store.Get(Texture.Wrap(x, w, t.wrapModeU), Texture.Wrap(y, h, t.wrapModeV), 0, 0);
                        return Color.Lerp(Color.Lerp(At(x0, y0), At(x0 + 1, y0), tx), Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
                    };
                }
                case RenderTexture rt:
                    return rt.Sample;
                // Compressed Texture2D and any other texture type give no sampler, so the blit
                // leaves dest untouched, unlike Unity, which blits them.
                default:
                    return null;
            }
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is Texture2D a && dst is Texture2D b && a.m_Store.data.Length == b.m_Store.data.Length)
                Buffer.BlockCopy(a.m_Store.data, 0, b.m_Store.data, 0, a.m_Store.data.Length);
            else if (dst is RenderTexture r) Copy(src, r, Vector2.one, Vector2.zero);
        }

        /// <summary>
        /// Element and mip are ignored and the whole texture is copied, unlike Unity, which copies
        /// only the named slice and mip level.
        /// </summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) => CopyTexture(src, dst);
    }

    public struct RenderBuffer { }

    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int TRIANGLE_STRIP = 5;
        public const int QUADS = 7;
        public const int LINES = 1;
        public const int LINE_STRIP = 2;

        private static readonly Stack<(Matrix4x4, Matrix4x4)> s_Stack = new Stack<(Matrix4x4, Matrix4x4)>();

        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static bool wireframe { get; set; }
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }

        private static Matrix4x4 s_Projection = Matrix4x4.identity;

        public static void PushMatrix() => s_Stack.Push((modelview, s_Projection));

        public static void PopMatrix()
        {
            if (s_Stack.Count == 0) return;
            (modelview, s_Projection) = s_Stack.Pop();
        }

        public static void LoadIdentity() => modelview = Matrix4x4.identity;
        public static void LoadOrtho() => s_Projection = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 100f);
        public static void LoadPixelMatrix() => s_Projection = Matrix4x4.Ortho(0f, Screen.width, 0f, Screen.height, -1f, 100f);
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) => s_Projection = Matrix4x4.Ortho(left, right, bottom, top, -1f, 100f);
        public static void LoadProjectionMatrix(Matrix4x4 mat) => s_Projection = mat;
        public static void MultMatrix(Matrix4x4 m) => modelview = modelview * m;
        /// <summary>
        /// The matrix comes back unchanged, unlike Unity, which adjusts it to the graphics API's
        /// clip-space conventions.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
        public static void Viewport(Rect pixelRect) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord3(float x, float y, float z) { }
        public static void MultiTexCoord2(int unit, float x, float y) { }
        public static void Flush() { }
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            // Only colour is cleared; the depth flag and value are ignored, unlike Unity, which
            // clears the depth buffer when asked.
            if (clearColor) RenderTexture.active?.Fill(backgroundColor);
        }

        public static void ClearWithSkybox(bool clearDepth, Camera camera) { }
    }

    public sealed class RenderSettings : Object
    {
        private static SphericalHarmonicsL2 s_AmbientProbe;

        private RenderSettings() { }

        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static Cubemap customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; } = 128;
        public static int reflectionBounces { get; set; } = 1;
        public static float reflectionIntensity { get; set; } = 1f;
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
        public static float flareFadeSpeed { get; set; } = 3f;

        public static SphericalHarmonicsL2 ambientProbe
        {
            get => s_AmbientProbe;
            set => s_AmbientProbe = value;
        }
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum ShadowProjection { CloseFit = 0, StableFit = 1 }
    public enum ShadowmaskMode { Shadowmask = 0, DistanceShadowmask = 1 }
    public enum SkinWeights { None = 0, OneBone = 1, TwoBones = 2, FourBones = 4, Unlimited = 255 }

    public sealed class QualitySettings : Object
    {
        private static readonly string[] s_Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int s_Level = 5;

        private QualitySettings() { }

        public static string[] names => (string[])s_Names.Clone();
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.ForceEnable;
        public static int masterTextureLimit { get; set; }
        public static int globalTextureMipmapLimit { get; set; }
        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.VeryHigh;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowmaskMode shadowmaskMode { get; set; } = ShadowmaskMode.DistanceShadowmask;
        public static bool softParticles { get; set; } = true;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool billboardsFaceCameraPosition { get; set; } = true;
        public static int particleRaycastBudget { get; set; } = 4096;
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static int asyncUploadBufferSize { get; set; } = 16;
        public static bool streamingMipmapsActive { get; set; }
        public static SkinWeights skinWeights { get; set; } = SkinWeights.FourBones;
        public static float resolutionScalingFixedDPIFactor { get; set; } = 1f;
        public static RenderPipelineAsset renderPipeline { get; set; }
        /// <summary>
        /// Always Linear here, unlike Unity, where it follows the project's colour space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static ColorSpace desiredColorSpace => ColorSpace.Linear;
        public static int count => s_Names.Length;

        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = Math.Clamp(index, 0, s_Names.Length - 1);
        public static void IncreaseLevel(bool applyExpensiveChanges = false) => SetQualityLevel(s_Level + 1);
        public static void DecreaseLevel(bool applyExpensiveChanges = false) => SetQualityLevel(s_Level - 1);
        /// <summary>
        /// The index is ignored and the current pipeline asset is returned, unlike Unity, which
        /// returns the asset assigned to that quality level.
        /// </summary>
        public static RenderPipelineAsset GetRenderPipelineAssetAt(int index) => renderPipeline;
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsTier { Tier1 = 0, Tier2 = 1, Tier3 = 2 }
}
