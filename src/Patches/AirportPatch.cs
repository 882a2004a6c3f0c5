using System.Collections.Generic;
using HarmonyLib;
using LorviNex.Launch;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Patches
{
    /// <summary>
    /// Abflug am Check-in (AirportCheckInKiosk.StartGame) in einer Forge-Sitzung: legt den
    /// Flugmodus fest, meldet einen Vanilla-Flug oder den Abflug mit Karte, Seed und Lauf im Raum
    /// (MapResolver.PrepareDeparture/PublishDeparture) und hält ihn an, solange Mitspielern Mod oder
    /// Karte fehlen, bis der Host bestätigt (LaunchPanel, LobbyStart). Beim Flug selbst
    /// (BeginIslandLoadRPC) lädt das Spiel mit hoher Priorität; <see cref="LoadPriority.Restore"/>
    /// stellt sie nach dem Kartenaufbau zurück.
    /// </summary>
    [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.StartGame))]
    internal static class AirportPatch
    {
        /// <summary>A held departure stays open this long (realtime seconds); after that it counts as stale.</summary>
        private const float HoldSeconds = 120f;

        /// <summary>A departure that waits for the host's confirmation.</summary>
        internal sealed class Hold
        {
            internal AirportCheckInKiosk Kiosk;
            internal int Ascent;
            internal MapResolver.Departure Departure;
            internal float Since;
            /// <summary>Who lacks the mod or the map.</summary>
            internal List<MapResolver.PeerInfo> Blocking => Departure?.Blocking ?? new List<MapResolver.PeerInfo>();
            /// <summary>Still answerable: the kiosk exists and the hold is younger than two minutes.</summary>
            internal bool Fresh => Kiosk != null && Time.unscaledTime - Since < HoldSeconds;
        }

        /// <summary>The departure on hold, or null.</summary>
        internal static Hold Pending { get; private set; }

        /// <summary>The last attempt since <see cref="BeginAttempt"/> passed the gate.</summary>
        internal static bool LastDeparted { get; private set; }

        /// <summary>Why the gate refused the last attempt (German/English); empty when it did not.</summary>
        internal static string GateProblemDe = "";
        internal static string GateProblemEn = "";

        // cid whose missing players the host has already accepted ("Trotzdem starten")
        private static string _preConfirmed;

        internal static void BeginAttempt()
        {
            LastDeparted = false;
            GateProblemDe = GateProblemEn = "";
        }

        internal static void PreConfirm(string cid) => _preConfirmed = cid ?? "";

        /// <summary>Depart anyway: the held start runs again with its missing players accepted.</summary>
        internal static void ConfirmPending()
        {
            var hold = Pending;
            Pending = null;
            if (hold == null || hold.Kiosk == null) return;
            Plugin.Log.LogInfo("[Forge/Net] Abflug bestätigt – trotz fehlender Karte/Mod bei: " + Names(hold.Blocking) + ".");
            _preConfirmed = hold.Departure?.Cid ?? "";
            hold.Kiosk.StartGame(hold.Ascent);
        }

        internal static void CancelPending()
        {
            if (Pending != null) Plugin.Log.LogInfo("[Forge/Net] Angehaltener Abflug abgebrochen.");
            Pending = null;
        }

        [HarmonyPrefix]
        private static bool Prefix(AirportCheckInKiosk __instance, int ascent)
        {
            if (!Plugin.Enabled.Value || !ForgeSession.Active) return true;
            // Only the one who starts the flight decides it; a guest's call changes nothing.
            if (!PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient) return true;
            LaunchPlan.FlightMode = LaunchPlan.Mode;
            LaunchPlan.EditRequested = LaunchPlan.FlightMode == LaunchPlan.Edit;
            Pending = null;
            if (LaunchPlan.FlightMode == LaunchPlan.Vanilla)
            {
                MapResolver.PublishVanillaFlight();
                LastDeparted = true;
                return true;
            }
            var d = MapResolver.PrepareDeparture();
            if (!string.IsNullOrEmpty(d.LoadProblem))
            {
                GateProblemDe = "Die aktive Karte lässt sich nicht lesen: " + d.LoadProblem;
                GateProblemEn = "The active map can’t be read: " + d.LoadProblem;
                Plugin.Log.LogWarning("[Forge/Net] Abflug verweigert – " + GateProblemDe);
                return false;
            }
            var blocking = d.Blocking;
            if (blocking.Count > 0 && _preConfirmed != d.Cid)
            {
                Pending = new Hold { Kiosk = __instance, Ascent = ascent, Departure = d, Since = Time.unscaledTime };
                Plugin.Log.LogInfo("[Forge/Net] Abflug angehalten – ohne Mod oder Karte: " + Names(blocking) + ". Der Host bestätigt oder bricht ab.");
                return false;
            }
            _preConfirmed = null;
            Teams.TeamState.HostFreezeForDeparture();
            MapResolver.PublishDeparture(d);
            LastDeparted = true;
            return true;
        }

        private static string Names(List<MapResolver.PeerInfo> peers)
        {
            var names = new List<string>();
            foreach (var p in peers) names.Add(p.Name);
            return string.Join(", ", names);
        }

        /// <summary>Loading priority of the flight: high while the level loads, back to what it was after the map is built.</summary>
        internal static class LoadPriority
        {
            private static ThreadPriority? _before;

            internal static void Raise()
            {
                if (_before == null) _before = Application.backgroundLoadingPriority;
                Application.backgroundLoadingPriority = ThreadPriority.High;
            }

            internal static void Restore()
            {
                if (_before == null) return;
                Application.backgroundLoadingPriority = _before.Value;
                _before = null;
            }
        }

        /// <summary>Everyone's flight starts here: load the level with high priority.</summary>
        [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
        internal static class Flight
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                if (Plugin.Enabled.Value && ForgeSession.Active) LoadPriority.Raise();
            }
        }
    }
}
