/*
 * Shows the workshop trash and lets the user restore or permanently delete what it holds. A
 * background task scans the trash folder, and `TrashTick` picks up the finished result during
 * repaint and swaps it in, keeping thumbnails that are already loaded. `DrawTrash` draws the
 * filter chips, a summary line, an optional busy banner and a paged list of `TrashRow` boxes.
 * Button actions are passed to `Later` instead of running inside the draw call. Restore and purge
 * go through `WorkshopTrash` and then remove the entry from the in-memory scan, so the list
 * updates without waiting for a rescan. The fields `_trashScan`, `_trashTask`, `_trashVersion`,
 * `_trashFilter` and the page fields carry this state between frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using LorviNex.Editor;

namespace LorviNex.Airport
{
    /// <summary>Der Papierkorb im eigenen Fenster.
    ///
    /// Hier liegt, was von der Platte weggeräumt wurde: gelöschte Karten,
    /// 3D-Assets und Items, entfernte Downloads, aufgeräumte und beim Optimieren
    /// ersetzte Dateien. Alles davon lässt sich wiederherstellen oder endgültig
    /// löschen (siehe <see cref="WorkshopTrash"/>).</summary>
    internal sealed partial class WorkshopPanel
    {
        /// <summary>Übernimmt eine fertige Zählung und stößt eine neue an, wenn sich der Papierkorb geändert hat.</summary>
        private void TrashTick()
        {
            // A finished task is taken and `_trashTask` is cleared before its outcome is checked,
            // so a new scan can be started further down in the same tick.
            if (_trashTask != null && _trashTask.IsCompleted)
            {
                var t = _trashTask;
                _trashTask = null;
                // `IsFaulted` is tested first because reading `Result` on a faulted task throws. A
                // null result also counts as a failure, and in both cases the previous
                // `_trashScan` stays in place.
                if (t.IsFaulted || t.Result == null)
                {
                    Plugin.Log.LogWarning("[Forge] Workshop: Papierkorb lesen fehlgeschlagen – " + t.Exception?.GetBaseException().Message);
                }
                else ApplyTrash(t.Result);
            }
            // A scan starts when none is running and either no result exists yet or
            // `WorkshopTrash.Version` has moved since the last scan began. While `_trashScan` is
            // still null, each tick after a failed first scan starts another one.
            if (_trashTask == null && (_trashScan == null || _trashVersion != WorkshopTrash.Version))
                StartTrashScan();
        }

        /// <summary>Liest den Papierkorb auf dem Hintergrundstrang.</summary>
        private void StartTrashScan()
        {
            // The version is recorded before the folder is read. A change made while the scan runs
            // therefore leaves the versions unequal, and the next tick scans again.
            _trashVersion = WorkshopTrash.Version;
            // Both root paths are read here on the calling thread and handed to `Scan` as
            // arguments to the background task.
            var trash = WorkshopTrash.Root;
            var maps = EditorSession.MapsRoot();
            _trashTask = Task.Run(() => WorkshopTrash.Scan(trash, maps));
        }

        /// <summary>Der neue Stand. Einträge, die es mit derselben Vorschaudatei schon gab,
        /// behalten ihr Vorschaubild – sonst würde die Liste bei jedem Nachlesen neu geladen.</summary>
        private void ApplyTrash(WorkshopTrash.ScanResult r)
        {
            // Old entries are keyed by their directory, ignoring case, so each new entry can find
            // its predecessor from the previous scan.
            var old = new Dictionary<string, WorkshopTrash.Entry>(StringComparer.OrdinalIgnoreCase);
            if (_trashScan != null) foreach (var e in _trashScan.Entries) old[e.Dir] = e;
            foreach (var e in r.Entries)
            {
                // A thumbnail carries over only if it comes from the same preview file. If an
                // entry's `ThumbFile` changed, for example from a.png to b.png, it starts without
                // a texture and loads the new preview later.
                if (old.TryGetValue(e.Dir, out var o) && o.Thumb != null && o.ThumbFile == e.ThumbFile)
                {
                    e.Thumb = o.Thumb;
                    // The old entry no longer holds the texture, so the destroy loop below leaves
                    // it alone.
                    o.Thumb = null; // gehört jetzt dem neuen Eintrag
                }
            }
            // Textures still held by old entries belong to entries that vanished or whose preview
            // changed. `Texture2D` objects are not freed by garbage collection, so they are
            // destroyed here explicitly.
            foreach (var e in old.Values)
                if (e.Thumb != null) { UnityEngine.Object.Destroy(e.Thumb); e.Thumb = null; }

            _trashScan = r;
            Plugin.Log.LogInfo($"[Forge] Workshop: Papierkorb gelesen – {r.Entries.Count} Einträge, {WorkshopAssets.SizeText(r.Bytes)} ({r.Ms} ms im Hintergrund).");
        }

        /// <summary>Das Vorschaubild eines Papierkorb-Eintrags – wird bei Bedarf geladen,
        /// bis dahin null.</summary>
        private Texture2D TrashThumb(WorkshopTrash.Entry e)
        {
            // Returns the cached texture, or null when the entry has no preview file at all.
            if (e.Thumb != null || e.ThumbFile == null) return e.Thumb;
            // If `ThumbLoader` reports this slot as already seen, no new request is made and the
            // row keeps showing the kind icon.
            if (ThumbLoader.Seen(e.ThumbSlot)) return null;
            var entry = e;           // der Eintrag, auf den das hier gehört
            var scan = _trashScan;   // der Stand, in dem er stand – die Antwort darf den nicht überschreiben
            // The first callback accepts a result only while the entry still lacks a texture and
            // still belongs to the current scan. The second stores the texture, destroying any one
            // that is already there so it is not leaked.
            ThumbLoader.Want(e.ThumbSlot, e.ThumbFile,
                () => entry.Thumb == null && _trashScan == scan
                      && scan.Entries.Contains(entry),
                tex =>
                {
                    if (entry.Thumb != null) UnityEngine.Object.Destroy(entry.Thumb);
                    entry.Thumb = tex;
                });
            // Null is returned while loading; `TrashRow` draws the kind icon in its place.
            return null;
        }

        /// <summary>Nimmt einen Eintrag aus der Liste, ohne auf die Platte zu gehen –
        /// für Wiederherstellung und Löschung, die sich danach sofort aktualisieren soll.</summary>
        private void DropTrashEntry(WorkshopTrash.Entry e)
        {
            if (_trashScan == null || e == null) return;
            // Bytes are subtracted only when the entry was really in the list, so a second call
            // for the same entry does not lower the total twice.
            if (_trashScan.Entries.Remove(e)) _trashScan.Bytes -= e.Bytes;
            // The thumbnail is destroyed even if the entry was not found, since the entry is being
            // discarded either way.
            if (e.Thumb != null) { UnityEngine.Object.Destroy(e.Thumb); e.Thumb = null; }
        }

        /// <summary>Die Papierkorb-Art, auf Deutsch und Englisch.</summary>
        private static string TrashKindLabel(string kind, string sub = null) => kind switch
        {
            "map"       => Loc.Tr("Karte", "Map"),
            "asset"     => Loc.Tr("3D-Asset", "3D asset"),
            "item"      => Loc.Tr("Item", "Item"),
            "download"  => sub == null ? Loc.Tr("Download", "Download") : Loc.Tr("Download · ", "Download · ") + TrashKindLabel(sub),
            "cleanup"   => Loc.Tr("Aufgeräumte Dateien", "Cleaned-up files"),
            "optimized" => Loc.Tr("Optimierte Originale", "Optimized originals"),
            "expedition" => Loc.Tr("Expedition", "Expedition"),
            _           => Loc.Tr("Sonstiges", "Other"),
        };

        /// <summary>Der Filter, auf Deutsch und Englisch.</summary>
        private static string TrashFilterLabel(string kind) => kind switch
        {
            "all"       => Loc.Tr("Alle", "All"),
            "map"       => Loc.Tr("Karten", "Maps"),
            "asset"     => Loc.Tr("3D-Assets", "3D assets"),
            "item"      => Loc.Tr("Items", "Items"),
            "download"  => Loc.Tr("Downloads", "Downloads"),
            "cleanup"   => Loc.Tr("Aufgeräumt", "Cleaned up"),
            "optimized" => Loc.Tr("Optimiert", "Optimized"),
            "expedition" => Loc.Tr("Expeditionen", "Expeditions"),
            _           => Loc.Tr("Sonstiges", "Other"),
        };

        /// <summary>
        /// The accent colour for each kind, used for the badge, the filter chip and the placeholder
        /// icon. Unknown kinds get the muted colour; the "all" chip is drawn without a colour by
        /// `DrawTrash`.
        /// </summary>
        private static Color TrashKindColor(string kind) => kind switch
        {
            "map"       => Ws.Accent,
            "asset"     => Ws.Blue,
            "item"      => new Color(0.62f, 0.45f, 0.85f),
            "download"  => Ws.Green,
            "cleanup"   => new Color(0.86f, 0.58f, 0.3f),
            "optimized" => new Color(0.36f, 0.72f, 0.7f),
            "expedition" => new Color(0.93f, 0.45f, 0.38f),
            _           => Ws.Muted,
        };

        /// <summary>
        /// Downloads take the icon of their sub-kind. A download with `Sub` "map" shows the map
        /// icon, while one with `Sub` null falls back to the download icon.
        /// </summary>
        private static Icon TrashKindIcon(WorkshopTrash.Entry e) => (e.Kind == "download" ? e.Sub ?? "download" : e.Kind) switch
        {
            "map"       => Icon.Map,
            "asset"     => Icon.Cube,
            "item"      => Icon.Sword,
            "cleanup"   => Icon.Folder,
            "optimized" => Icon.Spark,
            "download"  => Icon.Download,
            "expedition" => Icon.Flag,
            _           => Icon.Doc,
        };

        /// <summary>Die Überschrift des Eintrags – beim Aufräumen mit der Zahl der Dateien,
        /// bei mehreren optimierten Originalen mit der Zahl der weiteren, sonst der Titel.</summary>
        private static string TrashTitle(WorkshopTrash.Entry e)
        {
            // The title falls back to the id, and then to "?".
            var t = e.Title ?? e.Id ?? "?";
            // Cleanup entries name their file count, so `FileCount` 3 and title X give "3 file(s)
            // from “X”".
            if (e.Kind == "cleanup")
                return Loc.Tr($"{e.FileCount} Datei(en) aus „{t}“", $"{e.FileCount} file(s) from “{t}”");
            // With `FileCount` 4 this gives "X + 3 more". A single optimized file shows just the
            // title.
            if (e.Kind == "optimized" && e.FileCount > 1)
                return Loc.Tr($"{t} + {e.FileCount - 1} weitere", $"{t} + {e.FileCount - 1} more");
            return t;
        }

        /// <summary>Die Einträge nach dem eingestellten Filter.</summary>
        private List<WorkshopTrash.Entry> TrashFiltered()
            => _trashScan == null ? new List<WorkshopTrash.Entry>()
               : _trashScan.Entries.Where(e => _trashFilter == "all" || e.Filter == _trashFilter).ToList();

        /// <summary>Die Liste, seitenweise zu je <see cref="TrashPerPage"/> Einträgen, mit
        /// Filter und den Knöpfen zum Leeren, Öffnen und Neulesen – jeder Eintrag ist eine
        /// Box mit Miniatur.</summary>
        private float DrawTrash(float x, float y, float w)
        {
            // Unity's IMGUI calls the draw code several times per frame for different events.
            // Polling only on Repaint checks the scan once per frame.
            if (Event.current.type == EventType.Repaint) TrashTick();
            // A non-null value is a German/English message pair. While it is set, emptying,
            // restoring and purging are disabled.
            var busy = WorkshopTrash.GlobalBusy();
            var entries = TrashFiltered();
            // This is the size of the filtered entries only; the total for the whole trash is
            // appended separately when a filter is active.
            var allBytes = entries.Sum(e => e.Bytes);

            // The title leaves 520 px at the right for the buttons, which are laid out from the
            // right edge leftward.
            SectionTitle(x, y, w - 520f, Loc.Tr("Papierkorb", "Trash"),
                         Loc.Tr("weg ist erst, was du endgültig löschst", "nothing is gone until you delete it for good"));
            var bx = x + w;
            bx -= 210f;
            // The label follows the filter. The button works only when there is something to
            // delete and no global operation is running.
            if (Button(new Rect(bx, y, 210f, 34f), _trashFilter == "all" ? Loc.Tr("Papierkorb leeren", "Empty trash") : Loc.Tr("Auswahl leeren", "Empty selection"), Btn.Danger, Icon.Trash, entries.Count > 0 && busy == null)) Later(AskEmptyTrash);
            bx -= 180f;
            if (Button(new Rect(bx, y, 170f, 34f), Loc.Tr("Ordner öffnen", "Open folder"), Btn.Ghost, Icon.Folder)) Later(() => ShowInExplorer(WorkshopTrash.Root, false));
            bx -= 44f;
            // Whether a scan is already running is checked when the deferred action executes, so
            // repeated clicks start at most one scan.
            if (IconButton(new Rect(bx, y, 34f, 34f), Icon.Rotate, Btn.Ghost)) Later(() => { if (_trashTask == null) StartTrashScan(); });
            y += 50f;

            // Until the first scan finishes there is nothing to list, so only a placeholder is
            // drawn.
            if (_trashScan == null)
            {
                Label(new Rect(x, y, w, 30f), Loc.Tr("Papierkorb wird gelesen …", "Reading the trash …"),
                      St(F.Body, 14, Ws.Muted));
                return y + 40f;
            }

            // Filter nach den Arten, die gerade im Papierkorb liegen
            var kinds = new List<string> { "all" };
            // Chips appear only for kinds that currently have entries, in the order of
            // `WorkshopTrash.Kinds`.
            kinds.AddRange(WorkshopTrash.Kinds.Where(k => _trashScan.Entries.Any(e => e.Filter == k)));
            // If the chosen filter has no entries any more, for example after its last entry was
            // restored or the bridge passed an unknown kind, the view falls back to "all".
            if (!kinds.Contains(_trashFilter)) _trashFilter = "all";
            // Each chip shows its entry count, for example "Maps  3"; the "all" chip counts every
            // entry.
            var labels = kinds.Select(k => $"{TrashFilterLabel(k)}  {(k == "all" ? _trashScan.Entries.Count : _trashScan.Entries.Count(e => e.Filter == k))}").ToList();
            // `ChipFlow` returns the height it used and sets `fpick` to the clicked index, or to a
            // negative value when nothing was clicked.
            var ch = ChipFlow(new Rect(x, y, w, 200f), labels, i => kinds[i] == _trashFilter, out int fpick, 30f,
                              i => kinds[i] == "all" ? null : (Color?)TrashKindColor(kinds[i]), Icon.None);
            // The chosen kind is copied into a local before being deferred. Switching the filter
            // also resets the scroll position.
            if (fpick >= 0) { var k = kinds[fpick]; Later(() => { _trashFilter = k; _scroll = Vector2.zero; }); }
            y += ch + 14f;

            // The word ending depends on the count: 1 gives "Eintrag"/"entry", and any other count
            // gives "Einträge"/"entries".
            var info = Loc.Tr($"{entries.Count} Eintr{(entries.Count == 1 ? "ag" : "äge")} · {WorkshopAssets.SizeText(allBytes)} · neueste zuerst",
                              $"{entries.Count} entr{(entries.Count == 1 ? "y" : "ies")} · {WorkshopAssets.SizeText(allBytes)} · newest first");
            if (_trashFilter != "all") info += Loc.Tr(" · gesamt " + WorkshopAssets.SizeText(_trashScan.Bytes), " · total " + WorkshopAssets.SizeText(_trashScan.Bytes));
            // A scan still running is shown as "refreshing", while the list keeps showing the
            // previous result.
            if (_trashTask != null) info += Loc.Tr(" · wird aktualisiert …", " · refreshing …");
            Label(new Rect(x, y, w, 22f), info, St(F.Body, 13, Ws.Muted));
            y += 30f;

            // The banner explains why the row buttons are disabled while a global operation runs.
            if (busy != null)
            {
                var rr = new Rect(x, y, w, 44f);
                Fill(rr, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.12f), 10f);
                IconAt(new Rect(rr.x + 14f, rr.y + 13f, 18f, 18f), Icon.Eye, Ws.Accent);
                Label(new Rect(rr.x + 42f, rr.y, rr.width - 56f, rr.height), Loc.Tr(busy.Value.Item1, busy.Value.Item2) + Loc.Tr(" Bis dahin ruhen Wiederherstellen und Löschen.", " Until then, restoring and deleting are paused."),
                      St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, true));
                y += rr.height + 14f;
            }

            // An empty result shows a different text for the unfiltered trash and for an empty
            // filter.
            if (entries.Count == 0)
                return y + Empty(x, y, w, Icon.Trash,
                    _trashFilter == "all" ? Loc.Tr("Der Papierkorb ist leer", "The trash is empty") : Loc.Tr("Nichts von dieser Art", "Nothing of this kind"),
                    Loc.Tr("Gelöschte Karten, 3D-Assets, Items, entfernte Downloads, aufgeräumte und beim Optimieren ersetzte Dateien landen hier – bis du sie endgültig löschst.", "Deleted maps, 3D assets, items, removed downloads, cleaned-up files and files replaced by optimizing end up here – until you delete them for good."),
                    null, null, null, null);

            // The page resets to the first one whenever the filter differs from the one that page
            // was chosen under.
            if (_trashPageFilter != _trashFilter) { _trashPageFilter = _trashFilter; _trashPage = 0; }
            int pages = PagesOf(entries.Count, TrashPerPage);
            // The clamp keeps the page valid after entries disappear. If the list shrinks from 3
            // pages to 2 while page index 2 is shown, page index 1 is shown instead.
            _trashPage = Mathf.Clamp(_trashPage, 0, pages - 1);

            foreach (var e in PageOf(entries, _trashPage, TrashPerPage))
            {
                // Rows with a conflict are 22 px taller to make room for the extra warning line.
                var r = new Rect(x, y, w, e.ConflictRel != null ? 130f : 108f);
                // Rows outside the clip area, widened by 40 px above and below, are not drawn but
                // still advance `y`, so the total height stays the same.
                if (!_clipOn || r.Overlaps(new Rect(_clip.x, _clip.y - 40f, _clip.width, _clip.height + 80f)))
                    TrashRow(r, e, enabled: busy == null);
                y += r.height + 12f;
            }
            if (pages > 1)
            {
                y += 8f;
                // `Pager` returns its own height, which is added to the running layout position.
                y += Pager(x, y, w, _trashPage, pages, p => { _trashPage = p; });
            }
            return y;
        }

        /// <summary>Ein Papierkorb-Eintrag: Vorschau, was es ist, wohin es zurückgehört,
        /// wann es gelöscht wurde – und die Knöpfe zum Wiederherstellen, endgültigen
        /// Löschen und Zeigen im Explorer.</summary>
        private void TrashRow(Rect r, WorkshopTrash.Entry e, bool enabled)
        {
            Fill(r, Ws.Card, 12f);

            // Vorschau links
            var th = new Rect(r.x + 14f, r.y + 14f, 142f, r.height - 28f);
            // Without a loaded texture, an inset box with the kind icon at 80% opacity stands in
            // for the preview.
            var tex = TrashThumb(e);
            if (tex != null) Image(th, tex, 8f, ScaleMode.ScaleAndCrop, 1f);
            else { Fill(th, Ws.Inset, 8f); var c = TrashKindColor(e.Kind); IconAt(new Rect(th.center.x - 18f, th.center.y - 18f, 36f, 36f), TrashKindIcon(e), new Color(c.r, c.g, c.b, 0.8f)); }

            var tx = th.xMax + 18f;
            // The text column leaves 232 px for the button column and 70 px for the folder button
            // and the gaps.
            var tw = r.width - (tx - r.x) - 232f - 70f;
            var y = r.y + 14f;

            // die Art als Schild, dann der Titel daneben
            var kind = TrashKindLabel(e.Kind, e.Sub).ToUpperInvariant();
            float kindW = Badge(tx, y + 3f, kind, TrashKindColor(e.Kind));
            // The title keeps at least 40 px even when the badge is wide.
            float tw2 = Mathf.Max(40f, tw - kindW - 10f);
            var titleSt = St(F.Body, 17, Ws.Text, TextAnchor.MiddleLeft, false, true);
            // Labels here take colour tags, so the title is escaped before being shown inside
            // them.
            Label(new Rect(tx + kindW + 10f, y, tw2, 26f), TerminalText.Esc(TrashTitle(e)), titleSt);
            y += 32f;

            // wohin es zurückkommt: der Ordner unter maps/, wie der Pfad vorher war
            var detail = St(F.Body, 13, Ws.Muted);
            // Without a known origin the row shows a red notice. Otherwise it shows `Where`, or
            // `OriginRel` as a fallback, and adds a note when the origin came from the path rather
            // than from the index.
            var from = e.Origin == null
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(Ws.Red) + ">" + Loc.Tr("Ursprung unbekannt – Wiederherstellen geht nur von Hand", "Origin unknown – restore it by hand") + "</color>"
                : Loc.Tr("Ursprünglich: ", "Originally: ") + "<color=#" + ColorUtility.ToHtmlStringRGB(Ws.Text) + ">maps/" + TerminalText.Esc(e.Where ?? e.OriginRel) + "</color>"
                  + (e.FromIndex ? "" : Loc.Tr("  (aus dem Pfad erschlossen)", "  (inferred from the path)"));
            Label(new Rect(tx, y, tw, 22f), from, detail);
            y += 24f;

            // `DateTime.MinValue` marks an unknown deletion time, which is shown as "?".
            var when = e.Deleted > DateTime.MinValue ? DateTimeText(e.Deleted) : "?";
            Label(new Rect(tx, y, tw, 22f), Loc.Tr($"Gelöscht {when} · {WorkshopAssets.SizeText(e.Bytes)} · {e.FileCount} Datei(en)", $"Deleted {when} · {WorkshopAssets.SizeText(e.Bytes)} · {e.FileCount} file(s)"), detail);
            if (e.ConflictRel != null)
            {
                y += 24f;
                // There are three cases. Entries that can be renamed come back as a copy; a
                // download without files is reported as redundant; anything else is blocked until
                // the existing target is moved away.
                var msgT = e.CanRename ? Loc.Tr($"{e.ConflictRel} gibt es schon – Wiederherstellen legt sie unter neuem Namen daneben.", $"{e.ConflictRel} already exists – restoring puts it next to it under a new name.") : e.Kind == "download" && !e.Files ? Loc.Tr($"{e.ConflictRel} ist schon wieder heruntergeladen – dieser Eintrag ist überflüssig.", $"{e.ConflictRel} is downloaded again – this entry is redundant.") : Loc.Tr($"{e.ConflictRel} gibt es schon – erst wegschieben, überschrieben wird nie.", $"{e.ConflictRel} already exists – move it away first, nothing is ever overwritten.");
                var msg = "<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(Ws.Red, Ws.Text, .35f)) + ">" + TerminalText.Esc(msgT) + "</color>";
                Label(new Rect(tx, y, tw, 22f), msg, detail);
            }

            // die beiden Knöpfe
            float bx = r.xMax - 14f - 232f;
            // The two 36 px buttons and their 8 px gap make 80 px, which is centred vertically in
            // the row.
            float by = r.y + (r.height - 80f) / 2f;
            // Restore needs the entry's own permission and either no conflict or the ability to
            // rename. A conflict without renaming leaves the button disabled.
            bool canRestore = enabled && e.CanRestore && (e.ConflictRel == null || e.CanRename);
            if (Button(new Rect(bx, by, 232f, 36f), e.ConflictRel != null && e.CanRename ? Loc.Tr("Als Kopie wiederherstellen", "Restore as copy") : Loc.Tr("Wiederherstellen", "Restore"), Btn.Secondary, Icon.Rotate, canRestore))
            {
                // The entry is copied into a local so the deferred action refers to this row's
                // entry.
                var it = e;
                Later(() => TrashRestore(it));
            }
            if (Button(new Rect(bx, by + 44f, 232f, 36f), Loc.Tr("Endgültig löschen", "Delete permanently"), Btn.Ghost, Icon.Trash, enabled))
            {
                var it = e;
                Later(() => AskPurgeTrash(it));
            }
            // The folder button is not tied to `enabled`, because showing a folder does not change
            // anything.
            if (IconButton(new Rect(bx - 46f, by + 22f, 36f, 36f), Icon.Folder, Btn.Ghost))
            {
                var dir = e.Dir;
                Later(() => ShowInExplorer(dir, true));
            }
        }

        /// <summary>Zeigt den Ordner im Explorer – der Papierkorb liegt auf der Platte
        /// wie alles andere auch, und wer an einer Datei hängt, soll dran kommen.
        /// <paramref name="select"/> markiert den Pfad im übergeordneten Ordner; sonst wird
        /// der Ordner bei Bedarf angelegt und geöffnet.</summary>
        private void ShowInExplorer(string path, bool select)
        {
            try
            {
                // In open mode the folder is created first, so Explorer can open the trash even
                // before anything has been put there. In select mode, `/select,` highlights the
                // path inside its parent folder.
                if (!select) Directory.CreateDirectory(path);
                System.Diagnostics.Process.Start("explorer.exe", select ? "/select,\"" + path + "\"" : "\"" + path + "\"");
            }
            catch (Exception ex) { Say(ex.Message, true); }
        }

        /// <summary>Wiederherstellen. Gibt es den Originalnamen schon, kommt der Eintrag nach
        /// einer Rückfrage als Kopie unter einem freien Namen zurück (deutlich gemacht,
        /// nichts wird stillschweigend anders benannt).</summary>
        private void TrashRestore(WorkshopTrash.Entry e)
        {
            if (e == null) return;
            // The conflict is checked again at click time rather than taken from the scan, because
            // the disk may have changed since then.
            var conflict = WorkshopTrash.Conflict(e);
            if (conflict != null && e.CanRename)
            {
                var name = WorkshopTrash.FreeName(e);
                // When no free name is found, nothing is restored and the user is told why.
                if (name == null) { Say(Loc.Tr(conflict + " gibt es schon, und kein freier Name gefunden.", conflict + " already exists and no free name was found."), true); return; }
                var entry = e;
                AskConfirm(new ConfirmDlg
                {
                    Key = "trash:restoreAs:" + e.Rel,
                    Danger = false,
                    OkIcon = Icon.Rotate,
                    TitleDe = "Unter neuem Namen wiederherstellen?",
                    TitleEn = "Restore under a new name?",
                    BodyDe = conflict + " gibt es schon – überschrieben wird nie. „" + TrashTitle(e) + "“ kommt deshalb als maps/" + name
                             + " zurück (Ordnername = Karten-Id; der Inhalt bleibt unverändert).",
                    BodyEn = conflict + " already exists – nothing is ever overwritten. “" + TrashTitle(e) + "” therefore comes back as maps/" + name
                             + " (folder name = map id; the content stays unchanged).",
                    OkDe = "Als Kopie wiederherstellen", OkEn = "Restore as copy",
                    OnOk = _ => DoTrashRestore(entry, name),
                });
                return;
            }
            // With no conflict, or a conflict that cannot be solved by renaming,
            // `WorkshopTrash.Restore` decides, and a failure comes back as a message.
            DoTrashRestore(e);
        }

        private void DoTrashRestore(WorkshopTrash.Entry e, string newName = null)
        {
            // A failed restore leaves the entry in the list and shows the reason.
            var r = WorkshopTrash.Restore(e, newName);
            if (!r.Ok) { Say(Loc.Tr("Nicht wiederhergestellt: " + r.De, "Not restored: " + r.En), true); return; }

            // `WorkshopTrash.Refresh` runs before the entry is dropped from the in-memory list.
            WorkshopTrash.Refresh(e);
            DropTrashEntry(e);
            // The new location is shown relative to maps/, as the restore target can differ from
            // the original name.
            var where = "maps/" + WorkshopDeleteRel(r.Target);
            Say(Loc.Tr($"„{TrashTitle(e)}“ wiederhergestellt ({where}).", $"“{TrashTitle(e)}” restored ({where})."), false);
        }

        /// <summary>Der Pfad relativ zu maps/ (siehe <c>WorkshopDelete.RelOf</c>) – sonst der volle Pfad.</summary>
        private static string WorkshopDeleteRel(string dir)
        {
            var rel = LorviNex.Airport.WorkshopDelete.RelOf(dir);
            // An empty relative path means the directory is not under maps/, so the full path is
            // shown instead.
            return rel.Length > 0 ? rel : dir;
        }

        private void AskPurgeTrash(WorkshopTrash.Entry e)
        {
            // Permanent deletion always goes through a confirmation dialog keyed by the entry's
            // relative path.
            if (e == null) return;
            var entry = e;
            AskConfirm(new ConfirmDlg
            {
                Key = "trash:purge:" + e.Rel,
                OkIcon = Icon.Trash,
                TitleDe = "Endgültig löschen?",
                TitleEn = "Delete permanently?",
                BodyDe = $"„{TrashTitle(e)}“ ({TrashKindLabel(e.Kind, e.Sub)}, {WorkshopAssets.SizeText(e.Bytes)}, {e.FileCount} Datei(en)) wird von der Festplatte gelöscht. Das lässt sich NICHT rückgängig machen.",
                BodyEn = $"“{TrashTitle(e)}” ({TrashKindLabel(e.Kind, e.Sub)}, {WorkshopAssets.SizeText(e.Bytes)}, {e.FileCount} file(s)) will be deleted from disk. This CANNOT be undone.",
                OkDe = "Endgültig löschen", OkEn = "Delete permanently",
                OnOk = _ =>
                {
                    var r = WorkshopTrash.Purge(entry);
                    // On failure the entry stays listed and the reason is shown.
                    if (!r.Ok) { Say(Loc.Tr("Nicht gelöscht: " + r.De, "Not deleted: " + r.En), true); return; }
                    DropTrashEntry(entry);
                    Say(Loc.Tr($"„{TrashTitle(entry)}“ endgültig gelöscht.", $"“{TrashTitle(entry)}” deleted permanently."), false);
                },
            });
        }

        /// <summary>Den Papierkorb leeren – hinter einer Rückfrage.
        /// Mit Filter nur diese Art (der Name des Knopfs sagt es).</summary>
        private void AskEmptyTrash()
        {
            // The filtered list and the filter are captured when the dialog opens, so confirming
            // deletes exactly what the dialog described.
            var entries = TrashFiltered();
            // With nothing to delete, no dialog is opened.
            if (entries.Count == 0) return;
            long allBytes = entries.Sum(e => e.Bytes);
            var filter = _trashFilter;
            bool all = filter == "all";
            AskConfirm(new ConfirmDlg
            {
                Key = "trash:empty:" + filter,
                OkIcon = Icon.Trash,
                TitleDe = all ? "Papierkorb leeren?" : "Alle „" + TrashFilterLabel(filter) + "“ löschen?",
                TitleEn = all ? "Empty the trash?" : "Delete all “" + TrashFilterLabel(filter) + "”?",
                BodyDe = $"{entries.Count} Eintr{(entries.Count == 1 ? "ag" : "äge")} ({WorkshopAssets.SizeText(allBytes)}) werden endgültig von der Festplatte gelöscht"
                         + (all ? "." : " – nur die Art „" + TrashFilterLabel(filter) + "“, der Rest bleibt.") + " Das lässt sich NICHT rückgängig machen.",
                BodyEn = $"{entries.Count} entr{(entries.Count == 1 ? "y" : "ies")} ({WorkshopAssets.SizeText(allBytes)}) will be deleted from disk for good"
                         + (all ? "." : " – only the kind “" + TrashFilterLabel(filter) + "”, the rest stays.") + " This CANNOT be undone.",
                OkDe = all ? "Papierkorb leeren" : "Endgültig löschen", OkEn = all ? "Empty trash" : "Delete permanently",
                OnOk = _ =>
                {
                    // Each entry is purged on its own. Successes are counted and dropped, failures
                    // stay in the list, and only the first error text is kept for the message.
                    int n = 0, left = 0;
                    long bytes = 0;
                    string firstErr = null;
                    foreach (var e in entries)
                    {
                        var r = WorkshopTrash.Purge(e);
                        if (r.Ok) { n++; bytes += e.Bytes; DropTrashEntry(e); }
                        else { left++; firstErr = firstErr ?? Loc.Tr(r.De, r.En); }
                    }
                    Plugin.Log.LogInfo($"[Forge] Workshop: Papierkorb geleert (Filter {filter}) – {n} gelöscht, {left} fehlgeschlagen, {WorkshopAssets.SizeText(bytes)} frei.");
                    // The message is flagged as an error only when at least one entry could not be
                    // deleted.
                    Say(left == 0
                        ? Loc.Tr($"{n} Eintr{(n == 1 ? "ag" : "äge")} endgültig gelöscht ({WorkshopAssets.SizeText(bytes)} frei).", $"{n} entr{(n == 1 ? "y" : "ies")} deleted permanently ({WorkshopAssets.SizeText(bytes)} freed).")
                        : Loc.Tr($"{n} gelöscht, {left} nicht: ", $"{n} deleted, {left} not: ") + firstErr, left > 0);
                },
            });
        }

        /// <summary>Öffnet das Fenster (falls nötig) beim Papierkorb unter „Meine“ – für den
        /// Aufruf über die Brücke. <paramref name="filter"/> wählt gleich die Art aus;
        /// eine unbekannte Art fällt beim Zeichnen auf „all“ zurück.</summary>
        internal void ShowTrashForBridge(string filter)
        {
            // The window opens only if it is closed. The navigation history is then cleared, and
            // the view jumps to the trash tab under "Mine" with no item selected.
            if (!_open) Open(_mode);
            _history.Clear();             // frisch von vorn, nicht aus einer alten Seite heraus
            _section = Section.Mine;
            _mineTab = MineTab.Trash;
            _page = Page.Home;
            _map = null;
            _asset = null;
            _item = null;
            _scroll = Vector2.zero;
            // The filter is trimmed and lower-cased. An unknown value is reset to "all" by
            // `DrawTrash`, while an empty or blank one leaves the current filter unchanged.
            if (!string.IsNullOrWhiteSpace(filter)) _trashFilter = filter.Trim().ToLowerInvariant();
        }
    }
}
