using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>
/// Regeln für den Check-in-Terminal im Flughafen.
///
/// Zweck: die Kulisse bleibt – der Vanilla-Kiosk wird in der PMF-Lobby nur DEAKTIVIERT und sein Brett VERSTECKT.
/// Gäste kommen nicht in den Spielstart; der Host fliegt über StartGame ab.
/// </summary>
internal static class TerminalGuard
{
    // ---- Der Vanilla-Kiosk (blaues Brett, Interact: "Check-in") ------------------------------------------------
    // Deaktivieren, NICHT zerstören. Sichtbare Renderer UND Kollider des Kiosks werden in der PMF-Lobby
    // ausgeblendet (die Kulisse bleibt).
    // IsInteractible und Interact_CastFinished sperren den Kiosk zusätzlich in der PMF-Lobby und für Gäste.

    // Renderer/Kollider, die wir deaktiviert haben – (Komponente, ursprünglicher enabled-Wert),
    // zum sauberen Zurückschalten.
    private static readonly List<(Renderer r, bool was)>  HiddenRenderers = new();
    /// <summary>
    /// Each entry keeps the enabled value found before hiding, so restoring returns the component
    /// to that value instead of forcing it on.
    /// </summary>
    private static readonly List<(Collider c, bool was)>  HiddenColliders = new();
    private static bool _hidden;
    /// <summary>
    /// Remembers which kiosk was hidden; if a different active kiosk turns up, Tick hides that one
    /// and overwrites the saved lists.
    /// </summary>
    private static AirportCheckInKiosk _hiddenKiosk;

    // Online-Raum, der als PMF-Raum markiert ist, mit laufender Session: der Vanilla-Kiosk ist aus.
    internal static bool VanillaKioskOff
    {
        get
        {
            // Any exception while reading room or session state counts as "not off", so the kiosk
            // stays vanilla.
            try { return OnlineRoom && SessionState.Room.IsPmf && ForgeSession.Active; }
            catch { return false; }
        }
    }

    // Gast in einer laufenden Online-Session: kein Abflug.
    internal static bool GuestLocked
    {
        get
        {
            try { return OnlineRoom && !PhotonNetwork.IsMasterClient && ForgeSession.Active; }
            catch { return false; }
        }
    }

    internal static bool OnlineRoom { get { try { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; } catch { return false; } } }

    /// <summary>Zeitfenster (Sekunden) nach einem Host-Abflug über StartGame, in dem LoadIslandMaster
    /// durchgelassen wird.</summary>
    private const float HostDepartureWindow = 300f;
    /// <summary>
    /// A negative value means no departure window is open.
    /// </summary>
    private static float _hostStartedAt = -1f;

    /// <summary>True, solange das Abflug-Fenster des Hosts offen ist.</summary>
    internal static bool HostDeparture =>
        _hostStartedAt >= 0f && Time.realtimeSinceStartup - _hostStartedAt < HostDepartureWindow;

    // ---- StartGame ----------------------------------------------------------------------------------------------
    // Gäste werden abgewiesen (die Bordkarte schließt dabei); beim Host öffnet ein Online-Start das Abflug-Fenster.
    [PmfPatch("lobby")]
    [HarmonyPatch(typeof(AirportCheckInKiosk), "StartGame")]
    internal static class StartGameGate
    {
        static bool Prepare() => Plugin.Enabled.Value;

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix()
        {
            // Rejecting the guest here stops the original StartGame and every later prefix, since
            // this one runs first.
            if (GuestLocked)
            {
                Plugin.Log.LogInfo("[Forge/Lobby] Abflug als Gast gesperrt – nur der Host fliegt ab.");
                // Bordkarte schließen, sonst bliebe sie offen.
                try { GUIManager.instance?.boardingPass?.Close(); } catch { }
                return false;
            }

            // Online-Abflug des HOSTS: Fenster öffnen, bis BeginIslandLoadRPC durch ist (oder es ausläuft).
            if (OnlineRoom && ForgeSession.Active)
                _hostStartedAt = Time.realtimeSinceStartup;
            // Offline or without a session, StartGame runs unchanged and no window opens.
            return true;
        }
    }

    // ---- LoadIslandMaster ---------------------------------------------------------------------------------------
    // Host in einer Online-Session: nur innerhalb des Abflug-Fensters (also nach StartGame) durchlassen,
    // sonst abweisen. Ohne Session, offline oder für Nicht-Hosts: vanilla.
    [PmfPatch("lobby")]
    [HarmonyPatch(typeof(AirportCheckInKiosk), "LoadIslandMaster")]
    internal static class LoadIslandMasterGate
    {
        static bool Prepare() => Plugin.Enabled.Value;

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix()
        {
            // If the master-client query throws, the caller is treated as a non-host and gets
            // vanilla behaviour.
            bool isMaster; try { isMaster = PhotonNetwork.IsMasterClient; } catch { isMaster = false; }
            // The only case that gets rejected is a host in an online session with no StartGame in
            // the last 300 seconds.
            if (!ForgeSession.Active || !OnlineRoom || !isMaster || HostDeparture) return true; // vanilla wie immer
            Plugin.Log.LogWarning("[Forge/Lobby] Abflug-Anfrage abgelehnt: kam nicht vom Host selbst (Gast hat die Bordkarte des Spiels benutzt).");
            return false;
        }
    }

    // ---- BeginIslandLoadRPC (NACH Abflug-Freigabe) --------------------------------------------------------------
    // Die Insel lädt jetzt: das Abflug-Fenster schließen. Kein Prefix – den Abflug selbst nie unterbrechen.
    [PmfPatch("lobby")]
    [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC")]
    internal static class DepartureDone
    {
        static bool Prepare() => Plugin.Enabled.Value;

        /// <summary>
        /// A postfix runs only after the load has started, so the window stays open until the
        /// island really begins loading.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix() => _hostStartedAt = -1f;
    }

    // ---- IsInteractible ------------------------------------------------------------------------------------------
    // Kiosk in der PMF-Lobby und für Gäste nicht interagierbar.
    [PmfPatch("lobby")]
    [HarmonyPatch(typeof(AirportCheckInKiosk), "IsInteractible")]
    internal static class KioskInteractible
    {
        static bool Prepare() => Plugin.Enabled.Value;

        [HarmonyPostfix]
        static void Postfix(ref bool __result) { if (__result && (VanillaKioskOff || GuestLocked)) __result = false; }
    }

    // ---- Interact_CastFinished ----------------------------------------------------------------------------------
    // Der abgeschlossene Interact öffnet in der PMF-Lobby und für Gäste nichts.
    [PmfPatch("lobby")]
    [HarmonyPatch(typeof(AirportCheckInKiosk), "Interact_CastFinished")]
    internal static class KioskOpen
    {
        static bool Prepare() => Plugin.Enabled.Value;

        [HarmonyPrefix]
        static bool Prefix() => !VanillaKioskOff && !GuestLocked;
    }

    // ---- Dauerüberwachung ------------------------------------------------------------------------------------
    // Alle 0,5 s die Terminal-Regeln anwenden (nur im Flughafen, siehe AirportLayout.InAirport).
    private sealed class Ticker : MonoBehaviour
    {
        private float _next;
        private void Update()
        {
            if (Time.realtimeSinceStartup < _next) return;
            // Uses real time, so the 0.5 s interval also holds while the time scale is paused or
            // changed.
            _next = Time.realtimeSinceStartup + 0.5f;
            // An exception is logged and the next tick retries in 0.5 s, so one failure never
            // stops the checks.
            try { Tick(); } catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge/Lobby] Terminal-Regeln: " + ex.Message); }
        }
    }

    private static void Tick()
    {
        if (!AirportLayout.InAirport)
        {
            // Leaving the airport drops the saved states without restoring them, because those
            // objects are no longer there to restore.
            _hidden = false;
            _hiddenKiosk = null;
            HiddenRenderers.Clear();
            HiddenColliders.Clear();
            return;
        }

        // ---- Vanilla-Kiosk: abschalten (NIE Destroy) + Brett verbergen ----
        if (VanillaKioskOff)
        {
            // Den ersten aktiven Vanilla-Kiosk suchen (unsere eigenen ForgeKiosks ausgenommen).
            var kiosks = Object.FindObjectsByType<AirportCheckInKiosk>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            AirportCheckInKiosk k = null;
            // Only inactive objects are skipped by the search, so a kiosk that is itself
            // deactivated is never picked.
            foreach (var kk in kiosks) if (kk != null && kk.GetComponent<ForgeKiosk>() == null) { k = kk; break; }

            // Returning early keeps the saved enabled values from being overwritten by the false
            // values just set.
            if (k == null || (_hidden && k == _hiddenKiosk)) return;

            HiddenRenderers.Clear();
            HiddenColliders.Clear();
            // Passing true also covers disabled child objects, so their saved values match what
            // the restore writes back.
            foreach (var r in k.GetComponentsInChildren<Renderer>(true))
            {
                HiddenRenderers.Add((r, r.enabled));
                r.enabled = false;
            }
            foreach (var c in k.GetComponentsInChildren<Collider>(true))
            {
                HiddenColliders.Add((c, c.enabled));
                c.enabled = false;
            }
            _hidden = true;
            _hiddenKiosk = k;
            Plugin.Log.LogInfo($"[Forge/Lobby] Kiosk des Spiels ausgeblendet (LorviNex-Lobby): {HiddenRenderers.Count} Renderer, {HiddenColliders.Count} Kollider.");
        }
        else if (_hidden)
        {
            // Components destroyed in the meantime compare equal to null and are skipped.
            foreach (var (r, was) in HiddenRenderers) if (r != null) r.enabled = was;
            foreach (var (c, was) in HiddenColliders) if (c != null) c.enabled = was;
            HiddenRenderers.Clear();
            HiddenColliders.Clear();
            _hidden = false;
            _hiddenKiosk = null;
            Plugin.Log.LogInfo("[Forge/Lobby] Kiosk des Spiels wieder sichtbar (keine LorviNex-Lobby).");
        }
    }

    /// <summary>
    /// The number given to PmfBoot is passed as it stands.
    /// </summary>
    [PmfBoot(21)]
    internal static void Boot(BootContext ctx)
    {
        // The check stops a second Ticker from being added if Boot runs more than once on the same
        // host.
        if (ctx?.Host != null && ctx.Host.GetComponent<Ticker>() == null)
            ctx.Host.AddComponent<Ticker>();

        // Raum verlassen ⇒ Abflug-Fenster und Ausblend-Zustand zurücksetzen.
        SessionState.LeftRoom += () =>
        {
            // Leaving the room restores the hidden components and resets the state; the next airport
            // tick hides or leaves them as the new room state requires.
            _hostStartedAt = -1f;
            foreach (var (r, was) in HiddenRenderers) if (r != null) r.enabled = was;
            foreach (var (c, was) in HiddenColliders) if (c != null) c.enabled = was;
            _hidden = false;
            _hiddenKiosk = null;
            HiddenRenderers.Clear();
            HiddenColliders.Clear();
        };
    }
}
