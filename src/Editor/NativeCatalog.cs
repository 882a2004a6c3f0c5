/*
 * Builds a cached list of selectable objects of the base map by walking the MapHandler's children,
 * and tags each one with a segment slot, a placement group and its original pose. The position of
 * an entry in Entries is its index, and IndexOf, Tag and every spec method use that index.
 * ByTransform maps each entry's transform back to it. Edits are stored as NativeSpec records in
 * map.Natives, matched by the entry's full path. Reset, ApplyOne, SetHidden and ApplyInEditor
 * bring the live objects back in line with those records or with the recorded originals. Ensure
 * rebuilds the list when the MapHandler instance changes or the list is empty.
 */
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Format;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Peak;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Editor
{
    // Every rendered object of the base map that can be selected and edited,
    // with its segment and original pose. Built lazily per map handler.
    internal static class NativeCatalog
    {
        internal sealed class Entry
        {
            internal GameObject Go;
            internal string Path;
            internal string Name;
            internal int Segment;
            internal Vector3 OrigScale;
            internal bool OrigActive;
            // Original pose, kept relative to the parent when there is one.
            internal Transform Parent;
            internal Vector3 LocalPos;
            internal Quaternion LocalRot;
            /// <summary>
            /// Recomputed through the parent on each read, so if the parent moves, the original
            /// position moves with it.
            /// </summary>
            internal Vector3 OrigPos { get { return Parent != null ? Parent.TransformPoint(LocalPos) : LocalPos; } }
            internal Quaternion OrigRot { get { return Parent != null ? Parent.rotation * LocalRot : LocalRot; } }
            /// <summary>
            /// Example: parent at (10,0,0) with no rotation and world position (12,0,0) stores
            /// LocalPos (2,0,0).
            /// </summary>
            internal void SetOriginal(Vector3 worldPos, Quaternion worldRot)
            {
                if (Parent != null)
                {
                    LocalPos = Parent.InverseTransformPoint(worldPos);
                    LocalRot = Quaternion.Inverse(Parent.rotation) * worldRot;
                }
                else
                {
                    LocalPos = worldPos;
                    LocalRot = worldRot;
                }
            }
            // Below a PropSpawner / LevelGenStep.
            internal bool Spawned;
            // Placement unit: the name of the topmost object below a segment
            // root, a biome or the map.
            internal string Group;
        }

        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Transform of each entry mapped to its index in Entries.
        /// </summary>
        private static readonly Dictionary<Transform, int> ByTransform = new Dictionary<Transform, int>();
        private static MapHandler _builtFor;
        /// <summary>
        /// Segment parent transforms mapped to their slot. This map is rebuilt on each scan, and
        /// Invalidate leaves it untouched.
        /// </summary>
        private static readonly Dictionary<Transform, int> _rootSegments = new Dictionary<Transform, int>();

        /// <summary>
        /// Reading All triggers Ensure, so the list may be rebuilt on access.
        /// </summary>
        internal static IReadOnlyList<Entry> All { get { Ensure(); return Entries; } }
        internal static int Count { get { return All.Count; } }
        /// <summary>
        /// Slot given to the nadir parent and the void biome; the coverage log prints it as S100.
        /// </summary>
        internal const int NadirSegment = 99;

        internal static void Invalidate()
        {
            Entries.Clear();
            ByTransform.Clear();
            _builtFor = null;
        }

        internal static void Ensure()
        {
            MapHandler handler = Singleton<MapHandler>.Instance;
            // Skips null lists, null segments, segments whose parent access throws, and roots
            // already recorded; the first slot found for a root is kept.
            System.Action<MapHandler.MapSegment[]> take = list =>
            {
                if (list == null)
                {
                    return;
                }
                foreach (MapHandler.MapSegment segment in list)
                {
                    GameObject root = null;
                    try { root = segment != null ? segment._segmentParent : null; } catch { }
                    if (root == null || _rootSegments.ContainsKey(root.transform))
                    {
                        continue;
                    }
                    _rootSegments[root.transform] = NativeStripper.SlotOf(root.transform, handler);
                }
            };

            if (handler == null)
            {
                Invalidate();
                return;
            }
            // An existing list is reused only for the same handler. A map that yields no entries
            // is scanned again on every call.
            if (_builtFor == handler && Entries.Count > 0)
            {
                return;
            }
            Entries.Clear();
            ByTransform.Clear();
            _builtFor = handler;
            Stopwatch stopwatch = Stopwatch.StartNew();

            _rootSegments.Clear();
            take(handler.segments);
            take(handler.variantSegments);
            // The nadir parent and the void biome are outside the MapHandler
            // lists.
            GameObject nadirParent = SegmentFocus.NadirParent();
            // These assignments overwrite any slot that the segment lists gave the same
            // transforms.
            if (nadirParent != null)
            {
                _rootSegments[nadirParent.transform] = NadirSegment;
            }
            Peak.VoidBiome voidBiome = Peak.VoidBiome.instance;
            if (voidBiome != null)
            {
                _rootSegments[voidBiome.transform] = NadirSegment;
            }

            Transform map = handler.transform;
            // The walk starts at segment -1, so objects outside every root and biome keep segment
            // -1.
            for (int i = 0; i < map.childCount; i++)
            {
                Collect(map.GetChild(i), map, -1, map, false, "");
            }

            stopwatch.Stop();
            var coverage = Entries.GroupBy(e => e.Segment).OrderBy(g => g.Key)
                .Select(g => string.Format("S{0}={1}", g.Key + 1, g.Count()));
            Plugin.Trace(string.Format("[Forge/Editor] Insel-Objekte: {0} Einheiten in {1} ms ({2}).",
                Entries.Count, stopwatch.ElapsedMilliseconds, string.Join(", ", coverage.ToArray())));
        }

        private static void Collect(Transform t, Transform segmentRoot, int segment, Transform mapRoot, bool spawned, string group)
        {
            // The editor's own objects, and any object carrying a ForgeTag, are skipped together
            // with their whole subtree.
            if (t.name == "LorviNex" || t.name == "LorviNex_Templates" || t.name == "LorviNex_SceneTemplates"
                || t.GetComponent<ForgeTag>() != null)
            {
                return;
            }
            if (NativeStripper.IsGone(t))
            {
                return; // already removed from the run
            }
            // Only spawn roots (the MapHandler segment parents) may set a new
            // segment.
            bool isRoot = _rootSegments.TryGetValue(t, out int rootSegment);
            // A biome counts even when it is also a root; the root branch is checked first and
            // wins.
            bool isBiome = t.GetComponent<Biome>() != null;
            if (isRoot)
            {
                segment = rootSegment;
                group = "";
            }
            else if (segment < 0 && isBiome)
            {
                // A biome outside every segment root looks up its slot itself.
                segment = NativeStripper.SlotOf(t, Singleton<MapHandler>.Instance);
                group = "";
            }
            else if (string.IsNullOrEmpty(group) && t.parent != null && (_rootSegments.ContainsKey(t.parent) || t.parent.GetComponent<Biome>() != null || t.parent == mapRoot))
            {
                // Direct child of a segment root, a biome or the map: its
                // name marks the placement unit.
                group = t.name;
            }

            // Campfires, spawn points and respawn chests are left out together with everything
            // below them.
            if (t.GetComponent<Campfire>() != null || t.GetComponent<SpawnPoint>() != null || t.GetComponent<RespawnChest>() != null)
            {
                return;
            }
            if (t.GetComponent<PropSpawner>() != null || t.GetComponent<LevelGenStep>() != null)
            {
                spawned = true; // propagate to the whole subtree
            }
            bool hasHazardScript = t.GetComponent<SwingingAxe>() != null || t.GetComponent<SpikeRoller>() != null || t.GetComponent<SpikeTrap>() != null;
            Renderer renderer = t.GetComponent<Renderer>();
            // Segment roots, biome transforms and the map itself are never
            // entries; their children may be.
            if (t != mapRoot && !isRoot && !isBiome
                && (hasHazardScript || renderer != null || t.GetComponent<LODGroup>() != null))
            {
                // A bounds diagonal over 200 units marks the object as too large to select.
                if (renderer != null && renderer.bounds.size.magnitude > 200f)
                {
                    // A map-spanning renderer is not selectable; its children
                    // still are.
                    for (int i = 0; i < t.childCount; i++)
                    {
                        Collect(t.GetChild(i), segmentRoot, segment, mapRoot, spawned, group);
                    }
                    return;
                }
                // An object with renderers that are all disabled is dropped with its subtree. An
                // object with no renderers at all, such as one with only a hazard script or an
                // LODGroup, is kept.
                if (t.GetComponentsInChildren<Renderer>(true).Length > 0 && t.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled))
                {
                    return; // every renderer below is disabled
                }
                // Full path from the map root: the leaf name alone is not
                // unique.
                string path = NativeOverrides.PathOf(t, mapRoot);
                Entry entry = new Entry
                {
                    Go = t.gameObject, Path = path, Name = t.name, Segment = segment,
                    Spawned = spawned,
                    Group = string.IsNullOrEmpty(group) ? t.name : group,
                    Parent = t.parent,
                    OrigScale = t.localScale, OrigActive = t.gameObject.activeSelf
                };
                // The live pose is the default; an original recorded under the same path replaces
                // it, so a catalog rebuilt after an edit still restores to the first pose.
                entry.SetOriginal(t.position, t.rotation);
                if (NativeOverrides.Originals.TryGetValue(path, out (Vector3, Quaternion, Vector3, bool) recorded))
                {
                    entry.SetOriginal(recorded.Item1, recorded.Item2); // saved original spot
                    entry.OrigScale = recorded.Item3;
                    entry.OrigActive = recorded.Item4;
                }
                // The index is Count taken before Add, which equals the entry's position in the
                // list.
                ByTransform[t] = Entries.Count;
                Entries.Add(entry);
                return;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), segmentRoot, segment, mapRoot, spawned, group);
            }
        }

        internal static Entry Get(int index)
        {
            // Any index outside the list, including -1, returns null.
            return index >= 0 && index < All.Count ? Entries[index] : null;
        }

        internal static GameObject Object(int index)
        {
            Entry entry = Get(index);
            return entry != null ? entry.Go : null;
        }

        // First cataloged ancestor of a collider hit; unknown hits return -1.
        internal static int IndexOf(Collider collider)
        {
            if (collider == null)
            {
                return -1;
            }
            Ensure();
            Transform t = collider.transform;
            while (t != null)
            {
                if (ByTransform.TryGetValue(t, out int index))
                {
                    return index;
                }
                t = t.parent;
            }
            return -1;
        }

        internal static ForgeTag Tag(int index)
        {
            GameObject go = Object(index);
            // The tag's marker is left at the Attach default.
            return go != null ? ForgeTag.Attach(go, ForgeTag.Kind.Native, index) : null;
        }

        internal static NativeSpec SpecOf(PeakMap map, int index, bool create)
        {
            Entry entry = Get(index);
            if (map == null || entry == null)
            {
                return null;
            }
            // The list is created on demand even when no spec is added.
            map.Natives = map.Natives ?? new List<NativeSpec>();
            NativeSpec spec = Find(map.Natives, entry.Path);
            if (spec == null && create)
            {
                // The new spec copies the current transform, rounded by V, with rotation as Euler
                // angles in degrees, and stores the original position.
                spec = new NativeSpec
                {
                    Path = entry.Path, Name = entry.Name, Segment = entry.Segment,
                    Pos = V(entry.Go.transform.position),
                    Rot = V(entry.Go.transform.rotation.eulerAngles),
                    Scale = V(entry.Go.transform.localScale),
                    Hidden = !entry.Go.activeSelf,
                    Orig = V(entry.OrigPos)
                };
                map.Natives.Add(spec);
            }
            return spec;
        }

        internal static bool IsChanged(PeakMap map, int index)
        {
            Entry entry = Get(index);
            // Any spec for the path counts as a change, even one equal to the original pose.
            return entry != null && map != null && map.Natives != null && Find(map.Natives, entry.Path) != null;
        }

        /// <summary>
        /// A linear search by path that returns the first match.
        /// </summary>
        private static NativeSpec Find(List<NativeSpec> natives, string path)
        {
            foreach (NativeSpec candidate in natives)
            {
                if (candidate.Path == path)
                {
                    return candidate;
                }
            }
            return null;
        }

        internal static void Reset(PeakMap map, int index)
        {
            Entry entry = Get(index);
            if (entry == null || map == null || map.Natives == null)
            {
                return;
            }
            // RemoveAll drops every spec with this path, including duplicates, before the object
            // is restored.
            map.Natives.RemoveAll(n => n.Path == entry.Path);
            RestoreOriginal(entry);
        }

        private static void RestoreOriginal(Entry entry)
        {
            if (entry.Go == null)
            {
                return;
            }
            entry.Go.transform.position = entry.OrigPos;
            entry.Go.transform.rotation = entry.OrigRot;
            entry.Go.transform.localScale = entry.OrigScale;
            // SetActive is called only when the active flag differs from the original.
            if (entry.Go.activeSelf != entry.OrigActive)
            {
                entry.Go.SetActive(entry.OrigActive);
            }
        }

        // Every entry back to its original pose, then all overrides of the
        // map applied again.
        internal static void ApplyInEditor(PeakMap map)
        {
            if (map == null)
            {
                return;
            }
            Ensure();
            foreach (Entry entry in Entries)
            {
                RestoreOriginal(entry);
            }
            MapHandler handler = Singleton<MapHandler>.Instance;
            if (handler != null)
            {
                // The report passed here is created fresh and not read afterwards.
                NativeOverrides.Apply(map, handler, new BuildReport());
            }
        }

        // Hides or shows entries through their specs; showing an entry whose
        // spec has no position drops the spec. Returns the number changed.
        internal static int SetHidden(PeakMap map, IEnumerable<int> indices, bool hidden)
        {
            int count = 0;
            foreach (int index in indices)
            {
                Entry entry = Get(index);
                if (entry == null || entry.Go == null)
                {
                    continue;
                }
                // A spec is created only when hiding, or when one already exists. Showing an entry
                // that has no spec skips it and does not count it.
                NativeSpec spec = SpecOf(map, index, hidden || IsChanged(map, index));
                if (spec == null)
                {
                    continue;
                }
                // A spec without a position exists only to hide the object, so showing it removes
                // the spec and puts the object back.
                if (!hidden && spec.Pos == null)
                {
                    map.Natives.Remove(spec);
                    RestoreOriginal(entry);
                }
                else
                {
                    spec.Hidden = hidden;
                    ApplyOne(map, index);
                }
                count++;
            }
            return count;
        }

        internal static void ApplyOne(PeakMap map, int index)
        {
            Entry entry = Get(index);
            if (entry == null || entry.Go == null)
            {
                return;
            }
            // With no spec, the object returns to its original pose; otherwise the override is
            // applied to the live transform.
            NativeSpec spec = SpecOf(map, index, false);
            if (spec == null)
            {
                RestoreOriginal(entry);
                return;
            }
            NativeOverrides.ApplyTo(entry.Go.transform, spec);
        }

        private static float[] V(Vector3 v)
        {
            return new[] { R(v.x), R(v.y), R(v.z) };
        }

        /// <summary>
        /// Rounds to two decimals; for example 1.236 becomes 123.6, rounds to 124, and ends as
        /// 1.24.
        /// </summary>
        private static float R(float v)
        {
            return Mathf.Round(v * 100f) / 100f;
        }
    }
}
