using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using LorviNex.Build;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Net
{
    using Player = Photon.Realtime.Player;

    // Mid-round joins. Behaviour "ghost" keeps a latecomer watching as a ghost
    // until the next round; behaviour "play" revives them and lets them play
    // the current round with the rest of the team.
    internal static class LateJoin
    {
        internal const string Ghost = "ghost";
        internal const string Play = "play";
        internal const string Closed = "closed";

        // Spectator roster in pmf.spec as "<run>|<actor>,<actor>": a roster of
        // another run counts as empty, and a reconnect (new actor number)
        // simply never matches.
        private static readonly HashSet<int> _spec = new HashSet<int>();
        private static string _specRaw;
        private static int _specRun;
        private static int _joinedRun = -1;        // run in which this client entered (joiner only)
        private static int _handledRun = -1;       // run for which the join was already decided
        private static int _arrivedLateRun = -1;   // run in which the game set this joiner down as a latecomer
        private static Character _seen;
        private static float _seenAt = -1f;
        private static bool _campRescued;          // fired at most once per incarnation
        private static Vector3? _buddyLast;        // previous buddy position (settle check)
        private static int _campFallbackRun = -1;  // round the missing campfire was reported
        private static int _statueFallbackRun = -1; // round a segment without a scout statue was reported
        private static float _statueRevivedAt = -100f; // time of our own statue revive
        private static int _spawnRoutineDepth;     // > 0 while one of the game's spawn coroutines runs
        private const float BuddyWaitSeconds = 10f; // grace for the buddy before falling back to the camp
        private const float BuddySteadyMeters = 2f; // buddy settle tolerance
        private const float StatueGraceSeconds = 15f; // a statue revive bypasses the spectator handling

        internal static string Normalize(string mode)
        {
            string m = (mode ?? "").Trim().ToLowerInvariant();
            // Anything unknown or empty falls back to ghost.
            return m == Play || m == Closed ? m : Ghost;
        }

        // "play" only applies to coop rounds; a team round keeps latecomers as
        // ghosts until the next round.
        internal static string Effective
        {
            get
            {
                string lm = SessionState.Room.LateMode;
                // Ghost and closed pass straight through; only play depends on the round mode.
                if (lm != Play) return lm;
                string m = "coop";
                try { m = LorviNex.Teams.TeamState.Config?.Mode ?? "coop"; } catch { /* no config */ }
                // A missing or unreadable config counts as coop.
                return m == "teams" ? Ghost : Play;
            }
        }

        private static bool InRound
        {
            get
            {
                var r = SessionState.Room;
                // Run 0 or the lobby phase means no round, so roster checks all report false.
                return r.IsPmf && r.Run > 0 && r.Phase != SessionPhase.Lobby;
            }
        }

        private static HashSet<int> Spectators()
        {
            string raw = "";
            try { raw = PmfProps.Str(PhotonNetwork.CurrentRoom?.CustomProperties, "pmf.spec", ""); } catch { }
            // Parsing happens only when the raw property string changes; otherwise the cached set
            // is reused each tick.
            if (raw != _specRaw)
            {
                _specRaw = raw;
                _spec.Clear();
                _specRun = 0;
                int bar = raw.IndexOf('|');
                // A value without a run prefix ("bar > 0" fails) leaves the roster empty with run
                // 0, which never matches a running round.
                if (bar > 0 && int.TryParse(raw.Substring(0, bar), out int run))
                {
                    _specRun = run;
                    foreach (string t in raw.Substring(bar + 1).Split(','))
                        if (int.TryParse(t, out int a)) _spec.Add(a);
                }
            }
            // A roster written for another run is treated as nobody, not as an empty set, so
            // callers must handle null.
            return _specRun == SessionState.Room.Run ? _spec : null; // stale run → no one's here
        }

        internal static bool IsSpectator(int actorNumber)
        {
            if (!InRound) return false;
            var s = Spectators();
            return s != null && s.Contains(actorNumber);
        }

        internal static bool IsSpectator(Character c)
        {
            // Bots are never spectators.
            if (c == null || c.isBot) return false;
            Photon.Realtime.Player p = c.photonView != null ? c.photonView.Owner : null;
            return p != null && IsSpectator(p.ActorNumber);
        }

        internal static bool LocalIsSpectator
        {
            get
            {
                // Any failure reading the local player reads as not a spectator.
                try { return PhotonNetwork.InRoom && IsSpectator(PhotonNetwork.LocalPlayer.ActorNumber); }
                catch { return false; }
            }
        }

        // A member who enters during a running round in ghost mode is put on the
        // spectator roster and plays from the next round.
        private static void OnPlayerEntered(Photon.Realtime.Player p)
        {
            // Only the host writes the roster, and only during a round in ghost mode.
            if (p == null || !PhotonNetwork.IsMasterClient || !InRound) return;
            if (Effective != Ghost) return;
            var r = SessionState.Room;
            var cur = Spectators();
            // The set is copied, because the cached set must only change when the room property
            // changes.
            var list = cur != null ? new List<int>(cur) : new List<int>();
            // A duplicate entry is ignored.
            if (list.Contains(p.ActorNumber)) return;
            list.Add(p.ActorNumber);
            // Example: run 3 with actors 5 and 8 gives "3|5,8".
            string raw = r.Run + "|" + string.Join(",", list);
            var h = new Hashtable { ["pmf.spec"] = raw };
            if (SessionState.SetRoom(h, null, "Nachzügler als Geist"))
                Plugin.Log.LogInfo($"[Forge/Late] {p.NickName} (Actor {p.ActorNumber}) kommt während der Runde – schaut als Geist zu, spielt ab dem Flughafen mit.");
        }

        // Start roster: spectators who are among the participants leave the
        // roster. Returns the new roster value, or null if nothing changes.
        internal static string SpecWithout(int[] participants, int run)
        {
            // Only a roster of the same run can be pruned; a mismatch or no participants means no
            // change.
            if (participants == null || participants.Length == 0 || SessionState.Room.Run != run) return null;
            var cur = Spectators();
            if (cur == null || cur.Count == 0) return null;
            var kept = new List<int>(cur.Where(a => Array.IndexOf(participants, a) < 0));
            // Nothing removed returns null, so the caller writes nothing.
            if (kept.Count == cur.Count) return null;
            Plugin.Log.LogInfo($"[Forge/Late] Gemeinsamer Start: {cur.Count - kept.Count} abgewartete(r) Mitspieler steigt mit ein statt als Geist zuzuschauen.");
            return run + "|" + string.Join(",", kept);
        }

        // Host only: hands back every member parked as a spectator.
        internal static bool HostReleaseAll()
        {
            if (!PhotonNetwork.IsMasterClient || !InRound) return false;
            var cur = Spectators();
            if (cur == null || cur.Count == 0) return false;
            // Clearing the decided run makes Tick show the new state again on this client.
            _handledRun = -1;
            Plugin.Log.LogInfo($"[Forge/Late] Neue Runde: {cur.Count} Nachzügler steigen ein.");
            // "Run|" with no actors keeps the run prefix, so the roster reads as an empty set for
            // this run.
            var h = new Hashtable { ["pmf.spec"] = SessionState.Room.Run + "|" };
            return SessionState.SetRoom(h, null, "Nachzügler steigen zur neuen Runde ein");
        }

        // Menu/test seam: override one actor's seating. Host only, other
        // members untouched.
        internal static bool SetSpectatorForTest(int actor, bool on)
        {
            if (!PhotonNetwork.IsMasterClient || !InRound) return false;
            var cur = Spectators();
            var list = cur != null ? new List<int>(cur) : new List<int>();
            // Remove first and then add, so turning it on never creates a duplicate entry.
            list.Remove(actor);
            if (on) list.Add(actor);
            _handledRun = -1;
            var h = new Hashtable { ["pmf.spec"] = SessionState.Room.Run + "|" + string.Join(",", list) };
            return SessionState.SetRoom(h, null, "Zuschauer (Test)");
        }

        internal static bool LocalArrivedLate
        {
            get { return InRound && _arrivedLateRun > 0 && _arrivedLateRun == SessionState.Room.Run; }
        }

        private static void MarkArrivedLate(string how)
        {
            // Only the seated player's own client (no local character yet) sets its marker.
            try
            {
                // The host and anyone already holding a character are not late arrivals, so the
                // marker is never set for them.
                if (!InRound || PhotonNetwork.IsMasterClient || Character.localCharacter != null) return;
                int run = SessionState.Room.Run;
                // Once per run, so repeated spawn calls log only once.
                if (_arrivedLateRun == run) return;
                _arrivedLateRun = run;
                Plugin.Log.LogInfo($"[Forge/Late] Das Spiel setzt mich als Nachzügler ab ({how}, Lauf {run}) – Spawnpunkte und Startsegment der Karte bleiben außen vor.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Late] Nachzügler merken: {e.Message}"); }
        }

        private static void OnJoinedRoom()
        {
            // Only a non-host entering a running round records a join run; everyone else gets -1,
            // which never equals a run.
            _joinedRun = InRound && !PhotonNetwork.IsMasterClient ? SessionState.Room.Run : -1;
            _handledRun = -1;
            _arrivedLateRun = -1;
            _seen = null;
            _campRescued = false;
            _buddyLast = null;
            if (_joinedRun > 0)
                Plugin.Log.LogInfo($"[Forge/Late] Beitritt während der Runde (Lauf {_joinedRun}, Nachzügler: {SessionState.Room.LateMode}).");
        }

        private static void Tick()
        {
            if (!InRound || !GameHandler.IsOnIsland) return;
            Character c = Character.localCharacter;
            if (c == null || c.data == null || c.photonView == null) return;

            // a new local incarnation: start observing it from its own spawn
            if (c != _seen) { _seen = c; _seenAt = Time.realtimeSinceStartup; _campRescued = false; _buddyLast = null; }

            int run = SessionState.Room.Run;
            if (LocalIsSpectator)
            {
                // a statue revive puts a spectator back in before the room write lands
                if (Time.realtimeSinceStartup - _statueRevivedAt < StatueGraceSeconds) return;
                // Already dead or mid-warp bodies are left alone; otherwise the ghost is
                // re-imposed on every tick.
                if (!c.data.dead && !c.warping) MakeGhost(c);

                if (_handledRun != run)
                {
                    _handledRun = run;
                    LorviNex.Build.ForgeHud.Show(TeamsRound
                        ? "Die Runde läuft schon – du schaust als Geist zu.\nAb der nächsten Runde am Flughafen spielst du mit."
                        : "Die Runde läuft schon – du schaust als Geist zu.\nEine Statue holt dich zurück, sonst spielst du ab der nächsten Runde mit.",
                        TeamsRound
                        ? "The round is already running – you’re watching as a ghost.\nYou’ll play from the next round at the airport."
                        : "The round is already running – you’re watching as a ghost.\nA statue brings you back, otherwise you play from the next round.",
                        new Color(0.75f, 0.85f, 1f), 8f);
                }
                return;
            }

            // late joiner who wants to play now (one decision per run)
            if (_joinedRun != run || _handledRun == run || Effective != Play) return;
            float age = Time.realtimeSinceStartup - _seenAt;
            // After 20 seconds the run is marked handled without any move.
            if (age > 20f) { _handledRun = run; return; }   // took too long; leave the game's verdict in place
            if (c.warping) return;

            // a latecomer standing over the void is moved to the base camp first
            if (!_campRescued && LocalArrivedLate && !c.data.dead
                && ForgeWarp.OverVoid(c.Center))
            {
                _campRescued = true;
                if (CampPosition() is Vector3 rescue)
                {
                    Plugin.Log.LogInfo($"[Forge/Late] Nachzügler steht über der Leere – sofort ans Basislager ({rescue}).");
                    ForgeWarp.To(c, rescue, false, null, false);
                    return;
                }
            }
            // Placement waits 1.5 seconds after the spawn is first seen.
            if (age < 1.5f) return; // let the birth settle first
            // The buddy is only tried during the first 10 seconds; after that the camp or own
            // spawn is used.
            Vector3 pos = RevivePosition(c, out bool buddyFound, age < BuddyWaitSeconds);
            // wait until the buddy's position has settled on ground
            if (buddyFound && !BuddySettled(pos)) return;
            _handledRun = run;
            if (c.data.dead)
            {
                Plugin.Log.LogInfo($"[Forge/Late] Nachzügler spielt sofort mit – wiederbelebt bei {pos}.");
                ForgeWarp.Revive(c, pos, false, -1);
            }
            else if (buddyFound)
            {
                Plugin.Log.LogInfo($"[Forge/Late] Nachzügler spielt sofort mit – zu den anderen gewarpt ({pos}).");
                ForgeWarp.To(c, pos, true, null, false);
            }
            else if (LocalArrivedLate && Vector3.Distance(c.Center, pos) > 5f)
            {
                Plugin.Log.LogInfo($"[Forge/Late] Nachzügler spielt sofort mit – ans Basislager der laufenden Etappe gesetzt ({pos}).");
                ForgeWarp.To(c, pos, true, null, false);
            }
            else
            {
                // no move: the player is already standing at the place the game chose
                Plugin.Log.LogInfo("[Forge/Late] Nachzügler spielt sofort mit – bleibt am Basislager (am Strand: eigener Spawn).");
            }
        }

        // -------------------------------------------------------------- geometry

        private static Vector3 RevivePosition(Character self, out bool buddyFound, bool allowBuddy = true)
        {
            buddyFound = false;
            string mode = "coop";
            try { mode = LorviNex.Teams.TeamState.Config?.Mode ?? "coop"; } catch { /* no config */ }
            // 1) coop: next to a buddy who is alive and awake
            if (mode == "coop" && allowBuddy)
            {
                // The first living, conscious, non-bot character other than self is taken; order
                // follows AllCharacters.
                var buddy = Character.AllCharacters.FirstOrDefault(o =>
                    o != null && o != self && !o.isBot && o.data != null &&
                    !o.data.dead && !o.data.fullyPassedOut);
                if (buddy != null)
                {
                    buddyFound = true;
                    // 1.5 m to the buddy's right and 1 m up, so the player does not spawn inside
                    // them.
                    return buddy.Center + buddy.transform.right * 1.5f + Vector3.up;
                }
            }
            // 2) the current segment's base camp
            if (CampPosition() is Vector3 camp)
            {
                return camp;
            }
            // 3) the player's own spawn point, else where they stand
            var sp = SpawnPoint.LocalSpawnPoint;
            Vector3 host = sp != null ? sp.transform.position + Vector3.up : self.Center + Vector3.up;
            return host;
        }

        private static Vector3? CampPosition()
        {
            try
            {
                var cs = MapHandler.CurrentBaseCampSpawnPoint;
                // Lifted 1 m above the spawn transform.
                if (cs != null) return cs.position + Vector3.up;
            }
            catch { /* no map loaded */ }
            return null;
        }

        // The buddy counts as settled once two checks in a row agree and the
        // position has ground below it.
        private static bool BuddySettled(Vector3 pos)
        {
            // The first call only stores a position and returns false, so at least two checks 0.25
            // s apart are needed.
            bool steady = _buddyLast.HasValue && Vector3.Distance(pos, _buddyLast.Value) <= BuddySteadyMeters;
            _buddyLast = pos;
            if (!steady) return false;
            ForgeWarp.Ground(pos, out bool grounded);
            return grounded;
        }

        private static void MakeGhost(Character c)
        {
            try
            {
                // Sent to all clients so every peer sees this body as dead and moved to the death
                // position.
                c.photonView.RPC("RPCA_SetDead", RpcTarget.All);
                c.photonView.RPC("WarpPlayerRPC", RpcTarget.All, Character.DeathPos(), false);
                Plugin.Log.LogInfo("[Forge/Late] Eigene Figur als Zuschauer-Geist gesetzt.");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Late] Geist setzen: {e.Message}"); }
        }

        [PmfBoot(45)]
        internal static void Boot(BootContext ctx)
        {
            SessionState.PlayerEntered += p =>
            {
                try { OnPlayerEntered(p); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Late] Nachzügler eintragen: {e.Message}"); }
            };
            SessionState.JoinedRoom += OnJoinedRoom;
            // Only one Ticker is added per host object.
            if (ctx != null && ctx.Host != null && ctx.Host.GetComponent<Ticker>() == null)
                ctx.Host.AddComponent<Ticker>();
        }

        private static bool TeamsRound
        {
            get
            {
                try { return LorviNex.Teams.TeamState.Config?.IsTeamPlay ?? false; }
                catch { return false; }
            }
        }

        // a respawn statue near the revive position
        private static bool NearStatue(Vector3 position)
        {
            foreach (var chest in UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsSortMode.None))
                if (chest != null && Vector3.Distance(chest.transform.position, position) < 12f)
                    return true;
            return false;
        }

        private sealed class Ticker : MonoBehaviour
        {
            private float _next;

            private void Update()
            {
                if (Time.unscaledTime < _next) return;
                // Ticks run every 0.25 s of unscaled time, so pausing or time scaling does not
                // stall them.
                _next = Time.unscaledTime + 0.25f;
                try { Tick(); }
                catch (Exception e) { Plugin.Trace("[Forge/Late] Tick: " + e.Message); }
            }
        }

        // The game's "dead to the camp" for a latecomer who plays right away.
        [PmfPatch("late")]
        [HarmonyPatch(typeof(CharacterSpawner), "KillImmediately")]
        internal static class KillPatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                // Skipping the game's kill applies only to this client's join run in play mode and
                // not to a spectator; in every other case the original runs.
                if (!InRound || _joinedRun != SessionState.Room.Run || LocalIsSpectator || Effective != Play) return true;
                Plugin.Log.LogInfo("[Forge/Late] „Tot ans Lager“ des Spiels übersprungen – Nachzügler spielt sofort mit.");
                return false;
            }
        }

        [PmfPatch("late")]
        [HarmonyPatch(typeof(CharacterSpawner), "SpawnDeadAtBaseCamp")]
        internal static class ArrivedLatePatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                MarkArrivedLate("SpawnDeadAtBaseCamp");
            }
        }

        [PmfPatch("late")]
        [HarmonyPatch(typeof(CharacterSpawner), "ReconnectingPlayerSpawn")]
        internal static class ReconnectArrivalPatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                MarkArrivedLate("Wiedereinstieg, ReconnectingPlayerSpawn");
            }
        }

        // Tracks whether one of the game's spawn coroutines is currently running.
        [PmfPatch("late")]
        [HarmonyPatch]
        internal static class SpawnRoutineScope
        {
            private static readonly string[] Routines = { "LateConnectRoutine", "ReconnectRoutine", "ReviveBeforeSpawn" };

            private static bool Prepare()
            {
                return Plugin.Enabled.Value;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (Type t in Nested(typeof(CharacterSpawner)))
                {
                    // Compiler-generated iterator types are matched by name fragment; only types
                    // implementing IEnumerator have a MoveNext to wrap.
                    if (!typeof(System.Collections.IEnumerator).IsAssignableFrom(t) || !Routines.Any(r => t.Name.Contains(r))) continue;
                    MethodInfo move = AccessTools.Method(t, "MoveNext");
                    if (move != null) yield return move;
                }
            }

            /// <summary>
            /// Recursive, so iterator classes nested inside other nested types are found as well.
            /// </summary>
            internal static IEnumerable<Type> Nested(Type type)
            {
                foreach (Type n in type.GetNestedTypes(AccessTools.all))
                {
                    yield return n;
                    foreach (Type d in Nested(n))
                        yield return d;
                }
            }

            [HarmonyPrefix]
            private static void Prefix()
            {
                // Counted rather than flagged because the routines can nest or overlap; every
                // MoveNext step enters and leaves once.
                _spawnRoutineDepth++;
            }

            [HarmonyFinalizer]
            private static void Finalizer()
            {
                // The finalizer runs even when MoveNext throws, so the depth cannot stay raised;
                // the guard keeps it from going negative.
                if (_spawnRoutineDepth > 0) _spawnRoutineDepth--;
            }
        }

        // A segment without a campfire: inside the game's spawn coroutines the
        // player's own spawn point stands in for the base camp.
        [PmfPatch("late")]
        [HarmonyPatch(typeof(MapHandler), "CurrentBaseCampSpawnPoint", MethodType.Getter)]
        internal static class CampFallbackPatch
        {
            private static bool Prepare()
            {
                return Plugin.Enabled.Value;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception, ref Transform __result)
            {
                // The fallback only applies inside one of the game's spawn coroutines and in an
                // active session; a real camp result, or any call outside those routines, passes
                // through untouched, including its exception.
                if ((__exception == null && __result != null) || _spawnRoutineDepth == 0 || !ForgeSession.Active)
                    return __exception;
                Transform fallback = null;
                try { fallback = SpawnPoint.LocalSpawnPoint != null ? SpawnPoint.LocalSpawnPoint.transform : null; } catch { }
                if (fallback == null) return __exception;
                __result = fallback;
                int run = SessionState.Room.Run;
                // Logged once per run, although the getter may be hit many times.
                if (_campFallbackRun != run)
                {
                    _campFallbackRun = run;
                    string seg = "?";
                    try { seg = Singleton<MapHandler>.Instance.GetCurrentSegment().ToString(); } catch { }
                    Plugin.Log.LogInfo($"[Forge/Late] Etappe {seg} hat kein Lagerfeuer – das Spiel setzt mich am eigenen Spawnpunkt ab ({fallback.position}) statt abzubrechen.");
                }
                // Returning null swallows the original exception, so the spawn coroutine continues
                // with the fallback transform instead of aborting.
                return null;
            }
        }

        // A segment without a scout statue: the game's reads of the statue's
        // segment fall back to the current segment.
        [PmfPatch("late")]
        [HarmonyPatch]
        internal static class StatueSegmentPatch
        {
            private static bool Prepare()
            {
                return Plugin.Enabled.Value;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                // The local function is found by its generated name fragment; when absent only the
                // LateConnectRoutine iterators are patched.
                MethodInfo hostUpdate = AccessTools.GetDeclaredMethods(typeof(CharacterSpawner))
                    .FirstOrDefault(m => m.Name.Contains("g__HostUpdate"));
                if (hostUpdate != null) yield return hostUpdate;
                foreach (Type t in SpawnRoutineScope.Nested(typeof(CharacterSpawner)))
                {
                    if (!t.Name.Contains("LateConnectRoutine")) continue;
                    MethodInfo move = AccessTools.Method(t, "MoveNext");
                    if (move != null) yield return move;
                }
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
            {
                MethodInfo statueGetter = AccessTools.PropertyGetter(typeof(MapHandler), "BaseCampScoutStatue");
                MethodInfo segmentGetter = AccessTools.PropertyGetter(typeof(RespawnChest), "SegmentNumber");
                List<CodeInstruction> code = instructions.ToList();
                int replaced = 0;
                for (int i = 0; i + 1 < code.Count; i++)
                {
                    // Only a statue getter immediately followed by the SegmentNumber read is
                    // rewritten; the pair collapses into one static call that returns the segment,
                    // and the second slot becomes a Nop so the stack height stays the same.
                    if (!code[i].Calls(statueGetter) || !code[i + 1].Calls(segmentGetter)) continue;
                    // A plain call to a static method without arguments consumes nothing, so the
                    // value left on the stack is the same type the original pair produced.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = AccessTools.Method(typeof(StatueSegmentPatch), nameof(BaseCampSegment));
                    code[i + 1].opcode = OpCodes.Nop;
                    code[i + 1].operand = null;
                    replaced++;
                }
                // Zero matches leaves the method unchanged; the warning is the only sign that the
                // pattern was not found.
                if (replaced == 0)
                    Plugin.Log.LogWarning($"[Forge/Late] Scout-Statue: Muster in {original?.DeclaringType?.Name}.{original?.Name} nicht gefunden – Spiel geändert?");
                return code;
            }

            private static Segment BaseCampSegment()
            {
                // Outside a forge session the original behaviour is kept exactly, including
                // whatever the game does when the statue is missing.
                if (!ForgeSession.Active) return MapHandler.BaseCampScoutStatue.SegmentNumber;
                RespawnChest statue = null;
                try { statue = MapHandler.BaseCampScoutStatue; } catch { }
                if (statue != null) return statue.SegmentNumber;
                Segment seg = Singleton<MapHandler>.Instance.GetCurrentSegment();
                int run = SessionState.Room.Run;
                if (_statueFallbackRun != run)
                {
                    _statueFallbackRun = run;
                    Plugin.Log.LogInfo($"[Forge/Late] Etappe {seg} hat keine Scout-Statue am Basislager – Wiedereinstieg und Wiederbeleben rechnen mit der laufenden Etappe.");
                }
                return seg;
            }
        }

        [PmfPatch("late")]
        [HarmonyPatch(typeof(Character), "RPCA_Die")]
        internal static class DiePatch
        {
            // A spectator's body stays dead where it died: no launch, no statue.
            [HarmonyPrefix]
            private static bool Prefix(Character __instance)
            {
                if (!IsSpectator(__instance)) return true;
                // The body is set dead locally on each client, and only its owner moves it to the
                // death position; the game's own death handling is skipped.
                __instance.RPCA_SetDead();
                if (__instance.IsLocal) __instance.WarpPlayer(Character.DeathPos(), false);
                return false;
            }
        }

        [PmfPatch("late")]
        [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
        internal static class RevivePatch
        {
            // A spectator stays dead through ordinary revives; being revived at
            // a statue (outside team rounds) takes them off the roster.
            [HarmonyPrefix]
            private static bool Prefix(Character __instance, Vector3 position)
            {
                if (!IsSpectator(__instance)) return true;
                // In team rounds a statue does not release a spectator; every other revive of a
                // spectator is suppressed.
                if (!TeamsRound && NearStatue(position))
                {
                    int actor = __instance.photonView != null && __instance.photonView.Owner != null
                        ? __instance.photonView.Owner.ActorNumber : -1;
                    // own grace first, so this client keeps playing even if the roster write is refused
                    if (__instance.IsLocal) _statueRevivedAt = Time.realtimeSinceStartup;
                    // Only the host can change the roster; other clients let the revive through
                    // and wait for the host's update.
                    if (PhotonNetwork.IsMasterClient && actor > 0) SetSpectatorForTest(actor, false);
                    Plugin.Log.LogInfo($"[Forge/Late] {__instance.characterName} an einer Statue wiederbelebt – spielt ab jetzt mit.");
                    return true;
                }
                Plugin.Log.LogInfo($"[Forge/Late] Wiederbeleben von {__instance.characterName} übersprungen – schaut in dieser Runde nur zu.");
                return false;
            }
        }
    }
}
