/*
 * Shows the detail view of a workshop entry that exists only online and runs its download, update
 * and report actions. DrawRemoteDetail lays out a description column on the left and a stack of
 * cards on the right, top to bottom; each drawing call returns the height it used so the next
 * element starts below it. The buttons do not act during the draw: they queue work with Later,
 * which then calls StartRemoteDownload, StartUpdate or OnlineCatalog.Report. Both download paths
 * hand the job to MapDownloader.Ensure, and AfterRemoteDownload finishes the job on the main
 * thread and sets the _pending fields. ComputeUpdateBlock decides whether an update may start, and
 * UpdateBlock caches that answer for one second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Online;

namespace LorviNex.Airport
{
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>
    /// Draws the origin and license card for the entry's credits and returns the height it used,
    /// including a 16 px gap below it. Each credit tuple holds the origin object in Item1, a title
    /// in Item2, a kind in Item3 and an id in Item4.
    /// </summary>
    float RemoteOriginBox(float rx, float ry, float rightW, OnlineCatalog.Remote r)
    {
        // Returning 0 makes the caller add no height, so the card stays absent until the detail
        // has loaded and lists at least one credit.
        if (!r.DetailLoaded || r.Credits == null || r.Credits.Count == 0) return 0;

        // A non-map entry with its own credit (or just one credit) gets the single origin box;
        // everything else lists one line per credited item.
        var own = r.Credits.FirstOrDefault(c => Eq(c.Item4, r.Id) && Eq(c.Item3, r.Kind));
        if (!OnlineCatalog.MapLike(r.Kind) && (own.Item1 != null || r.Credits.Count == 1))
        {
            // Example: an item with three credits, one of them its own, shows its own credit. An
            // asset with a single credit that belongs to another id shows that one credit.
            var c = own.Item1 != null ? own : r.Credits[0];
            var t = r.Title.Length > 0 ? r.Title : r.Id;
            // OriginBox reports its own height, and the +16 here matches the gap the list branch
            // adds at its end.
            return OriginBox("remorigin", rx, ry, rightW, c.Item1, c.Item1.Complete,
                             AssetOrigin.NormKind(c.Item1.Kind), t, false, null) + 16;
        }

        // a keeps the card's top so BoxEnd can close the background once the final y is known. The
        // list's height is only known after its rows are drawn.
        var a = ry;
        BoxBg("remorigins", rx, ry, rightW, null, 12);
        var x = rx + 20;
        var w = rightW - 40;
        var y = ry + Gap;

        // The heading shows the full credit count, even when the list below is cut at 40 rows.
        Caps(new Rect(x, y, w, 16),
             Loc.Tr($"Herkunft & Lizenz · {r.Credits.Count} Inhalte", $"Origin & license · {r.Credits.Count} items"));
        y += 26;

        var name = St(F.Body, 13, Ws.Text, TextAnchor.UpperLeft, true);
        var meta = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true);
        // Rows are sorted by title, ignoring case, and capped at 40. Example: 55 credits draw 40
        // rows, then the line "… and 15 more".
        foreach (var (o, title, _, _) in r.Credits.OrderBy(c => c.Item2, StringComparer.OrdinalIgnoreCase).Take(40))
        {
            // The title is escaped before the bold tags are added, so the tags stay markup while
            // the title's own text does not.
            var nm = "<b>" + TerminalText.Esc(title) + "</b>";
            // Height is measured with the wrapping style at width w, so a long title takes several
            // lines and y moves down by all of them.
            var nh = Height(name, nm, w);
            Label(new Rect(x, y, w, nh), nm, name);
            y += nh + 1;

            var by = o.Creator.Length > 0 ? o.Creator : Loc.Tr("unbekannt", "unknown");
            // The meta line reads kind · creator · license. It uses the license text only when a
            // license code is set, and a dash otherwise.
            var info = TerminalText.Esc(AssetOrigin.KindText(AssetOrigin.NormKind(o.Kind)) + " · " + by + " · "
                                        + (o.License.Length > 0 ? o.LicenseText : "–"));
            var mh = Height(meta, info, w);
            Label(new Rect(x, y, w, mh), info, meta);
            y += mh + 8;
        }

        if (r.Credits.Count > 40)
        {
            Label(new Rect(x, y, w, Gap), Loc.Tr($"… und {r.Credits.Count - 40} weitere", $"… and {r.Credits.Count - 40} more"), meta);
            y += 22;
        }

        y += 6;
        BoxEnd("remorigins", a, y);
        // y - ry is the card's full height. Adding 16 keeps the gap the same as in the single-box
        // branch.
        return y - ry + 16;
    }

    // Detail side of an entry another player published: cover picture, description, changelog,
    // and the ways to get it — download or subscribe, suggest it to the host or pick it for the
    // lobby, or report it. No local link and no editor toggles: those wait for a local copy.
    float DrawRemoteDetail(float x, float y, float w, OnlineCatalog.Remote r, Texture thumb)
    {
        // This runs on every draw, and the view copes while the detail is not loaded yet: the
        // description says "Loading …" and the origin card is skipped.
        OnlineCatalog.LoadDetail(r);
        // The report state is keyed by "kind:id". Showing a different entry closes the report form
        // and clears its text, so text typed for one entry is not sent with another.
        if (_reportFor != r.Kind + ":" + r.Id) { _reportFor = r.Kind + ":" + r.Id; _reportOpen = false; _reportText = ""; }
        // The right column takes 31 % of the width, clamped to between 320 and 440. Example: w =
        // 1200 gives 372 and descW = 800; w = 800 gives 248, raised to 320; w = 2000 gives 620,
        // lowered to 440.
        var colW = Mathf.Clamp(w * 0.31f, 320, 440);
        var descW = w - colW - 28;
        var title = r.Title.Length > 0 ? r.Title : r.Id;

        Label(new Rect(x, y, descW, 48), TerminalText.Esc(title), St(F.Title, 40, Ws.Text, TextAnchor.MiddleLeft, false));
        y += 50;

        // "by <creator>" and badges for kind, category, difficulty, visibility and ownership.
        var cx = x;
        var by = TerminalText.Esc(r.Author.Length > 0 ? r.Author : Loc.Tr("unbekannt", "unknown"));
        var byText = Loc.Tr("von <b>" + by + "</b>", "by <b>" + by + "</b>");
        // The byline is measured with 14 px of padding. After that, cx moves right through the
        // badges, each adding its returned width plus 6.
        var byW = Measure(St(F.Body, 14, Ws.Muted, TextAnchor.UpperLeft, false), byText) + 14;
        Label(new Rect(cx, y, byW, 22), byText, St(F.Body, 14, Ws.Muted, TextAnchor.MiddleLeft, false));
        cx += byW;
        cx += Badge(cx, y + 1, OnlineLabel, Ws.Blue, true, 11) + 6;
        cx += Badge(cx, y + 1, KindWord(r.Kind).ToUpperInvariant(), Ws.Accent, false, 11) + 6;
        // Category and difficulty badges appear only for map-like kinds, and only when those
        // fields are set.
        if (OnlineCatalog.MapLike(r.Kind) && r.Category.Length > 0)
            cx += Badge(cx, y + 1, WorkshopLibrary.DisplayCategory(r.Category).ToUpperInvariant(), CategoryColor(r.Category), false, 11) + 6;
        if (OnlineCatalog.MapLike(r.Kind) && r.Difficulty.Length > 0)
            cx += Badge(cx, y + 1, WorkshopLibrary.DisplayDifficulty(r.Difficulty).ToUpperInvariant(),
                        Ws.Difficulty(r.Difficulty), true, 11) + 6;
        if (r.Private)
            cx += Badge(cx, y + 1, Loc.Tr("PRIVAT", "PRIVATE"), Ws.Red, true, 11) + 6;
        if (r.Mine)
            cx += Badge(cx, y + 1, Loc.Tr("DEINS", "YOURS"), Ws.Accent, true, 11) + 6;
        y += 36;

        // Revision and size; the entry is not on this PC yet.
        var size = r.UnpackedSize > 0 ? r.UnpackedSize : r.Size;
        Label(new Rect(x, y - 6, descW, 24),
              Loc.Tr($"Liegt nur online · Rev. {r.Rev} · {WorkshopAssets.SizeText(size)} · noch nicht auf diesem PC",
                     $"Online only · rev. {r.Rev} · {WorkshopAssets.SizeText(size)} · not on this PC yet"),
              St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false));
        y += 32;

        // Cover picture, or the kind's icon in its place.
        var top = y;
        // The cover keeps a 16:9 ratio; for example, descW = 800 gives a height of 450.
        var thumbRect = new Rect(x, y, descW, Mathf.Round(descW * 9 / 16));
        Shadow(thumbRect, 14, 1.4f, 5);
        // A thumb passed in by the caller takes priority over the one stored on the entry.
        thumb = thumb ?? r.Thumb;
        if (thumb != null)
        {
            Image(thumbRect, thumb, 14);
        }
        else
        {
            Fill(thumbRect, Ws.Studio, 14);
            // Kinds other than item, asset, npc and biome get the map icon.
            IconAt(new Rect(thumbRect.center.x - 40, thumbRect.center.y - 40, 80, 80),
                   r.Kind == "item" ? Icon.Sword : r.Kind == "asset" ? Icon.Cube
                   : r.Kind == "npc" ? Icon.Person : r.Kind == "biome" ? Icon.Mountain : Icon.Map,
                   new Color(1, 1, 1, 0.22f));
            // The caption appears only when the entry has no thumbnail at all. If it has one that
            // is not available as a texture yet, only the icon is shown.
            if (!r.HasThumb)
                Label(new Rect(thumbRect.x + 16, thumbRect.yMax - 34, thumbRect.width - 32, 24),
                      Loc.Tr("Kein Vorschaubild", "No preview image"),
                      St(F.Hand, 16, new Color(1, 1, 1, 0.7f), TextAnchor.MiddleLeft, false));
        }
        y = thumbRect.yMax + 28;

        // The profile chart needs at least two points.
        if (r.Kind == "biome" && r.BiomeProfile != null && r.BiomeProfile.Count > 1)
            y += BiomeProfileChart(new Rect(x, y, descW, 110), r.BiomeProfile, r.BiomeSize) + 20;

        Label(new Rect(x, y, descW, 30), Loc.Tr("BESCHREIBUNG", "DESCRIPTION"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft, false));
        y += 36;
        // The description has three states: the text itself, "No description" once the detail has
        // loaded, or "Loading" before that.
        var desc = r.Description.Length > 0 ? TerminalText.Esc(r.Description)
                 : r.DetailLoaded ? Loc.Tr("<i>Keine Beschreibung.</i>", "<i>No description.</i>")
                 : Loc.Tr("<i>Lade …</i>", "<i>Loading …</i>");
        var bodyStyle = St(F.Body, 15, Ws.Text, TextAnchor.UpperLeft, true);
        var dh = Height(bodyStyle, desc, descW);
        Label(new Rect(x, y, descW, dh), desc, bodyStyle);
        y += dh + 24;

        // Changelog for the newest published revision, if there is one.
        if (r.Changelog.Length > 0)
        {
            Label(new Rect(x, y, descW, 30), Loc.Tr($"NEU IN REV. {r.Rev}", $"NEW IN REV. {r.Rev}"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft, false));
            y += 36;
            var changed = TerminalText.Esc(r.Changelog);
            var ch = Height(bodyStyle, changed, descW);
            Label(new Rect(x, y, descW, ch), changed, bodyStyle);
            y += ch + 24;
        }

        // What comes with the map: a count of its dependencies, downloaded together with it.
        if (OnlineCatalog.MapLike(r.Kind) && r.DepModels.Count + r.DepItems.Count > 0)
        {
            Label(new Rect(x, y, descW, 30), Loc.Tr("BRINGT MIT", "COMES WITH"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft, false));
            y += 36;
            var dep = Loc.Tr($"{r.DepModels.Count} 3D-Assets · {r.DepItems.Count} Items – werden mit der Karte geladen.",
                             $"{r.DepModels.Count} 3D assets · {r.DepItems.Count} items – downloaded with the map.");
            Label(new Rect(x, y, descW, 22), dep, St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false));
            y += 30;
        }

        // ---- Actions card on the right, then the owner hint or the report box.
        var rx = x + descW + 28;
        // The right column starts at top, the cover's top edge, so both columns begin level below
        // the header lines.
        var ry = top;
        // 20 px of inner padding on each side, matching the rx + 20 used for every control in the
        // card.
        var rightW = colW - 40;

        var actTop = ry;
        BoxBg("remact", rx, ry, colW, null, 12);
        ry += 20;
        // The newest job for this entry is found by the same "kind:id" key that _reportFor uses.
        var job = MapDownloader.Jobs.LastOrDefault(j => j.Id == r.Kind + ":" + r.Id);
        // While that job runs, its progress replaces the buttons, so the card offers no second
        // download of the same entry.
        if (job != null && !job.Finished)
        {
            ry += DownloadProgress(job, rx + 20, ry, rightW);
        }
        else
        {
            if (job != null && job.State == JobState.Failed)
            {
                // The progress error is preferred, and job.Error is shown when that is empty.
                var err = job.Progress.ErrorText();
                if (string.IsNullOrEmpty(err)) err = job.Error;
                var es = St(F.Body, 12, Ws.Red, TextAnchor.UpperLeft, true);
                var eh = Height(es, TerminalText.Esc(err), rightW);
                Label(new Rect(rx + 20, ry, rightW, eh), TerminalText.Esc(err), es);
                ry += eh + 8;
            }

            if (OnlineCatalog.MapLike(r.Kind))
            {
                // Download first; inside a lobby also the way to bring it to the crew.
                if (Button(new Rect(rx + 20, ry, rightW, 54), Loc.Tr("HERUNTERLADEN", "DOWNLOAD"), Btn.Blue, Icon.Download, true, 19, true))
                    Later(() => StartRemoteDownload(r, forLobby: false));
                ry += 62;

                // Inside a lobby a guest can suggest the map to the host; the host downloads it
                // and picks it for the lobby, but only at the airport.
                if (LobbyStart.Multiplayer)
                {
                    // Counts as host only when the terminal is not locked for guests and an online
                    // room exists.
                    var host = !TerminalGuard.GuestLocked && TerminalGuard.OnlineRoom;
                    // For a guest the suggest button is disabled on private entries.
                    if (GuestView)
                    {
                        if (Button(new Rect(rx + 20, ry, rightW, 42), Loc.Tr("Dem Host vorschlagen", "Suggest to host"),
                                   Btn.Secondary, Icon.Spark, !r.Private))
                        {
                            // Author and title are copied into locals, so the queued call uses the
                            // values from the moment of the click.
                            var author = r.Author; var what = r.Title.Length > 0 ? r.Title : r.Id;
                            Later(() => SuggestToHost(what, author));
                        }
                    }
                    else if (Button(new Rect(rx + 20, ry, rightW, 42), Loc.Tr("Laden & für die Lobby wählen", "Download & choose for lobby"),
                                    Btn.Secondary, Icon.Map, host && InAirport))
                        Later(() => StartRemoteDownload(r, forLobby: true));
                    // The row height is reserved whether the guest or the host button was drawn.
                    ry += 50;
                    // The hint shows for everyone who is not host, guests included.
                    if (!host)
                    {
                        Label(new Rect(rx + 20, ry, rightW, 20), Loc.Tr("Nur der Gastgeber wählt die Lobbykarte.", "Only the host picks the lobby map."),
                              St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, false));
                        ry += 24;
                    }
                }
            }
            else
            {
                // Non-map kinds subscribe instead; AfterRemoteDownload later records the
                // subscription for them.
                if (Button(new Rect(rx + 20, ry, rightW, 54), Loc.Tr("ABONNIEREN", "SUBSCRIBE"), Btn.Blue, Icon.Download, true, 19, true))
                    Later(() => StartRemoteDownload(r, forLobby: false)); // subscribing installs it, too
                ry += 62;
                var use = r.Kind == "asset" ? Loc.Tr("Lädt das Modell herunter – danach steht es im Editor unter Bausteine › Modelle und lässt sich in eigene Karten übernehmen.", "Downloads the model – then it’s in the editor under Parts › Models and can be used in your own maps.")
                        : r.Kind == "npc"   ? Loc.Tr("Lädt den NPC samt Modell und Beute herunter – danach „In Karte verwenden“ im Editor.", "Downloads the NPC with model and loot – then “Use in map” in the editor.")
                                            : Loc.Tr("Lädt das Item herunter – danach ist es im Spiel und im Editor verfügbar und lässt sich in eigene Karten übernehmen.", "Downloads the item – then it’s available in game and in the editor and can be used in your own maps.");
                var uh = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true);
                var uHeight = Height(uh, use, rightW);
                Label(new Rect(rx + 20, ry, rightW, uHeight), use, uh);
                ry += uHeight + 8;
            }
        }

        // Owner hint for the creator, report box for everyone else.
        if (r.Mine) ry = OwnerReportsHint(r.Kind, r.Id, rx + 20, ry, rightW);
        // The report form is offered only on entries that are not the player's own.
        if (!r.Mine)
        {
            if (!_reportOpen)
            {
                // The click only sets _reportOpen through Later, and the next draw shows the form.
                if (Button(new Rect(rx + 20, ry, rightW, 32), Loc.Tr("Melden …", "Report …"), Btn.Ghost, Icon.Flag, true, 13))
                    Later(() => _reportOpen = true);
                ry += 40;
            }
            else
            {
                Caps(new Rect(rx + 20, ry, rightW, 16), Loc.Tr("Was stimmt nicht? (optional)", "What’s wrong? (optional)"));
                ry += 22;
                _reportText = TextArea(new Rect(rx + 20, ry, rightW, 62), _reportText, "ws_report_text",
                    Loc.Tr("z. B. „startet nicht“ oder woher das Modell stammt", "e.g. “doesn’t start” or where the model is from"));
                // The 500-character cap is applied every frame after the text area returns, and
                // the counter below shows the length against that limit.
                if (_reportText.Length > 500) _reportText = _reportText.Substring(0, 500);
                ry += 66;
                Label(new Rect(rx + 20, ry, rightW, 16), Loc.Tr($"{_reportText.Length}/{500} · Moderation und Ersteller sehen den Text, nicht wer meldet", $"{_reportText.Length}/{500} · moderators and the creator see the text, not who reported"), St(F.Body, 11, Ws.Faint, TextAnchor.MiddleLeft, false));
                ry += 24;
                Caps(new Rect(rx + 20, ry, rightW, 16), Loc.Tr("Grund der Meldung – Klick sendet", "Reason – click sends"));
                ry += 22;
                // Each reason button sends the report at once; there is no separate confirm step.
                foreach (var reason in ReportReasons)
                {
                    // rs is a per-iteration copy captured by the queued closure below.
                    var rs = reason;
                    if (Button(new Rect(rx + 20, ry, rightW, 30), ReportLabel(rs), Btn.Secondary, Icon.Flag, true, 13))
                    {
                        // Entry and text are captured at click time, so later edits or a switch to
                        // another entry do not change what is sent.
                        var r0 = r; var txt = _reportText;
                        // The form closes before the report is sent. The callback's German/English
                        // message is shown, as an error when ok is false.
                        Later(() => { _reportOpen = false; OnlineCatalog.Report(r0, rs, (ok, de, en) => Say(Loc.Tr(de, en), !ok), txt); });
                    }
                    ry += 34;
                }
                if (Button(new Rect(rx + 20, ry, rightW, 30), Loc.Tr("Doch nicht", "Never mind"), Btn.Ghost, Icon.Cross, true, 13))
                    Later(() => _reportOpen = false);
                ry += 38;
            }
        }

        // Closes the actions card at its measured bottom. Then the moderation, rating, origin,
        // info and tags cards each add their returned height.
        ry += 6;
        BoxEnd("remact", actTop, ry);
        ry += 16;
        ry += ModRemoteBox(rx, ry, colW, r);
        ry += OnlineRatingBox("remrate", rx, ry, colW, r, true) + 16;

        ry += RemoteOriginBox(rx, ry, colW, r);

        // For biomes, the row that would show the category shows the biome line instead. Size adds
        // the file count only when it is above 0.
        ry += InfoBox("reminfo", rx, ry, colW, Loc.Tr("Angaben", "Details"), new List<(string, string)>
        {
            (Loc.Tr("Autor", "Author"), TerminalText.Esc(r.Author.Length > 0 ? r.Author : "–")),
            (Loc.Tr("Art", "Kind"), KindWord(r.Kind)),
            r.Kind == "biome" ? (Loc.Tr("Biom", "Biome"), RemoteBiomeLine(r)) : (Loc.Tr("Kategorie", "Category"), r.Category.Length > 0 ? TerminalText.Esc(OnlineCatalog.MapLike(r.Kind) ? WorkshopLibrary.DisplayCategory(r.Category) : r.Category) : "–"),
            (Loc.Tr("Revision", "Revision"), r.Rev.ToString()),
            (Loc.Tr("Größe", "Size"), WorkshopAssets.SizeText(r.UnpackedSize > 0 ? r.UnpackedSize : r.Size) + (r.Files > 0 ? Loc.Tr($" · {r.Files} Dateien", $" · {r.Files} files") : "")),
            (Loc.Tr("Downloads", "Downloads"), r.Downloads.ToString()),
            (Loc.Tr("Abos", "Subscribers"), r.Subs.ToString()),
            (Loc.Tr("Aktualisiert", "Updated"), r.UpdatedAt > 0 ? DateTimeText(r.Updated) : "–"),
            (Loc.Tr("Erstellt", "Created"), r.CreatedAt > 0 ? Date(r.Created) : "–"),
            (Loc.Tr("Lizenz", "License"), r.License.Length > 0 ? TerminalText.Esc(r.License) : "–"),
            (Loc.Tr("Sichtbarkeit", "Visibility"), r.Private ? Loc.Tr("privat (nur du)", "private (only you)") : Loc.Tr("öffentlich", "public")),
            (Loc.Tr("Online-ID", "Online ID"), TerminalText.Esc(r.Id)),
        }) + 16;

        // ---- Tags card at the bottom.
        var tagsH = TagsBox("remtags", rx, ry, colW, r.Tags ?? new List<string>(), q => Later(() => BrowseSearch(q)));
        // TagsBox returns 0 when it draws nothing, and then no gap is added.
        if (tagsH > 0) ry += tagsH + 16;
        // The taller of the two columns sets the height this view reports back.
        return Mathf.Max(y, ry);
    }

    /// <summary>
    /// Starts the download for the download, subscribe and lobby buttons. forLobby is carried
    /// through to _pendingLobby once the download is done.
    /// </summary>
    void StartRemoteDownload(OnlineCatalog.Remote r, bool forLobby)
    {
        if (r == null) return;
        // Refuses entries that have neither a hash nor a positive revision, and shows the reason
        // as an error.
        if (string.IsNullOrEmpty(r.Sha256) && r.Rev <= 0) { Say(Loc.Tr("Keine herunterladbare Revision.", "No downloadable revision."), true); return; }
        Plugin.Log.LogInfo($"[Forge/Online] Workshop: lade {r.Kind} '{r.Id}' rev {r.Rev} herunter{(forLobby ? " (für die Lobby)" : "")}.");
        Say(Loc.Tr("Lade „" + r.Title + "“ …", "Downloading “" + r.Title + "” …"));
        // The completion is routed through OnlineRunner.OnMain, so AfterRemoteDownload runs on the
        // main thread as its comment requires.
        MapDownloader.Ensure(r.ToRef(), job => OnlineRunner.OnMain(() => AfterRemoteDownload(r, job, forLobby)));
    }

    // Runs on the main thread once a download is over: counts it, finishes an update, remembers
    // the entry to open next, subscribes non-map entries and reloads the workshop.
    void AfterRemoteDownload(OnlineCatalog.Remote r, DownloadJob job, bool forLobby, string updatedFrom = null)
    {
        // A failed job reports its error, preferring the progress text. Any other state that is
        // not Done returns without a message.
        if (job.State != JobState.Done)
        {
            if (job.State == JobState.Failed) Say(Loc.Tr("Download fehlgeschlagen: ", "Download failed: ") + (string.IsNullOrEmpty(job.Progress.ErrorText()) ? job.Error : job.Progress.ErrorText()), true);
            return;
        }
        Plugin.Log.LogInfo($"[Forge/Online] Workshop: {r.Kind} '{r.Id}' liegt jetzt unter {job.InstalledDir}.");
        OnlineCatalog.CountDownload(r);
        // An update is finished before the pending fields are set and the workshop reloads.
        if (updatedFrom != null) AfterMapUpdate(r, job, updatedFrom);
        // The entry, its install folder and the lobby flag are set together, so all three always
        // describe the same download.
        _pendingOpen = r;
        _pendingDir = job.InstalledDir;
        _pendingLobby = forLobby;
        if (!OnlineCatalog.MapLike(r.Kind)) OnlineCatalog.SyncSubscription(r.Kind, r.Id, true);
        // NPC downloads invalidate the NPC list before the reload starts.
        if (r.Kind == "npc") WorkshopNpcs.Invalidate();
        WorkshopLoad.Start(!OnlineCatalog.MapLike(r.Kind));
        if (updatedFrom != null) Say(Loc.Tr($"„{r.Title}“ auf Rev. {r.Rev} aktualisiert.", $"“{r.Title}” updated to rev {r.Rev}."));
        else Say(OnlineCatalog.MapLike(r.Kind) ? Loc.Tr($"„{r.Title}“ heruntergeladen.", $"“{r.Title}” downloaded.")
                                  : Loc.Tr($"„{r.Title}“ abonniert und heruntergeladen.", $"“{r.Title}” subscribed and downloaded."));
    }

    // ---- Update to the latest revision: whether the button may be used, and the download behind it.

    // (German, English) reason while the open entry's update button is blocked — cached for a
    // second so the per-frame detail draw doesn't recheck it every frame.
    (string De, string En)? UpdateBlock(string kind, string dir, string cid)
    {
        // The cache key is kind and folder, not cid. Example: a check at time 10.0 is reused for
        // that kind and folder until 11.0.
        var key = kind + "|" + dir;
        if (key == _updBlockKey && Time.unscaledTime < _updBlockNext) return _updBlock;
        _updBlockKey = key;
        _updBlockNext = Time.unscaledTime + 1f;
        return _updBlock = ComputeUpdateBlock(kind, dir, cid);
    }

    // Null while the update button may be used.
    internal static (string De, string En)? ComputeUpdateBlock(string kind, string dir, string cid)
    {
        // Checks run in order, and the first one that applies gives the reason.
        if (string.IsNullOrEmpty(dir))
            return ("Kein heruntergeladener Eintrag.", "Not a downloaded entry.");
        // A running download blocks updates of every kind, not only maps.
        if (MapDownloader.Jobs.Any(j => !j.Finished))
            return ("Es läuft schon ein Download – bitte warten.", "A download is already running – please wait.");
        // Non-map entries pass once no download is running; the remaining checks are for maps
        // only.
        if (!OnlineCatalog.MapLike(kind)) return null;
        if (LorviNex.Generation.ForgeLoad.Busy)
            return ("Gerade wird eine Karte aufgebaut – danach aktualisieren.", "A map is being built right now – update afterwards.");
        // A loaded map blocks its own update only outside the airport and the main menu.
        if (!InAirport && !MainMenuLobby.InMainMenu
            && SameFolder(LorviNex.Generation.RuntimeGenerator.ActiveMapDir, dir))
            return ("Diese Karte ist gerade geladen – aktualisieren geht erst danach am Flughafen.",
                    "This map is loaded right now – update it afterwards at the airport.");
        // A map already picked for the player's lobby blocks its own update.
        if (SameFolder(LobbyHost.PendingMapDir, dir))
            return ("Diese Karte ist für deine Lobby vorgemerkt – erst eine andere Karte wählen, dann aktualisieren.",
                    "This map is lined up for your lobby – pick another map first, then update.");
        if (TerminalGuard.OnlineRoom)
        {
            // In an online room, the lobby map is matched first by the room's cid, ignoring case.
            var roomCid = MapResolver.Room.Cid ?? "";
            bool active = cid.Length > 0 && string.Equals(roomCid, cid, StringComparison.OrdinalIgnoreCase);
            if (!active)
            {
                // Otherwise compare with the folder of the launch plan's active map.
                var du = (LaunchPlan.ActiveMapId ?? "").Replace('\\', '/').Trim('/');
                active = du.Length > 0 && SameFolder(Path.Combine(LorviNex.Editor.EditorSession.MapsRoot(), du), dir);
            }
            if (active)
                return ("Diese Karte ist gerade die Lobbykarte – Mitspieler brauchen genau diese Fassung. Erst eine andere Karte wählen oder die Lobby verlassen, dann aktualisieren.",
                        "This map is the lobby map right now – players need exactly this version. Pick another map or leave the lobby first, then update.");
        }
        return null;
    }

    /// <summary>
    /// Compares two paths as full paths, with trailing slashes trimmed and case ignored. An empty
    /// argument or any exception from path resolution gives false.
    /// </summary>
    static bool SameFolder(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // Starts the download of the newest revision; AfterRemoteDownload(updatedFrom: dir) finishes it.
    bool StartUpdate(string kind, OnlineCatalog.Remote r, string dir, string cid, int haveRev, out string de, out string en)
    {
        de = en = "";
        if (r == null) { de = "Der Online-Eintrag ist gerade nicht erreichbar."; en = "The online entry isn’t reachable right now."; return false; }
        // The block is recomputed here rather than read from the one-second cache, so the button
        // cannot start an update the current state forbids.
        var blocked = ComputeUpdateBlock(kind, dir, cid);
        if (blocked != null) { de = blocked.Value.De; en = blocked.Value.En; return false; }
        Plugin.Log.LogInfo($"[Forge/Online] Workshop: Update von {r.Kind} '{r.Id}' Rev {haveRev} → Rev {r.Rev} (alter Ordner {dir} bleibt unverändert).");
        Say(Loc.Tr($"Aktualisiere „{r.Title}“ auf Rev. {r.Rev} …", $"Updating “{r.Title}” to rev {r.Rev} …"));
        // from keeps the old folder for the completion closure, and AfterRemoteDownload receives
        // it as updatedFrom.
        var from = dir;
        MapDownloader.Ensure(r.ToRef(), job => OnlineRunner.OnMain(() => AfterRemoteDownload(r, job, forLobby: false, updatedFrom: from)));
        // Expiring the cache makes the next UpdateBlock call recompute, so the running download
        // blocks the button on the next draw.
        _updBlockNext = 0;
        return true;
    }
}
}
