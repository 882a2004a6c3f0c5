using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using Peak;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Räumt die Originalinsel nach dem Modus jedes Segments (base.stripNative, base.segments):
    /// "props" nimmt die Streuobjekte, "all" lässt nur die Plateaus der Lagerfeuer stehen,
    /// "naked" nimmt später auch die Feuerstellen, das Wetter und ohne Nadir den Abgrund.
    /// Was weggeräumt wurde, wird abgeschaltet und gemerkt (<see cref="IsGone"/>), nie zerstört.
    /// </summary>
    internal static class NativeStripper
    {
        /// <summary>The five native segments in route order; keys of base.segments.</summary>
        private static readonly string[] Names = { "Beach", "Tropics", "Alpine", "Caldera", "TheKiln" };

        /// <summary>Objects switched off for this run.</summary>
        private static readonly HashSet<Transform> Gone = new();

        /// <summary>Ground colliders of native fire places: masked for a content build or stripped for a naked stage.</summary>
        private static readonly List<Collider> FireGround = new();

        internal struct Result
        {
            internal int Renderers;
            internal int Spawners;
        }

        /// <summary>True once the void biome was switched off because the map keeps no nadir.</summary>
        internal static bool VoidStripped { get; private set; }

        internal static IEnumerable<Collider> FireGroundColliders => FireGround;

        /// <summary>The key of a base segment ("Beach" … "TheKiln"); other slots by number.</summary>
        internal static string SegmentName(int slot) =>
            slot >= 0 && slot < Names.Length ? Names[slot] : "Segment" + slot;

        internal static bool IsNaked(string mode) => string.Equals(mode, "naked", StringComparison.OrdinalIgnoreCase);

        /// <summary>The island's ground is gone in this mode: cleared ("all", "naked") or not loaded ("off").</summary>
        internal static bool IslandGone(string mode) =>
            string.Equals(mode, "all", StringComparison.OrdinalIgnoreCase) || IsNaked(mode)
            || string.Equals(mode, SegmentChain.Off, StringComparison.OrdinalIgnoreCase);

        /// <summary>Was this object (or one above it) switched off by the strip?</summary>
        internal static bool IsGone(Transform t)
        {
            for (Transform x = t; x != null; x = x.parent)
                if (Gone.Contains(x)) return true;
            return false;
        }

        /// <summary>
        /// The base slot a scene object belongs to: the segment whose parent or campfire group holds
        /// it (a variant counts for the segment it stands in for); for a container above segment
        /// parents, the first segment inside it. -1 if none.
        /// </summary>
        internal static int SlotOf(Transform t, MapHandler h)
        {
            if (t == null || h?.segments == null) return -1;
            for (Transform x = t; x != null; x = x.parent)
            {
                for (int i = 0; i < h.segments.Length; i++)
                    if (Holds(h.segments[i], x)) return i;
                if (h.variantSegments != null)
                    for (int v = 0; v < h.variantSegments.Length; v++)
                        if (Holds(h.variantSegments[v], x)) return BaseOfVariant(h, v);
            }
            for (int i = 0; i < h.segments.Length; i++)
            {
                GameObject p = ParentOf(h.segments[i]);
                if (p != null && p.transform.IsChildOf(t)) return i;
            }
            return -1;
        }

        private static bool Holds(MapHandler.MapSegment s, Transform x)
        {
            if (s == null) return false;
            GameObject p = ParentOf(s), c = null;
            try { c = s._segmentCampfire; } catch { }
            return p != null && p.transform == x || c != null && c.transform == x;
        }

        private static GameObject ParentOf(MapHandler.MapSegment s)
        {
            try { return s?._segmentParent; } catch { return null; }
        }

        private static int BaseOfVariant(MapHandler h, int v)
        {
            for (int i = 0; i < h.segments.Length; i++)
                if (h.segments[i] != null && h.segments[i].hasVariant && h.segments[i].variantBiomeIndex == v) return i;
            // Without an index the variant stands in for the segment of the same biome.
            for (int i = 0; i < h.segments.Length; i++)
                if (h.segments[i] != null && h.variantSegments[v] != null && h.segments[i]._biome == h.variantSegments[v]._biome) return i;
            return -1;
        }

        // ------------------------------------------------------------------ island

        /// <summary>
        /// Strips each base segment by its mode before the game generates: "props" switches off
        /// the scatter spawners, "all" and "naked" every part of the segment but its campfire group,
        /// spawn point, walls, fog origin and weather (those go later or stay).
        /// </summary>
        internal static Result Apply(BaseSpec spec, MapHandler h, BuildReport report)
        {
            var result = new Result();
            if (spec == null || h?.segments == null) return result;
            Gone.Clear();
            FireGround.Clear();
            VoidStripped = false;
            var done = new HashSet<Transform>();
            for (int slot = 0; slot < Names.Length; slot++)
            {
                string mode = SegmentChain.ModeOf(spec, SegmentName(slot));
                bool props = mode == "props", all = mode == "all" || IsNaked(mode);
                if (!props && !all) continue;
                foreach (MapHandler.MapSegment s in SegmentsOf(h, slot))
                {
                    GameObject parent = ParentOf(s);
                    if (parent == null || !done.Add(parent.transform)) continue;
                    if (all) StripAll(parent.transform, Keep(s), ref result);
                    else StripProps(parent.transform, ref result);
                }
                report?.Info($"Originalinsel {SegmentName(slot)}: {mode}");
            }
            if (result.Renderers > 0 || result.Spawners > 0)
                report?.Info($"Originalinsel geräumt: {result.Renderers} Renderer, {result.Spawners} Spawner aus.");
            return result;
        }

        private static IEnumerable<MapHandler.MapSegment> SegmentsOf(MapHandler h, int slot)
        {
            if (slot >= h.segments.Length) yield break;
            MapHandler.MapSegment s = h.segments[slot];
            if (s == null) yield break;
            yield return s;
            if (h.variantSegments == null) yield break;
            for (int v = 0; v < h.variantSegments.Length; v++)
                if (h.variantSegments[v] != null && BaseOfVariant(h, v) == slot) yield return h.variantSegments[v];
        }

        /// <summary>What a cleared segment keeps standing: its campfire group, reconnect spawn and walls.</summary>
        private static List<Transform> Keep(MapHandler.MapSegment s)
        {
            var keep = new List<Transform>();
            void add(GameObject go) { if (go != null) keep.Add(go.transform); }
            try { add(s._segmentCampfire); } catch { }
            try { if (s.reconnectSpawnPos != null) keep.Add(s.reconnectSpawnPos); } catch { }
            try { add(s.wallNext); add(s.wallPrevious); } catch { }
            return keep;
        }

        /// <summary>Objects the strip never takes: fires, chests, spawn points, fog origins and weather.</summary>
        private static bool Kept(Transform t) =>
            t.GetComponent<Campfire>() != null || t.GetComponent<RespawnChest>() != null || t.GetComponent<SpawnPoint>() != null
            || t.GetComponent<FogSphereOrigin>() != null || MarkerOverrides.IsWeather(t);

        private static void StripAll(Transform node, List<Transform> keep, ref Result result)
        {
            for (int i = 0; i < node.childCount; i++)
            {
                Transform c = node.GetChild(i);
                if (Gone.Contains(c) || keep.Contains(c) || Kept(c)) continue;
                // A node that holds something kept is walked into; everything else goes whole.
                if (keep.Any(k => k.IsChildOf(c)) || HoldsKept(c)) StripAll(c, keep, ref result);
                else SwitchOff(c, ref result);
            }
        }

        private static bool HoldsKept(Transform node)
        {
            foreach (Transform t in node.GetComponentsInChildren<Transform>(true))
                if (t != node && Kept(t)) return true;
            return false;
        }

        /// <summary>The scatter spawners go (the game's pass would fill them again); their objects stay on.</summary>
        private static void StripProps(Transform parent, ref Result result)
        {
            foreach (PropSpawner step in parent.GetComponentsInChildren<PropSpawner>(true))
            {
                if (step == null || IsGone(step.transform)) continue;
                step.Clear();
                UnityEngine.Object.DestroyImmediate(step);
                result.Spawners++;
            }
        }

        private static void SwitchOff(Transform t, ref Result result)
        {
            result.Renderers += t.GetComponentsInChildren<Renderer>(true).Length;
            result.Spawners += t.GetComponentsInChildren<LevelGenStep>(true).Length + t.GetComponentsInChildren<ISpawner>(true).Length;
            // A switched-off step must not generate either: the game's pass walks inactive children too.
            foreach (LevelGenStep step in t.GetComponentsInChildren<LevelGenStep>(true)) UnityEngine.Object.DestroyImmediate(step);
            t.gameObject.SetActive(false);
            Gone.Add(t);
        }

        // ------------------------------------------------------------------ fires

        /// <summary>
        /// A second campfire that leads to the same stage as a kit's fire but belongs to no kit
        /// (a variant's or copy's leftover) would show a fire nobody plays: it is switched off.
        /// </summary>
        internal static int RemoveFireProxies(BuildReport report)
        {
            var kitFires = StageFires.All.Where(k => k.Fire != null).Select(k => k.Fire).ToList();
            if (kitFires.Count == 0) return 0;
            int n = 0;
            foreach (Campfire fire in UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (fire == null || kitFires.Contains(fire) || StageFires.KitOf(fire.transform) != null) continue;
                if (!kitFires.Any(k => k.advanceToSegment == fire.advanceToSegment)) continue;
                if (MarkerOverrides.IsForgeOwned(fire.transform)) continue;
                fire.gameObject.SetActive(false);
                Gone.Add(fire.transform);
                n++;
            }
            if (n > 0) report?.Info($"{n} doppelte Lagerfeuer abgeschaltet.");
            return n;
        }

        /// <summary>
        /// Naked stages lose their plateau: the campfire group's renderers and colliders go, except
        /// the parts of the stage's fire kit (StageFires shows or hides those itself).
        /// </summary>
        internal static int StripFireGroups(PeakMap map, MapHandler h, BuildReport report)
        {
            if (map?.Base == null || h?.segments == null) return 0;
            int n = 0;
            foreach (GameObject group in NakedFireGroups(map, h))
            {
                foreach (Renderer r in group.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled && StageFires.KitOf(r.transform) == null) { r.enabled = false; n++; }
                foreach (Collider c in group.GetComponentsInChildren<Collider>(true))
                {
                    if (StageFires.KitOf(c.transform) != null) continue;
                    if (c.enabled) { c.enabled = false; n++; }
                    if (!FireGround.Contains(c)) FireGround.Add(c);
                }
            }
            if (n > 0) report?.Info($"Feuerstellen nackter Etappen: {n} Teile aus.");
            return n;
        }

        private static IEnumerable<GameObject> NakedFireGroups(PeakMap map, MapHandler h)
        {
            for (int slot = 0; slot < Names.Length; slot++)
            {
                if (SegmentChain.IsOff(map, slot) || !IsNaked(SegmentChain.ModeOf(map.Base, SegmentName(slot)))) continue;
                GameObject group = SegmentOff.Parts(h, slot).campfire;
                if (group != null) yield return group;
            }
        }

        /// <summary>
        /// While the map's content is built, the ground colliders of naked stages' fire places are
        /// switched off, so nothing snaps onto a plateau that is stripped after the game's pass.
        /// Disposing switches them back on.
        /// </summary>
        internal static IDisposable HideFireGroundForContent(PeakMap map, MapHandler h)
        {
            if (map?.Base == null || h?.segments == null) return null;
            var masked = new List<Collider>();
            foreach (GameObject group in NakedFireGroups(map, h))
                foreach (Collider c in group.GetComponentsInChildren<Collider>(true))
                {
                    if (!c.enabled || StageFires.KitOf(c.transform) != null) continue;
                    c.enabled = false;
                    masked.Add(c);
                    if (!FireGround.Contains(c)) FireGround.Add(c);
                }
            if (masked.Count == 0) return null;
            Physics.SyncTransforms();
            return new Restore(masked);
        }

        private sealed class Restore : IDisposable
        {
            private List<Collider> _masked;
            internal Restore(List<Collider> masked) { _masked = masked; }

            public void Dispose()
            {
                if (_masked == null) return;
                foreach (Collider c in _masked) if (c != null) c.enabled = true;
                _masked = null;
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Spawners outside every segment root (under the global parent) that stand on a naked
        /// stage are muted: the stage is empty, its items too.
        /// </summary>
        internal static int StripGlobalSpawns(PeakMap map, MapHandler h, BuildReport report)
        {
            if (map?.Base == null || h == null) return 0;
            var naked = new List<Bounds>();
            for (int slot = 0; slot < Names.Length; slot++)
                if (!SegmentChain.IsOff(map, slot) && IsNaked(SegmentChain.ModeOf(map.Base, SegmentName(slot)))
                    && SegmentPlacer.WorldBounds(slot) is Bounds b)
                    naked.Add(b);
            if (naked.Count == 0) return 0;
            Transform global = h.globalParent != null ? h.globalParent : h.transform;
            int n = 0;
            foreach (Component c in global.GetComponentsInChildren<Component>(true))
            {
                if (c is not ISpawner || IsGone(c.transform) || SlotOf(c.transform, h) >= 0) continue;
                if (MarkerOverrides.IsForgeOwned(c.transform)) continue;
                Vector3 p = c.transform.position;
                if (!naked.Any(b => p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z)) continue;
                if (c is Spawner s) { s.spawnOnStart = false; s.baseSpawnChance = 0f; }
                else UnityEngine.Object.DestroyImmediate(c);
                n++;
            }
            if (n > 0) report?.Info($"{n} globale Spawner auf nackten Etappen stumm.");
            return n;
        }

        // ------------------------------------------------------------------ void

        /// <summary>
        /// Without a kept nadir the void biome below the island is switched off. Early (before the
        /// game's pass) its generation steps go too, so nothing is scattered into it.
        /// </summary>
        internal static bool HideVoid(PeakMap map, BuildReport report, bool early)
        {
            if (EndingPlacer.NadirKept(map)) return false;
            VoidBiome vb = VoidBiome.instance
                ?? UnityEngine.Object.FindObjectsByType<VoidBiome>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
            if (vb == null) return false;
            if (early)
                foreach (LevelGenStep step in vb.GetComponentsInChildren<LevelGenStep>(true)) UnityEngine.Object.DestroyImmediate(step);
            bool was = vb.gameObject.activeSelf;
            vb.gameObject.SetActive(false);
            Gone.Add(vb.transform);
            VoidStripped = true;
            if (was) report?.Info("Abgrund (Nadir) abgeschaltet – die Karte behält ihn nicht.");
            return was;
        }

        // ------------------------------------------------------------------ weather

        /// <summary>The segment a weather zone belongs to: by its parents, else by where it stands.</summary>
        internal static int WeatherSlot(Transform w, MapHandler h)
        {
            if (w == null) return -1;
            int slot = SlotOf(w, h);
            if (slot >= 0) return slot;
            Vector3 p = w.position;
            for (int i = 0; i < Names.Length; i++)
                if (SegmentPlacer.WorldBounds(i) is Bounds b && p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z)
                    return i;
            return -1;
        }

        /// <summary>Does the map strip this game weather zone? Only weather of a naked stage goes.</summary>
        internal static bool WeatherStripped(PeakMap map, Transform w, MapHandler h)
        {
            if (map?.Base == null || w == null) return false;
            int slot = WeatherSlot(w, h);
            return slot >= 0 && slot < Names.Length && IsNaked(SegmentChain.ModeOf(map.Base, SegmentName(slot)));
        }

        /// <summary>Switches off the game's weather on naked stages.</summary>
        internal static int StripWeather(PeakMap map, BuildReport report)
        {
            if (map?.Base == null) return 0;
            MapHandler h = MapHandler.Instance;
            int n = 0;
            foreach (Transform w in MarkerOverrides.Weather())
            {
                if (w == null || !w.gameObject.activeSelf || !WeatherStripped(map, w, h)) continue;
                w.gameObject.SetActive(false);
                Gone.Add(w);
                n++;
            }
            if (n > 0)
            {
                if (report != null) report.Info($"{n} Wetterzone(n) nackter Etappen aus.");
                else Plugin.Trace($"[Forge] {n} Wetterzone(n) nackter Etappen aus.");
            }
            return n;
        }
    }
}
