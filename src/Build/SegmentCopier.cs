/*
 * Builds whole-root duplicates of base segments from the map's copy specs and keeps them in one
 * shared static list. Apply first records each core slot's original segment and campfire. For each
 * spec it clones the matching island root while the root is inactive, finds the counterparts of
 * those originals inside the clone, and strips other slots' pieces, peak handlers and scene view
 * ids. It then activates the clone and registers it with SegmentPlacer for a slot. Sync makes each
 * copy's segment and campfire follow its base's active state.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    // Complete copies of a segment: the whole island root including its campfire, so each
    // copy hangs off its own fire. Segments and campfires of other slots are removed from
    // the copy unless they sit above the copied segment.
    internal static class SegmentCopier
    {
        /// <summary>
        /// Root is the clone, and Segment and Campfire are the clone's counterparts of the base's
        /// parts. BaseSegment and BaseCampfire are the originals that Sync reads from.
        /// </summary>
        internal sealed class Copy
        {
            internal int Slot;
            internal int BaseSlot;
            internal string Key;
            internal Transform Root;
            internal GameObject Segment;
            internal GameObject Campfire;
            internal GameObject BaseSegment;
            internal GameObject BaseCampfire;
            internal bool Announced;
        }

        /// <summary>
        /// Apply clears this list before rebuilding it, so repeated calls do not pile up entries.
        /// Forget only empties the list.
        /// </summary>
        internal static readonly List<Copy> Copies = new List<Copy>();

        internal static void Forget()
        {
            Copies.Clear();
        }

        internal static int Apply(PeakMap map, MapHandler h)
        {
            Copies.Clear();
            var specs = SegmentChain.Copies(map);
            // With no specs or no segment array, nothing is cloned and the list stays empty.
            if (specs.Count == 0 || h?.segments == null)
            {
                return 0;
            }
            // These are recorded before any cloning, so each copy is matched against the same
            // untouched originals.
            var origSeg = new GameObject[5];
            var origFire = new GameObject[5];
            for (int i = 0; i < 5 && i < h.segments.Length; i++)
            {
                var parts = SegmentOff.Parts(h, i);
                origSeg[i] = parts.parent;
                origFire[i] = parts.campfire;
            }

            int n = 0;
            foreach (CopySpec spec in specs)
            {
                // SegmentChain.Copies passes only specs whose Of names slots 0 to 3, so baseSlot
                // is a valid index into origSeg.
                int baseSlot = SegmentPlacer.SlotOfName(spec.Of);
                // The base's own biome wins, so its route copies its own variant, not
                // whichever root happens to come first.
                SegmentPlacer.RootInfo source = SegmentPlacer.RootsOf(baseSlot)
                    .FirstOrDefault(r => SegmentPlacer.BiomeNameOf(r.Root)
                        == (map.Base.Biomes != null && baseSlot < map.Base.Biomes.Length
                            ? map.Base.Biomes[baseSlot] : null))
                    ?? SegmentPlacer.RootsOf(baseSlot).FirstOrDefault();
                // A spec whose base has no root or no recorded segment is logged and skipped, and
                // it does not count toward the returned number.
                if (source?.Root == null || origSeg[baseSlot] == null)
                {
                    Plugin.Log.LogWarning("[Forge] Kopie " + spec.Key + ": kein Original für " + spec.Of + ".");
                    continue;
                }
                GameObject srcGo = source.Root.gameObject;
                // Cloning an active root fires its Awake and Start before the copy is
                // cleaned up below.
                bool wasActive = srcGo.activeSelf;
                // Instantiate copies the active state, so the clone starts inactive and none of
                // its scripts wake before cleanup. The source's own state is restored right after.
                srcGo.SetActive(false);
                GameObject clone = Object.Instantiate(srcGo, srcGo.transform.parent);
                srcGo.SetActive(wasActive);
                clone.name = spec.Key + " (Forge-Kopie)";
                // This puts the clone at the source's world pose, so it overlaps the original
                // exactly.
                clone.transform.SetPositionAndRotation(srcGo.transform.position, srcGo.transform.rotation);

                // The copy carries no Biome of its own.
                foreach (Biome leftover in clone.GetComponentsInChildren<Biome>(true))
                {
                    Object.DestroyImmediate(leftover);
                }

                var copy = new Copy { BaseSlot = baseSlot, Key = spec.Key, Root = clone.transform,
                    BaseSegment = origSeg[baseSlot], BaseCampfire = origFire[baseSlot] };
                // Every reference is resolved before anything is destroyed, because each destroy
                // shifts the sibling indices that Mirror walks.
                var segRefs = new Transform[5];
                var fireRefs = new Transform[5];
                for (int i = 0; i < 5; i++)
                {
                    segRefs[i] = Mirror(srcGo.transform, clone.transform, origSeg[i]);
                    fireRefs[i] = Mirror(srcGo.transform, clone.transform, origFire[i]);
                }
                copy.Segment = segRefs[baseSlot] != null ? segRefs[baseSlot].gameObject : null;
                copy.Campfire = fireRefs[baseSlot] != null ? fireRefs[baseSlot].gameObject : null;
                for (int i = 0; i < 5; i++)
                {
                    if (i != baseSlot)
                    {
                        // A segment that contains the copied one is kept, since destroying it
                        // would take the copied segment with it. If the copy has no segment, every
                        // other slot's segment found in the clone is removed.
                        if (segRefs[i] != null
                            && !IsAncestorOf(segRefs[i], copy.Segment != null ? copy.Segment.transform : null))
                        {
                            Object.DestroyImmediate(segRefs[i].gameObject);
                        }
                        if (fireRefs[i] != null)
                        {
                            Object.DestroyImmediate(fireRefs[i].gameObject);
                        }
                    }
                }
                // Peak handlers stay with the original only.
                foreach (PeakHandler peak in clone.GetComponentsInChildren<PeakHandler>(true))
                {
                    if (peak != null)
                    {
                        // The whole object holding the handler is removed, not only the component.
                        Object.DestroyImmediate(peak.gameObject);
                    }
                }

                // The clone still carries the original's scene view ids; reset them so they
                // do not collide.
                int rebound = 0;
                foreach (PhotonView v in clone.GetComponentsInChildren<PhotonView>(true))
                {
                    v.sceneViewId = 0;
                    rebound++;
                }

                // The clone is activated only after cleanup, so only the pruned hierarchy wakes.
                clone.SetActive(true);
                // RegisterCopy assigns the slot, and the log below shows it one-based.
                copy.Slot = SegmentPlacer.RegisterCopy(clone.transform, baseSlot, spec.Key);
                Copies.Add(copy);
                n++;
                Plugin.Log.LogInfo(string.Format(
                    "[Forge] Kopie {0} von {1} angelegt (Slot {2}, {3} PhotonViews zurückgesetzt).",
                    spec.Key, spec.Of, copy.Slot + 1, rebound));
            }
            // Aligns the new copies at once with the current state of their bases.
            Sync();
            return n;
        }

        // Walks the path from root to this instance through siblings; instancing clones in
        // order, so the indices select the copy's counterpart.
        private static Transform Mirror(Transform srcRoot, Transform cloneRoot, GameObject original)
        {
            // Returns null when the original is missing or not below srcRoot. The loop detects the
            // second case by reaching a transform with no parent.
            if (original == null)
            {
                return null;
            }
            // Indices are collected leaf first. For example, srcRoot/child 2/child 0 yields [0,
            // 2], which is walked backwards as GetChild(2) then GetChild(0). An original equal to
            // srcRoot yields the clone root itself.
            var path = new List<int>();
            for (Transform t = original.transform; t != null && t != srcRoot; t = t.parent)
            {
                if (t.parent == null)
                {
                    return null;
                }
                path.Add(t.GetSiblingIndex());
            }
            Transform c = cloneRoot;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                // If the clone lacks a child at that index, the result is null rather than a wrong
                // object.
                if (path[i] >= c.childCount)
                {
                    return null;
                }
                c = c.GetChild(path[i]);
            }
            return c;
        }

        private static bool IsAncestorOf(Transform a, Transform t)
        {
            // True when a is t itself or any of t's parents; a null t gives false.
            for (Transform x = t; x != null; x = x.parent)
            {
                if (x == a)
                {
                    return true;
                }
            }
            return false;
        }

        // A copy's segment and campfire follow the active state of its base's.
        internal static void Sync()
        {
            // Copies whose root was destroyed are skipped. Otherwise the state changes only when
            // the two activeSelf values differ.
            foreach (Copy c in Copies)
            {
                if (c.Root == null)
                {
                    continue;
                }
                if (c.Segment != null && c.BaseSegment != null
                    && c.Segment.activeSelf != c.BaseSegment.activeSelf)
                {
                    c.Segment.SetActive(c.BaseSegment.activeSelf);
                }
                if (c.Campfire != null && c.BaseCampfire != null
                    && c.Campfire.activeSelf != c.BaseCampfire.activeSelf)
                {
                    c.Campfire.SetActive(c.BaseCampfire.activeSelf);
                }
            }
        }

        internal static Copy Of(int slot)
        {
            // Returns null when no copy holds the slot.
            return Copies.FirstOrDefault(c => c.Slot == slot);
        }
    }
}
