using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Expedition;

/// <summary>
/// Das Gestein des Plateaus, gelesen aus den Renderern unter seiner Wurzel.
///
/// <see cref="Of"/> sammelt von jedem Renderer mit Felsmaterial die Weltbox und das
/// Material. <see cref="Pick"/> nimmt davon die Boxen, die unter den Teilen liegen, und
/// gibt das Material mit dem groessten Ueberlappungsvolumen.
/// </summary>
internal sealed class PlatformLook
{
    private readonly List<Bounds> _boxes = new List<Bounds>();
    private readonly List<Material> _mats = new List<Material>();
    private readonly Dictionary<Material, float> _share = new Dictionary<Material, float>();

    /// <summary>Das haeufigste Gestein der Flaeche. Das, was <see cref="Pick"/> liefert,
    /// wenn unter den Teilen kein Gestein liegt.</summary>
    internal  Material MostCommon;

    /// <summary>Anteil an der Flaeche, unter den ein Gestein fallen muss, um nicht zu zaehlen.</summary>
    internal const float MinShare = 0.1f;

    /// <summary>
    /// Only the three largest shares are listed, as whole percentages.
    /// </summary>
    internal string Summary => string.Join(", ", _share.OrderByDescending(kv => kv.Value).Take(3)
        .Select(kv => $"{kv.Key.name} {kv.Value:P0}"));

    /// <summary>Wie viele Boxen erkannt wurden. 0 = dies liegt nicht auf der Flaeche.</summary>
    internal int Count => _boxes.Count;

    internal static PlatformLook Of(Transform root)
    {
        var look = new PlatformLook();
        // A null root gives an empty look: Count 0 and MostCommon null.
        if (root == null) return look;
        // Renderer, die ein RockMaterialSwapper umfaerbt, zaehlen unter dessen Material.
        var swap = Swaps(root);
        var share = new Dictionary<Material, float>();
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r == null) continue;
            var f = r.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) continue;

            // Sonst das erste Felsmaterial des Renderers.
            if (!swap.TryGetValue(r, out var m))
                foreach (var mat in r.sharedMaterials)
                {
                    if (IsRock(mat)) { m = mat; break; }
                }
            if (m == null) continue;

            var box = WorldBox(f);
            look._boxes.Add(box);
            look._mats.Add(m);
            var s = box.size;
            share.TryGetValue(m, out var v);
            // A box weighs the sum of its three face areas, so thin plates count as much as solid
            // blocks. For example, a 2 × 1 × 4 box adds 8 + 2 + 4 = 14.
            share[m] = v + s.x * s.z + s.x * s.y + s.y * s.z;    // aus der Sicht, nicht im Raum
        }
        // Equal weights are settled by ordinal name, so the same map always gives the same rock.
        look.MostCommon = share.Count > 0
            ? share.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.name, StringComparer.Ordinal).First().Key
            : null;
        var total = share.Values.Sum();
        // The shares sum to 1. If the total is 0, _share stays empty, so Pick never votes and
        // falls back to MostCommon.
        if (total > 0) foreach (var kv in share) look._share[kv.Key] = kv.Value / total;
        return look;
    }

    /// <summary>
    /// Felsmaterial: als Fels bekannt, Ziel eines Swappers oder triplanar — und kein
    /// Bewuchs, Holz, Sand, Schnee oder Boden.
    /// </summary>
    private static bool IsRock(Material m)
    {
        if (m == null) return false;
        if (!RockLook.IsRockMaterial(m) && !SwapNames.Contains(m.name) && !SurfaceMaterials.IsTriplanar(m)) return false;
        var n = m.name.ToLowerInvariant();
        foreach (var x in NotRock) if (n.Contains(x)) return false;
        return true;
    }

    private static readonly string[] NotRock = { "thorn", "yuzu", "tree", "pine", "fungus", "shroom",
        "foliage", "vine", "plane", "boat", "redwood", "wood", "sand", "snow", "ground", "dirt", "mud", "grass" };

    /// <summary>
    /// Welcher Renderer unter <paramref name="root"/> welches Material traegt,
    /// aus den RockMaterialSwappern darunter.
    /// </summary>
    internal  static Dictionary<MeshRenderer, Material> Swaps(Transform root)
    {
        var map = new Dictionary<MeshRenderer, Material>();
        foreach (var sw in root.GetComponentsInChildren<RockMaterialSwapper>(true))
        {
            if (sw == null || sw.mat == null || sw.parents == null) continue;
            // SwapNames is static and only grows. IsRock accepts swapper targets only after some
            // Swaps or ApplySceneSwaps call has recorded them; Of runs Swaps before its first
            // IsRock.
            SwapNames.Add(sw.mat.name);
            foreach (var p in sw.parents)
            {
                if (p == null) continue;
                foreach (var r in p.GetComponentsInChildren<MeshRenderer>(true))
                    if (r != null) map[r] = sw.mat;
            }
        }
        return map;
    }

    private static readonly HashSet<string> SwapNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Wendet die Swapper der <paramref name="scene"/> auf die Renderer unter
    /// <paramref name="within"/> an. Liefert, wie viele Renderer umgefaerbt wurden.
    /// </summary>
    internal  static int ApplySceneSwaps(UnityEngine.SceneManagement.Scene scene, Transform within)
    {
        if (!scene.IsValid() || within == null) return 0;
        int n = 0;
        foreach (var go in scene.GetRootGameObjects())
            foreach (var sw in go.GetComponentsInChildren<RockMaterialSwapper>(true))
            {
                if (sw == null || sw.mat == null || sw.parents == null) continue;
                SwapNames.Add(sw.mat.name);
                foreach (var p in sw.parents)
                {
                    if (p == null) continue;
                    // Nur Gruppen, die in within stecken oder within enthalten.
                    if (!(p.IsChildOf(within) || within.IsChildOf(p))) continue;
                    foreach (var r in p.GetComponentsInChildren<MeshRenderer>(true))
                        if (r != null && r.transform.IsChildOf(within)) { r.sharedMaterial = sw.mat; n++; }
                }
            }
        return n;
    }

    /// <summary>
    /// Das Gestein unter diesen Teilen: das Material mit dem groessten Ueberlappungsvolumen
    /// mit ihren Flaechen-Renderern. <paramref name="score"/> ist dieses Volumen.
    /// </summary>
    internal  Material Pick(List<GameObject> parts, out float score)
    {
        score = 0f;
        var foo = new List<Bounds>();
        foreach (var g in parts)
        {
            if (g == null) continue;
            foreach (var r in g.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                // Nur Renderer, die eine Flaeche tragen.
                if (!r.sharedMaterials.Any(SurfaceMaterials.IsSurface)) continue;
                var f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                var b = WorldBox(f);
                // Expand adds to the size, so each side grows by 1.5. A part 2 wide becomes 5
                // wide, which catches rock lying just beside or below it.
                b.Expand(3f);
                foo.Add(b);
            }
        }
        if (foo.Count == 0) return null;
        // EIN Block ueber alle Teile, als Vorfilter.
        var area = foo[0]; foreach (var x in foo) area.Encapsulate(x);

        // Gesteine unter MinShare der Flaeche zaehlen nicht.
        var vote = new Dictionary<Material, float>();
        for (int i = 0; i < _boxes.Count; i++)
        {
            var b = _boxes[i];
            // A cheap test against the single block skips most terrain boxes before the per-part
            // loop.
            if (!b.Intersects(area)) continue;
            float sum = 0f;
            foreach (var f in foo) if (f.Intersects(b)) sum += Overlap(f, b);
            if (sum <= 0f) continue;
            // Only materials holding at least MinShare of the weight collected in Of may vote. A
            // rarer rock is ignored here even if it lies right under the parts.
            if (!_share.TryGetValue(_mats[i], out var s) || s < MinShare) continue;
            vote.TryGetValue(_mats[i], out var v);
            vote[_mats[i]] = v + sum;
        }
        // With no vote, the score stays 0. The result is null when Of found no rock at all.
        if (vote.Count == 0) return MostCommon;          // nichts darunter: die Umgebung
        // Ties are broken the same way as for MostCommon.
        var win = vote.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.name, StringComparer.Ordinal).First();
        score = win.Value;
        return win.Key;
    }

    /// <summary>
    /// Setzt <paramref name="target"/> auf die Flaechen dieser Teile. Ist <c>keep</c>
    /// gegeben, werden dort zuvor die bisherigen Materialien jedes Renderers gesichert,
    /// der noch nicht darin steht. Liefert, was geaendert wurde.
    /// </summary>
    internal  static int Apply(List<GameObject> parts, Material target,
                                      Dictionary<Renderer, Material[]> keep = null)
    {
        if (target == null) return 0;
        // Das Material, wie es im Bundle heisst, falls vorhanden.
        target = RockLook.Find(target.name) ?? target;
        int n = 0;
        foreach (var g in parts)
        {
            if (g == null) continue;
            if (keep != null)
                foreach (var r in g.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // The first save of a renderer wins. After repeated Apply calls, Restore
                    // returns the materials from before the first call.
                    if (r != null && !keep.ContainsKey(r)) keep[r] = r.sharedMaterials;
                }
            n += SurfaceMaterials.Apply(g, target, null);
        }
        return n;
    }

    /// <summary>Setzt, was <see cref="Apply"/> gesichert hat.</summary>
    internal  static void Restore(Dictionary<Renderer, Material[]> keep)
    {
        if (keep == null) return;
        // Renderers destroyed since the save compare equal to null and are skipped. The dictionary
        // is emptied, so the next Apply starts a new save.
        foreach (var kv in keep) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
        keep.Clear();
    }

    /// <summary>
    /// Die Teile (Props und Scatter) der Gruppe <paramref name="group"/> — bei null alle —,
    /// die kein eigenes Material tragen.
    /// </summary>
    internal  static List<GameObject> PartsOf(Transform root, PeakMap map, string group)
    {
        var list = new List<GameObject>();
        if (root == null || map == null) return list;
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            if (tag == null) continue;
            string grp, mat;
            if (tag.kind == ForgeTag.Kind.Prop
                && tag.index >= 0 && tag.index < map.Props.Count)
            { var p = map.Props[tag.index]; grp = p.Group; mat = p.Material; }
            else if (tag.kind == ForgeTag.Kind.Scatter
                && tag.index >= 0 && tag.index < map.Scatters.Count)
            { var s = map.Scatters[tag.index]; grp = s.Group; mat = s.Material; }
            else continue;
            // A null group takes every part not marked as custom.
            if (group == null || CampPlatform.IsPart(grp, group))
                if (!SurfaceMaterials.IsCustom(mat)) list.Add(tag.gameObject);
        }
        return list;
    }

    /// <summary>
    /// Wie <see cref="PartsOf"/> — aus EINEM Durchlauf, gruppiert nach dem Lagernamen
    /// vor dem Plattform-Zusatz des Gruppennamens.
    /// </summary>
    internal  static Dictionary<string, List<GameObject>> PartsByCamp(Transform root, PeakMap map)
    {
        var all = new Dictionary<string, List<GameObject>>();
        if (root == null || map == null) return all;
        const string suffix = " · Plattform";
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            if (tag == null) continue;
            string grp, mat;
            if (tag.kind == ForgeTag.Kind.Prop
                && tag.index >= 0 && tag.index < map.Props.Count)
            { var p = map.Props[tag.index]; grp = p.Group; mat = p.Material; }
            else if (tag.kind == ForgeTag.Kind.Scatter
                && tag.index >= 0 && tag.index < map.Scatters.Count)
            { var s = map.Scatters[tag.index]; grp = s.Group; mat = s.Material; }
            else continue;
            // A result of 0 or -1 means there is no camp name in front of the suffix, and the part
            // is skipped.
            int c = grp?.IndexOf(suffix, StringComparison.Ordinal) ?? -1;
            if (c <= 0 || SurfaceMaterials.IsCustom(mat)) continue;
            var name = grp.Substring(0, c);
            // Dieselbe Zugehoerigkeit wie PartsOf: IsPart, nicht StartsWith.
            if (!CampPlatform.IsPart(grp, name)) continue;
            // Each camp's list is created on its first part, so every list in the result has at
            // least one entry.
            if (!all.TryGetValue(name, out var list)) all[name] = list = new();
            list.Add(tag.gameObject);
        }
        return all;
    }

    /// <summary>Weltumriss eines Meshs aus seinen acht transformierten Ecken.</summary>
    internal  static Bounds WorldBox(MeshFilter f)
    {
        var lb = f.sharedMesh.bounds;
        var m = f.transform.localToWorldMatrix;
        var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
        // Bits 0, 1 and 2 of i choose the sign on x, y and z, giving each of the eight corners
        // once.
        for (int i = 0; i < 8; i++)            // acht Ecken — sonst misst eine
        {                                      // gedrehte Platte zu klein
            var c = lb.center + Vector3.Scale(lb.extents,
                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            b.Encapsulate(m.MultiplyPoint3x4(c));
        }
        return b;
    }

    // Jede Kante eines Ueberlapps zaehlt mindestens MinShare, damit sich nur beruehrende
    // Boxen nicht mit Volumen 0 herausfallen.
    private static float Overlap(Bounds a, Bounds b)
    {
        float x = Mathf.Min(a.max.x, b.max.x) - Mathf.Max(a.min.x, b.min.x);
        float y = Mathf.Min(a.max.y, b.max.y) - Mathf.Max(a.min.y, b.min.y);
        float z = Mathf.Min(a.max.z, b.max.z) - Mathf.Max(a.min.z, b.min.z);
        if (x < 0 || y < 0 || z < 0) return 0f;
        // Each edge is raised to at least MinShare, so a box that only touches (x = 0, y = 2, z =
        // 3) still scores 0.1 · 2 · 3 = 0.6.
        return Mathf.Max(x, MinShare) * Mathf.Max(y, MinShare) * Mathf.Max(z, MinShare);
    }
}
