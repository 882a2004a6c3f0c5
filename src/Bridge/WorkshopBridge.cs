using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Build.Models.Optimize;
using LorviNex.Editor;
using LorviNex.Online;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Der Workshop als Fernbedienung (workshop.*): dieselben Listen, die den Tab füllen, plus Veröffentlichen,
    /// Pflegen und Optimieren. Was Dateien im Assets-Ordner ändert, meldet das danach der Bausteinliste
    /// (WorkshopPanel.OnAssetsChanged).
    /// </summary>
    internal static class WorkshopBridge
    {
        internal static void List(JObject p, EditorBridge.Job job)
        {
            WorkshopAssets.Reload();
            var search = (string)p.Value<string>("search") ?? "";
            var items = WorkshopAssets.Items.Where(i => search.Length == 0
                || i.Title.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || i.Id.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || i.Tags.Any(t => t.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
            job.Complete(new JObject
            {
                ["folder"] = WorkshopAssets.Root,
                ["uploadFolder"] = WorkshopAssets.UploadDir,
                ["categories"] = new JArray(WorkshopPanel.AssetCategories),
                ["items"] = new JArray(items.Select(Info)),
                ["candidates"] = new JArray(WorkshopAssets.Candidates().Select(c => new JObject
                {
                    ["source"] = c.Source, ["kind"] = c.Kind, ["models"] = c.Models.Count, ["textures"] = c.Textures.Count,
                    ["bytes"] = c.Bytes, ["first"] = c.Model, ["busy"] = c.Busy, ["error"] = c.Error
                })),
                ["blender"] = BlenderTool.Find(),
                ["creditsFile"] = WorkshopAssets.CreditsFile,
                ["missingOrigin"] = new JArray(WorkshopAssets.Items.Where(i => !i.OriginOk).Select(i => (object)i.Id)),
                ["licenses"] = new JArray(AssetOrigin.Licenses.Select(l => (object)l.Key)),
                ["hint"] = "Abonnierte Assets stehen im Editor als Baustein 'prefab' (model:<id>) bereit – nach dem Abonnieren einmal editor.reloadAssets bzw. im Editor „Neu laden“. Assets in 'missingOrigin' brauchen noch eine Herkunft (workshop.update mit origin)."
            });
        }

        internal static JObject Info(WorkshopAssets.Item i) => new JObject
        {
            ["id"] = i.Id,
            ["title"] = i.Title,
            ["author"] = i.Author,
            ["creator"] = i.Creator,
            ["origin"] = i.Origin?.ToJson(i.Title),
            ["originComplete"] = i.OriginOk,
            ["category"] = i.Category,
            ["tags"] = new JArray(i.Tags),
            ["description"] = i.Description,
            ["prefab"] = i.Prefab,
            ["file"] = i.File,
            ["format"] = i.Ext,
            ["subscribed"] = i.Subscribed,
            ["mine"] = i.Mine,
            ["votes"] = i.VoteCount,
            ["average"] = Math.Round(i.Average, 2),
            ["size"] = new JArray(Math.Round(i.Size.x, 2), Math.Round(i.Size.y, 2), Math.Round(i.Size.z, 2)),
            ["vertices"] = i.Data.Vertices,
            ["triangles"] = i.Data.Triangles,
            ["materials"] = i.Data.Materials,
            ["bytes"] = i.Bytes,
            ["usedIn"] = new JArray(i.UsedIn),
            ["thumbnail"] = i.Thumb != null || i.ThumbStamp != 0,
            ["revision"] = i.Data.Revision,
            ["error"] = i.LoadError
        };

        private static WorkshopAssets.Item Require(JObject p)
        {
            var id = p.Value<string>("id") ?? throw new ArgumentException("Parameter 'id' fehlt.");
            if (WorkshopAssets.Items.Count == 0) WorkshopAssets.Reload();
            return WorkshopAssets.Find(id) ?? throw new ArgumentException($"Asset '{id}' unbekannt – workshop.list zeigt alle.");
        }

        private static List<string> Tags(JObject p)
        {
            // Akzeptiert ein Array oder denselben "tag1, tag2"-String wie die Leiste.
            if (p["tags"] is JArray a)
                return a.Select(t => (string)t).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
            return WorkshopPanel.ParseTags(p.Value<string>("tags"));
        }

        /// <summary>
        /// Ein Modell, einen Ordner oder ein ZIP als Asset einstellen. `model` wählt eine einzelne Datei darin;
        /// mit `models` legt jedes genannte Modell sein eigenes Item an (Vorschaubilder rendern nacheinander).
        /// Ohne vollständige Herkunft (`origin`) gibt es einen Fehler mit dem erkannten Vorschlag.
        /// </summary>
        internal static void Publish(JObject p, EditorBridge.Job job)
        {
            var file = p.Value<string>("file") ?? throw new ArgumentException("Parameter 'file' fehlt (Pfad zu Modell, Ordner oder ZIP).");
            if (WorkshopAssets.Items.Count == 0) WorkshopAssets.Reload();
            var origin = AssetOrigin.FromJson(p["origin"]);
            if (origin == null || !origin.Complete)
            {
                // Lücken werden gesagt, nicht geraten: die Erkennung schlägt einen Vorschlag vor; alles andere muss von Hand.
                var set = ImportSet.FromPath(file);
                if (set.Pending != null) { try { set.Pending.Wait(); } catch { } set.Poll(); }
                var proposed = AssetOrigin.Detect(set.Root, set.Model, out var proposedBy);
                WorkshopAssets.CheckOrigin(origin, out var gap);
                throw new ArgumentException($"{gap} Parameter 'origin' = {{kind: self|ai|download, creator, tool (bei ai), source (bei download), license ({string.Join(", ", AssetOrigin.Licenses.Select(l => l.Key))} oder freier Text), credit?}}." +
                    (proposed != null ? $" Vorschlag aus {proposedBy}: {proposed.ToJson("").ToString(Newtonsoft.Json.Formatting.None)} – bitte prüfen und mitschicken." : ""));
            }
            var many = p["models"] as JArray;
            if (many != null)
            {
                var ok = new JArray();
                var failed = new JArray();
                foreach (var rel in many.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    var item = WorkshopAssets.Publish(file, WorkshopAssets.PrettyTitle(Path.GetFileNameWithoutExtension(rel)),
                        p.Value<string>("description"), p.Value<string>("category"), Tags(p),
                        p.Value<bool?>("subscribe") ?? true, origin, out var err, rel);
                    if (item != null) { ok.Add(Info(item)); WorkshopPanel.Instance?.QueueThumb(item); }
                    else failed.Add(new JObject { ["model"] = rel, ["error"] = err });
                }
                WorkshopPanel.Instance?.OnAssetsChanged();
                job.Complete(new JObject
                {
                    ["published"] = ok,
                    ["failed"] = failed,
                    ["hint"] = "Vorschaubilder rendern nacheinander, solange der Workshop offen ist."
                });
                return;
            }
            var single = WorkshopAssets.Publish(file,
                p.Value<string>("title"), p.Value<string>("description"), p.Value<string>("category"), Tags(p),
                p.Value<bool?>("subscribe") ?? true, origin, out var msg, p.Value<string>("model"));
            if (single == null) throw new InvalidOperationException(msg);
            WorkshopPanel.Instance?.OnAssetsChanged();
            // Vorschaubild + Kenndaten im laufenden Betrachter erzeugen;
            // ohne Betrachter lässt sich ein Bild nachholen (workshop.thumbnail).
            var viewer = AssetViewer.Instance;
            if (viewer == null)
            {
                job.Complete(new JObject
                {
                    ["item"] = Info(single),
                    ["thumbnail"] = false,
                    ["hint"] = "Kein Betrachter aktiv – Vorschaubild fehlt (workshop.thumbnail später)."
                });
                return;
            }
            // Erst das Modell zeigen und seine Kenndaten übernehmen, dann das Vorschaubild knipsen.
            var model = viewer.Show(single.File);
            if (model != null && model.Error == null)
                WorkshopAssets.SetStats(single, model.Vertices, model.Triangles, model.Materials, model.Bounds.size);
            viewer.Snapshot(single.File, tex =>
            {
                if (tex != null) WorkshopAssets.SaveThumb(single, tex);
                job.Complete(new JObject
                {
                    ["item"] = Info(single),
                    ["thumbnail"] = tex != null,
                    ["warnings"] = new JArray(model?.Warnings ?? new List<string>())
                });
            });
        }

        /// <summary>Vorschaubild für ein Workshop-Asset neu rendern.</summary>
        internal static void Thumbnail(JObject p, EditorBridge.Job job)
        {
            var w = Require(p);
            var viewer = AssetViewer.Instance ?? throw new InvalidOperationException("Kein 3D-Betrachter aktiv (erst den Workshop einmal öffnen).");
            // Das Bild lebt im Ordner des Assets (thumb.png).
            viewer.Snapshot(w.File, tex =>
            {
                if (tex == null) { job.Fail("Vorschaubild ließ sich nicht rendern (Modell lädt nicht?)."); return; }
                WorkshopAssets.SaveThumb(w, tex);
                job.Complete(new JObject { ["id"] = w.Id, ["file"] = Path.Combine(w.Dir, "thumb.png") });
            });
        }

        /// <summary>Abonnieren/abbestellen. Im Editor erscheint der Baustein nach einem Reload.</summary>
        internal static void Subscribe(JObject p, EditorBridge.Job job)
        {
            var w = Require(p);
            WorkshopAssets.SetSubscribed(w, p.Value<bool?>("on") ?? true);
            job.Complete(new JObject
            {
                ["id"] = w.Id,
                ["subscribed"] = w.Subscribed,
                ["prefab"] = w.Prefab,
                ["hint"] = "Im laufenden Editor erst nach „Neu laden“ (Bausteine › Eigene Assets & Modelle) bzw. beim nächsten Kartenaufbau sichtbar."
            });
        }

        /// <summary>Asset in den models-Ordner einer Karte kopieren.</summary>
        internal static void UseInMap(JObject p, EditorBridge.Job job)
        {
            var w = Require(p);
            var map = p.Value<string>("map") ?? throw new ArgumentException("Parameter 'map' fehlt (Karten-Id).");
            if (!WorkshopAssets.UseInMap(w, map, out var msg)) throw new InvalidOperationException(msg);
            job.Complete(new JObject
            {
                ["id"] = w.Id,
                ["map"] = map,
                ["prefab"] = w.Prefab,
                ["copiedTo"] = Path.Combine(EditorSession.MapsRoot(), map, "models")
            });
        }

        /// <summary>Titel, Beschreibung, Kategorie, Tags und Herkunft eines Assets ändern.</summary>
        internal static void Update(JObject p, EditorBridge.Job job)
        {
            var w = Require(p);
            if (p["title"] != null) w.Data.Title = p.Value<string>("title") ?? w.Data.Title;
            if (p["description"] != null) w.Data.Description = p.Value<string>("description") ?? "";
            if (p["category"] != null) w.Data.Category = p.Value<string>("category") ?? "";
            if (p["tags"] != null) w.Data.Tags = Tags(p);
            // Herkunft darf nachgetragen werden (Quelle, Lizenz, Nachweis nachgereicht) – aber nie unvollständig stehen lassen.
            if (p["origin"] is JObject op)
            {
                var merged = w.Data.Origin?.Clone() ?? new AssetOrigin();
                merged.Merge(op);
                if (!WorkshopAssets.CheckOrigin(merged, out var gap)) throw new ArgumentException(gap);
                w.Data.Origin = merged.Normalized();
            }
            WorkshopAssets.SaveMeta(w);
            WorkshopPanel.Instance?.OnAssetsChanged();
            job.Complete(Info(w));
        }

        /// <summary>In den Papierkorb (TrashDir).</summary>
        internal static void Remove(JObject p, EditorBridge.Job job)
        {
            var w = Require(p);
            if (!WorkshopAssets.Remove(w, out var msg)) throw new InvalidOperationException(msg);
            WorkshopPanel.Instance?.OnAssetsChanged();
            job.Complete(new JObject { ["id"] = w.Id, ["movedTo"] = WorkshopAssets.TrashDir });
        }

        /// <summary>
        /// Optimiert gespeicherten Inhalt: ein Asset, ein Item, eine Karte oder alles Eigene (kind all).
        /// Heruntergeladenes bleibt unverändert. Assets und Items übernehmen die Ergebnisse danach
        /// (AfterOptimize). Testlauf: dryRun meldet, was anstünde, ohne etwas anzufassen.
        /// </summary>
        internal static void Optimize(JObject p, EditorBridge.Job job)
        {
            var kind = (((string)p.Value<string>("kind")) ?? "asset").Trim().ToLowerInvariant();
            var id = (string)p.Value<string>("id");
            var dryRun = p.Value<bool?>("dryRun") ?? false;
            if (WorkshopAssets.Items.Count == 0) WorkshopAssets.Reload();
            if (WorkshopItems.Items.Count == 0) WorkshopItems.Reload();
            var work = new List<(string kind, string dir, object origin)>();
            if (kind == "all")
            {
                foreach (var a in WorkshopAssets.Items.Where(a => !a.Downloaded && !a.ReadOnly && a.Dir != null))
                    work.Add(("asset", a.Dir, a));
                foreach (var i in WorkshopItems.Items.Where(i => !i.Downloaded && !i.ReadOnly && i.Dir != null))
                    work.Add(("item", i.Dir, i));
            }
            else if (kind == "map")
            {
                var dir = OnlineBridge.MapDir(id) ?? throw new ArgumentException($"Karte '{id}' nicht gefunden (id = Ordnername unter maps/).");
                work.Add(("map", dir, null));
            }
            else if (kind == "item")
            {
                var it = WorkshopItems.Find(id ?? throw new ArgumentException("Parameter 'id' fehlt.")) ?? throw new ArgumentException($"Item '{id}' unbekannt.");
                if (it.Downloaded || it.ReadOnly) throw new InvalidOperationException("Heruntergeladene Items werden nicht verändert.");
                work.Add(("item", it.Dir, it));
            }
            else
            {
                var w = Require(p); // unbekannte id -> saubere Fehlermeldung mit der Liste aller Assets
                if (w.Downloaded || w.ReadOnly) throw new InvalidOperationException("Heruntergeladene Assets werden nicht verändert.");
                work.Add(("asset", w.Dir, w));
            }
            // Nur, was noch etwas zu optimieren hat, kommt in den Lauf.
            var all = work.Select(t => (t.kind, t.dir, t.origin, pend: ContentOptimizer.Find(t.kind, t.dir, null,
                t.kind == "map" ? MapUsage.Of(t.dir) : null))).Where(t => t.pend.Count > 0).ToList();
            var plan = new JArray(all.SelectMany(t => t.pend.Select(x => new JObject
            {
                ["kind"] = t.kind, ["folder"] = t.dir, ["file"] = x.Rel, ["bytes"] = x.Bytes,
                ["why"] = x.WhyDe, ["triangles"] = x.Info?.Triangles ?? -1,
                ["maxTexturePx"] = x.Info?.MaxImageEdge ?? 0, ["embeddedImages"] = x.Info?.EmbeddedImages ?? 0
            })));
            if (dryRun || all.Count == 0)
            {
                job.Complete(new JObject
                {
                    ["pending"] = plan, ["count"] = plan.Count,
                    ["bytes"] = all.Sum(t => t.pend.Sum(x => x.Bytes)), ["dryRun"] = dryRun
                });
                return;
            }
            OnlineRunner.Run(OptimizeRoutine(all, job));
        }

        private static IEnumerator OptimizeRoutine(List<(string kind, string dir, object origin,
            List<ContentOptimizer.Pending> pend)> work, EditorBridge.Job job)
        {
            var done = new JArray();
            long before = 0, after = 0;
            var failed = 0;
            foreach (var (kind, dir, origin, pend) in work)
            {
                List<ModelOptimizer.Result> results = null;
                yield return ContentOptimizer.Run(pend, null, null, r => results = r);
                results = results ?? new List<ModelOptimizer.Result>();
                if (origin is WorkshopAssets.Item sa)
                {
                    var okr = results.FirstOrDefault(r => r.Error == null);
                    if (okr != null) WorkshopAssets.AfterOptimize(sa, okr);
                }
                else if (origin is WorkshopItems.Entry si) WorkshopItems.AfterOptimize(si, results);
                foreach (var r in results)
                {
                    if (r.Error != null) failed++;
                    else { before += r.BytesBefore; after += r.BytesAfter; }
                    done.Add(new JObject
                    {
                        ["kind"] = kind, ["source"] = r.Source, ["file"] = r.ModelFile,
                        ["error"] = r.Error, ["summary"] = r.Summary(true), ["bytesBefore"] = r.BytesBefore, ["bytesAfter"] = r.BytesAfter,
                        ["trianglesBefore"] = r.TrianglesBefore, ["trianglesAfter"] = r.TrianglesAfter,
                        ["textures"] = r.Textures, ["texturesKept"] = r.TexturesKept, ["textureEdge"] = r.TextureEdge,
                        ["warnings"] = new JArray(r.Warnings)
                    });
                }
            }
            WorkshopPanel.Instance?.OnAssetsChanged();
            job.Complete(new JObject
            {
                ["results"] = done, ["failed"] = failed, ["bytesBefore"] = before, ["bytesAfter"] = after,
                ["hint"] = "Im laufenden Editor erst nach „Neu laden“ sichtbar. Karten, die ein Asset schon kopiert haben, behalten ihre Kopie, bis sie selbst optimiert werden (kind map oder beim Veröffentlichen)."
            });
        }
    }
}
