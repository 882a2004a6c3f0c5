/*
 * Builds the mod's map before MapHandler.InitializeMap runs in the "WilIsland" scene, then does
 * the follow-up work once InitializeMap has really run. The map is built either in time slices
 * through ForgeLoadRunner or synchronously. While a sliced build is running, the Prefix returns
 * false and leaves ForgeLoad.Deferred set, so the Postfix and Finalizer of that skipped call
 * return at once. When the real call runs, AfterInit is called and the ForgeLoad session is
 * closed: by the Postfix on a normal end, or by the Finalizer when InitializeMap threw, whose
 * exception is then swallowed. _buildWatch and _syncFailed carry state from the Prefix to those
 * later calls.
 */
using System;
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Expedition;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine.SceneManagement;

namespace LorviNex.Patches
{
    /// <summary>
    /// Baut vor MapHandler.InitializeMap die Karte des Mods auf – in Zeitscheiben über den
    /// <see cref="ForgeLoadRunner"/> oder synchron. Ist der Aufbau fertig, läuft InitializeMap
    /// (mit <see cref="ForgeLoad.PassThrough"/>) durch; danach folgen Netz-IDs, Validierung und Welt-Fingerabdruck.
    /// </summary>
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.InitializeMap))]
    internal static class MapInitPatch
    {
        /// <summary>
        /// Started when a build begins and read once by AfterInit, which then clears it. For a
        /// sliced build it spans every frame until InitializeMap finally runs; AfterInit reports -1
        /// if it was never started.
        /// </summary>
        static System.Diagnostics.Stopwatch _buildWatch;

        /// <summary>
        /// Set only when the synchronous RuntimeGenerator.Build throws. It is cleared at each new
        /// build start and passed inverted to ForgeLoad.EndSession as the success flag, so it stays
        /// false on the sliced path.
        /// </summary>
        static bool _syncFailed;

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool Prefix()
        {
            if (!Plugin.Enabled.Value) return true;
            if (SceneManager.GetActiveScene().name != "WilIsland") return true;
            if (ForgeLoad.PassThrough) return true;

            // A second call during a build works in one of two ways. A stale runner is aborted and
            // the code falls through to start a new build; otherwise the call is skipped, and that
            // includes the case of no runner at all.
            if (ForgeLoad.Busy || ForgeLoad.Deferred)
            {
                var runner = ForgeLoadRunner.Instance;
                if (runner != null && runner.IsStale)
                    runner.Abort("neue Insel-Szene – alter Aufbau verworfen");
                else
                {
                    Plugin.Log.LogWarning("[Forge/Load] MapHandler.InitializeMap erneut aufgerufen, während der Aufbau läuft – ignoriert (der Treiber ruft es am Ende selbst auf).");
                    return false;
                }
            }

            _buildWatch = System.Diagnostics.Stopwatch.StartNew();
            _syncFailed = false;

            // Deferred is set before Begin is called. If Begin throws or returns without
            // ForgeLoad.Busy set, Deferred is cleared again and the code falls through to the
            // synchronous build.
            if (ForgeLoad.UseSlices)
            {
                ForgeLoad.Deferred = true;
                try { ForgeLoadRunner.Instance.Begin(RuntimeGenerator.BuildSteps()); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[Forge/Load] Zeitscheiben-Aufbau ließ sich nicht starten – baue synchron: " + e);
                }
                // Returning false skips the original InitializeMap for now. Harmony still runs the
                // Postfix, which returns early because Deferred is set and PassThrough is not.
                if (ForgeLoad.Busy) return false;
                ForgeLoad.Deferred = false;
            }

            // The synchronous path returns true even when Build threw, so InitializeMap still
            // runs. NetKeepAlive.End runs in the finally block either way.
            ForgeLoad.BeginSession(sliced: false);   // synchron
            try { RuntimeGenerator.Build(); }
            catch (Exception e) { _syncFailed = true; Plugin.Log.LogError("[Forge] Aufbau fehlgeschlagen: " + e); }
            finally { NetKeepAlive.End(); }
            return true;
        }

        [HarmonyPostfix]
        static void Postfix()
        {
            if (ForgeLoad.Deferred && !ForgeLoad.PassThrough) return;   // der echte Lauf folgt noch
            // Runs before the Enabled and scene checks, so the load priority is restored in every
            // case that gets past the deferred guard.
            AirportPatch.LoadPriority.Restore();
            if (!Plugin.Enabled.Value) return;
            if (SceneManager.GetActiveScene().name != "WilIsland") return;
            AfterInit();
            // While ForgeLoad.Busy is still set, the session is left open.
            if (!ForgeLoad.Busy)
                ForgeLoad.EndSession(!_syncFailed);
        }

        /// <summary>
        /// Steigt InitializeMap mit einer Ausnahme aus, holt der Mod die Start-Routine selbst nach
        /// und schluckt die Ausnahme.
        /// </summary>
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            if (ForgeLoad.Deferred && !ForgeLoad.PassThrough) return __exception;
            AirportPatch.LoadPriority.Restore();
            // Without an exception there is nothing to swallow, and the Postfix covers the normal
            // path.
            if (__exception == null) return null;
            if (!Plugin.Enabled.Value) return __exception;
            if (SceneManager.GetActiveScene().name != "WilIsland") return __exception;

            Plugin.Log.LogWarning("[Forge] MapHandler.InitializeMap ist ausgestiegen – der Mod macht den Rest selbst. " + Hinweis() +
                                  "Ursache: " + __exception);
            // Returning null below swallows the exception. FinishInit has its own try block, so
            // its failure does not stop AfterInit from running.
            try { SegmentRepair.FinishInit(MapHandler.Instance); }
            catch (Exception e) { Plugin.Log.LogError("[Forge] Start-Routine nachholen: " + e); }
            AfterInit();
            if (!ForgeLoad.Busy)
                ForgeLoad.EndSession(!_syncFailed);
            return null;
        }

        private static string Hinweis()
        {
            // Any exception from the lookup is swallowed and gives the empty hint, so the warning
            // text is still built.
            try { if (UnityEngine.Object.FindFirstObjectByType<RespawnChest>() == null)
                return "Wahrscheinlich fehlt die Scout-Statue: Die Karte hat keinen einzigen RespawnChest, und das Spiel fasst sie in InitializeMap ungeprüft an. "; }
            catch { }
            return "";
        }

        private static void AfterInit()
        {
            ForgeLoad.Stage("Netz-IDs", "Network IDs", 1f);
            // -1 marks that no build watch was running.
            long buildMs = _buildWatch != null ? _buildWatch.ElapsedMilliseconds : -1;
            _buildWatch = null;

            int run = CurrentRun();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            long viewsMs; int spawnsCount; long spawnsMs; long valMs;
            try
            {
                var mh = MapHandler.Instance;
                // Trigger relays (geysers, jellyfish) bring their own PhotonView, so they are
                // made before the views get their IDs.
                if (mh != null) HazardPatches.EnsureRelays(mh.transform);
                // AssignAll and StageStreamer.AfterInit share one try block, so a failure in
                // AssignAll also skips StageStreamer.AfterInit. PublishHost below has its own try
                // block and runs regardless.
                if (mh != null) NetViews.AssignAll(mh.transform);
                if (mh != null)
                {
                    var forgeRoot = MapBuilder.FindRoot(mh);
                    StageStreamer.AfterInit(forgeRoot);
                }
                else Plugin.Log.LogWarning("[Forge] Kein MapHandler – keine Netz-IDs vergeben.");
            }
            catch (Exception e) { Plugin.Log.LogError("[Forge] Netz-ID-Vergabe fehlgeschlagen: " + e); }
            try { NetViews.PublishHost(run); } catch (Exception e) { Plugin.Log.LogError("[Forge] pmf.views veröffentlichen: " + e); }
            viewsMs = sw.ElapsedMilliseconds; sw.Restart();

            // Counted before Flush, so the log reports the number of queued items at flush time.
            // With 0, the item part of the log line is left out.
            spawnsCount = NetSpawnQueue.Count;
            try { NetSpawnQueue.Flush(); } catch (Exception e) { Plugin.Log.LogError("[Forge] Zurückgehaltene Gegenstände erzeugen: " + e); }
            ForgeSpawnerFill.FillNew(MapBuilder.FindRoot(MapHandler.Instance));

            spawnsMs = sw.ElapsedMilliseconds;

            // -1 means validation did not run, and it selects the "skipped" wording in the final
            // log line.
            valMs = -1;
            if (MapValidator.AutoRun)
            {
                sw.Restart();
                try { MapValidator.Log(MapValidator.Validate()); }
                catch (Exception e) { Plugin.Log.LogError("[Forge] Validierung fehlgeschlagen: " + e); }
                valMs = sw.ElapsedMilliseconds;
            }

            sw.Restart();

            bool holding = false;
            // Computed before the fingerprint is published and passed to it; if the call throws,
            // holding stays false.
            try { holding = VanillaStages.WillHold(RuntimeGenerator.ActiveMap); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Vanilla-Biome vorladen?: " + e.Message); }
            try { WorldPrint.PublishAfterBuild(run, buildMs, holding); }
            catch (Exception e) { Plugin.Log.LogError("[Forge] Welt-Fingerabdruck veröffentlichen: " + e); }

            long fingerprintMs = sw.ElapsedMilliseconds;

            try { ExpeditionRun.Ensure(); }
            catch (Exception e) { Plugin.Log.LogError("[Forge] Expedition: " + e); }
            // If holding was predicted but VanillaStages.Holding is no longer set after
            // ExpeditionRun.Ensure, the held fingerprint is released here.
            if (holding && !VanillaStages.Holding)
                WorldPrint.ReleaseHeld();

            try { ForgeStageVisibility.Ensure(); }
            catch (Exception e) { Plugin.Log.LogError("[Forge] Etappen-Sichtbarkeit: " + e); }

            Plugin.Log.LogInfo($"[Forge] Nach InitializeMap: Netz-IDs {viewsMs} ms" +
                               (spawnsCount > 0 ? $", {spawnsCount} Gegenstände {spawnsMs} ms" : "") +
                               $", Fingerabdruck {fingerprintMs} ms, " +
                               (valMs >= 0 ? $"Validierung {valMs} ms." : "Validierung übersprungen (nur im Edit-Flug oder mit Verbose)."));
        }

        private static int CurrentRun()
        {
            // Any failure reading the room's run gives 0.
            try { return MapResolver.Room.Run; }
            catch { return 0; }
        }
    }
}
