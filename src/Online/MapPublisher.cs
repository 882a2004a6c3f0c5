/*
 * Prepares a local content folder for the workshop server, uploads it, and records the result in a
 * link file next to the content. Check runs a pre-flight over the folder and returns problems and
 * notes, each in German and English. The checks cover the upload file list, sizes, texture
 * headers, model readings, missing model files, bundle use, biome finish, placement recording,
 * network load and quotas. Publish wraps a folder in a PublishSource of delegates and starts
 * Routine as a coroutine. Routine re-checks, signs in, optionally optimizes models and downscales
 * textures, compares a SHA-256 manifest with the server, packs only what the server lacks, then
 * creates, sends and finalizes the upload and writes .forge-online.json. Only one job runs at a
 * time through the shared _current field, and every link write queues the folder in LinkChanges
 * and bumps LinkVersion.
 */
namespace LorviNex.Online {
  using System.Collections;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using Newtonsoft.Json.Linq;
  using LorviNex.Build;
  using LorviNex.Build.Models;
  using LorviNex.Build.Models.Optimize;
  using LorviNex.Format;
  using LorviNex.Net;
  using UnityEngine;

  /// <summary>Publish a map (or other content) to the workshop server.</summary>
  internal static class MapPublisher {
    /// <summary>Edge length that “Reduce textures” downscales the upload copies to.</summary>
    internal const int DownscaleTargetPx = 2048;

    /// <summary>
    /// The job most recently started by Publish. It stays set after the job ends, so Current can
    /// still report the final stage, error or result; a new Publish is refused only while this job
    /// is Running.
    /// </summary>
    private static PublishJob _current;

    /// <summary>Maps whose online link changed, for the browser to re-send.</summary>
    internal static readonly ConcurrentQueue<string> LinkChanges = new ConcurrentQueue<string>();

    /// <summary>Version of the map↔server links (.forge-online.json). Bumped whenever a link changes.</summary>
    internal static int LinkVersion;

    /// <summary>
    /// Callers poll this for progress and outcome; nothing here clears it when the job finishes.
    /// </summary>
    internal static PublishJob Current => _current;

    /// <summary>Which upload belongs to a local map.</summary>
    internal static OnlineLink ReadLink(string mapDir) {
      // Any read or parse failure is logged and treated as "no link", so callers only ever get
      // null or a link whose Id is not blank.
      try {
        // The fallback to an empty string keeps Path.Combine from throwing on a null folder; the
        // null or empty folder is then rejected on the next line.
        var link = Path.Combine(mapDir ?? "", ".forge-online.json");
        if (string.IsNullOrEmpty(mapDir) || !File.Exists(link)) return null;
        var l = Newtonsoft.Json.JsonConvert.DeserializeObject<OnlineLink>(File.ReadAllText(link));
        // A file that parses but has no usable Id counts as unlinked, the same as a missing file.
        return l != null && !string.IsNullOrWhiteSpace(l.Id) ? l : null;
      } catch (System.Exception e) { Plugin.Log.LogWarning("[Online] Verknüpfung lesen: " + e.Message); return null; }
    }
    internal static void WriteLink(string mapDir, OnlineLink link) {
      // The link is written as indented UTF-8 without a byte-order mark; a write failure is only
      // logged and nothing is thrown to the caller.
      try {
        File.WriteAllText(Path.Combine(mapDir, ".forge-online.json"),
          Newtonsoft.Json.JsonConvert.SerializeObject(link, Newtonsoft.Json.Formatting.Indented), new System.Text.UTF8Encoding(false));
      } catch (System.Exception e) { Plugin.Log.LogWarning("[Online] Verknüpfung schreiben: " + e.Message); }
      // This runs after the try, so the folder is queued for the browser even when the write
      // failed.
      LinkChanged(mapDir);
    }
    /// <summary>Mark a map whose online link just changed (write, rename, delete) for the browser to re-send it.</summary>
    internal static void LinkChanged(string dir) {
      // Blank folder names are ignored, so the queue never holds empty entries and the version
      // does not move for them.
      if (string.IsNullOrEmpty(dir)) return;
      LinkChanges.Enqueue(dir);
      // Interlocked keeps the counter exact when links change on worker threads and the main
      // thread at once; a reader compares LinkVersion with a value it remembered to see that the
      // queue has something new.
      System.Threading.Interlocked.Increment(ref LinkVersion);
    }

    /// <summary>Pre-flight: valid map, uploadable files, your limits.</summary>
    internal static PublishCheck Check(string mapDir, UploadLimits limits, string gameBuild = null) {
      // All findings collect in one PublishCheck so the user sees every problem at once instead of
      // only the first.
      var c = new PublishCheck();
      // P records a problem as (code, German text, English text); Ok is derived only from this
      // list, so notes never block.
      void P(string code, string de, string en) => c.Problems.Add((code, de, en));
      // Without a given build or limits, the current game build and the default limits are used,
      // so Check also works before the server was asked.
      gameBuild = gameBuild ?? ScatterCache.GameBuild();
      limits = limits ?? UploadLimits.Defaults;
      try {
        // Without a folder nothing else can be inspected, so this is the one early return; it
        // still yields Ok=false because the problem is already recorded.
        if (string.IsNullOrEmpty(mapDir) || !Directory.Exists(mapDir)) { P("not_found", "Kartenordner fehlt.", "Map folder is missing."); return c; }
        // A missing map.json is reported but the other checks still run.
        if (!File.Exists(Path.Combine(mapDir, "map.json"))) P("missing_map_json", "map.json fehlt im Kartenordner.", "map.json is missing from the map folder.");
        // What this map actually uses — files it does not reference stay on this machine and do not count against the upload limits.
        var usage = MapUsage.Of(mapDir);
        // The unused-file count is discarded here; UploadFiles itself adds the notes for unused
        // and disallowed files to c.
        foreach (var (rel, info) in UploadFiles(mapDir, c, usage, out _)) {
          var ext = Path.GetExtension(rel);
          var bytes = info.Length;
          c.FileCount++;
          c.UnpackedBytes += bytes;
          // Already-compressed files count at full size, everything else at 35 %: a
          // 10,000,000-byte mesh adds 3,500,000, a 10,000,000-byte PNG adds all 10,000,000.
          // Multiplying before dividing keeps integer precision.
          c.PackedEstimate += Compressed.Contains(ext) ? bytes : bytes * 35 / 100;          // mesh/heightfield/JSON: roughly
          // Tracks the single biggest upload file for display; on equal sizes the first one found
          // stays.
          if (bytes > c.LargestFileBytes) { c.LargestFileBytes = bytes; c.LargestFile = rel; }
          // The per-file limit is checked for every upload file regardless of type.
          if (bytes > limits.MaxFileBytes)
            P("file_too_large", rel + " ist " + ByteText.Size(bytes) + " groß – erlaubt sind höchstens " + ByteText.Size(limits.MaxFileBytes) + " je Datei.",
              rel + " is " + ByteText.Size(bytes) + " – at most " + ByteText.Size(limits.MaxFileBytes) + " per file are allowed.");
          // Textures above the downscale size are noted for the optional downscaling; above the server limit they are a problem.
          if (IsTexture(ext) && TryImageSize(info.FullName, out var tw, out var th)) {
            // A 4096×1024 PNG has a longest edge of 4096 > 2048, so it is listed for the optional
            // downscaling. It becomes a problem only if 4096 also exceeds limits.MaxTexturePx; the
            // two tests are independent, so a texture can be listed without blocking.
            if (Mathf.Max(tw, th) > DownscaleTargetPx) c.OversizeTextures.Add((rel, tw, th));
            if (Mathf.Max(tw, th) > limits.MaxTexturePx)
              P("texture_too_large", string.Format("Textur {0} hat {1}×{2} px – erlaubt sind höchstens {3} px Kantenlänge (Verkleinern auf {4} hilft).", rel, tw, th, limits.MaxTexturePx, DownscaleTargetPx),
                string.Format("Texture {0} is {1}×{2} px – at most {3} px per side are allowed (downscaling to {4} fixes it).", rel, tw, th, limits.MaxTexturePx, DownscaleTargetPx));
          }
        }
        // 3D models that still need optimizing are checked on their readings.
        var pending = ContentOptimizer.Find("map", mapDir, null, usage);
        // ModelChecks adds the model readings and the not-optimized note; the same pending list
        // then tells MissingFileChecks which model files are waiting for optimization.
        ModelChecks(c, pending, limits);
        // MissingFileChecks runs the reference repair before its scan, so this pre-flight can
        // touch the model references in the folder.
        MissingFileChecks(c, mapDir, usage, pending);
        // Only models the map uses are checked for a complete origin; each one lacking it is a
        // separate problem.
        foreach (var rel in ModelsWithoutOrigin(mapDir, usage))
          P("origin_missing", "Modell " + rel + " hat keine vollständige Herkunft (wer, Quelle, Lizenz) – im Workshop unter „Meine Assets“ nachtragen.",
            "Model " + rel + " has no complete origin (who, source, license) – add it under “My assets” in the workshop.");
        // The remaining map checks need the parsed map; when it cannot be loaded they are skipped
        // without a problem of their own.
        if (MapLoader.TryLoad(mapDir, out var peak, out _) && peak != null) {
          // Bundle assets (.bundle) are refused outright — players don't have the bundles, so the blocks would show up missing in their games.
          var assets = (peak.Assets ?? new List<AssetSpec>()).Select(a => a.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
          // Any declared asset bundle with a non-blank id blocks publishing, whether or not a prop
          // uses it.
          if (assets.Count > 0) {
            // The offender list shows at most four distinct props whose prefab starts with
            // "asset:" (case-insensitive); it may be empty while the problem is still raised
            // because assets were declared.
            var offenders = (peak.Props ?? new List<PropSpec>()).Select(p => p.Prefab)
              .Where(n => n != null && n.StartsWith("asset:", System.StringComparison.OrdinalIgnoreCase)).Distinct().Take(4).ToList();
            P("forbidden_type", "Die Karte benutzt Bausteine aus AssetBundles (" + string.Join(", ", assets) + ": " + string.Join(", ", offenders) + ") – .bundle-Dateien nimmt der Server nicht an. Ersetze sie durch GLB-Modelle (3D-Assets) oder Grundformen.",
              "The map uses blocks from AssetBundles (" + string.Join(", ", assets) + ": " + string.Join(", ", offenders) + ") – the server does not accept .bundle files. Replace them with GLB models (3D assets) or primitives.");
          }
          // Materials from your own bundles (material: Bundleordner/Pfad) aren't shipped either — other players don't have the bundle and would see white surfaces.
          var bundleMats = BundleMaterials(mapDir);
          // BundleMaterials returns an empty list on read errors, so an unreadable map.json does
          // not add this problem.
          if (bundleMats.Count > 0) {
            // At most four pairs are named, each as "material (bundle.bundle)".
            var offenders = string.Join(", ", bundleMats.Take(4).Select(b => b.Item1 + " (" + b.Item2 + ".bundle)"));
            P("bundle_material", "Die Karte benutzt Materialien aus eigenen AssetBundles (" + offenders + ") – Mitspieler haben diese Bundles nicht und sähen weiße Flächen. Ersetze sie durch Spielmaterialien oder ein Aussehen mit eigener Textur (look.texture, textures/… im Kartenordner).",
              "The map uses materials from your own AssetBundles (" + offenders + ") – other players don't have these bundles and would see white surfaces. Replace them with game materials or a look with its own texture (look.texture, textures/… in the map folder).");
          }
          // A biome must be finished and error-free before it goes in the workshop.
          if (peak.IsBiome) {
            // StatusOf separates "never finished" from "out of date"; the finish record rec is
            // only read for its error count once the state is Done.
            var state = BiomeFinish.StatusOf(peak, mapDir, out var rec);
            // Both not-Done states share one code, and only the wording differs.
            if (state != BiomeFinish.State.Done)
              P("biome_not_finished", state == BiomeFinish.State.Never
                  ? "Das Biom ist noch nicht fertig gerechnet – im Editor Karte › Biom › „Fertig rechnen“, dann veröffentlichen."
                  : "Fertig gerechnet ist veraltet (Inhalt seitdem geändert) – im Editor Karte › Biom › „Fertig rechnen“, dann veröffentlichen.",
                state == BiomeFinish.State.Never
                  ? "The biome isn't finished yet – in the editor Map › Biome › “Finish biome”, then publish."
                  : "The finish is out of date (content changed since) – in the editor Map › Biome › “Finish biome”, then publish.");
            else if (rec != null && rec.Errors > 0)
              P("biome_errors", $"Das Biom hat {rec.Errors} Biom-Fehler (aus dem Kasten, hinter den Ebenen oder im Übergangsraum) – erst beheben (Szene-Liste oben), dann neu fertig rechnen.", $"The biome has {rec.Errors} biome error(s) (outside the box, beyond the planes or in a transition room) – fix them first (top of the scene list), then finish again.");
          }
          // Workshop maps must ship a current placement recording.
          var layoutProblem = ScatterCache.ShippedProblem(mapDir, peak, gameBuild, out var slow, out var refreshNote);
          // ShippedProblem returns a reason text when the placement recording is missing or stale;
          // only when it is current do the slow areas and the refresh hint turn into notes.
          if (layoutProblem != null)
            P("scatter_recording", "Platzierungs-Aufzeichnung fehlt oder ist veraltet – fliege die Karte einmal im Editor (Edit-Flug), dann veröffentlichen. (" + layoutProblem + ")",
              "Placement recording is missing or outdated – fly the map once in the editor (edit flight), then publish. (" + layoutProblem + ")");
          else {
            // At most three area names are listed, while the count covers all of them.
            if (slow.Count > 0) c.Notes.Add(($"{slow.Count} Streufläche(n) sind nicht aufgezeichnet und werden auf jedem Rechner selbst gesucht ({string.Join(", ", slow.Take(3))}) – im Mehrspieler können sie abweichen.",
              $"{slow.Count} scatter area(s) are not recorded and get searched on every machine ({string.Join(", ", slow.Take(3))}) – they may differ in multiplayer."));
            // refreshNote supplies the German text; the English note is a fixed sentence.
            if (refreshNote != null) c.Notes.Add((refreshNote + ".", "Terrain/objects changed since the recording – fly the map once in the editor for the fastest loading."));
          }
        }
        // The network load report is optional; without one, no load finding appears at all.
        var load = NetViews.ReadLoadReport(mapDir);
        if (load != null) {
          // The same report is rendered once per language; the boolean selects German.
          var loadDe = NetViews.LoadText(load.Views, load.Unassigned, load.Top, true);
          var loadEn = NetViews.LoadText(load.Views, load.Unassigned, load.Top, false);
          // Above this view count the load blocks publishing; below it, the load text becomes a
          // note when LoadText produced one.
          if (load.Views > 105990)
            P("too_many_networked", loadDe + " Weniger Gegenstände streuen, danach die Karte einmal im Editor fliegen.", loadEn + " Scatter fewer items, then fly the map once in the editor.");
          else if (loadDe != null) c.Notes.Add((loadDe, loadEn));
        }
        // The totals are compared after the loop, so they include every upload file but no unused,
        // disallowed or credits.json file.
        if (c.UnpackedBytes > limits.MaxUnpackedBytes)
          P("too_large", "Die Karte ist entpackt " + ByteText.Size(c.UnpackedBytes) + " groß – erlaubt sind " + ByteText.Size(limits.MaxUnpackedBytes) + ".",
            "The map is " + ByteText.Size(c.UnpackedBytes) + " unpacked – " + ByteText.Size(limits.MaxUnpackedBytes) + " are allowed.");
        // Same comparison for the packed estimate; both size problems share the code too_large.
        if (c.PackedEstimate > limits.MaxPackedBytes)
          P("too_large", "Gepackt wären es etwa " + ByteText.Size(c.PackedEstimate) + " – erlaubt sind " + ByteText.Size(limits.MaxPackedBytes) + ".",
            "Packed it would be about " + ByteText.Size(c.PackedEstimate) + " – " + ByteText.Size(limits.MaxPackedBytes) + " are allowed.");
        // Checked only when a daily budget is set (above 0). With 900 MB used today, a 150 MB
        // estimate and a 1,000 MB budget, 1,050 MB exceeds it and the check reports rate_limited.
        if (limits.DailyBytes > 0 && limits.DailyUsedBytes + c.PackedEstimate > limits.DailyBytes)
          P("rate_limited", "Tagesmenge erreicht: heute schon " + ByteText.Size(limits.DailyUsedBytes) + " von " + ByteText.Size(limits.DailyBytes) + " hochgeladen – morgen wieder.",
            "Daily upload volume reached: " + ByteText.Size(limits.DailyUsedBytes) + " of " + ByteText.Size(limits.DailyBytes) + " uploaded today – try again tomorrow.");
        // A full quota blocks. A mere overshoot only becomes a note, because, as the note says,
        // only files new to the server count, so the unpacked total can overstate the real cost.
        if (limits.QuotaBytes > 0 && limits.QuotaUsedBytes >= limits.QuotaBytes)
          P("quota_exceeded", "Dein Speicher ist voll (" + ByteText.Size(limits.QuotaUsedBytes) + " von " + ByteText.Size(limits.QuotaBytes) + ") – lösche alte Inhalte.",
            "Your storage is full (" + ByteText.Size(limits.QuotaUsedBytes) + " of " + ByteText.Size(limits.QuotaBytes) + ") – delete old content.");
        else if (limits.QuotaBytes > 0 && limits.QuotaUsedBytes + c.UnpackedBytes > limits.QuotaBytes)
          c.Notes.Add(("Knapp: Kontingent " + ByteText.Size(limits.QuotaUsedBytes) + " von " + ByteText.Size(limits.QuotaBytes) + " belegt – zählen nur neue Dateien, reicht es womöglich.",
            "Tight: " + ByteText.Size(limits.QuotaUsedBytes) + " of " + ByteText.Size(limits.QuotaBytes) + " quota used – only new files count, so it may still fit."));
      } catch (System.Exception e) { P("io_error", "Kartenordner lesen: " + e.Message, "Reading the map folder: " + e.Message); }
      // An exception anywhere in the pre-flight became an io_error problem in the catch above, so
      // a throwing check still returns Ok=false instead of propagating.
      c.Ok = c.Problems.Count == 0;
      return c;
    }

    /// <summary>Extensions the workshop accepts.</summary>
    internal static readonly HashSet<string> AllowedExt = PackRules.AllowedExt;
    /// <summary>Already-compressed formats don't shrink further — in the estimate they count at full size.</summary>
    internal static readonly HashSet<string> Compressed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".ogg", ".mp3", ".glb", ".bundle" };

    /// <summary>Files that go into the upload. Workshop bookkeeping (credits.json) is not part of the map content — it stays local and is regenerated from what you recorded.</summary>
    static List<(string rel, FileInfo file)> UploadFiles(string mapDir, PublishCheck notes, MapUsage usage, out int skippedUnused) {
      // Builds the rel/file list that both Check and the publish source use, so the pre-flight
      // counts exactly the files that get shipped.
      var list = new List<(string, FileInfo)>();
      skippedUnused = 0;
      // MapPack.Files yields folder-relative paths; the split on '/' below treats them as
      // forward-slash paths.
      foreach (var (rel, info) in MapPack.Files(mapDir)) {
        // credits.json is skipped in any letter case because the Generated delegate rebuilds it
        // from the recorded origins.
        if (string.Equals(rel, "credits.json", System.StringComparison.OrdinalIgnoreCase)) continue;
        if (usage != null && usage.IsUnused(rel)) { skippedUnused++; continue; }     // never referenced: not uploaded, not counted against the limits
        var ext = Path.GetExtension(rel);
        // A file needs an allowed extension and a path without ".." or empty segments; "a//b.png",
        // "/x.png" and "../x.png" are all dropped.
        if (!AllowedExt.Contains(ext) || rel.Split('/').Any(s => s == ".." || s.Length == 0)) {
          // notes is null when the publish source asks for files, so the notes are only gathered
          // during Check and never twice.
          notes?.Notes.Add((rel + " wird nicht hochgeladen (Dateityp nicht erlaubt).", rel + " is not uploaded (file type not allowed)."));
          continue;
        }
        list.Add((rel, info));
      }
      // The summary names come from the usage lists, not from the skipped paths, so the count and
      // the names can differ.
      if (skippedUnused > 0 && notes != null) {
        var names = usage.UnusedModels.Concat(usage.UnusedItems).ToList();
        // Shows at most four names: with six unused models and items the text reads "a, b, c, d …
        // (+2)".
        var shown = string.Join(", ", names.Take(4)) + (names.Count > 4 ? $" … (+{names.Count - 4})" : "");
        notes.Notes.Add(($"{skippedUnused} ungenutzte Datei(en) im Kartenordner (models/, items/: {shown}) – die Karte nennt sie nicht mehr, sie werden nicht hochgeladen. „Aufräumen“ auf der Kartenseite legt sie in den Papierkorb.",
          $"{skippedUnused} unused file(s) in the map folder (models/, items/: {shown}) – the map no longer references them, they are not uploaded. “Clean up” on the map page moves them to the trash."));
      }
      return list;
    }

    /// <summary>
    /// Only PNG and JPEG count as textures, the same two formats whose headers TryImageSize can
    /// read.
    /// </summary>
    internal static bool IsTexture(string ext) =>
      ext.Equals(".png", System.StringComparison.OrdinalIgnoreCase) || ext.Equals(".jpg", System.StringComparison.OrdinalIgnoreCase) || ext.Equals(".jpeg", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Image dimensions from the file header — PNG and JPEG only. No decoding needed.</summary>
    internal static bool TryImageSize(string file, out int width, out int height) {
      // Outputs start at zero so a false return never leaves values from an earlier call.
      width = height = 0;
      try {
        using var fs = File.OpenRead(file);
        var h = new byte[24];
        // 24 bytes cover the PNG signature plus the IHDR width and height; a shorter file is
        // reported unreadable for both formats.
        if (fs.Read(h, 0, 24) < 24) return false;
        if (h[0] == 0x89 && h[1] == 0x50 && h[2] == 0x4E && h[3] == 0x47) { // PNG: IHDR holds width/height, big-endian
          // Bytes 16–19 and 20–23 are the IHDR width and height as big-endian 32-bit numbers: 00
          // 00 08 00 gives 2048.
          width = (h[16] << 24) | (h[17] << 16) | (h[18] << 8) | h[19];
          height = (h[20] << 24) | (h[21] << 16) | (h[22] << 8) | h[23];
          // A zero or negative size (the top bit set) counts as unreadable.
          return width > 0 && height > 0;
        }
        if (h[0] == 0xFF && h[1] == 0xD8) {                                  // JPEG: walk the segments to the first SOF
          // Skips the two-byte start marker that was just matched and scans segment by segment.
          fs.Position = 2;
          var seg = new byte[9];
          while (fs.Position < fs.Length) {
            // Any byte that is not the 0xFF marker prefix is skipped until the next marker.
            if (fs.ReadByte() != 0xFF) continue;                             // sync
            int marker = fs.ReadByte();
            while (marker == 0xFF) marker = fs.ReadByte();                   // fill bytes
            // End of stream while reading a marker means no frame header was found.
            if (marker < 0) return false;
            // These markers have no length field, so scanning goes on right after them.
            if (marker == 0xD8 || marker == 0x01) continue;                  // SOI / TEM — no length field
            if (marker >= 0xD0 && marker <= 0xD7) continue;                  // RSTn
            if (fs.Read(seg, 0, 2) < 2) return false;
            // The two-byte big-endian length includes the length bytes themselves, which is why
            // the skip below moves len - 2.
            int len = (seg[0] << 8) | seg[1];
            // The SOF range C0–CF minus C4, C8 and CC holds the frame headers that carry the image
            // size.
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) { // SOF (not DHT/JPG/DAC)
              if (fs.Read(seg, 0, 5) < 5) return false;
              // seg[0] is the sample precision and is ignored; then come height and width, two
              // bytes each, big-endian.
              height = (seg[1] << 8) | seg[2];
              width = (seg[3] << 8) | seg[4];
              return width > 0 && height > 0;
            }
            // Moves past the rest of this segment's payload onto the next marker.
            fs.Position += len - 2;
          }
        }
      } catch { }
      // Unreadable files, unknown formats and JPEGs without a frame header all end here with zero
      // sizes.
      return false;
    }

    /// <summary>Readings of the models that still need optimizing. The findings of all models are collected at once.</summary>
    internal static void ModelChecks(PublishCheck c, List<ContentOptimizer.Pending> pending, UploadLimits limits) {
      // Every pending model is listed for the UI, even when it has no readings; only models with
      // Info can raise texture or triangle problems.
      foreach (var p in pending) {
        c.UnoptimizedModels.Add((p.Rel, p.WhyDe, p.WhyEn, p.Bytes));
        var info = p.Info;
        if (info == null) continue;
        int edge = info.MaxImageEdge;
        // Embedded textures are compared with the server pixel limit; the downscaling step only
        // handles loose texture files, so only optimizing clears this.
        if (edge > limits.MaxTexturePx)
          c.Problems.Add(("model_texture_too_large", $"Modell {p.Rel} enthält eine Textur mit {edge} px – erlaubt sind höchstens {limits.MaxTexturePx} px (Optimieren behebt es).",
            $"Model {p.Rel} contains a {edge} px texture – at most {limits.MaxTexturePx} px are allowed (optimizing fixes it)."));
        // A triangle limit of 0 or below means no limit.
        if (limits.MaxModelTriangles > 0 && info.Triangles > limits.MaxModelTriangles)
          c.Problems.Add(("model_too_complex", $"Modell {p.Rel} hat {info.Triangles:N0} Dreiecke – erlaubt sind höchstens {limits.MaxModelTriangles:N0} (Optimieren vereinfacht es).",
            $"Model {p.Rel} has {info.Triangles:N0} triangles – at most {limits.MaxModelTriangles:N0} are allowed (optimizing simplifies it)."));
      }
      if (pending.Count > 0) {
        // The note sums the bytes of all pending models and names the first three, adding " …"
        // when there are more.
        var bytes = pending.Sum(p => p.Bytes);
        var names = string.Join(", ", pending.Take(3).Select(p => p.Rel)) + (pending.Count > 3 ? " …" : "");
        c.Notes.Add(($"{pending.Count} 3D-Modell(e) sind nicht optimiert ({ByteText.Size(bytes)}: {names}) – das Veröffentlichen optimiert sie vorher im Ordner.",
          $"{pending.Count} 3D model(s) are not optimized ({ByteText.Size(bytes)}: {names}) – publishing optimizes them in the folder first."));
      }
    }

    /// <summary>Repair the model file references first, then report referenced files that are missing (files still waiting for optimizing excepted).</summary>
    internal static void MissingFileChecks(PublishCheck c, string dir, MapUsage usage, List<ContentOptimizer.Pending> pending) {
      // The repair runs first so that references it can restore are not reported as missing.
      ModelRefs.Repair(dir, MapStore.MapsRoot);
      // Full paths, compared case-insensitively, let a reference match a pending file regardless
      // of separator or case.
      var skip = new HashSet<string>(pending.Select(p => Path.GetFullPath(p.File)), System.StringComparer.OrdinalIgnoreCase);
      // A missing entry is dropped when its model is unused or when the model file itself is still
      // waiting for optimization, since the optimizer rewrites that file.
      var missing = ModelRefs.MissingUnder(dir)
        .Where(m => (usage == null || !usage.IsUnused(m.Model)) && !skip.Contains(Path.GetFullPath(Path.Combine(dir, m.Model.Replace('/', Path.DirectorySeparatorChar))))).ToList();
      if (missing.Count == 0) return;
      // Names the first three missing files; the count covers all of them.
      var names = string.Join(", ", missing.Take(3).Select(m => m.Missing)) + (missing.Count > 3 ? " …" : "");
      c.Problems.Add(("model_file_missing", $"{missing.Count} Datei(en), auf die ein 3D-Modell verweist, fehlen ({names}) – ohne sie wäre das Modell bei allen anderen weiß. Das Modell neu aus dem 3D-Asset übernehmen.",
        $"{missing.Count} file(s) a 3D model points to are missing ({names}) – without them the model would be white for everyone else. Take the model over from the 3D asset again."));
    }

    /// <summary>Origin of a model: from your own workshop asset, otherwise from its item.json.</summary>
    static Airport.AssetOrigin OriginOfModel(string id) {
      // The user's own workshop asset wins; otherwise item.json in the id's folder under the
      // workshop root is read, and a missing file or any parse error gives null, which callers
      // treat as no origin.
      var mine = Airport.WorkshopAssets.Find(id);
      if (mine != null) return mine.Data.Origin;
      try {
        var p = Path.Combine(Airport.WorkshopAssets.Root, id, "item.json");
        return File.Exists(p) ? Newtonsoft.Json.JsonConvert.DeserializeObject<Airport.WorkshopAssets.ItemFile>(File.ReadAllText(p))?.Origin : null;
      } catch { return null; }
    }

    /// <summary>Top-level model files (not the format subfolders).</summary>
    static IEnumerable<string> TopModels(string mapDir) {
      var dir = Path.Combine(mapDir, "models");
      // Only files directly in models/ with one of the extensions below; subfolders are not
      // scanned. Ordinal sorting keeps the credits order the same between runs.
      return Directory.Exists(dir) ? Directory.GetFiles(dir).Where(f => ModelExt.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, System.StringComparer.Ordinal) : Enumerable.Empty<string>();
    }
    static readonly string[] ModelExt = { ".glb", ".gltf", ".obj", ".fbx" };

    /// <summary>Materials backed by your own AssetBundle (“Bundleordner/Material”) — the bundle is not uploaded, so every other player’s game would hit the same hole. Returns (material,bundle) pairs.</summary>
    internal static List<(string, string)> BundleMaterials(string mapDir) {
      // Returns (material, bundle) pairs; Check turns a non-empty list into the bundle_material
      // problem.
      var list = new List<(string, string)>();
      try {
        var mats = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Walks every property anywhere in map.json, however deeply nested, so materials in any
        // section are found.
        foreach (var p in Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(mapDir, "map.json"))).Descendants().OfType<Newtonsoft.Json.Linq.JProperty>()) {
          // Only string-valued "material" properties count; objects or numbers under that name are
          // skipped.
          if (p.Name != "material" || p.Value.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
          var mat = ((string)p.Value ?? "").Trim();
          // Blank names and repeats (case-insensitive) are skipped, so each material is looked up
          // once.
          if (mat.Length == 0 || !mats.Add(mat)) continue;
          // A material counts only when BundleOfMaterial names a bundle for it.
          var bundle = AssetLibrary.BundleOfMaterial(mat);
          if (bundle != null) list.Add((mat, bundle));
        }
      } catch (System.Exception e) { Plugin.Log.LogWarning("[Online] Bundle-Materialien prüfen: " + e.Message); }
      // On an error the pairs found so far are returned.
      return list;
    }

    static List<string> ModelsWithoutOrigin(string mapDir, MapUsage usage) {
      var missing = new List<string>();
      foreach (var f in TopModels(mapDir)) {
        if (usage != null && !usage.ModelUsed(f)) continue;            // unused models are not uploaded
        var origin = OriginOfModel(Path.GetFileNameWithoutExtension(f));
        if (origin == null || !origin.Complete) missing.Add("models/" + Path.GetFileName(f));
      }
      return missing;
    }

    /// <summary>
    /// Builds the credits.json text from used models that have any origin, complete or not, and
    /// from used custom items with an origin. It returns null when nothing qualifies, which Finish
    /// uses to set an old credits.json aside.
    /// </summary>
    internal static string CreditsJson(string mapDir) {
      var entries = new Newtonsoft.Json.Linq.JArray();
      // The same usage that Check applies, so a model left out of the upload is also left out of
      // the credits.
      var usage = MapUsage.Of(mapDir);
      foreach (var f in TopModels(mapDir)) {
        if (usage != null && !usage.ModelUsed(f)) continue;            // not uploaded — no credit due
        var id = Path.GetFileNameWithoutExtension(f);
        var mine = Airport.WorkshopAssets.Find(id);
        var origin = OriginOfModel(id);
        // The title falls back to the id when the model is not one of the user's own assets.
        var title = mine?.Title ?? id;
        if (origin != null)
          entries.Add(new Newtonsoft.Json.Linq.JObject {
            ["type"] = "model", ["id"] = id, ["file"] = "models/" + Path.GetFileName(f), ["title"] = title, ["origin"] = origin.ToJson(title),
          });
      }
      var itemsDir = Path.Combine(mapDir, "items");
      if (Directory.Exists(itemsDir)) {
        // Item folders are visited in ordinal order, so the same folder yields the same JSON text
        // and therefore the same hash in the manifest.
        foreach (var d in Directory.GetDirectories(itemsDir).OrderBy(d => d, System.StringComparer.Ordinal)) {
          var item = Build.Items.CustomItems.Read(d);
          // Items without an origin are skipped before the usage test.
          if (item?.Origin == null) continue;
          if (usage != null && !usage.ItemUsed(d, item.Id)) continue;  // no longer referenced — cleaned up
          // A blank item title falls back to its id, both in the entry and in the origin JSON.
          var title = string.IsNullOrWhiteSpace(item.Title) ? item.Id : item.Title;
          entries.Add(new Newtonsoft.Json.Linq.JObject { ["type"] = "item", ["id"] = item.Id, ["title"] = title, ["origin"] = item.Origin.ToJson(title) });
        }
      }
      // An empty credits list produces no file at all rather than an empty array.
      if (entries.Count == 0) return null;
      // The format tag identifies the layout of the generated file.
      return new Newtonsoft.Json.Linq.JObject { ["format"] = "peakcredits/1", ["entries"] = entries }.ToString(Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>Publish a map folder. Returns the job (poll its Progress); only one at a time.
    /// <paramref name="optimizeModels"/> optimizes 3D models before packing.</summary>
    internal static PublishJob Publish(string mapDir, PublishMeta meta, bool downscaleTextures, bool optimizeModels = true) => Publish(MapSource(mapDir), meta, downscaleTextures, optimizeModels);

    /// <summary>Source for the current folder layout (map/biome): the diff/upload pipeline checks, looks up state and packs the folder as is.</summary>
    internal static PublishSource MapSource(string mapDir) {
      // An unreadable map.json leaves peak null; the source then uses the folder name as id and
      // title, revision 1 for the upload and 0 for the link.
      PeakMap peak = null;
      try { peak = Newtonsoft.Json.JsonConvert.DeserializeObject<PeakMap>(File.ReadAllText(Path.Combine(mapDir, "map.json"))); } catch { }
      // Kind is Biome only when map.json parses and marks itself as a biome; every other case is a
      // map.
      var src = new PublishSource {
        Kind = peak != null && peak.IsBiome ? PublishKind.Biome : PublishKind.Map,
        Dir = mapDir ?? "",
        LocalId = peak?.Id ?? Path.GetFileName(mapDir ?? ""),
        Title = peak?.Title ?? Path.GetFileName(mapDir ?? ""),
        Description = peak?.Description ?? "",
        Tags = peak?.Tags ?? new List<string>(),
        LocalRevision = peak?.Revision ?? 1,
        LocalRevisionForLink = peak?.Revision ?? 0,
      };
      // Check, Files and Generated close over mapDir; the id argument Routine passes is ignored by
      // the map source.
      src.Check = (limits, gameBuild) => Check(mapDir, limits, gameBuild);
      // Files passes null notes, so no notes are added during publishing, and the usage is read
      // fresh so it matches the folder after optimizing.
      src.Files = _ => UploadFiles(mapDir, null, MapUsage.Of(mapDir), out int _);
      src.Generated = _ => {
        // Ordinal keys match the ordinal sorting in the manifest and in Pack.
        var gen = new Dictionary<string, byte[]>(System.StringComparer.Ordinal);
        var credits = CreditsJson(mapDir);
        // Encoded as UTF-8 without a byte-order mark; Finish decodes with the same encoding, so
        // its text comparison with the file on disk lines up.
        if (credits != null) gen["credits.json"] = new System.Text.UTF8Encoding(false).GetBytes(credits);
        return gen;
      };
      // Locals: credits.json always matches what gets shipped (dangling old entries are parked as .bak).
      src.Finish = (generated, downscaled) => {
        // Finish runs after the upload succeeded, on a worker, and brings the local folder in line
        // with what was shipped.
        var creditsPath = Path.Combine(mapDir, "credits.json");
        var creditsText = generated.TryGetValue("credits.json", out var cb) ? new System.Text.UTF8Encoding(false).GetString(cb) : null;
        if (creditsText != null) {
          // The file is rewritten only when its text differs, so an unchanged credits.json is not
          // touched.
          if (!File.Exists(creditsPath) || File.ReadAllText(creditsPath) != creditsText)
            File.WriteAllText(creditsPath, creditsText, new System.Text.UTF8Encoding(false));
        } else if (File.Exists(creditsPath)) {
          // Any earlier .bak is removed first because File.Move throws when the target already
          // exists.
          var bak = creditsPath + ".bak";
          if (File.Exists(bak)) File.Delete(bak);
          File.Move(creditsPath, bak);
          Plugin.Log.LogInfo("[Online] credits.json ohne Einträge – als credits.json.bak zur Seite gelegt (cid = Upload).");
        }
        // The local fingerprint is taken after credits.json has been settled, so it covers the
        // folder as it now stands.
        var localCid = MapIdentity.CidOf(mapDir, out _);
        // Returns (local cid, upload cid). With downscaled copies the shipped bytes differ from
        // the folder, so the upload cid is empty and Routine takes the server's cid instead.
        return (localCid, downscaled ? "" : localCid);
      };
      return src;
    }

    /// <summary>Publish any content kind. <paramref name="src"/> describes where the folder is, how to check it, which files it consists of and how the local folder gets its workshop id/link. Returns the job (poll its Progress); only one at a time.</summary>
    internal static PublishJob Publish(PublishSource src, PublishMeta meta, bool downscaleTextures, bool optimizeModels = true) {
      // A second request while a job runs is refused and the running job is returned, so the
      // caller can keep polling it.
      if (_current != null && _current.Running)
        { Plugin.Log.LogWarning("[Online] Veröffentlichen läuft schon – neuer Auftrag abgewiesen."); return _current; }
      // A null meta becomes an empty one, so Routine can read its fields without null checks.
      meta = meta ?? new PublishMeta();
      // Any visibility other than "unlisted" becomes "public".
      var job = new PublishJob { MapDir = src?.Dir ?? "", Kind = src?.Kind ?? PublishKind.Map, Visibility = meta.Visibility == "unlisted" ? "unlisted" : "public" };
      // _current is set before the coroutine starts, so Current shows the new job at once.
      _current = job;
      job.Progress.SetStep("Prüfen …", "Checking …");
      // Publish returns right away; all the work happens in Routine over later frames.
      OnlineRunner.Run(Routine(job, src, meta, downscaleTextures, optimizeModels));
      return job;
    }

    internal static void Cancel(PublishJob job) {
      // Finished or absent jobs are ignored.
      if (job == null || !job.Running) return;
      // Only sets a flag; Routine, the optimizer callback and Pack poll it and stop at their next
      // check.
      job.CancelRequested = true;
      Plugin.Log.LogInfo("[Online] Veröffentlichen: Abbruch angefordert.");
    }

    static void Fail(PublishJob job, string code, string de, string en) {
      // The Running test also makes later Fail calls after a cancel do nothing.
      if (!job.Running) return;                                                          // canceled/failed — first cause wins
      job.Stage = PublishStage.Failed;
      // Error holds the text in the current language, while Progress receives both languages and
      // the code.
      job.Error = Loc.Tr(de, en);
      // A null code is stored as an empty string.
      job.ErrorCode = code ?? "";
      job.Progress.Fail(code, de, en);
      Plugin.Log.LogWarning("[Online] Veröffentlichen fehlgeschlagen (" + code + "): " + de);
    }

    static bool Canceled(PublishJob job) {
      // Returns true whenever cancel was requested, even after the job already ended, so callers
      // stop in every case.
      if (!job.CancelRequested) return false;
      // The stage changes only while the job is still running, so a job that already failed keeps
      // its failure.
      if (job.Running) {
        job.Stage = PublishStage.Canceled;
        job.Progress.Canceled = true;
        job.Progress.Fail("canceled", "Abgebrochen.", "Canceled.");
        Plugin.Log.LogInfo("[Online] Veröffentlichen abgebrochen.");
      }
      return true;
    }

    static void FailApi(PublishJob job, ApiError e, string whatDe, string whatEn) {
      e ??= new ApiError();
      // Detail prefers PmfApi.Text. If that is empty, it becomes "server unreachable" when
      // offline, otherwise the error's message or code.
      string detail = PmfApi.Text(e);
      // For a 422 the raw message is appended when it adds something the readable text lacks.
      if (string.IsNullOrEmpty(detail)) detail = e.Offline ? Loc.Tr("Server nicht erreichbar.", "Server unreachable.") : (e.Message ?? e.Code);
      else if (e.Status == 422 && !string.IsNullOrEmpty(e.Message) && e.Message != detail)
        detail += " (" + e.Message + ")";
      // The job code is the server's error code if present, else "offline" or "http_<status>", for
      // example "http_500".
      Fail(job, string.IsNullOrEmpty(e.Code) ? (e.Offline ? "offline" : "http_" + e.Status) : e.Code,
        whatDe + ": " + detail, whatEn + ": " + detail);
    }

    /// <summary>
    /// Yields one frame at a time until the task ends; it never rethrows, so each caller checks
    /// IsFaulted itself.
    /// </summary>
    static IEnumerator Await(System.Threading.Tasks.Task t) { while (!t.IsCompleted) yield return null; }

    /// <summary>"us-village" → "us-village-2" → "us-village-3", never past 48 characters (the server would reject the id).</summary>
    internal static string NextId(string baseId, int n) {
      // An n of 1 or less keeps the base unchanged, so the first attempt uses the clean id.
      if (n <= 1) return baseId;
      var suffix = "-" + n;
      // For a 47-character base and n=3, "-3" would make 49 characters, so the base is cut to 46,
      // trailing '_' or '-' are trimmed, and "-3" is appended.
      return (baseId.Length + suffix.Length > 48 ? baseId.Substring(0, 48 - suffix.Length).TrimEnd('_', '-') : baseId) + suffix;
    }

    /// <summary>One publish pipeline for every content kind (map, biome, asset, item): check → sign in → optimize 3D models (who asks) → downscale textures (who asks) → manifest + delta compare → pack (changed files only, plus kind-specific generated files) → checksum → create upload → send → finalize. The local folder keeps a link file (`.forge-online.json`) so the next publish is recognized as an update, and the catalog is invalidated.</summary>
    static IEnumerator Routine(PublishJob job, PublishSource src, PublishMeta meta, bool downscale, bool optimize) {
      var mapDir = job.MapDir;
      // title and noun name the content kind in the German and English step texts; any kind not
      // listed is called an item.
      var title = src.Kind == PublishKind.Map ? "Karte" : src.Kind == PublishKind.Biome ? "Biom" : src.Kind == PublishKind.Asset ? "Asset" : src.Kind == PublishKind.Npc ? "Gegnertyp" : "Item";
      var noun = src.Kind == PublishKind.Map ? "map" : src.Kind == PublishKind.Biome ? "biome" : src.Kind == PublishKind.Asset ? "asset" : src.Kind == PublishKind.Npc ? "enemy type" : "item";
      // Each run gets a random 12-hex-character name under the upload folder; the finally block
      // deletes both the zip and its stage folder.
      var zip = Path.Combine(OnlineConfig.Root, "upload", System.Guid.NewGuid().ToString("N").Substring(0, 12)) + ".zip";
      var stageDir = zip.Substring(0, zip.Length - 4);   // matches the zip name for readability
      Plugin.Log.LogInfo($"[Online] Veröffentlichen startet ({src.Kind}): {mapDir} ({job.Visibility}, Verkleinern={downscale}, Modelle optimieren={optimize}).");
      try {
        // ---- 1. check
        job.Stage = PublishStage.Checking;
        // The limits come first because the check compares against them.
        job.Progress.SetStep("Grenzen abfragen …", "Fetching limits …");
        UploadLimits limits = null;
        // FetchLimits always calls its success callback, with defaults when offline or signed out,
        // so the failure callback is left empty.
        yield return FetchLimits(l => limits = l, _ => { });               // offline → defaults; the server says no on upload
        // A second fallback in case the success callback never ran.
        limits = limits ?? UploadLimits.Defaults;
        if (Canceled(job)) yield break;
        job.Progress.SetStep(title + " prüfen …", "Checking " + noun + " …");
        // oldLink is read before anything changes: it decides between updating a content id and
        // proposing a new id.
        var oldLink = ReadLink(mapDir);
        // The build is read here and handed to the worker, so the worker does not look it up
        // itself.
        var gameBuild = ScatterCache.GameBuild();
        // The check runs on a worker thread so file hashing and parsing do not stall frames.
        var checkTask = System.Threading.Tasks.Task.Run(() => src.Check(limits, gameBuild));
        yield return Await(checkTask);
        // An exception inside the check task becomes io_error with the innermost message.
        if (checkTask.IsFaulted) { Fail(job, "io_error", "Prüfen: " + checkTask.Exception?.GetBaseException().Message, "Checking: " + checkTask.Exception?.GetBaseException().Message); yield break; }
        job.Check = checkTask.Result;
        // Notes become warnings in the current language; they never stop the publish.
        foreach (var w in job.Check.Notes) job.Warnings.Add(Loc.Tr(w.de, w.en));
        // Findings that the chosen downscaling/optimizing resolves don't block.
        var blockers = job.Check.Problems.Where(p => (!downscale || p.code != "texture_too_large") && (!optimize || !IsModelProblem(p.code))).ToList();
        // texture_too_large is waived when downscaling is on, and model problems when optimizing
        // is on. Only the first remaining blocker is shown, with "(+N)" for the rest, so three
        // blockers read "… (+2)".
        if (blockers.Count > 0) { var p = blockers[0]; Fail(job, p.code, p.de + (blockers.Count > 1 ? $" (+{blockers.Count - 1})" : ""), p.en + (blockers.Count > 1 ? $" (+{blockers.Count - 1})" : "")); yield break; }
        if (Canceled(job)) yield break;

        // ---- 2. sign in
        job.Progress.SetStep("Anmelden …", "Signing in …");
        bool signed = false;
        // Sign-in comes before any work that changes files, so a failed sign-in leaves the folder
        // untouched.
        yield return PmfSession.Ensure(s => signed = s);
        // The session's last error gives the reason.
        if (!signed) { FailApi(job, PmfSession.LastError, "Anmeldung fehlgeschlagen", "Sign-in failed"); yield break; }
        if (Canceled(job)) yield break;

        // ---- 2b. optimize 3D models
        if (optimize && job.Check.UnoptimizedModels.Count > 0) {
          // Optimizing happens only when asked and when the check listed unoptimized models.
          job.Stage = PublishStage.Optimizing;
          var mapKind = OnlineCatalog.MapLike(src.Kind);
          // Map-like kinds search with the map's usage; other kinds use their own optimizer kind
          // and no usage.
          var pending = ContentOptimizer.Find(mapKind ? "map" : ContentPublisher.OptimizerKind(src.Kind), mapDir, null, mapKind ? MapUsage.Of(mapDir) : null);
          List<ModelOptimizer.Result> results = null;
          yield return ContentOptimizer.Run(pending,
            null,
            (i, p) => {
              // The step text shows the running index against the pending count.
              job.Progress.SetStep($"3D-Modelle optimieren ({i}/{pending.Count}) …", $"Optimizing 3D models ({i}/{pending.Count}) …");
              job.Progress.SetFile(p.Rel, p.Bytes);
            },
            r => results = r,
            () => job.CancelRequested);
          // If the result callback never ran, results stays null; an empty list keeps the sums and
          // the catalog refresh valid.
          results = results ?? new List<ModelOptimizer.Result>();
          // The catalog entry is refreshed before the cancel check, so finished optimizations are
          // reflected even if the publish stops here.
          AfterContentOptimize(src, results);
          if (Canceled(job)) yield break;
          // A crunched file that doesn't open must not go out.
          var broken = results.FirstOrDefault(r => r.Error != null);
          if (broken != null) { Fail(job, "optimize_failed", "Optimieren von " + Path.GetFileName(broken.Source) + ": " + broken.Error, "Optimizing " + Path.GetFileName(broken.Source) + ": " + broken.Error); yield break; }
          // The byte totals before and after feed one warning and one log line.
          var before = results.Sum(r => r.BytesBefore);
          var after = results.Sum(r => r.BytesAfter);
          job.Warnings.Add(Loc.Tr($"{results.Count} 3D-Modell(e) optimiert: {ByteText.Size(before)} → {ByteText.Size(after)}.", $"{results.Count} 3D model(s) optimized: {ByteText.Size(before)} → {ByteText.Size(after)}."));
          Plugin.Log.LogInfo($"[Online] {results.Count} Modell(e) vor dem Veröffentlichen optimiert: {ByteText.Size(before)} → {ByteText.Size(after)}.");
          // Re-check: resolved findings drop out (new file sizes and readings), the rest still blocks.
          var recheck = System.Threading.Tasks.Task.Run(() => src.Check(limits, gameBuild));
          // A second check reads the new file sizes and readings, so problems the optimizer
          // cleared drop out.
          yield return Await(recheck);
          if (recheck.IsFaulted) { Fail(job, "io_error", "Prüfen: " + recheck.Exception?.GetBaseException().Message, "Checking: " + recheck.Exception?.GetBaseException().Message); yield break; }
          job.Check = recheck.Result;
          // Model problems are no longer waived; any problem except a waived texture_too_large now
          // blocks, and only the first is reported.
          var still = job.Check.Problems.Where(p => !downscale || p.code != "texture_too_large").ToList();      // with downscaling on, big textures get halved below
          if (still.Count > 0) { Fail(job, still[0].code, still[0].de, still[0].en); yield break; }
        }

        // The stage folder is created even without downscaling; the finally block removes it.
        Directory.CreateDirectory(stageDir);

        // ---- 2c. optional texture downscaling — upload copies only, local files and fingerprint untouched
        var overrides = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // Only textures the check found above the downscale target are processed.
        if (downscale && job.Check.OversizeTextures.Count > 0) {
          job.Stage = PublishStage.Downscaling;
          job.Progress.SetStep($"Texturen verkleinern (0/{job.Check.OversizeTextures.Count}) …", $"Downscaling textures (0/{job.Check.OversizeTextures.Count}) …");
          var done = 0;
          foreach (var (rel, w, h) in job.Check.OversizeTextures) {
            // Cancel is checked before each texture, since each one can take a frame.
            if (Canceled(job)) yield break;
            // The counter is bumped inside the text, so the first texture shows 1/N.
            job.Progress.SetStep($"Texturen verkleinern ({++done}/{job.Check.OversizeTextures.Count}) …", $"Downscaling textures ({done}/{job.Check.OversizeTextures.Count}) …");
            job.Progress.SetFile(rel, 0);
            // Each copy goes to stageDir/tex/<rel>, so copies never overwrite files in the map
            // folder.
            var dest = Path.Combine(stageDir, "tex", rel.Replace('/', Path.DirectorySeparatorChar));
            // Downscale needs Unity textures and a RenderTexture, so it runs on the coroutine, not
            // on a worker.
            var err = Downscale(Path.Combine(mapDir, rel.Replace('/', Path.DirectorySeparatorChar)), dest, DownscaleTargetPx);
            if (err != null) { Fail(job, "downscale_failed", $"Verkleinern von {rel}: {err}", $"Downscaling {rel}: {err}"); yield break; }
            // overrides maps rel to the copy; the manifest and Pack both read the copy instead of
            // the original.
            overrides[rel] = dest;
            Plugin.Log.LogInfo($"[Online] Textur verkleinert: {rel} {w}×{h} → ≤{DownscaleTargetPx} px (nur Upload-Kopie).");
            yield return null;     // let the main thread breathe between textures
          }
        }

        // ---- 3. manifest + compare (a taken id is bumped and the upload retried)
        var desiredId = oldLink?.Id ?? src.DesiredId;
        var takenBase = src.DesiredId;           // the clean base name the conflict may force when the recorded link is stale
        // retries counts attempts: the first retry makes it 2, giving the "-2" id, and the limit
        // below allows at most five retries.
        var retries = 1;
        List<(string rel, FileInfo file)> files = null;
        Dictionary<string, byte[]> generated = null;
        JObject meta2 = null, content = null;
        long packedBytes = 0;
        // The loop repeats manifest, compare, pack and create only when the id is taken; every
        // other path ends with break or yield break.
        while (true) {

        // Fingerprint what will actually be shipped (overrides). With every file the server already has, pack and upload are skipped; otherwise only the changed files go into the zip.
        job.Stage = PublishStage.Hashing;
        job.Progress.SetStep("Vergleiche mit dem Server …", "Comparing with the server …");
        // files and generated are reset each pass and assigned inside the worker; the coroutine
        // reads them only after the wait.
        files = null;
        generated = null;
        List<ManifestFile> manifest = null;
        // tid pins the id for this pass's worker closure.
        var tid = desiredId;
        var manifestTask = System.Threading.Tasks.Task.Run(() => {
          files = src.Files(tid);
          generated = src.Generated(tid) ?? new Dictionary<string, byte[]>(System.StringComparer.Ordinal);
          var outList = new List<ManifestFile>();
          foreach (var (rel, info) in files) {
            // On cancel the list stops early; the Canceled check after the wait then ends the
            // routine, so a partial manifest is never sent.
            if (job.CancelRequested) break;
            overrides.TryGetValue(rel, out var src2);
            // Hash and size come from the downscaled copy when there is one, so the manifest
            // describes the bytes actually shipped.
            var path = src2 ?? info.FullName;
            job.Progress.SetFile(rel, new FileInfo(path).Length);
            outList.Add(new ManifestFile { Path = rel, Sha256 = MapStore.Sha256File(path), Size = new FileInfo(path).Length });
          }
          // Generated files are hashed in memory in ordinal order and written as lowercase hex,
          // matching the lowercased server set below.
          using (var sha = System.Security.Cryptography.SHA256.Create()) {
            foreach (var g in generated.OrderBy(g => g.Key, System.StringComparer.Ordinal)) {
              outList.Add(new ManifestFile {
                Path = g.Key, Sha256 = System.BitConverter.ToString(sha.ComputeHash(g.Value)).Replace("-", "").ToLowerInvariant(), Size = g.Value.Length,
              });
            }
          }
          return outList;
        });
        yield return Await(manifestTask);
        if (Canceled(job)) yield break;
        // A hashing failure becomes io_error with the innermost message.
        if (manifestTask.IsFaulted) { var msg = manifestTask.Exception?.GetBaseException().Message; Fail(job, "io_error", "Prüfsummen: " + msg, "Checksums: " + msg); yield break; }
        manifest = manifestTask.Result;
        HashSet<string> have = null;
        long bytesSkipped = 0;
        JObject duplicateContent = null;
        var cmpBody = new JObject { ["type"] = src.Kind, ["files"] = ManifestArray(manifest) };
        JObject cmp = null; ApiError cmpErr = null;
        // A failed compare is not fatal: without a "have" array the whole package is uploaded.
        yield return PmfApi.Send<JObject>("POST", "/uploads/compare", cmpBody, r => cmp = r, e => cmpErr = e, true);
        if (Canceled(job)) yield break;
        if (cmpErr == null && cmp?["have"] is JArray serverHave) {
          // have holds lowercase hashes, so it matches the manifest's hex no matter how the server
          // writes case.
          have = new HashSet<string>(serverHave.Select(t => t.ToString().ToLowerInvariant()), System.StringComparer.Ordinal);
          // For example, files of 3 MB and 5 MB where the server knows only the 5 MB one give 5 MB
          // skipped.
          bytesSkipped = manifest.Where(f => have.Contains(f.Sha256)).Sum(f => f.Size);
          // A duplicate reply means the server already holds exactly this content; it is kept for
          // the create step.
          if (cmp.Value<bool?>("duplicate") == true) duplicateContent = cmp["content"] as JObject;
          Plugin.Log.LogInfo($"[Online] Delta: {manifest.Count(f => !have.Contains(f.Sha256))} von {manifest.Count} Dateien fehlen auf dem Server, {ByteText.Size(bytesSkipped)} schon vorhanden{(duplicateContent != null ? " (Dublette)" : "")}.");
        } else
          Plugin.Log.LogInfo($"[Online] Kein Delta-Vergleich ({cmpErr?.Code ?? "Antwort ohne have"}) – lade das ganze Paket hoch.");

        // Without a delta, every manifest entry counts as to be uploaded.
        int filesToUpload = have == null ? manifest.Count : manifest.Count(f => !have.Contains(f.Sha256));
        packedBytes = 0;
        string sha256 = "";

        // A duplicate skips packing and hashing: sha256 stays empty and packedBytes stays 0.
        if (duplicateContent == null) {
          // ---- 3b. pack (deltas skip files the server already has)
          job.Stage = PublishStage.Packing;
          // The totals count every file and all manifest bytes; skipped files are reported to
          // Progress as skipped.
          job.Progress.SetStep("Packen …", "Packing …");
          job.Progress.FilesTotal = files.Count + generated.Count;
          job.Progress.BytesTotal = manifest.Sum(f => f.Size);
          // haveSet is a local copy for the worker closure.
          var haveSet = have;
          var shaByPath = manifest.ToDictionary(f => f.Path, f => f.Sha256, System.StringComparer.Ordinal);
          // A file is packed when there is no delta or the server lacks its hash; a path missing
          // from shaByPath maps to "", which is never in the set, so it is packed too.
          System.Func<string, string, bool> include = (rel, sha) => haveSet == null || !haveSet.Contains(sha);
          var packTask = System.Threading.Tasks.Task.Run(() => Pack(files, overrides, generated, zip, job, rel => include(rel, shaByPath.TryGetValue(rel, out var s) ? s : "")));
          yield return Await(packTask);
          if (Canceled(job)) yield break;
          // A packing error becomes pack_failed with the innermost message.
          if (packTask.IsFaulted) { var msg = packTask.Exception?.GetBaseException().Message; Fail(job, "pack_failed", "Packen: " + msg, "Packing: " + msg); yield break; }

          job.Stage = PublishStage.Hashing;
          job.Progress.SetStep("Prüfsumme berechnen …", "Computing checksum …");
          job.Progress.SetFile(Path.GetFileName(zip), 0);
          // The zip is hashed on a worker; the hash goes into the create request.
          var hashTask = System.Threading.Tasks.Task.Run(() => MapStore.Sha256File(zip));
          yield return Await(hashTask);
          if (Canceled(job)) yield break;
          if (hashTask.IsFaulted) { var msg = hashTask.Exception?.GetBaseException().Message; Fail(job, "io_error", "Prüfsumme: " + msg, "Checksum: " + msg); yield break; }
          sha256 = hashTask.Result;
          packedBytes = new FileInfo(zip).Length;
          // The real zip size is checked against the limit, since the pre-flight only had an
          // estimate.
          if (packedBytes > limits.MaxPackedBytes) { Fail(job, "too_large", "Das Paket ist " + ByteText.Size(packedBytes) + " groß – erlaubt sind " + ByteText.Size(limits.MaxPackedBytes) + ".", "The package is " + ByteText.Size(packedBytes) + " – " + ByteText.Size(limits.MaxPackedBytes) + " are allowed."); yield break; }
        }

        // ---- 4. create the upload — a duplicate is linked right away, otherwise the server registers the upload before the bytes are sent
        job.Stage = PublishStage.Creating;
        job.Progress.SetStep("Upload anmelden …", "Registering upload …");
        // Meta falls back to the source's title, description and tags when the caller leaves them
        // blank or empty.
        meta2 = new JObject {
          ["title"] = string.IsNullOrWhiteSpace(meta.Title) ? src.Title : meta.Title,
          ["description"] = !string.IsNullOrWhiteSpace(meta.Description) ? meta.Description : (src.Description ?? ""),
          ["tags"] = new JArray(((meta.Tags != null && meta.Tags.Count > 0) ? meta.Tags : src.Tags ?? new List<string>()).Cast<object>().ToArray()),
          ["visibility"] = job.Visibility,
          ["localId"] = src.LocalId,
          ["localRevision"] = src.LocalRevision,
        };
        // License and changelog are sent only when given.
        if (!string.IsNullOrWhiteSpace(meta.License)) meta2["license"] = meta.License;
        if (!string.IsNullOrWhiteSpace(meta.Changelog)) meta2["changelog"] = meta.Changelog;
        var createBody = new JObject {
          ["type"] = src.Kind,
          ["sha256"] = sha256,
          ["size"] = packedBytes,
          ["meta"] = meta2,
        };
        // With a delta the full manifest and delta=true are sent, so the server gets the whole
        // file list, not only the zipped files.
        if (have != null) { createBody["files"] = ManifestArray(manifest); createBody["delta"] = true; }
        // An existing link turns the create into an update of that content id; otherwise the
        // desired id is proposed.
        if (oldLink != null) createBody["contentId"] = oldLink.Id;
        else if (!string.IsNullOrEmpty(desiredId)) createBody["desiredId"] = desiredId;
        JObject created = null; ApiError err1 = null;
        // A duplicate found during the compare becomes a made-up reply, so both paths meet at the
        // duplicate handling below.
        if (duplicateContent != null) created = new JObject { ["duplicate"] = true, ["content"] = duplicateContent };
        else yield return PmfApi.Send<JObject>("POST", "/uploads", createBody, r => created = r, e => err1 = e, true);
        if (err1 != null && err1.Code == "not_found" && oldLink != null) {
          // The recorded link is stale — the server no longer has this id (removed). Fall back to a plain
          // create: the fresh id may collide with an online name, which the retry below resolves.
          Plugin.Log.LogInfo("[Online] Inhalt " + oldLink.Id + " gibt es online nicht mehr – lege ihn neu an.");
          // The bump base stays the source's desired id when there is one, else the stale link's
          // id.
          takenBase = takenBase ?? oldLink.Id;
          createBody.Remove("contentId");
          createBody["desiredId"] = oldLink.Id;
          err1 = null;
          // Clearing oldLink makes the id_taken retry eligible, and the final id no longer falls
          // back to the stale link.
          oldLink = null;
          yield return PmfApi.Send<JObject>("POST", "/uploads", createBody, r => created = r, e => err1 = e, true);
        }
        // First publish: the clean base name also feeds the conflict fallback — a taken id must never harden into the -2 suffix.
        if (takenBase == null && OnlineCatalog.MapLike(src.Kind))
          takenBase = ContentPublisher.SafeId(src.LocalId) ?? ContentPublisher.SafeId(src.Title);
        // Retries apply only to first publishes that have a base name, at most five times; an
        // update with a taken id fails.
        if (err1 != null && err1.Code == "id_taken" && oldLink == null && !string.IsNullOrEmpty(takenBase) && retries < 6) {
          retries++;
          // Take the id the server suggested when it is already a safe id other than the one just tried; otherwise bump deterministically.
          var suggestion = ContentPublisher.SafeId(err1.Suggestion);
          // A server suggestion such as "us-village-7" is taken if SafeId leaves it unchanged and
          // it differs from the id just tried; otherwise retries=2 gives "us-village-2" from
          // takenBase.
          var next = (suggestion != null && suggestion == err1.Suggestion && suggestion != desiredId)
            ? suggestion : NextId(takenBase, retries);
          Plugin.Log.LogInfo("[Online] ID „" + desiredId + "“ ist online schon vergeben – versuche „" + next + "“.");
          desiredId = next;
          try { if (File.Exists(zip)) File.Delete(zip); } catch { }                   // the zip holds this id in its meta — it must be re-cut
          // continue restarts at the manifest, so files, hashes and the zip are rebuilt for the
          // new id.
          continue;
        }
        // Any other create error ends the job with the server's reason.
        if (err1 != null) { FailApi(job, err1, "Upload anlegen", "Creating the upload"); yield break; }
        if (Canceled(job)) yield break;
        // A duplicate has no upload to send; the job ends with the existing content as its result.
        if (created?.Value<bool?>("duplicate") == true) {
          // The server already holds these exact bytes — nothing is uploaded. Unless the content is known
          // to be someone else's, the chosen visibility is applied to it.
          job.Duplicate = true;
          content = created["content"] as JObject;
          Plugin.Log.LogInfo("[Online] Genau dieses Paket liegt schon auf dem Server – kein erneuter Upload.");
          var dupId = content?.Value<string>("id");
          // Visibility is patched unless the server marks the content as not the user's (mine ==
          // false); a missing "mine" field also patches.
          if (!string.IsNullOrEmpty(dupId) && content.Value<bool?>("mine") != false) {
            JObject patched = null; ApiError perr = null;
            // The route's plural comes from the content's own type when the reply gives one.
            yield return PmfApi.Send<JObject>("PATCH",
              "/" + ContentManage.Plural(content.Value<string>("type") ?? src.Kind) + "/" + System.Uri.EscapeDataString(dupId),
              new JObject { ["visibility"] = job.Visibility }, r => patched = r, e => perr = e, true);
            // A failed patch only adds a warning, and the publish still counts as done.
            if (perr != null) {
              Plugin.Log.LogWarning("[Online] Dublette " + dupId + ": Sichtbarkeit " + job.Visibility + " setzen fehlgeschlagen (" + perr + ").");
              job.Warnings.Add(Loc.Tr("Sichtbarkeit ließ sich nicht auf „" + (job.Visibility == "unlisted" ? "privat" : "öffentlich") + "“ setzen: " + perr.Message, "Couldn’t set visibility to “" + (job.Visibility == "unlisted" ? "private" : "public") + "”: " + perr.Message));
            } else {
              var effective = patched?.Value<string>("visibility") ?? job.Visibility;
              // The link and result then show the visibility the server reports, or the requested
              // one if the reply omits it.
              content["visibility"] = effective;                  // result + link follow what the server now has set
              Plugin.Log.LogInfo("[Online] Dublette " + dupId + ": Sichtbarkeit ist " + effective + ".");
            }
          }
          // Leaves the loop and continues with writing the local link.
          break;
        }

        var uploadId = created?.Value<string>("uploadId");
        // Without an upload id nothing can be sent, so the reply is treated as malformed.
        if (string.IsNullOrEmpty(uploadId)) { Fail(job, "bad_response", "Server-Antwort ohne uploadId.", "Server reply without uploadId."); yield break; }

        // The delta assumed files the server had; if it no longer has some of them, the zip is incomplete — publish again.
        if (have != null) {
          // The create reply may carry a fresh "have". If a file the zip left out because the
          // server had it is now gone, the package would be incomplete, so the job fails and asks
          // for a new publish.
          var nowHave = created["have"] as JArray;
          // Without a fresh list the earlier answer stands.
          if (nowHave != null) {
            var nowSet = new HashSet<string>(nowHave.Select(t => t.ToString().ToLowerInvariant()), System.StringComparer.Ordinal);
            if (manifest.Any(f => have.Contains(f.Sha256) && !nowSet.Contains(f.Sha256))) {
              Fail(job, "delta_changed", "Der Server-Stand hat sich gerade geändert – bitte erneut veröffentlichen.", "The server state just changed – please publish again.");
              yield break;
            }
          }
        }

        // ---- 5. send the file
        job.Stage = PublishStage.Uploading;
        // With a delta the step text shows how many files are sent and how many bytes the server
        // already had.
        job.Progress.SetStep(have != null ? $"Lade {filesToUpload} von {manifest.Count} Dateien hoch ({ByteText.Size(bytesSkipped)} schon auf dem Server) …" : "Hochladen …",
          have != null ? $"Uploading {filesToUpload} of {manifest.Count} files ({ByteText.Size(bytesSkipped)} already on the server) …" : "Uploading …");
        job.Progress.BytesDone = 0;
        // Progress now counts zip bytes, not the unpacked sizes used while packing.
        job.Progress.BytesTotal = packedBytes;
        job.Progress.SetFile(Path.GetFileName(zip), packedBytes);
        ApiError err2 = null;
        // The upload watches CancelRequested; its success body is not needed.
        yield return PmfApi.Upload<JObject>("/uploads/" + uploadId, zip, job.Progress, () => job.CancelRequested, _ => { }, e => err2 = e);
        if (Canceled(job)) yield break;
        if (err2 != null) {
          // The send can fail when the confirmation is lost along the way (the HTTP layer retries
          // give up), although the package is complete on the server. Then proceed with the finalize.
          JObject st = null;
          // Only "received" or "done" count as complete; a failed status request leaves st null
          // and the send error stands.
          yield return PmfApi.Send<JObject>("GET", "/uploads/" + uploadId, null, r => st = r, _ => { }, true);
          var state = st?.Value<string>("state");
          if (state == "received" || state == "done") {
            Plugin.Log.LogInfo("[Online] Upload " + uploadId + ": Fehler beim Senden (" + err2.Code + "), aber der Server hat das Paket vollständig (" + state + ") – mache weiter.");
            err2 = null;
          }
        }
        if (err2 != null) { FailApi(job, err2, "Hochladen", "Uploading"); yield break; }

        // ---- 6. server is checking — the hint shows it is working, it is not a stall. A busy server (503) gets retried after its Retry-After.
        job.Stage = PublishStage.Finalizing;
        job.Progress.SetStep("Server prüft das Paket …", "Server is checking the package …");
        JObject fin = null; ApiError err3 = null;
        // At most six finalize attempts; only a 503 before the last attempt is retried, and any
        // other outcome ends the loop.
        for (var tries = 0; tries < 6; tries++) {
          fin = null; err3 = null;
          yield return PmfApi.Send<JObject>("POST", "/uploads/" + uploadId + "/finalize", new JObject(),
            r => fin = r, e => err3 = e, true);
          if (err3 == null || err3.Status != 503 || tries == 5) break;
          // Retry-After is clamped to 2–30 seconds: 0 becomes 2, 120 becomes 30.
          var wait = Mathf.Clamp(err3.RetryAfterSec, 2, 30);
          job.Progress.SetStep($"Server ausgelastet – neuer Versuch in {wait:0} s …", $"Server busy – retrying in {wait:0} s …");
          // The wait uses real time frame by frame and checks for cancel each frame.
          var until = Time.realtimeSinceStartup + wait;
          while (Time.realtimeSinceStartup < until) { if (Canceled(job)) yield break; yield return null; }
          // The normal step text comes back before the next attempt.
          job.Progress.SetStep("Server prüft das Paket …", "Server is checking the package …");
        }
        // Any remaining finalize error, including a sixth 503, fails the job.
        if (err3 != null) { FailApi(job, err3, "Server-Prüfung", "Server check"); yield break; }

        // The full reply is kept on the job, and its content feeds the link below.
        content = fin?["content"] as JObject;
        job.ServerReply = fin;
        // Warnings may be objects, shown as "path: detail", or plain values, shown as text.
        if (fin?["warnings"] is JArray warnings)
          foreach (var w in warnings) job.Warnings.Add(w.Type == JTokenType.Object ? w.Value<string>("path") + ": " + w.Value<string>("detail") : w.ToString());
        // Normal end of the loop after a successful finalize.
        break;
        }
        // ---- 7. local link (equal to the upload fingerprint as long as nothing was resized) + catalog
        var localCid = "";
        // Finish runs after the loop on a worker; its failure is only logged, because the upload
        // is already done, and the link is then written with empty cids.
        var uploadCid = "";
        {
          // The dictionary is copied to a local for the worker closure.
          var generatedSaved = generated;
          var finishTask = System.Threading.Tasks.Task.Run(() => {
            // overrides.Count > 0 tells Finish that the shipped textures differ from the folder; a
            // source without Finish gives empty cids.
            var r = src.Finish != null ? src.Finish(generatedSaved, overrides.Count > 0) : ("", "");
            localCid = r.Item1 ?? "";
            uploadCid = r.Item2 ?? "";
          });
          yield return Await(finishTask);
          if (finishTask.IsFaulted) Plugin.Log.LogWarning("[Online] Abschluss/cid nach dem Veröffentlichen: " + finishTask.Exception?.GetBaseException().Message);
        }
        // Each field prefers the server reply and falls back to local values. For a duplicate,
        // content is the one from the compare or create reply.
        var refOut = new MapRef {
          Id = content?.Value<string>("id") ?? oldLink?.Id ?? desiredId ?? "",
          Kind = src.Kind,
          Rev = content?.Value<int?>("rev") ?? 0,
          Pkg = content?.Value<string>("sha256") ?? content?.Value<string>("manifestSha") ?? "",
          Cid = content?.Value<string>("cid") ?? uploadCid,
          Title = meta2.Value<string>("title"),
          Visibility = content?.Value<string>("visibility") ?? job.Visibility,
          Size = content?.Value<long?>("unpackedSize") ?? job.Check.UnpackedBytes,
          Files = content?.Value<int?>("files") ?? job.Progress.FilesTotal,
          Author = PmfSession.SteamId ?? "",
        };
        // Without an own upload fingerprint (textures were resized), the link records the server's.
        if (string.IsNullOrEmpty(uploadCid) && !string.IsNullOrEmpty(refOut.Cid)) uploadCid = refOut.Cid;
        // The result is set before the link is written, so pollers can read it as soon as the
        // stage is Done.
        job.Result = refOut;
        // The link records what the next publish needs to recognize an update: the id, package
        // hash, both cids and whether textures were downscaled.
        WriteLink(mapDir, new OnlineLink {
          Id = refOut.Id, Rev = refOut.Rev, Pkg = refOut.Pkg, Visibility = refOut.Visibility,
          LocalCid = localCid, UploadCid = uploadCid, LocalRevision = src.LocalRevisionForLink, Title = refOut.Title,
          PublishedAt = System.DateTime.UtcNow.ToString("o"), Downscaled = overrides.Count > 0,
        });
        // The catalog is invalidated so the next lookup fetches the new state from the server.
        OnlineCatalog.Invalidate();

        job.Stage = PublishStage.Done;
        // A duplicate finishes with its own message, since nothing new was uploaded.
        job.Progress.SetStep(job.Duplicate ? "Schon online – nichts Neues hochgeladen." : "Veröffentlicht.", job.Duplicate ? "Already online – nothing new uploaded." : "Published.");
        job.Progress.Finish();
        Plugin.Log.LogInfo($"[Online] Veröffentlicht ({src.Kind}): {refOut.Id} Rev {refOut.Rev} ({refOut.Visibility}), Paket {Short(refOut.Pkg)}, {ByteText.Size(packedBytes)} gepackt, {job.Warnings.Count} Hinweise.");
        yield break;
      } finally {
        // A job still Running here, after an exception or an exit without a final stage, is marked
        // failed. The zip and stage folder are then removed in every case, and errors while
        // deleting are ignored.
        if (job.Running) Fail(job, "internal_error", "Unerwartet beendet.", "Ended unexpectedly.");
        try { if (File.Exists(zip)) File.Delete(zip); } catch { }
        try { if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true); } catch { }
      }
    }

    /// <summary>
    /// The first 12 characters of a hash for the log, or "–" when there is none.
    /// </summary>
    static string Short(string sha) => string.IsNullOrEmpty(sha) ? "–" : sha.Substring(0, Mathf.Min(12, sha.Length));
    /// <summary>
    /// Turns the manifest into path/sha256/size objects in list order; compare and create send the
    /// same shape.
    /// </summary>
    static JArray ManifestArray(List<ManifestFile> files) => new JArray(files.Select(f => (object)new JObject {
      ["path"] = f.Path, ["sha256"] = f.Sha256, ["size"] = f.Size,
    }).ToArray());

    /// <summary>Upload limits from /me (server-side truth).</summary>
    internal static IEnumerator FetchLimits(System.Action<UploadLimits> ok, System.Action<ApiError> fail) {
      // Starts from the defaults. Every failure path reports the error and then still delivers
      // these defaults, so callers always get limits.
      var limits = UploadLimits.Defaults;
      bool signed = false;
      yield return PmfSession.Ensure(s => signed = s);
      // Without a session the server is not asked.
      if (!signed) { fail?.Invoke(PmfSession.LastError ?? new ApiError()); ok?.Invoke(limits); yield break; }
      JObject me = null; ApiError err = null;
      yield return PmfApi.Get<JObject>("/me", r => me = r, e => err = e, true);
      // A failed or empty /me reply also falls back to the defaults.
      if (err != null || me == null) { fail?.Invoke(err ?? new ApiError()); ok?.Invoke(limits); yield break; }
      try {
        var q = me["quota"] as JObject;
        // The quota object sets used bytes and the limit; missing values keep used at 0 and the
        // default limit.
        if (q != null) { limits.QuotaUsedBytes = q.Value<long?>("used") ?? 0; limits.QuotaBytes = q.Value<long?>("limit") ?? limits.QuotaBytes; }
        var lm = me["limits"] as JObject;
        if (lm != null) {
          // Each field keeps its current value when absent. The limits block is read after quota,
          // so its quotaBytes and quotaUsedBytes win over the quota object.
          limits.MaxPackedBytes = lm.Value<long?>("maxPackedBytes") ?? limits.MaxPackedBytes;
          limits.MaxUnpackedBytes = lm.Value<long?>("maxUnpackedBytes") ?? limits.MaxUnpackedBytes;
          limits.MaxFileBytes = lm.Value<long?>("maxFileBytes") ?? limits.MaxFileBytes;
          limits.MaxTexturePx = lm.Value<int?>("maxTexturePx") ?? limits.MaxTexturePx;
          limits.MaxModelTriangles = lm.Value<int?>("maxModelTriangles") ?? limits.MaxModelTriangles;
          limits.DailyBytes = lm.Value<long?>("dailyBytes") ?? limits.DailyBytes;
          limits.DailyUsedBytes = lm.Value<long?>("dailyUsedBytes") ?? limits.DailyUsedBytes;
          limits.QuotaBytes = lm.Value<long?>("quotaBytes") ?? limits.QuotaBytes;
          limits.QuotaUsedBytes = lm.Value<long?>("quotaUsedBytes") ?? limits.QuotaUsedBytes;
        }
      } catch (System.Exception e) { Plugin.Log.LogWarning("[Online] Grenzen lesen: " + e.Message); }
      // A parse error leaves a partly filled object, which is still delivered.
      ok?.Invoke(limits);
    }

    /// <summary>The online upload of a map, if the map still matches its link and the upload is still online.</summary>
    internal static IEnumerator FindPublished(string mapDir, System.Action<MapRef> ok, System.Action<ApiError> fail) {
      // No link means never published: the success callback gets null, not an error.
      var link = ReadLink(mapDir);
      if (link == null) { ok?.Invoke(null); yield break; }
      // A downloaded map: its link points at the download and is checked against the installed package.
      if (string.Equals(link.Source, "download", System.StringComparison.OrdinalIgnoreCase)) {
        // A downloaded map is checked against the installed package, or the recorded package when
        // none is installed.
        var installed = MapStore.NormPkg(link.Installed) ?? MapStore.NormPkg(link.Pkg);
        // The link is rewritten into the published form. The online id and revision replace the
        // local ones when set, the cid becomes LocalCid, and visibility comes from the catalog
        // entry if there is one.
        link = new OnlineLink {
          Id = string.IsNullOrWhiteSpace(link.OnlineId) ? link.Id : link.OnlineId.Trim(),
          Rev = link.OnlineRev > 0 ? link.OnlineRev : link.Rev,
          Pkg = installed ?? "",
          LocalCid = link.Cid ?? "",
          Title = link.Title,
          Visibility = OnlineCatalog.Find(PublishKind.Map, string.IsNullOrWhiteSpace(link.OnlineId) ? link.Id : link.OnlineId.Trim())?.Visibility ?? link.Visibility,
        };
        // Without a package or a cid there is nothing to compare, so the map counts as not
        // published.
        if (installed == null || string.IsNullOrEmpty(link.LocalCid)) { ok?.Invoke(null); yield break; }
      }
      // Is this still the same map? The fingerprint of what is on disk must match the link (or at least the upload fingerprint).
      string cid = null;
      // The folder fingerprint is computed on a worker since it reads the whole folder.
      var t = System.Threading.Tasks.Task.Run(() => cid = MapIdentity.CidOf(mapDir, out _));
      yield return Await(t);
      // The current fingerprint must match LocalCid or, when set, UploadCid, ignoring case; a
      // failed computation counts as changed.
      if (t.IsFaulted || (!string.Equals(cid, link.LocalCid, System.StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(link.UploadCid) || !string.Equals(cid, link.UploadCid, System.StringComparison.OrdinalIgnoreCase)))) {
        ok?.Invoke(null); yield break;                                                  // edited since → needs an update
      }
      // The sign-in result is not checked; the resolve below passes the session's validity as its
      // own flag.
      yield return PmfSession.Ensure(_ => { });
      // Is it still online? Ask the server instead of guessing.
      JObject res = null; ApiError err = null;
      // The request always uses type "map" and sends the recorded package hash together with the
      // id.
      var body = new JObject { ["refs"] = new JArray(new JObject { ["type"] = "map", ["id"] = link.Id, ["sha256"] = link.Pkg }) };
      yield return PmfApi.Send<JObject>("POST", "/resolve", body, r => res = r, e => err = e, PmfSession.Valid);
      if (err != null) { fail?.Invoke(err); yield break; }
      // Only the first result is read; a missing result counts as unknown.
      var first = (res?["results"] as JArray)?.FirstOrDefault() as JObject;
      var status = first?.Value<string>("status") ?? "unknown";
      // Unknown and removed mean not online; any other status yields a MapRef.
      if (status == "unknown" || status == "removed") { ok?.Invoke(null); yield break; }
      // Cid reports the upload fingerprint when one was recorded, otherwise the local one.
      ok?.Invoke(new MapRef {
        Id = link.Id,
        Rev = link.Rev,
        Pkg = link.Pkg,
        Cid = string.IsNullOrEmpty(link.UploadCid) ? link.LocalCid : link.UploadCid,
        Title = link.Title,
        Visibility = link.Visibility,
        Size = first?.Value<long?>("size") ?? 0,
      });
    }
    // ---------------------------------------------------------------- pipeline

    /// <summary>Fixed entry date, so the same files give the same zip.</summary>
    static readonly System.DateTimeOffset ZipEpoch = new System.DateTimeOffset(1980, 1, 1, 0, 0, 0, System.TimeSpan.Zero);

    /// <summary>Write the upload zip: <paramref name="files"/> (rel → path on disk, overrides applied) deflated, plus the already-encoded generated files (credits.json). Runs on a worker thread.</summary>
    static void Pack(List<(string rel, FileInfo file)> files, Dictionary<string, string> overrides, Dictionary<string, byte[]> generated, string zip, PublishJob job, System.Func<string, bool> include = null) {
      // Creates the upload folder, and any stale zip is deleted because ZipArchiveMode.Create
      // needs a file that does not exist yet.
      Directory.CreateDirectory(Path.GetDirectoryName(zip));
      if (File.Exists(zip)) File.Delete(zip);
      // One reusable copy buffer serves every entry.
      var buf = new byte[81920];
      using (var z = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create)) {
        var ordered = new List<(string rel, string source)>();
        // Each entry reads from its downscaled copy when overrides holds one.
        foreach (var (rel, info) in files) ordered.Add((rel, overrides.TryGetValue(rel, out var alt) ? alt : info.FullName));
        // Entries are sorted by ordinal path and stamped with ZipEpoch, so the same inputs give
        // the same zip bytes.
        ordered.Sort((a, b) => string.CompareOrdinal(a.rel, b.rel));
        foreach (var (rel, source) in ordered) {
          // Cancel returns in the middle of the zip; disposal still closes the archive, and
          // Routine deletes the file afterwards.
          if (job.CancelRequested) return;
          var packedLen = new FileInfo(source).Length;
          // A skipped file is reported as skipped bytes and as a skipped file, so the progress
          // totals still add up.
          if (include != null && !include(rel)) { job.Progress.AddSkipped(packedLen); job.Progress.FileDone(true); continue; }
          job.Progress.SetFile(rel, packedLen);
          // Already-compressed formats are stored as they are; deflating them again would only
          // cost time.
          var level = Compressed.Contains(Path.GetExtension(rel)) ? System.IO.Compression.CompressionLevel.NoCompression : System.IO.Compression.CompressionLevel.Optimal;
          var entry = z.CreateEntry(rel, level);
          entry.LastWriteTime = ZipEpoch;
          using (var s = File.OpenRead(source))
          using (var es = entry.Open()) {
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0) {
              es.Write(buf, 0, n);
              // Progress advances per block read, so large files move the bar smoothly.
              job.Progress.Add(n);
              if (job.CancelRequested) return;
            }
          }
          job.Progress.FileDone(false);
        }
        // Generated entries go last, in ordinal order, after all disk files.
        foreach (var kv in (generated ?? new Dictionary<string, byte[]>()).OrderBy(g => g.Key, System.StringComparer.Ordinal)) {
          // Skipped generated files count as done files but add no bytes, since their size was
          // never added per block.
          if (include != null && !include(kv.Key)) { job.Progress.FileDone(true); continue; }
          var entry = z.CreateEntry(kv.Key, System.IO.Compression.CompressionLevel.Optimal);
          entry.LastWriteTime = ZipEpoch;
          using (var es = entry.Open()) es.Write(kv.Value, 0, kv.Value.Length);
          job.Progress.FileDone(false);
        }
      }
    }

    /// <summary>Downscale one texture to maxEdge (bigger edge) — keeps the ratio, never upscales. PNG keeps its alpha, JPEG re-encodes. Synchronous, main thread (needs active RenderTexture).</summary>
    static string Downscale(string source, string target, int maxEdge) {
      Texture2D src = null, dst = null;
      // prevRT is saved so the finally block can restore the render target that was active before.
      RenderTexture tmp = null, prevRT = RenderTexture.active;
      try {
        // The 2×2 size is only a starting size; LoadImage resizes the texture to the decoded
        // image.
        src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(src, File.ReadAllBytes(source)))
          return Loc.Tr("Bild nicht lesbar", "image unreadable");
        // Scales by the longer edge; a value of 1 or more means the image already fits.
        float ratio = (float)maxEdge / Mathf.Max(src.width, src.height);
        if (ratio >= 1f) {                                       // already fits — copy as is
          Directory.CreateDirectory(Path.GetDirectoryName(target));
          // A fitting image is copied byte for byte, so it is never upscaled or re-encoded.
          File.Copy(source, target, true);
          return null;
        }
        // For 4096×3072 and a maxEdge of 2048, the ratio 0.5 gives 2048×1536; each side is at
        // least 1 pixel.
        int w = Mathf.Max(1, Mathf.RoundToInt(src.width * ratio)), h = Mathf.Max(1, Mathf.RoundToInt(src.height * ratio));
        tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Blit scales on the GPU into the temporary target; ReadPixels then copies the active
        // target into dst on the CPU.
        Graphics.Blit(src, tmp);
        RenderTexture.active = tmp;
        dst = new Texture2D(w, h, TextureFormat.RGBA32, false);
        dst.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        dst.Apply();
        // Files ending in .png are encoded as PNG, keeping alpha; every other file is encoded as
        // JPEG at quality 92.
        byte[] bytes = source.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase) ? dst.EncodeToPNG() : dst.EncodeToJPG(92);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllBytes(target, bytes);
        return null;
      } catch (System.Exception e) { return e.Message; }
      finally {
        // The active target is restored and the temporaries released on every path, including the
        // early returns and errors.
        RenderTexture.active = prevRT;
        if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
        if (src != null) Object.Destroy(src);
        if (dst != null) Object.Destroy(dst);
      }
    }

    /// <summary>Model findings that optimizing resolves — with the pass off they stay blockers.</summary>
    static bool IsModelProblem(string code) => code == "model_texture_too_large" || code == "model_too_complex";

    /// <summary>Refresh the workshop catalog entry of the folder that was just optimized.</summary>
    static void AfterContentOptimize(PublishSource src, List<ModelOptimizer.Result> results) {
      // Nothing to refresh without results.
      if (results.Count == 0) return;
      try {
        var dir = Path.GetFullPath(src.Dir);
        if (src.Kind == PublishKind.Asset) {
          // The asset entry is matched by full folder path, ignoring case, and gets the first
          // result without an error.
          var item = Airport.WorkshopAssets.Items.FirstOrDefault(i => i.Dir != null && string.Equals(Path.GetFullPath(i.Dir), dir, System.StringComparison.OrdinalIgnoreCase));
          var r = results.FirstOrDefault(x => x.Error == null);
          if (item != null && r != null) Airport.WorkshopAssets.AfterOptimize(item, r);
        } else if (src.Kind == PublishKind.Item) {
          // Items pass the whole result list to their entry; maps, biomes and other kinds do not
          // refresh anything here.
          var entry = Airport.WorkshopItems.Items.FirstOrDefault(i => i.Dir != null && string.Equals(Path.GetFullPath(i.Dir), dir, System.StringComparison.OrdinalIgnoreCase));
          if (entry != null) Airport.WorkshopItems.AfterOptimize(entry, results);
        }
      } catch (System.Exception e) { Plugin.Log.LogWarning("[Online] Workshop-Eintrag nach dem Optimieren: " + e.Message); }
    }
  }
}
