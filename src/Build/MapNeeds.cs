/*
 * Collects every name a parsed map references and sorts it into models, items, bundles, materials
 * and hazard templates. Of walks props, loot pools, scatters, NPC types, hazards, game rules,
 * "give:" actions, terrain and declared assets, and feeds each name through Take or Material. Take
 * records each non-blank name in Prefabs and also files it by prefix. ForLoad builds the set only
 * in play mode and only for the runtime generator's active map directory. PlayMode can be
 * overridden by the scope Assume returns; the override lives in one static field, so nested scopes
 * must be disposed in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using PropSpec = LorviNex.Format.PropSpec;

namespace LorviNex.Build
{
    /// <summary>
    /// Was eine Karte an Modellen, Items, Bundles, Materialien und Hindernisvorlagen
    /// braucht ("model:", "item:", "asset:…").
    /// </summary>
    internal sealed class MapNeeds
    {
        /// <summary>
        /// Models and Items hold names without their prefix, for example "model:el-tall-arch01_a"
        /// adds "el-tall-arch01_a"; all sets compare ignoring case.
        /// </summary>
        internal readonly HashSet<string> Models = new(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Items = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lowercased bundle ids, from "asset:" names and from map.Assets.
        /// </summary>
        internal readonly HashSet<string> Bundles = new(StringComparer.OrdinalIgnoreCase);
        // Was die Karte NAMENTLICH zieht.
        internal readonly HashSet<string> Prefabs = new(StringComparer.OrdinalIgnoreCase);
        // Materialien, die die Karte setzt; „original“ und leere Werte zählen nicht.
        internal readonly HashSet<string> Materials = new(StringComparer.OrdinalIgnoreCase);
        // Hindernisvorlagen, die die Karte namentlich zieht.
        internal readonly HashSet<string> HazardTemplates = new(StringComparer.OrdinalIgnoreCase);

        // ----- Berechnung -----

        internal static MapNeeds Of(PeakMap map)
        {
            // A null map yields an empty set, not null.
            var n = new MapNeeds();
            if (map == null) return n;

            foreach (var p in map.Props ?? new List<PropSpec>())
            {
                if (p == null) continue;
                n.Take(p.Prefab);
                foreach (var item in p.ContentItems) n.Take(item);
                n.Take(p.Emit?.Prefab);
                n.Material(p.Material); n.Material(p.Bark);
            }
            foreach (var pool in map.LootPools?.Values ?? Enumerable.Empty<LootSpec>())
                foreach (var e in pool?.Pool ?? new List<LootEntry>())
                    if (e != null && !e.IsNothing) n.Take(e.Item.Trim());
            foreach (var s in map.Scatters ?? new List<ScatterSpec>())
            {
                if (s == null) continue;
                foreach (var pre in s.Prefabs ?? Array.Empty<string>()) n.Take(pre);   // was der Streuer bereithängt
                n.Material(s.Material); n.Material(s.Bark);
                // Any other non-blank kind counts as a hazard template name; the comparison is
                // case-sensitive, so "Zone" would be added.
                var wk = s.Weather?.Kind;   // „zone“ und „heat“ brauchen keine Vorlage
                if (!string.IsNullOrWhiteSpace(wk) && wk != "zone" && wk != "heat")
                    n.HazardTemplates.Add(wk);
            }
            foreach (var t in map.Npcs?.Types ?? new List<NpcTypeSpec>())
            {
                if (t == null) continue;
                // The comparison with "zombie" is exact; a null Body passes it but Take ignores
                // blanks.
                if (t.Body != "zombie") n.Take(t.Body);          // der Körper der Figur
                if (!string.IsNullOrEmpty(t.AnimFrom)) n.Take(t.AnimFrom);   // ihre Bewegungen
                foreach (var d in t.Drops ?? new List<NpcDropSpec>()) n.Take(d?.Item);
            }
            foreach (var h in map.Hazards ?? new List<HazardSpec>())
                if (h != null && !string.IsNullOrWhiteSpace(h.Template))
                    n.HazardTemplates.Add(h.Template);
            // These go through Take, so they land in Prefabs and are split by prefix like prop
            // names.
            foreach (var r in GameItems(map)) n.Take(r);                    // was der Spielmodus verteilt
            foreach (var r in GivenItems(map)) n.Take(r);                   // was Schalter / Fallen / Figuren geben
            foreach (var t in map.Terrain ?? new List<TerrainSpec>())
                if (t != null) n.Material(t.Material);
            foreach (var a in map.Assets ?? new List<AssetSpec>())          // .bundles aus map.json["assets"]
                if (a != null && !string.IsNullOrWhiteSpace(a.Id))
                    n.Bundles.Add(a.Id.Trim().ToLowerInvariant());
            return n;
        }

        // Was Schalter, Fallen und Figuren über "give:"-Aktionen austeilen.
        internal static IEnumerable<string> GivenItems(PeakMap map)
        {
            var actions = new List<string>();
            foreach (var p in map?.Props ?? new List<PropSpec>())
                if (p?.Interact?.Actions != null) actions.AddRange(p.Interact.Actions);
            foreach (var h in map?.Hazards ?? new List<HazardSpec>())
                foreach (var e in h?.Effects ?? new List<EffectSpec>())
                    if (e?.Actions != null) actions.AddRange(e.Actions);
            // The NPC types are serialized, and "$..actions[*]" picks every element of any
            // "actions" array at any depth; an error is swallowed and the remaining NPC actions
            // are skipped.
            try   // die Aktionen der Figurentypen
            { actions.AddRange(JToken.FromObject(map?.Npcs?.Types ?? new List<NpcTypeSpec>())
                .SelectTokens("$..actions[*]").Select(t => (string)t)); }
            catch { }
            // The prefix check ignores case; "give: item:rope" yields "item:rope" after cutting
            // five characters and trimming.
            foreach (var a in actions)
                if (a != null && a.StartsWith("give:", StringComparison.OrdinalIgnoreCase))
                    yield return a.Substring(5).Trim();
        }

        // Die Items aller Spielmodus-Regeln, flach.
        internal static IEnumerable<string> GameItems(PeakMap map)
        {
            var g = map?.Game;
            // Without game rules nothing is yielded; otherwise the items come in a fixed order and
            // may repeat.
            if (g == null) yield break;
            foreach (var i in g.CombatRules?.Loadout ?? new List<string>()) yield return i;
            foreach (var i in g.CombatRules?.Ladder ?? new List<string>()) yield return i;
            foreach (var i in g.RoleRules?.Loadout ?? new List<string>()) yield return i;
            if (!string.IsNullOrEmpty(g.BombRules?.Kit)) yield return g.BombRules.Kit;
            foreach (var loadout in g.RoundRules?.Loadouts ?? new List<List<string>>())
                foreach (var i in loadout ?? new List<string>()) yield return i;
            if (!string.IsNullOrEmpty(g.ObjectRules?.HostageModel)) yield return g.ObjectRules.HostageModel;
        }

        private void Take(string name)   // item:wood_foraging / model:el-tall-arch01_a
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            Prefabs.Add(name);
            // The prefix check ignores case; the stored name keeps its remaining case.
            if (name.StartsWith("model:", StringComparison.OrdinalIgnoreCase)) Models.Add(name.Substring("model:".Length));
            else if (name.StartsWith("item:", StringComparison.OrdinalIgnoreCase)) Items.Add(name.Substring("item:".Length));
            else if (AssetLibrary.IsAsset(name))   // asset:bundle/pfad
            {
                // For "asset:forest/trees/oak", rest is "forest/trees/oak", cut is 6, and "forest"
                // is added.
                var rest = name.Substring("asset:".Length);
                int cut = rest.IndexOf('/');
                // With no slash or a leading slash, no bundle is recorded, though the name stays
                // in Prefabs.
                if (cut > 0) Bundles.Add(rest.Substring(0, cut).ToLowerInvariant());
            }
        }

        private void Material(string name)
        {
            // Blank names and "original" are ignored; everything else is kept as written.
            if (string.IsNullOrWhiteSpace(name)
                || string.Equals(name, "original", StringComparison.OrdinalIgnoreCase)) return;
            Materials.Add(name);
        }

        public override string ToString() => $"{Models.Count} Modell(e), {Items.Count} Item(s), {Bundles.Count} Bundle(s)";

        /// <summary>
        /// Spielmodus: die mit <see cref="Assume"/> gesetzte Annahme, sonst der Flugmodus aus LaunchPlan.
        /// </summary>
        internal static bool PlayMode => _assume ?? LaunchPlan.FlightMode == "play";
        static bool? _assume;
        /// <summary>
        /// Meant for a using block: the value applies until the returned scope is disposed.
        /// </summary>
        internal static IDisposable Assume(bool play) => new AssumeScope(play);
        sealed class AssumeScope : IDisposable
        {
            readonly bool? _before; bool _done;
            /// <summary>
            /// The previous value is captured first so Dispose can restore it, including null.
            /// </summary>
            internal AssumeScope(bool play) { _before = _assume; _assume = play; }
            /// <summary>
            /// _done makes repeated Dispose calls no-ops, so the earlier value is restored only
            /// once.
            /// </summary>
            public void Dispose() { if (_done) return; _done = true; _assume = _before; }
        }

        /// <summary>
        /// Der Satz der aktiven Karte, wenn gespielt wird und mapDir ihr Ordner ist; sonst null.
        /// </summary>
        internal static MapNeeds ForLoad(string mapDir)
        {
            // Outside play mode, callers get null, not an empty set.
            if (!PlayMode) return null;
            var a = RuntimeGenerator.ActiveMap;
            // Only the active map's own directory gets a set; any other directory gets null.
            if (a == null || !SameDir(mapDir, RuntimeGenerator.ActiveMapDir)) return null;   // nur die eigene Karte
            return Of(a);
        }

        static bool SameDir(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // GetFullPath resolves relative parts, and trimming separators makes "maps/a/" equal
            // "maps/a"; case is ignored, and a path GetFullPath rejects gives false.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                       Path.GetFullPath(b).TrimEnd('\\', '/'),
                                        StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
