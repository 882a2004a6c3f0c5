/*
 * Prepares user content folders (3D assets, items and enemy types) for upload to the server.
 * OwnDir finds the editable folder for an id, SafeId turns a local id into a workshop id, and
 * Check validates the folder against origin, model, thumbnail, texture and size limits. Source
 * wraps the file list, the rewritten item.json and the content hash as delegates in a
 * PublishSource, which Publish passes to MapPublisher.Publish. State keeps a per-folder cache,
 * guarded by a lock, of the link file and a background content hash, so the UI can tell whether
 * local files differ from the linked version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorviNex.Airport;
using LorviNex.Build.Models;
using LorviNex.Build.Models.Optimize;
using LorviNex.Format;

namespace LorviNex.Online
{
    /// <summary>
    /// Publish / update of user content (enemy types, 3D assets, items) on the server.
    /// </summary>
    internal static class ContentPublisher
    {
        /// <summary>
        /// Kind strings: any value other than Item or Npc is handled as an asset by OwnDir and
        /// Source.
        /// </summary>
        internal const string Asset = "asset";
        internal const string Item = "item";
        internal const string Npc = "npc";
        /// <summary>
        /// Allows 3 to 48 characters: one leading a-z or 0-9, then 2 to 47 of a-z, 0-9, underscore
        /// or hyphen.
        /// </summary>
        static readonly Regex IdRe = new Regex("^[a-z0-9][a-z0-9_-]{2,47}$");
        static readonly string[] ModelExt = { ".glb", ".gltf", ".obj", ".fbx" };
        /// <summary>
        /// No byte-order mark, so the generated item.json bytes and the hash input have no
        /// preamble.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Cache keyed by folder path, ignoring case; each access holds a lock on the dictionary,
        /// and Forget removes entries.
        /// </summary>
        static readonly Dictionary<string, LinkState> States = new Dictionary<string, LinkState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-folder cache for State. Stamp is "total bytes:newest write ticks". Cid is filled in
        /// by a background task.
        /// </summary>
        sealed class LinkState
        {
            internal OnlineLink Link;
            internal Task Hashing;
            internal string Cid = "";
            internal string Stamp = "";
            /// <summary>
            /// Starts at -100 so that the first State call is always more than 2 seconds past it
            /// and refreshes at once.
            /// </summary>
            internal float CheckedAt = -100f;
        }

        /// <summary>
        /// 96 MiB, that is 100,663,296 bytes; Check uses whichever is smaller, this or the server's
        /// packed limit.
        /// </summary>
        internal const long MaxPackageBytes = 96L * 1024 * 1024;
        /// <summary>
        /// Also the edge length above which package textures are listed in OversizeTextures.
        /// </summary>
        internal const int ThumbMaxPx = 2048;
        internal const long ThumbMaxBytes = 2L * 1024 * 1024;

        /// <summary>The own on-disk folder of a content id, or null.</summary>
        internal static string OwnDir(string kind, string id)
        {
            // Registry entries that are downloaded (or, for items and assets, read-only) yield
            // null, so only folders the user owns are returned. An id that is not registered falls
            // back to Root/id when that folder holds an item.json.
            if (string.IsNullOrWhiteSpace(id)) return null;
            if (kind == Npc)
            {
                var n = WorkshopNpcs.Find(id);
                if (n != null) return n.Downloaded ? (string)null : n.Dir;
                var nd = Path.Combine(WorkshopNpcs.Root, id);
                return File.Exists(Path.Combine(nd, "item.json")) ? nd : null;
            }
            if (kind == Item)
            {
                var own = WorkshopItems.Find(id);
                if (own != null) return own.Downloaded || own.ReadOnly ? (string)null : own.Dir;
                var od = Path.Combine(WorkshopItems.Root, id);
                return File.Exists(Path.Combine(od, "item.json")) ? od : null;
            }
            var w = WorkshopAssets.Find(id);
            if (w != null) return w.Downloaded || w.ReadOnly ? (string)null : w.Dir;
            var dir = Path.Combine(WorkshopAssets.Root, id);
            return File.Exists(Path.Combine(dir, "item.json")) ? dir : null;
        }

        /// <summary>Safe workshop id for arbitrary local ids – lower-case, umlaut-free, 3-48.</summary>
        internal static string SafeId(string id)
        {
            // ToLowerInvariant runs before the umlaut replacements, so "Ä" also becomes "ae".
            // Example: "  Mein Schwert!" becomes "mein schwert!", then "mein_schwert_", and
            // trimming the end gives "mein_schwert".
            var s = (id ?? "").Trim().ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
            s = Regex.Replace(s, "[^a-z0-9_-]+", "_");
            // Runs of underscores are collapsed before leading symbols are stripped: "__x" first
            // becomes "_x", then "x", and padding turns it into "x00".
            s = Regex.Replace(s, "_{2,}", "_");
            s = Regex.Replace(s, "^[^a-z0-9]+", "");
            // Truncation comes before TrimEnd, so a cut at 48 characters cannot leave a trailing
            // underscore or hyphen.
            if (s.Length > 48) s = s.Substring(0, 48);
            s = s.TrimEnd('_', '-');
            if (s.Length == 0) return null;
            if (s.Length < 3) s = s.PadRight(3, '0');
            return IdRe.IsMatch(s) ? s : null;
        }

        /// <summary>
        /// Returns null when item.json is missing or unreadable, when it is not valid JSON, or when
        /// its top level is not an object.
        /// </summary>
        static JObject ReadMain(string dir)
        {
            try { return JObject.Parse(File.ReadAllText(Path.Combine(dir, "item.json"))); }
            catch { return null; }
        }

        internal static PublishSource Source(string kind, string dir)
        {
            // Normalizes kind so that the delegates built below close over one of the three known
            // values.
            kind = kind == Item ? Item : (kind == Npc ? Npc : Asset);
            var main = ReadMain(dir);
            var localId = main?.Value<string>("id");
            // Falls back to the folder name. Trailing separators are trimmed first; otherwise
            // GetFileName would return an empty string.
            if (string.IsNullOrWhiteSpace(localId))
                localId = Path.GetFileName((dir ?? "").TrimEnd('\\', '/'));
            // Non-string tag entries become null and are then dropped. Without a tags array the
            // result is an empty list.
            var tags = (main?["tags"] as JArray)?.Select(t => t.Type == JTokenType.String ? (string)t : null)
                .Where(t => !string.IsNullOrWhiteSpace(t)).ToList() ?? new List<string>();
            var rev = main?.Value<int?>("revision") ?? 1;
            // The Files and Generated delegates receive the target id; when it is null they use
            // SafeId(localId), and then the raw local id. Check ignores its second argument.
            // Finish ignores its arguments and returns a freshly computed content hash with an
            // empty second value.
            return new PublishSource
            {
                Kind = kind,
                Dir = dir ?? "",
                LocalId = localId,
                Title = string.IsNullOrWhiteSpace(main?.Value<string>("title")) ? localId : main.Value<string>("title"),
                Description = main?.Value<string>("description") ?? "",
                Tags = tags,
                LocalRevision = rev,
                LocalRevisionForLink = rev,
                DesiredId = SafeId(localId),
                Check = (limits, _) => Check(kind, dir, limits),
                Files = tid => PackageFiles(kind, dir, tid ?? SafeId(localId) ?? localId, null),
                Generated = tid => new Dictionary<string, byte[]>(StringComparer.Ordinal)
                {
                    ["item.json"] = MainJson(kind, dir, tid ?? SafeId(localId) ?? localId),
                },
                Finish = (files, hasThumb) => (ContentCid(kind, dir), ""),
            };
        }
        /// <summary>
        /// Uses the "file" field when that file exists, with backslashes turned into slashes.
        /// Otherwise it tries id plus each extension in ModelExt order, .glb first, at the folder
        /// root. It returns null when nothing matches.
        /// </summary>
        static string AssetModelRel(string dir, JObject doc)
        {
            var file = doc?.Value<string>("file");
            if (!string.IsNullOrWhiteSpace(file) && File.Exists(Path.Combine(dir, file))) return file.Replace('\\', '/');
            var id = doc?.Value<string>("id") ?? Path.GetFileName(dir);
            foreach (var ext in ModelExt) if (File.Exists(Path.Combine(dir, id + ext))) return id + ext;
            return null;
        }

        /// <summary>Files to upload with target-id arguments, sorted – one place for package and cid.</summary>
        internal static List<(string target, FileInfo file)> PackageFiles(string kind, string dir, string targetId, PublishCheck notes)
        {
            var list = new List<(string, FileInfo)>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
            // For assets, the model and a sidecar with the same stem are renamed to the target id.
            // Example: with model "tree.fbx" and target "oak", "tree.fbx" becomes "oak.fbx" and
            // "tree.forge.json" becomes "oak.forge.json".
            string modelRel = null, modelTarget = null, modelExt = "";
            if (kind == Asset)
            {
                modelRel = AssetModelRel(dir, ReadMain(dir));
                if (modelRel != null)
                {
                    modelExt = Path.GetExtension(modelRel).ToLowerInvariant();
                    modelTarget = modelRel.Substring(0, modelRel.Length - Path.GetExtension(modelRel).Length) + ".forge.json";
                }
            }
            foreach (var (rel, file) in MapPack.Files(dir))
            {
                // item.json is left out because MainJson generates the published copy.
                if (string.Equals(rel, "item.json", StringComparison.OrdinalIgnoreCase)) continue;
                if (kind == Npc && string.Equals(rel, "credits.json", StringComparison.OrdinalIgnoreCase)) continue;  // not published
                // Only votes.json files inside subfolders match this check, because of the leading
                // slash.
                if (rel.EndsWith("/votes.json", StringComparison.OrdinalIgnoreCase)) continue;
                if (kind == Npc && (rel.EndsWith("/.source.json", StringComparison.OrdinalIgnoreCase) || rel.EndsWith("/.forge-online.json", StringComparison.OrdinalIgnoreCase))) continue;
                var ext = Path.GetExtension(rel);
                // Rejects bundle and pmfc files, extensions not in MapPublisher.AllowedExt, and
                // paths with ".." or empty segments, such as a double slash. When notes is given,
                // each rejection adds a German and English note.
                if (ext.Equals(".bundle", StringComparison.OrdinalIgnoreCase) || ext.Equals(".pmfc", StringComparison.OrdinalIgnoreCase) || !MapPublisher.AllowedExt.Contains(ext) || rel.Split('/').Any(s => s == ".." || s.Length == 0))
                {
                    notes?.Notes.Add((rel + " wird nicht hochgeladen (Dateityp nicht erlaubt).", rel + " is not uploaded (file type not allowed)."));
                    continue;
                }
                // The model file is renamed after the target id on the server.
                var target = rel;
                if (modelRel != null && string.Equals(rel, modelRel, StringComparison.OrdinalIgnoreCase)) target = targetId + modelExt;
                else if (modelTarget != null && string.Equals(rel, modelTarget, StringComparison.OrdinalIgnoreCase)) target = targetId + ".forge.json";
                list.Add((target, file));
            }
            // Sorting by target name with ordinal comparison makes the list order independent of
            // how the file system enumerates files.
            list.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
            return list;
        }

        /// <summary>Remote main file – published copy.</summary>
        internal static byte[] MainJson(string kind, string dir, string targetId)
        {
            // A missing or invalid item.json yields an empty object, so the result always has
            // format and id.
            var doc = ReadMain(dir) ?? new JObject();
            if (kind == Asset)
            {
                var rel = AssetModelRel(dir, doc);
                doc["format"] = "peakasset/1";
                doc["id"] = targetId;
                // Lower-cases the extension, as PackageFiles does, so "file" names the renamed
                // model exactly.
                if (rel != null) doc["file"] = targetId + Path.GetExtension(rel).ToLowerInvariant();
            }
            else
            {
                if (kind == Npc)
                {
                    var lid = doc.Value<string>("id");
                    if (string.IsNullOrWhiteSpace(lid)) lid = Path.GetFileName((dir ?? "").TrimEnd('\\', '/'));
                    // RenameMain receives the old local id, taken from item.json or the folder
                    // name, and the new target id.
                    WorkshopNpcs.RenameMain(doc, lid, targetId);
                }
                doc["format"] = kind == Item ? "peakitem/1" : "peaknpc/1";
                doc["id"] = targetId;
                // Removes the sourceMap and sourceType fields from published enemy types.
                if (kind == Npc) { doc.Remove("sourceMap"); doc.Remove("sourceType"); }
            }
            return Utf8.GetBytes(doc.ToString(Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>Content version id – sha256 over "path + file hash" pairs.</summary>
        internal static string ContentCid(string kind, string dir)
        {
            // Returns an empty string for a missing folder. The hash input is
            // "path\nfile-sha256\n" for each file, in MapPack.Files order. The result is 64
            // lower-case hex characters.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "";
            var sb = new StringBuilder();
            foreach (var (rel, f) in MapPack.Files(dir))
            {
                // Suffix match without a slash, so any path ending in "votes.json" is skipped,
                // including one at the root.
                if (rel.EndsWith("votes.json", StringComparison.OrdinalIgnoreCase)) continue;
                if (!MapPublisher.AllowedExt.Contains(Path.GetExtension(rel))) continue;
                sb.Append(rel).Append('\n').Append(MapStore.Sha256File(f.FullName)).Append('\n');
            }
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Utf8.GetBytes(sb.ToString()))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Collects German and English problems with a code each. A missing folder or item.json
        /// stops at once; any other problem is recorded and checking continues. Any exception
        /// becomes io_error, and Ok is true only when no problem was added.
        /// </summary>
        internal static PublishCheck Check(string kind, string dir, UploadLimits limits)
        {
            var c = new PublishCheck();
            limits = limits ?? UploadLimits.Defaults;
            var kindDe = kind == Item ? "Item" : (kind == Npc ? "Gegnertyp" : "Asset");
            var kindEn = kind == Item ? "item" : (kind == Npc ? "enemy type" : "asset");
            // Local helper that closes over c, so helper methods that are passed Add write into
            // the same list.
            void Add(string code, string de, string en) => c.Problems.Add((code, de, en));
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) { Add("not_found", kindDe + "-Ordner fehlt.", "The " + kindEn + " folder is missing."); c.Ok = false; return c; }
                var main = ReadMain(dir);
                if (main == null) { Add("missing_item_json", "item.json fehlt oder ist kein gültiges JSON.", "item.json is missing or not valid JSON."); c.Ok = false; return c; }
                var localId = main.Value<string>("id");
                if (string.IsNullOrWhiteSpace(localId)) localId = Path.GetFileName(dir.TrimEnd('\\', '/'));
                // An unusable id is recorded but does not stop the check; sizes are still measured
                // further down.
                if (SafeId(localId) == null) Add("id_invalid", "Die ID „" + localId + "“ lässt sich nicht als Workshop-ID verwenden (a–z, 0–9, _ und -, 3–48 Zeichen).", "The id “" + localId + "” can’t be used as a workshop id (a–z, 0–9, _ and -, 3–48 characters).");
                if (kind == Npc)
                {
                    NpcChecks(c, dir, Add);
                }
                else
                {
                    AssetOrigin origin = null;
                    // A malformed origin is swallowed and treated like a missing one. Missing
                    // fields are then taken from an empty AssetOrigin.
                    try { origin = main["origin"]?.ToObject<AssetOrigin>(); }
                    catch { }
                    var missingOrigin = origin?.Missing() ?? new AssetOrigin().Missing();
                    if (missingOrigin.Count > 0)
                        Add("origin_missing", "Herkunft unvollständig: " + string.Join(", ", missingOrigin) + " – unter „Herkunft & Lizenz“ nachtragen.", "Origin incomplete: " + string.Join(", ", missingOrigin) + " – add it under “Origin & license”.");

                    if (kind == Asset)
                    {
                        // The fallback in AssetModelRel only finds root-level files with a known
                        // extension, so model_path and model_type can only come from the "file"
                        // field.
                        var modelRel = AssetModelRel(dir, main);
                        if (modelRel == null) Add("model_missing", "Die Modelldatei fehlt im Asset-Ordner.", "The model file is missing from the asset folder.");
                        else if (modelRel.Contains('/')) Add("model_path", "Die Modelldatei " + modelRel + " muss direkt im Asset-Ordner liegen.", "The model file " + modelRel + " must be at the root of the asset folder.");
                        else if (!ModelExt.Contains(Path.GetExtension(modelRel).ToLowerInvariant())) Add("model_type", modelRel + " ist kein GLB, glTF, OBJ oder FBX.", modelRel + " is not GLB, glTF, OBJ or FBX.");
                    }
                    else
                    {
                        // Models prefixed "game:" refer to built-in models, so only other models
                        // get the extension and file checks.
                        var model = main.Value<string>("model");
                        if (string.IsNullOrWhiteSpace(model)) Add("model_missing", "Das Item hat kein Modell.", "The item has no model.");
                        else if (!model.StartsWith("game:", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!ModelExt.Contains(Path.GetExtension(model).ToLowerInvariant())) Add("model_type", "Modell " + model + " ist kein GLB, glTF, OBJ oder FBX.", "Model " + model + " is not GLB, glTF, OBJ or FBX.");
                            else if (!File.Exists(Path.Combine(dir, model))) Add("model_missing", "Modelldatei " + model + " fehlt im Item-Ordner.", "Model file " + model + " is missing from the item folder.");
                        }
                        // A "file:" sound reference must point at a file inside the package.
                        if (main["sounds"] is JObject sounds) foreach (var so in sounds)
                        {
                            var path = so.Value != null && so.Value.Type == JTokenType.String ? (string)so.Value : null;
                            if (path == null || !path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) continue;
                            // Strips the five-character "file:" prefix. Rooted paths are rejected
                            // even when the file exists.
                            var rel = path.Substring(5);
                            if (Path.IsPathRooted(rel) || !File.Exists(Path.Combine(dir, rel))) Add("sound_missing", "Sound „" + so.Key + "“ (" + rel + ") liegt nicht im Item-Ordner – im Item-Editor einmal speichern.", "Sound “" + so.Key + "” (" + rel + ") is not in the item folder – save once in the item editor.");
                        }
                        if (main["ranged"] is JObject ranged && ranged.Value<string>("projectile") == "model")
                        {
                            var pm = ranged.Value<string>("projectileModel");
                            // The projectile model passes if it exists at its given relative path
                            // or by file name under projectile/.
                            if (!string.IsNullOrWhiteSpace(pm) && !File.Exists(Path.Combine(dir, pm)) && !File.Exists(Path.Combine(dir, "projectile", Path.GetFileName(pm))))
                                Add("model_missing", "Geschossmodell " + pm + " fehlt im Item-Ordner.", "Projectile model " + pm + " is missing from the item folder.");
                        }
                    }
                }

                // OptimizerKind maps enemy types to "map" for this lookup. The result feeds both
                // model and missing-file checks.
                var optMap = ContentOptimizer.Find(OptimizerKind(kind), dir, null, null);
                MapPublisher.ModelChecks(c, optMap, limits);
                MapPublisher.MissingFileChecks(c, dir, null, optMap);


                var thumb = Path.Combine(dir, "thumb.png");
                if (!File.Exists(thumb)) Add("thumb_missing", "Vorschaubild thumb.png fehlt – „Vorschaubild neu rendern“ erzeugt es.", "Preview image thumb.png is missing – “Re-render thumbnail” creates it.");
                else
                {
                    var thumbSize = new FileInfo(thumb).Length;
                    // An unreadable PNG skips the pixel check, but the byte-size check below still
                    // runs.
                    if (!MapPublisher.TryImageSize(thumb, out var tw, out var th)) Add("thumb_invalid", "thumb.png ist kein lesbares PNG.", "thumb.png is not a readable PNG.");
                    else if (tw > ThumbMaxPx || th > ThumbMaxPx) Add("thumb_too_large", "thumb.png hat " + tw + "×" + th + " px – höchstens " + ThumbMaxPx + " px.", "thumb.png is " + tw + "×" + th + " px – at most " + ThumbMaxPx + " px.");
                    if (thumbSize > ThumbMaxBytes) Add("thumb_too_large", "thumb.png ist " + ByteText.Size(thumbSize) + " groß – höchstens " + ByteText.Size(ThumbMaxBytes) + ".", "thumb.png is " + ByteText.Size(thumbSize) + " – at most " + ByteText.Size(ThumbMaxBytes) + ".");
                }

                // When the id is invalid, "x" is used as the target id so the package can still be
                // listed and measured; id_invalid was already added above.
                var targetId = SafeId(localId) ?? "x";
                var files = PackageFiles(kind, dir, targetId, c);
                long mainBytes = MainJson(kind, dir, targetId).Length;
                // The +1 counts the generated item.json, which PackageFiles leaves out.
                c.FileCount = files.Count + 1;
                c.UnpackedBytes = mainBytes;
                // Packed size is estimated as 35% for compressible data. Example: a 1,000,000-byte
                // item.json adds 350,000. Extensions in MapPublisher.Compressed count at full
                // size.
                c.PackedEstimate = mainBytes * 35 / 100;
                foreach (var (target, f) in files)
                {
                    var ext = Path.GetExtension(target);
                    var size = f.Length;
                    c.UnpackedBytes += size;
                    c.PackedEstimate += MapPublisher.Compressed.Contains(ext) ? size : size * 35 / 100;
                    if (size > c.LargestFileBytes) { c.LargestFileBytes = size; c.LargestFile = target; }
                    if (size > limits.MaxFileBytes) Add("file_too_large", target + " ist " + ByteText.Size(size) + " groß – erlaubt sind höchstens " + ByteText.Size(limits.MaxFileBytes) + " je Datei.", target + " is " + ByteText.Size(size) + " – at most " + ByteText.Size(limits.MaxFileBytes) + " per file are allowed.");
                    // thumb.png is excluded. Textures wider than 2048 are listed for downscaling
                    // even when under the server limit; a problem is added only above
                    // limits.MaxTexturePx.
                    if (MapPublisher.IsTexture(ext) && !target.Equals("thumb.png", StringComparison.OrdinalIgnoreCase) && MapPublisher.TryImageSize(f.FullName, out var bw, out var bh))
                    {
                        var edge = Math.Max(bw, bh);
                        if (edge > ThumbMaxPx) c.OversizeTextures.Add((target, bw, bh));
                        if (edge > limits.MaxTexturePx) Add("texture_too_large", "Textur " + target + " hat " + bw + "×" + bh + " px – erlaubt sind höchstens " + limits.MaxTexturePx + " px Kantenlänge (Verkleinern auf " + ThumbMaxPx + " hilft).", "Texture " + target + " is " + bw + "×" + bh + " px – at most " + limits.MaxTexturePx + " px per side are allowed (downscaling to " + ThumbMaxPx + " fixes it).");
                    }
                }

                // The smaller of the server limit and 96 MiB applies.
                var packageLimit = Math.Min(limits.MaxPackedBytes, MaxPackageBytes);
                if (c.UnpackedBytes > limits.MaxUnpackedBytes) Add("too_large", "Entpackt " + ByteText.Size(c.UnpackedBytes) + " – erlaubt sind " + ByteText.Size(limits.MaxUnpackedBytes) + ".", ByteText.Size(c.UnpackedBytes) + " unpacked – " + ByteText.Size(limits.MaxUnpackedBytes) + " are allowed.");
                if (c.PackedEstimate > packageLimit) Add("too_large", "Gepackt wären es etwa " + ByteText.Size(c.PackedEstimate) + " – erlaubt sind " + ByteText.Size(packageLimit) + " je " + kindDe + ".", "Packed it would be about " + ByteText.Size(c.PackedEstimate) + " – " + ByteText.Size(packageLimit) + " per " + kindEn + " are allowed.");
                // Skipped when DailyBytes is 0 or less. Example: 900 MB used plus a 150 MB
                // estimate against a 1 GB limit triggers it.
                if (limits.DailyBytes > 0 && limits.DailyUsedBytes + c.PackedEstimate > limits.DailyBytes) Add("rate_limited", "Tagesmenge erreicht: heute schon " + ByteText.Size(limits.DailyUsedBytes) + " von " + ByteText.Size(limits.DailyBytes) + " hochgeladen – morgen wieder.", "Daily upload volume reached: " + ByteText.Size(limits.DailyUsedBytes) + " of " + ByteText.Size(limits.DailyBytes) + " uploaded today – try again tomorrow.");
                // Checks only the quota already used; the estimate of this upload is not added
                // here.
                if (limits.QuotaBytes > 0 && limits.QuotaUsedBytes >= limits.QuotaBytes) Add("quota_exceeded", "Dein Speicher ist voll (" + ByteText.Size(limits.QuotaUsedBytes) + " von " + ByteText.Size(limits.QuotaBytes) + ") – lösche alte Inhalte.", "Your storage is full (" + ByteText.Size(limits.QuotaUsedBytes) + " of " + ByteText.Size(limits.QuotaBytes) + ") – delete old content.");
            }
            catch (Exception ex) { Add("io_error", "Ordner lesen: " + ex.Message, "Reading the folder: " + ex.Message); }
            // Recomputed here so that an io_error caught above also sets Ok to false.
            c.Ok = c.Problems.Count == 0;
            return c;
        }

        /// <summary>
        /// Maps a content kind to the optimizer's kind name; unknown kinds pass through unchanged.
        /// </summary>
        internal static string OptimizerKind(string kind)
        {
            if (kind == Item) return Item;
            if (kind == Npc) return "map";
            if (kind == Asset) return Asset;
            return kind;
        }

        /// <summary>Lokaler Restcheck der Gegnertyp-Bestandsaufnahme: Körpermodell noch im Paket? Item
        /// (Beute/Gespräch) noch im Paket? Paket-Id als Typ vorhanden? Noch keine Herkunft?</summary>
        static void NpcChecks(PublishCheck c, string dir, Action<string, string, string> P)
        {
            // Without any types it stops after one problem, since the remaining checks iterate the
            // types.
            var data = WorkshopNpcs.Read(dir);
            if (data == null || data.Types == null || data.Types.Count == 0)
            { P("format_unsupported", "Das Paket enthält keinen Gegnertyp.", "The package contains no enemy type."); return; }
            // The package id must match the id of one type, ignoring case.
            if (!data.Types.Any(t => string.Equals(t.Id, data.Id, StringComparison.OrdinalIgnoreCase)))
                P("format_unsupported", "Kein Typ mit der Paket-ID „" + data.Id + "“.", "No type with the package id “" + data.Id + "”.");
            foreach (var t in data.Types)
                if (ModelLibrary.IsModel(t.Body) && WorkshopNpcs.ModelFile(dir, t.Body) == null)
                    P("not_self_contained", "Körpermodell " + t.Body + " von „" + t.Id + "“ fehlt im Paket – im Editor erneut teilen.", "Body model " + t.Body + " of “" + t.Id + "” is missing from the package – share it again from the editor.");
            // Every item referenced by a type must be present as items/<id>/item.json inside the
            // package.
            foreach (var iref in WorkshopNpcs.ItemRefs(data.Types))
                if (!File.Exists(Path.Combine(dir, "items", iref, "item.json")))
                    P("not_self_contained", "Item „" + iref + "“ (Beute/Gespräch) fehlt im Paket – im Editor erneut teilen.", "Item “" + iref + "” (drop/dialog) is missing from the package – share it again from the editor.");
            var missingOrigins = WorkshopNpcs.MissingOrigins(dir, data);
            if (missingOrigins.Count > 0)
                P("origin_missing", "Herkunft fehlt für " + string.Join(", ", missingOrigins) + " – beim 3D-Asset bzw. Item unter „Herkunft & Lizenz“ nachtragen, dann im Editor erneut teilen.", "Origin missing for " + string.Join(", ", missingOrigins) + " – add it on the 3D asset or item under “Origin & license”, then share again from the editor.");
        }

        internal static PublishJob Publish(string kind, string dir, PublishMeta meta, bool downscale = true, bool optimizeModels = true)
        {
            // Source is built before Forget. Forget drops the cached link state, so the next State
            // call rereads the link from disk.
            var src = Source(kind, dir);
            Forget(dir);
            return MapPublisher.Publish(src, meta, downscale, optimizeModels);
        }

        internal static void Forget(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            lock (States) States.Remove(dir);
        }

        internal static OnlineLink State(string kind, string dir, out bool changed)
        {
            changed = false;
            if (string.IsNullOrEmpty(dir)) return null;
            LinkState st;
            // Only the lookup and insertion are locked; the entry's fields are then read and
            // written outside the lock.
            lock (States) if (!States.TryGetValue(dir, out st)) States[dir] = st = new LinkState();
            var now = Time.realtimeSinceStartup;
            // Refreshes at most every 2 seconds of real time; between refreshes the cached link
            // and hash are reused.
            if (now - st.CheckedAt > 2f)
            {
                st.CheckedAt = now;
                st.Link = MapPublisher.ReadLink(dir);
                // A new hash is started only when no previous hashing task is still running.
                if (st.Link != null && (st.Hashing == null || st.Hashing.IsCompleted))
                {
                    var stamp = "";
                    try
                    {
                        long n = 0, newest = 0;
                        // The stamp is total bytes plus the newest write time. Example: two files
                        // of 100 and 50 bytes give "150:<ticks>". A read error leaves it as "".
                        foreach (var (_, f) in MapPack.Files(dir)) { n += f.Length; newest = Math.Max(newest, f.LastWriteTimeUtc.Ticks); }
                        stamp = n + ":" + newest;
                    }
                    catch { }
                    if (stamp != st.Stamp)
                    {
                        st.Stamp = stamp;
                        // The task writes into this entry object; if hashing throws, Cid is set to
                        // "".
                        var s = st;
                        st.Hashing = Task.Run(() => { try { s.Cid = ContentCid(kind, dir); } catch { s.Cid = ""; } });
                    }
                }
            }
            // changed stays false until a hash has finished with a non-empty result. After that it
            // compares the hash with the link's LocalCid, ignoring case.
            if (st.Link != null && st.Hashing != null && st.Hashing.IsCompleted && !string.IsNullOrEmpty(st.Cid))
                changed = !string.Equals(st.Cid, st.Link.LocalCid, StringComparison.OrdinalIgnoreCase);
            return st.Link;
        }
    }
}
