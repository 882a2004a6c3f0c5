// Stand-in for the engine's Mesh: vertex streams and per-sub-mesh index lists kept in memory,
// with normals, tangents and bounds computed for real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;

        public bool Equals(BoneWeight o) =>
            weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3
            && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;

        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, weight0, weight1);
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
        public Vector4 realtimeLightmapScaleOffset { get; set; }
    }

    public sealed partial class Mesh : Object
    {
        private sealed class SubMesh
        {
            public int[] indices = Array.Empty<int>();
            public MeshTopology topology = MeshTopology.Triangles;
            public int baseVertex;
        }

        private sealed class BlendShape
        {
            public string name;
            public readonly List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> frames = new List<(float, Vector3[], Vector3[], Vector3[])>();
        }

        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color[] m_Colors = Array.Empty<Color>();
        private Vector4[][] m_UV = new Vector4[8][];
        private int[] m_UVDim = new int[8];
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        private List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        private List<BlendShape> m_BlendShapes = new List<BlendShape>();
        private Bounds m_Bounds;
        private bool m_Readable = true;

        public Mesh()
        {
            for (int i = 0; i < 8; i++) { m_UV[i] = Array.Empty<Vector4>(); m_UVDim[i] = 2; }
        }

        // Instantiate copies every stream and sub-mesh (the arrays are never shared).
        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.m_UV = (Vector4[][])m_UV.Clone();
            copy.m_UVDim = (int[])m_UVDim.Clone();
            copy.m_SubMeshes = m_SubMeshes.ConvertAll(sm => new SubMesh { indices = sm.indices, topology = sm.topology, baseVertex = sm.baseVertex });
            copy.m_BlendShapes = new List<BlendShape>(m_BlendShapes);
            copy.m_Readable = true;
            return copy;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;
        /// <summary>
        /// Always 1 in this stub, unlike Unity, which reports how many vertex streams the mesh's
        /// layout actually uses.
        /// </summary>
        public int vertexBufferCount => 1;
        /// <summary>
        /// Counts only position, normals, tangents and colors in this stub, unlike Unity, which
        /// also counts every uv channel and the blend weights and indices that are present.
        /// </summary>
        public int vertexAttributeCount => 1 + (m_Normals.Length > 0 ? 1 : 0) + (m_Tangents.Length > 0 ? 1 : 0) + (m_Colors.Length > 0 ? 1 : 0);
        public int blendShapeCount => m_BlendShapes.Count;

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount must be >= 0");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh());
            }
        }

        // ----- vertex streams ---------------------------------------------------------------

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
                FitStreams();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = Stream(value, "normals");
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = Stream(value, "tangents");
        }

        public Color[] colors
        {
            get => (Color[])m_Colors.Clone();
            set => m_Colors = Stream(value, "colors");
        }

        public Color32[] colors32
        {
            get => Array.ConvertAll(m_Colors, c => (Color32)c);
            set => m_Colors = value == null ? Array.Empty<Color>() : Stream(Array.ConvertAll(value, c => (Color)c), "colors");
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV2(3, value); }
        public Vector2[] uv5 { get => GetUV2(4); set => SetUV2(4, value); }
        public Vector2[] uv6 { get => GetUV2(5); set => SetUV2(5, value); }
        public Vector2[] uv7 { get => GetUV2(6); set => SetUV2(6, value); }
        public Vector2[] uv8 { get => GetUV2(7); set => SetUV2(7, value); }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = Stream(value, "boneWeights");
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_Bindposes.Clone();
            set => m_Bindposes = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone();
        }

        private T[] Stream<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != m_Vertices.Length)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return Array.Empty<T>();
            }
            return (T[])value.Clone();
        }

        // A new vertex count drops the other streams whose length no longer matches.
        private void FitStreams()
        {
            int n = m_Vertices.Length;
            if (m_Normals.Length != n) m_Normals = Array.Empty<Vector3>();
            if (m_Tangents.Length != n) m_Tangents = Array.Empty<Vector4>();
            if (m_Colors.Length != n) m_Colors = Array.Empty<Color>();
            if (m_BoneWeights.Length != n) m_BoneWeights = Array.Empty<BoneWeight>();
            for (int i = 0; i < 8; i++) if (m_UV[i].Length != n) m_UV[i] = Array.Empty<Vector4>();
        }

        private Vector2[] GetUV2(int channel) => Array.ConvertAll(m_UV[channel], v => new Vector2(v.x, v.y));

        private void SetUV2(int channel, Vector2[] value)
        {
            m_UV[channel] = Stream(value == null ? null : Array.ConvertAll(value, v => new Vector4(v.x, v.y, 0f, 0f)), "uv");
            m_UVDim[channel] = 2;
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = Slice(inVertices, start, length);
        public void SetVertices(List<Vector3> inVertices, int start, int length) => vertices = Slice(inVertices?.ToArray(), start, length);

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }

        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }

        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void GetTangents(List<Vector4> tangents) { tangents.Clear(); tangents.AddRange(m_Tangents); }

        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(m_Colors); }
        public void GetColors(List<Color32> colors) { colors.Clear(); colors.AddRange(colors32); }

        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(Channel(channel), uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(Channel(channel), uvs?.ToArray());

        public void SetUVs(int channel, List<Vector2> uvs, int start, int length) => SetUV2(Channel(channel), uvs?.GetRange(start, length).ToArray());
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => SetUV2(Channel(channel), Slice(uvs, start, length));
        public void SetNormals(List<Vector3> inNormals, int start, int length) => normals = inNormals?.GetRange(start, length).ToArray();
        public void SetColors(List<Color> inColors, int start, int length) => colors = inColors?.GetRange(start, length).ToArray();

        public void SetUVs(int channel, Vector3[] uvs) => SetUV4(channel, uvs == null ? null : Array.ConvertAll(uvs, v => new Vector4(v.x, v.y, v.z, 0f)), 3);
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) => SetUV4(channel, uvs, 4);
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV4(channel, uvs?.ToArray(), 4);

        private void SetUV4(int channel, Vector4[] uvs, int dim)
        {
            channel = Channel(channel);
            m_UV[channel] = Stream(uvs, "uv");
            m_UVDim[channel] = dim;
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            foreach (var v in m_UV[Channel(channel)]) uvs.Add(new Vector2(v.x, v.y));
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            foreach (var v in m_UV[Channel(channel)]) uvs.Add(new Vector3(v.x, v.y, v.z));
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(m_UV[Channel(channel)]);
        }

        private static int Channel(int channel)
        {
            if (channel < 0 || channel > 7) throw new ArgumentException("The uv index is invalid. Must be in the range 0 to 7.");
            return channel;
        }

        public void SetBoneWeights(BoneWeight[] weights) => boneWeights = weights;
        public void GetBoneWeights(List<BoneWeight> weights) { weights.Clear(); weights.AddRange(m_BoneWeights); }
        public void GetBindposes(List<Matrix4x4> poses) { poses.Clear(); poses.AddRange(m_Bindposes); }

        public bool HasVertexAttribute(VertexAttribute attr) => attr switch
        {
            VertexAttribute.Position => true,
            VertexAttribute.Normal => m_Normals.Length > 0,
            VertexAttribute.Tangent => m_Tangents.Length > 0,
            VertexAttribute.Color => m_Colors.Length > 0,
            VertexAttribute.BlendWeight or VertexAttribute.BlendIndices => m_BoneWeights.Length > 0,
            _ => m_UV[(int)attr - (int)VertexAttribute.TexCoord0].Length > 0,
        };

        public int GetVertexAttributeDimension(VertexAttribute attr) => attr switch
        {
            VertexAttribute.Position or VertexAttribute.Normal => HasVertexAttribute(attr) ? 3 : 0,
            VertexAttribute.Tangent or VertexAttribute.Color or VertexAttribute.BlendWeight or VertexAttribute.BlendIndices => HasVertexAttribute(attr) ? 4 : 0,
            _ => HasVertexAttribute(attr) ? m_UVDim[(int)attr - (int)VertexAttribute.TexCoord0] : 0,
        };

        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;

        private static T[] Slice<T>(T[] a, int start, int length)
        {
            if (a == null) return null;
            var r = new T[length];
            Array.Copy(a, start, r, 0, length);
            return r;
        }

        // ----- indices ----------------------------------------------------------------------

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < m_SubMeshes.Count; s++)
                    if (m_SubMeshes[s].topology == MeshTopology.Triangles) all.AddRange(GetTriangles(s));
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<SubMesh> { new SubMesh() };
                SetTriangles(value, 0);
            }
        }

        private SubMesh Sub(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException($"Specified submesh ({submesh}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({m_SubMeshes.Count}).");
            return m_SubMeshes[submesh];
        }

        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);

        public int[] GetTriangles(int submesh, bool applyBaseVertex)
        {
            var s = Sub(submesh);
            if (s.topology != MeshTopology.Triangles) return Array.Empty<int>();
            return GetIndices(submesh, applyBaseVertex);
        }

        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public void GetTriangles(List<int> triangles, int submesh, bool applyBaseVertex) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh, applyBaseVertex)); }

        public int[] GetIndices(int submesh) => GetIndices(submesh, true);

        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            var s = Sub(submesh);
            var r = (int[])s.indices.Clone();
            if (applyBaseVertex && s.baseVertex != 0) for (int i = 0; i < r.Length; i++) r[i] += s.baseVertex;
            return r;
        }

        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(GetIndices(submesh)); }
        public void GetIndices(List<int> indices, int submesh, bool applyBaseVertex) { indices.Clear(); indices.AddRange(GetIndices(submesh, applyBaseVertex)); }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            if (triangles != null && triangles.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(Slice(triangles, trianglesStart, trianglesLength), submesh, calculateBounds, baseVertex);

        public void SetTriangles(List<int> triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles.GetRange(trianglesStart, trianglesLength).ToArray(), submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(Slice(indices, indicesStart, indicesLength), topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(List<int> indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(indices.GetRange(indicesStart, indicesLength).ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            var s = Sub(submesh);
            indices ??= Array.Empty<int>();
            foreach (int i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            s.indices = (int[])indices.Clone();
            s.topology = topology;
            s.baseVertex = baseVertex;
            if (calculateBounds) RecalculateBounds();
        }

        public uint GetIndexCount(int submesh) => (uint)Sub(submesh).indices.Length;

        public uint GetIndexStart(int submesh)
        {
            Sub(submesh);
            uint start = 0;
            for (int s = 0; s < submesh; s++) start += (uint)m_SubMeshes[s].indices.Length;
            return start;
        }

        public uint GetBaseVertex(int submesh) => (uint)Sub(submesh).baseVertex;
        public MeshTopology GetTopology(int submesh) => Sub(submesh).topology;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            var s = Sub(index);
            int first = int.MaxValue, last = -1;
            foreach (int i in s.indices)
            {
                first = Math.Min(first, i + s.baseVertex);
                last = Math.Max(last, i + s.baseVertex);
            }
            return new SubMeshDescriptor((int)GetIndexStart(index), s.indices.Length, s.topology)
            {
                baseVertex = s.baseVertex,
                firstVertex = last < 0 ? 0 : first,
                vertexCount = last < 0 ? 0 : last - first + 1,
                bounds = BoundsOf(s),
            };
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // The descriptor addresses the concatenated index buffer of all sub-meshes.
            var all = new List<int>();
            foreach (var s in m_SubMeshes) all.AddRange(s.indices);
            var sub = Sub(index);
            int count = Math.Max(0, Math.Min(desc.indexCount, all.Count - desc.indexStart));
            sub.indices = count > 0 ? all.GetRange(desc.indexStart, count).ToArray() : Array.Empty<int>();
            sub.topology = desc.topology;
            sub.baseVertex = desc.baseVertex;
        }

        // ----- computed data ----------------------------------------------------------------

        private Bounds BoundsOf(SubMesh s)
        {
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (int i in s.indices)
            {
                int v = i + s.baseVertex;
                if (v < 0 || v >= m_Vertices.Length) continue;
                Vector3 p = m_Vertices[v];
                if (!any) { min = max = p; any = true; }
                else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);

        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                min = Vector3.Min(min, m_Vertices[i]);
                max = Vector3.Max(max, m_Vertices[i]);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (shared vertices get smooth normals).</summary>
        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);

        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[m_Vertices.Length];
            ForEachTriangle((a, b, c) =>
            {
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            });
            for (int i = 0; i < n.Length; i++)
            {
                float len = n[i].magnitude;
                n[i] = len > 1e-20f ? n[i] / len : Vector3.zero;
            }
            m_Normals = n;
        }

        /// <summary>Tangents from the uv0 gradients of each triangle, orthogonalised against the normals.</summary>
        public void RecalculateTangents() => RecalculateTangents(MeshUpdateFlags.Default);

        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            int count = m_Vertices.Length;
            if (m_Normals.Length != count) RecalculateNormals();
            var uv = m_UV[0];
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            if (uv.Length == count)
            {
                ForEachTriangle((a, b, c) =>
                {
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    float s1 = uv[b].x - uv[a].x, s2 = uv[c].x - uv[a].x;
                    float t1 = uv[b].y - uv[a].y, t2 = uv[c].y - uv[a].y;
                    float det = s1 * t2 - s2 * t1;
                    if (Math.Abs(det) < 1e-20f) return;
                    float r = 1f / det;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r;
                    Vector3 tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                });
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 nrm = m_Normals[i];
                Vector3 t = tan[i] - nrm * Vector3.Dot(nrm, tan[i]);
                if (t.sqrMagnitude < 1e-20f)
                {
                    // No usable uv gradient: any direction perpendicular to the normal.
                    t = Vector3.Cross(nrm, Math.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.right);
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }

        private void ForEachTriangle(Action<int, int, int> visit)
        {
            int n = m_Vertices.Length;
            foreach (var s in m_SubMeshes)
            {
                var idx = s.indices;
                if (s.topology == MeshTopology.Triangles)
                {
                    for (int i = 0; i + 2 < idx.Length; i += 3) Visit(idx[i], idx[i + 1], idx[i + 2]);
                }
                else if (s.topology == MeshTopology.Quads)
                {
                    for (int i = 0; i + 3 < idx.Length; i += 4)
                    {
                        Visit(idx[i], idx[i + 1], idx[i + 2]);
                        Visit(idx[i], idx[i + 2], idx[i + 3]);
                    }
                }

                void Visit(int a, int b, int c)
                {
                    a += s.baseVertex; b += s.baseVertex; c += s.baseVertex;
                    if ((uint)a < (uint)n && (uint)b < (uint)n && (uint)c < (uint)n) visit(a, b, c);
                }
            }
        }

        /// <summary>
        /// Always 1 in this stub, unlike Unity, which computes the metric from the mesh's triangle
        /// areas and the areas of that uv set.
        /// </summary>
        public float GetUVDistributionMetric(int uvSetIndex) => 1f;

        // ----- whole-mesh operations -------------------------------------------------------

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored in this stub. Because the layout here comes from whichever
        /// streams are non-empty, every attribute is gone after Clear, even though Unity keeps the
        /// layout when the flag is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            FitStreams();
            m_SubMeshes = new List<SubMesh> { new SubMesh() };
            m_Bounds = default;
        }

        /// <summary>
        /// This stub only clears the flag, and the stream getters keep returning data afterwards.
        /// In Unity, reading vertex data from a mesh that is no longer readable logs an error.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) m_Readable = false;
        }

        /// <summary>
        /// These bodies are empty in this stub, unlike Unity, where Optimize, OptimizeIndexBuffers
        /// and OptimizeReorderVertexBuffer reorder the index and vertex data for the GPU cache.
        /// </summary>
        public void MarkDynamic() { }
        public void MarkModified() { }
        public void Optimize() { }
        public void OptimizeIndexBuffers() { }
        public void OptimizeReorderVertexBuffer() { }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);

        /// <summary>
        /// hasLightmapData and each instance's lightmapScaleOffset are ignored in this stub, unlike
        /// Unity, which applies that scale and offset to the second uv channel.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tans = new List<Vector4>();
            var cols = new List<Color>();
            var uvs = new List<Vector4>[8];
            for (int i = 0; i < 8; i++) uvs[i] = new List<Vector4>();
            var subs = new List<SubMesh>();
            bool hasN = true, hasT = true, hasC = true;
            var hasUV = new bool[8];
            for (int i = 0; i < 8; i++) hasUV[i] = true;
            foreach (var ci in combine)
                if (ci.mesh != null)
                {
                    hasN &= ci.mesh.m_Normals.Length > 0;
                    hasT &= ci.mesh.m_Tangents.Length > 0;
                    hasC &= ci.mesh.m_Colors.Length > 0;
                    for (int i = 0; i < 8; i++) hasUV[i] &= ci.mesh.m_UV[i].Length > 0;
                }

            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nmat = mat.inverse.transpose;
                int offset = verts.Count;
                foreach (var v in m.m_Vertices) verts.Add(mat.MultiplyPoint3x4(v));
                if (hasN) foreach (var v in m.m_Normals) norms.Add(nmat.MultiplyVector(v).normalized);
                if (hasT)
                    foreach (var t in m.m_Tangents)
                    {
                        Vector3 d = mat.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tans.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                if (hasC) cols.AddRange(m.m_Colors);
                for (int i = 0; i < 8; i++) if (hasUV[i]) uvs[i].AddRange(m.m_UV[i]);
                var sm = m.Sub(ci.subMeshIndex);
                var idx = new int[sm.indices.Length];
                for (int i = 0; i < idx.Length; i++) idx[i] = sm.indices[i] + sm.baseVertex + offset;
                if (mergeSubMeshes && subs.Count > 0 && subs[0].topology == sm.topology)
                {
                    var merged = new int[subs[0].indices.Length + idx.Length];
                    subs[0].indices.CopyTo(merged, 0);
                    idx.CopyTo(merged, subs[0].indices.Length);
                    subs[0].indices = merged;
                }
                else subs.Add(new SubMesh { indices = idx, topology = sm.topology });
            }

            m_Vertices = verts.ToArray();
            m_Normals = hasN ? norms.ToArray() : Array.Empty<Vector3>();
            m_Tangents = hasT ? tans.ToArray() : Array.Empty<Vector4>();
            m_Colors = hasC ? cols.ToArray() : Array.Empty<Color>();
            for (int i = 0; i < 8; i++) m_UV[i] = hasUV[i] ? uvs[i].ToArray() : Array.Empty<Vector4>();
            m_BoneWeights = Array.Empty<BoneWeight>();
            m_SubMeshes = subs.Count > 0 ? subs : new List<SubMesh> { new SubMesh() };
            if (m_Vertices.Length > 65535) indexFormat = IndexFormat.UInt32;
            RecalculateBounds();
        }

        // ----- blend shapes -----------------------------------------------------------------

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var shape = m_BlendShapes.Find(b => b.name == shapeName);
            if (shape == null) m_BlendShapes.Add(shape = new BlendShape { name = shapeName });
            shape.frames.Add((frameWeight, (Vector3[])deltaVertices?.Clone(), (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
        }

        public void ClearBlendShapes() => m_BlendShapes.Clear();
        public string GetBlendShapeName(int shapeIndex) => m_BlendShapes[shapeIndex].name;
        public int GetBlendShapeIndex(string blendShapeName) => m_BlendShapes.FindIndex(b => b.name == blendShapeName);
        public int GetBlendShapeFrameCount(int shapeIndex) => m_BlendShapes[shapeIndex].frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => m_BlendShapes[shapeIndex].frames[frameIndex].weight;

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = m_BlendShapes[shapeIndex].frames[frameIndex];
            f.dv?.CopyTo(deltaVertices, 0);
            if (deltaNormals != null) f.dn?.CopyTo(deltaNormals, 0);
            if (deltaTangents != null) f.dt?.CopyTo(deltaTangents, 0);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public enum VertexAttribute
    {
        Position = 0, Normal = 1, Tangent = 2, Color = 3,
        TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, TexCoord4 = 8, TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11,
        BlendWeight = 12, BlendIndices = 13,
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            bounds = default;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
        }

        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}
