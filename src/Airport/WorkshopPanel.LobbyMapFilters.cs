using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Online;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport
{
    /// <summary>
    /// Lobby-Teil des Fensters: Terminal-Anweisungen für Teams und Vorgaben
    /// (<see cref="LobbyAssign"/> &amp; Co.) und die Helfer des Kartenbrowsers.
    /// Teil der partiellen <see cref="WorkshopPanel"/> – der geteilte Zustand
    /// steht dort.
    /// </summary>
    internal sealed partial class WorkshopPanel
    {
        /// <summary>
        /// Terminal-Anweisung, einen Teilnehmer einem Team (oder „ohne Team“)
        /// zuzuweisen. Wird sie nicht übernommen, erscheint ein Hinweis im Fenster.
        /// </summary>
        private void LobbyAssign(string userId, string who, int team)
        {
            bool applied = TeamState.HostAssign(userId, team);
            Plugin.Trace("[Forge/Teams] Terminal: " + who + " → "
                + (team < 0 ? "ohne Team" : "Team " + (team + 1))
                + (applied ? "" : " – nicht übernommen") + ".");
            if (!applied) Say(LobbyNotApplied, error: true);
        }

        /// <summary>
        /// Terminal-Anweisung, die Teams zufällig neu zu verteilen. Der Startwert
        /// kommt aus der Photon-Serverzeit, ersatzweise aus der lokalen Uhr.
        /// </summary>
        private void LobbyRandomize()
        {
            int stamp;
            // ServerTimestamp is read inside try because Photon may not be usable here;
            // Environment.TickCount keeps the shuffle working offline, and the seed is logged so a
            // shuffle can be traced.
            try { stamp = Photon.Pun.PhotonNetwork.ServerTimestamp; }
            catch { stamp = Environment.TickCount; }
            bool applied = TeamState.HostRandomize(stamp);
            Plugin.Trace(string.Format(
                "[Forge/Teams] Terminal: zufällig verteilen (Startwert {0}){1}.",
                stamp, applied ? "" : " – nicht übernommen"));
            if (applied) Say(Loc.Tr("Teams neu gewürfelt.", "Teams shuffled."), error: false);
            else Say(LobbyNotApplied, error: true);
        }

        /// <summary>
        /// Terminal-Anweisung, die Teams auszugleichen.
        /// </summary>
        private void LobbyBalance()
        {
            bool applied = TeamState.HostBalance();
            Plugin.Trace("[Forge/Teams] Terminal: ausgleichen"
                + (applied ? "" : " – nicht übernommen") + ".");
            if (applied) Say(Loc.Tr("Teams ausgeglichen.", "Teams balanced."), error: false);
            else Say(LobbyNotApplied, error: true);
        }

        /// <summary>
        /// Terminal-Anweisung, die Team-Einstellungen auf die Vorgabe
        /// der gewählten Startkarte zurückzusetzen.
        /// </summary>
        private void LobbyMapDefaults()
        {
            // A null map id is turned into an empty string so one length check covers both "no
            // map" cases.
            string mapId = LaunchPlan.ActiveMapId ?? "";
            if (mapId.Length == 0)
            {
                Say(Loc.Tr(
                    "Keine Karte gewählt – die Vorgaben stehen im Block „teams“ der map.json einer Karte.",
                    "No map selected – the defaults live in the “teams” block of a map’s map.json."),
                    error: true);
                return;
            }
            PeakMap map;
            List<string> warnings;
            string path = Path.Combine(EditorSession.MapsRoot(), mapId);
            // A load can fail or succeed with no map; in both cases the first warning is shown if
            // there is one, otherwise a generic message.
            if (!MapLoader.TryLoad(path, out map, out warnings) || map == null)
            {
                Say(warnings != null && warnings.Count > 0
                        ? warnings[0] : Loc.Tr("Karte nicht lesbar.", "Can’t read the map."),
                    error: true);
                return;
            }

            // A map without a teams block yields null here, so a fresh TeamConfig stands in as the
            // standard settings; the message below tells these two cases apart via map.Teams.
            TeamConfig config = TeamConfig.FromMap(map) ?? new TeamConfig();
            // A blank title falls back to the map id so the message never shows empty quotes.
            string title = string.IsNullOrWhiteSpace(map.Title) ? mapId : map.Title;
            // Nothing is logged or confirmed unless the host call accepted the config, so the
            // success message never appears for a rejected change.
            if (!TeamState.HostSetConfig(config))
            {
                Say(LobbyNotApplied, error: true);
                return;
            }
            Plugin.Log.LogInfo("[Forge/Teams] Terminal: Vorgaben der Karte '" + mapId + "' übernommen ("
                + (map.Teams == null ? "kein teams-Block – Standard" : "Modus " + config.Mode) + ").");
            Say(map.Teams == null
                    ? Loc.Tr("„" + title + "“ hat keine Team-Vorgaben – Standard gesetzt.",
                             "“" + title + "” has no team defaults – standard settings applied.")
                    : Loc.Tr("Auf die Vorgaben von „" + title + "“ zurückgesetzt.",
                             "Reset to the defaults of “" + title + "”."),
                error: false);
        }

        /// <summary>Filter des Browsers: dieselben Bausteine wie im Verzeichnis, nur mehrfach wählbar.</summary>
        private bool LbbFiltered => _lbbModes.Count + _lbbLineups.Count + _lbbOrigins.Count
                                  + _lbbCats.Count > 0 || _lbbPlayers > 0 || _lbbSearch.Trim().Length > 0;

        private void LbbReset()
        {
            _lbbModes.Clear(); _lbbLineups.Clear(); _lbbOrigins.Clear(); _lbbCats.Clear();
            // The page is reset too, since a narrower filter can leave the old page beyond the
            // last result.
            _lbbPlayers = 0; _lbbSearch = ""; _lbbPage = 0;
        }

        /// <summary>Herkunft einer Karte, als stabiler Schlüssel: „mine“, „download“ oder „online“.</summary>
        private static string LbbOrigin(WorkshopLibrary.Entry e)
        {
            // Online-only wins over downloaded; the result is a filter key, so it must stay stable
            // across languages.
            if (e.OnlineOnly) return "online";
            return e.Downloaded ? "download" : OriginMine;
        }

        /// <summary>Anzeigename einer Modus-Kennung.</summary>
        private static string LbbModeName(string id)
        {
            if (string.IsNullOrEmpty(id)) return Loc.Tr("unbekannt", "unknown");
            GameModes.Info m = GameModes.All.FirstOrDefault(
                x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // Unknown ids are shown as they are instead of hiding the map's mode.
            return m != null ? Loc.Tr(m.TitleDe, m.TitleEn) : id;
        }

        private static string LbbLineupName(string l)
        {
            return string.IsNullOrEmpty(l) ? Loc.Tr("offen", "open") : EditorUi.GmLineupName(l);
        }

        /// <summary>Die Spielerzahl-Angabe einer Karte – „3", „3–6", „ab 2", „bis 4".</summary>
        private static string LbbPlayers(WorkshopLibrary.Entry e)
        {
            int lo = e.PlayersMin, hi = e.PlayersMax;
            if (lo <= 0 && hi <= 0) return null;
            // Example: min 3, max 6 gives "3–6"; min 3, max 3 gives "3"; only min 2 gives "2+";
            // only max 4 gives "up to 4". Both at or below zero returns null so no label is shown.
            string n = lo > 0 && hi > 0 ? (lo == hi ? lo.ToString() : (lo + "–" + hi))
                     : lo > 0 ? Loc.Tr("ab " + lo, lo + "+")
                     : Loc.Tr("bis " + hi, "up to " + hi);
            return Loc.Tr(n + " Spieler", n + " players");
        }

        /// <summary>Passt eine Karte zu einer Spielerzahl? 0 zählt als „ganz egal".</summary>
        private static bool LbbFits(WorkshopLibrary.Entry e, int n)
        {
            // A bound at or below zero places no limit on that side, so a map with neither bound
            // fits every player count.
            return (e.PlayersMin <= 0 || n >= e.PlayersMin)
                && (e.PlayersMax <= 0 || n <= e.PlayersMax);
        }

        /// <summary>
        /// Ob und wie eine Karte im Browser gewählt werden kann: Nur-Online-Karten
        /// werden beim Wählen geladen (private nicht in öffentlichen Lobbys),
        /// alle anderen folgen <c>LobbyMapUse</c>.
        /// </summary>
        private static (LbMapUse, Color, string, LbbAction) LbbUse(WorkshopLibrary.Entry e, bool pub)
        {
            if (e.OnlineOnly)
            {
                OnlineCatalog.Remote rm = e.Remote;
                // A private online map is refused only in public lobbies; in private lobbies it is
                // treated like any other online map and offered for download.
                if (rm != null && rm.Private && pub)
                    return (LbMapUse.No, Ws.Accent,
                            Loc.Tr("Privat – nur in privaten Lobbys.", "Private – private lobbies only."),
                            LbbAction.None);
                // Prefers the unpacked size when it is known, since that is what lands on disk;
                // otherwise falls back to the transfer size, and shows 0 when there is no remote
                // record.
                long size = rm != null ? (rm.UnpackedSize > 0 ? rm.UnpackedSize : rm.Size) : 0L;
                return (LbMapUse.Ok, Ws.Blue,
                        Loc.Tr("Online – wird beim Wählen geladen (" + WorkshopAssets.SizeText(size) + ").",
                               "Online – downloaded when chosen (" + WorkshopAssets.SizeText(size) + ")."),
                        LbbAction.Download);
            }
            var use = LobbyMapUse(e, pub);
            // Any result other than No, including warnings, can be picked directly; the colour and
            // text from LobbyMapUse pass through unchanged.
            if (use.Item1 != LbMapUse.No) return (use.Item1, use.Item2, use.Item3, LbbAction.Choose);
            // A map that can't be used locally gets an action from the fourth element of
            // LobbyMapUse: true leads to InstalledOffline, false offers a sync.
            return (use.Item1, use.Item2, use.Item3,
                    use.Item4 ? LbbAction.InstalledOffline : LbbAction.Sync);
        }

        /// <summary>
        /// Kartenbrowser der Lobby öffnen. Lädt die Bibliothek, falls noch nicht
        /// geschehen, und frischt bei aktivem Online-Katalog die Kartenliste auf.
        /// </summary>
        private void OpenLobbyBrowser()
        {
            OpenLobbyBrowser(false);
        }

        /// <param name="forShow">Browser im Vorführmodus öffnen.</param>
        private void OpenLobbyBrowser(bool forShow)
        {
            _lbbShowMode = forShow;
            _lbPick = true;
            // Scroll and page start at the top so a reopened browser doesn't show a stale
            // position.
            _lbPickDe = _lbPickEn = ""; _scroll = Vector2.zero;
            _lbbPage = 0;
            // Loading starts in the background only when the library isn't loaded yet; the browser
            // opens right away either way.
            if (!WorkshopLibrary.Loaded) WorkshopLoad.Start(false);
            if (OnlineConfig.IsEnabled) OnlineCatalog.Touch("map", false);
            // Resetting _lbMapNext makes the map list refresh on the next pass.
            _lbMapNext = 0;
        }
    }
}
