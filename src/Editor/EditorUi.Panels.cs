/*
 * Applies the platform view and sets the summit point for the platform panel. The view is stored
 * in the shared _platformView and applied by toggling the visibility of area groups. The summit
 * point is taken from the highest summit part, saved with Commit, and shown by syncing the summit
 * marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Build;

namespace LorviNex.Editor {
internal sealed partial class EditorUi {
    /// <summary>
    /// Gathers the distinct groups of props and scatters that have a platform role, treating a null
    /// scatter list as empty. For each group it passes true when a view is chosen and the group's
    /// role differs from it. For example, with view Start, "Gipfel" gets true and "Absturzstelle"
    /// gets false.
    /// </summary>
    internal static void ApplyPlatformView(LorviNex.Format.PeakMap map, Expedition.CampPlatform.Site? view) {
        _platformView = view;
        // The view is stored even when no map is given.
        if (map == null) return;
        foreach (string g in map.Props.Select(p => p?.Group ?? "").Concat((map.Scatters ?? new List<ScatterSpec>()).Select(s => s?.Group ?? "")).Where(g => Expedition.CampPlatform.RoleOf(g) != null).Distinct().ToList())
            Sichtbarkeit.SetGebiet(g, view != null && Expedition.CampPlatform.RoleOf(g) != view);
    }

    // Gipfelpunkt (= Expedition-Ende) auf die hoechste Stelle der Gipfel-Teile.
    // Rueckgabe: der gesetzte Punkt, null ohne Gipfel-Teile.
    internal static Vector3? SetPlatformSummit(LorviNex.Format.PeakMap map) {
        if (map?.Base == null) return null;
        Bounds? top = null;
        for (int i = 0; i < map.Props.Count; i++) {
            if (Expedition.CampPlatform.RoleOf(map.Props[i]?.Group) != Expedition.CampPlatform.Site.Summit) continue;
            Bounds? b = EditorSession.BoundsOf(new Sel(ForgeTag.Kind.Prop, i));
            // Keeps the summit part whose bounds reach highest and skips parts that have no
            // bounds.
            if (b != null && (top == null || b.Value.max.y > top.Value.max.y)) top = b;
        }
        if (top == null) { EditorSession.Say(Loc.Tr("Keine Gipfel-Teile gebaut – erst Teile ins Gebiet „Gipfel“ setzen.", "No summit parts built – first place parts in the “Gipfel” area group."), 4f, true); return null; }
        Vector3 sp = new Vector3(top.Value.center.x, top.Value.max.y, top.Value.center.z);
        // The stored point is rounded to two decimals, while the returned point keeps full
        // precision.
        map.Base.EndPoint = new[] { (float)System.Math.Round(sp.x, 2), (float)System.Math.Round(sp.y, 2), (float)System.Math.Round(sp.z, 2) };
        EditorSession.Commit();
        SummitMarker.Sync(map);
        EditorSession.Say(Loc.Tr("Gipfelpunkt gesetzt (" + UiNum(sp.y, "0.#") + " m hoch) – dort endet die Expedition.", "Summit point set (" + UiNum(sp.y, "0.#") + " m high) – the expedition ends there."), 4f, true);
        return sp;
    }
}
}
