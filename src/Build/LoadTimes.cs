using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LorviNex.Format;
using Newtonsoft.Json;

namespace LorviNex.Generation
{
    /// <summary>
    /// Gemessene Ladezeiten je Karte ("Bezeichnung@Revision"): die Dauer jeder Stufe und jeder
    /// Streufläche in Millisekunden und die Gesamtzeit, geglättet über die letzten Läufe. Der
    /// Ladebalken gewichtet seine Stufen damit; die Ladeanzeige schätzt die Restzeit.
    /// Liegt als LorviNex.loadtimes.json im Cache-Ordner.
    /// </summary>
    internal static class LoadTimes
    {
        private const string FileName = "LorviNex.loadtimes.json";
        /// <summary>Maps kept; the least recently recorded go first.</summary>
        private const int MostMaps = 64;
        /// <summary>Share a new measurement gets in the stored value.</summary>
        private const double Keep = 0.6;

        private sealed class Entry
        {
            [JsonProperty("stages")] public Dictionary<string, double> Stages = new(StringComparer.Ordinal);
            [JsonProperty("total")] public double Total = -1d;
            [JsonProperty("at")] public long At;
        }

        private static Dictionary<string, Entry> _all;

        /// <summary>How many recordings were made since the start (a build compares it to see whether it recorded itself).</summary>
        internal static int Records { get; private set; }

        private static string PathOf() => Path.Combine(DataPaths.Cache, FileName);

        private static Dictionary<string, Entry> All()
        {
            if (_all != null) return _all;
            _all = new Dictionary<string, Entry>(StringComparer.Ordinal);
            try
            {
                string path = PathOf();
                if (File.Exists(path))
                    _all = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(path))
                           ?? new Dictionary<string, Entry>(StringComparer.Ordinal);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Forge/Load] Ladezeiten nicht lesbar, beginne neu: " + e.Message);
                _all = new Dictionary<string, Entry>(StringComparer.Ordinal);
            }
            return _all;
        }

        private static void Save()
        {
            var all = All();
            // Only the most recently recorded maps are kept.
            if (all.Count > MostMaps)
            {
                var keys = new List<string>(all.Keys);
                keys.Sort((a, b) => all[a].At.CompareTo(all[b].At));
                for (int i = 0; i < keys.Count - MostMaps; i++) all.Remove(keys[i]);
            }
            string path = PathOf();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(all, Formatting.Indented));
        }

        /// <summary>The key of a map: "id@revision"; empty without a map.</summary>
        internal static string KeyOf(PeakMap map) =>
            map == null ? "" : KeyOf(string.IsNullOrEmpty(map.Id) ? "?" : map.Id, map.Revision);

        internal static string KeyOf(string mapId, int revision) =>
            string.IsNullOrEmpty(mapId) ? "" : mapId + "@" + revision.ToString(CultureInfo.InvariantCulture);

        /// <summary>Stores the stage (or area) times of one run, blended into what earlier runs left.</summary>
        internal static void Record(string key, IEnumerable<(string Stage, double Milliseconds)> times)
        {
            if (string.IsNullOrEmpty(key) || times == null) return;
            var all = All();
            if (!all.TryGetValue(key, out Entry e)) all[key] = e = new Entry();
            foreach (var (stage, ms) in times)
            {
                if (string.IsNullOrEmpty(stage) || double.IsNaN(ms) || double.IsInfinity(ms) || ms < 0d) continue;
                e.Stages[stage] = e.Stages.TryGetValue(stage, out double old) ? old * (1d - Keep) + ms * Keep : ms;
            }
            e.At = DateTime.UtcNow.Ticks;
            Records++;
            Save();
        }

        /// <summary>Stores the whole build time of one run.</summary>
        internal static void RecordTotal(string key, double milliseconds)
        {
            if (string.IsNullOrEmpty(key) || !(milliseconds > 0d) || double.IsInfinity(milliseconds)) return;
            var all = All();
            if (!all.TryGetValue(key, out Entry e)) all[key] = e = new Entry();
            e.Total = e.Total > 0d ? e.Total * (1d - Keep) + milliseconds * Keep : milliseconds;
            e.At = DateTime.UtcNow.Ticks;
            Save();
        }

        /// <summary>The expected build time of a map in ms; −1 when none was measured.</summary>
        internal static double TotalMs(string key) =>
            !string.IsNullOrEmpty(key) && All().TryGetValue(key, out Entry e) && e.Total > 0d ? e.Total : -1d;

        /// <summary>The weight of a stage in the bar: its measured ms, else <paramref name="fallback"/>.</summary>
        internal static float WeightOf(string key, string stage, float fallback)
        {
            if (string.IsNullOrEmpty(key) || stage == null || !All().TryGetValue(key, out Entry e)) return fallback;
            return e.Stages.TryGetValue(stage, out double ms) ? (float)ms : fallback;
        }
    }
}
