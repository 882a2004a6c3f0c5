/*
 * Runs the light-field bake for the map open in the editor and exposes its progress, status and a
 * cached status-line text. Start checks eligibility, derives the grid and light key through
 * GridAndKey, bumps a generation counter and launches Routine as a coroutine on the plugin.
 * Routine drives the GPU bake steps, saves the result on a worker task, reapplies the light if the
 * same map is still open, and always ends in Finish. OnSaved calls Start only when the stored
 * head's key differs from a freshly computed key. StateText compares that stored head with a key
 * computed on a background task and caches the resulting text until its inputs change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Configuration;
using LorviNex.Editor;
using LorviNex.Format;
using Unity.Mathematics;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Backen der Lichtfelder als editier-baren Vorgang: Knöpfe, Fortschritt, Statuszeile, Backen beim
    /// Sichern. GPU-Backen und Speichern/Laden werden hier nur aufgerufen.
    /// Backt nur WER die Karte von Grund auf gemacht hat: eine Karte aus einem Paket oder Download
    /// trägt das Backen an Bord.
    /// </summary>
    internal static class LightBakeService
    {
        /// <summary>
        /// Incremented by each Start; a running Routine compares its captured copy against it to
        /// notice that it was superseded, and Finish uses it to turn an outdated success into an
        /// abort.
        /// </summary>
        private static int _generation;

        // Einstellungen ueber BepInEx, beim ersten Zugriff gebunden; solange das Plugin fehlt, gelten
        // die Standardwerte.
        private static ConfigEntry<bool> _bakeOnSave;
        private static ConfigEntry<int> _rays;
        /// <summary>
        /// Set only once a config object exists, so calls made before the plugin is up keep
        /// retrying on later accesses.
        /// </summary>
        private static bool _configDone;

        /// <summary>
        /// One-entry cache for FromPackageCached: the folder last checked and its verdict.
        /// </summary>
        private static string _pkgDir;
        private static bool _pkgResult;

        /// <summary>
        /// True from a successful Start until Finish; Start and OnSaved refuse to begin a second
        /// run while it is set.
        /// </summary>
        internal static bool Running { get; private set; }
        /// <summary>
        /// Runs from 0 to 0.97 during the GPU steps, then becomes 1 on success or 0 on failure.
        /// </summary>
        internal static float Progress { get; private set; }
        internal static string Status { get; private set; }
        internal static string LastError { get; private set; }

        private static void EnsureConfig()
        {
            if (_configDone)
                return;
            var config = Plugin.Instance != null ? Plugin.Instance.Config : null;
            if (config == null)
                return;
            // Marked done before binding, so a Bind that throws is not retried; the entries stay
            // null and the getters fall back to their defaults.
            _configDone = true;
            try
            {
                _bakeOnSave = config.Bind("Light", "BakeOnSave", true,
                    "Licht beim Speichern einer eigenen Karte backen (Grafikkarte mit Raytracing, im " +
                    "Hintergrund), wenn es seit dem letzten Backen veraltet ist. Das Ergebnis reist als " +
                    "cache/light.pmfc mit der Karte – Spieler laden es nur.");
                _rays = config.Bind("Light", "BakeRays", 256,
                    "Strahlen je Voxel beim Backen (Vanilla 256; mehr = ruhiger, länger).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge] Licht backen: Einstellungen nicht gebunden: " + e.Message);
            }
        }

        internal static bool BakeOnSave
        {
            get
            {
                EnsureConfig();
                // An unbound entry counts as the default, which is on.
                return _bakeOnSave == null || _bakeOnSave.Value;
            }
            set
            {
                EnsureConfig();
                // Without a bound entry the new value is dropped and the getter keeps returning
                // true.
                if (_bakeOnSave != null)
                    _bakeOnSave.Value = value;
            }
        }

        internal static int Rays
        {
            get
            {
                EnsureConfig();
                // Out-of-range values are clamped, e.g. 2000 becomes 1024 and 4 becomes 8; unbound
                // means 256.
                return _rays == null ? 256 : Mathf.Clamp(_rays.Value, 8, 1024);
            }
        }

        /// <summary>
        /// Checks run in order: empty folder, map from a package, then GPU support; each path sets
        /// why, the last one through LightBakeGpu.Supported.
        /// </summary>
        internal static bool CanBakeHere(string mapDir, out string why, string backend = null)
        {
            if (string.IsNullOrEmpty(mapDir))
            {
                why = Loc.Tr("Kein Kartenordner.", "No map folder.");
                return false;
            }
            if (FromPackageCached(mapDir))
            {
                why = Loc.Tr("Karte aus einem Paket/Download – nur der Ersteller backt.",
                    "Map from a package/download – only its creator bakes.");
                return false;
            }
            return LightBakeGpu.Supported(out why, backend);
        }

        // Das Paket-Urteil wird je Kartenordner eine Sekunde lang vorgehalten.
        private static float _pkgAt = -10f;
        private static bool FromPackageCached(string mapDir)
        {
            // Reuses the verdict for the same folder within one second; _pkgAt starts at -10 so
            // the first call always queries ScatterCache.
            if (_pkgDir == mapDir && Time.unscaledTime - _pkgAt <= 1f)
                return _pkgResult;
            _pkgResult = ScatterCache.FromPackage(mapDir);
            _pkgDir = mapDir;
            _pkgAt = Time.unscaledTime;
            return _pkgResult;
        }

        // Das Raster der Karte samt Licht-Schlüssel – gemeinsam für Backen und Statuszeile.
        internal static bool GridAndKey(PeakMap map, out int3 res, out Vector3 origin, out float spacing, out string key,
            Dictionary<string, string> parts = null, LightStore.SceneInfo scene = null)
        {
            key = null;
            // Without an own grid the key stays null and the result is false.
            if (!LightVolumeExtender.OwnGrid(map, out res, out origin, out spacing))
                return false;
            // The scene defaults to the current one; parts, when given, receives the raw key
            // components that StateText later compares.
            key = LightStore.KeyOf(map, res, origin, spacing, scene ?? LightStore.Scene(), parts);
            return key != null;
        }

        // ---- nach jedem Speichern: Licht backen wenn es veraltet ist ----
        internal static void OnSaved(PeakMap map, string mapDir)
        {
            try
            {
                // Cheap checks come first; the reason from CanBakeHere is discarded because a save
                // must not show a bake refusal.
                if (!BakeOnSave || Running || !CanBakeHere(mapDir, out _))
                    return;
                string key;
                if (!GridAndKey(map, out _, out _, out _, out key))
                    return;
                var have = LightStore.Head(mapDir);
                // An up-to-date stored key means nothing is baked on this save.
                if (have != null && have.Key == key)
                    return; // stimmt schon – Laden setzt es ein
                Start(map, mapDir, Loc.Tr("beim Speichern", "on save"));
            }
            catch (Exception e)
            {
                // Errors are logged instead of thrown so the save that triggered this is not
                // disturbed.
                Plugin.Log.LogWarning("[Forge] Licht backen nach dem Speichern: " + e.Message);
            }
        }

        // ---- Backen ----
        internal static bool Start(PeakMap map, string mapDir, string reason, string backend = null)
        {
            if (Running)
            {
                // A refused start only updates Status; the running bake keeps its state.
                Status = Loc.Tr("Licht wird schon gebacken …", "Lighting is already being baked …");
                return false;
            }
            if (!CanBakeHere(mapDir, out string why, backend))
            {
                Status = why;
                return false;
            }
            if (Plugin.Instance == null)
            {
                Status = "Plugin fehlt";
                return false;
            }
            // Ohne fertiges Himmelsfeld wird zuerst der Himmel gebacken, sofern die Karte es nicht abschaltet.
            if (!ForgeSkyField.Ready)
            {
                // A missing SkyBake setting counts as enabled.
                if (map.Base?.SkyBake ?? true)
                    LightVolumeExtender.BakeSky(map);
            }
            var parts = new Dictionary<string, string>();
            // Parts and scene are taken once so the key and the game text below describe the same
            // scene.
            var scene = LightStore.Scene();
            if (!GridAndKey(map, out int3 res, out Vector3 origin, out float spacing, out string key,
                parts, scene))
            {
                Status = Loc.Tr(
                    "Licht backen: Diese Karte hat keine eigene Spielfläche (kein Gelände, keine Objekte).",
                    "Bake lighting: this map has no play area of its own (no terrain, no objects).");
                return false;
            }
            // The game text is recorded only when the key actually contains a game component.
            string game = parts.ContainsKey("game") ? scene.Text : null;
            // The new generation is taken before Running is set, so any older Routine still in
            // flight now sees itself as superseded.
            int generation = ++_generation;
            Running = true;
            Progress = 0f;
            LastError = null;
            Status = Loc.Tr("Licht backen …", "Baking lighting …");
            Plugin.Log.LogInfo($"[Forge] Licht backen ({reason}): {res.x}×{res.y}×{res.z} Voxel à " +
                $"{spacing:0.##} m, {Rays} Strahlen, Schlüssel {key}" +
                (game != null ? $" (Vanilla-Etappen: Spiel/Biome {game})." : "."));
            // Rays is passed by value, so changing the setting during a run does not affect it.
            Plugin.Instance.StartCoroutine(Routine(map, mapDir, res, origin, spacing, key, parts, game,
                Rays, generation, backend));
            return true;
        }

        // ---- Statuszeile der Lichtreihe ----
        // Der Schluessel wird in einem Hintergrundlauf berechnet; bis dahin zeigt die Zeile „prüfe …“.
        internal static string StateText(PeakMap map, string mapDir, out bool stale)
        {
            // Starts from the last cached staleness; it is only refreshed after a new text is
            // remembered.
            stale = _stateStale;
            // While baking, the live bake status replaces the normal line.
            if (Running)
                return Status;
            var snap = EditorSession.LastSnapshot;
            long file = FileStamp(mapDir);
            // Tag/Ort hoechstens einmal je Sekunde abfragen.
            if (_scene == null || Time.unscaledTime - _sceneAt > 1f)
            {
                _scene = LightStore.Scene();
                _sceneAt = Time.unscaledTime;
            }
            var scene = _scene;
            // The cached text is reused only if snapshot reference, folder, file stamp, language
            // version and scene text are all unchanged.
            if (_stateText != null && ReferenceEquals(snap, _stateSnap) && mapDir == _stateDir && _stateFile == file
                && _stateLoc == Loc.Version && _stateScene == scene.Text)
                return _stateText;

            if (!LightVolumeExtender.OwnGrid(map, out int3 res, out Vector3 origin, out float spacing))
            {
                // A map without its own grid is reported as stale with no key computed.
                Remember(snap, mapDir, file, scene.Text, Loc.Tr(
                    "keine eigene Spielfläche", "no play area of its own"), true);
                stale = true;
                return _stateText;
            }
            // The signature covers grid and scene, so a change to either starts a fresh key task
            // even for the same snapshot.
            string sig = $"{res.x}x{res.y}x{res.z}|{origin}|{spacing}|{scene.Text}";
            if (_keyTask == null || !ReferenceEquals(snap, _keySnap) || _gridSig != sig)
            {
                _keySnap = snap;
                _gridSig = sig;
                // The worker computes the key from the snapshot string rather than from the live
                // map.
                _keyTask = Task.Run(() =>
                {
                    var p = new Dictionary<string, string>();
                    var k = LightStore.KeyOfJson(snap, res, origin, spacing, scene, p);
                    return (k, p);
                });
            }
            if (!_keyTask.IsCompleted)
                return _stateText ?? Loc.Tr("prüfe …", "checking …");

            // A faulted or cancelled task yields a null key, which never matches the stored one,
            // so the line falls through to outdated.
            bool ok = _keyTask.Status == TaskStatus.RanToCompletion;
            string key = ok ? _keyTask.Result.k : null;
            var parts = ok ? _keyTask.Result.p : null;
            var have = LightStore.Head(mapDir);
            if (have == null)
            {
                Remember(snap, mapDir, file, scene.Text, Loc.Tr(
                    "nicht gebacken – Licht aus der Offenheit",
                    "not baked – lighting from openness"), true);
            }
            else if (key != null && have.Key == key)
            {
                // Sizes use 1048576 bytes per MB, e.g. 3145728 bytes shows as 3.0 MB.
                string lamps = have.Lamps > 0 ? Loc.Tr($" · {have.Lamps} Lampe(n)", $" · {have.Lamps} lamp(s)") : "";
                Remember(snap, mapDir, file, scene.Text, Loc.Tr(
                    $"aktuell · {have.Rays} Strahlen{lamps} · {have.Created} · {have.FileBytes / 1048576f:0.0} MB",
                    $"up to date · {have.Rays} rays{lamps} · {have.Created} · {have.FileBytes / 1048576f:0.0} MB"),
                    false);
            }
            else
            {
                // Names the components whose stored values differ from the freshly computed ones.
                string which = PartNames(LightStore.Changed(have.Parts, parts));
                Remember(snap, mapDir, file, scene.Text, Loc.Tr(
                    "veraltet – seit dem Backen (" + have.Created + ") geändert" +
                    (which.Length > 0 ? ": " + which : ""),
                    "outdated – changed since baking (" + have.Created + ")" +
                    (which.Length > 0 ? ": " + which : "")), true);
            }
            // Picks up the staleness just stored by Remember.
            stale = _stateStale;
            return _stateText;
        }

        private static long FileStamp(string mapDir)
        {
            // The write time is re-read at most every half second per folder; Finish resets
            // _fileAt to force a fresh read.
            if (_fileDir == mapDir && Time.unscaledTime - _fileAt <= 0.5f)
                return _fileStamp;
            string path = LightStore.PathOf(mapDir);
            // A missing path or file gives 0, so deleting the bake file still changes the stamp
            // and invalidates the cached text.
            _fileStamp = path != null && File.Exists(path) ? new FileInfo(path).LastWriteTimeUtc.Ticks : 0L;
            _fileDir = mapDir;
            _fileAt = Time.unscaledTime;
            return _fileStamp;
        }
        private static float _fileAt = -10f;

        // Rohe Schlüsselteile als lesbare Namen; mehrere Teile können denselben Namen tragen.
        private static string PartNames(string list)
        {
            if (string.IsNullOrEmpty(list))
                return "";
            var names = new List<string>();
            foreach (string p in list.Split(','))
            {
                string key = p.Trim();
                // Unknown components keep their raw name; "moves", "segments" and "copies" all map
                // to the same stages label.
                names.Add(key switch
                {
                    "terrain" => Loc.Tr("Gelände", "terrain"),
                    "rocks" => Loc.Tr("Felsmassen", "rock masses"),
                    "props" => Loc.Tr("Objekte", "objects"),
                    "scatters" => Loc.Tr("Flächen", "areas"),
                    "natives" => Loc.Tr("Insel-Objekte", "island objects"),
                    "moves" or "segments" or "copies" => Loc.Tr("Etappen", "stages"),
                    "biomes" => Loc.Tr("Biome", "biomes"),
                    "seed" => Loc.Tr("Saat", "seed"),
                    "grid" => Loc.Tr("Raster/Spielfläche", "grid/play area"),
                    "game" => Loc.Tr("Spielversion/Biom-Wahl der Vanilla-Etappen",
                        "game version/biome choice of the vanilla stages"),
                    "v" => Loc.Tr("Bake-Version des Mods", "mod bake version"),
                    _ => key
                });
            }
            // E.g. "moves, segments" yields a single stages entry.
            return string.Join(", ", new HashSet<string>(names)); // gleiche Namen nur einmal
        }

        /// <summary>
        /// Cache of the status line and the inputs it was computed from; _stateFile and _stateLoc
        /// start at -1 and _stateStale at true so nothing matches before the first computation.
        /// </summary>
        private static string _stateSnap, _stateDir, _stateScene, _stateText;
        private static long _stateFile = -1;
        private static int _stateLoc = -1;
        private static float _sceneAt = -10f;
        private static bool _stateStale = true;
        /// <summary>
        /// Background key computation returning both the key and its raw components.
        /// </summary>
        private static Task<(string k, Dictionary<string, string> p)> _keyTask;
        private static string _keySnap;
        private static string _gridSig;
        /// <summary>
        /// Refreshed by StateText at most once per second.
        /// </summary>
        private static LightStore.SceneInfo _scene;
        private static string _fileDir;
        private static long _fileStamp;

        /// <summary>
        /// Records every input that the cache check in StateText compares, including the language
        /// version, so a language switch rebuilds the text.
        /// </summary>
        private static void Remember(string snap, string dir, long file, string scene, string text, bool stale)
        {
            _stateSnap = snap;
            _stateDir = dir;
            _stateFile = file;
            _stateLoc = Loc.Version;
            _stateScene = scene;
            _stateText = text;
            _stateStale = stale;
        }

        private static IEnumerator Routine(PeakMap map, string mapDir, int3 res, Vector3 origin, float spacing,
            string key, Dictionary<string, string> parts, string game, int rays, int gen, string backend = null)
        {
            LightBakeGpu.Result result = null;
            string error = null;
            int shown = -1;
            // The cancel predicate stops the bake once a newer Start ran, the editor closed the
            // map, or another map was opened.
            yield return LightBakeGpu.BakeSteps(res, origin, spacing, rays, () =>
                gen != _generation || !EditorSession.HasMap || EditorSession.Map != map,
                p =>
                {
                    // E.g. p = 0.5 gives Progress 0.485 and status "50 %".
                    Progress = p * 0.97f; // die letzten Hundertstel sind das Speichern auf dem Worker
                    int pct = Mathf.FloorToInt(p * 100f);
                    // The status string is rebuilt only when the whole percent changes, not on
                    // every callback.
                    if (pct != shown)
                    {
                        shown = pct;
                        Status = Loc.Tr($"Licht backen … {pct} %", $"Baking lighting … {pct} %");
                    }
                },
                (r, e) => { result = r; error = e; }, backend);
            if (error != null || result == null)
            {
                // A missing result without an error message still ends the run as failed.
                Finish(gen, null, error ?? "kein Ergebnis");
                yield break;
            }
            // Key and parts are the ones computed at Start, so edits made during the bake leave
            // the saved file marked outdated.
            var data = new LightStore.Data
            {
                Key = key,
                Res = res,
                Origin = origin,
                Spacing = spacing,
                Rays = result.Rays,
                How = result.Backend,
                Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                Mod = "0.5.1",
                Ms = result.Ms,
                Renderers = result.Renderers,
                Sight = result.Sight,
                Parts = parts,
                Game = game,
                Lamps = result.Lamps,
                LampBricks = result.LampBricks,
                LampRgb = result.LampRgb,
                LampMax = result.LampMax
            };
            if (result.LampNote != null)
                Plugin.Log.LogWarning("[Forge] Licht backen: " + result.LampNote + ".");
            Status = Loc.Tr("Licht speichern …", "Saving lighting …");
            string saveError = null;
            // Averaging and saving run off the main thread; the coroutine only polls.
            var task = Task.Run(() =>
            {
                long s = 0;
                foreach (byte b in data.Sight)
                    s += b;
                // Mean of the sight bytes normalised to 0..1, e.g. bytes 255 and 0 give 0.5; an
                // empty array gives 0.
                data.MeanSight = data.Sight.Length > 0 ? (float)s / (255f * data.Sight.Length) : 0f;
                if (!LightStore.Save(mapDir, data, out string e))
                    saveError = e;
            });
            // Yields one frame at a time until the worker is done.
            while (!task.IsCompleted)
                yield return null;
            // An exception thrown inside the task is reported like a save error.
            if (task.Exception != null)
                saveError = task.Exception.GetBaseException().Message;
            if (saveError != null)
            {
                Finish(gen, null, "Speichern: " + saveError);
                yield break;
            }
            // Nur wenn die Karte noch offen ist – die Datei selbst liegt bereits.
            if (gen == _generation && EditorSession.HasMap && EditorSession.Map == map)
            {
                try
                {
                    LightVolumeExtender.Apply(map, bakeMissing: true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Forge] Licht einsetzen: " + e.Message);
                }
            }
            float mean = data.MeanSight;
            int glowing = data.LampBricks?.Length ?? 0;
            Plugin.Log.LogInfo($"[Forge] Licht gebacken: {res.x}×{res.y}×{res.z} Voxel, " +
                $"{result.Rays} Strahlen, {result.Renderers} Renderer ({result.Instances} Instanzen, " +
                $"{result.Skipped} übersprungen), {result.Lamps} Lampen eingerechnet " +
                $"({glowing} Ziegel Lampenlicht, hellster Anteil {result.LampMax:0.00}; " +
                $"{result.LampsOutside} außerhalb des Kastens, {result.LampsStripped} auf geräumten " +
                $"Etappen), mittlere Sicht {mean:0.00}, {result.Ms} ms GPU-Arbeit, Datei " +
                $"{data.FileBytes / 1024} KB (Format {data.Format}) → {LightStore.PathOf(mapDir)}");
            string lamps = result.Lamps > 0 ? $", {result.Lamps} Lampe(n)" : "";
            string lampsEn = result.Lamps > 0 ? $", {result.Lamps} lamp(s)" : "";
            // Success path: Finish gets the summary text and no error.
            Finish(gen, Loc.Tr($"Licht gebacken: {res.x}×{res.y}×{res.z} Voxel, {result.Rays} Strahlen" +
                $"{lamps}, {data.FileBytes / 1048576f:0.0} MB – reist mit der Karte.",
                $"Lighting baked: {res.x}×{res.y}×{res.z} voxels, {result.Rays} rays" +
                $"{lampsEn}, {data.FileBytes / 1048576f:0.0} MB – ships with the map."), null);
        }

        private static void Finish(int gen, string ok, string error)
        {
            // Ein neuerer Lauf hat diesen überholt – der Status gehört dem jüngsten.
            if (gen != _generation && error == null)
                error = "abgebrochen";
            Running = false;
            // Forces FileStamp to re-read the bake file on the next status query.
            _fileAt = -10f; // die Datei ist da (oder weg)
            Progress = error == null ? 1f : 0f;
            LastError = error;
            Status = error == null ? ok : Loc.Tr("Licht backen fehlgeschlagen: ", "Baking lighting failed: ") + error;
            if (error != null)
                Plugin.Log.LogWarning("[Forge] Licht backen: " + error);
            // The message stays 6 seconds on success and 10 on failure; failures of Say are
            // swallowed because the state above is already reset.
            try { EditorSession.Say(Status, error == null ? 6f : 10f, true); } catch { }
        }
    }
}
