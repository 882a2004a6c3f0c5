/*
 * Publishes imported models to the workshop, edits a published asset's textures, colors and scale,
 * and runs a four-step map creation wizard, all on one panel that shares its navigation state
 * (_section, _page, _history, _scroll). StartBatch fills _upQueue with (set, model) pairs and
 * resets the counters. PublishOne in batch mode records failures in _upQueueErrors instead of
 * showing a message, and FinishBatch turns those errors into one summary. Editing builds an
 * ImportSet with absolute texture paths. DrawAssetTextures and ColorEditor change its sidecar
 * through deferred Later callbacks that bump set.Version. SaveAssetTextures writes asset-relative
 * paths back and refreshes stats and thumbnail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build.Models;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    // ---- publishing + test ride -------------------------------------------------------------------------------------

    private void PublishOne(ImportSet set, string model, bool batch)
    {
        // A null set or model returns silently, with no message and no error entry.
        if (set == null || model == null) return;

        ModelSidecar side;
        if (model == set.Model && set.AutoFor == set.Model) side = set.Sidecar; // hand-tuned for exactly this file
        else
        {
            // Only the scale carries over; materials are matched again against the set's textures
            // for this particular model.
            side = new ModelSidecar { Scale = set.Sidecar?.Scale };
            var warns = new List<string>();
            // Probe loads the model into a temporary GameObject so AutoMatch can read its
            // materials. A failure adds "file: message" to the batch error list and skips
            // publishing, even outside batch mode. The finally block destroys the probe on both
            // paths.
            GameObject probe = null; try { probe = WorkshopAssets.Probe(model, null, set.SearchRoots, warns, null); WorkshopAssets.AutoMatch(probe, model, set.Textures, side); }
            catch (Exception e) { _upQueueErrors.Add(Path.GetFileName(model) + ": " + e.Message); return; }
            finally { if (probe != null) UnityEngine.Object.Destroy(probe); }
        }

        // In a batch, the single metadata card can't name every model, so each title comes from
        // Pretty applied to the file name without its extension.
        string title = batch ? Pretty(Path.GetFileNameWithoutExtension(model)) : _upMeta.Title;
        var item = WorkshopAssets.Publish(set, model, title, _upMeta.Description, _upMeta.Category, _upMeta.TagList, _upSubscribe, side, set.Origin, !batch, out var why);
        // A null item means the publish failed and why holds the reason. Batch failures are kept
        // for FinishBatch's summary, while a single publish reports at once as an error.
        if (item == null) { if (batch) _upQueueErrors.Add(Path.GetFileName(model) + ": " + why); else Say(Loc.Tr("Hochladen fehlgeschlagen: ", "Upload failed: ") + why, true); return; }
        // Every published item, batch or not, gets a thumbnail render queued.
        _thumbQueue.Enqueue(item);
        // Batch mode stops here; set cleanup and navigation happen once, in FinishBatch.
        if (batch) return;

        set.Batch.Remove(model); // only what made it; skipped ones stay queued for a retry
        // The set leaves the upload list only when each of its models is known to the workshop, so
        // a partly published set stays selectable.
        if (set.Models.All(WorkshopAssets.Known)) _upSets.Remove(set);
        // Pops the page that led to the upload form, then lands on the new item's detail page.
        if (_history.Count > 0) _history.Pop();
        _section = Section.Assets; _page = Page.Detail; _asset = item; _map = null; _scroll = Vector2.zero;
        Say(Loc.Tr("„" + item.Title + "“ ist im Workshop" + (item.Subscribed ? " und abonniert." : "."), "“" + item.Title + "” is in the workshop" + (item.Subscribed ? " and subscribed." : ".")), false);
    }

    /// <summary>
    /// Null items are ignored.
    /// </summary>
    internal void QueueThumb(WorkshopAssets.Item item) { if (item != null) _thumbQueue.Enqueue(item); }

    /// <summary>Queue the checked models of a set so they are published one after another.</summary>
    private void StartBatch(ImportSet set)
    {
        // A new batch discards any earlier queue and error list.
        _upQueue.Clear(); _upQueueErrors.Clear();
        // Order follows set.Models, not the order boxes were checked; unchecked models are left
        // out, and with nothing checked the total is 0.
        foreach (var m in set.Models.Where(set.Batch.Contains)) _upQueue.Enqueue((set, m));
        // _upQueueDone starts at 0 and is what DrawBatchProgress divides by _upQueueTotal.
        _upQueueTotal = _upQueue.Count; _upQueueDone = 0;
    }

    private void FinishBatch()
    {
        // Counts one error per skipped model, e.g. 10 queued with 3 errors reports 7 uploaded.
        int ok = _upQueueTotal - _upQueueErrors.Count;
        // A set stays listed until everything in it is IN the workshop. If the cable dies midway, the operator still has
        // a control to retry with – “0 loaded” is otherwise a dead end, there is nothing to select and nothing to upload.
        if (_upSet != null)
        {
            // The checks are cleared even for failed models; only the set itself stays listed
            // while any model is still unknown.
            _upSet.Batch.Clear();
            if (_upSet.Models.All(WorkshopAssets.Known)) _upSets.Remove(_upSet);
        }
        // The message is flagged as an error only when nothing succeeded. At most three error
        // texts are joined, e.g. 5 skipped shows the first three.
        Say(_upQueueErrors.Count == 0 ? Loc.Tr($"{ok} Assets hochgeladen – Vorschaubilder entstehen gerade.", $"{ok} assets uploaded – thumbnails are being rendered.")
          : Loc.Tr($"{ok} hochgeladen, {_upQueueErrors.Count} übersprungen: ", $"{ok} uploaded, {_upQueueErrors.Count} skipped: ") + string.Join("; ", _upQueueErrors.Take(3)), _upQueueErrors.Count > 0 && ok == 0);
        _upQueueTotal = 0; _upQueueDone = 0;
        // The whole history is cleared and the panel lands on the Mine section's asset tab.
        _history.Clear(); _section = Section.Mine; _mineTab = MineTab.Assets; _page = Page.Home; _scroll = Vector2.zero;
    }

    /// <summary>
    /// Draws a 200-px block and returns y advanced by 220 for whatever follows.
    /// </summary>
    private float DrawBatchProgress(float x, float y, float w)
    {
        Fill(new Rect(x, y, w, 200f), Ws.Panel, 14f);
        Label(new Rect(x, y + 30f, w, 40f), Loc.Tr("LADE HOCH …", "UPLOADING …"), St(F.Title, TrashPerPage, Ws.Text, TextAnchor.MiddleCenter));
        var bar = new Rect(x + 60f, y + 96f, w - 120f, 14f);
        Fill(bar, Ws.Inset, 7f);
        // With nothing queued the fraction is 0 instead of a division by zero.
        float p = _upQueueTotal > 0 ? _upQueueDone / (float)_upQueueTotal : 0f;
        // The fill never drops below 14 px so the rounded bar stays visible at 0%, e.g. 3 of 12 on
        // a 600-px bar fills 150 px.
        Fill(new Rect(bar.x, bar.y, Mathf.Max(14f, bar.width * p), bar.height), Ws.Accent, 7f);
        Label(new Rect(x, y + 120f, w, 24f), $"{_upQueueDone} / {_upQueueTotal}", St(F.Hand, PerPage, Ws.Accent, TextAnchor.MiddleCenter));
        if (_upQueueErrors.Count > 0) Label(new Rect(x, y + 150f, w, 20f), Loc.Tr($"{_upQueueErrors.Count} übersprungen", $"{_upQueueErrors.Count} skipped"), St(F.Body, 12, Ws.Red, TextAnchor.MiddleCenter));
        return y + 220f;
    }

    // ---- asset textures + scale -------------------------------------------------------------------------------------

    /// <summary>Opens the texture and scale editor for the asset currently shown.</summary>
    internal void AssetTexturesForBridge() { if (_asset != null) OpenAssetTextures(_asset); }

    /// <summary>
    /// Builds a one-model ImportSet over the asset's own folder so the import texture editor can
    /// work on a published asset.
    /// </summary>
    private void OpenAssetTextures(WorkshopAssets.Item a)
    {
        // Needs a model file; without one nothing opens and no history is pushed.
        if (a == null || a.File == null) return;
        PushHistory();
        var set = new ImportSet
        {
            Kind = "asset", Source = a.Dir, Root = a.Dir, Name = a.Title, Model = a.File,
        };
        set.Models.Add(a.File);
        // Texture candidates for the picker come from the asset folder.
        set.Textures.AddRange(TextureResolver.Files(a.Dir, 4));
        // Picker sources are stored model-relative; the editor works with absolute paths.
        var side = ModelSidecar.Load(a.File) ?? new ModelSidecar();
        // Abs leaves empty and already rooted paths alone.
        foreach (var m in side.Materials) { m.BaseMap = Abs(a.Dir, m.BaseMap); m.NormalMap = Abs(a.Dir, m.NormalMap); m.EmissionMap = Abs(a.Dir, m.EmissionMap); }
        set.Sidecar = side;
        // AutoFor equal to Model marks the sidecar as made for this exact file, the same test
        // PublishOne applies.
        set.AutoFor = a.File;
        // Version starts at 1; every deferred edit increments it.
        set.Version = 1;
        _assetEdit = set; _upEditMat = null; _asset = a; _page = Page.EditTextures; _scroll = Vector2.zero;
    }

    /// <summary>
    /// E.g. dir "C:/a/crate" and rel "tex/wood.png" give "C:/a/crate/tex/wood.png"; null or "" come
    /// back unchanged.
    /// </summary>
    private static string Abs(string dir, string rel) =>
        string.IsNullOrEmpty(rel) || Path.IsPathRooted(rel) ? rel : Path.GetFullPath(Path.Combine(dir, rel));

    private float DrawAssetTextures(float x, float y, float w)
    {
        var set = _assetEdit;
        // If the held set belongs to another model, the editor is rebuilt for the current asset.
        // If nothing can be opened, no height is used and y returns unchanged.
        if (set == null || _asset == null || set.Model != _asset.File) { OpenAssetTextures(_asset); if (_assetEdit == null) return y; set = _assetEdit; }
        Label(new Rect(x, y, w, 44f), Loc.Tr("TEXTUREN & MASSSTAB", "TEXTURES & SCALE"), St(F.Title, 32, Ws.Text));
        Label(new Rect(x, y + 44f, w, 22f), TerminalText.Esc(_asset.Title) + "  ·  " + Loc.Tr("Änderungen gelten überall, wo das Asset benutzt wird (nach „Neu laden“ im Editor).", "Changes apply wherever the asset is used (after “Reload” in the editor)."), St(F.Body, 14, Ws.Muted));
        y += 84f;

        float vw = Mathf.Min(w, 1100f);
        // The viewer is 16:9 and at most 1100 wide, e.g. 1100 wide gives 619 tall.
        var box = new Rect(x, y, vw, Mathf.Round(vw * 9f / 16f));
        // While the scale is dragged, the viewer gets the drag value over the saved scale, with a
        // missing scale counting as 1. For example, a drag value of 2 over a saved 0.5 previews at
        // 4x; otherwise the factor is 1.
        var model = ViewerBlock(box, set.Model, null, set, _upScaleDrag.HasValue ? _upScaleDrag.Value / set.Sidecar.Scale.GetValueOrDefault(1f) : 1f);
        y = box.yMax + 12f;
        // Stats, the scale row and the texture panel appear only for a model that loaded without
        // error.
        if (model != null && model.Error == null)
        {
            Label(new Rect(x, y, vw, 20f), $"{SizeText(model.Bounds.size)}  ·  {VertText(model.Vertices)}  ·  {model.Materials} {Loc.Tr("Materialien", "materials")}", St(F.Body, 13, Ws.Muted));
            y += 28f;

            y += ScaleRow(x, y, vw, set, model);
            // Duplicate warnings collapse, and at most four are listed.
            foreach (var w2 in model.Warnings.Distinct().Take(4)) { Label(new Rect(x, y, vw, Gap), "• " + TerminalText.Esc(w2), St(F.Body, 12, Ws.Accent)); y += 20f; }
            y += Gap;
            y += DrawTexturePanel(x, y, vw, set, model) + 20f;
        }

        // Save is enabled only for a loaded model. The shown asset is captured now, so the
        // deferred save targets the asset visible at click time.
        if (Button(new Rect(x, y, 220f, 46f), Loc.Tr("Speichern", "Save"), Btn.Primary, Icon.Check, model != null && model.Error == null, 15)) { var item = _asset; Later(() => SaveAssetTextures(item, set)); }
        // Cancel drops the edited set; nothing on disk has changed yet.
        if (Button(new Rect(x + 232f, y, 150f, 46f), Loc.Tr("Abbrechen", "Cancel"), Btn.Ghost)) { _assetEdit = null; Back(); }
        return y + 60f;
    }

    /// <summary>
    /// Any exception shows its message and is logged, and the editor stays open with its edits.
    /// </summary>
    private void SaveAssetTextures(WorkshopAssets.Item a, ImportSet set)
    {
        try
        {
            // External textures are copied INTO the asset folder so they follow the asset (and its publish) around.
            // Asset-relative paths, not map-root-relative ones.
            string texDir = Path.Combine(a.Dir, "textures", a.Id);
            // Returns the path relative to the asset folder with forward slashes. A path outside
            // the folder is first copied into texDir, and an existing copy of the same name is
            // kept, not overwritten. E.g. folder "C:/a" and "D:/x/wood.png" yield
            // "textures/ID/wood.png".
            string RelOrCopy(string path)
            {
                if (string.IsNullOrEmpty(path)) return path;
                // The trailing separator is trimmed so the prefix test below adds exactly one.
                string full = Path.GetFullPath(path), dir = Path.GetFullPath(a.Dir).TrimEnd('\\', '/');
                // Comparing with a separator appended keeps a sibling like "C:/a2" from counting
                // as inside "C:/a".
                if (!full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(texDir);
                    string copy = Path.Combine(texDir, Path.GetFileName(full));
                    if (!File.Exists(copy)) File.Copy(full, copy);
                    full = copy;
                }
                return full.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/');
            }
            // A clone is changed, so the editor's absolute paths in set.Sidecar survive if the
            // save throws midway.
            var side = set.Sidecar.Clone();
            foreach (var m in side.Materials) { m.BaseMap = RelOrCopy(m.BaseMap); m.NormalMap = RelOrCopy(m.NormalMap); m.EmissionMap = RelOrCopy(m.EmissionMap); }
            // A slot nobody touched holds nothing but its NAME (the editor lists every material) – those are not written.
            side.Materials.RemoveAll(m => m.BaseMap == null && m.NormalMap == null && m.EmissionMap == null && m.Color == null
                && !m.Smoothness.HasValue && !m.NoTexture.HasValue);
            string mine = ModelSidecar.PathFor(a.File);
            // An empty sidecar deletes any existing file instead of writing an empty one.
            if (side.Empty)
            {
                if (File.Exists(mine)) File.Delete(mine);
            }
            else side.Save(a.File);
            string src = a.File;

            var opt = WorkshopAssets.Optimize(a);
            // An optimize failure is only logged; the save carries on.
            if (opt.Error != null) Plugin.Log.LogWarning($"[Forge] Asset '{a.Id}' nach dem Speichern nicht optimiert: {opt.Error}");
            // Both the path from before Optimize and a.File afterwards are forgotten by Viewer,
            // which covers the case where they differ.
            Viewer.Forget(src);
            var probe = new List<string>();
            // The saved model is probed again to recompute its stats.
            var go = WorkshopAssets.Probe(a.File, null, null, probe, null);
            // any stays true until the first corner seeds the bounds; with no mesh at all the
            // bounds stay default, size zero.
            var bounds = default(Bounds); bool any = true; int verts = 0, tris = 0;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                verts += mf.sharedMesh.vertexCount;
                // Triangles are counted as index count / 3 per submesh.
                for (int s = 0; s < mf.sharedMesh.subMeshCount; s++) tris += (int)(mf.sharedMesh.GetIndexCount(s) / 3);
                var b = mf.sharedMesh.bounds;
                // Each mesh's 8 bounding corners go mesh space → world → root-local space, so the
                // bounds are in the model's own frame. The bits of c choose min or max per axis,
                // e.g. c=5 (101) gives max.x, min.y, max.z.
                for (int c = 0; c < 8; c++)
                {
                    var p = new Vector3((c & 1) == 0 ? b.min.x : b.max.x, (c & 2) == 0 ? b.min.y : b.max.y, (c & 4) == 0 ? b.min.z : b.max.z);
                    var lp = go.transform.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (any) { bounds = new Bounds(lp, Vector3.zero); any = false; } else bounds.Encapsulate(lp);
                }
            }
            int mats = LorviNex.Build.Models.ModelSidecar.MaterialsOf(go).Count;
            UnityEngine.Object.Destroy(go);

            WorkshopAssets.SetStats(a, verts, tris, mats, bounds.size);
            WorkshopAssets.SaveMeta(a);
            // Only subscribed assets mark the library for reload.
            if (a.Subscribed) WorkshopAssets.LibraryDirty = true;
            Viewer.Forget(a.File);
            RenderThumb(a, false);
            // Pops the history entry that OpenAssetTextures pushed.
            _assetEdit = null; _page = Page.Detail; if (_history.Count > 0) _history.Pop(); _scroll = Vector2.zero;
            Say(Loc.Tr("Texturen und Maßstab gespeichert.", "Textures and scale saved."), false);
        }
        catch (Exception e) { Say(Loc.Tr("Speichern fehlgeschlagen: ", "Couldn’t save: ") + e.Message, true); Plugin.Log.LogError("[Forge] Asset-Texturen: " + e); }
    }

    /// <summary>
    /// Draws an HSV picker for material m and returns the height it used. The _cp fields hold the
    /// picker state for one material name at a time. Drags preview straight on the material, and
    /// sidecar writes are deferred through Later.
    /// </summary>
    private float ColorEditor(float x, float y, float w, ImportSet set, Material m)
    {
        float rowStart = y;
        var mat = set.Sidecar.Find(m.name);
        // Switching to another material rereads its base color and resets the drag.
        if (_cpFor != m.name)
        {
            _cpFor = m.name;
            var c = m.GetColor("_BaseColor"); c.a = 1f; // the picker is for the visible tint; alpha is not meaningful in the color bank
            _cpOrig = c; Color.RGBToHSV(c, out _cpH, out _cpS, out _cpV); _cpHex = "#" + ColorUtility.ToHtmlStringRGB(c); _cpDrag = 0;
        }

        var col = Color.HSVToRGB(_cpH, _cpS, _cpV);
        // The square is at most 170 px, or 40% of the width when that is smaller.
        float sq = Mathf.Min(170f, w * 0.4f);
        var sv = new Rect(x, y, sq, sq);
        var hue = new Rect(sv.xMax + 10f, y, 20f, sq);
        // The hue strip is built once: 64 px from hue 0 at the bottom to 1 at the top.
        if (_cpHueTex == null)
        {
            _cpHueTex = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "pmf_cp_hue" };
            for (int hy = 0; hy < 64; hy++) _cpHueTex.SetPixel(0, hy, Color.HSVToRGB(hy / 63f, 1f, 1f));
            _cpHueTex.Apply();
        }
        // A hue change above 0.002 triggers the rebuild.
        if (_cpSvTex == null || Mathf.Abs(_cpSvHue - _cpH) > 0.002f)
        {
            if (_cpSvTex == null) _cpSvTex = new Texture2D(48, 48, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "pmf_cp_sv" };
            // Repainting the 48x48 per frame is pure waste, so rebuild only when the hue actually moved.
            for (int yy = 0; yy < 48; yy++) for (int xx = 0; xx < 48; xx++) _cpSvTex.SetPixel(xx, yy, Color.HSVToRGB(_cpH, xx / 47f, yy / 47f));
            _cpSvTex.Apply();
            _cpSvHue = _cpH;
        }
        // Textures are drawn only on repaint events.
        if (Repaint) { GUI.DrawTexture(sv, _cpSvTex, ScaleMode.StretchToFill, false, 0, Color.white, 0, 6); GUI.DrawTexture(hue, _cpHueTex, ScaleMode.StretchToFill, false, 0, Color.white, 0, 4); }
        Stroke(sv, Ws.Line, 1f, 6f); Stroke(hue, Ws.Line, 1f, 4f);
        // markers
        var mk = new Rect(sv.x + sv.width * _cpS - 7f, sv.yMax - sv.height * _cpV - 7f, 14f, 14f);
        // S runs along x and V upward from the bottom, e.g. S=0.5, V=1 on a 170-px square centres
        // the marker 85 px in, at the top edge.
        Fill(mk, Color.white, 7f); Fill(new Rect(mk.x + 2f, mk.y + 2f, 10f, 10f), col, 5f);
        // The hue marker uses the same bottom-up mapping as the strip.
        Fill(new Rect(hue.x - 3f, hue.yMax - hue.height * _cpH - 2f, hue.width + 6f, 4f), Color.white, 2f);

        var e = Event.current; bool changed = false;
        // All picker input is ignored while _lockInput is set.
        if (!_lockInput)
        {
            // A left press in the square starts drag 1; a press in the hue strip, widened 4 px
            // each side, starts drag 2.
            if (e.type == EventType.MouseDown && e.button == 0 && Hot(sv)) _cpDrag = 1;
            else if (e.type == EventType.MouseDown && e.button == 0 && Hot(new Rect(hue.x - 4f, hue.y, hue.width + 8f, hue.height))) _cpDrag = 2;
            if (_cpDrag != 0 && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
            {
                var p = e.mousePosition;
                if (_cpDrag == 1) { _cpS = Mathf.Clamp01((p.x - sv.x) / sv.width); _cpV = Mathf.Clamp01((sv.yMax - p.y) / sv.height); }
                else _cpH = Mathf.Clamp01((hue.yMax - p.y) / hue.height);
                col = Color.HSVToRGB(_cpH, _cpS, _cpV);
                // Live preview straight on the material; the sidecar write waits for the mouse up.
                m.SetColor("_BaseColor", new Color(col.r, col.g, col.b, m.GetColor("_BaseColor").a));
                _cpHex = "#" + ColorUtility.ToHtmlStringRGB(col); GUIUtility.keyboardControl = 0; e.Use(); // Use() – no framework fallback clicks through the drag into the file list
            }
            // rawType lets a release outside the control still end the drag, and the release sets
            // changed so the sidecar is written once, not per frame.
            if (_cpDrag != 0 && e.rawType == EventType.MouseUp) { _cpDrag = 0; changed = true; }
        }

        float rx = hue.xMax + Gap, rw = x + w - rx;
        // current-vs-new swatch
        var sw = new Rect(rx, y, 44f, 44f);
        Fill(sw, _cpOrig, 6f);
        Fill(new Rect(rx + 44f, y, 44f, 44f), col, 6f);
        Label(new Rect(rx, y + 46f, 44f, 14f), Loc.Tr("vorher", "before"), St(F.Body, 10, Ws.Faint, TextAnchor.MiddleCenter));
        Label(new Rect(rx + 44f, y + 46f, 44f, 14f), Loc.Tr("neu", "new"), St(F.Body, 10, Ws.Faint, TextAnchor.MiddleCenter));

        var typed = Field(new Rect(rx + 100f, y + 7f, Mathf.Min(120f, rw - 100f), 30f), _cpHex, "cp_hex", "#RRGGBB");
        // The typed text is kept even when invalid, and only a 7-character #RRGGBB that parses is
        // applied. E.g. "ff8800" becomes "#ff8800", while "#fff" is ignored.
        if (typed != _cpHex)
        {
            _cpHex = typed;
            var t = typed.Trim(); if (!t.StartsWith('#')) t = "#" + t;
            if (t.Length == 7 && ColorUtility.TryParseHtmlString(t, out var parsed)) { Color.RGBToHSV(parsed, out _cpH, out _cpS, out _cpV); col = parsed; changed = true; }
        }

        // preset bank
        float py = y + 66f, cell = 28f; int cols = Mathf.Max(4, Mathf.FloorToInt((rw + 6f) / cell));
        // At least 4 columns; e.g. rw 190 gives floor(196 / 28) = 7.
        for (int i = 0; i < CpPresets.Length; i++)
        {
            var rs = new Rect(rx + (i % cols) * cell, py + (i / cols) * cell, 22f, 22f);
            Fill(rs, CpPresets[i], 5f);
            if (Hot(rs)) Stroke(rs, Ws.Text, 1.5f, 5f);
            if (Click(rs)) { Color.RGBToHSV(CpPresets[i], out _cpH, out _cpS, out _cpV); col = CpPresets[i]; _cpHex = "#" + ColorUtility.ToHtmlStringRGB(col); changed = true; }
        }
        // Rows round up, e.g. 16 presets in 7 columns take 3 rows, 84 px plus 6.
        py += Mathf.Ceil(CpPresets.Length / (float)cols) * cell + 6f;

        // Original is enabled only when the sidecar holds a color. It clears that color, and the
        // null _cpFor makes the picker reread the material next frame.
        if (Button(new Rect(rx, py, Mathf.Min(160f, rw), 30f), Loc.Tr("Original", "Original"), Btn.Ghost, Icon.Rotate, mat?.Color != null, 12)) { string name = m.name; Later(() => { set.Sidecar.Get(name).Color = null; _cpFor = null; set.Version++; }); }
        py += 36f;

        // The hex string, not the float color, goes to the sidecar, and the version bump marks the
        // set as changed.
        if (changed) { string name = m.name; string hex = "#" + ColorUtility.ToHtmlStringRGB(col); Later(() => { set.Sidecar.Get(name).Color = hex; set.Version++; }); }

        // The height is the taller of the square and the right-hand column, plus 4.
        return Mathf.Max(sq, py - y) + 4f + (y - rowStart);
    }

    // ---- map wizard ------------------------------------------------------------------------------------------------

    private string[] WizardSteps => new[]
    {
        Loc.Tr("Art", "Kind"),
        _planKind == MapKind.Biome ? Loc.Tr("Größe", "Size") : Loc.Tr("Route", "Route"),
        Loc.Tr("Angaben", "Details"),
        Loc.Tr("Los geht’s", "Ready"),
    };

    /// <summary>Start a fresh, as-simple-as-possible map: one default single level on the Shore, the card pre-filled
    /// with the player’s name, the first page is the kind pick.</summary>
    private void StartWizard()
    {
        // History is pushed only when entering from another page, so restarting inside the wizard
        // adds no entry.
        if (_page != Page.Wizard) PushHistory();
        _plan = new PeakMap { Title = "", Author = WorkshopLibrary.Name };
        EnsurePlan(_plan);
        _planKind = MapKind.Single;
        ApplySingle("Shore", "all");
        // Cleared after ApplySingle so the default level doesn't start the plan as modified.
        _planDirty = false;
        _wzKindChosen = false;
        _wzMeta = new MetaDraft { Author = WorkshopLibrary.Name };
        _wzBiomeSize = "S";
        _wzStep = 0;
        _section = Section.Maps; _page = Page.Wizard; _map = null; _asset = null; _scroll = Vector2.zero;
        GUIUtility.keyboardControl = 0;
    }

    /// <summary>Whether step N may be left behind. Only step 2 needs something – a title; the other steps may be
    /// skipped.</summary>
    private bool WizardStepValid(int step) => step != 2 || (_wzMeta != null && _wzMeta.Title.Trim().Length > 0);
    /// <summary>
    /// Deferred and clamped to 0..3, e.g. WizardGo(4) lands on 3.
    /// </summary>
    private void WizardGo(int step) => Later(() => { _wzStep = Mathf.Clamp(step, 0, 3); _scroll = Vector2.zero; GUIUtility.keyboardControl = 0; });

    private void DrawWizard(Rect r)
    {
        // If the page was somehow reached without the plan having been created, the draw starts one instead of
        // crashing the whole panel.
        if (_plan == null || _wzMeta == null) StartWizard();
        // Layout: an 86-px stepper on top, a 76-px footer at the bottom, and the scrolling step
        // area between them.
        float footH = 76f;
        var stepper = new Rect(r.x, r.y, r.width, 86f);
        DrawStepper(stepper);

        var area = new Rect(r.x, stepper.yMax, r.width, r.height - stepper.height - footH);
        // PlanEditor returns a height, so y is added to it; the other step drawers already return
        // an absolute y.
        Scrolled(area, "wizard/" + _wzStep, (x, y, w) => _wzStep switch
        {
            0 => WizardKind(x, y, w),
            1 => _planKind == MapKind.Biome ? WizardBiome(x, y, w) : y + PlanEditor(x, y, w),
            2 => WizardDetails(x, y, w),
            _ => WizardSummary(x, y, w),
        });

        // footer: Back / Cancel on the left, Next / publish on the right
        var foot = new Rect(r.x, r.yMax - footH, r.width, footH);
        if (Repaint) GUI.DrawTexture(foot, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ws.Header, Vector4.zero, new Vector4(0, 0, 16, 16));
        Fill(new Rect(foot.x, foot.y, foot.width, 1f), Ws.LineSoft);

        if (Button(new Rect(foot.x + 26f, foot.y + 16f, 140f, 44f), Loc.Tr("Abbrechen", "Cancel"), Btn.Ghost))
        {
            // Cancel drops the plan and draft; drawing the wizard page again would start a fresh
            // one.
            _plan = null; _wzMeta = null; Back();
        }

        string hint = _wzStep == 0 ? Loc.Tr("Wähle, was du bauen möchtest.", "Choose what you want to build.")
            : _wzStep == 1 && _planKind == MapKind.Biome ? Loc.Tr("Mit S anfangen – größer geht später jederzeit.", "Start with S – you can grow it any time.")
            : _wzStep == 1 ? (_planKind == MapKind.Single ? Loc.Tr("Inselstufe und Biom wählen – „Nackt“ braucht kein Biom.", "Pick island level and biome – “Bare” needs no biome.") : _planKind == MapKind.Ascent ? Loc.Tr("Etappen festlegen – später jederzeit änderbar.", "Set the stages – you can change them any time.") : Loc.Tr("Varianten wählen – oder einfach weiter.", "Pick variants – or just continue."))
            : _wzStep == 2 ? (WizardStepValid(2) ? Loc.Tr("Sieht gut aus!", "Looks good!") : Loc.Tr("Ein Titel fehlt noch.", "Still missing a title."))
            : Loc.Tr("Bereit zum Abheben.", "Ready for take-off.");
        // The hint turns to the accent color while the current step is not valid.
        Label(new Rect(foot.x + 190f, foot.y, foot.width - 760f, footH), hint, St(F.Hand, 19, WizardStepValid(_wzStep) ? Ws.Muted : Ws.Accent));

        float right = foot.xMax - 26f;
        if (_wzStep < 3)
        {
            // Next stays disabled until the step is valid, and pressing it marks the kind as
            // chosen.
            if (Button(new Rect(right - 190f, foot.y + 16f, 190f, 44f), Loc.Tr("Weiter", "Next"), Btn.Primary, Icon.ChevR, WizardStepValid(_wzStep), 16))
            {
                _wzKindChosen = true; WizardGo(_wzStep + 1);
            }
            right -= 200f;
        }
        else
        {
            // The create-and-open button appears only when CanDepart and Workshop both hold;
            // otherwise "Just create" becomes the primary button.
            bool take = CanDepart && Workshop;
            if (take && Button(new Rect(right - 300f, foot.y + 14f, 300f, 48f), Loc.Tr("ERSTELLEN & IM EDITOR ÖFFNEN", "CREATE & OPEN IN EDITOR"), Btn.Primary, Icon.Wrench, true, 16, true))
                Later(() => CreateNewMap(true));
            if (take) right -= 310f;
            if (Button(new Rect(right - 170f, foot.y + 16f, 170f, 44f), Loc.Tr("Nur erstellen", "Just create"), take ? Btn.Secondary : Btn.Primary, Icon.Check, true))
                Later(() => CreateNewMap(false));
            right -= 180f;
        }
        // Back sits left of whatever buttons the right side already used.
        if (_wzStep > 0 && Button(new Rect(right - 130f, foot.y + 16f, 130f, 44f), Loc.Tr("Zurück", "Back"), Btn.Secondary, Icon.ChevL, true))
            WizardGo(_wzStep - 1);
    }
}
