/*
 * Decides, for each spawner call of one map build, whether its placements are replayed from a
 * recording or searched and then recorded. Prepare computes the static key KS and the environment
 * fingerprint E, reads the local and shipped cache files, and sorts their area records into a
 * replayable table and a compare-only table. For each area the caller calls TryReplay first; if it
 * returns false, the area is searched and Record is called, which consumes the Pending state
 * TryReplay left behind. Both paths fold the area's fingerprint into the rolling chain and append
 * an AreaRec to the run, so areas must arrive in the same order as in the recording. Commit logs a
 * summary and writes the run only where it differs from both files, and Abort marks the build
 * failed so that nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Launch;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LorviNex.Build
{
  /// <summary>One build's placement cache state: the keys, both cache files and the recording of this run.
  /// Each spawner call is decided on its own - replayed where a verified recording exists, searched and
  /// recorded otherwise.</summary>
  internal sealed class ScatterCacheSession
  {
    private readonly PeakMap _map;
    private readonly string _mapDir;
    private readonly Transform _root;
    private readonly ScatterCacheMode _mode;
    /// <summary>
    /// Assigned from outside this class and only shown in LogOpen's message.
    /// </summary>
    internal long OpenMs;

    /// <summary>Keys the call keys are derived from (a host's recording may override this build's own).</summary>
    private ulong _keyKS, _keyE;
    /// <summary>Rolling chain over the results of every area so far; part of every call key.</summary>
    private ulong _r;
    /// <summary>
    /// Content value returned by EnvironmentFingerprint; Commit writes it into the saved file, but
    /// EffectiveBytes does not include it.
    /// </summary>
    private ulong _content;

    /// <summary>
    /// _local is the file at LocalPath for this build's KS and E, so a local file of another
    /// environment is never opened; _shipped comes from the map folder, or is the host's upload in
    /// Host mode.
    /// </summary>
    private ScatterCache.CacheFile _local, _shipped;
    /// <summary>
    /// Problem text from ScatterCache.Read; a null file with a null problem is treated as an absent
    /// file (LogOpen omits it, Describe shows it as missing).
    /// </summary>
    private string _localProblem, _shippedProblem;
    /// <summary>
    /// Spec indices re-scattered one by one in the editor, from ScatterCache.ManualOf; may be null.
    /// </summary>
    private HashSet<int> _manual;
    /// <summary>True once an area re-scattered in the editor is reached: every later area is searched.</summary>
    private bool _tailInvalid;
    /// <summary>
    /// _failed is set only by Abort and stops Commit from saving; _committed makes Commit run once;
    /// _failReason keeps the first Abort reason.
    /// </summary>
    private bool _failed;
    private bool _committed;
    private string _failReason;

    private int _replayed, _replayedObjects, _searched, _uncacheable, _mismatches;
    private int _verifiedSame, _verifiedDiff, _staleSame, _staleDiff;
    private int _rotSearched, _rotFailed, _rotInput;
    private int _recNonFixed, _recInput, _recSearched, _recFailed;
    private long _replayMs;
    /// <summary>
    /// Set by TryReplay for the current call and cleared by Record or by a successful replay, so it
    /// carries the replay outcome from one method to the other.
    /// </summary>
    private Pending _pending;
    private int _stageReplays;
    /// <summary>
    /// True only in Shipped mode during a multiplayer flight; then the shipped file counts as fresh
    /// even when it came from older code, so that all players replay the same placements.
    /// </summary>
    private bool _multiplayer;
    private bool _fromHost;

    /// <summary>
    /// This build's own keys, always computed in Prepare; call keys may instead use the host
    /// recording's keys held in _keyKS and _keyE.
    /// </summary>
    internal ulong KS { get; private set; }
    internal ulong E { get; private set; }
    internal int EnvColliders { get; private set; }
    internal int EnvSkippedItems { get; private set; }
    internal int EnvSkippedNetworked { get; private set; }

    // Statistics of this build.
    internal int Replayed => _replayed;
    internal int ReplayedObjects => _replayedObjects;
    internal int SearchedAreas => _searched;
    internal int Uncacheable => _uncacheable;
    internal int Mismatches => _mismatches;
    internal long ReplayMs => _replayMs;
    internal int RotViaInput => _rotInput;
    internal int RotSearched => _rotSearched;
    internal int RotFailed => _rotFailed;
    // Recording overhead: rotations without a fixpoint and how they were made replayable.
    internal int RecNonFixed => _recNonFixed;
    internal int RecViaInput => _recInput;
    internal int RecSearched => _recSearched;
    internal int RecFailed => _recFailed;
    internal string ModeName => ModeText;
    internal string MapId => _map?.Id ?? "";
    /// <summary>Areas replayed from the recordings of the expedition's stages.</summary>
    internal int StageReplays => _stageReplays;

    /// <summary>Replayable recording of the same area in its stage's own recording, or null.</summary>
    private ScatterCache.AreaRec StageRecord(ScatterSpec spec, int seed) {
      // Only areas with a Source take part; the source gives the stage, the spec index in that
      // stage and the expected spec hash.
      var src = spec?.Source;
      if (src == null || _mapDir == null || !ExpeditionRun.IsExpedition(_map)) return null;   // expedition maps only
      // The file read for a stage is stored even when it is null, so a missing or unreadable stage
      // recording is read and warned about only once per session.
      if (!_stageFiles.TryGetValue(src.Stage, out var f)) {
        var path = ScatterCache.StagePath(_mapDir, src.Stage);
        f = ScatterCache.Read(path, out var problem);
        if (f == null && problem != null)
          Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache: Aufzeichnung von Etappe {src.Stage + 1} unbrauchbar ({problem}).");
        // Code mismatch only logs here; the replay still has to reproduce the recorded fingerprint
        // in Replay before it is accepted.
        if (f != null && !string.Equals(f.Code, ScatterCache.CodeId, StringComparison.Ordinal))
          Plugin.Log.LogInfo($"[Forge] Platzierungs-Cache: Aufzeichnung von Etappe {src.Stage + 1} stammt von einem älteren Mod-Stand – sie wird trotzdem abgespielt (Prüfwert sichert ab).");
        _stageFiles[src.Stage] = f;
      }
      if (f == null) return null;
      // The stage record is matched by spec index, seed, status 0 and its hash as 16 hex digits
      // against the source's hash (case ignored), not by call key, so it does not depend on this
      // build's chain.
      foreach (var r in f.Areas)
        if (r.SpecIndex == src.Index && r.Seed == seed && r.Status == 0
            && string.Equals(r.SpecHash.ToString("x16"), src.Hash, StringComparison.OrdinalIgnoreCase))
          return r;
      return null;
    }

    /// <summary>
    /// Copy of _r after the last Chain call; PredictFullReplay restores it, and Commit hands it on
    /// as ScatterCache.LastChainResult.
    /// </summary>
    internal ulong ChainResult { get; private set; }

    /// <summary>Recordings this build may replay, by call key.</summary>
    private readonly Dictionary<ulong, ScatterCache.AreaRec> _known = new Dictionary<ulong, ScatterCache.AreaRec>();
    /// <summary>Recordings of other mod releases: never replayed, only compared with the search.</summary>
    private readonly Dictionary<ulong, ScatterCache.AreaRec> _stale = new Dictionary<ulong, ScatterCache.AreaRec>();
    /// <summary>Every area of this build in order; written back as the recording.</summary>
    private readonly List<ScatterCache.AreaRec> _run = new List<ScatterCache.AreaRec>();
    /// <summary>One line per searched area with a notable reason, logged with the summary.</summary>
    private readonly List<string> _lines = new List<string>();
    /// <summary>Recordings of the expedition's stages by stage index, read on demand.</summary>
    private readonly Dictionary<int, ScatterCache.CacheFile> _stageFiles = new Dictionary<int, ScatterCache.CacheFile>();

    /// <summary>
    /// Only stores its arguments; Prepare must run before any call is keyed, because Key reads the
    /// keys it sets.
    /// </summary>
    internal ScatterCacheSession(PeakMap map, string mapDir, Transform root, ScatterCacheMode mode) {
      _map = map; _mapDir = mapDir; _root = root; _mode = mode;
    }

    internal ScatterCacheMode Mode => _mode;

    /// <summary>Compute the keys and read the cache files.</summary>
    internal void Prepare() {
      ScatterCache.ForgetPrefabs();
      KS = ScatterCache.StaticKey(_map);
      // E covers the colliders of the environment under _root; the counts of colliders and skipped
      // ones are kept for the log and the saved file.
      E = ScatterCache.EnvironmentFingerprint(_map, _root, out var colliders, out var skItems, out var skNet, out _content);
      EnvColliders = colliders; EnvSkippedItems = skItems; EnvSkippedNetworked = skNet;
      // By default calls are keyed with this build's own keys; Host mode below may replace them.
      _keyKS = KS; _keyE = E;
      _manual = ScatterCache.ManualOf(_map.Id);
      _multiplayer = _mode == ScatterCacheMode.Shipped && ScatterCache.MultiplayerFlight;
      // The local path is derived from KS and E, so changing either selects a different local
      // file.
      _local = ScatterCache.Read(ScatterCache.LocalPath(_map, KS, E), out _localProblem);
      _shipped = ScatterCache.Read(ScatterCache.ShippedPath(_mapDir), out _shippedProblem);
      // A host upload is used only in Host mode; it replaces the shipped file and its read
      // problem.
      if (_mode == ScatterCacheMode.Host && ScatterCache.HostOverride is { } uploaded) {
        _shipped = uploaded; _shippedProblem = null; _fromHost = true;
      }
      // Cleared in every mode, so an upload left over is never applied to a later build.
      ScatterCache.HostOverride = null;
      if (_mode == ScatterCacheMode.Host) {
        // The host's recording is decisive: its keys are used even where this environment differs.
        var offer = _shipped ?? _local;
        if (offer != null && (offer.KS != KS || offer.E != E)) {
          _keyKS = offer.KS; _keyE = offer.E;
          Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Die Aufzeichnung des Hosts passt nicht zur Umgebung hier "
            + $"(KS {offer.KS:x16}/{KS:x16}, E {offer.E:x16}/{E:x16}) – sie wird trotzdem abgespielt.");
        }
      }

      // Shipped is walked before local and existing keys are kept, so on a duplicate key the
      // shipped record wins.
      foreach (var file in new[] { _shipped, _local }) {
        if (file == null) continue;
        // Fresh files feed _known (replayable); the others feed _stale, which TryReplay only uses
        // to remember the old result for comparison.
        var target = Fresh(file) ? _known : _stale;
        foreach (var r in file.Areas) if (!target.ContainsKey(r.K)) target[r.K] = r;
      }
    }

    /// <summary>
    /// Every file is fresh in Host mode; in multiplayer the shipped file is fresh whatever its
    /// code; otherwise a file is fresh only when its Code equals ScatterCache.CodeId exactly.
    /// </summary>
    private bool Fresh(ScatterCache.CacheFile file) {
      if (file == null) { return false; }
      if (_mode == ScatterCacheMode.Host) return true;
      if (ReferenceEquals(file, _shipped) && _multiplayer) return true;
      return string.Equals(file.Code, ScatterCache.CodeId, StringComparison.Ordinal);
    }

    /// <summary>The host's recording was used (multiplayer client).</summary>
    internal bool FromHost => _fromHost;

    /// <summary>The serialized recording of this build: the shipped file itself if this build reproduced it,
    /// this build's run otherwise, none if nothing was recorded.</summary>
    internal byte[] EffectiveBytes(out string source) {
      source = null;
      // A failed build or an empty run yields no bytes and a null source.
      if (_failed || _run.Count == 0) return null;
      var shippedPath = ScatterCache.ShippedPath(_mapDir);
      // When this run matches the shipped file area by area, its bytes on disk are returned
      // unchanged instead of re-serialising the same data.
      if (Same(_shipped) && shippedPath != null && File.Exists(shippedPath)) {
        source = "mitgelieferte Aufzeichnung";
        return File.ReadAllBytes(shippedPath);
      }
      source = "Aufzeichnung dieses Aufbaus";
      // Otherwise the run is serialised with this build's own KS and E and the final chain; Flags
      // is 0 here.
      return ScatterCache.Serialize(new ScatterCache.CacheFile {
        KS = KS, E = E, R = ChainResult,
        MapId = _map.Id ?? "", Revision = _map.Revision.ToString(CultureInfo.InvariantCulture),
        GameBuild = ScatterCache.GameBuild(), ModVersion = "0.5.1",
        Code = ScatterCache.CodeId,
        Created = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        Flags = 0u,
        Areas = new List<ScatterCache.AreaRec>(_run),
        SkippedItems = EnvSkippedItems, SkippedNetworked = EnvSkippedNetworked,
      });
    }

    internal void LogOpen() {
      // Returns null for an absent file, so the Where below drops it and an empty list produces
      // the no-recording message.
      string Source(ScatterCache.CacheFile f, string problem, string label) {
        if (f == null) return problem == null ? null : label + " unbrauchbar (" + problem + ")";
        // Marks a file whose keys differ from this build's own, and states whether it is only
        // compared or still replayed for multiplayer.
        return label + " " + f.Areas.Count + " Flächen" + (f.E == E && f.KS == KS ? "" : " (andere Umgebung)")
          + (!Fresh(f) ? " (älterer Mod-Stand – wird nur mit der Suche verglichen)"
            : _multiplayer && ReferenceEquals(f, _shipped) && !string.Equals(f.Code, ScatterCache.CodeId, StringComparison.Ordinal)
              ? " (älterer Mod-Stand – im Mehrspieler trotzdem abgespielt, damit alle dieselbe Welt haben)" : "");
      }
      var roots = new List<string> {
        Source(_shipped, _shippedProblem, "mitgeliefert"),
        Source(_local, _localProblem, "lokal"),
      }.Where(s => s != null).ToList();
      Plugin.Log.LogInfo("[Forge] Platzierungs-Cache (" + ModeText + "): " + (roots.Count > 0 ? string.Join(", ", roots) : "keine Aufzeichnung – alle Flächen werden gesucht und danach aufgezeichnet")
        + $" · Umgebung E={E:x16} aus {EnvColliders} Kollidern{SkippedText}, KS={KS:x16} · {OpenMs} ms"
        + (_fromHost ? " · Mehrspieler: Aufzeichnung des Hosts (vom Server)" : "")
        + (_multiplayer ? " · Mehrspieler: die mitgelieferte Aufzeichnung gilt für alle" + (_shipped == null ? " – FEHLT hier, betroffene Flächen werden gesucht (Welt kann vom Host abweichen)" : "") : "")
        + (_manual != null ? $" · im Editor einzeln neu gestreut: {_manual.Count} Fläche(n)" : "")
        + ".");
    }

    private string SkippedText {
      get {
        // Empty when nothing was skipped; otherwise lists only the nonzero counts in parentheses.
        if (EnvSkippedItems + EnvSkippedNetworked == 0) return "";
        var parts = new List<string>();
        if (EnvSkippedItems > 0) parts.Add($"{EnvSkippedItems} an Gegenständen");
        if (EnvSkippedNetworked > 0) parts.Add($"{EnvSkippedNetworked} vernetzte");
        return " (ohne " + string.Join(", ", parts) + ")";
      }
    }

    private string ModeText {
      get {
        switch (_mode) {
          case ScatterCacheMode.Strict: return "Editor";
          case ScatterCacheMode.Shipped: return "Flug";
          case ScatterCacheMode.Host: return "Host-Vorgabe";
          case ScatterCacheMode.VerifyOnly: return "Prüfmodus";
          default: return _mode.ToString();
        }
      }
    }

    /// <summary>Key of one spawner call: FNV-1a over the session keys, the spec, its seed, the props and the chain so far.</summary>
    private ulong Key(ulong specHash, int seed, ulong props) {
      // 64-bit FNV-1a offset basis; the leading tag keeps call keys apart from the chain hashes,
      // which start with a different tag.
      ulong h = 14695981039346656037UL;
      ScatterCache.Fnv.Mix(ref h, "PMFC-K");
      ScatterCache.Fnv.Mix(ref h, _keyKS);
      ScatterCache.Fnv.Mix(ref h, _keyE);
      ScatterCache.Fnv.Mix(ref h, specHash);
      ScatterCache.Fnv.Mix(ref h, seed);
      ScatterCache.Fnv.Mix(ref h, props);
      // Mixing in the chain means one area that yields a different result changes the key of every
      // later area, so their recordings are no longer found in _known.
      ScatterCache.Fnv.Mix(ref h, _r);
      return h;
    }

    /// <summary>Whether every area of the work list would be replayed; leaves the chain untouched.</summary>
    internal bool PredictFullReplay(IEnumerable<(PropSpawner, ScatterSpec)> work, out string why) {
      // Runs the same lookups as TryReplay, chaining recorded results instead of placing objects;
      // any area that would be searched ends the prediction with a reason in why.
      why = null;
      if (_mode == ScatterCacheMode.VerifyOnly) { why = "Prüfmodus"; return false; }
      if (_tailInvalid || (_manual != null && _manual.Count > 0)) { why = "im Editor neu gestreut"; return false; }
      // The simulation moves the chain, so its state is saved here and restored in finally,
      // whatever the outcome.
      ulong savedR = _r, savedChain = ChainResult;
      try {
        int n = 0;
        foreach (var (spawner, spec) in work) {
          n++;
          if (spawner == null || spec == null) { why = $"Fläche {n} fehlt"; return false; }
          // An area without props is never replayed; its result is predicted from the spawner and
          // chained so later keys still line up.
          if (spawner.props == null || spawner.props.Length == 0) {
            Chain(ScatterCache.ResultHashOf(spawner));
            continue;
          }
          var k = Key(ScatterCache.SpecHash(spec), ScatterBuilder.SeedOf(spec), ScatterCache.PropsSignature(spawner.props));
          // A missing or uncacheable entry in _known falls back to the stage recording, as in
          // TryReplay.
          if (!_known.TryGetValue(k, out var rec) || rec.Status != 0) rec = StageRecord(spec, ScatterBuilder.SeedOf(spec));
          if (rec == null || rec.Status != 0) {
            why = ScatterBuilder.Rerolled(spec) ? "„" + spec.Name + "“ wird neu gewürfelt" : "„" + spec.Name + "“ wird gesucht";
            return false;
          }
          Chain(rec.Result);
        }
        // An empty work list predicts no full replay and reports that there are no scatter areas.
        if (n == 0) why = "keine Streuflächen";
        return n > 0;
      } finally {
        _r = savedR;
        ChainResult = savedChain;
      }
    }

    private void Chain(ulong result) {
      // New chain value = FNV-1a over a tag, the previous value and this area's result; for
      // example after areas A and B, _r = H(tag, H(tag, 0, resultA), resultB).
      ulong h = 14695981039346656037UL;
      ScatterCache.Fnv.Mix(ref h, "PMFC-R");
      ScatterCache.Fnv.Mix(ref h, _r);
      ScatterCache.Fnv.Mix(ref h, result);
      _r = h;
      ChainResult = _r;
    }

    /// <summary>Replays the spawner's area from a verified recording; false means the area must be searched.</summary>
    internal bool TryReplay(PropSpawner spawner, ScatterSpec spec, int specIndex) {
      // Pending is created before any early return, so Record always learns the key and why the
      // area was not replayed.
      _pending = null;
      if (spawner == null || spec == null) return false;
      var specHash = ScatterCache.SpecHash(spec);
      int seed = ScatterBuilder.SeedOf(spec);
      var k = Key(specHash, seed, ScatterCache.PropsSignature(spawner.props));
      var p = _pending = new Pending { K = k, SpecHash = specHash, SpecIndex = specIndex, Seed = seed, Name = spec.Name ?? "" };
      // Reaching an area re-scattered in the editor invalidates the rest of the build: this flag
      // is never reset, so this area and every later one is searched.
      if (_manual != null && _manual.Contains(specIndex)) _tailInvalid = true;
      if (spawner.props == null || spawner.props.Length == 0) { p.Why = "leer"; return false; }
      // A fresh record takes priority; a stale one is only remembered as the old result for
      // Record's comparison.
      if (_known.TryGetValue(k, out var rec)) {
        p.HadOld = true; p.OldResult = rec.Result;
      } else if (_stale.TryGetValue(k, out var old)) {
        p.HadOld = true; p.OldResult = old.Result; p.OldStale = true;
      }
      if (_tailInvalid) { p.Why = "im Editor neu gestreut"; return false; }
      bool fromStage = false;
      // The stage recording is skipped in VerifyOnly mode and for re-rolled specs, whose seed no
      // longer matches a stage's.
      if ((rec == null || rec.Status != 0) && _mode != ScatterCacheMode.VerifyOnly && !ScatterBuilder.Rerolled(spec)) {
        var stageRec = StageRecord(spec, seed);
        if (stageRec != null) { rec = stageRec; fromStage = true; }
      }
      if (rec == null) {
        p.Why = ScatterBuilder.Rerolled(spec) ? "neu gewürfelt (pmf.rseed)" : p.OldStale ? "älterer Mod-Stand" : "neu";
        return false;
      }
      // A record that exists but is not cacheable forces a search; a reason from an earlier failed
      // replay is carried on so Record can keep the area uncacheable.
      if (rec.Status != 0) {
        if (rec.Reason != null && rec.Reason.StartsWith("Wiedergabe wich von der Suche ab", StringComparison.Ordinal))
          p.KeepReason = rec.Reason;
        p.Why = "nicht cachebar: " + rec.Reason;
        return false;
      }
      // Stops replaying for this build once three replays have failed before any succeeded; after
      // one success the limit no longer applies.
      if (_replayed == 0 && _mismatches >= 3 && _mode != ScatterCacheMode.VerifyOnly) {
        p.Why = "Wiedergabe in diesem Aufbau abgeschaltet (3 Abweichungen)";
        return false;
      }
      var sw = Stopwatch.StartNew();
      ulong fp = 0;
      int objects = 0;
      string problem;
      bool ok;
      // Exceptions are caught here as well as inside Replay, so a failure while creating objects
      // still ends in the failure path below.
      try {
        ok = Replay(spawner, spec, rec, out fp, out objects, out problem);
      } catch (Exception ex) {
        ok = false;
        problem = "Ausnahme bei der Wiedergabe: " + ex.Message;
        Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache: Wiedergabe von '{spec.Name}' abgebrochen: {ex}");
      }
      // VerifyOnly replays to learn the fingerprint, then clears the area and reports failure so
      // the search runs and Record compares search, replay and recording.
      if (_mode == ScatterCacheMode.VerifyOnly) {
        // A fingerprint counts as known when the replay finished, whether it matched or only
        // differed in value without a problem text.
        p.HadReplayFp = ok || problem == null;
        p.ReplayFp = fp;
        p.ReplayFailed = !ok;
        p.ReplayProblem = problem;
        spawner.Clear();
        p.Why = "Prüfmodus";
        return false;
      }
      // A failed replay is cleared and counted; if it ran to the end its fingerprint is kept for
      // the log and for Record.
      if (!ok) {
        spawner.Clear();
        _mismatches++;
        if (problem == null) { p.HadReplayFp = true; p.ReplayFp = fp; }
        p.ReplayFailed = true;
        p.ReplayProblem = problem;
        p.Why = problem ?? $"Wiedergabe ergab {fp:x16}, aufgezeichnet {rec.Result:x16}";
        Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Fläche '" + spec.Name + "' – " + p.Why + "; sie wird gesucht.");
        return false;
      }
      long ms = sw.ElapsedMilliseconds;
      // fp equals the recorded result here (Replay checked it), so the chain advances exactly as
      // it did when the recording was made.
      Chain(fp);
      // The new run entry shares the recording's object array rather than collecting the objects
      // again.
      _run.Add(new ScatterCache.AreaRec {
        SpecIndex = specIndex, Name = spec.Name ?? "", SpecHash = specHash, Seed = seed, K = k,
        Result = fp, FpObjects = objects, Status = 0, Reason = "", Objs = rec.Objs,
      });
      _replayed++;
      if (fromStage) _stageReplays++;
      _replayedObjects += rec.Objs.Length;
      _replayMs += ms;
      _pending = null;
      ScatterBuilder.FinishReplayed(spawner, spec, ms, fp, objects);
      return true;
    }

    private bool Replay(PropSpawner spawner, ScatterSpec spec, ScatterCache.AreaRec rec, out ulong fp, out int objects, out string problem) {
      fp = 0; objects = 0; problem = null;
      // Clears the spawner first, so leftovers of an earlier attempt do not enter the fingerprint.
      spawner.Clear();
      var props = spawner.props;
      var parent = spawner.transform;
      // Create may overwrite UnityEngine.Random's state with captured states; the finally below
      // restores the caller's state on every exit.
      var savedState = Random.state;
      try {
        List<(GameObject, List<List<ScatterCache.DecoRec>>)> withDecor = null;
        foreach (var o in rec.Objs) {
          NetKeepAlive.Tick();
          // A prop index beyond the spawner's current props, or a null prop, ends the replay with
          // a problem text.
          if (o.Prop >= props.Length || props[o.Prop] == null) { problem = $"Baustein {o.Prop} fehlt"; return false; }
          // Flag bits: 1 = captured random state, 4 = vine, 8 = custom name, 16 = decor, 32 =
          // spine check passed.
          var go = Create(props[o.Prop], parent, (o.Flags & 1) != 0, o.Rand, false);
          var t = go.transform;
          if (!SetExact(t, o.Pos, o.Rot, o.How)) { problem = "Drehung von '" + go.name + "' nicht bitgenau setzbar"; return false; }
          t.localScale = o.Scale;
          if ((o.Flags & 8) != 0) go.name = o.Name;
          if ((o.Flags & 4) != 0 && !BuildVine(go, o.Vine, out problem)) return false;
          if ((o.Flags & 32) != 0) PassSpine(go);
          if ((o.Flags & 16) != 0) {
            if (withDecor == null) withDecor = new List<(GameObject, List<List<ScatterCache.DecoRec>>)>();
            withDecor.Add((go, o.Decor));
          }
        }
        // Transforms are pushed to the physics engine before decor is spawned, which happens only
        // after every object is placed.
        if (rec.Objs.Length != 0) Physics.SyncTransforms();
        if (withDecor != null) {
          foreach (var (owner, decor) in withDecor)
            if (!SpawnDecor(owner, decor, out problem)) return false;
        }
      } catch (Exception ex) {
        problem = "Ausnahme bei der Wiedergabe: " + ex.Message;
        Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache: Wiedergabe von '{spec.Name}' abgebrochen: {ex}");
        return false;
      } finally {
        Random.state = savedState;
      }
      // The material step runs before the fingerprint, so the fingerprint covers the finished
      // area.
      ScatterBuilder.ApplyMaterial(spawner, spec);
      using (BuildClock.Step("Streu-Prüfwerte")) {
        fp = ScatterFingerprint.Of(parent, out objects);
      }
      // Both the fingerprint and its object count must match the recording for the replay to
      // count.
      return fp == rec.Result && objects == rec.FpObjects;
    }

    private bool SetExact(Transform t, Vector3 pos, Quaternion rot, ScatterCache.RotIn how) {
      // Result codes: 2 = set via the recorded input, 1 = set via a searched preimage, negative =
      // not settable bit-exactly; only negatives fail.
      int result = ScatterCache.SetLocalExact(t, pos, rot, how);
      if (result == 2) _rotInput++;
      else if (result == 1) _rotSearched++;
      else if (result < 0) _rotFailed++;
      return result >= 0;
    }

    private static GameObject Create(GameObject prefab, Transform parent, bool hasRand, Random.State rand, bool atRoot) {
      // A plain prefab placed under a spawner is instantiated directly in local space without
      // touching the random state.
      if (!atRoot && ScatterCache.IsPlain(prefab)) return Object.Instantiate(prefab, parent, false);
      // Any other prefab gets the random state captured at recording time before Instantiate, then
      // is parented keeping its world transform.
      if (hasRand) Random.state = rand;
      var go = Object.Instantiate(prefab);
      go.transform.SetParent(parent, true);
      return go;
    }

    private bool BuildVine(GameObject go, ScatterCache.VineRec v, out string problem) {
      problem = null;
      var vine = go.GetComponent<JungleVine>();
      // A vine flag without a JungleVine component or without vine data fails the replay.
      if (vine == null || v == null) { problem = "Spannwerk ohne JungleVine"; return false; }
      var seen = new HashSet<GameObject>();
      var doomed = new List<GameObject>();
      // Collider objects are gathered first and destroyed afterwards, so the child enumeration is
      // not changed while it runs; the set avoids destroying an object twice.
      foreach (var c in go.GetComponentsInChildren<Collider>())
        if (c != null && seen.Add(c.gameObject)) doomed.Add(c.gameObject);
      foreach (var d in doomed)
        if (d != null) Object.DestroyImmediate(d);
      // Vine points are stored relative to the stage origin (Collect subtracts it), so the current
      // origin is added back before building.
      var origin = StageOffsets.OriginOf(go.transform);
      if (origin == Vector3.zero) vine.ForceBuildVine(v.From, v.To, v.Hang, v.Mid);
      else vine.ForceBuildVine(v.From + origin, v.To + origin, v.Hang, v.Mid + origin);
      // Start and end points are set exactly after ForceBuildVine, so the build cannot leave them
      // at other values.
      if (v.HasStart && vine.startPoint != null && !SetExact(vine.startPoint.transform, v.StartPos, v.StartRot, v.StartHow)) {
        problem = "Spannwerk-Anfang nicht bitgenau setzbar";
        return false;
      }
      if (v.HasEnd && vine.endcap != null && !SetExact(vine.endcap.transform, v.EndPos, v.EndRot, v.EndHow)) {
        problem = "Spannwerk-Ende nicht bitgenau setzbar";
        return false;
      }
      if (v.Breakable && go.TryGetComponent<BreakableBridge>(out var bridge)) bridge.AddCollisionModifiers();
      return true;
    }

    private static void PassSpine(GameObject go) {
      // For objects whose spine check had passed at record time, fills a missing spine reference
      // from the child named Spine and fires the success event.
      foreach (var c in go.GetComponents<SpineCheck>()) {
        if (c == null) continue;
        if (c.spine == null) c.spine = go.transform.Find("Spine");
        c.successEvent?.Invoke();
      }
    }

    private bool SpawnDecor(GameObject go, List<List<ScatterCache.DecoRec>> decor, out string problem) {
      problem = null;
      var spawners = go.GetComponentsInChildren<DecorSpawner>();
      // The decor spawners are matched to the recorded lists by position, so their number and
      // hierarchy order must equal those seen by Collect.
      if (decor == null || spawners.Length != decor.Count) {
        problem = $"Deko: {spawners.Length} DecorSpawner statt {decor?.Count ?? 0}";
        return false;
      }
      for (int i = 0; i < spawners.Length; i++) {
        var ds = spawners[i];
        // Each decor spawner is cleared first, so only the recorded decor remains, tracked in its
        // spawnedObjects.
        ds.Clear();
        foreach (var d in decor[i]) {
          NetKeepAlive.Tick();
          if (ds.props == null || d.Prop >= ds.props.Length || ds.props[d.Prop] == null) {
            problem = $"Deko-Baustein {d.Prop} fehlt";
            return false;
          }
          // Decor always takes the Instantiate-then-parent path, with the captured random state
          // restored where one was recorded.
          var obj = Create(ds.props[d.Prop], ds.transform, d.HasRand, d.Rand, true);
          if (!SetExact(obj.transform, d.Pos, d.Rot, d.How)) {
            problem = "Drehung der Deko '" + obj.name + "' nicht bitgenau setzbar";
            return false;
          }
          obj.transform.localScale = d.Scale;
          ds.spawnedObjects.Add(obj);
        }
      }
      return true;
    }

    internal void BeginCapture(PropSpawner spawner) {
      // Starts ScatterCache's capture around a search; Record and Abort clear it again.
      ScatterCache.BeginCapture();
    }

    internal void EndCapture() {
      ScatterCache.EndCapture();
    }

    internal void Record(PropSpawner spawner, ScatterSpec spec, int specIndex) {
      if (spawner == null) return;
      // Computes the fingerprint of what the search left under the spawner, then records it like
      // the overload below.
      var fp = ScatterFingerprint.Of(spawner.transform, out var objects);
      Record(spawner, spec, specIndex, fp, objects);
    }

    /// <summary>Records a searched area and compares it with older recordings of the same call.</summary>
    internal void Record(PropSpawner spawner, ScatterSpec spec, int specIndex, ulong fp, int objects) {
      // Pending is taken and cleared at once, so a stale entry never reaches a later call.
      var p = _pending;
      _pending = null;
      if (spawner == null || spec == null) { ScatterCache.ClearCapture(); return; }
      // Without a Pending for this spec index the key is rebuilt here from the current chain, and
      // the area is logged as searched without a key.
      if (p == null || p.SpecIndex != specIndex) {
        var specHash = ScatterCache.SpecHash(spec);
        int seed = ScatterBuilder.SeedOf(spec);
        p = new Pending {
          SpecHash = specHash, Seed = seed, SpecIndex = specIndex, Name = spec.Name ?? "",
          K = Key(specHash, seed, ScatterCache.PropsSignature(spawner.props)), Why = "ohne Schlüssel",
        };
      }
      var rec = new ScatterCache.AreaRec {
        SpecIndex = specIndex, Name = spec.Name ?? "", SpecHash = p.SpecHash, Seed = p.Seed, K = p.K,
        Result = fp, FpObjects = objects,
      };
      // Areas without props get status 2: chained and stored, but not counted as searched.
      if (spawner.props == null || spawner.props.Length == 0) {
        rec.Status = 2;
        rec.Reason = "keine Bausteine";
      } else {
        var reason = ScatterCache.WhyNotCacheable(spawner, spec);
        ScatterCache.ObjRec[] objs = null;
        // Collect runs only when the spawner passes ScatterCache.WhyNotCacheable; either step can
        // supply the reason that makes the area uncacheable.
        if (reason == null) objs = Collect(spawner, out reason);
        // A replay that failed although the search reproduces the recording stays uncacheable.
        if (reason == null && p.HadOld && !p.OldStale && p.OldResult == fp) {
          if (p.ReplayFailed) reason = "Wiedergabe wich von der Suche ab" + (p.ReplayProblem != null ? " (" + p.ReplayProblem + ")" : "");
          else if (p.KeepReason != null) reason = p.KeepReason;
        }
        rec.Status = (byte)(reason != null ? 1 : 0);
        rec.Reason = reason ?? "";
        // Uncacheable areas keep their fingerprint but no objects.
        rec.Objs = reason == null ? objs : Array.Empty<ScatterCache.ObjRec>();
        if (reason != null) _uncacheable++;
      }
      ScatterCache.ClearCapture();
      // Stale recordings are compared only for the log; a differing value means the current code
      // changes the map from this area on.
      if (p.HadOld && p.OldStale) {
        if (p.OldResult == fp) _staleSame++;
        else {
          _staleDiff++;
          Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache: Fläche '{spec.Name}' ergibt mit diesem Mod-Stand {fp:x16}, "
            + $"die Aufzeichnung des älteren Stands {p.OldResult:x16} – der geänderte Code verändert die Karte ab hier.");
        }
      } else if (_mode == ScatterCacheMode.VerifyOnly && p.HadOld) {
        // Verification passes only when the search matches the recording and, where a replay
        // fingerprint exists, the replay too.
        if (p.OldResult == fp && (!p.HadReplayFp || p.ReplayFp == fp)) _verifiedSame++;
        else {
          _verifiedDiff++;
          Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache (Prüfmodus): Fläche '{spec.Name}' weicht ab – gesucht {fp:x16}, "
            + $"aufgezeichnet {p.OldResult:x16}"
            + (p.HadReplayFp ? $", Wiedergabe {p.ReplayFp:x16}" : "")
            + " – die Aufzeichnung wird verworfen und durch die Suche ersetzt.");
        }
      }
      // The chain advances with the searched fingerprint, exactly as TryReplay does with a
      // replayed one.
      Chain(fp);
      _run.Add(rec);
      if (rec.Status == 2) return;
      _searched++;
      if (rec.Status == 1) {
        _lines.Add("„" + spec.Name + "“ nicht cachebar (" + rec.Reason + ")");
        return;
      }
      // Routine reasons (new, verify mode, older release, uncacheable) are not listed in the
      // summary details.
      if (p.Why != null && p.Why != "neu" && p.Why != "Prüfmodus" && p.Why != "älterer Mod-Stand"
          && !p.Why.StartsWith("nicht cachebar", StringComparison.Ordinal))
        _lines.Add("„" + spec.Name + "“ gesucht (" + p.Why + ")");
    }

    /// <summary>Collects the spawner's objects as replayable records, or null with a reason.</summary>
    private ScatterCache.ObjRec[] Collect(PropSpawner spawner, out string reason) {
      reason = null;
      var parent = spawner.transform;
      var props = spawner.props;
      // The children are listed up front; the record index of each object is its child index.
      var children = new Transform[parent.childCount];
      for (int i = 0; i < children.Length; i++) children[i] = parent.GetChild(i);
      var objs = new ScatterCache.ObjRec[children.Length];
      int decoCount = 0;
      var planner = new RotPlanner();
      try {
        for (int i = 0; i < children.Length; i++) {
          NetKeepAlive.Tick();
          var t = children[i];
          var go = t.gameObject;
          // Every child must have been captured as spawned under this very spawner, otherwise the
          // area is uncacheable.
          if (!ScatterCache.Spawned.TryGetValue(go, out var cap) || cap.Parent != parent) {
            reason = "unbekanntes Objekt '" + go.name + "'";
            return null;
          }
          int prop = Array.IndexOf(props, cap.Prefab);
          // The prop index must be found in the spawner's props and fit the 16-bit field.
          if (prop < 0 || prop > 65535) {
            reason = "Objekt '" + go.name + "' aus fremdem Prefab";
            return null;
          }
          var o = new ScatterCache.ObjRec { Prop = (ushort)prop, Pos = t.localPosition, Rot = t.localRotation, Scale = t.localScale };
          // The planner decides how the rotation can be set bit-exactly at replay time; a rotation
          // without a way fails the whole area.
          if (!planner.Plan(t, o.Pos, o.Rot, out o.How)) {
            reason = "Drehung von '" + go.name + "' nicht wiedergebbar (kein Fixpunkt, Setzweg und Urbild fehlen)";
            return null;
          }
          if (o.How.Kind != 0) o.Flags |= 64;
          // Non-plain prefabs store the random state captured at their spawn, which Create
          // restores on replay.
          if (!ScatterCache.IsPlain(cap.Prefab)) { o.Flags |= 1; o.Rand = cap.State; }
          // A name other than the default clone name is stored and restored on replay.
          if (go.name != cap.Prefab.name + "(Clone)") { o.Flags |= 8; o.Name = go.name; }
          var vine = go.GetComponent<JungleVine>();
          if (vine != null && ScatterCache.Vines.TryGetValue(go, out var call)) {
            // Vine points are stored relative to the spawner's stage origin so replay can shift
            // them to the current origin.
            var origin = StageOffsets.OriginOf(parent);
            var v = new ScatterCache.VineRec {
              From = call.From - origin, To = call.To - origin, Hang = call.Hang, Mid = call.Mid - origin,
              Breakable = go.GetComponent<BreakableBridge>() != null,
            };
            if (vine.startPoint != null) {
              var s = vine.startPoint.transform;
              // Start and end must lie under the object, since they are found through it again on
              // replay.
              if (!s.IsChildOf(t)) { reason = "Spannwerk-Anfang außerhalb des Objekts"; return null; }
              v.HasStart = true; v.StartPos = s.localPosition; v.StartRot = s.localRotation;
              if (!planner.Plan(s, v.StartPos, v.StartRot, out v.StartHow)) {
                reason = "Drehung des Spannwerk-Anfangs von '" + go.name + "' nicht wiedergebbar";
                return null;
              }
            }
            if (vine.endcap != null) {
              var e = vine.endcap.transform;
              if (!e.IsChildOf(t)) { reason = "Spannwerk-Ende außerhalb des Objekts"; return null; }
              v.HasEnd = true; v.EndPos = e.localPosition; v.EndRot = e.localRotation;
              if (!planner.Plan(e, v.EndPos, v.EndRot, out v.EndHow)) {
                reason = "Drehung des Spannwerk-Endes von '" + go.name + "' nicht wiedergebbar";
                return null;
              }
            }
            o.Vine = v;
            o.Flags |= 4;
          }
          if (ScatterCache.SpineOk.Contains(go)) o.Flags |= 32;
          var decorSpawners = OriginalDecor(go);
          if (decorSpawners.Count > 0) {
            // At most 255 decor spawners per object and 65535 decor objects per spawner are
            // recorded; larger counts make the area uncacheable.
            if (decorSpawners.Count > 255) { reason = "zu viele DecorSpawner"; return null; }
            o.Decor = new List<List<ScatterCache.DecoRec>>(decorSpawners.Count);
            foreach (var ds in decorSpawners) {
              var list = new List<ScatterCache.DecoRec>();
              foreach (var d in ds.spawnedObjects) {
                if (d == null) continue;
                // Decor must have been captured as spawned under its own decor spawner.
                if (!ScatterCache.Spawned.TryGetValue(d, out var dcap) || dcap.Parent != ds.transform) {
                  reason = "Deko '" + d.name + "' unbekannter Herkunft";
                  return null;
                }
                int dprop = ds.props != null ? Array.IndexOf(ds.props, dcap.Prefab) : -1;
                if (dprop < 0 || dprop > 65535) {
                  reason = "Deko '" + d.name + "' aus fremdem Prefab";
                  return null;
                }
                var dt = d.transform;
                var deco = new ScatterCache.DecoRec { Prop = (ushort)dprop, Pos = dt.localPosition, Rot = dt.localRotation, Scale = dt.localScale };
                if (!planner.Plan(dt, deco.Pos, deco.Rot, out deco.How)) {
                  reason = "Drehung der Deko '" + d.name + "' nicht wiedergebbar (kein Fixpunkt, Setzweg und Urbild fehlen)";
                  return null;
                }
                if (!ScatterCache.IsPlain(dcap.Prefab)) { deco.HasRand = true; deco.Rand = dcap.State; }
                list.Add(deco);
                decoCount++;
              }
              if (list.Count > 65535) { reason = "zu viel Deko"; return null; }
              o.Decor.Add(list);
            }
            o.Flags |= 16;
          }
          objs[i] = o;
        }
        // Everything spawned elsewhere must be the decor collected above.
        int foreign = 0;
        // Every captured object not directly under this spawner must be one of the decor counted
        // above; for example 10 such objects with 8 decor gives the reason of 2 objects of unknown
        // origin.
        foreach (var kv in ScatterCache.Spawned)
          if (kv.Key != null && kv.Value.Parent != parent) foreign++;
        if (foreign != decoCount) {
          reason = $"{foreign - decoCount} Unterobjekt(e) unbekannter Herkunft";
          return null;
        }
        return objs;
      } finally {
        // The planner's counters are added and its probe destroyed on every exit, including early
        // returns.
        _recNonFixed += planner.NonFixed;
        _recInput += planner.ViaInput;
        _recSearched += planner.Searched;
        _recFailed += planner.Failed;
        planner.Dispose();
      }
    }

    /// <summary>The object's decor spawners which were not themselves spawned as decor.</summary>
    private static List<DecorSpawner> OriginalDecor(GameObject go) {
      // Spawners found inside objects that some spawner itself spawned as decor are left out, so
      // nested decor is not recorded as its own list.
      var all = go.GetComponentsInChildren<DecorSpawner>();
      var result = new List<DecorSpawner>(all.Length);
      if (all.Length == 0) return result;
      var spawnedDecor = new HashSet<Transform>();
      foreach (var ds in all)
        foreach (var s in ds.spawnedObjects)
          if (s != null) spawnedDecor.Add(s.transform);
      foreach (var ds in all) {
        bool inside = false;
        // The walk checks the spawner's transform and its ancestors up to and including the object
        // itself.
        for (var t = ds.transform; t != null && t != go.transform.parent; t = t.parent) {
          if (spawnedDecor.Contains(t)) { inside = true; break; }
        }
        if (!inside) result.Add(ds);
      }
      return result;
    }

    internal void Abort(string reason) {
      _failed = true;
      // Only the first reason is kept; later aborts keep it.
      if (_failReason == null) _failReason = reason;
      ScatterCache.ClearCapture();
    }

    /// <summary>Logs the summary and writes the recording where it changed.</summary>
    internal void Commit() {
      // Commit runs once per session.
      if (_committed) return;
      _committed = true;
      ScatterCache.ClearCapture();
      // A failed build publishes a chain result of 0.
      ScatterCache.LastChainResult = _failed ? 0UL : ChainResult;
      int total = _run.Count;
      string stagePart = _stageReplays > 0 ? $", davon {_stageReplays} Flächen aus den Biom-Aufzeichnungen der Etappen" : "";
      Plugin.Log.LogInfo($"[Forge] Platzierungs-Cache ({ModeText}): {_replayed} von {total} Flächen aus der Aufzeichnung "
        + $"({_replayedObjects} Objekte in {_replayMs} ms{stagePart}), {_searched} gesucht"
        + (_uncacheable > 0 ? $" (davon {_uncacheable} nicht cachebar)" : "")
        + (_mismatches > 0 ? $", {_mismatches} Wiedergabe(n) verworfen" : "")
        + (_mode == ScatterCacheMode.VerifyOnly ? $" · Prüfung: {_verifiedSame} gleich, {_verifiedDiff} abweichend" : "")
        + (_staleSame + _staleDiff > 0 ? $" · älterer Mod-Stand: {_staleSame} gleich, {_staleDiff} abweichend" : "")
        + (_rotInput > 0 ? $" · Drehungen über Setzweg: {_rotInput}" : "")
        + (_rotSearched + _rotFailed > 0 ? $" · Drehungen nachgesucht: {_rotSearched}" + (_rotFailed > 0 ? $", {_rotFailed} nicht setzbar" : "") : "")
        + (_recNonFixed > 0 ? $" · aufgezeichnet: {_recNonFixed} Drehungen ohne Fixpunkt (Setzweg {_recInput}, Urbild {_recSearched}" + (_recFailed > 0 ? $", nicht wiedergebbar {_recFailed}" : "") + ")" : "")
        + $" · Kette R={ChainResult:x16}.");
      if (_multiplayer && _searched > 0)
        Plugin.Log.LogWarning($"[Forge] Platzierungs-Cache (Mehrspieler): {_searched} von {total} Flächen gesucht statt abgespielt "
          + "(" + (_shipped == null ? "mitgelieferte Aufzeichnung " + (_shippedProblem ?? "fehlt") : "Schlüssel passten nicht") + ") – die Suche ist nicht auf jedem Rechner bitgleich, die Welt kann von der der Mitspieler abweichen. "
          + "Abhilfe: Karte einmal im Edit-Flug fliegen und neu veröffentlichen.");
      if (_lines.Count > 0) {
        // The per-area lines are logged only in verbose mode or when there are at most 12.
        if (Plugin.Verbose.Value || _lines.Count <= 12)
          Plugin.Log.LogInfo("[Forge] Platzierungs-Cache, Einzelheiten: " + string.Join(" · ", _lines));
      }
      if (_failed) {
        Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: nicht gespeichert – der Aufbau lief nicht ohne Ausnahme (" + _failReason + ").");
        return;
      }
      // Host mode never writes a file and keeps the manual list.
      if (_mode == ScatterCacheMode.Host) { Plugin.Trace("[Forge] Platzierungs-Cache: Host-Vorgabe – nichts gespeichert."); return; }
      // The editor's manual re-scatter list is dropped only when a save decision is about to be
      // made.
      ScatterCache.ForgetManual(_map.Id);
      var shippedPath = ScatterCache.ShippedPath(_mapDir);
      var localPath = ScatterCache.LocalPath(_map, KS, E);
      // In the edit flight the recording goes into the map folder, unless the shipped one is of another environment.
      bool flight = LaunchPlan.FlightMode == "edit" && shippedPath != null && !ScatterCache.FromPackage(_mapDir);
      // In Strict mode a shipped file of another environment sends the write to the local path
      // instead.
      if (flight && _mode == ScatterCacheMode.Strict && _shipped != null) {
        if (_shipped.E != E || _shipped.KS != KS) flight = false;
      }
      if (_run.Count == 0) return;
      // Same checks the run's data; Fresh whether the file's code still counts as current.
      bool sameShipped = Same(_shipped);
      bool sameLocal = Same(_local);
      bool currentShipped = sameShipped && Fresh(_shipped);
      bool currentLocal = sameLocal && Fresh(_local);
      string path, also = null;
      if (flight) {
        // Edit flight: an equal and current file means nothing to write; an equal shipped file
        // from older code is confirmed locally; a different one is written to the map folder and
        // also to the local path.
        if (sameShipped) {
          if (currentShipped || currentLocal) { Plugin.Trace("[Forge] Platzierungs-Cache: Aufzeichnung unverändert (" + shippedPath + ")."); return; }
          Plugin.Log.LogInfo("[Forge] Platzierungs-Cache: Die mitgelieferte Aufzeichnung stammt von einem älteren Mod-Stand und stimmt mit der Suche überein – der Kartenordner bleibt unverändert, bestätigt wird lokal.");
          path = localPath;
        } else {
          path = shippedPath; also = localPath;
        }
      } else {
        // Outside the edit flight an equal current file in either place skips the write; otherwise
        // only the local file is written.
        if (currentLocal || currentShipped) { Plugin.Trace("[Forge] Platzierungs-Cache: Aufzeichnung unverändert (" + (currentLocal ? localPath : shippedPath) + ")."); return; }
        path = localPath;
      }
      ScatterCache.WriteInBackground(new ScatterCache.CacheFile {
        KS = KS, E = E, R = ChainResult,
        MapId = _map.Id ?? "", Revision = _map.Revision.ToString(CultureInfo.InvariantCulture),
        GameBuild = ScatterCache.GameBuild(), ModVersion = "0.5.1",
        Code = ScatterCache.CodeId,
        Created = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        Flags = path == shippedPath ? 1u : 0u,
        Areas = new List<ScatterCache.AreaRec>(_run),
        SkippedItems = EnvSkippedItems, SkippedNetworked = EnvSkippedNetworked,
        Content = _content,
      }, EnvColliders, path, also, ScatterCache.LocalDir(_map));
    }

    private bool Same(ScatterCache.CacheFile file) {
      // Compares keys, chain result and area count first, then per area key, result, status, spec
      // index and object count; object contents are not compared.
      if (file == null || file.KS != KS || file.E != E || file.R != ChainResult || file.Areas.Count != _run.Count) return false;
      for (int i = 0; i < _run.Count; i++) {
        var a = file.Areas[i];
        var b = _run[i];
        if (a.K != b.K || a.Result != b.Result || a.Status != b.Status
            || a.SpecIndex != b.SpecIndex || a.Objs.Length != b.Objs.Length) return false;
      }
      return true;
    }

    /// <summary>Overview of the last session for the diagnostics report.</summary>
    internal void Describe(System.Text.StringBuilder sb) {
      // A missing file shows its read problem or that it is absent; a read file shows whether it
      // is only compared.
      string State(ScatterCache.CacheFile f, string problem) => f == null
        ? (problem == null ? " (fehlt)" : " (" + problem + ")")
        : (Fresh(f) ? " (gelesen)" : " (gelesen, älterer Mod-Stand – nur Vergleich)");
      sb.Append("Letzte Sitzung (").Append(ModeText).Append("): Karte '").Append(_map.Id)
        .Append("', KS ").Append(KS.ToString("x16")).Append(", E ").Append(E.ToString("x16"))
        .Append(" (").Append(EnvColliders).Append(" Kollider").Append(SkippedText)
        .Append("), R ").Append(ChainResult.ToString("x16")).AppendLine();
      sb.Append("Dateien: mitgeliefert ").Append(ScatterCache.ShippedPath(_mapDir) ?? "–").Append(State(_shipped, _shippedProblem))
        .Append(" · lokal ").Append(ScatterCache.LocalPath(_map, KS, E)).Append(State(_local, _localProblem)).AppendLine();
      sb.Append($"{_replayed} Flächen wiedergegeben ({_replayedObjects} Objekte, {_replayMs} ms), {_searched} gesucht, {_uncacheable} nicht cachebar, "
        + $"{_mismatches} Wiedergaben verworfen, Drehungen über Setzweg {_rotInput}, nachgesucht {_rotSearched} (nicht setzbar {_rotFailed})"
        + (_recNonFixed > 0 ? $", aufgezeichnet {_recNonFixed} Drehungen ohne Fixpunkt (Setzweg {_recInput}, Urbild {_recSearched}, nicht wiedergebbar {_recFailed})" : "")
        + (_staleSame + _staleDiff > 0 ? $", älterer Mod-Stand {_staleSame} gleich / {_staleDiff} abweichend" : "")
        + (_failed ? ", NICHT gespeichert: " + _failReason : "")
        + ".").AppendLine();
      // One line per area in run order, with its status, object count, recorded rotation inputs
      // and fingerprint.
      foreach (var r in _run) {
        sb.Append("  #").Append(r.SpecIndex).Append(' ').Append(r.Name).Append(": ")
          .Append(r.Status == 0 ? "wiedergebbar" : r.Status == 2 ? "leer" : "nicht cachebar – " + r.Reason)
          .Append(", ").Append(r.Objs.Length).Append(" Objekte, Setzwege ").Append(ScatterCache.CountRotInputs(r))
          .Append(", Prüfwert ").Append(r.Result.ToString("x16")).AppendLine();
      }
    }

    /// <summary>What TryReplay learned about the current call, consumed by Record.</summary>
    private sealed class Pending {
      internal ulong K;
      internal ulong SpecHash;
      internal int SpecIndex;
      internal int Seed;
      internal string Name;
      /// <summary>
      /// Why the area was not replayed; Record uses it to decide whether it appears in the summary
      /// details.
      /// </summary>
      internal string Why;
      /// <summary>
      /// HadReplayFp and ReplayFp hold a replay's fingerprint when the replay ran to the end,
      /// whether or not it matched.
      /// </summary>
      internal bool HadReplayFp;
      internal ulong ReplayFp;
      internal ulong OldResult;
      /// <summary>
      /// HadOld and OldResult hold a recording of the same key; OldStale tells whether it came from
      /// the compare-only table.
      /// </summary>
      internal bool HadOld;
      internal bool OldStale;
      internal bool ReplayFailed;
      internal string ReplayProblem;
      /// <summary>
      /// A mismatch reason from the previous record, kept so a reproduced area stays uncacheable.
      /// </summary>
      internal string KeepReason;
    }

    /// <summary>
    /// Tests rotations on a hidden probe object created on first use and destroyed by Dispose.
    /// </summary>
    private sealed class RotPlanner : IDisposable {
      private GameObject _go;
      private Transform _probe;
      /// <summary>Rotations without a fixpoint, and how each was made replayable.</summary>
      internal int NonFixed, ViaInput, Searched, Failed;

      private Transform Probe() {
        if (_probe == null) { _go = new GameObject("LorviNex_Drehprobe") { hideFlags = HideFlags.HideAndDontSave }; _probe = _go.transform; }
        return _probe;
      }

      /// <summary>
      /// The probe is given the recorded local position and rotation; if reading the rotation back
      /// gives the same value, a plain set reproduces it and no input is stored.
      /// </summary>
      internal bool Plan(Transform t, Vector3 pos, Quaternion rot, out ScatterCache.RotIn how) {
        how = default;
        var p = Probe();
        p.SetLocalPositionAndRotation(pos, rot);
        if (ScatterCache.Same(p.localRotation, rot)) return true;        // fixpoint, no inputs
        NonFixed++;
        // Otherwise the input the placer applied at capture time is tried; a world-space input
        // first moves the probe under the object's parent.
        if (ScatterCache.RotInputs.TryGetValue(t, out var applied) && applied.Kind != 0) {
          if (applied.IsWorld && p.parent != t.parent) p.SetParent(t.parent, false);
          ScatterCache.ApplyRotation(p, applied);                        // what the placer did at capture time
          if (ScatterCache.Same(p.localRotation, rot)) { how = applied; ViaInput++; return true; }
        }
        // Last, a searched preimage is stored as a kind-1 input whose setting yields the recorded
        // rotation.
        if (ScatterCache.FindPreimage(p, rot, out var repaired)) {
          how = new ScatterCache.RotIn { Kind = 1, Value = repaired }; Searched++;
          return true;
        }
        Failed++;
        return false;
      }

      public void Dispose() {
        // Destroys the probe immediately and resets the fields, so a later Plan would create a new
        // one.
        if (_go != null) Object.DestroyImmediate(_go);
        _go = null; _probe = null;
      }
    }
  }
}
