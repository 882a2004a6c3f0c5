// Stand-in for UnityEngine.Profiling and Unity.Profiling: markers and samples do nothing; the
// memory figures come from the .NET runtime.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Only a flag here. Setting it starts no profiling, as it does in Unity.
        /// </summary>
        public static bool enabled { get; set; }
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        /// <summary>The bytes the object's own data takes here (pixels, vertex streams, samples).</summary>
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            switch (o)
            {
                case null: return 0;
                case Texture2D t: return t.m_Store.data.Length;
                case Texture3D t: return t.m_Store.data.Length;
                case Texture2DArray t: return t.m_Store.data.Length;
                case Cubemap t: return t.m_Store.data.Length;
                case RenderTexture r: return r.IsCreated() ? (long)r.width * r.height * r.volumeDepth * 16 : 0;
                case Mesh m:
                {
                    long perVertex = 12 + (m.HasVertexAttribute(Rendering.VertexAttribute.Normal) ? 12 : 0) + (m.HasVertexAttribute(Rendering.VertexAttribute.Tangent) ? 16 : 0)
                                     + (m.HasVertexAttribute(Rendering.VertexAttribute.Color) ? 16 : 0) + (m.HasVertexAttribute(Rendering.VertexAttribute.TexCoord0) ? 16 : 0);
                    long indices = 0;
                    for (int i = 0; i < m.subMeshCount; i++) indices += m.GetIndexCount(i);
                    return m.vertexCount * perVertex + indices * 4;
                }
                case AudioClip c: return (long)c.samples * c.channels * 4;
                default: return 0;
            }
        }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public void Begin() { }
        public void End() { }
        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
