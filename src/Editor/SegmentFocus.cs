/*
 * Switches which segment parents, campfires, the abyss root and tagged editor pieces are active,
 * to give a view of one segment, of the abyss alone, or of everything. The first Set or SetNadir
 * call snapshots the original active states into _saved. Restore writes that snapshot back and
 * clears it, so the next focus change takes a fresh one. Reapply re-runs the current focus or
 * abyss view. ShowAllForBake and ShowGroundAsLoaded widen the view for a while and return a
 * ViewRestore whose Dispose undoes only what it remembered. Labels, anchors and per-piece segment
 * lookups read the editor map and the MapHandler segments.
 */
using System;
using System.Collections.Generic;
using Peak;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace LorviNex.Editor
{
    /// <summary>
    /// Fokus des Bearbeitungskontexts. Fokus ist nur Ansicht, nie eine Begrenzung.
    ///
    /// Es werden nur GameObjects geschaltet (Abschnitts-Parents, <see cref="NadirParent"/>) —
    /// niemals MapSegment-Felder.
    /// </summary>
    internal static class SegmentFocus
    {
        /// <summary>
        /// Feste Abschnittsnamen; Schluessel fuer eigene Abschnittsnamen im Eintrag.
        /// </summary>
        internal static readonly string[] SegmentNames =
            { "Beach", "Tropics", "Alpine", "Caldera", "TheKiln" };

        /// <summary>
        /// -1 shows everything, 0–4 are base segments and 5 or more are copy slots; Set clamps it
        /// to at most SegmentPlacer.SlotCount - 1.
        /// </summary>
        internal static int Focus = -1;            // -1 = alle
        /// <summary>
        /// ApplyToPieces resets this to false; no code in this class sets it to true.
        /// </summary>
        internal static bool PiecesDirty;

        /// <summary>
        /// Active states from before the first focus change; null means no snapshot. Save fills it,
        /// SetNadir and Set add entries, and Restore consumes it.
        /// </summary>
        static Dictionary<GameObject, bool> _saved;

        /// <summary>Ansicht des Abgrunds: alle Abschnitte aus.</summary>
        internal static bool NadirView;

        /// <summary>Der Abgrund ist verfügbar: im Eintrag behalten und ein Szenen-Abgrund vorhanden.</summary>
        internal static bool NadirAvailable =>
            EndingPlacer.NadirKept(EditorSession.Map) && NadirParent() != null;

        /// <summary>Wurzel des Abgrunds: der Parent seines Abschnitts bzw. das Objekt selbst.</summary>
        internal static GameObject NadirParent()
        {
            var vb = VoidBiome.instance;
            if (vb == null) return null;
            GameObject parent = null;
            // Any exception while reading the segment parent is swallowed, and the VoidBiome's own
            // object is used instead.
            try { parent = vb.segment?.segmentParent; } catch { }
            return parent != null ? parent : vb.gameObject;
        }

        /// <summary>
        /// Alle Abschnitte aus, Abgrund an.
        /// </summary>
        internal static void SetNadir()
        {
            var h = Singleton<MapHandler>.Instance;
            var nadir = NadirParent();
            // Without a handler, a segments array or an abyss root, nothing is switched and no
            // snapshot is taken.
            if (h == null || h.segments == null || nadir == null) return;

            // The snapshot must be taken before any parent is switched off, so that Restore
            // returns to the states from before the focus change.
            Save(h);

            // AllSegmentParents also yields the variant segments, so those are switched off as
            // well.
            foreach (var parent in AllSegmentParents(h))
                if (parent != null) parent.SetActive(false);

            // If the VoidBiome object is itself inactive, it is switched on and recorded as off,
            // unless it is already in the snapshot, so Restore turns it off again.
            if (VoidBiome.instance != null && !VoidBiome.instance.gameObject.activeSelf)
            {
                if (!_saved.ContainsKey(VoidBiome.instance.gameObject))
                    _saved[VoidBiome.instance.gameObject] = false;
                VoidBiome.instance.gameObject.SetActive(true);
            }

            nadir.SetActive(true);
            Focus = -1;
            NadirView = true;
            // Brings the physics scene up to date with the transforms at once, so queries in the
            // same frame see the new view.
            Physics.SyncTransforms();
            ApplyToPieces();
        }

        /// <summary>
        /// Bezugspunkt des Abgrunds: sein erster Spawn-Punkt, ersatzweise der
        /// Mittelpunkt seiner Koerper.
        /// </summary>
        internal static Vector3? NadirAnchor()
        {
            var vb = VoidBiome.instance;
            if (vb == null) return null;
            try
            {
                // Only the first spawn point counts. An exception here falls through to the body
                // centre of the abyss root.
                if (vb.spawnPoints != null && vb.spawnPoints.Length > 0 &&
                    vb.spawnPoints[0] != null)
                    return vb.spawnPoints[0].position;
            }
            catch { }
            var parent = NadirParent();
            return parent != null ? BodyCenter(parent) : (Vector3?)null;
        }

        /// <summary>
        /// Only records when no snapshot exists. After Set(0) and then Set(1), _saved still holds
        /// the states from before Set(0), so the states of one focus are never stored as originals.
        /// </summary>
        static void Save(MapHandler h)
        {
            if (_saved != null) return;
            _saved = new();
            foreach (var parent in AllSegmentParents(h))
                if (parent != null && !_saved.ContainsKey(parent)) _saved[parent] = parent.activeSelf;
            var nadir = NadirParent();
            if (nadir != null && !_saved.ContainsKey(nadir)) _saved[nadir] = nadir.activeSelf;
        }

        internal static int Count
        {
            get
            {
                var h = Singleton<MapHandler>.Instance;
                if (h == null || h.segments == null) return 0;
                // At most five base segments count, plus one per copy key. For example, 5 segments
                // and 2 copies give 7.
                return Mathf.Min(h.segments.Length, 5)
                       + SegmentPlacer.CopyKeys.Count;
            }
        }

        /// <summary>
        /// Copy indices (5 and above) and negative indices never report off here. Only base
        /// segments are checked against the segment chain.
        /// </summary>
        internal static bool IsOff(int index) =>
            index >= 0 && index < 5 &&
            SegmentChain.IsOff(EditorSession.Map, index);

        /// <summary>
        /// Die im Spiel gespielte Nummer eines Abschnitts; „–“ ohne Nummer.
        /// </summary>
        internal static string NumberOf(int index)
        {
            int n = SegmentChain.Number(EditorSession.Map, index);
            // A number of 0 or less, meaning the segment is not played, is shown as an en dash.
            return n > 0 ? n.ToString() : "–";
        }

        internal static string Label(int index) => LabelCore(index, false);

        /// <summary>Bezeichnung auf Deutsch.</summary>
        internal static string LabelDe(int index) => LabelCore(index, true);

        /// <summary>
        /// German labels use the raw biome name, while English ones go through
        /// ScatterPresets.BiomeLabel. A custom name from Base.SegmentNames takes priority over the
        /// built label in every branch.
        /// </summary>
        static string LabelCore(int index, bool german)
        {
            var map = EditorSession.Map;
            // Biom-Karten: ein eigener Titel steht vor dem Biomnamen.
            if (map != null && map.IsBiome && index == 0)
            {
                string motif = map.Biome.Character ?? "";
                string label = german ? motif : ScatterPresets.BiomeLabel(motif);
                string title = string.IsNullOrWhiteSpace(map.Title) ? null : map.Title.Trim();
                // The title is dropped when it is blank or matches the label ignoring case.
                // Otherwise the result is "title · label".
                return title == null ||
                       string.Equals(title, label, StringComparison.OrdinalIgnoreCase)
                    ? label
                    : title + " · " + label;
            }
            var handler = Singleton<MapHandler>.Instance;
            string number = NumberOf(index);
            if (index >= 5)
            {
                // Copies are looked up in Base.SegmentNames under their SegmentPlacer key, not
                // under the fixed names.
                string bk = SegmentPlacer.Name(index);
                if (map?.Base?.SegmentNames != null
                    && map.Base.SegmentNames.TryGetValue(bk, out var copyName)
                    && !string.IsNullOrWhiteSpace(copyName))
                    return number + " " + copyName;                // eigener Name der Kopie
                return german
                    ? number + " Kopie " + bk                      // ohne eigenen Namen: die Kennung
                    : Loc.Tr(number + " Kopie " + bk, number + " Copy " + bk);
            }
            // Indices that have no MapHandler segment get only the number.
            if (handler == null || handler.segments == null ||
                index < 0 || index >= handler.segments.Length) return number;
            string biome = "?";
            // If reading the biome throws, the label keeps "?".
            try { biome = handler.segments[index].biome.ToString(); } catch { }
            // Der fuenfte Abschnitt heisst je nach Biom anders.
            if (index == 4) biome = biome == "Swamp" ? "Citadel" : "Kiln";
            string segment = index < SegmentNames.Length
                ? SegmentNames[index]
                : $"S{index}";
            // Ein eigener Name des Abschnitts geht vor.
            if (map?.Base?.SegmentNames != null &&
                map.Base.SegmentNames.TryGetValue(segment, out var own) &&
                !string.IsNullOrWhiteSpace(own))
                return number + " " + own;
            string biomeLabel = german ? biome : ScatterPresets.BiomeLabel(biome);
            // The fixed name is added in parentheses only when it differs from the biome text.
            return number + " " + biomeLabel + (segment != biome ? $" ({segment})" : "");
        }

        /// <summary>
        /// Spielreihenfolge der Abschnitte, Kopien eingeschlossen.
        /// </summary>
        internal static List<int> Ordered() => SegmentChain.PlayOrder(EditorSession.Map, includeOff: false);

        internal static void Set(int focus)
        {
            var h = Singleton<MapHandler>.Instance;
            if (h == null || h.segments == null) return;
            // Save runs before anything is switched, for the same reason as in SetNadir.
            Save(h);
            NadirView = false;

            // Der Abgrund ist nur in der Gesamtansicht an, und nur wenn der Eintrag ihn behaelt.
            var nadir = NadirParent();
            // The abyss is on only in the overall view (focus < 0) and only when the map entry
            // keeps it. Any segment focus switches it off.
            if (nadir != null)
                nadir.SetActive(focus < 0 && EndingPlacer.NadirKept(EditorSession.Map));

            // For example, Set(-7) gives -1 (show everything), and a value above the last slot
            // gives the last slot.
            Focus = Mathf.Clamp(focus, -1, SegmentPlacer.SlotCount - 1);
            // A copy has no parent of its own, so focusing it shows the parent of the base slot
            // that SegmentPlacer.BaseSlotOf maps it to.
            int baseFocus = Focus >= 5
                ? SegmentPlacer.BaseSlotOf(Focus)
                : Focus;                              // Copy belegt den Slot eines Basis-Abschnitts
            // The overall view only switches on base segments that are not off, plus their
            // campfires. Segments that are off and variant parents keep their current state.
            if (Focus < 0)
            {
                for (int i = 0; i < h.segments.Length && i < 5; i++)
                {
                    if (IsOff(i)) continue;
                    var parent = SafeParent(h.segments[i]);
                    if (parent != null) parent.SetActive(true);
                    GameObject camp = null;
                    try { camp = h.segments[i].segmentCampfire; } catch { }
                    if (camp != null)
                    {
                        // Save does not record campfires, so each one is added to the snapshot
                        // here before its first switch.
                        if (!_saved.ContainsKey(camp)) _saved[camp] = camp.activeSelf;
                        camp.SetActive(true);
                    }
                }
            }
            else
            {
                // Alle Abschnitte aus, nur der Basis-Abschnitt des Fokus an
                foreach (var parent in AllSegmentParents(h))
                    if (parent != null) parent.SetActive(false);
                // If the base slot is out of range or switched off, no parent is shown and every
                // segment stays off.
                var go = baseFocus >= 0 && baseFocus < h.segments.Length && !IsOff(baseFocus)
                    ? SafeParent(h.segments[baseFocus]) : null;
                if (go != null) go.SetActive(true);
            }

            // Runs after the parents change, then the physics sync and piece visibility follow the
            // new state.
            SegmentCopier.Sync();
            Physics.SyncTransforms();
            ApplyToPieces();
        }

        /// <summary>
        /// Returns null when there is nothing to change; otherwise the caller must dispose the
        /// result to undo the changes. The restore object reapplies piece visibility on Dispose,
        /// which covers the tag objects switched on below without recording them.
        /// </summary>
        internal static IDisposable ShowAllForBake()
        {
            if (!EditorMode.Active || !EditorSession.HasMap) return null;
            var h = Singleton<MapHandler>.Instance;
            if (h == null) return null;
            // Ohne Fokus, Abgrundansicht oder Sichtbarkeitsfilter ist nichts umzuschalten.
            if (Focus < 0 && !NadirView && !Sichtbarkeit.Etwas) return null;

            var restore = new ViewRestore(restorePieces: true);
            if (h.segments != null)
                for (int i = 0; i < h.segments.Length && i < 5; i++)
                {
                    if (IsOff(i)) continue;
                    var parent = SafeParent(h.segments[i]);
                    // Remember runs before SetActive, so the state from before the switch is the
                    // one recorded.
                    if (parent != null) { restore.Remember(parent); parent.SetActive(true); }
                    GameObject camp = null;
                    try { camp = h.segments[i].segmentCampfire; } catch { }
                    if (camp != null) { restore.Remember(camp); camp.SetActive(true); }
                }
            // Der Abgrund liegt außerhalb der Abschnitte und folgt dem Eintrag.
            var nadir = NadirParent();
            if (nadir != null)
            {
                restore.Remember(nadir);
                // The abyss follows the entry rather than being forced on, so it may be switched
                // off here if the entry drops it.
                nadir.SetActive(EndingPlacer.NadirKept(EditorSession.Map));
            }

            SegmentCopier.Sync();
            var root = MapBuilder.FindRoot(h);
            if (root != null)
                foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
                    if (tag != null && !tag.gameObject.activeSelf) tag.gameObject.SetActive(true);

            Physics.SyncTransforms();
            return restore;
        }

        /// <summary>
        /// Zeigt den Grund wie im geladenen Spiel: Parents, Feuerstellen, die
        /// abgelegten Teile (<see cref="SegmentOff.Parts"/>), der Abgrund und die
        /// Bodencollider der nativen Feuerstellen werden eingeschaltet. Gemerkt
        /// wird nur, was umgeschaltet wurde. Null ausserhalb des Editors oder
        /// wenn nichts umzuschalten ist.
        /// </summary>
        internal static IDisposable ShowGroundAsLoaded()
        {
            if (!EditorMode.Active || !EditorSession.HasMap) return null;
            var h = Singleton<MapHandler>.Instance;
            if (h == null) return null;

            // Pieces are not reapplied on Dispose, because this method does not touch tag objects.
            var restore = new ViewRestore(restorePieces: false);
            if (h.segments != null)
                for (int i = 0; i < h.segments.Length && i < 5; i++)
                {
                    if (IsOff(i)) continue;
                    var parent = SafeParent(h.segments[i]);
                    // Only objects that are actually off are recorded and switched on, so Dispose
                    // touches nothing that was already on.
                    if (parent != null && !parent.activeSelf)
                        { restore.Remember(parent); parent.SetActive(true); }
                    GameObject camp = null;
                    try { camp = h.segments[i].segmentCampfire; } catch { }
                    if (camp != null && !camp.activeSelf)
                        { restore.Remember(camp); camp.SetActive(true); }
                    // The second item is the GameObject that holds the segment's parked parts; it
                    // is switched on like the parent.
                    var parts = SegmentOff.Parts(h, i).Item2;
                    if (parts != null && !parts.activeSelf)
                        { restore.Remember(parts); parts.SetActive(true); }
                }
            var nadir = NadirParent();
            if (nadir != null && !nadir.activeSelf && EndingPlacer.NadirKept(EditorSession.Map))
                { restore.Remember(nadir); nadir.SetActive(true); }
            foreach (var col in NativeStripper.FireGroundColliders)
                if (col != null && !col.enabled)
                    { restore.Disable(col); col.enabled = true; }
            // If nothing was off, no restore object is returned, and the Sync and physics sync are
            // skipped.
            if (restore.Empty) return null;

            SegmentCopier.Sync();
            Physics.SyncTransforms();
            return restore;
        }

        internal static void Restore()
        {
            // Without a snapshot there is nothing to undo, and the tagged pieces are left
            // unchanged as well.
            if (_saved == null) return;
            foreach (var kvp in _saved)
                if (kvp.Key != null) kvp.Key.SetActive(kvp.Value);
            // Clearing the snapshot lets the next Set or SetNadir record fresh original states.
            _saved = null;
            var h = Singleton<MapHandler>.Instance;
            var root = MapBuilder.FindRoot(h);
            if (root != null)
                foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
                    tag.gameObject.SetActive(true);
        }

        internal static void Reapply()
        {
            // The abyss view takes priority. The overall view (Focus -1) needs no reapplying and
            // does nothing.
            if (NadirView) { SetNadir(); return; }
            if (Focus >= 0) Set(Focus);
        }

        /// <summary>
        /// Schaltet die Sichtbarkeit aller Werkstuecke.
        /// </summary>
        internal static void ApplyToPieces()
        {
            // Cleared first, so it ends up false even when the map or root is missing and nothing
            // is switched.
            PiecesDirty = false;
            var map = EditorSession.Map;
            var root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
            if (map == null || root == null) return;
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
                Sichtbarkeit.Schalten(tag.gameObject, Sichtbarkeit.Sichtbar(map, tag));
        }

        internal static bool InFocus(ForgeTag tag)
        {
            // Pieces with no segment (-1) are in focus everywhere. A piece also counts as in focus
            // when its AlsoIn list holds the focus. For example, with Focus 2, a piece with
            // segment 0 and AlsoIn [2] is in focus.
            if (Focus < 0) return true;
            var segment = SegmentOf(tag);
            if (segment < 0 || segment == Focus) return true;
            var alsoIn = AlsoInOf(tag);
            return alsoIn != null && alsoIn.Contains(Focus);
        }

        internal static List<int> AlsoInOf(ForgeTag tag)
        {
            var m = EditorSession.Map;
            if (m == null) return null;
            switch (tag.kind)
            {
                // A tag index past the end of its list yields null. Only the rock list is checked
                // for null.
                case ForgeTag.Kind.Terrain: return tag.index < m.Terrain.Count ? m.Terrain[tag.index].AlsoIn : null;
                case ForgeTag.Kind.Prop: return tag.index < m.Props.Count ? m.Props[tag.index].AlsoIn : null;
                case ForgeTag.Kind.Scatter: return tag.index < m.Scatters.Count ? m.Scatters[tag.index].AlsoIn : null;
                case ForgeTag.Kind.Hazard: return tag.index < m.Hazards.Count ? m.Hazards[tag.index].AlsoIn : null;
                case ForgeTag.Kind.Rock: return m.Rocks != null && tag.index < m.Rocks.Count ? m.Rocks[tag.index].AlsoIn : null;
                default: return null;
            }
        }

        internal static int SegmentOf(ForgeTag tag)
        {
            var m = EditorSession.Map;
            if (m == null) return -1;
            switch (tag.kind)
            {
                // Same lookup as AlsoInOf, but returns the owning segment, with -1 for an unknown
                // kind or a stale index.
                case ForgeTag.Kind.Terrain: return tag.index < m.Terrain.Count ? m.Terrain[tag.index].Segment : -1;
                case ForgeTag.Kind.Prop: return tag.index < m.Props.Count ? m.Props[tag.index].Segment : -1;
                case ForgeTag.Kind.Scatter: return tag.index < m.Scatters.Count ? m.Scatters[tag.index].Segment : -1;
                case ForgeTag.Kind.Hazard: return tag.index < m.Hazards.Count ? m.Hazards[tag.index].Segment : -1;
                case ForgeTag.Kind.Rock: return m.Rocks != null && tag.index < m.Rocks.Count ? m.Rocks[tag.index].Segment : -1;
                default: return -1;
            }
        }

        internal static Vector3? Anchor(int index)
        {
            var h = Singleton<MapHandler>.Instance;
            // Copy indices past the MapHandler segments have no anchor and give null.
            if (h == null || h.segments == null || index < 0 || index >= h.segments.Length) return null;
            var seg = h.segments[index];

            // Das Herz des Abschnitts ist sein Feuer.
            try { if (seg.segmentCampfire != null) return seg.segmentCampfire.transform.position; }
            catch {}
            // The fallback order is campfire, then reconnect spawn point, then body centre.
            if (seg.reconnectSpawnPos != null) return seg.reconnectSpawnPos.position;

            // Sonst der Mittelpunkt der Koerper des Parents.
            var go = SafeParent(seg);
            return go != null ? BodyCenter(go) : (Vector3?)null;
        }

        /// <summary>
        /// Mittelpunkt eines Abschnitts-Parents aus seinen Koerpern: Bounds
        /// aller Nicht-Trigger-Collider auf den Layern „Terrain“ und „Map“,
        /// ersatzweise aller Renderer ausser Partikeln. Zu grosse oder leere
        /// Bounds zaehlen nicht; ohne Bounds gilt die Position des Parents.
        /// </summary>
        static Vector3 BodyCenter(GameObject parent)
        {
            // Colliders are used first. Renderers are only used when no collider gave usable
            // bounds.
            int layers = LayerMask.GetMask("Terrain", "Map");
            Bounds? bounds = null;
            void Take(Bounds x)
            {
                // Bounds wider than 1200 on any axis are ignored, as are near-empty ones (squared
                // size below 1e-4). For example, a collider measuring 2000 on x is ignored.
                const float Sanity = 1200f;
                if (x.size.x > Sanity || x.size.y > Sanity || x.size.z > Sanity) return;
                if (x.size.sqrMagnitude < 1e-4f) return;
                bounds = bounds.HasValue ? Encapsulate(bounds.Value, x) : x;
            }
            foreach (var c in parent.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger && (layers & (1 << c.gameObject.layer)) != 0) Take(c.bounds);
            if (!bounds.HasValue)
                foreach (var r in parent.GetComponentsInChildren<Renderer>(true))
                    if (r.GetType().Name != "ParticleSystemRenderer") Take(r.bounds);
            return bounds.HasValue ? bounds.Value.center : parent.transform.position;
        }

        static Bounds Encapsulate(Bounds b, Bounds x)
        {
            // Bounds is a struct, so the parameter copy is changed in place and returned.
            b.Encapsulate(x);
            return b;
        }

        static GameObject SafeParent(MapHandler.MapSegment s)
        {
            // An exception while reading the parent is treated as having no parent.
            try { return s.segmentParent; } catch { return null; }
        }

        static IEnumerable<GameObject> AllSegmentParents(MapHandler h)
        {
            // Both the regular and the variant segment arrays are walked. A parent shared by both
            // is yielded twice.
            if (h.segments != null)
                foreach (var s in h.segments) { var p = SafeParent(s); if (p != null) yield return p; }
            if (h.variantSegments != null)
                foreach (var s in h.variantSegments) { var p = SafeParent(s); if (p != null) yield return p; }
        }

        // Merkt sich Aktivzustände und stellt sie beim Dispose wieder her.
        sealed class ViewRestore : IDisposable
        {
            /// <summary>
            /// true restores piece visibility through ApplyToPieces on Dispose; false leaves tagged
            /// pieces as they are.
            /// </summary>
            readonly bool _pieces;   // false: Werkstuecke beim Zurueckstellen nicht neu schalten
            readonly Dictionary<GameObject, bool> _states = new();
            readonly List<Collider> _disable = new();
            internal ViewRestore(bool restorePieces = true) => _pieces = restorePieces;
            internal bool Empty => _states.Count == 0 && _disable.Count == 0;
            internal void Remember(GameObject go)
            {
                // The first recorded state wins, so an object remembered twice is restored to its
                // earliest state.
                if (go != null && !_states.ContainsKey(go)) _states[go] = go.activeSelf;
            }
            internal void Disable(Collider c)
            {
                if (c != null) _disable.Add(c);
            }
            public void Dispose()
            {
                // Colliders registered through Disable are switched off, and objects are reset
                // only where their current state differs from the recorded one.
                foreach (var c in _disable)
                    if (c != null) c.enabled = false;
                foreach (var kvp in _states)
                    if (kvp.Key != null && kvp.Key.activeSelf != kvp.Value) kvp.Key.SetActive(kvp.Value);
                // The order matters: the copies sync after the parents are reset, and pieces are
                // reapplied before the physics sync.
                SegmentCopier.Sync();
                if (_pieces) ApplyToPieces();
                Physics.SyncTransforms();
            }
        }
    }
}
