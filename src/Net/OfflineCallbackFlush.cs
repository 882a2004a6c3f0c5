using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorviNex.Net
{
    /// <summary>
    /// Arbeitet im Offline-Modus Photons Warteschlange geänderter Rückruf-Ziele
    /// (callbackTargetChanges) ab, indem UpdateCallbackTargets() per Reflexion
    /// aufgerufen wird – höchstens einmal je Sekunde im LateUpdate, solange eine
    /// Forge-Sitzung läuft und die Mod aktiv ist.
    /// </summary>
    internal sealed class OfflineCallbackFlush : MonoBehaviour
    {
        private static FieldInfo _changes;
        private static MethodInfo _update;
        private static bool _failed;

        [PmfBoot(30)]
        internal static void Boot(BootContext ctx)
        {
            // Both members are private to Photon and resolved by name; if either lookup fails, no
            // flusher object is created and offline changes stay queued.
            _changes = AccessTools.Field(typeof(LoadBalancingClient), "callbackTargetChanges");
            _update = AccessTools.Method(typeof(LoadBalancingClient), "UpdateCallbackTargets");
            if (_changes == null || _update == null)
            {
                NetDiag.Warn("Photon-Callbacks: Warteschlange/UpdateCallbackTargets nicht gefunden – offline wird nicht abgearbeitet.");
                return;
            }
            var go = new GameObject("LorviNex_OfflineCallbackFlush");
            // The flusher must survive scene loads, because offline sessions span several scenes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<OfflineCallbackFlush>();
        }

        /// <summary>Anzahl aufgelaufener, ungespülter Änderungen (−1 = nicht messbar).</summary>
        internal static int Pending
        {
            get
            {
                var c = PhotonNetwork.NetworkingClient;
                if (c == null) return -1;
                // Returns -1 rather than 0 when the field could not be resolved, so callers can
                // tell "unknown" from "empty".
                var list = _changes?.GetValue(c) as ICollection;
                return list == null ? -1 : list.Count;
            }
        }

        /// <summary>Arbeitet die Warteschlange offline einmal ab. true, wenn etwas gespült wurde.</summary>
        internal static bool Flush()
        {
            if (_failed || _update == null) return false;
            var client = PhotonNetwork.NetworkingClient;
            // Nothing is invoked when the client is missing, the field is not a collection, or the
            // queue is empty, so an idle queue costs one reflection read.
            if (client == null || !(_changes.GetValue(client) is ICollection c) || c.Count == 0)
                return false;
            // The exception is not rethrown: after one failure the latch disables every later
            // flush for the rest of the process.
            try { _update.Invoke(client, null); return true; }
            catch (Exception e)
            {
                _failed = true; // bloß nicht jeden Frame wiederholen
                NetDiag.Warn("Photon-Callbacks: Abarbeiten offline abgeschaltet – " + (e.InnerException ?? e).Message);
                return false;
            }
        }

        private float _next;

        private void LateUpdate()
        {
            if (Time.unscaledTime < _next) return;
            // The throttle advances before the mode checks, so even skipped frames wait a full
            // second; unscaled time keeps it running while the game is paused.
            _next = Time.unscaledTime + 1f;
            if (!PhotonNetwork.OfflineMode || !ForgeSession.Active || !Plugin.Enabled.Value) return;
            Flush();
        }
    }
}
