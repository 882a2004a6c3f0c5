/*
 * Builds the editor's outline of the map, lists native island objects, and lets outline entries be
 * dragged onto an area group and layer. Sammeln turns the map's terrain, rocks, props, scatters,
 * hazards and some session markers into Posten rows, each with a category, a label, a detail text
 * and a bucket. OlDrop and OlDropZone register drop targets. OlAccepts checks a drag using OlOrt
 * and OlDragSet. The drop is applied later through Ablegen, which rewrites Group and layer fields,
 * calls Change, reruns the groups scatters left and reports the result. DrawNativeOutline filters
 * and groups native objects through OlNativeSammeln and caches the grouping in the _olNat fields
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi
    {
        // ─── Gliederung: die Karte entlang der Hierarchie ─────────────────────────

        private static bool OlOrt(LorviNex.Format.PeakMap map, Sel s, out string gebiet, out int ebene)
        {
            // The out values are set to "" and 0 before any check, so callers get defined values
            // even when false is returned.
            gebiet = "";
            ebene = 0;
            if (map == null) return false;
            switch (s.Kind)
            {
                case ForgeTag.Kind.Scatter:
                    // Only the upper bound of the index is checked, so an entry whose list has
                    // shrunk reports false rather than throwing.
                    if (s.Index >= map.Scatters.Count) return false;
                    gebiet = map.Scatters[s.Index].Group ?? "";
                    ebene = map.Scatters[s.Index].Layer;
                    return true;
                case ForgeTag.Kind.Prop:
                    if (s.Index >= map.Props.Count) return false;
                    gebiet = map.Props[s.Index].Group ?? "";
                    ebene = map.Props[s.Index].Ebene;
                    return true;
                case ForgeTag.Kind.Hazard:
                    if (s.Index >= map.Hazards.Count) return false;
                    gebiet = map.Hazards[s.Index].Group ?? "";
                    ebene = map.Hazards[s.Index].Ebene;
                    return true;
                case ForgeTag.Kind.Terrain:
                    if (s.Index >= map.Terrain.Count) return false;
                    gebiet = map.Terrain[s.Index].Group ?? "";
                    ebene = map.Terrain[s.Index].Ebene;
                    return true;
                case ForgeTag.Kind.Rock:
                    // Felsmassen legen sich auf Gebiet und Ebene, genau wie Schmuck und Kisten.
                    if (map.Rocks == null || s.Index >= map.Rocks.Count) return false;
                    gebiet = map.Rocks[s.Index].Group ?? "";
                    ebene = map.Rocks[s.Index].Ebene;
                    return true;
            }
            // Markers, and any kind without a case above, have no area group or layer here and
            // report false.
            return false;
        }

        private static bool OlAccepts(DragPayload pl, string gebiet, int ebene, bool neu)
        {
            // Only entry drags are accepted, and only for entries that can be moved and whose
            // current place can still be read from the map.
            if (pl.Kind != DragKind.Entry || !OlMovable(pl.Entry)) return false;
            if (!OlOrt(EditorSession.Map, pl.Entry, out var von, out var vonEbene)) return false;
            // The new-group zone takes any valid entry because its target name does not exist yet.
            if (neu) return true;
            // Mehrfachauswahl: die übrigen Einträge können anderswo liegen.
            if (EditorSession.Selection.Count > 1 && EditorSession.Selection.Contains(pl.Entry)) return true;
            // Dropping onto the group and layer the entry already has is refused, with a null
            // target read as "". Example: an entry in "A" on layer 2 dropped on ("A", 2) gives
            // false, and on ("A", 3) gives true.
            return !string.Equals(von, gebiet ?? "", StringComparison.Ordinal) || vonEbene != ebene;
        }

        private void OlDrop(Rect r, string gebiet, int ebene, bool neu)
        {
            // Zones register only during a drag and only while the mouse lies inside the visible
            // part of the scrolled outline, so rows scrolled out of view catch no drop.
            if (!_dragActive || !OlSichtbar()) return;
            OlDropZone(r, gebiet, ebene, neu);
        }

        private void OlDropZone(Rect r, string gebiet, int ebene, bool neu)
        {
            DropZone(r,
                pl => OlAccepts(pl, gebiet, ebene, neu),
                pl =>
                {
                    // The set of entries to move is taken when the drop happens, before the
                    // deferred work runs.
                    var sel = OlDragSet(pl.Entry);
                    // The move runs later and reads EditorSession.Map again at that point, so a
                    // null map skips it. For the new-group zone, NeuesGebiet is called at that
                    // point too, so the new name is checked against the groups that exist then.
                    Later(() =>
                    {
                        var m = EditorSession.Map;
                        if (m != null) Ablegen(m, sel, neu ? NeuesGebiet(m) : gebiet, ebene);
                    });
                });
        }

        private bool OlSichtbar()
        {
            // A height below 1 means the view has not been measured yet, and the check then
            // passes. Otherwise, with scroll y 200 and height 300, mouse y values from 200 to 500
            // pass.
            if (_olView.height < 1f) return true;
            var mouse = Event.current.mousePosition;
            return mouse.y >= _leftScroll.y && mouse.y <= _leftScroll.y + _olView.height;
        }

        private static List<Sel> OlDragSet(Sel dragged)
        {
            // The dragged entry comes first, which Ablegen relies on when it selects bewegt[0].
            // The other movable selected entries join only when the dragged entry is itself
            // selected, so dragging an unselected row moves that row alone.
            var sels = new List<Sel> { dragged };
            if (EditorSession.Selection.Contains(dragged))
                foreach (var x in EditorSession.Selection)
                    if (OlMovable(x) && !x.Equals(dragged)) sels.Add(x);
            return sels;
        }

        private static string OlDescribe(LorviNex.Format.PeakMap map, Sel sel)
        {
            // Die Gliederung zeigt Prefabs in Alltagssprache.
            // Alles andere bleibt bei seiner Beschriftung.
            return sel.Kind == ForgeTag.Kind.Prop && map != null && sel.Index < map.Props.Count
                ? InPrimLabel(map.Props[sel.Index].Prefab)
                : EditorSession.Describe(sel);
        }

        private List<Posten> Sammeln(LorviNex.Format.PeakMap map)
        {
            // Rows are added kind by kind: terrain, rocks, props, scatters, hazards, then markers.
            // A second pass then fills in the buckets.
            var p = new List<Posten>();
            for (int i = 0; i < map.Terrain.Count; i++)
            {
                var t = map.Terrain[i];
                // The detail is the terrain's width in metres: (Size[0] − 1) × CellSize. For
                // example, 129 cells at 2 m each gives "256 m".
                p.Add(new Posten
                {
                    Kind = ForgeTag.Kind.Terrain, Index = i, Gebiet = t.Group ?? "", Ebene = t.Ebene,
                    Kategorie = OlKatGelaende, Name = t.Id, Anzeige = t.Id,
                    Detail = string.Format("{0:0} m", (t.Size[0] - 1) * t.CellSize)
                });
            }
            // Rocks may be missing entirely, and null rocks are skipped. The index i still counts
            // all positions in map.Rocks, so later lookups by Index stay aligned.
            for (int i = 0; i < (map.Rocks?.Count ?? 0); i++)
            {
                var rk = map.Rocks[i];
                if (rk == null) continue;
                // The detail counts the rock's Ops steps, and shows 0 when Ops is null.
                p.Add(new Posten
                {
                    Kind = ForgeTag.Kind.Rock, Index = i, Gebiet = rk.Group ?? "", Ebene = rk.Ebene,
                    Kategorie = OlKatFels, Name = rk.Id, Anzeige = rk.Id,
                    Detail = Loc.Tr($"{rk.Ops?.Count ?? 0} Schritte", $"{rk.Ops?.Count ?? 0} steps"),
                });
            }
            for (int i = 0; i < map.Props.Count; i++)
            {
                var pr = map.Props[i];
                string kat, detail;
                // A prop with a price above zero is listed as a buy counter in the game-mode
                // category. Its label is the interact name, or the prefab label when that name is
                // blank. A null or zero price falls through to the normal classification.
                if (pr.Interact != null && pr.Interact.Price.HasValue && pr.Interact.Price.Value > 0)
                {
                    var lbl = Loc.Tr("Kauftheke", "Buy counter") + ": "
                        + (string.IsNullOrWhiteSpace(pr.Interact.Name) ? InPrimLabel(pr.Prefab) : pr.Interact.Name);
                    p.Add(new Posten
                    {
                        Kind = ForgeTag.Kind.Prop, Index = i, Gebiet = pr.Group ?? "", Ebene = pr.Ebene,
                        Kategorie = OlKatSpielmodus, Name = pr.Prefab, Anzeige = lbl, Detail = "$" + pr.Interact.Price.Value,
                    });
                    continue;
                }
                // Shrine props also go into the game-mode category. The amulet shown comes from
                // AmuletOf and falls back to the prefab id.
                if (NadirStatue.IsShrine(pr.Prefab))
                {
                    var am = NadirStatue.AmuletOf(pr.Prefab) ?? pr.Prefab;
                    p.Add(new Posten
                    {
                        Kind = ForgeTag.Kind.Prop, Index = i, Gebiet = pr.Group ?? "", Ebene = pr.Ebene,
                        Kategorie = OlKatSpielmodus, Name = pr.Prefab,
                        Anzeige = Loc.Tr("Amulett-Schrein", "Amulet shrine") + ": " + GmAmuletName(am),
                        Detail = Loc.Tr("Nadir", "Nadir"),
                    });
                    continue;
                }
                string k;
                // Category precedence: an emitter comes first, then a chest (items or loot set),
                // then a spawner, then the catalog category. An emitting prop that also holds
                // items is therefore filed as an emitter.
                if (pr.Emit != null) k = OlKatWerfer;
                else if ((pr.Items != null && pr.Items.Length > 0) || (pr.Loot != null && pr.Loot.IsSet)) k = OlKatKisten;
                else if (IstSpawner(pr.Prefab)) k = OlKatSpawner;
                else k = PrefabCategories.Of(pr.Prefab);
                kat = k;
                // The detail is picked in a similar order: emitter prefab and interval, item
                // count, loot list reference, loot pool size, then the first scale value when it
                // is not about 1 (for example "1.5×"). When none of these applies, the detail is
                // empty.
                detail = pr.Emit != null ? Loc.Tr($"{InPrimLabel(pr.Emit.Prefab)} alle {UiNum(pr.Emit.Interval, "0.#")} s", $"{InPrimLabel(pr.Emit.Prefab)} every {UiNum(pr.Emit.Interval, "0.#")} s")
                    : pr.Items != null && pr.Items.Length > 0 ? OlAnzahl(pr.Items.Length, "Gegenstand", "Gegenstände", "item", "items")
                    : pr.Loot != null && pr.Loot.IsRef ? Loc.Tr($"Liste „{pr.Loot.Ref}“", $"list “{pr.Loot.Ref}”")
                    : pr.Loot != null && pr.Loot.HasEntries ? Loc.Tr($"Liste · {pr.Loot.Pool.Count}", $"list · {pr.Loot.Pool.Count}")
                    : pr.Scale != null && pr.Scale.Length > 0 && !Mathf.Approximately(pr.Scale[0], 1) ? UiNum(pr.Scale[0], "0.##") + "×" : "";
                p.Add(new Posten
                {
                    Kind = ForgeTag.Kind.Prop, Index = i, Gebiet = pr.Group ?? "", Ebene = pr.Ebene,
                    Kategorie = kat, Name = pr.Prefab, Anzeige = InPrimLabel(pr.Prefab), Detail = detail,
                });
            }
            for (int i = 0; i < map.Scatters.Count; i++)
            {
                var s = map.Scatters[i];
                // Polygon areas and plain scatters get different categories. The detail shows the
                // count and the display category of the first prefab only, or "empty" when there
                // are no prefabs.
                p.Add(new Posten
                {
                    Kind = ForgeTag.Kind.Scatter, Index = i, Gebiet = s.Group ?? "", Ebene = s.Layer,
                    Kategorie = EditorSession.IsPolygonArea(s) ? OlKatFlaechen : OlKatStreu,
                    Name = s.Name, Anzeige = s.Name,
                    Detail = s.Prefabs == null || s.Prefabs.Length == 0 ? Loc.Tr("leer", "empty")
                        : string.Format("{0}× {1}", s.Count, PrefabCategories.Display(InhaltVon(s))),
                });
            }
            for (int i = 0; i < map.Hazards.Count; i++)
            {
                var h = map.Hazards[i];
                // A hazard is named by its template, or by its type when the template is empty.
                var name = string.IsNullOrEmpty(h.Template) ? h.Type : h.Template;
                // Ein Spielmodus-Effekt macht die Gefahr zur Spielzone.
                var zone = h.Effects?.FirstOrDefault(e => e != null
                                                          && GameModeEffectKinds.Contains(e.Kind ?? ""));
                // The first effect whose kind is a game-mode kind makes the hazard a game-mode
                // zone with its own label. All other hazards go into the fixed category string
                // below, not into an OlKat constant.
                if (zone != null)
                {
                    p.Add(new Posten
                    {
                        Kind = ForgeTag.Kind.Hazard, Index = i, Gebiet = h.Group ?? "", Ebene = h.Ebene,
                        Kategorie = OlKatSpielmodus, Name = name, Anzeige = GameModeZoneLabel(zone),
                        Detail = InSizeSummary(h.Size),
                    });
                    continue;
                }
                p.Add(new Posten
                {
                    Kind = ForgeTag.Kind.Hazard, Index = i, Gebiet = h.Group ?? "", Ebene = h.Ebene,
                    Kategorie = "Gefahren & Wetter", Name = name,
                    Anzeige = HazardCatalog.Display(name), Detail = HazardDetail(h),
                });
            }
            // Markers come from the session, not from the map. They have no group and are placed
            // at layer 0.
            for (int i = 0; i < EditorSession.Markers.Count; i++)
            {
                var mk = EditorSession.Markers[i];
                // Only spawn points, the summit and the Nadir statue are listed. Their name
                // prefers LabelDe over Label.
                if (mk == null) continue;
                // Die Vorgabe der Karte: Start, Ziel und die Stätte des Nadir.
                if (mk.Type == ForgeTag.MarkerType.SpawnPoint || mk.IsSummit || mk.IsNadirStatue)
                    p.Add(new Posten
                    {
                        Kind = ForgeTag.Kind.Marker, Index = i, Gebiet = "", Ebene = 0,
                        Kategorie = OlKatSpielmodus, Name = mk.LabelDe ?? mk.Label, Anzeige = mk.Label,
                        Detail = mk.IsSummit ? Loc.Tr("Ziel", "Goal")
                                     : mk.IsNadirStatue ? Loc.Tr("Nadir", "Nadir")
                                     : Loc.Tr("Start", "Start"),
                    });
            }

            // Second pass: each row's Segment and AlsoIn are read back from its source entry and
            // mapped by OlBucketOf. Markers, and kinds without a case here, keep segment −1 and no
            // AlsoIn. Only rocks are guarded against a missing list or a bad index.
            for (int i = 0; i < p.Count; i++)
            {
                var t = p[i];
                int bio = -1;
                List<int> also = null;
                switch (t.Kind)
                {
                    case ForgeTag.Kind.Terrain:   bio = map.Terrain[t.Index].Segment;   also = map.Terrain[t.Index].AlsoIn; break;
                    case ForgeTag.Kind.Prop:      bio = map.Props[t.Index].Segment;      also = map.Props[t.Index].AlsoIn; break;
                    case ForgeTag.Kind.Scatter:   bio = map.Scatters[t.Index].Segment;   also = map.Scatters[t.Index].AlsoIn; break;
                    case ForgeTag.Kind.Hazard:    bio = map.Hazards[t.Index].Segment;    also = map.Hazards[t.Index].AlsoIn; break;
                    case ForgeTag.Kind.Rock:      if (map.Rocks != null && t.Index < map.Rocks.Count) { bio = map.Rocks[t.Index].Segment; also = map.Rocks[t.Index].AlsoIn; } break;
                }
                (t.Bucket, t.BucketOrder) = OlBucketOf(bio, also);
            }
            return p;
        }

        private static string GameModeZoneLabel(LorviNex.Format.EffectSpec e)
        {
            // The kind is looked up case-insensitively in EffectKinds. A result with a null Kind
            // means no match, and the raw kind string becomes the label.
            var kind = e.Kind ?? "";
            var def  = EffectKinds.FirstOrDefault(k => string.Equals(k.Kind, kind, StringComparison.OrdinalIgnoreCase));
            var bare = def.Kind != null ? Loc.Tr(def.NameG, def.NameE) : kind;
            // The effect amount is rounded and raised to at least 1: an amount of 2.6 gives 3, and
            // 0 gives 1.
            var count = Mathf.Max(1, Mathf.RoundToInt(e.Amount));
            // Spawn zones get their own wording plus a letter. Capture and bomb sites get a
            // letter, checkpoints and escorts a number. Base and goal show the team counted from
            // one, so Team 0 reads "Team 1".
            switch (kind.ToLowerInvariant())
            {
                case "wavespawn": return Loc.Tr("Spawnzone ", "Spawn zone ") + GmLetter(count);
                case "capture": case "bombsite": return bare + " · " + GmLetter(count);
                case "checkpoint": case "escort": return bare + " · " + count;
                case "base": case "goal":
                    return e.Team.HasValue ? bare + " · " + Loc.Tr($"Team {e.Team.Value + 1}", $"team {e.Team.Value + 1}") : bare;
                default: return bare;
            }
        }

        /// <summary>
        /// The scatter's content category comes from its first prefab alone, and is "" when there
        /// is none.
        /// </summary>
        private static string InhaltVon(LorviNex.Format.ScatterSpec s)
            => s.Prefabs != null && s.Prefabs.Length > 0 ? PrefabCategories.Of(s.Prefabs[0]) : "";

        private static string HazardDetail(LorviNex.Format.HazardSpec h)
        {
            // Each hazard type gets its own detail text. The sizes shown are Size[0] and Size[2],
            // rounded to whole metres.
            switch (h.Type)
            {
                case "wind":  return string.Format("{0:0} × {1:0} m", h.Size[0], h.Size[2]);
                case "gloom": return Loc.Tr("Dunst", "Gloom");
                case "heat":  return Loc.Tr($"Sonne {h.Size[0]:0} × {h.Size[2]:0} m", $"Sun {h.Size[0]:0} × {h.Size[2]:0} m");
                case "zone":  return OlAnzahl(h.Effects?.Count ?? 0, "Effekt", "Effekte", "effect", "effects");
                // "Invisible" is added only when Visible is explicitly false. An ActiveIn of 0 or
                // more is shown counted from one, so 0 reads "Seg. 1". A negative value reads
                // "always".
                case "wall":
                    return (h.Visible == false ? Loc.Tr("unsichtbar · ", "invisible · ") : "")
                           + (h.ActiveIn >= 0 ? Loc.Tr($"{h.Size[0]:0} m · Seg. {h.ActiveIn + 1}", $"{h.Size[0]:0} m · seg. {h.ActiveIn + 1}")
                                              : Loc.Tr($"{h.Size[0]:0} m · immer", $"{h.Size[0]:0} m · always"));
                // "Two-way" requires TwoWay to be true; null or false reads as one-way once a
                // target exists. Any type not listed falls to the tornado label.
                case "teleport":
                    return h.Target == null ? Loc.Tr("ohne Ziel", "no destination")
                         : h.TwoWay == true ? Loc.Tr("beidseitig", "two-way") : Loc.Tr("einseitig", "one-way");
                default:      return Loc.Tr("Tornados", "Tornadoes");
            }
        }

        private static bool IstSpawner(string prefab)
        {
            // Empty prefab ids are answered false without caching. Other ids are cached whether
            // they hit or not, so the catalog lookup and the component search, which includes
            // inactive children, run once per prefab.
            if (string.IsNullOrEmpty(prefab)) return false;
            if (SpawnerCache.TryGetValue(prefab, out bool hit)) return hit;
            bool is_;
            is_ = PrefabCatalog.TryGet(prefab, out var go) && go != null && go.GetComponentInChildren<Spawner>(true) != null;
            SpawnerCache[prefab] = is_;
            return is_;
        }

        private static int Rang(string kategorie)
        {
            // Categories missing from KategorieOrdnung get rank 99, which puts them after any
            // listed category whose index is below 99.
            var idx = Array.IndexOf(KategorieOrdnung, kategorie);
            return idx >= 0 ? idx : 99;
        }

        private string NeuesGebiet(LorviNex.Format.PeakMap map)
        {
            // Every group name in use is collected, including the empty placeholder groups in
            // _olLeer. Names are compared case-insensitively.
            var vorhanden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in _olLeer) vorhanden.Add(k.Gebiet);
            foreach (var s in map.Scatters) vorhanden.Add(s.Group ?? "");
            foreach (var po in map.Props)   vorhanden.Add(po.Group ?? "");
            foreach (var h in map.Hazards)  vorhanden.Add(h.Group ?? "");
            foreach (var t in map.Terrain)  vorhanden.Add(t.Group ?? "");
            if (map.Rocks != null)
                foreach (var rk in map.Rocks)
                    if (rk != null) vorhanden.Add(rk.Group ?? "");
            var wort = Loc.Tr("Gebiet", "Area group");
            // Counts up from 1 until a name is free. If "Gebiet 1" and "gebiet 2" exist, the
            // result is "Gebiet 3". The loop ends because the set of names is finite.
            for (var i = 1; ; i++)
            {
                var name = wort + " " + i;
                if (!vorhanden.Contains(name)) return name;
            }
        }

        /// <summary>Legt die Auswahl auf ein Gebiet und eine Ebene.</summary>
        private void Ablegen(LorviNex.Format.PeakMap map, IList<Sel> sels, string gebiet, int ebene)
        {
            // Nothing happens for a missing map or an empty selection. A null target is treated as
            // the empty group.
            if (map == null || sels == null || sels.Count == 0) return;
            gebiet = gebiet ?? "";
            var bewegt = new List<Sel>();
            var terrain = false;
            // Je verlassenem Gebiet die kleinste Ebene, ab der es neu gestreut wird.
            var vorher = new Dictionary<string, int>(StringComparer.Ordinal);
            var vorhandenVorher = false;
            foreach (var sel in sels)
            {
                switch (sel.Kind)
                {
                    case ForgeTag.Kind.Scatter:
                        if (sel.Index >= map.Scatters.Count) continue;
                        var s = map.Scatters[sel.Index];
                        // Entries already at the target are skipped and do not count as moved.
                        if (string.Equals(s.Group ?? "", gebiet, StringComparison.Ordinal) && s.Layer == ebene) continue;
                        var vons = s.Group ?? "";
                        // This flag records whether any moved entry had a group before the move.
                        // It only chooses the wording of the message for an empty target.
                        vorhandenVorher |= vons.Length > 0;
                        if (vons.Length > 0 && !string.Equals(vons, gebiet, StringComparison.Ordinal))
                            vorher[vons] = vorher.TryGetValue(vons, out var vl) ? Math.Min(vl, s.Layer) : s.Layer;
                        s.Group = gebiet;
                        s.Layer = ebene;
                        // The flag is set only when a scatter moved. It is passed to Change and
                        // decides whether the message explains what the scatter lands on.
                        terrain = true;
                        break;
                    case ForgeTag.Kind.Prop:
                        if (sel.Index >= map.Props.Count) continue;
                        var pr = map.Props[sel.Index];
                        if (string.Equals(pr.Group ?? "", gebiet, StringComparison.Ordinal) && pr.Ebene == ebene) continue;
                        vorhandenVorher |= !string.IsNullOrEmpty(pr.Group);
                        pr.Group = gebiet;
                        pr.Ebene = ebene;
                        break;
                    case ForgeTag.Kind.Hazard:
                        if (sel.Index >= map.Hazards.Count) continue;
                        var hz = map.Hazards[sel.Index];
                        if (string.Equals(hz.Group ?? "", gebiet, StringComparison.Ordinal) && hz.Ebene == ebene) continue;
                        vorhandenVorher |= !string.IsNullOrEmpty(hz.Group);
                        hz.Group = gebiet;
                        hz.Ebene = ebene;
                        break;
                    case ForgeTag.Kind.Rock:
                        if (map.Rocks == null || sel.Index >= map.Rocks.Count) continue;
                        var rk = map.Rocks[sel.Index];
                        if (string.Equals(rk.Group ?? "", gebiet, StringComparison.Ordinal) && rk.Ebene == ebene) continue;
                        vorhandenVorher |= !string.IsNullOrEmpty(rk.Group);
                        rk.Group = gebiet;
                        rk.Ebene = ebene;
                        break;
                    case ForgeTag.Kind.Terrain:
                        if (sel.Index >= map.Terrain.Count) continue;
                        var tr = map.Terrain[sel.Index];
                        if (string.Equals(tr.Group ?? "", gebiet, StringComparison.Ordinal) && tr.Ebene == ebene) continue;
                        vorhandenVorher |= !string.IsNullOrEmpty(tr.Group);
                        tr.Group = gebiet;
                        tr.Ebene = ebene;
                        break;
                    default: continue;
                }
                bewegt.Add(sel);
            }
            // With nothing moved, there is no change, no rerun and no message.
            if (bewegt.Count == 0) return;
            // Only a single-entry drop selects the moved entry; a multi-entry drop leaves the
            // selection as it was.
            if (sels.Count == 1) EditorSession.Select(bewegt[0].Kind, bewegt[0].Index, false);
            EditorSession.ActiveGroup = gebiet;
            EditorSession.ActiveEbene = ebene;
            // The change is applied first, and the groups that scatters left are rerun afterwards,
            // each from the lowest layer that left it.
            Change(false, false, terrain);
            foreach (var kv in vorher) EditorSession.RerunGroup(kv.Key, kv.Value);
            var ziel = bewegt.Count == 1 ? OlDescribe(map, bewegt[0]) : OlAnzahl(bewegt.Count, "Eintrag", "Einträge", "entry", "entries");
            // For an empty target, the message says the entries left their group, with the layer
            // added only when it is above 0. If no entry had a group, it states the new layer
            // instead.
            if (string.IsNullOrEmpty(gebiet))
            {
                var s = ebene > 0 ? Loc.Tr($" (Ebene {ebene})", $" (layer {ebene})") : "";
                if (vorhandenVorher)
                    EditorSession.Say(Loc.Tr(bewegt.Count == 1 ? $"{ziel} gehört zu keinem Gebiet mehr{s}." : $"{ziel} gehören zu keinem Gebiet mehr{s}.", bewegt.Count == 1 ? $"{ziel} no longer belongs to an area group{s}." : $"{ziel} no longer belong to an area group{s}."), 4f, true);
                else
                    EditorSession.Say(Loc.Tr(bewegt.Count == 1 ? $"{ziel} liegt jetzt auf Ebene {ebene} (ohne Gebiet)." : $"{ziel} liegen jetzt auf Ebene {ebene} (ohne Gebiet).", bewegt.Count == 1 ? $"{ziel} is now on layer {ebene} (no area group)." : $"{ziel} are now on layer {ebene} (no area group)."), 4f, true);
            }
            else
            {
                // The suffix appears only when scatters moved. On layer 0 they scatter onto the
                // ground; on layer 2, for example, they scatter onto what layer 1 places.
                var klar = !terrain ? "."
                    : bewegt.Count == 1
                        ? (ebene == 0 ? Loc.Tr(" (streut auf den Grund).", " (scatters onto the ground).") : Loc.Tr($" (streut auf das, was Ebene {ebene - 1} dort setzt).", $" (scatters onto what layer {ebene - 1} places there).") ) :
                          (ebene == 0 ? Loc.Tr(" (Flächen streuen auf den Grund).", " (areas scatter onto the ground).") : Loc.Tr($" (Flächen streuen auf das, was Ebene {ebene - 1} dort setzt).", $" (areas scatter onto what layer {ebene - 1} places there)."));
                EditorSession.Say(Loc.Tr(bewegt.Count == 1 ? $"{ziel} liegt jetzt in „{gebiet}“ auf Ebene {ebene}" : $"{ziel} liegen jetzt in „{gebiet}“ auf Ebene {ebene}", bewegt.Count == 1 ? $"{ziel} is now in “{gebiet}” on layer {ebene}" : $"{ziel} are now in “{gebiet}” on layer {ebene}") + klar, 4f, true);
            }
        }

        private void DrawNativeOutline(LorviNex.Format.PeakMap map)
        {
            Spacer(8f);
            // The open state is read before BeginSection so the header detail can depend on it.
            bool vorhanden = IsOpen("ol.natives", false);
            int changed = map.Natives?.Count ?? 0;
            // Die geschlossene Zeile zeigt nur die Zahl der veränderten Objekte.
            var an = changed > 0 ? Loc.Tr($"{changed} verändert", $"{changed} changed") : null;
            // An open section shows the catalog size plus the changed count. A closed one shows
            // only the changed count, or nothing when no objects changed.
            var detail = vorhanden ? NativeCatalog.Count + (an != null ? " · " + an : "") : an;
            if (!BeginSection("ol.natives", Loc.Tr("Insel-Objekte", "Island objects"), detail, false, IconId.Island)) return;
            Hint(Loc.Tr("Vom Spiel gesetzt. Anklicken wählt aus; „Sicht“ folgt dem oben gewählten Biom. „aus“/„ein“ gilt für den ganzen Bereich.", "Placed by the game. Click to select; “View” follows the biome chosen at the top. “hide”/“show” applies to the whole group."));
            // Chip values: −2 follows the current view, −1 shows all, 0 to n−1 are segments shown
            // counted from one, and 99 is Nadir.
            var choices = new List<(string Label, int Value)> { (Loc.Tr("Sicht", "View"), -2), (Loc.Tr("alle", "all"), -1) };
            for (var i = 0; i < SegmentFocus.Count; i++) choices.Add(((i + 1).ToString(), i));
            if (SegmentFocus.NadirAvailable) choices.Add(("Nadir", 99));
            // Chip, search and toggle changes are deferred through Later rather than assigned
            // while the controls are drawn.
            Chips(choices, x => x.Label, x => x.Value == _nativeSegment, x => { var v = x.Value; Later(() => _nativeSegment = v); });
            var search = SearchField(_nativeSearch, "nativesearch",
                Loc.Tr("Insel-Objekte suchen …", "Search island objects …"));
            if (search != _nativeSearch) { var val = search; Later(() => _nativeSearch = val); }
            var only = Toggle(Loc.Tr("Nur veränderte zeigen", "Only show changed"), _nativeOnlyChanged,
                Loc.Tr("Nur Objekte, die diese Karte verschoben, gedreht oder ausgeblendet hat", "Only objects this map has moved, rotated or hidden"));
            if (only != _nativeOnlyChanged) Later(() => _nativeOnlyChanged = only);

            Spacer(4f);
            var all = NativeCatalog.All;

            // Die Gruppierung wird im Layout-Durchgang, bei neuem Frame, geänderter
            // Objektzahl oder anderer Karte neu gebildet.
            if (Event.current.type == EventType.Layout
                || _olNatFrame != Time.frameCount || _olNatCount != all.Count || !ReferenceEquals(map, _olNatMap))
            {
                // "View" (−2) resolves to 99 when the Nadir view is active, and otherwise to the
                // focused segment.
                OlNativeSammeln(map, all, _nativeSegment == -2
                    ? (SegmentFocus.NadirView ? 99 : SegmentFocus.Focus)
                    : _nativeSegment);
                // The frame, object count and map are stored so the cache test above can tell when
                // to rebuild.
                _olNatFrame = Time.frameCount;
                _olNatCount = all.Count;
                _olNatMap = map;
            }
            // With no groups, the message tells an empty catalog apart from everything being
            // filtered out, and the section is closed before returning.
            if (_olNatOrder.Count == 0)
            {
                Muted(all.Count == 0
                    ? Loc.Tr("Keine Insel-Objekte gefunden.", "No island objects found.")
                    : Loc.Tr("Nichts passt zu Filter und Suche.", "Nothing matches the filter and search."));
                EndSection();
                return;
            }

            // Groups are drawn in the order their first object appeared in the catalog.
            foreach (var o in _olNatOrder)
                OlNativeGroup(map, o, _olNatTitles[o], _olNatGroups[o], all);

            EndSection();
        }

        private void OlNativeSammeln(LorviNex.Format.PeakMap map, IReadOnlyList<NativeCatalog.Entry> all, int segment)
        {
            // Groups hold indices into all, not the entries themselves, so IsChanged and the
            // drawing code can address objects by position.
            var groups = new Dictionary<string, List<int>>();
            var titles = new Dictionary<string, string>();
            var order = new List<string>();
            for (var i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o.Go == null) continue;
                // A negative segment, either −1 or a negative focus value, filters nothing by
                // segment.
                if (segment >= 0 && o.Segment != segment) continue;
                if (_nativeOnlyChanged && !NativeCatalog.IsChanged(map, i)) continue;
                if (!string.IsNullOrEmpty(_nativeSearch) && o.Name.IndexOf(_nativeSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Each key is prefixed with its segment only when all segments are shown: Segment
                // 99 gives "Nadir · ", and Segment 2 gives "S3 · ".
                var pref = segment < 0 ? (o.Segment == 99 ? "Nadir · " : $"S{o.Segment + 1} · ") : "";
                // Scattered objects get a separate key and title even when they share a group name
                // with placed ones.
                var key = pref + o.Group + (o.Spawned ? "|spawned" : "");
                if (!groups.TryGetValue(key, out var idx))
                {
                    groups[key] = idx = new List<int>(); order.Add(key);
                    titles[key] = pref + o.Group + (o.Spawned ? Loc.Tr(" · gestreut", " · scattered") : "");
                }
                idx.Add(i);
            }
            // All three fields are replaced together, so order, titles and groups always come from
            // the same pass.
            _olNatGroups = groups; _olNatTitles = titles; _olNatOrder = order;
        }
    }
}
