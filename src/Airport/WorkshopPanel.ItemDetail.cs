/*
 * Draws the workshop's item views in an immediate-mode GUI: a tile and a fixed-size detail card
 * for built-in game items, and a full detail page for a workshop item with an information column
 * on the left and an action column on the right. Each draw method places rectangles from a running
 * y offset and either returns the height it used or the new bottom edge, so the caller can stack
 * sections. Button and tile clicks do not change panel state inline; the change is wrapped in a
 * closure handed to Later. VanillaTile and GameItemPanel share the `_gameSel` selection, while
 * DrawItemDetail reads `_item`, `_fromEditor` and `_mapsExpanded` and stops early for read-only
 * items.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        private void VanillaTile(Rect r, WorkshopItems.Vanilla v)
        {
            // Hover only changes the fill when the tile is not selected; a selected tile always
            // gets the tinted fill and the category stroke.
            bool hot = Hot(r);
            bool sel = _gameSel == v;
            // The selected fill blends 25% of the way from the card colour toward the category
            // colour, and every fill on the tile uses a corner radius of 10.
            Fill(r, sel ? Color.Lerp(Ws.Card, ItemCatColor(v.Category), 0.25f) : hot ? Ws.CardHover : Ws.Card, 10f);
            if (sel) Stroke(r, ItemCatColor(v.Category), 1.5f, 10f);
            // The icon square is inset 10 px from the left. The text column starts 12 px after it,
            // so the text width r.width - 92 is 10 + 60 + 12 plus a 10 px right margin.
            Rect sq = new Rect(r.x + 10f, r.y + 11f, 60f, 60f);
            Fill(sq, new Color(0f, 0f, 0f, 0.22f), 10f);
            // When the item has no icon, a 32 px category glyph is centred in the square instead,
            // with 14 px on each side.
            if (v.Icon != null) Image(new Rect(sq.x + 4f, sq.y + 4f, 52f, 52f), v.Icon);
            else IconAt(new Rect(sq.x + 14f, sq.y + 14f, 32f, 32f), ItemCatIcon(v.Category), Ws.Muted);
            Label(new Rect(sq.xMax + 12f, r.y + 10f, r.width - 92f, 22f), "<b>" + TerminalText.Esc(v.Label) + "</b>",
                St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft));
            float cols = r.width - 92f;
            // An empty summary is replaced with a generic special-behaviour caption, so the second
            // line never renders blank.
            string summary = v.Summary.Length > 0 ? v.Summary : Loc.Tr("Besonderes Verhalten", "Special behaviour");
            Label(new Rect(sq.xMax + 12f, r.y + 34f, cols, 38f), TerminalText.Esc(summary),
                St(F.Body, 11, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
            // Clicking toggles the selection, so clicking the already selected tile clears
            // `_gameSel`. The local copy `s` is what the deferred closure captures.
            if (Click(r)) { WorkshopItems.Vanilla s = v; Later(() => { _gameSel = _gameSel == s ? null : s; }); }
        }

        /// <summary>
        /// Draws the 150 px high card for the selected built-in item and returns that fixed height.
        /// The left stripe, the icon and the text take the left part, and a 262 px button column
        /// sits at the right edge.
        /// </summary>
        private float GameItemPanel(float x, float y, float w, WorkshopItems.Vanilla v)
        {
            float h = 150f;
            Rect card = new Rect(x, y, w, h);
            Shadow(card, 14f, 1.2f, 4f);
            Fill(card, Ws.Panel, 14f);
            Fill(new Rect(card.x, card.y, 6f, h), ItemCatColor(v.Category), 3f);
            Rect sq = new Rect(card.x + 26f, card.y + 19f, 112f, 112f);
            Fill(sq, new Color(0f, 0f, 0f, 0.25f), 14f);
            if (v.Icon != null) Image(new Rect(sq.x + 8f, sq.y + 8f, 96f, 96f), v.Icon);
            float tx = sq.xMax + 24f;
            // The text starts 26 + 112 + 24 = 162 px into the card, and 280 px is kept free for
            // the buttons. For example, w = 1000 gives tw = 1000 - 162 - 280 = 558.
            float tw = w - (tx - x) - 280f;
            Badge(tx, card.y + 22f, LorviNex.Build.Items.ItemCategories.Display(v.Category).ToUpperInvariant(),
                ItemCatColor(v.Category), false);
            Label(new Rect(tx, card.y + 46f, tw, 38f), TerminalText.Esc(v.Label), St(F.Title, 28, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(tx, card.y + 86f, tw, 40f),
                TerminalText.Esc(v.Summary.Length > 0 ? v.Summary : Loc.Tr("Besonderes Verhalten des Spiels (kein reines Verbrauchs-Item).", "Special game behaviour (not a plain consumable).")),
                St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
            Label(new Rect(tx, card.yMax - 26f, tw, Gap),
                "<color=#" + Ws.FaintHex + ">" + Loc.Tr("Baustein", "Block") + ":</color> " + TerminalText.Esc(v.Prefab)
                + "  ·  ID " + v.Id,
                St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft));
            // Rechts: die vier besonderen Items sind nicht frei zu bauen – Platzieren in der
            // Karte und Erstellen gibt es nur für selbstgebaute. Hier bleiben „Als Vorlage“
            // (neues Item, own_id gesetzt), „In die Hand nehmen" und „Schließen".
            float btnX = card.xMax - 262f;
            float by = card.y + 20f;
            // Passing null as the entry and the built-in item as the second argument opens the
            // item editor on a new item based on it, rather than editing the built-in item.
            if (Button(new Rect(btnX, by, 240f, 40f), Loc.Tr("Als Vorlage nehmen", "Use as template"), Btn.Primary, Icon.Pencil, true, 14))
            {
                WorkshopItems.Vanilla sel = v;
                Later(() => StartItemEditor(null, sel, false));
            }
            by += 48f;
            // Because CanGive is checked first, the button is not drawn at all outside a room or
            // inside the airport, and its 36 px slot is still skipped.
            if (CanGive && Button(new Rect(btnX, by, 240f, 36f), Loc.Tr("In die Hand nehmen", "Take in hand"),
                    Btn.Secondary, Icon.Person, true, 13))
            {
                // The prefab string is read before deferring, and the closure also reads `v.Label`
                // for the success message.
                string prefab = v.Prefab;
                Later(() =>
                {
                    // On success the panel confirms and closes. On failure the error text from
                    // GiveToLocal is shown as an error and the panel stays open.
                    if (Build.Items.CustomItems.GiveToLocal(prefab, out string err))
                    {
                        Say(Loc.Tr(v.Label + " ist in deiner Hand.", v.Label + " is in your hand."));
                        Close();
                    }
                    else Say(err, true);
                });
            }
            by += 44f;
            // Closing only clears `_gameSel`, which hides this card on the next draw.
            if (Button(new Rect(btnX, by, 240f, 30f), Loc.Tr("Schließen", "Close"), Btn.Ghost, Icon.Cross, true, 12))
                Later(() => { _gameSel = null; });
            return h;
        }

        /// <summary>
        /// Giving an item needs three things together: a local character, a joined Photon room, and
        /// the player not being in the airport.
        /// </summary>
        private static bool CanGive
        {
            get
            {
                return Character.localCharacter != null && PhotonNetwork.InRoom && !InAirport;
            }
        }

        /// <summary>
        /// Lays out the full detail page for `_item` and returns the bottom edge of whichever
        /// column is taller, the info column (`top`) or the action column (`ay`).
        /// </summary>
        private float DrawItemDetail(float x, float y, float w)
        {
            WorkshopItems.Entry it = _item;
            // Online-only entries have no local definition, so they are drawn entirely by
            // DrawRemoteDetail and nothing below runs for them.
            if (it.OnlineOnly) return DrawRemoteDetail(x, y, w, it.Remote, it.Thumb);
            LorviNex.Build.Items.ItemDef def = it.Def;
            // The right column is 31% of the width, clamped to 320–440 px. For example, w = 1200
            // gives 372, so colW = 1200 - 372 - 28 = 800.
            float thumb = Mathf.Clamp(w * 0.31f, 320f, 440f);
            float colW = w - thumb - 28f;
            Label(new Rect(x, y, colW, 48f), TerminalText.Esc(it.Title), St(F.Title, 40, Ws.Text, TextAnchor.MiddleLeft));
            y += 50f;
            float bx = x;
            // The creator name is escaped before it goes inside the bold tags, so the name cannot
            // inject markup.
            string by = Loc.Tr("von <b>" + TerminalText.Esc(it.Creator) + "</b>", "by <b>" + TerminalText.Esc(it.Creator) + "</b>");
            // The byline is measured, with 14 px of padding, so that the badges that follow start
            // right after its text.
            float byW = Measure(St(F.Body, 14, Ws.Muted), by) + 14f;
            Label(new Rect(bx, y, byW, 22f), by, St(F.Body, 14, Ws.Muted, TextAnchor.MiddleLeft));
            bx += byW;
            // Each plaque and badge moves bx by its returned width plus 6 px. The subscribed badge
            // comes last, so its width is not added.
            bx += UsePlaque(bx, y, def.UseKind) + 6f;
            bx += Badge(bx, y + 1f, LorviNex.Build.Items.ItemCategories.Display(it.Category).ToUpperInvariant(),
                    ItemCatColor(it.Category), false) + 6f;
            if (!it.OriginOk) bx += Badge(bx, y + 1f, Loc.Tr("HERKUNFT FEHLT", "ORIGIN MISSING"), Ws.Red, false) + 6f;
            if (it.Downloaded) bx += IconBadge(bx, y + 1f, DownloadedLabel, Ws.Green, Icon.Check) + 6f;
            if (it.Outdated) bx += IconBadge(bx, y + 1f, UpdateLabel, Ws.Accent, Icon.Download) + 6f;
            if (it.Subscribed) Badge(bx, y + 1f, Loc.Tr("ABONNIERT", "SUBSCRIBED"), Ws.Green, true);
            y += 36f;
            float top = y;
            // The preview is 16:9 at the column width, rounded; colW = 800 gives a height of 450.
            Rect preview = new Rect(x, top, colW, Mathf.Round(colW * 9f / 16f));
            // The entry is passed to the viewer only when Own(...) is true for it; otherwise the
            // viewer gets null.
            ItemViewerBlock(preview, it.ModelFile, def, Own(it.Downloaded, it.ReadOnly) ? it : null);
            top = preview.yMax + 28f;
            Label(new Rect(x, top, colW, 30f), Loc.Tr("WIRKUNG", "EFFECT"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft));
            top += 36f;
            string effect = TerminalText.Esc(def.Summary());
            GUIStyle effectSt = St(F.Hand, 20, Ws.Accent, TextAnchor.UpperLeft, wrap: true);
            // The effect text is measured at the column width so that the stat tiles start
            // directly below however many lines it wraps to.
            float effectH = Height(effectSt, effect, colW);
            Label(new Rect(x, top, colW, effectH), effect, effectSt);
            top += effectH + 14f;
            top += StatTiles(x, top, colW, ItemStats(def)) + 26f;
            Label(new Rect(x, top, colW, 30f), Loc.Tr("BESCHREIBUNG", "DESCRIPTION"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft));
            top += 36f;
            // A load error takes priority over the description and is shown in error styling. An
            // empty description falls back to an italic placeholder.
            string desc = it.LoadError != null
                ? TerminalText.Err(TerminalText.Esc(it.LoadError))
                : it.Description.Length > 0
                    ? TerminalText.Esc(it.Description)
                    : Loc.Tr("<i>Keine Beschreibung.</i>", "<i>No description.</i>");
            GUIStyle descSt = St(F.Body, 15, Ws.Text, TextAnchor.UpperLeft, wrap: true);
            float descH = Height(descSt, desc, colW);
            Label(new Rect(x, top, colW, descH), desc, descSt);
            top += descH + 30f;

            // Baustein-Fehler / Hinweise
            Build.Items.CustomItems.Entry live = Build.Items.CustomItems.Find(it.Id);
            // The live in-game build state is looked up by item id. The note appears only if that
            // entry exists and has an error or at least one warning.
            if (live != null && (live.Error != null || live.Warnings.Count > 0))
            {
                // An error replaces the warnings entirely, and only the first four warnings are
                // joined, one per line.
                string note = live.Error != null
                    ? Loc.Tr("Im Spiel nicht gebaut: ", "Not built in the game: ") + live.Error
                    : string.Join("\n", live.Warnings.Take(4));
                // The note is measured at colW - 60, the same width as its label, and 24 px is
                // added for 12 px of padding above and below.
                float nh = Height(St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, wrap: true), TerminalText.Esc(note), colW - 60f) + 24f;
                Rect nb = new Rect(x, top, colW, nh);
                Fill(nb, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.12f), 10f);
                IconAt(new Rect(nb.x + 14f, nb.y + 12f, 20f, 20f), Icon.Eye, Ws.Accent);
                Label(new Rect(nb.x + 44f, nb.y + 12f, colW - 60f, nh - 24f), TerminalText.Esc(note),
                    St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, wrap: true));
                top += nh + 24f;
            }

            Label(new Rect(x, top, colW, 30f), Loc.Tr("VERWENDET IN", "USED IN"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft));
            top += 40f;
            if (it.UsedIn.Count == 0)
            {
                Label(new Rect(x, top, colW, 22f), Loc.Tr("Noch in keiner Karte.", "Not in any map yet."),
                    St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
                top += 26f;
            }
            else
            {
                // UsedIn holds map ids. These are resolved against the library, and ids with no
                // matching entry are dropped, so the chip indices refer to `usedMaps` and not to
                // UsedIn.
                List<WorkshopLibrary.Entry> usedMaps = it.UsedIn.Select(id => WorkshopLibrary.Entries.FirstOrDefault(m => m.Id == id))
                    .Where(m => m != null).ToList();
                top += ChipFlow(new Rect(x, top, colW, 200f), usedMaps.Select(m => TerminalText.Esc(m.Title)).ToList(),
                    null, out int usedClicked, icon: Icon.Map);
                // A clicked chip opens that map only when the page was not opened from the editor;
                // otherwise the click does nothing.
                if (usedClicked >= 0 && !_fromEditor) OpenMap(usedMaps[usedClicked]);
            }
            top += 24f;

            // Quelle / Dateien
            top += UsedSection(x, top, colW, MapContents.ForItem(it),
                Build.Items.GameModels.Is(def.Model)
                    ? Loc.Tr("Sieht aus wie ein Spiel-Item – kein eigenes 3D-Asset.", "Looks like a game item – no custom 3D asset.")
                    : Loc.Tr("Kein 3D-Asset gefunden.", "No 3D asset found."));

            // Aktionsspalte
            float ax = x + colW + 28f;
            // The action column starts at `y`, the top of the preview, after the title and badge
            // rows, so both columns align.
            float ay = y;
            float aw = thumb - 40f;
            // `box` keeps the start of the action box so that BoxEnd can close the background at
            // the final height.
            float box = ay;
            BoxBg("itemact", ax, ay, thumb);
            ay += 20f;

            // Read-only items, which come from a map's items folder or an NPC package, get a
            // reduced action column and return here.
            if (it.ReadOnly)
            {
                // FromKind "npc" selects the NPC-package explanation; any other value gets the
                // map-folder text.
                ay += ReadOnlyHint(ax + 20f, ay, aw, it.FromMap,
                    it.FromKind == "npc" ? Loc.Tr("Dieses Item steckt im NPC-Paket (Beute/Gespräch), nicht einzeln im Workshop. Abonnieren, Bewerten und Bearbeiten gibt es hier nicht.", "This item is part of the NPC package (loot/talk), not on its own in the workshop. Subscribing, rating and editing aren’t available here.")
                        : Loc.Tr("Dieses Item liegt nur im Ordner items/ der Karte, nicht im Workshop. Beim Spielen der Karte ist es dabei; Abonnieren, Bewerten und Bearbeiten gibt es hier nicht.", "This item only lives in the map’s items/ folder, not in the workshop. It’s there when you play the map; subscribing, rating and editing aren’t available here."),
                    it.FromKind);
                Label(new Rect(ax + 20f, ay, aw, Gap),
                    "<color=#" + Ws.MutedHex + ">" + Loc.Tr("Baustein", "Block") + ":</color> " + TerminalText.Esc(it.Prefab),
                    St(F.Body, 12, Ws.Text, TextAnchor.MiddleLeft));
                ay += 30f;
                if (Button(new Rect(ax + 20f, ay, aw, 38f), Loc.Tr("Ordner öffnen", "Open folder"), Btn.Ghost, Icon.Folder))
                { string d = it.Dir; Later(() => OpenFolder(d)); }
                ay += 48f;
                BoxEnd("itemact", box, ay);
                ay += 16f;
                // Herkunft: reine Anzeige – hier nichts setzen
                ay += OriginBox("itemorigin", ax, ay, thumb, def.Origin ?? new AssetOrigin(),
                    it.OriginOk, AssetOrigin.NormKind(def.Origin?.Kind), it.Title, false, null) + 16f;
                // Read-only details list the source map or NPC in place of an uploader.
                ay += InfoBox("iteminfo", ax, ay, thumb, Loc.Tr("Angaben", "Details"), new List<(string, string)>
                {
                    (it.FromKind == "npc" ? "NPC" : Loc.Tr("Karte", "Map"), TerminalText.Esc(it.FromMap)),
                    (Loc.Tr("Haltung", "Grip"), LorviNex.Build.Items.ItemDef.HoldText(def.Hold)),
                    (Loc.Tr("Gewicht", "Weight"), WeightText(def.Weight)),
                    (Loc.Tr("Geändert", "Modified"), DateTimeText(it.Modified)),
                    (Loc.Tr("Ordner", "Folder"), TerminalText.Esc(it.Dir ?? ""))
                }) + 16f;
                // The returned bottom is the taller of the two columns.
                return Mathf.Max(top, ay);
            }
            // The place button appears only when the page was opened from the editor, and it is
            // disabled while the item has a load error.
            if (_fromEditor)
            {
                if (Button(new Rect(ax + 20f, ay, aw, 54f), Loc.Tr("IM EDITOR PLATZIEREN", "PLACE IN EDITOR"), Btn.Primary, Icon.Cube, it.LoadError == null, 18, true))
                { Later(() => PlaceItemInEditor(it)); }
                ay += 62f;
            }
            if (CanGive)
            {
                // The give button is primary unless the editor's place button above already took
                // that role.
                if (Button(new Rect(ax + 20f, ay, aw, 44f), Loc.Tr("In die Hand nehmen", "Take in hand"), _fromEditor ? Btn.Secondary : Btn.Primary, Icon.Person,
                        it.LoadError == null, 15))
                { Later(() => GiveItem(it)); }
                ay += 52f;
            }
            ItemSubscribeButton(new Rect(ax + 20f, ay, aw, 50f), it);
            ay += 60f;
            // The network update block appears only for downloaded items that have a package id.
            // DrawNetUpdate returns the new y itself, not a height, so it is assigned rather than
            // added.
            if (it.Downloaded && it.NetPkg.Length > 0)
                ay = DrawNetUpdate("item", it.Remote, it.Outdated, it.NetRev, it.Dir, "",
                    ax + 20f, ay, aw);
            Label(new Rect(ax + 20f, ay, aw, 36f),
                Loc.Tr("Abonniert steht es im Editor unter Bausteine › Gegenstände und in der Truhen-Auswahl.", "Once subscribed it’s in the editor under Blocks › Items and in the chest picker."),
                St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
            ay += 38f;
            Label(new Rect(ax + 20f, ay, aw, Gap),
                "<color=#" + Ws.MutedHex + ">" + Loc.Tr("Baustein", "Block") + ":</color> " + TerminalText.Esc(it.Prefab),
                St(F.Body, 12, Ws.Text, TextAnchor.MiddleLeft));
            ay += 30f;
            Fill(new Rect(ax + 20f, ay, aw, 1f), Ws.LineSoft);
            ay += 16f;
            Caps(new Rect(ax + 20f, ay, aw, 16f), Loc.Tr("In Karte verwenden", "Use in a map"));
            ay += 24f;
            // The map list offers only maps that are not downloaded, with the player's own maps
            // first and the most recently modified first within each group.
            List<WorkshopLibrary.Entry> mine = WorkshopLibrary.Entries
                .Where(m => !m.Downloaded).OrderByDescending(m => m.Mine).ThenByDescending(m => m.Modified).ToList();
            // Collapsed, at most five maps are listed. `_mapsExpanded` shows all of them and is
            // toggled by the button below.
            int mapShown = _mapsExpanded ? mine.Count : Mathf.Min(5, mine.Count);
            for (int i = 0; i < mapShown; i++)
            {
                WorkshopLibrary.Entry m = mine[i];
                Rect row = new Rect(ax + 14f, ay, aw + 12f, 32f);
                // A map counts as already containing the item if UsedIn lists it or if the map
                // folder has an items/<item id> directory, which catches copies that UsedIn does
                // not yet reflect.
                bool done = it.UsedIn.Contains(m.Id) || Directory.Exists(Path.Combine(m.Dir, "items", it.Id));
                if (Hot(row)) Fill(row, new Color(1f, 1f, 1f, 0.05f), 6f);
                IconAt(new Rect(row.x + 8f, row.y + 8f, 16f, 16f), Icon.Map, Ws.Muted);
                // The title is clipped to 28 characters, and 156 px of the row is kept free for
                // the check mark or the 122 px Add button at the right.
                Label(new Rect(row.x + 32f, row.y, row.width - 156f, 32f), TerminalText.Esc(Clip(m.Title, 28)),
                    St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
                if (done)
                {
                    IconAt(new Rect(row.xMax - 74f, row.y + 9f, 14f, 14f), Icon.Check, Ws.Green);
                    Label(new Rect(row.xMax - 56f, row.y, 48f, 32f), Loc.Tr("drin", "added"),
                        St(F.Body, 12, Ws.Green, TextAnchor.MiddleLeft, bold: true));
                }
                else if (Button(new Rect(row.xMax - 122f, row.y + 3f, 116f, 26f), Loc.Tr("Hinzufügen", "Add"), Btn.Secondary, Icon.Plus, it.LoadError == null, 12))
                {
                    WorkshopLibrary.Entry map = m;
                    Later(() =>
                    {
                        // On success the message states that the item is now in the map's items
                        // folder and subscribed. On failure the error is shown.
                        if (WorkshopItems.UseInMap(it, map.Id, out string uerr))
                            Say(Loc.Tr("„" + it.Title + "“ liegt jetzt in „" + map.Title + "“ (Ordner items) und ist abonniert.", "“" + it.Title + "” is now in “" + map.Title + "” (items folder) and subscribed."));
                        else Say(uerr, true);
                    });
                }
                ay += 34f;
            }
            // The expand/collapse button exists only when there are more than five maps.
            if (mine.Count > 5)
            {
                if (Button(new Rect(ax + 20f, ay, aw, 28f), _mapsExpanded ? Loc.Tr("weniger", "fewer") : Loc.Tr("alle " + mine.Count + " Karten", "all " + mine.Count + " maps"), Btn.Ghost, _mapsExpanded ? Icon.ChevUp : Icon.ChevDown, true, 12))
                    Later(() => _mapsExpanded = !_mapsExpanded);
            }
            // The gap below the list is 34 px when the toggle button is present and 4 px
            // otherwise.
            ay += mine.Count > 5 ? 34f : 4f;
            ay += 10f;
            BoxEnd("itemact", box, ay);
            ay += 16f;
            // The rating, origin and info boxes each return their height, with 16 px of space
            // added between them.
            ay += OnlineRatingBox("itemrate", ax, ay, thumb, it.Remote, it.Downloaded) + 16f;
            ay += OriginBox("itemorigin", ax, ay, thumb, def.Origin ?? new AssetOrigin(),
                it.OriginOk, AssetOrigin.NormKind(def.Origin?.Kind), it.Title, Own(it.Downloaded, it.ReadOnly),
                () => StartItemEditor(it, null, false)) + 16f;
            ay += InfoBox("iteminfo", ax, ay, thumb, Loc.Tr("Angaben", "Details"), new List<(string, string)>
            {
                (Loc.Tr("Hochgeladen von", "Uploaded by"), UploaderText(it.Remote, it.Downloaded, it.ReadOnly)),
                (Loc.Tr("Haltung", "Grip"), LorviNex.Build.Items.ItemDef.HoldText(def.Hold)),
                (Loc.Tr("Gewicht", "Weight"), WeightText(def.Weight)),
                (Loc.Tr("Zufallsbeute", "Random loot"), def.Loot != null && def.Loot.Pools.Count > 0
                    ? LorviNex.Build.Items.LootDef.RarityText(def.Loot.Rarity) + " · " + string.Join(", ", def.Loot.Pools.Select(LorviNex.Build.Items.LootDef.PoolText))
                    : Loc.Tr("nein", "no")),
                (Loc.Tr("Modell aus", "Model from"), string.IsNullOrEmpty(def.SourceAsset) ? "–" : TerminalText.Esc(def.SourceAsset)),
                (Loc.Tr("Aktualisiert", "Updated"), DateTimeText(it.Modified)),
                (Loc.Tr("Revision", "Revision"), def.Revision.ToString())
            }) + 16f;
            // Themen-Schubladen (klickbar): filtert die Item-Suche
            float tagsH = TagsBox("itemtags", ax, ay, thumb, it.Tags,
                t => { _itemFilter.Clear(); _itemFilter.Tags.Add(t); _search = ""; PushHistory(); _page = Page.Browse; _item = null; _scroll = Vector2.zero; });
            // Tag-box spacing is added only when TagsBox returns a positive height. A tag click
            // resets the item filter to that one tag, clears the search and returns to the browse
            // page.
            if (tagsH > 0f) ay += tagsH + 16f;

            // Verwalten
            if (!Own(it.Downloaded, it.ReadOnly))
            {
                // Entries the player does not manage get DownloadedBox, which returns the new y
                // rather than a height. Delete is offered only for downloaded entries, and viewing
                // opens the editor read-only.
                ay = DownloadedBox("itemown", ax, ay, thumb, it.ReadOnly ? null : it.Dir,
                    it.Downloaded ? () => AskDeleteItem(it) : (System.Action)null,
                    () => StartItemEditor(it, null, viewOnly: true));
            }
            else
            {
                // `ownBox` keeps the start of the management box so that BoxEnd can size its
                // background.
                float ownBox = ay;
                BoxBg("itemown", ax, ay, thumb);
                ay += Gap;
                // The heading reads as the player's own item when Mine is set, and as a generic
                // manage heading otherwise.
                Caps(new Rect(ax + 20f, ay, aw, 16f), it.Mine ? Loc.Tr("Dein Item", "Your item") : Loc.Tr("Verwalten", "Manage"));
                ay += 26f;
                if (Button(new Rect(ax + 20f, ay, aw, 38f), Loc.Tr("Bearbeiten (Wirkung, Haltung, Angaben)", "Edit (effect, grip, details)"), Btn.Secondary, Icon.Pencil))
                {
                    WorkshopItems.Entry ed = it;
                    Later(() => StartItemEditor(ed, null, viewOnly: false));
                }
                ay += 46f;
                // Re-rendering needs a model file, so the button is disabled when ModelFile is
                // null.
                if (Button(new Rect(ax + 20f, ay, aw, 38f), Loc.Tr("Bild & Symbol neu rendern", "Re-render image & icon"), Btn.Secondary, Icon.Camera, it.ModelFile != null))
                {
                    WorkshopItems.Entry ed = it;
                    Later(() => RenderItemImages(ed, true));
                }
                ay += 46f;
                if (Button(new Rect(ax + 20f, ay, aw, 38f), Loc.Tr("Item-Ordner öffnen", "Open item folder"), Btn.Ghost, Icon.Folder))
                { string d = it.Dir; Later(() => OpenFolder(d)); }
                ay += 46f;
                // Downloaded items remove the download, while local ones go to the trash. Both
                // labels lead to the same AskDeleteItem confirmation.
                if (Button(new Rect(ax + 20f, ay, aw, 38f), it.Downloaded ? Loc.Tr("Download entfernen", "Remove download") : Loc.Tr("Löschen (Papierkorb)", "Delete (to trash)"), Btn.Ghost, Icon.Trash))
                { WorkshopItems.Entry ed = it; Later(() => AskDeleteItem(ed)); }
                ay += 50f;
                BoxEnd("itemown", ownBox, ay);
                ay += 16f;
            }

            // DrawContentPublish also returns the new y for the action column.
            ay = DrawContentPublish(it, ax, ay, thumb);
            return Mathf.Max(top, ay);
        }

        /// <summary>
        /// Maps weight levels 0–3 to words. Any other value, including negative numbers and values
        /// above 3, falls to the default "boulder".
        /// </summary>
        private static string WeightText(int w)
        {
            switch (w)
            {
                case 0: return Loc.Tr("federleicht", "feather-light");
                case 1: return Loc.Tr("normal", "normal");
                case 2: return Loc.Tr("schwer", "heavy");
                case 3: return Loc.Tr("sehr schwer", "very heavy");
                default: return Loc.Tr("Brocken", "boulder");
            }
        }
    }
}
