using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using LorviNex.Airport;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;
using Peak.Network;
using Peak.Network.NetCode;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LorviNex.Net;

/// <summary>
/// Die Forge-Sitzung: ob dieser Rechner gerade ein Spiel mit Peak Workshop spielt und wie es begann.
/// Selbst gestartet (Einzelspieler über den Flughafen, Host einer Lobby, Direktstart ohne Flughafen)
/// oder als Gast in einem Raum, dessen Host pmf.* gesetzt hat. Ein Vanilla-Start (das Spiel selbst,
/// menu.solo/menu.host) ist keine Forge-Sitzung: dort bleibt <see cref="Active"/> aus.
/// SessionState meldet Raum erstellt/betreten/verlassen; MainMenuPatch das Hauptmenü.
/// </summary>
internal static class ForgeSession
{
    internal const string Solo = "solo";
    internal const string Host = "host";
    internal const string Direct = "direct";
    internal const string Guest = "guest";

    /// <summary>
    /// Seconds a local start may take until its room is reached. Hosting may first reconnect
    /// Photon with the workshop version (up to 30 s) before the room is created.
    /// </summary>
    private const float StartTimeoutSeconds = 120f;

    private const string IslandScene = "WilIsland";

    private static float _pendingSince = -1f;
    private static bool _directLoading;
    private static bool _roomReached;
    private static string _flyMap;
    private static string _flyMode = LaunchPlan.Play;
    private static Runner _runner;

    /// <summary>A Forge session is on: started here (also while it is still starting) or joined as a guest of a PMF room.</summary>
    internal static bool Active { get; private set; }

    /// <summary>How the session began: "solo", "host", "direct", "guest"; "" without a session.</summary>
    internal static string Kind { get; private set; } = "";

    /// <summary>This player started the session (solo, host or direct), as opposed to joining one.</summary>
    internal static bool Local => Kind == Solo || Kind == Host || Kind == Direct;

    /// <summary>A local start is under way: its room or its first scene is not reached yet.</summary>
    internal static bool Pending => _pendingSince >= 0f;

    /// <summary>The map that flies as soon as the starting session stands at the airport; null when none is queued.</summary>
    internal static string PendingFlight => _flyMap;

    // ------------------------------------------------------------------ starts

    /// <summary>Einzelspieler mit Mod: Offline-Raum, Flughafen mit Mod-Terminal.</summary>
    internal static bool StartSolo(out string error)
    {
        if (!CanStart(out error)) return false;
        MainMenu menu = Menu();
        if (menu == null)
        {
            error = Loc.Tr("Kein Hauptmenü in der Scene – schon im Spiel?", "No main menu in the scene – already in a game?");
            return false;
        }
        Begin(Solo, "Einzelspieler, Flughafen");
        try
        {
            // The game's own solo start: offline room, then the airport behind the loading screen.
            AccessTools.Method(typeof(MainMenu), "StartSoloSession").Invoke(menu, null);
        }
        catch (Exception e)
        {
            Exception inner = e.InnerException ?? e;
            End("Einzelspieler-Start fehlgeschlagen: " + inner.Message);
            error = Loc.Tr("Einzelspieler-Start fehlgeschlagen: ", "Solo start failed: ") + inner.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Host einer Lobby: Photon mit der Workshop-Version, eigener Raum; die Einstellungen gelten
    /// als <see cref="LobbyHost.Pending"/>, bis der Raum steht.
    /// </summary>
    internal static bool StartHost(LobbySettings settings, out string problem)
    {
        if (!CanStart(out problem)) return false;
        if (Menu() == null)
        {
            problem = Loc.Tr("Kein Hauptmenü in der Scene – schon im Spiel?", "No main menu in the scene – already in a game?");
            return false;
        }
        LobbySettings s = settings ?? new LobbySettings();
        LobbyHost.Pending = s;
        Begin(Host, $"Host, {(s.Visibility == "pub" ? "öffentlich" : "privat")}, bis {s.MaxPlayers} Spieler");
        // Connecting runs through the app-version patch: while this local start is on, Photon gets
        // the workshop version, so players without the mod never see the room.
        PmfAppVersion.Ensure(true, "Forge-Host", () =>
        {
            // A start that ended meanwhile (timeout, main menu) creates no room any more.
            if (Kind != Host || !Pending) return;
            try
            {
                NetworkingUtilities.EnteringRoom = true;
                Matchmaking.CreateLobby(s.Visibility == "pub" ? LobbyTypeSetting.LobbyType.Public : LobbyTypeSetting.LobbyType.FriendsOnly);
            }
            catch (Exception e)
            {
                End("Raum anlegen fehlgeschlagen: " + e.Message);
            }
        });
        return true;
    }

    /// <summary>
    /// Direktstart ohne Flughafen: Offline-Raum, dann sofort die Insel mit der Karte
    /// (<paramref name="map"/> unter dem Kartenordner) in <paramref name="mode"/> "play" oder "edit".
    /// </summary>
    internal static bool StartDirect(string map, string mode, out string error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(map))
        {
            error = Loc.Tr("Keine Karte angegeben.", "No map given.");
            return false;
        }
        string folder;
        try { folder = Path.Combine(EditorSession.MapsRoot(), map); }
        catch (Exception e) { error = Loc.Tr("Kartenordner nicht lesbar: ", "Maps folder unreadable: ") + e.Message; return false; }
        if (!Directory.Exists(folder) && !File.Exists(folder))
        {
            error = Loc.Tr($"Karte „{map}“ nicht gefunden.", $"Map “{map}” not found.");
            return false;
        }
        if (!MapLoader.TryLoad(folder, out _, out var problems))
        {
            string why = problems != null && problems.Count > 0 ? problems[0] : "?";
            error = Loc.Tr("Die Karte lässt sich nicht laden: " + why, "The map can't be loaded: " + why);
            return false;
        }
        if (!CanStart(out error)) return false;
        if (Menu() == null)
        {
            error = Loc.Tr("Direktstart nur aus dem Hauptmenü.", "A direct start only works from the main menu.");
            return false;
        }
        // The same choice a departure at the kiosk makes: which map, played or edited.
        LaunchPlan.Mode = mode == LaunchPlan.Edit ? LaunchPlan.Edit : LaunchPlan.Play;
        LaunchPlan.ActiveMapId = map;
        Begin(Direct, $"Direktstart '{map}' ({LaunchPlan.Mode})");
        try
        {
            // An offline room of our own; the island is loaded once SessionState reports it
            // created (OnRoomCreatedDirect), so the room already carries the pmf.* keys.
            NetworkingUtilities.EnteringRoom = true;
            if (PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode) PhotonNetwork.Disconnect();
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.CreateRoom(null, NetworkingUtilities.HostRoomOptions());
        }
        catch (Exception e)
        {
            End("Direktstart fehlgeschlagen: " + e.Message);
            error = Loc.Tr("Direktstart fehlgeschlagen: ", "Direct start failed: ") + e.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Merkt einen Abflug vor: sobald die startende Sitzung am Flughafen steht, fliegt die Karte
    /// <paramref name="map"/> (über den Kiosk, wie aus dem Workshop-Fenster). Ein späterer Aufruf
    /// ersetzt den früheren.
    /// </summary>
    internal static void FlyWhenReady(string map, string mode)
    {
        _flyMap = string.IsNullOrWhiteSpace(map) ? null : map;
        _flyMode = mode == LaunchPlan.Edit ? LaunchPlan.Edit : LaunchPlan.Play;
        if (_flyMap != null)
            Plugin.Log.LogInfo($"[Forge/Net] Abflug vorgemerkt: '{_flyMap}' ({LaunchPlan.LabelDe(_flyMode)}) – sobald der Flughafen steht.");
        EnsureRunner();
    }

    // ------------------------------------------------------------------ room events (SessionState)

    /// <summary>
    /// Ein Raum ist erreicht (erstellt oder betreten). Hier fällt die Entscheidung, ob es eine
    /// Forge-Sitzung ist: ein eigener Start bleibt es; sonst ist es eine, wenn der Raum pmf.* trägt
    /// und wir ihn betreten haben.
    /// </summary>
    internal static void OnRoomReached(bool created)
    {
        if (Local)
        {
            _roomReached = true;
            if (created)
                NetDiag.Info($"Forge-Sitzung ({Kind}): Raum {PhotonNetwork.CurrentRoom?.Name} erstellt{(PhotonNetwork.OfflineMode ? " (offline)" : "")}.");
            return;
        }
        bool pmf = !created && SessionState.Room.IsPmf;
        if (pmf)
        {
            if (Kind != Guest) NetDiag.Info($"Forge-Sitzung (Gast): Raum {PhotonNetwork.CurrentRoom?.Name} des Hosts trägt pmf.* ({SessionState.Room.Mod}).");
            Kind = Guest;
            Active = true;
            return;
        }
        // A room reached without a local start and without pmf.*: a vanilla game.
        if (Active) NetDiag.Info("Forge-Sitzung beendet – dieser Raum ist ein Vanilla-Spiel.");
        Reset();
    }

    /// <summary>
    /// Der eigene Raum ist erstellt und trägt pmf.*: ein Direktstart fliegt jetzt ab wie am Kiosk
    /// (Flugmodus, Karte, Seed und Lauf im Raum) und lädt die Insel.
    /// </summary>
    internal static void OnRoomCreatedDirect()
    {
        if (Kind != Direct || !Pending || _directLoading) return;
        _directLoading = true;
        try
        {
            LaunchPlan.FlightMode = LaunchPlan.Mode;
            LaunchPlan.EditRequested = LaunchPlan.FlightMode == LaunchPlan.Edit;
            var departure = MapResolver.PrepareDeparture();
            Teams.TeamState.HostFreezeForDeparture(departure.Map);
            MapResolver.PublishDeparture(departure);
            var handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
            handler.Load(LoadingScreen.LoadingScreenType.Plane, () => NetworkingUtilities.EnteringRoom = false,
                handler.LoadSceneProcess(IslandScene, true));
            Plugin.Log.LogInfo($"[Forge/Net] Direktstart: Insel wird geladen ('{LaunchPlan.ActiveMapId}', {LaunchPlan.LabelDe(LaunchPlan.Mode)}).");
        }
        catch (Exception e)
        {
            End("Direktstart: Insel nicht geladen – " + e.Message);
        }
    }

    /// <summary>Raum verlassen: die Sitzung endet, außer ein neuer eigener Start hat seinen Raum noch nicht erreicht.</summary>
    internal static void OnLeftRoom()
    {
        if (Pending && !_roomReached) return;
        if (Kind.Length > 0) End("Raum verlassen");
    }

    /// <summary>Hauptmenü erreicht: eine laufende Sitzung ist vorbei, ein anlaufender Start ohne Raum bleibt.</summary>
    internal static void OnMainMenu()
    {
        if (Pending && !_roomReached) return;
        if (Kind.Length > 0) End("Hauptmenü");
    }

    // ------------------------------------------------------------------ internals

    private static bool CanStart(out string error)
    {
        error = null;
        if (Plugin.Enabled != null && !Plugin.Enabled.Value)
        {
            error = Loc.Tr("Peak Workshop ist ausgeschaltet ([General] Enabled).", "Peak Workshop is switched off ([General] Enabled).");
            return false;
        }
        if (Pending)
        {
            error = Loc.Tr($"Eine Forge-Sitzung ({Kind}) startet gerade.", $"A Forge session ({Kind}) is starting already.");
            return false;
        }
        return true;
    }

    private static MainMenu Menu()
        => UnityEngine.Object.FindObjectsByType<MainMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();

    private static void Begin(string kind, string what)
    {
        // A new start replaces whatever was on before, including a flight queued for an old one.
        Kind = kind;
        Active = true;
        _pendingSince = Time.realtimeSinceStartup;
        _directLoading = false;
        _roomReached = false;
        _flyMap = null;
        EnsureRunner();
        Plugin.Log.LogInfo($"[Forge/Net] Forge-Sitzung startet: {what}.");
    }

    private static void End(string why)
    {
        Plugin.Log.LogInfo($"[Forge/Net] Forge-Sitzung ({Kind}) beendet: {why}.");
        Reset();
    }

    private static void Reset()
    {
        Kind = "";
        Active = false;
        _pendingSince = -1f;
        _directLoading = false;
        _roomReached = false;
        _flyMap = null;
    }

    private static void EnsureRunner()
    {
        if (_runner != null) return;
        var go = new GameObject("LorviNex_ForgeSession");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _runner = go.AddComponent<Runner>();
    }

    /// <summary>
    /// Ends the start once its first scene stands (airport, or the island for a direct start or a
    /// start flown on before the airport settled) and then lets a queued flight go; gives up a
    /// start that never arrives.
    /// </summary>
    private static void Tick()
    {
        if (Pending)
        {
            // Only the way into the room is timed; once in the room, building the first scene
            // may take as long as it takes.
            if (!PhotonNetwork.InRoom)
            {
                if (Time.realtimeSinceStartup - _pendingSince > StartTimeoutSeconds)
                {
                    NetDiag.Warn($"Forge-Sitzung ({Kind}): nach {StartTimeoutSeconds:0} s kein Raum – Start aufgegeben.");
                    Reset();
                }
                return;
            }
            if (LoadingScreenHandler.loading) return;
            string scene = SceneManager.GetActiveScene().name;
            bool arrived = scene == IslandScene || (Kind != Direct && scene == AirportLayout.SceneName);
            if (!arrived) return;
            _pendingSince = -1f;
            NetDiag.Info($"Forge-Sitzung ({Kind}) steht: {scene}{(PhotonNetwork.OfflineMode ? " (offline)" : "")}.");
        }
        // The queued flight needs the local character at the airport, since the kiosk departs
        // with it.
        if (_flyMap == null || !Active || LoadingScreenHandler.loading || Character.localCharacter == null) return;
        if (SceneManager.GetActiveScene().name != AirportLayout.SceneName) return;
        string map = _flyMap, mode = _flyMode;
        _flyMap = null;
        if (WorkshopPanel.StartFlight(map, mode, out string error))
            Plugin.Log.LogInfo($"[Forge/Net] Vorgemerkter Abflug: '{map}' ({LaunchPlan.LabelDe(mode)}).");
        else
            NetDiag.Warn($"Vorgemerkter Abflug mit '{map}' nicht möglich: {error}");
    }

    /// <summary>Host object for the per-frame check of a starting session.</summary>
    private sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            try { Tick(); }
            catch (Exception e) { NetDiag.Warn("Forge-Sitzung: " + e.Message); }
        }
    }
}
