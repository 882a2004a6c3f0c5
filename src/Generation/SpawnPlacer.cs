/*
 * Moves the local character to its map spawn point once per arming of Pending, and jumps to a
 * later start segment when the map starts there. SpawnPlacer waits while
 * StartSegmentJumper.Pending is above zero, then waits 2 s and warps up to four times, 2.5 s
 * apart, until the character is within 3 m. A team change within ReArmWindow seconds of a finished
 * placement, or while the room is loading, arms it again. StartSegmentJumper waits for the map's
 * start routine, jumps to segment Pending clamped to 1..4, then applies SegmentOff.
 */
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Net;
using LorviNex.Teams;
using Peak.Network.NetCode;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Generation;

/// <summary>Setzt den eigenen Körper an seinen Spawnpunkt der Karte – einmal nach jedem Scharfschalten.</summary>
internal sealed class SpawnPlacer : MonoBehaviour
{
	internal const float ReArmWindow = 20f;

	static bool _pending;
	static int _armed;

	/// <summary>
	/// Setting true bumps _armed, so Update resets its tries and timer. It also clears _doneAt, so
	/// team changes are ignored until the new placement finishes.
	/// </summary>
	internal static bool Pending
	{
		get => _pending;
		set
		{
			_pending = value;
			if (value)
			{
				_armed++;
				_doneAt = -1f;
			}
		}
	}

	internal static string LastResult = "";

	/// <summary>
	/// Time of the last finished placement; -1 while none has finished since arming.
	/// </summary>
	static float _doneAt = -1f;
	/// <summary>
	/// Team of the last placement, compared with the current team to detect a change.
	/// </summary>
	static int _placedTeam = -1;

	int _tries;
	int _seen = -1;
	float _readyAt = -1f;

	void OnEnable() => TeamState.Changed += OnTeamsChanged;
	void OnDisable() => TeamState.Changed -= OnTeamsChanged;

	static void OnTeamsChanged()
	{
		try
		{
			if (_pending || _doneAt < 0 || !ForgeSpawns.Active)
				return; // läuft noch, noch nicht gesetzt oder keine Spawnpunkte
			int team = ForgeSpawns.SpawnTeam(Session.SeatNumber);
			if (team == _placedTeam)
				return;
			// Outside the window the player stays put, but _placedTeam still updates so the same
			// change is not logged again.
			if (!(Time.time - _doneAt < ReArmWindow || SessionState.Room.Phase == SessionPhase.Loading))
			{
				Plugin.Log.LogInfo($"[Forge/Teams] Spawnwahl nach Team {TeamText(_placedTeam)} → {TeamText(team)} geändert, "
					+ $"der Spieler ist aber schon seit {Time.time - _doneAt:0} s unterwegs – er bleibt, wo er ist.");
				_placedTeam = team;
				return;
			}
			Plugin.Log.LogInfo($"[Forge/Teams] Spawnwahl nach Team {TeamText(_placedTeam)} → {TeamText(team)} geändert – Spawnpunkt wird neu gesetzt.");
			Pending = true;
		}
		catch (System.Exception e) { Plugin.Log.LogWarning($"[Forge] Spawn nach Teamwechsel: {e.Message}"); }
	}

	static string TeamText(int team) => team < 0 ? "keins" : $"{team}";

	void Update()
	{
		if (!Pending)
			return;
		// A new arming, including one from OnTeamsChanged, restarts the try count and waiting
		// period.
		if (_seen != _armed)
		{
			_seen   = _armed;
			_tries  = 0;
			_readyAt = -1;
		}
		MapHandler handler = Singleton<MapHandler>.Instance;
		Character  ch      = Character.localCharacter;
		if (handler == null || ch == null || ch.data == null || StartSegmentJumper.Pending > 0)
		{
			// Resetting here makes the 2 s delay start only once everything is ready.
			_readyAt = -1;
			return; // der Start-Sprung läuft noch
		}

		if (LateJoin.LocalArrivedLate)
		{
			Pending = false;
			LastResult = "Nachzügler – den Platz bestimmt LateJoin, nicht der Spawnpunkt der Karte.";
			Plugin.Log.LogInfo($"[Forge] Spawnpunkt nicht gesetzt: {LastResult}");
			return;
		}

		// The first ready frame only sets the delay; placement happens on a later frame.
		if (_readyAt < 0)
		{
			_readyAt = Time.time + 2f;
			return;
		}
		if (Time.time < _readyAt)
			return;

		int seat = Session.SeatNumber;
		bool picked = ForgeSpawns.TryTarget(seat, out Vector3 pos, out float y, out int slots, out int team, out int teamRank);
		string who = $"Spieler {ForgeSpawns.Rank(seat) + 1} (Photon {seat}"
			+ (team >= 0 ? $", Team {team}, Rang {teamRank + 1} im Team" : "") + ")";
		if (!picked)
		{
			Pending = false;
			LastResult = "keine eigenen Spawnpunkte";
			return;
		}

		// FreeSpot may shift a blocked target; the warning is logged only before the first warp.
		pos = ForgeSpawns.FreeSpot(pos, out bool stuck);
		if (stuck && _tries == 0)
			Plugin.Log.LogWarning($"[Forge] Spawn {slots + 1} steckt in etwas – Spieler wird daneben abgesetzt ({ForgeSpawns.FormatPos(pos)}).");

		// Ends without warping, yet sets _doneAt and _placedTeam so a team change can still
		// re-arm.
		if (ForgeWarp.OverVoid(pos))
		{
			Pending = false;
			_doneAt = Time.time;
			_placedTeam = team;
			LastResult = $"Spawn {slots + 1} hat nichts unter sich (Etappe ausgeblendet oder kein Boden) – {who} bleibt, wo er ist.";
			Plugin.Log.LogWarning($"[Forge] {LastResult}");
			return;
		}

		// The distance check runs before the try limit, so a fourth warp that lands still counts
		// as success.
		float dist = Vector3.Distance(ch.Center, pos);
		if (dist < 3f)
		{
			Pending = false;
			_doneAt = Time.time;
			_placedTeam = team;
			LastResult = $"{who} steht auf Spawn {slots + 1}.";
			Plugin.Log.LogInfo($"[Forge] {LastResult}");
			return;
		}
		if (_tries >= 4)
		{
			Pending = false;
			_doneAt = Time.time;
			_placedTeam = team;
			LastResult = $"Spawn {slots + 1} nach 4 Versuchen nicht erreicht ({dist:0} m entfernt).";
			Plugin.Log.LogWarning($"[Forge] {LastResult}");
			return;
		}

		// Counted before the warp, so a throwing warp still uses up a try.
		_tries++;
		_readyAt = Time.time + 2.5f; // dem Spiel Zeit geben, drauf zu fallen
		try
		{
			ForgeWarp.To(ch, pos, false, y, false);
			LastResult = $"{who} → Spawn {slots + 1} ({dist:0} m entfernt, Versuch {_tries}).";
			Plugin.Log.LogInfo($"[Forge] {LastResult}");
		}
		catch (System.Exception e) { Plugin.Log.LogError($"[Forge] Spawnpunkt setzen: {e}"); }
	}
}

/// <summary>Läuft, wenn die Karte in einem späteren Segment startet.</summary>
internal sealed class StartSegmentJumper : MonoBehaviour
{
	/// <summary>
	/// Target segment; any positive value arms the jump, and values above 4 are clamped to 4.
	/// </summary>
	internal static int Pending;

	float _readyAt = -1;

	void Update()
	{
		if (Pending <= 0)
		{
			_readyAt = -1;
			return;
		}
		MapHandler handler = Singleton<MapHandler>.Instance;
		if (handler == null || Character.localCharacter == null || !handler.hasFinishedStartRoutine)
		{
			_readyAt = -1;
			return;
		}

		// Late joiners skip the jump but still get segments switched off.
		if (LateJoin.LocalArrivedLate)
		{
			Pending = 0;
			Plugin.Log.LogInfo("[Forge] Start-Segment übersprungen: Nachzügler – das Spiel hat die laufende Etappe schon gesetzt.");
			try { SegmentOff.Apply(RuntimeGenerator.ActiveMap, handler, false); }
			catch (System.Exception e) { Plugin.Log.LogError("[Forge] Segmente vor dem Start abschalten: " + e); }
			return;
		}

		if (_readyAt < 0)
		{
			_readyAt = Time.time + 2f;
			return;
		}
		if (Time.time < _readyAt)
			return;

		// Cleared before the jump, so a throwing jump is not retried every frame.
		int t = Mathf.Clamp(Pending, 1, 4);
		Pending = 0;
		try
		{
			MapHandler.JumpToSegmentLogic((Segment)t, new HashSet<int> { Session.SeatNumber }, false, true);
			Plugin.Log.LogInfo($"[Forge] Start im Segment {t} ({(Segment)t}) – base.startSegment.");
		}
		catch (System.Exception e)
		{
			Plugin.Log.LogWarning($"[Forge] Start-Segment: Sprung des Spiels unvollständig ({e.GetType().Name} in {e.StackTrace?.Split('\n')[0].Trim() ?? "?"}).");
		}

		// Runs whether or not the jump threw.
		try { SegmentOff.Apply(RuntimeGenerator.ActiveMap, handler, false); }
		catch (System.Exception e) { Plugin.Log.LogError("[Forge] Segmente vor dem Start abschalten: " + e); }
	}
}
