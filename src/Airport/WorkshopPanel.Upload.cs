/*
 * Runs the workshop's upload page: it paints cached mountain cover textures, maps biome names to
 * card colours, and keeps the list of import sources in `_upSets` together with the selected
 * `_upSet`. Sources come from the file or folder dialog, a typed path, the bridge call or a rescan
 * of the library. Each one passes through `AddSources`, `AddTextures`, `SelectSet` or
 * `SelectModel`. Those methods reset the set's sidecar to its scale, clear `AutoFor` and bump
 * `Version`, so `DrawUpload` matches textures again once the preview has loaded. `UpdateUpload` is
 * the per-frame pump: it polls the picker and every set, and takes at most one item from each
 * queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build.Models;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // ---------- Abschnitt 1: die Ansicht ----------

        // Das Cover einer Karte. Es steht nur im RAM (HideFlags.HideAndDontSave)
        // und wird pro Bild höchstens zweimal erzeugt, der Rest folgt in den nächsten Bildern.
        private Texture2D Cover(string key, IList<Color> bands)
        {
            // A cached texture is reused. Unity's overloaded `!=` treats a destroyed texture as
            // null, so one that was destroyed elsewhere is painted again.
            if (_covers.TryGetValue(key, out var have) && have != null)
            {
                return have;
            }
            // The build budget is counted per frame. With five new keys in one frame, two get
            // textures and three get null and must ask again next frame, so callers have to cope
            // with a null cover.
            if (Time.frameCount != _coverFrame)
            {
                _coverFrame = Time.frameCount;
                _coverBuilt = 0;
            }
            if (_coverBuilt >= 2)
            {
                return null;
            }
            _coverBuilt++;

            // The cover is a fixed 480×270 (16:9) texture without mipmaps, living only in memory
            // and kept in `_covers`.
            const int W = 480, H = 270;
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false)
            { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            // The buffer is row-major, and Unity's `SetPixels` puts row 0 at the bottom. That is
            // why y grows upward here and why `top` is reached at t = 1.
            var px = new Color[W * H];
            if (bands == null || bands.Count == 0)
            {
                // With no bands, one neutral colour stands in, the same as the unknown-biome
                // colour in `BiomeColor`, so `bands[0]` and `bands[Count-1]` always exist below.
                bands = new[] { new Color(0.60f, 0.55f, 0.50f) };
            }
            // Himmel: oben die Stimmung des Bioms, unten warmer, milchiger Dunst.
            Color top = Color.Lerp(new Color(0.36f, 0.58f, 0.86f), bands[bands.Count - 1], 0.18f);
            // The last band tints the upper sky by 18% and the first band tints the lower haze by
            // 15%.
            Color bot = Color.Lerp(new Color(0.96f, 0.86f, 0.70f), bands[0], 0.15f);
            // The key's hash seeds the sun position and the ridge phases, so each key gets its own
            // stable look within a run.
            int seed = key.GetHashCode();
            for (int y = 0; y < H; y++)
            {
                float t = y / (float)(H - 1);
                // Unity's `SmoothStep(from, to, t)` eases between 0.25 and 1, so even the bottom
                // row is already 25% toward the top colour. At mid-height, t = 0.5 gives 0.625.
                Color sky = Color.Lerp(bot, top, Mathf.SmoothStep(0.25f, 1f, t));
                for (int x = 0; x < W; x++)
                {
                    px[y * W + x] = sky;
                }
            }
            // Eine kleine, warme Sonne mit weichem Schein.
            float sx = 0.72f + ((seed & 0xff) / 255f - 0.5f) * 0.30f;
            float sy = 0.74f;
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // The vertical offset is scaled by H/W so distances are measured in width
                    // units and the glow stays round in pixels; radius 0.09 is about 43 px.
                    Vector2 d = new Vector2(x / (float)W - sx, (y / (float)H - sy) * H / W);
                    // Falloff runs linearly from 1 at the centre to 0 at the rim. `Pow(…, 0.6)`
                    // widens the bright core, and the blend never exceeds 85%, so the sky still
                    // shows through.
                    float sun = Mathf.Clamp01(1f - d.magnitude / 0.09f);
                    if (sun > 0f)
                    {
                        px[y * W + x] = Color.Lerp(px[y * W + x],
                            new Color(1f, 0.95f, 0.80f), Mathf.Pow(sun, 0.6f) * 0.85f);
                    }
                }
            }
            // Die Ketten von hinten (hoch, dunstig) nach vorn (tief, dunkel);
            // die hinteren tragen oberhalb der Schneegrenze Schnee.
            int n = Mathf.Clamp(bands.Count, 1, 6);
            // At most six ridges are drawn, back first (k = 0, depth 0), and every later ridge
            // paints over the earlier ones. That is how nearer ranges hide farther ones.
            for (int k = 0; k < n; k++)
            {
                // Ridges walk the bands from last to first. With four bands and n = 4, k = 0..3
                // picks indices 3, 2, 1, 0. With ten bands and n = 6, k = 1 gives 9 − round(1.8) =
                // 7.
                int ci = bands.Count - 1 - Mathf.RoundToInt(k * (bands.Count - 1f) / Mathf.Max(1, n - 1));
                if (n == 1)
                {
                    ci = 0;
                }
                // Depth runs from 0 at the back to 1 at the front; a lone ridge counts as front.
                float depth = n == 1 ? 1f : k / (n - 1f);
                Color biome = Color.Lerp(bands[ci], top, 0.45f);
                // Back ridges are pulled 45% toward the sky colour for haze. With growing depth
                // they move toward the band darkened to 78%.
                Color col = Color.Lerp(biome, bands[ci] * 0.78f, depth);
                col.a = 1f;
                // Back ridges sit higher (base at 62% of the height) with larger waves (amp 0.22).
                // The front one sits at 28% with amp 0.12.
                float baseY = Mathf.Lerp(0.62f, 0.28f, depth);
                float amp = Mathf.Lerp(0.22f, 0.12f, depth);
                // Three seed bits per ridge, taken modulo 97, plus an offset of 1.7·k give each
                // ridge its own phase for its waves, peak position and snow line.
                float phase = ((seed >> (k * 3)) % 97) * 0.13f + k * 1.7f;
                // die Spitze: um kb hebt sich der Grat
                float kb = 0.5f + Mathf.Sin(phase) * 0.25f;
                const float chiselEdge = 0.74f, chiselDrop = 0.03f;   // Anteil der Bildhöhe
                // The snow line sways around 74% of the image height by ±3%, per ridge.
                float snowLine = chiselEdge + Mathf.Sin(phase * 3.1f) * chiselDrop;
                for (int x = 0; x < W; x++)
                {
                    // The crest is base height plus three sine waves of falling weight plus a
                    // triangular peak centred at `kb`, 0.22 of the width on each side. The peak is
                    // 0.28 high on the back or only ridge and 0.16 otherwise. The result is in
                    // pixels and clamped to the image.
                    float u = x / (float)W;
                    // der Grat: drei Wellen und die Spitze, in Pixeln
                    float crest = Mathf.Clamp(
                        (baseY + amp * (Mathf.Sin(u * 7.1f + phase) * 0.35f
                                      + Mathf.Sin(u * 15.3f + phase * 2.1f) * 0.12f
                                      + Mathf.Sin(u * 31f + phase * 0.7f) * 0.04f)
                              + (n == 1 || k == 0 ? 0.28f : 0.16f)
                                * Mathf.Clamp01(1f - Mathf.Abs(u - kb) / 0.22f)) * H,
                        0f, H - 1);
                    // The integer crest row plus its fraction give a soft top edge instead of a
                    // hard step.
                    int crestRow = Mathf.FloorToInt(crest);
                    // Each column is filled from the bottom up to one row past the crest; that
                    // extra row is the blended edge.
                    for (int y = 0; y <= crestRow + 1 && y < H; y++)
                    {
                        // zum Grat hin heller
                        float lit = Mathf.Lerp(0.8f, 1f, y / Mathf.Max(1f, crest));
                        // Shading rises from 80% at the bottom to full at the crest. `Max(1,
                        // crest)` keeps a crest near row 0 from dividing by zero.
                        Color c = col * lit;
                        c.a = 1f;
                        // Schnee oberhalb der Schneegrenze
                        float chisel = (snowLine + Mathf.Sin(u * 23f + phase) * 0.012f) * H;
                        // Only back ridges get snow. With six ridges, depths 0, 0.2 and 0.4
                        // qualify and 0.6 does not; the wavy line varies it by ±1.2% of the
                        // height.
                        if (depth < 0.6f && y > chisel)
                        {
                            c = Color.Lerp(c, new Color(0.97f, 0.97f, 1f), 0.85f);
                        }
                        // Rows up to the crest are opaque, and the row above gets the crest's
                        // fraction. For crest = 150.3, rows 0–150 are solid and row 151 blends 30%
                        // over what lies behind.
                        float a = y <= crestRow ? 1f : (crest - crestRow);
                        px[y * W + x] = a >= 1f ? c : Color.Lerp(px[y * W + x], c, a);
                    }
                }
            }
            // Pixels are uploaded once, after all layers are drawn, and the finished texture goes
            // into the cache for later frames.
            tex.SetPixels(px);
            tex.Apply();
            _covers[key] = tex;
            return tex;
        }

        // Die Grundfarbe einer Biom-Karte; unbekannt ist das graue Bergmassiv.
        internal static Color BiomeColor(string biome) => biome switch
        {
            "Shore" => new Color(0.95f, 0.82f, 0.48f),
            "Tropics" => new Color(0.36f, 0.74f, 0.36f),
            "Roots" => new Color(0.50f, 0.58f, 0.30f),
            "Alpine" => new Color(0.70f, 0.86f, 0.98f),
            "Mesa" => new Color(0.86f, 0.55f, 0.33f),
            "Volcano" => new Color(0.95f, 0.42f, 0.22f),
            "Swamp" => new Color(0.42f, 0.56f, 0.46f),
            "Kiln" => new Color(0.66f, 0.40f, 0.86f),
            "Citadel" => new Color(0.44f, 0.52f, 0.74f),
            _ => new Color(0.60f, 0.55f, 0.50f),
        };

        // ---------- Datenabgleich ----------

        // Die Medien haben sich geändert: gelöschte fliegen aus der Sicht,
        // eine Detailseite ohne Medium geht zurück auf die Startseite.
        internal void OnAssetsChanged()
        {
            // On the upload page the source list is rebuilt, so files newly placed in the upload
            // folder show up.
            if (_page == Page.Upload)
            {
                RescanSources();          // neu dazugekommene Dateien im Upload-Ordner erscheinen
            }
            // Writable assets are looked up again by id, so the detail view shows fresh data. A
            // deleted one comes back null, and read-only assets are kept as they are.
            if (_asset != null && !_asset.ReadOnly)
            {
                _asset = WorkshopAssets.Find(_asset.Id);
            }
            // A media detail page whose asset vanished falls back to home. History is cleared so
            // going back cannot return to the missing asset.
            if (_page == Page.Detail && _section == Section.Assets && _asset == null)
            {
                _page = Page.Home;
                _history.Clear();
            }
        }

        // ---------- Upload ----------

        internal void UploadSourceForBridge(string path, string model)
        {
            // The upload page is opened first if it is not showing, since that is where the new
            // source is listed.
            if (_page != Page.Upload)
            {
                StartUpload();
            }
            // The path becomes one import set. `AddSources` puts it at the top and selects it when
            // it has no error.
            var set = ImportSet.FromPath(path);
            AddSources(new List<ImportSet> { set });
            // Ein bestimmtes Modell im Satz gleich auswählen.
            if (!string.IsNullOrEmpty(model))
            {
                // Separators are normalised and a leading slash is dropped before a
                // case-insensitive suffix match. `Props\Tree.fbx` matches
                // `C:/pack/Props/Tree.fbx`, and the first match wins.
                string found = set.Models.FirstOrDefault(m => m.Replace('\\', '/')
                    .EndsWith(model.Replace('\\', '/').TrimStart('/'),
                              StringComparison.OrdinalIgnoreCase));
                if (found != null)
                {
                    SelectModel(set, found);
                }
            }
        }

        // Die Upload-Seite frisch öffnen.
        private void StartUpload()
        {
            // When assets are not allowed, the page and its state stay untouched.
            if (!AssetsAllowed)
            {
                return;
            }
            // History is pushed only when coming from another page, so reopening upload adds no
            // duplicate entry.
            if (_page != Page.Upload)
            {
                PushHistory();
            }
            // Aus den eigenen Sachen heraus bleibt der Abschnitt, sonst geht es in die Medien.
            if (_section != Section.Mine)
            {
                _section = Section.Assets;
            }
            _page = Page.Upload;
            _map = null;
            _asset = null;
            // The metadata draft, typed path, auto title, material editor, model filter and UV
            // state are all reset, so nothing from an earlier upload leaks into this one.
            _upMeta = new MetaDraft();
            _upPath = "";
            _upAutoTitle = "";
            _upEditMat = null;
            _upModelFilter = "";
            _upUv.Clear();
            RescanSources();
            _scroll = Vector2.zero;
            // Clearing `keyboardControl` drops text focus, so no field keeps editing stale text
            // after the reset.
            GUIUtility.keyboardControl = 0;
        }

        private void RescanSources()
        {
            // Sources the user picked (file, files, folder, zip, blend) outside the upload folder
            // are kept. Library and upload-folder entries are dropped here and rebuilt from
            // `Candidates`.
            var files = _upSets
                .Where(s => s.Kind == "file" || s.Kind == "files" || s.Kind == "folder"
                         || s.Kind == "zip" || s.Kind == "blend")
                .Where(s => !s.Source.StartsWith(WorkshopAssets.UploadDir,
                                                 StringComparison.OrdinalIgnoreCase))
                .ToList();
            List<ImportSet> lib;
            try
            {
                // A failing scan is logged and leaves only the user's own sources.
                lib = WorkshopAssets.Candidates();
            }
            catch (Exception e)
            {
                // Die Liste bleibt dann leer – nie ein Absturz.
                lib = new List<ImportSet>();
                Plugin.Log.LogWarning("[Forge] Upload-Liste: " + e.Message);
            }
            // The user's picks come first, then the scanned candidates.
            _upSets = files.Concat(lib).ToList();
            // The selection survives when its set is still listed. Otherwise the first set is
            // chosen, or null when the list is empty, which clears the selection in `SelectSet`.
            if (_upSet == null || !_upSets.Contains(_upSet))
            {
                SelectSet(_upSets.FirstOrDefault());
            }
        }

        private void AddSources(List<ImportSet> sets)
        {
            // Reversing before inserting at index 0 keeps the incoming order at the top. Sets with
            // an error but some models are still listed.
            foreach (var s in sets.Where(s2 => s2.Error == null || s2.Models.Count > 0).Reverse())
            {
                _upSets.Insert(0, s);
            }
            // Only the first set with an error and no models is reported, even if several failed.
            var bad = sets.FirstOrDefault(s => s.Error != null && s.Models.Count == 0);
            if (bad != null)
            {
                Say(bad.Error, true);
            }
            // The first error-free set is selected; sets that loaded partly with an error are
            // listed but not picked here.
            var pick = sets.FirstOrDefault(s => s.Error == null);
            if (pick != null)
            {
                SelectSet(pick);
            }
        }

        // Weitere Bilder zu einer Quelle hinzufügen; danach wird neu zugeordnet.
        private void AddTextures(ImportSet set, List<string> images)
        {
            // Paths already in the set are skipped, ignoring case, so `added` counts only new
            // images. For example, three picked with one duplicate reports 2.
            int before = set.Textures.Count;
            foreach (string f in images)
            {
                if (!set.Textures.Contains(f, StringComparer.OrdinalIgnoreCase))
                {
                    set.Textures.Add(f);
                }
            }
            int added = set.Textures.Count - before;
            // Zuordnung und Vorschau neu – ganz neu anfangen würde die Größe wegwerfen
            float? scale = set.Sidecar.Scale;
            // Only the scale survives the sidecar reset. Clearing `AutoFor` and bumping `Version`
            // make `DrawUpload` match textures again and refresh the preview.
            set.Sidecar = new ModelSidecar { Scale = scale };
            set.AutoFor = null;
            set.Version++;
            Say(Loc.Tr($"{added} Textur(en) zur Quelle hinzugefügt – neu zugeordnet.",
                       $"{added} texture(s) added to the source – matched again."), false);
        }

        private void SelectSet(ImportSet set)
        {
            _upSet = set;
            _upEditMat = null;
            _upModelFilter = "";
            // A null set is allowed and just clears the selection. A set without a chosen model
            // keeps its state until `Poll` delivers one.
            if (set?.Model != null)
            {
                SelectModel(set, set.Model);
            }
        }

        // Eine bestimmte Datei im Satz zeigen.
        private void SelectModel(ImportSet set, string model)
        {
            // Switching model resets material matching the same way `AddTextures` does, keeping
            // only the scale, and detects the origin for the new file.
            set.Model = model;
            float? scale = set.Sidecar?.Scale;
            set.Sidecar = new ModelSidecar { Scale = scale };
            set.AutoFor = null;
            set.Version++;
            _upEditMat = null;
            set.DetectOrigin(model);

            // The title is derived from the file name without its extension.
            string auto = Pretty(Path.GetFileNameWithoutExtension(model));
            _upMeta ??= new MetaDraft();
            // The title is replaced only when it is empty or still equals the last auto title.
            // After picking `oak_tree.glb` and then `pine.glb`, an untouched title follows along,
            // but a typed one stays.
            if (_upMeta.Title.Trim().Length == 0 || _upMeta.Title == _upAutoTitle)
            {
                _upMeta.Title = auto;
            }
            _upAutoTitle = auto;
        }

        private static string Pretty(string name)
        {
            return WorkshopAssets.PrettyTitle(name);
        }

        private void UpdateUpload()
        {
            // The sound picker is polled first, and dialog results are read only when it took
            // nothing. Empty results are ignored.
            if (!PollSoundPick() && FilePicker.Busy && FilePicker.Poll(out var paths) && paths.Count > 0)
            {
                // A folder pick uses only the first returned path as one source.
                if (_pickFolder)
                {
                    AddSources(new List<ImportSet> { ImportSet.FromPath(paths[0]) });
                }
                else if (paths.All(TextureResolver.IsImage) && _upSet != null)
                {
                    AddTextures(_upSet, paths);
                }
                else
                {
                    // Einzeln und mehrere: bei mehreren einfachen Dateien ist jede eine eigene Quelle
                    AddSources(ImportSet.FromFiles(paths));
                }
            }
            // Every set is polled so background loads advance. Only the selected set updates the
            // preview or shows its error.
            foreach (var s in _upSets)
            {
                if (s.Poll() && s == _upSet)
                {
                    if (s.Model != null)
                    {
                        SelectModel(s, s.Model);
                    }
                    else if (s.Error != null)
                    {
                        Say(s.Error, true);
                    }
                }
            }
            // Stapel: eine Quelle pro Bild, einzeln hochgeladen
            if (_upQueue.Count > 0)
            {
                // One batch item is published per call, and `HoldUntil` is pushed two seconds
                // ahead each time, so it holds while the queue drains.
                WorkshopLoad.HoldUntil = Time.unscaledTime + 2f;
                var (set, file) = _upQueue.Dequeue();
                PublishOne(set, file, true);
                _upQueueDone++;
                // The batch is wrapped up right after its last item is taken.
                if (_upQueue.Count == 0)
                {
                    FinishBatch();
                }
            }
            // Vorschaubilder der Medien nacheinander aufnehmen.
            if (_thumbQueue.Count > 0 && _viewer != null && !_viewer.Busy)
            {
                var it = _thumbQueue.Dequeue();
                if (it?.File != null)
                {
                    Viewer.Snapshot(it.File, (tex) =>
                    {
                        if (tex != null)
                        {
                            WorkshopAssets.SaveThumb(it, tex);
                        }
                    }, 640, 360, null, false, true, null, false, float.NaN);
                }
            }
            // Die Medienbilder aus der Ansicht mitziehen und die Anfragen rausschicken.
            PumpModelThumbs();
            // At most one texture thumbnail request goes out per call.
            if (_texThumbPending.Count > 0)
            {
                LoadTexThumb(_texThumbPending.Dequeue());
            }
        }

        private float DrawUpload(float x, float y, float w)
        {
            // The draft may be null when the page was reached without `StartUpload`.
            _upMeta ??= new MetaDraft();
            var set = _upSet;
            Label(new Rect(x, y, w, 44f), Loc.Tr("ASSET HOCHLADEN", "UPLOAD ASSET"),
                  St(F.Title, 32, Ws.Text));
            Label(new Rect(x, y + 44f, w, 22f),
                  Loc.Tr("Modell wählen – gern mit Texturen oder als ganzer Ordner –, ansehen, Texturen prüfen, beschreiben, fertig.",
                         "Pick a model – ideally with its textures or as a whole folder –, look at it, check the textures, describe it, done."),
                  St(F.Body, 14, Ws.Muted));
            y += 84f;

            // The left column is 34% of the width, clamped to 340–500. At w = 1200 it is 408,
            // leaving 764 for the right column after the 28 px gap.
            float colW = Mathf.Clamp(w * 0.34f, 340f, 500f);
            float rightW = w - colW - 28f;
            float ly = DrawSources(x, y, colW);

            // Mehrere Modelle im Satz: wählbar, gern gleich viele verschiedene auf einmal
            if (set != null && set.Models.Count > 1)
            {
                ly = DrawModelList(x, ly + 16f, colW, set);
            }

            // Vorschau + Meta rechts
            float rx = x + colW + 28f;
            float ry = y;
            // While a batch runs, or has items left, the right column shows only progress and no
            // preview or publish box.
            if (_upQueue.Count > 0 || (_upQueueTotal > 0 && _upQueueDone < _upQueueTotal))
            {
                // Im Stapel zeigt die rechte Spalte den Fortschritt.
                float by = DrawBatchProgress(rx, ry, rightW);
                return Mathf.Max(ly, by);
            }

            StepLabel(rx, ry, 2, Loc.Tr("Vorschau prüfen", "Check the preview"));
            ry += 38f;
            // The preview keeps 16:9, so a 764 px column gives a 430 px tall viewport.
            var vpRect = new Rect(rx, ry, rightW, Mathf.Round(rightW * 9f / 16f));
            AssetViewer.Model mdl = null;
            // A running conversion or load shows the set's busy text instead of the viewer.
            if (set != null && set.Busy != null)
            {
                Fill(vpRect, Ws.Studio, 14f);
                IconAt(new Rect(vpRect.center.x - 28, vpRect.center.y - 50f, 56f, 56f), Icon.Rotate,
                       new Color(1f, 1f, 1f, 0.25f));
                Label(new Rect(vpRect.x, vpRect.center.y + 16f, vpRect.width, 26f), set.Busy,
                      St(F.Hand, 20, Ws.Accent, TextAnchor.MiddleCenter));
            }
            else if (set != null && set.Models.Count == 0 && (set.Kind == "blend" || set.BlendCandidate != null))
            {
                Fill(vpRect, Ws.Studio, 14f);
                DrawBlendCard(new Rect(vpRect.x + 40, vpRect.y + 30f, vpRect.width - 80f,
                    vpRect.height - 60f), set);
            }
            else
            {
                // Beim Ziehen am Maßstab die Vorschau gleich mitskalieren.
                float sim = (set != null && _upScaleDrag.HasValue)
                    ? _upScaleDrag.Value / (set.Sidecar.Scale ?? 1f) : 1f;
                // While the scale is dragged, the preview is scaled relative to the stored scale.
                // A stored 2 dragged to 3 shows at 1.5; without a stored scale, 1 is assumed.
                mdl = ViewerBlock(vpRect, set?.Model, null, set, sim);
            }
            ry = vpRect.yMax + 12f;
            if (mdl != null && mdl.Error == null)
            {
                // Texturen einmal nach dem Laden zuordnen.
                if (set.AutoFor != set.Model && mdl.Template != null)
                {
                    // The set and template are captured so the action works on the set seen now.
                    // `AutoFor` is checked again inside, because several frames may hand the same
                    // action over before it runs.
                    var active = set;
                    var tmpl = mdl.Template;
                    Later(() =>
                    {
                        if (active.AutoFor == active.Model) return;
                        active.AutoFor = active.Model;
                        int matsBefore = active.Sidecar.Materials.Count;
                        WorkshopAssets.AutoMatch(tmpl, active.Model, active.Textures, active.Sidecar);
                        if (active.Sidecar.Materials.Count != matsBefore) active.Version++;
                    });
                }
                // The info line shows size, vertices, triangles and material count of the loaded
                // model.
                var info = $"{SizeText(mdl.Bounds.size)}  ·  {VertText(mdl.Vertices)}  ·  {mdl.Triangles} " +
                           $"{Loc.Tr("Dreiecke", "triangles")}  ·  {mdl.Materials} {Loc.Tr("Materialien", "materials")}";
                Label(new Rect(rx, ry, rightW, 20f), info, St(F.Body, 13, Ws.Muted));
                ry += 28f;
                // When either of the last two `RigInfo` values is above zero, the FBX rig notice
                // is shown; otherwise the NPC fitness line gets the clip count and whether skins
                // exist.
                var rigSrc = FbxLoader.RigInfo(set.Model);
                if (rigSrc.Item2 > 0 || rigSrc.Item3 > 0)
                {
                    // Hinweis zum Rig der FBX-Datei
                    ry += FbxRigWarning(rigSrc.Item1, rigSrc.Item3, rx, ry, rightW) + 4f;
                }
                else
                {
                    ry += NpcFitness(mdl.Anim != null ? mdl.Clips.Count : 0,
                                     Path.GetExtension(set.Model ?? ""), rx, ry, rightW,
                                     (mdl.Skins.Count > 0)) + 4f;
                }
                ry += ScaleRow(rx, ry, rightW, set, mdl);
                // Repeated warnings are shown once, and at most four are listed.
                foreach (var warn in mdl.Warnings.Distinct().Take(4))
                {
                    Label(new Rect(rx, ry, rightW, Gap), "• " + TerminalText.Esc(warn),
                          St(F.Body, 12, Ws.Accent));
                    ry += 20f;
                }
                ry += Gap;
                ry += DrawTexturePanel(rx, ry, rightW, set, mdl) + 22f;
            }
            else
            {
                ry += Gap;
            }

            // The step number is 4 when a model loaded, because the texture panel sits in between,
            // and 3 otherwise.
            StepLabel(rx, ry, mdl != null && mdl.Error == null ? 4 : 3, Loc.Tr("Beschreiben & veröffentlichen", "Describe & publish"));
            ry += 38f;
            float bottom = DrawPublishBox(rx, ry, rightW, set, mdl);
            // The taller of the two columns decides the page height.
            return Mathf.Max(ly, bottom);
        }

        private float DrawSources(float x, float y, float w)
        {
            float top = y;
            BoxBg("up1", x, y, w);
            float by = y + 20f;
            float cx = x + 20f;
            float cw = w - 40f;

            // Dateien und Ordner stehen nebeneinander – zwei gleich große Wege zum Ziel.
            StepLabel(cx, by, 1, Loc.Tr("Quelle wählen", "Choose a source"));
            by += 38f;
            // The file and folder buttons split the width in half with an 8 px gap.
            float g = (cw - 8f) * 0.5f;
            if (Button(new Rect(cx, by, g, 46f),
                    FilePicker.Busy ? Loc.Tr("Dialog offen …", "Dialog open …") : Loc.Tr("Dateien …", "Files …"), Btn.Primary,
                    Icon.Cube, !FilePicker.Busy, 15))
            {
                // `_pickFolder` is set before the dialog opens, so `UpdateUpload` knows whether
                // the returned paths are one folder or single files.
                Later(() =>
                {
                    _pickFolder = false;
                    if (!FilePicker.OpenFiles(Loc.Tr("3D-Modell (gern mit Texturen) für den Workshop", "3D model (ideally with textures) for the workshop"),
                        Loc.Tr("3D-Modelle, Texturen, ZIP|*.glb;*.gltf;*.obj;*.fbx;*.blend;*.zip;*.png;*.jpg;*.jpeg;*.tga|Alle Dateien (*.*)|*.*", "3D models, textures, ZIP|*.glb;*.gltf;*.obj;*.fbx;*.blend;*.zip;*.png;*.jpg;*.jpeg;*.tga|All files (*.*)|*.*"),
                        StartDir(), true, out string err))
                    {
                        Say(Loc.Tr("Dateidialog ging nicht auf: ", "Couldn’t open the file dialog: ") + err, true);
                    }
                });
            }
            if (Button(new Rect(cx + g + 8f, by, g, 46f),
                    Loc.Tr("Ordner …", "Folder …"), Btn.Primary,
                    Icon.Folder, !FilePicker.Busy, 15))
            {
                Later(() =>
                {
                    _pickFolder = true;
                    if (!FilePicker.OpenFolder(Loc.Tr("Ordner mit Modell(en) und Texturen wählen – z. B. ein entpacktes Asset-Paket", "Choose a folder with model(s) and textures – e.g. an unpacked asset pack"),
                        StartDir(), out string err))
                    {
                        Say(Loc.Tr("Ordnerdialog ging nicht auf: ", "Couldn’t open the folder dialog: ") + err, true);
                    }
                });
            }

            by += 54f;
            if (Button(new Rect(cx, by, g, 32f), Loc.Tr("Upload-Ordner", "Upload folder"), Btn.Secondary,
                    Icon.Folder, true, 13))
            {
                Later(() => OpenFolder(WorkshopAssets.UploadDir));
            }
            if (Button(new Rect(cx + g + 8f, by, g, 32f), Loc.Tr("Neu einlesen", "Rescan"), Btn.Secondary,
                    Icon.Rotate, true, 13))
            {
                Later(RescanSources);
            }
            by += 40f;
            // The typed path is kept in `_upPath` between frames and cleared only after a
            // successful use.
            _upPath = Field(new Rect(cx, by, cw - 96f, 34f), _upPath, "up_path", Loc.Tr("… oder Pfad: Datei, Ordner, ZIP", "… or a path: file, folder, ZIP"), Icon.None, 13);
            if (Button(new Rect(cx + cw - 88f, by, 88f, 34f), Loc.Tr("Nehmen", "Use"), Btn.Secondary, Icon.None, _upPath.Trim().Length > 0, 13))
            {
                Later(() =>
                {
                    // Pasted paths often carry quotes, so `"C:\pack\tree.glb"` becomes a plain
                    // path.
                    string p = _upPath.Trim().Trim('"');
                    // A path to blender.exe is stored as the converter and not as a model. The
                    // message counts as an error when the file is missing.
                    if (string.Equals(Path.GetFileName(p), "blender.exe",
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        // Kein Modell – der Blender-Pfad für .blend-Dateien
                        Say(BlenderTool.SetPath(p) ? Loc.Tr("Blender gefunden und gemerkt.", "Blender found and remembered.") : Loc.Tr("blender.exe nicht gefunden.", "blender.exe not found."),
                            !File.Exists(p));
                        _upPath = "";
                        return;
                    }
                    // A missing path, then an unsupported format, stop before anything is added.
                    if (!File.Exists(p) && !Directory.Exists(p))
                    {
                        Say(Loc.Tr("Nicht gefunden.", "Not found."), true);
                        return;
                    }
                    if (!ImportSet.Accepts(p))
                    {
                        Say(Loc.Tr("Format wird nicht unterstützt.", "Format not supported."), true);
                        return;
                    }
                    // A single image goes into the selected set's textures; anything else becomes
                    // a new source.
                    if (TextureResolver.IsImage(p) && _upSet != null)
                    {
                        AddTextures(_upSet, new List<string> { p });
                    }
                    else
                    {
                        AddSources(new List<ImportSet> { ImportSet.FromPath(p) });
                    }
                    _upPath = "";
                });
            }
            by += 42f;
            string hint = Loc.Tr("Modelle: GLB, glTF, OBJ, FBX, BLEND (mit Blender) · Texturen: PNG, JPG, TGA · auch als ZIP. Tipp: den ganzen Ordner des Pakets wählen – dann findet der Workshop die Texturen selbst.",
                                 "Models: GLB, glTF, OBJ, FBX, BLEND (via Blender) · textures: PNG, JPG, TGA · ZIP works too. Tip: pick the whole pack folder – the workshop then finds the textures by itself.");
            float hh = Height(STiny, hint, cw);
            Label(new Rect(cx, by, cw, hh), hint, STiny);
            by += hh + 14f;

            Caps(new Rect(cx, by, cw, 16f), Loc.Tr("Quellen", "Sources"));
            by += 24f;
            if (_upSets.Count == 0)
            {
                string none = Loc.Tr("Noch nichts gewählt. Dateien oder einen Ordner auswählen – oder in den Upload-Ordner legen (maps/_workshop/_upload).",
                                     "Nothing chosen yet. Pick files or a folder – or put them into the upload folder (maps/_workshop/_upload).");
                float nh = Height(St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true), none, cw);
                Label(new Rect(cx, by, cw, nh), none, St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));
                by += nh + 8f;
            }
            // Only the first 40 sources are drawn.
            foreach (var src in _upSets.Take(40))
            {
                var rect = new Rect(cx - 8f, by, cw + 16f, 50f);
                bool on = src == _upSet;
                bool hot = Hot(rect);
                Fill(rect, on ? new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.18f)
                        : hot ? new Color(1, 1, 1, 0.05f) : new Color(0, 0, 0, 0f), 8f);
                if (on)
                {
                    Stroke(rect, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.6f), 1.5f, 8f);
                }
                // Folder kinds, ZIP, Blender and multi-file sources get fixed labels. Anything
                // else shows the upper-cased extension of its model, or of its source when no
                // model is set, for example `.fbx` becomes FBX.
                string badge = src.Kind == "folder" || src.Kind == "upload-folder" ? Loc.Tr("ORDNER", "FOLDER")
                             : src.Kind == "zip" ? "ZIP" : src.Kind == "blend" ? "BLEND"
                             : src.Kind == "files" ? Loc.Tr("DATEIEN", "FILES")
                             : Path.GetExtension(src.Model ?? src.Source).TrimStart('.').ToUpperInvariant();
                float bw = Badge(rect.x + 10f, rect.y + 15f, badge,
                    on ? Ws.Accent : Ws.Muted, on, 11);
                // Text starts after at least 48 px of badge width, so names line up for short
                // badges.
                float tx = rect.x + Gap + Mathf.Max(bw, 48f);
                Label(new Rect(tx, rect.y + 6f, rect.xMax - tx - 8f, 20f),
                      TerminalText.Esc(Clip(src.Name, 40)), St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, false, on));
                // Busy text comes before the error, and the error before the summary.
                string info = src.Busy ?? src.Error ?? SourceInfo(src);
                Label(new Rect(tx, rect.y + 26f, rect.xMax - tx - 8f, Gap), TerminalText.Esc(info),
                      St(F.Body, 11, src.Error != null ? Ws.Red : src.Busy != null ? Ws.Accent : Ws.Faint));
                // The loop variable is copied so the action selects the clicked set; clicking the
                // selected row does nothing.
                if (!on && Click(rect))
                {
                    var pick = src;
                    Later(() => SelectSet(pick));
                }
                by += 54f;
            }
            by += 12f;
            BoxEnd("up1", top, by);
            return by;
        }

        private static string StartDir()
        {
            // The dialogs start in the user's Downloads folder when it exists, otherwise in the
            // upload folder.
            string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Directory.Exists(dl) ? dl : WorkshopAssets.UploadDir;
        }

        // Kurze Zeile unter einer Quelle: Art, Modelle, Texturen, Größe.
        private static string SourceInfo(ImportSet s)
        {
            // A Blender file without converted models gets its own line instead of counts.
            if (s.Kind == "blend" && s.Models.Count == 0)
            {
                return Loc.Tr("Blender-Datei – wird umgewandelt", "Blender file – gets converted");
            }
            // Library and upload-folder sources get a prefix; the line then lists model count,
            // texture count and size, with singular forms for exactly one.
            string lib = s.Kind == "library" ? Loc.Tr("Bibliothek · ", "library · ")
                       : s.Kind == "upload-folder" ? Loc.Tr("Upload-Ordner · ", "upload folder · ") : "";
            string models = s.Models.Count == 1 ? Loc.Tr("1 Modell", "1 model") : Loc.Tr($"{s.Models.Count} Modelle", $"{s.Models.Count} models");
            string tex = s.Textures.Count == 0 ? Loc.Tr("keine Texturen", "no textures")
                       : s.Textures.Count == 1 ? Loc.Tr("1 Textur", "1 texture") : Loc.Tr($"{s.Textures.Count} Texturen", $"{s.Textures.Count} textures");
            return lib + models + " · " + tex + " · " + WorkshopAssets.SizeText(s.Bytes);
        }

    }
}
