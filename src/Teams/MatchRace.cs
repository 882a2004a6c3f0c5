/*
 * Tracks an individual course race on Photon: each client times its own run and reports
 * checkpoints and finishes, and the master client keeps the authoritative table and replicates it
 * to everyone. Local crossings go through Send, either straight into MasterEvent on the master or
 * as a reliable event to the master, where OnEvent checks the sender first. The master accumulates
 * entries in Mine, publishes them throttled under the room property "pmf.race", and Evaluate
 * declares a winner once the configured win rule is met. Other clients read the published table
 * through ReadRoom. All state is static and keyed by the room's run number, so data from an
 * earlier run is discarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Net;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>The race game mode: an individual course race (a team or solo).
    /// Falling in the race either means respawning at your last checkpoint or
    /// being eliminated outright (fall rule "eliminate").</summary>
    internal static class MatchRace
    {
        /// <summary>
        /// Points by finishing place for team scoring: index 0 is first place, so the first place
        /// earns 10 and the eighth earns 1.
        /// </summary>
        private static readonly int[] PlacePoints = { 10, 8, 6, 5, 4, 3, 2, 1 };

        /// <summary>
        /// Per-player race progress as kept by the master and replicated to the room.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Highest checkpoint number accepted for this player; 0 means none yet.
            /// </summary>
            internal int Cp;
            /// <summary>
            /// Finishing place, starting at 1; stays 0 until the player finishes.
            /// </summary>
            internal int Place;
            /// <summary>
            /// Finish time in milliseconds; -1 marks a player who has not finished.
            /// </summary>
            internal int FinishMs = -1;
            /// <summary>
            /// Time in milliseconds at which Cp was reached; used to break ties between players on
            /// the same checkpoint.
            /// </summary>
            internal int CpMs;
            /// <summary>
            /// Set when the player is eliminated; an entry that is out or finished takes no further
            /// updates.
            /// </summary>
            internal bool Out;
        }

        /// <summary>
        /// Master-side authoritative table, valid only for the run stored in _mineRun.
        /// </summary>
        private static readonly Dictionary<string, Entry> Mine =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static int _mineRun = int.MinValue;
        /// <summary>
        /// True once this master has copied the published room table into Mine for the current run.
        /// </summary>
        private static bool _adopted;
        /// <summary>
        /// _dirty marks Mine as changed since the last successful publish; _nextPublish is the
        /// unscaled time before which a non-forced publish is skipped.
        /// </summary>
        private static bool _dirty;
        private static float _nextPublish;
        /// <summary>
        /// Cached parse of the room property, rebuilt only when _readRef or _readRun no longer
        /// matches.
        /// </summary>
        private static Dictionary<string, Entry> _read =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static object _readRef;
        private static int _readRun = int.MinValue;
        private static int _qualify;
        private static int _readQualify;
        /// <summary>
        /// Run for which the local race clock was started; _sentCp and _sentFinish stop the same
        /// progress being reported twice in that run.
        /// </summary>
        private static int _localRun = int.MinValue;
        private static int _sentCp;
        private static bool _sentFinish;

        internal static bool Active
        {
            get
            {
                try
                {
                    // Any exception while reading config or room state counts as inactive, so
                    // callers never see a throw.
                    return TeamState.Config.Engine == "race"
                        && SessionState.Room.Phase == SessionPhase.Running
                        && LaunchPlan.FlightMode != "edit";
                }
                catch { return false; }
            }
        }

        private static RaceRules Rules => TeamState.Config.Game?.RaceR ?? new RaceRules();
        internal static bool Eliminates => Rules.OnFall == "eliminate";

        /// <summary>
        /// The master reads its own table only after it has adopted the current run; every other
        /// client, and a master before adoption, gets the parsed room value.
        /// </summary>
        internal static IReadOnlyDictionary<string, Entry> Table
        {
            get
            {
                if (PhotonNetwork.IsMasterClient && _adopted && _mineRun == SessionState.Room.Run)
                    return Mine;
                ReadRoom();
                return _read;
            }
        }

        internal static int QualifyCount => PhotonNetwork.IsMasterClient && _adopted
            ? _qualify : _readQualify;

        internal static int CheckpointCount
        {
            get
            {
                // Counts distinct checkpoint numbers, not zones: Amount values are rounded, so
                // amounts 2 and 2.2 in two zones both count as checkpoint 2 and give a count of 1.
                var set = new HashSet<int>();
                foreach (var z in ForgeEffectZone.Active)
                    if (z?.Effects != null)
                        foreach (var e in z.Effects)
                            if (e != null && string.Equals(e.Kind, "checkpoint",
                                StringComparison.OrdinalIgnoreCase))
                                set.Add(Mathf.RoundToInt(e.Amount));
                return set.Count;
            }
        }

        // ---------------------------------------------------------- local clock

        private static void TickLocal()
        {
            var room = SessionState.Room;
            // Starts the clock at most once per run.
            if (_localRun == room.Run) return;
            if (!StartCountdown.MatchStarted(room, out _)) return;
            var p = Character.localCharacter;
            if (p == null) return;
            double el = TeamMatch.RoundElapsed(room);
            // A negative elapsed time returns before _localRun is set, so the next frame tries
            // again.
            if (el < 0) return;             // wind-up: keep _localRun rearmable
            _localRun = room.Run;
            _sentCp = 0;
            _sentFinish = false;
            // Back-dates the race start by the time already elapsed: a player who joins 2.5 s into
            // the round gets a start time of Now minus 2.5.
            ForgeCourse.BeginRace(ForgeMotion.Now - (float)el, StartCountdownOfMap(), p.Center);
            TeamLog.Info($"Rennen: LOS! (Lauf {room.Run}) – {CheckpointCount} Checkpoint(s), "
                         + $"Sieg {Rules.Win}, Sturz {Rules.OnFall}.");
        }

        /// <summary>
        /// Returns the largest Amount of any "start" effect in the active zones, or 0 when there is
        /// none.
        /// </summary>
        private static float StartCountdownOfMap()
        {
            float c = 0f;
            foreach (var z in ForgeEffectZone.Active)
                if (z?.Effects != null)
                    foreach (var e in z.Effects)
                        if (e != null && string.Equals(e.Kind, "start",
                            StringComparison.OrdinalIgnoreCase))
                            c = Mathf.Max(c, e.Amount);
            return c;
        }

        internal static void LocalCheckpoint(int number, float elapsed)
        {
            if (!Active) return;
            // Only a checkpoint higher than the last one sent is reported, so crossing an earlier
            // checkpoint again sends nothing.
            if (number <= _sentCp) return;
            _sentCp = number;
            TeamLog.Info($"Rennen: Checkpoint {number} nach {elapsed:0.00} s.");
            Send(EvCheckpoint, number, elapsed);
        }

        internal static void LocalFinish(float elapsed)
        {
            // Sends at most one finish per run; TickLocal clears the flag when the next run
            // starts.
            if (!Active || _sentFinish) return;
            _sentFinish = true;
            Send(EvFinish, 0, elapsed);
        }

        private const byte EvCheckpoint = 3;
        private const byte EvFinish = 4;

        private static void Send(byte kind, int number, float elapsed)
        {
            int run = SessionState.Room.Run;
            // Elapsed seconds travel as whole milliseconds: 12.3456 s becomes 12346.
            int ms = Mathf.RoundToInt(elapsed * 1000f);
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (PhotonNetwork.IsMasterClient)
            {
                // The master applies its own progress directly instead of sending an event to
                // itself.
                MasterEvent(kind, run, actor, number, ms);
                return;
            }
            // Payload order is kind, run, actor, number, ms; OnEvent reads it back by the same
            // indices.
            PhotonNetwork.RaiseEvent(176,
                new object[] { kind, run, actor, number, ms },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        internal static void OnEvent(byte kind, object[] d, int sender)
        {
            // A payload with fewer than five items is dropped.
            if (d.Length < 5) return;
            int run = Convert.ToInt32(d[1], System.Globalization.CultureInfo.InvariantCulture);
            int actor = Convert.ToInt32(d[2], System.Globalization.CultureInfo.InvariantCulture);
            // A report is only accepted for the actor that sent it.
            if (actor != sender) return;
            MasterEvent(kind, run, actor,
                Convert.ToInt32(d[3], System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToInt32(d[4], System.Globalization.CultureInfo.InvariantCulture));
        }

        internal static bool Handles(byte kind)
            => kind == EvCheckpoint || kind == EvFinish;

        // --------------------------------------------------------------- master

        private static void MasterEvent(byte kind, int run, int actor, int number, int ms)
        {
            // Reports for another run or after a winner is set are discarded, as are reports for
            // actors no longer in the room.
            if (!PhotonNetwork.IsMasterClient) return;
            if (run != SessionState.Room.Run) return;
            if (TeamState.Winner >= 0) return;
            Player pl = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
            if (pl == null) return;
            EnsureMine();
            string key = TeamRules.KeyOf(pl);
            var e = Get(key);
            if (e.Out || e.FinishMs >= 0) return;
            if (kind == EvCheckpoint)
            {
                // Checkpoints only move forward; a lower or repeated number leaves the entry
                // untouched.
                if (number <= e.Cp) return;
                e.Cp = number;
                e.CpMs = ms;
            }
            else
            {
                // Place counts every finisher including this one, because FinishMs is set first:
                // with two players already in, the third gets place 3.
                e.FinishMs = Math.Max(0, ms);
                e.Place = Mine.Values.Count(x => x.FinishMs >= 0);
                TeamLog.Info($"Rennen: {pl.NickName} im Ziel – Platz {e.Place}, "
                             + $"{ms / 1000f:0.00} s.");
            }
            // Clearing _nextPublish lets the next Update publish the change without waiting for
            // the throttle.
            _dirty = true; _nextPublish = 0f;
        }

        /// <summary>
        /// Marks a player eliminated on the master; a finished or already eliminated player is left
        /// as is.
        /// </summary>
        internal static void MasterOut(string key)
        {
            if (!PhotonNetwork.IsMasterClient) return;
            EnsureMine();
            var e = Get(key);
            if (e.FinishMs >= 0 || e.Out) return;
            e.Out = true;
            _dirty = true; _nextPublish = 0f;
        }

        private static Entry Get(string key)
        {
            if (!Mine.TryGetValue(key, out var e))
                Mine[key] = e = new Entry();
            return e;
        }

        /// <summary>
        /// Resets Mine when the run changes, then once per run seeds it from the published room
        /// table, so a client that becomes master continues from the last published state rather
        /// than from empty.
        /// </summary>
        private static void EnsureMine()
        {
            int run = SessionState.Room.Run;
            if (_mineRun != run)
            {
                Mine.Clear();
                _mineRun = run;
                _adopted = false;
                _declared = false;
                _qualify = 0;
            }
            if (_adopted) return;
            _adopted = true;
            ReadRoom();
            foreach (var kv in _read)
                Mine[kv.Key] = new Entry
                {
                    Cp = kv.Value.Cp, Place = kv.Value.Place,
                    FinishMs = kv.Value.FinishMs, CpMs = kv.Value.CpMs,
                    Out = kv.Value.Out,
                };
            _qualify = _readQualify;
        }

        // --------------------------------------------------------------- deciding

        private static bool _declared;

        internal static void Evaluate(RoomSnapshot room, TeamConfig cfg)
        {
            if (!Active || TeamState.Winner >= 0) return;
            EnsureMine();
            // After a decision this run, later calls stop here.
            if (_declared) return;
            // No decision while the race still has no clock (wind-up).
            if (TeamMatch.RoundElapsed(room) < 1.0) return;
            var players = TeamState.ActivePlayers();
            int total = players.Count;
            if (total == 0) return;
            var rr = cfg.Game.RaceR;
            int finished = 0, outs = 0;
            foreach (var pl in players)
            {
                if (!Mine.TryGetValue(TeamRules.KeyOf(pl), out var e)) continue;
                if (e.FinishMs >= 0) finished++;
                else if (e.Out) outs++;
            }
            // "first" needs one finisher; "qualify" uses the configured count capped at the player
            // count, or half rounded up when none is set (5 players give 3, 4 give 2); any other
            // rule needs everyone.
            _qualify = rr.Win == "first" ? 1
                : rr.Win == "qualify"
                    ? (rr.Qualify > 0 ? Math.Min(rr.Qualify, total) : Math.Max(1, (total + 1) / 2))
                    : total;
            bool done;
            // Once every active player has finished or is out, the race is decided under any rule.
            if (finished + outs >= total) done = true;
            else if (rr.Win == "first") done = finished >= 1;
            else if (rr.Win == "qualify") done = finished >= _qualify;
            else done = false;
            if (!done) return;
            _declared = true;
            _dirty = true;
            // The final table is published immediately so every client sees it before the winner
            // is announced.
            Publish(force: true);
            int w = WinnerSide(cfg, out string how);
            TeamLog.Info($"Rennen entschieden ({rr.Win}): {finished} im Ziel, {outs} raus "
                         + $"von {total} – {how} → {TeamState.LogName(w)}.");
            TeamMatch.DeclareWinner(w, "race");
        }

        /// <summary>Who won, as team/session id.</summary>
        internal static int WinnerSide(TeamConfig cfg, out string how)
        {
            var tab = Table;
            // In team mode each finisher adds PointsFor(place) to their team; the highest total
            // wins and an equal top total, or no points at all, gives no winner.
            if (cfg.Mode == "teams")
            {
                var tally = new Dictionary<int, int>();
                foreach (var kv in tab)
                {
                    if (kv.Value.Place <= 0) continue;
                    int t = TeamRules.TeamOf(kv.Key);
                    if (t < 0) continue;
                    int p = PointsFor(kv.Value.Place);
                    tally[t] = tally.TryGetValue(t, out int cur) ? cur + p : p;
                }
                int best = 0, side = TeamConfig.NoWinner;
                bool tie = false;
                foreach (var kv in tally)
                {
                    // A higher total clears an earlier tie, so only a tie at the final best score
                    // counts.
                    if (kv.Value > best) { best = kv.Value; side = kv.Key; tie = false; }
                    else if (kv.Value == best) tie = true;
                }
                how = tie || best == 0 ? "Gleichstand bei den Platzpunkten"
                    : $"meiste Platzpunkte ({best})";
                return tie || best == 0 ? TeamConfig.NoWinner : side;
            }
            // Outside team mode the winner is the side of the first entry in Ranking, and only if
            // that player actually finished.
            var first = Ranking().FirstOrDefault();
            if (first.Key == null || first.Value.FinishMs < 0)
            { how = "niemand im Ziel"; return TeamConfig.NoWinner; }
            how = "Erster im Ziel";
            int s = TeamRules.TeamOf(first.Key);
            return s < 0 ? TeamConfig.NoWinner : s;
        }

        internal static int PointsFor(int place)
            => place <= 0 ? 0 : (place <= PlacePoints.Length ? PlacePoints[place - 1] : 1);

        /// <summary>People ordered: finishers by place, then the rest by how
        /// far along they are, then whoever is out.</summary>
        internal static List<(string Key, Entry Value)> Ranking()
            => Table.Where(kv => kv.Key != "#q")
                    .Select(kv => (kv.Key, kv.Value))
                    .OrderBy(kv => kv.Value.Out ? 2 : (kv.Value.FinishMs < 0 ? 1 : 0))
                    .ThenBy(kv => kv.Value.FinishMs >= 0 ? kv.Value.Place : 0)
                    .ThenByDescending(kv => kv.Value.Cp)
                    .ThenBy(kv => kv.Value.CpMs)
                    .ToList();

        /// <summary>Who is leading, for the screen. Same tables as the decision.</summary>
        internal static int ProgressLeader(TeamConfig cfg, out string how)
        {
            // In team mode a team with a points lead is shown; without one it falls back to the
            // individual leader below.
            if (cfg.Mode == "teams")
            {
                int t = WinnerSide(cfg, out how);
                if (t != TeamConfig.NoWinner) return t;
            }
            var first = Ranking().FirstOrDefault();
            // A leader needs progress: a first entry that is out, or has no checkpoint and no
            // finish, shows no leader.
            if (first.Key == null || first.Value.Out || (first.Value.Cp == 0 && first.Value.FinishMs < 0))
            { how = "kein Fortschritt"; return TeamConfig.NoWinner; }
            how = first.Value.FinishMs >= 0 ? "Erster im Ziel"
                : $"weitester Fortschritt (Checkpoint {first.Value.Cp})";
            int s = TeamRules.TeamOf(first.Key);
            return s < 0 ? TeamConfig.NoWinner : s;
        }

        internal static bool DecidesWinners
            => TeamState.WinReason == "race" && TeamState.Config.Mode != "teams";

        /// <summary>Did THIS player finish within the qualifying places?
        /// Without a qualify count every finisher qualifies.</summary>
        internal static bool IsQualified(Character c)
        {
            try
            {
                var pl = c?.photonView?.Owner;
                if (pl == null) return false;
                if (!Table.TryGetValue(TeamRules.KeyOf(pl), out var e) || e.Place <= 0) return false;
                // A count of 0 or less means every finisher qualifies.
                int max = QualifyCount;
                return max <= 0 || e.Place <= max;
            }
            catch { return false; }
        }

        // ----------------------------------------------------------- replication

        private static void Publish(bool force)
        {
            // Non-forced calls publish only changed data and at most every 0.25 s of unscaled
            // time.
            if (!_dirty && !force) return;
            if (!force && Time.unscaledTime < _nextPublish) return;
            _nextPublish = Time.unscaledTime + 0.25f;
            int run = SessionState.Room.Run;
            var table = new Hashtable();
            foreach (var kv in Mine)
                table[kv.Key] = new[] { kv.Value.Cp, kv.Value.Place, kv.Value.FinishMs,
                                        kv.Value.Out ? 1 : 0, kv.Value.CpMs, run };
            // Stored beside the player entries so clients can read the qualify count tied to its
            // run.
            table["#q"] = new[] { _qualify, run };
            var props = new Hashtable();
            props.Add("pmf.race", table);
            // _dirty stays set if the room write fails, so the next Update tries again.
            if (SessionState.SetRoom(props, null, "Rennen"))
                _dirty = false;
        }

        private static void ReadRoom()
        {
            object v = SessionState.RoomValue("pmf.race");
            int run = SessionState.Room.Run;
            // The room value is only re-parsed when a new object or a new run arrives; an
            // unchanged reference in the same run keeps the cached table.
            if (ReferenceEquals(v, _readRef) && run == _readRun) return;
            _readRef = v;
            _readRun = run;
            var next = new Dictionary<string, Entry>(StringComparer.Ordinal);
            _readQualify = 0;
            if (v is Hashtable t)
                foreach (DictionaryEntry de in t)
                {
                    if (!(de.Key is string key) || !(de.Value is int[] a)) continue;
                    // The qualify count is accepted only when it belongs to the current run.
                    if (key == "#q") { if (a.Length >= 2 && a[1] == run) _readQualify = a[0]; continue; }
                    if (a.Length < 6 || a[5] != run) continue;   // leftover of another race
                    next[key] = new Entry { Cp = a[0], Place = a[1], FinishMs = a[2],
                                            Out = a[3] != 0, CpMs = a[4] };
                }
            // The new table replaces the cache in one assignment instead of being filled in place.
            _read = next;
        }

        internal static void Reset()
        {
            Mine.Clear();
            _mineRun = int.MinValue;
            _adopted = false;
            _read = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // Forget the last room object so the next read rebuilds the table.
            _readRef = null;
            _localRun = int.MinValue;
        }

        /// <summary>
        /// Attaches the per-frame Runner to the host object supplied by the boot context, or to a
        /// new object kept across scene loads when none is given.
        /// </summary>
        [PmfBoot(113)]
        internal static void Boot(BootContext ctx)
        {
            var host = ctx?.Host;
            if (host == null)
            {
                host = new GameObject("LorviNex_Race");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            host.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _warnAt;

            /// <summary>
            /// Each frame, while a race is active, starts the local clock if needed and, on the
            /// master, adopts the room table and publishes pending changes.
            /// </summary>
            private void Update()
            {
                try
                {
                    if (!Active) return;
                    TickLocal();
                    if (PhotonNetwork.IsMasterClient) { EnsureMine(); Publish(false); }
                }
                catch (Exception e)
                {
                    // Exceptions are logged at most once every 10 seconds so a recurring error
                    // does not flood the log.
                    if (Time.unscaledTime < _warnAt) return;
                    _warnAt = Time.unscaledTime + 10f;
                    TeamLog.Warn("Rennen: " + e.Message);
                }
            }
        }
    }
}
