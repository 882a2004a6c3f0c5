/*
 * Draws the texture-matching, Blender-conversion and publish sections of the import panel as
 * immediate-mode GUI, rebuilt on every GUI event. Edits to the import set are queued through Later
 * and followed by a bump of set.Version, and that counter is also the key on which the picker's
 * sorted texture list is rebuilt. Thumbnails work in two steps: TexThumb only reads the cache and
 * queues missing paths, and LoadTexThumb decodes one queued path and stores the result. The
 * section drawers return the height they used so callers can stack them; DrawPublishBox instead
 * returns its final y position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using LorviNex.Build.Models;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviNex.Airport;

// Import workbench: the model's materials listed with colors and textures, source textures
// assigned per material, title, tags, description and origin filled in, then publish;
// subscribing right away is optional.
internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>
    /// Returns the cached thumbnail, or null while it is not loaded yet. The Contains check keeps a
    /// path from being queued twice across frames. A failed load is cached as null, so TryGetValue
    /// succeeds and that path is never queued again.
    /// </summary>
    private Texture2D TexThumb(string path)
    {
        if (_texThumbs.TryGetValue(path, out var cached)) return cached;
        if (!_texThumbPending.Contains(path)) _texThumbPending.Enqueue(path);
        return null;
    }

    /// <summary>
    /// Loads one queued path into the thumbnail cache. The result is stored even when it is null,
    /// so a broken or unreadable file is tried only once.
    /// </summary>
    private void LoadTexThumb(string path)
    {
        // A path already cached, whether loaded or failed, is skipped. Without this, a path queued
        // again would be decoded a second time.
        if (_texThumbs.ContainsKey(path)) return;
        Texture2D thumb = null;
        try
        {
            var full = TextureResolver.FromBytes(File.ReadAllBytes(path),
                Path.GetExtension(path), Path.GetFileNameWithoutExtension(path), false, null);
            if (full != null)
            {
                const int size = 128;
                // Scales so the longest side fits 128 and never enlarges. For example, 1024×512
                // gives f = 0.125 and a 128×64 thumbnail, while 64×32 keeps f = 1. Each side is
                // clamped to at least 8, so 2048×16 gives 128×1, which becomes 128×8.
                float f = Mathf.Min(1f, (float)size / Mathf.Max(full.width, full.height));
                int tw = Mathf.Max(8, Mathf.RoundToInt(full.width * f)), th = Mathf.Max(8, Mathf.RoundToInt(full.height * f));
                // The small copy goes through the GPU (bilinear) instead of a per-pixel filter
                // on the CPU.
                var rt = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32);
                // Graphics.Blit does the downscale into the temporary target. ReadPixels then
                // copies from whatever RenderTexture.active is, so active must point at rt for the
                // read and is restored afterwards.
                Graphics.Blit(full, rt);
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                thumb = new Texture2D(tw, th, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                thumb.ReadPixels(new Rect(0, 0, tw, th), 0, 0);
                thumb.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                // Only the small copy is kept. The full-size decode is destroyed once its pixels
                // have been read back.
                Destroy(full);
            }
        }
        catch { }
        // Any exception above leaves thumb null, and that null is cached the same way as a
        // successful thumbnail.
        _texThumbs[path] = thumb;
    }

    // Texture section: the model's materials as rows with their swatch and current texture;
    // "Change" opens the picker for that material below its row.
    private float DrawTexturePanel(float x, float y, float w, ImportSet set, AssetViewer.Model model)
    {
        float top = y;
        StepLabel(x, y, 3, Loc.Tr("Texturen", "Textures"));
        // Reports how many loose textures the source has, which is also the pool the picker grid
        // offers.
        string found = set.Textures.Count == 0
            ? Loc.Tr("keine losen Texturen in der Quelle", "no loose textures in the source")
            : Loc.Tr($"{set.Textures.Count} Texturen in der Quelle", $"{set.Textures.Count} textures in the source");
        Label(new Rect(x + 190, y, w - 550, 28), found, St(F.Body, 12, Ws.Faint, TextAnchor.MiddleLeft));
        // Re-match is enabled only when textures exist. It replaces the sidecar with a fresh one
        // that keeps only the scale, clears AutoFor and bumps Version. The Version bump also
        // invalidates the picker's sort cache.
        if (Button(new Rect(x + w - 150, y - 2, 150, 32), Loc.Tr("Neu zuordnen", "Re-match"),
                   Btn.Secondary, Icon.Rotate, set.Textures.Count > 0, 13))
            Later(() => { float? keep = set.Sidecar.Scale; set.Sidecar = new ModelSidecar { Scale = keep }; set.AutoFor = null; set.Version++; });
        // Disabled while the file picker is busy. It opens a multi-select image dialog rooted at
        // the source folder and reports a dialog failure through Say.
        if (Button(new Rect(x + w - 350, y - 2, 192, 32), Loc.Tr("Texturen hinzufügen …", "Add textures …"),
                   Btn.Secondary, Icon.Plus, !FilePicker.Busy, 13))
            Later(() =>
            {
                _pickFolder = false;
                if (!FilePicker.OpenFiles(
                    Loc.Tr("Texturen zu diesem Modell", "Textures for this model"),
                    Loc.Tr("Bilder|*.png;*.jpg;*.jpeg;*.tga", "Images|*.png;*.jpg;*.jpeg;*.tga"),
                    set.Root, true, out var msg)) Say(Loc.Tr("Dateidialog ging nicht auf: ", "Couldn’t open the file dialog: ") + msg, true);
            });
        y += 40;

        // Without a template there is nothing to list, so the empty list produces the "No
        // materials." line.
        var mats = model.Template != null ? ModelSidecar.MaterialsOf(model.Template) : new System.Collections.Generic.List<Material>();
        float boxTop = y;
        BoxBg("uptex", x, y, w, null, 12);
        float ey = y + 12;
        float ix = x + 14, iw = w - 28;
        if (mats.Count == 0) { Label(new Rect(ix, ey, iw, 24), Loc.Tr("Keine Materialien.", "No materials."), SSmall); ey += 30; }
        // At most 40 material rows are drawn. Each row is 62 px, plus the inline picker when that
        // row is open.
        foreach (var m in mats.Take(40))
        {
            // Find returns the sidecar entry for this material name, which can be null when
            // nothing has been assigned yet. Every read below guards against that.
            var mat = set.Sidecar.Find(m.name);
            var embedded = m.GetTexture("_BaseMap") as Texture2D;
            bool normal = m.GetTexture("_BumpMap") != null;
            // Glow is shown only when emission is switched on and an emission map is present;
            // either one alone does not count.
            bool glow = m.IsKeywordEnabled("_EMISSION") && m.GetTexture("_EmissionMap") != null;
            var rect = new Rect(ix - 6, ey, iw + 12, 58);
            // One open flag per material – single picker at a time, opening another switches.
            bool open = _upEditMat == m.name;
            bool hot = Hot(rect);
            if (open || hot) Fill(rect, open ? new Color(1, 1, 1, 0.06f) : new Color(1, 1, 1, 0.03f), 8);

            var sw = new Rect(ix, ey + 7, 44, 44);
            // The texture itself is drawn only on Repaint events. Without one, the swatch shows
            // the base color with alpha forced to 1, so a transparent material still gets a
            // visible chip.
            if (embedded != null) { Fill(sw, Ws.Inset, 6); if (Repaint) GUI.DrawTexture(sw, embedded, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 6); }
            else
            {
                var c = m.GetColor("_BaseColor"); c.a = 1;
                Fill(sw, c, 6); Stroke(sw, Ws.Line, 1, 6);
            }
            float tx = sw.xMax + 12;
            // The UV check runs only when a template exists, and UpHasUv caches it so this
            // per-frame loop does not rescan the mesh.
            bool noUv = model.Template != null && !UpHasUv(model.Template, m.name);
            Label(new Rect(tx, ey + 7, iw - 220, 22), TerminalText.Esc(Clip(m.name, 48)), St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, bold: true));
            // The status line is picked in priority order: a sidecar base map (with a warning if
            // the mesh has no UVs), then an explicit plain color, then the texture embedded in the
            // file, then the no-UV notice, then the default. For example, a material with an
            // embedded texture and no sidecar entry reads "from the file: <name>".
            string assigned = mat != null && mat.BaseMap != null ? Loc.Tr("zugeordnet: ", "matched: ") + Path.GetFileName(mat.BaseMap)
                    + (noUv ? Loc.Tr(" – aber keine UVs", " – but no UVs") : "")
                : mat != null && mat.NoTexture == true ? Loc.Tr("ohne Textur (einfarbig)", "no texture (plain color)")
                : embedded != null ? Loc.Tr("aus der Datei: ", "from the file: ") + embedded.name
                : noUv ? Loc.Tr("einfarbig – keine UVs, Texturen wirken hier nicht", "plain color – no UVs, textures can’t show here")
                : Loc.Tr("keine Textur – einfarbig", "no texture – plain color");
            // The status turns accent-colored whenever the file brings no embedded texture,
            // including when a sidecar map has been matched.
            Label(new Rect(tx, ey + 29, iw - 220, 20), TerminalText.Esc(Clip(assigned, 70)), St(F.Body, 12, embedded == null ? Ws.Accent : Ws.Muted, TextAnchor.MiddleLeft));

            float bx = ix + iw - 190;
            // Badge returns its width, so the glow badge is placed after the normal badge instead
            // of on top of it.
            if (normal) bx += Badge(bx, ey + Gap, "NORMAL", Ws.Blue) + 6;
            if (glow) Badge(bx, ey + Gap, Loc.Tr("LEUCHTEN", "GLOW"), Ws.Accent);
            string matName = m.name;
            // The picker opens on Color when no texture can show or none is set; otherwise on
            // Base color.
            int firstSlot = noUv || embedded == null && (mat == null || mat.BaseMap == null) ? 3 : 0;

            // The button toggles: Done closes the picker, Change opens it. A click anywhere else
            // on a closed row also opens it. Each path resets the slot and clears _cpFor, and
            // because only one _upEditMat exists, opening another row closes this one.
            if (Button(new Rect(ix + iw - 84, ey + 14, 84, 30), open ? Loc.Tr("Fertig", "Done") : Loc.Tr("Ändern", "Change"),
                       open ? Btn.Primary : Btn.Secondary, Icon.None, true, 12))
                Later(() => { _upEditMat = open ? null : matName; _upSlot = firstSlot; _cpFor = null; });
            else if (!open && Click(rect))
                Later(() => { _upEditMat = matName; _upSlot = firstSlot; _cpFor = null; });
            ey += 62;
            // The open picker is drawn inline, and its height pushes the following rows down.
            if (open) ey += DrawTexturePicker(ix, ey, iw, set, m, noUv) + 10;
        }
        string help = Loc.Tr("Fehlt eine Textur? Den Ordner mit den Texturen als Quelle wählen oder Modell und Bilder zusammen auswählen.", "Missing a texture? Choose the folder with the textures as the source, or pick the model and images together.");
        float helpH = Height(STiny, help, iw);
        Label(new Rect(ix, ey + 4, iw, helpH), help, STiny);
        ey += helpH + 16;
        BoxEnd("uptex", boxTop, ey);
        return ey - top;
    }

    // Picker for one material: slot tabs (base color, normal, glow, color), then either the
    // color editor or the source's textures as a grid, best match for the slot first.
    private float DrawTexturePicker(float x, float y, float w, ImportSet set, Material m, bool noUv)
    {
        float top = y;
        // Tab indices are fixed: 0 base, 1 normal, 2 glow, 3 color. The code below branches on
        // these numbers.
        string[] slots = { Loc.Tr("Grundfarbe", "Base color"), Loc.Tr("Normal", "Normal"), Loc.Tr("Leuchten", "Glow"), Loc.Tr("Farbe", "Color") };
        int pickSlot = Segmented(new Rect(x, y, Mathf.Min(520, w), 32), slots, _upSlot, null);
        // A negative result from Segmented leaves the slot as it is. The change is queued so the
        // rest of this pass draws the old tab.
        if (pickSlot >= 0) Later(() => _upSlot = pickSlot);
        y += 42;

        // The color tab shows only the color editor and returns early, so the texture grid below
        // handles only slots 0 to 2.
        if (_upSlot == 3)
        {
            if (noUv)
            {
                string note = Loc.Tr("Ohne UVs zeigt dieses Material nur eine Farbe – hier wählen.", "Without UVs this material can only show one color – pick it here.");
                Label(new Rect(x, y, w, 20), note, St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft));
                y += 26;
            }
            else if (m.GetTexture("_BaseMap") != null)
            {
                Label(new Rect(x, y, w, 20), Loc.Tr("Mit Textur tönt die Farbe sie (Weiß = unverändert).", "With a texture the color tints it (white = unchanged)."), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft));
                y += 26;
            }
            y += ColorEditor(x, y, w, set, m);
            return y - top;
        }

        var want = _upSlot == 0 ? TextureMatcher.Kind.Base : _upSlot == 1 ? TextureMatcher.Kind.Normal : TextureMatcher.Kind.Emission;
        string matName = m.name;
        // The sorted list is rebuilt only when the set instance, its version, its texture count,
        // the material or the slot changes. Otherwise the ordering would be recomputed on every
        // GUI event.
        if (_texSorted == null || !ReferenceEquals(_texSortSet, set) || _texSortVersion != set.Version || _texSortCount != set.Textures.Count
            || _texSortMat != matName || _texSortSlot != _upSlot)
        {
            _texSortSet = set;
            _texSortVersion = set.Version;
            _texSortCount = set.Textures.Count;
            _texSortMat = matName;
            _texSortSlot = _upSlot;
            // A texture of the wanted kind gets 1000, a texture of kind Other gets 500 and any
            // other kind gets 0, plus the name-match score. For example, a matching kind scoring
            // 30 (1030) stays ahead of an Other scoring 200 (700). Ties sort by file name,
            // ignoring case, and only the top 60 are kept.
            _texSorted = set.Textures
                .OrderByDescending(t => (TextureMatcher.KindOf(t) == want ? 1000 : TextureMatcher.KindOf(t) == TextureMatcher.Kind.Other ? 500 : 0)
                                        + TextureMatcher.Score(matName, t))
                .ThenBy(t => Path.GetFileName(t), StringComparer.OrdinalIgnoreCase)
                .Take(60)
                .ToList();
        }

        var list = _texSorted;
        const float cell = 92f;
        // Each cell takes 92 px plus an 8 px gap. For example, w = 400 gives floor(408 / 100) = 4
        // columns, and a very narrow panel still gets 1.
        int cols = Mathf.Max(1, Mathf.FloorToInt((w + 8) / (cell + 8)));
        var mat = set.Sidecar.Find(m.name);
        string current = _upSlot == 0 ? mat?.BaseMap : _upSlot == 1 ? mat?.NormalMap : mat?.EmissionMap;
        // Index 0 is the extra "none/off" cell, so grid index i shows list[i - 1].
        int count = list.Count + 1;
        for (int i = 0; i < count; i++)
        {
            // Rows step by cell + 26 to leave room for the file-name label under each cell. The
            // hit rect extends 20 px down to include that label.
            var r = new Rect(x + i % cols * (cell + 8), y + i / cols * (cell + 26), cell, cell);
            var hit = new Rect(r.x, r.y, r.width, r.height + 20);
            bool hot = Hot(hit);
            if (i == 0)
            {
                // First cell: no texture for this slot.
                bool none = _upSlot == 0 ? mat?.NoTexture == true : current == null;
                Fill(r, hot ? Ws.ButtonHover : Ws.Inset, 8);
                IconAt(new Rect(r.center.x - 16, r.center.y - 16, 32, 32), Icon.Cross, Ws.Muted);
                if (none) Stroke(r, Ws.Accent, 2, 8);
                Label(new Rect(r.x - 4, r.yMax + 2, r.width + 8, Gap), _upSlot == 0 ? Loc.Tr("keine", "none") : Loc.Tr("aus", "off"),
                    St(F.Body, 10, Ws.Muted, TextAnchor.MiddleCenter));
                if (Click(hit))
                {
                    string name = m.name;
                    int slot = _upSlot;
                    Later(() =>
                    {
                        var entry = set.Sidecar.Get(name);
                        // Clearing the base map also sets NoTexture, which the row's status shows
                        // as "no texture (plain color)". Get is used for writes, where Find is
                        // used only for reads.
                        if (slot == 0) { entry.BaseMap = null; entry.NoTexture = true; }
                        else if (slot == 1) entry.NormalMap = null;
                        else entry.EmissionMap = null;
                        set.Version++;
                    });
                }
                continue;
            }

            string path = list[i - 1];
            // Cells outside the visible clip are skipped (and so don't queue thumbnails).
            if (_clipOn && !r.Overlaps(new Rect(_clip.x, _clip.y - 60, _clip.width, _clip.height + 120))) continue;
            var thumb = TexThumb(path);
            Fill(r, Ws.Inset, 8);
            if (thumb != null && Repaint) GUI.DrawTexture(r, thumb, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, 8);
            // Both sides are compared as full paths, ignoring case, so a relative and an absolute
            // form of the same file both count as chosen.
            bool chosen = current != null && string.Equals(Path.GetFullPath(current), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
            if (chosen) Stroke(r, Ws.Accent, 2.5f, 8);
            else if (hot) Stroke(r, new Color(1, 1, 1, 0.4f), 1.5f, 8);
            var kind = TextureMatcher.KindOf(path);
            if (kind == TextureMatcher.Kind.Normal) Badge(r.x + 4, r.y + 4, "N", Ws.Blue, true, 10);
            else if (kind == TextureMatcher.Kind.Emission) Badge(r.x + 4, r.y + 4, "E", Ws.Accent, true, 10);
            Label(new Rect(r.x - 4, r.yMax + 2, r.width + 8, Gap), TerminalText.Esc(Clip(Path.GetFileNameWithoutExtension(path), 16)),
                St(F.Body, 10, chosen ? Ws.Accent : Ws.Muted, TextAnchor.MiddleCenter));
            if (Click(hit))
            {
                string name = m.name;
                int slot = _upSlot;
                Later(() =>
                {
                    var entry = set.Sidecar.Get(name);
                    // Choosing a base map resets NoTexture to null, which undoes an earlier "none"
                    // choice for this material.
                    if (slot == 0) { entry.BaseMap = path; entry.NoTexture = null; }
                    else if (slot == 1) entry.NormalMap = path;
                    else entry.EmissionMap = path;
                    set.Version++;
                });
            }
        }
        // This is a ceiling division that includes the extra none cell. For example, 4 textures
        // give count = 5, which with 4 columns makes 2 rows.
        int rows = (count + cols - 1) / cols;
        y += rows * (cell + 26);
        // The grid still shows the none cell when the list is empty. This message is what explains
        // the empty grid.
        if (set.Textures.Count == 0)
        {
            Label(new Rect(x, y, w, 20), Loc.Tr("Die Quelle enthält keine losen Texturen.", "The source has no loose textures."), SSmall);
            y += 24;
        }
        return y - top;
    }

    // Whether a material of the template has UVs, cached per template instance and material.
    private bool UpHasUv(GameObject template, string material)
    {
        // The key is the template instance plus the material name. A false result is cached as
        // well, so the check runs once per pair.
        var key = (template.GetInstanceID(), material);
        if (!_upUv.TryGetValue(key, out var has)) _upUv[key] = has = ModelSidecar.HasUv(template, material);
        return has;
    }

    // Card shown for a Blender source: converts it through Blender, or points to where to get it.
    private void DrawBlendCard(Rect r, ImportSet set)
    {
        IconAt(new Rect(r.center.x - 30, r.y + 6, 60, 60), Icon.Cube, Ws.Accent);
        Label(new Rect(r.x, r.y + 72, r.width, 34), Loc.Tr("BLENDER-DATEI", "BLENDER FILE"), St(F.Title, 24, Ws.Text, TextAnchor.MiddleCenter));
        // With no Blender found, the card shows the missing-Blender text and two download links.
        // Otherwise it offers the two conversion modes.
        var exe = BlenderTool.Find();
        float by = r.y + 112;
        if (exe == null)
        {
            float mh = Height(St(F.Body, 13, Ws.Muted, TextAnchor.UpperCenter, wrap: true), BlenderTool.Missing, r.width - 60);
            Label(new Rect(r.x + 30, by, r.width - 60, mh), BlenderTool.Missing,
                St(F.Body, 13, Ws.Muted, TextAnchor.UpperCenter, wrap: true));
            by += mh + 16;
            if (Button(new Rect(r.center.x - 214, by, 206, 40), Loc.Tr("Blender bei Steam", "Blender on Steam"), Btn.Blue, Icon.Play, true, 14))
                Later(() => Application.OpenURL("steam://store/365670"));
            if (Button(new Rect(r.center.x + 8, by, 206, 40), "blender.org", Btn.Secondary, Icon.Eye, true, 14))
                Later(() => Application.OpenURL("https://www.blender.org/download/"));
        }
        else
        {
            string body = Loc.Tr("Blender wandelt die Datei in GLB um (Modifikatoren angewendet, Texturen eingebettet). Pakete mit vielen Objekten am besten zerlegen – dann wird jedes Objekt ein eigenes Asset.", "Blender converts the file to GLB (modifiers applied, textures embedded). Packs with many objects are best split – then every object becomes its own asset.");
            float bh = Height(St(F.Body, 13, Ws.Muted, TextAnchor.UpperCenter, wrap: true), body, r.width - 60);
            Label(new Rect(r.x + 30, by, r.width - 60, bh), body,
                St(F.Body, 13, Ws.Muted, TextAnchor.UpperCenter, wrap: true));
            by += bh + 16;
            // The two buttons differ only in the split flag. A failure to start is reported
            // through Say.
            if (Button(new Rect(r.center.x - 234, by, 226, 42), Loc.Tr("Als ein Modell", "As one model"), Btn.Primary, Icon.Cube, true, 14))
                Later(() => { if (!set.StartBlender(split: false, out var msg)) Say(msg, true); });
            if (Button(new Rect(r.center.x + 8, by, 226, 42), Loc.Tr("In Einzelobjekte zerlegen", "Split into objects"), Btn.Secondary, Icon.Layers, true, 14))
                Later(() => { if (!set.StartBlender(split: true, out var msg)) Say(msg, true); });
            by += 52;
            Label(new Rect(r.x, by, r.width, 20), Loc.Tr("Blender: ", "Blender: ") + TerminalText.Esc(exe), St(F.Body, 11, Ws.Faint, TextAnchor.MiddleCenter));
            // The last error from the set is shown under the Blender path.
            if (set.Error != null) Label(new Rect(r.x, by + 22, r.width, 20), TerminalText.Esc(set.Error), St(F.Body, 12, Ws.Red, TextAnchor.MiddleCenter));
        }
    }

    // Publish box: title, tags and description, origin, the subscribe option and the publish
    // button. Two or more checked models publish as a batch, each titled after its file name,
    // the rest of the box applying to all.
    private float DrawPublishBox(float x, float y, float w, ImportSet set, AssetViewer.Model model)
    {
        BoxBg("up3", x, y, w, null, 12);
        float by = y + 22;
        // With no set the batch count is 0, so the box falls back to single-model mode.
        int batch = set != null ? set.Batch.Count : 0;
        bool batched = batch > 1;
        if (batched)
        {
            string note = Loc.Tr($"{batch} Modelle angekreuzt – jedes wird ein eigenes Asset, der Titel kommt aus dem Dateinamen. Kategorie, Schlagwörter, Beschreibung und Herkunft gelten für alle; Texturen werden je Modell automatisch zugeordnet.",
                $"{batch} models checked – each becomes its own asset, titled after its file name. Category, tags, description and origin apply to all; textures are matched per model automatically.");
            float nh = Height(St(F.Hand, 16, Ws.Accent, TextAnchor.UpperLeft, wrap: true), note, w - 44);
            Label(new Rect(x + 22, by, w - 44, nh), note, St(F.Hand, 16, Ws.Accent, TextAnchor.UpperLeft, wrap: true));
            by += nh + 14;
        }
        by += MetaForm(x + 22, by, w - 44, _upMeta, false, "up", false);
        by += 14;
        Fill(new Rect(x + 22, by, w - 44, 1), Ws.LineSoft);
        by += 20;
        var origin = set?.Origin ?? _noOrigin;
        by += OriginForm(x + 22, by, w - 44, origin, "uporig", set?.OriginFrom,
            batched ? Loc.Tr("Modellname", "Model name") : _upMeta.Title, out var recheck);
        // When the origin form asks for a recheck, OriginFrom is cleared.
        if (recheck && set != null) set.OriginFrom = null;
        by += 16;

        var subRect = new Rect(x + 22, by, 340, 26);
        var box = new Rect(subRect.x, subRect.y + 4, Gap, Gap);
        Fill(box, _upSubscribe ? Ws.Accent : Ws.Inset, 4); Stroke(box, _upSubscribe ? Ws.Accent : Ws.Line, 1, 4);
        if (_upSubscribe) IconAt(new Rect(box.x + 2, box.y + 2, 14, 14), Icon.Check, Ws.Ink);
        Label(new Rect(subRect.x + 28, subRect.y, subRect.width - 28, subRect.height), Loc.Tr("Direkt abonnieren (im Editor verfügbar)", "Subscribe right away (available in the editor)"), St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft));
        // The subscribe checkbox flips at once rather than through Later. Only the flag changes,
        // not the layout.
        if (Click(subRect)) _upSubscribe = !_upSubscribe;
        by += 40;

        // A batch skips the single-model checks: loaded model, no load error and a non-blank
        // title. Every mode still needs a set, no busy state and a complete origin. For example,
        // one model with title "  " trims to length 0 and keeps the button disabled.
        bool originDone = set != null && set.Origin.Complete;
        bool ready = set != null
                     && (batched || set.Model != null && model != null && model.Error == null && _upMeta.Title.Trim().Length > 0)
                     && set.Busy == null
                     && originDone;
        string publishLabel = batched ? Loc.Tr($"{batch} ASSETS VERÖFFENTLICHEN", $"PUBLISH {batch} ASSETS") : Loc.Tr("IM WORKSHOP VERÖFFENTLICHEN", "PUBLISH TO THE WORKSHOP");
        if (Button(new Rect(x + 22, by, w - 44, 54), publishLabel, Btn.Primary, Icon.Upload, ready, 18, true))
        {
            // Publishing is queued through Later. A batch goes to StartBatch, and a single model
            // is published from set.Model.
            if (batched) Later(() => StartBatch(set));
            else Later(() => PublishOne(set, set.Model, false));
        }
        by += 62;
        Label(new Rect(x + 22, by, w - 44, 34), LocalPublishHint(),
            St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
        by += 38;

        if (!ready)
        {
            // The reason text checks the same conditions as ready, in roughly the same order, so
            // the first one that fails is the one named. An incomplete origin lists its missing
            // fields.
            string reason = set == null ? Loc.Tr("Erst eine Quelle wählen.", "Choose a source first.") : set.Busy != null ? set.Busy
                : set.Model == null ? Loc.Tr("Die Quelle enthält kein Modell.", "The source has no model.")
                : !batched && (model == null || model.Error != null) ? Loc.Tr("Das Modell muss sich laden lassen.", "The model has to load.")
                : !batched && _upMeta.Title.Trim().Length == 0 ? Loc.Tr("Ein Titel fehlt noch.", "Still missing a title.")
                : Loc.Tr("Herkunft fehlt noch: ", "Origin still missing: ") + string.Join(", ", origin.Missing());
            Label(new Rect(x + 22, by, w - 44, 20), reason, St(F.Hand, 16, Ws.Muted, TextAnchor.MiddleLeft));
            by += 26;
        }

        by += 14;
        // The box background spans from the original y down to the final position, which is also
        // returned as an absolute y rather than a height.
        BoxEnd("up3", y, by);
        return by;
    }

    private static string LocalPublishHint()
    {
        return Loc.Tr("Speichert in deinem Workshop auf diesem PC. Zum Teilen danach auf der Seite des Inhalts „ONLINE VERÖFFENTLICHEN“ wählen.",
                      "Saves to your Workshop on this PC. To share it, use “PUBLISH ONLINE” on its page afterwards.");
    }

    // Step heading: a numbered chip, then the title.
    private void StepLabel(float x, float y, int n, string text)
    {
        // A radius of 14 on a 28 px chip draws a circle.
        var chip = new Rect(x, y, 28, 28);
        Fill(chip, Ws.Accent, 14);
        Label(chip, n.ToString(), St(F.Title, 15, Ws.Ink, TextAnchor.MiddleCenter));
        Label(new Rect(x + 38, y - 2, 500, 32), text.ToUpperInvariant(), St(F.Title, 19, Ws.Text, TextAnchor.MiddleLeft));
    }
}
