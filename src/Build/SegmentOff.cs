using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Schaltet die Segmente ab, die die Karte als aus markiert. Ihre Wurzeln und Container werden deaktiviert. Bleibt ein Gipfel erhalten, fällt alles außer der Gipfel-Sequenz weg.
    /// Spawner und Generierungsschritte dieser Segmente werden entfernt. Ihre Kollider werden abgeschaltet und später wieder eingeschaltet.
    /// Wurzeln, die ein geladenes Segment mitbenutzt, bleiben stehen.
    /// </summary>
    internal static class SegmentOff
    {
        /// <summary>Segmente, die Apply bereits abgeschaltet hat.</summary>
        private static readonly HashSet<int> Done = new();

        /// <summary>Die von HidePhysics abgeschalteten Kollider nicht geladener Segmente.</summary>
        private static readonly List<Collider> Hidden = new();

        /// <summary>Dieselben Kollider als HashSet – HidePhysics prüft, ob einer schon abgeschaltet ist.</summary>
        private static readonly HashSet<Collider> HiddenSet = new();

        /// <summary>
        /// Clears all remembered state without re-enabling colliders; RestorePhysics must run first
        /// if hidden colliders should come back on.
        /// </summary>
        internal static void Forget()
        {
            Done.Clear();
            Hidden.Clear();
            HiddenSet.Clear();
        }

        internal static bool Any(PeakMap map)
        {
            for (int slot = 0; slot < 5; slot++)
            {
                if (SegmentChain.IsOff(map, slot)) return true;
            }
            return false;
        }


        /// <summary>Schaltet Wurzeln und Container der abgeschalteten Segmente aus. Gibt die Zahl der abgeschalteten Teile zurück.</summary>
        internal static int Apply(PeakMap map, MapHandler h, bool afterStartOnly)
        {
            if (map?.Base == null || h == null) return 0;
            // Re-enable colliders hidden by an earlier run first, so Hidden only ever holds
            // colliders from the current map.
            RestorePhysics();                                    // vorangegangener Lauf
            // StartSegment is clamped to the five slots 0..4; with afterStartOnly, slots below it
            // are left as they are.
            int start = Mathf.Clamp(map.Base.StartSegment, 0, 4);
            // The peak is kept only when the helicopter ending is active or the nadir is kept;
            // otherwise every off root is switched off whole.
            bool generate = EndingPlacer.HelicopterActive(map) || EndingPlacer.NadirKept(map);
            int n = 0;
            if (afterStartOnly) MuteSpawners(map, h);
            var done = new HashSet<Transform>();
            for (int slot = 0; slot < 5; slot++)
            {
                if (!SegmentChain.IsOff(map, slot)) continue;
                // Done persists across calls until Forget, so a slot is switched off at most once
                // even if Apply runs repeatedly.
                if (Done.Contains(slot)) continue;
                if (afterStartOnly && slot < start) continue;   // Segmente vor dem Anfang nicht anfassen
                Done.Add(slot);
                foreach (var r in SegmentPlacer.RootsOf(slot))
                {
                    var root = r.Root;
                    // The local set skips roots listed for more than one slot, so each root is
                    // handled once per call.
                    if (root == null) continue;
                    if (!done.Add(root)) { OffSegmentParts(h, slot, quiet: true); continue; }
                    if (SharedWithLoaded(map, h, root, slot))
                    {
                        // Wurzel mit einem geladenen Segment geteilt: Wurzel lassen und nur die eigenen Teile aus
                        n += OffSegmentParts(h, slot, quiet: false);
                    }
                    else
                    {
                        // The segment's own containers are always switched off as well, without
                        // logging, since the root message below covers them.
                        OffSegmentParts(h, slot, quiet: true);
                        var peak = generate
                            ? root.GetComponentsInChildren<PeakHandler>(true).FirstOrDefault()
                            : null;
                        if (peak == null)
                        {
                            root.gameObject.SetActive(false);      // ohne Gipfelkette: die ganze Wurzel aus
                            n++;
                            Plugin.Log.LogInfo("[Forge] Segment " + SegmentPlacer.Name(slot) + " nicht geladen: " + root.name + " aus.");
                        }
                        else
                        {
                            // Der Gipfel bleibt: der Weg vom PeakHandler bis zur Wurzel und die Gipfel-Sequenz bleiben aktiv,
                            // alle übrigen Kinder auf diesem Weg werden deaktiviert, Renderer und Kollider des Wegs abgeschaltet.
                            var keep = new HashSet<Transform>();
                            // Collect the chain from the PeakHandler up to the root; the loop
                            // stops at root.parent so the root itself is included and nothing
                            // above it is touched.
                            for (var t = peak.transform; t != null && t != root.parent; t = t.parent)
                                keep.Add(t);
                            if (peak.peakSequence != null) keep.Add(peak.peakSequence.transform);
                            int deactivated = 0;
                            // Iterate over a copy because keep is only read here, yet ToList fixes
                            // the set before any child is deactivated. The peak sequence is
                            // skipped so its own children and renderers stay untouched.
                            foreach (var area in keep.ToList())
                                 if (area != peak.peakSequence?.transform)
                                {
                                    // Only children that are not on the kept path are switched
                                    // off; checking activeSelf keeps the count to objects this
                                    // call actually deactivated.
                                    foreach (Transform sub in area)
                                        if (!keep.Contains(sub) && sub.gameObject.activeSelf)
                                        {
                                            sub.gameObject.SetActive(false);
                                            deactivated++;
                                        }
                                    // Renderers and colliders on the path objects themselves are
                                    // disabled, because those objects must stay active to keep the
                                    // peak sequence alive beneath them.
                                    foreach (var rdr in area.GetComponents<Renderer>()) rdr.enabled = false;
                                    foreach (var col in area.GetComponents<Collider>()) col.enabled = false;
                                }
                            n++;
                            Plugin.Log.LogInfo($"[Forge] Segment {SegmentPlacer.Name(slot)} nicht geladen: {root.name} bis auf die Gipfel-Sequenz aus ({deactivated} Objekte).");
                        }
                    }
                }
            }
            return n;
        }


        /// <summary>Entfernt die Spawner nicht geladener Segmente.</summary>
        internal static void MuteOffSpawners(PeakMap map, MapHandler h) => MuteSpawners(map, h);

        private static void MuteSpawners(PeakMap map, MapHandler h)
        {
            int muted = 0;
            var seen = new HashSet<Transform>();
            for (int slot = 0; slot < 5; slot++)
            {
                if (!SegmentChain.IsOff(map, slot)) continue;
                foreach (var root in OffRoots(map, h, slot))
                {
                    // A root shared by several off slots is searched only once, so no spawner is
                    // counted twice.
                    if (!seen.Add(root)) continue;
                    foreach (var s in root.GetComponentsInChildren<ISpawner>(true))
                        if (s is Component c && c)
                        {
                            // DestroyImmediate removes the spawner at once, so nothing can spawn
                            // from it later in the same frame.
                            UnityEngine.Object.DestroyImmediate(c);
                            muted++;
                        }
                }
            }
            if (muted > 0) Plugin.Log.LogInfo($"[Forge] {muted} Spawner nicht geladener Segmente entfernt.");
        }



        /// <summary>Entfernt die LevelGenStep-Komponenten unter den nicht geladenen Segmenten, damit das Spiel dort nichts generiert. Schritte unter einer behaltenen Gipfel-Sequenz bleiben.</summary>
        internal static int StripOffGeneration(PeakMap map, MapHandler h)
        {
            if (map?.Base == null || h == null) return 0;
            bool keepPeak = EndingPlacer.HelicopterActive(map) || EndingPlacer.NadirKept(map);
            int n = 0;
            var done = new HashSet<Transform>();
            var parts = new List<string>();
            for (int slot = 0; slot < 5; slot++)
            {
                if (!SegmentChain.IsOff(map, slot)) continue;
                int slotN = 0;
                foreach (var root in OffRoots(map, h, slot))
                {
                    if (!done.Add(root)) continue;            // jede Wurzel nur einmal
                    var section = keepPeak ? PeakSequences(root) : null; // Gipfelketten unter dieser Wurzel bleiben
                    foreach (var step in root.GetComponentsInChildren<LevelGenStep>(true))
                    {
                        // Called per component, keeping the network connection alive during long
                        // loops over large roots.
                        NetKeepAlive.Tick();
                        if (step == null) continue;
                        // With no kept peak, section is null and every step under the root is
                        // removed.
                        if (section == null || !Under(step.transform, section))
                        {
                            UnityEngine.Object.DestroyImmediate(step);
                            slotN++;
                        }
                    }
                }
                if (slotN > 0) parts.Add($"{SegmentPlacer.Name(slot)} {slotN}");
                n += slotN;
            }
            if (n > 0) Plugin.Log.LogInfo($"[Forge] Generierung nicht geladener Segmente gestrichen: {n} Generierungsschritte entfernt " +
                $"({string.Join(", ", parts)}) – das Spiel generiert dort nichts mehr.");
            return n;
        }

        /// <summary>Schaltet die Kollider der nicht geladenen Segmente ab und merkt sie sich für RestorePhysics. Kollider unter einer behaltenen Gipfel-Sequenz bleiben an.</summary>
        internal static int HidePhysics(PeakMap map, MapHandler h)
        {
            if (map?.Base == null || h == null) return 0;
            bool keepPeak = EndingPlacer.HelicopterActive(map) || EndingPlacer.NadirKept(map);
            int n = 0;
            var done = new HashSet<Transform>();
            var parts = new List<string>();
            for (int slot = 0; slot < 5; slot++)
            {
                if (!SegmentChain.IsOff(map, slot)) continue;
                int slotN = 0;
                foreach (var root in OffRoots(map, h, slot))
                {
                    if (!done.Add(root)) continue;            // jede Wurzel nur einmal
                    var keep = keepPeak ? PeakSequences(root) : null; // Gipfelketten unter dieser Wurzel bleiben
                    foreach (var col in root.GetComponentsInChildren<Collider>(true))
                    {
                        NetKeepAlive.Tick();
                        // Disabled colliders are skipped so RestorePhysics never switches on a
                        // collider that was off before; HiddenSet prevents double entries when
                        // HidePhysics runs again.
                        if (col == null || !col.enabled || HiddenSet.Contains(col)) continue;
                        if (keep != null && Under(col.transform, keep)) continue;

                        col.enabled = false;
                        // The list keeps the restore order, and the set gives fast lookups; both
                        // must be changed together.
                        Hidden.Add(col);
                        HiddenSet.Add(col);
                        slotN++;
                    }
                }
                if (slotN > 0) parts.Add($"{SegmentPlacer.Name(slot)} {slotN}");
                n += slotN;
            }
            if (n > 0) Plugin.Log.LogInfo($"[Forge] Nicht geladene Segmente aus der Physik genommen: {n} Kollider ausgeschaltet " +
                $"({string.Join(", ", parts)}) – Offenheit und Streuen sehen sie nicht mehr.");

            return n;
        }

        /// <summary>Schaltet alle von HidePhysics abgeschalteten Kollider wieder ein.</summary>
        internal static int RestorePhysics()
        {
            // With nothing hidden, return early without logging.
            if (Hidden.Count == 0) return 0;
            int n = 0;
            foreach (var c in Hidden)
                if (c != null) { c.enabled = true; n++; }
            Hidden.Clear();
            HiddenSet.Clear();
            Plugin.Trace($"[Forge] {n} Kollider nicht geladener Segmente wieder eingeschaltet (das Abschalten übernimmt der Container).");
            return n;
        }

        internal static int HiddenCount => Hidden.Count;

        /// <summary>Wurzeln und Teile eines nicht geladenen Segments, die kein geladenes Segment mitbenutzt.</summary>
        private static List<Transform> OffRoots(PeakMap map, MapHandler h, int slot)
        {
            var list = new List<Transform>();
            foreach (var r in SegmentPlacer.RootsOf(slot))
            {
                var root = r.Root;
                // Roots that any loaded segment also lists, or that contain a loaded segment's
                // container, are left out so loaded content is never touched.
                if (root == null || SharedWithLoaded(map, h, root, slot)) continue;
                list.Add(root);
            }
            // The segment's containers count as parts too, unless they lie within a root used by a
            // loaded segment.
            var (parent, campfire) = Parts(h, slot);
            if (parent != null && !SharedWithLoaded(map, h, parent.transform, slot)) list.Add(parent.transform);
            if (campfire != null && !SharedWithLoaded(map, h, campfire.transform, slot)) list.Add(campfire.transform);
            return list;
        }

        /// <summary>Ein geladenes Segment beansprucht die Wurzel.</summary>
        private static bool SharedWithLoaded(PeakMap map, MapHandler h, Transform root, int slot)
        {
            if (root == null) return false;
            for (int other = 0; other < 5; other++)
            {
                if (other == slot || SegmentChain.IsOff(map, other)) continue;
                if (SegmentPlacer.RootsOf(other).Any(r => r.Root == root)) return true;
                var (or, oc) = Parts(h, other);
                // A loaded container under this root makes the root shared, even if the loaded
                // slot does not list the root itself.
                if (or != null && or.transform.IsChildOf(root)) return true;
                if (oc != null && oc.transform.IsChildOf(root)) return true;
            }
            return false;
        }

        /// <summary>Die Container eines Segments samt Variante: ist der Variantencontainer aktiv und der normale nicht, oder fehlt der normale, gilt die Variante.</summary>
        internal static (GameObject parent, GameObject campfire) Parts(MapHandler h, int slot)
        {
            MapHandler.MapSegment ms = null;
            // Out-of-range slots and failing accesses give (null, null) rather than an exception.
            try { ms = h?.segments != null && slot >= 0 && slot < h.segments.Length ? h.segments[slot] : null; } catch { }
            if (ms == null) return (null, null);
            GameObject parent = null, campfire = null;
            try { parent = ms._segmentParent; } catch { }
            try { campfire = ms._segmentCampfire; } catch { }
            try
            {
                if (ms.hasVariant && h.variantSegments != null && ms.variantBiomeIndex >= 0 && ms.variantBiomeIndex < h.variantSegments.Length)
                {
                    var vs = h.variantSegments[ms.variantBiomeIndex];
                    var vp = vs?._segmentParent;
                    // The variant is used when the normal container is missing, or when the
                    // variant is active and the normal one is not.
                    if (vp != null && (parent == null || (ContainerActive(vp) && !ContainerActive(parent))))
                    { parent = vp; campfire = vs._segmentCampfire; }
                }
            }
            catch { }
            return (parent, campfire);
        }

        /// <summary>Ein Container gilt als aktiv, wenn sein Biom aktiv ist, ohne Biom er selbst.</summary>
        private static bool ContainerActive(GameObject part)
        {
            var b = part != null ? part.GetComponentInParent<Biome>(true) : null;
            var go = b != null ? b.gameObject : part;
            // Without a Biome above it, the container's own activeSelf decides; activeInHierarchy
            // is not checked.
            return go is not null && go.activeSelf;
        }

        /// <summary>Die Gipfel-Sequenzen aller PeakHandler unter einer Wurzel, oder null, wenn es keine gibt.</summary>
        private static List<Transform> PeakSequences(Transform root)
        {
            List<Transform> sequences = null;
            foreach (var ph in root.GetComponentsInChildren<PeakHandler>(true))
                if (ph != null && ph.peakSequence != null) (sequences ??= new List<Transform>()).Add(ph.peakSequence.transform);
            return sequences;
        }

        private static bool Under(Transform t, List<Transform> anyOf)
        {
            foreach (var p in anyOf)
                if (p != null && t.IsChildOf(p)) return true;
            return false;
        }

        private static int OffSegmentParts(MapHandler h, int slot, bool quiet = false)
        {
            // A slot beyond the segment array has no parts; Parts would return nulls anyway, but
            // this skips the log line.
            if (h.segments == null || slot >= h.segments.Length) return 0;
            int n = 0;
            var (p, c) = Parts(h, slot);
            if (p != null) { p.SetActive(false); n++; }
            if (c != null) { c.SetActive(false); n++; }
            if (!quiet) Plugin.Log.LogInfo("[Forge] Segment " + SegmentPlacer.Name(slot) + " nicht geladen: Segmentteile aus (Container geteilt).");
            return n;
        }
    }
}
