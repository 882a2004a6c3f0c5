/*
 * Splits matchmaking between modded and unmodded players by adding or removing the "-pmf" suffix
 * on the Photon app version each time ConnectUsingSettings runs, with Wanted deciding which. Two
 * main-menu prefixes stop the unmodded join-by-code and host-lobby actions while the suffix is
 * active. They call Ensure(false, ...) to reconnect without the suffix and then call the original
 * method again. Ensure runs Reconnect as a coroutine on a persistent Runner object. During that
 * coroutine, _force overrides Wanted and _busy stops a second reconnect from starting.
 */
using System;
using System.Collections;
using HarmonyLib;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.UI;

namespace LorviNex.Net
{
    /// <summary>
    /// Der Raum wird in der Photon-App-Version getrennt. Nur Spieler mit Peak
    /// Workshop hängen beim Verbinden den Suffix an ihre Version; Spieler ohne
    /// Mod nutzen die unveränderte Version und sehen solche Räume gar nicht.
    /// </summary>
    internal static class PmfAppVersion
    {
        internal const string Suffix = "-pmf";

        /// <summary>
        /// Is non-null only while Reconnect runs, and it takes precedence over every other check in
        /// Wanted.
        /// </summary>
        static bool? _force;   // gesetzt während eines Neuverbindens
        /// <summary>
        /// While true, Ensure calls its callback at once instead of starting another reconnect, so
        /// that callback does not wait for the running one.
        /// </summary>
        static bool _busy;

        /// <summary>
        /// Opens a 90-second window during which Wanted asks for the suffix. For example, a call at
        /// 100 s covers connects until 190 s. A null reason becomes "".
        /// </summary>
        internal static void ExpectPmf(string why) { _expectUntil = Time.realtimeSinceStartup + 90f; _why = why ?? ""; }

        /// <summary>Endet die aktuelle Spielversion auf den Mod-Suffix?</summary>
        internal static bool ConnectedWithPmf =>
            (PhotonNetwork.GameVersion ?? "").EndsWith(Suffix, StringComparison.Ordinal);

        /// <summary>
        /// True in the four active JoinFlow stages. Wanted uses it to keep the suffix during a
        /// join, and the join-by-code prefix uses it to stay out of the way.
        /// </summary>
        static bool JoinRunning
        {
            get
            {
                var stage = JoinFlow.Stage;
                return stage == JoinStage.Resolving || stage == JoinStage.Downloading ||
                       stage == JoinStage.Leaving || stage == JoinStage.Connecting;
            }
        }

        static Runner _runner;
        /// <summary>
        /// -1 means no window, because realtimeSinceStartup is never negative.
        /// </summary>
        static float _expectUntil = -1f;
        static string _why = "";

        [PmfBoot(5)]
        internal static void Boot(BootContext ctx)
        {
            // Entering a room closes the window, so a later reconnect cannot pick up the suffix
            // from an old expectation.
            SessionState.JoinedRoom += () => _expectUntil = -1f;
        }

        /// <summary>
        /// Harmony-Prefix auf PhotonNetwork.ConnectUsingSettings: hängt den Suffix
        /// an die App-Version, wenn ein Mod-Raum gewollt ist, und entfernt ihn sonst.
        /// </summary>
        [PmfPatch("lobby")]
        [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.ConnectUsingSettings),
                      typeof(AppSettings), typeof(bool))]
        internal static class ConnectPatch
        {
            [HarmonyPrefix]
            static void Prefix(AppSettings appSettings, bool startInOfflineMode)
            {
                if (appSettings == null) return;
                string baseVer = appSettings.AppVersion ?? "";
                // Any existing suffix is stripped first, so repeated connects toggle "1.2" and
                // "1.2-pmf" and never build "1.2-pmf-pmf".
                if (baseVer.EndsWith(Suffix, StringComparison.Ordinal))
                    baseVer = baseVer.Substring(0, baseVer.Length - Suffix.Length);
                string why = "";
                // An offline start never gets the suffix, and in that case Wanted is not called
                // and why stays empty.
                bool pmf = !startInOfflineMode && PmfAppVersion.Wanted(out why);
                appSettings.AppVersion = pmf ? baseVer + Suffix : baseVer;
                if (pmf)
                    Plugin.Log.LogInfo($"[Forge/Net] Photon-Version „{appSettings.AppVersion}“ ({why}) – Spieler ohne Peak Workshop finden diesen Raum nicht.");
            }
        }

        /// <summary>„Raum beitreten“ per Code: vorher mit der Vanilla-Version neu verbinden.</summary>
        [PmfPatch("lobby")]
        [HarmonyPatch(typeof(MainMenuJoinRoomPage), "JoinRoom", typeof(string))]
        internal static class VanillaJoinPatch
        {
            /// <summary>
            /// Is set while JoinRoom is invoked again through reflection, so this prefix lets that
            /// second call through instead of looping.
            /// </summary>
            static bool _again;

            [HarmonyPrefix]
            static bool Prefix(MainMenuJoinRoomPage __instance, string room)
            {
                // Lets the original run unchanged when re-entered, when a Forge session is active,
                // when a join flow is running, or when the suffix is already absent.
                if (_again || ForgeSession.Active || JoinRunning || !ConnectedWithPmf) return true;
                PmfAppVersion.Ensure(false, "Vanilla-Beitritt per Code", () =>
                {
                    _again = true;
                    try { AccessTools.Method(typeof(MainMenuJoinRoomPage), "JoinRoom", new[] { typeof(string) })
                        .Invoke(__instance, new object[] { room }); }
                    finally { _again = false; }
                });
                // Skips the original for now; it runs from the callback once the reconnect has
                // finished.
                return false;
            }
        }

        /// <summary>„Multiplayer-Lobby starten“ aus dem Hauptmenü ohne Mod-Raum.</summary>
        [PmfPatch("lobby")]
        [HarmonyPatch(typeof(MainMenuMainPage), "StartMultiplayerLobby")]
        internal static class VanillaHostPatch
        {
            static bool _again;

            [HarmonyPrefix]
            static bool Prefix(MainMenuMainPage __instance)
            {
                // A local Forge session wants the suffix, so hosting then keeps the current
                // connection.
                if (_again || ForgeSession.Local || !ConnectedWithPmf) return true;
                PmfAppVersion.Ensure(false, "Vanilla-Host", () =>
                {
                    _again = true;
                    try { AccessTools.Method(typeof(MainMenuMainPage), "StartMultiplayerLobby").Invoke(__instance, null); }
                    finally { _again = false; }
                });
                return false;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins. For example, a set _force decides even
        /// when the plugin is disabled.
        /// </summary>
        internal static bool Wanted(out string why)
        {
            why = "";
            if (_force != null) { why = _force.Value ? "Umschalten auf Workshop" : "Umschalten auf Vanilla"; return _force.Value; }
            if (Plugin.Enabled != null && !Plugin.Enabled.Value) return false;
            if (ForgeSession.Local) { why = "Forge-Start"; return true; }
            if (JoinRunning) { why = "Workshop-Beitritt"; return true; }
            if (Time.realtimeSinceStartup < _expectUntil) { why = _why; return true; }
            if (ForgeSession.Active) { why = "Gast im Mod-Raum"; return true; }
            return false;
        }
        internal static void Ensure(bool pmf, string why, Action then)
        {
            // The callback runs immediately when the client is not ready, is offline, is in a
            // room, already has the wanted version, or a reconnect is running.
            if (!PhotonNetwork.IsConnectedAndReady || PhotonNetwork.OfflineMode ||
                PhotonNetwork.InRoom || ConnectedWithPmf == pmf || _busy)
            { then?.Invoke(); return; }
            // The runner is created once and marked DontDestroyOnLoad, so the coroutine survives
            // scene changes.
            if (_runner == null)
            {
                var go = new GameObject("LorviNex_AppVersion");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
            _runner.StartCoroutine(Reconnect(pmf, why, then));
        }

        static IEnumerator Reconnect(bool pmf, string why, Action then)
        {
            _busy = true;
            // _force is set before disconnecting, so the ConnectUsingSettings prefix sees the
            // target version during the new connect.
            _force = pmf;
            float t0 = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"[Forge/Net] Photon neu verbinden ({why}): " + (pmf ? "Workshop-Version" : "Vanilla-Version") + ".");
            // The region-swap status is added only if it is absent, and the regionSign flag makes
            // sure it is cleared only when it was added here.
            bool regionSign = !GameHandler.TryGetStatus<IsDisconnectingForRegionSwap>(out var _);
            if (regionSign) GameHandler.AddStatus<IsDisconnectingForRegionSwap>(new IsDisconnectingForRegionSwap());
            try { PhotonNetwork.Disconnect(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Net] Trennen: " + e.Message); }
            // Waits at most 10 s for Disconnected and then connects anyway.
            float until = Time.realtimeSinceStartup + 10f;
            while (PhotonNetwork.NetworkClientState != ClientState.Disconnected && Time.realtimeSinceStartup < until) yield return null;
            try { NetworkingUtilities.ConnectToNetwork(null); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Net] Verbinden: " + e.Message); }
            // Waits at most 20 s to reach the master server. The result is only logged, and the
            // callback runs either way.
            until = Time.realtimeSinceStartup + 20f;
            while (PhotonNetwork.NetworkClientState != ClientState.ConnectedToMasterServer && Time.realtimeSinceStartup < until) yield return null;
            // Both flags are cleared before the callback, so the callback can call Ensure again.
            _force = null;
            _busy = false;
            if (regionSign) GameHandler.ClearStatus<IsDisconnectingForRegionSwap>();
            bool ok = PhotonNetwork.NetworkClientState == ClientState.ConnectedToMasterServer;
            Plugin.Log.LogInfo($"[Forge/Net] Photon {(ok ? "verbunden" : "NICHT verbunden")} als „{PhotonNetwork.GameVersion}“ nach {Time.realtimeSinceStartup - t0:0.0} s.");
            try { then?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Net] Nach dem Neuverbinden: " + e.Message); }
        }

        /// <summary>
        /// Has no members and exists only to host coroutines, because the static class cannot start
        /// them.
        /// </summary>
        sealed class Runner : MonoBehaviour { }
    }
}
