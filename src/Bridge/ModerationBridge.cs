/*
 * Handles the "online.mod" and "online.myReports" bridge requests against the moderation side of
 * the online layer. Mod reads an "action" string and hands each case to Moderation, ModInspect,
 * FeaturedMod, ModStats or the WorkshopPanel. The bridge job is then finished either right away or
 * later from a callback or coroutine. Most replies are the snapshot from Moderation.Describe(),
 * sometimes with a result text or extra fields added. The stats case waits for fresh numbers in a
 * coroutine run through OnlineRunner.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorviNex.Airport;
using LorviNex.Online;
using LorviNex.Bridge;

namespace LorviNex.Bridge;

/// <summary>IPC-Brücke für Moderation + Public-Empfehlungen.
/// <c>unlock</c> gibt IMMER den Status zurück (kein Raten).</summary>
internal static class ModerationBridge
{
    /// <summary>
    /// Each case ends with a return after it has either finished the job or passed the job to a
    /// callback that finishes it. The WorkshopPanel cases throw InvalidOperationException when no
    /// panel exists, instead of calling job.Fail.
    /// </summary>
    [BridgeMethod("online.mod")]
    static void Mod(JObject p, EditorBridge.Job job)
    {
        // This guard runs before any action, so no case touches online state while the runner is
        // missing; the stats case also needs the runner to start its coroutine.
        if (OnlineRunner.Instance == null)
        {
            job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt).");
            return;
        }
        // A missing action means "status". The value is trimmed and lowercased, so " Unlock "
        // selects the unlock case.
        var action = (p.Value<string>("action") ?? "status").Trim().ToLowerInvariant();
        switch (action)
        {
            case "status":
                Moderation.TouchStatus(force: true); // Wahrheit holen, wie die Bude ihn anzeigt
                job.Complete(Moderation.Describe());
                return;

            case "unlock":
            {
                // Das Passwort NIE als Parameter, sondern als Pfad zu einer Datei.
                if (p["password"] != null)
                {
                    job.Fail("Passwort nie als Parameter schicken – passwordFile (Pfad zu einer Datei mit dem Passwort) benutzen.");
                    return;
                }
                var file = (p.Value<string>("passwordFile") ?? "");
                if (file.Length == 0 || !File.Exists(file))
                {
                    job.Fail("passwordFile fehlt oder existiert nicht.");
                    return;
                }
                string pw;
                // Only CR, LF and the byte-order mark are stripped from both ends, so spaces and
                // tabs stay part of the password; "secret\r\n" becomes "secret".
                try { pw = File.ReadAllText(file).Trim('\r', '\n', '\uFEFF'); }
                catch (Exception e) { job.Fail($"passwordFile nicht lesbar: {e.Message}"); return; }
                // The outcome travels in "ok" and "result" inside a completed job rather than
                // through job.Fail; the callback's third argument is ignored.
                Moderation.Unlock(pw, (ok, de, _) =>
                {
                    var r = Moderation.Describe();
                    r["ok"] = ok;
                    r["result"] = de;
                    job.Complete(r);
                });
                return;
            }

            case "lock":
                Moderation.Lock();
                job.Complete(Moderation.Describe());
                return;

            case "list":
            {
                // The show-all flag changes only when "all" is present; otherwise the earlier
                // setting stays.
                if (p["all"] != null)
                    Moderation.SetShowAll(p.Value<bool>("all"));
                Moderation.TouchList(force: true);
                job.Complete(Moderation.Describe());
                return;
            }

            case "act":
            {
                var id = (p.Value<string>("id") ?? "").Trim();
                var op = (p.Value<string>("op") ?? "").Trim().ToLowerInvariant();
                // The id is required and op must be one of these seven words after lowercasing;
                // "reason" is optional and may be null.
                if (id.Length == 0 || Array.IndexOf(new[] { "hide", "restore", "approve", "remove", "dismiss", "private", "public" }, op) < 0)
                {
                    job.Fail("id und op (hide|restore|approve|remove|dismiss|private|public) nötig.");
                    return;
                }
                Moderation.Act(id, op, p.Value<string>("reason"), (ok, de, _) =>
                {
                    // Unlike unlock, a failed act fails the job and uses the message as the error.
                    if (!ok) { job.Fail(de); return; }
                    var r = Moderation.Describe();
                    r["result"] = de;
                    job.Complete(r);
                });
                return;
            }

            case "contents":
            {
                // An absent q stays null and leaves the query alone, while a q given as JSON null
                // becomes an empty string and is still set.
                var q = p["q"] != null ? (p.Value<string>("q") ?? "") : null;
                // The clear runs before the setters below, so filters sent in the same request
                // apply on top of the cleared state.
                if (p.Value<bool?>("clearFilters") == true) Moderation.ClearContentsFilters();
                if (q != null) Moderation.SetContentsQuery(q);
                if (p["onlyModPrivate"] != null) Moderation.SetContentsOnlyModPrivate(p.Value<bool>("onlyModPrivate"));
                if (p["filterType"] != null) Moderation.SetContentsType(p.Value<string>("filterType"));
                if (p["vis"] != null) Moderation.SetContentsVis(p.Value<string>("vis"));
                if (p["contentStatus"] != null) Moderation.SetContentsStatus(p.Value<string>("contentStatus"));
                if (p["reported"] != null) Moderation.SetContentsReported(p.Value<bool>("reported"));
                if (p["owner"] != null) Moderation.SetContentsOwner(p.Value<string>("owner"), p.Value<string>("ownerName"));
                if (p["sort"] != null) Moderation.SetContentsSort(p.Value<string>("sort"));
                // The request counts pages from 1 and the setter from 0, clamped at 0: page 1
                // gives 0, page 3 gives 2, page 0 or -2 gives 0.
                if (p["page"] != null) Moderation.SetContentsPage(Math.Max(0, p.Value<int>("page") - 1));
                // With show=true the panel shows the list itself, so TouchContents is skipped.
                // listView and detail go in as null when absent.
                if (p.Value<bool?>("show") == true)
                {
                    var wsb = WorkshopPanel.Instance ?? throw new InvalidOperationException("Workshop nicht bereit (kein Mod-Terminal).");
                    wsb.ShowModContentsForBridge(q, p["listView"] != null ? p.Value<bool>("listView") : null, p["detail"] != null ? p.Value<string>("detail") ?? "" : null);
                }
                else
                    Moderation.TouchContents(force: true);
                job.Complete(Moderation.Describe());
                return;
            }

            case "inspect":
            {
                // A missing id becomes an empty string; checking it is left to ModInspect.Open.
                var insId = p.Value<string>("id") ?? "";
                ModInspect.Open(insId, (ok, de, _) =>
                {
                    if (!ok) { job.Fail(de); return; }
                    var r = Moderation.Describe();
                    r["result"] = de;
                    job.Complete(r);
                });
                return;
            }

            case "resolve":
            {
                // A missing reportId becomes 0 and is still passed on.
                var rid = p.Value<long?>("reportId") ?? 0;
                Moderation.ResolveReport(rid, (ok, de, _) =>
                {
                    if (!ok) { job.Fail(de); return; }
                    job.Complete(Moderation.Describe());
                });
                return;
            }

            case "show":    // Liste holen und die Bude im Bild zeigen
            case "confirm": // dasselbe, plus die Bestaetigungsmaske vor EINEM Eintrag
            {
                var wsb = WorkshopPanel.Instance ?? throw new InvalidOperationException("Workshop nicht bereit (kein Mod-Terminal).");
                // "all" goes in as null when absent.
                wsb.ShowModerationForBridge(p["all"] != null ? p.Value<bool>("all") : null);
                if (p["scroll"] != null)
                    wsb.ScrollForBridge(p.Value<float>("scroll"));
                // Only confirm opens the confirmation; its op defaults to "hide".
                if (action == "confirm")
                    wsb.ModConfirmForBridge(p.Value<string>("id") ?? "", (p.Value<string>("op") ?? "hide").Trim().ToLowerInvariant());
                // The reply is the panel state, with the moderation snapshot nested under "mod".
                var r = wsb.State();
                r["mod"] = Moderation.Describe();
                job.Complete(r);
                return;
            }

            case "preview":
                // ownKind defaults to "map"; ownId may be null.
                Moderation.LoadPreview(p.Value<string>("ownKind") ?? "map", p.Value<string>("ownId"));
                job.Complete(Moderation.Describe());
                return;

            case "clear":
                Moderation.ClearPreview();
                job.Complete(Moderation.Describe());
                return;

            case "stats":
            {
                if (p.Value<bool?>("show") == true)
                    (WorkshopPanel.Instance ?? throw new InvalidOperationException("Workshop nicht bereit.")).ShowStatsForBridge();
                else
                    ModStats.Refresh();
                // The version is read after the refresh or show call has been issued. The
                // coroutine then waits for it to move past that value.
                OnlineRunner.Run(StatsWhenLoaded(job, ModStats.Version));
                return;
            }

            case "featured":
            {
                // kind defaults to "map" and is normalized before the membership check.
                var kind = (p.Value<string>("kind") ?? "map").Trim().ToLowerInvariant();
                if (!FeaturedMod.Kinds.Contains(kind))
                {
                    job.Fail("kind muss map, asset, item oder npc sein.");
                    return;
                }
                if (p.Value<bool?>("show") == true)
                    (WorkshopPanel.Instance ?? throw new InvalidOperationException("Workshop nicht bereit.")).ShowFeaturedForBridge(kind);
                // Each setting accepts a prefixed name and a short alias; when both are sent, the
                // prefixed one wins.
                var fmode = p.Value<string>("featuredMode") ?? p.Value<string>("mode");
                // Ids count only as a JSON array, with blank entries dropped; any other value
                // gives null, as if nothing was sent.
                var fids = (p["featuredIds"] ?? p["ids"]) is JArray fa ? fa.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList() : null;
                var fadd = p.Value<string>("featuredAdd") ?? p.Value<string>("add");
                string fremove = p.Value<string>("featuredRemove") ?? p.Value<string>("remove");
                // FormState rebuilds the answer each time it is called, so inside a callback it
                // shows the state after the refresh or save.
                JObject FormState() =>
                    new JObject
                    {
                        ["kind"] = kind, ["mode"] = FeaturedMod.Of(kind).Mode,
                        ["loaded"] = FeaturedMod.Loaded,
                        ["picks"] = new JArray(FeaturedMod.Of(kind).Picks.Select(x => new JObject
                            { ["id"] = x.Id, ["title"] = x.Title, ["status"] = x.Status, ["visibility"] = x.Visibility, ["shown"] = x.Shown })),
                        ["public"] = new JObject { ["known"] = OnlineCatalog.FeaturedOf(kind).Known,
                            ["mode"] = OnlineCatalog.FeaturedOf(kind).Mode,
                            ["ids"] = new JArray(OnlineCatalog.FeaturedOf(kind).Ids) },
                    };
                // Ohne Parameter: nur lesen
                if (fmode == null && fids == null && fadd == null && fremove == null)
                {
                    FeaturedMod.Refresh((ok, de, _) => { var r = FormState(); if (!ok) r["error"] = de; job.Complete(r); });
                    return;
                }
                // add/remove rebuild the list from the current picks and drop any featuredIds sent
                // in the same request. With picks [a, b], add "C" gives [a, b, C], add "A" leaves
                // it unchanged, and remove " B " gives [a].
                if (fadd != null || fremove != null)
                {
                    fids = FeaturedMod.Of(kind).Picks.Select(x => x.Id).ToList();
                    if (fadd != null && !fids.Contains(fadd, StringComparer.OrdinalIgnoreCase)) fids.Add(fadd.Trim());
                    if (fremove != null) fids.RemoveAll(x => string.Equals(x, fremove.Trim(), StringComparison.OrdinalIgnoreCase));
                }
                // The mode may be null and is passed on unchanged together with the id list.
                FeaturedMod.Save(kind, fmode, fids, (ok, de, _) =>
                {
                    if (!ok) { job.Fail(de); return; }
                    job.Complete(FormState());
                });
                return;
            }

            default:
                job.Fail("action muss status, unlock, lock, list, act, resolve, contents, inspect, show, confirm, preview, clear oder featured sein.");
                return;
        }
    }

    /// <summary>
    /// Returns the caller's own reports and uses the same runner guard as Mod.
    /// </summary>
    [BridgeMethod("online.myReports")]
    static void MyReports(JObject p, EditorBridge.Job job)
    {
        if (OnlineRunner.Instance == null)
        {
            job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt).");
            return;
        }
        // Without refresh=true the stored data is described without a new fetch.
        if ((p.Value<bool?>("refresh") ?? false) == true)
            Moderation.TouchMine(force: true);
        job.Complete(Moderation.DescribeMine());
    }

    /// <summary>
    /// Polls once per frame until a load has finished with a new version, an error text appears, or
    /// 15 s of real time pass. The job is completed in every case, with the error text in "error".
    /// </summary>
    static IEnumerator StatsWhenLoaded(EditorBridge.Job job, int before)
    {
        // realtimeSinceStartup is used so that Time.timeScale does not affect the timeout.
        float until = Time.realtimeSinceStartup + 15f;
        while ((ModStats.Busy || ModStats.Version == before)
               && ModStats.ErrorDe.Length == 0 && Time.realtimeSinceStartup < until)
            yield return null;
        // Only the "map" counts go into the reply; when there is no map entry, a new ModStats.Kind
        // supplies its default values.
        var m = ModStats.Contents.TryGetValue("map", out var found) ? found : new ModStats.Kind();
        job.Complete(new JObject
        {
            ["loaded"] = ModStats.Loaded, ["error"] = ModStats.ErrorDe,
            ["maps"] = new JObject { ["public"] = m.Public, ["private"] = m.Private, ["hidden"] = m.Hidden, ["removed"] = m.Removed },
            ["users"] = ModStats.Users, ["active24h"] = ModStats.Active24h,
            ["plays"] = ModStats.Plays, ["playsSolo"] = ModStats.PlaysSolo, ["playsLobby"] = ModStats.PlaysLobby,
            ["downloads"] = ModStats.Downloads, ["latestBytes"] = ModStats.LatestBytes, ["storedBytes"] = ModStats.StoredBytes,
            ["lobbies"] = new JArray(ModStats.Lobbies.Select(l => new JObject
                { ["name"] = l.Name, ["visibility"] = l.Visibility, ["state"] = l.State,
                  ["map"] = l.MapTitle, ["players"] = l.Players, ["max"] = l.MaxPlayers, ["host"] = l.Host })),
            ["topPlayed"] = new JArray(ModStats.TopPlayed.Select(t => new JObject
                { ["id"] = t.Id, ["title"] = t.Title, ["plays"] = t.Plays })),
        });
    }
}
