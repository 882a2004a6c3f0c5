/*
 * Builds and shows the editor's help window, and edits a few settings for blocks that shake.
 * HpContent builds the help as an ordered list of groups through HpNewGroup; each entry pairs a
 * key spec with German and English text. HpFilter narrows that list to a search query.
 * HpKeysLayout turns one entry's spec into rows of key caps, using the same wrapping whether it
 * only measures or also draws. The rest supplies default ShakySpec values, a material choice list
 * that AvailableMaterials caches for a short time in shared fields, and the inspector section that
 * edits a ShakySpec through a caller-supplied apply callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// Lays out one help spec into a rect of the given width; key caps separated by space stack to the
        /// next row when a command would run off the right edge. Returns the content height.
        /// </summary>
        private float HpKeysLayout(string spec, Rect r, bool draw)
        {
            // A null or empty spec takes no space, so an entry without keys adds no height.
            if (string.IsNullOrEmpty(spec)) return 0f;
            // A leading '#' marks a prose note rather than keys: the rest is shown as one wrapped
            // label instead of being split into caps, so a note such as "#DE / EN" is never broken
            // at its slash.
            if (spec[0] == '#')
            {
                // Substring(1) drops only the marker; a spec of just "#" gives an empty label that
                // is still one cap row tall.
                string t = spec.Substring(1);
                // long notes fold instead of overflowing off the window
                float h = Mathf.Max(HpCapH, HeightOf(_hpKeyLabel, t, r.width));
                if (draw) Lbl(new Rect(r.x, r.y, r.width, h), t, _hpKeyLabel);
                return h;
            }
            // x and y are the pen position. x moves right by each cap's width plus HpCapGap, and y
            // drops by HpCapH + HpCapGap on each wrap.
            float x = r.x, y = r.y;
            // args with spaces stay one key cap (Shift + Click, Ctrl + Wheel); " / " separates commands (like the menu buttons)
            string[] cmds = spec.Split(new[] { " / " }, StringSplitOptions.None);
            for (int c = 0; c < cmds.Length; c++)
            {
                // Spaces separate the caps inside one command, and RemoveEmptyEntries drops
                // doubled spaces so they never produce zero-width caps. For example, "Ctrl + C /
                // Ctrl + V" gives two commands of three caps each.
                string[] keys = cmds[c].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                float w = -HpCapGap;                           // no gap after the last key
                // After this loop w is the sum of the cap widths plus one gap fewer than there are
                // caps. Example: caps 30 and 40 wide with a gap of 4 give w = -4 + 34 + 44 = 74.
                foreach (string k in keys) w += HpTokenW(k) + HpCapGap;
                // The whole command wraps first: if its full width would cross r.xMax and the pen
                // is not already at the row start, it moves down as a block, which keeps a combo
                // together when it fits on one row. The x > r.x test means a command wider than
                // the whole rect stays at the row start and falls through to wrapping key by key,
                // instead of leaving an empty row.
                if (x > r.x && x + w > r.xMax) { x = r.x; y += HpCapH + HpCapGap; }
                foreach (string k in keys)
                {
                    float kw = HpTokenW(k);
                    // Key-by-key wrapping only matters for a command that is still too wide.
                    // Tokens for which HpIsJoin is true never start a new row, so they stay behind
                    // the key before them. The row-start test again prevents an empty row when a
                    // single cap is wider than the rect.
                    if (!HpIsJoin(k) && x > r.x && x + kw > r.xMax) { x = r.x; y += HpCapH + HpCapGap; }
                    // With draw false the same positions are computed without painting, so a
                    // measured height always matches the later draw pass.
                    if (draw) HpToken(new Rect(x, y, kw, HpCapH), k);
                    x += kw + HpCapGap;
                }
                // A "/" cap goes between commands but not after the last one. It advances x like
                // any key and can push the next command onto a new row.
                if (c < cmds.Length - 1)
                {
                    float sw = HpTokenW("/");
                    if (draw) HpToken(new Rect(x, y, sw, HpCapH), "/");
                    x += sw + HpCapGap;
                }
            }
            // The height is the last row's top offset plus one cap: one row gives HpCapH, and two
            // rows give 2 * HpCapH + HpCapGap.
            return y - r.y + HpCapH;
        }

        /// <summary>Reduced content of the help window under the search box; an empty query changes nothing.</summary>
        private static List<HpGroup> HpFilter(List<HpGroup> all, string query)
        {
            // A null query counts as an empty one, and spaces around the query are ignored.
            string q = (query ?? "").Trim();
            // This returns the caller's list itself, not a copy, so the unfiltered view shares the
            // groups and entries that HpContent built.
            if (q.Length == 0) return all;
            bool keyOnly = q.Length <= 2;                       // a single key: only lines that use it
            var outList = new List<HpGroup>();
            foreach (var g in all)
            {
                bool titleHit = !keyOnly && HpHas(g.Title, q);  // a matching title keeps all its entries
                // Each group that survives is a fresh HpGroup with the original title, note and
                // icon, so filtering never removes entries from the source groups.
                var capped = new HpGroup { Title = g.Title, Note = g.Note, Icon = g.Icon };
                foreach (var e in g.Entries)
                {
                    // For one or two characters only an exact cap match counts: "F" finds the F
                    // entry but not F8, and "A" finds both "W A S D" and "Ctrl + A". Longer
                    // queries are substring matches against the text and against the key spec,
                    // with the note marker removed and underscores turned into spaces, so "right
                    // mouse" finds the Right_mouse cap.
                    bool hit = titleHit || (keyOnly ? HpKeyIs(e.Keys, q)
                        : HpHas(e.Text, q) || HpHas((e.Keys ?? "").TrimStart('#').Replace('_', ' '), q));
                    if (hit) capped.Entries.Add(e);
                }
                // Groups left with no entries are dropped, so an empty result list means nothing
                // matched.
                if (capped.Entries.Count > 0) outList.Add(capped);
            }
            return outList;
        }
        /// <summary>
        /// Case-insensitive ordinal substring test; null or empty text never matches.
        /// </summary>
        private static bool HpHas(string text, string q)
            => !string.IsNullOrEmpty(text) && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Decides key-only matches: true when one space-separated token of the spec equals the
        /// key, ignoring case.
        /// </summary>
        private static bool HpKeyIs(string spec, string key)
        {
            // Prose notes have no caps, so a key query never matches them.
            if (string.IsNullOrEmpty(spec) || spec[0] == '#') return false;
            foreach (string k in spec.Split(' '))           // "Shift + Click" counts for every part of the combo
                if (!HpIsJoin(k) && string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Creates a group, appends it to list and returns it so entries can be added at once. The
        /// order of these calls sets the order of the groups in the window.
        /// </summary>
        private static HpGroup HpNewGroup(List<HpGroup> list, string title, IconId icon, string note = null)
        {
            var g = new HpGroup { Title = title, Icon = icon, Note = note };
            list.Add(g);
            return g;
        }

        /// <summary>
        /// The help window's content (spec/units/09 phase B). Key caps come from the label
        /// (Shift, Space, Mouse1-4, Arrow_left...), prose lines between them. Key names are translated
        /// so the combos read naturally in both languages.
        /// </summary>
        private static List<HpGroup> HpContent()
        {
            // key caps translated, matching "Strg" / "Umschalt".
            string ctrl = Loc.Tr("Strg", "Ctrl");
            // Each Loc.Tr pair gives the German text first and the English text second. These
            // names are built once per call and reused in the combos below, so both languages lay
            // out the same sequence of caps.
            string shift = Loc.Tr("Umschalt", "Shift");
            string wheel = Loc.Tr("Rad", "Wheel");
            string click = Loc.Tr("Klick", "Click");
            string drag = Loc.Tr("Ziehen", "Drag");
            string del = Loc.Tr("Entf", "Del");                  // Delete is too wide
            string pgUp = Loc.Tr("Bild↑", "PgUp");
            string pgDn = Loc.Tr("Bild↓", "PgDn");
            string home = Loc.Tr("Pos1", "Home");
            // The underscore keeps a two-word key name as one cap, because HpKeysLayout splits
            // only on spaces; HpFilter turns it back into a space for searching.
            string rmb = Loc.Tr("Rechte_Maus", "Right_mouse");        // Mouse2
            string mmb = Loc.Tr("Mittlere_Maus", "Middle_mouse"); // Mouse3
            string backspace = Loc.Tr("Rücktaste", "Backspace");  // //96 #2
            string rightClick = Loc.Tr("Rechtsklick", "Right-click");
            string libName = Loc.Tr("„Bausteine“", "“Blocks”");
            // The hazard category name comes from PrefabCategories.Display and is then wrapped in
            // German low-high quotes or English curly quotes, to match libName.
            string hz = PrefabCategories.Display("Gefahren & Wetter"); hz = Loc.Tr("„" + hz + "“", "“" + hz + "”");
            // g collects the groups in display order; every HpNewGroup call below appends to it.
            var g = new List<HpGroup>();

            // ---- Fly camera ---
            var G = HpNewGroup(g, Loc.Tr("Kamera", "Camera"), IconId.Camera);
            // Each Add takes a key spec, then the explanation. "W A S D" becomes four separate
            // caps in one command.
            G.Add("W A S D", Loc.Tr("fliegen · in den Achsenansichten verschieben", "fly · pan in the axis views"));
            // " / " splits this spec into two commands, Q and E, drawn with a "/" cap between
            // them.
            G.Add("Q / E", Loc.Tr("runter / hoch – hoch geht auch mit der Leertaste", "down / up – Space also goes up"));
            G.Add(shift, Loc.Tr("schneller fliegen", "fly faster"));
            G.Add(rmb, Loc.Tr("gedrückt halten: umschauen · in Achsenansichten verschieben", "hold to look around · pan in the axis views"));
            G.Add(mmb, Loc.Tr("um den Blickpunkt kreisen · in Achsenansichten verschieben", "orbit the focus point · pan in the axis views"));
            G.Add(wheel, Loc.Tr("Flugtempo, solange kein Objekt gewählt ist · in Achsenansichten zoomen", "flight speed while no object is selected · zoom in the axis views"));
            G.Add("F", Loc.Tr("Auswahl ganz ins Bild holen; ohne Auswahl wird der Punkt unter dem Zeiger zum Blickpunkt", "frame the selection; with nothing selected, the point under the pointer becomes the focus point"));
            G.Add(home, Loc.Tr("zum eigenen Charakter fliegen", "fly to your character"));
            // The view keys come from UiPrefs.ViewKeyName rather than literals, so the help shows
            // whatever keys are configured. Joining three of them with " / " yields three
            // commands.
            G.Add(UiPrefs.ViewKeyName(0), Loc.Tr("freie 3D-Ansicht", "free 3D view"));
            G.Add(UiPrefs.ViewKeyName(1) + " / " + UiPrefs.ViewKeyName(2) + " / " + UiPrefs.ViewKeyName(3),
                Loc.Tr("von oben / vorne / rechts – ohne Perspektive, gut für Grundrisse. Tasten änderbar in BepInEx/config (LorviNex, [Editor] ViewKey…), falls ein anderer Mod sie belegt", "top / front / right – no perspective, good for floor plans. Keys can be changed in BepInEx/config (LorviNex, [Editor] ViewKey…) if another mod uses them"));
            // A spec starting with '#' is drawn as a plain label, and key-only search skips it.
            G.Add("#" + Loc.Tr("Ansichtswürfel", "View cube"),
                Loc.Tr("unten links in der Ansicht: Seite anklicken; daneben klicken = zurück zu 3D", "bottom left of the view: click a face; click beside it to return to 3D"));
            G.Add("#" + Loc.Tr("Oben = Schwerkraft", "Up = gravity"),
                Loc.Tr("Schalter unter dem Würfel, nur auf Karten mit Planeten: In einem Schwerkraftfeld richtet sich die Kamera nach Planeten-Oben aus (Horizont, Q/E, Würfel)", "switch below the cube, only on maps with planets: inside a gravity field the camera aligns to planet up (horizon, Q/E, cube)"));

            // tools
            var T = HpNewGroup(g, Loc.Tr("Werkzeuge", "Tools"), IconId.Cursor);
            T.Add("1", Loc.Tr("Auswählen", "Select"));
            T.Add("2 / G", Loc.Tr("Verschieben", "Move"));
            T.Add("3 / R", Loc.Tr("Drehen – nur Objekte", "Rotate – objects only"));
            T.Add("4", Loc.Tr("Skalieren – nur Objekte", "Scale – objects only"));
            T.Add("L", Loc.Tr("Ausrichten (mehrere gewählt): Punkt an der Kante anklicken = alle bündig an Kante oder Mitte · gewähltes Objekt anklicken = fixieren, die anderen richten sich danach", "Align (several selected): click a dot on the edge = line them up at an edge or the center · click a selected object = fix it, the others align to it"));
            T.Add("B", Loc.Tr("Modellieren an/aus", "Sculpt on/off"));
            T.Add("0", Loc.Tr("Fläche zeichnen", "Draw an area"));
            T.Add("K", Loc.Tr("Andocken an/aus (gewähltes Gelände)", "Dock on/off (selected terrain)"));
            T.Add("Esc", Loc.Tr("zurück zu Auswählen; bricht Zeichnen ab", "back to Select; cancels drawing"));

            // create: places new pieces
            var A = HpNewGroup(g, Loc.Tr("Anlegen", "Create"), IconId.Plus);
            A.Add("5", Loc.Tr("Boden: Rechteck aufziehen", "Floor: drag a rectangle"));
            A.Add("6", Loc.Tr("Wand: Grundlinie ziehen, dann Höhe", "Wall: drag the base line, then the height"));
            A.Add("7", Loc.Tr("Decke: Rechteck ziehen, dann Höhe", "Ceiling: drag a rectangle, then the height"));
            A.Add("9", Loc.Tr("Raum: Grundriss, dann Höhe → Boden, vier Wände, Decke", "Room: floor plan, then height → floor, four walls, ceiling"));
            A.Add(click, Loc.Tr("ohne Ziehen: Standardstück (60 m, Raum 40 m)", "without dragging: default piece (60 m, room 40 m)"));
            A.Add("8", Loc.Tr("Streufläche als Rechteck (alte Art) – besser 0 = Fläche", "Scatter box as a rectangle (legacy) – better: 0 = area"));
            A.Add("#" + Loc.Tr("Gefahren", "Hazards"), Loc.Tr("aus " + libName + " → " + hz + ": Zonen als Rechteck ziehen, dann Höhe; Tornados per Klick. Größe in Metern im Inspektor",
                "from " + libName + " → " + hz + ": drag zones as a rectangle, then the height; click to place tornadoes. Size in meters in the Inspector"));

            // selection: what is selected is acted on by everything below
            var S = HpNewGroup(g, Loc.Tr("Auswahl", "Selection"), IconId.Target);
            S.Add(click, Loc.Tr("auswählen", "select"));
            // Combos are built with " + " so the plus stays its own token between the caps.
            S.Add(shift + " + " + click, Loc.Tr("zur Auswahl hinzufügen", "add to the selection"));
            S.Add(ctrl + " + A", Loc.Tr("alle der gleichen Art (ohne Auswahl: alle Objekte)", "all of the same kind (nothing selected: all objects)"));
            S.Add(ctrl + " + D", Loc.Tr("duplizieren", "duplicate"));
            // Copy and paste share one entry; " / " splits it into two commands of three caps
            // each.
            S.Add(ctrl + " + C / " + ctrl + " + V", Loc.Tr("kopieren / unter dem Zeiger einfügen", "copy / paste under the pointer"));
            S.Add(del, Loc.Tr("löschen – Marker und Biome werden stattdessen zurückgesetzt, Insel-Objekte ausgeblendet", "delete – markers and biomes are reset instead, island objects are hidden"));
            S.Add("#" + Loc.Tr("Listen links", "Lists on the left"), Loc.Tr("Klick wählt aus und fliegt hin, Umschalt+Klick nimmt dazu", "click selects and flies there, Shift+click adds"));

            // move, rotate, scale: the modifiers are shared by all three tools, so they are listed once
            var M = HpNewGroup(g, Loc.Tr("Verschieben · Drehen · Skalieren", "Move · Rotate · Scale"), IconId.Move);
            M.Add(drag, Loc.Tr("verschiebt; folgt Boden, Wand und Decke", "moves; follows ground, walls and ceilings"));
            M.Add("#" + Loc.Tr("Mittelgriff", "Center handle"), Loc.Tr("daran ziehen verschiebt – auch mit Auswählen und bei dünnen Objekten", "drag it to move – works with Select too, even on thin objects"));
            M.Add("#" + Loc.Tr("Achsenpfeile", "Axis arrows"), Loc.Tr("nur entlang X, Höhe (Y) oder Z – im Werkzeug Verschieben", "move along X, height (Y) or Z only – in the Move tool"));
            M.Add("Alt", Loc.Tr("Höhe ändern", "change the height"));
            M.Add(ctrl, Loc.Tr("Raster: 1 m · Drehen 15° · Skalieren in Vierteln", "snap: 1 m grid · 15° rotation · scale in quarter steps"));
            M.Add(shift, Loc.Tr("fein", "fine control"));
            M.Add("3 / 4", Loc.Tr("Drehen: links/rechts ziehen · Skalieren: hoch/runter ziehen", "Rotate: drag left/right · Scale: drag up/down"));

            // wheel: objects and pieces being placed
            var W = HpNewGroup(g, Loc.Tr("Mausrad", "Mouse wheel"), IconId.Rotate, Loc.Tr("Objekte oder beim Setzen", "objects or while placing"));
            W.Add(wheel, Loc.Tr("um die Hochachse drehen (15°)", "turn around the vertical axis (15°)"));
            W.Add(ctrl + " + " + wheel, Loc.Tr("kippen (X)", "tilt (X)"));
            W.Add("Alt + " + wheel, Loc.Tr("rollen (Z)", "roll (Z)"));
            W.Add(shift + " + " + wheel, Loc.Tr("Größe in 10-%-Schritten", "size in 10% steps"));
            W.Add(ctrl + " + " + shift + " + " + wheel, Loc.Tr("Abstand beim Tragen", "carry distance"));

            // terrain and docking
            var J = HpNewGroup(g, Loc.Tr("Gelände & Andocken", "Terrain & docking"), IconId.Floor);
            J.Add("#" + Loc.Tr("Kantengriffe", "Edge handles"), Loc.Tr("entlang des Stücks ziehen = vergrößern oder verkleinern, das Relief bleibt", "drag along the piece = resize; the relief is kept"));
            J.Add("#" + Loc.Tr("Abgewinkelt herausziehen", "Drag out at an angle"), Loc.Tr("angebautes Stück: Bodenkante → Wand, Wandoberkante → Decke (innen) oder Boden (außen), Wandseite → Eckwand", "attached piece: floor edge → wall, wall top → ceiling (inside) or floor (outside), wall side → corner wall"));
            J.Add(shift + " + " + drag, Loc.Tr("an einer Kante: eigenes Stück entlang des Stücks statt vergrößern", "on an edge: separate piece along the piece instead of resizing"));
            J.Add("K", Loc.Tr("leuchtende Kante anklicken – das gewählte Stück setzt sich daran", "click a glowing edge – the selected piece attaches to it"));
            J.Add("#" + Loc.Tr("Einrasten", "Snapping"), Loc.Tr("beim Verschieben rasten Stücke an Nachbarkanten ein: Boden an Boden, Boden an Wandfuß, Decke an Wandkante, Wand an Wand als Ecke. Bündige Stücke gleichen ihre Randhöhen an",
                "while moving, pieces snap to neighboring edges: floor to floor, floor to wall base, ceiling to wall top, wall to wall as a corner. Flush pieces get matching edge heights"));
            J.Add("#" + Loc.Tr("Drehung", "Rotation"), Loc.Tr("Gelände dreht man im Inspektor", "rotate terrain in the Inspector"));

            // sculpting
            var SC = HpNewGroup(g, Loc.Tr("Modellieren", "Sculpting"), IconId.Sculpt, Loc.Tr("eigenes Gelände und Felsmassen", "own terrain and rock masses"));
            SC.Add(drag, Loc.Tr("malen – auch an Wand und Decke", "paint – walls and ceilings too"));
            SC.Add(shift, Loc.Tr("Wirkung umkehren (z. B. absenken statt anheben)", "invert (e.g. lower instead of raise)"));
            SC.Add("[ / ]", Loc.Tr("Pinsel kleiner / größer – oder Mausrad", "brush smaller / larger – or the mouse wheel"));
            SC.Add("#" + Loc.Tr("Inspektor", "Inspector"), Loc.Tr("Modus: Anheben, Absenken, Glätten, Ebnen", "mode: raise, lower, smooth, flatten"));
            SC.Add("#" + Loc.Tr("Felsmasse", "Rock mass"), Loc.Tr("Anheben/Absenken um „Fels: Höhe/Strich“, weich auslaufend; Ebnen nur auf Gelände", "raise/lower by “Rock: height/stroke”, fading out; flatten on terrain only"));

            // placing by drag + drop: in the list panel there is no room for extra text
            var D = HpNewGroup(g, Loc.Tr("Bausteine & Ziehen", "Blocks & drag and drop"), IconId.Box);
            D.Add(click, Loc.Tr("Baustein in " + libName + " anklicken, dann in die Welt klicken – an Wänden richtet er sich aus", "click a block in " + libName + ", then click into the world – it aligns to walls"));
            D.Add(drag, Loc.Tr("aus " + libName + " in die Welt ziehen: landet genau dort", "drag from " + libName + " into the world: it lands right there"));
            D.Add(shift + " + " + click, Loc.Tr("weiter setzen, ohne den Setzmodus zu verlassen", "keep placing without leaving placement mode"));
            D.Add("#" + Loc.Tr("Auf eine Fläche", "Onto an area"), Loc.Tr("auf den Inspektor einer gewählten Fläche ziehen: kommt in ihre Streuliste", "drop onto a selected area's Inspector: adds it to the area's scatter list"));
            D.Add("#" + Loc.Tr("Szene-Liste", "Scene list"), Loc.Tr("Einträge auf ein Gebiet oder eine Ebene ziehen, um sie umzusortieren", "drag entries onto an area group or layer to re-sort them"));
            D.Add("Esc", Loc.Tr("Ziehen abbrechen", "cancel dragging"));

            // areas
            var P = HpNewGroup(g, Loc.Tr(OlKatFlaechen, "Areas"), IconId.Polygon);
            P.Add("0", Loc.Tr("Umriss Ecke für Ecke klicken", "click the outline corner by corner"));
            P.Add("Enter / " + rightClick, Loc.Tr("Fläche schließen (ab drei Ecken)", "close the area (three corners or more)"));
            P.Add(backspace, Loc.Tr("letzte Ecke entfernen", "remove the last corner"));
            P.Add("#" + Loc.Tr("Kastengriffe", "Box handles"), Loc.Tr("Seitengriffe der gewählten Fläche ziehen: Suchkasten ändern", "drag the side handles of a selected area to change its search box"));
            P.Add("#" + Loc.Tr("Zonengriffe", "Zone handles"), Loc.Tr("Seitengriffe der gewählten Effektzone ziehen: eine Seite wandert, die gegenüber bleibt (Strg = 0,5 m) – 3 dreht die Zone, Umschalt+Rad ändert die ganze Größe",
                "drag the side handles of a selected effect zone: one side moves, the opposite one stays (Ctrl = 0.5 m) – 3 rotates the zone, Shift+wheel resizes it all"));
            P.Add("#" + Loc.Tr("Inspektor", "Inspector"), Loc.Tr("Vorlage, Anzahl, Saat und Regeln", "preset, count, seed and rules"));

            // carry and work plane: buildable mid-air
            var T2 = HpNewGroup(g, Loc.Tr("Tragen & Arbeitsebene", "Carry & work plane"), IconId.Carry);
            T2.Add("T", Loc.Tr("Tragen an/aus: Baustein oder Auswahl schwebt vor der Kamera und fliegt mit", "carry on/off: the block or selection floats in front of the camera and moves with it"));
            T2.Add(click, Loc.Tr("beim Tragen: absetzen", "while carrying: drop it"));
            T2.Add(pgUp + " / " + pgDn, Loc.Tr("Abstand beim Tragen, sonst Arbeitsebene heben/senken · Umschalt = große Schritte", "carry distance, otherwise raise/lower the work plane · Shift = big steps"));
            T2.Add("N", Loc.Tr("Arbeitsebene auf Zeigerhöhe an/aus – darauf lässt sich in der Luft bauen", "work plane at pointer height on/off – lets you build in mid-air"));
            T2.Add(ctrl + " + N", Loc.Tr("Arbeitsebene auf Höhe der Auswahl (ohne Auswahl wie N)", "work plane at the selection's height (nothing selected: like N)"));

            // interface
            var UI = HpNewGroup(g, Loc.Tr("Oberfläche", "Interface"), IconId.Settings);
            UI.Add("#" + Loc.Tr("Sicht", "View"), Loc.Tr("Menü oben: Biom wählen – nur das ist sichtbar, neue Bausteine gehören dazu, P spielt dort",
                "menu at the top: pick a biome – only that one is shown, new blocks belong to it and P plays there"));
            UI.Add("#" + Loc.Tr("Biom-Plan", "Biome plan"), Loc.Tr("Reiter „Karte“: welches Biom je Segment liegt und wie viel Insel bleibt – gilt ab dem nächsten Spielstart",
                "“Map” tab: which biome sits in each segment and how much island stays – applies after the next game start"));
            UI.Add("#" + Loc.Tr("Zahnrad", "Gear"), Loc.Tr("Größe der Oberfläche, Erklärtexte an/aus, Sprache wie im Spiel (Deutsch/Englisch wählt der DE/EN-Knopf daneben)",
                "interface size, hints on/off, language same as the game (the DE/EN button next to it picks German or English)"));
            UI.Add("#DE / EN", Loc.Tr("Knopf oben rechts: sofort zwischen Deutsch und Englisch umschalten",
                "button at the top right: switch between German and English instantly"));
            UI.Add("#" + Loc.Tr("Zahlenfelder", "Number fields"), Loc.Tr("an der Beschriftung ziehen ändert den Wert (Umschalt fein, Strg grob); Enter übernimmt",
                "drag the label to change the value (Shift fine, Ctrl coarse); Enter applies"));
            UI.Add("#" + Loc.Tr("Abschnitte", "Sections"), Loc.Tr("Kopfzeile anklicken klappt auf oder zu; der Zustand bleibt gemerkt",
                "click a header to fold or unfold it; the state is remembered"));

            // miscellaneous: undo/redo, save, play, close, door, help
            var O = HpNewGroup(g, Loc.Tr("Sonst", "Other"), IconId.Info);
            O.Add(ctrl + " + Z / " + ctrl + " + Y", Loc.Tr("rückgängig / wiederholen", "undo / redo"));
            O.Add(ctrl + " + S", Loc.Tr("speichern", "save"));
            O.Add("P", Loc.Tr("hier spielen: setzt dich an den Zeiger oder vor die Kamera", "play here: puts you at the pointer or in front of the camera"));
            O.Add("F8", Loc.Tr("Editor schließen – beim Spielen zurück in den Editor", "close the editor – while playing, go back into it"));
            O.Add("#" + Loc.Tr("Tür", "Door"), Loc.Tr("Knopf oben rechts: ins Hauptmenü – fragt vorher, ob gespeichert werden soll", "button at the top right: back to the main menu – asks first whether to save"));
            O.Add("H", Loc.Tr("diese Hilfe", "this help"));
            O.Add("Esc", Loc.Tr("schließt Menü, Textfeld, Ziehen oder diese Hilfe", "closes a menu, a text field, a drag or this help"));
            // The list is built anew on each call, so its strings reflect whatever Loc.Tr returns
            // at that moment.
            return g;
        }


        /// <summary>The Schüttelkalk building block's standard values: a warning of about a second, one crack at the end - crumbling, not destroying (spec/units/05, 13, 14).</summary>
        internal static ShakySpec HoneycombShaky() => new ShakySpec
        {
            Delay = 1.1f, Shake = 0.04f, Crumble = true,
            Warn = "M_Rock_Volcano_Hot,M_Lava", // two swap stages, not a one-shot - the hot start alone did not read (spec/75)
            Sound = "game:SFXI Bridge Break 5",   // single crack, not the drum rolls with fanfare
            WarnSound = "game:SFXI Equip Torch 3", // quiet ignition instead of the full fanfare
            Volume = 0.45f                         // tends to sit far away, so not at the default 0.7 (spec/80 - //98 Nr.28)
        };

        /// <summary>
        /// Picks the label from the German and English pair through Loc.Tr; the stored value plays
        /// no part in the label.
        /// </summary>
        private static string ChoiceLabel((string val, string de, string en) c) => Loc.Tr(c.de, c.en);

        // Offers the curated entries that still resolve in the material catalog, plus the current value
        // if it is not among them - otherwise a switch silently falls back to the default.
        private static List<(string val, string de, string en)> AvailableMaterials(string current)
        {
            // The last list is reused only if it was built for the same current value and the same
            // catalog version, and is under two seconds old by unscaled time, which keeps running
            // while game time is paused. Any mismatch rebuilds it.
            if (_availList != null && _availFor == current && _availVersion == MaterialCatalog.Version
                && Time.unscaledTime - _availAt < 2f) return _availList;
            // The cache keys are stored before building, and the new list is assigned straight to
            // _availList. The returned list is therefore the cached instance itself, and every
            // caller shares it.
            _availFor = current; _availVersion = MaterialCatalog.Version; _availAt = Time.unscaledTime;
            var list = _availList = new List<(string, string, string)>();
            foreach (var c in PrimMaterialChoices)
            {
                // An entry stays if its value is empty, if it equals the current value, or if the
                // catalog finds a material whose name is exactly that value. A lookup that returns
                // a material with a different name drops the entry.
                if (string.IsNullOrEmpty(c.val) || c.val == current || (MaterialCatalog.Find(c.val) != null && MaterialCatalog.Find(c.val).name == c.val))
                    list.Add(c);
            }
            // A current value missing from the curated list is appended, with the raw value used
            // for both labels. Example: a current "X" that is not among the choices gives a last
            // entry ("X", "X", "X"). A curated current value was already kept by the c.val ==
            // current test, so it is not added twice.
            if (!string.IsNullOrEmpty(current) && !list.Any(c => c.Item1 == current))
                list.Add((current, current, current));
            return list;
        }

        /// <summary>The Schüttelkalk effect block wherever it is chosen: warning colour, crack sound, warning sound, volume (spec/51, //91, spec/87).</summary>
        private void DrawShakyFx(ShakySpec k, Action<Action<ShakySpec>> apply)
        {
            // InCaption takes a title and an explanation in each language; the two sound grids
            // below pass null for the explanation.
            InCaption(Loc.Tr("Warnung beim Wackeln", "Warning while shaking"), Loc.Tr("So sieht es aus, sobald jemand darauf tritt – wie die aufleuchtenden Felder in Fall Guys. „Glut → Lava“ heizt in zwei Stufen auf: erst glühende Risse, kurz vor dem Zerfall flüssige Lava.", "What it looks like as soon as someone steps on it – like the lighting-up tiles in Fall Guys. “Embers → lava” heats up in two steps: glowing cracks first, molten lava just before it breaks."));
            // Four columns; the selected cell is the one whose val equals k.Warn. A click does not
            // call apply directly: it wraps apply in a closure handed to Later, and apply receives
            // a setter that writes the chosen value into the spec.
            Grid(ShakyWarnChoices, 4, ChoiceLabel, c => c.val == k.Warn,
                c => Later(() => apply(s => s.Warn = c.val)), markMissing: true);
            InCaption(Loc.Tr("Klang beim Zerbrechen", "Sound when it breaks"), null);
            Grid(ShakySoundChoices, 3, ChoiceLabel, c => c.val == k.Sound,
                c => Later(() =>
                {
                    apply(s => s.Sound = c.val);
                    // After the sound is stored it is previewed at the spec's volume, or at 0.7
                    // when Volume is unset, which matches the slider's default below. A null
                    // choice plays nothing.
                    if (c.val != null) LorviNex.Build.Items.ItemSounds.Preview(c.val, LorviNex.Generation.RuntimeGenerator.ActiveMapDir, k.Volume ?? 0.7f);  // was man anklickt, hört man (spec/87)
                }), markMissing: true);
            InCaption(Loc.Tr("Klang beim Auslösen", "Sound when triggered"), null);
            Grid(ShakyWarnSoundChoices, 4, ChoiceLabel, c => c.val == k.WarnSound,
                c => Later(() =>
                {
                    apply(s => s.WarnSound = c.val);   // "" ("–" entry) = mute (spec/80)
                    if (c.val != null) LorviNex.Build.Items.ItemSounds.Preview(c.val, LorviNex.Generation.RuntimeGenerator.ActiveMapDir, k.Volume ?? 0.7f);  // was man anklickt, hört man (spec/87)
                }), markMissing: true);
            // The volume slider appears only when at least one of the two sound fields is set.
            if (k.Sound != null || k.WarnSound != null)
            {
                // The slider works in percent: a null Volume shows as 70, and 0.45 shows as 45.
                float vp = Slider(Loc.Tr("Lautstärke", "Volume"), (k.Volume ?? 0.7f) * 100f, 0f, 100f, "%");
                // apply runs only when the slider value changed, so an unset Volume stays null
                // until the slider is dragged. v is computed outside the lambda, so the setter
                // stores that fixed value. Example: dragging to 30 stores 0.3.
                if (!Mathf.Approximately(vp, (k.Volume ?? 0.7f) * 100f)) { float v = vp / 100f; apply(s => s.Volume = v); }
                Hint(Loc.Tr("Höchstens sechs Klänge je Sekunde für alle Blöcke zusammen – ein zerfallender Boden knistert, er dröhnt nicht.",
                    "At most six sounds per second for all blocks together – a crumbling floor crackles, it doesn't roar."));
            }
        }
    }
}
