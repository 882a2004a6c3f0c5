/*
 * Runs the biome finishing pass in the editor flight and records its outcome. The pass rebuilds
 * the session, retraces all flows and records them, then builds a Record of counts. It also writes
 * a height profile sampled by downward raycasts and hands an orthographic side view to the
 * Screenshotter. The Record is stored as JSON in the map's cache folder. StatusOf later compares
 * that Record's content hash and the presence of the output files against the current map.
 * BiomeRunClock is a MonoBehaviour kept across scene loads that times a run from leaving the start
 * platform until the end campfire is lit, and appends each time to a capped JSON list.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using LorviNex.Bridge;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Die vollständige Rechnung hinter <c>Biom → Fertig rechnen</c>: Abfahrten, Aufzeichnung,
    /// Zählung, und die Dateien, die die Karte nach außen zeigt — vermessen aus dem
    /// Spiel selbst (Höhenprofil längs der Rinne) und eine gerechnete Seitenansicht.
    /// Unter dem Stand steht, welcher Inhalt gerechnet ist; ändert sich der, ist die Karte zu prüfen.
    /// </summary>
    internal static class BiomeFinish
    {
        internal const string ProfileFile = "profile.json";
        internal const string SideFile = "side.png";
        internal const string StatusFile = "biome_finish.json";

        /// <summary>Schritt des Höhenprofils in Metern.</summary>
        private const float ProfileStep = 5f;

        /// <summary>Abstand der Spuren quer zur Rinne, in Karten-Metern.</summary>
        private const float ProfileLane = 10f;

        /// <summary>Der Inhalt, gegen den das gemerkte Ergebnis verglichen wird.</summary>
        private static string Content(PeakMap map)
        {
            // Formats the content hash as lowercase hex padded to 16 digits with the invariant
            // culture. Record.Content holds this string, so any change in the hash makes StatusOf
            // report Stale.
            return ScatterCache.ContentHash(map).ToString("x16", CultureInfo.InvariantCulture);
        }

        private static string StatusPath(string dir)
        {
            // A null dir becomes an empty string, because Path.Combine throws on null; the result
            // is then the relative path cache/biome_finish.json.
            return Path.Combine(dir ?? "", "cache", StatusFile);
        }

        /// <summary>
        /// Das abgelegte Ergebnis, oder null solange keines gerechnet ist.
        /// </summary>
        internal static Record Read(string dir)
        {
            // Any read or parse error is logged as a warning and treated like a missing file, so a
            // corrupt status file yields null and StatusOf reports Never instead of throwing.
            try
            {
                string path = StatusPath(dir);
                if (File.Exists(path))
                {
                    return JsonConvert.DeserializeObject<Record>(File.ReadAllText(path));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Forge/Biom] Fertig-Stand unlesbar: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Was vom gemerkten Ergebnis noch steht. Grundlage für <c>biome alles --wenn-noetig</c>.
        /// </summary>
        internal static State StatusOf(PeakMap map, string dir, out Record rec)
        {
            rec = Read(dir);
            // This is checked before Content(map), which needs a map; a missing record and a
            // missing map both count as Never.
            if (rec == null || map == null)
            {
                return State.Never;
            }
            if (rec.Content != Content(map))
            {
                return State.Stale;
            }
            // A missing scatter cache only matters when the map has scatter areas. A map with zero
            // scatters can still reach Done without the file.
            if (!File.Exists(Path.Combine(dir, "cache", "scatter.pmfc")))
            {
                // Mit Streuung gerechnet, und der Cache liegt nicht wieder am Platz.
                if ((map.Scatters?.Count ?? 0) > 0)
                {
                    return State.Stale;
                }
            }
            // Both outputs are looked for in the map folder itself, not in cache. When no
            // Screenshotter exists, QueueSide writes no side.png, so such a run still reads as
            // Stale here afterwards.
            if (!File.Exists(Path.Combine(dir, ProfileFile)) || !File.Exists(Path.Combine(dir, SideFile)))
            {
                return State.Stale;
            }
            return State.Done;
        }

        /// <summary>
        /// Rechnet die Karte fertig: Abfahrten, Aufzeichnung, Zählung — und die beiden Dateien.
        /// Liefert die Zählung, die geschrieben wird. Schlägt fehl ohne Biom-Karte oder außerhalb des Edit-Flugs.
        /// </summary>
        internal static Record Run()
        {
            // Both preconditions throw InvalidOperationException before any work is done, so a
            // refused call changes nothing on disk.
            PeakMap map = EditorSession.Map;
            string dir = EditorSession.MapDir;
            if (map == null || !map.IsBiome)
            {
                throw new InvalidOperationException("Keine Biom-Karte aktiv.");
            }
            if (LaunchPlan.FlightMode != "edit")
            {
                throw new InvalidOperationException("Fertig rechnen geht nur im Edit-Flug (Editor).");
            }
            // The stopwatch covers the rebuild, retrace, recording, profile and side view, but not
            // the writing of the status file.
            var sw = Stopwatch.StartNew();
            // Rebuild, retrace and recording run before the Record is built, so ScatterCache.Last,
            // ForgeFlow.All and the check findings are read after these steps. Example: 7 searched
            // areas plus 3 replayed gives Recorded 10.
            EditorSession.Rebuild();
            ForgeFlow.RetraceAll();    // Abfahrt → Wasserlauf

            FlowRecording.Record(map, dir);

            ScatterCacheSession scan = ScatterCache.Last;
            // At uses local time in the sortable "s" format, which carries no time zone. Errors
            // counts only findings whose Level is Error. Without a scan, Recorded and Uncacheable
            // are both 0.
            var rec = new Record
            {
                Content = Content(map),
                At = DateTime.Now.ToString("s"),
                Size = map.Biome.Size,
                Areas = map.Scatters?.Count ?? 0,
                Recorded = scan != null ? scan.SearchedAreas + scan.Replayed : 0,
                Uncacheable = scan?.Uncacheable ?? 0,
                Flows = ForgeFlow.All.Count,
                Errors = BiomeCheck.Findings(map).FindAll(delegate(BiomeCheck.Finding f) { return f.Level == BiomeCheck.Level.Error; }).Count
            };

            WriteProfile(map, dir);
            QueueSide(map, dir);

            sw.Stop();
            rec.Ms = sw.ElapsedMilliseconds;
            // The cache folder may not exist yet, so it is created before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(StatusPath(dir)));
            // The status file is written last. If any earlier step throws, the previous record
            // stays in place unchanged.
            File.WriteAllText(StatusPath(dir), JsonConvert.SerializeObject(rec, Formatting.Indented));
            Plugin.Log.LogInfo(
                $"[Forge/Biom] Fertig gerechnet: {rec.Recorded} von {rec.Areas} Flächen aufgezeichnet" +
                (rec.Uncacheable > 0 ? $" ({rec.Uncacheable} nicht aufzeichenbar)" : "") +
                $", {rec.Flows} Wasserläufe, Profil und Seitenansicht, {rec.Ms} ms.");
            return rec;
        }

        // ------------------------------------------------------------------
        // Höhenprofil

        /// <summary>
        /// Der gebaute Boden, von oben gesehen: für jede Reihe des Rasters die höchste Stelle.
        /// Gemessen am Körper selbst, nicht erraten.
        /// </summary>
        internal static Profile WriteProfile(PeakMap map, string dir)
        {
            // An unknown size falls back to a zero box. The loops below then take one row at z 0
            // and one lane at x 0, with a ray from y 50 down 100 m.
            Vector3 box = BiomeRules.Box(map.Biome.Size) ?? Vector3.zero;
            Vector3 start = BiomeRules.Vec(map.Biome.Start?.Pos, BiomeRules.DefaultStart(box));
            Vector3 end = BiomeRules.Vec(map.Biome.End?.Pos, BiomeRules.DefaultEnd(box));

            // Length is the z distance from start to end and Gain is the height difference, each
            // rounded to one decimal. Example: a start z of 20 and an end z of 580 give a Length
            // of 560.
            var prof = new Profile
            {
                Size = map.Biome.Size,
                Box = BiomeRules.Arr(box),
                Start = BiomeRules.Arr(start),
                End = BiomeRules.Arr(end),
                Length = (float)Math.Round(end.z - start.z, 1),
                Gain = (float)Math.Round(end.y - start.y, 1)
            };

            // Syncs transforms so the raycasts see objects moved since the last physics step.
            Physics.SyncTransforms();
            // RaycastNonAlloc fills at most these 32 slots, so any further hits along one ray are
            // not seen.
            var hits = new RaycastHit[32];
            int mask = ForgeMasks.TerrainMapDefault;
            // Rows run every 5 m from z 0 through box.z. The 0.01 tolerance keeps the last row
            // despite float drift; a box.z of 600 gives 121 rows.
            for (float z = 0f; z <= box.z + 0.01f; z += ProfileStep)
            {
                // MinValue marks a row with no usable hit. Lanes run every 10 m across the full
                // width; a width of 350 gives x from -175 to 175, which is 36 lanes.
                float top = float.MinValue;
                // Mehrere Spuren quer, nicht nur die Mitte.
                for (float x = -box.x * 0.5f; x <= box.x * 0.5f + 0.01f; x += ProfileLane)
                {
                    // Each ray starts 50 m above the box top and is box.y plus 100 long, so it
                    // reaches down to y -50. Trigger colliders are ignored.
                    int n = Physics.RaycastNonAlloc(new Vector3(x, box.y + 50f, z), Vector3.down, hits,
                        box.y + 100f, mask, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < n; i++)
                    {
                        Collider col = hits[i].collider;
                        // Hits that are not higher than the current best are skipped, and so are
                        // hits above the box top.
                        if (col == null || hits[i].point.y <= top || hits[i].point.y > box.y)
                        {
                            continue;
                        }
                        // Only colliders under a ForgeTag or a BiomeTemplatePart count. Other
                        // geometry on the mask is ignored.
                        if (col.GetComponentInParent<ForgeTag>() == null && col.GetComponentInParent<BiomeTemplatePart>() == null)
                        {
                            continue;
                        }
                        top = hits[i].point.y;
                    }
                }
                // Multiplying and dividing by ProfileLane, which is 10, rounds to a tenth; for
                // example 123.456 becomes 123.5. A row without a hit stores null, so Top keeps one
                // entry per row.
                prof.Top.Add(top > float.MinValue ? (float?)(Mathf.Round(top * ProfileLane) / ProfileLane) : null);
            }

            File.WriteAllText(Path.Combine(dir, ProfileFile), JsonConvert.SerializeObject(prof, Formatting.Indented));
            return prof;
        }

        // ------------------------------------------------------------------
        // Seitenansicht

        /// <summary>
        /// Die Karte orthografisch von der Seite aufgenommen.
        /// Bildhöhe folgt dem Seitenverhältnis, bei fester Breite von 1024 Pixeln.
        /// </summary>
        private static void QueueSide(PeakMap map, string dir)
        {
            Screenshotter shooter = Screenshotter.Instance;
            if (shooter == null)
            {
                return; // headless: kein Bild
            }
            Vector3 box = BiomeRules.Box(map.Biome.Size) ?? Vector3.zero;
            int w = 1024;
            // The height follows the box's height-to-length ratio at 1024 wide and is clamped to
            // the range 128 to 1024. Example: 1024 times 450 over 600 gives 768.
            int h = Mathf.Clamp(Mathf.RoundToInt(w * box.y / box.z), 128, 1024);
            // The camera point lies 600 m beyond the box's +x side, at mid height and mid length,
            // and looks along -x. The argument box.x plus 1200 equals the distance from that point
            // to 600 m past the far -x side.
            var center = new Vector3(box.x * 0.5f + 600f, box.y * 0.5f, box.z * 0.5f);
            shooter.CaptureOrtho(center, Quaternion.LookRotation(Vector3.left, Vector3.up),
                box.y * 0.5f, box.x + 1200f, w, h, Path.Combine(dir, SideFile));
        }

        // ------------------------------------------------------------------

        internal sealed class Record
        {
            /// <summary>
            /// StatusOf compares this against the current content hash.
            /// </summary>
            [JsonProperty("content")] public string Content;
            [JsonProperty("at")] public string At;
            [JsonProperty("size")] public string Size;
            [JsonProperty("areas")] public int Areas;
            /// <summary>
            /// The sum of searched and replayed areas of the last scan.
            /// </summary>
            [JsonProperty("recorded")] public int Recorded;
            [JsonProperty("uncacheable")] public int Uncacheable;
            [JsonProperty("flows")] public int Flows;
            [JsonProperty("errors")] public int Errors;
            /// <summary>
            /// Elapsed time of the pass, excluding the status file write.
            /// </summary>
            [JsonProperty("ms")] public long Ms;
        }

        internal sealed class Profile
        {
            [JsonProperty("size")] public string Size;
            [JsonProperty("box")] public float[] Box;
            [JsonProperty("start")] public float[] Start;
            [JsonProperty("end")] public float[] End;
            [JsonProperty("length")] public float Length;
            [JsonProperty("gain")] public float Gain;
            /// <summary>
            /// A format tag written into each profile file.
            /// </summary>
            [JsonProperty("format")] public string Format = "peakbiome-profile/1";
            /// <summary>
            /// Stores the row spacing, so entry i of Top lies at z = i times Step.
            /// </summary>
            [JsonProperty("step")] public float Step = ProfileStep;
            [JsonProperty("top")] public System.Collections.Generic.List<float?> Top = new System.Collections.Generic.List<float?>();
        }

        /// <summary>
        /// Never means there is no record or no map. Stale means the content changed or an expected
        /// file is missing. Done means everything matches.
        /// </summary>
        internal enum State { Never, Stale, Done }
    }

    /// <summary>
    /// Die Uhr im Biom-Flug: von der Startplattform bis zum Zielfeuer. Steht im Editor still;
    /// eine neue Vorlage oder eine andere Karte setzt sie zurück.
    /// </summary>
    internal sealed class BiomeRunClock : MonoBehaviour
    {
        /// <summary>
        /// Stored under the map's cache folder.
        /// </summary>
        internal const string FileName = "biome_runs.json";

        /// <summary>
        /// Wie viele Läufe gemerkt bleiben; ältere fallen heraus.
        /// </summary>
        private const int Keep = 20;

        private const float Margin = 2f;

        /// <summary>
        /// Creates a GameObject that survives scene loads and carries the clock. The phase and
        /// timing state are static, while the poll time belongs to the instance.
        /// </summary>
        [PmfBoot(40)]
        internal static void Boot(BootContext ctx)
        {
            var go = new GameObject("LorviNex_BiomeRunClock");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<BiomeRunClock>();
        }

        /// <summary>
        /// The phase name in lowercase, for example "running".
        /// </summary>
        internal static string State { get { return _phase.ToString().ToLowerInvariant(); } }
        /// <summary>
        /// Uses scaled Time.time, so the time scale affects the reading. The value is 0 in every
        /// phase except Running.
        /// </summary>
        internal static float Elapsed { get { return _phase == Phase.Running ? Time.time - _startedAt : 0f; } }

        private static Phase _phase;
        private static string _mapId;
        private static GameObject _root; // die Vorlage dieser Karte — neue Vorlage je Generierung
        private static float _startedAt;

        private void Update()
        {
            // Unscaled time throttles the checks to one every 0.25 s, whatever the time scale.
            if (Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 0.25f;

            PeakMap map = RuntimeGenerator.ActiveMap;
            // Leaving a biome map or the forge session resets to Idle and forgets the root, so the
            // next entry starts fresh.
            if (map == null || !map.IsBiome || !ForgeSession.Active)
            {
                _phase = Phase.Idle;
                _root = null;
                return;
            }
            GameObject root = GameObject.Find(BiomeTemplate.RootName);
            // A new template root, as after regeneration, or a different map id resets the phase.
            // GameObject.Find only returns active objects.
            if (root != _root || map.Id != _mapId)
            {
                _root = root;
                _mapId = map.Id;
                _phase = Phase.Idle;
            }
            // Done holds until such a reset, so a finished run is timed once. Editor mode pauses
            // the clock without changing its phase.
            if (root == null || EditorMode.Active || _phase == Phase.Done)
            {
                return;
            }
            Character ch = Character.localCharacter;
            // With no character or a dead one, the phase is kept and the check waits.
            if (ch == null || ch.data == null || ch.data.dead)
            {
                return;
            }
            switch (_phase)
            {
                // Idle arms only on the start platform. Armed starts the clock at the poll that
                // first finds the player off it, so timing begins on stepping off.
                case Phase.Idle:
                    if (OnStart(map, ch.Center)) { _phase = Phase.Armed; }
                    break;

                case Phase.Armed:
                    if (!OnStart(map, ch.Center)) { _phase = Phase.Running; _startedAt = Time.time; }
                    break;

                case Phase.Running:
                {
                    // Searches the end platform's children, inactive ones included. A lit fire
                    // ends the run with the elapsed scaled time.
                    var fire = BiomeTemplate.Holder("end")?.GetComponentInChildren<Campfire>(true);
                    if (fire != null && fire.Lit)
                    {
                        Finish(map, Time.time - _startedAt);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Steht der Spieler auf der Startplattform: im Rechteck um ihren Anker und knapp darüber.
        /// </summary>
        private static bool OnStart(PeakMap map, Vector3 p)
        {
            Transform anchor = BiomeTemplate.Holder("start");
            if (anchor == null)
            {
                return false;
            }
            Vector3 ap = anchor.position;
            // The check uses world axes around the anchor, not its rotation: within 17 m in x and
            // 14 m in z. For an anchor at y 100, the player's y must lie strictly between 99 and
            // 106.
            const float halfW = 17f;
            const float len = 14f;
            return Mathf.Abs(p.x - ap.x) <= halfW
                && Mathf.Abs(p.z - ap.z) <= len
                && p.y > ap.y - 1f && p.y < ap.y + 6f;
        }

        /// <summary>
        /// Ein gemerkter Lauf.
        /// </summary>
        internal sealed class Run
        {
            [JsonProperty("at")] public string At;
            [JsonProperty("seconds")] public float Seconds;
            [JsonProperty("flight")] public string Flight;
        }

        private static void Finish(PeakMap map, float seconds)
        {
            // Done is set before saving, so a failed save does not trigger Finish again. The log
            // shows m:ss, for example 125.3 s as 2:05.
            _phase = Phase.Done;
            string flight = LaunchPlan.FlightMode;
            Plugin.Log.LogInfo($"[Forge/Biom] Lauf '{map.Id}' von der Startplattform bis zum Zielfeuer: {TimeSpan.FromSeconds(seconds):m\\:ss} ({flight}).");
            try
            {
                string dir = RuntimeGenerator.ActiveMapDir;
                // Without a map folder the run is only logged, not stored.
                if (string.IsNullOrEmpty(dir))
                {
                    return;
                }
                // Read returns an empty list for a missing or unreadable file. A corrupt file is
                // then overwritten with just this run.
                var runs = Read(dir);
                {
                    runs.Add(new Run
                    {
                        At = DateTime.Now.ToString("s"),
                        Seconds = (float)Math.Round(seconds, 1),
                        Flight = flight
                    });
                    // Ausdünnen: die ältesten Läufe fallen heraus.
                    if (runs.Count > Keep)
                    {
                        // Keeps the newest 20 entries; with 21, only index 0 is removed.
                        runs.RemoveRange(0, runs.Count - Keep);
                    }
                    string vp = Path.Combine(dir, "cache");
                    Directory.CreateDirectory(vp);
                    File.WriteAllText(Path.Combine(vp, FileName), JsonConvert.SerializeObject(runs, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Forge/Biom] Laufzeit nicht gespeichert: {ex.Message}");
            }
        }

        /// <summary>
        /// A null mapDir gives a relative path. JSON that deserializes to null also yields an empty
        /// list.
        /// </summary>
        internal static System.Collections.Generic.List<Run> Read(string mapDir)
        {
            try
            {
                string t = Path.Combine(mapDir ?? "", "cache", FileName);
                if (File.Exists(t))
                {
                    return JsonConvert.DeserializeObject<System.Collections.Generic.List<Run>>(File.ReadAllText(t))
                        ?? new System.Collections.Generic.List<Run>();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Forge/Biom] Laufzeiten unlesbar: {ex.Message}");
            }
            return new System.Collections.Generic.List<Run>();
        }

        private enum Phase { Idle, Armed, Running, Done }

        /// <summary>
        /// Starts at 0, so the first Update runs its check right away.
        /// </summary>
        private float _next;
    }
}
