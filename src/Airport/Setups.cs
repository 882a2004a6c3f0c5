/*
 * Turns a dropped folder, zip archive, .blend file or loose model and texture files into an
 * ImportSet that lists model paths, texture paths and a chosen Model. FromPath and FromFiles build
 * sets, and Scan and ScanTextures fill the lists. StartUnzip (through Pending) and StartBlender
 * (through the Blender process) run work in the background, and Poll finishes whichever is
 * running, either rescanning the unpack folder or replacing Models with the exported .glb files.
 * BlenderTool finds blender.exe from a config file, Program Files, Steam libraries or PATH. It
 * caches the hit and repeats a failed search at most every five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Build.Models;
using UnityEngine;

namespace LorviNex.Airport;

/// Everything that was lying around in the file browser as loose files – a zip, a folder, more
/// models than textures — gathered into one movable unit. Unpacking writes into _entpackt and
/// converting into _konvertiert, never into the source folder.
internal sealed class ImportSet
{
    /// <summary>
    /// Kind is set to "file", "files", "folder", "zip" or "blend" by the factory methods. Root is
    /// the directory that gets scanned and that SearchRoots starts from.
    /// </summary>
    internal string Source = "", Kind = "file", Root = "", Name = "";
    /// <summary>
    /// Both lists hold full paths; Scan and ScanTextures cap each at 3000 entries.
    /// </summary>
    internal readonly List<string> Models = new(), Textures = new();

    /// Several sets can be combined into one props package; Batch holds their sources.
    internal readonly HashSet<string> Batch = new(StringComparer.OrdinalIgnoreCase);

    /// What the helper – or the file itself – said belongs here. Origin is what a deposit uses.
    internal ModelSidecar Sidecar = new();
    internal AssetOrigin Origin = new AssetOrigin();

    /// <summary>
    /// Keys that DetectOrigin has already tried, compared case-insensitively, so a failed detection
    /// for one model is not repeated.
    /// </summary>
    readonly HashSet<string> _originTried = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Busy is non-null while an unpack or a Blender run is in progress, and Poll clears it. Error
    /// holds the last message shown to the user.
    /// </summary>
    internal string Model, Busy, Error;
    internal int Version;
    internal string AutoFor;
    internal long Bytes;
    /// <summary>
    /// Pending is the unpack task, and Blender is the running export process; Poll clears each one
    /// once it is done.
    /// </summary>
    internal Task Pending;
    internal System.Diagnostics.Process Blender;
    internal string BlendOut;
    internal bool BlendSplit;
    /// <summary>
    /// OriginFrom is non-null only when Origin came from AssetOrigin.Detect. BlendCandidate is a
    /// .blend found while scanning a folder that had no models yet.
    /// </summary>
    internal string OriginFrom;
    internal string BlendCandidate;
    /// <summary>
    /// BlenderLog is written from the process output threads under lock(this) and appended to the
    /// "exported nothing" message.
    /// </summary>
    internal string BlenderLog;
    internal DateTime BlenderStarted;

    public ImportSet()
    {
    }

    /// The helper is usually dropped in afterwards, so the card fills in when it appears – but a
    /// failed read is not retried every frame.
    internal void DetectOrigin(string model)
    {
        // An Origin that is filled in but has no OriginFrom was not detected here, so it is kept.
        // A detected origin may still be replaced when another model is tried.
        if (!Origin.Empty && OriginFrom == null) return;
        // HashSet.Add returns false for a key already tried. A null model falls back to Source,
        // then to "".
        if (!_originTried.Add(model ?? Source ?? "")) return;
        var found = AssetOrigin.Detect(Root, model, out var from);
        // A failed detection leaves the current Origin untouched.
        if (found == null) return;
        Origin = found;
        OriginFrom = from;
    }

    /// Root, plus the folders of picked textures – TextureResolver looks one level up anyway, which
    /// only works if there is a level up.
    internal IEnumerable<string> SearchRoots
    {
        get
        {
            // Without a Root there are no search roots, even when textures were picked.
            if (string.IsNullOrEmpty(Root)) return Enumerable.Empty<string>();
            // Example: Root C:\a with textures C:\a\t.png and C:\b\x.png gives C:\a and C:\b, and
            // the second C:\a is dropped case-insensitively.
            return new[] { Root }.Concat(Textures.Select(Path.GetDirectoryName)).Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal static readonly string[] ArchiveExtensions = { ".zip" };

    /// <summary>
    /// Any existing directory is accepted. A lone image passes here, although FromFiles turns
    /// texture-only drops into an error set.
    /// </summary>
    internal static bool Accepts(string path)
    {
        if (Directory.Exists(path)) return true;
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return ModelImport.IsModel(path) || ext == Blend || ArchiveExtensions.Contains(ext) || TextureResolver.IsImage(path);
    }

    internal static ImportSet FromPath(string path)
    {
        // Surrounding whitespace and quotes are stripped, so "C:\x.fbx" in quotes becomes
        // C:\x.fbx.
        path = (path ?? "").Trim().Trim('"');
        // Trailing separators are removed first, so C:\models\ still yields the name "models".
        var set = new ImportSet { Source = path, Name = Path.GetFileName(path.TrimEnd('\\', '/')) };
        if (Directory.Exists(path)) { set.Kind = "folder"; set.Root = path; set.Scan(path, deep: true); return set; }
        // The set is still returned and carries Error, so callers can show the message.
        if (!File.Exists(path)) { set.Error = Loc.Tr("Nicht gefunden.", "Not found."); return set; }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Bytes must be set before StartUnzip, because the reuse stamp includes the size.
        set.Bytes = new FileInfo(path).Length;
        if (ArchiveExtensions.Contains(ext)) { set.Kind = "zip"; set.StartUnzip(); return set; }
        // Models stays empty for a .blend until StartBlender and Poll fill it with exports.
        if (ext == Blend) { set.Kind = "blend"; set.Root = Path.GetDirectoryName(path); set.ScanTextures(set.Root); return set; }
        if (!ModelImport.IsModel(path)) { set.Error = Loc.Tr("Kein unterstütztes Format.", "Not a supported format."); return set; }
        set.Kind = "file";
        set.Root = Path.GetDirectoryName(path);
        set.Models.Add(path);
        set.ScanTextures(set.Root);
        set.Model = path;
        return set;
    }

    /// Several dropped files become one setup when they belong together (model + texture), otherwise
    /// each model file gets its own setup — so dropping more files never has to be repeated per file.
    internal static List<ImportSet> FromFiles(IEnumerable<string> files)
    {
        // Paths that are not existing files are dropped silently.
        var all = files.Where(File.Exists).ToList();
        var sets = new List<ImportSet>();
        // Each .blend and each archive becomes its own set through FromPath.
        foreach (var f in all.Where(f => { var e = Path.GetExtension(f).ToLowerInvariant(); return e == Blend || ArchiveExtensions.Contains(e); }))
            sets.Add(FromPath(f));
        var models = all.Where(ModelImport.IsModel).ToList();
        var textures = all.Where(TextureResolver.IsImage).ToList();
        // All dropped model files go into one set, rooted at the folder of the first model.
        if (models.Count > 0)
        {
            var set = new ImportSet
            {
                Kind = models.Count > 1 || textures.Count > 0 ? "files" : "file",
                Source = models[0],
                Name = models.Count == 1 ? Path.GetFileName(models[0]) : Loc.Tr($"{models.Count} Modelle", $"{models.Count} models"),
            };
            set.Root = Path.GetDirectoryName(models[0]);
            set.Models.AddRange(models);
            set.Textures.AddRange(textures);
            // Textures are searched around the model only when none were dropped with it.
            if (textures.Count == 0) set.ScanTextures(set.Root);
            set.Bytes = models.Sum(m => new FileInfo(m).Length);
            set.Model = models[0];
            sets.Add(set);
        }
        else if (textures.Count > 0 && sets.Count == 0)
            sets.Add(new ImportSet { Error = Loc.Tr("Nur Texturen gewählt – bitte das Modell mit auswählen.", "Only textures selected – please select the model too.") });
        return sets;
    }

    void Scan(string dir, bool deep)
    {
        Models.Clear();
        Textures.Clear();
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                // rel is the path below dir, and files anywhere under an _entpackt or _konvertiert
                // folder are skipped, so earlier outputs are not rescanned as sources.
                var rel = file[dir.Length..];
                if (rel.IndexOf("_entpackt", StringComparison.OrdinalIgnoreCase) >= 0
                    || rel.IndexOf("_konvertiert", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ModelImport.IsModel(file)) { if (Models.Count < 3000) Models.Add(file); }
                else if (TextureResolver.IsImage(file)) { if (Textures.Count < 3000) Textures.Add(file); }
                else if (ext == Blend && Models.Count == 0 && Kind == "folder" && string.IsNullOrEmpty(BlendOut)) BlendCandidate = file;
            }
        }
        catch (Exception e) { Error = e.Message; }
        // Collision meshes sort last, and the rest sort by path ignoring case; for example, b.fbx,
        // a.fbx and UCX_a.fbx become a.fbx, b.fbx, UCX_a.fbx.
        Models.Sort((a, b) =>
        {
            int pa = IsCollision(a) ? 1 : 0, pb = IsCollision(b) ? 1 : 0;
            return pa != pb ? pa - pb : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });
        // Model prefers the first non-collision mesh, falls back to a collision mesh, and is null
        // when Models is empty.
        Model = Models.FirstOrDefault(m => !IsCollision(m)) ?? Models.FirstOrDefault();
        Bytes = Models.Sum(m => { try { return new FileInfo(m).Length; } catch { return 0L; } });
    }

    /// <summary>
    /// Examples: Meshes/Collision/box.fbx, UCX_Wall.fbx and rock_collision.obj all count as
    /// collision files after lowercasing.
    /// </summary>
    internal static bool IsCollision(string file)
    {
        var f = file.Replace('\\', '/').ToLowerInvariant();
        return f.Contains("/collision") || Path.GetFileName(f).StartsWith("ucx_", StringComparison.Ordinal) || f.Contains("_collision");
    }

    /// <summary>
    /// Appends to Textures rather than replacing them, so explicitly picked textures stay first.
    /// </summary>
    void ScanTextures(string dir)
    {
        try
        {
            var found = TextureResolver.Files(dir, 0);
            // A folder with more than 150 images directly in it adds none of them, but its
            // subfolders are still searched.
            if (found.Count <= 150) Textures.AddRange(found); // not a pool of loose textures
            foreach (var sub in Directory.GetDirectories(dir))
            {
                var name = Path.GetFileName(sub).ToLowerInvariant();
                // Substring match, so "Textures", "Maps", "bitmap" and "Materials" all qualify.
                if (name.Contains("tex") || name.Contains("map") || name.Contains("material") || name.Contains("image"))
                    Textures.AddRange(TextureResolver.Files(sub, 2));
            }
            // Texture folders often sit beside the model folder rather than inside it, so the
            // sibling folders of the parent are searched as well.
            var parent = Path.GetDirectoryName(dir);
            if (!string.IsNullOrEmpty(parent))
                foreach (var sub in Directory.GetDirectories(parent))
                {
                    var name = Path.GetFileName(sub).ToLowerInvariant();
                    // Sibling folders must match one of these names exactly after lowercasing.
                    if (name is "textures" or "texture" or "2d" or "maps")
                        Textures.AddRange(TextureResolver.Files(sub, 2));
                }
        }
        catch { }
        // Duplicates are removed case-insensitively, the first occurrence keeps its place, and at
        // most 3000 textures remain.
        var distinct = Textures.Distinct(StringComparer.OrdinalIgnoreCase).Take(3000).ToList();
        Textures.Clear();
        Textures.AddRange(distinct);
    }

    void StartUnzip()
    {
        // Not in the source folder: the archive is unpacked into the workshop's own folder, and
        // the stamp lets the same archive be reused without unpacking it again.
        var target = Path.Combine(WorkshopAssets.UploadDir, "_entpackt", WorkshopAssets.Slug(Path.GetFileNameWithoutExtension(Source)));
        Root = target;
        var stamp = Path.Combine(target, ".zip.stamp");
        // The stamp holds a format tag, the size and the UTC write time, so any change to the
        // archive forces a new unpack.
        var want = $"v2|{Bytes}|{File.GetLastWriteTimeUtc(Source):o}";
        // A matching stamp scans the folder synchronously, so Pending and Busy are never set.
        if (File.Exists(stamp) && File.ReadAllText(stamp) == want) { Scan(target, true); return; }
        Busy = Loc.Tr("Entpacke …", "Unpacking …");
        var src = Source;
        Pending = Task.Run(() =>
        {
            // Old content is removed so that files no longer in the archive do not linger.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.CreateDirectory(target);
            // Only model, image, .bin, .mtl and .blend files plus info files are extracted;
            // everything else is skipped.
            var useful = new HashSet<string>(ModelImport.Extensions.Concat(TextureResolver.ImageExtensions).Concat(new[] { ".bin", ".mtl", Blend }));
            using (var zip = ZipFile.OpenRead(src))
            foreach (var entry in zip.Entries)
            {
                // An entry with an empty Name is a directory entry.
                if (string.IsNullOrEmpty(entry.Name)) continue;
                if (!useful.Contains(Path.GetExtension(entry.Name).ToLowerInvariant()) && !AssetOrigin.IsInfoFile(entry.Name)) continue;
                var rel = entry.FullName.Replace('\\', '/');
                // Entries that climb out with ../ or are rooted are skipped. The resolved full
                // path must also stay under target.
                if (rel.Contains("../") || rel.StartsWith('/')) continue;
                var path = Path.GetFullPath(Path.Combine(target, rel));
                if (!path.StartsWith(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? target);
                entry.ExtractToFile(path, true);
            }
            // The stamp is written last, so a failed or interrupted unpack leaves no stamp and is
            // repeated next time.
            File.WriteAllText(stamp, want);
        });
    }

    internal const string Blend = ".blend";

    /// Hands the .blend to Blender once, so the model is in the usual exchange format afterwards.
    /// split writes every scene root object on its own.
    internal bool StartBlender(bool split, out string error)
    {
        error = null;
        // Find returns null for five seconds after a failed search, which shows up here as the
        // Missing message.
        var blender = BlenderTool.Find();
        if (blender == null) { error = BlenderTool.Missing; return false; }
        // A blend set converts its own Source, and a folder set converts the BlendCandidate found
        // by Scan.
        var src = Kind == "blend" ? Source : BlendCandidate;
        if (src == null) { error = "Keine .blend-Datei."; return false; }
        var outDir = Path.Combine(WorkshopAssets.UploadDir, "_konvertiert",
            WorkshopAssets.Slug(Path.GetFileNameWithoutExtension(src)) + (split ? "_einzeln" : ""));
        try
        {
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true); // a half-written export must not linger
            Directory.CreateDirectory(outDir);
            var script = Path.Combine(outDir, "_export.py");
            File.WriteAllText(script, BlenderTool.Script(outDir, Path.GetFileNameWithoutExtension(src), split));
            // -b runs Blender without a window, opens src and runs the script. Redirecting both
            // streams requires UseShellExecute=false.
            Blender = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(blender,
                $"-b \"{src}\" --python \"{script}\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // Only lines starting with "FORGE:" are kept, without the prefix; "FORGE:3 objects"
            // becomes "3 objects". The handlers run on other threads, hence the lock.
            Blender.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.StartsWith("FORGE:", StringComparison.Ordinal)) lock (this) BlenderLog = e.Data[6..]; };
            Blender.ErrorDataReceived += (_, e) => { if (e.Data != null && e.Data.Contains("Error")) lock (this) BlenderLog = e.Data; };
            // Reading starts only after both handlers are attached, so no early line is missed.
            Blender.BeginOutputReadLine();
            Blender.BeginErrorReadLine();
            // BlendOut is set only after a successful start, and its presence stops Scan from
            // choosing a BlendCandidate again.
            BlendOut = outDir;
            BlendSplit = split;
            BlenderStarted = DateTime.UtcNow;
            Busy = split ? Loc.Tr("Blender zerlegt in Einzelobjekte …", "Blender is splitting into objects …")
                         : Loc.Tr("Blender wandelt um …", "Blender is converting …");
            Error = null;
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    /// Called every frame from the importer.
    internal bool Poll()
    {
        // Returns true whenever the state changed, so the caller can refresh.
        if (Pending != null && Pending.IsCompleted)
        {
            // On failure Models is left as it was and only Error is set.
            if (Pending.IsFaulted) Error = Loc.Tr("Entpacken fehlgeschlagen: ", "Unpacking failed: ") + Pending.Exception?.GetBaseException().Message;
            else Scan(Root, true);
            Pending = null;
            Busy = null;
            return true;
        }
        if (Blender != null)
        {
            bool exited;
            // If querying the process throws, it is treated as exited.
            try { exited = Blender.HasExited; } catch { exited = true; }
            // After 300 seconds the process is killed, but any .glb files it already wrote are
            // still collected below.
            if (!exited && (DateTime.UtcNow - BlenderStarted).TotalSeconds > 300) { try { Blender.Kill(); } catch { } exited = true; Error = Loc.Tr("Blender brauchte zu lange (über 5 Minuten).", "Blender took too long (over 5 minutes)."); }
            if (!exited) return false;
            try { Blender.Dispose(); } catch { }
            Blender = null;
            Busy = null;
            // Only .glb files directly in BlendOut are picked up.
            var outs = Directory.Exists(BlendOut) ? Directory.GetFiles(BlendOut, "*.glb") : Array.Empty<string>();
            // An earlier Error, such as the timeout, is kept rather than overwritten.
            if (outs.Length == 0) { if (Error == null) Error = Loc.Tr("Blender hat nichts exportiert", "Blender exported nothing") + (BlenderLog != null ? ": " + BlenderLog : "."); return true; }
            Models.Clear();
            // Models is replaced by the exports in name order, and Root moves to the export
            // folder; Textures is not rescanned.
            Models.AddRange(outs.OrderBy(g => g, StringComparer.OrdinalIgnoreCase));
            Model = Models[0];
            Root = BlendOut;
            return true;
        }
        return false;
    }
}

internal static class BlenderTool
{
    /// <summary>
    /// _found caches the last hit, and _checkedAt starts at -100 so that the first call searches at
    /// once.
    /// </summary>
    static string _found;
    static float _checkedAt = -100f;

    internal static string ConfigFile => Path.Combine(WorkshopAssets.Root, "blender.txt");
    internal static string Missing => Loc.Tr(
        "Für .blend-Dateien braucht es Blender (kostenlos, z. B. über Steam). Nach der Installation erkennt der Workshop es von selbst – oder den Pfad zu blender.exe unten einfügen. Alternativ in Blender als GLB/FBX exportieren.",
        "Blender (free, e.g. on Steam) is needed for .blend files. Once installed the workshop finds it by itself – or paste the path to blender.exe below. Alternatively export as GLB/FBX from Blender.");

    internal static string Find()
    {
        // The cached path is reused only while the file still exists.
        if (_found != null && File.Exists(_found)) return _found;
        // Within five seconds of the last full search, null is returned, even if a cached path has
        // just disappeared.
        if (Time.realtimeSinceStartup - _checkedAt < 5) return null; // not on every frame
        _checkedAt = Time.realtimeSinceStartup;
        var candidates = new List<string>();
        try
        {
            if (File.Exists(ConfigFile)) candidates.Add(File.ReadAllText(ConfigFile).Trim().Trim('"'));
        }
        catch { }
        // Candidate order is the config file, the Program Files roots, Steam libraries and then
        // PATH, and the first path that exists wins.
        foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramW6432"), @"C:\Program Files", @"D:\Program Files", @"E:\Program Files" })
        {
            try
            {
                var dir = Path.Combine(root ?? "", "Blender Foundation");
                // Version folders are tried in descending string order, so "Blender 4.1" comes
                // before "Blender 3.6".
                if (Directory.Exists(dir)) candidates.AddRange(Directory.GetDirectories(dir).OrderByDescending(d => d).Select(d => Path.Combine(d, "blender.exe")));
            }
            catch { }
        }
        foreach (var lib in SteamLibraries())
            candidates.Add(Path.Combine(lib, "steamapps", "common", "Blender", "blender.exe"));
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            // Path.Combine throws on invalid characters, so a bad PATH entry is skipped.
            try { candidates.Add(Path.Combine(dir.Trim(), "blender.exe")); } catch { }
        }
        _found = candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c) && File.Exists(c));
        return _found;
    }

    /// <summary>
    /// Only an existing file named blender.exe is accepted. It is written to the config file and
    /// cached immediately, which bypasses the five-second wait.
    /// </summary>
    internal static bool SetPath(string exe)
    {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe) || !string.Equals(Path.GetFileName(exe), "blender.exe", StringComparison.OrdinalIgnoreCase)) return false;
        Directory.CreateDirectory(WorkshopAssets.Root);
        File.WriteAllText(ConfigFile, exe);
        _found = exe;
        return true;
    }

    static IEnumerable<string> SteamLibraries()
    {
        var libraries = new List<string>();
        foreach (var root in new[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam" })
        {
            // Default install roots are added even if they do not exist, because Find checks
            // existence later.
            libraries.Add(root);
            try
            {
                var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                foreach (var line in File.ReadAllLines(vdf))
                {
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("\"path\"", StringComparison.Ordinal))
                    {
                        // A line such as "path" "D:\\Lib" splits on quotes into five parts, where
                        // parts[3] holds the value; doubled backslashes are then collapsed.
                        var parts = trimmed.Split('"');
                        if (parts.Length >= 4) libraries.Add(parts[3].Replace(@"\\", @"\"));
                    }
                }
            }
            catch { }
        }
        return libraries.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    internal static string Script(string outDir, string name, bool split)
    {
        // JSON serialization turns the paths into quoted, escaped string literals that the Python
        // script reads as strings.
        var o = JsonConvert.SerializeObject(outDir);
        var n = JsonConvert.SerializeObject(name);
        // export() first tries export_apply=True and, on TypeError, retries without it; for
        // selections it falls back from use_selection to export_selected. safe() keeps letters,
        // digits, - and _, cuts names to 60 characters and uses 'objekt' when the result is empty.
        // The split branch exports up to 500 parentless objects that are meshes or have mesh
        // descendants, each with its children selected and moved to the origin while exporting.
        // The FORGE: lines it prints are what StartBlender captures.
        return "import bpy, os\n"
            + "out_dir = " + o + "\n"
            + "name = " + n + "\n"
            + "def export(path, selection):\n"
            + "    kw = dict(filepath=path, export_format='GLB')\n"
            + "    for extra in (dict(export_apply=True), {}):\n"
            + "        try:\n"
            + "            if selection:\n"
            + "                try:\n"
            + "                    bpy.ops.export_scene.gltf(use_selection=True, **kw, **extra)\n"
            + "                except TypeError:\n"
            + "                    bpy.ops.export_scene.gltf(export_selected=True, **kw, **extra)\n"
            + "            else:\n"
            + "                bpy.ops.export_scene.gltf(**kw, **extra)\n"
            + "            return True\n"
            + "        except TypeError:\n"
            + "            continue\n"
            + "    return False\n"
            + "def safe(s):\n"
            + "    return ''.join(c if c.isalnum() or c in '-_' else '_' for c in s)[:60] or 'objekt'\n"
            + "def kids(ob):\n"
            + "    result = []\n"
            + "    for c in ob.children:\n"
            + "        result.append(c)\n"
            + "        result.extend(kids(c))\n"
            + "    return result\n"
            + "if not " + (split ? "True" : "False") + ":\n"
            + "    export(os.path.join(out_dir, safe(name) + '.glb'), False)\n"
            + "    print('FORGE:ok')\n"
            + "else:\n"
            + "    roots = [ob for ob in bpy.context.scene.objects if ob.parent is None and (ob.type == 'MESH' or any(c.type == 'MESH' for c in kids(ob)))]\n"
            + "    done = 0\n"
            + "    for ob in roots[:500]:\n"
            + "        for o2 in bpy.context.scene.objects:\n"
            + "            try:\n"
            + "                o2.select_set(False)\n"
            + "            except Exception:\n"
            + "                pass\n"
            + "        for o2 in [ob] + kids(ob):\n"
            + "            try:\n"
            + "                o2.select_set(True)\n"
            + "            except Exception:\n"
            + "                pass\n"
            + "        old = ob.location.copy()\n"
            + "        ob.location = (0, 0, 0)\n"
            + "        if export(os.path.join(out_dir, safe(ob.name) + '.glb'), True):\n"
            + "            done += 1\n"
            + "        ob.location = old\n"
            + "    print('FORGE:' + str(done) + ' objects')\n";
    }
}
