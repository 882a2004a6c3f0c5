// Stand-in for the Unity.Collections package: NativeArray<T> over pinned managed memory (so that
// pointers taken from it stay valid), Allocator, NativeArrayOptions and the unsafe helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    /// <summary>
    /// A fixed-length array. Element types without references live in a pinned byte block (the
    /// block is shared by views such as a texture's pixel data, so writes through the view change
    /// the owner); element types with references live in a plain managed array.
    /// </summary>
    public unsafe struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        private static readonly bool Managed = RuntimeHelpers.IsReferenceOrContainsReferences<T>();

        internal object m_Owner;     // byte[] (pinned) or T[]
        internal byte* m_Ptr;        // start of the elements in pointer mode
        internal int m_Offset;       // first element in managed mode
        internal int m_Length;

        /// <summary>
        /// The allocator and options are ignored. Memory always starts zeroed, even with
        /// UninitializedMemory. Unity throws for Invalid or None allocators.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            this = default;
            m_Length = length;
            if (Managed) m_Owner = new T[length];
            else
            {
                var block = GC.AllocateArray<byte>(Math.Max(1, length * Unsafe.SizeOf<T>()), pinned: true);
                m_Owner = block;
                m_Ptr = (byte*)Unsafe.AsPointer(ref block[0]);
            }
        }

        public NativeArray(T[] array, Allocator allocator) : this(array?.Length ?? throw new ArgumentNullException(nameof(array)), allocator)
        {
            CopyFrom(array);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator)
        {
            Copy(array, this);
        }

        // A view over bytes that belong to someone else (a texture's pixels, a buffer...).
        internal static NativeArray<T> View(byte[] pinnedBlock, int byteOffset, int length)
        {
            var a = new NativeArray<T>();
            a.m_Owner = pinnedBlock;
            a.m_Length = length;
            a.m_Ptr = pinnedBlock.Length == 0 ? null : (byte*)Unsafe.AsPointer(ref pinnedBlock[0]) + byteOffset;
            return a;
        }

        public int Length => m_Length;
        public bool IsCreated => m_Owner != null;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return Managed ? ((T[])m_Owner)[m_Offset + index] : Unsafe.Read<T>(m_Ptr + (long)index * Unsafe.SizeOf<T>());
            }
            set
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                if (Managed) ((T[])m_Owner)[m_Offset + index] = value;
                else Unsafe.Write(m_Ptr + (long)index * Unsafe.SizeOf<T>(), value);
            }
        }

        internal void* Pointer
        {
            get
            {
                if (Managed) throw new InvalidOperationException(typeof(T) + " contains references and has no pointer.");
                if (m_Owner == null) throw new ObjectDisposedException("NativeArray");
                return m_Ptr;
            }
        }

        public void Dispose() { m_Owner = null; m_Ptr = null; m_Length = 0; }
        /// <summary>
        /// This disposes at once and returns inputDeps. Unity instead schedules the disposal to run
        /// after inputDeps and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return inputDeps; }

        public T[] ToArray()
        {
            var r = new T[m_Length];
            CopyTo(r);
            return r;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("Arrays differ in length.");
            for (int i = 0; i < m_Length; i++) this[i] = array[i];
        }

        public void CopyFrom(NativeArray<T> array) => Copy(array, this);
        public void CopyTo(T[] array) => Copy(this, 0, array, 0, m_Length);
        public void CopyTo(NativeArray<T> array) => Copy(this, array);

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(start));
            var a = this;
            a.m_Length = length;
            if (Managed) a.m_Offset += start; else a.m_Ptr += (long)start * Unsafe.SizeOf<T>();
            return a;
        }

        /// <summary>
        /// expectedTypeSize is ignored here. Unity throws when it differs from the size of T.
        /// </summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct => Reinterpret<U>();

        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            if (Managed || RuntimeHelpers.IsReferenceOrContainsReferences<U>()) throw new InvalidOperationException("Cannot reinterpret types with references.");
            long bytes = (long)m_Length * Unsafe.SizeOf<T>();
            if (bytes % Unsafe.SizeOf<U>() != 0) throw new InvalidOperationException("Size does not divide.");
            var a = new NativeArray<U>();
            a.m_Owner = m_Owner;
            a.m_Ptr = m_Ptr;
            a.m_Length = (int)(bytes / Unsafe.SizeOf<U>());
            return a;
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst)
        {
            if (src.Length != dst.Length) throw new ArgumentException("Arrays differ in length.");
            Copy(src, 0, dst, 0, src.Length);
        }

        public static void Copy(T[] src, NativeArray<T> dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => Copy(src, 0, dst, 0, src.Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(T[] src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(NativeArray<T> src, T[] dst, int length) => Copy(src, 0, dst, 0, length);

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            Check(src.Length, srcIndex, dst.Length, dstIndex, length);
            if (Managed) Array.Copy((T[])src.m_Owner, src.m_Offset + srcIndex, (T[])dst.m_Owner, dst.m_Offset + dstIndex, length);
            else
            {
                long size = Unsafe.SizeOf<T>();
                Buffer.MemoryCopy(src.m_Ptr + srcIndex * size, dst.m_Ptr + dstIndex * size, (dst.Length - dstIndex) * size, length * size);
            }
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            Check(src.Length, srcIndex, dst.Length, dstIndex, length);
            for (int i = 0; i < length; i++) dst[dstIndex + i] = src[srcIndex + i];
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            Check(src.Length, srcIndex, dst.Length, dstIndex, length);
            for (int i = 0; i < length; i++) dst[dstIndex + i] = src[srcIndex + i];
        }

        private static void Check(int srcLength, int srcIndex, int dstLength, int dstIndex, int length)
        {
            if (length < 0 || srcIndex < 0 || dstIndex < 0 || srcIndex + length > srcLength || dstIndex + length > dstLength)
                throw new ArgumentOutOfRangeException(nameof(length));
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => m_Owner == other.m_Owner && m_Ptr == other.m_Ptr && m_Offset == other.m_Offset && m_Length == other.m_Length;
        public override bool Equals(object obj) => obj is NativeArray<T> a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(m_Owner, (IntPtr)m_Ptr, m_Offset, m_Length);
        public static bool operator ==(NativeArray<T> a, NativeArray<T> b) => a.Equals(b);
        public static bool operator !=(NativeArray<T> a, NativeArray<T> b) => !a.Equals(b);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.Pointer;
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.Pointer;
    }

    public static unsafe class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        public static void MemCpy(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);
        public static void MemClear(void* destination, long size) => new Span<byte>(destination, checked((int)size)).Clear();
    }
}
