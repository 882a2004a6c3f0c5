using System;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Build
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Team play: the teams come from the team config — this class only asks where somebody stands.
    ///
    /// Two modes:
    ///  - mode "teams": a real team match
    ///  - mode "ffa": every player for himself
    /// Spectators keep team -1.
    /// </summary>
    internal static class ForgeTeamPlay
    {
        private static bool _on, _mapTeams, _warned;
        internal static bool On     { get { Refresh(); return _on; } }
        /// <summary>true only for mode "teams": mode "ffa" switches team play On as well.</summary>
        internal static bool MapTeams { get { Refresh(); return _mapTeams; } }

        /// <summary>The number of sides this match counts: <see cref="FfaSlots"/> in ffa,
        /// otherwise the configured team count clamped to 2..8.</summary>
        internal static int SideCount(TeamConfig cfg)
        {
            // In ffa the configured count is ignored; example: count 12 becomes 8, count 1 becomes
            // 2.
            return cfg != null && string.Equals(cfg.Mode, "ffa", StringComparison.Ordinal)
                ? FfaSlots
                : Mathf.Clamp(cfg != null ? cfg.Count : 2, 2, 8);
        }

        // === Who this device plays for ===============================================================

        /// <summary>Number of sides in free-for-all mode.</summary>
        internal const int FfaSlots = 16;

        /// <summary>This device's team index — -1 for a spectator or when teams are off.</summary>
        internal static int LocalTeam    { get { Refresh(); return _localTeam; } }
        internal static TeamConfig Config => TeamState.Config;

        /// <summary>
        /// The team of a player — -1 for a spectator, on errors, or while team play is off.
        /// </summary>
        internal static int TeamOf(Player p)
        {
            if (p == null || !On) return -1;
            try { return TeamRules.TeamOf(p); } catch { return -1; }
        }
        /// <summary>The team of an in-world character — -1 when team play is off, for a spectator, or on errors.</summary>
        internal static int TeamOf(Character c)
        {
            if (c == null || !On) return -1;
            try { return TeamRules.TeamOf(c); } catch { return -1; }
        }

        private static int _localTeam = -1;
        /// <summary>Reads the team state once per frame; with <see cref="TeamRules.Active"/> off there are no teams.</summary>
        private static int _frame = -1;
        /// <summary>
        /// Cached per frame, so all callers within one frame see the same team state.
        /// </summary>
        private static void Refresh()
        {
            int f = Time.frameCount;
            if (f == _frame) return;
            _frame = f;
            // Defaults are reset first, so an early return or an exception leaves team play off.
            _on = false;               // default: no team match
            _mapTeams = false;
            _localTeam = -1;
            try
            {
                if (!TeamRules.Active) return;
                var mode = TeamState.Config?.Mode;
                _mapTeams = string.Equals(mode, "teams", StringComparison.Ordinal);
                _on = _mapTeams || string.Equals(mode, "ffa", StringComparison.Ordinal);
                if (_on) _localTeam = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
            }
            catch (Exception ex)
            {
                _on = false;            // on errors behave as without teams
                _mapTeams = false;
                _localTeam = -1;
                if (_warned) return;
                _warned = true;
                // Warned once per session; later failures fall back silently.
                Plugin.Log.LogWarning("[Forge/Teams] Teamstand nicht lesbar – Gipfel, Effektzonen und Spawns verhalten sich wie ohne Teams: " + ex.Message);
            }
        }
    }
}
