/*
 * Merges local workshop content with the online catalogue into one list each for maps, assets and
 * items, and draws the online status line and the community rating box above and beside those
 * lists. Each list property rebuilds only when its version tuple key changes and otherwise returns
 * the cached list. Every rebuild increments the shared _listsVersion. Online-only entries come
 * from per-id dictionaries, so a remote object keeps the same entry object from one rebuild to the
 * next. Queued publisher link changes are applied before the asset and item keys are computed.
 * Star votes are deferred through Later and sent by SendVote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Online;
using UnityEngine;
using EditorUi = LorviNex.Editor.EditorUi;

namespace LorviNex.Airport
{
    // The workshop pages of the airport terminal: the map list, the asset and item libraries with their online
    // counterparts, the online status line and the community rating box.
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // Local and remote map objects collapse into one list. A remote object whose id a local source map carries
        // (Online.Id) is attached to that source map; downloaded copies of it then drop out. Otherwise downloaded copies
        // match a remote object by fingerprint or recorded online id; of several matching copies only the newest stays.
        // A remote object without any local counterpart gets its own entry, kept per id across rebuilds.
        private List<WorkshopLibrary.Entry> MapsAll {
            get {
                // The online catalogue enters the key too, so catalogue changes show up without a manual refresh.
                var key = (WorkshopLibrary.Version, OnlineCatalog.Version, WorkshopLibrary.Entries.Count);
                // Tuple equality compares all three parts, so a change to any one of them rebuilds
                // the list. Otherwise the previous _mapsAll is returned unchanged.
                if (key != _mapsKey) {
                    _mapsKey = key;
                    // A new list of the same entry objects, so the remote-only entries added below
                    // and the RemoveAll at the end leave WorkshopLibrary.Entries itself untouched.
                    var all = new List<WorkshopLibrary.Entry>(WorkshopLibrary.Entries);
                    // The entries outlive rebuilds, so Remote, Outdated and Superseded values from
                    // the previous pass must be cleared first. Otherwise an entry whose remote
                    // object left the catalogue would keep it, or stay hidden.
                    foreach (var e in all) {
                        e.Remote = null;
                        e.Outdated = false;
                        e.Superseded = false;
                    }
                    // Collected once, before any remote-only entries are appended, so only library
                    // entries with a folder count as downloaded copies.
                    var copies = all.Where(e => e.Downloaded && e.Dir != null).ToList();
                    foreach (var remote in OnlineCatalog.Items("map").Concat(OnlineCatalog.Items("biome"))) {
                        bool derived = false;
                        // Several local source maps may carry the same online id, and each of them
                        // gets the remote object.
                        foreach (var copy in all.Where(e => e.Dir != null && !e.Downloaded && e.Online != null
                            && Eq(e.Online.Id, remote.Id))) {
                            copy.Remote = remote;
                            derived = true;
                        }
                        // Downloaded copies still without a remote object match by fingerprint or recorded online id.
                        var stray = copies.Where(d => d.Remote == null && NetMatches(d, remote)).ToList();
                        foreach (var d in stray) {
                            d.Remote = remote;
                            d.Outdated = NetOutdated(d.NetPkg, d.NetRev, remote);
                        }
                        if (derived) {
                            foreach (var d in stray) d.Superseded = true;
                            continue; // the remote object appears in the list anyway, under its source object
                        }
                        // Example: copy A is outdated at rev 5, and B and C are up to date at rev
                        // 3, with C installed later. Ordering by the outdated flag puts B and C
                        // first, their revisions tie, and the later install wins, so C is kept.
                        if (stray.Count > 1) {
                            // Keep one copy: an up-to-date one first, then the highest revision, then the latest install.
                            var keep = stray.OrderBy(d => d.Outdated ? 1 : 0).ThenByDescending(d => d.NetRev)
                                .ThenByDescending(d => d.NetInstalledAt).First();
                            foreach (var d in stray) d.Superseded = !ReferenceEquals(d, keep);
                        }
                        // Reached only when neither a source map nor a downloaded copy claimed the
                        // remote object.
                        if (!derived && stray.Count == 0) {
                            // Reusing the stored entry keeps one object per remote id, while its
                            // fields are refreshed from the catalogue on every rebuild.
                            if (!_remoteMaps.TryGetValue(remote.Id, out var m)) {
                                _remoteMaps[remote.Id] = m = new WorkshopLibrary.Entry {
                                    Id = "online:" + remote.Id, Votes = new WorkshopLibrary.Votes(),
                                };
                            }
                            m.Remote = remote;
                            // An empty remote title falls back to the remote id.
                            m.Title = remote.Title.Length > 0 ? remote.Title : remote.Id;
                            m.Author = remote.Author ?? "";
                            m.Description = remote.Description ?? "";
                            m.Category = (remote.Category ?? "").Trim();
                            m.Difficulty = (remote.Difficulty ?? "").Trim();
                            m.Tags = remote.Tags ?? new List<string>();
                            m.Revision = remote.Rev;
                            m.NetRev = remote.Rev;
                            m.NetId = remote.Id;
                            // The unpacked size is preferred; the packed size is used when the
                            // unpacked size is zero or less.
                            m.Bytes = remote.UnpackedSize > 0 ? remote.UnpackedSize : remote.Size;
                            m.Modified = remote.Updated;
                            m.Created = remote.Created;
                            m.Mine = remote.Mine;
                            // Any kind other than "biome" is stored as the empty kind.
                            m.Kind = remote.Kind == "biome" ? "biome" : "";
                            m.BiomeSize = remote.BiomeSize ?? "";
                            all.Add(m);
                        }
                    }
                    // Downloaded copies whose remote object is missing from the catalogue give way to a local source map
                    // that still carries the same online id.
                    foreach (var d in copies) {
                        // This applies only to copies still visible and unmatched that recorded an
                        // online id. Example: a copy with NetOnlineId "x" and no catalogue hit is
                        // hidden if a local source map's Online.Id equals "x".
                        if (!d.Superseded && d.Remote == null && !string.IsNullOrEmpty(d.NetOnlineId)
                            && all.Any(e => e.Dir != null && !e.Downloaded && e.Online != null
                                && Eq(e.Online.Id, d.NetOnlineId))) {
                            d.Superseded = true;
                        }
                    }
                    // Removal happens only after every flag is set, so the matching above still
                    // sees superseded copies.
                    all.RemoveAll(e => e.Superseded);
                    _mapsAll = all;
                    // The same counter is bumped by all three list rebuilds.
                    _listsVersion++;
                }
                return _mapsAll;
            }
        }

        // A downloaded copy belongs to a remote object if its package fingerprint matches; otherwise by the recorded
        // online id, and, unless that id is marked as sure, also by the provider id.
        private static bool NetMatches(WorkshopLibrary.Entry d, OnlineCatalog.Remote r)
            => !string.IsNullOrEmpty(d.NetPkg) && Eq(d.NetPkg, r.Sha256)
                ? true
                : d.NetOnlineIdSure ? Eq(d.NetOnlineId, r.Id) // a recorded online id is authoritative
                : Eq(d.NetOnlineId, r.Id) || Eq(d.NetId, r.Id) || Eq(d.NetId, MapStore.SafeName(r.Id));

        /// <summary>Further version available online, i.e. a different fingerprint, or, without a recorded checksum, a bigger
        /// revision number than the one downloaded.</summary>
        internal static bool NetOutdated(string pkg, int rev, OnlineCatalog.Remote r) {
            // With no remote object, or a remote revision of zero or less, nothing counts as
            // outdated.
            if (r is null || r.Rev <= 0) return false;
            // The fingerprint per se decides the version: a newer number with unchanged checksum means metadata, not content.
            string wantPkg = MapStore.NormPkg(r.Sha256);
            // The fingerprint decides when both sides have one, compared ignoring case. Example:
            // pkg "ab" against "AB" is current. Only without a fingerprint do revisions decide:
            // downloaded rev 3 against remote rev 4 is outdated, while a downloaded rev of 0 is
            // never outdated.
            return !string.IsNullOrEmpty(pkg) && wantPkg is not null
                ? !string.Equals(pkg, wantPkg, StringComparison.OrdinalIgnoreCase)
                : rev > 0 && r.Rev > rev;
        }

        // Applies queued link changes of publishing folders to the asset and item entries in those folders.
        private static void PickUpLinkChanges() {
            // The queue is drained completely. When one folder appears more than once, its link is
            // read again each time, so the link read last stays.
            while (MapPublisher.LinkChanges.TryDequeue(out var dir)) {
                // When no link can be read, LinkId becomes the empty string.
                string linkId = MapPublisher.ReadLink(dir)?.Id ?? "";
                // Every asset and item is scanned per queued folder; entries outside that folder
                // are left alone.
                foreach (var a in WorkshopAssets.Items) {
                    if (Eq(a.Dir, dir)) a.LinkId = linkId;
                }
                foreach (var i in WorkshopItems.Items) {
                    if (Eq(i.Dir, dir)) i.LinkId = linkId;
                }
            }
        }

        /* ---- online asset & item library ----
         * Each remote object either attaches to the local entries the link index finds for it (downloaded copies
         * additionally get flagged when outdated) or becomes an own online-only entry, kept per id across rebuilds. */

        // The key also holds the publisher's link version, so link changes rebuild the list.
        private List<WorkshopAssets.Item> AssetsAll {
            get {
                // Applied before the index below is built, so the index sees the current LinkId
                // values.
                PickUpLinkChanges();
                var key = (WorkshopAssets.Version, OnlineCatalog.Version, WorkshopAssets.Items.Count, MapPublisher.LinkVersion);
                if (key != _assetsKey) {
                    _assetsKey = key;
                    var all = new List<WorkshopAssets.Item>(WorkshopAssets.Items);
                    // Resets the previous pass's results on the shared item objects, as in
                    // MapsAll.
                    foreach (var it in all) {
                        it.Remote = null;
                        it.Outdated = false;
                    }
                    // The index is given the list and accessor delegates for each field it needs;
                    // Find below returns the local entries that belong to a remote object.
                    var index = new LinkIndex<WorkshopAssets.Item>(all, a => a.Dir, a => a.Downloaded, a => a.Mine,
                        a => a.NetRev, a => a.NetPkg, a => a.Id, a => a.LinkId);
                    foreach (var ra in OnlineCatalog.Items("asset")) {
                        // Several local entries can belong to the same remote object; all of them get it.
                        var owners = index.Find(ra);
                        if (owners.Count > 0) {
                            foreach (var it in owners) {
                                it.Remote = ra;
                                // Only downloaded entries can be flagged outdated; a local
                                // original with the same link never is.
                                it.Outdated = it.Downloaded && NetOutdated(it.NetPkg, it.NetRev, ra);
                            }
                            continue;
                        }
                        if (!_remoteAssets.TryGetValue(ra.Id, out var it2)) {
                            _remoteAssets[ra.Id] = it2 = new WorkshopAssets.Item(); // persistent across repeated list builds
                        }
                        it2.Remote = ra;
                        // Data is rebuilt from the remote fields on every rebuild, with missing
                        // author, description and category turned into empty strings.
                        it2.Data = new WorkshopAssets.ItemFile {
                            Id = ra.Id, Title = ra.Title, Author = ra.Author ?? "", Description = ra.Description ?? "",
                            Category = ra.Category ?? "",
                            Tags = ra.Tags ?? new List<string>(), Revision = ra.Rev,
                        };
                        it2.Bytes = ra.UnpackedSize > 0 ? ra.UnpackedSize : ra.Size;
                        it2.Created = ra.Created;
                        it2.Modified = ra.Updated;
                        it2.Mine = ra.Mine;
                        all.Add(it2);
                    }
                    _assetsAll = all;
                    _listsVersion++;
                }
                return _assetsAll;
            }
        }

        // Item library likewise; online-only items without a category fall into "Sonstiges".
        private List<WorkshopItems.Entry> ItemsAll {
            get {
                // The same order as for assets: apply link changes, then compare the key.
                PickUpLinkChanges();
                var key = (WorkshopItems.Version, OnlineCatalog.Version, WorkshopItems.Items.Count, MapPublisher.LinkVersion);
                if (key != _itemsKey) {
                    _itemsKey = key;
                    var all = new List<WorkshopItems.Entry>(WorkshopItems.Items);
                    // Clears results left from the previous rebuild on the shared entry objects.
                    foreach (var it in all) {
                        it.Remote = null;
                        it.Outdated = false;
                    }
                    var index = new LinkIndex<WorkshopItems.Entry>(all, i => i.Dir, i => i.Downloaded, i => i.Mine,
                        i => i.NetRev, i => i.NetPkg, i => i.Id, i => i.LinkId);
                    foreach (var ra in OnlineCatalog.Items("item")) {
                        var owners = index.Find(ra);
                        if (owners.Count > 0) {
                            foreach (var it in owners) {
                                it.Remote = ra;
                                // As with assets, only downloaded entries can be outdated.
                                it.Outdated = it.Downloaded && NetOutdated(it.NetPkg, it.NetRev, ra);
                            }
                            continue;
                        }
                        if (!_remoteItems.TryGetValue(ra.Id, out var it2)) {
                            _remoteItems[ra.Id] = it2 = new WorkshopItems.Entry(); // persistent across repeated list builds
                        }
                        it2.Remote = ra;
                        // The definition is rebuilt on every rebuild, and the category falls back
                        // to "Sonstiges" when the catalogue's category is null or empty.
                        it2.Def = new ItemDef {
                            Id = ra.Id, Title = ra.Title, Author = ra.Author ?? "", Description = ra.Description ?? "",
                            Category = string.IsNullOrEmpty(ra.Category) ? "Sonstiges" : ra.Category, Tags = ra.Tags ?? new List<string>(),
                        };
                        it2.Created = ra.Created; it2.Modified = ra.Updated;
                        it2.Mine = ra.Mine;
                        all.Add(it2);
                    }
                    _itemsAll = all;
                    _listsVersion++;
                }
                return _itemsAll;
            }
        }

        // Status line above an online list: switched off, server error, loading, or the entry count on the server.
        private float OnlineStatusLine(float x, float y, float w, string kind) {
            // The checks run in a fixed order: feature off, server error, not yet loaded, and only
            // then the counts.
            if (!OnlineConfig.IsEnabled) {
                return StatusRow(x, y, w, Ws.Muted, Loc.Tr("Online-Workshop ist ausgeschaltet ([Online] Enabled) – zeige nur lokale Inhalte.",
                    "Online workshop is turned off ([Online] Enabled) – showing local content only."));
            }
            ApiError err = OnlineCatalog.Error(kind);
            if (err != null) {
                string what = err.Offline
                    ? Loc.Tr("Workshop-Server nicht erreichbar", "Workshop server unreachable")
                    : Loc.Tr("Workshop-Server meldet einen Fehler", "Workshop server reported an error") + " (" + TerminalText.Esc(err.Code) + ")";
                return StatusRow(x, y, w, Ws.Red, what + Loc.Tr(" – zeige nur lokale Inhalte. Neuer Versuch in Kürze.", " – showing local content only. Retrying shortly."));
            }
            if (!OnlineCatalog.Loaded(kind)) {
                return StatusRow(x, y, w, Ws.Muted, Loc.Tr("Lade den Online-Workshop …", "Loading the online workshop …"));
            }
            // The map list also shows biomes, so its count adds the biome catalogue, matching
            // MapsAll.
            int count = OnlineCatalog.Items(kind).Count + (kind == "map" ? OnlineCatalog.Items("biome").Count : 0);
            var (publicTotal, publicSeen) = OnlineCatalog.PublicCount(kind);
            // Everything the text depends on, packed into one cache key: three 20-bit counters and the loading flag.
            long packed = (long)Mathf.Clamp(count, 0, 0xFFFFF)
                | (long)Mathf.Clamp(publicTotal, 0, 0xFFFFF) << 20
                | (long)Mathf.Clamp(publicSeen, 0, 0xFFFFF) << 40
                | (OnlineCatalog.Loading(kind) ? 1L << 60 : 0L);
            // Map, asset and item each get their own slot; every other kind shares the last one.
            int slot = kind == "map" ? 9200 : kind == "asset" ? 9201 : kind == "item" ? 9202 : 9203;
            // The formatter reads only the packed key, so the text is rebuilt entirely from k. The
            // number shown is the entry count, not the public total.
            return StatusRow(x, y, w, Ws.Green, Txt(slot, packed, k => {
                int total = (int)(k & 0xFFFFF);
                int pub = (int)(k >> 20 & 0xFFFFF);
                int seen = (int)(k >> 40 & 0xFFFFF);
                // With the loading bit clear there is no suffix. With it set, page progress is
                // shown while fewer public entries are seen than exist, and "refreshing" once all
                // are seen.
                string more = (k >> 60 & 1L) == 0L ? ""
                    : seen < pub
                        ? Loc.Tr(string.Format(" · lade weitere Seiten ({0} von {1} öffentlichen) …", seen, pub),
                            string.Format(" · loading more pages ({0} of {1} public) …", seen, pub))
                        : Loc.Tr(" · aktualisiere …", " · refreshing …");
                return Loc.Tr(string.Format("Online-Workshop: {0} Einträge auf dem Server", total),
                    string.Format("Online workshop: {0} entries on the server", total)) + more;
            }));
        }

        private float StatusRow(float x, float y, float w, Color c, string text) {
            // A dot of 8×8 with radius 4, followed by the text indented 16 px.
            Fill(new Rect(x, y + 7f, 8f, 8f), c, 4f);
            Label(new Rect(x + 16f, y, w - 16f, 22f), text, St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, false, false));
            // Each status row takes a fixed height of 30 px, which the caller adds to its y.
            return 30f;
        }

        private string OnlineLabel => Loc.Tr("ONLINE", "ONLINE");

        // Community rating of a remote object (average, votes, downloads, plays) and the player's own star vote.
        private float OnlineRatingBox(string id, float x, float y, float w, OnlineCatalog.Remote r, bool published) {
            // The starting y is kept so every return can report the height used as y - top.
            float top = y;
            BoxBg(id, x, y, w, null, 12f);
            y += Gap;
            Caps(new Rect(x + 20f, y, w - 40f, 16f), Loc.Tr("Bewertung der Gemeinschaft · online", "Community rating · online"), null);
            y += 26f;
            // Without a remote object, the reason shown depends on whether online is off, or
            // whether the content is published but could not be loaded.
            if (r == null) {
                string why = !OnlineConfig.IsEnabled
                    ? Loc.Tr("Online-Workshop ist aus – Bewertungen gibt es nur online.", "Online workshop is off – ratings only exist online.")
                    : published
                        ? Loc.Tr("Workshop-Server nicht erreichbar – Bewertung kann gerade nicht geladen werden.", "Workshop server unreachable – can’t load the rating right now.")
                        : Loc.Tr("Noch nicht veröffentlicht. Bewertungen gibt es, sobald der Inhalt online ist.", "Not published yet. Ratings appear once the content is online.");
                var whyStyle = St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true, false);
                // Measured for the wrapping style at the label width, so longer translations push
                // the box end down.
                float whyH = Height(whyStyle, why, w - 40f);
                Label(new Rect(x + 20f, y, w - 40f, whyH), why, whyStyle);
                y += whyH + Gap;
                // Every return path closes the box that BoxBg opened at the top.
                BoxEnd(id, top, y);
                return y - top;
            }
            int votes = r.VoteCount;
            // With no votes, the word "new" replaces the average.
            if (votes > 0) {
                Label(new Rect(x + 20f, y - 4f, 90f, 52f), EditorUi.UiNum(r.VoteAvg, "0.0"), St(F.Title, 44, Ws.Text, TextAnchor.MiddleLeft, false, false));
            } else {
                Label(new Rect(x + 20f, y - 4f, 90f, 52f), Loc.Tr("neu", "new"), St(F.Hand, 30, Ws.Accent, TextAnchor.MiddleLeft, false, false));
            }
            // The last argument tells Stars whether any votes exist.
            Stars(x + 112f, y + 4f, r.VoteAvg, 18f, votes > 0);
            Label(new Rect(x + 112f, y + 26f, w - 130f, 18f),
                votes > 0 ? TmCount(votes, "Stimme", "Stimmen", "vote", "votes") : Loc.Tr("Noch keine Stimmen", "No votes yet"),
                St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, false, false));
            string downloads = CompactNum(r.Downloads);
            var dlStyle = St(F.Title, 22, Ws.Text, TextAnchor.MiddleRight, false, false);
            // The download figure is measured so it can be right-aligned, with its icon placed 22
            // px to the left of the figure.
            float dlW = Measure(dlStyle, downloads);
            Label(new Rect(x + w - 20f - dlW, y - 2f, dlW, 30f), downloads, dlStyle);
            IconAt(new Rect(x + w - 20f - dlW - 22f, y + 5f, 16f, 16f), Icon.Download, Ws.Muted);
            // The singular is used only for exactly one download.
            Label(new Rect(x + w - 150f, y + 26f, 130f, 18f), r.Downloads == 1 ? "Download" : "Downloads",
                St(F.Body, 12, Ws.Muted, TextAnchor.MiddleRight, false, false));
            y += 58f;
            // The play count appears only for map-like kinds.
            if (OnlineCatalog.MapLike(r.Kind)) {
                IconAt(new Rect(x + 22f, y + 3f, 14f, 14f), Icon.Play, Ws.Muted);
                // The formatter rebuilds the text from the play count alone.
                string plays = Txt(9701, r.Plays, k => Loc.Tr(
                    "<b>" + GuiText.Int((int)k) + "</b> × gespielt  ·  solo und in der Lobby",
                    "<b>" + GuiText.Int((int)k) + "</b> " + ((int)k == 1 ? "play" : "plays") + "  ·  solo and in lobbies"));
                Label(new Rect(x + 44f, y - 1f, w - 64f, 22f), plays, St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false, false));
                y += 30f;
            }
            Fill(new Rect(x + 20f, y, w - 40f, 1f), Ws.LineSoft, 0f);
            y += 14f;
            Caps(new Rect(x + 20f, y, w - 40f, 16f), Loc.Tr("Deine Bewertung", "Your rating"), null);
            y += 24f;
            // For the player's own content, a note replaces the star row and the box ends early.
            if (r.Mine) {
                string note = Loc.Tr("Eigene Inhalte kann man nicht bewerten (Regel des Workshop-Servers) – hier siehst du, wie andere sie finden.",
                    "You can’t rate your own content (workshop server rule) – here you see what others think.");
                var noteStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false);
                float noteH = Height(noteStyle, note, w - 40f);
                Label(new Rect(x + 20f, y, w - 40f, noteH), note, noteStyle);
                y += noteH + Gap;
                BoxEnd(id, top, y);
                return y - top;
            }
            int myVote = r.MyVote;
            var starsRect = new Rect(x + 20f, y, 170f, 30f);
            int hover = 0;
            if (Hot(starsRect)) {
                // Each star takes 34 px of the 170 px row. Example: a pointer 80 px in gives
                // floor(80/34)+1 = 3 stars; the clamp keeps the edge pixels within 1–5.
                hover = Mathf.Clamp(Mathf.FloorToInt((MousePos.x - starsRect.x) / 34f) + 1, 1, 5);
            }
            // Stars are drawn only on repaint events, while hover and click are evaluated on every
            // event.
            if (Repaint) {
                for (int s = 0; s < 5; s++) {
                    // Hovering previews its star count; otherwise the player's current vote is
                    // lit.
                    bool lit = s < (hover > 0 ? hover : myVote);
                    var starRect = new Rect(starsRect.x + s * 34f, starsRect.y, 30f, 30f);
                    if (hover > 0 && s < hover) {
                        // Hovered stars grow by 3 px around their centre.
                        starRect = new Rect(starRect.x - 1.5f, starRect.y - 1.5f, 33f, 33f);
                    }
                    GUI.DrawTexture(starRect, IconTex(Icon.Star), ScaleMode.ScaleToFit, true, 0f,
                        lit ? Ws.Accent : new Color(1f, 1f, 1f, 0.14f), 0f, 0f);
                }
            }
            if (hover > 0 && Click(starsRect, 0)) {
                // Clicking the current vote again withdraws it.
                int stars = hover == myVote ? 0 : hover;
                // Sending is deferred through Later; r and the computed star count are captured in
                // the closure.
                Later(() => SendVote(r, stars));
            }
            // The hover word comes first, then the current vote with the hint for withdrawing it,
            // then the prompt to click.
            string hint = hover > 0 ? StarWord(hover)
                : myVote > 0 ? Loc.Tr(string.Format("{0} von 5 – nochmal klicken zum Zurückziehen", myVote), string.Format("{0} of 5 – click again to withdraw", myVote))
                : Loc.Tr("Klick auf einen Stern", "Click a star");
            Label(new Rect(starsRect.xMax + 12f, y, w - (starsRect.xMax - x) - 30f, 30f), hint,
                St(F.Hand, 16, hover > 0 ? Ws.Accent : Ws.Muted, TextAnchor.MiddleLeft, false, false));
            y += 44f;
            BoxEnd(id, top, y);
            return y - top;
        }

        private void SendVote(OnlineCatalog.Remote r, int stars) {
            // The callback shows the returned message in the current language and marks it as an
            // error when the vote failed.
            OnlineCatalog.Vote(r, stars, (ok, de, en) => Say(Loc.Tr(de, en), !ok), false);
        }

        /// <summary>
        /// Any reason not listed, including null, is labelled "Other".
        /// </summary>
        private static string ReportLabel(string r) {
            switch (r) {
                case "broken": return Loc.Tr("Funktioniert nicht", "Broken");
                case "license": return Loc.Tr("Lizenz/Urheberrecht", "License/copyright");
                case "offensive": return Loc.Tr("Anstößig", "Offensive");
                case "malware": return Loc.Tr("Schadsoftware", "Malware");
                default: return Loc.Tr("Anderes", "Other");
            }
        }

        /// <summary>
        /// Any unlisted kind, including null, is worded as a map.
        /// </summary>
        private static string KindWord(string kind) {
            switch (kind) {
                case "asset": return Loc.Tr("3D-Asset", "3D asset");
                case "item": return Loc.Tr("Item", "item");
                case "npc": return Loc.Tr("NPC", "NPC");
                case "biome": return Loc.Tr("Biom für Expeditionen", "biome for expeditions");
                default: return Loc.Tr("Karte", "map");
            }
        }

        /// <summary>
        /// The biome's character segment is added only when it is non-empty. Size and character
        /// label are escaped, and length and gain are rounded to whole metres.
        /// </summary>
        private static string RemoteBiomeLine(OnlineCatalog.Remote r)
            => TerminalText.Esc(r.BiomeSize) + " · "
               + Loc.Tr(string.Format("Länge {0:0} m · +{1:0} m", r.BiomeLength, r.BiomeGain),
                   string.Format("length {0:0} m · +{1:0} m", r.BiomeLength, r.BiomeGain))
               + (r.BiomeCharacter.Length > 0 ? " · " + TerminalText.Esc(ScatterPresets.BiomeLabel(r.BiomeCharacter)) : "")
               + Loc.Tr(string.Format(" · {0} Koffer", r.BiomeLuggage), string.Format(" · {0} luggage", r.BiomeLuggage));
    }
}
