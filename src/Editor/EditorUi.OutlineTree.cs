using LorviNex.Bridge;
using LorviNex.Format;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>The tree, grouped by the settings "Group in the outliner": by area map (layers) or by place.</summary>
        private void OlTree(List<Posten> alle, List<Posten> posten, bool suche)
        {
            if (Event.current.type == EventType.Layout)
            {
                // This is evaluated only during Layout so that the plus rows stay the same for
                // every event of the frame; the same applies to the upkeep of the empty layers.
                _olPlusVisible = !UiPrefs.ByBiome && (!suche || Dragging(DragKind.Entry));
                OlLeerPflegen(alle);
            }
            if (alle.Count == 0 && _olLeer.Count == 0)
                Callout(Loc.Tr("Noch nichts gesetzt. Bausteine aus dem Reiter „Bausteine“ in die Welt ziehen oder mit 0 eine Fläche zeichnen.",
                               "Nothing placed yet. Drag blocks from the “Blocks” tab into the world or draw an area with 0."), CalloutKind.Info);
            else
            {
                Hint(Loc.Tr("„+“ legt Gebiet oder Ebene an · Einträge darauf ziehen · Auge = nur Ansicht.",
                            "“+” adds an area group or layer · drag entries onto them · eye = view only."));
                if (suche && posten.Count == 0)
                    Muted(Loc.Tr("Nichts gefunden.", "Nothing found."));
            }

            // The derived lists are rebuilt only when an input list, the empty-layer version or
            // the language changed since the previous call; otherwise the previous ones are reused.
            var treeChanged = !ReferenceEquals(alle, _olTreeAlle)
                              || !ReferenceEquals(posten, _olTreePosten)
                              || _olTreeLeerVer != _olLeerVersion
                              || _olTreeLoc != Loc.Version;
            if (treeChanged)
            {
                _olTreeAlle = alle;
                _olTreePosten = posten;
                _olTreeLeerVer = _olLeerVersion;
                _olTreeLoc = Loc.Version;
                // The per-group node cache is keyed on the Posten lists; once the tree changes it is stale.
                _olGebCache.Clear();
                _olHoechste = new Dictionary<string, int>(StringComparer.Ordinal);
                // This records the highest layer per group across all entries, not only those
                // matching the search.
                foreach (var p in alle) _olHoechste[p.Gebiet] = _olHoechste.TryGetValue(p.Gebiet, out var prev) ? Math.Max(prev, p.Ebene) : p.Ebene;
                // Empty layers count with their layer number too: the next empty layer goes on top
                // of any existing one.
                foreach (var e in _olLeer) _olHoechste[e.Item1] = _olHoechste.TryGetValue(e.Item1, out var hq) ? Math.Max(hq, e.Item2) : e.Item2;

                _olSpiel = posten.Where(p => p.Kategorie == OlKatSpielmodus).ToList();
                _olSpielSortiert = _olSpiel
                                .OrderBy(p => p.Kind == ForgeTag.Kind.Marker ? 0 : p.Kind == ForgeTag.Kind.Hazard ? 1 : 2)
                                .ThenBy(p => p.Anzeige, StringComparer.CurrentCulture)
                                .ToList();
                _olSpielAnzahl = _olSpiel.Count.ToString();
                // Without game-mode entries the same list instances are passed on, so the
                // reference-keyed node cache and change check still match them.
                _olRest = _olSpiel.Count > 0 ? posten.Where(p => p.Kategorie != OlKatSpielmodus).ToList() : posten;
                _olAlleRest = _olSpiel.Count > 0 ? alle.Where(p => p.Kategorie != OlKatSpielmodus).ToList() : alle;
            }
            var hoechste = _olHoechste;
            var spiel = _olSpiel;
            var auswahl = OlAuswahlZahl();
            if (spiel.Count > 0)
            {
                // From here on, the rest of the tree sees only the lists without game-mode
                // entries.
                posten = _olRest;
                alle = _olAlleRest;
                var gezeigt = suche || !_zu.Contains("spielmodus");
                var row = Line(OlRowH);
                if (OlHeader(row, 0, gezeigt, IconId.Target, Loc.Tr(OlKatSpielmodus, "Game mode"), _olSpielAnzahl,
                             Loc.Tr("Alles für den Spielablauf: Spawnpunkte, Ziel (Gipfel), Zonen des Spielmodus und Kauftheken. Einstellen unter Karte › Spielmodus.",
                                    "Everything for the game flow: spawn points, goal (summit), game-mode zones and buy counters. Set up under Map › Game mode."), true))
                    if (!suche) OlFold(_zu, "spielmodus", gezeigt);
                // The game-mode entries are drawn with depth -2 for their indentation, and the
                // depth is put back to 0 for the groups.
                if (gezeigt) { _olTiefe = -2; OlEntries(_olSpielSortiert, auswahl); _olTiefe = 0; }
            }
            if (!UiPrefs.ByBiome)
            {
                _olPre = "";                        // group keys stay as they are for the settings tabs
                _olTiefe = 0;
                var su = DebugFrames.Begin();
                var sm = DebugFrames.BeginMem();
                OlGebiete(posten, suche, hoechste, auswahl, null);
                DebugFrames.End("ol.Gebiete", su);
                DebugFrames.EndMem("ol.Gebiete", sm);
            }
            else OlBiome(alle, posten, suche, hoechste, auswahl);
            _olPre = ""; _olTiefe = 0;
            if (_olPlusVisible)
            {
                var plusRow = Line(OlRowH);
                if (OlPlusRow(plusRow, 0,
                        Txt("ol.neuesGebiet.mut", 0, _ => Mut(Loc.Tr("Neues Gebiet", "New area group"))),
                        Txt("ol.neuesGebiet.acc", 0, _ => Acc(Loc.Tr("Neues Gebiet", "New area group"))),
                        Loc.Tr("Leeres Gebiet mit Ebene 0 anlegen. Neue Bausteine landen dort; Einträge lassen sich hineinziehen.",
                               "Add an empty area group with layer 0. New blocks land there; entries can be dragged onto it.")))
                    Later(() =>
                    {
                        var m = EditorSession.Map;
                        if (m == null) return;
                        var n = NeuesGebiet(m);
                        OlLeerAnlegen(n, 0, Loc.Tr($"„{n}“ angelegt – neue Bausteine landen dort.",
                                                   $"“{n}” added – new blocks land there."));
                    });
                OlDrop(plusRow, null, 0, true);
            }
            // A reveal request turns skipping off until one full repaint has drawn every group,
            // and is cleared after that repaint.
            if (_olReveal && IsRepaint) _olReveal = false;
        }

        /// <summary>How many of the selected entries the Outliner can move at once.</summary>
        private static int OlAuswahlZahl()
        {
            var sel = EditorSession.Selection;
            var n = 0;
            for (var i = 0; i < sel.Count; i++) if (OlMovable(sel[i])) n++;
            return n;
        }

        private void OlEntries(List<Posten> items, int auswahl)
        {
            if (items.Count == 0) return;
            var r = Line(items.Count * OlRowH);
            // The block reserves the height of all rows in one Line call during Layout, so the
            // layout entry count does not depend on the number of entries. The rows themselves are
            // drawn only on later events.
            if (Event.current.type == EventType.Layout) return;
            for (var i = 0; i < items.Count; i++)
                OlEntry(items[i], auswahl, new Rect(r.x, r.y + i * OlRowH, r.width, OlRowH));
        }

        // The children of an area group — sorted, the "no area group" group pinned last, and the
        // per-layer category grouping done — cached per Posten-list instance.
        private List<OlGebietNode> OlGebieteNodes(List<Posten> posten, bool suche)
        {
            if (_olGebCache.TryGetValue(posten, out var cached)) return cached;
            var dic = posten.GroupBy(x => x.Gebiet, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            // Empty layers are listed too.
            if (!suche && _olPre.Length == 0)
                foreach (var l in _olLeer) if (!dic.ContainsKey(l.Item1)) dic[l.Item1] = new List<Posten>();
            // The group with an empty key ("no area group") sorts last; the others sort by name,
            // ignoring case.
            var gebiete = dic.OrderBy(g => string.IsNullOrEmpty(g.Key) ? 1 : 0).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
            var nodes = new List<OlGebietNode>(gebiete.Count);
            foreach (var gebiet in gebiete)
            {
                IEnumerable<int> ebenen = gebiet.Value.Select(x => x.Ebene);
                if (!suche && _olPre.Length == 0)
                    ebenen = ebenen.Concat(_olLeer.Where(l => string.Equals(l.Item1, gebiet.Key, StringComparison.Ordinal)).Select(l => l.Item2));
                var frei = string.IsNullOrEmpty(gebiet.Key);
                var name = frei ? Loc.Tr("ohne Gebiet", "No area group") : gebiet.Key;
                var gKey = _olPre + "geb/" + gebiet.Key;
                var gnode = new OlGebietNode
                {
                    Key = gebiet.Key, Value = gebiet.Value, Ebenen = new List<OlEbeneNode>(),
                    GKey = gKey, Frei = frei, Name = name,
                    NameShown = frei ? Mut(name) : name,
                    Anzahl = gebiet.Value.Count.ToString()
                };
                foreach (var k in ebenen.Distinct().OrderBy(k => k))
                {
                    var liste = gebiet.Value.Where(x => x.Ebene == k).ToList();
                    var eKey = gKey + "/" + k;
                    // What a layer means, for the tooltip: free without an area group, otherwise
                    // on the ground or on the layer below.
                    var was = frei ? Loc.Tr("frei", "free") : k == 0 ? Loc.Tr("auf dem Grund", "on the ground") : Loc.Tr($"auf Ebene {k - 1}", $"on layer {k - 1}");
                    var grp = Loc.Tr($"Ebene {k}", $"Layer {k}");
                    gnode.Ebenen.Add(new OlEbeneNode
                    {
                        Key = k, Liste = liste, EKey = eKey,
                        Was = was,
                        Titel = grp + "  " + Mut(was),
                        TitelAktiv = Acc(grp) + "  " + Mut(was),
                        Anzahl = liste.Count.ToString(),
                        Kats = liste.GroupBy(x => x.Kategorie).OrderBy(g => Rang(g.Key)).ThenBy(g => g.Key)
                                    .Select(g => { var its = g.ToList(); return new OlKat { Key = g.Key, Items = its, KKey = eKey + "/" + g.Key, Anzeige = PrefabCategories.Display(g.Key), Anzahl = its.Count.ToString() }; }).ToList()
                    });
                }
                nodes.Add(gnode);
            }
            // Soft cap so the cache doesn't grow with every new list instance.
            if (_olGebCache.Count > OvBoundsBigChildren) _olGebCache.Clear();
            _olGebCache[posten] = nodes;
            return nodes;
        }

        /// <summary>Draws the area groups with their layers and categories; groups far outside
        /// the visible outliner only reserve their height.</summary>
        private void OlGebiete(List<Posten> posten, bool suche, Dictionary<string, int> hoechste, int auswahl, Dictionary<string, string> auchIn)
        {
            var nodes = OlGebieteNodes(posten, suche);
            var laid = Event.current.type == EventType.Layout;
            float layY = float.NaN;
            foreach (var g in nodes)
            {
                // Skip groups that are (almost certainly) outside the visible outliner window.
                if (laid)
                {
                    var statHoehe = OlGebietHoehe(g, suche);
                    if (float.IsNaN(layY)) layY = g.LastY;
                    // The skip decision is made only during Layout and kept in g.Skip for the
                    // frame's later events, so Layout and Repaint always reserve the same rows.
                    // layY starts at the first group's LastY from an earlier repaint and advances
                    // by each group's estimated height. If that first group has never been
                    // painted, layY stays NaN and nothing is skipped, so every row is drawn and
                    // measured.
                    g.Skip = !_olReveal && !float.IsNaN(layY) && OlWeitWeg(layY, statHoehe);
                    if (!float.IsNaN(layY)) layY += statHoehe;
                }
                if (g.Skip)
                {
                    // A skipped group still reserves its estimated height, so the scroll extent
                    // and the positions of later groups stay the same.
                    var skipRow = Line(OlGebietHoehe(g, suche));
                    // LastY is taken only on Repaint, where the layout rects hold their final
                    // positions.
                    if (IsRepaint) g.LastY = skipRow.y;
                    continue;
                }
                var gebiet = g.Value;
                var gKey = g.GKey; var gezeigt = suche || !_zu.Contains(gKey);
                var frei = g.Frei; var name = g.Name; var ebenen = g.Ebenen;
                var gSichtbar = Sichtbarkeit.GebietAus(g.Key);
                var row = Line(26);
                if (IsRepaint) g.LastY = row.y;
                var tip = IsRepaint && Hover(row) ? Loc.Tr($"{OlAnzahl(gebiet.Count, "Eintrag", "Einträge", "entry", "entries")} auf {OlAnzahl(ebenen.Count, "Ebene", "Ebenen", "layer", "layers")}. Klick klappt auf und zu; hierher gezogene Einträge landen auf Ebene 0.",
                                                  $"{OlAnzahl(gebiet.Count, "Eintrag", "Einträge", "entry", "entries")} on {OlAnzahl(ebenen.Count, "Ebene", "Ebenen", "layer", "layers")}. Click to expand or collapse; entries dragged here land on layer 0.") : null;
                var anz = g.Anzahl;
                // "auch in …": on a named group, which settings tabs also list its entries.
                if (auchIn != null && !frei && auchIn.TryGetValue(g.Key, out var extra) && extra.Length > 0)
                {
                    if (!ReferenceEquals(extra, g.AuchInSrc))
                    {
                        g.AuchInSrc = extra;
                        g.AuchInDetail = Mut(Loc.Tr("auch in ", "also in ") + extra + "  ") + g.Anzahl;
                    }
                    anz = g.AuchInDetail;
                }
                if (OlHeader(row, _olTiefe, gezeigt, IconId.Layers, g.NameShown, anz, tip, _olTiefe == 0))
                    if (!suche) OlFold(_zu, gKey, gezeigt);
                if (OlEye(row, gSichtbar, false))
                { var gn = g.Key; Later(() => Sichtbarkeit.ToggleGebiet(gn)); }
                OlDrop(row, g.Key, 0, false);
                // A folded group still takes its 4 gap, as OlGebietHoehe counts it.
                if (!gezeigt) { OlGap(4); continue; }

                foreach (var e in ebenen)
                {
                    var eKey = e.EKey;
                    var egezeigt = suche || !_zu.Contains(eKey);
                    // A null active group compares as the empty key, which is the "no area group"
                    // group.
                    var istAktiv2 = string.Equals(EditorSession.ActiveGroup ?? "", g.Key, StringComparison.Ordinal) && EditorSession.ActiveEbene == e.Key;
                    var eAus = Sichtbarkeit.EbeneAus(g.Key, e.Key);
                    var erow = Line(OlRowH);
                    var etip = !IsRepaint || !Hover(erow) ? null
                        : (frei ? Loc.Tr($"Ebene {e.Key} ohne Gebiet: Flächen darauf streuen frei auf alles; die Ebene gibt nur die Reihenfolge vor.",
                                          $"Layer {e.Key} without an area group: areas on it scatter onto anything; the layer only sets the order.")
                                : Loc.Tr($"Ebene {e.Key} in „{name}“ – {e.Was}.",
                                          $"Layer {e.Key} in “{name}” – {e.Was}."))
                          + Loc.Tr(" Hierher gezogene Einträge landen auf dieser Ebene.",
                                    " Entries dragged here land on this layer.")
                          + (istAktiv2 ? Loc.Tr(" Neue Bausteine landen hier.", " New blocks land here.") : "");
                    if (OlHeader(erow, 1 + _olTiefe, egezeigt, IconId.None, istAktiv2 ? e.TitelAktiv : e.Titel, e.Anzahl, etip, false))
                        if (!suche) OlFold(_zu, eKey, egezeigt);
                    if (OlEye(erow, eAus, !eAus & gSichtbar))
                    { var gn = g.Key; var en = e.Key; Later(() => Sichtbarkeit.ToggleEbene(gn, en)); }
                    OlDrop(erow, g.Key, e.Key, false);
                    if (!egezeigt) continue;

                    // An expanded layer with no entries shows a placeholder row instead of
                    // categories, matching the 24 counted in OlGebietHoehe.
                    if (e.Liste.Count == 0) { OlLeerRow(g.Key, e.Key); continue; }
                    foreach (var k in e.Kats)
                    {
                        var kkey = k.KKey;
                        // Categories use the open set (_auf) and start folded, while groups and
                        // layers use the closed set (_zu) and start open.
                        var kgezeigt = suche || _auf.Contains(kkey);
                        var krow = Line(OlRowH);
                        if (OlHeader(krow, 2 + _olTiefe, kgezeigt, OlIcon(k.Key), k.Anzeige, k.Anzahl, null, false))
                            if (!suche) { var kn = kkey; var kz = kgezeigt; Later(() => { if (kz) _auf.Remove(kn); else _auf.Add(kn); }); }
                        OlDrop(krow, g.Key, e.Key, false);
                        if (kgezeigt) OlEntries(k.Items, auswahl);
                    }
                }
                if (_olPlusVisible)
                {
                    // The next layer number is one above the highest layer in the group, counting
                    // empty layers. A group with no recorded layer is offered layer 1.
                    var n = (hoechste.TryGetValue(g.Key, out var h) ? h : 0) + 1;
                    var plusRow = Line(OlRowH);
                    // The titles are rebuilt only when the offered layer number changes, not on
                    // every event.
                    if (g.PlusN != n)
                    {
                        var grp = Loc.Tr($"Ebene {n}", $"Layer {n}");
                        g.PlusN = n; g.PlusMut = Mut(grp); g.PlusAcc = Acc(grp);
                    }
                    var ptip = !IsRepaint || !Hover(OlBodyRect(plusRow)) ? null
                        : frei ? Loc.Tr($"Leere Ebene {n} ohne Gebiet anlegen. Neue Bausteine landen dort; Einträge lassen sich hineinziehen.",
                                         $"Add an empty layer {n} without an area group. New blocks land there; entries can be dragged onto it.")
                               : Loc.Tr($"Leere Ebene {n} in „{name}“ anlegen. Neue Bausteine landen dort; Flächen darauf streuen auf das, was Ebene {n - 1} setzt.",
                                         $"Add an empty layer {n} to “{name}”. New blocks land there; areas on it scatter onto what layer {n - 1} places.");
                    if (OlPlusRow(plusRow, 1 + _olTiefe, g.PlusMut, g.PlusAcc, ptip))
                    {
                        var gn = g.Key; var n_ = n; var gName = name;
                        // The group, number and name are captured in locals for the deferred call.
                        Later(() => OlLeerAnlegen(gn, n_, Loc.Tr($"Ebene {n_} in „{gName}“ angelegt – neue Bausteine landen dort.", $"Layer {n_} added to “{gName}” – new blocks land there.")));
                    }
                    OlDrop(plusRow, g.Key, n, false);
                }
                OlGap(4);
            }
        }

        private void OlGap(float h)
        {
            Line(h);
        }

        // Height OlGebiete will lay this area group out to; used to skip groups far outside the view.
        private float OlGebietHoehe(OlGebietNode g, bool suche)
        {
            var h = 26f;
            if (suche || !_zu.Contains(g.GKey))
            {
                foreach (var e in g.Ebenen)
                {
                    h += OlRowH;
                    if (suche || !_zu.Contains(e.EKey))
                    {
                        if (e.Liste.Count == 0) h += OlRowH;
                        else foreach (var k in e.Kats)
                            {
                                h += OlRowH;
                                if (suche || _auf.Contains(k.KKey)) h += k.Items.Count * OlRowH;
                            }
                    }
                }
                if (_olPlusVisible) h += OlRowH;
            }
            // This must add up exactly as OlGebiete lays a group out, or skipped groups would
            // shift everything below them. The parts are a 26 header, 24 per layer, 24 for an
            // empty layer's placeholder row, 24 per category plus 24 per entry in an open
            // category, 24 for the plus row, and a 4 gap. For example, an open group with one
            // layer, two categories (one open with 3 entries) and the plus row comes to
            // 26+24+24+24+72+24+4 = 198.
            return h + 4f;
        }

        private bool OlWeitWeg(float y, float h)
        {
            // Until the view height is known, no group counts as far away, so everything is drawn
            // once and measured.
            if (_olView.height < 1f) return false;     // view geometry not known yet — measure
            // The margin is at least 300 or one view height. With a 500 high view scrolled to
            // 1000, a group is skipped only if it ends above 500 or starts below 2000.
            var m = Mathf.Max(300f, _olView.height);   // margin: cover slack in the fit estimate
            return y + h < _leftScroll.y - m || y > _leftScroll.y + _olView.height + m;
        }

        private static Rect OlBodyRect(Rect r) { return new Rect(r.x + OlEyeW, r.y, r.width - OlEyeW, r.height); }
    }
}
