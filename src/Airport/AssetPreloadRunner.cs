/*
 * Preloads asset bundles, models and items in small slices per frame while the player waits at the
 * airport. Update polls every two seconds with a key built from mode, map path and map file stamp,
 * and skips the key of the last finished run. In play mode the map is parsed on a worker task and
 * its needs drive Plan; in edit mode Plan loads the whole library. RunSome drains the queued steps
 * within a per-frame budget, and Finish or, on leaving the airport, Abort close the pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Format;
using LorviNex.Launch;
using UnityEngine;

namespace LorviNex.Airport
{
    // Vorlader am Flughafen: lädt Bundles, Modelle und Items in kleinen Happen
    // je Frame vor, solange man im Flughafen wartet. Beim Verlassen wird
    // abgebrochen; den Rest lädt der Aufbau.
    internal sealed class AssetPreloadRunner : MonoBehaviour
    {
        private const double FrameBudgetMs = 4; // Zeitbudget je Frame.
        private Task<MapNeeds> _parse;
        /// <summary>
        /// Holds the key of the last run that finished or failed; Check does nothing while the
        /// current key equals it.
        /// </summary>
        private string _doneKey;
        /// <summary>
        /// Holds the key of the run in progress; it is copied into _doneKey when that run ends, but
        /// not by Abort, so the next airport visit plans again.
        /// </summary>
        private string _runKey;
        private string _dir;
        private bool _play;
        private bool _itemsChanged;
        private readonly Queue<(string Label, Func<bool> Step)> _steps = new Queue<(string, Func<bool>)>();
        private int _loaded;
        /// <summary>
        /// Time at which Update may call Check again; Wake resets it to zero.
        /// </summary>
        private float _nextCheck;
        private Stopwatch _watch;

        // Erzwingt die nächste Prüfung schon im kommenden Frame.
        internal void Wake()
        {
            _nextCheck = 0;
        }

        private void Update()
        {
            if(!AirportLayout.InAirport)
            {
                // Abort runs only when work is pending, so idle frames outside the airport cost
                // nothing.
                if(_steps.Count > 0 || _parse != null) Abort();
                return;
            }
            // Queued steps come first, then polling the parse task, and only an idle runner
            // reaches the two-second throttle.
            if(_steps.Count > 0) { RunSome(); return; }
            if(_parse != null) { if(_parse.IsCompleted) Parsed(); return; }
            if(Time.realtimeSinceStartup < _nextCheck) return;
            _nextCheck = Time.realtimeSinceStartup + 2;
            try { Check(); }
            catch(Exception e) { Plugin.Log.LogWarning("[Forge] Vorladen: " + e.Message); _doneKey = _runKey; }
        }

        private void Check()
        {
            if(!Plugin.Enabled.Value || !LaunchPlan.UsesForge) return;
            bool play = LaunchPlan.Mode != "edit";
            string path = AssetPreload.ResolveMapPath();
            // For a 2048-byte map file, the key ends in "|2048:" plus its write ticks, so saving
            // the map changes the key and starts a new preload.
            string key = (play ? "play|" : "edit|") + path + "|" + Stamp(path);
            if(key == _doneKey) return;
            _runKey = key;
            // A folder path is kept as it is; a file path is reduced to its containing folder.
            _dir = path == null ? null : Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            _play = play;
            if(!play) { Plan(null); return; } // Editor: ganze Bibliothek.
            // Play mode without a map has nothing to plan, so the key is marked done at once.
            if(path == null) { _doneKey = key; return; }
            string file = path;
            // Die Karte wird auf eigenem Faden gelesen.
            _parse = Task.Run(() => MapLoader.TryLoad(file, out PeakMap m, out _) ? MapNeeds.Of(m) : null);
        }

        // Stempel einer Datei oder eines Ordners: Größe und Änderungszeit.
        private static string Stamp(string path)
        {
            try
            {
                if(string.IsNullOrEmpty(path)) return "";
                // For a folder, the stamp comes from the map.json inside it.
                var f = new FileInfo(Directory.Exists(path) ? Path.Combine(path, "map.json") : path);
                return f.Exists ? f.Length + ":" + f.LastWriteTimeUtc.Ticks : "";
            } catch { return ""; }
        }

        private void Parsed()
        {
            MapNeeds needs = null;
            // Result rethrows a task failure wrapped in another exception, which is why the log
            // uses InnerException.
            try { needs = _parse.Result; }
            catch(Exception e) { Plugin.Log.LogWarning("[Forge] Vorladen: Karte nicht lesbar – " + (e.InnerException ?? e).Message); }
            _parse = null;
            if(needs == null) { _doneKey = _runKey; return; }
            Plan(needs);
        }

        private void Plan(MapNeeds needs)
        {
            _steps.Clear();
            _loaded = 0;
            _itemsChanged = false;
            _watch = Stopwatch.StartNew();
            foreach((string content, string file) in AssetLibrary.PlanBundles(_dir, needs))
            {   string c = content, f = file;
                _steps.Enqueue(("Bundle " + c, () => AssetLibrary.LoadBundle(c, f))); }
            foreach((string id, string pkg, string file) m in ModelLibrary.Plan(_dir, needs?.Models))
            { var q = m;
              _steps.Enqueue(("Modell " + q.id, () => ModelLibrary.LoadPlanned(q))); }
            foreach(CustomItems.Planned p in CustomItems.Plan(_dir, needs?.Items))
            {   CustomItems.Planned q = p;
                // Records whether any item load reported a change, so CustomItems.Changed runs
                // once at the end rather than per item.
                _steps.Enqueue(("Item " + q.Def.Id, () => { bool c = CustomItems.LoadPlanned(q); _itemsChanged |= c; return c; })); }
            // An empty plan finishes immediately, so the key is still marked done.
            if(_steps.Count == 0) Finish();
        }

        private void RunSome()
        {
            var sw = Stopwatch.StartNew();
            while(_steps.Count > 0)
            {
                var (label, step) = _steps.Dequeue();
                bool done = false;
                try
                {   using(MapNeeds.Assume(_play)) done = step(); }
                catch(Exception e) { Plugin.Log.LogWarning("[Forge] Vorladen (" + label + "): " + e.Message); }
                if(done) _loaded++;
                // Höchstens ein geladenes Asset je Frame.
                if(done) break;
                // Steps returning false keep running until the budget is spent; three such steps
                // of 1.5 ms each stop after the third, at 4.5 ms.
                if(sw.Elapsed.TotalMilliseconds > FrameBudgetMs) break;
            }
            if(_steps.Count == 0) Finish();
        }

        private void Finish()
        {
            if(_itemsChanged) CustomItems.Changed();
            // EndPass is called by both Finish and Abort, so every pass is closed however it ends.
            string pass = TextureResolver.EndPass();
            _doneKey = _runKey;
            if(_loaded > 0)
                Plugin.Log.LogInfo("[Forge] Am Flughafen vorgeladen (" +
                    (_play ? "Spielmodus, Kartenbedarf" : "Editor, ganze Bibliothek") + "): " +
                    $"{_loaded} Asset(s) in {_watch.ElapsedMilliseconds} ms" +
                    (pass != null ? " – " + pass : "") + ".");
        }

        private void Abort()
        {
            if(_steps.Count > 0)
                Plugin.Log.LogInfo($"[Forge] Vorladen abgebrochen (Abflug): {_loaded} geladen, {_steps.Count} übrig – die lädt der Aufbau.");
            _steps.Clear();
            // The parse task is dropped without waiting, and its result is never read.
            _parse = null;
            if(_itemsChanged) CustomItems.Changed();
            _itemsChanged = false;
            TextureResolver.EndPass();
        }
    }
}
