/*
 * Draws two lobby screens of the workshop panel: the detail page of a listed lobby and the
 * join-by-code page. It starts joins through JoinFlow, and both pages show that flow's stage and
 * progress at the top through DrawJoinProgress. Each Draw method takes a position and width, lays
 * its elements out downward, and returns a y or a height so the caller can stack the next part.
 * Clicks hand their state changes to Later instead of writing fields while drawing. The remaining
 * members are small caches keyed by text, style, number, owner or id, plus filter toggles; each
 * cache drops its whole table once it grows past a fixed size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Lays out two columns: the preview image with the join block beneath it on the left, and
        /// the map and lobby info boxes on the right. The return value is the lower of the two
        /// column bottoms, so the taller column decides where the caller continues.
        /// </summary>
        float DrawLobbyDetail(float x, float y, float w, LobbyInfo l)
        {
            if (Button(new Rect(x, y, 130f, 32f), Loc.Tr("Zurück", "Back"), Btn.Ghost, Icon.ChevL))
            {
                // Clearing _lbDetailId and _lbDetail leaves the detail view. The confirm flag and
                // scroll are reset as well, so the next lobby opened starts without a pending
                // leave prompt.
                Later(() => { _lbDetailId = ""; _lbDetail = null; _lbConfirmLeave = false; _scroll = Vector2.zero; });
            }
            y += 44f;
            var name = LobbyName(l);
            SectionTitle(x, y, w, TerminalText.Esc(name), Loc.Tr("Gastgeber: " + TerminalText.Esc(l.HostName), "Host: " + TerminalText.Esc(l.HostName)));
            y += 52f;

            // Beitritt im Gang? Dann kommt die Anzeige ganz nach oben.
            y += DrawJoinProgress(x, y, w);

            // The image column is capped at 520 px and at 48 % of the width. For w = 1000 that
            // gives 480 px, and the 16:9 image is then 270 px high.
            float mapW = Mathf.Min(520f, w * 0.48f);
            var vid = new Rect(x, y, mapW, Mathf.Round(mapW * 9f / 16f));
            // Only non-expedition maps look up a thumbnail by id and revision. Without one, a
            // cover is generated from the map id, or from the lobby id when there is no map.
            var preview = l.Map != null && !l.Map.IsExpedition
                ? LorviNex.Online.ThumbCache.Get("map", l.Map.Id, l.Map.Rev) : null;
            Image(vid, preview != null ? preview : Cover("lobby:" + (l.Map?.Id ?? l.LobbyId),
                new List<Color> { Ws.Accent, Ws.Blue, Ws.Panel }), 12f, ScaleMode.ScaleAndCrop);
            // Der Beitritt-Block liegt unter dem Bild.
            float ty = vid.yMax + 16f;

            // Compatible also returns the English and German reasons shown in the red banner. An
            // incompatible lobby gets no join button on this page at all.
            var compatible = LorviNex.Online.LobbyBrowser.Compatible(l, out var reason, out var reasonDe);
            var hasMap = LorviNex.Online.LobbyBrowser.HasMap(l);
            var busy = JoinBusy;

            // Läuft die Runde schon, kommt ein Hinweis; der Beitritt bleibt erlaubt.
            if (compatible && LorviNex.Online.LobbyBrowser.IsRunning(l))
            {
                // Each banner call returns its own height, and the added 12 px keeps the spacing
                // before the next element. This notice only appears for compatible lobbies.
                ty += LobbyBanner(x, ty, mapW, Icon.Flag, Ws.Accent,
                    Loc.Tr("Die Runde läuft schon. Je nach Einstellung des Hosts spielst du sofort mit oder schaust bis zum Ende als Geist zu – ab der nächsten Runde bist du normal dabei.",
                           "The round is already running. Depending on the host’s setting you play right away or watch as a ghost until it ends – from the next round you’re in as usual.")) + 12f;
            }

            if (!compatible)
            {
                ty += LobbyBanner(x, ty, mapW, Icon.Cross, Ws.Red,
                    Loc.Tr(reason, reasonDe)) + 12f;
            }
            else if (l.HasCode)
            {
                // Private Lobby: zum Beitreten braucht es den Code – der Knopf führt direkt zur Code-Eingabe.
                ty += LobbyBanner(x, ty, mapW, Icon.Link, Ws.Accent,
                    Loc.Tr("Private Lobby – zum Beitreten brauchst du den Beitrittscode des Gastgebers.",
                           "Private lobby – you need the host’s join code to get in.")) + 12f;
                // The button is disabled while a join is running. It does not join; it switches to
                // the Code tab and closes the detail view.
                if (Button(new Rect(x, ty, mapW, 44f), Loc.Tr("Code eingeben", "Enter code"), Btn.Primary, Icon.Link, !busy, 15))
                {
                    Later(() =>
                    {
                        _lobbyTab = LobbyTab.Code;
                        _lbDetailId = "";
                        _lbDetail = null;
                        _scroll = Vector2.zero;
                    });
                }
                ty += 56f;
            }
            else
            {
                // Bin ich schon in einem eigenen Raum, kommt vor dem Beitritt ein Bestätigungs-Schritt
                // mit zwei Knöpfen nebeneinander.
                string lbl = JoinLabel(l, hasMap);
                // This is the second stage of the join button. The flag is set when the player
                // clicked join while already in an online room of their own.
                if (_lbConfirmLeave)
                {
                    ty += LobbyBanner(x, ty, mapW, Icon.Flag, Ws.Accent,
                        Loc.Tr("Du verlässt deinen Flughafen – deine Mitspieler bleiben ohne dich zurück.",
                               "You’ll leave your airport – your players stay behind without you.")) + 10f;
                    // Two buttons sit side by side with a 10 px gap; for mapW = 480 each is 235 px
                    // wide.
                    float hw2 = (mapW - 10f) * 0.5f;
                    if (Button(new Rect(x, ty, hw2, 42f), Loc.Tr("Verlassen & beitreten", "Leave & join"), Btn.Primary, Icon.Play, !busy, 14))
                    {
                        var pick = l;
                        // pick holds the lobby for the deferred closure. The flag is cleared
                        // before the join starts so the confirm row disappears.
                        Later(() => { _lbConfirmLeave = false; StartBrowserJoin(pick); });
                    }
                    if (Button(new Rect(x + hw2 + 10f, ty, hw2, 42f), Loc.Tr("Abbrechen", "Cancel"), Btn.Secondary, Icon.None, true, 14))
                    {
                        Later(() => { _lbConfirmLeave = false; });
                    }
                    ty += 54f;
                }
                else
                {
                    // Bei einer Expedition gibt es nichts zu holen – sie entsteht auf der Platte,
                    // also kein Download-Symbol.
                    bool exped = l.Map?.IsExpedition ?? false;
                    // The play icon appears when nothing has to be fetched, either because the map
                    // is present or because an expedition is assembled locally; otherwise the
                    // download icon shows.
                    if (Button(new Rect(x, ty, mapW, 46f), lbl, Btn.Primary, hasMap || exped ? Icon.Play : Icon.Download, !busy, 15))
                    {
                        var pick = l;
                        // ownRoom is read at click time. Offline-mode rooms don't count, so a
                        // player in offline mode joins directly without the confirm step.
                        bool ownRoom = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
                        Later(() => { if (ownRoom) _lbConfirmLeave = true; else StartBrowserJoin(pick); });
                    }
                    ty += 58f;
                }

                // The hint is chosen in order: map already present, then expedition, then a
                // regular download of the missing files.
                var g = hasMap ? Loc.Tr("Die Karte liegt schon auf diesem Rechner.", "The map is already on this computer.")
                    : (l.Map?.IsExpedition ?? false)
                        ? Loc.Tr("Die Expedition entsteht beim Beitritt auf deinem Rechner aus dem Plan des Hosts – fehlende Biome werden geladen und per SHA-256 geprüft.",
                                 "The expedition is assembled on your computer from the host’s plan when you join – missing biomes are downloaded and checked with SHA-256.")
                        : Loc.Tr("Geladen werden nur Dateien, die dir noch fehlen – jede wird per SHA-256 geprüft.",
                                 "Only files you don’t have yet are downloaded – each one is checked with SHA-256.");
                // The text is measured first so ty can advance by the wrapped text's real height.
                float cH = Height(STiny, g, mapW);
                Label(new Rect(x, ty, mapW, cH), g, STiny);
                ty += cH + 8f;
            }

            // The right column starts 28 px right of the image column, takes the remaining width,
            // and begins at the same y as the image.
            float py = y, px = x + mapW + 28f, pw = w - mapW - 28f;
            var map = new List<(string, string)>();
            if (l.Map != null && l.Map.IsExpedition)
            {
                // Eine Expedition hat keine Revision und keine Größe: statt dessen Titel,
                // Etappenzahl und Stand auf dem eigenen Rechner.
                map.Add((Loc.Tr("Expedition", "Expedition"), TerminalText.Esc(l.Map.Title.Length > 0 ? l.Map.Title : l.Map.Id)));
                map.Add((Loc.Tr("Etappen", "Stages"), l.Map.Stages.ToString()));
                map.Add((Loc.Tr("Auf diesem Rechner", "On this computer"), hasMap
                    ? Loc.Tr("vorhanden ✓", "yes ✓")
                    : Loc.Tr("entsteht beim Beitritt", "assembled on join")));
            }
            else if (l.Map != null && l.Map.Id.Length > 0)
            {
                map.Add((Loc.Tr("Karte", "Map"), TerminalText.Esc(l.Map.Title.Length > 0 ? l.Map.Title : l.Map.Id)));
                if (l.Map.Author.Length > 0) map.Add((Loc.Tr("Autor", "Author"), TerminalText.Esc(l.Map.Author)));
                map.Add((Loc.Tr("Revision", "Revision"), l.Map.Rev.ToString()));
                // The file count is appended only when it is above zero.
                map.Add((Loc.Tr("Größe", "Size"), LorviNex.Online.ByteText.Size(l.Map.Size) + (l.Map.Files > 0 ? Loc.Tr($" · {l.Map.Files} Dateien", $" · {l.Map.Files} files") : "")));
                // There are three states: present, missing but downloadable, or missing and not
                // downloadable.
                map.Add((Loc.Tr("Auf diesem Rechner", "On this computer"), hasMap ? Loc.Tr("vorhanden ✓", "yes ✓")
                    : l.Downloadable ? Loc.Tr("fehlt – wird geladen", "missing – will download") : Loc.Tr("fehlt, nicht ladbar", "missing, not downloadable")));
            }
            else map.Add((Loc.Tr("Karte", "Map"), Loc.Tr("noch keine gewählt", "none selected yet")));
            py += InfoBox("lbdmap", px, py, pw, Loc.Tr("Karte", "Map"), map) + 14f;

            // Players show as "3/8" when a maximum is known, otherwise as the bare count. Region
            // is uppercased, with the host ping appended only when it is above zero.
            var res = new List<(string, string)>
            {
                (Loc.Tr("Spieler", "Players"), l.MaxPlayers > 0 ? $"{l.Players}/{l.MaxPlayers}" : l.Players.ToString()),
                (Loc.Tr("Modus", "Mode"), LobbyModeLabel(l)),
                (Loc.Tr("Friendly Fire", "Friendly fire"), l.FriendlyFire ? Loc.Tr("an", "on") : Loc.Tr("aus", "off")),
                (Loc.Tr("Zustand", "State"), LobbyStateLabel(l)),
                (Loc.Tr("Region", "Region"), string.IsNullOrEmpty(l.Region) ? "–" : l.Region.ToUpperInvariant()
                    + (l.HostPingMs > 0 ? $" · {l.HostPingMs} ms" : "")),
                (Loc.Tr("Sichtbarkeit", "Visibility"), l.HasCode ? Loc.Tr("privat (Code)", "private (code)") : Loc.Tr("öffentlich", "public")),
            };
            py += InfoBox("lbdlobby", px, py, pw, Loc.Tr("Lobby", "Lobby"), res);
            return Mathf.Max(ty, py);
        }

        void StartBrowserJoin(LobbyInfo l)
        {
            // Demo entries only log and show a message; no join is started.
            if (LorviNex.Online.LobbyBrowser.IsDemo(l))
            {
                // Die Demo-Lobby ist nur ein Beispiel-Eintrag – kein Beitritt.
                Plugin.Trace("[Forge/Lobby] Browser: Demo-Zeile „" + l.Name + "“ angeklickt – kein Beitritt.");
                Say(Loc.Tr("Demo-Lobby", "Demo lobby"), false);
                return;
            }
            Plugin.Trace("[Forge/Lobby] Browser: Beitritt zu „" + l.Name + "“ (" + l.LobbyId + ") gestartet.");
            // An exception thrown while starting the flow is only written to the log. Nothing else
            // in this method reports it.
            try
            {
                LorviNex.Net.JoinFlow.FromBrowser(l);
            }
            catch (Exception ex)
            {
                // Fehlgeschlagener Start: Grund ins Log.
                Plugin.Trace("[Forge/Lobby] Browser: Beitritt fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Der Beitritts-Fortschritt als Karte: Schritt, Balken, Abbruch.
        /// </summary>
        float DrawJoinProgress(float x, float y, float w)
        {
            // Idle returns 0, which lets both pages add the result to y unconditionally.
            var st = LorviNex.Net.JoinFlow.Stage;
            if (st == LorviNex.Net.JoinStage.Idle) return 0f;
            var pr = LorviNex.Net.JoinFlow.Progress;
            // Failure is detected from either the stage or the progress object. InRoom counts as
            // finished, so only stages that are not failed, canceled or InRoom count as active.
            bool failed = st == LorviNex.Net.JoinStage.Failed || (pr != null && pr.Failed);
            bool canceled = st == LorviNex.Net.JoinStage.Canceled;
            bool active = !failed && !canceled && st != LorviNex.Net.JoinStage.InRoom;

            const float pad = Gap;
            float top = y;
            // A red tint at 16 % alpha marks a failed join. BoxBg and the BoxEnd call below share
            // the id "lbjoin" and bracket the card's drawn height.
            BoxBg("lbjoin", x, y, w, failed ? new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.16f) : Ws.Panel, 12f);
            y += 14f;
            // Schritt-Überschrift
            string head = pr != null ? pr.StepText() : "";
            // Text from the progress object takes priority; the generic stage label is only the
            // fallback.
            if (string.IsNullOrEmpty(head)) head = JoinStageLabel(st);
            IconAt(new Rect(x + pad, y + 3f, pad, pad),
                failed ? Icon.Warn : st == LorviNex.Net.JoinStage.InRoom ? Icon.Check : Icon.Download,
                failed ? Ws.Red : Ws.Accent);
            Label(new Rect(x + 46f, y, w - 200f, 24f),
                Loc.Tr("Beitritt: ", "Joining: ") + head, St(F.Body, 15, Ws.Text, TextAnchor.MiddleLeft, false, true));
            // Cancel is offered only while the join is active, and JoinFlow.Cancel itself is
            // handed to Later.
            if (active && Button(new Rect(x + w - 146f, y - 4f, 130f, 32f), Loc.Tr("Abbrechen", "Cancel"),
                    Btn.Secondary, Icon.Cross, true, 13)) Later(LorviNex.Net.JoinFlow.Cancel);
            y += 30f;
            // Leiste – nur wenn ein Fortschritt vorliegt und der Beitritt läuft
            if (pr != null && active)
            {
                // Once any progress exists, the fill is drawn at least 8 px wide. For example, 1 %
                // of a 600 px bar is 6 px, which is drawn as 8 px.
                float f = Mathf.Clamp01(pr.Fraction01);
                var bar = new Rect(x + pad, y, w - pad * 2f, 8f);
                Fill(bar, Ws.Inset, 4f);
                if (f > 0f) Fill(new Rect(bar.x, bar.y, Mathf.Max(8f, bar.width * f), bar.height), Ws.Accent, 4f);
                y += 16f;
            }
            // Textzeilen (Details, Fehler) – gemessen, damit BoxEnd die Höhe kennt.
            string detail = pr != null ? pr.DetailText() : "";
            if (!string.IsNullOrEmpty(detail))
            {
                var s = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true);
                float h = Height(s, detail, w - pad * 2f);
                Label(new Rect(x + pad, y, w - pad * 2f, h), detail, s);
                y += h + 4f;
            }
            string err = pr != null ? pr.ErrorText() : "";
            // The progress object's error text comes first. JoinFlow.Error is used only when the
            // join has failed and no such text exists.
            if (string.IsNullOrEmpty(err) && failed) err = LorviNex.Net.JoinFlow.Error;
            if (!string.IsNullOrEmpty(err))
            {
                var s = St(F.Body, 13, Ws.Red, TextAnchor.UpperLeft, true);
                float h = Height(s, err, w - pad * 2f);
                Label(new Rect(x + pad, y, w - pad * 2f, h), err, s);
                y += h + 4f;
            }
            y += 12f;
            BoxEnd("lbjoin", top, y);
            // The returned height includes a 14 px gap below the card.
            return (y - top) + 14f;
        }

        /// <summary>Die Schrittzeile, solange der Fortschritt keinen eigenen Text liefert.</summary>
        static string JoinStageLabel(LorviNex.Net.JoinStage s)
        {
            switch (s)
            {
                case LorviNex.Net.JoinStage.Resolving: return Loc.Tr("frage die Lobby beim Server an …", "asking the server about the lobby …");
                case LorviNex.Net.JoinStage.Downloading: return Loc.Tr("lade die Karte …", "downloading the map …");
                case LorviNex.Net.JoinStage.Leaving: return Loc.Tr("verlasse den eigenen Raum …", "leaving your own room …");
                case LorviNex.Net.JoinStage.Connecting: return Loc.Tr("verbinde mit dem Raum …", "connecting to the room …");
                case LorviNex.Net.JoinStage.InRoom: return Loc.Tr("im Raum ✓", "in the room ✓");
                case LorviNex.Net.JoinStage.Failed: return Loc.Tr("fehlgeschlagen", "failed");
                case LorviNex.Net.JoinStage.Canceled: return Loc.Tr("abgebrochen", "canceled");
                // Idle, and any stage not listed here, gives an empty line.
                default: return "";
            }
        }

        float DrawLobbyCode(float x, float y, float w)
        {
            SectionTitle(x, y, w, Loc.Tr("Mit Code beitreten", "Join with code"),
                Loc.Tr("Beitrittscode vom Gastgeber (Meine Lobby oder Pausenmenü)", "Join code from the host (My lobby or pause menu)"));
            y += 52f;

            y += DrawJoinProgress(x, y, w);

            float fw = Mathf.Min(360f, w - 190f);
            var ev = Event.current;
            // Enter is checked before Field runs, so the check sees the key event as it arrived.
            // It needs at least 4 characters, no lookup running, the code not yet checked, and
            // focus on the field named pmf_lobby_code. After a lookup, Enter does nothing until
            // the code changes, but the button still works.
            bool doit = _lbCode.Length >= 4 && !_lbCodeBusy && !_lbCodeChecked
                && ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Return
                && LorviNex.Editor.GuiFocus.Name() == "pmf_lobby_code";
            // Every edit passes through CleanCode, so _lbCode only ever holds the cleaned form.
            string nc = CleanCode(Field(new Rect(x, y, fw, 48f), _lbCode, "pmf_lobby_code", Loc.Tr("z. B. ABC123", "e.g. ABC123"), Icon.Link, 22));
            // Any change discards the previous result and the checked flag, so a lobby found for
            // an old code can't be joined under a new one.
            if (nc != _lbCode) { _lbCode = nc; _lbCodeInfo = null; _lbCodeError = null; _lbCodeChecked = false; }
            bool ok = _lbCode.Length >= 4;
            if (Button(new Rect(x + fw + 12f, y + 4f, 160f, 40f), _lbCodeBusy ? Loc.Tr("Sucht …", "Looking …") : Loc.Tr("Nachsehen", "Look up"), Btn.Secondary, Icon.Search, ok && !_lbCodeBusy, 14))
            {
                LookupCode();
            }
            if (doit) LookupCode();
            y += 60f;

            bool busy = JoinBusy;
            // There are three states: a lobby was found, the lookup ended in an error, or nothing
            // has been looked up yet.
            if (_lbCodeInfo != null)
            {
                y += LobbyRow(x, y, w, _lbCodeInfo, false) + 12f;
                bool compatible = LorviNex.Online.LobbyBrowser.Compatible(_lbCodeInfo, out var reason, out var reasonDe);
                bool hasMap = LorviNex.Online.LobbyBrowser.HasMap(_lbCodeInfo);
                var lbl = JoinLabel(_lbCodeInfo, hasMap);
                if (!compatible)
                {
                    y += LobbyBanner(x, y, w, Icon.Cross, Ws.Red,
                        Loc.Tr(reason, reasonDe)) + 12f;
                }
                // Join is enabled only for a compatible lobby and while no other join runs.
                if (Button(new Rect(x, y, Mathf.Min(420f, w), 46f), lbl, Btn.Primary, hasMap || (_lbCodeInfo.Map?.IsExpedition ?? false) ? Icon.Play : Icon.Download, compatible && !busy, 15))
                {
                    StartCodeJoin();
                }
                y += 58f;
            }
            else if (_lbCodeError != null)
            {
                // LookupCode also records 404 when the server returns no lobby, so "not found"
                // lands here and offers joining anyway.
                bool lobby404 = _lbCodeError.Status == 404;
                var why = lobby404
                    ? Loc.Tr("Zu diesem Code gibt es keine Peak-Workshop-Lobby. Du kannst trotzdem beitreten – fehlt dann die Karte, verlässt du den Raum beim Abflug.",
                             "There’s no Peak Workshop lobby for this code. You can still join – if the map is missing, you’ll leave the room on departure.")
                    : (Loc.Tr("Server nicht erreichbar: ", "Server unreachable: ") + LorviNex.Online.PmfApi.Text(_lbCodeError));
                y += LobbyBanner(x, y, w, lobby404 ? Icon.Info : Icon.Warn, lobby404 ? Ws.Blue : Ws.Red, why) + 12f;
                // Compatibility is unknown in this branch, so only a running join disables the
                // button.
                if (Button(new Rect(x, y, Mathf.Min(420f, w), 44f), Loc.Tr("Trotzdem beitreten", "Join anyway"), Btn.Secondary, Icon.Play, !busy, 14))
                {
                    StartCodeJoin();
                }
                y += 56f;
            }
            else
            {
                var tip = Loc.Tr("Der Code steht beim Gastgeber unter „Meine Lobby“ (groß, mit Kopieren) und im Pausenmenü. Private Lobbys findest du nur so. Fehlt dir die Karte, lädt sie sich vor dem Beitritt – du siehst Datei, Bytes, Tempo und Restzeit.",
                                 "The host finds the code under “My lobby” (large, with copy) and in the pause menu. Private lobbies can only be joined this way. If you don’t have the map, it downloads before you join – you’ll see file, bytes, speed and time left.");
                var s = St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true);
                float h = Height(s, tip, Mathf.Min(w, 820f));
                Label(new Rect(x, y, Mathf.Min(w, 820f), h), tip, s);
                y += h + 12f;
            }
            return y;
        }

        /// <summary>
        /// Uppercases, keeps only A–Z and 0–9, and cuts the result to 12 characters. For example,
        /// "abc-12 3" becomes "ABC123", and null or empty input gives "".
        /// </summary>
        static string CleanCode(string s) => string.IsNullOrEmpty(s) ? "" : new string(s.ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).Take(12).ToArray());

        void LookupCode()
        {
            // Only one lookup runs at a time, and nothing happens without a running OnlineRunner.
            if (_lbCodeBusy || OnlineRunner.Instance == null) return;
            // The code is captured so the callbacks can compare it with whatever the field holds
            // when the answer arrives.
            var code = _lbCode;
            _lbCodeBusy = true;
            _lbCodeInfo = null;
            _lbCodeError = null;
            OnlineRunner.Run(LobbyRegistry.ByCode(code,
                info =>
                {
                    // Busy is cleared before the staleness check, so even a discarded reply frees
                    // the Look up button and the guard in this method.
                    _lbCodeBusy = false;
                    if (code != _lbCode) return;                  // Code längst geändert – veraltete Antwort weg
                    _lbCodeChecked = true;
                    _lbCodeInfo = info;
                    // An empty answer is turned into a 404 error, so the page shows the "no lobby"
                    // notice with Join anyway.
                    if (info == null) _lbCodeError = new ApiError { Status = 404, Code = "not_found" };
                },
                err =>
                {
                    _lbCodeBusy = false;
                    if (code != _lbCode) return;
                    _lbCodeChecked = true;                        // Fehler zählt als nachgesehen
                    // A null error is replaced by an empty ApiError so the banner always has an
                    // object to read.
                    _lbCodeError = err ?? new ApiError();
                }));
            Plugin.Trace("[Forge/Lobby] Code-Beitritt: frage Code " + code + " beim Server an.");
        }

        void StartCodeJoin()
        {
            // Joins by the code text alone, not by _lbCodeInfo, which is why Join anyway works
            // without a found lobby.
            var code = _lbCode;
            Plugin.Trace("[Forge/Lobby] Code-Beitritt: Beitritt mit Code " + code + " gestartet.");
            try
            {
                LorviNex.Net.JoinFlow.FromCode(code);
            }
            catch (Exception ex)
            {
                Plugin.Trace("[Forge/Lobby] Code-Beitritt fehlgeschlagen: " + ex.Message);
            }
        }

        static GUIContent TC(string text)
        {
            // Caches one GUIContent per text, with null treated as "". Once more than 4096 entries
            // are held, the whole table is dropped instead of evicting single entries.
            text = text ?? "";
            GUIContent c;
            if (TextContents.TryGetValue(text, out c)) return c;
            if (TextContents.Count > 4096) TextContents.Clear();
            c = new GUIContent(text);
            TextContents[text] = c;
            return c;
        }

        /// <summary>
        /// The key holds the style together with its font, size, face, wrap, rich-text flag and
        /// width. A style changed in place after measuring therefore gets a fresh entry instead of
        /// an old size.
        /// </summary>
        static MeasureKey KeyOf(GUIStyle style, string text, float width) =>
            new MeasureKey
            {
                Style = style, Text = text ?? "", Font = style.font,
                Size = style.fontSize, Face = style.fontStyle, Wrap = style.wordWrap,
                Rich = style.richText, Width = width,
            };

        /// <summary>
        /// CalcSize misst jedes Mal neu – gemessen wird je Text und Stil nur einmal.
        /// </summary>
        static float MeasureCached(GUIStyle style, string text)
        {
            // A width of -1 marks single-line size measurements, keeping them apart from height
            // entries in the shared Measured table. That table is dropped once it holds more than
            // 8192 entries.
            var key = KeyOf(style, text, -1f);
            Vector2 sz;
            if (Measured.TryGetValue(key, out sz)) return sz.x;
            if (Measured.Count > 8192) Measured.Clear();
            sz = style.CalcSize(TC(text));
            Measured[key] = sz;
            return sz.x;
        }

        static float HeightCached(GUIStyle style, string text, float width)
        {
            var key = KeyOf(style, text, width);
            Vector2 sz;
            if (Measured.TryGetValue(key, out sz)) return sz.y;
            if (Measured.Count > 8192) Measured.Clear();
            float h = style.CalcHeight(TC(text), width);
            // The entry is stored as (width, h) so that a later hit on the same key returns the
            // height through .y.
            Measured[key] = new Vector2(width, h);
            return h;
        }

        /// <summary>Häufige Text-Umwandlungen (Großschrift, Escape, Farbe) laufen je Bild über
        /// dieselben Texte – je Text wird nur einmal umgewandelt.</summary>
        static string Cached(Dictionary<string, string> cache, string text, Func<string, string> make)
        {
            // This is shared by the text transforms below, each with its own table. A table is
            // dropped whole once it holds more than 2048 entries.
            text = text ?? "";
            string v;
            if (cache.TryGetValue(text, out v)) return v;
            if (cache.Count > 2048) cache.Clear();
            v = make(text);
            cache[text] = v;
            return v;
        }

        static string Upper(string text) => Cached(UpperTexts, text, t => t.ToUpperInvariant());

        static string EscC(string text) => Cached(EscTexts, text, t => TerminalText.Esc(t));

        /// <summary>
        /// Only the text is escaped, so the surrounding color tag still works as rich-text markup.
        /// </summary>
        static string MutedEsc(string text) => Cached(MutedTexts, text,
            t => "<color=#" + Ws.MutedHex + ">" + TerminalText.Esc(t) + "</color>");

        static string StripColorC(string text) => Cached(StrippedTexts, text, t => StripColor(t));

        static string CompactNumC(int n)
        {
            string v;
            // The same caching is applied per number, with the table dropped beyond 1024 entries.
            if (CompactNums.TryGetValue(n, out v)) return v;
            if (CompactNums.Count > 1024) CompactNums.Clear();
            v = CompactNum(n);
            CompactNums[n] = v;
            return v;
        }

        /// <summary>
        /// Ein nach Schlüssel gehaltener Text: neu gebaut nur, wenn sich Schlüssel oder Sprache ändern.
        /// </summary>
        string Txt(int id, long key, Func<long, string> make)
        {
            TxtEntry e;
            // The cached text is reused only when the key, Loc.Version and a non-null text all
            // match, so a language change rebuilds it. For example, id 3 built for key 42 is
            // rebuilt and replaced when called with key 43.
            if (_txt.TryGetValue(id, out e) && e.Key == key && e.Loc == Loc.Version && e.Text != null) return e.Text;
            var text = make(key);
            _txt[id] = new TxtEntry { Key = key, Loc = Loc.Version, Text = text };
            return text;
        }

        /// <summary>
        /// Die Texte einer Karte: neu gebaut, wenn sich der Stempel ändert oder sie älter als 2 s sind.
        /// </summary>
        CardText CardTextOf(object owner, long stamp, out bool build)
        {
            // One entry is kept per owner, and the table is dropped beyond 1024 owners.
            CardText c;
            if (!_cardTexts.TryGetValue(owner, out c))
            {
                if (_cardTexts.Count > 1024) _cardTexts.Clear();
                c = new CardText();
                _cardTexts[owner] = c;
            }
            float now = Time.unscaledTime;
            // build is true when the stamp changed, when the entry is older than 2 s of unscaled
            // time, or when Title was never filled. For example, an entry built at 10.0 s rebuilds
            // at 12.5 s. Stamp and time are set at once, so the caller must fill the texts
            // whenever build comes back true.
            build = c.Stamp != stamp || now - c.At > 2f || c.Title == null;
            if (build) { c.Stamp = stamp; c.At = now; }
            return c;
        }

        /// <summary>
        /// Methodengruppen allokieren bei jeder Umwandlung neu – die Delegaten werden einmal gehalten.
        /// </summary>
        Action<Rect, WorkshopLibrary.Entry> MapCardFn => _mapCardFn ?? (_mapCardFn = MapCard);
        /// <summary>
        /// Like MapCardFn, each delegate is created on first use and then reused from its field.
        /// </summary>
        Action<Rect, WorkshopAssets.Item> AssetCardFn => _assetCardFn ?? (_assetCardFn = AssetCard);
        Action<Rect, WorkshopItems.Entry> ItemCardFn => _itemCardFn ?? (_itemCardFn = ItemCard);

        /// <summary>
        /// Die Chip-Abfrage der Filterleiste: ein einziger Delegat, der Menge und Schlüssel aus den Feldern liest.
        /// </summary>
        Func<int, bool> ChipOn(HashSet<string> set, List<string> keys)
        {
            // A single delegate reads set and keys from fields, and each call repoints those
            // fields. A delegate obtained earlier therefore reads the latest pair, so it must be
            // used before the next ChipOn call. The int argument indexes keys.
            _chipOnSet = set;
            _chipOnKeys = keys;
            return _chipOnFn ?? (_chipOnFn = i => _chipOnSet.Contains(_chipOnKeys[i]));
        }

        /// <summary>
        /// Einschluss einer Kategorie setzen oder aufheben; eine Kategorie zählt nur in einem Lager.
        /// </summary>
        void ToggleIncl(FilterState f, string k) => Later(() => { if (!f.Cat.Remove(k)) { f.Cat.Add(k); f.CatOut.Remove(k); } f.page = 0; });

        /// <summary>
        /// This mirrors ToggleIncl: adding a key to CatOut removes it from Cat, and a second click
        /// removes it again. Every filter change here resets the page to 0.
        /// </summary>
        void ToggleExcl(FilterState f, string k) => Later(() => { if (!f.CatOut.Remove(k)) { f.CatOut.Add(k); f.Cat.Remove(k); } f.page = 0; });

        void ToggleIn(FilterState f, HashSet<string> set, string k) => Later(() => { if (!set.Remove(k)) set.Add(k); f.page = 0; });

        /// <summary>
        /// Choosing the active animation filter again clears it back to 0.
        /// </summary>
        void ToggleAnim(FilterState f, int anim) => Later(() => { f.Anim = f.Anim == anim ? 0 : anim; f.page = 0; });

        /// <summary>
        /// Besides clearing the filter, this also empties the search text.
        /// </summary>
        void ResetFilter(FilterState f) => Later(() => { f.Clear(); _search = ""; });

        void RemoveChip(FilterState f, Action remove) => Later(() => { remove(); f.page = 0; });

        void SetSort(FilterState f, Sort s) => Later(() => { f.Sort = s; f.page = 0; });

        /// <summary>Je Kategorie ein Farbton, einmal berechnet.</summary>
        static Color CategoryColor(string c)
        {
            // Null is treated as "", and the table is dropped beyond 512 categories.
            c = c ?? "";
            Color v;
            if (CategoryColors.TryGetValue(c, out v)) return v;
            if (CategoryColors.Count > 512) CategoryColors.Clear();
            v = CategoryColorOf(c);
            CategoryColors[c] = v;
            return v;
        }

        /// <summary>
        /// Schlüssel des sichtbaren Inhalts: Bereich, Seite, Auswahl und Reiter.
        /// </summary>
        (int, int, string, string, string, string, int) ContentKey()
        {
            // mineTab * 16 + lobbyTab packs both tabs into one int; for example, mineTab 2 and
            // lobbyTab 3 give 35. The packed values stay distinct while lobbyTab is below 16. Null
            // selection ids are valid tuple members.
            return ((int)_section, (int)_page, _map?.Id, _asset?.Id, _item?.Id, _npc?.Id, (int)_mineTab * 16 + (int)_lobbyTab);
        }
    }
}
