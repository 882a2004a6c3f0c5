/*
 * Tracks the local player's outs on combat and race maps, and has the master client keep score and
 * send a kill feed to everyone. Harmony postfixes on the die and pass-out RPCs lead into
 * ReportOut, as do checks for falling below a void height or staying in rising flood water.
 * ReportOut credits the last player who hit the local character within CreditSeconds, counts
 * lives, plans a respawn and sends an out event to the master. The master scores the out in
 * MasterOut and raises a feed event to every client; OnFeed adds it to Feed and steps the weapon
 * ladder for the killer. A Runner calls Tick every frame to revive at a spawn far from enemies,
 * hand out loadouts and move players with no lives left to the spectator spot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Npc;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Freier Kampf: Abschuss-Events, Feed, Respawn, Punkte. Aktiv auf Karten mit Kampf und im Rennen.
    /// Wer fällt, sagt das dem Master; der trägt die Punkte und schickt den Feed an alle – so zeigt
    /// jeder Abschuss auf jedem Bildschirm.
    /// </summary>
    internal static class MatchCombat
    {
        /// <summary>
        /// OnEvent forwards every event with this code to the other match modules, chosen by the
        /// byte in the first payload slot.
        /// </summary>
        internal const byte EventCode = 176;

        /// <summary>
        /// Only the victim may send this: OnEvent drops it when the sender's actor number differs
        /// from the victim slot.
        /// </summary>
        private const byte EvOut = 1;   // local → master: wer (victim, killer, path, pos)
        /// <summary>
        /// Accepted only from the current master client; the killer slot is -1 when nobody gets
        /// credit.
        /// </summary>
        private const byte EvFeed = 2;  // master → alle: (run, victim, killer, path)
        /// <summary>
        /// A hit older than this at the moment of the out earns no kill credit: a hit at 10 s and
        /// an out at 15 s credits the attacker, an out at 17 s does not.
        /// </summary>
        internal const float CreditSeconds = 6f;
        // Bewusstlos: so lange liegt man am Boden, bevor der Tod folgt.
        internal const float DownSeconds = 5f;
        /// <summary>
        /// Respawn delay ProfFor uses for races instead of the combat rules; ReportOut still lifts
        /// any delay below 0.5 s to 0.5 s.
        /// </summary>
        private const float RaceRespawnSeconds = 1.5f;
        /// <summary>
        /// Actor number of the last player-controlled attacker to hit the local character; -1 once
        /// ReportOut has used it or after a reset.
        /// </summary>
        private static int _lastAttackerActor = -1;
        /// <summary>
        /// Starts far in the past, so no credit window is open before the first hit.
        /// </summary>
        private static float _lastHitAt = -100f;
        private static string _lastPath = "";
        /// <summary>
        /// Time.time until which spawn protection lasts; 0 means no protection.
        /// </summary>
        private static float _protectUntil;
        /// <summary>
        /// Set once the current life's out is reported, so the die and pass-out paths never report
        /// the same life twice; cleared on respawn.
        /// </summary>
        private static bool _outReported;
        private static int _myDeaths;
        /// <summary>
        /// Run number this state belongs to; int.MinValue makes the first active Tick call NewRun.
        /// </summary>
        private static int _lifeRun = int.MinValue;
        /// <summary>
        /// Time.time of the planned respawn, or -1 when none is pending.
        /// </summary>
        private static float _respawnAt = -1f;
        /// <summary>
        /// Last position while alive and not warping, sent with the out report so the master gets
        /// where the player last stood alive.
        /// </summary>
        private static Vector3 _lastAlivePos;
        /// <summary>
        /// Together with _loadoutRun this makes TryStartLoadout give the start loadout once per
        /// run.
        /// </summary>
        private static bool _loadoutGiven;
        private static int _loadoutRun = int.MinValue;

        // ---------------- Feed ----------------

        internal sealed class FeedLine
        {
            internal string Killer, Victim, Path;
            internal int KillerSide = -1, VictimSide = -1;
            internal float At;
        }
        /// <summary>
        /// Newest entry first; OnFeed trims it to six entries and NewRun clears it.
        /// </summary>
        internal static readonly List<FeedLine> Feed = new List<FeedLine>();

        // ---------------- Bühne ----------------

        /// <summary>Sekunden bis zum Respawn, -1 wenn keiner ansteht (Hud-Anzeige).</summary>
        internal static float RespawnIn
        {
            // Example: respawn planned at 12 s and now 10.5 s gives 1.5; after that it reads 0
            // until Tick clears the timer.
            get { return _respawnAt < 0 ? -1f : Mathf.Max(0f, _respawnAt - Time.time); }
        }
        internal static bool LocalProtected { get { return Time.time < _protectUntil; } }
        internal static bool LocalOut { get; private set; }
        internal static bool TestOut { get; private set; }
        /// <summary>
        /// True while out of lives or after a test-run elimination; Tick clears TestOut once a
        /// scored match or the editor is active.
        /// </summary>
        internal static bool Watching { get { return LocalOut || TestOut; } }

        /// <summary>Ab wann der Zuschauerplatz angesprungen wird (gesetzt, wenn nach einem Ausfall keine Leben mehr übrig sind).</summary>
        private static float _spectateAt = -1f;
        /// <summary>Letzter Versuch, in den Zuschauerplatz zu springen (damit es nicht im Takt wiederholt wird).</summary>
        private static float _spectateSentAt = -10f;
        /// <summary>Seit wann man im Flutwasser steht (-1 = grade nicht im Wasser).</summary>
        private static float _wetSince = -1f;
        /// <summary>Sekunden in der Flut, bis man raus ist (geht unter die Fallgrenze: sofort).</summary>
        private const float FloodExitSeconds = 1.5f;

        /// <summary>
        /// Combat runs only in a room whose session is running, outside the editor flight mode, on
        /// a game that uses combat or the race engine, and not in a ranked run; any exception while
        /// reading this state counts as inactive.
        /// </summary>
        internal static bool Active
        {
            get
            {
                try
                {
                    if (!PhotonNetwork.InRoom) return false;
                    if (SessionState.Room.Phase != SessionPhase.Running) return false;
                    if (LaunchPlan.FlightMode == "edit") return false;
                    GameSpec g = TeamState.Config.Game;
                    if (g == null || (!g.UsesCombat && g.Engine != "race")) return false;
                    return !TeamRules.RankedRun;
                }
                catch { return false; }
            }
        }

        private static CombatRules Rules
        {
            // Falls back to a new default CombatRules when no game is configured, so callers never
            // get null.
            get { return TeamState.Config.Game?.Combat ?? new CombatRules(); }
        }
        /// <summary>
        /// True with the downed mutator outside races; pass-outs are then left alone.
        /// </summary>
        private static bool Downed
        {
            get
            {
                GameSpec g = TeamState.Config.Game;
                return g != null && g.Has("downed") && !IsRace;
            }
        }
        private static bool IsRace { get { return TeamState.Config.Engine == "race"; } }

        private static Profile Prof { get { return ProfFor(PhotonNetwork.LocalPlayer); } }

        // ---------------- Der Spieler ----------------

        /// <summary>Wer angegriffen, wer getroffen wird (auf jedem Rechner für sich, bevor der Schlag schaden darf).</summary>
        internal static void NoteHit(Character attacker, Character victim, Effect kind, string path)
        {
            // Healing effects, missing characters and self-hits record nothing.
            if (kind == Effect.Help || attacker == null || victim == null || attacker == victim) return;
            try
            {
                Character me = Character.localCharacter;
                if (me == null) return;
                // Runs on every client, but only hits where the local character is the attacker or
                // the victim change state.
                if (attacker == me)
                {
                    if (_protectUntil > 0f) _protectUntil = 0f;   // wer angreift, ist nicht mehr geschützt
                    return;
                }
                // Only hits on the local character by player-controlled attackers are kept; the
                // owner's actor number later earns the kill credit in ReportOut.
                if (victim != me || !attacker.IsPlayerControlled) return;
                Player p = attacker.photonView != null ? attacker.photonView.Owner : null;
                if (p == null) return;
                _lastAttackerActor = p.ActorNumber;
                _lastHitAt = Time.time;
                _lastPath = path ?? "";
            }
            catch { }
        }

        /// <summary>Für Karten, die Schaden selbst austeilen: hat diese Person gerade Schutz?</summary>
        internal static bool Shielded(Character victim)
        {
            // Protection counts only for the local character, only before _protectUntil and only
            // while combat is active.
            return _protectUntil > 0f && Time.time < _protectUntil && victim != null && victim == Character.localCharacter && Active;
        }

        /// <summary>Eigene Person betritt die Ausscheidezone: Zuschauer zurück auf ihren Platz, sonst raus.</summary>
        internal static void Eliminate(string why)
        {
            // Ignored for a missing or already dead local character and while a build or the
            // editor runs.
            Character c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead) return;
            if (RuntimeGenerator.InBuild) return;
            if (EditorMode.Active) return;
            // With a spectator spot the player may be moved there instead of being killed; without
            // one every elimination ends in RPCA_Die.
            if (ForgeSpectate.Has)
            {
                // Same one-second throttle as SendToSpectate, and no new elimination while a warp
                // is moving the character.
                if (c.warping || Time.time - _spectateSentAt < 1f) return;
                // Already out of lives, or playing without active combat (a test run): nothing is
                // reported, the player just goes back to the spectator spot.
                if (LocalOut || !Active)
                {
                    if (!Active) TestOut = true;
                    TeamLog.Info(LocalOut
                        ? "Zuschauer in die Ausscheidezone gefallen (" + why + ") – zurück auf den Zuschauerplatz."
                        : "Ausscheidezone betreten (" + why + ") – Testlauf ohne Wertung: auf den Zuschauerplatz.");
                    SendToSpectate(c);
                    return;
                }
                Profile prof = Prof;
                // Last life: with Lives 2 and one death so far, 1 + 1 >= 2, so the out is reported
                // here and the player goes to spectate alive instead of dying; unlimited lives
                // skip this.
                if (!prof.Unlimited && _myDeaths + 1 >= prof.Lives)
                {
                    TeamLog.Info("Ausscheidezone betreten (" + why + ") – raus, schaut vom Zuschauerplatz zu.");
                    int run = SessionState.Room.Run;
                    // Aligning with the current run first keeps the next Tick from resetting the
                    // death ReportOut is about to count.
                    if (_lifeRun != run) NewRun(run);
                    if (!_outReported) { _outReported = true; ReportOut(); }
                    SendToSpectate(c);
                    return;
                }
            }
            TeamLog.Info("Ausscheidezone betreten (" + why + ") – raus.");
            // Dying on all clients runs the RPCA_Die postfix on this client, and that postfix
            // reports the out through OnLocalDied.
            try { c.photonView.RPC("RPCA_Die", RpcTarget.All); }
            catch (Exception e) { TeamLog.Warn("Ausscheiden: " + e.Message); }
        }

        /// <summary>Auf den Zuschauerplatz – tot wird dort wiederbelebt, lebend nur versetzt.</summary>
        private static void SendToSpectate(Character c)
        {
            // Skipped during a warp and limited to one attempt per second.
            if (c == null || c.photonView == null || c.warping || Time.time - _spectateSentAt < 1f) return;
            // The spot is looked up by actor number, 0 without a local player; with no spot
            // nothing happens and the throttle time is not used up.
            Vector3? spot = ForgeSpectate.Spot(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0);
            if (!spot.HasValue) return;
            _spectateSentAt = Time.time;
            try
            {
                // A dead character is revived on the spot and a living one warped there; clearing
                // _spectateAt keeps Tick from sending it again.
                if (c.data.dead) ForgeWarp.Revive(c, spot.Value, false, -1);
                else ForgeWarp.To(c, spot.Value, true, null, false);
                _spectateAt = -1f;
            }
            catch (Exception e) { TeamLog.Warn("Zuschauerplatz: " + e.Message); }
        }

        /// <summary>Sturz/Ersticken/Gift (direkt am Todeszustand).</summary>
        private static void OnLocalDied(Character c)
        {
            if (!Active || c == null) return;
            int run = SessionState.Room.Run;
            if (_lifeRun != run) NewRun(run);
            // Already reported for this life, for example by the pass-out path or the last-life
            // branch of Eliminate: only the spectator move is rescheduled.
            if (_outReported)
            {
                if (LocalOut && ForgeSpectate.Has) _spectateAt = Time.time + 1.5f;
                return;
            }
            _outReported = true;
            ReportOut();
            // Out of lives: Tick moves the player to the spectator spot two seconds later.
            if (LocalOut && ForgeSpectate.Has) _spectateAt = Time.time + 2f;
        }

        /// <summary>Eigenen Ausfall melden: Schütze (wenn kürzlich getroffen), Leben zählen, Respawn planen,
        /// den Master benachrichtigen.</summary>
        private static void ReportOut(float downFor = 0f)
        {
            int run = SessionState.Room.Run;
            // The recorded attacker gets credit only if the last hit lies within CreditSeconds;
            // the path is kept only together with a killer.
            int killer = (Time.time - _lastHitAt) <= CreditSeconds ? _lastAttackerActor : -1;
            string path = killer >= 0 ? _lastPath : "";
            // Clearing the attacker makes a later out without a new hit count as one without an
            // opponent.
            _lastAttackerActor = -1;
            _myDeaths++;
            Profile prof = Prof;
            // Example: Lives 3 and a second death leave 1, so the player is not out; the third
            // death leaves 0 and sets LocalOut.
            int left = prof.Unlimited ? int.MaxValue : (prof.Lives - _myDeaths);
            LocalOut = left <= 0;
            // The respawn waits for the down time plus the profile delay, at least 0.5 s: Delay 3
            // after a pass-out with 5 s down gives 8 s.
            _respawnAt = LocalOut ? -1f : (Time.time + downFor + Mathf.Max(0.5f, prof.Delay));

            TeamLog.Info("Ausgefallen (" + (killer >= 0 ? "durch #" + killer.ToString(CultureInfo.InvariantCulture) + " " + path : "ohne Gegner") + ") – " +
                (LocalOut ? "keine Leben mehr, schaut zu." : string.Format("Respawn in {0:0.#} s ({1}).",
                    prof.Delay, prof.Unlimited ? "unbegrenzt" : left + " Leben übrig")));

            // The position travels as three floats; OnEvent builds the Vector3 again.
            float[] pos = new float[] { _lastAlivePos.x, _lastAlivePos.y, _lastAlivePos.z };
            object[] args = new object[] { EvOut, run, PhotonNetwork.LocalPlayer.ActorNumber, killer, path, pos };
            // The master scores its own out directly; every other client sends EvOut reliably to
            // the master only.
            if (PhotonNetwork.IsMasterClient) MasterOut(run, PhotonNetwork.LocalPlayer.ActorNumber, killer, path, _lastAlivePos);
            else
                PhotonNetwork.RaiseEvent(EventCode, args,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Resets lives and timers for a new round but keeps the run number, the feed and the
        /// ladder level, unlike NewRun.
        /// </summary>
        internal static void NewRound()
        {
            _outReported = false;
            _myDeaths = 0;
            _respawnAt = -1f;
            _protectUntil = 0f;
            _lastAttackerActor = -1;
            LocalOut = false;
            _spectateAt = -1f;
        }

        /// <summary>Startausrüstung jetzt geben (nur wer lebt).</summary>
        internal static void GiveLoadoutNow()
        {
            Character c = Character.localCharacter;
            if (c != null && c.data != null && !c.data.dead) GiveLoadout(c, 0.1f);
        }

        /// <summary>
        /// Clears all local state, including the test-run flag and loadout tracking; with
        /// int.MinValue the next active Tick starts a new run.
        /// </summary>
        internal static void ResetLocal()
        {
            NewRun(int.MinValue);
            TestOut = false;
            _spectateSentAt = -10f;
            _loadoutGiven = false;
            _loadoutRun = int.MinValue;
        }

        /// <summary>
        /// Fresh state for a new run number; the feed and the weapon-ladder level are reset along
        /// with lives and timers.
        /// </summary>
        private static void NewRun(int run)
        {
            _lifeRun = run;
            _outReported = false;
            _myDeaths = 0;
            _respawnAt = -1f;
            _protectUntil = 0f;
            _lastAttackerActor = -1;
            LocalOut = false;
            _spectateAt = -1f;
            _ladderLevel = 0;
            Feed.Clear();
        }

        /// <summary>Master: zählt, streut den Feed, schickt den Abschuss.</summary>
        private static void MasterOut(int run, int victimActor, int killerActor, string path, Vector3 at)
        {
            // Only the master scores, only for the current run and only before a winner is set;
            // stale or late reports are dropped.
            if (!PhotonNetwork.IsMasterClient || run != SessionState.Room.Run || TeamState.Winner >= 0) return;
            // An actor who is no longer in the room cannot be scored.
            Player victim = PlayerOf(victimActor);
            if (victim == null) return;
            // Teamkills geben dem Schützen keine Punkte.
            Player killer = killerActor >= 0 && killerActor != victimActor ? PlayerOf(killerActor) : null;
            CombatRules rules = Rules;
            Profile prof = ProfFor(victim);
            string vk = TeamRules.KeyOf(victim);
            // A kill counts as friendly only in teams mode; in other modes any other player gets
            // the credit.
            bool friendly = killer != null && TeamState.Config.Mode == "teams" && TeamRules.TeamOf(killer) == TeamRules.TeamOf(victim);
            // Ohne Punktewertung zählen nur die Tode; wer alle Leben verbraucht hat, ist aus dem Rennen.
            if (!prof.Points)
            {
                // Example: a race with one life; the first counted death makes Deaths 1 >= 1, and
                // MatchRace takes the player out.
                MatchScore.Add(vk, 0, 0, 1);
                if (!prof.Unlimited && MatchScore.Of(vk).Deaths >= prof.Lives) MatchRace.MasterOut(vk);
                killer = null;
            }
            else if (killer != null && !friendly)
            {
                // In confirmed mode the kill adds zero points here but is still counted for the
                // killer.
                int pts = TeamState.Config.Game?.Mode == "confirmed" ? 0 : rules.KillPoints;
                MatchScore.Add(TeamRules.KeyOf(killer), pts, 1, 0);
                MatchScore.Add(vk, 0, 0, 1);
                MatchMoney.OnKill(killer.ActorNumber);
            }
            else
            {
                // No killer, a self-kill or a teammate kill: the victim gets the suicide points
                // and a death.
                MatchScore.Add(vk, rules.SuicidePoints, 0, 1);
            }
            // The other match modules hear of each scored out on the master, in this order.
            MatchRoles.OnMasterOut(vk);
            MatchRounds.MasterOut(victimActor);
            MatchObjects.OnMasterOut(victim, at);
            TeamLog.Info("Abschuss: " + Nick(killer) + " → " + Nick(victim) + (friendly ? " (Teamkamerad)" : "") + (path.Length > 0 ? " [" + path + "]" : "") + ".");
            // The killer is sent as -1 whenever it was cleared above or the kill was friendly, so
            // the feed and ladder match the scoring.
            object[] args = new object[] { EvFeed, run, victimActor, killer != null && !friendly ? killerActor : -1, path ?? "" };
            // ReceiverGroup.All includes the master itself, so its own feed also passes through
            // OnEvent and OnFeed.
            PhotonNetwork.RaiseEvent(EventCode, args,
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        private static void OnFeed(int run, int victimActor, int killerActor, string path)
        {
            // Feeds from another run are dropped.
            if (run != SessionState.Room.Run) return;
            Player victim = PlayerOf(victimActor), killer = killerActor >= 0 ? PlayerOf(killerActor) : null;
            // The ladder steps up on the killer's own client when the master's feed arrives, never
            // for a self-kill.
            if (killer != null && killer.IsLocal && killer != victim) LadderUp();
            // Names and team sides are looked up on arrival; a victim who has left shows as "?"
            // with side -1.
            Feed.Insert(0, new FeedLine
            {
                Victim = Nick(victim),
                Killer = killer != null ? Nick(killer) : null,
                Path = path ?? "",
                VictimSide = victim != null ? TeamRules.TeamOf(victim) : -1,
                KillerSide = killer != null ? TeamRules.TeamOf(killer) : -1,
                At = Time.unscaledTime
            });
            while (Feed.Count > 6) Feed.RemoveAt(Feed.Count - 1);
        }

        // ---------------- Spielprofil je Rolle ----------------

        private struct Profile
        {
            /// <summary>
            /// Zero or less means unlimited lives.
            /// </summary>
            internal int Lives;
            internal float Delay;
            /// <summary>
            /// Seconds of spawn protection after a respawn; 0 gives none.
            /// </summary>
            internal float Protect;
            internal bool Points;   // ohne Punktewertung schreibt der Abschuss Tode statt Wertung (Rennen)
            internal bool Unlimited { get { return Lives <= 0; } }
        }

        // ---------------- Ausfall (bewusstlos / PassOut) ----------------

        /// <summary>Bewusstlos im Kampf zählt wie ein Ausfall (außer mit dem Mutator „downed“): sofort melden,
        /// nach <see cref="DownSeconds"/> am Boden folgt der Tod.</summary>
        private static void OnLocalPassedOut(Character c)
        {
            // Skipped with the downed mutator, outside combat and for a character who is already
            // dead.
            if (!Active || Downed || c == null || c.data == null || c.data.dead) return;
            // A player already out of lives who passes out is only moved back to the spectator
            // spot.
            if (LocalOut && ForgeSpectate.Has) { SendToSpectate(c); return; }
            TeamLog.Info(string.Format(
                "Bewusstlos im Kampf – raus, Tod nach {0:0} s am Boden (Mutator „niedergeschlagen“ aus).", DownSeconds));
            int run = SessionState.Room.Run;
            if (_lifeRun != run) NewRun(run);
            // The down time is added to the respawn delay, so the respawn comes after the forced
            // death.
            if (!_outReported) { _outReported = true; ReportOut(DownSeconds); }
            // DieWhenDown ends the life after DownSeconds unless it has already ended some other
            // way.
            ForgeRunner.Run(DieWhenDown(c, run));
        }

        private static IEnumerator DieWhenDown(Character c, int run)
        {
            // Round and run are captured so a death is never forced into a later round or run.
            int round = MatchRounds.Round;
            float until = Time.time + DownSeconds;
            while (Time.time < until && c != null && c.data != null && !c.data.dead) yield return null;
            if (c == null || c.data == null || c.data.dead) yield break;   // von selbst gestorben – fertig
            if (!Active || SessionState.Room.Run != run || MatchRounds.Round != round) yield break;   // derweil weitergezogen/aus
            // Dying through RPCA_Die runs OnLocalDied, which finds the out already reported and
            // only handles the spectator move.
            try { c.photonView.RPC("RPCA_Die", RpcTarget.All); }
            catch (Exception e) { TeamLog.Warn("Ausfall: " + e.Message); }
        }

        private static Profile ProfFor(Player p)
        {
            GameSpec g = TeamState.Config.Game;
            // Race: OnFall "eliminate" gives one life, anything else unlimited lives (0); there is
            // no protection and no points, so MasterOut only counts deaths.
            if (g != null && g.Engine == "race")
                return new Profile { Lives = g.RaceR.OnFall == "eliminate" ? 1 : 0, Delay = RaceRespawnSeconds, Protect = 0f, Points = false };
            CombatRules rules = Rules;
            if (g != null && g.Engine == "roles")
            {
                int role = MatchRoles.RoleOf(p);
                // In roles games only role 0 in hunt mode and role 2 in vip mode get a single
                // life; all other roles respawn without limit.
                bool limited = (g.Mode == "hunt" && role == 0) || (g.Mode == "vip" && role == 2);
                return new Profile { Lives = limited ? 1 : 0, Delay = rules.RespawnDelay, Protect = rules.Protect, Points = true };
            }
            // All other engines use the configured combat rules and are scored with points.
            return new Profile { Lives = rules.Lives, Delay = rules.RespawnDelay, Protect = rules.Protect, Points = true };
        }

        // ---------------- Waffenleiter ----------------

        private static int _ladderLevel;

        /// <summary>Liste des Waffenleiters – oder null, wenn diese Karte keinen hat.</summary>
        private static List<string> Ladder
        {
            // Only gungame mode has a ladder; its list comes from the combat rules.
            get { GameSpec g = TeamState.Config.Game; return g == null || g.Mode != "gungame" ? null : g.Combat.Ladder; }
        }

        /// <summary>Abschuss beim eigenen Bildschirm = einen Schritt hoch, und die nächste Waffe ist da.</summary>
        private static void LadderUp()
        {
            List<string> lad = Ladder;
            if (lad == null || !Active) return;
            // The clamp keeps the index valid even after the level has passed the last step.
            string old = lad[Mathf.Clamp(_ladderLevel, 0, lad.Count - 1)];
            _ladderLevel++;
            // Example with three steps: kills move the level 0→1→2 and hand out steps two and
            // three; the next kill makes it 3, which only logs.
            if (_ladderLevel >= lad.Count) { TeamLog.Info("Waffenleiter: letzte Stufe geschafft."); return; }   // wer die hat, bekommt keine neue mehr
            string now = lad[_ladderLevel];
            // The previous step's item, resolved through the catalog where possible, goes to
            // NpcManager.TakeLocal before the new one is given.
            NpcManager.TakeLocal(ItemCatalog.Resolve(old) ?? old);
            TeamLog.Info(string.Format("Waffenleiter: Stufe {0}/{1} – {2} → {3}.", _ladderLevel + 1, lad.Count, old, now));
            Character c = Character.localCharacter;
            // The new weapon follows 0.3 s later, and only while alive.
            if (c != null && !c.data.dead && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(GiveLater(new[] { now }, 0.3f));
        }

        /// <summary>
        /// Returns -1 and zero steps when the map has no ladder, so callers can tell the two cases
        /// apart.
        /// </summary>
        internal static int LadderLevel(out int steps)
        {
            List<string> lad = Ladder;
            steps = lad?.Count ?? 0;
            return lad != null ? _ladderLevel : -1;
        }

        private static void GiveLoadout(Character c, float delay)
        {
            // Races get no loadout.
            if (Plugin.Instance == null || IsRace) return;
            List<string> lad = Ladder;
            if (lad != null)
            {
                // With a ladder only the current step's weapon is given, in place of the normal
                // loadout.
                Plugin.Instance.StartCoroutine(GiveLater(new[] { lad[Mathf.Clamp(_ladderLevel, 0, lad.Count - 1)] }, delay));
                return;
            }
            List<string> items = Rules.Loadout;
            GameSpec g = TeamState.Config.Game;
            // Rounds with rotation take the loadout set for the current round.
            if (g != null && g.Engine == "rounds" && MatchRounds.Rules.Rotation)
                items = MatchRounds.Rules.LoadoutFor(MatchRounds.Round);
            if (g != null && g.Engine == "roles")
            {
                int role = MatchRoles.LocalRole;
                if (role == 2) return;   // wer verloren hat, guckt zu
                if (role == 1) items = g.RoleR.Loadout;   // der*die Gejagte hat seine*ihre eigene Ausrüstung
            }
            // An empty or missing list gives nothing and starts no coroutine.
            if (items == null || items.Count == 0) return;
            Plugin.Instance.StartCoroutine(GiveLater(items.ToArray(), delay));
        }

        private static IEnumerator GiveLater(string[] items, float delay)
        {
            // Callers pick the first delay: 0.1 s when given at once, 0.2 s at match start, 0.8 s
            // after a respawn.
            yield return new WaitForSeconds(delay);
            foreach (string raw in items)
            {
                // Catalog names are resolved, falling back to the raw text; a failure is only
                // logged and the remaining items are still given.
                string name = ItemCatalog.Resolve(raw) ?? raw;
                string reason;
                if (!CustomItems.GiveToLocal(name, out reason)) TeamLog.Warn("Startausrüstung: " + raw + " – " + reason);
                yield return new WaitForSeconds(0.35f);   // eine nach der anderen, sonst drängeln sie sich
            }
        }

        // ---------------- Wiedereinstieg ----------------

        private static Vector3 PickSpawn(Character self)
        {
            // Im Rennen am letzten Zwischenstand; sonst die Spawnpunkte des eigenen Teams, ersatzweise alle,
            // und davon der Punkt, der am weitesten von den Gegnern weg ist.
            if (IsRace)
            {
                // Race respawns use the last checkpoint, else the course start; with neither, the
                // spawn-point search below is used.
                Vector3? cp = ForgeCourse.Checkpoint;
                Vector3? spot = cp.HasValue ? cp : ForgeCourse.StartPoint;
                if (spot.HasValue) return spot.Value + Vector3.up * 0.5f;   // ein Stück über den Zwischenstand, damit nicht im Boden
            }
            List<Vector3> pts = new List<Vector3>();
            // The team's own spawn indexes; in assault, StagePoints narrows them using the
            // captured zones.
            if (ForgeSpawns.TryTeam(PhotonNetwork.LocalPlayer.ActorNumber, out int me, out int _, out List<int> own))
                foreach (int ix in MatchZones.Assault ? ForgeSpawns.StagePoints(own, MatchZones.Captured) : own)
                {
                    Transform p = ForgeSpawns.PointTransform(ix);
                    if (p != null) pts.Add(p.position);
                }
            // Falls back to every spawn point when the team has none.
            if (pts.Count == 0)
                for (int i = 0; i < ForgeSpawns.Count; i++)
                {
                    Transform p = ForgeSpawns.PointTransform(i);
                    if (p != null) pts.Add(p.position);
                }
            if (pts.Count == 0)
            {
                // Without any spawn points: the local spawn point one unit up, else one unit above
                // the character.
                SpawnPoint sp = SpawnPoint.LocalSpawnPoint;
                return sp != null ? sp.transform.position + Vector3.up : self.Center + Vector3.up;
            }

            // Der Punkt mit dem größten Abstand zum nächsten lebenden Gegner
            // (jeder gegen jeden oder ohne Team: zu allen anderen).
            int myTeam = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
            // In ffa mode, or without a team, every living player counts as an enemy; otherwise
            // teammates are skipped.
            bool ffa = TeamState.Config.Mode == "ffa";
            List<Vector3> enemies = new List<Vector3>();
            foreach (Character ch in Character.AllCharacters)
            {
                if (ch == null || ch == self || !ch.IsPlayerControlled || ch.data == null || ch.data.dead) continue;
                if (!ffa && myTeam >= 0 && TeamRules.TeamOf(ch) == myTeam) continue;
                enemies.Add(ch.Center);
            }
            // Each point scores its squared distance to the nearest enemy plus a random value up
            // to 1, and the highest wins: one enemy 10 m from one point and 20 m from another
            // gives about 100 and 400, so the second wins. With no enemies every score rounds to
            // float.MaxValue and the first point wins.
            Vector3 best = pts[0];
            float bestScore = float.MinValue;
            foreach (Vector3 p in pts)
            {
                float near = float.MaxValue;
                foreach (Vector3 e in enemies) near = Mathf.Min(near, (e - p).sqrMagnitude);
                float score = near + UnityEngine.Random.value;   // ganz weicher Entscheid (kein Gleichstand)
                if (score > bestScore) { bestScore = score; best = p; }
            }
            // The chosen point is passed through FreeSpot and raised by 0.3 units.
            return ForgeSpawns.FreeSpot(best, out bool _) + Vector3.up * 0.3f;
        }

        // ---------------- Wache über die Grenzen ----------------

        internal const float FloodMargin = 0.8f;

        /// <summary>Noch im Spiel: lebt, oder hat noch Leben für einen Respawn übrig.</summary>
        internal static bool StillIn(Character c)
        {
            GameSpec g = TeamState.Config.Game;
            // Spent is checked first, so a player with all lives used counts as out even while
            // alive.
            if (g != null && g.UsesCombat && Spent(c)) return false;   // verbraucht – kein Respawn mehr
            if (TeamMatch.IsAlive(c)) return true;
            if (g == null || !g.UsesCombat) return false;
            Profile prof = ProfFor(c?.photonView?.Owner);
            if (prof.Unlimited) return true;
            // Example: Lives 3, dead with two counted deaths gives 2 < 3, still in; a one-life
            // player who is not alive is out.
            if (prof.Lives <= 1) return false;
            try
            {
                Player p = c?.photonView?.Owner;
                return p != null && MatchScore.Of(TeamRules.KeyOf(p)).Deaths < prof.Lives;
            }
            catch { return false; }
        }

        internal static bool Spent(Character c)
        {
            // Die gezählten Tode (nicht der Todeszustand).
            try
            {
                // Based on the deaths counted in MatchScore, not on the dead flag; any error
                // counts as not spent.
                Player p = c?.photonView?.Owner;
                if (p == null) return false;
                GameSpec g = TeamState.Config.Game;
                if (g == null || !g.UsesCombat) return false;   // Zielspiel-Modi haben keine Leben
                Profile prof = ProfFor(p);
                if (prof.Unlimited) return false;   // unbegrenzte Leben
                return MatchScore.Of(TeamRules.KeyOf(p)).Deaths >= prof.Lives;   // alle Leben verbraucht
            }
            catch { return false; }
        }

        /// <summary>Gibt es in diesem Modus gerade Respawns (oder Runden)?</summary>
        internal static bool Respawning
        {
            get
            {
                // Reads as (Active and (roles engine or a life count other than one)) or rounds
                // active.
                return Active && (TeamState.Config.Engine == "roles" || Prof.Lives != 1) || MatchRounds.Active;
            }
        }

        // ---------------- Ereignisse ----------------

        private static Player PlayerOf(int actor)
        {
            // Null for an unknown actor or outside a room.
            try { return PhotonNetwork.CurrentRoom?.GetPlayer(actor); } catch { return null; }
        }

        private static string Nick(Player p)
        {
            if (p == null) return "?";
            // An empty nickname shows as "#" plus the actor number.
            return string.IsNullOrEmpty(p.NickName) ? "#" + p.ActorNumber.ToString(CultureInfo.InvariantCulture) : p.NickName;
        }

        private static void OnEvent(EventData ev)
        {
            if (ev == null || ev.Code != EventCode) return;
            object[] d = ev.CustomData as object[];
            // Payload is [kind byte, run, ...]; anything shorter or with a kind that is not a byte
            // is ignored.
            if (d == null || d.Length < 2 || !(d[0] is byte kind)) return;
            try
            {
                // The run is read for every kind, so a payload whose second slot is not a number
                // is logged and dropped.
                int run = Convert.ToInt32(d[1], CultureInfo.InvariantCulture);
                // Kinds claimed by the other match modules are forwarded first, in this order,
                // with the sender's actor number; only unclaimed kinds reach the out and feed
                // branches.
                if (MatchRace.Handles(kind)) { MatchRace.OnEvent(kind, d, ev.Sender); return; }
                if (MatchRoles.Handles(kind)) { MatchRoles.OnEvent(kind, d, ev.Sender); return; }
                if (MatchObjects.Handles(kind)) { MatchObjects.OnEvent(kind, d, ev.Sender); return; }
                if (MatchMoney.Handles(kind)) { MatchMoney.OnEvent(kind, d, ev.Sender); return; }
                if (MatchTactic.Handles(kind)) { MatchTactic.OnEvent(kind, d, ev.Sender); return; }
                if (MatchDisguise.Handles(kind)) { MatchDisguise.OnEvent(kind, d, ev.Sender); return; }
                if (MatchBall.Handles(kind)) { MatchBall.OnEvent(kind, d, ev.Sender); return; }
                if (BallKick.Handles(kind)) { BallKick.OnEvent(kind, d, ev.Sender); return; }
                if (kind == EvOut && d.Length >= 5)
                {
                    int victim = Convert.ToInt32(d[2], CultureInfo.InvariantCulture);
                    if (victim != ev.Sender) return;   // wer gefallen ist, schreibt sich selbst heraus
                    // A missing or short position array gives Vector3.zero.
                    Vector3 at = d.Length >= 6 && d[5] is float[] f && f.Length >= 3 ? new Vector3(f[0], f[1], f[2]) : Vector3.zero;
                    MasterOut(run, victim, Convert.ToInt32(d[3], CultureInfo.InvariantCulture), d[4] as string ?? "", at);
                }
                else if (kind == EvFeed && d.Length >= 5)
                {
                    Player m = PhotonNetwork.MasterClient;
                    // Feeds not sent by the current master are ignored.
                    if (m != null && ev.Sender != m.ActorNumber) return;
                    OnFeed(run, Convert.ToInt32(d[2], CultureInfo.InvariantCulture), Convert.ToInt32(d[3], CultureInfo.InvariantCulture), d[4] as string ?? "");
                }
            }
            catch (Exception e) { TeamLog.Warn("Kampf-Ereignis: " + e.Message); }
        }

        // ---------------- Boden darunter weg ----------------

        /// <summary>Unter die Fallgrenze gefallen → raus (nicht während eines Warps).</summary>
        private static void CheckVoid(Character c)
        {
            // No void height configured, or a dead or warping character: no check.
            float? vy = TeamState.Config.Game?.CombatRules?.VoidY;
            if (vy == null || c.data == null || c.data.dead || c.warping) return;
            if (c.Center.y >= vy.Value) return;
            Eliminate(string.Format("unter die Fallgrenze {0:0} m gefallen", vy.Value));
        }

        private static bool FloodTestRun
        {
            // True for an editor playtest of a flood map; this lets Tick run the flood check while
            // combat is inactive.
            get { try { return LaunchPlan.FlightMode == "edit" && PlaytestGuard.Active && EditorSession.Map?.Game?.Mode == "flood"; } catch { return false; } }
        }

        /// <summary>Zu lange im steigenden Flutwasser → raus. Gilt auch im Probelauf einer Flutkarte im Editor.</summary>
        private static void CheckFlood(Character c)
        {
            GameSpec g = TeamState.Config.Game;
            bool test = FloodTestRun;   // Probelauf einer Flutkarte im Editor
            // Outside flood games the wet timer is reset.
            if (!test && (g == null || g.Mode != "flood")) { _wetSince = -1f; return; }
            // The timer is reset while dead, while warping, and before the match countdown has
            // finished; the editor test skips the countdown condition.
            if (c.data.dead || c.warping || !test && !StartCountdown.MatchStarted(SessionState.Room, out _)) { _wetSince = -1f; return; }
            bool wet = false;
            Vector3 at = c.Center;
            // Only liquids with a rise spec count, and the first one containing the character is
            // enough.
            foreach (ForgeLiquid fl in ForgeLiquid.All)
            {
                if (fl == null || fl.Spec?.Rise == null) continue;   // nur steigendes Wasser zählt
                if (fl.Contains(at, 2f, FloodMargin)) { wet = true; break; }
            }
            if (!wet) { _wetSince = -1f; return; }
            // The first wet tick starts the timer: wet from 10 s, a tick at 11.5 s or later
            // eliminates, and leaving the water earlier resets it.
            if (_wetSince < 0f) { _wetSince = Time.time; return; }
            if (Time.time - _wetSince < FloodExitSeconds) return;
            _wetSince = -1f;
            Eliminate("von der Flut erwischt");
        }

        // ---------------- Takt ----------------

        private static void Tick()
        {
            // A leftover test elimination is cleared once a scored match or the editor runs.
            if (TestOut && (Active || EditorMode.Active)) TestOut = false;
            if (!Active)
            {
                // Inactive: a pending respawn is dropped once the session stops running, and only
                // the editor flood test is checked.
                if (_respawnAt >= 0f && SessionState.Room.Phase != SessionPhase.Running) _respawnAt = -1f;
                Character idle = Character.localCharacter;
                if (idle != null && idle.data != null && FloodTestRun) CheckFlood(idle);
                return;
            }
            int run = SessionState.Room.Run;
            // A new run number resets lives, feed and ladder before anything else.
            if (_lifeRun != run) NewRun(run);
            Character c = Character.localCharacter;
            if (c == null || c.data == null) return;
            // Game over stops respawns and spectator moves.
            if (c.gameOver)
            {
                _respawnAt = -1f;
                _spectateAt = -1f;
                return;
            }
            // Set by OnLocalDied; acts only if the player is still out of lives.
            if (_spectateAt >= 0f && Time.time >= _spectateAt)
            {
                _spectateAt = -1f;
                if (LocalOut && ForgeSpectate.Has)
                {
                    TeamLog.Info("Keine Leben mehr – lebend auf den Zuschauerplatz.");
                    SendToSpectate(c);
                }
            }
            if (!c.data.dead && !c.warping) _lastAlivePos = c.Center;
            CheckVoid(c);
            CheckFlood(c);
            // The start loadout comes once per run, after the countdown and while alive.
            if (!_loadoutGiven || _loadoutRun != run) TryStartLoadout(c, run);
            if (_respawnAt < 0f || Time.time < _respawnAt) return;
            // Alive again by other means when the timer fires: the timer is dropped and a new
            // report is allowed.
            if (!c.data.dead)
            {
                _respawnAt = -1f;
                _outReported = false;
                return;
            }
            // The revive waits for the match countdown; the timer stays set, so the next tick
            // tries again.
            if (!StartCountdown.MatchStarted(SessionState.Room, out double _)) return;
            _respawnAt = -1f;
            Vector3 at = PickSpawn(c);
            TeamLog.Info(string.Format("Respawn bei {0}.", at));
            try
            {
                ForgeWarp.Revive(c, at, false, -1);
                _outReported = false;
                Profile prof = Prof;
                // Protection counts from the revive; NoteHit ends it at the first attack.
                _protectUntil = prof.Protect > 0f ? Time.time + prof.Protect : 0f;
                GiveLoadout(c, 0.8f);
            }
            catch (Exception e)
            {
                TeamLog.Warn("Respawn: " + e.Message);
                // A failed revive is tried again two seconds later.
                _respawnAt = Time.time + 2f;
            }
        }

        private static void TryStartLoadout(Character c, int run)
        {
            if (c.data.dead) return;
            double t;
            // The loadout is marked as given only once the match has started.
            if (!StartCountdown.MatchStarted(SessionState.Room, out t)) return;
            _loadoutGiven = true;
            _loadoutRun = run;
            GiveLoadout(c, 0.2f);
        }

        [PmfBoot(110)]
        internal static void Boot(BootContext ctx)
        {
            // Uses the boot host if there is one, else a new object kept across scene loads; the
            // Runner added to it drives all per-frame work.
            GameObject host = ctx != null ? ctx.Host : null;
            if (host == null)
            {
                host = new GameObject("LorviNex_Combat");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            host.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private bool _subscribed;
            private float _warnAt;

            private void Update()
            {
                try
                {
                    // Subscribes once the Photon client exists, which may be several frames after
                    // boot.
                    if (!_subscribed && PhotonNetwork.NetworkingClient != null)
                    {
                        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                        _subscribed = true;
                    }
                    Tick();
                }
                catch (Exception e)
                {
                    // Errors are logged at most once every ten seconds of unscaled time.
                    if (Time.unscaledTime < _warnAt) return;
                    _warnAt = Time.unscaledTime + 10f;
                    TeamLog.Warn("Kampf-Läufer: " + e.Message);
                }
            }

            private void OnDestroy()
            {
                try
                {
                    // Unsubscribes only if it had subscribed.
                    if (_subscribed) PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                }
                catch { }
            }
        }

        [PmfPatch("teams")]
        [HarmonyPatch(typeof(Character), "RPCA_PassOut")]
        internal static class PassOutPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Character __instance)
            {
                try
                {
                    // Postfix on the pass-out RPC; it acts only for the local character, whose own
                    // client reports its outs.
                    if (__instance != null && __instance.IsLocal) OnLocalPassedOut(__instance);
                }
                catch (Exception e) { TeamLog.Warn("Ausfall (PassOut): " + e.Message); }
            }
        }

        [PmfPatch("teams")]
        [HarmonyPatch(typeof(Character), "RPCA_Die")]
        internal static class DiePatch
        {
            [HarmonyPostfix]
            private static void Postfix(Character __instance)
            {
                try
                {
                    // Postfix on the die RPC, so every death of the local character, whatever the
                    // cause, reaches OnLocalDied.
                    if (__instance != null && __instance.IsLocal) OnLocalDied(__instance);
                }
                catch (Exception e) { TeamLog.Warn("Ausfall (Die): " + e.Message); }
            }
        }
    }
}
