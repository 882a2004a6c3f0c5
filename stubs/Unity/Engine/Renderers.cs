// Stand-in for the engine's renderers and mesh filters: materials (shared and per-renderer
// instances), property blocks and every setting are held; bounds come from the mesh (or line
// points) and the transform; skinned meshes bake with real skinning. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private HashSet<Material> m_Instances = new HashSet<Material>();
        private Dictionary<int, MaterialPropertyBlock> m_Blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Bounds? m_BoundsOverride;
        private Bounds? m_LocalBoundsOverride;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_Materials = (Material[])m_Materials.Clone();
            m_Instances = new HashSet<Material>();
            var blocks = new Dictionary<int, MaterialPropertyBlock>();
            foreach (var kv in m_Blocks)
            {
                var b = new MaterialPropertyBlock();
                b.CopyFrom(kv.Value);
                blocks[kv.Key] = b;
            }
            m_Blocks = blocks;
        }

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Tested now against each camera's frustum and culling mask. Unity instead reports whether
        /// anything, shadow passes included, drew the renderer in the last frame.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy && !forceRenderingOff && Frustum.SeenByAnyCamera(bounds, gameObject.layer);
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        /// <summary>
        /// Kept apart from sortingLayerID here, so setting one leaves the other as it was. Unity
        /// keeps the two in step.
        /// </summary>
        public string sortingLayerName { get; set; } = "Default";
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Transform probeAnchor { get; set; }
        public GameObject lightProbeProxyVolumeOverride { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public int realtimeLightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public Vector4 realtimeLightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public bool isPartOfStaticBatch => false;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        // ----- materials --------------------------------------------------------------------

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>The first material, copied for this renderer on first use (as the engine does).</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                return Instance(0);
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Instance(i);
                return (Material[])m_Materials.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Instance(int i)
        {
            Material m = m_Materials[i];
            if (m == null || m_Instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Instances.Add(copy);
            m_Materials[i] = copy;
            return copy;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        public void GetMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public void SetSharedMaterials(List<Material> materials) => sharedMaterials = materials?.ToArray();
        public void SetMaterials(List<Material> materials) => sharedMaterials = materials?.ToArray();

        // ----- property blocks --------------------------------------------------------------

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetBlock(-1, properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetBlock(materialIndex, properties);

        private void SetBlock(int index, MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Blocks.Remove(index); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_Blocks[index] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetBlock(-1, dest);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetBlock(materialIndex, dest);

        private void GetBlock(int index, MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (m_Blocks.TryGetValue(index, out var b)) dest.CopyFrom(b);
            else dest.Clear();
        }

        public bool HasPropertyBlock() => m_Blocks.Count > 0;

        // ----- bounds -----------------------------------------------------------------------

        /// <summary>The world-space box around what this renderer draws.</summary>
        public Bounds bounds
        {
            get => m_BoundsOverride ?? WorldBounds();
            set => m_BoundsOverride = value;
        }

        public Bounds localBounds
        {
            get => m_LocalBoundsOverride ?? LocalShape() ?? new Bounds(Vector3.zero, Vector3.zero);
            set => m_LocalBoundsOverride = value;
        }

        public void ResetBounds() => m_BoundsOverride = null;
        public void ResetLocalBounds() => m_LocalBoundsOverride = null;

        // The shape in this renderer's local space, or null when there is none.
        internal virtual Bounds? LocalShape() => null;

        internal virtual Matrix4x4 ShapeToWorld => transform.localToWorldMatrix;

        private Bounds WorldBounds()
        {
            Bounds? local = m_LocalBoundsOverride ?? LocalShape();
            if (local == null) return new Bounds(transform.position, Vector3.zero);
            return Frustum.Transform(ShapeToWorld, local.Value);
        }
    }

    /// <summary>Box and view-frustum helpers for bounds and visibility.</summary>
    internal static class Frustum
    {
        /// <summary>The world box enclosing a local box under a matrix.</summary>
        internal static Bounds Transform(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }

        internal static bool SeenByAnyCamera(Bounds b, int layer)
        {
            foreach (var cam in Camera.allCameras)
                if ((cam.cullingMask & (1 << layer)) != 0 && Intersects(cam.projectionMatrix * cam.worldToCameraMatrix, b)) return true;
            return false;
        }

        // Box against the six planes of a view-projection matrix.
        internal static bool Intersects(Matrix4x4 vp, Bounds b)
        {
            Vector4 r0 = vp.GetRow(0), r1 = vp.GetRow(1), r2 = vp.GetRow(2), r3 = vp.GetRow(3);
            Vector4[] planes = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            Vector3 c = b.center, e = b.extents;
            foreach (var p in planes)
            {
                float d = p.x * c.x + p.y * c.y + p.z * c.z + p.w;
                float r = Math.Abs(p.x) * e.x + Math.Abs(p.y) * e.y + Math.Abs(p.z) * e.z;
                if (d + r < 0f) return false;
            }
            return true;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_Mesh;
        private bool m_Owned;

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_Owned = false;
        }

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set { m_Mesh = value; m_Owned = false; }
        }

        /// <summary>The mesh, copied for this filter on first use (as the engine does).</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = new Mesh(); m_Owned = true; }
                else if (!m_Owned)
                {
                    var copy = Object.Instantiate(m_Mesh);
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    m_Owned = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = value != null; }
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        public Mesh enlightenVertexStream { get; set; }
        public int subMeshStartIndex => 0;
        public float scaleInLightmap { get; set; } = 1f;
        public ReceiveGI receiveGI { get; set; } = ReceiveGI.LightProbes;
        public bool stitchLightmapSeams { get; set; } = true;

        internal override Bounds? LocalShape()
        {
            var f = GetComponent<MeshFilter>();
            Mesh m = f != null ? f.sharedMesh : null;
            return m != null ? m.bounds : (Bounds?)null;
        }
    }

    public enum ReceiveGI { Lightmaps = 1, LightProbes = 2 }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] m_Bones = Array.Empty<Transform>();
        private float[] m_BlendWeights = Array.Empty<float>();

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_Bones = (Transform[])m_Bones.Clone();
            m_BlendWeights = (float[])m_BlendWeights.Clone();
        }

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }

        internal override Bounds? LocalShape() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
        internal override Matrix4x4 ShapeToWorld => (rootBone != null ? rootBone : transform).localToWorldMatrix;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendWeights.Length ? m_BlendWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            int count = sharedMesh != null ? sharedMesh.blendShapeCount : 0;
            if (index < 0 || index >= count) return;
            if (m_BlendWeights.Length < count) Array.Resize(ref m_BlendWeights, count);
            m_BlendWeights[index] = value;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>The mesh as posed now (blend shapes, then bones), in this renderer's local space.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh src = sharedMesh;
            mesh.Clear();
            if (src == null) return;
            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            for (int s = 0; s < src.blendShapeCount && s < m_BlendWeights.Length; s++)
            {
                if (m_BlendWeights[s] == 0f) continue;
                // Only the last frame is used, scaled by weight over that frame's weight: weight
                // 50 against a frame weight of 100 adds half its deltas. Unity interpolates
                // between frames when a shape has several.
                int last = src.GetBlendShapeFrameCount(s) - 1;
                if (last < 0) continue;
                float full = src.GetBlendShapeFrameWeight(s, last);
                float k = full != 0f ? m_BlendWeights[s] / full : 0f;
                var dv = new Vector3[v.Length];
                var dn = new Vector3[v.Length];
                src.GetBlendShapeFrameVertices(s, last, dv, dn, null);
                for (int i = 0; i < v.Length; i++) v[i] += dv[i] * k;
                if (n.Length == v.Length) for (int i = 0; i < n.Length; i++) n[i] += dn[i] * k;
            }

            BoneWeight[] w = src.boneWeights;
            Matrix4x4[] bind = src.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            if (!useScale) toLocal = Matrix4x4.Scale(transform.lossyScale) * toLocal;
            if (w.Length == v.Length && bind.Length > 0 && m_Bones.Length > 0)
            {
                var skin = new Matrix4x4[bind.Length];
                for (int b = 0; b < bind.Length; b++)
                {
                    Transform bone = b < m_Bones.Length ? m_Bones[b] : null;
                    skin[b] = bone != null ? toLocal * bone.localToWorldMatrix * bind[b] : Matrix4x4.identity;
                }
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight bw = w[i];
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    void Add(int bone, float weight)
                    {
                        if (weight == 0f || bone < 0 || bone >= skin.Length) return;
                        p += skin[bone].MultiplyPoint3x4(v[i]) * weight;
                        if (n.Length == v.Length) q += skin[bone].MultiplyVector(n[i]) * weight;
                    }
                    Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1);
                    Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
                    v[i] = p;
                    if (n.Length == v.Length) n[i] = q.normalized;
                }
            }
            mesh.indexFormat = src.indexFormat;
            mesh.vertices = v;
            if (n.Length == v.Length) mesh.normals = n;
            // Only uv0, colours, normals and positions are carried over here. Tangents and the
            // other uv channels are left out, unlike Unity's bake.
            mesh.uv = src.uv;
            mesh.colors = src.colors;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetIndices(src.GetIndices(s), src.GetTopology(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    public enum LineAlignment { View = 0, TransformZ = 1, Local = 1 }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_Positions = (Vector3[])m_Positions.Clone();
        }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; } = 0.5f;
        public Vector2 textureScale { get; set; } = Vector2.one;

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) throw new IndexOutOfRangeException($"Index {index} is out of bounds.");
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_Positions.Length) throw new IndexOutOfRangeException($"Index {index} is out of bounds.");
            return m_Positions[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(positions, m_Positions, n);
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }

        /// <summary>Drops points that lie within tolerance of the line through their neighbours.</summary>
        public void Simplify(float tolerance)
        {
            if (m_Positions.Length < 3) return;
            var kept = new List<Vector3> { m_Positions[0] };
            for (int i = 1; i < m_Positions.Length - 1; i++)
            {
                Vector3 a = kept[kept.Count - 1], b = m_Positions[i + 1], p = m_Positions[i];
                Vector3 ab = b - a;
                float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                if ((a + ab * t - p).magnitude > tolerance) kept.Add(p);
            }
            kept.Add(m_Positions[m_Positions.Length - 1]);
            m_Positions = kept.ToArray();
        }

        internal override Bounds? LocalShape()
        {
            if (m_Positions.Length == 0) return null;
            var b = new Bounds(m_Positions[0], Vector3.zero);
            foreach (var p in m_Positions) b.Encapsulate(p);
            float w = Math.Max(startWidth, endWidth) * widthMultiplier;
            b.Expand(w);
            return b;
        }

        internal override Matrix4x4 ShapeToWorld => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;

        public void BakeMesh(Mesh mesh, bool useTransform = false) => BakeMesh(mesh, Camera.main, useTransform);

        /// <summary>A flat strip along the points, widened across the view direction.</summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            mesh.Clear();
            int n = m_Positions.Length;
            if (n < 2) return;
            var verts = new Vector3[n * 2];
            var tris = new List<int>();
            Vector3 view = camera != null ? camera.transform.forward : Vector3.forward;
            for (int i = 0; i < n; i++)
            {
                Vector3 dir = (m_Positions[Math.Min(i + 1, n - 1)] - m_Positions[Math.Max(i - 1, 0)]).normalized;
                float t = n > 1 ? i / (float)(n - 1) : 0f;
                // Width goes linearly from startWidth to endWidth. widthCurve, loop, cap and
                // corner vertices, colours and uvs are ignored here, unlike Unity.
                float w = Mathf.Lerp(startWidth, endWidth, t) * widthMultiplier * 0.5f;
                Vector3 side = Vector3.Cross(dir, alignment == LineAlignment.View ? view : transform.forward).normalized * w;
                verts[i * 2] = m_Positions[i] - side;
                verts[i * 2 + 1] = m_Positions[i] + side;
                if (i > 0) tris.AddRange(new[] { i * 2 - 2, i * 2 - 1, i * 2, i * 2 - 1, i * 2 + 1, i * 2 });
            }
            // useTransform is ignored here, so positions go in exactly as stored. In Unity it
            // decides whether the transform is applied.
            mesh.vertices = verts;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        /// <summary>
        /// Points change only through the calls below. Unlike Unity, moving the object adds none,
        /// and none expire after time.
        /// </summary>
        private readonly List<Vector3> m_Points = new List<Vector3>();

        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
        public float shadowBias { get; set; }
        public int positionCount => m_Points.Count;

        public void Clear() => m_Points.Clear();
        public void AddPosition(Vector3 position) => m_Points.Add(position);
        public void AddPositions(Vector3[] positions) => m_Points.AddRange(positions);
        public Vector3 GetPosition(int index) => m_Points[index];
        public void SetPosition(int index, Vector3 position) => m_Points[index] = position;

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Points.Count);
            m_Points.CopyTo(0, positions, 0, n);
            return n;
        }
    }

    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }

        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] m_LODs = Array.Empty<LOD>();

        internal override void ResetForCopy()
        {
            base.ResetForCopy();
            m_LODs = (LOD[])m_LODs.Clone();
        }

        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_LODs.Length;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public static float crossFadeAnimationDuration { get; set; } = 0.5f;
        internal int m_ForcedLOD = -1;

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = lods == null ? Array.Empty<LOD>() : (LOD[])lods.Clone();
        /// <summary>
        /// Only stored. No level switching happens here, so every renderer keeps whatever state it
        /// was given, where Unity shows one level at a time.
        /// </summary>
        public void ForceLOD(int index) => m_ForcedLOD = index;

        /// <summary>The reference point and size from the renderers of every level.</summary>
        public void RecalculateBounds()
        {
            bool any = false;
            var b = new Bounds();
            foreach (var lod in m_LODs)
                if (lod.renderers != null)
                    foreach (var r in lod.renderers)
                    {
                        if (r == null) continue;
                        if (!any) { b = r.bounds; any = true; }
                        else b.Encapsulate(r.bounds);
                    }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(b.center);
            Vector3 s = b.size;
            float scale = Math.Max(Math.Abs(transform.lossyScale.x), Math.Max(Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z)));
            size = Math.Max(s.x, Math.Max(s.y, s.z)) / (scale > 0f ? scale : 1f);
        }
    }

    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }

    public sealed class ReflectionProbe : Behaviour
    {
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; }
        public float intensity { get; set; } = 1f;
        public float blendDistance { get; set; } = 1f;
        public int importance { get; set; } = 1;
        public bool boxProjection { get; set; }
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float shadowDistance { get; set; } = 100f;
        public int cullingMask { get; set; } = -1;
        public ReflectionProbeMode mode { get; set; }
        public Texture customBakedTexture { get; set; }
        public Texture bakedTexture { get; set; }
        public Texture texture => customBakedTexture ?? bakedTexture;
        public Bounds bounds => new Bounds(transform.position + center, size);
        /// <summary>
        /// Nothing is rendered and the id is always 0, so IsFinishedRendering is true at once.
        /// Unity renders the probe and returns a new id.
        /// </summary>
        public int RenderProbe() => 0;
        public int RenderProbe(RenderTexture targetTexture) => 0;
        public bool IsFinishedRendering(int renderId) => true;
    }
}
