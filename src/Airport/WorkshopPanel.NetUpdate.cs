/*
 * Handles online revisions for workshop cards and the bridge. DrawNetUpdate shows, for each card,
 * one of four things: download progress, an offline hint, an up-to-date mark, or an update offer
 * whose button runs StartUpdate through Later. AfterMapUpdate moves the running map selection to
 * the folder an update installed to. The bridge methods find downloaded entries in
 * WorkshopLibrary, WorkshopAssets or WorkshopItems and report on them or start updates for them.
 * ResolvePendingOnline waits on the _pendingOpen, _pendingDir and _pending* fields until the
 * download is installed on disk. _optState caches the per-file result of the asset optimize check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Launch;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
    sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// The map the player is running may have been updated; then its folder changes, and
        /// without following that the game would fall back to the Airport map. Only when the
        /// old folder really is the running selection.
        /// </summary>
        static void AfterMapUpdate(OnlineCatalog.Remote r, DownloadJob job, string from)
        {
            // Nothing is done for kinds that aren't map-like, for a job with no install folder, or
            // when the update left the map in the folder it started in.
            if (!OnlineCatalog.MapLike(r.Kind) || string.IsNullOrEmpty(job.InstalledDir) || SameFolder(from, job.InstalledDir)) return;
            // The whole relink is best effort: any exception while resolving paths is logged as a
            // warning, and the selection stays as it was.
            try
            {
                // The root is made absolute and its trailing separators are removed, so the prefix
                // test and the `root.Length + 1` cut below line up on exactly one separator.
                var root = Path.GetFullPath(EditorSession.MapsRoot()).TrimEnd('\\', '/');
                // The running id is normalized to forward slashes with no slash at either end. A
                // null id becomes empty, which ends the method on the next line.
                var active = (LaunchPlan.ActiveMapId ?? "").Replace('\\', '/').Trim('/');
                // The selection is switched only when it points at the old folder. Other maps that
                // were updated leave the running choice alone.
                if (active.Length == 0 || !SameFolder(Path.Combine(root, active), from)) return;
                var to = Path.GetFullPath(job.InstalledDir).TrimEnd('\\', '/');
                // The root plus one separator must be a prefix of the new folder. That keeps a
                // sibling folder such as "Maps2" from passing as being inside "Maps", and a new
                // folder outside the root leaves the selection unchanged.
                if (!to.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
                // For example, with root ".../Maps" and new folder ".../Maps/Community/Island" the
                // new id is "Community/Island", which uses the same slash form as the running id.
                var newId = to.Substring(root.Length + 1).Replace('\\', '/');
                LaunchPlan.ActiveMapId = newId;
                Plugin.Log.LogInfo("[Forge/Online] Aktive Karte nach dem Update umgestellt: '" + active + "' → '" + newId + "'.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Online] Aktive Karte nach dem Update: " + ex.Message); }
        }

        /// <summary>
        /// Draws the update area of a card and returns the y just below it. A job that is still
        /// running replaces the whole area. A failed job shows its error first and then falls
        /// through to the normal states.
        /// </summary>
        float DrawNetUpdate(string kind, OnlineCatalog.Remote r, bool outdated, int haveRev, string dir, string cid, float x, float y, float w)
        {
            // Of all jobs for this remote id and normalized kind, the last one in the list is
            // used, so the newest download decides what is shown.
            var job = r == null ? null : MapDownloader.Jobs.LastOrDefault(j => j.Ref != null && Eq(j.Ref.Id, r.Id) && string.Equals(OnlineCatalog.Norm(j.Ref.Kind), r.Kind));
            // The progress block returns its own height, so y is moved past it here.
            if (job != null && !job.Finished) return y + DownloadProgress(job, x, y, w);

            var line = St(F.Body, 12, Ws.Muted, 0, true);
            if (r == null)
            {
                // Without an answer from the server there's no telling whether a newer revision exists.
                if (!OnlineConfig.IsEnabled) return y;
                var ask = Loc.Tr("Ob es eine neue Revision gibt, zeigt sich, sobald der Workshop-Server erreichbar ist.",
                    "Whether there’s a new revision shows once the workshop server is reachable.");
                var askH = Height(line, ask, w);
                Label(new Rect(x, y, w, askH), ask, line);
                return y + askH + 8;
            }
            // The error stays on screen above the up-to-date or update state, so the button below
            // can be pressed again to retry.
            if (job != null && job.State == JobState.Failed)
            {
                // The progress error text comes first; job.Error is only the fallback when that
                // text is empty.
                var err = job.Progress.ErrorText();
                if (string.IsNullOrEmpty(err)) err = job.Error;
                var el = St(F.Body, 12, Ws.Red, 0, true);
                // The same escaped text is used for measuring and for drawing, so the measured
                // height fits the label.
                var eh = Height(el, TerminalText.Esc(err), w);
                Label(new Rect(x, y, w, eh), TerminalText.Esc(err), el);
                y += eh + 6;
            }
            if (!outdated)
            {
                IconAt(new Rect(x, y + 2, 14, 14), Icon.Check, Ws.Green);
                Label(new Rect(x + 20, y, w - 20, Gap), Loc.Tr("Aktuell – Rev. " + r.Rev + " ist die neueste online.", "Up to date – rev " + r.Rev + " is the latest online."),
                    St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft));
                // The up-to-date row always takes a fixed 26 units: a 14-unit icon row plus
                // spacing.
                return y + 26;
            }

            var txt = Loc.Tr("Update verfügbar: Rev. " + r.Rev + " (du hast Rev. " + haveRev + ").", "Update available: rev " + r.Rev + " (you have rev " + haveRev + ").");
            var infoS = St(F.Body, 13, Ws.Accent, 0, true);
            var ih = Height(infoS, txt, w - 22);
            IconAt(new Rect(x, y + 1, 16, 16), Icon.Download, Ws.Accent);
            Label(new Rect(x + 22, y, w - 22, ih), txt, infoS);
            y += ih + 6;

            // UpdateBlock gives null when updating is allowed. Otherwise it gives a German/English
            // message pair that disables the button and replaces the note below in red.
            var blocked = UpdateBlock(kind, dir, cid);
            if (Button(new Rect(x, y, w, 44), Loc.Tr("AKTUALISIEREN", "UPDATE"), Btn.Primary, Icon.Download, blocked == null, 15, true))
            {
                // The values are copied into locals so the deferred action uses exactly the values
                // seen when the button was pressed.
                var rr = r; var d = dir; var c = cid; var have = haveRev; var k = kind;
                // StartUpdate runs later, outside drawing. When it refuses, its two messages are
                // shown as an error.
                Later(() => { string b, e; if (!StartUpdate(k, rr, d, c, have, out b, out e)) Say(Loc.Tr(b, e), true); });
            }
            // 44 for the button plus 6 of spacing.
            y += 50;

            var note = blocked != null ? Loc.Tr(blocked.Value.Item1, blocked.Value.Item2) :
                Loc.Tr("Lädt nur geänderte Dateien. Die bisherige Fassung bleibt unverändert, bis das Aufräumen sie entfernt.",
                    "Only changed files are downloaded. The current version stays untouched until cleanup removes it.");
            var noteS = St(F.Body, 12, blocked == null ? Ws.Muted : Ws.Red, 0, true);
            var nh = Height(noteS, note, w);
            Label(new Rect(x, y, w, nh), note, noteS);
            return y + nh + 8;
        }

        /// <summary>
        /// Draws the step and detail text, a progress bar and a cancel button. It returns the
        /// height used, not the new y, and DrawNetUpdate adds that height itself.
        /// </summary>
        float DownloadProgress(DownloadJob job, float x, float y, float w)
        {
            var top = y;
            var p = job.Progress;
            var head = p.StepText();
            var detail = p.DetailText();
            if (!string.IsNullOrEmpty(detail)) head += "\n" + detail;
            var s = St(F.Body, 13, Ws.Text, 0, true);
            var hh = Height(s, head, w);
            Label(new Rect(x, y, w, hh), head, s);
            y += hh + 8;
            var bar = new Rect(x, y, w, 8);
            Fill(bar, Ws.Inset, 4);
            var f = Mathf.Clamp01(job.Fraction01);
            // The fraction is clamped to 0..1, and any visible fill is at least 8 wide. For
            // example, 2% of a 300-wide bar would be 6 and is drawn as 8, so early progress still
            // shows.
            if (f > 0f) Fill(new Rect(bar.x, bar.y, Mathf.Max(8f, bar.width * f), bar.height), Ws.Accent, 4);
            y += Gap;
            if (Button(new Rect(x, y, w, 36), Loc.Tr("Abbrechen", "Cancel"), Btn.Ghost, Icon.Cross, true, 14, false))
            {
                // Cancelling is deferred like the other button actions, and the job is captured in
                // a local first.
                var j = job; Later(() => MapDownloader.Cancel(j));
            }
            y += 44;
            return y - top;
        }

        /// <summary>A small rounded tag with an icon and short text on its pill. Returns its width.</summary>
        float IconBadge(float x, float y, string text, Color color, Icon icon)
        {
            // Dark ink for the text and icon. Accent-coloured pills get a browner ink instead of
            // the default greenish one.
            var ink = new Color(0.08f, 0.13f, 0.05f);
            if (color == Ws.Accent) ink = new Color(0.16f, 0.09f, 0.02f);
            // The extra 14 makes room for the 12-wide icon at the left edge. IconBadgeWidth uses
            // the same formula, so callers can measure a badge before drawing it.
            var w = BadgeWidth(text, 11) + 14;
            const float h = 20;
            var rr = new Rect(x, y, w, h);
            // A corner radius of half the height gives rounded pill ends.
            Fill(rr, color, h * 0.5f);
            IconAt(new Rect(rr.x + 7, rr.y + 4, 12, 12), icon, ink);
            Label(new Rect(rr.x + 14, rr.y, w - 14, h), text, St(F.Body, 11, ink, TextAnchor.MiddleCenter, false, true));
            return w;
        }

        /// <summary>
        /// Must stay equal to the width IconBadge computes, or layouts built from this measurement
        /// will overlap the drawn badges.
        /// </summary>
        float IconBadgeWidth(string text) => BadgeWidth(text, 11) + 14;

        /// <summary>
        /// Both language variants are the same word.
        /// </summary>
        string UpdateLabel => Loc.Tr("UPDATE", "UPDATE");

        // ---- the bridge's entry points ----
        internal bool UpdateForBridge(string kind, string id, bool force, out string de, out string en)
        {
            // Both outputs start empty. Every failure path then sets en to the same text as de, so
            // bridge messages are German only.
            de = en = "";
            kind = OnlineCatalog.Norm(kind);
            if (OnlineCatalog.MapLike(kind))
            {
                // The value of MapsAll is discarded; only reading it happens here, before
                // WorkshopLibrary.Entries is searched.
                _ = MapsAll;
                // The id may be the remote id, the NetId or the local Id. Entries that are
                // superseded or not linked online are skipped, and the first match wins.
                var m = WorkshopLibrary.Entries.Where(e => e.Downloaded && e.Remote != null && !e.Superseded && (Eq(e.Remote.Id, id) || Eq(e.NetId, id) || Eq(e.Id, id))).FirstOrDefault();
                if (m == null) { de = "Kein heruntergeladener Eintrag '" + id + "' mit Online-Eintrag (erst online.catalog kind map laden)."; en = de; return false; }
                // force skips the up-to-date check, so a current entry can be fetched again.
                if (!m.Outdated && !force) { de = "'" + id + "' ist aktuell (Rev " + m.NetRev + ") – force:true lädt trotzdem."; en = de; return false; }
                return StartUpdate(m.Remote.Kind, m.Remote, m.Dir, m.NetCid, m.NetRev, out de, out en);
            }
            // Any kind that is neither map-like nor "asset" is treated as an item from here on.
            if (kind == "asset")
            {
                _ = AssetsAll;
                var a = WorkshopAssets.Items.FirstOrDefault(x => x.Downloaded && x.Remote != null && Eq(x.Id, id));
                if (a == null) { de = "Kein heruntergeladenes 3D-Asset '" + id + "' mit Online-Eintrag."; en = de; return false; }
                if (!a.Outdated && !force) { de = "'" + id + "' ist aktuell – force:true lädt trotzdem."; en = de; return false; }
                // Assets and items pass an empty cid; only maps carry one.
                return StartUpdate("asset", a.Remote, a.Dir, "", a.NetRev, out de, out en);
            }
            _ = ItemsAll;
            var i = WorkshopItems.Items.FirstOrDefault(x => x.Downloaded && x.Remote != null && Eq(x.Id, id));
            if (i == null) { de = "Kein heruntergeladenes Item '" + id + "' mit Online-Eintrag."; en = de; return false; }
            if (!i.Outdated && !force) { de = "'" + id + "' ist aktuell – force:true lädt trotzdem."; en = de; return false; }
            return StartUpdate("item", i.Remote, i.Dir, "", i.NetRev, out de, out en);
        }

        // ---- bridge data on the local library ----
        internal Newtonsoft.Json.Linq.JArray InstalledForBridge(string kind)
        {
            // This compares with "map" exactly, unlike UpdateForBridge, which uses MapLike. Other
            // map-like kinds go on to the item branch here.
            kind = OnlineCatalog.Norm(kind);
            var outArr = new Newtonsoft.Json.Linq.JArray();
            if (kind == "map")
            {
                // The MapsAll result is kept and used to fill shownAsCard for each downloaded
                // entry.
                var seen = MapsAll;
                foreach (var e in WorkshopLibrary.Entries.Where(m => m.Downloaded))
                    outArr.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["id"] = e.Id, ["dir"] = e.Dir, ["netId"] = e.NetId, ["onlineId"] = e.Remote?.Id ?? e.NetOnlineId,
                        ["title"] = e.Title, ["rev"] = e.NetRev, ["pkg"] = e.NetPkg, ["cid"] = e.NetCid, ["installedAt"] = e.NetInstalledAt.ToString("o"),
                        ["linked"] = e.Remote != null, ["remoteRev"] = e.Remote?.Rev, ["remotePkg"] = e.Remote?.Sha256,
                        ["outdated"] = e.Outdated, ["superseded"] = e.Superseded, ["shownAsCard"] = seen.Contains(e),
                        ["updateBlocked"] = ComputeUpdateBlock("map", e.Dir, e.NetCid)?.Item1,
                    });
                return outArr;
            }
            if (kind == "asset")
            {
                _ = AssetsAll;
                // Assets report fewer fields than maps: no net ids, cid, install time or update
                // block.
                foreach (var a in WorkshopAssets.Items.Where(x => x.Downloaded))
                    outArr.Add(new Newtonsoft.Json.Linq.JObject
                    {
                        ["id"] = a.Id, ["dir"] = a.Dir, ["title"] = a.Title, ["rev"] = a.NetRev, ["pkg"] = a.NetPkg,
                        ["linked"] = a.Remote != null, ["remoteRev"] = a.Remote?.Rev, ["outdated"] = a.Outdated,
                    });
                return outArr;
            }
            _ = ItemsAll;
            foreach (var i in WorkshopItems.Items.Where(x => x.Downloaded))
                outArr.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = i.Id, ["dir"] = i.Dir, ["title"] = i.Title, ["rev"] = i.NetRev, ["pkg"] = i.NetPkg,
                    ["linked"] = i.Remote != null, ["remoteRev"] = i.Remote?.Rev, ["outdated"] = i.Outdated,
                });
            return outArr;
        }

        /// <summary>
        /// Fetch one item from the server and install it. Returns false when the catalog
        /// doesn't know it.
        /// </summary>
        internal bool GetOnlineForBridge(string kind, string id, bool forLobby)
        {
            // An unknown kind or id starts nothing and returns false.
            var r = OnlineCatalog.Find(kind, id);
            if (r == null) return false;
            // True means the download was started, not that it finished. ResolvePendingOnline
            // picks up the result once it is on disk.
            StartRemoteDownload(r, forLobby);
            return true;
        }

        /// <summary>
        /// Once a pending remote download has been installed to disk, the page that waited
        /// for it switches to the installed entry, and any lobby or show request for it is
        /// carried out.
        /// </summary>
        void ResolvePendingOnline()
        {
            // Safe to call again and again. While the installed entry can't be found yet, it
            // returns and leaves all pending state in place for the next call.
            var r = _pendingOpen;
            if (r == null) return;
            var dir = _pendingDir;
            if (OnlineCatalog.MapLike(r.Kind))
            {
                // When the install folder is known, the entry is matched by folder. Otherwise it
                // is matched by online id, by NetId, or by NetId against the id made safe by
                // MapStore.SafeName.
                var d = dir != null ? WorkshopLibrary.Entries.FirstOrDefault(m => m.Downloaded && SameFolder(m.Dir, dir))
                    : WorkshopLibrary.Entries.FirstOrDefault(m => m.Downloaded && (Eq(m.NetOnlineId, r.Id) || Eq(m.NetId, r.Id) || Eq(m.NetId, MapStore.SafeName(r.Id))));
                if (d == null) return;
                _pendingOpen = null;
                _pendingDir = null;
                // The open page switches to the installed entry only if it shows the online
                // placeholder or a download of this same map.
                if (_map != null && (_map.OnlineOnly || _map.Downloaded) && (Eq(_map.Remote?.Id, r.Id) || Eq(_map.NetId, d.NetId))) _map = d;
                // The lobby request is cleared before ChooseForLobby runs, so it is carried out
                // once.
                if (_pendingLobby) { _pendingLobby = false; ChooseForLobby(d); }
                if (_pendingShowId != null && Eq(_pendingShowId, r.Id))
                {
                    _pendingShowId = null;
                    // LobbyPlaylist.Add returns false when the show can't take the map, and the
                    // user then gets the "full" message.
                    if (LobbyPlaylist.Add(LobbyRel(d), d.Title)) Say(Loc.Tr("„" + d.Title + "“ geladen und an die Show gehängt.", "“" + d.Title + "” downloaded and added to the show."));
                    else Say(Loc.Tr("Show ist voll (höchstens 12 Karten).", "The show is full (12 maps at most)."), true);
                }
                return;
            }
            if (r.Kind == "asset")
            {
                var d = dir != null ? WorkshopAssets.Items.FirstOrDefault(i => i.Downloaded && SameFolder(i.Dir, dir))
                    : WorkshopAssets.Items.FirstOrDefault(i => i.Downloaded && Eq(i.Id, r.Id));
                if (d == null) return;
                _pendingOpen = null;
                _pendingDir = null;
                // A fetched asset is subscribed to right away if it isn't already.
                if (!d.Subscribed) WorkshopAssets.SetSubscribed(d, true);
                if (_asset != null && (_asset.OnlineOnly || _asset.Downloaded) && Eq(_asset.Id, r.Id)) _asset = d;
                // The item editor may be waiting for this asset as a pick. Both fields are cleared
                // first, so the pick runs once.
                if (_ieAwaitAsset != null && Eq(_ieAwaitAsset, r.Id))
                {
                    var pick = _ieAwaitPick;
                    _ieAwaitAsset = null; _ieAwaitPick = null;
                    // The pick callback runs only if the editor page is still open and the asset
                    // has a file.
                    if (pick != null && d.File != null && _page == Page.ItemEdit) pick(d);
                }
                return;
            }
            // NPCs only replace the open page; nothing subscribes to them.
            if (r.Kind == "npc")
            {
                var d = dir != null ? WorkshopNpcs.Items.FirstOrDefault(x => x.Downloaded && SameFolder(x.Dir, dir))
                    : WorkshopNpcs.Items.FirstOrDefault(x => x.Downloaded && Eq(x.Id, r.Id));
                if (d == null) return;
                _pendingOpen = null;
                _pendingDir = null;
                if (_npc != null && (_npc.OnlineOnly || _npc.Downloaded) && Eq(_npc.Id, r.Id)) _npc = d;
                return;
            }
            // Every other kind is looked up among workshop items.
            var e = dir != null ? WorkshopItems.Items.FirstOrDefault(x => x.Downloaded && SameFolder(x.Dir, dir))
                : WorkshopItems.Items.FirstOrDefault(x => x.Downloaded && Eq(x.Id, r.Id));
            if (e == null) return;
            _pendingOpen = null;
            _pendingDir = null;
            if (!e.Subscribed) WorkshopItems.SetSubscribed(e, true);
            if (_item != null && (_item.OnlineOnly || _item.Downloaded) && Eq(_item.Id, r.Id)) _item = e;
        }

        /// <summary>
        /// A height chart: one bar per entry of top, scaled between the lowest (at most 0)
        /// and highest value. Entries without a value are left open.
        /// </summary>
        float BiomeProfileChart(Rect r, List<float?> top, string size)
        {
            Fill(r, Ws.Panel, 10);
            Label(new Rect(r.x + 14, r.y + 6, r.width - 28, 20), Loc.Tr("HÖHENPROFIL", "HEIGHT PROFILE") + (string.IsNullOrEmpty(size) ? "" : " · " + TerminalText.Esc(size)),
                St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft, false, true));
            var chart = new Rect(r.x + 14, r.y + 30, r.width - 28, r.height - 40);
            // hi starts at 1, so the range is never below 1. lo starts at a sentinel that any real
            // value replaces.
            float hi = 1f, lo = float.MaxValue;
            foreach (var v in top) if (v.HasValue) { hi = Mathf.Max(hi, v.Value); lo = Mathf.Min(lo, v.Value); }
            // With no values at all, the floor is 0.
            if (lo == float.MaxValue) lo = 0;
            lo = Mathf.Min(lo, 0); // a biome that floats in the air still shows a clear ground
            var bar = chart.width / top.Count;
            for (int i = 0; i < top.Count; i++)
            {
                if (!top[i].HasValue) continue;
                // For example, with lo 0, hi 10 and a 100-high chart, a value of 5 gives a 50-high
                // bar. Every present value is at least 1 high.
                var h = Mathf.Max(1f, chart.height * (top[i].Value - lo) / Mathf.Max(1f, hi - lo));
                // Bars grow up from the bottom of the chart. Each slot is 0.5 wider than its bar,
                // which leaves a small gap, and every bar is at least 1 wide.
                Fill(new Rect(chart.x + i * bar, chart.yMax - h, Mathf.Max(1f, bar - 0.5f), h), Ws.Accent, 0);
            }
            // Always reports the full rectangle height, whatever was drawn.
            return r.height;
        }

        /// <summary>
        /// Decide whether a 3D asset still needs optimizing. The result is cached by path,
        /// keyed on file length and write time, so the file is only checked again once it changes.
        /// </summary>
        (bool ok, string de, string en) OptState(WorkshopAssets.Item a)
        {
            // Only local, editable, existing asset files are checked. Everything else counts as
            // not needing optimization.
            if (a == null || a.File == null || a.Downloaded || a.ReadOnly || !File.Exists(a.File)) return (false, null, null);
            var fi = new FileInfo(a.File);
            // The cache key is file length plus write time, so saving or replacing the file makes
            // the cached entry stale.
            var key = fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
            // On a hit the cached verdict and messages are reused, and NeedsOptimize is not called
            // again.
            if (_optState.TryGetValue(a.File, out var prev) && prev.Item1 == key) return (prev.Item2, prev.Item3, prev.Item4);
            string de, en;
            bool ok = WorkshopAssets.NeedsOptimize(a, out de, out en);
            _optState[a.File] = (key, ok, de, en);
            return (ok, de, en);
        }

        /// <summary>
        /// The optimize area of a 3D-asset card in editing mode: an offer while the asset
        /// still needs optimizing, a note afterwards. Returns the height used.
        /// </summary>
        float OptimizeRow(WorkshopAssets.Item a, float x, float y, float w)
        {
            // Downloaded or read-only assets get no optimize area, so this uses no height.
            if (a == null || a.Downloaded || a.ReadOnly) return 0f;
            var st = OptState(a);
            if (st.ok)
            {
                var note = Loc.Tr("Nicht optimiert: ", "Not optimized: ") + Loc.Tr(st.de ?? "", st.en ?? "");
                var s = St(F.Body, 12, Ws.Accent, 0, true);
                var hh = Height(s, note, w);
                Label(new Rect(x, y, w, hh), note, s);
                y += hh + 4;
                if (Button(new Rect(x, y, w, 38), Loc.Tr("Optimieren (kleiner, lädt schneller)", "Optimize (smaller, loads faster)"), Btn.Primary, Icon.Spark, a.File != null, 14, false))
                {
                    var it = a;
                    Later(() => OptimizeAsset(it));
                }
                // The note height, 4 of spacing, the 38-high button and 8 of spacing below it.
                return hh + 4 + 46;
            }
            // When no optimization is needed and no summary is stored, the area takes no height.
            var o = a.Data.Optimized;
            if (o == null) return 0f;
            var msg = Loc.Tr($"Optimiert: {ByteText.Size(o.BytesBefore)} → {ByteText.Size(o.BytesAfter)} · Texturen ≤ {o.TextureEdge} px",
                $"Optimized: {ByteText.Size(o.BytesBefore)} → {ByteText.Size(o.BytesAfter)} · textures ≤ {o.TextureEdge} px");
            IconAt(new Rect(x, y + 3, 14, 14), Icon.Check, Ws.Green);
            Label(new Rect(x + 20, y, w - 20, 20), msg, St(F.Body, 12, Ws.Green, TextAnchor.MiddleLeft));
            return 28;
        }

        void OptimizeAsset(WorkshopAssets.Item a)
        {
            // The path is read before Optimize runs, so the cache entry and preview tied to the
            // old file can be dropped afterwards.
            var before = a.File;
            var res = WorkshopAssets.Optimize(a);
            // The cached check is removed even when optimizing fails, so the next draw checks the
            // file again.
            _optState.Remove(before ?? "");
            if (res.Error != null) { Say(Loc.Tr("Optimieren fehlgeschlagen: ", "Optimizing failed: ") + res.Error, true); return; }
            Viewer.Forget(before); // the preview still holds the old file
            // The asset is looked up again to show its refreshed data, and the passed item is kept
            // if the lookup finds nothing.
            _asset = WorkshopAssets.Find(a.Id) ?? a;
            Say(Loc.Tr("Optimiert: ", "Optimized: ") + res.Summary(!Loc.En));
        }

        /// <summary>
        /// The origin badge colour of a card: your own creation green, an AI-made one purple,
        /// a downloaded one blue, anything else red.
        /// </summary>
        internal static Color OriginColor(string kind)
        {
            switch (AssetOrigin.NormKind(kind))
            {
                case "self": return Ws.Green;
                case "ai": return new Color(0.64f, 0.47f, 0.90f);
                case "download": return new Color(0.36f, 0.62f, 0.94f);
                default: return Ws.Red;
            }
        }

        /// <summary>
        /// Uses the same kinds as OriginColor. Anything unrecognized gets the eye icon, which pairs
        /// with red.
        /// </summary>
        internal static Icon OriginIcon(string kind) => AssetOrigin.NormKind(kind) switch
        {
            "self" => Icon.Pencil,
            "ai" => Icon.Spark,
            "download" => Icon.Download,
            _ => Icon.Eye,
        };

        static bool Blank(string s) => string.IsNullOrWhiteSpace(s);
    }
}
