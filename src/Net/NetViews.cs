using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using LorviNex.Generation;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net;

/// <summary>
/// Netz-IDs der Forge-Objekte. Was die Mod baut (Koffer, Ranken, Wetterzonen, Gefahren …), sind
/// Kopien von Szenen- oder Prefab-Objekten mit PhotonView. Eine Kopie darf die Szenen-ID ihres
/// Originals nicht erben (PrepareClone), und jeder Rechner muss jedem gebauten View dieselbe ID
/// geben. Dazu bekommt jeder View einen Schlüssel aus seinem Pfad in der Hierarchie; nach dem
/// Schlüssel sortiert, erhält er die nächste ID eines festen Blocks: Raum-IDs ab <see cref="Start"/>
/// (4000) bis 9999, danach zehn Überlauf-Bereiche ab 1000000001 (Spielernummern ab 100000, die es
/// nie gibt – gesteuert vom Master wie Raum-Objekte). Raum-Items des Hosts bleiben darunter
/// (2500 … Start−1, <see cref="ReserveRoomRange"/>).
/// Der Host legt Lauf, Start, Anzahl und Fingerabdruck in den Raum (pmf.views); weicht ein Gast
/// ab, legt der Host die Schlüssel in den Raum (pmf.vkeys, <see cref="PublishKeys"/>), und der Gast
/// ordnet seine Views darüber neu zu; was ohne Gegenstück bleibt, bleibt ohne ID (Unmatched).
/// </summary>
internal static class NetViews
{
    internal const int DefaultStart = 4000;
    internal const int RoomItemFloor = 2500;
    internal const int BlockEnd = 9999;
    internal const int OverflowFirstActor = 100000;
    internal const int OverflowPages = 10;
    /// <summary>IDs per overflow page: the sub ids 1 … 9999 of one actor number.</summary>
    private const int PageSize = 9999;
    private const int IdsPerActor = 10000;
    /// <summary>Above this many networked objects the load becomes noticeable.</summary>
    internal const int ManyViews = 6000;
    private const string ReportFile = "netviews.json";
    private const int EntryBytes = 12;
    private const int RunHeaderBytes = 4;
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;

    private sealed class Entry
    {
        internal PhotonView View;
        internal ulong Key;
        internal string Path;
        internal int Id;
        internal bool Matched = true;
    }

    private static readonly List<Entry> Entries = new List<Entry>();
    private static readonly Dictionary<PhotonView, Entry> ByView = new Dictionary<PhotonView, Entry>();
    private static int _nextIndex;
    private static int _run = int.MinValue;
    private static int _reconciledRun = int.MinValue;
    private static bool _assigned;
    private static FieldInfo _viewIdField, _sceneIdField, _lastRoomIdField;
    private static bool _reserveWarned;
    private static GameObject _holder;

    /// <summary>Views whose ID is decided later (expedition stages built on the way); null = none.</summary>
    internal static Func<PhotonView, bool> Exclude;

    /// <summary>First ID of the block in this scene.</summary>
    internal static int Start { get; private set; } = DefaultStart;

    /// <summary>Views given an ID in this scene.</summary>
    internal static int Count { get; private set; }

    /// <summary>Own views without a counterpart at the host after reconciling; they stay without ID.</summary>
    internal static int Unmatched { get; private set; }

    /// <summary>Views whose ID lies in the overflow pages.</summary>
    internal static int InOverflow { get; private set; }

    /// <summary>FNV-1a over key and ID of every view with an ID, in key order: equal worlds give equal prints.</summary>
    internal static ulong Fingerprint { get; private set; } = Offset;

    /// <summary>The kinds of networked objects with the most views, at most five.</summary>
    internal static IReadOnlyList<(string, int)> TopKinds { get; private set; } = Array.Empty<(string, int)>();

    // ------------------------------------------------------------------ ID space

    /// <summary>The ID of the <paramref name="index"/>-th slot of a block starting at <paramref name="start"/>; 0 beyond the overflow.</summary>
    internal static int IdOf(int start, int index)
    {
        if (index < 0) return 0;
        int inBlock = Math.Max(0, BlockEnd - start + 1);
        if (index < inBlock) return start + index;
        int rest = index - inBlock;
        int page = rest / PageSize;
        if (page >= OverflowPages) return 0;
        return (OverflowFirstActor + page) * IdsPerActor + rest % PageSize + 1;
    }

    /// <summary>How many views a block starting at <paramref name="start"/> can take, overflow included.</summary>
    internal static int CapacityFrom(int start) => Math.Max(0, BlockEnd - start + 1) + OverflowPages * PageSize;

    /// <summary>An ID in one of the overflow pages (1000000001 … 1000099999, sub ID not 0).</summary>
    internal static bool IsOverflowId(int id)
    {
        int actor = id / IdsPerActor;
        return actor >= OverflowFirstActor && actor < OverflowFirstActor + OverflowPages && id % IdsPerActor != 0;
    }

    /// <summary>
    /// Vor Raum-Objekten des Hosts (Gegenstände über Photon): Photons Zähler für Raum-IDs auf
    /// 2500 heben, damit sie unter dem Forge-Block liegen und keine Szenen-ID treffen.
    /// </summary>
    internal static void ReserveRoomRange()
    {
        _lastRoomIdField ??= AccessTools.Field(typeof(PhotonNetwork), "lastUsedViewSubIdStatic");
        if (_lastRoomIdField == null)
        {
            if (!_reserveWarned) NetDiag.Warn("Netz-IDs: Photons Zähler für Raum-IDs nicht gefunden – Raum-Items bekommen IDs, wie Photon sie vergibt.");
            _reserveWarned = true;
            return;
        }
        int last = (int)_lastRoomIdField.GetValue(null);
        if (last < RoomItemFloor - 1) _lastRoomIdField.SetValue(null, RoomItemFloor - 1);
    }

    // ------------------------------------------------------------------ clones

    /// <summary>Has the object PhotonViews, so a copy of it must be prepared before it wakes up?</summary>
    internal static bool NeedsPrepare(GameObject prefab)
        => prefab != null && prefab.GetComponentsInChildren<PhotonView>(true).Length > 0;

    /// <summary>A copy that starts inactive, so none of its components wake up before it is prepared.</summary>
    internal static GameObject InstantiateInactive(GameObject template, Transform parent)
    {
        GameObject copy = UnityEngine.Object.Instantiate(template, Holder().transform, false);
        copy.SetActive(false);
        copy.transform.SetParent(parent, false);
        return copy;
    }

    /// <summary>A copy at a world pose that starts inactive.</summary>
    internal static GameObject InstantiateInactive(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
    {
        GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation, Holder().transform);
        copy.SetActive(false);
        copy.transform.SetParent(parent, true);
        return copy;
    }

    /// <summary>
    /// Eine Kopie vergisst die IDs ihres Originals: sonst trüge sie dessen Szenen-ID, und PUN
    /// zerstört beim Einschalten eines der beiden. Die Felder werden direkt genullt, damit Photon
    /// dabei nicht den View des Originals abmeldet. Die neue ID kommt aus AssignAll/AssignLive.
    /// </summary>
    internal static void PrepareClone(GameObject clone)
    {
        if (clone == null) return;
        foreach (PhotonView v in clone.GetComponentsInChildren<PhotonView>(true))
        {
            Forget(v);
            v.isRuntimeInstantiated = false;
            v.InstantiationId = 0;
        }
    }

    /// <summary>Nur die Optik behalten: alle PhotonViews und was über sie sendet verschwinden.</summary>
    internal static int StripNetworking(GameObject go)
    {
        if (go == null) return 0;
        PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
        foreach (PhotonView v in views) Forget(v);
        // Behaviours that talk through a view go first, since they may require it.
        int removed = RemoveAll(go, c => c is MonoBehaviourPun || c is IPunObservable);
        return removed + RemoveAll(go, c => c is PhotonView);
    }

    /// <summary>Entfernt alle Komponenten unter <paramref name="go"/>, auf die <paramref name="match"/> zutrifft (nie Transforms).</summary>
    internal static int RemoveAll(GameObject go, Func<Component, bool> match)
    {
        if (go == null || match == null) return 0;
        int removed = 0;
        foreach (Component c in go.GetComponentsInChildren<Component>(true))
        {
            if (c == null || c is Transform || !match(c)) continue;
            if (c is PhotonView v) { Forget(v); ByView.Remove(v); }
            UnityEngine.Object.DestroyImmediate(c);
            removed++;
        }
        return removed;
    }

    // ------------------------------------------------------------------ assignment

    /// <summary>Neuer Aufbau: die Vergabe der vorigen Szene gilt nicht mehr.</summary>
    internal static void BeginScene()
    {
        Entries.Clear();
        ByView.Clear();
        _nextIndex = 0;
        _assigned = false;
        _run = int.MinValue;
        _reconciledRun = int.MinValue;
        Start = DefaultStart;
        Refresh();
    }

    /// <summary>
    /// Nach dem Aufbau: jedem Forge-View unter <paramref name="root"/> (Kopien ohne eigene ID, nicht
    /// über Photon erzeugt, nicht ausgenommen) eine ID geben – nach Schlüssel sortiert, ab Start.
    /// </summary>
    internal static void AssignAll(Transform root)
    {
        if (root == null) return;
        // Earlier IDs of this scene are given back, so the whole block is laid out afresh.
        foreach (Entry e in Entries) if (e.View != null && e.Id != 0) Release(e.View);
        Entries.Clear();
        ByView.Clear();
        _nextIndex = 0;
        List<Entry> found = Collect(root, v => Exclude == null || !Exclude(v));
        Place(found);
        _assigned = true;
        _run = SessionState.Room.Run;
        Refresh();
        NetDiag.Info($"Netz-IDs: {Count} Forge-View(s) ab {Start}{(InOverflow > 0 ? $", {InOverflow} im Überlauf" : "")}, fp {Fingerprint:x16}" +
                     (found.Count > Count ? $", {found.Count - Count} ohne Platz" : "") + ".");
        WriteLoadReport(found.Count);
    }

    /// <summary>Die Views einer unterwegs gebauten Etappe <paramref name="stage"/>: hinten an den Block anhängen.</summary>
    internal static int AssignStage(Transform root, int stage, IEnumerable<GameObject> tops)
    {
        var found = new List<Entry>();
        if (tops != null)
            foreach (GameObject top in tops)
                if (top != null) found.AddRange(Collect(top.transform, null));
        int n = Append(found);
        NetDiag.Info($"Netz-IDs: Etappe {stage + 1}: {n} View(s) angehängt (jetzt {Count}).");
        return n;
    }

    /// <summary>Die Views einer eingesetzten Original-Insel für Etappe <paramref name="stage"/>: hinten anhängen.</summary>
    internal static int AssignVanilla(Transform root, int stage)
    {
        if (root == null) return 0;
        int n = Append(Collect(root, null));
        NetDiag.Info($"Netz-IDs: Original-Insel der Etappe {stage + 1}: {n} View(s) angehängt (jetzt {Count}).");
        return n;
    }

    /// <summary>Außerhalb eines Aufbaus entstanden (Editor, Nachladen): die neuen Views hinten anhängen.</summary>
    internal static int AssignLive(GameObject go)
    {
        if (go == null) return 0;
        return Append(Collect(go.transform, null));
    }

    /// <summary>
    /// Der Lauf, zu dem diese Vergabe gehört. Hat die Szene schon vergeben, gilt deren Lauf – ein
    /// inzwischen neuer Abflug im Raum ändert ihn nicht.
    /// </summary>
    internal static int RunForBuild(int run, string what)
    {
        if (!_assigned || _run == int.MinValue || _run == run) return run;
        NetDiag.Info($"{what}: die Netz-IDs gehören zu Lauf {_run}, nicht zu Lauf {run} – es gilt Lauf {_run}.");
        return _run;
    }

    /// <summary>
    /// Nach der Vergabe: der Host legt Lauf, Start, Anzahl und Fingerabdruck in den Raum
    /// (pmf.views); ein Gast ordnet um, falls die Schlüssel des Hosts schon da sind.
    /// </summary>
    internal static void PublishHost(int run)
    {
        if (_assigned) _run = run;
        if (!PhotonNetwork.InRoom) return;
        if (!PhotonNetwork.IsMasterClient || MapResolver.DebugAsClient)
        {
            TryReconcile();
            return;
        }
        if (!_assigned) return;
        string value = string.Join(":", run.ToString(CultureInfo.InvariantCulture), Start.ToString(CultureInfo.InvariantCulture),
            Count.ToString(CultureInfo.InvariantCulture), Fingerprint.ToString("x16", CultureInfo.InvariantCulture));
        SessionState.SetRoom(new Hashtable { { PmfKeys.Views, value } }, null, $"Netz-IDs, Lauf {run}");
    }

    /// <summary>
    /// Host: die Schlüssel aller vergebenen Views in den Raum legen (pmf.vkeys, bei Bedarf in
    /// Teilen pmf.vk1 … pmf.vk15, Anzahl in pmf.vkn): vorn der Lauf, dann je View Schlüssel und ID.
    /// </summary>
    internal static void PublishKeys()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !_assigned) return;
        List<Entry> with = Entries.Where(e => e.Id != 0).ToList();
        int perPart = (PmfKeys.BlobBudgetBytes - RunHeaderBytes) / EntryBytes;
        int parts = Math.Max(1, (with.Count + perPart - 1) / perPart);
        if (parts > PmfKeys.VKeyMaxParts)
        {
            NetDiag.Warn($"Netz-IDs: {with.Count} Schlüssel brauchen {parts} Teile, erlaubt sind {PmfKeys.VKeyMaxParts} – die übrigen fehlen im Raum.");
            parts = PmfKeys.VKeyMaxParts;
        }
        var props = new Hashtable();
        for (int part = 0; part < parts; part++)
        {
            int first = part * perPart, n = Math.Max(0, Math.Min(perPart, with.Count - first));
            var blob = new byte[RunHeaderBytes + n * EntryBytes];
            Write(blob, 0, (uint)_run);
            for (int i = 0; i < n; i++)
            {
                Entry e = with[first + i];
                int at = RunHeaderBytes + i * EntryBytes;
                Write(blob, at, (uint)e.Key);
                Write(blob, at + 4, (uint)(e.Key >> 32));
                Write(blob, at + 8, (uint)e.Id);
            }
            props[PmfKeys.VKeyPart(part)] = blob;
        }
        props[PmfKeys.VKeyParts] = parts;
        SessionState.SetRoom(props, null, $"Netz-ID-Schlüssel, Lauf {_run}");
    }

    /// <summary>
    /// Gast: die eigenen Views über die Schlüssel des Hosts neu zuordnen. Jeder eigene View mit
    /// gleichem Schlüssel bekommt die ID des Hosts; die übrigen bleiben ohne ID.
    /// </summary>
    internal static bool Reconcile(IReadOnlyDictionary<ulong, int> host)
    {
        if (host == null || !_assigned) return false;
        // All own IDs are given back first, so that swapped IDs never collide on the way.
        foreach (Entry e in Entries) if (e.View != null && e.Id != 0) Release(e.View);
        int unmatched = 0;
        foreach (Entry e in Entries)
        {
            e.Id = 0;
            e.Matched = host.TryGetValue(e.Key, out int id);
            if (!e.Matched) { unmatched++; continue; }
            if (e.View == null) continue;
            PhotonView other = PhotonNetwork.GetPhotonView(id);
            if (other != null && other != e.View) continue;
            e.View.ViewID = id;
            e.Id = id;
        }
        Refresh();
        Unmatched = unmatched;
        NetDiag.Info($"Netz-IDs nach den Schlüsseln des Hosts neu zugeordnet: {Count} View(s), {unmatched} ohne Gegenstück, fp {Fingerprint:x16}.");
        return true;
    }

    // ------------------------------------------------------------------ reports

    /// <summary>Some of the entries: key, ID and hierarchy path, in key order.</summary>
    internal static IEnumerable<(ulong, int, string)> Sample(int n)
        => Entries.Take(Math.Max(0, n)).Select(e => (e.Key, e.Id, e.Path)).ToList();

    /// <summary>What the validator checks about the Forge views of a scene.</summary>
    internal sealed class AuditResult
    {
        internal int Start;
        internal int Capacity;
        internal int Candidates;
        internal int Inherited;
        internal int Missing;
        internal int OutsideBlock;
        internal int Foreign;
        internal readonly List<string> InheritedPaths = new List<string>();
        internal readonly List<string> MissingPaths = new List<string>();
        internal readonly List<string> OutsidePaths = new List<string>();
        internal readonly List<string> ForeignPaths = new List<string>();
    }

    /// <summary>
    /// Prüft die Views einer Szene: Kopien mit geerbter Szenen-ID, Forge-Views ohne ID oder außerhalb
    /// von Block und Überlauf, fremde Objekte im Block.
    /// </summary>
    internal static AuditResult Audit(Transform root, PhotonView[] views)
    {
        var r = new AuditResult { Start = Start, Capacity = CapacityFrom(Start) };
        if (views == null) return r;
        var bySceneId = new Dictionary<int, List<PhotonView>>();
        foreach (PhotonView v in views)
        {
            if (v == null) continue;
            if (v.sceneViewId != 0)
            {
                if (!bySceneId.TryGetValue(v.sceneViewId, out var same)) bySceneId[v.sceneViewId] = same = new List<PhotonView>();
                same.Add(v);
            }
            bool ours = ByView.ContainsKey(v) || (root != null && v.transform.IsChildOf(root) && IsCandidate(v));
            int id = v.ViewID;
            bool inBlock = id >= Start && id <= BlockEnd || IsOverflowId(id);
            if (ours)
            {
                if (Exclude != null && id == 0 && Exclude(v)) continue;
                r.Candidates++;
                if (id == 0) Note(ref r.Missing, r.MissingPaths, v);
                else if (!inBlock || PhotonNetwork.GetPhotonView(id) != v) Note(ref r.OutsideBlock, r.OutsidePaths, v);
            }
            else if (id != 0 && inBlock && PhotonNetwork.GetPhotonView(id) == v)
                Note(ref r.Foreign, r.ForeignPaths, v);
        }
        foreach (List<PhotonView> same in bySceneId.Values)
        {
            if (same.Count < 2) continue;
            // The one Photon knows under the scene ID is the original; the others are copies.
            foreach (PhotonView v in same)
                if (PhotonNetwork.GetPhotonView(v.sceneViewId) != v) Note(ref r.Inherited, r.InheritedPaths, v);
        }
        return r;
    }

    /// <summary>The network load recorded by the last build of a map (its cache folder); null without one.</summary>
    internal sealed class LoadReport
    {
        [JsonProperty("views")] public int Views;
        [JsonProperty("unassigned")] public int Unassigned;
        [JsonProperty("top")] public List<KindCount> TopList = new List<KindCount>();
        [JsonIgnore] internal IReadOnlyList<(string, int)> Top => TopList.Select(k => (k.Name, k.Count)).ToList();

        internal sealed class KindCount
        {
            [JsonProperty("name")] public string Name = "";
            [JsonProperty("count")] public int Count;
        }
    }

    internal static LoadReport ReadLoadReport(string mapDir)
    {
        try
        {
            string path = ReportPath(mapDir);
            if (path == null || !File.Exists(path)) return null;
            return JsonConvert.DeserializeObject<LoadReport>(File.ReadAllText(path));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/Net] Netzlast der Karte nicht lesbar: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Ein Hinweis zur Netzlast, oder null, wenn es nichts zu sagen gibt: unter 6000 vernetzten
    /// Objekten und alle mit ID.
    /// </summary>
    internal static string LoadText(int views, int unassigned, IEnumerable<(string, int)> top, bool de)
    {
        if (views < ManyViews && unassigned <= 0) return null;
        string kinds = string.Join(", ", (top ?? Array.Empty<(string, int)>()).Take(3).Select(k => $"{k.Item1} {k.Item2}"));
        var sb = new StringBuilder();
        sb.Append(de ? $"{views} vernetzte Objekte" : $"{views} networked objects");
        if (kinds.Length > 0) sb.Append(de ? $" (am meisten: {kinds})" : $" (most: {kinds})");
        if (views >= ManyViews)
            sb.Append(de ? $" – mehr als {ManyViews}: der Beitritt und das Laden werden langsam, jeder davon kostet Netzverkehr."
                         : $" – more than {ManyViews}: joining and loading get slow, each one costs network traffic.");
        else sb.Append('.');
        if (unassigned > 0)
            sb.Append(de ? $" {unassigned} davon ohne Netz-ID – sie reagieren nur beim, der sie benutzt."
                         : $" {unassigned} of them without a network ID – they only react for whoever uses them.");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ boot

    [PmfBoot(20)]
    internal static void Boot(BootContext ctx)
    {
        SessionState.RoomChanged += changed =>
        {
            if (changed == null || changed.Count == 0) return;
            foreach (object k in changed.Keys)
                if (k is string key && (PmfKeys.IsVKeyBlob(key) || key == PmfKeys.VKeyParts))
                {
                    TryReconcile();
                    return;
                }
        };
    }

    // ------------------------------------------------------------------ internals

    /// <summary>Gast: sind die Schlüssel des Hosts für diesen Lauf vollständig im Raum, danach umordnen (einmal je Lauf).</summary>
    private static void TryReconcile()
    {
        if (!_assigned || !PhotonNetwork.InRoom || (PhotonNetwork.IsMasterClient && !MapResolver.DebugAsClient) || _reconciledRun == _run) return;
        Hashtable props = PhotonNetwork.CurrentRoom?.CustomProperties;
        int parts = PmfProps.Int(props, PmfKeys.VKeyParts, 0);
        if (parts <= 0) return;
        var host = new Dictionary<ulong, int>();
        for (int part = 0; part < parts && part < PmfKeys.VKeyMaxParts; part++)
        {
            if (!(PmfProps.Get(props, PmfKeys.VKeyPart(part)) is byte[] blob) || blob.Length < RunHeaderBytes) return;
            if ((int)Read(blob, 0) != _run) return;
            for (int at = RunHeaderBytes; at + EntryBytes <= blob.Length; at += EntryBytes)
                host[Read(blob, at) | (ulong)Read(blob, at + 4) << 32] = (int)Read(blob, at + 8);
        }
        _reconciledRun = _run;
        Reconcile(host);
    }

    private static bool IsCandidate(PhotonView v)
        => v != null && v.sceneViewId == 0 && !v.isRuntimeInstantiated;

    private static List<Entry> Collect(Transform root, Func<PhotonView, bool> keep)
    {
        var found = new List<Entry>();
        var seen = new Dictionary<ulong, int>();
        foreach (PhotonView v in root.GetComponentsInChildren<PhotonView>(true))
        {
            if (!IsCandidate(v) || ByView.ContainsKey(v) || (keep != null && !keep(v))) continue;
            string path = PathOf(v);
            ulong key = Hash(path);
            // Two views at the same path get their occurrence number into the key.
            if (seen.TryGetValue(key, out int n)) { seen[key] = n + 1; path += "~" + n.ToString(CultureInfo.InvariantCulture); key = Hash(path); }
            else seen[key] = 1;
            found.Add(new Entry { View = v, Key = key, Path = path });
        }
        found.Sort((a, b) => a.Key != b.Key ? a.Key.CompareTo(b.Key) : string.CompareOrdinal(a.Path, b.Path));
        return found;
    }

    private static void Place(List<Entry> found)
    {
        int capacity = CapacityFrom(Start);
        foreach (Entry e in found)
        {
            // IDs already held by another object (a room item, a scene view) are skipped.
            int id = 0;
            while (_nextIndex < capacity)
            {
                int candidate = IdOf(Start, _nextIndex++);
                PhotonView other = PhotonNetwork.GetPhotonView(candidate);
                if (other == null || other == e.View) { id = candidate; break; }
            }
            if (id != 0)
            {
                if (e.View.ViewID != 0) Release(e.View);
                e.View.ViewID = id;
            }
            e.Id = id;
            Entries.Add(e);
            ByView[e.View] = e;
        }
    }

    private static int Append(List<Entry> found)
    {
        if (found.Count == 0) return 0;
        Place(found);
        _assigned = true;
        Refresh();
        return found.Count(e => e.Id != 0);
    }

    private static void Refresh()
    {
        int count = 0, overflow = 0;
        ulong fp = Offset;
        foreach (Entry e in Entries.Where(x => x.Id != 0).OrderBy(x => x.Key).ThenBy(x => x.Path, StringComparer.Ordinal))
        {
            count++;
            if (IsOverflowId(e.Id)) overflow++;
            fp = Mix(fp, e.Key);
            fp = Mix(fp, (ulong)(uint)e.Id);
        }
        Count = count;
        InOverflow = overflow;
        Fingerprint = fp;
        Unmatched = Entries.Count(e => !e.Matched);
        TopKinds = Entries.GroupBy(e => KindOf(e.Path)).Select(g => (g.Key, g.Count()))
            .OrderByDescending(k => k.Item2).ThenBy(k => k.Key, StringComparer.Ordinal).Take(5).ToList();
    }

    private static void WriteLoadReport(int views)
    {
        // Only the host's (or a solo) build of its own map records the load for the editor and the
        // publisher.
        if (!MapResolver.ActsAsHost) return;
        string path = ReportPath(RuntimeGenerator.ActiveMapDir);
        if (path == null) return;
        try
        {
            var report = new LoadReport
            {
                Views = views,
                Unassigned = views - Count,
                TopList = TopKinds.Select(k => new LoadReport.KindCount { Name = k.Item1, Count = k.Item2 }).ToList(),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(report, Formatting.Indented));
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Net] Netzlast der Karte nicht geschrieben: " + e.Message); }
    }

    private static string ReportPath(string mapDir)
    {
        string dir = MapResolver.DirOf(mapDir);
        return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, MapIdentity.CacheDir, ReportFile);
    }

    /// <summary>Zeroes both ID fields without telling Photon, as a copy's IDs belong to its original.</summary>
    private static void Forget(PhotonView v)
    {
        _viewIdField ??= AccessTools.Field(typeof(PhotonView), "viewIdField");
        _sceneIdField ??= AccessTools.Field(typeof(PhotonView), "sceneViewId");
        _viewIdField?.SetValue(v, 0);
        _sceneIdField?.SetValue(v, 0);
    }

    /// <summary>Gives an own ID back to Photon.</summary>
    private static void Release(PhotonView v)
    {
        if (v.ViewID != 0) v.ViewID = 0;
    }

    private static GameObject Holder()
    {
        if (_holder != null) return _holder;
        _holder = new GameObject("LorviNex_InactiveClones");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        return _holder;
    }

    private static string PathOf(Component c)
    {
        var parts = new List<string>();
        for (Transform t = c.transform; t != null; t = t.parent) parts.Add(t.name);
        parts.Reverse();
        // A second view on the same object is told apart by its index there.
        PhotonView[] onObject = c.GetComponents<PhotonView>();
        string path = string.Join("/", parts);
        return onObject.Length > 1 ? path + "#" + Array.IndexOf(onObject, c).ToString(CultureInfo.InvariantCulture) : path;
    }

    private static string KindOf(string path)
    {
        string last = path ?? "";
        int slash = last.LastIndexOf('/');
        if (slash >= 0) last = last.Substring(slash + 1);
        int cut = last.IndexOfAny(new[] { '#', '~', '(' });
        return (cut > 0 ? last.Substring(0, cut) : last).Trim();
    }

    private static void Note(ref int count, List<string> paths, PhotonView v)
    {
        count++;
        if (paths.Count < 5) paths.Add(PathOf(v));
    }

    private static ulong Hash(string s)
    {
        ulong h = Offset;
        foreach (byte b in Encoding.UTF8.GetBytes(s ?? "")) h = (h ^ b) * Prime;
        return h;
    }

    private static ulong Mix(ulong h, ulong value)
    {
        for (int i = 0; i < 8; i++) h = (h ^ (byte)(value >> (i * 8))) * Prime;
        return h;
    }

    private static void Write(byte[] blob, int at, uint value)
    {
        for (int b = 0; b < 4; b++) blob[at + b] = (byte)(value >> (b * 8));
    }

    private static uint Read(byte[] blob, int at)
        => (uint)(blob[at] | blob[at + 1] << 8 | blob[at + 2] << 16 | blob[at + 3] << 24);
}
