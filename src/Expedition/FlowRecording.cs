using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using UnityEngine;

namespace LorviNex.Expedition;

// Wasserlauf-Aufzeichnung: was je Wasserlauf gerechnet wurde, wird im Edit-Flug gespeichert und
// im Spiel wieder übernommen; die Welt wird nie verändert. Jede Datei trägt den Inhalts-Hash der
// Karte; eine veraltete Datei wird übergangen (dann eben gerechnet).

/// <summary>
/// Speichert und liest die gerechneten Wasserläufe einer Karte (cache/flows.json im Kartenordner).
/// </summary>
internal static class FlowRecording
{
    internal sealed class Rec
    {
        [JsonProperty("key")] public string Key;
        [JsonProperty("end")] public string End;
        [JsonProperty("p")]   public float[] P;
        [JsonProperty("n")]   public float[] N;
        [JsonProperty("f")]   public float[] F;
    }

    private sealed class FileData
    {
        [JsonProperty("content")] public string Content;
        [JsonProperty("format")] public int Format = 1;
        [JsonProperty("flows")] public Dictionary<string, Rec> Flows = new();
    }

    private static Dictionary<int, Rec> _loaded;
    private static string _loadedFor;

    /// <summary>Geladene Aufzeichnung vergessen: die nächste Szene liest ihre Datei neu.</summary>
    internal static void Forget()
    {
        _loaded = null;
        _loadedFor = null;
    }

    private static string FilePath(string dir) => Path.Combine(dir, "cache", "flows.json");

    private static string ContentOf(PeakMap map) =>
        ScatterCache.ContentHash(map).ToString("x16", CultureInfo.InvariantCulture);

    /// <summary>
    /// Die aufgezeichnete Linie dieses Wasserlaufs, wenn ihr Schlüssel noch passt – nie im Edit-Flug
    /// oder Editor. Null → rechnen.
    /// </summary>
    internal static Rec Find(ForgeFlow flow)
    {
        var map = RuntimeGenerator.ActiveMap;
        var dir = RuntimeGenerator.ActiveMapDir;
        if (flow == null || !StageOffsets.Staged(map) || string.IsNullOrEmpty(dir)) return null;
        // Edit flight and editor always compute, since they are what produce the recording.
        if (LaunchPlan.FlightMode == "edit" || EditorMode.Active) return null;
        var tag = flow.GetComponent<ForgeTag>();
        if (tag == null || tag.kind != ForgeTag.Kind.Hazard) return null;
        // Loads at most once per map folder; Forget clears this so the next scene reads the file
        // again.
        if (_loadedFor != dir) Load(map, dir);
        // A stored line is only used when its key still matches the flow's current key; a mismatch
        // for one flow falls back to computing just that flow, while the others stay in use.
        return _loaded != null && _loaded.TryGetValue(tag.index, out var rec) && rec.Key == flow.KeyNow
            ? rec
            : null;
    }

    private static void Load(PeakMap map, string dir)
    {
        // Marked as loaded before reading, so a missing, stale or unreadable file yields an empty
        // table and is not retried on every Find.
        _loadedFor = dir;
        _loaded = new Dictionary<int, Rec>();
        var path = FilePath(dir);
        if (!File.Exists(path)) return;
        try
        {
            var data = JsonConvert.DeserializeObject<FileData>(File.ReadAllText(path));
            if (data?.Flows == null) return;
            // The whole file is ignored when the map's content hash differs, so saved paths never
            // outlive a changed map.
            if (data.Content != ContentOf(map))
            {
                Plugin.Log.LogInfo("[Forge/Expedition] Wasserlauf-Aufzeichnung veraltet (Karteninhalt geändert) – Läufe werden getastet. Einmal im Edit-Flug laden.");
                return;
            }
            foreach (var kv in data.Flows)
                if (int.TryParse(kv.Key, out var i)) _loaded[i] = kv.Value;
            Plugin.Log.LogInfo($"[Forge/Expedition] Wasserlauf-Aufzeichnung: {_loaded.Count} Lauf/Läufe übernommen statt getastet.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/Expedition] Wasserlauf-Aufzeichnung unlesbar: " + e.Message);
        }
    }

    /// <summary>
    /// Nur der Edit-Flug schreibt. Positionen relativ zum Ursprung der Karte.
    /// </summary>
    internal static void Record(PeakMap map, string dir)
    {
        if (!StageOffsets.Staged(map) || string.IsNullOrEmpty(dir)) return;
        if (LaunchPlan.FlightMode != "edit") return;
        var data = new FileData { Content = ContentOf(map) };
        foreach (var flow in ForgeFlow.All)
        {
            // Flows with an empty path are not saved, so play computes them instead.
            if (flow == null || flow.Path.Count == 0) continue;
            var tag = flow.GetComponent<ForgeTag>();
            if (tag == null || tag.kind != ForgeTag.Kind.Hazard) continue;
            // Keyed by the hazard index as an invariant-culture string, matching the int.TryParse
            // in Load.
            data.Flows[tag.index.ToString(CultureInfo.InvariantCulture)] =
                flow.Snapshot(StageOffsets.OriginOf(flow.transform));
        }
        var path = FilePath(dir);
        try
        {
            // With no flows left, an older file is deleted rather than kept with paths for hazards
            // that are gone.
            if (data.Flows.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path); // kein Wasserlauf auf dieser Karte mehr
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = JsonConvert.SerializeObject(data, Formatting.None);
            // An identical file is not rewritten, which avoids needless writes on every edit
            // flight.
            if (File.Exists(path) && File.ReadAllText(path) == text) return;
            File.WriteAllText(path, text);
            Plugin.Log.LogInfo($"[Forge/Expedition] Wasserlauf-Aufzeichnung gespeichert: {data.Flows.Count} Lauf/Läufe ({path}).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/Expedition] Wasserlauf-Aufzeichnung speichern: " + e.Message);
        }
    }
}
