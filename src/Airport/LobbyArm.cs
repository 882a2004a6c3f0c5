/*
 * Manages a pending lobby departure for the host in static state. StartOrArm either starts at once
 * through LobbyStart.Start, reports that only a forced start can help, or arms: it stores the map
 * id, a peer list and the arming time, and publishes pmf.arm in the room with PhotonNetwork.Time.
 * A Ticker added at boot calls Tick every 0.5 s of real time. Tick cancels the pending start when
 * the room, host role, session, phase or map no longer fit, or when the wait runs out. Otherwise
 * it re-reads every peer and starts once nobody is still waited for. Disarm resets the state and
 * removes the room property, and can leave a note that stays visible for 30 s.
 */
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ExitGames.Client.Photon;
using LorviNex.Net;
using LorviNex.Teams;

namespace LorviNex.Airport
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Vorgemerkter Abflug: vom Gastgeber geklickt, startet sobald alle die Karte haben.
    /// Mitspieler laden von selbst nach. Der Merker liegt als Raum-Eigenschaft (pmf.arm) im Raum
    /// und wird entfernt, sobald die Vormerkung endet.
    /// </summary>
    internal static class LobbyArm
    {
        /// <summary>Hoechstwartezeit bis zum automatischen Start.</summary>
        internal const float MaxWaitSeconds = 5f * 60f;

        /// <summary>
        /// Does nothing when not armed, so a note is only set and a log is only written when a
        /// pending start is really being cancelled. The English note falls back to the German text.
        /// Peers and download rates are dropped, so a later arming begins with fresh ETA baselines.
        /// </summary>
        internal static void Disarm(string logDe, string noteDe = null, string noteEn = null)
        {
            if (!Armed) return;
            Armed = false;
            Cid = "";
            _peers = new List<Peer>();
            _rate.Clear();
            if (noteDe != null)
            {
                NoteDe = noteDe;
                NoteEn = noteEn ?? noteDe;
                _noteUntil = Time.realtimeSinceStartup + 30f;
            }
            if (!string.IsNullOrEmpty(logDe))
                Plugin.Log.LogInfo("[Forge/Lobby] Start-Vormerkung zurückgenommen: " + logDe);
            ClearProp();
        }

        /// <summary>Löscht den Lobby-Hinweis.</summary>
        internal static void ClearNote()
        {
            NoteDe = NoteEn = "";
            _noteUntil = 0f;
        }

        /// <summary>
        /// Forced start: any pending start is cancelled first, with a log line only if one existed.
        /// Then Start is called with true, the same flag Tick passes when not every peer is ready.
        /// </summary>
        internal static bool ForceNow(out string de, out string en)
        {
            Disarm(Armed ? "„Jetzt starten“ gewählt." : null);
            // ein Hinweis nach einem Zwangsstart wäre Blödsinn
            ClearNote();
            return LobbyStart.Start(true, out de, out en);
        }

        /// <summary>
        /// Startet sofort, wenn möglich – sonst merkt den Start vor, bis alle die Karte haben.
        /// </summary>
        internal static Result StartOrArm(out string de, out string en)
        {
            // Any old note is cleared on every click, so an earlier failure text does not linger
            // beside the new result.
            de = en = "";
            ClearNote();
            // A repeated click while armed only re-reads the peers. The timer in _since keeps
            // running and is not restarted.
            if (Armed)
            {
                // erneuter Klick: nur den Stand auffrischen
                Refresh();
                return Result.Armed;
            }

            var st = LobbyStart.Compute();
            // When all peers are ready the game starts at once. When starting is not possible at
            // all, Start(false) is still called, so its failure texts reach the caller through de
            // and en.
            if (!st.CanStart || st.AllReady)
            {
                if (!LobbyStart.Start(false, out de, out en)) return Result.Failed;
                return Result.Started;
            }

            // Example: if the only peers not ready are one without the mod and one whose download
            // failed, no Peer is Waited, and arming would only run into the timeout.
            var peers = Collect(st.Cid);
            // niemand, auf den sich das Warten lohnt: nur ein Zwangsstart hilft weiter
            if (!peers.Any(p => p.Waited))
            {
                var wait = string.Join(", ", st.NotReady.Select(n => n.Name + " (" + n.Why + ")"));
                de = "Noch nicht alle haben die Karte: " + wait + ". „Trotzdem starten“ entfernt sie beim Abflug.";
                en = "Not everyone has the map yet: " + wait + ". “Start anyway” removes them at departure.";
                return Result.NeedsForce;
            }

            // From here on Tick takes over. The room property carries the network time of arming.
            Armed = true;
            Cid = st.Cid;
            _since = Time.realtimeSinceStartup;
            _rate.Clear();
            _peers = peers;
            _lastLog = "";
            _nextProgressLog = 0f;
            SetProp(PhotonNetwork.Time);
            LogWaiting(first: true);
            return Result.Armed;
        }

        internal static string Cid { get; private set; } = "";
        internal static string NoteDe { get; private set; } = "";
        internal static string NoteEn { get; private set; } = "";

        /// <summary>
        /// True only while a note exists and its 30 s window has not ended. ClearNote sets
        /// _noteUntil to 0, which ends it at once.
        /// </summary>
        internal static bool HasNote => NoteDe.Length > 0 && Time.realtimeSinceStartup < _noteUntil;

        internal static IReadOnlyList<Peer> Waiting => _peers;

        /// <summary>Sekunden seit der Vormerkung.</summary>
        internal static float Elapsed => Armed ? Time.realtimeSinceStartup - _since : 0f;

        /// <summary>
        /// Example: 120 s after arming, 300 − 120 = 180 s remain. Never below 0.
        /// </summary>
        internal static float Remaining => Armed ? Mathf.Max(0f, MaxWaitSeconds - Elapsed) : 0f;

        /// <summary>
        /// The checks run in a fixed order, and each one ends the pending start with its own
        /// reason. Only when all of them pass are the peers refreshed and the start decided. When
        /// not armed, the only work is clearing a leftover room property.
        /// </summary>
        internal static void Tick()
        {
            if (!Armed)
            {
                ClearStaleProp();
                return;
            }
            if (!PhotonNetwork.InRoom)
            {
                Disarm("Raum verlassen.");
                return;
            }
            if (!PhotonNetwork.IsMasterClient)
            {
                Disarm("nicht mehr Gastgeber.",
                    "Du bist nicht mehr Gastgeber – der vorgemerkte Start wurde zurückgenommen.",
                    "You’re no longer the host – the pending start was cancelled.");
                return;
            }
            if (!LobbyStart.Multiplayer)
            {
                Disarm("keine Mehrspieler-Sitzung mehr.");
                return;
            }
            var room = SessionState.Room;
            if (room.Phase != SessionPhase.Lobby || TeamState.Locked || LoadingScreenHandler.loading)
            {
                Disarm("Abflug läuft bereits.");
                return;
            }
            if (room.Cid != Cid)
            {
                Disarm("die Lobbykarte wurde gewechselt.",
                    "Die Lobbykarte wurde gewechselt – der vorgemerkte Start wurde zurückgenommen. Neu starten.",
                    "The lobby map changed – the pending start was cancelled. Start again.");
                return;
            }
            // After MaxWaitSeconds the pending start is cancelled and never forced. The note names
            // the peers still waited for.
            if (Elapsed >= MaxWaitSeconds)
            {
                // kein Zwangsstart über die Wartezeit hinaus
                var miss = string.Join(", ", _peers.Where(p => p.Waited).Select(p => p.Name));
                Disarm(
                    $"nach {MaxWaitSeconds / 60:0} min noch nicht alle bereit ({miss}) – kein Zwangsstart.",
                    $"Nach {MaxWaitSeconds / 60:0} Minuten haben noch nicht alle die Karte ({miss}) – Start zurückgenommen. Erneut starten oder „Trotzdem starten“.",
                    $"After {MaxWaitSeconds / 60:0} minutes not everyone has the map ({miss}) – start cancelled. Start again or use “Start anyway”.");
                return;
            }

            Refresh();
            LogWaiting(first: false);
            // Peers with a failed download are not waited for, yet they still block the automatic
            // start, so the host must choose between forcing and cancelling.
            if (_peers.Any(p => p.Waited)) return;
            // fehlgeschlagene Downloads: Entscheidung beim Gastgeber, nicht blind starten
            if (_peers.Any(p => p.Kind == Kind.Failed)) return;
            var st = LobbyStart.Compute();
            if (!st.CanStart) return;

            // laggards is true when LobbyStart still reports someone as not ready, for example a
            // peer without the mod. Such peers are then started without, and all current peer
            // names are logged.
            bool laggards = !st.AllReady;
            string custom = laggards
                ? " Nicht abgewartet: " + string.Join(", ", _peers.Select(p => p.Name)) + "."
                : "";
            Plugin.Log.LogInfo($"[Forge/Lobby] Start vorgemerkt: alle haben die Karte – Abflug.{custom}");
            // Disarm runs before Start so that pmf.arm is removed and Armed is false even if Start
            // throws. The null log means no second log line and no note.
            Disarm(null);
            if (LobbyStart.Start(laggards, out var de, out var en))
            {
                if (WorkshopPanel.IsOpen) WorkshopPanel.Instance.Close();
            }
            else
            {
                // The failure is shown the same way as a Disarm note, for 30 s.
                NoteDe = "Automatischer Start fehlgeschlagen: " + de;
                NoteEn = "Automatic start failed: " + en;
                _noteUntil = Time.realtimeSinceStartup + 30f;
                Plugin.Log.LogWarning("[Forge/Lobby] Automatischer Start fehlgeschlagen: " + de);
            }
        }

        /// <summary>
        /// Uses the stored Cid, so the refresh always measures the map that was armed.
        /// </summary>
        private static void Refresh() => _peers = Collect(Cid);

        /// <summary>
        /// Jeden Mitspieler im Raum nach seinem Stand einordnen; Raten verschwundener Spieler
        /// werden verworfen.
        /// </summary>
        private static List<Peer> Collect(string cid)
        {
            var list = new List<Peer>();
            float now = Time.realtimeSinceStartup;
            var seen = new HashSet<int>();
            // Peers without a Player, or ones that have left, are skipped. Classification goes in
            // order: mod state first, then a download value of −1 means failed, 0–99 means
            // downloading, and 100 means checking. Without a usable snapshot value, the peer's map
            // state decides between Checking and Missing.
            foreach (var p in MapResolver.Peers(cid, MapResolver.RoomKnowsCid(cid)))
            {
                if (p.Player == null || p.State == PeerMap.Left) continue;
                var snap = PlayerSnapshot.From(p.Player);
                var peer = new Peer { Actor = p.Player.ActorNumber, Name = p.Name ?? "?" };
                seen.Add(peer.Actor);
                if (p.State == PeerMap.NoMod) peer.Kind = Kind.NoMod;
                else if (p.State == PeerMap.OtherVersion) peer.Kind = Kind.OtherVersion;
                else if (snap != null && snap.Download == -1) peer.Kind = Kind.Failed;
                else if (snap != null && snap.Download >= 0 && snap.Download < 100)
                {
                    peer.Kind = Kind.Downloading;
                    peer.Percent = snap.Download;
                    peer.EtaSeconds = Eta(peer.Actor, snap.Download, now);
                }
                else if (snap != null && snap.Download == 100) peer.Kind = Kind.Checking;
                else peer.Kind = p.State == PeerMap.Checking ? Kind.Checking : Kind.Missing;
                list.Add(peer);
            }
            // The keys are copied with ToList because removing entries from a Dictionary while
            // enumerating it throws. Dropping departed actors keeps the rates from growing without
            // bound.
            foreach (int a in _rate.Keys.Where(k => !seen.Contains(k)).ToList()) _rate.Remove(a);
            return list;
        }

        /// <summary>
        /// Schätzung aus der bisherigen Downloadrate, aus der laufenden Messung.
        /// Ohne belastbare Messung -1 – eine gedachte Restzeit ist Unsinn.
        /// </summary>
        private static int Eta(int actor, int pct, float now)
        {
            // The first sample, or a percentage lower than the baseline (a restarted download),
            // sets a new baseline and gives no estimate. The baseline is never moved forward
            // otherwise, so the rate is averaged over the whole time since it was set.
            if (!_rate.TryGetValue(actor, out var s) || pct < s.pct)
            {
                _rate[actor] = (now, pct);
                return -1;
            }
            // Example: the baseline is 10 % at t = 100 and the current value is 40 % at t = 110.
            // The rate is 30/10 = 3 %/s, and the remaining 60 % gives CeilToInt(20) = 20 s. Less
            // than 2 s, or no progress, still gives −1.
            float seconds = now - s.t;
            if (seconds < 2f || pct <= s.pct) return -1;
            float rate = (pct - s.pct) / seconds;
            return Mathf.CeilToInt((100 - pct) / rate);
        }

        /// <summary>Was jeder gerade tut, je nach Lage.</summary>
        internal static (string de, string en) Describe(Peer p)
        {
            switch (p.Kind)
            {
                case Kind.Downloading:
                    // The remaining-time part is left out when EtaSeconds is −1.
                    string eta = p.EtaSeconds >= 0
                        ? $" (noch ~{Duration(p.EtaSeconds)})"
                        : "";
                    string etaEn = p.EtaSeconds >= 0
                        ? $" (~{Duration(p.EtaSeconds)} left)"
                        : "";
                    return ($"lädt {p.Percent} %{eta}", $"downloading {p.Percent} %{etaEn}");
                case Kind.Checking: return ("prüft …", "checking …");
                case Kind.Missing: return ("Karte fehlt noch", "map still missing");
                case Kind.Failed: return ("Download fehlgeschlagen – wird nicht mehr abgewartet", "download failed – no longer waited for");
                case Kind.NoMod: return ("ohne Peak Workshop – wird nicht abgewartet", "without Peak Workshop – not waited for");
                default: return ("andere Mod-Fassung – wird nicht abgewartet", "different mod version – not waited for");
            }
        }

        /// <summary>Kurzangabe für den Hinweistext.</summary>
        internal static string Duration(int seconds)
        {
            // Example: 125 s becomes "2:05 min" and 75 s becomes "75 s". The switch to minutes
            // happens at 90 s.
            if (seconds >= 90) return $"{seconds / 60}:{seconds % 60:00} min";
            return seconds + " s";
        }

        /// <summary>Zusammenfassung der noch Wartenden, deutsch und englisch.</summary>
        internal static (string de, string en) Summary()
        {
            // Only waited-for peers are listed. For downloads a shorter text than Describe is
            // used: the percentage and, when known, the remaining time.
            var wait = _peers.Where(p => p.Waited).ToList();
            string de = string.Join(", ", wait.Select(p => p.Name + " " +
                (p.Kind == Kind.Downloading ? p.Percent + " %" + (p.EtaSeconds >= 0 ? " (noch ~" + Duration(p.EtaSeconds) + ")" : "") : Describe(p).de)));
            string en = string.Join(", ", wait.Select(p => p.Name + " " +
                (p.Kind == Kind.Downloading ? p.Percent + " %" + (p.EtaSeconds >= 0 ? " (~" + Duration(p.EtaSeconds) + " left)" : "") : Describe(p).en)));
            return (de, en);
        }

        /// <summary>Einmal je Änderung, sonst je 20 s eine Erinnerung.</summary>
        private static void LogWaiting(bool first)
        {
            // The signature holds each actor and its kind, not the percentages. So a line is
            // written on the first call, whenever a peer changes kind or joins or leaves, and
            // otherwise at most every 20 s.
            string sig = string.Join(";", _peers.Select(p => p.Actor + ":" + p.Kind));
            float now = Time.realtimeSinceStartup;
            if (!first && sig == _lastLog && now < _nextProgressLog) return;
            _lastLog = sig;
            _nextProgressLog = now + 20f;
            var wait = _peers.Where(p => p.Waited).ToList();
            var skip = _peers.Where(p => !p.Waited).ToList();
            string s = wait.Count > 0
                ? "warte auf " + string.Join(", ", wait.Select(p => p.Name + " (" + Describe(p).de + ")")) + " …"
                : "niemand mehr, auf den gewartet wird";
            if (skip.Count > 0)
                s += " | nicht abgewartet: " + string.Join(", ", skip.Select(p => p.Name + " (" + Describe(p).de + ")"));
            // This hint only appears when a failed download is what blocks the automatic start in
            // Tick.
            if (skip.Any(p => p.Kind == Kind.Failed)) s += " – Gastgeber entscheidet (Jetzt starten / Abbrechen)";
            Plugin.Log.LogInfo("[Forge/Lobby] Start vorgemerkt" + (first ? "" : $" ({Elapsed:0} s)") + ": " + s);
        }

        // --- Raum-Eigenschaft pmf.arm ---------------------------------------------------------

        private static void SetProp(double value)
        {
            try
            {
                // Errors while setting the property are only logged, so arming still succeeds
                // locally.
                var ht = new Hashtable { { "pmf.arm", value } };
                SessionState.SetRoom(ht, null, "Start vorgemerkt");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Lobby] pmf.arm setzen: " + e.Message);
            }
        }

        /// <summary>Merker aus dem Raum nehmen, wenn es ihn gibt.</summary>
        private static void ClearProp()
        {
            try
            {
                // Only the host changes the property, and only when a positive value is present. A
                // null value removes the key from the Photon room properties.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                if (SessionState.Room.Arm <= 0) return;
                var ht = new Hashtable { { "pmf.arm", null } };
                SessionState.SetRoom(ht, null, "Start-Vormerkung zurückgenommen");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Lobby] pmf.arm löschen: " + e.Message);
            }
        }

        /// <summary>
        /// Veraltete Start-Vormerkung aus dem Raum löschen – höchstens alle 5 s und nur als Gastgeber
        /// in einer laufenden Sitzung.
        /// </summary>
        private static void ClearStaleProp()
        {
            // Throttled to one attempt every 5 s. Tick reaches this only while not armed, so a
            // pmf.arm left in the room by an earlier arming, or by an earlier host, is removed by
            // the current host. Any exception is ignored.
            if (Time.realtimeSinceStartup < _nextStaleClear) return;
            _nextStaleClear = Time.realtimeSinceStartup + 5f;
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !ForgeSession.Active) return;
                if (SessionState.Room.Arm <= 0) return;
                Plugin.Log.LogInfo("[Forge/Lobby] Veraltete Start-Vormerkung (pmf.arm) im Raum – wird gelöscht.");
                ClearProp();
            }
            catch { }
        }

        [PmfBoot(21)]
        internal static void Boot(BootContext ctx)
        {
            // Adds the Ticker only once to the host object, so repeated boots do not double the
            // tick rate.
            if (ctx?.Host != null && ctx.Host.GetComponent<Ticker>() == null) ctx.Host.AddComponent<Ticker>();
        }

        private sealed class Ticker : MonoBehaviour
        {
            private float _next;
            private void Update()
            {
                // Uses real time, so the 0.5 s rhythm does not depend on the frame rate or on time
                // scale. Exceptions from Tick are logged as warnings.
                if (Time.realtimeSinceStartup < _next) return;
                _next = Time.realtimeSinceStartup + 0.5f;
                try { Tick(); }
                catch (System.Exception e) { Plugin.Log.LogWarning("[Forge/Lobby] Start-Vormerkung, Takt: " + e.Message); }
            }
        }

        internal sealed class Peer
        {
            internal int Actor;
            internal string Name = "";
            internal Kind Kind;
            internal int Percent = -1;
            /// <summary>Geschätzte Sekunden, -1 ohne Schätzung.</summary>
            internal int EtaSeconds = -1;

            /// <summary>
            /// Downloading, Checking and Missing are waited for. Failed, NoMod and OtherVersion are
            /// not.
            /// </summary>
            internal bool Waited => Kind == Kind.Downloading || Kind == Kind.Checking || Kind == Kind.Missing;
        }

        internal enum Kind { Downloading, Checking, Missing, Failed, NoMod, OtherVersion }

        internal enum Result { Started, Armed, NeedsForce, Failed }

        /// <summary>
        /// _since is the arming time, _nextProgressLog is the next reminder log, _nextStaleClear
        /// throttles ClearStaleProp, and _noteUntil ends the note. All are values of
        /// Time.realtimeSinceStartup.
        /// </summary>
        private static float _since, _nextProgressLog, _nextStaleClear;
        private static float _noteUntil;
        internal static bool Armed { get; private set; }

        private static List<Peer> _peers = new List<Peer>();
        private static string _lastLog = "";

        /// <summary>actor → (Zeitpunkt, Prozent) für die Rate und die Restzeit.</summary>
        private static readonly Dictionary<int, (float t, int pct)> _rate = new Dictionary<int, (float t, int pct)>();
    }
}
