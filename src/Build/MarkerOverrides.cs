using System.Collections.Generic;
using System.Globalization;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    // Map markers are components that already exist in the scene — the campfires, the fog walls, the
    // spawn points and the weather zones. Instead of instantiating markers we move the existing ones.
    internal static class MarkerOverrides
    {
        /// <summary>
        /// The scene's own local position of each marker, taken the first time it is touched and
        /// never overwritten, so later moves cannot change what counts as original.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> Originals = new Dictionary<Transform, Vector3>();

        // The scene's own local rotation of each marker, remembered once.
        private static readonly Dictionary<Transform, Quaternion> OriginalRots = new Dictionary<Transform, Quaternion>();
        // The scene's own local scale of each marker, remembered once.
        private static readonly Dictionary<Transform, Vector3> OriginalScales = new Dictionary<Transform, Vector3>();

        internal static Vector3 OriginalOf(Transform t)
        {
            if (t == null) return Vector3.zero;
            // The LOCAL position is remembered once; it is reported in the world under the parent's
            // CURRENT transform, so each member of a moved group keeps its own spot.
            Vector3 local;
            // A marker never touched reports where it is now.
            if (!Originals.TryGetValue(t, out local)) return t.position;
            // Example: a remembered local (1,0,0) under a parent moved to (10,0,0) reports
            // (11,0,0), not the old world spot.
            return t.parent != null ? t.parent.TransformPoint(local) : local;
        }

        internal static Quaternion OriginalRotOf(Transform t)
        {
            if (t == null) return Quaternion.identity;
            Quaternion local;
            if (!OriginalRots.TryGetValue(t, out local)) return t.rotation;
            // Same rule as positions: the remembered local rotation is composed with the parent's
            // current rotation.
            return t.parent != null ? t.parent.rotation * local : local;
        }

        internal static Vector3 OriginalScaleOf(Transform t)
        {
            if (t == null) return Vector3.one;
            Vector3 s;
            // Scale is handed back as the remembered local scale, with no parent applied.
            return OriginalScales.TryGetValue(t, out s) ? s : t.localScale;
        }

        // Markers placed and left visible by the last Apply — a set, not a loop over all markers
        private static readonly HashSet<Transform> Shown = new HashSet<Transform>();

        /// <summary>
        /// True when the transform or any ancestor was left visible by the last Apply, so a child
        /// of a shown marker counts as shown too.
        /// </summary>
        internal static bool IsShownMarker(Transform t)
        {
            for (Transform c = t; c != null; c = c.parent)
                if (Shown.Contains(c)) return true;
            return false;
        }

        /// <summary>
        /// Only the first call per transform records anything; position, rotation and scale are
        /// stored together, so all three maps hold the same keys.
        /// </summary>
        internal static void RememberOriginal(Transform t)
        {
            if (t == null || Originals.ContainsKey(t)) return;
            Originals[t] = t.localPosition;
            OriginalRots[t] = t.localRotation;
            OriginalScales[t] = t.localScale;
        }

        // The fog walls: child transforms "Fogwall_Next" and "Fogwall_Prev" of each fog sphere
        internal static List<Transform> FogWalls()
        {
            var list = new List<Transform>();
            // Sorted, so the walls come out in a stable order and a wall index keeps meaning the
            // same wall; each sphere adds Next before Prev, and a missing child is simply skipped.
            foreach (var o in Sorted(Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None)))
            {
                var next = o.transform.Find("Fogwall_Next");
                if (next != null) list.Add(next);
                var prev = o.transform.Find("Fogwall_Prev");
                if (prev != null) list.Add(prev);
            }
            return list;
        }

        // Hide without changing the hierarchy (so indices stay stable).
        // Weather zones are switched as a whole gameobject; everything else by its renderers and colliders.
        internal static void SetHidden(Transform t, bool hidden)
        {
            if (t == null) return;
            if (IsWeather(t))
            {
                // Only toggles when the state differs, so an already matching zone is left
                // untouched.
                if (t.gameObject.activeSelf == hidden) t.gameObject.SetActive(!hidden);
                return;
            }
            // Inactive children are included, so parts that are switched off at the moment are
            // still shown or hidden.
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))   r.enabled   = !hidden;
            foreach (var c in t.GetComponentsInChildren<Collider>(true))   c.enabled   = !hidden;
        }

        // Weather zones: found by their component
        internal static List<Transform> Weather()
        {
            var list = new List<Transform>();
            // Only the scene's own zones: anything under the forge's roots is left out.
            void Collect<T>() where T : Component
            {
                // A transform carrying two zone components is listed once, thanks to the Contains
                // check.
                foreach (var o in Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (o != null && !IsForgeOwned(o.transform) && !list.Contains(o.transform))
                        list.Add(o.transform);
            }
            Collect<WindChillZone>();
            Collect<TornadoSpawner>();
            Collect<EruptionSpawner>();
            Collect<SpecialDayZone>();
            // Sorted after collecting, so the weather index does not depend on the order the
            // component types were searched in.
            return Sorted(list);
        }

        internal static bool IsForgeOwned(Transform t)
        {
            for (Transform a = t; a != null; a = a.parent)
                if (a.name == "LorviNex" || a.name == "LorviNex_Templates") return true;
            return false;
        }

        internal static bool IsWeather(Transform t)
        {
            return t != null && (
                t.GetComponent<WindChillZone>()  != null
             || t.GetComponent<TornadoSpawner>() != null
             || t.GetComponent<EruptionSpawner>() != null
             || t.GetComponent<SpecialDayZone>()  != null);
        }

        internal static string WeatherKind(Transform t)
        {
            if (t == null) return "Wetter";
            var w = t.GetComponent<WindChillZone>();
            if (w != null)
            {
                // Wind, snow and rain are all wind zones — the object's name tells them apart.
                var n = t.name.ToLowerInvariant();
                // Rain is checked first: a name holding both "rain" and "snow" counts as rain.
                if (n.Contains("rain"))                         return "Regensturm";
                if (n.Contains("snow") || w.statusType == CharacterAfflictions.STATUSTYPE.Cold) return "Schneesturm";
                return "Windsturm";
            }
            if (t.GetComponent<TornadoSpawner>()  != null) return "Tornados";
            if (t.GetComponent<EruptionSpawner>() != null) return "Eruptionen";
            return "Sonderwetter";
        }

        // A zone's own measure: its box. Remembered once per zone — resizing scales against the
        // original, so a zone that was resized twice does not grow twice.
        private static readonly Dictionary<Transform, Vector3> ZoneSizes = new Dictionary<Transform, Vector3>();

        internal static void RememberZone(Transform t)
        {
            // Only the first size is kept; objects with neither zone component record nothing.
            if (t == null || ZoneSizes.ContainsKey(t)) return;
            var w = t.GetComponent<WindChillZone>();
            if (w != null) ZoneSizes[t] = w.windZoneBounds.size;
            else
            {
                var s = t.GetComponent<SpecialDayZone>();
                if (s != null) ZoneSizes[t] = s.bounds.size;
            }
        }

        internal static Vector3? ZoneSize(Transform t)
        {
            if (t == null) return null;
            var w = t.GetComponent<WindChillZone>();
            if (w != null) return w.windZoneBounds.size;
            var s = t.GetComponent<SpecialDayZone>();
            return s != null ? (Vector3?)s.bounds.size : null;
        }

        internal static Vector3? OriginalZoneSize(Transform t)
        {
            Vector3 s;
            // Falls back to the current size when nothing was remembered.
            return t != null && ZoneSizes.TryGetValue(t, out s) ? (Vector3?)s : ZoneSize(t);
        }

        // The zone's box is centred ON the object, so a moved object takes its zone along.
        internal static void RecenterZone(Transform t)
        {
            if (t == null) return;
            var w = t.GetComponent<WindChillZone>();
            // Bounds is a struct: it is copied, changed and assigned back, otherwise the change
            // would be lost.
            if (w != null) { var b = w.windZoneBounds; b.center = t.position; w.windZoneBounds = b; }
            var s = t.GetComponent<SpecialDayZone>();
            if (s != null)
            {
                var b = s.bounds; b.center = t.position; s.bounds = b;
                // The outer bound moves along with the inner one.
                var o = s.outerBounds; o.center = t.position; s.outerBounds = o;
            }
        }

        // The SIZE is the knob for a zone. Scales from the ORIGINAL size, so switching back to (1,1,1)
        // restores the map's own box exactly.
        internal static void SetZoneScale(Transform t, Vector3 scale)
        {
            if (t == null) return;
            RememberZone(t);
            Vector3 orig;
            // Objects without a box (tornado and eruption spawners) stop here.
            if (!ZoneSizes.TryGetValue(t, out orig)) return;
            // Example: an original box of (100,50,100) at scale (2,1,0.5) becomes (200,50,50).
            var size = Vector3.Scale(orig, scale);
            var w = t.GetComponent<WindChillZone>();
            if (w != null) { var b = w.windZoneBounds; b.size = size; w.windZoneBounds = b; }
            var s = t.GetComponent<SpecialDayZone>();
            if (s != null)
            {
                var b = s.bounds; b.size = size; s.bounds = b;
                // The outer bound is the inner one plus its blend zone.
                var o = s.outerBounds; o.size = size + Vector3.one * s.blendSize; s.outerBounds = o;
            }
            // Recentred after resizing, so the new box sits on the object.
            RecenterZone(t);
        }

        internal static void ResetZone(Transform t)
        {
            if (t == null) return;
            // Only zones that were resized are scaled back; others just get centred.
            if (ZoneSizes.ContainsKey(t)) SetZoneScale(t, Vector3.one);
            else RecenterZone(t);
        }

        // Brings every zone whose centre is not at its object's place back onto the object.
        // Returns how many were moved.
        internal static int RecenterAllZones()
        {
            int n = 0;
            foreach (var w in Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (w == null) continue;
                // A centre off by at most 0.1 units (squared distance 0.01) is treated as already
                // in place and not counted.
                if ((w.windZoneBounds.center - w.transform.position).sqrMagnitude <= 0.01f) continue;
                RecenterZone(w.transform); n++;
            }
            foreach (var s in Object.FindObjectsByType<SpecialDayZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (s == null) continue;
                if ((s.bounds.center - s.transform.position).sqrMagnitude <= 0.01f) continue;
                RecenterZone(s.transform); n++;
            }
            return n;
        }

        // Weather moves whole zones: position the same way, size = the SCALE applied to the zone's
        // own box
        private static void MoveWeather(List<MarkerMove> moves, BuildReport report)
        {
            if (moves == null || moves.Count == 0) return;
            var list = Weather();
            foreach (var m in moves)
            {
                if (m.Index < 0 || m.Index >= list.Count)
                {
                    // A wrong index is warned about and skipped; the remaining moves still run.
                    report.Warn(string.Format(CultureInfo.InvariantCulture, "Wetter[{0}] gibt es nicht — die Scene hat {1}.", m.Index, list.Count));
                    continue;
                }
                var t0 = list[m.Index];
                // Recorded before anything changes, so the originals are the scene's own values.
                RememberOriginal(t0);
                RememberZone(t0);
                var before = t0.position;
                if (m.Pos != null && m.Pos.Length >= 3)
                    t0.position = TerrainBuilder.Vec(m.Pos);
                if (m.Scale != null && m.Scale.Length >= 3)
                    SetZoneScale(t0, TerrainBuilder.Vec(m.Scale));
                else
                    RecenterZone(t0);   // no size recorded — still centred on the object
                // Weather markers are not entered into Shown.
                SetHidden(t0, m.Hidden);
                report.MarkersMoved++;
                report.Info(string.Format(CultureInfo.InvariantCulture, "Wetter[{0}] '{1}' ({2}) {3}.",
                    m.Index, t0.name, WeatherKind(t0),
                    m.Hidden ? "aus" : "von " + TerrainBuilder.Fmt(before) + " nach " + TerrainBuilder.Fmt(t0.position)));
            }
        }

        // Spawn points are numbered — SpawnPoint.index. A move's index picks one of those numbers,
        // and every spawn point carrying that number is moved.
        private static void MoveSpawnPoints(List<MarkerMove> moves, BuildReport report)
        {
            if (moves == null || moves.Count == 0) return;
            var all = Sorted(Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            if (all.Count == 0) { report.Warn("Keine Spawnpunkte in der Scene."); return; }
            // The distinct numbers in the order of first appearance in the sorted list; a move's
            // index is a place in this list, not the number itself.
            var numbers = new List<int>();
            foreach (var s in all)
            {
                int n = s.index;
                if (!numbers.Contains(n)) numbers.Add(n);
            }
            foreach (var m in moves)
            {
                if (m.Index < 0 || m.Index >= numbers.Count)
                {
                    report.Warn(string.Format(CultureInfo.InvariantCulture,
                        "SpawnPoint[{0}] gibt es nicht — die Scene hat {1} Nummern.", m.Index, numbers.Count));
                    continue;
                }
                int n = numbers[m.Index];
                int moved = 0;
                Vector3 before = Vector3.zero;
                foreach (var s in all)
                {
                    if (s.index != n) continue;
                    var t = s.transform;
                    RememberOriginal(t);
                    // The report shows where the first spawn point of the group stood.
                    if (moved == 0) before = t.position;
                    if (m.Pos != null && m.Pos.Length >= 3) t.position = TerrainBuilder.Vec(m.Pos);
                    if (m.Rot != null && m.Rot.Length >= 3) t.rotation = Quaternion.Euler(TerrainBuilder.Vec(m.Rot));
                    moved++;
                }
                report.MarkersMoved++;
                // The target is formatted from m.Pos when a position was given, otherwise the
                // group stayed where it was.
                report.Info(string.Format(CultureInfo.InvariantCulture,
                    "SpawnPoint[{0}] (Nummer {1}, {2} Stück) von {3} nach {4} verschoben.",
                    m.Index, n, moved, TerrainBuilder.Fmt(before),
                    m.Pos != null && m.Pos.Length >= 3 ? TerrainBuilder.Fmt(TerrainBuilder.Vec(m.Pos)) : TerrainBuilder.Fmt(before)));
            }
        }

        internal static void Apply(MarkerSpec spec, BuildReport report)
        {
            if (spec == null) return;
            // Cleared each time, so only markers shown by this Apply count afterwards.
            Shown.Clear();
            MoveSpawnPoints(spec.SpawnPoints, report);
            // A campfire that the map itself carries gets its placement from the map; the list stays
            // in place so the recorded indices still line up, and those entries are skipped.
            Move<Campfire>(Sorted(Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None)),
                spec.Campfires, "Campfire", report, skip: IsMapContent);
            Move<FogSphereOrigin>(Sorted(Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None)),
                spec.FogOrigins, "FogSphereOrigin", report);
            Move<Transform>(FogWalls(), spec.FogWalls, "Fogwall", report);   // child transforms
            MoveWeather(spec.Weather, report);
        }

        // Enumeration order of scene markers is not guaranteed across runs. Deterministic order
        // (hierarchy path, and for equal paths the sibling indices and the component's place on its
        // object) makes an index pick a stable object.
        internal static List<T> Sorted<T>(IEnumerable<T> components) where T : Component
        {
            var keyed = new List<(T c, string primary, string stable)>();
            var counts = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var c in components)
            {
                if (c == null) continue;
                string p = PathOf(c.transform);
                keyed.Add((c, p, null));
                int n;
                counts[p] = counts.TryGetValue(p, out n) ? n + 1 : 1;
            }
            for (int i = 0; i < keyed.Count; i++)
                if (counts[keyed[i].primary] > 1)
                    keyed[i] = (keyed[i].c, keyed[i].primary, HierarchyKey(keyed[i].c));
            keyed.Sort(delegate((T c, string primary, string stable) a, (T c, string primary, string stable) b)
            {
                int r = string.CompareOrdinal(a.primary, b.primary);
                // Ordinal string comparison, so the order does not follow the current culture.
                return r != 0 ? r : string.CompareOrdinal(a.stable, b.stable);
            });
            var sorted = new List<T>(keyed.Count);
            foreach (var k in keyed) sorted.Add(k.c);
            return sorted;
        }

        // Sibling indices along the hierarchy, plus the component's position on its object.
        internal static string HierarchyKey(Component c)
        {
            var parts = new List<string>();
            for (Transform t = c.transform; t != null; t = t.parent)
                parts.Add(t.GetSiblingIndex().ToString("D6", CultureInfo.InvariantCulture));
            parts.Reverse();
            // The component's index among those on its object separates two markers on the same
            // object.
            int comp = System.Array.IndexOf(c.GetComponents<Component>(), c);
            return c.gameObject.scene.name + "/" + string.Join("/", parts)
                 + "#" + comp.ToString("D4", CultureInfo.InvariantCulture);
        }

        // A scene object the map carries itself: under the map's root or carrying a prop reference.
        internal static bool IsMapContent(Transform t)
        {
            for (Transform c = t; c != null; c = c.parent)
                if (c.name == "LorviNex" || c.GetComponent<ForgePropRef>() != null)
                    return true;
            return false;
        }

        private static void Move<T>(List<T> targets, List<MarkerMove> moves, string label, BuildReport report,
            System.Func<Transform, bool> skip = null) where T : Component
        {
            if (moves == null || moves.Count == 0) return;
            foreach (var m in moves)
            {
                if (m.Index < 0 || m.Index >= targets.Count)
                {
                    report.Warn(string.Format(CultureInfo.InvariantCulture, "{0}[{1}] gibt es nicht — die Scene hat {2}.", label, m.Index, targets.Count));
                    continue;
                }
                var t = targets[m.Index];
                // A skipped entry keeps its index, so later indices still line up with the map
                // file.
                if (skip != null && skip(t.transform))
                {
                    report.Info(string.Format(CultureInfo.InvariantCulture,
                        "{0}[{1}] '{2}' ist ein Objekt der Karte (props) – Lage kommt von dort, Eintrag übergangen.", label, m.Index, t.name));
                    continue;
                }
                RememberOriginal(t.transform);
                Vector3 before = t.transform.position;
                if (m.Pos   != null && m.Pos.Length   >= 3) t.transform.position   = TerrainBuilder.Vec(m.Pos);
                if (m.Rot   != null && m.Rot.Length   >= 3) t.transform.rotation   = Quaternion.Euler(TerrainBuilder.Vec(m.Rot));
                if (m.Scale != null && m.Scale.Length >= 3) t.transform.localScale = TerrainBuilder.Vec(m.Scale);
                SetHidden(t.transform, m.Hidden);
                // Hiding takes the marker out of Shown again, so a later move can undo an earlier
                // show.
                if (m.Hidden) Shown.Remove(t.transform); else Shown.Add(t.transform);
                report.MarkersMoved++;
                report.Info(string.Format(CultureInfo.InvariantCulture, "{0}[{1}] '{2}' von {3} ",
                    label, m.Index, t.name, TerrainBuilder.Fmt(before)) + "nach " + TerrainBuilder.Fmt(t.transform.position) + " verschoben.");
            }
        }

        internal static string PathOf(Transform transform)
        {
            var parts = new List<string>();
            for (var t = transform; t != null; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            // Equal names give equal paths, which is why Sorted needs its tie key.
            return string.Join("/", parts);
        }
    }
}
