/*
 * Draws the lobby host box and its helpers for an immediate-mode GUI. The box shows the join code
 * with copy and invite buttons and the lobby-list state. The host gets an editor for a draft of
 * the lobby settings, which is applied through LobbyHost; other players see read-only rows. The
 * per-player kick/ban form, the ban list and the status tuples for player rows draw alongside it.
 * Form and draft state live in shared fields (_lbMod*, _lbDraft, _lbCopiedUntil) that persist
 * across frames. Button clicks pass closures to Later instead of acting inline, and the drawing
 * methods return the height they used so callers can stack them.
 */
using System;
using System.Linq;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel
    {
        //  ==============================================  the lobby host box (see LobbyHost)

        /// <summary>Kick / ban form for one player.</summary>
        private float LobbyModForm(float x, float y, float w, LobbyPeer p)
        {
            // The start position is kept so the method can return y - top, the total height this
            // form drew.
            float top = y;
            Fill(new Rect(x, y, w, 1f), Ws.LineSoft, 0f);
            y += 8f;
            // The name is clipped to 28 characters and escaped before it is placed inside the
            // localized sentence.
            string name = TerminalText.Esc(Clip(p.Name, 28));
            string info = _lbModBan
                ? Loc.Tr("„" + name + "“ bannen – gilt für alle deine Lobbys, bis du entbannst oder die Zeit abläuft.",
                         "Ban “" + name + "” – applies to all your lobbies until you unban them or the time runs out.")
                : Loc.Tr("„" + name + "“ aus der Lobby werfen – danach kann er wieder beitreten.",
                         "Remove “" + name + "” from the lobby – they can join again afterwards.");
            // The text is measured at the full width so y advances by the wrapped height, not by
            // one line.
            float ih = Height(STiny, info, w);
            Label(new Rect(x, y, w, ih), info, STiny);
            y += ih + 6f;

            // Duration chips appear only in ban mode; a kick takes no duration.
            if (_lbModBan)
            {
                var lens = new[]
                {
                    Loc.Tr("10 min", "10 min"), Loc.Tr("1 Stunde", "1 hour"), Loc.Tr("1 Tag", "1 day"),
                    Loc.Tr("7 Tage", "7 days"), Loc.Tr("Dauerhaft", "Permanent"),
                };
                // A chip is highlighted when BanMinutes at its index equals _lbModMinutes, so the
                // order of lens must match BanMinutes. A pick outside the array bounds, such as a
                // negative value, leaves the current duration unchanged.
                y += ChipFlow(new Rect(x, y, w, 60f), lens,
                              i => BanMinutes[i] == _lbModMinutes, out int pick);
                if (pick >= 0 && pick < BanMinutes.Length) _lbModMinutes = BanMinutes[pick];
                y += 6f;
            }

            // The id string keys the text field, so the typed reason stays with this field from
            // frame to frame.
            string typed = Field(new Rect(x, y, w, 32f), _lbModReason, "pmf_lobby_mod_reason",
                                 Loc.Tr("Grund (optional, sieht der Spieler)", "Reason (optional, shown to the player)"),
                                 Icon.Pencil);
            // The reason is cut to its first 120 characters, and a null result becomes an empty
            // string. For example, a 130-character entry keeps characters 0 to 119.
            _lbModReason = typed != null && typed.Length > 120 ? typed.Substring(0, 120) : (typed ?? "");
            y += 40f;

            // These values are copied into locals so the deferred closure uses what the form held
            // when the button was clicked.
            int actor = p.Actor; bool ban = _lbModBan; int minutes = _lbModMinutes; string reason = _lbModReason;
            string okLab = ban ? Loc.Tr("Bannen", "Ban") : Loc.Tr("Rauswerfen", "Remove");
            if (Button(new Rect(x, y, 150f, 34f), okLab, Btn.Danger, ban ? Icon.Cross : Icon.ChevR))
                Later(() =>
                {
                    // The player is looked up again by actor number when the action runs. If they
                    // have left the room, nothing is sent, but the form still resets.
                    var pl = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                    if (pl != null) { if (ban) LobbyBans.Ban(pl, reason, minutes); else LobbyBans.Kick(pl, reason); }
                    // Setting _lbModActor to -1 and clearing the reason closes the form; Cancel
                    // below performs the same reset.
                    _lbModActor = -1; _lbModReason = "";
                });
            if (Button(new Rect(x + 160f, y, 120f, 34f), Loc.Tr("Abbrechen", "Cancel"), Btn.Ghost))
                Later(() => { _lbModActor = -1; _lbModReason = ""; });
            y += 40f;
            // Returns the height used: 8 px top padding, the info text, the optional chips, the 40
            // px field row and the 40 px button row.
            return y - top;
        }

        //  ----------------------------------------------  bans list

        private float LobbyBanList(float x, float y, float w)
        {
            // With no bans the method draws nothing, not even the separator, and reports zero
            // height.
            var bans = LobbyBans.All;
            if (bans.Count == 0) return 0f;
            float top = y;
            Fill(new Rect(x, y, w, 1f), Ws.LineSoft, 0f); y += 10f;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Gebannt · " + bans.Count, "Banned · " + bans.Count));
            y += 22f;
            // Rows are sorted by name, ignoring case, and iterated over a list copy rather than
            // over LobbyBans.All directly.
            foreach (var b in bans.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList())
            {
                // Remaining returns the German remaining-time text and gives the English one
                // through the out parameter, so both can go to Loc.Tr.
                string left = LobbyBans.Remaining(b.Until, out string leftEn);
                string when = b.Permanent ? Loc.Tr("dauerhaft", "permanent") : Loc.Tr("noch " + left, leftEn + " left");
                // An empty name falls back to the SteamId. The reason is appended, clipped to 60
                // characters, only when it is non-empty.
                string line = TerminalText.Esc(Clip(b.Name.Length > 0 ? b.Name : b.SteamId, 28))
                    + "  ·  " + when + (string.IsNullOrEmpty(b.Reason) ? "" : "  ·  " + TerminalText.Esc(Clip(b.Reason, 60)));
                // The label stops 130 px short of the right edge to leave room for the 120 px
                // Unban button and a 10 px gap.
                Label(new Rect(x, y, w - 130f, 30f), line, St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
                // The closure captures this row's id, so each Unban button removes its own entry.
                string id = b.SteamId;
                if (Button(new Rect(x + w - 120f, y, 120f, 30f), Loc.Tr("Entbannen", "Unban"), Btn.Secondary, Icon.Check, true, 12))
                    Later(() => LobbyBans.Unban(id));
                // Each row advances 36 px: a 30 px row plus a 6 px gap.
                y += 36f;
            }
            return y - top;
        }

        //  ----------------------------------------------  status rows

        private float LobbyStatus(float x, float y, Icon icon, Color color, string text)
        {
            // Unlike the other helpers, this one returns the width drawn, not a height, so the
            // caller can place the next item on the same line.
            var st = St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft);
            float tw = Measure(st, text);
            float off = 0f;
            // When an icon is present, the text starts 19 px in: the 14 px icon plus a 5 px gap.
            // Icon.None gives no offset.
            if (icon != Icon.None) { IconAt(new Rect(x, y + 2f, 14f, 14f), icon, color); off = 19f; }
            Label(new Rect(x + off, y, tw + 4f, Gap), text, st);
            // The returned width leaves out the 4 px slack that is added to the label rect.
            return off + tw;
        }

        /// <summary>What we know about one player's mod (glyph / color / text).</summary>
        private static (Icon, Color, string) LobbyModState(LobbyPeer p)
        {
            // A player without the mod always gets a red cross, whatever their version.
            if (!p.HasMod) return (Icon.Cross, Ws.Red, Loc.Tr("ohne Peak Workshop", "no Peak Workshop"));
            // An empty Mod string is shown as the plain name "Peak Workshop".
            string v = p.Mod.Length > 0 ? TerminalText.Esc(p.Mod) : "Peak Workshop";
            // SameProtocol alone decides between green with the version text and red "other
            // version".
            return p.SameProtocol
                ? (Icon.Check, Ws.Green, v)
                : (Icon.Cross, Ws.Red, Loc.Tr("andere Fassung: " + v, "other version: " + v));
        }

        /// <summary>The status lamp + text for one player – only for active players who have the mod,
        /// everyone else shows nothing.</summary>
        private (Icon, Color, string) LobbyPeerState(LobbyPeer p)
        {
            // Icon.None with null text tells the caller to show nothing. Inactive players and
            // players without the mod always end here.
            if (p.Inactive || !p.HasMod) return (Icon.None, Ws.Muted, null);
            var phase = _lobbyRoom.Phase;
            // The session phase takes priority over map state: Loading first, then Running and
            // Ended, and only after that the map checks.
            if (phase == SessionPhase.Loading)
                return p.Built ? (Icon.Check, Ws.Green, Loc.Tr("gebaut", "built"))
                     : p.Load < 0 ? (Icon.Rotate, Ws.Muted, Loc.Tr("lädt …", "loading …"))
                     : (Icon.Rotate, Ws.Accent, Loc.Tr($"baut {p.Load} %", $"building {p.Load} %"));
            if (phase == SessionPhase.Running) return (Icon.Play, Ws.Green, Loc.Tr("in der Runde", "in the round"));
            if (phase == SessionPhase.Ended) return (Icon.Flag, Ws.Muted, Loc.Tr("Runde vorbei", "round over"));
            // Without a map in the room, map readiness has no meaning, so nothing is shown.
            if (!_lobbyRoom.HasMap) return (Icon.None, Ws.Muted, null);
            // For Missing, a Download value from 0 to 99 shows progress and -1 shows failure. Any
            // other value, such as 100 or -2, shows "map missing".
            return p.Map switch
            {
                PeerMap.Ready => (Icon.Check, Ws.Green, Loc.Tr("Karte da", "has the map")),
                PeerMap.Missing =>
                    p.Download >= 0 && p.Download < 100
                        ? (Icon.Download, Ws.Accent, Loc.Tr($"lädt Karte {p.Download} %", $"downloading map {p.Download} %"))
                        : p.Download == -1
                            ? (Icon.Cross, Ws.Red, Loc.Tr("Download fehlgeschlagen", "download failed"))
                            : (Icon.Cross, Ws.Red, Loc.Tr("Karte fehlt", "map missing")),
                PeerMap.Checking => (Icon.Rotate, Ws.Muted, Loc.Tr("prüft die Karte …", "checking the map …")),
                _ => (Icon.None, Ws.Muted, null),
            };
        }

        //  ----------------------------------------------  settings box editor (host's draft)

        private static LobbySettings CopySettings(LobbySettings s) =>
            s == null ? new LobbySettings()
                : new LobbySettings
                {
                    Visibility = s.Visibility, Name = s.Name ?? "", MaxPlayers = s.MaxPlayers,
                    LateMode = s.LateMode, StartTogether = s.StartTogether, KickNoModSeconds = s.KickNoModSeconds,
                };

        /// <summary>
        /// Modes are compared after Normalize. Any normalized value other than "play" or "closed"
        /// gets the ghost label.
        /// </summary>
        private static string LateLabel(string mode) => LateJoin.Normalize(mode) switch
        {
            "play" => Loc.Tr("spielen sofort mit", "play right away"),
            "closed" => Loc.Tr("gesperrt", "locked"),
            _ => Loc.Tr("schauen als Geist zu", "spectate as ghost"),
        };

        /// <summary>
        /// Two settings match only when neither is null and visibility, name (with null equal to
        /// empty), max players and normalized late mode are equal. StartTogether and
        /// KickNoModSeconds are not compared, and a null live value never matches the draft.
        /// </summary>
        private static bool SameSettings(LobbySettings a, LobbySettings b)
            => a != null && b != null
               && a.Visibility == b.Visibility && (a.Name ?? "") == (b.Name ?? "")
               && a.MaxPlayers == b.MaxPlayers && LateJoin.Normalize(a.LateMode) == LateJoin.Normalize(b.LateMode);

        /// <summary>
        /// Edits s in place and returns the height used. The id suffixes the name field key so
        /// separate editors do not share a text field.
        /// </summary>
        private float LobbySettingsEditor(float x, float y, float w, LobbySettings s, string id)
        {
            float top = y;
            //  visibility
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Sichtbarkeit", "Visibility")); y += 20f;
            // Chip 0 is selected when Visibility is "pub", and chip 1 for any other value.
            y += ChipFlow(new Rect(x, y, w, 80f),
                new[] { Loc.Tr("Öffentlich", "Public"), Loc.Tr("Privat (nur mit Code)", "Private (code only)") },
                i => (i == 0) == (s.Visibility == "pub"), out int vis);
            // A vis of -1 or any other value leaves Visibility as it is.
            if (vis == 0) s.Visibility = "pub";
            else if (vis == 1) s.Visibility = "priv";
            y += 6f;
            string vh = s.Visibility == "pub"
                ? Loc.Tr("Steht in der Lobby-Liste; jeder mit Peak Workshop kann beitreten.", "Listed in the lobby browser; anyone with Peak Workshop can join.")
                : Loc.Tr("Nicht in der Liste – nur wer den Beitrittscode hat oder eingeladen wird, kommt hinein.", "Not listed – only people with the join code or an invite get in.");
            float vih = Height(STiny, vh, w);
            Label(new Rect(x, y, w, vih), vh, STiny); y += vih + 12f;

            //  name
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Name der Lobby", "Lobby name")); y += 20f;
            // Reading NickName is wrapped in a try block; if it throws, the placeholder is built
            // from an empty nick.
            string nick = ""; try { nick = PhotonNetwork.NickName ?? ""; } catch { }
            string ph = Loc.Tr("Lobby von " + TerminalText.Esc(nick), TerminalText.Esc(nick) + "’s lobby");
            string nm = Field(new Rect(x, y, w, 34f), s.Name, "pmf_lobby_name_" + id, ph, Icon.Pencil);
            // The lobby name is capped at 48 characters, and a null field result becomes an empty
            // string.
            s.Name = nm != null && nm.Length > 48 ? nm.Substring(0, 48) : (nm ?? "");
            y += 46f;

            //  max players
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Max. Spieler", "Max. players")); y += 20f;
            // The minus button stops at 1, and the plus button below stops at 16.
            if (IconButton(new Rect(x, y, 34f, 34f), Icon.ChevL, Btn.Secondary)) s.MaxPlayers = Mathf.Max(1, s.MaxPlayers - 1);
            Label(new Rect(x + 40f, y, 110f, 34f), TmCount(s.MaxPlayers, "Spieler", "Spieler", "player", "players"),
                  St(F.Body, 15, Ws.Text, TextAnchor.MiddleCenter, false, true));
            if (IconButton(new Rect(x + 156f, y, 34f, 34f), Icon.ChevR, Btn.Secondary)) s.MaxPlayers = Mathf.Min(16, s.MaxPlayers + 1);
            // This clamp also corrects values that came in out of range, so a draft holding 20 is
            // shown and saved as 16.
            s.MaxPlayers = Mathf.Clamp(s.MaxPlayers, 1, 16);
            // The quick-pick chips start at 204 px, after the 190 px stepper row and a 14 px gap.
            float qx = x + 204f;
            foreach (int q in new[] { 4, 8, 12, 16 })
            {
                string lab = q.ToString();
                float qw = ChipWidth(lab);
                // A chip that would run past the right edge is skipped along with all chips after
                // it, so narrow boxes show fewer presets.
                if (qx + qw > x + w) break;
                if (Chip(new Rect(qx, y + 4f, qw, 26f), lab, s.MaxPlayers == q)) s.MaxPlayers = q;
                qx += qw + 6f;
            }
            y += 42f;

            //  late joiners
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Nachzügler während der Runde", "Late joiners during a round")); y += 20f;
            // modes and labs are parallel arrays; the chip at index i writes modes[i].
            var modes = new[] { "ghost", "play", "closed" };
            var labs = new[] { Loc.Tr("Zuschauen als Geist", "Spectate as ghost"), Loc.Tr("Direkt mitspielen", "Play right away"), Loc.Tr("Gesperrt", "Locked") };
            // The current mode is normalized before it is compared, so a stored value that
            // normalizes to a known mode still highlights the right chip.
            string cur = LateJoin.Normalize(s.LateMode);
            y += ChipFlow(new Rect(x, y, w, 80f), labs, i => modes[i] == cur, out int li);
            if (li >= 0 && li < modes.Length) s.LateMode = modes[li];
            y += 6f;
            // The hint is chosen from the mode after any chip click in this frame, so it updates
            // at once.
            string lh = LateJoin.Normalize(s.LateMode) switch
            {
                "play" => Loc.Tr("Wer während der Runde kommt, spielt sofort mit (im Koop bei den anderen, bei „Jeder gegen jeden“ am Spawn). Bei Team-Karten schaut er als Geist zu – ein Team bekommt er erst am Flughafen.",
                                 "Players who join mid-round play right away (co-op: next to the others, free for all: at a spawn). On team maps they spectate as a ghost – they get a team back at the airport."),
                "closed" => Loc.Tr("Ab dem Abflug kommt niemand mehr herein; die Lobby steht als „LÄUFT · ZU“ in der Liste.",
                                   "Nobody can join after departure; the lobby shows as “RUNNING · CLOSED” in the list."),
                _ => Loc.Tr("Wer während der Runde kommt, schwebt als Geist mit und schaut zu. Eine Statue holt ihn zurück wie in Vanilla (nicht in Team-Runden); sonst spielt er ab der nächsten Runde am Flughafen normal mit (und bekommt dort ein Team).",
                            "Players who join mid-round float along as a ghost and watch. A statue brings them back like in vanilla (not in team rounds); otherwise they play normally from the next round at the airport (and get a team there)."),
            };
            // The hint height is measured at full width so the editor's returned height includes
            // the wrapped text.
            float lih = Height(STiny, lh, w);
            Label(new Rect(x, y, w, lih), lh, STiny); y += lih + 12f;

            return y - top;
        }

        /// <summary>
        /// Lays out two columns, the join code on the left and the list and settings on the right,
        /// and returns the taller column's height plus padding.
        /// </summary>
        private float DrawLobbyHostBox(float x, float y, float w)
        {
            float top = y;
            BoxBg("lobbyhost", x, y, w, null);
            y += Gap;

            // The join code is the Photon room name. If there is no room, or reading it throws,
            // the code is empty and shown as a dash.
            string code = ""; try { code = PhotonNetwork.CurrentRoom?.Name ?? ""; } catch { }
            // The left column is 34 % of the width, clamped to 260–380 px. For example, w = 1000
            // gives 340 px, and w = 600 gives 260 px.
            float leftW = Mathf.Clamp(w * 0.34f, 260f, 380f);
            float lx = x + 20f, ly = y;

            //  join code box
            Caps(new Rect(lx, ly, leftW, 16f), Loc.Tr("Beitrittscode", "Join code")); ly += Gap;
            // When the lobby is shut, the code turns muted, gets a line through it, and the copy
            // and invite buttons are disabled.
            bool shut = LobbyHost.Shut;
            Label(new Rect(lx, ly, leftW, 52f), code.Length > 0 ? TerminalText.Esc(code) : "–",
                  St(F.Title, 40, shut ? Ws.Muted : Ws.Accent, TextAnchor.MiddleLeft, false, true));
            if (shut && code.Length > 0)      //  struck through – the code no longer works
            {
                // The strike line is as wide as the measured code plus 12 px, capped at the column
                // width. It is drawn 26 px down, halfway through the 52 px label.
                float cw = Mathf.Min(leftW, Measure(St(F.Title, 40, Ws.Muted), TerminalText.Esc(code)) + 12f);
                Fill(new Rect(lx, ly + 26f, cw, 3f), Ws.Muted, 1f);
            }
            ly += 58f;
            // The "Copied" feedback lasts 2 seconds of unscaled time, so it still expires while
            // the game's time scale is paused.
            bool cp = Time.unscaledTime < _lbCopiedUntil;
            if (Button(new Rect(lx, ly, 124f, 34f), cp ? Loc.Tr("Kopiert ✓", "Copied ✓") : Loc.Tr("Kopieren", "Copy"),
                       Btn.Secondary, cp ? Icon.Check : Icon.Copy, enabled: code.Length > 0 && !shut))
            {
                GUIUtility.systemCopyBuffer = code;
                _lbCopiedUntil = Time.unscaledTime + 2f;
                Plugin.Trace("[Forge/Lobby] Beitrittscode in die Zwischenablage kopiert.");
            }
            if (Button(new Rect(lx + 132f, ly, Mathf.Max(120f, leftW - 132f), 34f), Loc.Tr("Freunde einladen", "Invite friends"),
                       Btn.Blue, Icon.Person, enabled: !shut))
                Later(InviteFriends);
            ly += 44f;
            string codeHint = shut
                ? Loc.Tr("Lobby geschlossen – der Code gilt nicht mehr.", "Lobby closed – the code no longer works.")
                : Loc.Tr("Mitspieler geben den Code unter MEHRSPIELER › Mit Code beitreten ein.", "Players enter the code under MULTIPLAYER › Join with code.");
            float cih = Height(STiny, codeHint, leftW);
            Label(new Rect(lx, ly, leftW, cih), codeHint, STiny); ly += cih;

            //  right: room list + edit + close
            float rx = lx + leftW + 28f, rw = x + w - 20f - rx;
            float ry = y;
            Caps(new Rect(rx, ry, rw, 16f), Loc.Tr("Lobby-Liste", "Lobby list"));
            ry += 20f;
            var (lIcon, lCol, lTxt) = RegistryState();
            var lStyle = St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, true);
            // The row is at least 24 px tall, and the 16 px icon is centred vertically against the
            // possibly wrapped text.
            float lh = Mathf.Max(24f, Height(lStyle, lTxt, rw - 26f));
            IconAt(new Rect(rx, ry + (lh - 16f) * 0.5f, 16f, 16f), lIcon, lCol);
            Label(new Rect(rx + 26f, ry, rw - 26f, lh), lTxt, lStyle);
            ry += lh + 12f;

            if (_lobbyHost)
            {
                var live = LobbyHost.Settings;
                // The draft is created once and then kept across frames. Setting it to null,
                // through Discard or closing, makes it reseed on the next draw.
                if (_lbDraft == null)
                {
                    // The draft is seeded from the live settings, falling back to the pending
                    // ones.
                    _lbDraft = CopySettings(live ?? LobbyHost.Pending);
                    // When neither live nor pending settings exist, max players starts at the
                    // room's value, or 8 if there is no room, clamped to 1–16.
                    if (live == null && LobbyHost.Pending == null)        //  first visit: default 8
                        try { _lbDraft.MaxPlayers = Mathf.Clamp(PhotonNetwork.CurrentRoom?.MaxPlayers ?? 8, 1, 16); } catch { }
                }
                ry += LobbySettingsEditor(rx, ry, rw, _lbDraft, "host");
                bool open = LobbyHost.Open;
                // A closed lobby can always be opened. An open lobby enables Apply only when the
                // draft differs from the live settings.
                bool dirty = !open || !SameSettings(_lbDraft, live);
                string openLab = open ? Loc.Tr("Übernehmen", "Apply") : Loc.Tr("Lobby öffnen", "Open lobby");
                if (Button(new Rect(rx, ry, 170f, 36f), openLab, Btn.Primary, open ? Icon.Check : Icon.Plus, dirty, 14))
                {
                    // A copy is taken at click time so edits made before the deferred action runs
                    // do not change what gets applied.
                    var snap = CopySettings(_lbDraft);
                    Later(() =>
                    {
                        try
                        {
                            // Open is checked again when the action runs, to choose between Apply
                            // and OpenLobby. Any exception is caught and traced instead of
                            // escaping the deferred call.
                            if (LobbyHost.Open) LobbyHost.Apply(snap); else LobbyHost.OpenLobby(snap);
                            Plugin.Trace($"[Forge/Lobby] Einstellungen: {(snap.Visibility == "pub" ? "öffentlich" : "privat")}, Name „{snap.Name}“, bis {snap.MaxPlayers} Spieler.");
                        }
                        catch (Exception e) { Plugin.Trace("[Forge/Lobby] Einstellungen übernehmen fehlgeschlagen: " + e.Message); }
                    });
                }
                // Discard appears only when there are unapplied changes to an open lobby. Dropping
                // the draft reseeds it from the live settings.
                if (open && dirty && Button(new Rect(rx + 180f, ry, 130f, 36f), Loc.Tr("Verwerfen", "Discard"), Btn.Ghost))
                    Later(() => { _lbDraft = null; });

                // While the lobby is dissolving, the close button is disabled and relabelled, and
                // the explanation below is shown.
                bool closed = LobbyHost.Dissolving;                      //  already being dissolved – locked
                if (Button(new Rect(rx + rw - 180f, ry, 180f, 36f), closed ? Loc.Tr("Wird geschlossen …", "Closing …") : Loc.Tr("Lobby schließen", "Close lobby"),
                           Btn.Danger, Icon.Cross, enabled: !closed))
                    Later(AskCloseLobby);
                ry += 44f;

                if (closed)
                {
                    string cmsg = Loc.Tr("Lobby wird geschlossen – alle Spieler werden entfernt, danach geht es für dich zurück ins Hauptmenü.",
                                         "Closing the lobby – all players are being removed, then you return to the main menu.");
                    float cmh = Height(STiny, cmsg, rw);
                    Label(new Rect(rx, ry, rw, cmh), cmsg, STiny);
                    ry += cmh + 8f;
                }
            }
            else
            {
                // Non-hosts see read-only values from three sources: visibility from
                // LobbyHost.Settings, max players from the Photon room and late mode from
                // SessionState.
                var live = LobbyHost.Settings;
                int maxp = 0; try { maxp = PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0; } catch { }
                var rows = new[]
                {
                    (Loc.Tr("Sichtbarkeit", "Visibility"), live == null ? "–" : live.Visibility == "pub"
                        ? Loc.Tr("öffentlich", "public") : Loc.Tr("privat (Code)", "private (code)")),
                    (Loc.Tr("Max. Spieler", "Max. players"), maxp > 0 ? maxp.ToString() : "–"),
                    (Loc.Tr("Nachzügler", "Late joiners"), LateLabel(SessionState.Room.LateMode)),
                };
                foreach (var (k, v) in rows)
                {
                    Label(new Rect(rx, ry, rw * 0.45f, 22f), k, St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
                    Label(new Rect(rx + rw * 0.45f, ry, rw * 0.55f, 22f), v, St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
                    ry += 24f;
                }
            }
            // The box ends 16 px below whichever column is taller.
            y = Mathf.Max(ly, ry) + 16f;
            BoxEnd("lobbyhost", top, y);
            return y - top;
        }

        private void AskCloseLobby()
        {
            // Other players means PlayerCount minus one, never below 0. A missing room, or an
            // exception, gives 0, and then the sentence about removed players is left out.
            int others = 0;
            try { others = Math.Max(0, (PhotonNetwork.CurrentRoom?.PlayerCount ?? 1) - 1); } catch { }
            // Any phase other than the enum's default value counts as a running round and adds the
            // sentence about ending it.
            bool inRound = SessionState.Room.Phase != default(SessionPhase);
            AskConfirm(new ConfirmDlg
            {
                Key = "lobby:close", OkIcon = Icon.Cross,
                TitleDe = "Lobby schließen?", TitleEn = "Close lobby?",
                BodyDe = (others > 0 ? $"Alle {others} Mitspieler werden aus der Lobby entfernt und landen im Hauptmenü. " : "")
                         + "Die Lobby verschwindet aus der Liste, der Beitrittscode gilt nicht mehr, und du gehst ebenfalls zurück ins Hauptmenü."
                         + (inRound ? " Die laufende Runde endet damit für alle." : ""),
                BodyEn = (others > 0 ? $"All {others} other players are removed from the lobby and sent to the main menu. " : "")
                         + "The lobby disappears from the list, the join code stops working, and you return to the main menu as well."
                         + (inRound ? " This ends the current round for everyone." : ""),
                OkDe = "Lobby schließen", OkEn = "Close lobby",
                OnOk = _ => { _lbDraft = null; LobbyHost.DissolveLobby(); },
            });
        }
    }
}
