using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Online;
using Photon.Pun;
using LorviNex.Build.Items;

namespace LorviNex.Net;

/// <summary>
/// Ein Eintrag der Bannliste des Hosts.
/// </summary>
internal sealed class LobbyBan
{
    public string SteamId = "";
    public string Name = "";
    public string Reason = "";
    public long Since;
    /// Ablauf in UTC-Millisekunden; 0 = dauerhaft.
    public long Until;

    [JsonIgnore] internal bool Permanent => Until == 0;
    /// <summary>
    /// A zero Until is permanent, so it never expires; otherwise the entry counts as expired from
    /// the exact millisecond of Until onward.
    /// </summary>
    [JsonIgnore] internal bool Expired => Until != 0 && Until <= LobbyBans.NowMs;
}

/// <summary>
/// Bann-Liste und Rauswurf. Eine Sperre ist die SteamID (UserId), **nicht** der
/// Name – der lässt sich ändern. Die Liste liegt in `bans.json` im Datenverzeichnis und
/// wird ins Lobby-Verzeichnis gespiegelt.
///
/// Der Rauswurf kommt immer **vom Host**: Der Host sagt es dem Spieler als eigenes
/// Ereignis, schickt den Kick-RPC des Spiels und wirft ihn zuletzt per Server hinaus –
/// drei Wege, damit es in keinem Fall ausbleibt.
/// </summary>
internal static class LobbyBans
{
    /// <summary>Photon-Ereigniscode für Rauswurf- und Schließ-Hinweise.</summary>
    internal const byte EventCode = 173;
    private const byte KindKick = 0, KindBan = 1, KindClose = 2;

    /// <summary>
    /// Null until the first Load; every accessor calls Load first, so the file is read at most once
    /// per process.
    /// </summary>
    private static List<LobbyBan> _bans;

    internal static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static string FilePath => Path.Combine(DataPaths.Root, "bans.json");

    /// <summary>Aktuelle Bannliste – abgelaufene Einträge fallen dabei weg.</summary>
    internal static IReadOnlyList<LobbyBan> All
    {
        get
        {
            Load();
            // Expired entries are pruned lazily on every read, and the file is rewritten only when
            // something was actually removed.
            if (_bans.RemoveAll(b => b.Expired) > 0) Save();
            return _bans;
        }
    }

    internal static LobbyBan Find(string steamId)
    {
        // Null or empty ids never match, so a player without a UserId is never treated as banned
        // on entry.
        if (string.IsNullOrEmpty(steamId)) return null;
        return All.FirstOrDefault(b => b.SteamId == steamId);
    }

    static void Load()
    {
        // Once loaded, the in-memory list is authoritative; later edits to bans.json on disk are
        // not picked up.
        if (_bans != null) return;
        _bans = new List<LobbyBan>();
        try
        {
            if (File.Exists(FilePath))
                _bans = JsonConvert.DeserializeObject<List<LobbyBan>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e)
        {
            // An unreadable file leaves an empty list, and the next Save overwrites the file with
            // whatever the list then holds.
            Plugin.Log.LogWarning("[Forge/Bann] bans.json nicht lesbar – starte leer: " + e.Message);
        }
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Failures are only logged, so the in-memory list can run ahead of the file until a
            // later Save succeeds.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(_bans, Formatting.Indented));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/Bann] bans.json nicht gespeichert: " + e.Message);
        }
    }

    /// <summary>Den Eintrag fürs Lobby-Verzeichnis (ohne Namen).</summary>
    internal static List<Dictionary<string, object>> RegistryBody() =>
        All.Where(b => Regex.IsMatch(b.SteamId ?? "", "^\\d{5,20}$"))
           .Select(b => new Dictionary<string, object>
           {
               { "steamId", b.SteamId }, { "until", b.Until }, { "reason", b.Reason ?? "" },
           })
           .ToList();

    /// <summary>Wirft den Spieler aus der Lobby, ohne ihn zu sperren.</summary>
    internal static bool Kick(Photon.Realtime.Player p, string reason)
    {
        if (!CanAct(p)) return false;
        Plugin.Log.LogInfo($"[Forge/Bann] {p.NickName} (Actor {p.ActorNumber}) wird hinausgeworfen{(string.IsNullOrEmpty(reason) ? "" : " – Grund: " + reason)}.");
        Remove(p, KindKick, reason, 0);
        return true;
    }

    /// <summary>
    /// Sperrt den Spieler und wirft ihn hinaus. <paramref name="minutes"/> ≤ 0:
    /// dauerhafte Sperre. Ohne UserId wird nur hinausgeworfen.
    /// </summary>
    internal static bool Ban(Photon.Realtime.Player p, string reason, int minutes)
    {
        if (!CanAct(p)) return false;
        var sid = p.UserId ?? "";
        if (sid.Length == 0)
        {
            Plugin.Log.LogWarning("[Forge/Bann] " + p.NickName + " hat keine UserId – nur hinauswerfen möglich.");
            Kick(p, reason);
            // Returns false because no ban was recorded, even though the player was still kicked.
            return false;
        }
        // Example: 90 minutes gives NowMs + 5,400,000 ms. The cast to long comes before the
        // multiply so large minute counts do not overflow int.
        var until = minutes > 0 ? NowMs + (long)minutes * 60_000 : 0;
        AddBan(sid, p.NickName, reason, until);
        Plugin.Log.LogInfo($"[Forge/Bann] {p.NickName} ({sid}) gebannt {(until == 0 ? "dauerhaft" : $"für {minutes} min")}{(string.IsNullOrEmpty(reason) ? "" : " – Grund: " + reason)}.");
        Remove(p, KindBan, reason, until);
        return true;
    }

    /// <summary>Sperre eintragen.</summary>
    internal static void AddBan(string steamId, string name, string reason, long until)
    {
        Load();
        // At most one entry per id: re-banning replaces the old entry, including its reason and
        // expiry.
        _bans.RemoveAll(b => b.SteamId == steamId);
        _bans.Add(new LobbyBan
        {
            SteamId = steamId,
            Name    = name ?? "",
            Reason  = Clean(reason),
            Since   = NowMs,
            Until   = until,
        });
        Save();
        // The directory copy is refreshed after every change to the list.
        LobbyRegistry.HostChanged();
    }

    /// <summary>Sperre aufheben.</summary>
    internal static bool Unban(string steamId)
    {
        Load();
        var e = _bans.FirstOrDefault(b => b.SteamId == steamId);
        if (e == null) return false;
        _bans.Remove(e);
        Save();
        LobbyRegistry.HostChanged();
        Plugin.Log.LogInfo($"[Forge/Bann] {e.Name} ({e.SteamId}) entbannt.");
        return true;
    }

    /// <summary>
    /// Only the master client in a real online room may act, and never on itself.
    /// </summary>
    static bool CanAct(Photon.Realtime.Player p) => p != null && !p.IsLocal
        && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && PhotonNetwork.IsMasterClient;

    /// <summary>
    /// Control characters are stripped and the text is trimmed, then capped at 120 characters; null
    /// becomes empty.
    /// </summary>
    static string Clean(string reason) =>
        new string((reason ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim() is { Length: > 120 } t
            ? t[..120] : new string((reason ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>
    /// Dem Gast den Rauswurf ankündigen und ihn nach kurzem Vorsprung
    /// über <see cref="ForceOut"/> entfernen.
    /// </summary>
    static void Remove(Photon.Realtime.Player p, byte kind, string reason, long until)
    {
        var host = PhotonNetwork.LocalPlayer?.NickName ?? "";
        try
        {
            // Zuerst die Nachricht ans Spiel, dann der Kick – Photon stellt beides in
            // derselben Verbindung zu; so trifft die Nachricht auch schon vor dem Kick ein.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { kind, Clean(reason), until, host },
                new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { p.ActorNumber } },
                ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Bann] Nachricht an den Spieler: " + e.Message); }

        // Captured as a number so the delayed step looks the player up again rather than holding
        // the player object.
        var actor = p.ActorNumber;

        // 3 s Vorsprung, damit die Nachricht vor dem Kick ankommt.
        ForgeRunner.After(3f, () => ForceOut(actor, "nach 3 s"));
    }

    /// <summary>
    /// Ist der Gast noch im Raum, schickt der Master den Kick-RPC des Spiels und
    /// trennt ihn 2 s später serverseitig.
    /// </summary>
    internal static void ForceOut(int actor, string when)
    {
        try
        {
            var who = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Does nothing if the guest has already left or this client is no longer master by the
            // time the delay runs.
            if (who == null || who.IsLocal || !PhotonNetwork.IsMasterClient) return;
            Plugin.Log.LogInfo($"[Forge/Bann] {who.NickName} ist {when} noch im Raum – Kick des Spiels.");
            // RPC_GetKicked nur bei bekanntem Spieler-Objekt.
            if (Player.localPlayer != null && PlayerHandler.TryGetPlayer(actor, out var player) && player != null)
                player.photonView.RPC("RPC_GetKicked", who);
            // Rückfallkette: zuerst den Kick-RPC, dann serverseitig entfernen.
            ForgeRunner.After(2f, () =>
            {
                var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                // Checked again after the 2 s wait, since the guest may have left or mastership
                // may have moved in the meantime.
                if (p != null && PhotonNetwork.IsMasterClient)
                    PhotonNetwork.CloseConnection(p);
            });
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Bann] Rückfall-Kick: " + e.Message); }
    }

    /// <summary>
    /// Allen anderen ankündigen, dass der Host die Lobby schließt. Nur als Host
    /// in einem Online-Raum; sonst false.
    /// </summary>
    internal static bool TellLobbyClosed()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient)
            return false;
        var host = PhotonNetwork.LocalPlayer?.NickName ?? "";
        try
        {
            // KindClose is sent with an empty reason and 0L so the receiver reads the same
            // four-field layout as for kicks.
            PhotonNetwork.RaiseEvent(EventCode,
                new object[] { KindClose, "", 0L, host },
                new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others },
                ExitGames.Client.Photon.SendOptions.SendReliable);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/Bann] „Lobby geschlossen“ an alle: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Wer mit einer gültigen Sperre anklopft, ist weg, ehe er dazugehört – derselbe
    /// Name bei einer anderen SteamID kommt trotzdem ohne Sperre hinein.
    /// </summary>
    static void OnPlayerEntered(Photon.Realtime.Player p)
    {
        // Bans are enforced only by the current master, only online, and only in rooms this mod
        // runs.
        if (p == null || !PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode
            || !SessionState.Room.IsPmf) return;
        var ban = Find(p.UserId);
        if (ban == null) return;
        Plugin.Log.LogInfo($"[Forge/Bann] Gebannter Spieler {p.NickName} ({p.UserId}) kam in den Raum – wird hinausgeworfen.");
        // The reason and expiry come from the stored entry, so a returning player sees the
        // original ban terms.
        Remove(p, KindBan, ban.Reason, ban.Until);
    }

    // ----------------------------------------------------- Hinweis an den Hinausgeworfenen

    static string _noticeTitleDe, _noticeTitleEn, _noticeBodyDe, _noticeBodyEn;

    /// <summary>Hinweis merken, bis er angezeigt werden kann.</summary>
    internal static void SetNotice(string titleDe, string titleEn, string bodyDe, string bodyEn)
    {
        _noticeTitleDe = titleDe; _noticeTitleEn = titleEn;
        _noticeBodyDe = bodyDe; _noticeBodyEn = bodyEn;
    }

    /// <summary>Text eines Banns – de und en.</summary>
    internal static void BanText(long until, string reason, string host,
                                 out string de, out string en)
    {
        var whoDe = string.IsNullOrEmpty(host) ? "Der Host" : "Der Host " + host;
        var whoEn = string.IsNullOrEmpty(host) ? "The host" : "The host " + host;
        if (until == 0)
        {
            de = whoDe + " hat dich dauerhaft aus seinen Lobbys gebannt.";
            en = whoEn + " has banned you from their lobbies permanently.";
        }
        else
        {
            var untilDe = DateTimeOffset.FromUnixTimeMilliseconds(until).ToLocalTime().DateTime;
            var rest = Remaining(until, out var restEn);
            de = $"{whoDe} hat dich aus seinen Lobbys gebannt – bis {untilDe:dd.MM. HH:mm} Uhr (noch {rest}).";
            en = $"{whoEn} has banned you from their lobbies – until {untilDe:MMM d, HH:mm} ({restEn} left).";
        }
        if (!string.IsNullOrEmpty(reason)) { de += "\nGrund: " + reason; en += "\nReason: " + reason; }
    }

    /// <summary>
    /// Verbleibende Zeit bis zum Ablauf einer Sperre, in einer für
    /// Spieler verständlichen Einheit (Tage/Stunden/Minuten) – de und en.
    /// </summary>
    internal static string Remaining(long until, out string en)
    {
        // Clamped at zero, so an expiry already in the past still prints as 1 min.
        var span = TimeSpan.FromMilliseconds(Math.Max(0, until - NowMs));
        if (span.TotalDays >= 1)
        {
            en = $"{(int)span.TotalDays} d {span.Hours} h";
            // Example: 26 h 30 min prints as "1 Tag 2 h" and "1 d 2 h".
            return $"{(int)span.TotalDays} {((int)span.TotalDays == 1 ? "Tag" : "Tage")} {span.Hours} h";
        }
        if (span.TotalHours >= 1) { en = $"{(int)span.TotalHours} h {span.Minutes} min"; return en; }
        // Minutes round up, so 30 s left shows as 1 min, not 0.
        var m = Math.Max(1, (int)Math.Ceiling(span.TotalMinutes));
        en = $"{m} min";
        return en;
    }

    /// <summary>
    /// Rauswurf vom Host. Am Empfängerende muss gelten „der Absender ist
    /// gerade wirklich der Host“ – sonst könnte jeder andere hinauswerfen.
    /// </summary>
    static void OnEvent(ExitGames.Client.Photon.EventData ev)
    {
        if (ev.Code != EventCode) return;
        try
        {
            var host = PhotonNetwork.MasterClient;
            // The sender is compared with the current master, so a notice from any other actor is
            // ignored.
            if (host == null || ev.Sender != host.ActorNumber)
            {
                Plugin.Log.LogWarning($"[Forge/Bann] Rauswurf von Actor {ev.Sender} ignoriert – nur der Host darf das.");
                return;
            }
            var data = ev.CustomData as object[];
            // Missing or mistyped fields fall back to a kick with no reason and a permanent until,
            // so a short payload still removes this client.
            var kind = data is { Length: > 0 } ? (data[0] is byte b ? b : (byte)0) : (byte)0;
            var reason = data is { Length: > 1 } ? (data[1] as string ?? "") : "";
            var until = data is { Length: > 2 } ? (data[2] is long l ? l : 0L) : 0L;
            // The host name falls back to the master's current nick only when the payload has no
            // fourth field.
            var who = data is { Length: > 3 } ? (data[3] as string ?? "") : (host.NickName ?? "");

            if (kind == KindClose)
            {
                var whoDe = string.IsNullOrEmpty(who) ? "Der Host hat die Lobby geschlossen." : "Der Host " + who + " hat die Lobby geschlossen.";
                var whoEn = string.IsNullOrEmpty(who) ? "The host closed the lobby." : "The host " + who + " closed the lobby.";
                SetNotice("Lobby geschlossen", "Lobby closed", whoDe, whoEn);
            }
            else if (kind == KindBan)
            {
                BanText(until, reason, who, out var banDe, out var banEn);
                SetNotice("Gebannt", "Banned", banDe, banEn);
            }
            else
            {
                var whoDe = string.IsNullOrEmpty(who) ? "Der Host hat dich aus der Lobby geworfen." : "Der Host " + who + " hat dich aus der Lobby geworfen.";
                var whoEn = string.IsNullOrEmpty(who) ? "The host removed you from the lobby." : "The host " + who + " removed you from the lobby.";
                if (!string.IsNullOrEmpty(reason)) { whoDe += "\nGrund: " + reason; whoEn += "\nReason: " + reason; }
                SetNotice("Aus der Lobby geworfen", "Removed from the lobby", whoDe, whoEn);
            }

            LeaveToTitle(kind == KindClose
                ? "Der Host hat die Lobby geschlossen – verlasse den Raum, zurück ins Hauptmenü."
                : "Vom Host " + (kind == KindBan ? "gebannt" : "hinausgeworfen") + " – verlasse den Raum, zurück ins Hauptmenü.");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Bann] Rauswurf verarbeiten: " + e.Message); }
    }

    // ---------------------------------------------------------- Rückkehr ins Hauptmenü

    /// <summary>
    /// Ein Rauswurf endet wie eine Problemmeldung (<see cref="MapResolver.LeaveRoomNow"/>)
    /// mit der Rückkehr zum Hauptmenü.
    /// </summary>
    internal static void LeaveToTitle(string why)
    {
        Plugin.Log.LogInfo("[Forge/Lobby] " + why);
        MapResolver.LeaveRoomNow(why);
    }

    /// <summary>Den vorgehaltenen Hinweis im Spiel anzeigen – einmalig.</summary>
    static bool ShowNotice()
    {
        // The German body marks whether a notice is pending; with no body, nothing is shown.
        if (string.IsNullOrEmpty(_noticeBodyDe)) return false;
        var title = Loc.Tr(_noticeTitleDe, _noticeTitleEn);
        var text  = Loc.Tr(_noticeBodyDe, _noticeBodyEn);
        // Cleared before the modal opens, so the menu patch and the kick patch cannot both show
        // it.
        _noticeBodyEn = _noticeBodyDe = _noticeTitleEn = _noticeTitleDe = null;

        // Ein noch laufendes Ladefenster vorher abräumen, damit der Hinweis stehen bleibt.
        LoadingScreenHandler.KillCurrentLoadingScreen();

        Zorro.UI.Modal.Modal.OpenModal(
            new Zorro.UI.Modal.DefaultHeaderModalOption(title, text),
            new Zorro.UI.Modal.ModalButtonsOption(new[] {
                new Zorro.UI.Modal.ModalButtonsOption.Option(
                    LocalizedText.GetText("OK", true), () => { })
            }), null);
        return true;
    }

    [PmfBoot(46)]
    internal static void Boot(BootContext ctx)
    {
        // Wer mit einer gültigen Sperre anklopft, ist weg, ehe er dazugehört –
        // nur der Host hat Gewalt, und nur über eigene Räume.
        SessionState.PlayerEntered += p =>
        {
            try { OnPlayerEntered(p); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Bann] Beitritt prüfen: " + e.Message); }
        };
        // Both handlers are registered once at boot, and every client gets them, not just the
        // host.
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    }

    /// <summary>
    /// Ersetzt das Kick-Fenster des Spiels durch den vorgehaltenen Hinweis,
    /// falls einer bereitsteht.
    /// </summary>
    [PmfPatch("lobby")]
    [HarmonyPatch(typeof(KickedState), "DisplayModal")]
    internal static class KickModalPatch
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            // Returning false skips the game's own kick dialog only when this mod's notice was
            // actually shown.
            try { return !ShowNotice(); }   // gezeigt → kein Spielfenster darüber
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Bann] Hinweis anzeigen: " + e.Message); return true; }
        }
    }

    /// <summary>
    /// Zeigt einen vorgehaltenen Hinweis, sobald das Hauptmenü startet.
    /// </summary>
    [PmfPatch("lobby")]
    [HarmonyPatch(typeof(MainMenu), "Start")]
    internal static class MainMenuNoticePatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            // Picks up a notice still pending when the game returns to the menu without showing
            // its kick dialog.
            try { ShowNotice(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Bann] Hinweis im Hauptmenü: " + e.Message); }
        }
    }
}
