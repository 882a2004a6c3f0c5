/*
 * Inspector panels for a prop's loot and for a hazard. A prop holds either a fixed item list
 * (Items) or a LootSpec. That LootSpec is either its own weighted pool or a Ref naming a shared
 * list in map.LootPools. The static In* helpers rewrite the map and prop directly. The Draw
 * methods build rows and buttons, wrap most edits in Later, and report them through Change.
 * DrawHazard always shows a placement section first, then the section for the hazard type, then an
 * optional outline row and, for most types, a run-settings notice.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    // ---------------------------------------------------------------
    //  Loot — either fixed items or a weighted pool; a pool can be
    //  shared between props as a named list of the map.
    // ---------------------------------------------------------------

    /// <summary>Points the prop at a named list, or (null) gives it its own
    /// copy of what it drew so far, with one item if that was empty.</summary>
    private static void InSetLootSource(PeakMap map, PropSpec p, string pool)
    {
        // A non-null name makes the prop a reference to that list; whether the list exists is not
        // checked here.
        if (pool != null)
        {
            p.Loot = new LootSpec { Ref = pool };
            return;
        }
        // Effective(map) gives the spec the prop draws from now, which may be a named list; the
        // prop then gets a clone of it, so later edits stay on this prop.
        var current = p.Loot.Effective(map);
        // With nothing to take over, the prop gets a one-entry pool of the first catalog item, or
        // "Rope" when the catalog is empty.
        p.Loot = current == null || !current.HasEntries
            ? new LootSpec
            {
                Pool = new List<LootEntry>
                {
                    new LootEntry { Item = ItemCatalog.All.Count > 0 ? ItemCatalog.All[0].Item1 : "Rope" }
                }
            }
            : current.Clone();
    }

    /// <summary>Turns the prop's own pool into a new named list of the map
    /// and points the prop at it.</summary>
    private static void InShareLootPool(PeakMap map, PropSpec p)
    {
        // The dictionary is created on first share and set back to null by InDeleteLootPool once
        // it is empty.
        if (map.LootPools == null)
            map.LootPools = new Dictionary<string, LootSpec>();
        // Picks the first free numbered name: with "Liste 1" and "Liste 2" taken, n ends at 3 and
        // the new list is "Liste 3".
        var n = 1;
        while (map.LootPool($"Liste {n}") != null)
            n++;
        var name = $"Liste {n}";
        // The prop's current Loot must be non-null here; a clone of it becomes the named list, and
        // the prop keeps only the reference.
        map.LootPools[name] = p.Loot.Clone();
        p.Loot = new LootSpec { Ref = name };
    }

    /// <summary>Renames a named list and every reference to it; does nothing
    /// if the old one is missing or the new name is taken.</summary>
    private static void InRenameLootPool(PeakMap map, string from, string to)
    {
        // Renaming to a name that LootPool already finds, including the same name, leaves
        // everything untouched.
        var pool = map.LootPool(from);
        if (pool == null || map.LootPool(to) != null)
            return;
        // The entry is re-keyed rather than copied, so the same pool object lives on under the new
        // name.
        map.LootPools.Remove(from);
        map.LootPools[to] = pool;
        // References are matched trimmed and case-insensitively, so a Ref of " liste 1" is renamed
        // along with "Liste 1"; null props are skipped.
        foreach (var prop in map.Props)
        {
            if (prop?.Loot != null && prop.Loot.IsRef
                && string.Equals(prop.Loot.Ref.Trim(), from, StringComparison.OrdinalIgnoreCase))
                prop.Loot.Ref = to;
        }
    }

    /// <summary>Deletes a named list; every prop that used it keeps its own copy.</summary>
    private static void InDeleteLootPool(PeakMap map, string name)
    {
        // An unknown name returns before any prop is touched.
        var pool = map.LootPool(name);
        if (pool == null)
            return;
        // Each prop that referenced the list is turned into its own pool with a clone of it before
        // the list goes away, so no reference is left pointing at nothing.
        foreach (var prop in map.Props)
        {
            if (prop?.Loot != null && prop.Loot.IsRef
                && string.Equals(prop.Loot.Ref.Trim(), name, StringComparison.OrdinalIgnoreCase))
                prop.Loot = pool.Clone();
        }
        // When the last list is removed the dictionary becomes null again.
        map.LootPools.Remove(name);
        if (map.LootPools.Count == 0)
            map.LootPools = null;
    }

    /// <summary>The entries of a pool with their weights, the draw count,
    /// the duplicate switch and the item picker.</summary>
    private void DrawLootPool(PropSpec p, LootSpec loot, bool shared)
    {
        // One row per entry: label and weight text on the left, then three 26-pixel buttons on the
        // right.
        for (var i = 0; i < loot.Pool.Count; i++)
        {
            // The loop variable is copied because the remove closure runs later and would
            // otherwise see the final value of i.
            var index = i;
            var e = loot.Pool[i];
            // Null entries are skipped but still hold their index, so later indices stay aligned
            // with the list.
            if (e == null)
                continue;
            var row = Line(26f);
            var label = e.IsNothing
                ? Loc.Tr("(nichts – Platz bleibt leer)", "(nothing – slot stays empty)")
                : ItemCatalog.Label(e.Item);
            // The draw share as a rounded percentage, e.g. a share of 0.666 becomes "67 %".
            var share = Mathf.RoundToInt(LootRoll.Share(loot, e) * 100f) + " %";
            var detail = Loc.Tr($"Gewicht {e.Weight:0.##} · {share}", $"weight {e.Weight:0.##} · {share}")
                + (e.Max.HasValue ? Loc.Tr($" · höchstens {e.Max}", $" · at most {e.Max}") : "");
            // Text is drawn only on repaint, in a rect 84 pixels narrower than the row to leave
            // room for the buttons at −82, −54 and −26.
            if (IsRepaint)
                DrawRowContent(new Rect(row.x, row.y, row.width - 84f, row.height), label, detail, false,
                    e.IsNothing ? IconId.Empty : IconId.Item, null, 0f);

            // The weight is rounded before stepping and never drops below 1: 2.6 becomes 2, and
            // 1.4 rounds to 1 and stays at 1.
            if (ButtonAt(new Rect(row.xMax - 82f, row.y + 1f, 26f, row.height - 2f), "−", _ghost, IconId.None,
                    Loc.Tr("Seltener (Gewicht −1)", "Rarer (weight −1)"), TextAnchor.MiddleCenter))
                Later(() =>
                {
                    e.Weight = Mathf.Max(1f, Mathf.Round(e.Weight) - 1f);
                    Change(false, false, true);
                });
            if (ButtonAt(new Rect(row.xMax - 54f, row.y + 1f, 26f, row.height - 2f), "+", _ghost, IconId.None,
                    Loc.Tr("Häufiger (Gewicht +1)", "More often (weight +1)"), TextAnchor.MiddleCenter))
                Later(() =>
                {
                    // The upper bound is 100: 99.7 rounds to 100 and stays there.
                    e.Weight = Mathf.Min(100f, Mathf.Round(e.Weight) + 1f);
                    Change(false, false, true);
                });
            if (ButtonAt(new Rect(row.xMax - 26f, row.y + 1f, 26f, row.height - 2f), "", _ghost, IconId.Close,
                    Loc.Tr("Entfernen", "Remove"), TextAnchor.MiddleCenter))
                Later(() =>
                {
                    // Removes by the captured index; the captured entry e is not re-checked.
                    loot.Pool.RemoveAt(index);
                    // An own pool that becomes empty clears the prop's loot entirely; a shared
                    // list may stay empty because other props can still point at it.
                    if (loot.Pool.Count == 0 && !shared)
                        p.Loot = null;
                    Change(false, false, true);
                });
        }

        Spacer(4f);
        LootDropSlot(LootMode.Pool, loot.Pool.Count == 0);
        Spacer(4f);

        // A null Count means the draw count follows the luggage's slots; switching that off starts
        // at 1 to 3 draws.
        var slots = loot.Count == null;
        var slotsNow = Toggle(
            Loc.Tr("Anzahl wie die Plätze des Koffers", "Count like the luggage's slots"),
            slots,
            Loc.Tr("Aus: selbst festlegen, wie viele Gegenstände gezogen werden (von–bis).",
                "Off: set how many items are drawn yourself (from–to)."));
        if (slotsNow != slots)
            Later(() =>
            {
                loot.Count = slotsNow ? null : new[] { 1, 3 };
                Change(false, false, true);
            });
        if (!slots)
        {
            // The two sliders cover 0–12 for the minimum and 1–12 for the maximum.
            var min = loot.MinCount;
            var max = loot.MaxCount;
            var newMin = Mathf.RoundToInt(Slider(Loc.Tr("Mindestens", "At least"), min, 0f, 12f, ""));
            var newMax = Mathf.RoundToInt(Slider(Loc.Tr("Höchstens", "At most"), max, 1f, 12f, ""));
            if (newMin != min || newMax != max)
            {
                // The slider that moved wins. Raising min to 5 while max is 3 pushes max to 5.
                // Lowering max to 2 while min is 4 pulls min to 2. If both moved in one frame, min
                // wins.
                if (newMin != min)
                    newMax = Mathf.Max(newMax, newMin);
                else
                    newMin = Mathf.Min(newMin, newMax);
                Later(() =>
                {
                    loot.Count = new[] { newMin, newMax };
                    Change(false, false, true);
                });
            }
        }

        var unique = Toggle(
            Loc.Tr("Keine Doppelten im selben Koffer", "No duplicates in the same luggage"),
            loot.IsUnique,
            Loc.Tr("Jeder Gegenstand höchstens einmal je Koffer („nichts“ darf mehrfach).",
                "Each item at most once per luggage (“nothing” may repeat)."));
        if (unique != loot.IsUnique)
            Later(() =>
            {
                // Off is stored as null rather than false, so the field is simply absent when
                // unused.
                loot.Unique = unique ? true : null;
                Change(false, false, true);
            });

        Spacer(4f);
        // ItemPicker already wraps its callback in Later, so this lambda adds directly; a null
        // item is the "nothing" entry.
        ItemPicker(add =>
        {
            loot.Pool.Add(new LootEntry { Item = add });
            Change(false, false, true);
        }, true);
        Hint(Loc.Tr(
            "Beim Öffnen zieht der Host so oft wie oben eingestellt, je Zug gewichtet: Gewicht 3 kommt dreimal so oft wie Gewicht 1. Jeder Koffer und jede Runde würfelt neu.",
            "On opening the host draws as often as set above, weighted per draw: weight 3 comes three times as often as weight 1. Every luggage and every round rolls anew."));
    }

    /// <summary>Search field plus a short list of matching items; a click
    /// hands the prefab name (or null for „nothing“) to <paramref name="add"/>.</summary>
    private void ItemPicker(Action<string> add, bool withNothing)
    {
        // The new text is stored only through Later, so this frame still filters with the previous
        // search.
        var typed = SearchField(_itemSearch, "itemsearch", Loc.Tr("Gegenstand suchen …", "Search items …"));
        if (typed != _itemSearch)
            Later(() => _itemSearch = typed);

        // Matches on the display name (Item2) or the prefab name (Item1). It shows 12 rows with no
        // search and 10 with one. The "matches" count is taken after this cap, so it never exceeds
        // 10.
        var matches = ItemCatalog.All
            .Where(x => string.IsNullOrEmpty(_itemSearch)
                        || x.Item2.IndexOf(_itemSearch, StringComparison.OrdinalIgnoreCase) >= 0
                        || x.Item1.IndexOf(_itemSearch, StringComparison.OrdinalIgnoreCase) >= 0)
            .Take(string.IsNullOrEmpty(_itemSearch) ? 12 : 10)
            .ToList();
        Muted(string.IsNullOrEmpty(_itemSearch)
            ? Loc.Tr($"Anklicken fügt hinzu · {ItemCatalog.All.Count} Gegenstände im Spiel",
                $"Click to add · {ItemCatalog.All.Count} items in the game")
            : Loc.Tr($"{matches.Count} Treffer", $"{matches.Count} matches"));

        // The "nothing" row is offered only when withNothing is set and hands null to add.
        if (withNothing && ListRow(Line(26f), Loc.Tr("(nichts)", "(nothing)"),
                Loc.Tr("Platz bleibt leer", "slot stays empty"), false, IconId.Plus, null,
                Loc.Tr("Hinzufügen", "Add"), 0f))
            Later(() => add(null));

        foreach (var item in matches)
        {
            // Item1 is the prefab name passed on; Item2 is only shown.
            var pick = item.Item1;
            if (ListRow(Line(26f), item.Item2, item.Item1, false, IconId.Plus, null,
                    Loc.Tr("Hinzufügen", "Add"), 0f))
                Later(() => add(pick));
        }
    }

    /// <summary>Mode switch: the previous content is carried over, so a
    /// half-done pool does not evaporate on a misclick. Each item becomes
    /// its own entry; with nothing to carry over the first catalog item
    /// is used.</summary>
    private static void InSetLootMode(PropSpec p, LootMode from, LootMode to)
    {
        // The contents of what was just adopted (the previous pool may be a named one).
        var adopted = from switch
        {
            LootMode.Pool  => (p.Loot.Effective(EditorSession.Map)?.Pool ?? new List<LootEntry>())
                              .Where(e => e != null && !e.IsNothing).Select(e => e.Item)
                              .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            LootMode.Fixed => p.Items.ToList(),
            _              => new List<string>()
        };
        // The same fallback as InSetLootSource: the first catalog item, or "Rope" for an empty
        // catalog.
        var fallback = ItemCatalog.All.Count > 0 ? ItemCatalog.All[0].Item1 : "Rope";

        // Both fields are cleared first, so a target mode other than Fixed or Pool leaves the prop
        // with neither.
        p.Items = null;
        p.Loot = null;
        if (to == LootMode.Fixed)
        {
            // From a pool, only distinct item names survive; weights, counts, the duplicate switch
            // and "nothing" entries are dropped. Entries Rope (weight 3), rope and nothing become
            // { "Rope" }.
            p.Items = adopted.Count > 0 ? adopted.ToArray() : new[] { fallback };
        }
        else if (to == LootMode.Pool)
        {
            // Each carried-over item becomes an entry with default settings, so switching Fixed {
            // A, B } to Pool yields two entries A and B.
            p.Loot = new LootSpec
            {
                Pool = (adopted.Count > 0 ? adopted : new List<string> { fallback })
                    .Select(n => new LootEntry { Item = n }).ToList()
            };
        }
    }

    /// <summary>Remove item at the index and adopt.</summary>
    private void InRemoveItem(PropSpec p, int index)
    {
        // An out-of-range index or a missing list does nothing and triggers no Change.
        if (p.Items == null || index < 0 || index >= p.Items.Length)
            return;
        var list = p.Items.ToList();
        list.RemoveAt(index);
        // Removing the last item sets Items to null, not to an empty array.
        p.Items = list.Count > 0 ? list.ToArray() : null;
        Change(false, false, true);
    }

    /// <summary>Add item to the prop and adopt.</summary>
    private void InAddItem(PropSpec p, string prefabName)
    {
        // A null list counts as empty; duplicates are allowed.
        var list = (p.Items ?? Array.Empty<string>()).ToList();
        list.Add(prefabName);
        p.Items = list.ToArray();
        Change(false, false, true);
    }

    // ---------------------------------------------------------------
    //  Hazards — placement first, then the panel of the hazard type.
    // ---------------------------------------------------------------

    private void DrawHazard(HazardSpec h)
    {
        // Any non-empty Template makes the template's display name the title, with the raw type
        // shown as a badge.
        var isTemplate = !string.IsNullOrEmpty(h.Template);
        var title = isTemplate ? HazardCatalog.Display(h.Template) : InHazardType(h.Type);
        var badge = isTemplate ? InHazardType(h.Type) : null;
        InspectorHeader(Loc.Tr("Gefahr", "Hazard"), title, badge, InHazardIcon(h.Type));
        // The action bar appears only when exactly one object is selected.
        if (EditorSession.Selection.Count == 1)
            Actions();

        if (BeginSection("hazard.place", Loc.Tr("Lage", "Placement"),
                InSegmentShort(h.Segment), true, IconId.Move))
        {
            SegmentRow(h.Segment, v => { h.Segment = v; Change(false, false, false); });
            // Walls get no transition row, so their AlsoIn stays as it is.
            if (h.Type != "wall")
                TransitionRow(h.Segment, h.AlsoIn, v => { h.AlsoIn = v; Change(false, false, false); });
            Vector3Row(Loc.Tr("Position", "Position"), h.Pos, "hpos",
                v => { h.Pos = v; Change(true, false, true); });
            // Only the yaw, Rot[1], is edited; it reads as 0 when the array has fewer than two
            // values.
            var yaw = Slider(Loc.Tr("Drehung", "Rotation"), h.Rot is { Length: > 1 } ? h.Rot[1] : 0f, 0f, 360f, "°");
            // A missing or short array is replaced by a zeroed three-element one before yaw is
            // written.
            if (h.Rot == null || h.Rot.Length < 3)
                h.Rot = new float[3];
            // The change is written only when the slider actually moved, so an unchanged frame
            // triggers no Change.
            if (!Mathf.Approximately(yaw, h.Rot[1]))
            {
                h.Rot[1] = yaw;
                Change(true, false, true);
            }
            EndSection();
        }

        switch (h.Type)
        {
            case "wind":
                if (BeginSection("hazard.zone", Loc.Tr("Zone", "Zone"), InSizeSummary(h.Size), true, IconId.Wind))
                {
                    InHazardSize(h, 5f, "hsz");
                    Hint(Loc.Tr("Innerhalb wirken Wind, Kälte/Nässe und die Sturm-Optik.", "Wind, cold/wet and the storm visuals apply inside."));
                    EndSection();
                }
                break;
            case "gloom":
                if (BeginSection("hazard.zone", Loc.Tr("Zone", "Zone"), InSizeSummary(h.Size), true, IconId.Cloud))
                {
                    InHazardSize(h, 5f, "hsz");
                    Hint(Loc.Tr(
                        "Dunst-Bereich unterhalb dieser Position: Darin wirkt der Gloom-Status, Lagerfeuer sind Schutzzonen. Die Nebel-Optik kommt vom Biom.",
                        "Gloom area below this position: the gloom status applies inside, campfires are safe zones. The fog look comes from the biome."));
                    EndSection();
                }
                break;
            case "heat":
            {
                if (BeginSection("hazard.zone", Loc.Tr("Zone", "Zone"), InSizeSummary(h.Size), true, IconId.Sun))
                {
                    InHazardSize(h, 5f, "hsz");
                    Hint(Loc.Tr(
                        "Im Kasten brennt die Sonne wie in der Mesa – aber nur, wo nichts dazwischen ist.",
                        "Inside the box the sun burns like in the Mesa – but only where nothing is in the way."));
                    EndSection();
                }
                // Zero or negative values fall back to 0.5 s and 0.05, the values named in the
                // hint; the header shows 0.5 / 0.05 = 10 s until full.
                var rate0 = h.Rate > 0 ? h.Rate : 0.5f;
                var amt0 = h.Amount > 0 ? h.Amount : 0.05f;
                if (BeginSection("hazard.heat", Loc.Tr("Hitze", "Heat"),
                        Loc.Tr($"voll nach {rate0 / Mathf.Max(0.001f, amt0):0} s", $"full after {rate0 / Mathf.Max(0.001f, amt0):0} s"), true, IconId.Fire))
                {
                    var rate = InNumber(Loc.Tr("Takt", "Interval"), rate0, "hrate", "s",
                        Loc.Tr("Alle wie viele Sekunden die Hitze steigt", "How often the heat rises, in seconds"), true);
                    var amt = InNumber(Loc.Tr("Hitze je Takt", "Heat per tick"), amt0, "hamount", null,
                        Loc.Tr("Anteil der Hitzeleiste je Takt (1 = ganze Leiste)", "Share of the heat bar per tick (1 = the whole bar)"), true);
                    if (!Mathf.Approximately(rate, rate0) || !Mathf.Approximately(amt, amt0))
                    {
                        // Stored values are clamped to 0.05–10 s and 0.001–1 of the bar per tick;
                        // the max(0.001) guard in the header avoids dividing by zero.
                        h.Rate = Mathf.Clamp(rate, 0.05f, 10f);
                        h.Amount = Mathf.Clamp(amt, 0.001f, 1f);
                        Change(false, false, true);
                    }
                    // Recomputed from the stored values, so a clamped entry shows its effect at
                    // once: interval 1 with amount 0.02 gives 50 s.
                    var full = (h.Rate > 0 ? h.Rate : 0.5f) / Mathf.Max(0.001f, h.Amount > 0 ? h.Amount : 0.05f);
                    KeyValue(Loc.Tr("Ohne Schatten", "Without shade"),
                        Loc.Tr($"Leiste nach etwa {full:0} s voll", $"bar full after about {full:0} s"));
                    Hint(Loc.Tr(
                        "Das Spiel selbst nimmt 0,5 s und 0,05. Schatten geben Felsen, Dächer, Brücken, ein hochgehaltener Gegenstand, Sonnenschirm, Gleiter und Sonnencreme.",
                        "The game itself uses 0.5 s and 0.05. Shade comes from rocks, roofs, bridges, a held-up item, a parasol, a glider and sunscreen."));
                    EndSection();
                }
                break;
            }
            case "zone":
                DrawEffectZone(h);
                break;
            case "teleport":
                DrawTeleport(h);
                break;
            case "water":
            case "lava":
                DrawLiquid(h);
                break;
            case "river":
            case "lavaflow":
                DrawFlow(h);
                break;
            case "air":
                DrawAirPocket(h);
                break;
            case "wall":
            {
                // Length and height default to 200 m when Size does not hold them.
                var len = InAt(h.Size, 0, 200f);
                var hgt = InAt(h.Size, 1, 200f);
                if (BeginSection("hazard.wall", Loc.Tr("Sperrwand", "Barrier wall"),
                        $"{len:0} × {hgt:0} m", true, IconId.Wall))
                {
                    var nl = InNumber(Loc.Tr("Länge", "Length"), len, "hlen", "m", null, true);
                    var nh = InNumber(Loc.Tr("Höhe", "Height"), hgt, "hhgt", "m", null, true);
                    if (!Mathf.Approximately(nl, len) || !Mathf.Approximately(nh, hgt))
                    {
                        // Both sides are clamped to 2–2000 m, and the third size value is always
                        // reset to 2.
                        h.Size = new[] { Mathf.Clamp(nl, 2, 2000), Mathf.Clamp(nh, 2, 2000), 2f };
                        Change(true, false, true);
                    }
                    Hint(Loc.Tr(
                        "Wie die Nebelwände des Spiels: Nebel-Optik, Kollider, kein Klettern. Die Drehung unter „Lage“ richtet sie aus.",
                        "Like the game's fog walls: fog visuals, a collider, no climbing. The rotation under “Placement” aligns it."));

                    // The checkbox is on only for Visible == false. Turning it off stores null, so
                    // a stored true also becomes null once the box is toggled on and off again.
                    var inv = Toggle(
                        Loc.Tr("Im Spiel unsichtbar", "Invisible in game"),
                        h.Visible == false,
                        Loc.Tr(
                            "Kein Nebelschleier: Im Spiel sieht man nichts, die Wand sperrt trotzdem (Kollider, kein Klettern) – etwa gegen Abkürzungen über einen Rand. Im Editor bleibt sie sichtbar.",
                            "No fog veil: nothing is visible in game, the wall still blocks (collider, no climbing) – e.g. against shortcuts over an edge. It stays visible in the editor."));
                    if (inv != (h.Visible == false))
                    {
                        h.Visible = inv ? false : null;
                        Change(true, false, true);
                    }

                    Spacer(2f);
                    InCaption(Loc.Tr("Sperrt in Segment", "Blocks during segment"),
                        Loc.Tr(
                            "Steht nur, solange dieses Segment das aktuelle ist.",
                            "Only stands while this segment is the current one."));
                    // The value −1 means always; every other option is a segment index compared
                    // against ActiveIn.
                    var opts = new List<(string Label, int Value)> { (Loc.Tr("immer", "always"), -1) };
                    for (var i = 0; i < SegmentFocus.Count; i++)
                        opts.Add((SegmentFocus.Label(i), i));
                    Grid(opts, 3, x => x.Label, x => x.Value == h.ActiveIn, x =>
                    {
                        if (x.Value != h.ActiveIn)
                        {
                            h.ActiveIn = x.Value;
                            Change(true, false, true);
                        }
                    }, true, x => x.Value < 0
                        ? Loc.Tr("Steht die ganze Runde über.", "Stands for the whole run.")
                        : Loc.Tr(
                            $"Sperrt, solange „{x.Label}“ läuft. Brennt dessen Lagerfeuer, schaltet das Spiel weiter und die Wand verschwindet – z. B. zwischen Lagerfeuer 1 und 2, gesperrt in Segment 1.",
                            $"Blocks while “{x.Label}” is the current segment. Once its campfire is lit, the game moves on and the wall disappears – e.g. between campfire 1 and 2, blocking during segment 1."));
                    Hint(Loc.Tr(
                        "Verschwindet, sobald das Spiel ins nächste Segment schaltet. Im Editor immer sichtbar.",
                        "Disappears once the game moves on to the next segment. Always visible in the editor."));
                    EndSection();
                }
                break;
            }
            default:
            {
                // Tornados with a range from PlanetTornado get the range panel; other tornados and
                // any unlisted type get only the template hint.
                if (h.Type == "tornado" && PlanetTornado.RangeOf(h, out var zone))
                    DrawTornadoRange(h, zone);
                else
                    Hint(Loc.Tr(
                        "Tornados entstehen an den Punkten der Vorlage rund um diese Position (Abstand wie im Original-Biom).",
                        "Tornadoes spawn at the template's points around this position (spacing as in the original biome)."));
                break;
            }
        }

        // Outline holds two numbers per corner, so at least 6 values means at least three corners.
        // Walls and sphere zones never show it.
        if (h.Outline is { Length: >= 6 } && h.Type != "wall"
            && !HazardBuilder.IsSphereZone(h))
        {
            KeyValue(Loc.Tr("Grundriss", "Outline"),
                Loc.Tr($"{h.Outline.Length / 2} Ecken (rund/frei gezeichnet)", $"{h.Outline.Length / 2} corners (drawn round/free)"));
            // Clearing the outline makes the zone fall back to the box from Size.
            if (Button(Loc.Tr("Grundriss entfernen (Quader)", "Remove outline (box)"),
                    false, IconId.Grid, Loc.Tr("Die Zone wird wieder der Quader aus „Größe“.", "The zone becomes the box from “Size” again."), 28f))
                Later(() => { h.Outline = null; Change(false, false, true); });
        }

        // Zones and barrier walls always work; the rest only under the game’s own rules.
        if (h.Type is not ("zone" or "wall" or "teleport"))
            Callout(Loc.Tr(
                "Im Spiel nur aktiv, wenn die Run-Einstellungen es zulassen (Hazard_Storm, Hazard_Wind, Hazard_Tornado).",
                "Only active in game if the run settings allow it (Hazard_Storm, Hazard_Wind, Hazard_Tornado)."), CalloutKind.Info);
    }
}
