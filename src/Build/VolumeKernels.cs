using System;
using System.Threading.Tasks;
using Unity.Mathematics;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// The per-voxel work of a light volume, unrolled. Work that is independent per
/// unit is data parallel over its own work units; the passes over a volume are
/// sharded across whole planes.
/// </summary>
internal static class VolumeKernels
{
    /// <summary>
    /// Filled on first use and then reused; two threads racing here both build the same table, so
    /// either result may be kept.
    /// </summary>
    private static byte[] _captureTable;

    /// <summary>Voxel edge of one lamp brick.</summary>
    internal const int Brick = 8;

    /// <summary>Voxels per lamp brick; the lamp list is that many voxels wide.</summary>
    internal const int BrickVoxels = Brick * Brick * Brick;

    /// <summary>
    /// Run body over [0, count). One chunk runs inline, so the fan-out
    /// cost is only paid where it can pay back.
    /// </summary>
    internal static void For(int count, int chunk, Action<int, int> body)
    {
        if (count <= 0) return;
        // Rounds up, so a last partial chunk still gets its own part: 130 items in chunks of 64
        // make 3 parts.
        int parts = (count + chunk - 1) / chunk;
        if (parts == 1)
        {
            body(0, count);
            return;
        }

        // The last part is cut at count, so no body ever sees an end beyond the range.
        Parallel.For(0, parts, p => body(p * chunk, Math.Min(count, (p + 1) * chunk)));
    }

    /// <summary>One alpha byte per (column, voxel column) of the mask grid.</summary>
    internal static unsafe void Columns(RaycastHit* hits, int maxHits, int count, int firstColumn, byte* open,
        int3 size, int loY, float offsetY, float spacing, float thinCover, float roofed, float fullCover)
    {
        For(count, 64, (a, b) =>
        {
            // One buffer per chunk, reused for every column in it; maxHits + 2 leaves room beyond
            // the hit count.
            float* depth = stackalloc float[maxHits + 2];
            for (int c = a; c < b; c++)
                Column(hits + (long)c * maxHits, maxHits, depth, open, firstColumn + c, size, loY,
                    offsetY, spacing, thinCover, roofed, fullCover);
        });
    }

    /// <summary>
    /// Hits with a zero collider id are empty slots and are skipped, so walls may be fewer than
    /// maxHits.
    /// </summary>
    private static unsafe void Column(RaycastHit* hits, int maxHits, float* depth, byte* open, int column,
        int3 size, int loY, float offsetY, float spacing, float thinCover, float roofed, float fullCover)
    {
        int walls = 0;
        for (int h = 0; h < maxHits; h++)
            if (hits[h].colliderInstanceID != 0) depth[walls++] = hits[h].point.y;
        // Insertion sort, highest hit first; the hit lists per column are short, so this stays
        // cheap.
        for (int i = 1; i < walls; i++)
        {
            float key = depth[i];
            int j = i - 1;
            while (j >= 0 && depth[j] < key) { depth[j + 1] = depth[j]; j--; }
            depth[j + 1] = key;
        }

        int x = column % size.x;
        // Index of voxel (x, 0, z) in an x-fastest layout; column / size.x is the z of the column.
        int zy = column / size.x * size.y * size.x + x;
        for (int y = size.y - 1; y >= 0; y--)
        {
            // Height of the voxel centre in world units, so half a voxel is added before scaling.
            float came = offsetY + (loY + y + 0.5f) * spacing;

            float above = 0f;
            bool inside = false;
            // Sorted hits are read as ceiling/floor pairs; an odd last hit has no partner and is
            // ignored.
            for (int p = 0; p + 1 < walls; p += 2)
            {
                float ceil = depth[p];
                float floor = depth[p + 1];
                // A voxel between a ceiling and its floor lies inside solid matter and gets zero.
                if (came <= ceil && came >= floor) { inside = true; break; }
                // Only slabs wholly above the voxel add to its cover thickness.
                if (came < floor) above += ceil - floor;
            }

            // Up to thinCover of material counts as fully open; past it the value starts at roofed
            // and drops by 1 per fullCover of extra thickness, clamped to [0, 1]. With thinCover
            // 1, roofed 0.6 and fullCover 4, a 3 unit roof gives 0.6 - 2/4 = 0.1.
            float cover = inside ? 0f :
                above <= thinCover ? 1f : Clamp01(roofed - (above - thinCover) / fullCover);
            open[zy + y * size.x] = (byte)RoundToInt(cover * 255f);
        }
    }

    private static float Clamp01(float value) =>
        value < 0f ? 0f : value > 1f ? 1f : value;

    /// <summary>
    /// Math.Round rounds halves to even, so 127.5 becomes 128 but 126.5 becomes 126.
    /// </summary>
    private static int RoundToInt(float f) => (int)Math.Round(f);

    /// <summary>
    /// A three-tap box blur along x, y and z of the mask. Returns the number of
    /// sheltered voxels, so a map the mask never touches can still be refused
    /// without filling the field.
    /// </summary>
    internal static unsafe long Blur(byte* open, byte* result, int3 size)
    {
        // The passes alternate buffers: x reads open into result, y reads result back into open, z
        // reads open into result, so the blurred mask ends in result and open is overwritten.
        int sx = size.x, sy = size.y, sz = size.z;

        For(sz, 1, (a, b) =>
        {
            for (int z = a; z < b; z++)
                for (int y = 0; y < sy; y++)
                {
                    int row = (z * sy + y) * sx;
                    for (int x = 0; x < sx; x++)
                    {
                        // Edges are clamped, so a border voxel counts itself twice instead of
                        // reading outside the row.
                        int left = open[row + math.max(x - 1, 0)];
                        int in_ = open[row + x];
                        int right = open[row + math.min(x + 1, sx - 1)];
                        // Integer division rounds down, so each pass can only lower a value: 255,
                        // 255, 254 gives 254.
                        result[row + x] = (byte)((left + in_ + right) / 3);
                    }
                }
        });

        For(sz, 1, (a, b) =>
        {
            for (int z = a; z < b; z++)
                for (int y = 0; y < sy; y++)
                {
                    int row = (z * sy + y) * sx;
                    int above = (z * sy + math.max(y - 1, 0)) * sx;
                    int below = (z * sy + math.min(y + 1, sy - 1)) * sx;
                    for (int x = 0; x < sx; x++)
                        open[row + x] = (byte)((result[above + x] + result[row + x] + result[below + x]) / 3);
                }
        });

        // The z pass also counts the sheltered voxels of each plane.
        var sheltered = new long[sz];
        // Every plane writes its own slot of sheltered, so the parallel planes never share a
        // counter.
        For(sz, 1, (a, b) =>
        {
            for (int z = a; z < b; z++)
            {
                int fromZ = math.max(z - 1, 0);
                int toZ = math.min(z + 1, sz - 1);
                long count = 0;
                for (int y = 0; y < sy; y++)
                {
                    int row = (z * sy + y) * sx;
                    int prevRow = (fromZ * sy + y) * sx;
                    int nextRow = (toZ * sy + y) * sx;
                    for (int x = 0; x < sx; x++)
                    {
                        byte value = (byte)((open[prevRow + x] + open[row + x] + open[nextRow + x]) / 3);
                        result[row + x] = value;
                        // Blurred alpha under 190 counts as sheltered.
                        if (value < 190) count++;
                    }
                }
                sheltered[z] = count;
            }
        });

        long total = 0;
        foreach (long s in sheltered) total += s;
        return total;
    }

    /// <summary>
    /// The field's value for every possible blurred alpha, as the packed texels the
    /// volume uploads (r, g, b, alpha as half floats, lowest first). Built once; the
    /// fill then looks the value up instead of converting per voxel.
    /// </summary>
    internal static ulong[] Packed(Color skyColor)
    {
        ulong[] table = new ulong[256];
        for (int a = 0; a < 256; a++)
        {
            // Alpha 0 gives black with zero alpha and 255 gives the full sky colour with alpha 1.
            float v = a / 255f;
            // Red in bits 0-15, green in 16-31, blue in 32-47, alpha in 48-63.
            table[a] = (ulong)math.f32tof16(skyColor.r * v) |
                       (ulong)math.f32tof16(skyColor.g * v) << 16 |
                       (ulong)math.f32tof16(skyColor.b * v) << 32 |
                       (ulong)math.f32tof16(v) << 48;
        }
        return table;
    }

    private static unsafe void Fill(ulong* at, int count, ulong value)
    {
        for (int i = 0; i < count; i++) at[i] = value;
    }

    /// <summary>
    /// Re-houses one image and fills the shell a move opens. The new holding is
    /// <paramref name="res"/>, the old one is <paramref name="orig"/>, and
    /// <paramref name="shift"/> is origin(new) - origin(old): its own voxel i is
    /// src[i - shift].
    /// </summary>
    internal static unsafe void FillUnion(ulong* dst, int3 res, ulong* src, int3 orig, int3 shift, ulong sky)
    {
        int nx = res.x, ny = res.y;
        int ox = orig.x, oy = orig.y, oz = orig.z;

        // Row layout: lead sky voxels, then the ox old voxels, then tail sky voxels. This assumes
        // 0 <= shift.x and shift.x + ox <= nx, or the copy would run outside the row.
        int lead = shift.x;
        int tail = nx - shift.x - ox;
        long rowBytes = ox * 8L;

        For(res.z, 1, (a, b) =>
        {
            for (int iz = a; iz < b; iz++)
            {
                int sz = iz - shift.z;
                bool zcut = sz < 0 || sz >= oz;
                for (int iy = 0; iy < ny; iy++)
                {
                    int sy = iy - shift.y;
                    ulong* cell = dst + ((long)iz * nx * ny + (long)iy * nx);
                    // A row whose z or y falls outside the old holding is all sky.
                    if (zcut || sy < 0 || sy >= oy)
                    {
                        Fill(cell, nx, sky);
                        continue;
                    }

                    if (lead > 0) Fill(cell, lead, sky);
                    Buffer.MemoryCopy(src + ((long)sz * ox * oy + (long)sy * ox), cell + lead, rowBytes, rowBytes);
                    if (tail > 0) Fill(cell + lead + ox, tail, sky);
                }
            }
        });
    }

    /// <summary>
    /// Writes the holding role over a block's union box: the sky inside the sky box
    /// outside the body row, and the body's own packed field values inside the body
    /// bounds.
    /// </summary>
    internal static unsafe void WriteOwn(ulong* dst, int3 res,
        int3 skyLo, int3 skyHi, ulong sky,
        byte* alpha, int3 fres, int3 d, int3 wLo, int3 wHi, ulong[] packed)
    {
        bool field = alpha != null;
        // Without a field only the sky box is walked; with one the z and y range grows to the
        // union with the body bounds.
        int zFrom = field ? math.min(skyLo.z, wLo.z) : skyLo.z;
        int zTo = field ? math.max(skyHi.z, wHi.z) : skyHi.z;
        int yFrom = field ? math.min(skyLo.y, wLo.y) : skyLo.y;
        int yTo = field ? math.max(skyHi.y, wHi.y) : skyHi.y;

        // Where a body row and the union box cross.
        int x0 = math.max(wLo.x, -d.x);
        int x1 = math.min(wHi.x, fres.x - 1 - d.x);

        For(zTo - zFrom + 1, 1, (a, b) =>
        {
            for (int zi = a; zi < b; zi++)
            {
                int z = zFrom + zi;
                bool skyZ = z >= skyLo.z && z <= skyHi.z;

                int fz = z + d.z;
                bool bodyZ = field && z >= wLo.z && z <= wHi.z && fz >= 0 && fz < fres.z;

                for (int y = yFrom; y <= yTo; y++)
                {
                    bool skyY = skyZ && y >= skyLo.y && y <= skyHi.y;

                    int fy = y + d.y;
                    // x0 <= x1 makes sure a row with no x overlap takes the sky-only path.
                    bool bodyY = bodyZ && y >= wLo.y && y <= wHi.y && fy >= 0 && fy < fres.y && x0 <= x1;

                    if (!skyY && !bodyY) continue;

                    ulong* cell = dst + ((long)z * res.x * res.y + (long)y * res.x);
                    if (skyY)
                    {
                        if (!bodyY)
                        {
                            Fill(cell + skyLo.x, skyHi.x - skyLo.x + 1, sky);
                        }
                        else
                        {
                            // The sky is written only left and right of the body span, so no voxel
                            // is written twice.
                            int preGeo = math.min(skyHi.x, x0 - 1);
                            int postGeo = math.max(skyLo.x, x1 + 1);
                            if (preGeo >= skyLo.x) Fill(cell + skyLo.x, preGeo - skyLo.x + 1, sky);
                            if (skyHi.x >= postGeo) Fill(cell + postGeo, skyHi.x - postGeo + 1, sky);
                        }
                    }

                    if (bodyY)
                    {
                        byte* row = alpha + ((long)fz * fres.y + fy) * fres.x + d.x;
                        for (int x = x0; x <= x1; x++) cell[x] = packed[row[x]];
                    }
                }
            }
        });
    }

    /// <summary>
    /// The same copy over a lattice-aligned block: origin(new) - origin(old) is a
    /// whole-voxel shift, so no voxel is ever interpolated and everything outside
    /// the block stays as it is.
    /// </summary>
    internal static unsafe void CopyBlock(ulong* dst, int3 res, ulong* src, int3 orig, int3 shift, int3 d, int3 lo, int3 hi)
    {
        // Union x of the first old voxel; source index is x - sxFirst.
        int sxFirst = shift.x + d.x;
        int x0 = math.max(lo.x, sxFirst);
        int x1 = math.min(hi.x, sxFirst + orig.x - 1);
        if (x0 > x1) return;
        // Eight bytes per packed texel.
        long bytes = (x1 - x0 + 1) * 8L;

        For(hi.z - lo.z + 1, 1, (a, b) =>
        {
            for (int zi = a; zi < b; zi++)
            {
                int iz = lo.z + zi;
                int sz = iz - shift.z - d.z;
                if (sz < 0 || sz >= orig.z) continue;

                for (int iy = lo.y; iy <= hi.y; iy++)
                {
                    int sy = iy - shift.y - d.y;
                    if (sy < 0 || sy >= orig.y) continue;

                    Buffer.MemoryCopy(
                        src + ((long)sz * orig.x * orig.y + (long)sy * orig.x) + (x0 - sxFirst),
                        dst + ((long)iz * res.x * res.y + (long)iy * res.x) + x0,
                        bytes, bytes);
                }
            }
        });
    }

    /// <summary>Turns alpha bytes into packed texels.</summary>
    internal static unsafe void FromField(ulong* dst, byte* alpha, int count, ulong[] packed) =>
        For(count, 1 << 16, (a, b) =>
        {
            for (int i = a; i < b; i++) dst[i] = packed[alpha[i]];
        });

    private static byte[] CaptureTable()
    {
        if (_captureTable != null) return _captureTable;

        // One entry per possible half value, NaN and infinity included.
        byte[] table = new byte[1 << 16];
        for (int h = 0; h < table.Length; h++)
        {
            // Adds 0.5 and truncates, so values round half up; negative results and NaN become 0
            // after the clamp.
            int v = (int)(math.f16tof32((uint)h) * 255f + 0.5f);
            table[h] = v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)v;
        }
        return _captureTable = table;
    }

    /// <summary>
    /// The alpha byte a packed texel encodes, looked up per possible half rather
    /// than converted.
    /// </summary>
    internal static unsafe void Capture(ulong* src, int count, byte* field)
    {
        byte[] table = CaptureTable();
        For(count, 1 << 16, (a, b) =>
        {
            // The top 16 bits hold the alpha half.
            for (int i = a; i < b; i++) field[i] = table[src[i] >> 48];
        });
    }

    /// <summary>
    /// Copies the old bytes over the field inside the given block, shifted by
    /// <paramref name="d"/>, row by row.
    /// </summary>
    internal static unsafe void OverlayField(byte* field, int3 res, byte* old, int3 ores, int3 d, int3 lo, int3 hi)
    {
        // Same clipping as WriteOwn: old x = x + d.x has to fall in [0, ores.x - 1].
        int x0 = math.max(lo.x, -d.x);
        int x1 = math.min(hi.x, ores.x - 1 - d.x);
        if (x0 > x1 || lo.z > hi.z) return;
        long bytes = x1 - x0 + 1;

        For(hi.z - lo.z + 1, 1, (a, b) =>
        {
            for (int zi = a; zi < b; zi++)
            {
                int z = lo.z + zi;
                int oz = z + d.z;
                if (oz < 0 || oz >= ores.z) continue;

                for (int y = lo.y; y <= hi.y; y++)
                {
                    int oy = y + d.y;
                    if (oy < 0 || oy >= ores.y) continue;

                    Buffer.MemoryCopy(
                        old + ((long)oz * ores.y + oy) * ores.x + x0 + d.x,
                        field + ((long)z * res.y + y) * res.x + x0,
                        bytes, bytes);
                }
            }
        });
    }

    /// <summary>
    /// Adds the lamp sources to a volume in place, in packed half floats.
    /// </summary>
    internal static unsafe void AddLamps(ulong* dst, int3 res, int[] bricks, ushort[] rgb,
        int3 grid, int3 shift, int3 lo, int3 hi)
    {
        if (bricks == null || rgb == null || bricks.Length == 0) return;

        int nbx = (grid.x + Brick - 1) / Brick;
        int nby = (grid.y + Brick - 1) / Brick;

        // Bricks are split between workers; two bricks covering the same voxel in different chunks
        // would race on it.
        For(bricks.Length, Brick, (a, b) =>
        {
            for (int s = a; s < b; s++)
            {
                int flat = bricks[s];
                // Brick index is x-fastest over a brick grid rounded up to whole bricks per axis.
                int bx = flat % nbx;
                int by = flat / nbx % nby;
                int bz = flat / (nbx * nby);

                // Lamp colours are three halves per voxel, BrickVoxels voxels per brick, in the
                // same order as the bricks list.
                int colour = s * BrickVoxels * 3;
                for (int rz = 0; rz < Brick; rz++)
                {
                    int gz = bz * Brick + rz;
                    int iz = gz + shift.z;
                    // Voxels of a partial edge brick beyond grid are skipped, as are voxels
                    // outside [lo, hi] after the shift.
                    if (gz >= grid.z || iz < lo.z || iz > hi.z) continue;

                    for (int ry = 0; ry < Brick; ry++)
                    {
                        int gy = by * Brick + ry;
                        int iy = gy + shift.y;
                        if (gy >= grid.y || iy < lo.y || iy > hi.y) continue;

                        ulong* line = dst + ((long)iz * res.x * res.y + (long)iy * res.x);
                        int at = colour + (rz * Brick + ry) * Brick * 3;
                        for (int rx = 0; rx < Brick; rx++, at += 3)
                        {
                            int gx = bx * Brick + rx;
                            int ix = gx + shift.x;
                            if (gx >= grid.x || ix < lo.x || ix > hi.x) continue;

                            ushort lr = rgb[at], lg = rgb[at + 1], lb = rgb[at + 2];
                            // An all-zero colour is skipped, which also saves the half-float round
                            // trip.
                            if ((lr | lg | lb) != 0) line[ix] = AddRgb(line[ix], lr, lg, lb);
                        }
                    }
                }
            }
        });
    }

    private static ulong AddRgb(ulong texel, ushort r, ushort g, ushort b)
    {
        float tr = math.f16tof32((uint)texel & 0xFFFF) + math.f16tof32(r);
        float tg = math.f16tof32((uint)(texel >> 16) & 0xFFFF) + math.f16tof32(g);
        float tb = math.f16tof32((uint)(texel >> 32) & 0xFFFF) + math.f16tof32(b);
        // Alpha is kept as it is; only the colour channels gain the lamp light.
        return (texel & 0xFFFF_0000_0000_0000UL) |
            (ulong)math.f32tof16(tr) | (ulong)math.f32tof16(tg) << 16 | (ulong)math.f32tof16(tb) << 32;
    }

    /// <summary>
    /// The lamps on the source-texture volume: unorm8 texels, added and saturated as
    /// bytes.
    /// </summary>
    internal static unsafe void AddLamps32(uint* dst, int3 res, int[] bricks, ushort[] rgb,
        int3 grid, int3 shift, int3 lo, int3 hi)
    {
        if (bricks == null || rgb == null || bricks.Length == 0) return;

        int nbx = (grid.x + Brick - 1) / Brick;
        int nby = (grid.y + Brick - 1) / Brick;

        For(bricks.Length, Brick, (a, b) =>
        {
            for (int s = a; s < b; s++)
            {
                int flat = bricks[s];
                int bx = flat % nbx;
                int by = flat / nbx % nby;
                int bz = flat / (nbx * nby);

                int colour = s * BrickVoxels * 3;
                for (int rz = 0; rz < Brick; rz++)
                {
                    int gz = bz * Brick + rz;
                    int iz = gz + shift.z;
                    if (gz >= grid.z || iz < lo.z || iz > hi.z) continue;

                    for (int ry = 0; ry < Brick; ry++)
                    {
                        int gy = by * Brick + ry;
                        int iy = gy + shift.y;
                        if (gy >= grid.y || iy < lo.y || iy > hi.y) continue;

                        uint* line = dst + ((long)iz * res.x * res.y + (long)iy * res.x);
                        int at = colour + (rz * Brick + ry) * Brick * 3;
                        for (int rx = 0; rx < Brick; rx++, at += 3)
                        {
                            int gx = bx * Brick + rx;
                            int ix = gx + shift.x;
                            if (gx >= grid.x || ix < lo.x || ix > hi.x) continue;

                            ushort lr = rgb[at], lg = rgb[at + 1], lb = rgb[at + 2];
                            if ((lr | lg | lb) == 0) continue;

                            uint t = line[ix];
                            // Half-float lamp light is scaled to 0..255, added to the byte channel
                            // and saturated; alpha in the top byte is kept.
                            line[ix] = (t & 0xFF00_0000u) |
                                Unorm((int)(t & 0xFF) + math.f16tof32(lr) * 255f) |
                                Unorm((int)((t >> 8) & 0xFF) + math.f16tof32(lg) * 255f) << 8 |
                                Unorm((int)((t >> 16) & 0xFF) + math.f16tof32(lb) * 255f) << 16;
                        }
                    }
                }
            }
        });
    }

    internal static uint[] Packed32(Color skyColor)
    {
        uint[] table = new uint[256];
        for (int a = 0; a < 256; a++)
            table[a] = Unorm(skyColor.r * a) | Unorm(skyColor.g * a) << 8 |
                Unorm(skyColor.b * a) << 16 | (uint)a << 24;
        return table;
    }

    private static uint Unorm(float v) => (uint)Math.Max(0, Math.Min(255, RoundToInt(v)));

    internal static unsafe void FromField32(uint* dst, byte* alpha, int count, uint[] packed) =>
        For(count, 1 << 16, (a, b) =>
        {
            for (int i = a; i < b; i++) dst[i] = packed[alpha[i]];
        });

    /// <summary>
    /// Trilinear resample of an old holding into a new one; new voxels that fall
    /// outside the old holding on any axis get the sky.
    /// </summary>
    internal static unsafe void ResampleUnion(ulong* dst, int3 res, float3 offset, float spacing,
        ulong* src, int3 orig, float3 origOffset, float origSpacing, ulong sky)
    {
        var ax = new Axis(res.x, offset.x, spacing, 0f, orig.x, origOffset.x, origSpacing);
        var ay = new Axis(res.y, offset.y, spacing, 0f, orig.y, origOffset.y, origSpacing);
        var az = new Axis(res.z, offset.z, spacing, 0f, orig.z, origOffset.z, origSpacing);

        For(res.z, 1, (a, b) =>
        {
            for (int z = a; z < b; z++)
            {
                for (int y = 0; y < res.y; y++)
                {
                    ulong* cell = dst + ((long)z * res.x * res.y + (long)y * res.x);
                    // A row whose y or z misses the old holding is filled with sky as a whole,
                    // with no sampling.
                    if (!az.In[z] || !ay.In[y]) { Fill(cell, res.x, sky); continue; }

                    for (int x = 0; x < res.x; x++)
                        cell[x] = ax.In[x] ? Sample(src, orig, ax, x, ay, y, az, z) : sky;
                }
            }
        });
    }

    /// <summary>
    /// The same resample over a block only, with the old holding moved by
    /// <paramref name="move"/>; everything outside the block, and every voxel outside
    /// the old holding, stays as it is.
    /// </summary>
    internal static unsafe void ResampleBlock(ulong* dst, int3 res, float3 offset, float spacing,
        ulong* src, int3 orig, float3 origOffset, float origSpacing, float3 move, int3 lo, int3 hi)
    {
        // An empty block on any axis does nothing.
        if (math.any(hi < lo)) return;

        var ax = new Axis(res.x, offset.x, spacing, move.x, orig.x, origOffset.x, origSpacing);
        var ay = new Axis(res.y, offset.y, spacing, move.y, orig.y, origOffset.y, origSpacing);
        var az = new Axis(res.z, offset.z, spacing, move.z, orig.z, origOffset.z, origSpacing);

        For(hi.z - lo.z + 1, 1, (a, b) =>
        {
            for (int zi = a; zi < b; zi++)
            {
                int z = lo.z + zi;
                if (!az.In[z]) continue;

                for (int y = lo.y; y <= hi.y; y++)
                {
                    if (!ay.In[y]) continue;

                    ulong* cell = dst + ((long)z * res.x * res.y + (long)y * res.x);
                    for (int x = lo.x; x <= hi.x; x++)
                        if (ax.In[x]) cell[x] = Sample(src, orig, ax, x, ay, y, az, z);
                }
            }
        });
    }

    /// <summary>
    /// Trilinear resample of one new voxel out of the packed source, lerping the texel
    /// as four halves: x, then y, then z.
    /// </summary>
    private static unsafe ulong Sample(ulong* src, int3 orig, Axis ax, int x, Axis ay, int y, Axis az, int z)
    {
        long ox = orig.x, plane = (long)orig.x * orig.y;

        int x0 = ax.Lo[x], x1 = ax.Hi[x];
        int y0 = ay.Lo[y], y1 = ay.Hi[y];
        int z0 = az.Lo[z], z1 = az.Hi[z];

        long gy0 = y0 * ox, gy1 = y1 * ox;
        long gz0 = z0 * plane, gz1 = z1 * plane;
        float xw = ax.W[x], yw = ay.W[y];

        // Each corner pair is blended on all four halves, alpha included.
        float4 g00 = math.lerp(Half4(src[gz0 + gy0 + x0]), Half4(src[gz0 + gy0 + x1]), xw);
        float4 g01 = math.lerp(Half4(src[gz0 + gy1 + x0]), Half4(src[gz0 + gy1 + x1]), xw);
        float4 r0 = math.lerp(g00, g01, yw);
        float4 g10 = math.lerp(Half4(src[gz1 + gy0 + x0]), Half4(src[gz1 + gy0 + x1]), xw);
        float4 g11 = math.lerp(Half4(src[gz1 + gy1 + x0]), Half4(src[gz1 + gy1 + x1]), xw);
        float4 r1 = math.lerp(g10, g11, yw);

        float4 v = math.lerp(r0, r1, az.W[z]);
        return (ulong)math.f32tof16(v.x) | (ulong)math.f32tof16(v.y) << 16 |
            (ulong)math.f32tof16(v.z) << 32 | (ulong)math.f32tof16(v.w) << 48;
    }

    private static float4 Half4(ulong v) => new(
        math.f16tof32((uint)v & 0xFFFF),
        math.f16tof32((uint)(v >> 16) & 0xFFFF),
        math.f16tof32((uint)(v >> 32) & 0xFFFF),
        math.f16tof32((uint)(v >> 48) & 0xFFFF));

    /// <summary>
    /// One dimension of a resample: for each new coordinate, the two old voxels the
    /// clamped read blends, the blend weight, and whether the coordinate lands inside
    /// the old axis at all.
    /// </summary>
    private sealed class Axis
    {
        internal readonly int[] Lo, Hi;
        internal readonly float[] W;
        internal readonly bool[] In;

        internal Axis(int n, float offset, float spacing, float move, int origN, float origOffset, float origSpacing)
        {
            Lo = new int[n];
            Hi = new int[n];
            W = new float[n];
            In = new bool[n];

            for (int i = 0; i < n; i++)
            {
                // Continuous index into the old axis, with 0 at the centre of old voxel 0. The new
                // coordinate is offset + (i - 0.5) * spacing, shifted by move.
                float f = (offset + (i - 0.5f) * spacing - move - origOffset) / origSpacing + 0.5f;
                // Counts as inside within half an old voxel of either end; the sample is still
                // clamped to the edge voxels below.
                In[i] = f >= -0.5f && f <= origN - 0.5f;

                if (f < 0f) f = 0f;
                if (f > origN - 1) f = origN - 1;
                int lo = (int)f;
                Lo[i] = lo;
                // At the last old voxel both ends are the same, so the weight has no effect.
                Hi[i] = Math.Min(lo + 1, origN - 1);
                W[i] = f - lo;
            }
        }
    }
}
