using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Net
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// The shared start after the wait for the players: the host's release writes pmf.t0 (Photon
    /// time of the release) and pmf.cdp (the players counting down). Each of those players counts
    /// <see cref="Seconds"/> seconds from pmf.t0 with input locked; the match starts for everyone
    /// at pmf.t0 + <see cref="Seconds"/>. A room without pmf.t0 starts at once.
    /// </summary>
    internal static class StartCountdown
    {
        /// <summary>Length of the countdown after the release.</summary>
        internal const float Seconds = 5f;

        private static bool _locked;
        private static string _lastReason = "";

        /// <summary>The state of the countdown, as net.state reports it.</summary>
        internal sealed class Status
        {
            /// <summary>"none" (no room or no run), "waiting" (before the release), "counting", "started".</summary>
            internal string State = "none";
            internal float Remaining;
            /// <summary>pmf.cd: start of the waiting phase (Photon time); 0 = none.</summary>
            internal double Cd;
            internal int[] Participants = Array.Empty<int>();
            internal bool Participant;
            internal bool OnMap;
            internal int[] Present = Array.Empty<int>();
            internal string[] WaitingFor = Array.Empty<string>();
            /// <summary>Seconds the host still waits for the others; -1 = not waiting or not the host.</summary>
            internal float HostWaitLeft = -1f;
            internal bool Locked;
            /// <summary>Seconds the input stays locked; -1 = not locked.</summary>
            internal float LockedFor = -1f;
            internal string LastReason = "";
        }

        /// <summary>
        /// The players that count down together at the release: offline only the local player; with
        /// the tracked peers those with the mod that are connected and have built the island;
        /// without them (another run) every connected player with the mod.
        /// </summary>
        internal static int[] Participants(List<LoadSync.Peer> peers, bool offline)
        {
            if (offline) return new[] { PhotonNetwork.LocalPlayer.ActorNumber };
            if (peers == null)
                return SessionState.Players.Where(p => p?.Player != null && p.HasMod && !p.Player.IsInactive)
                    .Select(p => p.Player.ActorNumber).OrderBy(a => a).ToArray();
            return peers.Where(p => p != null && p.HasMod && !p.Inactive && p.Built)
                .Select(p => p.Actor).OrderBy(a => a).ToArray();
        }

        /// <summary>Photon time at which the match starts: pmf.t0 plus the countdown; 0 = no start time known.</summary>
        internal static double MatchT0(RoomSnapshot room)
        {
            if (room == null || room.T0 <= 0d) return 0d;
            return room.T0 + Seconds;
        }

        /// <summary>
        /// True once the run is running and its countdown is over; <paramref name="t0"/> is the
        /// match start (<see cref="MatchT0"/>), 0 when the room has no start time and the match
        /// counts as started at once.
        /// </summary>
        internal static bool MatchStarted(RoomSnapshot room, out double t0)
        {
            t0 = 0d;
            if (room == null || room.Phase != SessionPhase.Running) return false;
            t0 = MatchT0(room);
            if (t0 <= 0d) return true;
            return Now() >= t0;
        }

        /// <summary>Whether the local player is one of the room's countdown players (an empty list means all).</summary>
        private static bool IsParticipant(RoomSnapshot room)
        {
            int[] cdp = room?.CdPlayers;
            if (cdp == null || cdp.Length == 0) return true;
            return Array.IndexOf(cdp, PhotonNetwork.LocalPlayer.ActorNumber) >= 0;
        }

        /// <summary>
        /// Movement of the local player is locked while it counts down: the run is running, the
        /// match has not started yet and the local player is a countdown player.
        /// </summary>
        internal static bool InputLocked
        {
            get
            {
                bool locked = false;
                try
                {
                    RoomSnapshot room = PhotonNetwork.InRoom ? SessionState.Room : null;
                    locked = room != null && room.IsPmf && room.Phase == SessionPhase.Running
                             && !MatchStarted(room, out _) && IsParticipant(room);
                }
                catch { locked = false; }
                if (locked != _locked)
                {
                    _locked = locked;
                    _lastReason = locked ? "Countdown läuft" : "LOS";
                    Plugin.Trace("[Forge/Net] Eingabe " + (locked ? "gesperrt" : "frei") + ": " + _lastReason + ".");
                }
                return locked;
            }
        }

        /// <summary>The countdown as seen from here, for net.state.</summary>
        internal static Status GetStatus()
        {
            var st = new Status();
            if (!PhotonNetwork.InRoom) { st.LastReason = _lastReason; return st; }
            RoomSnapshot room = SessionState.Room;
            LoadSync.StatusInfo load = LoadSync.Status();
            st.Cd = room.Cd;
            st.Participants = room.CdPlayers ?? Array.Empty<int>();
            st.Participant = IsParticipant(room);
            st.OnMap = load.InIsland;
            st.Present = PhotonNetwork.PlayerList.Where(p => p != null && !p.IsInactive)
                .Select(p => p.ActorNumber).OrderBy(a => a).ToArray();
            st.WaitingFor = load.Players.Where(p => p != null && p.HasMod && !p.Inactive && !p.Built)
                .Select(p => p.Name).ToArray();
            if (load.Master && load.OwnDone && !load.Released) st.HostWaitLeft = load.RemainingSec;
            if (room.Run <= 0 || room.Phase == SessionPhase.Airport) st.State = "none";
            else if (room.Phase == SessionPhase.Loading || room.T0 <= 0d && room.Phase != SessionPhase.Ended) st.State = "waiting";
            else if (!MatchStarted(room, out double t0))
            {
                st.State = "counting";
                st.Remaining = (float)Math.Max(0d, t0 - Now());
            }
            else st.State = "started";
            st.Locked = InputLocked;
            st.LockedFor = st.Locked ? st.Remaining : -1f;
            st.LastReason = _lastReason;
            return st;
        }

        private static double Now()
        {
            try { return PhotonNetwork.Time; } catch { return Time.realtimeSinceStartup; }
        }

        /// <summary>Holds the local player still during the countdown; looking around stays free.</summary>
        [PmfPatch("load")]
        [HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
        internal static class LockInputPatch
        {
            [HarmonyPostfix]
            private static void Postfix(CharacterInput __instance)
            {
                try
                {
                    var lc = Character.localCharacter;
                    if (lc == null || lc.input != __instance || !InputLocked) return;
                    __instance.movementInput = Vector2.zero;
                    __instance.jumpWasPressed = __instance.jumpIsPressed = false;
                    __instance.sprintIsPressed = __instance.sprintWasPressed = false;
                }
                catch { }
            }
        }
    }
}
