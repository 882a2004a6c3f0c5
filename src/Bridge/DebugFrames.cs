/*
 * Records per-frame timing and managed-heap growth for a limited number of seconds, then
 * summarises it as JSON. Start resets all state and creates one persistent object carrying Head,
 * which runs at execution order -32000, and Tail, at +32000. These bracket every script's Update,
 * LateUpdate and OnGUI with timestamps and heap readings, while render-pipeline callbacks time the
 * CPU side of rendering. Tail.LateUpdate closes each frame into a Frame record and clears the
 * per-frame accumulators. Optional extras are a Harmony patch that measures OnGUI per behaviour
 * and marker systems inserted into the PlayerLoop to time each Unity subsystem. Callers add named
 * marks, tags, counts and allocations through Begin/End, Enter/Exit, Tag, Count and
 * BeginMem/EndMem.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using LorviNex.Editor;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace LorviNex.Bridge
{
	// Misst die Bildzeit: Update, LateUpdate und OnGUI aller Skripte laufen zwischen HEAD (-32000)
	// und TAIL (+32000); FixedUpdate zählt die Physik-Schritte im Bild.
	internal static partial class DebugFrames
	{
		/// <summary>
		/// Gates every recording path; it is set at the end of Start and cleared by Tail.LateUpdate
		/// once _until has passed.
		/// </summary>
		internal static bool Active;
		/// <summary>
		/// End of the session in Time.unscaledTime seconds.
		/// </summary>
		static float _until;

		/// <summary>
		/// Clears all session data and re-arms recording; calling it during a running session
		/// restarts that session. The GUI patch is attempted first because _guiPerBehaviour depends
		/// on whether it succeeded.
		/// </summary>
		internal static void Start(float seconds, bool exact = false, bool gui = false, bool loop = false)
		{
			if (gui) EnsureGuiPatch();
			_guiPerBehaviour = gui && _guiPatched;
			LoopMax.Clear();
			LoopSum.Clear();
			LoopIter.Clear();
			_loopPrev = null;
			_loopCur = null;
			// A Start without loop removes markers left over from an earlier looped session.
			if (loop) InstallLoop();
			else UninstallLoop();
			// The object, components and render callbacks are created only once, because _head
			// stays set afterwards; DontDestroyOnLoad keeps them across scene loads.
			if (_head == null)
			{
				var go = new GameObject("LorviNex_DebugFrames");
				UnityEngine.Object.DontDestroyOnLoad(go);
				_head = go.AddComponent<Head>();
				_tail = go.AddComponent<Tail>();
				// With GUI layout off, Unity skips the layout pass for these components' OnGUI.
				_head.useGUILayout = false;
				_tail.useGUILayout = false;
				// Die Render-Pipeline läuft NACH allen Update/LateUpdate-Skripten.
				// „Rendering" ist die CPU-Seite: die Befehle gehen in Unitys Rendering-Thread.
				RenderPipelineManager.beginFrameRendering += (_, __) => { if (Active) _renderStart = Stopwatch.GetTimestamp(); };
				// The _renderStart > 0 check ignores an end event whose begin came before the
				// session was active.
				RenderPipelineManager.endFrameRendering += (_, __) => { if (Active && _renderStart > 0) { _render += Ms(_renderStart); _renderStart = 0; } };
			}
			Frames.Clear();
			Marks.Clear();
			MarksFrame.Clear();
			MarksMax.Clear();
			Alloc.Clear();
			Counts.Clear();
			TagsFrame.Clear();
			_tagsPrev = null;
			// Example: unscaledTime 12.0 with seconds 5 stops at the first Tail.LateUpdate at or
			// after 17.0.
			_until = Time.unscaledTime + seconds;
			_lastExact = exact;
			// Genau heißt: ohne GC-Lauf - dann trifft die Rechnung Bild für Bild wirklich zu.
			if (exact && !_exact)
			{
				try
				{
					_gcModeBefore = GarbageCollector.GCMode;
					GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
					_exact = true;
				}
				catch (Exception e)
				{
					Plugin.Log.LogWarning("[Forge/Frames] GC lässt sich nicht abschalten: " + e.Message);
				}
			}
			// Baselines against which the first recorded frame's GC count and heap growth are
			// compared.
			_gc0 = GC.CollectionCount(0);
			_mem0 = GC.GetTotalMemory(false);
			Active = true;
		}

		/// <summary>
		/// Timestamps in Stopwatch ticks, where 0 means no matching start yet.
		/// </summary>
		static long _updStart, _lateStart, _guiStart;
		static long _renderStart;
		/// <summary>
		/// Per-frame milliseconds summed by Tail and the render callback, then reset to zero as
		/// each frame closes.
		/// </summary>
		static double _upd, _late, _gui, _render;
		static long _updMem, _lateMem;
		static int _fixed;
		static int _gc0;
		static long _mem0;
		static Head _head;
		static Tail _tail;
		static readonly List<Frame> Frames = new List<Frame>();
		/// <summary>
		/// Marks holds session totals in ticks, MarksFrame the current frame's sums, and MarksMax
		/// the largest single-frame sum per key.
		/// </summary>
		static readonly Dictionary<string, long> Marks = new Dictionary<string, long>();
		static readonly Dictionary<string, long> MarksFrame = new Dictionary<string, long>();
		static readonly Dictionary<string, long> MarksMax = new Dictionary<string, long>();

		/// <summary>
		/// Names between Enter and Exit; they tag every frame while present, even if entered before
		/// Start.
		/// </summary>
		static readonly HashSet<string> Running = new HashSet<string>();
		static readonly HashSet<string> TagsFrame = new HashSet<string>();
		static readonly Dictionary<string, long> Alloc = new Dictionary<string, long>();
		static readonly Dictionary<string, long> Counts = new Dictionary<string, long>();

		/// <summary>
		/// Instance id to label cache, kept across sessions.
		/// </summary>
		static readonly Dictionary<int, string> GuiNames = new Dictionary<int, string>();

		/// <summary>
		/// LoopIter and _loopSpare are swapped each player-loop iteration instead of reallocated,
		/// so neither can be readonly.
		/// </summary>
		static Dictionary<string, long> LoopIter = new Dictionary<string, long>();
		static Dictionary<string, long> _loopSpare = new Dictionary<string, long>();
		static readonly Dictionary<string, long> LoopMax = new Dictionary<string, long>();
		static readonly Dictionary<string, long> LoopSum = new Dictionary<string, long>();
		internal static double TicksToMs(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }
		static bool _exact;
		static bool _lastExact;
		static GarbageCollector.Mode _gcModeBefore;
		static string[] _tagsPrev;
		static bool _guiPerBehaviour;
		static bool _guiPatched, _guiPatchTried;
		static long _guiMem;
		static int _guiId;
		static bool _loopOn;
		static string _loopCur;
		static long _loopAt;
		static Dictionary<string, long> _loopPrev;
		/// <summary>
		/// A per-frame subsystem breakdown is stored only for frames of at least this many
		/// milliseconds.
		/// </summary>
		const float LoopDetailMs = 10f;

		/// <summary>
		/// Elapsed milliseconds since a tick stamp; for example, 3,000 ticks at a frequency of
		/// 10,000,000 gives 0.3 ms.
		/// </summary>
		static double Ms(long since) { return (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency; }

		/// <summary>
		/// Returns 0 while inactive, so the matching End ignores the pair.
		/// </summary>
		internal static long Begin() { return Active ? Stopwatch.GetTimestamp() : 0L; }

		/// <summary>
		/// Adds the elapsed ticks to the key for the current frame, so several pairs with the same
		/// key in one frame are summed. A pair that straddles the end of the session is dropped.
		/// </summary>
		internal static void End(string key, long t)
		{
			if (t == 0 || !Active) return;
			long elapsed = Stopwatch.GetTimestamp() - t;
			MarksFrame.TryGetValue(key, out var v);
			MarksFrame[key] = v + elapsed;
		}

		/// <summary>
		/// Running is updated even while inactive, so a section that is already open when Start
		/// runs still tags the frames.
		/// </summary>
		internal static void Enter(string what)
		{
			Running.Add(what);
			if (Active) TagsFrame.Add(what);
		}

		internal static void Exit(string what) { Running.Remove(what); }

		internal static void Tag(string what) { if (Active) TagsFrame.Add(what); }

		internal static void Count(string key, long n = 1) { if (Active) { Counts.TryGetValue(key, out var v); Counts[key] = v + n; } }

		/// <summary>
		/// Measures total managed-heap size, so other threads' allocations in between are counted
		/// too.
		/// </summary>
		internal static long BeginMem() { return Active ? GC.GetTotalMemory(false) : 0L; }

		internal static void EndMem(string key, long m)
		{
			if (m == 0 || !Active) return;
			long now = GC.GetTotalMemory(false);
			long delta = now - m;
			// A delta of zero or less, for example after a collection shrinks the heap, adds
			// nothing.
			if (delta <= 0) return;
			Alloc.TryGetValue(key, out var v);
			Alloc[key] = v + delta;
		}

		/// <summary>
		/// Same accumulation as EndMem for Tail's phase keys; a zero start reading means the phase
		/// was not started.
		/// </summary>
		static void PhaseMem(string key, long since)
		{
			if (since <= 0) return;
			long now = GC.GetTotalMemory(false);
			long delta = now - since;
			if (delta <= 0) return;
			Alloc.TryGetValue(key, out var v);
			Alloc[key] = v + delta;
		}

		/// <summary>
		/// Runs at most once per process. If it fails, _guiPatched stays false and later sessions
		/// with gui fall back to the Head/Tail OnGUI timing only.
		/// </summary>
		static void EnsureGuiPatch()
		{
			if (_guiPatchTried) return;
			_guiPatchTried = true;
			try
			{
				var harmony = new Harmony("com.dormelor.peakworkshop.frames");
				// GUIUtility's BeginGUI and EndGUI are looked up by name, since they are not
				// public.
				harmony.Patch(AccessTools.Method(typeof(GUIUtility), "BeginGUI"), prefix: new HarmonyMethod(typeof(DebugFrames), nameof(GuiBeginPrefix)));
				harmony.Patch(AccessTools.Method(typeof(GUIUtility), "EndGUI"), postfix: new HarmonyMethod(typeof(DebugFrames), nameof(GuiEndPostfix)));
				_guiPatched = true;
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[Forge/Frames] OnGUI-Messung nicht möglich: " + e.Message);
			}
		}

		/// <summary>
		/// Harmony binds instanceID by name to BeginGUI's parameter, which identifies the behaviour
		/// whose OnGUI is starting.
		/// </summary>
		static void GuiBeginPrefix(int instanceID)
		{
			if (!Active || !_guiPerBehaviour) return;
			_guiId = instanceID;
			_guiMem = GC.GetTotalMemory(false);
		}

		static void GuiEndPostfix()
		{
			// A zero _guiMem means no matching prefix ran, so the end is ignored.
			if (!Active || !_guiPerBehaviour || _guiMem == 0) return;
			long delta = GC.GetTotalMemory(false) - _guiMem;
			_guiMem = 0;
			if (!GuiNames.TryGetValue(_guiId, out var name))
			{
				// Each id is resolved to a type name once; if the object is gone, the label falls
				// back to "#" followed by the id.
				var obj = Resources.InstanceIDToObject(_guiId);
				name = "gui:" + (obj != null ? obj.GetType().FullName : "#" + _guiId);
				GuiNames[_guiId] = name;
			}
			// The call is counted even when the heap did not grow.
			Counts.TryGetValue(name, out var c);
			Counts[name] = c + 1;
			if (delta <= 0) return;
			Alloc.TryGetValue(name, out var v);
			Alloc[name] = v + delta;
		}

		/// <summary>
		/// Wraps every subsystem of every phase with markers. For example, phase Update with [A, B]
		/// becomes [M(Update.A), A, M(Update.B), B, M(null)], and each marker charges the time
		/// since the previous marker to the name it last set. Only the first marker of the first
		/// phase starts a new iteration.
		/// </summary>
		static void InstallLoop()
		{
			// It does nothing if already installed or while WorldFreeze is active.
			if (_loopOn || WorldFreeze.Active) return;
			try
			{
				var root = PlayerLoop.GetCurrentPlayerLoop();
				var phases = root.subSystemList;
				for (int i = 0; i < phases.Length; i++)
				{
					var subs = phases[i].subSystemList;
					if (subs == null) continue;
					string phase = phases[i].type?.Name ?? "?";
					var list = new List<PlayerLoopSystem>(subs.Length * 2 + 1);
					foreach (var s in subs)
					{
						// Markers already present are skipped, so a reinstall does not double
						// them.
						if (s.type == typeof(ForgeLoopMark)) continue;
						list.Add(LoopMarker(phase + "." + (s.type?.Name ?? "?"), i == 0 && list.Count == 0));
						list.Add(s);
					}
					// The closing marker with a null name ends the last subsystem, so the gap
					// until the next phase is charged to nobody.
					list.Add(LoopMarker(null, false));
					phases[i].subSystemList = list.ToArray();
				}
				root.subSystemList = phases;
				PlayerLoop.SetPlayerLoop(root);
				_loopOn = true;
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[Forge/Frames] Zeit je Unity-System nicht messbar: " + e.Message);
			}
		}

		/// <summary>
		/// Each delegate captures its own name and start flag.
		/// </summary>
		static PlayerLoopSystem LoopMarker(string next, bool start)
		{
			return new PlayerLoopSystem
			{
				type = typeof(ForgeLoopMark),
				updateDelegate = () => LoopStep(next, start),
			};
		}

		/// <summary>
		/// Adds the ticks since the previous marker to _loopCur. At the start marker it swaps the
		/// buffers, so the finished iteration becomes _loopPrev without allocating. _loopPrev stays
		/// valid only until the following start marker clears that buffer, and Tail consumes it
		/// within the frame.
		/// </summary>
		static void LoopStep(string next, bool start)
		{
			if (!_loopOn) return;
			long now = Stopwatch.GetTimestamp();
			if (_loopCur != null)
			{
				LoopIter.TryGetValue(_loopCur, out var v);
				LoopIter[_loopCur] = v + (now - _loopAt);
			}
			if (start)
			{
				var done = LoopIter;
				LoopIter = _loopSpare;
				LoopIter.Clear();
				_loopSpare = done;
				_loopPrev = done.Count > 0 ? done : null;
			}
			_loopCur = next;
			// The stamp is taken again after the bookkeeping, so that work is not charged to the
			// next subsystem.
			_loopAt = Stopwatch.GetTimestamp();
		}

		static void UninstallLoop()
		{
			if (!_loopOn) return;
			// The flag is cleared first, so any markers left in the loop, because WorldFreeze is
			// active or removal fails, become no-ops.
			_loopOn = false;
			_loopCur = null;
			if (WorldFreeze.Active) return;
			try
			{
				var root = PlayerLoop.GetCurrentPlayerLoop();
				var phases = root.subSystemList;
				for (int i = 0; i < phases.Length; i++)
				{
					if (phases[i].subSystemList == null) continue;
					phases[i].subSystemList = phases[i].subSystemList.Where(s => s.type != typeof(ForgeLoopMark)).ToArray();
				}
				root.subSystemList = phases;
				PlayerLoop.SetPlayerLoop(root);
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[Forge/Frames] PlayerLoop zurücksetzen: " + e.Message);
			}
		}

		/// <summary>
		/// Restores the GC mode saved by Start, once per exact session.
		/// </summary>
		static void EndExact()
		{
			if (!_exact) return;
			_exact = false;
			try { GarbageCollector.GCMode = _gcModeBefore; }
			catch (Exception e) { Plugin.Log.LogWarning("[Forge/Frames] GC-Modus nicht zurückgesetzt: " + e.Message); }
		}

		internal static JObject Result()
		{
			if (Frames.Count < 2)
				return new JObject { ["frames"] = Frames.Count, ["note"] = "zu wenige Bilder" };
			// The first record is dropped because its frame can begin before Start, so its phase
			// timings may be partial.
			var body = Frames.Skip(1).ToList();
			var sorted = body.Select(f => f.Total).OrderBy(x => x).ToList();
			// This is the upper median for even counts; for example, [10, 12, 14, 20] gives index
			// 2, which is 14.
			var median = sorted[sorted.Count / 2];
			// Stotterspitze ab dem Eineinhalbfachen des Medians, mindestens 4 ms darüber.
			var hitchAt = Mathf.Max(median * 1.5f, median + 4f);
			var hitches = body.Where(f => f.Total >= hitchAt).OrderByDescending(f => f.Total).ToList();
			// Row drops marks under 0.2 ms and loop entries under 0.5 ms, keeping the ten largest
			// loop entries.
			JObject Row(Frame f)
			{
				return new JObject
				{
					["ms"] = R(f.Total), ["update"] = R(f.Upd), ["late"] = R(f.Late), ["gui"] = R(f.Gui), ["render"] = R(f.Render),
					["fixed"] = f.Fixed, ["gc"] = f.Gc, ["allocMb"] = R(f.AllocMb),
					["marks"] = f.Marks == null ? null : new JObject(f.Marks.Where(kv => kv.Value >= 0.2f).OrderByDescending(kv => kv.Value)
						.Select(kv => new JProperty(kv.Key, R(kv.Value)))),
					["tags"] = f.Tags == null ? null : new JArray(f.Tags.OrderBy(t => t)),
					["loop"] = f.Loop == null ? null : new JObject(f.Loop.Where(kv => kv.Value >= 0.5f).OrderByDescending(kv => kv.Value).Take(10).Select(kv => new JProperty(kv.Key, R(kv.Value)))),
				};
			}
			// Frames with a GC carry AllocMb 0, so the allocation rates leave out their growth
			// while still counting their time. The 0.01 floor prevents a division by zero.
			// loopAvgMs divides by every reported frame, including frames without loop data.
			return new JObject
			{
				["frames"] = body.Count,
				["seconds"] = R(body.Sum(f => f.Total) / 1000f),
				["avgFps"] = R(1000f / body.Average(f => f.Total)),
				["exact"] = _lastExact,
				["medianMs"] = R(median), ["maxMs"] = R(sorted[sorted.Count - 1]),
				["hitches"] = hitches.Count, ["hitchAtMs"] = R(hitchAt),
				["gcFrames"] = body.Count(f => f.Gc),
				["allocMbPerSec"] = R(body.Sum(f => f.AllocMb) / Mathf.Max(0.01f, body.Sum(f => f.Total) / 1000f)),
				["allocKbPerFrame"] = R(body.Average(f => f.AllocMb) * 1024),
				["avg"] = new JObject
				{
					["update"] = R(body.Average(f => f.Upd)), ["late"] = R(body.Average(f => f.Late)),
					["gui"] = R(body.Average(f => f.Gui)), ["render"] = R(body.Average(f => f.Render)),
					["fixedPerFrame"] = R(body.Average(f => f.Fixed)),
				},
				["avgInHitches"] = new JObject
				{
					["ms"] = R(hitches.Count > 0 ? hitches.Average(f => f.Total) : 0), ["update"] = R(hitches.Count > 0 ? hitches.Average(f => f.Upd) : 0), ["late"] = R(hitches.Count > 0 ? hitches.Average(f => f.Late) : 0),
					["gui"] = R(hitches.Count > 0 ? hitches.Average(f => f.Gui) : 0), ["render"] = R(hitches.Count > 0 ? hitches.Average(f => f.Render) : 0),
					["fixedPerFrame"] = R(hitches.Count > 0 ? hitches.Average(f => f.Fixed) : 0),
					["gcShare"] = R(hitches.Count > 0 ? (float)hitches.Count(f => f.Gc) / hitches.Count : 0),
				},
				["marksTotalMs"] = new JObject(Marks.OrderByDescending(kv => kv.Value).Select(kv => new JProperty(kv.Key, R(kv.Value * 1000.0 / Stopwatch.Frequency)))),
				["marksMaxMs"] = new JObject(MarksMax.OrderByDescending(kv => kv.Value).Select(kv => new JProperty(kv.Key, R(kv.Value * 1000.0 / Stopwatch.Frequency)))),
				["counts"] = new JObject(Counts.OrderByDescending(kv => kv.Value).Select(kv => new JProperty(kv.Key, kv.Value))),
				["allocMbTotal"] = new JObject(Alloc.OrderByDescending(kv => kv.Value).Select(kv => new JProperty(kv.Key, R(kv.Value / 1048576.0)))),
				["textProbe"] = EditorUi.TextProbeResult,
				["byTag"] = new JObject(body.Where(f => f.Tags != null).SelectMany(f => f.Tags.Select(t => (tag: t, frame: f))).GroupBy(x => x.tag).OrderBy(g => g.Key)
					.Select(g => new JProperty(g.Key, new JObject
					{
						["frames"] = g.Count(),
						["maxMs"] = R(g.Max(x => x.frame.Total)),
						["hitches"] = g.Count(x => x.frame.Total >= hitchAt),
						["over33"] = g.Count(x => x.frame.Total >= 33.3f),
						["over100"] = g.Count(x => x.frame.Total >= 100f),
					}))),
				["over33"] = body.Count(f => f.Total >= 33.3f),
				["over100"] = body.Count(f => f.Total >= 100f),
				["loopMaxMs"] = LoopMax.Count == 0 ? null : new JObject(LoopMax.OrderByDescending(kv => kv.Value).Take(15).Select(kv => new JProperty(kv.Key, R(TicksToMs(kv.Value))))),
				["loopAvgMs"] = LoopSum.Count == 0 ? null : new JObject(LoopSum.OrderByDescending(kv => kv.Value).Take(15).Select(kv => new JProperty(kv.Key, R(TicksToMs(kv.Value) / Math.Max(1, body.Count))))),
				["worst"] = new JArray(hitches.Take(12).Select(Row)),
			};
		}

		/// <summary>
		/// Rounds to two decimals for compact JSON.
		/// </summary>
		static double R(double v) { return Math.Round(v, 2); }

		/// <summary>
		/// Runs before scripts with a higher execution order and stamps the start of each phase.
		/// </summary>
		[DefaultExecutionOrder(-32000)]
		sealed class Head : MonoBehaviour
		{
			void Update()
			{
				if (!Active) return;
				_updStart = Stopwatch.GetTimestamp();
				_updMem = GC.GetTotalMemory(false);
			}

			void LateUpdate()
			{
				if (!Active) return;
				_lateStart = Stopwatch.GetTimestamp();
				_lateMem = GC.GetTotalMemory(false);
			}

			void FixedUpdate()
			{
				if (Active) _fixed++;
			}

			void OnGUI()
			{
				// OnGUI runs once per event, so only Repaint events are timed.
				if (Active && Event.current.type == EventType.Repaint) _guiStart = Stopwatch.GetTimestamp();
			}
		}

		/// <summary>
		/// Runs after scripts with a lower execution order, closes each phase, and, in LateUpdate,
		/// closes the whole frame.
		/// </summary>
		[DefaultExecutionOrder(32000)]
		sealed class Tail : MonoBehaviour
		{
			void Update()
			{
				// This skips Update until Head has stamped a start during the session.
				if (!Active || _updStart <= 0) return;
				_upd += Ms(_updStart);
				PhaseMem("phase.Update (alle Skripte)", _updMem);
			}

			void LateUpdate()
			{
				if (!Active || _lateStart == 0) return;
				_late += Ms(_lateStart);
				PhaseMem("phase.LateUpdate (alle Skripte)", _lateMem);
				int gc = GC.CollectionCount(0);
				long mem = GC.GetTotalMemory(false);
				// Total comes from unscaledDeltaTime. Gc is true when the generation-0 count
				// changed, and AllocMb is then set to 0 because the heap difference no longer
				// reflects allocation. Tags are those gathered up to the previous Tail.LateUpdate,
				// and Loop is the last complete player-loop iteration.
				var frame = new Frame
				{
					Total = Time.unscaledDeltaTime * 1000f,
					Upd = (float)_upd, Late = (float)_late, Gui = (float)_gui, Render = (float)_render,
					Fixed = _fixed,
					Gc = gc != _gc0,
					AllocMb = gc != _gc0 ? 0f : (mem - _mem0) / 1048576f,
					Marks = MarksFrame.Count > 0 ? MarksFrame.ToDictionary(kv => kv.Key, kv => (float)TicksToMs(kv.Value)) : null,
					Tags = _tagsPrev,
					Loop = _loopPrev != null && Time.unscaledDeltaTime * 1000f >= LoopDetailMs
						? _loopPrev.Where(kv => TicksToMs(kv.Value) >= 0.3).ToDictionary(kv => kv.Key, kv => (float)TicksToMs(kv.Value))
						: null,
				};
				// Session totals and per-iteration maxima per subsystem, kept in ticks.
				if (_loopPrev != null)
				{
					foreach (var kv in _loopPrev)
					{
						LoopSum.TryGetValue(kv.Key, out var sum);
						LoopSum[kv.Key] = sum + kv.Value;
						LoopMax.TryGetValue(kv.Key, out var max);
						if (kv.Value > max) LoopMax[kv.Key] = kv.Value;
					}
				}
				// Clearing _loopPrev keeps an iteration from being added twice when no new start
				// marker ran.
				_loopPrev = null;
				// Open sections join this frame's tags, which the next record receives.
				foreach (var what in Running) TagsFrame.Add(what);
				_tagsPrev = TagsFrame.Count > 0 ? TagsFrame.ToArray() : null;
				TagsFrame.Clear();
				foreach (var kv in MarksFrame)
				{
					Marks.TryGetValue(kv.Key, out var sum);
					Marks[kv.Key] = sum + kv.Value;
					MarksMax.TryGetValue(kv.Key, out var max);
					if (kv.Value > max) MarksMax[kv.Key] = kv.Value;
				}
				Frames.Add(frame);
				_upd = _late = _gui = _render = 0;
				_fixed = 0;
				MarksFrame.Clear();
				// The baselines are re-read after the bookkeeping, so this method's own
				// dictionaries and arrays are not charged to the next frame.
				_gc0 = gc;
				_mem0 = GC.GetTotalMemory(false);
				// Stopping restores the GC mode and removes the loop markers.
				if (Time.unscaledTime >= _until)
				{
					Active = false;
					EndExact();
					UninstallLoop();
				}
			}

			void OnGUI()
			{
				// Resetting _guiStart keeps a repaint without a fresh Head stamp from being added
				// twice.
				if (Active && Event.current.type == EventType.Repaint && _guiStart > 0)
				{
					_gui += Ms(_guiStart);
					_guiStart = 0;
				}
			}
		}

		/// <summary>
		/// One frame's measurements in milliseconds; Marks, Tags and Loop are null when empty.
		/// </summary>
		struct Frame
		{
			public float Total;
			public float Upd;
			public float Late;
			public float Gui;
			public float Render;
			public int Fixed;
			public bool Gc;
			public float AllocMb;
			public Dictionary<string, float> Marks;
			public string[] Tags;
			public Dictionary<string, float> Loop;
		}
	}
}
