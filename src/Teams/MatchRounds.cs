/*
 * Runs round-based team matches on a phase cycle of wait, preparation, live, round end and match
 * over. The master client advances these phases every 0.1 s. It decides each round from tactical
 * events, eliminations or the clock, awards round wins and money, and publishes the whole state as
 * one room property. Every other client parses that property into its own copy, and a new master
 * resumes from it. Each client watches the run and round numbers so it can put its own character
 * back on a spawn, clear afflictions and optionally replace the inventory, and it keeps the
 * character inside a radius during preparation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Net;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    // Runden-Engine fürs Team-Match (Spec-Engine "rounds"): einfache Runden und Taktik-Runden
    // (Bombe/Geisel – Sondersiege liegen in MatchTactic). Der Master entscheidet: nach der Vorbereitung
    // (mindestens 3 s) endet eine Runde durch Ausschalten der Gegner, Bomben-Zündung, entschärfte Bombe,
    // Geiselrettung oder Zeitablauf. Nach der Ergebnisanzeige werden liegengebliebene Gegenstände
    // weggeräumt, bis ein Team genug Rundensiege hat. Phasenende auf PhotonTime.
    // Im Editor-Flug und in Ranked-Läufen inaktiv.
    internal static class MatchRounds
    {
        /// <summary>
        /// Phase codes stored in State.Phase and published as plain ints. PhWait is 0, so a fresh
        /// State always starts in the waiting phase.
        /// </summary>
        internal const int PhWait = 0, PhPrep = 1, PhLive = 2, PhEnd = 3, PhOver = 4;
        /// <summary>
        /// One snapshot of the match. The master mutates its own instance, while readers rebuild
        /// theirs from the published array.
        /// </summary>
        internal sealed class State
        {
            internal int Round, Phase;
            internal double PhaseEnd;
            internal bool Swapped;
            /// <summary>
            /// int.MinValue means no match has started. Phase and PhaseLeft ignore any snapshot
            /// whose Run differs from the room's current run.
            /// </summary>
            internal int Run = int.MinValue;
            /// <summary>
            /// -1 means the round is not decided yet. Slots (16) marks a draw and is logged as
            /// "niemand".
            /// </summary>
            internal int LastWinner = -1;
            internal string Why = "";
            /// <summary>
            /// Round wins and loss streaks, indexed by team slot 0..Slots-1.
            /// </summary>
            internal int[] Wins = new int[Slots];
            internal int[] Streak = new int[Slots];
        }
        private static State _m = new State();   // Master-Sicht
        private static State _r = new State();   // gelesene Raumdaten

        // Anzahl der Team-Slots.
        private const int Slots = 16;
        /// <summary>
        /// Floor for the preparation time. With Rules.Prep = 2 the preparation still lasts 3 s.
        /// </summary>
        private const float MinPrep = 3f;

        /// <summary>
        /// View IDs of items that lay on the ground at match start or at a master handover.
        /// CleanupWorld never destroys these.
        /// </summary>
        private static readonly HashSet<int> MapItems = new HashSet<int>();
        /// <summary>
        /// Actor numbers that Sides ignores when counting the living. The set is cleared at match
        /// start and before every new round.
        /// </summary>
        private static readonly HashSet<int> OutThisRound = new HashSet<int>();

        // Master: Spieler scheidet für die laufende Runde aus.
        internal static void MasterOut(int actor)
        {
            // Only the acting master records drop-outs, and only while a round is live.
            if (!Active || !PhotonNetwork.IsMasterClient || _m.Phase != PhLive) return;
            OutThisRound.Add(actor);
        }
        /// <summary>
        /// The last run and round this client reacted to. When either changes, LocalTick calls
        /// OnNewRound exactly once.
        /// </summary>
        private static int _localRun = int.MinValue, _localRound = -1;
        /// <summary>
        /// The object last returned for the room key. If the same reference comes back, ReadRoom
        /// skips parsing it again.
        /// </summary>
        private static object _readRef;
        /// <summary>
        /// Set once this client has taken over as master.
        /// </summary>
        private static bool _master;
        /// <summary>
        /// _nextTick throttles MasterTick to every 0.1 s of unscaled time. _liveSince is the
        /// Time.time value when the round went live.
        /// </summary>
        private static float _nextTick, _liveSince;
        /// <summary>
        /// The preparation anchor, which is the spawn or round-1 start position the local character
        /// is kept near.
        /// </summary>
        private static Vector3 _anchor;
        private static bool _hasAnchor;
        /// <summary>
        /// Earliest time of the next confinement warp, so warps happen at most once per second.
        /// </summary>
        private static float _nextConfine;

        /// <summary>
        /// The master's own state is used only after Runner has set _master. Until then, even the
        /// master client reads the room copy.
        /// </summary>
        internal static State S => PhotonNetwork.IsMasterClient && _master ? _m : _r;
        /// <summary>
        /// Any exception while checking (for example, missing config) counts as inactive.
        /// </summary>
        internal static bool Active
        {
            get
            {
                try
                {
                    if (!PhotonNetwork.InRoom || TeamState.Config.Engine != "rounds") return false;
                    var ph = SessionState.Room.Phase;
                    if (ph != SessionPhase.Running && ph != SessionPhase.Ended) return false;
                    if (LaunchPlan.FlightMode == "edit") return false;   // Baustelle → friedlich
                    return !TeamRules.RankedRun;
                }
                catch { return false; }
            }
        }
        private static GameSpec Game => TeamState.Config.Game;
        internal static RoundRules Rules => Game?.RoundR ?? new RoundRules();
        internal static string Mode => Game?.Mode ?? "";
        /// <summary>
        /// Team 0 attacks unless the sides are swapped.
        /// </summary>
        internal static int AttackTeam => S.Swapped ? 1 : 0;
        /// <summary>
        /// Reports at least 1 while active, so a snapshot with round 0 still shows as round 1.
        /// </summary>
        internal static int Round => Active ? Math.Max(1, S.Round) : 0;
        internal static int DefenseTeam => 1 - AttackTeam;
        internal static bool HasSides => Mode == "bomb" || Mode == "hostage";

        // Sichtbare Phase: nur Daten der laufenden Match-Nummer zählen.
        internal static int Phase
        {
            get
            {
                // A snapshot left over from an earlier match run is shown as waiting.
                if (!Active || S.Run != SessionState.Room.Run) return PhWait;
                return S.Phase;
            }
        }
        internal static bool Live => Phase == PhLive;
        internal static bool NoHarm => Active && (Phase == PhPrep || Phase == PhEnd || Phase == PhOver);   // Vorbereitung, Ergebnis, Siegerehrung
        /// <summary>
        /// A null character makes the comparison false, so nobody is frozen when no local character
        /// exists.
        /// </summary>
        internal static bool LocalFrozen => Phase == PhPrep && Rules.PrepRadius <= 0f && Character.localCharacter?.data?.dead == false;

        internal static float PhaseLeft
        {
            get
            {
                if (!Active) return -1f;
                var s = S;
                // -1 means there is no countdown to show. This covers an unlimited live phase,
                // whose PhaseEnd is 0.
                if (s.Run != SessionState.Room.Run || s.PhaseEnd <= 0 || s.Phase == PhOver || s.Phase == PhWait) return -1f;
                if (s.Phase == PhLive && MatchTactic.BombPlanted) return -1f;   // bis zur Zündung offen
                double now;
                try { now = PhotonNetwork.Time; } catch { return -1f; }
                // Clamped at zero. With PhaseEnd 105.5 and a time of 100 this returns 5.5.
                return (float)Math.Max(0, s.PhaseEnd - now);
            }
        }
        // Die Spawnseite eines Teams nach Seitenwechsel.
        internal static int SpawnSideOf(int team) => team >= 0 && team <= 1 && S.Swapped ? 1 - team : team;

        // PhotonTime-Uhr (synchron über den Masterclient); Fallback: lokale Zeit.
        private static double Now { get { try { return PhotonNetwork.Time; } catch { return Time.realtimeSinceStartup; } } }

        // ---- Master: Ablauf ----

        private static void MasterTick()
        {
            // Called by Runner every 0.1 s on the master. Each phase ends when the synchronized
            // time passes PhaseEnd.
            var room = SessionState.Room;
            if (room.Phase != SessionPhase.Running) return;   // nur im laufenden Match
            if (!StartCountdown.MatchStarted(room, out _)) return;   // Uhr läuft erst beim Start
            // A new room run number restarts the match from round 1 with zero wins.
            if (_m.Run != room.Run) StartMatch(room.Run);
            // Once a winner is declared, the phase is forced to over and published once, and the
            // clock stops.
            if (TeamState.Winner >= 0)
            {
                if (_m.Phase != PhOver) { _m.Phase = PhOver; Publish(); }
                return;
            }
            double now = Now;
            switch (_m.Phase)
            {
                case PhWait:
                    return;
                case PhPrep:
                    if (now < _m.PhaseEnd) return;
                    _m.Phase = PhLive;
                    // A time limit of 0 leaves PhaseEnd at 0, so EvaluateRound never ends the
                    // round on time.
                    _m.PhaseEnd = Game.TimeLimit > 0 ? now + Game.TimeLimit : 0;
                    // Stored in local game time for the 1.5 s elimination grace in EvaluateRound.
                    _liveSince = Time.time;
                    TeamLog.Info($"Runde {_m.Round}: LOS ({(Game.TimeLimit > 0 ? Game.TimeLimit.ToString("0", CultureInfo.InvariantCulture) + " s" : "ohne Zeitlimit")}).");
                    Publish();
                    return;
                case PhLive:
                    EvaluateRound(now);
                    return;
                case PhEnd:
                    if (now >= _m.PhaseEnd) NextRoundOrFinish(now);
                    return;
            }
        }

        private static void StartMatch(int run)
        {
            // Replaces the whole master state, which drops all wins, streaks and the swap flag.
            _m = new State { Run = run, Round = 1, Phase = PhPrep, PhaseEnd = Now + Math.Max(MinPrep, Rules.Prep) };
            OutThisRound.Clear();
            // Whatever lies on the ground now counts as map equipment for the rest of the match.
            RecordMapItems();
            MatchTactic.MasterInitRound(run, 1);
            TeamLog.Info($"Taktik-Runden ({Mode}): Erster mit {Rules.ToWin} Rundensiegen" + (Rules.SwapAfter > 0 ? $", Seitenwechsel nach {Rules.SwapAfter}" : "") + $" – Runde 1, Vorbereitung {Rules.Prep:0} s.");
            Publish();
        }

        /// <summary>
        /// present holds every team with at least one active, non-spectating player. alive counts,
        /// for present teams only, the player-controlled characters that are alive, not fully
        /// passed out and not marked out this round. A present team with nobody alive has no entry
        /// in alive.
        /// </summary>
        private static void Sides(out HashSet<int> present, out Dictionary<int, int> alive)
        {
            present = new HashSet<int>();
            alive = new Dictionary<int, int>();
            foreach (var pl in PhotonNetwork.PlayerList)
                if (pl != null && !pl.IsInactive && !LateJoin.IsSpectator(pl.ActorNumber)) { int t = TeamRules.TeamOf(pl); if (t >= 0) present.Add(t); }
            var chars = Character.AllCharacters;
            if (chars == null) return;
            foreach (var c in chars)
            {
                if (c == null || !c.IsPlayerControlled || !TeamMatch.IsAlive(c) || c.data.fullyPassedOut) continue;
                if (OutThisRound.Contains(c.photonView?.Owner?.ActorNumber ?? -1)) continue;
                int team = TeamRules.TeamOf(c);
                if (team >= 0 && present.Contains(team)) alive[team] = alive.TryGetValue(team, out int n) ? n + 1 : 1;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: tactical wins first, then eliminations, then the clock. A
        /// detonation in the same tick as an elimination therefore counts as a bomb win.
        /// </summary>
        private static void EvaluateRound(double now)
        {
            int att = AttackTeam, def = DefenseTeam;
            string mode = Mode;
            if (mode == "bomb")
            {
                if (MatchTactic.BombExploded) { RoundOver(att, "bomb", now); return; }
                if (MatchTactic.BombDefused) { RoundOver(def, "defuse", now); return; }
            }
            if (mode == "hostage" && MatchTactic.HostagesDone) { RoundOver(att, "rescue", now); return; }
            bool planted = mode == "bomb" && MatchTactic.BombPlanted;
            Sides(out var present, out var alive);
            // Eliminations only count when at least two teams are present and 1.5 s have passed
            // since the round went live. Without the grace period, characters that have not yet
            // spawned would look eliminated. A single team alone can never win by elimination.
            if (present.Count >= 2 && Time.time - _liveSince > 1.5f)
            {
                // With a planted bomb, the attackers win only once no defender is alive. Attackers
                // dying does not end the round, because the bomb can still explode or be defused.
                if (planted) { if (!alive.ContainsKey(def)) { RoundOver(att, "elim", now); return; } }
                else if (alive.Count == 1) { RoundOver(alive.Keys.First(), "elim", now); return; }
                // Both sides are out at the same time, so the round is a draw (Slots).
                if (!planted && alive.Count == 0) { RoundOver(Slots, "elim", now); return; }   // alle gleichzeitig raus
            }
            // A planted bomb suspends the clock, matching PhaseLeft, which shows no countdown
            // then.
            if (_m.PhaseEnd <= 0 || now < _m.PhaseEnd || planted) return;
            if (HasSides) { RoundOver(def, "time", now); return; }   // Taktik: die Zeit gehört dem Angriff nicht
            // With the "alive" rule, the team with the most survivors wins. {0: 3, 1: 1} gives
            // team 0, while {0: 2, 1: 2} sets tie and gives a draw. With nobody alive, who stays
            // Slots.
            if (Game.EffectiveTimeWin == "alive")
            {
                int best = 0, who = Slots; bool tie = false;
                foreach (var kv in alive)
                    if (kv.Value > best) { best = kv.Value; who = kv.Key; tie = false; }
                    else if (kv.Value == best) tie = true;
                RoundOver(tie ? Slots : who, "time", now);
            }
            else RoundOver(Slots, "time", now);
        }

        /// <summary>
        /// team in 0..Slots-1 counts as a win. Slots (or anything else) is a draw, and no win is
        /// added.
        /// </summary>
        private static void RoundOver(int team, string why, double now)
        {
            _m.LastWinner = team;
            _m.Why = why;
            bool win = team >= 0 && team < Slots;
            if (win) _m.Wins[team]++;
            var spec = Game;
            if (spec.HasMoney)
            {
                var mr = spec.MoneyRules;
                Sides(out var anyPresent, out _);
                // In a decided round, the winner's streak resets and the winner gets mr.Win. Every
                // other present team gets one more streak step and loss money of min(Loss +
                // LossBonus × (s − 1), LossMax). With Loss 1000, LossBonus 500, LossMax 2500 and a
                // streak of 3, that is 2000. A draw leaves streaks unchanged and pays every
                // present team loss money.
                foreach (int o in anyPresent)
                    if (win && o == team) { _m.Streak[o] = 0; MatchMoney.AwardTeam(o, mr.Win, "Rundensieg"); }
                    else { if (win) _m.Streak[o]++; int s = Math.Max(1, _m.Streak[o]); MatchMoney.AwardTeam(o, Math.Min(mr.Loss + mr.LossBonus * (s - 1), mr.LossMax), "Rundenniederlage"); }
            }
            _m.Phase = PhEnd;
            // The result stays on screen for Rules.End seconds before the next round starts.
            _m.PhaseEnd = now + Rules.End;
            TeamLog.Info($"Runde {_m.Round} vorbei: {(win ? TeamState.LogName(team) : "niemand")} ({WhyDe(why)}) – Stand {Score()}.");
            Publish();
        }

        /// <summary>
        /// Runs when the result display ends. It picks the team with the highest win count, taking
        /// the lowest slot on equal counts, then either ends the match or prepares the next round.
        /// </summary>
        private static void NextRoundOrFinish(double now)
        {
            var rules = Rules;
            int best = -1, bestWins = -1; bool tie = false;
            for (int t = 0; t < Slots; t++)
                if (_m.Wins[t] > bestWins) { bestWins = _m.Wins[t]; best = t; tie = false; }
                else if (_m.Wins[t] == bestWins && bestWins > 0) tie = true;
            if (bestWins >= rules.ToWin) { Finish(best); return; }
            // At the round cap, an equal top score or no wins at all ends the match as a draw
            // (Slots).
            if (rules.Max > 0 && _m.Round >= rules.Max) { Finish(tie || bestWins <= 0 ? Slots : best); return; }
            _m.Round++;
            // Sides alternate every SwapAfter rounds. With SwapAfter 3, rounds 1–3 are unswapped,
            // rounds 4–6 are swapped and rounds 7–9 are unswapped again. Modes without sides never
            // swap.
            bool swapped = rules.SwapAfter > 0 && HasSides && (((_m.Round - 1) / rules.SwapAfter) % 2 == 1);
            if (swapped != _m.Swapped)   // Seitenwechsel – Money und Serie mitwechseln
            {
                _m.Swapped = swapped;
                // On a swap, all loss streaks restart. Each listed player is awarded the
                // difference to MoneyRules.Start, which brings their balance back to the starting
                // amount.
                Array.Clear(_m.Streak, 0, _m.Streak.Length);
                if (Game.HasMoney)
                    foreach (var pl in PhotonNetwork.PlayerList)
                        if (pl != null) MatchMoney.Award(pl.ActorNumber, Game.MoneyRules.Start - MatchMoney.Of(pl.ActorNumber), "Seitenwechsel");
                TeamLog.Info("Seitenwechsel: " + TeamState.LogName(AttackTeam) + " greift jetzt an.");
            }
            _m.Phase = PhPrep;
            _m.PhaseEnd = now + Math.Max(MinPrep, rules.Prep);
            // -1 marks the new round as undecided for readers of the published state.
            _m.LastWinner = -1;
            OutThisRound.Clear();
            // Items that were not on the ground at match start are destroyed before the next
            // round; the ids are recorded in StartMatch and by a new master at a handover.
            CleanupWorld();
            LateJoin.HostReleaseAll();
            // The tactical objectives are set up per run and round number.
            MatchTactic.MasterInitRound(_m.Run, _m.Round);
            TeamLog.Info($"Runde {_m.Round}: Vorbereitung {Math.Max(MinPrep, rules.Prep):0} s.");
            Publish();
        }

        /// <summary>
        /// The over phase is published before the winner is declared. MasterTick then sees
        /// TeamState.Winner and stays in the over phase.
        /// </summary>
        private static void Finish(int team)
        {
            _m.Phase = PhOver;
            Publish();
            TeamLog.Info($"Match vorbei nach {_m.Round} Runden: {TeamState.LogName(team)} – Stand {Score()}.");
            TeamMatch.DeclareWinner(team, "rounds");
        }

        /// <summary>
        /// Lists every team with wins. In "teams" mode, teams 0 and 1 are always listed, even at
        /// zero.
        /// </summary>
        private static string Score()
        {
            var parts = new List<string>();
            for (int t = 0; t < Slots; t++)
                if (_m.Wins[t] > 0 || (t < 2 && TeamState.Config.Mode == "teams")) parts.Add($"{TeamState.LogName(t)} {_m.Wins[t]}");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Unknown reasons, such as "test" from TestSkip, are logged unchanged.
        /// </summary>
        internal static string WhyDe(string why) => why switch
        {
            "bomb" => "Bombe explodiert",
            "defuse" => "Bombe entschärft",
            "rescue" => "Geiseln gerettet",
            "elim" => "alle Gegner raus",
            "time" => "Zeit abgelaufen",
            _ => why,
        };

        // ---- Runden-Aufräumen: beim Start gelegene Gegenstände gelten als Map-Ausstattung ----

        private static void RecordMapItems()
        {
            MapItems.Clear();
            try
            {
                // Iterates over a copy of the list, and only items lying on the ground with a
                // network view are recorded.
                foreach (var item in Item.ALL_ITEMS.ToArray())
                    if (item != null && item.photonView != null && item.itemState == ItemState.Ground) MapItems.Add(item.photonView.ViewID);
            }
            catch (Exception e) { TeamLog.Warn("Runden: Gegenstände merken – " + e.Message); }
        }

        /// <summary>
        /// Destroys every networked ground item that is not recorded in MapItems. Held items are
        /// skipped. If one destroy fails, it is traced, and the loop continues with the next item.
        /// </summary>
        private static void CleanupWorld()
        {
            int removed = 0;
            try
            {
                foreach (var item in Item.ALL_ITEMS.ToArray())
                {
                    if (item == null || item.photonView == null || item.itemState != ItemState.Ground) continue;
                    if (MapItems.Contains(item.photonView.ViewID)) continue;
                    try { PhotonNetwork.Destroy(item.photonView); removed++; }
                    catch (Exception e) { Plugin.Trace("[Forge/Teams] Runden-Aufräumen: " + e.Message); }
                }
            }
            catch (Exception e) { TeamLog.Warn("Runden: Aufräumen – " + e.Message); }
            if (removed > 0) TeamLog.Info($"Runden: {removed} liegengebliebene Gegenstände entfernt.");
        }

        // ---- Raumdaten (Master schreibt; Siegermeldung bleibt in TeamMatch) ----

        private static void Publish()
        {
            object[] arr = { _m.Run, _m.Round, _m.Phase, _m.PhaseEnd, _m.Swapped, _m.LastWinner, _m.Why ?? "", (int[])_m.Wins.Clone(), (int[])_m.Streak.Clone() };
            var ht = new ExitGames.Client.Photon.Hashtable { { "pmf.rnd", arr } };
            SessionState.SetRoom(ht);
        }

        /// <summary>
        /// Rebuilds the reader state whenever the room value is a different object. A missing or
        /// shorter-than-9 array yields a default State whose Run is int.MinValue, which reads as
        /// waiting. If a conversion fails partway, the fields parsed before it are kept.
        /// </summary>
        private static void ReadRoom()
        {
            object o = SessionState.RoomValue("pmf.rnd");
            if (o == _readRef) return;
            _readRef = o;
            var s = new State();
            if (o is object[] arr && arr.Length >= 9)
                try
                {
                    s.Run = Convert.ToInt32(arr[0], CultureInfo.InvariantCulture);
                    s.Round = Convert.ToInt32(arr[1], CultureInfo.InvariantCulture);
                    s.Phase = Convert.ToInt32(arr[2], CultureInfo.InvariantCulture);
                    s.PhaseEnd = Convert.ToDouble(arr[3], CultureInfo.InvariantCulture);
                    // Only a real bool true counts as swapped. Any other type reads as unswapped.
                    s.Swapped = (arr[4] is bool b ? (b ? 1 : 0) : 0) == 1;
                    s.LastWinner = Convert.ToInt32(arr[5], CultureInfo.InvariantCulture);
                    s.Why = arr[6] as string ?? "";
                    // Copies at most Slots entries. Shorter arrays leave the remaining teams at
                    // zero.
                    if (arr[7] is int[] w) Array.Copy(w, s.Wins, Math.Min(w.Length, Slots));
                    if (arr[8] is int[] st) Array.Copy(st, s.Streak, Math.Min(st.Length, Slots));
                }
                catch (Exception e) { TeamLog.Warn("Runden lesen: " + e.Message); }
            _r = s;
        }

        // ---- Lokal: Phasenwechsel erkennen (Rücksetzen auf den Spawn) ----

        private static void LocalTick()
        {
            var s = S;
            var room = SessionState.Room;
            if (s.Run != room.Run || s.Round <= 0) return;
            var me = Character.localCharacter;
            if (me == null || me.data == null) return;
            // A changed run or round number triggers the reset once per round.
            if (s.Run != _localRun || s.Round != _localRound)
            {
                _localRun = s.Run;
                _localRound = s.Round;
                OnNewRound(me, s.Round);
            }
            // Vorbereitung: im Flächenspawn bleiben (sanft zurück, wer zu weit läuft)
            if (s.Phase == PhPrep && _hasAnchor && Rules.PrepRadius > 0f && !me.data.dead && !me.warping && Time.time >= _nextConfine)
            {
                var d = me.Center - _anchor; d.y = 0f;
                if (d.magnitude > Rules.PrepRadius + 1f)
                {
                    _nextConfine = Time.time + 1f;
                    try { ForgeWarp.To(me, _anchor, false); } catch { }
                    LorviNex.Npc.ForgeInteractUi.Say("Vorbereitung – bleib im Spawnbereich.", "Preparation – stay in the spawn area.", true);
                }
            }
        }

        /// <summary>
        /// In round 1, the current position becomes the anchor and nothing is moved. From round 2
        /// on, a dead character is revived at its spawn and a living one is warped there.
        /// </summary>
        private static void OnNewRound(Character me, int round)
        {
            MatchCombat.NewRound();
            if (round <= 1)
            {
                _anchor = me.Center;
                _hasAnchor = true;
                return;   // Runde 1: Startplatz bleibt
            }
            bool wasDead = me.data.dead;
            var spawn = SpawnFor(me);
            _anchor = spawn;
            _hasAnchor = true;
            TeamLog.Info($"Runde {round}: {(wasDead ? "wiederbelebt" : "zurück")} an {spawn}.");
            try
            {
                if (wasDead) ForgeWarp.Revive(me, spawn);
                else ForgeWarp.To(me, spawn, true);
            }
            catch (Exception e) { TeamLog.Warn("Runde: zurücksetzen – " + e.Message); }
            // The inventory is replaced when the player was dead, when Rules.Keep is off or when
            // Rules.Rotation is on.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(AfterReset(wasDead || !Rules.Keep || Rules.Rotation));
        }

        private static IEnumerator AfterReset(bool fresh)
        {
            // The delay gives the revive or warp time to settle before the afflictions and the
            // inventory are touched.
            yield return new WaitForSeconds(0.6f);
            var me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead) yield break;
            // Passes -1 for each of the six listed affliction types.
            foreach (var a in new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Cold,
                                      CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Hunger, CharacterAfflictions.STATUSTYPE.Drowsy })
                ForgeEffects.ChangeStatus(me, a, -1f);
            if (!fresh) yield break;   // „behalten" – Inventar bleibt drin
            ClearInventory(me);        // ehrlich gleiche Ausrüstung, kein Liegenlassen/Abbauen
            yield return new WaitForSeconds(0.3f);
            // The loadout is handed out only after the inventory has been emptied and a further
            // 0.3 s has passed.
            MatchCombat.GiveLoadoutNow();
        }

        private static void ClearInventory(Character me)
        {
            try
            {
                var p = global::Player.localPlayer;
                if (p == null) return;
                // The held item is removed through an RPC to all clients, before the slots are
                // emptied.
                if (me.data.currentItem != null) me.refs.items.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
                for (int i = 0; i < p.itemSlots.Length; i++)
                    if (p.itemSlots[i] != null && !p.itemSlots[i].IsEmpty()) p.EmptySlot(Zorro.Core.Optionable<byte>.Some((byte)i), true);
            }
            catch (Exception e) { TeamLog.Warn("Runde: Inventar leeren – " + e.Message); }
        }

        private static Vector3 SpawnFor(Character me) => SpawnFor(me, out _);

        /// <summary>
        /// Tries, in order: a team spawn point in "teams" mode, a ForgeSpawns target, the local
        /// spawn point plus 1 m, and the character's own center plus 1 m. yaw is set only by the
        /// first two.
        /// </summary>
        internal static Vector3 SpawnFor(Character me, out float? yaw)
        {
            yaw = null;
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            int team = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
            int faSide = SpawnSideOf(team);   // Seitenwechsel berücksichtigt
            // Teams: eigene Spawnpunkte je Team, reihum verteilt, dann freie Stelle in der Nähe
            if (faSide >= 0 && TeamState.Config.Mode == "teams")
            {
                var pts = ForgeSpawns.TeamPoints(faSide);
                if (pts.Count > 0)
                {
                    // Teammates with lower actor numbers come first, which spreads players over
                    // the points. With teammates 3 and 5 and local actor 9, idx is 2. With two
                    // points, that wraps to pts[0].
                    int idx = 0;
                    foreach (var pl in PhotonNetwork.PlayerList)
                        if (pl != null && pl.ActorNumber < actor && TeamRules.TeamOf(pl) == team) idx++;
                    var tr = ForgeSpawns.PointTransform(pts[idx % pts.Count]);
                    if (tr != null) { yaw = tr.eulerAngles.y; return ForgeSpawns.FreeSpot(tr.position, out _) + Vector3.up * 0.3f; }
                }
            }
            if (ForgeSpawns.TryTarget(actor, out var p, out float y, out _)) { yaw = y; return p + Vector3.up * 0.3f; }
            var sp = SpawnPoint.LocalSpawnPoint;
            return sp != null ? sp.transform.position + Vector3.up * 1f : me.Center + Vector3.up * 1f;
        }

        /// <summary>
        /// A master-only shortcut. In preparation and round end it moves PhaseEnd to now, so the
        /// next tick advances. In a live round it decides the round at once, and an out-of-range
        /// winner makes it a draw.
        /// </summary>
        internal static string TestSkip(int winner)
        {
            if (!PhotonNetwork.IsMasterClient || !_master) return "nicht Master";
            double now = Now;
            switch (_m.Phase)
            {
                case PhPrep: _m.PhaseEnd = now; return "Vorbereitung beendet";
                case PhLive: RoundOver(winner >= 0 && winner < Slots ? winner : Slots, "test", now); return "Runde entschieden";
                case PhEnd: _m.PhaseEnd = now; return "Rundenende übersprungen";
                default: return "nichts zu tun (Phase " + _m.Phase + ")";
            }
        }

        /// <summary>
        /// Discards the master and reader snapshots, the handover flag, the local round tracking,
        /// the anchor and both ID sets.
        /// </summary>
        internal static void Reset()
        {
            _m = new State();
            _r = new State();
            _readRef = null;
            _master = false;
            _localRun = int.MinValue;
            _localRound = -1;
            _hasAnchor = false;
            MapItems.Clear();
            OutThisRound.Clear();
        }

        // ---- Boot ----

        [PmfBoot(117)]
        internal static void Boot(BootContext ctx)
        {
            // Uses the boot host if one is given. Otherwise it creates a host object that survives
            // scene loads.
            var host = ctx?.Host;
            if (host == null) { host = new GameObject("LorviNex_Rounds"); UnityEngine.Object.DontDestroyOnLoad(host); }
            host.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Throttles error warnings to one every 10 s.
            /// </summary>
            private float _warnAt;

            private void Update()
            {
                try
                {
                    if (!Active)
                    {
                        // Forgets the local round so that reactivation triggers OnNewRound again.
                        if (_localRound != -1) { _localRound = -1; _hasAnchor = false; }
                        return;
                    }
                    if (PhotonNetwork.IsMasterClient)
                    {
                        // On becoming master, the published state is read again and adopted if it
                        // belongs to the current run, so the match continues from it. Items on the
                        // ground at that moment are recorded as map equipment.
                        if (!_master)
                        {
                            _master = true;
                            ReadRoom();   // Fortsetzung bei Masterwechsel
                            if (_r.Run == SessionState.Room.Run) { _m = _r; _liveSince = Time.time; RecordMapItems(); }
                        }
                        if (Time.unscaledTime >= _nextTick) { _nextTick = Time.unscaledTime + 0.1f; MasterTick(); }
                    }
                    else { _master = false; ReadRoom(); }
                    LocalTick();
                }
                catch (Exception e)
                {
                    if (Time.unscaledTime < _warnAt) return;
                    _warnAt = Time.unscaledTime + 10f;
                    TeamLog.Warn("Runden: " + e.Message);
                }
            }
        }
    }
}
