/*
 * Guards a networked lobby room. A Harmony prefix on the game's kick RPC drops kicks whose sender
 * is not the original host while that host is still in the room. A MonoBehaviour registered for
 * Photon callbacks tracks that host per room: the creator writes "UserId|Actor" into the room
 * property pmf.host, and joiners read it once or fall back to actor 1. If the master role moves
 * away while the original host stays, the host's own client asks for it back, at most five times
 * per sliding minute. On the master, joiners without a SteamID64 are queued and checked after five
 * seconds, then warned about or kicked; Install must run first, and Reset clears all static state
 * per room.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LorviNex.Net;

/// <summary>
/// Lobby-Schutz: Kicks, die nicht vom ursprünglichen Host kommen, werden ignoriert,
/// solange dieser noch im Raum ist. Zieht ein anderer den Master an sich, holt ihn
/// der ursprüngliche Host zurück. Spieler ohne SteamID64 werden gemeldet und auf
/// Wunsch hinausgeworfen.
/// </summary>
internal static class RoomGuard
{
    /// <summary>
    /// Room custom property key. OnCreatedRoom writes it and ReadHost parses it.
    /// </summary>
    internal const string HostKey = "pmf.host";

    /// <summary>
    /// Seconds added to the join time before Update runs the check on a queued joiner.
    /// </summary>
    private const float PlatformWait = 5f;                  // wie lange auf die Plattform-Meldung warten, bevor hinausgeworfen wird
    /// <summary>
    /// Cap on Retakes entries younger than 60 s. The master switch that would exceed it is only
    /// logged.
    /// </summary>
    private const int MaxRetakesPerMinute = 5;              // Anti-Schleife

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> KickForeign;

    private static Harmony _harmony;
    /// <summary>
    /// Stays null when LobbySchutz is off, so a later Install call can still set things up.
    /// </summary>
    private static Runner _runner;

    // Host-Identität des laufenden Raums
    private static int _hostActor;          // 0 = nicht bestimmt
    private static string _hostUserId;
    /// <summary>
    /// Acts as a lock: once true, ReadHost keeps the current identity and only logs differing
    /// pmf.host values until Reset.
    /// </summary>
    private static bool _hostFromProperty;  // aus pmf.host gelesen oder selbst gesetzt
    /// <summary>
    /// Lets OnJoinedRoom recognise the room this client has just created and keep the identity
    /// written there.
    /// </summary>
    private static string _room = "";       // Name des Raums, zu dem die Host-Identität gehört

    /// <summary>
    /// realtimeSinceStartup values, pruned to the last 60 s before every count.
    /// </summary>
    private static readonly List<float> Retakes = new List<float>();                 // Zeitpunkte der letzten Retakes → Anti-Schleife
    /// <summary>
    /// The float is the due time (join time plus PlatformWait), not the join time itself.
    /// </summary>
    private static readonly List<(int actor, float since)> Pending = new List<(int, float)>();  // Fremd-Clients: Actor und Prüfzeitpunkt

    internal static void Install(ConfigFile cfg)
    {
        if (_runner != null || cfg == null) return;
        Enabled = cfg.Bind("Net", "LobbySchutz", true,
            "Lobby-Schutz: Kicks von jemandem, der nicht der ursprüngliche Host ist, werden ignoriert, " +
            "solange der Host noch im Raum ist; der Host holt sich den Master zurück, wenn ihn ein anderer an sich zieht. " +
            "Wirkt nur auf Rechnern mit dieser Mod.");
        KickForeign = cfg.Bind("Net", "FremdeKicken", false,
            "Als Host Spieler ohne SteamID64 (und ohne Konsolen-Plattform) nach 5 s automatisch hinauswerfen. Aus = nur warnen.");
        if (!Enabled.Value)
        {
            Plugin.Log.LogInfo("[Forge/Net] Lobby-Schutz ist aus ([Net] LobbySchutz=false).");
            return;
        }

        // The runner lives on the plugin's GameObject if there is one, otherwise on its own object
        // kept across scene loads so callbacks keep arriving.
        var go = Plugin.Instance != null ? Plugin.Instance.gameObject : null;
        if (go == null)
        {
            go = new GameObject("LorviNex_RoomGuard");
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        _runner = go.AddComponent<Runner>();

        try
        {
            _harmony = new Harmony("com.dormelor.peakworkshop.guard");
            // AccessTools.Method returns null when no method by that name exists, so such game
            // builds keep the game's normal kick handling.
            var target = AccessTools.Method(typeof(Player), "RPC_GetKicked");
            if (target == null)
            {
                NetDiag.Warn("Lobby-Schutz: Player.RPC_GetKicked gibt es in dieser Spielversion nicht – Kicks laufen wie im Spiel.");
            }
            else
            {
                // 400 is Harmony's normal priority.
                _harmony.Patch(target, prefix: new HarmonyMethod(typeof(RoomGuard), nameof(KickPrefix)) { priority = 400 });
            }
        }
        catch (Exception ex)
        {
            NetDiag.Warn("Lobby-Schutz: Kick-Filter nicht gesetzt: " + ex.Message);
        }

        NetDiag.Info("Lobby-Schutz aktiv (FremdeKicken=" + (KickForeign.Value ? "an" : "aus") + ").");
    }

    /// <summary>Die Lobby ist abgeschlossen (der Raum ist nicht offen).</summary>
    internal static bool IsLocked => PhotonNetwork.CurrentRoom != null && !PhotonNetwork.CurrentRoom.IsOpen;

    /// <summary>
    /// „Der ursprüngliche Host ist noch im Raum": laut pmf.host, sonst Actor 1;
    /// er muss vorhanden und aktiv sein.
    /// </summary>
    internal static bool OriginalHostPresent(out Photon.Realtime.Player host)
    {
        host = null;
        var room = PhotonNetwork.CurrentRoom;
        if (room == null || PhotonNetwork.OfflineMode) return false;

        // With no pmf.host accepted, _hostActor is still 0, so actor 1 is looked up. An inactive
        // player, whose slot is kept while away, counts as absent.
        int actor = _hostActor > 0 ? _hostActor : 1;            // ohne pmf.host: Actor 1
        var p = room.GetPlayer(actor);
        if (p == null || p.IsInactive) return false;

        host = p;
        return true;
    }

    private static string HostSource => _hostFromProperty ? "laut pmf.host" : "angenommen: Actor 1, der Host hat die Mod nicht";

    // ------------------------------------------------------------------ Kick-Filter

    /// <summary>Prefix für Player.RPC_GetKicked(PhotonMessageInfo).</summary>
    private static bool KickPrefix(PhotonMessageInfo __0)
    {
        // Returning true lets the original RPC run and false skips it. Every early exit and any
        // exception yields true, so the guard only blocks kicks when it can name a present host.
        try
        {
            if (Enabled == null || !Enabled.Value) return true;
            if (!ForgeSession.Active) return true;             // im normalen Raum gilt das Spiel
            if (!OriginalHostPresent(out var host)) return true;   // kein bestimmbarer Host: nicht eingreifen

            // __0 binds the first patched parameter by position. A null sender never matches the
            // host, so its kick is blocked while the host is present.
            var sender = __0.Sender;
            if (sender != null && sender.ActorNumber == host.ActorNumber) return true;
            NetDiag.Warn("Lobby-Schutz: Kick von " + NetDiag.Describe(sender) + " ignoriert – der ursprüngliche Host " +
                         NetDiag.Describe(host) + " (" + HostSource + ") ist noch im Raum.");
            return false;
        }
        catch (Exception ex)
        {
            NetDiag.Warn("Lobby-Schutz: Kick-Prüfung fehlgeschlagen, das Spiel entscheidet: " + ex.Message);
            return true;
        }
    }

    // ------------------------------------------------------------------ Host-Identität

    /// <summary>Liest pmf.host („UserId|Actor“) und übernimmt ihn einmal je Raum.</summary>
    static void ReadHost(ExitGames.Client.Photon.Hashtable props, bool announce)
    {
        if (props == null) return;
        if (!props.TryGetValue(HostKey, out object raw) || !(raw is string s)) return;
        // LastIndexOf allows '|' inside the user id. Example "abc|1": sep is 3, actor parses to 1,
        // id is "abc". sep <= 0 rejects a missing separator or an empty id.
        int sep = s.LastIndexOf('|');
        if (sep <= 0 || !int.TryParse(s.AsSpan(sep + 1), out int actor) || actor <= 0) return;
        string id = s.Substring(0, sep);
        // Only actor 1 is accepted, so a rewritten property cannot move the host role to another
        // actor.
        if (actor != 1)
        {
            NetDiag.Warn($"Lobby-Schutz: pmf.host „{s}“ zeigt nicht auf den Raum-Ersteller (Actor 1) – ignoriert.");
            return;
        }
        // The first accepted value wins for the room. A later equal value, such as the echo of
        // this client's own write, passes silently.
        if (_hostFromProperty)
        {
            if (actor != _hostActor || id != _hostUserId)
                NetDiag.Warn($"Lobby-Schutz: pmf.host wurde auf „{s}“ umgeschrieben – ignoriert, es bleibt Actor {_hostActor} ({_hostUserId}).");
            return;
        }
        _hostActor = actor;
        _hostUserId = id;
        _hostFromProperty = true;
        if (announce) NetDiag.Info($"Lobby-Schutz: ursprünglicher Host ist Actor {actor} ({id}).");
    }

    /// <summary>
    /// Called on create, on joining a different room and on leave, so no identity, retake count or
    /// queued check carries over between rooms.
    /// </summary>
    static void Reset()
    {
        _room = "";
        _hostActor = 0;
        _hostUserId = null;
        _hostFromProperty = false;
        Retakes.Clear();
        Pending.Clear();
    }

    // ------------------------------------------------------------------ Fremd-Client

    static void CheckForeign(int actor)
    {
        // Reached only from Update while this client is master and the session is active.
        var room = PhotonNetwork.CurrentRoom;
        var p = room?.GetPlayer(actor);
        if (p == null) { NetDiag.Info($"Lobby-Schutz: Actor {actor} ist schon wieder weg."); return; }
        if (NetDiag.IsSteamId64(p.UserId)) return;
        string plat = NetDiag.Prop(p, "PlatformFamily");
        // A reported non-desktop platform counts as crossplay and is only logged. A missing report
        // or a desktop family falls through to the warning.
        if (plat != null && plat != "Windows" && plat != "OSX" && plat != "Linux")
        {
            NetDiag.Info("Lobby-Schutz: " + NetDiag.Describe(p) + " spielt auf " + plat + " (Crossplay), keine SteamID64 erwartet.");
            return;
        }
        NetDiag.Warn("Lobby-Schutz: FREMD-CLIENT vermutet – " + NetDiag.Describe(p) + ": keine SteamID64, Plattform " +
                     (plat ?? "nach " + PlatformWait + " s nicht gemeldet") + "." +
                     (KickForeign.Value ? " Wird hinausgeworfen ([Net] FremdeKicken=true)." : " Nur Warnung ([Net] FremdeKicken=false)."));
        if (KickForeign.Value) Kick(p);
    }

    static void Kick(Photon.Realtime.Player p)
    {
        try
        {
            // Mastership is checked again because it may have moved during the five-second wait.
            if (!PhotonNetwork.IsMasterClient) { NetDiag.Warn("Lobby-Schutz: Kick abgebrochen – ich bin nicht mehr Master."); return; }
            // Prefers the game's own kick when a local player exists and the actor is known to
            // PlayerHandler. Otherwise it falls back to a server kick by UserId, and without a
            // UserId it only warns.
            if (Player.localPlayer != null && PlayerHandler.TryGetPlayer(p.ActorNumber, out _))
            {
                PlayerHandler.Kick(p.ActorNumber);
                NetDiag.Info("Lobby-Schutz: " + NetDiag.Describe(p) + " über das Spiel gekickt.");
            }
            else if (!string.IsNullOrEmpty(p.UserId))
            {
                Peak.Network.NetCode.Session.Kick(p.UserId);
                NetDiag.Info("Lobby-Schutz: " + NetDiag.Describe(p) + " per Server-Kick (Event 18) entfernt.");
            }
            else
            {
                NetDiag.Warn("Lobby-Schutz: " + NetDiag.Describe(p) + " lässt sich nicht kicken (keine UserId). Lobby abschließen hilft gegen weitere.");
            }
        }
        catch (Exception ex) { NetDiag.Warn("Lobby-Schutz: Kick fehlgeschlagen: " + ex.Message); }
    }

    // ------------------------------------------------------------------ Runner

    private sealed class Runner : MonoBehaviour, IMatchmakingCallbacks, IInRoomCallbacks
    {
        /// <summary>
        /// Prevents removing a callback target from Photon that was never added, when the object is
        /// destroyed before Start.
        /// </summary>
        private bool _registered;

        private void Start()
        {
            PhotonNetwork.AddCallbackTarget(this);
            _registered = true;
        }

        private void OnDestroy()
        {
            if (_registered) PhotonNetwork.RemoveCallbackTarget(this);
        }

        private void Update()
        {
            if (Pending.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // Walking backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Pending[i].since > now) continue;
                int actor = Pending[i].actor;
                // The entry is removed before the check, so a check that throws is not retried
                // every frame. An entry that falls due while this client is not master is simply
                // dropped.
                Pending.RemoveAt(i);
                try { if (PhotonNetwork.IsMasterClient && ForgeSession.Active) CheckForeign(actor); }
                catch (Exception ex) { NetDiag.Warn("Lobby-Schutz: Prüfung Actor " + actor + ": " + ex.Message); }
            }
        }

        // ---- IMatchmakingCallbacks ----
        public void OnCreatedRoom()
        {
            try
            {
                if (PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null) return;
                // Runs before the session test, so a non-session room also starts with no stale
                // host data.
                Reset();
                if (!ForgeSession.Active) return;
                var me = PhotonNetwork.LocalPlayer;
                _room = PhotonNetwork.CurrentRoom.Name;
                _hostActor = me.ActorNumber;
                _hostUserId = me.UserId;
                // Set locally, without waiting for the property round-trip, so the echo arriving
                // later in OnRoomPropertiesUpdate compares equal and is ignored.
                _hostFromProperty = true;
                // Same "UserId|Actor" layout that ReadHost splits at the last '|'.
                var props = new ExitGames.Client.Photon.Hashtable { { HostKey, $"{me.UserId}|{me.ActorNumber}" } };
                PhotonNetwork.CurrentRoom.SetCustomProperties(props);
                NetDiag.Info($"Lobby-Schutz: Raum erstellt, ursprünglicher Host bin ich (Actor {me.ActorNumber}).");
            }
            catch (Exception ex) { NetDiag.Warn("Lobby-Schutz: pmf.host setzen: " + ex.Message); }
        }

        public void OnJoinedRoom()
        {
            try
            {
                var room = PhotonNetwork.CurrentRoom;
                if (room == null || PhotonNetwork.OfflineMode) return;
                // The creator also gets OnJoinedRoom after OnCreatedRoom. Without this check,
                // Reset would wipe the identity that was just set.
                if (_room == room.Name && _hostFromProperty) return;   // eigene Create-Spur, nichts überschreiben
                Reset();
                _room = room.Name;
                ReadHost(room.CustomProperties, announce: true);
                if (!_hostFromProperty)
                    NetDiag.Info("Lobby-Schutz: kein pmf.host im Raum (Host ohne Mod) – als ursprünglicher Host gilt Actor 1, solange er da ist.");
            }
            catch (Exception ex) { NetDiag.Warn("Lobby-Schutz: Raum betreten: " + ex.Message); }
        }

        /// <summary>
        /// A stale host identity would otherwise make OriginalHostPresent answer for the next room.
        /// </summary>
        public void OnLeftRoom() { Reset(); }

        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
        {
            try
            {
                // Only changed keys arrive, and ReadHost returns when pmf.host is not among them.
                ReadHost(propertiesThatChanged, announce: true);
            }
            catch (Exception ex) { NetDiag.Warn("Lobby-Schutz: pmf.host lesen: " + ex.Message); }
        }

        public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            try
            {
                if (newMasterClient == null || PhotonNetwork.OfflineMode) return;
                if (!OriginalHostPresent(out var host)) return;
                if (newMasterClient.ActorNumber == host.ActorNumber) return;
                // Only the original host's own client can request the master role back. Other
                // modded clients just log, and KickPrefix keeps ignoring the new master's kicks.
                if (host.ActorNumber != PhotonNetwork.LocalPlayer.ActorNumber)
                {
                    NetDiag.Warn("Lobby-Schutz: " + NetDiag.Describe(newMasterClient) + " ist jetzt Master, obwohl der ursprüngliche Host " +
                                 NetDiag.Describe(host) + " noch da ist – seine Kicks werden hier ignoriert.");
                    return;
                }

                // Anti-Schleife: fünf Retakes pro Minute, sonst lass es liegen und sag nur Bescheid
                float now = Time.realtimeSinceStartup;
                // Sliding window: with entries 10, 30 and 80 at now = 95, the first is dropped (85
                // > 60) and two count.
                Retakes.RemoveAll(t => now - t > 60f);
                if (Retakes.Count >= MaxRetakesPerMinute)
                {
                    NetDiag.Warn("Lobby-Schutz: " + NetDiag.Describe(newMasterClient) +
                                 " zieht den Master immer wieder an sich – ich hole ihn in dieser Minute nicht mehr zurück. " +
                                 "Lobby abschließen und den Spieler kicken.");
                    return;
                }
                Retakes.Add(now);
                // The return value only says whether the request was sent. When the switch back
                // arrives in the next callback, the new master is the host and the method returns
                // early.
                bool ok = PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
                NetDiag.Warn("Lobby-Schutz: Host-Übernahme durch " + NetDiag.Describe(newMasterClient) +
                             " abgewehrt – Master zurückgeholt (" + (ok ? "angefragt" : "Anfrage fehlgeschlagen") + ").");
            }
            catch (Exception ex) { NetDiag.Warn("Lobby-Schutz: Master zurückholen: " + ex.Message); }
        }

        public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            try
            {
                // Only the current master queues checks, and a joiner with a valid SteamID64 is
                // never queued.
                if (newPlayer == null || !PhotonNetwork.IsMasterClient) return;
                if (NetDiag.IsSteamId64(newPlayer.UserId)) return;
                NetDiag.Warn($"Lobby-Schutz: {NetDiag.Describe(newPlayer)} tritt ohne SteamID64 bei – Plattform wird in {PlatformWait:0} s geprüft.");
                Pending.Add((newPlayer.ActorNumber, Time.realtimeSinceStartup + PlatformWait));
            }
            catch (Exception ex) { NetDiag.Warn("Lobby-Schutz: Beitritt prüfen: " + ex.Message); }
        }

        /// <summary>
        /// The remaining members exist only to satisfy the callback interfaces and do nothing.
        /// </summary>
        public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) { }
        public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }
        public void OnFriendListUpdate(List<Photon.Realtime.FriendInfo> friendList) { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
    }
}
