/*
 * Draws the NPC section of the workshop panel with Unity's immediate-mode GUI: an intro card, a
 * featured-entry carousel, category tiles, a filtered browse page with a sidebar and a paged card
 * grid, and the card drawn for each entry. Each drawing method takes a position and width and
 * returns the height it used, so the caller can stack sections. Editor launches and downloads are
 * deferred through Later, while filter clicks change the shared FilterState in _npcFilter and the
 * arrows change _npcHeroIndex; both fields keep their values between frames. The browse page
 * rebuilds its filtered, sorted list only when its view cache reports the key as stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using LorviNex.Editor;
using UnityEngine;
using LorviNex.Online;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // --- The NPC pages ----------------------------------------------------------------

        private float NpcIntro(float x, float y, float w)
        {
            // Fixed height, returned so the caller can advance its layout by exactly this amount.
            float h = 300f;
            Rect r = new Rect(x, y, w, h);
            Shadow(r, 14f, 1.4f, 5f);
            Fill(r, Ws.Panel, 14f);
            // A large, nearly transparent person icon (alpha 0.04) in the top-right corner as a
            // background watermark.
            IconAt(new Rect(r.xMax - 230f, r.y + 24f, 200f, 200f), Icon.Person, new Color(1f, 1f, 1f, 0.04f));
            Label(new Rect(x + 34f, y + 28f, w - 68f, 44f),
                Loc.Tr("EIGENE NPCS BAUEN", "BUILD YOUR OWN NPCS"), St(F.Title, 34, Ws.Text));
            Label(new Rect(x + 36f, y + 74f, w - 72f, 24f),
                Loc.Tr("Gegner, Bosse, Haustiere oder Händler mit Gespräch – aus jeder animierten Figur.",
                       "Enemies, bosses, pets or traders with dialogue – from any animated figure."),
                St(F.Hand, 20, Ws.Accent));

            (Icon icon, string t, string m)[] steps =
            {
                (Icon.Person, Loc.Tr("1  Figur wählen", "1  Pick a figure"),
                    Loc.Tr("Eine animierte Figur aus deinen 3D-Assets oder der Pilz-Zombie.",
                           "An animated figure from your 3D assets or the mushroom zombie.")),
                (Icon.Sword, Loc.Tr("2  Art & Werte", "2  Kind & values"),
                    Loc.Tr("Kämpfer, Schütze, Boss, Haustier … Leben, Schaden, Beute, Gespräch.",
                           "Fighter, shooter, boss, pet … health, damage, loot, dialogue.")),
                (Icon.Map, Loc.Tr("3  In der Karte setzen", "3  Place it in a map"),
                    Loc.Tr("Im Editor Spawnpunkte setzen – oder als Welle.",
                           "Place spawn points in the editor – or as a wave.")),
            };
            // The three step cards share the width inside the 34px margins on each side, minus two
            // gaps. If Gap were 20 and w were 1000, each card would be (1000 - 68 - 40) / 3 ≈
            // 297px wide.
            float cw = (w - 68f - 2 * Gap) / 3f;
            // The bound is fixed at 3 and must stay equal to the length of the steps array above.
            for (int i = 0; i < 3; i++)
            {
                Rect c = new Rect(x + 34f + i * (cw + Gap), y + 118f, cw, 96f);
                Fill(c, Ws.Card, 12f);
                IconAt(new Rect(c.x + 16f, c.y + 20f, 30f, 30f), steps[i].icon, Ws.Accent);
                Label(new Rect(c.x + 58f, c.y + 14f, cw - 70f, 26f), steps[i].t, St(F.Title, 17, Ws.Text));
                Label(new Rect(c.x + 58f, c.y + 42f, cw - 70f, 44f), steps[i].m, St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));
            }

            // Both buttons sit 64px above the card's bottom edge. Create is deferred through
            // Later. Browse runs at once and passes no filter callback, unlike the category tiles,
            // which pass one that adds their category.
            if (Button(new Rect(x + 34f, y + h - 64f, 230f, 44f),
                    Loc.Tr("NPC erstellen", "Create NPC"), Btn.Primary, Icon.Plus, true, 15))
                Later(() => StartNpcEditor(null, null));
            if (Button(new Rect(x + 276f, y + h - 64f, 230f, 44f),
                    Loc.Tr("Alle durchsuchen", "Browse all"), Btn.Secondary, Icon.Grid, true, 14))
                BrowseNpcs(null);
            return h;
        }

        /// <summary>The featured NPC: a large preview with arrows to flip through, and beside it
        /// the facts, the description and the one action that fits this entry.</summary>
        private float NpcHero(float x, float y, float w, List<WorkshopNpcs.Entry> list)
        {
            // An empty list draws nothing and reports zero height, so the page adds no space for
            // the hero.
            if (list.Count == 0) return 0f;
            // Height follows the width but stays between 290 and 400: w = 1200 gives 336, and w =
            // 800 gives 224, which is raised to 290.
            float h = Mathf.Clamp(w * 0.28f, 290f, 400f);
            // The index is clamped again each frame because the list can shrink between frames.
            // This keeps list[_npcHeroIndex] in range.
            _npcHeroIndex = Mathf.Clamp(_npcHeroIndex, 0, list.Count - 1);
            WorkshopNpcs.Entry e = list[_npcHeroIndex];
            float mw = Mathf.Round(w * 0.6f);
            Rect media = new Rect(x, y, mw, h);

            // Preview fallback order: a live model viewer when there is a body file, then the
            // thumbnail, then a plain studio fill with a person icon.
            string body = e.BodyFile;
            if (body != null)
                ViewerBlock(media, body, null, null, 1f);
            else
            {
                Shadow(media, 14f, 1.6f, 6f);
                Texture2D thumb = WorkshopNpcs.ThumbOf(e);
                if (thumb != null)
                    Image(media, thumb, 14f, ScaleMode.ScaleAndCrop, 1f);
                else
                {
                    Fill(media, Ws.Studio, 14f);
                    IconAt(new Rect(media.center.x - 40f, media.center.y - 40f, 80f, 80f), Icon.Person, new Color(1f, 1f, 1f, 0.22f));
                }
            }

            // Arrows appear only when there is something to flip to, and they wrap around. With 5
            // entries, pressing left at index 0 gives (0 - 1 + 5) % 5 = 4. Adding list.Count keeps
            // the operand non-negative, because C# % keeps the sign of the left side.
            if (list.Count > 1)
            {
                if (IconButton(new Rect(media.x + 14f, media.center.y - 22f, 44f, 44f), Icon.ChevL, Btn.Dark, false))
                    _npcHeroIndex = (_npcHeroIndex - 1 + list.Count) % list.Count;
                if (IconButton(new Rect(media.xMax - 58f, media.center.y - 22f, 44f, 44f), Icon.ChevR, Btn.Dark, false))
                    _npcHeroIndex = (_npcHeroIndex + 1) % list.Count;
            }

            // The side panel takes whatever width the 60% preview and the gap leave over.
            Rect side = new Rect(media.xMax + Gap, y, w - mw - Gap, h);
            Fill(side, Ws.Panel, 14f);
            float px = side.x + 24f, py = side.y + 22f, pw = side.width - 48f;

            Badge(px, py, WorkshopNpcs.Display(e.Category).ToUpperInvariant(), NpcCatColor(e.Category), false, 11);
            // Shares the badge's row and is right-aligned, so the counter sits opposite the
            // category badge. The "n/m" suffix appears only when the arrows do.
            Label(new Rect(px, py - 4f, pw, 26f),
                Loc.Tr("Empfohlen", "Featured") + (list.Count > 1 ? string.Format("  {0}/{1}", _npcHeroIndex + 1, list.Count) : ""),
                St(F.Hand, 20, Ws.Accent, TextAnchor.MiddleRight));
            py += 34f;
            Label(new Rect(px, py, pw, 40f), TerminalText.Esc(e.Title), St(F.Title, 30, Ws.Text));
            py += 42f;
            Label(new Rect(px, py, pw, 20f), Loc.Tr("von " + TerminalText.Esc(e.Author), "by " + TerminalText.Esc(e.Author)),
                St(F.Body, 13, Ws.Muted));
            py += 28f;

            // Rating, vote count and downloads on one line.
            int votes = e.Remote?.VoteCount ?? 0;
            // Stars returns the width it drew, which places the vote text. The last argument tells
            // it whether any votes exist at all.
            float stars = Stars(px, py, e.Remote?.VoteAvg ?? 0f, 16f, votes > 0);
            GUIStyle voteStyle = St(F.Body, 12, Ws.Muted);
            string voteText = votes > 0
                ? TmCount(votes, "Stimme", "Stimmen", "vote", "votes")
                : Loc.Tr("noch unbewertet", "not rated yet");
            Label(new Rect(px + stars + 8f, py - 2f, pw - stars - 8f, 20f), voteText, voteStyle);
            // The download stat starts after the measured vote text plus 12px, so it never
            // overlaps text of any length or language.
            DownloadStat(px + stars + 8f + Measure(voteStyle, voteText) + 12f, py, e.Remote);
            py += 30f;

            NpcTypeSpec main = e.Main;
            if (main != null)
            {
                Label(new Rect(px, py, pw, 22f), TerminalText.Esc(NpcShort(main)), St(F.Hand, 18, Ws.Accent));
                py += 28f;
            }

            // The description comes from the entry's own text if it is not blank. Otherwise it is
            // a traits summary built from the main type and the entry's type list. With no main
            // type it is empty.
            string desc = !string.IsNullOrWhiteSpace(e.Data?.Description)
                ? TerminalText.Esc(e.Data.Description)
                : main != null ? NpcTraits(main, e.Data?.Types) : "";
            GUIStyle descStyle = St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, true);
            // Height is capped so the text stops 120px above the panel bottom, leaving room for
            // the buttons that start at yMax - 110. If the cap reaches zero or below, no
            // description is drawn.
            float dh = Mathf.Min(Height(descStyle, desc, pw), side.yMax - py - 120f);
            if (dh > 0f)
                Label(new Rect(px, py, pw, dh), desc, descStyle);

            // The main action depends on where the entry sits: usable in the open map,
            // online only, the player's own, or someone else's to look at.
            float by = side.yMax - 110f;
            // Branch order sets priority. Any entry that is not online-only becomes "use in map"
            // while the editor has a map open, even one the player owns. Only after that do
            // download, edit and view apply.
            if (EditorHasMap && !e.OnlineOnly)
            {
                if (Button(new Rect(px, by, pw, 46f), UseNpcLabel, Btn.Primary, Icon.Plus, true, 17, true))
                {
                    WorkshopNpcs.Entry it = e;
                    Later(() => UseNpcInMap(it));
                }
            }
            else if (e.OnlineOnly && e.Remote != null)
            {
                // Only online-only entries with a remote record get a download button. Online-only
                // entries without one fall through to the view branch.
                if (Button(new Rect(px, by, pw, 46f), Loc.Tr("HERUNTERLADEN", "DOWNLOAD"), Btn.Green, Icon.Download, true, 17, true))
                {
                    OnlineCatalog.Remote remote = e.Remote;
                    Later(() => StartRemoteDownload(remote, false));
                }
            }
            else if (e.Mine && !e.Downloaded)
            {
                if (Button(new Rect(px, by, pw, 46f), Loc.Tr("BEARBEITEN", "EDIT"), Btn.Primary, Icon.Pencil, true, 17, true))
                {
                    WorkshopNpcs.Entry it = e;
                    // Edit and view open the same editor and differ only in the last argument:
                    // false here, true in the view branch below.
                    Later(() => StartNpcEditor(it, null, false));
                }
            }
            else if (Button(new Rect(px, by, pw, 46f), Loc.Tr("KONFIGURATION ANSEHEN", "VIEW CONFIGURATION"), Btn.Secondary, Icon.Eye, true, 15, true))
            {
                WorkshopNpcs.Entry it = e;
                Later(() => StartNpcEditor(it, null, true));
            }
            by += 54f;
            // Details opens immediately during the draw pass, unlike the main actions, which go
            // through Later.
            if (Button(new Rect(px, by, pw, 36f), Loc.Tr("Details ansehen", "View details"), Btn.Ghost, Icon.Eye, true, 14))
                OpenNpcEntry(e);
            return h;
        }

        /// <summary>
        /// Keys are the stored German category names, compared exactly. Any other value, null
        /// included, falls to the sword icon.
        /// </summary>
        private static Icon NpcCatIcon(string cat)
        {
            switch (cat)
            {
                case "Bosse": return Icon.Flame;
                case "Fernkampf": return Icon.Target;
                case "Zombies": return Icon.Spark;
                case "Tiere": return Icon.Heart;
                case "Haustiere": return Icon.Heart;
                case "Figuren & NPCs": return Icon.User;
                default: return Icon.Sword;
            }
        }

        /// <summary>
        /// Uses the same keys as NpcCatIcon. The default hint describes plain attackers, matching
        /// the default sword icon.
        /// </summary>
        private static string NpcCatHint(string cat)
        {
            switch (cat)
            {
                case "Bosse": return Loc.Tr("großer Lebensbalken, Wut, Helfer", "big health bar, rage, helpers");
                case "Fernkampf": return Loc.Tr("halten Abstand und schießen", "keep distance and shoot");
                case "Zombies": return Loc.Tr("Horden für Wellen", "hordes for waves");
                case "Tiere": return Loc.Tr("Wildtiere und Kreaturen", "wildlife and creatures");
                case "Haustiere": return Loc.Tr("folgen dir und helfen", "follow you and help");
                case "Figuren & NPCs": return Loc.Tr("Händler, Quests, Gespräche", "traders, quests, dialogue");
                default: return Loc.Tr("greifen an, sobald sie dich sehen", "attack once they see you");
            }
        }

        // The big category tiles on the NPC page's front door.

        private float NpcCategoryTiles(float x, float y, float w)
        {
            List<WorkshopNpcs.Entry> all = NpcsAll;
            const float gap = 18f;
            // Columns are about one per 268px, clamped to 2–4. With w = 900: (900 + 18) / 268 =
            // 3.42, so 3 columns, each (900 - 36) / 3 = 288px wide.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + gap) / 268f), 2, 4);
            float tw = (w - gap * (cols - 1)) / cols, th = 96f;

            string[] cats = WorkshopNpcs.Categories;
            for (int i = 0; i < cats.Length; i++)
            {
                string cat = cats[i];
                // Tiles fill row by row: index i goes to column i % cols and row i / cols.
                Rect r = new Rect(x + (i % cols) * (tw + gap), y + (i / cols) * (th + gap), tw, th);
                bool hover = Hot(r);
                Color tint = NpcCatColor(cat);
                Shadow(r, 12f, hover ? 1.6f : 0.8f, 4f);
                // Hovering raises the tint blend from 0.28 to 0.45 and deepens the shadow.
                Fill(r, Color.Lerp(Ws.Card, tint, hover ? 0.45f : 0.28f), 12f);
                Tex(r, FadeRight, new Color(tint.r, tint.g, tint.b, 0.30f));
                IconAt(new Rect(r.xMax - 72f, r.y + 16f, 60f, 60f), NpcCatIcon(cat), new Color(1f, 1f, 1f, 0.13f));

                Label(new Rect(r.x + gap, r.y + 12f, r.width - 36f, 28f), TerminalText.Esc(WorkshopNpcs.Display(cat)), St(F.Title, 19, Color.white));
                Label(new Rect(r.x + gap, r.y + 40f, r.width - 90f, 20f), NpcCatHint(cat),
                    St(F.Body, 12, new Color(1f, 1f, 1f, 0.72f)));
                // Counted every frame over all entries, once per tile, including online-only ones.
                int n = Enumerable.Count(all, e => e.Category == cat);
                Label(new Rect(r.x + gap, r.y + 64f, r.width - 36f, 22f), n == 1 ? "1 NPC" : n + " NPCs",
                    St(F.Hand, 16, new Color(1f, 1f, 1f, 0.85f)));

                // The category is copied into key so the callback sees this tile's value. The
                // browse page then opens with only that category added to the filter.
                if (Click(r))
                {
                    string key = cat;
                    BrowseNpcs(f => f.Cat.Add(key));
                }
            }
            // Rows use ceiling division, and the trailing gap is removed. For example, 7
            // categories in 3 columns give 3 rows: 3 * (96 + 18) - 18 = 324.
            return ((cats.Length + cols - 1) / cols) * (th + gap) - gap;
        }

        private float DrawNpcBrowse(float x, float y, float w, bool mineOnly)
        {
            // f is the persistent filter object. The callbacks below change it directly, so
            // changes carry into later frames.
            FilterState f = _npcFilter;
            List<WorkshopNpcs.Entry> all = NpcsAll;

            // The filter/sort pass, plus the category counts the sidebar draws per row.
            ViewCache<WorkshopNpcs.Entry> view = _npcBrowseView;
            // The extra numbers 403 and 402 keep the "mine" view and the full view from sharing
            // one cached result. The list is rebuilt only when the key changes.
            if (view.Stale(ViewKey(f, mineOnly ? 403 : 402)))
            {
                // The "mine" view drops online-only entries first. Then NpcMatches filters and
                // SortNpcs orders by the chosen sort.
                view.Hits = SortNpcs(Enumerable.Where(mineOnly ? Enumerable.Where(all, e => !e.OnlineOnly) : all, NpcMatches), f.Sort).ToList();
                // Sidebar counts come from every entry, not from the filtered hits. A category's
                // number therefore does not shrink as other filters are applied.
                foreach (WorkshopNpcs.Entry e in all) ViewCache<WorkshopNpcs.Entry>.Add(view.Counts, e.Category);
            }
            var hits = view.Hits;

            // --- Browse sidebar. ---
            BoxBg("npcside", x, y, 250f, null);
            // The sidebar is 250px wide with a 214px inner column.
            float sy = y + Gap, px = x + Gap, pw = 214f;

            sy += SideHeading(px, sy, pw, Loc.Tr("Sortieren", "Sort by"));
            sy += SortRows(px, sy, pw, f) + 14f;

            sy += SideHeading(px, sy, pw, Loc.Tr("Kategorie", "Category"));
            foreach (string cat in WorkshopNpcs.Categories)
            {
                string key = cat;
                // Clicking toggles the category: Remove returns false when it was absent, so it is
                // added instead. The page resets to 0 so the view never sits past the last page of
                // a smaller result.
                sy += FilterRow(px, sy, pw, WorkshopNpcs.Display(cat), view.Count(cat), f.Cat.Contains(cat), false,
                    () => { if (!f.Cat.Remove(key)) f.Cat.Add(key); f.page = 0; },
                    null, NpcCatColor(cat));
            }
            // The reset button appears only while a filter or search text is active. The clearing
            // is deferred until after the draw pass.
            if (f.Any || _search.Length > 0)
            {
                sy += 10f;
                if (Button(new Rect(px, sy, pw, 32f), Loc.Tr("Filter zurücksetzen", "Reset filters"), Btn.Ghost, Icon.Cross, true, 14))
                    Later(() => { f.Clear(); _search = ""; });
                sy += 36f;
            }
            sy += 16f;
            // The final sy is passed so the sidebar background stretches to the content just
            // drawn.
            BoxEnd("npcside", y, sy);

            // The content column starts after the 250px sidebar and a 26px gutter.
            float cx = x + 250f + 26f, cw = w - 250f - 26f;

            // --- Grid. ---
            string heading = mineOnly
                ? Loc.Tr(hits.Count + " MEINE & GELADENE", hits.Count + " MINE & DOWNLOADED")
                : (hits.Count == 1 ? "1 NPC" : hits.Count + " NPCS");
            Label(new Rect(cx, y, cw, 34f), heading, St(F.Title, 24, Ws.Text));
            // Drawn in the same rect as the heading but right-aligned. SortLabels is indexed by
            // the sort enum's numeric value, so its order must match the enum.
            Label(new Rect(cx, y, cw, 34f),
                Loc.Tr("sortiert: ", "sorted: ") + "<b>" + SortLabels[(int)f.Sort] + "</b>",
                St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight));
            float cy = y + 40f;
            cy += OnlineStatusLine(cx, cy, cw, "npc");

            // The editor hint appears only when the panel was opened from the editor, and its text
            // depends on whether a map is open.
            if (_fromEditor)
                cy += StatusRow(cx, cy, cw, Ws.Accent,
                    EditorHasMap
                        ? Loc.Tr("NPC anklicken → „In Karte verwenden“: Typ, Modell und Beute kommen in deine Karte, dann Spawnpunkte setzen.",
                                 "Click an NPC → “Use in map”: type, model and loot go into your map, then place spawn points.")
                        : Loc.Tr("Im Editor eine Karte öffnen, um NPCs zu übernehmen.",
                                 "Open a map in the editor to use NPCs."));

            // One removable chip per active category, plus one for the trimmed search text if it
            // is not empty.
            var chips = new List<(string, Action)>();
            foreach (string cat in f.Cat) { string k = cat; chips.Add((WorkshopNpcs.Display(k), () => f.Cat.Remove(k))); }
            if (_search.Trim().Length > 0)
                chips.Add((Loc.Tr("„" + _search.Trim() + "“", "“" + _search.Trim() + "”"), () => _search = ""));
            if (chips.Count > 0)
            {
                // Chip labels are escaped and end in "×". ChipFlow returns its height and reports
                // through dismissed which chip was clicked.
                cy += ChipFlow(new Rect(cx, cy, cw, 200f), chips.Select(c => TerminalText.Esc(c.Item1) + "   ×").ToList(), i => true,
                    out int dismissed, 26f, null, Icon.None) + 14f;
                // A negative value means no chip was dismissed. Otherwise the chip's own remove
                // action runs later, together with a page reset.
                if (dismissed >= 0) { Action remove = chips[dismissed].Item2; Later(() => { remove(); f.page = 0; }); }
            }

            int pages = PagesOf(hits.Count, PerPage);
            // Keeps the stored page inside the page count when the result shrinks.
            f.page = Mathf.Clamp(f.page, 0, pages - 1);

            if (hits.Count == 0)
            {
                // Shows the first-run message when there are no entries at all, or in the "mine"
                // view with no filters or search. Any other empty result means the filters
                // excluded everything, so a reset is offered instead.
                if (all.Count == 0 || (mineOnly && !f.Any && _search.Length == 0))
                    cy += Empty(cx, cy, cw, Icon.Person,
                        Loc.Tr("Noch keine NPCs", "No NPCs yet"),
                        Loc.Tr("Bau deinen ersten: Figur wählen, Art festlegen (Kämpfer, Boss, Händler, Haustier …), Werte, Beute, Gespräch – fertig. Oder im Editor einen NPC-Typ „Im Workshop teilen“.",
                               "Build your first one: pick a figure, choose its kind (fighter, boss, trader, pet …), values, loot, talk – done. Or “Share in workshop” an NPC type from the editor."),
                        Loc.Tr("NPC erstellen", "Create NPC"), () => StartNpcEditor(null, null));
                else
                    cy += Empty(cx, cy, cw, Icon.Search,
                        Loc.Tr("Nichts gefunden", "Nothing found"),
                        Loc.Tr("Kein Gegnertyp passt zu Suche und Filtern.", "No enemy type matches the search and filters."),
                        Loc.Tr("Filter zurücksetzen", "Reset filters"),
                        () => { f.Clear(); _search = ""; });
            }
            else
            {
                // Only the current page's slice goes to the grid, one NpcCard each, with a column
                // count derived from a 240px target width.
                cy += Grid(cx, cy, cw, PageOf(hits, f.page, PerPage), NpcCard, Cols(cw, 240f)) + 20f;
                cy += Pager(cx, cy, cw, f, pages);
            }
            // The page is as tall as whichever of the sidebar and content column ends lower.
            return Mathf.Max(sy, cy);
        }

        /// <summary>Somewhere to put a model: the editor's open map.</summary>
        private static bool EditorHasMap => EditorMode.Active && EditorSession.HasMap;

        private void NpcCard(Rect hit, WorkshopNpcs.Entry e)
        {
            bool hot = Hot(hit);
            // Hovering lifts the drawn card 3px. Click and hover tests still use the unmoved hit
            // rect, so the target does not shift under the pointer.
            Rect card = hot ? new Rect(hit.x, hit.y - 3f, hit.width, hit.height) : hit;
            Shadow(card, 12f, hot ? 1.8f : 1.0f, hot ? 8f : 4f);
            Fill(card, hot ? Ws.CardHover : Ws.Card, 12f);

            // The image area is 16:9 of the card width: a 240px card gets a 135px tall image.
            Rect media = new Rect(card.x, card.y, card.width, Mathf.Round(card.width * 9f / 16f));
            Texture2D thumb = WorkshopNpcs.ThumbOf(e);
            if (thumb != null)
                ImageTop(media, thumb, 12f, 1f);
            else
            {
                // Drawn only during repaint. Border radii are in Unity's order (top-left,
                // top-right, bottom-right, bottom-left), so only the top corners are rounded to
                // match the card.
                if (Repaint) GUI.DrawTexture(media, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ws.Studio, Vector4.zero, new Vector4(12, 12, 0, 0));
                IconAt(new Rect(media.center.x - 26, media.center.y - 26, 52, 52), Icon.Person, new Color(1, 1, 1, 0.25f));
            }

            // Badges: the gameplay category always; online / downloaded / yours top-right.
            string cat = e.Category;
            Badge(media.x + 10, media.y + 10, WorkshopNpcs.Display(cat).ToUpperInvariant(), NpcCatColor(cat), true, 11);
            // At most one status badge goes top-right, chosen in this order: online, downloaded,
            // yours. Only a downloaded, outdated entry adds a second badge 26px lower.
            if (e.OnlineOnly)
            {
                string s = OnlineLabel;
                Badge(media.xMax - BadgeWidth(s, 11) - 10, media.y + 10, s, Ws.Blue, true, 11);
            }
            else if (e.Downloaded)
            {
                string s = DownloadedLabel;
                IconBadge(media.xMax - IconBadgeWidth(s) - 10, media.y + 10, s, Ws.Green, Icon.Check);
                if (e.Outdated)
                    IconBadge(media.xMax - IconBadgeWidth(UpdateLabel) - 10, media.y + 36, UpdateLabel, Ws.Accent, Icon.Download);
            }
            else if (e.Mine)
            {
                string s = Loc.Tr("DEINS", "YOURS");
                Badge(media.xMax - BadgeWidth(s, 11) - 10, media.y + 10, s, Ws.Accent, true, 11);
            }

            float ty = media.yMax + 10f;
            Label(new Rect(card.x + 14f, ty, card.width - 28f, 22f), "<b>" + TerminalText.Esc(e.Title) + "</b>",
                St(F.Body, 15, Ws.Text));
            ty += 23f;
            Label(new Rect(card.x + 14f, ty, card.width - 28f, 18f), Loc.Tr("von " + TerminalText.Esc(e.Author), "by " + TerminalText.Esc(e.Author)),
                St(F.Body, 12, CardMeta));
            ty += 24f;

            // Rating + downloads stay left; the kind note yields the remaining width.
            float stars = Stars(card.x + 14f, ty + 1f, e.Remote?.VoteAvg ?? 0f, 13f, (e.Remote?.VoteCount ?? 0) > 0);
            // DownloadStat's width is added to the star width, so the kind note below starts after
            // both.
            stars += DownloadStat(card.x + 20f + stars, ty, e.Remote);
            // The kind note is clipped to 46 characters, right-aligned, and takes whatever width
            // the rating and downloads leave.
            Label(new Rect(card.x + 14f + stars, ty - 2f, card.width - 28f - stars, 18f),
                TerminalText.Esc(Clip(NpcShort(e.Main), 46)), St(F.Body, 11, CardMeta, TextAnchor.MiddleRight));

            if (hot) Stroke(card, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.65f), 1.5f, 12f);
            if (Click(hit)) OpenNpcEntry(e);
        }

        /// <summary>A one-line behaviour note for a type's card.</summary>
        private static string NpcShort(NpcTypeSpec t)
        {
            // Cards pass e.Main without a check, so a missing type yields an empty note.
            if (t == null) return "";
            // Health is always listed and formatted with no decimals, so 120.6 is shown as "121".
            var bits = new List<string> { Loc.Tr(t.Hp.ToString("0") + " LP", t.Hp.ToString("0") + " HP") };
            // Damage is listed only for the "hostile" faction.
            if (t.Faction == "hostile")
                bits.Add(Loc.Tr(t.Damage.ToString("0") + " Schaden", t.Damage.ToString("0") + " dmg"));
            // Boss outranks the brain, so at most one of boss, shoots or pet is added.
            if (t.Boss != null) bits.Add("Boss");
            else if (t.Brain == "ranged") bits.Add(Loc.Tr("schießt", "shoots"));
            else if (t.Brain == "pet") bits.Add(Loc.Tr("Haustier", "pet"));
            if (t.Dialog != null) bits.Add(Loc.Tr("redet", "talks"));
            // For example, a hostile ranged type with dialogue gives "120 HP · 15 dmg · shoots ·
            // talks".
            return string.Join(" · ", bits);
        }
    }

}
