using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Online;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net;

/// <summary>
/// Die Lobby des Gastgebers: Einstellungen (Sichtbarkeit, Name, Spielerzahl, Nachzügler) im Raum
/// unter pmf.*, der Eintrag in der Lobby-Liste des Servers (LobbyRegistry, mit Beitrittscode), die
/// Lobbykarte und ob sie im Online-Workshop liegt, der Spiegel in der Steam-Lobby und das Auflösen
/// der Lobby. Ohne eigenen Raum gelten Einstellungen und Karte für den nächsten eigenen Raum.
/// </summary>
internal static class LobbyHost
{
    /// <summary>Seconds the host waits for the guests to leave a dissolved lobby before leaving itself.</summary>
    private const float DissolveWaitSeconds = 7f;

    private static LobbySettings _live;
    private static string _mapDir;
    private static string _problemCid = "";
    private static int _resolveGen;
    private static Runner _runner;
    private static readonly Dictionary<int, float> Entered = new Dictionary<int, float>();

    /// <summary>The host's lobby is open: registered with the settings in the room.</summary>
    internal static bool Open { get; private set; }

    /// <summary>The lobby was closed: unregistered, the join code no longer works.</summary>
    internal static bool Shut { get; private set; }

    /// <summary>The lobby is being dissolved: guests are sent away, then the host leaves.</summary>
    internal static bool Dissolving { get; private set; }

    /// <summary>
    /// The lobby's settings: the host's own while the lobby is open; otherwise what the room says
    /// about the lobby (pmf.vis and the rest, set by whoever opened it); null when no lobby was
    /// opened in this room.
    /// </summary>
    internal static LobbySettings Settings => Open ? _live : RoomSettings();

    /// <summary>Settings kept for the next own room (host start, or set without a room).</summary>
    internal static LobbySettings Pending { get; set; }

    /// <summary>The map chosen without a room: it becomes the lobby map of the next own room.</summary>
    internal static string PendingMapDir { get; private set; }

    /// <summary>The lobby map as published in the online workshop; null while unknown or not published.</summary>
    internal static MapRef Map { get; private set; }

    /// <summary>The server is being asked whether the lobby map is published.</summary>
    internal static bool Resolving { get; private set; }

    /// <summary>Why other players could not download the lobby map; "" when nothing is known against it.</summary>
    internal static string MapProblemDe { get; private set; } = "";
    internal static string MapProblemEn { get; private set; } = "";

    // ------------------------------------------------------------------ open, apply, close

    /// <summary>
    /// Öffnet die Lobby im eigenen Online-Raum: Einstellungen in den Raum, Anmeldung in der
    /// Lobby-Liste, Lobbykarte online prüfen. Ohne eigenen Raum gelten sie für den nächsten.
    /// </summary>
    internal static void OpenLobby(LobbySettings settings)
    {
        if (settings == null) return;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            Pending = settings.Clone();
            Plugin.Log.LogInfo("[Forge/Lobby] Kein eigener Raum – die Lobby-Einstellungen gelten für den nächsten eigenen Raum.");
            return;
        }
        if (PhotonNetwork.OfflineMode)
        {
            NetDiag.Warn("Lobby öffnen: der Raum ist offline (Einzelspieler) – eine Lobby gibt es nur in einem Online-Raum.");
            return;
        }
        _live = settings.Clone();
        Open = true;
        Shut = false;
        Dissolving = false;
        Pending = null;
        WriteRoom("Lobby geöffnet");
        LobbyRegistry.Register(_live, Map);
        MirrorSteam();
        // The map already in the room is checked online now that the lobby is listed.
        string dir = _mapDir ?? RoomMapDir();
        if (dir != null && SessionState.Room.HasMap) Resolve(dir, SessionState.Room.Cid);
        Plugin.Log.LogInfo($"[Forge/Lobby] Lobby geöffnet: {Describe(_live)}, Raum {PhotonNetwork.CurrentRoom?.Name}.");
    }

    /// <summary>Übernimmt geänderte Einstellungen in die offene Lobby (sonst: öffnen).</summary>
    internal static void Apply(LobbySettings settings)
    {
        if (settings == null) return;
        if (!Open) { OpenLobby(settings); return; }
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            NetDiag.Warn("Lobby-Einstellungen: nur der Host im eigenen Raum ändert sie – nichts übernommen.");
            return;
        }
        _live = settings.Clone();
        WriteRoom("Lobby-Einstellungen");
        LobbyRegistry.Register(_live, Map);
        MirrorSteam();
        Plugin.Log.LogInfo($"[Forge/Lobby] Einstellungen übernommen: {Describe(_live)}.");
    }

    /// <summary>
    /// Löst die Lobby auf: aus der Lobby-Liste abmelden, Raum sperren, allen anderen „Lobby
    /// geschlossen“ senden; sobald sie weg sind (spätestens nach 7 s), geht der Host selbst.
    /// </summary>
    internal static void DissolveLobby()
    {
        if (Dissolving) return;
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            NetDiag.Warn("Lobby auflösen: nur der Host im eigenen Raum.");
            return;
        }
        Dissolving = true;
        Open = false;
        Shut = true;
        try { LobbyRegistry.Unregister(); }
        catch (Exception e) { NetDiag.Warn("Lobby auflösen: abmelden: " + e.Message); }
        try
        {
            var room = PhotonNetwork.CurrentRoom;
            room.IsOpen = false;
            room.IsVisible = false;
        }
        catch (Exception e) { NetDiag.Warn("Lobby auflösen: Raum sperren: " + e.Message); }
        int others = Math.Max(0, PhotonNetwork.PlayerList.Length - 1);
        LobbyBans.TellLobbyClosed();
        Plugin.Log.LogInfo($"[Forge/Lobby] Lobby wird aufgelöst – {others} Mitspieler gehen zum Titel, danach der Host.");
        EnsureRunner().StartCoroutine(LeaveWhenAlone());
    }

    private static IEnumerator LeaveWhenAlone()
    {
        float until = Time.realtimeSinceStartup + DissolveWaitSeconds;
        while (PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Length > 1 && Time.realtimeSinceStartup < until)
            yield return null;
        if (PhotonNetwork.InRoom) LobbyBans.LeaveToTitle("Lobby aufgelöst – zurück ins Hauptmenü.");
        Dissolving = false;
    }

    // ------------------------------------------------------------------ map

    /// <summary>
    /// Wählt die Lobbykarte. Im eigenen Raum: Karten-Identität in den Raum (pmf.cid …), als aktive
    /// Karte für den eigenen Abflug merken, bei offener Lobby online prüfen. Ohne Raum: für den
    /// nächsten eigenen Raum vormerken.
    /// </summary>
    internal static bool ChooseMap(string dir, out string de, out string en)
    {
        de = en = "";
        if (string.IsNullOrWhiteSpace(dir) || (!Directory.Exists(dir) && !File.Exists(dir)))
        {
            de = "Karte nicht gefunden."; en = "Map not found.";
            return false;
        }
        string mapDir = MapResolver.DirOf(dir);
        if (!MapLoader.TryLoad(dir, out PeakMap map, out List<string> problems) || map == null)
        {
            string why = problems != null && problems.Count > 0 ? problems[0] : "?";
            de = "Die Karte lässt sich nicht laden: " + why; en = "The map can't be loaded: " + why;
            return false;
        }
        if (!PhotonNetwork.InRoom)
        {
            PendingMapDir = mapDir;
            SetActive(mapDir);
            Plugin.Log.LogInfo($"[Forge/Lobby] Kein Raum: '{map.Id}' ist für den nächsten eigenen Raum vorgemerkt.");
            return true;
        }
        if (!PhotonNetwork.IsMasterClient)
        {
            de = "Die Lobbykarte wählt der Gastgeber."; en = "The host chooses the lobby map.";
            return false;
        }
        if (!ForgeSession.Active)
        {
            de = "Dieses Spiel läuft ohne Peak Workshop (Vanilla-Start) – eine Lobbykarte gibt es nur in einer Workshop-Sitzung.";
            en = "This game runs without Peak Workshop (vanilla start) – a lobby map only exists in a Workshop session.";
            return false;
        }
        MapIdentity id = MapIdentity.Compute(mapDir, map);
        if (id == null || string.IsNullOrEmpty(id.Cid))
        {
            de = "Die Kennung der Karte ließ sich nicht berechnen."; en = "The map's identity could not be computed.";
            return false;
        }
        // An expedition folder goes into the room as a plan; one with biomes that only exist here
        // is refused.
        bool expedition = ExpeditionLobby.HostAnnounce(mapDir, id.Cid, out string xde, out string xen);
        if (expedition && xde.Length > 0)
        {
            de = xde; en = xen;
            return false;
        }
        // Re-choosing the map already in the room publishes nothing; that is no failure.
        MapResolver.PublishSelection(id);
        if (SessionState.Room.Cid != id.Cid && MapResolver.Room.Cid != id.Cid)
        {
            de = "Die Karte ließ sich nicht in den Raum schreiben."; en = "The map could not be written into the room.";
            return false;
        }
        PendingMapDir = null;
        _mapDir = mapDir;
        SetActive(mapDir);
        if (Map != null && Map.Cid != id.Cid) Map = null;
        if (_problemCid != id.Cid) { MapProblemDe = MapProblemEn = ""; _problemCid = ""; }
        if (Open)
        {
            if (expedition) { Map = null; LobbyRegistry.Register(_live, null); }
            else Resolve(mapDir, id.Cid);
        }
        MirrorSteam();
        Plugin.Log.LogInfo($"[Forge/Lobby] Lobbykarte: '{map.Id}' Rev. {map.Revision} (cid {MapResolver.Short(id.Cid)}){(expedition ? ", Expedition" : "")}.");
        return true;
    }

    /// <summary>
    /// Die Lobbykarte darf nicht abfliegen: online steht fest, dass Mitspieler sie nicht laden
    /// können, und jemand im Raum hat sie noch nicht.
    /// </summary>
    internal static bool MapBlocksDeparture(string cid, out string de, out string en)
    {
        de = en = "";
        if (!Open || Resolving || MapProblemDe.Length == 0 || string.IsNullOrEmpty(cid) || cid != _problemCid) return false;
        foreach (MapResolver.PeerInfo p in MapResolver.Peers(cid, MapResolver.RoomKnowsCid(cid)))
        {
            if (p.IsMe || p.State == PeerMap.Ready || p.State == PeerMap.NoMod || p.State == PeerMap.OtherVersion) continue;
            de = MapProblemDe; en = MapProblemEn;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Wer den Abflug noch aufhält: jeder Mitspieler, der die Raumkarte (noch) nicht hat, mit dem
    /// Grund. true, wenn niemand aufhält.
    /// </summary>
    internal static bool CanDepart(out List<(Photon.Realtime.Player Player, string Why)> holders)
    {
        holders = new List<(Photon.Realtime.Player, string)>();
        if (!PhotonNetwork.InRoom) return true;
        string cid = MapResolver.Room.Cid;
        foreach (MapResolver.PeerInfo p in MapResolver.Peers(cid, MapResolver.RoomKnowsCid(cid)))
        {
            if (p.IsMe || p.IsHost || p.State == PeerMap.Ready) continue;
            PlayerSnapshot snap = PlayerSnapshot.From(p.Player);
            string why;
            if (p.State == PeerMap.NoMod) why = Loc.Tr("ohne Peak Workshop", "no Peak Workshop");
            else if (p.State == PeerMap.OtherVersion) why = Loc.Tr("andere Mod-Fassung", "different mod version");
            else if (snap != null && snap.Download >= 0 && snap.Download < 100) why = Loc.Tr($"lädt die Karte, {snap.Download} %", $"downloading the map, {snap.Download} %");
            else if (snap != null && snap.Download == -1) why = Loc.Tr("Download fehlgeschlagen", "download failed");
            else if (p.State == PeerMap.Checking) why = Loc.Tr("prüft die Karte", "checking the map");
            else why = Loc.Tr("Karte fehlt", "map missing");
            holders.Add((p.Player, why));
        }
        return holders.Count == 0;
    }

    /// <summary>
    /// Schreibt die Lobby in die Steam-Lobby des Raums, damit eine Einladung schon vor dem
    /// Beitritt weiß, dass hier Peak Workshop läuft und welche Karte (JoinFlow.FromInvite, Tor 1).
    /// </summary>
    internal static void MirrorSteam()
    {
        if (!Open || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        var sid = default(CSteamID);
        try
        {
            if (!GameHandler.GetService<SteamLobbyHandler>().InSteamLobby(ref sid)) return;
            RoomSnapshot r = SessionState.Room;
            bool expedition = ExpeditionLobby.Hosted != null && ExpeditionLobby.Hosted.Cid == r.Cid && r.Cid.Length > 0;
            var data = new (string Key, string Value)[]
            {
                (PmfKeys.Proto, PmfKeys.Protocol.ToString()),
                (PmfKeys.Map, r.MapId), (PmfKeys.Title, r.Title), (PmfKeys.Cid, r.Cid),
                (PmfKeys.Pkg, r.Pkg), (PmfKeys.Rev, r.Rev.ToString()), (PmfKeys.Size, r.Size.ToString()),
                (PmfKeys.Grant, r.Grant), ("pmf.xexp", expedition ? "1" : ""),
            };
            foreach (var (key, value) in data) SteamMatchmaking.SetLobbyData(sid, key, value ?? "");
        }
        catch (Exception e) { Plugin.Trace("[Forge/Lobby] Steam-Spiegel: " + e.Message); }
    }

    // ------------------------------------------------------------------ internals

    private static void WriteRoom(string why)
    {
        var props = new Hashtable
        {
            { PmfKeys.Vis, _live.Visibility == "pub" ? "pub" : "priv" },
            { PmfKeys.Name, _live.Name ?? "" },
            { PmfKeys.Late, _live.LateJoin },
            { PmfKeys.LateMode, LateJoin.Normalize(_live.LateMode) },
        };
        SessionState.SetRoom(props, null, why);
        try { PhotonNetwork.CurrentRoom.MaxPlayers = Math.Max(1, Math.Min(16, _live.MaxPlayers)); }
        catch (Exception e) { NetDiag.Warn("Lobby: Spielerzahl setzen: " + e.Message); }
    }

    private static LobbySettings RoomSettings()
    {
        var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        // Only a room whose lobby was opened carries pmf.vis.
        if (room == null || !PmfProps.Has(room.CustomProperties, PmfKeys.Vis)) return null;
        RoomSnapshot r = SessionState.Room;
        return new LobbySettings
        {
            Visibility = r.Vis == "pub" ? "pub" : "priv",
            Name = r.Name,
            MaxPlayers = room.MaxPlayers > 0 ? room.MaxPlayers : 8,
            LateMode = r.LateMode,
        };
    }

    /// <summary>Asks the server whether the lobby map is published; the newest question wins.</summary>
    private static void Resolve(string dir, string cid)
    {
        int gen = ++_resolveGen;
        Resolving = true;
        Coroutine run = OnlineRunner.Run(MapPublisher.FindPublished(dir, found =>
        {
            if (gen != _resolveGen) return;
            Resolving = false;
            Map = found;
            _problemCid = cid;
            if (found == null)
            {
                MapProblemDe = "Diese Karte liegt nicht (so) im Online-Workshop – veröffentlicht ist sie nicht oder in einer anderen Fassung. Mitspieler ohne sie können sie nicht laden: im Workshop (neu) veröffentlichen.";
                MapProblemEn = "This map isn’t in the online workshop (like this) – it is unpublished or published in another version. Players without it can’t download it: publish it (again) in the workshop.";
                NetDiag.Info($"Lobbykarte (cid {MapResolver.Short(cid)}) ist nicht im Online-Workshop.");
            }
            else
            {
                MapProblemDe = MapProblemEn = "";
                NetDiag.Info($"Lobbykarte im Online-Workshop: '{found.Id}' Rev. {found.Rev}.");
            }
            if (Open) LobbyRegistry.Register(_live, Map);
        }, err =>
        {
            if (gen != _resolveGen) return;
            // An unreachable server proves nothing against the map, so no problem is recorded.
            Resolving = false;
            Map = null;
            NetDiag.Warn("Lobbykarte online prüfen: " + err);
        }));
        if (run == null)
        {
            Resolving = false;
            Plugin.Trace("[Forge/Lobby] Lobbykarte nicht online geprüft (kein Online-Läufer).");
        }
    }

    /// <summary>The folder of the room's map here: the chosen one, else the store copy of the room cid.</summary>
    private static string RoomMapDir()
    {
        string cid = SessionState.Room.Cid;
        if (cid.Length == 0) return null;
        try { return MapStore.DirFor(cid); }
        catch { return null; }
    }

    private static void SetActive(string mapDir)
    {
        // The map's name relative to the maps folder is what active.txt holds for the own build.
        try
        {
            string root = Path.GetFullPath(EditorSession.MapsRoot()).TrimEnd('\\', '/');
            string full = Path.GetFullPath(mapDir).TrimEnd('\\', '/');
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                LaunchPlan.ActiveMapId = full.Substring(root.Length + 1).Replace('\\', '/');
        }
        catch (Exception e) { NetDiag.Warn("Lobbykarte als aktive Karte merken: " + e.Message); }
    }

    private static string Describe(LobbySettings s)
        => $"{(s.Visibility == "pub" ? "öffentlich" : "privat")}, „{s.Name}“, bis {s.MaxPlayers} Spieler, Nachzügler {s.LateMode}";

    private static Runner EnsureRunner()
    {
        if (_runner != null) return _runner;
        var go = new GameObject("LorviNex_LobbyHost");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _runner = go.AddComponent<Runner>();
        return _runner;
    }

    [PmfBoot(48)]
    internal static void Boot(BootContext ctx)
    {
        EnsureRunner();
        // The own room is there (joined, so the master status is settled): a host start opens its
        // lobby with the kept settings, and a map chosen without a room becomes the lobby map.
        SessionState.JoinedRoom += () =>
        {
            Shut = false;
            if (!ForgeSession.Active || !ForgeSession.Local || !PhotonNetwork.IsMasterClient) return;
            if (ForgeSession.Kind == ForgeSession.Host && Pending != null) OpenLobby(Pending);
            if (PendingMapDir != null && !ChooseMap(PendingMapDir, out string de, out _))
                NetDiag.Warn("Vorgemerkte Lobbykarte: " + de);
        };
        SessionState.PlayerEntered += p => { if (p != null) Entered[p.ActorNumber] = Time.realtimeSinceStartup; };
        SessionState.PlayerLeft += p => { if (p != null) Entered.Remove(p.ActorNumber); };
        SessionState.RoomChanged += changed =>
        {
            if (Open && changed != null && (changed.ContainsKey(PmfKeys.Cid) || changed.ContainsKey(PmfKeys.Grant))) MirrorSteam();
        };
        SessionState.LeftRoom += () =>
        {
            // The lobby lives as long as the room; the registry takes itself out when the room is
            // gone.
            if (Open) Plugin.Log.LogInfo("[Forge/Lobby] Raum verlassen – Lobby geschlossen.");
            Shut = Open || Shut;
            Open = false;
            _live = null;
            _mapDir = null;
            Map = null;
            Resolving = false;
            MapProblemDe = MapProblemEn = "";
            _problemCid = "";
            Entered.Clear();
        };
    }

    /// <summary>Kicks guests without the mod after the lobby's KickNoModSeconds (0 = never).</summary>
    private static void KickNoMod()
    {
        if (!Open || _live == null || _live.KickNoModSeconds <= 0 || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        float now = Time.realtimeSinceStartup;
        foreach (PlayerSnapshot s in SessionState.Players)
        {
            var p = s.Player;
            if (p == null || p.IsLocal || p.IsInactive || s.HasMod) continue;
            if (!Entered.TryGetValue(p.ActorNumber, out float since)) { Entered[p.ActorNumber] = now; continue; }
            if (now - since < _live.KickNoModSeconds) continue;
            Entered[p.ActorNumber] = float.PositiveInfinity;
            LobbyBans.Kick(p, Loc.Tr("ohne Peak Workshop", "no Peak Workshop"));
        }
    }

    /// <summary>Host object for the dissolve wait and the per-second lobby checks.</summary>
    private sealed class Runner : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 1f;
            try { KickNoMod(); }
            catch (Exception e) { NetDiag.Warn("Lobby: Gäste ohne Mod prüfen: " + e.Message); }
        }
    }
}
