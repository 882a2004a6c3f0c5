using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Team setup, assignment and result of a team match.
    ///
    /// Everything lives in the room properties (pmf.tcfg, pmf.teams, pmf.trev, pmf.koth,
    /// pmf.win, pmf.why): the room is the one channel every client receives identically.
    /// Only the host (master) writes; a pending write is overlaid on the room state until the
    /// server echoes its revision (pmf.trev) back.
    ///
    /// The assignment is binding while a round runs (<see cref="Locked"/>); before that the
    /// host may move people around.
    /// </summary>
    internal static class TeamState
    {
        private const float UnconfirmedSeconds = 20f;

        // ==================================================================== snapshot

        /// <summary>
        /// Immutable view of the room config. Rebuilt only when one of the read room values
        /// changed (reference check) - a tick never allocates a new config.
        /// </summary>
        internal sealed class Snapshot
        {
            internal string Room = "";
            internal TeamConfig Config;
            internal string ConfigJson;
            internal Dictionary<string, int> Teams;
            internal object RevRaw;
            internal int Rev;
            internal float[] Koth;
            internal object WinRaw;
            internal int Winner = -1;
            internal string Why = "";
            internal bool Unconfirmed;
            internal Color[] ColorTable;
            // Reference tokens for the cache check.
            internal object RefCfg;
            internal object RefTeams;
            internal object RefRev;
            internal object RefKoth;
            internal object RefWin;
            internal object RefWhy;
            internal Hashtable RefSent;
        }

        private static Snapshot _snap;

        private static Hashtable _sent;
        private static string _sentRoom;
        private static float _sentAge;
        private static string _cfgJson;
        private static TeamConfig _cfgValue;
        private static bool _installed;
        private static bool _restorePending;
        private static float _restoreUntil;
        internal static ConfigEntry<string> LastConfig;
        private static MapRuleSource _rules;
        private static string _appliedKey;
        private static float _syncAt;

        /// <summary>Raised whenever the team state may have changed.</summary>
        internal static event Action Changed;

        // Per-frame throttle for Current; Invalidate() bypasses it via _dirty.
        private static int _snapFrame = -1;
        private static bool _dirty = true;
        /// <summary>
        /// Until Install pins it, this is -1 and any thread may rebuild.
        /// </summary>
        private static int _mainThread = -1;
        /// <summary>
        /// Before the first landing is recorded, no run equals this value, so a round state in the
        /// airport locks.
        /// </summary>
        private static int _airportRun = int.MinValue;
        private static float _rulesAt = -10f;

        /// <summary>Map-bound settings the host's last wish tried to change.</summary>
        internal static List<string> LastIgnored = new List<string>();

        /// <summary>
        /// Besides the keys the snapshot reads, pmf.state, pmf.t0 and pmf.run are watched. Locked,
        /// GraceLeft and TimeLeft depend on them, so their changes must also raise Changed.
        /// </summary>
        private static readonly string[] Watched = { "pmf.tcfg", "pmf.teams", "pmf.trev", "pmf.koth", "pmf.win", "pmf.why", "pmf.state", "pmf.t0", "pmf.run" };

        /// <summary>
        /// The current snapshot, rebuilt at most once per frame unless invalidated.
        /// Off the main thread: the last main-thread snapshot if there is one, else an empty one.
        /// </summary>
        internal static Snapshot Current
        {
            get
            {
                // Refresh changes shared statics and reads Unity and Photon state, so only the
                // pinned main thread rebuilds. Other threads get the last snapshot, or EmptySnap
                // before the first one.
                int main = _mainThread;
                if (main >= 0 && Thread.CurrentThread.ManagedThreadId != main)
                    return _snap ?? EmptySnap;
                int f = Time.frameCount;
                // There is at most one rebuild per frame. Invalidate sets _dirty to force another
                // within the same frame.
                if (_snap != null && !_dirty && f == _snapFrame)
                    return _snap;
                _snap = Refresh(_snap);
                _snapFrame = f;
                _dirty = false;
                return _snap;
            }
        }

        /// <summary>The current team setup (normalized).</summary>
        internal static TeamConfig Config => Current.Config;

        /// <summary>
        /// True while a round is running. Never in the hub; in the airport only when the run
        /// differs from the one seen on arrival.
        /// </summary>
        internal static bool Locked
        {
            get
            {
                // If the room state cannot be read, teams count as unlocked.
                RoomSnapshot st;
                try { st = MapResolver.Room; }
                catch { return false; }
                if (st.Phase == SessionPhase.Hub) return false;
                // Airport: the round state may be left over from a finished or abandoned run;
                // only a run other than the one we landed with locks the teams.
                if (InAirportScene)
                    return st.Run != _airportRun;
                return true;
            }
        }

        /// <summary>Who won - a team id (&gt;= 0), 16 for nobody (tie), -1 for none yet.</summary>
        internal static int Winner => Current.Winner;

        /// <summary>Why (peak, koth, score, rounds, exit) - advisory.</summary>
        internal static string WinReason => Current.Why;

        /// <summary>Userid-keyed assignment: the active room slots, read-only.</summary>
        internal static IReadOnlyDictionary<string, int> Assignments => Current.Teams;

        /// <summary>True during the spawn protection at the start of a round.</summary>
        internal static bool InGrace => GraceLeft > 0f;

        /// <summary>Seconds of spawn protection left (0 once over or not applicable); computed locally from the round start (<see cref="StartCountdown.MatchStarted"/>) and the server time (<see cref="PhotonNetwork.Time"/>).</summary>
        internal static float GraceLeft
        {
            get
            {
                RoomSnapshot st = SessionState.Room;
                float grace = Current.Config.Grace;
                if (st == null || st.Phase != SessionPhase.Running || grace <= 0f) return 0f;
                double t0;
                // A round that has not started yet leaves the full grace.
                if (!StartCountdown.MatchStarted(st, out t0)) return grace;
                // A non-positive start time counts as protection over.
                if (t0 <= 0.0) return 0f;
                double now;
                try { now = PhotonNetwork.Time; } catch { return 0f; }
                double left = t0 + grace - now;
                // A remainder beyond grace + 5 s means the round start or the clock cannot be
                // trusted, so there is no protection. Example: grace 10, t0 100, now 104 gives 6.
                return left > 0 && left <= grace + 5.0 ? (float)left : 0f;
            }
        }

        /// <summary>KOTH meter per team.</summary>
        internal static float[] Koth => Current.Koth;

        /// <summary>Team colour: palette defaults and overrides from the map rules. Negative (no team) = neutral grey.</summary>
        internal static Color ColorOf(int team)
        {
            if (team < 0) return NeutralColor;
            Snapshot s = Current;
            // The colour table is built lazily once per snapshot and stored on it; a new snapshot
            // builds its own.
            Color[] tbl = s.ColorTable ?? (s.ColorTable = BuildColorTable(s.Config));
            // Teams beyond the table fall back to the palette by modulo.
            return team < tbl.Length ? tbl[team] : DefaultColorValues[team % DefaultColorValues.Length];
        }

        /// <summary>Display name of a team: the configured name, else the role side name or palette default; in FFA the player's nickname.</summary>
        internal static string NameOf(int team)
        {
            if (team < 0) return Loc.Tr("ohne Team", "no team");
            // 16 is the "nobody" result (tie) of Winner.
            if (team == TeamConfig.NoWinner) return Loc.Tr("Niemand", "Nobody");
            TeamConfig c = Current.Config;
            if (c.Mode == "coop") return Loc.Tr("Alle", "Everyone");
            if (c.Mode == "ffa")
            {
                Player p = PlayerInSlot(team);
                if (p != null && !string.IsNullOrEmpty(p.NickName)) return p.NickName;
                return Loc.Tr("Spieler " + (team + 1), "Player " + (team + 1));
            }
            if (team < c.Names.Count && !string.IsNullOrEmpty(c.Names[team])) return c.Names[team];
            string role = RoleTeamName(c, team);
            if (role != null) return role;
            int i = team % DefaultNamesDe.Length;
            return Loc.Tr(DefaultNamesDe[i], DefaultNamesEn[i]);
        }

        internal static string LogName(int team)
        {
            if (team == TeamConfig.NoWinner) return "niemand (Unentschieden)";
            return LogName(team, Current.Config);
        }

        /// <summary>Seconds left on the round clock; -1 = no time limit (mode without one, or the clock not started yet). For the HUD countdown.</summary>
        internal static float TimeLeft
        {
            get
            {
                RoomSnapshot st = SessionState.Room;
                if (Current.Config.Engine == "rounds") return MatchRounds.PhaseLeft;
                float limit = MatchModes.TimeLimitOf(Current.Config);
                if (st == null || limit <= 0f || st.Phase != SessionPhase.Running) return -1f;
                double el = TeamMatch.RoundElapsed(st);
                return el < 0 ? -1f : (float)Math.Max(0.0, limit - el);
            }
        }

        /// <summary>Team of the player with this UserId; -1 = free. In coop everyone is in team 0.</summary>
        internal static int TeamOfKey(string key)
        {
            Snapshot s = Current;
            TeamConfig c = s.Config;
            // In coop every non-empty key is team 0, assigned or not.
            if (c.Mode == "coop") return string.IsNullOrEmpty(key) ? -1 : 0;
            int slot;
            if (key == null || !s.Teams.TryGetValue(key, out slot)) return -1;
            // Entries beyond TeamCount read as free, so shrinking the setup hides stale entries
            // without rewriting the table.
            if (slot < 0 || slot >= c.TeamCount) return -1;
            return slot;
        }

        /// <summary>Who sits in this slot right now; null if nobody. With several players in the slot, the lowest ActorNumber.</summary>
        internal static Player PlayerInSlot(int slot)
        {
            if (slot < 0) return null;
            Player best = null;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room?.Players == null) return null;
                // The lowest ActorNumber wins, so the holder shown is stable when several players
                // share a slot.
                foreach (Player p in room.Players.Values)
                    if (p != null && !p.IsInactive && TeamRules.TeamOf(p) == slot && (best == null || p.ActorNumber < best.ActorNumber))
                        best = p;
            }
            catch { return null; }
            return best;
        }

        // ==================================================================== host: write

        /// <summary>
        /// Host: set the team setup (key pmf.tcfg) and settle the assignment (pruning, auto-assign in random mode, ffa slots). Refused while a round is running.
        /// </summary>
        internal static bool HostSetConfig(TeamConfig c) { return HostSetConfig(c, false); }

        /// <summary>
        /// <paramref name="force"/> permits writing the settings <b>during</b> a round too
        /// (map rules applied on departure or on a live rule sync). A refusal means
        /// unchanged settings.
        /// </summary>
        internal static bool HostSetConfig(TeamConfig c, bool force)
        {
            try
            {
                if (c == null) { TeamLog.Warn("Team-Einstellungen: nichts übergeben."); return false; }
                if (!CanWrite("Team-Einstellungen", force)) return false;
                // The caller's object stays untouched; all changes go to a normalized clone.
                TeamConfig next = c.Clone().Normalize();
                // Map rules override the host's wish.
                MapRuleSource src = MapRules;
                List<string> ignored = next.ApplyMapRules(src.Config);
                LastIgnored = ignored;
                if (ignored.Count > 0)
                    TeamLog.Info("Team-Einstellungen: " + string.Join(", ", ignored) + " – legt die Karte fest (" + src.Label + "), Wunsch ignoriert.");

                Snapshot cur = Current;
                string json = next.ToJson();
                // Work on a copy: the snapshot's dictionary may be shared with later snapshots.
                Dictionary<string, int> table = Mutable(cur.Teams);
                string how = Settle(table, ActivePlayers(), next, cur.Config);
                bool cfgChanged = !string.Equals(json, cur.ConfigJson, StringComparison.Ordinal);
                bool tableChanged = !SameTable(table, cur.Teams);
                // Even with nothing to send, the accepted setup is remembered locally.
                if (!cfgChanged && !tableChanged) { SaveLast(json); return true; }

                Hashtable props = new Hashtable();
                if (cfgChanged) props["pmf.tcfg"] = json;
                if (tableChanged) props["pmf.teams"] = ToHashtable(table);
                if (!Write(props, "Team-Einstellungen")) return false;
                // The setup is saved only after the room write was accepted, so a refused write
                // leaves LastConfig as it was.
                SaveLast(json);
                TeamLog.Info("Einstellungen: " + next.Summary() + (tableChanged && how.Length > 0 ? " – Zuteilung: " + how : "") + (force && Locked ? " (während der Runde erzwungen)" : "") + ".");
                return true;
            }
            catch (Exception e) { TeamLog.Warn("Team-Einstellungen setzen: " + e.GetType().Name + ": " + e.Message); return false; }
        }

        // ---------------------------------------------------------- map rules (server truth)

        /// <summary>
        /// The rules the current map dictates. Re-resolved at most every 0.5 s; the resolved
        /// source is reused while its identity key is unchanged.
        /// </summary>
        internal static MapRuleSource MapRules
        {
            get
            {
                float now = Time.realtimeSinceStartup;
                // The throttle uses unscaled real time, so a paused or slowed game still
                // re-resolves.
                if (_rules != null && now - _rulesAt < 0.5f) return _rules;
                _rulesAt = now;
                // On failure an error source is cached. Its Key "error" matches no real key, so
                // the next resolve after 0.5 s starts fresh.
                try { _rules = ResolveRules(_rules); }
                catch (Exception e) { _rules = new MapRuleSource { Where = "error", Problem = e.GetType().Name + ": " + e.Message, Key = "error" }; }
                return _rules;
            }
        }

        /// <summary>Resolves the current rule source; reuses <paramref name="old"/> when the identity key is unchanged.</summary>
        private static MapRuleSource ResolveRules(MapRuleSource old)
        {
            if (!InAirportScene)
            {
                // Outside the airport: the map in flight.
                PeakMap m = RuntimeGenerator.ActiveMap;
                if (m == null) return new MapRuleSource { Where = "none", Key = "level:none" };
                // Keyed by map id and instance: a new map object means freshly read rules.
                string key = "level:" + m.Id + ":" + RuntimeHelpers.GetHashCode(m).ToString(CultureInfo.InvariantCulture);
                if (old != null && old.Key == key) return old;
                return FromSpec(m, "level", key);
            }
            if (LaunchPlan.Mode == "vanilla")
                return new MapRuleSource { Where = "vanilla", Key = "vanilla" };
            string id = LaunchPlan.ActiveMapId ?? "";
            if (id.Length == 0)
                return new MapRuleSource { Where = "none", Key = "airport:none" };
            string dir = Path.Combine(EditorSession.MapsRoot(), id);
            string manifest = Path.Combine(dir, "map.json");
            // The manifest's write time is part of the key, so saving map.json re-reads it. A
            // missing file gives stamp 0 and a load error.
            long stamp = File.Exists(manifest) ? File.GetLastWriteTimeUtc(manifest).Ticks : 0L;
            string airportKey = "airport:" + id + ":" + stamp.ToString(CultureInfo.InvariantCulture);
            if (old != null && old.Key == airportKey) return old;
            if (!MapLoader.TryLoad(dir, out PeakMap map, out List<string> errs) || map == null)
                return new MapRuleSource { MapId = id, Where = "error", Key = airportKey, Problem = (errs != null && errs.Count > 0) ? errs[0] : "map.json nicht lesbar" };
            return FromSpec(map, "airport", airportKey);
        }

        private static MapRuleSource FromSpec(PeakMap map, string where, string key)
        {
            MapRuleSource src = new MapRuleSource { Config = TeamConfig.FromMap(map) };
            src.MapId = map.Id ?? "";
            src.Title = string.IsNullOrWhiteSpace(map.Title) ? map.Id ?? "" : map.Title;
            src.Where = where;
            src.HasBlock = map.Teams != null || map.Game != null;
            src.Players = map.Players;
            src.Key = key;
            return src;
        }

        /// <summary>Host, about twice a second: settings follow the current map (SetConfig settles).</summary>
        private static void SyncMapRules() { SyncMapRules(false); }

        /// <summary>External entry point of the live sync: discard the rules cache first, then sync.</summary>
        internal static void SyncLiveRules()
        {
            _rules = null;
            _rulesAt = -10f; // force re-resolve
            SyncMapRules(true);
        }

        private static void SyncMapRules(bool departure, PeakMap flying = null)
        {
            // Throttled to every 0.5 s unless forced (departure / live sync).
            float now = Time.realtimeSinceStartup;
            if (!departure && now < _syncAt) return;
            // The next slot is set even on forced runs, so a departure also holds off the regular
            // sync for 0.5 s.
            _syncAt = now + 0.5f;
            try
            {
                // The restore must run before the first rule sync. A sync would write pmf.tcfg,
                // and TryRestoreLast skips any room that already carries a setup.
                if (_restorePending && !departure) return; // letzte Einstellung erst zurückholen
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || (Locked && !departure)) return;
                if (departure) _rulesAt = -10f; // force a fresh resolve
                MapRuleSource src = flying != null ? FromSpec(flying, "level", "level:" + flying.Id) : MapRules;
                if (src.Where == "error") return; // unreadable right there: keep as it is
                Snapshot cur = Current;
                // The map counts as changed when the room has no setup yet, or when the applied
                // identity differs. With _appliedKey null (fresh after joining or leaving) and a
                // setup already in the room, the room's values are kept and only the map rules are
                // re-applied.
                bool mapChanged = cur.ConfigJson == null || (_appliedKey != null && _appliedKey != src.Identity);
                // With no setup in the room yet, the sync starts from the default (coop, Friendly
                // Fire on).
                TeamConfig scratch = cur.ConfigJson != null ? cur.Config.Clone() : new TeamConfig();
                if (mapChanged)
                {
                    // A map switch discards the round settings (the whole Game block) before the
                    // new map's rules come in: values from the previous map must not survive
                    // on a map without a matching setting.
                    scratch.Game = src.Config.Game != null ? src.Config.Game.Clone() : null;
                    scratch.FlatFromGame();
                    if (src.HasBlock) scratch.ApplyMapDefaults(src.Config);
                    else TeamLog.Info("Neue Karte ohne Spielmodus-Block (" + src.Label + ") – Spielmodus auf Standard zurückgesetzt.");
                }
                // Map rules are always re-applied; on unchanged rules this is idempotent,
                // so nothing reverts when host and map agree.
                scratch.ApplyMapRules(src.Config);
                scratch.Normalize();
                string json = scratch.ToJson();
                string curJson = cur.ConfigJson ?? new TeamConfig().ToJson();
                // The identity is recorded even when nothing is written, so later syncs measure
                // map changes against this map.
                if (string.Equals(json, curJson, StringComparison.Ordinal)) { _appliedKey = src.Identity; return; }
                if (HostSetConfig(scratch, departure))
                {
                    _appliedKey = src.Identity;
                    TeamLog.Info("Regeln der Karte übernommen (" + src.Label + (mapChanged ? ", neu" : "") + "): " + scratch.Summary() + ".");
                }
                else _syncAt = now + 3f; // retry in a few seconds
            }
            catch (Exception e) { _syncAt = now + 5f; TeamLog.Warn("Regeln der Karte übernehmen: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Host: a player's slot change (-1 = free). Refused while a round is running.</summary>
        internal static bool HostAssign(string userId, int team) { return HostAssign(userId, team, false); }

        /// <summary>Host: a player's slot change; <paramref name="force"/> permits it during a round (see <see cref="HostSetConfig(TeamConfig,bool)"/>).</summary>
        internal static bool HostAssign(string userId, int team, bool force)
        {
            try
            {
                if (string.IsNullOrEmpty(userId)) { TeamLog.Warn("Zuteilung: keine UserId übergeben."); return false; }
                if (!CanWrite("Zuteilung", force)) return false;
                Snapshot cur = Current;
                TeamConfig c = cur.Config;
                // FFA always has 16 slots; team modes have Count.
                int slots = c.Mode == "ffa" ? TeamConfig.MaxSlots : c.Count;
                if (team < -1 || team >= slots)
                {
                    TeamLog.Warn("Zuteilung " + PlayerLabel(userId) + ": Team " + team + " gibt es nicht (0–" + (slots - 1) + ", −1 = entfernen).");
                    return false;
                }
                Dictionary<string, int> table = Mutable(cur.Teams);
                // Removing a player who has no entry succeeds without a write.
                if (team < 0) { if (!table.Remove(userId)) return true; }
                else
                {
                    int o;
                    // An unchanged slot succeeds without a write.
                    if (table.TryGetValue(userId, out o) && o == team) return true;
                    table[userId] = team;
                }
                Hashtable props = new Hashtable();
                props.Add("pmf.teams", ToHashtable(table));
                if (!Write(props, "Team-Zuteilung")) return false;
                TeamLog.Info("Zuteilung: " + PlayerLabel(userId) + " → " + (team < 0 ? "ohne Team" : LogName(team, c)) + ".");
                return true;
            }
            catch (Exception e) { TeamLog.Warn("Zuteilung: " + e.GetType().Name + ": " + e.Message); return false; }
        }

        /// <summary>Host: shuffles all active players onto the teams with the given seed.</summary>
        internal static bool HostRandomize(int seed)
        {
            try
            {
                if (!CanWrite("Zufällig verteilen", false)) return false;
                Snapshot cur = Current;
                TeamConfig c = cur.Config;
                List<Player> players = ActivePlayers();
                Dictionary<string, int> table = Mutable(cur.Teams);
                Randomize(table, players, c, seed);
                if (SameTable(table, cur.Teams))
                {
                    TeamLog.Info("Zufällig verteilen (Startwert " + seed + "): Ergebnis wie vorher.");
                    return true;
                }
                Hashtable props = new Hashtable();
                props.Add("pmf.teams", ToHashtable(table));
                if (!Write(props, "Teams zufällig verteilen")) return false;
                TeamLog.Info("Zufällig verteilt (Startwert " + seed + "): " + Describe(table, players, c) + ".");
                return true;
            }
            catch (Exception e) { TeamLog.Warn("Zufällig verteilen: " + e.GetType().Name + ": " + e.Message); return false; }
        }

        /// <summary>Host: re-balances the sizes (unassigned → smallest team; move off the largest until the spread is ≤1).</summary>
        internal static bool HostBalance()
        {
            try
            {
                if (!CanWrite("Ausgleichen", false)) return false;
                Snapshot cur = Current;
                TeamConfig c = cur.Config;
                List<Player> players = ActivePlayers();
                Dictionary<string, int> table = Mutable(cur.Teams);
                string how;
                if (c.Mode == "ffa") how = EnsureSlots(table, players);
                else { Prune(table, c.Count); how = Balance(table, players, c); }
                if (SameTable(table, cur.Teams)) { TeamLog.Info("Ausgleichen: schon ausgeglichen."); return true; }
                Hashtable props = new Hashtable();
                props.Add("pmf.teams", ToHashtable(table));
                if (!Write(props, "Teams ausgleichen")) return false;
                TeamLog.Info("Ausgeglichen: " + how + " – " + Describe(table, players, c) + ".");
                return true;
            }
            catch (Exception e) { TeamLog.Warn("Ausgleichen: " + e.GetType().Name + ": " + e.Message); return false; }
        }

        /// <summary>
        /// Host only, called right before the host departs: applies the current map's rules
        /// (forced) and writes a complete team assignment for all active players into the
        /// room, so the room keeps a settled state after the host change. A departure from
        /// outside the airport (the direct start) hands in the map it is about to fly.
        ///
        /// Pure best-effort: any failure is logged and swallowed.
        /// </summary>
        internal static void HostFreezeForDeparture(PeakMap flying = null)
        {
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                // Forced map rules come first, so the assignment below settles against the final
                // setup. Current is re-read after it.
                SyncMapRules(true, flying);
                Snapshot cur = Current;
                TeamConfig c = cur.Config;
                if (!c.IsTeamPlay) { TeamLog.Trace("Abflug: " + c.Summary() + " – keine Teams einzufrieren."); return; }
                List<Player> players = ActivePlayers();
                Dictionary<string, int> table = Mutable(cur.Teams);
                string how;
                bool wrote;
                if (c.Mode == "ffa") how = EnsureSlots(table, players);
                else if (c.Assign == "randomOnStart")
                {
                    int seed = NewSeed();
                    Randomize(table, players, c, seed);
                    how = "beim Abflug zufällig verteilt (Startwert " + seed + ")";
                }
                else { Prune(table, c.Count); how = FillUnassigned(table, players, c); }
                if (c.Engine == "roles")
                {
                    // Role engines assign their sides themselves; their description replaces
                    // the generic one.
                    string roles = MatchRoles.HostAssignRoles(players, table, c);
                    if (roles.Length > 0) how = roles;
                }
                wrote = !SameTable(table, cur.Teams);
                if (wrote)
                {
                    Hashtable props = new Hashtable();
                    props.Add("pmf.teams", ToHashtable(table));
                    if (!Write(props, "Teams beim Abflug einfrieren"))
                    {
                        TeamLog.Warn("Abflug: Die Team-Zuteilung ließ sich nicht senden – es gilt der bisherige Stand.");
                        // After a refused write the log describes the room's unchanged table, not
                        // the unsent one.
                        table = cur.Teams;
                        wrote = false;
                    }
                }
                TeamLog.Info("Abflug: Teams eingefroren (" + c.Summary() + ") – " + Describe(table, players, c) + (wrote ? " – " + how : "") + ".");
            }
            catch (Exception e) { TeamLog.Warn("Teams beim Abflug einfrieren: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Host: assigns the slot of a newcomer (FFA always; random teams at all times; other team modes only while locked).</summary>
        internal static void SettleNewcomer(Player p)
        {
            if (p == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            Snapshot cur = Current;
            TeamConfig c = cur.Config;
            if (!c.IsTeamPlay) return;
            string key = TeamRules.KeyOf(p);
            int slotPlayer;
            // A returning player with an in-range entry keeps it; nothing is written.
            if (key != null && cur.Teams.TryGetValue(key, out slotPlayer) && slotPlayer >= 0 && slotPlayer < c.TeamCount)
            {
                TeamLog.Info(Nick(p) + " ist (wieder) da – bleibt bei " + LogName(slotPlayer, c) + ".");
                return; // has a seat waiting again (e.g. they came back)
            }
            bool locked = Locked;
            List<Player> players = ActivePlayers();
            Dictionary<string, int> table = Mutable(cur.Teams);
            string how;
            if (c.Mode == "ffa") how = EnsureSlots(table, players);
            else if (locked || c.Assign == "random") { Prune(table, c.Count); how = FillUnassigned(table, players, c); }
            else { TeamLog.Info(Nick(p) + " wartet auf eine Zuteilung durch den Host (Zuteilung „" + c.Assign + "“)."); return; }
            if (SameTable(table, cur.Teams)) return;
            Hashtable props = new Hashtable();
            props.Add("pmf.teams", ToHashtable(table));
            if (Write(props, "Team für Neuzugang")) TeamLog.Info("Neuzugang " + Nick(p) + (locked ? " während der Runde" : "") + ": " + how + ".");
        }

        /// <summary>Host: active players without a valid slot (e.g. right after a master change) get one.</summary>
        internal static void SettleAll(string why)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            Snapshot cur = Current;
            TeamConfig c = cur.Config;
            if (!c.IsTeamPlay) return;
            List<Player> players = ActivePlayers();
            Dictionary<string, int> table = Mutable(cur.Teams);
            string how;
            if (c.Mode == "ffa") how = EnsureSlots(table, players);
            else if (Locked || c.Assign == "random") { Prune(table, c.Count); how = FillUnassigned(table, players, c); }
            else return;
            if (SameTable(table, cur.Teams)) return;
            Hashtable props = new Hashtable();
            props.Add("pmf.teams", ToHashtable(table));
            if (Write(props, "Teams nach " + why)) TeamLog.Info(why + ": " + how + ".");
        }

        // ==================================================================== lifecycle

        /// <summary>
        /// Wires the config entry and the session and scene events. Runs once.
        /// </summary>
        internal static void Install(BootContext ctx)
        {
            if (_installed) return;
            _installed = true;
            // Pin the main thread first: off it, Current only hands out the last snapshot.
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            ConfigFile cfg = ctx != null ? ctx.Config : null;
            if (cfg == null) cfg = Plugin.Instance?.Config;
            if (cfg != null && LastConfig == null)
                LastConfig = cfg.Bind("Teams", "LastConfig", "",
                    "Letzte Team-Einstellung des Hosts (JSON wie die Raumeigenschaft pmf.tcfg), gespeichert bei jeder Änderung. "
                    + "Beim Anlegen eines Online-Raums übernimmt der Host sie wieder, sofern sie Teams, jeder gegen jeden oder Friendly Fire aus vorsieht. "
                    + "Leer = jede Sitzung beginnt wie im Spiel (coop, Friendly Fire an).");
            // Room updates carry the settings, the assignment and the result - push refreshes.
            SessionState.RoomChanged += OnRoomChanged;
            SessionState.PlayerEntered += OnPlayersChanged;
            SessionState.PlayerLeft += OnPlayersChanged;
            SessionState.CreatedRoom += OnCreatedRoom;
            SessionState.JoinedRoom += OnJoinedRoom;
            SessionState.LeftRoom += OnLeftRoom;
            // Landing in the airport records the run we arrived with.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>Called regularly: write timeouts, the room restore and the map-rule sync.</summary>
        internal static void Maintain()
        {
            if (_sent != null)
            {
                bool running;
                try { running = PhotonNetwork.IsMessageQueueRunning; }
                catch { running = true; }
                // The timeout only ages while PUN's message queue runs. While it is paused, no
                // echo can arrive, so the pending write must not expire.
                if (running) _sentAge += Time.unscaledDeltaTime;
                if (_sentAge > UnconfirmedSeconds)
                {
                    TeamLog.Warn("Team-Änderung (pmf.trev " + PmfProps.Describe(_sent["pmf.trev"]) + ") nach " + UnconfirmedSeconds.ToString("0") + " s ohne Bestätigung "
                        + "vom Server – es gilt wieder der Stand des Raums (abgelehnt? siehe LorviNex_net.log).");
                    _sent = null;
                    // Dropping the overlay falls back to whatever the room actually holds.
                    Invalidate(true);
                }
            }
            if (_restorePending) TryRestoreLast();
            SyncMapRules(); // host: a switched map dictates teams/game again
        }

        private static void OnRoomChanged(Hashtable changed)
        {
            // Updates touching none of the watched keys are ignored and raise nothing.
            if (changed != null && changed.Count > 0 && !Touches(changed)) return;
            // No details about the change: a pending write can no longer be trusted.
            if (changed == null || changed.Count == 0) _sent = null;
            Invalidate(true);
        }

        private static bool Touches(Hashtable changed)
        {
            foreach (string k in Watched) if (changed.ContainsKey(k)) return true;
            return false;
        }

        private static void OnPlayersChanged(Player p) { Invalidate(true); }

        private static void OnCreatedRoom()
        {
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || room.IsOffline) return;
                _restorePending = true;
                // This opens the window TryRestoreLast uses when this client is not master yet.
                _restoreUntil = Time.realtimeSinceStartup + 15f;
            }
            catch (Exception e) { TeamLog.Warn("Raum erstellt: " + e.Message); }
        }

        private static void OnJoinedRoom()
        {
            // Joining while already in the airport: record the current run here; otherwise
            // OnSceneLoaded does it on landing.
            if (InAirportScene) _airportRun = SafeRun();
            Invalidate(false);
        }

        private static void OnLeftRoom()
        {
            _sent = null; // a pending write can no longer reach any room
            _sentRoom = null;
            _restorePending = false;
            _appliedKey = null; // the map is looked up again in the next room
            Invalidate(false);
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "Airport") return;
            _airportRun = SafeRun();
            Invalidate(true);
        }

        /// <summary>The current run number; 0 when it cannot be read.</summary>
        private static int SafeRun()
        {
            try { return MapResolver.Room.Run; }
            catch { return 0; }
        }

        /// <summary>Whether the active scene is the airport; false when unreadable.</summary>
        private static bool InAirportScene
        {
            get
            {
                try { Scene s = SceneManager.GetActiveScene(); return s.name == "Airport"; }
                catch { return false; }
            }
        }

        private static void Invalidate(bool raise)
        {
            _dirty = true;
            if (raise) RaiseChanged();
        }

        private static void RaiseChanged()
        {
            Action fn = Changed;
            if (fn == null) return;
            // A subscriber's failure must not skip the remaining ones.
            foreach (Action d in fn.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { TeamLog.Warn("Empfänger von TeamState.Changed (" + d.Method?.DeclaringType?.Name + "." + d.Method?.Name + ") warf " + e.GetType().Name + ": " + e.Message); }
            }
        }

        // -------------------------------------------------------------- room restore

        /// <summary>Master only: pushes the last persisted settings into a room that carries no setup yet.</summary>
        private static void TryRestoreLast()
        {
            try
            {
                if (!PhotonNetwork.InRoom) { _restorePending = false; return; }
                if (!PhotonNetwork.IsMasterClient)
                {
                    // As a non-master, the restore waits up to 15 s in case mastership arrives,
                    // then gives up.
                    if (Time.realtimeSinceStartup > _restoreUntil) _restorePending = false;
                    return;
                }
                // The restore is tried once as master, whatever the outcome.
                _restorePending = false;
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || room.IsOffline) return;
                // A room that already carries a setup, such as after a host change, is left alone.
                if (Current.ConfigJson != null) return; // the room already carries a setup (e.g. host migration)
                string last = LastConfig != null ? LastConfig.Value : null;
                if (string.IsNullOrWhiteSpace(last)) return;
                TeamConfig c = TeamConfig.Parse(last);
                if (c == null) { TeamLog.Warn("[Teams] LastConfig ist unlesbar – nicht übernommen."); return; }
                if (!c.RulesOn) return; // nothing beyond the default (coop, FF on) to restore
                if (HostSetConfig(c))
                    TeamLog.Info("Letzte Team-Einstellung übernommen ([Teams] LastConfig): " + c.Summary() + ".");
            }
            catch (Exception e) { TeamLog.Warn("Letzte Team-Einstellung übernehmen: " + e.Message); }
        }

        /// <summary>Remember the last setup in the config file (written on every host-side setup change).</summary>
        private static void SaveLast(string json)
        {
            try
            {
                if (LastConfig != null && !string.Equals(LastConfig.Value, json, StringComparison.Ordinal))
                    LastConfig.Value = json;
            }
            catch (Exception e) { TeamLog.Warn("[Teams] LastConfig speichern: " + e.Message); }
        }

        // ==================================================================== host internals

        private static bool CanWrite(string what, bool force)
        {
            if (!PhotonNetwork.InRoom) { TeamLog.Warn(what + ": nicht in einem Raum."); return false; }
            if (!PhotonNetwork.IsMasterClient) { TeamLog.Warn(what + ": Das darf nur der Host (Master)."); return false; }
            if (!force && Locked)
            {
                RoomSnapshot st = MapResolver.Room;
                TeamLog.Warn(what + ": Teams sind gesperrt, solange eine Runde läuft (pmf.state=" + st.Phase + ", Lauf " + st.Run + ").");
                return false;
            }
            return true;
        }

        /// <summary>
        /// One room-property write: adds the monotonic Rev (rollback guard), remembers what we
        /// sent (for <see cref="Current"/>'s overlay) and resets the timeout clock.
        /// </summary>
        private static bool Write(Hashtable props, string why)
        {
            Snapshot cur = Current;
            // The new Rev is the effective Rev plus one: room Rev 4 gives 5, and a room with no
            // Rev yet gives 1. The effective Rev includes the overlay, so a second write before
            // the echo builds on the first: 5, then 6.
            props["pmf.trev"] = (cur.RevRaw != null ? cur.Rev : 0) + 1;
            // The Rev we built on is passed to SetRoom as the expected room value. With no Rev in
            // the room, no expectation is sent.
            Hashtable oldExpected = cur.RevRaw != null ? new Hashtable { { "pmf.trev", cur.RevRaw } } : null;
            if (!SessionState.SetRoom(props, oldExpected, why)) return false;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                // Offline rooms keep no overlay; only writes to an online room wait for an echo.
                if (room != null && !room.IsOffline)
                {
                    Hashtable prev = new Hashtable();
                    // Pending writes in the same room accumulate. A teams-only write must not drop
                    // a tcfg that was sent earlier and is still unconfirmed, or the overlay would
                    // briefly fall back to the old setup.
                    if (_sent != null && _sentRoom == room.Name)
                        foreach (DictionaryEntry de in _sent) prev[de.Key] = de.Value;
                    foreach (DictionaryEntry de in props) prev[de.Key] = de.Value;
                    _sent = prev;
                    _sentRoom = room.Name;
                    _sentAge = 0f;
                }
            }
            catch (Exception e) { TeamLog.Warn("Gesendete Team-Werte merken: " + e.Message); }
            // This makes the next read of Current rebuild in the same frame, so the overlay shows
            // at once.
            Invalidate(true);
            return true;
        }

        /// <summary>Whether the server has confirmed our pending write (its Rev arrived back).</summary>
        private static bool Echoed(Hashtable raw)
        {
            if (_sent == null) return true;
            if (!PmfProps.Has(raw, "pmf.trev")) return false;
            // Any room Rev at or above the one we sent counts as confirmed. With sent Rev 5, a
            // room at 6 from a later writer also clears the overlay. A room without pmf.trev never
            // confirms it.
            return PmfProps.Int(raw, "pmf.trev", 0) >= PmfProps.Int(_sent, "pmf.trev", 0);
        }

        // ==================================================================== snapshot building

        private static Snapshot Refresh(Snapshot old)
        {
            Room room = null;
            try { if (PhotonNetwork.InRoom) room = PhotonNetwork.CurrentRoom; }
            catch { room = null; }
            Hashtable raw = room?.CustomProperties;
            string name = room?.Name ?? "";
            if (_sent != null)
            {
                // The overlay is discarded once echoed, or when the room name differs from the
                // room it was sent to.
                if (_sentRoom != name || Echoed(raw)) _sent = null; // confirmed or we left before that
            }
            object cfgV = PmfProps.Get(raw, "pmf.tcfg");
            object teamV = PmfProps.Get(raw, "pmf.teams");
            object revV = PmfProps.Get(raw, "pmf.trev");
            object kothV = PmfProps.Get(raw, "pmf.koth");
            object winV = PmfProps.Get(raw, "pmf.win");
            object whyV = PmfProps.Get(raw, "pmf.why");
            // A pending write wins over the room until the server echoes it. Only tcfg, teams and
            // trev are overlaid, because Write is the only sender here; koth, win and why always
            // come straight from the room.
            Hashtable sent = _sent;
            if (sent != null)
            {
                if (sent.ContainsKey("pmf.tcfg")) cfgV = sent["pmf.tcfg"];
                if (sent.ContainsKey("pmf.teams")) teamV = sent["pmf.teams"];
                if (sent.ContainsKey("pmf.trev")) revV = sent["pmf.trev"];
            }
            // The cache check compares by reference. A value read from the room, or from the
            // pending overlay, keeps its identity until something replaces it, so any changed key
            // or a new overlay table forces a rebuild.
            if (old != null && old.Room == name && ReferenceEquals(old.RefSent, sent) && old.RefCfg == cfgV && old.RefTeams == teamV && old.RefRev == revV && old.RefKoth == kothV && old.RefWin == winV && old.RefWhy == whyV)
                return old;
            Snapshot s = new Snapshot
            {
                Room = name,
                RefSent = sent,
                RefCfg = cfgV, RefTeams = teamV, RefRev = revV, RefKoth = kothV, RefWin = winV, RefWhy = whyV,
                Unconfirmed = sent != null,
                ConfigJson = cfgV as string
            };
            s.Config = ConfigOf(s.ConfigJson);
            // Teams and Koth objects are reused across snapshots while their room value is
            // unchanged. Writers must therefore copy them (Mutable) rather than edit them in
            // place.
            s.Teams = (old != null && ReferenceEquals(old.RefTeams, teamV) && old.Teams != null) ? old.Teams : TeamsOf(teamV);
            s.RevRaw = revV;
            // The effective Rev comes from the overlay while a write is pending.
            s.Rev = revV != null ? Num(revV, 0) : 0;
            s.Koth = (old != null && ReferenceEquals(old.RefKoth, kothV) && old.Koth != null) ? old.Koth : KothOf(kothV);
            s.WinRaw = winV;
            // Anything below -1 drops to -1 (-5 → -1). An unreadable value decodes to -1.
            s.Winner = winV != null ? Math.Max(-1, Num(winV, -1)) : -1; // unknown/negative values drop to -1
            s.Why = whyV as string ?? "";
            return s;
        }

        /// <summary>Decoded setup for <paramref name="json"/>, cached while the text is unchanged.</summary>
        private static TeamConfig ConfigOf(string json)
        {
            if (json == null) return new TeamConfig();
            // This is a single-entry cache keyed by the exact text. An unreadable text caches its
            // fallback as well, so the warning is logged once per distinct text.
            if (_cfgValue != null && string.Equals(json, _cfgJson, StringComparison.Ordinal)) return _cfgValue;
            TeamConfig parsed = TeamConfig.Parse(json);
            if (parsed == null)
            {
                TeamLog.Warn("pmf.tcfg ist unlesbar (" + json.Length + " Zeichen) – es gilt coop mit Friendly Fire an (wie im Spiel).");
                parsed = new TeamConfig();
            }
            _cfgJson = json;
            _cfgValue = parsed;
            return parsed;
        }

        /// <summary>Room value → key (UserId) → slot.</summary>
        private static Dictionary<string, int> TeamsOf(object raw)
        {
            Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only dictionary values are room data; anything else is the empty set.
            if (!(raw is IDictionary fields)) return d;
            foreach (DictionaryEntry e in fields)
            {
                if (!(e.Key is string key) || key.Length == 0) continue;
                int t = Num(e.Value, -1);
                // Slots are kept only in 0..255, the range the table is written in (bytes).
                // Entries with a non-string or empty key are skipped.
                if (t >= 0 && t <= 255) d[key] = t;
            }
            return d;
        }

        // Shared empty meter.
        private static readonly float[] NoKoth = Array.Empty<float>();

        private static readonly Snapshot EmptySnap = new Snapshot { Config = new TeamConfig(), Teams = new Dictionary<string, int>(StringComparer.Ordinal), Koth = NoKoth };

        private static float[] KothOf(object raw)
        {
            // A float[] is returned as is, shared with the room property rather than copied.
            if (raw is float[] f) return f;
            if (raw is double[] d)
            {
                float[] f2 = new float[d.Length];
                for (int i = 0; i < d.Length; i++) f2[i] = (float)d[i];
                return f2;
            }
            if (raw is int[] n)
            {
                float[] f2 = new float[n.Length];
                for (int i = 0; i < n.Length; i++) f2[i] = n[i];
                return f2;
            }
            if (raw is object[] o)
            {
                float[] f2 = new float[o.Length];
                // Mixed arrays take floats and doubles as they are. Anything else goes through Num
                // and becomes a whole number, or 0.
                for (int i = 0; i < o.Length; i++) f2[i] = o[i] is float sf ? sf : o[i] is double sd ? (float)sd : Num(o[i], 0);
                return f2;
            }
            return NoKoth;
        }

        /// <summary>Int from a Hashtable value: int/byte/short/long/float/double and numeric strings decode; anything else or out of range gives <paramref name="def"/>.</summary>
        internal static int Num(object v, int def)
        {
            if (v is int i) return i;
            if (v is byte b) return b;
            if (v is short sh) return sh;
            if (v is long l) return l >= int.MinValue && l <= int.MaxValue ? (int)l : def;
            // Floating values truncate toward zero (2.9 → 2, -1.5 → -1). NaN or values outside the
            // int range give def.
            if (v is float fl) return float.IsNaN(fl) || fl < int.MinValue || fl > int.MaxValue ? def : (int)fl;
            if (v is double db) return double.IsNaN(db) || db < int.MinValue || db > int.MaxValue ? def : (int)db;
            if (v is string s) return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ? x : def;
            return def;
        }

        // ==================================================================== assignment functions

        /// <summary>Active players (not inactive), sorted by ActorNumber.</summary>
        internal static List<Player> ActivePlayers()
        {
            List<Player> v = new List<Player>();
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room?.Players != null)
                    foreach (Player p in room.Players.Values)
                        if (p != null && !p.IsInactive) v.Add(p);
            }
            catch { }
            // Sorting by ActorNumber makes fill order, balance moves and seeded shuffles
            // repeatable for the same players.
            v.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
            return v;
        }

        private static Dictionary<string, int> Mutable(Dictionary<string, int> src)
        {
            return src == null ? new Dictionary<string, int>(StringComparer.Ordinal)
                               : new Dictionary<string, int>(src, StringComparer.Ordinal);
        }

        private static Hashtable ToHashtable(Dictionary<string, int> table)
        {
            Hashtable h = new Hashtable(table.Count);
            foreach (KeyValuePair<string, int> kv in table)
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value >= 0 && kv.Value <= 255) h[kv.Key] = (byte)kv.Value;
            return h;
        }

        private static bool SameTable(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            // Two nulls count as equal; null against a table never does.
            if (a == null || b == null) return ReferenceEquals(a, b);
            if (a.Count != b.Count) return false;
            foreach (KeyValuePair<string, int> kv in a)
            {
                int o;
                if (!b.TryGetValue(kv.Key, out o) || o != kv.Value) return false;
            }
            return true;
        }

        /// <summary>Removes assignments outside 0 ..&lt;count (left over from a change downwards).</summary>
        private static void Prune(Dictionary<string, int> table, int count)
        {
            List<string> drop = null;
            // Negative entries are removed too.
            foreach (KeyValuePair<string, int> kv in table)
                if (kv.Value < 0 || kv.Value >= count) (drop ?? (drop = new List<string>())).Add(kv.Key);
            if (drop != null) foreach (string k in drop) table.Remove(k);
        }

        /// <summary>Slot of an active player in the team range (-1 = none).</summary>
        private static int TeamIn(Dictionary<string, int> table, Player p, int count)
        {
            string key = TeamRules.KeyOf(p);
            int t;
            return key != null && table.TryGetValue(key, out t) && t >= 0 && t < count ? t : -1;
        }

        private static int[] Sizes(Dictionary<string, int> table, List<Player> players, int count)
        {
            int[] s = new int[count];
            foreach (Player p in players)
            {
                int t = TeamIn(table, p, count);
                if (t >= 0) s[t]++;
            }
            return s;
        }

        private static int Smallest(int[] sizes)
        {
            int best = 0;
            for (int i = 1; i < sizes.Length; i++) if (sizes[i] < sizes[best]) best = i;
            return best; // ties: lower index
        }

        /// <summary>Largest team; ties go to the higher index.</summary>
        private static int Largest(int[] sizes)
        {
            int best = sizes.Length - 1;
            // Ties go to the higher index, while Smallest favours the lower one. With sizes
            // [3,1,3], big is 2 and small is 1.
            for (int i = sizes.Length - 2; i >= 0; i--) if (sizes[i] > sizes[best]) best = i;
            return best;
        }

        /// <summary>Gives every active player without a slot the smallest team (actor order) and bumps the counter.</summary>
        private static string FillUnassigned(Dictionary<string, int> table, List<Player> players, TeamConfig cfg)
        {
            int count = cfg.Count;
            int[] sizes = Sizes(table, players, count);
            List<string> log = new List<string>();
            foreach (Player p in players)
            {
                if (TeamIn(table, p, count) >= 0) continue;
                string key = TeamRules.KeyOf(p);
                if (key == null) continue;
                // Sizes are bumped per assignment: [2,1] puts the first newcomer in team 1, then
                // with [2,2] the next goes to team 0.
                int t = Smallest(sizes);
                table[key] = t;
                sizes[t]++;
                log.Add(Nick(p) + " → " + LogName(t, cfg));
            }
            return log.Count > 0 ? "ins kleinste Team: " + string.Join(", ", log) : "alle schon zugeteilt";
        }

        /// <summary>Equalises the spread to ≤1 by moving the last (actor order) player of the largest team into the smallest - capped at 64 moves.</summary>
        private static string Balance(Dictionary<string, int> table, List<Player> players, TeamConfig cfg)
        {
            string how = FillUnassigned(table, players, cfg);
            List<string> moved = new List<string>();
            // Each pass moves exactly one player. The 64 cap bounds the loop if a move does not
            // change the sizes.
            for (int guard = 0; guard < 64; guard++)
            {
                int[] sizes = Sizes(table, players, cfg.Count);
                int big = Largest(sizes), small = Smallest(sizes);
                if (sizes[big] - sizes[small] <= 1) break;
                Player m = null;
                // The mover is the highest ActorNumber in the largest team, so the latest joiners
                // move first.
                for (int i = players.Count - 1; i >= 0 && m == null; i--)
                    if (TeamIn(table, players[i], cfg.Count) == big) m = players[i];
                string key = TeamRules.KeyOf(m);
                if (key == null) break;
                table[key] = small;
                moved.Add(Nick(m) + " " + LogName(big, cfg) + " → " + LogName(small, cfg));
            }
            return moved.Count > 0 ? how + "; verschoben: " + string.Join(", ", moved) : how;
        }

        /// <summary>Seeded Fisher-Yates over the active players, then round robin (FFA: the first 16 get slots, the rest stay teamless).</summary>
        private static void Randomize(Dictionary<string, int> table, List<Player> players, TeamConfig cfg, int seed)
        {
            Player[] arr = players.ToArray();
            // The same seed over the same sorted player list gives the same shuffle, so a repeated
            // seed may report "as before".
            System.Random rnd = new System.Random(seed);
            for (int i = arr.Length - 1; i > 0; i--)
            {
                int j = rnd.Next(i + 1);
                Player tmp = arr[i]; arr[i] = arr[j]; arr[j] = tmp;
            }
            // Clearing drops departed players' entries too; only active players are re-dealt.
            table.Clear();
            bool ffa = cfg.Mode == "ffa";
            for (int i = 0; i < arr.Length; i++)
            {
                string key = TeamRules.KeyOf(arr[i]);
                if (key == null) continue;
                if (ffa && i >= TeamConfig.MaxSlots) continue; // teamless
                // In team mode, shuffled positions go round robin: with 3 teams, positions 0 to 5
                // get 0,1,2,0,1,2. In FFA the position is the slot.
                table[key] = ffa ? i : i % cfg.Count;
            }
        }

        /// <summary>FFA: every active player gets a slot of their own (slots of departed players are reused last); beyond 16 players, teamless.</summary>
        private static string EnsureSlots(Dictionary<string, int> table, List<Player> players)
        {
            HashSet<string> active = new HashSet<string>(StringComparer.Ordinal);
            foreach (Player p in players) { string k = TeamRules.KeyOf(p); if (k != null) active.Add(k); }
            // Active players keep an in-range slot unless an earlier one already holds it.
            HashSet<int> taken = new HashSet<int>();
            List<Player> fix = new List<Player>();
            foreach (Player p in players)
            {
                string key = TeamRules.KeyOf(p);
                if (key == null) continue;
                int t;
                // A slot outside 0..15, or one already claimed by an earlier player in actor
                // order, goes to fix. With duplicates, the lower ActorNumber keeps the slot.
                if (!table.TryGetValue(key, out t) || t < 0 || t >= TeamConfig.MaxSlots || !taken.Add(t)) fix.Add(p);
            }
            if (fix.Count == 0) return "alle haben einen eigenen Platz";
            // Slots still held by players who are no longer active.
            HashSet<int> freed = new HashSet<int>();
            foreach (KeyValuePair<string, int> kv in table)
                if (!active.Contains(kv.Key) && kv.Value >= 0 && kv.Value < TeamConfig.MaxSlots) freed.Add(kv.Value);
            List<string> log = new List<string>();
            foreach (Player p in fix)
            {
                string key = TeamRules.KeyOf(p);
                int slot = -1;
                // Untouched slots are preferred, so a departed player's slot survives for their
                // return as long as free ones remain.
                for (int i = 0; i < TeamConfig.MaxSlots && slot < 0; i++) if (!taken.Contains(i) && !freed.Contains(i)) slot = i;
                for (int i = 0; i < TeamConfig.MaxSlots && slot < 0; i++) if (!taken.Contains(i)) slot = i; // no untouched one: reuse a departed player's slot
                if (slot < 0) { table.Remove(key); log.Add(Nick(p) + " → kein Platz frei (mehr als " + TeamConfig.MaxSlots + " Spieler)"); }
                else
                {
                    // Reusing a departed player's slot removes every inactive holder of it, so one
                    // slot never maps to two keys.
                    if (freed.Remove(slot)) // the departed holders of this slot lose it
                    {
                        List<string> evict = new List<string>();
                        foreach (KeyValuePair<string, int> kv in table)
                            if (!active.Contains(kv.Key) && kv.Value == slot) evict.Add(kv.Key);
                        foreach (string k in evict) table.Remove(k);
                    }
                    table[key] = slot;
                    taken.Add(slot);
                    log.Add(Nick(p) + " → Platz " + (slot + 1));
                }
            }
            return "Plätze: " + string.Join(", ", log);
        }

        /// <summary>After applying a new setup: ffa slots; teams adapts self-healing (prune + random auto-assign).</summary>
        private static string Settle(Dictionary<string, int> table, List<Player> players, TeamConfig next, TeamConfig prev)
        {
            bool wasFfa = prev != null && prev.Mode == "ffa";
            if (next.Mode == "ffa")
            {
                // Switching into FFA discards team numbers, which mean nothing as slots.
                if (!wasFfa && table.Count > 0) table.Clear(); // the old team assignments are not slots
                return EnsureSlots(table, players);
            }
            if (wasFfa && table.Count > 0) table.Clear();
            // Modes other than teams and ffa need no assignment changes here.
            if (next.Mode != "teams") return "";
            int before = table.Count;
            Prune(table, next.Count);
            string pruned = table.Count < before ? (before - table.Count) + " Zuteilung(en) außerhalb von " + next.Count + " Teams entfernt" : "";
            // Only random assignment fills unassigned players automatically; otherwise only stale
            // entries are pruned.
            if (next.Assign != "random") return pruned;
            string fill = FillUnassigned(table, players, next);
            return pruned.Length > 0 ? pruned + "; " + fill : fill;
        }

        /// <summary>Fresh random seed from the server timestamp and the local tick count.</summary>
        private static int NewSeed()
        {
            int t;
            try { t = PhotonNetwork.ServerTimestamp; } catch { t = 0; }
            // The product may overflow and wrap in C#'s default unchecked context. Any int is a
            // valid seed.
            return t * 31 + Environment.TickCount;
        }

        // ==================================================================== naming

        private static string LogName(int team, TeamConfig cfg)
        {
            if (team < 0) return "ohne Team";
            if (cfg.Mode == "coop") return "alle";
            if (cfg.Mode == "ffa")
            {
                Player p = PlayerInSlot(team);
                return p == null ? "Platz " + (team + 1) : "„" + p.NickName + "" + "“ (Platz " + (team + 1) + ")";
            }
            return team < cfg.Names.Count && !string.IsNullOrEmpty(cfg.Names[team])
                ? "„" + cfg.Names[team] + "" + "“ (" + team + ")"
                : DefaultNamesDe[team % DefaultNamesDe.Length] + " (" + team + ")";
        }

        private static string Nick(Player p)
        {
            return p != null ? "„" + (string.IsNullOrEmpty(p.NickName) ? "?" : p.NickName) + "" + "“ (#" + p.ActorNumber.ToString(CultureInfo.InvariantCulture) + ")" : "?";
        }

        /// <summary>
        /// The lookup covers active players only; anyone else is logged by raw UserId.
        /// </summary>
        private static string PlayerLabel(string userId)
        {
            foreach (Player p in ActivePlayers())
                if (string.Equals(TeamRules.KeyOf(p), userId, StringComparison.Ordinal)) return Nick(p);
            return userId; // not in the room - at least identifiable in the log
        }

        /// <summary>Per-team listing of the active players plus "ohne Team: …" (for log lines).</summary>
        private static string Describe(Dictionary<string, int> table, List<Player> players, TeamConfig cfg)
        {
            int count = cfg.Mode == "ffa" ? TeamConfig.MaxSlots : cfg.Count;
            SortedDictionary<int, List<string>> groups = new SortedDictionary<int, List<string>>();
            List<string> none = new List<string>();
            foreach (Player p in players)
            {
                string key = TeamRules.KeyOf(p);
                int t;
                int slot = key != null && table.TryGetValue(key, out t) && t >= 0 && t < count ? t : -1;
                if (slot < 0) none.Add(Nick(p));
                else
                {
                    List<string> g;
                    if (!groups.TryGetValue(slot, out g)) groups[slot] = g = new List<string>();
                    g.Add(Nick(p));
                }
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, List<string>> kv in groups)
            {
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(cfg.Mode == "ffa" ? "Platz " + (kv.Key + 1) : LogName(kv.Key, cfg)).Append(": ").Append(string.Join(", ", kv.Value));
            }
            if (none.Count > 0) sb.Append(sb.Length > 0 ? " · " : "").Append("ohne Team: ").Append(string.Join(", ", none));
            return sb.Length > 0 ? sb.ToString() : "keine Spieler";
        }

        private static readonly string[] DefaultNamesDe = { "Rot", "Blau", "Grün", "Gelb", "Lila", "Orange", "Türkis", "Pink" };
        private static readonly string[] DefaultNamesEn = { "Red", "Blue", "Green", "Yellow", "Purple", "Orange", "Teal", "Pink" };
        private static readonly Color NeutralColor = new Color(0.62f, 0.62f, 0.62f);

        // --------------------------------------------------------------- colours

        private static readonly Color[] DefaultColorValues = BuildDefaultColors();

        private static Color[] BuildDefaultColors()
        {
            Color[] c = new Color[TeamConfig.DefaultColors.Length];
            for (int i = 0; i < c.Length; i++)
            {
                float r, g, b;
                // An unparseable palette entry shows as neutral grey.
                c[i] = TeamConfig.TryRgb(TeamConfig.DefaultColors[i], out r, out g, out b) ? new Color(r, g, b) : NeutralColor;
            }
            return c;
        }

        /// <summary>The colour table for one team setup: configured colours, then role side colours, then the palette defaults.</summary>
        private static Color[] BuildColorTable(TeamConfig cfg)
        {
            // The table always has at least one entry, even when TeamCount is 0.
            int n = Math.Max(1, cfg.TeamCount);
            Color[] c = new Color[n];
            string[] roleColors = RoleTeamColors(cfg);
            for (int i = 0; i < n; i++)
            {
                float r, g, b;
                if (i < cfg.Colors.Count && TeamConfig.TryRgb(cfg.Colors[i], out r, out g, out b)) c[i] = new Color(r, g, b);
                else if (roleColors != null && i < roleColors.Length && TeamConfig.TryRgb(roleColors[i], out r, out g, out b)) c[i] = new Color(r, g, b);
                else c[i] = DefaultColorValues[i % DefaultColorValues.Length];
            }
            return c;
        }

        /// <summary>
        /// Side names of 2-team role engines; they differ by mode.
        /// </summary>
        private static string RoleTeamName(TeamConfig cfg, int team)
        {
            if (cfg?.Game == null || cfg.Engine != "roles" || cfg.Mode != "teams" || team < 0 || team > 1) return null;
            switch (cfg.Game.Mode)
            {
                case "hunt": return team == 0 ? Loc.Tr("Gejagte", "Hunted") : Loc.Tr("Jäger", "Hunters");
                case "infection": return team == 0 ? Loc.Tr("Überlebende", "Survivors") : Loc.Tr("Infizierte", "Infected");
                case "hideseek": return team == 0 ? Loc.Tr("Versteckte", "Hiders") : Loc.Tr("Sucher", "Seekers");
                case "prophunt": return team == 0 ? Loc.Tr("Verwandelte", "Props") : Loc.Tr("Sucher", "Seekers");
                case "vip": return team == 0 ? Loc.Tr("Begleiter", "Escort") : Loc.Tr("Jäger", "Hunters");
                default: return null;
            }
        }

        /// <summary>
        /// Per-team colour defaults of role engines (resolved below the map's own colours).
        /// Null = the plain palette.
        /// </summary>
        private static string[] RoleTeamColors(TeamConfig cfg)
        {
            if (cfg?.Game == null || cfg.Engine != "roles") return null;
            switch (cfg.Game.Mode)
            {
                case "infection": return new[] { "#3E7BFA", "#3FB950" };
                case "hideseek":
                case "prophunt": return new[] { "#F2C94C", "#A371F7" };
                default: return new[] { "#3E7BFA", "#E5484D" };
            }
        }

        // ==================================================================== state

        // ---------------------------------------------------------------- map rules

        /// <summary>
        /// What the current map dictates: read from the map in flight outside the airport,
        /// from the manifest of the active map in the airport; nothing for the vanilla island.
        /// </summary>
        internal sealed class MapRuleSource
        {
            internal TeamConfig Config = new TeamConfig();
            /// <summary>false = map without "teams"/"game" block.</summary>
            internal bool HasBlock;
            internal string MapId = "";
            internal string Title = "";
            /// <summary>level / airport / vanilla / none / error.</summary>
            internal string Where = "none";
            internal string Problem;
            /// <summary>The map's player rules.</summary>
            internal PlayersSpec Players;
            /// <summary>Cache identity (changes on a map switch).</summary>
            internal string Key = "";

            /// <summary>
            /// Identity leaves out the manifest stamp and the object hash that Key carries.
            /// Re-reading the same map does not reset the Game block, while going from "airport:X"
            /// to "level:X" does count as a change.
            /// </summary>
            internal string Identity => Where + ":" + MapId;

            internal string Label => MapId.Length > 0 ? "Karte '" + MapId + "'" : Where == "vanilla" ? "Original-Insel" : "keine Karte";

            internal bool IsMapBound(string key) { return TeamConfig.IsBound(Config, key); }
            internal string SourceOf(string key) { return IsMapBound(key) ? "map" : "host"; }

            internal List<string> BoundKeys { get { return TeamConfig.BoundKeys(Config); } }
        }
    }
}
