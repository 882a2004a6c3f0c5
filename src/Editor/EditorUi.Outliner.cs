/*
 * Draws the biome view of the editor's outliner column. Entries are grouped by bucket: everywhere,
 * a single stage, or a transition shared by several stages. Each group gets a header row, a colour
 * stripe and a focus button, and its areas are drawn beneath it through OlGebiete. OlAbtPflegen
 * builds and caches the group list, and OlBiome draws it on every GUI event. Fold state lives in
 * two shared sets: _zu holds closed keys and _auf holds opened keys, with paths such as
 * "bio/seg:3/geb/Area/2/Category"; expand, collapse and reveal edit those sets. Clicks are handed
 * to Later rather than applied mid-draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using UnityEngine;

namespace LorviNex.Editor
{
internal sealed partial class EditorUi
{
    // --- Biom-Sicht ---------------------------------------------------------

    private void OlAbtPflegen(List<Posten> alle, List<Posten> posten)
    {
        // Der Aufbau hängt nur an den Posten (Probe: Referenzen) und am Wechsel
        // der Sprache; beim Layout höchstens einmal je Sekunde neu.
        var genau = _olAbt != null
            && ReferenceEquals(posten, _olAbtSrc)
            && ReferenceEquals(alle, _olAbtAlle);
        // With the same list references, every non-Layout event reuses the cache. On Layout the
        // groups are rebuilt when the language version changed, or at most once per second
        // otherwise. Such a refresh keeps the old grouping but recomputes labels, counts and the
        // cross-area hints.
        if (genau && (Event.current.type != EventType.Layout
            || (_olAbtLoc == Loc.Version && Time.unscaledTime - _olAbtZeit < 1f))) return;

        // Biome jedes Gebietes quer über alle Baustufen
        var imGebiet = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Entries without an area are skipped. For each area this collects its distinct bucket
        // keys in first-seen order, taken from all entries, not only the filtered ones.
        foreach (var p in alle) if (p.Gebiet.Length > 0)
        {
            if (!imGebiet.TryGetValue(p.Gebiet, out var bilder))
                imGebiet[p.Gebiet] = bilder = new List<string>();
            if (!bilder.Contains(p.Bucket)) bilder.Add(p.Bucket);
        }

        // Auf demselben Biom stehende Etappen unter ihrem Biom zusammenziehen;
        // die Übergangsbilder aber nach den Etappen, aus denen sie kommen.
        // Bei unveränderten Posten bleibt die bisherige Gruppierung.
        List<(string B, List<Posten> Be)> gruppen = genau
            ? _olAbt.Select(a => (B: a.Key, Be: a.Items)).ToList()
            : posten
                .GroupBy(p => p.Bucket)
                .OrderBy(g => g.First().BucketOrder)
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => (B: g.Key, Be: g.ToList()))
                .ToList();

        // The list is replaced rather than cleared. When the posten are unchanged, gruppen comes
        // from the previous _olAbt. Otherwise it groups by Bucket, ordered by the first member's
        // BucketOrder and then ordinally by key.
        _olAbt = new List<OlAbt>(gruppen.Count);
        foreach (var (b, denn) in gruppen)
        {
            // b: all / seg:N / ue:A,B
            var (lbl, col, slot) = OlBucketInfo(b);

            // The detail starts as the group's entry count. For example, five entries give "5".
            var detail = denn.Count.ToString();
            if (b.StartsWith("seg:", StringComparison.Ordinal))
            {
                // Einträge in Übergängen, zu denen auch diese Etappe gehört
                var txt = slot.ToString();
                // Counts transition entries across all posten whose slot list contains this stage.
                // Slot strings are compared whole, so for slot 3, "ue:1,3" counts but "ue:1,13"
                // does not. With two hits, the detail becomes a muted "+2 in transition  "
                // followed by the count.
                int nebenan = alle.Count(p => p.Bucket.StartsWith("ue:", StringComparison.Ordinal)
                    && p.Bucket[3..].Split(',').Contains(txt));
                if (nebenan > 0) detail = Mut(Loc.Tr($"+{nebenan} im Übergang  ",
                    $"+{nebenan} in transition  ")) + detail;
            }
            // Maps each area in this group to the short forms of the other buckets the same area
            // also appears in, sorted like the groups. An area found only here still gets an
            // entry, holding an empty string.
            var alsoIn = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var g in denn.Select(p => p.Gebiet).Distinct())
            {
                if (g.Length == 0 || !imGebiet.TryGetValue(g, out var bilder)) continue;
                alsoIn[g] = string.Join(", ",
                    bilder.Where(x => x != b).OrderBy(OlBucketOrder).Select(OlBucketShort));
            }
            // BKey is the group's fold key. Pre, with its trailing slash, becomes the prefix that
            // child rows put in front of their own keys.
            var bkey = "bio/" + b;
            _olAbt.Add(new OlAbt { Key = b, BKey = bkey, Pre = bkey + "/", Items = denn,
                Label = lbl,
                Color = col, Slot = slot, Detail = detail, AuchIn = alsoIn,
                    Icon =
                        b.StartsWith("ue:", StringComparison.Ordinal) ? IconId.Route :
                        b == "all" ? IconId.Airplane : IconId.Layers });
        }
        // Stamps the cache with the list references, language version and time that the check at
        // the top compares against.
        _olAbtSrc = posten; _olAbtAlle = alle; _olAbtLoc = Loc.Version;
        _olAbtZeit = Time.unscaledTime;
    }

    private void OlBiome(List<Posten> alle, List<Posten> posten,
        bool suche, Dictionary<string, int> hoechste, int auswahl)
    {
        // Rebuilds or reuses _olAbt before drawing, so the loop below always has a list.
        OlAbtPflegen(alle, posten);

        foreach (var abt in _olAbt)
        {
            var b = abt.BKey;
            // An active search forces every group open, and the header click below then does not
            // change the fold state.
            var open = suche || !_zu.Contains(b);
            var row = Line(28f);
            // The tooltip text is only built on Repaint while the row is hovered; otherwise it
            // stays null.
            string tip = IsRepaint && Hover(row)
                ? (abt.Key == "all"
                    ? Loc.Tr("Steht in jeder Etappe (Segment „überall“) – Felsmassen gehören immer dazu.",
                        "Stands in every stage (segment “everywhere”) – rock masses always belong here.")
                    : abt.Icon == IconId.Route
                        ? Loc.Tr("Übergang: in beiden Etappen sichtbar (Schalter „Auch in Segment N sichtbar“) – z. B. der Hügel mit dem Lagerfeuer.",
                            "Transition: visible in both stages (switch “Also visible in segment N”) – e.g. the hill with the campfire.")
                        : Loc.Tr("Nur in dieser Etappe sichtbar. Das Ziel links zeigt dieses Biom oben in der Sicht.",
                            "Only visible in this stage. The target on the left shows this biome in the view at the top."))
                : null;
            // gebiet=true gives the header a section background and a bold label. Passing open as
            // close means that a click on an open group adds its key to _zu.
            if (OlHeader(row, 0, open, abt.Icon, abt.Label, abt.Detail, tip, true) && !suche)
                OlFold(_zu, b, open);

            // Farbstreifen der Etappe
            if (IsRepaint)
            {
                var prev = GUI.color; GUI.color = abt.Color;
                // The stripe sits just right of the eye column, inset 4 px top and bottom, tinted
                // with the group colour.
                GUI.DrawTexture(new Rect(row.x + OlEyeW + 1f, row.y + 4f, 3f, row.height - 8f), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            var eye = new Rect(row.x + 1f, row.y + (row.height - HpCapH) * 0.5f, HpCapH, HpCapH);
            Tip(eye, Loc.Tr("Sicht oben auf dieses Biom", "Show this biome in the view"));
            if (GUI.Button(eye, GUIContent.none, _ghost))
                Later(() => SetFocus(abt.Key == "all" ? -1 : abt.Slot));
            if (IsRepaint)
                Icon(new Rect(eye.x + 3f, eye.y + 3f, OlIndent, OlIndent),
                    IconId.Target, Hover(eye) ? Pal.Text : Pal.Muted);

            // A closed group only leaves a 4 px gap and draws none of its areas.
            if (!open) { OlGap(4f); continue; }

            // _olPre and _olTiefe are shared with the child rows: OlEntry adds _olTiefe to its
            // indent. Both are reset afterwards so that rows drawn outside the biome view get no
            // prefix and depth 0.
            _olPre = abt.Pre;
            _olTiefe = 1;
            OlGebiete(abt.Items, suche, hoechste, auswahl, abt.AuchIn);
            _olPre = ""; _olTiefe = 0;
            OlGap(6f);
        }

        if (!suche) Hint(Loc.Tr("Gebiete und Ebenen anlegen: oben auf „Gebiet“ umschalten. Ziehen auf ein Gebiet oder eine Ebene wirkt hier genauso.",
            "To add area groups and layers switch to “Area group” above. Dragging onto a group or layer works here too."));
    }

    /// <summary>
    /// Biom-Schlüssel eines Postens aus seinem Segment und den weiteren, in denen
    /// er sichtbar ist: „all“ ohne Segment, „seg:N“ für eine Etappe, „ue:A,B“ für
    /// einen Übergang; dazu der Sortierwert.
    /// </summary>
    private static (string B, int Plattform) OlBucketOf(int seg, List<int> also)
    {
        // A negative segment means the entry belongs everywhere. Its order value of 100000 places
        // it after the stage and transition groups.
        if (seg < 0) return ("all", 100000);
        // Negative slots, the entry's own slot and duplicates are dropped from the extra list.
        var s = new List<int> { seg };
        if (also != null) foreach (int a in also)
            if (a >= 0 && a != seg && !s.Contains(a)) s.Add(a);

        // Single stage: the order is the position times 10. Example: slot 4 at position 2 gives
        // ("seg:4", 20).
        if (s.Count == 1) return ("seg:" + seg, OlSlotPos(seg) * 10);
        // A transition's slots are sorted by position, and adding 5 puts it right after its
        // earliest stage. Example: seg 4 (position 2) with also [1] (position 0) gives "ue:1,4"
        // with order 5.
        s.Sort((x, y) => OlSlotPos(x).CompareTo(OlSlotPos(y)));
        return ("ue:" + string.Join(",", s), OlSlotPos(s[0]) * 10 + 5);
    }

    private static int OlSlotPos(int slot)
    {
        // Position in SegmentFocus.Ordered. A slot not in that order gets 500 plus its number
        // instead.
        int i = SegmentFocus.Ordered().IndexOf(slot);
        return i >= 0 ? i : 500 + slot;             // unbekanntes Segment: hinter den übrigen
    }

    private static List<int> OlBucketSlots(string key)
    {
        // Parses the numbers after the colon. The key "all" has no colon and is not numeric, so
        // every caller tests for it first.
        var s = key[(key.IndexOf(':') + 1)..].Split(',');
        return s.Select(int.Parse).ToList();
    }

    /// <summary>
    /// Repeats the order values of OlBucketOf, so bare keys sort exactly like the groups.
    /// </summary>
    private static int OlBucketOrder(string key) => key == "all"
        ? 100000
        : OlSlotPos(OlBucketSlots(key)[0]) * 10 + (key.StartsWith("ue:", StringComparison.Ordinal) ? 5 : 0);

    private static (string Label, Color Color, int Slot) OlBucketInfo(string key)
    {
        if (key == "all")
            return (Loc.Tr("Überall (alle Etappen)", "Everywhere (all stages)"), Pal.Muted, -1);
        var s = OlBucketSlots(key);
        // A transition is labelled with all of its stage labels, coloured halfway between its
        // first and last stage colours, and focuses its first slot.
        if (key.StartsWith("ue:", StringComparison.Ordinal))
            return (Loc.Tr("Übergang ", "Transition ") + string.Join(" ↔ ", s.Select(SegmentFocus.Label)),
                Color.Lerp(SegmentPlacer.ColorOf(s[0]), SegmentPlacer.ColorOf(s[^1]), 0.5f), s[0]);
        return (SegmentFocus.Label(s[0]), SegmentPlacer.ColorOf(s[0]), s[0]);
    }

    /// <summary>
    /// The short form is the slot numbers joined by ↔, used in the "also in" hints.
    /// </summary>
    private static string OlBucketShort(string key) => key == "all"
        ? Loc.Tr("überall", "everywhere")
        : string.Join("↔", OlBucketSlots(key).Select(SegmentFocus.NumberOf));

    /// <summary>
    /// Eine Kopfzeile der Gliederung mit Klapppfeil, Symbol, Text und Zahl am
    /// Rand; liefert den Klick.
    /// </summary>
    private bool OlHeader(Rect r, int depth, bool open, IconId icon, string label, string detail, string tip, bool gebiet)
    {
        // The clickable area leaves out the eye column on the left, so the eye or focus button
        // there stays separate.
        var btn = new Rect(r.x + OlEyeW, r.y, r.width - OlEyeW, r.height);
        // Hover is ignored while something is being dragged.
        bool hover = Hover(btn) && !_dragActive;
        // nur sichtbare Zeilen zeichnen
        bool vor = IsRepaint && OlRowVisible(r);
        if (vor)
        {
            // Section headers always get their background; other headers only get a highlight on
            // hover.
            if (gebiet) _section.Draw(r, GUIContent.none, hover, false, false, false);
            else if (hover) _row.Draw(btn, GUIContent.none, true, false, false, false);
        }

        Tip(btn, tip);
        // The button is created on every event, even off-screen, so the click is still registered;
        // only the drawing depends on vor.
        bool click = GUI.Button(btn, GUIContent.none, GUIStyle.none);
        if (vor)
        {
            // Pfeil zuerst, hinter ihm klebt die Sache, Zahl am Rand
            float x = btn.x + 4f + depth * OlIndent;
            Icon(new Rect(x, r.y + (r.height - 12f) * 0.5f, 12f, 12f),
                open ? IconId.ChevronDown : IconId.ChevronRight, hover ? Pal.Text : Pal.Muted);
            x += 16f;

            if (icon != IconId.None)
            {
                Icon(new Rect(x, r.y + (r.height - OlIndent) * 0.5f, OlIndent, OlIndent),
                    icon, gebiet ? Pal.Accent : Pal.Muted);
                x += HpCapH;
            }
            // The detail width is capped at 45 % of the space left after the icons, and the label
            // gets the rest minus 10 px. Example: with 200 px left and a detail measuring 120 px,
            // db is 90.
            float db = string.IsNullOrEmpty(detail) ? 0 : Mathf.Min(SizeOf(_rowDetail, detail).x, (btn.xMax - x) * 0.45f);
            Lbl(new Rect(x, r.y, Mathf.Max(0, btn.xMax - x - db - 10), r.height), label, gebiet ? OlBold : _rowLabel);
            if (db > 0) Lbl(new Rect(btn.xMax - db - 6f, r.y, db, r.height), detail, _rowDetail);
        }
        return click;
    }

    /// <summary>
    /// Das Auge links an einer Eintragszeile: schaltet NUR diesen einen Eintrag
    /// in der Ansicht um.
    /// </summary>
    private bool OlEye(Rect row, bool aus, bool geerbt)
    {
        // A square of HpCapH, centred vertically at the row's left edge; OlEyeRect computes the
        // same rectangle.
        var eye = new Rect(row.x + 1f, row.y + (row.height - HpCapH) * 0.5f, HpCapH, HpCapH);
        Tip(eye, aus ? Loc.Tr("Einblenden", "Show")
            : geerbt ? Loc.Tr("Selbst an – aber Ebene oder Gebiet sind ausgeblendet", "Visible itself – but its layer or area group is hidden")
            : Loc.Tr("Ausblenden – nur in der Ansicht, die Karte bleibt gleich", "Hide – view only, the map doesn’t change"));
        bool click = GUI.Button(eye, GUIContent.none, _ghost);
        if (IsRepaint)
        {
            // A hidden entry shows the accent colour, an entry hidden only through its layer or
            // area shows faint, and otherwise the colour follows hover.
            var c = aus ? Pal.Accent : geerbt ? Pal.Faint : (Hover(eye) ? Pal.Text : Pal.Muted);
            Icon(new Rect(eye.x + 3f, eye.y + 3f, OlIndent, OlIndent),
                aus ? IconId.EyeOff : IconId.Eye, c);
        }
        return click;
    }

    private void OlEntry(Posten p, int auswahl, Rect r)
    {
        var me = new Sel(p.Kind, p.Index);
        // Handles a pending reveal once: on Repaint, when this row is the target, the column
        // scrolls so the row sits 60 px below the top (never above 0), and the flag is cleared.
        if (_olReveal && IsRepaint && me.Equals(_olRevealTarget))
        {
            _leftScroll.y = Mathf.Max(0, r.y - 60);
            _olReveal = false;
        }
        var row = new Rect(r.x + OlEyeW, r.y, r.width - OlEyeW, r.height);

        // Nicht sichtbar: außer beim Layout die Schaltflächen dennoch anlegen
        if (!OlRowVisible(r))
        {
            // Off-screen rows still create the press and eye controls outside Layout, so the same
            // controls exist whether or not the row is drawn. During Layout, OlRowVisible is false
            // and the method returns at once.
            if (Event.current.type != EventType.Layout)
            {
                Pressable(row, default);
                GUI.Button(OlEyeRect(r), GUIContent.none, GUIStyle.none);
            }
            return;
        }

        var sel = EditorSession.IsSelected(p.Kind, p.Index);
        bool aus = Sichtbarkeit.EintragAus(p.Kind, p.Index);
        // Counts as inherited hidden only when the entry itself is visible and its area or layer
        // is hidden. The faded display string is cached on the posten the first time it is needed.
        bool geerbt = !aus && (Sichtbarkeit.GebietAus(p.Gebiet) || Sichtbarkeit.EbeneAus(p.Gebiet, p.Ebene));

        // ausgeblendete Einträge blass anzeigen
        string anzeige = (aus || geerbt)
            ? (p.AnzeigeBlass ??= "<color=#786b60>" + p.Anzeige + "</color>")
            : p.Anzeige;
        // On a selected row with several entries selected, the drag label names the others. For
        // example, 4 selected gives "+ 3 more".
        int fuehrt = sel && auswahl > 1 ? auswahl - 1 : 0;
        string a;
        if (fuehrt > 0) a = Loc.Tr($"{p.Anzeige} + {fuehrt} weitere", $"{p.Anzeige} + {fuehrt} more");
        else a = p.Anzeige;
        string tip = IsRepaint && Hover(row)
            ? $"{p.Anzeige}{(string.IsNullOrEmpty(p.Detail) ? "" : " · " + p.Detail)}"
                + (UiPrefs.Hints ? "\n" + Loc.Tr("Klick wählt aus und fliegt hin, Umschalt+Klick nimmt dazu. Ziehen legt es in ein anderes Gebiet oder auf eine andere Ebene.",
                    "Click to select and fly there, Shift+click to add. Drag to move it to another area group or layer.") : "")
            : null;
        // The indent grows with _olTiefe. At depth 1 in this view that is five OlIndent steps.
        // Kind and index are copied into locals before the deferred select captures them.
        if (DragListRow(row, anzeige, p.Detail, sel, DragPayload.Of(me, a), OlIcon(p.Kategorie), null, tip, (3 + _olTiefe) * OlIndent + OlIndent))
        { var k = p.Kind; var i = p.Index; Later(() => SelectFromList(k, i)); }

        if (OlEye(r, aus, geerbt))
        { var k = p.Kind; var i = p.Index; Later(() => Sichtbarkeit.ToggleEintrag(k, i)); }

        // Ziehen auf einen Eintrag: landet in seinem Gebiet, in seiner Ebene
        OlDrop(r, p.Gebiet, p.Ebene, false);
    }

    private static Rect OlEyeRect(Rect row) =>
        new Rect(row.x + 1f, row.y + (row.height - HpCapH) * 0.5f, HpCapH, HpCapH);

    /// <summary>
    /// Nur Zeilen berühren, die im sichtbaren Bereich der Spalte liegen (mit etwas
    /// Rand); beim Layout keine.
    /// </summary>
    private bool OlRowVisible(Rect r)
    {
        if (Event.current.type == EventType.Layout) return false;
        // Until the column's height is known, every row counts as visible.
        if (_olView.height < 1f) return true;
        // Keeps a 40 px margin above and below the visible area. Example: with scroll 100 and view
        // height 300, rows reaching from 60 to 440 count.
        return r.yMax >= _leftScroll.y - 40f && r.y <= _leftScroll.y + _olView.height + 40f;
    }

    private bool OlPlusRow(Rect r, int depth, string labelMut, string labelAcc, string tip)
    {
        var row = new Rect(r.x + OlEyeW, r.y, r.width - OlEyeW, r.height);
        // While an entry is being dragged, the row becomes a highlighted drop target with no
        // tooltip and no click.
        bool drag = Dragging(DragKind.Entry);
        bool hover = !drag && !_dragActive && Hover(row);
        if (!drag) Tip(row, tip);
        bool click = !drag && GUI.Button(row, GUIContent.none, GUIStyle.none);

        // The click is decided before this check, so off-screen or non-Repaint events still return
        // it without drawing.
        if (!IsRepaint || !OlRowVisible(r)) return click;

        if (drag) { var prev = GUI.color; GUI.color = Pal.AccentSoft; GUI.DrawTexture(row, Texture2D.whiteTexture); GUI.color = prev; }
        else if (hover) _row.Draw(row, GUIContent.none, true, false, false, false);

        float x = row.x + 4f + depth * OlIndent;
        Icon(new Rect(x, r.y + (r.height - 12f) * 0.5f, 12f, 12f),
            IconId.Plus, drag || hover ? Pal.Accent : Pal.Muted);
        x += 16f;

        // The "drop here" text only appears during a drag, and its width follows the same 45 % cap
        // as the headers.
        string hin = drag ? Txt("ol.hierAblegen", 0, _ => Acc(Loc.Tr("hier ablegen", "drop here"))) : "";
        float db = hin.Length == 0 ? 0 : Mathf.Min(SizeOf(_rowDetail, hin).x, (row.xMax - x) * 0.45f);
        Lbl(new Rect(x, r.y, Mathf.Max(0, row.xMax - x - db - 10), r.height),
            drag || hover ? labelAcc : labelMut, _rowLabel);
        if (db > 0) Lbl(new Rect(row.xMax - db - 6f, r.y, db, r.height), hin, _rowDetail);
        return click;
    }

    // --- Leere Ebene ---------------------------------------------------

    /// <summary>Eine Ebene, auf die noch nichts liegt. Gilt nur dieser Sitzung, nicht gespeichert.</summary>
    private void OlLeerAnlegen(string gebiet, int ebene, string meldung)
    {
        // A null area becomes "", so the keys and the comparison in OlLeerRow match.
        gebiet ??= "";
        // The version only rises for a new pair, which triggers a rebuild of the tree.
        if (!_olLeer.Contains((gebiet, ebene))) { _olLeer.Add((gebiet, ebene)); _olLeerVersion++; }   // Probe: sie treibt den Aufbau
        _olLeerDir = EditorSession.MapDir ?? "";
        // Opens the area and its layer in the area view's fold keys.
        _zu.Remove("geb/" + gebiet);
        _zu.Remove("geb/" + gebiet + "/" + ebene);
        // The new layer becomes the active target.
        EditorSession.ActiveGroup = gebiet;
        EditorSession.ActiveEbene = ebene;
        EditorSession.Say(meldung, 4f, true);
    }

    private void OlLeerRow(string gebiet, int ebene)
    {
        var r = Line(OlRowH); var row = new Rect(r.x + OlEyeW, r.y, r.width - OlEyeW, r.height);
        // The remove button sits 24 px from the row's right edge; the label stops 8 px before it.
        var x = new Rect(row.xMax - 24f, r.y + (r.height - HpCapH) * 0.5f, HpCapH, HpCapH);
        if (IsRepaint && OlRowVisible(r))
            Lbl(new Rect(row.x + 4f + 28f, r.y, Mathf.Max(0, x.x - row.x - 28f - 8f), r.height),
                Txt("ol.leer", 0, _ => Mut(Loc.Tr("leer – Einträge hierher ziehen", "empty – drag entries here"))), _rowLabel);
        if (ButtonAt(x, "", _ghost, IconId.Close, Loc.Tr("Leere Ebene entfernen", "Remove the empty layer"), TextAnchor.MiddleCenter))
        {
            var g = gebiet; var e = ebene;
            Later(() =>
            {
                // The version only rises if the pair was really present. The active target is
                // cleared only when it pointed at this exact layer.
                if (_olLeer.Remove((g, e))) _olLeerVersion++;
                if (string.Equals(EditorSession.ActiveGroup ?? "", g, StringComparison.Ordinal) && EditorSession.ActiveEbene == e)
                { EditorSession.ActiveGroup = ""; EditorSession.ActiveEbene = 0; }
            });
        }
        // Dropping onto the placeholder moves the dragged entry into this area and layer.
        OlDrop(r, gebiet, ebene, false);
    }

    private GUIStyle OlBold
    {
        get
        {
            // The bold copy is rebuilt whenever _rowLabel is replaced by another instance, so it
            // follows the current row style.
            if (_olBold == null || !ReferenceEquals(_olBoldSrc, _rowLabel))
            {
                _olBoldSrc = _rowLabel;
                _olBold = new GUIStyle(_rowLabel) { fontStyle = FontStyle.Bold };
            }
            return _olBold;
        }
    }

    // Symbol einer Kategorie in der Gliederung
    private static IconId OlIcon(string kategorie) => kategorie switch
    {
        OlKatGelaende => IconId.Floor,
        OlKatFels => IconId.Island,
        OlKatFlaechen => IconId.Polygon,
        OlKatStreu => IconId.Grid,
        "Gefahren & Wetter" => IconId.Wind,
        OlKatWerfer => IconId.Refresh,
        OlKatKisten => IconId.Box,
        OlKatSpawner => IconId.Sparkle,
        OlKatSpielmodus => IconId.Target,
        "Pflanzen & Büsche" or "Bäume & Stämme" or "Ranken & Moos" or "Pilze" => IconId.Tree,
        "Lagerfeuer & Spielfluss" => IconId.Fire,
        "Licht & Wasser" => IconId.Sun,
        "Wege & Brücken" => IconId.Route,
        "Gegner & Tiere" => IconId.Person,
        "Fallen & Gefahren" or "Giftpflanzen & Dornen" => IconId.Warn,
        _ => IconId.Box,
    };

    /// <summary>
    /// Only exactly 1 takes the singular; 0 uses the plural form, as in "0 …".
    /// </summary>
    private static string OlAnzahl(int n, string deOne, string deMany, string enOne, string enMany)
        => n == 1
            ? Loc.Tr("1 " + deOne, "1 " + enOne)
            : Loc.Tr($"{n} {deMany}", $"{n} {enMany}");

    /// <summary>
    /// Trifft die Suche einen Eintrag? Vergleicht ohne Groß-/Kleinschreibung
    /// Anzeige, Name, Detail, Gebiet und Kategorie.
    /// </summary>
    private static bool OlMatches(Posten p, string q)
    {
        // Null or empty fields never match. An empty query would match any non-empty field, since
        // IndexOf of "" returns 0.
        bool Has(string s) => !string.IsNullOrEmpty(s)
            && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        return Has(p.Anzeige) || Has(p.Name) || Has(p.Detail)
            || Has(p.Gebiet) || Has(p.Kategorie) || Has(PrefabCategories.Display(p.Kategorie));
    }

    /// <summary>
    /// Deferred: close adds the key to _zu, and anything else removes it.
    /// </summary>
    private void OlFold(HashSet<string> zu, string key, bool close)
        => Later(() => { if (close) zu.Add(key); else zu.Remove(key); });

    /// <summary>Klappt die ganze Gliederung auf, auch in der Biom-Sicht.</summary>
    private void OlExpandAll(List<Posten> alle)
    {
        // Clears all closed keys and marks every category open, both in the area paths and in the
        // biome-prefixed paths.
        _zu.Clear();
        foreach (var p in alle)
        {
            _auf.Add($"geb/{p.Gebiet}/{p.Ebene}/{p.Kategorie}");
            _auf.Add($"bio/{p.Bucket}/geb/{p.Gebiet}/{p.Ebene}/{p.Kategorie}");
        }
    }

    private void OlCollapseAll(List<Posten> alle)
    {
        // Clears all opened keys and closes every area header in both paths. The biome group
        // headers themselves stay as they are.
        _auf.Clear();
        foreach (var p in alle)
        {
            _zu.Add("geb/" + p.Gebiet);
            _zu.Add($"bio/{p.Bucket}/geb/{p.Gebiet}");
        }
    }

    // --- Den gewählten Eintrag aufdecken -------------------------------------

    /// <summary>
    /// Klappt die Gliederung bis zum Ziel (oder zur Auswahl) auf und merkt den
    /// ersten Treffer zum Hinrollen vor.
    /// </summary>
    private void OlReveal(List<Posten> alle, Sel? target = null)
    {
        bool zuerst = true;
        // Works on an explicit target, or on a copy of the current selection.
        var ziele = target is { } t ? new List<Sel> { t } : new List<Sel>(EditorSession.Selection);
        foreach (var s in ziele)
        {
            // Only the five kinds listed in OlMovable are revealed; other selections are skipped.
            if (!OlMovable(s)) continue;
            foreach (var p in alle)
            {
                if (p.Kind != s.Kind || p.Index != s.Index) continue;
                // The same path is opened twice: once bare for the area view and once under the
                // entry's biome group.
                foreach (var basis in new[] { "", "bio/" + p.Bucket + "/" })
                {
                    string geb = basis + "geb/" + p.Gebiet, eb = geb + "/" + p.Ebene;
                    _zu.Remove(geb);
                    _zu.Remove(eb);
                    _auf.Add(eb + "/" + p.Kategorie);
                }
                _zu.Remove("bio/" + p.Bucket);
                // Each target opens only its first matching posten. Only the first revealed target
                // is remembered for scrolling.
                if (!zuerst) break;
                zuerst = false;
                _olRevealTarget = s; _olReveal = true;
                // Ein Zielwechsel räumt die Suche ab, hinter der die Vorgabe
                // sonst versteckt bliebe.
                var haltig = (_olSearch ?? "").Trim();
                // A search that would hide the target is cleared. A trimmed query that still
                // matches is kept.
                if (haltig.Length > 0 && !OlMatches(p, haltig)) _olSearch = "";
                break;
            }
        }
    }

    /// <summary>Rollt die Spalte, wenn ein gezogener Eintrag an ihren oberen oder unteren Rand kommt.</summary>
    private void OlAutoScroll()
    {
        if (!IsRepaint || !Dragging(DragKind.Entry)) return;
        var v = _olView;
        var mp = Event.current.mousePosition;
        // Does nothing when the column is under 60 px high or the mouse is horizontally outside
        // it.
        if (v.height < 60f || mp.x < v.x || mp.x > v.xMax) return;

        float fuehrt = 0;
        // The zones reach 30 px inside and 40 px outside each edge, and a negative value scrolls
        // up. Example: 10 px below the top edge gives 10 - 30 = -20.
        if (mp.y < v.y + 30f && mp.y > v.y - 40f) fuehrt = mp.y - (v.y + 30f);
        else if (mp.y > v.yMax - 30f && mp.y < v.yMax + 40f) fuehrt = mp.y - (v.yMax - 30f);
        if (Mathf.Approximately(fuehrt, 0f)) return;

        // The speed is clamped to ±60 and times 12, so at most 720 px per second scaled by frame
        // time. Scrolling stops at 0 at the top.
        _leftScroll.y = Mathf.Max(0, _leftScroll.y + Mathf.Clamp(fuehrt, -60f, 60f) * 12f * Time.unscaledDeltaTime);
    }

    /// <summary>
    /// The entry kinds that OlReveal opens the tree for.
    /// </summary>
    private static bool OlMovable(Sel s) =>
        s.Kind == ForgeTag.Kind.Terrain || s.Kind == ForgeTag.Kind.Prop || s.Kind == ForgeTag.Kind.Scatter
        || s.Kind == ForgeTag.Kind.Hazard || s.Kind == ForgeTag.Kind.Rock;
}
}
