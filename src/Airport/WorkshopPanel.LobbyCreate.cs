/*
 * Draws the lobby part of the airport workshop panel with Unity's immediate-mode GUI: the
 * lobby-list status line, the Steam invite dialog, the guest's own map download banner, the
 * create-lobby form and the teams-and-rules editor. Each draw method takes a position and width
 * and returns a vertical extent, so callers can stack sections; DrawLobbyCreate returns the new
 * absolute y, while the others return a height. Button clicks are handed to Later instead of
 * acting mid-draw. The create form keeps its working settings in _lbCreate across frames, and rule
 * edits change the passed TeamConfig and push it through TeamState.HostSetConfig.
 */
using System;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>Der Workshop-Bereich des Flughafens: Lobby-Erstellung, eigener Karten-Download, Teams und Regeln.</summary>
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>Symbol, Farbe und Text zum Stand der Anmeldung in der Lobby-Liste.</summary>
    private (Icon, Color, string) RegistryState()
    {
        var err = LobbyRegistry.LastError;
        var s = LobbyHost.Settings;
        var pub = s != null && s.Visibility == "pub";
        // Guests get only two answers: whether the host has a lobby at all (no lobby id and no
        // settings) or that visibility is the host's choice. Registry errors and registration
        // progress are shown to the host only.
        if (!_lobbyHost)
        {
            if (LobbyRegistry.LobbyId.Length <= 0 && s == null)
                return (Icon.Eye, Ws.Muted, Loc.Tr("Der Gastgeber hat keine Peak-Workshop-Lobby geöffnet.",
                    "The host hasn’t opened a Peak Workshop lobby."));
            return (Icon.Eye, Ws.Muted, Loc.Tr("Die Sichtbarkeit bestimmt der Gastgeber.", "The host decides the visibility."));
        }
        // A registry error wins over everything below, even when a lobby id is still set.
        if (err != null)
        {
            // If the server text is empty, the message falls back to "unreachable" for offline
            // failures and otherwise to the HTTP-style status, e.g. "error 503".
            var msg = PmfApi.Text(err);
            if (string.IsNullOrEmpty(msg))
                msg = err.Offline ? Loc.Tr("Server nicht erreichbar", "server unreachable")
                    : Loc.Tr($"Fehler {err.Status}", $"error {err.Status}");
            return (Icon.Cross, Ws.Red, Loc.Tr("Nicht in der Lobby-Liste: ", "Not in the lobby list: ") + msg +
                Loc.Tr(" – der Beitrittscode und Steam-Einladungen gehen trotzdem.", " – the join code and Steam invites still work."));
        }
        // A lobby id means registration succeeded. pub is false when Settings is null, so a
        // registered lobby without settings reads as private.
        if (LobbyRegistry.LobbyId.Length > 0)
        {
            if (!pub) return (Icon.Check, Ws.Green, Loc.Tr("Beim Server angemeldet – privat, nur mit Code auffindbar.",
                "Registered with the server – private, only findable by code."));
            return (Icon.Check, Ws.Green, Loc.Tr("Steht in der öffentlichen Lobby-Liste.", "Listed in the public lobby browser."));
        }
        // Ohne Eintrag: entweder wirklich zu (abgemeldet) oder die Anmeldung geht gerade raus.
        if (!LobbyHost.Open && LobbyHost.Shut)
            return (Icon.Cross, Ws.Muted, Loc.Tr("Geschlossen – abgemeldet, niemand Neues kann beitreten.",
                "Closed – unregistered, nobody new can join."));
        // Neither open nor shut means the host has not asked to register yet. Open with no id and
        // no error means the request is still in flight.
        if (!LobbyHost.Open)
            return (Icon.Upload, Ws.Muted, Loc.Tr("Noch nicht angemeldet – „Lobby öffnen“ trägt sie beim Server ein.",
                "Not registered yet – “Open lobby” registers it with the server."));
        return (Icon.Rotate, Ws.Accent, Loc.Tr("Wird beim Server angemeldet …", "Registering with the server …"));
    }

    /// <summary>
    /// Opens the Steam overlay only when InSteamLobby fills sid. Any exception is only traced, so a
    /// failing Steam call does not break the GUI pass.
    /// </summary>
    private static void InviteFriends()
    {
        var sid = default(Steamworks.CSteamID);
        try
        {
            if (GameHandler.GetService<SteamLobbyHandler>().InSteamLobby(ref sid))
            {
                Steamworks.SteamFriends.ActivateGameOverlayInviteDialog(sid);
                Plugin.Trace("[Forge/Lobby] Steam-Einladungsdialog geöffnet.");
            }
            else
                Plugin.Trace("[Forge/Lobby] Freunde einladen: keine Steam-Lobby – Einladung nicht möglich.");
        }
        catch (Exception e) { Plugin.Trace("[Forge/Lobby] Freunde einladen fehlgeschlagen: " + e.Message); }
    }

    /// <summary>Fortschritt des eigenen Karten-Downloads beim Gast; beim Gastgeber und ohne laufenden Download nichts.</summary>
    private float DrawOwnDownload(float x, float y, float w)
    {
        // Returning 0 reserves no space, so the banner simply vanishes for the host, with no job,
        // or once it is done or cancelled.
        if (_lobbyHost) return 0;
        var job = MapDownloader.Current;
        if (job == null || job.State == JobState.Done || job.State == JobState.Canceled) return 0;
        var tp = job.Progress;
        // Failure can come from the job state or from the progress record itself.
        var failed = job.State == JobState.Failed || tp.Failed;
        var txt = Loc.Tr("Deine Karte: ", "Your map: ") + tp.StepText();
        var detail = tp.DetailText();
        if (!string.IsNullOrEmpty(detail)) txt += "\n" + detail;
        var err = tp.ErrorText();
        // job.Error is used only when the progress has no error text of its own and the download
        // failed.
        if (string.IsNullOrEmpty(err) && failed) err = job.Error;
        if (!string.IsNullOrEmpty(err)) txt += "\n" + err;
        var h = LobbyBanner(x, y, w, failed ? Icon.Cross : Icon.Download, failed ? Ws.Red : Ws.Accent, txt);
        if (!failed)
        {
            // The bar sits inside the banner: 50 px from the left, 16 px from the right, 8 px
            // above the bottom, 4 px tall. With w = 600 and a fraction of 0.25 the bar is 534 px
            // and the fill 133.5 px. The 4 px minimum keeps any nonzero progress visible.
            var f = Mathf.Clamp01(job.Fraction01);
            var bar = new Rect(x + 50f, y + h - 8f, w - 66f, 4f);
            Fill(bar, Ws.Inset, 2f);
            if (f > 0) Fill(new Rect(bar.x, bar.y, Mathf.Max(4f, bar.width * f), bar.height), Ws.Accent, 2f);
        }
        // The extra 16 px is the gap before the next section.
        return h + 16f;
    }

    // ---------- Lobby erstellen ----------

    private float DrawLobbyCreate(float x, float y, float w)
    {
        // While a map is being picked, the map browser replaces the whole form, and its height is
        // added to y.
        if (_lbPick) return y + DrawLobbyMapBrowser(x, y, w, create: true);
        // Inhalt höchstens 760 px breit, mittig.
        var cw = Mathf.Min(760f, w);
        // With w = 1000, cw is 760 and left is x + 120, which centres the content.
        var left = x + Mathf.Round((w - cw) * 0.5f);
        y += 6f;
        Label(new Rect(left, y, cw, 42f), Loc.Tr("LOBBY ERSTELLEN", "CREATE LOBBY"), St(F.Title, 32, Ws.Text, TextAnchor.MiddleCenter));
        y += 44f;
        Label(new Rect(left, y, cw, 24f), Loc.Tr("bis 16 Spieler – alle spielen dieselbe Karte", "up to 16 players – everyone plays the same map"),
            St(F.Hand, 19, Ws.Accent, TextAnchor.MiddleCenter));
        y += 40f;
        y += CreateSteps(left, y, cw) + 24f;
        var box0 = y;
        BoxBg("lobbycreate", left, y, cw, null, 12);
        var iw = left + 30f;
        var xx = cw - 60f;
        y += 24f;
        // The working settings are created from LobbyHost.Pending only on the first frame; later
        // frames keep the user's edits.
        _lbCreate ??= CopySettings(LobbyHost.Pending);
        y += LobbySettingsEditor(iw, y, xx, _lbCreate, "create");
        y += DrawLobbyMapBody(iw, y, xx, create: true) + 14f;
        var entering = MainMenuLobby.Entering;
        // The button is disabled while MainMenuLobby is entering a room, so a second lobby cannot
        // be requested.
        if (Button(new Rect(iw, y, xx, 50f), entering ? Loc.Tr("Raum wird betreten …", "Entering room …") : Loc.Tr("LOBBY ERSTELLEN", "CREATE LOBBY"), Btn.Primary, Icon.Play, !entering, 16, true))
        {
            // The settings are taken through CopySettings at click time and captured in s for the
            // deferred CreateLobby call.
            var s = CopySettings(_lbCreate);
            Later(() => MainMenuLobby.CreateLobby(s));
        }
        // 50 px button plus a 10 px gap.
        y += 60f;
        // Hinweis, wohin die Lobby danach führt.
        var cont = Loc.Tr("Danach landest du mit deiner Lobby am Flughafen. Dort lädst du Freunde ein und startest unter MEHRSPIELER › Meine Lobby die Runde.",
            "You then land at the airport with your lobby. Invite friends there and start the round under MULTIPLAYER › My lobby.");
        var chs = St(F.Body, 12, Ws.Muted, TextAnchor.UpperCenter, true);
        // The hint is measured with word wrap at the inner width xx, so its label and the box grow
        // with the text.
        var chh = Height(chs, cont, xx);
        Label(new Rect(iw, y, xx, chh), cont, chs);
        y += chh + 22f;
        // The background opened at box0 is closed at the final y, so the box wraps everything
        // drawn since.
        BoxEnd("lobbycreate", box0, y);
        return y;
    }

    /// <summary>Vier nummerierte Schritte auf einer Linie, der erste hervorgehoben – was hier als Nächstes passiert.</summary>
    private float CreateSteps(float x, float y, float w)
    {
        var names = new[] { Loc.Tr("Einstellen", "Set up"), Loc.Tr("Karte wählen", "Choose a map"), Loc.Tr("Freunde einladen", "Invite friends"), Loc.Tr("Runde starten", "Start the round") };
        // Four names give four equal cells. With w = 760 each cell is 190 px.
        var cell = w / names.Length;
        // The connector runs from the centre of the first dot to the centre of the last (cell × 3
        // long). y + 15 − 1 centres the 2 px line on the 30 px dots.
        Fill(new Rect(x + cell * 0.5f, y + 15f - 1, cell * (names.Length - 1), 2), Ws.LineSoft, 0);
        for (var i = 0; i < names.Length; i++)
        {
            var cx = x + cell * i + cell * 0.5f;
            var dot = new Rect(cx - 15, y, 30, 30);
            Fill(dot, i == 0 ? Ws.Accent : Ws.Button, 15);
            Label(dot, (i + 1).ToString(), St(F.Title, 15, i == 0 ? Ws.Ink : Ws.Text, TextAnchor.MiddleCenter));
            Label(new Rect(x + cell * i, y + 30 + 8, cell, 20), names[i], St(F.Body, 13, i == 0 ? Ws.Text : Ws.Muted, TextAnchor.MiddleCenter, false, i == 0));
        }
        // 30 px dot, 8 px gap and 20 px label, plus slack. The height is fixed, whatever the
        // width.
        return 60f;
    }

    // ---------- Teams & Regeln ----------

    private float DrawLobbyRules(float x, float y, float w, TeamConfig cfg, bool edit)
    {
        var r = TeamState.MapRules;
        // A rule is the host's to set unless the map fixes it: a map without game rules leaves
        // every rule open, otherwise only the keys its hostMay lists.
        bool MapRule(string key) => r.Config?.Game == null || r.Config.Game.HostMayChange(key);
        // Each choice below edits cfg and sends it; HostSetConfig refuses when the host may not.
        void Changed() { if (!TeamState.HostSetConfig(cfg)) Say(LobbyNotApplied, true); }
        // Read-only view: the same rules as summary rows, counting only active peers.
        if (!edit)
        {
            // Ohne Bearbeitung: dieselben Zeilen als Übersicht.
            return InfoBox("lobbyrules", x, y, w, Loc.Tr("Teams & Regeln", "Teams & rules"),
                LobbyRuleRows(cfg, r, _lobbyPeers.Count(p => !p.Inactive)));
        }
        var box0 = y;
        BoxBg("lobbyrules", x, y, w, null, 12);
        var cx = x + 20f;
        var cw = w - 40f;
        y += Gap;
        Caps(new Rect(cx, y, cw, 16), Loc.Tr("Teams & Regeln", "Teams & rules")); y += 30f;

        // Regeln der Karte nicht lesbar -> roter Hinweis oben.
        if (r.Where == "error")
            y += LobbyBanner(cx, y, cw, Icon.Cross, Ws.Red,
                Loc.Tr("Regeln der Karte nicht lesbar: " + TerminalText.Esc(r.Problem ?? ""), "Can’t read the map’s rules: " + TerminalText.Esc(r.Problem ?? ""))) + 12;

        y += LobbyPlayersLine(cx, y, cw, r.Players, _lobbyPeers.Count(p => !p.Inactive));

        // A missing mode is treated as coop.
        var mode = cfg.Mode ?? "coop";
        var teams = mode == "teams";
        var ffa = mode == "ffa";
        // A missing Game spec gets a default GameSpec to read from. Only the mode choice writes g
        // back into cfg.Game.
        var g = cfg.Game ?? new LorviNex.Format.GameSpec();
        var info = g.Info;
        y += LobbyModeCard(cx, y, cw, g);

        if (MapRule("mode"))
        {
            var all = GameModes.All.ToList();
            // Changing the mode clears the mode-specific settings before sending, so values from
            // the old mode do not carry over.
            y += LobbyChoice(cx, y, cw, Loc.Tr("Modus", "Mode"), all.Select(m => Loc.Tr(m.TitleDe, m.TitleEn)).ToList(), all.FindIndex(m => m.Name == g.Mode),
                i => { g.Mode = all[i].Name; g.ClearModeSpecific(); cfg.Game = g; Changed(); }, Loc.Tr("Diese Karte legt keinen Modus fest – du wählst.", "This map sets no mode – you choose."));
        }
        // The line-up choice appears only when the mode offers more than one line-up and the map
        // leaves it open.
        if (info.Lineups.Length > 1 && MapRule("lineup"))
        {
            var ls = info.Lineups;
            y += LobbyChoice(cx, y, cw, Loc.Tr("Aufstellung", "Line-up"), ls.Select(EditorUi.GmLineupName).ToList(), Array.IndexOf(ls, g.Lineup), i => { g.Lineup = ls[i]; Changed(); }, TeamUi.ModeHint(mode));
        }

        if (teams)
        {
            // Team counts 2 to 8. A count outside that range gives index −1, so no entry is
            // selected.
            var counts = Enumerable.Range(2, 7).ToList();
            if (r.IsMapBound("count")) y += LobbyBound(cx, y, cw, Loc.Tr("Anzahl Teams", "Number of teams"), TeamUi.CountOf(cfg).ToString());
            else y += LobbyChoice(cx, y, cw, Loc.Tr("Anzahl Teams", "Number of teams"), counts.Select(n => n.ToString()).ToList(), counts.IndexOf(cfg.Count), i => { cfg.Count = counts[i]; Changed(); });
            var assigns = new[] { "host", "random", "randomOnStart" };
            y += LobbyChoice(cx, y, cw, Loc.Tr("Zuteilung", "Assignment"), assigns.Select(TeamUi.AssignLabel).ToList(), Array.IndexOf(assigns, cfg.Assign), i => { cfg.Assign = assigns[i]; Changed(); }, TeamUi.AssignHint(cfg.Assign));
            if (r.IsMapBound("names")) y += LobbyBound(cx, y, cw, Loc.Tr("Teamnamen", "Team names"), LobbyTeamNames(cfg));
            if (r.IsMapBound("colors")) y += LobbyBound(cx, y, cw, Loc.Tr("Teamfarben", "Team colours"), Loc.Tr("eigene Farben der Karte", "the map’s own colours"));
        }
        // Friendly fire is hidden for push-only configs and for modes where TeamUi says it does
        // not apply.
        if (TeamUi.UsesFriendlyFire(mode) && !cfg.PushOnly)
            y += LobbyToggle(cx, y, cw, Loc.Tr("Friendly Fire", "Friendly fire"), cfg.FriendlyFire, v => { cfg.FriendlyFire = v; Changed(); }, TeamUi.FriendlyFireHint(cfg.FriendlyFire, mode));
        // The grace period is not offered for the rounds engine. If the current value is not one
        // of GraceSteps, gi is −1 and the label shows the actual duration.
        if ((teams || ffa) && g.Engine != "rounds")
        {
            var gi = StepIndex(GraceSteps, cfg.Grace);
            y += LobbyChoice(cx, y, cw, Loc.Tr("Schonzeit", "Grace period") + (gi < 0 ? " · " + TeamUi.Duration(cfg.Grace) : ""),
                GraceSteps.Select(v => v > 0 ? TeamUi.Duration(v) : Loc.Tr("aus", "off")).ToList(), gi,
                i => { cfg.Grace = GraceSteps[i]; Changed(); }, Loc.Tr("So lange nach dem gemeinsamen Start gibt es keinen Schaden zwischen Gegnern.", "For this long after the shared start there is no damage between opponents."));
        }
        // Modus-eigene Stellschrauben direkt unter den Teams.
        y += LobbyModeRules(cx, y, cw, g, MapRule);
        var rounds = g.Engine == "rounds";
        // Rounds use their own step list and label, because there the limit is per round, not for
        // the whole game.
        var limits = rounds ? RoundTimeSteps : TimeLimitSteps;
        var limit = rounds ? Loc.Tr("Rundenzeit", "Round time") : Loc.Tr("Zeitlimit", "Time limit");
        if (!MapRule("timeLimit"))
            // Von der Karte festgelegt: nur anzeigen.
            y += LobbyBound(cx, y, cw, limit, g.TimeLimit > 0 ? TeamUi.Duration(g.TimeLimit) : Loc.Tr("keins", "none"));
        else
        {
            // When the current limit is not one of the steps, li is −1 and the label shows the
            // real value after a "·".
            var steps = Wv(limits, g.TimeLimit);
            var li = StepIndex(steps, g.TimeLimit);
            y += LobbyChoice(cx, y, cw, limit + (li < 0 ? " · " + TeamUi.Duration(g.TimeLimit) : ""),
                steps.Select(v => v > 0 ? TeamUi.Duration(v) : Loc.Tr("keins", "none")).ToList(), li,
                i => { g.TimeLimit = steps[i]; Changed(); }, rounds ? Loc.Tr("Kampfzeit jeder Runde nach der Vorbereitung.", "Fight time of each round after the preparation.") : Loc.Tr("Nach dieser Zeit ab dem gemeinsamen Start endet die Runde.", "The round ends this long after the shared start."));
        }
        // Wer bei Zeitablauf gewinnt – nur mit Zeitlimit.
        if (g.TimeLimit > 0)
        {
            // The time-out winner matters only with a time limit. Choosing the option equal to the
            // current effective value stores null; any other choice is stored explicitly.
            var tws = GameModes.TimeWins(g);
            var tw = g.EffectiveTimeWin;
            if (!MapRule("timeWin"))
                y += LobbyBound(cx, y, cw, Loc.Tr("Bei Zeitablauf", "On time-out"), EditorUi.GmTimeWinName(tw), TimeWinHint(tw));
            else
                y += LobbyChoice(cx, y, cw, Loc.Tr("Bei Zeitablauf", "On time-out"), tws.Select(EditorUi.GmTimeWinName).ToList(), Array.IndexOf(tws, tw), i => { g.TimeWin = tws[i] == g.EffectiveTimeWin ? null : tws[i]; Changed(); }, TimeWinHint(tw));
        }

        if (teams || ffa)
        {
            // Weitere Regeln: der Knopf klappt sie auf und zu.
            if (Button(new Rect(cx - 6, y - 4, cw + 12, 32), _lobbyMore ? Loc.Tr("Weniger Regeln", "Fewer rules") : Loc.Tr("Weitere Regeln", "More rules"), Btn.Ghost, _lobbyMore ? Icon.Cross : Icon.Clip, true, 13)) Later(() => { _lobbyMore = !_lobbyMore; });
            // Fixed advance for the 32 px button plus spacing, shown whether or not the extra
            // rules are open.
            y += 38f;
            if (_lobbyMore)
            {
                y += LobbyToggle(cx, y, cw, Loc.Tr("Gegnern helfen", "Help opponents"), cfg.HelpEnemies, v => { cfg.HelpEnemies = v; Changed(); }, Loc.Tr("Heilen, Wiederbeleben, Füttern, Hand reichen auch bei Gegnern.", "Healing, reviving, feeding and giving a hand to opponents too."));
                y += LobbyToggle(cx, y, cw, Loc.Tr("Gegner-Rucksäcke", "Opponents’ backpacks"), cfg.EnemyBackpacks, v => { cfg.EnemyBackpacks = v; Changed(); }, Loc.Tr("In fremde Rucksäcke greifen dürfen.", "Allowed to reach into other teams’ backpacks."));
                y += LobbyToggle(cx, y, cw, Loc.Tr("Gegner tragen", "Carry opponents"), cfg.CarryEnemies, v => { cfg.CarryEnemies = v; Changed(); }, Loc.Tr("Bewusstlose Gegner aufheben und tragen.", "Pick up and carry unconscious opponents."));
                if (teams) y += LobbyToggle(cx, y, cw, Loc.Tr("Hautfarbe = Teamfarbe", "Skin = team colour"), cfg.TeamSkins, v => { cfg.TeamSkins = v; Changed(); });
            }
        }
        // Alle Regeln auf die Vorgaben der Karte zurück.
        if (Button(new Rect(cx, y, cw, 38), Loc.Tr("Auf Kartenvorgaben zurücksetzen", "Reset to map defaults"), Btn.Secondary, Icon.Map, true, 13)) Later(LobbyMapDefaults);
        y += 46f + 8f;
        BoxEnd("lobbyrules", box0, y);
        // Returns the box height, not the absolute y.
        return y - box0;
    }
}
