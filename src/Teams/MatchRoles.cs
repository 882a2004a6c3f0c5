/*
 * Runs host-authoritative role rounds in which each player is Normal, Special or VIP. The master
 * client builds the role table in HostAssignRoles, changes it through touch checks, outs and
 * escapes, and publishes it as the room property "pmf.roles". Every client, the master included
 * until it adopts the table, reads that property back through ReadRoom. A per-frame Runner drives
 * LocalTick on every client and MasterTick on the master, while Evaluate and TimeOutWinner turn
 * the table into a winning team. Role changes and escape requests travel as events whose first
 * payload element is EvRole or EvEscape, and role changes end up in the Notices list.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Net;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// Rollenrunden: jede*r ist Normal, Besondere/r oder VIP.
    /// Host-autoritativ: der Master führt die Tabelle, Gäste lesen den Raum-Spiegel.
    internal static class MatchRoles
    {
        // ---------------------------------------------------------- zustand

        internal const int Normal = 0, Special = 1, VipRole = 2;

        /// <summary>
        /// Role-change payloads are laid out as {EvRole, run, actor, role, cause}.
        /// </summary>
        private const byte EvRole = 5;        // Host → alle: Rolle hat sich geändert
        /// <summary>
        /// Escape payloads are laid out as {EvEscape, run, actor} and go only to the master client.
        /// </summary>
        private const byte EvEscape = 6;      // Client → Host: ich bin raus

        /// <summary>
        /// Compared against squared distance, so the touch threshold is 1.6 × 1.6 = 2.56 in squared
        /// units.
        /// </summary>
        private const float TouchDistance = 1.6f;
        /// <summary>
        /// Applies only to the player who tagged last: for 3 unscaled seconds after a tag, that
        /// player cannot be tagged straight back.
        /// </summary>
        private const float TagImmunity = 3f;  // nach einer Übergabe kurz nicht zurückfangen

        /// <summary>
        /// True once Mine holds the authoritative table, either from HostAssignRoles or copied from
        /// the room by EnsureAdopted; Runner clears it when this client stops being master.
        /// </summary>
        private static bool _adopted;
        /// <summary>
        /// Set whenever Mine changes and cleared only after a publish to the room succeeds, so a
        /// failed publish is retried on a later tick.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Earliest unscaled time for the next unforced publish; SetRole and MasterEscape zero it
        /// so the change goes out on the next tick.
        /// </summary>
        private static float _nextPublish;
        private static float _nextTouch;
        /// <summary>
        /// Accumulates frame time so tag scoring fires once per full second and carries the
        /// remainder over.
        /// </summary>
        private static float _tagClock;
        private static string _lastTagger;
        /// <summary>
        /// Starts at -100 so the very first tag is never blocked by the immunity window.
        /// </summary>
        private static float _lastTagAt = -100f;
        /// <summary>
        /// The room value object last parsed; ReadRoom skips parsing while the room still returns
        /// this same reference.
        /// </summary>
        private static object _readRef;
        /// <summary>
        /// Records that this code switched on infinite stamina, so LocalTick only switches off what
        /// it switched on.
        /// </summary>
        private static bool _staminaSet;
        /// <summary>
        /// Run number that already has a declared result; int.MinValue means no run is decided yet.
        /// </summary>
        private static int _declaredRun = int.MinValue;

        /// <summary>
        /// Master-side working table keyed by TeamRules.KeyOf, with ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, Entry> Mine = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Parsed mirror of the room property; ReadRoom replaces it with a new dictionary instead
        /// of editing it.
        /// </summary>
        private static Dictionary<string, Entry> _read = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Newest notice first, holding at most four entries.
        /// </summary>
        internal static readonly List<Notice> Notices = new List<Notice>();
        /// <summary>
        /// Scratch lists reused by TouchCheck and cleared at the start of each call instead of
        /// being allocated on every check.
        /// </summary>
        private static readonly List<Character> Specials = new List<Character>();
        private static readonly List<Character> Normals = new List<Character>();

        /// <summary>
        /// True only for the "roles" engine while the session is Running and the flight mode is not
        /// "edit"; any exception while reading this state yields false.
        /// </summary>
        internal static bool Active
        {
            get
            {
                try
                {
                    return TeamState.Config.Engine == "roles"
                        && SessionState.Room.Phase == SessionPhase.Running
                        && Launch.LaunchPlan.FlightMode != "edit";
                }
                catch (Exception) { return false; }
            }
        }

        private static GameSpec Game { get { return TeamState.Config.Game; } }

        /// Variante der Rollenrunde (infection, hideseek, prophunt, tag, hunt, vip); leer ohne Spielvorgabe.
        internal static string Variant { get { return Game?.Mode ?? ""; } }
        /// Teams-Modus: Rollen werden zusätzlich als Teams zugeteilt.
        private static bool TeamMode { get { return TeamState.Config.Mode == "teams"; } }

        // ---------------------------------------------------------- Zugriff aus anderen Modulen

        internal static IReadOnlyDictionary<string, Entry> Table
        {
            // An adopted master reads its own Mine table directly; every other client, and a
            // master that has not adopted yet, refreshes and returns the room mirror.
            get
            {
                if (PhotonNetwork.IsMasterClient && _adopted) return Mine;
                ReadRoom();
                return _read;
            }
        }

        /// <summary>
        /// A null key or a player missing from the table counts as Normal.
        /// </summary>
        internal static int RoleOf(string key)
        {
            Entry e;
            if (key == null || !Table.TryGetValue(key, out e)) return Normal;
            return e.Role;
        }

        internal static int RoleOf(Player p)
        {
            if (p != null) return RoleOf(TeamRules.KeyOf(p));
            return Normal;
        }

        /// <summary>
        /// Goes through the character's view owner; a null chain or any exception yields Normal.
        /// </summary>
        internal static int RoleOf(Character c)
        {
            try
            {
                return RoleOf(c?.photonView?.Owner);
            }
            catch (Exception) { return Normal; }
        }

        internal static int LocalRole { get { return RoleOf(PhotonNetwork.LocalPlayer); } }

        internal static bool Escaped(string key)
        {
            Entry e;
            return key != null && Table.TryGetValue(key, out e) && e.Escaped;
        }

        /// Als Normale/r gestartet und inzwischen besonders (angesteckt / gefunden).
        internal static bool Converted(Character c)
        {
            // Unlike Active, this does not check the session phase, only the engine, flight mode
            // and one of the three conversion variants.
            try
            {
                if (TeamState.Config.Engine != "roles" || Launch.LaunchPlan.FlightMode == "edit") return false;
                string variant = Variant;
                if (variant != "infection" && variant != "hideseek" && variant != "prophunt") return false;
                string key = TeamRules.KeyOf(c?.photonView?.Owner);
                Entry e;
                // Example: a player who started Normal and was infected has Start 0 and Role 1, so
                // this is true; a player who started as Special has Start 1, so it is false.
                return key != null && Table.TryGetValue(key, out e) && e.Start == Normal && e.Role == Special;
            }
            catch (Exception) { return false; }
        }

        // ---------------------------------------------------------- Host: Verteilung

        internal static string HostAssignRoles(List<Player> players, Dictionary<string, int> teams, TeamConfig cfg)
        {
            // Returns "" without touching Mine when there is no roles game or no players.
            GameSpec game = cfg.Game;
            if (game == null || game.Engine != "roles" || players == null || players.Count == 0) return "";
            RoleRules rules = game.RoleR;
            int count = players.Count;
            // A lone player gets 0 specials in vip or prophunt and 1 otherwise. Larger rounds use
            // count/Ratio rounded, clamped so at least one player is Special and one is not.
            // Example: 5 players with Ratio 3 gives 1.67, which rounds to 2 specials.
            // Mathf.RoundToInt sends .5 to the even integer, so 5 players with Ratio 2 gives 2.5,
            // which becomes 2.
            int specialCount = count <= 1
                ? (game.Mode == "vip" || game.Mode == "prophunt" ? 0 : 1)
                : Mathf.Clamp(Mathf.RoundToInt(count / (float)rules.Ratio), 1, count - 1);
            // Tag always has exactly one player who is "it", whatever the ratio.
            if (game.Mode == "tag") specialCount = 1;

            Player[] order = players.ToArray();
            int seed;
            try
            {
                // Mixing the server timestamp with the player count seeds the shuffle; if reading
                // the timestamp throws, the local tick count is used instead.
                seed = PhotonNetwork.ServerTimestamp ^ count;
            }
            catch (Exception) { seed = Environment.TickCount; }
            System.Random rng = new System.Random(seed);
            // Fisher–Yates shuffle: each position i swaps with a random position from 0 to i, so
            // every ordering of the players is possible.
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                Player tmp = order[i];
                order[i] = order[j];
                order[j] = tmp;
            }

            // Mine is rebuilt from scratch and marked adopted, so Table serves it right away on
            // this master.
            Mine.Clear();
            _adopted = true;
            List<string> names = new List<string>();
            for (int i = 0; i < order.Length; i++)
            {
                string key = TeamRules.KeyOf(order[i]);
                if (key == null) continue;
                // The first specialCount players in shuffled order become Special. Players without
                // a key are skipped and get no entry.
                int role = i < specialCount ? Special : Normal;
                Mine[key] = new Entry { Role = role, Start = role };
                if (role == Special) names.Add(order[i].NickName);
                // In team mode Specials go to team 1 and Normals to team 0, matching SetRole's
                // later reassignments.
                if (cfg.Mode == "teams") teams[key] = role == Special ? 1 : 0;
            }

            // The VIP is drawn from players still Normal, using the same random generator. Only
            // Role changes to VipRole, so the VIP's Start stays Normal.
            if (game.Mode == "vip")
            {
                List<Player> candidates = order.Where(p =>
                {
                    Entry e;
                    return Mine.TryGetValue(TeamRules.KeyOf(p) ?? "", out e) && e.Role == Normal;
                }).ToList();
                if (candidates.Count > 0)
                {
                    Player vip = candidates[rng.Next(candidates.Count)];
                    Mine[TeamRules.KeyOf(vip)].Role = VipRole;
                    names.Add("VIP " + vip.NickName);
                }
            }

            // Forced publish, so guests see the new table at once, ignoring the throttle.
            _dirty = true;
            Publish(true);
            return string.Format("Rollen ({0}): {1} besonders, {2} normal", game.Mode, string.Join(", ", names), count - specialCount);
        }

        // ---------------------------------------------------------- Host: Ablauf

        private static void MasterTick()
        {
            // Before the match has started, or once a winner exists, the master only flushes
            // pending table changes.
            EnsureAdopted();
            double startedAt;
            if (!StartCountdown.MatchStarted(SessionState.Room, out startedAt) || TeamState.Winner >= 0)
            {
                Publish(false);
                return;
            }
            GameSpec game = Game;
            if (game == null) return;

            float now = Time.unscaledTime;
            if (now >= _nextTouch)
            {
                // Touch checks run at most every 0.25 unscaled seconds, and only for variants
                // where contact changes roles.
                _nextTouch = now + 0.25f;
                if (game.RoleR.Touch
                    && (game.Mode == "infection" || game.Mode == "hideseek" || game.Mode == "prophunt" || game.Mode == "tag"))
                    TouchCheck(game);
            }

            if (game.Mode == "tag")
            {
                // Uses scaled frame time, so tag scoring follows game time. Each full second,
                // every active player still Normal gets one point.
                _tagClock += Time.deltaTime;
                if (_tagClock >= 1f)
                {
                    _tagClock -= 1f;
                    foreach (Player p in TeamState.ActivePlayers())
                    {
                        string key = TeamRules.KeyOf(p);
                        if (RoleOf(key) == Normal) MatchScore.Add(key, 1, 0, 0);
                    }
                }
            }
            Publish(false);
        }

        private static void TouchCheck(GameSpec g)
        {
            // Only living, player-controlled characters that are not fully passed out take part.
            // VIPs fall into neither list, so they can neither tag nor be tagged.
            List<Character> all = Character.AllCharacters;
            if (all == null) return;
            List<Character> specials = Specials;
            specials.Clear();
            List<Character> normals = Normals;
            normals.Clear();
            foreach (Character c in all)
            {
                if (c == null || !c.IsPlayerControlled || c.data == null || c.data.dead || c.data.fullyPassedOut) continue;
                int role = RoleOf(c);
                if (role == Special) specials.Add(c);
                else if (role == Normal) normals.Add(c);
            }

            foreach (Character hunter in specials)
            {
                foreach (Character target in normals)
                {
                    // Pairs are tested in list order, and the first Special–Normal pair within
                    // range wins; each check makes at most one role change and then returns.
                    if ((hunter.Center - target.Center).sqrMagnitude > TouchDistance * TouchDistance) continue;
                    string hunterKey = KeyOfChar(hunter);
                    string targetKey = KeyOfChar(target);
                    if (hunterKey == null || targetKey == null) continue;
                    if (g.Mode == "tag")
                    {
                        // Stops an immediate tag-back: the player who just tagged cannot be caught
                        // again within TagImmunity seconds.
                        if (targetKey == _lastTagger && Time.unscaledTime - _lastTagAt < TagImmunity) continue;
                        // In tag the hunter and target swap roles, and the new tagger is
                        // remembered for the immunity rule.
                        SetRole(hunterKey, Normal, "tag-from");
                        SetRole(targetKey, Special, "tag");
                        _lastTagger = hunterKey;
                        _lastTagAt = Time.unscaledTime;
                        return;
                    }
                    // In infection this is an infection; in hideseek and prophunt it is a find.
                    SetRole(targetKey, Special, g.Mode == "infection" ? "infect" : "found");
                    return;
                }
            }
        }

        /// <summary>
        /// Called by the master when a player is out. In the three conversion variants a Normal who
        /// goes out is turned Special, just as on touch.
        /// </summary>
        internal static void OnMasterOut(string victimKey)
        {
            if (!PhotonNetwork.IsMasterClient || !Active) return;
            EnsureAdopted();
            string variant = Variant;
            if (variant == "infection" || variant == "hideseek" || variant == "prophunt")
            {
                if (RoleOf(victimKey) == Normal)
                    SetRole(victimKey, Special, variant == "infection" ? "infect" : "found");
            }
        }

        private static void SetRole(string key, int role, string cause)
        {
            Entry e;
            // A key not yet in the table gets an entry whose Start is the new role, so that player
            // counts as having started in it.
            if (!Mine.TryGetValue(key, out e))
            {
                e = new Entry { Start = role };
                Mine[key] = e;
            }
            // Setting the same role again changes nothing and sends no event.
            if (e.Role == role) return;
            e.Role = role;
            _dirty = true;
            _nextPublish = 0f;
            // In team mode team membership follows the role: Special is team 1, everything else
            // team 0.
            if (TeamMode) TeamState.HostAssign(key, role == Special ? 1 : 0, true);

            Player p = PlayerOfKey(key);
            string roleName = role == VipRole ? "VIP" : role == Special ? "besonders" : "normal";
            TeamLog.Info("Rolle: " + (p?.NickName ?? key) + " → " + roleName + " (" + cause + ").");
            // The hunter's "tag-from" demotion is logged but not broadcast; clients learn of the
            // swap from the target's "tag" event. No event is sent when the key matches no current
            // player.
            if (p != null && cause != "tag-from")
            {
                PhotonNetwork.RaiseEvent(176, new object[] { EvRole, SessionState.Room.Run, p.ActorNumber, role, cause },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            }
        }

        private static void MasterEscape(int run, int actor)
        {
            // Rejects requests from an older run, requests after a winner exists, and requests on
            // a client that is not master.
            if (!PhotonNetwork.IsMasterClient || run != SessionState.Room.Run || TeamState.Winner >= 0) return;
            EnsureAdopted();
            Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
            if (p == null) return;
            string key = TeamRules.KeyOf(p);
            Entry e;
            // Requests from unknown players, from players missing in the table, or repeated after
            // an escape are ignored.
            if (key == null || !Mine.TryGetValue(key, out e) || e.Escaped) return;
            // Only a Normal in hunt or the VIP in vip may escape; every other variant rejects the
            // request.
            if (!(Variant == "hunt" ? e.Role == Normal : Variant == "vip" && e.Role == VipRole)) return;
            e.Escaped = true;
            _dirty = true;
            _nextPublish = 0f;
            TeamLog.Info("Entkommen: " + p.NickName + ".");
            PhotonNetwork.RaiseEvent(176, new object[] { EvRole, run, actor, e.Role, "escape" },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        // ---------------------------------------------------------- Host: Entscheidung

        internal static void Evaluate(RoomSnapshot room, TeamConfig cfg)
        {
            // Runs at most once per run, and not before the round is 3 seconds old, which keeps a
            // round from being decided before characters exist.
            if (!Active || TeamState.Winner >= 0) return;
            if (_declaredRun == room.Run) return;
            if (TeamMatch.RoundElapsed(room) < 3d) return;
            EnsureAdopted();

            GameSpec game = cfg.Game;
            List<Player> players = TeamState.ActivePlayers();
            int aliveNormals = 0;
            int escaped = 0;
            int normals = 0;
            bool vipEscaped = false;
            bool vipDown = false;
            bool vipPresent = false;
            foreach (Player p in players)
            {
                string key = TeamRules.KeyOf(p);
                Entry e;
                Table.TryGetValue(key ?? "", out e);
                int role = e != null ? e.Role : Normal;
                Character c = CharacterOf(p);
                bool alive = c != null && TeamMatch.IsAlive(c);
                // Escaped Normals are counted separately and never as alive, so escaping takes a
                // player out of the caught check.
                if (role == Normal)
                {
                    normals++;
                    if (e != null && e.Escaped) escaped++;
                    else if (alive) aliveNormals++;
                }
                // The VIP counts as down only when their character exists and is not alive; a
                // missing character does not count.
                if (role == VipRole)
                {
                    vipPresent = true;
                    if (e.Escaped) vipEscaped = true;
                    else if (!alive && c != null) vipDown = true;
                }
            }

            switch (game.Mode)
            {
                case "hunt":
                    // With Escape > 0 the target is that number capped at the Normal count (at
                    // least 1); otherwise one escape is enough. Example: Escape 3 with 2 Normals
                    // needs 2 escapes.
                    int needed = game.RoleR.Escape > 0 ? Math.Min(game.RoleR.Escape, Math.Max(1, normals)) : 1;
                    if (escaped >= needed)
                    {
                        Declare(room, 0, "escape", string.Format("{0} entkommen", escaped));
                        return;
                    }
                    if (aliveNormals == 0 && normals > 0) Declare(room, 1, "caught", "alle Gejagten raus");
                    return;
                case "infection":
                case "hideseek":
                case "prophunt":
                    // The Specials win once no Normal is alive, but never in a one-player room.
                    if (aliveNormals == 0 && players.Count > 1) Declare(room, 1, "caught", "alle gewechselt");
                    return;
                case "vip":
                    if (vipEscaped)
                    {
                        Declare(room, 0, "escape", "VIP entkommen");
                        return;
                    }
                    // A room of more than one player without a VIP is also a loss for the Normal
                    // side.
                    if (vipDown || (!vipPresent && players.Count > 1))
                        Declare(room, 1, "caught", vipPresent ? "VIP ausgeschaltet" : "kein VIP im Raum");
                    return;
            }
        }

        private static void Declare(RoomSnapshot room, int team, string why, string how)
        {
            // Marked decided before declaring, so Evaluate does not fire again this run. If
            // DeclareWinner reports failure the mark is cleared and a later Evaluate may try
            // again.
            _declaredRun = room.Run;
            Publish(true);
            TeamLog.Info("Rollen-Runde entschieden: " + how + " → " + TeamState.LogName(team) + ".");
            if (!TeamMatch.DeclareWinner(team, why)) _declaredRun = int.MinValue;
        }

        /// <summary>
        /// Picks the winner when time runs out. In the conversion variants team 0 wins if any
        /// Normal is still alive; tag goes to the score leader; every other mode goes to team 1.
        /// </summary>
        internal static int TimeOutWinner(TeamConfig cfg, out string how)
        {
            string mode = cfg.Game?.Mode;
            if (mode == "infection" || mode == "hideseek" || mode == "prophunt")
            {
                bool survivor = false;
                foreach (Player p in TeamState.ActivePlayers())
                {
                    if (RoleOf(p) != Normal) continue;
                    Character c = CharacterOf(p);
                    if (c != null && TeamMatch.IsAlive(c))
                    {
                        survivor = true;
                        break;
                    }
                }
                how = survivor ? "Überlebende halten durch" : "niemand mehr übrig";
                return survivor ? 0 : 1;
            }
            if (mode == "tag")
            {
                int best;
                bool tie;
                int leader = MatchModes.ScoreLeader(out best, out tie);
                how = tie
                    ? string.Format("Gleichstand bei {0} Punkten", best)
                    : string.Format("meiste Punkte ({0})", best);
                return leader;
            }
            how = "Zeit abgelaufen – die Jäger halten";
            return 1;
        }

        // ---------------------------------------------------------- lokal

        internal static void LocalEnterExtract()
        {
            // Called on entering an extract zone. Only a living local player whose variant and
            // role may escape, and who has not escaped yet, continues.
            if (!Active) return;
            Character local = Character.localCharacter;
            if (local == null || local.data == null || local.data.dead) return;
            int role = LocalRole;
            if (!(Variant == "hunt" ? role == Normal : Variant == "vip" && role == VipRole)
                || Escaped(TeamRules.KeyOf(PhotonNetwork.LocalPlayer))) return;

            ForgeHud.Show("ENTKOMMEN!", "ESCAPED!", new Color(0.4f, 1f, 0.5f), 4f);
            int run = SessionState.Room.Run;
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            // The master applies the escape directly, while a guest sends a request that
            // MasterEscape checks again on the master.
            if (PhotonNetwork.IsMasterClient)
            {
                MasterEscape(run, actor);
                return;
            }
            PhotonNetwork.RaiseEvent(176, new object[] { EvEscape, run, actor },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        internal static bool LocalFrozen { get { return FrozenLeft > 0f; } }

        /// <summary>
        /// Seconds the local Special still has to wait at round start; Normals and VIPs never wait.
        /// Example: Delay 10 and 3.5 seconds elapsed leaves 6.5. A negative elapsed time and any
        /// exception yield 0.
        /// </summary>
        internal static float FrozenLeft
        {
            get
            {
                try
                {
                    if (!Active || LocalRole != Special) return 0f;
                    float delay = Game?.RoleR.Delay ?? 0f;
                    if (delay <= 0f) return 0f;
                    double elapsed = TeamMatch.RoundElapsed(SessionState.Room);
                    if (elapsed < 0d) return 0f;
                    return (float)Math.Max(0d, delay - elapsed);
                }
                catch (Exception) { return 0f; }
            }
        }

        private static void LocalTick()
        {
            Character local = Character.localCharacter;
            if (local == null) return;
            // Infinite stamina only for an infected Special, only while the round enables the
            // stamina option, and only while alive.
            bool boost = Active && Variant == "infection" && LocalRole == Special
                && (Game?.RoleR.Stamina ?? false) && !local.data.dead;
            if (boost)
            {
                local.infiniteStam = true;
                _staminaSet = true;
                return;
            }
            if (_staminaSet)
            {
                local.infiniteStam = false;
                _staminaSet = false;
            }
        }

        private static void OnRoleEvent(int run, int actor, int role, string cause)
        {
            // Events from a previous run are dropped so stale notices never show.
            if (run != SessionState.Room.Run) return;
            Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
            string name = p?.NickName ?? "?";
            bool me = p != null && p.IsLocal;
            Notice n;
            switch (cause)
            {
                case "infect":
                    n = new Notice
                    {
                        De = me ? "Du bist infiziert!" : name + " wurde angesteckt",
                        En = me ? "You're infected!" : name + " got infected",
                        Color = new Color(0.45f, 1f, 0.45f)
                    };
                    break;
                case "found":
                    n = new Notice
                    {
                        De = me ? "Gefunden – du suchst jetzt mit!" : name + " wurde gefunden",
                        En = me ? "Found – you're seeking now!" : name + " was found",
                        Color = new Color(0.75f, 0.6f, 1f)
                    };
                    break;
                case "tag":
                    n = new Notice
                    {
                        De = me ? "Du bist der Fänger!" : name + " ist jetzt der Fänger",
                        En = me ? "You're it!" : name + " is it",
                        Color = new Color(1f, 0.45f, 0.4f)
                    };
                    break;
                case "escape":
                    n = new Notice
                    {
                        De = me ? "Du bist entkommen!" : name + " ist entkommen",
                        En = me ? "You escaped!" : name + " escaped",
                        Color = new Color(0.4f, 1f, 0.6f)
                    };
                    break;
                // Causes without a notice, such as "tag-from", are ignored.
                default:
                    return;
            }
            n.At = Time.unscaledTime;
            // The notice goes to the front, and the oldest ones are trimmed so the list never
            // holds more than four.
            Notices.Insert(0, n);
            while (Notices.Count > 4) Notices.RemoveAt(Notices.Count - 1);
        }

        // ---------------------------------------------------------- netz

        internal static bool Handles(byte kind)
        {
            // True only for the two event kinds this class consumes.
            return kind == EvRole || kind == EvEscape;
        }

        internal static void OnEvent(byte kind, object[] d, int sender)
        {
            // The payload's second element is always the run number.
            int run = Convert.ToInt32(d[1], CultureInfo.InvariantCulture);
            if (kind == EvEscape && d.Length >= 3)
            {
                int actor = Convert.ToInt32(d[2], CultureInfo.InvariantCulture);
                // An escape request counts only when the actor it names is the sender, so a client
                // can only escape for itself.
                if (actor == sender) MasterEscape(run, actor);
            }
            else if (kind == EvRole && d.Length >= 5)
            {
                Player master = PhotonNetwork.MasterClient;
                // Role events are accepted only from the current master when one is known; a
                // missing cause becomes "" and is then ignored.
                if (master != null && sender != master.ActorNumber) return;
                OnRoleEvent(run,
                    Convert.ToInt32(d[2], CultureInfo.InvariantCulture),
                    Convert.ToInt32(d[3], CultureInfo.InvariantCulture),
                    d[4] as string ?? "");
            }
        }

        private static void Publish(bool force)
        {
            // Unforced publishes need pending changes and wait out the 0.25-second throttle;
            // forced ones skip both checks.
            if (!_dirty && !force) return;
            if (!force && Time.unscaledTime < _nextPublish) return;
            _nextPublish = Time.unscaledTime + 0.25f;
            Hashtable table = new Hashtable();
            foreach (KeyValuePair<string, Entry> kv in Mine)
            {
                // Each entry becomes an int array [role, escaped 0 or 1, start], and an unset
                // Start (-1) is sent as the current role.
                table[kv.Key] = new int[]
                {
                    kv.Value.Role,
                    kv.Value.Escaped ? 1 : 0,
                    kv.Value.Start < 0 ? kv.Value.Role : kv.Value.Start
                };
            }
            Hashtable props = new Hashtable();
            props.Add("pmf.roles", table);
            // The dirty flag is cleared only when SetRoom reports success.
            if (SessionState.SetRoom(props, null, "Rollen")) _dirty = false;
        }

        private static void ReadRoom()
        {
            object raw = SessionState.RoomValue("pmf.roles");
            // Reference comparison: parsing happens only when the room hands back a different
            // object.
            if (raw == _readRef) return;
            _readRef = raw;
            Dictionary<string, Entry> result = new Dictionary<string, Entry>(StringComparer.Ordinal);
            Hashtable table = raw as Hashtable;
            if (table != null)
            {
                foreach (DictionaryEntry de in table)
                {
                    string key = de.Key as string;
                    if (key == null) continue;
                    int[] values = de.Value as int[];
                    // Entries with a non-string key or fewer than two ints are skipped; a
                    // two-element array takes its Start from the role. Anything that is not a
                    // Hashtable yields an empty table.
                    if (values == null || values.Length < 2) continue;
                    result[key] = new Entry
                    {
                        Role = values[0],
                        Escaped = values[1] != 0,
                        Start = values.Length >= 3 ? values[2] : values[0]
                    };
                }
            }
            _read = result;
        }

        /// <summary>
        /// Runs when the master first needs Mine. It copies the room mirror entry by entry, so
        /// later edits to Mine never touch _read.
        /// </summary>
        private static void EnsureAdopted()
        {
            if (_adopted) return;
            _adopted = true;
            ReadRoom();
            Mine.Clear();
            foreach (KeyValuePair<string, Entry> kv in _read)
                Mine[kv.Key] = new Entry { Role = kv.Value.Role, Escaped = kv.Value.Escaped, Start = kv.Value.Start };
        }

        /// <summary>
        /// Clears the table, the room mirror cache, notices and the declared run, so the next read
        /// parses the room again and the next master re-adopts.
        /// </summary>
        internal static void Reset()
        {
            Mine.Clear();
            _adopted = false;
            _read = new Dictionary<string, Entry>(StringComparer.Ordinal);
            _readRef = null;
            Notices.Clear();
            _declaredRun = int.MinValue;
        }

        // ---------------------------------------------------------- hilfen

        private static string KeyOfChar(Character c)
        {
            try
            {
                Player owner = c?.photonView?.Owner;
                return owner != null ? TeamRules.KeyOf(owner) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Linear search over the current player list; null when no player has this key or the list
        /// throws.
        /// </summary>
        private static Player PlayerOfKey(string key)
        {
            try
            {
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    if (p != null && TeamRules.KeyOf(p) == key) return p;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the first player-controlled character whose view owner actor number matches the
        /// player's.
        /// </summary>
        internal static Character CharacterOf(Player p)
        {
            if (p == null) return null;
            List<Character> all = Character.AllCharacters;
            if (all == null) return null;
            foreach (Character c in all)
            {
                if (c != null && c.IsPlayerControlled && c.photonView != null && c.photonView.OwnerActorNr == p.ActorNumber)
                    return c;
            }
            return null;
        }

        [PmfBoot(114)]
        internal static void Boot(BootContext ctx)
        {
            // Attaches the Runner to the host object from the boot context, or to a new object
            // kept across scene loads when none is given.
            GameObject host = ctx != null ? ctx.Host : null;
            if (host == null)
            {
                host = new GameObject("LorviNex_Roles");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            host.AddComponent<Runner>();
        }

        internal sealed class Entry
        {
            internal int Role;
            internal bool Escaped;
            /// <summary>
            /// -1 means no start role is recorded; Publish then sends the current role in its
            /// place.
            /// </summary>
            internal int Start = -1;
        }

        internal sealed class Notice
        {
            internal string De;
            internal string En;
            internal float At;
            internal Color Color;
        }

        /// <summary>
        /// Per-frame driver. It notices when this client stops being master and drops adoption, so
        /// Table falls back to the room mirror until EnsureAdopted runs again.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private float _warnAt;
            private bool _wasMaster;

            private void Update()
            {
                try
                {
                    if (PhotonNetwork.IsMasterClient != _wasMaster)
                    {
                        _wasMaster = PhotonNetwork.IsMasterClient;
                        if (!_wasMaster) _adopted = false;
                    }
                    LocalTick();
                    if (Active && PhotonNetwork.IsMasterClient) MasterTick();
                }
                catch (Exception e)
                {
                    // Repeated failures are logged at most once every 10 unscaled seconds.
                    if (Time.unscaledTime < _warnAt) return;
                    _warnAt = Time.unscaledTime + 10f;
                    TeamLog.Warn("Rollen: " + e.Message);
                }
            }
        }
    }
}
