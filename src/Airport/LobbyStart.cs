/*
 * Decides whether the host may start a round at the airport kiosk with the room's lobby map, and
 * carries out that start. Compute runs its checks in a fixed order and stops at the first one that
 * fails, putting a German and an English reason into De/En; only a run that passes every check
 * sets CanStart and collects the players who are not ready. Current caches that result for half a
 * second. Start recomputes it, writes the map name and play mode into LaunchPlan, triggers the
 * game's kiosk, and then reads AirportPatch state to learn whether departure happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Bridge;
using LorviNex.Editor;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Airport
{
    /// <summary>
    /// Hebel am Flughafen-Kiosk: startet die Runde („RUNDE STARTEN“) mit der aktiven Lobbykarte.
    /// Der Abflug-Rahmen (AirportPatch) richtet den Kiosk-Start auf die Lobbykarte aus.
    /// </summary>
    internal static class LobbyStart
    {
        /// <summary>
        /// Result of one readiness check: De/En hold the blocking reason (empty when start is
        /// allowed), WarnDe/WarnEn a non-blocking warning, and NotReady the players reported by
        /// LobbyHost.CanDepart.
        /// </summary>
        internal sealed class State
        {
            /// <summary>
            /// Set only on the last step of Compute, so every early return leaves it false.
            /// </summary>
            internal bool CanStart;
            /// <summary>Ordner der Lobbykarte.</summary>
            internal string Dir;
            /// <summary>Ordner der Lobbykarte relativ zum Kartenordner (der Kartenname).</summary>
            internal string Rel;
            /// <summary>
            /// Defaults to true so that a State returned early reports no one as not ready; Compute
            /// derives it from NotReady only after all checks pass.
            /// </summary>
            internal bool AllReady = true;
            internal string De = "", En = "";
            internal string WarnDe = "", WarnEn = "";
            internal string Cid = "";
            internal string Title = "";
            internal readonly List<(string Name, string Why)> NotReady = new List<(string, string)>();
            /// <summary>
            /// Stays 1 unless the host check passes and it is overwritten from
            /// LaunchPlan.ActivePlayers.
            /// </summary>
            internal int Players = 1;
        }

        // Cache für `Current`: höchstens alle 0,5 s neu berechnen.
        private static State _cache;
        /// <summary>
        /// Unscaled time at which the cache expires; Invalidate sets it to 0 so the next read of
        /// Current recomputes.
        /// </summary>
        private static float _next;
        internal static bool Multiplayer => Net.ForgeSession.Active && TerminalGuard.OnlineRoom;
        internal static State Current
        {
            get
            {
                // Unscaled time keeps the interval independent of the game's time scale. Example:
                // a read at 10.2 s computes and sets _next to 10.7 s, and reads before 10.7 s
                // return the same object.
                if (_cache == null || Time.unscaledTime >= _next)
                {
                    // An exception turns into a State with CanStart false and the message in
                    // De/En, so Current never returns null.
                    try { _cache = Compute(); }
                    catch (Exception ex) { _cache = new State { De = "Startbereitschaft nicht ermittelt: " + ex.Message, En = "Could not check start readiness: " + ex.Message }; }
                    _next = Time.unscaledTime + 0.5f;
                }
                return _cache;
            }
        }
        /// <summary>Cache verwerfen; der nächste Zugriff auf `Current` rechnet neu.</summary>
        internal static void Invalidate() => _next = 0f;

        /// <summary>
        /// Because each check returns at once, the player sees only the first failing reason; Title
        /// and Players are filled only after the multiplayer and host checks pass.
        /// </summary>
        internal static State Compute()
        {
            var s = new State();
            if (!Multiplayer) { s.De = "Keine Mehrspieler-Sitzung."; s.En = "No multiplayer session."; return s; }
            if (!PhotonNetwork.IsMasterClient) { s.De = "Nur der Gastgeber startet die Runde."; s.En = "Only the host starts the round."; return s; }
            s.Players = Launch.LaunchPlan.ActivePlayers;
            var room = MapResolver.Room;
            // Falls back to the map id when the room has no title.
            s.Title = room.Title.Length > 0 ? room.Title : room.MapId;

            if (!AirportLayout.InAirport)
            { s.De = "Starten geht nur am Flughafen."; s.En = "You can only start at the airport."; return s; }
            if (room.Phase != SessionPhase.Lobby || Teams.TeamState.Locked)
            { s.De = "Die Runde läuft schon."; s.En = "The round is already running."; return s; }
            if (LoadingScreenHandler.loading)
            { s.De = "Es wird gerade geladen …"; s.En = "Loading in progress …"; return s; }
            if (!room.HasMap || string.IsNullOrEmpty(room.Cid))
            { s.De = "Noch keine Lobbykarte gewählt – oben unter KARTE „Karte wählen“."; s.En = "No lobby map chosen yet – use “Choose map” under MAP above."; return s; }
            s.Cid = room.Cid;

            // Null here means neither a matching local folder nor an online folder for this Cid
            // could be resolved.
            s.Dir = LobbyDir(room.Cid);
            if (s.Dir == null)
            { s.De = "Die Lobbykarte liegt nicht mehr unverändert hier – sie wurde seit der Wahl lokal geändert. Neu veröffentlichen und erneut wählen."; s.En = "The lobby map is no longer here unchanged – it was edited locally since it was chosen. Publish it again and choose it again."; return s; }
            // Rel is the name Start later writes into LaunchPlan.ActiveMapId.
            s.Rel = RelOf(s.Dir);
            if (s.Rel == null)
            { s.De = "Die Lobbykarte liegt nicht im Kartenordner."; s.En = "The lobby map is not inside the maps folder."; return s; }

            // With the lobby open, a blocking map or a pending workshop lookup stops the start;
            // everything after that only sets warnings and leaves the start possible.
            if (LobbyHost.Open)
            {
                if (LobbyHost.MapBlocksDeparture(room.Cid, out string blockDe, out string blockEn))
                {
                    s.De = blockDe; s.En = blockEn;
                    return s;
                }
                if (LobbyHost.Resolving)
                {
                    s.De = "Prüfe, ob die Karte im Online-Workshop veröffentlicht ist …";
                    s.En = "Checking whether the map is published in the online workshop …";
                    return s;
                }
                // Selbst gehostete Expedition: fehlende Biome nur ausweisen, nicht blockieren.
                bool hosting = Net.ExpeditionLobby.Hosted != null && Net.ExpeditionLobby.Hosted.Cid == room.Cid;
                if (hosting)
                {
                    string refusedBiome = Online.LobbyRegistry.RefusedBiome();
                    if (refusedBiome != null)
                    { s.WarnDe = $"Biom „{refusedBiome}“ dieser Expedition liegt nicht im Workshop (öffentlich oder per Link) – Mitspieler können es nicht laden. Im Workshop (neu) veröffentlichen, dann die Expedition erneut wählen."; s.WarnEn = $"Biome “{refusedBiome}” of this expedition isn’t in the workshop (public or link-only) – other players can’t download it. Publish it (again) in the workshop, then choose the expedition again."; }
                }
                // Without hosting, the warning appears while LobbyHost has no confirmed map for
                // this Cid.
                if (!hosting && (LobbyHost.Map == null || LobbyHost.Map.Cid != room.Cid))
                { s.WarnDe = "Online-Revision noch nicht bestätigt (Server nicht erreichbar?) – wer die Karte nicht hat, kann sie womöglich nicht laden."; s.WarnEn = "Online revision not confirmed yet (server unreachable?) – players without the map may not be able to download it."; }
            }
            else
            { s.WarnDe = "Die Lobby ist nicht geöffnet – die Karte ist nicht online geprüft, Mitspieler ohne sie können sie nicht laden."; s.WarnEn = "The lobby isn’t open – the map isn’t checked online, players without it can’t download it."; }

            // Only the holders list is used; a null player is listed as "?".
            LobbyHost.CanDepart(out var holders);
            foreach (var (p, why) in holders)
                s.NotReady.Add((p?.NickName ?? "?", why));
            s.AllReady = s.NotReady.Count == 0;
            s.CanStart = true;
            return s;
        }

        /// <summary>
        /// Ordner der Lobbykarte: zuerst der lokal geöffnete Kartenordner, wenn seine Cid passt,
        /// sonst der Online-Ordner zur Cid.
        /// </summary>
        private static string LobbyDir(string cid)
        {
            try
            {
                string ed = MapResolver.DirOf(MapResolver.LocalPath(out _, out _));
                // The folder must contain map.json, and the Cid derived from it must equal the
                // room's; a locally edited map yields another Cid and falls through to the online
                // store.
                if (!string.IsNullOrEmpty(ed) && File.Exists(Path.Combine(ed, "map.json"))
                    && MapIdentity.CidOf(ed, out _) == cid)
                { return ed; }
            }
            catch { /* lokaler Ordner nicht lesbar: weiter mit dem Online-Ordner */ }
            // Any failure of the store lookup yields null, which Compute reports as a changed map.
            try { return Online.MapStore.DirFor(cid); }
            catch { return null; }
        }

        private static string RelOf(string dir)
        {
            try
            {
                // Both paths are made absolute and stripped of trailing separators. Example: root
                // C:\Maps and dir C:\Maps\alps\v2 give "alps/v2".
                string root = Path.GetFullPath(EditorSession.MapsRoot()).TrimEnd('\\', '/');
                string p = Path.GetFullPath(dir).TrimEnd('\\', '/');
                // Appending the separator keeps C:\MapsOld\x from matching C:\Maps; a dir equal to
                // the root itself is rejected too. The comparison ignores case.
                if (!p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
                return p.Substring(root.Length + 1).Replace('\\', '/');
            }
            catch { return null; }
        }

        /// <summary>Ob eine Karten-ID die Lobbykarte ist; das Ergebnis gilt je ID und Lobby-Cid höchstens 1 s.</summary>
        private static string _isLobbyId, _isLobbyCid;
        private static bool _isLobby;
        private static float _isLobbyNext;
        internal static bool IsLobbyMapCached(string id)
        {
            string room = MapResolver.Room.Cid;
            // Recomputes when the id or the room's Cid changes, or after 1 s; a blank id is cached
            // as false even though IsLobbyMap returns true for it.
            if (id != _isLobbyId || room != _isLobbyCid || Time.unscaledTime >= _isLobbyNext)
            {
                _isLobbyId = id; _isLobbyCid = room;
                _isLobby = !string.IsNullOrWhiteSpace(id) && IsLobbyMap(id);
                _isLobbyNext = Time.unscaledTime + 1f;
            }
            return _isLobby;
        }
        internal static bool IsLobbyMap(string id)
        {
            // A blank id counts as the lobby map.
            if (string.IsNullOrWhiteSpace(id)) return true;
            string room = MapResolver.Room.Cid;
            if (string.IsNullOrEmpty(room)) return false;   // ohne Lobbykarte ist keine Karte die Lobbykarte.
            try
            {
                // Prefers the folder of a workshop library entry with this id, otherwise the
                // online map folder; the Cid comparison then decides.
                string dir = WorkshopLibrary.Entries.FirstOrDefault(e => e != null && e.Id == id)?.Dir ?? OnlineBridge.MapDir(id);
                return dir != null && MapIdentity.CidOf(dir, out _) == room;
            }
            catch { return false; }
        }

        /// <summary>Den Abflug als Gruppe durchziehen: gleicher Kartenname für alle, dann durch den Kiosk.</summary>
        internal static bool Start(bool force, out string de, out string en)
        {
            de = en = "";
            // Uses Compute rather than Current so the start never acts on a result up to 0.5 s
            // old, and stores it so Current shows the same state.
            var st = Compute();
            _cache = st; _next = Time.unscaledTime + 0.5f;
            if (!st.CanStart) { de = st.De; en = st.En; Plugin.Log.LogWarning("[Forge/Lobby] RUNDE STARTEN nicht möglich: " + de); return false; }
            // force only skips the readiness check; every check behind CanStart still applies.
            if (!st.AllReady && !force)
            {
                var who = string.Join(", ", st.NotReady.Select(n => n.Name + " (" + n.Why + ")"));
                de = $"Noch nicht alle haben die Karte: {who}. Warten oder „Trotzdem starten“.";
                en = $"Not everyone has the map yet: {who}. Wait or use “Start anyway”.";
                Plugin.Log.LogInfo("[Forge/Lobby] RUNDE STARTEN wartet auf Bestätigung – nicht bereit: " + who);
                return false;
            }
            // Searches inactive objects too and takes the first kiosk found.
            var kiosk = UnityEngine.Object.FindObjectsByType<AirportCheckInKiosk>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
            if (kiosk == null) { de = "Kein Check-in-Kiosk des Spiels in der Scene – Start nur am Flughafen."; en = "The game’s check-in kiosk isn’t in the scene – you can only start at the airport."; return false; }

            LorviNex.Launch.LaunchPlan.ActiveMapId = st.Rel;   // der Kartenname (Ordnername unter dem Kartenordner, auch Unterordner)
            LorviNex.Launch.LaunchPlan.Mode = "play";
            // Confirmation is pre-granted only when forcing actually overrides players who are not
            // ready.
            if (force && !st.AllReady)       // „Trotzdem starten“: Bestätigung für diese Karte vorwegnehmen.
                Patches.AirportPatch.PreConfirm(st.Cid);

            Plugin.Log.LogInfo($"[Forge/Lobby] RUNDE STARTEN: Lobbykarte '{st.Rel}' (cid {MapResolver.Short(st.Cid)}), {st.Players} Spieler, " + (st.AllReady ? "alle bereit." : "trotzdem gestartet – nicht bereit: " + string.Join(", ", st.NotReady.Select(n => n.Name)) + "."));
            // Starts a new attempt before StartGame, so LastDeparted, Pending and the gate
            // messages read afterwards describe this call.
            Patches.AirportPatch.BeginAttempt();
            // The current ascent is clamped to at least 0.
            kiosk.StartGame(Mathf.Max(0, Ascents.currentAscent));
            if (Patches.AirportPatch.LastDeparted) return true;      // in diesem Versuch tatsächlich abgeflogen
            // A pending departure was held by the patch; it is cancelled and the caller gets the
            // wait-or-force message.
            if (Patches.AirportPatch.Pending != null)
            {
                de = "Start angehalten – nicht alle haben die Karte. Warten oder „Trotzdem starten“.";
                en = "Start held – not everyone has the map. Wait or use “Start anyway”.";
                Patches.AirportPatch.CancelPending();
            }
            else if (Patches.AirportPatch.GateProblemDe.Length > 0)
            { de = Patches.AirportPatch.GateProblemDe; en = Patches.AirportPatch.GateProblemEn; }
            else
            { de = "Der Abflug wurde nicht ausgelöst (lädt schon?) – siehe Log."; en = "Departure was not triggered (already loading?) – see the log."; }
            Plugin.Log.LogWarning("[Forge/Lobby] RUNDE STARTEN: kein Abflug – " + de);
            return false;
        }
    }
}
