/*
 * Logs Photon networking activity and main-thread stalls to a size-limited file in the BepInEx
 * folder, and copies the important lines to the BepInEx log. Install binds the two config
 * switches, opens the file, attaches the component, hooks Photon and game methods through Harmony
 * and starts a one-second timer. Start then registers the component for Photon callbacks. Every
 * observer feeds text through Remember into a 30-entry ring and through Info, Warn or Line into
 * FileLine, which serializes writes under FileLock. Update stamps a heartbeat that the timer
 * thread checks against a five-second limit, and a disconnect dumps the ring and the event
 * counters as a report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Editor;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace LorviNex.Net;

using Player = Photon.Realtime.Player;

/// <summary>
/// Photon-Diagnose mit eigenem Protokoll: schreibt alles, was den Kick-Zusammenhang erklärt, nach
/// BepInEx/LorviNex_net.log, die wichtigen Zeilen zusätzlich ins BepInEx-Log, und bewacht den Hauptthread
/// auf Stillstände. Schalter [Net] Diagnose (Standard an). Zusätzlich hebt NetDebug Photons eigene Ausgabe an –
/// das macht die Logs voll und ist nur zur Fehlersuche gedacht.
/// </summary>
internal sealed class NetDiag : MonoBehaviour, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks, IOnEventCallback, IErrorInfoCallback
{
    /// <summary>
    /// Set only by Install once Diagnose allows it, and cleared in OnDestroy when this component
    /// goes away. The guard in Install uses it to ignore repeated calls.
    /// </summary>
    internal static NetDiag Instance { get; private set; }
    internal const string FileName = "LorviNex_net.log";

    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes. This is checked when the file is opened and after every
    /// written line. Going over it moves the file aside as the single .old.log.
    /// </summary>
    const long MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Heartbeat gap in seconds above which both Update and the watchdog treat the main thread as
    /// stalled.
    /// </summary>
    const double StallSeconds = 5;
    /// <summary>
    /// Seconds between connection statistics lines in Update, which only runs them with Verbose on
    /// and while in a room.
    /// </summary>
    const float StatsInterval = 30f;
    /// <summary>
    /// Ring capacity: the 31st Remember call overwrites the oldest entry.
    /// </summary>
    const int RingSize = 30;

    /// <summary>
    /// When this is false, Install returns before it creates the file, patches, component or timer,
    /// so all later logging is dropped in FileLine.
    /// </summary>
    internal static ConfigEntry<bool> Diagnose;
    /// <summary>
    /// Read at each use and null until Install has bound it, which is why every reader checks for
    /// null first.
    /// </summary>
    internal static ConfigEntry<bool> NetDebug;

    static Harmony _harmony;
    static StreamWriter _writer;
    static string _path;
    /// <summary>
    /// Stays -1 until Install runs. OnMainThread counts -1 as the main thread, so messages logged
    /// before Install still reach the BepInEx log.
    /// </summary>
    static int _mainThread = -1;
    static readonly object FileLock = new object();
    /// <summary>
    /// Put in front of every file line, so that lines from several game processes appending to the
    /// shared file (FileShare.ReadWrite) can be told apart.
    /// </summary>
    static readonly int Pid = Process.GetCurrentProcess().Id;

    static readonly object RingLock = new object();        // die letzten Ereignisse für den Rauswurf-Bericht
    static readonly string[] Ring = new string[RingSize];
    static int _ringNext, _ringCount;
    /// <summary>
    /// Indexed directly by the event code byte, so 256 slots cover every possible code. OnEvent
    /// increments it and DumpHistory prints it.
    /// </summary>
    static readonly int[] EventCounts = new int[256];

    /// <summary>
    /// Written by Update and read by the timer thread, only through Interlocked. A value of 0 means
    /// no frame has run yet, so the watchdog reports nothing before the first Update.
    /// </summary>
    static long _beat;                                     // Zeitstempel des letzten Hauptthread-LEBENSZEICHENS, nicht der letzten Aktualisierung
    /// <summary>
    /// The watchdog sets it with CompareExchange, so its early file line appears once per stall.
    /// Update resets it every frame.
    /// </summary>
    static int _stallFlag;                                 // 0→1, Meldung je Stillstand
    static int _stallInBuild;                              // Aufbau-Zustand beim Ansetzen, weil die Meldung erst beim Weiterlaufen kommt
    /// <summary>
    /// Included in the disconnect report. It keeps "keiner" until Update has logged a first stall.
    /// </summary>
    static string _lastStall = "keiner";
    static Timer _watchdog;

    /// <summary>
    /// Actor number of the last known master, with 0 for none. OnMasterClientSwitched only receives
    /// the new master, so it needs this field to find the previous one.
    /// </summary>
    int _masterActor;
    /// <summary>
    /// The player summary is rebuilt by RefreshPlayers and is only read by the disconnect report.
    /// </summary>
    string _roomName = "", _players = "";
    /// <summary>
    /// With _nextStats at 0, the first statistics line comes on the first qualifying frame. A
    /// _lastStatsTime of -1 marks that no earlier sample exists, so no rate is computed yet.
    /// </summary>
    float _nextStats, _lastStatsTime = -1f;
    long _lastBytesIn, _lastBytesOut;
    /// <summary>
    /// Counted by RegisterPrefix and reported by DumpHistory.
    /// </summary>
    int _duplicates;
    /// <summary>
    /// Lets OnDestroy unregister only when Start actually registered.
    /// </summary>
    bool _registered;

    /// <summary>
    /// Filled lazily by NameOf on the first lookup and reused afterwards.
    /// </summary>
    static Dictionary<int, string> _errNames;              // ErrorCode-Name je Code (aus Photon-Feldern gelesen)
    static Dictionary<int, string> _opNames;
    /// <summary>
    /// Anchored at both ends, so only the whole string matches: the fixed prefix followed by
    /// exactly ten digits, 17 characters in all.
    /// </summary>
    static readonly Regex SteamId64 = new Regex("^7656119\\d{10}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Does the whole setup in a required order. The main-thread id is taken first, then the file
    /// is opened so that Patch's summary and TryPatch warnings land in it. The timer starts last,
    /// and _beat stays 0 until the first Update, so the watchdog cannot fire early.
    /// </summary>
    internal static void Install(ConfigFile cfg, GameObject host)
    {
        // Once Instance exists, repeated calls do nothing. If Diagnose was off, Instance stays
        // null and a later call binds the config and checks it again.
        if (Instance != null || cfg == null || host == null) return;
        Diagnose = cfg.Bind("Net", "Diagnose", true,
            "Photon-Diagnose: schreibt Beitritte, Master-Wechsel, Kicks, Verbindungsabbrüche, Photon-Fehler und " +
            "Stillstände nach BepInEx\\LorviNex_net.log (die wichtigen Zeilen auch ins BepInEx-Log, Präfix " +
            "[Forge/Net]). Nach einem Rauswurf diese Datei zusammen mit Player.log schicken.");
        NetDebug = cfg.Bind("Net", "NetDebug", false,
            "Zusätzlich Photons eigene Ausgabe hochdrehen (PUN LogLevel Informational, Peer DebugOut WARNING) und jedes " +
            "Photon-Ereignis mitschreiben. Nur zur Fehlersuche – macht die Logs voll.");
        if (!Diagnose.Value) { Plugin.Log.LogInfo("[Forge/Net] Diagnose ist aus ([Net] Diagnose=false)."); return; }

        // Must run on Unity's main thread, because this id decides which threads may write to the
        // BepInEx log.
        _mainThread = Thread.CurrentThread.ManagedThreadId;
        OpenFile();
        Instance = host.AddComponent<NetDiag>();
        Patch();
        _ = RuntimeGenerator.InBuild;      // JIT-Vorlauf: die Meldung des Watchdogs muss auch mitten im Aufbau kommen
        StallStack.Init();                 // Backtrace-Bibliothek vor dem ersten Stillstand laden
        // First tick after 1000 ms and then every 1000 ms on a thread-pool thread, so it keeps
        // ticking while the main thread is frozen.
        _watchdog = new Timer(Watch, null, 1000, 1000);   // wacht auch dann, wenn der Hauptthread steht
        Info("Diagnose aktiv: Peak Workshop " + Plugin.Version + ", Spiel " + Application.version +
             ", PUN " + PhotonNetwork.PunVersion + ", NetDebug=" + (NetDebug.Value ? "an" : "aus") + ". Datei: " + _path);
    }

    // === Hauptthread-Logik ===================================================

    void Start()
    {
        // Photon callbacks start only from the component's first frame, not from Install.
        PhotonNetwork.AddCallbackTarget(this);
        _registered = true;
        // The peer may not exist yet at this point, which is why OnConnectedToMaster applies the
        // level again.
        ApplyDebugLevel();
    }

    void OnDestroy()
    {
        // The timer is stopped and the writer closed under FileLock. A concurrent FileLine either
        // finishes before the close or sees null and drops its line.
        if (_registered) PhotonNetwork.RemoveCallbackTarget(this);
        if (Instance == this) Instance = null;
        try { _watchdog?.Dispose(); } catch { }
        _watchdog = null;
        lock (FileLock) { try { _writer?.Dispose(); } catch { } _writer = null; }
    }

    void Update()
    {
        long now = Stopwatch.GetTimestamp();
        // Stores the new heartbeat and returns the previous one in one step, so the timer thread
        // sees either the old or the new value.
        long last = Interlocked.Exchange(ref _beat, now);
        // Reads and clears the build state the watchdog recorded when the stall began. If the
        // build finished during the stall, RuntimeGenerator.InBuild is already false, and this
        // saved flag still classifies the stall correctly.
        bool first = Interlocked.Exchange(ref _stallInBuild, 0) == 1;
        // Clearing the flag lets the watchdog announce the next stall.
        Interlocked.Exchange(ref _stallFlag, 0);
        // On the very first frame last is 0, so there is no gap to measure.
        if (last != 0)
        {
            // Example: with Frequency 10,000,000 and a gap of 62,000,000 ticks, seconds is 6.2,
            // which is above 5 and is logged as "6.2 s".
            double seconds = (now - last) / (double)Stopwatch.Frequency;
            if (seconds > StallSeconds)
            {
                bool inBuild = first || RuntimeGenerator.InBuild;
                _lastStall = $"{DateTime.Now:HH:mm:ss} {seconds:0.0} s (Aufbau={YesNo(inBuild)}, Szene {Scene()})";
                string line = $"Hauptthread stand {seconds:0.0} s (Aufbau={YesNo(inBuild)}, Szene {Scene()}, " +
                              $"Fenster im Fokus={YesNo(Application.isFocused)}, {PeerState()}).";
                Remember(line);
                // Stalls during a build go out as Info, and all others as Warn.
                if (inBuild) Info(line); else Warn(line);    // im Aufbau einfach lang – keine Warnung, die alles mit Fehler markiert
            }
        }

        // Plugin.Verbose may be null if it is not bound, so it is checked before its value is
        // read.
        if (Plugin.Verbose != null && Plugin.Verbose.Value && PhotonNetwork.InRoom && Time.realtimeSinceStartup >= _nextStats)
        {
            _nextStats = Time.realtimeSinceStartup + StatsInterval;
            Stats();
        }
    }

    /// <summary>
    /// Runs on the timer thread. Before the stall ends it only writes a short file line, and Update
    /// writes the full report after recovery. The surrounding catch keeps any exception from
    /// escaping onto the timer thread.
    /// </summary>
    static void Watch(object state)
    {
        try
        {
            long last = Interlocked.Read(ref _beat);
            // No Update has run yet.
            if (last == 0) return;
            double seconds = (Stopwatch.GetTimestamp() - last) / (double)Stopwatch.Frequency;
            // Example: a heartbeat 3 s old returns here, while one 5.1 s old goes on.
            if (seconds <= StallSeconds) return;
            // Only the first tick of a stall wins the 0→1 exchange and writes the line. Later
            // ticks of the same stall skip it but still reach Probe.
            if (Interlocked.CompareExchange(ref _stallFlag, 1, 0) == 0)
            {
                bool inBuild = RuntimeGenerator.InBuild;
                Interlocked.Exchange(ref _stallInBuild, inBuild ? 1 : 0);
                FileLine("WARN", $"Hauptthread steht seit {seconds:0.0} s (Aufbau={YesNo(inBuild)}) – Meldung folgt beim Wiederanlaufen.");
            }
            StallStack.Probe(last, seconds);   // nach dem Beginn schreiben, läuft im Hintergrund
        }
        catch { }
    }

    // === Patches =============================================================

    static void Patch()
    {
        // Each TryPatch returns 1 or 0, so ok ends as the number of hooks that were installed, out
        // of the eight attempted.
        _harmony = new Harmony("com.dormelor.peakworkshop.net");
        int ok = 0;
        ok += TryPatch(AccessTools.Method(typeof(LoadBalancingClient), "OnOperationResponse", new[] { typeof(OperationResponse) }),
                       prefix: nameof(OpResponsePrefix), postfix: null, "LoadBalancingClient.OnOperationResponse");
        ok += TryPatch(AccessTools.Method(typeof(LoadBalancingClient), "OnStatusChanged", new[] { typeof(StatusCode) }),
                       prefix: null, postfix: nameof(StatusPostfix), "LoadBalancingClient.OnStatusChanged");
        ok += TryPatch(AccessTools.Method(typeof(PhotonNetwork), "RegisterPhotonView", new[] { typeof(PhotonView) }),
                       prefix: nameof(RegisterPrefix), postfix: null, "PhotonNetwork.RegisterPhotonView");
        ok += TryPatch(AccessTools.Method(typeof(PhotonNetwork), "SetMasterClient", new[] { typeof(Player) }),
                       prefix: nameof(SetMasterPrefix), postfix: null, "PhotonNetwork.SetMasterClient");
        // global::Player is the game's own type, not the Photon Player that the alias in this
        // namespace names. A null parameter list makes AccessTools match by name alone. Priority
        // 800 is above Harmony's default of 400, so this prefix runs before prefixes left at the
        // default.
        ok += TryPatch(AccessTools.Method(typeof(global::Player), "RPC_GetKicked", null),
                       prefix: nameof(KickRpcPrefix), postfix: null, "Player.RPC_GetKicked", 800);
        ok += TryPatch(AccessTools.Method(typeof(PlayerHandler), "Kick", new[] { typeof(int) }),
                       prefix: nameof(HandlerKickPrefix), postfix: null, "PlayerHandler.Kick");
        ok += TryPatch(AccessTools.Method(typeof(NetworkConnector), "ShowCrossplayModal", null),
                       prefix: nameof(CrossplayModalPrefix), postfix: null, "NetworkConnector.ShowCrossplayModal");
        ok += TryPatch(AccessTools.Method(typeof(KickedState), "Enter", null),
                       prefix: nameof(KickedStatePrefix), postfix: null, "KickedState.Enter");
        Line($"{ok} Photon-Beobachter gesetzt.");
    }

    /// <summary>
    /// Builds Harmony prefix and postfix handles from method names on NetDiag. A missing target or
    /// a failing Patch call yields a warning and 0, so the remaining hooks are still attempted.
    /// </summary>
    static int TryPatch(MethodBase target, string prefix, string postfix, string label, int priority = 400)
    {
        try
        {
            if (target == null) { Warn($"Beobachter '{label}' nicht gesetzt: Methode gibt es in dieser Spielversion nicht."); return 0; }
            var pre = prefix != null ? new HarmonyMethod(typeof(NetDiag), prefix) { priority = priority } : null;
            var post = postfix != null ? new HarmonyMethod(typeof(NetDiag), postfix) { priority = priority } : null;
            _harmony.Patch(target, prefix: pre, postfix: post);
            return 1;
        }
        catch (Exception ex) { Warn($"Beobachter '{label}' nicht gesetzt: {ex.Message}"); return 0; }
    }

    // === Beobachter (alle try/catch: dürfen die Netzwerk-Logik nie unterbrechen) ===

    /// <summary>Anzeige einer fremden Verbindung – die EIGENE trägt keine Kennung.</summary>
    static string Channel(LoadBalancingClient client) =>
        client != null && client != PhotonNetwork.NetworkingClient ? "Sprachkanal: " : "";

    /// <summary>
    /// Harmony passes the first argument as __0. A ReturnCode of 0 is success and is skipped. Any
    /// other code is logged with the operation name and error name looked up from Photon's
    /// constants.
    /// </summary>
    static void OpResponsePrefix(LoadBalancingClient __instance, OperationResponse __0)
    {
        try
        {
            if (__0 == null || __0.ReturnCode == 0) return;
            string txt = $"{Channel(__instance)}Operation {OpName(__0.OperationCode)} ({__0.OperationCode}) abgelehnt: Code {__0.ReturnCode} {ErrName(__0.ReturnCode)} – {__0.DebugMessage}";
            if (__0.ReturnCode == (int)ErrorCode.OperationLimitReached)
                txt += " → Photon trennt jetzt selbst (DisconnectByOperationLimit).";
            Remember(txt);
            Warn(txt);
        }
        catch { }
    }

    /// <summary>
    /// As a postfix it runs after the client has handled the status. Connect, Disconnect and
    /// EncryptionEstablished become plain file lines. Every other status is warned, with the RTT
    /// for a second client or the full PeerState for the main one.
    /// </summary>
    static void StatusPostfix(LoadBalancingClient __instance, StatusCode __0)
    {
        try
        {
            string txt = $"{Channel(__instance)}Photon-Status {__0} ({(int)__0})";
            Remember(txt);
            if (__0 == StatusCode.Connect || __0 == StatusCode.Disconnect || __0 == StatusCode.EncryptionEstablished)
                Line(txt);
            else
                Warn(txt + ": " + (Channel(__instance).Length > 0 ? $"RTT {__instance.LoadBalancingPeer?.RoundTripTime} ms" : PeerState()));
        }
        catch { }
    }

    /// <summary>
    /// Runs before PUN registers the view. An id of 0 has no assigned ID and is skipped. It counts
    /// as a duplicate only when a different view already holds the same id.
    /// </summary>
    static void RegisterPrefix(PhotonView __0)
    {
        try
        {
            if (__0 == null) return;
            int id = __0.ViewID;
            if (id == 0) return;
            PhotonView existing = PhotonNetwork.GetPhotonView(id);
            if (existing == null || existing == __0) return;
            // This is a static hook that can run while no component exists, so the counter is only
            // touched through a live Instance.
            if (Instance != null) Instance._duplicates++;
            string txt = $"PhotonView-ID {id} doppelt – PUN zerstört jetzt lokal das ALTE Objekt. " +
                         $"Neu: {ViewInfo(__0)}. Alt: {ViewInfo(existing)}. Aufrufer: {Caller(2)}";
            Remember($"Doppelte ViewID {id}: {PathOf(__0.transform)} gegen {PathOf(existing.transform)}");
            Warn(txt);
        }
        catch { }
    }

    static void SetMasterPrefix(Player __0)
    {
        try
        {
            string txt = $"SetMasterClient({Describe(__0)}) auf DIESEM Rechner aufgerufen – Aufrufer: {Caller(2)}";
            Remember(txt);
            Info(txt);
        }
        catch { }
    }

    /// <summary>
    /// If Sender is null, it is described as unknown and the master flag reads "nein".
    /// </summary>
    static void KickRpcPrefix(PhotonMessageInfo __0)
    {
        try
        {
            Player sender = __0.Sender;
            string txt = $"Kick-RPC (RPC_GetKicked) empfangen von {Describe(sender)}, Absender ist Master={YesNo(sender != null && sender.IsMasterClient)}, " +
                         $"aktueller Master {Describe(PhotonNetwork.MasterClient)}.";
            Remember(txt);
            Warn(txt);
        }
        catch { }
    }

    /// <summary>
    /// __0 is an actor number. If no such player is in the room, Describe prints "Actor n (nicht im
    /// Raum)".
    /// </summary>
    static void HandlerKickPrefix(int __0)
    {
        try
        {
            bool host = PhotonNetwork.IsMasterClient;
            Player target = PhotonNetwork.CurrentRoom?.GetPlayer(__0);
            string txt = $"PlayerHandler.Kick({Describe(target, __0)}) auf DIESEM Rechner, ich bin Host={YesNo(host)}" +
                         (host ? "" : " → das Spiel ruft jetzt SetMasterClient(ich) auf (Vanilla-Verhalten)") + $". Aufrufer: {Caller(2)}";
            Remember(txt);
            Warn(txt);
        }
        catch { }
    }

    static void CrossplayModalPrefix()
    {
        try
        {
            string own = LocalPlatform();
            var others = new List<string>();
            if (PhotonNetwork.CurrentRoom != null)
                foreach (Player p in PhotonNetwork.CurrentRoom.Players.Values)
                    if (!p.IsLocal) others.Add($"{Describe(p)}={Prop(p, "PlatformFamily") ?? "?"}");
            string txt = $"Crossplay-Fenster des Spiels geht auf: ich bin Host={YesNo(PhotonNetwork.IsMasterClient)}, eigene Plattform={own}, " +
                         $"eigenes CROSSPLAY={Crossplay()}. Mitspieler: {string.Join(", ", others)}. " +
                         (PhotonNetwork.IsMasterClient ? "Nach OK kickt das Spiel alle plattformfremden Spieler." : "Nach OK verlässt dieser Rechner den Raum.");
            Remember(txt);
            Warn(txt);
        }
        catch { }
    }

    static void KickedStatePrefix()
    {
        try
        {
            string txt = $"Spiel wechselt in den Rauswurf-Zustand (KickedState, „Getting booted!!“). Aufrufer: {Caller(2)}";
            Remember(txt);
            Warn(txt);
        }
        catch { }
    }

    // === IConnectionCallbacks ================================================

    public void OnConnected()
    {
        // Goes only into the ring, not into the file.
        Remember("Verbunden (Photon-Socket)");
    }

    public void OnConnectedToMaster()
    {
        // Called again here because the peer may have been created or replaced since Start.
        ApplyDebugLevel();
        string txt = $"Mit dem Master-Server verbunden, Region {PhotonNetwork.CloudRegion}, UserId {PhotonNetwork.LocalPlayer?.UserId}.";
        Remember(txt);
        Line(txt);
    }

    public void OnDisconnected(DisconnectCause cause)
    {
        try
        {
            LoadBalancingClient c = PhotonNetwork.NetworkingClient;
            var sb = new StringBuilder();
            sb.Append($"VERBINDUNG GETRENNT: {cause}");
            if (c != null)
            {
                // Adds the client's own stored cause when it differs from the callback argument.
                if (c.DisconnectedCause != cause) sb.Append($" (Client meldet {c.DisconnectedCause})");
                if (!string.IsNullOrEmpty(c.DisconnectMessage)) sb.Append($", Nachricht des Servers „{c.DisconnectMessage}“");
                if (c.SystemConnectionSummary != null) sb.Append($", System: {c.SystemConnectionSummary}");
            }
            sb.Append($", {PeerState()}, Szene {Scene()}, Aufbau läuft={YesNo(RuntimeGenerator.InBuild)}, letzter Stillstand {_lastStall}");
            if (!string.IsNullOrEmpty(_roomName)) sb.Append($", Raum {_roomName}: {_players}");
            string txt = sb.ToString();
            Remember(txt);
            // Disconnects by the local client logic and application quit go out as Info. All other
            // causes are warned.
            if (cause == DisconnectCause.DisconnectByClientLogic || cause == DisconnectCause.ApplicationQuit)
                Info(txt);   // selbst getrennt oder Spiel beendet – kein Fehler
            else
                Warn(txt);
            // The disconnect line was pushed into the ring just before, so the dump ends with it.
            DumpHistory();
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Net] Bericht zum Verbindungsabbruch: " + ex.Message); }
    }

    public void OnRegionListReceived(RegionHandler regionHandler) { }

    public void OnCustomAuthenticationResponse(Dictionary<string, object> data)
    {
        Line("Eigene Anmeldung: Antwort erhalten.");
    }

    public void OnCustomAuthenticationFailed(string debugMessage)
    {
        Warn("Anmeldung fehlgeschlagen: " + debugMessage);
    }

    // === IMatchmakingCallbacks ===============================================

    public void OnFriendListUpdate(List<FriendInfo> friendList) { }

    public void OnCreatedRoom()
    {
        string txt = $"Raum erstellt: {PhotonNetwork.CurrentRoom?.Name} (ich bin Host, Actor {PhotonNetwork.LocalPlayer?.ActorNumber}).";
        Remember(txt);
        Info(txt);
    }

    public void OnCreateRoomFailed(short returnCode, string message)
    {
        Remember($"Raum erstellen fehlgeschlagen: {returnCode} {message}");
        Warn($"Raum erstellen fehlgeschlagen: Code {returnCode} {ErrName(returnCode)} – {message}");
    }

    public void OnJoinedRoom()
    {
        try
        {
            Room room = PhotonNetwork.CurrentRoom;
            _roomName = room?.Name ?? "";
            // Sets the baseline master that OnMasterClientSwitched later compares against.
            _masterActor = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
            RefreshPlayers();
            string txt = $"Raum betreten: {_roomName}, ich bin {Describe(PhotonNetwork.LocalPlayer)}, Master {Describe(PhotonNetwork.MasterClient)}, " +
                         $"{room?.PlayerCount}/{room?.MaxPlayers} Spieler, offen={YesNo(room != null && room.IsOpen)}, " +
                         $"eigene Plattform={LocalPlatform()}, eigenes CROSSPLAY={Crossplay()}, Szene {Scene()}.";
            Remember(txt);
            Info(txt);
            if (room != null)
            {
                Line("Raum-Eigenschaften: " + Props(room.CustomProperties));
                // Players are listed in ascending actor order, one line each.
                foreach (Player p in room.Players.Values.OrderBy(p => p.ActorNumber))
                    Line("  " + PlayerLine(p));
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Net] Raum betreten: " + ex.Message); }
    }

    public void OnJoinRoomFailed(short returnCode, string message)
    {
        string txt = $"Beitritt fehlgeschlagen: Code {returnCode} {ErrName(returnCode)} – „{message}“" +
                     (message == "KICKED" ? " (der Server lässt diesen Spieler nach einem Kick nicht mehr herein)" : "");
        Remember(txt);
        Warn(txt);
    }

    public void OnJoinRandomFailed(short returnCode, string message)
    {
        Line($"Zufallsbeitritt fehlgeschlagen: {returnCode} {message}");
    }

    public void OnLeftRoom()
    {
        string txt = $"Raum {_roomName} verlassen.";
        Remember(txt);
        Info(txt);
        _roomName = "";
        // Clears the room state so that the next disconnect report and master comparison do not
        // use the old room.
        _masterActor = 0;
    }

    // === IInRoomCallbacks ====================================================

    public void OnPlayerEnteredRoom(Player newPlayer)
    {
        try
        {
            Room room = PhotonNetwork.CurrentRoom;
            // The custom "UserID" property is compared with Photon's UserId. A mismatch is only
            // warned when both are non-empty.
            string userIdProp = Prop(newPlayer, "UserID");
            string txt = $"Beitritt: {PlayerLine(newPlayer)} | Master {Describe(PhotonNetwork.MasterClient)}, " +
                         $"eigene Plattform={LocalPlatform()}, eigenes CROSSPLAY={Crossplay()}, jetzt {room?.PlayerCount} Spieler.";
            Remember("Beitritt " + Describe(newPlayer));
            Info(txt);
            if (!string.IsNullOrEmpty(userIdProp) && !string.IsNullOrEmpty(newPlayer.UserId) && userIdProp != newPlayer.UserId)
                Warn(Describe(newPlayer) + $": Eigenschaft UserID „{userIdProp}“ passt nicht zur Photon-UserId – verstellter Client?");
            RefreshPlayers();
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Net] Beitritt: " + ex.Message); }
    }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        // "war Master" compares against the master actor remembered from the last join or switch.
        string txt = $"Abgang: {Describe(otherPlayer)}{(otherPlayer != null && otherPlayer.IsInactive ? " (nur inaktiv, darf zurück)" : "")}, " +
                     $"war Master={YesNo(otherPlayer != null && otherPlayer.ActorNumber == _masterActor)}, jetzt {PhotonNetwork.CurrentRoom?.PlayerCount} Spieler.";
        Remember(txt);
        Info(txt);
        RefreshPlayers();
    }

    public void OnMasterClientSwitched(Player newMasterClient)
    {
        try
        {
            // Example: previous master actor 1 and new master 3. If actor 1 is still in the room
            // and active, the switch is reported as a takeover warning. Otherwise it is an
            // ordinary host change.
            int previous = _masterActor;
            _masterActor = newMasterClient?.ActorNumber ?? 0;
            Player prev = previous != 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(previous) : null;
            if (prev != null && !prev.IsInactive)
            {
                string takeover = "MASTER-ÜBERNAHME: " + Describe(newMasterClient) + " ist jetzt Master, obwohl der bisherige Master " + Describe(prev) + " noch im Raum ist.";
                Remember(takeover);
                Warn(takeover);
            }
            else
            {
                string move = $"Host-Wechsel: {Describe(newMasterClient)} ist jetzt Master (vorher Actor {previous}, nicht mehr im Raum).";
                Remember(move);
                Info(move);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Net] Master-Wechsel: " + ex.Message); }
    }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
        if (propertiesThatChanged == null) return;
        string txt = Props(propertiesThatChanged);
        Remember("Raum-Eigenschaften: " + txt);
        // A change counts as important when it includes byte key 253, 255, 254 or 248 (IsOpen,
        // MaxPlayers, IsVisible and Master in KeyName) or any string key starting with "pmf.".
        // Important changes go out as Info, which is copied to the BepInEx log, and the rest are
        // file-only lines.
        bool high = false;
        foreach (object key in propertiesThatChanged.Keys)
        {
            if (key is byte b)
                high |= b is 253 or 255 or 254 or 248;
            if (key is string s && s.StartsWith("pmf.", StringComparison.Ordinal))
                high = true;
        }
        if (high) Info("Raum-Eigenschaften geändert: " + txt); else Line("Raum-Eigenschaften geändert: " + txt);
    }

    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
        if (changedProps == null) return;
        Line($"Eigenschaften von {Describe(targetPlayer)}: " + Props(changedProps));
        // Only remote players whose changed keys include PlatformFamily are checked. A warning is
        // raised only when both platforms are known and differ.
        if (targetPlayer != null && !targetPlayer.IsLocal && changedProps.ContainsKey("PlatformFamily"))
        {
            string platform = Prop(targetPlayer, "PlatformFamily") ?? "?";
            string own = LocalPlatform();
            if (own != "?" && platform != "?" && platform != own)
                Warn($"Plattform von {Describe(targetPlayer)}: {platform}, eigene {own} – die Crossplay-Prüfung des Spiels springt an (CROSSPLAY hier={Crossplay()}).");
            else
                Info($"Plattform von {Describe(targetPlayer)}: {platform} (eigene {own}).");
        }
    }

    public void OnEvent(EventData photonEvent)
    {
        try
        {
            byte code = photonEvent.Code;
            // Counted before the filter below, so the skipped codes still show up in DumpHistory's
            // totals.
            EventCounts[code]++;
            if (code == 200 || code == 201 || code == 206) return;   // RPC/Serialisierung: zu viel für die Datei
            string txt = EventText(photonEvent);
            Remember(txt);
            switch (code)
            {
                case 18:
                    Warn(txt + " – das ist der Server-Kick des Spiels.");
                    break;
                case 203:
                    Warn(txt + " – CloseConnection (das Spiel befolgt es nicht, EnableCloseConnection ist aus).");
                    break;
                case 207:
                    Info(txt);
                    break;
                case 253:  // Eigenschaften geändert – Master(248) ist sicherheitskritisch
                    // Parameter 251 is read as a hashtable. Only a change that contains key 248 is
                    // warned, and without NetDebug the rest of code 253 is dropped from the file.
                    Hashtable ep = photonEvent[(byte)251] as Hashtable;
                    if (ep != null && ep.ContainsKey((byte)248))
                        Warn($"Master-Eigenschaft (248) auf Actor {ep[(byte)248]} gesetzt – von {Describe(Sender(photonEvent.Sender), photonEvent.Sender)}.");
                    else if (NetDebug != null && NetDebug.Value)
                        Line(txt);
                    break;
                default:
                    if (NetDebug != null && NetDebug.Value) Line(txt);
                    break;
            }
        }
        catch { }
    }

    public void OnErrorInfo(ErrorInfo errorInfo)
    {
        // A null errorInfo leaves the text ending right after the colon.
        string txt = "Fehlermeldung des Servers (ErrorInfo): " + (errorInfo != null ? errorInfo.Info : null);
        Remember(txt);
        Warn(txt);
    }

    // === Protokoll ===========================================================

    /// <summary>Eigene Datei IMMER; BepInEx-Log nur auf dem Hauptthread.</summary>
    internal static void Info(string msg)
    {
        // The file line is always attempted. The BepInEx copy is only written on the main thread,
        // so messages from the timer thread reach the file alone.
        FileLine("INFO", msg);
        if (OnMainThread) Plugin.Log.LogInfo("[Forge/Net] " + msg);
    }
    internal static void Warn(string msg)
    {
        FileLine("WARN", msg);
        if (OnMainThread) Plugin.Log.LogWarning("[Forge/Net] " + msg);
    }
    /// <summary>
    /// The four-space level marks detail lines that go only to the file.
    /// </summary>
    internal static void Line(string msg) => FileLine("    ", msg);

    /// <summary>
    /// Also true before Install has recorded a thread id.
    /// </summary>
    static bool OnMainThread => _mainThread < 0 || Thread.CurrentThread.ManagedThreadId == _mainThread;

    static void FileLine(string level, string msg)
    {
        lock (FileLock)
        {
            // The writer is null when the file could not be opened, has been closed, or Diagnose
            // is off. The line is then silently dropped.
            if (_writer == null) return;
            try
            {
                // Format: local timestamp with milliseconds and UTC offset, the process id in
                // brackets, the level, then the message.
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd'T'HH:mm:ss.fffzzz} [{Pid}] {level} {msg}");
                // AutoFlush has already pushed the line, and append mode keeps earlier sessions,
                // so Length is the size of the whole file.
                if (_writer.BaseStream.Length > MaxBytes) Roll();
            }
            catch { }
        }
    }

    static void OpenFile()
    {
        lock (FileLock)
        {
            try
            {
                // The file lives directly in the BepInEx root folder.
                _path = Path.Combine(Paths.BepInExRootPath, FileName);
                // An oversized file from earlier sessions is moved aside before appending.
                if (File.Exists(_path) && new FileInfo(_path).Length > MaxBytes) RollFile();
                _writer = Open();
                // A blank line and a header separate this session from the previous ones in the
                // same file.
                _writer.WriteLine();
                _writer.WriteLine($"==== {DateTime.Now:yyyy-MM-dd'T'HH:mm:ss.fffzzz} [{Pid}] Spielstart: {Plugin.Name} {Plugin.Version}, Spiel {Application.version} ====");
            }
            catch (Exception ex) { _writer = null; Plugin.Log.LogWarning("[Forge/Net] Protokolldatei nicht nutzbar, nur BepInEx-Log: " + ex.Message); }
        }
    }

    /// <summary>
    /// Append creates the file if it is missing. The sharing flags let other processes read, write
    /// and delete it meanwhile. UTF-8 without a BOM keeps later sessions from adding BOM bytes
    /// mid-file, and AutoFlush puts each line on disk immediately.
    /// </summary>
    static StreamWriter Open() => new StreamWriter(
        new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false)) { AutoFlush = true };

    /// <summary>
    /// Only called from FileLine while it holds FileLock. The stream must be closed before RollFile
    /// can move the file.
    /// </summary>
    static void Roll() { _writer.Dispose(); _writer = null; RollFile(); _writer = Open(); }

    static void RollFile()
    {
        // "LorviNex_net.log" becomes "LorviNex_net.old.log". Only one old file is kept,
        // and the previous one is deleted first.
        string old = Path.ChangeExtension(_path, ".old.log");
        // File.Move fails if the target exists, so the old copy is deleted first.
        if (File.Exists(old)) File.Delete(old);
        File.Move(_path, old);
    }

    /// <summary>
    /// Example: after 32 calls, _ringNext is 2 and _ringCount stays at 30, so slots 0 and 1 hold
    /// the two newest entries.
    /// </summary>
    static void Remember(string what)
    {
        lock (RingLock)
        {
            Ring[_ringNext] = $"{DateTime.Now:HH:mm:ss.fff} {what}";
            _ringNext = (_ringNext + 1) % RingSize;
            if (_ringCount < RingSize) _ringCount++;
        }
    }

    void DumpHistory()
    {
        lock (RingLock)
        {
            Line($"Letzte {_ringCount} Ereignisse:");
            for (int i = 0; i < _ringCount; i++)
                Line("  " + Ring[(_ringNext - _ringCount + i + RingSize) % RingSize]);
        }
        var counts = new List<string>();
        // Codes never seen are left out. Each entry reads code×count.
        for (int i = 0; i < 256; i++) if (EventCounts[i] > 0) counts.Add($"{i}×{EventCounts[i]}");
        Line($"Photon-Ereignisse seit Start (Code×Anzahl): {string.Join(" ", counts)}; doppelte ViewIDs: {_duplicates}.");
    }

    void Stats()
    {
        LoadBalancingPeer peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
        if (peer == null) return;
        float now = Time.realtimeSinceStartup;
        // The one-millisecond floor avoids division by zero.
        float dt = Mathf.Max(0.001f, now - _lastStatsTime);
        long bin = peer.BytesIn, bout = peer.BytesOut;
        // A rate only appears from the second sample on. Example: 307,200 new bytes over 30 s
        // gives 300 KB / 30 = 10.0 KB/s.
        string rate = _lastStatsTime > 0 ? $", {(bin - _lastBytesIn) / dt / 1024f:0.0} KB/s rein, {(bout - _lastBytesOut) / dt / 1024f:0.0} KB/s raus" : "";
        _lastStatsTime = now; _lastBytesIn = bin; _lastBytesOut = bout;
        Line($"Verbindung: {PeerState()}{rate}, {PhotonNetwork.CurrentRoom?.PlayerCount} Spieler.");
    }

    /// <summary>Photons eigene Ausgabe hochdrehen (nur mit [Net] NetDebug=true): PUN-Meldungen und Peer-Meldungen ins Protokoll.</summary>
    static void ApplyDebugLevel()
    {
        // Does nothing unless NetDebug is on. A null peer only skips the peer level, and the PUN
        // level is still raised.
        if (NetDebug == null || !NetDebug.Value) return;
        try
        {
            PhotonNetwork.LogLevel = PunLogLevel.Informational;
            LoadBalancingPeer peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
            if (peer != null) peer.DebugOut = DebugLevel.WARNING;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Net] NetDebug: " + ex.Message); }
    }

    // === Beschreibungen ======================================================

    /// <summary>Auf der Spielseite gültige Kennung: SteamID64 der Form 7656119«10 Ziffern».</summary>
    internal static bool IsSteamId64(string userId) => !string.IsNullOrEmpty(userId) && SteamId64.IsMatch(userId);

    internal static string Describe(Player p, int actor = 0)
    {
        // With a null player, it prints "unbekannt" when no actor number is given, and the number
        // marked as not in the room otherwise.
        if (p == null) return actor == 0 ? "unbekannt" : $"Actor {actor} (nicht im Raum)";
        return $"Actor {p.ActorNumber} „{p.NickName}“ ({(string.IsNullOrEmpty(p.UserId) ? "ohne UserId" : p.UserId)})";
    }

    /// <summary>
    /// Actor numbers of 0 or below belong to the server and give null.
    /// </summary>
    static Player Sender(int actor) => actor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(actor) : null;

    string PlayerLine(Player p)
    {
        // Only the property keys are listed, not their values.
        string keys = p.CustomProperties != null ? string.Join(",", p.CustomProperties.Keys.Select(k => k?.ToString())) : "";
        return $"{Describe(p)} {(IsSteamId64(p.UserId) ? "SteamID64" : "KEINE SteamID64")}, Plattform={Prop(p, "PlatformFamily") ?? "?"}, Master={YesNo(p.IsMasterClient)}, Eigenschaften=[{keys}]";
    }

    void RefreshPlayers()
    {
        Room room = PhotonNetwork.CurrentRoom;
        // Outside a room the previous summary is kept.
        if (room == null) return;
        _players = string.Join("; ", room.Players.Values.OrderBy(p => p.ActorNumber)
            .Select(p => $"#{p.ActorNumber} {p.NickName} {(IsSteamId64(p.UserId) ? "" : "(keine SteamID) ")}{Prop(p, "PlatformFamily") ?? "?"}{(p.IsMasterClient ? " Master" : "")}"));
    }

    /// <summary>Spielerdaten sind Eigenschaften: Schlüssel string ODER byte, Werte beliebig.</summary>
    internal static string Prop(Player p, string key)
    {
        // Returns null when the player, its properties, the string key or the value is missing.
        // Otherwise it returns the value's ToString.
        if (p?.CustomProperties == null) return null;
        return p.CustomProperties.TryGetValue(key, out object v) && v != null ? v.ToString() : null;
    }

    /// <summary>Eigene Plattform aus den eigenen Eigenschaften.</summary>
    internal static string LocalPlatform() => Prop(PhotonNetwork.LocalPlayer, "PlatformFamily") ?? "?";

    /// <summary>
    /// Works through reflection: it finds the type CrossPlatformSetting by name, calls the settings
    /// handler's generic GetSetting with it, and reads a Value property, falling back to a Value
    /// field. Any missing piece or exception gives "?".
    /// </summary>
    internal static string Crossplay()
    {
        try
        {
            var sh = GameHandler.Instance != null ? GameHandler.Instance.SettingsHandler : null;
            var type = AccessTools.TypeByName("CrossPlatformSetting");
            if (sh == null || type == null) return "?";
            var handlerType = sh.GetType();
            MethodInfo gen = AccessTools.Method(handlerType, "GetSetting")?.MakeGenericMethod(type);
            object setting = gen?.Invoke(sh, null);
            if (setting == null) return "?";
            var t = setting.GetType();
            PropertyInfo pv = AccessTools.Property(t, "Value");
            object v = pv != null ? pv.GetValue(setting) : AccessTools.Field(t, "Value")?.GetValue(setting);
            return v != null ? v.ToString() : "?";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Exceptions become part of the text, so the report lines that embed this string are still
    /// written.
    /// </summary>
    static string PeerState()
    {
        try
        {
            LoadBalancingPeer p = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
            if (p == null) return "kein Peer";
            return $"RTT {p.RoundTripTime}±{p.RoundTripTimeVariance} ms, wiederholt {p.ResentReliableCommands}, " +
                   $"Warteschlange rein {p.QueuedIncomingCommands}/raus {p.QueuedOutgoingCommands}, " +
                   $"Zustand {PhotonNetwork.NetworkClientState}, Nachrichten {(PhotonNetwork.IsMessageQueueRunning ? "laufen" : "PAUSIERT")}";
        }
        catch (Exception ex) { return "Peer: " + ex.Message; }
    }

    static string Scene()
    {
        try
        {
            Scene s = SceneManager.GetActiveScene();
            return s.name;
        }
        catch { return "?"; }
    }

    static string YesNo(bool b) => b ? "ja" : "nein";

    static string ViewInfo(PhotonView v)
    {
        if (v == null) return "–";
        return $"{PathOf(v.transform)} (Szenen-ID {v.sceneViewId}, Instanz {v.InstantiationId}, aktiv={YesNo(v.gameObject.activeInHierarchy)}, " +
               $"Forge-Objekt={YesNo(IsForge(v.transform))})";
    }

    static bool IsForge(Transform t)
    {
        // Walks from the object up through every parent. It returns true as soon as any name in
        // the chain starts with one of the three prefixes or any object carries ForgeTag.
        while (t != null)
        {
            string n = t.name;
            if (n.StartsWith("LorviNex", StringComparison.Ordinal) || n.StartsWith("Forge_", StringComparison.Ordinal) ||
                n.StartsWith("Template_", StringComparison.Ordinal) || t.GetComponent<ForgeTag>() != null) return true;
            t = t.parent;
        }
        return false;
    }

    internal static string PathOf(Transform t)
    {
        if (t == null) return "–";
        var parts = new List<string>();
        // Collects at most 12 names from the object upward, so a deeper hierarchy loses its top
        // ancestors. Reversing puts the root first, so a chain A→B→C reads "A/B/C".
        for (int a = 0; t != null && a < 12; a++) { parts.Add(t.name); t = t.parent; }
        parts.Reverse();
        return string.Join("/", parts);
    }

    static string Caller(int skip)
    {
        try
        {
            StackFrame[] frames = new StackTrace(skip, false).GetFrames();
            if (frames == null) return "?";
            // Frames run from the innermost call outward, so the ← arrow reads "called by". Only
            // the first six frames are used, and frames without a method are skipped.
            return string.Join(" ← ", frames.Take(6).Select(f => f.GetMethod()).Where(m => m != null)
                .Select(m => (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name));
        }
        catch { return "?"; }
    }

    static string EventText(EventData e)
    {
        Player sender = Sender(e.Sender);
        // Senders at 0 or below are shown as "Server".
        string by = e.Sender > 0 ? Describe(sender, e.Sender) : "Server";
        switch (e.Code)
        {
            case 18:
                // For code 18 the custom data is taken as the target's UserId and matched against
                // the room's players. When no player matches, the raw id is printed.
                string target = e.CustomData as string;
                Player tp = PhotonNetwork.CurrentRoom != null && target != null
                    ? PhotonNetwork.CurrentRoom.Players.Values.FirstOrDefault(p => p.UserId == target) : null;
                return $"Kick-Ereignis (18) von {by} gegen {(tp != null ? Describe(tp) : $"UserId {target}")}";
            case 202:
                Hashtable ih = e.CustomData as Hashtable;
                // Prints the value stored under key 0 of the event's hashtable, or "?".
                return $"Photon-Instantiate (202) von {by}: {ih?[(byte)0] ?? "?"}";
            case 253:  // EventCode.PropertiesChanged
                // A non-zero int in parameter 253 names the actor whose properties changed.
                // Anything else is shown as the room.
                return $"Eigenschaften (253) von {by} für {(e[(byte)253] is int w && w != 0 ? $"Actor {w}" : "den Raum")}";
            case 254:
                return $"Abgang-Ereignis (254) Actor {e.Sender}";
            case 255:
                return $"Beitritt-Ereignis (255) Actor {e.Sender}";
            default:
                return $"Photon-Ereignis {e.Code} von {by}";
        }
    }

    static string Props(Hashtable props)
    {
        if (props == null || props.Count == 0) return "(keine)";
        // Each entry becomes key=value, with the key named by KeyName and the value shortened by
        // Short.
        return string.Join(", ", props.Select(kv => KeyName(kv.Key) + "=" + Short(kv.Value)));
    }

    static string KeyName(object key)
    {
        if (key is byte b) return b switch { 255 => "MaxPlayers", 254 => "IsVisible", 253 => "IsOpen", 252 => "PlayerCount", 248 => "Master(248)", _ => "#" + b };
        return key?.ToString() ?? "null";
    }

    static string Short(object value)
    {
        if (value == null) return "null";
        // Arrays show only their element type and length, so a 16-byte array becomes "Byte[16]".
        // Strings longer than 60 characters are cut to 60 plus an ellipsis.
        if (value is Array a && !(value is string)) return $"{value.GetType().GetElementType()?.Name}[{a.Length}]";
        string s = value.ToString();
        return s.Length > 60 ? s.Substring(0, 60) + "…" : s;
    }

    static string ErrName(int code) => "(" + NameOf(typeof(Photon.Realtime.ErrorCode), code, ref _errNames) + ")";
    static string OpName(int code) => NameOf(typeof(Photon.Realtime.OperationCode), code, ref _opNames);

    /// <summary>
    /// Builds the cache once per type through the ref field, from its public static constants. When
    /// two constants share a value, the first name is kept, and a code with no constant gives "?".
    /// </summary>
    static string NameOf(Type holder, int code, ref Dictionary<int, string> cache)
    {
        if (cache == null)
        {
            cache = new Dictionary<int, string>();
            foreach (FieldInfo f in holder.GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.IsLiteral) { try { int v = Convert.ToInt32(f.GetRawConstantValue()); if (!cache.ContainsKey(v)) cache[v] = f.Name; } catch { } }
        }
        return cache.TryGetValue(code, out string n) ? n : "?";
    }
}
