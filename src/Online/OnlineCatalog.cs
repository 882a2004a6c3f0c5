/*
 * Keeps an in-memory workshop catalog for five content kinds (map, biome, asset, item, npc), one
 * Shelf per kind keyed by id, and runs the server calls that fill it and act on it. Callers poll
 * Touch. It starts a Refresh coroutine when a shelf is stale, and it fires a debounced server
 * search once Search has stored a new query and the input has been quiet long enough. Refresh
 * walks the public pages, then the signed-in user's own content, then the featured sheet, then the
 * user's votes. New data is merged through CopySummary into Remote instances already held by the
 * shelf, so those objects survive a reload. Votes, reports, download and play counts and
 * subscriptions run as coroutines on OnlineRunner and report back through callbacks with a German
 * and an English message. Every visible change bumps the shared Version counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using UnityEngine;

namespace LorviNex.Online;

/// <summary>
/// Inhaltekatalog (Maps / Biome / 3D-Objekte / Gegenstände / Wesen) – Mod-Seite des Workshops. Pro Art gibt es eine
/// <see cref="Shelf"/>, alle Regale haben dieselbe API, nur der Pfad (<c>/maps</c>, <c>/biomes</c>, <c>/assets</c>, <c>/items</c>, <c>/npcs</c>) unterscheidet sich.
/// </summary>
internal static class OnlineCatalog
{
    /// <summary>So alt darf ein erfolgreich abgerufener Katalog sein, bevor er neu geholt wird.</summary>
    internal const float FreshSec = 90f;
    /// <summary>Nach einem Fehler wird erst nach dieser Pause wieder versucht.</summary>
    internal const float RetrySec = 30f;
    /// <summary>Sucheingaben warten diese Zeit ohne neue Eingabe, bevor serverseitig gesucht wird.</summary>
    internal const float SearchDelaySec = 0.45f;
    /// <summary>Zeilen pro Seite der Listenendpunkte. Wer mehr hat, blättert nach (<see cref="MaxPages"/>).</summary>
    private const int PageSize = 48;
    /// <summary>Sicherheitsobergrenze fürs Nachblättern auf dem Client (48·40 = 1920 Einträge je Art).</summary>
    private const int MaxPages = 40;
    /// <summary>Große Seiten für die eigenen Inhalte (<c>?mine=1</c>).</summary>
    private const int MinePageSize = 100;
    /// <summary>
    /// Own-content paging cap: 100 rows times 50 pages allows up to 5000 own entries per kind.
    /// </summary>
    private const int MineMaxPages = 50;

    /// <summary>Zählt jede Änderung, damit offene Listen/Bildleisten wissen, dass sie neu zeichnen sollen.</summary>
    internal static int Version;

    /// <summary>Ein Regal je Art.</summary>
    private static readonly Dictionary<string, Shelf> Shelves = new(StringComparer.OrdinalIgnoreCase)
    {
        ["map"] = new Shelf(), ["biome"] = new Shelf(), ["asset"] = new Shelf(), ["item"] = new Shelf(), ["npc"] = new Shelf(),
    };

    /// <summary>
    /// Empfehlungen je Art aus dem Server-Endpunkt <c>/featured</c> – Modus („auto“ oder manuell) und die empfohlenen Ids
    /// in der Server-Reihenfolge.
    /// </summary>
    private static readonly Dictionary<string, FeaturedSet> _featured = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Die aufgelösten <see cref="Remote"/>-Einträge des Empfehlungsblatts je Art, exakt in der Server-Reihenfolge.
    /// </summary>
    private static readonly Dictionary<string, List<Remote>> _featuredRemotes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the realtimeSinceStartup value of the last /featured attempt. The start value of -9999
    /// lets the first FetchFeatured pass its 60-second gate at once.
    /// </summary>
    private static float _featuredAt = -9999f;
    /// <summary>
    /// Set while a /featured request is in flight, so shelves that refresh at the same time do not
    /// start a second request.
    /// </summary>
    private static bool _featuredBusy;

    /// <summary>Neue Meldung – Grund plus Freitext (Obergrenze 500 Zeichen).</summary>
    internal const int ReportTextMax = 500;

    /// <inheritdoc cref="FeaturedSet"/>
    internal static FeaturedSet FeaturedOf(string kind)
    {
        // Normalizing first makes "maps" and "map" share one entry.
        kind = Norm(kind);
        // An empty set is created on first lookup, so callers never get null. Its Known flag stays
        // false until a fetch fills it.
        if (!_featured.TryGetValue(kind, out FeaturedSet f)) _featured[kind] = f = new FeaturedSet();
        return f;
    }

    /// <summary>Markiert das <c>/featured</c>-Blatt als veraltet und lädt alle Kataloge neu.</summary>
    internal static void InvalidateFeatured()
    {
        // Resetting the timestamp lets the next FetchFeatured pass its 60-second gate.
        // Force-touching each kind starts Refresh, which calls FetchFeatured near its end. A shelf
        // that is already loading, or a disabled connection, skips this.
        _featuredAt = -9999f;
        foreach (string kind in new[] { "map", "biome", "asset", "item", "npc" })
            Touch(kind, true);
    }

    /// <summary>Holt je Art Modus und Empfehlungs-IDs des Servers. Schlägt der Abruf fehl, bleibt das letzte Blatt stehen.</summary>
    private static IEnumerator FetchFeatured()
    {
        // The timestamp is written after failures too, so a failed fetch also waits 60 seconds
        // before the next try.
        if (_featuredBusy || Time.realtimeSinceStartup - _featuredAt < 60f) yield break;
        _featuredBusy = true;
        JObject body = null; ApiError e = null;
        yield return PmfApi.Get<JObject>("/featured", v => body = v, x => e = x);
        _featuredBusy = false; _featuredAt = Time.realtimeSinceStartup;
        // On error, or when the response lacks a "featured" object, the previous sets and resolved
        // entries are left unchanged.
        if (e != null || body?["featured"] is not JObject feat) { Plugin.Trace("[Forge/Online] /featured: " + e); yield break; }
        foreach (string kind in new[] { "map", "biome", "asset", "item", "npc" })
        {
            FeaturedSet f = FeaturedOf(kind);
            // Ids are rebuilt from scratch. A kind missing from the response ends up with an empty
            // list and mode "auto".
            f.Ids.Clear();
            List<Remote> freshRemotes = new();
            if (feat[kind] is JObject g)
            {
                f.Mode = g.Value<string>("mode") ?? "auto";
                foreach (JToken tok in g["items"] as JArray ?? new JArray())
                    if (tok is JObject o)
                    {
                        Remote r = Parse(o, kind);
                        // Entries without an id are dropped. Both Ids and freshRemotes keep the
                        // server's order.
                        if (r.Id.Length > 0) { f.Ids.Add(r.Id); freshRemotes.Add(r); }
                    }
            }
            else f.Mode = "auto";
            // Known is set even when the kind was absent, which separates "no recommendations"
            // from "not fetched yet".
            f.Known = true;
            _featuredRemotes[kind] = freshRemotes;
        }
        Version++;
    }

    /// <summary>
    /// Norm turns anything unrecognized into "map", so every input resolves to a shelf.
    /// </summary>
    private static Shelf Of(string kind)
        => Shelves.TryGetValue(Norm(kind), out Shelf s) ? s : Shelves["map"];

    internal static string Norm(string kind)
    {
        // Null counts as "map". Input is trimmed and lowercased, so " Biomes " gives "biome" and
        // "levels" gives "map".
        string value = (kind ?? "map").Trim().ToLowerInvariant();
        return value == "asset" || value == "assets" ? "asset"
            : value == "item" || value == "items" ? "item"
            : value == "npc" || value == "npcs" ? "npc"
            : value == "biome" || value == "biomes" ? "biome" : "map";
    }

    /// <summary>Kartenartige Einträge (Karte und Biom).</summary>
    internal static bool MapLike(string kind) => Norm(kind) == "map" || Norm(kind) == "biome";
    /// <summary>
    /// Builds the URL segment, for example "npc" gives "npcs".
    /// </summary>
    internal static string Plural(string kind) => Norm(kind) + "s";
    /// <summary>
    /// Returns the shelf's current list. Merges replace the list instead of editing it, so a list a
    /// caller already holds does not change underneath it.
    /// </summary>
    internal static IReadOnlyList<Remote> Items(string kind) => Of(kind).List;
    /// <summary>
    /// Returns null for an empty id or an id not on the shelf. The lookup ignores case.
    /// </summary>
    internal static Remote Find(string kind, string id)
        => string.IsNullOrEmpty(id) || !Of(kind).ById.TryGetValue(id, out Remote r) ? null : r;
    /// <summary>
    /// True while either a full refresh or a search for this kind is running.
    /// </summary>
    internal static bool Loading(string kind) => Of(kind).Loading || Of(kind).SearchBusy;
    internal static bool Loaded(string kind) => Of(kind).Loaded;

    /// <summary>Öffentliche Gesamtzahl und bisher geladene Einträge.</summary>
    internal static (int Total, int Loaded) PublicCount(string kind)
    {
        // PublicTotal is the server's "total" from page 1. PublicLoaded counts the unique public
        // entries collected so far in the current refresh.
        Shelf s = Of(kind);
        return (s.PublicTotal, s.PublicLoaded);
    }

    /// <summary>
    /// Null after a successful refresh. Set only when a refresh got no entries at all.
    /// </summary>
    internal static ApiError Error(string kind) => Of(kind).Error;

    // -----------------------------------------------------------------
    // Laden
    // -----------------------------------------------------------------

    /// <summary>Stößt das Laden des Katalogs an. Mit frischem Stand oder ohne aktive Verbindung geschieht nichts (kein Zugriff).</summary>
    internal static void Touch(string kind, bool force = false)
    {
        // With online disabled or no runner present, no requests are made at all.
        if (!OnlineConfig.IsEnabled || OnlineRunner.Instance == null) return;
        Shelf s = Of(kind);
        // A refresh in progress is never restarted, not even with force.
        if (!s.Loading)
        {
            // Age is measured in unscaled time. Example: with FetchedAt 10 and now 45, a shelf
            // with an error reloads because 35 > 30. Without an error it waits until the age
            // passes 90, that is, after 100.
            float age = Time.unscaledTime - s.FetchedAt;
            if (force || age > (s.Error != null ? RetrySec : FreshSec))
            {
                s.Loading = true;
                // FetchedAt is stamped at the start, so the age counts from when loading began.
                s.FetchedAt = Time.unscaledTime;
                OnlineRunner.Run(Refresh(Norm(kind), s));
            }
        }
        // Search fires only when no search is running, the wanted query differs from the last
        // handled one, and 0.45 s have passed since the last edit. Touch therefore has to keep
        // being called for a pending search to start.
        if (!s.SearchBusy && s.WantQuery != s.DoneQuery && Time.unscaledTime - s.QueryAt >= SearchDelaySec)
        {
            // DoneQuery is updated even for queries shorter than two characters. Clearing the box
            // sends no request, but the next Refresh then stops keeping earlier search hits.
            s.DoneQuery = s.WantQuery;
            // Only queries of two or more characters reach the server.
            if (s.WantQuery.Length >= 2) { s.SearchBusy = true; OnlineRunner.Run(SearchRun(Norm(kind), s, s.WantQuery)); }
        }
    }

    /// <summary>Sucheingabe – das echte Suchen startet nach <see cref="SearchDelaySec"/> Ruhe im Eingabefeld.</summary>
    internal static void Search(string kind, string q)
    {
        Shelf s = Of(kind);
        q = (q ?? "").Trim();
        // Queries are capped at 64 characters after trimming.
        if (q.Length > 64) q = q.Substring(0, 64);
        // Retyping the same query does not restart the delay.
        if (q == s.WantQuery) return;
        s.WantQuery = q;
        // Each change restarts the debounce timer that Touch checks.
        s.QueryAt = Time.unscaledTime;
    }

    /// <summary>Erzwingt eine erneute Abfrage (z.B. nach manuellem „Aktualisieren“).</summary>
    internal static void Invalidate()
    {
        // Only ages the shelves. The reload itself happens on the next Touch, because the age then
        // exceeds both thresholds.
        foreach (Shelf s in Shelves.Values) s.FetchedAt = -9999f;
    }

    /// <summary>
    /// Öffentliche Liste Seite für Seite, danach (mit Sitzung) die eigenen Inhalte – seitenweise per <c>?mine=1</c>, bei alten
    /// Servern einzeln über <c>/me</c>. Zum Schluss kommen die Empfehlungen dazu und die eigenen Stimmen werden nachgeladen.
    /// </summary>
    private static IEnumerator Refresh(string kind, Shelf s)
    {
        // requests only counts HTTP calls for the summary log line.
        bool session = false; int requests = 0;
        string plural = Plural(kind);
        Stopwatch t = Stopwatch.StartNew();
        // Without a session, every request goes out anonymously, and own content and votes are
        // skipped.
        yield return PmfSession.Ensure(v => session = v);
        // With no session, me stays empty, so no entry is marked as own by author match.
        string me = session ? PmfSession.SteamId : "";
        // got keeps entries in arrival order. have removes duplicate ids, ignoring case, across
        // public pages, own pages and featured entries.
        List<Remote> got = new(); HashSet<string> have = new(StringComparer.OrdinalIgnoreCase);
        ApiError failed = null; bool partial = false;
        // pages starts at 1 and is replaced by each response's page count. Example: a server
        // reporting 3 pages yields requests for pages 1 to 3. The loop never goes past MaxPages.
        for (int page = 1, pages = 1; page <= pages && page <= MaxPages; page++)
        {
            JObject body = null; ApiError e = null;
            requests++;
            yield return PmfApi.Get<JObject>($"/{plural}?sort=popular&limit={PageSize}&page={page}", v => body = v, x => e = x, session);
            // An error stops paging. Pages already fetched stay merged, and later code treats the
            // result as partial.
            if (e != null) { failed = e; break; }
            if (body == null) break;
            // The page count is at least 1, even if the server sends 0 or nothing.
            pages = Math.Max(1, body.Value<int?>("pages") ?? 1);
            List<Remote> batch = new();
            foreach (JToken tok in body["items"] as JArray ?? new JArray())
                if (tok is JObject o)
                {
                    Remote r = Parse(o, kind);
                    // An id seen on an earlier page is skipped, so an entry that moves between
                    // pages is not counted twice.
                    if (r.Id.Length > 0 && have.Add(r.Id)) { r.Mine = me.Length > 0 && r.AuthorId == me; got.Add(r); batch.Add(r); }
                }
            // Totals and the error reset come only from the first page.
            if (page == 1)
            {
                s.PublicTotal = body.Value<int?>("total") ?? batch.Count;
                s.Pages = pages;
                s.Error = null;
            }
            s.PagesLoaded = page; s.PublicLoaded = got.Count;
            // Each page is merged right away, so open lists fill in while paging continues.
            Upsert(s, batch);
            // Loaded turns true after the first page, before the rest arrive.
            if (page == 1 && !s.Loaded) { s.Loaded = true; Version++; }
        }
        // For biomes, a 404 with no entries counts as an empty catalog, not as an error.
        if (failed != null && got.Count == 0 && failed.Status == 404 && Norm(kind) == "biome")
        {
            // Server ohne die Biom-Endpunkte (älterer Server) – zeige einfach nur die vorhandenen Sektionen.
            s.Error = null; s.Loading = false; s.Loaded = true; Version++;
            yield break;
        }
        // When nothing at all came back, the error is stored. Entries from an earlier successful
        // load stay on the shelf, because ById is not touched here.
        if (failed != null && got.Count == 0)
        {
            s.Error = failed; s.Loading = false; s.Loaded = true; Version++;
            Plugin.Log.LogWarning($"[Forge/Online] Katalog {plural}: Workshop-Server nicht erreichbar oder Fehler ({failed}) – zeige nur lokale Inhalte.");
            yield break;
        }
        s.Error = null;
        // A failure after at least one page marks the load partial. That stops the cleanup below
        // from removing entries that were simply not reached.
        if (failed != null) partial = true;
        if (session)
        {
            // eigene Inhalte – sortiert nach letzter Änderung, damit sich ein gerade veröffentlichter Eintrag direkt wiederfindet
            bool mineOk = false;
            for (int page = 1, pages = 1; page <= pages && page <= MineMaxPages; page++)
            {
                JObject body = null; ApiError e = null;
                requests++;
                yield return PmfApi.Get<JObject>($"/{plural}?mine=1&sort=updated&limit={MinePageSize}&page={page}", v => body = v, x => e = x, true);
                // The response must echo "mine": true. Otherwise the server ignored the filter,
                // and its items are not taken as own content.
                if (e != null || body == null || !(body.Value<bool?>("mine") ?? false))
                {
                    // A failure on a later page marks the load partial. A failure on page 1 only
                    // triggers the fallback.
                    if (page != 1)
                    {
                        partial = true;
                        Plugin.Trace($"[Forge/Online] eigene {plural}, Seite {page}: {e}");
                    }
                    break;
                }
                mineOk = true;
                pages = Math.Max(1, body.Value<int?>("pages") ?? 1);
                // MineTotal stays -1 if no own page ever arrives.
                if (page == 1) s.MineTotal = body.Value<int?>("total") ?? 0;
                List<Remote> batch = new();
                foreach (JToken tok in body["items"] as JArray ?? new JArray())
                    if (tok is JObject o)
                    {
                        Remote r = Parse(o, kind);
                        // Own entries without an id are skipped.
                        if (r.Id.Length == 0) continue;
                        r.Mine = true;
                        if (have.Add(r.Id)) got.Add(r);
                        else CopySummary(r, got.First(x => string.Equals(x.Id, r.Id, StringComparison.OrdinalIgnoreCase)));
                        // Duplicates are still passed to Upsert, which copies them into the
                        // shelf's existing instance.
                        batch.Add(r);
                    }
                Upsert(s, batch);
            }
            // alter Server ohne `?mine=1`: eigene Inhalte einzeln über /me holen
            if (!mineOk) yield return MineOneByOne(kind, plural, s, got, have, () => requests++);
        }
        // If /featured was fetched less than 60 s ago, this returns at once and the earlier
        // resolved entries are used.
        yield return FetchFeatured();
        // aufgelöste Empfehlungen mitführen – auch die, die auf keiner geladenen Seite des Katalogs stehen
        if (_featuredRemotes.TryGetValue(kind, out List<Remote> featured))
            foreach (Remote r in featured)
                if (have.Add(r.Id)) got.Add(r);
        // The author match also covers the featured entries that were just added.
        foreach (Remote r in got) r.Mine = r.Mine || (me.Length > 0 && r.AuthorId == me);
        if (session)
        {
            // Only foreign entries whose vote is still unknown are asked about.
            List<Remote> unknown = got.Where(r => !r.Mine && !r.VoteKnown).ToList();
            if (unknown.Count > 0)
            {
                // Counts requests in chunks of 200, rounded up. Example: 450 unknown entries give
                // (450+199)/200 = 3.
                requests += (unknown.Count + 199) / 200;
                yield return FetchMyVotes(unknown);
            }
        }
        // Builds the new shelf content. An existing instance is kept and updated with the new
        // data, and only unseen ids add new instances.
        var keep = new Dictionary<string, Remote>(StringComparer.OrdinalIgnoreCase);
        foreach (Remote r in got)
        {
            if (s.ById.TryGetValue(r.Id, out Remote old))
            {
                if (!ReferenceEquals(old, r)) CopySummary(r, old);
                keep[r.Id] = old;
            }
            else keep[r.Id] = r;
        }
        // Einträge, die diesmal nicht kamen, bleiben nur bei unvollständigem Abruf oder als Suchtreffer (fremde Inhalte) stehen
        foreach (KeyValuePair<string, Remote> kv in s.ById)
            if (!keep.ContainsKey(kv.Key) && (partial || (!kv.Value.Mine && s.DoneQuery.Length > 0)))
                keep[kv.Key] = kv.Value;
        // ById is rebuilt from keep, and List is then derived from it.
        s.ById.Clear();
        foreach (KeyValuePair<string, Remote> kv in keep) s.ById[kv.Key] = kv.Value;
        s.List = s.ById.Values.ToList();
        // Loading is cleared only here, so Touch cannot start a second refresh while this one
        // pages.
        s.Loading = false; s.Loaded = true; Version++;
        Plugin.Log.LogInfo($"[Forge/Online] Katalog {plural}: {s.List.Count} Einträge (öffentlich {s.PublicLoaded}/{s.PublicTotal} in {s.PagesLoaded} Seite(n), eigene {s.List.Count(r => r.Mine)}) – {requests} Anfrage(n) in {t.ElapsedMilliseconds} ms.");
    }

    /// <summary>Neue bzw. aktualisierte Einträge ins Regal übernehmen; vorhandene Instanzen bleiben erhalten.</summary>
    private static void Upsert(Shelf s, List<Remote> fresh)
    {
        // An empty batch changes nothing and does not bump Version.
        if (fresh.Count == 0) return;
        foreach (Remote r in fresh)
        {
            // An id already on the shelf keeps its instance, and the new data is copied into it.
            if (s.ById.TryGetValue(r.Id, out Remote old))
            {
                if (!ReferenceEquals(old, r)) CopySummary(r, old);
            }
            else s.ById[r.Id] = r;
        }
        // A new list is built on every merge instead of editing the old one.
        s.List = s.ById.Values.ToList();
        Version++;
    }

    /// <summary>Eigene aktive Inhalte dieser Art aus <c>/me</c> lesen und jeden fehlenden einzeln abrufen.</summary>
    private static IEnumerator MineOneByOne(string kind, string plural, Shelf s, List<Remote> got, HashSet<string> have, Action counted)
    {
        JObject meBody = null;
        counted();
        // Errors are only traced. A null body makes the loop below run zero times.
        yield return PmfApi.Get<JObject>("/me", v => meBody = v, x => Plugin.Trace("[Forge/Online] /me: " + x), true);
        foreach (JToken tok in meBody?["contents"] as JArray ?? new JArray())
        {
            // Kind is compared after Norm, so a missing "type" counts as "map".
            if (tok is not JObject o || Norm(o.Value<string>("type")) != kind) continue;
            string id = o.Value<string>("id") ?? "";
            // Skips empty ids, ids already collected and any content whose status is not "active".
            if (id.Length == 0 || have.Contains(id) || !string.Equals(o.Value<string>("status"), "active", StringComparison.OrdinalIgnoreCase)) continue;
            JObject d = null;
            counted();
            // One request is made per missing own item. A failed request leaves d null, and the
            // item is skipped.
            yield return PmfApi.Get<JObject>($"/{plural}/{System.Uri.EscapeDataString(id)}", v => d = v,
                x => Plugin.Trace($"[Forge/Online] eigener Inhalt {id}: {x}"), true);
            if (d == null) continue;
            Remote r = Parse(d, kind);
            // The single-item response is a detail response, so description, license and credits
            // are filled too.
            ApplyDetail(r, d);
            r.Mine = true;
            got.Add(r);
            have.Add(id);
            // Each item is merged at once and also added to have, so later steps do not add it
            // again.
            Upsert(s, new List<Remote> { r });
        }
    }

    /// <summary>Serverseitig suchen.</summary>
    private static IEnumerator SearchRun(string kind, Shelf s, string q)
    {
        JObject body = null; ApiError e = null;
        // One page of PageSize results only. The request is authenticated only when the session is
        // valid.
        yield return PmfApi.Get<JObject>($"/{Plural(kind)}?sort=popular&limit={PageSize}&q={System.Uri.EscapeDataString(q)}", v => body = v, x => e = x, PmfSession.Valid);
        // Cleared before the result is handled, so Touch can start the next search even if this
        // one failed.
        s.SearchBusy = false;
        // A failed search is not retried, because DoneQuery already holds this query until the
        // input changes.
        if (e != null || body == null) { Plugin.Trace($"[Forge/Online] Suche „{q}“ in {Plural(kind)}: {e}"); yield break; }
        int before = s.ById.Count; string me = PmfSession.Valid ? PmfSession.SteamId : "";
        foreach (JToken tok in body["items"] as JArray ?? new JArray())
            if (tok is JObject o)
            {
                Remote r = Parse(o, kind);
                // Mine is set from the author match against the current session id.
                r.Mine = me.Length > 0 && r.AuthorId == me;
                // Known ids are updated in place. Only new ids grow the dictionary.
                if (s.ById.TryGetValue(r.Id, out Remote existing)) CopySummary(r, existing);
                else s.ById[r.Id] = r;
            }
        // The list is rebuilt and Version bumped only when new ids were added.
        if (s.ById.Count != before) { s.List = s.ById.Values.ToList(); Version++; }
    }

    private static IEnumerator FetchMyVotes(List<Remote> list)
    {
        // Ids are sent in chunks of 200 per request, joined with commas after URL-escaping.
        for (int i = 0; i < list.Count; i += 200)
        {
            List<Remote> chunk = list.Skip(i).Take(200).ToList();
            JObject body = null;
            yield return PmfApi.Get<JObject>("/me/votes?ids=" + string.Join(",", chunk.Select(r => Uri.EscapeDataString(r.Id))),
                v => body = v, x => Plugin.Trace("[Forge/Online] /me/votes: " + x), true);
            // If a chunk fails, VoteKnown stays false, so the next refresh asks again.
            if (body?["votes"] is JObject votes)
                foreach (Remote r in chunk) { r.MyVote = votes.Value<int?>(r.Id) ?? 0; r.VoteKnown = true; }
        }
    }

    /// <summary>Volle Angaben (Beschreibung, Lizenz, Änderungen, Abhängigkeiten, Credits) für einen Eintrag holen.</summary>
    internal static void LoadDetail(Remote r)
    {
        // Requests are not repeated while one is running or after one has finished. Without a
        // runner, nothing happens.
        if (r == null || r.DetailLoaded || r.DetailLoading || OnlineRunner.Instance == null) return;
        r.DetailLoading = true;
        OnlineRunner.Run(DetailRun(r));
    }

    private static IEnumerator DetailRun(Remote r)
    {
        JObject d = null; ApiError e = null;
        yield return PmfApi.Get<JObject>($"/{Plural(r.Kind)}/{System.Uri.EscapeDataString(r.Id)}", v => d = v, x => e = x, PmfSession.Valid);
        r.DetailLoading = false;
        // A failed detail request still sets DetailLoaded, so it is not retried automatically.
        if (d == null) { Plugin.Trace($"[Forge/Online] Detail {r.Kind}/{r.Id}: {e}"); r.DetailLoaded = true; yield break; }
        // The summary is re-parsed and copied onto the existing instance, so references to r see
        // the update. An entry that was already own stays own.
        Remote fresh = Parse(d, r.Kind);
        fresh.Mine = r.Mine || (d.Value<bool?>("mine") ?? false);
        CopySummary(fresh, r);
        // ApplyDetail fills the detail fields on r itself, because CopySummary only carries detail
        // from a source that has it.
        ApplyDetail(r, d);
        Version++;
    }

    // -----------------------------------------------------------------
    // Eigene Aktionen (bestätigt im Mod)
    // -----------------------------------------------------------------

    /// <summary>Eigene Stimme abgeben (1–5) oder zurückziehen (0). Eigene Inhalte lassen sich nur mit <paramref name="force"/> bewerten;
    /// lehnt der Server ab, wird die lokale Stimme zurückgesetzt.</summary>
    internal static void Vote(Remote r, int stars, Action<bool, string, string> done, bool force = false)
    {
        if (r == null) return;
        // Own content is refused locally unless force is set. The callback gets German and English
        // text.
        if (r.Mine && !force)
        {
            done?.Invoke(false, "Eigene Inhalte kannst du nicht bewerten.", "You can’t rate your own content.");
            return;
        }
        // Optimistic update: the clamped vote is shown at once and the previous value is kept for
        // rollback. Example: 7 becomes 5 and -1 becomes 0.
        int before = r.MyVote; r.MyVote = Mathf.Clamp(stars, 0, 5); Version++;
        OnlineRunner.Run(VoteRun(r, r.MyVote, before, done));
    }

    private static IEnumerator VoteRun(Remote r, int stars, int before, Action<bool, string, string> done)
    {
        JObject body = null; ApiError e = null;
        // Sends the vote value in a JSON body. A value of 0 withdraws the vote.
        yield return PmfApi.Send<JObject>("PUT", $"/{Plural(r.Kind)}/{System.Uri.EscapeDataString(r.Id)}/vote", new { v = stars }, v => body = v, x => e = x, true);
        if (e != null)
        {
            // On rejection, the previous vote is restored.
            r.MyVote = before; Version++;
            string German, English;
            // The server's own_content code marks the entry as own, so later local checks block
            // the attempt.
            if (e.Code == "own_content")
            {
                r.Mine = true;
                German = "Eigene Inhalte kannst du nicht bewerten (Server-Regel).";
                English = "You can’t rate your own content (server rule).";
            }
            else PmfApi.Describe(e, out German, out English);
            Plugin.Log.LogWarning($"[Forge/Online] Stimme für {r.Kind}/{r.Id} abgelehnt: {e}");
            done?.Invoke(false, German, English);
            yield break;
        }
        // Server values replace the local ones. Fields missing from the response keep their
        // current value.
        r.VoteAvg = body?.Value<float?>("avg") ?? r.VoteAvg;
        r.VoteCount = body?.Value<int?>("count") ?? r.VoteCount;
        r.MyVote = body?.Value<int?>("mine") ?? stars;
        // When the server leaves out "counted", the vote is treated as counted.
        bool counted = body?.Value<bool?>("counted") ?? true;
        Version++;
        Plugin.Log.LogInfo($"[Forge/Online] Stimme {stars} für {r.Kind}/{r.Id} gespeichert (Mittel {r.VoteAvg:0.00}, {r.VoteCount} Stimmen, zählt {(counted ? "ja" : "noch nicht")}).");
        // Three outcomes: withdrawn, saved but not counted yet, or saved and counted.
        if (stars == 0) done?.Invoke(true, "Stimme zurückgezogen.", "Vote withdrawn.");
        else if (!counted)
            done?.Invoke(true, $"Stimme gespeichert ({stars}/5) – sie zählt, sobald dein Konto vertraut ist (Steam-Ticket oder 7 Tage).",
                               $"Vote saved ({stars}/5) – it counts once your account is trusted (Steam ticket or 7 days).");
        else done?.Invoke(true, $"Danke! {stars} von 5 Sternen gespeichert.", $"Thanks! Your {stars}-star rating is saved.");
    }

    /// <summary>Inhalt mit Grund <paramref name="reason"/> melden, optional mit Freitext <paramref name="text"/> (gekürzt auf
    /// <see cref="ReportTextMax"/>).</summary>
    internal static void Report(Remote r, string reason, Action<bool, string, string> done, string text = null)
    {
        if (r == null) return;
        // Text is trimmed and cut to 500 characters. Empty text is sent as null.
        text = (text ?? "").Trim();
        if (text.Length > ReportTextMax) text = text.Substring(0, ReportTextMax);
        OnlineRunner.Run(ReportRun(r, reason, text.Length > 0 ? text : null, done));
    }

    private static IEnumerator ReportRun(Remote r, string reason, string text, Action<bool, string, string> done)
    {
        JObject body = null; ApiError e = null;
        // Sends reason and text in the body. The reason is passed through unchecked.
        yield return PmfApi.Send<JObject>("POST", $"/{Plural(r.Kind)}/{System.Uri.EscapeDataString(r.Id)}/report",
            new { reason, text }, v => body = v, x => e = x, true);
        if (e != null)
        {
            PmfApi.Describe(e, out string German, out string English);
            // The own_content message overrides whatever Describe produced.
            if (e.Code == "own_content") { German = "Eigene Inhalte kannst du nicht melden."; English = "You can’t report your own content."; }
            Plugin.Log.LogWarning($"[Forge/Online] Meldung für {r.Kind}/{r.Id} abgelehnt: {e}");
            done?.Invoke(false, German, English);
            yield break;
        }
        // The server flags repeat reports. Both cases count as success.
        bool dup = body?.Value<bool?>("duplicate") ?? false;
        Plugin.Log.LogInfo($"[Forge/Online] {r.Kind}/{r.Id} gemeldet ({reason}{(text != null ? ", mit Text" : "")}{(dup ? ", schon früher gemeldet" : "")}).");
        done?.Invoke(true, dup ? "Schon gemeldet – danke." : "Gemeldet – danke, der Admin sieht es sich an.",
                           dup ? "Already reported – thanks." : "Reported – thanks, an admin will take a look.");
    }

    /// <summary>Meldet einen Download an den Server und übernimmt den neuen Zählerstand.</summary>
    internal static void CountDownload(Remote r)
    {
        // Does nothing for entries without an id, or when no runner or no enabled connection is
        // present.
        if (r == null || string.IsNullOrEmpty(r.Id) || OnlineRunner.Instance == null || !OnlineConfig.IsEnabled) return;
        OnlineRunner.Run(CountDownloadRun(r));
    }

    private static IEnumerator CountDownloadRun(Remote r)
    {
        JObject body = null; ApiError e = null;
        yield return PmfApi.Send<JObject>("POST", $"/{Plural(r.Kind)}/{System.Uri.EscapeDataString(r.Id)}/downloaded",
            new { }, v => body = v, x => e = x, true);
        if (e != null) { Plugin.Log.LogWarning($"[Forge/Online] Download von {r.Kind}/{r.Id} melden: {e}"); yield break; }
        // The local counter is only replaced when the server returns a number.
        int? after = body?.Value<int?>("downloads");
        if (after != null) r.Downloads = after.Value;
        // When "counted" is missing or false, the log says the download was already counted.
        Plugin.Log.LogInfo($"[Forge/Online] Download von {r.Kind}/{r.Id} gemeldet ({(body?.Value<bool?>("counted") ?? false ? "gezählt" : "schon gezählt")}, jetzt {r.Downloads}).");
    }

    /// <summary>Meldet einen Kartenstart an den Server (er zählt <c>plays</c>). Nur für Karten mit Online-Verknüpfung;
    /// derselbe Start wird innerhalb von 5 Minuten nur einmal gemeldet.</summary>
    internal static void CountPlay(string mapDir, bool lobby)
    {
        if (string.IsNullOrEmpty(mapDir) || OnlineRunner.Instance == null || !OnlineConfig.IsEnabled) return;
        // Maps without a stored online link are not reported.
        OnlineLink link = MapPublisher.ReadLink(mapDir);
        if (link == null) return;
        // Prefers the link's OnlineId and otherwise uses its Id.
        string id = !string.IsNullOrWhiteSpace(link.OnlineId) ? link.OnlineId.Trim() : link.Id.Trim();
        float now = Time.realtimeSinceStartup;
        // A start of the same id within 300 s is ignored. Example: starts at 100 s and 250 s send
        // one report, and a start at 401 s sends another. Solo and lobby share this check. The
        // time is stamped before the request, so a failed report still blocks repeats.
        if (id == _lastPlayId && (now - _lastPlayAt) < 300f) return;
        _lastPlayId = id; _lastPlayAt = now;
        OnlineRunner.Run(CountPlayRun(id, lobby));
    }

    /// <summary>
    /// The very low start time makes sure the first start is never suppressed.
    /// </summary>
    private static string _lastPlayId = ""; private static float _lastPlayAt = -1e9f;

    private static IEnumerator CountPlayRun(string id, bool lobby)
    {
        JObject body = null; ApiError e = null;
        // Always posts to the map endpoint, with mode "lobby" or "solo".
        yield return PmfApi.Send<JObject>("POST", $"/maps/{System.Uri.EscapeDataString(id)}/played",
            new { mode = lobby ? "lobby" : "solo" }, v => body = v, x => e = x, true);
        if (e != null) { Plugin.Log.LogWarning($"[Forge/Online] Kartenstart von map/{id} melden: {e}"); yield break; }
        int? after = body?.Value<int?>("plays");
        // The local plays counter is updated only if the map is on the shelf and the server
        // returned a count.
        Remote r = Find("map", id);
        if (r != null && after != null) r.Plays = after.Value;
        Plugin.Log.LogInfo($"[Forge/Online] Kartenstart von map/{id} gemeldet ({(lobby ? "Lobby" : "solo")}, {(body?.Value<bool?>("counted") ?? false ? "gezählt" : "nicht gezählt")}, jetzt {after?.ToString() ?? "?"} Plays).");
    }

    /// <summary>Ein Abo auf dem Server anlegen oder entfernen (die Abo-Liste wird gelesen, angepasst und zurückgeschrieben).</summary>
    internal static void SyncSubscription(string kind, string id, bool on)
    {
        if (string.IsNullOrEmpty(id) || OnlineRunner.Instance == null || !OnlineConfig.IsEnabled) return;
        OnlineRunner.Run(SubRun(Norm(kind), id, on));
    }

    private static IEnumerator SubRun(string kind, string id, bool on)
    {
        JObject cur = null; ApiError e = null;
        // Read, modify, write: the whole subscription list is fetched, edited and written back in
        // full.
        yield return PmfApi.Get<JObject>("/me/subscriptions", v => cur = v, x => e = x, true);
        if (e != null) { Plugin.Log.LogWarning($"[Forge/Online] Abos lesen: {e}"); yield break; }
        var list = new List<object>(); bool listed = false;
        foreach (JToken tok in cur?["items"] as JArray ?? new JArray())
        {
            string k = tok.Value<string>("type"), i = tok.Value<string>("id");
            // Entries without an id or marked removed are skipped, so they are left out of the
            // list written back.
            if (string.IsNullOrEmpty(i) || tok.Value<string>("status") == "removed") continue;
            // A match needs the same id (ignoring case) and the same normalized kind. When
            // unsubscribing, the matching entry is not copied.
            if (string.Equals(i, id, StringComparison.OrdinalIgnoreCase) && Norm(k) == kind) { listed = true; if (!on) continue; }   // abgemeldet: nicht übernehmen
            list.Add(new { type = k, id = i });
        }
        if (on && !listed) list.Add(new { type = kind, id = id });
        // Nothing is written when the state already matches: subscribing to a listed item, or
        // unsubscribing from an unlisted one.
        if (on == listed) yield break;   // schon im gewünschten Zustand
        JObject res = null; e = null;
        yield return PmfApi.Send<JObject>("PUT", "/me/subscriptions", new { items = list }, v => res = v, x => e = x, true);
        if (e != null) Plugin.Log.LogWarning($"[Forge/Online] Abo {kind}/{id} nicht gespeichert: {e}");
        else
        {
            Plugin.Log.LogInfo($"[Forge/Online] Server-Abo {kind}/{id} {(on ? "angelegt" : "entfernt")}.");
            Remote r = Find(kind, id);
            // The local subscriber count moves by one and never goes below 0.
            if (r != null) { r.Subs = Math.Max(0, r.Subs + (on ? 1 : -1)); Version++; }
        }
    }

    // -----------------------------------------------------------------
    // Parsen
    // -----------------------------------------------------------------

    private static Remote Parse(JObject o, string kind)
    {
        // Every missing field gets a default: empty text or 0. Kind comes from the JSON "type"
        // when present, else from the argument. HasThumb only records whether a thumbUrl was sent.
        Remote r = new()
        {
            Id = o.Value<string>("id") ?? "",
            Kind = Norm(o.Value<string>("type") ?? kind),
            Title = o.Value<string>("title") ?? "",
            Category = o.Value<string>("category") ?? "",
            Difficulty = o.Value<string>("difficulty") ?? "",
            Rev = o.Value<int?>("rev") ?? 0,
            Sha256 = o.Value<string>("sha256") ?? "",
            Size = o.Value<long?>("size") ?? 0,
            UnpackedSize = o.Value<long?>("unpackedSize") ?? 0,
            Files = o.Value<int?>("files") ?? 0,
            HasThumb = !string.IsNullOrEmpty(o.Value<string>("thumbUrl")),
            Subs = o.Value<int?>("subs") ?? 0,
            Downloads = o.Value<int?>("downloads") ?? 0,
            Plays = o.Value<int?>("plays") ?? 0,
            CreatedAt = o.Value<long?>("createdAt") ?? 0,
            UpdatedAt = o.Value<long?>("updatedAt") ?? 0,
            Visibility = o.Value<string>("visibility") ?? "public",
        };
        // The play block is optional. Without it, players and biome fields keep their defaults.
        if (o["play"] is JObject play)
        {
            r.PlayMode = play.Value<string>("mode") ?? "";
            r.PlayLineup = play.Value<string>("lineup") ?? "";
            if (play["players"] is JObject players)
            {
                r.PlayersMin = players.Value<int?>("min") ?? 0;
                r.PlayersMax = players.Value<int?>("max") ?? 0;
                r.PlayersRecMin = players.Value<int?>("recMin") ?? 0;
                r.PlayersRecMax = players.Value<int?>("recMax") ?? 0;
            }
            if (play["biome"] is JObject biome)
            {
                r.BiomeSize = biome.Value<string>("size") ?? "";
                r.BiomeCharacter = biome.Value<string>("character") ?? "";
                r.BiomeLength = biome.Value<float?>("length") ?? 0f;
                r.BiomeGain = biome.Value<float?>("gain") ?? 0f;
                r.BiomeLuggage = biome.Value<int?>("luggage") ?? 0;
                if (biome["profile"] is JArray profile)
                    r.BiomeProfile = profile.Select(t => t.Type != JTokenType.Null ? t.Value<float>() : (float?)null).ToList();
            }
        }
        if (o["author"] is JObject author)
        {
            r.Author = author.Value<string>("name") ?? "";
            r.AuthorId = author.Value<string>("steamId") ?? "";
        }
        // Only an integer myVote counts as known. A null or missing value leaves VoteKnown false.
        if (o["myVote"] != null && o["myVote"].Type == JTokenType.Integer)
        {
            r.MyVote = o.Value<int>("myVote");
            r.VoteKnown = true;
        }
        // The "mine" flag can only set Mine to true, never clear it.
        if (o.Value<bool?>("mine") ?? false) r.Mine = true;
        // ModKnown is set whenever the key exists, even with a null value. Only an object fills
        // the timestamp and reason.
        if (o.TryGetValue("modPrivate", out JToken mp))
        {
            r.ModKnown = true;
            if (mp is JObject m)
            {
                r.ModPrivateAt = m.Value<long?>("at") ?? 0;
                r.ModPrivateReason = m.Value<string>("reason") ?? "";
            }
        }
        if (o["votes"] is JObject votes)
        {
            r.VoteAvg = votes.Value<float?>("avg") ?? 0f;
            r.VoteCount = votes.Value<int?>("count") ?? 0;
        }
        if (o["tags"] is JArray tags)
            r.Tags = tags.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return r;
    }

    /// <summary>Einen Eintrag aus einer vollen Detail-Antwort (<c>/{type}/{id}</c>) bauen.</summary>
    internal static Remote FromDetail(JObject d, string kind)
    {
        // Parses the summary fields first, then adds the detail fields on the same object.
        Remote r = Parse(d, kind);
        ApplyDetail(r, d);
        return r;
    }

    private static void ApplyDetail(Remote r, JObject d)
    {
        // Unlike Parse, a detail response without modPrivate clears the moderation fields, so
        // ModPrivate becomes false.
        if (d["modPrivate"] is JObject mp)
        {
            r.ModPrivateAt = mp.Value<long?>("at") ?? 0;
            r.ModPrivateReason = mp.Value<string>("reason") ?? "";
        }
        else
        {
            r.ModPrivateAt = 0;
            r.ModPrivateReason = "";
        }
        r.Description = d.Value<string>("description") ?? "";
        r.License = d.Value<string>("license") ?? "";
        // The changelog comes from the first revision in the array. An empty or missing array
        // keeps the previous text.
        if (d["revisions"] is JArray revs && revs.Count > 0)
            r.Changelog = revs[0].Value<string>("changelog") ?? "";
        // Dependencies may be plain strings or objects with an "id". Empty values are dropped.
        // Without a deps object, the previous lists stay.
        if (d["deps"] is JObject deps)
        {
            r.DepModels = (deps["models"] as JArray ?? new JArray())
                .Select(x => x.Type == JTokenType.String ? (string)x : x.Value<string>("id"))
                .Where(x => !string.IsNullOrEmpty(x)).ToList();
            r.DepItems = (deps["items"] as JArray ?? new JArray())
                .Select(x => x.Type == JTokenType.String ? (string)x : x.Value<string>("id"))
                .Where(x => !string.IsNullOrEmpty(x)).ToList();
        }
        // Credits are rebuilt from scratch on every detail load.
        r.Credits = new List<(AssetOrigin origin, string title, string type, string id)>();
        if (d["credits"] is JArray credits)
        {
            foreach (JObject c in credits.OfType<JObject>())
            {
                AssetOrigin origin = new()
                {
                    Kind = c.Value<string>("kind") ?? "",
                    Creator = c.Value<string>("creator") ?? "",
                    Tool = c.Value<string>("tool") ?? "",
                    Source = c.Value<string>("source") ?? "",
                    License = c.Value<string>("license") ?? "",
                    Credit = c.Value<string>("credit") ?? "",
                };
                // The credit title falls back to the id, then to empty text.
                r.Credits.Add((origin, c.Value<string>("title") ?? c.Value<string>("id") ?? "", c.Value<string>("type") ?? "", c.Value<string>("id") ?? ""));
            }
        }
        if (d.Value<bool?>("mine") ?? false) r.Mine = true;
        // Setting DetailLoaded lets CopySummary carry these fields to other instances later.
        r.DetailLoaded = true;
    }

    /// <summary>
    /// Copies summary fields from a freshly parsed entry onto a kept instance. Lists such as Tags
    /// are shared, not duplicated.
    /// </summary>
    private static void CopySummary(Remote from, Remote to)
    {
        to.Title = from.Title;
        to.Category = from.Category;
        to.Difficulty = from.Difficulty;
        to.Rev = from.Rev;
        to.Sha256 = from.Sha256;
        to.Size = from.Size;
        to.UnpackedSize = from.UnpackedSize;
        to.Files = from.Files;
        to.HasThumb = from.HasThumb;
        to.Subs = from.Subs;
        to.Downloads = from.Downloads;
        to.Plays = from.Plays;
        to.CreatedAt = from.CreatedAt;
        to.UpdatedAt = from.UpdatedAt;
        to.Visibility = from.Visibility;
        to.Author = from.Author;
        to.AuthorId = from.AuthorId;
        to.VoteAvg = from.VoteAvg;
        to.VoteCount = from.VoteCount;
        to.Tags = from.Tags;
        // Mine is never cleared by a merge.
        to.Mine = from.Mine || to.Mine;
        // A vote is copied only if the source knows it or holds a non-zero vote. VoteKnown can
        // only turn true.
        if (from.VoteKnown || from.MyVote != 0)
        {
            to.MyVote = from.MyVote;
            to.VoteKnown |= from.VoteKnown;
        }
        // Moderation data is copied only when the source carried it, either in its summary or
        // through a detail load.
        if (from.DetailLoaded || from.ModKnown)
        {
            to.ModPrivateAt = from.ModPrivateAt;
            to.ModPrivateReason = from.ModPrivateReason;
            to.ModKnown |= from.ModKnown;
        }
        // Detail fields move only from a source that loaded its details, so a plain list merge
        // keeps existing descriptions.
        if (from.DetailLoaded)
        {
            to.Description = from.Description;
            to.License = from.License;
            to.Changelog = from.Changelog;
            to.DepModels = from.DepModels;
            to.DepItems = from.DepItems;
            to.Credits = from.Credits;
            to.DetailLoaded = true;
        }
    }

    /// <summary>
    /// Timestamps are Unix milliseconds. A value of 0 or less gives DateTime.MinValue, and any
    /// other value gives local time.
    /// </summary>
    private static DateTime FromMs(long ms)
        => ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime : DateTime.MinValue;

    /// <summary>Zustand eines Regals als JSON (für Diagnose).</summary>
    internal static Newtonsoft.Json.Linq.JObject Describe(string kind)
    {
        // Diagnostic snapshot of one shelf. "loading" covers both refresh and search, and
        // updatedAt is written as invariant millisecond text.
        Shelf s = Of(kind);
        return new JObject
        {
            ["kind"] = Norm(kind),
            ["loaded"] = s.Loaded,
            ["loading"] = s.Loading || s.SearchBusy,
            ["error"] = s.Error?.ToString(),
            ["offline"] = s.Error?.Offline ?? false,
            ["query"] = s.DoneQuery,
            ["count"] = s.List.Count,
            ["publicTotal"] = s.PublicTotal,
            ["publicLoaded"] = s.PublicLoaded,
            ["pages"] = s.Pages,
            ["pagesLoaded"] = s.PagesLoaded,
            ["mineTotal"] = s.MineTotal,
            ["items"] = new JArray(s.List.Select(r => new JObject
            {
                ["id"] = r.Id, ["title"] = r.Title, ["author"] = r.Author, ["rev"] = r.Rev, ["size"] = r.Size,
                ["votes"] = new JObject { ["avg"] = r.VoteAvg, ["count"] = r.VoteCount, ["mine"] = r.MyVote },
                ["downloads"] = r.Downloads, ["plays"] = r.Plays, ["mineContent"] = r.Mine,
                ["visibility"] = r.Visibility, ["thumb"] = r.HasThumb,
                ["updatedAt"] = r.UpdatedAt.ToString(CultureInfo.InvariantCulture),
            }))
        };
    }

    /// <summary>Ein Inhalt so, wie der Server ihn liefert.</summary>
    internal sealed class Remote
    {
        internal string Id = "";
        internal string Kind = "map";
        internal string Title = "";
        internal string Description = "";
        internal string Author = "";
        internal string AuthorId = "";
        internal string Category = "";
        internal string Difficulty = "";
        /// <summary>
        /// Revision number from the server, 0 when missing. It also keys the thumbnail cache.
        /// </summary>
        internal int Rev;
        internal string Sha256 = "";
        internal int Files;
        internal int VoteCount;
        internal int Subs;
        internal int Downloads;                       // Gesamtzahl gemeldeter Herunterladungen (<c>POST /…/downloaded</c>)
        internal int Plays;                           // Gesamtzahl gemeldeter Kartenstarts (<c>POST /maps/…/played</c>)
        internal int MyVote;                          // 0 = keine Stimme
        internal float VoteAvg;
        internal long Size;
        internal long UnpackedSize;
        internal long CreatedAt;
        internal long UpdatedAt;
        internal bool HasThumb;
        internal bool Mine;
        internal bool DetailLoaded;
        internal bool DetailLoading;
        internal string Visibility = "public";
        internal long ModPrivateAt;
        /// <summary>
        /// Any positive moderation timestamp counts as moderated private.
        /// </summary>
        internal bool ModPrivate => ModPrivateAt > 0;
        /// <summary>
        /// Only the visibility "unlisted" counts as private, compared without case.
        /// </summary>
        internal bool Private => string.Equals(Visibility, "unlisted", StringComparison.OrdinalIgnoreCase);
        internal string License = "";
        internal string Changelog = "";
        internal List<(AssetOrigin origin, string title, string type, string id)> Credits = new();
        internal List<string> Tags = new();
        /// <inheritdoc cref="ModPrivate"/>
        internal string ModPrivateReason = "";
        internal List<string> DepModels = new();
        internal List<string> DepItems = new();
        /// <summary>Die eigene Stimme ist vom Server bekannt.</summary>
        internal bool VoteKnown;
        /// <summary>Der Server hat den <c>modPrivate</c>-Status mitgeliefert.</summary>
        internal bool ModKnown;
        internal int PlayersMin, PlayersMax;       // Spielendenanzahl (Karte / Biom)
        internal int PlayersRecMin, PlayersRecMax;
        internal string PlayMode = "";
        internal string PlayLineup = "";
        internal string BiomeSize = "";
        internal float BiomeLength, BiomeGain;
        internal int BiomeLuggage;
        internal string BiomeCharacter = "";
        /// <summary>
        /// Stays null when the server sends no profile. Null elements mark missing samples.
        /// </summary>
        internal List<float?> BiomeProfile;

        /// <summary>
        /// Converted through FromMs, so an unset timestamp becomes DateTime.MinValue.
        /// </summary>
        internal DateTime Created => FromMs(CreatedAt);
        internal DateTime Updated => FromMs(UpdatedAt);

        /// <summary>Vorschaubild aus dem Bild-Cache.</summary>
        internal Texture2D Thumb => HasThumb ? ThumbCache.Get(Kind, Id, Rev) : null;

        /// <summary>Für den gemeinsamen Cache (<see cref="MapCache"/>):
        /// <c>Size</c> = ausgepackte Größe (sonst Paketgröße), <c>Pkg</c> = SHA-256 des Pakets.</summary>
        internal MapRef ToRef() => new()
        {
            Id = Id, Kind = Kind, Title = Title, Rev = Rev, Pkg = Sha256 ?? "",
            Size = UnpackedSize > 0 ? UnpackedSize : Size, Files = Files, Visibility = Visibility, Author = Author,
        };
    }

    /// <summary>Regal einer Art: geladene Einträge, Lade-/Suchzustand und Seitenzähler.</summary>
    private sealed class Shelf
    {
        /// <summary>
        /// True from the moment Touch starts a refresh until Refresh finishes, including after
        /// failures.
        /// </summary>
        internal bool Loading;
        internal bool Loaded;
        /// <summary>
        /// True while a SearchRun is running. Touch starts no second search until it clears.
        /// </summary>
        internal bool SearchBusy;
        internal int PublicTotal;
        internal int PublicLoaded;
        internal int Pages;
        internal int PagesLoaded;
        /// <summary>
        /// Set only when a refresh collected no entries. Touch then retries after RetrySec instead
        /// of FreshSec.
        /// </summary>
        internal ApiError Error;
        /// <summary>
        /// Time of the last query change, used for the debounce.
        /// </summary>
        internal float QueryAt;
        /// <summary>
        /// Authoritative store, keyed by id without case. List is rebuilt from it after each merge.
        /// </summary>
        internal readonly Dictionary<string, Remote> ById = new(StringComparer.OrdinalIgnoreCase);
        internal List<Remote> List = new();
        /// <summary>
        /// -1 means the own-content total has not been received.
        /// </summary>
        internal int MineTotal = -1;
        /// <summary>
        /// The start value makes the first Touch load at once, and Invalidate resets to it.
        /// </summary>
        internal float FetchedAt = -9999f;
        /// <summary>
        /// WantQuery is the latest input. DoneQuery is the last query the debounce handled, even if
        /// it sent no request.
        /// </summary>
        internal string WantQuery = "";
        internal string DoneQuery = "";
    }

    /// <summary>Die Empfehlungen einer Art, wie vom Server (<c>/featured</c>): <c>Known</c> = Blatt angekommen,
    /// <c>Mode</c> = Auswahlmodus, <c>Ids</c> = empfohlene Einträge in Server-Reihenfolge.</summary>
    internal sealed class FeaturedSet
    {
        internal bool Known;
        /// <summary>
        /// Also set to "auto" when the response leaves out this kind.
        /// </summary>
        internal string Mode = "auto";
        internal readonly List<string> Ids = new();
    }
}
