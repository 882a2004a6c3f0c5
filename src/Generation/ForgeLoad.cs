/*
 * Tracks a map build that runs in time slices, so the loading screen can show a stage, a progress
 * bar and a remaining time, and decides whether spawn and loading screen are held back. A build
 * opens with BeginSession, announces stages through Stage, reports progress within a stage through
 * Step, and receives per-slice timings through NoteSlice. It closes with EndSession, which stores
 * the stage times, reports the map start, publishes progress to the room and raises Finished.
 * Progress comes from stage weights taken from the Plan table and passed through
 * LoadTimes.WeightOf for the current map key, and the remaining time is smoothed. Evaluate
 * combines the build hold and the host's wait for other players into one answer, with timeouts
 * tracked per MapHandler instance.
 */
using System.Diagnostics;
using HarmonyLib;
using LorviNex.Expedition;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using Zorro.Core;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using LorviNex.Launch;

namespace LorviNex.Generation
{
    /// <summary>
    /// Kartenaufbau in Zeitscheiben: Stufen, Fortschritt und Restzeit für den Ladebildschirm,
    /// dazu das Zurückhalten von Spawn und Ladebildschirm, bis die Karte gebaut ist und
    /// (im Mehrspieler) alle Mitspieler bereit sind.
    /// </summary>
    internal static class ForgeLoad
    {
        /// <summary>Zeitscheiben für den Aufbau (OFF = wie früher in einem Stück, Notschalter).</summary>
        internal static ConfigEntry<bool> Sliced;
        /// <summary>Während des Aufbaus zeichnet keine Kamera etwas, solange der Ladebildschirm alles verdeckt.</summary>
        internal static ConfigEntry<bool> HideWorld;
        /// <summary>Mehrspieler mit LorviNex: alle gemeinsam starten (nur der Host hält den Start zurück).</summary>
        internal static ConfigEntry<bool> StartTogether;
        /// <summary>Streuflächen ohne passenden Platzierungs-Cache in Zeitscheiben suchen.</summary>
        internal static ConfigEntry<bool> FreezeSearch;
        /// <summary>Rechenzeit je Scheibe in Millisekunden (Vorgabe 33 ≈ 30 Bilder/s; bei hoher Arbeitslast wächst sie, bis 50 ms).</summary>
        internal static ConfigEntry<int> SliceMs;
        /// <summary>Wie lange der Host nach seinem eigenen Aufbau höchstens auf langsamere Mitspieler wartet.</summary>
        internal static ConfigEntry<int> WaitTimeoutSec;
        /// <summary>Rettungsnetz: Spawn und Ladebildschirm werden höchstens so viele Sekunden zurückgehalten.</summary>
        internal static ConfigEntry<int> MaxHoldSeconds;

        /// <summary>Rückgabewert von Stage.</summary>
        internal static readonly object Frame = new object();

        // --- Einstieg ---------------------------------------------------------
        [PmfBoot(-50)]
        internal static void Boot(BootContext ctx)
        {
            // The config comes from the boot context if there is one, otherwise from the plugin's
            // own Config.
            ConfigFile configFile = (ctx != null) ? ctx.Config : null;
            if (configFile == null && Plugin.Instance != null) configFile = Plugin.Instance.Config;
            // Without a config every entry stays null, and each reader falls back to a default:
            // UseSlices becomes false (synchronous build), the slice target is 33 ms, the wait is
            // 120 s and the hold limit is 600 s.
            if (configFile != null)
            {
                Sliced = configFile.Bind("Load", "Sliced", true,
                    "Kartenaufbau in Zeitscheiben: Das Bild läuft weiter (Ladebildschirm mit Stufe, Fortschritt und Restzeit), Photon bleibt verbunden, Alt+Tab hält den Aufbau nicht an. Aus = wie früher in einem Stück (Notschalter). Die gebaute Welt ist in beiden Fällen dieselbe.");
                // BepInEx keeps the value in 5–200 through AcceptableValueRange, and SliceTargetMs
                // clamps to the same range again.
                SliceMs = configFile.Bind("Load", "SliceMs", 33,
                    new ConfigDescription(
                        "Rechenzeit je Bild beim Aufbau in Millisekunden (Vorgabe 33 ≈ 30 Bilder/s). Frisst das Zeichnen mehr als etwa ein Fünftel, wächst die Scheibe von selbst bis 50 ms. Kleiner = flüssigerer Ladebildschirm, größer = etwas kürzerer Aufbau.",
                        new AcceptableValueRange<int>(5, 200)));
                HideWorld = configFile.Bind("Load", "HideWorld", true,
                    "Während des Aufbaus zeichnen die Kameras nichts, solange der Ladebildschirm alles verdeckt – spart je Bild Zeit, vor allem auf schwächeren Rechnern. Danach ist alles wie vorher.");
                FreezeSearch = configFile.Bind("Load", "FreezeSearch", true,
                    "Streuflächen, die neu gesucht werden müssen (kein passender Platzierungs-Cache), in Zeitscheiben: Zwischen zwei Flächen wird ein Bild gezeichnet, während alle Spielskripte, Animation und Physik angehalten sind – der Ladebildschirm läuft weiter, die Welt bleibt dieselbe. Aus = die Suche läuft am Stück (das Bild steht dabei still).");
                StartTogether = configFile.Bind("Load", "StartTogether", true,
                    "Mehrspieler, gemeinsamer Start: Der Host hält seinen Charakter (und damit alle) zurück, bis jeder Mitspieler mit LorviNex die Karte fertig gebaut hat – höchstens WaitTimeoutSec nach seinem eigenen Aufbau. Eine Karte schaltet das mit startTogether=false ab. Solo wartet nie.");
                WaitTimeoutSec = configFile.Bind("Load", "WaitTimeoutSec", 120,
                    new ConfigDescription(
                        "Gemeinsamer Start: So viele Sekunden wartet der Host nach seinem eigenen Aufbau höchstens auf langsamere Mitspieler.",
                        new AcceptableValueRange<int>(0, 600)));
                // The lower bound of 60 means the max > 0 check in Evaluate is always true when
                // this entry is bound.
                MaxHoldSeconds = configFile.Bind("Load", "MaxHoldSeconds", 600,
                    new ConfigDescription(
                        "Rettungsnetz: Spawn und Ladebildschirm werden höchstens so viele Sekunden zurückgehalten (Aufbau und Warten zusammen). Danach läuft das Spiel weiter, auch wenn etwas hängt.",
                        new AcceptableValueRange<int>(60, 3600)));
            }
            else Plugin.Log.LogWarning("[Forge/Load] Keine Konfiguration – [Load] gilt mit Vorgaben, der Aufbau läuft synchron.");

            // The runner is attached to the context's host object, or else to the plugin's
            // GameObject. The implicit bool on Plugin.Instance also rejects a destroyed Unity
            // object.
            GameObject owner = ctx != null ? ctx.Host : null;
            if (owner == null && Plugin.Instance) owner = Plugin.Instance.gameObject;
            if (owner == null)
            {
                // Without a runner, ForgeLoadRunner.Instance stays unset, so UseSlices reports
                // false and callers build in one piece.
                Plugin.Log.LogWarning("[Forge/Load] Kein Plugin-Objekt – ohne Zeitscheiben-Treiber, der Aufbau läuft synchron.");
                return;
            }
            // Checking first keeps a repeated Boot from attaching a second runner.
            if (owner.GetComponent<ForgeLoadRunner>() == null) owner.AddComponent<ForgeLoadRunner>();
            // The trace shows the values in effect right now, using the same null-means-on
            // defaults as the readers.
            Plugin.Trace($"[Forge/Load] Treiber bereit: Zeitscheiben {(UseSlices ? "an" : "aus")}, Ziel {SliceTargetMs} ms, " +
                         $"Welt verbergen {(HideWorld == null || HideWorld.Value ? "an" : "aus")}, gemeinsamer Start " +
                         $"{(StartTogether == null || StartTogether.Value ? "an" : "aus")} (höchstens {WaitSeconds} s).");
        }

        /// <summary>Ein Aufbau läuft (hält Spawn und Ladebildschirm zurück).</summary>
        internal static bool Busy { get; set; }

        /// <summary>
        /// Atomic and FreezeWorld are reset to 0 and false in both BeginSession and EndSession.
        /// Deferred counts as a build hold in Evaluate.
        /// </summary>
        internal static int Atomic;
        internal static bool FreezeWorld;
        internal static bool PassThrough;
        internal static bool Deferred;

        /// <summary>Sitzung offen: Stufen, Zeiten, Zähler, Parameter der Zeitscheibe.</summary>
        static bool _session;
        /// <summary>
        /// The clock is started in BeginSession. It feeds the ETA in UpdateEta and the total build
        /// time in EndSession.
        /// </summary>
        static Stopwatch _clock;
        static double _lastBuildMs;

        // --- Freigabe für den Karten-Spawn und den Ladebildschirm -------------
        // Einer der Gründe heißt "Aufbau" (die Karte ist noch nicht fertig), einer "Mitspieler"
        // (die Karte ist fertig, der Host hält den gemeinsamen Start zurück). Beide werden
        // EINMAL ausgewertet und gelten gemeinsam – sonst könnten zwei getrennte
        // Drosseleien einander widersprechen.
        internal const string HoldBuild = "Aufbau";
        internal const string HoldPlayers = "Mitspieler";
        /// <summary>
        /// Evaluate returns one of these values, and HoldSpawn, HoldForBuild and HoldReason each
        /// map it to their own form.
        /// </summary>
        enum HoldKind { None, Build, Players }

        /// <summary>Spawn und Ladebildschirm zurückhalten (Aufbau oder Mitspieler).</summary>
        internal static bool HoldSpawn => Evaluate() != HoldKind.None;
        /// <summary>Zurückgehalten wird wegen des Aufbaus.</summary>
        internal static bool HoldForBuild => Evaluate() == HoldKind.Build;
        /// <summary>Warum gehalten wird (leer, wenn nicht).</summary>
        internal static string HoldReason
        {
            get
            {
                // Each read runs Evaluate again, which can also trip a timeout and write a
                // warning.
                switch (Evaluate())
                {
                    case HoldKind.Build: return HoldBuild;
                    case HoldKind.Players: return HoldPlayers;
                    default: return "";
                }
            }
        }

        /// <summary>
        /// This grace is added to WaitSeconds. With the default of 120 s, the host stops waiting
        /// 150 s after its own build.
        /// </summary>
        const float WaitGraceSeconds = 30f;
        /// <summary>
        /// _holdMap is the MapHandler instance id the hold timers belong to. _builtMap is the id of
        /// the map whose build last ended without being aborted. _sceneHandle starts at
        /// Int32.MinValue so the first InMasterScene read always checks the scene.
        /// </summary>
        static int _holdMap;
        static int _builtMap;
        static float _holdSince, _builtAt;
        static bool _holdGaveUp, _waitGaveUp;
        static bool _sceneIsMaster;
        static int _sceneHandle = Int32.MinValue;

        /// <summary>Zeitscheiben eingeschaltet und der Treiber aktiv.</summary>
        internal static bool UseSlices
        {
            get
            {
                var runner = ForgeLoadRunner.Instance;
                // A runner that exists but is disabled also means synchronous building.
                return Sliced != null && Sliced.Value && runner != null && runner.isActiveAndEnabled;
            }
        }

        /// <summary>Zeitscheiben-Ziel je Bild in ms (aus der Konfiguration, 5–200).</summary>
        internal static int SliceTargetMs => Mathf.Clamp(SliceMs != null ? SliceMs.Value : 33, 5, 200);

        /// <summary>Wie viele Sekunden auf langsamere Mitspieler gewartet werden darf (0 wartet gar nicht).</summary>
        internal static int WaitSeconds => Math.Max(0, WaitTimeoutSec != null ? WaitTimeoutSec.Value : 120);

        /// <summary>Ist die aktive Szene die Insel? Geprüft wird einmal je Szenenwechsel.</summary>
        internal static bool InMasterScene
        {
            get
            {
                Scene scene = SceneManager.GetActiveScene();
                int handle = (int)scene.handle;
                // The scene name is compared only when the active scene's handle changes. Later
                // reads return the cached answer.
                if (handle != _sceneHandle)
                {
                    _sceneHandle = handle;
                    _sceneIsMaster = scene.IsValid() && scene.name == "WilIsland";
                }
                return _sceneIsMaster;
            }
        }

        /// <summary>Kennung der gerade gebauten Karte: Bezeichnung plus Revision (leer ohne Karte).</summary>
        internal static string MapKey
        {
            get
            {
                PeakMap map = RuntimeGenerator.ActiveMap;
                // _staleMap is the map that was active when the session began. Until the generator
                // installs a different map object the key is empty, so weights and recorded times
                // are never filed under the previous map.
                if (map == null || map == _staleMap) return "";
                // Example: Id "abc" with Revision 3 gives "abc@3". An empty Id gives "?@3".
                return ((string.IsNullOrEmpty(map.Id) ? "?" : map.Id) + "@" + map.Revision.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Startet diese Karte gemeinsam? (Karte vor Grundlage, Vorgabe an.)</summary>
        internal static bool StartTogetherFor(PeakMap map)
        {
            // Without a map, the default applies and players start together.
            if (map == null) return true;
            // An explicit false on the map wins. Otherwise the base's setting decides, and a map
            // without a base starts together.
            if (map.StartTogether == false) return false;
            return map.Base == null || map.Base.StartTogether;
        }

        /// <summary>Startet diese Karte gemeinsam? Nur dann darf der Host warten – als einziger.</summary>
        internal static bool JointStartPossible
        {
            get
            {
                // Any exception from the Photon or map checks yields false, so an error never
                // makes the host wait.
                try
                {
                    // The config switch overrides whatever the map says.
                    if (StartTogether != null && !StartTogether.Value) return false;
                    if (!StartTogetherFor(RuntimeGenerator.ActiveMap)) return false;
                    // Kein Raum: allein muss man nicht warten.
                    if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient) return false;
                    // A host alone in its room has nobody to wait for.
                    Room room = PhotonNetwork.CurrentRoom;
                    return room != null && room.PlayerCount > 1;
                }
                catch { return false; }
            }
        }

        /// <summary>Der Host hat die Karte fertig gebaut und wartet auf die Mitspieler.</summary>
        internal static bool WaitingForPlayers;

        /// <summary>Das eigene Gerät hat die Karte fertig gebaut.</summary>
        internal static bool OwnBuildDone { get { return _builtMap != 0 && _builtMap == CurrentMapId(); } }

        /// <summary>
        /// Raised at the end of every EndSession, whether the build succeeded, failed or was
        /// aborted.
        /// </summary>
        internal static event Action Finished;

        // --- Stufe eintragen --------------------------------------------------
        /// <summary>Neue Stufe beginnen (die vorige wird geschlossen).</summary>
        internal static object Stage(string de, string en, float weight)
        {
            // The English name falls back to the German one. Display names update even outside a
            // session; only the bookkeeping needs one.
            de = de ?? ""; en = string.IsNullOrEmpty(en) ? de : en;
            StageDe = de; StageEn = en; Detail = "";
            // Returning Frame lets a build iterator yield the call's result. Drain does not
            // descend into it, because it is not an IEnumerator.
            if (!_session) return Frame;
            try
            {
                // Announcing the stage that is already running does nothing, so its timer and
                // weight are not restarted.
                if (_stageKey != null && string.Equals(_stageKey, de, StringComparison.Ordinal)) return Frame;
                CloseStage();
                _stageKey = de;
                _stageStart = Stopwatch.GetTimestamp();
                // Once a stage is announced, Remaining stops counting its planned weight.
                _announced.Add(de);
                string key = MapKey;
                // The weight is the caller's value if it is positive, otherwise the Plan weight (0
                // for stages not in Plan). It is passed through LoadTimes.WeightOf for this map
                // key and never goes below 0.
                _curWeight = Math.Max(0.0, LoadTimes.WeightOf(key, de, weight > 0f ? weight : PlanWeight(de)));
                _curFraction = 0.0;
                // Die noch ausstehende Gesamtmenge wird bei jedem Stufenstart neu bestimmt.
                _total = _done + _curWeight + Remaining(key);
                Recompute();
            }
            catch (Exception e) { LogOnce(ref _stageErrorLogged, "[Forge/Load] Stufe setzen: " + e); }
            return Frame;
        }

        /// <summary>Fortschritt innerhalb der aktuellen Stufe (0–1) mit Detail.</summary>
        internal static void Step(string detail, float fraction01)
        {
            Detail = detail ?? "";
            if (!_session) return;
            // A NaN fraction counts as 0, and any other value is clamped to 0–1.
            if (float.IsNaN(fraction01)) fraction01 = 0f;
            _curFraction = Mathf.Clamp01(fraction01);
            Recompute();
        }

        /// <summary>Lässt eine Schrittfolge samt verschachtelter Schrittfolgen am Stück durchlaufen.</summary>
        internal static void Drain(IEnumerator steps)
        {
            // Runs nested step sequences depth first, in one piece. A step that yields an
            // IEnumerator has that sequence run to its end before the outer one continues. Any
            // other yielded value, such as Frame, is just one step.
            if (steps == null) return;
            var stack = new Stack<IEnumerator>();
            stack.Push(steps);
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        // Finished sequences are disposed as they are popped, so finally blocks
                        // inside the iterators run.
                        stack.Pop();
                        (top as IDisposable)?.Dispose();
                    }
                    else if (top.Current is IEnumerator inner) stack.Push(inner);
                }
            }
            finally
            {
                while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
            }
        }

        // --- Scheiben messen --------------------------------------------------
        internal static bool LastSliced { get; private set; }
        /// <summary>
        /// These slice statistics are reset in BeginSession, filled by NoteSlice and reported by
        /// LogSummary.
        /// </summary>
        internal static int Frames { get; private set; }
        internal static double LongestSliceMs { get; private set; }
        internal static string LongestSliceStage { get; private set; } = "";
        internal static double SliceWorkMs { get; private set; }
        internal static double OverheadMs { get; private set; }
        internal static double SliceBudgetMs { get; private set; }

        /// <summary>
        /// Default order and weights of the build stages, 103 in total. The names must match the
        /// strings passed to Stage exactly, because they are compared ordinally.
        /// </summary>
        static readonly (string De, float Weight)[] Plan = new[]
        {
            ("Karte lesen", 1f),
            ("Biome wählen", 1f),
            ("Bausteine laden", 18f),
            ("Insel ausdünnen", 1f),
            ("Gelände bauen", 3f),
            ("Offenheit backen", 3f),
            ("Spiel-Generierung", 2f),
            ("Flächen streuen", 66f),
            ("Nacharbeit", 1f),
            ("Licht", 6f),
            ("Netz-IDs", 1f),
        };

        /// <summary>
        /// One entry per closed stage. The same name can appear more than once if a stage is
        /// entered again, and RecordTimes sums such entries.
        /// </summary>
        static readonly List<(string Stage, double Milliseconds)> Times = new List<(string Stage, double Milliseconds)>();

        static string _stageKey;
        static long _stageStart;
        /// <summary>
        /// _done is the summed weight of all closed stages. _total is the expected overall weight.
        /// _etaAt is the elapsed time at the last ETA update.
        /// </summary>
        static double _done, _curWeight, _curFraction, _total, _etaAt;
        /// <summary>
        /// Each error kind is logged only once, and these flags are never reset here.
        /// </summary>
        static bool _stageErrorLogged, _endErrorLogged, _holdErrorLogged;
        static PeakMap _staleMap;
        static readonly HashSet<string> _announced = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Progress runs from 0 to 1. An EtaSeconds of −1 means no estimate yet.
        /// </summary>
        internal static float Progress { get; private set; }
        internal static float EtaSeconds { get; private set; } = -1f;
        /// <summary>Aktuelle Stufe (deutscher Anzeigename).</summary>
        internal static string StageDe { get; private set; } = "";
        /// <summary>Englische Fassung der aktuellen Stufe.</summary>
        internal static string   StageEn { get; private set; } = "";
        /// <summary>Detail der aktuellen Stufe.</summary>
        internal static string   Detail  { get; private set; } = "";

        /// <summary>Stufe mit Detail für die Anzeige.</summary>
        internal static string Where => Detail.Length > 0 ? StageDe + " · " + Detail : StageDe;

        // --- Host-Schritt je Bild (LoadSync.HostTick) --------
        internal static bool ShouldTickHost()
        {
            try
            {
                // The host tick runs only on the island, after this device has built the current
                // map, and only on the master client.
                if (Plugin.Enabled == null || !Plugin.Enabled.Value) return false;
                if (!InMasterScene || !OwnBuildDone) return false;
                if (!PhotonNetwork.IsMasterClient) return false;
                // Nicht ewig nach dem eigenen Aufbau weiterlaufen.
                if (Time.realtimeSinceStartup - _builtAt > WaitSeconds + 60f) return false;
                // While waiting, or before the local character exists, the tick always runs.
                // Otherwise it runs only while the room snapshot still reports a LorviNex load
                // in progress.
                if (WaitingForPlayers || Character.localCharacter == null) return true;
                // Otherwise the tick continues only while the room snapshot still reports a
                // LorviNex load in the loading phase.
                var snapshot = SessionState.Room;
                return snapshot != null && snapshot.IsPmf && snapshot.Phase == SessionPhase.Loading;
            }
            catch { return false; }
        }

        // --- Aufbau-Sitzung ---------------------------------------------------
        internal static void BeginSession(bool sliced)
        {
            _session = true;
            Atomic = 0;
            FreezeWorld = false;
            _clock = Stopwatch.StartNew();
            // Capturing the map active before the build keeps MapKey empty until the generator
            // installs the new map.
            _staleMap = RuntimeGenerator.ActiveMap;
            Times.Clear();
            _announced.Clear();
            _stageKey = null;
            _curFraction = _curWeight = _done = _etaAt = 0;
            // At the start no stage is announced yet, so the total is the sum of all planned
            // weights under the empty key.
            _total = Remaining("");
            Progress = 0f;
            EtaSeconds = -1f;
            StageDe = "Karte wird gebaut";
            StageEn = "Building map";
            Detail  = "";
            WaitingForPlayers = false;
            LastSliced = sliced;
            Frames = 0;
            LongestSliceMs = 0;
            LongestSliceStage = "";
            SliceWorkMs = 0;
            OverheadMs = 0;
            // A synchronous build has no slice budget, so it is shown as 0.
            SliceBudgetMs = sliced ? SliceTargetMs : 0;
        }

        /// <summary>
        /// Adds up one slice's work time and the time spent between slices, keeps the current
        /// budget, remembers the longest slice and where it happened, then refreshes the ETA.
        /// </summary>
        internal static void NoteSlice(double sliceMs, double overheadMs, double budgetMs, string where)
        {
            Frames += 1;
            SliceWorkMs += sliceMs;
            OverheadMs += overheadMs;
            SliceBudgetMs = budgetMs;
            if (sliceMs > LongestSliceMs)
            {
                LongestSliceMs = sliceMs;
                LongestSliceStage = where ?? "";
            }
            UpdateEta();
        }

        internal static void EndSession(bool ok, bool aborted = false)
        {
            try
            {
                // Closing the open stage stores its duration in Times before the times are
                // recorded.
                if (_session) CloseStage();
                _lastBuildMs = _clock != null ? _clock.Elapsed.TotalMilliseconds : 0;
                // Only a session that was actually open records stage times and reports the map
                // start.
                bool had = _session;
                _session = false;
                Atomic = 0;
                FreezeWorld = false;
                // An aborted build clears the display and does not mark the map as built, so
                // Evaluate keeps holding until the start routine finishes or a limit is reached.
                if (aborted)
                {
                    Progress = 0f;
                    EtaSeconds = -1f;
                    StageEn = StageDe = Detail = "";
                }
                else
                {
                    Progress = 1f;
                    EtaSeconds = 0f;
                    StageDe = "Fertig";
                    StageEn = "Done";
                    Detail = "";
                    // A build that ends without being aborted marks the current MapHandler as
                    // built, even a failed one. This lets OwnBuildDone and the build hold release.
                    _builtMap = CurrentMapId();
                    _builtAt = Time.realtimeSinceStartup;
                    if (ok && had) RecordTimes();
                    if (ok && had) CountPlay();
                }
                LogSummary(ok, aborted);
            }
            catch (Exception e) { LogOnce(ref _endErrorLogged, "[Forge/Load] Aufbau abschließen: " + e); }

            // Publishing progress and the host tick run only after a build that was not aborted.
            // Each sits in its own try block, so a failure in one does not block the other or
            // RaiseFinished.
            if (!aborted)
            {
                // Den fertigen Stand in den Raum melden.
                try { LoadSync.PublishProgress(); }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge/Load] Fortschritt melden (pmf.load): " + e.Message); }
                // Gemeinsamer Start: der Host prüft gleich die Freigabe.
                try { if (ShouldTickHost()) LoadSync.HostTick(); }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge/Load] Gemeinsamer Start (HostTick): " + e.Message); }
            }

            // Subscribers are notified in every case, aborted ones included.
            RaiseFinished();
        }

        static HoldKind Evaluate()
        {
            try
            {
                // Holding applies only while the plugin is enabled, on the island, and with a
                // MapHandler present. Otherwise nothing is held.
                if (Plugin.Enabled == null || !Plugin.Enabled.Value) return HoldKind.None;
                if (!InMasterScene) return HoldKind.None;
                MapHandler mh = Singleton<MapHandler>.Instance;
                if (mh == null) return HoldKind.None;

                int id = mh.GetInstanceID();
                float now = Time.realtimeSinceStartup;
                // A new MapHandler instance means a new map load. It restarts the hold timer and
                // clears both give-up flags.
                if (id != _holdMap)
                {
                    _holdMap = id;
                    _holdSince = now;
                    _holdGaveUp = _waitGaveUp = false;
                }
                // Once the overall limit has tripped for this map, nothing is held any more.
                if (_holdGaveUp) return HoldKind.None;

                HoldKind kind = HoldKind.None;
                bool built = (_builtMap == id);
                // The build hold applies while a build is busy or deferred, while the vanilla
                // stages hold, or while the map is neither built by this device nor past its start
                // routine.
                if (Busy || Deferred || VanillaStages.Holding || (!built && !mh.hasFinishedStartRoutine)) kind = HoldKind.Build;
                else if (WaitingForPlayers && !_waitGaveUp && JointStartPossible)
                {
                    // Example: a WaitSeconds of 120 gives a grace of 150 s, counted from _builtAt.
                    float grace = WaitSeconds + WaitGraceSeconds;
                    // The wait is given up only after the own build has finished. From then on
                    // _waitGaveUp keeps this branch from holding again.
                    if (built && now - _builtAt > grace)
                    {
                        _waitGaveUp = true;
                        Plugin.Log.LogWarning($"[Forge/Load] Gemeinsamer Start: {grace:0} s nach dem eigenen Aufbau noch keine Freigabe " +
                                $"(LoadSync) – der Host spawnt jetzt trotzdem.");
                    }
                    else kind = HoldKind.Players;
                }
                if (kind == HoldKind.None) return kind;
                int max = MaxHoldSeconds != null ? MaxHoldSeconds.Value : 600;
                // The limit covers build and wait together, from the first evaluation for this
                // map. With 600 s, any hold ends ten minutes after that.
                if (max > 0 && now - _holdSince > max)
                {
                    _holdGaveUp = true;
                    Plugin.Log.LogWarning($"[Forge/Load] Halten aufgegeben: {max} s ohne fertige Karte bzw. Freigabe ([Load] MaxHoldSeconds, " +
                            $"zuletzt „{(kind == HoldKind.Build ? HoldBuild : HoldPlayers)}“) – Spawn und Ladebildschirm laufen weiter.");
                    return HoldKind.None;
                }
                return kind;
            }
            catch (Exception e) { LogOnce(ref _holdErrorLogged, "[Forge/Load] Halte-Bedingung: " + e); return HoldKind.None; }
        }

        static int CurrentMapId()
        {
            try
            {
                MapHandler mh = Singleton<MapHandler>.Instance;
                // 0 stands for "no map", which is why OwnBuildDone requires a nonzero id.
                return mh != null ? mh.GetInstanceID() : 0;
            }
            catch { return 0; }
        }

        static float PlanWeight(string de)
        {
            foreach (var entry in Plan)
                if (string.Equals(entry.De, de, StringComparison.Ordinal)) return entry.Weight;
            return 0f;
        }

        /// <summary>
        /// Adds up the weights of the plan stages not yet announced, each passed through
        /// LoadTimes.WeightOf for the given key and never below 0.
        /// </summary>
        static double Remaining(string key)
        {
            double sum = 0;
            foreach (var entry in Plan)
                if (!_announced.Contains(entry.De))
                    sum += Math.Max(0.0, LoadTimes.WeightOf(key, entry.De, entry.Weight));
            return sum;
        }

        static void CloseStage()
        {
            if (_stageKey == null) return;
            // Converts Stopwatch ticks to milliseconds using the timer frequency.
            double ms = (Stopwatch.GetTimestamp() - _stageStart) * 1000.0 / Stopwatch.Frequency;
            Times.Add((_stageKey, ms));
            // The finished stage's weight moves fully into _done, whatever fraction Step last
            // reported.
            _done += _curWeight;
            _curWeight = 0;
            _curFraction = 0;
            _stageKey = null;
        }

        static void Recompute()
        {
            if (!_session) return;
            // The total is never allowed below the weight already reached, so the ratio cannot
            // exceed 1.
            double total = Math.Max(_total, _done + _curWeight);
            // Example: _done 20, current weight 66 at fraction 0.5, total 103 gives (20 + 33) /
            // 103 ≈ 0.515.
            double overall = total > 0 ? (_done + _curWeight * _curFraction) / total : 0;
            // Progress is capped at 0.99 so that only EndSession shows 100 %. The next line never
            // lets it go backwards.
            overall = Math.Max(0.0, Math.Min(0.99, overall));
            if (overall > Progress) Progress = (float)overall;
            UpdateEta();
        }

        static void UpdateEta()
        {
            if (!_session || _clock == null) return;
            double elapsed = _clock.Elapsed.TotalSeconds;
            double p = Progress;
            // Below 3 % progress or in the first second the estimate is too unsteady, so no ETA is
            // shown.
            if (p < 0.03 || elapsed < 1.0)
            {
                EtaSeconds = -1f;
                _etaAt = elapsed;
                return;
            }
            // Linear extrapolation: 20 s elapsed at p = 0.25 gives 20 × 0.75 / 0.25 = 60 s.
            double raw = elapsed * (1.0 - p) / p;
            if (EtaSeconds < 0f)
            {
                EtaSeconds = (float)raw;
            }
            else
            {
                // The previous estimate counts down by the elapsed dt, then moves toward the new
                // raw value by alpha = 1 − e^(−dt/1.5). At dt = 0.033 s alpha is about 0.022, and
                // at 1.5 s it is about 0.63.
                double dt = Math.Max(0.0, elapsed - _etaAt);
                double alpha = 1.0 - Math.Exp(-dt / 1.5);
                double propagated = Math.Max(0.0, EtaSeconds - dt);
                EtaSeconds = (float)(propagated + alpha * (raw - propagated));
            }
            _etaAt = elapsed;
        }

        static void RecordTimes()
        {
            string key = MapKey;
            // Without a map key, or with fewer than three timed stages, nothing is stored.
            if (key.Length == 0 || Times.Count < 3) return;
            // Gleichnamige Stufen werden zu einer Zeile je Bezeichnung gesummiert.
            var summed = new List<(string Stage, double Milliseconds)>();
            foreach (var t in Times)
            {
                int at = summed.FindIndex(m => string.Equals(m.Stage, t.Stage, StringComparison.Ordinal));
                if (at >= 0) summed[at] = (t.Stage, summed[at].Milliseconds + t.Milliseconds);
                else summed.Add(t);
            }
            try { LoadTimes.Record(key, summed); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Load] Stufenzeiten speichern: " + e.Message); }
        }

        static void LogSummary(bool ok, bool aborted)
        {
            string secs = (_lastBuildMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture);
            if (!LastSliced)
            {
                Plugin.Trace($"[Forge/Load] Aufbau synchron (ohne Zeitscheiben) in {secs} s" + (ok ? "" : ", mit Fehler") + ".");
                return;
            }
            double avgSlice = Frames > 0 ? SliceWorkMs / Frames : 0;
            // Share of time spent between slices. Example: 8000 ms of work and 2000 ms between
            // slices gives 20 %.
            double overheadPct = SliceWorkMs + OverheadMs > 0 ? 100.0 * OverheadMs / (SliceWorkMs + OverheadMs) : 0;
            string line = $"[Forge/Load] Aufbau in Zeitscheiben {(aborted ? "abgebrochen" : ok ? "fertig" : "mit Fehler beendet")}: " +
                          $"{Frames} Bilder in {secs} s, Scheibe Ø {avgSlice:0} ms (Ziel {SliceTargetMs} ms, zuletzt {SliceBudgetMs:0} ms), " +
                          $"längste {LongestSliceMs:0} ms in „{LongestSliceStage}“, zwischen den Scheiben {OverheadMs / 1000.0:0.0} s ({overheadPct:0} %).";
            if (aborted || !ok) Plugin.Log.LogWarning(line);
            else Plugin.Log.LogInfo(line);
        }

        static void CountPlay()
        {
            try
            {
                // Only a real online room counts. It counts as multiplayer with more than one
                // player.
                Room room = (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) ? PhotonNetwork.CurrentRoom : null;
                bool multi = room != null && !room.IsOffline && room.PlayerCount > 1;

                var curMap = RuntimeGenerator.ActiveMap;
                // An expedition start is reported only by the host, or when there is no room at
                // all, and never in flight mode "edit".
                if (ExpeditionRun.IsExpedition(curMap)
                    && (room == null || PhotonNetwork.IsMasterClient))
                {
                    if (LaunchPlan.FlightMode != "edit")   // im Edit-Modus nicht melden
                    ExpeditionApi.ReportStart(RuntimeGenerator.ActiveMapDir, curMap, multi, room != null ? room.PlayerCount : 1);
                }
                // The catalog play count is sent for every successfully finished build, solo or
                // multiplayer.
                OnlineCatalog.CountPlay(RuntimeGenerator.ActiveMapDir, multi);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Load] Kartenstart melden: " + e.Message); }
        }

        static void RaiseFinished()
        {
            var handler = Finished;
            if (handler == null) return;
            // Each subscriber is called on its own, so an exception in one is logged and does not
            // stop the rest.
            foreach (Action sub in handler.GetInvocationList())
            {
                try { sub(); } catch (Exception e) { Plugin.Log.LogError("[Forge/Load] Empfänger von ForgeLoad.Finished: " + e); }
            }
        }

        static void LogOnce(ref bool logged, string message)
        {
            // The flag passed by reference is set before logging, so every later call with the
            // same flag stays silent.
            if (logged) return;
            logged = true;
            Plugin.Log.LogError(message);
        }
    }
}
