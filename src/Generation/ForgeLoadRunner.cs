using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using LorviNex.Build;
using LorviNex.Net;
using LorviNex.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LorviNex.Generation
{
    /// <summary>
    /// Der Aufbau in Zeitscheiben: arbeitet einen Stapel von Schritten (<see cref="IEnumerator"/>) je Bild ab, bis das
    /// Budget verbraucht ist oder ein Schritt die Bildgrenze meldet, und ruft am Ende <c>MapHandler.InitializeMap()</c> auf.
    /// Während des Aufbaus laufen vSync, Bildratengrenze und Physik ausgesetzt; danach werden sie zurückgestellt.
    /// </summary>
    internal sealed class ForgeLoadRunner : MonoBehaviour
    {
        /// <summary>Größtes Budget je Zeitscheibe in Millisekunden.</summary>
        private const double MaxBudgetMs = 50.0;

        /// <summary>Faktor auf den geglätteten Abstand zwischen zwei Zeitscheiben.</summary>
        private const double OverheadFactor = 4.0;

        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private readonly Dictionary<Camera, int> _culled = new Dictionary<Camera, int>();
        private Camera[] _cams = new Camera[8];
        private bool _running;
        /// <summary>
        /// Während des Abschlusses darf <see cref="Abort(string)"/> – etwa ausgelöst durch einen Szenenwechsel aus
        /// <c>MapHandler.InitializeMap()</c> – den Abschluss nicht abbrechen.
        /// </summary>
        private bool _finishing;
        private bool _failed;
        private bool _quitting;
        private int _scene;
        private int _mapId;
        private Random.State _random;
        private bool _savedRunInBackground;
        private int _savedVSync;
        private int _savedFrameRate;
        private SimulationMode _savedSim;
        private int _updateFrame = -1;
        private int _frozenFrame = -1;
        private bool _hideLogged;

        // Messung der Zeitscheiben und Budget.
        private long _lastSliceEnd;
        private double _budgetMs;
        private double _overheadEma;
        private bool _progressErrorLogged;
        private bool _tickErrorLogged;
        private bool _inBegin;

        internal static ForgeLoadRunner Instance { get; private set; }

        /// <summary>
        /// Die aufbauende Kartenseite ist nicht mehr die gerade gültige: läuft der Aufbau, ist sie stale, sobald ein
        /// anderer <see cref="MapHandler"/> aktiv ist.
        /// </summary>
        internal bool IsStale => _running && _mapId != 0 && CurrentMapId() != _mapId;

        private void Awake()
        {
            // Nur eine Instanz führt den Takt.
            if (Instance != null && Instance != this)
            {
                // Only this component is destroyed, not its GameObject.
                Destroy(this);
                return;
            }

            Instance = this;
            // Quitting is tracked so that OnDisable during application shutdown does not run an
            // abort.
            Application.quitting += OnQuitting;
        }

        private void OnQuitting()
        {
            _quitting = true;
        }

        private void OnEnable()
        {
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            if (_running && !_quitting)
            {
                Abort("Treiber abgeschaltet");
            }
        }

        private void OnDestroy()
        {
            Application.quitting -= OnQuitting;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnSceneUnloaded(Scene scene)
        {
            if (_running && scene.handle == _scene)
            {
                Abort("Szene entladen");
            }
        }

        /// <summary>Neue Karte wird aufgebaut – ein laufender Aufbau wird zuvor abgebrochen.</summary>
        internal void Begin(IEnumerator root)
        {
            if (root == null)
            {
                Plugin.Log.LogWarning("[Forge/Load] Zeitscheiben-Aufbau ohne Schritte angefordert – nichts zu tun.");
                return;
            }

            // Only one build at a time: a running one is aborted and its settings are restored
            // before the new Setup saves them again, so the saved values are the real pre-build
            // ones.
            if (_running)
            {
                Abort("neuer Aufbau beginnt");
            }
            try
            {
                Setup();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Forge/Load] Zeitscheiben-Aufbau vorbereiten fehlgeschlagen – es wird synchron gebaut: " + e);

                try
                {
                    // Undoes whatever part of Setup already took effect; any failure here is
                    // swallowed so the warning above stays the reported cause.
                    Restore();
                }
                catch
                {
                }

                _running = false;
                return;
            }

            // Drops any leftover steps before the new root is pushed.
            _stack.Clear();
            _stack.Push(root);
            _running = true;

            // Die erste Zeitscheibe direkt hier; spätere Scheiben bleiben Sache des Takts.
            _inBegin = true;
            try
            {
                Slice();
            }
            finally
            {
                _inBegin = false;
            }
        }

        /// <summary>Bricht einen laufenden Aufbau ab und stellt die Einstellungen zurück.</summary>
        internal void Abort(string reason)
        {
            // Ignored while finishing, because InitializeMap may unload the scene and must not
            // tear down its own completion. Also a no-op when nothing is running and ForgeLoad is
            // not busy, so repeated aborts are harmless.
            if (_finishing || (!_running && !ForgeLoad.Busy))
            {
                return;
            }
            // Cleared before disposing steps, so anything triggered during disposal sees no
            // running build.
            _running = false;

            // Die offenen Schritte werden unter der Zufallszahlenreihe des Aufbaus beendet.
            Random.State prior = Random.state;
            // Counted before DisposeAll empties the stack, for the log line below.
            int count = _stack.Count;
            try
            {
                // Dispose may run finally blocks in the steps; they draw from the build's
                // sequence, not the outside one.
                Random.state = _random;
                DisposeAll();
            }
            finally
            {
                Random.state = prior;
            }

            ForgeLoad.PassThrough = false;
            ForgeLoad.Deferred = false;
            Restore();
            try
            {
                AirportPatch.LoadPriority.Restore();
            }
            catch
            {
            }
            Plugin.Log.LogWarning(
                $"[Forge/Load] Aufbau abgebrochen ({reason}) nach {ForgeLoad.Frames} Bildern – {count} offene Schritte beendet, " +
                $"Einstellungen zurück, InitializeMap entfällt.");
            // The second argument marks this as an abort; InitializeMap is never called on this
            // path.
            ForgeLoad.EndSession(false, true);
        }

        private void Update()
        {
            if (_running)
            {
                // Wurde in diesem Bild schon über FrozenTick geschnitten, nicht ein zweites Mal.
                if (_frozenFrame == Time.frameCount)
                {
                    return;
                }

                _updateFrame = Time.frameCount;
                Slice();
                return;
            }

            TickHost();
        }

        /// <summary>
        /// Takt bei eingefrorener Welt (<see cref="WorldFreeze"/>): setzt eine offene Scheibe fort, sofern in diesem Bild
        /// noch nicht über <see cref="Update"/> geschnitten wurde, und hält das Deckbild am Laufen.
        /// </summary>
        private void FrozenTick()
        {
            // Mirrors the guard in Update: slices only if Update has not already sliced this
            // frame.
            if (_running && _updateFrame != Time.frameCount)
            {
                _frozenFrame = Time.frameCount;
                Slice();
            }

            LoadOverlay.FrozenTick();
        }

        /// <summary>
        /// Eine Zeitscheibe: Schritte abarbeiten bis das Budget verbraucht ist oder ein Schritt die Bild-Grenze meldet.
        /// </summary>
        private void Slice()
        {
            // A different or missing MapHandler means the scene moved on, so the build is aborted
            // instead of building into a dead map.
            if (IsStale || Singleton<MapHandler>.Instance == null)
            {
                Abort("Szenenwechsel");
                return;
            }

            // In der ersten Zeitscheibe steht _lastSliceEnd noch auf 0; das Budget bleibt dann beim Ausgangswert.
            long t0 = Stopwatch.GetTimestamp();
            double sinceLast = 0.0;
            if (_lastSliceEnd != 0)
            {
                sinceLast = ToMs(t0 - _lastSliceEnd);
                // Das Budget folgt dem geglätteten Abstand zwischen zwei Zeitscheiben, zwischen Zielwert und Obergrenze.
                _overheadEma = _overheadEma <= 0.0 ? sinceLast : (_overheadEma * 0.8) + (sinceLast * 0.2);
                double target = ForgeLoad.SliceTargetMs;
                double limit = Math.Max(target, MaxBudgetMs);
                // Budget is four times the smoothed gap, clamped to [target, max(target, 50)].
                // Example: target 8 ms and EMA 5 ms give 20 ms; EMA 15 ms gives 50 ms rather than
                // 60 ms.
                _budgetMs = Math.Max(target, Math.Min(limit, OverheadFactor * _overheadEma));
            }

            // Converts the millisecond budget into Stopwatch ticks so the loop compares raw
            // timestamps. Example: 20 ms at a frequency of 10,000,000 gives 200,000 ticks.
            long budgetTicks = (long)(_budgetMs * Stopwatch.Frequency / 1000.0);
            string atStart = ForgeLoad.Where;
            bool finished = false;
            // The build keeps its own random sequence across slices: the outside state is parked
            // here and restored in finally, so other code running between frames neither disturbs
            // nor is disturbed by the build's draws.
            Random.State outsideState = Random.state;
            Random.state = _random;
            try
            {
                Physics.simulationMode = SimulationMode.Script;
                while (true)
                {
                    if (_stack.Count == 0)
                    {
                        finished = true;
                        break;
                    }

                    IEnumerator top = _stack.Peek();
                    // A finished step is popped and disposed, and the loop resumes its parent in
                    // the same slice.
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                        DisposeQuiet(top);
                        continue;
                    }

                    object yielded = top.Current;

                    // Unterschritte laufen in derselben Zeitscheibe weiter.
                    if (yielded is IEnumerator sub)
                    {
                        _stack.Push(sub);
                        continue;
                    }

                    // Außerhalb eines atomaren Abschnitts endet die Scheibe an der Bildgrenze oder bei verbrauchtem Budget.
                    if (ForgeLoad.Atomic <= 0 && (ReferenceEquals(yielded, ForgeLoad.Frame) || Stopwatch.GetTimestamp() - t0 >= budgetTicks))
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the build as finished-but-failed; Finish still runs and
                // reports success false.
                _failed = true;
                finished = true;
                Plugin.Log.LogError("[Forge] Aufbau fehlgeschlagen: " + e);
                DisposeAll();
            }
            finally
            {
                // Saved before restoring the outside state, so the next slice continues the same
                // sequence.
                _random = Random.state;
                Random.state = outsideState;
                try
                {
                    // Reasserted after every slice, including the failure path, so physics stays
                    // script-driven between slices.
                    Physics.simulationMode = SimulationMode.Script;
                }
                catch
                {
                }
            }

            ForgeLoad.NoteSlice(ToMs(Stopwatch.GetTimestamp() - t0), sinceLast, _budgetMs, atStart);
            try
            {
                // Runs after every slice, also after a failure, so the connection gets serviced at
                // least once per frame while the main thread is busy.
                NetKeepAlive.Pump(false);
            }
            catch
            {
            }

            try
            {
                LoadSync.PublishProgress();
            }
            catch (Exception e)
            {
                // Ein Fehler im Anzeigeweg bricht den Aufbau nicht ab, wird aber einmal protokolliert.
                if (!_progressErrorLogged)
                {
                    _progressErrorLogged = true;
                    Plugin.Log.LogWarning("[Forge/Load] Fortschritt melden (pmf.load): " + e.Message);
                }
            }

            if (finished)
            {
                // Begin runs the first slice itself; if everything completes there, Finish is left
                // to the next Update, which then finds an empty stack and finishes.
                if (_inBegin)
                {
                    // Der Abschluss folgt im nächsten Takt.
                    return;
                }

                Finish();
                return;
            }

            if (ForgeLoad.FreezeWorld)
            {
                // The world is frozen or released each slice, following ForgeLoad.FreezeWorld as
                // it currently stands.
                WorldFreeze.Enter(FrozenTick);
            }
            else
            {
                WorldFreeze.Leave("Suche fertig");
            }

            ApplyHideWorld();
            // Taken at the end of the slice so the next slice measures the gap between slices,
            // that is, frame overhead plus other work, not its own run time.
            _lastSliceEnd = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Schließt den Aufbau ab: <c>MapHandler.InitializeMap()</c> im Durchlass, danach Einstellungen zurück und Sitzungsende
        /// (<see cref="ForgeLoad.EndSession"/>), auch auf dem Ausnahmeweg.
        /// </summary>
        private void Finish()
        {
            // _running is cleared first, so Update stops slicing. _finishing stays set until the
            // finally block, so aborts raised during InitializeMap are ignored.
            _running = false;
            _finishing = true;
            bool success = !_failed;
            // InitializeMap continues the build's random sequence, so the result is consistent
            // with the generated steps.
            Random.state = _random;
            // PassThrough is set only around this call and is always cleared in finally.
            ForgeLoad.PassThrough = true;
            try
            {
                if (Singleton<MapHandler>.Instance != null)
                {
                    MapHandler.InitializeMap();
                }
                else
                {
                    Plugin.Log.LogWarning("[Forge/Load] Kein MapHandler mehr – InitializeMap entfällt.");
                }
            }
            catch (Exception e)
            {
                success = false;
                Plugin.Log.LogError("[Forge/Load] InitializeMap im Durchlass: " + e);
            }
            finally
            {
                ForgeLoad.PassThrough = false;
                ForgeLoad.Deferred = false;
                Restore();
                _finishing = false;
                ForgeLoad.EndSession(success, false);
            }
        }

        /// <summary>Einstellungen sichern und für den Aufbau umstellen (<see cref="Begin(IEnumerator)"/>).</summary>
        private void Setup()
        {
            // Scene handle and MapHandler id are recorded so OnSceneUnloaded and IsStale can
            // detect that the build lost its target.
            _scene = SceneManager.GetActiveScene().handle;
            _mapId = CurrentMapId();
            _failed = false;
            _random = Random.state;
            _lastSliceEnd = 0;
            _overheadEma = 0.0;
            // Until a second slice has measured a gap, the budget is the target value.
            _budgetMs = ForgeLoad.SliceTargetMs;
            _hideLogged = false;
            _savedRunInBackground = Application.runInBackground;
            _savedVSync = QualitySettings.vSyncCount;
            _savedFrameRate = Application.targetFrameRate;
            _savedSim = Physics.simulationMode;
            ForgeLoad.Busy = true;
            ForgeLoad.BeginSession(true);

            // Keine Bildratengrenze: der Takt darf so schnell laufen, wie das Budget es erlaubt.
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Keine Physik während des Aufbaus.
            Physics.simulationMode = SimulationMode.Script;
            NetKeepAlive.Begin();
            ApplyHideWorld();
            Plugin.Log.LogInfo(
                $"[Forge/Load] Aufbau in Zeitscheiben: Ziel {_budgetMs:0} ms je Bild (bis {Math.Max(_budgetMs, MaxBudgetMs):0} ms), " +
                $"VSync {_savedVSync}→0, FPS-Grenze {_savedFrameRate}→keine, Physik {_savedSim}→Script, im Hintergrund weiter, " +
                $"Welt verbergen {(ForgeLoad.HideWorld == null || ForgeLoad.HideWorld.Value ? "an" : "aus")}.");
        }

        /// <summary>Die Einstellungen wie vor dem Aufbau (<see cref="Setup"/>).</summary>
        private void Restore()
        {
            ForgeLoad.FreezeWorld = false;
            WorldFreeze.Leave("Aufbau vorbei");
            RestoreCameras();
            try
            {
                Physics.simulationMode = _savedSim;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Load] Physikmodus zurück: " + e.Message);
            }

            // vSync und Bildratengrenze nur zurücknehmen, wenn sie noch auf dem Wert des Aufbaus stehen.
            try
            {
                // Restored only where the value is still what Setup set, so a change made by
                // someone else during the build wins.
                if (QualitySettings.vSyncCount == 0)
                {
                    QualitySettings.vSyncCount = _savedVSync;
                }
            }
            catch
            {
            }

            try
            {
                if (Application.targetFrameRate == -1)
                {
                    Application.targetFrameRate = _savedFrameRate;
                }
            }
            catch
            {
            }

            try
            {
                NetKeepAlive.End();
            }
            catch
            {
            }

            try
            {
                Application.runInBackground = _savedRunInBackground;
            }
            catch
            {
            }

            // InBuild should already be false here; it is forced off so later code does not treat
            // the game as still building.
            if (RuntimeGenerator.InBuild)
            {
                Plugin.Log.LogWarning("[Forge/Load] RuntimeGenerator.InBuild stand nach dem Aufbau noch – zurückgesetzt.");
                RuntimeGenerator.InBuild = false;
            }

            ForgeLoad.Busy = false;
        }

        private void DisposeAll()
        {
            while (_stack.Count > 0)
            {
                DisposeQuiet(_stack.Pop());
            }
        }

        private static void DisposeQuiet(IEnumerator e)
        {
            try
            {
                (e as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge/Load] Schritt beenden (Dispose): " + ex.Message);
            }
        }

        private static int CurrentMapId()
        {
            MapHandler h = Singleton<MapHandler>.Instance;
            return h != null ? h.GetInstanceID() : 0;
        }

        private static double ToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>Die Welt-Kameras während des Aufbaus stummschalten – siehe <see cref="ForgeLoad.HideWorld"/>; nur, solange das Deckbild zu sehen ist (<see cref="LoadingScreenCovers"/>).</summary>
        private void ApplyHideWorld()
        {
            try
            {
                if (ForgeLoad.HideWorld != null && !ForgeLoad.HideWorld.Value)
                {
                    RestoreCameras();
                    return;
                }

                if (!LoadingScreenCovers(out Transform screenRoot))
                {
                    // Kein Deckbild zu sehen: die Kameras wieder zeichnen lassen.
                    RestoreCameras();
                    return;
                }

                int total = Camera.allCamerasCount;
                if (total <= 0)
                {
                    return;
                }

                if (_cams.Length < total)
                {
                    // The buffer grows at least to the camera count, and at least doubles, so
                    // repeated small growth reallocates rarely. Example: length 8 with 9 cameras
                    // gives 16.
                    _cams = new Camera[Math.Max(total, _cams.Length * 2)];
                }

                total = Camera.GetAllCameras(_cams);
                for (int i = 0; i < total; i++)
                {
                    Camera cam = _cams[i];
                    // The slot is cleared so the reused buffer holds no camera references between
                    // calls.
                    _cams[i] = null;
                    // Cameras already muted are skipped, so their stored mask is never overwritten
                    // with 0. Cameras already at 0 are left alone, so restoring never turns on a
                    // camera that was off.
                    if (cam == null || _culled.ContainsKey(cam) || cam.cullingMask == 0)
                    {
                        continue;
                    }

                    // Die Kameras des Deckbilds zeichnen weiter.
                    if (screenRoot != null && cam.transform.IsChildOf(screenRoot))
                    {
                        continue;
                    }

                    _culled[cam] = cam.cullingMask;
                    cam.cullingMask = 0;
                }

                if (!_hideLogged && _culled.Count > 0)
                {
                    _hideLogged = true;
                    Plugin.Trace($"[Forge/Load] Welt verborgen: {_culled.Count} Kamera(s) zeichnen während des Aufbaus nichts.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Load] Welt verbergen: " + e.Message);
                RestoreCameras();
            }
        }

        private void RestoreCameras()
        {
            if (_culled.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<Camera, int> kv in _culled)
            {
                Camera c = kv.Key;
                if (c == null)
                {
                    continue;
                }

                try
                {
                    // Der gemerkte Wert kommt nur zurück, wo noch 0 steht.
                    if (c.cullingMask == 0)
                    {
                        c.cullingMask = kv.Value;
                    }
                }
                catch
                {
                }
            }

            _culled.Clear();
        }

        /// <summary>Ist das Deckbild gerade zu sehen (Ladevorgang läuft, Leinwand aktiv, voll eingeblendet)?</summary>
        private static bool LoadingScreenCovers(out Transform screenRoot)
        {
            screenRoot = null;
            if (!LoadingScreenHandler.loading)
            {
                return false;
            }

            LoadingScreenHandler h = RetrievableResourceSingleton<LoadingScreenHandler>.GetInstanceWithoutCreating();
            LoadingScreen ls = h != null ? h._lastActiveLoadingScreen : null;
            if (ls == null)
            {
                return false;
            }

            screenRoot = ls.transform;
            if (ls.canvas != null && !ls.canvas.enabled)
            {
                return false;
            }

            // The screen only counts as covering when the group is fully faded in, at 0.99 or
            // more; during a fade the world cameras keep drawing. A missing group counts as
            // covering.
            return ls.group == null || ls.group.alpha >= 0.99f;
        }

        /// <summary>
        /// Der Host-Takt des gemeinsamen Starts (<see cref="LoadSync"/>), solange kein Aufbau läuft und
        /// <see cref="ForgeLoad.ShouldTickHost"/> es verlangt.
        /// </summary>
        private void TickHost()
        {
            if (!ForgeLoad.ShouldTickHost())
            {
                return;
            }

            try
            {
                LoadSync.HostTick();
            }
            catch (Exception e)
            {
                // Ein Fehler im Takt wird einmal gemeldet.
                if (!_tickErrorLogged)
                {
                    _tickErrorLogged = true;
                    Plugin.Log.LogError("[Forge/Load] Gemeinsamer Start (LoadSync.HostTick): " + e);
                }
            }
        }
    }
}
