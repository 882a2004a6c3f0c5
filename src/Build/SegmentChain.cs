using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build
{
    // Where a base's parts sit on the linear route, and which campfire tells the game to move
    // on. The base occupies its position; each copy follows right after it in the order it was
    // registered. Only the last fire of a base's chain advances the game.
    internal static class SegmentChain
    {
        internal const string Off = "off";

        internal static string ModeOf(BaseSpec b, string key)
        {
            if (b == null)
            {
                return "none";
            }
            string m;
            // An explicit per-segment mode wins unless it is blank or "default"; otherwise the
            // base-wide StripNative applies, "none" when unset.
            if (b.Segments != null && b.Segments.TryGetValue(key, out m) && !string.IsNullOrWhiteSpace(m) && m != "default")
            {
                return m.ToLowerInvariant();
            }
            return (b.StripNative ?? "none").ToLowerInvariant();
        }

        internal static bool IsOff(PeakMap map, int baseSlot)
        {
            BaseSpec b = map != null ? map.Base : null;
            // Out-of-range slots and a missing base count as on, never off.
            if (b == null || baseSlot < 0 || baseSlot >= 5)
            {
                return false;
            }
            string m;
            return string.Equals(b.Segments != null && b.Segments.TryGetValue(NativeStripper.SegmentName(baseSlot), out m)
                    && !string.IsNullOrWhiteSpace(m) && m != "default" ? m : b.StripNative, Off,
                StringComparison.OrdinalIgnoreCase);
        }

        internal static List<CopySpec> Copies(PeakMap map)
        {
            var list = new List<CopySpec>();
            if (map?.Base?.Copies == null)
            {
                return list;
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CopySpec c in map.Base.Copies)
            {
                if (c == null)
                {
                    continue;
                }
                int slot = SegmentPlacer.SlotOfName(c.Of ?? "");
                // Only the first four bases can be copied.
                if (slot < 0 || slot >= 4)
                {
                    continue;
                }
                // Keys are trimmed and compared ignoring case; a second copy with an already used
                // key is dropped entirely.
                string key = string.IsNullOrWhiteSpace(c.Key) ? NextKey(map, c.Of) : c.Key.Trim();
                if (seen.Add(key))
                {
                    // Writes the generated key back into the spec, so later NextKey calls see it
                    // as used.
                    c.Key = key;
                    list.Add(c);
                }
            }
            return list;
        }

        internal static string NextKey(PeakMap map, string of)
        {
            int n = 2;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (map?.Base?.Copies != null)
            {
                foreach (CopySpec c in map.Base.Copies)
                {
                    if (c != null && !string.IsNullOrWhiteSpace(c.Key))
                    {
                        used.Add(c.Key);
                    }
                }
            }
            // Numbering starts at 2 because the base counts as the first, giving for example
            // "Beach#2", then "Beach#3".
            while (used.Contains(of + "#" + n))
            {
                n++;
            }
            return of + "#" + n;
        }

        // Every slot of a base's chain, the base first, then its copies in registration order.
        internal static List<int> Stations(int baseSlot)
        {
            var slots = new List<int> { baseSlot };
            for (int i = 0; i < SegmentPlacer.CopyBase.Count; i++)
            {
                if (SegmentPlacer.CopyBase[i] == baseSlot)
                {
                    // Copy slots start at 5, right after the five native segments, in the order
                    // copies were registered.
                    slots.Add(5 + i);
                }
            }
            return slots;
        }

        // The fire of a station: a base segment's own fire, or the first campfire by path
        // under a copy's root.
        internal static Campfire FireOf(int slot)
        {
            MapHandler h = Singleton<MapHandler>.Instance;
            if (slot < 5)
            {
                return h?.segments != null && slot < h.segments.Length
                    ? EndingPlacer.FindFire(h.segments[slot])
                    : null;
            }
            Transform root = SegmentPlacer.RootsOf(slot).FirstOrDefault()?.Root;
            return root != null
                ? root.GetComponentsInChildren<Campfire>(true)
                    .OrderBy(c => MarkerOverrides.PathOf(c.transform))
                    .FirstOrDefault()
                : null;
        }

        internal static int StationOf(Campfire fire)
        {
            if (fire == null)
            {
                return -1;
            }
            int slot = SegmentPlacer.SlotOfTransform(fire.transform);
            if (slot >= 5)
            {
                return slot;
            }
            // A native fire is identified by the segment it advances into minus one; copies are
            // identified by where they sit.
            int advance = (int)fire.advanceToSegment - 1;
            return advance >= 0 && advance < 5 ? advance : slot;
        }

        internal static int LastStation(int baseSlot)
        {
            return Stations(baseSlot).Last();
        }

        // Only the last fire of a chain advances; without any copies every fire does.
        internal static bool ShouldAdvance(Campfire fire)
        {
            if (SegmentPlacer.CopyKeys.Count == 0)
            {
                return true;
            }
            int station = StationOf(fire);
            if (station < 0)
            {
                // Fires outside every chain keep the game's normal behaviour.
                return true;
            }
            int baseSlot = SegmentPlacer.BaseSlotOf(station);
            return LastStation(baseSlot) == station;
        }

        // The last lit fire of a base's chain, or its first fire while none is lit.
        internal static Campfire LastLitFire(int baseSlot)
        {
            Campfire at = null;
            foreach (int s in Stations(baseSlot))
            {
                Campfire f = FireOf(s);
                if (f == null)
                {
                    continue;
                }
                // Later lit fires replace earlier ones, and the first fire found is kept only
                // until a lit one appears.
                if (at == null || f.Lit)
                {
                    at = f;
                }
            }
            return at;
        }

        internal static bool HasCopies { get { return SegmentPlacer.CopyKeys.Count > 0; } }

        // One route: bases in place order, each followed by its copies, off bases after all
        // of them when asked for.
        internal static List<int> PlayOrder(PeakMap map, bool includeOff)
        {
            var run = new List<int>();
            var skipped = new List<int>();
            for (int core = 0; core < 5; core++)
            {
                if (IsOff(map, core))
                {
                    skipped.Add(core);
                    continue;
                }
                // Worked example: with one copy of slot 1 and nothing off, the route is 0, 1, 5,
                // 2, 3, 4.
                run.AddRange(Stations(core));
            }
            if (includeOff)
            {
                run.AddRange(skipped);
            }
            return run;
        }

        // The one-based position of a slot on the route, skipping off bases; 0 if it is not on it.
        internal static int Number(PeakMap map, int slot)
        {
            int n = 0;
            for (int core = 0; core < 5; core++)
            {
                if (IsOff(map, core))
                {
                    continue;
                }
                n++;
                if (core == slot)
                {
                    return n;
                }
                for (int c = 0; c < SegmentPlacer.CopyBase.Count; c++)
                {
                    if (SegmentPlacer.CopyBase[c] != core)
                    {
                        continue;
                    }
                    n++;
                    // Numbers count every station, so in the example above slot 5 is number 3 and
                    // slot 2 is number 4.
                    if (5 + c == slot)
                    {
                        return n;
                    }
                }
            }
            return 0;
        }
    }
}
