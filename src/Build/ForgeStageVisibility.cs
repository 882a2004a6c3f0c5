/*
 * Keeps tagged map objects visible only while one of their stages is active. A single component,
 * created by Ensure and ticked every frame, collects the objects under the map root together with
 * a bitmask of the base segments they belong to. It then compares that against the current mask,
 * which comes from the expedition run or from the game's active segments. Only when that mask
 * changes does Apply switch objects on or off, and it reactivates only the objects it hid itself.
 * Editor mode suspends all of this and shows everything again.
 */
using System;
using System.Collections.Generic;
using LorviNex.Bridge;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build
{
    /// <summary>
    /// Objekte der Karte erscheinen nur in der Etappe, der sie zugeordnet sind. Liegen sie in mehreren Etappen, erscheinen sie in jeder von ihnen.
    /// Der Zustand wird laufend geprüft; umgeschaltet wird nur, wenn sich die Maske der sichtbaren Etappen ändert.
    /// </summary>
    internal sealed class ForgeStageVisibility : MonoBehaviour
    {
        /// <summary>
        /// Single instance; OnDestroy releases the slot only if it still points to this component,
        /// so a stray second component can't clear it.
        /// </summary>
        private static ForgeStageVisibility _instance;
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Holds only the objects this class turned off; Apply reactivates from this set, so
        /// objects deactivated elsewhere stay off.
        /// </summary>
        private readonly HashSet<GameObject> _hidden = new HashSet<GameObject>();
        private Transform _root;
        /// <summary>
        /// -1 means nothing has been applied yet; GameMask never yields a negative value, so a Tick
        /// that sees -1 always reaches Apply.
        /// </summary>
        private int _lastMask = -1;
        private bool _wasEditor;

        /// <summary>Anzahl der gewarteten Objekte.</summary>
        internal static int Managed => _instance != null ? _instance._entries.Count : 0;

        /// <summary>Anzahl der zurzeit ausgeblendeten Objekte.</summary>
        internal static int Hidden => _instance != null ? _instance._hidden.Count : 0;

        /// <summary>Letzte auf die Welt angewendete Sichtbarkeit als Bitmaske.</summary>
        internal static int ActiveMask => _instance != null ? _instance._lastMask : -1;

        /// <summary>
        /// Static so Ensure can request a fresh Collect before any instance exists; starting as
        /// true makes the first Tick collect.
        /// </summary>
        private static bool _dirty = true;

        internal static void Ensure()
        {
            _dirty = true;
            if (_instance == null)
                _instance = new GameObject("LorviNex_StageVisibility").AddComponent<ForgeStageVisibility>();
            // Ticks at once so the new state takes effect without waiting for the next Update.
            _instance.Tick();
        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void Update() => Tick();

        private void Tick()
        {
            // Während des Baus wird nichts umgeschaltet.
            if (RuntimeGenerator.InBuild) return;
            var handler = Singleton<MapHandler>.Instance;
            var root = handler != null ? MapBuilder.FindRoot(handler) : null;
            if (root == null)
            {
                // Keine Karte: nichts zu verwalten.
                _entries.Clear();
                // Cleared without reactivating anything, because the objects belonged to the root
                // that is gone.
                _hidden.Clear();
                _root = null;
                return;
            }
            if (LorviNex.Editor.EditorMode.Active)
            {
                // Der Editor zeigt alles, was er gebaut hat.
                if (!_wasEditor)
                {
                    _wasEditor = true;
                    // Runs once on entering the editor: everything this class hid comes back on.
                    if (_hidden.Count > 0)
                    {
                        foreach (var go in _hidden)
                            if (go != null) go.SetActive(true);
                        _hidden.Clear();
                        LorviNex.Editor.SegmentFocus.ApplyToPieces();
                    }
                }
                // Resetting the mask forces Apply on the first Tick after leaving the editor, even
                // if the stage mask is unchanged.
                _lastMask = -1;
                return;
            }
            if (_wasEditor)
            {
                _wasEditor = false;
                _dirty = true; // Der Editor hat unterwegs gebaut.
            }
            // Recollects when flagged or when the map root object was replaced.
            if (_dirty || root != _root) Collect(root);
            // In einer Etappen-Reihe gibt deren Ablauf die Maske vor, sonst die aktiven Segmente des Spiels.
            int mask = ExpeditionRun.Running ? ExpeditionRun.StageMask : GameMask(handler);
            // Unchanged mask: nothing to switch, so most frames end here.
            if (mask == _lastMask) return;
            long frame = DebugFrames.Begin();
            Apply(mask);
            DebugFrames.End("xp.sichtbarkeit", frame);
        }

        private static int GameMask(MapHandler h)
        {
            int m = 0;
            if (h.segments == null) return m;
            // Only the first five segments count. Example: segments 0 and 2 with active parents
            // give 0b101 = 5.
            for (int s = 0; s < h.segments.Length && s < 5; s++)
            {
                GameObject g = null;
                // A segment whose parent can't be read counts as inactive.
                try { g = h.segments[s].segmentParent; } catch { }
                if (g != null && g.activeSelf) m |= 1 << s;
            }
            return m;
        }

        private void Collect(Transform root)
        {
            _dirty = false;
            _root = root;
            _entries.Clear();
            // New entries must be applied even if the mask itself doesn't change.
            _lastMask = -1;
            var map = ForgeMusic.Map;
            if (map == null) return;
            foreach (var tag in root.GetComponentsInChildren<LorviNex.Editor.ForgeTag>(true))
            {
                // Items are skipped. Each remaining tag's index points into the map list matching
                // its kind, and a tag whose index lies past the end of that list is skipped.
                if (tag == null || tag.GetComponent<Item>() != null) continue;
                int seg;
                List<int> also;
                switch (tag.kind)
                {
                    case LorviNex.Editor.ForgeTag.Kind.Terrain:
                        if (tag.index >= map.Terrain.Count) continue;
                        seg = map.Terrain[tag.index].Segment;
                        also = map.Terrain[tag.index].AlsoIn;
                        break;
                    case LorviNex.Editor.ForgeTag.Kind.Prop:
                        if (tag.index >= map.Props.Count) continue;
                        seg = map.Props[tag.index].Segment;
                        also = map.Props[tag.index].AlsoIn;
                        break;
                    case LorviNex.Editor.ForgeTag.Kind.Rock:
                        if (map.Rocks == null || tag.index >= map.Rocks.Count) continue;
                        seg = map.Rocks[tag.index].Segment;
                        also = map.Rocks[tag.index].AlsoIn;
                        break;
                    case LorviNex.Editor.ForgeTag.Kind.Scatter:
                        if (tag.index >= map.Scatters.Count) continue;
                        seg = map.Scatters[tag.index].Segment;
                        also = map.Scatters[tag.index].AlsoIn;
                        break;
                    case LorviNex.Editor.ForgeTag.Kind.Hazard:
                        if (tag.index >= map.Hazards.Count) continue;
                        // Wall hazards are never added, so they stay visible in every stage.
                        if (map.Hazards[tag.index].Type == "wall") continue;
                        seg = map.Hazards[tag.index].Segment;
                        also = map.Hazards[tag.index].AlsoIn;
                        break;
                    default:
                        continue;
                }
                int bits = Bits(map, seg, also);
                // Objects with no visible stage bit aren't managed and keep whatever state they
                // have.
                if (bits == 0) continue;
                _entries.Add(new Entry { Go = tag.gameObject, Mask = bits });
            }
        }

        internal static int Bits(PeakMap map, int segment, List<int> also)
        {
            // Jeder Platz zählt auf seinen Basisplatz; abgeschaltete Segmente zählen nicht.
            int Bit(int slot)
            {
                int b = SegmentPlacer.BaseSlotOf(slot);
                if (b < 0 || b >= 5) return -1;
                return SegmentChain.IsOff(map, b) ? -1 : 1 << b;
            }
            // A negative segment gives 0, so the object stays unmanaged.
            if (segment < 0) return 0;
            if (ExpeditionRun.IsExpedition(map))
                return ExpeditionRun.Bits(segment, also);
            // If the primary segment gives no bit, the object is unmanaged even when AlsoIn lists
            // active ones. Example: segment 1 with AlsoIn [3], both being their own base slots and
            // switched on, gives 0b10 | 0b1000 = 10.
            int mask = Bit(segment);
            if (mask < 0) return 0;
            if (also != null)
                foreach (var s in also)
                {
                    int b = Bit(s);
                    if (b > 0) mask |= b;
                }
            return mask;
        }

        private void Apply(int gameMask)
        {
            _lastMask = gameMask;
            int shown = 0, hid = 0;
            foreach (var e in _entries)
            {
                if (e.Go == null) continue;
                // Shown when any of its stage bits is in the current mask.
                bool want = (e.Mask & gameMask) != 0;
                if (want)
                {
                    // Only objects this class hid are switched back on, and each is counted once.
                    if (_hidden.Remove(e.Go))
                    {
                        e.Go.SetActive(true);
                        // Wieder eingeblendete Objekte füllen ihre Spawner nach.
                        ForgeSpawnerFill.FillNew(e.Go.transform);
                        shown++;
                    }
                }
                else if (e.Go.activeSelf)
                {
                    // Only active objects are hidden and recorded, so a later show restores
                    // exactly these.
                    e.Go.SetActive(false);
                    _hidden.Add(e.Go);
                    hid++;
                }
            }
            // Logs only when something actually changed.
            if (shown + hid > 0)
                Plugin.Log.LogInfo($"[Forge] Etappen-Sichtbarkeit: Segmente an {Describe(gameMask)} – {shown} Einträge eingeschaltet, {hid} ausgeschaltet ({_hidden.Count} von {_entries.Count} aus).");
        }

        private static string Describe(int mask)
        {
            // During an expedition run the current stage, counted from 1, is named instead of the
            // segments.
            if (ExpeditionRun.Running) return $"Etappe {ExpeditionRun.Current + 1}";
            var names = new List<string>();
            for (int i = 0; i < 5; i++)
                if ((mask & (1 << i)) != 0) names.Add(NativeStripper.SegmentName(i));
            return names.Count > 0 ? string.Join(", ", names) : "keins";
        }

        /// <summary>
        /// A managed object and the bitmask of the stages it appears in.
        /// </summary>
        private sealed class Entry
        {
            internal GameObject Go;
            internal int Mask;
        }
    }
}
