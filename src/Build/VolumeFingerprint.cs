using System.Threading.Tasks;
using Unity.Mathematics;

namespace LorviNex.Build
{
    /// <summary>
    /// 64-bit FNV-1a over raw memory, used to check whether volume data is unchanged.
    /// </summary>
    internal static class VolumeFingerprint
    {
        private const ulong Offset = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        /// <summary>
        /// Hashes a subvolume (x fastest, then y, then z) of a volume with the given voxel stride.
        /// Slices are hashed in parallel and folded in order, so the result never depends on scheduling.
        /// </summary>
        internal static unsafe ulong Of(byte* data, int3 res, int bytesPerVoxel, int3 from, int3 count)
        {
            // With no data or an empty region, the seed value comes back unchanged.
            if (data == null || math.any(count <= 0)) return Offset;
            ulong[] slices = new ulong[count.z];
            // Row length is worked out in long so large volumes do not overflow int.
            long rowBytes = (long)count.x * bytesPerVoxel;
            Parallel.For(0, count.z, k =>
            {
                ulong h = Offset;
                long z = from.z + k;
                for (int r = 0; r < count.y; r++)
                {
                    // Linear voxel index (z·res.y + y)·res.x + x, times the stride; computed in
                    // long. The region must lie inside res.
                    byte* row = data + (((z * res.y) + from.y + r) * (long)res.x + from.x) * bytesPerVoxel;
                    for (long i = 0; i < rowBytes; i++) { h = (h ^ row[i]) * Prime; }
                }
                slices[k] = h;
            });
            ulong all = Offset;
            foreach (ulong s in slices)
            {
                // Each slice hash is folded in byte by byte, lowest byte first, in z order.
                for (int b = 0; b < 8; b++) { all = (all ^ ((s >> (b * 8)) & 255)) * Prime; }
            }
            return all;
        }

        internal static unsafe ulong Of(byte* data, int3 res, int bytesPerVoxel)
        {
            return Of(data, res, bytesPerVoxel, int3.zero, res);
        }

        internal static string Size(int3 v) { return string.Format("{0}×{1}×{2}", v.x, v.y, v.z); }
    }
}
