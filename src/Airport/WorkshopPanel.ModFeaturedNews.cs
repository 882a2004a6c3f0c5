/*
 * Draws the moderation views for featured content, the tab bar and the news messages as
 * immediate-mode layout. Each Draw method takes a top y, draws its rows and returns either the
 * next y or its own height. Clicks don't change state in place; they pass a closure to Later. The
 * featured view keeps the selected kind, the search text and the last searched query in _mfKind,
 * _mfSearch and _mfSearched, and saves a whole ordered list of pick ids through MfSave. The news
 * form and NewsCard share _newsDraft and _newsEditId: Edit on a card fills them, and a successful
 * save or Cancel clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Online;
using UnityEngine;
using UnityEngine.UI;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        float DrawModFeatured(float x, float y, float w)
        {
            // Starts a load only when nothing is loaded and no request is running, so repeated
            // frames don't stack requests; a failed load shows its German and English text through
            // MfSay as an error.
            if (!FeaturedMod.Loaded && !FeaturedMod.Busy)
                FeaturedMod.Refresh((ok, de, en) => { if (!ok) MfSay(false, de, en); });
            // Keeps the catalog for the current kind available without forcing a reload, so pick
            // rows can show thumbnails and authors and the add list has entries.
            OnlineCatalog.Touch(_mfKind, force: false);       // Kopien fuer den Vorschlagsbereich
            float iw = Mathf.Min(1100f, w);
            { float cx = x;
                // Kind chips are laid out left to right, each as wide as its text plus 14 px, with
                // 8 px between chips.
                foreach (var kind in FeaturedMod.Kinds)
                {
                    string label = MfKindLabel(kind);
                    float cw = ChipWidth(label) + 14f;       // Chip = Text + Innenabstand
                    string capture = kind;
                    if (Chip(new Rect(cx, y, cw, 32f), label, _mfKind == kind))
                        Later(() => { _mfKind = capture; _mfSearch = ""; _mfSearched = ""; MfSay(true, "", ""); });
                    cx += cw + 8f;
                }
                y += 46f; }
            // Until the featured data has arrived, only a status row is drawn and the box below is
            // skipped.
            if (!FeaturedMod.Loaded)
                return y + StatusRow(x, y, iw, Ws.Muted, Loc.Tr("Lade „Empfohlen“ …", "Loading “Featured” …"));
            {
            var kind = FeaturedMod.Of(_mfKind);
            // Opens the "modfeat" box at this y; BoxEnd with the same key and start closes it at
            // the end of the method.
            BoxBg("modfeat", x, y, iw);
            // The content area is inset 22 px on each side of the box.
            float px = x + 22f, pw = iw - 44f;
            float start = y;
            y += Gap;
            Label(new Rect(px, y, pw, 28f), Loc.Tr("EMPFOHLEN · " + MfKindLabel(_mfKind).ToUpperInvariant(), "FEATURED · " + MfKindLabel(_mfKind).ToUpperInvariant()), St(F.Title, 20, Ws.Text));
            y += 36f;
            // Modus
            var modes = new[] { "auto", "manual", "mixed" };
            var names = new[] { Loc.Tr("Automatisch (beliebteste)", "Automatic (most popular)"), Loc.Tr("Nur meine Auswahl", "Only my picks"), Loc.Tr("Meine Auswahl + automatisch auffüllen", "My picks + fill automatically") };
            { float mx = px;
                for (int i = 0; i < modes.Length; i++)
                {
                    float bw = ChipWidth(names[i]) + 14f;
                    // mode is declared inside the loop body, so each closure captures its own
                    // value instead of the shared loop counter.
                    string mode = modes[i];
                    // A mode chip only acts when it names a different mode and no save is running.
                    // MfSave then receives the mode and null for the list, while list edits below
                    // pass null for the mode.
                    if (Chip(new Rect(mx, y, bw, 32f), names[i], kind.Mode == mode) && kind.Mode != mode && !FeaturedMod.Busy)
                        Later(() => MfSave(mode, null));
                    mx += bw + 8f;
                }
                y += 42f; }
            {
            string why = kind.Mode == "manual" ? Loc.Tr("Die Startseite zeigt nur deine Auswahl, in deiner Reihenfolge. Ohne Auswahl bleibt sie automatisch.", "The home page shows only your picks, in your order. Without picks it stays automatic.")
                : kind.Mode == "mixed" ? Loc.Tr("Zuerst deine Auswahl, danach füllt die Startseite mit der automatischen Auswahl auf.", "Your picks first, then the home page fills up with the automatic choice.")
                : Loc.Tr("Deine Auswahl wird gemerkt, aber erst mit „Nur meine Auswahl“ oder „… auffüllen“ gezeigt.", "Your picks are kept but only shown with “Only my picks” or “… fill automatically”.");
            // The explanation is measured at the content width first, so wrapped text gets the
            // height it needs before y moves on.
            float wy = Height(STiny, why, pw); Label(new Rect(px, y, pw, wy), why, STiny); y += wy + 6f;
            } float ay = Height(STiny, MfAutoRule(_mfKind), pw);
            Label(new Rect(px, y, pw, ay), MfAutoRule(_mfKind), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true)); y += ay + 14f;
            // The status line is drawn only while a German message is set; MfSay(true, "", "")
            // empties it.
            if (_mfMsgDe.Length > 0)
            {
                Label(new Rect(px, y, pw, 20f), Loc.Tr(_mfMsgDe, _mfMsgEn), St(F.Body, 13, _mfMsgError ? Ws.Red : Ws.Green, TextAnchor.MiddleLeft, true));
                y += 26f;
            }

            // The picks for a kind are capped at 12; the Feature buttons below turn off once the
            // list reaches that count.
            Caps(new Rect(px, y, pw, 16f), Loc.Tr(string.Format("Deine Auswahl · {0}/{1}", kind.Picks.Count, 12), string.Format("Your picks · {0}/{1}", kind.Picks.Count, 12)));
            y += 24f;
            if (kind.Picks.Count == 0)
            {
                Label(new Rect(px, y, pw, 22f), Loc.Tr("Noch nichts gewählt – unten suchen und „Empfehlen“ klicken.", "Nothing picked yet – search below and click “Feature”."), STiny);
                y += 30f;
            }
            // Snapshot of the pick ids in their current order. Every remove, move or add copies
            // this list, changes the copy and saves it as a whole.
            var ids = kind.Picks.Select(p => p.Id).ToList();
            for (int i = 0; i < kind.Picks.Count; i++)
            {
                var pick = kind.Picks[i];
                var row = new Rect(px, y, pw, 52f);
                if (Hot(row)) Fill(row, new Color(1f, 1f, 1f, 0.035f), 8f);
                // The catalog lookup may find nothing; then the row shows an inset placeholder and
                // no author.
                var kopienbild = OnlineCatalog.Find(_mfKind, pick.Id);
                var thumb = kopienbild?.Thumb;
                var t = new Rect(px + 4f, y + 4f, 78f, 44f);
                if (thumb != null) Image(t, thumb); else Fill(t, Ws.Inset, 6f);
                // Rows are numbered from 1. An empty title falls back to the id, and picks that
                // aren't shown are drawn muted.
                Label(new Rect(px + 92f, y + 4f, pw - 300f, 22f), (i + 1) + ". " + TerminalText.Esc(pick.Title.Length > 0 ? pick.Title : pick.Id), St(F.Body, 14, pick.Shown ? Ws.Text : Ws.Muted, TextAnchor.MiddleLeft, false, true));
                // Warum eine Wahl ausgeblendet ist, muss das Team sehen - sonst wirkt sie kaputt.
                string why = pick.Shown ? TerminalText.Esc(pick.Id) + (kopienbild != null && kopienbild.Author.Length > 0 ? " · " + TerminalText.Esc(kopienbild.Author) : "") : Loc.Tr("wird nicht gezeigt (" + (pick.Status == "active" ? "privat" : pick.Status) + ")", "not shown (" + (pick.Status == "active" ? "private" : pick.Status) + ")");
                // A hidden pick whose status is "active" is labelled private; any other status is
                // shown as it is.
                Label(new Rect(px + 92f, y + 26f, pw - 300f, 20f), why, St(F.Body, 12, pick.Shown ? Ws.Muted : Ws.Accent));
                // Row buttons are placed from the right edge leftward: remove, then down, then up,
                // each 36 px wide with a 4 px gap.
                float bx = px + pw - 4f;
                int at = i;
                bool sort = !FeaturedMod.Busy;
                const float SBtn = 36f, SBg = 4f;       /// 4 px Abstand zwischen den Knoepfen
                bx -= SBg + SBtn;
                if (Button(new Rect(bx, y + 10f, SBtn, 32f), "", Btn.Ghost, Icon.Cross, sort, 12))
                {
                    // Removes this row's id from a copy of the list. Example: ids [a, b, c] and
                    // row 1 give [a, c].
                    var without = new List<string>(ids); without.RemoveAt(at);
                    Later(() => MfSave(null, without));
                }
                bx -= SBg + SBtn;
                // Down is disabled on the last row, so at + 1 is always a valid index in the swap
                // below.
                if (Button(new Rect(bx, y + 10f, SBtn, 32f), "", Btn.Ghost, Icon.ChevDown, sort && i < kind.Picks.Count - 1, 12))
                {
                    // Swaps this id with the next one. Example: [a, b, c] with Down on row 0 gives
                    // [b, a, c].
                    var down = new List<string>(ids); (down[at], down[at + 1]) = (down[at + 1], down[at]);
                    Later(() => MfSave(null, down));
                }
                bx -= SBg + SBtn;
                // Up is disabled on the first row, so at - 1 is always a valid index.
                if (Button(new Rect(bx, y + 10f, SBtn, 32f), "", Btn.Ghost, Icon.ChevUp, sort && i > 0, 12))
                {
                    var up = new List<string>(ids); (up[at], up[at - 1]) = (up[at - 1], up[at]);
                    Later(() => MfSave(null, up));
                }
                y += 56f;
            }

            y += 10f;
            Caps(new Rect(px, y, pw, 16f), Loc.Tr("Hinzufügen", "Add"));
            y += 22f;
            float wField = Mathf.Min(460f, pw);
            // The field result may be null; it is coerced to an empty string so the Trim below can
            // run.
            _mfSearch = Field(new Rect(px, y, wField, 34f), _mfSearch, "pmf_mod_featsearch", Loc.Tr("Titel, Id oder Ersteller …", "Title, id or creator …"), Icon.Search) ?? "";
            var query = _mfSearch.Trim();
            // A server search runs only for a trimmed query of at least two characters that
            // differs from the last one sent, so it fires once per change and not every frame.
            if (query.Length >= 2 && query != _mfSearched)
            {
                _mfSearched = query;
                OnlineCatalog.Search(_mfKind, query);       /// server-seitige Suche
            }
            y += 44f;

            /// Beliebteste (Downloads + Bewertungsmenge) vorn; nichts Vorgemerktes doppelt.
            var rows = OnlineCatalog.Items(_mfKind)
                .Where(rm => !rm.Private && !ids.Contains(rm.Id, StringComparer.OrdinalIgnoreCase)
                                && (query.Length == 0 || Has(rm.Title, query) || Has(rm.Id, query) || Has(rm.Author, query)))
                .OrderByDescending(rm => rm.Downloads + rm.VoteCount * 5).ThenBy(rm => rm.Title, StringComparer.CurrentCultureIgnoreCase)
                .Take(PerPage)
                .ToList();
            // An empty result with a query means no match. Without a query, an empty list is taken
            // to mean the catalog is still loading.
            if (rows.Count == 0)
            {
                Label(new Rect(px, y, pw, 22f), query.Length > 0 ? Loc.Tr("Nichts gefunden (nur öffentliche Inhalte).", "Nothing found (public content only).") : Loc.Tr("Katalog lädt …", "Catalog loading …"), STiny);
                y += 30f;
            }
            foreach (var rm in rows)
            {
                var row = new Rect(px, y, pw, 46f);
                if (Hot(row)) Fill(row, new Color(1f, 1f, 1f, 0.035f), 8f);
                var t = new Rect(px + 4f, y + 4f, 68f, 38f);
                if (rm.Thumb != null) Image(t, rm.Thumb); else Fill(t, Ws.Inset, 6f);
                Label(new Rect(px + 82f, y + 3f, pw - 260f, 20f), TerminalText.Esc(rm.Title.Length > 0 ? rm.Title : rm.Id), St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true));
                string meta = TerminalText.Esc(rm.Author) + " · " + Loc.Tr(string.Format("{0} Downloads", rm.Downloads), string.Format("{0} downloads", rm.Downloads))
                    + (rm.VoteCount > 0 ? string.Format(" · ★ {0} ({1})", EditorUi.UiNum(rm.VoteAvg, "0.0"), rm.VoteCount) : "");
                Label(new Rect(px + 82f, y + 23f, pw - 260f, 18f), meta, St(F.Body, 12, Ws.Muted));
                string id = rm.Id;
                // Feature is enabled only while no save runs and fewer than 12 picks exist. It
                // appends the id at the end of the order.
                if (Button(new Rect(px + pw - 150f, y + 7f, 146f, 32f), Loc.Tr("Empfehlen", "Feature"), Btn.Primary, Icon.Plus, !FeaturedMod.Busy && ids.Count < 12, 12))
                {
                    var to = new List<string>(ids) { id };
                    Later(() => MfSave(null, to));
                }
                y += 50f;
            }

                        y += 12f;
            // Closes the box that was opened at start, using the final y as its bottom.
            BoxEnd("modfeat", start, y);
            return y;
            }
        }

        /// Leiste ueber den fuenf Bereichen.
        float DrawModTabs(float x, float y)
        {
            // Each tab is as wide as its label plus 14 px. The x offsets add up the widths of the
            // earlier tabs plus 8 px per gap, so the tabs sit in one row; the method always
            // reports a fixed height of 48.
            string labelMeldungen = Loc.Tr("Meldungen", "Reports");
            string labelInhalte = Loc.Tr("Inhalte", "Contents");
            string labelNachrichten = Loc.Tr("Nachrichten", "Messages");
            string labelEmpfohlen = Loc.Tr("Empfohlen", "Featured");
            string labelStatistik = Loc.Tr("Statistik", "Statistics");
            float twMeldungen = ChipWidth(labelMeldungen) + 14f;
            float twInhalte = ChipWidth(labelInhalte) + 14f;
            float twNachrichten = ChipWidth(labelNachrichten) + 14f;
            float twEmpfohlen = ChipWidth(labelEmpfohlen) + 14f;
            float twStatistik = ChipWidth(labelStatistik) + 14f;
            if (Chip(new Rect(x, y, twMeldungen, 34f), labelMeldungen, _modTab == ModTab.Reports)) Later(() => _modTab = ModTab.Reports);
            if (Chip(new Rect(x + twMeldungen + 8f, y, twInhalte, 34f), labelInhalte, _modTab == ModTab.Contents))
                Later(() => { _modTab = ModTab.Contents; _modDetailId = null; Moderation.TouchContents(force: true); });
            if (Chip(new Rect(x + twMeldungen + twInhalte + 16f, y, twNachrichten, 34f), labelNachrichten, _modTab == ModTab.News))
                Later(() => { _modTab = ModTab.News; News.ModRefresh(); });
            if (Chip(new Rect(x + twMeldungen + twInhalte + twNachrichten + 24f, y, twEmpfohlen, 34f), labelEmpfohlen, _modTab == ModTab.Featured))
                Later(() => { _modTab = ModTab.Featured; FeaturedMod.Refresh(); });
            if (Chip(new Rect(x + twMeldungen + twInhalte + twNachrichten + twEmpfohlen + 32f, y, twStatistik, 34f), labelStatistik, _modTab == ModTab.Stats))
                Later(() => { _modTab = ModTab.Stats; ModStats.Refresh(); });
            return 48f;
        }

        float DrawModNews(float x, float y, float w)
        {
            // Loads the news list once, when it isn't loaded and no request is running.
            if (!News.ModLoaded && !News.ModBusy) News.ModRefresh();
            float iw = Mathf.Min(900f, w);

            // The form is drawn above the list even while loading. DrawNewsForm returns its
            // height, so it is added to y.
            y += DrawNewsForm(x, y, iw) + Gap;

            Caps(new Rect(x, y, iw, 16f), Loc.Tr(string.Format("Nachrichten · {0}", News.ModItems.Count), string.Format("Messages · {0}", News.ModItems.Count)));
            y += 24f;
            // While loading, and when the list is empty, the method returns early with a status or
            // empty-state row; otherwise it returns the y below the last card.
            if (!News.ModLoaded)
                return y + StatusRow(x, y, iw, Ws.Muted, Loc.Tr("Lade Nachrichten …", "Loading messages …"));
            if (News.ModItems.Count == 0)
                return y + Empty(x, y, iw, Icon.Doc, Loc.Tr("Noch keine Nachrichten", "No messages yet"),
                    Loc.Tr("Oben schreiben – sie erscheint auf dem Schild im Hauptmenü.", "Write one above – it shows on the sign in the main menu."));

            foreach (var n in News.ModItems)
            {
                y += NewsCard(x, y, iw, n) + 10f;
            }
            return y;
        }

        float DrawNewsForm(float x, float y, float w)
        {
            float start = y;
            BoxBg("modnews", x, y, w);
            float px = x + 22f, pw = w - 44f;
            y += Gap;
            bool editing = _newsEditId > 0;
            Label(new Rect(px, y, pw, 28f), editing ? Loc.Tr("NACHRICHT BEARBEITEN", "EDIT MESSAGE") : Loc.Tr("NEUE NACHRICHT", "NEW MESSAGE"), St(F.Title, 20, Ws.Text));
            y += 36f;
            // The draft is created lazily as a "motd" message and kept across frames until it is
            // saved or cancelled.
            _newsDraft ??= new NewsItem { Kind = "motd" };
            var d = _newsDraft;
            string lbMessage = Loc.Tr("Nachricht (bleibt stehen)", "Message (stays)");
            string lbUpdate = Loc.Tr("Update-Hinweis", "Update notice");
            float twMessage = ChipWidth(lbMessage) + 14f;
            float twUpdate = ChipWidth(lbUpdate) + 14f;
            // The message chip counts as selected for every kind other than "update", so it also
            // covers an unknown kind.
            if (Chip(new Rect(px, y, twMessage, 30f), lbMessage, d.Kind != "update")) Later(() => _newsDraft.Kind = "motd");
            if (Chip(new Rect(px + twMessage + 8f, y, twUpdate, 30f), lbUpdate, d.Kind == "update")) Later(() => _newsDraft.Kind = "update");
            y += 40f;

            string hint = d.Kind == "update"
                ? Loc.Tr("Nur Spieler mit älterer Mod-Version sehen ihn (deine: 0.5.1). Wer aktuell ist, sieht ihn nicht mehr.", "Only players with an older mod version see it (yours: 0.5.1). Up-to-date players no longer see it.")
                : Loc.Tr("Sichtbar für alle, bis du sie ausblendest oder löschst.", "Visible to everyone until you hide or delete it.");
            var hintStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true);
            float hh = Height(hintStyle, hint, pw);
            Label(new Rect(px, y, pw, hh), hint, hintStyle);
            y += hh + 10f;

            // Two columns split the width evenly with a 12 px gutter, German on the left and
            // English on the right.
            float half = (pw - 12f) / 2f;
            Caps(new Rect(px, y, half, 16f), Loc.Tr("Titel (Deutsch)", "Title (German)"));
            Caps(new Rect(px + half + 12f, y, half, 16f), Loc.Tr("Titel (Englisch, optional)", "Title (English, optional)"));
            y += 20f;
            // Titles are cut to 120 characters as they are typed; the texts are not cut.
            d.TitleDe = Clip120(Field(new Rect(px, y, half, 34f), d.TitleDe, "pmf_news_tde", Loc.Tr("z. B. Version 0.2.0 ist da", "e.g. Version 0.2.0 is out"), Icon.Pencil));
            d.TitleEn = Clip120(Field(new Rect(px + half + 12f, y, half, 34f), d.TitleEn, "pmf_news_ten", Loc.Tr("leer = wie Deutsch", "empty = same as German"), Icon.Pencil));
            y += 44f;

            Caps(new Rect(px, y, half, 16f), Loc.Tr("Text (Deutsch)", "Text (German)"));
            Caps(new Rect(px + half + 12f, y, half, 16f), Loc.Tr("Text (Englisch, optional)", "Text (English, optional)"));
            y += 20f;
            d.TextDe = TextArea(new Rect(px, y, half, 90f), d.TextDe, "pmf_news_xde", Loc.Tr("Was ist neu? Worauf sollen Spieler achten?", "What’s new? What should players know?"));
            d.TextEn = TextArea(new Rect(px + half + 12f, y, half, 90f), d.TextEn, "pmf_news_xen", Loc.Tr("leer = wie Deutsch", "empty = same as German"));
            y += 100f;

            // Version and link fields appear only for updates. Their values stay in the draft when
            // the kind is switched back and are still copied when sending.
            if (d.Kind == "update")
            {
                Caps(new Rect(px, y, half, 16f), Loc.Tr("Neueste Mod-Version", "Newest mod version"));
                Caps(new Rect(px + half + 12f, y, half, 16f), Loc.Tr("Link (optional, https://)", "Link (optional, https://)"));
                y += 20f;
                d.Version = Field(new Rect(px, y, half, 34f), d.Version, "pmf_news_ver", "0.2.0", Icon.Tag);
                d.Url = Field(new Rect(px + half + 12f, y, half, 34f), d.Url, "pmf_news_url", "https://…", Icon.Link);
                y += 44f;
            }

            // Sending needs a German title, a version when the kind is "update", and no news
            // request in flight.
            bool can = !string.IsNullOrWhiteSpace(d.TitleDe) && (d.Kind != "update" || !string.IsNullOrWhiteSpace(d.Version)) && !News.ModBusy;
            string save = editing ? Loc.Tr("Speichern", "Save") : Loc.Tr("Veröffentlichen", "Publish");
            if (Button(new Rect(px, y, 200f, 40f), News.ModBusy ? Loc.Tr("Sendet …", "Sending …") : save, Btn.Primary, Icon.Upload, can, 14))
            {
                // Sends a copy, so the form can keep changing without touching the object in
                // flight. An edit id of 0 means a new message.
                var send = Copy(_newsDraft); send.Id = _newsEditId;
                // An id above 0 goes to ModUpdate and any other id to ModCreate; both take the
                // same item and callback.
                Later(() => (send.Id > 0 ? (Action<NewsItem, Action<bool, string, string>>)News.ModUpdate : News.ModCreate)(send, (ok, de, en) =>
                {
                    Say(ok ? (editing ? Loc.Tr("Nachricht gespeichert.", "Message saved.") : Loc.Tr("Nachricht veröffentlicht – sie erscheint sofort auf dem Schild.", "Message published – it appears on the sign right away."))
                           : Loc.Tr(de, en), !ok);
                    // Only a successful save leaves edit mode and drops the draft. On failure the
                    // draft stays for another try.
                    if (ok) { _newsEditId = 0; _newsDraft = null; }
                }));
            }
            if (editing && Button(new Rect(px + 210f, y, 140f, 40f), Loc.Tr("Abbrechen", "Cancel"), Btn.Ghost, Icon.None, true, 13))
                Later(() => { _newsEditId = 0; _newsDraft = null; });
            y += 54f;
            BoxEnd("modnews", start, y);
            return y - start;
        }

        float NewsCard(float x, float y, float w, NewsItem n)
        {
            const float actions = 30f, topPad = 12f;
            var textStyle = St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true);
            string body = TerminalText.Esc(n.Text);
            // The body is measured at the card width minus 380 px for the buttons and capped at 60
            // px; an empty body takes no space.
            float bodyH = string.IsNullOrEmpty(body) ? 0f : Mathf.Min(Height(textStyle, body, w - 380f), 60f);
            float head = topPad + actions + 2f;
            // Card height is the 44 px header, the body plus 6 px if there is one, and 16 px of
            // bottom padding. Example: no body gives 60; a capped 60 px body gives 126.
            float h = head + (bodyH > 0f ? bodyH + 6f : 0f) + 16f;

            // Hidden messages use the card colour at half opacity.
            Fill(new Rect(x, y, w, h), n.Active ? Ws.Card : new Color(Ws.Card.r, Ws.Card.g, Ws.Card.b, 0.5f), 12f);
            float px = x + 16f;
            string badge = n.IsUpdate ? Loc.Tr("UPDATE " + n.Version, "UPDATE " + n.Version) : "MOTD";
            // Badge returns its width, so the title starts after the badge or badges with 8 px
            // gaps.
            px += Badge(px, y + 16f, badge, n.IsUpdate ? Ws.Accent : Ws.Blue, true, 11) + 8f;
            if (!n.Active) px += Badge(px, y + 16f, Loc.Tr("AUSGEBLENDET", "HIDDEN"), Ws.Red, false, 11) + 8f;
            Label(new Rect(px, y + topPad, w - (px - x) - 380f, 26f), TerminalText.Esc(n.Title), St(F.Body, 15, n.Active ? Ws.Text : Ws.Muted, TextAnchor.MiddleLeft, false, true));

            if (bodyH > 0f) Label(new Rect(x + 16f, y + topPad + 32f, w - 380f, bodyH), body, textStyle);

            // CreatedAt is read as Unix milliseconds and shown in local time. A value of 0 or less
            // shows no date.
            string when = n.CreatedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(n.CreatedAt).ToLocalTime().ToString("dd.MM.yy HH:mm", CultureInfo.InvariantCulture) : "";
            Label(new Rect(x + w - 290f, y + h - 24f, 274f, 18f), when, St(F.Body, 11, Ws.Faint, TextAnchor.MiddleRight));

            var item = n;
            string bEdit = Loc.Tr("Bearbeiten", "Edit");
            string bHideShow = item.Active ? Loc.Tr("Ausblenden", "Hide") : Loc.Tr("Einblenden", "Show");
            string bDelete = Loc.Tr("Löschen", "Delete");
            float wEdit = BtnW(bEdit), wHideShow = BtnW(bHideShow), wDelete = BtnW(bDelete);
            float btnTop = y + topPad;
            // Action buttons are placed right to left from 16 px inside the card edge: delete,
            // then hide or show, then edit, with 6 px gaps.
            float bx = x + w - 16f - wDelete;
            if (Button(new Rect(bx, btnTop, wDelete, actions), bDelete, Btn.Danger, Icon.Trash, !News.ModBusy, 12))
                Later(() => News.ModDelete(item, (ok, de, en) => Say(Loc.Tr(de, en), !ok)));
            bx -= 6f + wHideShow;
            // Toggles visibility by sending the opposite of the current Active flag.
            if (Button(new Rect(bx, btnTop, wHideShow, actions), bHideShow, Btn.Secondary, item.Active ? Icon.Ban : Icon.Check, !News.ModBusy, 12))
                Later(() => News.ModSetActive(item, !item.Active, (ok, de, en) => Say(Loc.Tr(de, en), !ok)));
            bx -= 6f + wEdit;
            if (Button(new Rect(bx, btnTop, wEdit, actions), bEdit, Btn.Secondary, Icon.Pencil, !News.ModBusy, 12))
                Later(() => { _newsDraft = Copy(item); _newsEditId = item.Id; _scroll = Vector2.zero; });
            return h;
        }

        float BtnW(string label)
        {
            // Example: a label measured at 40.3 px gives 41 + 14 + 7 + 26 = 88 px.
            return Mathf.Ceil(Measure(St(F.Body, 12, Ws.Text, TextAnchor.MiddleLeft, false, true), label)) + 14f + 7f + 26f;   /// Beschriftung + Innenabstand + Abstand + Symbol
        }

        static string Clip120(string s)
        {
            // Null becomes an empty string, and anything longer than 120 UTF-16 characters keeps
            // only its first 120.
            return s is { Length: > 120 } ? s.Substring(0, 120) : (s ?? "");
        }

        /// <summary>
        /// Field-by-field copy, so editing a draft never changes the shared list item before a
        /// save.
        /// </summary>
        static NewsItem Copy(NewsItem n) => new NewsItem
        {
            Id = n.Id, Kind = n.Kind, TitleDe = n.TitleDe, TitleEn = n.TitleEn, TextDe = n.TextDe, TextEn = n.TextEn,
            Version = n.Version, Url = n.Url, Active = n.Active, CreatedAt = n.CreatedAt
        };

        static string Num(int n) => GuiText.Int(n);
    }
}
