/*
 * Tracks what the current Photon room and its players say about a PMF session, and handles writes
 * to room properties and to the local player's own properties. Photon callbacks are registered in
 * Start. They rebuild the static Room and Players snapshots and then raise static events; most
 * events go through Raise, which isolates each listener. SetRoom and SetMine first require
 * ForgeSession.Active and clean values through PmfProps. In an online room that echoes property
 * changes to all, they hold sent values in RoomSent or OwnSent until echoes arrive, or until a
 * failed SetProperties response drops the room entries. SetMineThrottled rate-limits per-key
 * player writes, and Update flushes the values it held back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net;

using Player = Photon.Realtime.Player;

// Horcht auf Photon und hält fest, was der angeschlossene Raum und seine Spieler über PMF aussagen.
internal sealed class SessionState : MonoBehaviour, IInRoomCallbacks, IMatchmakingCallbacks
{
    /// <summary>
    /// Tag "roomName#actorNumber" that the OwnSent entries belong to; a different tag makes
    /// KeepOwnLocally clear OwnSent, and RestoreOwnAfterEcho ignores OwnSent while the tag does not
    /// match.
    /// </summary>
    private static string _ownSentFor;
    /// <summary>
    /// Room name that the RoomSent entries belong to; RoomValue, PendingRoomKeys and RebuildRoom
    /// ignore or drop the entries when it differs from the current room.
    /// </summary>
    private static string _roomSentFor;
    /// <summary>
    /// Number of Throttle entries with HasPending set. SetMineThrottled raises it only when an
    /// entry becomes pending, and ClearPending lowers it, so Update can skip all work while it is
    /// zero.
    /// </summary>
    private static int _pending;
    /// <summary>
    /// Set only after AddCallbackTarget succeeded, so OnDestroy removes the callback target only if
    /// it was added.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// The client object whose OpResponseReceived got the handler, kept so that OnDestroy
    /// unsubscribes from that same object.
    /// </summary>
    private LoadBalancingClient _opClient;
    /// <summary>
    /// Room/actor tag for which EnsureOwnVersion already found or sent the version; OnLeftRoom
    /// resets it so the next room gets one again.
    /// </summary>
    private static string _versionSentFor;

    /// <summary>
    /// Assigned by Boot; OnDestroy clears it only if it still points at the instance being
    /// destroyed.
    /// </summary>
    internal static SessionState I { get; private set; }

    internal static bool InRoom => PhotonNetwork.InRoom;
    internal static bool IsHost => PhotonNetwork.IsMasterClient;
    private static readonly PlayerSnapshot[] NoPlayers = Array.Empty<PlayerSnapshot>();
    /// <summary>
    /// Replaced as a whole by RebuildPlayers and never changed in place, so a reader holding the
    /// array from Players keeps a consistent list.
    /// </summary>
    private static PlayerSnapshot[] _players = NoPlayers;

    /// <summary>
    /// Replaced as a whole by RebuildRoom; outside a room it is an empty RoomSnapshot.
    /// </summary>
    internal static RoomSnapshot Room { get; private set; } = new RoomSnapshot();

    /// <summary>
    /// Last value sent per own key while echoes may still be late; a null value means the key was
    /// sent as null.
    /// </summary>
    private static readonly Dictionary<string, object> OwnSent = new Dictionary<string, object>(StringComparer.Ordinal);
    /// <summary>
    /// Per room key: how many unechoed sends are open, and the value to show meanwhile if the send
    /// was unconditional.
    /// </summary>
    private static readonly Dictionary<string, RoomPending> RoomSent = new Dictionary<string, RoomPending>(StringComparer.Ordinal);
    /// <summary>
    /// One entry per key passed to SetMineThrottled; entries live until ResetThrottles on join or
    /// leave.
    /// </summary>
    private static readonly Dictionary<string, Throttle> Throttles = new Dictionary<string, Throttle>(StringComparer.Ordinal);

    internal static IReadOnlyList<PlayerSnapshot> Players => _players;

    // Eintrag eines konkret angeschlossenen Spielers anhand seines PUN-Objekts.
    internal static PlayerSnapshot Of(Player player)
    {
        // A null player yields null, which lets Me fall back to an empty snapshot.
        if (player == null)
        {
            return null;
        }

        PlayerSnapshot[] all = _players;
        for (int i = 0; i < all.Length; i++)
        {
            // Matches by reference against the PUN Player object of the last rebuild.
            if (all[i].Player == player)
            {
                return all[i];
            }
        }

        // A player not in the current snapshot, such as the local player before a rebuild, gets a
        // fresh snapshot that is not cached.
        return PlayerSnapshot.From(player);
    }

    // Der eigene Spieler; solange Photon noch nicht verbunden ist, eine leere Sicht.
    internal static PlayerSnapshot Me => Of(PhotonNetwork.LocalPlayer) ?? new PlayerSnapshot();

    // Anzeige des eigenen Mod-Stands.
    internal static string ModLabel => "Peak Workshop 0.5.1";

    // Eigenschaft des Raums (null außerhalb eines Raums). Ein noch nicht bestätigter Sendeauftrag gilt dabei
    // vor der Momentaufnahme. RebuildRoom() hält diese Einträge über RoomSent bis zur Bestätigung; OnOperationResponse()
    // verwirft sie, falls Photon die Änderung ablehnt, sodass die Ansicht zum Raumstand zurückspringt.
    internal static object RoomValue(string key)
    {
        Room room = PhotonNetwork.CurrentRoom;
        if (room is null || key is null)
        {
            return null;
        }

        RoomPending pending;
        // A pending value wins only if it belongs to this room and carries a value.
        // Conditional-only entries fall through to the room's own properties. A pending null
        // returns null, matching a removed key.
        if (RoomSent.Count > 0 && _roomSentFor == room.Name && RoomSent.TryGetValue(key, out pending) && pending.HasValue)
        {
            return pending.Value;
        }

        return room.CustomProperties is not null && room.CustomProperties.TryGetValue(key, out object raw) ? raw : null;
    }

    // Schlüssel, zu denen es noch offene, nicht bestätigte Raum-Sendeaufträge gibt – für die Sichtbarkeit in Diagnose.
    internal static IReadOnlyList<string> PendingRoomKeys
    {
        get
        {
            Room room = PhotonNetwork.CurrentRoom;
            // An empty list results when nothing is pending, no room exists, or the pending
            // entries belong to another room.
            if (RoomSent.Count == 0 || room is null || _roomSentFor != room.Name)
            {
                return Array.Empty<string>();
            }

            var keys = new List<string>(RoomSent.Count);
            foreach (KeyValuePair<string, RoomPending> entry in RoomSent)
            {
                // Keys from conditional-only sends have no value to show and are left out.
                if (entry.Value.HasValue)
                {
                    keys.Add(entry.Key);
                }
            }

            keys.Sort(StringComparer.Ordinal);
            return keys;
        }
    }

    // Gefeuert, wenn die Raumeigenschaften sich geändert haben (Snapshot schon aktuell).
    // Parameter: die geänderten Schlüssel.
    internal static event Action<ExitGames.Client.Photon.Hashtable> RoomChanged;
    // Parameter: betroffener Mitspieler, seine geänderten Schlüssel.
    internal static event Action<Player, ExitGames.Client.Photon.Hashtable> PlayerChanged;
    internal static event Action<Player> PlayerEntered;
    internal static event Action<Player> PlayerLeft;
    internal static event Action<Player> MasterSwitched;

    // Raumlebenszyklus.
    // JoinFailed meldet einen Fehlschlag beim Raumbeitritt mit Photons Fehlercode und Text.
    internal static event Action CreatedRoom;
    internal static event Action JoinedRoom;
    internal static event Action LeftRoom;
    internal static event Action<short, string> JoinFailed;

    // Setzt Raumeigenschaften, nur während einer PMF-Sitzung und nur als Master. expected ist eine optionale
    // SetProperties-Bedingung (CAS); in einem offline erstellten Raum prüft dieser Wrapper sie selbst.
    internal static bool SetRoom(Hashtable props, Hashtable expected = null, string why = null)
        => SetRoomCore(props, expected, why, true);

    private static bool SetRoomCore(Hashtable props, Hashtable expected, string why, bool requireMaster)
    {
        // Example: why "host" gives the label "Raum setzen (host)", which prefixes every log line
        // of this call.
        string label = string.IsNullOrEmpty(why) ? "Raum setzen" : $"Raum setzen ({why})";
        if (!ForgeSession.Active)
        {
            Plugin.Trace($"[Forge/Net] {label}: keine Forge-Sitzung – nichts gesetzt.");
            return false;
        }

        try
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room is null || !PhotonNetwork.InRoom)
            {
                NetDiag.Warn($"{label}: nicht in einem Raum – nichts gesetzt ({PmfProps.Describe(props)}).");
                return false;
            }

            // requireMaster is false only for the call from OnCreatedRoom; SetRoom always passes
            // true.
            if (requireMaster && !PhotonNetwork.IsMasterClient)
            {
                NetDiag.Warn($"{label}: Raumeigenschaften schreibt nur der Master – nichts gesetzt ({PmfProps.Describe(props)}).");
                return false;
            }

            // Clean returns null together with a reason when the properties cannot be sent, and
            // nothing is written.
            Hashtable clean = PmfProps.Clean(props, label, out string reason);
            if (clean is null)
            {
                NetDiag.Warn($"{label}: {reason} – nichts gesetzt.");
                return false;
            }

            Hashtable cond = null;
            // An empty expected table counts as no condition, so the send is unconditional.
            if (expected is not null && expected.Count > 0)
            {
                cond = PmfProps.Clean(expected, $"{label}, Bedingung", out reason);
                if (cond is null)
                {
                    NetDiag.Warn($"{label}: Bedingung ungültig ({reason}) – nichts gesetzt.");
                    return false;
                }

                // Offline, this wrapper compares the condition with the current room properties
                // itself; online, the condition goes to Photon with the send.
                if (room.IsOffline && !PmfProps.Matches(room.CustomProperties, cond, out string at))
                {
                    NetDiag.Info($"{label}: Bedingung nicht erfüllt ({at}) – nichts gesetzt (offline).");
                    return false;
                }
            }

            PmfProps.CheckBudget(room.CustomProperties, clean, label);
            // False means Photon did not send, and then nothing is kept locally or rebuilt.
            bool accepted = room.SetCustomProperties(clean, cond);
            string desc = PmfProps.Describe(clean) + (cond is not null ? " | Bedingung " + PmfProps.Describe(cond) : "");
            if (accepted)
            {
                NetDiag.Info($"{label}: {desc}{(room.IsOffline ? " (offline)" : "")}.");
                // Mit Eigenschaftsecho übernimmt Photon den Wert erst mit dem Echo; bis dahin gilt er lokal vorab.
                if (EchoOnly(out Room er))
                {
                    KeepRoomLocally(er, clean, cond is not null);
                }
                else
                {
                    RebuildRoom(); // offline oder ohne Eigenschaftsecho: sofort neu lesen
                }
            }
            else
            {
                NetDiag.Warn($"{label}: Photon hat nicht gesendet (Verbindungszustand {PhotonNetwork.NetworkClientState}) – {desc}.");
            }

            return accepted;
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"{label}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    // Setzt die eigenen Spielereigenschaften, nur während einer PMF-Sitzung.
    internal static bool SetMine(Hashtable props)
    {
        if (!ForgeSession.Active)
        {
            Plugin.Trace("[Forge/Net] Eigene Eigenschaften: keine Forge-Sitzung – nichts gesetzt.");
            return false;
        }

        try
        {
            Player local = PhotonNetwork.LocalPlayer;
            if (local is null)
            {
                NetDiag.Warn($"Eigene Eigenschaften: Photon ist noch nicht bereit – nichts gesetzt ({PmfProps.Describe(props)}).");
                return false;
            }

            Hashtable clean = PmfProps.Clean(props, "Eigene Eigenschaften", out string reason);
            if (clean is null)
            {
                NetDiag.Warn($"Eigene Eigenschaften: {reason} – nichts gesetzt.");
                return false;
            }

            // Only a send Photon accepted is recorded in OwnSent; a refused one only logs a
            // warning.
            bool accepted = local.SetCustomProperties(clean);
            if (!accepted)
            {
                NetDiag.Warn($"Eigene Eigenschaften: Photon hat nicht gesendet (Verbindungszustand {PhotonNetwork.NetworkClientState}) – {PmfProps.Describe(clean)}.");
            }
            else if (EchoOnly(out Room eroom))
            {
                // Mit Eigenschaftsecho übernimmt Photon den Wert erst mit dem Echo; KeepOwnLocally() schreibt ihn vorab fort,
                // RestoreOwnAfterEcho() schützt ihn vor verspäteten Echos älterer Sendungen.
                KeepOwnLocally(local, eroom, clean);
            }

            return accepted;
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Eigene Eigenschaften: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    // Echo-Kontext: im Online-Raum mit Eigenschaftsecho übernimmt Photon einen gesetzten Wert erst, wenn das Echo des
    // Servers eintrifft. Darum schreibt der Sendeaufruf ihn dann selbst fort (KeepRoomLocally/KeepOwnLocally).
    private static bool EchoOnly(out Room room)
    {
        room = PhotonNetwork.CurrentRoom;
        // True only inside an online room whose BroadcastPropertiesChangeToAll is set; offline
        // rooms and rooms without that setting take the immediate-rebuild path.
        return room is not null && PhotonNetwork.InRoom && !room.IsOffline && room.BroadcastPropertiesChangeToAll;
    }

    // Kennung, unter der die lokal fortgeschriebenen eigenen Werte stehen: Raumname plus eigene ActorNumber.
    private static string OwnTag(Player me, Room room) => $"{room.Name}#{me.ActorNumber.ToString(CultureInfo.InvariantCulture)}";

    // Schreibt die eigenen gesendeten Werte vorab in die lokalen Eigenschaften und merkt sie für RestoreOwnAfterEcho().
    private static void KeepOwnLocally(Player me, Room room, Hashtable clean)
    {
        // Without a local property table there is nothing to keep, and OwnSent stays as it was.
        Hashtable local = me.CustomProperties;
        if (local is null)
        {
            return;
        }

        // Merging and then stripping nulls makes a key sent as null disappear locally, so the
        // local view matches what the server will hold.
        local.Merge(clean);
        Extensions.StripKeysWithNullValues(local);

        string tag = OwnTag(me, room);
        // A new room or actor number invalidates earlier memory, so OwnSent starts empty for the
        // new tag.
        if (_ownSentFor != tag)
        {
            OwnSent.Clear();
            _ownSentFor = tag;
        }

        foreach (DictionaryEntry entry in clean)
        {
            // Later sends overwrite earlier ones, so only the most recent value per key is
            // defended against echoes.
            OwnSent[(string)entry.Key] = entry.Value;
        }

        // Rebuilds the players so that Me and Players show the value at once.
        RebuildPlayers();
    }

    // Ein verspätetes Echo einer älteren eigenen Sendung darf den zuletzt gesendeten Wert nicht überschreiben.
    private static void RestoreOwnAfterEcho(Player target, Hashtable changed)
    {
        if (OwnSent.Count == 0 || changed is null || changed.Count == 0 || target is null || !target.IsLocal)
        {
            return;
        }

        // Only while echoes are active and OwnSent belongs to this room and actor.
        if (!EchoOnly(out Room room) || _ownSentFor != OwnTag(target, room))
        {
            return;
        }

        Hashtable props = target.CustomProperties;
        if (props is null)
        {
            return;
        }

        List<string> rejected = null;
        foreach (DictionaryEntry entry in changed)
        {
            // Example: "x"=1 is sent, then "x"=2. The late echo carries x=1. Since 1 differs from
            // the remembered 2, "x" is collected here and set back to 2 below.
            if (entry.Key is string key && OwnSent.TryGetValue(key, out object sent) && !PmfProps.Same(entry.Value, sent))
            {
                (rejected ??= new List<string>()).Add(key);
            }
        }

        if (rejected is null)
        {
            return;
        }

        // Sorted only so the log line lists keys in a stable order.
        rejected.Sort(StringComparer.Ordinal);
        foreach (string key in rejected)
        {
            object sent = OwnSent[key];
            // A remembered null means the last send removed the key, so it is removed again.
            if (sent is null)
            {
                props.Remove(key);
            }
            else
            {
                props[key] = sent;
            }
        }

        NetDiag.Line($"Eigene Eigenschaften: verspätetes Echo einer älteren Sendung ({string.Join(", ", rejected)}) – lokal gilt weiter der zuletzt gesendete Wert.");
    }

    // Verwirft die gemerkten eigenen Sendungen.
    private static void ForgetOwnSent()
    {
        OwnSent.Clear();
        _ownSentFor = null;
    }

    // Merkt gesendete Raumwerte bis zu ihrem Echo; bedingte Sendungen zählen nur mit, ohne einen Wert vorzugeben.
    private static void KeepRoomLocally(Room room, Hashtable clean, bool conditional)
    {
        // Moving to another room drops the old entries before counting new ones.
        if (_roomSentFor != room.Name)
        {
            RoomSent.Clear();
            _roomSentFor = room.Name;
        }

        foreach (DictionaryEntry entry in clean)
        {
            string key = (string)entry.Key;
            if (!RoomSent.TryGetValue(key, out RoomPending pending))
            {
                RoomSent[key] = pending = new RoomPending();
            }

            // Every send increments Open, and every echo of the key decrements it in NoteRoomEcho.
            pending.Open++;
            // A conditional send adds no value, so an earlier unconditional value for the key
            // stays in place.
            if (!conditional)
            {
                pending.Value = entry.Value;
                pending.HasValue = true;
            }
        }

        RebuildRoom();
    }

    // Zählt eingetroffene Echos gegen die offenen Raumsendungen; ist keine mehr offen, gilt wieder der Raumstand.
    private static void NoteRoomEcho(Hashtable changed)
    {
        if (RoomSent.Count == 0 || changed is null || changed.Count == 0)
        {
            return;
        }

        Room room = PhotonNetwork.CurrentRoom;
        // Pending entries from another room, or with no room at all, are dropped together.
        if (room is null || _roomSentFor != room.Name)
        {
            ForgetRoomSent();
            return;
        }

        foreach (DictionaryEntry entry in changed)
        {
            // Example: two sends of "x" give Open 2. The first echo lowers it to 1 and the entry
            // stays; the second lowers it to 0 and removes it. The echoed value itself is not
            // compared.
            if (entry.Key is string key && RoomSent.TryGetValue(key, out RoomPending pending) && --pending.Open <= 0)
            {
                RoomSent.Remove(key);
            }
        }
    }

    // Verwirft alle offenen Raumsendungen.
    private static void ForgetRoomSent()
    {
        RoomSent.Clear();
        _roomSentFor = null;
    }

    // Raumeigenschaften mit den noch offenen eigenen Sendungen darüber.
    private static Hashtable WithRoomSent(Hashtable raw)
    {
        // Copies the table so that overlaying pending values never changes the room's own
        // properties.
        var snapshot = new Hashtable();
        if (raw is not null)
        {
            foreach (DictionaryEntry entry in raw)
            {
                snapshot[entry.Key] = entry.Value;
            }
        }

        foreach (KeyValuePair<string, RoomPending> entry in RoomSent)
        {
            if (!entry.Value.HasValue)
            {
                continue;
            }

            // A pending null hides the key, matching a send that removes it.
            if (entry.Value.Value is null)
            {
                snapshot.Remove(entry.Key);
            }
            else
            {
                snapshot[entry.Key] = entry.Value.Value;
            }
        }

        return snapshot;
    }

    // Photons Antwort auf eine Schreibanforderung: lehnt der Server eine Eigenschaftsänderung ab, gelten die vorab
    // übernommenen Raumwerte nicht mehr.
    private static void OnOperationResponse(OperationResponse response)
    {
        try
        {
            // Any failed SetProperties response counts while room entries are pending; the
            // response's keys are not inspected, so all pending room entries are dropped.
            if (response is null || response.ReturnCode == ErrorCode.Ok || response.OperationCode != OperationCode.SetProperties || RoomSent.Count == 0)
            {
                return;
            }

            // The keys are captured before ForgetRoomSent empties RoomSent, for the log line.
            IReadOnlyList<string> keys = PendingRoomKeys;
            ForgetRoomSent();
            RebuildRoom();
            NetDiag.Info($"Sitzung: Photon hat eine Eigenschafts-Änderung abgelehnt (Code {response.ReturnCode}) – vorab übernommene Raumwerte " +
                         $"verworfen ({(keys.Count > 0 ? string.Join(", ", keys) : "nur bedingte")}), es gilt wieder der Stand des Raums.");
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Antwort auf eine Eigenschafts-Änderung: {ex.Message}");
        }
    }

    // Setzt einen eigenen Spielereigenschaftsschlüssel gedrosselt: höchstens einmal je minSeconds; ein Wert dazwischen
    // wird zurückgehalten und später von Update() bzw. FlushThrottled() gesendet.
    internal static void SetMineThrottled(string key, object value, float minSeconds = 0.5f)
    {
        if (string.IsNullOrEmpty(key) || !ForgeSession.Active)
        {
            return;
        }

        if (!Throttles.TryGetValue(key, out Throttle t))
        {
            Throttles[key] = t = new Throttle();
        }

        // The latest call sets the interval for the key; negative values clamp to 0.
        t.MinSeconds = Mathf.Max(0f, minSeconds);
        // A value equal to the last accepted one is not sent again, and any held value is dropped.
        // Example: sending 3, then 4 within the interval, then 3 leaves nothing pending.
        if (t.HasLast && PmfProps.Same(t.LastValue, value))
        {
            ClearPending(t);
            return;
        }

        float now = Time.realtimeSinceStartup;
        // LastSent starts at negative infinity, so the first value for a key goes out at once.
        // Example: minSeconds 0.5, last send at 10.0, call at 10.2 is held; Update at 10.5 sends
        // it.
        if (now - t.LastSent >= t.MinSeconds)
        {
            Send(key, t, value, now);
        }
        else
        {
            // Counted once per key, not per call, so _pending matches the number of keys with
            // HasPending.
            if (!t.HasPending)
            {
                _pending++;
            }

            // A newer held value replaces an older one; only the latest is sent later.
            t.Pending = value;
            t.HasPending = true;
        }
    }

    // Sendet alle zurückgehaltenen Werte sofort.
    internal static void FlushThrottled()
        => FlushThrottled(true);

    // Sendet zurückgehaltene Werte, deren Frist abgelaufen ist (jedes Bild); force ignoriert die Frist.
    private static void FlushThrottled(bool force)
    {
        if (_pending <= 0)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // Due entries are collected first and sent afterwards; HasPending is checked again before
        // each send.
        var due = new List<KeyValuePair<string, Throttle>>();
        foreach (KeyValuePair<string, Throttle> entry in Throttles)
        {
            if (entry.Value.HasPending && (force || now - entry.Value.LastSent >= entry.Value.MinSeconds))
            {
                due.Add(entry);
            }
        }

        foreach (KeyValuePair<string, Throttle> entry in due)
        {
            if (entry.Value.HasPending)
            {
                Send(entry.Key, entry.Value, entry.Value.Pending, now);
            }
        }
    }

    // Sendet den Wert; als zuletzt gesendet gilt er nur, wenn Photon ihn angenommen hat.
    private static void Send(string key, Throttle t, object value, float now)
    {
        // LastSent advances even if SetMine refuses. The held value is cleared and not retried,
        // while LastValue keeps the last accepted value, so the same value can be sent again
        // later.
        ClearPending(t);
        t.LastSent = now;
        var props = new Hashtable { { key, value } };
        if (SetMine(props))
        {
            t.LastValue = value;
            t.HasLast = true;
        }
    }

    private static void ClearPending(Throttle t)
    {
        if (t.HasPending)
        {
            _pending--;
        }

        t.HasPending = false;
        t.Pending = null;
    }

    private static void ResetThrottles()
    {
        Throttles.Clear();
        _pending = 0;
    }

    /// <summary>
    /// Returns early if an instance exists. It uses the context's host object, or creates its own
    /// host and keeps it across scene loads.
    /// </summary>
    [PmfBoot(-100)]
    internal static void Boot(BootContext ctx)
    {
        if (I != null)
        {
            return;
        }

        GameObject host = ctx?.Host;
        if (host == null)
        {
            host = new GameObject("LorviNex_Session");
            DontDestroyOnLoad(host);
        }

        I = host.AddComponent<SessionState>();
        NetDiag.Info($"Sitzung: bereit ({ModLabel}, Protokoll {1}).");
    }

    private void Start()
    {
        try
        {
            // Without callbacks nothing else here can work, so Start stops if registering fails.
            PhotonNetwork.AddCallbackTarget(this);
            _registered = true;
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Photon-Rückrufe nicht angemeldet – ohne sie gibt es keine Sitzungsdaten: {ex.Message}");
            return;
        }

        // Abgelehnte Operationen melden die Photon-Rückrufe nicht, darum direkt am Client abonniert.
        try
        {
            // Failed operations arrive here, outside the callback interfaces; without this
            // handler, refused room writes would stay in the snapshot.
            _opClient = PhotonNetwork.NetworkingClient;
            if (_opClient != null)
            {
                _opClient.OpResponseReceived += OnOperationResponse;
            }
        }
        catch (Exception ex)
        {
            _opClient = null;
            NetDiag.Warn($"Sitzung: Antworten des Servers nicht abonniert – eine abgelehnte Raumänderung bliebe in der Momentaufnahme stehen: {ex.Message}");
        }

        try
        {
            // Starting inside a room rebuilds the snapshots and reports the version; starting
            // outside strips stale session keys.
            if (PhotonNetwork.InRoom)
            {
                RebuildAll();
                EnsureOwnVersion();
            }
            else
            {
                ClearSessionKeysLocally();
            }
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Start: {ex.Message}");
        }
    }

    private void Update()
    {
        // Skipped while nothing is held; FlushThrottled(false) sends only the keys whose interval
        // has passed.
        if (_pending > 0)
        {
            try
            {
                FlushThrottled(false);
            }
            catch (Exception ex)
            {
                NetDiag.Warn($"Sitzung: gedrosselte Werte senden: {ex.Message}");
            }
        }
    }

    private void OnDestroy()
    {
        if (_registered)
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        _registered = false;
        if (_opClient is not null)
        {
            try
            {
                _opClient.OpResponseReceived -= OnOperationResponse;
            }
            catch
            {
            }

            _opClient = null;
        }

        if (I == this)
        {
            I = null;
        }
    }

    public void OnCreatedRoom()
    {
        try
        {
            // The snapshots are current before ForgeSession is told that a room was reached.
            RebuildAll();
            ForgeSession.OnRoomReached(true);

            // The early return skips the final Raise, so CreatedRoom fires once on this path too.
            // On an exception, the catch falls through to the final Raise.
            if (!ForgeSession.Active)
            {
                NetDiag.Info("Sitzung: Raum erstellt – Vanilla-Start, keine PMF-Sitzung.");
                Raise(CreatedRoom, "CreatedRoom");
                return;
            }

            // Initial session properties. They are written with requireMaster false, so the master
            // check is skipped for this write.
            var hostProps = new Hashtable
            {
                { "pmf.v",     1 },
                { "pmf.mod",   ModLabel },
                { "pmf.state", (byte)0 },
            };
            SetRoomCore(hostProps, null, "neuer Raum, PMF-Sitzung", false);
            EnsureOwnVersion();
            ForgeSession.OnRoomCreatedDirect();
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Raum erstellt: {ex.Message}");
        }

        Raise(CreatedRoom, "CreatedRoom");
    }

    public void OnJoinedRoom()
    {
        try
        {
            // Held values belong to the previous room and are discarded before anything is
            // rebuilt.
            ResetThrottles();
            RebuildAll();
            ForgeSession.OnRoomReached(false);
            if (ForgeSession.Active)
            {
                EnsureOwnVersion();
            }

            Room room = PhotonNetwork.CurrentRoom;
            RoomSnapshot r = Room;
            NetDiag.Info($"Sitzung: Raum {room?.Name} betreten{(room is not null && room.IsOffline ? " (offline)" : "")} – " +
                         (r.IsPmf ? $"PMF-Sitzung (Protokoll {r.Proto}, {r.Mod}, Phase {r.Phase}{(r.HasMap ? ", Karte " + r.MapId : "")})"
                                  : "keine PMF-Sitzung (Host ohne Mod oder noch nicht gesetzt)") +
                         $", ich bin {(IsHost ? "Host" : "Client")}, {_players.Length} Spieler.");
            // A differing protocol only produces a warning; joining continues.
            if (r.IsPmf && r.Proto != 1)
            {
                NetDiag.Warn($"Sitzung: Der Raum spricht Protokoll {r.Proto}, diese Mod {1} ({r.Mod} gegen {ModLabel}).");
            }
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Raum betreten: {ex.Message}");
        }

        Raise(JoinedRoom, "JoinedRoom");
        // A full copy of the room properties is passed, so listeners treat every key as changed.
        Raise(RoomChanged, AllRoomProps(), "RoomChanged");
    }

    public void OnLeftRoom()
    {
        try
        {
            // All pending and remembered state is cleared and the snapshots are emptied before
            // ForgeSession and the listeners hear of the leave.
            ResetThrottles();
            ForgetOwnSent();
            ForgetRoomSent();
            ClearSessionKeysLocally();
            Room = new RoomSnapshot();
            _players = NoPlayers;
            _versionSentFor = null;
            NetDiag.Info("Sitzung: Raum verlassen – Sitzungswerte zurückgesetzt.");
            ForgeSession.OnLeftRoom();
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Raum verlassen: {ex.Message}");
        }

        Raise(LeftRoom, "LeftRoom");
        // An empty table tells listeners the room properties are gone.
        Raise(RoomChanged, new Hashtable(), "RoomChanged");
    }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
        try
        {
            // Echoes must be counted before rebuilding, so entries whose echo has arrived no
            // longer cover the room value.
            NoteRoomEcho(propertiesThatChanged);
            RebuildRoom();
            if (ForgeSession.Active)
            {
                EnsureOwnVersion();
            }
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Raumeigenschaften lesen: {ex.Message}");
        }

        Raise(RoomChanged, propertiesThatChanged ?? new Hashtable(), "RoomChanged");
    }

    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
        try
        {
            // Runs before the rebuild, so the snapshot already holds the restored value.
            RestoreOwnAfterEcho(targetPlayer, changedProps);
            RebuildPlayers();
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Spielereigenschaften lesen: {ex.Message}");
        }

        Raise(PlayerChanged, targetPlayer, changedProps ?? new Hashtable(), "PlayerChanged");
    }

    public void OnPlayerEnteredRoom(Player newPlayer)
    {
        try
        {
            RebuildPlayers();
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Beitritt: {ex.Message}");
        }

        Raise(PlayerEntered, newPlayer, "PlayerEntered");
    }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        try
        {
            RebuildPlayers();
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Abgang: {ex.Message}");
        }

        Raise(PlayerLeft, otherPlayer, "PlayerLeft");
    }

    public void OnMasterClientSwitched(Player newMasterClient)
    {
        try
        {
            RebuildAll();
            NetDiag.Info($"Sitzung: Master ist jetzt {NetDiag.Describe(newMasterClient, 0)}{(IsHost ? " – das bin ich" : "")}.");
        }
        catch (Exception ex)
        {
            NetDiag.Warn($"Sitzung: Master-Wechsel: {ex.Message}");
        }

        Raise(MasterSwitched, newMasterClient, "MasterSwitched");
    }

    /// <summary>
    /// Empty implementations: these callbacks are required by the interfaces but not used.
    /// </summary>
    public void OnFriendListUpdate(List<FriendInfo> friendList)
    {
    }

    public void OnCreateRoomFailed(short returnCode, string message)
    {
    }

    public void OnJoinRoomFailed(short returnCode, string message)
    {
        try
        {
            // Invoked directly, not through Raise; an exception from the handlers is caught once
            // and logged through Plugin.Log.
            JoinFailed?.Invoke(returnCode, message);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Forge/Net] JoinFailed: {ex.Message}");
        }
    }

    public void OnJoinRandomFailed(short returnCode, string message)
    {
    }

    private static void RebuildAll()
    {
        RebuildRoom();
        RebuildPlayers();
    }

    internal static void RefreshRoom()
        => RebuildRoom();

    /// <summary>
    /// Recreates the room snapshot, overlaying pending sends when there are any; outside a room it
    /// becomes empty.
    /// </summary>
    private static void RebuildRoom()
    {
        Room room = PhotonNetwork.CurrentRoom;
        if (room is null || !PhotonNetwork.InRoom)
        {
            Room = new RoomSnapshot();
            return;
        }

        // Pending entries from an earlier room are dropped before they can overlay this one.
        if (RoomSent.Count > 0 && _roomSentFor != room.Name)
        {
            ForgetRoomSent();
        }

        Room = RoomSnapshot.From(RoomSent.Count > 0 ? WithRoomSent(room.CustomProperties) : room.CustomProperties);
    }

    private static void RebuildPlayers()
    {
        Room room = PhotonNetwork.CurrentRoom;
        if (room?.Players is null || !PhotonNetwork.InRoom)
        {
            _players = NoPlayers;
            return;
        }

        // Null players are skipped, and ordering by ActorNumber keeps the list in a stable order.
        _players = room.Players.Values.Where(p => p is not null).OrderBy(p => p.ActorNumber).Select(PlayerSnapshot.From).ToArray();
    }

    private static Hashtable AllRoomProps()
    {
        var result = new Hashtable();
        Hashtable raw = PhotonNetwork.CurrentRoom?.CustomProperties;
        if (raw is not null)
        {
            foreach (DictionaryEntry entry in raw)
            {
                result[entry.Key] = entry.Value;
            }
        }

        return result;
    }

    private static Hashtable OwnVersionProps()
    {
        var version = new Hashtable();
        version["pmf.v"] = 1;
        version["pmf.mod"] = ModLabel;
        return version;
    }

    // Meldet einmal je Raum und Spieler die eigene Protokoll- und Mod-Version, sofern sie nicht schon stimmt.
    private static void EnsureOwnVersion()
    {
        Player me = PhotonNetwork.LocalPlayer;
        Room room = PhotonNetwork.CurrentRoom;
        if (me is null || room is null)
        {
            return;
        }

        // Same form as OwnTag, so the version is reported at most once per room and actor number.
        string tag = $"{room.Name}#{me.ActorNumber.ToString(CultureInfo.InvariantCulture)}";
        if (_versionSentFor == tag)
        {
            return;
        }

        Hashtable current = me.CustomProperties;
        // && binds tighter than ||. If the current properties already carry protocol 1 and this
        // mod label, nothing is sent; otherwise SetMine sends them. The tag is stored only on a
        // match or an accepted send, so a failure is retried on the next call.
        if (PmfProps.Int(current, "pmf.v", 0) == 1 &&
            string.Equals(PmfProps.Str(current, "pmf.mod", ""), ModLabel, StringComparison.Ordinal) ||
            SetMine(OwnVersionProps()))
        {
            _versionSentFor = tag;
        }
    }

    // Außerhalb eines Raums entfernt es die Sitzungsschlüssel aus den eigenen Spielereigenschaften.
    private static void ClearSessionKeysLocally()
    {
        // Inside a room the session keys stay, because they are live.
        if (PhotonNetwork.InRoom)
        {
            return;
        }

        Hashtable local = PhotonNetwork.LocalPlayer?.CustomProperties;
        if (local is null)
        {
            return;
        }

        foreach (string key in PmfKeys.SessionPlayerKeys)
        {
            local.Remove(key);
        }
    }

    private static void Raise(Action handlers, string what)
    {
        if (handlers is null)
        {
            return;
        }

        // Each handler runs in its own try, so one listener that throws does not stop the rest.
        foreach (Action handler in handlers.GetInvocationList())
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                ReportListener(what, handler, ex);
            }
        }
    }

    private static void Raise<T>(Action<T> handlers, T arg, string what)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (Action<T> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(arg);
            }
            catch (Exception ex)
            {
                ReportListener(what, handler, ex);
            }
        }
    }

    private static void Raise<T1, T2>(Action<T1, T2> handlers, T1 a, T2 b, string what)
    {
        if (handlers is null)
        {
            return;
        }

        foreach (Action<T1, T2> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(a, b);
            }
            catch (Exception ex)
            {
                ReportListener(what, handler, ex);
            }
        }
    }

    private static void ReportListener(string what, Delegate d, Exception ex)
    {
        // Names the throwing listener by declaring type and method, or "?" if unknown.
        string target = d?.Method is not null ? $"{d.Method.DeclaringType?.Name}.{d.Method.Name}" : "?";
        NetDiag.Warn($"Sitzung: Empfänger von {what} ({target}) warf {ex.GetType().Name}: {ex.Message}");
        Plugin.Log.LogDebug(ex.ToString());
    }

    /// <summary>
    /// Value and HasValue are set only by unconditional sends; Open counts sends still waiting for
    /// an echo.
    /// </summary>
    private sealed class RoomPending
    {
        internal object Value;
        internal bool HasValue;
        internal int Open;
    }

    private sealed class Throttle
    {
        internal object LastValue;
        internal bool HasLast;
        internal object Pending;
        internal bool HasPending;
        internal float MinSeconds;
        /// <summary>
        /// Negative infinity makes the first interval check pass for any MinSeconds.
        /// </summary>
        internal float LastSent = float.NegativeInfinity;
    }
}
