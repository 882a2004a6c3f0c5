/*
 * Makes the PlayersHaveLeftShore getter report false for a joining non-master client in an active
 * run, so that client counts as still on the shore; the Postfix only ever turns true into false.
 * It applies when the client has no local character yet, the room IsPmf with Run above 0 in the
 * Loading or Running phase, and the client is listed in room.CdPlayers or T0 is under 90 seconds
 * old.
 */
using HarmonyLib;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Patches
{
    [HarmonyPatch(typeof(GameHandler), nameof(GameHandler.PlayersHaveLeftShore), MethodType.Getter)]
    [PmfPatch("load")]
    internal static class ShoreSpawnPatch
    {
        private const double FreshWindow = 90;
        private static int _loggedRun = -1;

        /// <summary>
        /// Harmony skips the whole patch when Prepare returns false, so Enabled is read once, at
        /// patch time.
        /// </summary>
        private static bool Prepare() => Plugin.Enabled.Value;

        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            if (!__result) return;
            try
            {
                if (!ForgeSession.Active || Character.localCharacter != null || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
                var room = SessionState.Room;
                if (room == null || !room.IsPmf || room.Run <= 0) return;
                if (room.Phase != SessionPhase.Loading && room.Phase != SessionPhase.Running) return;
                int actor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
                bool cameraDriver = room.CdPlayers != null && System.Array.IndexOf(room.CdPlayers, actor) >= 0;
                double age = room.T0 > 0 ? PhotonNetwork.Time - room.T0 : -1;
                // Example: T0 1000 and PhotonNetwork.Time 1050 give age 50, which is fresh; at
                // 1095 the age is 95, which is not.
                bool fresh = room.T0 > 0 && age >= 0 && age < FreshWindow;
                if (!cameraDriver && !fresh) return;
                __result = false;
                // _loggedRun limits the log line to once per run.
                if (_loggedRun != room.Run)
                {
                    _loggedRun = room.Run;
                    Plugin.Log.LogInfo($"[Forge/Start] Erster Auftritt in Lauf {room.Run}: als „noch am Strand“ gewertet – ich erscheine lebend statt als Nachzügler ({(cameraDriver ? "Teilnehmer" : "frisch nach dem Start")}).");
                }
            }
            catch
            {
            }
        }
    }
}
