using HarmonyLib;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams
{
    /// <summary>
    /// The start of a kick (wind-up animation) of the local player while a kick mode is on: it
    /// remembers when the last kick started and holds a new one back until the cooldown of the
    /// kick rules is over.
    /// </summary>
    [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.Kick))]
    [PmfPatch("teams")]
    internal static class BallKickAnim
    {
        /// <summary>Time.time of the local player's last kick; -1 = none yet.</summary>
        internal static float LastLocalKick = -1f;

        [HarmonyPrefix]
        private static bool Prefix(CharacterGrabbing __instance)
        {
            if (!MatchBall.AnyKick) return true;
            Character c = __instance.GetComponent<Character>();
            if (c == null || !c.IsLocal) return true;
            if (LastLocalKick >= 0f && Time.time - LastLocalKick < MatchBall.Kick.Cooldown) return false;
            LastLocalKick = Time.time;
            return true;
        }
    }
}
