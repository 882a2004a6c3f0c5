/*
 * Hides the renderers of named map groups and brings them back. Hide and Show edit the set of
 * hidden names and call Apply only if that set changed. Apply first restores every stashed
 * renderer to its saved enabled state, then turns off the renderers under each tagged object whose
 * group is hidden, recording their prior state in Stash. ShowAll empties the set, so Apply only
 * restores.
 */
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
    /// Gruppen, die ein Teleporter ausblendet. Abgeschaltet werden nur die
    /// Renderer; beim Laden einer anderen Karte ist wieder alles sichtbar.
    internal static class ForgeVisibility
    {
        /// <summary>
        /// Ordinal comparison, so group names match case-sensitively.
        /// </summary>
        private static readonly HashSet<string> Hidden = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps each renderer to its enabled state before hiding, so a renderer that was already
        /// off stays off when it is restored.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> Stash = new();

        internal static void Hide(IEnumerable<string> groups)
        {
            bool changed = false;
            foreach (var g in groups ?? Enumerable.Empty<string>())
                if (!string.IsNullOrEmpty(g) && Hidden.Add(g)) changed = true;
            if (changed) Apply();
        }

        internal static void Show(IEnumerable<string> groups)
        {
            bool changed = false;
            foreach (var g in groups ?? Enumerable.Empty<string>())
                if (!string.IsNullOrEmpty(g) && Hidden.Remove(g)) changed = true;
            if (changed) Apply();
        }

        /// Beim Laden einer anderen Karte: alles wieder sichtbar.
        internal static void ShowAll()
        {
            if (Hidden.Count == 0 && Stash.Count == 0) return;
            Hidden.Clear();
            Apply();
        }

        private static void Apply()
        {
            // Undoes the previous pass before building a new one, so a group that was removed from
            // Hidden becomes visible again.
            foreach (var kv in Stash) if (kv.Key != null) kv.Key.enabled = kv.Value;
            Stash.Clear();
            if (Hidden.Count == 0) return;

            var map = RuntimeGenerator.ActiveMap;
            var root = MapBuilder.FindRoot(MapHandler.Instance);
            if (map == null || root == null) return;

            int n = 0;
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            {
                var g = GroupOf(map, tag);
                if (g == null || !Hidden.Contains(g)) continue;
                foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers under a teleporter are never hidden, so its rings stay visible.
                    // The ContainsKey check stops nested tags from overwriting the saved state
                    // with false.
                    if (!Stash.ContainsKey(r) && r.GetComponentInParent<ForgeTeleport>() == null)
                    { Stash[r] = r.enabled; r.enabled = false; n++; }
                }
                // Die Kollision bleibt: nur die Renderer werden abgeschaltet.
            }
            Plugin.Trace($"[Forge] Sichtbarkeit: ausgeblendet {string.Join(", ", Hidden)} ({n} Renderer).");
        }

        private static string? GroupOf(PeakMap map, ForgeTag tag)
        {
            int i = tag.index;
            switch (tag.kind)
            {
                // An unset group reads as an empty string and an out-of-range index as null. Hide
                // ignores empty names, so neither value ever matches.
                case ForgeTag.Kind.Terrain: return i >= 0 && i < map.Terrain.Count ? map.Terrain[i].Group ?? "" : null;
                case ForgeTag.Kind.Prop: return i >= 0 && i < map.Props.Count ? map.Props[i].Group ?? "" : null;
                case ForgeTag.Kind.Scatter: return i >= 0 && i < map.Scatters.Count ? map.Scatters[i].Group ?? "" : null;
                case ForgeTag.Kind.Hazard: return i >= 0 && i < map.Hazards.Count ? map.Hazards[i].Group ?? "" : null;
            }
            return null;
        }
    }
}
