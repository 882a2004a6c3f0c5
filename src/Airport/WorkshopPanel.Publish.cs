/*
 * Draws the publish section for one map entry, the map details editor and the paging of the "my
 * stuff" library. DrawPublish lays out status text, visibility chips and the publish button from
 * top to bottom and returns the next free y. It reads MapPublisher.Current to show progress for a
 * job on this map's folder, and uses _pubSeen so a finished or failed job is announced once.
 * OpenMapMeta copies an entry into a MetaDraft and switches to the EditMeta page. DrawMapMetaEdit
 * renders that draft, and SaveMapMeta writes it back to map.json through WriteMap and then reloads
 * the library.
 */
using System;
using System.IO;
using System.Linq;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>Online-Workshop-Panel: Karten veroeffentlichen, Angaben eigener Karten bearbeiten und die Bibliothek blaettern.</summary>
internal sealed partial class WorkshopPanel
{
    private float DrawPublish(WorkshopLibrary.Entry e, float x, float y, float w)
    {
        var link = e.Online;
        // The key combines folder, online id and visibility, compared case-insensitively. The
        // private toggle is reset from the link only when this key changes, such as selecting
        // another map or a publish that changes the id or visibility, so the user's choice
        // otherwise survives across frames.
        var key = e.Dir + "|" + (link?.Id) + "|" + (link?.Visibility);
        if (!string.Equals(_pubDir, key, StringComparison.OrdinalIgnoreCase))
        {
            _pubDir = key;
            // An unpublished map defaults to private.
            _pubPrivate = link == null || link.Private;
        }

        Caps(new Rect(x, y, w, 16), Loc.Tr("Online-Workshop", "Online workshop"));
        y += 24f;

        // There are three states: no link, linked but changed locally since, and linked and in
        // sync.
        var info = link == null
            ? Loc.Tr("Nur lokal – noch nicht veröffentlicht.", "Local only – not published yet.")
            : e.OnlineChanged
                ? Loc.Tr($"Online als „{TerminalText.Esc(link.Id)}“ (Rev {link.Rev}), seitdem lokal geändert.",
                    $"Online as “{TerminalText.Esc(link.Id)}” (rev {link.Rev}), changed locally since.")
                : Loc.Tr($"Online als „{TerminalText.Esc(link.Id)}“ · Rev {link.Rev} · {(link.Private ? "privat" : "öffentlich")}",
                    $"Online as “{TerminalText.Esc(link.Id)}” · rev {link.Rev} · {(link.Private ? "private" : "public")}");
        var st = St(F.Body, 13, e.OnlineChanged ? Ws.Red : Ws.Muted, TextAnchor.UpperLeft, wrap: true);
        var hh = Height(st, info, w);
        Label(new Rect(x, y, w, hh), info, st);
        y += hh + 10f;

        var running = MapPublisher.Current;
        // busy is true only when the current publish job targets this same folder, compared
        // case-insensitively. A job for another map leaves it false.
        var busy = running != null && string.Equals(running.MapDir, e.Dir, StringComparison.OrdinalIgnoreCase);
        // While this map's upload runs, the method returns early, so the visibility chips, publish
        // button and manage buttons are not drawn.
        if (busy && running.Running)
        {
            // Fortschritt des laufenden Uploads dieser Karte
            var p = running.Progress;
            Label(new Rect(x, y, w, 20), TerminalText.Esc(p.StepText()),
                St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft));
            y += 24f;
            var bar = new Rect(x, y, w, 10);
            Fill(bar, Ws.Inset, 5f);
            // The fill is drawn only when the fraction is above zero, and at least 10 wide so the
            // rounded bar stays visible. For example, width 300 at fraction 0.02 gives 6, which is
            // raised to 10.
            var f = Mathf.Clamp01(p.Fraction01);
            if (f > 0)
            {
                Fill(new Rect(bar.x, bar.y, Mathf.Max(10f, bar.width * f), bar.height), Ws.Blue, 5f);
            }
            y += 16f;
            var extra = TerminalText.Esc(p.DetailText() ?? "");
            if (extra.Length > 0)
            {
                var sx = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
                var hs = Height(sx, extra, w);
                Label(new Rect(x, y, w, hs), extra, sx);
                y += hs + 6f;
            }
            // Once a cancel is requested the label changes and the button is disabled, so Cancel
            // is sent at most once from here.
            if (Button(new Rect(x, y, w, 34), running.CancelRequested ? Loc.Tr("Wird abgebrochen …", "Canceling …") : Loc.Tr("Abbrechen", "Cancel"),
                    Btn.Ghost, Icon.Cross, enabled: !running.CancelRequested, size: 14))
            {
                MapPublisher.Cancel(running);
            }
            // This adds the 34 button height plus an 8 gap.
            return y + 42f;
        }

        // Anzeige einer gerade verarbeiteten Veroeffentlichung dieser Karte (z. B. nach Zurueckkommen aus dem Browser)
        if (busy && !ReferenceEquals(_pubSeen, running))
        {
            _pubSeen = running;
            var done = running;
            if (done.Stage == PublishStage.Done)
            {
                var id = e.Id;
                Later(() =>
                {
                    WorkshopLibrary.Reload();
                    // The library is reloaded, and _map is swapped for the fresh entry only if the
                    // panel still shows this map id. If no fresh entry is found, the old _map is
                    // kept.
                    if (_map != null && _map.Id == id) _map = WorkshopLibrary.Entries.FirstOrDefault(m => m.Id == id) ?? _map;
                    // The text depends on whether the job is a duplicate; visibility "unlisted" is
                    // reported as private.
                    Say(done.Duplicate ? Loc.Tr("Schon online – nichts Neues hochgeladen.", "Already online – nothing new uploaded.")
                        : Loc.Tr($"Veröffentlicht: Rev {done.Result?.Rev} ({(done.Visibility == "unlisted" ? "privat" : "öffentlich")}).",
                            $"Published: rev {done.Result?.Rev} ({(done.Visibility == "unlisted" ? "private" : "public")})."));
                });
            }
            else if (done.Stage == PublishStage.Failed)
            {
                Say(PublishError(done), error: true);
            }
        }
        // Unlike the one-shot message above, the error text is drawn on every frame for as long as
        // this map's current job has failed.
        if (busy && running.Stage == PublishStage.Failed)
        {
            var eh = TerminalText.Esc(PublishError(running));
            var st2 = St(F.Body, 13, Ws.Red, TextAnchor.UpperLeft, wrap: true);
            var he = Height(st2, eh, w);
            Label(new Rect(x, y, w, he), eh, st2);
            y += he + 8f;
        }
        if (busy && running.Stage == PublishStage.Done && running.Warnings.Count > 0)
        {
            // At most the first three warnings are joined.
            var wmsg = TerminalText.Esc(Loc.Tr("Hinweise: ", "Notes: ") + string.Join(" · ", running.Warnings.Take(3)));
            var sw = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
            var hw = Height(sw, wmsg, w);
            Label(new Rect(x, y, w, hw), wmsg, sw);
            y += hw + 8f;
        }

        // Sichtbarkeit
        var cw = (w - 8f) / 2f;
        if (Chip(new Rect(x, y, cw, 30), Loc.Tr("Öffentlich", "Public"), !_pubPrivate, icon: Icon.Eye))
        {
            _pubPrivate = false;
        }
        if (Chip(new Rect(x + cw + 8f, y, cw, 30), Loc.Tr("Privat", "Private"), _pubPrivate))
        {
            _pubPrivate = true;
        }
        y += 30f + 6f;
        var vhint = _pubPrivate
            ? Loc.Tr("Privat: nicht in Listen und Suche, nur unter „Meine Sachen“. Wer über deine Lobby beitritt, lädt sie trotzdem.",
                "Private: not in lists or search, only under “My stuff”. Players joining your lobby can still download it.")
            : Loc.Tr("Öffentlich: jeder findet und lädt die Karte im Workshop.",
                "Public: everyone can find and download the map in the workshop.");
        var sv = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
        var hv = Height(sv, vhint, w);
        Label(new Rect(x, y, w, hv), vhint, sv);
        y += hv + 8f;

        var note = Loc.Tr("3D-Modelle werden vorher optimiert (GLB, Texturen verkleinert) – die Dateien im Kartenordner werden dabei ersetzt.",
            "3D models are optimized first (GLB, textures downscaled) – this replaces the files in the map folder.");
        var sn = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
        var hn = Height(sn, note, w);
        Label(new Rect(x, y, w, hn), note, sn);
        y += hn + 8f;

        // Publishing is blocked while any job is running, for any map, or while a dependency chain
        // is pending in _chainDeps.
        var depsBusy = (running != null && running.Running) || _chainDeps != null;
        var chainStatus = ChainStatus(e.Dir);
        if (chainStatus != null)
        {
            var cs = St(F.Body, 13, Ws.Blue, TextAnchor.UpperLeft, wrap: true);
            var ch = Height(cs, chainStatus, w);
            Label(new Rect(x, y, w, ch), chainStatus, cs);
            y += ch + 6f;
        }

        // The primary style is used when the map is unpublished or changed locally; a map in sync
        // gets the ghost style.
        var primary = link == null
            ? Loc.Tr("ONLINE VERÖFFENTLICHEN", "PUBLISH ONLINE")
            : e.OnlineChanged
                ? Loc.Tr("ERNEUT VERÖFFENTLICHEN", "PUBLISH AGAIN")
                : Loc.Tr("NEUE REVISION VERÖFFENTLICHEN", "PUBLISH NEW REVISION");
        // The button is also disabled when the entry has a load error.
        if (Button(new Rect(x, y, w, 44), primary, link == null || e.OnlineChanged ? Btn.Primary : Btn.Ghost,
                Icon.Upload, enabled: !depsBusy && e.LoadError == null, size: 15))
        {
            var map = e;
            // The metadata is captured when the button is clicked; private is sent as "unlisted".
            var meta = new PublishMeta
            {
                Title = map.Title, Description = map.Description, Tags = map.Tags.ToList(),
                Visibility = _pubPrivate ? "unlisted" : "public"
            };
            // Abhaengigkeiten buendeln, dann veroeffentlichen
            Later(() => PublishWithDeps(MapPublishDeps(map), meta.Visibility, map.Title, map.Dir, () =>
            {
                Plugin.Log.LogInfo($"[Forge] Workshop: Veröffentlichen von '{map.Id}' ({meta.Visibility}, Verkleinern={true}) angestoßen.");
                MapPublisher.Publish(map.Dir, meta, downscaleTextures: true, optimizeModels: true);
            }));
        }
        y += 52f;

        // This note appears when publishing is blocked by work that is not this map's own job.
        if (depsBusy && !busy)
        {
            Label(new Rect(x, y, w, Gap), Loc.Tr("Eine andere Karte wird gerade veröffentlicht.", "Another map is being published."),
                St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft));
            y += 22f;
        }

        // The manage buttons for this map's online link return the final y.
        return OnlineManageButtons("map", e.Dir, link, e.Title, x, y, w);
    }

    private static string PublishError(PublishJob job)
    {
        // The error comes from ErrorText first, then the localized ErrorDe/ErrorEn pair, and
        // finally job.Error.
        var text = job.Progress.ErrorText();
        if (string.IsNullOrEmpty(text))
        {
            text = Loc.Tr(job.Progress.ErrorDe, job.Progress.ErrorEn);
        }
        return string.IsNullOrEmpty(text) ? job.Error : text;
    }

    /// <summary>Öffnet einen Ordner im Dateiexplorer.</summary>
    internal static void OpenFolder(string folder)
    {
        try
        {
            // The folder is created first, so a missing folder can still be opened. Backslashes
            // become forward slashes for the file URL, and any exception is logged as a warning
            // instead of being thrown.
            Directory.CreateDirectory(folder);
            Application.OpenURL("file:///" + folder.Replace('\\', '/'));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Forge] Ordner öffnen: " + ex.Message);
        }
    }

    /// <summary>Kartenangaben im Meta-Editor öffnen.</summary>
    private void OpenMapMeta(WorkshopLibrary.Entry e)
    {
        // The current page is pushed to history so Back returns to it; SaveMapMeta pops this entry
        // again.
        PushHistory();
        _meta = new MetaDraft
        {
            Title = e.Title, Author = e.Author, Category = e.Category, Difficulty = e.Difficulty,
            Tags = string.Join(", ", e.Tags), Description = e.Description
        };
        _map = e;
        _page = Page.EditMeta;
        _scroll = Vector2.zero;
    }

    private float DrawMapMetaEdit(float x, float y, float w)
    {
        if (_meta == null)
        {
            // If no draft exists when this page is drawn, one is rebuilt from _map; this goes
            // through OpenMapMeta and pushes history again.
            OpenMapMeta(_map);
        }
        // The form column is at most 760 wide or 60% of the width, whichever is smaller.
        var col = Mathf.Min(760f, w * 0.6f);
        Label(new Rect(x, y, col, 44), Loc.Tr("ANGABEN BEARBEITEN", "EDIT DETAILS"), St(F.Title, 32, Ws.Text, TextAnchor.MiddleLeft));
        y += 56f;
        BoxBg("mapmeta", x, y, col, null, 12f);
        var cy = y + 24f;
        cy += MetaForm(x + 24f, cy, col - 48f, _meta, true, "mm", _map != null && _map.IsBiome);
        cy += 16f;
        // Save is enabled only when the trimmed title is not empty.
        var has = _meta.Title.Trim().Length > 0;
        if (Button(new Rect(x + 24f, cy, 200f, 44f), Loc.Tr("Speichern", "Save"), Btn.Primary, Icon.Check, enabled: has, size: 15))
        {
            Later(() => SaveMapMeta(_map, _meta));
        }
        if (Button(new Rect(x + 24f + 200f + 12f, cy, 140f, 44f), Loc.Tr("Abbrechen", "Cancel"), Btn.Ghost, size: 14))
        {
            // Cancel clears the draft through Later and goes back at once.
            Later(() => { _meta = null; });
            Back();
        }
        cy += 68f;
        BoxEnd("mapmeta", y, cy);

        // Vorschau als Workshop-Karte
        var px = x + col + 36f;
        var pw = Mathf.Min(360f, w - col - 36f);
        // The preview is drawn only if more than 220 remains beside the form. For w=1000 the
        // column is 600 and pw is 360, so it is shown. For w=600 the column is 360 and pw is 204,
        // so it is hidden.
        if (pw > 220f)
        {
            Label(new Rect(px, y, pw, 26), Loc.Tr("So erscheint sie im Workshop", "How it shows in the workshop"),
                St(F.Hand, 18, Ws.Accent, TextAnchor.MiddleLeft));
            var preview = new WorkshopLibrary.Entry
            {
                Id = _map.Id, Title = _meta.Title.Trim().Length > 0 ? _meta.Title.Trim() : _map.Title,
                Author = _meta.Author, Category = _meta.Category, Difficulty = _meta.Difficulty,
                Tags = _meta.TagList, Description = _meta.Description, Base = _map.Base, Thumb = _map.Thumb,
                Votes = _map.Votes, Modified = DateTime.Now, Mine = _map.Mine, Kind = _map.Kind, BiomeSize = _map.BiomeSize
            };
            PreviewCard(new Rect(px, y + 34, pw, CardH(pw)), () => MapCard(new Rect(px, y + 34, pw, CardH(pw)), preview));
        }
        return cy;
    }

    /// <summary>Eine Karte nicht anklickbar zeigen (kein Oeffnen/Vote).</summary>
    private void PreviewCard(Rect r, Action draw)
    {
        var ev = Event.current;
        // A mouse-down inside the card is consumed before drawing, so the card's own click
        // handling never sees it. Other events pass through.
        if (ev.type == EventType.MouseDown && r.Contains(ev.mousePosition)) ev.Use();
        draw();
    }

    private void SaveMapMeta(WorkshopLibrary.Entry e, MetaDraft d)
    {
        // The map is read fresh from disk. On failure the first error, or a generic message, is
        // shown and the editor stays open.
        if (!MapLoader.TryLoad(e.Dir, out var map, out var errs))
        {
            Say(errs.Count > 0 ? errs[0] : Loc.Tr("Karte nicht lesbar.", "Can’t read the map."), error: true);
            return;
        }
        map.Title = d.Title.Trim();
        map.Author = d.Author.Trim();
        // Null draft fields are stored as empty strings.
        map.Category = d.Category ?? "";
        map.Difficulty = d.Difficulty ?? "";
        map.Tags = d.TagList;
        map.Description = d.Description ?? "";
        WriteMap(e.Dir, map);
        Plugin.Log.LogInfo($"[Forge] Workshop: Angaben von '{e.Id}' gespeichert (Rev. {map.Revision}).");
        WorkshopLibrary.Reload();
        _map = WorkshopLibrary.Entries.FirstOrDefault(x => x.Id == e.Id);
        _meta = null;
        // The panel goes to the detail page when the reloaded entry exists and to home otherwise.
        _page = _map != null ? Page.Detail : Page.Home;
        if (_history.Count > 0)
        {
            _history.Pop();
        }
        _scroll = Vector2.zero;
        Say(Loc.Tr("Angaben gespeichert.", "Details saved."));
    }

    /// <summary>map.json schreiben (mit Backup).</summary>
    private static void WriteMap(string dir, PeakMap map)
    {
        var file = Path.Combine(dir, "map.json");
        if (File.Exists(file))
        {
            // Any existing map.json is copied over the previous .bak.
            File.Copy(file, file + ".bak", true);
        }
        // The revision is bumped on every write before serializing, so the file and the caller's
        // log both show the new number.
        map.Revision++;
        // UTF8Encoding(false) writes the file without a byte order mark.
        File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(map, Newtonsoft.Json.Formatting.Indented),
            new System.Text.UTF8Encoding(false));
    }

    // --- Meine Sachen ------------------------------------------------------

    /// <summary>Aktuelle Seite der Bibliothek; beim Tabwechsel wieder die erste.</summary>
    private int MinePage(int count)
    {
        // Switching tabs resets the page to the first one.
        if (_minePageTab != _mineTab)
        {
            _minePageTab = _mineTab;
            _minePage = 0;
        }
        // The page index is clamped to the last page for the current count, so a stale index after
        // items are removed lands on a valid page.
        _minePage = Mathf.Clamp(_minePage, 0, PagesOf(count, PerPage) - 1);
        return _minePage;
    }

    /// <summary>Blaetter-Leiste einer Bibliothek (leer bei nur einer Seite).</summary>
    private float MinePager(float x, float y, float w, int count)
    {
        // With one page or fewer the pager takes no height.
        if (PagesOf(count, PerPage) <= 1)
        {
            return 0f;
        }
        // The 20 is spacing above the pager, and the callback stores the page the user picks.
        return 20f + Pager(x, y + 20f, w, _minePage, PagesOf(count, PerPage), p => _minePage = p);
    }
}
