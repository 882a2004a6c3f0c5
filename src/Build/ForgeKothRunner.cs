using System;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// King of the Hill: the hold zone(s) count per team in team play, otherwise shared by everybody.
    ///
    /// Team play (win "koth"/"first"): the team holding the zone long enough is declared the winner.
    /// Without teams (or win "helicopter") the shared hold summons the helicopter.
    /// Any other team win rule leaves the hold zones without effect.
    /// </summary>
    internal static class ForgeKingOfTheHill
    {
        internal static float   Held;
        internal static float   Need;
        internal static int     Inside;
        internal static int     Total;
        internal static bool    Holding;
        internal static bool    Won;
        internal static Rule    Counting { get; private set; }

        /// <summary>The team currently holding the zone; -1 when nobody holds it or counting is paused.</summary>
        internal static int     HoldingTeam { get; private set; } = -1;
        internal static bool    Contested   { get; private set; }

        /// <summary>
        /// True while the hold does not count: before the match has started, after it is won,
        /// outside the running phase and during grace.
        /// </summary>
        internal static bool    Paused      { get; private set; }

        /// <summary>Held seconds per team (a single entry in shared mode).</summary>
        internal static float[] HeldByTeam => _held;

        /// <summary>Players inside the zone per team.</summary>
        internal static int[] InsideByTeam => _inside;

        private static ForgeKothRunner _runner;
        private static void EnsureRunner()
        {
            if (_runner != null) return;
            var go = new GameObject("LorviNex_Koth") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<ForgeKothRunner>();
        }

        /// <summary>Every instantiated zone reports in with its own hold time; registering the same zone
        /// again only updates its hold time.</summary>
        internal static void Register(ForgeEffectZone zone, float need)
        {
            if (zone == null) return;
            for (int i = 0; i < Zones.Count; i++)
                if (Zones[i].Z == zone) { Zones[i].Need = need; return; }
            Zones.Add(new Zone { Z = zone, Need = need });
            EnsureRunner();
        }

        internal static void Unregister(ForgeEffectZone zone)
        {
            for (int i = Zones.Count - 1; i >= 0; i--)
                if (Zones[i].Z == zone || Zones[i].Z == null) Zones.RemoveAt(i);
        }

        /// <summary>New round: forget everything AND the counting state.</summary>
        internal static void Reset()
        {
            Held = 0f;
            Need = 0f;
            Inside = 0;
            Total = 0;
            Holding = false;
            Won = false;
            Counting = Rule.Off;
            HoldingTeam = -1;
            Contested = false;
            Paused = false;
            _held = Array.Empty<float>();
            _inside = Array.Empty<int>();
            _published = null;
            _nextPublish = 0f;
            _declareAt = 0f;
            _declared = false;
            _declareWarned = false;
            _master = false;
            _offLogged = false;
        }

        internal static void Tick(float dt)
        {
            // A negative value means no live zone is registered, so the runner idles instead of
            // counting.
            float zoneNeed = ZoneNeed();
            if (zoneNeed < 0f) { Idle(); return; } // no hold zone under any instance of this level

            if (RuntimeGenerator.InBuild) return;

            // Forget on a new round.
            int run = SessionState.Room.Run;
            // Reset runs before the rule is decided, so a new round never inherits held seconds,
            // the won flag or the published numbers of the previous one.
            if (run != _run) { Reset(); _run = run; }

            Rule rule = Decide(out TeamConfig cfg);
            // Logged only when an active rule changes to another, not on the first decision of a
            // round and not after the win.
            if (rule != Counting && Counting != Rule.Off && !Won)
                Plugin.Trace("[Forge] King of the Hill zählt jetzt " + Describe(rule) + " (vorher " + Describe(Counting) + ").");
            // The "off" notice is logged once per round; Reset clears the flag.
            if (rule == Rule.Off && !_offLogged)
            {
                _offLogged = true;
                Plugin.Log.LogInfo("[Forge/Teams] King of the Hill: Teamspiel mit Sieg „" + cfg?.Win +
                    "“ – die hold-Zone(n) entscheiden nichts (Gipfel-Sieg je Team nur mit win „koth“ oder „first“).");
            }
            Counting = rule;
            switch (rule)
            {
                case Rule.Teams:  TickTeams(cfg, zoneNeed, dt); break;
                case Rule.Shared: TickShared(zoneNeed, dt);     break;
                // With the rule off the counters are cleared, but the held seconds stay as they
                // are.
                default: Need = 0; Inside = Total = 0; Holding = false; HoldingTeam = -1; Contested = false; break;
            }
        }

        private static void Idle()
        {
            Counting = Rule.Off;
            Need = 0;
            Inside = Total = 0;
            Holding = false;
            HoldingTeam = -1;
            Contested = false;
        }

        /// <summary>The largest hold time any live zone asked for; -1 when no zone is left (destroyed zones are dropped).</summary>
        private static float ZoneNeed()
        {
            float need = -1f;
            for (int i = Zones.Count - 1; i >= 0; i--)
            {
                var z = Zones[i];
                // Destroyed zones compare equal to null in Unity, so they are dropped here while
                // the largest hold time is taken.
                if (z.Z == null) Zones.RemoveAt(i);
                else need = Mathf.Max(need, Mathf.Max(0f, z.Need));
            }
            return need;
        }

        private sealed class Zone { internal ForgeEffectZone Z; internal float Need; }
        private static readonly List<Zone> Zones = new List<Zone>();
        internal enum Rule { Off, Shared, Teams }

        /// <summary>Hold time from the team config and from the active map's spec; in the editor the spec wins, otherwise the config.</summary>
        private static float RuleHold()
        {
            float cfgHold = 0f;
            try { cfgHold = TeamState.Config.KothNeed; } catch { }

            float specHold = 0f;
            try
            {
                var map = RuntimeGenerator.ActiveMap;
                if (map != null)
                {
                    var spec = GameSpec.Resolve(map, out _);
                    if (spec.KothRules != null) specHold = spec.KothR.Hold;
                }
            }
            catch { }

            bool inEditor = LaunchPlan.FlightMode == "edit";
            // Example: spec 30, config 90 gives 30 in the editor and 90 elsewhere; a zero on one
            // side falls back to the other.
            if (inEditor) return specHold > 0f ? specHold : cfgHold;
            return cfgHold > 0f ? cfgHold : specHold;
        }

        /// <summary>
        /// The zone's own hold time, or 60 s when it asked for one second or less.
        /// </summary>
        private static float Effective(float zoneNeed) => zoneNeed > 1f ? zoneNeed : 60f;

        private static bool InsideAny(Vector3 p)
        {
            var active = ActiveZone;
            // While zones rotate, only the active zone counts; otherwise any zone counts.
            if (active != null) return active.Inside(p);
            for (int i = 0; i < Zones.Count; i++)
            {
                var z = Zones[i].Z;
                if (z != null && z.Inside(p)) return true;
            }
            return false;
        }

        internal static float RotateSeconds
        {
            get { try { var g = TeamState.Config?.Game; return g != null && g.Engine == "koth" ? g.KothR.Rotate : 0f; } catch { return 0f; } }
        }
        internal static ForgeEffectZone ActiveZone
        {
            get
            {
                float s = RotateSeconds;
                // Rotation needs a positive interval and at least two zones; otherwise every zone
                // counts.
                if (s <= 0f || Zones.Count < 2) return null;
                double el = TeamMatch.RoundElapsed(SessionState.Room);
                if (el < 0) el = 0;
                var sorted = SortedZones();
                if (sorted.Count == 0) return null;
                // Example: rotate 30 s, 3 zones, 95 s elapsed gives floor(95/30)=3, 3 % 3 = 0, the
                // first zone again.
                int i = (int)(Math.Floor(el / s) % sorted.Count);
                return sorted[i];
            }
        }

        /// <summary>
        /// Seconds until the active zone moves on, fractional for the HUD; -1 when there is no rotation.
        /// </summary>
        internal static float NextMoveIn
        {
            get
            {
                float s = RotateSeconds;
                if (s <= 0f || Zones.Count < 2) return -1f;
                double el = Math.Max(0d, TeamMatch.RoundElapsed(SessionState.Room));
                // Example: rotate 30 s at 95 s elapsed leaves 30 - 5 = 25 s.
                return (float)(s - (el % s));
            }
        }

        /// <summary>
        /// Spatial order of the zones (x, then z, then y): the same on every peer, so the rotation
        /// picks the same zone everywhere instead of relying on instantiation order.
        /// </summary>
        private static List<ForgeEffectZone> SortedZones()
        {
            // Cached per frame, since ActiveZone may be asked once per character in a single
            // frame.
            if (_sortedFrame == Time.frameCount) return _sorted;
            _sortedFrame = Time.frameCount;
            _sorted.Clear();
            foreach (var z in Zones) if (z.Z != null) _sorted.Add(z.Z);
            _sorted.Sort((a, b) =>
            {
                Vector3 pa = a.transform.position, pb = b.transform.position;
                // Positions are rounded to 0.1 units so tiny float differences between peers
                // cannot swap the order.
                int c = Mathf.RoundToInt(pa.x * 10f).CompareTo(Mathf.RoundToInt(pb.x * 10f));
                if (c != 0) return c;
                c = Mathf.RoundToInt(pa.z * 10f).CompareTo(Mathf.RoundToInt(pb.z * 10f));
                return c != 0 ? c : Mathf.RoundToInt(pa.y * 10f).CompareTo(Mathf.RoundToInt(pb.y * 10f));
            });
            return _sorted;
        }
        private static readonly List<ForgeEffectZone> _sorted = new List<ForgeEffectZone>();
        private static int _sortedFrame = -1;

        private static bool Counts(Character c)
        {
            // Dead, zombified and non-player characters neither count as inside nor toward the
            // total.
            return c != null && c.data != null && !c.data.dead && !c.data.zombified && c.IsPlayerControlled;
        }

        private static Rule Decide(out TeamConfig cfg)
        {
            cfg = null;

            // The game spec from the team config comes first: a climb without team play only counts the hold goal,
            // engines other than koth and climb never count.
            GameSpec spec;
            try { spec = TeamState.Config?.Game; } catch { spec = null; }
            if (spec != null)
            {
                if (spec.Engine == "climb" && !ForgeTeamPlay.On)
                    return spec.ClimbR.Goal == "hold" ? Rule.Shared : Rule.Off;
                if (spec.Engine != "koth" && spec.Engine != "climb") return Rule.Off;
            }

            if (!ForgeTeamPlay.On) return Rule.Shared;
            cfg = ForgeTeamPlay.Config;
            string win = cfg?.Win ?? "lastTeam";
            if (string.Equals(win, "koth", StringComparison.Ordinal) ||
                string.Equals(win, "first", StringComparison.Ordinal))
                return cfg == null ? Rule.Shared : Rule.Teams;
            return string.Equals(win, "helicopter", StringComparison.Ordinal) ? Rule.Shared : Rule.Off;
        }

        private static bool ForgeSessionOn
        {
            get { try { return ForgeSession.Active; } catch { return false; } }
        }

        private static string Describe(Rule r) => r == Rule.Teams ? "je Team" : r == Rule.Shared ? "gemeinsam" : "nicht";

        private static void TickShared(float zoneNeed, float dt)
        {
            // The rule's hold time decides; the zone's own value is only the fallback.
            float cfgHold = RuleHold();
            Need = cfgHold > 0f ? cfgHold : Effective(zoneNeed);
            HoldingTeam = -1;
            Contested = false;
            Paused = false;

            if (Won) { Holding = false; return; } // the run is decided; nothing left to count

            // A session client never counts on its own; it follows the master's published number.
            bool sessionClient = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient && ForgeSessionOn;
            var room = SessionState.Room;

            // Nothing counts before the match has started.
            if (room.Phase == SessionPhase.Running && !StartCountdown.MatchStarted(room, out _))
            {
                Paused = true;
                Holding = false;
                return;
            }
            int tot = 0, inA = 0;
            var all = Character.AllCharacters;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var c = all[i];
                    if (!Counts(c)) continue;
                    tot++;
                    if (InsideAny(c.Center)) inA++;
                }
            }
            Inside = inA;
            Total = tot;
            // Holding needs a strict majority of the counted players: 2 of 4 is not enough, 3 of 4
            // is.
            Holding = inA > 0 && inA * 2 > tot;

            ForgeHud.Ensure();

            if (sessionClient)
            {
                _master = false;
                var shared = PublishedKoth();
                if (shared != null && shared.Length > 0 && !float.IsNaN(shared[0]))
                    Held = Mathf.Clamp(shared[0], 0f, Need);
                // The 0.05 s slack absorbs the 0.1 s rounding of the published value.
                if (Held < Need - 0.05f) return;
            }
            else
            {
                // A new master adopts the last published number if it is ahead of its own.
                if (!_master)
                {
                    _master = true;
                    var shared = PublishedKoth();
                    // Only a number ahead of its own is adopted, so a master never loses progress
                    // on takeover.
                    if (shared != null && shared.Length > 0 && !float.IsNaN(shared[0]) && shared[0] > Held)
                        Held = Mathf.Clamp(shared[0], 0f, Need);
                }
                // Progress drains at 0.6 of real time when not held: 10 s lost takes about 16.7 s
                // to empty.
                Held = Mathf.Clamp(Held + (Holding ? dt : -dt * 0.6f), 0f, Need);
                // Resizing forgets the published numbers, so the next Publish writes in full.
                if (_held.Length != 1) { _held = new float[1]; _published = null; }
                _held[0] = Held;
                // On reaching the goal the publish is forced so clients see the full number at
                // once.
                if (ForgeSessionOn && room.Phase == SessionPhase.Running) { if (Held >= Need) _nextPublish = 0f; Publish(1, force: Held >= Need); }
                if (Held < Need) return;
            }

            Won = true;
            Holding = false;
            var ph = UnityEngine.Object.FindObjectsByType<PeakHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // The helicopter is summoned only once, even if several handlers are found.
            if (ph != null && ph.Length > 0 && ph[0] != null && !ph[0].summonedHelicopter)
                ph[0].SummonHelicopter();
            ForgeHud.Show("KÖNIG DES BERGES!", "KING OF THE HILL!", new Color(1f, 0.82f, 0.2f), 8f);
            Plugin.Log.LogInfo($"[Forge] King of the Hill: {Need:0} s gehalten – Helikopter gerufen.");
        }

        // === Teams: who holds + who decides ===================================================

        private static int _run = int.MinValue;
        private static float[] _held = Array.Empty<float>();     // held seconds per team
        private static int[] _inside = Array.Empty<int>();       // players inside per team

        /// <summary>
        /// The last held numbers actually written to the room.
        /// </summary>
        private static float[] _published;
        private static float _nextPublish;
        // At most one declaration attempt per second; cleared on a new round (see Reset).
        private static float _declareAt;
        private static bool _declared, _declareWarned;
        private static bool _master, _offLogged;

        private static void TickTeams(TeamConfig cfg, float zoneNeed, float dt)
        {
            int n = ForgeTeamPlay.SideCount(cfg);
            // A change of side count discards the per-team numbers and forces a full publish.
            if (_held.Length != n) { _held = new float[n]; _published = null; }
            if (_inside.Length != n) _inside = new int[n];
            float cfgHold = RuleHold();
            Need = cfgHold > 0f ? cfgHold : Effective(zoneNeed);
            ForgeHud.Ensure();

            Array.Clear(_inside, 0, n);
            int total = 0, inA = 0;
            var all = Character.AllCharacters;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var c = all[i];
                    if (!Counts(c)) continue;
                    int team = ForgeTeamPlay.TeamOf(c);
                    // Spectators and teams outside the counted range are skipped entirely, also
                    // from the total.
                    if (team < 0 || team >= n) continue;
                    total++;
                    if (InsideAny(c.Center)) { _inside[team]++; inA++; }
                }
            }
            Inside = inA;
            Total = total;

            // The current owner of the zone (KothRule decides majority vs. exclusive)
            int leader = Leader(cfg.KothRule, n, out bool contested, out bool empty);
            Contested = contested;

            // Once the round is decided, no hold time counts any more.
            var room = SessionState.Room;
            // Won also latches when another source has set a winner or ended the round.
            if (_declared || TeamState.Winner >= 0 || room.Phase == SessionPhase.Ended) Won = true;

            // Paused until the round has really started, once it is won and while grace is running.
            Paused = Won
                || room.Phase != SessionPhase.Running
                || TeamState.InGrace
                || !StartCountdown.MatchStarted(room, out _);
            HoldingTeam = Paused ? -1 : leader;
            Holding = HoldingTeam >= 0;

            // Clients only mirror the master's published numbers; they never count or declare.
            if (!PhotonNetwork.IsMasterClient)
            {
                _master = false;
                Adopt(PublishedKoth(), n);
                Held = Max(n);
                return;
            }

            if (!_master)
            {
                // A new master continues from the last numbers on the wire instead of starting over.
                _master = true;
                Adopt(PublishedKoth(), n);
                // Logged only when there was progress to take over.
                if (Max(n) > 0f)
                    Plugin.Log.LogInfo("[Forge/Teams] King of the Hill: Stand aus pmf.koth übernommen (" + Join(n) + ") – dieser Rechner zählt jetzt.");
            }

            if (!Paused)
            {
                // Held time never exceeds Need, so the winning team sits exactly at the goal.
                if (leader >= 0) _held[leader] = Mathf.Min(Need, _held[leader] + dt);
                else if (empty && cfg.KothDecay)
                    for (int i = 0; i < n; i++) _held[i] = Mathf.Max(0f, _held[i] - dt * 0.6f);
            }
            Held = Max(n);

            // Publishing is throttled by Publish itself; Declare forces one final write.
            if (room.Phase == SessionPhase.Running) Publish(n, force: false);
            if (!Paused && leader >= 0 && _held[leader] >= Need) Declare(leader, n);
        }

        /// <summary>
        /// The zone's owner. With "majority" the team with the most players inside owns it (a tie owns nothing);
        /// otherwise the hold is exclusive: exactly one team inside owns it.
        /// </summary>
        /// <param name="empty">nobody inside at all — the only state the decay applies to.</param>
        /// <param name="contested">several teams inside (for "majority": a tie at the top).</param>
        private static int Leader(string rule, int n, out bool contested, out bool empty)
        {
            int mounted = 0, owner = -1, best = 0;
            bool tie = false;
            for (int i = 0; i < n; i++)
            {
                int c = _inside[i];
                if (c <= 0) continue;
                mounted++;
                // A later team with the same count sets tie but keeps the earlier owner; a larger
                // count clears the tie.
                if (c > best) { best = c; owner = i; tie = false; }
                else if (c == best) tie = true;
            }
            empty = mounted == 0;
            if (empty) { contested = false; return -1; }
            if (string.Equals(rule, "majority", StringComparison.Ordinal))
            {
                contested = tie;
                return tie ? -1 : owner;
            }
            contested = mounted > 1;    // two or more teams share the zone
            // Exclusive rule: with two teams inside nobody owns the zone.
            return mounted == 1 ? owner : -1;
        }

        private static float[] PublishedKoth()
        {
            float[] live = null;
            try { live = TeamState.Koth; } catch { }
            // The live team state is preferred; the raw room property is the fallback when it is
            // empty.
            if (live != null && live.Length > 0) return live;
            return SessionState.RoomValue("pmf.koth") as float[];
        }
        private static void Adopt(float[] from, int n)
        {
            for (int i = 0; i < n; i++)
                _held[i] = from != null && i < from.Length && !float.IsNaN(from[i]) ? Mathf.Clamp(from[i], 0f, Need) : 0f;
        }
        private static float Max(int n) { float m = 0f; for (int i = 0; i < n && i < _held.Length; i++) m = Mathf.Max(m, _held[i]); return m; }
        private static string Join(int n) { var s = new string[n]; for (int i = 0; i < n; i++) s[i] = _held[i].ToString("0.0", CultureInfo.InvariantCulture); return string.Join(" / ", s); }

        /// <summary>
        /// Writes the held numbers (rounded to 0.1 s) to the room property "pmf.koth".
        /// </summary>
        /// <param name="force">send on a change of 0.05 s instead of a full second.</param>
        private static void Publish(int n, bool force)
        {
            float now = Time.unscaledTime;
            // Throttle: 0.5 s after a successful write, 5 s after a failed one.
            if (now < _nextPublish) return;
            if (!Differs(n, force ? 0.05f : 1f)) return;

            var shared = new float[n];
            // Example: 12.34 s is sent as 12.3.
            for (int i = 0; i < n; i++) shared[i] = Mathf.Round(_held[i] * 10f) / 10f;
            var h = new Hashtable { { "pmf.koth", shared } };
            bool ok = SessionState.SetRoom(h, null, "koth");
            _nextPublish = now + (ok ? 0.5f : 5f);
            // A failed write leaves the old numbers, so the change is sent again on the next
            // attempt.
            if (ok) _published = shared;     // only a successful write is remembered
        }

        /// <summary>
        /// Whether the held numbers moved far enough from the last published ones, or crossed zero or the goal.
        /// </summary>
        private static bool Differs(int n, float step)
        {
            if (_published == null || _published.Length != n) return true;
            for (int i = 0; i < n; i++)
            {
                float now = _held[i], was = _published[i];
                if (Mathf.Abs(now - was) >= step) return true;
                // Crossing zero or the goal is always sent, however small the step.
                if ((now <= 0f) != (was <= 0f)) return true;    // the first second, the clear
                if ((now >= Need) != (was >= Need)) return true;
            }
            return false;
        }

        /// <summary>
        /// A team has held the zone long enough: publish the final numbers and ask TeamMatch to declare it
        /// the winner. Retried at most once a second; a refusal is logged only once.
        /// </summary>
        private static void Declare(int team, int n)
        {
            float now = Time.unscaledTime;
            if (now < _declareAt) return;
            // The next attempt time is set before the call, so a throwing DeclareWinner is also
            // retried only once a second.
            _declareAt = now + 1f;
            // Clearing the throttle makes this publish run even right after a previous write.
            _nextPublish = 0f; Publish(n, force: true);   // put the numbers on the wire one last time

            bool won = false;
            try { won = TeamMatch.DeclareWinner(team, "koth"); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Teams] King of the Hill: Sieg melden: " + ex.Message); }

            if (won)
            {
                _declared = true;
                Won = true;
                Holding = false;
                HoldingTeam = -1;
                Plugin.Log.LogInfo($"[Forge/Teams] King of the Hill: Team {team} hat den Gipfel {Need:0} s gehalten – Sieg gemeldet (pmf.win={team}, pmf.why=koth).");
            }
            else if (!_declareWarned)
            {
                _declareWarned = true;
                Plugin.Log.LogWarning($"[Forge/Teams] King of the Hill: Team {team} hat {Need:0} s gehalten, aber TeamMatch.DeclareWinner hat abgelehnt – neuer Versuch jede Sekunde.");
            }
        }
    }

    /// <summary>
    /// Drives <see cref="ForgeKingOfTheHill.Tick"/> every frame; errors are logged at most every ten seconds.
    /// </summary>
    internal sealed class ForgeKothRunner : MonoBehaviour
    {
        private float _warnAt;

        private void Update()
        {
            try { ForgeKingOfTheHill.Tick(Time.deltaTime); }
            catch (Exception ex)
            {
                // The throttle only silences logging; Tick is still called every frame.
                if (Time.unscaledTime < _warnAt) return;
                _warnAt = Time.unscaledTime + 10f;
                Plugin.Log.LogWarning("[Forge] King of the Hill: " + ex);
            }
        }
    }
}
