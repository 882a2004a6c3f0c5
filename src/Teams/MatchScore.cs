using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams;

/// <summary>
/// Punkte der Arena – EINE Quelle, die alles liest. Kills, Tode und Punkte schreibt allein
/// der MasterClient; die anderen lesen die Tabelle aus pmf.score.
/// </summary>
internal static class MatchScore
{
    internal const string Key = "pmf.score";

    /// <summary>#side:&lt;Lage&gt; – die Punkte EINER Seite, nicht von Spielern.</summary>
    internal const string SidePrefix = "#side:";

    /// <summary>
    /// Set whenever Mine changes and cleared only after the room property was written, so a failed
    /// write is retried.
    /// </summary>
    static bool _dirty;
    static bool _adopted;
    static float _nextPublish;
    static object? _readRef;
    static readonly Dictionary<string, Line> Mine = new(System.StringComparer.Ordinal);
    static int _mineRun = int.MinValue;
    static Dictionary<string, Line>? _read = new(System.StringComparer.Ordinal);
    static int _readFrame = -1;
    static int _readRun = int.MinValue;

    internal sealed class Line
    {
        internal int Points, Kills, Deaths;
        internal Line Copy() => new() { Points = Points, Kills = Kills, Deaths = Deaths };
    }

    /// <summary>Jeder kennt die Tabelle des aktuellen Laufs (Kopie aus pmf.score).</summary>
    internal static IReadOnlyDictionary<string, Line> Table
    {
        get
        {
            // The host serves its own live rows only after adopting the room table for the current
            // run; otherwise it reads the table like every other client.
            if (PhotonNetwork.IsMasterClient && _adopted && _mineRun == SessionState.Room.Run) return Mine;
            ReadRoom();
            return _read!;
        }
    }

    internal static Line Of(string key) => key != null && Table.TryGetValue(key, out var l) ? l : new Line();

    /// <summary>
    /// Punkte einer SEITE: gespeichert als #side:&lt;Lage&gt;.
    /// </summary>
    internal static void AddSide(int side, int points)
    {
        // negative Lagen (Lobby= -1) zählen nie.
        if (side >= 0) Add(SidePrefix + side.ToString(CultureInfo.InvariantCulture), points, 0, 0);
    }

    /// <summary>Erkennt eine Seiten-Zeile an ihrem Schlüssel (#side:&lt;Lage&gt;).</summary>
    internal static bool IsSideKey(string key, out int side)
    {
        side = -1;
        return key != null && key.StartsWith(SidePrefix, System.StringComparison.Ordinal)
            && int.TryParse(key.Substring(SidePrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out side);
    }

    /// <summary>
    /// Punkte, gruppiert nach SEITE: Seitenzeilen über ihren Schlüssel, Spielerzeilen über TeamRules.TeamOf.
    /// </summary>
    internal static Dictionary<int, int> SideTotals()
    {
        var t = new Dictionary<int, int>();
        foreach (var kv in Table)
        {
            int side = IsSideKey(kv.Key, out int sieg) ? sieg : TeamRules.TeamOf(kv.Key);
            if (side < 0) continue;
            t.TryGetValue(side, out int p);
            t[side] = p + kv.Value.Points;
        }
        return t;
    }

    /// <summary>Kills/Tode/Punkte melden – nur der Host rechnet.</summary>
    internal static void Add(string key, int points, int kills, int deaths)
    {
        if (string.IsNullOrEmpty(key) || !PhotonNetwork.IsMasterClient) return;
        EnsureMine();
        if (!Mine.TryGetValue(key, out Line line)) Mine[key] = line = new Line();
        line.Points += points; line.Kills += kills; line.Deaths += deaths;
        _dirty = true;
        // A change is published within about 0.1 s even if the regular 0.25 s publish slot lies
        // further out.
        _nextPublish = Mathf.Min(_nextPublish, Time.realtimeSinceStartup + 0.1f);
    }

    /// <summary>Host, jeden Frame: geänderte Punkte hochschicken (max. alle 0,25 s).</summary>
    internal static void Maintain()
    {
        // Losing the master role clears the adoption, so regaining it later re-reads the room
        // table instead of sending stale rows.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) { _adopted = false; return; }
        if (SessionState.Room.Phase != SessionPhase.Running) return;
        EnsureMine();
        if (!_dirty || Time.realtimeSinceStartup < _nextPublish) return;
        _nextPublish = Time.realtimeSinceStartup + 0.25f;

        var tab = new Hashtable();
        // Each entry is [points, kills, deaths, run], so readers can discard rows from another
        // run.
        foreach (var kv in Mine) tab[kv.Key] = new[] { kv.Value.Points, kv.Value.Kills, kv.Value.Deaths, _mineRun };
        var props = new Hashtable { { Key, tab } };
        if (SessionState.SetRoom(props, null, "Punkte")) _dirty = false;
    }

    private static void EnsureMine()
    {
        int run = SessionState.Room.Run;
        if (_mineRun != run)
        {
            // A new run drops the old rows and allows the room table to be adopted again.
            Mine.Clear();               // neuer Lauf: keine Zeilen des Vorgängers
            _mineRun = run;
            _adopted = false;
        }
        if (_adopted) return;
        _adopted = true;
        ReadRoom();
        // A new master continues from the published table instead of sending an empty score over
        // it.
        foreach (var kv in _read!) Mine[kv.Key] = kv.Value.Copy();
        // neuer MasterClient (Host weg) oder Reconnect: weitermachen statt Nullstand senden.
        if (Mine.Count > 0) TeamLog.Info($"Punktestand aus pmf.score übernommen ({Mine.Count} Spieler) – dieser Rechner zählt jetzt.");
    }

    private static void ReadRoom()
    {
        int f = Time.frameCount;
        int run = SessionState.Room.Run;
        // The room table is parsed at most once per frame and run.
        if (f == _readFrame && run == _readRun) return;
        _readFrame = f;
        object o = SessionState.RoomValue(Key);
        // The same object reference within the same run means nothing has changed, so the parsed
        // table is kept.
        if (ReferenceEquals(o, _readRef) && run == _readRun) return; // Normalfall je Frame: gleiche Tabelle
        _readRef = o;
        _readRun = run;
        var t = new Dictionary<string, Line>(System.StringComparer.Ordinal);
        if (o is Hashtable tab) foreach (System.Collections.DictionaryEntry e in tab)
            if (e.Key is string k && e.Value is int[] v && v.Length >= 3 && (v.Length < 4 || v[3] == run))
                t[k] = new Line { Points = v[0], Kills = v[1], Deaths = v[2] }; // ohne Lauf-Angabe: sichtbar
        _read = t;
    }

    /// <summary>Eigene Zeilen und die gelesene Tabelle verwerfen.</summary>
    internal static void Reset()
    {
        Mine.Clear();
        _mineRun = int.MinValue; _adopted = false; _dirty = false;
        _read = new Dictionary<string, Line>(System.StringComparer.Ordinal); _readRef = null;
    }
}
