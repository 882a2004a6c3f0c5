/*
 * Draws the model-picker part of the workshop upload page, handles the scale controls and keeps a
 * two-level thumbnail cache for model files. DrawModelList lays out a scrollable list or tile
 * grid, draws only the entries near the visible clip, and hands each one to ModelRow or ModelTile.
 * Those ask ModelThumb for a texture. On a miss, ModelThumb records a request that PumpModelThumbs
 * later renders through the viewer and writes to disk under a content-derived name. State changes
 * from clicks are queued through Later rather than applied while the panel is drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using LorviNex.Editor;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;
using static LorviNex.Editor.EditorUi;
namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Returns the y just below the box. The list height and the clip are computed here, but
        /// the scroll content height comes from the previous call's _upListContentH, so a change in
        /// entry count takes one frame to reach the scroll range.
        /// </summary>
        private float DrawModelList(float x, float y, float w, ImportSet set)
        {
            float top = y;
            BoxBg("upmodels", x, y, w);
            y += 16f;
            float ix = x + 16f, iw = w - 32f;
            Caps(new Rect(ix, y + 4, iw - 200, 16), Loc.Tr($"Modelle ({set.Models.Count})", $"Models ({set.Models.Count})"));
            if (IconButton(new Rect(ix + iw - 64, y - 2, 30, 28), Icon.List, Btn.Ghost, !_upTiles)) Later(() => _upTiles = false);
            if (IconButton(new Rect(ix + iw - 30, y - 2, 30, 28), Icon.Tiles, Btn.Ghost, _upTiles)) Later(() => _upTiles = true);
            if (Button(new Rect(ix + iw - 196, y - 2, 60, 28), Loc.Tr("Alle", "All"), Btn.Ghost)) Later(() =>
            {
                // Selects only the models that pass the current filter and skips collision meshes,
                // so hidden or collision entries are never added by this button.
                foreach (var m in Filtered(set)) if (!ImportSet.IsCollision(m)) set.Batch.Add(m);
            });
            if (Button(new Rect(ix + iw - 134, y - 2, 66, 28), Loc.Tr("Keine", "None"), Btn.Ghost)) Later(() => set.Batch.Clear());
            y += 32f;
            // The filter field appears only once there are more than eight models. A filter typed
            // earlier still applies after the list shrinks to eight or fewer.
            if (set.Models.Count > 8)
            {
                _upModelFilter = Field(new Rect(ix, y, iw, 32f), _upModelFilter, "up_mfilter", Loc.Tr("Modelle filtern …", "Filter models …"), Icon.Search);
                y += 40f;
            }
            if (set.Batch.Count > 0)
            {
                Label(new Rect(ix, y, iw, Gap), Loc.Tr($"{set.Batch.Count} angekreuzt – unten gemeinsam hochladen", $"{set.Batch.Count} checked – upload them together below"), St(F.Hand, 15, Ws.Accent));
                y += 22f;
            }
            var shown = Filtered(set).ToList();
            const float cell = 104f;
            // Sized from all models, not the filtered ones. Three models in list mode give 102,
            // which is raised to the 160 minimum. Thirty models as tiles give 1200, which is
            // capped at 620.
            float listH = Mathf.Clamp(set.Models.Count * (_upTiles ? 40f : 34f), 160f, 620f);
            var list = new Rect(ix - 6, y, iw + 12, listH);
            Fill(list, Ws.Inset, 10);
            // The enclosing clip is saved here and restored in the finally block, so an exception
            // while drawing an entry cannot leave the scroll view open or the clip narrowed.
            var outer = _clip; var outerOn = _clipOn;
            _upListScroll = GUI.BeginScrollView(list, _upListScroll, new Rect(0, 0, list.width - 14, Mathf.Max(_upListContentH, list.height)), false, false, GUIStyle.none, GUIStyle.none);
            var vis = new Rect(0, _upListScroll.y, list.width, list.height);
            // Maps the outer clip into the scroll view's content coordinates by subtracting the
            // list origin and adding the scroll offset. It then intersects that with the visible
            // window, and the width and height are floored at zero when the two do not overlap.
            if (outerOn) { var map = new Rect(outer.x - list.x + _upListScroll.x, outer.y - list.y + _upListScroll.y, outer.width, outer.height); var on = Mathf.Max(vis.xMin, map.xMin); var oy = Mathf.Max(vis.yMin, map.yMin); var ox = Mathf.Min(vis.xMax, map.xMax); var oyb = Mathf.Min(vis.yMax, map.yMax); vis = new Rect(on, oy, Mathf.Max(0, ox - on), Mathf.Max(0, oyb - oy)); }
            _clip = vis; _clipOn = true;
            float iw2 = list.width - 18f;
            float cy = 6f;
            try
            {
                if (_upTiles)
                {
                    // Each tile takes a 104 px cell plus an 8 px gap. With iw2 = 440 there are
                    // floor(448/112) = 4 columns, tw = (440 - 24)/4 = 104 and rowH = 104*0.75 + 34
                    // = 112.
                    int cols = Mathf.Max(1, Mathf.FloorToInt((iw2 + 8f) / (cell + 8f)));
                    float tw = (iw2 - 8f * (cols - 1)) / cols, rowH = tw * 0.75f + 34f;
                    for (int i = 0; i < shown.Count; i++)
                    {
                        var tile = new Rect(6 + i % cols * (tw + 8f), cy + i / cols * (rowH + 8f), tw, rowH);
                        // Entries more than 40 px outside the clip are skipped, so long lists only
                        // draw and request thumbnails for what is near the view.
                        if (tile.yMax < _clip.y - 40 || tile.y > _clip.yMax + 40) continue;
                        ModelTile(tile, set, shown[i]);
                    }
                    // Adds height for whole rows using a ceiling division. Seven entries in four
                    // columns take two rows.
                    cy += ((shown.Count + cols - 1) / cols) * (rowH + 8f);
                }
                else
                {
                    for (int i = 0; i < shown.Count; i++)
                    {
                        var row = new Rect(4, cy + i * 36f, iw2, 34f);
                        if (row.yMax < _clip.y - 40 || row.y > _clip.yMax + 40) continue;
                        ModelRow(row, set, shown[i]);
                    }
                    cy += shown.Count * 36f;
                }
                if (shown.Count == 0) { Label(new Rect(8, cy, iw2, 22), Loc.Tr("Kein Modell passt zum Filter.", "No model matches the filter."), SSmall); cy += 26; }
            }
            finally { GUI.EndScrollView(); _clip = outer; _clipOn = outerOn; }
            _upListContentH = cy + 6f;
            ScrollBar(list, _upListContentH, ref _upListScroll, "uplist");
            y += listH + 14;
            BoxEnd("upmodels", top, y);
            return y;
        }
        /// <summary>
        /// Draws one grid cell for model path m: a thumbnail, a name cut to 22 characters, and a
        /// checkbox in the top-left corner. Collision models get the faint text colour, and the
        /// current model gets an accent fill and border.
        /// </summary>
        private void ModelTile(Rect r, ImportSet set, string m)
        {
            bool current = m == set.Model, hot = Hot(r), checkedIt = set.Batch.Contains(m), col = ImportSet.IsCollision(m);
            Fill(r, current ? new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.2f) : hot ? Ws.CardHover : Ws.Card, 8);
            var thumbRect = new Rect(r.x + 4, r.y + 4, r.width - 8, (r.width - 8) * 0.75f);
            var tex = ModelThumb(set, m);
            Fill(thumbRect, Ws.Studio, 6);
            // DrawTexture runs only in the repaint pass. With no texture yet, the placeholder icon
            // shows whether rendering failed or is still pending.
            if (tex != null && Repaint) GUI.DrawTexture(thumbRect, tex, ScaleMode.ScaleAndCrop, false, 0, Color.white, 0, 6);
            else if (tex == null) IconAt(new Rect(thumbRect.center.x - 14, thumbRect.center.y - 14, 28, 28), _modelThumbFailed.Contains(m) ? Icon.Upload : Icon.Globe, new Color(1, 1, 1, 0.18f));
            if (current) Stroke(r, Ws.Accent, 2, 8);
            string name = Path.GetFileNameWithoutExtension(m);
            Label(new Rect(r.x + 5, thumbRect.yMax + 3, r.width - 10, 26), TerminalText.Esc(Clip(name, 22)), St(F.Body, 10, col ? Ws.Faint : current ? Ws.Text : Ws.Muted, TextAnchor.UpperCenter, wrap: true));
            var check = new Rect(r.x + 7, r.y + 7, 18, 18);
            Fill(check, checkedIt ? Ws.Accent : new Color(0, 0, 0, 0.55f), 4);
            Stroke(check, checkedIt ? Ws.Accent : new Color(1, 1, 1, 0.5f), 1, 4);
            if (checkedIt) IconAt(new Rect(check.x + 2, check.y + 2, 14, 14), Icon.Check, Ws.Ink);
            // The checkbox hit area is 4 px larger on each side. Returning after a toggle keeps
            // the same click from also reaching the whole-tile click that selects the model.
            if (Click(new Rect(check.x - 4, check.y - 4, check.width + 8, check.height + 8)))
            {
                // Remove returns false when m was not checked, so one call toggles membership in
                // the batch.
                Later(() => { if (!set.Batch.Remove(m)) set.Batch.Add(m); });
                return;
            }
            // Clicking the model that is already current does nothing.
            if (!current && Click(r)) Later(() => SelectModel(set, m));
        }
        /// <summary>
        /// List-mode counterpart of ModelTile. It shows the root-relative path cut to 48 characters
        /// instead of the file name, and has a smaller thumbnail.
        /// </summary>
        private void ModelRow(Rect row, ImportSet set, string m)
        {
            bool current = m == set.Model, hot = Hot(row), checkedIt = set.Batch.Contains(m), col = ImportSet.IsCollision(m);
            if (current) Fill(row, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.16f), 6);
            else if (hot) Fill(row, new Color(1, 1, 1, 0.05f), 6);
            var check = new Rect(row.x + 6, row.y + 9, 16, 16);
            Fill(check, checkedIt ? Ws.Accent : Ws.Button, 4);
            Stroke(check, checkedIt ? Ws.Accent : Ws.Line, 1, 4);
            if (checkedIt) IconAt(new Rect(check.x + 2, check.y + 2, 12, 12), Icon.Check, Ws.Ink);
            var thumb = new Rect(row.x + 30, row.y + 3, 38, 28);
            var tex = ModelThumb(set, m);
            Fill(thumb, Ws.Studio, 4);
            if (tex != null && Repaint) GUI.DrawTexture(thumb, tex, ScaleMode.ScaleAndCrop, false, 0, Color.white, 0, 4);
            Label(new Rect(row.x + 76, row.y, row.width - 80, row.height), TerminalText.Esc(Clip(Rel(set.Root, m), 48)), St(F.Body, 12, col ? Ws.Faint : current ? Ws.Text : Ws.Muted, wrap: false, bold: current));
            // The checkbox hit strip is 26 px wide and covers the full row height, and a click
            // there never selects the row.
            if (Click(new Rect(check.x - 4, row.y, 26, row.height)))
            {
                Later(() => { if (!set.Batch.Remove(m)) set.Batch.Add(m); });
                return;
            }
            if (!current && Click(row)) Later(() => SelectModel(set, m));
        }
        /// <summary>
        /// Looks in the in-memory map first, then the failed set, then the disk cache. The disk
        /// cache is tried at most once per file, because HashSet.Add returns true only the first
        /// time. A miss queues a render request and returns null for this frame.
        /// </summary>
        private Texture2D ModelThumb(ImportSet set, string file)
        {
            if (_modelThumbs.TryGetValue(file, out var t)) return t;
            if (_modelThumbFailed.Contains(file)) return null;
            if (_modelThumbDiskTried.Add(file))
            {
                string png = ThumbCachePath(file);
                if (png != null && File.Exists(png))
                {
                    var disk = new Texture2D(2, 2, TextureFormat.RGB24, false) { hideFlags = HideFlags.HideAndDontSave };
                    // If the PNG cannot be decoded, the texture is destroyed and the file falls
                    // through to a fresh render request.
                    if (ImageConversion.LoadImage(disk, File.ReadAllBytes(png))) { _modelThumbs[file] = disk; return disk; }
                    Object.Destroy(disk);
                }
            }
            // Removes any earlier request for the same file, ignoring case, and appends it at the
            // end. The newest request therefore sits last, which is where PumpModelThumbs takes
            // from, and the oldest is dropped once there are more than 120.
            _modelThumbWanted.RemoveAll(w => string.Equals(w.file, file, StringComparison.OrdinalIgnoreCase));
            _modelThumbWanted.Add((file, set));
            if (_modelThumbWanted.Count > 120) _modelThumbWanted.RemoveAt(0);
            return null;
        }
        /// <summary>
        /// Builds the cache name from the full path, byte length and last-write ticks, hashed with
        /// MD5 into lowercase hex. An edited file therefore maps to a new PNG. Any exception yields
        /// null, which turns off disk caching for that file.
        /// </summary>
        private static string ThumbCachePath(string file)
        {
            try
            {
                var fi = new FileInfo(file);
                string key = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    string hash = BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key))).Replace("-", "").ToLowerInvariant();
                    return Path.Combine(WorkshopAssets.UploadDir, "_vorschau", hash + ".png");
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Starts at most one snapshot per call, and only when the viewer exists and is idle, the
        /// other thumbnail queue is empty and the upload page is open. It serves the most recently
        /// requested file first.
        /// </summary>
        private void PumpModelThumbs()
        {
            if (_modelThumbWanted.Count == 0 || _viewer == null || _viewer.Busy || _thumbQueue.Count > 0 || _page != Page.Upload) return;
            var (file, set) = _modelThumbWanted.Last();
            _modelThumbWanted.RemoveAt(_modelThumbWanted.Count - 1);
            // A file can already be cached if it was rendered after being requested.
            if (_modelThumbs.ContainsKey(file)) return;
            Viewer.Snapshot(file, tex =>
            {
                // A failed render is remembered, so ModelThumb stops requesting the file and the
                // tile shows the failure icon.
                if (tex == null) { _modelThumbFailed.Add(file); return; }
                // Copies the pixels into a texture the panel owns instead of keeping the
                // callback's texture.
                var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false) { hideFlags = HideFlags.HideAndDontSave };
                copy.SetPixels32(tex.GetPixels32());
                copy.Apply();
                _modelThumbs[file] = copy;
                try
                {
                    string png = ThumbCachePath(file);
                    if (png != null) { Directory.CreateDirectory(Path.GetDirectoryName(png) ?? "."); File.WriteAllBytes(png, ImageConversion.EncodeToPNG(copy)); }
                }
                catch { }
            }, 160, 120, set.SearchRoots);
        }
        private IEnumerable<string> Filtered(ImportSet set)
        {
            string f = _upModelFilter.Trim();
            // Matching is a trimmed, case-insensitive substring test on the root-relative path. An
            // empty filter returns the model list itself.
            return f.Length == 0 ? set.Models : set.Models.Where(m => Rel(set.Root, m).IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Strips root and its leading separators and uses forward slashes. Root "C:\m" with
        /// "C:\m\cars\a.fbx" gives "cars/a.fbx". Files outside the root show only their file name.
        /// </summary>
        private static string Rel(string root, string file) =>
            !string.IsNullOrEmpty(root) && file.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? file.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/') : Path.GetFileName(file);
        /// <summary>
        /// Always returns 112 as the height used, whatever is drawn. A scale of exactly 1 is stored
        /// as null, and every commit bumps set.Version so the text fields get re-seeded.
        /// </summary>
        private float ScaleRow(float x, float y, float w, ImportSet set, AssetViewer.Model model)
        {
            float current = set.Sidecar.Scale ?? 1f;
            Label(new Rect(x, y, 90, 30), Loc.Tr("Maßstab", "Scale"), St(F.Body, 13, Ws.Muted, bold: true));
            var labels = ScaleSteps.Select(s => "×" + UiNum(s, "0.##")).ToList();
            // Gives -1 when the current scale is not one of the presets, so no segment is
            // highlighted.
            int at = System.Array.FindIndex(ScaleSteps, s => Mathf.Approximately(s, current));
            int picked = Segmented(new Rect(x + 90, y, Mathf.Min(360, w - 90), 30), labels, at, null);
            if (picked >= 0) { float v = ScaleSteps[picked]; Later(() => { set.Sidecar.Scale = Mathf.Approximately(v, 1f) ? (float?)null : v; set.Version++; }); }
            float longest = model.Bounds.size.magnitude;
            bool isFbx = string.Equals(Path.GetExtension(set.Model ?? ""), ".fbx", StringComparison.OrdinalIgnoreCase);
            // Uses the bounding-box diagonal. Above 300 it suggests ×0.01, below 0.1 ×100 (with an
            // FBX-specific wording), below 0.5 fitting to a height. Otherwise it is shown as in
            // range.
            string size = longest > 300 ? Loc.Tr("sehr groß – eher ×0,01 (Zentimeter)?", "very large – maybe ×0.01 (centimeters)?") : longest < 0.1f ? (isFbx ? Loc.Tr("winzig – FBX in Zentimetern? Eher ×100", "tiny – FBX in centimeters? Maybe ×100") : Loc.Tr("winzig – eher ×100?", "tiny – maybe ×100?")) : longest < 0.5f ? Loc.Tr("klein – unten „Auf Höhe bringen“ nutzen?", "small – use “Fit to height” below?") : Loc.Tr("1 Einheit = 1 Meter · Pfadfinder zum Vergleich", "1 unit = 1 meter · scout for comparison");
            Label(new Rect(x + 100 + Mathf.Min(360, w - 90), y, w - 470, 30), size, St(F.Hand, 15, longest > 300 || longest < 0.5f ? Ws.Accent : Ws.Faint));
            y += 38f;
            float modelH = model.Bounds.size.y;
            string identity = set.Model + "|" + set.Version;
            // The fields are refilled only when the model or version changes and neither field has
            // focus, so text being typed is not overwritten.
            if (_upScaleKey != identity && GuiFocus.Name() != "up_scale_free" && GuiFocus.Name() != "up_scale_h")
            {
                _upScaleKey = identity;
                _upScaleFree = _upScaleFreeShown = UiNum(current, "0.###");
                _upScaleH = _upScaleHShown = UiNum(modelH, "0.##");
            }
            var lab = St(F.Body, 12, Ws.Muted);
            // The slider works in log10 space from -2 to 2, that is ×0.01 to ×100. While dragging,
            // the rounded value is held in _upScaleDrag and committed once the drag ends.
            float v0 = Mathf.Log10(Mathf.Clamp(_upScaleDrag ?? current, 0.01f, 100f));
            Label(new Rect(x, y, 90, 30), Loc.Tr("Regler", "Slider"), lab);
            float tw0 = Mathf.Min(360, w - 200);
            float nv = Slider(new Rect(x + 96, y + 5, tw0 - 12, 20), v0, -2f, 2f, "up_scale_slider");
            bool dragging = _sliderId == "up_scale_slider";
            if (dragging && Mathf.Abs(nv - v0) > 0.0001f) _upScaleDrag = NiceScale(Mathf.Pow(10f, nv));
            Label(new Rect(x + 96 + tw0, y, 120, 30), "×" + UiNum(_upScaleDrag ?? current, "0.###"), St(F.Body, 14, Ws.Accent, bold: true));
            if (!dragging && _upScaleDrag is float f) Later(() => { set.Sidecar.Scale = Mathf.Approximately(f, 1f) ? (float?)null : f; set.Version++; _upScaleKey = null; _upScaleDrag = null; });
            y += 36f;
            Label(new Rect(x, y, 90, 30), Loc.Tr("Frei  ×", "Free  ×"), lab);
            _upScaleFree = Field(new Rect(x + 90, y, 80, 30), _upScaleFree, "up_scale_free", "", Icon.None, 13);
            Label(new Rect(x + 182, y, 132, 30), Loc.Tr("oder auf Höhe (m)", "or fit to height (m)"), lab);
            _upScaleH = Field(new Rect(x + 316, y, 80, 30), _upScaleH, "up_scale_h", "", Icon.None, 13);
            if (Button(new Rect(x + 408, y, 120, 30), Loc.Tr("Übernehmen", "Apply"), Btn.Secondary, Icon.Check))
            {
                // Welcher Weg gültig wurde: die HÖHE in m oder der FREIE Faktor — und beide nur,
                // wenn sie auch gerade verändert worden sind.
                float hM = 0f, free = 0f;
                // Height takes precedence over the free factor. With current 1, model height 0.02
                // m and a target of 1.8 m, the scale becomes 1*1.8/0.02 = 90.
                bool fromH = _upScaleH != _upScaleHShown && TryUiFloat(_upScaleH, out hM) && hM > 0.001f && modelH > 1e-5f;
                bool viaFree = _upScaleFree != _upScaleFreeShown && TryUiFloat(_upScaleFree, out free) && free > 0f;
                float v = fromH ? current * hM / modelH : viaFree ? free : -1f;
                if (v > 0f)
                {
                    v = Mathf.Clamp(v, 0.0001f, 10000f);
                    // Rounds to four significant digits by formatting and parsing back, so
                    // 12.34567 is stored as 12.35.
                    v = float.Parse(v.ToString("G4", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    Later(() => { set.Sidecar.Scale = Mathf.Approximately(v, 1f) ? (float?)null : v; set.Version++; _upScaleKey = null; });
                    // Clearing keyboard focus lets the focus check above re-seed both fields from
                    // the new value.
                    GUIUtility.keyboardControl = 0;
                }
                else Say(Loc.Tr("Eine Zahl größer 0 eintragen (Faktor oder Höhe in Metern).", "Enter a number above 0 (factor or height in meters)."), true);
            }
            return 112f;
        }
        internal void MaterialForBridge(string material, string slot)
        {
            _upEditMat = material;
            // "base", "normal" and "glow" map to 0, 1 and 2, and any other slot name maps to 3.
            _upSlot = slot == "base" ? 0 : slot == "normal" ? 1 : slot == "glow" ? 2 : 3;
            _cpFor = null;
        }
        /// <summary>
        /// Values inside the open range 0.95 to 1.05 snap to 1. Anything else is rounded to two
        /// significant digits, so 0.0347 becomes 0.035 and 23.7 becomes 24.
        /// </summary>
        private static float NiceScale(float v)
        {
            if (v > 0.95f && v < 1.05f) return 1f;
            return float.Parse(v.ToString("G2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
        // Eine Zahl vom Feld: Punkt oder Komma, egal wie geschrieben.
        private static bool TryUiFloat(string s, out float v) =>
            float.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
