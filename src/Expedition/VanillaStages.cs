/*
 * Loads the expedition's day-map ("vanilla") stage islands into the running scene, switches them
 * on and off in time slices and tears them down again. Bind creates a single component instance
 * and queues each needed island through Want, and Loop then runs Load for one queued island at a
 * time. Load loads the level into quarantine, copies its subtree into the active scene under a
 * prefixed root, splits it into parts, carries over its light and unloads the level. Each frame
 * Update calls Switch to show the current stage's island part by part, fill its spawners on the
 * master client and hide the others, and calls Dismantle to destroy islands that OnStage or
 * CoverSteps dropped. Several stages can share one island through SameAs, and OwnerOf maps each
 * stage to the index of the island it uses, which keys _taken, _queue and _failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Debug = UnityEngine.Debug;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;

namespace LorviNex.Expedition;

/// <summary>
/// Setzt die Vanilla-Etappen der Expedition als Teilbäume in die Szene, schaltet sie
/// in Zeitscheiben ein und aus und baut sie wieder ab.
/// </summary>
internal sealed class VanillaStages : MonoBehaviour
{
    /// <summary>
    /// The single live instance that all static members read. Bind replaces it, and OnDestroy
    /// clears it only while it still points at the object being destroyed.
    /// </summary>
    private static VanillaStages _i;

    internal static bool Active => _i != null;

    /// <summary>
    /// The inserted root is named this prefix plus the one-based owner stage number, and IsTaken
    /// recognises islands by this prefix on the outermost transform.
    /// </summary>
    internal const string RootPrefix = "LorviNex_Vanilla_";

    // Ab dieser Dauer wird ein Teil beim Einschalten als teuer gemeldet.
    private const double SlowPartMs = 12.0;

    // Arbeitsscheibe je Bild beim Ein-, Aus- und Abbauen.
    private const double SliceMs = 4.0;

    // Obergrenze des Gewichts eines Teils beim Zerlegen.
    private const int MaxWeight = 400;

    // Fortschrittsanteil je Ladephase einer Tageskarte.
    private static readonly float[] PhaseShare = { 0f, 0.6f, 0.7f, 0.85f, 0.95f };

    // Beim Einsetzen ohne eigenes Vanilla-Lager entfernt.
    private static readonly HashSet<string> Drop = new() { "Campfire", "RespawnChest" };

    /// <summary>
    /// Buffer reused by WeightOf for every node's GetComponents call; its contents only hold until
    /// the next call.
    /// </summary>
    private static readonly List<Component> _components = new();

    private PeakMap _map;
    /// <summary>
    /// True while Switch left parts unswitched or spawners unfilled. It makes the next Switch run
    /// even though the stage did not change, and it holds back Dismantle.
    /// </summary>
    private bool _switching;
    /// <summary>
    /// Number of consecutive frames on which work was skipped because of a frame spike; capped at 3
    /// by the test in Update.
    /// </summary>
    private int _backedOff;
    /// <summary>
    /// _hold is true while Bind's preload behind the loading screen runs; _cover is true while
    /// CoverSteps reloads at a campfire.
    /// </summary>
    private bool _hold;
    private bool _cover;
    /// <summary>
    /// Set only on Bind's hold path. In that mode only the next _window islands are loaded, and
    /// OnStage no longer requests the following stage.
    /// </summary>
    private bool _windowed;
    private float _holdSince;
    private float _stageSince;
    private int _holdTotal;
    /// <summary>
    /// _holdDone counts loads finished while hold or cover was on; _holdPhase is the step 0 to 4
    /// within the current Load.
    /// </summary>
    private int _holdDone;
    private int _holdPhase;

    /// <summary>
    /// Chosen rock material for each platform label, ranked by level (1 for the stage's own end
    /// platform) and then by touched area.
    /// </summary>
    private readonly Dictionary<string, (Material M, int Level, float Area)> _looks = new();
    /// <summary>
    /// Keyed by owner index as returned by OwnerOf.
    /// </summary>
    private readonly Dictionary<int, Taken> _taken = new();
    private readonly List<int> _queue = new();
    private readonly HashSet<int> _failed = new();
    /// <summary>
    /// int.MinValue matches no stage, so setting it forces the next Switch to run again.
    /// </summary>
    private int _shown = int.MinValue;
    /// <summary>
    /// Empty when idle. Want starts a new Loop only when this is empty and the queue just got its
    /// first entry.
    /// </summary>
    private string _loading = "";
    /// <summary>
    /// Stage announced ahead by Prepare; Switch also turns its island on while it lies ahead of the
    /// current stage, then resets it to -1.
    /// </summary>
    private int _early = -1;
    /// <summary>
    /// Smoothed frame time used by the spike test in Update; starts at one 60 fps frame.
    /// </summary>
    private float _avgDt = 1f / 60f;
    private readonly List<Taken> _dismantle = new();
    /// <summary>
    /// Number of distinct islands WantWindow keeps ahead; Bind replaces the default through
    /// WindowSize.
    /// </summary>
    private int _window = 3;
    /// <summary>
    /// Duration of each counted load in real seconds; their average drives HoldEta.
    /// </summary>
    private readonly List<float> _holdSeconds = new();
    private string _titleText = "";
    /// <summary>
    /// Time from which the current title counts as read; -1 means no title yet.
    /// </summary>
    private float _titleAt = -1f;

    /// <summary>
    /// A positive value replaces the memory-based window size.
    /// </summary>
    internal static int WindowOverride;

    /// <summary>Bindet die geladene Karte an die Vanilla-Bausteine ihrer Etappen.</summary>
    internal static void Bind(PeakMap map)
    {
        // The old object is destroyed at frame end, but _i is cleared now, so its OnDestroy no
        // longer matches and leaves the new instance alone.
        if (_i != null) { Destroy(_i.gameObject); _i = null; }
        // Without any stage that names a Level no instance exists and Active stays false.
        if (map?.Expedition == null || !map.Expedition.Stages.Any(s => s.Level != null)) return;
        _i = new GameObject("LorviNex_VanillaStages").AddComponent<VanillaStages>();
        _i._map = map;
        var n = map.Expedition.Stages.Count;
        // n is at least 1 here because the check above found a stage with a Level.
        var first = Mathf.Clamp(map.Expedition.StartStage, 0, n - 1);
        var resume = Mathf.Clamp(ExpeditionRun.Current, 0, n - 1);
        // The hold path queues only the window from the resumed stage. Otherwise stages 0, 1, the
        // start stage and the one after it are queued; Want ignores duplicates and indices out of
        // range.
        if (WillHold(map))
        {
            _i._windowed = true;
            _i._window = WindowSize();
            _i.BeginHold();
            _i.WantWindow(resume);
            // Counts the islands queued for the window; owners already taken or failed are not
            // queued and so not counted.
            _i._holdTotal = _i._queue.Count;
        }
        else
        {
            foreach (var k in new[] { 0, 1, first, first + 1 }) _i.Want(k);
        }
        // Distinct islands over the whole expedition, only for the log line.
        var holdStages = Enumerable.Range(0, n).Select(_i.OwnerOf).Where(o => o >= 0)
            .Distinct().Count();
        Plugin.Log.LogInfo(
            $"[Forge/Expedition] Vanilla-Biome: {map.Expedition.Stages.Count(s => s.Level != null)} Etappe(n) aus Tageskarten " +
            $"({string.Join(", ", map.Expedition.Stages.Select((s, i) => (s, i)).Where(x => x.s.Level != null)
                .Select(x => $"{x.i + 1}: Level_{x.s.Level} {x.s.Piece}{(x.s.Variant is { } && x.s.Variant != "None" ? " · " + x.s.Variant : "")}"))})" +
            (_i._hold
                ? $", Vorladen hinter dem Ladebildschirm ab Etappe {resume + 1}: {_i._holdTotal} von {holdStages} Tageskarte(n) " +
                  $"(Fenster {_i._window} bei {SystemInfo.systemMemorySize / 1024f:0} GB RAM)."
                : "."));
        // An empty window, for example when resuming past the last vanilla stage, ends the hold at
        // once.
        if (_i._hold && _i._holdTotal == 0) _i.EndHold("nichts zu laden");
    }

    private static int WindowSize()
    {
        if (WindowOverride > 0) return WindowOverride;
        var mb = SystemInfo.systemMemorySize;
        // For example 16384 MB reported gives a window of 4, and 8192 MB gives 3.
        return mb >= 24000 ? 5 : mb >= 12000 ? 4 : 3;
    }

    /// <summary>
    /// Walks stages from `from` and requests each new owner until _window distinct owners are seen.
    /// Owners already loaded still count towards the window. Example with window 3: stages 4 and 5
    /// share island 4, stage 6 has no Level, and stages 7 and 8 are their own islands; the owners
    /// requested are 4, 7 and 8.
    /// </summary>
    private void WantWindow(int from)
    {
        var seen = new HashSet<int>();
        for (var k = Mathf.Max(0, from); k < (_map?.Expedition?.Stages?.Count ?? 0) && seen.Count < _window; k++)
        {
            var o = OwnerOf(k);
            if (o >= 0 && seen.Add(o)) Want(o);
        }
    }

    /// <summary>Ob im Fenster ab dieser Etappe noch eine Insel fehlt.</summary>
    internal static bool NeedsCover(int to)
    {
        // Only meaningful in windowed mode after the initial hold has ended.
        if (_i == null || !_i._windowed || _i._hold) return false;
        var seen = new HashSet<int>();
        for (int k = Mathf.Max(0, to), n = _i._map.Expedition.Stages.Count; k < n && seen.Count < _i._window; k++)
        {
            var o = _i.OwnerOf(k);
            // True at the first owner in the window that is neither taken nor failed; an owner
            // that is queued but not yet loaded also counts as missing.
            if (o >= 0 && seen.Add(o) && !_i._taken.ContainsKey(o) && !_i._failed.Contains(o))
                return true;
        }
        return false;
    }

    internal static bool Covered => _i != null && _i._cover;

    /// <summary>Laedt die Inseln ab der angesagten Etappe, waehrend der Spieler am
    /// Lagerfeuer sitzt.</summary>
    internal static IEnumerator CoverLoad(int to)
    {
        // Keeps the instance from the moment of the call, so a later Bind does not redirect steps
        // already running.
        var self = _i;
        if (self == null) yield break;
        yield return Safe(self.CoverSteps(to), "Nachladen am Lagerfeuer");
    }

    /// <summary>Titel ueber der Warteszene.</summary>
    private void ShowTitle(string text)
    {
        _titleText = text;
        // Reading time of 0.1 s per character plus 0.35 s; a 20-character title counts as read
        // 2.35 s after it appears.
        _titleAt = Time.time + .1f * text.Length + .35f;
        try { GUIManager.instance?.SetHeroTitle(text, null, false); }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Titel: {e.Message}"); }
    }

    private bool TitleGate()
    {
        // Shows the title again when none was shown or more than 2.5 s have passed since it
        // counted as read. Load passes this method to LevelQuarantine.LoadFor during campfire
        // loads.
        if (_titleAt < 0 || Time.time > _titleAt + 2.5f) ShowTitle(_titleText.Length > 0 ? _titleText : Loc.Tr("Nächstes Biom wird geladen", "Loading next biome"));
        return Time.time >= _titleAt;
    }

    /// <summary>
    /// Steps the inner enumerator by hand because a yield return cannot sit inside a try with a
    /// catch. An exception from MoveNext ends the sequence with a warning instead of reaching
    /// Unity. Nested enumerators that the inner one yields run as separate coroutines outside this
    /// catch.
    /// </summary>
    private static IEnumerator Safe(IEnumerator inner, string what)
    {
        for (;;)
        {
            bool moved;
            object cur = null;
            try { moved = inner.MoveNext(); if (moved) cur = inner.Current; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Forge/Expedition] {what}: {e}");
                yield break;
            }
            if (!moved) yield break;
            yield return cur;
        }
    }

    /// <summary>
    /// Baut die Inseln ab, die aus dem Fenster fallen, und laedt danach das Fenster
    /// ab der angesagten Etappe.
    /// </summary>
    private IEnumerator CoverSteps(int to)
    {
        // Set first, so that Loop counts the coming loads for progress and Load picks normal
        // priority and the title gate.
        _cover = true;
        _holdDone = 0;
        _holdPhase = 0;
        NetKeepAlive.Begin();
        var watch = Stopwatch.StartNew();
        try
        {
            // An island is dropped when its last user stage lies before to - 1. For to = 6, an
            // island used by stages 3 and 4 (max 4 < 5) goes, and one used by stage 5 stays.
            var fall = _taken.Values.Where(t => UsersOf(t.Stage).Max() < to - 1).ToList();
            long mem0 = Profiler.GetTotalAllocatedMemoryLong(), mem1 = mem0;
            // Also counts islands that were already waiting for dismantling.
            var freed = fall.Count + _dismantle.Count;
            if (freed > 0)
            {
                ShowTitle(Loc.Tr("Altes Biom wird entladen", "Unloading old biome"));
                foreach (var t in fall)
                {
                    foreach (var (_, p) in t.Profiles) if (p != null) UnityEngine.Object.Destroy(p);
                    _taken.Remove(t.Stage);
                    if (t.Root != null) _dismantle.Add(t);
                }
                while (_dismantle.Count > 0) yield return null;
                mem0 = Profiler.GetTotalAllocatedMemoryLong();
                // Memory is measured right before and after releasing assets that are no longer
                // referenced.
                var op = Resources.UnloadUnusedAssets();
                while (!op.isDone) yield return null;
                mem1 = Profiler.GetTotalAllocatedMemoryLong();
                while (Time.time < _titleAt + .4f) yield return null;
            }
            ShowTitle(Loc.Tr("Nächstes Biom wird geladen", "Loading next biome"));
            WantWindow(to);
            // Counts every queued island, including any that were queued before this call.
            _holdTotal = _queue.Count;
            Plugin.Log.LogInfo(
                $"[Forge/Expedition] Nachladen am Lagerfeuer (Etappe {to}): {freed} alte Biome abgebaut, Speicher {mem0 / 1048576} → {mem1 / 1048576} MB, " +
                $"{_holdTotal} Tageskarte(n) für das Fenster ab Etappe {to + 1}.");
            while (_queue.Count > 0 || _loading.Length > 0) yield return null;
            GC.Collect();
        }
        finally
        {
            // The finally block also resets the flag and balances NetKeepAlive.Begin when a step
            // throws.
            _cover = false;
            NetKeepAlive.End();
        }
        Plugin.Log.LogInfo($"[Forge/Expedition] Nachladen am Lagerfeuer fertig nach {watch.ElapsedMilliseconds} ms.");
    }

    private void OnDestroy()
    {
        // Balances the Begin from BeginHold when the object dies during the hold.
        if (_hold) { _hold = false; NetKeepAlive.End(); }
        if (_i == this) _i = null;
    }

    // Alle Expeditionsbiome fertig laden, bevor das Level aufgeht; nicht im Editor.
    internal static bool WillHold(PeakMap map)
        =>
            map?.Expedition?.Stages != null &&
            map.Expedition.Stages.Any(s => s.Level != null) &&
            ForgeSession.Active && !EditorMode.Active &&
            (LoadingScreenHandler.loading || Character.localCharacter == null);

    internal static bool Holding => _i != null && _i._hold;

    internal static float HoldProgress
    {
        get
        {
            // With nothing to load, progress reports complete.
            if (_i == null || _i._holdTotal <= 0) return 1f;
            var phase = Mathf.Clamp(_i._holdPhase, 0, PhaseShare.Length - 1);
            // Example: 3 maps in total, 1 done, current phase 2 gives (1 + 0.7) / 3 ≈ 0.57. In
            // phase 0 with half the level loaded it gives (1 + 0.275) / 3 ≈ 0.43. Once all maps
            // are done the partial share is left out.
            var share = phase == 0 ? .55f * LevelQuarantine.LoadProgress : PhaseShare[phase];
            return Mathf.Clamp01((_i._holdDone + (_i._holdDone < _i._holdTotal ? share : 0f)) / _i._holdTotal);
        }
    }

    /// <summary>
    /// Assumes 7 s per map until a load has been measured. Example: progress 0.5, 4 maps and a 6 s
    /// average give 12 s; the value is -1 outside hold and cover.
    /// </summary>
    internal static float HoldEta =>
        _i == null || (!_i._hold && !_i._cover) || _i._holdTotal <= 0 ? -1f :
        Mathf.Max(0f, (1f - HoldProgress) * _i._holdTotal *
            (_i._holdSeconds.Count > 0 ? _i._holdSeconds.Average() : 7f));

    private void BeginHold()
    {
        _hold = true;
        // Real time, so the hold timer does not depend on the time scale.
        _holdSince = Time.realtimeSinceStartup;
        NetKeepAlive.Begin();
    }

    private void EndHold(string why)
    {
        // Returns early when the hold is already off, so calling this twice is harmless.
        if (!_hold) return;
        _hold = false;
        GC.Collect();
        NetKeepAlive.End();
        Plugin.Log.LogInfo(
            $"[Forge/Expedition] Vanilla-Biome vorgeladen ({why}): {_holdDone} von {_holdTotal} Tageskarte(n) in " +
            $"{Time.realtimeSinceStartup - _holdSince:0.0} s – Spawn und gemeinsamer Start frei.");
        // WorldPrint.ReleaseHeld runs after the hold ends; an error there is only logged.
        try { WorldPrint.ReleaseHeld(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Welt-Fingerabdruck melden: {e.Message}"); }
    }

    private void UpdateHold()
    {
        var owner = OwnerOf(ExpeditionRun.Current);
        // The hold ends once the queue is drained and the current stage's island is not still
        // pending. It counts as done when the stage has no island, the island failed, is missing
        // from _taken, its root is gone, or it is fully shown. While Switch is still turning on
        // parts, the hold waits.
        bool queueDone = _queue.Count == 0 && _loading.Length == 0, ownerDone =
            owner < 0 || _failed.Contains(owner) || !_taken.TryGetValue(owner, out var t)
                || t.Root == null || t.Shown;
        if (queueDone && ownerDone) EndHold("fertig");
        else if (EditorMode.Active) EndHold("Editor");
        // Sicherheitsnetz: der Start wartet nie ewig.
        else if (Time.realtimeSinceStartup - _holdSince > MaxHoldSeconds)
            EndHold($"nach {MaxHoldSeconds:0} s abgebrochen, der Rest lädt unterwegs");
    }

    /// <summary>Beim Weiterschalten: die neue Position anfordern, zurueckliegende Inseln abbauen.</summary>
    internal static void OnStage(int current)
    {
        // In windowed mode only the current stage is requested here; islands further ahead arrive
        // through CoverLoad.
        if (_i == null) return;
        _i.Want(current);
        if (!_i._windowed) _i.Want(current + 1);
        // Drops islands whose last user stage is at most current - 2. At current 5 the island of
        // stage 3 goes and that of stage 4 stays. The profiles are copies made by ProfileOf and
        // are destroyed with the island.
        foreach (var t in _i._taken.Values.Where(t => _i.UsersOf(t.Stage).Max() <= current - 2).ToList())
        {
            foreach (var (_, p) in t.Profiles) if (p != null) UnityEngine.Object.Destroy(p);
            _i._taken.Remove(t.Stage);
            if (t.Root != null) _i._dismantle.Add(t); // die Hintergrundschicht baut es ab
            Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Etappe {t.Stage + 1} wird abgebaut.");
        }
    }

    /// <summary>Ob der Transform zu einer eingesetzten Vanilla-Insel gehoert.</summary>
    internal static bool IsTaken(Transform t)
    {
        if (_i == null || t == null) return false;
        // Uses the outermost transform, so any node under an inserted root matches.
        var root = t.root;
        return root != null && root.name.StartsWith(RootPrefix, StringComparison.Ordinal);
    }

    // Inselnummer oder -1.
    private int OwnerOf(int k)
    {
        var st = _map?.Expedition?.Stages;
        if (st == null || k < 0 || k >= st.Count || st[k].Level == null) return -1;
        // SameAs names the stage that owns a shared island. An invalid index, or a target without
        // a Level, falls back to the stage itself. With stage 3 SameAs 2, stages 2 and 3 both give
        // 2.
        var s = st[k].SameAs ?? k;
        return s < 0 || s >= st.Count || st[s].Level == null ? k : s;
    }

    // Alle Etappen, die dieselbe Insel nutzen.
    private List<int> UsersOf(int owner)
    {
        var u = new List<int>();
        for (var k = 0; k < (_map?.Expedition?.Stages?.Count ?? 0); k++)
            if (OwnerOf(k) == owner) u.Add(k);
        // Never empty, so callers can take Max() directly.
        if (u.Count == 0) u.Add(owner);
        return u;
    }

    /// <summary>
    /// Union of the catalog light boxes from start to end of every user stage, in the island's
    /// unshifted coordinates; BakeLive adds Shift.
    /// </summary>
    private Bounds LightBoxOf(int owner)
    {
        var st = _map.Expedition.Stages;
        Bounds? b = null;
        foreach (var k in UsersOf(owner))
        {
            var box = VanillaCatalog.LightBox(V(st[k].Start), V(st[k].End));
            if (b == null) b = box; else { var v = b.Value; v.Encapsulate(box); b = v; }
        }
        return b ?? VanillaCatalog.LightBox(V(st[owner].Start), V(st[owner].End));
    }

    /// <summary>Reiht die Insel der Etappe in die Ladewarteschlange ein.</summary>
    private void Want(int k)
    {
        k = OwnerOf(k);
        if (k < 0) return;
        // Each owner is loaded at most once, and a failed owner is never requested again.
        if (_taken.ContainsKey(k) || _queue.Contains(k) || _failed.Contains(k)) return;
        _queue.Add(k);
        // Only one Loop runs at a time; later Want calls just append to the queue it is working
        // through.
        if (_queue.Count == 1 && _loading.Length == 0) StartCoroutine(Loop());
    }

    private IEnumerator Loop()
    {
        while (_queue.Count > 0)
        {
            // The front entry stays queued while it loads, so Want cannot queue it again
            // meanwhile.
            var k = _queue[0];
            _stageSince = Time.realtimeSinceStartup;
            yield return Load(k);
            _queue.Remove(k);
            if (_hold || _cover) // nur die, die jemand gerade erwartet
            {
                _holdDone++;
                _holdPhase = 0;
                _holdSeconds.Add(Time.realtimeSinceStartup - _stageSince);
            }
        }
        _loading = "";
    }

    /// <summary>
    /// Eine Lieferung: das Level in Quarantaene laden, den Feuer-Ausgleich bestimmen,
    /// den Teilbaum einsetzen, zerlegen, das Licht uebernehmen und das Level wieder entladen.
    /// </summary>
    private IEnumerator Load(int k)
    {
        // k is an owner index as queued by Want.
        var spec = _map.Expedition.Stages[k];
        var level = spec.Level.Value;
        _loading = $"Etappe {k + 1}: Level_{level}";
        _holdPhase = 0;
        var watch = Stopwatch.StartNew();
        DebugFrames.Enter("xp.laden");
        // High priority during the hold or behind the loading screen, normal for campfire loads,
        // low in the background. The title gate is passed only for campfire loads outside the
        // loading screen.
        yield return LevelQuarantine.LoadFor(level,
            _hold || LoadingScreenHandler.loading ? ThreadPriority.High :
            _cover ? ThreadPriority.Normal : ThreadPriority.Low,
            _cover && !LoadingScreenHandler.loading ? TitleGate : (Func<bool>)null);
        DebugFrames.Exit("xp.laden");
        _holdPhase = 1;
        // A failed level is recorded in _failed, so Want does not queue it again.
        if (!LevelQuarantine.IsLoaded)
        {
            _failed.Add(k);
            Plugin.Log.LogWarning($"[Forge/Expedition] Vanilla-Etappe {k + 1}: Level_{level} lädt nicht ({LevelQuarantine.Result["error"]}).");
            yield break;
        }
        var loadMs = watch.ElapsedMilliseconds;
        // Outside the loading screen each later step waits one frame, spreading the cost over
        // several frames.
        var sliced = !LoadingScreenHandler.loading;
        Taken taken = null;
        string why = null;
        var offset = V(spec.Offset);
        // The catalog piece's end point takes precedence over the stage's own End.
        var end = VanillaCatalog.Find(spec.Piece)?.End ?? V(spec.End);
        // True when the next stage reuses this island. The level's own campfire and chest then
        // serve as the camp, so nothing is dropped or cleared.
        var vanillaCamp = k + 1 < _map.Expedition.Stages.Count && _map.Expedition.Stages[k + 1].SameAs == k;
        var delta = Vector3.zero;
        var swaps = 0;
        var cleared = 0;
        var views = 0;
        JObject result = null;
        GameObject go = null;
        var raW = DebugFrames.Begin();
        DebugFrames.Tag("xp.einsetzen");
        try
        {
            var r = LevelQuarantine.Find(spec.LevelPath ?? "Map/Biome_2");
            // Das Feuer nahe dem Etappenende legt den Ausgleich fest.
            var fire = (Campfire)default;
            // Squared 40 m radius. The campfire closest to the stage end within it sets delta so
            // that fire lands on the end. Example: end (0, 100, 0) and fire (2, 98, 0) give delta
            // (-2, 2, 0). With no fire in range delta stays zero.
            var near = 40f * 40f;
            foreach (var c in r.GetComponentsInChildren<Campfire>(true))
            {
                var d = (c.transform.position - end).sqrMagnitude;
                if (d < near) { near = d; fire = c; }
            }
            if (fire != null) delta = end - fire.transform.position;
            // Scene swaps are applied to the quarantine copy before its subtree is taken.
            swaps = PlatformLook.ApplySceneSwaps(LevelQuarantine.LoadedScene, r);
            cleared = vanillaCamp ? 0 : ClearCamp(r);
        }
        catch (Exception e) { why = e.Message; }
        DebugFrames.End("xp.vorbereiten", raW);
        if (why == null && sliced) yield return null;
        raW = DebugFrames.Begin();
        if (why == null)
        {
            try
            {
                DebugFrames.Tag("xp.einsetzen");
                // Moves the subtree by offset plus delta, names the root with the prefix and stage
                // number searched for next, and passes the Drop names unless this is a vanilla
                // camp.
                result = LevelQuarantine.Take(spec.LevelPath ?? "Map/Biome_2", offset + delta, true, false, false, null,
                    vanillaCamp ? null : Drop, false, RootPrefix + (k + 1));
                go = SceneManager.GetActiveScene().GetRootGameObjects()
                    .FirstOrDefault(r => r.name == RootPrefix + (k + 1));
                if (go == null) throw new InvalidOperationException("eingesetzter Teilbaum nicht gefunden");
                // The count of network IDs assigned is only logged.
                views = NetViews.AssignVanilla(go.transform, k);
            }
            catch (Exception e) { why = e.Message; }
        }
        DebugFrames.End("xp.take", raW);
        if (why == null && sliced) yield return null;
        raW = DebugFrames.Begin();
        if (why == null)
            try
            {
                DebugFrames.Tag("xp.einsetzen");
                taken = new Taken
                {
                    Stage = k, Root = go, Shift = offset + delta,
                    Look = PlatformLook.Of(go.transform),
                };
                // Hands the first active campfire within 40 m of end + offset and the first active
                // respawn chest to the run as this stage's camp.
                if (vanillaCamp)
                    ExpeditionRun.AdoptVanilla(k,
                        FirstLive<Campfire>(go.transform, end + offset, 40f),
                        FirstLive<RespawnChest>(go.transform, null, 0f));
                // Each user stage gets its own profile copy with fog moved by the island's height
                // shift. Only for shared islands, the fog-height behaviours under each user's own
                // segment go into StageOnly, so Switch can enable just the current stage's.
                var users = UsersOf(k);
                foreach (var user in users)
                {
                    var piece = VanillaCatalog.Find(_map.Expedition.Stages[user].Piece);
                    var profile = piece != null
                    ? ProfileOf(LevelQuarantine.LoadedScene, piece, taken.Shift.y) : null;
                    if (profile != null) taken.Profiles[user] = profile;
                    var own = users.Count > 1 && piece != null
                        ? SegmentParentOf(LevelQuarantine.LoadedScene, piece, go.transform) : null;
                    if (own != null)
                        foreach (var f in own.GetComponentsInChildren<Peak.ForceFogShaderHeight>(true))
                            taken.StageOnly.Add((f, user));
                }
            }
            catch (Exception e) { why = e.Message; }
        DebugFrames.End("xp.felsMessen", raW);
        if (why == null && sliced) yield return null;
        raW = DebugFrames.Begin();
        if (why == null)
            try
            {
                DebugFrames.Tag("xp.einsetzen");
                // Parts are ordered by distance from the stage start plus its StageOffsets entry.
                Split(taken, V(spec.Start) + StageOffsets.Of(k));
                _taken[k] = taken;
                _shown = int.MinValue; // alten Auftritt neu prüfen
                Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Etappe {k + 1} eingesetzt: Level_{level} {spec.LevelPath} ({spec.Piece}" +
                    $"{(spec.Variant is { } ? " · " + spec.Variant : "")}), Feuer-Ausgleich {TerrainBuilder.Fmt(delta)}, " +
                    $"{result["objects"]} Objekte in {taken.Parts.Count} Teilen, {(int)result["dropped"] + cleared} entfernt, " +
                    $"{views} Netz-IDs, {swaps} Fels-Färbungen der Karte, " +
                    $"Laden {loadMs} ms, Einsetzen {result["ms"]} ms, " +
                    $"Tagesprofil {(taken.Profiles.Count > 0 ? string.Join(", ", taken.Profiles.Select(p => $"{p.Key + 1}: {p.Value.name}")) : "der Insel")}" +
                    $"{(result["singletonsAsleep"] is JArray sa && sa.Count > 0 ? ", Singletons der Insel bleiben, schlafend: " + string.Join(", ", sa) + "." : ".")}");
                // When the current stage uses this island, the day/night manager blends to its
                // profile at once.
                if (taken.Profiles.TryGetValue(ExpeditionRun.Current, out var now) &&
                    DayNightManager.instance != null) DayNightManager.instance.BlendProfiles(now);
                // Das Lager steht: Plattform-Fels auf die Karte.
                Arrange();
            }
            catch (Exception e) { why = e.Message; }
        DebugFrames.End("xp.teile", raW);
        // Any failed step marks the owner as failed, removes it, and destroys the inserted root
        // and profile copies. The level is still unloaded below.
        if (why != null)
        {
            _failed.Add(k);
            _taken.Remove(k);
            if (go != null) UnityEngine.Object.Destroy(go);
            if (taken != null) foreach (var (_, p) in taken.Profiles) if (p != null) UnityEngine.Object.Destroy(p);
            taken = null;
            Plugin.Log.LogWarning($"[Forge/Expedition] Vanilla-Etappe {k + 1} (Level_{level}): {why}");
        }

        VanillaLight light = null;
        _holdPhase = 2;
        DebugFrames.Enter("xp.licht");
        // Light is captured from the quarantine scene, which is why capture comes before
        // UnloadFor.
        if (taken != null) yield return VanillaLight.Capture(LevelQuarantine.LoadedScene, LightBoxOf(k),
            taken.Shift, l => light = l);
        DebugFrames.Exit("xp.licht");
        _holdPhase = 3;
        DebugFrames.Enter("xp.entladen");
        // Reached on both success and failure once the level loaded, so the quarantine scene is
        // always released.
        yield return LevelQuarantine.UnloadFor();
        DebugFrames.Exit("xp.entladen");
        OfflineCallbackFlush.Flush();
        if (taken == null) { light?.Dispose(); yield break; }
        _holdPhase = 4;
        if (light != null)
        {
            string report = null;
            DebugFrames.Enter("xp.lichtMalen");
            // The finally block disposes the captured light even when Paste throws.
            try { yield return light.Paste(r => report = r); }
            finally { light.Dispose(); DebugFrames.Exit("xp.lichtMalen"); }
            Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Etappe {k + 1}, Licht der Tageskarte: {report}.");
            // When Paste did not write the field, or no light was captured, ShowSteps starts
            // BakeLive once the island is fully on.
            if (!light.FieldWritten) taken.BakeOnShow = true;
        }
        else taken.BakeOnShow = true;
        if (taken.BakeOnShow) _shown = int.MinValue; // alten Auftritt neu prüfen
        Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Etappe {k + 1} bereit nach {watch.ElapsedMilliseconds} ms.");
    }

    /// <summary>Backt das Lichtvolumen der Insel nach ihrem Auftritt nach.</summary>
    private IEnumerator BakeLive(Taken t)
    {
        // The light box moved by Shift, that is, in scene coordinates.
        var box = LightBoxOf(t.Stage);
        var region = new Bounds(box.center + t.Shift, box.size);
        // Waits one frame and syncs transforms so the bake's physics queries see colliders just
        // switched on.
        yield return null;
        Physics.SyncTransforms();
        string sky = null, paint = null;
        yield return LightVolumeBake.PatchSteps(region, r => sky = r);
        // Painting runs only when the sky patch reported a result.
        if (sky != null)
            yield return LightVolumeExtender.PaintSteps(region,
                LightVolumeExtender.FieldSampler(), r => paint = r, false);
        Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Etappe {t.Stage + 1}: " +
            $"{sky ?? "Offenheit nicht nachgebacken (kein Feld)"}" +
            $"{(paint != null ? "; " + paint : "")}.");
    }

    private void Update()
    {
        if (_hold) NetKeepAlive.Pump(false);
        // Bei einem Bildausreisser wird laufende Arbeit bis zu dreimal ausgesetzt.
        var dt = Time.unscaledDeltaTime;
        // A spike is a frame over 20 ms that is also more than 1.8 times the average, outside the
        // loading screen and with fewer than 3 skips in a row. With an average of 16.7 ms, a 35 ms
        // frame counts; the fourth spike in a row runs the work anyway.
        bool willSwitch = !LoadingScreenHandler.loading &&
            dt > .02f && dt > 1.8f * _avgDt && _backedOff < 3;
        // Updated after the test with dt capped at 100 ms, at 5 % per frame, so a single long
        // frame hardly moves it.
        _avgDt = Mathf.Lerp(_avgDt, Mathf.Min(dt, .1f), .05f);
        // Work is only skipped when there is pending switching or dismantling; otherwise the skip
        // counter resets.
        if (willSwitch && (_switching || _dismantle.Count > 0))
        {
            _backedOff++;
            DebugFrames.Tag("xp.aussetzen");
        }
        else
        {
        _backedOff = 0;
        if (ExpeditionRun.Running) Switch();
        if (_dismantle.Count > 0 && !_switching) Dismantle();
        }
        // Checked even on skipped frames, so the hold can end while work is paused.
        if (_hold) UpdateHold();
    }

    internal static void Prepare(int stage)
    {
        if (_i == null) return;
        _i._early = stage;
        // Forces Switch to run so it picks up the announced stage.
        _i._shown = int.MinValue;
    }

    private const float MaxHoldSeconds = 240f;

    /// <summary>
    /// No limit behind the loading screen; otherwise a deadline 4 ms ahead in Stopwatch ticks, for
    /// example 40000 ticks at a frequency of 10 MHz.
    /// </summary>
    private static long Until() => LoadingScreenHandler.loading ? long.MaxValue
        : Stopwatch.GetTimestamp() + (long)(SliceMs * Stopwatch.Frequency / 1000.0);

    private static bool TimeLeft(long until) => Stopwatch.GetTimestamp() < until;

    private void Switch()
    {
        var want = ExpeditionRun.Current;
        // Nothing to do when the stage is unchanged and the last pass finished.
        if (want == _shown && !_switching) return;
        _shown = want;
        var yieldAt = Until();
        var raWs = DebugFrames.Begin();
        _taken.TryGetValue(OwnerOf(want), out var wanted);
        if (wanted != null && wanted.Root == null) wanted = null;
        Taken early = null;
        // The announced island only counts while its stage lies ahead of the current one and is a
        // different, live island.
        if (_early > want)
        {
            _taken.TryGetValue(OwnerOf(_early), out early);
            if (early != null && (early.Root == null || early == wanted)) early = null;
        }
        else _early = -1;

        // For shared islands, only the current stage's fog-height behaviours stay enabled; those
        // of the early island's stages are turned off.
        foreach (var arrived in new[] { wanted, early })
            if (arrived != null)
                foreach (var (p, st) in arrived.StageOnly)
                    if (p != null && p.enabled != (st == want)) p.enabled = st == want;
        var busy = false;
        if (wanted != null)
        {
            // Spawners are filled only after every part of the wanted island is on.
            if (!ShowSteps(wanted, yieldAt)) busy = true;
            else if (!FillSteps(wanted, yieldAt)) busy = true;
        }
        // The early island starts only once the wanted one is complete.
        if (early != null && (wanted == null || wanted.Shown))
            if (!ShowSteps(early, yieldAt)) busy = true;
        // Other active islands are hidden only when the wanted island is complete or absent. The
        // first hide that runs out of time stops the loop for this frame.
        if (wanted == null || wanted.Shown)
            foreach (var (_, t) in _taken)
                if (t != wanted && t != early && t.Root != null && t.Root.activeSelf
                    && !HideSteps(t, yieldAt)) { busy = true; break; }
        // Leaving this true makes the next frame's Switch continue where this one stopped.
        _switching = busy;
        DebugFrames.End("xp.schalten", raWs);
    }

    // Einen Vanilla-Gipfel schalten: erst das Gerüst, dann die Teile in Zeitscheiben.
    private bool ShowSteps(Taken t, long until)
    {
        // The root comes on first; Split left every part off, so only the frame becomes active.
        if (!t.Root.activeSelf)
        {
            var raAkw = Stopwatch.GetTimestamp();
            t.Root.SetActive(true);
            NoteSlow(t, "(Gerüst)", raAkw, 0);
            DebugFrames.Tag("xp.einschalten");
        }
        if (t.On < t.Parts.Count)
        {
            DebugFrames.Tag("xp.einschalten");
            do
            {
                // On advances before the null check, so destroyed parts are skipped yet still
                // counted as on.
                var p = t.Parts[t.On++];
                if (p == null) continue;
                var raAkw = Stopwatch.GetTimestamp();
                p.SetActive(true);
                NoteSlow(t, p.name, raAkw, t.On - 1);
            } while (t.On < t.Parts.Count && TimeLeft(until));
            if (t.On < t.Parts.Count) return false;
        }
        if (t.BakeOnShow)
        {
            t.BakeOnShow = false;
            StartCoroutine(BakeLive(t));
        }
        return true;
    }

    private static void NoteSlow(Taken t, string name, long since, int index)
    {
        var ms = (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
        // Only parts that took 12 ms or more are recorded, at most 8 per island.
        if (ms < SlowPartMs || t.Slow.Count >= 8) return;
        // A "(Gerüst)" entry describes the root rather than a part.
        var go = index < t.Parts.Count && name != "(Gerüst)" ? t.Parts[index] : t.Root;
        var cost = go == null ? ""
            : $"{go.GetComponentsInChildren<Transform>(true).Length} Transforms, " +
              $"{go.GetComponentsInChildren<Renderer>(true).Length} Renderer, " +
              $"{go.GetComponentsInChildren<Collider>(true).Length} Kollider, " +
              $"{go.GetComponentsInChildren<ParticleSystem>(true).Length} Partikel, " +
              $"{go.GetComponentsInChildren<Animator>(true).Length} Animatoren, " +
              $"{go.GetComponentsInChildren<AudioSource>(true).Length} Töne, " +
              $"{go.GetComponentsInChildren<MonoBehaviour>(true).Length} Skripte";
        var entry = $"{name} {ms:0.0} ms ({cost})";
        t.Slow.Add(entry);
        Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Etappe {t.Stage + 1}: teurer Teil beim Einschalten – {entry}.");
    }

    // Einen Vanilla-Gipfel abschalten, die Teile in Zeitscheiben, zuletzt das Gerüst.
    private static bool HideSteps(Taken t, long until)
    {
        // Switches parts off in reverse order of showing, so children go off before the parents
        // that Split placed ahead of them.
        if (t.On > 0)
        {
            DebugFrames.Tag("xp.ausschalten");
            do
            {
                var p = t.Parts[--t.On];
                if (p != null) p.SetActive(false);
            } while (t.On > 0 && TimeLeft(until));
            if (t.On > 0) return false;
        }
        // The root goes off only after every part is off.
        t.Root.SetActive(false);
        return true;
    }

    /// <summary>Füllt die Spawner der Insel; nur der Master-Client.</summary>
    private bool FillSteps(Taken t, long until)
    {
        // Non-master clients and already filled islands report done.
        if (t.Filled || !PhotonNetwork.IsMasterClient) return true;
        var mh = Singleton<MapHandler>.Instance;
        // Returns false until the map's initial fill is done, so Switch keeps retrying.
        if (mh == null || !ForgeSpawnerFill.InitialDone(mh)) return false;
        // Built once per island: live spawners, without Luggage, and without end-game flare
        // spawners unless the island is used by the last stage.
        if (t.Fill == null)
        {
            // Leuchtfackeln nur auf der Insel des Gipfels.
            var flares = UsersOf(t.Stage).Contains(_map.Expedition.Stages.Count - 1);
            t.Fill = t.Root.GetComponentsInChildren<ISpawner>()
                .Where(s => s is UnityEngine.Object ou && ou != null)
                .Where(s => s is not Luggage)
                .Where(s => flares || s is not Peak.EndgameFlareSpawner)
                .ToList();
        }
        if (t.FillAt < t.Fill.Count)
        {
            DebugFrames.Tag("xp.spawner");
            do
            {
                // FillAt advances first, so a spawner that throws is not retried.
                var s = t.Fill[t.FillAt++];
                if (s is not UnityEngine.Object o || o == null) continue;
                try
                {
                    var list = ForgeSpawnerFill.Fill(s);
                    // A null result is not counted as a filled spawner.
                    if (list == null) continue;
                    t.FillCount++;
                    t.FillItems += list.Count;
                    if (s is SingleItemSpawner && list.Count > 0) t.FillSingles += list.Count;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Forge/Expedition] Spawner füllen: {e.Message}");
                }
            } while (t.FillAt < t.Fill.Count && TimeLeft(until));
            if (t.FillAt < t.Fill.Count) return false;
        }
        t.Filled = true;
        // The spawner list is released once filling completes.
        t.Fill = null;
        if (t.FillCount > 0)
            Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Biom {t.Root.name}: {t.FillCount} Spawner gefüllt, {t.FillItems} Gegenstände " +
                $"(davon {t.FillSingles} aus Einzel-Spawnern: Skorpione, Dynamit …).");
        return true;
    }

    /// <summary>
    /// Destroys islands from the front of the list, their parts from last to first, within the time
    /// slice. An island with parts left stays at the front for the next frame, and its root is
    /// destroyed only after its last part.
    /// </summary>
    private void Dismantle()
    {
        var until = Until();
        var raWa = DebugFrames.Begin();
        DebugFrames.Tag("xp.abbauen");
        while (_dismantle.Count > 0)
        {
            var t = _dismantle[0];
            if (t.Root != null && t.Root.activeSelf) t.Root.SetActive(false);
            while (t.Root != null && t.Parts.Count > 0)
            {
                var p = t.Parts[^1];
                t.Parts.RemoveAt(t.Parts.Count - 1);
                if (p != null) UnityEngine.Object.DestroyImmediate(p);
                // At least one part is destroyed on each pass before the budget is checked.
                if (!TimeLeft(until)) break;
            }
            if (t.Root != null && t.Parts.Count > 0) break;
            if (t.Root != null) UnityEngine.Object.Destroy(t.Root);
            _dismantle.RemoveAt(0);
            Plugin.Log.LogInfo($"[Forge/Expedition] Vanilla-Etappe {t.Stage + 1} abgebaut.");
            if (!TimeLeft(until)) break;
        }
        DebugFrames.End("xp.abbauen", raWa);
    }

    /// <summary>Zerlegt eine eingesetzte Vanilla-Insel in schaltbare Teile, die nächsten
    /// zum Etappenstart zuerst; jeder Teil kommt nach seinen noch fehlenden Eltern.</summary>
    private static void Split(Taken t, Vector3 start)
    {
        // Measure records, after visiting all children, each subtree's weight, node count and
        // position sum. Walk descends from the root: an active child whose subtree weighs at most
        // 400, or has no children, becomes a part ranked by the distance from its subtree's mean
        // position to start. Heavier children are split further, and inactive children are
        // skipped.
        var weight = new Dictionary<Transform, int>();
        var size = new Dictionary<Transform, int>();
        var sum = new Dictionary<Transform, Vector3>();
        var parts = new List<(Transform Part, float Dist)>();

        void Measure(Transform n)
        {
            var w = WeightOf(n);
            var count = 1;
            var pos = n.position;
            foreach (Transform child in n)
            {
                Measure(child);
                w += weight[child];
                count += size[child];
                pos += sum[child];
            }
            weight[n] = w;
            size[n] = count;
            sum[n] = pos;
        }

        void Walk(Transform n)
        {
            foreach (Transform child in n)
            {
                if (!child.gameObject.activeSelf) continue;
                if (weight[child] <= MaxWeight || child.childCount == 0)
                    parts.Add((child, (sum[child] / size[child] - start).sqrMagnitude));
                else Walk(child);
            }
        }

        var root = t.Root.transform;
        Measure(root);
        Walk(root);
        t.Parts.Clear();
        var added = new HashSet<Transform>();
        var chain = new List<Transform>();
        // Example: root > A (900) > B (300) and C (700) > D, E. With D nearest, the list becomes
        // A, C, D, then B, then E.
        foreach (var (part, _) in parts.OrderBy(p => p.Dist))
        {
            chain.Clear();
            // Collects the part's ancestors below the root that are not yet listed; the climb
            // stops at the first one already added, since its own ancestors came before it.
            for (var g = part.parent; g != null && g != root && added.Add(g); g = g.parent)
                chain.Add(g);
            for (var h = chain.Count - 1; h >= 0; h--) t.Parts.Add(chain[h].gameObject);
            t.Parts.Add(part.gameObject);
        }
        // Everything listed starts off, including the split ancestors, and On = 0 means no part is
        // switched on.
        foreach (var p in t.Parts) p.SetActive(false);
        t.On = 0;
    }

    // Geschätzte Einschaltkosten eines Knotens nach seinen Komponenten.
    private static int WeightOf(Transform n)
    {
        // Every node weighs 1 plus the cost of each non-Transform component. A SplineExtrude
        // behaviour alone reaches MaxWeight, so any subtree holding one is never grouped into a
        // larger part.
        n.GetComponents(_components);
        var w = 1;
        foreach (var c in _components)
        {
            if (c is null || c is Transform) continue;
            // Order matters: MeshCollider must match before the general Collider case.
            w += c switch
            {
                AudioSource => 15,
                ParticleSystem => 8,
                Animator => 10,
                MeshCollider => 6,
                Collider => 2,
                Light => 4,
                MonoBehaviour mb => mb.GetType().Name == "SplineExtrude" ? MaxWeight : 4,
                _ => 1,
            };
        }
        return w;
    }

    // Entfernt Respawn-Truhen und die Beerenbüsche an den Feuerstellen des Levels.
    private static int ClearCamp(Transform src)
    {
        // Collects respawn chests by name, plus berry bushes with one specific spawn pool that
        // stand within 15 m of any campfire (225 is 15 squared).
        var doomed = new List<GameObject>();
        foreach (var tr in src.GetComponentsInChildren<Transform>(true))
            if (tr != null && (tr.name == "RespawnChest" || tr.name.StartsWith("RespawnChest (", StringComparison.Ordinal)))
                doomed.Add(tr.gameObject);
        var fires = src.GetComponentsInChildren<Campfire>(true).Select(f => f.transform.position).ToList();
        foreach (var bush in src.GetComponentsInChildren<BerryBush>(true))
            if (bush != null && (int)bush.spawnPool == 33554432
                && fires.Any(f => (bush.transform.position - f).sqrMagnitude < 225f))
                doomed.Add(bush.gameObject);
        var removed = 0;
        // Destroys only objects that have no other doomed object above them, since destroying an
        // ancestor already removes its children; the count covers these top-level objects only.
        foreach (var go in doomed.Distinct())
            if (go != null && !doomed.Any(o => o != go && o != null && go.transform.IsChildOf(o.transform)))
            {
                UnityEngine.Object.DestroyImmediate(go);
                removed++;
            }
        return removed;
    }

    /// <summary>
    /// Lets the map builder reapply the platform rock after it rebuilds.
    /// </summary>
    internal static void AfterBuilt() => _i?.Arrange();

    /// <summary>Gibt den Lager-Plattformen der Karte den Fels der eingesetzten Etappen.</summary>
    private void Arrange()
    {
        var mh = Singleton<MapHandler>.Instance;
        var root = mh != null ? MapBuilder.FindRoot(mh) : null;
        // Does nothing while the built map root cannot be found.
        if (root == null || _map?.Expedition == null) return;
        try { ApplyLooks(root); }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Fels der Lager-Plattform: {e.Message}"); }
    }

    private static T FirstLive<T>(Transform root, Vector3? near, float radius) where T : Component
    {
        // Nur hierarchieweit aktive Treffer.
        T best = null;
        // A hit must lie strictly inside the radius; each closer hit shrinks the search radius.
        // With no position the first active hit is returned.
        var r2 = radius * radius;
        foreach (var c in root.GetComponentsInChildren<T>(true))
        {
            var alive = true;
            // Only activeSelf below the given root is checked; the root's own state is ignored.
            for (var p = c.transform; p != null && p != root; p = p.parent)
                if (!p.gameObject.activeSelf) { alive = false; break; }
            if (!alive) continue;
            if (near == null) return c;
            var d = (c.transform.position - near.Value).sqrMagnitude;
            if (d < r2) { r2 = d; best = c; }
        }
        return best;
    }

    private void ApplyLooks(Transform root)
    {
        // Platform parts are grouped by camp label, such as "Absturzstelle", "Lager n" or
        // "Gipfel".
        var parts = PlatformLook.PartsByCamp(root, _map);
        if (parts.Count == 0) return;
        var last = _map.Expedition.Stages.Count - 1;
        foreach (var t in _taken.Values)
        {
            if (t.Root == null || t.Look == null || t.Look.Count == 0) continue;
            // Each user stage u touches its start platform ("Absturzstelle" for 0, else "Lager u")
            // and its end platform ("Gipfel" for the last stage, else "Lager u+1"). The end
            // platform gets level 1, and the start platform gets level 1 only for stage 0. For
            // stage 2 that means "Lager 2" at level 0 and "Lager 3" at level 1.
            foreach (var user in UsersOf(t.Stage))
                foreach (var (at, band) in new[] {
                    (user == 0 ? "Absturzstelle" : $"Lager {user}", user == 0),
                    (user == last ? "Gipfel" : $"Lager {user + 1}", true) })
                    if (parts.TryGetValue(at, out var list))
                    {
                        var look = t.Look.Pick(list, out var area);
                        if (look == null) continue;
                        var lvl = band ? 1 : 0;
                        // A choice is replaced only by a higher level, or by the same level with a
                        // larger touched area, so an island's own end camp beats the next island's
                        // start.
                        if (!_looks.TryGetValue(at, out var was) || was.Level < lvl
                            || (was.Level == lvl && was.Area < area))
                        {
                            _looks[at] = (look, lvl, area);
                            Plugin.Log.LogInfo($"[Forge/Expedition] {at}: Fels der Plattform '{look.name}' aus Etappe {user + 1}" +
                                $"{(band ? "" : " (Biom danach)")} " +
                                (area > 0 ? $"(berührt, {area:0} m³)" : "(häufigster Fels im Biom)") +
                                $" – Fels im Biom: {t.Look.Summary}.");
                        }
                    }
        }
        // Applies every recorded choice, including those from earlier calls.
        foreach (var (at, look) in _looks)
            if (parts.TryGetValue(at, out var list)) PlatformLook.Apply(list, look.M);
    }

    internal static DayNightProfile ProfileOf(int stage)
    {
        if (_i == null) return null;
        var o = _i.OwnerOf(stage);
        // Null when the stage has no island, the island is not loaded or its root is gone, or no
        // profile was made for this stage.
        return o >= 0 && _i._taken.TryGetValue(o, out var t)
            && t.Root != null && t.Profiles.TryGetValue(stage, out var p) ? p : null;
    }

    private static DayNightProfile ProfileOf(Scene scene, VanillaCatalog.Piece piece, float shiftY)
    {
        try
        {
            // Takes the segment's own profile first; otherwise the first segment of the same biome
            // type, variant segments before regular ones.
            var handler = HandlerOf(scene);
            var profile = SegmentOf(handler, piece)?._dayNightProfile;
            if (profile == null && handler?.segments != null)
                foreach (var s in (handler.variantSegments ?? Array.Empty<MapHandler.MapSegment>()).Concat(handler.segments))
                    if (s != null && (int)s._biome == piece.Type && s._dayNightProfile != null) { profile = s._dayNightProfile; break; }
            if (profile == null) return null;
            // The copy keeps the level's asset unchanged when the fog is shifted. The flag keeps
            // it through Resources.UnloadUnusedAssets after the level unloads, and the copy is
            // destroyed when its island is dropped.
            var p = UnityEngine.Object.Instantiate(profile);
            p.name = profile.name + " (Tageskarte)";
            p.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ShiftFogHeight(p, shiftY);
            return p;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Forge/Expedition] Tagesprofil der Tageskarte: {e.Message}");
            return null;
        }
    }

    private static MapHandler HandlerOf(Scene scene)
    {
        if (!scene.IsValid()) return null;
        foreach (var r in scene.GetRootGameObjects())
        {
            // The first MapHandler under any root object, inactive ones included.
            var h = r.GetComponentInChildren<MapHandler>(true);
            if (h != null) return h;
        }
        return null;
    }

    private static MapHandler.MapSegment SegmentOf(MapHandler h, VanillaCatalog.Piece piece)
    {
        if (h?.segments == null || piece.GameSegment >= h.segments.Length) return null;
        var want = (Biome.BiomeType)piece.Type;
        var s = h.segments[piece.GameSegment];
        if (s == null) return null;
        // The segment at the piece's index if its biome matches; otherwise its variant segment if
        // that one matches; otherwise null.
        if (s._biome == want) return s;
        if (s.hasVariant && h.variantSegments != null && s.variantBiomeIndex >= 0
            && s.variantBiomeIndex < h.variantSegments.Length
            && h.variantSegments[s.variantBiomeIndex] is { } v && v._biome == want)
            return h.variantSegments[s.variantBiomeIndex];
        return null;
    }

    /// <summary>Das Segment der Etappe innerhalb des eingesetzten Teilbaums, sonst null.</summary>
    private static Transform SegmentParentOf(Scene scene, VanillaCatalog.Piece piece, Transform taken)
    {
        try
        {
            var own = SegmentOf(HandlerOf(scene), piece)?.segmentParent;
            // Only a segment parent lying inside the inserted subtree is returned.
            return own != null && own.transform.IsChildOf(taken) ? own.transform : null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Forge/Expedition] Segment der Tageskarte: {e.Message}");
            return null;
        }
    }

    /// <summary>Verschiebt HeightFogHeight des Profils um den Höhenversatz der Insel.</summary>
    private static void ShiftFogHeight(DayNightProfile p, float dy)
    {
        // Shifts below 1 mm are ignored.
        if (p == null || Mathf.Abs(dy) < .001f) return;
        const DayNightManager.ShaderParams hf = DayNightManager.ShaderParams.HeightFogHeight;
        foreach (var list in new[] { p.globalShaderFloats, p.globalStaticShaderFloats })
            if (list != null) foreach (var e in list) if (e != null && e.parameter == hf) e.paramValue += dy;
        if (p.animatedGlobalShaderFloats != null)
            foreach (var a in p.animatedGlobalShaderFloats)
                if (a?.paramValue != null && a.parameter == hf)
                {
                    // AnimationCurve.keys returns a copy of the struct keys, so the edited keys
                    // are written back as a new curve that keeps both wrap modes.
                    var ks = a.paramValue.keys;
                    for (var i = 0; i < ks.Length; i++) ks[i].value += dy;
                    a.paramValue = new AnimationCurve(ks)
                    { preWrapMode = a.paramValue.preWrapMode, postWrapMode = a.paramValue.postWrapMode };
                }
    }

    private static string FogHeightOf(DayNightProfile p)
    {
        if (p == null) return "–";
        const DayNightManager.ShaderParams hf = DayNightManager.ShaderParams.HeightFogHeight;
        var vals = new List<string>();
        foreach (var (list, kind) in new[] { (p.globalShaderFloats, "blend"), (p.globalStaticShaderFloats, "fest") })
            if (list != null) foreach (var e in list) if (e != null && e.parameter == hf)
                vals.Add($"{kind} {e.paramValue:0.#}");
        if (p.animatedGlobalShaderFloats != null)
            foreach (var a in p.animatedGlobalShaderFloats)
                if (a?.paramValue != null && a.parameter == hf) vals.Add($"anim {a.paramValue.Evaluate(.5f):0.#}");
        return vals.Count > 0 ? string.Join(", ", vals) : "–";
    }

    /// <summary>
    /// A missing or shorter array gives the zero vector.
    /// </summary>
    private static Vector3 V(float[] a) => a != null && a.Length >= 3
        ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;

    /// <summary>Zustand für die Diagnose.</summary>
    internal static JObject State()
    {
        // Stage numbers in the snapshot are one-based; everything is empty or false without an
        // instance.
        return new JObject
        {
            ["active"] = _i != null,
            ["loading"] = _i?._loading ?? "",
            ["holding"] = Holding,
            ["preloaded"] = _i != null ? $"{_i._holdDone}/{_i._holdTotal}" : "",
            ["preloadSeconds"] = new JArray(_i?._holdSeconds.Select(s => Math.Round(s, 1)) ?? Enumerable.Empty<double>()),
            ["switching"] = _i != null && _i._switching,
            ["dismantling"] = _i?._dismantle.Count ?? 0,
            ["parts"] = new JArray(_i?._taken.Values.Select(t => $"{t.Stage + 1}: {t.On}/{t.Parts.Count}") ?? Enumerable.Empty<string>()),
            ["slow"] = new JArray(_i?._taken.Values.SelectMany(t => t.Slow.Select(s => $"{t.Stage + 1}: {s}")) ?? Enumerable.Empty<string>()),
            ["fog"] = new JArray(_i?._taken.Values.SelectMany(t =>
                t.Profiles.Select(p => $"{p.Key + 1}: Profil {p.Value?.name} HeightFogHeight {FogHeightOf(p.Value)}")
                .Concat(t.StageOnly.Select(s => $"{s.Stage + 1}: {(s.O != null ? s.O.GetType().Name + " '" + s.O.name + "'" : "–")} {(s.O != null && s.O.enabled ? "an" : "aus")}"))) ?? Enumerable.Empty<string>()),
            ["queue"] = new JArray(_i?._queue.Select(k => k + 1) ?? Enumerable.Empty<int>()),
            ["taken"] = new JArray(_i?._taken.Values.Select(t =>
                $"{t.Stage + 1}{(t.Root != null && t.Root.activeSelf ? " an" : " aus")}") ?? Enumerable.Empty<string>()),
            ["failed"] = new JArray(_i?._failed.Select(k => k + 1) ?? Enumerable.Empty<int>()),
            ["views"] = new JArray(_i?._taken.Values.Where(t => t.Root != null)
                .Select(t => ViewPrint(t)) ?? Enumerable.Empty<string>()),
        };
    }

    // Fingerabdruck der PhotonViews einer Insel (FNV-1a über ID und Name).
    private static string ViewPrint(Taken t)
    {
        // Standard 64-bit FNV offset basis and prime. Each UTF-16 character of "ID:name" is folded
        // in, over the views sorted by ID. An island without views reports 0 views with lo and hi
        // left at their start values.
        ulong h = 14695981039346656037UL; int n = 0, lo = int.MaxValue, hi = int.MinValue;
        foreach (var v in t.Root.GetComponentsInChildren<PhotonView>(true).OrderBy(v => v.ViewID))
        {
            var key = $"{v.ViewID}:{v.gameObject.name}";
            foreach (var b in key) { h = (h ^ b) * 1099511628211UL; }
            n++; lo = Mathf.Min(lo, v.ViewID); hi = Mathf.Max(hi, v.ViewID);
        }
        return $"{t.Stage + 1}: {n} Views {lo}–{hi} fp {h:x16}";
    }

    private sealed class Taken
    {
        internal int Stage;
        internal GameObject Root;
        internal bool Filled;
        internal Vector3 Shift;
        /// <summary>
        /// True only when the root is active and every part has been switched on.
        /// </summary>
        internal bool Shown => Root != null && Root.activeSelf && !(On < Parts.Count);

        /// <summary>
        /// Requests a live light bake on the next complete show; ShowSteps clears it when it starts
        /// the bake.
        /// </summary>
        internal bool BakeOnShow;
        internal PlatformLook Look;
        internal int On; // wie viele Teile stehen
        /// <summary>
        /// Pending spawners while filling runs in slices; FillAt is the next index, and the list is
        /// dropped when done.
        /// </summary>
        internal List<ISpawner> Fill;
        internal int FillAt;
        internal int FillCount;
        internal int FillItems;
        internal int FillSingles;
        /// <summary>
        /// One profile copy per user stage, owned by this island and destroyed with it.
        /// </summary>
        internal readonly Dictionary<int, DayNightProfile> Profiles = new();
        internal readonly List<GameObject> Parts = new();
        internal readonly List<string> Slow = new();
        /// <summary>
        /// Behaviours that Switch enables only while their stage is the current one.
        /// </summary>
        internal readonly List<(Behaviour O, int Stage)> StageOnly = new();

    }
}
