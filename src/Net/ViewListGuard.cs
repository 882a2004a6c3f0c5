/*
 * Removes PhotonViews that Unity has destroyed but that are still registered with PUN, and logs
 * each one with the description stored when it registered. A Harmony postfix on RegisterPhotonView
 * stores that description in Names by view id. A prefix on RunViewUpdate runs Sweep before every
 * update, and Removed counts the views cleaned out.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Net
{
    // RunViewUpdate läuft über alle angemeldeten PhotonViews. Wird eine View zerstört, ohne sich
    // abzumelden, bleibt ein toter Eintrag in der Liste und das Senden bricht ab. Vor jedem
    // RunViewUpdate werden solche Einträge ausgetragen; allein im Raum höchstens einmal pro Sekunde.
    internal static class ViewListGuard
    {
        /// <summary>
        /// Counts across all sweeps and is never reset here.
        /// </summary>
        internal static int Removed { get; private set; }

        static float _nextSoloSweep;
        static readonly Dictionary<int, string> Names = new();
        static readonly List<PhotonView> Dead = new();

        static void Sweep()
        {
            var room = PhotonNetwork.CurrentRoom;
            // With no other players, the sweep is throttled to once per second of unscaled time;
            // with two or more players it runs before every update.
            if (PhotonNetwork.OfflineMode || room == null || room.PlayerCount <= 1)
            {
                if (Time.unscaledTime < _nextSoloSweep) return;
                _nextSoloSweep = Time.unscaledTime + 1f;
            }
            Dead.Clear();
            foreach (var v in PhotonNetwork.PhotonViewCollection)
                if ((object)v != null && v == null) Dead.Add(v);
            // Dead views are gathered first so that the view collection is not changed while it is
            // being enumerated.
            if (Dead.Count == 0) return;
            foreach (var v in Dead)
            {
                // The id is read before cleaning so the log can name the view and look it up in
                // Names.
                var id = v.ViewID;
                PhotonNetwork.LocalCleanPhotonView(v);
                Removed++;
                Names.TryGetValue(id, out var who);
                NetDiag.Warn($"Verwaiste PhotonView {id} ausgetragen: {who ?? "unbekannt"} – zerstört, ohne sich abzumelden. " +
                    "Ohne das Austragen bricht RunViewUpdate ab, sobald ein zweiter Spieler im Raum ist, und nichts wird mehr gesendet.");
            }
            Dead.Clear();
        }

        static string Describe(PhotonView view)
        {
            var tr = view.transform; var root = tr.root;
            var where = root != tr ? $"{root.name}/…/{tr.name}" : tr.name;
            // A nonzero InstantiationId marks a network-instantiated object; otherwise a nonzero
            // sceneViewId marks a scene view.
            var nature = view.InstantiationId != 0 ? "Netz-Objekt" : view.sceneViewId != 0 ? "Szenen-View" : "ohne Szenen-ID";
            return $"'{where}' (Szene {view.gameObject.scene.name}, {nature}, aktiv={(view.gameObject.activeInHierarchy ? "ja" : "nein")} bei der Anmeldung)";
        }

        [PmfPatch("session"), HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.RegisterPhotonView))]
        internal static class Register
        {
            [HarmonyPostfix]
            static void Postfix(PhotonView netView)
            {
                // Views with id 0 are skipped, and a later registration under the same id replaces
                // the stored description.
                try { if (netView != null && netView.ViewID != 0) Names[netView.ViewID] = Describe(netView); }
                catch { }
            }
        }

        // RunViewUpdate ist nicht öffentlich, daher per Name auflösen.
        [PmfPatch("session"), HarmonyPatch]
        internal static class ViewUpdate
        {
            static MethodBase TargetMethod() => AccessTools.Method(typeof(PhotonNetwork), "RunViewUpdate");

            static bool _sweepFailed;

            [HarmonyPrefix]
            static void Prefix()
            {
                try { Sweep(); }
                catch (System.Exception e)
                {
                    // Only the first failure is logged; the sweep is still tried before each later
                    // update.
                    if (_sweepFailed) return;
                    _sweepFailed = true;
                    NetDiag.Warn("Verwaiste PhotonViews prüfen fehlgeschlagen: " + e);
                }
            }
        }
    }
}
