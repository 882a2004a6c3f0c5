/*
 * Exposes editor-bridge endpoints for the online layer: a status snapshot, publishing maps or own
 * content, downloading a workshop entry by id, and cancelling running work. The publish and
 * download endpoints only validate input and start work. The transfers themselves run as
 * coroutines on OnlineRunner or inside MapPublisher, ContentPublisher and MapDownloader, so
 * callers poll online.state to follow progress. A publish check also runs as a coroutine because
 * it first fetches upload limits from the server. The helpers at the bottom turn jobs, refs,
 * progress and API errors into JSON and are reused by every endpoint; Progress, Download, Ref, Err
 * and MapDir are internal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorviNex.Online;
using LorviNex.Net;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Online-Workshop: Karten und eigene Inhalte veröffentlichen, herunterladen,
    /// Status prüfen, laufende Arbeit abbrechen. Veröffentlichen und Herunterladen
    /// laufen asynchron; Fortschritt steht in online.state unter
    /// publish/downloads/current/join (progress.fraction, .speedBps,
    /// .etaSec, .stepDe/.stepEn).
    /// </summary>
    internal static class OnlineBridge
    {
        /// <summary>
        /// Builds the whole snapshot in one synchronous call: session data, the current publish
        /// job, every download job, the current download, the join state from LobbyBridge.Join and
        /// the store root. Fields are null when nothing of that kind exists.
        /// </summary>
        [BridgeMethod("online.state")]
        static void State(JObject p, EditorBridge.Job job)
        {
            var downloads = new JArray();
            // MapDownloader.Jobs is not filtered here, so finished, failed and cancelled downloads
            // stay in the list; only Cancel filters them.
            foreach (var dj in MapDownloader.Jobs) downloads.Add(Download(dj));
            job.Complete(new JObject
            {
                ["runner"] = OnlineRunner.Instance != null,
                ["session"] = new JObject
                {
                    ["valid"] = PmfSession.Valid,
                    ["steamId"] = PmfSession.SteamId,
                    ["level"] = PmfSession.Level,
                    ["name"] = PmfSession.PersonaName,
                    ["lastError"] = Err(PmfSession.LastError),
                },
                ["publish"] = Publish(MapPublisher.Current),
                ["downloads"] = downloads,
                ["current"] = MapDownloader.Current != null ? Download(MapDownloader.Current) : null,
                ["join"] = LobbyBridge.Join(),
                ["store"] = new JObject
                {
                    ["netRoot"] = MapStore.NetRoot,
                },
            });
        }

        /// <summary>
        /// Completes as soon as work has started, not when it ends. With checkOnly it instead hands
        /// the job to CheckRoutine, which completes it once the check is done.
        /// </summary>
        [BridgeMethod("online.publish")]
        static void DoPublish(JObject p, EditorBridge.Job job)
        {
            // Both the check coroutine and the publish need the runner, so nothing is started
            // without it.
            if (OnlineRunner.Instance == null) { job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt)."); return; }

            // kind: neben Karten gehen auch eigene 3D-Assets / Items /
            // Gegner-Pakete auf den Server; biome gilt als map.
            string kind = (p.Value<string>("kind") ?? (p["asset"] != null ? "asset" : p["item"] != null ? "item" : p["npc"] != null ? "npc" : "map"))
                .Trim().ToLowerInvariant();
            // Kind is inferred from whichever payload key is present when "kind" is missing, then
            // trimmed and lowercased. For example, {"item":"sword"} gives "item", and " Biome"
            // becomes "map".
            if (kind == "biome") kind = "map";
            if (kind != "map" && kind != "asset" && kind != "item" && kind != "npc")
            { job.Fail("kind muss map, biome, asset, item oder npc sein."); return; }

            string dir;
            if (kind == "map")
            {
                // An empty or missing "map" means the map loaded in the editor; see MapDir.
                dir = MapDir(p.Value<string>("map"));
                if (dir == null) { job.Fail("Karte nicht gefunden: " + (p.Value<string>("map") ?? "(geladene Karte)") + "."); return; }
            }
            else
            {
                // The id comes from "id" or from the key named after the kind, e.g.
                // {"kind":"npc","npc":"wolf"} yields "wolf".
                string id = (p.Value<string>("id") ?? p.Value<string>(kind) ?? "").Trim();
                if (id.Length == 0)
                { job.Fail("id fehlt (eigenes " + (kind == "asset" ? "3D-Asset, siehe workshop.list" : kind == "npc" ? "Gegner-Paket, siehe npc.library" : "Item, siehe items.list") + ")."); return; }
                // OwnDir returns null when no own entry with that id exists; the message tells the
                // user that downloaded and map entries cannot be published.
                dir = ContentPublisher.OwnDir(kind, id);
                if (dir == null)
                { job.Fail((kind == "asset" ? "Eigenes 3D-Asset" : kind == "npc" ? "Eigenes Gegner-Paket" : "Eigenes Item") + " nicht gefunden: " + id + " (heruntergeladene und Karten-Einträge lassen sich nicht veröffentlichen)."); return; }
            }

            // The check branch comes before the running-publish guard, so a check can run while a
            // publish is still in progress.
            if (p.Value<bool?>("checkOnly") == true)
            {
                OnlineRunner.Run(CheckRoutine(kind, dir, job));
                return;
            }

            var cur = MapPublisher.Current;
            // The guard looks at MapPublisher.Current for every kind, content included.
            if (cur != null && cur.Running) { job.Fail("Veröffentlichen läuft schon (online.cancel what:publish)."); return; }
            // Visibility is case-sensitive: only the exact string "unlisted" is kept, so
            // "Unlisted" or any other value becomes public.
            var meta = new PublishMeta
            {
                Title = p.Value<string>("title") ?? "",
                Description = p.Value<string>("description") ?? "",
                // public|unlisted
                Visibility = ((p.Value<string>("visibility") ?? "public") == "unlisted") ? "unlisted" : "public",
                License = p.Value<string>("license") ?? "",
                Changelog = p.Value<string>("changelog") ?? "",
            };
            // Tags are read only when they form a JSON array; null or blank entries are dropped.
            if (p["tags"] is JArray tags) meta.Tags = tags.Select(t => (string)t).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            // Optimize defaults to true and applies to maps and to content models; downscale is
            // passed only for content and also defaults to true.
            bool optimize = p.Value<bool?>("optimize") ?? true;
            PublishJob pj = kind == "map"
                ? MapPublisher.Publish(dir, meta, true, optimize)
                : ContentPublisher.Publish(kind, dir, meta,
                    downscale: p.Value<bool?>("downscale") ?? true,
                    optimizeModels: optimize);
            // The reply carries the first Publish snapshot; later stages appear under "publish" in
            // online.state.
            job.Complete(new JObject
            {
                ["started"] = true,
                ["kind"] = kind,
                ["mapDir"] = dir,
                ["publish"] = Publish(pj),
                ["hint"] = "Fortschritt mit online.state (publish).",
            });
        }

        /// <summary>
        /// Fetches upload limits, runs the kind-specific check and completes the job with the
        /// report. The fetch sits outside the try block because C# forbids yield return inside a
        /// try that has a catch. Exceptions raised by the check or by building the report fail the
        /// job.
        /// </summary>
        static IEnumerator CheckRoutine(string kind, string dir, EditorBridge.Job job)
        {
            UploadLimits limits = null; ApiError err = null;
            // The callbacks write into the locals, which are filled in once the fetch coroutine
            // has finished.
            yield return MapPublisher.FetchLimits(l => limits = l, e => err = e);
            try
            {
                // If the fetch produced no limits, the checks use UploadLimits.Defaults;
                // "fromServer" is set from err alone.
                UploadLimits lim = limits ?? UploadLimits.Defaults;
                var c = kind == "map"
                    ? MapPublisher.Check(dir, lim)
                    : ContentPublisher.Check(kind, dir, lim);
                JObject pkg = null;
                if (kind != "map")
                {
                    var src = ContentPublisher.Source(kind, dir);
                    // The target id is the one already linked to this folder by an earlier
                    // publish, otherwise the source's desired id. For the file list, a null target
                    // falls back to the local id.
                    string target = MapPublisher.ReadLink(dir)?.Id ?? src.DesiredId;
                    // item.json is always listed first; each packaged file follows as "path ←
                    // source name", e.g. "models/a.glb ← rock.glb".
                    var files = new JArray { "item.json" };
                    foreach ((string rel, FileInfo file) in ContentPublisher.PackageFiles(kind, dir, target ?? src.LocalId, null))
                        files.Add(rel + " ← " + file.Name);
                    pkg = new JObject
                    {
                        ["targetId"] = target,
                        ["localId"] = src.LocalId,
                        ["title"] = src.Title,
                        ["files"] = files,
                    };
                }
                // Problems and notes carry German and English text side by side, matching the
                // stepDe/stepEn fields of the progress objects.
                var problems = new JArray();
                foreach (var pr in c.Problems)
                    problems.Add(new JObject { ["code"] = pr.code, ["de"] = pr.de, ["en"] = pr.en });
                var over = new JArray();
                foreach (var t in c.OversizeTextures)
                    over.Add(new JObject { ["file"] = t.rel, ["width"] = t.w, ["height"] = t.h });
                var notes = new JArray();
                foreach (var n in c.Notes)
                    notes.Add(new JObject { ["de"] = n.de, ["en"] = n.en });
                var unopt = new JArray();
                foreach (var u in c.UnoptimizedModels)
                    unopt.Add(new JObject { ["file"] = u.rel, ["why"] = u.why, ["bytes"] = u.bytes });
                var use = lim;
                // downscaleTargetPx is always reported as 2048, whatever the fetched texture limit
                // is.
                job.Complete(new JObject
                {
                    ["ok"] = c.Ok,
                    ["mapDir"] = dir,
                    ["files"] = c.FileCount,
                    ["unpackedBytes"] = c.UnpackedBytes,
                    ["packedEstimate"] = c.PackedEstimate,
                    ["largestFile"] = c.LargestFile,
                    ["largestFileBytes"] = c.LargestFileBytes,
                    ["problems"] = problems,
                    ["oversizeTextures"] = over,
                    ["downscaleTargetPx"] = 2048,
                    ["unoptimizedModels"] = unopt,
                    ["notes"] = notes,
                    ["limits"] = new JObject
                    {
                        ["maxPackedBytes"] = use.MaxPackedBytes,
                        ["maxUnpackedBytes"] = use.MaxUnpackedBytes,
                        ["maxFileBytes"] = use.MaxFileBytes,
                        ["maxTexturePx"] = use.MaxTexturePx,
                        ["maxModelTriangles"] = use.MaxModelTriangles,
                        ["quotaBytes"] = use.QuotaBytes,
                        ["quotaUsedBytes"] = use.QuotaUsedBytes,
                        ["dailyBytes"] = use.DailyBytes,
                        ["dailyUsedBytes"] = use.DailyUsedBytes,
                        ["fromServer"] = err == null,
                    },
                    ["limitsError"] = Err(err),
                    ["link"] = Link(MapPublisher.ReadLink(dir)),
                    ["kind"] = kind,
                    ["package"] = pkg,
                });
            }
            catch (Exception ex) { job.Fail("Prüfung fehlgeschlagen: " + ex.Message); }
        }

        /// <summary>
        /// Completes from DownloadRoutine, not here. Unlike publish, kind is neither trimmed nor
        /// lowercased, and "biome" is kept, so it ends up in the manifest URL as "/biomes/".
        /// </summary>
        [BridgeMethod("online.download")]
        static void DoDownload(JObject p, EditorBridge.Job job)
        {
            if (OnlineRunner.Instance == null) { job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt)."); return; }
            string id = (p.Value<string>("id") ?? "").Trim();
            if (id.Length == 0) { job.Fail("id fehlt (Workshop-Id der Karte, z. B. aus lobby.list oder dem Workshop)."); return; }
            string kind = p.Value<string>("kind") ?? "map";
            if (kind != "map" && kind != "biome" && kind != "asset" && kind != "item" && kind != "npc")
            { job.Fail("kind muss map, biome, asset, item oder npc sein."); return; }
            // A rev of 0 or below requests the latest revision.
            int rev = p.Value<int?>("rev") ?? 0;
            bool noLocal = p.Value<bool?>("noLocal") == true;
            OnlineRunner.Run(DownloadRoutine(id, kind, rev, noLocal, job));
        }

        static IEnumerator DownloadRoutine(string id, string kind, int rev, bool noLocal, EditorBridge.Job job)
        {
            // Revisions-Manifest holen, dann den Download mit einem
            // vollständigen MapRef anstoßen.
            string sub = "/" + kind + "s/" + Uri.EscapeDataString(id) + "/revisions/" + (rev > 0 ? rev.ToString() : "latest") + "/manifest";
            Manifest mf = null; ApiError err = null;
            yield return PmfApi.Get<Manifest>(sub, r => mf = r, e => err = e);
            // A failed or empty manifest completes the job with started false and a structured
            // error instead of failing it. When no ApiError exists, a local "bad_manifest" error
            // is used.
            if (err != null || mf == null)
            { job.Complete(new JObject { ["started"] = false, ["error"] = Err(err ?? ApiError.Local("bad_manifest", "Leeres Manifest")) }); yield break; }
            // When the manifest leaves the id, title or visibility empty, they fall back to the
            // requested id, that id as title, and "public".
            var reference = new MapRef
            {
                Id = string.IsNullOrEmpty(mf.Id) ? id : mf.Id,
                Kind = kind,
                Rev = mf.Rev,
                Pkg = mf.Sha ?? "",
                Cid = mf.Cid ?? "",
                Size = mf.TotalSize,
                Files = mf.Files?.Count ?? 0,
                Title = string.IsNullOrEmpty(mf.Title) ? id : mf.Title,
                Visibility = string.IsNullOrEmpty(mf.Visibility) ? "public" : mf.Visibility,
            };
            // Checked before Ensure, by content id; an empty Cid always counts as not local.
            bool already = !string.IsNullOrEmpty(reference.Cid) && MapStore.Has(reference.Cid);
            // Ensure may return null, which is reported as started false. NoLocal is set only on a
            // job that exists.
            var dj = MapDownloader.Ensure(reference);
            if (dj != null && noLocal) dj.NoLocal = true;
            job.Complete(new JObject
            {
                ["started"] = dj != null,
                ["alreadyLocal"] = already,
                ["ref"] = Ref(reference),
                ["download"] = dj != null ? Download(dj) : null,
                ["hint"] = already
                    ? "Revision liegt schon lokal (MapStore)."
                    : "Fortschritt mit online.state (downloads/current).",
            });
        }

        /// <summary>
        /// "what" picks publish, download, join or all, and defaults to all; any other value
        /// cancels nothing and returns "Nichts lief". Cancelling only requests a stop; online.state
        /// shows the final state.
        /// </summary>
        [BridgeMethod("online.cancel")]
        static void Cancel(JObject p, EditorBridge.Job job)
        {
            string what = p.Value<string>("what") ?? "all";
            var did = new JArray();
            if (what == "publish" || what == "all")
            {
                var pj = MapPublisher.Current;
                if (pj != null && pj.Running) { MapPublisher.Cancel(pj); did.Add("publish"); }
            }
            if (what == "download" || what == "all")
            {
                // Only unfinished downloads are cancelled. Each is reported as "download:<id>",
                // with an empty id when the job has no Ref.
                foreach (var dj in MapDownloader.Jobs.Where(j => !j.Finished))
                {
                    MapDownloader.Cancel(dj);
                    did.Add("download:" + dj.Ref?.Id);
                }
            }
            if (what == "join" || what == "all")
            {
                // Join is cancelled only while it is in an active stage, so idle, failed or
                // cancelled flows are left alone.
                if (JoinFlow.Stage != JoinStage.Idle && JoinFlow.Stage != JoinStage.Failed && JoinFlow.Stage != JoinStage.Canceled)
                { JoinFlow.Cancel(); did.Add("join"); }
            }
            job.Complete(new JObject
            {
                ["canceled"] = did,
                ["note"] = did.Count == 0 ? "Nichts lief." : "Abbruch angefordert – Endzustand mit online.state.",
            });
        }

        // ---- Serialisierung -------------------------------------------------

        internal static JObject Progress(TransferProgress t)
        {
            // Returns null for a missing progress object, so jobs without progress serialize with
            // "progress": null.
            if (t == null) return null;
            // Fraction is rounded to four places, e.g. 0.123456 becomes 0.1235; a negative ETA
            // becomes null. elapsedSec is measured against the current time on each call.
            return new JObject
            {
                ["kind"] = t.Kind.ToString(),
                ["stepDe"] = t.StepDe,
                ["stepEn"] = t.StepEn,
                ["file"] = t.CurrentFile,
                ["fileSize"] = t.CurrentFileSize,
                ["bytesDone"] = t.BytesDone,
                ["bytesTotal"] = t.BytesTotal,
                ["bytesSkipped"] = t.BytesSkipped,
                ["filesDone"] = t.FilesDone,
                ["filesTotal"] = t.FilesTotal,
                ["filesSkipped"] = t.FilesSkipped,
                ["fraction"] = Math.Round(t.Fraction01, 4),
                ["speedBps"] = Math.Round(t.SpeedBps),
                ["etaSec"] = t.EtaSeconds < 0 ? (JToken)null : Math.Round(t.EtaSeconds, 1),
                ["done"] = t.Done,
                ["failed"] = t.Failed,
                ["canceled"] = t.Canceled,
                ["errorCode"] = t.ErrorCode,
                ["errorDe"] = t.ErrorDe,
                ["errorEn"] = t.ErrorEn,
                ["elapsedSec"] = Math.Round((DateTime.UtcNow - t.StartedUtc).TotalSeconds, 1),
            };
        }

        internal static JObject Download(DownloadJob d)
        {
            // Returns null for a missing job, so the "current" and "download" fields can pass it
            // straight through.
            if (d == null) return null;
            return new JObject
            {
                ["ref"] = Ref(d.Ref),
                ["state"] = d.State.ToString(),
                ["finished"] = d.Finished,
                ["error"] = d.Error,
                ["installedDir"] = d.InstalledDir,
                ["cancelRequested"] = d.CancelRequested,
                ["progress"] = Progress(d.Progress),
            };
        }

        static JObject Publish(PublishJob j)
        {
            // A null Warnings list is serialized as an empty array, so clients always receive an
            // array.
            if (j == null) return null;
            return new JObject
            {
                ["stage"] = j.Stage.ToString(),
                ["running"] = j.Running,
                ["mapDir"] = j.MapDir,
                ["kind"] = j.Kind,
                ["visibility"] = j.Visibility,
                ["errorCode"] = j.ErrorCode,
                ["server"] = j.ServerReply,
                ["duplicate"] = j.Duplicate,
                ["error"] = j.Error,
                ["warnings"] = new JArray(j.Warnings ?? new List<string>()),
                ["result"] = Ref(j.Result),
                ["progress"] = Progress(j.Progress),
            };
        }

        internal static JObject Ref(MapRef r)
        {
            // "local" is worked out at serialization time from the store, so the same ref can show
            // false before a download and true after it. Stages are sent only for expeditions.
            if (r == null) return null;
            return new JObject
            {
                ["id"] = r.Id,
                ["kind"] = r.Kind,
                ["rev"] = r.Rev,
                ["title"] = r.Title,
                ["author"] = r.Author,
                ["visibility"] = r.Visibility,
                ["cid"] = r.Cid,
                ["pkg"] = r.Pkg,
                ["size"] = r.Size,
                ["files"] = r.Files,
                ["local"] = !string.IsNullOrEmpty(r.Cid) && MapStore.Has(r.Cid),
                ["stages"] = r.IsExpedition ? (JToken)r.Stages : null,
            };
        }

        static JObject Link(OnlineLink l)
        {
            // Serializes every public member of the link via JObject.FromObject.
            return l == null ? null : JObject.FromObject(l);
        }

        internal static JObject Err(ApiError e)
        {
            // Any exception from Describe is swallowed, which leaves the German and English texts
            // as empty strings while the raw status, code and message are still returned.
            if (e == null) return null;
            string de = "", en = "";
            try { PmfApi.Describe(e, out de, out en); } catch { }
            return new JObject
            {
                ["status"] = e.Status,
                ["code"] = e.Code,
                ["message"] = e.Message,
                ["retryAfterSec"] = e.RetryAfterSec,
                ["de"] = de,
                ["en"] = en,
            };
        }

        /// <summary>Kartenordner: leer = geladene Karte,
        /// sonst absoluter Ordner oder relativ zu MapStore.MapsRoot.</summary>
        internal static string MapDir(string map)
        {
            // Empty input means the editor's loaded map, returned only if that folder exists.
            if (string.IsNullOrWhiteSpace(map))
            {
                string s = LorviNex.Editor.EditorSession.MapDir;
                return string.IsNullOrEmpty(s) || !Directory.Exists(s) ? null : s;
            }
            // A rooted path is used as given; a relative one, e.g. "forest", is looked up as
            // MapsRoot/forest. Invalid path characters throw inside the try and yield null, as a
            // missing folder does.
            try
            {
                if (Path.IsPathRooted(map)) return Directory.Exists(map) ? map : null;
                string d = Path.Combine(MapStore.MapsRoot, map);
                return Directory.Exists(d) ? d : null;
            }
            catch { return null; }
        }
    }
}
