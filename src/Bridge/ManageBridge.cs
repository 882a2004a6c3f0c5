/*
 * Serves three bridge methods that take a JSON parameter object and an EditorBridge job, and end
 * each handled path by completing or failing that job; invalid kind or trash path throws instead.
 * online.manage resolves content kind, local folder and online id, then either reports that status
 * or hands a visibility change or removal to OnlineRunner and finishes the job in the callback.
 * workshop.trash rescans the trash folder on every call for list, restore, purge and empty, and
 * drives the running workshop panel for show, state and dialog. workshop.delete picks one local
 * copy by id and passes its deletion, optionally with online removal, to WorkshopDelete.Run under
 * OnlineRunner. No state is kept between calls.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Editor;
using LorviNex.Online;
using UnityEngine;
using EBJob = LorviNex.Bridge.EditorBridge.Job;

namespace LorviNex.Bridge;

/// <summary>
/// Manage-Schicht online: eigene Inhalte abfragen, Sichtbarkeit ändern, depublizieren —
/// dazu der lokale Papierkorb und das Löschen (optional vorher online entfernen).
/// </summary>
internal static class ManageBridge
{
    /// <summary>
    /// Missing kind defaults to "map", and input is trimmed and lowercased, so " Biome " becomes
    /// "biome". Any value outside the five listed throws instead of failing the job, so the
    /// exception leaves the calling method.
    /// </summary>
    static string Kind(JObject p)
    {
        string k = (p.Value<string>("kind") ?? "map").Trim().ToLowerInvariant();
        if (k != "map" && k != "biome" && k != "asset" && k != "item" && k != "npc")
            throw new InvalidOperationException("kind muss map, biome, asset, item oder npc sein.");
        return k;
    }

    /// <summary>Manage-Schicht. action: status / private / public / unpublish. Die ID
    /// lässt sich auslassen, wenn der Inhalt einen gültigen Online-Link trägt —
    /// oder wenn map/id selbst eine Online-ID ist.</summary>
    [BridgeMethod("online.manage")]
    static void Manage(JObject p, EBJob job)
    {
        if (OnlineRunner.Instance == null) { job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt)."); return; }
        string kind = Kind(p);
        // The id falls back to the map parameter, then to an empty string, so a later Trim never
        // sees null.
        string id = (p.Value<string>("id") ?? p.Value<string>("map") ?? "").Trim();
        string action = (p.Value<string>("action") ?? "status").Trim().ToLowerInvariant();
        // Bei map wird der Kartenordner aufgelöst; bei den anderen Inhaltsarten der eigene
        // Inhaltsordner zur id, damit ein veröffentlichter Inhalt per id erreichbar ist.
        string dir = kind == "map"
            ? OnlineBridge.MapDir(p.Value<string>("map") ?? id)
            : ContentPublisher.OwnDir(kind, id);
        OnlineLink link = dir != null ? MapPublisher.ReadLink(dir) : null;
        string onlineId = p.Value<string>("onlineId");
        // An explicit onlineId parameter wins whenever it is present. Otherwise, with no local
        // folder the given id itself is used as the online id, and with a folder the link's Id is
        // used, or null when no link file was read. Example: kind item, id "abc", no own folder
        // gives onlineId "abc".
        if (onlineId == null) onlineId = dir == null ? id : link != null ? link.Id : null;
        // Turning "no link" into an empty string makes the length check below fail the job for
        // every action except status.
        if (onlineId == null) onlineId = "";
        string oid = onlineId.Trim();
        var info = new JObject { ["kind"] = kind, ["dir"] = dir, ["onlineId"] = oid,
            ["link"] = link == null ? null : JObject.FromObject(link) };

        // status completes even with an empty online id, so it also reports content that is not
        // published.
        if (action == "status") { job.Complete(info); return; }
        if (oid.Length == 0)
        {
            job.Fail("Keine Online-ID: " + (dir != null
                ? "der lokale Inhalt ist nicht (mehr) veröffentlicht"
                : "id fehlt") + ".");
            return;
        }

        // "private" and "unlisted" both request unlisted visibility; only "public" requests
        // public. The job completes only inside the callback that OnlineRunner invokes after the
        // request.
        if (action is "private" or "unlisted" or "public")
        {
            string vis = action == "public" ? "public" : "unlisted";
            OnlineRunner.Run(ContentManage.SetVisibility(kind, oid, dir, vis, (err, reply) =>
            {
                if (err != null) { job.Fail("PATCH fehlgeschlagen: " + OnlineBridge.Err(err)); return; }
                // The visibility from the server reply is preferred; the requested value is used
                // when the reply or its field is missing.
                info["visibility"] = reply?.Value<string>("visibility") ?? vis;
                // The link file is read again after the change, so the result shows the folder's
                // state after the request rather than the copy read earlier.
                info["link"] = dir != null ? MapPublisher.ReadLink(dir) is OnlineLink l ? JObject.FromObject(l) : null : null;
                // Only maps reload the workshop library; other kinds return without a reload.
                if (kind == "map") WorkshopLibrary.Reload();
                job.Complete(info);
            }));
        }
        else if (action is "unpublish" or "remove")
        {
            OnlineRunner.Run(ContentManage.Unpublish(kind, oid, dir, err =>
            {
                if (err != null) { job.Fail("DELETE fehlgeschlagen: " + OnlineBridge.Err(err)); return; }
                info["status"] = "removed";
                info["link"] = null;
                // The backup path is reported only when that file exists in the folder after
                // removal; otherwise the field is null.
                info["removedLinkFile"] = dir != null && File.Exists(Path.Combine(dir, ".forge-online.removed.bak")) ? Path.Combine(dir, ".forge-online.removed.bak") : null;
                if (kind == "map") WorkshopLibrary.Reload();
                job.Complete(info);
            }));
        }
        else job.Fail("action muss status, private, public oder unpublish sein.");
    }

    // ========================================================================
    // Papierkorb: list/restore/purge/empty arbeiten lokal auf den Dateien;
    // show/state/dialog steuern das laufende Workshop-Panel.
    // ========================================================================
    static JObject TrashJson(WorkshopTrash.Entry e)
    {
        // Origin and where get a "maps/" prefix only when set, the deletion time is formatted
        // without a time zone, and a restore conflict is computed only for entries that can be
        // restored.
        return new JObject
        {
            ["path"] = e.Rel,                    // Treiber-Schlüssel (relativ zum Papierkorb)
            ["kind"] = e.Kind,
            ["sub"] = e.Sub,
            ["id"] = e.Id,
            ["title"] = e.Title,
            ["origin"] = e.Origin == null ? null : "maps/" + e.OriginRel,
            ["originFull"] = e.Origin,
            ["fromIndex"] = e.FromIndex,
            ["files"] = e.Files,
            ["subscribed"] = e.Subscribed,
            ["deleted"] = e.Deleted.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["bytes"] = e.Bytes,
            ["fileCount"] = e.FileCount,
            ["thumb"] = e.ThumbFile != null,
            ["canRestore"] = e.CanRestore,
            ["conflict"] = e.CanRestore ? WorkshopTrash.Conflict(e, null) : null,
            ["where"] = e.Where == null ? null : "maps/" + e.Where,
            ["dir"] = e.Dir
        };
    }

    /// <summary>
    /// Each call scans the trash root against the current maps root, so every trash operation works
    /// on fresh disk state rather than a cached list.
    /// </summary>
    static WorkshopTrash.ScanResult TrashScan() => WorkshopTrash.Scan(WorkshopTrash.Root, EditorSession.MapsRoot());

    static WorkshopTrash.Entry TrashFind(WorkshopTrash.ScanResult s, string path)
    {
        // Backslashes become slashes and outer slashes are trimmed, so "\maps\a\" becomes
        // "maps/a". The first case-insensitive match on Rel wins, and an empty or unmatched path
        // throws.
        string want = (path ?? "").Replace('\\', '/').Trim('/');
        if (want.Length == 0) throw new InvalidOperationException("path fehlt (aus workshop.trash list).");
        return s.Entries.FirstOrDefault(e => string.Equals(e.Rel, want, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Eintrag nicht im Papierkorb: " + want);
    }

    /// <summary>
    /// op: list/restore/purge/empty/show/state/dialog. Kind kommt aus dem Eintrag (keine Eingabe).
    /// </summary>
    [BridgeMethod("workshop.trash")]
    static void Trash(JObject p, EBJob job)
    {
        // The operation is read from "op" or, failing that, "action", and defaults to list.
        string op = (p.Value<string>("op") ?? p.Value<string>("action") ?? "list").Trim().ToLowerInvariant();
        string filter = (p.Value<string>("filter") ?? "all").Trim().ToLowerInvariant();
        switch (op)
        {
            case "list":
                var s = TrashScan();
                // Filter "all" or an empty filter keeps every entry; otherwise the lowercased
                // input must equal the entry's Filter exactly. count and bytes describe the
                // filtered list, totalCount and totalBytes the whole scan.
                var list = s.Entries.Where(e => filter == "all" || filter.Length == 0 || e.Filter == filter).ToList();
                job.Complete(new JObject
                {
                    ["root"] = WorkshopTrash.Root, ["index"] = WorkshopTrash.IndexFile,
                    ["count"] = list.Count, ["bytes"] = list.Sum(e => e.Bytes),
                    ["totalCount"] = s.Entries.Count, ["totalBytes"] = s.Bytes, ["ms"] = s.Ms,
                    ["error"] = s.Error, ["busy"] = WorkshopTrash.GlobalBusy()?.Item1,
                    ["entries"] = new JArray(list.Select(TrashJson))
                });
                break;

            case "restore":
            {
                var e = TrashFind(TrashScan(), p.Value<string>("path"));
                // When restore fails because of a conflict, the message names it and, for
                // renamable entries, suggests a free name to pass back as newName.
                var o = WorkshopTrash.Restore(e, p.Value<string>("newName"));
                if (!o.Ok)
                {
                    job.Fail(o.De + (o.Conflict != null
                        ? " (conflict: " + o.Conflict + (e.CanRename ? ", newName z. B. „" + WorkshopTrash.FreeName(e) + "“" : "") + ")"
                        : ""));
                    break;
                }
                // lokale Indexe sofort frisch
                WorkshopTrash.Refresh(e);
                // files carries the restore message only for entries whose Files flag is set,
                // otherwise null.
                job.Complete(new JObject
                {
                    ["restored"] = true, ["kind"] = e.Kind, ["sub"] = e.Sub, ["id"] = e.Id,
                    ["from"] = e.Dir, ["target"] = o.Target, ["files"] = e.Files ? o.De : null
                });
                break;
            }

            case "purge":
            {
                var e = TrashFind(TrashScan(), p.Value<string>("path"));
                var o = WorkshopTrash.Purge(e);
                if (!o.Ok) { job.Fail(o.De); break; }
                job.Complete(new JObject { ["purged"] = true, ["path"] = e.Rel, ["bytes"] = e.Bytes });
                break;
            }

            case "empty":
            {
                // filter=all (Default) oder ein Filter wie bei list.
                var victims = TrashScan().Entries.Where(e => filter == "all" || filter.Length == 0 || e.Filter == filter).ToList();
                // One failed purge does not stop the loop. freed sums only the bytes of purged
                // entries, and the job completes even when every purge fails, with the failures
                // listed under errors.
                int n = 0, failed = 0; long freed = 0;
                var errOut = new JArray();
                foreach (var e in victims)
                {
                    var o = WorkshopTrash.Purge(e);
                    if (o.Ok) { n++; freed += e.Bytes; continue; }
                    failed++;
                    errOut.Add(new JObject { ["path"] = e.Rel, ["error"] = o.De });
                }
                job.Complete(new JObject { ["purged"] = n, ["failed"] = failed, ["bytes"] = freed,
                    ["errors"] = errOut, ["filter"] = filter });
                break;
            }

            case "show":
            case "state":
            case "dialog":
            {
                // UI-Steuerung im laufenden Workshop: show zeigt den Papierkorb,
                // dialog löst einen Dialog gezielt aus.
                var panel = WorkshopPanel.Instance ?? throw new InvalidOperationException("Workshop nicht bereit (kein Mod-Terminal).");
                if (op == "show") panel.ShowTrashForBridge(p.Value<string>("filter"));
                if (op == "dialog") panel.TrashDialogForBridge(p.Value<string>("dialog"), p.Value<string>("path"));
                // Scroll is applied for any of the three UI ops when present, before the panel
                // state and its trash state are read and returned.
                if (p["scroll"] != null) panel.ScrollForBridge(p.Value<float>("scroll"));
                var st = panel.State();
                st["trash"] = panel.TrashStateForBridge();
                job.Complete(st);
                break;
            }

            default:
                job.Fail("op muss list, restore, purge, empty, show, dialog oder state sein.");
                break;
        }
    }

    /// <summary>
    /// Löschen = lokal in den Papierkorb (kein echtes Löschen). alsoOnline entfernt vorher
    /// die Online-Kopie. downloaded wählt bei gleicher id zwischen eigener und
    /// heruntergeladener Kopie.
    /// </summary>
    [BridgeMethod("workshop.delete")]
    static void Delete(JObject p, EBJob job)
    {
        if (OnlineRunner.Instance == null) { job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt)."); return; }
        string kind = Kind(p);
        string id = (p.Value<string>("id") ?? p.Value<string>("map") ?? "").Trim();
        if (id.Length == 0) { job.Fail("id fehlt."); return; }
        // alsoOnline is true only when explicitly true. A missing downloaded flag accepts both own
        // and downloaded copies.
        bool alsoOnline = p.Value<bool?>("alsoOnline") == true;
        bool? wantDownloaded = p.Value<bool?>("downloaded");

        string dir; bool downloaded;
        Func<WorkshopDelete.Outcome> localDelete;
        if (kind == "map")
        {
            // Loading the library when it is not loaded lets a map delete work before the workshop
            // was ever opened.
            if (!WorkshopLibrary.Loaded) WorkshopLibrary.Reload(); // cold delete.map ist gültig
            // bei gleicher id zuerst die nicht heruntergeladene Kopie
            var pick = WorkshopLibrary.Entries
                .Where(m => m.Dir != null && (string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(m.Dir.TrimEnd('\\', '/')), id, StringComparison.OrdinalIgnoreCase))
                    && (wantDownloaded == null || m.Downloaded == wantDownloaded.Value))
                .OrderBy(m => m.Downloaded).FirstOrDefault();
            // A map matches on its Id or its folder name, both case-insensitive. Sorting by
            // Downloaded puts false first, so the own copy wins when both exist and no preference
            // was given.
            if (pick == null) { job.Fail("Karte nicht gefunden: " + id); return; }
            dir = pick.Dir; downloaded = pick.Downloaded;
            localDelete = () => WorkshopDelete.LocalMap(pick);
        }
        else if (kind == "asset")
        {
            // Read-only assets are never picked; the same ordering prefers an own copy.
            var pick = WorkshopAssets.Items.Where(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase) && !x.ReadOnly)
                .Where(x => wantDownloaded == null || x.Downloaded == wantDownloaded.Value)
                .OrderBy(x => x.Downloaded).FirstOrDefault();
            if (pick == null) { job.Fail("3D-Asset nicht gefunden: " + id); return; }
            dir = pick.Dir; downloaded = pick.Downloaded;
            localDelete = () => WorkshopDelete.LocalAsset(pick);
        }
        else
        {
            // Every kind other than map and asset, that is biome, item and npc, is looked up in
            // WorkshopItems.
            var pick = WorkshopItems.Items.Where(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase) && !x.ReadOnly)
                .Where(x => wantDownloaded == null || x.Downloaded == wantDownloaded.Value)
                .OrderBy(x => x.Downloaded).FirstOrDefault();
            if (pick == null) { job.Fail("Item nicht gefunden: " + id); return; }
            dir = pick.Dir; downloaded = pick.Downloaded;
            localDelete = () => WorkshopDelete.LocalItem(pick);
        }

        // The local deletion is passed as a delegate rather than run here, so WorkshopDelete.Run
        // decides when it happens; the job finishes only in the outcome callback.
        OnlineRunner.Run(WorkshopDelete.Run(kind, dir, downloaded, alsoOnline, localDelete, o =>
        {
            if (!o.Ok)
            {
                // When the outcome reports online removal, the failure message adds that online
                // id, so the caller knows the online copy is gone even though the delete failed.
                job.Fail(o.De + (o.Unpublished ? " (online entfernt: " + o.OnlineId + ")" : ""));
                return;
            }
            // The null-conditional call makes a missing panel harmless; a listed detail for this
            // folder is dropped only when a panel exists.
            WorkshopPanel.Instance?.DropDetailForBridge(dir); // die Treiber-Liste (menu 2) zieht ein
            job.Complete(new JObject
            {
                ["deleted"] = true, ["kind"] = kind, ["id"] = id, ["downloaded"] = downloaded,
                ["from"] = dir, ["trash"] = o.Target, ["unpublished"] = o.Unpublished,
                ["onlineId"] = o.OnlineId
            });
        }));
    }
}
