/*
 * Draws the editor's dialog and platform fields: a teleport target row, a picker that steps
 * through dialog node IDs, and a panel for the first and last platform. It also builds the starter
 * dialogs behind the template names and tips. Every edit is wrapped in a Later call and is
 * followed by Change, or by EditorSession.Commit for the summit point, rather than written to the
 * data inside the drawing code. The platform panel hands its view and summit buttons to
 * ApplyPlatformView and SetPlatformSummit, and reads the shared _platformView and
 * EditorSession.ActiveGroup to mark which chips are selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Build;

namespace LorviNex.Editor {

internal sealed partial class EditorUi {
    // ---------- Dialoge ----------

    void DlgTeleport(string arg, Action<string> set) {
        // Splits the stored "x,y,z" text on commas, and a piece that does not parse becomes 0, so
        // "1,x,3" gives [1,0,3].
        float[] c = arg.Split(',').Select(x => float.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f).ToArray();
        // Any count other than three resets the target to the origin; for example "1,2" gives
        // [0,0,0].
        if (c.Length != 3) c = new float[3];
        Vector3Row(Loc.Tr("      Ziel", "      Target"), c, "dlgtp", v => {
            set(string.Join(",", v.Select(x => x.ToString("0.#", CultureInfo.InvariantCulture)).ToArray()));
            Change();
        });
        if (Button(Loc.Tr("Ziel = Mitte der Kamera", "Target = camera centre"), Btn.Normal, IconId.Target, null, 22f)) {
            // Finds the camera point when the deferred action runs, not while the button is drawn.
            Later(() => { set(DlgHere()); Change(); });
        }
    }

    static string DlgHere() {
        // Kamera-Strahl auf den Boden.
        UnityEngine.Camera cam = UnityEngine.Camera.main;
        Vector3 p = Vector3.zero;
        // Casts up to 500 units along the camera's view against the terrain mask and lifts a hit
        // by 0.5 up. With no hit it uses the camera's own position, and with no main camera it
        // uses the origin.
        if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 500f, HelperFunctions.terrainMapMask)) p = hit.point + Vector3.up * 0.5f;
        else if (cam != null) p = cam.transform.position;
        // Uses the same comma form with one decimal that DlgTeleport parses, so the result can be
        // handed straight to its setter.
        return string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#},{2:0.#}", p.x, p.y, p.z);
    }

    // Auswahlfeld ‹ Name ›: blättert durch die IDs, leer = Gespräch endet.
    void DlgPick(string label, string current, List<string> ids, Action<string> set) {
        List<string> choices = new List<string> { "" }; // erste Stufe: Gesprächs-Ende
        choices.AddRange(ids);
        // The lookup ignores case and treats a null current as "". An ID not in the list gives -1,
        // which is clamped to 0, the conversation-end entry. For example, ids ["a","b"] with
        // current "B" give choices ["","a","b"] and idx 2.
        int idx = Math.Max(0, choices.FindIndex(c => string.Equals(c, current ?? "", StringComparison.OrdinalIgnoreCase)));
        Rect row = Line(26f);
        Lbl(new Rect(row.x, row.y, LabelW - 6f, row.height), label, _status);
        float bw = 26f;
        float fx = row.x + LabelW;
        // Steps back with wraparound: with three choices and idx 0, (0-1+3)%3 selects index 2.
        if (ButtonAt(new Rect(fx, row.y + 1f, bw, row.height - 2f), "‹", _ghost)) Later(() => { set(choices[(idx - 1 + choices.Count) % choices.Count]); Change(); });
        // Steps forward with wraparound: with three choices and idx 2, the result is index 0, the
        // empty entry that ends the conversation.
        if (ButtonAt(new Rect(row.xMax - bw, row.y + 1f, bw, row.height - 2f), "›", _ghost)) Later(() => { set(choices[(idx + 1) % choices.Count]); Change(); });
        // The caption sits between the two arrow buttons, so its width subtracts both buttons and
        // the gaps beside them.
        Lbl(new Rect(fx + bw + 4f, row.y, row.xMax - fx - 2f * bw - 8f, row.height), idx == 0 ? Loc.Tr("Gespräch endet", "conversation ends") : "→ " + choices[idx], idx == 0 ? _rowDetail : _rowLabel);
    }

    // Vorlagen: Name und Hinweis.
    internal static string DlgTemplateName(string k) => k switch {
        "trade" => Loc.Tr("Tausch", "Trade"), "gift" => Loc.Tr("Geschenk (einmal)", "Gift (once)"), "waves" => Loc.Tr("Auftrag: Wellen", "Quest: waves"), _ => Loc.Tr("Einfaches Gespräch", "Simple chat"),
    };

    /// <summary>
    /// Uses the same keys as DlgTemplateName, and any unknown key falls back to the simple-chat
    /// text.
    /// </summary>
    internal static string DlgTemplateTip(string k) => k switch {
        "trade" => Loc.Tr("Spieler bringt einen Gegenstand und bekommt einen anderen – danach sagt die Figur etwas anderes.", "The player brings an item and gets another – afterwards the character says something else."),
        "gift" => Loc.Tr("Die Figur schenkt einmalig etwas, beim zweiten Mal nicht mehr.", "The character gives something once, not a second time."),
        "waves" => Loc.Tr("Die Figur bittet um Hilfe; „Ich helfe“ startet die Wellen der Karte.", "The character asks for help; “I'll help” starts the map's waves."),
        _ => Loc.Tr("Begrüßung, eine Frage, Tschüss.", "Greeting, one question, bye."),
    };

    // Item-Namen in Großbuchstaben („ROPE SPOOL“) werden lesbar („Rope Spool“).
    static string DlgNice(string label) {
        // Only labels that equal their own uppercase form are changed, so "Rope spool" is returned
        // as it is. Empty or null labels are returned unchanged.
        if (string.IsNullOrEmpty(label) || label != label.ToUpperInvariant()) return label;
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(label.ToLowerInvariant());
    }

    // Vorlage einsetzen: Tausch / Geschenk / Wellen / einfaches Gespräch.
    // Bring- und Geschenk-Gegenstand frei wählbar, sonst Granola Bar bzw. RopeSpool.
    internal static DialogSpec DlgTemplate(string kind, string who, string bring = null, string get = null) {
        string b = string.IsNullOrEmpty(bring) ? "Granola Bar" : bring;
        // When no item is given, a gift hands out "Granola Bar" and every other kind hands out
        // "RopeSpool", so the default trade swaps a Granola Bar for a RopeSpool.
        string g = string.IsNullOrEmpty(get) ? kind == "gift" ? "Granola Bar" : "RopeSpool" : get;
        // The prettified names only appear in the spoken text. If Resolve returns null, the raw
        // name is labelled instead, and the item conditions and actions below always use the raw b
        // and g.
        string bl = DlgNice(ItemCatalog.Label(ItemCatalog.Resolve(b) ?? b)), gl = DlgNice(ItemCatalog.Label(ItemCatalog.Resolve(g) ?? g));
        // Every case adds its first node with Id "start", so this Start value always points to a
        // node.
        DialogSpec d = new DialogSpec { Start = "start" };
        switch (kind) {
            case "trade": {
                string done = Loc.Tr("Tausch erledigt", "trade done");
                // The flag name and the node IDs come from the same Loc.Tr calls as the Next and
                // Else values that refer to them, so they only match while both use identical text
                // pairs.
                d.Nodes.Add(new DialogNodeSpec { Id = "start", If = "!flag:" + done, Else = Loc.Tr("danach", "after"),
                    Text = Loc.Tr("Hallo! Bring mir " + bl + ", dann bekommst du " + gl + ".", "Hello! Bring me " + bl + " and you'll get " + gl + ".") });
                // This choice is offered only while the player holds b. It then runs take, give
                // and flag in that order and moves to the thanks node.
                d.Nodes[0].Options.Add(new DialogOptionSpec { Text = Loc.Tr("Hier, " + bl + ".", "Here, " + bl + "."), If = "item:" + b, Next = Loc.Tr("danke", "thanks"), Actions = new List<string> { "take:" + b, "give:" + g, "flag:" + done } });
                // An empty Next is the value DlgPick shows as the conversation ending.
                d.Nodes[0].Options.Add(new DialogOptionSpec { Text = Loc.Tr("Ich schau mal, ob ich einen finde.", "I'll see if I can find one."), Next = "" });
                d.Nodes.Add(new DialogNodeSpec { Id = Loc.Tr("danke", "thanks"), Text = Loc.Tr("Danke! Hier, " + gl + " für dich.", "Thanks! Here, " + gl + " for you."), Options = { new DialogOptionSpec { Text = Loc.Tr("Danke dir!", "Thank you!") } } });
                d.Nodes.Add(new DialogNodeSpec { Id = Loc.Tr("danach", "after"), Text = Loc.Tr("Schön, dich wiederzusehen!", "Good to see you again!"), Options = { new DialogOptionSpec { Text = Loc.Tr("Ebenso!", "Likewise!") } } });
                break;
            }
            case "gift": {
                string got = Loc.Tr("Geschenk bekommen", "gift received");
                // Once the flag is set, the start node's condition fails and Else sends the player
                // to the "already" node, so the gift is given only once.
                d.Nodes.Add(new DialogNodeSpec { Id = "start", If = "!flag:" + got, Else = Loc.Tr("schon", "already"),
                    Text = Loc.Tr("Du siehst hungrig aus. Hier, nimm das.", "You look hungry. Here, take this."),
                    Options = { new DialogOptionSpec { Text = Loc.Tr("Danke!", "Thanks!"), Actions = new List<string> { "give:" + g, "flag:" + got } } } });
                d.Nodes.Add(new DialogNodeSpec { Id = Loc.Tr("schon", "already"), Text = Loc.Tr("Mehr habe ich leider nicht.", "That's all I have, sorry."), Options = { new DialogOptionSpec { Text = Loc.Tr("Schon gut.", "No worries.") } } });
                break;
            }
            case "waves":
                // The only action here is "waves". Neither option sets a Next, and this template
                // uses no flag, so the question can come up again.
                d.Nodes.Add(new DialogNodeSpec { Id = "start", Text = Loc.Tr("Die Zombies kommen! Hilfst du mir, das Lager zu verteidigen?", "The zombies are coming! Will you help me defend the camp?"),
                    Options = { new DialogOptionSpec { Text = Loc.Tr("Ich helfe dir!", "I'll help!"), Actions = new List<string> { "waves" } }, new DialogOptionSpec { Text = Loc.Tr("Noch nicht.", "Not yet.") } } });
                break;
            default:
                // who is placed into the greeting unchanged, so a null or empty name leaves the
                // sentence without one.
                d.Nodes.Add(new DialogNodeSpec { Id = "start", Text = Loc.Tr("Hallo! Ich bin " + who + ".", "Hello! I'm " + who + "."),
                    Options = { new DialogOptionSpec { Text = Loc.Tr("Was machst du hier?", "What are you doing here?"), Next = Loc.Tr("frage", "question") }, new DialogOptionSpec { Text = Loc.Tr("Tschüss.", "Bye.") } } });
                // The only option leads back to "start", so the question can be asked again.
                d.Nodes.Add(new DialogNodeSpec { Id = Loc.Tr("frage", "question"), Text = Loc.Tr("Ich passe hier auf. Oben am Berg ist es gefährlich.", "I keep watch here. It's dangerous up the mountain."), Options = { new DialogOptionSpec { Text = Loc.Tr("Danke für die Warnung.", "Thanks for the warning."), Next = "start" } } });
                break;
        }
        return d;
    }

    // Beschriftung der Plattform-Ansicht: null = alle Teile.
    static string SiteLabel(Expedition.CampPlatform.Site? s) => s switch {
        null => Loc.Tr("Alles", "All"), Expedition.CampPlatform.Site.Start => Loc.Tr("Absturzstelle", "Crash site"), Expedition.CampPlatform.Site.Camp => Loc.Tr("Lager", "Camp"), _ => Loc.Tr("Gipfel", "Summit"),
    };

    // Erste und letzte Plattform: Bauteile in den Gebieten „Absturzstelle“ und
    // „Gipfel“ stehen im Spiel nur auf der jeweiligen Plattform, alles andere
    // auf jeder Plattform.
    void DrawPlatformRolesSection(LorviNex.Format.PeakMap map) {
        // Maps that are not platform maps get no section at all.
        if (!Expedition.CampPlatform.IsPlatformMap(map)) return;
        // Null props are passed to RoleOf with a null group instead of being skipped.
        int cs = map.Props.Count(p => Expedition.CampPlatform.RoleOf(p?.Group) == Expedition.CampPlatform.Site.Start);
        int su = map.Props.Count(p => Expedition.CampPlatform.RoleOf(p?.Group) == Expedition.CampPlatform.Site.Summit);
        // Everything that is neither crash site nor summit is counted as everywhere; for example,
        // 10 props with 2 crash-site and 1 summit give 7.
        int everywhere = map.Props.Count - cs - su;
        // When BeginSection returns false, the method returns before drawing the contents and does
        // not reach EndSection.
        if (!BeginSection("mp.platformRoles", Loc.Tr("Erste und letzte Plattform", "First and last platform"), Loc.Tr(everywhere + " überall · " + cs + " Absturzstelle · " + su + " Gipfel", everywhere + " everywhere · " + cs + " crash site · " + su + " summit"), true, IconId.Route)) return;
        Hint(Loc.Tr("Teile im Gebiet „Absturzstelle“ stehen nur auf der allerersten Plattform (Flugzeugwrack unter Bausteine › Insel-Bausteine, Rucksack, Koffer …), Teile im Gebiet „Gipfel“ nur auf der letzten – dort lässt sich der Gipfel anbauen. Alles andere steht auf jeder Plattform, Lagerfeuer und Truhe nur an den Lagern. Mit eigenen Absturzstellen-Teilen entfallen Wrack und Koffer der Expedition, mit eigenen Gipfel-Teilen der Steinmann.", "Parts in the area group “Absturzstelle” only stand on the very first platform (plane wreck under Blocks › Island blocks, backpack, suitcases …), parts in “Gipfel” only on the last one – build the summit onto it there. Everything else stands on every platform, campfire and chest only at the camps. With own crash-site parts the expedition's wreck and suitcases are left out, with own summit parts the cairn."));
        // Nur Ansicht: blendet die Gebiete der anderen Plattformen aus, ändert nichts an der Karte.
        MpChips(PlatformViews, SiteLabel, v => Nullable.Equals(v, _platformView), v => v == null ? Loc.Tr("Alle Teile zeigen", "Show all parts") : Loc.Tr("Zeigt die Plattform so, wie sie dort steht: blendet die Gebiete der anderen Plattformen aus (nur Ansicht).", "Shows the platform as it stands there: hides the other platforms' area groups (view only).")
            , v => { Later(() => ApplyPlatformView(map, v)); }, Loc.Tr("Ansicht", "View"));
        // Gebietszuweisung für neu gesetzte Teile.
        string[] grps = { "", "Absturzstelle", "Gipfel" };
        // A null ActiveGroup is compared as "", so the "Everywhere" chip is selected when no group
        // is set.
        MpChips(grps, g => g.Length == 0 ? Loc.Tr("Überall", "Everywhere") : g == "Absturzstelle" ? Loc.Tr("Absturzstelle", "Crash site") : Loc.Tr("Gipfel", "Summit"),
            g => string.Equals(EditorSession.ActiveGroup ?? "", g, StringComparison.Ordinal), _ => Loc.Tr("Neu gesetzte Teile kommen in dieses Gebiet. Vorhandene Teile: in der Szene-Liste auf das Gebiet ziehen.", "Newly placed parts go into this area group. Existing parts: drag them onto the group in the scene list."),
            g => { Later(() => EditorSession.ActiveGroup = g); }, Loc.Tr("Neue Teile", "New parts"));
        // Ende der Expedition: ohne Gipfelpunkt liegt es in der Mitte der letzten Plattform.
        float[] ep = map.Base?.EndPoint;
        // An end point with fewer than three values is shown as not set, but it is still non-null,
        // so the reset button below appears.
        KeyValue(Loc.Tr("Gipfelpunkt (Ende)", "Summit point (end)"), ep != null && ep.Length >= 3 ? UiNum(ep[0], "0.#") + " | " + UiNum(ep[1], "0.#") + " | " + UiNum(ep[2], "0.#") : Loc.Tr("nicht gesetzt – Mitte der letzten Plattform", "not set – centre of the last platform"));
        // The button is highlighted only when summit parts exist and no end point has been set
        // yet.
        if (Button(Loc.Tr("Gipfelpunkt auf die höchste Stelle der Gipfel-Teile", "Summit point onto the highest summit part"), (su > 0 && ep == null ? Btn.Accent : Btn.Normal), IconId.Target, Loc.Tr("Dort endet die Expedition (Leuchtfackel, Helikopter). Feinschliff: in der Szene-Liste den Marker „Gipfel“ wählen und verschieben (2).", "The expedition ends there (flare, helicopter). Fine-tune: pick the “summit” marker in the scene list and move it (2)."))) { Later(() => SetPlatformSummit(map)); }
        // Uses the same steps as SetPlatformSummit, clearing the point, committing and then
        // syncing the marker, so the marker follows the saved value.
        if (ep != null && Button(Loc.Tr("Gipfelpunkt zurücksetzen", "Reset summit point"), Btn.Normal, IconId.Undo, Loc.Tr("Das Ende liegt dann wieder in der Mitte der letzten Plattform.", "The end is back in the centre of the last platform."))) { Later(() => { map.Base.EndPoint = null; EditorSession.Commit(); SummitMarker.Sync(map); }); }
        EndSection();
    }
}
}
