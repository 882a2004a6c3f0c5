using System.Linq;
using HarmonyLib;
using LorviNex.Launch;
using LorviNex.Net;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Runde mit Teams: wer einsteigt und wer schon drin ist, wird einem Team zugeteilt und
    /// die Runde ausgewertet. Die Entscheidung liegt bei EINEM: beim Master-Client. Er meldet
    /// den Sieger über den Raumstand und spielt danach das Rundenende ein.
    /// </summary>
    internal static class TeamMatch
    {
        private const float TickSeconds = 0.5f;
        /// <summary>
        /// So lange wartet das Rundenende auf einen eigenen Charakter, bevor es aufgegeben wird.
        /// </summary>
        private const float EndGameWaitSeconds = 15f;

        private static bool _booted;
        private static float _nextTick;

        /// <summary>
        /// Wann (Sekundenzahl der Laufzeitumgebung) wir diesen Lauf zum ersten Mal gesehen haben.
        /// Bis die Karenz verstrichen ist, wird kein letztes Team gemeldet.
        /// </summary>
        private static float _runSeenAt;
        private const float EliminationGrace = 10f;

        /// <summary>
        /// Das Rundenende ist angesetzt, aber noch nicht eingespielt; der Läufer holt es nach,
        /// sobald es einen eigenen Charakter gibt.
        /// </summary>
        private static bool _endGamePending;
        private static float _endGameSince;

        /// <summary>
        /// Lauf und lokaler Zeitpunkt, zu dem wir ihn als gestartet gesehen haben – Ersatz für
        /// <c>RoundElapsed</c>, wenn die Netzwerkzeit nicht taugt.
        /// </summary>
        private static int _localRun = int.MinValue;
        private static float _localStart;

        /// <summary>
        /// Lauf, für den <c>Seen</c> und <c>EverAlive</c> gerade geführt werden.
        /// </summary>
        private static int _trackRun = int.MinValue;

        private static readonly System.Collections.Generic.HashSet<int> Seen = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int> AliveNow = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int> EverAlive = new System.Collections.Generic.HashSet<int>();
        private static int _declaredRun = int.MinValue;

        /// <summary>
        /// Lauf, für den dieser Client das Rundenende schon geholt hat. Einmal je Lauf.
        /// </summary>
        private static int _endGameRun = int.MinValue;

        [PmfBoot(0)]
        internal static void Boot(BootContext ctx)
        {
            // Boot can run more than once, so the guard keeps handlers and the Runner from being
            // attached twice.
            if (_booted) return;
            _booted = true;
            TeamState.Install(ctx);
            SessionState.RoomChanged += OnRoomChanged;
            SessionState.PlayerEntered += OnPlayerEntered;
            SessionState.PlayerLeft += OnPlayerLeft;
            SessionState.MasterSwitched += OnMasterSwitched;
            SessionState.LeftRoom += OnLeftRoom;
            GameObject host = ctx != null ? ctx.Host : null;
            // Without a host object from the boot context, a persistent one is created so the
            // Runner survives scene loads.
            if (host == null)
            {
                host = new GameObject("LorviNex_Teams");
                Object.DontDestroyOnLoad(host);
            }
            host.AddComponent<Runner>();
            TeamLog.Trace("bereit – Teams, Friendly Fire und Sieg je Team (Master entscheidet).");
        }

        /// <summary>Wer beitritt, bekommt sein Team, bevor der erste Takt läuft.</summary>
        internal static void OnPlayerEntered(Player p)
        {
            try
            {
                if (p == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                TeamState.SettleNewcomer(p);
                // Resetting the tick time makes the next Update evaluate straight away with the
                // newcomer already placed on a team.
                _nextTick = 0f;
            }
            catch (System.Exception e) { TeamLog.Warn("Neuzugang zuteilen: " + e.GetType().Name + ": " + e.Message); }
        }

        internal static void Tick()
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                // Throttles evaluation to one pass per TickSeconds (0.5 s) of real time,
                // independent of frame rate.
                if (now < _nextTick) return;
                _nextTick = now + TickSeconds;

                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                RoomSnapshot room = SessionState.Room;
                if (room.Phase != SessionPhase.Running) return;
                Character me = Character.localCharacter;
                // Die Runde ist für den eigenen Charakter schon vorbei.
                if (me != null && me.gameOver) return;

                // Die Zeit zuerst.
                TeamConfig zeitCfg = TeamState.Current.Config;
                // The time limit is checked before the mode tick and elimination, so a timeout
                // takes priority over their results.
                if (zeitCfg.TimeLimit > 0f && EvaluateTimeLimit(room, zeitCfg)) return;

                // Je Modus sein eigener Takt.
                if (MatchModes.Tick(room, zeitCfg)) return;

                if (!zeitCfg.IsTeamPlay)
                    return;

                if (zeitCfg.WinsByElimination)
                    EvaluateElimination();
                else
                    Observe(room.Run);
            }
            catch (System.Exception e) { WarnOnce("Team-Takt", e); }
        }

        /// <summary>
        /// Wie lange die Runde läuft: nach Netzwerkzeit seit dem Start, sonst nach der eigenen Uhr
        /// seit dem ersten Blick auf den gestarteten Lauf. <c>-1</c>, solange keine Runde läuft oder
        /// es noch keinen Start gibt.
        /// </summary>
        internal static double RoundElapsed(RoomSnapshot room)
        {
            if (room == null || room.Phase != SessionPhase.Running) return -1d;
            float now = Time.realtimeSinceStartup;
            if (!StartCountdown.MatchStarted(room, out double start))
            {
                _localRun = int.MinValue;
                return -1d;
            }
            if (_localRun != room.Run) { _localRun = room.Run; _localStart = now; }
            if (start > 0d)
            {
                double network;
                try { network = PhotonNetwork.Time - start; }
                catch { network = -1d; }
                // Network time is used only when it is non-negative and below 36,060 s; a negative
                // value, a failed read or anything larger falls back to the local clock since the
                // run was first seen.
                if (network >= 0d && network < 36_060d) return network;
            }
            return now - _localStart;
        }

        /// <summary>Wertet die Runde aus, sobald das Zeitlimit abgelaufen ist.</summary>
        private static bool EvaluateTimeLimit(RoomSnapshot room, TeamConfig cfg)
        {
            TeamState.Snapshot s = TeamState.Current;
            // Once a winner exists or this run was already declared, report true so Tick stops
            // evaluating further, but never declare twice.
            if (s.Winner >= 0 || _declaredRun == room.Run) return s.Winner >= 0;

            // Nicht bei einer gewerteten Runde.
            if (TeamRules.RankedRun) return false;

            // Im Editiermodus endet die Runde nicht an der Zeit.
            if (LaunchPlan.FlightMode == "edit") return false;

            float left = TeamState.TimeLeft;
            // Only an exact zero ends the round here; a negative value means no time has been
            // reported yet and a positive one means time remains.
            if (left < 0f || left > 0f) return false; // noch Zeit, oder noch nicht gemeldet

            int winner;                                                 // 16 = niemand
            string why;
            if (cfg.Engine == "assault")
            {
                // Die Zeit ist um: die Verteidiger haben gehalten.
                winner = 1;
                why = $"Verteidiger halten ({MatchZones.Captured}/{MatchZones.Zones.Count} Zonen verloren)";
            }
            else if (cfg.Engine == "roles")
                winner = MatchRoles.TimeOutWinner(cfg, out why);
            else if (cfg.Engine == "objective")
                winner = MatchObjective.TimeOutWinner(out why);
            else if (cfg.Game?.Mode == "rescue")
            {
                winner = TeamConfig.NoWinner;
                why = $"Zeit abgelaufen – {MatchObjects.Rescued}/{MatchObjects.RescueTotal} gerettet";
            }
            else if (cfg.Engine == "race")
            {
                if (cfg.TimeWin == "draw") { winner = TeamConfig.NoWinner; why = "Unentschieden"; }
                else winner = MatchRace.ProgressLeader(cfg, out why);
            }
            else if (cfg.Engine == "scenario" || cfg.Engine == "waves")
            {
                // Hält die Mannschaft am Ende noch jemanden, hat sie durchgehalten.
                bool people = false;
                var allx = Character.AllCharacters;
                if (allx != null) for (int i = 0; i < allx.Count; i++)
                {
                    var c = allx[i];
                    if (c != null && c.IsPlayerControlled && IsAlive(c)) { people = true; break; }
                }
                bool halten = cfg.TimeWin == "alive" && people;
                // In team play, holding out counts as 16 (nobody), and solo play gives 0; without
                // survivors it is always 16.
                winner = halten ? (cfg.IsTeamPlay ? TeamConfig.NoWinner : 0) : TeamConfig.NoWinner;
                why = halten ? "durchgehalten" : "Zeit abgelaufen, alle verloren";
            }
            else if (cfg.Mode == "coop")
            {
                // Kooperativ: die Mannschaft gewinnt, wenn bei "alive" am Ende noch jemand steht.
                bool mensch = false;
                var all = Character.AllCharacters;
                if (all != null) for (int k = 0; k < all.Count; k++)
                {
                    var c = all[k];
                    if (TeamRules.TeamOf(c) == 0 && IsAlive(c)) { mensch = true; break; }
                }
                // Co-op can only be won by team 0 and only when TimeWin is "alive"; in every other
                // case the result is 16.
                winner = cfg.TimeWin == "alive" && mensch ? 0 : TeamConfig.NoWinner;
                why = cfg.TimeWin == "alive" && mensch ? "Koop überlebt"
                    : cfg.TimeWin == "alive" ? "Koop: niemand lebt" : "Koop: Zeit abgelaufen, alle verloren";
            }
            else if (cfg.TimeWin == "alive")
            {
                // Refreshes the tracked run before counting so the per-run sets stay current.
                Observe(room.Run);
                var counts = new System.Collections.Generic.Dictionary<int, int>();
                var all = Character.AllCharacters;
                if (all != null) for (int i = 0; i < all.Count; i++)
                {
                    var c = all[i];
                    int t = TeamRules.TeamOf(c);
                    // Characters without a team (negative values) are not counted.
                    if (t >= 0 && IsAlive(c)) counts[t] = counts.TryGetValue(t, out int n) ? n + 1 : 1;
                }
                winner = UniqueBest(counts, out int most);
                why = winner == TeamConfig.NoWinner ? (most > 0 ? $"Gleichstand bei {most} Lebenden" : "niemand lebt") : $"meiste Lebende ({most})";
            }
            else if (cfg.TimeWin == "score")
            {
                winner = MatchModes.ScoreLeader(out int best, out bool unique);
                why = winner == TeamConfig.NoWinner ? (unique ? $"Gleichstand bei {best} Punkten" : "niemand hat gepunktet") : $"meiste Punkte ({best})";
            }
            else if (cfg.TimeWin == "koth")
            {
                float[] k = TeamState.Koth ?? System.Array.Empty<float>();
                var hold = new System.Collections.Generic.Dictionary<int, int>();
                // Hold times are scaled by EliminationGrace (10) and floored so UniqueBest can
                // compare integers: 12.34 s becomes 123, and the log divides by 10 again to show
                // 12.3 s. Teams with zero hold time are left out, so they never tie with a leader.
                for (int t = 0; t < k.Length; t++) if (k[t] > 0f) hold[t] = Mathf.FloorToInt(k[t] * EliminationGrace);
                winner = UniqueBest(hold, out int best);
                why = winner == TeamConfig.NoWinner ? (best > 0 ? "Gleichstand bei der Haltezeit" : "niemand hat gehalten")
                                   : $"meiste Haltezeit ({best / EliminationGrace:0.#} s)";
            }
            else
            {
                winner = TeamConfig.NoWinner;
                why = "Unentschieden";
            }

            TeamLog.Info($"Zeitlimit {cfg.TimeLimit:0} s abgelaufen ({cfg.Mode}, timeWin {cfg.TimeWin}): {why} → {TeamState.LogName(winner)}.");
            DeclareWinner(winner, "time");
            return true;
        }

        /// <summary>Das Team mit der meisten Zahl – ohne eindeutigen Spitzenplatz niemand.</summary>
        private static int UniqueBest(System.Collections.Generic.Dictionary<int, int> values, out int best)
        {
            best = 0;
            int winner = TeamConfig.NoWinner;
            bool tie = false;
            foreach (var kv in values)
            {
                // A strictly higher value clears an earlier tie, so a tie only counts when it sits
                // at the final maximum.
                if (kv.Value > best) { best = kv.Value; winner = kv.Key; tie = false; }
                else if (kv.Value == best && best > 0) tie = true;
            }
            // A tie at the top or a best of zero yields 16 (nobody). Example: {0:3, 1:3} gives 16
            // with best 3; {0:3, 1:2} gives team 0; an empty dictionary gives 16 with best 0.
            return tie || best <= 0 ? TeamConfig.NoWinner : winner;
        }

        /// <summary>
        /// Beobachtet den laufenden Lauf und meldet das letzte übrige Team als Sieger.
        /// </summary>
        internal static void EvaluateElimination()
        {
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                RoomSnapshot room = SessionState.Room;
                if (room.Phase != SessionPhase.Running) return;
                TeamState.Snapshot s = TeamState.Current;
                if (!s.Config.WinsByElimination || s.Winner >= 0 || _declaredRun == room.Run) return;

                // Nicht bei einer gewerteten Runde.
                if (TeamRules.RankedRun) return;

                Observe(room.Run);
                // Karenz nach dem ersten Blick auf den Lauf.
                if (Time.realtimeSinceStartup - _runSeenAt < EliminationGrace) return;

                // Vor zehn Sekunden Rundenzeit ist kein Sieger gültig.
                if (RoundElapsed(room) < 10d) return;

                // Mindestens zwei Teams haben gelebt, und nur noch eines ist drin.
                if (EverAlive.Count < 2 || AliveNow.Count != 1) return;
                int who = -1;
                // AliveNow has exactly one entry here, so the loop simply takes that single team.
                foreach (int t in AliveNow) who = t;

                TeamLog.Info($"Letztes Team steht: {TeamState.LogName(who)} – {EverAlive.Count} Teams haben in der Runde gelebt.");
                DeclareWinner(who, "lastTeam");
            }
            catch (System.Exception e) { WarnOnce("Ausscheidung prüfen", e); }
        }

        /// <summary>
        /// Der Sieger geht über den Raum – den einzigen Weg, der auf allen Klienten ankommt.
        /// Setzen darf ihn nur der Master.
        /// </summary>
        internal static bool DeclareWinner(int team, string why)
        {
            try
            {
                if (!PhotonNetwork.InRoom) return false;
                if (!PhotonNetwork.IsMasterClient)
                {
                    TeamLog.Warn($"Sieg für Team {team} verworfen: Den Sieger setzt nur der Master.");
                    return false;
                }
                // Valid teams run from 0 to 16, with 16 meaning nobody wins.
                if (team < 0 || team > TeamConfig.NoWinner)
                {
                    TeamLog.Warn($"Sieg verworfen: Team {team} gibt es nicht ({TeamConfig.NoWinner} = niemand).");
                    return false;
                }
                RoomSnapshot room = SessionState.Room;
                TeamState.Snapshot s = TeamState.Current;
                if (s.Winner >= 0)
                {
                    TeamLog.Info($"Sieg für {TeamState.LogName(team)} ({why}) verworfen – {TeamState.LogName(s.Winner)} hat schon gewonnen.");
                    return false;
                }
                // Guards against declaring again in the same run before the room change has come
                // back and set Winner.
                if (_declaredRun == room.Run) return false;

                why = NormalizeWhy(why);
                var props = new ExitGames.Client.Photon.Hashtable
                {
                    { "pmf.win", team },
                    { "pmf.why", why },
                    { "pmf.state", (byte)SessionPhase.Ended },
                };
                // The write is conditional on the room still holding the winner value we read, so
                // a concurrent or stale change makes SetRoom fail instead of overwriting another
                // result.
                var expected = s.WinRaw == null ? null : new ExitGames.Client.Photon.Hashtable { { "pmf.win", s.WinRaw } };
                if (!SessionState.SetRoom(props, expected, $"Sieg Team {team} ({why})")) return false;

                // Recorded only after the room write succeeds, so a failed write can be retried on
                // a later tick.
                _declaredRun = room.Run;
                TeamLog.Info($"Sieg gemeldet: {TeamState.LogName(team)} – {WhyDe(why)} (Lauf {room.Run}).");
                return true;
            }
            catch (System.Exception e) { TeamLog.Warn("Sieg melden: " + e.GetType().Name + ": " + e.Message); return false; }
        }

        // ----- Rundenende spielen ------------------------------------------

        /// <summary>
        /// Kommt der Sieger als Raumänderung an, setzt der Master das Rundenende an;
        /// der Läufer spielt es ein, sobald es einen eigenen Charakter gibt.
        /// </summary>
        private static void OnRoomChanged(ExitGames.Client.Photon.Hashtable changed)
        {
            try
            {
                // An empty or missing change set clears any pending round end.
                if (changed == null || changed.Count == 0)
                {
                    _endGamePending = false;
                    return;
                }
                if (!changed.ContainsKey("pmf.win")) return;

                int team = TeamState.Num(changed["pmf.win"], -1);
                string why = changed.ContainsKey("pmf.why") ? (changed["pmf.why"] as string ?? "") : TeamState.WinReason;
                if (team < 0) { _endGamePending = false; return; }

                TeamLog.Info($"Sieger steht fest: {TeamState.LogName(team)} – {WhyDe(why)}.");

                // Only the master schedules the round end; other clients just log the announced
                // winner.
                if (!PhotonNetwork.IsMasterClient) return;

                int run = SessionState.Room.Run;
                // The round end is played once per run, so a repeated winner update must not
                // schedule it again.
                if (_endGameRun == run) return;  // für diesen Lauf schon geholt
                _endGamePending = true;
                _endGameSince = Time.realtimeSinceStartup;
            }
            catch (System.Exception e) { WarnOnce("Siegmeldung lesen", e); }
        }

        private static void OnPlayerLeft(Player p)
        {
            _nextTick = 0f;
        }

        /// <summary>
        /// Der Master ist gewechselt: wird dieser Client der neue, übernimmt er Zuteilung,
        /// Ausscheidung und Sieg und holt ein ausstehendes Rundenende nach.
        /// </summary>
        private static void OnMasterSwitched(Player newMaster)
        {
            try
            {
                if (!PhotonNetwork.IsMasterClient) return;
                RoomSnapshot room = SessionState.Room;
                TeamLog.Info($"Master-Wechsel: Ich übernehme Team-Zuteilung, Ausscheidung und Sieg (Phase {room.Phase}, Lauf {room.Run}).");

                // Die Zählung des vorigen Hosts ist nicht geteilt: wir zählen den Lauf neu.
                _trackRun = int.MinValue;
                Observe(room.Run);
                TeamState.SettleAll("Master-Wechsel");
                // A winner that is already set in an ended phase, while the local character is not
                // yet game over, means the previous master never played the round end, so it is
                // scheduled here.
                if (TeamState.Current.Winner >= 0 && room.Phase == SessionPhase.Ended && _endGameRun != room.Run)
                {
                    Character me = Character.localCharacter;
                    if (me != null && !me.gameOver)
                    {
                        TeamLog.Info("Der Sieger steht fest, die Runde ist aber noch nicht beendet – hole das Rundenende nach.");
                        _endGamePending = true;
                        _endGameSince = Time.realtimeSinceStartup;
                    }
                }
                _nextTick = 0f;
            }
            catch (System.Exception e) { WarnOnce("Master-Wechsel", e); }
        }

        private static void OnLeftRoom()
        {
            MatchScore.Reset();
            MatchZones.Reset();
            MatchRace.Reset();
            MatchRoles.Reset();
            MatchObjects.Reset();
            MatchRoyale.Reset();
            MatchRounds.Reset();
            MatchMoney.Reset();
            MatchTactic.Reset();
            MatchDisguise.Reset();
            MatchObjective.Reset();
            MatchBall.Reset();
            // Clearing the tracked run makes the next Observe also reset EverAlive and the grace
            // timer.
            _trackRun = int.MinValue;
            Seen.Clear();
            AliveNow.Clear();
            _declaredRun = int.MinValue;
            _endGameRun = int.MinValue;
            _endGamePending = false;
        }

        /// <summary>
        /// Den gemeldeten Sieg als Rundenende einspielen, einmal je Lauf. Ohne eigenen Charakter
        /// wird bis zu <see cref="EndGameWaitSeconds"/> gewartet.
        /// </summary>
        private static void TryEndGame()
        {
            RoomSnapshot room = SessionState.Room;
            if (room.Phase == SessionPhase.Lobby || TeamState.Winner < 0)
            {
                _endGamePending = false;
                return;
            }

            Character me = Character.localCharacter;
            if (me == null)
            {
                // Gives up after EndGameWaitSeconds (15 s) without a local character, so a missing
                // character cannot leave the round end pending forever.
                if (Time.realtimeSinceStartup - _endGameSince > EndGameWaitSeconds)
                {
                    _endGamePending = false;
                    TeamLog.Warn($"Rundenende nicht ausgelöst: Nach {EndGameWaitSeconds:0} s gibt es keinen eigenen Charakter.");
                }
                return;
            }

            _endGamePending = false;
            // The run is marked before the game-over check, so even a round that already ended is
            // never triggered a second time.
            _endGameRun = room.Run;  // ab jetzt nicht zweimal für diesen Lauf

            // Schon ausgespielt.
            if (me.gameOver) { TeamLog.Info("Rundenende lief schon."); return; }

            TeamLog.Info($"Rundenende für alle (RPCEndGame) – Sieger {TeamState.LogName(TeamState.Winner)}.");

            me.EndGame();
        }

        /// <summary>
        /// Bringt den Siegesgrund auf seine bekannte Schreibweise; unbekannte Gründe werden
        /// gemeldet und so gesendet, ein leerer wird zu "lastTeam".
        /// </summary>
        private static string NormalizeWhy(string why)
        {
            foreach (string k in new[] { "lastTeam", "koth", "helicopter", "time", "score", "waves", "scenario", "assault", "race", "escape", "caught", "capture", "rescue", "rounds", "objective" })
                if (string.Equals(k, why, System.StringComparison.OrdinalIgnoreCase)) return k;
            if (!string.IsNullOrEmpty(why))
                TeamLog.Warn($"Siegesgrund „{why}“ ist unbekannt (lastTeam | koth | helicopter | time | score | waves | scenario) – wird so gesendet.");
            // Known reasons are matched case-insensitively to their canonical spelling; an empty
            // reason becomes "lastTeam".
            return string.IsNullOrEmpty(why) ? "lastTeam" : why;
        }

        private static string WhyDe(string why)
        {
            switch (why)
            {
                case "lastTeam":    return "letztes Team";
                case "koth":        return "Gipfel gehalten";
                case "helicopter":  return "Helikopter";
                case "time":        return "Zeit abgelaufen";
                case "score":       return "Punktelimit";
                case "waves":       return "Wellen";
                case "scenario":    return "Szenario-Bedingung";
                case "assault":     return "alle Zonen erobert";
                case "race":        return "Rennen entschieden";
                case "escape":      return "entkommen";
                case "caught":      return "alle erwischt";
                case "rescue":      return "alle gerettet";
                case "rounds":      return "Runden gewonnen";
                case "objective":   return "Koop-Ziel";
                default:            return string.IsNullOrEmpty(why) ? "ohne Grund" : why;
            }
        }

        /// <summary>Nur die ersten Zeilen des Stacktrace.</summary>
        private static string FirstFrames(System.Exception e, int n)
            => string.Join(" | ", (e.StackTrace ?? "").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).Take(n));

        /// <summary>Den ersten Fehler sieht die Konsole, die weiteren nur das Debug-Log.</summary>
        private static void WarnOnce(string what, System.Exception e)
        {
            if (_warned) { Plugin.Log?.LogDebug("[Forge/Teams] " + what + ": " + e); return; }
            _warned = true;
            // Exceptions wrapped by a reflective call are unwrapped so the warning shows the real
            // cause.
            var shown = e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            TeamLog.Warn($"{what}: {shown.GetType().Name}: {shown.Message} @ {FirstFrames(shown, 4)} (weitere Fehler dieser Art nur im Debug-Log)");
        }

        private static bool _warned;

        /// <summary>
        /// Lebend im engeren Sinne: vorhanden, nicht tot und nicht zombifiziert.
        /// </summary>
        internal static bool IsAlive(Character c)
            => c != null && c.data != null && !c.data.dead && !c.data.zombified;

        /// <summary>
        /// Merkt, welche Teams in diesem Lauf schon einmal gelebt haben und welche noch drin sind.
        /// Mit einem neuen Lauf beginnt die Zählung neu.
        /// </summary>
        private static void Observe(int run)
        {
            if (run != _trackRun)
            {
                _trackRun = run;
                Seen.Clear();
                EverAlive.Clear();
                _runSeenAt = Time.realtimeSinceStartup;
            }

            AliveNow.Clear();
            var all = Character.AllCharacters;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                int team = TeamRules.TeamOf(c);
                // Characters without a team count toward neither set.
                if (team < 0) continue;                       // ohne Team
                if (Seen.Add(team)) TeamLog.Trace($"Lauf {run}: {TeamState.LogName(team)} ist in der Runde.");
                // EverAlive uses IsAlive, while AliveNow uses MatchCombat.StillIn, so the two can
                // differ for the same character.
                if (IsAlive(c)) EverAlive.Add(team);
                if (MatchCombat.StillIn(c)) AliveNow.Add(team);
            }
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                try
                {
                    // Maintenance runs on every client and in its own try block, so a failure
                    // there still lets the master logic below run.
                    TeamState.Maintain();
                }
                catch (System.Exception e) { WarnOnce("Team-Stand pflegen", e); }

                try
                {
                    if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                    // A pending round end is retried every frame until a local character exists or
                    // the wait times out.
                    if (_endGamePending) TryEndGame();
                    MatchScore.Maintain();
                    Tick();
                }
                catch (System.Exception e) { WarnOnce("Team-Läufer", e); }
            }
        }
    }
}
