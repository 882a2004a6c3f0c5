// Stand-in for the engine's Camera: settings held, and the real view and projection math for the
// conversions between world, viewport and screen points. Nothing is drawn; Render only clears the
// target texture as the clear flags say.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public enum TransparencySortMode { Default = 0, Perspective = 1, Orthographic = 2, CustomAxis = 3 }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    [Flags]
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public sealed class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }
        public enum GateFitMode { None = 0, Vertical = 1, Horizontal = 2, Fill = 3, Overscan = 4 }

        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private static readonly List<Camera> s_Cameras = new List<Camera>();

        private float m_Aspect = -1f;
        private Matrix4x4? m_Projection;
        private Matrix4x4? m_WorldToCamera;
        private Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        private float[] m_LayerCullDistances = new float[32];
        private Dictionary<CameraEvent, List<CommandBuffer>> m_Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public Camera()
        {
            lock (s_Cameras) s_Cameras.Add(this);
        }

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_LayerCullDistances = (float[])m_LayerCullDistances.Clone();
            m_Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
            lock (s_Cameras) s_Cameras.Add(this);
        }

        // ----- finding cameras --------------------------------------------------------------

        private static List<Camera> Enabled()
        {
            var list = new List<Camera>();
            lock (s_Cameras)
            {
                s_Cameras.RemoveAll(c => c == null);
                foreach (var c in s_Cameras) if (c.isActiveAndEnabled) list.Add(c);
            }
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            return list;
        }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in Enabled()) if (c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera current { get; private set; }
        public static Camera[] allCameras => Enabled().ToArray();
        public static int allCamerasCount => Enabled().Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            var all = Enabled();
            int n = Math.Min(all.Count, cameras.Length);
            for (int i = 0; i < n; i++) cameras[i] = all[i];
            return n;
        }

        // ----- settings ---------------------------------------------------------------------

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; } = -1f;
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool forceIntoRenderTexture { get; set; }
        public bool layerCullSpherical { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// Always Forward whatever renderingPath says; Unity gives the path actually in use.
        /// </summary>
        public RenderingPath actualRenderingPath => RenderingPath.Forward;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool stereoEnabled => false;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);
        public OpaqueSortMode opaqueSortMode { get; set; }
        public ulong overrideSceneCullingMask { get; set; }
        public bool usePhysicalProperties { get; set; }
        public float focalLength { get; set; } = 50f;
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public Vector2 lensShift { get; set; }
        public GateFitMode gateFit { get; set; } = GateFitMode.Horizontal;
        /// <summary>
        /// Always zero; Unity reports the camera's world-space velocity.
        /// </summary>
        public Vector3 velocity => Vector3.zero;
        public Scene scene { get; set; }

        public float[] layerCullDistances
        {
            get => (float[])m_LayerCullDistances.Clone();
            set
            {
                if (value == null || value.Length != 32) throw new UnityException("Array needs to contain exactly 32 floats for layerCullDistances.");
                m_LayerCullDistances = (float[])value.Clone();
            }
        }

        /// <summary>The normalized viewport rectangle on the screen or target texture.</summary>
        public Rect rect
        {
            get => m_Rect;
            set => m_Rect = value;
        }

        private float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Rect pixelRect
        {
            get
            {
                float w = TargetWidth, h = TargetHeight;
                float x0 = Mathf.Clamp01(m_Rect.xMin) * w, y0 = Mathf.Clamp01(m_Rect.yMin) * h;
                float x1 = Mathf.Clamp01(m_Rect.xMax) * w, y1 = Mathf.Clamp01(m_Rect.yMax) * h;
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
            set
            {
                float w = Math.Max(1f, TargetWidth), h = Math.Max(1f, TargetHeight);
                m_Rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth => Math.Max(1, (int)Math.Round(pixelRect.width));
        public int pixelHeight => Math.Max(1, (int)Math.Round(pixelRect.height));
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;

        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : pixelWidth / (float)pixelHeight;
            set => m_Aspect = value;
        }

        public void ResetAspect() => m_Aspect = -1f;

        // ----- matrices ---------------------------------------------------------------------

        /// <summary>World to camera space: the camera looks down its -z axis (OpenGL convention).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * WorldToLocalRigid();
            set => m_WorldToCamera = value;
        }

        // The view ignores the transform's scale, as the engine's does.
        private Matrix4x4 WorldToLocalRigid() => Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public void ResetWorldToCameraMatrix() => m_WorldToCamera = null;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }

        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set => projectionMatrix = value; }
        /// <summary>
        /// This is the current view-projection, not the previous frame's as in Unity.
        /// </summary>
        public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; } = true;
        public void ResetProjectionMatrix() => m_Projection = null;
        public void ResetCullingMatrix() { }
        /// <summary>
        /// The setter and ResetCullingMatrix do nothing, so culling always follows projection times
        /// view; Unity keeps a culling matrix that can be set.
        /// </summary>
        public Matrix4x4 cullingMatrix { get => projectionMatrix * worldToCameraMatrix; set { } }

        /// <summary>
        /// Both eyes get the mono matrices; Unity gives each eye its own when stereo is on.
        /// </summary>
        public Matrix4x4 GetStereoViewMatrix(StereoscopicEye eye) => worldToCameraMatrix;
        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) => projectionMatrix;

        public enum StereoscopicEye { Left = 0, Right = 1 }

        // ----- conversions ------------------------------------------------------------------

        public Vector3 WorldToViewportPoint(Vector3 position) => WorldToViewportPoint(position, MonoOrStereoscopicEye.Mono);

        public Vector3 WorldToViewportPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w;
            if (Math.Abs(w) < 1e-20f) w = w < 0f ? -1e-20f : 1e-20f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => WorldToScreenPoint(position, MonoOrStereoscopicEye.Mono);

        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => ViewportToScreenPoint(WorldToViewportPoint(position, eye));

        public Vector3 ViewportToWorldPoint(Vector3 position) => ViewportToWorldPoint(position, MonoOrStereoscopicEye.Mono);

        /// <summary>The point at viewport (x, y) lying position.z in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            Matrix4x4 proj = projectionMatrix;
            float zView = -position.z;
            float zClip = proj.m22 * zView + proj.m23;
            float wClip = proj.m32 * zView + proj.m33;
            float ndcZ = Math.Abs(wClip) < 1e-20f ? 0f : zClip / wClip;
            Matrix4x4 inv = (proj * worldToCameraMatrix).inverse;
            Vector4 p = inv * new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, ndcZ, 1f);
            return Math.Abs(p.w) < 1e-20f ? new Vector3(p.x, p.y, p.z) : new Vector3(p.x / p.w, p.y / p.w, p.z / p.w);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position, MonoOrStereoscopicEye eye) => ViewportToWorldPoint(ScreenToViewportPoint(position), eye);

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / Math.Max(1f, r.width), (position.y - r.y) / Math.Max(1f, r.height), position.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(position.x * r.width + r.x, position.y * r.height + r.y, position.z);
        }

        public Ray ViewportPointToRay(Vector3 pos) => ViewportPointToRay(pos, MonoOrStereoscopicEye.Mono);

        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 pos, MonoOrStereoscopicEye eye)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(near, (far - near).normalized);
        }

        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
        public Ray ScreenPointToRay(Vector3 pos, MonoOrStereoscopicEye eye) => ViewportPointToRay(ScreenToViewportPoint(pos), eye);

        /// <summary>The four corners (in camera space) of the viewport rectangle at distance z.</summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            if (outCorners == null || outCorners.Length < 4) throw new ArgumentException("outCorners minimum size is 4", nameof(outCorners));
            Matrix4x4 toCam = worldToCameraMatrix;
            Vector3 Corner(float x, float y) => toCam.MultiplyPoint3x4(ViewportToWorldPoint(new Vector3(x, y, z)));
            outCorners[0] = Corner(viewport.xMin, viewport.yMin);
            outCorners[1] = Corner(viewport.xMin, viewport.yMax);
            outCorners[2] = Corner(viewport.xMax, viewport.yMax);
            outCorners[3] = Corner(viewport.xMax, viewport.yMin);
        }

        public static float FieldOfViewToFocalLength(float fieldOfView, float sensorSize) => sensorSize * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public static float FocalLengthToFieldOfView(float focalLength, float sensorSize) => 2f * Mathf.Atan(sensorSize * 0.5f / focalLength) * Mathf.Rad2Deg;
        public static float HorizontalToVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio) =>
            2f * Mathf.Atan(Mathf.Tan(horizontalFieldOfView * 0.5f * Mathf.Deg2Rad) / aspectRatio) * Mathf.Rad2Deg;
        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio) =>
            2f * Mathf.Atan(Mathf.Tan(verticalFieldOfView * 0.5f * Mathf.Deg2Rad) * aspectRatio) * Mathf.Rad2Deg;

        // ----- rendering --------------------------------------------------------------------

        /// <summary>Nothing is drawn: the callbacks run and the target is cleared per the clear flags.</summary>
        public void Render()
        {
            var previous = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                onPreRender?.Invoke(this);
                // Skybox clears to the flat ambient sky color; Unity draws the skybox instead.
                if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                    targetTexture.Fill(clearFlags == CameraClearFlags.SolidColor ? backgroundColor : RenderSettings.ambientSkyColor);
                onPostRender?.Invoke(this);
            }
            finally { current = previous; }
        }

        /// <summary>
        /// The shader and tag are ignored; Unity renders with the replacement shader.
        /// </summary>
        public void RenderWithShader(Shader shader, string replacementTag) => Render();
        /// <summary>
        /// Does nothing; Unity makes later renders use the replacement shader.
        /// </summary>
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        /// <summary>
        /// Renders nothing and reports failure; Unity renders the six faces and returns true on
        /// success.
        /// </summary>
        public bool RenderToCubemap(Cubemap cubemap) => false;
        public bool RenderToCubemap(RenderTexture cubemap) => false;
        public bool RenderToCubemap(Cubemap cubemap, int faceMask) => false;
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask) => false;

        /// <summary>
        /// Copies only the settings listed below; Unity's CopyFrom copies every camera setting.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; m_Rect = other.m_Rect; m_Aspect = other.m_Aspect;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling;
            depthTextureMode = other.depthTextureMode; renderingPath = other.renderingPath;
            m_LayerCullDistances = (float[])other.m_LayerCullDistances.Clone();
            m_Projection = other.m_Projection; m_WorldToCamera = other.m_WorldToCamera;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!m_Buffers.TryGetValue(evt, out var list)) m_Buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_Buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public void RemoveCommandBuffers(CameraEvent evt) => m_Buffers.Remove(evt);
        public void RemoveAllCommandBuffers() => m_Buffers.Clear();
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => m_Buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();
        public int commandBufferCount { get { int n = 0; foreach (var l in m_Buffers.Values) n += l.Count; return n; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum OpaqueSortMode { Default = 0, FrontToBack = 1, NoDistanceSort = 2 }

    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeDepthNormalsTexture = 2, AfterDepthNormalsTexture = 3,
        BeforeGBuffer = 4, AfterGBuffer = 5, BeforeLighting = 6, AfterLighting = 7, BeforeFinalPass = 8, AfterFinalPass = 9,
        BeforeForwardOpaque = 10, AfterForwardOpaque = 11, BeforeImageEffectsOpaque = 12, AfterImageEffectsOpaque = 13,
        BeforeSkybox = 14, AfterSkybox = 15, BeforeForwardAlpha = 16, AfterForwardAlpha = 17, BeforeImageEffects = 18,
        AfterImageEffects = 19, AfterEverything = 20, BeforeReflections = 21, AfterReflections = 22, BeforeHaloAndLensFlares = 23,
        AfterHaloAndLensFlares = 24,
    }
}
