/*
 * Draws the game-master panel for disguise rules: which prefabs hiders may turn into, when the
 * horn sounds, how far it carries, and what a missed shot costs. Prop counts per prefab are cached
 * in fields shared between calls and rebuilt at most once per frame or when the map object
 * changes. The counts are merged with the allowed list and drawn as toggles, followed by buttons
 * and sliders. Every edit to the rules goes through GmEdit, and each edit lambda first assigns
 * s.DisguiseRules = s.DisguiseR before changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>
    /// A null map counts as one without props, so only already-allowed prefabs are listed, each
    /// with a count of 0.
    /// </summary>
    private void GmDisguiseRules(PeakMap map, GameSpec g)
    {
        // Disguises come from the scene, not a database: the useful list here is
        // what the map actually contains, plus whatever is already allowed.
        var rules = g.DisguiseR;
        InCaption(Loc.Tr("Verwandeln in", "Disguise as"), rules.Restricted ? Loc.Tr($"{rules.Props.Count} erlaubt", $"{rules.Props.Count} allowed") : Loc.Tr("alles bis 3,5 m", "anything up to 3.5 m"));
        Muted(Loc.Tr("Angehakte Bausteine sind Verstecke. Ohne Haken geht jedes Objekt bis 3,5 m – dann ist man am Ende alles. Gute Verstecke: viele gleiche Objekte (Kisten, Fässer, Koffer).", "Ticked blocks are hiding spots. Without ticks any object up to 3.5 m works – then hiders can be anything. Good spots: many identical objects (crates, barrels, suitcases)."));
        // Counts are cheap, but the scene can be huge: scan at most once per frame
        // (or when the map changes), and only list more than a handful on request.
        if (_gmDisguiseCounts is null || _gmDisguiseFrame != Time.frameCount || !ReferenceEquals(_gmDisguiseMap, map))
        {
            // Keys ignore case, so "Crate" and "crate" are counted together under whichever
            // spelling was seen first.
            var fresh = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in map?.Props ?? new List<PropSpec>())
            {
                // Null props, blank prefabs and those prefixed "item:" or "npc:" are never
                // counted, though they still appear if already in the allowed list.
                if (prop is null || string.IsNullOrWhiteSpace(prop.Prefab) || prop.Prefab.StartsWith("item:", StringComparison.OrdinalIgnoreCase) || prop.Prefab.StartsWith("npc:", StringComparison.OrdinalIgnoreCase)) continue;
                // Example: props crate, crate, barrel give crate→2 and barrel→1.
                fresh[prop.Prefab] = fresh.TryGetValue(prop.Prefab, out var n) ? n + 1 : 1;
            }
            _gmDisguiseCounts = fresh;
            _gmDisguiseMap = map;
            _gmDisguiseFrame = Time.frameCount;
        }
        var counts = _gmDisguiseCounts;
        var allowed = rules.Props ?? new List<string>();
        // Sort order: allowed prefabs first, then anything not starting with "prim:" (false sorts
        // before true), then by descending count. Example: allowed barrel (1) stays above
        // unallowed crate (5), and crate stays above unallowed prim:cube (9).
        var items = counts.Keys.Union(allowed, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(k => allowed.Contains(k, StringComparer.OrdinalIgnoreCase)) // the ones you're using stay visible
            .ThenBy(k => k.StartsWith("prim:", StringComparison.OrdinalIgnoreCase)) // primitives go last
            .ThenByDescending(k => counts.TryGetValue(k, out var n) ? n : 0)
            .ToList();
        // Without show-all, only the first SmallSize entries of that order are drawn.
        var shown = _gmDisguiseAll ? items.Count : Math.Min(items.Count, SmallSize);
        for (var i = 0; i < shown; i++)
        {
            var prefab = items[i];
            var was = allowed.Contains(prefab, StringComparer.OrdinalIgnoreCase);
            var n = counts.TryGetValue(prefab, out var c) ? c : 0;
            // A count of 0 means the prefab is allowed but absent from the scene.
            var label = $"{Teams.MatchDisguise.Label(prefab)}  ·  {n}×" + (n == 0 ? Loc.Tr(" (nicht auf der Karte)", " (not on the map)") : "");
            var now = Toggle(label, was, prefab);
            if (now != was)
            {
                var key = prefab;
                // Ticking adds the key only if no case-insensitive match exists. Unticking removes
                // every spelling of it.
                GmEdit(s => { s.DisguiseRules = s.DisguiseR; var list = s.DisguiseRules.Props ??= new List<string>(); if (now) { if (!list.Contains(key, StringComparer.OrdinalIgnoreCase)) list.Add(key); } else list.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)); });
            }
        }
        // The button appears only when entries are hidden or all are shown. The flag flip is
        // handed to Later rather than applied during this draw.
        if (items.Count > SmallSize && Button(_gmDisguiseAll ? Loc.Tr("Weniger zeigen", "Show fewer") : Loc.Tr($"Alle {items.Count} Arten zeigen", $"Show all {items.Count} kinds"), false, IconId.None, null, 28)) Later(() => _gmDisguiseAll = !_gmDisguiseAll);
        if (EditorSession.SelectedKind == ForgeTag.Kind.Prop && map?.Props is not null)
        {
            // The common way to add one: build it, click it, allow it.
            var sel = EditorSession.SelectedIndex is var si && si >= 0 && si < map.Props.Count ? map.Props[si]?.Prefab : null;
            // The selected index is range-checked against map.Props. The button is hidden when
            // that prefab is already allowed.
            if (!string.IsNullOrEmpty(sel) && !allowed.Contains(sel, StringComparer.OrdinalIgnoreCase) && Button(Loc.Tr("Gewähltes erlauben: " + Teams.MatchDisguise.Label(sel), "Allow selected: " + Teams.MatchDisguise.Label(sel)), false, IconId.Plus, null, 28))
                GmEdit(s => { s.DisguiseRules = s.DisguiseR; (s.DisguiseRules.Props ??= new List<string>()).Add(sel); });
        }
        // Clearing sets Props to null rather than emptying the list.
        if (rules.Restricted && Button(Loc.Tr("Alle Haken entfernen", "Clear all ticks"), false, IconId.Trash, null, 28)) GmEdit(s => { s.DisguiseRules = s.DisguiseR; s.DisguiseRules.Props = null; });

        InCaption(Loc.Tr("Hupe", "Horn"), Loc.Tr("verrät das Versteck", "gives the hider away"));
        // Two-column grid. The highlighted cell is the one whose key equals rules.Taunt, and
        // clicking stores that key.
        Grid(new[] { ("both", "Taste + Abstände", "Key + intervals"), ("interval", "Nur Abstände", "Intervals only"), ("manual", "Nur Taste", "Key only"), ("off", "Aus", "Off") }, 2, c => Loc.Tr(c.Item2, c.Item3), c => c.Item1 == rules.Taunt, c =>
        {
            GmEdit(s => { s.DisguiseRules = s.DisguiseR; s.DisguiseRules.Taunt = c.Item1; });
        });
        if (rules.Interval)
        {
            var v = Slider(Loc.Tr("Hupe alle", "Horn every"), rules.TauntEvery, 10f, 180f, "s");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Nach dem Vorsprung hupen alle Versteckten gleichzeitig in diesem Abstand. Alle sehen „Hupe in … s“.", "After the head start all hiders honk at once at this interval. Everyone sees “Horn in … s”."));
            // The 0.5 s gap keeps an unmoved slider from writing. Values snap to 5 s: 47.3 → 9.46
            // → 9 → 45.
            if (Mathf.Abs(v - rules.TauntEvery) > 0.5f) { var q = Mathf.Round(v / 5f) * 5f; GmEdit(s => { s.DisguiseRules = s.DisguiseR; s.DisguiseRules.TauntEvery = q; }); }
        }
        if (rules.Manual)
        {
            var v = Slider(Loc.Tr("Taste: Abklingzeit", "Key: cooldown"), rules.TauntCooldown, 2f, 60f, "s");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Versteckte hupen mit H (Konfig [Teams] TauntKey) – zum Ärgern der Sucher, frühestens wieder nach dieser Zeit.", "Hiders honk with H (config [Teams] TauntKey) – to tease the seekers, again after this cooldown at the earliest."));
            // Cooldown snaps to whole seconds: 7.6 → 8.
            if (Mathf.Abs(v - rules.TauntCooldown) > 0.5f) { var q = Mathf.Round(v); GmEdit(s => { s.DisguiseRules = s.DisguiseR; s.DisguiseRules.TauntCooldown = q; }); }
        }
        if (rules.Taunt != "off")
        {
            // The range slider runs from HpCapH up to 250 m.
            var v = Slider(Loc.Tr("Hörweite", "Hearing range"), rules.TauntRange, HpCapH, 250f, "m");
            // A 2 m gap is needed before writing. Values snap to 5 m: 63 → 12.6 → 13 → 65.
            if (Mathf.Abs(v - rules.TauntRange) > 2f) { var q = Mathf.Round(v / 5f) * 5f; GmEdit(s => { s.DisguiseRules = s.DisguiseR; s.DisguiseRules.TauntRange = q; }); }
            GmBallSound(Loc.Tr("Klang", "Sound"), TauntSoundChoices, rules.TauntSound, v => GmEdit(s => { s.DisguiseRules = s.DisguiseR; s.DisguiseRules.TauntSound = v; }), rules.TauntSoundOrDefault);
        }
        // Stored as a fraction but shown as a percent: 0.12 is shown as 12.
        var miss = Slider(Loc.Tr("Fehlschuss kostet", "Miss costs"), rules.MissDamage * 100f, 0f, 30f, "%");
        Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Trifft ein Sucher ein echtes erlaubtes Objekt, verliert er so viel Gesundheit – sonst schießt er einfach auf alles. 0 = keine Strafe.", "If a seeker hits a real allowed object, they lose this much health – otherwise they'd just shoot everything. 0 = no penalty."));
        // Whole percent, stored back as a fraction: 7.6 → 8 → 0.08.
        if (Mathf.Abs(miss - rules.MissDamage * 100f) > 0.5f) { var q = Mathf.Round(miss) / 100f; GmEdit(s => { s.DisguiseRules = s.DisguiseR; s.DisguiseRules.MissDamage = q; }); }
    }
}
