using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// A CPU copy of the fog volume's alpha field, which other systems sample by world point. The grid is
/// owned here and is disposed by <see cref="Clear"/>.
/// </summary>
internal static class ForgeSkyField
{
    private static NativeArray<byte> _alpha;
    private static int3 _res;
    private static Vector3 _origin;
    private static float _spacing = 5f;
    private static bool _ready;
    private static bool _clampOutside;

    /// <summary>True while a canvas is held.</summary>
    internal static bool Ready => _ready;

    /// <summary>When set, <see cref="TrySample"/> clamps a point outside the grid to the nearest voxel
    /// instead of answering "no value". This can only be set while a canvas is held.</summary>
    internal static bool ClampOutside
    {
        get => _clampOutside;
        // Asking for clamping while no canvas is held leaves it off, and Clear switches it off
        // again.
        set => _clampOutside = value && _ready;
    }

    /// <summary>Takes <paramref name="alpha"/> as the current canvas. The data is R8 bytes (0..255) at
    /// <paramref name="res"/>, with the given origin and voxel spacing. The array is owned from then on
    /// and <see cref="Clear"/> disposes it.</summary>
    internal static void Set(NativeArray<byte> alpha, int3 res, Vector3 origin, float spacing)
    {
        // The old canvas is disposed first. Passing the array that is already held would dispose
        // the one being set.
        Clear();
        _alpha = alpha;
        _res = res;
        _origin = origin;
        _spacing = spacing;
        // A canvas counts as ready only if the array exists and every axis is at least 1. Sampling
        // relies on this to avoid empty grids.
        _ready = alpha.IsCreated && res.x > 0 && res.y > 0 && res.z > 0;
    }

    /// <summary>
    /// Writes the interior of a sub-grid of <paramref name="size"/> into the canvas at
    /// <paramref name="at"/>. <paramref name="margin"/> voxels are dropped on every side. Voxels outside
    /// the canvas are skipped. Returns the number of voxels written, or 0 if nothing was written.
    /// </summary>
    internal static long Patch(NativeArray<byte> sub, int3 size, int3 at, int margin)
    {
        if (!_ready || !sub.IsCreated)
        {
            return 0;
        }

        long n = 0;
        // The margin is trimmed on both ends. A size of 10 with a margin of 2 copies sub indices 2
        // to 7. When twice the margin reaches the size, nothing is copied.
        for (int z = margin; z < size.z - margin; z++)
        {
            int cz = at.z + z;
            if (cz < 0 || cz >= _res.z)
            {
                continue;
            }

            for (int y = margin; y < size.y - margin; y++)
            {
                int cy = at.y + y;
                if (cy < 0 || cy >= _res.y)
                {
                    continue;
                }

                for (int x = margin; x < size.x - margin; x++)
                {
                    int cx = at.x + x;
                    if (cx < 0 || cx >= _res.x)
                    {
                        continue;
                    }

                    // Both grids are laid out with x fastest, then y, then z. The sub index uses
                    // the sub size and the canvas index uses the canvas resolution, so the two
                    // layouts may differ.
                    _alpha[cx + (_res.x * (cy + (_res.y * cz)))] = sub[x + (size.x * (y + (size.y * z)))];
                    n++;
                }
            }
        }

        return n;
    }

    /// <summary>Takes a persistent copy of <paramref name="alpha"/> as the canvas, so the caller keeps
    /// its own array.</summary>
    internal static void SetCopy(NativeArray<byte> alpha, int3 res, Vector3 origin, float spacing)
    {
        // The copy is persistent because the canvas may be held across frames, longer than a
        // temporary allocation could last.
        Set(new NativeArray<byte>(alpha, Allocator.Persistent), res, origin, spacing);
    }

    /// <summary>Returns a persistent copy of the canvas, which the caller must dispose. Returns an empty
    /// array when no canvas is held.</summary>
    internal static NativeArray<byte> Snapshot() => _ready ? new NativeArray<byte>(_alpha, Allocator.Persistent) : default;

    /// <summary>Drops the canvas, so every point reads as "no value" again.</summary>
    internal static void Clear()
    {
        if (_alpha.IsCreated)
        {
            _alpha.Dispose();
        }

        _ready = false;
        _clampOutside = false;
    }

    /// <summary>A read-only pointer into the canvas, or null when no canvas is held. <see cref="Grid"/>
    /// gives the matching geometry.</summary>
    internal static unsafe byte* UnsafePtr() =>
        _ready ? (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(_alpha) : null;

    /// <summary>Gives the canvas's geometry and returns whether a canvas is held.</summary>
    internal static bool Grid(out int3 res, out Vector3 origin, out float spacing)
    {
        res = _res;
        origin = _origin;
        spacing = _spacing;
        return _ready;
    }

    /// <summary>A fingerprint of the canvas's voxels, used to tell an unchanged field from a new one.
    /// Returns 0 when no canvas is held. <paramref name="res"/> receives the canvas's resolution.</summary>
    internal static unsafe ulong Fingerprint(out int3 res)
    {
        res = _res;
        return _ready ? VolumeFingerprint.Of((byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(_alpha), _res, 1) : 0UL;
    }

    /// <summary>The canvas's alpha at a world point, where 0 is open air and 1 is solid. It uses the
    /// nearest voxel and never clamps. Returns false when no canvas is held or the point is outside the
    /// grid.</summary>
    internal static bool TryGet(Vector3 world, out float alpha)
    {
        // alpha starts at 1 (solid), so a failed lookup that a caller ignores still reads as
        // solid.
        alpha = 1f;
        if (!_ready)
        {
            return false;
        }

        // FloorToInt maps a point to the voxel whose cell contains it. With spacing 5 and origin
        // 0, x = 12 falls in voxel 2. Points just below the origin give -1 and are treated as
        // outside.
        var g = (world - _origin) / _spacing;
        int x = Mathf.FloorToInt(g.x);
        int y = Mathf.FloorToInt(g.y);
        int z = Mathf.FloorToInt(g.z);
        if (x < 0 || y < 0 || z < 0 || x >= _res.x || y >= _res.y || z >= _res.z)
        {
            return false;
        }

        alpha = _alpha[(z * _res.y + y) * _res.x + x] / 255f;
        return true;
    }

    /// <summary>The canvas's alpha at a world point, using the nearest voxel. Returns false when no canvas
    /// is held. A point outside the grid is clamped to the nearest voxel while <see cref="ClampOutside"/>
    /// is set; otherwise it returns false.</summary>
    internal static bool TrySample(Vector3 world, out float alpha)
    {
        alpha = 1f;
        if (!_ready)
        {
            return false;
        }

        var g = (world - _origin) / _spacing;
        int x = Mathf.FloorToInt(g.x);
        int y = Mathf.FloorToInt(g.y);
        int z = Mathf.FloorToInt(g.z);
        if (x < 0 || y < 0 || z < 0 || x >= _res.x || y >= _res.y || z >= _res.z)
        {
            if (!_clampOutside)
            {
                return false;
            }

            // Clamping picks the nearest edge voxel on each axis separately, so a point beyond a
            // corner reads the corner voxel.
            x = math.clamp(x, 0, _res.x - 1);
            y = math.clamp(y, 0, _res.y - 1);
            z = math.clamp(z, 0, _res.z - 1);
        }

        alpha = _alpha[(z * _res.y + y) * _res.x + x] / 255f;
        return true;
    }
}
