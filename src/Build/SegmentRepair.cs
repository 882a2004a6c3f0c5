/*
 * Fills gaps in the map's segment array with inactive placeholder GameObjects, then replays the
 * map's start routine by hand. FinishInit calls Apply first, so each non-null segment has a parent
 * and segment 0 has a wallNext. It then deactivates segments from index 1 on, activates segment
 * 0's wallNext and sets hasFinishedStartRoutine. All placeholders hang under one hidden root that
 * Replace creates lazily and stores in _shed.
 */
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Überbrückt Lücken im Segment-Array der Karte und stellt die
    /// Start-Routine der Karte nach: Segmente ab Index 1 werden deaktiviert,
    /// die wallNext-Wand von Segment 0 aktiviert und
    /// <c>hasFinishedStartRoutine</c> gesetzt.
    /// </summary>
    internal static class SegmentRepair
    {
        /// <summary>
        /// Root transform shared by all placeholders. It is created on the first Replace call and
        /// created again whenever it compares equal to null, for example after the root object was
        /// destroyed.
        /// </summary>
        private static Transform _shed;

        internal static void Apply(MapHandler mapHandler)
        {
            if (mapHandler == null || mapHandler.segments == null) return;

            int filled = 0;
            for (int i = 0; i < mapHandler.segments.Length; i++)
            {
                MapHandler.MapSegment segment = mapHandler.segments[i];
                // A null entry cannot be filled because no MapSegment instances are created here,
                // so it is only logged; FinishInit skips it too.
                if (segment == null) { Plugin.Log.LogWarning($"[Forge] Segment {i} fehlt ganz – das kann der Mod nicht ersetzen."); continue; }

                GameObject parent = null;
                // Any exception while reading segmentParent leaves parent null, so that segment
                // gets a placeholder.
                try { parent = segment.segmentParent; } catch { /* Feld fehlt */ }

                if (parent == null)
                {
                    Replace(ref parent, $"Segment {i} (Ersatz)");
                    segment._segmentParent = parent;
                    filled++;
                    Plugin.Log.LogWarning($"[Forge] Segment {i} hatte kein segmentParent – Platzhalter eingesetzt, sonst bräche der Start des Spiels ab.");
                }

                // Only segment 0 is checked, matching FinishInit, which activates just that
                // segment's wall.
                if (i == 0 && segment.wallNext == null)
                {
                    GameObject wall = null;
                    Replace(ref wall, "Beach wallNext (Ersatz)");
                    segment.wallNext = wall;
                    filled++;
                    Plugin.Log.LogWarning("[Forge] Segment 0 hatte kein wallNext – Platzhalter eingesetzt, sonst bräche der Start des Spiels ab.");
                }
            }

            // filled counts parent and wall placeholders together. For example, two missing
            // parents plus a missing wallNext gives 3.
            if (filled > 0) Plugin.Log.LogInfo($"[Forge] {filled} Lücke(n) in den Segmenten überbrückt.");
        }

        /// <summary>
        /// Start-Routine der Karte, so wie das Spiel sie fährt.
        /// </summary>
        internal static void FinishInit(MapHandler mapHandler)
        {
            if (mapHandler == null || mapHandler.segments == null) return;

            // Apply runs first so the loops below see the placeholders instead of gaps.
            Apply(mapHandler);

            // Starting at 1 leaves segment 0 untouched.
            for (int i = 1; i < mapHandler.segments.Length; i++)
            {
                MapHandler.MapSegment segment = mapHandler.segments[i];
                if (segment == null) continue;

                GameObject parent = null; GameObject campfire = null;
                try { parent = segment.segmentParent; } catch { }
                try { campfire = segment.segmentCampfire; } catch { /* optional */ }

                if (parent != null) parent.SetActive(false);
                if (campfire != null) campfire.SetActive(false);
            }

            MapHandler.MapSegment first = mapHandler.segments.Length > 0 ? mapHandler.segments[0] : null;
            // A placeholder wall stays inactive in the hierarchy even after SetActive(true),
            // because its root was deactivated.
            if (first != null && first.wallNext != null) first.wallNext.SetActive(true);

            mapHandler.hasFinishedStartRoutine = true;

            Plugin.Log.LogInfo("[Forge] Start-Routine der Karte selbst abgeschlossen – die Startgegenstände kommen.");
        }

        private static void Replace(ref GameObject slot, string name)
        {
            if (_shed == null)
            {
                GameObject root = new GameObject("LorviNex_Segmentersatz");
                // The root is deactivated before any children are attached, so placeholders are
                // never active in the scene.
                root.SetActive(false);
                _shed = root.transform;
            }
            GameObject go = new GameObject(name);
            go.transform.SetParent(_shed, false);
            slot = go;
        }
    }
}
