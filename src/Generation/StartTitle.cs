/*
 * Shows the start stage title once per MapHandler instance, after the own build is done, loading
 * is over and the local character has been alive and ready for two seconds. While armed, a Harmony
 * prefix blocks every other SetHeroTitle call, and Show lifts the block through _showing for its
 * own call. The title prefers the map's own segment name and falls back to the game's
 * progress-point title. An expedition stage name overrides both.
 */
using HarmonyLib;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Generation;

/// <summary>Zeigt den Titel der Start-Etappe, sobald der eigene Aufbau fertig ist und der Spieler steht; bis dahin hält er fremde Titel zurück.</summary>
internal sealed class StartTitle : MonoBehaviour
{
	const float Delay  = 2f;
	const float GiveUp = 900; // 15 min – danach lieber nie

	/// <summary>
	/// MapHandler instance ids: the one already handled and the one being waited for; 0 in
	/// _armedFor means nothing is waited for.
	/// </summary>
	static int   _doneFor;
	static int   _armedFor;
	static float _armedAt;
	static float _readySince = -1;
	static bool  _showing;

	static bool Armed => _armedFor != 0 && _armedFor != _doneFor;

	void Update()
	{
		try { Tick(); }
		catch (System.Exception e) { _doneFor = _armedFor; Plugin.Log.LogWarning("[Forge] Start-Titel: " + e.Message); }
	}

	static void Tick()
	{
		MapHandler m = Singleton<MapHandler>.Instance;
		if (m == null || Plugin.Enabled == null || !Plugin.Enabled.Value || !ForgeSession.Active || RuntimeGenerator.ActiveMap == null)
		{
			_armedFor = 0;
			return;
		}
		// A new MapHandler instance id re-arms the title, so each loaded map gets one.
		int gen = m.GetInstanceID();
		if (gen == _doneFor)
			return;
		if (gen != _armedFor)
		{
			_armedFor    = gen;
			_armedAt     = Time.realtimeSinceStartup;
			_readySince  = -1;
		}
		// Giving up after GiveUp seconds also releases the hold on other titles.
		if (EditorMode.Active || Time.realtimeSinceStartup - _armedAt > GiveUp)
		{
			_doneFor = gen;
			return;
		}
		Character ch = Character.localCharacter;
		bool ready = ForgeLoad.OwnBuildDone && !ForgeLoad.HoldSpawn && !ForgeLoad.Busy
				&& !LoadingScreenHandler.loading && !LoadOverlay.Visible
				&& ch != null && !ch.data.dead;
		// Any unready frame restarts the two-second wait.
		if (!ready)
		{
			_readySince = -1;
			return;
		}
		if (_readySince < 0)
		{
			_readySince = Time.realtimeSinceStartup;
			return;
		}
		if (Time.realtimeSinceStartup - _readySince < Delay)
			return;

		_doneFor = gen;
		Show(m);
	}

	/// <summary>Zeigt den Namen der aktuellen Etappe und markiert die Fortschrittsleiste bis dorthin.</summary>
	static void Show(MapHandler h)
	{
		MountainProgressHandler mph = Singleton<MountainProgressHandler>.Instance;
		if (mph?.progressPoints == null || GUIManager.instance == null)
			return;
		int seg = h.currentSegment;
		if (seg < 0 || seg >= mph.progressPoints.Length)
			return;
		MountainProgressHandler.ProgressPoint point = mph.progressPoints[seg];

		PeakMap map = RuntimeGenerator.ActiveMap;
		string title = map?.Base?.SegmentNames != null
				&& seg < SegmentPlacer.SlotCount
				&& map.Base.SegmentNames.TryGetValue(SegmentPlacer.Name(seg), out string own) && !string.IsNullOrWhiteSpace(own)
				? own : null;
		if (title == null)
			title = point.localizedTitle;   // aus dem Spiel, liegt auf der Etappe
		if (map != null && ExpeditionRun.IsExpedition(map))
		{
			// Before the run starts, the plan's start stage is used. The uint casts reject
			// negative indices along with those past the end.
			int stage = ExpeditionRun.Running ? ExpeditionRun.Current : map.Expedition.StartStage;
			if ((uint)stage < (uint)map.Expedition.Stages.Count && !string.IsNullOrWhiteSpace(map.Expedition.Stages[stage].Name))
				title = VanillaCatalog.Localize(map.Expedition.Stages[stage].Name);
		}
		if (string.IsNullOrWhiteSpace(title))
			return;

		// Marks every progress point up to and including the current segment as reached.
		for (int i = 0; i <= seg; i++)
			mph.progressPoints[i].Reached = true;

		_showing = true;
		try { GUIManager.instance.SetHeroTitle(title, point.clip, false); }
		finally { _showing = false; }
		Plugin.Log.LogInfo($"[Forge] Start-Titel: „{title}“ (Segment {seg}).");
	}

	/// <summary>Unterdrückt fremde Titel, solange der Start-Titel noch aussteht.</summary>
	[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.SetHeroTitle))]
	internal static class Hold
	{
		[HarmonyPrefix]
		static bool Prefix() => _showing || !Armed || EditorMode.Active;
	}
}
