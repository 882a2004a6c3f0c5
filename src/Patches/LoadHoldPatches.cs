/*
 * Holds the loading screen, character spawning and Photon message processing while the map is
 * being built or the host waits for players. WaitForSpawn wraps the enumerator returned by
 * LoadingScreenHandler.WaitForCharacterSpawn. The wrapper stalls while ForgeLoad.HoldReason is
 * non-empty, then makes a non-master client wait once for the host's start. HostSpawn skips
 * SpawnHostCharacter while a hold reason exists, and the two spawn RPC patches drop requests
 * through SpawnRequest while ForgeLoad.HoldForBuild is set. Dispatch stops Photon dispatch for
 * guests while ForgeLoad.Busy and hands the number of withheld passes to DispatchCatchUp once it
 * clears. Dynamite and SpecialDayManager updates pause in the same window until a local character
 * exists.
 */
using System;
using System.Collections;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Patches;

    internal static class LoadHoldPatches
    {
        /// <summary>
        /// Replaces the game's spawn-wait coroutine with a wrapper that can pause it, so the
        /// original wait logic is delayed rather than skipped.
        /// </summary>
        [PmfPatch("load")]
        internal static class WaitForSpawn
        {
            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(LoadingScreenHandler), "WaitForCharacterSpawn");

            [HarmonyPostfix]
            private static void Postfix(ref IEnumerator __result)
            {
                // A null result, a disabled plugin or an inactive session leaves the original
                // enumerator untouched.
                if (__result == null || Plugin.Enabled == null || !Plugin.Enabled.Value) return;

                if (!ForgeSession.Active) return;

                __result = Hold(__result);
            }

            /// <summary>
            /// Advances the inner enumerator only on frames without a hold and passes its yielded
            /// values through, so the game's own waits still reach Unity.
            /// </summary>
            private static IEnumerator Hold(IEnumerator inner)
            {
                // An empty reason means nothing is being held; heldSince is set only on the change
                // from not held to held.
                string reason = "";
                float heldSince = 0f;
                bool hostWaitChecked = false;

                while (true)
                {
                    var now = ForgeLoad.HoldReason;

                    if (now.Length > 0)
                    {
                        // A switch from one reason to another keeps the start time, so the release
                        // log reports the total held time across all reasons.
                        if (reason.Length == 0) heldSince = Time.realtimeSinceStartup;

                        // The log is written only when the reason changes, because this branch
                        // runs every frame.
                        if (now != reason)
                        {
                            reason = now;
                            if (reason == "Mitspieler")
                            {
                                ForgeLoad.Stage("Warte auf Mitspieler", "Waiting for players", 0f);
                                Plugin.Log.LogInfo("[Forge/Load] Ladebildschirm hält: Der Host wartet auf Mitspieler (gemeinsamer Start).");
                            }
                            else Plugin.Log.LogInfo("[Forge/Load] Ladebildschirm hält, bis die Karte gebaut ist.");
                        }

                        // Waits one frame without calling MoveNext on the inner enumerator.
                        yield return null;
                        continue;
                    }

                    if (reason.Length > 0)
                    {
                        Plugin.Log.LogInfo($"[Forge/Load] Ladebildschirm frei nach {Time.realtimeSinceStartup - heldSince:0.0} s (zuletzt: {reason}).");
                        reason = "";
                    }

                    // The host wait runs at most once per wrapper, on the first frame after any
                    // hold has ended.
                    if (!hostWaitChecked)
                    {
                        hostWaitChecked = true;
                        if (ClientWaitsForHost())
                        {
                            // Message processing is switched back on so incoming Photon messages
                            // are handled during this wait; ClientWaitsForHost reads the room
                            // phase from SessionState.
                            if (!PhotonNetwork.IsMessageQueueRunning) PhotonNetwork.IsMessageQueueRunning = true;

                            ForgeLoad.Stage("Warte auf Host", "Waiting for host", 0f);

                            var start = Time.realtimeSinceStartup;
                            // The wait is bounded by the build wait plus 60 s; for example,
                            // WaitSeconds 30 gives a limit of 90 s.
                            var limit = ForgeLoad.WaitSeconds + 60f;
                            Plugin.Log.LogInfo(
                                $"[Forge/Load] Eigene Karte steht – warte auf den Start durch den Host " +
                                $"(pmf.state = Aufbau, höchstens {limit:0} s). " +
                                "Nachrichten laufen wieder.");

                            // The wait ends when the client no longer waits for the host, when a
                            // local character exists, or on timeout; after a timeout the inner
                            // coroutine simply continues.
                            while (ClientWaitsForHost() &&
                                   Character.localCharacter == null &&
                                   Time.realtimeSinceStartup - start < limit)
                                yield return null;

                            // The local character is checked first, so it is reported even if the
                            // host released at the same moment.
                            var how = Character.localCharacter != null
                                ? "eigener Charakter ist da"
                                : !ClientWaitsForHost() ? "Host hat freigegeben" : "Zeitüberschreitung – weiter wie im Spiel";
                            Plugin.Log.LogInfo($"[Forge/Load] Warten auf den Host beendet nach {Time.realtimeSinceStartup - start:0.0} s: {how}.");
                        }
                    }

                    // Once the inner coroutine is finished the wrapper ends too, and no later hold
                    // check runs.
                    if (!inner.MoveNext()) yield break;
                    yield return inner.Current;
                }
            }

            /// <summary>
            /// True only for an online, non-master client in a room, in the master scene, whose
            /// room is a PMF room in the Loading phase. Any exception yields false, so the wait
            /// loop ends instead of throwing inside the coroutine.
            /// </summary>
            private static bool ClientWaitsForHost()
            {
                try
                {
                    if (Plugin.Enabled == null || !Plugin.Enabled.Value) return false;
                    if (!ForgeLoad.InMasterScene) return false;
                    if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return false;
                    if (PhotonNetwork.IsMasterClient) return false;

                    var room = SessionState.Room;
                    return room != null && room.IsPmf && room.Phase == SessionPhase.Loading;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Skips SpawnHostCharacter while any hold reason is set; _held and _since exist only so
        /// that start and release are each logged once with the duration.
        /// </summary>
        [PmfPatch("load")]
        internal static class HostSpawn
        {
            private static bool _held;
            private static float _since;

            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(CharacterSpawner), "SpawnHostCharacter");

            [HarmonyPrefix]
            private static bool Prefix()
            {
                var reason = ForgeLoad.HoldReason;
                if (reason.Length == 0)
                {
                    if (_held)
                    {
                        _held = false;
                        Plugin.Log.LogInfo($"[Forge/Load] Host-Charakter nach {Time.realtimeSinceStartup - _since:0.0} s freigegeben.");
                    }
                    // True lets the original spawn run.
                    return true;
                }
                if (!_held)
                {
                    _held = true;
                    _since = Time.realtimeSinceStartup;
                    Plugin.Log.LogInfo(reason == "Mitspieler"
                        ? "[Forge/Load] Host-Charakter zurückgehalten: gemeinsamer Start, Mitspieler bauen noch."
                        : "[Forge/Load] Host-Charakter zurückgehalten, bis die Karte gebaut ist.");
                }
                // False skips the original method for this call.
                return false;
            }
        }

        /// <summary>
        /// Both spawn RPC patches share SpawnRequest, which keeps one drop counter.
        /// </summary>
        [PmfPatch("load")]
        internal static class NewPlayerSpawn
        {
            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(CharacterSpawner), "RPC_NewPlayerSpawn");

            [HarmonyPrefix]
            private static bool Prefix() => SpawnRequest("RPC_NewPlayerSpawn");
        }

        [PmfPatch("load")]
        internal static class ReconnectSpawn
        {
            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(CharacterSpawner), "RPC_ReconnectingPlayerSpawn");

            [HarmonyPrefix]
            private static bool Prefix() => SpawnRequest("RPC_ReconnectingPlayerSpawn");
        }

        /// <summary>
        /// _droppedMap is the instance ID of the current MapHandler, or 0 when none exists or the
        /// lookup throws; _dropped counts drops for that ID.
        /// </summary>
        private static int _dropped;
        private static int _droppedMap;

        /// <summary>
        /// Drops the RPC while HoldForBuild is set; otherwise it returns true and the RPC runs
        /// normally.
        /// </summary>
        private static bool SpawnRequest(string rpc)
        {
            if (!ForgeLoad.HoldForBuild) return true;

            int map = 0;
            try
            {
                var mh = Zorro.Core.Singleton<MapHandler>.Instance;
                map = mh != null ? mh.GetInstanceID() : 0;
            }
            catch { }
            // A different MapHandler instance restarts the count. Example: the previous ID was 0
            // and the new one differs, so the count becomes 1 and the first drop is logged at info
            // level; later drops only go to trace.
            if (map != _droppedMap) { _droppedMap = map; _dropped = 0; }

            _dropped++;
            string msg = $"[Forge/Load] Spawn-Anfrage während des Aufbaus verworfen ({rpc}, {_dropped}. in dieser Szene) – " +
                         "der Host sendet sie nach 2 s erneut.";
            if (_dropped == 1) Plugin.Log.LogInfo(msg);
            else Plugin.Trace(msg);
            NetDiag.Line($"[Load] {rpc} verworfen (Aufbau läuft).");
            return false;
        }

        /// <summary>
        /// Withholds Photon dispatch for guests during the build and starts a catch-up afterwards
        /// with the number of withheld passes.
        /// </summary>
        [PmfPatch("load")]
        internal static class Dispatch
        {
            private static int _blocked;
            private static bool _joinCut;

            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(PhotonHandler), "Dispatch");

            [HarmonyPrefix]
            private static bool Prefix()
            {
                // Outside a build, the join flag is reset, withheld passes are reported once, and
                // a guest in a room starts DispatchCatchUp. While catch-up runs and Run returns
                // true, the normal dispatch is skipped.
                if (!ForgeLoad.Busy)
                {
                    _joinCut = false;
                    if (_blocked > 0)
                    {
                        Plugin.Log.LogInfo($"[Forge/Load] Photon-Auswertung nach dem Aufbau wieder frei ({_blocked} Durchgänge angehalten).");
                        NetDiag.Line($"[Load] Dispatch wieder frei nach {_blocked} angehaltenen Durchgängen.");
                        var withheld = _blocked;
                        _blocked = 0;
                        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                            DispatchCatchUp.Begin(withheld);
                    }
                    if (DispatchCatchUp.Active && DispatchCatchUp.Run()) return false;
                    return true;
                }

                // A new build ends any catch-up still running, because dispatch is about to be
                // held again.
                if (DispatchCatchUp.Active)
                    DispatchCatchUp.Finish("neuer Aufbau beginnt");

                // Offline play and the master client keep normal dispatch.
                if (PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient) return true;

                // Before joining a room, commands are dispatched only up to the join response.
                if (!PhotonNetwork.InRoom)
                    return UntilJoined();

                if (_blocked == 0)
                {
                    Plugin.Log.LogInfo("[Forge/Load] Photon-Auswertung angehalten, bis die Karte steht (Gast im Raum) – Eingänge warten.");
                    NetDiag.Line("[Load] Dispatch angehalten (Nicht-Master, Zeitscheiben-Aufbau).");
                }
                // Counts the skipped passes; the total is passed to DispatchCatchUp.Begin when the
                // build ends.
                _blocked++;
                return false;
            }

            /// <summary>Nachricht für Nachricht bis zur Beitrittsantwort, dann Halt.</summary>
            private static bool UntilJoined()
            {
                // Without a load-balancing peer the normal dispatch runs.
                var lbc = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
                if (lbc == null) return true;

                bool more = true;
                int failed = 0;
                Exception first = null;
                // Dispatches one command at a time and stops as soon as InRoom becomes true, the
                // queue is empty or message processing is turned off, so everything after the join
                // response stays queued.
                while (PhotonNetwork.IsMessageQueueRunning && more && !PhotonNetwork.InRoom)
                {
                    // Exceptions from callbacks are collected so one failure does not stop the
                    // loop; the first one is logged, wrapped with the failure count.
                    try { more = lbc.DispatchIncomingCommands(); }
                    catch (Exception e) { failed++; first ??= e; }
                }

                // _joinCut keeps the log to once per build; it is reset in the non-busy branch of
                // Prefix.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && !_joinCut)
                {
                    _joinCut = true;
                    Plugin.Log.LogInfo(
                        "[Forge/Load] Raum mitten im Aufbau betreten – was der Raum danach zustellt (Figuren, Raum-Gegenstände, gepufferte RPCs), wartet bis nach dem Aufbau.");
                    NetDiag.Line("[Load] Beitritt im Aufbau: Dispatch nach der Beitrittsantwort angehalten.");
                }

                if (first != null)
                    Debug.LogException(new AggregateException(
                        "Caught " + failed + " exception(s) in methods called by DispatchIncomingCommands() (Peak Workshop, " +
                        "Beitritt im Aufbau). Rethrowing first only (see above).", first));

                // Always false: Photon's own Dispatch does not run on this pass.
                return false;
            }
        }

        /// <summary>
        /// Dynamite.Update runs again as soon as the build ends or a local character exists.
        /// </summary>
        [PmfPatch("load")]
        internal static class DynamiteQuiet
        {
            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(Dynamite), "Update");

            [HarmonyPrefix]
            private static bool Prefix() => !ForgeLoad.Busy || Character.localCharacter != null;
        }

        /// <summary>
        /// SpecialDayManager.Update is paused under the same condition as Dynamite.
        /// </summary>
        [PmfPatch("load")]
        internal static class SpecialDayQuiet
        {
            private static MethodBase TargetMethod() =>
                AccessTools.Method(typeof(SpecialDayManager), "Update");

            [HarmonyPrefix]
            private static bool Prefix() => !ForgeLoad.Busy || Character.localCharacter != null;
        }
    }
