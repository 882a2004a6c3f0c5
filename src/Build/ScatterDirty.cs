/*
 * Records rectangles on the x/z plane and answers whether a queried rectangle lies within a reach
 * of any mark that still counts. Each mark keeps its bounds, an optional source id and a sequence
 * number, stored at one shared index across three lists. Add files a mark under each 16-unit cell
 * it covers, Near probes the cells around a query, and Prune drops old marks and rebuilds the
 * grid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    // Whether a layer was placed next to anything that changed.
    //
    // The marks live in a horizontal grid so the question is cheap even when many marks
    // were added and a scatter asks about each of its cells. Marks that span too many
    // cells are kept in a separate list and always checked.
    internal sealed class ScatterDirty
    {
        /// <summary>
        /// Cellf floors coordinates by this edge, so -1 falls in cell -1 and 31.9 in cell 1.
        /// </summary>
        private const float Cell = 16f;
        /// <summary>
        /// A mark of 1024 by 1024 units fills 64 × 64 = 4096 cells and stays in the grid; a larger
        /// one goes to _big.
        /// </summary>
        private const int MaxCells = 4096;

        /// <summary>
        /// Each mark is stored as (minX, minZ, maxX, maxZ). Its index is the id held by _big and
        /// the grid lists, and _source and _seq use the same index.
        /// </summary>
        private readonly List<Vector4> _rects = new List<Vector4>();
        private readonly List<int> _source = new List<int>();
        private readonly List<int> _seq = new List<int>();
        private readonly List<int> _big = new List<int>();
        /// <summary>
        /// Maps a packed cell key to the ids of the marks overlapping that cell, so a mark spanning
        /// several cells appears in each of their lists.
        /// </summary>
        private readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>();

        /// <summary>
        /// Starts at 1 and Prune never resets it, so the numbers of kept marks stay comparable with
        /// those of later marks.
        /// </summary>
        internal int NextSeq { get; private set; } = 1;
        internal int Count { get { return _rects.Count; } }

        // Everything below this mark may already have been pruned.
        internal int FloorSeq { get; private set; }

        internal void Add(Bounds b, int source = -1)
        {
            Add(b.min.x, b.min.z, b.max.x, b.max.z, source, NextSeq++);
        }

        private void Add(float x0, float z0, float x1, float z1, int source, int seq)
        {
            // Such a mark is dropped without taking an id, although the public Add has already
            // advanced NextSeq.
            if (float.IsNaN(x0) || float.IsNaN(z0) || float.IsInfinity(x1 - x0) || float.IsInfinity(z1 - z0))
            {
                return;
            }
            int id = _rects.Count;
            _rects.Add(new Vector4(x0, z0, x1, z1));
            _source.Add(source);
            _seq.Add(seq);
            long cx0 = Cellf(x0), cz0 = Cellf(z0), cx1 = Cellf(x1), cz1 = Cellf(z1);
            // Example: x 0..40 and z 0..10 give cells 0..2 by 0..0, which is three cells.
            if ((cx1 - cx0 + 1) * (cz1 - cz0 + 1) > MaxCells)
            {
                _big.Add(id);
                return;
            }
            for (long x = cx0; x <= cx1; x++)
            {
                for (long z = cz0; z <= cz1; z++)
                {
                    long key = Key(x, z);
                    List<int> list;
                    if (!_grid.TryGetValue(key, out list))
                    {
                        _grid[key] = list = new List<int>(2);
                    }
                    list.Add(id);
                }
            }
        }

        // `sees` says whether a mark's source is still there; marks without a source always
        // count. Only marks at or after `since` are considered.
        internal bool Near(float x0, float z0, float x1, float z1, float reach, Func<int, bool> sees,
            int since)
        {
            foreach (int i in _big)
            {
                if (Counts(i, sees, since) && Distance(_rects[i], x0, z0, x1, z1) <= reach)
                {
                    return true;
                }
            }
            // Widening the query by reach on each side takes in every cell that could hold a mark
            // within that distance.
            long cx0 = Cellf(x0 - reach), cz0 = Cellf(z0 - reach);
            long cx1 = Cellf(x1 + reach), cz1 = Cellf(z1 + reach);
            // When the query spans more cells than there are marks, scanning all marks is cheaper
            // than probing each cell. For example, three marks and a 3×2 cell query scan the three
            // marks.
            if ((cx1 - cx0 + 1) * (cz1 - cz0 + 1) > Mathf.Min(MaxCells, _rects.Count))
            {
                for (int i = 0; i < _rects.Count; i++)
                {
                    if (Counts(i, sees, since) && Distance(_rects[i], x0, z0, x1, z1) <= reach)
                    {
                        return true;
                    }
                }
                return false;
            }
            for (long x = cx0; x <= cx1; x++)
            {
                for (long z = cz0; z <= cz1; z++)
                {
                    List<int> list;
                    if (!_grid.TryGetValue(Key(x, z), out list))
                    {
                        continue;
                    }
                    foreach (int i in list)
                    {
                        if (Counts(i, sees, since) && Distance(_rects[i], x0, z0, x1, z1) <= reach)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        internal void Prune(int below)
        {
            if (below <= FloorSeq)
            {
                return;
            }
            // Raising the floor first makes any later call with the same or a lower value return
            // at once.
            FloorSeq = below;
            // The lists are copied because re-adding goes through Add, which appends to the lists
            // being rebuilt. Kept marks get new ids but keep their source and sequence.
            var rects = new List<Vector4>(_rects);
            var src = new List<int>(_source);
            var seq = new List<int>(_seq);
            _rects.Clear();
            _source.Clear();
            _seq.Clear();
            _big.Clear();
            _grid.Clear();
            for (int i = 0; i < rects.Count; i++)
            {
                if (seq[i] >= below)
                {
                    Add(rects[i].x, rects[i].y, rects[i].z, rects[i].w, src[i], seq[i]);
                }
            }
        }

        // Gap between a mark and the queried rect; zero where they overlap.
        private static float Distance(Vector4 r, float x0, float z0, float x1, float z1)
        {
            // The gap on each axis is zero when the ranges overlap. For example, a mark at x 0..10
            // and a query at x 13..20 give max(0-20, 13-10) = 3.
            float gx = Mathf.Max(0f, Mathf.Max(r.x - x1, x0 - r.z));
            float gz = Mathf.Max(0f, Mathf.Max(r.y - z1, z0 - r.w));
            return Mathf.Sqrt(gx * gx + gz * gz);
        }

        private bool Counts(int i, Func<int, bool> sees, int since)
        {
            // The sequence test applies to every mark. A null predicate or a negative source
            // counts the mark without calling sees.
            return _seq[i] >= since && (sees == null || _source[i] < 0 || sees(_source[i]));
        }

        private static long Cellf(float v) { return (long)Math.Floor(v / Cell); }

        private static long Key(long x, long z)
        {
            // Both coordinates are offset before x is packed into the high 32 bits and z into the
            // low 32, so negative cells still get distinct keys.
            return (x + 0x40000000L) << 32 | ((z + 0x40000000L) & 0xFFFFFFFFL);
        }
    }
}
