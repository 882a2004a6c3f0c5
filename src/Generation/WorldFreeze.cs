/*
 * Freezes the game by installing a stripped copy of the current PlayerLoop, and restores the saved
 * loop on Leave. Enter and Leave both ignore calls that do not change state, so a second Enter
 * keeps the first tick and saved loop. While frozen, the given tick runs once per frame in the
 * slot where script LateUpdate ran, and Frames counts those runs.
 */
using System.Collections.Generic;
using UnityEngine.LowLevel;

namespace LorviNex.Generation;

/// <summary>Hält die Welt an, indem Systeme aus dem PlayerLoop genommen werden, und führt stattdessen einen eigenen Takt aus.</summary>
internal static partial class WorldFreeze
{
	internal static bool Active { get; private set; }
	/// <summary>
	/// Enter resets both counters and Leave reports them.
	/// </summary>
	internal static int  Frames;     // angehaltene Bilder
	internal static int  GuiFrames;

	/// <summary>
	/// Loop captured by Enter; Leave restores exactly this one.
	/// </summary>
	static PlayerLoopSystem _saved;
	static System.Action _tick;
	static int _removed;

	/// <summary>Führt <paramref name="tick"/> je Bild aus <em>statt</em> des übrigen Spiels.</summary>
	internal static void Enter(System.Action tick)
	{
		if (Active)
			return;
		_tick  = tick;
		_saved = PlayerLoop.GetCurrentPlayerLoop();
		// Cleared before Strip, so the log lists only this freeze's removals.
		_removed = 0;
		_removedNames.Clear();
		PlayerLoop.SetPlayerLoop(Strip(_saved, 0));
		Active = true;
		Frames = GuiFrames = 0;
		Plugin.Trace($"[Forge/Load] Welt angehalten: {_removed} Systeme aus dem PlayerLoop genommen ({string.Join(", ", _removedNames)}).");
	}

	/// <summary>Gibt den <see cref="PlayerLoop"/> wieder frei.</summary>
	internal static void Leave(string why)
	{
		if (!Active)
			return;
		// Cleared first, so the freeze counts as left even if restoring fails and falls back to
		// the default loop.
		Active = false;
		try
		{
			PlayerLoop.SetPlayerLoop(_saved);
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogError("[Forge/Load] PlayerLoop zurücksetzen fehlgeschlagen – Standard-Loop: " + e);
			try { PlayerLoop.SetPlayerLoop(PlayerLoop.GetDefaultPlayerLoop()); } catch { }
		}
		_tick = null;
		Plugin.Log.LogInfo($"[Forge/Load] Welt läuft wieder ({why}): {Frames} Bilder angehalten gezeichnet, Ladeanzeige {GuiFrames}× gezeichnet.");
	}

	/// <summary>Leert FixedUpdate, ersetzt das LateUpdate der Skripte durch den eigenen Takt und entfernt alle übrigen Systeme mit eigenem Update außer den behaltenen.</summary>
	static PlayerLoopSystem Strip(PlayerLoopSystem sys, int depth)
	{
		// PlayerLoopSystem is a struct, so s is a copy and the caller's tree is not modified. Only
		// systems that are neither removed nor replaced are recursed into.
		PlayerLoopSystem s = sys;
		if (sys.subSystemList == null)
			return s;
		var kids = new List<PlayerLoopSystem>(sys.subSystemList.Length + 1);
		foreach (PlayerLoopSystem k in sys.subSystemList)
		{
			string name = k.type != null ? k.type.Name : "";

			// Only the top-level FixedUpdate stays, as an empty node; its children count toward
			// _removed but are logged as one entry.
			if (depth == 0 && name == "FixedUpdate")
			{
				PlayerLoopSystem fixUp = k;
				if (k.subSystemList != null)
				{
					_removed += k.subSystemList.Length;
					_removedNames.Add("FixedUpdate.*");
				}
				fixUp.subSystemList = System.Array.Empty<PlayerLoopSystem>();
				kids.Add(fixUp);
				continue;
			}

			// Checked before the Blocked test, so this name, although listed in Blocked, is
			// replaced by the tick rather than dropped.
			if (depth > 0 && name == "ScriptRunBehaviourLateUpdate")
			{
				_removed++;
				_removedNames.Add(name);
				kids.Add(new PlayerLoopSystem { type = typeof(ForgeFrozenTick), updateDelegate = RunTick });
				continue;
			}

			// Systems at depth 0 are never removed, only recursed into; a Kept name survives even
			// when blocked or carrying a delegate.
			if (depth > 0 && !Kept.Contains(name) && (Blocked.Contains(name) || k.updateDelegate != null))
			{
				_removed++;
				_removedNames.Add(name);
				continue;
			}
			kids.Add(Strip(k, depth + 1));
		}
		s.subSystemList = kids.ToArray();
		return s;
	}

	static void RunTick()
	{
		Frames++;
		// Tick exceptions are caught and logged so they do not escape the player loop callback.
		try { _tick?.Invoke(); }
		catch (System.Exception e) { Plugin.Log.LogError("[Forge/Load] Angehaltener Takt: " + e); }
	}

	static readonly List<string> _removedNames = new();

	static readonly HashSet<string> Blocked = new(System.StringComparer.Ordinal)
	{
		"ScriptRunDelayedStartupFrame",
		"UpdatePreloading", "PhysicsResetInterpolatedTransformPosition",
		"PhysicsUpdate", "Physics2DUpdate", "PhysicsClothUpdate", "AIUpdate",
		"WindUpdate", "SendMouseEvents", "NewInputUpdate", "UpdateVideo",
		"ScriptRunBehaviourUpdate", "ScriptRunDelayedDynamicFrameRate",
		"ScriptRunDelayedTasks", "DirectorUpdate", "AIUpdatePostScript",
		"DirectorUpdateAnimationBegin", "LegacyAnimationUpdate", "DirectorUpdateAnimationEnd",
		"DirectorDeferredEvaluate", "ConstraintManagerUpdate", "ScriptRunBehaviourLateUpdate",
		"UpdateNetworkManager", "UpdateMasterServerInterface", "ParticleSystemBeginUpdateAll",
		"DirectorLateUpdate", "DirectorRenderImage", "PhysicsSkinnedClothBeginUpdate",
		"PhysicsSkinnedClothFinishUpdate", "ParticleSystemEndUpdateAll",
		"TriggerEndOfFrameCallbacks", "ProcessWebSendMessages", "UpdateSubstance"
	};

	static readonly HashSet<string> Kept = new(System.StringComparer.Ordinal)
	{
		"GPUResidentDrawer"
	};
}
