/*
 * Gates four join paths with Harmony prefixes: Steam lobby data updates for invites, joining by
 * room code, Photon's LoadLevelIfSynced, and the kiosk's island load RPC. A prefix returns true to
 * let the game's own code run and false to take over through JoinFlow or PmfAppVersion. The Steam
 * gate reads the lobby's protocol, map id, exemption flag and package keys. It then lets the game
 * continue, hands the choice to PmfAppVersion, shows a problem, or asks JoinFlow about a download,
 * and it calls Reset on every takeover. Exceptions in the first two gates fall back to the game's
 * code.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Online;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace LorviNex.Patches
{
    internal static class JoinGatePatches
    {
        /// <summary>
        /// A null config entry counts as on. OnlineOn also needs the online entry to be on or null.
        /// </summary>
        internal static bool On => Plugin.Enabled == null || Plugin.Enabled.Value;
        internal static bool OnlineOn => On && (OnlineConfig.Enabled == null || OnlineConfig.Enabled.Value);

        [PmfPatch("lobby")]
        [HarmonyPatch]
        internal static class SteamInviteGate
        {
            /// <summary>
            /// The explicit parameter type array selects the overload taking LobbyDataUpdate_t.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(SteamLobbyHandler), "OnLobbyDataUpdate",
                    new Type[] { typeof(LobbyDataUpdate_t) });
            }

            [HarmonyPrefix]
            private static bool Prefix(SteamLobbyHandler __instance, LobbyDataUpdate_t param)
            {
                try
                {
                    if (!On) return true;
                    if (param.m_bSuccess != 1 || __instance._joiningFromSession) return true;
                    var cur = __instance.m_currentlyFetchingGameVersion;
                    if (!cur.IsSome || cur.Value.m_SteamID != param.m_ulSteamIDLobby) return true;
                    if (PhotonNetwork.InRoom) return true;
                    ulong id = param.m_ulSteamIDLobby;
                    if (JoinFlow.Bypass(id)) return true;
                    var lobby = new CSteamID(id);

                    // Protokoll? (Host ohne PMF hat dieses Datum überhaupt nicht)
                    string proto = SteamMatchmaking.GetLobbyData(lobby, PmfKeys.Proto) ?? "";
                    if (proto.Length == 0)
                    {
                        // Hosts ohne Peak Workshop bleiben direkt per Einladung erreichbar.
                        if (!PmfAppVersion.ConnectedWithPmf) return true;
                        PmfAppVersion.Ensure(false, "Steam-Einladung (Vanilla)", () => JoinFlowBypassSteam(id));
                        Reset(__instance);
                        return false;
                    }
                    // A plain string compare against "1", so for example "2", or even "01", is
                    // rejected with the proto problem.
                    if (proto != 1.ToString())
                    {
                        Plugin.Log.LogWarning($"[Forge/Join] Tor 1: Lobby {id} spricht Protokoll {proto}, hier 1 – Beitritt abgelehnt.");
                        JoinFlow.Problem("proto",
                            $"Diese Lobby braucht Peak Workshop mit Protokoll {proto} (du hast 1). Bitte die Mod aktualisieren.",
                            $"This lobby needs Peak Workshop protocol {proto} (you have 1). Please update the mod.");
                        Reset(__instance);
                        return false;
                    }
                    PmfAppVersion.ExpectPmf("Steam-Einladung in eine Mod-Lobby");

                    string cid = SteamMatchmaking.GetLobbyData(lobby, "pmf.cid") ?? "";
                    bool exempt = SteamMatchmaking.GetLobbyData(lobby, "pmf.xexp") == "1";
                    // The game's fetch continues when the id is not exactly 64 characters long,
                    // the map is already in MapStore, or pmf.xexp is "1", provided the client is
                    // connected with PMF. If it is not, PmfAppVersion.Ensure(true, …) takes over.
                    if (cid.Length != 64 || MapStore.Has(cid) || exempt)
                    {
                        // Modlobby und Karte bereits da (oder fehlt absichtlich):
                        // dem Spiel den Abruf überlassen.
                        if (PmfAppVersion.ConnectedWithPmf) return true;
                        PmfAppVersion.Ensure(true, "Steam-Einladung in eine Mod-Lobby",
                            () => JoinFlowBypassSteam(id));
                        Reset(__instance);
                        return false;
                    }

                    // Karte fehlt – und Online aus, oder kein brauchbares Paket in der Lobby.
                    if (!OnlineOn || (SteamMatchmaking.GetLobbyData(lobby, "pmf.pkg") ?? "").Length == 0)
                    {
                        Plugin.Log.LogInfo($"[Forge/Join] Tor 1: Lobby {id} spielt '{SteamMatchmaking.GetLobbyData(lobby, "pmf.map")}', Karte fehlt und ist nicht herunterladbar.");
                        string title = SteamMatchmaking.GetLobbyData(lobby, "pmf.title") ?? "";
                        JoinFlow.Problem("nopkg",
                            $"Die Lobby spielt ‚{title}‘ – die Karte fehlt dir und der Host hat sie nicht bereitgestellt (oder Online ist aus). Der Host kann dir die .peakmap geben.",
                            $"The lobby plays '{title}' – you don't have the map and the host did not provide it (or online is off). The host can give you the .peakmap.",
                            onAnyway: () => JoinFlowBypassSteam(id));
                        Reset(__instance);
                        return false;
                    }

                    Plugin.Log.LogInfo($"[Forge/Join] Tor 1: Einladung zu Lobby {id}, Karte '{SteamMatchmaking.GetLobbyData(lobby, "pmf.map")}' fehlt – frage nach Download.");
                    // The lookup delegate reads lobby keys on demand by key name.
                    JoinFlow.FromInvite(id, key => SteamMatchmaking.GetLobbyData(lobby, key));
                    Reset(__instance);
                    // Every takeover path first clears the fetch state through Reset.
                    return false;               // eigener Beitritt später (Bestätigung)
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[Forge/Join] Tor 1 fehlgeschlagen, Vanilla läuft weiter: {ex.Message}");
                    return true;                 // Fehler → nie hängen bleiben
                }
            }

            /// <summary>
            /// Exceptions are ignored, so the gate's own return value still decides.
            /// </summary>
            private static void Reset(SteamLobbyHandler h)
            {
                try { h.m_currentlyFetchingGameVersion = default; } catch { }
            }
            /// <summary>
            /// AllowSteamOnce is called before TryJoinLobby, so the permission is set when the join
            /// starts. A failed join is only logged.
            /// </summary>
            private static void JoinFlowBypassSteam(ulong id)
            {
                JoinFlow.Dismiss();
                JoinFlow.AllowSteamOnce(id);
                try { GameHandler.GetService<SteamLobbyHandler>().TryJoinLobby(new CSteamID(id)); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[Forge/Join] TryJoinLobby: {ex.Message}"); }
            }
        }

        [PmfPatch("lobby")]
        [HarmonyPatch]
        internal static class RoomCodeGate
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(MainMenuJoinRoomPage), nameof(MainMenuJoinRoomPage.JoinRoom),
                    new Type[] { typeof(string) });
            }

            [HarmonyPrefix]
            private static bool Prefix(MainMenuJoinRoomPage __instance, string room)
            {
                try
                {
                    // Hands the code to GateCode only when online is on, the code is not empty, it
                    // is not bypassed and ForgeSession.Active is true. Otherwise the game joins
                    // normally.
                    if (!OnlineOn || string.IsNullOrEmpty(room)) return true;
                    if (JoinFlow.BypassCode(room)) return true;
                    if (!ForgeSession.Active) return true;
                    JoinFlow.GateCode(__instance, room);
                    return false;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[Forge/Join] Tor 2 fehlgeschlagen, Vanilla läuft weiter: {ex.Message}");
                    return true;
                }
            }
        }

        /// <summary>Tor 4: der Level-Lade wartet, solange die Karte fehlt.</summary>
        [PmfPatch("lobby")]
        [HarmonyPatch]
        internal static class LevelSyncGate
        {
            /// <summary>
            /// If this Photon version has no LoadLevelIfSynced, Harmony skips the patch instead of
            /// failing.
            /// </summary>
            private static bool Prepare() => AccessTools.Method(typeof(PhotonNetwork), "LoadLevelIfSynced") != null;
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(PhotonNetwork), "LoadLevelIfSynced");
            }

            [HarmonyPrefix]
            private static bool Prefix()
            {
                if (!On) return true;
                // Level loading is skipped for as long as HoldLevelSync reports true.
                return !JoinFlow.HoldLevelSync();
            }
        }

        [PmfPatch("lobby")]
        [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
        internal static class FlightGate
        {
            /// <summary>
            /// Priority.First orders this prefix ahead of other patches' prefixes on the RPC. The
            /// island load is skipped when BlockFlightWithoutMap is true for the scene.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Prefix(string sceneName)
            {
                if (!On) return true;
                return !JoinFlow.BlockFlightWithoutMap(sceneName);
            }
        }
    }
}
