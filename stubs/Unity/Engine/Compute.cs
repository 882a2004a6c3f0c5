// Stand-in for the engine's compute side: ComputeShader (no kernels run without a graphics
// device), ComputeBuffer and GraphicsBuffer holding their data in memory, and the unified ray
// tracing resources.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        internal readonly PropertySheet m_Sheet = new PropertySheet();
        private readonly List<string> m_Kernels = new List<string>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>(StringComparer.Ordinal);

        private ComputeShader() { }

        public int FindKernel(string name)
        {
            int i = m_Kernels.IndexOf(name);
            if (i < 0) throw new ArgumentException($"Kernel '{name}' not found.");
            return i;
        }

        public bool HasKernel(string name) => m_Kernels.Contains(name);

        /// <summary>No graphics device: no kernel can run.</summary>
        public bool IsSupported(int kernelIndex) => false;

        /// <summary>
        /// Gives 1 on each axis for every kernel, unlike Unity, which returns the thread group size
        /// the kernel declares.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = y = z = 1; }

        /// <summary>
        /// Always throws here, as no kernel can run; Unity dispatches the kernel on the GPU.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            throw new InvalidOperationException("Compute shaders are not supported on this graphics device (Null).");

        public void SetFloat(string name, float val) => m_Sheet.SetFloat(Shader.PropertyToID(name), val);
        public void SetFloat(int nameID, float val) => m_Sheet.SetFloat(nameID, val);
        public void SetInt(string name, int val) => m_Sheet.SetInteger(Shader.PropertyToID(name), val);
        public void SetInt(int nameID, int val) => m_Sheet.SetInteger(nameID, val);
        public void SetBool(string name, bool val) => SetInt(name, val ? 1 : 0);
        public void SetBool(int nameID, bool val) => SetInt(nameID, val ? 1 : 0);
        public void SetVector(string name, Vector4 val) => m_Sheet.SetVector(Shader.PropertyToID(name), val);
        public void SetVector(int nameID, Vector4 val) => m_Sheet.SetVector(nameID, val);
        public void SetMatrix(string name, Matrix4x4 val) => m_Sheet.SetMatrix(Shader.PropertyToID(name), val);
        public void SetMatrix(int nameID, Matrix4x4 val) => m_Sheet.SetMatrix(nameID, val);
        public void SetFloats(string name, params float[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloats(int nameID, params float[] values) => m_Sheet.SetArray(nameID, (float[])values.Clone());
        public void SetInts(string name, params int[] values) => m_Sheet.SetArray(Shader.PropertyToID(name), (int[])values.Clone());
        public void SetInts(int nameID, params int[] values) => m_Sheet.SetArray(nameID, (int[])values.Clone());
        /// <summary>
        /// Every SetTexture and SetBuffer here ignores the kernel index, so one binding serves all
        /// kernels; Unity binds per kernel.
        /// </summary>
        public void SetTexture(int kernelIndex, string name, Texture texture) => m_Sheet.SetTexture(Shader.PropertyToID(name), texture);
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => m_Sheet.SetTexture(nameID, texture);
        /// <summary>
        /// The mip level is ignored; Unity binds that mip of the texture.
        /// </summary>
        public void SetTexture(int kernelIndex, int nameID, Texture texture, int mipLevel) => m_Sheet.SetTexture(nameID, texture);
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => m_Sheet.SetObject(Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => m_Sheet.SetObject(nameID, buffer);
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => m_Sheet.SetObject(Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => m_Sheet.SetObject(nameID, buffer);
        /// <summary>
        /// Offset and size are ignored and the whole buffer is stored; Unity binds only that range.
        /// </summary>
        public void SetConstantBuffer(int nameID, ComputeBuffer buffer, int offset, int size) => m_Sheet.SetObject(nameID, buffer);
        public void SetConstantBuffer(int nameID, GraphicsBuffer buffer, int offset, int size) => m_Sheet.SetObject(nameID, buffer);
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get => new List<string>(m_Keywords).ToArray();
            set { m_Keywords.Clear(); if (value != null) m_Keywords.UnionWith(value); }
        }
    }

    [Flags]
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, DrawIndirect = 256, IndirectArguments = 256, GPUMemory = 512 }

    public enum ComputeBufferMode { Immutable = 0, Dynamic = 1, Circular = 2, StreamOut = 3, SubUpdates = 4 }

    /// <summary>The bytes of a buffer (count elements of stride bytes), with the usual copies in and out.</summary>
    internal sealed class BufferBytes
    {
        internal byte[] data;
        internal int count, stride;

        internal BufferBytes(int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Attempting to create a compute buffer with a zero or negative stride", nameof(stride));
            this.count = count;
            this.stride = stride;
            data = GC.AllocateArray<byte>(checked(count * stride), pinned: true);
        }

        internal void Set<T>(ReadOnlySpan<T> src, int srcStart, int dstStart, int n) where T : struct
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(src.Slice(srcStart, n));
            int at = dstStart * Marshal.SizeOf<T>();
            if (at < 0 || at + bytes.Length > data.Length) throw new ArgumentException("Buffer data out of bounds.");
            bytes.CopyTo(new Span<byte>(data, at, bytes.Length));
        }

        internal void Get<T>(Span<T> dst, int dstStart, int srcStart, int n) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(dst.Slice(dstStart, n));
            int at = srcStart * Marshal.SizeOf<T>();
            if (at < 0 || at + bytes.Length > data.Length) throw new ArgumentException("Buffer data out of bounds.");
            new ReadOnlySpan<byte>(data, at, bytes.Length).CopyTo(bytes);
        }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        private BufferBytes m_Bytes;
        private int m_Counter;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default, ComputeBufferMode.Immutable) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride, type, ComputeBufferMode.Immutable) { }

        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode usage)
        {
            m_Bytes = new BufferBytes(count, stride);
            this.type = type;
        }

        public int count => m_Bytes?.count ?? 0;
        public int stride => m_Bytes?.stride ?? 0;
        public string name { get; set; }
        public ComputeBufferType type { get; }
        public bool IsValid() => m_Bytes != null;
        public void Release() => m_Bytes = null;
        public void Dispose() => Release();
        public void SetCounterValue(uint counterValue) => m_Counter = (int)counterValue;
        /// <summary>
        /// Always zero here, unlike Unity, which gives the native GPU buffer pointer.
        /// </summary>
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;

        public void SetData(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int bytes = Math.Min(Buffer.ByteLength(data), m_Bytes.data.Length);
                Marshal.Copy(handle.AddrOfPinnedObject(), m_Bytes.data, 0, bytes);
            }
            finally { handle.Free(); }
        }

        public void SetData<T>(List<T> data) where T : struct => m_Bytes.Set<T>(data.ToArray(), 0, 0, data.Count);
        public void SetData<T>(NativeArray<T> data) where T : struct => m_Bytes.Set<T>(data.ToArray(), 0, 0, data.Length);
        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => m_Bytes.Set<T>(data, managedBufferStartIndex, computeBufferStartIndex, count);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => m_Bytes.Set<T>(data.ToArray(), managedBufferStartIndex, computeBufferStartIndex, count);

        public void GetData(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int bytes = Math.Min(Buffer.ByteLength(data), m_Bytes.data.Length);
                Marshal.Copy(m_Bytes.data, 0, handle.AddrOfPinnedObject(), bytes);
            }
            finally { handle.Free(); }
        }

        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => m_Bytes.Get<T>(data, managedBufferStartIndex, computeBufferStartIndex, count);

        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) =>
            BitConverter.TryWriteBytes(new Span<byte>(dst.m_Bytes.data, dstOffsetBytes, 4), src.m_Counter);
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        [Flags]
        public enum UsageFlags { None = 0, LockBufferForWrite = 1 }

        private BufferBytes m_Bytes;

        public GraphicsBuffer(Target target, int count, int stride) : this(target, UsageFlags.None, count, stride) { }

        public GraphicsBuffer(Target target, UsageFlags usageFlags, int count, int stride)
        {
            m_Bytes = new BufferBytes(count, stride);
            this.target = target;
            this.usageFlags = usageFlags;
        }

        public Target target { get; }
        public UsageFlags usageFlags { get; }
        public int count => m_Bytes?.count ?? 0;
        public int stride => m_Bytes?.stride ?? 0;
        public string name { get; set; }
        public bool IsValid() => m_Bytes != null;
        public void Release() => m_Bytes = null;
        public void Dispose() => Release();
        /// <summary>
        /// Always zero here as well; Unity gives the native buffer pointer.
        /// </summary>
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;

        public void SetData(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int bytes = Math.Min(Buffer.ByteLength(data), m_Bytes.data.Length);
                Marshal.Copy(handle.AddrOfPinnedObject(), m_Bytes.data, 0, bytes);
            }
            finally { handle.Free(); }
        }

        public void SetData<T>(List<T> data) where T : struct => m_Bytes.Set<T>(data.ToArray(), 0, 0, data.Count);
        public void SetData<T>(NativeArray<T> data) where T : struct => m_Bytes.Set<T>(data.ToArray(), 0, 0, data.Length);
        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => m_Bytes.Set<T>(data, managedBufferStartIndex, graphicsBufferStartIndex, count);

        public void GetData(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int bytes = Math.Min(Buffer.ByteLength(data), m_Bytes.data.Length);
                Marshal.Copy(m_Bytes.data, 0, handle.AddrOfPinnedObject(), bytes);
            }
            finally { handle.Free(); }
        }

        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct => m_Bytes.Get<T>(data, managedBufferStartIndex, computeBufferStartIndex, count);

        internal static GraphicsBuffer Of<T>(Target target, T[] items) where T : struct
        {
            var b = new GraphicsBuffer(target, Math.Max(1, items.Length), Marshal.SizeOf<T>());
            if (items.Length > 0) b.m_Bytes.Set<T>(items, 0, 0, items.Length);
            return b;
        }
    }

    public sealed partial class Mesh
    {
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;

        /// <summary>The positions as a buffer of their own (one stream holds everything here).</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return GraphicsBuffer.Of(vertexBufferTarget, vertices);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            var all = new List<int>();
            for (int s = 0; s < subMeshCount; s++) all.AddRange(GetIndices(s, false));
            return indexFormat == Rendering.IndexFormat.UInt32
                ? GraphicsBuffer.Of(indexBufferTarget, all.ToArray())
                : GraphicsBuffer.Of(indexBufferTarget, all.ConvertAll(i => (ushort)i).ToArray());
        }
    }
}

namespace UnityEngine.Rendering.UnifiedRayTracing
{
    /// <summary>The compute kernels of the unified ray tracing backends.</summary>
    public class RayTracingResources
    {
        public ComputeShader geometryPoolKernels { get; set; }
        public ComputeShader copyBuffer { get; set; }
        public ComputeShader copyPositions { get; set; }
        public ComputeShader bitHistogram { get; set; }
        public ComputeShader blockReducePart { get; set; }
        public ComputeShader blockScan { get; set; }
        public ComputeShader buildHlbvh { get; set; }
        public ComputeShader restructureBvh { get; set; }
        public ComputeShader scatter { get; set; }

        /// <summary>There is no render pipeline asset to take them from here.</summary>
        public void LoadFromRenderPipelineResources() =>
            throw new InvalidOperationException("No render pipeline resources are available.");
    }
}
