// Stand-in for the game's run: the settings a run is played with (RunSettings), the run-wide events
// (GlobalEvents) and the level's run clock (RunManager, which stops when the run ends).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The rules of the current run: each setting an int (0 = off), the defaults unless changed.</summary>
public static class RunSettings
{
    public enum SETTINGTYPE { LavaRising, Gloom }

    /// <summary>A short run (not a whole climb).</summary>
    public static bool isMiniRun;

    static readonly Dictionary<SETTINGTYPE, int> Defaults = new Dictionary<SETTINGTYPE, int>
    {
        [SETTINGTYPE.LavaRising] = 1,
        [SETTINGTYPE.Gloom] = 1,
    };

    static readonly Dictionary<SETTINGTYPE, int> Current = new Dictionary<SETTINGTYPE, int>(Defaults);

    /// <summary>The setting's value in this run (or its default when fromDefaults).</summary>
    public static int GetValue(SETTINGTYPE type, bool fromDefaults = false)
    {
        var table = fromDefaults ? Defaults : Current;
        return table.TryGetValue(type, out int value) ? value : 0;
    }
}

/// <summary>Events of the run that anyone may listen to.</summary>
public static class GlobalEvents
{
    public static Action OnSomeoneWonRun;
    public static Action OnRunEnded;

    public static void TriggerSomeoneWonRun() => OnSomeoneWonRun?.Invoke();

    public static void TriggerRunEnded() => OnRunEnded?.Invoke();
}

/// <summary>The run clock of a level: starts with the level, stops when the run ends.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager Instance { get; private set; }

    public bool runStarted;
    public bool runEnded;

    /// <summary>Seconds since the run started (frozen once it ended).</summary>
    public float TimeSinceRunStarted { get; private set; }

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Start() => StartRun();

    public void StartRun()
    {
        runStarted = true;
        runEnded = false;
        TimeSinceRunStarted = 0f;
    }

    private void Update()
    {
        if (runStarted && !runEnded) TimeSinceRunStarted += Time.deltaTime;
    }

    /// <summary>Ends the run (once): the clock stops and OnRunEnded is raised.</summary>
    public void EndGame()
    {
        if (runEnded) return;
        runEnded = true;
        GlobalEvents.TriggerRunEnded();
    }
}
