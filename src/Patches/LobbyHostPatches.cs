/*
 * Two postfix patches for hosting a lobby, each applied only when Plugin.Enabled is on, since
 * Harmony skips a patch whose Prepare returns false. After the game sets Steam lobby data, the
 * lobby state is mirrored to Steam if the lobby is open and a Forge session is active. When the
 * game builds room options for hosting, the player cap is replaced by the pending lobby setting.
 */
using System;
using System.Linq;
using Photon.Realtime;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using ExitGames.Client.Photon;
using LorviNex.Net;

namespace LorviNex.Patches
{
    internal static class LobbyHostPatches
    {
        [PmfPatch("lobby")]
        [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.SetLobbyData))]
        internal static class SteamMirror
        {
            private static bool Prepare() => Plugin.Enabled.Value;

            [HarmonyPostfix]
            private static void Postfix()
            {
                // Errors are logged as warnings and swallowed, so the game's SetLobbyData call
                // still completes normally.
                try { if (LobbyHost.Open && ForgeSession.Active) LobbyHost.MirrorSteam(); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Lobby] Steam-Spiegel (Postfix): {e.Message}"); }
            }
        }

        [PmfPatch("lobby")]
        [HarmonyPatch(typeof(Peak.Network.NetworkingUtilities), nameof(Peak.Network.NetworkingUtilities.HostRoomOptions))]
        internal static class RoomSize
        {
            private static bool Prepare() => Plugin.Enabled.Value;

            [HarmonyPostfix]
            private static void Postfix(RoomOptions __result)
            {
                // Without pending lobby settings or an active session, the game's own room options
                // stay untouched.
                var v = LobbyHost.Pending;
                if (v == null || __result == null || !ForgeSession.Active) return;
                // The setting is clamped to 1..16: MaxPlayers 20 gives 16, 0 gives 1, and 8 stays
                // 8.
                int cap = Math.Max(1, Math.Min(16, v.MaxPlayers));
                __result.MaxPlayers = cap;
                Plugin.Log.LogInfo($"[Forge/Lobby] Raum wird für {cap} Spieler angelegt (Lobby-Einstellung).");
            }
        }
    }
}
