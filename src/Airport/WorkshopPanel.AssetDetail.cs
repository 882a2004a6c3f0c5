/*
 * Draws the workshop page for one selected asset. The left column holds the title, badges, a 3D
 * preview, the description, spec tiles, validation warnings and the maps that use the asset. The
 * right column holds actions and info boxes. DrawAssetDetail moves a running y cursor down the
 * left column, then jumps back to the viewer's top to stack the side column, and returns the lower
 * of the two bottoms. Most state-changing clicks are deferred through Later instead of running
 * mid-draw. ViewerBlock draws the framed preview, loads the model through Viewer, and hands it
 * back so the caller can read its stats and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorviNex.Editor;

namespace LorviNex.Airport
{
    sealed partial class WorkshopPanel : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // single asset page
        // ---------------------------------------------------------------
        float DrawAssetDetail(float x, float y, float w)
        {
            // The selected asset; every section below reads from this one item.
            var a = _asset;

            // Items that exist only online use a separate remote layout built from the remote
            // record and thumbnail, and nothing below runs for them.
            if (a.OnlineOnly) return DrawRemoteDetail(x, y, w, a.Remote, a.Thumb);

            // The side column takes 31% of the width, clamped to 320–440. For w = 1200 that gives
            // col = 372 and viewW = 1200 − 372 − 28 = 800. For w = 800 the column is clamped up to
            // 320.
            float col = Mathf.Clamp(w * 0.31f, 320f, 440f);
            float viewW = w - col - 28f;

            // title + author + classification badges (two rows so a long title can't collide)
            Label(new Rect(x, y, viewW, 48f), TerminalText.Esc(a.Title), St(F.Title, 40, Ws.Text));
            y += 50f;
            // bx walks right along the badge row. Each badge call returns its own width, and 6 px
            // of spacing is added after it.
            float bx = x;
            string by = Loc.Tr("von <b>" + TerminalText.Esc(a.Creator) + "</b>", "by <b>" + TerminalText.Esc(a.Creator) + "</b>");
            // The byline is measured so the badges start right after it, with 14 px of padding.
            float byW = Measure(St(F.Body, 14, Ws.Muted, TextAnchor.UpperLeft), by) + 14f;
            Label(new Rect(bx, y, byW, 22f), by, St(F.Body, 14, Ws.Muted));
            bx += byW;
            // The origin badge is always drawn. When the origin is missing, an empty kind is
            // passed to OriginColor together with the "missing" text.
            bx += Badge(bx, y + 1f, a.OriginOk ? AssetOrigin.KindText(a.OriginKind).ToUpperInvariant() : Loc.Tr("HERKUNFT FEHLT", "ORIGIN MISSING"), OriginColor(a.OriginOk ? a.OriginKind : "")) + 6f;
            if (a.Category.Length > 0) bx += Badge(bx, y + 1f, DisplayAssetCategory(a.Category).ToUpperInvariant(), CategoryColor(a.Category)) + 6f;
            if (a.Ext.Length > 0) bx += Badge(bx, y + 1f, a.Ext, Ws.Muted) + 6f;
            if (a.Downloaded) bx += IconBadge(bx, y + 1f, DownloadedLabel, Ws.Green, Icon.Check) + 6f;
            if (a.Outdated) bx += IconBadge(bx, y + 1f, UpdateLabel, Ws.Accent, Icon.Download) + 6f;
            // This is the last badge in the row, so bx is not advanced after it.
            if (a.Subscribed) Badge(bx, y + 1f, Loc.Tr("ABONNIERT", "SUBSCRIBED"), Ws.Green, true);
            y += 36f;

            // viewer with the scout
            float viewY = y;
            // The viewer keeps a 16:9 frame, so viewW = 800 gives a height of 450.
            Rect view = new Rect(x, viewY, viewW, Mathf.Round(viewW * 9f / 16f));
            // Only the user's own assets pass the item, which adds the thumbnail-render button to
            // the viewer toolbar.
            var m = ViewerBlock(view, a.File, a.Mine ? a : null);
            // Stats are written back only for a model that loaded without error and has at least
            // one part.
            if (m != null && m.Error == null && m.Parts.Count > 0)
                WorkshopAssets.SetStats(a, m.Vertices, m.Triangles, m.Materials, m.Bounds.size);
            y = view.yMax + 28f;

            // description
            Label(new Rect(x, y, viewW, 30f), Loc.Tr("BESCHREIBUNG", "DESCRIPTION"), St(F.Title, PerPage, Ws.Text));
            y += 36f;
            // A load error takes precedence over the description. All user text is escaped with
            // TerminalText.Esc before it reaches these rich-text labels.
            string desc = a.LoadError != null ? TerminalText.Err(TerminalText.Esc(a.LoadError)) :
                a.Description.Length > 0 ? TerminalText.Esc(a.Description) : Loc.Tr("<i>Keine Beschreibung.</i>", "<i>No description.</i>");
            var dstyle = St(F.Body, 15, Ws.Text, TextAnchor.UpperLeft, true);
            // Height is measured with wrapping at viewW, so the specs heading starts right below
            // the text.
            float h = Height(dstyle, desc, viewW);
            Label(new Rect(x, y, viewW, h), desc, dstyle);
            y += h + 30f;

            // specs
            Label(new Rect(x, y, viewW, 30f), Loc.Tr("TECHNISCHE DATEN", "SPECS"), St(F.Title, PerPage, Ws.Text));
            y += 40f;
            // Each tile is a tuple of icon, value and caption. Size, vertices and triangles show a
            // dash when the value is zero, while the material count is always printed.
            var specs = new List<(Icon, string, string)>
            {
                (Icon.Cube, a.Size.sqrMagnitude > 0 ? SizeText(a.Size) : "–", Loc.Tr("Größe B × H × T", "Size W × H × D")),
                (Icon.Grid, a.Data.Vertices > 0 ? EditorUi.UiNum(a.Data.Vertices, "#,0") : "–", Loc.Tr("Vertices", "Vertices")),
                (Icon.Layers, a.Data.Triangles > 0 ? EditorUi.UiNum(a.Data.Triangles, "#,0") : "–", Loc.Tr("Dreiecke", "Triangles")),
                (Icon.Camera, a.Data.Materials.ToString(), Loc.Tr("Materialien", "Materials")),
                (Icon.Folder, WorkshopAssets.SizeText(a.Bytes), a.Ext.Length > 0 ? a.Ext + Loc.Tr("-Datei", " file") : Loc.Tr("Datei", "File")),
            };
            // Five columns fit only when the view is wider than 820 px. For viewW = 800 there are
            // 3 columns, and cw = (800 − 28) / 3 ≈ 257.3.
            int cols = viewW > 820f ? 5 : 3;
            float cw = (viewW - 14 * (cols - 1)) / cols;
            for (int i = 0; i < specs.Count; i++)
            {
                // i % cols picks the column and i / cols picks the row, with 84 px per row for a
                // 72 px tile. With 3 columns, tile 3 starts row 1 at column 0.
                var tile = new Rect(x + i % cols * (cw + 14f), y + i / cols * 84f, cw, 72f);
                Fill(tile, Ws.Panel, 12f);
                IconAt(new Rect(tile.x + 14f, tile.y + 22f, 28f, 28f), specs[i].Item1, Ws.Accent);
                Label(new Rect(tile.x + 52f, tile.y + 12f, cw - 60f, 28f), specs[i].Item2, St(F.Title, i == 0 ? 16 : PerPage, Ws.Text));
                Label(new Rect(tile.x + 52f, tile.y + 40f, cw - 60f, 20f), specs[i].Item3, St(F.Body, 12, Ws.Muted));
            }
            // Ceiling division on the row count: 5 specs in 3 columns give (5 + 2) / 3 = 2 rows,
            // so y advances 168 px.
            y += (specs.Count + cols - 1) / cols * 84f;

            // validation warnings — after the specs so they can't run into them
            if (m != null && m.Warnings.Count > 0)
            {
                y += 10f;
                // At most six warnings are listed, one per line, each escaped.
                string wtxt = string.Join("\n", m.Warnings.Take(6).Select(TerminalText.Esc));
                // Text is wrapped at viewW − 60 to leave room for the icon. The extra 24 px is 12
                // px of padding above and below.
                float hh = Height(St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, true), wtxt, viewW - 60f) + 24f;
                Rect box = new Rect(x, y, viewW, hh);
                // The accent colour at 12% alpha tints the warning box background.
                Fill(box, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.12f), 10f);
                IconAt(new Rect(box.x + 14f, box.y + 12f, 20f, 20f), Icon.Eye, Ws.Accent);
                Label(new Rect(box.x + 44f, box.y + 12f, viewW - 60f, hh - 24f), wtxt, St(F.Body, 12, Ws.Text, TextAnchor.UpperLeft, true));
                y += hh;
            }

            // used in
            y += 30f;
            // The "used in" heading and list belong to the left column.
            Label(new Rect(x, y, viewW, 30f), Loc.Tr("VERWENDET IN", "USED IN"), St(F.Title, PerPage, Ws.Text));
            y += 40f;
            // An empty UsedIn list shows a muted hint line instead of chips.
            if (a.UsedIn.Count == 0)
            {
                Label(new Rect(x, y, viewW, 22f), Loc.Tr("Noch in keiner Karte.", "Not in any map yet."), St(F.Body, 13, Ws.Muted));
                y += 26f;
            }
            else
            {
                // UsedIn holds map ids, which are resolved against the library entries. Ids with
                // no entry are dropped, so maps lines up index for index with the chips drawn.
                var maps = a.UsedIn.Select(id => WorkshopLibrary.Entries.FirstOrDefault(e => e.Id == id)).Where(e => e != null).ToList();
                // ChipFlow returns the height it used and sets hot to the index of a clicked chip.
                // The code treats a negative value as "no chip clicked".
                float ch = ChipFlow(new Rect(x, y, viewW, 200f), maps.Select(e => TerminalText.Esc(e.Title)).ToList(), null, out var hot, 28f, null, Icon.Map);
                y += ch;
                // Clicking a map chip opens that map, but only when the page was not opened from
                // the editor.
                if (hot >= 0 && !_fromEditor) OpenMap(maps[hot]);
            }

            // ── actions column ─────────────────────────────────────
            float leftY = y;
            // The side column starts level with the viewer. leftY keeps the bottom of the left
            // column for the final return value.
            y = viewY;
            // sideW leaves 20 px of padding on each side of the box content.
            float sideX = x + viewW + 28f, sideW = col - 40f;
            float boxY0 = y;
            // BoxBg and BoxEnd are paired by the key "assetact". BoxEnd gets the start y and the
            // final y so it can close the box.
            BoxBg("assetact", sideX, y, col);
            y += 20f;
            // Read-only models from a map, NPC or item folder get an info-only column and return
            // early, skipping subscribe, rating and editing.
            if (a.ReadOnly)
            {
                // a map, NPC or item model: not installable on its own
                string why = a.FromKind == "npc" ? Loc.Tr("Dieses Modell steckt im NPC-Paket, nicht einzeln im Workshop. Abonnieren, Bewerten und Bearbeiten gibt es deshalb hier nicht.",
                    "This model is part of the NPC package, not on its own in the workshop, so subscribing, rating and editing aren’t available here.") :
                    a.FromKind == "item" ? Loc.Tr("Dieses Modell steckt im Item-Ordner, nicht einzeln im Workshop. Abonnieren, Bewerten und Bearbeiten gibt es deshalb hier nicht.",
                    "This model is part of the item’s folder, not on its own in the workshop, so subscribing, rating and editing aren’t available here.") :
                    Loc.Tr("Dieses Modell liegt nur im Ordner models/ der Karte, nicht im Workshop. Abonnieren, Bewerten und Bearbeiten gibt es deshalb hier nicht.",
                    "This model only lives in the map’s models/ folder, not in the workshop, so subscribing, rating and editing aren’t available here.");
                // ReadOnlyHint returns the height it drew, which moves the cursor.
                y += ReadOnlyHint(sideX + 20f, y, sideW, a.FromMap, why, a.FromKind);
                Label(new Rect(sideX + 20f, y, sideW, Gap), "<color=#" + Ws.MutedHex + ">" + Loc.Tr("Baustein", "Block") + ":</color> " + TerminalText.Esc(a.Prefab), St(F.Body, 12, Ws.Text));
                y += 30f;
                // The folder path is copied into d0 before deferring, so the later call opens the
                // path read at click time.
                if (Button(new Rect(sideX + 20f, y, sideW, 38f), Loc.Tr("Ordner öffnen", "Open folder"), Btn.Ghost, Icon.Folder)) { string d0=a.Dir; Later(()=>OpenFolder(d0)); }
                y += 48f;
                BoxEnd("assetact", boxY0, y);
                y += 16f;
                // details
                y += InfoBox("assetinfo", sideX, y, col, Loc.Tr("Angaben", "Details"), new List<(string, string)>
                {
                    (a.FromKind == "npc" ? "NPC" : a.FromKind == "item" ? "Item" : Loc.Tr("Karte", "Map"), TerminalText.Esc(a.FromMap)),
                    (Loc.Tr("Datei", "File"), TerminalText.Esc(System.IO.Path.GetFileName(a.File ?? "")) + (a.Bytes > 0 ? " · " + WorkshopAssets.SizeText(a.Bytes) : "")),
                    (Loc.Tr("Geändert", "Modified"), DateTimeText(a.Modified)),
                    (Loc.Tr("Ordner", "Folder"), TerminalText.Esc(a.Dir ?? "")),
                }) + 16f;
                // The page height is whichever column ends lower.
                return Mathf.Max(leftY, y);
            }
            // The place button appears only in editor mode and is enabled only when the asset has
            // a file. Placement itself is deferred.
            if (_fromEditor && Button(new Rect(sideX + 20f, y, sideW, 54f), Loc.Tr("IM EDITOR PLATZIEREN", "PLACE IN EDITOR"), Btn.Primary, Icon.Cube, a.File != null, 18, true)) { Later(()=>PlaceInEditor(a)); }
            if (_fromEditor) y += 62f;
            // The subscribe button is 54 px tall outside the editor and 44 px under the place
            // button.
            SubscribeButton(new Rect(sideX + 20f, y, sideW, _fromEditor ? 44f : 54f), a);
            y += (_fromEditor ? 44f : 54f) + 10f;
            // Building an NPC needs assets to be allowed and a file to exist. NpcFitness returns
            // the height of its readout above the button.
            if (AssetsAllowed && a.File != null)
            {
                y += NpcFitness(a, sideX + 20f, y, sideW);
                if (Button(new Rect(sideX + 20f, y, sideW, 40f), Loc.Tr("NPC daraus bauen", "Build an NPC from it"),
                    a.Animated ? Btn.Secondary : Btn.Ghost, Icon.Person, true, 14)) { var it = a; Later(()=>StartNpcEditor(null, it, false)); }
                y += 48f;
            }
            // The update panel appears only for a downloaded item that carries a network package.
            // DrawNetUpdate returns the new y, not a height.
            if (a.Downloaded && a.NetPkg.Length > 0)
                y = DrawNetUpdate("asset", a.Remote, outdated: a.Outdated, haveRev: a.NetRev, dir: a.Dir, cid: "", x: sideX + 20f, y: y, w: sideW);
            Label(new Rect(sideX + 20f, y, sideW, 36f),
                Loc.Tr("Abonniert findest du es im Editor unter Bausteine › Modelle.", "Once subscribed, find it in the editor under Blocks › Models."), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));
            y += 38f;
            Label(new Rect(sideX + 20f, y, sideW, Gap), "<color=#" + Ws.MutedHex + ">" + Loc.Tr("Baustein", "Block") + ":</color> " + TerminalText.Esc(a.Prefab), St(F.Body, 12, Ws.Text));
            y += 30f;
            Fill(new Rect(sideX + 20f, y, sideW, 1f), Ws.LineSoft, 0f);
            y += 16f;
            Caps(new Rect(sideX + 20f, y, sideW, 16f), Loc.Tr("In Karte verwenden", "Use in a map"));
            y += 24f;

            // Writable maps only: copies land in the map's models folder.
            // Own maps first, then most recently edited, five at a stretch,
            // the rest behind a toggle.
            var wmaps = WorkshopLibrary.Entries.Where(e => !e.Downloaded).OrderByDescending(e => e.Mine).ThenByDescending(e => e.Modified).ToList();
            // Collapsed shows the first five maps. For example, 8 writable maps collapsed give 5
            // rows plus an "all 8 maps" toggle.
            int shown = _mapsExpanded ? wmaps.Count : Mathf.Min(5, wmaps.Count);
            for (int mi = 0; mi < shown; mi++)
            {
                var map = wmaps[mi];
                var row = new Rect(sideX + 14f, y, sideW + 12f, 32f);
                // A file already sitting in the map's models folder (added by hand, or in an older build)
                // shows as such instead of offering a button that can only ever fail.
                bool inMap = a.UsedIn.Contains(map.Id) || System.IO.File.Exists(System.IO.Path.Combine(map.Dir, "models", System.IO.Path.GetFileName(a.File ?? "")));
                // Rows are highlighted while hovered.
                if (Hot(row)) Fill(row, new Color(1, 1, 1, 0.05f), 6f);
                IconAt(new Rect(row.x + 8f, row.y + 8f, 16f, 16f), Icon.Map, Ws.Muted);
                // Titles are clipped to 28 characters. The label stops 156 px short of the row
                // end, leaving room for the status or the Add button.
                Label(new Rect(row.x + 32f, row.y, row.width - 156f, 32f), TerminalText.Esc(Clip(map.Title, 28)), St(F.Body, 13, Ws.Text));
                // Maps that already hold the asset show a green check and "added" instead of a
                // button.
                if (inMap)
                {
                    IconAt(new Rect(row.xMax - 74f, row.y + 9f, 14f, 14f), Icon.Check, Ws.Green);
                    Label(new Rect(row.xMax - 56f, row.y, 48f, 32f), Loc.Tr("drin", "added"), St(F.Body, 12, Ws.Green, TextAnchor.MiddleLeft, false, true));
                }
                else if (Button(new Rect(row.xMax - 122f, row.y + 3f, 116f, 26f), Loc.Tr("Hinzufügen", "Add"), Btn.Secondary, Icon.Plus, a.File != null, 12))
                {
                    var map0 = map;
                    Later(() =>
                    {
                        // UseInMap reports failure through its return value and the error text e.
                        // Success is announced with both titles, and failure shows e as an error.
                        if (WorkshopAssets.UseInMap(a, map0.Id, out string e)) Say(Loc.Tr("„" + a.Title + "“ liegt jetzt in „" + map0.Title + "“ (Ordner models) und ist abonniert.", "“" + a.Title + "” is now in “" + map0.Title + "” (models folder) and subscribed."));
                        else Say(e, true);
                    });
                }
                y += 34f;
            }
            // The expand/collapse toggle exists only when there are more than five maps. Otherwise
            // the box gets 4 px of extra padding.
            if (wmaps.Count > 5)
            {
                if (Button(new Rect(sideX + 20f, y, sideW, 28f), _mapsExpanded ? Loc.Tr("weniger", "fewer") : Loc.Tr("alle " + wmaps.Count + " Karten", "all " + wmaps.Count + " maps"), Btn.Ghost, _mapsExpanded ? Icon.ChevUp : Icon.ChevDown, true, 12))
                { Later(()=>{ _mapsExpanded = !_mapsExpanded; }); }
                y += 34f;
            }
            else y += 4f;
            y += 10f;
            BoxEnd("assetact", boxY0, y);
            y += 16f;

            // The rating box returns its height, and 16 px of spacing follows each side box.
            y += OnlineRatingBox("assetrate", sideX, y, col, a.Remote, a.Downloaded) + 16f;

            // Own derives from the downloaded and read-only flags, and it decides both the origin
            // box mode and whether the management box appears.
            bool own = Own(a.Downloaded, a.ReadOnly);
            y += OriginBox("assetorigin", sideX, y, col, a, own) + 16f;
            y += InfoBox("assetinfo", sideX, y, col, Loc.Tr("Angaben", "Details"), new List<(string, string)>
            {
                (Loc.Tr("Hochgeladen von", "Uploaded by"), UploaderText(a.Remote, a.Downloaded, a.ReadOnly)),
                (Loc.Tr("Kategorie", "Category"), a.Category.Length > 0 ? TerminalText.Esc(DisplayAssetCategory(a.Category)) : "–"),
                (Loc.Tr("Hochgeladen", "Uploaded"), Date(a.Created)),
                (Loc.Tr("Aktualisiert", "Updated"), DateTimeText(a.Modified)),
                (Loc.Tr("Revision", "Revision"), a.Data.Revision.ToString()),
                (Loc.Tr("Ordner", "Folder"), "_workshop/" + TerminalText.Esc(a.Id)),
            }) + 16f;
            // Clicking a tag resets the asset filter to that single tag, clears the search and
            // pushes history before leaving for the browse page. Selection and scroll are also
            // cleared there.
            float usedH = TagsBox("assettags", sideX, y, col, a.Tags, t => {
                _assetFilter.Clear();
                _assetFilter.Tags.Add(t);
                _search = "";
                PushHistory();
                _page = Page.Browse; _asset = null; _scroll = Vector2.zero;
            });
            // A zero height from TagsBox adds no spacing.
            if (usedH > 0f) y += usedH + 16f;

            // A downloaded asset that is not owned gets the downloaded box with a delete callback.
            // An owned asset gets the management box, and any other asset gets neither.
            if (!own && a.Downloaded)
                y = DownloadedBox("assetown", sideX, y, col, a.Dir, () => AskDeleteAsset(a));
            else if (own)
            {
                float boxY = y;
                BoxBg("assetown", sideX, y, col);
                y += Gap;
                // The heading depends on Mine: "Your asset" for the user's own item, "Manage"
                // otherwise.
                Caps(new Rect(sideX + 20f, y, sideW, 16f), a.Mine ? Loc.Tr("Dein Asset", "Your asset") : Loc.Tr("Verwalten", "Manage"));
                y += 26f;
                // The button turns primary while origin data is missing, and its label switches
                // from "edit" to "add".
                if (Button(new Rect(sideX + 20f, y, sideW, 38f), a.OriginOk ? Loc.Tr("Angaben & Herkunft bearbeiten", "Edit details & origin") : Loc.Tr("Angaben & Herkunft nachtragen", "Add details & origin"), a.OriginOk ? Btn.Secondary : Btn.Primary, Icon.Pencil)) { var it = a; Later(()=>OpenAssetMeta(it)); }
                y += 46f;
                // The texture, scale and thumbnail buttons are disabled when the asset has no
                // file.
                if (Button(new Rect(sideX + 20f, y, sideW, 38f), Loc.Tr("Texturen & Maßstab", "Textures & scale"), Btn.Secondary, Icon.Layers, a.File != null)) { var it = a; Later(()=>OpenAssetTextures(it)); }
                y += 46f;
                // OptimizeRow returns the height it used.
                y += OptimizeRow(a, sideX + 20f, y, sideW);
                if (Button(new Rect(sideX + 20f, y, sideW, 38f), Loc.Tr("Vorschaubild neu rendern", "Re-render thumbnail"), Btn.Secondary, Icon.Camera, a.File != null)) { var it = a; Later(()=>RenderThumb(it, true)); }
                y += 46f;
                if (Button(new Rect(sideX + 20f, y, sideW, 38f), Loc.Tr("Asset-Ordner öffnen", "Open asset folder"), Btn.Ghost, Icon.Folder)) { string d=a.Dir; Later(()=>OpenFolder(d)); }
                y += 46f;
                // The label depends on Downloaded, but both cases go through AskDeleteAsset.
                if (Button(new Rect(sideX + 20f, y, sideW, 38f), a.Downloaded ? Loc.Tr("Download entfernen", "Remove download") : Loc.Tr("Löschen (Papierkorb)", "Delete (to trash)"), Btn.Ghost, Icon.Trash)) { var it = a; Later(()=>AskDeleteAsset(it)); }
                y += 50f;
                BoxEnd("assetown", boxY, y);
                y += 16f;
            }

            // DrawContentPublish returns the new y below the publishing section.
            y = DrawContentPublish(a, sideX, y, col);

            // As in the read-only path, the taller column sets the page height.
            return Mathf.Max(leftY, y);
        }

        // ---------------------------------------------------------------
        // 3D viewer block
        // ---------------------------------------------------------------
        AssetViewer.Model ViewerBlock(Rect view, string file, WorkshopAssets.Item ownerItem, ImportSet set = null, float scale = 1f)
        {
            // The shadow and studio background are drawn before the file check, so the placeholder
            // also sits inside the frame.
            Shadow(view, 14f, 1.4f, 5f);
            Fill(view, Ws.Studio, 14f);
            // With no file, a faint cube and a hint are drawn and null is returned, so callers
            // skip stats and warnings.
            if (string.IsNullOrEmpty(file))
            {
                IconAt(new Rect(view.center.x - 32f, view.center.y - 48f, 64f, 64f), Icon.Cube, new Color(1, 1, 1, 0.2f));
                Label(new Rect(view.x, view.center.y + 24f, view.width, 24f), Loc.Tr("Keine Datei gewählt", "No file selected"), St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter));
                return null;
            }

            // With an ImportSet, its sidecar, version and search roots are passed to the loader.
            // Otherwise the file is shown with none of them.
            var model = set != null ? Viewer.Show(file, set.Sidecar, set.Version, set.SearchRoots, true) : Viewer.Show(file, null, 0, null, true);
            // The scale is clamped to at least 0.01 and stored on the shared Viewer, where the
            // size readout below uses it.
            Viewer.ModelScale = Mathf.Max(0.01f, scale);
            // On failure the model is still returned, which may be null or carry an Error. The
            // message falls back to "?" when there is no model.
            if (model == null || model.Error != null)
            {
                IconAt(new Rect(view.center.x - 32f, view.center.y - 60f, 64f, 64f), Icon.Cross, new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.6f));
                Rect msg = new Rect(view.x + 40f, view.center.y + 12f, view.width - 80f, 60f);
                Label(msg, Loc.Tr("Modell ließ sich nicht laden: ", "Couldn’t load the model: ") + TerminalText.Esc(model?.Error ?? "?"), St(F.Body, 14, Ws.Muted, TextAnchor.UpperCenter, true));
                return model;
            }

            // Playback is started before the draw call.
            Viewer.AutoPlay(model);
            Viewer.Draw(view, _scale, 14f);

            // size readout, top left
            Vector3 size = model.Bounds.size * Viewer.ModelScale;
            // A scale other than 1 adds an accent-coloured multiplier to the readout, next to the
            // grid step.
            bool scaled = !Mathf.Approximately(Viewer.ModelScale, 1f);
            string info = SizeText(size) + (scaled ? "  <color=#" + Ws.AccentHex + ">× " + Num(Viewer.ModelScale) + "</color>" : "")
                + "   <color=#" + Ws.FaintHex + ">" + Loc.Tr("Raster", "grid") + " " + Num(Viewer.GridStep) + " m</color>";
            // The readout pill is at least 250 px wide, or the measured text plus 30 px.
            float infoW = Mathf.Max(250f, Measure(St(F.Body, 12, Ws.Text), info) + 30f);
            Fill(new Rect(view.x + 14f, view.y + 14f, infoW, 28f), new Color(0, 0, 0, 0.35f), 14f);
            Label(new Rect(view.x + 26f, view.y + 14f, infoW - 10f, 28f), info, St(F.Body, 12, Ws.Text));

            // toolbar, bottom left: rotate, grid, scout, reset and, for own assets, a thumbnail render
            float tx = view.x + 14f, ty = view.yMax - 54f;
            // The toolbar pill fits 4 or 5 buttons at 44 px each plus 8 px. With the thumbnail
            // button for own assets it is 228 px wide.
            Fill(new Rect(tx, ty, (ownerItem != null ? 5 : 4) * 44f + 8f, 44f), new Color(0, 0, 0, 0.42f), 22f);
            float bx = tx + 4f;
            // Each toggle passes its current state as the button's active flag and flips it on
            // click.
            if (IconButton(new Rect(bx, ty + 4f, 36f, 36f), Icon.Rotate, Btn.Ghost, Viewer.AutoRotate)) Viewer.AutoRotate = !Viewer.AutoRotate;
            bx += 44f;
            if (IconButton(new Rect(bx, ty + 4f, 36f, 36f), Icon.Grid, Btn.Ghost, Viewer.ShowGrid)) Viewer.ShowGrid = !Viewer.ShowGrid;
            bx += 44f;
            if (IconButton(new Rect(bx, ty + 4f, 36f, 36f), Icon.Person, Btn.Ghost, Viewer.ShowScout)) Viewer.ShowScout = !Viewer.ShowScout;
            bx += 44f;
            // The reset button is never shown as active. It only calls ResetView.
            if (IconButton(new Rect(bx, ty + 4f, 36f, 36f), Icon.Home, Btn.Ghost, false)) Viewer.ResetView();
            bx += 44f;
            // Rendering the thumbnail is deferred, like the other page actions.
            if (ownerItem != null && IconButton(new Rect(bx, ty + 4f, 36f, 36f), Icon.Camera, Btn.Ghost, false)) { var it = ownerItem; Later(()=>RenderThumb(it, true)); }

            string hint = Loc.Tr("Ziehen: drehen · Rechts: verschieben · Rad: zoomen · Doppelklick: zurück", "Drag: rotate · right: pan · wheel: zoom · double-click: reset");
            // The controls hint is right-aligned in a 506 px slot at the bottom right.
            Label(new Rect(view.xMax - 520f, view.yMax - 44f, 506f, 30f), hint, St(F.Body, 11, new Color(1, 1, 1, 0.55f), TextAnchor.MiddleRight));
            // While the scout is shown, its 1.7 m height label sits at the top right.
            if (Viewer.ShowScout)
                Label(new Rect(view.xMax - 220f, view.y + 14f, 206f, 28f), Loc.Tr("Pfadfinder: 1,7 m", "Scout: 1.7 m"), St(F.Hand, 15, new Color(1f, 0.85f, 0.6f, 0.8f), TextAnchor.MiddleRight));
            // The clip bar appears only for animated models with clips, 50 px down so it clears
            // the size readout. It is at most 420 px wide.
            if (model.Anim != null && model.Clips.Count > 0)
                ClipBar(new Rect(view.x + 14f, view.y + 50f, Mathf.Min(420f, view.width - 28f), 36f), model);
            // Viewer input is handled after the toolbar is drawn, with a flag saying whether the
            // pointer is over the view.
            Viewer.HandleInput(view, Hot(view), true);
            return model;
        }
    }
}
