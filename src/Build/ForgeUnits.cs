#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Build
{
    /// Verbände: Bauteile (Terrain/Props) mit demselben unit-Namen hängen
    /// unter einer gemeinsamen leeren Wurzel, die den Namen *und* den
    /// Drehpunkt trägt und sich als Ganzes bewegt. Die gespeicherte Karte
    /// bleibt flach: unit/pivot sind nur Verweise.
    internal static class ForgeUnits
    {
        internal const string Prefix = "LorviNex_Verbund_";

        /// Eintrag des Verbands in map.Units; null, wenn es keinen gibt.
        internal static UnitSpec? SpecOf(PeakMap? map, string? unit)
            => !string.IsNullOrEmpty(unit) && map?.Units != null && map.Units.TryGetValue(unit!, out var u) ? u : null;

        /// Eintrag des Verbands in map.Units, angelegt, wenn es noch keinen gibt – etwa um ihm eine
        /// Bewegung zu geben.
        internal static UnitSpec MotionFor(PeakMap map, string unit)
        {
            map.Units ??= new Dictionary<string, UnitSpec>();
            if (!map.Units.TryGetValue(unit, out var u)) map.Units[unit] = u = new UnitSpec();
            return u;
        }

        /// <summary>
        /// A unit moves if its motion has content or only a hit setting.
        /// </summary>
        internal static bool Moves(PeakMap? map, string? unit)
        { var m = SpecOf(map, unit)?.Motion; return m != null && (!m.IsEmpty || m.Hit != null); }

        /// Alle vorhandenen Verbandsnamen aus Terrain und Props (stabile
        /// Reihenfolge nach Erstvorkommen).
        internal static List<string> Names(PeakMap? map)
        {
            var names = new List<string>();
            if (map?.Terrain != null)
                foreach (var t in map.Terrain)
                    if (!string.IsNullOrEmpty(t?.Unit) && !names.Contains(t!.Unit!)) names.Add(t.Unit!);
            if (map?.Props != null)
                foreach (var p in map.Props)
                    if (!string.IsNullOrEmpty(p?.Unit) && !names.Contains(p!.Unit!)) names.Add(p.Unit!);
            return names;
        }

        /// <summary>
        /// Skips names taken by parts and by Units entries alike. With stem "Turm" and "Turm_1"
        /// taken, the result is "Turm_2".
        /// </summary>
        internal static string NewName(PeakMap? map, string stem)
        {
            var names = new HashSet<string>(Names(map));
            if (map?.Units != null) names.UnionWith(map.Units.Keys);
            for (int i = 1; ; i++)
            {
                var n = $"{stem}_{i}";
                if (!names.Contains(n)) return n;
            }
        }

        /// Drehpunkt des Verbands: der gespeicherte Pivot, sonst die Mitte
        /// der Ursprünge/Positionen seiner Teile. null = keine Teile.
        internal static Vector3? PivotOf(PeakMap? map, string? unit)
        {
            var pv = SpecOf(map, unit)?.Pivot;
            if (pv is { Length: >= 3 }) return new Vector3(pv[0], pv[1], pv[2]);
            bool any = false; var lo = Vector3.zero; var hi = Vector3.zero;
            void See(float[]? p)
            {
                if (p is not { Length: >= 3 }) return;
                var v = new Vector3(p[0], p[1], p[2]);
                if (!any) { lo = hi = v; any = true; }
                else { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            }
            if (map?.Terrain != null)
                foreach (var t in map.Terrain) if (t?.Unit == unit) See(t!.Origin);
            if (map?.Props != null)
                foreach (var p in map.Props) if (p?.Unit == unit) See(p!.Pos);
            // Centre of the bounding box, not the average. Parts at x = 0, 1 and 10 give a pivot
            // at x = 5.
            return any ? (lo + hi) * 0.5f : null;
        }

        /// Die Wurzel eines Verbands unter root. create: fehlende anlegen,
        /// am Drehpunkt. null = nicht da bzw. nicht angelegt.
        internal static Transform? ParentOf(PeakMap? map, string unit, Transform? root, bool create)
        {
            if (root == null || string.IsNullOrEmpty(unit)) return null;
            var t = root.Find(Prefix + unit);
            if (t != null || !create) return t;
            var go = new GameObject(Prefix + unit);
            go.transform.SetParent(root, false);
            var p = PivotOf(map, unit);
            // Without any parts or a pivot, the root sits at the world origin.
            go.transform.SetPositionAndRotation(p ?? Vector3.zero, Quaternion.identity);
            return go.transform;
        }

        /// Lebendes Objekt unter die Wurzel ziehen – weltraumtreu, damit
        /// es seine Position behält.
        internal static void Adopt(PeakMap? map, GameObject? go, string? unit, Transform? root)
        {
            if (go == null || string.IsNullOrEmpty(unit)) return;
            var p = ParentOf(map, unit!, root, create: true);
            // worldPositionStays = true, because the root may already be moved or turned.
            if (p != null && go.transform.parent != p) go.transform.SetParent(p, true);
        }

        /// Nach jedem (Teil-)Rebuild: Wurzeln anlegen, verwaiste auflösen,
        /// Drehpunkte und die Bewegung der Verbände einspielen.
        internal static void Sync(PeakMap? map, Transform? root, BuildReport? report)
        {
            if (map == null || root == null) return;
            var names = Names(map);
            // Verwaiste Wurzeln entfallen lassen (Verband aufgelöst/umbenannt),
            // lebende Teile zurück an die Oberfläche.
            foreach (var t in root.Cast<Transform>().ToList())
            {
                var nm = t.name;
                // Only roots with the prefix whose unit no longer has parts are removed; other
                // children of root stay untouched.
                if (!nm.StartsWith(Prefix, StringComparison.Ordinal) || names.Contains(nm.Substring(Prefix.Length))) continue;
                // Das Planetenfeld der Wurzel geht mit ihr, statt an root zu wandern.
                foreach (var c in t.Cast<Transform>().ToList())
                {
                    if (c.name == "LorviNex_Planetenfeld")
                        UnityEngine.Object.DestroyImmediate(c.gameObject);
                    else c.SetParent(root, true);
                }
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            foreach (var unit in names)
            {
                var p = ParentOf(map, unit, root, create: true)!;
                var om = p.GetComponent<ForgeMotion>();
                var unitSpec = SpecOf(map, unit);
                bool moves = Moves(map, unit);
                ForgeVariants.Mark(p.gameObject, ForgeVariants.IsRolled(unitSpec));
                // Put the motion back to its rest pose first, otherwise the position and rotation
                // checks would read a moved root.
                if (om != null) om.RestBase();
                var piv = PivotOf(map, unit) ?? p.position;
                bool displaced = (p.position - piv).sqrMagnitude > 1e-6f || p.rotation != Quaternion.identity;
                // The motion is rebuilt if the unit stops moving, its motion spec is a different
                // object, or the root has to be moved anyway.
                bool specChanged = om != null && ((!moves || !ReferenceEquals(om.Spec, unitSpec?.Motion)) || displaced);
                if (specChanged || displaced)
                {
                    // Kinder abhängen, Wurzel auf den Drehpunkt setzen, Kinder
                    // weltraumtreu wieder anhängen.
                    var kids = p.Cast<Transform>().ToList();
                    // Detach the children with their world pose kept, so moving the root does not
                    // carry the parts along.
                    foreach (var k in kids) k.SetParent(root, true);
                    if (specChanged) { RemoveMotion(p.gameObject); om = null; }
                    p.SetPositionAndRotation(piv, Quaternion.identity);
                    foreach (var k in kids) k.SetParent(p, true);
                }
                ForgePlanet.Attach(p.gameObject, unitSpec?.Planet, report, $"Verbund {unit}", unit);
                if (moves)
                {
                    // Each part's own motion is removed, because it would stack on top of the
                    // unit's motion.
                    foreach (Transform part in p)
                    {
                        if (part.GetComponent<ForgeMotion>() == null) continue;
                        RemoveMotion(part.gameObject);
                        report?.Warn($"Verbund '{unit}': '{part.name}' bewegt sich nicht mehr einzeln – der ganze Verbund bewegt sich.");
                    }
                    // An existing motion is reused if it was kept; a new one is attached only
                    // after a rebuild or on first setup.
                    if (om == null) ForgeMotion.Attach(p.gameObject, unitSpec!.Motion, report, $"Verbund {unit}");
                }
            }
            // Varianten-Vorschau nur außerhalb des Spiel-Aufbaus.
            if (!RuntimeGenerator.InBuild)
                ForgeVariants.Apply(map, root, ForgeVariants.PreviewRoll, false);
        }

        /// ForgeHit, ForgeMotion und einen kinematischen Rigidbody vom Objekt
        /// entfernen.
        private static void RemoveMotion(GameObject go)
        {
            foreach (var h in go.GetComponents<ForgeHit>()) UnityEngine.Object.DestroyImmediate(h);
            foreach (var m in go.GetComponents<ForgeMotion>()) UnityEngine.Object.DestroyImmediate(m);
            if (go.GetComponent<Rigidbody>() is Rigidbody rb && rb.isKinematic)
                UnityEngine.Object.DestroyImmediate(rb);
        }
    }
}
