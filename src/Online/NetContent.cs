/*
 * Moves the models and item folders of a downloaded map into content-addressed shared folders
 * under the assets, items and npcs roots, and replaces the map's copies with hardlinks so each
 * file's data is stored once on disk. Split walks a freshly installed map and turns each model or
 * item into a Part list through Parts. Share then names the folder from the id plus a hash of the
 * sorted path/SHA pairs, builds it or repairs a reused one, and merges `.source.json`.
 * InstallPackage applies the same naming to a complete downloaded package by moving its staging
 * folder into place. Remove sends an unused folder to the trash, and Sweep deletes unused folders
 * in two passes separated by a one-day grace period. The static Gate lock is held around the
 * folder creation, moves and deletions in these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Net;

namespace LorviNex.Online
{
    /// <summary>Netz-Inhalte (3D-Modelle und Items) gehören in eigene Ordner — nicht in `map/`.</summary>
    internal static class NetContent
    {
        internal const string AssetsName = "assets";
        internal const string ItemsName = "items";
        internal const string NpcsName = "npcs";
        /// <summary>
        /// Metadata file kept inside every content folder. Parts skips it and InstallPackage leaves
        /// it out of the hash, so rewriting it never changes the folder's name.
        /// </summary>
        internal const string SourceName = ".source.json";
        /// <summary>
        /// Marker file that Sweep writes into an unused folder. Its write time starts the grace
        /// period, and Share and InstallPackage delete it when the folder is in use again.
        /// </summary>
        const string OrphanName = ".unbenutzt";
        /// <summary>
        /// Minimum age before Sweep deletes a marked folder or a leftover `.neu-` staging folder.
        /// </summary>
        static readonly TimeSpan Grace = TimeSpan.FromDays(1);
        /// <summary>
        /// Shared lock so that concurrent splits, installs, removals and sweeps do not create, move
        /// or delete the same content folders at the same time.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// UTF-8 without a byte-order mark, used for every JSON file written here.
        /// </summary>
        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// The roots are recomputed from MapStore.NetRoot on each access, so they follow any change
        /// to it.
        /// </summary>
        internal static string AssetsRoot => Path.Combine(MapStore.NetRoot, AssetsName);
        internal static string ItemsRoot => Path.Combine(MapStore.NetRoot, ItemsName);
        internal static string NpcsRoot => Path.Combine(MapStore.NetRoot, NpcsName);

        /// <summary>
        /// Matches case-insensitively, so "Item" maps to the items root. Any other value, including
        /// null or "asset", falls back to the assets root.
        /// </summary>
        static string RootOf(string kind)
        {
            if (string.Equals(kind, "item", StringComparison.OrdinalIgnoreCase)) return ItemsRoot;
            if (string.Equals(kind, "npc", StringComparison.OrdinalIgnoreCase)) return NpcsRoot;
            return AssetsRoot;
        }

        // -------------------------------------------------------------- source

        /// <summary>`.source.json` eines heruntergeladenen Inhalts-Ordners.</summary>
        internal sealed class SourceInfo
        {
            [JsonProperty("kind")] public string Kind = "";
            [JsonProperty("id")] public string Id = "";
            [JsonProperty("title")] public string Title = "";
            [JsonProperty("author")] public string Author = "";
            [JsonProperty("license")] public string License = "";
            /// <summary>
            /// Full 64-digit hex content hash. The folder name carries only its first 12 digits.
            /// </summary>
            [JsonProperty("hash")] public string Hash = "";
            /// <summary>
            /// Rev and Pkg are omitted from the JSON while they hold their defaults. FindInstalled
            /// matches packages by Pkg.
            /// </summary>
            [JsonProperty("rev", DefaultValueHandling = DefaultValueHandling.Ignore)] public int Rev = 0;
            [JsonProperty("pkg", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Pkg = "";
            /// <summary>
            /// Map ids that contributed this content. Share adds to it, but UsedBy does not read
            /// it.
            /// </summary>
            [JsonProperty("fromMaps")] public List<string> FromMaps = new List<string>();
            /// <summary>
            /// Map folder names relative to MapStore.NetRoot. UsedBy checks these to decide whether
            /// the folder is still needed.
            /// </summary>
            [JsonProperty("mapDirs")] public List<string> MapDirs = new List<string>();
            /// <summary>
            /// Round-trip ("o") UTC timestamp. Share sets it only when empty, while InstallPackage
            /// refreshes it on every install.
            /// </summary>
            [JsonProperty("downloadedAt")] public string DownloadedAt = "";
            /// <summary>
            /// Raw origin JSON stored unchanged. It is left out of the file when null.
            /// </summary>
            [JsonProperty("origin", NullValueHandling = NullValueHandling.Ignore)] public JToken Origin;
        }

        /// <summary>
        /// Returns null both for a missing file and for unreadable JSON, and callers treat either
        /// case as "no metadata yet".
        /// </summary>
        internal static SourceInfo ReadSource(string dir)
        {
            try
            {
                string p = Path.Combine(dir, SourceName);
                return File.Exists(p) ? JsonConvert.DeserializeObject<SourceInfo>(File.ReadAllText(p)) : null;
            }
            catch { return null; }
        }

        /// <summary>Reine Inhaltsordner (<c>*@hash</c>) in <c>assets/</c> und <c>items/</c> — auch verwaiste.</summary>
        internal static IEnumerable<string> SharedDirs()
        {
            // Takes directories matching "*@*" from the assets and items roots only, not npcs, as
            // full paths. An unreadable root is skipped rather than failing the whole listing.
            var result = new List<string>();
            foreach (string root in new[] { AssetsRoot, ItemsRoot })
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    result.AddRange(Directory.GetDirectories(root, "*@*").Select(Path.GetFullPath));
                }
                catch { }
            }
            return result;
        }

        internal static bool IsShared(string path)
        {
            try
            {
                // True only for paths strictly below the assets or items root, compared
                // case-insensitively. The appended separator means ".../assets" itself and a
                // sibling such as ".../assetsOld/x" do not match. Any path error yields false.
                string full = Path.GetFullPath(path);
                foreach (string root in new[] { AssetsRoot, ItemsRoot })
                    if (full.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>Datei im Karten-Ordner aufbrechen, bevor sie überschrieben wird (Hardlink-geteilt!).</summary>
        internal static void BreakLink(string file)
        {
            // Deleting a hardlinked name removes only that name and leaves the other links and
            // their data in place. A later write therefore creates a separate file instead of
            // changing every linked copy.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }

        // ------------------------------------------------------------ split

        /// <summary>
        /// Legt die Items und Modelle einer gerade installierten Karte unter `items/` und `assets/`
        /// (Inhalts-Ordner je SHA), verknüpft sie mit der Karte — die liegen nie doppelt auf der Platte.
        /// Best-effort: scheitert es, bleibt die Karte eigenständig (wie bisher).
        /// </summary>
        internal static void Split(string mapDir, MapRef r, Manifest m)
        {
            // A missing or empty map directory makes the split a silent no-op.
            if (string.IsNullOrEmpty(mapDir) || !Directory.Exists(mapDir)) return;
            try
            {
                // Manifest SHAs keyed by forward-slash path and lowercased. Keys compare
                // case-insensitively, and a later entry with the same path overwrites an earlier
                // one.
                var shas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (m?.Files != null)
                    foreach (ManifestFile f in m.Files)
                        if (!string.IsNullOrEmpty(f.Path)) shas[f.Path.Replace('\\', '/')] = (f.Sha256 ?? "").ToLowerInvariant();
                string mapId = r?.Id;
                // Without an id from the MapRef, the map header's id is used, and failing that the
                // folder name.
                if (string.IsNullOrWhiteSpace(mapId))
                {
                    MapIdentity.ReadHeader(mapDir, out string headerId, out _, out _);
                    mapId = headerId ?? Path.GetFileName(mapDir);
                }
                // Trailing separators are trimmed so that ".../foo/" still yields "foo". UsedBy
                // later resolves this name under NetRoot.
                string mapDirName = Path.GetFileName(Path.GetFullPath(mapDir).TrimEnd('\\', '/'));
                // Credits are keyed "type:id", for example "model:tree" or "item:lamp".
                Dictionary<string, JObject> credits = ReadCredits(mapDir);

                int assetCount = 0, itemCount = 0, reused = 0;
                long linked = 0;
                // The whole split runs under Gate, so a Sweep cannot delete a reused folder while
                // links into it are being made.
                lock (Gate)
                {
                    // ---- Modelle: je Wurzel-.glb/.gltf ein Ordner mit allen abhängigen Dateien.
                    string modelsDir = Path.Combine(mapDir, "models");
                    // Files are taken in ordinal order so runs are deterministic. The model file
                    // comes first in rels, so parts[0] is the model itself and its SHA goes into
                    // item.json.
                    if (Directory.Exists(modelsDir))
                        foreach (string file in Directory.GetFiles(modelsDir)
                                 .Where(ModelImport.IsModel)
                                 .OrderBy(f => f, StringComparer.Ordinal))
                        {
                            try
                            {
                                var rels = new List<string> { Path.GetFileName(file) };
                                rels.AddRange(ModelImport.Dependencies(file));
                                List<Part> parts = Parts(modelsDir, "models/", rels, shas);
                                if (parts.Count == 0) continue;
                                string name = Path.GetFileNameWithoutExtension(file);
                                credits.TryGetValue("model:" + name, out JObject entry);
                                JObject origin = entry?["origin"] as JObject;
                                // Each metadata field prefers the credits entry and its origin.
                                // Title falls back to a prettified name, and author falls back to
                                // the map's author.
                                var src = new SourceInfo
                                {
                                    Kind = "asset",
                                    Id = name,
                                    Title = Clean(entry?.Value<string>("title")) ?? Airport.WorkshopAssets.PrettyTitle(name),
                                    Author = Clean(origin?.Value<string>("creator")) ?? r?.Author ?? "",
                                    License = Clean(origin?.Value<string>("license")) ?? "",
                                    Origin = origin
                                };
                                string modelSha = parts[0].Sha;
                                string modelName = Path.GetFileName(file);
                                // Share returns true when the content folder already existed, and
                                // only those folders count as reused. assetCount counts new and
                                // reused folders alike.
                                if (Share(AssetsRoot, parts, src, mapId, mapDirName, ref linked,
                                        d => WriteAssetMeta(d, src, modelName, modelSha))) reused++;
                                assetCount++;
                            }
                            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Online] Modell '" + Path.GetFileName(file) + "' nicht aufgeteilt: " + ex.Message); }
                        }

                    // ---- Items: je Ordner in `items/` ein Inhalts-Ordner.
                    string itemsDir = Path.Combine(mapDir, ItemsName);
                    // Each subfolder of the map's items directory becomes one content folder.
                    // Every file found recursively gets a path relative to that subfolder, and the
                    // manifest lookup prefix is "items/<folder>/".
                    if (Directory.Exists(itemsDir))
                        foreach (string dir in Directory.GetDirectories(itemsDir).OrderBy(x => x, StringComparer.Ordinal))
                        {
                            try
                            {
                                string root = Path.GetFullPath(dir).TrimEnd('\\', '/');
                                var rels = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                                    .Select(f => f.Substring(root.Length).TrimStart('\\', '/')).ToList();
                                List<Part> parts = Parts(root, "items/" + Path.GetFileName(root) + "/", rels, shas);
                                // Folders without a top-level item.json are left in the map and
                                // not shared.
                                if (parts.Count == 0 || !parts.Any(p => p.Rel == "item.json")) continue;
                                ItemDef def = Build.Items.CustomItems.Read(root);
                                // The id from item.json wins. Without one, the folder name is
                                // used.
                                string id = string.IsNullOrWhiteSpace(def?.Id) ? Path.GetFileName(root) : def.Id;
                                credits.TryGetValue("item:" + id, out JObject entry);
                                // The item definition's own origin takes precedence over the
                                // credits entry. License follows the same order before defaulting
                                // to empty.
                                JToken origin = def?.Origin != null ? JToken.FromObject(def.Origin) : entry?["origin"];
                                var src = new SourceInfo
                                {
                                    Kind = "item",
                                    Id = id,
                                    Title = Clean(def?.Title) ?? Clean(entry?.Value<string>("title")) ?? Airport.WorkshopAssets.PrettyTitle(id),
                                    Author = Clean(def?.Author) ?? r?.Author ?? "",
                                    License = Clean(def?.Origin?.License) ?? Clean((origin as JObject)?.Value<string>("license")) ?? "",
                                    Origin = origin
                                };
                                // No meta writer is passed, because items already carry their own
                                // item.json among the linked parts.
                                if (Share(ItemsRoot, parts, src, mapId, mapDirName, ref linked, null)) reused++;
                                itemCount++;
                            }
                            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Online] Item-Ordner '" + Path.GetFileName(dir) + "' nicht aufgeteilt: " + ex.Message); }
                        }
                }

                // Linked bytes are shown as megabytes in German number format. For example,
                // 3145728 bytes gives "3,0".
                if (assetCount + itemCount > 0)
                    Plugin.Log.LogInfo(string.Format(
                        "[Forge/Online] Karte '{0}': {1} Item(s) und {2} Modell(e) in eigene Ordner gelegt ({3} MB verknüpft, {4} Ordner wiederverwendet).",
                        mapId, itemCount, assetCount, (linked / 1048576.0).ToString("0.0", De), reused));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Online] Inhalte nicht in eigene Ordner gelegt: " + ex.Message); }
        }

        /// <summary>
        /// Rel is the forward-slash path inside the content folder. Full is the absolute path of
        /// the file in the map. Sha is lowercase hex and Size is in bytes.
        /// </summary>
        sealed class Part
        {
            internal string Rel, Full, Sha; internal long Size;
        }

        /// <summary>Dateien einer Inhalts-Wurzel mit ihrem Hash — SHA aus dem Manifest wird übernommen.</summary>
        static List<Part> Parts(string baseDir, string mapPrefix, IEnumerable<string> rels, Dictionary<string, string> shas)
        {
            // Paths are normalised to forward slashes without a leading slash. Empty paths, paths
            // containing "..", case-insensitive duplicates, `.source.json` and missing files are
            // skipped. The manifest SHA is reused only when it is 64 characters; otherwise the
            // file is hashed. For example, raw "\sub\a.png" becomes "sub/a.png" and is looked up
            // as "items/box/sub/a.png".
            var parts = new List<Part>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in rels)
            {
                string rel = (raw ?? "").Replace('\\', '/').TrimStart('/');
                if (rel.Length == 0 || rel.Contains("..") || !seen.Add(rel)) continue;
                if (string.Equals(Path.GetFileName(rel), SourceName, StringComparison.OrdinalIgnoreCase)) continue;
                string full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                var fi = new FileInfo(full);
                if (!fi.Exists) continue;
                string sha = shas.TryGetValue(mapPrefix + rel, out string s) && s.Length == 64 ? s : MapStore.HashFile(full);
                parts.Add(new Part { Rel = rel, Full = full, Sha = sha, Size = fi.Length });
            }
            return parts;
        }

        /// <summary>Legt einen Inhalts-Ordner an (oder nutzt einen vorhandenen erneut) und verlinkt darauf.</summary>
        static bool Share(string root, List<Part> parts, SourceInfo src, string mapId, string mapDirName,
            ref long linked, Action<string> writeMeta)
        {
            // The hash covers "path\nsha\n" lines sorted ordinally, so the same files with the
            // same contents give the same folder regardless of input order. File sizes do not take
            // part.
            var sb = new System.Text.StringBuilder();
            foreach (Part p in parts.OrderBy(p => p.Rel, StringComparer.Ordinal))
                sb.Append(p.Rel).Append('\n').Append(p.Sha).Append('\n');
            string hash;
            using (SHA256 hs = SHA256.Create())
                hash = BitConverter.ToString(hs.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").ToLowerInvariant();

            // The folder name is the safe id plus "@" and the first 12 hex digits of the content
            // hash. Different ids with identical files therefore get separate folders.
            string dir = Path.Combine(root, MapStore.SafeName(src.Id) + "@" + hash.Substring(0, 12));
            bool reused = Directory.Exists(dir);
            // A new folder is assembled in a randomly named `.neu-` staging folder and renamed
            // only when complete, so the final name never points at a partial folder. Sweep later
            // removes staging folders older than Grace.
            if (!reused)
            {
                Directory.CreateDirectory(root);
                string staging = Path.Combine(root, ".neu-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                foreach (Part p in parts)
                {
                    string target = Path.Combine(staging, p.Rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target) ?? staging);
                    // Files that cannot be hardlinked, for example because they are on another
                    // drive, are copied, and only linked bytes are counted.
                    if (Link(target, p.Full)) linked += p.Size;
                    else File.Copy(p.Full, target, true);
                }
                writeMeta?.Invoke(staging);
                Directory.Move(staging, dir);
            }
            else
            {
                // In a reused folder each file is checked by size and hash. A missing or differing
                // file is re-created from the map's copy. A matching file stays, and the map's
                // file is swapped for a link to it.
                foreach (Part p in parts)
                {
                    string target = Path.Combine(dir, p.Rel.Replace('/', Path.DirectorySeparatorChar));
                    bool ok = false;
                    try { ok = File.Exists(target) && new FileInfo(target).Length == p.Size && MapStore.HashFile(target) == p.Sha; }
                    catch { }
                    if (!ok)
                    {
                        BreakLink(target);
                        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? dir);
                        if (Link(target, p.Full)) linked += p.Size;
                        else File.Copy(p.Full, target, true);
                    }
                    else if (Relink(p.Full, target)) linked += p.Size;
                }
                // Asset metadata is written into a reused folder only when it has no item.json
                // yet, so an existing one is kept.
                if (writeMeta != null && !File.Exists(Path.Combine(dir, "item.json"))) writeMeta(dir);
            }

            // Both the shared path and the map's path are recorded with their SHA in MapStore.
            foreach (Part p in parts)
            {
                string mapFile = Path.Combine(dir, p.Rel.Replace('/', Path.DirectorySeparatorChar));
                MapStore.NoteFile(mapFile, p.Sha);
                MapStore.NoteFile(p.Full, p.Sha);
            }

            // Existing metadata wins for title, author, license and origin, and src fills only
            // empty values. Kind, id and hash are always overwritten. The map id and map folder
            // are appended case-insensitively without duplicates.
            SourceInfo info = ReadSource(dir) ?? src;
            if (string.IsNullOrWhiteSpace(info.Title)) info.Title = src.Title;
            if (string.IsNullOrWhiteSpace(info.Author)) info.Author = src.Author;
            if (string.IsNullOrWhiteSpace(info.License)) info.License = src.License;
            if (info.Origin == null) info.Origin = src.Origin;
            info.Kind = src.Kind;
            info.Id = src.Id;
            info.Hash = hash;
            if (string.IsNullOrEmpty(info.DownloadedAt)) info.DownloadedAt = DateTime.UtcNow.ToString("o");
            if (!string.IsNullOrEmpty(mapId) && !info.FromMaps.Contains(mapId, StringComparer.OrdinalIgnoreCase))
                info.FromMaps.Add(mapId);
            if (!info.MapDirs.Contains(mapDirName, StringComparer.OrdinalIgnoreCase))
                info.MapDirs.Add(mapDirName);
            WriteSource(dir, info);

            // Ein verwaister Inhaltsordner ist wieder in Gebrauch.
            try { File.Delete(Path.Combine(dir, OrphanName)); } catch { }
            // Returns whether the folder already existed before this call.
            return reused;
        }

        // ----------------------------------------------------- package install

        /// <summary>Vollständiges, geprüftes Paket als Inhalts-Ordner verpacken (vom Downloader aufgerufen).</summary>
        internal static string InstallPackage(string stagingDir, MapRef r, Manifest m, out string error)
        {
            error = null;
            try
            {
                // A package must have item.json at its top level. Without it the caller gets null
                // plus an error text.
                if (!File.Exists(Path.Combine(stagingDir, "item.json")))
                { error = "item.json fehlt im geladenen Paket."; return null; }

                // Kind is reduced to "item", "npc" or "asset". Any other value, or null, counts as
                // "asset".
                string kind = string.Equals(r?.Kind, "item", StringComparison.OrdinalIgnoreCase) ? "item"
                    : string.Equals(r?.Kind, "npc", StringComparison.OrdinalIgnoreCase) ? "npc" : "asset";
                string root = RootOf(r?.Kind);
                // The hash uses the same line format as Share, built from the manifest's paths and
                // SHAs rather than from hashing the files, with `.source.json` excluded.
                var sb = new System.Text.StringBuilder();
                foreach (ManifestFile f in (m?.Files ?? new List<ManifestFile>()).Where(f =>
                             !string.Equals(Path.GetFileName(f.Path), SourceName, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(f => f.Path.Replace('\\', '/'), StringComparer.Ordinal))
                    sb.Append(f.Path.Replace('\\', '/')).Append('\n').Append((f.Sha256 ?? "").ToLowerInvariant()).Append('\n');
                string hash;
                using (SHA256 hs = SHA256.Create())
                    hash = BitConverter.ToString(hs.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").ToLowerInvariant();

                // A missing id falls back to a fixed name so that the folder name is never just
                // "@hash".
                string id = string.IsNullOrWhiteSpace(r?.Id) ? "inhalt" : r.Id;
                string dest = Path.Combine(root, MapStore.SafeName(id) + "@" + hash.Substring(0, 12));

                lock (Gate)
                {
                    Directory.CreateDirectory(root);
                    // When a folder with the same name exists, the content is identical by hash,
                    // so the downloaded copy is discarded and the existing folder is reused.
                    if (Directory.Exists(dest))
                    {
                        // Gibt es schon (gleicher Inhalt) → das Paket-Duplikat weg, der vorhandene reicht.
                        try { Directory.Delete(stagingDir, true); } catch { }
                    }
                    else Directory.Move(stagingDir, dest);

                    // Every manifest file is recorded at its installed path with the manifest's
                    // SHA.
                    if (m?.Files != null)
                        foreach (ManifestFile f in m.Files)
                            MapStore.NoteFile(Path.Combine(dest, f.Path.Replace('/', Path.DirectorySeparatorChar)), f.Sha256);

                    // Title and author change only when the MapRef provides non-empty values. Rev,
                    // Pkg and DownloadedAt are always replaced by this install.
                    SourceInfo info = ReadSource(dest) ?? new SourceInfo();
                    info.Kind = kind == "item" ? "item" : kind == "npc" ? "npc" : "asset";
                    info.Id = id;
                    info.Hash = hash;
                    if (!string.IsNullOrWhiteSpace(r?.Title)) info.Title = r.Title;
                    if (!string.IsNullOrWhiteSpace(r?.Author)) info.Author = r.Author;
                    info.Rev = r?.Rev ?? 0;
                    info.Pkg = r?.Pkg ?? "";
                    info.DownloadedAt = DateTime.UtcNow.ToString("o");
                    WriteSource(dest, info);
                    try { File.Delete(Path.Combine(dest, OrphanName)); } catch { }
                }

                Plugin.Log.LogInfo(string.Format("[Forge/Online] {0} '{1}' rev {2} installiert: {3}",
                    kind == "item" ? "Item" : kind == "npc" ? "Gegnertyp" : "3D-Asset", id, (int?)r?.Rev, dest));
                // Only npc installs call Airport.WorkshopNpcs.Invalidate.
                if (kind == "npc") Airport.WorkshopNpcs.Invalidate();
                // Returns the content folder path both for a new install and for an existing
                // identical folder.
                return dest;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Sucht einen fertig installierten Inhalts-Ordner — gleicher Typ, gleiche ID, gleiche Paket-ID.</summary>
        internal static string FindInstalled(string kind, string id, string pkg)
        {
            // Searches only folders named "<safe id>@*" under the kind's root and returns the
            // first whose Pkg matches case-insensitively. An empty id, an empty pkg or a missing
            // root always gives null.
            try
            {
                string root = RootOf(kind);
                if (string.IsNullOrEmpty(id) || !Directory.Exists(root)) return null;
                foreach (string d in Directory.GetDirectories(root, MapStore.SafeName(id) + "@*"))
                {
                    SourceInfo s = ReadSource(d);
                    if (s != null && !string.IsNullOrEmpty(pkg) && string.Equals(s.Pkg, pkg, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------------- hardlinks

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateHardLink(string newFile, string existingFile, IntPtr reserved);

        /// <summary>
        /// Hardlinks cannot span volumes, so paths on different drive roots return false at once
        /// and the caller copies instead. An existing file at the new name is deleted first.
        /// Returns the native call's result, or false on any exception.
        /// </summary>
        static bool Link(string newFile, string existing)
        {
            try
            {
                if (!string.Equals(Path.GetPathRoot(Path.GetFullPath(newFile)), Path.GetPathRoot(Path.GetFullPath(existing)), StringComparison.OrdinalIgnoreCase))
                    return false;
                if (File.Exists(newFile)) File.Delete(newFile);
                return CreateHardLink(newFile, existing, IntPtr.Zero);
            }
            catch { return false; }
        }

        /// <summary>
        /// Durch einen Hardlink ersetzen — separat und atomar mit Rückweg. Überschreibt man die Datei direkt,
        /// schreibt man in den geteilten Inhalt und verändert ihn für jede Karte, die ihn benutzt.
        /// </summary>
        static bool Relink(string mapFile, string shared)
        {
            // The link is first created under a temporary ".lnk" name, and the map file is deleted
            // and replaced only after that succeeds. If a later step throws, the map file is
            // restored by copying the shared file when it is gone, and the temporary file is
            // removed.
            string tmp = mapFile + ".lnk";
            try
            {
                if (!Link(tmp, shared))
                {
                    try { File.Delete(tmp); } catch { }
                    return false;
                }
                File.Delete(mapFile);
                File.Move(tmp, mapFile);
                return true;
            }
            catch (Exception ex)
            {
                try { if (!File.Exists(mapFile)) File.Copy(shared, mapFile, true); } catch { }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                Plugin.Trace("[Forge/Online] Verknüpfen " + mapFile + ": " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------- own files

        static void WriteSource(string dir, SourceInfo info)
        {
            // The link is broken first, so the write creates a separate file instead of writing
            // through a shared hardlink.
            string file = Path.Combine(dir, SourceName);
            BreakLink(file);
            File.WriteAllText(file, JsonConvert.SerializeObject(info, Formatting.Indented), Utf8);
        }

        static void WriteAssetMeta(string dir, SourceInfo src, string modelName, string modelSha)
        {
            Airport.AssetOrigin origin = null;
            // An origin that cannot be converted leaves Origin null instead of failing the write.
            try { origin = (src.Origin as JObject)?.ToObject<Airport.AssetOrigin>(); } catch { }
            string now = DateTime.UtcNow.ToString("o");
            // Created and Modified receive the same timestamp. The model's file name and SHA are
            // the ones taken from parts[0] in Split.
            var meta = new Airport.WorkshopAssets.ItemFile
            {
                Id = src.Id, Title = src.Title, Author = src.Author, Description = "",
                File = modelName, SourceSha256 = modelSha, Created = now, Modified = now, Origin = origin
            };
            string file = Path.Combine(dir, "item.json");
            BreakLink(file);
            File.WriteAllText(file, JsonConvert.SerializeObject(meta, Formatting.Indented), Utf8);
        }

        /// <summary>
        /// Reads the entries array of the map's credits.json into "type:id" keys, with type
        /// defaulting to "model". Entries without an id are skipped, and later duplicates overwrite
        /// earlier ones. A missing file gives an empty dictionary, and on a parse error whatever
        /// was collected so far is returned.
        /// </summary>
        static Dictionary<string, JObject> ReadCredits(string mapDir)
        {
            var map = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string file = Path.Combine(mapDir, "credits.json");
                if (!File.Exists(file)) return map;
                var doc = JObject.Parse(File.ReadAllText(file));
                var arr = doc["entries"] as JArray ?? new JArray();
                foreach (JToken t in arr)
                {
                    var e = t as JObject;
                    if (e == null) continue;
                    string id = e.Value<string>("id");
                    if (string.IsNullOrEmpty(id)) continue;
                    map[(e.Value<string>("type") ?? "model") + ":" + id] = e;
                }
            }
            catch (Exception ex) { Plugin.Trace("[Forge/Online] credits.json nicht lesbar: " + ex.Message); }
            return map;
        }

        /// <summary>
        /// Blank text becomes null, so the ?? chains in Split move on to the next candidate.
        /// </summary>
        static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return s.Trim();
        }

        // ------------------------------------------------------------- cleanup

        /// <summary>Karten, die diesen Inhalts-Ordner erwähnen — nur als Text, geladen wird da nichts.</summary>
        internal static List<string> UsedBy(string dir)
        {
            // Counts a map as using the folder only if its recorded folder still contains map.json
            // under NetRoot. A folder without readable metadata counts as unused.
            SourceInfo info = ReadSource(dir);
            var result = new List<string>();
            if (info == null) return result;
            foreach (string d in info.MapDirs)
                if (!string.IsNullOrWhiteSpace(d) && File.Exists(Path.Combine(MapStore.NetRoot, d, "map.json")))
                    result.Add(d);
            return result;
        }

        internal static bool Remove(string dir, out string error, bool subscribed = false)
        {
            error = null;
            try
            {
                // Only folders inside the assets or items roots may be removed, and only while no
                // downloaded map still uses them. The error message names at most three of those
                // maps.
                if (!IsShared(dir)) { error = Loc.Tr("Kein heruntergeladener Inhalt.", "Not downloaded content."); return false; }
                List<string> used = UsedBy(dir);
                if (used.Count > 0)
                { error = Loc.Tr(string.Format("Wird noch von {0} heruntergeladenen Karte(n) benutzt ({1}).", used.Count, string.Join(", ", used.Take(3))), string.Format("Still used by {0} downloaded map(s) ({1}).", used.Count, string.Join(", ", used.Take(3)))); return false; }
                // Kind is the parent folder's name. For example, ".../items/Box@…" gives "items",
                // and the trash subfolder has the same name.
                string kind = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(dir).TrimEnd('\\', '/')) ?? "") ;
                // A local-time suffix keeps repeated removals of the same folder from colliding in
                // the trash.
                string dest = Path.Combine(Airport.WorkshopDelete.NetTrashDir, kind,
                    Path.GetFileName(Path.GetFullPath(dir).TrimEnd('\\', '/')) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    Directory.Move(dir, dest);
                }
                Airport.WorkshopTrash.Record("download", dest, dir, null, null,
                    string.Equals(kind, ItemsName, StringComparison.OrdinalIgnoreCase) ? "item" : "asset", false, subscribed);
                // MapStore forgets files under the old path, since the folder now lives in the
                // trash.
                MapStore.ForgetFilesUnder(dir);
                Plugin.Log.LogInfo("[Forge/Online] Heruntergeladenen Inhalt in den Papierkorb verschoben: " + dir + " → " + dest);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Räumt unbenutzte Inhaltsordner in `assets/` und `items/` ab (Grace-Phase).</summary>
        internal static int Sweep(out long freed)
        {
            freed = 0;
            int removed = 0;
            // Abonnements, die es noch geben kann: ein Abonnement ist eine zugesagte Aktualisierung, ein
            // Neuladen die neueste Fassung. Die darf so kurz nach der letzten Karte nicht schon weg sein
            // — auch nach einem Neustart nicht, wo ein fehlgeschlagener Start alle Verweise verwirft.
            var subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Subscriptions are keyed "kind:id" to match the metadata. If a lookup fails, only the
            // other kind's subscriptions are protected.
            try { foreach (string id in Airport.WorkshopItems.SubscribedIds()) subscribed.Add("item:" + id); } catch { }
            try { foreach (string id in Airport.WorkshopAssets.SubscribedIds()) subscribed.Add("asset:" + id); } catch { }
            lock (Gate)
            {
                foreach (string root in new[] { AssetsRoot, ItemsRoot })
                {
                    if (!Directory.Exists(root)) continue;
                    // Abgebrochene Ladevorgänge räumt der Ladevorgang selbst; ein liegengebliebener Reste kommt weg.
                    foreach (string st in Directory.GetDirectories(root, ".neu-*"))
                        if (Directory.GetLastWriteTimeUtc(st) < DateTime.UtcNow - Grace)
                            try { Directory.Delete(st, true); } catch { }

                    foreach (string dir in Directory.GetDirectories(root, "*@*"))
                    {
                        try
                        {
                            string marker = Path.Combine(dir, OrphanName);
                            SourceInfo info = ReadSource(dir);
                            // Without metadata, kind comes from the root and id comes from the
                            // folder name before "@".
                            string kind = info?.Kind ?? (root == ItemsRoot ? "item" : "asset");
                            string id = info?.Id ?? Path.GetFileName(dir).Split('@')[0];
                            bool keep = UsedBy(dir).Count > 0 || subscribed.Contains(kind + ":" + id);
                            if (keep)
                            { if (File.Exists(marker)) File.Delete(marker); continue; }
                            // The first sweep that finds a folder unused only marks it. For
                            // example, a folder marked and checked again 12 hours later is kept,
                            // and it is deleted on the first sweep more than 24 hours after the
                            // mark.
                            if (!File.Exists(marker)) { File.WriteAllText(marker, DateTime.UtcNow.ToString("o")); continue; }
                            if (File.GetLastWriteTimeUtc(marker) > DateTime.UtcNow - Grace) continue;
                            long size = 0;
                            // Size is summed before deletion for the log. If listing fails, it
                            // counts as zero but the folder is still deleted.
                            try { size = new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); } catch { }
                            Directory.Delete(dir, true);
                            MapStore.ForgetFilesUnder(dir);
                            removed++;
                            freed += size;
                        }
                        catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Online] Aufräumen '" + dir + "': " + ex.Message); }
                    }
                }
            }
            if (removed > 0)
                Plugin.Log.LogInfo(string.Format(
                    "[Forge/Online] Aufräumen: {0} unbenutzte(r) Inhalts-Ordner (Modelle/Items) gelöscht, {1} MB.",
                    removed, (freed / 1048576.0).ToString("0.0", De)));
            return removed;
        }

        /// <summary>
        /// German culture, so megabyte figures use a decimal comma.
        /// </summary>
        static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    }
}
